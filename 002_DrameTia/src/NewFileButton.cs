/*
 * Paints the tab strip's plus button itself. Mouse enter, leave, down and up set two flags and
 * invalidate, and OnPaint reads the flags to fill a rounded square (the press colour takes
 * priority over the hover colour) before drawing the cross.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyraBex.AddinClient
{
    /// <summary>标签条末尾的「+」新建按钮：悬停圆角底色，点击由 Click 事件转给标签条。</summary>
    internal sealed class NewFileButton : Control
    {
        private static readonly Color Glyph = Color.FromArgb(33, 41, 48);
        private static readonly Color HoverBack = Color.FromArgb(228, 231, 234);
        private static readonly Color PressBack = Color.FromArgb(214, 218, 222);
        private readonly int _glyphSize;
        private bool _hover, _pressed;

        /// <param name="glyphSize">「+」号边长（像素）。</param>
        internal NewFileButton(int glyphSize)
        {
            // Sizes below 6 are raised to 6 so the cross keeps visible arms.
            _glyphSize = Math.Max(6, glyphSize);
            // Double-buffered user painting with redraw on resize keeps hover repaints from
            // flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so pressing and then dragging out does not leave
        /// the pressed fill behind.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The square is inset 4 pixels from the smaller side and centred. For example, a 32x28
            // control gets a 24-pixel square at (4,2). Very small controls give side <= 0 and skip
            // the fill.
            int side = Math.Min(Width, Height) - 4;
            if ((_hover || _pressed) && side > 0)
            {
                using (var path = TabShapes.Rounded(new Rectangle((Width - side) / 2, (Height - side) / 2, side, side), 6))
                using (var b = new SolidBrush(_pressed ? PressBack : HoverBack))
                    g.FillPath(b, path);
            }
            // h is half the glyph size, so each arm spans about the glyph size across the centre;
            // an odd size loses one pixel, so 9 gives arms of 8.
            int h = _glyphSize / 2, cx = Width / 2, cy = Height / 2;
            using (var pen = new Pen(Glyph, 1.5f))
            {
                g.DrawLine(pen, cx - h, cy, cx + h, cy);
                g.DrawLine(pen, cx, cy - h, cx, cy + h);
            }
        }
    }
}
