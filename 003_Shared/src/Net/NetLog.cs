/*
 * Appends timestamped lines to net.log under the local application data folder and creates the
 * folder on every call. The lock serialises writers within this process, and any failure is
 * swallowed, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace SyraBex.Shared.Net
{
    /// <summary>网络日志：追加到 %LocalAppData%\SyraBex\logs\net.log，写失败静默忽略。</summary>
    public static class NetLog
    {
        private static readonly object _lock = new object();

        public static void Write(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "logs");
                Directory.CreateDirectory(dir);
                lock (_lock)
                    File.AppendAllText(Path.Combine(dir, "net.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
