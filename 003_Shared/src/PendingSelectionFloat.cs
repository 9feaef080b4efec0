/*
 * Shows a small borderless, topmost window near the cursor that offers a pending text selection,
 * with links to use it, ignore it or stop these prompts. ShowAt only records the anchor point,
 * owner handle, document name and label text, then restarts a 150 ms timer. The timer's tick stops
 * the timer and calls ShowNow, so several ShowAt calls within that delay collapse into one display
 * at the latest position. CancelPendingShow and CheckDocumentOwnership stop the timer, and
 * CheckDocumentOwnership also hides the window when the active document has changed. Callers react
 * through the three Action properties.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// 划词浮标：侧边栏输入框已被用户编辑时，新的选中文本不直接覆盖，而是在光标旁吸附一个小窗，
    /// 提供「使用 / 忽略 / 不再提示」。不抢焦点；绑定弹出时的文档，活动文档变化时关闭。
    /// </summary>
    public class PendingSelectionFloat : Form
    {
        private readonly Label _text;
        // 延迟挂靠：选区稳定后再弹，期间可被 CancelPendingShow 取消
        private readonly Timer _showTimer = new Timer { Interval = 150 };
        private Point _anchor;
        private IntPtr _ownerHwnd;
        /// <summary>
        /// An empty name means the window is bound to no document, and CheckDocumentOwnership then
        /// never closes it.
        /// </summary>
        private string _docName = "";

        public Action OnUse { get; set; }
        public Action OnDiscard { get; set; }
        public Action OnDisable { get; set; }

        public PendingSelectionFloat()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            Padding = new Padding(10, 6, 6, 6);

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            _text = new Label { AutoSize = true, MaximumSize = new Size(280, 0), ForeColor = Color.FromArgb(33, 41, 48), Margin = new Padding(0, 4, 8, 0) };
            row.Controls.Add(_text);
            row.Controls.Add(MakeLink("使用", () => OnUse?.Invoke()));
            row.Controls.Add(MakeLink("忽略", () => OnDiscard?.Invoke()));
            // Only this link hides the window and cancels a pending show before its callback runs;
            // the use and ignore links just invoke their callbacks and leave the window as it is.
            row.Controls.Add(MakeLink("不再提示", () => { CancelPendingShow(); Hide(); OnDisable?.Invoke(); }));
            Controls.Add(row);

            _showTimer.Tick += (s, e) => { _showTimer.Stop(); ShowNow(); };
        }

        // 显示时不激活，避免把焦点从 Word / 侧边栏抢走
        protected override bool ShowWithoutActivation => true;

        /// <summary>在屏幕坐标 pt 旁显示选中文本预览；owner 为宿主窗口句柄，docName 为弹出时的活动文档。</summary>
        public void ShowAt(Point pt, string text, IntPtr owner = default(IntPtr), string docName = null)
        {
            _anchor = pt;
            _ownerHwnd = owner;
            _docName = docName ?? "";
            _text.Text = "使用选中内容：" + (text ?? "");
            // Stopping and then starting restarts the delay, so a new selection inside the 150 ms
            // pushes the display back and only the last call reaches ShowNow.
            _showTimer.Stop();
            _showTimer.Start();
        }

        /// <summary>取消尚未弹出的延迟显示。</summary>
        public void CancelPendingShow()
        {
            _showTimer.Stop();
        }

        /// <summary>活动文档与弹出时绑定的文档不一致时关闭（并取消待弹）。</summary>
        public void CheckDocumentOwnership(string currentDocName)
        {
            // The comparison ignores case and treats a null current name as empty, so a bound
            // window closes when no document is active.
            if (_docName.Length == 0 || string.Equals(_docName, currentDocName ?? "", StringComparison.OrdinalIgnoreCase)) return;
            CancelPendingShow();
            Hide();
        }

        private void ShowNow()
        {
            Size size = GetPreferredSize(Size.Empty);
            Rectangle area = Screen.FromPoint(_anchor).WorkingArea;
            // Places the window 12 px right of and 18 px below the anchor, clamped to the working
            // area; e.g. anchor X=1900 on an area whose Right is 1920, with a 150-wide window,
            // gives min(1912, 1770) = 1770.
            Location = new Point(Math.Max(area.Left, Math.Min(_anchor.X + 12, area.Right - size.Width)),
                                 Math.Max(area.Top, Math.Min(_anchor.Y + 18, area.Bottom - size.Height)));
            // A window that is already visible is only moved and is not shown again.
            if (Visible) return;
            try
            {
                // Shows the window owned by the host handle; if that throws, control falls through
                // to an unowned Show.
                if (_ownerHwnd != IntPtr.Zero) { Show(new OwnerWindow(_ownerHwnd)); return; }
            }
            catch { }
            Show();
        }

        private static LinkLabel MakeLink(string caption, Action onClick)
        {
            var link = new LinkLabel { Text = caption, AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(4, 4, 4, 0) };
            link.LinkClicked += (s, e) => onClick();
            return link;
        }

        /// <summary>
        /// Wraps a raw window handle as IWin32Window so that Show(owner) can take it.
        /// </summary>
        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
