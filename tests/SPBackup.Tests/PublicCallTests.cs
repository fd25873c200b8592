/*
 * Checks public calls of the backup tool through small scenarios: aliases used to mask logs and
 * the order they are applied in, certificate passwords kept protected beside a PFX, the zipped
 * support package, and the site tree cache. Some calls keep files beside the running exe. For
 * these, EntryDomain writes an empty stub exe into a temp folder and runs a static test method in
 * a second AppDomain whose entry assembly is that stub. Arguments and results cross between the
 * domains through AppDomain data slots named arg and result. Each test works in its own
 * TempFolder, which removes the folder on Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using SPCommon;
using Xunit;

namespace SPBackup.Tests
{
    /// <summary>A temp folder, deleted with everything in it on Dispose.</summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Each instance creates a new, uniquely named folder under the system temp path when it is
        /// constructed.
        /// </summary>
        public readonly string Dir = TestTenant.NewTempDir();

        /// <summary>
        /// The delete is recursive, so everything the test wrote inside the folder goes with it.
        /// </summary>
        public void Dispose() { Directory.Delete(Dir, true); }
    }

    public class LogMaskTests
    {
        [Fact]
        public void RegisterFromConfig_MasksLongerValuesBeforeShorterOnes()
        {
            LogMask mask = new LogMask();
            mask.RegisterFromConfig(new ConnectValues { TenantName = "contoso", Path = "/srv/contoso/bk/" });

            // The expected text keeps the slash before a.txt, so the path registered from config
            // is matched without its trailing slash. The tenant name inside the host name becomes
            // tenant_001.
            string masked = mask.Mask("Saved https://contoso-my.sharepoint.com/personal/a to /srv/contoso/bk/a.txt");

            // The backup path holds the tenant name: masking the tenant first would leave "/srv/tenant_001/bk".
            Assert.Equal("Saved https://tenant_001-my.sharepoint.com/personal/a to backup_path_001/a.txt", masked);
        }

        [Fact]
        public void GetOrRegister_GivesTheSameValueTheSameAliasWhateverItsCase()
        {
            LogMask mask = new LogMask();

            // An alias is the prefix plus a three-digit counter starting at 001, numbered in order
            // of first registration.
            Assert.Equal("site_001", mask.GetOrRegister("https://fabrikam.example/s", "site_"));
            // The lookup ignores case, so the uppercase URL gets the alias already given and the
            // counter does not advance.
            Assert.Equal("site_001", mask.GetOrRegister("HTTPS://FABRIKAM.EXAMPLE/S", "site_"));
            Assert.Equal("site_002", mask.GetOrRegister("https://fabrikam.example/t", "site_"));
            // A key that its own alias contains is replaced once, not again inside the alias.
            Assert.Equal("site_003", mask.GetOrRegister("site", "site_"));
            // Mask matches without regard to case as well, so both "site" and "SITE" become
            // site_003.
            Assert.Equal("site_003 site_003", mask.Mask("site SITE"));
        }

        [Fact]
        public void Register_KeepsTheFirstMappingOfAValue()
        {
            LogMask mask = new LogMask();
            mask.Register("fabrikam", "first_alias");
            // A second registration of the same value in another case is ignored rather than
            // replacing the first mapping.
            mask.Register("FABRIKAM", "second_alias");

            // GetOrRegister returns the existing mapping instead of creating tenant_001.
            Assert.Equal("first_alias", mask.GetOrRegister("fabrikam", "tenant_"));
            Assert.Equal("at first_alias", mask.Mask("at Fabrikam"));
        }
    }

    public class CertPasswordTests
    {
        [Fact]
        public void Save_ProtectsThePasswordAndGetReturnsIt()
        {
            using (TempFolder t = new TempFolder())
            {
                string pfx = Path.Combine(t.Dir, "app.pfx");
                // No key file exists yet, so the PFX counts as unprotected even though the PFX
                // itself does not exist either.
                Assert.False(CertPassword.IsProtected(pfx));

                // The password holds a non-ASCII character, so the round trip also checks the text
                // encoding.
                CertPassword.Save(pfx, "pässword-123");

                Assert.True(CertPassword.IsProtected(pfx));
                // The key file, read as text, must not hold the plain password.
                Assert.DoesNotContain("word-123", File.ReadAllText(CertPassword.KeyFile(pfx)));
                // Get reads the key file back and returns exactly the string that was saved.
                Assert.Equal("pässword-123", CertPassword.Get(pfx));
            }
        }

        [Fact]
        public void Get_ThrowsCryptographicExceptionForACorruptKeyFile()
        {
            using (TempFolder t = new TempFolder())
            {
                string pfx = Path.Combine(t.Dir, "app.pfx");
                // KeyFile gives the path Get reads from, so this text is what Get tries to decode,
                // even without a PFX.
                File.WriteAllText(CertPassword.KeyFile(pfx), "not base64!");
                // Invalid base64 is expected to surface as CryptographicException rather than as a
                // format error.
                Assert.Throws<CryptographicException>(() => CertPassword.Get(pfx));

                // Base64 that is not a protected blob.
                File.WriteAllText(CertPassword.KeyFile(pfx), Convert.ToBase64String(new byte[64]));
                Assert.Throws<CryptographicException>(() => CertPassword.Get(pfx));
            }
        }

        [Fact]
        public void ProtectExisting_LeavesAProtectedPfxAlone()
        {
            using (TempFolder t = new TempFolder())
            {
                // CreateCertificate writes the certificate files into t.Dir, saves a protected
                // password for the PFX and returns the PFX path.
                string pfx = CertCreateForm.CreateCertificate("CN=ProtectTest", 1, t.Dir, "app");
                byte[] before = File.ReadAllBytes(pfx);
                string password = CertPassword.Get(pfx);

                // False means nothing was done because the PFX is already protected.
                Assert.False(CertPassword.ProtectExisting(pfx));

                // Neither the PFX bytes nor its password change, so a call that does nothing must
                // not rewrite the file.
                Assert.Equal(before, File.ReadAllBytes(pfx));
                Assert.Equal(password, CertPassword.Get(pfx));
            }
        }

        [Fact]
        public void ProtectExisting_RefusesAPfxWithoutTheOldPasswordAndChangesNothing()
        {
            using (TempFolder t = new TempFolder())
            {
                string pfx = CertCreateForm.CreateCertificate("CN=ProtectTest", 1, t.Dir, "app");
                // With its key file gone, the PFX counts as unprotected, and the test expects
                // ProtectExisting to fail when it opens the PFX.
                File.Delete(CertPassword.KeyFile(pfx));
                byte[] before = File.ReadAllBytes(pfx);

                // ThrowsAny also accepts exceptions derived from CryptographicException.
                Assert.ThrowsAny<CryptographicException>(() => CertPassword.ProtectExisting(pfx));

                Assert.Equal(before, File.ReadAllBytes(pfx));
                // Only the .cer and .pfx made by CreateCertificate remain, so the failed call
                // leaves no key file or other file behind. Ordinal order puts .cer before .pfx.
                Assert.Equal(new[] { Path.ChangeExtension(pfx, ".cer"), pfx }, Directory.GetFiles(t.Dir).OrderBy(f => f, StringComparer.Ordinal));
            }
        }
    }

    // GetEntryAssembly() is null in xunit's AppDomain under Mono: calls that keep files beside the exe run in a
    // second AppDomain whose entry assembly is an empty exe emitted into a temp folder, so they write there.
    public static class EntryDomain
    {
        /// <summary>
        /// Writes EntryStub.exe into dir: a dynamic assembly with a public Program class whose Main
        /// only returns, set as the entry point. Save access writes it to disk so another AppDomain
        /// can load it by path. The type is created before Save, as saving requires.
        /// </summary>
        public static void EmitExe(string dir)
        {
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("EntryStub"), AssemblyBuilderAccess.Save, dir);
            TypeBuilder tb = ab.DefineDynamicModule("EntryStub", "EntryStub.exe").DefineType("Program", TypeAttributes.Public);
            MethodBuilder main = tb.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            main.GetILGenerator().Emit(OpCodes.Ret);
            tb.CreateType();
            ab.SetEntryPoint(main);
            ab.Save("EntryStub.exe");
        }

        /// <summary>Runs call (a static method, reading Arg and setting Result) with dir's exe as the entry assembly.</summary>
        public static object Run(string dir, CrossAppDomainDelegate call, object arg = null)
        {
            // The new domain resolves assemblies from the test run's base directory, so the test
            // and product assemblies load there as well.
            AppDomain domain = AppDomain.CreateDomain("EntryDomain", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // Running the stub's empty Main makes it the domain's entry assembly; this must
                // happen before the callback so the code under test sees the stub's folder.
                domain.ExecuteAssembly(Path.Combine(dir, "EntryStub.exe"));
                // The argument is set before DoCallBack so the callback can read it through Arg.
                domain.SetData("arg", arg);
                // The delegate runs inside the other domain, which is why Run documents call as a
                // static method.
                domain.DoCallBack(call);
                // Gives null if the callback never set Result.
                return domain.GetData("result");
            }
            finally
            {
                // Unloading the domain also drops the static settings the callback set there, so
                // they do not leak into later tests.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Read inside the callback's domain, where Run stored the argument.
        /// </summary>
        public static object Arg { get { return AppDomain.CurrentDomain.GetData("arg"); } }

        /// <summary>
        /// Stored in the callback's domain, from which Run reads it back after DoCallBack.
        /// </summary>
        public static object Result { set { AppDomain.CurrentDomain.SetData("result", value); } }
    }

    public class SupportLogTests
    {
        /// <summary>
        /// Runs in the stub domain, where arg[0] is the zip path and arg[1] the PFX path. The
        /// global settings are set here because the second domain has its own statics.
        /// </summary>
        private static void CreateSupportLog()
        {
            string[] arg = (string[])EntryDomain.Arg;
            GlobalConnectValues.connectValues = new ConnectValues { TenantName = "contoso", Path = "/srv/contoso/bk", EntraID_CertificateFile = arg[1] };
            string map;
            // Create writes the package to arg[0] and returns the path of the alias map in map.
            SupportLog.Create(arg[0], out map);
            EntryDomain.Result = map;
        }

        [Fact]
        public void Create_ZipsMaskedEnvironmentConfigAndRecentLogsAndKeepsTheMapOutside()
        {
            using (TempFolder t = new TempFolder())
            {
                // The stub makes t.Dir the exe folder, so the config and log folder written below
                // sit beside it.
                EntryDomain.EmitExe(t.Dir);
                string pfx = CertCreateForm.CreateCertificate("CN=SupportTest", 1, Path.Combine(t.Dir, "cert"), "app");
                // The thumbprint is read so the test can check that it never appears in the
                // package.
                string thumb = new X509Certificate2(pfx, CertPassword.Get(pfx)).Thumbprint;
                ConnectValues.WriteConfig(new ConnectValues { TenantName = "contoso", Path = "/srv/contoso/bk" }, Path.Combine(t.Dir, "TELVOLIXConfig.xml"));
                string logs = Directory.CreateDirectory(Path.Combine(t.Dir, "TELVOLIXLogs")).FullName;
                File.WriteAllText(Path.Combine(logs, "TELVOLIX_new.txt"), "Saved https://contoso.sharepoint.com/sites/a to /srv/contoso/bk/a");
                File.WriteAllText(Path.Combine(logs, "TELVOLIX_old.txt"), "old");
                // This log is eight days old and is expected to be left out of the zip, while the
                // new log goes in.
                File.SetLastWriteTime(Path.Combine(logs, "TELVOLIX_old.txt"), DateTime.Now.AddDays(-8));
                string zip = Path.Combine(t.Dir, "support.zip");

                string map = (string)EntryDomain.Run(t.Dir, CreateSupportLog, new[] { zip, pfx });

                // The alias map lies in the log folder, outside the zip, and holds the real tenant
                // name.
                Assert.Equal(Path.Combine(logs, "TELVOLIXLogMap.txt"), map);
                Assert.Contains("contoso", File.ReadAllText(map));
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    // The zip must hold exactly three entries. Backslashes are turned into slashes
                    // so the entry names compare the same whichever separator was stored.
                    Assert.Equal(new[] { "TELVOLIXConfig_masked.xml", "environment.txt", "logs/TELVOLIX_new.txt" },
                        archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n, StringComparer.Ordinal));
                    // All entry texts are joined so each leak check covers every file at once.
                    string all = string.Concat(archive.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
                    Assert.DoesNotContain("contoso", all, StringComparison.OrdinalIgnoreCase);
                    Assert.DoesNotContain("/srv/", all);
                    // Compared without case, so the thumbprint is not found in either upper or
                    // lower case.
                    Assert.DoesNotContain(thumb, all, StringComparison.OrdinalIgnoreCase);
                    Assert.Contains("https://tenant_001.sharepoint.com/sites/a to backup_path_001/a", all);
                    Assert.Contains("<TenantName>tenant_001</TenantName>", all);
                    // The certificate named in the global settings appears only by its alias.
                    Assert.Contains("CertThumbprint: thumb_001", all);
                }

                // A second package leaves out the map that the first one saved in the log folder.
                string zip2 = Path.Combine(t.Dir, "support2.zip");
                EntryDomain.Run(t.Dir, CreateSupportLog, new[] { zip2, pfx });
                using (ZipArchive archive = ZipFile.OpenRead(zip2))
                {
                    Assert.DoesNotContain(archive.Entries, e => e.Name == "TELVOLIXLogMap.txt");
                }
            }
        }
    }

    public class SiteTreeCacheTests
    {
        [Fact]
        public void CloneTree_CopiesTextsTagsCheckedAndChildren()
        {
            object tag = new object();
            TreeNode root = new TreeNode("root") { Tag = "r" };
            TreeNode child = new TreeNode("child") { Tag = tag, Checked = true };
            child.Nodes.Add(new TreeNode("grandchild"));
            root.Nodes.Add(child);

            // The clone is a new tree of nodes.
            TreeNode clone = SiteTreeCache.CloneTree(root);

            Assert.NotSame(root, clone);
            Assert.Equal("r", clone.Tag);
            TreeNode cloneChild = clone.Nodes[0];
            Assert.Equal("child", cloneChild.Text);
            // The same reference: tags are shared, not copied.
            Assert.Same(tag, cloneChild.Tag);
            Assert.True(cloneChild.Checked);
            Assert.Equal("grandchild", cloneChild.Nodes[0].Text);
        }

        /// <summary>
        /// Runs in the stub domain, so the cache file is written beside the stub exe. The result is
        /// the loaded tree's texts and tags as plain strings, or null when Load returned nothing.
        /// </summary>
        private static void SaveAndLoad()
        {
            TreeNode root = new TreeNode("contoso") { Tag = "https://contoso.sharepoint.com" };
            TreeNode child = new TreeNode("Site A") { Tag = "https://contoso.sharepoint.com/sites/a" };
            child.Nodes.Add(new TreeNode("Sub"));
            root.Nodes.Add(child);
            SiteTreeCache.Save(root);
            TreeNode loaded = SiteTreeCache.Load();
            EntryDomain.Result = loaded == null ? null : new[] { loaded.Text, (string)loaded.Tag, loaded.Nodes[0].Text, (string)loaded.Nodes[0].Tag, loaded.Nodes[0].Nodes[0].Text };
        }

        private static void Load()
        {
            // Reports only whether a tree was loaded.
            EntryDomain.Result = SiteTreeCache.Load() == null ? "null" : "tree";
        }

        [Fact]
        public void SaveThenLoad_GivesBackTextsTagsAndChildren()
        {
            using (TempFolder t = new TempFolder())
            {
                EntryDomain.EmitExe(t.Dir);

                string[] loaded = (string[])EntryDomain.Run(t.Dir, SaveAndLoad);

                Assert.Equal(new[] { "contoso", "https://contoso.sharepoint.com", "Site A", "https://contoso.sharepoint.com/sites/a", "Sub" }, loaded);
                // The cache file takes a fixed name in the stub exe's folder.
                Assert.True(File.Exists(Path.Combine(t.Dir, "SiteTreeCache.xml")));
            }
        }

        [Fact]
        public void Load_IgnoresACacheSavedMoreThan24HoursAgo()
        {
            using (TempFolder t = new TempFolder())
            {
                EntryDomain.EmitExe(t.Dir);
                string cache = Path.Combine(t.Dir, "SiteTreeCache.xml");
                // A minimal cache: a saved timestamp in the round-trip "o" format and a single
                // node.
                string xml = "<SiteTreeCache saved=\"{0:o}\"><N t=\"contoso\" /></SiteTreeCache>";
                // UtcNow formats with a Z suffix, so the age does not depend on the local time
                // zone.
                File.WriteAllText(cache, string.Format(xml, DateTime.UtcNow.AddHours(-23)));
                // A cache 23 hours old is still within 24 hours, so a tree loads.
                Assert.Equal("tree", EntryDomain.Run(t.Dir, Load));

                File.WriteAllText(cache, string.Format(xml, DateTime.UtcNow.AddHours(-25)));
                // A cache 25 hours old is past the limit, so Load returns null.
                Assert.Equal("null", EntryDomain.Run(t.Dir, Load));
            }
        }
    }
}
