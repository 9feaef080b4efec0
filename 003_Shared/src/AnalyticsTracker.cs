/*
 * Builds analytics events and posts them as JSON to the site's tracking endpoint, without blocking
 * the caller or throwing to it. Each typed Track* helper packs its arguments into a props
 * dictionary with P and hands it to Track, which calls Send. Send wraps the props with shared
 * fields: device, session, user, platform, product, version, host flag, member flag and a
 * Unix-millisecond timestamp. It then starts a background POST with a 5-second client timeout.
 * Init and RefreshMemberState set the static product, version and member state that Send reads, so
 * events sent before Init report product "addin" and a platform taken from the host process name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SyraBex.Shared.Net;

namespace SyraBex.Shared
{
    /// <summary>
    /// 埋点上报（插件与客户端共用）。每条事件带公共字段（设备、会话、用户、端、版本、会员态），
    /// 以 JSON POST 到站点统计接口；后台发送、短超时，任何失败都不抛给调用方。
    /// </summary>
    public static class AnalyticsTracker
    {
        /// <summary>
        /// One serializer builds event bodies, parses the member JSON and parses props that arrive
        /// from the page.
        /// </summary>
        private static readonly JavaScriptSerializer _js = new JavaScriptSerializer();
        /// <summary>
        /// Captured during static initialization; TrackShutdown reports the whole seconds since
        /// then as duration_sec, so 125.7 s elapsed is sent as 125.
        /// </summary>
        private static readonly DateTime _startedAt = DateTime.UtcNow;
        /// <summary>
        /// The factory runs only on first use, and its result is reused for the rest of the
        /// process, even an empty string after a failure.
        /// </summary>
        private static readonly Lazy<string> _deviceId = new Lazy<string>(LoadDeviceId);
        private static string _product;
        private static string _version;
        /// <summary>
        /// Read only by TrackStartup, as its client prop.
        /// </summary>
        private static bool _isClient;
        /// <summary>
        /// Written only by RefreshMemberState and read by Send as is_member; it stays false until
        /// that method runs.
        /// </summary>
        private static bool _isMember;
        /// <summary>
        /// Holds the last value given to NoteUiSource and is never cleared after a read, so a later
        /// event can still pick up an older source.
        /// </summary>
        private static string _uiSource;
        /// <summary>
        /// Lowercased name of the current process, captured once; when the name can't be read it is
        /// empty, so Platform falls back to word and IsWpsHost is false.
        /// </summary>
        private static readonly string _proc = HostProcess();

        /// <summary>客户端启动时调用：product 为端名（如 client），version 为版本号。</summary>
        public static void Init(string product, string version, bool isClient)
        {
            _product = product;
            _version = version;
            _isClient = isClient;
            // Runs here so the first events after Init already carry member state; is_member only
            // changes again when RefreshMemberState is called.
            RefreshMemberState();
        }

        /// <summary>面板通道：独立客户端 / 插件侧。</summary>
        public static string Channel(bool clientMode) => clientMode ? "client" : "addin";

        /// <summary>设备 ID：首次生成后持久化在 %LocalAppData%\SyraBex\device_id.txt。</summary>
        public static string DeviceId => _deviceId.Value;

        /// <summary>
        /// A new GUID per process in "N" format (32 hex digits, no dashes), so all events from one
        /// run share it.
        /// </summary>
        public static string SessionId { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// A null CurrentUserId becomes an empty string, so user_id is always sent as a string.
        /// </summary>
        public static string UserId => WebViewHostBase.CurrentUserId ?? "";

        public static string UserName => WebViewHost.Current?.LoginUserName ?? "";

        /// <summary>宿主进程是否为 WPS（文字 wps / 表格 et / 演示 wpp）。</summary>
        public static bool IsWpsHost => _proc == "wps" || _proc == "et" || _proc == "wpp";

        /// <summary>端：Init 过的用 product（client），否则按宿主进程判 word / excel / ppt（WPS 对应同类）。</summary>
        public static string Platform
        {
            get
            {
                // A product set by Init wins over host detection, so a client reports its product
                // name both here and in the product field.
                if (!string.IsNullOrEmpty(_product)) return _product;
                // Process names map in pairs: "et" reports excel and "wpp" reports ppt. Any other
                // name, including an empty one, reports word.
                switch (_proc)
                {
                    case "excel": case "et": return "excel";
                    case "powerpnt": case "wpp": return "ppt";
                    default: return "word";
                }
            }
        }

        /// <summary>记下最近一次触发业务的界面来源（供随后的付费/配额弹窗归因）。</summary>
        public static void NoteUiSource(string source) { _uiSource = source; }

        public static string PeekUiSource() => _uiSource ?? "";

        /// <summary>按登录缓存里的会员信息重算会员态。</summary>
        public static void RefreshMemberState()
        {
            try
            {
                // Missing host or login data parses as "{}" and gives a non-member. A JSON value
                // that isn't an object makes vip null, which also gives a non-member.
                var vip = _js.DeserializeObject(WebViewHost.Current?.LoginVipJson ?? "{}") as Dictionary<string, object>;
                // Either flag is enough; IsTrue compares the value's text, so true, "true" and
                // "TRUE" all qualify.
                _isMember = vip != null && (IsTrue(vip, "member") || IsTrue(vip, "orgMember"));
            }
            catch { _isMember = false; }
        }

        /// <summary>
        /// The returned task is discarded, so Track returns at once and callers never see send
        /// errors.
        /// </summary>
        public static void Track(string eventName, Dictionary<string, object> props) { Send(eventName, props); }

        // 发送核心：组装公共字段后后台 POST；返回发送任务（仅退出事件需要等它）
        private static Task Send(string eventName, Dictionary<string, object> props)
        {
            try
            {
                // The body is serialized on the caller's thread, so props are captured now. An
                // exception here is caught below and becomes a finished task with nothing sent.
                var body = _js.Serialize(new Dictionary<string, object>
                {
                    { "event", eventName ?? "" }, { "props", props ?? new Dictionary<string, object>() },
                    { "device_id", DeviceId }, { "session_id", SessionId }, { "user_id", UserId }, { "user_name", UserName },
                    { "platform", Platform }, { "product", _product ?? "addin" }, { "version", _version ?? "" },
                    { "is_wps", IsWpsHost }, { "is_member", _isMember },
                    { "ts", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds }
                });
                // The POST runs on a thread-pool task and its response is ignored. A non-success
                // status is not treated as a failure; only exceptions, such as a timeout, are
                // logged.
                return Task.Run(async () =>
                {
                    try
                    {
                        using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                        using (var resp = await HttpFactory.GetClient(TimeSpan.FromSeconds(5))
                                   .PostAsync(Config.Url("api/personal/analytics/track"), content).ConfigureAwait(false)) { }
                    }
                    catch (Exception ex) { NetLog.Write("埋点发送失败 " + eventName + " | " + ex.Message); }
                });
            }
            catch { return Task.FromResult(0); }
        }

        /// <summary>
        /// Reads alternating key/value arguments, casting each key to string: P("a", 1, "b", null)
        /// gives {a:1, b:""}. A trailing odd argument is dropped, and a repeated key overwrites the
        /// earlier value.
        /// </summary>
        private static Dictionary<string, object> P(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1] ?? "";
            return d;
        }

        // ---- 各业务事件 ----
        public static void TrackStartup() => Track("app_startup", P("client", _isClient));
        /// <summary>
        /// _product is set only by Init, so a client sends its product name here and other hosts
        /// send the host-derived Platform.
        /// </summary>
        public static void TrackPageView() => Track("page_view", P("page", _product ?? Platform));
        // 进程退出前最多等 2 秒，让退出事件发出去
        public static void TrackShutdown() { try { Send("app_shutdown", P("duration_sec", (int)(DateTime.UtcNow - _startedAt).TotalSeconds)).Wait(2000); } catch { } }
        public static void TrackCacheClear(string scope) => Track("cache_clear", P("scope", scope));
        public static void TrackDesktopShortcutCreate(string result) => Track("desktop_shortcut_create", P("result", result));
        public static void TrackDialogOpen(string category, string url, bool modal, string source)
            => Track("dialog_open", P("category", category, "url", url, "modal", modal, "source", source));
        public static void TrackFileAssocToggle(string groupId, bool enabled, bool success, bool needConfirm)
            => Track("file_assoc_toggle", P("group", groupId, "enabled", enabled, "success", success, "need_confirm", needConfirm));
        public static void TrackNewMenuToggle(bool enabled, bool success) => Track("new_menu_toggle", P("enabled", enabled, "success", success));
        /// <summary>
        /// The source is whatever NoteUiSource last recorded, or an empty string.
        /// </summary>
        public static void TrackFileEditOpen(string fileId, string fileType) => Track("file_edit_open", P("file_id", fileId, "file_type", fileType, "source", PeekUiSource()));
        public static void TrackFileNewCreate(string fileId, string fileType, string source)
            => Track("file_new_create", P("file_id", fileId, "file_type", fileType, "source", source));
        public static void TrackFileQuotaDialogShow(string triggerSource, string triggerScene, string paySource)
            => Track("file_quota_dialog_show", P("trigger_source", triggerSource, "trigger_scene", triggerScene, "pay_source", paySource));
        public static void TrackImageReopen(string type, string id) => Track("image_reopen", P("type", type, "id", id));
        public static void TrackRibbonClick(string controlId, string label, string group) => Track("ribbon_click", P("control_id", controlId, "label", label, "group", group));
        public static void TrackTemplatePreviewView(string chartId, string kind, string category, string source)
            => Track("template_preview_view", P("chart_id", chartId, "kind", kind, "category", category, "source", source));
        /// <summary>
        /// channel is "client" or "addin", as chosen by Channel.
        /// </summary>
        public static void TrackWorkbenchOpen(string nav, bool clientMode) => Track("workbench_open", P("nav", nav, "channel", Channel(clientMode)));

        /// <summary>前端经桥上报：propsJson 为参数对象 JSON，extra 覆盖其中同名键。</summary>
        public static void TrackFromJs(string eventName, string propsJson, Dictionary<string, object> extra)
        {
            Dictionary<string, object> props = null;
            // Blank, invalid or non-object JSON all fall through to an empty props dictionary
            // instead of dropping the event.
            try { props = string.IsNullOrWhiteSpace(propsJson) ? null : _js.DeserializeObject(propsJson) as Dictionary<string, object>; } catch { }
            props = props ?? new Dictionary<string, object>();
            // extra is applied last, so page props {source:"a"} with extra {source:"b"} send "b".
            if (extra != null) foreach (var kv in extra) props[kv.Key] = kv.Value;
            Track(eventName, props);
        }

        /// <summary>
        /// A boolean true has the text "True", which matches case-insensitively; null values and
        /// missing keys count as false.
        /// </summary>
        private static bool IsTrue(Dictionary<string, object> d, string key)
            => d.TryGetValue(key, out var v) && v != null && string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase);

        private static string HostProcess()
        {
            try { return Process.GetCurrentProcess().ProcessName.ToLowerInvariant(); }
            catch { return ""; }
        }

        /// <summary>
        /// Reads the id from the app folder under LocalApplicationData, trimming whitespace. A
        /// missing or blank file gets a fresh GUID written to it, and any I/O error yields an empty
        /// id.
        /// </summary>
        private static string LoadDeviceId()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex");
                string file = Path.Combine(dir, "device_id.txt");
                if (File.Exists(file))
                {
                    string id = File.ReadAllText(file, Encoding.UTF8).Trim();
                    if (id.Length > 0) return id;
                }
                // Creates the folder if it is missing and leaves an existing one unchanged.
                Directory.CreateDirectory(dir);
                string created = Guid.NewGuid().ToString("N");
                File.WriteAllText(file, created, Encoding.UTF8);
                return created;
            }
            catch { return ""; }
        }
    }
}
