/*
 * Signs in to the test tenant with a certificate and checks the site tree that GetWebs builds:
 * site titles with their URLs, child webs under their parent, the tenant root, and the hosts that
 * are left out. Tests that add webs remove them again in finally. Two tests change the settings
 * returned by SignIn before GetWebs, one to a wrong tenant name and one to an unknown client ID.
 */
using System.Linq;
using System.Windows.Forms;
using SPCommon;
using Xunit;

namespace SPBackup.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Depth-first search by Tag, returning null when no node matches. Calling
        /// tag.Equals(node.Tag) lets nodes with a null Tag simply fail to match.
        /// </summary>
        private static TreeNode Find(TreeNode node, string tag)
        {
            if (tag.Equals(node.Tag)) return node;
            return node.Nodes.Cast<TreeNode>().Select(n => Find(n, tag)).FirstOrDefault(n => n != null);
        }

        [Fact]
        public void GetWebs_SignsInAndListsTheTenantsSites()
        {
            string site = TestTenant.AddWeb("contoso.sharepoint.com", "/sites/signin", "<Web Title=\"Sign In Site\" />");
            TestTenant.AddWeb("contoso.sharepoint.com", "/sites/signin/child", "<Web Title=\"Child\" />");
            try
            {
                TestTenant.SignIn();
                TreeNode root = SPBMain.GetWebs();

                Assert.Equal("contoso", root.Text);
                TreeNode node = Find(root, "https://contoso.sharepoint.com/sites/signin");
                // A node's text is the web title, two spaces, and the URL in parentheses.
                Assert.Equal("Sign In Site  ( https://contoso.sharepoint.com/sites/signin )", node.Text);
                Assert.NotNull(Find(node, "https://contoso.sharepoint.com/sites/signin/child"));
                // The tenant's root site is listed as well.
                Assert.NotNull(Find(root, "https://contoso.sharepoint.com"));
            }
            finally
            {
                TestTenant.Remove(site);
            }
        }

        [Fact]
        public void GetWebs_LeavesOutPersonalAndPublicSites()
        {
            string publicHost = TestTenant.AddWeb("contoso-public.sharepoint.com", "/", "<Web Title=\"Public\" />");
            try
            {
                TestTenant.SignIn();
                TreeNode root = SPBMain.GetWebs();

                Assert.NotNull(Find(root, "https://contoso.sharepoint.com"));
                // The personal-site host is not listed.
                Assert.Null(Find(root, "https://contoso-my.sharepoint.com"));
                Assert.Null(Find(root, "https://contoso-public.sharepoint.com"));
            }
            finally
            {
                TestTenant.Remove(publicHost);
            }
        }

        [Fact]
        public void GetWebs_WrongTenantName_ListsNoSite()
        {
            // The settings are changed after SignIn, which stored this same object as the global
            // settings that GetWebs uses.
            TestTenant.SignIn().TenantName = "fabrikam";

            TreeNode root = SPBMain.GetWebs();

            // The root still takes the configured tenant name but has no children.
            Assert.Equal("fabrikam", root.Text);
            Assert.Empty(root.Nodes);
        }

        [Fact]
        public void GetWebs_UnknownClientId_IsRefused()
        {
            TestTenant.SignIn().EntraID_ClinetID = "00000000-0000-0000-0000-000000000000";

            // A refused sign-in shows as null rather than as an empty tree.
            Assert.Null(SPBMain.GetWebs());
        }
    }
}
