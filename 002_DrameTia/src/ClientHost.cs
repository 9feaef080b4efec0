/*
 * Adapts the shared WebView host for the standalone client. Page requests that the base would show
 * as popups are sent into the MainForm held in Shell: workbench HTML goes to the workbench tab,
 * editor and tool pages go to editor tabs, and login URLs go to a login window; anything else
 * falls through to the base. The login window rechecks login state after each navigation, and the
 * LoginAction handler, marshalled to the UI thread, then reveals the main window and runs queued
 * work. Static helpers configure each tab's WebView2 and handle recovery: lockfile cleanup, then a
 * fallback data folder whose environment GetSharedWebView2EnvAsync returns instead. Shell-using
 * members mostly reread Shell and return if it is null or disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;
using SyraBex.Shared.TemplateLibrary;

namespace SyraBex.AddinClient
{
    /// 客户端的 WebView2 宿主：共享库的 WebViewHostBase 加上客户端主窗口（MainForm）——
    /// 编辑器 / 工具页 / 工作台进主窗口页签，登录走启动页（登录后才显示主窗口），其余弹窗仍由共享库承载。
    sealed class ClientHost : WebViewHostBase, IWebViewHost, IWebCacheCleanerHost, IContainerPageUaHost
    {
        /// 客户端 UA 标记（站点据此识别客户端容器）
        const string ClientUaFlag = "SyraBexClient/1.0";
        /// <summary>
        /// UserAgentForContainerPage appends this to editor-host agents, and its IndexOf check
        /// keeps it from being added twice.
        /// </summary>
        const string ContainerUaSuffix = "(Client;wysiwyg)";
        /// <summary>
        /// LogLock serializes appends to client.log. EnvLock guards the fallback folder and its
        /// environment task, which are static so the switch lasts for the whole run.
        /// </summary>
        static readonly object LogLock = new object(), EnvLock = new object();
        static string _fallbackDataFolder;
        /// <summary>
        /// Created on the first request after the switch and reused afterwards, so all later
        /// callers share one environment.
        /// </summary>
        static Task<CoreWebView2Environment> _fallbackEnv;

        internal MainForm Shell { get; set; }

        internal ClientHost() : this(new HostInfo { PlatformName = "client" }) { }

        ClientHost(HostInfo info) : base(info)
        {
            // 登录态刷新（本实例或其它实例改了登录）→ 标题栏头像
            info.InvalidateRibbonAll = () => { var s = Shell; if (s != null && !s.IsDisposed) s.RefreshAvatar(); };
            // OnLoggedIn touches forms, so it is marshalled onto the UI thread before it runs.
            LoginAction += () => InvokeOnUiThread(OnLoggedIn);
            // 本地（离线）编辑器进主窗口页签
            SyraBex.Shared.Offline.OfflineEditorHost.OpenInHostTab = (file, kind) => { var s = Shell; return s != null && !s.IsDisposed && s.OpenLocalFileTab(file, false, kind); };
        }

        // ======== 日志 ========

        internal static void Log(string msg)
        {
            // The log file sits in the parent folder of the WebView2 data folder, and each line is
            // a millisecond timestamp, a space, then the message. Every failure is swallowed so
            // that logging never throws into callers, and the lock keeps concurrent writes within
            // this process from interleaving.
            try
            {
                string dir = Path.GetDirectoryName(WebView2DataFolder);
                Directory.CreateDirectory(dir);
                lock (LogLock)
                    File.AppendAllText(Path.Combine(dir, "client.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        // ======== 启动与登录 ========

        /// 启动页：未登录打开登录窗，已登录打开工作台页签
        internal void OpenStartup()
        {
            // An empty LoginUserName means logged out. Otherwise a workbench page opens only when
            // a live shell has none yet, so calling this again does not open a second workbench.
            if (string.IsNullOrEmpty(LoginUserName)) { ShowLoginWindow(); return; }
            var shell = Shell;
            if (shell != null && !shell.IsDisposed && !shell.HasWorkbenchTab()) OpenWorkbenchAt(WorkbenchDefaultNav);
        }

        /// 登录窗：每次页面加载完成都核对一次登录态，登上即关窗（LoginAction 负责显示主窗口并续跑暂存任务）
        internal void ShowLoginWindow()
        {
            ShowDialogWindow(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.Login,
                Title = "登录 SyraBex",
                Modal = false,
                ShowTitleBar = true,
                WhiteTitleBar = true,
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new Size(420, 570),
                LockSize = true,
                Mask = false,
                Url = Config.LoginUrl,
                OpenNewWindowInBrowser = false,
                GuardExternalNav = false,
                DisableContextMenu = true,
                OnNavigationCompleted = async (wv, ok) =>
                {
                    try
                    {
                        // A failed load or a missing core skips the check, and the next completed
                        // navigation tries again.
                        if (!ok || wv == null || wv.CoreWebView2 == null) return;
                        await CheckLoginStateAsync(wv.CoreWebView2);
                        if (string.IsNullOrEmpty(LoginUserName)) return;
                        // Closing the form fires OnFormClosed, which sees the user is now logged
                        // in and returns without cancelling anything.
                        var f = wv.FindForm();
                        if (f != null && !f.IsDisposed) f.Close();
                    }
                    catch (Exception e) { Log("登录页登录态核对失败: " + e.Message); }
                },
                OnFormClosed = () =>
                {
                    var shell = Shell;
                    if (shell == null || shell.IsDisposed || !string.IsNullOrEmpty(LoginUserName)) return;
                    // 未登录关掉登录窗：放弃暂存任务；主窗口还没显示过则退出程序
                    shell.CancelPendingImport();
                    if (!shell.Visible) shell.ExitApp();
                }
            });
        }

        /// <summary>
        /// shown is read before RevealMainWindow, so the workbench is refreshed only when the
        /// window was already showing and not on its first reveal.
        /// </summary>
        void OnLoggedIn()
        {
            var shell = Shell;
            if (shell == null || shell.IsDisposed) return;
            Log("登录完成: " + LoginUserName);
            WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.Login);
            bool shown = shell.Visible;
            shell.RevealMainWindow();
            if (shown) shell.RefreshWorkbenchPage();
            shell.RefreshAiBoardForLoginState();
            shell.RunPendingImportAfterLogin();
            shell.RunPendingShellNewAfterLogin();
        }

        /// 退出登录后刷新工作台与 AI 面板，再打开登录窗
        public new async Task LogoutAsync()
        {
            // Declared with new, so this override runs only through a ClientHost-typed reference;
            // a call through the base type runs base.LogoutAsync alone.
            await base.LogoutAsync();
            var shell = Shell;
            if (shell == null || shell.IsDisposed) return;
            shell.RefreshAiBoardForLoginState();
            shell.RefreshWorkbenchPage();
            ShowLoginWindow();
        }

        // ======== 页面进页签 ========

        /// 编辑器、工具 / AI 页进页签，工作台 HTML 进工作台页签，登录页走登录窗；其余照旧弹窗
        public override void OpenDialogUrl(string url, string loginPageUrl = null, Action<string> onNavigated = null, string htmlContent = null, (string name, object obj)? hostObject = null, string dialogTitle = null, (string name, object obj)[] extraHostObjects = null, WebViewDialog.MutexCategory category = WebViewDialog.MutexCategory.Container, double? sizeRatio = null, Form linkedCloseForm = null, Action<Form, WebView2, Panel> onDialogContentReady = null, bool showSideBar = true, bool backdropMask = false, string aiPrompt = null)
        {
            // Routing order matters. With a live shell, HTML content in the Container category
            // goes to the workbench tab first; URL-only requests are then matched as login,
            // personal-files page, and finally editor or tool page. Unmatched requests, HTML in
            // other categories, and any request made while the shell is missing or disposed reach
            // the base popup with all arguments.
            var shell = Shell;
            if (shell != null && !shell.IsDisposed)
            {
                if (htmlContent != null && category == WebViewDialog.MutexCategory.Container)
                {
                    shell.ShowWorkbenchPage(htmlContent, hostObject, extraHostObjects, dialogTitle);
                    return;
                }
                if (htmlContent == null && IsLoginUrl(url)) { ShowLoginWindow(); return; }
                // Personal-files URLs open the workbench positioned at that page's chart id
                // instead of a new tab.
                if (htmlContent == null && IsPersonalFilesPageUrl(url)) { OpenWorkbenchMyFiles(PersonalFilesChartId(url)); return; }
                if (htmlContent == null && (IsNativeEditorUrl(url) || IsToolOrAiPageUrl(url)))
                {
                    shell.OpenEditorTab(url, dialogTitle, aiPrompt);
                    return;
                }
            }
            base.OpenDialogUrl(url, loginPageUrl, onNavigated, htmlContent, hostObject, dialogTitle, extraHostObjects, category, sizeRatio, linkedCloseForm, onDialogContentReady, showSideBar, backdropMask, aiPrompt);
        }

        public override void OpenModalUrl(string url, Point? anchor = null)
        {
            // Login pages are redirected only once a shell is set. Other popups are anchored at
            // the shell centre unless the caller passed a point, and ShellCenter yields null while
            // the shell is hidden.
            if (IsLoginUrl(url) && Shell != null) { ShowLoginWindow(); return; }
            base.OpenModalUrl(url, anchor ?? ShellCenter());
        }

        /// 工作台页签已在：切过去并定位；没有则以客户端模式新建工作台页
        public override void OpenWorkbenchAt(string navKey)
        {
            string key = string.IsNullOrEmpty(navKey) ? WorkbenchDefaultNav : navKey;
            var shell = Shell;
            if (shell == null || shell.IsDisposed) return;
            // If the tab exists but cannot be activated, a fresh workbench page is built instead.
            if (shell.HasWorkbenchTab() && shell.ActivateWorkbench())
            {
                shell.PositionWorkbench(key);
                return;
            }
            TemplateLibraryHtml.Show(this, null, key, true);
        }

        /// 主窗口提到前台；隐藏在托盘时先显示，还在等登录时前置登录窗
        public override void ActivateHostWindow()
        {
            InvokeOnUiThread(() =>
            {
                var shell = Shell;
                if (shell == null || shell.IsDisposed) return;
                if (!shell.Visible) shell.Show();
                // Visible is checked again after Show; a shell that is still hidden leads to the
                // login window instead of activation.
                if (!shell.Visible) { ShowLoginWindow(); return; }   // 主窗口还在等登录
                if (shell.WindowState == FormWindowState.Minimized) shell.WindowState = FormWindowState.Normal;
                shell.Activate();
            });
        }

        /// 向当前页签页面投递消息（工作台的推送在工作台页签处于前台时发出）
        public new void PostToJs(string json)
        {
            // Posts to the active tab's core, or to any usable core when none is active, and
            // swallows post failures. Because it is declared with new, base-typed callers get the
            // base PostToJs instead.
            InvokeOnUiThread(() =>
            {
                var shell = Shell;
                if (shell == null || shell.IsDisposed) return;
                try { (shell.ActiveCoreWebView2 ?? shell.AnyUsableCore())?.PostWebMessageAsJson(json); } catch { }
            });
        }

        /// 客户端自绘弹窗（关闭确认、改名、导入确认）：在主窗口所在屏居中
        internal void ShowDialogWindow(WebViewDialog.DialogOptions options)
        {
            // A caller-supplied anchor is kept; when the shell is hidden, ShellCenter returns null
            // and the anchor stays unset.
            if (options.AnchorPoint == null) options.AnchorPoint = ShellCenter();
            WebViewDialog.Show(options);
        }

        Point? ShellCenter()
        {
            var shell = Shell;
            if (shell == null || shell.IsDisposed || !shell.Visible) return null;
            // Example: Left 100 and Width 800 give x = 100 + 400 = 500.
            return new Point(shell.Left + shell.Width / 2, shell.Top + shell.Height / 2);
        }

        // ======== WebView2 环境与页面配置 ========

        /// 共享环境；数据目录损坏切到备用目录后改用备用环境
        public new Task<CoreWebView2Environment> GetSharedWebView2EnvAsync()
        {
            // The check and the lazy create both run under EnvLock, so concurrent callers after
            // the switch share one CreateAsync task. A null browser folder uses the installed
            // runtime.
            lock (EnvLock)
            {
                if (_fallbackDataFolder == null) return base.GetSharedWebView2EnvAsync();
                return _fallbackEnv ?? (_fallbackEnv = CoreWebView2Environment.CreateAsync(null, _fallbackDataFolder));
            }
        }

        /// 初始化失败首次补救：删掉上次异常退出残留的浏览器锁文件
        internal static void TryCleanDirtyWebView2Data()
        {
            try
            {
                if (!Directory.Exists(WebView2DataFolder)) return;
                // Searches every subfolder for files named exactly lockfile. Each delete is tried
                // separately, so one locked file does not stop the rest.
                foreach (var f in Directory.GetFiles(WebView2DataFolder, "lockfile", SearchOption.AllDirectories))
                    try { File.Delete(f); Log("已清理 WebView2 锁文件: " + f); } catch { }
            }
            catch (Exception e) { Log("清理 WebView2 数据失败: " + e.Message); }
        }

        /// 初始化反复失败：本次运行改用备用数据目录
        internal static void SwitchToFallbackWebView2Data()
        {
            lock (EnvLock)
            {
                // Only the first call switches folders; later calls return without logging. The
                // fallback is the primary path plus _fallback, and a failed create is ignored.
                if (_fallbackDataFolder != null) return;
                _fallbackDataFolder = WebView2DataFolder + "_fallback";
                try { Directory.CreateDirectory(_fallbackDataFolder); } catch { }
            }
            Log("WebView2 改用备用数据目录: " + _fallbackDataFolder);
        }

        /// 所有页签共用的客户端 UA 标记
        internal static void ApplyUserAgent(CoreWebView2 core)
        {
            try
            {
                // Appends the flag only when it is absent, so repeated calls keep a single copy. A
                // null agent yields a leading space followed by the flag.
                string ua = core.Settings.UserAgent ?? "";
                if (ua.IndexOf(ClientUaFlag, StringComparison.Ordinal) < 0) core.Settings.UserAgent = ua + " " + ClientUaFlag;
            }
            catch { }
        }

        internal static void ApplyContainerPageUserAgent(CoreWebView2 core, string url) => WebViewDialog.ApplyContainerPageUserAgent(core, url);

        /// 编辑器承载页（云端编辑器、免登录绘图页）加容器标记，其余页面不改
        public string UserAgentForContainerPage(string url, string currentUserAgent)
        {
            string ua = currentUserAgent ?? "";
            // Example: for a tmp editor URL and agent X, the result is X followed by a space and
            // the suffix; passing that result back in returns it unchanged.
            if (!IsNativeEditorUrl(url) && !IsTmpEditorUrl(url)) return ua;
            return ua.IndexOf(ContainerUaSuffix, StringComparison.Ordinal) >= 0 ? ua : ua + " " + ContainerUaSuffix;
        }

        /// 页面基础脚本：埋点身份与请求来源总是注入；patch 为 true 时再加新窗口 / 弹层拦截与缩略图、白屏补丁
        internal static void ApplyWebViewBaseScripts(CoreWebView2 core, bool patch)
        {
            if (core == null) return;
            var scripts = patch
                ? new[] { TrackerInjectScript, ReqSourceClientPatchScript, WindowOpenPatchScript, IframePopupInterceptScript, Thumb200PatchScript, WhiteScreenHealScript }
                : new[] { TrackerInjectScript, ReqSourceClientPatchScript };
            // Each script is added separately and not awaited, so an exception while adding one
            // skips only that script. The scripts run on documents created after registration.
            foreach (var js in scripts)
                try { core.AddScriptToExecuteOnDocumentCreatedAsync(js); } catch { }
        }

        /// 页面可用的 poClipboard 宿主对象（成图剪贴板）
        internal static void AttachClipboardHostObject(CoreWebView2 core)
        {
            try
            {
                // The watcher is ensured before the object is exposed; any failure leaves the page
                // without poClipboard.
                ClipboardFigureWatcher.Ensure();
                core.AddHostObjectToScript("poClipboard", PoClipboard.Instance);
            }
            catch { }
        }

        /// 页签导航守卫：白名单外的 SyraBex 页交系统浏览器，用户点的外链先确认离站；新窗口留在客户端则进页签
        internal static void AttachExternalNavGuard(WebView2 wv)
        {
            var core = wv == null ? null : wv.CoreWebView2;
            if (core == null) return;
            core.NavigationStarting += (s, e) =>
            {
                try
                {
                    // Navigation proceeds when RouteNavToBrowser returns true, when it is a
                    // redirect or was not started by the user, or when the target is not external.
                    // Only a user-initiated navigation to an external URL is cancelled and sent to
                    // the confirmation prompt.
                    if (ClientNavPolicy.RouteNavToBrowser(e) || e.IsRedirected || !e.IsUserInitiated || !ExternalNav.IsExternalUrl(e.Uri)) return;
                    e.Cancel = true;
                    ExternalNav.ConfirmExternalNav(e.Uri, wv.FindForm());
                }
                catch { }
            };
            core.NewWindowRequested += (s, e) =>
            {
                try
                {
                    string uri = e.Uri;
                    // Handled is set first, so WebView2 never opens its own popup window, even for
                    // an empty URI.
                    e.Handled = true;
                    if (string.IsNullOrEmpty(uri)) return;
                    if (ExternalNav.IsExternalUrl(uri)) ExternalNav.ConfirmExternalNav(uri, wv.FindForm());
                    else if (!ClientNavPolicy.RouteNewWindowToBrowser(uri)) WebViewHost.Current?.OpenDialogUrl(uri);
                }
                catch { }
            };
        }

        /// 工具页种类：ai / mermaid / latex（按配置的工具页路径比对）；不是工具页为空串
        internal static string ToolPageKind(string url)
        {
            string path = PathOf(url);
            if (path == null) return "";
            if (path == PathOf(Config.AiUrl)) return "ai";
            if (path == PathOf(Config.MermaidUrl)) return "mermaid";
            if (path == PathOf(Config.LatexUrl)) return "latex";
            return "";
        }

        internal static bool IsToolOrAiPageUrl(string url) => ToolPageKind(url).Length > 0;

        static string PathOf(string url)
        {
            Uri u;
            // Null, relative, or non-http(s) URLs yield null; the root path / trims to an empty
            // string.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return null;
            return u.AbsolutePath.TrimEnd('/').ToLowerInvariant();
        }

        // ======== 设置页：清缓存 ========

        public void ClearWebCaches()
        {
            var shell = Shell;
            if (shell == null || shell.IsDisposed) return;
            // Each open core is cleared without awaiting, so failures of the discarded tasks are
            // not observed here.
            foreach (var core in shell.GetOpenWebCores()) _ = ClearWebViewCachesAsync(core);
        }
    }
}
