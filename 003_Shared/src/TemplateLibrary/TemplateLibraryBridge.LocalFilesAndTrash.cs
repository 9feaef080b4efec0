/*
 * Connects page-side calls to local disk files, the system clipboard and the shell, and to the
 * cloud trash, folder, membership and quick-access endpoints. Each result comes back as a JSON
 * string built with the shared serializer. Local entries come from LocalFileRecordStore and
 * InsertRecordStore, and GetLocalFiles re-checks them against the disk on each call. Rename
 * updates both stores, and only after the disk move succeeds. Cloud calls go through TemplateApi,
 * and their raw replies are turned into payloads by WrapOpResult, BuildFilesPageJson or
 * BuildShortAccessJson. Public methods wrap their work in try/catch, log failures and report them
 * in the payload instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace SyraBex.Shared.TemplateLibrary
{
    public partial class TemplateLibraryBridge
    {
        // ===== 本地文件 =====
        // 本地编辑记录列表；每条实时检测文件状态，只返回仍存在的文件
        public System.Threading.Tasks.Task<string> GetLocalFiles()
        {
            // Runs on a thread-pool thread, so the per-record File.Exists and directory probes do
            // not hold up the caller. The task result is the serialized { items } object.
            return System.Threading.Tasks.Task.Run(() =>
            {
                var items = new List<object>();
                // An exception while reading or walking the records ends the loop early, and the
                // items gathered so far are still returned.
                try
                {
                    foreach (var rec in LocalFileRecordStore.ReadAll(WebViewHostBase.CurrentUserId))
                    {
                        string path = Str(rec, "path");
                        // Records without a path are dropped before any disk access.
                        if (string.IsNullOrEmpty(path)) continue;
                        string status = "ok";
                        string modifiedAt = "";
                        double modifiedTs = 0;
                        try
                        {
                            // Only an existing file keeps status "ok". For any other file the
                            // timestamps stay "" and 0, but such records are filtered out below
                            // anyway.
                            if (File.Exists(path))
                            {
                                DateTime mt = File.GetLastWriteTimeUtc(path);
                                modifiedAt = mt.ToString("o");
                                // Gives seconds since the Unix epoch as a double, sent alongside
                                // the ISO string in modifiedAt. A write time one hour after the
                                // epoch gives 3600.
                                modifiedTs = (mt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            }
                            else
                            {
                                string dir = Path.GetDirectoryName(path);
                                // Separates a file removed from a folder that still exists
                                // ("deleted") from a path whose folder is gone ("unreachable").
                                // The catch below also maps probe exceptions to "unreachable".
                                status = (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) ? "deleted" : "unreachable";
                            }
                        }
                        catch { status = "unreachable"; }

                        // 文件已删除、在打开目录里没有了，记录不该再出现
                        if (status != "ok") continue;
                        // 列表不展示临时路径
                        if (IsTempPath(path)) continue;

                        // Kind is resolved in three steps: the stored kind, then
                        // LocalFileRecordStore.KindOfPath, then the file-format check in
                        // RecentKindOfLocalFile. An empty result also leaves kindName as "".
                        string kind = Str(rec, "kind");
                        if (string.IsNullOrEmpty(kind)) kind = LocalFileRecordStore.KindOfPath(path);
                        // 旧记录无 kind 且文件仍存在：按格式还原类型，免重新载入
                        if (string.IsNullOrEmpty(kind) && status == "ok") kind = RecentKindOfLocalFile(path);
                        // Every returned item therefore has status "ok". lastOpenTs is 0 when
                        // lastOpenAt is missing or cannot be parsed.
                        items.Add(new Dictionary<string, object>
                        {
                            { "path", path },
                            { "name", Str(rec, "name") },
                            { "kind", kind },
                            { "kindName", KindNameOf(kind) },
                            { "modifiedAt", modifiedAt },
                            { "modifiedTs", modifiedTs },
                            { "lastOpenAt", Str(rec, "lastOpenAt") },
                            { "lastOpenTs", IsoToUnixTs(Str(rec, "lastOpenAt")) },
                            { "status", status }
                        });
                    }
                }
                catch (Exception ex) { Log("GetLocalFiles 异常: " + ex.GetType().Name + " | " + ex.Message); }
                Log("GetLocalFiles 条数=" + items.Count);
                return _js.Serialize(new Dictionary<string, object> { { "items", items } });
            });
        }

        // 未登录客户端态拦截本地编辑（OpenLocalDiagram / OpenLocalFileDialog 共用）：
        // 弹登录框、用户未登录完成不允许编辑。返回 true=已拦截（调用方前置条件不满足直接 return）
        private bool BlockLocalEntryIfLoggedOut(string scene)
        {
            // Outside client mode this check never blocks.
            if (!_clientMode) return false;
            // A non-empty LoginUserName counts as logged in.
            if (!string.IsNullOrEmpty(_host.LoginUserName)) return false;
            Log("未登录拦截页面侧本地编辑入口: " + scene);
            // If the login window fails to open, that is only logged, and the entry is still
            // reported as blocked.
            try { _host.OpenModalUrl(Config.LoginUrl, null); }
            catch (Exception ex) { Log("弹登录窗失败: " + ex.Message); }
            return true;
        }

        // 双击列表项：按该记录自身 path 打开对应类型的本地编辑器
        public string OpenLocalDiagram(string path)
        {
            // An empty path fails before the login check, so no login window appears for it.
            if (string.IsNullOrEmpty(path)) return _js.Serialize(new Dictionary<string, object> { { "ok", false } });
            // The loginRequired flag lets the page tell a login block apart from a failed open.
            if (BlockLocalEntryIfLoggedOut("OpenLocalDiagram " + path))
                return _js.Serialize(new Dictionary<string, object> { { "ok", false }, { "loginRequired", true } });
            try
            {
                // ok mirrors the bool returned by OfflineEditorHost.Show.
                bool opened = SyraBex.Shared.Offline.OfflineEditorHost.Show(path, keepOpenPanel: false);
                return _js.Serialize(new Dictionary<string, object> { { "ok", opened } });
            }
            catch (Exception ex) { Log("OpenLocalDiagram 失败: " + ex.Message); return _js.Serialize(new Dictionary<string, object> { { "ok", false } }); }
        }

        // 页面侧"打开"按钮：本地文件对话框
        public void OpenLocalFileDialog()
        {
            Log("OpenLocalFileDialog");
            if (BlockLocalEntryIfLoggedOut("OpenLocalFileDialog")) return;
            // Called with a null path, unlike OpenLocalDiagram, which passes the record's own
            // path.
            try { SyraBex.Shared.Offline.OfflineEditorHost.Show(null, keepOpenPanel: false); }
            catch (Exception ex) { Log("OpenLocalFileDialog 失败: " + ex.Message); }
        }

        // 移除本地编辑记录
        public bool RemoveLocalFileRecord(string path)
        {
            // Store exceptions turn into false, so the page cannot tell a failure from the store's
            // own false result.
            try { return LocalFileRecordStore.Remove(path); }
            catch (Exception ex) { Log("RemoveLocalFileRecord 失败: " + ex.Message); return false; }
        }

        // 重定位本地编辑记录
        public bool RelinkLocalFileRecord(string oldPath, string newPath)
        {
            // Updates only LocalFileRecordStore. RelinkLocalFile below updates only
            // InsertRecordStore, and RenameLocalFile updates both.
            try { return LocalFileRecordStore.Relink(oldPath, newPath); }
            catch (Exception ex) { Log("RelinkLocalFileRecord 失败: " + ex.Message); return false; }
        }

        // 重命名：改磁盘文件名并关联改记录；只允许改名，不允许改后缀。
        // 返回 JSON { ok, msg, path, name }
        public string RenameLocalFile(string path, string newName)
        {
            Log("RenameLocalFile path=" + path + " newName=" + newName);
            try
            {
                // Requires a rooted, non-blank path to an existing file (see IsLocalFilePath).
                if (!IsLocalFilePath(path)) return FailMsg("文件不存在或已被移动");
                // Surrounding spaces are removed before validation, so "  plan  " becomes "plan".
                string n = (newName ?? "").Trim();
                if (n.Length == 0) return FailMsg("请输入文件名");
                // Path separators are rejected, so the new name cannot move the file into another
                // folder.
                if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || n.IndexOf('\\') >= 0 || n.IndexOf('/') >= 0)
                    return FailMsg("文件名不能包含 \\ / : * ? \" < > | 等字符");
                // The original extension is appended whenever the typed one differs, ignoring
                // case. For "notes.txt", "report" becomes "report.txt" and "report.md" becomes
                // "report.md.txt", while "report.TXT" is kept as typed.
                if (!string.Equals(Path.GetExtension(n), Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)) n += Path.GetExtension(path); // 后缀与原后缀不同时补回原后缀，防误改后缀
                // The target always stays in the file's own folder.
                string target = Path.Combine(Path.GetDirectoryName(path) ?? "", n);
                // A name equal to the current one, compared without case, returns success without
                // touching the disk. So "NOTES.txt" typed for "notes.txt" leaves the file as it
                // is.
                if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase))
                    return _js.Serialize(new Dictionary<string, object> { { "ok", true }, { "msg", "" }, { "path", path }, { "name", Path.GetFileName(path) } });
                // Checked before File.Move, which would otherwise throw on an existing target.
                if (File.Exists(target)) return FailMsg("该文件夹下已存在同名文件");
                // The disk move comes first. If it throws, neither record store is relinked and
                // OpError reports the failure.
                File.Move(path, target);
                // 记录关联到新路径
                LocalFileRecordStore.Relink(path, target);
                // 插入记录也同步改名
                InsertRecordStore.Relink(path, target);
                Log("RenameLocalFile 成功 -> " + target);
                // path and name carry the new values so the page can update its row.
                return _js.Serialize(new Dictionary<string, object> { { "ok", true }, { "msg", "" }, { "path", target }, { "name", n } });
            }
            catch (Exception ex) { return OpError("重命名", ex); }
        }

        // 复制：把本地文件写进剪贴板（不开文件夹窗口），粘贴由用户自行选位置
        public string CopyLocalFile(string path)
        {
            Log("CopyLocalFile path=" + path);
            try
            {
                if (!IsLocalFilePath(path)) return FailMsg("文件不存在或已被移动");
                // SetFileDropList takes a StringCollection; this single entry puts just this file
                // on the clipboard as a file drop.
                var sc = new System.Collections.Specialized.StringCollection();
                sc.Add(path);
                // Clipboard calls can fail while another process holds the clipboard. Up to three
                // attempts are made 60 ms apart, and the third failure is rethrown to OpError.
                for (int i = 0; i < 3; i++)
                {
                    try { System.Windows.Forms.Clipboard.SetFileDropList(sc); break; }
                    catch { if (i == 2) throw; System.Threading.Thread.Sleep(60); }
                }
                return OkMsg("");
            }
            catch (Exception ex) { return OpError("复制文件", ex); }
        }

        // 上传到云：经导入通道生成云文档，返回 chartId / category / type
        public async System.Threading.Tasks.Task<string> UploadLocalToCloud(string path)
        {
            Log("UploadLocalToCloud path=" + path);
            try
            {
                if (!IsLocalFilePath(path)) return FailMsg("文件不存在或已被移动");
                // The continuations in this method resume on the caller's context
                // (ConfigureAwait(true)), unlike the cloud calls further down, which use false.
                var auth = await TemplateApi.GetAuthAsync(_host).ConfigureAwait(true);
                // Uploads always target the root folder of the current space.
                string parentId = "root";
                string spaceOrgId = "";
                string spaceTeamId = "";
                string teamId;
                string orgId;
                // In a team space the org id falls back to the team id: teamId "t1" with orgId
                // null gives spaceOrgId "t1" and spaceTeamId "t1". Outside a team space both stay
                // "".
                if (WebViewHostBase.IsTeamSpace(out teamId, out orgId)) { spaceOrgId = orgId ?? teamId ?? ""; spaceTeamId = teamId ?? ""; }
                // The import is cancelled through this token after 60 seconds. Disposing the
                // source at the end of the block releases its timer.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    var r = await ImportFileHelper.ImportAsync(
                        path, auth.Item1, auth.Item2, parentId, spaceOrgId, spaceTeamId, cts.Token).ConfigureAwait(true);
                    // Success needs a non-null result, Success true and a non-empty chart id;
                    // anything else is reported as a failure.
                    if (r == null || !r.Success || string.IsNullOrEmpty(r.ChartId))
                    {
                        string err = r == null ? "" : r.Error;
                        // Error "815" shows the file-quota hint and returns ok false with an empty
                        // msg, so the page has no second message to show.
                        if (err == "815") { WebViewHostBase.ShowFileQuotaHintPublic("导入文件", null, null); return FailMsg(""); }
                        return FailMsg(string.IsNullOrEmpty(err) ? "上传云文档失败，请重试" : err);
                    }
                    // A missing category becomes "", which TypeOfCategory maps to "flow".
                    string cat = r.Category ?? "";
                    Log("UploadLocalToCloud 成功 chartId=" + r.ChartId + " category=" + cat);
                    return _js.Serialize(new Dictionary<string, object>
                    {
                        { "ok", true }, { "msg", "" },
                        { "chartId", r.ChartId }, { "category", cat },
                        { "type", TypeOfCategory(cat) }
                    });
                }
            }
            catch (Exception ex) { return IsAuthRequired(ex) ? AuthRequiredJson("UploadLocalToCloud") : OpError("上传云文档", ex); }
        }

        // 上传成功后为预览匹配类型
        private static string TypeOfCategory(string cat)
        {
            // Matching is by substring, ignoring case, in this order. A category containing both
            // "outline" and "mind" gives "outline", "mindmap" gives "mind", and an empty or
            // unknown category gives "flow".
            string c = cat ?? "";
            if (c.IndexOf("outline", StringComparison.OrdinalIgnoreCase) >= 0) return "outline";
            if (c.IndexOf("mind", StringComparison.OrdinalIgnoreCase) >= 0) return "mind";
            if (c.IndexOf("markdown", StringComparison.OrdinalIgnoreCase) >= 0) return "markdown";
            return "flow"; // chart / activity / icon
        }

        // 拉取云档真实标题：逐个调 chart_info，失败静默跳过；最多 60 个
        public async System.Threading.Tasks.Task<string> GetDiagramTitles(string chartIdsCsv)
        {
            var titles = new Dictionary<string, object>();
            try
            {
                // Ids are de-duplicated ignoring case, so "a, b,,A" queries only "a" and "b".
                // Empty pieces are dropped by the split, and blank ones after trimming.
                var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var part in (chartIdsCsv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string c = part.Trim();
                    if (c.Length == 0 || seen.ContainsKey(c)) continue;
                    // At most 60 distinct ids are queried; later ones get no title.
                    if (seen.Count >= 60) break;       // 限量，防止超大型文档长链
                    seen[c] = true;
                    try
                    {
                        // 调 chart_info，从 JSON 取标题
                        string t = TitleOfChartInfo(await TemplateApi.GetChartInfoAsync(_host, c).ConfigureAwait(false));
                        // Ids whose reply yields no title are left out of the result rather than
                        // mapped to "".
                        if (string.IsNullOrEmpty(t)) continue;
                        titles[c] = t;
                        // Found titles are also stored through InsertRecordStore.SaveTitle.
                        InsertRecordStore.SaveTitle(c, t);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log("GetDiagramTitles 异常: " + ex.GetType().Name + " | " + ex.Message); }
            Log("GetDiagramTitles 命中=" + titles.Count);
            // The result maps each found id, spelled as first seen, to its title.
            return _js.Serialize(new Dictionary<string, object> { { "titles", titles } });
        }

        // 解析 chart_info JSON：
        // data.chart.title 非空优先，否则 data.chart.fileName
        private static string TitleOfChartInfo(string raw)
        {
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A reply that is not a JSON object, or that lacks data or data.chart, leaves
                // chart null, and both title lookups come back empty.
                var root = ser.DeserializeObject(raw ?? "") as Dictionary<string, object>;
                var data = root != null && root.ContainsKey("data") ? root["data"] as Dictionary<string, object> : null;
                var chart = data != null && data.ContainsKey("chart") ? data["chart"] as Dictionary<string, object> : null;
                string title = Str(chart, "title");
                if (string.IsNullOrEmpty(title)) title = Str(chart, "fileName");
                // Any parse exception also yields "".
                return title ?? "";
            }
            catch { return ""; }
        }

        // "详细-打开文件"：系统默认程序打开
        public string OpenLocalFile(string path)
        {
            Log("OpenLocalFile path=" + path);
            try
            {
                if (!IsLocalFilePath(path)) return FailMsg("文件不存在或已被移动");
                // Shell execution opens the file with the program registered for its extension.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return OkMsg("");
            }
            catch (Exception ex) { return OpError("打开文件", ex); }
        }

        // "详细-打开文件夹"：资源管理器选中文件（文件已删则打开所在目录）
        public string RevealLocalFile(string path)
        {
            Log("RevealLocalFile path=" + path);
            try
            {
                // When the file exists, explorer gets /select so the file is highlighted in its
                // folder. Otherwise the parent folder itself is opened, if it still exists.
                bool file = IsLocalFilePath(path);
                // In the file case, dir holds the file path itself so the empty check below
                // passes.
                string dir = file ? path : Path.GetDirectoryName(path ?? "");
                if (string.IsNullOrEmpty(dir)) return FailMsg("文件及其所在文件夹都不存在");
                if (!file && !Directory.Exists(dir)) return FailMsg("文件及其所在文件夹都不存在");
                // The quotes keep paths that contain spaces as one argument.
                string arg = file ? "/select,\"" + path + "\"" : "\"" + dir + "\"";
                Process.Start(new ProcessStartInfo("explorer.exe", arg) { UseShellExecute = true });
                return OkMsg("");
            }
            catch (Exception ex) { return OpError("打开文件夹", ex); }
        }

        // 详细页"基本信息-复制"：把纯文本写进系统剪贴板
        public string CopyText(string text)
        {
            try
            {
                // Null is treated as empty, and empty text returns success without touching the
                // clipboard.
                text = text ?? "";
                if (text.Length == 0) return OkMsg("");
                for (int i = 0; i < 3; i++)
                {
                    // The second argument keeps the text on the clipboard after this process
                    // exits. Retries follow the same three-attempt pattern as CopyLocalFile.
                    try { System.Windows.Forms.Clipboard.SetDataObject(text, true); break; }
                    catch { if (i == 2) throw; System.Threading.Thread.Sleep(60); }
                }
                return OkMsg("");
            }
            catch (Exception ex) { return OpError("复制", ex); }
        }

        // 删除插入记录（调 InsertRecordStore.Remove）
        public string RemoveLocalInsert(string path)
        {
            Log("RemoveLocalInsert path=" + path);
            try
            {
                // A false from the store becomes a "record not found" failure message.
                return InsertRecordStore.Remove(path)
                    ? OkMsg("")
                    : FailMsg("记录不存在或已被移除");
            }
            catch (Exception ex) { return OpError("移除记录", ex); }
        }

        // "重新定位"：弹本地文件对话框，返回 { ok, path }
        public string PickLocalFile(string ext)
        {
            try
            {
                using (var dlg = new System.Windows.Forms.OpenFileDialog())
                {
                    dlg.Title = "重新定位文档";
                    // The dialog itself refuses names of files or folders that do not exist.
                    dlg.CheckFileExists = true;
                    dlg.CheckPathExists = true;
                    // The extension is accepted with or without a leading dot: "md" and ".md" both
                    // give "MD 文档 (*.md)|*.md" followed by an all-files entry. An empty value
                    // leaves only the all-files filter.
                    string e = (ext ?? "").Trim().TrimStart('.');
                    dlg.Filter = string.IsNullOrEmpty(e)
                        ? "所有文件 (*.*)|*.*"
                        : e.ToUpperInvariant() + " 文档 (*." + e + ")|*." + e + "|所有文件 (*.*)|*.*";
                    // Cancelling returns ok true with an empty path, so callers must treat an
                    // empty path as a cancel rather than an error.
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return OkPath("");
                    return OkPath(dlg.FileName);
                }
            }
            catch (Exception ex) { return OpError("选择文件", ex); }
        }

        // 执行重新定位：老 path 的插入记录换成新 path
        public string RelinkLocalFile(string oldPath, string newPath)
        {
            Log("RelinkLocalFile " + oldPath + " -> " + newPath);
            try
            {
                // Only the new path is checked; the old one is not required to exist.
                if (!IsLocalFilePath(newPath)) return FailMsg("所选文件不存在");
                // Only InsertRecordStore is updated here.
                return InsertRecordStore.Relink(oldPath, newPath)
                    ? OkMsg("")
                    : FailMsg("原记录不存在");
            }
            catch (Exception ex) { return OpError("重新定位", ex); }
        }

        /// <summary>
        /// Requires a rooted, non-blank, existing path. Relative paths are rejected even if they
        /// would resolve against the current directory, and any exception from the checks yields
        /// false.
        /// </summary>
        private static bool IsLocalFilePath(string path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) && File.Exists(path); }
            catch { return false; }
        }

        /// <summary>
        /// The failure payload shared by the local-file methods: { ok:false, msg }.
        /// </summary>
        private string FailMsg(string msg)
        {
            return _js.Serialize(new Dictionary<string, object> { { "ok", false }, { "msg", msg } });
        }

        /// <summary>
        /// The success payload for the file picker; a null path becomes "".
        /// </summary>
        private string OkPath(string path)
        {
            return _js.Serialize(new Dictionary<string, object> { { "ok", true }, { "path", path ?? "" }, { "msg", "" } });
        }

        // 宿主类型 → 列表展示名
        private static string HostNameOf(string host)
        {
            // Lower-cased before matching, so "Word" and "WORD" both give "Word". Unknown or null
            // hosts give "".
            switch ((host ?? "").ToLowerInvariant())
            {
                case "word": return "Word";
                case "excel": return "Excel";
                case "ppt": return "PPT";
                default: return "";
            }
        }

        // 文件 kind → 类型展示名
        private static string KindNameOf(string kind)
        {
            // Lower-cased lookup. Kinds outside the four listed, including "", give an empty
            // display name.
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "mind": return "思维导图";
                case "flow": return "流程图";
                case "markdown": return "Markdown";
                case "outline": return "思维笔记";
                default: return "";
            }
        }

        // 由本地文件格式还原编辑类型 kind
        private static string RecentKindOfLocalFile(string path)
        {
            // Maps the offline editor's format names to the list's kind names: "mindmap" becomes
            // "mind" and "mindnote" becomes "outline". Any other format gives "".
            switch (SyraBex.Shared.Offline.OfflineEditorHost.KindOfLocalFile(path))
            {
                case "mindmap": return "mind";
                case "mindnote": return "outline";
                case "markdown": return "markdown";
                case "flow": return "flow";
                default: return "";
            }
        }

        // ISO8601 → Unix 秒（0 = 无效），供 JS 格式化最近打开时间
        private static double IsoToUnixTs(string iso)
        {
            // An empty or unparsable string gives 0, which stands for "no time".
            if (string.IsNullOrEmpty(iso)) return 0;
            DateTime d;
            // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal
            // converts one with an offset to UTC. The result therefore does not depend on the
            // machine's time zone.
            if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out d)) return 0;
            // A value 90 seconds after the Unix epoch gives 90.
            return (d - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }


        // ==================== 回收站 ====================
        public async System.Threading.Tasks.Task<string> GetTrashFiles(int page)
        {
            Log("GetTrashFiles page=" + page);
            try
            {
                // The page size of 30 is passed both to the request and to BuildFilesPageJson, and
                // the two must stay equal for paging to line up.
                string raw = await TemplateApi.GetTrashFilesAsync(_host, page, 30).ConfigureAwait(false);
                string json = BuildFilesPageJson(raw, page, 30, false, null, null, false);
                Log("GetTrashFiles 成功 page=" + page);
                return json;
            }
            catch (Exception ex)
            {
                Log("GetTrashFiles 异常: " + ex.GetType().Name + " | " + ex.Message + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                // Auth failures are reported through AuthRequiredJson and other errors through
                // ErrorJson, not OpError, so this listing keeps the error shape of the other
                // listings.
                return IsAuthRequired(ex) ? AuthRequiredJson("GetTrashFiles") : ErrorJson(ex);
            }
        }

        public async System.Threading.Tasks.Task<string> RemoveFromTrash(string fileId)
        {
            Log("RemoveFromTrash fileId=" + fileId);
            try
            {
                string raw = await TemplateApi.RemoveFromTrashAsync(_host, fileId).ConfigureAwait(false);
                // WrapOpResult interprets the reply's success flag and uses the operation name in
                // its messages.
                return WrapOpResult(raw, "彻底删除");
            }
            catch (Exception ex) { return OpError("彻底删除", ex); }
        }

        public async System.Threading.Tasks.Task<string> RemoveFromTrashAll()
        {
            Log("RemoveFromTrashAll");
            try
            {
                string raw = await TemplateApi.RemoveFromTrashAllAsync(_host).ConfigureAwait(false);
                // Empties the whole trash in one request, judged by the same WrapOpResult rules.
                return WrapOpResult(raw, "清空回收站");
            }
            catch (Exception ex) { return OpError("清空回收站", ex); }
        }

        public async System.Threading.Tasks.Task<string> RestoreTrash(string fileId)
        {
            Log("RestoreTrash fileId=" + fileId);
            try
            {
                string raw = await TemplateApi.RestoreTrashAsync(_host, fileId).ConfigureAwait(false);
                return WrapOpResult(raw, "恢复");
            }
            catch (Exception ex) { return OpError("恢复", ex); }
        }

        // ==================== 文件夹创建/改名/删除/恢复 ====================
        public async System.Threading.Tasks.Task<string> CreateFolder(string title, string folderId)
        {
            // The folder methods share one pattern: call TemplateApi, then map the reply with
            // WrapOpResult. An exception becomes an ok false message through OpError.
            Log("CreateFolder title=" + title + " folderId=" + folderId);
            try
            {
                string raw = await TemplateApi.CreateFolderAsync(_host, title, folderId).ConfigureAwait(false);
                return WrapOpResult(raw, "新建文件夹");
            }
            catch (Exception ex) { return OpError("新建文件夹", ex); }
        }

        public async System.Threading.Tasks.Task<string> RenameFolder(string folderId, string title)
        {
            Log("RenameFolder folderId=" + folderId + " title=" + title);
            try
            {
                string raw = await TemplateApi.RenameFolderAsync(_host, folderId, title).ConfigureAwait(false);
                return WrapOpResult(raw, "重命名文件夹");
            }
            catch (Exception ex) { return OpError("重命名文件夹", ex); }
        }

        public async System.Threading.Tasks.Task<string> TrashFolder(string folderId)
        {
            Log("TrashFolder folderId=" + folderId);
            try
            {
                string raw = await TemplateApi.TrashFolderAsync(_host, folderId).ConfigureAwait(false);
                return WrapOpResult(raw, "删除");
            }
            catch (Exception ex) { return OpError("删除", ex); }
        }

        public async System.Threading.Tasks.Task<string> RestoreFolder(string folderId)
        {
            Log("RestoreFolder folderId=" + folderId);
            try
            {
                string raw = await TemplateApi.RestoreFolderAsync(_host, folderId).ConfigureAwait(false);
                return WrapOpResult(raw, "恢复");
            }
            catch (Exception ex) { return OpError("恢复", ex); }
        }

        public async System.Threading.Tasks.Task<string> RemoveFolderFromTrash(string folderId)
        {
            Log("RemoveFolderFromTrash folderId=" + folderId);
            try
            {
                // As with the trash methods, a reply of unrecognised shape still counts as success
                // in WrapOpResult.
                string raw = await TemplateApi.RemoveFolderFromTrashAsync(_host, folderId).ConfigureAwait(false);
                return WrapOpResult(raw, "彻底删除");
            }
            catch (Exception ex) { return OpError("彻底删除", ex); }
        }

        // ==================== 会员专享横幅（登录用户信息 memberMsgJson） ====================
        // 取登录返回值里的会员字段（member/orgMember/expireTime）→
        // { ok, text, lifetime }：lifetime=true 由页面侧展示"永久会员"，否则"到期时间：…"；
        // 异常时返回 ok=false、text="免费版"。
        public async System.Threading.Tasks.Task<string> GetMemberStatus()
        {
            Log("GetMemberStatus");
            try
            {
                // Task.Yield makes the method return to its caller before the work below runs,
                // even though nothing here awaits I/O.
                await System.Threading.Tasks.Task.Yield(); // 与同类查询方法保持异步互操作一致
                // The login reply JSON is parsed fresh on each call. A missing or unparsable value
                // leaves the text as "免费版".
                var vip = TryParseObj(_host.LoginVipJson);
                string result = "免费版";
                bool lifetime = false;
                if (vip != null)
                {
                    // Either member or orgMember counts. Both are compared as the text "true",
                    // ignoring case.
                    bool isMember = string.Equals(ToStr(vip, "member"), "true", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(ToStr(vip, "orgMember"), "true", StringComparison.OrdinalIgnoreCase);
                    if (isMember)
                    {
                        result = "会员";
                        DateTime exp;
                        // A member whose expiry parses to a year of 2100 or later is flagged
                        // lifetime; in every other case lifetime stays false.
                        if (TryParseVipExpire(ToStr(vip, "expireTime"), out exp) && exp.Year >= 2100)
                            lifetime = true;
                    }
                }
                return _js.Serialize(new Dictionary<string, object>
                {
                    { "ok", true }, { "text", result }, { "lifetime", lifetime }
                });
            }
            catch (Exception ex)
            {
                Log("GetMemberStatus 异常: " + ex.Message);
                return _js.Serialize(new Dictionary<string, object>
                {
                    { "ok", false }, { "text", "免费版" }, { "lifetime", false }
                });
            }
        }

        // expireTime 可能是毫秒时间戳（登录返回）或日期字符串
        private static bool TryParseVipExpire(string expire, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (string.IsNullOrEmpty(expire)) return false;
            long n;
            // Numeric strings are read as timestamps; anything else goes to DateTime.TryParse with
            // the current culture.
            if (long.TryParse(expire, out n))
            {
                long ms = n;
                // Values below 10^12 are taken as seconds: 1700000000 becomes 1700000000000 ms,
                // while a 13-digit millisecond value is left as it is.
                if (ms < 1000000000000L) ms *= 1000L; // 秒级补成毫秒
                // Values outside DateTimeOffset's range throw and give false. Valid values are
                // converted to local time.
                try { dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime; return true; }
                catch { return false; }
            }
            return DateTime.TryParse(expire, out dt);
        }

        // 横幅"订阅"按钮：在 UI 线程弹出购买页
        public void ShowMemberPrivilegeDialog()
        {
            Log("ShowMemberPrivilegeDialog");
            try
            {
                // The pay URL is read here, before the switch to the UI thread.
                string url = Config.PayUrl;
                // The modal opens on the UI thread. Errors there and while scheduling are
                // swallowed, so the button gives no feedback on failure.
                _host.InvokeOnUiThread(() =>
                {
                    try { _host.OpenModalUrl(url, null); }
                    catch { }
                });
            }
            catch { }
        }

        // ==================== 辅助 ====================
        // 文件夹/回收站/彻底删除/恢复/建夹 等响应格式不一。
        // 判定成功：code=0/200、errcode=0/200、result="success"、success=true；无这些字段视为成功
        private string WrapOpResult(string raw, string op)
        {
            // A reply that cannot be parsed, or is not a JSON object, is a failure with a fixed
            // server-error message.
            var obj = TryParseObj(raw);
            if (obj == null)
            {
                Log(op + " 响应解析失败 raw=" + Truncate(raw, 300));
                return _js.Serialize(new Dictionary<string, object> { { "ok", false }, { "msg", op + "失败：服务器响应异常" } });
            }
            string msg = "";
            object v;
            try
            {
                // Only the first field present decides: if code exists, errcode, result and
                // success are not looked at.
                if (obj.TryGetValue("code", out v))
                {
                    // ToLong accepts numbers and numeric strings, so "200" and 200 both pass. A
                    // non-numeric code becomes -1 and fails.
                    long code = ToLong(v);
                    if (code == 0 || code == 200) { Log(op + " ok (code=" + code + ")"); return OkMsg(""); }
                    // ToStr skips blank strings, so a blank msg falls through to message and then
                    // to "".
                    msg = ToStr(obj, "msg") ?? ToStr(obj, "message") ?? "";
                }
                else if (obj.TryGetValue("errcode", out v))
                {
                    long ec = ToLong(v);
                    if (ec == 0 || ec == 200) { Log(op + " ok (errcode=" + ec + ")"); return OkMsg(""); }
                    msg = ToStr(obj, "msg") ?? ToStr(obj, "message") ?? "";
                }
                else if (obj.TryGetValue("result", out v) && v is string && string.Equals((string)v, "success", StringComparison.OrdinalIgnoreCase))
                {
                    Log(op + " ok (result=success)"); return OkMsg("");
                }
                else if (obj.TryGetValue("success", out v) && v is bool && (bool)v)
                {
                    Log(op + " ok (success=true)"); return OkMsg("");
                }
                else
                {
                    msg = ToStr(obj, "msg") ?? ToStr(obj, "message") ?? ToStr(obj, "errorMsg") ?? "";
                    // 未知结构：保守当成功
                    Log(op + " -> 未知成功标志 raw=" + Truncate(raw, 300));
                    // A reply with none of the four fields is treated as success and logged with
                    // its raw text.
                    return _js.Serialize(new Dictionary<string, object> { { "ok", true }, { "msg", "" } });
                }
            }
            catch { msg = ""; }
            // op "恢复" with no server message gives "恢复失败".
            if (string.IsNullOrEmpty(msg)) msg = op + "失败";
            Log(op + " 失败 msg=" + msg + " raw=" + Truncate(raw, 300));
            return _js.Serialize(new Dictionary<string, object> { { "ok", false }, { "msg", msg } });
        }

        private string OkMsg(string m) { return _js.Serialize(new Dictionary<string, object> { { "ok", true }, { "msg", m } }); }
        private string OpError(string op, Exception ex)
        {
            // Logs the exception and its inner message. The page gets the operation name plus
            // "失败：" followed by NetError.Describe's text.
            Log(op + " 异常: " + ex.GetType().Name + " | " + ex.Message + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : ""));
            return _js.Serialize(new Dictionary<string, object> { { "ok", false }, { "msg", op + "失败：" + SyraBex.Shared.Net.NetError.Describe(ex) } });
        }
        private static Dictionary<string, object> TryParseObj(string raw)
        {
            // Any parse error, or JSON that is not an object (an array, string or number), gives
            // null.
            try { return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(raw ?? "") as Dictionary<string, object>; }
            catch { return null; }
        }
        private static long ToLong(object v)
        {
            try { return v is long ? (long)v : (long)Convert.ToDouble(v); } catch { return -1; }
        }

        private static string ToStr(Dictionary<string, object> obj, string key)
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v))
            {
                // Only string values count: a JSON number or boolean under the key, or a blank
                // string, gives null.
                var s = v as string;
                if (s != null && !string.IsNullOrWhiteSpace(s)) return s;
            }
            return null;
        }

        private static bool ToBool(Dictionary<string, object> obj, string key)
        {
            object v;
            if (obj == null || !obj.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            // Non-string values go through ToString. After trimming, "true" and "yes" (ignoring
            // case) and "1" are true; everything else is false.
            var s = (v as string ?? v.ToString()).Trim();
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        private static string Truncate(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A 500-character string with n 300 becomes its first 300 characters plus "…". Null or
            // empty gives "".
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        // ==================== 快速访问 ====================
        public async System.Threading.Tasks.Task<string> GetShortAccess()
        {
            Log("GetShortAccess");
            try
            {
                // A parse failure or a failure envelope from BuildShortAccessJson is caught below
                // like a network error.
                string raw = await TemplateApi.GetShortAccessAsync(_host).ConfigureAwait(false);
                string json = BuildShortAccessJson(raw);
                Log("GetShortAccess 成功");
                return json;
            }
            catch (Exception ex)
            {
                Log("GetShortAccess 异常: " + ex.GetType().Name + " | " + ex.Message + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetShortAccess") : ErrorJson(ex);
            }
        }

        // 快速访问响应 → { rows, total }；接口返回失败时抛异常（鉴权类抛 AuthRequiredException）
        private string BuildShortAccessJson(string raw)
        {
            // Only the first 500 characters of the reply are logged.
            try { Log("ShortAccess raw: " + (raw != null && raw.Length > 500 ? raw.Substring(0, 500) : raw)); }
            catch { }
            // Not guarded here: a malformed reply throws to GetShortAccess, which turns it into
            // error JSON.
            object parsed = _js.DeserializeObject(raw);
            var rows = new List<object>();
            double total = 0;
            var root = parsed as Dictionary<string, object>;
            if (root != null)
            {
                // The envelope is checked only when code or ok exists; a reply with neither is
                // read as data directly.
                if (root.ContainsKey("code") || root.ContainsKey("ok"))
                {
                    bool success = true;
                    if (root.ContainsKey("ok"))
                    {
                        bool okValue;
                        // ok is read through its text form, so true and "True" both parse. A value
                        // that is not a boolean leaves success unchanged.
                        if (bool.TryParse(Convert.ToString(root["ok"]), out okValue)) success = okValue;
                    }
                    if (root.ContainsKey("code"))
                    {
                        string code = Convert.ToString(root["code"]);
                        // code is compared as text, so 200, "200", 0 and "0" pass. Anything else
                        // fails, even when ok is true.
                        if (code != "200" && code != "0") success = false;
                    }
                    if (!success)
                    {
                        string msg = root.ContainsKey("msg") ? Convert.ToString(root["msg"]) : "";
                        // Failure messages that mention auth, authorization, login or token raise
                        // AuthRequiredException. Other failures raise InvalidOperationException.
                        if (msg.Contains("鉴权") || msg.Contains("授权") || msg.Contains("登录") || msg.Contains("token"))
                            throw new TemplateApi.AuthRequiredException("登录已失效，请重新登录（" + msg + "）");
                        throw new InvalidOperationException("接口返回失败" + (string.IsNullOrEmpty(msg) ? "" : "：" + msg));
                    }
                }
                var data = root.ContainsKey("data") ? root["data"] as Dictionary<string, object> : null;
                // Rows are read from data when it is an object, otherwise from the root itself.
                var source = FileRowsSource(data ?? root) as IEnumerable;
                if (source != null) rows = FileRowsMap(source, false, null, null, false);
                // Total is taken from root.total, then data.total, then the row count: a reply
                // with no totals and 7 rows gives total 7.
                total = NumOf(root, "total");
                if (data != null && total <= 0) total = NumOf(data, "total");
                if (total <= 0) total = rows.Count;
            }
            else
            {
                // A top-level JSON array is mapped directly. A bare string is excluded because a
                // string is itself IEnumerable.
                var list = parsed as IEnumerable;
                if (list != null && !(parsed is string))
                {
                    rows = FileRowsMap(list, false, null, null, false);
                    total = rows.Count;
                }
            }
            try { Log("ShortAccess rows=" + rows.Count + " total=" + total); }
            catch { }
            return _js.Serialize(new Dictionary<string, object> { { "rows", rows }, { "total", total } });
        }
    }
}
