using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace SyraBex.Shared
{
    /// <summary>
    /// Lightweight WinForms Form hosting a WebView2 instance.
    /// Used as a modal popup with pure web UI inside.
    /// </summary>
    public class ModalWebViewForm : Form
    {
        private readonly WebView2 _webView;
        private readonly Panel _content;

        public ModalWebViewForm()
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.White;
            ShowIcon = false;
            // Apply the popup logo so the window does not show the host app's own icon.
            Icon = PopupLogoIcon.Icon;

            // Native chrome: only the standard Close button is shown.
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = true;

            _content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            _webView = new WebView2 { Dock = DockStyle.Fill, BackColor = Color.White };
            _content.Controls.Add(_webView);
            Controls.Add(_content);
        }

        /// <summary>
        /// Field order mirrors the Win32 MINMAXINFO layout and is marshalled in this order, so
        /// reordering would corrupt the sizes Windows reads back.
        /// </summary>
        private struct MinMaxInfo
        {
            public NativePt ptReserved;
            public NativePt ptMaxSize;
            public NativePt ptMaxPosition;
            public NativePt ptMinTrackSize;
            public NativePt ptMaxTrackSize;
        }
        /// <summary>
        /// Two 32-bit ints, matching the Win32 POINT layout.
        /// </summary>
        private struct NativePt { public int X; public int Y; }

        private const int WM_NCLBUTTONDBLCLK = 0xA3;
        // In captionless mode the top edge of the non-client frame is given to the
        // client area, so the page can render its own title bar.
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_GETMINMAXINFO = 0x0024;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        private const int WM_SETICON = 0x0080;
        private const int ICON_SMALL = 0;
        private const int ICON_BIG = 1;

        protected override void WndProc(ref Message m)
        {
            // Disable double-click-to-maximize on title bar.
            if (m.Msg == WM_NCLBUTTONDBLCLK)
            {
                // Swallowing this message also prevents a double-click restore.
                return;
            }
            // Captionless mode: keep the original top edge of the window as the top
            // of the client area.
            if (Captionless && m.Msg == WM_NCCALCSIZE
                && m.WParam != IntPtr.Zero
                && FormBorderStyle != FormBorderStyle.None
                && WindowState != FormWindowState.Maximized)
            {
                try
                {
                    // With WParam nonzero, LParam starts with the proposed window RECT. Read as a
                    // Rectangle, the four ints are left, top, right, bottom, so only Y can be
                    // edited safely: Width and Height here hold right and bottom.
                    Rectangle before = (Rectangle)Marshal.PtrToStructure(m.LParam, typeof(Rectangle));
                    int topBefore = before.Top;
                    // The base handler subtracts the standard frame on every side. Only the top is
                    // restored afterwards, so the side and bottom resize borders stay.
                    base.WndProc(ref m);
                    Rectangle r = (Rectangle)Marshal.PtrToStructure(m.LParam, typeof(Rectangle));
                    r.Y = topBefore;   // ignore the standard non-client top frame, let the page see the edge
                    Marshal.StructureToPtr(r, m.LParam, true);
                    // Zero keeps the client rectangle as written.
                    m.Result = IntPtr.Zero;
                    return;
                }
                catch { /* fall through */ }
            }
            if (m.Msg == WM_GETMINMAXINFO)
            {
                try
                {
                    // The maximized size and the largest drag size are clamped to the working area
                    // of the window's current monitor, so the taskbar stays visible. ptMaxPosition
                    // is relative to the monitor origin: with a 48 px taskbar on the left it is X
                    // = 48. On any failure the message gets default handling.
                    Screen screen = Screen.FromHandle(Handle);
                    Rectangle work = screen.WorkingArea;
                    Rectangle bounds = screen.Bounds;
                    MinMaxInfo mmi = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));
                    mmi.ptMaxSize = new NativePt { X = work.Width, Y = work.Height };
                    mmi.ptMaxPosition = new NativePt { X = work.X - bounds.X, Y = work.Y - bounds.Y };
                    mmi.ptMaxTrackSize = new NativePt { X = work.Width, Y = work.Height };
                    Marshal.StructureToPtr(mmi, m.LParam, true);
                    m.Result = IntPtr.Zero;
                    return;
                }
                catch { /* fall through */ }
            }
            base.WndProc(ref m);
        }

        public WebView2 WebView { get { return _webView; } }
        public Panel Content { get { return _content; } }

        /// <summary>
        /// When true, the OS title bar is hidden while the form keeps its resize edges,
        /// so the hosted page can render its own title bar.
        /// </summary>
        public bool Captionless { get; set; }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The icon is null when the embedded PNG is missing, and then no icon is sent. Both
            // the big and small icons are set directly on the native window.
            Icon icon = PopupLogoIcon.Icon;
            if (icon != null)
            {
                SendMessage(Handle, WM_SETICON, (IntPtr)ICON_BIG, icon.Handle);
                SendMessage(Handle, WM_SETICON, (IntPtr)ICON_SMALL, icon.Handle);
            }
        }
    }
}
