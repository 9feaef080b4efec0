/*
 * Routes dialog URLs in the web-view host. Static URL checks pick a window title, the modal and
 * sidebar-popup status, the mutex category and whether a URL is the login or personal-files page.
 * OpenDialogUrlCore uses them to divert a request to the login window, the force-update notice,
 * the workbench file view or an existing entry, and otherwise builds and shows a dialog shell.
 * Given reuseForm, the same core rebuilds an existing form in place, which SwitchDialogToUrl
 * relies on; SwitchDialogToOffline swaps a form to the local editor instead. Covering dialogs hide
 * the workbench through a shared static cover list, and the workbench comes back when the last
 * cover closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SyraBex.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Svg;

namespace SyraBex.Shared {
public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
{
    /// <summary>埋点拦截脚本：把容器的 appKey / 设备 ID / 会话 ID / 用户 ID / 登录名嵌入页面，
    /// 并在发往埋点平台的 fetch / XMLHttpRequest 请求体中改写对应字段。</summary>
    public static string TrackerInjectScript
    {
        // The script is rebuilt on every read, so the identity baked into it is whatever
        // AnalyticsTracker holds at that moment. A script read before sign-in carries empty ids,
        // and later changes reach the page only through the asynchronous GetTrackerInfo call
        // inside the script.
        get
        {
            // At runtime a window flag makes the body run once per page. Every JSON body sent by
            // fetch or XMLHttpRequest to the tracking host passes through three steps: deepPatch
            // overwrites existing id keys at any depth, ensureUserId adds usr.uid, and
            // patchIdentifyName fixes $identify names. Bodies whose first character is not { or [,
            // and bodies that fail to parse, are sent unchanged, and a body is re-serialized only
            // when one step reports a change.
            string js = @"
(function () {
    if (window.__PO_TRACKER_INJECTED__) return;
    window.__PO_TRACKER_INJECTED__ = true;

    // appKey 由容器端在编译期嵌入（同步可用，无时序问题）。
    var APP_KEY = '__APP_KEY__';

    // 容器身份（device_id / session_id / user_id）在 WebView2 初始化时同步嵌入：
    // 属性每次访问取 AnalyticsTracker 当前值，AddScriptToExecuteOnDocumentCreatedAsync
    // 注入后 SDK 加载即可读，无需等待 GetTrackerInfo 异步返回。
    // 修复关键：原方案仅异步获取，SDK 早于身份就绪就上报 page_view 等事件，
    // 导致会话 ID 仍是 SDK 自算值、与容器不一致。空串退回 null，避免覆盖 SDK 有效值。
    // 登录后 user_id 变化等场景仍由下方 GetTrackerInfo 异步兜底更新。
    var _containerDeviceId = '__DEVICE_ID__' || null;
    var _containerSessionId = '__SESSION_ID__' || null;
    var _containerUserId = '__USER_ID__' || null;

    // 容器登录名（用户 2026-09-21 定稿）：用于纠正网页 SDK 自己发的 $identify 的 name。
    // 平台侧「用户名」只认最近一条 $identify，网页那条若带的是 uid / 旧名 / 空，
    // 会把容器补的真名盖掉 —— 这正是「name 上报成 UID」的根因。
    // 以 JSON 字面量嵌入：用户名是用户可控文本（可能含引号 / 反斜杠 / 换行），
    // 不能像 did / $cuid 那样裸拼进单引号字符串。
    var _containerUserName = __USER_NAME_JSON__;
    if (!_containerUserName) _containerUserName = null;

    // 真实请求字段名（基于实际抓包）：
    //   顶层 ak        → appKey
    //   顶层 usr.did   → device id（嵌套在 usr 对象里）
    //   data[].pr.$sid → session id（嵌套在 data 数组元素的 pr 里）
    //   data[].pr.$cuid→ user id（嵌套）
    // 这里列出所有可能的变体名，深度递归替换，与 SDK 内部实现解耦。
    var APPKEY_FIELDS = ['ak', 'app_key', 'appKey', 'appId', 'app_id', 'apiKey', 'api_key'];
    var DEVICEID_FIELDS = ['did', 'device_id', 'deviceId', 'distinct_id'];
    var SESSIONID_FIELDS = ['$sid', 'sid', 'session_id', 'sessionId'];
    var USERID_FIELDS = ['$cuid', 'cuid', 'user_id', 'userId', 'uid'];

    // 深度递归遍历 JSON 树，替换所有匹配的字段。
    // 这是与 SDK 实现解耦的兜底方案：无论 SDK 把字段放在哪一层，
    // 只要 key 名匹配就替换。
    function deepPatch(obj) {
        if (!obj || typeof obj !== 'object') return false;
        var changed = false;
        var keys = Object.keys(obj);
        for (var i = 0; i < keys.length; i++) {
            var k = keys[i];
            var v = obj[k];
            // 当前层级字段匹配
            if (APPKEY_FIELDS.indexOf(k) >= 0) {
                obj[k] = APP_KEY; changed = true;
            } else if (_containerDeviceId && DEVICEID_FIELDS.indexOf(k) >= 0) {
                obj[k] = _containerDeviceId; changed = true;
            } else if (_containerSessionId && SESSIONID_FIELDS.indexOf(k) >= 0) {
                obj[k] = _containerSessionId; changed = true;
            } else if (_containerUserId && USERID_FIELDS.indexOf(k) >= 0) {
                obj[k] = _containerUserId; changed = true;
            }
            // 递归处理嵌套对象 / 数组
            if (v && typeof v === 'object') {
                if (deepPatch(v)) changed = true;
            }
        }
        return changed;
    }

    // 容器已实名时补齐 usr.uid。deepPatch 只改写「已存在的键」，而网页 SDK 的 usr 里
    // 只有 did（实际抓包确认：usr.did = 设备 ID，user id 另在 data[].pr.$cuid）。
    // 平台取用户标识是「usr.uid 优先、无则退回 usr.did」——只替换不补齐，
    // 已登录用户在 usr 维度仍会被算成设备 ID。
    function ensureUserId(node) {
        if (!_containerUserId || !node || typeof node !== 'object') return false;
        if (Object.prototype.toString.call(node) === '[object Array]') {
            var anyChanged = false;
            for (var j = 0; j < node.length; j++) {
                if (ensureUserId(node[j])) anyChanged = true;
            }
            return anyChanged;
        }
        if (node.usr && typeof node.usr === 'object' && !node.usr.uid) {
            node.usr.uid = _containerUserId;
            return true;
        }
        return false;
    }

    // 纠正网页 SDK 自己发的 $identify 里的用户名。
    // 平台侧「用户名」只认最近一条 $identify 的 name：网页 SDK 按浏览器侧身份发的
    // $identify 若带的是 uid / 旧名 / 空，就会把容器补的真名覆盖掉，后台用户名显示成 UID。
    // 只认 $eid === '$identify' 的事件节点，不动其他事件 —— name 是通用键名
    // （page_name / button_name / 业务对象的 name），
    // 不能像 did / $cuid 那样塞进 deepPatch 的字段表，否则会误伤业务属性。
    // 容器未登录（_containerUserName 为空）时不改写，尊重网页侧原值。
    function patchIdentifyName(obj) {
        if (!_containerUserName || !obj || typeof obj !== 'object') return false;
        var changed = false;
        if (Object.prototype.toString.call(obj) === '[object Array]') {
            for (var i = 0; i < obj.length; i++) {
                if (patchIdentifyName(obj[i])) changed = true;
            }
            return changed;
        }
        if (obj.$eid === '$identify' && obj.name !== _containerUserName) {
            obj.name = _containerUserName;
            changed = true;
        }
        var keys = Object.keys(obj);
        for (var j = 0; j < keys.length; j++) {
            var v = obj[keys[j]];
            if (v && typeof v === 'object') {
                if (patchIdentifyName(v)) changed = true;
            }
        }
        return changed;
    }

    // 1) 立即向 C# 容器请求身份信息（device id / session id / user id）
    try {
        var bridge = window.chrome && window.chrome.webview && window.chrome.webview.hostObjects && window.chrome.webview.hostObjects.bridge;
        if (bridge) {
            var p = bridge.GetTrackerInfo();
            if (p && typeof p.then === 'function') {
                p.then(function (infoJson) {
                    try {
                        var info = JSON.parse(infoJson);
                        if (info.device_id)  _containerDeviceId  = info.device_id;
                        if (info.session_id) _containerSessionId = info.session_id;
                        if (info.cuid)       _containerUserId    = info.cuid;
                        if (info.user_name)  _containerUserName  = info.user_name;
                    } catch (e) {}
                }).catch(function () {});
            }
        }
    } catch (e) {}

    // ============================================================
    // 2) 核心：hook fetch / XMLHttpRequest，在请求出口深度递归替换
    // ------------------------------------------------------------
    // 不依赖 SDK 的接口名（init / setAppKey / config 等），直接拦截
    // SDK 实际发往埋点平台的 HTTP 请求，深度遍历 body JSON 树，
    // 替换所有 ak / did / $sid / $cuid 字段，并纠正 $identify 的 name。
    // 与 SDK 实现完全解耦，必生效。
    // 仅拦截发往 ana.syrabex.com 的请求，不影响其他业务。
    // ============================================================
    var TRACK_HOSTS = ['ana.syrabex.com'];

    function shouldIntercept(url) {
        if (!url) return false;
        try {
            for (var i = 0; i < TRACK_HOSTS.length; i++) {
                if (url.indexOf(TRACK_HOSTS[i]) >= 0) return true;
            }
        } catch (e) {}
        return false;
    }

    function patchBody(body) {
        if (!body) return body;
        try {
            var str = typeof body === 'string' ? body : body.toString();
            if (str.charAt(0) !== '{' && str.charAt(0) !== '[') return body;
            var data = JSON.parse(str);
            var changed = deepPatch(data);
            if (ensureUserId(data)) changed = true;
            if (patchIdentifyName(data)) changed = true;
            return changed ? JSON.stringify(data) : body;
        } catch (e) { return body; }
    }

    // hook fetch
    try {
        var _origFetch = window.fetch;
        if (_origFetch && !window.__po_fetch_hooked__) {
            window.fetch = function (input, init) {
                try {
                    var url = typeof input === 'string' ? input : (input && input.url);
                    if (shouldIntercept(url) && init && init.body) {
                        var newBody = patchBody(init.body);
                        if (newBody !== init.body) init.body = newBody;
                    }
                } catch (e) {}
                return _origFetch.apply(this, arguments);
            };
            window.__po_fetch_hooked__ = true;
        }
    } catch (e) {}

    // hook XMLHttpRequest
    try {
        var _origSend = XMLHttpRequest.prototype.send;
        var _origOpen = XMLHttpRequest.prototype.open;
        if (!window.__po_xhr_hooked__) {
            XMLHttpRequest.prototype.open = function (method, url) {
                this.__po_url = url;
                return _origOpen.apply(this, arguments);
            };
            XMLHttpRequest.prototype.send = function (body) {
                try {
                    if (shouldIntercept(this.__po_url) && body) {
                        var newBody = patchBody(body);
                        if (newBody !== body) {
                            return _origSend.call(this, newBody);
                        }
                    }
                } catch (e) {}
                return _origSend.apply(this, arguments);
            };
            window.__po_xhr_hooked__ = true;
        }
    } catch (e) {}
})();
";
            // Placeholders are filled by plain string substitution, and null identity values
            // become empty strings, so every placeholder is always replaced. Only the user name
            // goes through JavaScriptSerializer, which yields a quoted JSON literal: a name with a
            // quote such as a"b becomes "a\"b", and a missing name becomes "", which the script
            // then turns into null.
            return js.Replace("__APP_KEY__", "YOUR_ANALYTICS_APP_KEY")
                     .Replace("__DEVICE_ID__", Shared.AnalyticsTracker.DeviceId ?? "")
                     .Replace("__SESSION_ID__", Shared.AnalyticsTracker.SessionId ?? "")
                     .Replace("__USER_ID__", Shared.AnalyticsTracker.UserId ?? "")
                     .Replace("__USER_NAME_JSON__",
                         new System.Web.Script.Serialization.JavaScriptSerializer()
                             .Serialize(Shared.AnalyticsTracker.UserName ?? ""));
        }
    }
    
    protected static string ResolveDialogTitle(string url)
    {
        // Null or empty input, like any URL that matches no rule below, gets the default caption.
        if (string.IsNullOrEmpty(url))
        {
            return "SyraBex";
        }

        string normalized = url;
        int q = normalized.IndexOf('?');
        if (q >= 0)
        {
            normalized = normalized.Substring(0, q);
        }
        normalized = normalized.TrimEnd('/');

        // The pay test looks at the raw url, because normalized has already lost the query where
        // dlgPay may sit. The second condition alone decides it, and a /dlgapi URL without dlgPay
        // falls through to the later rules.
        if (normalized.Contains("/dlgapi"))
        {
            if (url.Contains("type=dlgPay") || url.Contains("dlgPay"))
            {
                return "购买会员";
            }
        }

        if (normalized.EndsWith("/login"))
        {
            return "登录 SyraBex";
        }
        if (normalized.EndsWith("/setting"))
        {
            return "账户中心";
        }
        if (normalized.EndsWith("/trash"))
        {
            return "回收站";
        }
        if (normalized.EndsWith("/template_create"))
        {
            return "新建模板";
        }
        if (normalized.Contains("/template/search"))
        {
            return "模板搜索";
        }
        if (normalized.EndsWith("/latex"))
        {
            return "LaTeX 公式";
        }
        if (normalized.EndsWith("/mermaid") || normalized.EndsWith("/mermaid-ai"))
        {
            return "Mermaid 图表";
        }
        if (normalized.Contains("/thirds/editortry"))
        {
            return "新建绘图";
        }
        if (normalized.EndsWith("/colla"))
        {
            return "协作空间";
        }
        // This is a host match, not a path suffix, so any URL on that host that no earlier rule
        // caught gets this caption.
        if (normalized.Contains("smart.syrabex.com"))
        {
            return "智能图形";
        }
        if (normalized.EndsWith("/diagrams"))
        {
            return "我的文件";
        }
        return "SyraBex";
    }

    /// <summary>
    /// 检查 URL 是否为需要模态/禁用主窗口的页面（购买会员、登录、账户中心、用户首页）。
    /// </summary>
    public static bool IsModalUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }
        try
        {
            // Only normalized is lower-cased, so the path suffix checks ignore case while the
            // dlgPay test on the raw url does not. Any exception inside the try ends in false.
            string normalized = url;
            int q = normalized.IndexOf('?');
            if (q >= 0)
            {
                normalized = normalized.Substring(0, q);
            }
            normalized = normalized.TrimEnd('/').ToLowerInvariant();

            if (normalized.Contains("/dlgapi") && (url.Contains("type=dlgPay") || url.Contains("dlgPay")))
            {
                return true;
            }
            if (normalized.EndsWith("/login"))
            {
                return true;
            }
            if (normalized.EndsWith("/setting"))
            {
                return true;
            }
            if (normalized.EndsWith("/user/index"))
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>URL 是否为购买会员弹窗（/dlgapi 且带 dlgPay）。</summary>
    protected static bool IsDlgPay(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        try
        {
            string normalized = url;
            int q = normalized.IndexOf('?');
            if (q >= 0) normalized = normalized.Substring(0, q);
            normalized = normalized.TrimEnd('/').ToLowerInvariant();
            return normalized.Contains("/dlgapi") && (url.Contains("type=dlgPay") || url.Contains("dlgPay"));
        }
        catch { return false; }
    }

    /// <summary>URL 是否为登录页（路径为 /login）。</summary>
    public static bool IsLoginUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        try
        {
            System.Uri uri = new System.Uri(url);
            // 忽略尾斜杠，只匹配路径恰为 /login。
            return uri.AbsolutePath.TrimEnd('/').ToLowerInvariant() == "/login";
        }
        catch
        {
            // Uri 解析失败：按字符串兜底。
            string normalized = url;
            // The fallback strips the query and then the fragment. It accepts any path ending in
            // /login, for example /user/login, which is wider than the Uri branch.
            int q = normalized.IndexOf('?');
            if (q >= 0) normalized = normalized.Substring(0, q);
            int h = normalized.IndexOf('#');
            if (h >= 0) normalized = normalized.Substring(0, h);
            normalized = normalized.TrimEnd('/').ToLowerInvariant();
            return normalized.EndsWith("/login", StringComparison.Ordinal) && normalized.Length >= 6;
        }
    }

    /// <summary>URL 是否为思维导图或流程图编辑器页（含 /mindmap/ 或 /diagraming/）。</summary>
    public static bool IsMindOrFlowEditorUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        // This is a case-insensitive substring search over the whole URL, query included. The
        // slash on each side keeps paths like /mindmaps from matching.
        return url.IndexOf("/mindmap/", StringComparison.OrdinalIgnoreCase) >= 0
            || url.IndexOf("/diagraming/", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>弹窗模式下 WebView 窗口占据屏幕可用区域的比例。</summary>
    protected static double GetModalRatio(string url)
    {
        // The url argument is ignored, and every URL gets 0.75.
        return 0.75;
    }

    // ============================================================
    // 浏览器式互斥弹窗统一判定
    // ============================================================
    /// <summary>按 URL 判定弹窗所属的互斥类别：
    /// 购买会员 → MemberPrivilege；帮助 → Help；账户中心 → AccountCenter；
    /// 登录 → Login；其余返回 None。</summary>
    public static WebViewDialog.MutexCategory GetDialogCategory(string url)
    {
        // Each test is a case-insensitive substring search on the raw URL, and the order decides
        // ties. dlgPay anywhere means MemberPrivilege even without /dlgapi, and a URL holding both
        // /setting and /login counts as AccountCenter.
        if (string.IsNullOrEmpty(url)) return WebViewDialog.MutexCategory.None;
        if (url.IndexOf("dlgPay", StringComparison.OrdinalIgnoreCase) >= 0) return WebViewDialog.MutexCategory.MemberPrivilege;
        if (url.IndexOf("/support", StringComparison.OrdinalIgnoreCase) >= 0 ||
            url.IndexOf("/help", StringComparison.OrdinalIgnoreCase) >= 0) return WebViewDialog.MutexCategory.Help;
        if (url.IndexOf("/setting", StringComparison.OrdinalIgnoreCase) >= 0) return WebViewDialog.MutexCategory.AccountCenter;
        if (url.IndexOf("/login", StringComparison.OrdinalIgnoreCase) >= 0) return WebViewDialog.MutexCategory.Login;
        return WebViewDialog.MutexCategory.None;
    }

    /// <summary>判断 URL 是否为工作台「个人文件」页（路径以 /diagrams 结尾，含尾斜杠）。
    /// 该页在工作台内嵌展示而不以弹窗打开；不命中 /diagrams/latex 等派生页（那些继续走弹窗）。</summary>
    public static bool IsPersonalFilesPageUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        try
        {
            string normalized = url;
            int q = normalized.IndexOf('?');
            if (q >= 0) normalized = normalized.Substring(0, q);
            int h = normalized.IndexOf('#');
            if (h >= 0) normalized = normalized.Substring(0, h);
            normalized = normalized.TrimEnd('/').ToLowerInvariant();
            return normalized.EndsWith("/diagrams");
        }
        catch { return false; }
    }

    /// <summary>从「个人文件页」URL 解析要打开的文件 chartId（chartId=xxx）。
    /// 若无该参数或取值非法返回 null（取值仅允许字母数字 - _，长度 1~64）。</summary>
    public static string PersonalFilesChartId(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            // Only the text after the first ? is scanned, with any fragment removed. The first
            // chartId key, matched without regard to case, decides the result even when its value
            // is invalid, so a later duplicate is never reached. A key without = yields an empty
            // value and so null.
            int q = url.IndexOf('?');
            if (q < 0) return null;
            string query = url.Substring(q + 1);
            int h = query.IndexOf('#');
            if (h >= 0) query = query.Substring(0, h);
            foreach (string pair in query.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                if (!key.Equals("chartId", StringComparison.OrdinalIgnoreCase)) continue;
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                // Decoding happens before validation, so chartId=ab_1%2D2 yields ab_1-2, while %2F
                // decodes to / and is rejected. A malformed escape returns null.
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
                try { value = Uri.UnescapeDataString(value); } catch { return null; }
                if (value.Length == 0 || value.Length > 64) return null;
                foreach (char c in value)
                    if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_')) return null;
                return value;
            }
        }
        catch { }
        return null;
    }

    /// <summary>把「个人文件页」解析出的 chartId 规范化为工作台导航 key（file:<chartId>；无则默认 recent）。</summary>
    public static string WorkbenchNavKeyOfPersonalFiles(string chartId)
    {
        // For example, chartId ab12 yields WorkbenchFileNavPrefix followed by ab12.
        return string.IsNullOrEmpty(chartId) ? WorkbenchDefaultNav : WorkbenchFileNavPrefix + chartId;
    }

    /// <summary>URL 是否应以边栏旁悬浮窗口打开（购买会员、登录、账户中心）。</summary>
    public static bool IsSidebarPopupUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        if (IsDlgPay(url)) return true;
        if (IsLoginUrl(url)) return true;
        try
        {
            string normalized = url ?? "";
            int q = normalized.IndexOf('?');
            if (q >= 0) normalized = normalized.Substring(0, q);
            normalized = normalized.TrimEnd('/').ToLowerInvariant();
            if (normalized.EndsWith("/setting")) return true;
        }
        catch { }
        return false;
    }

    public ScriptBridge Bridge { get; protected set; }

    public static event System.Action LoginAction;

    /// <summary>
    /// This public entry always creates a new dialog: it forwards every argument unchanged with
    /// reuseForm null. Because it is virtual, a derived host can act before the core runs.
    /// </summary>
    public virtual void OpenDialogUrl(string url, string loginPageUrl = null, System.Action<string> onNavigated = null, string htmlContent = null, (string name, object obj)? hostObject = null, string dialogTitle = null, (string name, object obj)[] extraHostObjects = null, WebViewDialog.MutexCategory category = WebViewDialog.MutexCategory.Container, double? sizeRatio = null, System.Windows.Forms.Form linkedCloseForm = null, System.Action<System.Windows.Forms.Form, Microsoft.Web.WebView2.WinForms.WebView2, System.Windows.Forms.Panel> onDialogContentReady = null, bool showSideBar = true, bool backdropMask = false, string aiPrompt = null)
    {
        OpenDialogUrlCore(url, loginPageUrl, onNavigated, htmlContent, hostObject, dialogTitle,
                          extraHostObjects, category, sizeRatio, linkedCloseForm, onDialogContentReady,
                          showSideBar, backdropMask, aiPrompt, reuseForm: null);
    }

    /// <summary>弹窗创建/切换的统一内核。
    /// reuseForm == null：新建弹窗（OpenDialogUrl 原有行为）。
    /// reuseForm != null：复用已有容器切换到 url（SwitchDialogToUrl）——重建同一窗体的壳体，
    /// 不改窗口几何，在下一轮消息循环导航到新 URL。</summary>
    private void OpenDialogUrlCore(string url, string loginPageUrl, System.Action<string> onNavigated, string htmlContent, (string name, object obj)? hostObject, string dialogTitle, (string name, object obj)[] extraHostObjects, WebViewDialog.MutexCategory category, double? sizeRatio, System.Windows.Forms.Form linkedCloseForm, System.Action<System.Windows.Forms.Form, Microsoft.Web.WebView2.WinForms.WebView2, System.Windows.Forms.Panel> onDialogContentReady, bool showSideBar, bool backdropMask, string aiPrompt, System.Windows.Forms.Form reuseForm)
    {
        // A non-null htmlContent, even an empty one, selects HTML mode. That mode skips the login,
        // personal-files, title and editor-tracking checks on the URL, but the URL still feeds the
        // LaTeX size test and the category registration.
        bool isHtml = htmlContent != null;
        if (string.IsNullOrEmpty(url))
        {
            // 空 URL：调用方给了登录跳转地址就去登录，否则打开图表首页
            url = string.IsNullOrEmpty(loginPageUrl) ? Config.DiagramsUrl : loginPageUrl;
        }

        // In reuse mode, each early exit below calls AbortNavigationLock through this delegate and
        // swallows any exception; when creating a new dialog it does nothing.
        System.Action abortReuse = () =>
        {
            if (reuseForm != null) { try { AbortNavigationLock(); } catch { } }
        };

        // A login URL never becomes a dialog here; it goes to OpenLoginWebView, in reuse mode too.
        if (!isHtml && IsLoginUrl(url))
        {
            OpenLoginWebView(url);
            abortReuse();
            return;
        }

        // ===== 强制升级：拒绝打开弹窗，改弹升级弹窗说明原因 =====
        if (ForceUpdateMode)
        {
            // While ForceUpdateMode is set, the update notice is shown instead of any dialog. The
            // version string falls back to empty when WebViewHost.Current is null.
            Shared.ForceUpdateDialog.ShowForceUpdate(WebViewHost.Current?.GetCurrentVersionString() ?? "", ForceUpdateInfo);
            abortReuse();
            return;
        }

        // ===== 个人文件页改由工作台「我的文件」承载，不再独立弹窗 =====
        if (!isHtml && IsPersonalFilesPageUrl(url))
        {
            OpenWorkbenchMyFiles(PersonalFilesChartId(url));
            abortReuse();
            return;
        }

        string dialogOpenTitle;
        if (!isHtml)
        {
            dialogOpenTitle = ResolveDialogTitle(url);
        }
        else
        {
            dialogOpenTitle = dialogTitle ?? "SyraBex";
        }

        // HTML dialogs are keyed by their title, so two HTML dialogs with the same title map to
        // one entry. When TryActivateEntry returns true, nothing new is built.
        string entryKey = isHtml ? "html|" + dialogOpenTitle : GetEntryKey(url);
        if (TryActivateEntry(entryKey))
        {
            abortReuse();
            return;
        }

        // 浏览器式互斥：同类别已开的窗口先确认并关闭。
        if (!WebViewDialog.ConfirmAndCloseCategoryForm(category, dialogOpenTitle))
        {
            // A false result from the category check abandons this open.
            abortReuse();
            return;
        }

        // 打开原生编辑器时发埋点（fileId 与编辑器类型由 URL 解析）
        if (!isHtml && IsNativeEditorUrl(url))
        {
            // Tracking errors are swallowed so that a failed analytics call cannot stop the editor
            // from opening.
            try { Shared.AnalyticsTracker.TrackFileEditOpen(FileIdOfEditorUrl(url), EditorTypeOfUrl(url)); } catch { }
        }

        // Size is measured against the screen under the mouse cursor, not the screen of the host
        // window.
        Screen currentScreen = Screen.FromPoint(Cursor.Position);
        Rectangle workingArea = currentScreen.WorkingArea;

        // 默认弹窗占 75%，LaTeX 弹窗高度占 85%；传入 sizeRatio 时以其为准
        bool isLatexDialog = url.IndexOf("/latex", StringComparison.OrdinalIgnoreCase) >= 0;
        // For example, a 1920×1040 working area gives 1440×780 by default and 1440×884 for a URL
        // containing /latex in any case. A sizeRatio of 0.5 gives 960×520 and overrides the LaTeX
        // height as well.
        int modalW = (int)(workingArea.Width * (sizeRatio ?? 0.75));
        int modalH = (int)(workingArea.Height * (sizeRatio ?? (isLatexDialog ? 0.85 : 0.75)));

        // 新建模式：新建弹窗壳体；复用模式：在原窗体上重建壳体。
        DialogShell shell = reuseForm != null
            ? RebuildDialogShellForReuse(reuseForm, dialogOpenTitle, showSideBar, canGoBack: true)
            : CreateDialogShell(dialogOpenTitle, currentScreen, showSideBar, true);
        Form form = shell.Form;
        Panel contentPanel = shell.Content;
        var webView = shell.WebView;
        int sideBarWidth = shell.SideWidth;

        // 新建的编辑器弹窗：先盖一层打开中遮罩，就绪后移除。
        if (!isHtml && reuseForm == null && IsNativeEditorUrl(url))
        {
            // Only a newly created editor dialog gets the opening mask; a reused form does not.
            Panel mask = Shared.Offline.OfflineEditorHost.AttachOpenMask(form, dialogOpenTitle, keepDialogEditContent: true);
            if (mask != null)
            {
                Shared.Offline.OfflineEditorHost.HideOpenMaskWhenReady(form, mask);
            }
        }

        if (onDialogContentReady != null)
        {
            // The caller hook runs before navigation is wired and before the form is shown, so it
            // can still change the content panel. Its exceptions are swallowed.
            try { onDialogContentReady(form, webView, contentPanel); } catch { }
        }

        // 导航结果回调：每次导航成功后把当前地址告诉调用方（登录页除外）
        if (onNavigated != null)
        {
            // Only successful navigations whose source contains no /login, compared without case,
            // are reported. The handler stays on the web view, so every later successful
            // navigation in the same dialog is reported as well.
            webView.NavigationCompleted += (s, e) =>
            {
                string cur = webView.CoreWebView2?.Source ?? "";
                if (e.IsSuccess && cur.IndexOf("/login", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    try { onNavigated(cur); } catch { }
                }
            };
        }

        // 复用模式不变更窗口几何。
        if (reuseForm == null)
        {
            // The sidebar width is added on top, so the content area itself receives modalW.
            form.ClientSize = new Size(modalW + (showSideBar ? sideBarWidth : 0), modalH);
        }

        // 新建模式在 Load 时导航；复用模式推迟到下一轮消息循环导航。
        if (reuseForm == null)
        {
            // In create mode, navigation waits for Load. In reuse mode, BeginInvoke defers it
            // until after this method has re-registered the form. Reuse mode always navigates to a
            // page, never to HTML.
            form.Load += (s, e) => { if (isHtml) NavigateToHtml(webView, htmlContent, hostObject, extraHostObjects); else NavigateToPage(webView, url, true, aiPrompt); };
        }
        else
        {
            form.BeginInvoke(new System.Action(() =>
            {
                NavigateToPage(webView, url, true, aiPrompt);
            }));
        }

        // 记录关联窗体
        if (linkedCloseForm != null && !linkedCloseForm.IsDisposed)
        {
            // The linked form is kept in Tag, which replaces any Tag the form already had.
            try { form.Tag = linkedCloseForm; } catch { }
        }

        if (reuseForm == null)
        {
            // Only a new form is registered here, while the category and entry registrations below
            // are refreshed for the new URL in both modes.
            RegisterWebViewForm(form);
        }

        AttachToActiveDocument(form);

        WebViewDialog.RegisterCategoryForm(category, form, url, null);

        RegisterEntryForm(entryKey, form);

        if (reuseForm == null)
        {
            form.Shown += (s, e) =>
            {
                // The clipboard seeding is started on each Shown event and its task is discarded,
                // not awaited.
                _ = SeedClipboardForVmlPasteAsync(webView);
            };
        }

        // 编辑器盖住其关联的工作台，工具类弹窗盖住当前工作台。
        System.Windows.Forms.Form workbenchToHide = null;
        // WorkbenchEditor hides the workbench passed in as linkedCloseForm, Tool hides the form
        // registered under Container, and every other category hides nothing.
        if (category == WebViewDialog.MutexCategory.WorkbenchEditor)
            workbenchToHide = linkedCloseForm;
        else if (category == WebViewDialog.MutexCategory.Tool)
            workbenchToHide = WorkbenchFormOrNull();
        HideWorkbenchUnder(form, workbenchToHide);

        if (reuseForm == null)
        {
            // A new form is shown; a reused form is already on screen and is only activated.
            form.Show();
        }
        else
        {
            try { form.Activate(); } catch { }
        }

        // 暗幕：点击暗幕关闭弹窗，弹窗关闭时一并关闭暗幕。
        if (backdropMask)
        {
            try
            {
                // The mask is created on the screen that holds the dialog, with 0.42 passed to
                // ModalMaskForm. BringToFront puts the dialog back above the mask that was just
                // shown. Clicking the mask closes the dialog, and closing the dialog closes the
                // mask.
                var backdrop = new ModalMaskForm(System.Windows.Forms.Screen.FromControl(form), 0.42);
                backdrop.Show();
                form.BringToFront();
                backdrop.Click += (sender, e) => { try { form.Close(); } catch { } };
                form.FormClosed += (sender, e) => { try { if (!backdrop.IsDisposed) backdrop.Close(); } catch { } };
            }
            catch { /* 暗幕创建失败不影响弹窗显示 */ }
        }

        if (reuseForm == null)
        {
            // The same client size is applied again after Show, for new forms only.
            EnsureClientSize(form, modalW + (showSideBar ? sideBarWidth : 0), modalH);
        }
    }

    /// <summary>当前工作台窗体（Container 类别登记的窗体）；取不到时返回 null。</summary>
    private static System.Windows.Forms.Form WorkbenchFormOrNull()
    {
        try { return WebViewDialog.GetCategoryForm(WebViewDialog.MutexCategory.Container); }
        catch { return null; }
    }

    /// <summary>把覆盖窗体 covering 登记进 _workbenchCovers；工作台可见时先记下其是否最大化并隐藏。
    /// 工作台不可见或已最小化时只登记。covering 关闭时由 ReleaseWorkbenchCover 处理恢复。</summary>
    private static void HideWorkbenchUnder(System.Windows.Forms.Form covering, System.Windows.Forms.Form workbench)
    {
        // A cover that is already registered is ignored, so each cover gets a single FormClosed
        // handler.
        if (covering == null || workbench == null || workbench.IsDisposed) return;
        if (_workbenchCovers.Contains(covering)) return;

        // 工作台不可见或已最小化：只登记覆盖窗体，不隐藏。
        if (!workbench.Visible || workbench.WindowState == System.Windows.Forms.FormWindowState.Minimized)
        {
            _workbenchCovers.Add(covering);
            covering.FormClosed += (s, e) => ReleaseWorkbenchCover(covering);
            return;
        }

        // 隐藏工作台并记下是否最大化，恢复时还原。
        _workbenchHiddenRef = workbench;
        // Only one hidden workbench is remembered. Hiding another visible workbench later replaces
        // both the reference and its maximized flag.
        _workbenchHiddenWasMaximized = workbench.WindowState == System.Windows.Forms.FormWindowState.Maximized;
        try { workbench.Hide(); } catch { }
        _workbenchCovers.Add(covering);
        covering.FormClosed += (s, e) => ReleaseWorkbenchCover(covering);
    }

    /// <summary>某覆盖窗体已关闭：从覆盖集合里摘除，若再无覆盖则在下一轮消息循环恢复被隐藏的工作台（按需最大化）。</summary>
    private static void ReleaseWorkbenchCover(System.Windows.Forms.Form covering)
    {
        // Disposed forms are pruned along with the closing one, so a cover that vanished without
        // raising FormClosed cannot keep the workbench hidden.
        _workbenchCovers.RemoveAll(f => ReferenceEquals(f, covering) || f.IsDisposed);
        if (_workbenchCovers.Count > 0) return; // 还有窗盖着（例如插件在编辑器上面），不恢复

        // The saved state is read and then cleared before any restore, so a second release that
        // finds no covers has nothing left to restore.
        var src = _workbenchHiddenRef;
        bool wasMaximized = _workbenchHiddenWasMaximized;
        _workbenchHiddenRef = null;
        _workbenchHiddenWasMaximized = false;
        if (src == null || src.IsDisposed) return;
        try
        {
            // The restore is posted with BeginInvoke and runs after the current FormClosed
            // handling has finished.
            src.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    if (src.IsDisposed) return;

                    // If another workbench has been registered under Container since the hide, the
                    // hidden one is closed instead of shown, which leaves a single workbench.
                    var cur = WorkbenchFormOrNull();
                    if (cur != null && !ReferenceEquals(cur, src) && !cur.IsDisposed)
                    {
                        // 已有另一个工作台：关闭这个被隐藏的旧工作台。
                        try { src.Close(); } catch { }
                        return;
                    }

                    // If the workbench is already visible, it is left as it is and its maximized
                    // state is not reapplied.
                    if (src.Visible) return;
                    src.Show();
                    if (wasMaximized)
                    {
                        try { src.WindowState = System.Windows.Forms.FormWindowState.Maximized; } catch { }
                    }
                    src.Activate();
                }
                catch { }
            }));
        }
        catch { }
    }

    /// <summary>复用已有容器 form 原地切换到 url：窗口几何沿用，只刷新内容。
    /// form 为空/已释放或 url 为空时静默返回。</summary>
    public void SwitchDialogToUrl(System.Windows.Forms.Form form, string url)
    {
        if (form == null || form.IsDisposed || string.IsNullOrEmpty(url)) return;
        // Every switch uses the Container category, shows the sidebar and has no backdrop. The
        // reuse path keeps the window geometry and skips form registration.
        OpenDialogUrlCore(url,
            loginPageUrl: null, onNavigated: null, htmlContent: null, hostObject: null,
            dialogTitle: null, extraHostObjects: null,
            category: WebViewDialog.MutexCategory.Container, sizeRatio: null, linkedCloseForm: null,
            onDialogContentReady: null, showSideBar: true, backdropMask: false, aiPrompt: null,
            reuseForm: form);
    }

    /// <summary>就地转本地编辑：把已打开的容器 form 的内容替换为本地离线编辑器，打开 localFile。
    /// 离线资源准备失败或容器重建失败时记日志并返回 false。</summary>
    public bool SwitchDialogToOffline(System.Windows.Forms.Form form, string localFile, bool asNewDocument = false)
    {
        if (form == null || form.IsDisposed || string.IsNullOrEmpty(localFile)) return false;
        string mappedRoot;
        // A failure in asset preparation or in the shell rebuild is logged and returns false. A
        // null mapped root also returns false, without a log entry.
        try { mappedRoot = SyraBex.Shared.Offline.OfflineEditorHost.PrepareOfflineAssets(); }
        catch (Exception ex) { SyraBex.Shared.Offline.OfflineLog.Write("就地转本地编辑：离线资源准备失败 " + ex); return false; }
        if (mappedRoot == null) return false;

        DialogShell shell;
        try
        {
            shell = RebuildDialogShellForReuse(form, "SyraBex 离线编辑器", showSideBar: true, canGoBack: false);
        }
        catch (Exception ex) { SyraBex.Shared.Offline.OfflineLog.Write("就地转本地编辑：重建容器失败 " + ex); return false; }

        var container = SyraBex.Shared.Offline.OfflineEditorHost.NewDialogContainer(form);
        ReleaseDialogRegistrations(form);
        var url = SyraBex.Shared.Offline.OfflineEditorHost.BuildEditorUrl(mappedRoot, localFile);
        // Navigation forbids going back, matching the shell rebuilt with canGoBack false, and
        // passes initialLoad false with externalEditorReadyGuard true.
        NavigateToPage(shell.WebView, url, canGoBack: false, aiPrompt: null, initialLoad: false,
            externalEditorReadyGuard: true);
        return true;
    }

    /// <summary>
    /// This returns true even when SwitchDialogToUrl returned early because the form or URL was
    /// unusable.
    /// </summary>
    internal bool SwitchDialogToUrlInPlace(System.Windows.Forms.Form form, string url) { SwitchDialogToUrl(form, url); return true; }
    }

}
