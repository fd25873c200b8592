/*
 * Builds a case-insensitive table from real values to aliases and rewrites text with it. An alias
 * is either supplied through Register or generated by GetOrRegister as a prefix plus a three-digit
 * counter kept per prefix. In both cases the first mapping recorded for a value wins.
 * RegisterFromConfig fills the table from the connection settings and the environment. Mask then
 * replaces every known value of two or more characters in a string, longest first, and SaveMap
 * writes the table out so masked output can be traced back to the real values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SPBackup
{
    /// <summary>
    /// サポート用ログに含める固有値（テナント名 / URL / パス / PC 名 / 指紋）を
    /// 連番の別名（tenant_001 など）に置き換える簡易なしくみです。
    /// 同じ値は常に同じマスク値になるため、ログを読んで解析するには支障がありません。
    /// 実値とマスク値の対応表は SaveMap でこの PC に保存できます。
    /// </summary>
    public class LogMask
    {
        /// <summary>
        /// Keys compare ignoring case, so values that differ only in case share one alias, and Mask
        /// matches them the same way.
        /// </summary>
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One counter per prefix, so tenant_, site_, pc_ and the other prefixes each start at 001.
        /// </summary>
        private readonly Dictionary<string, int> _counters = new Dictionary<string, int>();

        /// <summary>
        /// 次の連番を払い出します（tenant_001, tenant_002, ...）
        /// </summary>
        private string NextAlias(string prefix)
        {
            int n;
            // TryGetValue leaves n at 0 for a new prefix, so the first alias is 001. D3 pads to at
            // least three digits, so the thousandth value becomes tenant_1000.
            _counters.TryGetValue(prefix, out n);
            n++;
            _counters[prefix] = n;
            return prefix + n.ToString("D3");
        }

        //同じ値が二回渡された場合は既に登録済のものを優先します

        /// <summary>元の値 → マスク後の値 を事前に登録します。</summary>
        public void Register(string realValue, string maskedValue)
        {
            // Null or empty values are ignored, and so is a value that is already mapped.
            if (string.IsNullOrEmpty(realValue)) return;
            if (_map.ContainsKey(realValue)) return;
            _map[realValue] = maskedValue;
        }

        /// <summary>値に対して連番の別名を登録して返します（登録済みならその別名）。</summary>
        public string GetOrRegister(string realValue, string prefix)
        {
            // Null or empty input is returned unchanged and does not use up a counter number.
            if (string.IsNullOrEmpty(realValue)) return realValue;
            string masked;
            if (_map.TryGetValue(realValue, out masked)) return masked;
            masked = NextAlias(prefix);
            _map[realValue] = masked;
            return masked;
        }

        /// <summary>設定値から置換対応を作ります。</summary>
        public void RegisterFromConfig(SPCommon.ConnectValues cv)
        {
            if (cv == null) return;

            //SharePoint系の値は共通のtenantを使用している可能性があるため
            //テナント名を先に登録して、それを元にしたサイトURLの書き換えを行います
            string tenantAlias = null;
            if (!string.IsNullOrEmpty(cv.TenantName))
            {
                // The tenant name is registered first so the three host names below reuse its
                // number. For example, tenant name abc aliased tenant_001 maps
                // abc-my.sharepoint.com to tenant_001-my.sharepoint.com.
                tenantAlias = GetOrRegister(cv.TenantName, "tenant_");
                Register(cv.TenantName + ".sharepoint.com", tenantAlias + ".sharepoint.com");
                Register(cv.TenantName + "-admin.sharepoint.com", tenantAlias + "-admin.sharepoint.com");
                Register(cv.TenantName + "-my.sharepoint.com", tenantAlias + "-my.sharepoint.com");
            }
            if (!string.IsNullOrEmpty(cv.SharePoint_Site))
            {
                //tenantalias が取れた場合はそれを使ったURLに書き換えます
                Register(cv.SharePoint_Site, "https://" + ((tenantAlias != null) ? tenantAlias : "tenant_001") + ".sharepoint.com");
            }
            if (!string.IsNullOrEmpty(cv.EntraID_TenantID)) GetOrRegister(cv.EntraID_TenantID, "tid_");
            if (!string.IsNullOrEmpty(cv.EntraID_ClinetID)) GetOrRegister(cv.EntraID_ClinetID, "cid_");

            if (!string.IsNullOrEmpty(cv.Path))
            {
                // Trailing separators are removed so that the stored path also matches text that
                // has a separator after it, because Mask replaces substrings.
                GetOrRegister(NormalizePath(cv.Path), "backup_path_");
            }

            if (cv.BatchUrls != null)
            {
                foreach (string u in cv.BatchUrls)
                {
                    if (!string.IsNullOrEmpty(u)) GetOrRegister(u, "site_");
                }
            }

            // PC 名・OS のユーザー名・ドメイン名は、マスクしきれなかったパス以外にも
            // ログに出現し得る（ネットワーク共有・レジストリ名・ジョブ名など）ため、
            // 個別に対応表へ追加しておく。
            try { GetOrRegister(Environment.MachineName, "pc_"); } catch { }
            // Each environment lookup sits in its own try, so one that throws does not stop the
            // others from being registered.
            try { GetOrRegister(Environment.UserName, "user_"); } catch { }
            try
            {
                string domain = Environment.UserDomainName;
                // A domain name equal to the PC name is skipped, because that value already has a
                // pc_ alias.
                if (!string.IsNullOrEmpty(domain) && !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    GetOrRegister(domain, "domain_");
                }
            }
            catch { }

            // ユーザープロファイルのパスをマスク後のユーザー名のパスへ置き換え
            try
            {
                string profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profilePath))
                {
                    Register(NormalizePath(profilePath), "C:\\Users\\" + Lookup(Environment.UserName));
                }
            }
            catch { }
        }

        /// <summary>
        /// 証明書の指紋を個別にマスク対象に加えます（8 文字未満は対象外）。
        /// </summary>
        public void RegisterThumbprint(string thumbprint)
        {
            // Values shorter than eight characters get no alias and stay unmasked in output.
            if (string.IsNullOrEmpty(thumbprint) || thumbprint.Length < 8) return;
            GetOrRegister(thumbprint, "thumb_");
        }

        /// <summary>
        /// 証明書の Subject / Issuer（例: "CN=company-name Root CA, O=Company, ..." ）を
        /// マスク対象に加えます。
        /// CN には組織名や製品名が丸ごと入ることが多いため、個別の値として登録しておきます。
        /// </summary>
        public void RegisterCertInfo(string subject, string issuer)
        {
            if (!string.IsNullOrEmpty(subject)) GetOrRegister(subject, "cert_subj_");
            // The issuer is registered only when a subject exists and differs from it. A
            // self-signed certificate, whose issuer equals its subject, therefore gets only the
            // cert_subj_ alias.
            if (!string.IsNullOrEmpty(issuer) && !string.IsNullOrEmpty(subject) && issuer != subject)
            {
                GetOrRegister(issuer, "cert_issuer_");
            }
        }

        /// <summary>登録済みならマスク値を、未登録なら元の値を返します。</summary>
        public string Lookup(string realValue)
        {
            // Unlike GetOrRegister, this never adds an entry or consumes a counter number.
            if (string.IsNullOrEmpty(realValue)) return realValue;
            string masked;
            if (!_map.TryGetValue(realValue, out masked)) return realValue;
            return masked;
        }

        /// <summary>入力文字列中の既知の値をすべてマスク値に置き換えます（大文字小文字は区別しない）。</summary>
        public string Mask(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;

            // 長い値から優先して置き換える（短い値が先に当たって部分的に壊れるのを防ぐ）
            foreach (KeyValuePair<string, string> pair in _map.OrderByDescending(kv => kv.Key.Length))
            {
                // Keys of a single character stay in the table and in SaveMap output but are never
                // replaced in text.
                if (pair.Key.Length < 2) continue;
                // Each pass works on the previous result. With keys abc.sharepoint.com and abc,
                // the host is replaced first, and the shorter abc pass still finds the remaining
                // bare occurrences.
                input = ReplaceIgnoreCase(input, pair.Key, pair.Value);
            }
            return input;
        }

        public string MaskLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // The whole text is masked in one call, not line by line, so values spanning line
            // breaks are treated like any other text.
            return Mask(text);
        }

        /// <summary>対応表を UTF-8 / BOM 付きでファイルに保存します。</summary>
        public void SaveMap(string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# TELVOLIX Log Mask Mapping / TELVOLIX ログのマスクの対応表");
            sb.AppendLine("# " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("# このファイルはこの PC にだけ保存してください。サポート用ログには入りません。");
            sb.AppendLine();
            // Sorting by alias groups entries by prefix in counter order; the zero padding keeps
            // site_002 ahead of site_010.
            foreach (KeyValuePair<string, string> pair in _map.OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase))
            {
                // Each line holds the alias, a tab, an arrow and the real value.
                sb.AppendLine(pair.Value + "\t← " + pair.Key);
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        public int Count
        {
            get { return _map.Count; }
        }

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Only trailing separators are trimmed, e.g. D:\Backup\ becomes D:\Backup, while inner
            // separators remain.
            return path.TrimEnd('\\', '/');
        }

        private static string ReplaceIgnoreCase(string input, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(oldValue)) return input;
            int idx = 0;
            while ((idx = input.IndexOf(oldValue, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                input = input.Substring(0, idx) + newValue + input.Substring(idx + oldValue.Length);
                // Searching resumes after the inserted text, so a replacement that contains
                // oldValue is not matched again. For example, replacing ab with xaby in abab gives
                // xabyxaby, and the loop then ends.
                idx += newValue.Length;
            }
            return input;
        }
    }
}
