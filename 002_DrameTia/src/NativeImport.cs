/*
 * Imports a local file into the web service and opens the resulting chart in the editor. RunAsync
 * first shows a small loading window on the screen under the cursor. It then reads the site
 * cookies through a throwaway WebView2 control on the host's shared environment and sends the file
 * down one of three import routes chosen by extension. A result with a chart id becomes an editor
 * URL opened through the host, error "815" shows the quota hint, and anything else shows a message
 * box. The loading window and the token source are released in finally on every path that reaches
 * the try block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;

namespace SyraBex.AddinClient
{
    /// 文件导入:在点击屏上弹一个 UI 加载框(在 UI 线程创建/显示/关闭),
    /// 读 WebView2 session cookies 后带 Cookie 调导入 API;结果若带 ChartId 就开编辑器,否则弹错误。
    static class NativeImport
    {
        // 30s 超时
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Returns silently on a null host or empty path. It creates and shows a Form directly, so
        /// it runs its UI work on the calling thread, which is expected to be the UI thread.
        /// </summary>
        internal static async Task RunAsync(ClientHost host, string filePath)
        {
            if (host == null || string.IsNullOrEmpty(filePath)) return;
            if (!File.Exists(filePath)) { MessageBox.Show("找不到文件：" + filePath, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // 先在点击屏(鼠标所在屏)上弹一个 UI 加载框
            Screen clickScreen = Screen.FromPoint(Cursor.Position);
            Form loading = BuildLoadingForm(clickScreen);
            // Refresh and DoEvents paint the window before the first await, so it is visible while
            // the WebView2 environment is created.
            try { loading.Show(); loading.Refresh(); Application.DoEvents(); } catch { /* 加载框显示失败不影响主流程 */ }

            // The countdown starts here, so time spent getting the environment and cookies also
            // uses up the 30 s budget. Those two calls do not receive the token, though;
            // cancellation can only surface from the import calls that take cts.Token.
            var cts = new System.Threading.CancellationTokenSource(Timeout);
            try
            {
                // 用共享 WebView2 环境读 session cookies,再带 Cookie 调导入 API
                var env = await host.GetSharedWebView2EnvAsync();
                var auth = await TryReadAuthAsync(host, env);
                // TryReadAuthAsync has already opened the login or diagrams page when it fails;
                // returning here still runs finally, so the loading window closes.
                if (!auth.ok) return;
                string cookieHeader = auth.cookieHeader, csrfToken = auth.csrfToken;
                // 当前是否处于团队空间
                string source = "root", teamId = "", treeCateType = "";
                // Both branches leave source as "root"; only teamId and treeCateType change, and a
                // non-empty treeCateType later switches the editor prefix.
                if (WebViewHostBase.IsTeamSpace(out var tid, out var tcate))
                {
                    teamId = tid ?? "";
                    treeCateType = tcate ?? "";
                    source = "root";
                }

                // For example "D:\docs\Plan.VSDX" gives "vsdx"; a file without an extension gives
                // "" and falls through to the generic import.
                string ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
                ImportResult result;
                // "vsd" is tested before the VisioExts lookup, so it always takes the direct Visio
                // import even if that set also lists it.
                if (ext == "vsd")
                {
                    result = await ImportFileHelper.ImportVisioAsync(filePath, ext, Path.GetFileNameWithoutExtension(filePath),
                        cookieHeader, csrfToken, source, teamId, treeCateType, cts.Token);
                }
                else if (ImportFileHelper.VisioExts.Contains(ext))
                {
                    // 其它 Visio 格式:先解析为 JSON,再走 ImportDef
                    string json = await VisioSdkRunner.ParseVsdxAsync(filePath, env, cookieHeader, csrfToken, cts.Token);
                    // The parsed JSON is sent in place of the file, with the file name minus its
                    // extension as the name argument.
                    result = await ImportFileHelper.ImportDefAsync(json, Path.GetFileNameWithoutExtension(filePath),
                        cookieHeader, csrfToken, source, teamId, treeCateType, cts.Token);
                }
                else
                {
                    // 其它格式:导入 API
                    result = await ImportFileHelper.ImportAsync(filePath, cookieHeader, csrfToken,
                        source, teamId, treeCateType, cts.Token);
                }

                // 有 ChartId 就开编辑器,否则弹错误
                if (result.Success && !string.IsNullOrEmpty(result.ChartId))
                {
                    // 编辑器地址由 Category + ChartId 拼
                    string url = Config.SiteBaseUrl + WebViewHostBase.EditorPrefixPublic(result.Category ?? "flow", !string.IsNullOrEmpty(treeCateType)) + result.ChartId;
                    // Tracking failures are swallowed so they cannot stop the editor from opening.
                    try
                    {
                        AnalyticsTracker.TrackFileNewCreate(WebViewHostBase.FileIdOfEditorUrl(url), WebViewHostBase.EditorTypeOfUrl(url), "导入文件");
                        AnalyticsTracker.NoteUiSource("导入文件");
                    }
                    catch { /* 统计异常不影响打开编辑器 */ }
                    host.OpenDialogUrl(url);
                }
                else if (result.Error == "815")
                {
                    // 配额超限
                    WebViewHostBase.ShowFileQuotaHintPublic("导入文件", null, null);
                }
                else
                {
                    // A non-empty server error text is shown verbatim; otherwise a generic retry
                    // prompt appears.
                    MessageBox.Show(string.IsNullOrEmpty(result.Error) ? "导入失败，请重试" : result.Error,
                        "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (OperationCanceledException)
            {
                // This handler precedes the general Exception handler, so a cancellation from the
                // 30 s token gets its own timeout message instead of the generic one.
                MessageBox.Show("导入超时（30s），请重试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入异常: " + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Close errors are ignored so the token source is still disposed.
                try { loading.Close(); loading.Dispose(); } catch { }
                cts.Dispose();
            }
        }

        // 读 WebView2 session cookies:无 cookie 开登录页,无 token 开文件页
        static async Task<(bool ok, string cookieHeader, string csrfToken)> TryReadAuthAsync(ClientHost host, CoreWebView2Environment env)
        {
            // The control is created only to reach the CookieManager of env and is disposed when
            // the method returns. For cookies token=abc and lang=zh it returns (true, "token=abc;
            // lang=zh", "abc").
            using (var cookieView = new WebView2())
            {
                await cookieView.EnsureCoreWebView2Async(env);
                var cookies = await cookieView.CoreWebView2.CookieManager.GetCookiesAsync(Config.SiteBaseUrl + "/");
                // No cookies at all sends the user to the login page; a cookie set without a
                // "token" entry sends them to the diagrams page instead.
                if (cookies == null || cookies.Count == 0) { host.OpenDialogUrl(Config.LoginUrl); return (false, null, null); }
                string token = cookies.FirstOrDefault(c => c.Name == "token")?.Value;
                if (string.IsNullOrEmpty(token)) { host.OpenDialogUrl(Config.DiagramsUrl); return (false, null, null); }
                // Every cookie for the site root is joined into the header, and the token cookie's
                // value doubles as the CSRF token.
                return (true, string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value)), token);
            }
        }

        // 轻量 UI 加载框:无边框白底小窗,居中于点击屏上的工作区。
        static Form BuildLoadingForm(Screen clickScreen)
        {
            // Sizes are scaled by the target screen's DPI factor; AutoScaleMode.None keeps
            // WinForms from scaling them a second time.
            float dpi = DpiScale.OfScreen(clickScreen);
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                BackColor = System.Drawing.Color.White,
                ControlBox = false,
                AutoScaleMode = AutoScaleMode.None,
                Icon = SyraBex.Shared.PopupLogoIcon.Icon,
            };
            form.Location = clickScreen.WorkingArea.Location;
            form.ClientSize = new System.Drawing.Size(DpiScale.Px(300, dpi), DpiScale.Px(120, dpi));
            // Centres on the work area: with X=1920, width 1920 and a form 450 px wide, the left
            // edge is 1920 + (1920 - 450) / 2 = 2655. Form.Width equals the client width because
            // the form has no border.
            form.Location = new System.Drawing.Point(
                clickScreen.WorkingArea.X + (clickScreen.WorkingArea.Width - form.Width) / 2,
                clickScreen.WorkingArea.Y + (clickScreen.WorkingArea.Height - form.Height) / 2);
            form.Controls.Add(new Label
            {
                Text = "正在导入文件…",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 12f),
            });
            // The bar is added after the Fill label, so it docks first along the bottom and the
            // label fills the space left above it.
            form.Controls.Add(new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Dock = DockStyle.Bottom,
                Height = DpiScale.Px(18, dpi),
            });
            return form;
        }
    }
}
