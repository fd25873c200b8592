/*
 * Assembles a support zip. A LogMask is filled from the global connection settings and the
 * configured certificate. An environment summary, a masked copy of the config file and masked
 * copies of recent log files are then written into a timestamped temp folder, which is zipped to
 * the requested path. After zipping, the alias table is saved in the log folder and its path is
 * returned through mapPathOut, so it stays on this PC outside the zip. The temp folder is removed
 * on every exit, and several steps swallow their own errors so that one unreadable item does not
 * stop the package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using MultiCommon;

namespace SPBackup
{
    /// <summary>
    /// サポート用ログのパッケージを作成します。
    /// サポート用パッケージには
    /// ・バージョン情報
    /// ・OS情報
    /// ・動作状況を記録したログファイル（直近のログのみ）
    /// ・マスクした設定ファイル
    /// などを含みます。
    /// バックアップ対象に関する情報や、PC を識別できるものについては
    /// 簡易なマスクを掛けます。同じ値には同じマスク値が使われるため、前後の関係は保たれます。
    /// 実値 → マスク値の対応表は同じ PC のログフォルダに保存して残します。
    /// </summary>
    public static class SupportLog
    {
        private const int MAX_LOG_FILES = 20;
        private const int LOG_DAYS = 7;
        /// <summary>
        /// Name of the alias table file. It is written into the log folder and filtered out when
        /// logs are collected, although it matches the log file pattern.
        /// </summary>
        private const string MAP_FILE = "TELVOLIXLogMap.txt";

        public static string Create(string outputZipPath, out string mapPathOut)
        {
            // mapPathOut stays null when no map is written, that is, when nothing was registered
            // or the log folder is missing.
            mapPathOut = null;
            string exeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // ログフォルダは実行ファイルと同じ場所の TELVOLIXLogs です
            string logDir = Path.Combine(exeDir, SPCommon.SPOther.LOG_FOLDER);

            LogMask mask = new LogMask();
            SPCommon.ConnectValues cv = SPCommon.GlobalConnectValues.connectValues;
            // Registration happens before anything is written, because each later Mask call
            // replaces only values already in the table.
            mask.RegisterFromConfig(cv);

            try
            {
                if (cv != null)
                {
                    X509Certificate2 cert = cv.Certificate;
                    if (cert != null)
                    {
                        // Certificate values are registered separately from RegisterFromConfig, so
                        // a certificate that fails to load only skips these aliases.
                        mask.RegisterThumbprint(cert.Thumbprint);
                        mask.RegisterCertInfo(cert.Subject, cert.Issuer);
                    }
                }
            }
            catch
            {
                // 証明書が読めなくてもサポートログの作成自体は続けます。
            }

            // The timestamp is down to the second, so runs in different seconds use different
            // folders. CreateDirectory does not fail if the folder already exists.
            string tmpDir = Path.Combine(Path.GetTempPath(), "TELVOLIX_SupportLog_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tmpDir);

            try
            {
                // ① environment.txt
                WriteEnvironment(Path.Combine(tmpDir, "environment.txt"), mask, cv);

                // ② TELVOLIXConfig_masked.xml
                WriteMaskedConfig(Path.Combine(tmpDir, "TELVOLIXConfig_masked.xml"), exeDir, mask);

                // ③ logs/ ディレクトリ（直近分のみ）マスクしてコピー
                CopyMaskedLogs(tmpDir, logDir, mask);

                // zip化
                if (File.Exists(outputZipPath)) File.Delete(outputZipPath);
                // Any existing zip was deleted first because CreateFromDirectory throws when the
                // destination exists. Passing false places the files at the zip root without the
                // temp folder name.
                ZipFile.CreateFromDirectory(tmpDir, outputZipPath, CompressionLevel.Optimal, false);

                // 対応表をログフォルダに保存
                if (mask.Count > 0 && Directory.Exists(logDir))
                {
                    // The map is saved after zipping and outside the temp folder, so it is never
                    // part of the package.
                    mapPathOut = Path.Combine(logDir, MAP_FILE);
                    mask.SaveMap(mapPathOut);
                }

                return outputZipPath;
            }
            finally
            {
                // Errors while deleting are ignored so that cleanup cannot replace the return
                // value or an exception already thrown from the try block.
                try { Directory.Delete(tmpDir, true); } catch { }
            }
        }

        private static void WriteEnvironment(string path, LogMask mask, SPCommon.ConnectValues cv)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TELVOLIX Support Log / サポート用ログ");
            sb.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            sb.AppendLine("[Application]");
            sb.AppendLine("Version: " + GetVersion());
            try
            {
                // If the edition cannot be read, the Edition line is left out and the rest of the
                // report continues.
                string edition = PID.PIDCore.GlobalPIDValues.pidValues.Edition.ToString();
                sb.AppendLine("Edition: " + edition);
            }
            catch { }
            sb.AppendLine();
            sb.AppendLine("[System]");
            sb.AppendLine("OS: " + (Environment.OSVersion != null ? Environment.OSVersion.ToString() : ""));
            sb.AppendLine(".NET CLR: " + (Environment.Version != null ? Environment.Version.ToString() : ""));
            sb.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
            sb.AppendLine("64-bit Process: " + Environment.Is64BitProcess);
            sb.AppendLine("Culture: " + System.Globalization.CultureInfo.CurrentCulture.Name);
            sb.AppendLine("UI Culture: " + System.Globalization.CultureInfo.CurrentUICulture.Name);
            // The machine and user names were registered as pc_ and user_ aliases, so these lines
            // normally show aliases rather than real names.
            sb.AppendLine("PC: " + mask.Mask(Environment.MachineName));
            sb.AppendLine("User: " + mask.Mask(Environment.UserName));
            sb.AppendLine();

            if (cv != null)
            {
                sb.AppendLine("[Settings]");
                sb.AppendLine("SharePoint_Site: " + mask.Mask(cv.SharePoint_Site ?? ""));
                sb.AppendLine("Path: " + mask.Mask(cv.Path ?? ""));
                sb.AppendLine("OverWrite: " + cv.OverWrite);
                sb.AppendLine("Hidden: " + cv.Hidden);
                sb.AppendLine("OverMaxPath: " + cv.OverMaxPath);
                sb.AppendLine("ParallelDegree: " + cv.ParallelDegree);
                // Prints the effective log level first, followed by the configured value in
                // parentheses.
                sb.AppendLine("LogLevel: " + cv.EffectiveLogLevel + " (" + cv.LogLevel + ")");
                sb.AppendLine("PerfLog: " + cv.PerfLog);
                sb.AppendLine("DebugMode: " + cv.debugMode);
                sb.AppendLine("DeleteOldLogDays: " + cv.DeleteOldLogDays);
                sb.AppendLine("Language: " + cv.NeutralLang);
                sb.AppendLine();
                sb.AppendLine("[Entra ID]");
                sb.AppendLine("TenantID: " + mask.Mask(cv.EntraID_TenantID ?? ""));
                sb.AppendLine("ClientID: " + mask.Mask(cv.EntraID_ClinetID ?? ""));
                sb.AppendLine("CertificateFile: " + cv.EntraID_CertificateFile);
                try
                {
                    string absCert = TELVOLIX.TELVOLIXCommon.ResolveToAbsolutePath(cv.EntraID_CertificateFile);
                    // Reports whether a .key file exists beside the pfx path after it is resolved
                    // to an absolute path.
                    sb.AppendLine("CertProtected: " + CertPassword.IsProtected(absCert));
                    X509Certificate2 cert = cv.Certificate;
                    if (cert != null)
                    {
                        sb.AppendLine("CertThumbprint: " + mask.Mask(cert.Thumbprint));
                        sb.AppendLine("CertSubject: " + mask.Mask(cert.Subject));
                        sb.AppendLine("CertNotBefore: " + cert.NotBefore.ToString("u"));
                        // The u format writes yyyy-MM-dd HH:mm:ssZ.
                        sb.AppendLine("CertNotAfter: " + cert.NotAfter.ToString("u"));
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is masked as well, because it can contain registered
                    // paths or names.
                    sb.AppendLine("CertError: " + ex.GetType().Name + ": " + mask.Mask(ex.Message));
                }
            }

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static void WriteMaskedConfig(string outputPath, string exeDir, LogMask mask)
        {
            string src = Path.Combine(exeDir, SPCommon.ConnectValues.CONFIG_FILE);
            // When there is no config file beside the executable, the package simply has no masked
            // config.
            if (!File.Exists(src))
            {
                return;
            }
            // Any read or write failure leaves the masked config out of the package without
            // stopping the rest.
            try
            {
                string raw = File.ReadAllText(src, Encoding.UTF8);
                string masked = mask.MaskLines(raw);
                File.WriteAllText(outputPath, masked, new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        private static void CopyMaskedLogs(string tmpDir, string logDir, LogMask mask)
        {
            if (!Directory.Exists(logDir)) return;

            // Only files written in the last 7 days are taken, newest first, with at most 20
            // files. Example: 30 matching files from yesterday give the newest 20.
            // 対応表も名前がパターンに合うが、実値を含むので入れない
            List<FileInfo> files = Directory.GetFiles(logDir, "TELVOLIX*.txt")
                .Where(f => !Path.GetFileName(f).Equals(MAP_FILE, StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileInfo(f))
                .Where(f => f.LastWriteTime > DateTime.Now.AddDays(-LOG_DAYS))
                .OrderByDescending(f => f.LastWriteTime)
                .Take(MAX_LOG_FILES)
                .ToList();

            // When no file qualifies, no logs subfolder is created in the package.
            if (files.Count == 0) return;

            string logsOut = Path.Combine(tmpDir, "logs");
            Directory.CreateDirectory(logsOut);

            foreach (FileInfo fi in files)
            {
                try
                {
                    // ReadFileSafe returns null for a file it cannot open, and that file is
                    // skipped.
                    string raw = ReadFileSafe(fi.FullName);
                    if (raw == null) continue;
                    string masked = mask.MaskLines(raw);
                    // Masked logs keep their original file names and are written as UTF-8 without
                    // a BOM, unlike the other files in the package.
                    File.WriteAllText(Path.Combine(logsOut, fi.Name), masked, new UTF8Encoding(false));
                }
                catch
                {
                }
            }
        }

        private static string ReadFileSafe(string path)
        {
            try
            {
                // FileShare.ReadWrite allows opening log files that another writer still holds
                // open.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        private static string GetVersion()
        {
            try
            {
                Assembly asm = Assembly.GetEntryAssembly();
                if (asm != null) return asm.GetName().Version.ToString();
            }
            catch
            {
            }
            // Used when there is no entry assembly or reading its version throws.
            return System.Windows.Forms.Application.ProductVersion;
        }
    }
}
