/*
 * Declares the user32 SetForegroundWindow call for bringing a window to the front.
 */
using System;
using System.Runtime.InteropServices;

namespace SyraBex.Shared
{
    /// <summary>共用的 Win32 调用。</summary>
    public static class Win32Native
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
