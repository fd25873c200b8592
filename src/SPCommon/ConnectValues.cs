using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;
using File = System.IO.File;

namespace SPCommon
{
    /// <summary>
    /// すべての処理が参照する接続情報
    /// </summary>
    public static class GlobalConnectValues
    {
        /// <summary>
        /// BatchMain replaces this instance with the one read from the batch file. Read it through
        /// this field each time rather than keeping an earlier reference.
        /// </summary>
        public static ConnectValues connectValues = new ConnectValues();
    }

    ///<summary>
    /// 接続情報・設定値（TELVOLIXConfig.xml として実行ファイルと同じ場所に保存）
    ///</summary>
    public class ConnectValues
    {
        public const string CONFIG_FILE = "TELVOLIXConfig.xml";

        // ログレベル
        public const int LOGLEVEL_ERROR = 0;
        public const int LOGLEVEL_INFO = 1;
        public const int LOGLEVEL_DEBUG = 2;

        // アクセストークンの期限がこの時間を切ったら更新する
        private const int TOKEN_RENEW_MIN = 5;

        /// <summary>
        /// XmlSerializer stores each public field under its own name, EntraID_ClinetID included.
        /// Renaming a field leaves existing config files' values unread, and that field falls back
        /// to the default here.
        /// </summary>
        public string TenantName = "";
        public string EntraID_TenantID = "";
        public string EntraID_ClinetID = "";
        public string EntraID_CertificateFile = "";
        /// <summary>
        /// Null until set. In batch mode it always comes from the command line.
        /// </summary>
        public string Path = null;
        public bool OverWrite = true;
        public bool Hidden = false;
        public bool OverMaxPath = false;
        public bool PerfLog = false;
        public int DeleteOldLogDays = 0;        // 0～9999（0は削除しない）
        public int ParallelDegree = 2;          // 1～4
        public int RowLimit = 100;
        public string NeutralLang = "@@";
        /// <summary>
        /// Null means no sites: BatchMain then stops with "nothing selected".
        /// </summary>
        public string[] BatchUrls = null;
        public int LogLevel = LOGLEVEL_INFO;
        public bool debugMode = false;

        // 実行時のみ
        [XmlIgnore]
        public string SPClientContextSite = "";
        [XmlIgnore]
        public ClientContext SPClientContext = null;

        /// <summary>
        /// Guards both the token cache and _app. GetApp runs inside AcquireToken's lock, which
        /// works only because Monitor locks are re-entrant.
        /// </summary>
        private readonly object _tokenLock = new object();
        private IConfidentialClientApplication _app = null;
        private string _appKey = null;
        private string _accessToken = null;
        private string _tokenResource = null;
        /// <summary>
        /// MinValue makes the first AcquireToken always request a token.
        /// </summary>
        private DateTimeOffset _tokenExpiresOn = DateTimeOffset.MinValue;

        public string SharePoint_Site
        {
            get { return "https://" + this.TenantName + ".sharepoint.com"; }
        }

        public string TenantAdminUrl
        {
            get { return "https://" + this.TenantName + "-admin.sharepoint.com"; }
        }

        public string TenantMyUrl
        {
            get { return "https://" + this.TenantName + "-my.sharepoint.com"; }
        }

        public string TenantSitesUrl
        {
            get { return this.SharePoint_Site + "/sites/"; }
        }

        /// <summary>
        /// デバッグモードでは常に最も詳細なログレベル
        /// </summary>
        public int EffectiveLogLevel
        {
            get { return this.debugMode ? LOGLEVEL_DEBUG : this.LogLevel; }
        }

        /// <summary>
        /// Entra ID アプリの証明書（pfx）。パスワードは CertPassword で取得する
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                string pfx = TELVOLIX.TELVOLIXCommon.ResolveToAbsolutePath(this.EntraID_CertificateFile);
                // Each get loads the pfx again as a new X509Certificate2. GetApp reads it once per
                // app build and keeps that object.
                return new X509Certificate2(pfx, SPBackup.CertPassword.Get(pfx));
            }
        }

        public static string GetConfigPath()
        {
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), CONFIG_FILE);
        }

        public static void WriteConfig(ConnectValues cv)
        {
            WriteConfig(cv, GetConfigPath());
        }

        public static void WriteConfig(ConnectValues cv, string path)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ConnectValues));
            // UTF8Encoding(false) writes no BOM. ReadConfig's Encoding.UTF8 reads files with or
            // without one.
            using (StreamWriter sw = new StreamWriter(path, false, new System.Text.UTF8Encoding(false)))
            {
                xs.Serialize(sw, cv);
            }
        }

        /// <summary>
        /// 設定ファイルを読み込む（ファイルがなければ既定値）
        /// </summary>
        public static ConnectValues ReadConfig(string path)
        {
            // A missing file is not an error here. A wrong batch path goes on with defaults and
            // only stops later, when no sites are selected.
            if (!File.Exists(path))
            {
                return new ConnectValues();
            }
            ConnectValues cv;
            XmlSerializer xs = new XmlSerializer(typeof(ConnectValues));
            using (StreamReader sr = new StreamReader(path, System.Text.Encoding.UTF8))
            {
                cv = (ConnectValues)xs.Deserialize(sr);
            }
            // 画面の入力範囲に合わせる
            cv.DeleteOldLogDays = Math.Min(Math.Max(cv.DeleteOldLogDays, 0), 9999);
            // For example, ParallelDegree 7 becomes 4, 0 becomes 1, and DeleteOldLogDays -5
            // becomes 0 (no deletion).
            cv.ParallelDegree = Math.Min(Math.Max(cv.ParallelDegree, 1), 4);
            return cv;
        }

        /// <summary>
        /// SPClientContextSite の新しい ClientContext を、アクセストークンを取得して作成する
        /// </summary>
        public void GetSPClientContext_NewAccesTokenWithSite()
        {
            // Forced, so a new context always starts with a freshly requested token even when the
            // cached one is still valid.
            this.AcquireToken(GetResource(this.SPClientContextSite), true);

            if (this.SPClientContext != null)
            {
                this.SPClientContext.Dispose();
            }
            ClientContext ctx = new ClientContext(this.SPClientContextSite);
            ctx.ExecutingWebRequest += (sender, e) =>
            {
                // The header is read from the cache on every request, so a long-lived context
                // picks up tokens renewed within 5 minutes of expiry.
                e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + this.GetCachedAccessToken();
            };
            this.SPClientContext = ctx;
        }

        /// <summary>
        /// アクセストークンの期限が近ければ更新する
        /// </summary>
        public void GetSPClientContext_RenewAccessToken()
        {
            this.AcquireToken(GetResource(this.SPClientContextSite), false);
        }

        /// <summary>
        /// SPClientContextSite のホスト向けのアクセストークン（なければ取得）
        /// </summary>
        public string GetCachedAccessToken()
        {
            return this.AcquireToken(GetResource(this.SPClientContextSite), false);
        }

        /// <summary>
        /// 指定リソース（https://ホスト）向けのアクセストークンを証明書でアプリとして取得する
        /// </summary>
        public string GetAccessToken(string resource)
        {
            // Bypasses the _accessToken cache, so a token for another resource such as Graph never
            // replaces the one used by SPClientContext.
            return this.RequestToken(resource).AccessToken;
        }

        private AuthenticationResult RequestToken(string resource)
        {
            return this.GetApp()
                .AcquireTokenForClient(new string[] { resource + "/.default" })
                .ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private string AcquireToken(string resource, bool force)
        {
            lock (this._tokenLock)
            {
                // One token is held for one host only, so switching between a site host and its
                // -my or -admin host always requests a new one. For example, a token expiring
                // 10:03 is renewed from 09:58 on.
                if (force || this._accessToken == null || this._tokenResource != resource ||
                    this._tokenExpiresOn <= DateTimeOffset.UtcNow.AddMinutes(TOKEN_RENEW_MIN))
                {
                    // RequestToken may rebuild the app and clear _accessToken. The result is
                    // stored straight after, so the cache stays consistent.
                    AuthenticationResult result = this.RequestToken(resource);
                    this._accessToken = result.AccessToken;
                    this._tokenExpiresOn = result.ExpiresOn;
                    this._tokenResource = resource;
                }
                return this._accessToken;
            }
        }

        private IConfidentialClientApplication GetApp()
        {
            lock (this._tokenLock)
            {
                // Changing the tenant, client or certificate file rebuilds the app and drops the
                // token issued under the old settings.
                string key = this.EntraID_TenantID + "|" + this.EntraID_ClinetID + "|" + this.EntraID_CertificateFile;
                if (this._app == null || this._appKey != key)
                {
                    X509Certificate2 cert = this.Certificate;
                    // Mono の RSA は MSAL の使う PSS で署名できないため、RS256 のクライアントアサーションを作成して渡す
                    this._app = ConfidentialClientApplicationBuilder.Create(this.EntraID_ClinetID)
                        .WithClientAssertion(options => Task.FromResult(CreateClientAssertion(cert, options.ClientID, options.TokenEndpoint)))
                        .WithAuthority("https://login.microsoftonline.com/" + this.EntraID_TenantID)
                        .Build();
                    this._appKey = key;
                    this._accessToken = null;
                }
                return this._app;
            }
        }

        /// <summary>
        /// 証明書で署名したクライアントアサーション（JWT, RS256）
        /// </summary>
        private static string CreateClientAssertion(X509Certificate2 cert, string clientId, string tokenEndpoint)
        {
            // nbf is now and exp is 600 s (10 minutes) later, both in whole Unix seconds.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // x5t is the base64url SHA-1 thumbprint, which Entra ID uses to pick the registered
            // certificate.
            string header = "{\"alg\":\"RS256\",\"typ\":\"JWT\",\"x5t\":\"" + Base64Url(cert.GetCertHash()) + "\"}";
            string payload = "{\"aud\":\"" + tokenEndpoint + "\",\"iss\":\"" + clientId + "\",\"sub\":\"" + clientId +
                "\",\"jti\":\"" + Guid.NewGuid().ToString() + "\",\"nbf\":" + now.ToString() + ",\"exp\":" + (now + 600).ToString() + "}";
            string unsigned = Base64Url(Encoding.UTF8.GetBytes(header)) + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
            // Mono では証明書の鍵オブジェクトを共有するため Dispose しない
            RSA rsa = cert.GetRSAPrivateKey();
            // RS256 means PKCS#1 v1.5 padding with SHA-256 over the ASCII bytes of
            // "header.payload".
            byte[] signature = rsa.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return unsigned + "." + Base64Url(signature);
        }

        private static string Base64Url(byte[] data)
        {
            // Base64 "+/8=" (bytes FB FF) becomes "-_8".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string GetResource(string siteUrl)
        {
            Uri u = new Uri(siteUrl);
            return u.Scheme + "://" + u.Host;
        }
    }
}
