/*
 * Builds and shows three WebView2 dialogs (a forced-update notice, a contact QR code and a
 * cloud-file quota prompt), and throttles a startup upgrade prompt. Each dialog assembles its
 * whole page as one inline HTML string and passes it, with fixed logical size and title-bar
 * options, to WebViewDialog.Show. Buttons in the update and quota pages call methods on a bridge
 * exposed under a host-object name that the page script must match. Each bridge is created before
 * its window exists and gets the form later through the OnFormCreated callback, so its actions
 * tolerate a null form. UpgradeHintCoordinator combines a per-process static flag with a persisted
 * timestamp, so the upgrade check runs at most once per session and only outside the suppression
 * interval.
 */
using System;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// 强制更新弹窗：置顶显示新版本信息，提供「稍后」「去网站使用」「立即下载」。
    /// </summary>
    public static class ForceUpdateDialog
    {
        /// <summary>
        /// Callable from any thread. A null info drops the request without showing anything;
        /// otherwise the dialog is built through WebViewHostBase.UiInvoke. anchorPoint is passed on
        /// unchanged to position the dialog.
        /// </summary>
        public static void ShowForceUpdate(string curVersion, AboutDialog.LatestVersion info, System.Drawing.Point? anchorPoint = null)
        {
            if (info == null) return;
            WebViewHostBase.UiInvoke(() => ShowForceUpdateCore(curVersion, info, anchorPoint));
        }

        /// <summary>强制更新弹窗本体：必须已在 UI 线程（WebView2 弹窗只能建在 STA 线程）。</summary>
        private static void ShowForceUpdateCore(string curVersion, AboutDialog.LatestVersion info, System.Drawing.Point? anchorPoint = null)
        {
            // Any exception while creating the dialog is swallowed, so a failure to show leaves no
            // window and no error.
            try
            {
                // The bridge starts with no form because the dialog window does not exist yet.
                // OnFormCreated fills the form in through AttachForm, and OnWebViewReady hands
                // over the CoreWebView2. A button pressed before that runs its action but closes
                // nothing.
                var bridge = new ForceUpdateBridge(null);
                // The mask cannot be clicked away, so the dialog ends through one of the three
                // buttons or the title-bar close. The host-object name "forceupdate" must equal
                // the name the page script calls through window.chrome.webview.hostObjects.
                WebViewDialog.Show(new WebViewDialog.DialogOptions
                {
                    Category = WebViewDialog.MutexCategory.About,
                    Modal = false,
                    TopMost = true,
                    MaskClickToClose = false,
                    ShowTitleBar = true,
                    LockSize = true,
                    WhiteTitleBar = true,
                    Title = "发现新的SyraBex插件版本",
                    TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                    SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                    LogicalSize = new System.Drawing.Size(420, 280),
                    Mask = true,
                    MaskOpacity = 0,
                    AnchorPoint = anchorPoint,
                    Html = BuildHtml(curVersion, info),
                    HostObject = ("forceupdate", bridge),
                    OnFormCreated = form => { bridge.AttachForm(form); },
                    OnWebViewReady = wv => { bridge.Attach(wv.CoreWebView2); },
                });
            }
            catch { }
        }

        /// <summary>
        /// 强制更新弹窗 HTML：橙色 logo、标题、版本号行、更新内容、操作按钮行，
        /// 三个按钮：「稍后」关闭弹窗，「去网站使用」打开网站，「立即下载」打开下载地址。
        /// </summary>
        private static string BuildHtml(string curVersion, AboutDialog.LatestVersion info)
        {
            // A missing version prints as empty text. The release notes fall back to a fixed
            // message and are HTML-encoded, so markup in them shows literally. The pre-wrap rule
            // on .content-box keeps their line breaks.
            var newVer = info.Version ?? "";
            var contentEscaped = System.Web.HttpUtility.HtmlEncode(info.VersionContent ?? "无更新内容");

            // The body is a flex column and .content-box has flex:1 with vertical scrolling. Long
            // release notes therefore scroll inside the fixed 420×280 logical size while the
            // button row stays visible. The three script functions map to the bridge's download,
            // close and website methods.
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  padding:24px 28px;
  display:flex; flex-direction:column;
}
.logo {
  width:40px; height:40px; border-radius:10px;
  background:linear-gradient(135deg,#FF6B35,#F7931E);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:20px; font-weight:700;
  box-shadow:0 4px 12px rgba(247,147,30,.3);
  margin-bottom:12px;
}
.title { font-size:18px; font-weight:600; color:#212930; }
.version-row { margin-top:8px; font-size:13px; color:#6C7D8F; }
.version-row .latest { color:#F7931E; font-weight:500; }
.content-box {
  margin-top:14px; padding:12px 14px;
  background:#F8F9FA; border-radius:8px;
  font-size:13px; color:#4A4A4A; line-height:1.6;
  flex:1; overflow-y:auto;
  white-space:pre-wrap; word-break:break-word;
}
.btn-row { margin-top:16px; display:flex; gap:10px; justify-content:flex-end; }
.btn {
  padding:8px 16px; border:none; border-radius:6px;
  font-size:14px; cursor:pointer; font-family:inherit;
  transition:opacity .2s;
  white-space:nowrap;
}
.btn:hover { opacity:.85; }
.btn-download {
  background:linear-gradient(135deg,#FF6B35,#F7931E);
  color:#fff; font-weight:500;
  box-shadow:0 3px 8px rgba(247,147,30,.3);
}
.btn-later {
  background:#F5F5F5; color:#666;
  border:1px solid #E0E0E0;
}
.btn-website {
  background:#fff; color:#167AFF;
  border:1px solid #167AFF;
}
.hint { margin-top:8px; font-size:11px; color:#9AA5B8; text-align:center; }
</style></head><body>
  <div class=""logo"">!</div>
  <div class=""title"">发现新的SyraBex插件版本 " + newVer + @"</div>
  <div class=""version-row"">当前版本 " + curVersion + @"，请更新至最新版本 " + newVer + @"</div>
  <div class=""content-box"">" + contentEscaped + @"</div>
  <div class=""btn-row"">
    <button class=""btn btn-later"" onclick=""later()"">稍后</button>
    <button class=""btn btn-website"" onclick=""website()"">去网站使用</button>
    <button class=""btn btn-download"" onclick=""download()"">立即下载</button>
  </div>
  <div class=""hint"">关闭后插件功能将不可用，请尽快更新</div>
<script>
  function download() {
    window.chrome.webview.hostObjects.forceupdate.download();
  }
  function later() {
    window.chrome.webview.hostObjects.forceupdate.close();
  }
  function website() {
    window.chrome.webview.hostObjects.forceupdate.website();
  }
</script>
</body></html>";
        }
    }

    /// <summary>强制更新弹窗桥：下载用系统默认程序打开下载地址；关闭只关弹窗。</summary>
    public class ForceUpdateBridge
    {
        /// <summary>
        /// Window closed by every bridge action. It comes from the constructor or from AttachForm
        /// and may still be null when a button fires.
        /// </summary>
        private System.Windows.Forms.Form _form;
        private CoreWebView2 _core;
        public ForceUpdateBridge(System.Windows.Forms.Form form) { _form = form; }

        internal void Attach(CoreWebView2 core) { _core = core; }
        internal void AttachForm(System.Windows.Forms.Form form) { _form = form; }

        // 打开强制更新信息里的下载地址，然后关闭弹窗
        public void download()
        {
            // The URL is read from WebViewHostBase.ForceUpdateInfo, not from the info passed to
            // ShowForceUpdate. After trimming, only absolute http or https URIs are launched. A
            // relative path, an ftp scheme or an empty value skips the launch, and the form still
            // closes.
            var url = WebViewHostBase.ForceUpdateInfo?.DownloadUrl;
            Uri uri;
            if (!string.IsNullOrEmpty(url)
                && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                // Launch errors are swallowed so the close below always runs.
                try { System.Diagnostics.Process.Start(uri.AbsoluteUri); } catch { }
            }
            _form?.Close();
        }

        // 稍后：关闭弹窗
        public void close()
        {
            _form?.Close();
        }

        // 去网站使用：打开网站首页并关闭弹窗
        public void website()
        {
            try
            {
                // Config.SiteBaseUrl is handed to Process.Start as is. Any launch error is ignored
                // and the form closes either way.
                System.Diagnostics.Process.Start(Config.SiteBaseUrl);
            }
            catch { }
            _form?.Close();
        }
    }

    /// <summary>
    /// 联系客服弹窗：二维码 + 小字，复用公共 WebViewDialog（X 关闭 / Mask 蒙版）。
    /// </summary>
    public static class ContactDialog
    {
        // 二维码图片的嵌入资源名
        private static string QrResourcePath
        {
            // Re-read from Config on every access, so BuildHtml always uses the current resource
            // name.
            get { return Config.ContactDialogQrResource; }
        }

        /// <summary>
        /// The page has no script and no host object, so the dialog offers no in-page actions.
        /// Title, size and tip text all come from Config.
        /// </summary>
        public static void ShowContact()
        {
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.ContactSupport,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,      // 客服弹窗不允许拖动缩放
                WhiteTitleBar = true,
                Title = Config.ContactDialogTitle,
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new Size(Config.ContactDialogWidth, Config.ContactDialogHeight),
                Mask = true,
                MaskOpacity = 0,   // 透明：与页面其它弹窗一致
                Html = BuildHtml(),
            });
        }

        private static string BuildHtml()
        {
            // 客服二维码 PNG：从嵌入资源读取，以 base64 inline 嵌入 HTML，不访问外网
            string qrB64;

            // GetManifestResourceStream gives null when no resource has that name, which leads to
            // the empty-string branch. Otherwise the whole PNG is copied into memory and
            // base64-encoded.
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(QrResourcePath))
            {
                if (s != null)
                    using (var ms = new System.IO.MemoryStream()) { s.CopyTo(ms); qrB64 = Convert.ToBase64String(ms.ToArray()); }
                else qrB64 = "";
            }
            // 二维码：缺资源时给个同色兜底 div 避免裸 alt 文本露出
            string qrEl = string.IsNullOrEmpty(qrB64)
                ? "<div id=\"qr\" style=\"background:#F2F4F7;\"></div>"
                : "<img id=\"qr\" src=\"data:image/png;base64," + qrB64 + "\" alt=\"二维码\" />";

            // The placeholders are filled by String.Replace after the template is complete. The
            // tip text from Config is inserted verbatim, so markup in it is rendered.
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center; justify-content:center;
}
#qr {
  width:160px; height:160px;
  border-radius:8px;
}
.tip {
  margin-top:18px;
  font-size:16px; color:#6C7D8F;
}
</style></head><body>
  __QR__
  <div class=""tip"">__TIP__</div>
</body></html>"
            .Replace("__QR__", qrEl)
            .Replace("__TIP__", Config.ContactDialogQrTipText);
        }
    }

    /// <summary>
    /// 文件数量限制弹窗：新建时云文件数已达免费上限，
    /// 提示开通会员获得文件数量不限、多种格式导出、不限协作人数、会员免费模板；引导去「我的云文档」或「立即升级」。
    /// </summary>
    public static class FileQuotaDialog
    {
        private const int DialogWidth = 520;
        /// <summary>
        /// The logical height grows by ExtraRowHeight only when an extra message is shown. For
        /// example, 368 + 26 gives 520×394 with a message and 520×368 without one.
        /// </summary>
        private const int BaseHeight = 368;
        // 附加提示消息多出的一行高度
        private const int ExtraRowHeight = 26;

        // 浅蓝顶色：标题栏与页面顶部渐变共用
        private const string TopBgHex = "#EFF5FF";
        // 权益图标：细线单色风（蓝线 + 圆形淡色底）
        private const string IconFiles = "<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#2E7DFF\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M3.2 6.8a1.6 1.6 0 0 1 1.6-1.6h3.7l1.8 2.3h7.7a1.6 1.6 0 0 1 1.6 1.6v8.1a1.6 1.6 0 0 1-1.6 1.6H4.8a1.6 1.6 0 0 1-1.6-1.6z\"/><circle cx=\"9.1\" cy=\"12.5\" r=\"1.1\"/><path d=\"M6.3 16.6l2.8-2.4 2.2 1.9 2.4-2.3 3.1 2.8\"/></svg>";
        private const string IconExport = "<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#2E7DFF\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M13.6 3.2H7.4a1.8 1.8 0 0 0-1.8 1.8v14a1.8 1.8 0 0 0 1.8 1.8h9.2a1.8 1.8 0 0 0 1.8-1.8V8z\"/><path d=\"M13.6 3.2V8h4.8\"/><path d=\"M9 12.3h5.4\"/><path d=\"M11.7 9.7l2.7 2.6-2.7 2.6\"/></svg>";
        private const string IconTeam = "<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#2E7DFF\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"9.2\" cy=\"8.6\" r=\"3.2\"/><path d=\"M3.6 19.4c0-3.1 2.5-5.2 5.6-5.2s5.6 2.1 5.6 5.2\"/><path d=\"M16.2 6.1a3.1 3.1 0 0 1 .1 5.4\"/><path d=\"M17.9 14.5c1.9.7 2.9 2.3 2.9 4.9\"/></svg>";
        private const string IconTemplate = "<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#2E7DFF\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"3.4\" y=\"3.4\" width=\"17.2\" height=\"17.2\" rx=\"3.2\"/><path d=\"M8.2 12.3l2.6 2.6 5-5.2\"/></svg>";

        /// <summary>传入 localNewKind（flow/adraw/mindmap）且离线编辑可用时，额外提供「继续创建」本地文件（限制形状、节点数量以及保存方式）。</summary>
        public static void Show(string extraMsg = null, string triggerSource = null,
            string triggerScene = null, string paySource = null, string localNewKind = null)
        {
            // Missing arguments are resolved before anything is shown: the pay source and scene
            // get fixed defaults, and the trigger source comes from AnalyticsTracker.PeekUiSource.
            // The resolved values are tracked before WebViewDialog.Show is called.
            if (string.IsNullOrEmpty(paySource)) paySource = "新建文件数不足";
            // 未指定来源时取当前记下的 UI 来源
            if (string.IsNullOrEmpty(triggerSource)) triggerSource = AnalyticsTracker.PeekUiSource();
            if (string.IsNullOrEmpty(triggerScene)) triggerScene = "新建文件";
            AnalyticsTracker.TrackFileQuotaDialogShow(triggerSource, triggerScene, paySource);

            // 「继续创建」入口仅离线编辑可用时出现：本地新建要走离线编辑器
            bool showLocalNew = !string.IsNullOrEmpty(localNewKind)
                && SyraBex.Shared.Offline.OfflineEditorAssets.IsOfflineEditingEnabled();
            // LocalNewKind is stored even when the local button is hidden. It is read only by
            // newLocalFile, whose button exists only when showLocalNew is true.
            var bridge = new FileQuotaBridge { PaySource = paySource, LocalNewKind = localNewKind };
            bool hasExtra = !string.IsNullOrEmpty(extraMsg);
            // The dialog takes no mutex category, and the title bar is painted TopBgHex so it
            // blends into the page's gradient. "quota" must match the script's host-object name.
            // Only OnFormCreated is wired, so the bridge never receives the CoreWebView2.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.None,   // 不占互斥通道
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,           // 不允许拖动缩放
                // 浅蓝标题栏 = 整页顶部色带
                TitleBarColor = System.Drawing.ColorTranslator.FromHtml(TopBgHex),
                Title = "",                // 标题/权益/按钮全部在页面内自绘
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new System.Drawing.Size(DialogWidth, BaseHeight + (hasExtra ? ExtraRowHeight : 0)),
                Mask = true,
                MaskOpacity = 0,
                Html = BuildHtml(extraMsg, showLocalNew),
                HostObject = ("quota", bridge),
                Source = triggerSource, // 请求来源
                OnFormCreated = f => bridge.SetForm(f),
            });
        }

        /// <summary>
        /// The extra block is omitted entirely when extraMsg is empty, which matches the height
        /// Show adds only when a message exists. Otherwise &lt; and &gt; are replaced by entities
        /// before insertion.
        /// </summary>
        private static string BuildHtml(string extraMsg = null, bool showLocalNew = false)
        {
            var extra = string.IsNullOrEmpty(extraMsg) ? "" : "  <div class=\"extra\">" + extraMsg.Replace("<", "&lt;").Replace(">", "&gt;") + "</div>";
            // 描述文案：可继续本地创建时说明限制，否则引导删除云文件或开通会员
            var desc = showLocalNew
                ? "免费云文件数量已达上限，新建将限制形状、节点数量以及文件保存方式"
                : "请前往我的云文档删除部分云文件，或开通会员后再尝试创建";
            // 有「继续创建」时在按钮行最前加上它
            var localBtnHtml = showLocalNew
                ? "    <button class=\"btn\" id=\"btnLocalNew\">继续创建</button>" + Environment.NewLine
                : "";
            // margin-top:auto on .btns pushes the buttons to the bottom of the flex column. The
            // script binds handlers by element id, and btnLocalNew gets a handler only when it was
            // emitted.
            return @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:linear-gradient(180deg,"+ TopBgHex +@" 0%,#FFFFFF 42%);
  color:#212930;
  display:flex; flex-direction:column; align-items:center;
  padding:36px 32px 44px; text-align:center;
}
.title { font-size:20px; font-weight:600; line-height:28px; color:#1C2530; }
.desc { margin-top:16px; font-size:13px; line-height:20px; color:#5A6577; }
.extra { margin-top:8px; font-size:12.5px; line-height:18px; color:#5A6577; }
.hint { margin-top:30px; font-size:13px; line-height:18px; color:#3B4754; }
.perks { margin-top:18px; list-style:none; display:flex; justify-content:center; gap:30px; }
.perk { display:flex; flex-direction:column; align-items:center; width:88px; }
.pico {
  width:44px; height:44px; border-radius:50%;
  display:flex; align-items:center; justify-content:center;
  background:linear-gradient(160deg,#EAF2FF 0%,#F1ECFF 100%);
  box-shadow:0 2px 6px rgba(46,125,255,.10);
}
.ptxt { margin-top:10px; font-size:13px; line-height:18px; color:#3B4754; white-space:nowrap; }
.btns { margin-top:auto; display:flex; justify-content:center; gap:16px; padding-top:36px; }
.btn {
  min-width:120px; height:36px; padding:0 20px; border-radius:18px; font-size:14px;
  cursor:pointer; display:inline-flex; align-items:center; justify-content:center;
  border:1px solid #0A84FF; background:#fff; color:#0A84FF; font-family:inherit; user-select:none;
}
.btn:hover { background:#F2F8FF; }
.btn-primary {
  border:none; background:linear-gradient(135deg,#3E9BFF,#0A6BF0); color:#fff;
  box-shadow:0 4px 12px rgba(10,107,240,.28);
}
.btn-primary:hover { background:linear-gradient(135deg,#52A6FF,#0B77FF); }
</style></head><body>
  <div class=""title"">云文件数量已达上限</div>
  <div class=""desc"">" + desc + @"</div>
" + extra + @"
  <div class=""hint"">开通会员畅享以下权益</div>
  <ul class=""perks"">
    <li class=""perk""><span class=""pico"">" + IconFiles + @"</span><span class=""ptxt"">不限文件数量</span></li>
    <li class=""perk""><span class=""pico"">" + IconExport + @"</span><span class=""ptxt"">多种格式导出</span></li>
    <li class=""perk""><span class=""pico"">" + IconTeam + @"</span><span class=""ptxt"">不限协作人数</span></li>
    <li class=""perk""><span class=""pico"">" + IconTemplate + @"</span><span class=""ptxt"">会员免费模板</span></li>
  </ul>
  <div class=""btns"">
" + localBtnHtml + @"    <button class=""btn"" id=""btnFiles"">前往我的云文档</button>
    <button class=""btn btn-primary"" id=""btnPay"">立即升级</button>
  </div>
<script>
  var quota = window.chrome.webview.hostObjects.quota;
  document.getElementById('btnFiles').onclick = function(){ quota.goMyFiles(); };
  document.getElementById('btnPay').onclick = function(){ quota.openPay(); };
  var localNew = document.getElementById('btnLocalNew');
  if (localNew) localNew.onclick = function(){ quota.newLocalFile(); };
</script>
</body></html>";
        }
    }

    /// <summary>文件数限制弹窗的脚本桥。按钮动作（去我的文件/升级/继续创建）先打开目标，随后关闭弹窗。</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class FileQuotaBridge
    {
        /// <summary>
        /// Set later through SetForm by OnFormCreated, and may still be null when a button fires.
        /// </summary>
        private Form _form;
        /// <summary>本次弹出的支付来源文案；兜底「新建文件数不足」。</summary>
        public string PaySource { get; set; } = "新建文件数不足";

        /// <summary>本地文件编辑上下文下非空（flow/adraw/mindmap）；为空时按 flow 处理。</summary>
        public string LocalNewKind { get; set; }

        public FileQuotaBridge() { }
        internal void SetForm(Form form) { _form = form; }

        public void close()
        {
            _form?.Close();
        }

        /// <summary>「继续创建」：在离线编辑器中新建本地文件，然后关闭弹窗。</summary>
        public void newLocalFile()
        {
            // An empty kind falls back to "flow". The UI source is noted before the editor opens.
            var kind = string.IsNullOrEmpty(LocalNewKind) ? "flow" : LocalNewKind;
            AnalyticsTracker.NoteUiSource("文件数不足-新建本地文件");
            OpenAfterClose(() => SyraBex.Shared.Offline.OfflineEditorHost.ShowNew(kind));
        }

        // 打开工作台「我的文件」，然后关闭弹窗
        public void goMyFiles()
        {
            AnalyticsTracker.NoteUiSource("文件数不足-前往我的文件");
            // With no WebViewHost.Current nothing opens, but the dialog still closes.
            OpenAfterClose(() => WebViewHost.Current?.OpenWorkbenchAt("mine"));
        }

        // 把支付页作为弹窗打开，锚定在点击时的鼠标位置，然后关闭本弹窗
        public void openPay()
        {
            AnalyticsTracker.NoteUiSource(PaySource);
            // The cursor position is captured when the page calls in, before OpenAfterClose defers
            // the work. The pay dialog is therefore anchored where the click happened. A null
            // WebViewHost.Current throws inside the deferred action; that exception is swallowed
            // and the form still closes.
            var anchor = Cursor.Position;
            OpenAfterClose(() => WebViewHost.Current.OpenModalUrl(Config.PayUrl, anchor));
        }

        // 在弹窗的 UI 线程上先执行打开动作，再关闭弹窗；
        // 弹窗没有句柄时退到第一个打开的窗体，仍没有则直接执行。
        private void OpenAfterClose(Action open)
        {
            // target is read once, so a later SetForm does not change which form is closed. open
            // runs before Close inside one delegate, and its exceptions are swallowed so the close
            // always happens.
            var target = _form;
            Action run = new Action(() =>
            {
                try { open(); } catch { }
                target?.Close();
            });
            // BeginInvoke queues the work on the form's message loop, so the host-object call
            // returns to the page before its own form is closed. If no open form has a handle, run
            // executes synchronously on the calling thread.
            if (target != null && target.IsHandleCreated) target.BeginInvoke(run);
            else
            {
                var wb = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (wb != null && wb.IsHandleCreated) wb.BeginInvoke(run);
                else run();
            }
        }
    }

    /// <summary>
    /// 启动时升级提示的检查编排：每次会话只查一次；距上次弹出不足
    /// Config.UpgradeHintSuppressIntervalDays 天时不检查也不弹窗。
    /// 有新版本时记下时间并打开 AboutDialog。
    /// </summary>
    public static class UpgradeHintCoordinator
    {
        /// <summary>
        /// Computed once when the type is first used, so a later change to
        /// Config.UpgradeHintSuppressIntervalDays does not affect this session.
        /// </summary>
        private static readonly TimeSpan SuppressInterval = TimeSpan.FromDays(Config.UpgradeHintSuppressIntervalDays);
        private static bool _checkedThisSession;

        /// <summary>
        /// The flag is set before any await or early return. A second call in the same session does
        /// nothing, even if the first call was suppressed or its check failed. Being async void,
        /// the method relies on its own catch, and callers cannot await it.
        /// </summary>
        public static async void MaybePromptAsync()
        {
            if (_checkedThisSession) return;
            _checkedThisSession = true;

            // 克制窗口内不弹（静默）。
            var last = Properties.Settings.Default.LastUpgradeHint;
            // DateTime.MinValue means no prompt has ever been shown. For example, with a 3-day
            // interval and a last prompt 2 days ago, 2 < 3 and the method returns; the session
            // flag is already set, so there is no retry.
            if (last != DateTime.MinValue && DateTime.Now - last < SuppressInterval) return;

            try
            {
                // A false result or an exception from the availability check ends the method
                // quietly.
                if (!await AboutDialog.IsUpgradeAvailableAsync()) return;
                WebViewHostBase.UiInvoke(() =>
                {
                    // 弹出即记下时间
                    Properties.Settings.Default.LastUpgradeHint = DateTime.Now;
                    // The timestamp is saved before ShowAbout is called, so the suppression window
                    // starts even if the dialog fails to open.
                    Properties.Settings.Default.Save();
                    AboutDialog.ShowAbout();
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
