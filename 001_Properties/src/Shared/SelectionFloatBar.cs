/*
 * Shows a small borderless, topmost bar just below and to the right of the mouse release point,
 * with a drop-down of chart commands beneath it, without taking focus from Word. Two FloatWindow
 * forms are created with the object. WarmUp sizes them and forces their native handles, ShowAt
 * places the bar, and HandleExternalClick toggles the menu. A menu item click hides both windows,
 * raises CommandClicked with its command, and then calls ReclaimFocus. A host mouse hook can use
 * HitTest and IsOwnWindow to tell which clicks land on these windows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// 划选文字后在松手处浮出的「AI生成」小工具栏，不抢 Word 的焦点：点它展开图类菜单，点菜单项引发 CommandClicked(命令)。
    /// 工具栏上的点击由宿主的鼠标钩子吞掉，再经 HandleExternalClick 转交；菜单直接接收点击。
    /// </summary>
    public sealed class SelectionFloatBar
    {
        /// <summary>划词生成的图类：命令（ThisAddIn.ExecuteAiMenuCommand 认的值）与菜单文字</summary>
        internal static readonly (string Command, string Label)[] Commands =
        {
            ("mind", "思维导图"), ("flow", "流程图"), ("arch", "架构图"),
            ("swimlane", "泳道图"), ("sequence", "时序图"), ("er", "ER图"),
        };

        /// <summary>
        /// The menu height is ItemHeight per command plus 2 for the one-pixel padding on each edge:
        /// 6 × 28 + 2 = 170.
        /// </summary>
        const int ItemHeight = 28;
        readonly FloatWindow _bar = new FloatWindow();
        readonly FloatWindow _menu = new FloatWindow();
        readonly Label _caption;

        public event Action<string> CommandClicked;

        /// <summary>菜单项执行后把焦点交还 Word</summary>
        public Action ReclaimFocus { get; set; }

        public bool MenuOpen => _menu.Visible;

        public SelectionFloatBar()
        {
            _caption = new Label { Text = "AI生成 ▾", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(107, 79, 187), Cursor = Cursors.Hand };
            _caption.Click += (s, e) => HandleExternalClick();   // 钩子没装上时点击直接落到这里
            _bar.Controls.Add(_caption);
            foreach (var (command, label) in Commands)
            {
                var item = new Label { Text = label, Dock = DockStyle.Top, Height = ItemHeight, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Cursor = Cursors.Hand };
                item.MouseEnter += (s, e) => item.BackColor = Color.FromArgb(240, 236, 250);
                item.MouseLeave += (s, e) => item.BackColor = Color.Empty;
                item.Click += (s, e) =>
                {
                    // Hiding comes first, so both windows are already gone when the command
                    // handler runs.
                    HideToolbar();
                    CommandClicked?.Invoke(command);
                    ReclaimFocus?.Invoke();
                };
                _menu.Controls.Add(item);
                // Docked controls are laid out by z-order, so moving each new item to the front
                // keeps the menu in Commands order; without this the list would appear reversed.
                item.BringToFront();
            }
        }

        /// <summary>提前建好窗口句柄并量好尺寸，首次弹出时不闪、文字不跳</summary>
        public void WarmUp(Point near)
        {
            // The bar is the measured caption plus 24 px of width and 12 px of height; the menu is
            // as wide as the bar but at least 120 px.
            var text = TextRenderer.MeasureText(_caption.Text, _caption.Font);
            _bar.Size = new Size(text.Width + 24, text.Height + 12);
            _menu.Size = new Size(Math.Max(_bar.Width, 120), ItemHeight * Commands.Length + 2);
            _bar.Location = _menu.Location = near;
            // Reading Handle creates each native window without showing it.
            _ = _bar.Handle;
            _ = _menu.Handle;
        }

        /// <summary>在松手点 (x, y) 右下方浮出工具栏</summary>
        public void ShowAt(int x, int y)
        {
            // If WarmUp was never called, the first ShowAt sizes and creates the windows at this
            // point.
            if (!_bar.IsHandleCreated) WarmUp(new Point(x, y));
            CloseMenu();
            _bar.Location = new Point(x + 6, y + 10);
            if (!_bar.Visible) _bar.Show();
        }

        public void HideToolbar()
        {
            CloseMenu();
            if (_bar.Visible) _bar.Hide();
        }

        public void CloseMenu()
        {
            if (_menu.Visible) _menu.Hide();
        }

        /// <summary>屏幕坐标是否落在可见的工具栏上</summary>
        public bool HitTest(int x, int y) => _bar.Visible && _bar.Bounds.Contains(x, y);

        /// <summary>顶层窗口句柄是否为工具栏或菜单</summary>
        public bool IsOwnWindow(IntPtr hwnd) =>
            hwnd != IntPtr.Zero && (_bar.IsHandleCreated && hwnd == _bar.Handle || _menu.IsHandleCreated && hwnd == _menu.Handle);

        /// <summary>工具栏被点击（钩子转交）：展开或收起菜单</summary>
        public void HandleExternalClick()
        {
            // A click while the menu is open closes it; otherwise the menu opens aligned with the
            // bar's left edge, 2 px below the bar.
            if (MenuOpen) { CloseMenu(); return; }
            _menu.Location = new Point(_bar.Left, _bar.Bottom + 2);
            _menu.Show();
        }

        // 无边框、置顶、不激活、不进任务栏的小窗
        sealed class FloatWindow : Form
        {
            public FloatWindow()
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                BackColor = Color.White;
                Padding = new Padding(1);
            }

            /// <summary>
            /// Showing without activation lets Word keep the focus when the bar or the menu
            /// appears.
            /// </summary>
            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000008; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                    return cp;
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // This draws a one-pixel light grey frame; Padding(1) keeps the docked labels from
                // covering it.
                ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.FromArgb(220, 220, 220), ButtonBorderStyle.Solid);
            }
        }
    }
}
