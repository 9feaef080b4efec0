/*
 * Decides whether a URL leaves the product's own sites and, if it does, asks the user in a modal
 * WebView2 dialog before opening it in the default browser. IsExternalUrl combines a configuration
 * switch with IsEmbeddedService, IsContainerInternalUrl and IsSyraBexSite. ConfirmExternalNav
 * defers the prompt onto a live form's message loop, and ConfirmOpenExternal shows the page built
 * by BuildHtml. The page calls the LeaveSiteBridge host object, which launches the browser on
 * leave, records the answer in a shared ResultHolder and closes the LeaveConfirm-category dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// 外链跳转二次确认。
    ///
    /// 所有非 syrabex.com 的链接都经过这里：先弹出"即将离开 SyraBex"确认，
    /// 用户点「继续访问」才用系统默认浏览器打开，点「取消」什么都不做。
    /// </summary>
    public static class ExternalNav
    {
        private const WebViewDialog.MutexCategory Category = WebViewDialog.MutexCategory.LeaveConfirm;

        /// <summary>
        /// 嵌入式第三方服务（验证码）的域名，不弹离站确认。
        /// </summary>
        private static readonly string[] EmbeddedServiceHosts = new[]
        {
            "turing.captcha.gtimg.com", "turing.captcha.qcloud.com"
        };

        /// <summary>回调结果容器（ref 参数不能在匿名 bridge 类中捕获，用引用对象中转）</summary>
        public sealed class ResultHolder
        {
            /// <summary>
            /// Stays false unless LeaveSiteBridge.leave runs; ConfirmOpenExternal reads it once the
            /// dialog call returns.
            /// </summary>
            public bool Ok;
        }

        /// <summary>处理过的站：配置的站点、syrabex.com 及其子域（WebViewHostBase.IsSiteUrl）。其余一律算外链。</summary>
        public static bool IsSyraBexSite(string url)
        {
            // Empty, non-http(s) and unparsable URLs count as the own site here, so they never
            // trigger the leave prompt. Only http and https URLs reach IsSiteUrl.
            if (string.IsNullOrEmpty(url)) return true;
            try
            {
                Uri uri = new Uri(url);
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return true;
                return WebViewHostBase.IsSiteUrl(url);
            }
            catch { return true; }
        }

        /// <summary>
        /// 是否容器内部 URL（虚拟域名 syrabex-offline.local），按自身站点处理，
        /// 不当成外部跳转。
        /// </summary>
        public static bool IsContainerInternalUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                string host = new Uri(url).Host;
                // Only an exact host match counts. A subdomain of the offline host gives false,
                // and so does a relative URL, which new Uri rejects.
                return host.Length > 0
                    && string.Equals(host, "syrabex-offline.local", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>是否嵌入式第三方服务（不跳离 SyraBex，归已处理站处理）</summary>
        public static bool IsEmbeddedService(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                Uri uri = new Uri(url);
                // The host is lowercased and matched either exactly or as a dot-separated suffix:
                // a.turing.captcha.qcloud.com matches, but xturing.captcha.qcloud.com does not.
                string host = uri.Host.ToLowerInvariant();
                foreach (string h in EmbeddedServiceHosts)
                    if (host == h || host.EndsWith("." + h, StringComparison.Ordinal)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>是不是需要确认的外部链接（http/https 且非 SyraBex 站；嵌入式服务除外）</summary>
        public static bool IsExternalUrl(string url)
        {
            // 配置开关：关闭离站确认后，一律不算外链 → 调用方保持站内行为（嵌入/放行）
            if (Config.GetExternalNavGuardDisabled()) return false;
            if (string.IsNullOrEmpty(url)) return false;
            // Checks run in order, and any match returns false. Embedded captcha hosts and the
            // offline container host are never treated as external.
            if (IsEmbeddedService(url)) return false;
            if (IsContainerInternalUrl(url)) return false;
            try
            {
                Uri uri = new Uri(url);
                // For example, mailto: or file: links return false here, so ConfirmExternalNav
                // ignores them.
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
                return !IsSyraBexSite(url);    // SyraBex 站（含子域）不算外链
            }
            catch { return false; }
        }

        /// <summary>
        /// 弹"即将离开 SyraBex"确认，用户点「继续访问」才用默认浏览器打开。
        /// 无返回值事件的入口收口到这里；弹窗投递到消息泵下一轮再显示。
        /// </summary>
        public static void ConfirmExternalNav(string url, IWin32Window owner)
        {
            // A URL that is not external returns at once, with no prompt and nothing opened.
            if (!IsExternalUrl(url)) return;
            Form target = owner as Form;
            if (target == null || target.IsDisposed)
            {
                // owner 不可用时，改用任一存活的顶层窗体
                try
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        // Forms without a created handle are skipped because BeginInvoke on them
                        // would throw.
                        if (f == null || f.IsDisposed || !f.IsHandleCreated) continue;
                        target = f;
                        break;
                    }
                }
                catch { }
            }
            if (target != null && !target.IsDisposed && target.IsHandleCreated)
            {
                try
                {
                    // BeginInvoke returns at once, so the caller's event handler finishes before
                    // the modal prompt appears. The prompt's result is discarded because this
                    // entry has no return value.
                    target.BeginInvoke(new Action(() => { try { ConfirmOpenExternal(url, target); } catch { } }));
                    return;
                }
                catch { }
            }
            // 兜底：直接弹窗
            try { ConfirmOpenExternal(url, owner); } catch { }
        }

        /// <summary>
        /// 弹"即将离开 SyraBex"离站确认窗。
        /// 返回 true = 用户点了「继续访问」；false = 点了「取消」/关闭。
        /// 确认后用系统默认浏览器打开 url。
        /// </summary>
        public static bool ConfirmOpenExternal(string url, IWin32Window owner = null)
        {
            // Unlike ConfirmExternalNav, this method does not check IsExternalUrl; any non-empty
            // URL gets the prompt.
            if (string.IsNullOrEmpty(url)) return false;
            ResultHolder holder = new ResultHolder();
            // The holder is shared with the bridge because the answer is written by the bridge's
            // methods while the dialog is shown.
            LeaveSiteBridge bridge = new LeaveSiteBridge(url, holder);
            try
            {
                // HostObject exposes the bridge to the page as leavesite, matching
                // window.chrome.webview.hostObjects.leavesite in BuildHtml. LeaveConfirm is the
                // same category the bridge closes.
                WebViewDialog.Show(new WebViewDialog.DialogOptions
                {
                    Category = WebViewDialog.MutexCategory.LeaveConfirm,
                    Modal = true,
                    ShowTitleBar = true,
                    WhiteTitleBar = true,
                    Title = "",
                    TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                    LockSize = true,
                    SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                    LogicalSize = new Size(380, 292),
                    Mask = true,
                    MaskOpacity = 0,
                    Html = BuildHtml(url),
                    HostObject = ("leavesite", bridge),
                    DisableContextMenu = true
                });
            }
            catch { return false; }
            // False when the dialog was closed from the title bar, cancelled, or Show threw.
            return holder.Ok;
        }

        private static string BuildHtml(string url)
        {
            // HtmlEncode also encodes double quotes, so the URL can fill the title attribute as
            // well as the visible text without ending the attribute.
            string encUrl = WebUtility.HtmlEncode(url);
            const string template = @"<!doctype html><html><head><meta charset=""utf-8""><style>
* { margin:0; padding:0; box-sizing:border-box; }
html,body { height:100%; }
body {
  font-family: -apple-system, ""PingFang SC"", ""Microsoft YaHei UI"", ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
  background:#fff; color:#212930;
  display:flex; flex-direction:column; align-items:center;
  position:relative;
  user-select:none;
}
.logo {
  width:42px; height:42px; margin-top:30px; border-radius:10px;
  background:linear-gradient(135deg,#1E90FF,#067BEF);
  display:flex; align-items:center; justify-content:center;
  color:#fff; font-size:18px; font-weight:700;
  box-shadow:0 4px 10px rgba(6,123,239,.25);
}
.title { font-size:16px; font-weight:600; color:#212930; margin-top:14px; }
.desc {
  margin-top:8px; font-size:13px; color:#6C7D8F; line-height:1.6;
  text-align:center; padding:0 36px;
}
.target {
  margin-top:14px; width:308px; padding:10px 14px;
  background:#F7F8FA; border-radius:6px; text-align:left;
}
.target .cap { font-size:11px; color:#9AA5B8; }
.target .url {
  margin-top:4px; font-size:13px; color:#212930; line-height:1.4;
  overflow:hidden; text-overflow:ellipsis; white-space:nowrap;
}
.btns {
  position:absolute; bottom:22px; left:0; right:0;
  display:flex; justify-content:center; gap:14px;
}
.btn {
  height:34px; padding:0 24px; border:none; border-radius:6px;
  font-size:13px; cursor:pointer; transition:opacity .15s; outline:none;
}
.btn:hover { opacity:.85; }
.btn-secondary { background:#F0F2F5; color:#6C7D8F; }
.btn-primary { background:#067BEF; color:#fff; }
</style></head><body>
  <div class=""logo"">↗</div>
  <div class=""title"">即将离开 SyraBex</div>
  <div class=""desc"">你即将通过访问链接离开 SyraBex，请注意你的账号和信息安全，建议谨慎访问。</div>
  <div class=""target"">
    <div class=""cap"">你访问的是：</div>
    <div class=""url"" title=""__URL__"">__URL__</div>
  </div>
  <div class=""btns"">
    <button class=""btn btn-secondary"" id=""cancel"">取消</button>
    <button class=""btn btn-primary"" id=""leave"">继续访问</button>
  </div>
<script>
  var b = window.chrome.webview.hostObjects.leavesite;
  document.getElementById('cancel').onclick = function(){ try { b.cancel(); } catch(e){} };
  document.getElementById('leave').onclick = function(){ try { b.leave(); } catch(e){} };
</script>
</body></html>";
            // Both __URL__ occurrences are replaced: the full URL shows as a tooltip, while the
            // visible line is cut with an ellipsis.
            return template.Replace("__URL__", encUrl);
        }

        /// <summary>
        /// WebView2 host objects must be COM-visible. The lowercase method names below are exactly
        /// what the page script calls.
        /// </summary>
        [ComVisible(true)]
        public sealed class LeaveSiteBridge
        {
            private readonly string _url;
            private readonly ResultHolder _holder;
            private int _fired;      // 0=未触发，1=已触发（防重复）

            public LeaveSiteBridge(string url, ResultHolder holder)
            {
                _url = url;
                _holder = holder;
            }

            public void cancel()
            {
                // Interlocked.Exchange lets only the first of cancel or leave act. A double click
                // or a later press of the other button returns here.
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                _holder.Ok = false;
                CloseDialog();
            }

            public void leave()
            {
                if (Interlocked.Exchange(ref _fired, 1) != 0) return;
                try
                {
                    // UseShellExecute hands the URL to the system's default handler. A launch
                    // failure is ignored and Ok is still recorded as true.
                    Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
                }
                catch { }
                _holder.Ok = true;
                CloseDialog();
            }

            private void CloseDialog()
            {
                // Closing by category finds this dialog without holding a reference to it. Errors
                // are ignored, so the answer already stored in the holder stands.
                try { WebViewDialog.CloseByCategory(WebViewDialog.MutexCategory.LeaveConfirm); } catch { }
            }
        }
    }
}
