/*
 * Builds the top toolbar and the right-hand recommendation column that are laid over a template
 * preview window, and runs the "use" and "favourite" actions started from that toolbar.
 * PreviewSession holds the template's display data and its button references. BuildToolbar wraps
 * the form, content panel and WebView2 in a PreviewShell, then puts every control, the scale
 * factor and the recommendation paging state into a ToolbarLayout, and wires events back to
 * session and layout handlers. A click on the use button runs OnUseClick and then UseFlow, which
 * checks the server reply's done, member, quota and pay flags in that order. UseFlow and FavFlow
 * return without doing anything until BuildToolbar has assigned useBtn and favBtn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

namespace SyraBex.Shared.TemplateLibrary
{
    public partial class TemplateLibraryBridge
    {
        /// <summary>QuickUseTemplate 文件数不足时的提示弹窗。</summary>
        private sealed partial class QuickUseQuotaPrompt
        {
            /// <summary>
            /// Shows the file-quota dialog, with the extra text and a paid or free template label
            /// chosen by isBuy. Any exception from the dialog is logged and swallowed, so the
            /// caller never sees it.
            /// </summary>
            internal void Show()
            {
                try
                {
                    FileQuotaDialog.Show(extra, "模板使用", isBuy ? "付费模板" : "免费模板", "使用会员模板", null);
                }
                catch (Exception ex)
                {
                    Log("QuickUseTemplate quota 弹窗异常: " + ex.GetType().Name + " | " + ex.Message);
                }
            }
        }

        /// <summary>模板预览窗的会话状态：使用 / 收藏按钮及其流程。</summary>
        private sealed class PreviewSession
        {
            /// <summary>
            /// Back-reference used for every server call, for tracking and for the pay and member
            /// dialogs.
            /// </summary>
            public TemplateLibraryBridge bridge;
            public Button useBtn;
            /// <summary>
            /// Caption the use button returns to after its busy state; BuildToolbar also uses it as
            /// the button's first text and to measure the button's width.
            /// </summary>
            public string useLabel;
            /// <summary>
            /// Request payload passed unchanged both to UseTemplate and, in the pay branch, to
            /// OpenTplPay.
            /// </summary>
            public string useArgJson;
            /// <summary>
            /// Set in BuildToolbar and used as the owner of every message box and as the form that
            /// is closed once the template has been used.
            /// </summary>
            public Form shellForm;
            /// <summary>
            /// Compared with "buy" and "vip" to pick the button colour, and passed through to each
            /// tracking call.
            /// </summary>
            public string act;
            public string chartId;
            /// <summary>
            /// Badge text, and also the fallback price text in the pay branch when the reply has no
            /// positive price.
            /// </summary>
            public string priceLabel;
            public Label favBtn;
            /// <summary>
            /// Current favourite state. FavFlow changes it only after the server confirms the
            /// change.
            /// </summary>
            public bool favOn;
            public string title;
            /// <summary>
            /// The badge uses green when this is true, even if isVipLabel is also true, because it
            /// is checked first.
            /// </summary>
            public bool isFreeLabel;
            public bool isVipLabel;
            /// <summary>
            /// Shown as text through TplCountOf next to the clone icon; likeCount is shown the same
            /// way next to the like icon.
            /// </summary>
            public long cloneCount;
            public long likeCount;
            /// <summary>
            /// Copied into the layout as the recommendation category.
            /// </summary>
            public string category;
            public string kind;
            public string url;

            /// <summary>
            /// The disposed check lets this run after an await even if the preview window has since
            /// closed and the button was disposed.
            /// </summary>
            internal void RestoreUseButton()
            {
                if (useBtn == null || useBtn.IsDisposed) return;
                useBtn.Enabled = true;
                useBtn.Text = useLabel;
            }

            /// <summary>
            /// A disabled button raises no Click events, so the template cannot be used twice while
            /// one request is still running.
            /// </summary>
            internal void SetUseButtonBusy()
            {
                if (useBtn == null || useBtn.IsDisposed) return;
                useBtn.Enabled = false;
                useBtn.Text = "处理中…";
            }

            /// <summary>使用模板：按响应的 done / member / quota / pay 分流。</summary>
            internal async Task UseFlow()
            {
                // Nothing happens until BuildToolbar has assigned the button.
                if (useBtn == null || useBtn.IsDisposed) return;
                SetUseButtonBusy();
                try
                {
                    // TryParseObj can return null; every later read of r on the failure path
                    // checks for null first.
                    var r = TryParseObj(await bridge.UseTemplate(useArgJson));
                    if (!IsOk(r))
                    {
                        RestoreUseButton();
                        // Picks the failure text in this order: the reply's "msg", then its
                        // "error", then a generic retry message.
                        string msg = r != null && !string.IsNullOrEmpty(Str(r, "msg")) ? Str(r, "msg")
                            : r != null && !string.IsNullOrEmpty(Str(r, "error")) ? Str(r, "error")
                            : "使用失败，请稍后重试";
                        MessageBox.Show(shellForm, msg, "使用模板", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    object v;
                    // The template was used: the button is not restored, because the window is
                    // about to close. Close is queued through BeginInvoke, so it runs as a later
                    // message on the form's thread and not inside this continuation.
                    if (r.TryGetValue("done", out v) && v is bool done && done)
                    {
                        Log("OpenTemplatePreview UseFlow done → 关闭预览窗");
                        bridge.TrackTplUseFlow("preview", act, "free_ok", chartId);
                        Form sf = shellForm;
                        if (sf != null && !sf.IsDisposed)
                        {
                            try
                            {
                                sf.BeginInvoke(new Action(() =>
                                {
                                    try { sf.Close(); }
                                    catch { }
                                }));
                            }
                            catch { }
                        }
                        return;
                    }

                    // Member case: the button is restored first, the UI source note is set (a
                    // failure there is ignored so the dialog still opens), then the member
                    // privilege dialog is shown.
                    if (r.TryGetValue("member", out v) && v is bool member && member)
                    {
                        Log("OpenTemplatePreview UseFlow member → 直接弹会员权益弹窗");
                        bridge.TrackTplUseFlow("preview", act, "vip_member", chartId);
                        RestoreUseButton();
                        try { AnalyticsTracker.NoteUiSource("使用会员模板"); }
                        catch { }
                        bridge.ShowMemberPrivilegeDialog();
                        return;
                    }

                    // Quota case: when "buy" is also true, the dialog gets the extra paid-purchase
                    // text and the paid template label. Otherwise extra stays null and the label
                    // is the free one. The dialog is shown through the host's UI-thread invoke.
                    if (r.TryGetValue("quota", out v) && v is bool quota && quota)
                    {
                        RestoreUseButton();
                        object b;
                        bool isBuy = r.TryGetValue("buy", out b) && b is bool buy && buy;
                        Log("OpenTemplatePreview UseFlow quota → 弹文件数不足提示 buy=" + isBuy.ToString());
                        bridge.TrackTplUseFlow("preview", act, "quota_less", chartId);
                        string extra = isBuy ? "本模板需付费购买，请先开通会员后再购买使用。" : null;
                        bridge._host.InvokeOnUiThread(new Action(() =>
                        {
                            try
                            {
                                FileQuotaDialog.Show(extra, "模板使用", isBuy ? "付费模板" : "免费模板", "使用会员模板", null);
                            }
                            catch (Exception ex)
                            {
                                Log("UseFlow quota 弹窗异常: " + ex.GetType().Name + " | " + ex.Message);
                            }
                        }));
                        return;
                    }

                    // Pay case: an empty uuid ends the flow quietly.
                    if (r.TryGetValue("pay", out v) && v is bool pay && pay)
                    {
                        RestoreUseButton();
                        string uuid = Str(r, "uuid");
                        Log("OpenTemplatePreview UseFlow pay → OpenPay uuid=" + uuid);
                        if (string.IsNullOrEmpty(uuid))
                        {
                            RestoreUseButton();
                            return;
                        }
                        // If price is missing or cannot be converted it stays 0. Example: a reply
                        // price of 12.5 gives "￥" + TplMoneyOf(12.5), while 0 falls back to
                        // priceLabel.
                        double price = 0d;
                        try
                        {
                            object p;
                            if (r.TryGetValue("price", out p)) price = Convert.ToDouble(p);
                        }
                        catch { }
                        string qr = Str(r, "qr");
                        string priceText = price > 0d ? "￥" + TplMoneyOf(price) : priceLabel;
                        bridge.TrackTplUseFlow("preview", act, "pay_required", chartId);
                        bridge.TrackTplPayIntent("preview", act, chartId, price);
                        // Tracking records the payment intent first, then the payment dialog opens
                        // with the same payload and price.
                        bridge.OpenTplPay(uuid, qr, priceText, shellForm, useArgJson, price);
                        return;
                    }

                    // Reached only when the reply is OK but has none of the four flags set to
                    // true.
                    RestoreUseButton();
                    MessageBox.Show(shellForm, "使用失败：未知响应", "使用模板", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Any exception from the request or parsing ends up here. The inner
                    // exception's message is added to the log because request failures often wrap
                    // the real cause.
                    Log("OpenTemplatePreview UseFlow 异常: " + ex.GetType().Name + " | " + ex.Message
                        + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : ""));
                    RestoreUseButton();
                    MessageBox.Show(shellForm, "使用失败：网络异常", "使用模板", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            /// <summary>收藏 / 取消收藏，成功后切换按钮文案与颜色。</summary>
            internal async Task FavFlow()
            {
                if (favBtn == null || favBtn.IsDisposed) return;
                // The target state is taken before the await, so the toggle is measured against
                // the state at click time. On failure favOn keeps its old value.
                bool target = !favOn;
                try
                {
                    var r = TryParseObj(await bridge.FavouriteTemplate(chartId));
                    if (IsOk(r))
                    {
                        favOn = target;
                        // Gold with the filled star when favourited, grey with the hollow star
                        // when not.
                        favBtn.Text = favOn ? "★ 已收藏" : "☆ 收藏";
                        favBtn.ForeColor = favOn ? Color.FromArgb(245, 178, 11) : Color.FromArgb(90, 101, 119);
                        return;
                    }
                    // Failure text comes from the reply's "msg" when present, otherwise a generic
                    // message.
                    string msg = r != null && !string.IsNullOrEmpty(Str(r, "msg")) ? Str(r, "msg") : "收藏失败";
                    MessageBox.Show(shellForm, msg, "收藏", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Log("OpenTemplatePreview FavFlow 异常: " + ex.GetType().Name + " | " + ex.Message);
                    MessageBox.Show(shellForm, "收藏失败：网络异常", "收藏", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            /// <summary>在预览窗上叠加顶部工具条与右侧模板推荐栏。</summary>
            internal void BuildToolbar(Form f, WebView2 wv, Panel content)
            {
                // The shell groups the form, content panel and WebView2 and keeps a link back to
                // this session. The close label's Click uses it.
                var shell = new PreviewShell { session = this, f = f, content = content, wv = wv };
                try
                {
                    // Every control and all recommendation state live on this layout object. The
                    // event handlers wired below keep it reachable for as long as the form exists.
                    var t = new ToolbarLayout { shell = shell };
                    // Assigned first so that message boxes from the flows have an owner even if a
                    // later step throws.
                    shellForm = t.shell.f;
                    // The scale comes from the screen under the mouse cursor. Every size below
                    // goes through Z (which is Px), so the whole toolbar scales by that one
                    // factor.
                    t._scale = DpiScale.OfScreen(Screen.FromPoint(Cursor.Position));
                    t.Z = t.Px;
                    t.barH = t.Z(52);
                    t.bar = new Panel { Dock = DockStyle.Top, Height = t.barH, BackColor = Color.White };
                    t.bar.Paint += t.PaintBar;
                    t.fTitleFont = new Font("Microsoft YaHei UI", 11f, FontStyle.Regular);
                    t.fBodyFont = new Font("Microsoft YaHei UI", 9f);
                    // Controls are centred vertically as (barH − height) / 2. If Z returns its
                    // input unchanged, (52 − 26) / 2 = 13.
                    t.lblTitle = new Label
                    {
                        Text = title,
                        Font = t.fTitleFont,
                        ForeColor = Color.FromArgb(33, 41, 48),
                        BackColor = Color.White,
                        AutoEllipsis = true,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Height = t.Z(26),
                        Top = (t.barH - t.Z(26)) / 2
                    };

                    // Badge colours: green for free, orange for VIP, and red for anything else.
                    Color badgeBack, badgeFore;
                    if (isFreeLabel)
                    {
                        badgeBack = Color.FromArgb(232, 245, 236);
                        badgeFore = Color.FromArgb(24, 154, 75);
                    }
                    else if (isVipLabel)
                    {
                        badgeBack = Color.FromArgb(254, 243, 226);
                        badgeFore = Color.FromArgb(232, 131, 58);
                    }
                    else
                    {
                        badgeBack = Color.FromArgb(255, 233, 233);
                        badgeFore = Color.FromArgb(229, 72, 77);
                    }
                    t.lblBadge = new Label
                    {
                        Text = priceLabel,
                        Font = t.fBodyFont,
                        ForeColor = badgeFore,
                        BackColor = badgeBack,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Height = t.Z(20),
                        Top = (t.barH - t.Z(20)) / 2
                    };
                    // Badge width is the measured text width plus Z(14) of padding, so it grows
                    // with the price text.
                    t.lblBadge.Width = TextRenderer.MeasureText(t.lblBadge.Text, t.fBodyFont).Width + t.Z(14);

                    Color statColor = Color.FromArgb(138, 148, 166);
                    t.statFont = new Font("Microsoft YaHei UI", 9f);
                    t.pbClone = new PictureBox
                    {
                        Image = MakeStatIcon("clone"),
                        Size = new Size(t.Z(16), t.Z(16)),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BackColor = Color.White,
                        TabStop = false
                    };
                    t.lbClone = new Label
                    {
                        Text = TplCountOf(cloneCount),
                        Font = t.statFont,
                        ForeColor = statColor,
                        BackColor = Color.White,
                        TextAlign = ContentAlignment.MiddleLeft,
                        AutoSize = false,
                        Height = t.Z(20)
                    };
                    t.pbLike = new PictureBox
                    {
                        Image = MakeStatIcon("like"),
                        Size = new Size(t.Z(16), t.Z(16)),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BackColor = Color.White,
                        TabStop = false
                    };
                    t.lbLike = new Label
                    {
                        Text = TplCountOf(likeCount),
                        Font = t.statFont,
                        ForeColor = statColor,
                        BackColor = Color.White,
                        TextAlign = ContentAlignment.MiddleLeft,
                        AutoSize = false,
                        Height = t.Z(20)
                    };

                    // The use button is red for "buy", blue for "vip", and green for any other act
                    // value, including null.
                    Color btnColor = act == "buy" ? Color.FromArgb(245, 34, 45)
                        : act == "vip" ? Color.FromArgb(10, 108, 255)
                        : Color.FromArgb(22, 163, 74);
                    t.btn = new Button
                    {
                        Text = useLabel,
                        Font = t.fBodyFont,
                        FlatStyle = FlatStyle.Flat,
                        Height = t.Z(32),
                        Top = (t.barH - t.Z(32)) / 2,
                        ForeColor = Color.White,
                        BackColor = btnColor,
                        Cursor = Cursors.Hand,
                        TabStop = false
                    };
                    // Each hover channel is darkened by 16 and the pressed state by 30, with
                    // Math.Max keeping them at 0 or above. For red (245, 34, 45), hover is (229,
                    // 18, 29) and pressed is (215, 4, 15).
                    Color hoverColor = Color.FromArgb(btnColor.A, Math.Max(0, btnColor.R - 16), Math.Max(0, btnColor.G - 16), Math.Max(0, btnColor.B - 16));
                    t.btn.FlatAppearance.BorderSize = 0;
                    t.btn.FlatAppearance.MouseOverBackColor = hoverColor;
                    t.btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(btnColor.A, Math.Max(0, btnColor.R - 30), Math.Max(0, btnColor.G - 30), Math.Max(0, btnColor.B - 30));
                    // Width is the caption width plus Z(30); the rounded region below is cut from
                    // this width.
                    t.btn.Width = TextRenderer.MeasureText(t.btn.Text, t.fBodyFont).Width + t.Z(30);
                    try
                    {
                        // The rectangle is one pixel smaller than the button so the right and
                        // bottom arcs stay inside it. The four arcs of radius Z(8) go clockwise
                        // from the top-left corner. If building the path fails, the button keeps
                        // its square shape.
                        var rect = new Rectangle(0, 0, t.btn.Width - 1, t.btn.Height - 1);
                        var path = new GraphicsPath();
                        int radius = t.Z(8);
                        path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180f, 90f);
                        path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270f, 90f);
                        path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0f, 90f);
                        path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90f, 90f);
                        path.CloseFigure();
                        t.btn.Region = new Region(path);
                    }
                    catch { }
                    // From here on, UseFlow can switch this button between busy and ready.
                    useBtn = t.btn;

                    t.fav = new Label
                    {
                        Text = "☆ 收藏",
                        Font = t.fBodyFont,
                        ForeColor = Color.FromArgb(90, 101, 119),
                        Cursor = Cursors.Hand,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Height = t.Z(30),
                        Top = (t.barH - t.Z(30)) / 2,
                        BackColor = Color.White
                    };
                    // Measured against the longer favourited caption, so the label never needs
                    // resizing when FavFlow changes its text.
                    t.fav.Width = TextRenderer.MeasureText("★ 已收藏", t.fBodyFont).Width + t.Z(12);
                    favBtn = t.fav;

                    // A text label used as the close control. Its colour on hover is handled by
                    // the layout's enter and leave handlers.
                    t.btnClose = new Label
                    {
                        Text = "✕",
                        Font = new Font("Microsoft YaHei UI", 10f),
                        ForeColor = Color.FromArgb(120, 130, 146),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Cursor = Cursors.Hand,
                        Size = new Size(t.Z(34), t.Z(34)),
                        BackColor = Color.White
                    };
                    t.btnClose.MouseEnter += t.CloseButtonEnter;
                    t.btnClose.MouseLeave += t.CloseButtonLeave;
                    t.btnClose.Click += t.shell.CloseForm;
                    // The click handlers are async void wrappers around the two flows.
                    t.btn.Click += OnUseClick;
                    t.fav.Click += OnFavClick;

                    // Every toolbar control goes into the bar, and the bar is docked to the top of
                    // the content panel.
                    t.bar.Controls.Add(t.lblTitle);
                    t.bar.Controls.Add(t.lblBadge);
                    t.bar.Controls.Add(t.pbClone);
                    t.bar.Controls.Add(t.lbClone);
                    t.bar.Controls.Add(t.pbLike);
                    t.bar.Controls.Add(t.lbLike);
                    t.bar.Controls.Add(t.fav);
                    t.bar.Controls.Add(t.btn);
                    t.bar.Controls.Add(t.btnClose);
                    t.shell.content.Controls.Add(t.bar);

                    // The recommendation column is Z(236) wide. Its list is left undocked, so its
                    // bounds come from SyncRecList, which runs once now and again from the list's
                    // handle-created, resize and visibility events and the panel's resize.
                    t.recW = t.Z(236);
                    t.recHidden = false;
                    t.recPanel = new Panel { Width = t.recW, BackColor = Color.FromArgb(247, 248, 250) };
                    t.recPanel.Paint += t.PaintRecPanel;
                    t.recHeader = new Label
                    {
                        Text = "模板推荐",
                        Font = new Font("Microsoft YaHei UI", 9f),
                        ForeColor = Color.FromArgb(116, 126, 142),
                        Height = t.Z(36),
                        Dock = DockStyle.Top,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(t.Z(14), 0, 0, 0),
                        BackColor = Color.FromArgb(247, 248, 250)
                    };
                    t.recPanel.Controls.Add(t.recHeader);
                    t.recList = new Panel { Dock = DockStyle.None, AutoScroll = true, BackColor = Color.FromArgb(247, 248, 250) };
                    t.recSyncList = t.SyncRecList;
                    t.hideRecScrolls = HideRecScrolls;
                    t.recList.HandleCreated += t.RecListHandleCreated;
                    t.recList.Resize += t.RecListResize;
                    t.recList.VisibleChanged += t.RecListVisibleChanged;
                    t.recPanel.Resize += t.RecPanelResize;
                    t.recSyncList(t.recList);
                    t.recPanel.Controls.Add(t.recList);
                    // Paging starts at page 1 with more results assumed, no next page (−1), no
                    // seen items and token 0. The current template's id is kept in recSelf, and a
                    // blank title becomes an empty keyword.
                    t.recCat = category;
                    t.recKw = string.IsNullOrWhiteSpace(title) ? "" : title;
                    t.recSelf = chartId;
                    t.recHasMore = true;
                    t.recLoading = false;
                    t.recPage = 1;
                    t.recNextPage = -1;
                    t.recCardSeq = 0;
                    t.recSeen = new HashSet<string>();
                    t.recToken = 0;
                    t.tplReload = null;
                    // The empty-result tip is created here but not added to any container in this
                    // method.
                    t.recEmptyTip = new Label
                    {
                        Text = "暂无相关推荐",
                        Font = new Font("Microsoft YaHei UI", 9f),
                        ForeColor = Color.FromArgb(150, 158, 172),
                        Location = new Point(t.Z(14), t.Z(22)),
                        AutoSize = true
                    };
                    t.shell.content.Controls.Add(t.recPanel);
                    t.recDebounce = null;
                    // More recommendations are loaded through recLoadMore when the list's Scroll
                    // event fires. The debounce timer starts out unset.
                    t.recLoadMore = t.LoadMoreRecommendations;
                    t.recList.Scroll += t.RecListScroll;
                    t.WireRecList(t.recList);

                    // The WebView is undocked so LayoutWeb can place it next to the toolbar and
                    // the column. It runs once now, and again on content resize and when the form
                    // is first shown.
                    try { t.shell.wv.Dock = DockStyle.None; }
                    catch { }
                    t.LayoutWeb = t.LayoutWebView;
                    t.shell.content.Resize += t.ContentResize;
                    try { t.shell.f.Shown += t.FormShown; }
                    catch { }
                    t.LayoutWeb();
                    // The reload hook is assigned only after the first layout pass.
                    t.tplReload = t.ReloadTemplate;
                    t.OnFullScreenNotify = t.FullScreenNotify;
                    // This is a subscription to an event on the type itself, so it holds a
                    // reference to the layout after the form is gone unless it is removed.
                    // FormClosedUnhook is attached to FormClosed right after it.
                    WebViewHostBase.FullScreenChanged += t.OnFullScreenNotify;
                    t.shell.f.FormClosed += t.FormClosedUnhook;

                    // A 250 ms heartbeat timer with its tick counter starting at 0. A failure to
                    // start it is ignored, and FormClosedCleanup is attached to FormClosed last.
                    t.hbTimer = new Timer { Interval = 250 };
                    t.hbCount = 0;
                    t.hbTimer.Tick += t.HeartbeatTick;
                    try { t.hbTimer.Start(); }
                    catch { }
                    t.shell.f.FormClosed += t.FormClosedCleanup;
                }
                catch (Exception ex)
                {
                    // Any failure stops the build where it happened. Controls already added stay
                    // on the form, and the error is logged together with the inner exception's
                    // message.
                    Log("OpenTemplatePreview 叠加工具条异常: " + ex.GetType().Name + " | " + ex.Message
                        + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : ""));
                }
            }

            /// <summary>
            /// An exception escaping an async void handler would be raised on the UI thread's
            /// synchronization context. Awaiting inside try/catch keeps such exceptions here. The
            /// tick count in the log helps tell repeated clicks apart.
            /// </summary>
            internal async void OnUseClick(object s2, EventArgs e2)
            {
                Log("UseBtn 点击 t=" + Environment.TickCount.ToString());
                try
                {
                    await UseFlow();
                }
                catch { }
            }

            /// <summary>
            /// The same wrapper pattern for the favourite label, so FavFlow failures never leave
            /// the event handler.
            /// </summary>
            internal async void OnFavClick(object s2, EventArgs e2)
            {
                try
                {
                    await FavFlow();
                }
                catch { }
            }
        }

        /// <summary>预览窗本体：窗体、内容面板与 WebView。</summary>
        private sealed class PreviewShell
        {
            /// <summary>
            /// Both the session's toolbar build and the layout's handlers reach the form, content
            /// panel and WebView2 through this shell.
            /// </summary>
            public Form f;
            public Panel content;
            public WebView2 wv;
            public PreviewSession session;

            /// <summary>
            /// Has an event-handler signature so it can be attached directly to the close label's
            /// Click. An exception from closing is swallowed.
            /// </summary>
            internal void CloseForm(object s2, EventArgs e2)
            {
                try
                {
                    f.Close();
                }
                catch { }
            }
        }

        /// <summary>工具条与推荐栏的布局状态。</summary>
        private sealed partial class ToolbarLayout
        {
            /// <summary>
            /// The screen scale factor captured once in BuildToolbar; Px converts design pixels
            /// with it.
            /// </summary>
            public float _scale;
            public int barH;
            public Panel bar;
            public Label btnClose;
            public Panel recPanel;
            public Label recHeader;
            /// <summary>
            /// Delegates stored as fields so that the layout's handlers and other layout members
            /// can call them through one reference.
            /// </summary>
            public Action<Panel> hideRecScrolls;
            public Panel recList;
            public Action<Panel> recSyncList;
            /// <summary>
            /// Starts at 0 in BuildToolbar along with the rest of the paging state.
            /// </summary>
            public int recToken;
            public bool recLoading;
            public string recCat;
            public string recKw;
            public int recPage;
            public bool recHasMore;
            public string recSelf;
            public HashSet<string> recSeen;
            /// <summary>
            /// Set to −1 when the toolbar is built.
            /// </summary>
            public int recNextPage;
            public Label recEmptyTip;
            /// <summary>
            /// Points to Px after BuildToolbar, so Z(v) and Px(v) give the same result.
            /// </summary>
            public Func<int, int> Z;
            public int recW;
            public int recCardSeq;
            public Action<string> tplReload;
            public Timer recDebounce;
            public Action recLoadMore;
            public bool recHidden;
            public Button btn;
            public Label fav;
            public Label lbLike;
            public Font statFont;
            public PictureBox pbLike;
            public Label lbClone;
            public PictureBox pbClone;
            public Label lblBadge;
            public Label lblTitle;
            public Font fTitleFont;
            public Action LayoutWeb;
            public Font fBodyFont;
            public Action<Form, bool> OnFullScreenNotify;
            public int hbCount;
            public Timer hbTimer;
            public PreviewShell shell;

            /// <summary>
            /// Scales a design-time pixel value by the captured screen factor through DpiScale.
            /// </summary>
            internal int Px(int v)
            {
                return DpiScale.Px(v, _scale);
            }
        }
    }
}
