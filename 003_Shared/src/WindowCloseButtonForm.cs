using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// Tiny borderless window that draws an X circle and delegates clicks back via the
    /// <see cref="Clicked"/> event. Floated as a 40x40 native window in a popup's corner.
    /// Designed to be short-lived — show / position per popup, dispose when popup closes.
    /// </summary>
    public class WindowCloseButtonForm : Form
    {
        /// <summary>
        /// Raised only for left-button clicks. An exception thrown by a handler is swallowed.
        /// </summary>
        public event EventHandler Clicked;

        private bool _hover;

        public WindowCloseButtonForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Keeps the button above the popup it floats over.
            TopMost = true;
            Size = new Size(40, 40);

            Cursor = Cursors.Hand; // hand pointer on hover

            // Smooth repaint on hover transitions.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);

            // Round window region so the form itself looks like a circle.
            using (GraphicsPath path = new GraphicsPath())
            {
                // Inset by 1 px in the 40x40 window. This must match the rectangle filled in
                // OnPaint, so change the two together.
                path.AddEllipse(1, 1, 38, 38);
                Region = new Region(path);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            // Repaints so the hover colours apply at once.
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                try { Clicked?.Invoke(this, EventArgs.Empty); } catch { }
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // White circle fill (light red on hover)
            Rectangle rect = new Rectangle(1, 1, 38, 38);
            using (SolidBrush white = new SolidBrush(_hover ? Color.FromArgb(255, 231, 231) : Color.White))
                g.FillEllipse(white, rect);

            // Grey X (or red on hover)
            Color xColor = _hover ? Color.FromArgb(200, 60, 60) : Color.FromArgb(120, 120, 120);
            using (Pen pen = new Pen(xColor, 2.2f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // The cross runs from 14 to 26 on both axes, centred on 20 in the 40 px window.
                // These coordinates scale with neither DPI nor Size.
                g.DrawLine(pen, 14f, 14f, 26f, 26f);
                g.DrawLine(pen, 26f, 14f, 14f, 26f);
            }
        }
    }
}
