/*
 * Builds a modal WebView2 dialog and a task-pane variant. It sizes and centres the window, sets up
 * the shared WebView2 environment, and registers the bridge object and startup scripts before the
 * first navigation. Sidebar helpers make square hover buttons, draw icons centred on transparent
 * canvases, stack the bottom buttons upward from the bar height, and let empty sidebar space drag
 * the window. Account switching is a three-state machine driven by navigation events: logout
 * endpoint, cookie clearing and login page, then return to the site.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
        private async void LoadWebAndShowAsync(ModalWebViewForm form, WebView2 webview, int sideW, string url)
        {
            // Uses the working area of the screen under the cursor. For example, a 1920×1040 area
            // gives a 1440×780 page area, and the client width also gets room for the sidebar.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            int w = (int)(wa.Width * 0.75), h = (int)(wa.Height * 0.75);
            EnsureClientSize(form, w + sideW, h);
            // Centres the window using its outer size, measured after the client size is set. With
            // a 1488-wide window on a 1920 area, X becomes wa.X + 216.
            form.Location = new Point(wa.X + (wa.Width - form.Width) / 2, wa.Y + (wa.Height - form.Height) / 2);

            try
            {
                // Initialization uses the shared environment, so dialogs share one environment
                // object.
                var env = await GetSharedWebView2EnvAsync();
                await webview.EnsureCoreWebView2Async(env);
            }
            catch (Exception)
            {
                // If WebView2 cannot start, the URL is handed to Process.Start and the empty
                // dialog closes. A failure there is ignored as well.
                try { System.Diagnostics.Process.Start(url); } catch { }
                form.Close();
                return;
            }

            if (webview.CoreWebView2 != null)
            {
                ApplyDevToolsConfig(webview.CoreWebView2, true);
                ConfigureAddinWebView(webview);
                // The bridge and the document-created scripts are registered before Navigate. Page
                // code can reach them from the very first document, and the scripts run in the
                // order they were added. Each script is wrapped on its own, so one failed
                // injection does not skip the rest.
                webview.CoreWebView2.AddHostObjectToScript("bridge", this.Bridge);
                // 2026-04-21：启动即确保 window.open 被 patch，先插脚本后导航，不依赖 NavigationCompleted。
                try { await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WindowOpenPatchScript); } catch { }
                // 2026-04-26：客户端埋点脚本（在 window.open patch 之后挂）。
                try { await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(TrackerInjectScript); } catch { }
                // 2026-04-27：思维导图 SVG label 样式脚本。
                try { await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(MermaidCssInjectScript); } catch { }
                // 2026-04-28：请求源客户端补丁脚本。
                try { await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ReqSourceClientPatchScript); } catch { }
                // The lambdas capture this form and WebView, so popups and downloads are handled
                // in the context of this dialog.
                webview.CoreWebView2.NewWindowRequested += (_, e) => this.OnDialogNewWindowRequested(form, webview, e);
                webview.CoreWebView2.DownloadStarting += (s2, e2) => this.OnDialogDownloadStarting(form, webview, e2);
                webview.CoreWebView2.NavigationCompleted += (s2, e2) =>
                {
                    // 导航成功、仍在站点域名内且已离开登录页时，刷新登录状态。
                    if (!e2.IsSuccess) return;
                    var cw = webview?.CoreWebView2; if (cw == null) return;
                    try
                    {
                        // The "/login" test is a plain substring match. A path like "/loginhelp"
                        // is treated as a login page too, so no state refresh happens there.
                        var src = cw.Source?.ToString() ?? "";
                        // The state check is started without being awaited, so the event handler
                        // returns at once.
                        if (IsSiteUrl(src)
                            && src.IndexOf("/login", StringComparison.OrdinalIgnoreCase) < 0)
                            _ = this.CheckLoginStateAsync(cw);
                    }
                    catch { }
                };
                // Navigation comes last, after every handler and script is in place for the first
                // page.
                webview.CoreWebView2.Navigate(url);
            }
        }

        // ---- CustomTaskPane 模式 ----

        /// <summary>设置桥接对象后，把 TaskPaneHost 内的 WebView2 导航到 host.PendingUrl。</summary>
        private async void BuildAndNavigateTaskPaneAsync(Microsoft.Office.Tools.CustomTaskPane pane, TaskPaneUI.TaskPaneHost host)
        {
            try
            {
                // The pane is made visible first. The bridge is then awaited before navigation, so
                // the page finds it when it loads. If any step throws, the pane is hidden again.
                pane.Visible = true;
                await host.SetBridgeAsync(Bridge);
                // The navigation call is not awaited, so later failures inside it do not reach
                // this catch.
                host.NavigateToUrlAsync(host.PendingUrl);
            }
            catch { try { pane.Visible = false; } catch { } }
        }

        #region ===== 模态窗体侧边栏 =====

        /// <summary>侧边栏左侧分隔线。</summary>
        private static void PaintSideBarBorder(Panel bar, PaintEventArgs e)
        {
            // This is the same grey the buttons use as their hover background.
            using (Pen borderPen = new Pen(Color.FromArgb(225, 223, 221)))
            {
                // The line runs from the top to Height - 1, so it stays within the panel's
                // drawable rows.
                e.Graphics.DrawLine(borderPen, 0, 0, 0, bar.Height - 1);
            }
        }

        /// <summary>侧边栏文字按钮；danger 为 true 时悬停显示红底白字。</summary>
        private static Label CreateSideTextButton(int sideW, string text, int y, Action click, bool danger = false)
        {
            // Each button is a sideW square at x = 0, so callers stack buttons by giving y in
            // steps of sideW.
            Label lbl = new Label
            {
                Text = text,
                Size = new Size(sideW, sideW),
                Location = new Point(0, y),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 10.5f),
                ForeColor = Color.FromArgb(85, 85, 85),
                Cursor = Cursors.Hand
            };
            lbl.MouseEnter += (s, e) =>
            {
                // Danger buttons switch to a red background with white text, and MouseLeave
                // restores the grey text colour.
                lbl.BackColor = danger ? Color.FromArgb(232, 17, 35) : Color.FromArgb(225, 223, 221);
                if (danger) lbl.ForeColor = Color.White;
            };
            lbl.MouseLeave += (s, e) =>
            {
                lbl.BackColor = Color.Transparent;
                if (danger) lbl.ForeColor = Color.FromArgb(85, 85, 85);
            };
            lbl.MouseClick += (s, e) => click();
            return lbl;
        }

        /// <summary>
        /// 在 sideW×sideW 的透明画布中央绘制 content 大小的图标。
        /// "settings" 使用 GDI+ 绘制的齿轮，其余取嵌入资源 Icons/{key}.png；失败返回 null。
        /// </summary>
        private static Bitmap RenderSideIcon(int sideW, string key, int content)
        {
            try
            {
                if (string.Equals(key, "settings", StringComparison.OrdinalIgnoreCase))
                {
                    // The gear is drawn in code rather than loaded from resources.
                    Bitmap gearCanvas = new Bitmap(sideW, sideW);
                    using (Graphics g = Graphics.FromImage(gearCanvas))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.Clear(Color.Transparent);
                        // The offset centres the icon. With sideW 44 and content 28, the offset is
                        // 8 on both axes.
                        int offset = (sideW - content) / 2;
                        using (Bitmap gear = DrawSettingsGear(content))
                        {
                            g.DrawImage(gear, new Rectangle(offset, offset, content, content));
                        }
                    }
                    return gearCanvas;
                }

                // The resource name is built from the key, for example
                // "SyraBex.Shared.Icons.about.png" for "about". An unknown key gives a null stream
                // and a null result.
                using (Stream stream = typeof(ScriptBridge).Assembly.GetManifestResourceStream("SyraBex.Shared.Icons." + key + ".png"))
                {
                    if (stream == null) return null;
                    // The source bitmap is disposed once drawn, and the returned canvas belongs to
                    // the caller.
                    using (Bitmap source = new Bitmap(stream))
                    {
                        Bitmap canvas = new Bitmap(sideW, sideW);
                        using (Graphics g = Graphics.FromImage(canvas))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.Clear(Color.Transparent);
                            int offset = (sideW - content) / 2;
                            g.DrawImage(source, new Rectangle(offset, offset, content, content));
                        }
                        return canvas;
                    }
                }
            }
            catch
            {
                // Any GDI+ or resource error yields null, and the caller then leaves the button
                // without an image.
                return null;
            }
        }

        /// <summary>侧边栏图标按钮（带悬停底色与提示）。</summary>
        private static PictureBox CreateSideIconButton(int sideW, string key, int y, Action click, string tip)
        {
            PictureBox pb = new PictureBox
            {
                Size = new Size(sideW, sideW),
                Location = new Point(0, y),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                SizeMode = PictureBoxSizeMode.CenterImage
            };
            // Content size is sideW minus sideW*16/44 in integer math. That gives 28 for sideW 44,
            // and 48 - 17 = 31 for sideW 48.
            Bitmap icon = RenderSideIcon(sideW, key, sideW - sideW * 16 / 44);
            if (icon != null) pb.Image = icon;
            pb.MouseEnter += (s, e) => pb.BackColor = Color.FromArgb(225, 223, 221);
            pb.MouseLeave += (s, e) => pb.BackColor = Color.Transparent;
            pb.Click += (s, e) => click();
            // Each icon button gets its own ToolTip instance.
            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(pb, tip);
            return pb;
        }

        /// <summary>关闭窗体；编辑器页面且需要确认时改为弹出关闭确认。</summary>
        private static void CloseDialogWithConfirm(Form form, WebView2 webview, bool editorCloseConfirm)
        {
            try
            {
                // The source is read inside the try block. Any exception falls through to a plain
                // Close.
                string src = webview?.CoreWebView2?.Source?.ToString() ?? "";
                // When confirmation applies, the confirmation path takes over closing and this
                // method does not close the form.
                if (editorCloseConfirm && (IsNativeEditorUrl(src) || IsTmpEditorUrl(src)))
                {
                    ShowEditorCloseConfirm(form, src);
                    return;
                }
            }
            catch { }
            form.Close();
        }

        /// <summary>刷新窗体内的网页。</summary>
        private static void ReloadDialogPage(WebView2 webview)
        {
            // The null-conditionals make this a no-op before the WebView is initialized.
            try { webview?.CoreWebView2?.Reload(); } catch { }
        }

        /// <summary>按侧边栏高度自下而上摆放设置/关于/头像/VIP 按钮，并同步最大化按钮的图标。</summary>
        private static void PositionSideBottomNav(Panel bar, int sideW, Form form,
            PictureBox settingsBtn, PictureBox aboutBtn, PictureBox avatar, int avatarSize,
            PictureBox vipBtn, Label maxBtn)
        {
            // An 8px bottom margin is kept, and buttons stack upward one sideW each. For bar
            // height 600 and sideW 44: settings at 548, about at 504, avatar slot at 460, VIP at
            // 416. A 32px avatar is inset 6, giving (6, 466).
            int bottom = bar.Height - 8;
            settingsBtn.Location = new Point(settingsBtn.Left, bottom - sideW);
            aboutBtn.Location = new Point(aboutBtn.Left, bottom - sideW * 2);
            avatar.Location = new Point((sideW - avatarSize) / 2, bottom - sideW * 3 + (sideW - avatarSize) / 2);
            vipBtn.Location = new Point(vipBtn.Left, bottom - sideW * 4);
            // The glyph reflects the current window state, so callers re-run this after maximizing
            // or restoring.
            maxBtn.Text = form.WindowState == FormWindowState.Maximized ? "❐" : "□";
        }

        /// <summary>左键按下且不在按钮区域时，按标题栏方式拖动窗体。</summary>
        private static void BeginDialogDrag(Form form, Control[] dragHitAreas, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // e.Location is in the clicked control's coordinates, while Bounds is in its parent's.
            // The test therefore matches only when the hit areas are children of the control
            // raising the event.
            foreach (Control c in dragHitAreas)
            {
                if (c != null && c.Bounds.Contains(e.Location)) return;
            }
            // Mouse capture is released, and a non-client left-button press on the caption
            // (hit-test 2) is simulated. Windows then runs its own window-move loop.
            ReleaseCapture();
            SendMessage(form.Handle, WM_NCLBUTTONDOWN, 2, 0); // HTCAPTION
        }

        #endregion

        #region ===== 窗体内切换账号 =====

        /// <summary>
        /// 在窗体内先访问退出登录接口，随后清除站点 Cookie 并跳转登录页；
        /// 登录页出现后移除遮罩，重新登录回到站点后刷新登录状态与功能区并关闭窗体。
        /// </summary>
        private async void SwitchAccountInDialogAsync(ModalWebViewForm form, WebView2 webview, Panel overlay)
        {
            // navState values: 0 waits for the logout response, 1 waits for the login page after
            // cookies are cleared, and 2 waits for a return to the site.
            int navState = 0;
            try
            {
                var env = await GetSharedWebView2EnvAsync();
                await webview.EnsureCoreWebView2Async(env);
                ApplyDevToolsConfig(webview.CoreWebView2, true);
                ConfigureAddinWebView(webview);
                // A new bridge is created for this WebView instead of reusing the shared Bridge
                // property.
                webview.CoreWebView2.AddHostObjectToScript("bridge", CreateBridgeForWebView());
                webview.CoreWebView2.Navigate(Config.SiteBaseUrl + "/api/personal/login/out");
                webview.CoreWebView2.NavigationCompleted += (s2, e2) =>
                {
                    try
                    {
                        string src = webview.CoreWebView2?.Source?.ToString() ?? "";
                        if (navState == 0 && src.IndexOf("/api/personal/login/out", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            navState = 1;
                            // Cookie clearing is posted with BeginInvoke so it runs after this
                            // handler returns. navState is already 1, so repeated events for the
                            // logout URL do nothing.
                            webview.BeginInvoke(new Action(async () =>
                            {
                                try
                                {
                                    // Only cookies for the site base URL root are listed. Each is
                                    // deleted separately, so one failure does not stop the others.
                                    foreach (CoreWebView2Cookie cookie in await webview.CoreWebView2.CookieManager.GetCookiesAsync(Config.SiteBaseUrl + "/"))
                                    {
                                        try { webview.CoreWebView2.CookieManager.DeleteCookie(cookie); } catch { }
                                    }
                                }
                                catch { }
                                // The login page is requested only after the deletions, so it
                                // loads without the old session cookies.
                                try { webview.CoreWebView2.Navigate(Config.LoginUrl); } catch { }
                            }));
                            return;
                        }
                        if (navState == 1 && IsLoginUrl(src))
                        {
                            navState = 2;
                            form.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // The overlay is kept until the login page appears, so the
                                    // logout and redirect pages stay hidden.
                                    form.Controls.Remove(overlay);
                                    overlay.Dispose();
                                }
                                catch { }
                            }));
                            return;
                        }
                        if (navState == 2 && !IsLoginUrl(src) && IsSiteUrl(src))
                        {
                            form.BeginInvoke(new Action(async () =>
                            {
                                // Order matters here. Login state is refreshed first, the ribbon
                                // is then invalidated so it shows the new account, and finally the
                                // dialog closes.
                                try { await CheckLoginStateAsync(webview.CoreWebView2); } catch { }
                                try { _info.InvalidateRibbonAll?.Invoke(); } catch { }
                                try { form.Close(); } catch { }
                            }));
                        }
                    }
                    catch { }
                };
            }
            catch { }
        }

        #endregion
    }
}
