/*
 * Draws a tab for the tab strip itself. TabItem raises Activated on a left press outside the close
 * box, Closed on a left release inside it or on a middle click of a closable tab, and
 * ContextRequested with screen coordinates on a right release. Painting layers a rounded
 * background when the tab is selected or hovered, a coloured letter badge chosen by icon key, an
 * optional scope dot, the truncated title, and a close cross on closable tabs. All sizes go
 * through DpiScale.Px with the tab's scale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SyraBex.Shared;

namespace SyraBex.AddinClient
{
    /// <summary>标签的作用范围：云端文档、本地文件或其它页面。</summary>
    internal enum TabScope
    {
        None,
        Cloud,
        Local
    }

    /// <summary>标签条上的单个自绘标签：图标 + 标题 + 关闭按钮；工作台标签固定宽、不可关闭。</summary>
    internal sealed class TabItem : Control
    {
        private static readonly Color HoverBack = Color.FromArgb(228, 231, 234);
        private static readonly Color TitleColor = Color.FromArgb(33, 41, 48);
        private static readonly Color CloseHover = Color.FromArgb(214, 218, 222);
        private static readonly Font TitleFont = new Font("Microsoft YaHei UI", 9f);

        private readonly string _iconKey;
        private readonly bool _closable;
        private readonly float _scale;
        private TabScope _scope;
        private string _title = "";
        private bool _selected, _hover, _hoverClose;

        public event Action Activated;
        public event Action Closed;
        /// <summary>右键：参数为屏幕坐标。</summary>
        public event Action<Point> ContextRequested;

        /// <summary>固定宽度（工作台标签）：按 MaxWidth 排在最前，不参与拖拽。</summary>
        internal bool FixedWidth { get; }
        internal int MaxWidth { get; }

        internal bool Selected
        {
            get { return _selected; }
            // The setter skips the repaint when the value has not changed.
            set { if (_selected == value) return; _selected = value; Invalidate(); }
        }

        internal TabItem(string iconKey, bool closable, bool isWorkbench, float scale, TabScope scope)
        {
            _iconKey = iconKey;
            _closable = closable;
            // A zero or negative scale falls back to 1.25.
            _scale = scale > 0 ? scale : 1.25f;
            _scope = scope;
            FixedWidth = isWorkbench;
            // Workbench tabs are capped at 120 logical pixels and other tabs at 220, and each tab
            // starts at its full cap.
            MaxWidth = DpiScale.Px(isWorkbench ? 120 : 220, _scale);
            Width = MaxWidth;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Cursor = Cursors.Hand;
        }

        internal void SetTitle(string title)
        {
            _title = title ?? "";
            Invalidate();
        }

        internal void SetScope(TabScope scope)
        {
            _scope = scope;
            Invalidate();
        }

        internal void SetWidth(int width)
        {
            // Clamps the width between the scaled 48 and MaxWidth, so a request above MaxWidth
            // yields MaxWidth and one below the minimum yields the minimum.
            width = Math.Max(DpiScale.Px(48, _scale), Math.Min(width, MaxWidth));
            if (Width != width) Width = width;
        }

        private int Pad => DpiScale.Px(10, _scale);
        private int IconSize => DpiScale.Px(16, _scale);

        private Rectangle CloseRect
        {
            get
            {
                // Empty for non-closable tabs, so Contains is always false and every click acts on
                // the tab itself.
                if (!_closable) return Rectangle.Empty;
                int s = DpiScale.Px(18, _scale);
                // An 18-scaled-pixel square, vertically centred, whose right edge sits Pad minus 4
                // scaled pixels from the tab's right edge.
                return new Rectangle(Width - Pad - s + DpiScale.Px(4, _scale), (Height - s) / 2, s, s);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Activation fires on press so the switch is immediate; a press on the close box waits
            // for the release instead.
            if (e.Button == MouseButtons.Left && !CloseRect.Contains(e.Location)) Activated?.Invoke();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A left release closes only when it ends inside the close box; a middle click closes
            // a closable tab from anywhere on it.
            if (e.Button == MouseButtons.Left && CloseRect.Contains(e.Location)) Closed?.Invoke();
            else if (e.Button == MouseButtons.Middle && _closable) Closed?.Invoke();
            else if (e.Button == MouseButtons.Right) ContextRequested?.Invoke(PointToScreen(e.Location));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool hc = CloseRect.Contains(e.Location);
            // Repaints only on entering, or when the pointer crosses the close-box edge, rather
            // than on every move.
            if (!_hover || hc != _hoverClose) { _hover = true; _hoverClose = hc; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = _hoverClose = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears to the parent's colour, or to TabStrip.BarBack when there is no parent, so
            // the rounded corners blend with the bar.
            g.Clear(BackColorOfBar());
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (_selected || _hover)
            {
                using (var path = TabShapes.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), DpiScale.Px(8, _scale)))
                using (var b = new SolidBrush(_selected ? Color.White : HoverBack))
                    g.FillPath(b, path);
            }

            int x = Pad, icon = IconSize;
            var iconRect = new Rectangle(x, (Height - icon) / 2, icon, icon);
            DrawIcon(g, iconRect);
            if (_scope != TabScope.None)
            {
                // 作用范围标记：图标右下角小圆点，云端蓝、本地绿
                int d = Math.Max(5, icon / 3);
                using (var b = new SolidBrush(_scope == TabScope.Cloud ? Color.FromArgb(6, 123, 239) : Color.FromArgb(46, 160, 67)))
                using (var pen = new Pen(_selected ? Color.White : BackColorOfBar(), 1.5f))
                {
                    var dot = new Rectangle(iconRect.Right - d + 2, iconRect.Bottom - d + 2, d, d);
                    g.FillEllipse(b, dot);
                    g.DrawEllipse(pen, dot);
                }
            }

            int textLeft = iconRect.Right + DpiScale.Px(6, _scale);
            // The title stops 2 pixels before the close box even when the cross is hidden, so the
            // title width does not jump on hover.
            int textRight = _closable ? CloseRect.Left - 2 : Width - Pad;
            TextRenderer.DrawText(g, _title, TitleFont, new Rectangle(textLeft, 0, Math.Max(0, textRight - textLeft), Height), TitleColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

            if (_closable && (_selected || _hover))
            {
                var cr = CloseRect;
                if (_hoverClose)
                    using (var b = new SolidBrush(CloseHover)) g.FillEllipse(b, cr);
                // Each arm of the cross spans half the box width around the centre; the pen grows
                // with scale but never drops below 1.
                int h = cr.Width / 4;
                using (var pen = new Pen(TitleColor, Math.Max(1f, _scale)))
                {
                    int cx = cr.Left + cr.Width / 2, cy = cr.Top + cr.Height / 2;
                    g.DrawLine(pen, cx - h, cy - h, cx + h, cy + h);
                    g.DrawLine(pen, cx - h, cy + h, cx + h, cy - h);
                }
            }
        }

        private Color BackColorOfBar() => Parent != null ? Parent.BackColor : TabStrip.BarBack;

        /// <summary>按图标键画文件类型徽标（圆角色块 + 首字）。</summary>
        private void DrawIcon(Graphics g, Rectangle r)
        {
            Color c; string letter;
            // Null or unknown keys fall through to the grey dot badge. Several keys share the
            // letter M and differ only in colour.
            switch (_iconKey ?? "")
            {
                case "mindmap": c = Color.FromArgb(255, 138, 0); letter = "M"; break;
                case "flow": c = Color.FromArgb(6, 123, 239); letter = "F"; break;
                case "mindnote": c = Color.FromArgb(124, 92, 250); letter = "N"; break;
                case "markdown": c = Color.FromArgb(33, 41, 48); letter = "M"; break;
                case "ai": c = Color.FromArgb(139, 61, 255); letter = "A"; break;
                case "mermaid": c = Color.FromArgb(255, 54, 112); letter = "M"; break;
                case "latex": c = Color.FromArgb(0, 150, 136); letter = "T"; break;
                case "syrabex_logo": c = Color.FromArgb(30, 144, 255); letter = "S"; break;
                default: c = Color.FromArgb(138, 148, 166); letter = "·"; break;
            }
            using (var path = TabShapes.Rounded(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), Math.Max(2, r.Width / 4)))
            using (var b = new SolidBrush(c))
                g.FillPath(b, path);
            // The letter height is 45% of the badge in pixels, with a minimum of 6; the temporary
            // font is disposed after each draw.
            using (var f = new Font("Segoe UI", Math.Max(6f, r.Height * 0.45f), FontStyle.Bold, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, letter, f, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
