using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MultiCommon;
using PID.PIDCore;

namespace SPCommon
{
    ///<summary>
    /// バッチ実行：SPBackup.exe &lt;バッチ xml&gt; &lt;バックアップ先フォルダ&gt;
    ///</summary>
    public static class SPBBatchMain
    {
        public static bool batchMode = false;

        /// <summary>
        /// バッチファイル（画面の「バッチ」で作成した設定）のサイトをバックアップする。正常終了で 0
        /// </summary>
        public static int BatchMain(string[] args)
        {
            // Set first so every message, including the usage text, goes to the console even if a
            // form exists.
            batchMode = true;

            if (args.Length < 2)
            {
                SPOther.WriteInfoText(CultureControl.GetResString("CLS_BAT_USAGE"));
                // Exit codes: 1 usage, 2 unreadable batch file or missing destination, 3 site
                // selection, 4 backup error, 0 success.
                return 1;
            }

            try
            {
                GlobalConnectValues.connectValues = ConnectValues.ReadConfig(args[0]);
            }
            catch (Exception ex)
            {
                SPOther.WriteErrorDetail(ex, "Batch file: " + args[0]);
                SPOther.WriteInfoText(CultureControl.GetResString("CLS_BAT_ERR_FILE") + " : " + args[0]);
                return 2;
            }
            // バッチファイルにはバックアップ先を含めないため、コマンドラインから
            GlobalConnectValues.connectValues.Path = args[1];
            // Runs after reading the batch file because the language comes from it. The usage and
            // file-error messages above use the culture already in effect.
            CultureControl.SetCulture(GlobalConnectValues.connectValues.NeutralLang);

            if (!Directory.Exists(GlobalConnectValues.connectValues.Path))
            {
                SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_ERR_PATH") + " : " + GlobalConnectValues.connectValues.Path);
                return 2;
            }

            List<string> selectedUrl = new List<string>();
            if (GlobalConnectValues.connectValues.BatchUrls != null)
            {
                selectedUrl.AddRange(GlobalConnectValues.connectValues.BatchUrls);
            }
            // 画面と同じく、FREE 版は１サイトまで
            if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.FREE && selectedUrl.Count > 1)
            {
                SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_ERR_FLIMIT"));
                return 3;
            }
            if (selectedUrl.Count <= 0)
            {
                SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_NOSELECT"));
                return 3;
            }

            SPBMain.cToken = new CancellationTokenSource();
            try
            {
                SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_BKMODE_OD") + " : " + GlobalConnectValues.connectValues.OverWrite.ToString());
                SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_BKMODE_HD") + " : " + GlobalConnectValues.connectValues.Hidden.ToString());
                SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_BKMODE_PH") + " : " + GlobalConnectValues.connectValues.Path);
                // Cleared so WriteErrList reports only this run's failures.
                SPBMain.ErrCounter.Clear();

                SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_BS_ST"));
                SPBMain.ExecBackup(selectedUrl);
                SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_BS_END"));
                SPOther.WriteErrList();
            }
            catch (Exception ex)
            {
                SPOther.WriteErrorDetail(ex, "Backup");
                SPOther.WriteInfoText(ex.Message);
                return 4;
            }
            finally
            {
                // Reset even after an exception, so no token of this run outlives it.
                SPBMain.cToken = null;
            }
            return 0;
        }
    }
}
