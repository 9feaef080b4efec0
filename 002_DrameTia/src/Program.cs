/*
 * Starts the WinForms client and makes sure one instance handles open requests. Main bypasses
 * maintenance arguments first, starts analytics, and parses file, shell-new and quick-new
 * requests. If another instance holds the mutex, it forwards those requests over a named pipe.
 * Otherwise it becomes the main instance: it wires ClientHost and MainForm together, starts the
 * pipe listener, and defers its own requests to the form's Shown event. Each pipe connection
 * carries one UTF-8 string: a file path, a "shellnew:" or "quicknew:" request, or an empty string
 * meaning activate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SyraBex.Shared;

namespace SyraBex.AddinClient
{
    /// AddinClient —— 纯 .NET WinForms 主机。
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // 安装/卸载等维护参数须在抢锁/弹 UI 之前旁路
            if (FileAssociation.HandleMaintenanceArgs(args)) return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 埋点:client 实例初始化 + 启动事件 + PV
            AnalyticsTracker.Init("client", ClientVersion(), true);
            AnalyticsTracker.TrackStartup();
            AnalyticsTracker.TrackPageView();
            ClientLauncher.RegisterSelf();
            TaskbarJumpList.Install();

            // 多实例：--import-file <path> 或本地文件路径
            var files = ParseOpenFiles(args);
            // --shell-new <type> [path]:新建文档
            string shellNewType = ParseShellNew(args, out string shellNewPath);
            // --quick-new <type>:新建文档
            string quickType = ParseQuickNew(args);

            // TryAcquire is also where this process takes ownership of the mutex, so it must run
            // before any hand-off or window creation.
            if (!SingleInstance.TryAcquire())
            {
                // 已有一个实例运行：无文件/新建请求时只唤起已有实例
                if (files.Count == 0 && shellNewType == null && quickType == null)
                {
                    SingleInstance.Handoff(null);
                    return;
                }
                bool handed = false;
                foreach (var f in files) handed |= SingleInstance.Handoff(f);
                // Encodes the request as one string, e.g. "shellnew:flow|D:\a.drm", or just
                // "shellnew:flow" when no path was given.
                if (shellNewType != null) handed |= SingleInstance.Handoff("shellnew:" + shellNewType + (string.IsNullOrEmpty(shellNewPath) ? "" : "|" + shellNewPath));
                if (quickType != null) handed |= SingleInstance.Handoff("quicknew:" + quickType);
                // Exits if any single hand-off succeeded; if every one failed, this process keeps
                // starting even though it does not own the mutex.
                if (handed) return;
                // 转交失败则继续启动本实例
            }

            // The static slots WebViewHost.Current and WebViewDialog.Host point at the host before
            // MainForm is built, and host.Shell is filled in after construction.
            var host = new ClientHost();
            WebViewHost.Current = host;
            WebViewDialog.Host = host;
            var shell = new MainForm(host);
            host.Shell = shell;
            // 无感更新：上次启动已下载好的安装包先装；再在后台检查并下载新版本（失败不影响启动）
            AutoUpdate.TriggerInstall();
            _ = AutoUpdate.CheckAndDownloadAsync(host.GetCurrentVersionString());

            // The callback runs on the pipe listener's background thread, so all work is
            // marshalled to the UI thread first.
            SingleInstance.StartServer(file =>
            {
                host.InvokeOnUiThread(() =>
                {
                    // 新实例转交:可能带文件/shellnew:/quicknew:,空串仅唤起
                    if (string.IsNullOrEmpty(file)) { host.ActivateHostWindow(); return; }
                    if (file.StartsWith("shellnew:", StringComparison.Ordinal))
                    {
                        var rest = file.Substring("shellnew:".Length);
                        // Splits at the first '|': "mindmap|D:\a.txt" gives typeCode "mindmap" and
                        // path "D:\a.txt", while "flow" alone gives a null path.
                        int bar = rest.IndexOf('|');
                        var typeCode = bar < 0 ? rest : rest.Substring(0, bar);
                        var path = bar < 0 ? null : rest.Substring(bar + 1);
                        shell.OpenShellNew(typeCode, path);
                        return;
                    }
                    if (file.StartsWith("quicknew:", StringComparison.Ordinal))
                    {
                        shell.QuickNew(file.Substring("quicknew:".Length));
                        return;
                    }
                    shell.OpenImportFile(file);
                });
            });

            if (files.Count > 0)
            {
                // BeginInvoke queues the imports until after the Shown handlers return, so the
                // window is on screen when they start.
                shell.Shown += (s, e) => shell.BeginInvoke((Action)(() =>
                {
                    foreach (var f in files) shell.OpenImportFile(f);
                }));
            }

            if (!string.IsNullOrEmpty(shellNewType))
            {
                string t = shellNewType, p = shellNewPath;
                // Unlike the file and quick-new requests, this runs synchronously inside the Shown
                // handler.
                shell.Shown += (s, e) => shell.OpenShellNew(t, p);
            }

            if (!string.IsNullOrEmpty(quickType))
            {
                string c = quickType;
                shell.Shown += (s, e) => shell.BeginInvoke((Action)(() => shell.QuickNew(c)));
            }

            // 未登录:延迟显示主窗口,先开启动页
            if (string.IsNullOrEmpty(host.LoginUserName))
            {
                shell.DelayRevealUntilLogin();
                host.OpenStartup();
            }

            Application.Run(shell);
            // 客户端实例退出埋点
            try { AnalyticsTracker.TrackShutdown(); } catch { }
        }

        /// client 实例的客户端版本:取程序集版本,异常回兜底 1.0.0.0
        static string ClientVersion()
        {
            try
            {
                var v = typeof(Program).Assembly.GetName().Version;
                return v == null ? "1.0.0.0" : v.ToString();
            }
            catch { return "1.0.0.0"; }
        }

        /// <summary>
        /// Collects --import-file values and bare arguments that do not start with '-' or '/'. A
        /// trailing --import-file with no value is dropped, and a[0] is safe because empty
        /// arguments were skipped.
        /// </summary>
        static List<string> ParseOpenFiles(string[] args)
        {
            var list = new List<string>();
            if (args == null) return list;
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (string.IsNullOrEmpty(a)) continue;
                if (string.Equals(a, "--import-file", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) list.Add(args[++i]);
                    continue;
                }
                // --shell-new 已在 Main 显式解析,跳过其参数避免误当文件
                if (string.Equals(a, "--shell-new", StringComparison.OrdinalIgnoreCase))
                {
                    i += 2;
                    if (i < args.Length && args[i].Length > 0 && args[i][0] != '-') i++;
                    continue;
                }
                if (string.Equals(a, "--quick-new", StringComparison.OrdinalIgnoreCase)) { i++; continue; } // 已由 ParseQuickNew 处理, 这里跳过
                if (a[0] != '-' && a[0] != '/') list.Add(a); // 本地文件路径
            }
            return list;
        }

        /// <summary>
        /// Only the first --shell-new counts. The loop stops one short of the end so a type always
        /// follows, and the case-sensitive type check rejects anything but "mindmap" or "flow"
        /// without setting a path. The following argument is taken as the path whatever it looks
        /// like.
        /// </summary>
        static string ParseShellNew(string[] args, out string shellNewPath)
        {
            shellNewPath = null;
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--shell-new", StringComparison.OrdinalIgnoreCase))
                {
                    var t = args[i + 1];
                    if (t != "mindmap" && t != "flow")
                        return null; // 非法 type 忽略
                    if (i + 2 < args.Length) shellNewPath = args[i + 2];
                    return t;
                }
            }
            return null;
        }

        // --quick-new <type> 解析器,空 type 返 null
        static string ParseQuickNew(string[] args)
        {
            // Only the first --quick-new counts, and any non-empty type is passed on unchecked.
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--quick-new", StringComparison.OrdinalIgnoreCase))
                {
                    var t = args[i + 1];
                    if (!string.IsNullOrEmpty(t)) return t;
                    return null;
                }
            }
            return null;
        }
    }

    /// 单实例封装（命名互斥体 + 命名管道）
    static class SingleInstance
    {
        /// <summary>
        /// The "Local\" prefix limits the mutex to the current session, so instances in other
        /// sessions do not see each other.
        /// </summary>
        const string MutexName = "Local\\DrameTia.Single";
        const string PipeName = "DrameTia.FileOpen";
        const int ASFW_ANY = -1;
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced for the life of the process.
        /// </summary>
        static Mutex _mutex;
        static Action<string> _onFile;
        static bool _serverStarted;

        // 释放前台控制权给被唤醒的实例
        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// true = 本进程是首个实例，继续运行；false = 已存在实例。
        internal static bool TryAcquire()
        {
            // created is true only when this call made the mutex; if construction throws, the
            // process treats itself as first so the client still starts.
            try { bool created; _mutex = new Mutex(true, MutexName, out created); return created; }
            catch { return true; }
        }

        /// 向已存在实例转交文件路径（单行），最多尝试 3 次；失败返回 false。
        internal static bool Handoff(string filePath)
        {
            // ASFW_ANY lets the receiving instance bring its window to the foreground when it
            // processes the request.
            try { AllowSetForegroundWindow(ASFW_ANY); } catch { }
            var data = filePath ?? "";
            // Each attempt waits up to 1 s to connect and then 200 ms after a failure, so three
            // failures take roughly 3.6 s.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                    {
                        client.Connect(1000);
                        var bytes = Encoding.UTF8.GetBytes(data);
                        // No length prefix or delimiter is written; the server reads until this
                        // client disposes the pipe, so closing the connection ends the message.
                        client.Write(bytes, 0, bytes.Length);
                        client.Flush();
                        return true;
                    }
                }
                catch { Thread.Sleep(200); }
            }
            return false;
        }

        /// <summary>
        /// A later call replaces the callback, but only the first starts the listener thread.
        /// </summary>
        internal static void StartServer(Action<string> onFile)
        {
            _onFile = onFile;
            if (_serverStarted) return;
            _serverStarted = true;
            // A background thread, so it does not keep the process alive after Application.Run
            // returns.
            var t = new Thread(ListenLoop) { IsBackground = true, Name = PipeName };
            t.Start();
        }

        static void ListenLoop()
        {
            while (true)
            {
                try
                {
                    // One server instance at a time, recreated after each message; Handoff retries
                    // because a client can arrive while no server is listening.
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None))
                    {
                        server.WaitForConnection();
                        string text;
                        using (var ms = new MemoryStream())
                        {
                            var buf = new byte[4096];
                            int n;
                            while ((n = server.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                            text = Encoding.UTF8.GetString(ms.ToArray());
                        }
                        // The callback runs on this thread; the next connection is only accepted
                        // after it returns, and any error waits 300 ms before a new pipe is
                        // created.
                        _onFile?.Invoke(text);
                    }
                }
                catch { Thread.Sleep(300); }
            }
        }
    }
}
