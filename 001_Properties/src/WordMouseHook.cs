/*
 * Watches left-button presses system-wide through a low-level mouse hook and can suppress them.
 * OnHook decodes each message and passes it to Handle. Handle detects double clicks itself from
 * timestamps and distance, raises the down, up and double-click events, and decides whether to
 * swallow. A swallowed press also swallows the next release, through the _swallowUp flag shared
 * between the two messages. Start and Stop install and remove the hook, and the delegate made in
 * the constructor lives as long as the object.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ImageShell
{
    /// <summary>
    /// 全局低级鼠标钩子（WH_MOUSE_LL，装在 UI 线程）：报告左键按下 / 抬起 / 双击的屏幕坐标。
    /// ShouldSwallowClick(x, y) 为 true 的按下连同其抬起不再传给窗口（点浮动栏不抢 Word 焦点）；
    /// SwallowDoubleClickUntil 之前识别出的双击，其第二次按下与抬起也吞掉（WPS 图形双击已由加载项接管）。
    /// </summary>
    public sealed class WordMouseHook
    {
        const int WH_MOUSE_LL = 14, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;

        [StructLayout(LayoutKind.Sequential)]
        struct MSLLHOOKSTRUCT { public Point pt; public int mouseData, flags, time; public IntPtr extraInfo; }

        delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string lpModuleName);

        readonly HookProc _proc;   // 钩子期间持有委托，防止被回收
        IntPtr _hook;
        bool _swallowUp, _hasLastDown;
        int _lastDownTime;
        Point _lastDown;

        public event Action<Point> LeftButtonDown;
        public event Action<Point> LeftButtonUp;
        public event Action<Point> LeftButtonDoubleClick;

        public Func<int, int, bool> ShouldSwallowClick { get; set; }
        public DateTime SwallowDoubleClickUntil { get; set; }

        public WordMouseHook() { _proc = OnHook; }

        public void Start()
        {
            // Thread id 0 together with the module handle installs a global hook; Start does
            // nothing while a hook is already in place.
            if (_hook == IntPtr.Zero) _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        }

        public void Stop()
        {
            if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        IntPtr OnHook(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                // Returning nonzero without calling CallNextHookEx keeps the message from the
                // target window and from later hooks.
                if (Handle((int)wParam, info.pt, info.time)) return (IntPtr)1;
            }
            // Negative codes and unswallowed messages are passed on unchanged.
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        // 返回 true 表示吞掉这条消息
        bool Handle(int msg, Point pt, int time)
        {
            if (msg == WM_LBUTTONDOWN)
            {
                var size = SystemInformation.DoubleClickSize;
                // time is the event's millisecond tick, and unchecked subtraction keeps the gap
                // right across wraparound. The double-click box is centred on the last press, so a
                // 4×4 size allows 2 px each way.
                bool dbl = _hasLastDown && unchecked(time - _lastDownTime) <= SystemInformation.DoubleClickTime
                    && Math.Abs(pt.X - _lastDown.X) <= size.Width / 2 && Math.Abs(pt.Y - _lastDown.Y) <= size.Height / 2;
                _hasLastDown = !dbl;   // 第三下不再与第二下凑成双击
                _lastDownTime = time;
                _lastDown = pt;
                bool swallow = false;
                // Handler exceptions are ignored so that one failing subscriber does not stop the
                // hook from answering.
                try { swallow = ShouldSwallowClick?.Invoke(pt.X, pt.Y) ?? false; } catch { }
                try { LeftButtonDown?.Invoke(pt); } catch { }
                if (dbl)
                {
                    try { LeftButtonDoubleClick?.Invoke(pt); } catch { }
                    // The second press of a double click is also swallowed while the current time
                    // is before SwallowDoubleClickUntil.
                    swallow |= DateTime.Now < SwallowDoubleClickUntil;
                }
                // This decision is remembered for the matching release; the release after an
                // unswallowed press is passed on.
                _swallowUp = swallow;
                return swallow;
            }
            if (msg == WM_LBUTTONUP)
            {
                try { LeftButtonUp?.Invoke(pt); } catch { }
                bool swallow = _swallowUp;
                _swallowUp = false;
                return swallow;
            }
            // Moves, right-button messages and any other messages are never swallowed.
            return false;
        }
    }
}
