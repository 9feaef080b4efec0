/*
 * Hosts local-file editor pages in WebView2 and routes open, save, close and upload between the
 * page and the desktop. Each hosting control gets a Container. Attaching a CoreWebView2 registers
 * it in the static Containers map, keyed by its root control. Lookups by root or core,
 * duplicate-open checks and close handling all go through that map. The page pulls its document
 * with Open, reports edits with SetDirty and writes through Save, which SaveCore passes to the
 * save dialog and WriteWithBackup. Closing with unsaved changes asks the user, posts a save
 * request to the page, and finishes in SaveCore through CloseAfterSave and CloseResolved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared.Offline {
    // 本地（离线）编辑器宿主。
    //
    // 编辑器页来自离线资源目录（OfflineEditorAssets），经虚拟主机 syrabex-offline.local 加载：
    //   https://syrabex-offline.local/v5_editor/source/{mindmap|diagraming|outline|markdown_editor}/index.html?file=…
    // 每个承载容器（客户端页签 Panel / 弹窗 Form）对应一个 Container，也是页面的宿主对象 poOffline
    // （hostObjects 或 WebMessageRpc 消息均可调用）：
    //   Open()                 → JSON {kind, name, path, content}，页面加载后取文档；
    //   SetDirty(bool)         → 报告有无未保存修改；
    //   Save(content, saveAs)  → 写本地文件（覆盖前先备份），返回保存后的路径，取消/失败为空串；
    //   UploadToCloud(content) → 上云并就地转云端编辑。
    // 宿主要页面保存时投递 {"poOffline":"save","saveAs":bool}，页面收到后调 Save。
    public static class OfflineEditorHost
    {
        private const string HostName = "syrabex-offline.local";

        // 编辑类型 / 编辑器路由 / 本地文件扩展名
        private static readonly string[][] Editors = {
            new[] { "mind", "mindmap", ".posm" },
            new[] { "flow", "diagraming", ".posf" },
            new[] { "outline", "outline", ".poso" },
            new[] { "markdown", "markdown_editor", ".md" },
        };

        // 宿主自带页签时由宿主承载（本地文件, 新建类型）→ 是否已打开；为 null 时开独立窗口。
        public static Func<string, string, bool> OpenInHostTab;

        /// <summary>
        /// Keyed by root control, so a root has at most one entry, and Attach overwrites any
        /// earlier entry for the same root.
        /// </summary>
        private static readonly Dictionary<Control, Container> Containers = new Dictionary<Control, Container>();
        /// <summary>
        /// The raised MaxJsonLength lets large documents pass through Open and the page read
        /// without hitting the serializer's default limit.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// UTF-8 without a byte-order mark, used for every file written here.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        // 云端编辑器页里读出文档定义（本地编辑用）。
        private const string ReadDocumentScript =
            "(function(){try{var o=window.chartObj||{};var d=o.definition||o.def||null;"
            + "return d==null?null:(typeof d==='string'?d:JSON.stringify(d));}catch(e){return null;}})()";

        /// <summary>
        /// COM-visible so the page can call its public methods as the poOffline host object.
        /// Whoever owns the root control sets the public delegates.
        /// </summary>
        [ComVisible(true)]
        public sealed class Container
        {
            public Control Root;
            public Action RequestClose;
            public Func<string, bool> SwitchToCloudInPlace;
            public Action<string> OnLocalFileChanged;

            internal CoreWebView2 Core;
            internal string LocalFile, Kind, Suggested;
            // 打开时交给页面的内容（新建/内嵌/以文件新建）；null 时读 LocalFile。
            internal string Initial;
            /// <summary>
            /// Dirty is set only through SetDirty and cleared only by a successful save.
            /// CloseAfterSave marks a save or upload that should settle a pending close when it
            /// finishes.
            /// </summary>
            internal bool Dirty, Uploading, CloseAfterSave;
            internal Action<bool> CloseResolved;

            /// <summary>
            /// Used as display name and default file name: the file name without extension, else
            /// the suggested name, else a fixed placeholder.
            /// </summary>
            internal string Name => !string.IsNullOrEmpty(LocalFile)
                ? Path.GetFileNameWithoutExtension(LocalFile) : (Suggested ?? "未命名文件");

            public string Open()
            {
                // 弹窗就地切换只带地址：文件与类型取自页面地址。
                if (LocalFile == null && Initial == null && Core != null) {
                    // For example, a source ending in index.html?file=C%3A%5Ca.posm yields
                    // LocalFile C:\a.posm after unescaping.
                    var m = Regex.Match(Core.Source ?? "", "[?&]file=([^&#]*)");
                    if (m.Success) LocalFile = Uri.UnescapeDataString(m.Groups[1].Value);
                }
                // Kind is resolved once and reused by later Open calls.
                if (Kind == null) Kind = LocalFile != null ? EditorKindOf(LocalFile) : KindFromEditorUrl(Core?.Source);
                // Initial takes precedence over the file. With neither, the content is empty, so a
                // missing file opens as a blank document.
                string content = Initial ?? (File.Exists(LocalFile ?? "") ? File.ReadAllText(LocalFile) : "");
                return Js.Serialize(new Dictionary<string, object> {
                    { "kind", Kind }, { "name", Name }, { "path", LocalFile ?? "" }, { "content", content },
                });
            }

            public void SetDirty(bool dirty)
            {
                Dirty = dirty;
            }

            /// <summary>
            /// Returns the saved path, or an empty string when the dialog is cancelled or the write
            /// fails.
            /// </summary>
            public string Save(string content, bool saveAs)
            {
                return SaveCore(this, content, saveAs);
            }

            /// <summary>
            /// Nothing is returned to the page. The outcome shows only as a switch to the cloud
            /// editor or in the log.
            /// </summary>
            public void UploadToCloud(string content)
            {
                UploadAsync(this, content);
            }
        }

        public static bool IsOfflineEditingEnabled()
        {
            return OfflineEditorAssets.IsOfflineEditingEnabled();
        }

        // 备好离线资源，返回映射到虚拟主机的目录；未安装时返回 null。
        public static string PrepareOfflineAssets()
        {
            // Checking first means a missing install is logged and returned as null, instead of
            // the exception EnsurePrepared would throw.
            if (OfflineEditorAssets.Detect() == OfflineCapability.NotInstalled) {
                OfflineLog.Write("离线资源未安装：" + OfflineEditorAssets.Dir);
                return null;
            }
            // Extraction progress messages go straight to the offline log.
            OfflineEditorAssets.EnsurePrepared(OfflineLog.Write);
            return OfflineEditorAssets.Dir;
        }

        public static string BuildEditorUrl(string mappedRoot, string localFile)
        {
            // The URL always points at the fixed virtual host. The kind comes from the file's
            // extension or, for .pos files, from its content.
            return EditorUrl(EditorKindOf(localFile), localFile);
        }

        private static string EditorUrl(string kind, string localFile)
        {
            // Unknown kinds fall back to the flow editor. The path is escaped so Open can recover
            // it from the query. For example, kind mind with C:\a.posm gives
            // …/mindmap/index.html?file=C%3A%5Ca.posm.
            var editor = Editors.FirstOrDefault(e => e[0] == kind) ?? Editors[1];
            return "https://" + HostName + "/v5_editor/source/" + editor[1] + "/index.html"
                + (string.IsNullOrEmpty(localFile) ? "" : "?file=" + Uri.EscapeDataString(localFile));
        }

        // 编辑器地址（离线或云端，按路由段）→ 编辑类型；认不出时为 flow。
        public static string KindFromEditorUrl(string url)
        {
            // Only the part before ? or # is searched, and the route is wrapped in slashes so
            // partial names do not match. For example, …/source/outline/index.html?x gives
            // outline.
            string path = (url ?? "").Split('?', '#')[0];
            var editor = Editors.FirstOrDefault(e => path.IndexOf("/" + e[1] + "/", StringComparison.OrdinalIgnoreCase) >= 0);
            return editor == null ? "flow" : editor[0];
        }

        // 本地文件 → 页签图标键（mindmap / flow / mindnote / markdown）。
        public static string KindOfLocalFile(string path)
        {
            // Anything not listed, including flow, uses the flow icon.
            switch (EditorKindOf(path)) {
                case "mind": return "mindmap";
                case "outline": return "mindnote";
                case "markdown": return "markdown";
                default: return "flow";
            }
        }

        // 本地文件 → 编辑类型：按扩展名，.pos 读其中的分类。
        private static string EditorKindOf(string path)
        {
            // A known extension decides directly. Otherwise the file is read and parsed as .pos,
            // and any read or parse error gives flow.
            string kind = LocalFileRecordStore.KindOfPath(path);
            if (kind.Length > 0) return kind;
            try {
                string category;
                ImportParser.ParsePos(File.ReadAllText(path), out category);
                return OpenRoute.KindOfCategory(category);
            } catch {
                return "flow";
            }
        }

        // 分类值 / 编辑器路由 / 扩展名 → 编辑类型。
        private static string NormalizeKind(string kind)
        {
            // Accepts a kind, route or extension in any case, with or without a leading dot, so
            // '.POSO' and 'outline' both give outline. Unmatched values go to
            // OpenRoute.KindOfCategory.
            kind = (kind ?? "").Trim().TrimStart('.').ToLowerInvariant();
            var editor = Editors.FirstOrDefault(e => e[0] == kind || e[1] == kind || e[2] == "." + kind);
            return editor != null ? editor[0] : OpenRoute.KindOfCategory(kind);
        }

        // 把 core 接到容器：映射离线资源、挂 poOffline 宿主对象、导航到编辑器页。
        // asNewDocument：以 localFile 的内容新建（首次保存再选位置）；overrideUrl 非空时直接导航到它。
        public static Task PrepareOfflineCore(Container container, string mappedRoot, WebView2 webView, CoreWebView2 core,
            string localFile, string newKind, bool asNewDocument, string overrideUrl)
        {
            // Attach runs before navigation so the virtual host mapping and the poOffline object
            // exist when the page loads.
            Attach(container, core, mappedRoot);
            bool hasFile = !string.IsNullOrEmpty(localFile);
            // Kind precedence: the file's extension or content first, then newKind, then the route
            // in the override URL.
            container.Kind = hasFile ? EditorKindOf(localFile)
                : !string.IsNullOrEmpty(newKind) ? NormalizeKind(newKind) : KindFromEditorUrl(overrideUrl);
            // As a new document, the file only seeds the content. LocalFile stays null, so the
            // first save asks for a location.
            if (hasFile && asNewDocument) {
                container.Initial = File.ReadAllText(localFile);
                container.Suggested = Path.GetFileNameWithoutExtension(localFile);
            } else if (hasFile) {
                container.LocalFile = localFile;
                LocalFileRecordStore.RecordOpen(localFile, container.Kind);
            } else if (container.Initial == null) {
                container.Initial = "";
            }
            // Without a local file, the URL carries no file query.
            core.Navigate(overrideUrl ?? EditorUrl(container.Kind, container.LocalFile));
            OfflineLog.Write("打开离线编辑器 " + (container.LocalFile ?? container.Kind) + " → " + core.Source);
            // The navigation itself is not awaited; the returned task is already complete.
            return Task.CompletedTask;
        }

        private static void Attach(Container c, CoreWebView2 core, string mappedRoot)
        {
            c.Core = core;
            // Allow lets pages on the virtual host load files under mappedRoot.
            core.SetVirtualHostNameToFolderMapping(HostName, mappedRoot, CoreWebView2HostResourceAccessKind.Allow);
            WebMessageRpc.RegisterHostObject(core, "poOffline", c);
            // Registration is by Root, so Root must be set before Attach and be distinct for each
            // container.
            Containers[c.Root] = c;
        }

        // 弹窗容器：关窗时有未保存修改先走关闭提示；窗里已有 WebView2 时随其 core 接上。
        public static Container NewDialogContainer(Form form)
        {
            var c = new Container {
                Root = form,
                RequestClose = form.Close,
                OnLocalFileChanged = path => form.Text = "SyraBex 离线编辑器 - " + Path.GetFileNameWithoutExtension(path),
            };
            form.FormClosing += (s, e) => {
                // Only a user close of a dirty, still-registered container is intercepted: it is
                // cancelled and handed to BeginContainerClose. Close unregisters the container
                // before calling form.Close, so the second close passes straight through here.
                if (!c.Dirty || Find(form) != c || e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                BeginContainerClose(form, c.Core, null, null);
            };
            // Unregisters on every close, whether or not it went through Close.
            form.FormClosed += (s, e) => OnContainerDisposed(form);
            var wv = WebViewHostBase.WebViewOf(form);
            if (wv?.CoreWebView2 != null) Attach(c, wv.CoreWebView2, OfflineEditorAssets.Dir);
            else if (wv != null) wv.CoreWebView2InitializationCompleted += (s, e) => {
                if (wv.CoreWebView2 != null) Attach(c, wv.CoreWebView2, OfflineEditorAssets.Dir);
            };
            return c;
        }

        private static Container Find(Control root, CoreWebView2 core = null)
        {
            Container c;
            if (root != null && Containers.TryGetValue(root, out c)) return c;
            // When the root is null or not registered, falls back to searching all containers for
            // the matching core.
            return core == null ? null : Containers.Values.FirstOrDefault(x => x.Core == core);
        }

        // 打开本地文件（localFile 为空时先选文件）；已打开的文件前置其窗口。keepOpenPanel：页面就绪前盖打开中遮罩。
        public static bool Show(string localFile, bool keepOpenPanel)
        {
            // An empty path opens a file picker, but only after the resources are confirmed
            // present.
            if (string.IsNullOrEmpty(localFile)) {
                if (PrepareOfflineAssets() == null) return false;
                using (var dlg = new OpenFileDialog { Title = "打开本地文件", Filter = "SyraBex 文件|*.pos;*.posm;*.posf;*.poso;*.md|所有文件|*.*" }) {
                    if (dlg.ShowDialog() != DialogResult.OK) return false;
                    localFile = dlg.FileName;
                }
            }
            // When a host tab handler exists it takes over completely, and its return value is the
            // result.
            if (OpenInHostTab != null) return OpenInHostTab(localFile, null);
            // Paths compare case-insensitively, so a file that is already open is brought to the
            // front instead of being opened twice.
            var open = Containers.Values.FirstOrDefault(c => string.Equals(c.LocalFile, localFile, StringComparison.OrdinalIgnoreCase));
            if (open != null) {
                open.Root.FindForm()?.Activate();
                return true;
            }
            return ShowCore(localFile, null, null, null, false, keepOpenPanel);
        }

        public static void ShowNew(string kind)
        {
            if (OpenInHostTab != null) { OpenInHostTab(null, kind); return; }
            ShowCore(null, kind, null, null, false, false);
        }

        // 打开文档里内嵌的图：原文件还在就打开原文件，否则以内嵌定义新建（owner 为所在文档名，作默认文件名）。
        public static bool ShowEmbedded(string definition, string kind, string localFile, string owner)
        {
            // An existing original file takes precedence over the embedded definition.
            if (!string.IsNullOrEmpty(localFile) && File.Exists(localFile)) return Show(localFile, false);
            if (string.IsNullOrEmpty(definition)) return false;
            // owner is a document path, and only its base name becomes the suggested file name.
            string name = string.IsNullOrEmpty(owner) ? null : Path.GetFileNameWithoutExtension(owner);
            return ShowCore(null, kind, definition, name, false, false);
        }

        // 独立窗口承载离线编辑器。
        private static bool ShowCore(string localFile, string kind, string initial, string suggested, bool asNew, bool mask)
        {
            // Returns false without creating a window when the resources are missing.
            string root = PrepareOfflineAssets();
            if (root == null) return false;
            var form = new Form {
                Text = "SyraBex 离线编辑器",
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(1280, 800),
            };
            var c = NewDialogContainer(form);
            c.Initial = initial;
            c.Suggested = suggested;
            var wv = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(wv);
            // The form is shown before WebView2 initialises, so any mask covers it while Init runs
            // asynchronously. ShowCore returns true as soon as the window appears.
            form.Show();
            Panel openMask = mask ? AttachOpenMask(form, form.Text, false) : null;
            Init();
            return true;

            async void Init()
            {
                try {
                    var host = WebViewHost.Current;
                    // Uses the host's shared WebView2 environment when a host exists; otherwise
                    // passes null for the default environment.
                    await wv.EnsureCoreWebView2Async(host == null ? null : await host.GetSharedWebView2EnvAsync());
                    await PrepareOfflineCore(c, root, wv, wv.CoreWebView2, localFile, kind, asNew, null);
                    form.Text = "SyraBex 离线编辑器 - " + c.Name;
                    // The mask is removed on the next completed navigation, which is the one
                    // PrepareOfflineCore just started.
                    if (openMask != null) HideOpenMaskWhenReady(form, openMask);
                } catch (Exception ex) {
                    // Failures during initialisation are logged and close the window, after the
                    // caller has already received true.
                    OfflineLog.Write("打开离线编辑器失败 " + ex);
                    form.Close();
                }
            }
        }

        // 云端编辑器「本地编辑」：取页面里的文档，选位置存成本地文件，优先在原容器里就地换成离线编辑器，
        // 不行时另开窗口并关掉云端页。页面没给类型时按地址判定。
        public static async void BeginCloudToLocal(Form owner, CoreWebView2 core, string url, string chartId, string title,
            string kind, Action closeCloud, Func<string, bool, bool> switchInPlace)
        {
            try {
                // A kind supplied by the page is normalised; only a missing kind is inferred from
                // the URL.
                kind = string.IsNullOrEmpty(kind) ? KindFromEditorUrl(url) : NormalizeKind(kind);
                // ExecuteScriptAsync returns the script result as JSON, so a string arrives quoted
                // and is deserialised here. A JSON null becomes a null string.
                string content = Js.Deserialize<string>(await core.ExecuteScriptAsync(ReadDocumentScript) ?? "null");
                if (string.IsNullOrEmpty(content)) {
                    OfflineLog.Write("本地编辑：读不到文档内容 " + chartId + " " + url);
                    MessageBox.Show(owner, "未能读取当前文档内容，请稍后再试。", "本地编辑", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The title, or chartId when there is no title, becomes the default file name.
                string file = AskSavePath(owner, string.IsNullOrEmpty(title) ? chartId : title, kind, "保存到本地");
                // A cancelled dialog or a failed write stops here and leaves the cloud page
                // untouched.
                if (file == null || !WriteWithBackup(file, content)) return;
                OfflineLog.Write("本地编辑：" + chartId + " → " + file);
                // True from switchInPlace means the current container now hosts the local editor.
                // Otherwise a new window opens, and the cloud page is closed only if that window
                // opened.
                if (switchInPlace != null && switchInPlace(file, false)) return;
                if (ShowCore(file, kind, null, null, false, false)) closeCloud?.Invoke();
            } catch (Exception ex) {
                OfflineLog.Write("本地编辑失败 " + ex);
            }
        }

        private static string AskSavePath(IWin32Window owner, string name, string kind, string title)
        {
            // kind must be one of the four table kinds, with null treated as flow; First throws
            // for any other value.
            string ext = Editors.First(e => e[0] == (kind ?? "flow"))[2];
            using (var dlg = new SaveFileDialog { Title = title, FileName = SafeName(name) + ext, DefaultExt = ext, Filter = "SyraBex 文件|*" + ext + "|所有文件|*.*" })
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null;
        }

        private static string SafeName(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            // Replaces each character that is invalid in a file name with an underscore, so a/b
            // becomes a_b. Empty or null names use the placeholder.
            return new string((string.IsNullOrEmpty(name) ? "未命名文件" : name).Select(ch => bad.Contains(ch) ? '_' : ch).ToArray());
        }

        private static string SaveCore(Container c, string content, bool saveAs)
        {
            string path = c.LocalFile;
            // The dialog appears for Save As or when no file is bound yet, and its title says
            // which.
            if (saveAs || string.IsNullOrEmpty(path))
                path = AskSavePath(c.Root?.FindForm(), c.Name, c.Kind, saveAs ? "另存为" : "保存");
            // A null path means the dialog was cancelled.
            bool ok = path != null && WriteWithBackup(path, content);
            if (ok) {
                c.Dirty = false;
                // Clearing Initial makes later Open calls read the file from disk.
                c.Initial = null;
                // Only a new path is recorded and reported to OnLocalFileChanged, which retitles
                // dialog windows.
                if (!string.Equals(path, c.LocalFile, StringComparison.OrdinalIgnoreCase)) {
                    c.LocalFile = path;
                    LocalFileRecordStore.RecordOpen(path, c.Kind);
                    c.OnLocalFileChanged?.Invoke(path);
                }
            }
            // A pending close is settled after every save attempt, whether it succeeded or not.
            // The callback receives the result, and the container closes only on success.
            if (c.CloseAfterSave) {
                c.CloseAfterSave = false;
                c.CloseResolved?.Invoke(ok);
                if (ok) Close(c);
            }
            // An empty string tells the page that nothing was saved.
            return ok ? path : "";
        }

        // 覆盖前把旧文件备份到 BackupStore 的 pos 目录。
        private static bool WriteWithBackup(string path, string content)
        {
            try {
                // The existing file is copied to a new backup before it is overwritten. If the
                // backup fails, nothing is written and the method returns false.
                if (File.Exists(path))
                    File.Copy(path, BackupStore.NewBackupFile("pos", Path.GetExtension(path), Path.GetFileNameWithoutExtension(path)));
                // Null content writes an empty file.
                File.WriteAllText(path, content ?? "", Utf8);
                OfflineLog.Write("已保存 " + path);
                return true;
            } catch (Exception ex) {
                OfflineLog.Write("保存失败 " + path + " " + ex.Message);
                return false;
            }
        }

        // 上云：导入为云端文件，成功后就地转云端编辑（不行时开云端编辑器并关掉本容器）。
        private static async void UploadAsync(Container c, string content)
        {
            // Repeat requests are ignored while an upload is running.
            if (c.Uploading) return;
            c.Uploading = true;
            bool ok = false;
            try {
                // Reads the site cookies from this WebView2. Without a token cookie the login page
                // opens and nothing is uploaded.
                var cookies = await c.Core.CookieManager.GetCookiesAsync(Config.SiteBaseUrl + "/");
                string token = cookies.FirstOrDefault(x => x.Name == "token")?.Value;
                if (string.IsNullOrEmpty(token)) {
                    WebViewHost.Current?.OpenModalUrl(Config.LoginUrl);
                    return;
                }
                // The content goes through a temporary .pos file named after the document, because
                // ImportAsync takes a file path.
                string file = Path.Combine(Path.GetTempPath(), SafeName(c.Name) + ".pos");
                File.WriteAllText(file, content ?? "", Utf8);
                ImportResult r;
                // The import is cancelled after 30 seconds. The cancellation surfaces as an
                // exception and is logged below.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    r = await ImportFileHelper.ImportAsync(file, string.Join("; ", cookies.Select(x => x.Name + "=" + x.Value)),
                        token, "root", "", "", cts.Token);
                if (!r.Success || string.IsNullOrEmpty(r.ChartId)) {
                    OfflineLog.Write("上云失败 " + r.Error);
                    return;
                }
                ok = true;
                // The cloud editor URL is built from the returned category, falling back to the
                // local kind.
                string url = Config.SiteBaseUrl + WebViewHostBase.EditorPrefixPublic(r.Category ?? c.Kind, false) + r.ChartId;
                OfflineLog.Write("上云完成 " + (c.LocalFile ?? c.Name) + " → " + url);
                // Unregistering first means the container is no longer found as a local editor,
                // and its RequestClose passes FormClosing without a save prompt.
                Containers.Remove(c.Root);
                if (c.SwitchToCloudInPlace == null || !c.SwitchToCloudInPlace(url)) {
                    WebViewHost.Current?.OpenDialogUrl(url);
                    c.RequestClose?.Invoke();
                }
            } catch (Exception ex) {
                OfflineLog.Write("上云异常 " + ex.Message);
            } finally {
                c.Uploading = false;
                // A close that was waiting on this container is settled with the upload result.
                if (c.CloseAfterSave) {
                    c.CloseAfterSave = false;
                    c.CloseResolved?.Invoke(ok);
                }
            }
        }

        // 请页面保存（页面收到后调 Save）。
        private static bool RequestSave(Container c, bool saveAs)
        {
            try {
                // Posts the save message. The page answers by calling Save, so the real result
                // arrives later in SaveCore; true here only means the message was posted.
                c.Core.PostWebMessageAsJson(Js.Serialize(new Dictionary<string, object> { { "poOffline", "save" }, { "saveAs", saveAs } }));
                return true;
            } catch (Exception ex) {
                OfflineLog.Write("请求页面保存失败 " + ex.Message);
                return false;
            }
        }

        public static Task<bool> InvokePageSaveAsync(Control root, CoreWebView2 core, bool saveAs)
        {
            // Completes immediately. The result says whether a save request was posted, not
            // whether the save succeeded.
            var c = Find(root, core);
            return Task.FromResult(c != null && RequestSave(c, saveAs));
        }

        // 关闭容器：不是离线编辑器返回 false（调用方照常关闭）。有未保存修改时问是否保存：
        // 保存 → 请页面保存，存好后关闭（resolved 收结果，saveLaunched 表示保存已发起）；不保存 → 直接关；取消 → resolved(false)。
        public static bool BeginContainerClose(Control root, CoreWebView2 core, Action<bool> resolved, Action saveLaunched)
        {
            var c = Find(root, core);
            if (c == null) return false;
            // A clean container closes at once, without a prompt and without calling resolved.
            if (!c.Dirty) {
                Close(c);
                return true;
            }
            var answer = MessageBox.Show(root?.FindForm(), "「" + c.Name + "」有未保存的修改，关闭前是否保存？", "SyraBex",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.No) {
                Close(c);
                return true;
            }
            if (answer == DialogResult.Yes) {
                // CloseResolved is stored before the request so SaveCore can settle it when the
                // page's Save arrives.
                c.CloseAfterSave = true;
                c.CloseResolved = resolved;
                if (RequestSave(c, false)) {
                    saveLaunched?.Invoke();
                    return true;
                }
                // If posting fails, the pending close is dropped and the caller gets false, the
                // same outcome as Cancel.
                c.CloseAfterSave = false;
            }
            resolved?.Invoke(false);
            return true;
        }

        // 关闭提示后保存超时，重试一次关闭前保存。
        public static Task<bool> RetryCloseSaveAsync(Control root, CoreWebView2 core)
        {
            var c = Find(root, core);
            if (c == null) return Task.FromResult(false);
            // Reuses the CloseResolved stored by the first attempt.
            c.CloseAfterSave = true;
            return Task.FromResult(RequestSave(c, false));
        }

        public static void ForceCloseWithoutSave(Control root)
        {
            var c = Find(root);
            if (c != null) Close(c);
        }

        private static void Close(Container c)
        {
            // Clears any pending close so a later save cannot close again, and unregisters before
            // RequestClose so FormClosing lets the close through.
            c.CloseAfterSave = false;
            Containers.Remove(c.Root);
            c.RequestClose?.Invoke();
        }

        public static void OnContainerDisposed(Control root)
        {
            if (root != null) Containers.Remove(root);
        }

        public static bool IsActiveLocalEditor(Control root)
        {
            return Find(root) != null;
        }

        public static bool IsCloudUploadInProgress(Control root)
        {
            return Find(root)?.Uploading == true;
        }

        // 打开中遮罩：盖住容器直到页面就绪。
        public static Panel AttachOpenMask(Control host, string title, bool keepDialogEditContent)
        {
            // Returns null for a missing or disposed host, and HideOpenMask accepts that null.
            if (host == null || host.IsDisposed) return null;
            var mask = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            mask.Controls.Add(new Label {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray,
                Text = "正在打开「" + title + "」…",
            });
            // Added last and brought to the front so it covers the WebView2 that fills the same
            // host.
            host.Controls.Add(mask);
            mask.BringToFront();
            return mask;
        }

        public static void HideOpenMask(Control host, Panel mask)
        {
            if (mask == null || mask.IsDisposed) return;
            try {
                host?.Controls.Remove(mask);
                mask.Dispose();
            } catch {
            }
        }

        // 窗里的 WebView2 导航完成后撤掉遮罩。
        public static void HideOpenMaskWhenReady(Form form, Panel mask)
        {
            var wv = WebViewHostBase.WebViewOf(form);
            // Without a WebView2 there is nothing to wait for, so the mask is removed at once.
            if (wv == null) {
                HideOpenMask(form, mask);
                return;
            }
            // The handler removes itself on the first completed navigation, successful or not, so
            // the mask is removed only once.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> done = null;
            done = (s, e) => {
                wv.NavigationCompleted -= done;
                HideOpenMask(form, mask);
            };
            wv.NavigationCompleted += done;
        }
    }
}
