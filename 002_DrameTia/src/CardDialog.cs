/*
 * Provides owner-drawn, borderless dialog chrome for Windows Forms: a circular-highlight avatar
 * button, a rounded push button with three colour styles, and an abstract card-style dialog base.
 * CardDialog reserves a caption strip at the top, a Body panel in the middle for derived dialogs,
 * and a footer row where AddButtons lays CardButtons out from the right edge. Escape and Enter are
 * routed to the registered footer buttons through Fire, so the keyboard runs the same Click
 * handlers as the mouse. Both button controls keep hover and pressed flags from mouse events and
 * repaint on each change. Sizes pass through DpiScale.Px with the dialog's scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SyraBex.Shared;

namespace SyraBex.AddinClient
{
    /// <summary>
    /// Paints an optional picture centred at a fixed square size, with a filled circle behind it
    /// while hovered or pressed; StandardClick is left on, so Click comes from the base Control.
    /// </summary>
    internal sealed class AvatarButton : Control
    {
        private readonly int _avatarSize;
        private bool _hover;
        private bool _pressed;
        private Image _picture;

        internal AvatarButton(int avatarSize)
        {
            // Clamps the drawn square to at least 8 pixels, so a zero or negative request still
            // gives a visible picture.
            _avatarSize = Math.Max(8, avatarSize);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Takes ownership of the new image: the previous one is disposed unless it is the same
        /// instance, so callers must not use a replaced image afterwards. Disposal errors are
        /// swallowed so the repaint still happens.
        /// </summary>
        internal void SetPicture(Image image)
        {
            Image old = _picture;
            _picture = image;
            if (old != null && !ReferenceEquals(old, image))
            {
                try { old.Dispose(); } catch { }
            }
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            _pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (_hover || _pressed)
            {
                // The diameter lies halfway between the picture size and the control width; e.g. a
                // 40-pixel-wide control with a 24-pixel avatar gives 24 + 16 / 2 = 32. Height is
                // not considered, so a short control clips the circle.
                int dia = _avatarSize + (Width - _avatarSize) / 2;
                Rectangle circle = new Rectangle((Width - dia) / 2, (Height - dia) / 2, dia, dia);
                using (var back = new SolidBrush(_pressed ? PressBack : HoverBack))
                {
                    g.FillEllipse(back, circle);
                }
            }
            if (_picture != null)
            {
                // DrawImage scales the picture into this square whatever its own size or aspect
                // ratio.
                Rectangle dest = new Rectangle((Width - _avatarSize) / 2, (Height - _avatarSize) / 2,
                                               _avatarSize, _avatarSize);
                g.DrawImage(_picture, dest);
            }
        }

        private static readonly Color HoverBack = Color.FromArgb(228, 231, 234);
        private static readonly Color PressBack = Color.FromArgb(214, 218, 222);
    }

    /// <summary>
    /// Rounded, owner-drawn push button whose fill and text colours come from its style; any style
    /// other than Primary or Danger is drawn white with a grey outline and dark text.
    /// </summary>
    internal sealed class CardButton : Control
    {
        private static readonly Color GhostBack = Color.White;
        private static readonly Color GhostHover = Color.FromArgb(245, 246, 247);
        private static readonly Color GhostPress = Color.FromArgb(235, 237, 240);
        private static readonly Color GhostLine = Color.FromArgb(223, 227, 232);
        private static readonly Color GhostText = Color.FromArgb(33, 41, 48);

        private static readonly Color PrimaryBack = Color.FromArgb(6, 123, 239);
        private static readonly Color PrimaryHover = Color.FromArgb(27, 132, 240);
        private static readonly Color PrimaryPress = Color.FromArgb(5, 105, 204);

        private static readonly Color DangerBack = Color.FromArgb(229, 72, 77);
        private static readonly Color DangerHover = Color.FromArgb(239, 90, 95);
        private static readonly Color DangerPress = Color.FromArgb(201, 58, 63);

        private static readonly Font BtnFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);

        private readonly CardButtonStyle _style;
        private readonly int _radius;
        private bool _hover;
        private bool _pressed;

        internal CardButton(CardButtonStyle style, string text, float scale)
        {
            _style = style;
            _radius = DpiScale.Px(6, scale);
            Text = text ?? "";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // StandardClick is turned off so the base class does not raise Click itself; OnMouseUp
            // raises it instead, and only for a left press released inside the bounds.
            SetStyle(ControlStyles.StandardClick, false);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        /// <summary>
        /// Width is the text width in the button font plus 28 scaled pixels of side padding;
        /// AddButtons uses it for buttons that have no width yet. Null text measures as empty.
        /// </summary>
        internal static int MeasureWidth(string text, float scale)
        {
            return TextRenderer.MeasureText(text ?? "", BtnFont).Width + DpiScale.Px(28, scale);
        }

        /// <summary>
        /// Raises Click without mouse input; CardDialog calls it for Enter and Escape.
        /// </summary>
        internal void Fire()
        {
            OnClick(EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A left release resets the pressed look whether or not it lands on the button;
            // releasing outside the bounds cancels the click, so the user can drag off to abort.
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            bool wasPressed = _pressed;
            _pressed = false;
            Invalidate();
            if (wasPressed && ClientRectangle.Contains(e.Location)) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The control is rectangular, so the corners outside the rounded shape are filled with
            // the parent's back colour, or white when there is no parent.
            using (var backBrush = new SolidBrush(Parent != null ? Parent.BackColor : Color.White))
            {
                g.FillRectangle(backBrush, ClientRectangle);
            }

            Color fill;
            Color textColor;
            bool hasBorder = false;
            switch (_style)
            {
                case CardButtonStyle.Primary:
                    fill = _pressed ? PrimaryPress : (_hover ? PrimaryHover : PrimaryBack);
                    textColor = Color.White;
                    break;
                case CardButtonStyle.Danger:
                    fill = _pressed ? DangerPress : (_hover ? DangerHover : DangerBack);
                    textColor = Color.White;
                    break;
                default:
                    fill = _pressed ? GhostPress : (_hover ? GhostHover : GhostBack);
                    textColor = GhostText;
                    hasBorder = true;
                    break;
            }

            // One pixel smaller than the client so the outline's right and bottom strokes stay
            // visible; Max keeps the size at least 1 on tiny controls.
            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (GraphicsPath gp = TabShapes.Rounded(r, _radius))
            {
                using (var fb = new SolidBrush(fill))
                {
                    g.FillPath(fb, gp);
                }
                if (hasBorder)
                {
                    using (var pen = new Pen(GhostLine))
                    {
                        g.DrawPath(pen, gp);
                    }
                }
            }

            TextRenderer.DrawText(g, Text, BtnFont, r, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Borderless base for card dialogs: derived classes fill Body and register footer buttons with
    /// AddButtons, while OnPaint draws the caption and outer edge.
    /// </summary>
    internal abstract class CardDialog : Form
    {
        /// <summary>
        /// Window class style that makes Windows draw a drop shadow; it is added in CreateParams
        /// because a form with no border has no frame of its own.
        /// </summary>
        private const int CS_DROPSHADOW = 0x00020000;

        private static readonly Color CardLine = Color.FromArgb(227, 229, 232);
        private static readonly Color CaptionColor = Color.FromArgb(33, 41, 48);
        private static readonly Font CaptionFont = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);

        protected readonly float UiScale;
        protected readonly int PadX;
        protected readonly int PadY;
        protected readonly Panel Body;

        private readonly string _caption;
        private readonly int _captionH;
        private readonly int _footH;
        protected CardButton OkBtn;
        protected CardButton CancelBtn;
        private readonly List<CardButton> _buttons = new List<CardButton>();

        protected CardDialog(float scale, string caption, int clientWidth, int clientHeight)
        {
            UiScale = scale;
            PadX = DpiScale.Px(20, scale);
            PadY = DpiScale.Px(18, scale);
            _captionH = DpiScale.Px(28, scale);
            _footH = DpiScale.Px(50, scale);
            _caption = caption ?? "";

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            KeyPreview = true;
            DoubleBuffered = true;
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            ClientSize = new Size(clientWidth, clientHeight);

            // Body fills the space between caption and footer inside the padding; e.g. with scaled
            // padding 20 and 18, caption 28 and footer 50, a 400×300 client gives Body at (20, 46)
            // sized 360×186 (300 − 36 − 28 − 50).
            Body = new Panel
            {
                Location = new Point(PadX, PadY + _captionH),
                Size = new Size(clientWidth - PadX * 2, clientHeight - PadY * 2 - _captionH - _footH),
                BackColor = Color.White
            };
            Controls.Add(Body);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        /// <summary>
        /// Walks the arguments from last to first, placing each one left of the previous, so the
        /// last argument ends up rightmost. Each button keeps its width or is measured, all share
        /// one height, and the row sits 14 scaled pixels above the bottom edge. Null entries are
        /// skipped without leaving a gap.
        /// </summary>
        protected void AddButtons(params CardButton[] buttons)
        {
            int h = DpiScale.Px(32, UiScale);
            int gap = DpiScale.Px(8, UiScale);
            int right = ClientSize.Width - PadX;
            int top = ClientSize.Height - DpiScale.Px(14, UiScale) - h;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                CardButton b = buttons[i];
                if (b == null) continue;
                int w = b.Width > 0 ? b.Width : CardButton.MeasureWidth(b.Text, UiScale);
                b.Size = new Size(w, h);
                b.Location = new Point(right - w, top);
                right -= (w + gap);
                _buttons.Add(b);
                Controls.Add(b);
            }
            // The first argument becomes the Enter button; the last becomes the Escape button only
            // when two or more are given. E.g. AddButtons(ok, cancel) puts cancel at the right
            // edge with ok to its left; a single button leaves Escape closing the form.
            if (buttons.Length >= 1) OkBtn = buttons[0];
            if (buttons.Length >= 2) CancelBtn = buttons[buttons.Length - 1];
        }

        /// <summary>
        /// Runs before child controls see the key: Escape fires the cancel button or closes, and
        /// Enter fires the OK button when one is set. Returning true marks the key as handled;
        /// other keys take normal processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                if (CancelBtn != null) CancelBtn.Fire(); else Close();
                return true;
            }
            if (keyData == Keys.Enter && OkBtn != null)
            {
                OkBtn.Fire();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears the whole client, draws the caption in the top strip with an ellipsis when
            // too long, then a one-pixel outline, since a borderless form has no visible edge.
            g.Clear(Color.White);
            TextRenderer.DrawText(g, _caption, CaptionFont,
                new Rectangle(PadX, PadY, ClientSize.Width - PadX * 2, _captionH),
                CaptionColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            using (var pen = new Pen(CardLine))
            {
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
