/*
 * Runs the client's main window: a borderless form whose own title bar carries a tab strip, an
 * avatar button and window buttons. Each tab owns a panel that stays hidden until the tab is
 * active, plus a WebView2 created on demand through a per-tab initialization task that concurrent
 * callers share. WndProc rebuilds the window chrome, so the client area drops the system caption,
 * maximizes to the monitor work area and resizes from an invisible border band. Tabs hold the
 * workbench, cloud editor URLs or offline local-file editors, and a tab can switch in place
 * between cloud and local editing by replacing its WebView2. Closing either hides the window to a
 * tray icon or runs a queued batch close that prompts local-file tabs one at a time and watches
 * their saves with timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared;
using SyraBex.Shared.Offline;

namespace SyraBex.AddinClient
{
    /// <summary>无边框自定义标题栏 + 标签条；每个标签一个 WebView2，空标签延迟建。</summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// ReleaseCapture followed by SendMessage with a caption button-down lets Windows run its
        /// own move loop for the custom title bar; BeginDragMove uses the pair.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        /// <summary>
        /// Window messages intercepted in WndProc, plus the non-client button-down message and the
        /// caption hit code used to start a system drag.
        /// </summary>
        private const int WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084, WM_GETMINMAXINFO = 0x0024, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        /// <summary>
        /// Hit-test results returned from WM_NCHITTEST, so the edges and corners of the frameless
        /// window resize it like a normal frame.
        /// </summary>
        private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

        /// <summary>
        /// IsZoomed asks the window itself whether it is maximized during WM_NCCALCSIZE; the
        /// monitor and placement imports below feed TryGetMonitorRects.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint dwFlags);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref NativeRect lprc, uint dwFlags);
        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WindowPlacement lpwndpl);
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);
        /// <summary>
        /// Passed to both monitor lookups so they resolve to the closest monitor when the rectangle
        /// or window lies on none.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// Matches the Win32 RECT layout so it can be marshalled to and from message parameters;
        /// Width and Height are derived, e.g. Left 100 and Right 1300 give Width 1200.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left, Top, Right, Bottom;
            public int Width
            {
                get { return Right - Left; }
            }

            public int Height
            {
                get { return Bottom - Top; }
            }

            /// <summary>
            /// Packs Width and Height into a point-shaped pair, the form MINMAXINFO expects for
            /// ptMaxSize.
            /// </summary>
            public NativePt Size
            {
                get { return new NativePt {X = Width, Y = Height}; }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePt
        {
            public int X, Y;
        }

        /// <summary>
        /// Mirrors MONITORINFO; cbSize must hold the struct size before GetMonitorInfo is called,
        /// which TryGetMonitorRects does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo
        {
            public int cbSize;
            public NativeRect rcMonitor;
            public NativeRect rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Mirrors WINDOWPLACEMENT; rcNormalPosition is the restored rectangle even while the
        /// window is maximized, which is why it is tried first when finding the monitor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowPlacement
        {
            public int length, flags, showCmd;
            public NativePt ptMinPosition, ptMaxPosition;
            public NativeRect rcNormalPosition;
        }

        /// <summary>
        /// Mirrors MINMAXINFO, read from and written back to the lParam of WM_GETMINMAXINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MinMaxInfo
        {
            public NativePt ptReserved;
            public NativePt ptMaxSize;
            public NativePt ptMaxPosition;
            public NativePt ptMinTrackSize;
            public NativePt ptMaxTrackSize;
        }

        /// <summary>
        /// Finds the monitor the window belongs to and returns its work area and full bounds in
        /// screen coordinates. The restored rectangle is tried first and the window's nearest
        /// monitor second. False means neither lookup produced a handle or GetMonitorInfo failed,
        /// and both outputs then stay zeroed. WM_NCCALCSIZE and WM_GETMINMAXINFO handling both
        /// depend on it and fall back to default processing on false.
        /// </summary>
        private bool TryGetMonitorRects(out NativeRect work, out NativeRect monitor)
        {
            work = default(NativeRect);
            monitor = default(NativeRect);
            var hMonitor = IntPtr.Zero;

            // The length field must be set to the struct size for GetWindowPlacement to accept the
            // buffer.
            var wp = new WindowPlacement {length = Marshal.SizeOf(typeof(WindowPlacement))};
            // 首选还原矩形定位显示器。
            if (GetWindowPlacement(Handle, ref wp))
                hMonitor = MonitorFromRect(ref wp.rcNormalPosition, MONITOR_DEFAULTTONEAREST);

            // 还原矩形无法定位显示器时，再用窗口最接近的显示器兜底。
            if (hMonitor == IntPtr.Zero) hMonitor = MonitorFromWindow(Handle, MONITOR_DEFAULTTONEAREST);
            if (hMonitor == IntPtr.Zero) return false;

            // cbSize is set the same way so GetMonitorInfo knows which structure it is filling.
            var mi = new MonitorInfo {cbSize = Marshal.SizeOf(typeof(MonitorInfo))};
            if (!GetMonitorInfo(hMonitor, ref mi)) return false;
            work = mi.rcWork;
            monitor = mi.rcMonitor;
            return true;
        }

        /// <summary>
        /// Sizes the first client area from the target screen's working area; a null screen falls
        /// back to the primary screen. E.g. a 1920x1040 working area at the 0.85 ratio gives
        /// 1632x884.
        /// </summary>
        private static Size InitialClientSize(Screen screen)
        {
            var bounds = (screen != null ? screen : Screen.PrimaryScreen).WorkingArea;
            return new Size((int)Math.Round(bounds.Width * OpenScreenRatio), (int)Math.Round(bounds.Height * OpenScreenRatio));
        }
        /// <summary>
        /// Fraction of the working area, applied per axis, for the opening client size.
        /// </summary>
        private const double OpenScreenRatio = 0.85;

        /// <summary>
        /// Shared background for the title bar and every button on it, and the colour of the bar's
        /// bottom separator line.
        /// </summary>
        private static readonly Color BarBack = Color.FromArgb(240, 241, 243);
        private static readonly Color BarLine = Color.FromArgb(227, 229, 232);
        /// <summary>
        /// Supplies login state, the shared WebView2 environment and the open, login and logout
        /// actions this form calls.
        /// </summary>
        private readonly ClientHost _host;
        /// <summary>
        /// The tab whose Host panel is visible; null before any tab exists and briefly after the
        /// active tab is closed.
        /// </summary>
        private ClientTab _active;
        private readonly TabStrip _strip = new TabStrip();
        /// <summary>
        /// Parent of every tab's Host panel; Activate shows one of them and hides the rest.
        /// </summary>
        private readonly Panel _content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        /// <summary>
        /// Open tabs in creation order; CloseTab activates the last entry after closing the active
        /// one.
        /// </summary>
        private readonly List<ClientTab> _tabs = new List<ClientTab>();
        private readonly Panel _titleBar;
        private readonly Panel _winBtns;
        private readonly WindowButton _btnMin, _btnMax, _btnClose;
        private readonly AvatarButton _btnAvatar;
        /// <summary>
        /// Pixel sizes computed once from the DPI scale of the opening screen; these readonly
        /// fields are not recomputed if the window later moves to another screen. _resizeBorder is
        /// the width of the hit-test band along each edge.
        /// </summary>
        private readonly int _avatarSize;
        private readonly int _resizeBorder;
        private readonly float _scale;
        private readonly TabFileMenu _fileMenu;
        /// <summary>
        /// Set on a left button press in the title bar and cleared on release or once a system drag
        /// starts; _dragOrigin is the screen point of the press.
        /// </summary>
        private bool _dragArmed;
        private Point _dragOrigin;
        // 窗口级网页全屏：开了全屏的页签 → 顶层窗口最大化并隐藏标题栏；退出全屏（含切走页签/关页签）即恢复。
        private readonly HashSet<ClientTab> _fsTabs = new HashSet<ClientTab>();
        /// <summary>
        /// True while the title bar is hidden for a fullscreen tab; _fsPrevWindowState remembers
        /// the window state to return to when fullscreen ends.
        /// </summary>
        private bool _fsChromeHidden;
        private FormWindowState _fsPrevWindowState;
        /// <summary>
        /// _startMaximized is read once from the stored setting and applied in OnLoad;
        /// _windowStateReady stays false until then so early resize events do not overwrite the
        /// setting; _maximizedPersisted caches the last written value to skip redundant writes.
        /// </summary>
        private bool _startMaximized;
        private bool _windowStateReady;
        private bool _maximizedPersisted;
        /// <summary>
        /// Path from a file-association open that is waiting for login; cleared when it runs or is
        /// cancelled.
        /// </summary>
        private string _pendingImportPath;
        // 右键新建定位目标：未登录时暂存，登录完成后续跑定位。
        private string _pendingShellNew;
        /// <summary>
        /// Fallback sidebar width in CSS pixels, used to place the AI board when the page could not
        /// be measured.
        /// </summary>
        private const int WorkbenchSideCssWidth = 187;
        /// <summary>
        /// Measured host pixels per CSS pixel and sidebar right edge; zero means no successful
        /// measurement yet, which makes LayoutWorkbenchBoard use the DPI fallback.
        /// </summary>
        private double _boardPxPerCss;
        private double _boardSideRightCss;
        /// <summary>
        /// Per-attempt limit for WebView2 core initialization; with three attempts a tab can wait
        /// about 45 seconds, plus environment creation, before giving up.
        /// </summary>
        private const int WebViewInitTimeoutMs = 15000;
        /// <summary>
        /// Tag marking the loading overlay label so ShowTabBusy can find and replace an existing
        /// one.
        /// </summary>
        private const string BusyOverlayTag = "po-busy-overlay";
        /// <summary>
        /// Counts automatic workbench rebuilds over the whole life of the form, capped at three;
        /// _workbenchRebuilding blocks re-entry while a rebuild call runs.
        /// </summary>
        private int _workbenchRebuilds;
        private bool _workbenchRebuilding;
        /// <summary>
        /// While set, SetVisibleCore keeps the form hidden until RevealMainWindow clears it.
        /// </summary>
        private bool _delayShow;
        /// <summary>
        /// Created lazily by EnsureTray on the first close attempt and disposed by ExitApp.
        /// </summary>
        private NotifyIcon _tray;
        /// <summary>
        /// Set by ExitApp so the next FormClosing really closes instead of diverting to the tray.
        /// </summary>
        private bool _exitRequested;
        /// <summary>
        /// How long a triggered save may run during a batch close before the timeout dialog
        /// appears: 60 seconds, re-armed on each accepted retry.
        /// </summary>
        private const int CloseSaveTimeoutMs = 60000;
        /// <summary>
        /// The batch close in progress, or null when none is running; only one may run at a time.
        /// </summary>
        private BatchCloseSession _batchClose;

        /// <summary>
        /// Builds the chrome once, sized from the DPI of the screen under the cursor: the title bar
        /// with tab strip and button panel, then the content panel. Tab content is created later by
        /// the open methods.
        /// </summary>
        public MainForm(ClientHost host)
        {
            _host = host;
            // 开窗屏按「鼠标所在屏」选，定位/尺寸全按目标屏的 DPI 换算。
            var targetScreen = Screen.FromPoint(Cursor.Position);
            // The same scale goes to the strip, the file menu and every dialog, so all of them
            // match the opening screen.
            var scale = DpiScale.OfScreen(targetScreen);
            _scale = scale;
            _strip.UiScale = scale;
            _fileMenu = new TabFileMenu(this, new SyraBex.Shared.TemplateLibrary.TemplateLibraryBridge(host, false), scale);
            // Replaces a shared static hook, so overwrite prompts raised elsewhere appear as modal
            // children of this form; any exception while showing the dialog maps to Cancel.
            EmbedConfirmDialogs.OverwriteDialogProvider = (fileName, dir) =>
            {
                try
                {
                    using (var dlg = new OverwriteConfirmDialog(_scale, fileName, dir))
                        return OverwriteConfirmDialog.ToOverwriteDecision(dlg.ShowDialog(this));
                }
                catch (Exception ex)
                {
                    ClientHost.Log("覆盖确认弹窗异常，按 Cancel 兜底: " + ex.Message);
                    return EmbedConfirmDialogs.OverwriteDecision.Cancel;
                }
            };
            FormBorderStyle = FormBorderStyle.Sizable; // 去标题栏但保留边框 → 任务栏按钮在（只在首次创建句柄前设）
            Text = "SyraBex";
            StartPosition = FormStartPosition.CenterScreen;
            // 打开后的客户区按目标屏工作区宽高各取 85%。
            ClientSize = InitialClientSize(targetScreen);
            ClientHost.Log(string.Format("开窗几何: 屏={0} Bounds={1} 工作区={2} scale={3:0.00} 目标客户区={4}",
                targetScreen.DeviceName, targetScreen.Bounds, targetScreen.WorkingArea, scale, ClientSize));
            // Minimum size is 960x620 logical pixels times the scale, e.g. 1440x930 at a scale of
            // 1.5; WM_GETMINMAXINFO also copies it into the minimum track size.
            MinimumSize = new Size((int)Math.Round(960f * scale), (int)Math.Round(620f * scale));
            // Both fields start from the stored value so PersistWindowMaximized writes only after
            // the state actually changes.
            _maximizedPersisted = _startMaximized = WebViewHostBase.ReadClientWindowMaximized();
            BackColor = Color.White;
            // Automatic scaling is off because every size here is already multiplied by the DPI
            // scale.
            AutoScaleMode = AutoScaleMode.None;
            // If the icon cannot be set, the form keeps its default icon.
            try { Icon = PopupLogoIcon.Icon; } catch { }

            // 自定义标题栏：整条单色（含控制按钮区），底边一条细线分隔。
            var titleHeight = DpiScale.Px(46, scale);
            var winButtonWidth = DpiScale.Px(46, scale);
            var barGlyphSize = DpiScale.Px(10, scale);
            _resizeBorder = DpiScale.Px(8, scale);
            _titleBar = new Panel { Dock = DockStyle.Top, Height = titleHeight, BackColor = BarBack };
            // The one-pixel bottom padding keeps docked children off the last row, where the Paint
            // handler draws the separator.
            _titleBar.Padding = new Padding(0, 0, 0, 1);
            // 底边细线。
            _titleBar.Paint += (s, e) =>
            {
                using (var pen = new Pen(BarLine))
                    e.Graphics.DrawLine(pen, 0, _titleBar.Height - 1, _titleBar.Width, _titleBar.Height - 1);
            };
            _titleBar.MouseDown += OnTitleBarMouseDown;
            _titleBar.MouseMove += OnTitleBarMouseMove;
            _titleBar.MouseUp += OnTitleBarMouseUp;
            // Double click toggles maximize; a click without enough movement never starts a system
            // drag, so it does not conflict with the drag handlers.
            _titleBar.DoubleClick += (s, e) => ToggleMaximize();

            // Buttons are one pixel shorter than the bar so they stop above the separator line.
            var caps = titleHeight - 1;
            _avatarSize = DpiScale.Px(28, scale);
            // 按钮面板 Dock=Right，固定在标题栏右侧，不随标签数移动。
            _winBtns = new Panel { Dock = DockStyle.Right, Width = winButtonWidth + winButtonWidth * 3, BackColor = BarBack };
            _btnAvatar = new AvatarButton(_avatarSize) { Size = new Size(winButtonWidth, caps), Location = new Point(0, 0), BackColor = BarBack };
            _btnMin = new WindowButton(WindowButton.GlyphKind.Minimize, barGlyphSize) { Size = new Size(winButtonWidth, caps), Location = new Point(winButtonWidth, 0), BackColor = BarBack };
            _btnMax = new WindowButton(WindowButton.GlyphKind.Maximize, barGlyphSize) { Size = new Size(winButtonWidth, caps), Location = new Point(winButtonWidth + winButtonWidth, 0), BackColor = BarBack };
            _btnClose = new WindowButton(WindowButton.GlyphKind.Close, barGlyphSize) { Size = new Size(winButtonWidth, caps), Location = new Point(winButtonWidth + winButtonWidth * 2, 0), BackColor = BarBack };
            _btnClose.Click += (s, e) => Close();
            _btnMax.Click += (s, e) => ToggleMaximize();
            _btnMin.Click += (s, e) => WindowState = FormWindowState.Minimized;
            // Before login the avatar opens the login window; after login it opens the account
            // menu.
            _btnAvatar.Click += (s, e) =>
            {
                if (string.IsNullOrEmpty(_host.LoginUserName))
                    _host.ShowLoginWindow();
                else
                    ShowAccountMenu();
            };
            _winBtns.Controls.Add(_btnAvatar);
            _winBtns.Controls.Add(_btnMin);
            _winBtns.Controls.Add(_btnMax);
            _winBtns.Controls.Add(_btnClose);
            _titleBar.Controls.Add(_strip);
            _titleBar.Controls.Add(_winBtns);
            // Empty areas of the tab strip forward their mouse events to the same handlers, so the
            // window can also be dragged or maximized from there.
            _strip.BarMouseDown += OnTitleBarMouseDown;
            _strip.BarMouseMove += OnTitleBarMouseMove;
            _strip.BarMouseUp += OnTitleBarMouseUp;
            _strip.BarDoubleClick += (s, e) => ToggleMaximize();
            // Every tab click also checks the workbench, so a workbench whose WebView2 has died is
            // rebuilt on the next click.
            _strip.TabClicked += t =>
            {
                Activate(t);
                // 工作台页签 WebView2 不可用时自动重建工作台页。
                RebuildWorkbenchIfBroken();
            };
            // The strip's close button goes through the save prompt rather than closing the tab
            // directly.
            _strip.TabClosed += t => RequestCloseTab(t);
            _strip.NewFileRequested += ShowNewFilePopup;
            _strip.TabContextMenuRequested += (t, pt) => _fileMenu.Show(t, pt);

            // Later-added controls dock first, so adding the content before the title bar lets the
            // bar take the top and the content fill what remains.
            Controls.Add(_content);
            Controls.Add(_titleBar);
            // Shows a stored avatar, if one loads, before any page has loaded.
            RefreshAvatar();
        }

        /// <summary>
        /// Drops the account menu from the avatar's bottom-right corner. Login state is captured
        /// when the menu opens, so the account-center entry picks between the card and the login
        /// page by that snapshot. Logout goes through RequestLogout so open tabs are closed first.
        /// </summary>
        private void ShowAccountMenu()
        {
            bool logged = !string.IsNullOrEmpty(_host.LoginUserName);
            var anchor = _btnAvatar.PointToScreen(new Point(_btnAvatar.Width, _btnAvatar.Height));
            var items = new List<MenuEntry>
            {
                new MenuEntry { Text = "会员权益", Click = () => _host.OpenModalUrl(Config.PayUrl) },
                new MenuEntry { Text = "交易记录", Click = () => SyraBex.Shared.PaymentRecordsDialog.Show() },
                new MenuEntry { Text = "账户中心", Click = () => { if (logged) SyraBex.Shared.AccountCardHtml.ShowCard(); else _host.OpenModalUrl(Config.LoginUrl); } },
                new MenuEntry { Text = "联系客服", Click = () => SyraBex.Shared.ContactDialog.ShowContact() },
                new MenuEntry { Text = "帮助中心", Click = () => ClientNavPolicy.OpenInBrowser(Config.SupportUrl) },
                new MenuEntry { Text = "设置", Click = () => SyraBex.Shared.SettingsDialog.ShowSettings() },
                new MenuEntry { Text = "关于", Click = () => SyraBex.Shared.AboutDialog.ShowAbout() },
                new MenuEntry { Text = "退出登录", Click = RequestLogout }
            };
            new FileContextMenu(_scale, items).ShowAt(this, anchor, true);
        }

        /// <summary>
        /// Loads the round avatar at the button's size; a null result or any exception keeps the
        /// current picture.
        /// </summary>
        internal void RefreshAvatar()
        {
            try
            {
                var round = WebViewHostBase.LoadAvatarRound(_avatarSize);
                if (round != null)
                    _btnAvatar.SetPicture(round);
            }
            catch { }
        }

        /// <summary>
        /// Maximized goes to Normal; Normal and Minimized both go to Maximized.
        /// </summary>
        private void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>
        /// Stores the maximized flag when the state changes. Only Normal and Maximized count, so
        /// minimizing leaves the stored value alone. Nothing is written before OnLoad has applied
        /// the start state, or when the value equals the last one written. E.g. restoring a
        /// maximized window writes false once, and later resizes in Normal write nothing.
        /// </summary>
        private void PersistWindowMaximized()
        {
            if (!_windowStateReady) return;
            bool maximized;
            switch (WindowState)
            {
                case FormWindowState.Normal: maximized = false; break;
                case FormWindowState.Maximized: maximized = true; break;
                default: return;
            }
            if (_maximizedPersisted == maximized) return;
            _maximizedPersisted = maximized;
            WebViewHostBase.WriteClientWindowMaximized(maximized);
        }

        /// <summary>
        /// Hands the drag to the system: capture is released from the control that got the press,
        /// then a caption button-down makes Windows move the window; failures are ignored.
        /// </summary>
        private void BeginDragMove()
        {
            try { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); } catch { }
        }

        /// <summary>
        /// Only arms the drag; OnTitleBarMouseMove decides whether it becomes one.
        /// </summary>
        private void OnTitleBarMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragArmed = true;
            _dragOrigin = Cursor.Position;
        }

        // 按下只记录起点，移动超过系统拖动阈值才发起系统拖动。
        private void OnTitleBarMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragArmed || e.Button != MouseButtons.Left) return;
            var p = Cursor.Position;
            var size = SystemInformation.DragSize;
            // Stays armed while the pointer is within half the system drag size on both axes. E.g.
            // with a 4x4 drag size, a move of 2 pixels on either axis starts the system drag.
            if (Math.Abs(p.X - _dragOrigin.X) < size.Width / 2 && Math.Abs(p.Y - _dragOrigin.Y) < size.Height / 2) return;
            _dragArmed = false;
            BeginDragMove();
        }

        /// <summary>
        /// Releasing before the threshold is crossed disarms, so plain clicks and double clicks
        /// never start a move.
        /// </summary>
        private void OnTitleBarMouseUp(object sender, MouseEventArgs e)
        {
            _dragArmed = false;
        }

        /// <summary>
        /// Swaps the maximize glyph for restore while maximized, and records the maximized state on
        /// every resize.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            try { _btnMax.Kind = WindowState == FormWindowState.Maximized ? WindowButton.GlyphKind.Restore : WindowButton.GlyphKind.Maximize; _btnMax.Invalidate(); } catch { }
            PersistWindowMaximized();
        }

        /// <summary>
        /// Gives the frameless window its behaviour: WM_NCCALCSIZE removes the system caption,
        /// WM_NCHITTEST turns the border band into resize handles, and WM_GETMINMAXINFO pins
        /// maximized size and position to the current monitor's work area. Every other message, and
        /// every case these branches leave, goes to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // A non-zero wParam means lParam points to NCCALCSIZE_PARAMS, whose first rectangle is
            // the proposed window rectangle and becomes the client rectangle on return.
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                var r = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
                // Maximized: the client rectangle becomes exactly the monitor work area. If the
                // monitor cannot be found, the message falls through to default handling.
                if (IsZoomed(Handle))
                {
                    NativeRect work, mon;
                    if (TryGetMonitorRects(out work, out mon))
                    {
                        // 最大化时客户区精确等于目标显示器的工作区。
                        Marshal.StructureToPtr(work, m.LParam, true);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                }
                else if (FormBorderStyle != FormBorderStyle.None)
                {
                    // 非最大化：保留原始顶边（去掉系统标题栏），左、右、下三边按默认 NC 处理。
                    int originalTop = r.Top;
                    // The default handler runs first so the side and bottom insets are the
                    // system's own; only the top value is overwritten afterwards.
                    base.WndProc(ref m);
                    var adjusted = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
                    adjusted.Top = originalTop;
                    Marshal.StructureToPtr(adjusted, m.LParam, true);
                    m.Result = IntPtr.Zero;
                    return;
                }
            }

            // 仅非最大化时：自定义命中测试 → 边框调整大小。
            if (m.Msg == WM_NCHITTEST && WindowState != FormWindowState.Maximized)
            {
                // lParam packs screen coordinates as two 16-bit words; the short casts keep them
                // signed, which matters on monitors left of or above the primary, where
                // coordinates are negative.
                var pt = unchecked((int)m.LParam.ToInt64());
                var point = PointToClient(new Point((short)(pt & 0xFFFF), (short)((pt >> 16) & 0xFFFF)));
                var rc = ClientRectangle;
                int rb = _resizeBorder;
                // Each flag tests whether the point lies within the resize band of that edge, and
                // corners are checked before single edges so they win. E.g. with an 8-pixel band,
                // client point (3, 4) gives HTTOPLEFT and (3, 400) gives HTLEFT.
                bool left = point.X <= rb, right = point.X >= rc.Width - rb;
                bool top = point.Y <= rb, bottom = point.Y >= rc.Height - rb;
                int action = 0;
                if (left && top) action = HTTOPLEFT;
                else if (right && top) action = HTTOPRIGHT;
                else if (left && bottom) action = HTBOTTOMLEFT;
                else if (right && bottom) action = HTBOTTOMRIGHT;
                else if (left) action = HTLEFT;
                else if (right) action = HTRIGHT;
                else if (top) action = HTTOP;
                else if (bottom) action = HTBOTTOM;
                // Points outside the band fall through to default hit-testing; the title bar is
                // dragged by its mouse handlers, not by a caption hit code.
                if (action != 0) { m.Result = (IntPtr)action; return; }
            }

            // 最大化尺寸/位置按目标显示器工作区设定。
            if (m.Msg == WM_GETMINMAXINFO)
            {
                // Default values are filled first, then the maximum size, maximum position and
                // track limits are overwritten.
                base.WndProc(ref m);
                try
                {
                    NativeRect work, mon;
                    if (!TryGetMonitorRects(out work, out mon)) throw new InvalidOperationException("no monitor");
                    var info = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));
                    info.ptMaxSize = work.Size;
                    // The maximum position is relative to the monitor's own origin. E.g. a monitor
                    // at (1920, 0) with a 40-pixel taskbar along its top has work area top 40,
                    // giving (0, 40).
                    info.ptMaxPosition = new NativePt { X = work.Left - mon.Left, Y = work.Top - mon.Top };
                    var vs = SystemInformation.VirtualScreen;
                    // The maximum track size spans the whole virtual screen; the minimum track
                    // size follows MinimumSize when both its sides are positive.
                    info.ptMaxTrackSize = new NativePt { X = vs.Width, Y = vs.Height };
                    if (MinimumSize.Width > 0 && MinimumSize.Height > 0)
                        info.ptMinTrackSize = new NativePt { X = MinimumSize.Width, Y = MinimumSize.Height };
                    Marshal.StructureToPtr(info, m.LParam, true);
                    m.Result = IntPtr.Zero;
                    return;
                }
                catch { /* 拿不到监视器信息 → 落到默认处理 */ }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Opens the new-file popup below the strip's new button; the chosen category creates a
        /// file and opens it silently, and failures in either step are only logged.
        /// </summary>
        private void ShowNewFilePopup()
        {
            try
            {
                var popup = new NewFilePopup(_scale, category =>
                {
                    try { _host.CreateNewFileAndOpenSilent(category); }
                    catch (Exception e) { ClientHost.Log("快速新建失败: " + e.Message); }
                });
                popup.ShowBelow(this, _strip.NewButtonScreenAnchor());
            }
            catch (Exception e)
            {
                ClientHost.Log("新建弹窗打开失败: " + e.Message);
            }
        }

        /// <summary>
        /// Core of the active tab's main WebView2, or null when no tab is active, its WebView2 is
        /// missing or disposed, or the core does not exist yet.
        /// </summary>
        internal CoreWebView2 ActiveCoreWebView2
        {
            get
            {
                var active = _active != null ? _active.WebView : null;
                if (active == null || active.IsDisposed) return null;
                return active.CoreWebView2;
            }
        }

        /// <summary>
        /// Returns the core of the first tab, in creation order, whose WebView2 is usable, or null
        /// when there is none.
        /// </summary>
        internal CoreWebView2 AnyUsableCore()
        {
            foreach (var tab in _tabs)
            {
                if (!IsTabWebViewUsable(tab)) continue;
                try { return tab.WebView.CoreWebView2; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Shows the workbench tab and reports whether its WebView2 is usable; without a workbench
        /// tab nothing is activated and the result is false.
        /// </summary>
        internal bool ActivateWorkbench()
        {
            var wb = _tabs.FirstOrDefault(t => t.IsWorkbench);
            if (wb == null) return false;
            Activate(wb);
            return IsTabWebViewUsable(wb);
        }

        /// <summary>
        /// Entry point for files opened by association. Before the handle exists it re-runs itself
        /// from Shown, adding one handler per early call. Files routed to the local editor open
        /// offline without login. Others lose their local record and need a logged-in user;
        /// otherwise the path is parked until RunPendingImportAfterLogin.
        /// </summary>
        internal async void OpenImportFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            if (!IsHandleCreated)
            {
                Shown += (s, e) => OpenImportFile(filePath);
                return;
            }

            _host.ActivateHostWindow();
            // 按打开路由分流：走本地编辑的文件直接进离线编辑器，其余走原生导入。
            if (OpenRoute.DecideOpenFile(filePath) == OpenTarget.LocalEditor)
            {
                ClientHost.Log("双击打开分流 → 本地编辑: " + filePath);
                OfflineEditorHost.Show(filePath, false);
                return;
            }
            try { LocalFileRecordStore.Remove(filePath); } catch { }
            if (string.IsNullOrEmpty(_host.LoginUserName))
            {
                _pendingImportPath = filePath;
                ClientHost.Log("文件关联打开 → 未登录，先登录再导入: " + filePath);
                _host.ShowLoginWindow();
                return;
            }
            await OpenImportFileCore(filePath);
        }

        /// <summary>
        /// Asks for confirmation and starts the native import without waiting for it; if the dialog
        /// throws, the import proceeds as if confirmed.
        /// </summary>
        private async Task OpenImportFileCore(string filePath)
        {
            // 导入前确认；弹窗异常按「确认」放行。
            bool go = true;
            try { go = await ImportPrompt.ConfirmAsync(_host, filePath); }
            catch (Exception e) { ClientHost.Log("导入确认弹窗异常: " + e.Message); }
            if (!go) return;

            ClientHost.Log("文件关联打开 → 原生导入: " + filePath);
            NativeImport.RunAsync(_host, filePath);
        }

        /// <summary>登录完成后续跑暂存的文件关联导入。</summary>
        internal void RunPendingImportAfterLogin()
        {
            // The parked path is cleared before the import starts, so a second login event cannot
            // import the same file twice; the import is started without waiting for it.
            var path = _pendingImportPath;
            if (string.IsNullOrEmpty(path)) return;
            _pendingImportPath = null;
            ClientHost.Log("登录完成 → 续跑文件关联导入: " + path);
            OpenImportFileCore(path);
        }

        /// <summary>未登录关窗时放弃未完成的文件关联导入/右键新建。</summary>
        internal void CancelPendingImport()
        {
            if (!string.IsNullOrEmpty(_pendingImportPath))
            {
                ClientHost.Log("未登录关窗 → 放弃文件关联导入: " + _pendingImportPath);
                _pendingImportPath = null;
            }
            if (!string.IsNullOrEmpty(_pendingShellNew))
            {
                ClientHost.Log("未登录关窗 → 放弃右键新建定位: " + _pendingShellNew);
                _pendingShellNew = null;
            }
        }

        /// <summary>右键新建：清理系统落地的模板文件，再打开工作台定位到对应类型；未登录时暂存目标，登录完成后续跑。</summary>
        internal void OpenShellNew(string key, string cleanupPath = null)
        {
            // Any key other than mindmap or flow becomes mindmap. The template copy is removed
            // before the handle check, so the deferred call from Shown passes no cleanup path.
            // Without login the key is parked for RunPendingShellNewAfterLogin.
            if (key != "mindmap" && key != "flow") key = "mindmap";
            DeleteShellNewTemplate(cleanupPath);
            if (!IsHandleCreated)
            {
                Shown += (s, e) => OpenShellNew(key);
                return;
            }
            _host.ActivateHostWindow();
            if (string.IsNullOrEmpty(_host.LoginUserName))
            {
                _pendingShellNew = key;
                ClientHost.Log("右键新建 → 未登录，先登录再定位: " + key);
                _host.ShowLoginWindow();
                return;
            }
            ClientHost.Log("右键新建 → 打开工作台定位: " + key);
            _host.OpenWorkbenchAt(key);
        }

        /// <summary>删除系统 ShellNew 落地的模板副本（后台线程，被占用时重试）。只处理绝对路径。</summary>
        private static void DeleteShellNewTemplate(string path)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return;
            Task.Run(() =>
            {
                try
                {
                    // Up to six attempts: the first five swallow IO and access errors and wait 300
                    // ms each, about 1.5 s in all; on the sixth the filters no longer match, so an
                    // error there reaches the outer handler and is logged. A file that is already
                    // gone ends the loop quietly.
                    for (int i = 0; i < 6; i++)
                    {
                        if (!File.Exists(path)) return;
                        try { File.Delete(path); ClientHost.Log("右键新建 → 已清理 ShellNew 模板文件: " + path); return; }
                        catch (IOException) when (i < 5) { Thread.Sleep(300); }
                        catch (UnauthorizedAccessException) when (i < 5) { Thread.Sleep(300); }
                    }
                    ClientHost.Log("右键新建 → 清理 ShellNew 模板文件失败（被占用）: " + path);
                }
                catch (Exception e) { ClientHost.Log("右键新建 → 清理 ShellNew 模板文件异常: " + path + " " + e.Message); }
            });
        }

        /// <summary>登录完成后续跑右键新建定位。</summary>
        internal void RunPendingShellNewAfterLogin()
        {
            // Cleared before use, as with the pending import, so one login runs the positioning
            // once.
            var key = _pendingShellNew;
            if (string.IsNullOrEmpty(key)) return;
            _pendingShellNew = null;
            ClientHost.Log("登录完成 → 续跑右键新建定位: " + key);
            _host.OpenWorkbenchAt(key);
        }

        /// <summary>工作台拖入本地文件 → 原生导入。</summary>
        private void EnableWorkbenchFileDrop(ClientTab tab, WebView2 wv)
        {
            // External drops are turned off inside WebView2 so dropped files reach the WinForms
            // drag events of the control and its host panel instead of the page.
            try { if (wv != null) wv.AllowExternalDrop = false; } catch { }
            HookFileDrop(tab != null ? tab.Host : null);
            HookFileDrop(wv);
        }

        /// <summary>
        /// Wires the three drag events. Copy is offered only when the payload contains an existing
        /// file, so other data keeps the no-drop effect, and a drop starts a native import of that
        /// first file.
        /// </summary>
        private void HookFileDrop(Control target)
        {
            if (target == null) return;
            target.AllowDrop = true;
            target.DragEnter += (s, e) => { if (FirstDroppedFile(e) != null) e.Effect = DragDropEffects.Copy; };
            target.DragOver += (s, e) => { if (FirstDroppedFile(e) != null) e.Effect = DragDropEffects.Copy; };
            target.DragDrop += (s, e) =>
            {
                var path = FirstDroppedFile(e);
                if (path == null) return;
                ClientHost.Log("工作台拖入文件 → 原生导入: " + path);
                NativeImport.RunAsync(_host, path);
            };
        }

        /// <summary>
        /// Returns the first entry of a file-drop payload that exists as a file; folders fail
        /// File.Exists and are skipped, and any error while reading the payload yields null.
        /// </summary>
        private static string FirstDroppedFile(DragEventArgs e)
        {
            try
            {
                if (e == null || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null) return null;
                foreach (var f in files)
                    if (!string.IsNullOrEmpty(f) && File.Exists(f)) return f;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Creates the workbench tab once, as a tab that cannot be closed, and loads the given HTML
        /// into it. A loading overlay covers the tab while the WebView2 is ensured. If that fails,
        /// the overlay stays with a retry message and the page is not loaded. Otherwise base
        /// scripts, host objects and navigation hooks are set up before the HTML is loaded.
        /// </summary>
        internal async void ShowWorkbenchPage(string html, (string Name, object Object)? hostObject, (string Name, object Object)[] extraHostObjects, string title)
        {
            try
            {
                var tab = _tabs.FirstOrDefault(t => t.IsWorkbench);
                if (tab == null)
                {
                    tab = CreateTab("workbench", "工作台", false, true, "syrabex_logo");
                    _tabs.Add(tab);
                    _strip.AddTab(tab);
                    _content.Controls.Add(tab.Host);
                }
                Activate(tab);
                var busy = ShowTabBusy(tab, "正在加载工作台…");
                var wv = await EnsureWebViewAsync(tab, true);
                if (wv == null)
                {
                    ClientHost.Log("工作台页 WebView2 未就绪，页面暂未加载（下次进入工作台会自动重建）");
                    if (busy != null && !busy.IsDisposed) busy.Text = "工作台加载失败，正在重试…";
                    return;
                }
                HideTabBusy(busy);
                var core = wv.CoreWebView2;
                ClientHost.ApplyWebViewBaseScripts(core, true);
                if (hostObject.HasValue && hostObject.Value.Object != null && !string.IsNullOrEmpty(hostObject.Value.Name))
                    WebMessageRpc.RegisterHostObject(core, hostObject.Value.Name, hostObject.Value.Object);
                if (extraHostObjects != null)
                {
                    foreach (var extra in extraHostObjects)
                    {
                        if (extra.Object != null && !string.IsNullOrEmpty(extra.Name))
                            WebMessageRpc.RegisterHostObject(core, extra.Name, extra.Object);
                    }
                }
                try { core.Settings.IsZoomControlEnabled = false; } catch { }
                WorkbenchNav.HookTab(_host, wv, false, true);
                core.NavigateToString(html);
            }
            catch (Exception e)
            {
                ClientHost.Log("工作台标签初始化失败: " + e);
            }
        }

        internal bool HasWorkbenchTab()
        {
            return _tabs.Any(t => t.IsWorkbench);
        }

        /// <summary>
        /// Shows the AI board over the workbench's content area. The board WebView2 is created and
        /// navigated on first use; afterwards it navigates again only when reload is set. Layout
        /// runs after the sidebar is measured, then once more from a call posted with BeginInvoke,
        /// which runs after the messages already queued.
        /// </summary>
        internal async void ShowWorkbenchAiBoard(string url, bool reload = false)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return;
                var tab = _tabs.FirstOrDefault(t => t.IsWorkbench);
                if (tab == null) return;
                Activate(tab);
                var wv = tab.BoardWebView;
                if (wv == null || wv.IsDisposed || wv.CoreWebView2 == null || tab.BoardHost == null || tab.BoardHost.IsDisposed)
                {
                    wv = await EnsureBoardWebViewAsync(tab);
                    if (wv == null || wv.CoreWebView2 == null) return;
                    WorkbenchNav.ExpectHostNavigation(wv.CoreWebView2, url);
                    wv.CoreWebView2.Navigate(url);
                    ClientHost.Log("工作台内嵌面板: " + url);
                }
                else if (reload)
                {
                    WorkbenchNav.ExpectHostNavigation(wv.CoreWebView2, url);
                    wv.CoreWebView2.Navigate(url);
                    ClientHost.Log("工作台内嵌面板重新加载: " + url);
                }
                await MeasureWorkbenchMetricsAsync(tab);
                LayoutWorkbenchBoard(tab);
                tab.BoardHost.Visible = true;
                tab.BoardHost.BringToFront();
                try
                {
                    tab.BoardHost.BeginInvoke((Action)(() =>
                    {
                        LayoutWorkbenchBoard(tab);
                    }));
                }
                catch { }
            }
            catch (Exception e)
            {
                ClientHost.Log("工作台内嵌面板打开失败: " + e.Message);
            }
        }

        /// <summary>
        /// Hides the board on every tab that has one; the board WebView2 is kept for reuse.
        /// </summary>
        internal void HideWorkbenchAiBoard()
        {
            try
            {
                foreach (var tab in _tabs)
                {
                    if (tab.BoardHost == null || tab.BoardHost.IsDisposed) continue;
                    if (tab.BoardHost.Visible)
                        tab.BoardHost.Visible = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the sidebar's right edge and the page width in CSS pixels through script, and
        /// derives host pixels per CSS pixel. The script result comes back as a JSON string, hence
        /// the quote trimming. E.g. '200|1200' in a 1800-pixel host gives 1.5 pixels per CSS pixel
        /// and a board left edge of 300. Bad output or an error leaves the previous values.
        /// </summary>
        private async Task MeasureWorkbenchMetricsAsync(ClientTab tab)
        {
            try
            {
                var core = tab?.WebView?.CoreWebView2;
                var host = tab?.Host;
                if (core == null || host == null || host.ClientSize.Width <= 0) return;
                var raw = (await core.ExecuteScriptAsync(
                    "(function(){var e=document.querySelector('.side');var w=document.documentElement.clientWidth||0;return (e?e.getBoundingClientRect().right:0)+'|'+w;})()")
                    ?? "").Trim().Trim('"');
                var parts = raw.Split('|');
                double rightCss, clientCss;
                if (parts.Length != 2
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out rightCss)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out clientCss)
                    || rightCss <= 0 || clientCss <= 0) return;
                _boardSideRightCss = rightCss;
                _boardPxPerCss = host.ClientSize.Width / clientCss;
            }
            catch (Exception e)
            {
                ClientHost.Log("内嵌面板几何实测失败(退回 DPI 推算): " + e.Message);
            }
        }

        /// <summary>
        /// Places the board right of the sidebar, filling the rest of the host. With a measurement,
        /// the left edge is the sidebar's right edge times the scale; otherwise the 187 CSS-pixel
        /// fallback is scaled by DPI, e.g. 120 DPI gives 233.75, rounded to 234. Clamping to the
        /// host width keeps width and height from going negative.
        /// </summary>
        private void LayoutWorkbenchBoard(ClientTab tab)
        {
            try
            {
                var board = tab != null ? tab.BoardHost : null;
                var host = tab != null ? tab.Host : null;
                if (board == null || board.IsDisposed || host == null || host.IsDisposed) return;

                int left;
                if (_boardPxPerCss > 0 && _boardSideRightCss > 0)
                    left = (int)Math.Round(_boardSideRightCss * _boardPxPerCss);
                else
                    left = (int)Math.Round(WorkbenchSideCssWidth * (host.DeviceDpi / 96.0));
                left = Math.Max(0, Math.Min(left, host.ClientSize.Width));

                // 仅覆盖工作台侧栏右侧的区域。
                board.SetBounds(left, 0, Math.Max(0, host.ClientSize.Width - left), Math.Max(0, host.ClientSize.Height));
                ClientHost.Log(string.Format(CultureInfo.InvariantCulture,
                    "内嵌面板定位: left={0} host={1}x{2} dpi={3} pxPerCss={4:F4} sideCss={5:F1}",
                    left, host.ClientSize.Width, host.ClientSize.Height, host.DeviceDpi,
                    _boardPxPerCss, _boardSideRightCss));
            }
            catch { }
        }

        /// <summary>
        /// Builds a hidden board panel holding a WebView2, puts it on top of the host and stores
        /// both on the tab before initialization. It shares the tabs' environment, gets base
        /// scripts, the clipboard bridge and the navigation guard, and lays itself out again
        /// whenever the host resizes. On failure both are removed and the tab fields are nulled, so
        /// the next call starts over.
        /// </summary>
        private async Task<WebView2> EnsureBoardWebViewAsync(ClientTab tab)
        {
            var host = tab != null ? tab.Host : null;
            if (host == null || host.IsDisposed) return null;

            var boardHost = new Panel { Dock = DockStyle.None, BackColor = Color.White, Visible = false };
            var wv = new WebView2 { Dock = DockStyle.Fill, BackColor = Color.White };
            boardHost.Controls.Add(wv);
            host.Controls.Add(boardHost);
            boardHost.BringToFront();
            tab.BoardHost = boardHost;
            tab.BoardWebView = wv;

            try
            {
                var env = await _host.GetSharedWebView2EnvAsync();
                await wv.EnsureCoreWebView2Async(env);
                ClientHost.ApplyUserAgent(wv.CoreWebView2);
                _host.ConfigureAddinWebView(wv);
                ClientHost.ApplyWebViewBaseScripts(wv.CoreWebView2, true);
                // 内嵌面板需要客户端剪贴板桥。
                ClientHost.AttachClipboardHostObject(wv.CoreWebView2);
                ClientHost.AttachExternalNavGuard(wv);
                WorkbenchNav.HookTab(_host, wv, true, false);
                host.SizeChanged += (s, e) => LayoutWorkbenchBoard(tab);
            }
            catch (Exception ex)
            {
                ClientHost.Log("工作台内嵌面板初始化失败: " + ex);
                try { host.Controls.Remove(boardHost); boardHost.Dispose(); } catch { }
                tab.BoardHost = null;
                tab.BoardWebView = null;
                return null;
            }

            return wv;
        }

        /// <summary>
        /// Opens a cloud editor or tool URL in a tab. The key decides reuse: the same editor URL,
        /// or the same tool kind, focuses the existing tab, while a call with an AI prompt skips
        /// the lookup and always creates a new tab. The tab name prefers a file name recorded for
        /// the URL's file id, then the title, then a fixed default.
        /// </summary>
        internal async void OpenEditorTab(string url, string title, string aiPrompt = null)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return;
                bool hasAiPrompt = !string.IsNullOrEmpty(aiPrompt);
                // 同一文档/工具页重复打开时聚焦已有页签；带 AI 主题的打开总是新页签。
                string key = hasAiPrompt ? "ai:" + url : TabKeyOf(url);
                var existing = hasAiPrompt ? null : _tabs.FirstOrDefault(t => t.Key == key);
                if (existing != null)
                {
                    Activate(existing);
                    return;
                }
                // 页签名优先取已登记的文件名，其次用传入标题。
                string registeredName = SyraBex.Shared.TemplateLibrary.TemplateLibraryBridge.FileNameOf(
                    SyraBex.Shared.WebViewHostBase.FileIdOfEditorUrl(url));
                string tabName = string.IsNullOrEmpty(registeredName) ? title : registeredName;
                var tab = CreateTab(key, string.IsNullOrEmpty(tabName) ? "SyraBex" : tabName, true, false, TabIconKeyOfUrl(url));
                _tabs.Add(tab);
                _strip.AddTab(tab);
                _content.Controls.Add(tab.Host);
                Activate(tab);
                await BootEditorTabContentAsync(tab, url, aiPrompt, true);
            }
            catch (Exception e)
            {
                ClientHost.Log("编辑器标签初始化失败: " + e);
            }
        }

        /// <summary>页签挂编辑器页：建（或替换）WebView2、接线后导航。返回是否成功挂上 core。</summary>
        private async Task<bool> BootEditorTabContentAsync(ClientTab tab, string url, string aiPrompt = null, bool reuseWebView = true)
        {
            // Mounts an editor URL in a tab: it reuses or replaces the WebView2, applies user
            // agent and base scripts, adds local-edit bridging for mind and flow editors when
            // offline editing is on, keeps the tab title in step with the document and navigates.
            // Tool pages of kind mermaid get no injected patch. Returns false only when no
            // WebView2 could be made.
            bool injectPatch = ClientHost.ToolPageKind(url) != "mermaid";
            var wv = reuseWebView
                ? await EnsureWebViewAsync(tab, injectPatch)
                : await ReplaceTabWebViewAsync(tab, injectPatch);
            if (wv == null) return false;
            var core = wv.CoreWebView2;
            // Declared before the NavigationCompleted handler so the lambda captures the variable;
            // it is assigned just before Navigate, so the mask exists by the time completion hides
            // it.
            System.Windows.Forms.Panel openMask = null;
            ClientHost.ApplyContainerPageUserAgent(core, url);
            ClientHost.ApplyWebViewBaseScripts(core, injectPatch);
            try { core.Settings.IsZoomControlEnabled = true; } catch { }
            // 脑图/流程图编辑器：装就地转本地编辑的桥与菜单脚本。
            if (WebViewHostBase.IsMindOrFlowEditorUrl(url) && OfflineEditorHost.IsOfflineEditingEnabled())
            {
                // The offline host decides whether converting to local editing closes this tab or
                // swaps it in place to the offline editor, through the two callbacks passed here.
                WebViewHostBase.AttachLocalEditBridge(core, (chartId, title, kind) =>
                    OfflineEditorHost.BeginCloudToLocal(this, core, url, chartId, title, kind,
                        () => CloseTab(tab), (f, asNew) => SwitchTabToOfflineEditor(tab, f, asNew)));
                try { core.AddScriptToExecuteOnDocumentCreatedAsync(WebViewHostBase.LocalEditMenuScript); } catch { }
            }
            WorkbenchNav.HookTab(_host, wv, ClientHost.ToolPageKind(url) == "ai", false);
            try
            {
                core.DocumentTitleChanged += (s, e) => ApplyEditorTitle(tab, SafeDocumentTitle(core));
            }
            catch { }
            try
            {
                // On each completed navigation the open mask is removed, even on failure; on
                // success the login state is re-checked, the avatar and title are refreshed and,
                // if one was given, the AI prompt is injected.
                core.NavigationCompleted += async (s, e) =>
                {
                    OfflineEditorHost.HideOpenMask(tab.Host, openMask);
                    if (!e.IsSuccess) return;
                    try { await _host.CheckLoginStateAsync(core); } catch { }
                    RefreshAvatar();
                    ApplyEditorTitle(tab, SafeDocumentTitle(core));
                    if (!string.IsNullOrEmpty(aiPrompt))
                        await InjectAiPromptAsync(tab, aiPrompt);
                };
            }
            catch { }
            // Native editor URLs get a cover showing the tab title until navigation completes.
            if (WebViewHostBase.IsNativeEditorUrl(url))
                openMask = OfflineEditorHost.AttachOpenMask(tab.Host, tab.Title, true);
            core.Navigate(url);
            return true;
        }

        /// <summary>释放页签现有 WebView2 并新建一个。</summary>
        private async Task<WebView2> ReplaceTabWebViewAsync(ClientTab tab, bool injectScripts = true)
        {
            try
            {
                // The tab field is cleared before disposal so EnsureWebViewAsync builds a fresh
                // WebView2 instead of returning the old one.
                var old = tab.WebView;
                tab.WebView = null;
                if (old != null)
                {
                    try { tab.Host.Controls.Remove(old); } catch { }
                    try { old.Dispose(); } catch { }
                }
            }
            catch (Exception e)
            {
                ClientHost.Log("换页签 WebView2 失败：" + e.Message);
            }
            return await EnsureWebViewAsync(tab, injectScripts);
        }

        /// <summary>
        /// Turns a cloud tab into an offline editor tab in place. Offline assets are prepared
        /// synchronously, and a failure returns false with the tab untouched. After that the key
        /// and title switch to the local file at once, and true is returned while the new WebView2
        /// and editor load in the background.
        /// </summary>
        internal bool SwitchTabToOfflineEditor(ClientTab tab, string localFile, bool asNewDocument = false)
        {
            if (tab == null || tab.Host == null || tab.Host.IsDisposed || string.IsNullOrEmpty(localFile))
                return false;
            string mappedRoot;
            try { mappedRoot = OfflineEditorHost.PrepareOfflineAssets(); }
            catch (Exception ex) { ClientHost.Log("就地转本地编辑：离线资源准备失败 " + ex); return false; }
            if (mappedRoot == null) return false;

            // Re-keying lets a later OpenLocalFileTab for the same file find and focus this tab.
            tab.Key = "local:" + localFile;
            try { _strip.UpdateScope(tab); } catch { }
            var fileName = Path.GetFileNameWithoutExtension(localFile);
            if (!string.IsNullOrEmpty(fileName) && !string.Equals(fileName, tab.Title, StringComparison.Ordinal))
            {
                tab.Title = fileName;
                try { _strip.UpdateTitle(tab); } catch { }
            }

            // 换一套全新 WebView2（不注入编辑器脚本）后在页签内加载离线编辑器。
            LoadOfflineEditorAsync();
            return true;

            async Task LoadOfflineEditorAsync()
            {
                try
                {
                    var newWv = await ReplaceTabWebViewAsync(tab, false);
                    if (newWv == null || newWv.CoreWebView2 == null)
                    {
                        ClientHost.Log("就地转本地编辑：页签 WebView2 未就绪");
                        return;
                    }
                    await OfflineEditorHost.PrepareOfflineCore(
                        NewTabContainer(tab), mappedRoot, newWv, newWv.CoreWebView2,
                        localFile, null, asNewDocument, null);
                    ClientHost.Log("就地转本地编辑：页签内切换到离线编辑器 " + localFile);
                }
                catch (Exception e) { ClientHost.Log("就地转本地编辑：初始化失败 " + e); }
            }
        }

        /// <summary>页签内就地切换到云端编辑器：更新页签键与图标，换新 WebView2 后导航。</summary>
        internal bool SwitchTabToCloudEditor(ClientTab tab, string url)
        {
            // Returns true once the arguments pass; key, icon and the new WebView2 are set up
            // asynchronously, and failures there are only logged.
            if (tab == null || tab.Host == null || tab.Host.IsDisposed || string.IsNullOrEmpty(url))
                return false;
            LoadCloudEditorAsync();
            return true;

            async Task LoadCloudEditorAsync()
            {
                try
                {
                    tab.Key = TabKeyOf(url);
                    tab.IconKey = TabIconKeyOfUrl(url);
                    try { _strip.UpdateScope(tab); } catch { }
                    await BootEditorTabContentAsync(tab, url, null, false);
                    ClientHost.Log("就地转云端编辑：页签内切换到 " + url);
                }
                catch (Exception e) { ClientHost.Log("就地转云端编辑：初始化失败 " + e); }
            }
        }

        /// <summary>本地文件编辑：在客户端页签内打开离线编辑器。localFile 为空时按 newKind 新建。</summary>
        internal bool OpenLocalFileTab(string localFile, bool asNewDocument = false, string newKind = null)
        {
            // With no file, newKind names the kind of new document, and without either there is
            // nothing to open. New documents all share the key 'local:' and are never
            // deduplicated. Existing files are matched case-insensitively, so two paths that
            // differ only in case focus the same tab.
            bool isNew = string.IsNullOrEmpty(localFile);
            if (isNew && string.IsNullOrEmpty(newKind)) return false;
            // 键 = local:{localFile}；重开已开文件时聚焦已有页签。
            var localKey = "local:" + localFile;
            if (!isNew)
            {
                var existingTab = _tabs.FirstOrDefault(t => string.Equals(t.Key, localKey, StringComparison.OrdinalIgnoreCase));
                if (existingTab != null)
                {
                    Activate(existingTab);
                    return true;
                }
            }
            string name, iconKey;
            if (isNew)
            {
                name = NewLocalTabTitle(newKind);
                iconKey = NewLocalTabIconKey(newKind);
            }
            else
            {
                // 页签名取文件名（不含扩展名）。
                var fileName = Path.GetFileNameWithoutExtension(localFile);
                name = string.IsNullOrEmpty(fileName) ? "本地文件" : fileName;
                iconKey = LocalTabIconKey(localFile);
            }
            return OpenOfflineTab(localKey, name, iconKey, localFile, asNewDocument, newKind, null);
        }

        /// <summary>以编辑器 URL 在页签内打开离线编辑器（如模板新建）。</summary>
        internal bool OpenOfflineEditorTab(string url, string title)
        {
            if (string.IsNullOrEmpty(url)) return false;
            // The editor kind from the URL serves both for the default title and as the icon key.
            var kind = SyraBex.Shared.Offline.OfflineEditorHost.KindFromEditorUrl(url);
            string name = string.IsNullOrEmpty(title) ? NewLocalTabTitle(kind) : title;
            return OpenOfflineTab("local:", name, kind, null, false, null, url);
        }

        /// <summary>新建 / 打开本地文件 / 按 URL 打开三路共用的页签内离线编辑器建立。
        /// overrideUrl 非空时直接导航到该地址。</summary>
        private bool OpenOfflineTab(string key, string name, string iconKey, string localFile, bool asNewDocument, string newKind, string overrideUrl)
        {
            // Assets are prepared before any tab exists, so a failure leaves no empty tab. The tab
            // is then shown at once and the editor loads asynchronously; a WebView2 that cannot
            // start, or an editor that fails to initialize, closes the tab again.
            string mappedRoot;
            try { mappedRoot = SyraBex.Shared.Offline.OfflineEditorHost.PrepareOfflineAssets(); }
            catch (Exception ex)
            {
                ClientHost.Log("打开离线编辑器：离线资源准备失败 " + ex);
                return false;
            }
            if (mappedRoot == null) return false;

            var tab = CreateTab(key, name, true, false, iconKey);
            _tabs.Add(tab);
            _strip.AddTab(tab);
            _content.Controls.Add(tab.Host);
            Activate(tab);
            PrepareAsync();
            return true;

            async Task PrepareAsync()
            {
                try
                {
                    var wv = await EnsureWebViewAsync(tab, false);
                    if (wv == null || wv.CoreWebView2 == null)
                    {
                        ClientHost.Log("打开离线编辑器：页签 WebView2 未就绪");
                        CloseEmptyLocalTab(tab);
                        return;
                    }
                    await SyraBex.Shared.Offline.OfflineEditorHost.PrepareOfflineCore(
                        NewTabContainer(tab), mappedRoot, wv, wv.CoreWebView2,
                        localFile, string.IsNullOrEmpty(localFile) ? newKind : null, asNewDocument, overrideUrl);
                    ClientHost.Log(string.IsNullOrEmpty(overrideUrl)
                        ? (string.IsNullOrEmpty(localFile) ? "新建本地文件：页签内打开离线编辑器" : "打开本地文件：页签内打开离线编辑器 " + localFile)
                        : "模板新建：页签内打开离线编辑器 " + overrideUrl);
                }
                catch (Exception e)
                {
                    ClientHost.Log("打开离线编辑器：初始化失败 " + e);
                    CloseEmptyLocalTab(tab);
                }
            }
        }

        /// <summary>
        /// Closes a tab whose editor failed to load; a tab whose host is already disposed is left
        /// alone, and exceptions are logged.
        /// </summary>
        private void CloseEmptyLocalTab(ClientTab tab)
        {
            try { if (tab != null && !tab.Host.IsDisposed) CloseTab(tab); }
            catch (Exception e) { ClientHost.Log("收掉空白本地文件页签失败: " + e.Message); }
        }

        /// <summary>
        /// Leaves kind detection for an existing file to the offline host; the result is used
        /// directly as the tab icon key.
        /// </summary>
        private static string LocalTabIconKey(string localFile)
        {
            return SyraBex.Shared.Offline.OfflineEditorHost.KindOfLocalFile(localFile);
        }

        /// <summary>
        /// Gives the offline editor its host panel and the callbacks it uses to close the tab,
        /// switch it to a cloud URL in place, or re-key it when the file path changes.
        /// </summary>
        private SyraBex.Shared.Offline.OfflineEditorHost.Container NewTabContainer(ClientTab tab)
        {
            return new SyraBex.Shared.Offline.OfflineEditorHost.Container
            {
                Root = tab.Host,
                RequestClose = () => CloseTab(tab),
                SwitchToCloudInPlace = url => SwitchTabToCloudEditor(tab, url),
                OnLocalFileChanged = path => ApplyLocalTabPath(tab, path)
            };
        }

        /// <summary>
        /// Any kind other than mind, outline or markdown, including null, gets the
        /// untitled-flowchart title.
        /// </summary>
        private static string NewLocalTabTitle(string kind)
        {
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "mind": return "未命名思维导图";
                case "outline": return "未命名思维笔记";
                case "markdown": return "未命名Markdown";
                default: return "未命名流程图";
            }
        }

        /// <summary>
        /// Follows the same cases as the title mapping with flow as the default; kind mind maps to
        /// icon key mindmap and outline to mindnote.
        /// </summary>
        private static string NewLocalTabIconKey(string kind)
        {
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "mind": return "mindmap";
                case "outline": return "mindnote";
                case "markdown": return "markdown";
                default: return "flow";
            }
        }

        /// <summary>
        /// Updates key and title when the offline editor reports a new file path, e.g. an untitled
        /// document saved as D:\notes\plan.md gets key 'local:D:\notes\plan.md' and title 'plan'. A
        /// path equal to the current key, ignoring case, changes nothing.
        /// </summary>
        private void ApplyLocalTabPath(ClientTab tab, string localFile)
        {
            if (tab == null || tab.Host == null || tab.Host.IsDisposed) return;
            if (string.IsNullOrEmpty(localFile)) return;
            string key = "local:" + localFile;
            if (string.Equals(tab.Key, key, StringComparison.OrdinalIgnoreCase)) return;
            tab.Key = key;
            try { _strip.UpdateScope(tab); } catch { }
            var title = Path.GetFileNameWithoutExtension(localFile);
            if (!string.IsNullOrEmpty(title) && !string.Equals(title, tab.Title, StringComparison.Ordinal))
            {
                tab.Title = title;
                try { _strip.UpdateTitle(tab); } catch { }
            }
        }

        /// <summary>页签复用键：同一 URL 重复打开聚焦已有页签。
        /// 工具页按工具种类归一；AI 页去掉缓存戳；其余按整串 URL。</summary>
        private static string TabKeyOf(string url)
        {
            // E.g. a tool page of kind 'x' keys as 'tool:x' whatever its query, so all opens of
            // that tool share one tab; an AI page keys as 'ai:' plus the URL without its cache
            // stamp; anything else keys as 'editor:' plus the full URL.
            var kind = ClientHost.ToolPageKind(url);
            if (kind == "ai") return "ai:" + StripCacheBuster(url);
            return kind.Length > 0 ? "tool:" + kind : "editor:" + url;
        }

        /// <summary>AI URL 带缓存戳 &amp;t=…；键去戳 = 无主题重开可复用页签，而带主题重开永远新页签。</summary>
        private static string StripCacheBuster(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            // Only the last 't=' counts, and only when it directly follows '?' or '&'; everything
            // from that separator on is dropped. E.g. '/ai?hide_left&t=123' becomes
            // '/ai?hide_left', while '/ai?start=5' is kept because its 't=' follows 'r'.
            int i = url.LastIndexOf("t=", StringComparison.Ordinal);
            if (i > 0 && (url[i - 1] == '?' || url[i - 1] == '&')) return url.Substring(0, i - 1);
            return url;
        }

        /// <summary>导航完成后把 AI 绘图主题注入页面。</summary>
        private static async Task InjectAiPromptAsync(ClientTab tab, string prompt)
        {
            try
            {
                // Uses whatever WebView2 the tab holds at injection time; a missing or disposed
                // one skips injection.
                var core = (tab == null || tab.WebView == null || tab.WebView.IsDisposed) ? null : tab.WebView.CoreWebView2;
                if (core == null) return;
                await SyraBex.Shared.TemplateLibrary.TemplateLibraryBridge.InjectAiPromptAsync(core, prompt, true);
            }
            catch (Exception e)
            {
                ClientHost.Log("AI 主题注入失败: " + e.Message);
            }
        }

        /// <summary>页签名取文档标题去掉末尾「SyraBex」尾缀及分隔符后的部分；仅剩尾缀时保持占位名。</summary>
        private void ApplyEditorTitle(ClientTab tab, string documentTitle)
        {
            try
            {
                // The workbench keeps its fixed name; empty or unchanged titles are ignored, so
                // the strip is redrawn only on a real change.
                if (tab == null || tab.IsWorkbench) return;
                var stripped = FileNameFromDocumentTitle(documentTitle);
                if (string.IsNullOrEmpty(stripped)) return;
                if (string.Equals(stripped, tab.Title, StringComparison.Ordinal)) return;
                tab.Title = stripped;
                try { _strip.UpdateTitle(tab); } catch { }
                // 登记文件名，供后续按文件 id 取名。
                var fileId = WebViewHostBase.FileIdOfEditorUrl(EditorUrlOf(tab));
                if (!string.IsNullOrEmpty(fileId))
                    SyraBex.Shared.TemplateLibrary.TemplateLibraryBridge.RecordFileName(fileId, stripped);
            }
            catch (Exception e)
            {
                ClientHost.Log("页签标题更新失败: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the document title, or an empty string for a null core, a null title or an
        /// exception.
        /// </summary>
        private static string SafeDocumentTitle(CoreWebView2 core)
        {
            try { return core != null ? (core.DocumentTitle ?? "") : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Editor tabs carry their URL in the key; other tabs fall back to the core's current
        /// Source, or an empty string.
        /// </summary>
        private static string EditorUrlOf(ClientTab tab)
        {
            if (tab == null) return "";
            if (!string.IsNullOrEmpty(tab.Key) && tab.Key.StartsWith("editor:", StringComparison.Ordinal))
                return tab.Key.Substring("editor:".Length);
            try
            {
                var core = tab.WebView == null ? null : tab.WebView.CoreWebView2;
                return core != null ? (core.Source ?? "") : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Removes a fixed suffix, the same text as the form's Text, and one separator from a
        /// document title. E.g. 'Plan - ' followed by the suffix gives 'Plan'; the suffix alone
        /// gives an empty string, which leaves the tab name unchanged. A title without the suffix,
        /// or with no separator before it, is returned trimmed but otherwise whole.
        /// </summary>
        private static string FileNameFromDocumentTitle(string documentTitle)
        {
            string s = (documentTitle ?? "").Trim();
            if (s.Length == 0 || !s.EndsWith("SyraBex", StringComparison.OrdinalIgnoreCase)) return s;
            string stripped = s.Substring(0, s.Length - "SyraBex".Length);
            int end = stripped.Length;
            while (end > 0 && stripped[end - 1] == ' ') end--;
            if (end <= 0) return "";
            // The last non-space character before the suffix must be one of the separator
            // characters; otherwise the suffix counts as part of the name.
            if ("-–—·|".IndexOf(stripped[end - 1]) < 0) return s;
            string result = stripped.Substring(0, end - 1).TrimEnd(' ', '-', '–', '—', '·', '|');
            if (result.Length <= 0) return "";
            return result;
        }

        /// <summary>
        /// Picks the tab icon: a tool page's kind first, then any URL containing '/mindnote/', then
        /// the editor type mapped to an icon key; null means no icon key.
        /// </summary>
        private static string TabIconKeyOfUrl(string url)
        {
            var normalized = url ?? "";
            var toolKind = ClientHost.ToolPageKind(url);
            if (toolKind.Length > 0) return toolKind;
            if (normalized.IndexOf("/mindnote/", StringComparison.OrdinalIgnoreCase) >= 0) return "mindnote";
            switch (SyraBex.Shared.WebViewHostBase.EditorTypeOfUrl(url))
            {
                case "mind": return "mindmap";
                case "outline": return "mindnote";
                case "markdown": return "markdown";
                case "flow": return "flow";
                default: return null;
            }
        }

        /// <summary>
        /// New host panels start hidden until Activate shows one; the caller adds the panel to the
        /// content area and the tab to the strip.
        /// </summary>
        private ClientTab CreateTab(string key, string title, bool closable, bool isWorkbench, string iconKey = null)
        {
            return new ClientTab
            {
                Key = key, Title = title, Closable = closable, IsWorkbench = isWorkbench, IconKey = iconKey,
                Host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false }
            };
        }

        /// <summary>
        /// Makes exactly one tab host visible and selects it in the strip, then re-applies the
        /// fullscreen chrome, because fullscreen state is tracked per tab.
        /// </summary>
        private void Activate(ClientTab tab)
        {
            if (tab == null) return;
            _active = tab;
            foreach (var t in _tabs)
                if (t.Host != null) t.Host.Visible = ReferenceEquals(t, tab);
            _strip.SetSelected(tab);
            ApplyTabFullScreenChrome();
        }

        /// <summary>所有已开 WebView2 的内核集合（去重）。</summary>
        internal List<CoreWebView2> GetOpenWebCores()
        {
            // Only the main WebView2 of each tab is collected; board WebView2s are not included.
            var list = new List<CoreWebView2>();
            foreach (var t in _tabs)
            {
                try
                {
                    var c = t.WebView == null ? null : t.WebView.CoreWebView2;
                    if (c != null && !list.Contains(c)) list.Add(c);
                }
                catch { }
            }
            return list;
        }

        /// <summary>绑一枚 CoreWebView2 的网页全屏事件：全屏状态变化时刷新窗口级 chrome。</summary>
        private void AttachTabFullScreen(ClientTab tab, CoreWebView2 core)
        {
            // Keeps _fsTabs in step with the page's fullscreen element; the handler returns early
            // when membership already matches, so repeated events cause no chrome change.
            if (tab == null || core == null) return;
            try
            {
                core.ContainsFullScreenElementChanged += (s, e) =>
                {
                    bool fs;
                    try { fs = core.ContainsFullScreenElement; }
                    catch { return; }
                    if (_fsTabs.Contains(tab) == fs) return;
                    if (fs) _fsTabs.Add(tab); else _fsTabs.Remove(tab);
                    ApplyTabFullScreenChrome();
                };
            }
            catch { }
        }

        /// <summary>按「当前标签是否全屏中」进/退窗口级 chrome（仅在状态翻转时做一次）。</summary>
        private void ApplyTabFullScreenChrome()
        {
            try
            {
                // Chrome is hidden only while the fullscreen tab is the active one. E.g. when the
                // active tab of a Normal window goes fullscreen, Normal is remembered, the bar
                // hidden and the window maximized; switching to another tab shows the bar and
                // returns to Normal. An already maximized window only loses and regains the bar.
                bool want = _active != null && _fsTabs.Contains(_active);
                if (want == _fsChromeHidden) return;
                if (want)
                {
                    _fsPrevWindowState = WindowState;
                    _titleBar.Visible = false;
                    if (WindowState != FormWindowState.Maximized)
                        WindowState = FormWindowState.Maximized;
                }
                else
                {
                    _titleBar.Visible = true;
                    if (WindowState != _fsPrevWindowState)
                        WindowState = _fsPrevWindowState;
                }
                _fsChromeHidden = want;
            }
            catch (Exception e)
            {
                ClientHost.Log("网页全屏切换失败: " + e.Message);
            }
        }

        /// <summary>关闭页签前按需提示保存。</summary>
        internal void RequestCloseTab(ClientTab tab)
        {
            CloseTabPrompt.PromptAndClose(_host, tab);
        }

        /// <summary>
        /// Removes a tab from the strip, the list and the content area and disposes its host panel
        /// along with its child controls. If it was active, the last tab in the list becomes
        /// active. During a batch close, a tab that was being prompted or saving counts as progress
        /// and moves the batch on.
        /// </summary>
        internal void CloseTab(ClientTab tab)
        {
            // 工作台标签不可关。
            if (tab == null || !tab.Closable) return;
            // Dropping the tab from the fullscreen set keeps a closed tab from holding the chrome
            // hidden when another tab is activated.
            _fsTabs.Remove(tab);
            _strip.RemoveTab(tab);
            _tabs.Remove(tab);
            try
            {
                if (tab.Host != null)
                {
                    _content.Controls.Remove(tab.Host);
                    // The offline host is notified before the panel is disposed.
                    OfflineEditorHost.OnContainerDisposed(tab.Host);
                    tab.Host.Dispose();
                }
            }
            catch { }
            if (ReferenceEquals(_active, tab))
            {
                _active = null;
                var next = _tabs.Count > 0 ? _tabs[_tabs.Count - 1] : null;
                if (next != null) Activate(next);
            }
            var batch = _batchClose;
            if (batch != null && !batch.Done)
            {
                bool progressed = false;
                if (ReferenceEquals(batch.CurrentLocal, tab))
                {
                    batch.CurrentLocal = null;
                    progressed = true;
                }
                SaveWatch watch;
                if (batch.Saving.TryGetValue(tab, out watch))
                {
                    DisposeSaveWatch(watch);
                    batch.Saving.Remove(tab);
                    progressed = true;
                }
                if (progressed) OnBatchProgressed(batch);
            }
        }

        /// <summary>
        /// Reloads the tab's main WebView2 when it has a core; otherwise nothing happens.
        /// </summary>
        internal void ReloadTab(ClientTab tab)
        {
            try
            {
                var core = tab != null && tab.WebView != null && !tab.WebView.IsDisposed ? tab.WebView.CoreWebView2 : null;
                if (core != null) core.Reload();
            }
            catch (Exception e)
            {
                ClientHost.Log("刷新页签失败: " + e.Message);
            }
        }

        internal void RefreshWorkbenchPage()
        {
            ReloadTab(_tabs.FirstOrDefault(t => t.IsWorkbench));
        }

        /// <summary>
        /// Keeps the AI board in step with login. After logout it is hidden and sent to a blank
        /// page; while logged in it reloads the AI URL with hide_left and a millisecond timestamp,
        /// e.g. a URL without a query gains '?hide_left&amp;t=' and the time. Each navigation is
        /// announced to WorkbenchNav first, and nothing happens if the board was never created.
        /// </summary>
        internal void RefreshAiBoardForLoginState()
        {
            try
            {
                var wb = _tabs.FirstOrDefault(t => t.IsWorkbench);
                var board = wb != null ? wb.BoardWebView : null;
                if (board == null || board.IsDisposed || board.CoreWebView2 == null || wb.BoardHost == null || wb.BoardHost.IsDisposed) return;
                var core = board.CoreWebView2;
                if (string.IsNullOrEmpty(_host.LoginUserName))
                {
                    try { wb.BoardHost.Visible = false; } catch { }
                    WorkbenchNav.ExpectHostNavigation(core, "about:blank");
                    core.Navigate("about:blank");
                    ClientHost.Log("登录态退出：已收起并清空 AI 绘图面板");
                    return;
                }
                string url = Config.AiUrl;
                url += (url.IndexOf('?') >= 0 ? "&" : "?") + "hide_left";
                url += "&t=" + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
                WorkbenchNav.ExpectHostNavigation(core, url);
                core.Navigate(url);
                ClientHost.Log("登录态变化：重新加载 AI 绘图面板 " + url);
            }
            catch (Exception e)
            {
                ClientHost.Log("同步 AI 绘图面板登录态失败: " + e.Message);
            }
        }

        /// <summary>
        /// Runs the workbench click script for a target until it returns true, polling up to 30
        /// times 100 ms apart, about three seconds, so it can be called before the workbench page
        /// has loaded. A target with no script returns at once.
        /// </summary>
        internal async void PositionWorkbench(string target)
        {
            var js = WorkbenchNav.ClickScript(target);
            if (string.IsNullOrEmpty(js)) return;
            for (int i = 0; i < 30; i++)
            {
                try
                {
                    var wb = _tabs.FirstOrDefault(t => t.IsWorkbench);
                    var core = wb != null && wb.WebView != null && !wb.WebView.IsDisposed ? wb.WebView.CoreWebView2 : null;
                    if (core != null)
                    {
                        var ok = await core.ExecuteScriptAsync(js);
                        if (string.Equals(ok, "true", StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
                catch { }
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// A tab is usable when its WebView2 exists, is not disposed and has a core; reading the
        /// core may throw, which counts as unusable.
        /// </summary>
        private static bool IsTabWebViewUsable(ClientTab tab)
        {
            if (tab == null) return false;
            var wv = tab.WebView;
            if (wv == null || wv.IsDisposed) return false;
            try { return wv.CoreWebView2 != null; }
            catch { return false; }
        }

        /// <summary>
        /// Removes and disposes a WebView2, clearing the tab field only while it still points to
        /// this instance, so a newer WebView2 stays attached.
        /// </summary>
        private void DiscardTabWebView(ClientTab tab, WebView2 wv)
        {
            if (tab != null && ReferenceEquals(tab.WebView, wv)) tab.WebView = null;
            if (wv == null) return;
            try
            {
                var parent = wv.Parent;
                if (parent != null && !parent.IsDisposed) parent.Controls.Remove(wv);
            }
            catch { }
            try { wv.Dispose(); } catch { }
        }

        /// <summary>在页签容器上盖一层加载提示。</summary>
        private Label ShowTabBusy(ClientTab tab, string text)
        {
            // One overlay per tab at most: an existing one is disposed and replaced. The label
            // fills the panel above the WebView2; null is returned if it cannot be created.
            if (tab == null || tab.Host == null || tab.Host.IsDisposed) return null;
            try
            {
                foreach (Control c in tab.Host.Controls)
                {
                    if (object.Equals(c.Tag, BusyOverlayTag))
                    {
                        c.Dispose();
                        break;
                    }
                }
                var busy = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(108, 125, 143),
                    Font = new Font("Microsoft YaHei UI", 10f),
                    Text = text ?? "",
                    Tag = BusyOverlayTag
                };
                tab.Host.Controls.Add(busy);
                busy.BringToFront();
                return busy;
            }
            catch { return null; }
        }

        /// <summary>
        /// Removes and disposes the overlay; a null or already disposed overlay is ignored.
        /// </summary>
        private static void HideTabBusy(Label busy)
        {
            try
            {
                if (busy == null || busy.IsDisposed) return;
                var parent = busy.Parent;
                if (parent != null) parent.Controls.Remove(busy);
                busy.Dispose();
            }
            catch { }
        }

        /// <summary>取页签可用的 WebView2；没有则创建（同一页签并发请求共用一次初始化）。</summary>
        private async Task<WebView2> EnsureWebViewAsync(ClientTab tab, bool injectScripts = true)
        {
            // Concurrent calls for one tab share one creation task. The first call discards any
            // dead WebView2 and starts the task, later calls await the same task, and each caller
            // clears the field only if it still holds that task. The first caller's injectScripts
            // choice applies to all of them.
            if (IsTabWebViewUsable(tab)) return tab.WebView;
            var pending = tab.WebViewInit;
            if (pending == null)
            {
                DiscardTabWebView(tab, tab.WebView);
                pending = CreateTabWebViewAsync(tab, injectScripts);
                tab.WebViewInit = pending;
            }
            try
            {
                return await pending;
            }
            finally
            {
                if (ReferenceEquals(tab.WebViewInit, pending)) tab.WebViewInit = null;
            }
        }

        /// <summary>创建页签 WebView2，超时/失败时按次数清理或切换数据目录后重试，最多 3 次。</summary>
        private async Task<WebView2> CreateTabWebViewAsync(ClientTab tab, bool injectScripts)
        {
            // Up to three attempts. Each adds its WebView2 behind any overlay in the host first,
            // then races initialization against the timeout. A timeout, a null core or an
            // exception discards that WebView2 and remediates: the first failure cleans the data
            // folder once, each later one switches to the fallback data. Returns null after the
            // third failure.
            bool cleaned = false;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                var wv = new WebView2 { Dock = DockStyle.Fill };
                try
                {
                    tab.Host.Controls.Add(wv);
                    wv.SendToBack();
                    tab.WebView = wv;
                    var env = await _host.GetSharedWebView2EnvAsync();
                    var init = wv.EnsureCoreWebView2Async(env);
                    if (await Task.WhenAny(init, Task.Delay(WebViewInitTimeoutMs)) != init)
                    {
                        // The abandoned initialization may still fault later; reading its
                        // Exception marks it observed, so it is not reported as an unobserved task
                        // exception.
                        init.ContinueWith(t => { var ignored = t.Exception; }, TaskScheduler.Default);
                        ClientHost.Log("WebView2 初始化超时(" + WebViewInitTimeoutMs + "ms)：" + tab.Key + "（第 " + attempt + " 次）");
                        DiscardTabWebView(tab, wv);
                        RemediateWebViewInitFailure(attempt, ref cleaned);
                        continue;
                    }
                    await init;
                    if (wv.CoreWebView2 == null)
                    {
                        ClientHost.Log("WebView2 初始化完成但核心为空：" + tab.Key + "（第 " + attempt + " 次）");
                        DiscardTabWebView(tab, wv);
                        RemediateWebViewInitFailure(attempt, ref cleaned);
                        continue;
                    }
                    AttachTabWebView(tab, wv, injectScripts);
                    return wv;
                }
                catch (Exception e)
                {
                    ClientHost.Log("WebView2 初始化失败（" + tab.Key + "，第 " + attempt + " 次）: " + e);
                    DiscardTabWebView(tab, wv);
                    RemediateWebViewInitFailure(attempt, ref cleaned);
                }
            }
            ClientHost.Log("WebView2 初始化连续失败，放弃：" + tab.Key);
            return null;
        }

        /// <summary>
        /// Attempt 1 cleans the WebView2 data once, guarded by the cleaned flag; attempts 2 and 3
        /// switch to the fallback data. E.g. three timeouts in a row give one clean and two
        /// switches.
        /// </summary>
        private static void RemediateWebViewInitFailure(int attempt, ref bool cleaned)
        {
            if (attempt <= 1)
            {
                if (cleaned) return;
                cleaned = true;
                ClientHost.TryCleanDirtyWebView2Data();
                return;
            }
            ClientHost.SwitchToFallbackWebView2Data();
        }

        /// <summary>
        /// Wires a fresh WebView2: user agent always; with injectScripts the full add-in
        /// configuration, otherwise only the clipboard bridge and the dev-tools hotkey. Fullscreen
        /// tracking, the external navigation guard and process-failure handling are attached on
        /// every tab, file drop only on the workbench.
        /// </summary>
        private void AttachTabWebView(ClientTab tab, WebView2 wv, bool injectScripts)
        {
            var core = wv.CoreWebView2;
            ClientHost.ApplyUserAgent(core);
            if (injectScripts)
            {
                _host.ConfigureAddinWebView(wv);
            }
            else
            {
                ClientHost.AttachClipboardHostObject(core);
                WebViewHostBase.AttachDevToolsHotkey(wv);
            }
            AttachTabFullScreen(tab, core);
            ClientHost.AttachExternalNavGuard(wv);
            if (tab.IsWorkbench)
                EnableWorkbenchFileDrop(tab, wv);
            AttachProcessFailed(tab, wv);
        }

        /// <summary>浏览器/渲染进程退出时丢弃该页签的 WebView2；工作台页签则尝试重建。</summary>
        private void AttachProcessFailed(ClientTab tab, WebView2 wv)
        {
            // The failure event is handled through BeginInvoke on the form, so disposal runs after
            // the event handler returns. Only browser and render process exits are acted on; other
            // kinds are just logged.
            CoreWebView2 core;
            try { core = wv.CoreWebView2; }
            catch { return; }
            if (core == null) return;
            try
            {
                core.ProcessFailed += (s, e) =>
                {
                    try
                    {
                        ClientHost.Log("WebView2 进程异常退出（" + tab.Key + "）：kind=" + e.ProcessFailedKind + " reason=" + e.Reason + " exitCode=0x" + e.ExitCode.ToString("X"));
                        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                            || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                        {
                            BeginInvoke((Action)(() =>
                            {
                                DiscardTabWebView(tab, wv);
                                if (tab.IsWorkbench) RebuildWorkbenchIfBroken();
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        ClientHost.Log("处理 WebView2 进程退出失败: " + ex.Message);
                    }
                };
            }
            catch { }
        }

        /// <summary>工作台页签 WebView2 不可用时重建工作台页（最多 3 次）。</summary>
        private void RebuildWorkbenchIfBroken()
        {
            // Rebuilding asks the host to reopen the workbench's file view. It runs only when a
            // workbench tab exists and is unusable, at most three times over the form's life, and
            // the flag prevents a nested call during the synchronous part of that reopen.
            if (_workbenchRebuilding) return;
            var wb = _tabs.FirstOrDefault(t => t.IsWorkbench);
            if (wb == null || IsTabWebViewUsable(wb)) return;
            if (_workbenchRebuilds >= 3)
            {
                ClientHost.Log("工作台页自动重建已达上限（3 次），停止自动重建");
                return;
            }
            _workbenchRebuilds++;
            _workbenchRebuilding = true;
            try
            {
                ClientHost.Log("工作台 WebView2 不可用 → 重建工作台页（第 " + _workbenchRebuilds + " 次）");
                _host.OpenWorkbenchMyFiles();
            }
            catch (Exception e)
            {
                ClientHost.Log("重建工作台页失败: " + e.Message);
            }
            finally
            {
                _workbenchRebuilding = false;
            }
        }

        /// <summary>
        /// Makes every later show request stay hidden until RevealMainWindow.
        /// </summary>
        internal void DelayRevealUntilLogin() { _delayShow = true; }

        /// <summary>
        /// Clears the hold and shows the window once; does nothing if no hold was set.
        /// </summary>
        internal void RevealMainWindow()
        {
            if (!_delayShow) return;
            _delayShow = false;
            try { if (!IsDisposed && !Visible) Show(); } catch { }
        }

        /// <summary>
        /// Turns a show request into a hide while the hold is set; hiding is never changed.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (_delayShow && value) value = false;
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Closing normally hides to the tray: the close is cancelled and the choice prompt is
        /// posted to run after this handler returns. Only ExitApp, an application exit call or a
        /// Windows shutdown closes for real, as does any close when the tray icon cannot be
        /// created; only then are all tab WebView2s disposed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 关窗默认转为托盘提示；主动退出、程序退出与系统关机时真正关闭。
            ClientHost.Log("主窗口关闭请求: reason=" + e.CloseReason + ", exitRequested=" + _exitRequested);
            if (!_exitRequested && e.CloseReason != CloseReason.ApplicationExitCall && e.CloseReason != CloseReason.WindowsShutDown && EnsureTray())
            {
                e.Cancel = true;
                try { BeginInvoke((Action)RequestCloseToTray); }
                catch { try { RequestCloseToTray(); } catch { } }
                return;
            }
            try { if (_tray != null) _tray.Visible = false; } catch { }
            DisposeAllTabWebViews();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Offers two outcomes: hide to the tray, or close all tabs and exit.
        /// </summary>
        private void RequestCloseToTray()
        {
            if (IsDisposed) return;
            CloseAppPrompt.Show(_host, HideToTray, CloseAllTabsThenExit);
        }

        /// <summary>
        /// Exits at once when only the workbench is open; otherwise exits only after the batch
        /// close completes, so a cancelled batch leaves the app running.
        /// </summary>
        private void CloseAllTabsThenExit()
        {
            if (ClosableTabs().Count == 0)
            {
                ExitApp();
                return;
            }
            CloseAllTabsWithLocalPrompt(() => ExitApp());
        }

        /// <summary>可逐个关闭的页签（非工作台）。</summary>
        private List<ClientTab> ClosableTabs()
        {
            // In this file only the workbench tab is created as not closable, so this is every
            // other tab, in current order.
            return _tabs.Where(t => t.Closable).ToList();
        }

        /// <summary>批量关闭页签（关窗退出/退出登录共用）：普通页签直接关，本地文件页签逐个提示保存；
        /// 全部关完调 onCompleted，被取消或有页签保留时调 onCancelled。</summary>
        internal void CloseAllTabsWithLocalPrompt(Action onCompleted, Action onCancelled = null)
        {
            // The queue is a snapshot of the closable tabs at the start; tabs opened later are not
            // included. A second call while a batch runs is ignored, and its callbacks are never
            // called.
            if (IsDisposed) return;
            if (_batchClose != null && !_batchClose.Done)
            {
                ClientHost.Log("批量关闭页签已在进行，忽略重复触发");
                return;
            }
            var ctx = new BatchCloseSession { OnCompleted = onCompleted, OnCancelled = onCancelled };
            foreach (var tab in ClosableTabs())
                ctx.Pending.Enqueue(tab);
            _batchClose = ctx;
            ClientHost.Log("批量关闭页签：共 " + ctx.Pending.Count + " 个（本地文件逐个提示保存，云文档/其它页面直接关）");
            PumpBatchClose();
        }

        /// <summary>按队列逐个关闭页签；遇到本地编辑页签时弹关闭提示并等待其结果。</summary>
        private void PumpBatchClose()
        {
            // Does nothing while a local tab's prompt is pending. Otherwise it dequeues tabs,
            // skips those already closed, closes cloud and other tabs directly, and stops at the
            // first active local editor to show its prompt; the prompt's callbacks later resume
            // the pump. When the queue drains it checks whether the batch is finished.
            var ctx = _batchClose;
            if (ctx == null || ctx.Done || ctx.CurrentLocal != null) return;
            try
            {
                while (ctx.Pending.Count > 0)
                {
                    var tab = ctx.Pending.Dequeue();
                    if (!_tabs.Contains(tab)) continue;
                    if (OfflineEditorHost.IsActiveLocalEditor(tab.Host))
                    {
                        ctx.CurrentLocal = tab;
                        try
                        {
                            CloseTabPrompt.PromptAndClose(_host, tab,
                                approved => OnLocalTabResolved(tab, approved),
                                () => OnLocalSaveLaunched(tab));
                        }
                        catch (Exception e)
                        {
                            ClientHost.Log("批量关闭：本地页签关闭链路异常，按直接关闭处理: " + e.Message);
                            ctx.CurrentLocal = null;
                            CloseTab(tab);
                            continue;
                        }
                        return;
                    }
                    CloseTab(tab);
                }
                CheckBatchFinished();
            }
            catch (Exception e)
            {
                // An unexpected error ends the batch as cancelled: save watches are disposed and
                // their tabs put back in the queue, then the session is dropped.
                ClientHost.Log("批量关闭泵异常，强制收尾: " + e.Message);
                ctx.Done = true;
                try { OnBatchForceCleanup(ctx); } catch { }
                try { if (ctx.OnCancelled != null) ctx.OnCancelled(); } catch { }
                _batchClose = null;
            }
        }

        /// <summary>
        /// Stops every save watch, moves the saving tabs back to the queue and clears the prompted
        /// tab.
        /// </summary>
        private void OnBatchForceCleanup(BatchCloseSession ctx)
        {
            if (ctx == null) return;
            try
            {
                foreach (var pair in ctx.Saving.ToList())
                {
                    DisposeSaveWatch(pair.Value);
                    ctx.Pending.Enqueue(pair.Key);
                }
                ctx.Saving.Clear();
                ctx.CurrentLocal = null;
            }
            catch { }
        }

        /// <summary>
        /// Continues the pump on a later message-loop turn when possible, so it does not run inside
        /// the callback that triggered it; without a handle, or if posting fails, it is called
        /// directly.
        /// </summary>
        private void AdvanceBatchClose()
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke((Action)PumpBatchClose);
                else
                    PumpBatchClose();
            }
            catch
            {
                try { PumpBatchClose(); } catch { }
            }
        }

        /// <summary>本地页签已触发保存：记入保存中并计时，继续处理下一个页签。</summary>
        private void OnLocalSaveLaunched(ClientTab tab)
        {
            // Ignored unless it belongs to the current batch and to the tab being prompted. That
            // tab then moves to the saving set under a 60-second watch, and the pump continues
            // with the next tab while the save runs.
            var ctx = _batchClose;
            if (ctx == null || ctx.Done) return;
            if (!ReferenceEquals(ctx.CurrentLocal, tab)) return;
            ctx.CurrentLocal = null;
            if (_tabs.Contains(tab))
            {
                var watch = new SaveWatch();
                ctx.Saving[tab] = watch;
                ArmSaveWatch(ctx, tab, watch);
                ClientHost.Log("批量关闭页签：「" + tab.Title + "」保存已触发，继续处理下一个页签（本页签保存完成或超时裁决后再收尾）");
            }
            AdvanceBatchClose();
        }

        /// <summary>
        /// The timer is created once per watch and restarted on every call, so a retry gets a full
        /// new interval.
        /// </summary>
        private void ArmSaveWatch(BatchCloseSession ctx, ClientTab tab, SaveWatch sw)
        {
            if (sw.Timer == null)
            {
                sw.Timer = new System.Windows.Forms.Timer { Interval = CloseSaveTimeoutMs };
                sw.Timer.Tick += (s, e) => OnSaveWatchElapsed(ctx, tab, sw);
            }
            sw.Timer.Stop();
            sw.Timer.Start();
        }

        /// <summary>
        /// Timer tick for a save: ignored for an old batch or a tab no longer saving. The timer is
        /// stopped first; while a cloud upload is still running it is restarted and the wait goes
        /// on, otherwise the user is asked.
        /// </summary>
        private void OnSaveWatchElapsed(BatchCloseSession ctx, ClientTab tab, SaveWatch sw)
        {
            if (!ReferenceEquals(_batchClose, ctx) || ctx.Done) return;
            if (!ctx.Saving.ContainsKey(tab)) return;
            try { sw.Timer.Stop(); } catch { }
            if (!_tabs.Contains(tab) || tab.Host == null || tab.Host.IsDisposed) return;
            // 上云仍在进行时继续等待。
            if (OfflineEditorHost.IsCloudUploadInProgress(tab.Host))
            {
                try { sw.Timer.Start(); } catch { }
                return;
            }
            ShowSaveTimeoutDialog(ctx, tab, sw);
        }

        /// <summary>保存超时：让用户选择保留页签、不保存关闭或重试保存。</summary>
        private async void ShowSaveTimeoutDialog(BatchCloseSession ctx, ClientTab tab, SaveWatch sw)
        {
            // Repeats while the tab is still saving in this batch. Cancel keeps the tab and marks
            // the batch as partly kept; Abort closes it without saving; any other result retries
            // the save. An accepted retry re-arms the timer and leaves the loop, a refused one
            // shows the dialog again. State is re-checked after the modal dialog and the await,
            // since the save may resolve meanwhile.
            while (ReferenceEquals(_batchClose, ctx) && !ctx.Done && ctx.Saving.ContainsKey(tab) && _tabs.Contains(tab))
            {
                DialogResult result;
                using (var dlg = new SaveTimeoutDialog(_scale, tab.Title ?? ""))
                {
                    // Stored on the watch so DisposeSaveWatch can close the dialog if the save
                    // resolves while it is open.
                    sw.Dialog = dlg;
                    result = dlg.ShowDialog(this);
                    sw.Dialog = null;
                }
                if (!ReferenceEquals(_batchClose, ctx) || ctx.Done || !ctx.Saving.ContainsKey(tab)) return;
                if (result == DialogResult.Cancel)
                {
                    DisposeSaveWatch(sw);
                    ctx.Saving.Remove(tab);
                    ctx.AnyKept = true;
                    ClientHost.Log("批量关闭页签：「" + tab.Title + "」保存超时，用户选择保留页签");
                    OnBatchProgressed(ctx);
                    return;
                }
                if (result == DialogResult.Abort)
                {
                    ClientHost.Log("批量关闭页签：「" + tab.Title + "」保存超时，用户选择不保存并关闭");
                    DisposeSaveWatch(sw);
                    ctx.Saving.Remove(tab);
                    try { OfflineEditorHost.ForceCloseWithoutSave(tab.Host); }
                    catch (Exception e) { ClientHost.Log("批量关闭：不保存并关闭失败: " + e.Message); }
                    OnBatchProgressed(ctx);
                    return;
                }
                ClientHost.Log("批量关闭页签：「" + tab.Title + "」保存超时，用户选择重试保存");
                var core = TabCoreOf(tab);
                bool started = false;
                try { started = await OfflineEditorHost.RetryCloseSaveAsync(tab.Host, core); }
                catch (Exception e) { ClientHost.Log("批量关闭：重试保存异常: " + e.Message); }
                if (!ReferenceEquals(_batchClose, ctx) || ctx.Done || !ctx.Saving.ContainsKey(tab)) return;
                if (started)
                {
                    ArmSaveWatch(ctx, tab, sw);
                    return;
                }
                ClientHost.Log("批量关闭：重试保存未被页面接受，重新提示用户裁决");
            }
        }

        /// <summary>
        /// Stops and disposes the timer and closes any open timeout dialog; both fields are nulled,
        /// so a second call does nothing.
        /// </summary>
        private static void DisposeSaveWatch(SaveWatch sw)
        {
            if (sw == null) return;
            try
            {
                sw.Timer?.Stop();
                sw.Timer?.Dispose();
            }
            catch { }
            sw.Timer = null;
            try
            {
                if (sw.Dialog != null && !sw.Dialog.IsDisposed) sw.Dialog.Close();
            }
            catch { }
            sw.Dialog = null;
        }

        /// <summary>
        /// Returns the tab's core, or null when the WebView2 is missing, disposed or throws.
        /// </summary>
        private static CoreWebView2 TabCoreOf(ClientTab tab)
        {
            try
            {
                var wv = tab == null ? null : tab.WebView;
                return wv == null || wv.IsDisposed ? null : wv.CoreWebView2;
            }
            catch { return null; }
        }

        /// <summary>
        /// Continues the pump while tabs are queued or a prompt is pending; otherwise checks for
        /// completion.
        /// </summary>
        private void OnBatchProgressed(BatchCloseSession ctx)
        {
            if (ctx == null || ctx.Done) return;
            if (ctx.Pending.Count > 0 || ctx.CurrentLocal != null)
            {
                AdvanceBatchClose();
                return;
            }
            CheckBatchFinished();
        }

        /// <summary>
        /// Finishes only when nothing is queued, prompted or saving; the batch counts as completed
        /// when no tab was kept, otherwise as cancelled.
        /// </summary>
        private void CheckBatchFinished()
        {
            var ctx = _batchClose;
            if (ctx == null || ctx.Done) return;
            if (ctx.Pending.Count > 0 || ctx.CurrentLocal != null || ctx.Saving.Count > 0) return;
            FinishBatchClose(!ctx.AnyKept);
        }

        /// <summary>本地页签关闭提示的结果：取消则中止批量关闭；保存失败则保留该页签继续其余。</summary>
        private void OnLocalTabResolved(ClientTab tab, bool approved)
        {
            // Handles the prompt result for a tab that is being prompted or saving. Not approved:
            // a saving tab is kept, a toast shown and the rest go on, while a tab still at its
            // prompt cancels the whole batch. Approved: a saving tab that became a cloud tab is
            // closed now. A prompted tab that is already closed, or became cloud, lets the pump
            // continue; a tab still local keeps waiting.
            var ctx = _batchClose;
            if (ctx == null || ctx.Done) return;
            SaveWatch watch;
            bool saving = ctx.Saving.TryGetValue(tab, out watch);
            if (!saving && !ReferenceEquals(ctx.CurrentLocal, tab)) return;
            if (!approved)
            {
                if (saving)
                {
                    DisposeSaveWatch(watch);
                    ctx.Saving.Remove(tab);
                    ctx.AnyKept = true;
                    ClientHost.Log("批量关闭页签：「" + tab.Title + "」保存/上云失败，页签保留，继续其余页签收尾");
                    try { NativeDialogs.Toast(this, _scale, "「" + tab.Title + "」保存未成功，页签已保留"); } catch { }
                    OnBatchProgressed(ctx);
                    return;
                }
                ClientHost.Log("批量关闭页签：本地文件「" + tab.Title + "」的关闭被取消，中止后续关闭");
                FinishBatchClose(false);
                return;
            }
            if (saving)
            {
                if (_tabs.Contains(tab) && !OfflineEditorHost.IsActiveLocalEditor(tab.Host))
                {
                    DisposeSaveWatch(watch);
                    ctx.Saving.Remove(tab);
                    ClientHost.Log("批量关闭页签：本地文件已上云转为云端页签，直接关闭");
                    CloseTab(tab);
                    OnBatchProgressed(ctx);
                }
                return;
            }
            if (!_tabs.Contains(tab))
            {
                ctx.CurrentLocal = null;
                AdvanceBatchClose();
                return;
            }
            if (!OfflineEditorHost.IsActiveLocalEditor(tab.Host))
            {
                ClientHost.Log("批量关闭页签：本地文件已上云转为云端页签，直接关闭");
                ctx.CurrentLocal = null;
                CloseTab(tab);
                AdvanceBatchClose();
            }
        }

        /// <summary>
        /// Marks the session done and clears _batchClose before running callbacks, so a callback
        /// may start a new batch; all save watches are disposed first, and exceptions from the
        /// callbacks are logged.
        /// </summary>
        private void FinishBatchClose(bool allClosed)
        {
            var ctx = _batchClose;
            if (ctx == null || ctx.Done) return;
            ctx.Done = true;
            _batchClose = null;
            foreach (var watch in ctx.Saving.Values)
                DisposeSaveWatch(watch);
            ctx.Saving.Clear();
            if (allClosed)
            {
                ClientHost.Log("批量关闭页签完成");
                try { if (ctx.OnCompleted != null) ctx.OnCompleted(); }
                catch (Exception e) { ClientHost.Log("批量关闭完成动作失败: " + e.Message); }
            }
            else
            {
                try { if (ctx.OnCancelled != null) ctx.OnCancelled(); }
                catch (Exception e) { ClientHost.Log("批量关闭取消动作异常: " + e.Message); }
            }
        }

        /// <summary>
        /// With only the workbench open, logs out at once; otherwise closes all tabs first and logs
        /// out only if that completes.
        /// </summary>
        private void RequestLogout()
        {
            if (ClosableTabs().Count == 0)
            {
                DoLogout();
                return;
            }
            ClientHost.Log("退出登录：先关闭打开的页签");
            CloseAllTabsWithLocalPrompt(DoLogout, () => ClientHost.Log("退出登录已取消：本地文件的关闭保存提示被取消"));
        }

        /// <summary>
        /// Starts logout through the host; errors thrown by the call are logged.
        /// </summary>
        private void DoLogout()
        {
            try { _host.LogoutAsync(); }
            catch (Exception e) { ClientHost.Log("退出登录失败: " + e.Message); }
        }

        /// <summary>
        /// Rebuilds a dead workbench if needed, then hides the window while the tray icon stays.
        /// </summary>
        private void HideToTray()
        {
            RebuildWorkbenchIfBroken();
            try { if (!IsDisposed) Hide(); } catch { }
        }

        /// <summary>
        /// Shows the window, takes it out of Minimized and brings the host window forward, then
        /// rebuilds the workbench if its WebView2 is unusable.
        /// </summary>
        private void RestoreFromTray()
        {
            try
            {
                if (IsDisposed) return;
                if (!Visible) Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                if (_host != null) _host.ActivateHostWindow();
            }
            catch { }
            RebuildWorkbenchIfBroken();
        }

        /// <summary>
        /// Disposes the board and main WebView2 of every tab as the window really closes; the host
        /// panels stay in place.
        /// </summary>
        private void DisposeAllTabWebViews()
        {
            foreach (var tab in _tabs.ToList())
            {
                try
                {
                    if (tab.BoardWebView != null)
                    {
                        try { if (tab.BoardHost != null) tab.BoardHost.Controls.Remove(tab.BoardWebView); } catch { }
                        try { tab.BoardWebView.Dispose(); } catch { }
                    }
                }
                catch { }
                tab.BoardWebView = null;
                if (tab.WebView != null) DiscardTabWebView(tab, tab.WebView);
            }
        }

        /// <summary>
        /// Real exit: the flag is set first so OnFormClosing does not divert to the tray, the tray
        /// icon is removed, then the form closes.
        /// </summary>
        internal void ExitApp()
        {
            _exitRequested = true;
            try
            {
                if (_tray != null)
                {
                    _tray.Visible = false;
                    _tray.Dispose();
                    _tray = null;
                }
            }
            catch { }
            try { Close(); } catch { }
        }

        /// <summary>
        /// Tray and quick-create actions restore the window before creating the file; errors are
        /// logged.
        /// </summary>
        private void TrayNew(Action create)
        {
            RestoreFromTray();
            try { create(); }
            catch (Exception e) { ClientHost.Log("快捷新建失败: " + e.Message); }
        }

        /// <summary>
        /// The ai category opens the AI creation flow; every other category creates a file through
        /// the host.
        /// </summary>
        private void CreateNewByCategory(string category)
        {
            if (string.Equals(category, "ai", StringComparison.OrdinalIgnoreCase))
            {
                new SyraBex.Shared.TemplateLibrary.TemplateLibraryBridge(_host, false).OpenAiCreate("ai", "");
                return;
            }
            _host.CreateNewFileAndOpenSilent(category);
        }

        /// <summary>
        /// Defers itself to Shown when called before the handle exists, like OpenImportFile.
        /// </summary>
        internal void QuickNew(string category)
        {
            if (!IsHandleCreated)
            {
                Shown += (s, e) => QuickNew(category);
                return;
            }
            TrayNew(() => CreateNewByCategory(category));
        }

        /// <summary>
        /// Creates the tray icon on first use and returns whether one exists; false makes
        /// OnFormClosing close for real.
        /// </summary>
        private bool EnsureTray()
        {
            if (_tray != null) return true;
            try
            {
                var menu = new ContextMenuStrip();
                menu.Items.Add("打开主界面", (Image)null, (s, e) => RestoreFromTray());
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("新建脑图", (Image)null, (s, e) => TrayNew(() => CreateNewByCategory("mind_free")));
                menu.Items.Add("新建流程图", (Image)null, (s, e) => TrayNew(() => CreateNewByCategory("flowbase")));
                menu.Items.Add("新建 Markdown", (Image)null, (s, e) => TrayNew(() => CreateNewByCategory("markdown")));
                menu.Items.Add("AI 绘图", (Image)null, (s, e) => TrayNew(() => CreateNewByCategory("ai")));
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("退出", (Image)null, (s, e) => ExitApp());
                var tray = new NotifyIcon { Icon = LoadTrayIcon(), Text = "SyraBex 客户端", Visible = true };
                tray.DoubleClick += (s, e) => RestoreFromTray();
                tray.MouseUp += (s, e) =>
                {
                    if (e.Button != MouseButtons.Right) return;
                    try
                    {
                        var pos = Cursor.Position;
                        var work = Screen.FromPoint(pos).WorkingArea;
                        // The menu opens upward when the cursor is in the lower half of the
                        // working area, e.g. at y 1000 in a 0 to 1040 area it opens above the
                        // cursor.
                        var direction = pos.Y - work.Top > work.Bottom - pos.Y ? ToolStripDropDownDirection.AboveRight : ToolStripDropDownDirection.BelowRight;
                        menu.Show(pos, direction);
                        try { SyraBex.Shared.Win32Native.SetForegroundWindow(menu.Handle); } catch { }
                    }
                    catch { }
                };
                _tray = tray;
                return true;
            }
            catch (Exception e)
            {
                ClientHost.Log("托盘图标创建失败: " + e.Message);
                _tray = null;
                return false;
            }
        }

        /// <summary>
        /// Tries the embedded icon resource at 16x16, then the executable's own icon, then the
        /// system application icon.
        /// </summary>
        private static Icon LoadTrayIcon()
        {
            try
            {
                using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("DrameTia.popup_logo.ico"))
                {
                    if (stream != null) return new Icon(stream, new Size(16, 16));
                }
            }
            catch { }
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Applies the stored maximized state before the first show and only then enables
        /// persisting, so this change is not written back.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                if (_startMaximized) WindowState = FormWindowState.Maximized;
            }
            catch { }
            _windowStateReady = true;
        }

        /// <summary>
        /// Logs where the window actually opened, then asks the host to open the startup content;
        /// failures are logged.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                var screen = Screen.FromHandle(Handle);
                ClientHost.Log(string.Format("开窗结果: 窗口Bounds={0} 客户区={1} 实际所在屏={2} 该屏工作区={3}",
                    Bounds, ClientSize, screen.DeviceName, screen.WorkingArea));
            }
            catch { }
            try { _host.OpenStartup(); }
            catch (Exception ex) { ClientHost.Log("启动打开工作台失败: " + ex); }
        }

        /// <summary>一轮批量关闭的会话上下文。</summary>
        private sealed class BatchCloseSession
        {
            /// <summary>当前正在弹关闭提示的本地页签。</summary>
            public ClientTab CurrentLocal;
            /// <summary>是否有页签被保留（保存失败/用户选择保留）。</summary>
            public bool AnyKept;
            /// <summary>
            /// Called once when the batch ends: OnCompleted when every tab was closed, OnCancelled
            /// when the user cancelled, a tab was kept or the pump failed.
            /// </summary>
            public Action OnCompleted;
            public Action OnCancelled;
            /// <summary>已收尾。</summary>
            public bool Done;
            /// <summary>待处理页签队列。</summary>
            public readonly Queue<ClientTab> Pending = new Queue<ClientTab>();
            /// <summary>已触发保存、等待结果的本地页签。</summary>
            public readonly Dictionary<ClientTab, SaveWatch> Saving = new Dictionary<ClientTab, SaveWatch>();
        }

        /// <summary>单个页签保存的超时计时器与超时弹窗。</summary>
        private sealed class SaveWatch
        {
            /// <summary>
            /// Fires after CloseSaveTimeoutMs; null once the watch is disposed.
            /// </summary>
            public System.Windows.Forms.Timer Timer;
            /// <summary>
            /// The timeout dialog currently shown for this tab, if any, so it can be closed when
            /// the save resolves.
            /// </summary>
            public Form Dialog;
        }
    }
}
