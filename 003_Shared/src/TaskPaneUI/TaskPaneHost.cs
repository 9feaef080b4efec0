/*
 * Hosts a WebView2 browser in a WinForms user control, with an optional left strip of icon buttons
 * that navigate the same browser. SetBridgeAsync does the one-time setup: it creates the core,
 * exposes the bridge to page scripts, and installs handlers that route each new-window request or
 * navigation to the sidebar, the external browser, a modal or a dialog. The other public methods
 * read or write the page's AI input box through page scripts; the browser can't be driven until
 * that setup has run, and NavigateToUrlAsync waits up to 15 s for it. PendingAiPrompt and
 * AiAutoSend are consumed by the navigation-completed handler, while _pendingPromptText holds a
 * selection until the floating chip's Use or Discard runs. Downloads are redirected to a temp
 * folder, then the user can save them elsewhere or insert them into the host through the bridge.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SyraBex.Shared.Svg;

namespace SyraBex.Shared.TaskPaneUI
{
    public class TaskPaneHost : UserControl
    {
        /// <summary>
        /// Created in the constructor, but its CoreWebView2 stays null until SetBridgeAsync has
        /// awaited EnsureCoreWebView2Async, so most members check it before use.
        /// </summary>
        private WebView2 _webview;
        /// <summary>
        /// Set by SetBridgeAsync, which also exposes it to page scripts as "bridge"; download
        /// insertion uses it with ?. because it is null before setup.
        /// </summary>
        private ScriptBridge _bridge;
        /// <summary>
        /// Completed only at the end of a successful SetBridgeAsync, and never if setup throws, so
        /// waiters must rely on a timeout. RunContinuationsAsynchronously keeps a waiting
        /// NavigateToUrlAsync from running inline inside the TrySetResult call.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource<bool> _coreReady =
            new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>留在侧边栏内加载的 URL 前缀；宿主赋值</summary>
        public string[] StayInSidebarPrefixes { get; set; }

        public string PendingUrl { get; set; } = "";
        public System.Action HideSidebar { get; set; }
        /// <summary>AI 模式下待注入的提示词（由上层设置，导航完成后自动注入）</summary>
        public string PendingAiPrompt { get; set; }
        /// <summary>AI 模式下注入后是否自动发送</summary>
        public bool AiAutoSend { get; set; }

        // showNavBar=true 时内置左侧导航栏
        public TaskPaneHost(bool showNavBar = true)
        {
            // With showNavBar false, _navBar stays null and only the browser is added below.
            if (showNavBar)
            {
                _navBar = new Panel
                {
                    Dock = DockStyle.Left,
                    Width = 46,
                    BackColor = Color.FromArgb(245, 246, 247),
                    Padding = new Padding(0)
                };
                // BuildNavBar reads _navBar.BackColor and adds to _navBar, so it must run after
                // the panel is created.
                BuildNavBar();
            }

            _webview = new WebView2();
            _webview.Dock = DockStyle.Fill;
            // WinForms docks controls in reverse collection order, so the left-docked bar, added
            // after the browser, claims its strip first and the Fill browser takes the rest.
            Controls.Add(_webview);
            if (_navBar != null) Controls.Add(_navBar);

            // 插件独立实现划词浮标（见 PendingSelectionFloat）
            _pendingFloat = new PendingSelectionFloat();
            // Use inserts the stored text at the input cursor, Discard hides the chip and clears
            // the text, and Disable sets a flag that nothing in this class resets, so chips stay
            // off for the control's lifetime.
            _pendingFloat.OnUse = OnUsePending;
            _pendingFloat.OnDiscard = HidePendingSelection;
            _pendingFloat.OnDisable = () => _suppressPendingFloat = true;
        }

        private Panel _navBar;
        private PendingSelectionFloat _pendingFloat;
        /// <summary>
        /// Checked first in ShowPendingSelection; once true, every later selection is ignored.
        /// </summary>
        private bool _suppressPendingFloat;
        /// <summary>
        /// Full text of the pending selection; the chip itself shows at most a 40-character
        /// preview.
        /// </summary>
        private string _pendingPromptText;

        /// <summary>
        /// Each key selects an embedded icon, the url is stored in the button's Tag, and the title
        /// becomes the tooltip and accessible name.
        /// </summary>
        private static readonly (string key, string url, string title)[] _navItems = new[]
        {
            ("vip", Config.VipUrl, "会员权益"),
            ("template", Config.TemplateCreateUrl, "模板资源"),
            ("help", Config.HelpCenterUrl, "帮助中心"),
            ("contact", Config.ContactUrl, "联系客服"),
            ("about", Config.AboutUrl, "关于")
        };

        /// <summary>
        /// Builds one top-docked button per entry in _navItems, then an account picture pinned to
        /// the bottom of the bar.
        /// </summary>
        private void BuildNavBar()
        {
            // A 24-px icon centered in a 46-px button leaves an even margin on all sides.
            const int iconSize = 24;
            foreach (var (key, url, title) in _navItems)
            {
                // The click handler reads the URL back from Tag rather than from the loop
                // variables.
                var btn = new Button
                {
                    Dock = DockStyle.Top,
                    Height = 46,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = _navBar.BackColor,
                    Cursor = Cursors.Hand,
                    Tag = url
                };
                // With no border and an empty Text, only the icon is visible.
                btn.FlatAppearance.BorderSize = 0;
                var iconBmp = LoadIcon(key, iconSize);
                if (iconBmp != null) btn.Image = iconBmp;
                btn.ImageAlign = ContentAlignment.MiddleCenter;
                btn.Text = "";
                btn.AccessibleName = title;
                // Each button gets its own ToolTip instance.
                var tip = new ToolTip();
                tip.SetToolTip(btn, title);
                btn.Click += (s, e) => NavigateSidebar((string)((Button)s).Tag);
                _navBar.Controls.Add(btn);
                // Each new button moves to the front and is therefore docked after the earlier
                // ones, so the visual order top to bottom matches the array: vip first, about
                // last.
                btn.BringToFront();
            }

            // 账户中心（底部）
            var accBtn = new PictureBox
            {
                Size = new Size(38, 38),
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(4, 4, 4, 8)
            };
            // The position uses the panel's height at build time; the Bottom anchor keeps the same
            // gap from the bottom edge once docking resizes the panel.
            accBtn.Location = new Point(4, _navBar.Height - accBtn.Height - 8);
            var accBmp = LoadIcon("syrabex_logo", 38);
            if (accBmp != null) accBtn.Image = accBmp;
            accBtn.AccessibleName = "账户中心";
            var accTip = new ToolTip();
            accTip.SetToolTip(accBtn, "账户中心");
            // Checked at click time: with no logged-in user name it opens the login page,
            // otherwise the settings page.
            accBtn.Click += (s, e) => NavigateSidebar(
                string.IsNullOrEmpty(WebViewHost.Current.LoginUserName) ? Config.LoginUrl : Config.SettingUrl);
            _navBar.Controls.Add(accBtn);
            // Brought to the front so it draws above any docked button it overlaps.
            accBtn.BringToFront();
        }

        /// <summary>
        /// Loads the PNG resource named from the lowercased key and returns a new bitmap of exactly
        /// size×size, or null if the resource is missing or anything throws. For example, a 48×48
        /// icon requested at 24 is redrawn with bicubic filtering into a 24×24 bitmap.
        /// </summary>
        private static Bitmap LoadIcon(string key, int size)
        {
            try
            {
                var resourceName = "SyraBex.Shared.Icons." + key.ToLowerInvariant() + ".png";
                using (var stream = typeof(ScriptBridge).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (var bmp = new Bitmap(stream))
                    {
                        // GDI+ needs the stream of a stream-based Bitmap to stay open, and both
                        // the stream and bmp are disposed on return, so even a same-size icon is
                        // returned as an independent copy.
                        if (bmp.Width == size && bmp.Height == size) return new Bitmap(bmp);
                        var resized = new Bitmap(size, size);
                        using (var g = Graphics.FromImage(resized))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            // Clearing to transparent keeps the resized icon's background
                            // see-through on the colored bar.
                            g.Clear(Color.Transparent);
                            g.DrawImage(bmp, 0, 0, size, size);
                        }
                        return resized;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Clicks before the core exists, and clicks with a URL that isn't absolute, do nothing;
        /// navigation errors are swallowed.
        /// </summary>
        private void NavigateSidebar(string url)
        {
            try
            {
                if (_webview?.CoreWebView2 != null && Uri.TryCreate(url, UriKind.Absolute, out _))
                    _webview.CoreWebView2.Navigate(url);
            }
            catch { }
        }

        // 诊断日志：AI 提示词注入
        // 日志路径：%LocalAppData%\ProcessOn\ai_inject_debug.log
        private static readonly string AiInjectLogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyraBex", "ai_inject_debug.log");

        /// <summary>
        /// Appends one line per message with a millisecond time stamp; any I/O failure drops the
        /// message silently.
        /// </summary>
        private static void LogAiInject(string msg)
        {
            try
            {
                File.AppendAllText(AiInjectLogFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        /// <summary>侧边栏注入 AI 提示词：marshal 到 UI 后回调，避免 ExecuteScriptAsync 跨线程。</summary>
        private void InjectAiPromptAsync(CoreWebView2 core, string prompt, bool autoSend)
        {
            // A null core makes the call a no-op.
            if (core == null) return;
            try
            {
                // Only marshalling errors are logged here; errors from the script call itself are
                // caught and logged in InjectAiPromptOnUiThread.
                WebViewHostBase.UiInvoke(() => InjectAiPromptOnUiThread(core, prompt, autoSend));
            }
            catch (Exception ex)
            {
                LogAiInject($"pane-inject marshal EX: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// async void, so no caller can observe it finishing; every exception must be caught here,
        /// because one escaping an async void method is raised on the synchronization context. The
        /// log records which route CallAiPromptAsync reports it used.
        /// </summary>
        private async void InjectAiPromptOnUiThread(CoreWebView2 core, string prompt, bool autoSend)
        {
            try
            {
                var via = await WebViewHostBase.CallAiPromptAsync(core, prompt, autoSend);
                LogAiInject($"pane-inject via={via} autoSend={autoSend} promptLen={(prompt ?? "").Length}");
            }
            catch (Exception ex)
            {
                LogAiInject($"pane-inject EX: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>读取侧边栏问答输入框当前文本（若能读到）。</summary>
        public async Task<string> GetAiInputAsync()
        {
            // Returns null for "unknown" (browser not ready, or any failure) and "" for an empty
            // or unreadable input, so callers can tell the two cases apart.
            if (_webview?.CoreWebView2 == null) return null;
            try
            {
                // Uses the page's getInput when it exists; otherwise, or if getInput throws, the
                // script returns an empty prompt.
                const string script = @"(function(){try{if(window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.getInput==='function'){var r=window.SyraBexWordAddinAI.getInput();return JSON.stringify(r||{prompt:''});}}catch(e){}return JSON.stringify({prompt:''});})();";
                // ExecuteScriptAsync returns the script result JSON-encoded, so a JSON.stringify
                // result arrives encoded twice. A page prompt of "hi" comes back as a JSON string;
                // the first Deserialize unwraps it to {"prompt":"hi"}, and the second yields the
                // dictionary holding "hi".
                var raw = await _webview.CoreWebView2.ExecuteScriptAsync(script);
                if (string.IsNullOrEmpty(raw)) return null;
                var serializer = new JavaScriptSerializer();
                var str = serializer.Deserialize<string>(raw);
                var dict = serializer.Deserialize<Dictionary<string, object>>(str);
                // A missing "prompt" key, or a null value, gives "".
                if (dict != null && dict.TryGetValue("prompt", out var p))
                    return p?.ToString() ?? "";
                return "";
            }
            catch { return null; }
        }

        /// <summary>若侧边栏输入框为空或仍等于上次注入内容，则写入 text（供应用层表格选区等场景）。</summary>
        public async Task<string> PushAiInputIfIdleAsync(string text, string lastInjected)
        {
            // With no browser or no text, the caller's tracked value is returned unchanged.
            if (_webview?.CoreWebView2 == null || string.IsNullOrEmpty(text))
                return lastInjected;
            try
            {
                // A null result (input unreadable) passes the IsNullOrEmpty test below, so it is
                // treated as idle and overwritten.
                var current = await GetAiInputAsync();
                // For example, if lastInjected is "A1:B2" and the box still shows "A1:B2", the new
                // text replaces it and becomes the new lastInjected; if the box shows "A1:B2 sum
                // this", the user has typed, so the chip is offered instead.
                if (string.IsNullOrEmpty(current) ||
                    string.Equals(current, lastInjected ?? "", StringComparison.Ordinal))
                {
                    // InjectAiPromptAsync only queues the work, so the returned value records what
                    // was sent, not a confirmed write.
                    InjectAiPromptAsync(_webview.CoreWebView2, text, false);
                    return text;
                }
                // 侧边栏用户已编辑过 → 不覆盖，走划词浮标
                ShowPendingSelection(text);
                return lastInjected;
            }
            catch { return lastInjected; }
        }

        /// <summary>应用层表格选区快照暂存：仅显示自研浮标，等用户点「使用」才注入（不强行插入）。</summary>
        public void ShowPendingSelection(string prompt)
        {
            // Empty text, a chip the user disabled, or the setting being off each make this a
            // no-op and keep any earlier pending text.
            if (string.IsNullOrEmpty(prompt)) return;
            if (_suppressPendingFloat) return;
            if (!WebViewHostBase.ReadSelectionFloatEnabled()) return; // 用户在设置中关闭了划词AI浮标
            _pendingPromptText = prompt;
            // For example, a 50-character prompt is shown as its first 40 characters plus "…"; the
            // full text is kept for Use.
            var preview = prompt.Length > 40 ? prompt.Substring(0, 40) + "…" : prompt;
            // The chip appears at the current mouse position on screen.
            _pendingFloat.ShowAt(Cursor.Position, preview);
        }

        /// <summary>
        /// Also serves as the chip's Discard callback, and runs first in OnUsePending and
        /// ClearAiInputIfLastAsync.
        /// </summary>
        public void HidePendingSelection()
        {
            _pendingFloat?.CancelPendingShow();
            _pendingFloat?.Hide();
            _pendingPromptText = null;
        }

        private async void OnUsePending()
        {
            // The text is copied before HidePendingSelection nulls the field.
            var prompt = _pendingPromptText;
            HidePendingSelection();
            // If the text is empty or the browser isn't ready, the chip still closes but nothing
            // is inserted.
            if (string.IsNullOrEmpty(prompt) || _webview?.CoreWebView2 == null) return;
            try
            {
                // Unlike InjectAiPromptAsync, this splices the text into what the user has already
                // typed instead of replacing it.
                await InsertAiPromptAtCursorAsync(_webview.CoreWebView2, prompt);
            }
            catch { }
        }

        /// <summary>划词插入：读输入框选区(如有)，用插入文本替换选区；读不到时直接写入输入框。</summary>
        private async Task InsertAiPromptAtCursorAsync(CoreWebView2 core, string insertText)
        {
            try
            {
                // Backslashes are doubled first so the backslashes added for quotes and line
                // breaks aren't doubled again; the result sits inside single-quoted JavaScript
                // literals below. For example, it's followed by a line break becomes it\'s\n.
                var safeInsert = (insertText ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r");

                // If getInput returns a string prompt, the text replaces the range from
                // selection.start to selection.end, which defaults to the end of the prompt, so
                // with no selection it appends. With prompt "abc", selection {start:1,end:2} and
                // text "X", the result is "aXc". If getInput exists but setInput doesn't, it
                // returns without writing; only when the first block fails does the fallback write
                // the text as the whole prompt.
                string script = @"(function(){try{if(window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.getInput==='function'){var r=window.SyraBexWordAddinAI.getInput();if(r && typeof r.prompt==='string'){var s=r.selection||{start:r.prompt.length,end:r.prompt.length};var before=r.prompt.slice(0,s.start);var after=r.prompt.slice(s.end);var newPrompt=before+'" + safeInsert + @"'+after;if(typeof window.SyraBexWordAddinAI.setInput==='function'){window.SyraBexWordAddinAI.setInput({prompt:newPrompt});}return;}}}catch(e){}try{if(window.SyraBexWordAddinAI && typeof window.SyraBexWordAddinAI.setInput==='function'){window.SyraBexWordAddinAI.setInput({prompt:'" + safeInsert + @"'});}}catch(e){}})();";
                await core.ExecuteScriptAsync(script);
            }
            catch { }
        }

        /// <summary>应用层表格选区已失效时清空侧边栏输入框（仅当未被用户编辑覆盖）。</summary>
        public async Task<string> ClearAiInputIfLastAsync(string lastInjected)
        {
            // The chip is hidden whatever the outcome, since the selection it referred to is gone.
            HidePendingSelection();
            // Returning null tells the caller that nothing injected is being tracked any more.
            if (_webview?.CoreWebView2 == null || string.IsNullOrEmpty(lastInjected))
                return null;
            try
            {
                var current = await GetAiInputAsync();
                // The box is cleared only when it still exactly equals the injected text; an
                // unreadable input (null) keeps lastInjected, as does any user edit.
                if (current != null && string.Equals(current, lastInjected, StringComparison.Ordinal))
                {
                    // Clearing is done by injecting an empty prompt without sending.
                    InjectAiPromptAsync(_webview.CoreWebView2, "", false);
                    return null;
                }
                // 已被用户编辑覆盖 → 不清空，保留原值
                return lastInjected;
            }
            catch { return lastInjected; }
        }

        /// <summary>
        /// One-time setup, in this order: window handle, shared environment, core, DevTools
        /// settings, host object, document-created scripts, event handlers, the initial about:blank
        /// load, and finally the ready signal. Handlers are attached before the first navigation so
        /// they see it too. On failure the error is logged and rethrown wrapped, and _coreReady
        /// stays incomplete.
        /// </summary>
        public async Task SetBridgeAsync(ScriptBridge bridge)
        {
            try
            {
                _bridge = bridge;
                // 确保控件句柄已创建，再初始化 WebView2
                if (!_webview.IsHandleCreated)
                    _webview.CreateControl();

                // The environment comes from WebViewHost.Current, so this browser shares it with
                // other browsers that use the same call.
                var env = await WebViewHost.Current.GetSharedWebView2EnvAsync();
                await _webview.EnsureCoreWebView2Async(env);

                WebViewHostBase.ApplyDevToolsConfig(_webview.CoreWebView2, true);
                // Page scripts reach this object through the WebView2 host-objects API under the
                // name "bridge".
                _webview.CoreWebView2.AddHostObjectToScript("bridge", bridge);

                // 在所有文档创建之前注入：window.open 兜底、iframe 弹窗拦截、追踪身份、reqSource 补丁
                try
                {
                    // These run before each later document's own scripts, because they are
                    // registered before the first Navigate; a failure here is swallowed and setup
                    // continues without them.
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.WindowOpenPatchScript);
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.IframePopupInterceptScript);
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.TrackerInjectScript);
                    await _webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.ReqSourceClientPatchScript);
                }
                catch { }

                // 新窗口请求：外链确认、弹窗 URL 模态打开、思维导图/流程图对话框打开，其余在侧边栏内导航
                _webview.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    // The deferral holds the request open until the using block ends. Setting
                    // Handled in every branch stops WebView2 from opening its own popup window, so
                    // empty or non-absolute URIs are simply dropped.
                    using (e.GetDeferral())
                    {
                        e.Handled = true;
                        var uri = e.Uri;
                        if (string.IsNullOrEmpty(uri) || !Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                            return;

                        // 外部链接：弹出嵌入式确认框
                        if (ExternalNav.IsExternalUrl(uri))
                        {
                            // BeginInvoke runs the confirmation after this handler returns;
                            // without a live form it runs immediately with no owner.
                            var form = this.FindForm();
                            if (form != null && !form.IsDisposed)
                                form.BeginInvoke(new Action(() => ExternalNav.ConfirmExternalNav(uri, form)));
                            else
                                ExternalNav.ConfirmExternalNav(uri, null);
                            return;
                        }

                        // 侧边栏弹出型 URL → 模态弹窗
                        if (WebViewHostBase.IsSidebarPopupUrl(uri))
                        {
                            // The modal is opened through BeginInvoke so it doesn't block inside
                            // the event; with no current host the request is dropped.
                            var host = WebViewHost.Current;
                            if (host != null)
                                this.BeginInvoke(new Action(() =>
                                    host.OpenModalUrl(uri)));
                            return;
                        }
                        // 思维导图/流程图 → 对话框打开
                        if (uri.IndexOf("/mindmap/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            uri.IndexOf("/diagraming/", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Branches are checked in order: external link, sidebar popup, mind
                            // map or diagram, stay-in-sidebar prefixes, then plain navigation in
                            // this same browser.
                            var host = WebViewHost.Current;
                            if (host != null)
                                this.BeginInvoke(new Action(() =>
                                    host.OpenDialogUrl(uri)));
                            return;
                        }
                        // Only applies when prefixes have been assigned; an empty array still
                        // keeps everything in the sidebar.
                        if (StayInSidebarPrefixes != null && !ShouldStayInSidebar(uri))
                        {
                            OpenInExternalBrowser(uri);
                            return;
                        }
                        // Remaining new-window URLs load in the sidebar instead of a new window.
                        _webview.CoreWebView2.Navigate(uri);
                    }
                };

                // 自动处理下载：在浏览器另存为之前拦截
                _webview.CoreWebView2.DownloadStarting += OnDownloadStarting;

                // Called only after the core exists, since the configuration acts on the
                // initialized browser.
                WebViewHost.Current.ConfigureAddinWebView(_webview);

                _webview.CoreWebView2.NavigationStarting += (s, ne) =>
                {
                    try
                    {
                        var uri = ne.Uri ?? "";
                        // The initial about:blank load, and navigations with no URI, skip all
                        // routing.
                        if (string.IsNullOrEmpty(uri) || uri == "about:blank") return;
                        // 外部链接：弹出嵌入式确认框，不做直接跳转。
                        // 仅对用户主动导航（IsUserInitiated == true）弹窗；
                        // 页面 JS 加载背景资源时不应触发弹窗。
                        if (ExternalNav.IsExternalUrl(uri) && ne.IsUserInitiated)
                        {
                            // The navigation is cancelled first, so the page stays put while the
                            // user decides.
                            ne.Cancel = true;
                            var form = this.FindForm();
                            if (form != null && !form.IsDisposed)
                                form.BeginInvoke(new Action(() => ExternalNav.ConfirmExternalNav(uri, form)));
                            else
                                ExternalNav.ConfirmExternalNav(uri, null);
                            return;
                        }
                        // 侧边栏内跳转到非侧边栏页面 → 外部浏览器打开
                        if (StayInSidebarPrefixes != null && !ShouldStayInSidebar(uri))
                        {
                            // Same prefix rule as in NewWindowRequested, but here the in-place
                            // navigation is cancelled.
                            ne.Cancel = true;
                            OpenInExternalBrowser(uri);
                            return;
                        }

                        // 思维导图/流程图/弹窗类页面：由宿主面板打开
                        bool needPanel = false;
                        // 思维导图/流程图：/mindmap/ 或 /diagraming/
                        if (uri.IndexOf("/mindmap/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            uri.IndexOf("/diagraming/", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Mind map and diagram paths are checked before the popup test, so a
                            // URL matching both is flagged by this branch.
                            needPanel = true;
                        }
                        // 侧边栏弹窗 URL 需要宿主面板
                        else if (WebViewHostBase.IsSidebarPopupUrl(uri))
                        {
                            needPanel = true;
                        }

                        // Both kinds of panel URL are cancelled here and opened by the host
                        // instead of inside the sidebar.
                        if (needPanel)
                        {
                            ne.Cancel = true;
                            // Two sessionStorage keys are removed before the hand-off; the
                            // ContinueWith reads t.Result inside a try so a failed script task's
                            // exception is observed rather than left unobserved.
                            try { _webview.CoreWebView2.ExecuteScriptAsync("try{sessionStorage.removeItem('__po_open_target');sessionStorage.removeItem('__po_open_target_t');}catch(e){}").ContinueWith(t => { try { var _ = t.Result; } catch { } }); } catch { }
                            // 侧边栏弹出窗口 URL 走模态弹窗；
                            // 其余走对话框由宿主面板处理
                            if (WebViewHostBase.IsSidebarPopupUrl(uri))
                            {
                                // Sidebar popup URLs open modally, anything else flagged above
                                // opens as a dialog.
                                WebViewHost.Current.OpenModalUrl(uri);
                            }
                            else
                            {
                                WebViewHost.Current.OpenDialogUrl(uri);
                            }
                        }
                    }
                    catch { }
                };

                // 白屏安全网：监听 H5 上报，命中白屏时清缓存后 Reload。
                _webview.CoreWebView2.WebMessageReceived += async (s1, e1) =>
                {
                    // Any message whose raw JSON text contains the marker, in any letter case,
                    // triggers the cache clear and reload; all other messages are ignored.
                    try
                    {
                        var msg = e1.WebMessageAsJson ?? "";
                        if (msg.IndexOf("po:whitescreen", StringComparison.OrdinalIgnoreCase) < 0) return;
                        // Caches are cleared first so the reload fetches fresh content; the reload
                        // is then posted to the control's thread with BeginInvoke.
                        await WebViewHostBase.ClearWebViewCachesAsync(_webview.CoreWebView2);
                        try
                        {
                            _webview.BeginInvoke(new Action(() =>
                            {
                                try { _webview.CoreWebView2.Reload(); } catch { }
                            }));
                        }
                        catch { }
                    }
                    catch { }
                };

                // 导航完成：白屏修复脚本与检测；登录页清空登录信息，其余页面校验登录态；随后消费待注入的 AI 提示词。
                _webview.CoreWebView2.NavigationCompleted += async (s2, e2) =>
                {
                    try
                    {
                        // Runs after every completed navigation, including the initial about:blank
                        // load.
                        var core = _webview.CoreWebView2;
                        var loadedUrl = core.Source?.ToString() ?? "";
                        // Neither call is awaited, so both run alongside the login check and the
                        // prompt handling below.
                        core.ExecuteScriptAsync(WebViewHostBase.WhiteScreenHealScript);
                        WebViewHostBase.HealIfBlankAsync(_webview, core);
                        // 登录页加载完成 → 清空登录信息
                        if (WebViewHostBase.IsLoginUrl(loadedUrl))
                        {
                            // Reaching the login page clears the stored login state and refreshes
                            // the host's login button, if the host is a WebViewHostBase.
                            WebViewHostBase.ClearLoginState();
                            try { ((WebViewHost.Current as WebViewHostBase))?.RefreshLoginButton(); } catch { }
                        }
                        // 仅真实 syrabex.com 页面才做「远端是否已登录」校验
                        else if (!string.IsNullOrEmpty(loadedUrl) && WebViewHostBase.IsSiteUrl(loadedUrl))
                            await WebViewHost.Current.CheckLoginStateAsync(core);

                        // AI 模式下若有待注入提示词，自动注入。
                        // 仅真实页面才消费 PendingAiPrompt（排除 about: 占位页），否则提示词会被提前消费而丢失。
                        var prompt = PendingAiPrompt;
                        // Both values are read into locals before the fields are reset below.
                        var autoSend = AiAutoSend;
                        // For example, a prompt set before setup skips the about:blank completion
                        // (logged as skipped) and is consumed by the first real page.
                        var isRealPage = !string.IsNullOrEmpty(loadedUrl)
                                         && !loadedUrl.StartsWith("about:", StringComparison.OrdinalIgnoreCase);
                        if (isRealPage && !string.IsNullOrEmpty(prompt))
                        {
                            // Clearing before injecting makes each prompt run once; a later
                            // navigation sees null, and AiAutoSend falls back to false.
                            PendingAiPrompt = null;
                            AiAutoSend = false;
                            LogAiInject($"nav-completed consume promptLen={prompt.Length} autoSend={autoSend} url={loadedUrl}");
                            InjectAiPromptAsync(core, prompt, autoSend);
                        }
                        else
                        {
                            // The log records whether a prompt was waiting and whether the page
                            // counted as real.
                            LogAiInject($"nav-completed skip consumePending={(!string.IsNullOrEmpty(prompt))} realPage={isRealPage} url={loadedUrl}");
                        }
                    }
                    catch { }
                };

                // 加载空白页初始化
                _webview.CoreWebView2.Navigate("about:blank");
                // Signalled once the blank page load has been started, not when it finishes.
                _coreReady.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // 把真正的初始化异常写到日志
                try
                {
                    // Overwrites the log on each failure, so only the latest error is kept.
                    var logFile = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "SyraBex", "webview_error.log");
                    System.IO.File.WriteAllText(logFile,
                        DateTime.Now + " | " + ex.GetType() + ": " + ex.Message + "\n" + ex.StackTrace);
                }
                catch { }
                // Rethrown wrapped with the original as InnerException, so the caller of this
                // awaited method sees setup fail.
                throw new InvalidOperationException("WebView2 初始化失败（请确认已安装 Edge/WebView2 运行时）: " + ex.Message, ex);
            }
        }

        /// <summary>导航到指定URL（供刷新复用同一容器）</summary>
        public async void NavigateToUrlAsync(string url)
        {
            // async void, so callers can't await it. Before setup it waits on _coreReady for at
            // most 15 s; for example, if SetBridgeAsync finishes 2 s later it navigates then, and
            // if the core never appears the URL is dropped silently.
            try
            {
                if (_webview?.CoreWebView2 == null)
                {
                    // WebView 核心尚未初始化：等 bridge 初始化完成，最多等 15s
                    await Task.WhenAny(_coreReady.Task, Task.Delay(15000));
                    if (_webview?.CoreWebView2 == null)
                    {
                        return;
                    }
                }
                // Relative or malformed URLs are ignored.
                if (Uri.TryCreate(url, UriKind.Absolute, out var _))
                    _webview.CoreWebView2.Navigate(url);
            }
            catch (Exception)
            {
                // 导航失败静默忽略
            }
        }

        /// <summary>是否应在侧边栏内加载该 URL（否则用外部浏览器打开）</summary>
        private bool ShouldStayInSidebar(string url)
        {
            // Null or empty prefixes keep every URL in the sidebar.
            if (StayInSidebarPrefixes == null || StayInSidebarPrefixes.Length == 0)
                return true;
            foreach (var p in StayInSidebarPrefixes)
            {
                if (!string.IsNullOrEmpty(p) && url.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // No prefix matched, so callers open the URL in the external browser.
            return false;
        }

        /// <summary>用系统默认浏览器打开 http/https 链接</summary>
        private static void OpenInExternalBrowser(string url)
        {
            // Only http and https URLs are opened; other schemes are silently ignored.
            if (Uri.TryCreate(url, UriKind.Absolute, out var target) &&
                (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
            {
                // UseShellExecute lets the shell hand the URL to the default browser.
                Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
            }
        }

        // WebView2 下载事件 — 自动保存到临时目录，完成后让用户选择另存为或插入
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // ResultFilePath is the default path WebView2 proposes, used here only for its
            // extension and file name.
            var resultPath = e.ResultFilePath;
            // 兼容 MimeType：部分环境下 CoreWebView2DownloadStartingEventArgs 无此属性，取不到时仅靠文件名判定
            var mime = "";
            // Read by reflection so it works whether or not the event args expose MimeType; it
            // stays "" if the property is missing or the read fails.
            try { mime = (string)e.GetType().GetProperty("MimeType")?.GetValue(e) ?? ""; } catch { }
            // Raster images are detected by extension only; SVG and Markdown also accept a
            // matching MIME type.
            var isImage = resultPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                          resultPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                          resultPath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
            var isSvg = resultPath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ||
                        mime.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);
            var isMd = resultPath.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ||
                       resultPath.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase) ||
                       mime.Equals("text/markdown", StringComparison.OrdinalIgnoreCase) ||
                       mime.Equals("text/x-markdown", StringComparison.OrdinalIgnoreCase);

            // 不弹浏览器另存为：先下载到临时文件
            e.Handled = true;
            // CreateDirectory does nothing if the folder already exists.
            var tmpDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "Downloads");
            System.IO.Directory.CreateDirectory(tmpDir);
            // Millisecond time stamps keep names distinct for downloads that start in different
            // milliseconds.
            var safeTs = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // SVG 保留 .svg 便于 EmfInserter 转换，其余按原扩展名或默认扩展名
            string tmpExt = isSvg ? ".svg"
                : (isMd ? (resultPath.Contains(".") ? System.IO.Path.GetExtension(resultPath) : ".md")
                    : (isImage ? (resultPath.Contains(".") ? System.IO.Path.GetExtension(resultPath) : ".png")
                        : (resultPath.Contains(".") ? System.IO.Path.GetExtension(resultPath) : ".bin")));
            // For example, a.JPG becomes export_<stamp>.JPG, while an unrecognized report.zip
            // keeps its name as <stamp>_report.zip.
            var safeName = (isImage || isSvg || isMd) ? ("export_" + safeTs + tmpExt) : (safeTs + "_" + (resultPath.Contains(".") ? System.IO.Path.GetFileName(resultPath) : "download" + tmpExt));
            var tmpFile = System.IO.Path.Combine(tmpDir, safeName);
            // Redirecting the path, together with Handled, makes the download go straight to the
            // temp file without the browser's save dialog.
            e.ResultFilePath = tmpFile;

            var download = e.DownloadOperation;
            // The page URL is captured now and later passed to InsertImage with the file.
            var pageUrl = _webview.CoreWebView2?.Source ?? "";

            // Only Completed and Interrupted are acted on; other state changes are ignored.
            download.StateChanged += (s2, e2) =>
            {
                if (download.State == CoreWebView2DownloadState.Completed)
                {
                    // The dialog and the insertion run on the UI thread, because StateChanged
                    // isn't assumed to arrive there.
                    WebViewHostBase.UiInvoke(() =>
                    {
                        try
                        {
                            // If the temp file is gone, nothing is shown.
                            if (!File.Exists(tmpFile)) return;

                            // Returns true after a successful insert and false after logging a
                            // failure; it runs only if the user picks insert in the dialog.
                            Func<bool> InsertIntoHost = () =>
                            {
                                try
                                {
                                    if (isMd)
                                    {
                                        // The Markdown file is read and deleted before insertion,
                                        // so it is gone after an insert.
                                        var mdContent = System.IO.File.ReadAllText(tmpFile);
                                        try { System.IO.File.Delete(tmpFile); } catch { }
                                        _bridge?.InsertMarkdown(mdContent, safeName);
                                    }
                                    else if (isSvg)
                                    {
                                        string emfPath = null;
                                        // The SVG is converted to EMF first; if conversion throws
                                        // or yields no path, the original SVG is inserted instead.
                                        try { emfPath = EmfInserter.ConvertSvgToEmf(tmpFile); } catch { }
                                        if (!string.IsNullOrEmpty(emfPath))
                                        {
                                            try
                                            {
                                                var emfB64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(emfPath));
                                                _bridge?.InsertImage(emfB64, safeName, pageUrl, "", "", "emf", "", false, false, "", "");
                                            }
                                            finally
                                            {
                                                // Both the EMF and the temp SVG are deleted even if
                                                // InsertImage throws.
                                                try { System.IO.File.Delete(emfPath); } catch { }
                                                try { System.IO.File.Delete(tmpFile); } catch { }
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                var originalSvgB64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(tmpFile));
                                                _bridge?.InsertImage(originalSvgB64, safeName, pageUrl, "", "", "svg", "", false, false, "", "");
                                            }
                                            finally { try { System.IO.File.Delete(tmpFile); } catch { } }
                                        }
                                    }
                                    else
                                    {
                                        var imgB64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(tmpFile));
                                        _bridge?.InsertImage(imgB64, safeName, pageUrl, null, "", "", "png", false, false, "", "");
                                        // The temp file is deleted only after InsertImage returns;
                                        // if it throws, the file remains and the failure is
                                        // logged.
                                        System.IO.File.Delete(tmpFile);
                                    }
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "svg_insert_error.log"), DateTime.Now + " | 导出插入宿主失败: " + ex.Message + "\n"); } catch { }
                                    return false;
                                }
                            };

                            // Recognized images, SVG and Markdown get an insert option; the
                            // dialog's callback returns the outcome of whichever action the user
                            // chose.
                            if (isImage || isSvg || isMd)
                            {
                                DownloadResultDialog.ShowDownloadResult(
                                    safeName,
                                    isImage || isSvg,
                                    choice =>
                                    {
                                        if (choice == DownloadResultChoice.SaveAs)
                                        {
                                            return DownloadResultDialog.PromptSaveDownloadedFile(
                                                tmpFile, safeName, null);
                                        }
                                        // Any choice other than SaveAs means insert.
                                        return InsertIntoHost();
                                    },
                                    () => WebViewHost.Current?.ActivateHostWindow(),
                                    isSvg ? DownloadResultDialog.SvgInsertHint : null);
                            }
                            else
                            {
                                // Other files can only be saved elsewhere; any other choice
                                // reports false and the temp file stays.
                                DownloadResultDialog.ShowDownloadResult(
                                    safeName,
                                    false,
                                    choice => choice == DownloadResultChoice.SaveAs
                                        ? DownloadResultDialog.PromptSaveDownloadedFile(
                                            tmpFile, safeName, null)
                                        : false,
                                    null,
                                    null);
                            }
                        }
                        catch (Exception ex)
                        {
                            // 写日志方便排查
                            try { System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "svg_insert_error.log"), DateTime.Now + " | 导出SVG写入宿主失败: " + ex.Message + "\n"); } catch { }
                            // Only errors escaping the dialog flow reach here; they are logged and
                            // shown as a warning.
                            MessageBox.Show("导出图片插入失败：" + ex.Message, "SyraBex",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    });
                }
                else if (download.State == CoreWebView2DownloadState.Interrupted)
                {
                    try
                    {
                        // An interrupted download leaves a partial temp file, which is deleted
                        // here.
                        if (System.IO.File.Exists(tmpFile))
                            System.IO.File.Delete(tmpFile);
                    }
                    catch { }
                }
            };
        }
    }
}
