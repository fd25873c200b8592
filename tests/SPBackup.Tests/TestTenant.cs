/*
 * Shared helpers for the tests: the tenant folder named by SPSTUB_TENANT, fresh temp folders,
 * sign-in settings, and adding or removing webs and files in the tenant's folder tree. A web is a
 * folder under host and server-relative path that holds _web.xml. Tests in the assembly run one at
 * a time because SignIn replaces global settings, the cancellation token and the error counter,
 * which all of them share.
 */
using System;
using System.IO;
using System.Xml;
using SPCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPBackup.Tests
{
    /// <summary>
    /// The stand-in tenant that stubs/start.sh serves (SPSTUB_TENANT), signed in with a certificate
    /// made by CertCreateForm. Tests add their own sites to it and remove them again.
    /// </summary>
    public static class TestTenant
    {
        /// <summary>
        /// Made on the first SignIn and reused for the rest of the run.
        /// </summary>
        private static string _pfx;

        public static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SPSTUB_TENANT");
                // Fails the test with a clear message if the variable is missing or empty.
                Assert.False(string.IsNullOrEmpty(dir), "SPSTUB_TENANT is not set: run stubs/start.sh first (README)");
                return dir;
            }
        }

        public static string NewTempDir()
        {
            // A GUID without hyphens makes each folder name unique.
            string dir = Path.Combine(Path.GetTempPath(), "spbtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Fresh settings for the tenant, with the directory's tenant and client IDs.</summary>
        public static ConnectValues SignIn(string backupPath = null)
        {
            if (_pfx == null)
            {
                _pfx = CertCreateForm.CreateCertificate("CN=SPBackupTest", 1, NewTempDir(), "test");
            }
            XmlDocument dir = new XmlDocument();
            // directory.xml in the tenant folder holds the tenant ID and client ID as attributes
            // of its root element.
            dir.Load(Path.Combine(Folder, "directory.xml"));
            ConnectValues cv = new ConnectValues
            {
                TenantName = "contoso",
                EntraID_TenantID = dir.DocumentElement.GetAttribute("TenantId"),
                EntraID_ClinetID = dir.DocumentElement.GetAttribute("ClientId"),
                EntraID_CertificateFile = _pfx,
                Path = backupPath,
                ParallelDegree = 1,
            };
            // Replaces the global settings, so changes made by an earlier test are dropped.
            GlobalConnectValues.connectValues = cv;
            // A new token, so a cancellation from an earlier test does not carry over.
            SPBMain.cToken = new System.Threading.CancellationTokenSource();
            // Clears errors counted by earlier tests.
            SPBMain.ErrCounter.Clear();
            return cv;
        }

        /// <summary>Writes a web's _web.xml under host/serverRelativePath and returns its folder.</summary>
        public static string AddWeb(string host, string serverRelativePath, string webXml)
        {
            // The leading slash is trimmed because Path.Combine would otherwise treat the path as
            // rooted and drop the tenant folder; "/" gives the host folder itself.
            string dir = Path.Combine(Folder, host, serverRelativePath.TrimStart('/'));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "_web.xml"), webXml);
            return dir;
        }

        public static void AddFile(string webDir, string relativePath, string text, DateTime modifiedUtc)
        {
            string path = Path.Combine(webDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The timestamp is set explicitly so tests control each file's modified time.
            File.SetLastWriteTimeUtc(path, modifiedUtc);
        }

        public static void Remove(string dir)
        {
            // A folder that does not exist is skipped, so cleanup also works when the test failed
            // before creating it.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
