/*
 * Serves the template library's web page as its host: it previews, clones, buys, likes and
 * favourites templates. The use flows share one path. They read the JS argument with TryParseObj
 * and Str, call clone_check through TemplateApi.CloneCheckAsync, and reduce the reply with
 * ParseCloneCheck to a result text, a price and a quota flag. From there they either clone through
 * DoCloneCreateAsync, steer the user to membership, or create a pre-order and hand back a QR
 * payment link whose uuid PollOrderStatus later checks. QuickUseTemplate reports its outcome by
 * posting messages to JS, while UseTemplate returns the same decisions as a JSON string. Every
 * response parser walks nested "data" layers through DataChain and falls back to a regex over the
 * raw text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using SyraBex.Shared;
using SyraBex.Shared.Offline;

namespace SyraBex.Shared.TemplateLibrary
{
    /// <summary>
    /// 模板库 WebView 桥：暴露给 JS 的宿主方法。
    /// </summary>
    public partial class TemplateLibraryBridge
    {
        /// <summary>
        /// 一键使用模板（不预览直接克隆新建）。
        /// </summary>
        public async Task QuickUseTemplate(string json)
        {
            // A null argument is logged as empty, and the log keeps at most 300 characters of it.
            Log("QuickUseTemplate json=" + Truncate(json ?? "", 300));
            try
            {
                var o = TryParseObj(json);
                string chartId = Str(o, "chartId");
                string category = Str(o, "category");
                // Kind is normalised to two values: only "flow" in any letter case gives "flow",
                // so "FLOW" becomes "flow" while "chart" or an empty value becomes "mind".
                string kind = string.Equals(Str(o, "kind"), "flow", StringComparison.OrdinalIgnoreCase) ? "flow" : "mind";
                string folderId = Str(o, "folderId");
                string priceLabel = Str(o, "priceLabel");
                // The check runs before any network call, so a click without an id costs no
                // request and only shows a toast.
                if (string.IsNullOrEmpty(chartId))
                {
                    ToastUserError("快速使用", new Exception("流程图标识为空，请稍后重试"));
                    return;
                }
                // ConfigureAwait(false) means the rest of the method may run off the UI thread;
                // user feedback leaves through _host.PostToJs and ToastUserError rather than by
                // touching controls here.
                string cloneCheckRaw = await TemplateApi.CloneCheckAsync(_host, chartId).ConfigureAwait(false);
                string cloneResult;
                double price;
                bool overQuota;
                ParseCloneCheck(cloneCheckRaw, out cloneResult, out price, out overQuota);
                Log("QuickUseTemplate clone_check chartId=" + chartId + " result=" + cloneResult +
                    " price=" + price + " overQuota=" + overQuota + " raw=" + Truncate(cloneCheckRaw, 300));
                // The quota check comes before the price check, so a user over the file limit
                // never reaches cloning or ordering, even for a free template. A "VIP免费" label
                // opens the membership prompt and carries chartId, category and kind back to the
                // page. Any other label opens the quota dialog, with the price sent only for the
                // "付费" label and 0 otherwise.
                if (overQuota)
                {
                    Log("QuickUseTemplate 文件数不足 overd action=" + (priceLabel == "VIP免费" ? "vip" : "fileQuota"));
                    if (priceLabel == "VIP免费")
                        _host.PostToJs(_js.Serialize(new { type = "tplvipopen", chartId = chartId, category = category, kind = kind }));
                    else
                        _host.PostToJs(_js.Serialize(new { type = "tplfilequota", price = (priceLabel == "付费" ? price : 0) }));
                    return;
                }
                // A template counts as paid when the result text contains "buy" in any case, or
                // when the price is positive. So result "buy" with price 0 is paid, result "" with
                // price 9.9 is paid, and result "ok" with price 0 is cloned for free.
                bool paid = cloneResult.IndexOf("buy", StringComparison.OrdinalIgnoreCase) >= 0 || price > 0;
                if (!paid)
                {
                    // DoCloneCreateAsync opens the editor itself on success, so only the empty-id
                    // failure needs handling here.
                    string newId = await DoCloneCreateAsync(chartId, category, kind, folderId).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(newId))
                        ToastUserError("快速使用", new Exception("模板克隆创建失败，请稍后重试"));
                    return;
                }
                // A paid template behind a VIP label leads to the membership prompt instead of an
                // order.
                if (priceLabel == "VIP免费")
                {
                    Log("QuickUseTemplate vip 需付费，引导开通会员");
                    _host.PostToJs(_js.Serialize(new { type = "tplvipopen", chartId = chartId, category = category, kind = kind }));
                    return;
                }
                string preResp = await TemplateApi.CreatePreOrderAsync(_host, chartId).ConfigureAwait(false);
                // An empty uuid means neither the parsed layers nor the regex fallback found an
                // order id, and up to 200 characters of the reply go into the error toast.
                string uuid = ExtractOrderUuid(preResp);
                Log("QuickUseTemplate pre_order uuid=" + uuid + " raw=" + Truncate(preResp, 300));
                if (string.IsNullOrEmpty(uuid))
                {
                    ToastUserError("快速使用", new Exception("创建订单失败：" + Truncate(preResp, 200)));
                    return;
                }
                // The uuid is escaped before it goes into the query string of the payment page
                // address.
                string qrUrl = "https://www.syrabex.com/support/privatefile/qr_pay?uuid=" + Uri.EscapeDataString(uuid) + "&from=templateCreate&memberFree=false";
                // The page receives the uuid along with the QR link; PollOrderStatus takes that
                // uuid to check whether payment went through.
                _host.PostToJs(_js.Serialize(new { type = "tplpayopen", uuid = uuid, price = price, qr = qrUrl }));
            }
            catch (Exception ex)
            {
                // Both the outer exception and its inner exception are logged, by type name and
                // message.
                Log("QuickUseTemplate 异常: " + ex.GetType().Name + " | " + ex.Message +
                    (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                // An expired login triggers the login prompt instead of a generic error toast.
                if (IsAuthRequired(ex)) { AuthRequiredPromptIfNeeded(); } else { ToastUserError("快速使用", ex); }
            }
        }

        /// <summary>
        /// 打开模板预览子窗（编辑器只读视图）。参数 JSON：
        /// {chartId, kind, category, title, priceLabel, cloneCount, likeCount, act, useLabel, folderId, source}
        /// </summary>
        public void OpenTemplatePreview(string json)
        {
            Log("OpenTemplatePreview json=" + Truncate(json ?? "", 500));
            try
            {
                var o = TryParseObj(json);
                // Unlike the use flows, a bad argument here is only logged, and no toast is shown.
                if (o == null)
                {
                    Log("OpenTemplatePreview 参数解析失败");
                    return;
                }
                string chartId = Str(o, "chartId");
                if (string.IsNullOrEmpty(chartId))
                {
                    Log("OpenTemplatePreview 缺 chartId");
                    return;
                }
                string kind = string.Equals(Str(o, "kind"), "flow", StringComparison.OrdinalIgnoreCase) ? "flow" : "mind";
                string category = Str(o, "category");
                // When category is missing it falls back to the normalised kind, so the view
                // address always has a path segment.
                if (string.IsNullOrEmpty(category))
                    category = kind == "flow" ? "flow" : "mind";
                string title = Str(o, "title");
                // The title, then the price label, fall back to the chart id and to "免费".
                if (string.IsNullOrEmpty(title))
                    title = chartId;
                string priceLabel = Str(o, "priceLabel");
                if (string.IsNullOrEmpty(priceLabel))
                    priceLabel = "免费";
                long cloneCount = 0;
                long likeCount = 0;
                // Each count is parsed in its own try, so a malformed cloneCount still leaves
                // likeCount readable; a failed parse keeps 0.
                try
                {
                    if (o.TryGetValue("cloneCount", out object cc)) cloneCount = ToLong(cc);
                }
                catch { }
                try
                {
                    if (o.TryGetValue("likeCount", out object lc)) likeCount = ToLong(lc);
                }
                catch { }
                // Negative counts are clamped to 0 so the displayed statistics never go below
                // zero.
                if (cloneCount < 0) cloneCount = 0;
                if (likeCount < 0) likeCount = 0;
                bool isFreeLabel = priceLabel == "免费";
                bool isVipLabel = priceLabel == "VIP免费";
                string act = Str(o, "act");
                // Only "free", "vip" and "buy" are accepted from the page. Anything else is
                // derived from the label: "VIP免费" gives vip, "免费" gives free, and every other
                // label, such as "付费", gives buy.
                if (act != "free" && act != "vip" && act != "buy")
                    act = isVipLabel ? "vip" : isFreeLabel ? "free" : "buy";
                string useLabel = Str(o, "useLabel");
                if (string.IsNullOrEmpty(useLabel))
                    useLabel = TplUseLabelOf(priceLabel, act);
                // useArgJson has the same shape UseTemplate reads ({chartId, category, kind,
                // action, folderId}), with act passed as the action.
                string useArgJson = _js.Serialize(new { chartId = chartId, category = category, kind = kind, action = act, folderId = Str(o, "folderId") });
                // Category and chartId are escaped separately. For example, category "mind" and
                // chartId "abc" give .../editor/view/mind?fromnew=1&isTemp=true&chartId=abc.
                string url = Config.SiteBaseUrl + "/editor/view/" + Uri.EscapeDataString(category) + "?fromnew=1&isTemp=true&chartId=" + Uri.EscapeDataString(chartId);
                // The callback captures every value computed above and hands them to
                // SetupTemplatePreviewShell once the dialog's form, WebView2 and content panel
                // exist.
                Action<Form, WebView2, Panel> onShellReady = (shell, web, content) =>
                    SetupTemplatePreviewShell(shell, web, content, chartId, title, kind, category, priceLabel, act, useLabel,
                        useArgJson, url, cloneCount, likeCount, isFreeLabel, isVipLabel);
                // Tracking has its own empty catch, so an analytics failure cannot stop the
                // preview from opening. An empty source is passed as null.
                try
                {
                    string source = Str(o, "source");
                    if (string.IsNullOrEmpty(source))
                        source = null;
                    AnalyticsTracker.TrackTemplatePreviewView(chartId, kind, category, source);
                }
                catch { }
                // The preview opens in the TemplateView mutex category of WebViewDialog, with
                // onShellReady supplied for the shell setup.
                _host.OpenDialogUrl(url, null, null, null, default((string, object)?), null, null,
                    WebViewDialog.MutexCategory.TemplateView, 0.72, null, onShellReady, false, true, null);
                Log("OpenTemplatePreview 已打开 url=" + url);
            }
            catch (Exception ex)
            {
                Log("OpenTemplatePreview 异常: " + ex.GetType().Name + " | " + ex.Message +
                    (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
            }
        }

        /// <summary>
        /// priceLabel is not consulted; the act value alone picks the button text, and any act
        /// other than vip or buy gets the free wording.
        /// </summary>
        private static string TplUseLabelOf(string priceLabel, string act)
        {
            if (act == "vip") return "VIP免费使用";
            if (act == "buy") return "立即购买";
            return "免费使用";
        }

        /// <summary>
        /// Fractional amounts keep two decimals and whole amounts drop them, in invariant culture.
        /// So 9.9 gives "9.90" and 10.0 gives "10".
        /// </summary>
        private static string TplMoneyOf(double n)
        {
            if (n != Math.Floor(n))
                return n.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            return ((long)n).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts of 10000 or more are shown in units of 万 with at most one decimal: 12345 gives
        /// "1.2万", 10000 gives "1万", and 9999 stays "9999".
        /// </summary>
        private static string TplCountOf(long n)
        {
            if (n >= 10000)
                return (n / 10000d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "万";
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>统计图标：kind=="like" 为心形，其余为两张叠放的卡片。</summary>
        private static Image MakeStatIcon(string kind)
        {
            // The caller owns the returned 32×32 bitmap. If drawing fails, the bitmap is disposed
            // here and null is returned.
            var bmp = new Bitmap(32, 32);
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    Color ink = Color.FromArgb(148, 156, 172);
                    if (kind == "like")
                    {
                        // The heart is a parametric curve sampled at 56 points. Its bounding box
                        // is recorded during sampling so the shape can be fitted to the icon
                        // afterwards.
                        const int count = 56;
                        var xs = new double[count];
                        var ys = new double[count];
                        double minX = double.MaxValue, maxX = double.MinValue;
                        double minY = double.MaxValue, maxY = double.MinValue;
                        for (int i = 0; i < count; i++)
                        {
                            double t = i * 2 * Math.PI / count;
                            xs[i] = 16d * Math.Pow(Math.Sin(t), 3d);
                            ys[i] = 13d * Math.Cos(t) - 5d * Math.Cos(2d * t) - 2d * Math.Cos(3d * t) - Math.Cos(4d * t);
                            if (xs[i] < minX) minX = xs[i];
                            if (xs[i] > maxX) maxX = xs[i];
                            if (ys[i] < minY) minY = ys[i];
                            if (ys[i] > maxY) maxY = ys[i];
                        }
                        // Each axis is scaled separately so the curve fills a 26-pixel box. With
                        // the 3-pixel offset below, it spans roughly 3 to 29 on a 32-pixel canvas.
                        float scaleX = (float)(26d / (maxX - minX));
                        float scaleY = (float)(26d / (maxY - minY));
                        var points = new PointF[count];
                        for (int i = 0; i < count; i++)
                            points[i] = new PointF(3f + (float)((xs[i] - minX) * scaleX), 3f + (float)((maxY - ys[i]) * scaleY));
                        using (var brush = new SolidBrush(ink))
                            g.FillPolygon(brush, points);
                    }
                    else
                    {
                        // Every kind other than "like" gets the card icon. The back square at
                        // (12,12) is painted first, so the white front square at (4,4) covers its
                        // corner.
                        using (var back = new SolidBrush(Color.FromArgb(238, 240, 244)))
                            g.FillRectangle(back, 12f, 12f, 17f, 17f);
                        using (var pen = new Pen(ink, 2f))
                            g.DrawRectangle(pen, 12f, 12f, 17f, 17f);
                        using (var front = new SolidBrush(Color.White))
                            g.FillRectangle(front, 4f, 4f, 17f, 17f);
                        using (var pen = new Pen(ink, 2f))
                            g.DrawRectangle(pen, 4f, 4f, 17f, 17f);
                    }
                }
                return bmp;
            }
            catch
            {
                bmp.Dispose();
                return null;
            }
        }

        /// <summary>扫码支付页：价格、二维码（CDN 加载 qrcodejs，失败时给出支付链接）与说明。</summary>
        private static string BuildPayHtml(string priceText, string qrUrl, bool isMember)
        {
            // An empty price text shows the currency sign alone.
            string price = string.IsNullOrEmpty(priceText) ? "￥" : priceText;
            // The QR address goes inside a single-quoted JS string. Backslashes are doubled before
            // quotes are escaped, because the reverse order would double the backslashes just
            // added for the quotes; for example a'b becomes a\'b.
            string qr = (qrUrl ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            // The isMember flag decides whether the note also explains that buying does not
            // include watermark-free download.
            string note = isMember
                ? "该模板为付费模板，请扫码支付后使用。"
                : "该模板为付费模板，请扫码支付后使用。购买仅含模板资源，无水印下载需另行开通会员。";
            // The page's script tries the QR library from three addresses in turn, with both load
            // and error moving on to the next. Once the list is used up without a QRCode object,
            // it shows a link to the payment page instead.
            string html =
                "<!DOCTYPE html>\r\n" +
                "<html lang=\"zh-CN\">\r\n" +
                "<head>\r\n" +
                "<meta charset=\"utf-8\">\r\n" +
                "<title>扫码支付</title>\r\n" +
                "<style>\r\n" +
                "  html,body{margin:0;padding:0;background:#FFFFFF;height:100vh;display:flex;align-items:center;justify-content:center;font-family:\"Microsoft YaHei UI\",\"Microsoft YaHei\",sans-serif;}\r\n" +
                "  .pay{width:352px;text-align:center;}\r\n" +
                "  .tt{padding-top:0;font-size:15px;font-weight:600;color:#212930;}\r\n" +
                "  .price{margin-top:8px;font-size:26px;font-weight:700;color:#E5484D;letter-spacing:.5px;}\r\n" +
                "  .qrbox{margin:12px auto 0;width:210px;height:210px;border:1px solid #E7EBF0;border-radius:14px;background:#fff;display:flex;align-items:center;justify-content:center;box-shadow:0 2px 12px rgba(33,41,48,.06);}\r\n" +
                "  #qr{width:186px;height:186px;display:flex;align-items:center;justify-content:center;font-size:12px;color:#8A94A6;}\r\n" +
                "  .note{margin:10px auto 0;width:318px;font-size:12px;color:#6B7683;line-height:1.75;}\r\n" +
                "  .ft{margin-top:16px;display:flex;justify-content:center;align-items:center;gap:18px;}\r\n" +
                "  .ft .btn-done{display:inline-flex;align-items:center;justify-content:center;height:36px;min-width:160px;padding:0 26px;border-radius:18px;background:linear-gradient(135deg,#1E90FF,#067BEF);color:#fff;font-size:13px;cursor:pointer;text-decoration:none;box-shadow:0 3px 8px rgba(6,123,239,.25);}\r\n" +
                "  .ft .btn-done:hover{background:linear-gradient(135deg,#2B98FF,#0585FF);}\r\n" +
                "  .ft .btn-cancel{height:36px;line-height:36px;color:#8A94A6;font-size:13px;cursor:pointer;text-decoration:none;}\r\n" +
                "  .ft .btn-cancel:hover{color:#067BEF;}\r\n" +
                "  .foot{margin-top:14px;font-size:11px;color:#C3CBD6;}\r\n" +
                "</style>\r\n" +
                "</head>\r\n" +
                "<body>\r\n" +
                "  <div class=\"pay\">\r\n" +
                "    <div class=\"tt\">扫码支付</div>\r\n" +
                "    <div class=\"price\">__PRICE__</div>\r\n" +
                "    <div class=\"qrbox\"><div id=\"qr\">二维码生成中…</div></div>\r\n" +
                "    <div class=\"note\">__NOTE__</div>\r\n" +
                "    <div class=\"foot\">支付完成后将自动创建并打开文档，取消请关闭本窗口</div>\r\n" +
                "  </div>\r\n" +
                "<script>\r\n" +
                "(function(){\r\n" +
                "  var QR_TEXT = '__QR__';\r\n" +
                "  var cdn = [\r\n" +
                "    'https://cdn.jsdelivr.net/npm/qrcodejs@1.0.0/qrcode.min.js',\r\n" +
                "    'https://unpkg.com/qrcodejs@1.0.0/qrcode.min.js',\r\n" +
                "    'https://cdn.bootcdn.net/ajax/libs/qrcodejs/1.0.0/qrcode.min.js'\r\n" +
                "  ];\r\n" +
                "  function tryQr(i){\r\n" +
                "    if (window.QRCode){\r\n" +
                "      try{\r\n" +
                "        var box = document.getElementById('qr');\r\n" +
                "        box.innerHTML = '';\r\n" +
                "        new QRCode(box, { text: QR_TEXT, width: 196, height: 196, correctLevel: QRCode.CorrectLevel.M });\r\n" +
                "        return;\r\n" +
                "      }catch(e){}\r\n" +
                "    }\r\n" +
                "    if (i >= cdn.length){\r\n" +
                "      var box = document.getElementById('qr');\r\n" +
                "      box.innerHTML = '二维码加载失败<br><a href=\"' + QR_TEXT + '\" target=\"_blank\" style=\"color:#067BEF\">点此打开支付页</a>';\r\n" +
                "      return;\r\n" +
                "    }\r\n" +
                "    var s = document.createElement('script');\r\n" +
                "    s.src = cdn[i];\r\n" +
                "    s.onload = function(){ tryQr(i + 1); };\r\n" +
                "    s.onerror = function(){ tryQr(i + 1); };\r\n" +
                "    document.head.appendChild(s);\r\n" +
                "  }\r\n" +
                "  tryQr(0);\r\n" +
                "  function poPay(t){\r\n" +
                "    try{ window.chrome.webview.postMessage(t === 'close' ? '__close__' : '__check__'); }catch(e){}\r\n" +
                "  }\r\n" +
                "})();\r\n" +
                "</script>\r\n" +
                "</body>\r\n" +
                "</html>";
            // The three placeholders are filled by plain text replacement, and price and note are
            // inserted as HTML as they stand.
            return html.Replace("__PRICE__", price).Replace("__QR__", qr).Replace("__NOTE__", note);
        }

        /// <summary>
        /// 预览页点击「使用」：{chartId, category, kind, action:"free|buy|vip", folderId}。
        /// 文件数不足 → 返回 quota/member；无需付费 → 克隆新建；vip → 引导开通会员；其余 → 创建订单并返回扫码支付链接。
        /// </summary>
        public async Task<string> UseTemplate(string json)
        {
            Log("UseTemplate json=" + Truncate(json ?? "", 300));
            try
            {
                var o = TryParseObj(json);
                string chartId = Str(o, "chartId");
                if (string.IsNullOrEmpty(chartId))
                    return OpError("使用模板", new Exception("缺少模板 chartId"));
                string category = Str(o, "category");
                string kind = string.Equals(Str(o, "kind"), "flow", StringComparison.OrdinalIgnoreCase) ? "flow" : "mind";
                string action = Str(o, "action");
                string folderId = Str(o, "folderId");

                string cloneCheckRaw = await TemplateApi.CloneCheckAsync(_host, chartId).ConfigureAwait(false);
                string cloneResult;
                double price;
                bool overQuota;
                ParseCloneCheck(cloneCheckRaw, out cloneResult, out price, out overQuota);
                Log("UseTemplate clone_check chartId=" + chartId + " result=" + cloneResult +
                    " price=" + price + " overQuota=" + overQuota + " raw=" + Truncate(cloneCheckRaw, 300));
                // Over quota is still returned with ok=true, as a handled outcome. A vip action
                // gets member=true with the price; other actions get quota=true, with buy=true
                // only when the action was "buy".
                if (overQuota)
                {
                    Log("UseTemplate 文件数不足 overd action=" + action);
                    if (action == "vip")
                        return _js.Serialize(new { ok = true, member = true, price = price });
                    return _js.Serialize(new { ok = true, quota = true, buy = (action == "buy") });
                }

                // The same paid rule as in QuickUseTemplate applies: a result containing "buy" or
                // a positive price.
                bool isMember = cloneResult.IndexOf("buy", StringComparison.OrdinalIgnoreCase) >= 0;
                bool paid = isMember || price > 0;
                if (!paid)
                {
                    // A free template is cloned at once, and the new chart id is returned with
                    // done=true so the page can close the preview.
                    string newId = await DoCloneCreateAsync(chartId, category, kind, folderId).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(newId))
                        return OpError("使用模板", new Exception("模板克隆创建失败，请稍后重试"));
                    return _js.Serialize(new { ok = true, done = true, chartId = newId });
                }
                // The vip decision here comes from the page's action rather than from the price
                // label used by QuickUseTemplate.
                if (action == "vip")
                {
                    Log("UseTemplate vip 需付费，引导开通会员");
                    return _js.Serialize(new { ok = true, member = true, price = price });
                }

                string preResp = await TemplateApi.CreatePreOrderAsync(_host, chartId).ConfigureAwait(false);
                string uuid = ExtractOrderUuid(preResp);
                Log("UseTemplate pre_order uuid=" + uuid + " raw=" + Truncate(preResp, 300));
                if (string.IsNullOrEmpty(uuid))
                    return OpError("使用模板", new Exception("创建订单失败：" + Truncate(preResp, 200)));
                string qrUrl = "https://www.syrabex.com/support/privatefile/qr_pay?uuid=" + Uri.EscapeDataString(uuid) + "&from=templateCreate&memberFree=false";
                // pay=true tells the page to show the QR code; the uuid is the value
                // PollOrderStatus expects.
                return _js.Serialize(new { ok = true, pay = true, uuid = uuid, price = price, qr = qrUrl });
            }
            catch (Exception ex)
            {
                Log("UseTemplate 异常: " + ex.GetType().Name + " | " + ex.Message +
                    (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                // An expired login returns the dedicated auth JSON, tagged with this method's
                // name, instead of a generic error.
                if (IsAuthRequired(ex)) { return AuthRequiredJson("UseTemplate"); }
                return OpError("使用模板", ex);
            }
        }

        /// <summary>轮询订单状态，返回 {ok, paid}。</summary>
        public async Task<string> PollOrderStatus(string uuid)
        {
            Log("PollOrderStatus uuid=" + uuid);
            try
            {
                // The uuid goes to the API as received; it is not checked for emptiness here.
                string raw = await TemplateApi.PollOrderStatusAsync(_host, uuid).ConfigureAwait(false);
                var root = TryParseObj(raw);
                object dataV = null;
                // Top-level "data" is preferred. result.data is looked up only when the top level
                // has no "data" key at all, so a present but null top-level data counts as unpaid.
                if (root != null && !root.TryGetValue("data", out dataV) && root.TryGetValue("result", out object r)
                    && r is Dictionary<string, object> rd) rd.TryGetValue("data", out dataV);
                bool paid = false;
                if (dataV != null)
                {
                    string st; var d = dataV as Dictionary<string, object>;
                    // The status is read from data.status when data is an object; otherwise data
                    // itself is read as the status text. So data "SUCCESS " becomes "success" and
                    // counts as paid, while {"status":"pending"} stays unpaid.
                    st = (d != null && d.TryGetValue("status", out object sv)) ? Convert.ToString(sv) : Convert.ToString(dataV);
                    st = (st ?? "").Trim().ToLowerInvariant();
                    // 反向判定：只把空值及 init/scan/prepay/pending 等未完成状态视为未支付，其余一律视为已完成。
                    paid = st.Length > 0 && st != "init" && st != "scan" && st != "prepay"
                        && st != "pending" && st != "wait" && st != "unpaid" && st != "notpay" && st != "nopay"
                        && st != "created" && st != "0" && st != "false" && st != "null";
                }
                Log("PollOrderStatus paid=" + paid + " raw=" + Truncate(raw, 200));
                return _js.Serialize(new { ok = true, paid = paid });
            }
            catch (Exception ex)
            {
                // 瞬时异常当「未支付」，让前端继续轮询而非中断；
                // 但「登录已过期」必须识别，否则会当作「仍未支付」无限等到超时。
                Log("PollOrderStatus 异常: " + ex.GetType().Name + " | " + ex.Message);
                if (IsAuthRequired(ex)) { return AuthRequiredJson("PollOrderStatus"); }
                // Any other failure reports paid=false with ok=true, so the page simply polls
                // again.
                return _js.Serialize(new { ok = true, paid = false });
            }
        }

        /// <summary>
        /// 克隆模板新建文件并打开编辑器，不走付费流程。
        /// 参数 JSON：{chartId, category, kind, folderId}（folderId 非空=建到指定文件夹，否则建到根目录）
        /// </summary>
        public async Task<string> CreateTemplateFromUse(string json)
        {
            Log("CreateTemplateFromUse json=" + Truncate(json ?? "", 300));
            try
            {
                var o = TryParseObj(json);
                string chartId = Str(o, "chartId");
                // This path skips clone_check entirely and goes straight to creation.
                if (string.IsNullOrEmpty(chartId))
                    return OpError("克隆模板", new Exception("缺少模板 chartId"));
                string category = Str(o, "category");
                string kind = string.Equals(Str(o, "kind"), "flow", StringComparison.OrdinalIgnoreCase) ? "flow" : "mind";
                string folderId = Str(o, "folderId");
                string newId = await DoCloneCreateAsync(chartId, category, kind, folderId).ConfigureAwait(false);
                // An empty id from DoCloneCreateAsync is the only failure signal, because that
                // method already logs the raw reply.
                return string.IsNullOrEmpty(newId)
                    ? OpError("克隆模板", new Exception("创建文件失败，请稍后重试"))
                    : _js.Serialize(new { ok = true, done = true, chartId = newId });
            }
            catch (Exception ex)
            {
                Log("CreateTemplateFromUse 异常: " + ex.GetType().Name + " | " + ex.Message +
                    (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                if (IsAuthRequired(ex)) { return AuthRequiredJson("CreateTemplateFromUse"); }
                return OpError("克隆模板", ex);
            }
        }

        /// <summary>收藏模板。</summary>
        public async Task<string> FavouriteTemplate(string chartId)
        {
            Log("FavouriteTemplate chartId=" + chartId);
            try
            {
                // The raw API reply goes to WrapOpResult, which builds the JSON returned to the
                // page.
                string data = await TemplateApi.FavouriteTemplateAsync(_host, chartId).ConfigureAwait(false);
                return WrapOpResult(data, "收藏模板");
            }
            catch (Exception ex)
            {
                Log("FavouriteTemplate 异常: " + ex.GetType().Name + " | " + ex.Message);
                // The auth tag names this method, so the page can tell which action needs a fresh
                // login.
                if (IsAuthRequired(ex)) { return AuthRequiredJson("FavouriteTemplate"); }
                return OpError("收藏模板", ex);
            }
        }

        /// <summary>点赞模板。</summary>
        public async Task<string> LikeTemplate(string chartId)
        {
            Log("LikeTemplate chartId=" + chartId);
            try
            {
                // Liking follows the same wrap-and-return path as favouriting, with its own
                // operation label.
                string data = await TemplateApi.LikeTemplateAsync(_host, chartId).ConfigureAwait(false);
                return WrapOpResult(data, "点赞模板");
            }
            catch (Exception ex)
            {
                Log("LikeTemplate 异常: " + ex.GetType().Name + " | " + ex.Message);
                // As in the other handlers, an expired login is reported separately from ordinary
                // errors.
                if (IsAuthRequired(ex)) { return AuthRequiredJson("LikeTemplate"); }
                return OpError("点赞模板", ex);
            }
        }

        private async Task<string> DoCloneCreateAsync(string templateId, string category, string kind, string folderId = null)
        {
            // The route is only logged. Both routes continue to the cloud create call below.
            var route = OpenRoute.DecideNewFromTemplate(kind);
            if (route == OpenTarget.Local)
                Log("模板新建分流 → 本地编辑（本地分支待实现，暂走云）: templateId=" + templateId + " kind=" + kind);
            // A null or empty folderId creates the file at the root, which is what the log records
            // as "root".
            string data = await TemplateApi.DiagramCreateAsync(_host, templateId, category, folderId).ConfigureAwait(false);
            Log("DiagramCreate templateId=" + templateId + " folderId=" + (string.IsNullOrEmpty(folderId) ? "root" : folderId) + " raw=" + Truncate(data, 400));
            // An empty id returns "" without opening anything; every caller treats "" as failure.
            string createdId = ExtractCreatedChartId(data);
            if (string.IsNullOrEmpty(createdId))
            {
                Log("DiagramCreate 未解析到新文件 chartId raw=" + Truncate(data, 400));
                return "";
            }
            // Only "mind" gives a mind editor; any other kind opens the flow editor.
            string editorUrl = EditorUrlOf(createdId, kind == "mind" ? "mind" : "flow");
            // 克隆成功后直接打开编辑器，避免克隆后静默。
            try { AnalyticsTracker.TrackFileNewCreate(createdId, (string.Equals(kind, "mind", StringComparison.OrdinalIgnoreCase) ? "mind" : "flow"), "模板新建"); } catch { }
            // The UI source is noted just before the editor is opened.
            AnalyticsTracker.NoteUiSource("模板克隆");
            // After ConfigureAwait(false) this code may be on a pool thread, so the window is
            // opened through the UI thread. Exceptions are caught inside the callback, and the new
            // id is returned without waiting for the window.
            _host.InvokeOnUiThread(() =>
            {
                try { OpenEditorWindowFromPreview(editorUrl, null); }
                catch (Exception ex) { Log("DoCloneCreateAsync 打开编辑器异常: " + ex.GetType().Name + " | " + ex.Message); }
            });
            return createdId;
        }

        /// <summary>响应 JSON 及其逐层 data（对象或 JSON 字符串），最多 4 层。</summary>
        private static List<Dictionary<string, object>> DataChain(string raw)
        {
            // The list holds the top-level object first and then each nested data layer. An
            // unparseable reply gives an empty list, and an exception midway keeps the layers
            // already collected.
            var chain = new List<Dictionary<string, object>>();
            try
            {
                var node = TryParseObj(raw);
                // The walk stops after 4 layers, when there is no "data" key, or when data is
                // neither an object nor a string. A data string is parsed as JSON, so
                // {"data":"{\"data\":{\"chartId\":\"x\"}}"} yields three layers.
                for (int depth = 0; depth < 4 && node != null; depth++)
                {
                    chain.Add(node);
                    if (!node.TryGetValue("data", out object d))
                        break;
                    if (d is Dictionary<string, object> dd)
                        node = dd;
                    else if (d is string ds)
                        node = TryParseObj(ds);
                    else
                        break;
                }
            }
            catch { }
            return chain;
        }

        /// <summary>
        /// 从 clone_check 响应解析出：result（buy/pay/...）、price（数值）、overQuota
        /// （云端文件数不足：overType 含 fileCount 或 result 含 overd）。
        /// </summary>
        private static void ParseCloneCheck(string raw, out string result, out double price, out bool overQuota)
        {
            // The defaults of empty result, zero price and no quota stand whenever the reply is
            // missing or unparseable.
            result = "";
            price = 0; overQuota = false;
            try
            {
                foreach (var node in DataChain(raw))
                {
                    if (node == null) continue;
                    // Outer layers win: the first string result and the first positive price found
                    // are kept. Price is parsed from its text in invariant culture, so both 12.5
                    // and "12.5" work.
                    if (string.IsNullOrEmpty(result) && node.TryGetValue("result", out object r) && r is string rs) result = rs;
                    if (price <= 0 && node.TryGetValue("price", out object pv)
                        && double.TryParse(Convert.ToString(pv), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p)
                        && p > 0) price = p;
                    // A layer marks quota exhaustion when its overType text contains "fileCount"
                    // in any case.
                    if (!overQuota && node.TryGetValue("overType", out object ov)
                        && Convert.ToString(ov).IndexOf("fileCount", StringComparison.OrdinalIgnoreCase) >= 0) overQuota = true;
                }
                // 兜底：只有 result 是 "overd*"（文件已达上限）时才判文件数不足（result 也可能是 pay/clip 等其它语义）
                if (!overQuota && result.IndexOf("overd", StringComparison.OrdinalIgnoreCase) >= 0) overQuota = true;
            }
            catch { }
        }

        private static string ExtractCreatedChartId(string raw)
        {
            try
            {
                foreach (var node in DataChain(raw))
                {
                    // The first layer with a non-blank chartId wins, and the value is trimmed.
                    if (node != null && node.TryGetValue("chartId", out object cid))
                    {
                        string s = Convert.ToString(cid);
                        if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                    }
                }
                // The regex fallback takes the first "chartId":"..." pair anywhere in the raw
                // text. If nothing matches, the method returns "".
                var m = System.Text.RegularExpressions.Regex.Match(raw ?? "", "\"chartId\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "";
        }

        /// <summary>create_preorder 返回的订单 uuid：逐层 data（字符串）或 orderId/uuid/orderUuid 任一字段。</summary>
        private static string ExtractOrderUuid(string raw)
        {
            try
            {
                foreach (var node in DataChain(raw))
                {
                    if (node == null) continue;
                    // A data string is taken directly as the uuid unless it is blank or "init". A
                    // data object is searched for orderId, uuid and orderUuid, in that order.
                    if (node.TryGetValue("data", out object d))
                    {
                        string ds = d as string;
                        if (ds != null && !string.IsNullOrWhiteSpace(ds) && ds != "init") return ds.Trim();
                        if (d is Dictionary<string, object> dd)
                        {
                            foreach (string k in new[] { "orderId", "uuid", "orderUuid" })
                                if (dd.TryGetValue(k, out object v)) { string s = Convert.ToString(v); if (!string.IsNullOrWhiteSpace(s)) return s.Trim(); }
                        }
                    }
                    // The layer's own orderId, uuid or orderUuid fields are checked after its data
                    // value.
                    foreach (string k in new[] { "orderId", "uuid", "orderUuid" })
                        if (node.TryGetValue(k, out object v)) { string s = Convert.ToString(v); if (!string.IsNullOrWhiteSpace(s)) return s.Trim(); }
                }
                // The fallback accepts only values of 12 or more letters, digits, underscores or
                // hyphens after "data", "orderId" or "uuid". Short placeholders such as "init"
                // therefore do not match.
                var m = System.Text.RegularExpressions.Regex.Match(raw ?? "",
                    "\"(?:data|orderId|uuid)\"\\s*:\\s*\"([A-Za-z0-9_-]{12,})\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "";
        }
    }
}
