/*
 * Hosts a WebView2 browser in a task pane with an optional left icon bar, and routes the page's
 * navigations, new-window requests and downloads into the add-in. Editor, popup and personal-files
 * URLs open in separate add-in windows, external links go to a confirm dialog, and image or
 * Markdown downloads are inserted into the document. SetBridgeAsync must run first: it builds the
 * environment, registers the bridge, injected scripts and handlers, then completes _coreReady,
 * which NavigateToUrlAsync waits on. AI prompts reach the page input through injected JavaScript;
 * if the user has typed their own text, a floating bar offers the prompt instead of overwriting
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex;
using SyraBex.Shared;
using SyraBex.Shared.Svg;

namespace ImageShell.TaskPaneUI
{
    /// <summary>
    /// Task pane control that owns one WebView2 and, optionally, a 46-pixel icon column docked to
    /// its left; most public members are driven by the add-in host through the delegate properties
    /// below.
    /// </summary>
    public class TaskPaneHost : UserControl
    {
        /// <summary>
        /// The single browser instance; CoreWebView2 stays null until SetBridgeAsync finishes
        /// EnsureCoreWebView2Async, and every method checks that before touching the page.
        /// </summary>
        private WebView2 _webview;
        /// <summary>
        /// Kept so download handling can insert Markdown and images into the document; it is null
        /// until SetBridgeAsync is called, hence the null-conditional calls on it.
        /// </summary>
        private ScriptBridge _bridge;
        /// <summary>
        /// Null when the control is built with showNavBar false; BuildNavBar and the constructor
        /// rely on it being set first.
        /// </summary>
        private Panel _navBar;
        /// <summary>
        /// Last prompt this class wrote into the page input; comparing the live input against it
        /// tells plugin-written text apart from text the user typed.
        /// </summary>
        private string _lastAppliedPrompt;
        /// <summary>
        /// Created once in BuildPendingBar and reused for every show, so its callbacks are wired
        /// only once.
        /// </summary>
        private PendingSelectionFloat _pendingFloat;   // 吸附到光标的"输入框变更"提示
        /// <summary>
        /// Per-instance flag with no persistence, so a new control (for example after a restart)
        /// shows the float again.
        /// </summary>
        private bool _suppressPendingFloat;            // 用户点过「不再提示」后为 true，本会话不再弹（每次启动恢复）
        /// <summary>
        /// Holds the full untruncated prompt while the float is visible; HidePendingSelection
        /// clears it.
        /// </summary>
        private string _pendingPromptText;             //暂存的 prompt，供“使用”按钮重新发送

        /// <summary>AI 待发送的提示词（任务窗格首次创建时 WebView2 尚未就绪则先暂存，
        /// NavigationCompleted 后回放）。</summary>
        public string PendingAiPrompt { get; set; }
        /// <summary>配合 PendingAiPrompt：true 自动发送，false 仅写入输入框（由插件重新搜索后按是否与
        /// 当前输入框一致来决定写入还是弹 PendingBar）。</summary>
        public bool AiAutoSend { get; set; }

        /// <summary>
        /// 由主加载项提供当前“AI选中文本”在屏幕上的坐标（无选区时返回 Cursor.Position）。
        /// 吸顶/吸底菜单据此挂靠到光标附近。
        /// </summary>
        public Func<Point> GetSelectionScreenPosition { get; set; }

        /// <summary>返回当前活动窗口句柄（IntPtr）。用于吸附层在 Word 失去前台时隐藏，
        /// 也用于 Word 窗口移动时同步悬浮层位置。</summary>
        public Func<IntPtr> GetActiveWindowHandle { get; set; }

        /// <summary>返回当前打开的文档名（Path.GetFileName 即可）。用于悬浮条由「文档所有者判定」隐藏：
        /// 悬浮条弹出时记下当时的文档名，活动文档变化或任务窗格关闭时检查并关闭残留悬浮条。</summary>
        public Func<string> GetActiveDocumentName { get; set; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code, such as NavigateToUrlAsync, from
        /// running inline inside SetBridgeAsync when TrySetResult is called.
        /// </summary>
        private readonly TaskCompletionSource<bool> _coreReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Defaults to an empty string rather than null, so readers can test it without a null
        /// check.
        /// </summary>
        public string PendingUrl { get; set; } = "";

        /// <summary>
        /// Builds the controls but does not start WebView2; the browser stays unusable until
        /// SetBridgeAsync runs.
        /// </summary>
        public TaskPaneHost(bool showNavBar = true)
        {
            // Without the bar, only the browser fills the control and no navigation buttons or
            // account button exist.
            if (showNavBar)
            {
                _navBar = new Panel
                {
                    Dock = DockStyle.Left,
                    Width = 46,
                    BackColor = Color.FromArgb(245, 246, 247),
                    Padding = new Padding(0)
                };
                BuildNavBar();
            }
            // Filled docking takes whatever space the left-docked bar leaves.
            _webview = new WebView2();
            _webview.Dock = DockStyle.Fill;
            // The browser is added before the bar on purpose: WinForms docks the later-added
            // control first, so the bar claims its left strip and the browser fills the remaining
            // space instead of sitting underneath it.
            Controls.Add(_webview);
            if (_navBar != null)
                Controls.Add(_navBar);
            // “AI选中文本”吸附到光标的输入框变更提示（每次启动恢复，仅会话级记忆「不再提示」）
            BuildPendingBar();
        }

        /// <summary>WebView2 是否仍存活（未释放且 CoreWebView2 已就绪）。</summary>
        public bool IsAlive
        {
            // Any exception while probing the control is reported as not alive instead of being
            // thrown to the caller.
            get { try { return _webview != null && !_webview.IsDisposed && _webview.CoreWebView2 != null; } catch { return false; } }
        }

        // ==================== 输入框变更吸附悬浮提示 ====================
        private void BuildPendingBar()
        {
            // Wires the float's three buttons: Use inserts the stored prompt, Discard hides it,
            // and Disable sets the session flag that ShowPendingSelection checks.
            _pendingFloat = new PendingSelectionFloat();
            _pendingFloat.OnUse = OnUsePending;
            _pendingFloat.OnDiscard = HidePendingSelection;
            // Setting only the flag does not hide the float here; callers depend on the float
            // closing itself or on a later HidePendingSelection.
            _pendingFloat.OnDisable = () => { _suppressPendingFloat = true; };
        }

        /// <summary>在鼠标附近吸附显示（仅当选区悬浮开关开启时展示）</summary>
        public void ShowPendingSelection(string prompt)
        {
            // Four guards in order: empty prompt, session opt-out, the global float setting, and
            // forced-update mode; any one of them leaves the current float untouched.
            if (string.IsNullOrEmpty(prompt)) return;
            if (_suppressPendingFloat) return;
            if (!WebViewHostBase.ReadSelectionFloatEnabled()) return;
            // 更新模式下不弹，避免冲掉正在显示的窗格/弹窗。
            if (WebViewHostBase.ForceUpdateMode) return;
            // The full text is stored before truncation so OnUsePending sends the exact prompt,
            // not the shortened label.
            _pendingPromptText = prompt;
            // 按钮文案带截断（避免过长撑开），确切文本由“使用”再发送
            string cap = prompt.Length > 40 ? prompt.Substring(0, 40) + "…" : prompt;
            // Each delegate may be unset, so the float falls back to the mouse position, a zero
            // window handle and an empty document name.
            var pt = GetSelectionScreenPosition?.Invoke() ?? Cursor.Position;
            var hWnd = GetActiveWindowHandle?.Invoke() ?? IntPtr.Zero;
            // 记下弹出时的文档，供「文档所有者判定」：活动文档变化或任务窗格关闭时关闭残留悬浮条
            var docName = GetActiveDocumentName?.Invoke() ?? "";
            // The document name is passed in so the float can later be closed by
            // CheckFloatDocumentOwnership when a different document becomes active.
            _pendingFloat.ShowAt(pt, cap, hWnd, docName);
        }

        /// <summary>供「文档所有者判定」调用：对比活动文档与悬浮条绑定文档，不一致则关闭（并取消待弹）。</summary>
        public void CheckFloatDocumentOwnership()
        {
            // An unset delegate yields an empty name, which the float compares against the name it
            // recorded in ShowAt.
            var cur = GetActiveDocumentName?.Invoke() ?? "";
            _pendingFloat?.CheckDocumentOwnership(cur);
        }

        /// <summary>隐藏吸附悬浮层（不影响会话级「不再提示」标记）</summary>
        public void HidePendingSelection()
        {
            // The pending show is cancelled before Hide, otherwise a delayed positioning tick
            // could show the float again right after it was hidden.
            _pendingFloat?.CancelPendingShow();   // 取消延迟挂靠 timer，防止 Hide 后悬浮条被反弹
            if (_pendingFloat != null) _pendingFloat.Hide();
            // Clearing the text means a later Use click with no new prompt does nothing.
            _pendingPromptText = null;
        }

        /// <summary>「使用」：把暂存 prompt 插入输入框当前光标处</summary>
        private async void OnUsePending()
        {
            // The text is copied first because HidePendingSelection, called next, sets
            // _pendingPromptText to null.
            string prompt = _pendingPromptText;
            HidePendingSelection();
            if (string.IsNullOrEmpty(prompt)) return;
            // Exceptions are swallowed because async void would otherwise raise them on the UI
            // thread with no caller to catch them.
            try
            {
                // Inserts at the page input's caret rather than replacing it, so text the user
                // typed is kept around the inserted prompt.
                if (_webview?.CoreWebView2 != null)
                    await InsertAiPromptAtCursorAsync(_webview.CoreWebView2, prompt);
            }
            catch { }
        }

        /// <summary>
        /// Builds one flat 46-pixel button per _navItems entry, each storing its target URL in Tag,
        /// then adds an account button pinned near the bottom edge.
        /// </summary>
        private void BuildNavBar()
        {
            int iconSize = 24;
            // BringToFront after each top-docked add makes WinForms lay the buttons out in array
            // order from top to bottom.
            foreach (var (iconName, url, tooltip) in _navItems)
            {
                Button btn = new Button
                {
                    Dock = DockStyle.Top,
                    Height = 46,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = _navBar.BackColor,
                    Cursor = Cursors.Hand,
                    Tag = url
                };
                btn.FlatAppearance.BorderSize = 0;

                // A missing icon resource leaves the button without an image, but the tooltip and
                // accessible name still identify it.
                var icon = LoadIcon(iconName, iconSize);
                if (icon != null) btn.Image = icon;
                btn.ImageAlign = ContentAlignment.MiddleCenter;
                btn.Text = "";
                btn.AccessibleName = tooltip;

                var tip = new ToolTip();
                tip.SetToolTip(btn, tooltip);

                // The URL is read from Tag at click time rather than captured, so changing a
                // button's Tag changes where it navigates.
                btn.Click += (s, e) => NavigateSidebar((string)((Button)s).Tag);
                _navBar.Controls.Add(btn);
                btn.BringToFront();
            }

            // 登录/账户按钮：显示 SyraBex logo，底部突出，贴近底边
            int loginSize = 38;
            PictureBox loginBtn = new PictureBox
            {
                Size = new Size(loginSize, loginSize),
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(4, 4, 4, 8)
            };
            // Placed from the bar's height at build time; the bottom anchor then keeps it 8 pixels
            // above the bottom edge as the pane resizes.
            loginBtn.Location = new Point(4, _navBar.Height - loginSize - 8);
            var logoImg = LoadIcon("syrabex_logo", loginSize);
            if (logoImg != null) loginBtn.Image = logoImg;
            loginBtn.AccessibleName = "账户中心";
            var loginTip = new ToolTip();
            loginTip.SetToolTip(loginBtn, "账户中心");
            loginBtn.Click += (s, e) =>
            {
                // With no logged-in user name the button opens the login page; otherwise it opens
                // the settings page.
                string loginName = Globals.ThisAddIn.LoginUserName;
                // NavigateSidebar ignores the click until CoreWebView2 exists and the URL is
                // absolute.
                NavigateSidebar(string.IsNullOrEmpty(loginName) ? Config.LoginUrl : Config.SettingUrl);
            };
            _navBar.Controls.Add(loginBtn);
            loginBtn.BringToFront();
        }

        /// <summary>从共享项目资源加载图标，并缩放到指定大小。</summary>
        private static Bitmap LoadIcon(string key, int size)
        {
            try
            {
                // The key is lowercased into an embedded resource name, for example "vip" becomes
                // "SyraBex.Shared.Icons.vip.png", looked up in the assembly that defines
                // ScriptBridge.
                string name = "SyraBex.Shared.Icons." + key.ToLowerInvariant() + ".png";
                var asm = typeof(ScriptBridge).Assembly;
                using (var stream = asm.GetManifestResourceStream(name))
                {
                    // A missing resource returns null instead of throwing, and callers then skip
                    // setting the image.
                    if (stream == null) return null;
                    using (var img = new Bitmap(stream))
                    {
                        // Even at the exact size a copy is returned, because the source bitmap and
                        // its stream are disposed when the using blocks end.
                        if (img.Width == size && img.Height == size)
                            return new Bitmap(img);
                        // Other sizes are redrawn onto a transparent square with bicubic
                        // interpolation, so a 48-pixel icon becomes 24 by 24 without jagged edges.
                        var resized = new Bitmap(size, size);
                        using (var g = Graphics.FromImage(resized))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.Clear(Color.Transparent);
                            g.DrawImage(img, 0, 0, size, size);
                        }
                        return resized;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Silently does nothing before the browser is ready or when the URL is relative or
        /// malformed, so nav clicks during startup are dropped.
        /// </summary>
        private void NavigateSidebar(string url)
        {
            try
            {
                if (_webview?.CoreWebView2 != null && Uri.TryCreate(url, UriKind.Absolute, out _))
                {
                    _webview.CoreWebView2.Navigate(url);
                }
            }
            catch { }
        }

        /// <summary>
        /// Must be awaited before any page use: it creates the environment in the add-in's data
        /// folder, exposes the bridge to scripts as "bridge", injects document-start scripts, hooks
        /// all events, and only then marks the core as ready.
        /// </summary>
        public async Task SetBridgeAsync(ScriptBridge bridge)
        {
            try
            {
                _bridge = bridge;
                string dataFolder = ThisAddIn.WebView2DataFolder;
                // The data folder is created first because the environment is given this path as
                // its user data folder.
                System.IO.Directory.CreateDirectory(dataFolder);
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: dataFolder);
                await _webview.EnsureCoreWebView2Async(env);
                // The bridge is registered before any navigation so page scripts can reach it from
                // the first document.
                WebViewHostBase.ApplyDevToolsConfig(_webview.CoreWebView2, true);
                _webview.CoreWebView2.AddHostObjectToScript("bridge", bridge);
                // Failure to inject these scripts is ignored so the pane still loads, just without
                // their patches.
                try
                {
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        ThisAddIn.WindowOpenPatchScript);
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        ThisAddIn.IframePopupInterceptScript);
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        ThisAddIn.TrackerInjectScript);
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        ThisAddIn.ReqSourceClientPatchScript);  // 任务窗格也需要补丁，保证请求标记准确
                }
                catch { /* ignore script injection failure */ }
                // Every new-window request is handled here so no separate browser window opens;
                // the target is routed by URL instead.
                _webview.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    // The deferral keeps the request pending until this block ends, so Handled is
                    // in place before WebView2 continues.
                    using (var deferral = e.GetDeferral())
                    {
                        e.Handled = true;
                        string targetUrl = e.Uri;
                        // Empty or relative targets are dropped, leaving neither a new window nor
                        // a navigation.
                        if (string.IsNullOrEmpty(targetUrl) || !Uri.IsWellFormedUriString(targetUrl, UriKind.Absolute))
                            return;
                        // 外部链接一律在系统浏览器打开（任务窗格是嵌入式，不宜再开 ShareLinkForm），
                        // 不区分来源是 iframe 还是页面按钮，统一弹窗让用户选「复制 URL / 打开浏览器 / 取消」。
                        if (ExternalNav.IsExternalUrl(targetUrl))
                        {
                            // The confirm dialog is posted with BeginInvoke so it opens after this
                            // event handler returns; with no live form it is shown directly with
                            // no owner.
                            var owner = _webview.FindForm();
                            if (owner != null && !owner.IsDisposed)
                                owner.BeginInvoke(new System.Action(() => ExternalNav.ConfirmExternalNav(targetUrl, owner)));
                            else
                                ExternalNav.ConfirmExternalNav(targetUrl, null);
                            return;
                        }
                        // AI 工具弹窗子地址 / iframe：走加载项 ShowModalUrl，已打开则激活不新建
                        if (WebViewHostBase.IsSidebarPopupUrl(targetUrl))
                        {
                            // Popup URLs go to the add-in's modal window on the UI thread; if the
                            // add-in is null the request is simply dropped.
                            var host = Globals.ThisAddIn;
                            if (host != null)
                                _webview.BeginInvoke(new System.Action(() =>
                                    host.OpenModalUrl(targetUrl)));
                            return;
                        }
                        // 思维导图/流程图编辑器 URL（/mindmap/、/diagraming/）：走加载项弹窗
                        if (targetUrl.IndexOf("/mindmap/", StringComparison.OrdinalIgnoreCase) >= 0
                            || targetUrl.IndexOf("/diagraming/", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var host = Globals.ThisAddIn;
                            if (host != null)
                                _webview.BeginInvoke(new System.Action(() =>
                                    host.OpenDialogUrl(targetUrl, null, null, null, null, null, null,
                                        WebViewDialog.MutexCategory.Other,
                                        null, null, null, true, false, null)));
                            return;
                        }
                        // Anything not caught above opens inside the task pane itself instead of a
                        // new window.
                        _webview.CoreWebView2.Navigate(targetUrl);
                    }
                };
                // Downloads are intercepted so exported images and Markdown go into the document
                // instead of the file system.
                _webview.CoreWebView2.DownloadStarting += OnDownloadStarting;
                Globals.ThisAddIn.ConfigureAddinWebView(_webview);
                // 拦截编辑器/弹窗类导航 — 改为在独立弹窗中打开
                _webview.CoreWebView2.NavigationStarting += (s, ne) =>
                {
                    try
                    {
                        string uri = ne.Uri;
                        // Blank pages, including the startup about:blank, are always allowed
                        // through.
                        if (string.IsNullOrEmpty(uri) || uri == "about:blank") return;
                        // 用户主动点击的外部链接一律在系统浏览器打开
                        if (ExternalNav.IsExternalUrl(uri) && ne.IsUserInitiated)
                        {
                            ne.Cancel = true;  // 取消在 WebView 内部导航，确保不会覆盖当前内容
                            var owner = _webview.FindForm();
                            if (owner != null && !owner.IsDisposed)
                                owner.BeginInvoke(new System.Action(() => ExternalNav.ConfirmExternalNav(uri, owner)));
                            else
                                ExternalNav.ConfirmExternalNav(uri, null);
                            return;
                        }
                        // The checks below are ordered, so a URL matching both the editor paths
                        // and a popup rule is treated as an editor.
                        bool shouldModal = false;
                        bool isMyFiles = false;     // 命中个人文件页标志
                        string chartForMyFiles = null;
                        // 1. 思维导图/流程图等编辑器 `/mindmap/`、`/diagraming/`
                        if (uri.IndexOf("/mindmap/", StringComparison.OrdinalIgnoreCase) >= 0
                            || uri.IndexOf("/diagraming/", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            shouldModal = true;
                        }
                        // 2. AI 工具弹窗类 URL（由 IsSidebarPopupUrl 判定）
                        else if (WebViewHostBase.IsSidebarPopupUrl(uri))
                        {
                            shouldModal = true;
                        }
                        // 3. 个人文件页 → 加载项侧的“我的文件”浮层
                        else if (WebViewHostBase.IsPersonalFilesPageUrl(uri))
                        {
                            shouldModal = true;
                            isMyFiles = true;
                            // The chart id taken from the URL is passed on so the files window can
                            // open on that item.
                            chartForMyFiles = WebViewHostBase.PersonalFilesChartId(uri);
                        }
                        if (shouldModal)
                        {
                            // Cancelling keeps the current pane page in place while the target
                            // opens elsewhere.
                            ne.Cancel = true;  // 取消在 panel 内的导航
                            // 清掉 sidebar 残留的 TARGET_AREA 标记，避免误识别
                            try
                            {
                                // The script's task is observed through ContinueWith so any
                                // failure is swallowed instead of going unobserved.
                                _webview.CoreWebView2.ExecuteScriptAsync(
                                    "try{sessionStorage.removeItem('__po_open_target');sessionStorage.removeItem('__po_open_target_t');}catch(e){}")
                                    .ContinueWith(t => { try { _ = t.Result; } catch { } });
                            }
                            catch { }
                            // 在独立窗口中打开
                            if (isMyFiles)
                                Globals.ThisAddIn.OpenWorkbenchMyFiles(chartForMyFiles);          // 个人文件页
                            else if (WebViewHostBase.IsSidebarPopupUrl(uri))
                                Globals.ThisAddIn.OpenModalUrl(uri); // 子地址/iframe → 共享逻辑，已开则激活
                            else
                                Globals.ThisAddIn.OpenDialogUrl(uri, null, null, null, null, null, null,
                                    WebViewDialog.MutexCategory.Other,
                                    null, null, null, true, false, null); // 编辑器 /mindmap、/diagraming
                        }
                    }
                    catch { }
                };
                // Runs after every completed navigation: it updates login state from the page URL
                // and replays a prompt stored before the browser was ready.
                _webview.CoreWebView2.NavigationCompleted += async (s2, e2) =>
                {
                    try
                    {
                        CoreWebView2 view = _webview.CoreWebView2;
                        string pageUrl = view.Source?.ToString() ?? "";
                        // Reaching the login page clears stored login state; any other site page
                        // triggers a login check, which is started without being awaited.
                        if (WebViewHostBase.IsLoginUrl(pageUrl))
                            ThisAddIn.ClearLoginState();
                        else if (WebViewHostBase.IsSiteUrl(pageUrl))
                            Globals.ThisAddIn.CheckLoginStateAsync(view);

                        // 页面就绪后回放 AI 待发送提示词（WebView2 首次创建写 pending 的场景）。
                        var pendingPrompt = PendingAiPrompt;
                        bool pendingAuto = AiAutoSend;
                        if (!string.IsNullOrEmpty(pendingPrompt))
                        {
                            // The pending values are cleared before awaiting, so a navigation that
                            // completes during the await cannot replay the same prompt twice.
                            PendingAiPrompt = null;
                            AiAutoSend = false;
                            if (pendingAuto)
                            {
                                // 自动发送：直接写入并发送
                                await ApplyAiPromptCoreAsync(view, pendingPrompt, true);
                            }
                            else
                            {
                                // 非自动发送：输入框为空或与上次写入一致 → 直接写回不弹菜单；否则弹 PendingBar
                                await ApplyAiPromptAsync(pendingPrompt, false);
                            }
                        }
                    }
                    catch { }
                };
                // Handlers are all attached before this first navigation, so it already passes
                // through NavigationCompleted.
                _webview.CoreWebView2.Navigate("about:blank");
                // 标记 CoreWebView2 已就绪
                _coreReady.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // 将完整错误写入日志文件供排查
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "SyraBex", "webview_error.log"),
                    DateTime.Now + " | " + ex.GetType() + ": " + ex.Message + "\n" + ex.StackTrace);
                // The error is logged to a file first and then rethrown wrapped, so the caller
                // sees the failure and the original exception stays as InnerException.
                throw new InvalidOperationException(
                    "WebView2 初始化失败（请确认已安装 Edge/WebView2 运行时）: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Async void: callers cannot await it, and all failures, including a timeout before the
        /// browser is ready, are swallowed.
        /// </summary>
        public async void NavigateToUrlAsync(string url)
        {
            try
            {
                // 若冷启动超时放行时 CoreWebView2 尚未就绪，等待其初始化完成（最多15秒），
                // 避免“左侧加载栏内容显示不出来”。
                if (_webview?.CoreWebView2 == null)
                {
                    // Waits for whichever comes first, readiness or 15000 ms; if the core is still
                    // null after that, the navigation is dropped.
                    await Task.WhenAny(_coreReady.Task, Task.Delay(15000));
                    if (_webview?.CoreWebView2 == null) return;
                }
                // Relative or malformed URLs are ignored rather than passed to Navigate.
                if (Uri.TryCreate(url, UriKind.Absolute, out _))
                    _webview.CoreWebView2.Navigate(url);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>读 WebView2 页面当前的AI提示词输入框（getInput().prompt）。
        /// 返回 prompt 字符串；null 表示读取失败（页面无 API/JS 异常）。</summary>
        public async Task<string> GetAiInputAsync()
        {
            // Null means the value could not be read, which callers treat differently from an
            // empty string.
            if (_webview?.CoreWebView2 == null) return null;
            try
            {
                // The script returns a JSON string of {prompt: ''} when the page API is missing or
                // throws, so a page without the API reads as an empty input, not as a failure.
                const string js =
                    "(function(){try{if(window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.getInput==='function'){"
                    + "var r=window.SyraBexWordAddinAI.getInput();return JSON.stringify(r||{prompt:''});}"
                    + "}catch(e){}return JSON.stringify({prompt:''});})();";
                // ExecuteScriptAsync returns the script result as JSON; because the script itself
                // returns a JSON string, the result is a quoted string holding JSON.
                var r = await _webview.CoreWebView2.ExecuteScriptAsync(js);
                if (string.IsNullOrEmpty(r)) return null;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Hence two passes: the first unwraps the quoted string, and the second parses the
                // object inside it.
                var s = ser.Deserialize<string>(r);
                var o = ser.Deserialize<Dictionary<string, object>>(s);
                // A null prompt value becomes an empty string, and a missing key also returns an
                // empty string.
                if (o != null && o.TryGetValue("prompt", out var pobj))
                    return pobj?.ToString() ?? "";
                return "";
            }
            catch { return null; }
        }

        /// <summary>把文本写入页面的AI输入框并可选自动发送。
        /// - promptOrEmpty 为空 → 停止搜索：清空输入框（若当前输入框内容是插件上次写入的）。
        /// - autoSend=true → 直接写入并发送，不看输入框是否为空也不看插件标记。
        /// - autoSend=false → 先看输入框：空 / 或内容 == 上次插件写入的 → 直接写入，不显示菜单；
        ///   否则是用户手输内容 → 弹吸顶/吸底 PendingBar 让用户点击「使用」再写入。</summary>
        public async Task ApplyAiPromptAsync(string prompt, bool autoSend)
        {
            // Every failure is swallowed, so callers never learn whether the prompt reached the
            // page.
            try
            {
                // Line endings are normalised to \n, so "a\r\nb" and "a\rb" both become "a\nb";
                // this also keeps comparisons with _lastAppliedPrompt consistent.
                prompt = (prompt ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
                if (_webview?.CoreWebView2 == null)
                {
                    // webview 尚未就绪：写入 pending，暂存后 NavigationCompleted 会回放
                    PendingAiPrompt = prompt;
                    AiAutoSend = autoSend;
                    return;
                }
                // ---- 停止搜索：清空输入框（前提：当前输入框是插件上次写入的）----
                if (string.IsNullOrEmpty(prompt))
                {
                    var curEmpty = await GetAiInputAsync();
                    // The input is cleared only if it still holds exactly what the plugin last
                    // wrote; if the user edited it, it is left as is, and a failed read (null)
                    // also leaves it alone.
                    if (curEmpty != null && curEmpty == _lastAppliedPrompt)
                    {
                        await ApplyAiPromptCoreAsync(_webview.CoreWebView2, "", false);
                        _lastAppliedPrompt = null;
                    }
                    // The float is hidden in both cases, so a stopped search never leaves a stale
                    // offer on screen.
                    HidePendingSelection();
                    return;
                }

                // ---- 强制发送：直接写入并发送 ----
                if (autoSend)
                {
                    // Auto-send overwrites whatever the input holds and records the prompt as
                    // plugin-written.
                    await ApplyAiPromptCoreAsync(_webview.CoreWebView2, prompt, true);
                    _lastAppliedPrompt = prompt;
                    return;
                }

                // 非强制：先读当前输入框
                var cur = await GetAiInputAsync();

                // ---- 输入框为空 或 内容 == 上次插件写入的：直接写入，不显示菜单 ----
                if (cur == null || cur == "" || cur == _lastAppliedPrompt)
                {
                    await ApplyAiPromptCoreAsync(_webview.CoreWebView2, prompt, false);
                    _lastAppliedPrompt = prompt;
                    return;
                }

                // ---- 输入框有内容且不是插件写入的（用户在手输）：弹吸顶/吸底 PendingBar ----
                ShowPendingSelection(prompt);
            }
            catch { }
        }

        // -------- AI提示词注入（可注入目标地址，供非sidebar额外webview复用） --------

        private Task ApplyAiPromptCoreAsync(CoreWebView2 core, string prompt, bool autoSend)
        {
            // Returns an already finished task in every case: the script is handed to the UI
            // thread and not awaited, so callers cannot wait for the input to change.
            if (core == null) return Task.CompletedTask;
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Serialising the prompt as JSON makes quotes, backslashes and newlines safe to
                // place inside the script text.
                string jsonArg = ser.Serialize(new { prompt });
                // The script retries up to 40 times at 200 ms, about 8 seconds, for the page's
                // setInput; it sends only when setInput did not return false, and it stops quietly
                // after the last try.
                string js =
                    "(function(){var data=" + jsonArg + ";"
                    + "var autoSend=" + (autoSend ? "true" : "false") + ";"
                    // setInput 可能尚未挂载，需轮询等待，最长约 8 秒
                    + "var tries=0,maxTries=40;"
                    + "function tick(){try{if(window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.setInput==='function'){"
                    + "var ok=window.SyraBexWordAddinAI.setInput(data);"
                    + "if(ok!==false){if(autoSend){try{window.SyraBexWordAddinAI.send();}catch(e){}}return;}}}catch(e){}"
                    + "if(++tries>=maxTries) return;"
                    + "setTimeout(tick,200);}"
                    + "tick();})();";
                // The call is marshalled to the UI thread, and any exception from
                // ExecuteScriptAsync is dropped.
                WebViewHostBase.UiInvoke(new System.Action(() => { try { core.ExecuteScriptAsync(js); } catch { } }));
            }
            catch { }
            return Task.CompletedTask;
        }

        /// <summary>将 prompt 插入输入框当前光标/选区位置（即在原 prompt 的光标处插入）。</summary>
        private async Task InsertAiPromptAtCursorAsync(CoreWebView2 core, string insertText)
        {
            try
            {
                // JS 单引号转义：\ → \\，' → \'，\n → \\n，\r → \\r
                string jsSafe = (insertText ?? "")
                    .Replace("\\", "\\\\")
                    .Replace("'", "\\'")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r");
                // 先取当前页面的 SyraBexWordAddinAI.getInput()，将 insertText 插入到光标/选区位置，
                // 再整体写回；若不支持选区状态（老版本页面），退化为直接 setInput({prompt: insertText})。
                string js =
                    "(function(){try{if(window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.getInput==='function'){" +
                    "var r=window.SyraBexWordAddinAI.getInput();" +
                    "if(r && typeof r.prompt==='string'){" +
                    "var s=r.selection||{start:r.prompt.length,end:r.prompt.length};" +
                    "var before=r.prompt.slice(0,s.start);" +
                    "var after=r.prompt.slice(s.end);" +
                    "var newPrompt=before+'" + jsSafe + "'+after;" +
                    "if(typeof window.SyraBexWordAddinAI.setInput==='function'){" +
                    "window.SyraBexWordAddinAI.setInput({prompt:newPrompt});}return;}" +
                    "}}catch(e){}" +
                    "try{" +
                    "if(window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.setInput==='function'){" +
                    "window.SyraBexWordAddinAI.setInput({prompt:'" + jsSafe + "'});}" +
                    "}catch(e){}})();";
                // Unlike ApplyAiPromptCoreAsync this runs once and is awaited; if the page API is
                // not present yet, nothing is inserted.
                await core.ExecuteScriptAsync(js);
            }
            catch { }
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
        {
            // The file type is judged from the suggested file path, plus the MIME type for SVG and
            // Markdown.
            string resultFile = args.ResultFilePath;
            string mimeType = "";
            // The MimeType property is read through reflection, so its absence or a read error
            // leaves an empty string instead of throwing.
            try { mimeType = (string)args.GetType().GetProperty("MimeType")?.GetValue(args) ?? ""; } catch { }
            bool isRaster  = resultFile.EndsWith(".png",  StringComparison.OrdinalIgnoreCase) || resultFile.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || resultFile.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
            bool isSvg  = resultFile.EndsWith(".svg",  StringComparison.OrdinalIgnoreCase) || mimeType.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);
            bool isMd   = resultFile.EndsWith(".md",   StringComparison.OrdinalIgnoreCase) || resultFile.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase) || mimeType.Equals("text/markdown", StringComparison.OrdinalIgnoreCase) || mimeType.Equals("text/x-markdown", StringComparison.OrdinalIgnoreCase);
            // Any other type only has Handled set, which turns off WebView2's default download
            // dialog; the code does not redirect or insert it.
            if (!isRaster && !isSvg && !isMd) { args.Handled = true; return; }

            args.Handled = true;
            string tmpDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SyraBex", "Downloads");
            // Matched files go to a fixed folder under local application data, which is created if
            // missing.
            System.IO.Directory.CreateDirectory(tmpDir);

            // The 17-digit millisecond timestamp gives every export its own name, so two quick
            // exports do not overwrite each other.
            string ts = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // SVG always uses .svg; Markdown and raster keep the suggested extension, so
            // "chart.jpg" stays .jpg, and without a dot they fall back to .md or .png.
            string safeExt = isSvg ? ".svg"
                : isMd  ? (resultFile.Contains(".")
                    ? System.IO.Path.GetExtension(resultFile)
                    : ".md")
                : (resultFile.Contains(".") ? System.IO.Path.GetExtension(resultFile) : ".png");
            string safeName = "export_" + ts + safeExt;
            string tmpFile = System.IO.Path.Combine(tmpDir, safeName);
            // Setting ResultFilePath before returning makes WebView2 save the file at this
            // temporary path.
            args.ResultFilePath = tmpFile;

            var download = args.DownloadOperation;
            // The page URL is captured now so the inserted image can be tagged with its source
            // even if the pane navigates later.
            string pageUrl = _webview.CoreWebView2?.Source ?? "";

            // All work waits for Completed, because the file is not fully written until then.
            download.StateChanged += (sender2, e2) =>
            {
                if (download.State == CoreWebView2DownloadState.Completed)
                {
                    try
                    {
                        if (System.IO.File.Exists(tmpFile))
                        {
                            string dataUri = null;

                            if (isMd)
                            {
                                // Markdown：读取文件内容，走 InsertMarkdown 直写 Word
                                string mdContent = System.IO.File.ReadAllText(tmpFile);
                                // The temporary file is deleted before insertion, because the
                                // Markdown is already held in memory.
                                try { System.IO.File.Delete(tmpFile); } catch { }
                                _bridge?.InsertMarkdown(mdContent, safeName);
                            }
                            else if (isSvg)
                            {
                                // 首选：将 SVG 转换为 EMF，作为可编辑图片插入
                                string emfPath = null;
                                // A failed conversion is swallowed and treated like an empty path,
                                // which switches to the raw-SVG branch below.
                                try { emfPath = EmfInserter.ConvertSvgToEmf(tmpFile); } catch { }
                                if (!string.IsNullOrEmpty(emfPath))
                                {
                                    try
                                    {
                                        byte[] emfBytes = System.IO.File.ReadAllBytes(emfPath);
                                        dataUri = Convert.ToBase64String(emfBytes);
                                        // The bytes are passed as plain base64 with format "emf",
                                        // and both the EMF and the downloaded SVG are deleted in
                                        // finally even if insertion throws.
                                        _bridge?.InsertImage(dataUri, safeName, pageUrl, "", "", format: "emf", pageLabel: "", forExport: true, autoSelected: false, modSeq: "", messageId: "");
                                    }
                                    finally
                                    {
                                        try { System.IO.File.Delete(emfPath); } catch { }
                                        try { System.IO.File.Delete(tmpFile); } catch { }
                                    }
                                }
                                else
                                {
                                    // 回退：转换失败时直接插入 SVG 文件
                                    try
                                    {
                                        byte[] bytes = System.IO.File.ReadAllBytes(tmpFile);
                                        dataUri = Convert.ToBase64String(bytes);
                                        _bridge?.InsertImage(dataUri, safeName, pageUrl, "", "", format: "svg", pageLabel: "", forExport: true, autoSelected: false, modSeq: "", messageId: "");
                                    }
                                    finally
                                    {
                                        try { System.IO.File.Delete(tmpFile); } catch { }
                                    }
                                }
                            }
                            else
                            {
                                // Raster files are inserted as base64 and then deleted; a failure
                                // skips the delete and goes to the catch below.
                                byte[] bytes = System.IO.File.ReadAllBytes(tmpFile);
                                string pngData = Convert.ToBase64String(bytes);
                                _bridge?.InsertImage(pngData, safeName, pageUrl, dataUri, "", format: "png", pageLabel: "", forExport: true, autoSelected: false, modSeq: "", messageId: "");
                                System.IO.File.Delete(tmpFile);
                            }

                            // 非 Markdown 格式图片插入成功后关闭 sidebar
                            if (!isMd)
                                Globals.ThisAddIn.HideTaskPane();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The log write is wrapped on its own so a logging failure cannot prevent
                        // the warning message from showing.
                        try
                        {
                            System.IO.File.AppendAllText(
                                System.IO.Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "SyraBex", "svg_insert_error.log"),
                                DateTime.Now + " | 导出SVG写入Word失败: " + ex.Message + "\n");
                        }
                        catch { }
                        MessageBox.Show("SVG 转 EMF 插入失败：" + ex.Message,
                            "SyraBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else if (download.State == CoreWebView2DownloadState.Interrupted)
                {
                    // Interrupted downloads remove any partial temporary file; other non-final
                    // states are ignored.
                    try { if (System.IO.File.Exists(tmpFile)) System.IO.File.Delete(tmpFile); } catch { }
                }
            };
        }

        /// <summary>
        /// Static and read-only, so every instance shares the same buttons. Each entry is an icon
        /// resource key, the URL stored in the button's Tag, and text used as both tooltip and
        /// accessible name; array order is the top-to-bottom button order.
        /// </summary>
        private static readonly (string iconName, string url, string tooltip)[] _navItems = {
            ("vip",      Config.VipUrl,             "会员权益"),
            ("template", Config.TemplateCreateUrl,  "模板资源"),
            ("help",     Config.HelpCenterUrl,      "帮助中心"),
            ("contact",  Config.ContactUrl,         "联系客服"),
            ("about",    Config.AboutUrl,           "关于"),
        };
    }
}
