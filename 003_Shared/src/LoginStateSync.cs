/*
 * Keeps the login state of several running instances in step through a shared stamp file in the
 * data directory. After a local login change, MarkLocalChange writes "pid:ticks" into the stamp.
 * In every instance that called Start, a watcher reacts to writes, creations and renames of that
 * file, ignores stamps that carry its own process id, and re-arms a one-shot timer. When the timer
 * fires, ApplyRemote rereads the cached name, avatar URL and user id on the UI thread and
 * refreshes the state that depends on them. The _applying flag stops that replay from writing a
 * new stamp, so instances do not echo changes back and forth.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraBex.Shared
{
    /// <summary>
    /// 多实例（各 Office 宿主 / 客户端）之间同步登录态。
    /// 本实例改了登录名 → MarkLocalChange 写共享戳文件（进程号 + 时刻）；
    /// 其它实例的 FileSystemWatcher 看到戳变了（且不是自己写的）→ 稍等缓存文件写完，
    /// 重读登录名 / 头像地址 / uid 缓存并刷新界面。
    /// </summary>
    public static class LoginStateSync
    {
        private const string StampName = "login_state.stamp";
        private static readonly int _pid = Process.GetCurrentProcess().Id;
        private static FileSystemWatcher _watcher;
        private static Timer _debounce;
        private static volatile bool _applying;

        private static string Dir => WebViewHostBase.DataDirectory;

        public static void Start()
        {
            // Once a first call has finished, later calls do nothing.
            if (_watcher != null) return;
            // The timer starts disarmed, with both due time and period infinite; only onChange
            // arms it.
            _debounce = new Timer(_ => ApplyRemote(), null, Timeout.Infinite, Timeout.Infinite);
            var w = new FileSystemWatcher(Dir, StampName) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
            // Each event resets the due time to 300 ms, so a burst of events collapses into one
            // ApplyRemote. It runs 300 ms after the last event, which gives the writing process
            // time to finish its cache files.
            FileSystemEventHandler onChange = (s, e) => { if (!IsOwnStamp()) _debounce.Change(300, Timeout.Infinite); };
            w.Changed += onChange;
            w.Created += onChange;
            w.Renamed += (s, e) => onChange(s, e);
            w.EnableRaisingEvents = true;
            _watcher = w;
        }

        /// <summary>本实例的登录缓存刚写过：通知其它实例。重放远端变更时不再回写，避免来回触发。</summary>
        public static void MarkLocalChange()
        {
            if (_applying) return;
            try { File.WriteAllText(Path.Combine(Dir, StampName), _pid + ":" + DateTime.UtcNow.Ticks, Encoding.UTF8); } catch { }
        }

        private static bool IsOwnStamp()
        {
            // A read failure, such as the file being locked by the writer, counts as a foreign
            // stamp, so the change is still applied.
            try { return Read(StampName).StartsWith(_pid + ":", StringComparison.Ordinal); }
            catch { return false; }
        }

        private static string Read(string name)
        {
            string f = Path.Combine(Dir, name);
            return File.Exists(f) ? File.ReadAllText(f, Encoding.UTF8).Trim() : "";
        }

        // 缓存文件名与 WebViewHostBase 的登录缓存一致
        private static void ApplyRemote()
        {
            var host = WebViewHost.Current as WebViewHostBase;
            if (host == null) return;
            host.InvokeOnUiThread(() =>
            {
                _applying = true;
                try
                {
                    string name = Read("loginname.txt");
                    // An unchanged name skips every other refresh. A missing cache file reads as
                    // empty, so a logout in another instance arrives as an empty name.
                    if (name == (host.LoginUserName ?? "")) return;
                    host.LoginUserName = name;
                    host.LoginAvatarUrl = Read("avatarurl.txt");
                    WebViewHostBase.CurrentUserId = Read("userid.txt");
                    try { TemplateApi.ClearAuthCache(); } catch { }
                    try { AnalyticsTracker.RefreshMemberState(); } catch { }
                    host.RefreshLoginButton();
                }
                catch { }
                finally { _applying = false; }
            });
        }
    }
}
