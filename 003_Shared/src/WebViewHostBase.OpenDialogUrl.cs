/*
 * Opens a URL or an HTML string in a new sizable window that hosts a WebView2 control, and wires
 * that control's behaviour before the first navigation. Setup awaits the shared WebView2
 * environment and picks a bridge object. Mind or flow editor URLs get their own bridge, plus
 * offline-edit hooks when offline editing is enabled. It then injects document-created scripts and
 * subscribes handlers for resource requests, navigation, messages, new windows, downloads and
 * completed loads. If setup throws, the error goes to a temp log, the URL is handed to the system
 * shell and the window closes. A second method switches an existing dialog shell to the offline
 * editor in place.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared.Offline;
using Svg;

namespace SyraBex.Shared
{
    /// <summary>
    /// WebView2 弹窗宿主的共享基类。
    /// </summary>
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
        /// <summary>
        /// Convenience overload that forwards to the full version with no extra host objects.
        /// </summary>
        public void OpenDialogUrl(string url, int width, int height, string title, bool isHtml, string htmlContent, IDialogServices viewServices, IButtonServices buttonServices,
            (string, object)? hostObject)
        {
            OpenDialogUrl(url, width, height, title, isHtml, htmlContent, viewServices, buttonServices, hostObject, null);
        }

        /// <summary>
        /// 在 WebView2 弹窗中打开页面；<paramref name="extraHostObjects"/> 额外注册
        /// <paramref name="hostObject"/> 之外的对象。
        /// </summary>
        public async void OpenDialogUrl(string url, int width, int height, string title, bool isHtml, string htmlContent, IDialogServices viewServices, IButtonServices buttonServices,
            (string, object)? hostObject, IEnumerable<(string, object)> extraHostObjects)
        {
            // The method is async void, so the caller gets control back at the first await and
            // never sees exceptions. The form is shown before WebView2 initialises, and the catch
            // block closes it if initialisation fails.
            var form = new ResizableBorderForm
            {
                Width = width,
                Height = height,
                Text = title,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.Sizable,
            };
            var webview = new Microsoft.Web.WebView2.WinForms.WebView2();
            webview.Height = ResizableBorderForm.VISIBLE_HEIGHT;
            webview.Dock = DockStyle.Fill;
            form.Controls.Add(webview);
            form.Show();

            // AiPrompt and OnNavigated are read once here, so the completion handler uses the
            // values from when the dialog opened, not later changes.
            var aiPrompt = AiPrompt;
            var onNavigated = viewServices?.OnNavigated;

            try
            {
                var env = await GetSharedWebView2EnvAsync();
                await webview.EnsureCoreWebView2Async(env);
                ApplyDevToolsConfig(webview.CoreWebView2, true);
                ConfigureAddinWebView(webview);
                // By default the dialog shares the host-wide Bridge; editor URLs replace it below
                // with a bridge bound to this one window.
                var dialogBridge = Bridge;
                // 导图/流程图编辑器：按 WebView 窗口使用独立的 Bridge
                if (IsMindOrFlowEditorUrl(url))
                {
                    dialogBridge = CreateBridgeForWebView();
                    dialogBridge.MindOrFlowEditorMustHaveDefinition = true;
                    if (OfflineEditorAssets.IsOfflineEditingEnabled())
                    {
                        // The same delegate is given to the bridge and to AttachLocalEditBridge,
                        // so both entry points start the same cloud-to-local conversion for this
                        // form, view and URL.
                        Action<string, string, string> onCloudEdit = delegate(string chartId, string chartTitle, string kind)
                        {
                            OfflineEditorHost.BeginCloudToLocal(form, webview.CoreWebView2, url, chartId, chartTitle, kind, null, CreateSwitchActiveDialogToOffline());
                        };
                        dialogBridge.LocalEditHandler = onCloudEdit;
                        AttachLocalEditBridge(webview.CoreWebView2, onCloudEdit);
                    }
                }
                // Registered under the script name "bridge" before any navigation, so the first
                // document can already reach it.
                webview.CoreWebView2.AddHostObjectToScript("bridge", dialogBridge);
                // Each injected script has its own try, so one failed registration does not stop
                // the others; registered scripts run on every new document in this view.
                try
                {
                    await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WindowOpenPatchScript);
                }
                catch {}
                try
                {
                    await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(TrackerInjectScript);
                }
                catch {}
                try
                {
                    await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(MermaidCssInjectScript);
                }
                catch {}
                try
                {
                    await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Thumb200PatchScript);
                }
                catch {}
                try
                {
                    await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ReqSourceClientPatchScript);
                }
                catch {}
                // The local-edit menu script uses the same condition as the local-edit handler
                // above, so the menu is only injected when a handler exists.
                if (IsMindOrFlowEditorUrl(url) && OfflineEditorAssets.IsOfflineEditingEnabled())
                {
                    try
                    {
                        await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(LocalEditMenuScript);
                    }
                    catch {}
                }
                try
                {
                    // The filter limits WebResourceRequested to one image host; the handler below
                    // only rewrites template thumbnails from it.
                    webview.CoreWebView2.AddWebResourceRequestedFilter("https://po-img.syrabex.com/*", CoreWebView2WebResourceContext.All);
                    webview.CoreWebView2.WebResourceRequested += delegate(object wv2, CoreWebView2WebResourceRequestedEventArgs e2)
                    {
                        try
                        {
                            var u = e2.Request.Uri;
                            // Requests that are not template chart images return without a
                            // response, so they load normally; template images without "/thumb/"
                            // are logged but not redirected.
                            if (u.IndexOf("/chart_image/template/", StringComparison.OrdinalIgnoreCase) < 0) return;
                            WebViewDialog.LogThumb("req: " + u);
                            if (u.IndexOf("/thumb/", StringComparison.OrdinalIgnoreCase) < 0) return;
                            // Example: ".../chart_image/template/a/thumb/b.png" becomes
                            // ".../chart_image/template/a/thumb200/b.png". Replace changes every
                            // "/thumb/" in the URL, and a 302 with that Location header is
                            // returned.
                            var newUrl = u.Replace("/thumb/", "/thumb200/");
                            WebViewDialog.LogThumb("redirect: " + newUrl);
                            // 模板缩略图重定向到 thumb200 尺寸
                            e2.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(null, 302, "Found", "Location: " + newUrl);
                        }
                        catch {}
                    };
                }
                catch {}
                // Checks run in order: user-initiated external links first, then personal-files
                // pages, then the /mermaid hide. The first two cancel the navigation and return
                // early.
                webview.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    try
                    {
                        // 用户发起的外部导航交系统浏览器
                        if (ExternalNav.IsExternalUrl(e.Uri) && e.IsUserInitiated)
                        {
                            // Only user-initiated external navigations are cancelled;
                            // script-driven external navigations continue inside the dialog. Two
                            // sessionStorage keys are cleared before the user is asked to confirm
                            // opening the link outside.
                            e.Cancel = true;
                            try { webview.CoreWebView2.ExecuteScriptAsync("try{sessionStorage.removeItem('__po_open_target');sessionStorage.removeItem('__po_open_target_t');}catch(e){}"); }
                            catch {}
                            ExternalNav.ConfirmExternalNav(e.Uri, webview.FindForm());
                            return;
                        }
                        try
                        {
                            // Logging only; it does not change the navigation.
                            if (e.Uri.IndexOf("syrabex.com", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                LogTplNav("NAV " + e.Uri);
                            }
                        }
                        catch {}
                        // Personal-files pages never load here. The chart id is taken from the
                        // URL, and OpenWorkbenchMyFiles runs through BeginInvoke, which queues it
                        // on the UI thread after the handler returns.
                        if (IsPersonalFilesPageUrl(e.Uri))
                        {
                            e.Cancel = true;
                            try { webview.CoreWebView2.ExecuteScriptAsync("try{sessionStorage.removeItem('__po_open_target');sessionStorage.removeItem('__po_open_target_t');}catch(e){}"); }
                            catch {}
                            try { webview.BeginInvoke((Action)delegate { try { OpenWorkbenchMyFiles(PersonalFilesChartId(e.Uri)); } catch {} }); }
                            catch {}
                            return;
                        }
                    }
                    catch {}
                    // 跳转到 /mermaid 页面时先隐藏 WebView，加载完成后再显示
                    try
                    {
                        if (e.Uri.IndexOf("/mermaid", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The view is shown again in NavigationCompleted, either right away on
                            // a failed load or after the container style script on a successful
                            // /mermaid load.
                            webview.Visible = false;
                        }
                    }
                    catch {}
                };
                // Any message whose JSON contains "po:whitescreen" clears the view's caches and
                // then reloads the page on the UI thread; other messages are ignored.
                webview.CoreWebView2.WebMessageReceived += async delegate(object s6, CoreWebView2WebMessageReceivedEventArgs e6)
                {
                    try
                    {
                        var msg = e6.WebMessageAsJson ?? "";
                        if (msg.IndexOf("po:whitescreen", StringComparison.OrdinalIgnoreCase) < 0) return;
                        await ClearWebViewCachesAsync(webview.CoreWebView2);
                        try { webview.BeginInvoke((Action)delegate { try { webview.CoreWebView2.Reload(); } catch {} }); }
                        catch {}
                    }
                    catch {}
                };
                // 新窗口请求一律在当前弹窗内导航
                webview.CoreWebView2.NewWindowRequested += delegate(object s3, CoreWebView2NewWindowRequestedEventArgs e3)
                {
                    // The deferral is held while the handler runs. Handled = true stops WebView2
                    // from opening its own popup window, and targets that are not well-formed
                    // absolute URIs are dropped without navigating.
                    using (e3.GetDeferral())
                    {
                        e3.Handled = true;
                        var u = e3.Uri;
                        if (!string.IsNullOrEmpty(u) && Uri.IsWellFormedUriString(u, UriKind.Absolute))
                        {
                            webview.CoreWebView2.Navigate(u);
                        }
                    }
                };
                // Downloads go to the host's shared OnDownloadStarting handler.
                webview.CoreWebView2.DownloadStarting += OnDownloadStarting;
                // 检测登录状态（页面加载完成后异步执行，不阻塞页面）
                var aiPromptDone = false;
                webview.CoreWebView2.NavigationCompleted += async delegate(object s5, CoreWebView2NavigationCompletedEventArgs e5)
                {
                    // A failed load makes the view visible again, since NavigationStarting may
                    // have hidden it for /mermaid, and skips all later steps.
                    if (!e5.IsSuccess)
                    {
                        try { if (!webview.Visible) webview.BeginInvoke((Action)delegate { try { webview.Visible = true; } catch {} }); }
                        catch {}
                        return;
                    }
                    var core = webview?.CoreWebView2;
                    if (core == null) return;
                    try
                    {
                        var cur = (core.Source ?? "").ToString();
                        // Neither the heal script nor HealIfBlankAsync is awaited, so the login
                        // and layout steps below do not wait for them.
                        core.ExecuteScriptAsync(WhiteScreenHealScript);
                        // 页面加载后若整页为空白，尝试补救
                        HealIfBlankAsync(webview, core);
                        // A login URL clears the stored login state; any other site URL triggers a
                        // login check that is started but not awaited.
                        if (IsLoginUrl(cur))
                        {
                            // 跳转到登录页说明已掉线：清掉缓存的登录状态，并把菜单按钮切回"登录"
                            ClearLoginState();
                            RefreshLoginButton();
                        }
                        else if (IsSiteUrl(cur))
                        {
                            CheckLoginStateAsync(core);
                        }
                        // 调整 /mermaid 页面容器高度和 margin 以充分利用弹窗空间
                        if (cur.IndexOf("/mermaid", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            try
                            {
                                // The script applies the container style at once and then every
                                // 500 ms until it is cleared at 5 s, so about ten more passes also
                                // cover a container that renders late.
                                await core.ExecuteScriptAsync(
                                    "\r\n(function () {\r\n" +
                                    "    function apply() {\r\n" +
                                    "        var c = document.querySelector('.container');\r\n" +
                                    "        if (c) {\r\n" +
                                    "            c.style.setProperty('height', 'calc(100vh - 0px)', 'important');\r\n" +
                                    "            c.style.setProperty('margin', '0 0px', 'important');\r\n" +
                                    "        }\r\n" +
                                    "    }\r\n" +
                                    "    apply();\r\n" +
                                    "    var id = setInterval(apply, 500);\r\n" +
                                    "    setTimeout(function() { clearInterval(id); }, 5000);\r\n" +
                                    "})();");
                            }
                            catch {}
                            // 样式调整后再显示 WebView
                            try
                            {
                                if (!webview.Visible)
                                {
                                    webview.BeginInvoke((Action)delegate { try { webview.Visible = true; } catch {} });
                                }
                            }
                            catch {}
                        }
                        // The flag is set before the await, so a second completed load during
                        // injection does not inject again. The prompt is sent only once per
                        // dialog.
                        if (!aiPromptDone && !string.IsNullOrEmpty(aiPrompt))
                        {
                            aiPromptDone = true;
                            try
                            {
                                await TemplateLibrary.TemplateLibraryBridge.InjectAiPromptAsync(core, aiPrompt, autoSend: true);
                            }
                            catch {}
                        }
                        // The callback receives every successfully loaded URL except those
                        // containing "/login".
                        if (onNavigated != null && cur.IndexOf("/login", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            onNavigated(cur);
                        }
                    }
                    catch {}
                };
                if (isHtml)
                {
                    // 工具页：注册宿主对象（含 extraHostObjects）后 NavigateToString
                    try
                    {
                        // Host objects are registered only on the HTML path, and entries with a
                        // null object or an empty name are skipped. All registrations share one
                        // try, so an exception stops the entries that come after it.
                        if (hostObject.HasValue && hostObject.Value.Item2 != null && !string.IsNullOrEmpty(hostObject.Value.Item1))
                        {
                            WebMessageRpc.RegisterHostObject(webview.CoreWebView2, hostObject.Value.Item1, hostObject.Value.Item2);
                        }
                        if (extraHostObjects != null)
                        {
                            foreach (var extra in extraHostObjects)
                            {
                                if (extra.Item2 != null && !string.IsNullOrEmpty(extra.Item1))
                                {
                                    WebMessageRpc.RegisterHostObject(webview.CoreWebView2, extra.Item1, extra.Item2);
                                }
                            }
                        }
                    }
                    catch {}
                    // 工具页：禁用 WebView2 的缩放
                    try { webview.CoreWebView2.Settings.IsZoomControlEnabled = false; } catch {}
                    // The HTML path loads htmlContent; on this path url is only used for the
                    // editor check and for the browser fallback.
                    webview.CoreWebView2.NavigateToString(htmlContent);
                }
                else
                {
                    // 非工具页：允许缩放
                    try { webview.CoreWebView2.Settings.IsZoomControlEnabled = true; } catch {}
                    webview.CoreWebView2.Navigate(url);
                }
            }
            catch (Exception ex)
            {
                // WebView2 初始化失败：降级到浏览器打开
                try
                {
                    // The failure, with a timestamp and the full exception text, is appended to a
                    // log file in the user's temp folder.
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wps_import_debug.log"),
                        string.Format("[{0:HH:mm:ss.fff}] OpenDialogUrl 初始化失败回退浏览器: {1}\n", DateTime.Now, ex));
                }
                catch {}
                // The URL is handed to the shell's default handler; any failure there is ignored
                // and the form still closes.
                try { System.Diagnostics.Process.Start(url); }
                catch {}
                form.Close();
            }
        }

        /// <summary>
        /// 在已有弹窗容器内就地切换到离线编辑器。
        /// </summary>
        private async Task SwitchShellToOfflineEditorAsync(DialogShell shell, OfflineEditorHost.Container container, string mappedRoot, string localFile, bool asNewDocument)
        {
            // Reuses the shell's existing WebView with the shared environment. A missing
            // CoreWebView2 or any exception is logged and not rethrown, so the caller cannot tell
            // whether the switch succeeded.
            try
            {
                var env = await GetSharedWebView2EnvAsync();
                await shell.WebView.EnsureCoreWebView2Async(env);
                var core = shell.WebView.CoreWebView2;
                if (core == null)
                {
                    OfflineLog.Write("就地转本地编辑：CoreWebView2 未就绪");
                    return;
                }
                // Loads the offline editor for localFile into the given container; asNewDocument
                // is passed through unchanged.
                await OfflineEditorHost.PrepareOfflineCore(container, mappedRoot, shell.WebView, core, localFile, null, asNewDocument, null);
                OfflineLog.Write("就地转本地编辑：容器内切换到离线编辑器 " + localFile);
            }
            catch (Exception ex)
            {
                OfflineLog.Write("就地转本地编辑：初始化失败 " + ex?.ToString());
            }
        }
    }
}
