/*
 * Checks that settings survive writing and reading the config file, that reading a missing file
 * gives defaults, that out-of-range numbers are clamped, and that switching culture changes the
 * resource captions. The file tests work in a fresh temp folder that is removed in finally. The
 * culture test switches back to English at the end so later tests still see English captions.
 */
using System.IO;
using MultiCommon;
using SPCommon;
using Xunit;

namespace SPBackup.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void WriteConfig_ReadConfig_KeepsTheSettings()
        {
            string dir = TestTenant.NewTempDir();
            try
            {
                string file = Path.Combine(dir, ConnectValues.CONFIG_FILE);
                // Most fields get a non-default value, so a field dropped by the writer or the
                // reader makes an assertion fail.
                ConnectValues cv = new ConnectValues
                {
                    TenantName = "contoso", Path = "/backup", OverWrite = false, Hidden = true, ParallelDegree = 3,
                    DeleteOldLogDays = 7, RowLimit = 50, LogLevel = ConnectValues.LOGLEVEL_DEBUG, debugMode = true, NeutralLang = "ja",
                    SPClientContextSite = "https://contoso.sharepoint.com/sites/x",
                };
                ConnectValues.WriteConfig(cv, file);
                ConnectValues read = ConnectValues.ReadConfig(file);

                Assert.Equal("/backup", read.Path);
                Assert.False(read.OverWrite);
                Assert.True(read.Hidden);
                Assert.Equal(3, read.ParallelDegree);
                Assert.Equal(7, read.DeleteOldLogDays);
                Assert.Equal(50, read.RowLimit);
                Assert.Equal(ConnectValues.LOGLEVEL_DEBUG, read.LogLevel);
                Assert.True(read.debugMode);
                Assert.Equal("ja", read.NeutralLang);
                Assert.Equal("", read.SPClientContextSite);     // run-time only, not saved
                // Checking the raw file proves the site is left out when writing, not just dropped
                // when reading.
                Assert.DoesNotContain("SharePoint_Site", File.ReadAllText(file));
            }
            finally
            {
                TestTenant.Remove(dir);
            }
        }

        [Fact]
        public void ReadConfig_MissingFileGivesDefaults_OutOfRangeValuesAreClamped()
        {
            string dir = TestTenant.NewTempDir();
            try
            {
                string file = Path.Combine(dir, ConnectValues.CONFIG_FILE);
                // With no file present, ReadConfig still returns settings, and NeutralLang takes
                // its default.
                Assert.Equal("@@", ConnectValues.ReadConfig(file).NeutralLang);

                ConnectValues.WriteConfig(new ConnectValues { ParallelDegree = 9, DeleteOldLogDays = -1 }, file);
                ConnectValues read = ConnectValues.ReadConfig(file);
                // A ParallelDegree of 9 reads back as 4 and a DeleteOldLogDays of -1 as 0.
                Assert.Equal(4, read.ParallelDegree);
                Assert.Equal(0, read.DeleteOldLogDays);
            }
            finally
            {
                TestTenant.Remove(dir);
            }
        }

        [Fact]
        public void SetCulture_SwitchesTheCaptions()
        {
            try
            {
                CultureControl.SetCulture("en");
                Assert.Equal("File", CultureControl.GetResString("FRM_MAIN_MENU_FILE"));
                CultureControl.SetCulture("ja");
                Assert.Equal("ファイル", CultureControl.GetResString("FRM_MAIN_MENU_FILE"));
            }
            finally
            {
                // English is restored even when an assertion fails, because the culture carries
                // over to the tests that follow.
                CultureControl.SetCulture("en");
            }
        }
    }
}
