using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyraBex.Shared;
using SyraBex.Shared.Offline;
using SyraBex.Shared.TemplateLibrary;

namespace SyraBex
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, SyraBex.Shared.IWebViewHost, SyraBex.Shared.IFileAssociationHost
    {
        // 加载项 UA 平台标记
        internal const string AddinUAFlag = "SyraBexAddin_word/1.0";

        // 注入到每个 WebView2 实例的加载项环境标识，避免页面脚本读取 Util.isSyraBexXxxAddinEnvironment 时抛异常
        internal static readonly string AddinEnvScript =
            @"
(function () {
    try {
        window.__PO_ADDIN__ = {
            version: '1.0',
            platform: 'word',
            webview: true,
            channel: 'office-word'
        };
        // 网页端容器探测兼容层：编辑器/会员弹窗等页面按约定读取 Util.isSyraBexXxxAddinEnvironment
        // 判断「是否运行在对应加载项容器」来决定自绘弹窗还是调插件弹窗。此处暴露全部平台判定，
        // 仅当前容器返回 true；只补缺失方法、不覆盖页面自身已定义的实现。
        // 说明：经此兼容路径打开的是插件会员弹窗，不携带页面内详细触发来源（页面侧将收敛为
        // 自绘弹窗并自行上报来源），插件侧不在此追加来源埋点，保持现有以 url/上下文为准的来源埋点。
        // 页面加载期可能整体重建 window.Util（覆盖宿主 document-start 挂载的方法），故加轻量守护
        // 在加载窗口内持续补漏，避免「点击会员限制瞬间方法恰好缺失」再抛 not a function。
        var __poP = (window.__PO_ADDIN__ && window.__PO_ADDIN__.platform) || '';
        window.Util = window.Util || {};
        function __poIsAddin(plat) { return __poP === plat; }
        function __poEnsureAddinUtil() {
            if (!window.Util || typeof window.Util !== 'object') window.Util = {};
            if (typeof window.Util.isSyraBexWordAddinEnvironment !== 'function')
                window.Util.isSyraBexWordAddinEnvironment = function () { return __poIsAddin('word'); };
            if (typeof window.Util.isSyraBexExcelAddinEnvironment !== 'function')
                window.Util.isSyraBexExcelAddinEnvironment = function () { return __poIsAddin('excel'); };
            if (typeof window.Util.isSyraBexPPTAddinEnvironment !== 'function')
                window.Util.isSyraBexPPTAddinEnvironment = function () { return __poIsAddin('ppt'); };
            if (typeof window.Util.isSyraBexPowerPointAddinEnvironment !== 'function')
                window.Util.isSyraBexPowerPointAddinEnvironment = function () { return __poIsAddin('ppt'); };
        }
        __poEnsureAddinUtil();
        var __poUtilTimer = setInterval(function () {
            if (window.__PO_UTIL_WATCH_OFF__) { clearInterval(__poUtilTimer); return; }
            __poEnsureAddinUtil();
        }, 1000);
        window.addEventListener('load', function () {
            window.setTimeout(function () { window.__PO_UTIL_WATCH_OFF__ = true; clearInterval(__poUtilTimer); }, 30000);
        });
    } catch (e) {}
})();
";
        SyraBex.Shared.WebViewHostBase _host;
        ImageShell.TaskPaneUI.TaskPaneHost _taskPaneHost;
        // 原始鼠标钩子：划选浮动栏的按下/抬起；WPS 下另识别图形双击
        ImageShell.WordMouseHook _mouseHook;
        // 最近一次双击的屏幕坐标，用于吞掉第一次后在原位补发双击让原image编辑器真正弹出
        Point _lastWpsDblClickPoint;
        // 抑制补发双击被我们的处理器再次接住
        DateTime _replayWpsDblClickUntil = DateTime.MinValue;
        // WPS 图形双击去重（短时间内重复触发只处理一次）
        DateTime _lastWpsDblClickHandledAt = DateTime.MinValue;
        // ---- 划选浮动栏 ----
        SyraBex.Shared.SelectionFloatBar _floatBar;
        bool _downOverFloat;       // 本次鼠标按下位置是否命中浮动栏
        bool _downWhileMenuOpen;   // 本次按下时菜单是否已打开（→ 释放统一收起菜单）
        Point _lastMouseDown;      // 本次按下坐标（屏幕坐标），用于区分「点击」与「拖拽选词」
        const int _DragSelectThresholdSq = 10 * 10; // 拖拽选词判定：按下/抬起坐标距离的平方阈值（>=10 视为拖拽）
        const string AiMenuCaption = "AI生成";
        const string AiMenuTag = "SyraBex_AIGenerate_Menu";

        readonly System.Collections.Generic.List<CommandBarPopup> _aiMenuPopups = new System.Collections.Generic.List<CommandBarPopup>();
        readonly System.Collections.Generic.List<CommandBarButton> _aiMenuButtons = new System.Collections.Generic.List<CommandBarButton>();
        bool? _lastSelHadNormal; // 选区状态缓存：跨过 true/false 边界才刷新 Ribbon 按钮，避免频繁 InvalidateControl 导致 WPS 返回错误类型

        // AI 菜单登录拦截：点击「AI生成」未登录时记下指令，登录成功后回调继续执行
        string _pendingAiCommand;
        string _lastAiClickCommand;
        DateTime _lastPushTraceUtc = DateTime.MinValue;
        int _lastAiClickTick = int.MinValue;

        // 待替换的图片及其唯一 ID
        Microsoft.Office.Interop.Word.InlineShape _pendingReplaceShape;
        string _pendingReplaceId;

        // 公开接口：宿主的脚本桥接对象
        // <returns>宿主当前的脚本桥接对象；宿主未就绪时返回 null</returns>
        public ScriptBridge Bridge => _host?.Bridge;

        // 公开接口：网页端 JS 主动触发图片替换（保存成功后调用）
        // <returns>目标图片所在的 InlineShape；无待替换目标时为 null</returns>
        public Microsoft.Office.Interop.Word.InlineShape PendingReplaceShape
        {
            // <returns>当前待替换的 InlineShape；无待替换目标时为 null</returns>
            get { return _pendingReplaceShape; }
            // <param name="value">要设置的待替换 InlineShape；传 null 表示无替换目标</param>
            set { _pendingReplaceShape = value; }
        }

        // 公开接口：获取当前待替换图片的唯一 ID（用于文档嵌入模式下精准替换）
        // <returns>当前待替换图片的唯一 ID；无待替换目标时为 null</returns>
        public string PendingReplaceId
        {
            // <returns>当前待替换图片的唯一 ID；无待替换目标时为 null</returns>
            get { return _pendingReplaceId; }
            // <param name="value">要设置的待替换图片唯一 ID；传 null 表示无替换目标</param>
            set { _pendingReplaceId = value; }
        }

        // <returns>共享 WebView2 环境；宿主未就绪时解析为 null</returns>
        public System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> GetSharedWebView2EnvAsync()
        {
            return _host?.GetSharedWebView2EnvAsync() ?? System.Threading.Tasks.Task.FromResult<Microsoft.Web.WebView2.Core.CoreWebView2Environment>(null);
        }

        // <param name="form">要托管并跟随主窗口的宿主窗体</param>
        public void RegisterWebViewForm(Form form)
        {
            _host?.RegisterWebViewForm(form);
        }

        // <param name="webview">WebView2 实例，应用容器公共的配置</param>
        public void ConfigureAddinWebView(Microsoft.Web.WebView2.WinForms.WebView2 webview)
        {
            _host?.ConfigureAddinWebView(webview);
        }

        // 公开接口：「我所在的组织」菜单数据的 JSON（宿主缓存）
        // <returns>缓存的菜单数据 JSON；宿主未就绪时为 null</returns>
        public string LoginOrgsJson => _host?.LoginOrgsJson;

        // <param name="json">菜单数据 JSON</param>
        public void SetOrgsJson(string json)
        {
            _host?.SetOrgsJson(json);
        }

        // <returns>当前选中组织 id；宿主未就绪时为 null</returns>
        public string CurrentOrgId
        {
            get { return _host?.CurrentOrgId; }
            // <param name="value">组织 id</param>
            set { if (_host != null) _host.CurrentOrgId = value; }
        }

        // <returns>当前选中团队 id；宿主未就绪时为 null</returns>
        public string SelectedTeamId
        {
            get { return _host?.SelectedTeamId; }
            // <param name="value">要设置的团队 id 值</param>
            set { if (_host != null) _host.SelectedTeamId = value; }
        }

        // <returns>当前选中团队所属组织 id；宿主未就绪时为 null</returns>
        public string SelectedTeamOrgId
        {
            get { return _host?.SelectedTeamOrgId; }
            // <param name="value">要设置的团队所属组织 id 值</param>
            set { if (_host != null) _host.SelectedTeamOrgId = value; }
        }

        // <returns>当前选中团队名称；宿主未就绪时为 null</returns>
        public string SelectedTeamName
        {
            get { return _host?.SelectedTeamName; }
            // <param name="value">要设置的团队名称值</param>
            set { if (_host != null) _host.SelectedTeamName = value; }
        }

        // <returns>团队空间入口 URL；宿主未就绪时为 null</returns>
        public string TeamSpaceUrl
        {
            get { return _host?.TeamSpaceUrl; }
            // <param name="value">要设置的团队空间入口 URL 值</param>
            set { if (_host != null) _host.TeamSpaceUrl = value; }
        }

        // <param name="space">当前空间类型（如 personal / team）</param>
        public void SetSelectedSpace(string space)
        {
            _host?.SetSelectedSpace(space);
        }

        // <param name="controlId">要失效刷新的 Ribbon 控件 id</param>
        public void InvalidateRibbonOnUiThread(string controlId)
        {
            _host?.InvalidateRibbonOnUiThread(controlId);
        }

        // <param name="action">要调度到 UI 线程执行的操作</param>
        public void InvokeOnUiThread(Action action)
        {
            if (_host != null) _host.InvokeOnUiThread(action);
        }

        // <returns>登录用户名；宿主未就绪时为 null</returns>
        public string LoginUserName
        {
            get { return _host?.LoginUserName; }
            // <param name="value">要设置的登录用户名值</param>
            set { if (_host != null) _host.LoginUserName = value; }
        }

        // <returns>登录用户头像 URL；宿主未就绪时为 null</returns>
        public string LoginAvatarUrl
        {
            get { return _host?.LoginAvatarUrl; }
            // <param name="value">要设置的登录用户头像 URL 值</param>
            set { if (_host != null) _host.LoginAvatarUrl = value; }
        }

        // <returns>本地头像图片文件路径；宿主未就绪或未缓存时为 null</returns>
        public string LoginAvatarImageFile
        {
            get { return _host?.LoginAvatarImageFile; }
        }

        // <returns>登录用户简要资料 JSON；宿主未就绪时为 null</returns>
        public string LoginProfileJson
        {
            get { return _host?.LoginProfileJson; }
            // <param name="value">要设置的登录用户简要资料 JSON 值</param>
            set { if (_host != null) _host.LoginProfileJson = value; }
        }

        public string LoginVipJson
        {
            get { return _host?.LoginVipJson; }
            set { if (_host != null) _host.LoginVipJson = value; }
        }

        // <returns>当前版本号字符串；宿主未就绪时为 null</returns>
        public string GetCurrentVersionString()
        {
            return _host?.GetCurrentVersionString();
        }

        // <param name="url">弹窗地址</param>
        // <param name="anchor">弹窗锚点坐标（屏幕坐标）；为 null 时由宿主决定默认位置</param>
        public void OpenModalUrl(string url, Point? anchor = null)
        {
            _host?.OpenModalUrl(url, anchor);
        }

        // <param name="core">核心对象</param>
        // <returns>本次操作的异步任务</returns>
        public System.Threading.Tasks.Task CheckLoginStateAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core)
        {
            return _host?.CheckLoginStateAsync(core) ?? System.Threading.Tasks.Task.CompletedTask;
        }

        // ---- 划选文本的数据通道 ----
        // 写入时统一换行为 \n，并经反射写入宿主的 PendingSelectionText。
        // <returns>待消费的划选文本</returns>
        public string PendingSelectionText
        {
            get { return _host?.PendingSelectionText; }
            set
            {
                if (_host == null) return;
                try
                {
                    string norm = (value ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
                    var pi = typeof(SyraBex.Shared.WebViewHostBase).GetProperty("PendingSelectionText");
                    pi?.SetValue(_host, norm);
                }
                catch { }
            }
        }

        // 公开接口：打开模态对话框
        // <param name="url">地址</param>
        // <param name="loginPageUrl">空 URL 时的登录跳转地址，为空则使用 url</param>
        // <param name="onNavigated">导航结果回调；为 null 时不绑定</param>
        // <param name="htmlContent">HTML 字符串直接渲染，与 url 互斥</param>
        // <param name="hostObject">宿主对象注入项（key/object），null 则不注入</param>
        // <param name="dialogTitle">标题栏标题</param>
        // <param name="extraHostObjects">附加的宿主对象列表，用于一次性向 JS 暴露多个桥接对象</param>
        // <param name="category">窗口类型，决定与其他类型弹窗的互斥关系</param>
        // <param name="sizeRatio">窗口大小比例 (宽,高)</param>
        // <param name="linkedCloseForm">与其关联的窗体：关闭该窗体时本弹窗也需同时关闭；为 null 则不关联</param>
        public void OpenDialogUrl(string url, string loginPageUrl = null, System.Action<string> onNavigated = null, string htmlContent = null, (string name, object obj)? hostObject = null, string dialogTitle = null, (string name, object obj)[] extraHostObjects = null, SyraBex.Shared.WebViewDialog.MutexCategory category = SyraBex.Shared.WebViewDialog.MutexCategory.Normal, double? sizeRatio = null, Form linkedCloseForm = null, System.Action<Form, Microsoft.Web.WebView2.WinForms.WebView2, Panel> onDialogContentReady = null, bool showSideBar = true, bool backdropMask = false, string aiPrompt = null)
        {
            CurrentOpenMode = OpenMode.Dialog;
            _host?.OpenDialogUrl(url, loginPageUrl, onNavigated, htmlContent, hostObject, dialogTitle, extraHostObjects, category, sizeRatio, linkedCloseForm, onDialogContentReady, showSideBar, backdropMask, aiPrompt);
        }

        // 公开接口：打开可由调用方高度定制 WebView2 的模态自定义弹窗
        // <param name="title">自定义弹窗标题</param>
        // <param name="onCoreReady">异步回调，传入窗体、WebView2 控件与核心对象以便高度定制</param>
        public void OpenCustomDialog(string title, System.Func<Form, Microsoft.Web.WebView2.WinForms.WebView2, Microsoft.Web.WebView2.Core.CoreWebView2, System.Threading.Tasks.Task> onCoreReady)
        {
            CurrentOpenMode = OpenMode.Dialog;
            _host?.OpenCustomDialog(title, onCoreReady);
        }

        // 公开接口：非模态窗口打开（sideBar/popup）
        // <param name="url">地址</param>
        public void OpenNonModalUrl(string url)
        {
            CurrentOpenMode = OpenMode.SideBar;
            _host?.OpenNonModalUrl(url);
        }

        // 公开接口：标题+URL 侧边栏
        // <param name="title">侧边栏标题</param>
        // <param name="url">侧边栏地址</param>
        public void OpenSidebar(string title, string url)
        {
            _host?.OpenSidebar(title, url);
        }

        // 公开接口：在 TaskPane 中打开页面
        // <param name="url">地址</param>
        // <param name="titleName">Pane 标题</param>
        public void OpenInTaskPane(string url, string titleName = null)
        {
            _host?.OpenInTaskPane(url, titleName);
        }

        // 公开接口：弹出导入窗口
        public void OpenImportDialog()
        {
            _host?.OpenImportDialog();
        }

        // 团队选择对话框：选择要进入的团队空间
        public void OpenTeamPicker()
        {
            _host?.OpenTeamPicker();
        }

        // 「我的工作台」入口：落到「最近的文件」分组
        public void OpenWorkbenchMyFiles()
        {
            OpenWorkbenchAt("recent");
        }

        // 「我的工作台」入口重载：按图表 id 定位到个人文件
        public void OpenWorkbenchMyFiles(string chartId)
        {
            OpenWorkbenchAt(SyraBex.Shared.WebViewHostBase.WorkbenchNavKeyOfPersonalFiles(chartId));
        }

        // 按导航键进入工作台（一律切回个人空间）
        public void OpenWorkbenchAt(string navKey)
        {
            try { SelectedSpace = "personal"; }
            catch { }
            string key = string.IsNullOrEmpty(navKey) ? "recent" : navKey;
            if (SyraBex.Shared.WebViewHostBase.TryNavigateOpenWorkbench(key)) return;
            // 没有已打开的工作台时新建一个
            SyraBex.Shared.TemplateLibrary.TemplateLibraryHtml.Show(
                this, WordImageHost.Instance, key, false);
        }

        // 开放 API：新建指定类型的文件并打开
        public void CreateNewFileAndOpen(string category)
        {
            _host?.CreateNewFileAndOpen(category);
        }

        // <summary>新建文件并打开（无界面版）</summary>
        // <param name="category">新建的图表类型</param>
        public void CreateNewFileAndOpenSilent(string category, string folderId = null)
        {
            _host?.CreateNewFileAndOpenSilent(category, folderId);
        }

        // <summary>登录态失效时交由宿主处理</summary>
        public void HandleLoginSessionExpired()
        {
            _host?.HandleLoginSessionExpired();
        }

        // 把 Word 切回前台
        public void ActivateHostWindow()
        {
            try { this.Application.Activate(); } catch { }
            try
            {
                if (this.Application.ActiveWindow != null)
                    Shared.Win32Native.SetForegroundWindow(new System.IntPtr(this.Application.ActiveWindow.Hwnd));
            }
            catch { }
        }

        // 公开接口：桥接属性供 AddIn 层访问宿主静态状态
        // <returns>当前所选空间类型代码</returns>
        public static string SelectedSpace
        {
            get { return SyraBex.Shared.WebViewHostBase.SelectedSpace; }
            set { SyraBex.Shared.WebViewHostBase.SelectedSpace = value; }
        }

        // <returns>当前是否存在团队</returns>
        public static bool HasTeam => SyraBex.Shared.WebViewHostBase.HasTeam;

        // <returns>WebView2 用户数据根目录路径</returns>
        public static string WebView2DataFolder => SyraBex.Shared.WebViewHostBase.WebView2DataFolder;
        // 公开接口：常量 JS 脚本供 AddIn 层注入到 CoreWebView2 上下文
        public static string WindowOpenPatchScript => SyraBex.Shared.WebViewHostBase.WindowOpenPatchScript;
        public static string TrackerInjectScript => SyraBex.Shared.WebViewHostBase.TrackerInjectScript;
        public static string IframePopupInterceptScript => SyraBex.Shared.WebViewHostBase.IframePopupInterceptScript;
        public static string ReqSourceClientPatchScript => SyraBex.Shared.WebViewHostBase.ReqSourceClientPatchScript;

        // 公开接口：清除登录信息
        public static void ClearLoginState()
        {
            SyraBex.Shared.WebViewHostBase.ClearLoginState();
        }

        /// <summary>
        /// 退出登录：静态入口。宿主未就绪时静默忽略。
        /// </summary>
        public static void LogoutAsync()
        {
            try { Globals.ThisAddIn._host?.LogoutAsync(); }
            catch { }
        }

        // 公开接口：获取/设置当前窗口打开模式
        public OpenMode CurrentOpenMode { get; set; }

        // VSTO 框架要求重写此方法以创建 Ribbon 扩展对象
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            try
            {
                string dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    @"SyraBex");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "ribbon_debug.log"),
                    System.DateTime.Now + " | CreateRibbonExtensibilityObject 被调用" + "\n");
            }
            catch { }
            return new ImageShell.RibbonImageShell();
        }

        /// <summary>
        /// 启动时检查强制更新：如果需要强制更新，则设置宿主的强制更新状态并刷新功能区。
        /// </summary>
        async void CheckForceUpdateAsync()
        {
            // 诊断 log：写到 TEMP
            var logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "force_update_debug.log");
            Action<string> log = (msg) => { try { System.IO.File.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { } };
            try
            {
                log("=== CheckForceUpdateAsync START ===");
                log($"WebViewHost.Current == null: {WebViewHost.Current == null}");
                string currentVer = WebViewHost.Current?.GetCurrentVersionString();
                log($"当前版本: {currentVer}");
                log("调用 FetchLatestVersionAsync...");
                var latest = await SyraBex.Shared.AboutDialog.FetchLatestVersionAsync();
                if (latest == null)
                {
                    log("FetchLatestVersionAsync 返回 null（接口失败或未发布）");
                    return;
                }
                log($"线上版本: {latest.Version}, ForceUpdate={latest.ForceUpdate}, MiniVersion={latest.MiniVersion}, PublishStatus={latest.PublishStatus}");

                // 存在绕过开关时跳过强更
                if (Config.GetForceUpdateBypass())
                {
                    log("强更已被 bypass 开关绕过，跳过");
                    return;
                }

                bool need = SyraBex.Shared.AboutDialog.IsForceUpdateRequired(latest, currentVer);
                log($"IsForceUpdateRequired = {need}");
                if (!need) return;

                SyraBex.Shared.WebViewHostBase.SetForceUpdateMode(true, latest);
                log("ForceUpdateMode 已设置");

                // 启动时不主动弹出，由功能区点击时触发
                try { ImageShell.RibbonImageShell.InvalidateAll(); } catch { }
                log("弹窗由功能区点击时触发（启动不主动弹出）");
            }
            catch (Exception ex)
            {
                log($"!!! EXCEPTION: {ex}");
            }
        }

        // --- 图片双击编辑 ---

        // 文档内图片双击：识别插件图片 / WPS 可编辑图形 / Visio 内嵌对象并接管打开
        void Application_WindowBeforeDoubleClick(Selection sel, ref bool Cancel)
        {
            try
            {
                if (System.DateTime.Now < _replayWpsDblClickUntil)
                {
                    WpsTrace("WindowBeforeDoubleClick REPLAY-PASS (default)");
                    return;
                }
                try
                {
                    if (GetCursorPos(out Point cursor) && IsPointOverWebView2(cursor.X, cursor.Y)) return;
                }
                catch { }
                var shape = FindImageShape(sel);
                if (shape == null) return;
                try
                {
                    if (IsRunningUnderWps())
                    {
                        if (GetCursorPos(out Point pt)) _lastWpsDblClickPoint = pt;
                        WpsTrace($"WindowBeforeDoubleClick pt={_lastWpsDblClickPoint.X},{_lastWpsDblClickPoint.Y}");
                    }
                }
                catch { }
                Cancel = true;
                HandleImageDoubleClick(shape);
            }
            catch (COMException) { }
        }

        void HandleImageDoubleClick(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            if (shape == null) return;
            try
            {
                var meta = PoImageMeta.Parse(shape.AlternativeText);
                if (meta == null)
                {
                    // 非插件图片：WPS 可编辑图形或 Visio 内嵌对象
                    var ext = TryMatchWpsGraphicExt(shape);
                    if (IsWpsImage(shape) || ext != null)
                        HandleWpsImageDoubleClick(shape, ext);
                    else if (IsVisioEmbedShape(shape))
                        HandleVisioEmbedDoubleClick(shape);
                    return;
                }
                AnalyticsTracker.NoteUiSource("文档图片双击");
                AnalyticsTracker.TrackImageReopen(meta.Type, meta.Id);
                var doc = this.Application.ActiveDocument;
                string definition = GetEmbeddedDefinition(meta, doc);
                if (meta.IsAiSource)
                {
                    // AI 生成的图片属于其他用户：提示新建
                    string currentUid = SyraBex.Shared.WebViewHostBase.CurrentUserId;
                    bool otherOwner = !string.IsNullOrEmpty(meta.Uid) && !string.IsNullOrEmpty(currentUid) && meta.Uid != currentUid;
                    if (otherOwner)
                    {
                        EmbedConfirmDialogs.ShowAiMismatchCreateNew(() => _host.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                string aiUrl = Config.AiUrl;
                                OpenDialogUrl(aiUrl + (aiUrl.Contains("?") ? "&" : "?") + "t=" + DateTimeOffset.Now.ToUnixTimeMilliseconds());
                            }
                            catch { }
                        }));
                        return;
                    }
                }
                if (string.IsNullOrEmpty(definition) || !OpenRoute.ShouldPromptSaveAsMine(meta))
                {
                    OpenByMeta(meta, shape);
                    return;
                }
                EmbedConfirmDialogs.ShowSaveAsMineConfirm(
                    () => _host.InvokeOnUiThread(async () =>
                    {
                        _pendingReplaceShape = shape;
                        try { await _host.SaveEmbeddedAsMineAsync(meta, definition, doc?.Name); }
                        catch { }
                    }),
                    () => _host.InvokeOnUiThread(() => OpenByMeta(meta, shape)));
            }
            catch (COMException) { }
        }

        // 读取图片嵌入在文档中的图表定义；无法读取时回退到元数据中的定义
        string GetEmbeddedDefinition(PoImageMeta meta, Microsoft.Office.Interop.Word.Document doc)
        {
            try
            {
                if (!string.IsNullOrEmpty(meta.BlobId) && doc != null)
                {
                    string fullName = null;
                    try { fullName = doc.FullName; } catch { }
                    return CustomXmlDefReader.ReadDefinitionWithFallback(doc.CustomXMLParts, fullName, meta.BlobId);
                }
            }
            catch { }
            return meta.Def ?? "";
        }

        // 按图片元数据决定打开原图的方式
        void OpenByMeta(PoImageMeta meta, Microsoft.Office.Interop.Word.InlineShape shape)
        {
            _pendingReplaceShape = shape;
            _pendingReplaceId = meta?.Id;
            _host.CurrentImageUrl = meta?.Url;
            bool localOrigin = (meta != null && meta.IsLocalOrigin) || OpenRoute.IsLocalOriginSource(meta?.Url);
            switch (OpenRoute.DecideOpenOriginal("word", meta?.Type, localOrigin, meta?.Url))
            {
                case OpenOriginalAction.OfflineEditor:
                    var doc = Globals.ThisAddIn.Application.ActiveDocument;
                    string kind = !string.IsNullOrEmpty(meta?.LocalKind) ? meta.LocalKind : meta?.Type;
                    if (OfflineEditorHost.ShowEmbedded(GetEmbeddedDefinition(meta, doc), kind, meta?.LocalFile, doc != null ? doc.Name : null)) return;
                    OpenWorkbenchMyFiles();
                    return;
                case OpenOriginalAction.Online:
                    if (meta.GetOpenMode() == OpenMode.Dialog)
                    {
                        OpenDialogUrl(meta.Url);
                        return;
                    }
                    OpenInTaskPane(meta.Url);
                    return;
                case OpenOriginalAction.NeedClient:
                    EmbedConfirmDialogs.ShowLocalOriginalNeedClientHint();
                    return;
                case OpenOriginalAction.NeedNetwork:
                    EmbedConfirmDialogs.ShowOriginalNeedNetworkHint();
                    return;
                default:
                    OpenWorkbenchMyFiles();
                    return;
            }
        }

        // 在选区中查找可由本插件处理的图片
        public Microsoft.Office.Interop.Word.InlineShape FindImageShape(Selection sel)
        {
            if (sel == null) return null;
            try
            {
                if (sel.InlineShapes != null && sel.InlineShapes.Count > 0)
                {
                    var first = sel.InlineShapes[1];
                    if (HasSyraBexTag(first) || IsWpsImage(first) || IsVisioEmbedShape(first) || IsWpsDefinedGraphic(first))
                        return first;
                }
                if (sel.Range != null)
                {
                    var rangeShapes = sel.Range.InlineShapes;
                    if (rangeShapes != null && rangeShapes.Count > 0)
                    {
                        var first = rangeShapes[1];
                        if (HasSyraBexTag(first) || IsWpsImage(first) || IsVisioEmbedShape(first) || IsWpsDefinedGraphic(first))
                            return first;
                    }
                }
            }
            catch (COMException) { }
            return null;
        }

        // 诊断用：选区中首个图片的类型 / 替代文字 / ProgID
        string DiagShapeInfo(Selection sel)
        {
            try
            {
                if (sel == null) return "sel=null";
                Microsoft.Office.Interop.Word.InlineShape shape = null;
                if (sel.InlineShapes != null && sel.InlineShapes.Count > 0)
                    shape = sel.InlineShapes[1];
                else if (sel.Range != null && sel.Range.InlineShapes != null && sel.Range.InlineShapes.Count > 0)
                    shape = sel.Range.InlineShapes[1];
                if (shape == null) return "no-inline-shape";
                string progId = "";
                try { progId = shape.OLEFormat?.ProgID ?? ""; } catch { }
                return $"type={shape.Type} alt=[{shape.AlternativeText}] progId=[{progId}]";
            }
            catch (Exception ex) { return "diag-failed:" + ex.Message; }
        }

        bool HasSyraBexTag(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            if (shape == null || string.IsNullOrEmpty(shape.AlternativeText)) return false;
            return PoImageMeta.IsPluginImage(shape.AlternativeText);
        }

        bool IsWpsImage(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            if (shape == null) return false;
            return ImageTools.IsWpsMark(shape.AlternativeText, "wps");
        }

        // 取名称中的 GUID 部分（大写），不是 GUID 形式时为 null
        static string WpsGuidPrefix(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = WpsGuidNameRx.Match(s.Trim());
            if (!m.Success) return null;
            return m.Groups[1].Value.ToUpperInvariant();
        }

        // 从图片所在范围的 XML 中读出 docPr 的 name
        static string SafeShapeName(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            if (shape == null) return null;
            try
            {
                string xml = shape.Range.get_XML(false);
                if (string.IsNullOrEmpty(xml)) return null;
                var m = System.Text.RegularExpressions.Regex.Match(xml, "<(?:\\w+:)?docPr\\b[^>]*\\bname\\s*=\\s*\"([^\"]+)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        bool IsWpsDefinedGraphic(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            return TryMatchWpsGraphicExt(shape) != null;
        }

        // 在文档的 WPS extobj 数据中查找与图片对应的一项
        WpsExtObjData TryMatchWpsGraphicExt(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            if (shape == null) return null;
            try
            {
                var list = ReadWpsExtObjData();
                if (list == null || list.Count == 0)
                {
                    string name = SafeShapeName(shape);
                    string alt = shape.AlternativeText ?? "";
                    bool looksWps = WpsGuidPrefix(name) != null || WpsGuidPrefix(alt) != null || string.Equals(alt, "insertimage", StringComparison.OrdinalIgnoreCase);
                    if (IsRunningUnderWps() && looksWps)
                        list = ReadWpsExtObjDataFromPackage();
                }
                return MatchWpsExtObj(list, shape);
            }
            catch { return null; }
        }

        // 先按名称精确匹配，再按 GUID 前缀匹配；仅一项且替代文字为 insertimage 时直接取该项
        WpsExtObjData MatchWpsExtObj(System.Collections.Generic.List<WpsExtObjData> list, Microsoft.Office.Interop.Word.InlineShape shape)
        {
            if (list == null || list.Count == 0) return null;
            string name = SafeShapeName(shape);
            string alt = shape.AlternativeText ?? "";
            foreach (var item in list)
            {
                if (!string.IsNullOrEmpty(item.Name) && (item.Name == name || item.Name == alt))
                    return item;
            }
            string guid = WpsGuidPrefix(name) ?? WpsGuidPrefix(alt);
            if (guid != null)
            {
                foreach (var item in list)
                {
                    if (!string.IsNullOrEmpty(item.Name) && WpsGuidPrefix(item.Name) == guid)
                        return item;
                }
            }
            if (list.Count == 1 && string.Equals(alt, "insertimage", StringComparison.OrdinalIgnoreCase))
                return list[0];
            return null;
        }

        bool IsVisioEmbedShape(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            if (shape == null) return false;
            try
            {
                if (shape.Type != WdInlineShapeType.wdInlineShapeEmbeddedOLEObject) return false;
                return (shape.OLEFormat?.ProgID ?? "").StartsWith("Visio.Drawing", StringComparison.OrdinalIgnoreCase);
            }
            catch (COMException) { return false; }
        }

        // WPS 可编辑图形双击：读取内嵌定义，确认后导入为新图并打开；无定义时放行原编辑器
        void HandleWpsImageDoubleClick(Microsoft.Office.Interop.Word.InlineShape shape, WpsExtObjData matchedExt = null)
        {
            var logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wps_import_debug.log");
            Action<string> log = (msg) => { try { System.IO.File.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { } };
            try
            {
                if ((DateTime.Now - _lastWpsDblClickHandledAt).TotalMilliseconds < 500)
                {
                    WpsTrace("HandleWpsImageDoubleClick DEDUP");
                    return;
                }
                _lastWpsDblClickHandledAt = DateTime.Now;
                log("=== HandleWpsImageDoubleClick START ===");
                log($"_host == null: {_host == null}");
                if (_host == null)
                {
                    log("ABORT: _host is null");
                    return;
                }

                var ext = matchedExt;
                if (ext == null)
                {
                    log("读取 WPS customXml...");
                    var extObjs = ReadWpsExtObjData();
                    log($"extObjs.Count={extObjs?.Count ?? 0}");
                    if (extObjs == null || extObjs.Count == 0)
                    {
                        extObjs = ReadWpsExtObjDataFromPackage();
                        log($"package fallback extObjs.Count={extObjs?.Count ?? 0}");
                    }
                    if (extObjs != null && extObjs.Count > 0)
                    {
                        // 按 WPS 图片在文档中的出现顺序与 extobj 列表对位
                        int start = shape.Range.Start;
                        int order = 0;
                        foreach (Microsoft.Office.Interop.Word.InlineShape s in this.Application.ActiveDocument.InlineShapes)
                        {
                            if (!IsWpsImage(s)) continue;
                            order++;
                            if (s.Range.Start != start) continue;
                            if (order - 1 < extObjs.Count) ext = extObjs[order - 1];
                            break;
                        }
                    }
                }
                log($"匹配到 ext: {ext}");
                if (ext == null || string.IsNullOrEmpty(ext.Definition))
                {
                    log("无内嵌定义（WPS 云文档引用/解析不了）-> 放行，不弹窗");
                    if (IsRunningUnderWps()) ReplayWpsDoubleClick();
                    return;
                }

                EmbedConfirmDialogs.ShowEditableGraphicConfirm(
                    () => _host.InvokeOnUiThread(async () =>
                    {
                        try
                        {
                            WpsTrace("EditableGraphicConfirm confirm -> openPo");
                            _pendingReplaceShape = shape;
                            log("_pendingReplaceShape 已设置");
                            EmbedConfirmDialogs.Close();
                            Form loading = null;
                            try { loading = _host.ShowLoadingForm("正在打开…"); } catch { }
                            log("等待遮罩已显示");
                            try
                            {
                                log("调用 ImportWpsDefinitionAsync...");
                                string chartId = await _host.ImportWpsDefinitionAsync(ext.Definition, ext.Category, OpenMode.SideBar, this.Application.ActiveDocument?.Name, "另存新建-WPS");
                                log("导入流程结束 chartId=" + chartId);
                            }
                            catch (Exception importEx)
                            {
                                log($"导入异常: {importEx}");
                            }
                            finally
                            {
                                try
                                {
                                    if (loading != null)
                                    {
                                        loading.Close();
                                        loading.Dispose();
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }),
                    () => _host.InvokeOnUiThread(() =>
                    {
                        WpsTrace("EditableGraphicConfirm cancel -> original flow");
                        if (IsRunningUnderWps()) ReplayWpsDoubleClick();
                    }));
                log("确认弹窗已显示");
            }
            catch (COMException ex) { log($"COMException: {ex}"); }
            catch (Exception ex) { log($"HandleWpsImageDoubleClick EXCEPTION: {ex}"); }
        }

        // Visio 内嵌对象双击：提取 vsdx，确认后导入打开；取消则按默认方式打开 OLE 对象
        void HandleVisioEmbedDoubleClick(Microsoft.Office.Interop.Word.InlineShape shape)
        {
            var logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "visio_import_debug.log");
            Action<string> log = (msg) => { try { System.IO.File.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss.fff}] [DblClick] {msg}\n"); } catch { } };
            try
            {
                if (_host == null || shape == null) return;
                var doc = this.Application.ActiveDocument;
                if (doc == null) return;
                log("HandleVisioEmbedDoubleClick doc.Name=" + doc.Name);
                bool hasVisio = EmbedConfirmDialogs.IsVisioInstalled();
                log($"hasVisio={hasVisio}");
                string docxPath = GetDocxPathForExtraction(doc, out bool isTempCopy);
                log($"docxPath={docxPath} isTempCopy={isTempCopy}");
                string vsdxPath = null;
                if (!string.IsNullOrEmpty(docxPath))
                {
                    vsdxPath = VisioEmbedExtractor.ExtractEmbeddedVisioToTemp(docxPath, System.IO.Path.GetFileNameWithoutExtension(doc.Name));
                    log("vsdxPath=" + (vsdxPath ?? "null"));
                }

                EmbedConfirmDialogs.ShowEditableGraphicConfirm(
                    () => _host.InvokeOnUiThread(async () =>
                    {
                        try
                        {
                            EmbedConfirmDialogs.Close();
                            if (string.IsNullOrEmpty(vsdxPath))
                            {
                                MessageBox.Show(hasVisio ? "无法提取该内嵌 Visio 图形的数据，请直接双击该图形使用默认方式打开。" : "无法提取该内嵌 Visio 图形的数据，无法打开。",
                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                return;
                            }
                            _pendingReplaceShape = shape;
                            Form loading = null;
                            try { loading = _host.ShowLoadingForm("正在打开…"); } catch { }
                            try
                            {
                                await _host.ImportVisioEmbeddedAsync(vsdxPath, OpenMode.SideBar, doc.Name, null);
                            }
                            catch (Exception importEx)
                            {
                                try { System.IO.File.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss.fff}] HandleVisioEmbedDoubleClick 导入异常: {importEx}\n"); }
                                catch { }
                            }
                            finally
                            {
                                try
                                {
                                    if (loading != null)
                                    {
                                        loading.Close();
                                        loading.Dispose();
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }),
                    () => _host.InvokeOnUiThread(() =>
                    {
                        try { EmbedConfirmDialogs.Close(); } catch { }
                        try
                        {
                            var ole = shape.OLEFormat;
                            object verb = System.Type.Missing;
                            ole.DoVerb(ref verb);
                        }
                        catch { }
                    }));
            }
            catch { }
        }

        // 取得可供解包的 docx 文件路径：优先另存副本，其次原文件，最后另存为备份文件
        string GetDocxPathForExtraction(Microsoft.Office.Interop.Word.Document doc, out bool isTempCopy)
        {
            isTempCopy = false;
            if (doc == null) return null;
            try
            {
                string ext = System.IO.Path.GetExtension(doc.Name);
                if (string.IsNullOrEmpty(ext)) ext = ".docx";
                string copyPath = BackupStore.NewBackupFile("docs", ext);
                ((Microsoft.Office.Interop.Word._Document)doc).SaveCopyAs(copyPath);
                isTempCopy = true;
                return copyPath;
            }
            catch { }
            try
            {
                string fullName = doc.FullName;
                if (!string.IsNullOrEmpty(fullName) && System.IO.File.Exists(fullName)) return fullName;
            }
            catch { }
            try
            {
                string ext = System.IO.Path.GetExtension(doc.Name);
                if (string.IsNullOrEmpty(ext)) ext = ".docx";
                string backupPath = BackupStore.NewBackupFile("docs", ext);
                doc.Content.ExportFragment(backupPath, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatDocumentDefault);
                isTempCopy = true;
                return backupPath;
            }
            catch { }
            return null;
        }

        // 从活动文档的 CustomXMLParts 读取 WPS extobj 数据
        System.Collections.Generic.List<WpsExtObjData> ReadWpsExtObjData()
        {
            var result = new System.Collections.Generic.List<WpsExtObjData>();
            try
            {
                var doc = Globals.ThisAddIn.Application.ActiveDocument;
                if (doc == null) return result;
                var xmls = new System.Collections.Generic.List<string>();
                foreach (Microsoft.Office.Core.CustomXMLPart part in doc.CustomXMLParts)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(part.XML)) xmls.Add(part.XML);
                    }
                    catch { }
                }
                result = WpsCompatReader.ReadAll(xmls);
            }
            catch (COMException) { }
            catch (Exception) { }
            return result;
        }

        // 从文档包（zip）中的 customXml 条目读取 WPS extobj 数据
        System.Collections.Generic.List<WpsExtObjData> ReadWpsExtObjDataFromPackage()
        {
            var result = new System.Collections.Generic.List<WpsExtObjData>();
            try
            {
                var doc = this.Application.ActiveDocument;
                if (doc == null) return result;
                string path = GetDocxPathForExtraction(doc, out bool isTempCopy);
                if (string.IsNullOrEmpty(path)) return result;
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read, false))
                {
                    var xmls = new System.Collections.Generic.List<string>();
                    foreach (var entry in zip.Entries)
                    {
                        if (!entry.FullName.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase)
                            || entry.Name.IndexOf("Props", StringComparison.OrdinalIgnoreCase) >= 0
                            || !entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            continue;
                        try
                        {
                            using (var reader = new System.IO.StreamReader(entry.Open(), System.Text.Encoding.UTF8))
                                xmls.Add(reader.ReadToEnd());
                        }
                        catch { }
                    }
                    result = WpsCompatReader.ReadAll(xmls);
                }
            }
            catch { }
            return result;
        }

        // 图片名称中的 GUID（可带 {} 与 -序号 后缀）
        static readonly System.Text.RegularExpressions.Regex WpsGuidNameRx =
            new System.Text.RegularExpressions.Regex(@"^\{?([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})(?:-\d+)?$");

        // WPS 兼容流程日志
        void WpsTrace(string msg)
        {
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wps_editor_trace.log"), $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { }
        }
        internal static void FloatTrace(string msg)
        {
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "word_float_debug.log"), $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { }
        }

        // WPS：把吞掉的双击补发到原位，让「原 image 编辑器」真正弹出（不改我们的选区状态）
        void ReplayWpsDoubleClick()
        {
            try
            {
                var pt = _lastWpsDblClickPoint;
                if (pt.IsEmpty)
                {
                    try { this.Application.Activate(); } catch { }
                    return;
                }
                _replayWpsDblClickUntil = System.DateTime.Now.AddSeconds(2);
                _mouseHook.SwallowDoubleClickUntil = System.DateTime.Now.AddSeconds(2);
                WpsTrace("Replay: suppress windows set");
                try { this.Application.Activate(); } catch { }
                IntPtr hwnd = IntPtr.Zero;
                try { hwnd = new IntPtr(this.Application.ActiveWindow.Hwnd); } catch { }
                WpsTrace($"Replay: hwnd=0x{hwnd.ToInt64():X} pt={pt.X},{pt.Y}");
                if (hwnd == IntPtr.Zero) return;
                var client = pt;
                ScreenToClient(hwnd, ref client);
                int lParam = (client.Y << 16) | (client.X & 0xFFFF);
                WpsTrace($"Replay: client={client.X},{client.Y} lparam=0x{lParam:X}");
                PostMessage(hwnd, WM_LBUTTONDOWN, (IntPtr)MK_LBUTTON, (IntPtr)lParam);
                PostMessage(hwnd, WM_LBUTTONUP, IntPtr.Zero, (IntPtr)lParam);
                PostMessage(hwnd, WM_LBUTTONDBLCLK, (IntPtr)MK_LBUTTON, (IntPtr)lParam);
                PostMessage(hwnd, WM_LBUTTONUP, IntPtr.Zero, (IntPtr)lParam);
                WpsTrace("Replay: messages posted");
            }
            catch (Exception ex) { WpsTrace("Replay exception: " + ex.Message); }
        }
        const uint GA_ROOT = 2;
        const int WM_LBUTTONDOWN = 0x0201;
        const int WM_LBUTTONUP = 0x0202;
        const int WM_LBUTTONDBLCLK = 0x0203;
        const int MK_LBUTTON = 0x0001;

        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point pt);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr hWnd, ref Point lpPoint);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point lpPoint);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);
        [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

        void Application_WindowSelectionChange(Selection Sel)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // WPS 诊断：选区含图片时写一行（含 InlineShapes 数量与 type/alt）
                try
                {
                    if (IsRunningUnderWps())
                    {
                        int cnt = 0;
                        string info = "";
                        try
                        {
                            cnt = Sel.Range.InlineShapes.Count;
                            if (cnt > 0)
                            {
                                var s = Sel.Range.InlineShapes[1];
                                info = $" type={s.Type} alt=[{s.AlternativeText}]";
                            }
                        }
                        catch { }
                        if (cnt > 0) WpsTrace($"SelectionChange: inlineShapes={cnt}{info}");
                    }
                }
                catch { }

                // 更新选区状态缓存，驱动「修改选中图片」按钮的 enabled 状态。
                // 仅在状态实际改变时 Invalidate（normal 选区变化极频繁，过于频繁会导致 WPS 异常）
                bool hasNormal = false;
                try { hasNormal = Sel != null && Sel.Type == Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionNormal; } catch { }
                if (_lastSelHadNormal != hasNormal)
                {
                    _lastSelHadNormal = hasNormal;
                    ImageShell.RibbonImageShell.InvalidateSelButtons();
                }

                _taskPaneHost?.CheckFloatDocumentOwnership();

                // 把选中文字推送到已打开的 AI 侧边栏
                TryPushSelectionToAiSidebar(Sel);
            }
            catch { }
            if (sw.ElapsedMilliseconds > 50) FloatTrace($"SelectionChange slow {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// 取得属于当前窗口且仍存活的 AI 侧边栏；已释放或不属于当前窗口的同名 pane 会被移除。
        /// </summary>
        Microsoft.Office.Tools.CustomTaskPane GetLiveAiSidebarPane()
        {
            Microsoft.Office.Interop.Word.Window activeWindow = null;
            try { activeWindow = this.Application.ActiveWindow; } catch { }

            Microsoft.Office.Tools.CustomTaskPane live = null;
            var stale = new System.Collections.Generic.List<Microsoft.Office.Tools.CustomTaskPane>();
            try
            {
                foreach (Microsoft.Office.Tools.CustomTaskPane pane in this.CustomTaskPanes)
                {
                    if (!string.Equals(pane.Title, AiMenuCaption, StringComparison.OrdinalIgnoreCase)) continue;

                    var host = pane.Control as ImageShell.TaskPaneUI.TaskPaneHost;
                    bool sameWindow;
                    try
                    {
                        var paneWindow = pane.Window as Microsoft.Office.Interop.Word.Window;
                        sameWindow = activeWindow == null || (paneWindow != null && ReferenceEquals(paneWindow, activeWindow));
                    }
                    catch { sameWindow = false; }

                    if (live == null && sameWindow && host != null && !host.IsDisposed)
                        live = pane;
                    else if (host == null || host.IsDisposed || !sameWindow)
                        stale.Add(pane);
                }
            }
            catch { }

            foreach (var pane in stale)
            {
                FloatTrace("SelectionChange remove stale AI pane (skip inject)");
                try { this.CustomTaskPanes.Remove(pane); } catch { }
            }
            return live;
        }

        // 划词变更主动推送：pane 可见时，把当前选区文本推送到侧边栏页面
        void TryPushSelectionToAiSidebar(Selection sel)
        {
            try
            {
                var pane = GetLiveAiSidebarPane();
                if (pane == null || !pane.Visible) return;
                var host = pane.Control as ImageShell.TaskPaneUI.TaskPaneHost;
                if (host == null || host.IsDisposed || !host.IsAlive) return;
                string text = "";
                if (sel != null && sel.Type == Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionNormal && sel.Range != null)
                {
                    text = (sel.Text ?? "").Trim();
                }
                if (text.Length == 0)
                {
                    host.ApplyAiPromptAsync("", autoSend: false);
                    return;
                }
                if (text.Length > Config.SelectionDialogMaxChars) text = text.Substring(0, Config.SelectionDialogMaxChars);
                PendingSelectionText = text;
                if ((DateTime.UtcNow - _lastPushTraceUtc).TotalSeconds >= 1)
                {
                    _lastPushTraceUtc = DateTime.UtcNow;
                    FloatTrace("PushSelection inject len=" + text.Length);
                }
                host.ApplyAiPromptAsync(text, autoSend: false);
            }
            catch { }
        }

        // ---- 划选浮动栏 ----

        // <returns>当前是否跑在 WPS Office 中；为 false 时为 Microsoft Word</returns>
        static bool IsRunningUnderWps() => SyraBex.Shared.AnalyticsTracker.IsWpsHost;

        // 选中文字的屏幕锚点：首字符右缘（屏幕坐标）
        Point GetSelectionScreenPos()
        {
            try
            {
                var app = this.Application;
                var sel = app.Selection;
                if (sel == null || sel.Range == null) return Cursor.Position;
                var win = app.ActiveWindow;
                if (win == null) return Cursor.Position;
                var r = sel.Range.Duplicate;
                r.Start = sel.Start;
                r.End = Math.Min(sel.Start + 1, sel.End);
                win.GetPoint(out int l, out int t, out int w, out int h, r);
                if (l > 0 || t > 0) return new Point(l + w, t);
                // sel.Start 处取不到位置时，退而求其次用选区末尾字符的右边缘
                if (sel.End > sel.Start)
                {
                    r.Start = Math.Max(sel.End - 1, sel.Start);
                    r.End = sel.End;
                    win.GetPoint(out l, out t, out w, out h, r);
                    if (l > 0 || t > 0) return new Point(l + w, t);
                }
                return Cursor.Position;
            }
            catch { return Cursor.Position; }
        }

        // Word/WPS 活动窗口句柄
        IntPtr GetActiveWindowHandle()
        {
            try
            {
                var win = this.Application.ActiveWindow;
                if (win == null) return IntPtr.Zero;
                return (IntPtr)win.Hwnd;
            }
            catch { return IntPtr.Zero; }
        }

        // 活动文档名
        string GetActiveDocumentName()
        {
            try
            {
                var doc = this.Application.ActiveDocument;
                if (doc == null) return "";
                return doc.Name ?? "";
            }
            catch { return ""; }
        }

        // 编辑区域屏幕矩形（鼠标所在屏幕工作区，去掉顶部功能区高度）
        System.Drawing.Rectangle GetEditingAreaRect()
        {
            try
            {
                System.Drawing.Rectangle workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                return new System.Drawing.Rectangle(workArea.Left, workArea.Top + 140, workArea.Width, Math.Max(0, workArea.Height - 140));
            }
            catch { return Screen.PrimaryScreen.WorkingArea; }
        }

        // 安装浮动栏与鼠标钩子
        void StartFloatHook()
        {
            try
            {
                _mouseHook = new ImageShell.WordMouseHook();
                _floatBar = new SyraBex.Shared.SelectionFloatBar();
                _floatBar.CommandClicked += OnFloatCommand;
                _floatBar.ReclaimFocus = ReclaimWordFocus;
                _mouseHook.LeftButtonDown += OnMouseLeftButtonDown;
                _mouseHook.LeftButtonUp += OnMouseLeftButtonUp;
                _mouseHook.ShouldSwallowClick = (x, y) =>
                {
                    try { var fb = _floatBar; return fb != null && !fb.MenuOpen && fb.HitTest(x, y); }
                    catch { return false; }
                };
                _mouseHook.Start();
                // 启动预热：提前建窗体句柄 + 首次测量，抹平首次显示的一闪与文字偏移抖动
                try { SyraBex.Shared.WebViewHostBase.UiInvoke(() => { try { _floatBar?.WarmUp(Cursor.Position); } catch { } }); }
                catch { }
            }
            catch { }
        }

        void OnMouseLeftButtonDown(Point pt)
        {
            int x = pt.X, y = pt.Y;
            try
            {
                _downWhileMenuOpen = false;
                try { if (IsRunningUnderWps()) WpsTrace($"DOWN pt={x},{y} overWord={IsPointOverWord(x, y)}"); } catch { }
                // 落点为本插件自有窗口（图标栏/菜单栏）：不做处理
                IntPtr hwnd = WindowFromPoint(new Point(x, y));
                if (hwnd != IntPtr.Zero)
                {
                    IntPtr root = GetAncestor(hwnd, GA_ROOT);
                    if (_floatBar != null && _floatBar.IsOwnWindow(root)) return;
                }
                // 菜单已开：记下，抬起时统一收起
                if (_floatBar != null && _floatBar.MenuOpen)
                {
                    _downWhileMenuOpen = true;
                    _downOverFloat = false;
                    return;
                }
                _lastMouseDown = new Point(x, y);
                bool over = _floatBar != null && _floatBar.HitTest(x, y);
                _downOverFloat = over;
                if (!over)
                {
                    // 按下在浮动栏之外即收起
                    try { _floatBar?.HideToolbar(); } catch { }
                }
            }
            catch { _downOverFloat = false; }
        }

        void OnMouseLeftButtonUp(Point pt)
        {
            int x = pt.X, y = pt.Y;
            try
            {
                // 菜单开着时按下：这次抬起一并消耗，且不当作选词触发
                if (_downWhileMenuOpen)
                {
                    _downWhileMenuOpen = false;
                    _downOverFloat = false;
                    if (_floatBar != null && !_floatBar.MenuOpen) { try { _floatBar.HideToolbar(); } catch { } }
                    return;
                }
                // 浮动栏命中：按下+抬起同在栏上才弹
                if (_downOverFloat && _floatBar != null && _floatBar.HitTest(x, y))
                {
                    _downOverFloat = false;
                    _floatBar.HandleExternalClick();
                    return;
                }
                _downOverFloat = false;
                // 落点为本插件自有窗口：不当作选词触发
                IntPtr hwnd = WindowFromPoint(new Point(x, y));
                if (hwnd != IntPtr.Zero)
                {
                    IntPtr root = GetAncestor(hwnd, GA_ROOT);
                    if (_floatBar != null && _floatBar.IsOwnWindow(root)) return;
                }
                if (_floatBar != null && _floatBar.MenuOpen) { _floatBar.CloseMenu(); return; }
                // 只在落点属于本进程窗口时处理
                if (!IsPointOverWord(x, y)) return;
                // 按下/抬起距离小于阈值视为单击：收起浮动栏；达到阈值视为拖拽选词：弹出浮动栏
                int ddx = x - _lastMouseDown.X, ddy = y - _lastMouseDown.Y;
                if (ddx * ddx + ddy * ddy < _DragSelectThresholdSq)
                {
                    try { _floatBar?.HideToolbar(); } catch { }
                    return;
                }
                SyraBex.Shared.WebViewHostBase.UiInvoke(() => ShowFloatFromRelease(x, y));
            }
            catch { }
        }

        // 松手位置弹出浮动栏：需有非空文字选区且划选开关开启，否则收起
        void ShowFloatFromRelease(int x, int y)
        {
            try
            {
                var sel = this.Application?.Selection;
                bool hasText = sel != null && sel.Type == Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionNormal
                    && sel.Range != null && !string.IsNullOrEmpty((sel.Range.Text ?? "").Trim());
                if (hasText && SyraBex.Shared.WebViewHostBase.ReadSelectionFloatEnabled() && _floatBar != null)
                    _floatBar.ShowAt(x, y);
                else
                    _floatBar?.HideToolbar();
            }
            catch { }
        }

        // 屏幕坐标处的窗口是否属于本进程（Word/WPS）
        static bool IsPointOverWord(int x, int y)
        {
            try
            {
                IntPtr hwnd = WindowFromPoint(new Point(x, y));
                if (hwnd == IntPtr.Zero) return false;
                GetWindowThreadProcessId(hwnd, out uint pid);
                return (int)pid == System.Diagnostics.Process.GetCurrentProcess().Id;
            }
            catch { return false; }
        }

        // 菜单项点击：打开对应的 AI 侧边栏并自动提交
        void OnFloatCommand(string command)
        {
            try { _floatBar?.HideToolbar(); } catch { }  // 命令执行后浮动栏收起，避免与 WebView2 侧边栏并存
            FloatTrace("OnFloatCommand enter cmd=" + command);
            try { OpenAiSelectionSidebar(command, autoSend: true); FloatTrace("OnFloatCommand done cmd=" + command); }
            catch (Exception ex) { FloatTrace("OnFloatCommand EX " + ex.GetType().Name + ": " + ex.Message); }
        }

        // 把焦点交还给 Word
        void ReclaimWordFocus()
        {
            try { this.Application.Activate(); } catch { }
        }

        // 屏幕坐标处是否为 WebView2 或 Office 命令栏/功能区窗口（向上最多查 40 层父窗口）
        static bool IsPointOverWebView2(int x, int y)
        {
            try
            {
                IntPtr hwnd = WindowFromPoint(new Point(x, y));
                if (hwnd == IntPtr.Zero) return false;
                int depth = 0;
                for (IntPtr cur = hwnd; cur != IntPtr.Zero && depth++ < 40; cur = GetParent(cur))
                {
                    var sb = new System.Text.StringBuilder(256);
                    if (GetClassName(cur, sb, sb.Capacity) <= 0) continue;
                    string cls = sb.ToString();
                    if (cls.StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal)
                        || cls.StartsWith("MsoCommandBar", StringComparison.Ordinal)
                        || cls.StartsWith("MsoDock", StringComparison.Ordinal)
                        || cls.StartsWith("MsoUI", StringComparison.Ordinal)
                        || cls.StartsWith("NetUIHWND", StringComparison.Ordinal))
                        return true;
                }
            }
            catch { }
            return false;
        }

        // 右键菜单：收起划选浮动栏并挂上 AI生成 子菜单
        void Application_WindowBeforeRightClick(Microsoft.Office.Interop.Word.Selection sel, ref bool cancel)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            {
                try { _floatBar?.HideToolbar(); } catch { }
            }
            try { EnsureAiMenu(sel); }
            catch (Exception ex) { FloatTrace("BeforeRightClick EX " + ex.GetType().Name + ": " + ex.Message); }
            if (sw.ElapsedMilliseconds > 80) FloatTrace($"BeforeRightClick slow {sw.ElapsedMilliseconds}ms");
        }

        // 菜单是否已带入 AI 生成子菜单（按自有 Tag 或 Caption 识别）
        bool MenuHasAiPopup(Microsoft.Office.Core.CommandBar menu)
        {
            foreach (Microsoft.Office.Core.CommandBarControl c in menu.Controls)
            {
                try
                {
                    if (string.Equals(c.Tag, AiMenuTag, StringComparison.Ordinal)
                        || string.Equals(c.Caption, AiMenuCaption, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
            }
            return false;
        }

        // 读取当前选区前后文作为上下文：根据选区大小动态调整上下文长度。
        string ExtractSelectionContext(Selection sel)
        {
            if (sel == null || sel.Range == null) return "";

            var selRange = sel.Range;
            string selectedText = selRange.Text?.Trim() ?? "";
            int selLength = selectedText.Length;

            // 选区小于 10 字符：直接使用选中文本
            if (selLength < 10)
            {
                return selectedText;
            }

            // 根据选中内容的大小动态调整上下文范围
            int contextLength;
            if (selLength <= 50)
                contextLength = 200;      // 短文本：200字符上下文
            else if (selLength <= 200)
                contextLength = 300;      // 中等文本：300字符上下文
            else if (selLength <= 500)
                contextLength = 600;      // 长文本：600字符上下文
            else
                contextLength = 1000;     // 超长文本：1000字符上下文

            var doc = selRange.Document;
            int selStart = selRange.Start;
            int selEnd = selRange.End;

            // 计算前文的范围
            int beforeStart = Math.Max(0, selStart - contextLength);
            string beforeText = "";

            try
            {
                beforeText = doc.Range(beforeStart, selStart).Text?.Trim() ?? "";
            }
            catch { }

            // 计算后文的范围
            int afterEnd = Math.Min(doc.Content.End, selEnd + contextLength);
            string afterText = "";

            try
            {
                afterText = doc.Range(selEnd, afterEnd).Text?.Trim() ?? "";
            }
            catch { }

            // 如果没有上下文，直接返回选中的文本
            if (string.IsNullOrEmpty(beforeText) && string.IsNullOrEmpty(afterText))
            {
                return selectedText;
            }

            // 构建带上下文的提示词
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("请基于以下文档上下文，对标记为【选中】的内容进行AI生成：");

            if (!string.IsNullOrEmpty(beforeText))
            {
                sb.AppendLine();
                sb.AppendLine("【前文】");
                sb.AppendLine(beforeText);
            }

            sb.AppendLine();
            sb.AppendLine("【选中】");
            sb.AppendLine(selectedText);

            if (!string.IsNullOrEmpty(afterText))
            {
                sb.AppendLine();
                sb.AppendLine("【后文】");
                sb.AppendLine(afterText);
            }

            string result = sb.ToString();

            // 确保不超过 8000 字符限制
            if (result.Length > 8000)
            {
                int contextAvailable = 8000 - ("请基于以下文档上下文，对标记为【选中】的内容进行AI生成：\n\n【选中】\n\n".Length + selectedText.Length + "\n".Length);
                if (contextAvailable > 0)
                {
                    float ratio = (float)contextAvailable / (beforeText.Length + afterText.Length);
                    int beforeAvailable = (int)(beforeText.Length * ratio);
                    int afterAvailable = (int)(afterText.Length * ratio);

                    sb.Clear();
                    sb.AppendLine("请基于以下文档上下文，对标记为【选中】的内容进行AI生成：");

                    if (beforeAvailable > 0 && !string.IsNullOrEmpty(beforeText))
                    {
                        sb.AppendLine();
                        sb.AppendLine("【前文】");
                        sb.AppendLine(beforeText.Substring(beforeText.Length - beforeAvailable));
                    }

                    sb.AppendLine();
                    sb.AppendLine("【选中】");
                    sb.AppendLine(selectedText);

                    if (afterAvailable > 0 && !string.IsNullOrEmpty(afterText))
                    {
                        sb.AppendLine();
                        sb.AppendLine("【后文】");
                        sb.AppendLine(afterText.Substring(0, afterAvailable));
                    }

                    result = sb.ToString();
                }
                else
                {
                    // 如果没有剩余空间给上下文，只用选中的文本
                    sb.Clear();
                    sb.AppendLine("请基于以下内容进行AI生成：");
                    sb.AppendLine();
                    sb.AppendLine(selectedText);
                    result = sb.ToString();
                }
            }

            return result;
        }

        // 右键菜单「AI生成」子项点击
        void AiMenuItem_Click(Microsoft.Office.Core.CommandBarButton ctrl, ref bool cancelDefault)
        {
            string command = ctrl == null ? null : ctrl.Tag;
            FloatTrace($"AiMenuItem_Click enter cmd={command} loggedIn={!string.IsNullOrEmpty(LoginUserName)}");
            if (string.IsNullOrEmpty(command)) { FloatTrace("AiMenuItem_Click empty command, return"); return; }

            // 系统右键菜单可能连续触发多次 Click，短时间内重复点击忽略。
            int now = Environment.TickCount;
            if (string.Equals(command, _lastAiClickCommand, StringComparison.Ordinal) &&
                unchecked(now - _lastAiClickTick) < 500)
            {
                FloatTrace($"AiMenuItem_Click debounced cmd={command} dt={unchecked(now - _lastAiClickTick)}ms");
                return;
            }
            _lastAiClickCommand = command;
            _lastAiClickTick = now;

            if (string.IsNullOrEmpty(LoginUserName))
            {
                // 未登录：弹登录窗，登录成功后继续执行
                FloatTrace("AiMenuItem_Click not-logged-in -> login modal cmd=" + command);
                _pendingAiCommand = command;
                OpenModalUrl(SyraBex.Shared.Config.LoginUrl);
                return;
            }

            ExecuteAiMenuCommand(command);
        }

        // 登录成功后回调：执行待处理的划选命令（未登录时点「AI生成」走此路径）
        void OnLoginSuccessForAi()
        {
            if (string.IsNullOrEmpty(_pendingAiCommand)) return;
            var pending = _pendingAiCommand;
            _pendingAiCommand = null;
            try
            {
                SyraBex.Shared.WebViewHostBase.UiInvoke(() => ExecuteAiMenuCommand(pending));
            }
            catch { }
        }

        // 根据 command 打开对应的 AI 侧边栏并带上选中文本
        void ExecuteAiMenuCommand(string command)
        {
            FloatTrace("ExecuteAiMenuCommand enter cmd=" + command);
            try
            {
                var sel = this.Application.Selection;
                string text = "";
                if (sel != null && sel.Type == Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionNormal && sel.Range != null)
                {
                    if (Shared.WebViewHostBase.ReadAiContextEnabled())
                    {
                        text = ExtractSelectionContext(sel);
                    }
                    else
                    {
                        text = (sel.Text ?? "").Trim();
                    }
                }
                if (text.Length > Config.SelectionDialogMaxChars) text = text.Substring(0, Config.SelectionDialogMaxChars);
                PendingSelectionText = text;
            }
            catch (Exception ex) { FloatTrace("ExecuteAiMenuCommand selection EX " + ex.GetType().Name + ": " + ex.Message); PendingSelectionText = ""; }
            FloatTrace($"ExecuteAiMenuCommand textLen={(PendingSelectionText ?? "").Length}");

            string url;
            switch (command)
            {
                case "flow":     url = Config.SelectionFlowUrl;     break;
                case "info":     url = Config.SelectionInfoUrl;     break;
                case "arch":     url = Config.SelectionArchUrl;     break;
                case "swimlane": url = Config.SelectionSwimlaneUrl; break;
                case "sequence": url = Config.SelectionSequenceUrl; break;
                case "er":       url = Config.SelectionErUrl;       break;
                default:         url = Config.SelectionMindUrl;     break;
            }
            if (string.IsNullOrEmpty(url)) { FloatTrace("ExecuteAiMenuCommand url empty, return cmd=" + command); return; }
            url = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTimeOffset.Now.ToUnixTimeMilliseconds();
            FloatTrace("ExecuteAiMenuCommand -> OpenSidebar url=" + url);
            OpenSidebar(AiMenuCaption, url, PendingSelectionText, true);
        }

        // 公开接口：判断是否存在选中文本（供 Ribbon 依选区状态设置按钮 enabled）
        // <returns>有非空选中文本为 true；无选区或 COM 异常为 false</returns>
        public bool HasTextSelection()
        {
            try
            {
                var sel = this.Application.Selection;
                if (sel == null || sel.Type != Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionNormal || sel.Range == null) return false;
                return (sel.Text ?? "").Trim().Length > 0;
            }
            catch { return false; }
        }

        // 公开接口：划词后打开 AI 侧边栏（command → 选中文本 + 对应目标页 URL）
        // <param name="command">目标页命令（flow/info/arch/swimlane/sequence/er/mind）；未识别者回退为 mindUrl</param>
        // <param name="autoSend">打开时是否自动提交输入</param>
        public void OpenAiSelectionSidebar(string command, bool autoSend = false)
        {
            if (string.IsNullOrEmpty(command)) return;
            // 读并规范化选中文本
            string text = "";
            try
            {
                var sel = this.Application.Selection;
                if (sel != null && sel.Type == Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionNormal && sel.Range != null)
                {
                    if (SyraBex.Shared.WebViewHostBase.ReadAiContextEnabled()) text = ExtractSelectionContext(sel);
                    else text = (sel.Text ?? "").Trim();
                }
                if (text.Length > Config.SelectionDialogMaxChars) text = text.Substring(0, Config.SelectionDialogMaxChars);
            }
            catch { }

            PendingSelectionText = text;
            string url;
            switch (command)
            {
                case "flow": url = Config.SelectionFlowUrl; break;
                case "info": url = Config.SelectionInfoUrl; break;
                case "arch": url = Config.SelectionArchUrl; break;
                case "swimlane": url = Config.SelectionSwimlaneUrl; break;
                case "sequence": url = Config.SelectionSequenceUrl; break;
                case "er": url = Config.SelectionErUrl; break;
                default: url = Config.SelectionMindUrl; break;
            }
            if (string.IsNullOrEmpty(url)) return;

            // 添加时间戳参数避免缓存
            url = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTimeOffset.Now.ToUnixTimeMilliseconds();
            bool hasText = !string.IsNullOrEmpty(text);
            FloatTrace($"OpenAiSelectionSidebar cmd={command} textLen={text.Length} autoSend={autoSend}");
            OpenSidebar(AiMenuCaption, url, hasText ? text : null, autoSend);
        }

        // 公开接口：打开/复用 AI 侧边栏
        // <param name="title">窗口标题</param>
        // <param name="url">侧边栏地址</param>
        // <param name="pendingPrompt">待传入的选中文本</param>
        // <param name="autoSend">是否自动提交输入</param>
        public void OpenSidebar(string title, string url, string pendingPrompt = null, bool autoSend = false)
        {
            try
            {
                // 强制更新状态下 AI 类侧边栏不再打开，改弹强制更新提示
                if (SyraBex.Shared.WebViewHostBase.ForceUpdateMode)
                {
                    if (title.Contains("AI") || title.Contains("生成") || title.Contains("划词"))
                    {
                        FloatTrace("OpenSidebar blocked by ForceUpdateMode title=" + title);
                        SyraBex.Shared.ForceUpdateDialog.ShowForceUpdate(WebViewHost.Current.GetCurrentVersionString(), SyraBex.Shared.WebViewHostBase.ForceUpdateInfo, null);
                        return;
                    }
                }

                Microsoft.Office.Interop.Word.Window activeWindow = null;
                try { activeWindow = this.Application.ActiveWindow; } catch { }

                if (!string.IsNullOrEmpty(pendingPrompt))
                    pendingPrompt = SyraBex.Shared.AiPromptContext.ComposeByUrl(url, pendingPrompt);

                Microsoft.Office.Tools.CustomTaskPane live = null;
                var extras = new System.Collections.Generic.List<Microsoft.Office.Tools.CustomTaskPane>();
                foreach (Microsoft.Office.Tools.CustomTaskPane pane in this.CustomTaskPanes)
                {
                    if (!string.Equals(pane.Title, title, StringComparison.OrdinalIgnoreCase)) continue;
                    if (live == null)
                    {
                        bool sameWindow;
                        if (activeWindow != null)
                        {
                            sameWindow = false;
                            try { sameWindow = ReferenceEquals(pane.Window as Microsoft.Office.Interop.Word.Window, activeWindow); } catch { }
                        }
                        else sameWindow = true;
                        if (sameWindow)
                        {
                            var h = pane.Control as ImageShell.TaskPaneUI.TaskPaneHost;
                            if (h != null && !h.IsDisposed) live = pane;
                        }
                    }
                    extras.Add(pane);
                }
                foreach (var extra in extras)
                {
                    if (!ReferenceEquals(extra, live))
                    {
                        FloatTrace($"OpenSidebar remove stale same-title pane title={title} (window-mismatch/dead)");
                        try { this.CustomTaskPanes.Remove(extra); } catch { }
                    }
                }

                if (live != null)
                {
                    var host = (ImageShell.TaskPaneUI.TaskPaneHost)live.Control;
                    FloatTrace($"OpenSidebar reuse title={title} promptLen={(pendingPrompt ?? "").Length} autoSend={autoSend}");
                    live.Visible = true;
                    host.GetSelectionScreenPosition = GetSelectionScreenPos;
                    host.GetActiveWindowHandle = GetActiveWindowHandle;
                    host.GetActiveDocumentName = GetActiveDocumentName;
                    host.PendingUrl = url;
                    host.NavigateToUrlAsync(url);
                    if (!string.IsNullOrEmpty(pendingPrompt))
                    {
                        host.PendingAiPrompt = pendingPrompt;
                        host.AiAutoSend = autoSend;
                    }
                    return;
                }

                var newHost = new ImageShell.TaskPaneUI.TaskPaneHost(false);
                newHost.GetSelectionScreenPosition = GetSelectionScreenPos;
                newHost.GetActiveWindowHandle = GetActiveWindowHandle;
                newHost.GetActiveDocumentName = GetActiveDocumentName;
                newHost.PendingUrl = url;
                if (!string.IsNullOrEmpty(pendingPrompt))
                {
                    newHost.PendingAiPrompt = pendingPrompt;
                    newHost.AiAutoSend = autoSend;
                }
                FloatTrace($"OpenSidebar create title={title} promptLen={(pendingPrompt ?? "").Length} autoSend={autoSend} hasActiveWindow={activeWindow != null}");
                var p = activeWindow != null
                    ? this.CustomTaskPanes.Add(newHost, title, activeWindow)
                    : this.CustomTaskPanes.Add(newHost, title);
                p.Width = 532;
                p.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
                InitAiSidebarAsync(p, newHost, url);
            }
            catch (Exception ex)
            {
                FloatTrace("OpenSidebar EX " + ex.GetType().Name + ": " + ex.Message);
                OpenDialogUrl(url);
            }
        }

        /// <summary>初始化 AI 侧边栏：先显示 TaskPane，再绑定桥接并导航</summary>
        async void InitAiSidebarAsync(Microsoft.Office.Tools.CustomTaskPane pane, ImageShell.TaskPaneUI.TaskPaneHost host, string url)
        {
            try
            {
                pane.Visible = true;
                await host.SetBridgeAsync(this.Bridge);
                FloatTrace("InitAiSidebar shown nav=" + host.PendingUrl);
                host.NavigateToUrlAsync(host.PendingUrl);
            }
            catch (Exception ex)
            {
                FloatTrace("InitAiSidebar EX " + ex.GetType().Name + ": " + ex.Message);
                try { pane.Visible = false; } catch { }
            }
        }

        // 公开接口：打开 popup 模式窗口
        // <param name="url">弹窗地址</param>
        public void OpenSidebarPopup(string url)
        {
            OpenNonModalUrl(url);
        }

        /// <summary>在打开对话框前捕获当前选中的图片（InlineShape），供"修改选中图片"功能使用</summary>
        void CaptureSelectedInlineShape()
        {
            _pendingReplaceShape = null;
            try
            {
                var sel = Application.Selection;
                if (sel != null && sel.InlineShapes != null && sel.InlineShapes.Count > 0)
                {
                    var shape = sel.InlineShapes[1];
                    if (shape.Type == WdInlineShapeType.wdInlineShapePicture ||
                        shape.Type == WdInlineShapeType.wdInlineShapeLinkedPicture)
                    {
                        _pendingReplaceShape = shape;
                    }
                }
            }
            catch (COMException)
            {
                _pendingReplaceShape = null;
            }
        }

        void ShowSidebarForUrl(string url)
        {
            CaptureSelectedInlineShape();
            if (string.IsNullOrEmpty(url))
            {
                OpenWorkbenchMyFiles();
                return;
            }
            OpenDialogUrl(url);
        }

        // 公开接口：关闭当前 TaskPane
        public void HideTaskPane()
        {
            // 根据需求，点击后保持 Pane 可见（用户手动关闭）
        }

        // 文件关联：分组、关联读写全在宿主中，本类仅转发。
        // <returns>文件关联分组列表；宿主未就绪时为 null</returns>
        public System.Collections.Generic.List<SyraBex.Shared.FileAssocGroup> FileAssociationGroups
        {
            get { return _host?.FileAssociationGroups; }
        }

        // <param name="groupId">文件关联分组 Id</param>
        // <returns>指定分组已关联本加载项返回 true；否则 false</returns>
        public bool IsFileAssociationRegistered(string groupId)
        {
            return _host != null && _host.IsFileAssociationRegistered(groupId);
        }

        // <param name="groupId">文件关联分组 Id</param>
        // <param name="enabled">true 关联本加载项为对应类型文件的打开程序；false 取消关联</param>
        // <returns>操作成功为 true；失败或宿主未就绪为 false</returns>
        public bool SetFileAssociation(string groupId, bool enabled)
        {
            return _host != null && _host.SetFileAssociation(groupId, enabled);
        }

        void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #region VSTO generated code

        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;

        internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Word.ApplicationFactory factory, System.IServiceProvider serviceProvider) :
                base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.GetHostItem<Microsoft.Office.Interop.Word.Application>(typeof(Microsoft.Office.Interop.Word.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            if ((this.DataHost == null))
            {
                return;
            }
            if (this.DataHost.IsCacheInitialized)
            {
                this.DataHost.FillCachedData(this);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            this.DataHost.StartCaching(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            this.DataHost.StopCaching(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return this.DataHost.IsCached(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
            this.VstoSmartTags.BeginInit();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            this.VstoSmartTags.EndInit();
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
            this.VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            ((System.IDisposable)(this.VstoSmartTags)).Dispose();
            ((System.IDisposable)(this.CustomTaskPanes)).Dispose();
            base.OnShutdown();
        }

        #endregion

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        private object missing = System.Type.Missing;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        internal Microsoft.Office.Interop.Word.Application Application;
        private Microsoft.Office.Tools.CustomTaskPaneCollection GetCustomTaskPanes() => this.CustomTaskPanes;
        private object GetActiveDocumentObject() { try { return this.Application.ActiveDocument; } catch { return null; } }
        private void Application_DocumentBeforeClose(Microsoft.Office.Interop.Word.Document doc, ref bool cancel) { try { _host?.CloseFormsOfDocument(doc); } catch { } }
        private void OnWpsMouseDoubleClick(Point pt) { try { if (System.DateTime.Now < _replayWpsDblClickUntil) { WpsTrace($"OnDblClick REPLAY-SUPPRESSED pt={pt.X},{pt.Y}"); return; } WpsTrace($"OnDblClick pt={pt.X},{pt.Y}"); if (!IsPointOverWord(pt.X, pt.Y)) return; if (IsPointOverWebView2(pt.X, pt.Y)) { WpsTrace("OnDblClick WEBVIEW2-IGNORE"); return; } _lastWpsDblClickPoint = pt; Selection sel = this.Application?.Selection; var shape = FindImageShape(sel); if (shape != null) { _mouseHook.SwallowDoubleClickUntil = System.DateTime.Now.AddSeconds(3); HandleImageDoubleClick(shape); } else WpsTrace("OnDblClick NO-MATCH " + DiagShapeInfo(sel)); } catch { } }
    }
}
