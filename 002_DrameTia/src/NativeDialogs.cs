/*
 * Builds and shows the add-in's modal and transient dialogs. NativeDialogs is the shared entry
 * point. Prompt and Confirm create a RenameDialog or ConfirmDialog, run it modally against the
 * owner form and turn its DialogResult into a string or a bool. Toast shows a ToastForm that
 * closes itself on a timer, and Error uses a standard MessageBox. SaveTimeoutDialog and
 * OverwriteConfirmDialog report the user's choice only through a DialogResult value, which
 * ToOverwriteDecision maps to an OverwriteDecision. Each dialog class takes the scale factor and
 * passes it on when sizing its controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyraBex.AddinClient
{
    /// <summary>宿主内置对话框（见 <see cref="CardDialog"/>）的统一入口：
    /// 重命名输入框、确认框、短暂提示与错误提示。</summary>
    internal static class NativeDialogs
    {
        /// <summary>重命名输入框；取消返回 null。</summary>
        internal static string Prompt(Form owner, float scale, string title, string initial)
        {
            // The using block disposes the dialog after ShowDialog returns, and Value is read
            // before that happens. Any result other than OK gives null, so the caller must treat
            // null as cancel.
            using (var dlg = new RenameDialog(scale, title, initial))
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Value : null;
        }

        /// <summary>确认框；确认返回 true。</summary>
        internal static bool Confirm(Form owner, float scale, string title, string body, string okLabel, bool danger)
        {
            // Only DialogResult.OK counts as confirmation; Cancel or any other way of closing
            // returns false.
            using (var dlg = new ConfirmDialog(scale, title, body, okLabel, danger))
                return dlg.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>底部居中短暂提示。</summary>
        internal static void Toast(Form owner, float scale, string text)
        {
            // Any exception while creating or showing the toast is swallowed, so a failed hint
            // never reaches the calling code.
            try
            {
                // ShowToast positions itself from the owner's Bounds and shows with it as owner,
                // so a null owner or one without a window handle skips the toast entirely.
                if (owner == null || !owner.IsHandleCreated)
                    return;
                // No reference to the form is kept; it closes itself when its timer ticks.
                new ToastForm(scale, text).ShowToast(owner);
            }
            catch { }
        }

        /// <summary>
        /// Shows a warning MessageBox with a single OK button under a fixed caption. Null text is
        /// shown as empty, and any exception from MessageBox.Show is swallowed.
        /// </summary>
        internal static void Error(Form owner, string text)
        {
            try { MessageBox.Show(owner, text ?? "", "SyraBex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch { }
        }
    }

    /// <summary>
    /// Single-line name input. The OK handler refuses to close while the trimmed text is empty, so
    /// a caller reading Value after DialogResult.OK gets a non-empty string.
    /// </summary>
    internal sealed class RenameDialog : CardDialog
    {
        private readonly TextBox _input;

        /// <summary>
        /// Trimmed on every read, so text made only of spaces yields an empty string, which the OK
        /// handler rejects.
        /// </summary>
        internal string Value => (_input.Text ?? "").Trim();

        /// <summary>
        /// A null or empty title falls back to the default rename caption.
        /// </summary>
        internal RenameDialog(float scale, string title, string initial)
            : base(scale, string.IsNullOrEmpty(title) ? "重命名" : title, Shared.DpiScale.Px(360, scale), Shared.DpiScale.Px(186, scale))
        {
            var lbl = new Label
            {
                Text = "文件名", AutoSize = false,
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(Body.Width, Shared.DpiScale.Px(20, scale)),
                ForeColor = System.Drawing.Color.FromArgb(96, 104, 115),
            };
            // MaxLength limits typing to 100 characters; a null initial name starts the box empty.
            _input = new TextBox
            {
                Text = initial ?? "",
                MaxLength = 100,
                Location = new System.Drawing.Point(0, lbl.Bottom + Shared.DpiScale.Px(6, scale)),
                Size = new System.Drawing.Size(Body.Width, Shared.DpiScale.Px(26, scale)),
                BorderStyle = BorderStyle.FixedSingle,
            };
            // The Shown handler below repeats this selection together with focus once the form is
            // on screen.
            _input.SelectAll();
            Body.Controls.Add(lbl);
            Body.Controls.Add(_input);

            var ok = new CardButton(CardButtonStyle.Primary, "确定", scale);
            ok.Click += (s, e) =>
            {
                // For example, input "   " trims to length 0, so an error box appears with this
                // dialog as owner and the dialog stays open for another try.
                if (Value.Length == 0)
                {
                    NativeDialogs.Error(this, "请输入文件名");
                    return;
                }
                // Setting DialogResult before Close is what makes ShowDialog in Prompt return OK.
                DialogResult = DialogResult.OK;
                Close();
            };
            var cancel = new CardButton(CardButtonStyle.Ghost, "取消", scale);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            AddButtons(ok, cancel);

            // Focus and SelectAll run after the form is shown, so the whole initial name is
            // selected and typing replaces it. Exceptions here are ignored.
            Shown += (s, e) => { try { _input.Focus(); _input.SelectAll(); } catch { } };
        }
    }

    /// <summary>
    /// Message with OK and Cancel buttons. With danger set, the height argument is 196 instead of
    /// 184 and the OK button uses the Danger style.
    /// </summary>
    internal sealed class ConfirmDialog : CardDialog
    {
        internal ConfirmDialog(float scale, string title, string body, string okLabel, bool danger)
            : base(scale, title, Shared.DpiScale.Px(380, scale), danger ? Shared.DpiScale.Px(196, scale) : Shared.DpiScale.Px(184, scale))
        {
            // The label fills the whole body with AutoSize off. UseMnemonic false keeps an '&' in
            // the message literal instead of turning it into an access key.
            var lbl = new Label
            {
                Text = body ?? "", AutoSize = false, UseMnemonic = false,
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(Body.Width, Body.Height),
                ForeColor = System.Drawing.Color.FromArgb(78, 89, 99),
            };
            Body.Controls.Add(lbl);

            // A null or empty okLabel falls back to the default confirm caption.
            var ok = new CardButton(danger ? CardButtonStyle.Danger : CardButtonStyle.Primary,
                string.IsNullOrEmpty(okLabel) ? "确定" : okLabel, scale);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            var cancel = new CardButton(CardButtonStyle.Ghost, "取消", scale);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            AddButtons(ok, cancel);
        }
    }

    /// <summary>
    /// Offers three outcomes for a save that has not finished: Retry from the retry button, Abort
    /// from the discard-and-close button, and Cancel from the keep-tab button. Callers tell them
    /// apart only by DialogResult.
    /// </summary>
    internal sealed class SaveTimeoutDialog : CardDialog
    {
        internal SaveTimeoutDialog(float scale, string fileName) : base(
            scale,
            "保存超时",
            Shared.DpiScale.Px(380, scale),
            Shared.DpiScale.Px(214, scale))
        {
            // The icon is a plain Control whose Paint event draws the warning glyph. It is centred
            // vertically by subtracting its height from Body.Height and halving the rest.
            var icon = new Control
            {
                Size = new System.Drawing.Size(Shared.DpiScale.Px(42, scale), Shared.DpiScale.Px(42, scale)),
                Location = new System.Drawing.Point(
                    Shared.DpiScale.Px(16, scale),
                    (Body.Height - Shared.DpiScale.Px(42, scale)) / 2),
                BackColor = System.Drawing.Color.White,
            };
            icon.Paint += DrawWarnIcon;
            Body.Controls.Add(icon);

            // For example, fileName "a.md" is wrapped as 「a.md」 in the message, while a null or
            // empty name uses a generic phrase.
            string name = string.IsNullOrEmpty(fileName) ? "该文件" : "「" + fileName + "」";
            // The text label starts after the icon plus a gap and takes the remaining width and
            // the full body height.
            var body = new Label
            {
                Text = name + "保存已超过 60 秒仍未完成，可能是页面卡住或保存失败。\r\n可以重试；若本次更改不需要，也可以放弃更改直接关闭。",
                AutoSize = false,
                UseMnemonic = false,
                Location = new System.Drawing.Point(icon.Right + Shared.DpiScale.Px(14, scale), 0),
                Size = new System.Drawing.Size(Body.Width - (icon.Right + Shared.DpiScale.Px(14, scale)), Body.Height),
                ForeColor = BodyText,
                Font = BodyFont,
            };
            Body.Controls.Add(body);

            var retry = new CardButton(CardButtonStyle.Primary, "重试保存", scale);
            retry.Click += (s, e) => { DialogResult = DialogResult.Retry; Close(); };
            OkBtn = retry;

            var dangerClose = new CardButton(CardButtonStyle.Danger, "不保存并关闭", scale);
            dangerClose.Click += (s, e) => { DialogResult = DialogResult.Abort; Close(); };
            var keep = new CardButton(CardButtonStyle.Ghost, "保留页签", scale);
            keep.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            CancelBtn = keep;

            AddButtons(keep, dangerClose, retry);
        }

        // 警告图标配色
        private static readonly System.Drawing.Color WarnCircleBack = System.Drawing.Color.FromArgb(255, 243, 225);
        private static readonly System.Drawing.Color WarnCircleRing = System.Drawing.Color.FromArgb(255, 176, 32);
        private static readonly System.Drawing.Color WarnGlyph = System.Drawing.Color.FromArgb(255, 160, 16);

        /// <summary>
        /// Draws a filled circle with an inset ring, then a vertical rounded bar with a dot below
        /// it, all sized from the control. For a 42×42 control: ring width is max(1.2, 2.625) =
        /// 2.625, bar width is round(4.2) = 4, bar height is round(19.32) = 19, and bar top is
        /// (42-19)/2 - round(2.52) = 11 - 3 = 8. The bar therefore spans 8..27, and the dot of size
        /// round(4.67) = 5 sits at x 19, y 30.
        /// </summary>
        private static void DrawWarnIcon(object s, PaintEventArgs e)
        {
            var c = s as Control;
            if (c == null)
                return;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle is inset one pixel on each side so the antialiased edge is not clipped
            // at the control border.
            var r = new System.Drawing.Rectangle(1, 1, c.Width - 2, c.Height - 2);
            using (var back = new System.Drawing.SolidBrush(WarnCircleBack))
                g.FillEllipse(back, r);
            using (var ring = new System.Drawing.Pen(WarnCircleRing, Math.Max(1.2f, c.Width / 16f)))
            {
                // Inset alignment keeps the thick ring inside r instead of straddling its edge.
                ring.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
                g.DrawEllipse(ring, r);
            }
            float cx = c.Width / 2f;
            // Bar width has a floor of 3 pixels, as does the dot below, so the glyph stays visible
            // on small controls.
            int barW = Math.Max(3, (int)Math.Round(c.Width / 10f));
            int barH = (int)Math.Round(c.Height * 0.46f);
            // The bar is lifted above centre by 6% of the height, leaving room for the dot
            // underneath.
            int barTop = (c.Height - barH) / 2 - (int)Math.Round(c.Height * 0.06f);
            using (var pen = new System.Drawing.Pen(WarnGlyph, barW)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            })
            {
                g.DrawLine(pen, cx, barTop, cx, barTop + barH);
            }
            int dot = Math.Max(3, (int)Math.Round(c.Width / 9f));
            g.FillEllipse(new System.Drawing.SolidBrush(WarnGlyph),
                cx - dot / 2,
                barTop + barH + (int)Math.Round(c.Height * 0.08f),
                dot, dot);
        }

        /// <summary>
        /// Static font and colour shared by every instance, so they are not recreated for each
        /// dialog.
        /// </summary>
        private static readonly System.Drawing.Font BodyFont =
            new System.Drawing.Font("Microsoft YaHei UI", 9f, System.Drawing.FontStyle.Regular);
        private static readonly System.Drawing.Color BodyText =
            System.Drawing.Color.FromArgb(78, 89, 99);

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Asks what to do when the target file already exists. The buttons map to OK for overwrite, No
    /// for auto-rename and Cancel for abandoning the save, and ToOverwriteDecision turns that
    /// result into the shared decision enum.
    /// </summary>
    internal sealed class OverwriteConfirmDialog : CardDialog
    {
        internal OverwriteConfirmDialog(float scale, string fileName, string directory) : base(
            scale,
            "同名文件已存在",
            Shared.DpiScale.Px(380, scale),
            Shared.DpiScale.Px(214, scale))
        {
            var icon = new Control
            {
                Size = new System.Drawing.Size(Shared.DpiScale.Px(42, scale), Shared.DpiScale.Px(42, scale)),
                Location = new System.Drawing.Point(
                    Shared.DpiScale.Px(16, scale),
                    (Body.Height - Shared.DpiScale.Px(42, scale)) / 2),
                BackColor = System.Drawing.Color.White,
            };
            icon.Paint += DrawWarnIcon;
            Body.Controls.Add(icon);

            // A null or empty directory is shown as the default-directory label; fileName is
            // placed on its own line exactly as given.
            string dir = string.IsNullOrEmpty(directory) ? "（默认目录）" : directory;
            var body = new Label
            {
                Text = "目录「" + dir + "」里已存在同名文件：\r\n" + fileName +
                    "\r\n\r\n「覆盖」将直接替换现有文件；\r\n「自动改名」会在文件名后加 1 / 2 / …… 避开冲突；\r\n「取消」放弃本次保存。",
                AutoSize = false,
                UseMnemonic = false,
                Location = new System.Drawing.Point(icon.Right + Shared.DpiScale.Px(14, scale), 0),
                Size = new System.Drawing.Size(Body.Width - (icon.Right + Shared.DpiScale.Px(14, scale)), Body.Height),
                ForeColor = BodyText,
                Font = BodyFont,
            };
            Body.Controls.Add(body);

            var ok = new CardButton(CardButtonStyle.Primary, "覆盖", scale);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            OkBtn = ok;

            var rename = new CardButton(CardButtonStyle.Ghost, "自动改名", scale);
            // No is the auto-rename signal; ToOverwriteDecision depends on this exact value.
            rename.Click += (s, e) => { DialogResult = DialogResult.No; Close(); };
            var cancel = new CardButton(CardButtonStyle.Ghost, "取消保存", scale);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            CancelBtn = cancel;

            AddButtons(cancel, rename, ok);
        }

        /// <summary>
        /// Same drawing as SaveTimeoutDialog.DrawWarnIcon, using this class's own copies of the
        /// colours.
        /// </summary>
        private static void DrawWarnIcon(object s, PaintEventArgs e)
        {
            var c = s as Control;
            if (c == null)
                return;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var r = new System.Drawing.Rectangle(1, 1, c.Width - 2, c.Height - 2);
            using (var back = new System.Drawing.SolidBrush(WarnCircleBack))
                g.FillEllipse(back, r);
            using (var ring = new System.Drawing.Pen(WarnCircleRing, Math.Max(1.2f, c.Width / 16f)))
            {
                ring.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
                g.DrawEllipse(ring, r);
            }
            float cx = c.Width / 2f;
            int barW = Math.Max(3, (int)Math.Round(c.Width / 10f));
            int barH = (int)Math.Round(c.Height * 0.46f);
            int barTop = (c.Height - barH) / 2 - (int)Math.Round(c.Height * 0.06f);
            using (var pen = new System.Drawing.Pen(WarnGlyph, barW)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            })
            {
                g.DrawLine(pen, cx, barTop, cx, barTop + barH);
            }
            int dot = Math.Max(3, (int)Math.Round(c.Width / 9f));
            g.FillEllipse(new System.Drawing.SolidBrush(WarnGlyph),
                cx - dot / 2,
                barTop + barH + (int)Math.Round(c.Height * 0.08f),
                dot, dot);
        }

        private static readonly System.Drawing.Color WarnCircleBack = System.Drawing.Color.FromArgb(255, 243, 225);
        private static readonly System.Drawing.Color WarnCircleRing = System.Drawing.Color.FromArgb(255, 176, 32);
        private static readonly System.Drawing.Color WarnGlyph = System.Drawing.Color.FromArgb(255, 160, 16);
        private static readonly System.Drawing.Font BodyFont =
            new System.Drawing.Font("Microsoft YaHei UI", 9f, System.Drawing.FontStyle.Regular);
        private static readonly System.Drawing.Color BodyText =
            System.Drawing.Color.FromArgb(78, 89, 99);

        /// <summary>
        /// OK maps to Overwrite and No maps to AutoRename. Every other result, including Cancel,
        /// Abort or None, maps to Cancel.
        /// </summary>
        internal static Shared.EmbedConfirmDialogs.OverwriteDecision ToOverwriteDecision(DialogResult dr)
        {
            if (dr == DialogResult.OK)
                return Shared.EmbedConfirmDialogs.OverwriteDecision.Overwrite;
            if (dr == DialogResult.No)
                return Shared.EmbedConfirmDialogs.OverwriteDecision.AutoRename;
            return Shared.EmbedConfirmDialogs.OverwriteDecision.Cancel;
        }
    }

    /// <summary>
    /// Borderless popup that does not take activation. It paints one line of centred white text and
    /// closes itself 1600 ms after ShowToast starts its timer.
    /// </summary>
    internal sealed class ToastForm : Form
    {
        private readonly string _text;
        private readonly float _scale;
        private readonly System.Windows.Forms.Timer _timer;
        private static readonly Color ToastBack = Color.FromArgb(43, 51, 59);
        private static readonly Font ToastFont = new Font("Microsoft YaHei UI", 9f);
        /// <summary>
        /// Style bits OR-ed into CreateParams. The class style adds a drop shadow; the extended
        /// styles keep the window from being activated and mark it as a tool window, which keeps it
        /// out of the taskbar and Alt+Tab.
        /// </summary>
        private const int CS_DROPSHADOW = 0x00020000;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        internal ToastForm(float scale, string text)
        {
            _text = text ?? "";
            // A non-positive scale falls back to 1.25, but only for the offset computed in
            // ShowToast. The constructor's own padding and height use the scale as passed.
            _scale = scale > 0 ? scale : 1.25f;
            int pad = Shared.DpiScale.Px(18, scale);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = ToastBack;
            DoubleBuffered = true;
            // Width is the measured text width plus padding on both sides, so the form fits its
            // text.
            ClientSize = new Size(
                TextRenderer.MeasureText(_text, ToastFont).Width + pad * 2,
                Shared.DpiScale.Px(34, scale));
            // The tick handler stops the timer before closing, so Close runs only once from it.
            _timer = new System.Windows.Forms.Timer { Interval = 1600 };
            _timer.Tick += (s, e) => { _timer.Stop(); Close(); };
        }

        /// <summary>
        /// Showing does not steal focus from the owner, so the user can keep typing in the main
        /// window while the toast is visible.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                p.ClassStyle |= CS_DROPSHADOW;
                return p;
            }
        }

        internal void ShowToast(Form owner)
        {
            // The toast is centred horizontally over the owner and raised 70 units above the
            // owner's bottom edge, then clamped into the working area of the owner's screen with a
            // 4 px margin. For example, with an owner at Left 100 and Width 1000 and a toast 200
            // wide, x = 100 + 400 = 500.
            var wa = Screen.FromRectangle(owner.Bounds).WorkingArea;
            int x = owner.Left + (owner.Width - Width) / 2;
            int y = owner.Bottom - Height - Shared.DpiScale.Px(70, _scale);
            x = Math.Max(wa.Left + 4, Math.Min(x, wa.Right - Width - 4));
            y = Math.Max(wa.Top + 4, Math.Min(y, wa.Bottom - Height - 4));
            Location = new Point(x, y);
            // Show(owner) keeps the toast above its owner, and the timer starts only once the
            // toast is visible.
            Show(owner);
            _timer.Start();
        }

        /// <summary>
        /// Fills the whole client area before drawing text because the form paints its own
        /// background. NoPrefix keeps an '&amp;' literal.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var b = new SolidBrush(ToastBack)) g.FillRectangle(b, ClientRectangle);
            TextRenderer.DrawText(g, _text, ToastFont, ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Stops and disposes the timer after any close, whether it came from the tick or
        /// elsewhere.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            try
            {
                _timer.Stop();
                _timer.Dispose();
            }
            catch
            {
            }
        }
    }
}
