/*
 * Lists SharePoint Online site collections, subsites, personal sites and group sites as a TreeNode
 * tree, and backs up chosen site URLs to local folders. ExecBackup passes each URL to GetWebLists,
 * which sends every list to GetListFiles for library files and to GetListValues for field values
 * as XML plus attachments; both download through DownloadSpFile. Every server step first sets
 * GlobalConnectValues.connectValues.SPClientContextSite, then calls
 * GetSPClientContext_NewAccesTokenWithSite, then uses SPClientContext. Cancellation through the
 * shared cToken stops the whole run, while other failures are logged, recorded in ErrCounter and
 * skipped.
 */
using MultiCommon;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using PID.PIDCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using File = System.IO.File;

namespace SPCommon
{
    ///<summary>
    /// SharePoint Online Backup クラス
    ///</summary>
    ///<remarks>
    ///SharePoint Online Backup クラス
    ///</remarks>
    public class SPBMain
    {

        // 取得ドキュメント：差分プロパティ制御
        private const string INTERNAL_FSOBJ_TYPE = "FSObjType";                         // 0:ファイル、1:フォルダ
        /// <summary>
        /// CAML internal field names requested in the ViewFields of GetListFiles and read back by
        /// indexer from each item. FileDirRef is the server-relative folder of the item and
        /// FileLeafRef is its name; joined with '/' they form the URL passed to DownloadSpFile.
        /// </summary>
        private const string INTERNAL_PATHNAME = "FileDirRef";                          // パス名
        private const string INTERNAL_FILENAME = "FileLeafRef";                         // ファイル名
        private const string INTERNAL_CREATED = "Created";                              // 作成日時
        /// <summary>
        /// Modified drives the skip test. A local file whose last-write time equals this value
        /// converted to local time is treated as already backed up. Every successful download
        /// stamps the file with it, so the next run can skip that file.
        /// </summary>
        private const string INTERNAL_MIDIFIED = "Modified";                            // 編集日時
        private const string INTERNAL_FILESIZE = "File_x0020_Size";                     // ファイルサイズ
        private const string INTERNAL_ATTACH = "Attachments";                           // 添付ファイルの有無
        /// <summary>
        /// ATTACH_URLNAME serves three roles: the server folder segment in &lt;list
        /// root&gt;/Attachments/&lt;item ID&gt;, the local subfolder name for attachments, and the
        /// field key checked to see whether an item has attachments.
        /// </summary>
        private const string ATTACH_URLNAME = "Attachments";                            // 添付ファイル格納フォルダ名

        //
        static private readonly object _errCounterLock = new object();

        /// <summary>
        /// Holds one entry per failed file path or per skipped list (the 'SKIP: ...' text). Writes
        /// go through AddErrCounter under _errCounterLock because parallel download workers add to
        /// it, and its Count appears in the progress log line.
        /// </summary>
        public static List<string> ErrCounter = new List<string>();                     // ファイル名、リスト名のエラーカウンター

        // -2146233079 (0x8013150A): サイト テンプレートによっては、データベースから読み取ることができない文字セットでエンコードされた
        private const int ERR_CANT_RESOLVED = -2146233079;

        // FSObjType の値
        private const int FOTypeFile = 0;                                               // ファイル
        /// <summary>
        /// GetListFiles parses the FSObjType text to int and compares it only against FOTypeFolder,
        /// so any other value is handled as a file.
        /// </summary>
        private const int FOTypeFolder = 1;                                             // フォルダ

        // ONEDrive専用
        private const long MAX_BYTES = 10485760;                                        // 無料ONEDriveは最大に達した時点で停止。
        /// <summary>
        /// Set on the first CheckSiteUrl_Grp call that has a client ID, before the group list is
        /// fetched. The list, or its absence, is therefore loaded once per process, and _groupbuff
        /// is reused by every later call.
        /// </summary>
        private static bool aldyRead = false;                                           // グループサイト一覧を取得済みか
        /// <summary>
        /// Running byte total for the AFFILIATE edition. ExecBackup sets it to zero, and each file
        /// that is downloaded or already present locally adds its size. Reaching MAX_BYTES
        /// (10,485,760 bytes, that is 10 MiB) cancels cToken.
        /// </summary>
        private static long _byteCounter = 0;                                           // 無料ONEDriveは最大に達した時点で停止。

        // ダウンロード時のリトライ
        private const int DOWNLOAD_MAX_RETRY = 5;
        /// <summary>
        /// Together with DOWNLOAD_MAX_RETRY, a file gets up to six tries: the first plus five
        /// retries. The backoff starts at this value and doubles per try, giving waits of 5, 10,
        /// 20, 40 and 80 seconds.
        /// </summary>
        private const int DOWNLOAD_RETRY_WAIT_SEC = 5;
        /// <summary>
        /// Cap for any single download wait, whether it comes from backoff or from a Retry-After
        /// header. For example, a Retry-After of 900 seconds becomes 300.
        /// </summary>
        private const int DOWNLOAD_RETRY_WAIT_MAX_SEC = 300;   // 429/503/Retry-After の上限
        /// <summary>
        /// Appended to the target path of the file being written. A failed or cancelled download
        /// therefore only leaves or deletes this temporary file, never the previous backup copy.
        /// </summary>
        private const string DOWNLOAD_TMP_SUFFIX = ".$~^eobdltmp^~$";  // ダウンロード中の一時ファイル（保存先ファイル名の後ろに付ける）

        // ExecuteQuery の無限リトライを防ぐ上限（短い一時障害を救うため最小限のリトライを持たせる）
        private const int EXECUTEQUERY_MAX_RETRY = 3;
        /// <summary>
        /// Together with EXECUTEQUERY_MAX_RETRY, ExecuteQueryWithRetry runs a query at most three
        /// times and waits this many seconds before each of the two retries.
        /// </summary>
        private const int EXECUTEQUERY_RETRY_WAIT_SEC = 10;

        // CSOM 行数上限
        private const int CSOM_ROW_LIMIT_MAX = 200;

        // 取得ドキュメント：ダウンロード時のバッファサイズ
        private const int DOWNLOAD_BUFFER_SIZE = 81920;

        /// <summary>
        /// ThreadStatic gives each thread, including every Parallel.ForEach worker, its own buffer
        /// reference. The field starts null on each new thread, which is why GetDownloadBuffer
        /// allocates lazily instead of relying on a field initializer.
        /// </summary>
        [ThreadStatic]
        private static byte[] _downloadBuffer;

        /// <summary>
        /// Returns this thread's 81,920-byte buffer, allocating it on first use. Concurrent
        /// downloads never share a buffer, and one thread reuses the same array for all of its
        /// downloads.
        /// </summary>
        private static byte[] GetDownloadBuffer()
        {
            if (_downloadBuffer == null)
            {
                _downloadBuffer = new byte[DOWNLOAD_BUFFER_SIZE];
            }
            return _downloadBuffer;
        }

        /// <summary>
        /// Shared cancellation source. It must be assigned before ExecBackup runs, because
        /// CheckCancelRequest reads cToken.Token without a null check. It is cancelled from this
        /// class when the AFFILIATE byte limit is hit, and its token is also passed to
        /// Parallel.ForEach.
        /// </summary>
        public static CancellationTokenSource cToken;

        // パフォーマンス計測
        private static long _perfProcessedItems = 0;
        /// <summary>
        /// Counters for the progress log. _perfProcessedFiles counts items handed to the download
        /// action, folders included; _perfProcessedItems counts list items written to XML.
        /// </summary>
        private static long _perfProcessedFiles = 0;
        private static Stopwatch _perfStopwatch = null;
        private static DateTime _perfLastReport = DateTime.MinValue;
        private const int PERF_REPORT_INTERVAL_SEC = 60;

        /// <summary>
        /// Called at the start of ExecBackup. It zeroes the counters and starts the stopwatch,
        /// which also arms PerfReportIfNeeded; the first unforced report then comes 60 seconds
        /// later.
        /// </summary>
        private static void PerfReset()
        {
            _perfProcessedItems = 0;
            _perfProcessedFiles = 0;
            _perfStopwatch = Stopwatch.StartNew();
            _perfLastReport = DateTime.Now;
        }

        /// <summary>
        /// Writes at most one progress line per PERF_REPORT_INTERVAL_SEC seconds unless force is
        /// set, and does nothing before PerfReset has created the stopwatch. Example: called 59
        /// seconds after the last report it returns; at 60 seconds it logs and restarts the
        /// interval.
        /// </summary>
        private static void PerfReportIfNeeded(bool force = false)
        {
            if (_perfStopwatch == null) return;
            if (!force && (DateTime.Now - _perfLastReport).TotalSeconds < PERF_REPORT_INTERVAL_SEC) return;

            _perfLastReport = DateTime.Now;
            SPOther.PerfLog(string.Format(
                "Progress: Items={0:N0}, Files={1:N0}, Errors={2:N0}, Elapsed={3}",
                _perfProcessedItems,
                _perfProcessedFiles,
                ErrCounter.Count,
                _perfStopwatch.Elapsed.ToString(@"hh\:mm\:ss")));
        }

        /// <summary>
        /// Clamps the configured RowLimit into 1..200 for the CAML RowLimit element. Examples: 0 or
        /// -5 becomes 200, 500 becomes 200, and 50 stays 50.
        /// </summary>
        private static int GetSafeCsomRowLimit()
        {
            int rowLimit = GlobalConnectValues.connectValues.RowLimit;
            if (rowLimit <= 0)
            {
                rowLimit = CSOM_ROW_LIMIT_MAX; // 0/負値は上限値を使う
            }
            if (rowLimit > CSOM_ROW_LIMIT_MAX)
            {
                rowLimit = CSOM_ROW_LIMIT_MAX; // 大きすぎる値でも安全側へ丸める
            }
            return rowLimit;
        }

        /// <summary>
        /// ExecuteQuery に回数制限つきリトライを追加する
        /// 原因不明の TaskCanceledException や一時的なサービス不達は、成功まで無限リトライすると
        /// バックアップが止まらないため、上限で打ち切り呼び出し側の例外処理に回す
        /// </summary>
        private static void ExecuteQueryWithRetry(Action prepareQuery, string context)
        {
            // Runs prepareQuery and ExecuteQuery as one unit and retries only on
            // TaskCanceledException; any other exception leaves at once. Because prepareQuery runs
            // inside the loop, each attempt builds its requests on whatever SPClientContext is
            // current at that moment. Example: failures on attempts 1 and 2 each wait 10 seconds,
            // and a third failure is rethrown.
            int attempt = 0;
            while (true)
            {
                // Checked before every attempt, so a cancel that arrives before the first try or
                // during a retry wait throws OperationCanceledException instead of querying again.
                CheckCancelRequest();

                try
                {
                    Stopwatch queryStopwatch = Stopwatch.StartNew();
                    prepareQuery();
                    GlobalConnectValues.connectValues.SPClientContext.ExecuteQuery();
                    queryStopwatch.Stop();
                    // Logs the elapsed milliseconds of each successful query, tagged with the
                    // managed thread id and the caller's context text.
                    SPOther.PerfLog(string.Format("Query[T{0}]: {1:N0} ms : {2}", Thread.CurrentThread.ManagedThreadId, queryStopwatch.ElapsedMilliseconds, context));
                    return; // 成功
                }
                catch (TaskCanceledException tex)
                {
                    attempt++;
                    if (attempt >= EXECUTEQUERY_MAX_RETRY)
                    {
                        // TaskCanceledException derives from OperationCanceledException. Once
                        // rethrown here, it is caught by the callers' OperationCanceledException
                        // clauses, which rethrow it, rather than by their per-list skip handlers.
                        throw; // 上限到達 → 外側の例外処理へ
                    }
                    SPOther.WriteInfoText(string.Format(
                        "ExecuteQuery retry {0}/{1} after {2}s : {3}",
                        attempt, EXECUTEQUERY_MAX_RETRY, EXECUTEQUERY_RETRY_WAIT_SEC, context));
                    SPOther.DebugLog(tex, "ExecuteQuery timeout : " + context);
                    WaitWithCancel(EXECUTEQUERY_RETRY_WAIT_SEC);
                    // Calls GetSPClientContext_NewAccesTokenWithSite for the current
                    // SPClientContextSite before the next attempt. prepareQuery then reads
                    // SPClientContext again instead of holding objects from the failed attempt.
                    GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                }
            }
        }

        /// <summary>
        /// サイト取得処理
        /// </summary>
        public static TreeNode GetWebs()
        {
            // Returns the root node of the selection tree, or null when the tenant's site list
            // cannot be read and the fallback either does not apply or fails. Children are site
            // collections with their subsites, followed by the optional personal and group
            // branches, and each node's Tag holds the site URL.
            TreeNode node;

            String rootTeanant = GlobalConnectValues.connectValues.TenantName;
            // In bManual mode, the root text and every displayed URL replace
            // SPBackup.Program.testDom with "mydomain". Tags always keep the real URL.
            if (!SPBackup.Program.bManual)
            {
                node = new TreeNode(rootTeanant);
            }
            else  // マニュアル用
            {
                node = new TreeNode("mydomain");
            }

            try
            {
                // テナント情報取得
                GlobalConnectValues.connectValues.SPClientContextSite = GlobalConnectValues.connectValues.TenantAdminUrl;
                // Points the shared context at the tenant admin URL first, because the Tenant
                // object below is created over the current SPClientContext.
                GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                Tenant oTenant = new Tenant(GlobalConnectValues.connectValues.SPClientContext);
                // GetSiteProperties(0, true) starts at index 0. Only Url is loaded by the Include
                // below, and Url is all the loop reads.
                SPOSitePropertiesEnumerable webs = oTenant.GetSiteProperties(0, true);
                GlobalConnectValues.connectValues.SPClientContext.Load(webs, spw => spw.Include(o => o.Url));
                GlobalConnectValues.connectValues.SPClientContext.ExecuteQuery();

                // Each returned site collection that passes the filter contributes one top-level
                // child, in the order of the returned enumeration.
                foreach (SiteProperties site in webs)
                {
                    try
                    {
                        // Site collections whose host contains the tenant's -my. or -public.
                        // marker are left out here; personal sites get their own branch below.
                        // Define.BKSiteGen switches the whole general-site branch off. Each kept
                        // site re-targets the shared context before GetWebs_Sub walks it.
                        if (CheckSiteUrl(site.Url.ToString()) && Define.BKSiteGen)
                        {
                            GlobalConnectValues.connectValues.SPClientContextSite = site.Url.ToString();
                            GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                            GetWebs_Sub(GlobalConnectValues.connectValues.SPClientContext.Web, node);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one site collection is logged, and the loop continues with
                        // the next one.
                        SPOther.WriteErrorDetail(ex, "Site: " + site.Url.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                SPOther.WriteErrorDetail(ex, "Site: " + GlobalConnectValues.connectValues.SPClientContextSite);

                // テナント名で（www）取得できなかった場合は、テナント名（admin）で取得してリトライ・正式テナント名と直接指定でリトライで取得。
                if (ex.HResult == ERR_CANT_RESOLVED)
                {
                    // Only the HResult held in ERR_CANT_RESOLVED triggers the fallback, which
                    // walks just SharePoint_Site under the same root. If that also fails, or for
                    // any other error, node becomes null.
                    SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_ERR_ADMSITE"));
                    try
                    {
                        // 正式テナント名で直接リトライ
                        GlobalConnectValues.connectValues.SPClientContextSite = GlobalConnectValues.connectValues.SharePoint_Site;
                        GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                        GetWebs_Sub(GlobalConnectValues.connectValues.SPClientContext.Web, node);
                    }
                    catch (Exception exx)
                    {
                        SPOther.WriteErrorDetail(exx, "Default Site: " + GlobalConnectValues.connectValues.SPClientContextSite);
                        node = null;
                    }
                }
                else
                {
                    // それ以外しないエラーは停止
                    node = null;
                }
            }

            // 個人
            if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.PROFESSIONAL_2 && Define.BKSitePer)
            {
                // Only the PROFESSIONAL_2 edition with Define.BKSitePer adds the personal branch.
                // Its node is tagged with TenantMyUrl, and GetWebs_My adds one child per user
                // whose site answers, using TenantMyUrl + "/personal/" as the URL base.
                string personalURL = "";
                try
                {
                    GlobalConnectValues.connectValues.SPClientContextSite = GlobalConnectValues.connectValues.TenantMyUrl;
                    GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                    TreeNode myNode = new TreeNode();
                    personalURL = GlobalConnectValues.connectValues.TenantMyUrl;
                    if (!SPBackup.Program.bManual)
                    {
                        myNode.Text = CultureControl.GetResString("CLS_MAIN_TREE_PER") + " ( " + personalURL + " )";
                    }
                    else
                    {
                        myNode.Text = CultureControl.GetResString("CLS_MAIN_TREE_PER") + " ( " + personalURL.Replace(SPBackup.Program.testDom, "mydomain") + " )";
                    }
                    myNode.Tag = personalURL;
                    
                    // URLを「personal」付きのURLへ変更する
                    personalURL = personalURL + "/personal/";   // マイサイトのメインURL

                    // myNode is attached to the root only after GetWebs_My returns. An exception
                    // escaping that call skips the attach and is logged below, leaving no personal
                    // branch.
                    GetWebs_My(GlobalConnectValues.connectValues.SPClientContext.Web, myNode, personalURL);
                    node.Nodes.Add(myNode);

                    myNode = null;
                }
                catch (Exception ex)
                {
                    SPOther.WriteErrorDetail(ex, "Site: " + personalURL);
                }
            }

            // グループ
            if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.PROFESSIONAL_2 && Define.BKSiteGrp && GlobalConnectValues.connectValues.EntraID_ClinetID.Trim() != "")
            {
                // The group branch needs PROFESSIONAL_2, Define.BKSiteGrp and a non-blank
                // EntraID_ClinetID. The context is set to SharePoint_Site, and the parent node is
                // tagged with TenantSitesUrl, which GetWebLists ignores when selected. Each child
                // URL is TenantSitesUrl followed by the local part of the group's mail.
                string groupURL = "";
                try
                {
                    GlobalConnectValues.connectValues.SPClientContextSite = GlobalConnectValues.connectValues.SharePoint_Site.ToString();
                    // テナント情報取得
                    GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                    groupURL = GlobalConnectValues.connectValues.TenantSitesUrl;
                    TreeNode grpNode = new TreeNode();
                    if (!SPBackup.Program.bManual)
                    {
                        grpNode.Text = CultureControl.GetResString("CLS_MAIN_TREE_GRP") + " ( " + groupURL + " )";
                    }
                    else
                    {
                        grpNode.Text = CultureControl.GetResString("CLS_MAIN_TREE_GRP") + " ( " + groupURL.Replace(SPBackup.Program.testDom, "mydomain") + " )";
                    }
                    grpNode.Tag = groupURL;

                    GetWebs_Grp(GlobalConnectValues.connectValues.SPClientContext.Web, grpNode, groupURL);
                    node.Nodes.Add(grpNode);

                    grpNode = null;
                }
                catch (Exception ex)
                {
                    SPOther.WriteErrorDetail(ex, "Site: " + groupURL);
                }
            }

            // Null here means the tenant-level step failed as described above.
            return node;
        }


        /// <summary>
        /// サブサイト取得処理
        /// </summary>
        private static void GetWebs_Sub(Web oWebsite, TreeNode tNode)
        {
            // Loads the web's title, URL and direct subwebs in one query and adds a node for it
            // under tNode. It then recurses into each subweb with the new node as parent, so the
            // tree mirrors the subsite hierarchy. A failure ends only this web's branch, and the
            // log names the current SPClientContextSite rather than the failing subweb.
            try
            {
                GlobalConnectValues.connectValues.SPClientContext.Load(oWebsite, w => w.Webs, w => w.Title, w => w.Url);
                GlobalConnectValues.connectValues.SPClientContext.ExecuteQuery();

                if (!SPBackup.Program.bManual)
                {
                    // tNode is reassigned to the newly added node, because the recursive calls
                    // below must receive this child, not the caller's node.
                    tNode = tNode.Nodes.Add(oWebsite.Title.ToString() + "  ( " + oWebsite.Url.ToString() + " )");
                    tNode.Tag = oWebsite.Url.ToString();
                    // ログ
                    SPOther.WriteInfoText(oWebsite.Title + " ( " + oWebsite.Url.ToString() + " )");
                }
                else  // マニュアル用
                {
                    string sTitle, sUrl;

                    sTitle = oWebsite.Title.ToString();
                    // In manual mode, titles containing the Japanese words for team, community or
                    // hub are replaced with fixed English labels. When several match, the last
                    // check wins; for example, a title containing both team and hub gets the hub
                    // label.
                    if (sTitle.IndexOf("チーム") >= 0) { sTitle = "Team Site"; }
                    if (sTitle.IndexOf("コミュニティ") >= 0) { sTitle = "Community"; }
                    if (sTitle.IndexOf("ハブ") >= 0) { sTitle = "PointPublishing Hub Site"; }
                    sUrl = oWebsite.Url.ToString().Replace(SPBackup.Program.testDom, "mydomain");

                    tNode = tNode.Nodes.Add(sTitle + "  ( " + sUrl + " )");
                    tNode.Tag = oWebsite.Url.ToString();
                    // ログ
                    SPOther.WriteInfoText(sTitle + " ( " + sUrl + " )");
                }

                foreach (Web oWeb in oWebsite.Webs)
                {
                    GetWebs_Sub(oWeb, tNode);
                }
            }
            catch (Exception ex)
            {
                SPOther.WriteErrorDetail(ex, "Site: " + GlobalConnectValues.connectValues.SPClientContextSite);
            }
        }


        /// <summary>
        /// マイサイト取得処理
        /// </summary>
        private static void GetWebs_My(Web oWebsite, TreeNode myNode, String siteUrl )
        {
            // 外部ユーザも表示され、サイトを持っていないと「見つかりません」で落ちるので、そのようなユーザは除外する。
            UserCollection allUsers = GlobalConnectValues.connectValues.SPClientContext.Web.SiteUsers;
            // Reads the site users of the current context's root web, which is the personal-site
            // host set by GetWebs. Only real users who are not share-by-email guests, and whose
            // login name starts with i:0#.f in any letter case, are tried. Each candidate URL is
            // probed with CheckSiteExist, and only sites that answer get a child node.
            GlobalConnectValues.connectValues.SPClientContext.Load(allUsers, usrs => usrs
                .Include(usr => usr.Id, usr => usr.IsHiddenInUI, usr => usr.PrincipalType, usr => usr.IsShareByEmailGuestUser, usr => usr.LoginName, usr => usr.Email, usr => usr.Title));

            // 本設定ファイルの容量制限等を取得
            GlobalConnectValues.connectValues.SPClientContext.Load(oWebsite, w => w.Webs, w => w.Title, w => w.Url);

            // One ExecuteQuery serves both loads above.
            GlobalConnectValues.connectValues.SPClientContext.ExecuteQuery();

            // マイサイトURLの作成
            string userSiteUrl = "";

            // ユーザーごとにマイサイトURLを作成
            foreach (User user in allUsers)
            {
                // ユーザーかつ外部ユーザでないこと
                if (user.PrincipalType == Microsoft.SharePoint.Client.Utilities.PrincipalType.User && !user.IsShareByEmailGuestUser)
                {
                    // ユーザー名の変換があるため「i:0#.f」で始まるユーザーのみ処理する
                    if (user.LoginName.Length >= 6 && user.LoginName.Substring(0, 6).ToLower() == "i:0#.f")
                    {
                        // ドメイン \ ユーザー名 の「.」「@」を「_」に置換する
                        userSiteUrl = siteUrl + user.Email.Replace("@", "_").Replace(".", "_");   // ユーザーのURL作成
                        try
                        {
                            GlobalConnectValues.connectValues.SPClientContextSite = userSiteUrl;
                            GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                            // Throws when the personal site is missing or unreachable, sending
                            // control to the catch below before any node is added.
                            CheckSiteExist(GlobalConnectValues.connectValues.SPClientContext.Web);

                            if (!SPBackup.Program.bManual)
                            {
                                SPOther.WriteInfoText(user.Title.ToString() + " ( " + userSiteUrl + " )");
                                TreeNode node = new TreeNode();
                                node.Text = user.Title.ToString() + "  ( " + userSiteUrl + " )";
                                node.Tag = userSiteUrl;

                                myNode.Nodes.Add(node);

                                node = null;
                            }
                            else  // マニュアル用
                            {
                                SPOther.WriteInfoText(user.Title.ToString() + " ( " + userSiteUrl.Replace(SPBackup.Program.testDom, "mydomain") + " )");
                                TreeNode node = new TreeNode();
                                node.Text = user.Title.ToString() + "  ( " + userSiteUrl.Replace(SPBackup.Program.testDom, "mydomain") + " )";
                                node.Tag = userSiteUrl;

                                myNode.Nodes.Add(node);

                                node = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed probe is logged as Not Exist, together with the user's
                            // identifying properties for diagnosis, and the loop moves on to the
                            // next user.
                            SPOther.WriteInfoText("Not Exist: " + user.Title.ToString() + " ( " + userSiteUrl + " )");
                            // 念のためスタックトレース
                            SPOther.DebugLog(ex.HResult, "NOT; Title: " + user.Title + "; Id: " + user.Id + "; LoginName: " + user.LoginName + "; IsHiddenInUI: " + user.IsHiddenInUI + "; PrincipalType: " + user.PrincipalType + "; IsShareByEmailGuestUser: " + user.IsShareByEmailGuestUser + "; Email: " + user.Email);
                            SPOther.DebugLog(0, "Url: " + userSiteUrl);
                        }
                    }
                    else
                    {
                        // 念のためスタックトレース
                        SPOther.DebugLog(0, "NOT; Title: " + user.Title + "; Id: " + user.Id + "; LoginName: " + user.LoginName + "; IsHiddenInUI: " + user.IsHiddenInUI + "; PrincipalType: " + user.PrincipalType + "; IsShareByEmailGuestUser: " + user.IsShareByEmailGuestUser + "; Email: " + user.Email);
                    }
                }
                else
                {
                    // 念のためスタックトレース
                    SPOther.DebugLog(0, "NOT; Title: " + user.Title + "; Id: " + user.Id + "; LoginName: " + user.LoginName + "; IsHiddenInUI: " + user.IsHiddenInUI + "; PrincipalType: " + user.PrincipalType + "; IsShareByEmailGuestUser: " + user.IsShareByEmailGuestUser + "; Email: " + user.Email);
                }
            }
        }

        /// <summary>
        /// グループサイト取得処理
        /// </summary>
        private static void GetWebs_Grp(Web oWebsite, TreeNode grpNode, String siteUrl)
        {
            List<GraphHelper.AadGroupModel> aadGroup = GraphHelper.GetWebs_Grp_GraphApi().Result;
            if (aadGroup == null)
            {
                return;
            }

            GlobalConnectValues.connectValues.SPClientContext.Load(oWebsite, w => w.Webs, w => w.Title, w => w.Url);
            GlobalConnectValues.connectValues.SPClientContext.ExecuteQuery();

            // グループ名URLの作成
            string grpSiteUrl = "";
            string[] mailAdress = null;

            // グループごとにURLを作成
            foreach (GraphHelper.AadGroupModel aad in aadGroup)
            {
                // A group without a mail value cannot yield a URL, so it is reported and skipped.
                if (aad.mail == null)
                {
                    SPOther.DebugLog(0, CultureControl.GetResString("CLS_MAIN_ERR_GRPMAIL_NULL"));
                    SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_ERR_GRPMAIL_NULL"));
                    continue;
                }
                // Index 0 of the split is the local part; a mail without '@' uses the whole
                // string.
                mailAdress = aad.mail.ToString().Split('@');
                grpSiteUrl = siteUrl + mailAdress[0];
                try
                {
                    GlobalConnectValues.connectValues.SPClientContextSite = grpSiteUrl;
                    GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                    CheckSiteExist(GlobalConnectValues.connectValues.SPClientContext.Web);

                    if (!SPBackup.Program.bManual)
                    {
                        SPOther.WriteInfoText(aad.displayName + " ( " + grpSiteUrl + " )");
                        TreeNode node = new TreeNode();
                        node.Text = aad.displayName + "  ( " + grpSiteUrl + " )";
                        node.Tag = grpSiteUrl;

                        grpNode.Nodes.Add(node);

                        node = null;
                    }
                    else  // マニュアル用
                    {
                        SPOther.WriteInfoText(aad.displayName + " ( " + grpSiteUrl.Replace(SPBackup.Program.testDom, "mydomain") + " )");
                        TreeNode node = new TreeNode();
                        node.Text = aad.displayName + "  ( " + grpSiteUrl.Replace(SPBackup.Program.testDom, "mydomain") + " )";
                        node.Tag = grpSiteUrl;

                        grpNode.Nodes.Add(node);

                        node = null;
                    }
                }
                catch (Exception ex)
                {
                    // A group whose site cannot be opened is logged and left out of the tree.
                    SPOther.WriteInfoText("Not Exist: " + aad.displayName + " ( " + grpSiteUrl + " )");
                    // 念のためスタックトレース
                    SPOther.DebugLog(ex.HResult, "NOT; GroupName: " + aad.displayName + "; Email: " + aad.mail + "+Id: " + aad.id);
                    SPOther.DebugLog(0, "Url: " + grpSiteUrl);
                }
            }
        }


        /// <summary>
        /// サイト存在確認用
        /// </summary>
        private static void CheckSiteExist(Web oWeb)
        {
            // Serves only as an existence probe: it loads the web's list titles and runs the
            // query. Callers treat an exception as meaning the site is absent or inaccessible; the
            // loaded titles are not read.
            GlobalConnectValues.connectValues.SPClientContext.Load(oWeb.Lists, owls => owls.Include(owl => owl.Title));
            GlobalConnectValues.connectValues.SPClientContext.ExecuteQuery();
        }


        /// <summary>
        /// サイトURLチェック
        /// </summary>
        private static bool CheckSiteUrl(string siteUrl)
        {
            // Returns true for a general site collection, and false for personal (-my.) and public
            // (-public.) hosts, which GetWebs leaves out of the site branch.
            if (CheckSiteUrl_My(siteUrl) || CheckSiteUrl_Public(siteUrl))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// チェックサイトURL（個人サイト）
        /// </summary>
        private static bool CheckSiteUrl_My(String siteUrl)
        {
            if (siteUrl.IndexOf(GlobalConnectValues.connectValues.TenantName + "-my.") > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// チェックサイトURL（パブリック）
        /// </summary>
        private static bool CheckSiteUrl_Public(String siteUrl)
        {
            // Same rule as CheckSiteUrl_My, using the -public. marker.
            if (siteUrl.IndexOf(GlobalConnectValues.connectValues.TenantName + "-public.") > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// チェックサイトURL（グループサイト）
        /// </summary>
        // グループサイトリストは取得するまでに時間がかかるため、
        // 起動時ではなく、取得を押してから時間がかかっても取得するようにした。
        // そのため、グループサイトの取得時に非グループサイトの判定を行えず、
        // 非グループサイトがバックアップされてしまうため、グループサイトのみバックアップするチェック処理を追加。
        // また上記の動きのため、上記チェック処理も時間かかるため、最初の１回だけの範囲で処理を行う。
        // メールリストをDictionaryに取り込み、Tag（URL）と比較し存在の有無をチェックする
        private static Dictionary<String, String> _groupbuff = new Dictionary<String, String>();
        private static bool CheckSiteUrl_Grp(String siteUrl)
        {
            if (GlobalConnectValues.connectValues.EntraID_ClinetID.Trim() != "")
            {
                // 最初だけ取得してDictionaryに取り込む
                if (!aldyRead)
                {
                    // aldyRead is set before the fetch. A null result is therefore not retried on
                    // later calls, and _groupbuff stays empty, so every URL is then treated as
                    // non-group.
                    aldyRead = true;
                    List<GraphHelper.AadGroupModel> aadGroup = GraphHelper.GetWebs_Grp_GraphApi().Result;
                    if (aadGroup == null)
                    {
                        return false;
                    }
                    {
                        foreach (GraphHelper.AadGroupModel aad in aadGroup)
                        {
                            if (aad.mail == null)
                            {
                                SPOther.DebugLog(0, CultureControl.GetResString("CLS_MAIN_ERR_GRPMAIL_NULL"));
                                SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_ERR_GRPMAIL_NULL"));
                                continue;
                            }
                            // Groups in different domains with the same local part share one key.
                            // The indexer assignment overwrites the entry instead of throwing on a
                            // duplicate, as Dictionary.Add would.
                            string[] mailAdress = aad.mail.Split('@');
                            // 別ドメインで同じ名前のグループがあっても止めない
                            _groupbuff[mailAdress[0].ToLower()] = "";
                        }
                    }
                }

                // Splitting on '/' makes the last segment the candidate group name.
                string[] siteGrp = siteUrl.Split('/');  // 「https://mydomain.sharepoint.com/sites/teamsite1」版

                if (!_groupbuff.ContainsKey(siteGrp[siteGrp.Length - 1].ToLower()))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// バックアップ実行
        /// </summary>
        public static void ExecBackup(List<String> selectedUrl)
        {
            // 無料ONEDrive専用
            if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.AFFILIATE)
            {
                // Backs up each URL in selectedUrl in order. For the AFFILIATE edition the byte
                // total is zeroed here, so the MAX_BYTES limit applies to each call rather than to
                // the whole process.
                _byteCounter = 0;   // 最初の１回だけリセット
            }

            // Starts the performance counters and stopwatch for this run; the forced report at the
            // end of the method closes it.
            PerfReset();
            SPOther.PerfLog(string.Format(
                "Config: ParallelDegree={0}",
                GlobalConnectValues.connectValues.ParallelDegree));


            // エディション除外フラグ
            bool flg = true;

            // flg decides for each URL whether it is backed up, and it is reset to true at the end
            // of every iteration. Personal (-my.) URLs are checked first; only non-personal URLs
            // go through the slower group check. Either kind is skipped with a log line unless the
            // edition is PROFESSIONAL_2. Every other URL is processed.
            for (var i = 0; i < selectedUrl.Count; i++)
            {
                // サイトURL種別に合わせてスタンダード以下では除外する
                if (CheckSiteUrl_My(selectedUrl[i]))
                {
                    if (GlobalPIDValues.pidValues.Edition != LIC_EDITION.PROFESSIONAL_2)
                    {
                        // 除外フラグを立てる
                        flg = false;
                        // ログ
                        SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_ERR_BATEDIT") + " : " + selectedUrl[i]);
                    }

                }
                else if (CheckSiteUrl_Grp(selectedUrl[i]))
                {
                    if (GlobalPIDValues.pidValues.Edition != LIC_EDITION.PROFESSIONAL_2)
                    {
                        // ログ
                        SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_ERR_BATEDIT") + " : " + selectedUrl[i]);
                        // 除外フラグを立てる
                        flg = false;
                    }
                }

                if (flg)
                {
                    try
                    {
                        // GetWebLists does all the work for one site: every list, file and
                        // metadata file.
                        GetWebLists(selectedUrl[i]); // ここで単一Webの全ライブラリの全ファイルを処理します。
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown, so the remaining URLs are not attempted and
                        // the final report below is not written. Any other failure for one URL is
                        // logged, and the loop continues with the next URL.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // ログ
                        SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_ERR_URLGET") + " -> " + ex.Message.ToString() + " : " + selectedUrl[i]);
                        SPOther.WriteErrorDetail(ex, "Backup Target: " + selectedUrl[i]);
                    }
                }

                // 初期化
                flg = true;
            }

            // Forced, so the final counters are logged even when less than 60 seconds have passed
            // since the last report.
            PerfReportIfNeeded(force: true);
        }


        /// <summary>
        /// リスト情報取得
        /// </summary>
        private static void GetWebLists(String siteurl)
        {
            // The group branch's parent URL, TenantSitesUrl, is ignored when selected, so only the
            // individual group sites under it are backed up.
            if (siteurl == GlobalConnectValues.connectValues.TenantSitesUrl)
            {
                return;
            }
            // テナント情報取得
            GlobalConnectValues.connectValues.SPClientContextSite = siteurl;
            // Re-targets the shared context to this site. GetListFiles, GetListValues and
            // DownloadSpFileOnce all build their requests from SPClientContext and
            // SPClientContextSite as set here.
            GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();

            ListCollection lists = null;
            // Loads only Id, Hidden and BaseType for every list of the web, in one query.
            ExecuteQueryWithRetry(
                () =>
                {
                    lists = GlobalConnectValues.connectValues.SPClientContext.Web.Lists;
                    GlobalConnectValues.connectValues.SPClientContext.Load(lists, l1 => l1.Include(
                        l2 => l2.Id, l2 => l2.Hidden, l2 => l2.BaseType));
                },
                "GetWebLists : " + siteurl);

            // These lists stay index-aligned: entry i of each describes the same list, so the
            // later steps need only the GUID and the two flags.
            List<Guid> guidLst = new List<Guid>();                  // リストGUIDを格納する為の配列
            List<bool> hiddenFlg = new List<bool>();                // 規定の表示/非表示を格納する為の配列
            List<bool> isLibFlg = new List<bool>();                 // ドキュメント用ライブラリを格納する為の配列
            List<string> invalidTitle = new List<string>();         // 変換不可のタイトル

            // リストを配列に格納する。
            foreach (List l1 in lists)
            {
                // Cancellation is checked per list while copying and again around each per-list
                // call, so a cancel stops the run between lists without starting the next one.
                CheckCancelRequest();
                guidLst.Add(l1.Id);
                hiddenFlg.Add(l1.Hidden);
                // A BaseType of DocumentLibrary alone marks a list for file backup; lists of any
                // other base type only get metadata.
                isLibFlg.Add(l1.BaseType == BaseType.DocumentLibrary);
            }

            // 配列に格納されたリストを順次取得する。
            for (var i = 0; i < guidLst.Count; i++)
            {
                CheckCancelRequest();

                // 非表示リスト
                if (hiddenFlg[i])
                {
                    // 非表示リストフラグが立っていれば
                    if (GlobalConnectValues.connectValues.Hidden)
                    {
                        // ドキュメント用ライブラリならファイルを取得する。
                        if (isLibFlg[i])
                        {
                            // Hidden lists are processed only when connectValues.Hidden is on. In
                            // that case, as for visible lists, a document library gets its files
                            // first, and every list, library or not, then gets its metadata XML
                            // from GetListValues.
                            GetListFiles(guidLst[i]);
                            CheckCancelRequest();
                        }

                        // リスト情報を取得する。
                        GetListValues(guidLst[i]);
                        CheckCancelRequest();
                    }
                }
                // 非表示リスト以外
                else
                {
                    // ドキュメント用ライブラリならファイルを取得する。
                    if (isLibFlg[i])
                    {
                        GetListFiles(guidLst[i]);
                        CheckCancelRequest();
                    }
                    // リスト情報を取得する。
                    GetListValues(guidLst[i]);
                    CheckCancelRequest();
                }
            }
        }


        /// <summary>
        /// ファイル取得処理
        /// </summary>
        private static void GetListFiles(Guid lstid)
        {
            // Backs up every file and folder of one library, across all subfolders, page by page.
            // The ListItemCollectionPosition returned for one page is fed into the next query, and
            // a null position ends the loop. The items of each page are handled by one action, run
            // serially or through Parallel.ForEach, which maps server folders to local folders and
            // downloads changed files.
            ListItemCollection itms;
            CamlQuery qry;
            List oList = null;
            ListItemCollectionPosition itemPosition = null;
            int rowLimit;

            try
            {
                qry = CamlQuery.CreateAllItemsQuery();
                itms = null;
                rowLimit = GetSafeCsomRowLimit();

                do
                {
                    // Each page starts with a cancel check, followed by an access-token renewal
                    // before the query.
                    CheckCancelRequest();

                    // アクセストークンリニューアル
                    GlobalConnectValues.connectValues.GetSPClientContext_RenewAccessToken();

                    // A null position on the first page requests the start of the list; afterwards
                    // it carries the paging position from the previous response.
                    qry.ListItemCollectionPosition = itemPosition;
                    // Scope='RecursiveAll' returns items from every subfolder, folders included,
                    // and only the five fields named in ViewFields are fetched. With the default
                    // clamp, the view ends in <RowLimit>200</RowLimit>.
                    qry.ViewXml = String.Format("<View Scope='RecursiveAll'><ViewFields>" +
                                    "<FieldRef Name='{0}'/><FieldRef Name='{1}'/><FieldRef Name='{2}'/><FieldRef Name='{3}'/><FieldRef Name='{4}'/>" +
                                    "</ViewFields><RowLimit>{5}</RowLimit></View>", INTERNAL_FSOBJ_TYPE, INTERNAL_PATHNAME, INTERNAL_FILENAME, INTERNAL_CREATED, INTERNAL_MIDIFIED, rowLimit);

                    // The list and items are obtained inside the retry lambda, so a retried query
                    // rebuilds them on the current context.
                    ExecuteQueryWithRetry(() =>
                    {
                        oList = GlobalConnectValues.connectValues.SPClientContext.Web.Lists.GetById(lstid);
                        itms = oList.GetItems(qry);
                        GlobalConnectValues.connectValues.SPClientContext.Load(itms);
                    }, "GetListFiles LIST ID: " + lstid.ToString());

                    // Read after the query; it is null when this was the last page.
                    itemPosition = itms.ListItemCollectionPosition;

                    if (itms.Count > 0)
                    {
                        // parallelで処理するために配列に格納します
                        List<ListItem> itemList = new List<ListItem>(itms.Count);

                        // Copied into a List<ListItem> so that Parallel.ForEach can partition the
                        // page.
                        foreach (ListItem itm in itms)
                        {
                            itemList.Add(itm);
                        }

                        // ここからダウンロードの繰り返し処理
                        // enhanced for（foreach）文以外で使う用の匿名メソッドのようなやつ
                        Action<ListItem> action = delegate (ListItem item)
                        {
                            // Runs once per item, possibly on many threads at once. The file
                            // counter is therefore updated with Interlocked, and failures are
                            // recorded through AddErrCounter, which locks.
                            CheckCancelRequest();
                            Interlocked.Increment(ref _perfProcessedFiles);
                            PerfReportIfNeeded();

                            // ローカルのフォルダパスを生成
                            string filedir = SPOther.WritePath_Local(GlobalConnectValues.connectValues.SPClientContext.Url, item[INTERNAL_PATHNAME].ToString());
                            // ローカルのフルパスを生成
                            string filename = Path.Combine(filedir, item[INTERNAL_FILENAME].ToString());

                            // enhanced for文内の処理。並列処理
                            if (GlobalConnectValues.connectValues.OverMaxPath == true)
                            {
                                // OverMaxPath selects Win32APIService for every file-system step
                                // of this item; otherwise System.IO is used. Both branches apply
                                // the same skip, download and stamp rules.
                                try
                                {
                                    // API版
                                    if (!Win32APIService.DirectoryExistsAPI(filedir))
                                    {
                                        Win32APIService.CreateDirectoryAPI(filedir);
                                    }
                                    // is folder
                                    if (int.Parse(item[INTERNAL_FSOBJ_TYPE].ToString()) == FOTypeFolder)
                                    {
                                        // A folder is created, and stamped with the item's created
                                        // and modified times, only when it does not exist yet; an
                                        // existing folder keeps its current times.
                                        if (!Win32APIService.DirectoryExistsAPI(filename))
                                        {
                                            Win32APIService.CreateDirectoryAPI(filename);
                                            // Passes Created and then Modified twice, setting all
                                            // three timestamps in one call.
                                            Win32APIService.SetFileTimeAPI(
                                                        filename,
                                                        ((DateTime)item[INTERNAL_CREATED]).ToLocalTime(),
                                                        ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime(),
                                                        ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime());
                                        }
                                    }
                                    // is file
                                    else
                                    {
                                        // ファイルが存在したら更新を確認してダウンロードする。
                                        bool bDownload = true;
                                        // A file is skipped only when it exists, its last-write
                                        // time equals the item's Modified in local time, and
                                        // OverWrite is off. For example, in UTC+9 a file last
                                        // written at 10:15:00 local for an item modified at
                                        // 01:15:00 UTC is skipped.
                                        if (Win32APIService.FileExistsAPI(filename))
                                        {
                                            DateTime crtTime = DateTime.MinValue;
                                            DateTime atsTime = DateTime.MinValue;
                                            DateTime mdfTime = DateTime.MinValue;
                                            Win32APIService.GetFileTimeAPI(filename, ref crtTime, ref atsTime, ref mdfTime);
                                            if (mdfTime == ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime() && !GlobalConnectValues.connectValues.OverWrite)
                                            {
                                                bDownload = false;
                                                // ログ：ログファイル対応）出力しない
                                                if (!SPBackup.Program.bManual)
                                                {
                                                    SPOther.WriteInfoText(filename + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                                }
                                                else
                                                {
                                                    SPOther.WriteInfoText(filename.Replace(SPBackup.Program.testDom, "mydomain") + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                                }
                                            }
                                        }

                                        if (bDownload)
                                        {
                                            // ログ：ログファイル対応
                                            if (!SPBackup.Program.bManual)
                                            {
                                                SPOther.WriteInfoText(filename);
                                            }
                                            else
                                            {
                                                SPOther.WriteInfoText(filename.Replace(SPBackup.Program.testDom, "mydomain"));
                                            }
                                            // The server-relative URL is FileDirRef + '/' +
                                            // FileLeafRef. A false result means every attempt
                                            // failed, so the item is counted as an error and its
                                            // times are not set.
                                            if (DownloadSpFile(item[INTERNAL_PATHNAME] + "/" + item[INTERNAL_FILENAME], filename) == true)
                                            {
                                                // Stamping the local file with the server times is
                                                // what lets the next run's equality check skip it.
                                                Win32APIService.SetFileTimeAPI(
                                                        filename,
                                                        ((DateTime)item[INTERNAL_CREATED]).ToLocalTime(),
                                                        ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime(),
                                                        ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime());
                                            }
                                            else
                                            {
                                                // ファイルダウンロード失敗？
                                                AddErrCounter(filename);
                                            }
                                        }

                                        // 無料ONEDriveは最大に達した時点で停止。
                                        if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.AFFILIATE)
                                        {
                                            // AFFILIATE only: adds the local file size whether the
                                            // file was downloaded now or skipped as current, so
                                            // existing backups count toward the limit. On reaching
                                            // MAX_BYTES it logs, cancels cToken and, outside batch
                                            // mode, calls ButtonWait on the main form. Work stops
                                            // at the next cancellation check.
                                            if (Win32APIService.FileExistsAPI(filename))
                                            {
                                                long fileSize = Win32APIService.GetFileSizeAPI(filename);
                                                Interlocked.Add(ref _byteCounter, fileSize);   // スレッドセーフ加算
                                                if (_byteCounter >= MAX_BYTES)
                                                {
                                                    SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_LOG_LIMIT"));
                                                    cToken.Cancel(); // 処理をキャンセルする

                                                    if (SPBBatchMain.batchMode == false)
                                                    {
                                                        // 待機へ
                                                        SPBackup.MainForm.MainFormInstance.ButtonWait();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation must escape the action so that the page loop
                                    // and its callers stop. Any other failure on this item is
                                    // logged and counted, and processing continues with the next
                                    // item.
                                    throw;
                                }
                                catch (Exception fileEx)
                                {
                                    //バイナリ等でファイルが書き込めなくなった場合等は途中で何もなかったように出力してるので
                                    SPOther.WriteErrorDetail(fileEx, "File Name: " + filename);
                                    AddErrCounter(filename);
                                }
                            }
                            else
                            {
                                // 通常版
                                try
                                {
                                    if (!Directory.Exists(filedir))
                                    {
                                        Directory.CreateDirectory(filedir);
                                    }
                                    // is folder
                                    if (int.Parse(item[INTERNAL_FSOBJ_TYPE].ToString()) == FOTypeFolder)
                                    {
                                        if (!Directory.Exists(filename))
                                        {
                                            Directory.CreateDirectory(filename);
                                            Directory.SetCreationTime(filename, ((DateTime)item[INTERNAL_CREATED]).ToLocalTime());
                                            Directory.SetLastWriteTime(filename, ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime());
                                            Directory.SetLastAccessTime(filename, ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime());
                                        }
                                    }
                                    // is file
                                    else
                                    {
                                        // In this branch, bDownload being true means the local
                                        // copy is current and the download is skipped. With
                                        // OverWrite on, the flag stays false, so every file is
                                        // downloaded.
                                        bool bDownload = false;
                                        // ファイルが存在したら更新を確認してダウンロードする。
                                        if (!GlobalConnectValues.connectValues.OverWrite)
                                        {
                                            FileInfo fi = new FileInfo(filename);
                                            // FileInfo.Exists is false for a missing file, so a
                                            // missing file is always downloaded.
                                            bDownload = fi.Exists && fi.LastWriteTime == ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime();
                                        }
                                        if (bDownload)
                                        {
                                            // ログ：ログファイル対応）出力しない
                                            if (!SPBackup.Program.bManual)
                                            {
                                                SPOther.WriteInfoText(filename + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                            }
                                            else
                                            {
                                                SPOther.WriteInfoText(filename.Replace(SPBackup.Program.testDom, "mydomain") + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                            }
                                        }
                                        else
                                        {
                                            // ログ：ログファイル対応
                                            if (!SPBackup.Program.bManual)
                                            {
                                                SPOther.WriteInfoText(filename);
                                            }
                                            else
                                            {
                                                SPOther.WriteInfoText(filename.Replace(SPBackup.Program.testDom, "mydomain"));
                                            }
                                            if (DownloadSpFile(item[INTERNAL_PATHNAME] + "/" + item[INTERNAL_FILENAME], filename) == true)
                                            {
                                                // Sets Created, then last-write and last-access from
                                                // Modified, matching the Win32 branch.
                                                File.SetCreationTime(filename, ((DateTime)item[INTERNAL_CREATED]).ToLocalTime());
                                                File.SetLastWriteTime(filename, ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime());
                                                File.SetLastAccessTime(filename, ((DateTime)item[INTERNAL_MIDIFIED]).ToLocalTime());
                                            }
                                            else
                                            {
                                                // ファイルダウンロード失敗？
                                                AddErrCounter(filename);
                                            }
                                        }

                                        // 無料ONEDriveは最大に達した時点で停止。
                                        if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.AFFILIATE)
                                        {
                                            // Same byte accounting as the Win32 branch, with the
                                            // size taken from FileInfo.Length.
                                            if (File.Exists(filename))
                                            {
                                                FileInfo fileInfo = new FileInfo(filename);
                                                Interlocked.Add(ref _byteCounter, fileInfo.Length);   // スレッドセーフ加算
                                                if (_byteCounter >= MAX_BYTES)
                                                {
                                                    SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_LOG_LIMIT"));
                                                    cToken.Cancel(); // 処理をキャンセルする

                                                    if (SPBBatchMain.batchMode == false)
                                                    {
                                                        // 待機へ
                                                        SPBackup.MainForm.MainFormInstance.ButtonWait();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (PathTooLongException fileEx)
                                {
                                    // PathTooLongException is caught before the general handler so
                                    // that it gets its own log line. Both handlers count the file
                                    // as an error and continue.
                                    SPOther.WriteInfoText("File name is too long.: " + filename);

                                    //バイナリ等でファイルが書き込めなくなった場合等は途中で何もなかったように出力してるので
                                    SPOther.WriteErrorDetail(fileEx, "File Name: " + filename);
                                    AddErrCounter(filename);
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception fileEx)
                                {
                                    //バイナリ等でファイルが書き込めなくなった場合等は途中で何もなかったように出力してるので
                                    SPOther.WriteErrorDetail(fileEx, "File Name: " + filename);
                                    AddErrCounter(filename);
                                }
                            }
                        };

                        // ここからParallel処理の分岐
                        if (GlobalConnectValues.connectValues.ParallelDegree > 1)
                        {
                            // A ParallelDegree above 1 runs the action on up to that many threads
                            // for this page, and the page finishes before the next page is
                            // requested. The options token makes the loop stop starting new items
                            // once cToken is cancelled; when cToken is null,
                            // CancellationToken.None is used.
                            ParallelOptions options = new ParallelOptions
                            {
                                MaxDegreeOfParallelism = GlobalConnectValues.connectValues.ParallelDegree,
                                CancellationToken = cToken != null ? cToken.Token : CancellationToken.None
                            };

                            // 上のaction使ってParallel.foreach処理
                            Parallel.ForEach(itemList, options, action);
                        }
                        else
                        {
                            // Serial（いわゆるforEach文）
                            foreach (ListItem item in itemList)
                            {
                                // The serial path runs the same action in page order on the
                                // calling thread.
                                action(item);
                            }
                        }
                    }
                }
                while (itemPosition != null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to GetWebLists and ExecBackup. Any other failure
                // abandons the rest of this library, logs it and records a SKIP entry naming the
                // list ID in ErrCounter.
                throw;
            }
            catch (Exception ex)
            {
                string skipInfo = "SKIP: GetListFiles / LIST ID: " + lstid.ToString();
                if (oList != null)
                {
                    SPOther.WriteErrorDetail(ex, "LIST ID: " + lstid.ToString());
                    SPOther.WriteInfoText(ex.Message.ToString());
                    SPOther.WriteInfoText("LIST ID: " + lstid.ToString());
                }
                else
                {
                    SPOther.WriteErrorDetail(ex, "LIST ID: " + lstid.ToString());
                    SPOther.WriteInfoText(ex.Message.ToString());
                    SPOther.WriteInfoText("LIST ID: " + lstid.ToString());
                }
                SPOther.WriteInfoText(skipInfo);

                AddErrCounter(skipInfo);
                return;
            }
        }


        /// <summary>
        /// リストメタ情報取得
        /// </summary>
        private static void GetListValues(Guid lstid)
        {
            // Writes the field values of one list, page by page, into _lst_<Title>.xml in the
            // list's local root folder, and backs up item attachments along the way. Each
            // non-empty page becomes its own temporary XML file. After the last page,
            // JoinListValuePages merges the pages in order and deletes them.
            String dir = "";
            String filename = "";
            int filecount = 0;
            // Temporary page files are named with this prefix plus a five-digit page number: page
            // 0 is prefix + 00000, and page 12 is prefix + 00012.
            String prefix = "$~^eobxmltmp^~$.";             // 「$~^eobxmltmp^~$.」をプレフィックスに回数を数字として設定
            int i = 0;
            string val = "";
            // False until the first non-empty page. That page sets up dir, filename and the
            // reusable arrays; each later page only prints a '>' progress mark.
            bool bFirst = false;            // 一周目の１回目だけ動作するようにする制御

            List oList = null;
            String strRootFolder = "";
            String strListTitle = "";
            BaseType lstType = BaseType.GenericList;
            XmlElement[] xelmB = null;
            XmlElement[] xelmBs = null;
            XmlNode[] xndBs = null;
            Field[] flds = null;
            int fldCount = 0;
            ListItemCollectionPosition itemPosition = null;
            int rowLimit;

            CheckCancelRequest();

            try
            {
                // リストメタ情報はリストアイテム取得より前に取得しておく
                ExecuteQueryWithRetry(
                    () =>
                    {
                        oList = GlobalConnectValues.connectValues.SPClientContext.Web.Lists.GetById(lstid);
                        GlobalConnectValues.connectValues.SPClientContext.Load(oList.Fields);
                        // BaseType later decides whether attachments are handled, Title names the
                        // XML file, and the root folder's server-relative URL gives both the local
                        // folder and the attachment URL base. All are loaded once, before paging.
                        GlobalConnectValues.connectValues.SPClientContext.Load(oList, p => p.BaseType, p => p.Title);
                        GlobalConnectValues.connectValues.SPClientContext.Load(oList.RootFolder, r => r.ServerRelativeUrl);
                    }, "GetListValues Meta LIST ID: " + lstid.ToString());
                // Read after the retry, so the values come from the attempt that succeeded.
                strRootFolder = oList.RootFolder.ServerRelativeUrl.ToString();
                strListTitle = oList.Title;
                lstType = oList.BaseType;
                // Fields are copied into an array whose order fixes the child element order of
                // every ListValue element.
                flds = new Field[oList.Fields.Count];
                fldCount = 0;
                foreach (Field fl in oList.Fields)
                {
                    flds[fldCount] = fl;
                    fldCount += 1;
                }

                CamlQuery qry = CamlQuery.CreateAllItemsQuery();
                itemPosition = null;
                rowLimit = GetSafeCsomRowLimit();
                do
                {
                    CheckCancelRequest();

                    // アクセストークンリニューアル
                    GlobalConnectValues.connectValues.GetSPClientContext_RenewAccessToken();

                    ListItemCollection items = null;
                    qry.ListItemCollectionPosition = itemPosition;
                    // No ViewFields element, so every field value of every item, in all
                    // subfolders, is returned.
                    qry.ViewXml = "<View Scope='RecursiveAll'><RowLimit>" + rowLimit.ToString() + "</RowLimit></View>";

                    ExecuteQueryWithRetry(() =>
                    {
                        oList = GlobalConnectValues.connectValues.SPClientContext.Web.Lists.GetById(lstid);
                        items = oList.GetItems(qry);
                        GlobalConnectValues.connectValues.SPClientContext.Load(items);
                    }, "GetListValues LIST ID: " + lstid.ToString());

                    itemPosition = items.ListItemCollectionPosition;

                    // A page with no items writes nothing and does not advance filecount.
                    if (items.Count > 0)
                    {
                        // XMLドキュメント
                        XmlDocument xd = new XmlDocument();
                        // Each page gets its own document with a List root, so only one page of
                        // XML is held in memory while paging.
                        XmlDeclaration xdel = xd.CreateXmlDeclaration("1.0", "UTF-8", null);
                        xd.AppendChild(xdel);
                        XmlElement xelmR = xd.CreateElement("List");
                        xd.AppendChild(xelmR);

                        if (bFirst == true)
                        {
                            // ログ：ログファイル対応
                            SPOther.WriteInfoTextNR(">");
                        }
                        else
                        {
                            // ローカルのフォルダパスを生成
                            dir = SPOther.WritePath_Local(GlobalConnectValues.connectValues.SPClientContext.Url, strRootFolder);

                            // dir is the local folder mapped from the list's root folder URL; it
                            // is computed and created once, on the first non-empty page.
                            if (GlobalConnectValues.connectValues.OverMaxPath == true)
                            {
                                // API版
                                if (!Win32APIService.DirectoryExistsAPI(dir))
                                {
                                    Win32APIService.CreateDirectoryAPI(dir);
                                }
                            }
                            else
                            {
                                // 通常版
                                if (!Directory.Exists(dir))
                                {
                                    Directory.CreateDirectory(dir);
                                }
                            }

                            // filename holds only the name, which JoinListValuePages later
                            // combines with dir. A list titled Tasks produces _lst_Tasks.xml.
                            filename = "_lst_" + strListTitle + ".xml";
                            // ログ：ログファイル対応
                            if (!SPBackup.Program.bManual)
                            {
                                SPOther.WriteInfoText(Path.Combine(dir, filename));
                            }
                            else
                            {
                                SPOther.WriteInfoText(Path.Combine(dir, filename).Replace(SPBackup.Program.testDom, "mydomain"));
                            }
                            // xelmB is sized to the first non-empty page's item count and reused
                            // for later pages, indexed by i. xelmBs and xndBs hold one slot per
                            // field and are overwritten for each item.
                            xelmB = new XmlElement[items.Count];
                            xelmBs = new XmlElement[flds.Length];
                            xndBs = new XmlNode[flds.Length];
                            bFirst = true;
                        }


                        i = 0;
                        foreach (ListItem itm in items)
                        {
                            CheckCancelRequest();

                            // アクセストークンリニューアル
                            GlobalConnectValues.connectValues.GetSPClientContext_RenewAccessToken();

                            // This counter is incremented on the single calling thread, unlike the
                            // file counter, which parallel workers update.
                            _perfProcessedItems++;
                            PerfReportIfNeeded();

                            xelmB[i] = xd.CreateElement("ListValue");
                            xelmR.AppendChild(xelmB[i]);
                            val = "";

                            for (var Ix = 0; Ix < flds.Length; Ix++)
                            {
                                // プロパティの内部名をエレメント名として付与する
                                // （表示名だと日本語環境でエレメント名が日本語になり実行に失敗していたことへの対処）
                                xelmBs[Ix] = xd.CreateElement(flds[Ix].InternalName.ToString());
                                xelmB[i].AppendChild(xelmBs[Ix]);
                                // Every field gets an element even when the item has no value, so
                                // each ListValue has the same children in the same order. A
                                // missing or null value leaves the text empty.
                                xndBs[Ix] = xd.CreateNode(XmlNodeType.Text, "", "");
                                val = "";
                                if (itm.FieldValues.ContainsKey(flds[Ix].InternalName) && itm.FieldValues[flds[Ix].InternalName] != null)
                                {
                                    try
                                    {
                                        // The upper-cased CLR type name selects the formatting.
                                        // For example, a FieldUserValue with LookupId 12 and
                                        // LookupValue Editor becomes 12;#Editor. A string array
                                        // {A, B} becomes A and B, each followed by a newline. A
                                        // URL value keeps only its Url.
                                        String TypeName = itm.FieldValues[flds[Ix].InternalName].GetType().Name.ToUpper();
                                        switch (TypeName)
                                        {
                                            case "STRING":
                                                // null か Empty は表記しない
                                                if (!String.IsNullOrEmpty((String)itm.FieldValues[flds[Ix].InternalName]))
                                                {
                                                    val = itm.FieldValues[flds[Ix].InternalName].ToString();
                                                }
                                                break;
                                            case "STRING[]":
                                                String[] valList = (String[])itm.FieldValues[flds[Ix].InternalName];
                                                for (var vi = 0; vi < valList.Length; vi++)
                                                {
                                                    val = val + valList[vi] + System.Environment.NewLine;
                                                }
                                                break;
                                            //Lookup、Lookup[]時にエラが出たので追加　どんなときにエラーが出たか：2019年にテストしたときは「分類」リストで「タイトル」が「Lookup」だったため
                                            //Lookupに関しては実害がなく、UI上でも一応上書けるので同じような対応をしておく。
                                            case "FIELDLOOKUPVALUE":
                                                //nullチェック、空文字チェック。
                                                if (string.IsNullOrEmpty(((FieldLookup)flds[Ix]).LookupList) == false)
                                                {
                                                    val = ((FieldLookupValue)itm.FieldValues[flds[Ix].InternalName]).LookupId + ";#" + ((FieldLookupValue)itm.FieldValues[flds[Ix].InternalName]).LookupValue;
                                                }
                                                break;
                                            case "FIELDLOOKUPVALUE[]":
                                                //nullチェック、空文字チェック。
                                                if (string.IsNullOrEmpty(((FieldLookup)flds[Ix]).LookupList) == false)
                                                {
                                                    FieldLookupValue[] flupVal = (FieldLookupValue[])itm.FieldValues[flds[Ix].InternalName];
                                                    for (int flv = 0; flv < flupVal.Length; flv++)
                                                    {
                                                        val = val + flupVal[flv].LookupId + ";#" + flupVal[flv].LookupValue + System.Environment.NewLine;
                                                    }
                                                }
                                                break;
                                            case "FIELDUSERVALUE":
                                                val = ((FieldUserValue)itm.FieldValues[flds[Ix].InternalName]).LookupId + ";#" + ((FieldUserValue)itm.FieldValues[flds[Ix].InternalName]).LookupValue;
                                                break;
                                            case "FIELDUSERVALUE[]":
                                                FieldUserValue[] fuValue = (FieldUserValue[])itm.FieldValues[flds[Ix].InternalName];
                                                for (var fuv = 0; fuv < fuValue.Length; fuv++)
                                                {
                                                    val = val + fuValue[fuv].LookupId + ";#" + fuValue[fuv].LookupValue + System.Environment.NewLine;
                                                }
                                                break;
                                            // XMLで出力できるように調整
                                            case "FIELDURLVALUE":
                                                val = ((FieldUrlValue)itm.FieldValues[flds[Ix].InternalName]).Url;
                                                break;
                                            default:
                                                val = itm.FieldValues[flds[Ix].InternalName].ToString();
                                                break;
                                        }
                                        xndBs[Ix].Value = val;
                                    }
                                    catch (Exception exx)
                                    {
                                        // Any formatting failure writes _ERROR_ as the value and
                                        // logs the list title, value type and field type, so one
                                        // bad field does not stop the item or the list.
                                        xndBs[Ix].Value = "_ERROR_";
                                        SPOther.DebugLog(exx.HResult, strListTitle + " : " + itm.FieldValues[flds[Ix].InternalName].GetType().Name + " : " + flds[Ix].TypeAsString
                                                        + " : " + flds[Ix].FieldTypeKind.ToString() + " : " + itm.FieldValues[flds[Ix].InternalName] + " : " + exx.Message.ToString());
                                        SPOther.WriteInfoText(exx.Message.ToString());
                                    }
                                }
                                else
                                {
                                    xndBs[Ix].Value = "";
                                }
                                xelmBs[Ix].AppendChild(xndBs[Ix]);
                            }

                            // 添付ファイル出力（添付を無効にしたリストには Attachments 列がない）
                            if ((lstType == BaseType.GenericList) && itm.FieldValues.ContainsKey(ATTACH_URLNAME) &&
                                ((bool)itm[ATTACH_URLNAME] == true))
                            {
                                // 添付ファイル URL取得
                                string atchUrl = strRootFolder.TrimEnd('/') + "/" + ATTACH_URLNAME + "/" + itm["ID"].ToString();
                                // Attachments are handled only for generic lists whose item has an
                                // Attachments value of true. The ContainsKey check avoids reading
                                // a column that is absent when attachments are disabled. The
                                // server folder is <root folder>/Attachments/<item ID>, for
                                // example /sites/a/Lists/Tasks/Attachments/7.
                                Folder oAttachFolder = null;
                                // ファイル情報を取得（リトライで作り直したコンテキストからフォルダを取る）
                                ExecuteQueryWithRetry(() =>
                                {
                                    // The folder is obtained inside the retry lambda, so each
                                    // attempt loads it on the current context.
                                    oAttachFolder = GlobalConnectValues.connectValues.SPClientContext.Web.GetFolderByServerRelativeUrl(atchUrl);
                                    GlobalConnectValues.connectValues.SPClientContext.Load(oAttachFolder, f => f.Folders, f => f.Files, f => f.Name, f => f.ServerRelativeUrl);
                                }, "GetListValues Attachments LIST ID: " + lstid.ToString());

                                // 添付ファイルのコンテンツ取得
                                foreach (Microsoft.SharePoint.Client.File file in oAttachFolder.Files)
                                {
                                    CheckCancelRequest();

                                    // アクセストークンリニューアル
                                    GlobalConnectValues.connectValues.GetSPClientContext_RenewAccessToken();

                                    String atchDir = Path.Combine(dir, ATTACH_URLNAME, itm["ID"].ToString());
                                    String atchFile = Path.Combine(atchDir, file.Name);
                                    if (GlobalConnectValues.connectValues.OverMaxPath == true)
                                    {
                                        // API版
                                        try
                                        {
                                            if (!Win32APIService.DirectoryExistsAPI(atchDir))
                                            {
                                                Win32APIService.CreateDirectoryAPI(atchDir);
                                            }

                                            // ファイルが存在したら更新を確認してダウンロードする。
                                            bool bDownload = true;
                                            if (Win32APIService.FileExistsAPI(atchFile))
                                            {
                                                DateTime crtTime = DateTime.MinValue;
                                                DateTime atsTime = DateTime.MinValue;
                                                DateTime mdfTime = DateTime.MinValue;
                                                Win32APIService.GetFileTimeAPI(atchFile, ref crtTime, ref atsTime, ref mdfTime);
                                                // Attachments are compared with and stamped from the
                                                // parent item's Created and Modified, not the
                                                // attachment file's own times. An edit to the item
                                                // therefore makes its attachments download again.
                                                if (mdfTime == ((DateTime)itm[INTERNAL_MIDIFIED]).ToLocalTime() && !GlobalConnectValues.connectValues.OverWrite)
                                                {
                                                    bDownload = false;
                                                    // ログ：ログファイル対応）出力しない。解消
                                                    if (!SPBackup.Program.bManual)
                                                    {
                                                        SPOther.WriteInfoText(atchFile + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                                    }
                                                    else
                                                    {
                                                        SPOther.WriteInfoText(atchFile.Replace(SPBackup.Program.testDom, "mydomain") + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                                    }
                                                }
                                            }

                                            if (bDownload)
                                            {
                                                // ログ：ログファイル対応
                                                if (!SPBackup.Program.bManual)
                                                {
                                                    SPOther.WriteInfoText(atchFile);
                                                }
                                                else
                                                {
                                                    SPOther.WriteInfoText(atchFile.Replace(SPBackup.Program.testDom, "mydomain"));
                                                }
                                                // The download URL is the attachment folder URL plus
                                                // '/' and the file name.
                                                if (DownloadSpFile(atchUrl + "/" + file.Name, atchFile) == true)
                                                {
                                                    Win32APIService.SetFileTimeAPI(
                                                                    atchFile,
                                                                    ((DateTime)itm[INTERNAL_CREATED]).ToLocalTime(),
                                                                    ((DateTime)itm[INTERNAL_MIDIFIED]).ToLocalTime(),
                                                                    ((DateTime)itm[INTERNAL_MIDIFIED]).ToLocalTime());
                                                }
                                                else
                                                {
                                                    // ファイルダウンロード失敗？
                                                    AddErrCounter(atchFile);
                                                }
                                            }

                                            // 無料ONEDriveは最大に達した時点で停止。
                                            if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.AFFILIATE)
                                            {
                                                if (Win32APIService.FileExistsAPI(atchFile))
                                                {
                                                    long fileSize = Win32APIService.GetFileSizeAPI(atchFile);
                                                    // Same AFFILIATE accounting as for library files;
                                                    // the attachments of a list are processed one after
                                                    // another on this thread.
                                                    _byteCounter += fileSize;
                                                    if (_byteCounter >= MAX_BYTES)
                                                    {
                                                        SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_LOG_LIMIT"));
                                                        cToken.Cancel(); // 処理をキャンセルする

                                                        if (SPBBatchMain.batchMode == false)
                                                        {
                                                            // 待機へ
                                                            SPBackup.MainForm.MainFormInstance.ButtonWait();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            throw;
                                        }
                                        catch (Exception attEx)
                                        {
                                            //バイナリ等でファイルが書き込めなくなった場合等は途中で何もなかったように出力してるので
                                            SPOther.WriteErrorDetail(attEx, "File Name: " + atchFile);
                                            AddErrCounter(atchFile);
                                        }
                                    }
                                    else
                                    {
                                        // 通常版
                                        try
                                        {
                                            if (!Directory.Exists(atchDir))
                                            {
                                                Directory.CreateDirectory(atchDir);
                                            }

                                            // ファイルが存在したら更新を確認してダウンロードする。
                                            bool bDownload = true;
                                            FileInfo fi = new FileInfo(atchFile);
                                            // For a missing file, File.GetLastWriteTime returns a
                                            // fixed early date instead of throwing. That date
                                            // never equals an item time, so missing attachments
                                            // are downloaded.
                                            if (File.GetLastWriteTime(atchFile) == ((DateTime)itm[INTERNAL_MIDIFIED]).ToLocalTime() && !GlobalConnectValues.connectValues.OverWrite)
                                            {
                                                bDownload = false;
                                                // ログ：ログファイル対応）出力しない。解消
                                                if (!SPBackup.Program.bManual)
                                                {
                                                    SPOther.WriteInfoText(atchFile + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                                }
                                                else
                                                {
                                                    SPOther.WriteInfoText(atchFile.Replace(SPBackup.Program.testDom, "mydomain") + " - " + CultureControl.GetResString("CLS_MAIN_LOG_SKIP"));
                                                }
                                            }

                                            if (bDownload)
                                            {
                                                // ログ：ログファイル対応
                                                if (!SPBackup.Program.bManual)
                                                {
                                                    SPOther.WriteInfoText(atchFile);
                                                }
                                                else
                                                {
                                                    SPOther.WriteInfoText(atchFile.Replace(SPBackup.Program.testDom, "mydomain"));
                                                }
                                                if (DownloadSpFile(atchUrl + "/" + file.Name, atchFile) == true)
                                                {
                                                    File.SetCreationTime(atchFile, ((DateTime)itm[INTERNAL_CREATED]).ToLocalTime());
                                                    File.SetLastWriteTime(atchFile, ((DateTime)itm[INTERNAL_MIDIFIED]).ToLocalTime());
                                                    File.SetLastAccessTime(atchFile, ((DateTime)itm[INTERNAL_MIDIFIED]).ToLocalTime());
                                                }
                                                else
                                                {
                                                    // ファイルダウンロード失敗？
                                                    AddErrCounter(atchFile);
                                                }
                                            }

                                            // 無料ONEDriveは最大に達した時点で停止。
                                            if (GlobalPIDValues.pidValues.Edition == LIC_EDITION.AFFILIATE)
                                            {
                                                if (File.Exists(atchFile))
                                                {
                                                    FileInfo fileInfo = new FileInfo(atchFile);
                                                    _byteCounter += fileInfo.Length;
                                                    if (_byteCounter >= MAX_BYTES)
                                                    {
                                                        SPOther.WriteInfoText(CultureControl.GetResString("CLS_MAIN_LOG_LIMIT"));
                                                        cToken.Cancel(); // 処理をキャンセルする

                                                        if (SPBBatchMain.batchMode == false)
                                                        {
                                                            // 待機へ
                                                            SPBackup.MainForm.MainFormInstance.ButtonWait();
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                        catch (PathTooLongException attEx)
                                        {
                                            // As with library files, an over-long path gets its
                                            // own log line and is counted as an error before the
                                            // next attachment.
                                            SPOther.WriteInfoText("File name is too long.: " + atchFile);

                                            //バイナリ等でファイルが書き込めなくなった場合等は途中で何もなかったように出力してるので
                                            SPOther.WriteErrorDetail(attEx, "File Name: " + atchFile);
                                            AddErrCounter(atchFile);
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            throw;
                                        }
                                        catch (Exception attEx)
                                        {
                                            //バイナリ等でファイルが書き込めなくなった場合等は途中で何もなかったように出力してるので
                                            SPOther.WriteErrorDetail(attEx, "Attach File: " + atchFile);
                                            AddErrCounter(atchFile);
                                        }
                                    }
                                }
                            }
                            // i indexes xelmB for the next item of this page and is reset to 0 on
                            // each page.
                            i += 1;
                        }

                        // アイテム情報書き出し
                        if (GlobalConnectValues.connectValues.OverMaxPath == true)
                        {
                            // API版
                            IntPtr f;
                            f = new IntPtr();
                            // The page is written as prefix plus filecount, and filecount then
                            // advances. Page files are therefore numbered 0..filecount-1 with no
                            // gaps, which JoinListValuePages relies on.
                            Win32APIService.CreateFileNewAPI(Path.Combine(dir, prefix + String.Format("{0:00000}", filecount)), ref f);
                            // ownsHandle set to true makes disposing the SafeFileHandle close the
                            // handle returned by CreateFileNewAPI.
                            using (SafeFileHandle fileHandle = new SafeFileHandle(f, true))
                            using (FileStream fileStream = new FileStream(fileHandle, FileAccess.ReadWrite))
                                xd.Save(fileStream);
                        }
                        else
                        {
                            // 通常版
                            xd.Save(Path.Combine(dir, prefix + String.Format("{0:00000}", filecount)));
                        }
                        filecount += 1;
                        xelmR = null;
                        xdel = null;
                        xd = null;
                    }
                }
                while (itemPosition != null);

                // ページごとの一時ファイルを _lst_<Title>.xml にまとめる
                if (bFirst)
                {
                    // Runs only when at least one page was written, so a list with no items gets
                    // no XML file.
                    JoinListValuePages(dir, prefix, filecount, filename);
                }
            }
            catch (OperationCanceledException)
            {
                // Same policy as GetListFiles: cancellation propagates, while any other error
                // drops the rest of this list's metadata and attachments and records a SKIP entry.
                throw;
            }
            catch (Exception ex)
            {
                string skipInfo = "SKIP: GetListValues / LIST ID: " + lstid.ToString();
                if (oList != null)
                {
                    SPOther.WriteErrorDetail(ex, "LIST ID: " + lstid.ToString());
                    SPOther.WriteInfoText(ex.Message.ToString());
                    SPOther.WriteInfoText("LIST ID: " + lstid.ToString());
                }
                else
                {
                    SPOther.WriteErrorDetail(ex, "LIST ID: " + lstid.ToString());
                    SPOther.WriteInfoText(ex.Message.ToString());
                    SPOther.WriteInfoText("LIST ID: " + lstid.ToString());
                }
                SPOther.WriteInfoText(skipInfo);

                AddErrCounter(skipInfo);
                return;
            }
        }

        /// <summary>
        /// ページごとの一時ファイルの ListValue を１つの List にまとめて保存し、一時ファイルを削除する
        /// </summary>
        private static void JoinListValuePages(String dir, String prefix, int filecount, String filename)
        {
            // Merges page files 0..filecount-1 under one List root in page order and saves the
            // result as filename in dir. Only then are the pages deleted, so a failure while
            // merging or saving leaves every page on disk. Example: a filecount of 3 reads prefix
            // + 00000, 00001 and 00002.
            XmlDocument xd = new XmlDocument();
            xd.AppendChild(xd.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement xelmR = xd.CreateElement("List");
            xd.AppendChild(xelmR);
            for (var p = 0; p < filecount; p++)
            {
                XmlDocument xdp = new XmlDocument();
                xdp.Load(Path.Combine(dir, prefix + String.Format("{0:00000}", p)));
                foreach (XmlNode xn in xdp.DocumentElement.ChildNodes)
                {
                    // ImportNode with deep set to true copies each ListValue and its field
                    // children into the merged document. This is required because a node cannot be
                    // appended to a different XmlDocument.
                    xelmR.AppendChild(xd.ImportNode(xn, true));
                }
            }

            if (GlobalConnectValues.connectValues.OverMaxPath == true)
            {
                // API版
                IntPtr f = new IntPtr();
                Win32APIService.CreateFileNewAPI(Path.Combine(dir, filename), ref f);
                using (SafeFileHandle fileHandle = new SafeFileHandle(f, true))
                using (FileStream fileStream = new FileStream(fileHandle, FileAccess.ReadWrite))
                    xd.Save(fileStream);
            }
            else
            {
                // 通常版
                xd.Save(Path.Combine(dir, filename));
            }

            for (var p = 0; p < filecount; p++)
            {
                string page = Path.Combine(dir, prefix + String.Format("{0:00000}", p));
                if (GlobalConnectValues.connectValues.OverMaxPath == true)
                {
                    // Page files are deleted with the same API family that created them, chosen by
                    // OverMaxPath.
                    Win32APIService.DeleteFileAPI(page);
                }
                else
                {
                    File.Delete(page);
                }
            }
        }

        /// <summary>
        /// ファイル保存（既存ファイルで古い場合は更新）
        /// </summary>
        /// <param name="fileUrl">ファイルのサーバ相対URL</param>
        /// <param name="filename">保存先ファイル名</param>
        private static bool DownloadSpFile(string fileUrl, string filename)
        {
            // シングルクォーテーションは2つ重ねて書くと単一のクォーテーションとして認識されるため対応
            if (fileUrl.IndexOf('\'') >= 0)
            {
                // Inside the @p='...' literal of the REST URL, a single quote is written as two.
                // For example, /docs/it's.txt becomes /docs/it''s.txt before percent-encoding.
                fileUrl = fileUrl.Replace("'", "''");
            }

            // retry counts attempts, starting at 1. A WebException accepted by
            // IsRetriableWebException is retried while retry is at most DOWNLOAD_MAX_RETRY, so up
            // to six attempts are made. Returns true after a complete download and false when the
            // file is given up.
            int retry = 0;
            while (true)
            {
                retry++;
                CheckCancelRequest();
                try
                {
                    return DownloadSpFileOnce(fileUrl, filename);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation, the temporary file is removed before rethrowing; the
                    // previous backup copy stays.
                    DeletePartialFile(filename);
                    throw;
                }
                catch (WebException wex)
                {
                    // The temporary file is deleted before any retry, so the next attempt starts
                    // from an empty file.
                    DeletePartialFile(filename);

                    if (IsRetriableWebException(wex, retry, out int waitSec) && retry <= DOWNLOAD_MAX_RETRY)
                    {
                        SPOther.WriteInfoText(string.Format(
                            "Download retry {0}/{1} after {2}s (reason: {3}) : {4}",
                            retry, DOWNLOAD_MAX_RETRY, waitSec, DescribeWebException(wex), fileUrl));
                        SPOther.DebugLog(0, string.Format("Download retry {0}/{1} wait={2}s : {3}", retry, DOWNLOAD_MAX_RETRY, waitSec, fileUrl));
                        // エラー応答を閉じて接続を返す
                        wex.Response?.Close();

                        // The error response has just been closed to release its connection; the
                        // wait then checks for cancellation every second.
                        WaitWithCancel(waitSec);
                        continue;
                    }

                    // リトライ対象外 or リトライ上限到達 → ログに残してスキップ（このファイルのバックアップを諦める）
                    SPOther.WriteErrorDetail(wex, "Download failed (skipped): " + fileUrl);
                    // Non-retriable responses such as 404 or 401, and retriable ones after the
                    // sixth attempt, are logged, and the file is skipped by returning false.
                    SPOther.WriteInfoText(wex.Message.ToString());
                    wex.Response?.Close();
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other exception, such as an I/O or stream error, is not retried; the
                    // file is skipped by returning false.
                    DeletePartialFile(filename);

                    // WebException 以外（ストリーム断・I/O・ハング等）もスキップして継続
                    SPOther.WriteErrorDetail(ex, "Download failed (skipped): " + fileUrl);
                    SPOther.WriteInfoText(ex.Message.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// SharePointからファイルをダウンロード（単発）。
        /// </summary>
        private static bool DownloadSpFileOnce(string fileUrl, string filename)
        {
            // 初回・トークン無しなら取得（メインスレッド）
            string accessToken = GlobalConnectValues.connectValues.GetCachedAccessToken();

            // GET でファイル内容を取得する
            // High Traffic Warning な模様。https://learn.microsoft.com/ja-jp/sharepoint/dev/business-apps/power-automate/guidance/avoid-make-http-requests-to-sharepoint

            HttpWebRequest downloadreq = (HttpWebRequest)WebRequest.Create(GlobalConnectValues.connectValues.SPClientContextSite + "/_api/web/GetFileByServerRelativePath(DecodedUrl=@p)/$value?@p='" + Uri.EscapeDataString(fileUrl) + "'");
            // Makes one GET to <current
            // site>/_api/web/GetFileByServerRelativePath(DecodedUrl=@p)/$value, passing the
            // server-relative path as the @p alias, percent-encoded by Uri.EscapeDataString, with
            // a Bearer token from GetCachedAccessToken. The body streams into the temporary file,
            // and only a complete stream replaces filename. Exceptions are left to DownloadSpFile.
            downloadreq.Method = "GET"; 

            // 認証ヘッダ
            downloadreq.Headers.Add("Authorization", "Bearer " + accessToken);

            // タイムアウトは10分
            downloadreq.Timeout = 600000; // 600秒のタイムアウト設定
            // The whole request and each read or write on the stream may each take up to 600,000
            // ms, that is 10 minutes.
            downloadreq.ReadWriteTimeout = 600000; // 600秒のタイムアウト設定


            // 既存のバックアップを失わないよう、一時ファイルに書き終えてから置き換える
            string tmpname = filename + DOWNLOAD_TMP_SUFFIX;
            // The temporary file is opened before the request, so an HTTP error still leaves an
            // empty temporary for DeletePartialFile to remove. FileMode.Create truncates any
            // temporary left from an earlier attempt.
            FileStream objfs = null;
            IntPtr fh;
            fh = new IntPtr();
            if (GlobalConnectValues.connectValues.OverMaxPath == true)
            {
                Win32APIService.CreateFileNewAPI(tmpname, ref fh);
                objfs = new FileStream(new SafeFileHandle(fh, true), FileAccess.ReadWrite);
            }
            else
            {
                objfs = new FileStream(tmpname, FileMode.Create);
            }

            // DownloadStreamをusingで括って自動で後始末します
            // 参考：http://stackoverflow.com/questions/1123432/should-i-dispose-my-stream-and-response-after-the-response-has-been-read
            using (objfs)
            {
                // Response側もusingで括って確実破棄
                using (HttpWebResponse downloadResp = (HttpWebResponse)downloadreq.GetResponse())
                {
                    // Response側もusingで括って確実破棄
                    using (Stream respStream = downloadResp.GetResponseStream())
                    {

                        // 取得ドキュメント：ダウンロード時のバッファサイズ
                        byte[] buffer = GetDownloadBuffer();    // キャッシュ書き込み用の配列

                        // Reads up to 81,920 bytes at a time and writes exactly the count
                        // returned; a Read returning 0 marks the end of the body. Cancellation is
                        // checked per chunk, so a large file can be abandoned mid-stream.
                        int dRead;                              //読み込んだサイズを入れる用
                        long totalRead = 0;
                        Stopwatch downloadStopwatch = Stopwatch.StartNew();

                        do  // ダウンロード開始！
                        {
                            CheckCancelRequest();

                            // バッファサイズ分をダウンロードしながら読む
                            dRead = respStream.Read(buffer, 0, buffer.Length);

                            // 0バイトでなければ（まだ続きがあれば）ファイルにバッファ内容を書く
                            if (dRead > 0)
                            {
                                objfs.Write(buffer, 0, dRead);
                                totalRead += dRead;
                            }

                        } while (dRead > 0); // 0より大きい間繰り返します

                        downloadStopwatch.Stop();
                        int threadId = Thread.CurrentThread.ManagedThreadId;
                        // Logs the byte count and elapsed time of each file for the performance
                        // log.
                        SPOther.PerfLog(string.Format("Download[T{0}]: {1:N0} bytes, {2:N0} ms : {3}", threadId, totalRead, downloadStopwatch.ElapsedMilliseconds, filename));
                    }
                }
                // ここでrespStreamとdwonloadRespが順次破棄される
            }

            // Replacement happens only after all streams are closed, so the temporary is complete
            // and unlocked. In the System.IO branch, File.Delete does not throw when filename is
            // missing, and File.Move then renames the temporary into place.
            if (GlobalConnectValues.connectValues.OverMaxPath == true)
            {
                Win32APIService.MoveFileAPI(tmpname, filename);
            }
            else
            {
                File.Delete(filename);
                File.Move(tmpname, filename);
            }

            Console.WriteLine("File downloaded to " + filename);

            return true;
        }

        /// <summary>
        /// Decides whether a failed download may be retried and sets waitSec. The default wait is 5
        /// * 2^(attempt-1) seconds, capped at 300: attempt 1 gives 5, attempt 4 gives 40, and
        /// attempt 7 would give 320, capped to 300. Network failures and HTTP 429, 500, 502, 503
        /// and 504 are retried; every other status returns false.
        /// </summary>
        private static bool IsRetriableWebException(WebException wex, int attempt, out int waitSec)
        {
            // 指数バックオフ（秒）
            int backoff = DOWNLOAD_RETRY_WAIT_SEC * (int)Math.Pow(2, Math.Max(0, attempt - 1));
            if (backoff > DOWNLOAD_RETRY_WAIT_MAX_SEC)
            {
                backoff = DOWNLOAD_RETRY_WAIT_MAX_SEC;
            }

            waitSec = backoff;

            // ネットワーク系の一時障害
            if (wex.Status == WebExceptionStatus.Timeout ||
                wex.Status == WebExceptionStatus.ConnectFailure ||
                wex.Status == WebExceptionStatus.ReceiveFailure ||
                wex.Status == WebExceptionStatus.SendFailure ||
                wex.Status == WebExceptionStatus.KeepAliveFailure ||
                wex.Status == WebExceptionStatus.ConnectionClosed)
            {
                return true;
            }

            // HTTPステータス系（429/503 等）
            HttpWebResponse httpResp = wex.Response as HttpWebResponse;
            if (httpResp != null)
            {
                int code = (int)httpResp.StatusCode;

                // スロットル/一時障害系
                if (code == 429 || code == 503 || code == 500 || code == 502 || code == 504)
                {
                    // Retry-After があれば優先（可能なら 0〜上限でクランプ）
                    string retryAfter = (httpResp.Headers != null) ? httpResp.Headers["Retry-After"] : null;
                    // A Retry-After header overrides the backoff. A positive integer counts
                    // seconds, so 120 waits 120 and 900 waits 300. Otherwise a parseable future
                    // date gives the seconds from now, rounded up and capped at 300. Any other
                    // value keeps the backoff.
                    if (!string.IsNullOrEmpty(retryAfter))
                    {
                        int sec;
                        if (int.TryParse(retryAfter, out sec) && sec > 0)
                        {
                            waitSec = (sec > DOWNLOAD_RETRY_WAIT_MAX_SEC) ? DOWNLOAD_RETRY_WAIT_MAX_SEC : sec;
                        }
                        else
                        {
                            DateTime retryTime;
                            if (DateTime.TryParse(retryAfter, out retryTime))
                            {
                                int diffSec = (int)Math.Ceiling((retryTime - DateTime.Now).TotalSeconds);
                                if (diffSec > 0)
                                {
                                    waitSec = (diffSec > DOWNLOAD_RETRY_WAIT_MAX_SEC) ? DOWNLOAD_RETRY_WAIT_MAX_SEC : diffSec;
                                }
                            }
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives a short reason for the retry log line: "HTTP" plus the numeric status when a
        /// response exists, otherwise the WebExceptionStatus name, such as Timeout.
        /// </summary>
        private static string DescribeWebException(WebException wex)
        {
            HttpWebResponse httpResp = wex.Response as HttpWebResponse;
            if (httpResp != null)
            {
                return string.Format("HTTP {0}", (int)httpResp.StatusCode);
            }

            return wex.Status.ToString();
        }

        /// <summary>
        /// キャンセル要求を確認しつつ待機する
        /// </summary>
        private static void WaitWithCancel(int seconds)
        {
            // Sleeps in one-second steps with a cancel check before each, so a cancel is noticed
            // within about a second, and a final check covers the end. A seconds value of 0
            // performs only that final check.
            for (int i = 0; i < seconds; i++)
            {
                CheckCancelRequest();
                Thread.Sleep(1000);
            }

            CheckCancelRequest();
        }

        /// <summary>
        /// Removes only filename + DOWNLOAD_TMP_SUFFIX, never the backup copy itself. Errors are
        /// swallowed so that cleanup inside a catch cannot replace the exception being handled.
        /// </summary>
        private static void DeletePartialFile(string filename)
        {
            // 書きかけは一時ファイル（既存のバックアップは残す）
            filename = filename + DOWNLOAD_TMP_SUFFIX;
            try
            {
                if (GlobalConnectValues.connectValues.OverMaxPath == true)
                {
                    if (Win32APIService.FileExistsAPI(filename))
                    {
                        Win32APIService.DeleteFileAPI(filename);
                    }
                }
                else
                {
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
            }
            catch
            {
                // ここでの失敗は致命的ではないため無視
            }
        }

        /// <summary>
        /// Locks because parallel download workers call this at the same time, and List&lt;T&gt;
        /// does not support concurrent Add.
        /// </summary>
        private static void AddErrCounter(string filename)
        {
            lock (_errCounterLock)
            {
                ErrCounter.Add(filename);
            }
        }

        /// <summary>
        /// 停止処理
        /// </summary>
        private static void CheckCancelRequest()
        {
            // Throws OperationCanceledException once cToken has been cancelled. Every loop and
            // download here calls it, and the handlers rethrow that type, so a cancel unwinds
            // through GetListFiles, GetListValues, GetWebLists and ExecBackup. cToken must not be
            // null.
            if (cToken.Token.IsCancellationRequested)
            {
                cToken.Token.ThrowIfCancellationRequested(); // 処理をキャンセルする                    
            }
        }
    }
}
