/*
 * Provides one background STA thread with a running message loop for all tests; it is created on
 * first use of the class. Run marshals a test body onto that thread through a hidden control and
 * rethrows any exception on the calling thread with its original stack. PumpUntil lets code
 * already on that thread wait while messages keep being processed.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace SyraBex.Tests
{
    /// 测试共用：像程序本身那样只有一个界面线程（STA，带消息循环）。建窗体/WebView2、走 UiInvoke 的测试体都在它上面跑。
    public static class UiThread
    {
        private static readonly Control Marshal = Start();

        private static Control Start()
        {
            Control c = null;
            var ready = new ManualResetEventSlim();
            // Reading Handle creates the control's window on this thread, which Invoke needs;
            // ready is set only after that, and then Application.Run keeps messages flowing.
            var t = new Thread(() => { c = new Control(); var h = c.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return c;
        }

        public static void Run(Action body)
        {
            ExceptionDispatchInfo error = null;
            // Invoke blocks until the body finishes on the UI thread; the exception is captured
            // instead of escaping so it does not reach the message loop.
            Marshal.Invoke(new Action(() => { try { body(); } catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); } }));
            error?.Throw();
        }

        /// 在界面线程上等待：抽消息直到条件成立（至多 15 秒）
        public static void PumpUntil(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(15);
            // Returns silently after 15 seconds even if done is still false, so callers must
            // assert the condition themselves afterwards.
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
        }
    }
}
