/*
 * Entry point: loads the connection settings, sets the UI language from them, checks the license
 * and removes old logs. When arguments are given it runs a batch job and returns its exit code;
 * otherwise it opens the main window and returns 0.
 */
using System;
using System.Windows.Forms;
using MultiCommon;
using SPCommon;

namespace SPBackup
{
    static class Program
    {
        // マニュアル用（画面写真のドメインを伏せる）：この版では設定しない
        public static bool bManual = false;
        public static string testDom = "";

        /// <summary>
        /// アプリケーションのメイン エントリ ポイント
        /// 引数があればバッチ実行（SPBackup.exe &lt;バッチ xml&gt; &lt;バックアップ先フォルダ&gt;）
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                GlobalConnectValues.connectValues = ConnectValues.ReadConfig(ConnectValues.GetConfigPath());
            }
            catch (Exception ex)
            {
                // 読めない設定ファイルは既定値で起動する
                SPOther.WriteErrorDetail(ex, "Read Config");
            }
            // Must run before any form is created, since forms read localized strings in their
            // constructors.
            CultureControl.SetCulture(GlobalConnectValues.connectValues.NeutralLang);

            //Lic チェック
            SPOther.CheckPID();

            SPOther.DeleteOldLogs();

            if (args.Length > 0)
            {
                return SPBBatchMain.BatchMain(args);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
