/*
 * Tests logging by emitting an exe with EntryDomain.EmitExe and running a static method in a fresh
 * domain with that exe as the entry assembly, so SPOther.GetLogDir points beside it. The method
 * sets GlobalConnectValues.connectValues before each logging call and hands its findings back
 * through EntryDomain.Result, which Run returns.
 */
using System;
using System.IO;
using SPCommon;
using Xunit;

namespace SPBackup.Tests
{
    /// <summary>The log files in TELVOLIXLogs beside the exe (run with EntryDomain's exe as the entry assembly).</summary>
    public class LogTests
    {
        private static string LogText()
        {
            string dir = SPOther.GetLogDir();
            // Joins every TELVOLIX*.txt in the folder. A missing folder gives "", so every
            // Contains assertion then fails.
            return Directory.Exists(dir) ? string.Concat(Array.ConvertAll(Directory.GetFiles(dir, "TELVOLIX*.txt"), File.ReadAllText)) : "";
        }

        private static void WriteAtEachLevel()
        {
            // The test expects the following: at LOGLEVEL_ERROR, ExecLog writes nothing while
            // WriteErrorDetail does; default settings log info but not debug or perf; debugMode
            // and PerfLog turn those two on.
            GlobalConnectValues.connectValues = new ConnectValues { LogLevel = ConnectValues.LOGLEVEL_ERROR };
            SPOther.ExecLog("exec-at-error");
            SPOther.WriteErrorDetail(new InvalidOperationException("boom"), "error-at-error");
            GlobalConnectValues.connectValues = new ConnectValues();
            SPOther.WriteInfoText("info-at-info");
            SPOther.DebugLog(0, "debug-at-info");
            SPOther.PerfLog("perf-off");
            GlobalConnectValues.connectValues = new ConnectValues { debugMode = true, PerfLog = true };
            SPOther.DebugLog(0, "debug-in-debugmode");
            SPOther.PerfLog("perf-on");
            EntryDomain.Result = LogText();
        }

        [Fact]
        public void Logs_FollowLogLevelDebugModeAndPerfLog()
        {
            using (TempFolder t = new TempFolder())
            {
                EntryDomain.EmitExe(t.Dir);
                string log = (string)EntryDomain.Run(t.Dir, WriteAtEachLevel);

                Assert.Contains("[ERROR] error-at-error : System.InvalidOperationException: boom", log);
                Assert.Contains("[INFO] info-at-info", log);
                Assert.Contains("[DEBUG] 0 : debug-in-debugmode", log);
                Assert.Contains("[PERF] perf-on", log);
                Assert.DoesNotContain("exec-at-error", log);
                Assert.DoesNotContain("debug-at-info", log);
                Assert.DoesNotContain("perf-off", log);
            }
        }

        private static void DeleteOldLogs()
        {
            string dir = Directory.CreateDirectory(SPOther.GetLogDir()).FullName;
            string old = Path.Combine(dir, "TELVOLIXLog_old.txt");
            File.WriteAllText(old, "old");
            // The old file is dated two days back, and the new one keeps the current time.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
            File.WriteAllText(Path.Combine(dir, "TELVOLIXLog_new.txt"), "new");

            GlobalConnectValues.connectValues = new ConnectValues { DeleteOldLogDays = 0 };
            SPOther.DeleteOldLogs();
            bool keptAtZero = File.Exists(old);
            GlobalConnectValues.connectValues = new ConnectValues { DeleteOldLogDays = 1 };
            SPOther.DeleteOldLogs();
            // Expected order is {true, false, true}: days 0 keeps the old file, days 1 deletes it,
            // and the new file survives.
            EntryDomain.Result = new[] { keptAtZero, File.Exists(old), File.Exists(Path.Combine(dir, "TELVOLIXLog_new.txt")) };
        }

        [Fact]
        public void DeleteOldLogs_RemovesLogsOlderThanTheDays_ZeroKeepsAll()
        {
            using (TempFolder t = new TempFolder())
            {
                EntryDomain.EmitExe(t.Dir);
                Assert.Equal(new[] { true, false, true }, (bool[])EntryDomain.Run(t.Dir, DeleteOldLogs));
            }
        }
    }
}
