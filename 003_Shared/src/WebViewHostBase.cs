/*
 * Hosts the add-in's web pages and keeps its local settings. Sidebar requests reuse or create an
 * Office custom task pane, and fall back to a dialog when no pane list exists or anything fails.
 * The native import flow shows a WinForms loading window, reads the site cookies through a
 * temporary WebView2, uploads the chosen file through ImportFileHelper and opens the resulting
 * editor URL. A single static hidden Control carries calls back to the UI thread, and it belongs
 * to whichever thread first constructs a host or calls UiInvoke. Settings live as one JSON
 * dictionary in settings.json, which each writer reads, changes and replaces through
 * AtomicWriteSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;

namespace SyraBex.Shared
{
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
        private readonly HostInfo _info;
        /// <summary>
        /// Static and shared by every host instance; it is created once by InitUiMarshal, and
        /// BeginInvoke on it runs actions on the thread that created its handle.
        /// </summary>
        private static Control _uiMarshal;
        /// <summary>
        /// Raw flag from SetForceUpdateMode; read it through ForceUpdateMode, which also applies
        /// the configured bypass.
        /// </summary>
        private static bool _forceUpdateMode;
        /// <summary>
        /// Lazily filled cache behind AppDataPath; null means not computed yet.
        /// </summary>
        private static string _appDataPath;
        /// <summary>
        /// Settings key whose value is a nested object mapping a platform name to a bool.
        /// </summary>
        private const string HomeRibbonGroupKey = "homeRibbonGroup";
        private static CoreWebView2Environment _sharedEnv;
        public const string ReqSourceClientValue = "web";
        public const string WorkbenchFileNavPrefix = "file:";
        public const string WorkbenchDefaultNav = "recent";
        public const string WorkbenchMyDocumentsNav = "mine";
        private static Form _workbenchHiddenRef;
        private static bool _workbenchHiddenWasMaximized;
        private Form _teamPickerForm;
        /// <summary>
        /// Win32 message for a left-button press in the non-client area, paired with the caption
        /// hit-test code below.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        public string CurrentOrgId { get; set; } = "";
        public string PendingSelectionText { get; set; } = "";
        public string CurrentImageUrl { get; set; } = "";

        private readonly object _docBindLock = new object();
        /// <summary>
        /// Keyed by window handle, each entry holding a list of forms; guarded by _docBindLock.
        /// </summary>
        private readonly Dictionary<IntPtr, List<Form>> _docBoundForms = new Dictionary<IntPtr, List<Form>>();

        public WebViewHostBase(HostInfo info)
        {
            // A null info is rejected at once because almost every member reads _info without a
            // null check.
            _info = info ?? throw new ArgumentNullException(nameof(info));
            // Runs before anything else so the marshal control is created on the constructing
            // thread.
            InitUiMarshal();
            // A failure to start login syncing is swallowed so host construction still succeeds.
            try { LoginStateSync.Start(); } catch { }
            // Bridge is only assigned when an image host is supplied; otherwise it keeps its
            // default value.
            if (_info.ImageHost != null)
            {
                Bridge = new ScriptBridge(this, _info.ImageHost);
                if (_info.MarkdownInserter != null)
                    Bridge.MarkdownInserter = _info.MarkdownInserter;
            }
        }

        /// <summary>
        /// 为每个新的 WebView 实例创建独立的 ScriptBridge。
        /// </summary>
        private ScriptBridge CreateBridgeForWebView()
        {
            // Unlike the constructor, this builds a bridge even when ImageHost is null.
            var b = new ScriptBridge(this, ImageHost);
            if (_info.MarkdownInserter != null)
                b.MarkdownInserter = _info.MarkdownInserter;
            return b;
        }

        public IImageHost ImageHost => _info.ImageHost;

        public virtual void OpenInTaskPane(string url, string titleName = null)
        {
            // The base host has no task pane, so it opens the URL as a dialog; derived hosts may
            // override this.
            OpenDialogUrl(url);
        }

        public virtual void OpenSidebar(string title, string url)
        {
            OpenSidebar(title, url, null, false);
        }

        public virtual void OpenSidebar(string title, string url, string pendingPrompt, bool autoSend)
        {
            // The prompt is rewritten from the URL before any pane exists, so both the reuse and
            // the create paths receive the composed text.
            if (!string.IsNullOrEmpty(pendingPrompt))
                pendingPrompt = AiPromptContext.ComposeByUrl(url, pendingPrompt);
            try
            {
                // Hosts without a task-pane source, or a source that returns null, use the dialog
                // path.
                if (_info.GetCustomTaskPanes == null)
                {
                    OpenDialogUrl(url);
                    return;
                }

                var panes = _info.GetCustomTaskPanes();
                if (panes == null) { OpenDialogUrl(url); return; }

                // Track the pane that is on the currently active Office window
                Microsoft.Office.Tools.CustomTaskPane pane = null;
                // Collects every pane whose title matches, including the one that ends up reused.
                var dups = new System.Collections.Generic.List<Microsoft.Office.Tools.CustomTaskPane>();

                // Get currently active window for matching
                object activeWindow = null;
                try
                {
                    // A failure here leaves activeWindow null, and then any live pane with the
                    // title counts as being on the current window.
                    activeWindow = _info.GetActiveWindow?.Invoke();
                }
                catch { }

                // Scan existing panes: find one on the current window, collect duplicates
                foreach (Microsoft.Office.Tools.CustomTaskPane p in panes)
                {
                    // Titles are compared without regard to case, so "AI" and "ai" name the same
                    // pane.
                    if (!string.Equals(p.Title, title, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Only the first live match on the active window is kept; any later matching
                    // pane still goes into dups.
                    if (pane == null)
                    {
                        bool onCurrentWindow = true;
                        if (activeWindow != null)
                        {
                            // A pane whose Window throws on access is treated as belonging to
                            // another window.
                            try { onCurrentWindow = p.Window != null && p.Window.Equals(activeWindow); }
                            catch { onCurrentWindow = false; }
                        }

                        if (onCurrentWindow)
                        {
                            var h = p.Control as TaskPaneUI.TaskPaneHost;
                            // A pane whose host control is not a TaskPaneHost or has been disposed
                            // is never reused, so it is removed with the other duplicates.
                            if (h != null && !h.IsDisposed)
                                pane = p;
                        }
                    }
                    // Every title match is added, so the removal loop below also drops dead panes
                    // on the current window, not only panes on other windows.
                    dups.Add(p);
                }

                // Remove duplicates (panes on OTHER windows with the same title)
                foreach (var d in dups)
                    if (d != pane)
                        try { panes.Remove(d); } catch { }

                if (pane != null)
                {
                    // Reuse existing pane on current window — just navigate
                    var host = (TaskPaneUI.TaskPaneHost)pane.Control;
                
                    // The pane is shown before navigation, and the pending prompt and auto-send
                    // flag are stored on the host before NavigateToUrlAsync reads them.
                    pane.Visible = true;
                    host.PendingUrl = url;
                    host.PendingAiPrompt = pendingPrompt;
                    host.AiAutoSend = autoSend;
                    // URLs containing "/support" in any case keep the three support prefixes
                    // inside the sidebar; any other URL clears prefixes left on a reused host.
                    if (url != null && url.IndexOf("/support", StringComparison.OrdinalIgnoreCase) >= 0)
                        host.StayInSidebarPrefixes = new[] { Config.SiteBaseUrl + "/support", Config.SiteBaseUrl + "/support/category/", Config.SiteBaseUrl + "/support/question" };
                    else
                        host.StayInSidebarPrefixes = null;
                    // Not awaited, so this method returns while navigation is still running.
                    host.NavigateToUrlAsync(url);
                    return;
                }

                // No matching pane on current window -> create new pane
                // This handles switching between different Office app Windows
                var newHost = new TaskPaneUI.TaskPaneHost(false);
                // A new host copies HideSidebar from the host info; the reuse path above leaves
                // that setting as it was.
                newHost.PendingUrl = url;
                newHost.HideSidebar = _info.HideSidebar;
                newHost.PendingAiPrompt = pendingPrompt;
                newHost.AiAutoSend = autoSend;
                if (url != null && url.IndexOf("/support", StringComparison.OrdinalIgnoreCase) >= 0)
                    newHost.StayInSidebarPrefixes = new[] { Config.SiteBaseUrl + "/support", Config.SiteBaseUrl + "/support/category/", Config.SiteBaseUrl + "/support/question" };

                // Adding the pane attaches the new host to Office; width and docking are set
                // afterwards on the returned pane.
                var newPane = panes.Add(newHost, title);
                newPane.Width = 456;
                newPane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;

                // async void and not awaited: bridge setup and the first navigation finish after
                // OpenSidebar has returned.
                InitAiSidebarAsync(newPane, newHost, url);
            }
            catch
            {
                // Any exception in the pane logic, including a failed Add, falls back to opening
                // the URL as a dialog.
                OpenDialogUrl(url);
            }
        }

        private async void InitAiSidebarAsync(Microsoft.Office.Tools.CustomTaskPane pane, TaskPaneUI.TaskPaneHost host, string url)
        {
            try
            {
                // The pane becomes visible before the bridge is attached; if SetBridgeAsync or
                // navigation throws, the catch hides it again.
                pane.Visible = true;
                await host.SetBridgeAsync(Bridge);
                // Navigates to the host's PendingUrl, which OpenSidebar set before this call.
                host.NavigateToUrlAsync(host.PendingUrl);
            }
            catch
            {
                try { pane.Visible = false; } catch { }
            }
        }

        public virtual void OpenImportDialog()
        {
            try { System.IO.File.AppendAllText(@"C:\Users\devuser\Desktop\import_debug.txt", $"[{DateTime.Now:HH:mm:ss.fff}] OpenImportDialog called\n"); } catch { }

            // A config flag picks the native WinForms picker over the web ImportDialog.
            if (Config.GetNativeImportEnabled())
            {
                OpenImportPicker();
                return;
            }

            ImportDialog.Show(this);
        }

        /// <summary>
        /// The caller owns the returned form and must close and dispose it; it stays open until
        /// then.
        /// </summary>
        public Form ShowLoadingForm(string text)
        {
            // 简单 WinForms 加载窗（不依赖 WebView2 / JS），整个导入流程的兜底 loading
            var screen = Screen.FromPoint(Cursor.Position);
            var loadingForm = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                BackColor = Color.White,
                ControlBox = false,
                AutoScaleMode = AutoScaleMode.None,
                Icon = PopupLogoIcon.Icon
            };
            // 先置于屏幕工作区左上角，ClientSize 为默认 DPI(96=1.0) 下的设计值，
            // 按 DPI 系数 scaleFactor 换算。
            loadingForm.Location = screen.WorkingArea.Location;
            // Falls back to 96 DPI when reading the graphics fails or returns zero or less, so
            // scaleFactor is never 0.
            float dpiX = 96f;
            try { using (var g = loadingForm.CreateGraphics()) dpiX = g.DpiX; } catch { }
            if (dpiX <= 0f) dpiX = 96f;
            // At 144 DPI, scaleFactor is 1.5, the client size becomes 450 x 180 and the progress
            // bar 27 pixels tall.
            float scaleFactor = dpiX / 96f;
            loadingForm.ClientSize = new Size(
                (int)Math.Round(300f * scaleFactor),
                (int)Math.Round(120f * scaleFactor));
            // Centers on the working area of the screen under the cursor; a 1920-wide working area
            // at X 0 and a 450-wide form give X = 735.
            loadingForm.Location = new Point(
                screen.WorkingArea.X + (screen.WorkingArea.Width - loadingForm.Width) / 2,
                screen.WorkingArea.Y + (screen.WorkingArea.Height - loadingForm.Height) / 2);
            var loadingLabel = new Label
            {
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei UI", 12f)
            };
            var progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Dock = DockStyle.Bottom,
                Height = (int)(18f * scaleFactor)
            };
            loadingForm.Controls.Add(loadingLabel);
            loadingForm.Controls.Add(progressBar);
            loadingForm.Show();
            loadingForm.Refresh();
            // Pumps pending messages so the form paints before the caller continues work on the UI
            // thread.
            System.Windows.Forms.Application.DoEvents();
            return loadingForm;
        }

        /// <summary>
        /// 原生 WinForms 导入流程：
        /// 1. OpenFileDialog 选文件
        /// 2. 弹简单 loading 窗（导入失败 / 超时也会关闭）
        /// 3. 在临时 WebView2 里取主站 cookie，复用 ImportFileHelper
        /// 4. 创建成功 → 打开编辑器
        /// 5. 任何失败 → MessageBox 提示
        /// </summary>
        public async void OpenImportPicker()
        {
            // A cancelled or empty dialog result ends the flow before any window is shown.
            string filePath = ImportFileHelper.ShowOpenFileDialog();
            if (string.IsNullOrEmpty(filePath)) return;

            var loadingForm = ShowLoadingForm("正在导入文件…");

            // The 30-second timer starts here, so time spent creating the environment and reading
            // cookies also counts, although only the parse and import calls receive the token.
            var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                var env = await GetSharedWebView2EnvAsync();

                // 复用共享 Environment 创建临时 WebView2 取主站 cookie
                string cookieHeader;
                string tokenValue;
                // The temporary control shares the same WebView2 environment, so it reads that
                // environment's cookie store; it is disposed as soon as the cookies are copied.
                using (var tmp = new Microsoft.Web.WebView2.WinForms.WebView2())
                {
                    await tmp.EnsureCoreWebView2Async(env);
                    var cookies = await tmp.CoreWebView2.CookieManager.GetCookiesAsync(Config.SiteBaseUrl + "/");
                    // No cookies at all sends the user to the login page; cookies without a
                    // "token" entry go to the diagrams page instead.
                    if (cookies == null || cookies.Count == 0)
                    {
                        // These early returns still pass through the finally block, which closes
                        // the form again inside a try that swallows any error.
                        loadingForm.Close();
                        loadingForm.Dispose();
                        OpenDialogUrl(Config.LoginUrl);
                        return;
                    }
                    tokenValue = cookies.FirstOrDefault(c => c.Name == "token")?.Value;
                    if (string.IsNullOrEmpty(tokenValue))
                    {
                        loadingForm.Close();
                        loadingForm.Dispose();
                        OpenDialogUrl(Config.DiagramsUrl);
                        return;
                    }
                    // Builds a Cookie header such as "a=1; token=xyz" from every cookie returned
                    // for the site root.
                    cookieHeader = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
                }

                // 空间选择
                string folder = "root";
                string orgId = "";
                string teamId = "";
                // Outside a team space the upload targets "root" with empty org and team ids;
                // inside one, the org id falls back to the team id, then to "".
                if (IsTeamSpace(out string curTeamId, out string curOrgId))
                {
                    // With curOrgId null and curTeamId "t1", both orgId and teamId become "t1".
                    orgId = curOrgId ?? curTeamId ?? "";
                    teamId = curTeamId ?? "";
                    folder = "root";
                }

                // "Plan.VSDX" yields "vsdx", so the Visio check below is case-insensitive and does
                // not depend on the leading dot.
                var ext = System.IO.Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
                ImportResult result;
                if (ImportFileHelper.VisioExts.Contains(ext))
                {
                    // Visio 文件：先解析再导入。
                    var definition = await VisioSdkRunner.ParseVsdxAsync(filePath, env, cookieHeader, tokenValue, cts.Token);
                    // The parsed definition is uploaded under the file name without its extension.
                    result = await ImportFileHelper.ImportDefAsync(definition, System.IO.Path.GetFileNameWithoutExtension(filePath),
                        cookieHeader, tokenValue, folder, orgId, teamId, cts.Token);
                }
                else
                {
                    result = await ImportFileHelper.ImportAsync(filePath, cookieHeader, tokenValue, folder, orgId, teamId, cts.Token);
                }

                if (result.Success && !string.IsNullOrEmpty(result.ChartId))
                {
                    // The editor URL is the site base, then a prefix chosen from the result
                    // category (defaulting to "flow") and whether a team id is set, then the chart
                    // id.
                    var editorUrl = Config.SiteBaseUrl + EditorPrefix(result.Category ?? "flow", !string.IsNullOrEmpty(teamId)) + result.ChartId;

                    // 统计：从文件新建入编辑器（仅成功路径）
                    try
                    {
                        // Analytics run only on success, and their failures are swallowed so the
                        // editor still opens.
                        AnalyticsTracker.TrackFileNewCreate(FileIdOfEditorUrl(editorUrl),
                            EditorTypeOfUrl(editorUrl), "导入文件");
                        AnalyticsTracker.NoteUiSource("导入文件");
                    }
                    catch { }

                    // 打开编辑器
                    OpenDialogUrl(editorUrl);
                }
                else
                {
                    // This specific error value shows the file-quota hint instead of a message
                    // box; the return still runs the finally block.
                    if (result.Error == "815")
                    {
                        ShowFileQuotaHintPublic("导入文件");
                        return;
                    }
                    // An empty error string becomes a generic retry message.
                    string msg = string.IsNullOrEmpty(result.Error) ? "导入失败，请重试" : result.Error;
                    System.Windows.Forms.MessageBox.Show(
                        msg,
                        "导入失败",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation here comes from the 30-second token passed to the parse and import
                // calls.
                System.Windows.Forms.MessageBox.Show(
                    "导入超时（30s），请重试。",
                    "提示",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "导入异常: " + ex.Message,
                    "提示",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            finally
            {
                // Runs on every path, including the early returns above, so the loading window
                // never outlives the flow.
                try { loadingForm.Close(); loadingForm.Dispose(); } catch { }
                cts.Dispose();
            }
        }

        public virtual void OpenAiSelectionSidebar(string type) { }
        /// <summary>
        /// 当前编辑器是否有文本选区（用于 AI chat 快捷文案判断）。默认实现返回 false。
        /// </summary>
        public virtual bool HasTextSelection() => false;
        public virtual void InsertImageFromPicker() { }

        /// <summary>
        /// 导出下载完成后的回调，默认不处理。
        /// </summary>
        protected virtual void OnExportDownloaded(string tmpFile, string pageUrl, bool isMd, bool isSvg, string latexSrc) { }

        public virtual string GetCurrentVersionString()
        {
            // Reports the version of the assembly that contains this code, or "1.0.0" if reading
            // it throws.
            try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            catch { return "1.0.0"; }
        }

        // ======== UI thread marshaling ========
        private static void InitUiMarshal()
        {
            // Created only once per process; later calls, from any thread, keep the first control.
            if (_uiMarshal == null)
            {
                _uiMarshal = new Control();
                // If handle creation fails, IsHandleCreated stays false and both invoke helpers
                // run actions directly on the calling thread.
                try { _uiMarshal.CreateControl(); } catch { }
            }
        }

        // ======== 强制更新门禁 ========
        public static bool ForceUpdateMode => _forceUpdateMode && !Config.GetForceUpdateBypass();
        public static AboutDialog.LatestVersion ForceUpdateInfo { get; private set; }
        public static void SetForceUpdateMode(bool enabled, AboutDialog.LatestVersion info)
        {
            _forceUpdateMode = enabled;
            // Passing null info keeps the previously stored info while still changing the flag.
            ForceUpdateInfo = info ?? ForceUpdateInfo;
        }

        /// <summary>
        /// Ensure an action runs on the UI thread using the host's asynchronous dispatcher.
        /// Safe to call from any thread (WebView2 callbacks, IPC threads, etc.).
        /// </summary>
        public void InvokeOnUiThread(Action action)
        {
            if (action == null) return;
            try
            {
                // BeginInvoke queues the action and returns at once; the direct call in the else
                // branch runs it synchronously on the current thread.
                if (_uiMarshal != null && _uiMarshal.IsHandleCreated && !_uiMarshal.IsDisposed)
                    _uiMarshal.BeginInvoke(action);
                else
                    action();
            }
            catch
            {
                // If the direct call in the else branch throws, the catch runs the action a second
                // time and swallows whatever it throws then.
                try { action(); } catch { }
            }
        }

        /// <summary>
        /// Static convenience wrapper for code paths that hold a Host reference rather than
        /// the WebViewHostBase instance itself. Same fallback contract.
        /// </summary>
        public static void UiInvoke(Action action)
        {
            if (action == null) return;
            try
            {
                // Unlike InvokeOnUiThread, this can create the marshal control itself, so the
                // first static caller's thread becomes its owner.
                InitUiMarshal();
                if (_uiMarshal != null && _uiMarshal.IsHandleCreated && !_uiMarshal.IsDisposed)
                    _uiMarshal.BeginInvoke(action);
                else
                    action();
            }
            catch
            {
                try { action(); } catch { }
            }
        }

        /// <summary>
        /// Invalidate a single Ribbon control on the UI thread.
        /// </summary>
        public void InvalidateRibbonOnUiThread(string controlId)
        {
            InvokeOnUiThread(() =>
            {
                // Runs on the UI thread; a missing callback is a no-op and exceptions from it are
                // swallowed.
                try { _info.InvalidateRibbonControl?.Invoke(controlId); } catch { }
            });
        }

        /// <summary>
        /// Invalidate all Ribbon controls on the UI thread.
        /// </summary>
        protected void InvalidateAllOnUiThread()
        {
            InvokeOnUiThread(() =>
            {
                try { _info.InvalidateRibbonAll?.Invoke(); } catch { }
            });
        }

        public void RefreshLoginButton()
        {
            // Both steps are queued separately, so a failure in the ribbon refresh does not stop
            // the avatar refresh.
            try { InvalidateAllOnUiThread(); } catch { }
            try { InvokeOnUiThread(RefreshDialogAvatars); } catch { }
        }

        public static void InvalidateAllRibbon()
        {
            // Does nothing when WebViewHost.Current is null or not a WebViewHostBase.
            try { (WebViewHost.Current as WebViewHostBase)?.RefreshLoginButton(); } catch { }
        }

        // ======== 本地数据目录与缓存文件 ========
        private static string AppDataPath
        {
            get
            {
                if (_appDataPath == null)
                {
                    try
                    {
                        // Uses a "SyraBex" folder under local app data and creates it on first
                        // access.
                        _appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex");
                        if (!Directory.Exists(_appDataPath))
                            Directory.CreateDirectory(_appDataPath);
                    }
                    catch
                    {
                        // If the folder cannot be found or created, files go to the temp
                        // directory, and that choice stays cached for the rest of the process.
                        _appDataPath = Path.GetTempPath();
                    }
                }
                return _appDataPath;
            }
        }

        internal static string DataDirectory => AppDataPath;

        private static string LoginNameCacheFile => Path.Combine(AppDataPath, "loginname.txt");
        private static string LoginAvatarCacheFile => Path.Combine(AppDataPath, "avatarurl.txt");
        private static string ProfileFile => Path.Combine(AppDataPath, "profile.json");
        private static string VipFile => Path.Combine(AppDataPath, "vip.json");
        private static string UserIdFile => Path.Combine(AppDataPath, "userid.txt");
        private static string OrgsFile => Path.Combine(AppDataPath, "orgs.json");
        private static string SelectedSpaceFile => Path.Combine(AppDataPath, "selected_space.json");
        private static string TeamSpaceUrlFile => Path.Combine(AppDataPath, "teamspace_url.txt");
        private static string SelectedTeamFile => Path.Combine(AppDataPath, "selected_team.json");
        private static string AvatarImageFile => Path.Combine(AppDataPath, "avatar.png");
        private static string SettingsFile => Path.Combine(AppDataPath, "settings.json");

        // ======== 设置读写 ========

        /// <summary>
        /// 先写临时文件再替换，避免写到一半留下损坏的 settings.json。
        /// </summary>
        private static void AtomicWriteSettings(string json)
        {
            // The temp name sits in the same folder as settings.json with a random suffix, for
            // example "settings.json.tmp." followed by 32 hex digits.
            string tmpFile = Path.Combine(Path.GetDirectoryName(SettingsFile) ?? AppDataPath, "settings.json.tmp." + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(tmpFile, json, Encoding.UTF8);
                // File.Replace needs an existing destination, so the first write uses Move
                // instead.
                if (File.Exists(SettingsFile))
                    File.Replace(tmpFile, SettingsFile, null);
                else
                    File.Move(tmpFile, SettingsFile);
            }
            catch
            {
                // The leftover temp file is deleted, then the error is rethrown; each caller shown
                // here swallows it, so a failed save is silent.
                try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
                throw;
            }
        }

        public static bool ReadSelectionFloatEnabled()
        {
            try
            {
                // Missing file, unreadable JSON or a missing key all yield true; only a false
                // value or the text "false" in any case turns this off.
                if (!File.Exists(SettingsFile)) return true;
                var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                // JavaScriptSerializer maps JSON true and false to bool, so the ToString branch
                // only handles values stored in other forms, such as strings.
                var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (settings != null && settings.ContainsKey("selectionFloatEnabled"))
                {
                    object value = settings["selectionFloatEnabled"];
                    if (value is bool flag) return flag;
                    if (value != null) return !value.ToString().Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return true;
        }

        public static void WriteSelectionFloatEnabled(bool enabled)
        {
            try
            {
                // Read-modify-write keeps every other key in the file, but if the existing JSON
                // cannot be parsed, Deserialize throws and nothing is saved.
                var settings = new Dictionary<string, object>();
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                    settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                }
                settings["selectionFloatEnabled"] = enabled;
                AtomicWriteSettings(new JavaScriptSerializer().Serialize(settings));
            }
            catch { }
        }

        public static bool ReadAiContextEnabled()
        {
            try
            {
                // Opt-in default: anything other than a true bool or the text "true" in any case
                // returns false.
                if (!File.Exists(SettingsFile)) return false;
                var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (settings != null && settings.ContainsKey("aiContextEnabled"))
                {
                    object value = settings["aiContextEnabled"];
                    if (value is bool flag) return flag;
                    if (value != null) return value.ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return false;
        }

        public static void WriteAiContextEnabled(bool enabled)
        {
            try
            {
                var settings = new Dictionary<string, object>();
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                    settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                }
                settings["aiContextEnabled"] = enabled;
                AtomicWriteSettings(new JavaScriptSerializer().Serialize(settings));
            }
            catch { }
        }

        public static bool ReadAutoUpdateEnabled()
        {
            try
            {
                // Same defaults as the selection-float setting: on unless explicitly false.
                if (!File.Exists(SettingsFile)) return true;
                var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (settings != null && settings.ContainsKey("autoUpdateEnabled"))
                {
                    object value = settings["autoUpdateEnabled"];
                    if (value is bool flag) return flag;
                    if (value != null) return !value.ToString().Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return true;
        }

        public static void WriteAutoUpdateEnabled(bool enabled)
        {
            try
            {
                var settings = new Dictionary<string, object>();
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                    settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                }
                settings["autoUpdateEnabled"] = enabled;
                AtomicWriteSettings(new JavaScriptSerializer().Serialize(settings));
            }
            catch { }
        }

        public static bool ReadHomeGroupEnabled(string platform)
        {
            try
            {
                // A null platform is looked up as the empty key, and any platform missing from the
                // nested object counts as enabled.
                var groups = ReadHomeGroupDict();
                if (groups != null && groups.TryGetValue(platform ?? "", out object value))
                {
                    if (value is bool flag) return flag;
                    if (value != null) return !value.ToString().Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return true;
        }

        public static void WriteHomeGroupEnabled(string platform, bool enabled)
        {
            // An empty or null platform is never written, so the empty key only appears if the
            // file already held it.
            if (string.IsNullOrEmpty(platform)) return;
            try
            {
                // Unlike the other writers, an unreadable settings file yields null here and is
                // replaced by a file holding only this group.
                var settings = ReadSettingsDict() ?? new Dictionary<string, object>();
                var groups = new Dictionary<string, object>();
                if (settings.TryGetValue(HomeRibbonGroupKey, out object existing))
                {
                    // Nested JSON objects come back from JavaScriptSerializer as string-keyed
                    // dictionaries, so existing platform entries are copied over.
                    if (existing is IDictionary<string, object> existingGroups)
                    {
                        foreach (var kv in existingGroups)
                            groups[kv.Key] = kv.Value;
                    }
                }
                groups[platform] = enabled;
                settings[HomeRibbonGroupKey] = groups;
                AtomicWriteSettings(new JavaScriptSerializer().Serialize(settings));
            }
            catch { }
            // Raised even when the write failed, and outside the try, so listeners re-read the
            // setting in either case.
            try { HomeGroupVisibilityChanged?.Invoke(platform); } catch { }
        }

        public static event Action<string> HomeGroupVisibilityChanged;

        private static Dictionary<string, object> ReadHomeGroupDict()
        {
            var settings = ReadSettingsDict();
            if (settings != null && settings.TryGetValue(HomeRibbonGroupKey, out object raw))
            {
                // Returns a copy, so callers can change it without touching the parsed settings; a
                // non-object value is treated as absent.
                if (raw is IDictionary<string, object> rawGroups)
                {
                    var groups = new Dictionary<string, object>();
                    foreach (var kv in rawGroups)
                        groups[kv.Key] = kv.Value;
                    return groups;
                }
            }
            return null;
        }

        private static Dictionary<string, object> ReadSettingsDict()
        {
            try
            {
                // Returns null for a missing file and for any read or parse error, so callers
                // cannot tell the two apart.
                if (!File.Exists(SettingsFile)) return null;
                var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                return null;
            }
        }

        public static bool ReadClientWindowMaximized()
        {
            try
            {
                // Defaults to not maximized; only a true bool or the text "true" in any case
                // restores the maximized state.
                if (!File.Exists(SettingsFile)) return false;
                var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (settings != null && settings.ContainsKey("clientWindowMaximized"))
                {
                    object value = settings["clientWindowMaximized"];
                    if (value is bool flag) return flag;
                    if (value != null) return value.ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return false;
        }

        public static void WriteClientWindowMaximized(bool maximized)
        {
            try
            {
                // Same read-modify-write as the other writers: other keys are kept, and unparsable
                // JSON stops the save.
                var settings = new Dictionary<string, object>();
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile, Encoding.UTF8);
                    settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                }
                settings["clientWindowMaximized"] = maximized;
                AtomicWriteSettings(new JavaScriptSerializer().Serialize(settings));
            }
            catch { }
        }
    }
}
