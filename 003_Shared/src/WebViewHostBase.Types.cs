/*
 * Declares nested helper types for the WebView host. HostInfo is a bag of delegates and settings
 * supplied by the platform side, and two small records hold a window's saved full-screen state and
 * the parts of a dialog shell. ResizableBorderForm is a form without a title bar that clips itself
 * to a rounded shape, draws an optional outline, and works out resize and drag zones itself. Its
 * region is rebuilt whenever the handle is created or the size changes, and WndProc reshapes the
 * non-client area and caps the maximized size to the screen's working area.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SyraBex.Shared.Offline;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Svg;

namespace SyraBex.Shared
{
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
        /// <summary>由具体端（Drawio/OfficeDoc）注入的宿主能力。</summary>
        public class HostInfo
        {
            public string PlatformName;       // 'Drawio' | 'Office'
            public string AddinUAFlag;        // UA 后缀，如 'SyraBex.AddIn.Drawio' | 'SyraBex.AddIn.Office'
            public string AddinEnvScript;     // 注入页面的环境脚本
            public IImageHost ImageHost;      // 按平台 (nativeW, nativeH, zoomLevel)
            public Action<string> InvalidateRibbonControl;
            public Action InvalidateRibbonAll;
            public Func<object> GetActiveWindow;
            public Action HideSidebar;
            // 带参数版 Markdown 插入器：(plaintext, sourceKind=null|"office"|"wps")
            public Action<string, string> MarkdownInserter;
            // 当前文档提供器（Drawio/Office 自行注入）：用于对话框内嵌打开时绑定其生命周期
            public Func<object> ActiveDocumentProvider;
            public Func<Microsoft.Office.Tools.CustomTaskPaneCollection> GetCustomTaskPanes; // 宿主的任务窗格集合（侧边栏）
        }

        /// <summary>
        /// Snapshot of a window's border style, bounds and topmost flag, which is enough to put
        /// those three properties back.
        /// </summary>
        private sealed class FullScreenState
        {
            public FormBorderStyle Border;
            public Rectangle Bounds;
            public bool TopMost;
        }

        /// <summary>
        /// Groups a dialog form with its content panel, a WebView2 control and a side bar panel
        /// with that bar's width.
        /// </summary>
        private sealed class DialogShell
        {
            public Form Form;
            public Panel Content;
            public WebView2 WebView;
            public Panel SideBar;
            public int SideWidth;
        }

        // 可拖拽调整大小的无边框窗体
        private partial class ResizableBorderForm : Form
        {
            /// <summary>
            /// Mirrors the Win32 MINMAXINFO layout as five POINT fields in this exact order,
            /// because the marshaller copies the fields by position.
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
            /// Matches Win32 POINT as two 32-bit ints.
            /// </summary>
            private struct NativePt { public int X; public int Y; }

            private const int WM_NCCALCSIZE = 0x0083;
            private const int WM_NCHITTEST = 0x0084;
            private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
                              HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
            private const int HTCAPTION = 2;
            /// <summary>
            /// Width in client pixels of the band along each edge that hit-testing treats as a
            /// resize handle.
            /// </summary>
            private const int ResizeBorderWidth = 10;
            private const int _cornerRadius = 12;
            private const int WM_GETMINMAXINFO = 0x0024;

            public ResizableBorderForm()
            {
                BackColor = Color.White;
                Icon = PopupLogoIcon.Icon;
                // ResizeRedraw with UserPaint repaints the whole client area on every resize, so
                // the outline drawn in OnPaint follows the new size and does not leave stale
                // edges.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            }

            public Color? BorderColor { get; set; }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (FormBorderStyle == FormBorderStyle.None && BorderColor != null && WindowState != FormWindowState.Maximized)
                {
                    var r = ClientRectangle;
                    using (var p = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        // With radius 12 each arc sits in a 24 px square, and the arcs starting at
                        // 180, 270, 0 and 90 degrees run clockwise from the top-left corner.
                        int d = _cornerRadius * 2;
                        p.AddArc(0, 0, d, d, 180, 90);
                        p.AddArc(r.Width - d, 0, d, d, 270, 90);
                        p.AddArc(r.Width - d, r.Height - d, d, d, 0, 90);
                        p.AddArc(0, r.Height - d, d, d, 90, 90);
                        p.CloseFigure();
                        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        // Inset alignment keeps the 1 px stroke inside the path, so clipping to
                        // the same path in UpdateRegion does not cut it off.
                        using (var pen = new Pen(BorderColor.Value, 1f)) { pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset; e.Graphics.DrawPath(pen, p); }
                    }
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                UpdateRegion();
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                UpdateRegion();
            }

            private void UpdateRegion()
            {
                // 无边框且未最大化时才裁切圆角
                if (FormBorderStyle != FormBorderStyle.None || WindowState == FormWindowState.Maximized)
                {
                    // Dropping the region gives back a plain rectangular window when it is
                    // bordered or maximized.
                    if (Region != null) { Region.Dispose(); Region = null; }
                    return;
                }
                var r = ClientRectangle;
                // When the client area is too small, for example before layout or while minimized,
                // the previous region is kept.
                if (r.Width <= 1 || r.Height <= 1) return;
                using (var p = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    int d = _cornerRadius * 2;
                    p.AddArc(0, 0, d, d, 180, 90);
                    p.AddArc(r.Width - d, 0, d, d, 270, 90);
                    p.AddArc(r.Width - d, r.Height - d, d, d, 0, 90);
                    p.AddArc(0, r.Height - d, d, d, 90, 90);
                    p.CloseFigure();
                    // The old region is disposed only after the new one is assigned, so the form
                    // never refers to a disposed region.
                    var old = Region;
                    Region = new Region(p);
                    if (old != null) old.Dispose();
                }
            }

            protected override void WndProc(ref Message m)
            {
                bool chrome = FormBorderStyle != FormBorderStyle.None && WindowState != FormWindowState.Maximized;

                // A nonzero WParam means LParam points at a structure that begins with the
                // proposed window RECT. Reading it as a Rectangle works here because only the
                // second int is used, and that int is the top edge in both layouts.
                if (m.Msg == WM_NCCALCSIZE && chrome && m.WParam != IntPtr.Zero)
                {
                    // 保留系统边框计算，仅让客户区顶部铺满窗口（去掉系统标题条）
                    var rc = (Rectangle)Marshal.PtrToStructure(m.LParam, typeof(Rectangle));
                    int oldTop = rc.Top;
                    // The base call works out the client area with the normal frame. Putting the
                    // top back to the window's top stretches the client area over the caption
                    // strip, while the left, right and bottom frame stay.
                    base.WndProc(ref m);
                    var rcResult = (Rectangle)Marshal.PtrToStructure(m.LParam, typeof(Rectangle));
                    rcResult.Y = oldTop; // 顶部不向下缩，保持客户区铺满
                    Marshal.StructureToPtr(rcResult, m.LParam, true);
                    m.Result = IntPtr.Zero;
                    return;
                }

                // 命中测试：实现边缘/角落调整大小光标与拖拽
                if (m.Msg == WM_NCHITTEST && (FormBorderStyle == FormBorderStyle.None || chrome))
                {
                    // LParam packs screen coordinates as two signed 16-bit values. The casts to
                    // short keep negative positions: x = -100 arrives as 0xFF9C in the low word
                    // and comes back as -100.
                    int pos = unchecked((int)m.LParam.ToInt64());
                    var pt = PointToClient(new Point((short)(pos & 0xFFFF), (short)(pos >> 16 & 0xFFFF)));
                    var r = ClientRectangle;
                    bool l = pt.X <= ResizeBorderWidth, rr = pt.X >= r.Width - ResizeBorderWidth, t = pt.Y <= ResizeBorderWidth, b = pt.Y >= r.Height - ResizeBorderWidth;
                    int hit = 0;
                    // Corners are tested before sides, so a point within 10 px of two edges gets
                    // the diagonal code. For example, (5,5) gives HTTOPLEFT, and (200,30) gives
                    // HTCAPTION, which lets the window be dragged.
                    if (l && t) hit = HTTOPLEFT;
                    else if (rr && t) hit = HTTOPRIGHT;
                    else if (l && b) hit = HTBOTTOMLEFT;
                    else if (rr && b) hit = HTBOTTOMRIGHT;
                    else if (l) hit = HTLEFT;
                    else if (rr) hit = HTRIGHT;
                    else if (t) hit = HTTOP;
                    else if (b) hit = HTBOTTOM;
                    else if (pt.Y <= 40) hit = HTCAPTION;
                    // A hit of 0 falls through to the default handling below.
                    if (hit != 0) { m.Result = (IntPtr)hit; return; }
                }

                // 最大化时限制工作区（避免盖住任务栏）
                if (m.Msg == WM_GETMINMAXINFO)
                {
                    // If any step throws, the exception is swallowed and the message goes to
                    // base.WndProc unchanged.
                    try
                    {
                        var screen = Screen.FromHandle(Handle);
                        var work = screen.WorkingArea;
                        var bounds = screen.Bounds;
                        var mmi = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));
                        mmi.ptMaxSize = new NativePt { X = work.Width, Y = work.Height };
                        // ptMaxPosition is measured from the monitor's own origin. For example, a
                        // top taskbar 40 px tall on a monitor at (1920,0) gives a working area at
                        // (1920,40), which yields (0,40).
                        mmi.ptMaxPosition = new NativePt { X = work.X - bounds.X, Y = work.Y - bounds.Y };
                        mmi.ptMaxTrackSize = new NativePt { X = work.Width, Y = work.Height };
                        Marshal.StructureToPtr(mmi, m.LParam, true);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    catch { }
                }

                base.WndProc(ref m);
            }
        }
    }
}
