/*
 * Switches the UI language and fetches localized strings from the assembly's embedded string
 * table. SetCulture must run before any form is built, because GetResString looks strings up in
 * the current UI culture.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;

namespace MultiCommon
{
    /// <summary>
    /// 表示言語の切り替えとリソース文字列の取得
    /// </summary>
    public static class CultureControl
    {
        private static readonly ResourceManager _resManager =
            new ResourceManager("SPBackup.MultiCommon.Strings", typeof(CultureControl).Assembly);

        /// <summary>
        /// "@@" は PC の表示言語、"en" は英語、"ja" は日本語
        /// </summary>
        public static void SetCulture(string lang)
        {
            CultureInfo ci;
            switch (lang)
            {
                case "en":
                    ci = new CultureInfo("en-US");
                    break;
                case "ja":
                    ci = new CultureInfo("ja-JP");
                    break;
                default:
                    // Any other code, including "@@" and null, falls back to the OS install
                    // language.
                    ci = CultureInfo.InstalledUICulture;
                    break;
            }
            Thread.CurrentThread.CurrentUICulture = ci;
            // 並列処理のワーカースレッドにも同じ言語を使わせる
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }

        public static string GetResString(string key)
        {
            string s = _resManager.GetString(key);
            // A missing key comes back as the key itself, so the screen shows the key instead of a
            // blank.
            return s ?? key;
        }
    }
}
