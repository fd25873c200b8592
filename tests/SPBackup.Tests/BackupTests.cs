/*
 * Tests ExecBackup and BatchMain against the stub tenant. Each test instance creates its own site
 * under a random name with TestTenant.AddWeb and AddFile, and its own temp backup folder; Dispose
 * removes both. A test calls TestTenant.SignIn first, adjusts the returned ConnectValues, then
 * runs a backup. It checks the local tree through Local: file contents, last-write times,
 * ErrCounter and row counts in the _lst_ XML files. Work that needs a fresh process state runs in
 * a new AppDomain through EntryDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SPCommon;
using Xunit;

namespace SPBackup.Tests
{
    /// <summary>
    /// A site made for each test: a library "Docs" (a.txt, Sub/b.txt), a generic list "Items" with one
    /// attachment, a generic list "Plain" with attachments disabled and a hidden list "Secret".
    /// </summary>
    public class BackupTests : IDisposable
    {
        /// <summary>
        /// ModA and ModB differ, so each assertion on a last-write time shows that a file got its
        /// own server time and not another file's.
        /// </summary>
        private static readonly DateTime ModA = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        private static readonly DateTime ModB = new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        /// <summary>
        /// A per-instance name such as "bk3f9a01c2" keeps tests that share the tenant folder from
        /// touching each other's sites.
        /// </summary>
        private readonly string _name = "bk" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _siteDir;
        private readonly string _backup = TestTenant.NewTempDir();

        private string SiteUrl => "https://contoso.sharepoint.com/sites/" + _name;
        /// <summary>
        /// Maps a site-relative path into the layout the tests expect: host with dots as
        /// underscores, then the site path. For example, Local("Docs/a.txt") gives
        /// &lt;backup&gt;/contoso_sharepoint_com/sites/&lt;name&gt;/Docs/a.txt.
        /// </summary>
        private string Local(string rel) => Path.Combine(_backup, "contoso_sharepoint_com", "sites", _name, rel);

        public BackupTests()
        {
            _siteDir = TestTenant.AddWeb("contoso.sharepoint.com", "/sites/" + _name,
                "<Web Title='Backup'><Lists>" +
                "<List Id='{0b000000-0000-0000-0000-000000000001}' Title='Docs' Url='Docs' BaseType='DocumentLibrary' />" +
                "<List Id='{0b000000-0000-0000-0000-000000000002}' Title='Items' Url='Lists/Items' BaseType='GenericList'>" +
                "<Fields><Field Name='Title' Type='Text' /><Field Name='Color' Type='Choice' /></Fields><Items>" +
                "<Item ID='1' Created='2024-01-02T03:04:05Z' Modified='2024-02-03T04:05:06Z'><Value Name='Title'>One</Value><Value Name='Color'>Red</Value></Item>" +
                "<Item ID='2' Created='2024-01-02T03:04:05Z' Modified='2024-02-03T04:05:06Z'><Value Name='Title'>Two</Value></Item>" +
                "</Items></List>" +
                "<List Id='{0b000000-0000-0000-0000-000000000004}' Title='Plain' Url='Lists/Plain' BaseType='GenericList' EnableAttachments='false'>" +
                "<Fields><Field Name='Title' Type='Text' /></Fields><Items><Item ID='1'><Value Name='Title'>P</Value></Item></Items></List>" +
                "<List Id='{0b000000-0000-0000-0000-000000000003}' Title='Secret' Url='Lists/Secret' BaseType='GenericList' Hidden='true'>" +
                "<Fields><Field Name='Title' Type='Text' /></Fields><Items><Item ID='1'><Value Name='Title'>S</Value></Item></Items></List>" +
                "</Lists></Web>");
            TestTenant.AddFile(_siteDir, "Docs/a.txt", "alpha", ModA);
            TestTenant.AddFile(_siteDir, "Docs/Sub/b.txt", "bravo", ModB);
            // The folder name 1 ties the attachment to the Items row with ID='1'.
            TestTenant.AddFile(_siteDir, "Lists/Items/Attachments/1/note.txt", "attached", ModA);
        }

        public void Dispose()
        {
            TestTenant.Remove(_siteDir);
            TestTenant.Remove(_backup);
        }

        /// <summary>
        /// Counts the ListValue children of the root, one per list row the backup saved.
        /// </summary>
        private static int Rows(string lstFile)
        {
            XmlDocument xd = new XmlDocument();
            xd.Load(lstFile);
            return xd.DocumentElement.SelectNodes("ListValue").Count;
        }

        /// <summary>
        /// Strips the root from each path and sorts ordinally, so two backups in different folders
        /// compare as equal lists whatever order the file system enumerates them in.
        /// </summary>
        private List<string> Tree(string root)
        {
            return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(root.Length)).OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void ExecBackup_SavesFilesListsAndAttachments()
        {
            ConnectValues cv = TestTenant.SignIn(_backup);
            cv.RowLimit = 2;            // 3 library items and 2 list items: more than one page
            cv.ParallelDegree = 2;

            SPBMain.ExecBackup(new List<string> { SiteUrl });

            Assert.Empty(SPBMain.ErrCounter);
            Assert.Equal("alpha", File.ReadAllText(Local("Docs/a.txt")));
            Assert.Equal(ModA, File.GetLastWriteTimeUtc(Local("Docs/a.txt")));
            Assert.Equal("bravo", File.ReadAllText(Local("Docs/Sub/b.txt")));
            Assert.Equal(ModB, File.GetLastWriteTimeUtc(Local("Docs/Sub/b.txt")));
            // The three rows are a.txt, the folder Sub and Sub/b.txt. With RowLimit 2 they span
            // two pages, which must be joined into one file.
            Assert.Equal(3, Rows(Local("Docs/_lst_Docs.xml")));
            Assert.Equal(2, Rows(Local("Lists/Items/_lst_Items.xml")));
            XmlDocument items = new XmlDocument();
            items.Load(Local("Lists/Items/_lst_Items.xml"));
            // The row's fields are expected as child elements named after the field, so the row
            // with ID 1 carries <Color>Red</Color>.
            Assert.Equal("Red", items.SelectSingleNode("/List/ListValue[ID='1']/Color").InnerText);
            Assert.Equal("attached", File.ReadAllText(Local("Lists/Items/Attachments/1/note.txt")));
            Assert.Equal(1, Rows(Local("Lists/Plain/_lst_Plain.xml")));
            // the pages are joined and removed; the hidden list is left out while Hidden is off
            Assert.Empty(Directory.GetFiles(_backup, "$~^eobxmltmp^~$*", SearchOption.AllDirectories));
            Assert.False(Directory.Exists(Local("Lists/Secret")));
        }

        [Fact]
        public void DiffMode_SkipsUnchangedFiles_FullModeDownloadsAgain()
        {
            TestTenant.SignIn(_backup);
            SPBMain.ExecBackup(new List<string> { SiteUrl });
            // The content changes but the time is reset to ModA. A time-based diff sees the file
            // as unchanged, and the content then shows whether it was downloaded again.
            File.WriteAllText(Local("Docs/a.txt"), "local");
            File.SetLastWriteTimeUtc(Local("Docs/a.txt"), ModA);

            TestTenant.SignIn(_backup).OverWrite = false;
            SPBMain.ExecBackup(new List<string> { SiteUrl });
            Assert.Equal("local", File.ReadAllText(Local("Docs/a.txt")));

            TestTenant.SignIn(_backup).OverWrite = true;
            SPBMain.ExecBackup(new List<string> { SiteUrl });
            Assert.Equal("alpha", File.ReadAllText(Local("Docs/a.txt")));
        }

        [Fact]
        public void Hidden_BacksUpHiddenLists()
        {
            TestTenant.SignIn(_backup).Hidden = true;
            SPBMain.ExecBackup(new List<string> { SiteUrl });
            Assert.Equal(1, Rows(Local("Lists/Secret/_lst_Secret.xml")));
        }

        [Fact]
        public void OverMaxPath_GivesTheSameFiles()
        {
            // Both runs use RowLimit 2 and differ only in OverMaxPath, so equal trees show that
            // the option changes no output path.
            string plain = TestTenant.NewTempDir();
            try
            {
                TestTenant.SignIn(plain).RowLimit = 2;
                SPBMain.ExecBackup(new List<string> { SiteUrl });
                ConnectValues cv = TestTenant.SignIn(_backup);
                cv.RowLimit = 2;
                cv.OverMaxPath = true;
                SPBMain.ExecBackup(new List<string> { SiteUrl });

                Assert.Empty(SPBMain.ErrCounter);
                Assert.Equal(Tree(plain), Tree(_backup));
                Assert.Equal("bravo", File.ReadAllText(Local("Docs/Sub/b.txt")));
                Assert.Equal(ModB, File.GetLastWriteTimeUtc(Local("Docs/Sub/b.txt")));
                Assert.Equal(3, Rows(Local("Docs/_lst_Docs.xml")));
            }
            finally
            {
                TestTenant.Remove(plain);
            }
        }

        [Fact]
        public void FailedDownload_IsCountedAndTheRestGoesOn()
        {
            TestTenant.SignIn(_backup);
            // A folder sitting where a.txt must be written makes that one download fail.
            // ErrCounter must then hold exactly its local path, and b.txt must still arrive.
            Directory.CreateDirectory(Local("Docs/a.txt"));     // the file can't be written there

            SPBMain.ExecBackup(new List<string> { SiteUrl });

            Assert.Equal(new[] { Local("Docs/a.txt") }, SPBMain.ErrCounter);
            Assert.Equal("bravo", File.ReadAllText(Local("Docs/Sub/b.txt")));
        }

        /// <summary>Deletes a file when the backup names the local file that it is about to download.</summary>
        private sealed class DeleteOnDownload : StringWriter
        {
            private readonly string _local, _remote;

            public DeleteOnDownload(string local, string remote) { _local = local; _remote = remote; }

            /// <summary>
            /// TrimEnd drops the line break, so only a whole written line equal to the local path
            /// triggers the deletion of the server file.
            /// </summary>
            public override void Write(string value)
            {
                if (value.TrimEnd() == _local) File.Delete(_remote);
            }
        }

        [Fact]
        public void FailedDownload_KeepsTheEarlierBackupOfAChangedFile()
        {
            TestTenant.SignIn(_backup);
            SPBMain.ExecBackup(new List<string> { SiteUrl });
            // a.txt changes on the server, then is gone when its download starts
            TestTenant.AddFile(_siteDir, "Docs/a.txt", "changed", ModA.AddDays(1));
            TextWriter console = Console.Out;
            // Swapping Console.Out is how the server file gets deleted between the change check
            // and the download. The finally block restores the console for later tests.
            Console.SetOut(new DeleteOnDownload(Local("Docs/a.txt"), Path.Combine(_siteDir, "Docs", "a.txt")));
            try
            {
                TestTenant.SignIn(_backup);
                SPBMain.ExecBackup(new List<string> { SiteUrl });
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal(new[] { Local("Docs/a.txt") }, SPBMain.ErrCounter);
            // The failed download must leave the first backup's "alpha" in place.
            Assert.Equal("alpha", File.ReadAllText(Local("Docs/a.txt")));
        }

        /// <summary>
        /// Runs inside the fresh AppDomain. EntryDomain.Arg carries the backup folder at index 0
        /// and the site URL at index 1.
        /// </summary>
        private static void BackUpInAFreshDomain()
        {
            string[] arg = (string[])EntryDomain.Arg;
            TestTenant.SignIn(arg[0]);
            SPBMain.ExecBackup(new List<string> { arg[1] });
        }

        [Fact]
        public void GroupsSharingAMailName_DoNotStopTheBackup()
        {
            // The group list is read once a process, so the backup runs in a fresh AppDomain.
            string directory = Path.Combine(TestTenant.Folder, "directory.xml");
            // directory.xml is shared by every test, so the original text is kept here and written
            // back in the finally block.
            string before = File.ReadAllText(directory);
            File.WriteAllText(directory, before.Replace("</Directory>",
                "<Group id='0b6c2f4e-0000-0000-0000-000000000001' displayName='Sales JP' mail='salesteam@contoso.co.jp' /></Directory>"));
            try
            {
                using (TempFolder t = new TempFolder())
                {
                    EntryDomain.EmitExe(t.Dir);
                    // Passes the backup folder and site URL that BackUpInAFreshDomain reads back
                    // from EntryDomain.Arg.
                    EntryDomain.Run(t.Dir, BackUpInAFreshDomain, new[] { _backup, SiteUrl });
                }
            }
            finally
            {
                File.WriteAllText(directory, before);
            }
            Assert.Equal("alpha", File.ReadAllText(Local("Docs/a.txt")));
        }

        [Fact]
        public void Cancel_StopsTheRun()
        {
            TestTenant.SignIn(_backup);
            // The token is cancelled before the run starts. The run must throw before it writes
            // any file.
            SPBMain.cToken.Cancel();

            Assert.Throws<OperationCanceledException>(() => SPBMain.ExecBackup(new List<string> { SiteUrl }));
            Assert.False(File.Exists(Local("Docs/a.txt")));
        }

        [Fact]
        public void FreeEdition_RefusesGroupAndPersonalSites()
        {
            TestTenant.SignIn(_backup);
            // A group site and a personal site, neither of which this edition may back up; the
            // backup folder must stay empty.
            SPBMain.ExecBackup(new List<string> {
                "https://contoso.sharepoint.com/sites/salesteam",
                "https://contoso-my.sharepoint.com/personal/alexw_contoso_onmicrosoft_com" });

            Assert.Empty(Directory.GetFileSystemEntries(_backup));
        }

        [Fact]
        public void BatchFile_BacksUpItsSitesIntoTheGivenFolder()
        {
            // SignIn(null) gives settings with no backup folder. The batch file written from them
            // carries only the site list in BatchUrls.
            ConnectValues cv = TestTenant.SignIn(null);
            cv.BatchUrls = new[] { SiteUrl };
            string batch = Path.Combine(_backup, "batch.xml");
            ConnectValues.WriteConfig(cv, batch);
            string folder = Path.Combine(_backup, "out");
            Directory.CreateDirectory(folder);
            try
            {
                // Without a target folder argument BatchMain must fail; with one it must return 0
                // and write the backup under that folder.
                Assert.NotEqual(0, SPBBatchMain.BatchMain(new[] { batch }));
                Assert.Equal(0, SPBBatchMain.BatchMain(new[] { batch, folder }));
            }
            finally
            {
                // batchMode is static, so it is reset here for tests that run later in the same
                // process.
                SPBBatchMain.batchMode = false;
            }
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(folder, "contoso_sharepoint_com", "sites", _name, "Docs", "a.txt")));
        }
    }
}
