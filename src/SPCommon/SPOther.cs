using System;
using System.IO;
using System.Reflection;
using System.Text;
using MultiCommon;
using PID.PIDCore;

namespace SPCommon
{
    ///<summary>
    /// 画面・コンソールへの表示、ログファイル、パスなどの共通処理
    ///</summary>
    public static class SPOther
    {
        public const string LOG_FOLDER = "TELVOLIXLogs";

        /// <summary>
        /// Serialises appends from parallel backup workers (up to ParallelDegree) to the same daily
        /// file.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// ログフォルダ（実行ファイルと同じ場所の TELVOLIXLogs）
        /// </summary>
        public static string GetLogDir()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), LOG_FOLDER);
        }

        /// <summary>
        /// 情報表示（改行あり）
        /// </summary>
        public static void WriteInfoText(string s)
        {
            WriteInfoTextNR(s + Environment.NewLine);
        }

        /// <summary>
        /// 情報表示（改行なし）：画面の textInfo（バッチ時はコンソール）と実行ログ
        /// </summary>
        public static void WriteInfoTextNR(string s)
        {
            // Falls back to the console when no main form exists, for example before it is
            // created.
            if (SPBBatchMain.batchMode || SPBackup.MainForm.MainFormInstance == null)
            {
                Console.Write(s);
            }
            else
            {
                SPBackup.MainForm.MainFormInstance.SetInfoText(s);
            }
            // The trailing newline is trimmed because WriteLog adds its own.
            WriteLog(ConnectValues.LOGLEVEL_INFO, "INFO", s.TrimEnd('\r', '\n'));
        }

        public static void ExecLog(string s)
        {
            WriteLog(ConnectValues.LOGLEVEL_INFO, "EXEC", s);
        }

        public static void DebugLog(Exception ex, string s)
        {
            WriteLog(ConnectValues.LOGLEVEL_DEBUG, "DEBUG", s + " : " + ex.ToString());
        }

        public static void DebugLog(int code, string s)
        {
            WriteLog(ConnectValues.LOGLEVEL_DEBUG, "DEBUG", code.ToString() + " : " + s);
        }

        public static void WriteErrorDetail(Exception ex, string s)
        {
            WriteLog(ConnectValues.LOGLEVEL_ERROR, "ERROR", s + " : " + ex.ToString());
        }

        /// <summary>
        /// パフォーマンスログ（PerfLog が有効な時だけ）
        /// </summary>
        public static void PerfLog(string s)
        {
            if (GlobalConnectValues.connectValues.PerfLog)
            {
                // Written at ERROR level so that, once PerfLog is on, it appears at every log
                // level.
                WriteLog(ConnectValues.LOGLEVEL_ERROR, "PERF", s);
            }
        }

        /// <summary>
        /// エラーになったファイル・リストの一覧を表示する
        /// </summary>
        public static void WriteErrList()
        {
            if (SPBMain.ErrCounter.Count <= 0)
            {
                return;
            }
            WriteInfoText(CultureControl.GetResString("CLS_OTH_LOG_ERRLIST") + " : " + SPBMain.ErrCounter.Count.ToString());
            // Iterates an array copy rather than the live ErrCounter.
            foreach (string s in SPBMain.ErrCounter.ToArray())
            {
                WriteInfoText("  " + s);
            }
        }

        /// <summary>
        /// ライセンス状態を取得する
        /// </summary>
        public static void CheckPID()
        {
            GlobalPIDValues.pidValues = PIDCheck.GetLicence();
            ExecLog("Edition: " + GlobalPIDValues.pidValues.Edition.ToString() + " / " + GlobalPIDValues.pidValues.LicenceStatus.ToString());
        }

        /// <summary>
        /// DeleteOldLogDays 日より古いログファイルを削除する（0は削除しない）
        /// </summary>
        public static void DeleteOldLogs()
        {
            int days = GlobalConnectValues.connectValues.DeleteOldLogDays;
            string logDir = GetLogDir();
            if (days <= 0 || !Directory.Exists(logDir))
            {
                return;
            }
            // The pattern matches the daily TELVOLIXLog_yyyyMMdd.txt files written by WriteLog.
            foreach (string f in Directory.GetFiles(logDir, "TELVOLIX*.txt"))
            {
                try
                {
                    // With days 30, files last written before now minus 30 days go. A file that
                    // cannot be deleted is logged and the rest continue.
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days))
                    {
                        File.Delete(f);
                    }
                }
                catch (Exception ex)
                {
                    WriteErrorDetail(ex, "Delete Log: " + f);
                }
            }
        }

        /// <summary>
        /// ローカルの保存先パス：Path\ホスト名（.を_に）\サーバー相対パス
        /// </summary>
        public static string WritePath_Local(string siteUrl, string serverRelativePath)
        {
            string host = new Uri(siteUrl).Host.Replace('.', '_');
            string rel = serverRelativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(GlobalConnectValues.connectValues.Path, host, rel);
        }

        private static void WriteLog(int level, string kind, string s)
        {
            // DEBUG lines are written only with LogLevel 2 or debugMode; ERROR lines always are.
            if (GlobalConnectValues.connectValues.EffectiveLogLevel < level)
            {
                return;
            }
            try
            {
                lock (_logLock)
                {
                    string logDir = GetLogDir();
                    Directory.CreateDirectory(logDir);
                    // One file per local day, named by the date at the moment of writing.
                    string file = Path.Combine(logDir, "TELVOLIXLog_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + kind + "] " + s + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // ログが書けなくても処理は続ける
            }
        }
    }
}
