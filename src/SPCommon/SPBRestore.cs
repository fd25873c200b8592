/*
 * Writes a local backup tree back to SharePoint Online or OneDrive, either as folders and files in
 * a library or as items in a generic list. ExecRestore connects to the web that owns the target
 * URL and picks list or library mode, creating the target when asked. List rows from _lst_*.xml
 * then go in parallel batches through RestoreListBatch, while library content is walked by
 * RestoreDir, EnsureFolder and RestoreFile. Unless confirmation is skipped, a quiet trial pass
 * that writes nothing runs first so the plan can be shown. Counters, caches and the author and
 * time maps are static fields reset at each run's start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.SharePoint.Client;

namespace SPCommon
{
    // ローカルに復元されたバックアップ（エクスプローラでフォルダ・ファイルをドラッグ&ドロップした物）を
    // SharePoint Online / OneDrive の指定先に書き戻す。
    public static class SPBRestore
    {
        /// <summary>
        /// Serves both as the size limit for a single-request upload in RestoreFile and as the
        /// buffer and chunk size in UploadChunked. The test there is &lt;=, so a file of exactly 8
        /// MB still goes up in one request.
        /// </summary>
        private const long CHUNK_SIZE = 8 * 1024 * 1024;   // 8 MB
        /// <summary>
        /// Marks the backup folder that stands for a tenant host. GuessOriginalUrl and
        /// PrepareAuthors look for a path segment ending in this suffix and treat everything below
        /// it as the server-relative path of the backed-up content.
        /// </summary>
        private const string TENANT_DIR_SUFFIX = "_sharepoint_com";
        // バックアップの日時は UTC（Z 付きは UTC のまま、無しは UTC とみなす）
        private const DateTimeStyles UTC_STYLES = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;

        // 実行の集計
        private static int _folders = 0;
        private static int _files = 0;
        private static int _skipped = 0;
        /// <summary>
        /// Sum of local file sizes uploaded, or only planned in a dry run. It is reported in
        /// megabytes by dividing by 1024 twice, so 12582912 bytes show as 12.
        /// </summary>
        private static long _bytes = 0;

        // 処理中のアイテム（経過表示用）
        internal static volatile string RestoreCurrentItem = null;

        // 公開カウンタ（経過表示用）
        internal static int RestoreFileCount { get { return _files; } }
        internal static int RestoreFolderCount { get { return _folders; } }
        internal static int RestoreSkipCount { get { return _skipped; } }
        internal static int RestoreNewCount { get { return _newFiles; } }
        internal static int RestoreOverwriteCount { get { return _overwrites; } }
        internal static int RestoreRenameCount { get { return _renames; } }
        /// <summary>
        /// Errors are not kept in this class but in the shared SPBMain.ErrCounter, which
        /// ExecRestore clears at the start and again after the trial pass, so this count reflects
        /// the real pass only.
        /// </summary>
        internal static int RestoreErrorCount { get { return SPBMain.ErrCounter.Count; } }

        // ログの抑止は _quiet で行う

        private static void Info(string s)
        {
            // While _quiet is set, during the trial pass before confirmation, per-item messages
            // routed through Info are dropped. Messages written directly with
            // SPOther.WriteInfoText still appear.
            if (!_quiet) SPOther.WriteInfoText(s);
        }

        // ---- 集計を初期化する（GUI から何度も実行しても前回の値が残らないように）
        private static void ResetCounters()
        {
            // The existence and modified-time caches are not touched here. Answers looked up
            // during the trial pass therefore stay available to the real pass of the same run, and
            // only ClearSpTimeCache empties them.
            _renames = _overwrites = _newFiles = _skipped = _files = _folders = 0;
            _bytes = 0;
            _overwriteList.Clear();
            RestoreCurrentItem = null;
        }

        // ---- SharePoint の更新日時キャッシュを空にする（GUI の連続実行で古い値が残らないように）
        private static void ClearSpTimeCache()
        {
            _spTimeCache.Clear();
            _existsCache.Clear();
        }

        // ---- ローカルのパスからバックアップ元の URL を推定する（取れなければ空）
        public static string GuessOriginalUrl(string localPath)
        {
            try
            {
                // The full path is split on backslashes after a trailing one is removed, so a path
                // ending in a separator yields no empty last segment.
                string[] segmentNames = System.IO.Path.GetFullPath(localPath).TrimEnd('\\').Split('\\');

                for (int i = 0; i < segmentNames.Length; i++)
                {
                    if (!segmentNames[i].EndsWith(TENANT_DIR_SUFFIX, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Every underscore in the segment becomes a dot, so a segment such as
                    // tenant_sharepoint_com gives the host tenant.sharepoint.com.
                    string host = segmentNames[i].Replace('_', '.');

                    System.Collections.Generic.List<string> rest = new System.Collections.Generic.List<string>();
                    for (int k = i + 1; k < segmentNames.Length; k++)
                        rest.Add(segmentNames[k]);

                    return "https://" + host + (rest.Count > 0 ? "/" + string.Join("/", rest) : "");
                }
            }
            catch (Exception)
            {
            }

            // No segment with the suffix, or any exception from path handling, gives the empty
            // string rather than an error.
            return "";
        }

        // ---- 実行の確認（GUI からの実行では確認しない。CLI ではコンソールから読む）
        private static bool Confirm()
        {
            // GUI は確認を UI で出し、値を ConfirmHandler で渡します（コンソールを使わないため）
            if (ConfirmHandler != null)
            {
                // When a handler is set, the console is not used at all and the handler's answer
                // is both logged and returned unchanged.
                bool ret = ConfirmHandler();
                SPOther.ExecLog("Restore confirm (UI): " + ret.ToString());
                return ret;
            }

            Console.Write(MultiCommon.CultureControl.GetResString("CLS_RST_CONFIRM"));
            string input = null;
            // A failing console read is treated like end of input, which leads to the no-input
            // refusal below.
            try { input = Console.ReadLine(); } catch { input = null; }
            if (input == null)
            {
                // リダイレクトで入力なし＝実施しない（誤実行防止）
                Console.WriteLine();
                SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_NOINPUT"));
                return false;
            }
            input = input.Trim();
            SPOther.ExecLog("Restore confirm: " + input);
            // Only Y or YES, in any letter case after trimming, count as consent. Empty input or
            // any other text returns false.
            return (input.Equals("Y", StringComparison.OrdinalIgnoreCase) || input.Equals("YES", StringComparison.OrdinalIgnoreCase));
        }

        // ---- リストを復元できる形（バックアップ／エクスプローラ復元）か
        private static bool LooksLikeList(string localRoot)
        {
            // The folder counts as a list backup only when it has at least one _lst_*.xml file,
            // every file starts with _lst_ or _def_ regardless of extension, and the only
            // subfolders are Attachments or _EOBState. Those folder names are compared
            // case-sensitively.
            if (new DirectoryInfo(localRoot).GetFiles("_lst_*.xml").Length == 0)
                return false;

            foreach (string f in System.IO.Directory.GetFiles(localRoot))
            {
                string name = System.IO.Path.GetFileName(f);
                if (!name.StartsWith("_lst_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("_def_", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            foreach (string dir in System.IO.Directory.GetDirectories(localRoot))
            {
                string name = System.IO.Path.GetFileName(dir);
                if (name != "Attachments" && name != "_EOBState")
                    return false;
            }
            return true;
        }

        // ---- 復元先のフォルダ・リストがなければ作成する（上位から順）
        private static void CreatePath(ClientContext ctx, string targetSR)
        {
            ctx.Load(ctx.Web, w => w.ServerRelativeUrl);
            ctx.ExecuteQuery();
            string webSR = ctx.Web.ServerRelativeUrl.TrimEnd('/');

            List<string> missing = new List<string>();
            string sr = targetSR;

            // Walks up from the target until an existing folder or the web root is reached,
            // inserting at the front so the list ends top-down. With web /sites/a, target
            // /sites/a/Docs/x/y and no Docs, it builds /sites/a/Docs, then /sites/a/Docs/x, then
            // /sites/a/Docs/x/y.
            while (sr.Length > webSR.Length && !Exists(sr, true))
            {
                missing.Insert(0, sr);
                sr = sr.Substring(0, sr.LastIndexOf('/'));
            }

            foreach (string miss in missing)
            {
                string parentSR = miss.Substring(0, miss.LastIndexOf('/'));
                string fname = miss.Substring(miss.LastIndexOf('/') + 1);

                SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_CREATE"), miss));

                // A missing level directly under the web becomes a document library named after
                // the segment. Deeper levels become folders, so they can only be created once the
                // library above exists, which the top-down order ensures.
                if (parentSR.TrimEnd('/') == webSR)
                {
                    ListCreationInformation lci = new ListCreationInformation();
                    lci.Title = fname;
                    lci.Url = fname;
                    lci.TemplateType = (int)ListTemplateType.DocumentLibrary;
                    ctx.Web.Lists.Add(lci);
                    ctx.ExecuteQuery();
                }
                else
                {
                    Folder parent = ctx.Web.GetFolderByServerRelativePath(ResourcePath.FromDecodedUrl(parentSR));
                    FolderCollectionAddParameters fadd = new FolderCollectionAddParameters();
                    fadd.Overwrite = false;
                    // Overwrite is false, so an existing folder of the same name is not replaced.
                    parent.Folders.AddUsingPath(ResourcePath.FromDecodedUrl(fname), fadd);
                    ctx.ExecuteQuery();
                }
            }
        }


        // ---- メイン処理
        public static int ExecRestore(string localRoot, string toUrl, string ifExists, bool dryRun, bool yes = false, bool create = false)
        {
            // Return codes used by this method: -14 for the Basic edition, -21 when the target is
            // missing and cannot or may not be created, -41 when the user cancels, -11 for any
            // unexpected exception, and 0 for success.
            if (PID.PIDCore.GlobalPIDValues.pidValues.Edition == PID.PIDCore.Edition.Basic)
            {
                SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_ERR_EDITION"));
                return -14;
            }

            // Every run starts from zero counters and empty caches, because all run state is
            // static and a GUI may call this method repeatedly.
            ResetCounters();

            ClearSpTimeCache();
            _dryRun = dryRun;
            _ifExists = ifExists;
            _yes = yes;
            _quiet = false;
            SPBMain.ErrCounter.Clear();
            // A fresh cancellation source is published for the parallel list restore and the retry
            // helper. The finally block clears it again on every exit path.
            SPBMain.cToken = new System.Threading.CancellationTokenSource();

            try
            {
                SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_START") + (dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
                SPOther.WriteInfoText(" - " + localRoot + "  →  " + toUrl + "  (IFEXISTS: " + ifExists + ")");

                Uri uploadUri = new Uri(toUrl);

                // アップロード先の Web に接続し直す
                Uri siteUri = Web.WebUrlFromFolderUrlDirect(GlobalConnectValues.connectValues.SPClientContext, uploadUri);
                GlobalConnectValues.connectValues.SPClientContextSite = siteUri.ToString().TrimEnd('/');
                GlobalConnectValues.connectValues.GetSPClientContext_NewAccesTokenWithSite();
                ClientContext ctx = GlobalConnectValues.connectValues.SPClientContext;

                string targetSR = System.Uri.UnescapeDataString(uploadUri.AbsolutePath).TrimEnd('/');

                SPBMain.ExecuteQueryWithRetry(() => { ctx.Load(ctx.Site, s => s.ServerRelativeUrl); }, "Restore site: " + targetSR);

                // 復元先のサイト
                _siteSR = ctx.Site.ServerRelativeUrl.TrimEnd('/');

                bool createPath = false;
                XmlDocument listDef = null;
                // A missing target is an error unless create was requested. For a list backup, the
                // _def_ definition must load and describe a generic list before anything is
                // created.
                if (!Exists(targetSR, true))
                {
                    if (!create)
                    {
                        SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_ERR_TONOTEXIST") + " : " + toUrl);
                        return -21;
                    }
                    // リストならリスト定義から作る（ライブラリはこれまで通りフォルダ作成）
                    if (LooksLikeList(localRoot))
                    {
                        listDef = ReadListDef(localRoot);
                        if (listDef == null)
                        {
                            SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_ERR_CREATELIST") + " : " + toUrl);
                            return -21;
                        }
                        // Lists can only be created from a definition when BaseType equals the
                        // GenericList enum name. Libraries are instead created by CreatePath.
                        if (listDef.DocumentElement.GetAttribute("BaseType") != BaseType.GenericList.ToString())
                        {
                            SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_ERR_LISTTYPE") + " : " + listDef.DocumentElement.GetAttribute("BaseType"));
                            return -21;
                        }
                    }
                    createPath = true;
                }

                // 元のメタデータ（作成者・編集者／フォルダの時刻）を、できる限り再現する
                PrepareAuthors(localRoot);


                // For a list created from a definition, the plan lists the columns that will be
                // made. It also counts the non-folder rows of the first _lst_ file, meaning rows
                // whose FSObjType is absent or not "1".
                if (listDef != null)
                {
                    List<XmlElement> cols = DefColumns(listDef);
                    List<string> noted = cols.ConvertAll(c => c.GetAttribute("DisplayName"));
                    FileInfo[] defs0 = new System.IO.DirectoryInfo(localRoot).GetFiles("_lst_*.xml");
                    int sysSkip = defs0.Length > 0 ? ReadListXml(defs0[0].FullName).FindAll(r => !r.ContainsKey("FSObjType") || r["FSObjType"] != "1").Count : 0;
                    SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_CREATELIST_PLAN"), targetSR, listDef.DocumentElement.GetAttribute("BaseTemplate"), cols.Count, sysSkip) + (dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
                    if (noted.Count > 0)
                        SPOther.WriteInfoText(" - " + string.Join(", ", noted));

                    // A dry run stops here, before the list exists, so no per-item plan from
                    // RestoreListItems is shown in this case.
                    if (dryRun)
                    {
                        SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_END"));
                        return 0;
                    }
                    if (!yes && !Confirm())
                    {
                        SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_CANCELED"));
                        return -41;   // キャンセル
                    }
                    // 確認済み。リストの中では確認しない
                    _yes = true;
                    // createPath is cleared so TryGetGenericList below picks up the newly created
                    // list. _yes was set just above so RestoreListItems will not ask for
                    // confirmation a second time.
                    CreateListFromDef(ctx, targetSR, listDef, cols);
                    createPath = false;   // 作ったリストを使う
                }

                // ---- 復元先が一般リストならリストとして復元する
                List tlist = createPath ? null : TryGetGenericList(ctx, targetSR);
                // A target that resolves to a generic list's root folder is restored item by item.
                // RestoreListItems returns false only when the user declines its own confirmation.
                if (tlist != null)
                {
                    if (!RestoreListItems(localRoot, tlist))
                    {
                        SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_CANCELED"));
                        return -41;
                    }
                    SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_END"));
                    SPOther.WriteErrList();
                    return 0;
                }

                // The trial pass runs RestoreDir with _dryRun and _quiet set, so it only counts
                // folders, files, overwrites, renames, skips and bytes. No server writes or
                // per-item log lines are made.
                if (!dryRun && !yes)
                {
                    // 事前確認用に計画だけ数える（出力なし・書き込みなしの試行復元）
                    _dryRun = true;
                    _quiet = true;
                    RestoreDir(localRoot, targetSR, true, createPath);
                    _dryRun = false;
                    _quiet = false;

                    // The file total shown is uploads plus skips, because skipped files never
                    // reach _files. Bytes are shown in megabytes.
                    SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_PLAN"),
                        _folders, _files + _skipped, _newFiles, _overwrites, _renames, _skipped, _bytes / 1024.0 / 1024.0));
                    if (createPath)
                        SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_CREATE"), targetSR));
                    if (_overwrites > 0)
                    {
                        // どのファイルが上書きされるかを一覧で示す
                        SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_PLAN_OVERWRITE"));
                        foreach (string name in _overwriteList)
                            SPOther.WriteInfoText("   " + name);
                        // At most OVERWRITE_LIST_MAX names are kept. When more files would be
                        // overwritten, the remainder is shown as a single count line.
                        if (_overwrites > _overwriteList.Count)
                            SPOther.WriteInfoText("   …（" + (_overwrites - _overwriteList.Count).ToString() + "）");
                    }

                    if (!Confirm())
                    {
                        SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_CANCELED"));
                        return -41;   // キャンセル
                    }

                    // Counters and errors from the trial pass are cleared so the summary below
                    // reports only the real pass.
                    ResetCounters();
                    SPBMain.ErrCounter.Clear();
                }

                if (createPath)
                {
                    if (dryRun)
                        SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_CREATE"), targetSR) + " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN"));
                    else
                        CreatePath(ctx, targetSR);
                }

                // In a dry run this is the only pass and it does print per-item lines, because
                // _quiet is false. Otherwise it performs the real uploads.
                RestoreDir(localRoot, targetSR, true, createPath);

                SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_SUMMARY"), _folders, _files, _skipped, SPBMain.ErrCounter.Count, _bytes / 1024.0 / 1024.0));
                SPOther.WriteInfoText(MultiCommon.CultureControl.GetResString("CLS_RST_END"));
                SPOther.WriteErrList();
                return 0;
            }
            catch (Exception exc)
            {
                // Any exception that escapes the per-item handlers, including cancellation, ends
                // the run here with -11 after its message and details are logged.
                SPOther.WriteInfoText(exc.Message);
                SPOther.WriteErrorDetail(exc, "Restore: " + localRoot + " -> " + toUrl);
                return -11;
            }
            finally
            {
                SPBMain.cToken = null;
            }
        }

        // ---- ローカルのパスからバックアップ時の SharePoint 上の場所を求める（テナント外なら null）
        private static string OriginalSR(string localDir)
        {
            if (_tenantRoot == null)
                return null;

            // Strips the tenant folder prefix and turns backslashes into slashes. With tenant root
            // C:\bk\t_sharepoint_com and C:\bk\t_sharepoint_com\sites\a\Docs, the result is
            // /sites/a/Docs. The caller must pass a full path under _tenantRoot.
            string rel = localDir.Substring(_tenantRoot.Length).Replace('\\', '/');
            return rel.StartsWith("/") ? rel : "/" + rel;
        }

        // ---- バックアップ時のメタデータ（作成者・編集者・作成日時・更新日時）を控える
        private static void PrepareAuthors(string localRoot)
        {
            // Maps and flags are rebuilt on every run. If no tenant folder is found above
            // localRoot, both maps stay empty and _sameSite stays false.
            _authors = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            _times = new Dictionary<string, DateTime[]>(StringComparer.OrdinalIgnoreCase);
            _sameSite = false;
            _tenantRoot = null;

            // テナントのフォルダ（パスの末尾が _sharepoint_com のフォルダ）を見つける
            for (DirectoryInfo p = new DirectoryInfo(localRoot); p != null; p = p.Parent)
            {
                if (p.Name.EndsWith(TENANT_DIR_SUFFIX, StringComparison.OrdinalIgnoreCase))
                {
                    _tenantRoot = p.FullName.TrimEnd('\\');
                    break;
                }
            }

            string origSR = OriginalSR(System.IO.Path.GetFullPath(localRoot).TrimEnd('\\'));

            if (origSR == null)
                return;


            // When the target site is the tenant root, the backup counts as the same site unless
            // its original path lies under /sites/, /teams/ or /personal/. Otherwise the original
            // path must start with the target site path plus a slash, so /sites/a/Docs matches
            // /sites/a but not /sites/ab.
            if (_siteSR == "" || _siteSR == "/")
                _sameSite = !origSR.StartsWith("/sites/", StringComparison.OrdinalIgnoreCase) && !origSR.StartsWith("/teams/", StringComparison.OrdinalIgnoreCase) && !origSR.StartsWith("/personal/", StringComparison.OrdinalIgnoreCase);
            else
                _sameSite = origSR.StartsWith(_siteSR + "/", StringComparison.OrdinalIgnoreCase);

            if (!_sameSite)
                return;   // 別サイトだとユーザー ID が想定できないので作成者等は入れない

            // 復元元のフォルダから上へたどって最初に見つかった定義ファイルを読む
            for (DirectoryInfo d = new DirectoryInfo(localRoot); d != null && d.FullName.Length > _tenantRoot.Length; d = d.Parent)
            {
                // Walks up from localRoot, but never to the tenant folder itself, and reads only
                // the first _lst_*.xml of the nearest folder that has one.
                FileInfo[] defs = d.GetFiles("_lst_*.xml");
                if (defs.Length == 0)
                    continue;

                try
                {
                    XmlReaderSettings rs = new XmlReaderSettings();
                    rs.IgnoreWhitespace = true;
                    using (XmlReader rd = XmlReader.Create(defs[0].FullName, rs))
                    {
                        string fileRef = null, author = null, editor = null, created = null, modified = null;
                        rd.MoveToContent();
                        while (!rd.EOF)
                        {
                            // The XML is read as a stream: each ListValue element at depth 1 opens
                            // a row, its depth-2 children supply the values, and its end tag
                            // commits the row.
                            if (rd.NodeType == XmlNodeType.Element && rd.Depth == 1 && rd.Name == "ListValue")
                            {
                                fileRef = author = editor = created = modified = null;
                            }
                            else if (rd.NodeType == XmlNodeType.EndElement && rd.Depth == 1 && rd.Name == "ListValue")
                            {
                                int a, e;
                                // An entry is stored only with a FileRef and a valid author ID.
                                // When the editor ID is missing or invalid, the author ID is used
                                // for both.
                                if (fileRef != null && TryUserId(author, out a))
                                    _authors[fileRef] = new int[] { a, TryUserId(editor, out e) ? e : a };

                                DateTime c, m;
                                // Times are stored only when both Created and Modified parse. A
                                // value without a zone designator is taken as UTC.
                                if (fileRef != null && DateTime.TryParse(created, CultureInfo.CurrentCulture, UTC_STYLES, out c) && DateTime.TryParse(modified, CultureInfo.CurrentCulture, UTC_STYLES, out m))
                                    _times[fileRef] = new DateTime[] { DateTime.SpecifyKind(c, DateTimeKind.Utc), DateTime.SpecifyKind(m, DateTimeKind.Utc) };
                            }
                            else if (rd.NodeType == XmlNodeType.Element && rd.Depth == 2 && (rd.Name == "FileRef" || rd.Name == "Author" || rd.Name == "Editor" || rd.Name == "Created" || rd.Name == "Modified"))
                            {
                                string n = rd.Name;
                                string v = rd.ReadElementContentAsString();
                                if (n == "FileRef") fileRef = v;
                                else if (n == "Author") author = v;
                                else if (n == "Editor") editor = v;
                                else if (n == "Created") created = v;
                                else modified = v;
                                // ReadElementContentAsString already moves the reader past the
                                // element, so the extra Read at the loop's end must be skipped.
                                continue;
                            }
                            rd.Read();
                        }
                    }
                    SPOther.DebugLog(0, "Restore authors: " + _authors.Count.ToString() + " from " + defs[0].FullName);
                }
                catch (Exception ex)
                {
                    SPOther.DebugLog(ex, "Restore authors: " + defs[0].FullName);
                }
                // The search stops after the first folder holding a definition, even when reading
                // it failed, so definitions higher up are never consulted.
                break;
            }
        }

        // ---- "ID;#ログオン名" からユーザー ID を取る
        private static bool TryUserId(string v, out int id)
        {
            id = 0;
            if (string.IsNullOrEmpty(v))
                return false;

            int p = v.IndexOf(";#");
            // For "12;#name" the part before ";#" is parsed, giving 12. A value without ";#" is
            // parsed whole. Zero, negative or non-numeric IDs return false.
            return int.TryParse(p > 0 ? v.Substring(0, p) : v, out id) && id > 0;
        }

        // ---- フォルダを走査してファイルを上書きアップロードする
        private static void RestoreDir(string localDir, string spFolderSR, bool top, bool isNew)
        {
            // サブフォルダ
            foreach (string subDir in Directory.GetDirectories(localDir))
            {
                string name = System.IO.Path.GetFileName(subDir);

                // _EOBState folders are skipped at every depth, whereas Attachments is skipped
                // only directly under the restore root.
                if (name == "_EOBState")
                    continue;

                if (top && name == "Attachments")
                {
                    Info(subDir + " - " + MultiCommon.CultureControl.GetResString("CLS_RST_SKIPATT"));
                    continue;
                }

                try
                {
                    bool subNew;
                    // isNew is passed down, so once a folder had to be created no server existence
                    // checks are made for anything beneath it.
                    string subSR = EnsureFolder(subDir, spFolderSR, name, isNew, out subNew);
                    RestoreDir(subDir, subSR, false, subNew);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to stop the whole walk. Any other failure is logged
                    // and counted for this folder only, and the loop goes on with its siblings and
                    // files.
                    throw;
                }
                catch (Exception exc)
                {
                    SPOther.WriteInfoText(exc.Message + " : " + subDir);
                    SPOther.WriteErrorDetail(exc, "Restore folder: " + subDir);
                    SPBMain.ErrCounter.Add(subDir);
                }
            }

            // ファイル
            foreach (string localPath in System.IO.Directory.GetFiles(localDir))
            {
                string localName = System.IO.Path.GetFileName(localPath);

                // エクスポート済みリストの定義・一覧データ（_def_*.xml・_lst_*.xml）はファイルではない
                if ((localName.StartsWith("_lst_", StringComparison.OrdinalIgnoreCase) || localName.StartsWith("_def_", StringComparison.OrdinalIgnoreCase)) && localName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    continue;
                // 一時ファイル $~^eobxmltmp^~$<名前>.<拡張子> はアップロードしない
                if (localName.StartsWith("$~^eobxmltmp^~$"))
                    continue;

                try
                {
                    RestoreFile(localPath, spFolderSR, isNew);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    // 1つの失敗で全体を中断しない
                    SPOther.WriteInfoText(exc.Message + " : " + localPath);
                    SPOther.WriteErrorDetail(exc, "Restore file: " + localPath);
                    SPBMain.ErrCounter.Add(localPath);
                }
            }
        }

        // ---- SharePoint 側のフォルダを必要なら作る
        private static string EnsureFolder(string localDir, string parentSR, string name, bool parentIsNew, out bool isNew)
        {
            ClientContext ctx = GlobalConnectValues.connectValues.SPClientContext;
            string sr = parentSR + "/" + name;
            isNew = false;

            // Existing folders are reused as they are, and their timestamps are left untouched.
            if (!parentIsNew && Exists(sr, true))
                return sr;

            isNew = true;
            RestoreCurrentItem = sr;
            Info("+ " + sr + (_dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
            _folders++;
            // In a dry run the folder is counted and reported, but not created, and its path is
            // still returned for the walk below.
            if (_dryRun)
                return sr;

            Folder created = null;
            // The folder is added with Overwrite false, and its list item is loaded in the same
            // request so its dates can be set afterwards.
            SPBMain.ExecuteQueryWithRetry(() =>
            {
                Folder parent = ctx.Web.GetFolderByServerRelativePath(ResourcePath.FromDecodedUrl(parentSR));
                FolderCollectionAddParameters fadd = new FolderCollectionAddParameters();
                fadd.Overwrite = false;
                created = parent.Folders.AddUsingPath(ResourcePath.FromDecodedUrl(name), fadd);

                // 同じサイトならバックアップ時の日時に戻す
                ctx.Load(created, x => x.ListItemAllFields);
            }, "Restore folder add: " + sr);

            try
            {
                ListItem item = created.ListItemAllFields;
                DateTime[] tm = null;
                // Same-site restores take the backed-up folder times from _times, keyed by the
                // original server-relative path. Otherwise, or when no entry exists, the local
                // folder's UTC times are used.
                string origSR = _sameSite ? OriginalSR(Path.GetFullPath(localDir).TrimEnd('\\')) : null;
                if (origSR != null && _times.TryGetValue(origSR, out tm))
                {
                    item["Created"] = tm[0];
                    item["Modified"] = tm[1];
                }
                else
                {
                    item["Created"] = Directory.GetCreationTimeUtc(localDir);
                    item["Modified"] = Directory.GetLastWriteTimeUtc(localDir);
                }
                SPBMain.ExecuteQueryWithRetry(() => { item.UpdateOverwriteVersion(); }, "Restore folder time: " + sr);
            }
            catch (Exception ex)
            {
                // A failure while setting times is only written to the debug log; the folder
                // itself remains created and counted.
                SPOther.DebugLog(ex, "Restore folder time: " + sr);
            }

            return sr;
        }

        // ---- SharePoint にフォルダまたはファイルがあるか
        private static bool Exists(string sr, bool folder)
        {
            ClientContext ctx = GlobalConnectValues.connectValues.SPClientContext;
            try
            {
                if (folder)
                {
                    Folder f = ctx.Web.GetFolderByServerRelativePath(ResourcePath.FromDecodedUrl(sr));
                    SPBMain.ExecuteQueryWithRetry(() => { ctx.Load(f, x => x.Exists); }, "Restore folder exists: " + sr);
                    return f.Exists;
                }
                else
                {
                    Microsoft.SharePoint.Client.File fi = ctx.Web.GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(sr));
                    SPBMain.ExecuteQueryWithRetry(() => { ctx.Load(fi, x => x.Exists); }, "Restore file exists: " + sr);
                    return fi.Exists;
                }
            }
            catch (ServerException ex)
            {
                // A ServerException with the FileNotFoundException type name or either of the two
                // listed server error codes is read as "not there". Any other server error
                // propagates to the caller.
                if (ex.ServerErrorTypeName == "System.IO.FileNotFoundException" || ex.ServerErrorCode == -2147024894 || ex.ServerErrorCode == -2130575338)
                    return false;
                throw;
            }
        }
        // ---- SharePoint にファイルがあるか（_existsCache で同じ実行内の問い合わせをまとめる）
        private static bool FileExists(string sr)
        {
            bool ret;
            // Answers are cached per server-relative path for the whole run, including both the
            // trial pass and the real pass.
            if (_existsCache.TryGetValue(sr, out ret))
                return ret;

            bool exists = Exists(sr, false);
            _existsCache[sr] = exists;
            return exists;
        }

        // ---- SharePoint 側のファイルの更新日時（無ければ DateTime.MinValue）
        private static DateTime GetFileModifiedTime(string sr)
        {
            try
            {
                ClientContext ctx = GlobalConnectValues.connectValues.SPClientContext;
                Microsoft.SharePoint.Client.File fi = ctx.Web.GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(sr));
                SPBMain.ExecuteQueryWithRetry(() => { ctx.Load(fi, x => x.Exists, x => x.TimeLastModified); }, "Restore file time: " + sr);
                // Also records existence, which RestoreFile reads right after this call in
                // OVERWRITE_NEWER mode.
                _existsCache[sr] = fi.Exists;
                return fi.Exists ? fi.TimeLastModified : DateTime.MinValue;
            }
            catch
            {
                // On any failure nothing is cached for existence, so RestoreFile treats the file
                // as absent and uploads it as new with Overwrite false.
                return DateTime.MinValue;
            }
        }

        // ---- 1 ローカルファイルをアップロードする
        private static void RestoreFile(string localPath, string spFolderSR, bool folderIsNew)
        {
            ClientContext ctx = GlobalConnectValues.connectValues.SPClientContext;
            string localName = System.IO.Path.GetFileName(localPath);
            string name = localName;
            bool overwrite = false;

            // In OVERWRITE_NEWER mode, existence comes from the modified-time lookup rather than
            // from FileExists. Files in a folder created during this run skip every check.
            if (!folderIsNew && _ifExists == "OVERWRITE_NEWER")
            {
                // 上書きの判定は SharePoint 側とローカル側の最終更新日時の比較による
                string sr0 = spFolderSR + "/" + name;
                DateTime spTime;
                if (!_spTimeCache.TryGetValue(sr0, out spTime))
                {
                    spTime = GetFileModifiedTime(sr0);
                    _spTimeCache[sr0] = spTime;
                }
                bool exists0;
                _existsCache.TryGetValue(sr0, out exists0);

                if (exists0)
                {
                    // Whole seconds of absolute difference are used, with fractions dropped. A gap
                    // of 1.9 seconds gives 1 and is skipped, while 2.0 seconds gives 2 and causes
                    // an overwrite.
                    long diff = Math.Abs((System.IO.File.GetLastWriteTimeUtc(localPath) - spTime).Ticks) / TimeSpan.TicksPerSecond;
                    if (diff <= 1)   // 差が 1 秒以内（秒未満は切り捨て）は同じ日時とみなす
                    {
                        Info(spFolderSR + "/" + name + " - " + MultiCommon.CultureControl.GetResString("CLS_RST_SKIPSAMETIME"));
                        _skipped++;
                        return;
                    }
                    // The overwrite happens whenever the times differ by more than that margin,
                    // whether the local copy is older or newer.
                    overwrite = true;
                    _overwrites++;
                    if (_overwriteList.Count < OVERWRITE_LIST_MAX)
                        _overwriteList.Add(spFolderSR + "/" + name);
                    Info("↑ " + spFolderSR + "/" + name + " [上書き: 日時が異なる]" + (_dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
                }
            }
            else if (!folderIsNew && FileExists(spFolderSR + "/" + name))
            {
                // Handles the other modes when the file already exists: SKIP leaves it in place,
                // OVERWRITE replaces it, and any other value uploads the file under a new numbered
                // name.
                if (_ifExists == "SKIP")
                {
                    Info(spFolderSR + "/" + name + " - " + MultiCommon.CultureControl.GetResString("CLS_RST_SKIPEXIST"));
                    _skipped++;
                    return;
                }
                else if (_ifExists == "OVERWRITE")
                {
                    overwrite = true;
                    _overwrites++;
                    if (_overwriteList.Count < OVERWRITE_LIST_MAX)
                        _overwriteList.Add(spFolderSR + "/" + name);
                    Info("↑ " + spFolderSR + "/" + name + " [上書き]" + (_dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
                }
                else
                {
                    // The rename case is counted once per file, no matter how many candidate names
                    // have to be tried.
                    _renames++;
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(localName);
                    string ext = System.IO.Path.GetExtension(localName);
                    for (int i = 1; ; i++)
                    {
                        // For report.docx, the candidates are report (1).docx, report (2).docx and
                        // so on. Giving up after 999 taken names raises an IOException, which
                        // RestoreDir logs as a file error.
                        name = string.Format("{0} ({1}){2}", baseName, i, ext);
                        if (!FileExists(spFolderSR + "/" + name))
                            break;
                        if (i >= 999)
                            throw new IOException("No free name: " + localName);
                    }
                    Info("↑ " + spFolderSR + "/" + name + " [別名: " + localName + " → " + name + "]" + (_dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
                }
            }

            string sr = spFolderSR + "/" + name;
            long size = new FileInfo(localPath).Length;
            RestoreCurrentItem = sr;

            // Only uploads that keep their original name and replace nothing count as new. Renamed
            // files are counted under _renames instead, but every upload counts toward _files.
            if (!overwrite && name == localName)
            {
                _newFiles++;
                Info("↑ " + sr + " [新規]" + (_dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
            }
            _files++;

            // A dry run stops after counting, so bytes stand for the planned upload volume.
            if (_dryRun)
            {
                _bytes += size;
                return;
            }

            Microsoft.SharePoint.Client.File uploaded = null;

            using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Files up to CHUNK_SIZE are sent in one request; larger files go through
                // UploadChunked's start, continue and finish sequence.
                if (size <= CHUNK_SIZE)
                {
                    SPBMain.ExecuteQueryWithRetry(() =>
                    {
                        fs.Position = 0;   // リトライのたびに先頭から送る
                        Folder f = ctx.Web.GetFolderByServerRelativePath(ResourcePath.FromDecodedUrl(spFolderSR));
                        FileCollectionAddParameters fadd = new FileCollectionAddParameters();
                        fadd.Overwrite = overwrite;
                        uploaded = f.Files.AddUsingPath(ResourcePath.FromDecodedUrl(name), fadd, fs);
                        ctx.Load(uploaded, u => u.ServerRelativeUrl);
                    }, "Restore upload: " + sr);
                }
                else
                {
                    uploaded = UploadChunked(ctx, fs, size, spFolderSR, name, overwrite, sr);
                }
            }

            _bytes += size;

            // 作成日時・更新日時をローカルのタイムスタンプで戻す（UTC のまま）
            ListItem item = uploaded.ListItemAllFields;
            // File dates always come from the local file's UTC timestamps, even on the same site,
            // whereas folders may take theirs from _times.
            item["Created"] = System.IO.File.GetCreationTimeUtc(localPath);
            item["Modified"] = System.IO.File.GetLastWriteTimeUtc(localPath);

            // 作成者・編集者も元と同じにする（別サイトの場合は変更なし）
            int[] who = null;
            // The lookup key is the original folder path plus the local file name, matching
            // FileRef values such as /sites/a/Docs/x/report.docx.
            string origSR = _sameSite ? OriginalSR(Path.GetDirectoryName(Path.GetFullPath(localPath))) + "/" + localName : null;
            if (origSR != null && _authors.TryGetValue(origSR, out who))
            {
                item["Author"] = new FieldUserValue { LookupId = who[0] };
                item["Editor"] = new FieldUserValue { LookupId = who[1] };
            }

            try
            {
                SPBMain.ExecuteQueryWithRetry(() => { item.UpdateOverwriteVersion(); }, "Restore metadata: " + sr);
            }
            catch (Exception ex)
            {
                // Without author or editor values, the failure propagates and RestoreDir logs it
                // as a file error, even though the content is already uploaded. With them, a
                // second update sends only the dates.
                if (who == null)
                    throw;   // ユーザー項目と無関係なら従来どおり

                // ユーザーを設定できなければ日時だけを戻す
                SPOther.DebugLog(ex, "Restore metadata with users: " + sr);
                ListItem item2 = ctx.Web.GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(sr)).ListItemAllFields;
                item2["Created"] = System.IO.File.GetCreationTimeUtc(localPath);
                item2["Modified"] = System.IO.File.GetLastWriteTimeUtc(localPath);
                SPBMain.ExecuteQueryWithRetry(() => { item2.UpdateOverwriteVersion(); }, "Restore metadata: " + sr);
            }
        }

        // ---- 復元先が一般リストなら返す。リストでなければ null（ライブラリ／無い／読めない）
        private static List TryGetGenericList(ClientContext ctx, string targetSR)
        {
            try
            {
                // Loads the base type, title, item count, root folder and field metadata that
                // RestoreListItems later relies on.
                List l = ctx.Web.GetList(targetSR);
                SPBMain.ExecuteQueryWithRetry(() => { ctx.Load(l, x => x.BaseType, x => x.Title, x => x.ItemCount, x => x.RootFolder.ServerRelativeUrl, x => x.Fields.Include(f => f.InternalName, f => f.ReadOnlyField, f => f.Hidden, f => f.TypeAsString, f => f.FieldTypeKind)); }, "Restore list: " + targetSR);
                if (l.BaseType != BaseType.GenericList)
                    return null;
                // A URL inside a list, such as one of its folders, still resolves to the list, so
                // only an exact match with the root folder counts as the list itself.
                if (!string.Equals(l.RootFolder.ServerRelativeUrl.TrimEnd('/'), targetSR, StringComparison.OrdinalIgnoreCase))
                    return null;   // リスト内のフォルダなど
                return l;
            }
            catch (ServerException)
            {
                // Only server errors mean "no list"; other exceptions propagate to ExecRestore.
                return null;   // List does not exist
            }
        }

        // ---- リスト定義 _def_*.xml を読む。無い・壊れている → null
        private static XmlDocument ReadListDef(string localRoot)
        {
            FileInfo[] defs = new System.IO.DirectoryInfo(localRoot).GetFiles("_def_*.xml");
            if (defs.Length == 0)
                return null;

            try
            {
                XmlDocument d = new XmlDocument();
                d.Load(defs[0].FullName);
                // Only the first _def_*.xml file is read, and it is accepted only when its root
                // element is named EOBListDef.
                if (d.DocumentElement == null || d.DocumentElement.Name != "EOBListDef")
                    return null;
                return d;
            }
            catch (Exception ex)
            {
                SPOther.WriteErrorDetail(ex, "Restore list def: " + defs[0].FullName);
                return null;
            }
        }

        /// <summary>
        /// Column types that DefColumns never recreates, compared without regard to letter case.
        /// </summary>
        private static readonly HashSet<string> SKIP_FIELD_TYPES = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Computed", "Counter", "Attachments", "ContentTypeId", "ModStat", "Guid", "File", "Lookup_Self" };

        // ---- リスト定義から作成する列だけを返す（システム列・計算列などは作らない）
        private static List<XmlElement> DefColumns(XmlDocument def)
        {
            List<XmlElement> cols = new List<XmlElement>();
            // A column is kept only when it is not inherited from the base type, not hidden or
            // read-only, has no SourceID under the shared schema namespace, is not of a skipped
            // type, and has a Name. Definition order is preserved.
            foreach (XmlNode node in def.DocumentElement.SelectNodes("Fields/Field"))
            {
                XmlElement f = (XmlElement)node;
                if (f.GetAttribute("FromBaseType").Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    continue;   // Title など標準列（作成済み）
                if (f.GetAttribute("Hidden").Equals("TRUE", StringComparison.OrdinalIgnoreCase) || f.GetAttribute("ReadOnly").Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    continue;   // 非表示・読み取り専用の列
                if (f.GetAttribute("SourceID").StartsWith("http://schemas.microsoft.com/sharepoint", StringComparison.OrdinalIgnoreCase))
                    continue;   // サイト共通のシステム列
                if (SKIP_FIELD_TYPES.Contains(f.GetAttribute("Type")))
                    continue;   // 作成できない型の列（Computed・Attachments・ファイル参照型など）
                if (string.IsNullOrEmpty(f.GetAttribute("Name")))
                    continue;
                cols.Add(f);
            }
            return cols;
        }

        // ---- リスト定義から リスト（＋列）を作る
        private static void CreateListFromDef(ClientContext ctx, string targetSR, XmlDocument def, List<XmlElement> cols)
        {
            XmlElement root = def.DocumentElement;

            ctx.Load(ctx.Web, w => w.ServerRelativeUrl);
            ctx.ExecuteQuery();
            string webSR = ctx.Web.ServerRelativeUrl.TrimEnd('/');

            // Derives the list URL relative to the web. With web /sites/a, the target
            // /sites/a/Lists/Tasks gives tail Lists/Tasks and title Tasks, and /sites/a/Notes
            // gives Notes. The web itself, deeper paths, or two parts not starting with Lists are
            // rejected.
            string tail = targetSR.Length > webSR.Length ? targetSR.Substring(webSR.Length).Trim('/') : "";
            string[] tails = tail.Split('/');
            if (tail == "" || tails.Length > 2 || (tails.Length == 2 && !tails[0].Equals("Lists", StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException(MultiCommon.CultureControl.GetResString("CLS_RST_ERR_LISTURL") + " : " + targetSR);

            string title = tails[tails.Length - 1];

            SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_CREATE"), targetSR));

            int baseTemplate;
            // A missing or non-numeric BaseTemplate falls back to the generic list template.
            if (!int.TryParse(root.GetAttribute("BaseTemplate"), out baseTemplate))
                baseTemplate = (int)ListTemplateType.GenericList;

            ListCreationInformation lci = new ListCreationInformation();
            lci.Title = title;
            lci.Url = tail;
            lci.TemplateType = baseTemplate;
            lci.Description = root.GetAttribute("Description");

            List tlist = ctx.Web.Lists.Add(lci);
            // Versioning is enabled only for exactly "TRUE", while attachments stay enabled unless
            // the value is exactly "FALSE".
            tlist.EnableVersioning = (root.GetAttribute("EnableVersioning") == "TRUE");
            tlist.EnableAttachments = (root.GetAttribute("EnableAttachments") != "FALSE");
            tlist.Update();
            ctx.ExecuteQuery();

            // Title 列の表示名を元に合わせる
            XmlElement ft = (XmlElement)root.SelectSingleNode("Fields/Field[@Name='Title']");
            if (ft != null && !string.IsNullOrEmpty(ft.GetAttribute("DisplayName")))
            {
                try
                {
                    Field tf = tlist.Fields.GetByInternalNameOrTitle("Title");
                    tf.Title = ft.GetAttribute("DisplayName");
                    tf.Update();
                    ctx.ExecuteQuery();
                }
                catch (Exception ex)
                {
                    SPOther.WriteErrorDetail(ex, "Restore list title field: " + targetSR);
                }
            }

            int created = 0;
            foreach (XmlElement f in cols)
            {
                XmlElement c = (XmlElement)f.CloneNode(true);
                // Works on a copy so the original element still supplies Name, DisplayName and
                // Type afterwards. These attributes are removed from the copy, then StaticName is
                // set again from Name.
                string[] removeAttrs = { "ID", "SourceID", "Version", "ColName", "RowOrdinal", "Customization", "StaticName" };
                foreach (string a in removeAttrs)
                    c.RemoveAttribute(a);
                c.SetAttribute("StaticName", f.GetAttribute("Name"));   // 元の内部名を静的名に入れる
                string displayName = f.GetAttribute("DisplayName");
                c.SetAttribute("DisplayName", f.GetAttribute("Name"));  // 内部名を元に合わせるため、作成時の表示名は元の内部名にする
                try
                {
                    // The column is added with the original internal name as its display name plus
                    // the internal-name hint, and only afterwards is it given its real display
                    // name.
                    Field fl = tlist.Fields.AddFieldAsXml(c.OuterXml, true, AddFieldOptions.AddToDefaultContentType | AddFieldOptions.AddFieldInternalNameHint);
                    fl.Title = displayName;
                    fl.Update();
                    ctx.Load(fl, x => x.InternalName);   // 内部名が元と変わる場合がある
                    ctx.ExecuteQuery();
                    // A differing internal name is only reported. Values are later matched by
                    // internal name, so data for such a column is not restored.
                    if (fl.InternalName != f.GetAttribute("Name"))
                        SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_FIELDNAME"), displayName, f.GetAttribute("Name"), fl.InternalName));
                    created++;
                }
                catch (Exception ex)
                {
                    // A column that cannot be created is reported and skipped. The summary then
                    // shows how many of the planned columns were actually created.
                    SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_FIELDSKIP"), displayName, f.GetAttribute("Type")) + " : " + ex.Message);
                    SPOther.WriteErrorDetail(ex, "Restore list field: " + f.OuterXml);
                }
            }
            SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_CREATED"), title, created, cols.Count));
        }

        // ---- リスト一覧 _lst_*.xml（ListValue 行）を読む
        private static List<Dictionary<string, string>> ReadListXml(string path)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();

            XmlReaderSettings rs = new XmlReaderSettings();
            rs.IgnoreWhitespace = true;
            using (XmlReader rd = XmlReader.Create(path, rs))
            {
                Dictionary<string, string> cur = null;
                rd.MoveToContent();
                while (!rd.EOF)
                {
                    // Each ListValue at depth 1 starts a new row; an empty element still adds a
                    // row with no values.
                    if (rd.NodeType == XmlNodeType.Element && rd.Depth == 1 && rd.Name == "ListValue")
                    {
                        cur = new Dictionary<string, string>(StringComparer.Ordinal);
                        rows.Add(cur);
                        if (rd.IsEmptyElement) { rd.Read(); continue; }
                    }
                    else if (rd.NodeType == XmlNodeType.Element && rd.Depth == 2 && cur != null)
                    {
                        string name = rd.Name;
                        // Each depth-2 child element becomes an entry keyed by its element name. A
                        // repeated name keeps the last value.
                        cur[name] = rd.ReadElementContentAsString();
                        continue;
                    }
                    rd.Read();
                }
            }
            return rows;
        }

        private static string[] Lines(string v)
        {
            // "A\r\nB\n\nC" gives A, B and C; empty lines are dropped.
            return v.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        // ---- "ID;#名前" からルックアップ値の ID を取る（ID が無ければ false）
        private static bool TryLookupId(string v, out int id)
        {
            id = 0;
            int sep = v.IndexOf(";#");
            // Parses the number before ";#", so "7;#Tokyo" gives 7. Callers only pass non-empty
            // strings here.
            return int.TryParse(sep > 0 ? v.Substring(0, sep) : v, out id) && id > 0;
        }

        // ---- 日付は既定の書式で解釈できない場合はインバリアントで解釈する（例 2021-07-21T12:20:46Z）
        private static bool TryDate(string v, out DateTime d)
        {
            // Tries the current culture first, then the invariant culture. A value with a zone
            // designator is converted to UTC, and one without is taken as UTC.
            if (DateTime.TryParse(v, CultureInfo.CurrentCulture, UTC_STYLES, out d) || DateTime.TryParse(v, CultureInfo.InvariantCulture, UTC_STYLES, out d))
            {
                d = DateTime.SpecifyKind(d, DateTimeKind.Utc);
                return true;
            }
            return false;
        }

        // ---- 値を列の型に合わせてサーバーオブジェクトにする（作れない場合は false）
        private static bool TryConvert(Field f, string v, out object value)
        {
            value = null;
            // Empty values and the _ERROR_ marker leave the field unset instead of clearing it.
            if (string.IsNullOrEmpty(v) || v == "_ERROR_")
                return false;

            switch (f.FieldTypeKind)
            {
                case FieldType.Text:
                case FieldType.Note:
                case FieldType.Choice:
                    value = v; return true;

                case FieldType.MultiChoice:
                    value = Lines(v); return true;

                case FieldType.Number:
                case FieldType.Currency:
                    double num;
                    // The current culture is tried first, then the invariant culture with any
                    // number style.
                    if (double.TryParse(v, out num) || double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out num)) { value = num; return true; }
                    return false;

                case FieldType.DateTime:
                    DateTime dt;
                    if (TryDate(v, out dt)) { value = dt; return true; }
                    return false;

                case FieldType.Boolean:
                    bool bl;
                    if (bool.TryParse(v, out bl)) { value = bl; return true; }
                    // Accepts True and False in any letter case, and also 1 and 0.
                    if (v == "1" || v == "0") { value = (v == "1"); return true; }
                    return false;

                case FieldType.URL:
                    // 値を URL と説明の両方に入れる
                    value = new FieldUrlValue { Url = v, Description = v };
                    return true;

                case FieldType.Lookup:
                case FieldType.User:
                    if (!_sameSite)
                        return false;   // 別サイトだとユーザー／値の ID が想定できない

                    bool isUser = (f.FieldTypeKind == FieldType.User);

                    string[] lines = Lines(v);

                    // 複数値はマルチルックアップ列（Lookup は FieldLookupValue 配列、人物・グループは FieldUserValue 配列）
                    if (lines.Length > 1 || f.TypeAsString.EndsWith("Multi"))
                    {
                        List<FieldLookupValue> vals = new List<FieldLookupValue>();
                        foreach (string line in lines)
                        {
                            int lid;
                            if (TryLookupId(line, out lid))
                                vals.Add(isUser ? (FieldLookupValue)new FieldUserValue { LookupId = lid } : new FieldLookupValue { LookupId = lid });
                        }
                        if (vals.Count == 0)
                            return false;
                        // User columns need FieldUserValue[] rather than FieldLookupValue[], hence
                        // the cast of each element.
                        value = isUser ? (object)vals.ConvertAll(x => (FieldUserValue)x).ToArray() : (object)vals.ToArray();
                        return true;
                    }

                    // 1値（"ID;#表示名"）
                    int lookupId;
                    if (!TryLookupId(v, out lookupId))
                        return false;
                    // A single "ID;#display" value becomes one lookup or user value carrying only
                    // the ID.
                    value = isUser ? (FieldLookupValue)new FieldUserValue { LookupId = lookupId } : new FieldLookupValue { LookupId = lookupId };
                    return true;

                default:
                    return false;
            }
        }

        // ---- リストのアイテムを復元する（_lst_*.xml を読み、項目値で追加する。添付は追加アップロードする）
        private static bool RestoreListItems(string localRoot, List tlist)
        {
            ClientContext ctx = GlobalConnectValues.connectValues.SPClientContext;

            FileInfo[] listDef = new System.IO.DirectoryInfo(localRoot).GetFiles("_lst_*.xml");
            if (listDef.Length == 0)
                throw new FileNotFoundException(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_NOXML") + " : " + localRoot);

            List<Dictionary<string, string>> rows = ReadListXml(listDef[0].FullName);

            // 復元先の書き込める列
            Dictionary<string, Field> writable = new Dictionary<string, Field>(StringComparer.Ordinal);
            foreach (Field f in tlist.Fields)
            {
                // Only visible, writable, non-system columns of the types handled by TryConvert
                // can receive values. Created, Modified, Author and Editor are set separately by
                // SetUserAndDates.
                if (f.ReadOnlyField || f.Hidden || SYSTEM_FIELDS.Contains(f.InternalName))
                    continue;
                if (f.FieldTypeKind != FieldType.Text && f.FieldTypeKind != FieldType.Note && f.FieldTypeKind != FieldType.Choice && f.FieldTypeKind != FieldType.MultiChoice && f.FieldTypeKind != FieldType.Number && f.FieldTypeKind != FieldType.Currency && f.FieldTypeKind != FieldType.DateTime && f.FieldTypeKind != FieldType.Boolean && f.FieldTypeKind != FieldType.URL && f.FieldTypeKind != FieldType.Lookup && f.FieldTypeKind != FieldType.User)
                    continue;
                writable[f.InternalName] = f;
            }

            List<string> used = new List<string>();
            // Column names are taken from the first row only, so a value appearing only in later
            // rows is not restored.
            if (rows.Count > 0)
                foreach (string name in writable.Keys)
                    if (rows[0].ContainsKey(name))
                        used.Add(name);

            // Rows with FSObjType "1" are folders and are not recreated as items.
            List<Dictionary<string, string>> items = rows.FindAll(r => !r.ContainsKey("FSObjType") || r["FSObjType"] != "1");
            int sysSkip = rows.Count - items.Count;   // フォルダ行（項目として作らない）の数

            SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_START"), tlist.Title, items.Count, used.Count) + (_dryRun ? " " + MultiCommon.CultureControl.GetResString("CLS_RST_DRYRUN") : ""));
            SPOther.WriteInfoText(" - " + string.Join(", ", used));
            // Existing items are left as they are; restored rows are added as new items next to
            // them.
            if (tlist.ItemCount > 0)
                SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_NOTEMPTY"), tlist.ItemCount));

            string attRoot = Path.Combine(localRoot, "Attachments");

            // 添付の数を数える
            int planAtts = 0;
            foreach (Dictionary<string, string> r0 in items)
            {
                string id0;
                // Attachments are expected under Attachments\<ID>, where ID is the row's original
                // item ID.
                if (r0.TryGetValue("ID", out id0) && Directory.Exists(Path.Combine(attRoot, id0)))
                    planAtts += Directory.GetFiles(Path.Combine(attRoot, id0)).Length;
            }

            // 試行：書き込まずに計画だけを示して終了する
            if (_dryRun)
            {
                // A dry run reports the plan and returns without asking and without writing; the
                // error count is fixed at 0.
                SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_SUMMARY"), items.Count, planAtts, sysSkip, 0));
                return true;
            }

            if (!_yes)
            {
                SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_PLAN_LIST"), tlist.Title, items.Count, planAtts, tlist.ItemCount));
                if (!Confirm())
                    return false;   // キャンセル
            }

            // 作成者・編集者は実在する ID だけを書く（事前に確かめる）
            HashSet<int> validUsers = _sameSite ? ValidUserIds(ctx, items) : new HashSet<int>();

            // Counters are shared across the parallel workers and are only changed through
            // Interlocked calls.
            int done = 0, atts = 0, errors = 0;
            // LIST_BATCH 件ずつに分ける
            List<List<Dictionary<string, string>>> batches = new List<List<Dictionary<string, string>>>();
            // Items are cut into groups of LIST_BATCH; for example, 250 items give batches of 100,
            // 100 and 50.
            for (int i = 0; i < items.Count; i += LIST_BATCH)
                batches.Add(items.GetRange(i, Math.Min(LIST_BATCH, items.Count - i)));

            // Parallel.ForEach でバッチを並列に送る（スレッドごとに ClientContext を作る）
            int degree = Math.Max(1, GlobalConnectValues.connectValues.ParallelDegree);
            string siteUrl = GlobalConnectValues.connectValues.SPClientContextSite;
            string listSR = tlist.RootFolder.ServerRelativeUrl;
            object logLock = new object();   // ログとエラー一覧の更新を排他する
            int nextLog = 500;
            // Batches run at the configured degree of parallelism, which is at least 1, and stop
            // when SPBMain.cToken is cancelled.
            Parallel.ForEach(batches, new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = SPBMain.cToken.Token },
                () =>
                {
                    // Each worker gets its own ClientContext for the same site, because a single
                    // context's request queue cannot be shared across threads. Each context is
                    // disposed when its worker finishes.
                    ClientContext sctx = GlobalConnectValues.connectValues.AuthManager.GetContext(siteUrl);
                    sctx.RequestTimeout = 1800 * 1000;   // 30 分
                    List slist = sctx.Web.GetList(listSR);
                    // エラー一覧に書くリスト名を先に読み込んでおく
                    sctx.Load(slist, x => x.Title);
                    sctx.ExecuteQuery();
                    return Tuple.Create(sctx, slist);
                },
                (batch, state, local) =>
                {
                    int batchAtts, batchErrs;
                    RestoreListBatch(local.Item1, local.Item2, batch, used, writable, attRoot, validUsers, logLock, out batchAtts, out batchErrs);

                    // done counts rows handled, including failed ones, so _files is the number
                    // handled minus the rows in failed batches.
                    int soFar = Interlocked.Add(ref done, batch.Count);
                    Interlocked.Add(ref atts, batchAtts);
                    Interlocked.Add(ref errors, batchErrs);
                    _files = soFar - errors;

                    RestoreCurrentItem = string.Format("{0}/{1} items", soFar, items.Count);
                    lock (logLock)
                    {
                        // Progress is logged at every 500 rows and on completion. When 600 rows
                        // are finished and nextLog is 500, one line is written and nextLog moves
                        // to 1000.
                        if (soFar >= nextLog || soFar == items.Count)
                        {
                            SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_PROGRESS"), soFar, items.Count));
                            while (nextLog <= soFar)
                                nextLog += 500;
                        }
                    }
                    return local;
                },
                local => { local.Item1.Dispose(); });

            // The final count is set again after all workers have finished, so the value is
            // settled once the parallel phase completes.
            _files = done - errors;
            SPOther.WriteInfoText(string.Format(MultiCommon.CultureControl.GetResString("CLS_RST_LIST_SUMMARY"), done - errors, atts, sysSkip, errors));
            return true;
        }

        // ---- 行が参照している作成者／編集者のうち、このサイトに実在する ID だけを調べる
        private static HashSet<int> ValidUserIds(ClientContext ctx, List<Dictionary<string, string>> rows)
        {
            // Collects distinct author and editor IDs so each user is checked only once, however
            // many rows refer to them.
            HashSet<int> want = new HashSet<int>();
            foreach (Dictionary<string, string> r in rows)
            {
                string v;
                int id;
                if (r.TryGetValue("Author", out v) && TryUserId(v, out id)) want.Add(id);
                if (r.TryGetValue("Editor", out v) && TryUserId(v, out id)) want.Add(id);
            }

            HashSet<int> valid = new HashSet<int>();
            foreach (int id in want)
            {
                try
                {
                    // One request per ID. A server error leaves the user out, while other
                    // exceptions propagate to ExecRestore.
                    User u = ctx.Web.SiteUsers.GetById(id);
                    ctx.Load(u, x => x.Id);
                    ctx.ExecuteQuery();
                    valid.Add(id);
                }
                catch (ServerException)
                {
                    // このサイトにはいないユーザー（作成者等は付けない）
                    SPOther.DebugLog(0, "Restore list: user ID " + id.ToString() + " is not in the site (author/editor not restored)");
                }
            }
            return valid;
        }

        // ---- 作成日時・更新日時・作成者・編集者を項目値に入れる（UpdateOverwriteVersion で戻す）
        private static void SetUserAndDates(ListItem it, Dictionary<string, string> row, HashSet<int> validUsers)
        {
            string v; DateTime d; int id;
            // Only values that parse, and users that exist on this site, are queued on the item.
            // The caller's Update or UpdateOverwriteVersion sends them.
            if (row.TryGetValue("Created", out v) && TryDate(v, out d)) it["Created"] = d;
            if (row.TryGetValue("Modified", out v) && TryDate(v, out d)) it["Modified"] = d;
            if (row.TryGetValue("Author", out v) && TryUserId(v, out id) && validUsers.Contains(id)) it["Author"] = new FieldUserValue { LookupId = id };
            if (row.TryGetValue("Editor", out v) && TryUserId(v, out id) && validUsers.Contains(id)) it["Editor"] = new FieldUserValue { LookupId = id };
        }

        // ---- 1 バッチの項目をまとめて追加し、添付を付ける
        private static void RestoreListBatch(ClientContext ctx, List list, List<Dictionary<string, string>> batch, List<string> used, Dictionary<string, Field> writable, string attRoot, HashSet<int> validUsers, object logLock, out int attCount, out int errCount)
        {
            attCount = 0;
            errCount = 0;

            // Parallel arrays indexed like batch hold the created item and its attachment folder,
            // which is null when the row has no attachments.
            ListItem[] created = new ListItem[batch.Count];
            string[] attDir = new string[batch.Count];

            try
            {
                for (int i = 0; i < batch.Count; i++)
                {
                    string localId;
                    if (batch[i].TryGetValue("ID", out localId))
                    {
                        string dir = Path.Combine(attRoot, localId);
                        // A folder counts only when it holds at least one file, so rows with empty
                        // folders get their users and dates set in the first request.
                        if (Directory.Exists(dir) && Directory.GetFiles(dir).Length > 0)
                            attDir[i] = dir;
                    }

                    ListItem it = list.AddItem(new ListItemCreationInformation());
                    foreach (string name in used)
                    {
                        string v;
                        object value;
                        // Columns missing from the row or whose value cannot be converted are left
                        // at their defaults.
                        if (!batch[i].TryGetValue(name, out v) || !TryConvert(writable[name], v, out value)) continue;
                        it[name] = value;
                    }

                    // 添付付きの行は添付のあとで作成者・日時を戻す
                    if (attDir[i] == null)
                        SetUserAndDates(it, batch[i], validUsers);

                    it.Update();
                    ctx.Load(it, x => x.Id);
                    created[i] = it;
                }
                // The whole batch is added in one request, so a single bad row fails the entire
                // batch.
                ctx.ExecuteQuery();
            }
            catch (Exception ex)
            {
                // バッチ全体を失敗として数えて、次へ進む
                errCount = batch.Count;

                // The failed batch is reported by the first and last original IDs; rows without an
                // ID show a question mark.
                string idFirst = batch[0].ContainsKey("ID") ? batch[0]["ID"] : "?";
                string idLast = batch[batch.Count - 1].ContainsKey("ID") ? batch[batch.Count - 1]["ID"] : "?";
                SPOther.WriteInfoText(ex.Message + " : ID " + idFirst + "-" + idLast);
                SPOther.WriteErrorDetail(ex, "Restore list items: ID " + idFirst + "-" + idLast);
                lock (logLock) { SPBMain.ErrCounter.Add(list.Title + " ID " + idFirst + "-" + idLast); }
                return;
            }

            bool sent = false;

            for (int i = 0; i < batch.Count; i++)
            {
                string localId;
                if (batch[i].TryGetValue("ID", out localId))
                    SPOther.DebugLog(0, "Restore list item ID: " + localId + " -> " + created[i].Id.ToString());

                if (attDir[i] != null)
                {
                    foreach (string name in Directory.GetFiles(attDir[i]))
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                AttachmentCreationInformation aci = new AttachmentCreationInformation();
                                aci.FileName = Path.GetFileName(name);
                                aci.ContentStream = fs;
                                created[i].AttachmentFiles.Add(aci);
                                // Each attachment is sent on its own. A failure is logged and
                                // recorded, but does not count toward errCount and does not stop
                                // the row's other attachments.
                                ctx.ExecuteQuery();
                            }
                            attCount++;
                        }
                        catch (Exception ex)
                        {
                            SPOther.WriteInfoText(ex.Message + " : " + name);
                            SPOther.WriteErrorDetail(ex, "Restore attachment: " + name);
                            lock (logLock) { SPBMain.ErrCounter.Add(name); }
                        }
                    }

                    // 添付のあとで作成者・日時を戻す
                    SetUserAndDates(created[i], batch[i], validUsers);
                    // Users and dates for rows with attachments are only queued here, after their
                    // attachments, so they are the item's last change.
                    created[i].UpdateOverwriteVersion();
                    sent = true;
                }
            }

            // 添付付きの行の作成者・日時をまとめて送る
            if (sent)
            {
                try
                {
                    // A failure here affects only these system fields: the items and attachments
                    // already exist, and the rows are not counted as failed.
                    ctx.ExecuteQuery();
                }
                catch (Exception ex)
                {
                    SPOther.WriteErrorDetail(ex, "Restore list system fields");
                    lock (logLock) { SPBMain.ErrCounter.Add(list.Title + " system fields"); }
                }
            }
        }

        // ---- 8 MB ごとに分けて書き込む（StartUpload → ContinueUpload → ... → FinishUpload）
        private static Microsoft.SharePoint.Client.File UploadChunked(ClientContext ctx, FileStream fs, long size, string spFolderSR, string name, bool overwrite, string sr)
        {
            // A single upload ID ties together the StartUpload, ContinueUpload and FinishUpload
            // calls for this file.
            Guid uploadId = Guid.NewGuid();
            Microsoft.SharePoint.Client.File file = null;

            // 空のファイルを作ってからチャンクで書き込む
            SPBMain.ExecuteQueryWithRetry(() =>
            {
                Folder f = ctx.Web.GetFolderByServerRelativePath(ResourcePath.FromDecodedUrl(spFolderSR));
                FileCollectionAddParameters fadd = new FileCollectionAddParameters();
                fadd.Overwrite = overwrite;
                // An empty file is created first, honouring Overwrite, so the chunk calls below
                // have a file to address by path.
                file = f.Files.AddUsingPath(ResourcePath.FromDecodedUrl(name), fadd, new MemoryStream());
            }, "Restore upload (create): " + sr);

            byte[] buffer = new byte[CHUNK_SIZE];
            long offset = 0;
            bool first = true;

            fs.Position = 0;

            while (true)
            {
                int read = 0;
                int n;
                // Reads until the buffer is full or the stream ends, so every chunk except the
                // last is exactly CHUNK_SIZE bytes.
                while (read < buffer.Length && (n = fs.Read(buffer, read, buffer.Length - read)) > 0)
                    read += n;

                // For a 20 MB file the chunks are 8, 8 and 4 MB, sent as a start at 0, a continue
                // at 8 MB, and a finish at 16 MB.
                bool last = (offset + read >= size);
                long at = offset;
                // The chunk is copied into its own array, so a retry resends the same bytes even
                // though the buffer is reused for the next read.
                byte[] chunk = new byte[read];
                Buffer.BlockCopy(buffer, 0, chunk, 0, read);

                // チャンクの送信はリトライする（同じ位置から送り直す）
                SPBMain.ExecuteQueryWithRetry(() =>
                {
                    Microsoft.SharePoint.Client.File f = ctx.Web.GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(sr));
                    MemoryStream chunkStream = new MemoryStream(chunk);

                    // A file that fits in one chunk is started and then finished at its own length
                    // with an empty stream.
                    if (first && last)
                    {
                        f.StartUpload(uploadId, chunkStream);
                        f.FinishUpload(uploadId, chunk.Length, new MemoryStream());
                    }
                    else if (first)
                    {
                        f.StartUpload(uploadId, chunkStream);
                    }
                    else if (last)
                    {
                        // Each continue or finish call passes the byte offset where its chunk
                        // begins.
                        f.FinishUpload(uploadId, at, chunkStream);
                    }
                    else
                    {
                        f.ContinueUpload(uploadId, at, chunkStream);
                    }
                }, "Restore upload (chunk " + at + "): " + sr);

                offset += read;
                first = false;

                if (last)
                    break;
            }

            // アップロード結果のファイル（作成日時・更新日時を書くため解決し直す）
            Microsoft.SharePoint.Client.File done = null;
            SPBMain.ExecuteQueryWithRetry(() =>
            {
                // The file is fetched again by path after the upload, so the caller can reach its
                // list item and set dates and users.
                done = ctx.Web.GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(sr));
                ctx.Load(done, d => d.ServerRelativeUrl);
            }, "Restore upload (done): " + sr);

            return done;
        }

        // 実行中の状態
        private static string _siteSR;                                  // 復元先のサイトコレクションの URL（サーバー相対）
        private static string _tenantRoot;                              // バックアップ時のテナントのフォルダ（…_sharepoint_com）
        private static Dictionary<string, int[]> _authors;              // 元の作成者／編集者（ユーザー ID）
        private static Dictionary<string, DateTime[]> _times;           // 元の作成日時／更新日時（UTC）
        private static bool _sameSite;                                  // 元と同じサイト（＝作成者等を元に戻せる）
        /// <summary>
        /// When set, nothing is written to the server; also switched on temporarily for the trial
        /// pass.
        /// </summary>
        private static bool _dryRun = false;

        // 上書きされるファイルの一覧（上書き計画で表示。件数は OVERWRITE_LIST_MAX まで）
        private static List<string> _overwriteList = new List<string>();
        /// <summary>
        /// The plan lists at most this many overwritten paths; the rest are shown only as a count.
        /// </summary>
        private const int OVERWRITE_LIST_MAX = 20;

        /// <summary>
        /// OVERWRITE_NEWER compares modified times, SKIP keeps existing files, OVERWRITE replaces
        /// them, and any other value uploads under a numbered new name.
        /// </summary>
        private static string _ifExists;
        /// <summary>
        /// Set by the yes argument, and forced to true after the list-creation confirmation so
        /// RestoreListItems does not ask again.
        /// </summary>
        private static bool _yes = false;           // 確認済み。確認しない
        private static bool _quiet = false;          // 試行計画のとき、Info のログを出さない

        // 更新日時／存在確認のネットワーク呼び出しを減らすキャッシュ
        private static Dictionary<string, DateTime> _spTimeCache = new Dictionary<string, DateTime>();
        /// <summary>
        /// Both are keyed by the exact server-relative path and are cleared only by
        /// ClearSpTimeCache at the start of a run.
        /// </summary>
        private static Dictionary<string, bool> _existsCache = new Dictionary<string, bool>();

        // 実行の集計（新規・上書き・別名）
        private static int _newFiles = 0;
        /// <summary>
        /// Reported in the plan before confirmation and exposed through the Restore*Count
        /// properties.
        /// </summary>
        private static int _overwrites = 0;
        private static int _renames = 0;

        // リストの復元で SharePoint が自動で作る・対象外とする項目（作成日時等は値で戻す）
        private static readonly HashSet<string> SYSTEM_FIELDS = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Created", "Modified", "Author", "Editor", "ContentType", "Attachments" };
        /// <summary>
        /// Rows sent per request in RestoreListBatch; a failure in one request counts all of its
        /// rows as errors.
        /// </summary>
        private const int LIST_BATCH = 100;   // 1 回の送信でまとめる項目数

        /// <summary>
        /// When set, Confirm calls this instead of reading the console, and its result decides
        /// whether the restore proceeds.
        /// </summary>
        public static Func<bool> ConfirmHandler;   // GUI の実行では UI の確認（CLI はコンソール）
    }
}
