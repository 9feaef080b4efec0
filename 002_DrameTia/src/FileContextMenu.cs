/*
 * Draws a borderless popup menu by hand from a list of MenuEntry items, each either a clickable
 * text row or a thin separator. The constructor measures the labels and stores each row's top
 * offset in _tops. RowRect, RowAt, OnPaint and the mouse handlers all read that stored layout
 * together with the _hot index. ShowAt places and activates the window. It closes on loss of
 * focus, on Escape, or on a left click on a row, and a click runs that row's Click action only
 * after the menu has closed.
 */
namespace SyraBex.AddinClient
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using SyraBex.Shared;

    /// <summary>
    /// 文件行的"更多"下拉菜单(仿画图列表的 #shape-dropdown):
    /// 无边框顶级窗口(DropShadow)+ 白底 + 细分隔线 + 行 34px + hover #ECEFF2,
    /// 框 #E3E5E8,宽 ≥170,点击外部/失焦收起。
    /// 跟随 DPI 缩放。
    /// </summary>
    internal sealed class FileContextMenu : Form
    {
        // ---- 画图列表同款 ----
        private static readonly Color PopupBack = Color.White;
        private static readonly Color PopupLine = Color.FromArgb(227, 229, 232); // #E3E5E8
        private static readonly Color ItemHover = Color.FromArgb(236, 239, 242); // #ECEFF2
        private static readonly Color ItemText = Color.FromArgb(33, 41, 48);     // #212930
        private static readonly Color ItemDanger = Color.FromArgb(229, 72, 77);  // #E5484D
        private static readonly Font ItemFont = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);

        /// <summary>
        /// Window class style bit for the system drop shadow. It only takes effect through
        /// CreateParams, which is read when the window handle is created.
        /// </summary>
        private const int CS_DROPSHADOW = 0x00020000;

        /// <summary>
        /// Row, separator and horizontal padding sizes in pixels, fixed at construction from the
        /// scale factor. The offsets in _tops are built from them once and never recomputed.
        /// </summary>
        private readonly int _rowH;
        private readonly int _sepH;
        private readonly int _padX;

        private readonly List<MenuEntry> _items = new List<MenuEntry>();
        /// <summary>
        /// Top y offset of each entry in client coordinates, matched to _items by index.
        /// </summary>
        private readonly List<int> _tops = new List<int>();
        /// <summary>
        /// Index of the row under the mouse, or -1; OnPaint fills only that row with the hover
        /// colour.
        /// </summary>
        private int _hot = -1;

        internal FileContextMenu(float scale, IEnumerable<MenuEntry> items)
        {
            this._rowH = DpiScale.Px(34, scale);
            this._sepH = DpiScale.Px(9, scale);
            this._padX = DpiScale.Px(14, scale);

            int maxText = 0;
            if (items != null)
            {
                foreach (MenuEntry it in items)
                {
                    // Null entries are dropped here, so every later index into _items refers to a
                    // real entry.
                    if (it == null)
                    {
                        continue;
                    }

                    this._items.Add(it);
                    // Only text rows count toward the widest label.
                    if (!it.Separator)
                    {
                        maxText = Math.Max(maxText, TextRenderer.MeasureText(it.Text ?? "", ItemFont).Width);
                    }
                }
            }

            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = PopupBack;
            this.Cursor = Cursors.Hand;
            this.KeyPreview = true;
            this.DoubleBuffered = true;

            // 行布局(1px 边框起始)。
            int acc = 1;
            // Rows stack from y=1 to leave room for the 1px border. For example, with rows of 34
            // and separators of 9, the entries row, separator, row get tops 1, 35 and 44, and acc
            // ends at 78.
            foreach (MenuEntry it in this._items)
            {
                this._tops.Add(acc);
                acc += it.Separator ? this._sepH : this._rowH;
            }
            // With no entries the menu still gets one blank row of height, so it does not shrink
            // to just its border.
            if (this._items.Count == 0)
            {
                this._tops.Add(1);
                acc = 1 + this._rowH;
            }

            // Width is the scaled 170 minimum or the widest label plus padding on both sides plus
            // 6, whichever is larger; a 100px label with 14px padding gives 134, so 170 wins.
            // Height adds 1 for the bottom border, giving 79 in the example above.
            int w = Math.Max(DpiScale.Px(170, scale), maxText + this._padX * 2 + 6);
            this.ClientSize = new Size(w, acc + 1);
        }

        /// <summary>无边框顶级窗口也启用 DropShadow,获得系统阴影。</summary>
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
        /// By default the menu extends right and down from the screen point; alignRight puts its
        /// right edge at the point instead. It is then shifted to stay inside the working area of
        /// that screen, keeping a 4px margin.
        /// </summary>
        internal void ShowAt(Form owner, Point screenPt, bool alignRight = false)
        {
            // A failure to set Owner is ignored, so the menu still appears.
            try
            {
                this.Owner = owner;
            }
            catch
            {
            }

            // 尽量别超出当前屏幕工作区。
            Rectangle wa = Screen.FromPoint(screenPt).WorkingArea;

            int left = alignRight ? screenPt.X - this.Width : screenPt.X;
            // Overflowing the right edge flips the menu to the left of the point. For example, X
            // 1900, width 170 and a right edge of 1920 give left 1730, clamped to the left margin.
            if (left + this.Width > wa.Right)
            {
                left = Math.Max(wa.Left + 4, screenPt.X - this.Width);
            }
            else if (left < wa.Left + 4)
            {
                left = wa.Left + 4;
            }

            int top = screenPt.Y;
            // Overflowing the bottom flips the menu above the point, clamped to the top margin.
            if (top + this.Height > wa.Bottom)
            {
                top = Math.Max(wa.Top + 4, screenPt.Y - this.Height);
            }

            this.Location = new Point(left, top);
            this.Show();
            // Activating gives the menu focus, so a later click elsewhere deactivates it and
            // OnDeactivate closes it.
            this.Activate();
        }

        /// <summary>
        /// Any loss of focus closes the menu without choosing an item.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            this.Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                this.Close();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private Rectangle RowRect(int index)
        {
            // Rows are inset 1px on each side so hover fills leave the border visible; an index
            // outside _tops falls back to the first top.
            int top = index >= 0 && index < this._tops.Count ? this._tops[index] : 1;
            int h = (index >= 0 && index < this._items.Count && this._items[index].Separator) ? this._sepH : this._rowH;
            return new Rectangle(1, top, this.ClientSize.Width - 2, h);
        }

        /// <summary>纯分隔线行不可交互。</summary>
        private int RowAt(Point p)
        {
            // Separators are skipped, so a point over one returns -1 and that row neither
            // highlights nor clicks.
            for (int i = 0; i < this._items.Count; i++)
            {
                if (this._items[i].Separator)
                {
                    continue;
                }

                if (this.RowRect(i).Contains(p))
                {
                    return i;
                }
            }

            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int idx = this.RowAt(e.Location);
            // Repaints only when the hot row changes, not on every move.
            if (idx != this._hot)
            {
                this._hot = idx;
                this.Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (this._hot != -1)
            {
                this._hot = -1;
                this.Invalidate();
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            int idx = this.RowAt(e.Location);
            if (idx < 0)
            {
                return;
            }

            // The action is read before Close and run after it, so the menu is already gone when
            // it runs. Any exception it throws is logged and not passed on.
            Action action = this._items[idx].Click;
            this.Close();
            if (action != null)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    ClientHost.Log("文件菜单动作异常: " + ex.Message);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(PopupBack);

            for (int i = 0; i < this._items.Count; i++)
            {
                MenuEntry it = this._items[i];
                Rectangle rc = this.RowRect(i);

                if (it.Separator)
                {
                    // A separator is a single line at mid-height, inset by the horizontal padding.
                    int y = rc.Top + rc.Height / 2;
                    using (Pen line = new Pen(PopupLine))
                    {
                        g.DrawLine(line, rc.Left + this._padX, y, rc.Right - this._padX, y);
                    }

                    continue;
                }

                if (i == this._hot)
                {
                    using (SolidBrush bh = new SolidBrush(ItemHover))
                    {
                        g.FillRectangle(bh, rc);
                    }
                }

                // Text is clipped to the padded row and ends in an ellipsis when too long. A '&'
                // is drawn as-is, not as a mnemonic, and Danger entries use the red colour.
                TextRenderer.DrawText(
                    g,
                    it.Text ?? "",
                    ItemFont,
                    new Rectangle(rc.Left + this._padX, rc.Top, rc.Width - this._padX * 2, rc.Height),
                    it.Danger ? ItemDanger : ItemText,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }

            // The border is drawn last so it sits above any row fill at the edges.
            using (Pen border = new Pen(PopupLine))
            {
                g.DrawRectangle(border, 0, 0, this.Width - 1, this.Height - 1);
            }
        }
    }
}
