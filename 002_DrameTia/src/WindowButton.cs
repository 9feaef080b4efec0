/*
 * Custom-painted caption button that draws one of four glyphs and tracks hover and press states.
 * The mouse handlers only update _hover and _pressed and then invalidate. OnPaint picks the
 * background from those flags, using red tones and a white glyph for the close kind while hovered,
 * and draws the glyph centred in the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyraBex.AddinClient
{
    /// <summary>主窗口右上角的按钮（最小化 / 最大化 / 关闭）。</summary>
    internal sealed class WindowButton : Control
    {
        private static readonly Color FgIdle = Color.FromArgb(33, 41, 48);       // 符号常态
        private static readonly Color HoverBack = Color.FromArgb(228, 231, 234); // 非关闭 hover
        private static readonly Color PressBack = Color.FromArgb(214, 218, 222);
        private static readonly Color CloseHover = Color.FromArgb(232, 17, 35);  // Win11 系统红
        private static readonly Color ClosePress = Color.FromArgb(197, 14, 31);

        internal enum GlyphKind { Minimize, Maximize, Restore, Close }

        /// <summary>
        /// The auto-property setter does not invalidate, so a changed Kind appears on the next
        /// paint.
        /// </summary>
        internal GlyphKind Kind { get; set; }
        private int GlyphSize { get; set; }
        private bool _hover;
        private bool _pressed;

        internal WindowButton(GlyphKind kind, int glyphSize)
        {
            Kind = kind;
            // A floor of 6 pixels keeps every glyph drawable.
            GlyphSize = Math.Max(6, glyphSize);
            // Double buffering painted entirely in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints on resize because the glyph is centred.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        private bool IsClose => Kind == GlyphKind.Close;

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so dragging off the button does not leave it
        /// drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color bg;
            // Pressed colours show only while the mouse is over the button; without hover the
            // control's BackColor is used.
            if (IsClose)
                bg = _hover ? (_pressed ? ClosePress : CloseHover) : BackColor;
            else
                bg = _hover ? (_pressed ? PressBack : HoverBack) : BackColor;
            using (SolidBrush bb = new SolidBrush(bg))
                g.FillRectangle(bb, ClientRectangle);

            Color fg = (IsClose && _hover) ? Color.White : FgIdle;
            int size = GlyphSize;
            int cx = Width / 2, cy = Height / 2;
            int h = size / 2;
            // AntiAlias 压住 45° 的 X 台阶。
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The pen width is a tenth of the glyph size, with a minimum of 1.
            using (Pen p = new Pen(fg, Math.Max(1f, size / 10f)))
            {
                switch (Kind)
                {
                    case GlyphKind.Minimize:
                        g.DrawLine(p, cx - h, cy, cx + h, cy);
                        break;
                    case GlyphKind.Maximize:
                        g.DrawRectangle(p, cx - h, cy - h, size - 1, size - 1);
                        break;
                    case GlyphKind.Restore:
                        // Restore draws the back square shifted up and right by off, blanks the
                        // part the front square will cover with the background colour, then draws
                        // the front square. For size 10: h is 5 and off is 2, so the back square
                        // sits at (cx-3, cy-7) and the front at (cx-5, cy-3), each 7×7.
                        int off = Math.Max(2, size / 4);
                        g.DrawRectangle(p, cx - h + off, cy - h - off, size - off - 1, size - off - 1);
                        using (SolidBrush bb = new SolidBrush(bg))
                            g.FillRectangle(bb, cx - h, cy - h + off, size - off, h);
                        g.DrawRectangle(p, cx - h, cy - h + off, size - off - 1, size - off - 1);
                        break;
                    case GlyphKind.Close:
                        g.DrawLine(p, cx - h, cy - h, cx + h, cy + h);
                        g.DrawLine(p, cx - h, cy + h, cx + h, cy - h);
                        break;
                }
            }
        }
    }
}
