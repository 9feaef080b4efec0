/*
 * Gathers helpers for the template library bridge: tolerant field readers, JSON error replies for
 * the page, a throttled login prompt, parsing of template rows from API JSON and from
 * server-rendered search HTML, and launchers for the editor, floating and AI windows. The nested
 * ToolbarLayout lays out and paints the preview window's toolbar and recommendation panel, and
 * keeps the WebView between them even when the host re-docks it. It also loads recommendations
 * page by page as the user scrolls. Clicking a recommendation swaps the preview to that template
 * in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared.TemplateLibrary
{
    /// <summary>各分部共用的辅助成员：取值、错误 JSON、行解析、预览窗工具条与推荐栏。</summary>
    public partial class TemplateLibraryBridge
    {
        private static readonly string DebugLogFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "tplib_debug.log");

        private static readonly object _collabLock = new object();
        private static readonly Dictionary<string, bool> _collabFlags = new Dictionary<string, bool>();
        private static readonly object _fileNameLock = new object();
        private static readonly Dictionary<string, string> _fileNames = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _typeThumbUris = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _hostIconUris = new Dictionary<string, string>();
        /// <summary>
        /// MinValue lets the first prompt through at once.
        /// </summary>
        private static DateTime _lastAuthPrompt = DateTime.MinValue;

        // 字段值转字符串；字典为空、键不存在或值为 null 时返回空串。
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Values are formatted with the invariant culture, so 1.5 stays "1.5" whatever the
            // locale.
            return d != null && key != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        private static bool IsOk(Dictionary<string, object> d)
        {
            // Only a real boolean true counts, so a string "true" or the number 1 gives false.
            return d != null && d.TryGetValue("ok", out var ok) && ok is bool b && b;
        }

        private static bool IsAuthRequired(Exception ex)
        {
            // Walks the InnerException chain so that an auth failure wrapped in another exception,
            // such as an AggregateException, is still recognised.
            for (var e = ex; e != null; e = e.InnerException)
                if (e is TemplateApi.AuthRequiredException) return true;
            return false;
        }

        // 页面统一按 authRequired=true 显示「请先登录」。
        private string AuthRequiredJson(string where)
        {
            Log(where + " → 未登录 / 登录已失效");
            // error and msg carry the same text, so the page can read either one.
            return _js.Serialize(new Dictionary<string, object> { { "ok", false }, { "authRequired", true }, { "error", "请先登录" }, { "msg", "请先登录" } });
        }

        private string ErrorJson(Exception ex)
        {
            // The message comes from NetError.Describe rather than from ex.Message.
            return _js.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", SyraBex.Shared.Net.NetError.Describe(ex) } });
        }

        // 页面弹 toast 提示用户操作失败。
        private void ToastUserError(string op, Exception ex)
        {
            Log(op + " 失败: " + ex.Message);
            // Posting to the page is best effort; a failure here is swallowed so that reporting an
            // error cannot throw.
            try { _host.PostToJs(_js.Serialize(new { type = "toast", msg = op + "失败：" + SyraBex.Shared.Net.NetError.Describe(ex) })); }
            catch { }
        }

        // 登录失效：弹登录窗；并发的多个请求同时失效时 5 秒内只弹一次。
        private void AuthRequiredPromptIfNeeded()
        {
            // Within 5 seconds of the last prompt nothing is posted and no window opens; e.g.
            // three 401s arriving 1 s apart produce one login window.
            if ((DateTime.Now - _lastAuthPrompt).TotalSeconds < 5) return;
            _lastAuthPrompt = DateTime.Now;
            // The page is told first, and then the login window opens on the UI thread.
            try { _host.PostToJs(_js.Serialize(new { type = "authrequired" })); } catch { }
            _host.InvokeOnUiThread(() =>
            {
                try { _host.OpenModalUrl(Config.LoginUrl, null); }
                catch (Exception ex) { Log("弹登录窗失败: " + ex.Message); }
            });
        }

        private static bool IsMindView(string category)
        {
            // Matching is a case-insensitive substring test, so "MindMap" or "outline" counts as a
            // mind view; null counts as neither.
            return (category ?? "").IndexOf("mind", StringComparison.OrdinalIgnoreCase) >= 0
                || (category ?? "").IndexOf("outline", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // 模板行 → 页面卡片字段；keepMarkdown=false 时略去 Markdown 模板（画布预览打不开）。
        private static List<object> ParseRows(IEnumerable items, bool keepMarkdown)
        {
            var rows = new List<object>();
            foreach (object it in items)
            {
                var r = it as Dictionary<string, object>;
                if (r == null) continue;
                bool md = IsMarkdownTemplate(r);
                // Markdown rows are skipped unless the caller asks to keep them.
                if (md && !keepMarkdown) continue;
                string id = Str(r, "chartId");
                // chartId falls back to id, and rows with neither are dropped.
                if (id.Length == 0) id = Str(r, "id");
                if (id.Length == 0) continue;
                string title = Str(r, "title");
                // The title falls back to fileName with its HTML tags stripped.
                if (title.Length == 0) title = StripHtmlTags(Str(r, "fileName"));
                double price = NumOf(r, "price");
                bool vip = ToBool(r, "vipFree");
                string category = Str(r, "category");
                // Price takes precedence over the VIP flag: price 5 gives the paid label and "buy"
                // even if vipFree is true, price 0 with vipFree gives "vip", and otherwise "free".
                // Markdown rows get a fixed thumbnail instead of a URL built from the thumbnail
                // field.
                rows.Add(new Dictionary<string, object>
                {
                    ["chartId"] = id,
                    ["title"] = title,
                    ["img"] = md ? MarkdownThumbUri() : TemplateApi.FileThumbUrl(Str(r, "thumbnail"), id),
                    ["category"] = category,
                    ["kind"] = IsMindView(category) ? "mind" : "flow",
                    ["priceLabel"] = price > 0 ? "付费" : vip ? "VIP免费" : "免费",
                    ["act"] = price > 0 ? "buy" : vip ? "vip" : "free",
                    ["price"] = price,
                    ["cloneCount"] = NumOf(r, "cloneCount"),
                    ["likeCount"] = NumOf(r, "likeCount")
                });
            }
            return rows;
        }

        // 搜索页内嵌数据 <script id="__SSR_DATA__" type="application/json">{"rows":[…]}</script>，只留当前视图（导图 / 流程图）的模板。
        private List<object> ParseSsrRows(string html, bool mindView)
        {
            // Singleline lets . span line breaks inside the JSON, and the lazy match stops at the
            // first closing script tag.
            var m = Regex.Match(html ?? "", "<script[^>]*id=\"__SSR_DATA__\"[^>]*>(.*?)</script>", RegexOptions.Singleline);
            // When the script block is absent, data is null and the result is an empty list.
            var data = m.Success ? _js.DeserializeObject(m.Groups[1].Value) as Dictionary<string, object> : null;
            var list = data != null && data.TryGetValue("rows", out object v) ? v as IEnumerable : null;
            // Markdown templates are always dropped here.
            var rows = list == null ? new List<object>() : ParseRows(list, false);
            // Keeps only the rows whose kind matches the view: a mind view keeps "mind" rows, and
            // otherwise only the "flow" rows remain.
            rows.RemoveAll(o => (Str(o as Dictionary<string, object>, "kind") == "mind") != mindView);
            return rows;
        }

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        // 推荐栏隐藏滚动条（滚轮仍可滚动）；AutoScroll 布局后会重新显示，故在尺寸 / 可见变化时反复调用。
        private static void HideRecScrolls(Panel p)
        {
            // 3 is SB_BOTH, which hides both bars. The call is skipped until the handle exists,
            // and errors are ignored.
            try { if (p != null && p.IsHandleCreated) ShowScrollBar(p.Handle, 3, false); }
            catch { }
        }

        private void OpenEditorWindowFromPreview(string url, Form linkedCloseForm)
        {
            Log("打开编辑器 url=" + url);
            // Unlike OpenFloating, this uses the Container mutex category and passes
            // linkedCloseForm.
            _host.OpenDialogUrl(url, null, null, null, null, null, null, WebViewDialog.MutexCategory.Container, null, linkedCloseForm);
        }

        private void OpenFloating(string url)
        {
            Log("OpenFloating url=" + url);
            _host.OpenDialogUrl(url, null, null, null, null, null, null, WebViewDialog.MutexCategory.None);
        }

        private Task PollTplPayAsync()
        {
            return PollTplPayOnceAsync();
        }

        private void SetupTemplatePreviewShell(Form f, WebView2 wv, Panel content, string chartId, string title, string kind, string category,
            string priceLabel, string act, string useLabel, string useArgJson, string url, long cloneCount, long likeCount, bool isFreeLabel, bool isVipLabel)
        {
            // A fresh PreviewSession copies the template fields and builds the toolbar onto the
            // form; the bridge reference lets it call back into this object.
            new PreviewSession
            {
                bridge = this, chartId = chartId, title = title, kind = kind, category = category, priceLabel = priceLabel, act = act,
                useLabel = useLabel, useArgJson = useArgJson, url = url, cloneCount = cloneCount, likeCount = likeCount,
                isFreeLabel = isFreeLabel, isVipLabel = isVipLabel
            }.BuildToolbar(f, wv, content);
        }

        /// <summary>页面就绪后注入 AI 绘图主题（autoSend 时直接发送）。</summary>
        public static Task<string> InjectAiPromptAsync(CoreWebView2 core, string prompt, bool autoSend)
        {
            return WebViewHostBase.CallAiPromptAsync(core, prompt, autoSend);
        }

        /// <summary>打开 AI 绘图页；kind 为 "ai" 或空时不带来源，prompt 非空时页面就绪后注入。</summary>
        public void OpenAiCreate(string kind, string prompt)
        {
            Log("OpenAiCreate kind=" + kind);
            try
            {
                string url = Config.AiUrl;
                // "ai" or an empty kind adds no source, and any other kind is appended as
                // utm_source with ? or &; e.g. kind "word" on a URL without a query gives
                // "?utm_source=word".
                if (!string.IsNullOrEmpty(kind) && kind != "ai")
                    url += (url.IndexOf('?') >= 0 ? "&" : "?") + "utm_source=" + Uri.EscapeDataString(kind);
                // An empty prompt is passed as null, so nothing is injected.
                _host.OpenDialogUrl(url, null, null, null, null, null, null, WebViewDialog.MutexCategory.Container, null, null, null, true, false,
                    string.IsNullOrEmpty(prompt) ? null : prompt);
            }
            catch (Exception ex) { Log("OpenAiCreate 异常: " + ex.GetType().Name + " | " + ex.Message); }
        }

        private sealed partial class QuickUseQuotaPrompt
        {
            public string extra;
            public bool isBuy;
        }

        private sealed partial class ToolbarLayout
        {
            private static readonly Color LineColor = Color.FromArgb(232, 235, 240);

            internal void PaintBar(object s, PaintEventArgs e)
            {
                // Draws a one-pixel separator along the bottom edge of the bar.
                using (var pen = new Pen(LineColor)) e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            }

            internal void PaintRecPanel(object s, PaintEventArgs e)
            {
                // Draws the left border of the recommendation panel at x=0.
                using (var pen = new Pen(LineColor)) e.Graphics.DrawLine(pen, 0, 0, 0, recPanel.Height);
            }

            internal void CloseButtonEnter(object s, EventArgs e)
            {
                btnClose.BackColor = Color.FromArgb(240, 242, 245);
                btnClose.ForeColor = Color.FromArgb(33, 41, 48);
            }

            internal void CloseButtonLeave(object s, EventArgs e)
            {
                btnClose.BackColor = Color.White;
                btnClose.ForeColor = Color.FromArgb(120, 130, 146);
            }

            internal void ContentResize(object s, EventArgs e) { LayoutWeb(); }

            internal void FormShown(object s, EventArgs e)
            {
                LayoutWeb();
                // The first page of recommendations loads once the form is shown.
                recLoadMore();
            }

            internal void FormClosedUnhook(object s, FormClosedEventArgs e)
            {
                // Removes the handler from the static event so that the closed form is not kept
                // referenced.
                WebViewHostBase.FullScreenChanged -= OnFullScreenNotify;
            }

            internal void FormClosedCleanup(object s, FormClosedEventArgs e)
            {
                // Bumping recToken makes any in-flight LoadMoreRecommendations drop its result and
                // leave recLoading untouched.
                recToken++;
                try { hbTimer.Stop(); hbTimer.Dispose(); } catch { }
            }

            // 宿主导航时可能把 WebView 改回停靠：发现偏离就重新布局；10 秒后放慢检查。
            internal void HeartbeatTick(object s, EventArgs e)
            {
                var wv = shell.wv;
                // Once the WebView is gone, the timer stops for good.
                if (wv == null || wv.IsDisposed) { hbTimer.Stop(); return; }
                // The expected state is undocked, with the top at barH when the bar is visible or
                // 0 in full screen.
                if (wv.Dock != DockStyle.None || wv.Top != (bar.Visible ? barH : 0)) { wv.Dock = DockStyle.None; LayoutWeb(); }
                // The 40th tick switches to a 1000 ms interval; later ticks keep counting but
                // never match 40 again.
                if (++hbCount == 40) hbTimer.Interval = 1000;
            }

            internal void RecListHandleCreated(object s, EventArgs e) { hideRecScrolls(recList); }
            internal void RecListVisibleChanged(object s, EventArgs e) { hideRecScrolls(recList); }

            internal void RecListResize(object s, EventArgs e)
            {
                foreach (Control c in recList.Controls)
                    if (c != recEmptyTip) c.Width = Math.Max(0, recList.ClientSize.Width - Z(20));
                hideRecScrolls(recList);
            }

            internal void RecPanelResize(object s, EventArgs e) { recSyncList(recList); }

            internal void SyncRecList(Panel list)
            {
                // The list fills the panel below the header, and its height is clamped at 0 when
                // the panel is shorter than the header.
                list.SetBounds(0, recHeader.Height, recPanel.ClientSize.Width, Math.Max(0, recPanel.ClientSize.Height - recHeader.Height));
                hideRecScrolls(list);
            }

            private bool NearBottom()
            {
                // True when the visible bottom is within Z(60) of the scrollable content height.
                return recList.VerticalScroll.Value + recList.ClientSize.Height >= recList.DisplayRectangle.Height - Z(60);
            }

            internal void RecListScroll(object s, ScrollEventArgs e)
            {
                if (NearBottom()) recLoadMore();
            }

            // 滚轮经卡片冒泡到列表：滚到底部附近加载下一页。
            internal void WireRecList(Panel list)
            {
                list.MouseWheel += (s, e) => { if (NearBottom()) recLoadMore(); };
            }

            internal void FullScreenNotify(Form f, bool entering)
            {
                // Notifications about other forms are ignored.
                if (f != shell.f) return;
                // Entering full screen hides both the toolbar and the recommendations, so the
                // WebView gets the whole area.
                bar.Visible = !entering;
                recHidden = entering;
                LayoutWeb();
            }

            // 工具条：左侧标题与价格标签，右侧依次为关闭、使用、收藏、点赞数、使用数；右侧推荐栏，其余给 WebView。
            internal void LayoutWebView()
            {
                var c = shell.content;
                if (c == null || c.IsDisposed) return;
                int w = c.ClientSize.Width, h = c.ClientSize.Height;
                int top = bar.Visible ? barH : 0;
                // The panel width is recW, capped at a third of the content width; e.g. w=900 with
                // recW=360 gives 300. When hidden the width is 0, which also hides the panel.
                int rw = recHidden ? 0 : Math.Min(recW, w / 3);
                recPanel.Visible = rw > 0;
                recPanel.SetBounds(w - rw, top, rw, Math.Max(0, h - top));
                // The WebView fills the space left of the panel, and failures while it is being
                // torn down are ignored.
                try { shell.wv.SetBounds(0, top, Math.Max(0, w - rw), Math.Max(0, h - top)); } catch { }

                // Right-side controls are placed from right to left, and each step subtracts a gap
                // plus the control's width from x.
                int x = w - Z(10) - btnClose.Width;
                btnClose.Location = new Point(x, (barH - btnClose.Height) / 2);
                x -= Z(10) + btn.Width;
                btn.Left = x;
                x -= Z(6) + fav.Width;
                fav.Left = x;
                // The like count ends up right of the clone count; each label is sized to its text
                // plus Z(4), with its icon just left of it.
                foreach (var (lb, pb) in new[] { (lbLike, pbLike), (lbClone, pbClone) })
                {
                    lb.Width = TextRenderer.MeasureText(lb.Text, statFont).Width + Z(4);
                    x -= Z(12) + lb.Width;
                    lb.Location = new Point(x, (barH - lb.Height) / 2);
                    x -= Z(2) + pb.Width;
                    pb.Location = new Point(x, (barH - pb.Height) / 2);
                }
                int left = Z(16);
                // The title takes its text width, capped by the space between the left margin and
                // the stats less the badge, but never below Z(40); the badge follows the title.
                int titleW = Math.Max(Z(40), Math.Min(TextRenderer.MeasureText(lblTitle.Text, fTitleFont).Width + Z(4),
                    x - Z(16) - left - lblBadge.Width - Z(8)));
                lblTitle.SetBounds(left, lblTitle.Top, titleW, lblTitle.Height);
                lblBadge.Left = left + titleW + Z(8);
            }

            // 推荐栏分页：按模板分类与标题关键词搜，关键词搜不到时退回只按分类。
            internal async void LoadMoreRecommendations()
            {
                // Allows one load at a time, and none after the last page or once the list is
                // disposed.
                if (recLoading || !recHasMore || recList == null || recList.IsDisposed) return;
                recLoading = true;
                // The token is captured so that a change in recToken during the await, such as on
                // close, can be detected.
                int token = recToken;
                try
                {
                    // There are at most two rounds: the keyword search, then a retry by category
                    // only.
                    for (int round = 0; round < 2; round++)
                    {
                        // A recNextPage of 0 or -1 falls back to recPage.
                        int page = recNextPage > 0 ? recNextPage : recPage;
                        var r = TryParseObj(await shell.session.bridge.SearchTplPage(recCat, recKw, page));
                        // Results that arrive after the form closes or the list is disposed are
                        // dropped.
                        if (token != recToken || recList.IsDisposed) return;
                        int added = 0;
                        var rows = r != null && r.TryGetValue("rows", out object v) ? v as IEnumerable : null;
                        if (rows != null)
                            foreach (object it in rows)
                            {
                                var row = it as Dictionary<string, object>;
                                string id = Str(row, "chartId");
                                // Skips rows without an id, the template being previewed and ids
                                // already shown; recSeen.Add returns false for a duplicate.
                                if (id.Length == 0 || id == recSelf || !recSeen.Add(id)) continue;
                                AddRecCard(row);
                                added++;
                            }
                        // The next page is at least page+1, even when nextPage is missing or
                        // smaller.
                        recNextPage = Math.Max(page + 1, (int)NumOf(r, "nextPage"));
                        // More pages remain only if this page added a card and hasMore is true, so
                        // a page made entirely of duplicates ends paging.
                        recHasMore = added > 0 && r.TryGetValue("hasMore", out object hm) && hm is bool more && more;
                        // Stops if any card exists, more pages remain or there was no keyword.
                        // Otherwise it clears the keyword and resets paging; e.g. a keyword search
                        // that adds nothing and reports hasMore false is retried once by category.
                        if (recCardSeq > 0 || recHasMore || recKw.Length == 0) break;
                        recKw = "";
                        recHasMore = true;
                        recNextPage = -1;
                    }
                    // The empty tip appears only when no card has ever been added.
                    if (recCardSeq == 0) recList.Controls.Add(recEmptyTip);
                }
                catch (Exception ex)
                {
                    Log("模板推荐加载异常: " + ex.GetType().Name + " | " + ex.Message);
                    recHasMore = false;
                }
                finally
                {
                    // Only the current load clears recLoading, so a stale load after a token
                    // change leaves it set.
                    if (token == recToken) recLoading = false;
                }
            }

            private void AddRecCard(Dictionary<string, object> row)
            {
                // Cards stack at a Z(60) pitch from Z(8), offset by AutoScrollPosition.Y, which is
                // negative when scrolled, so a late card lands at its content position; e.g. the
                // third card with a scroll offset of -100 sits at Z(8)+2*Z(60)-100. Tag holds the
                // row as JSON for the click handler.
                var card = new Label
                {
                    Text = Str(row, "title") + "\n" + Str(row, "priceLabel"),
                    Font = fBodyFont,
                    ForeColor = Color.FromArgb(33, 41, 48),
                    BackColor = Color.White,
                    Cursor = Cursors.Hand,
                    AutoEllipsis = true,
                    Padding = new Padding(Z(10), Z(6), Z(10), Z(6)),
                    Bounds = new Rectangle(Z(10), Z(8) + recCardSeq * Z(60) + recList.AutoScrollPosition.Y, Math.Max(0, recList.ClientSize.Width - Z(20)), Z(52)),
                    Tag = shell.session.bridge._js.Serialize(row)
                };
                // The click passes the stored row JSON to the reload delegate.
                card.Click += (s, e) => tplReload((string)((Control)s).Tag);
                recCardSeq++;
                recList.Controls.Add(card);
            }

            // 点推荐卡片：预览窗原地换成该模板（工具条文字、使用参数、WebView 地址）。
            internal void ReloadTemplate(string rowJson)
            {
                var o = TryParseObj(rowJson);
                var s = shell.session;
                string id = Str(o, "chartId");
                if (id.Length == 0 || s == null) return;
                // The folder id is read from the previous use arguments so that the new arguments
                // keep the same target folder.
                string folderId = Str(TryParseObj(s.useArgJson), "folderId");
                s.chartId = id;
                s.title = Str(o, "title");
                // Any kind other than "flow" becomes "mind".
                s.kind = Str(o, "kind") == "flow" ? "flow" : "mind";
                s.category = Str(o, "category").Length > 0 ? Str(o, "category") : s.kind;
                // A missing price label counts as free, and the action follows the label: the VIP
                // label gives "vip", the free label gives "free", and any other label gives "buy".
                s.priceLabel = Str(o, "priceLabel").Length > 0 ? Str(o, "priceLabel") : "免费";
                s.isFreeLabel = s.priceLabel == "免费";
                s.isVipLabel = s.priceLabel == "VIP免费";
                s.act = s.isVipLabel ? "vip" : s.isFreeLabel ? "free" : "buy";
                s.useLabel = TplUseLabelOf(s.priceLabel, s.act);
                // Counts default to 0 when absent and are clamped so they never go negative.
                s.cloneCount = Math.Max(0, ToLong(o.ContainsKey("cloneCount") ? o["cloneCount"] : 0));
                s.likeCount = Math.Max(0, ToLong(o.ContainsKey("likeCount") ? o["likeCount"] : 0));
                // The favourite state resets, and the fav button's text and color are reset below
                // to match.
                s.favOn = false;
                s.useArgJson = s.bridge._js.Serialize(new { chartId = id, category = s.category, kind = s.kind, action = s.act, folderId = folderId });
                // The preview URL is rebuilt from the escaped category and id.
                s.url = Config.SiteBaseUrl + "/editor/view/" + Uri.EscapeDataString(s.category) + "?fromnew=1&isTemp=true&chartId=" + Uri.EscapeDataString(id);
                // Excludes the new template from later recommendation pages; ids already in
                // recSeen stay excluded.
                recSelf = id;
                lblTitle.Text = s.title;
                lblBadge.Text = s.priceLabel;
                lblBadge.Width = TextRenderer.MeasureText(lblBadge.Text, fBodyFont).Width + Z(14);
                lbClone.Text = TplCountOf(s.cloneCount);
                lbLike.Text = TplCountOf(s.likeCount);
                btn.Text = s.useLabel;
                fav.Text = "☆ 收藏";
                fav.ForeColor = Color.FromArgb(90, 101, 119);
                // A failed navigation is only logged, while the toolbar already shows the new
                // template.
                try { shell.wv.CoreWebView2.Navigate(s.url); } catch (Exception ex) { Log("预览换模板导航失败: " + ex.Message); }
                // Relayout is needed because the title, badge and count labels changed width.
                LayoutWeb();
            }
        }
    }
}
