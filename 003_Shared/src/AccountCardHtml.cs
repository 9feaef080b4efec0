/*
 * Builds a fixed-size account card as one HTML page and shows it in a WebView2 dialog, filled from
 * the logged-in user's profile and membership JSON held by WebViewHost.Current. ShowCard checks
 * login first; BuildHtml then parses both JSON strings, turns their fields into display text
 * through the Format and Resolve helpers, escapes every value, and inlines the CSS, the info rows
 * and a small script. The page calls back into the host through an AccountCardBridge registered as
 * the host object "card". The bridge receives its dialog form and WebView core through callbacks
 * after it is built. Its openSetting and openPay methods open a modal URL and then close the card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using SyraBex.Shared;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
namespace SyraBex.Shared
{
    public static class AccountCardHtml
    {
        /// <summary>
        /// Logical dialog size passed to the dialog as LogicalSize; the CSS card inside is 320px
        /// wide with a 442px minimum height.
        /// </summary>
        private const int CardW = 336;
        private const int CardH = 456;
        /// <summary>
        /// Inlined into the page's style element by BuildHtml. The body hides its scrollbar in both
        /// the standard and the WebKit form but can still scroll vertically when the content is
        /// taller than the fixed dialog.
        /// </summary>
        private const string CardCss = @"
html,body { margin:0; overflow-x:hidden; }
body { font-family:-apple-system,BlinkMacSystemFont,'PingFang SC','Microsoft YaHei UI','Segoe UI',Roboto,Helvetica,Arial,sans-serif; background:transparent; overflow-y:auto; scrollbar-width:none; }
body::-webkit-scrollbar { display:none; }
.card-profile {
  position:relative; width:320px; min-height:442px; max-width:100%; margin:0 auto;
  background:linear-gradient(180deg,#FFFFFF 0%,#FFFFFF 100%);
  border-radius:8px; padding:20px; box-sizing:border-box;
  display:flex; flex-direction:column; gap:20px;
}
.profile-head { display:flex; align-items:center; gap:12px; }
.avatar { width:48px; height:48px; min-width:48px; border-radius:50%; object-fit:cover; background:#eef1f6; }
.profile-name-col { display:flex; flex-direction:column; gap:4px; }
.profile-name { font-size:16px; font-weight:600; line-height:22px; color:#212930; }
.profile-id { font-size:12px; line-height:17px; color:#9AA5B8; }
.profile-body { display:flex; flex-direction:column; gap:12px; }
.section-title-row { display:flex; align-items:center; justify-content:space-between; }
.section-title { font-size:14px; font-weight:600; line-height:20px; color:#212930; }
.icon-rename { width:16px; height:16px; flex:none; cursor:pointer; opacity:.85; }
.icon-rename:hover { opacity:1; }
.info-box { background:#F9FAFC; border-radius:8px; padding:12px; display:flex; flex-direction:column; gap:12px; }
.info-row { display:flex; align-items:flex-start; gap:16px; }
.info-label { width:56px; flex:none; font-size:13px; line-height:18px; color:#6C7D8F; }
.info-value { font-size:13px; line-height:18px; color:#212930; word-break:break-all; }
.member-badge { font-size:12px; line-height:17px; color:#067BEF; background:#E6F1FE; border-radius:4px; padding:1px 6px; }
.member-promo {
  position:relative; height:64px; border-radius:10px; overflow:hidden;
  background:linear-gradient(96.64deg,#FFF0BF 1.95%,#FFE6B0 97.39%);
  display:flex; align-items:center; padding-left:18px;
  box-sizing:border-box; cursor:pointer;
}
.deco-sheen { position:absolute; inset:0; background:linear-gradient(115deg,rgba(255,255,255,0) 40%,rgba(255,255,255,.55) 50%,rgba(255,255,255,0) 60%); }
.deco-img { position:absolute; right:0; top:0; height:64px; width:auto; }
.member-promo-text { position:relative; display:flex; flex-direction:column; gap:2px; }
.member-promo-text .t1 { font-size:15px; font-weight:600; line-height:21px; color:#974818; }
.member-promo-text .t2 { font-size:12px; line-height:17px; color:#B4540A; }
.member-open-btn {
  position:relative; margin-left:auto; margin-right:12px;
  background:linear-gradient(96.86deg,#F1A955 4.77%,#FF7242 89.82%);
  color:#fff; font-size:12px; font-weight:600; line-height:17px;
  border:none; border-radius:100px; padding:7px 14px; cursor:pointer;
}
";

        /// <summary>
        /// Internal accessor that lets AccountCardBridge reach Config.PayUrl for openPay.
        /// </summary>
        internal static string PayUrlPublic { get { return Config.PayUrl; } }

        public static void ShowCard()
        {
            // Without a login name there is nothing to show, so the login page opens instead and
            // no card is created; a failure to open it is ignored.
            if (string.IsNullOrEmpty(WebViewHost.Current.LoginUserName))
            {
                try { WebViewHost.Current.OpenModalUrl(Config.LoginUrl); } catch { }
                return;
            }
            // The form does not exist yet, so the bridge starts with null; OnFormCreated supplies
            // it later, and until then OpenAfterClose falls back to the first open form.
            var bridge = new AccountCardBridge(null);
            // The host object name "card" must match window.chrome.webview.hostObjects.card in the
            // page's script and SVG onclick. The image folder is resolved next to the assembly
            // that contains ScriptBridge.
            WebViewDialog.Show(new WebViewDialog.DialogOptions
            {
                Category = WebViewDialog.MutexCategory.AccountCenter,
                Modal = false,
                ShowTitleBar = true,
                LockSize = true,
                WhiteTitleBar = true,
                Title = "账户中心",
                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                LogicalSize = new Size(CardW, CardH),
                Mask = true, MaskOpacity = 0.0,
                Html = BuildHtml(),
                ResourceDirectory = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(ScriptBridge).Assembly.Location),
                    "AccountCardImages"),
                HostObject = ("card", bridge),
                OnWebViewReady = wv => bridge.Attach(wv.CoreWebView2),
                OnFormCreated = f => bridge.SetForm(f),
            });
        }

        private static void TryOpen(string url)
        {
            try { WebViewHost.Current.OpenModalUrl(url); }
            catch { }
        }

        /// <summary>
        /// Returns null on empty input or on any deserialization error, so callers handle a missing
        /// profile and a bad one the same way.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> ParseJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                return ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Only string values count: a missing key, a null dictionary, or a JSON number or boolean
        /// under the key all yield an empty string. So "member": true as a JSON boolean reads as
        /// not a member.
        /// </summary>
        private static string Str(System.Collections.Generic.Dictionary<string, object> d, string k)
        {
            object v;
            if (d != null && d.TryGetValue(k, out v) && v is string) return (string)v;
            return "";
        }

        /// <summary>
        /// Maps numeric industry codes to display names; the comparer ignores case, though every
        /// key is numeric.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> IndustryMap =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "1","互联网" },{ "2","金融" },{ "3","教育" },{ "4","制造业" },{ "5","医疗健康" },
            { "6","文化/传媒/娱乐" },{ "7","房地产/建筑" },{ "8","零售/电商" },{ "9","物流/交通" },
            { "10","能源/环保" },{ "11","政府/公共事业" },{ "12","咨询/专业服务" },{ "13","农业" },
            { "14","餐饮/旅游" },{ "15","其它" },
        };

        /// <summary>
        /// Resolution order: a non-empty industryName wins, then a mapped industry code, then the
        /// raw value. For example, "3" maps through the table, "16" is all digits but unmapped and
        /// falls to the last catch-all name, and "Design" is returned unchanged.
        /// </summary>
        private static string FormatIndustry(System.Collections.Generic.Dictionary<string, object> profile)
        {
            if (profile == null) return "";
            string name = Str(profile, "industryName");
            if (!string.IsNullOrEmpty(name)) return name;
            string ind = Str(profile, "industry");
            if (string.IsNullOrEmpty(ind)) return "";
            string mapped;
            if (IndustryMap.TryGetValue(ind, out mapped)) return mapped;
            if (ind.All(char.IsDigit)) return "其它";
            return ind;
        }

        /// <summary>
        /// Both flags must be the string "true" in any case. An expiry in year 2100 or later gives
        /// the lifetime label even if it has passed; otherwise personal membership is checked
        /// before team membership.
        /// </summary>
        private static string ResolveVipText(System.Collections.Generic.Dictionary<string, object> vip)
        {
            if (vip == null) return "免费版";
            bool member = Str(vip, "member").Equals("true", StringComparison.OrdinalIgnoreCase);
            bool orgMember = Str(vip, "orgMember").Equals("true", StringComparison.OrdinalIgnoreCase);
            if (member || orgMember)
            {
                var exp = ParseExpire(Str(vip, "expireTime"));
                if (exp.HasValue && exp.Value.Year >= 2100) return "终身会员";
                return member ? "个人版" : "团队版";
            }
            return "免费版";
        }

        /// <summary>
        /// Returns null, which BuildHtml shows as the empty-value text, when the user is not a
        /// member, the expiry is missing or unparsable, or it is already past.
        /// </summary>
        private static string ResolveVipExpire(System.Collections.Generic.Dictionary<string, object> vip)
        {
            if (vip == null) return null;
            bool member = Str(vip, "member").Equals("true", StringComparison.OrdinalIgnoreCase);
            bool orgMember = Str(vip, "orgMember").Equals("true", StringComparison.OrdinalIgnoreCase);
            if (!member && !orgMember) return null;
            var exp = ParseExpire(Str(vip, "expireTime"));
            if (!exp.HasValue) return null;
            // Both sides are local time, because ParseExpire converts epoch values with
            // LocalDateTime.
            if (exp.Value < DateTime.Now) return null;
            if (exp.Value.Year >= 2100) return "终身版";
            return exp.Value.ToString("yyyy年MM月dd日");
        }

        /// <summary>
        /// An unparsable registDate is shown as its raw string rather than being dropped.
        /// </summary>
        private static string FormatRegist(System.Collections.Generic.Dictionary<string, object> profile)
        {
            string raw = profile != null ? Str(profile, "registDate") : "";
            if (string.IsNullOrEmpty(raw)) return "";
            var dt = ParseExpire(raw);
            if (dt.HasValue) return dt.Value.ToString("yyyy年MM月dd日");
            return raw;
        }

        /// <summary>
        /// Shared date parser for expireTime and registDate; it accepts either a Unix epoch number
        /// or a date string.
        /// </summary>
        private static DateTime? ParseExpire(string expire)
        {
            if (string.IsNullOrEmpty(expire)) return null;
            long ms;
            if (long.TryParse(expire, out ms))
            {
                // Values below 10^12 are read as seconds. For example, 1700000000 has 10 digits
                // and becomes 1700000000000 ms, while a 13-digit value is used as milliseconds as
                // it is. Out-of-range values throw and return null.
                if (ms < 1000000000000L) ms *= 1000L;
                try { return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime; }
                catch { return null; }
            }
            DateTime dt;
            // Non-numeric text is parsed with the current culture; if parsing fails, the result is
            // null.
            return DateTime.TryParse(expire, out dt) ? (DateTime?)dt : null;
        }

        /// <summary>
        /// Reads all login state from WebViewHost.Current at call time, so the card shows what is
        /// known at the moment it opens.
        /// </summary>
        private static string BuildHtml()
        {
            var profile = ParseJson(WebViewHost.Current.LoginProfileJson);
            var vip = ParseJson(WebViewHost.Current.LoginVipJson);
            string userName = Str(profile, "fullName");
            // fullName is preferred; the login name is the fallback.
            if (string.IsNullOrEmpty(userName)) userName = WebViewHost.Current.LoginUserName ?? "无";
            string userIdLine = "id:" + (string.IsNullOrEmpty(Str(profile, "userId")) ? "无" : Str(profile, "userId"));
            string memberText = ResolveVipText(vip);
            string expireText = ResolveVipExpire(vip) ?? "无";
            string registText = FormatRegist(profile);
            string avatarSrc = "https://local-card/images/avatar.png";
            string localAvatar = WebViewHost.Current.LoginAvatarImageFile;
            // A cached avatar file on disk wins over the remote avatar URL, and the default image
            // is used when neither is available. The cache is only checked for existence here; the
            // page loads it through the local-card image path.
            if (!string.IsNullOrEmpty(localAvatar) && File.Exists(localAvatar))
                avatarSrc = "https://local-card/images/avatar_cache.png";
            else if (!string.IsNullOrEmpty(WebViewHost.Current.LoginAvatarUrl))
                avatarSrc = WebViewHost.Current.LoginAvatarUrl;

            string industry = FormatIndustry(profile);
            string company = Str(profile, "company");
            string occupation = Str(profile, "occupation");
            string introduction = Str(profile, "introduction");

            // Every empty field shows the same placeholder text; only the membership row is drawn
            // as a badge.
            string rows = string.Join("", new[]
            {
                Row("行业", string.IsNullOrEmpty(industry)?"无":industry),
                Row("公司", string.IsNullOrEmpty(company)?"无":company),
                Row("职业", string.IsNullOrEmpty(occupation)?"无":occupation),
                Row("简介", string.IsNullOrEmpty(introduction)?"无":introduction),
                Row("注册时间", string.IsNullOrEmpty(registText)?"无":registText),
                Row("会员状态", memberText, isPill:true),
                Row("到期时间", expireText)
            });
            // The promo block is emitted only for the non-member label that ResolveVipText
            // returns, so members get no buy button and the script's null checks skip wiring it.
            string memberSection = (memberText == "免费版") ? @"<div class=""member-promo"" id=""memberPromo"">
            <div class=""deco-sheen""></div>
            <img class=""deco-img"" src=""images/member-deco.png"" alt="""">
            <div class=""member-promo-text"">
              <span class=""t1"">会员</span>
              <span class=""t2"">畅享多项实用权益</span>
            </div>
            <button class=""member-open-btn"" id=""buy"">立即开通</button>
          </div>" : "";

            // Every interpolated value goes through EscapeHtml. The avatar onerror swaps in the
            // default image and clears itself, so a failing default does not trigger it again. The
            // buy button stops propagation so a click does not also fire the promo block's handler
            // and call openPay twice.
            return "<!doctype html><html><head><meta charset=\"utf-8\"><style>" + CardCss + @"</style></head><body>
      <div class=""card-profile"" id=""cardProfile"">
        <div class=""profile-head"">
          <img class=""avatar"" src=""" + EscapeHtml(avatarSrc) + @""" alt=""头像"" onerror=""this.src='https://local-card/images/avatar.png';this.onerror=null;"">
          <div class=""profile-name-col"">
            <span class=""profile-name"">" + EscapeHtml(userName) + @"</span>
            <span class=""profile-id"">" + EscapeHtml(userIdLine) + @"</span>
          </div>
        </div>

        <div class=""profile-body"">
          <div class=""section-title-row"">
            <span class=""section-title"">基本信息</span>
            <svg class=""icon-rename"" viewBox=""0 0 16 16"" fill=""none"" xmlns=""http://www.w3.org/2000/svg"" title=""编辑资料"" onclick=""window.chrome.webview.hostObjects.card.openSetting()"">
              <path fill-rule=""evenodd"" clip-rule=""evenodd"" d=""M10.5676 1.35831C10.2552 1.04723 9.74862 1.04723 9.4362 1.35831L2.39108 8.37338C2.24105 8.52277 2.15676 8.72538 2.15676 8.93665L2.15676 11.1897C2.15676 11.6297 2.51494 11.9863 2.95676 11.9863H5.2195C5.43168 11.9863 5.63516 11.9024 5.78519 11.753L12.8303 4.73795C13.1427 4.42686 13.1427 3.92249 12.8303 3.6114L10.5676 1.35831ZM12.2646 4.17467L10.0019 1.92159L8.78749 3.1308L11.0502 5.38389L12.2646 4.17467ZM2.95676 8.93665L8.22181 3.69407L10.4845 5.94716L5.2195 11.1897H2.95676L2.95676 8.93665Z"" fill=""#067BEF""/>
              <path d=""M1.98704 13.524C1.76613 13.5234 1.58655 13.7013 1.58594 13.9212C1.58533 14.1412 1.76392 14.32 1.98484 14.3206L13.9848 14.3535C14.2057 14.3541 14.3853 14.1763 14.3859 13.9563C14.3865 13.7363 14.2079 13.5575 13.987 13.5569L1.98704 13.524Z"" fill=""#067BEF""/>
            </svg>
          </div>

          <div class=""info-box"">
            " + rows + @"
          </div>

          " + memberSection + @"
        </div>
      </div>
<script>
  var card = window.chrome.webview.hostObjects.card;
  var buy = document.getElementById('buy');
  if (buy) buy.onclick = function(e) { e.stopPropagation(); card.openPay(); };
  var promo = document.getElementById('memberPromo');
  if (promo) promo.onclick = function() { card.openPay(); };
</script>
</body></html>";
        }

        /// <summary>
        /// The label and value are escaped separately; isPill wraps the escaped value in the
        /// member-badge span.
        /// </summary>
        private static string Row(string label, string value, bool isPill = false)
        {
            string v = isPill ? "<span class=\"member-badge\">" + EscapeHtml(value) + "</span>" : EscapeHtml(value);
            return "<div class=\"info-row\"><span class=\"info-label\">" + EscapeHtml(label) + "</span><span class=\"info-value\">" + v + "</span></div>";
        }

        private static string EscapeHtml(string s)
        {
            if (s == null) return "";
            // & is replaced first so the entities produced by the later replacements are not
            // escaped again. For example, "<" becomes "&lt;" and not "&amp;lt;".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }

    /// <summary>
    /// WebView2 host objects are exposed to script through COM, which needs the class to be
    /// COM-visible. Its public lowercase methods are the names the page calls.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class AccountCardBridge
    {
        /// <summary>
        /// Null until SetForm runs through OnFormCreated; _core is set by Attach when the WebView
        /// is ready.
        /// </summary>
        private System.Windows.Forms.Form _form;
        private Microsoft.Web.WebView2.Core.CoreWebView2 _core;
        public AccountCardBridge(System.Windows.Forms.Form form) { _form = form; }
        internal void Attach(Microsoft.Web.WebView2.Core.CoreWebView2 core) { _core = core; }
        internal void SetForm(System.Windows.Forms.Form form) { _form = form; }
        public void close() { _form?.Close(); }
        public void openSetting() { OpenAfterClose(Config.SettingUrl); }
        public void openPay() { OpenAfterClose(AccountCardHtml.PayUrlPublic); }
        private void OpenAfterClose(string url)
        {
            var form = _form;
            // The cursor position is captured now, at click time, and passed as the anchor for the
            // modal that opens later.
            Point anchor = System.Windows.Forms.Cursor.Position;
            Action openIt = () =>
            {
                try { WebViewHost.Current.OpenModalUrl(url, anchor); } catch { }
                form?.Close();
            };
            // BeginInvoke queues the open-then-close step on the card form's UI thread and returns
            // at once, so the page's host-object call finishes before its own form closes. The
            // modal opens before the card closes.
            if (form != null && form.IsHandleCreated) form.BeginInvoke((Delegate)openIt);
            else
            {
                // When the card form has no handle yet, the first open form's thread is used. If
                // neither is usable, the step runs inline on the calling thread.
                var main = System.Windows.Forms.Application.OpenForms.Count > 0 ? System.Windows.Forms.Application.OpenForms[0] : null;
                if (main != null && main.IsHandleCreated) main.BeginInvoke((Delegate)openIt);
                else openIt();
            }
        }
    }
}
