/*
 * Shows a borderless drop-down listing four new-file types and reports the chosen type's category
 * string to a callback. Names and Categories are parallel arrays: the row index found by RowAt
 * picks both the label drawn in OnPaint and the category passed on a click. ShowBelow positions
 * and activates the popup. Losing activation, pressing Escape or clicking a row closes it, and the
 * hovered row in _hot drives repainting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyraBex.AddinClient
{
    /// <summary>新建按钮的下拉菜单：四种文件类型。</summary>
    internal sealed class NewFilePopup : Form
    {
        private static readonly Color PopupBack = Color.White;
        private static readonly Color PopupLine = Color.FromArgb(227, 229, 232);
        private static readonly Color ItemHover = Color.FromArgb(236, 239, 242);
        private static readonly Color ItemText = Color.FromArgb(33, 41, 48);
        private static readonly Font ItemFont = new Font("Microsoft YaHei UI", 9f);
        /// <summary>
        /// Parallel to Categories by index, so both arrays must keep the same length and order. The
        /// row count comes from Names, while the pick reads from Categories.
        /// </summary>
        private static readonly string[] Names = { "思维导图", "流程图", "思维笔记", "Markdown" };
        private static readonly string[] Categories = { "mind_free", "flowbase", "outline", "markdown" };
        private const int CS_DROPSHADOW = 0x00020000;

        private readonly Action<string> _onPick;
        private readonly int _rowH;
        private readonly int _padX;
        /// <summary>
        /// Index of the hovered row, or -1 when no row is hovered.
        /// </summary>
        private int _hot = -1;

        internal NewFilePopup(float scale, Action<string> onPick)
        {
            _onPick = onPick;
            _rowH = Shared.DpiScale.Px(36, scale);
            _padX = Shared.DpiScale.Px(14, scale);
            int w = Shared.DpiScale.Px(170, scale);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;        // 不出现在任务栏
            StartPosition = FormStartPosition.Manual;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = PopupBack;
            Cursor = Cursors.Hand;
            KeyPreview = true;
            DoubleBuffered = true;
            // Height is one row per entry plus 2 for the 1 px border at the top and bottom;
            // RowRect starts the rows at y = 1.
            ClientSize = new Size(w, _rowH * Names.Length + 2);
        }

        protected override CreateParams CreateParams
        {
            get { var p = base.CreateParams; p.ClassStyle |= CS_DROPSHADOW; return p; }
        }

        /// <summary>
        /// Places the popup at the anchor, shifted so it stays 4 px inside the screen's working
        /// area. It flips above the anchor when it would run past the bottom.
        /// </summary>
        internal void ShowBelow(Form owner, Point anchorScreen)
        {
            try { Owner = owner; } catch { }
            var wa = Screen.FromPoint(anchorScreen).WorkingArea;
            int x = Math.Min(anchorScreen.X, wa.Right - Width - 4);
            x = Math.Max(wa.Left + 4, x);
            int y = anchorScreen.Y + 1;
            if (y + Height > wa.Bottom) y = Math.Max(wa.Top + 4, anchorScreen.Y - Height - 1);
            Location = new Point(x, y);
            Show();
            // Activation is needed so that OnDeactivate fires when the user clicks elsewhere,
            // which closes the popup.
            Activate();
        }

        /// <summary>
        /// Any loss of activation closes the popup, including a click back on the owner window.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private Rectangle RowRect(int index)
        {
            // With 36 px rows, row 2 spans y 73..108, inset 1 px from the left and right edges.
            return new Rectangle(1, 1 + index * _rowH, ClientSize.Width - 2, _rowH);
        }

        private int RowAt(Point p)
        {
            for (int i = 0; i < Names.Length; i++)
                if (RowRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = RowAt(e.Location);
            if (h != _hot)
            {
                _hot = h;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hot != -1)
            {
                _hot = -1;
                Invalidate();
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int idx = RowAt(e.Location);
            // Clicks on the border outside every row are ignored.
            if (idx < 0) return;
            // The popup closes before the callback runs, so it is already gone when the caller
            // reacts. Exceptions from the callback are swallowed.
            Close();
            try { _onPick?.Invoke(Categories[idx]); } catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(PopupBack);
            for (int i = 0; i < Names.Length; i++)
            {
                Rectangle row = RowRect(i);
                if (i == _hot)
                {
                    using (var b = new SolidBrush(ItemHover)) g.FillRectangle(b, row);
                }
                TextRenderer.DrawText(g, Names[i], ItemFont,
                    new Rectangle(row.Left + _padX, row.Top, row.Width - _padX * 2, row.Height),
                    ItemText, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            // The outline is drawn last so the hover fill never covers it.
            using (var pen = new Pen(PopupLine)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
