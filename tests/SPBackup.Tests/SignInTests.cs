using System.Linq;
using System.Windows.Forms;
using SPCommon;
using Xunit;

namespace SPBackup.Tests
{
    public class SignInTests
    {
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
                Assert.Equal("Sign In Site  ( https://contoso.sharepoint.com/sites/signin )", node.Text);
                Assert.NotNull(Find(node, "https://contoso.sharepoint.com/sites/signin/child"));
                Assert.NotNull(Find(root, "https://contoso.sharepoint.com"));
            }
            finally
            {
                TestTenant.Remove(site);
            }
        }
    }
}
