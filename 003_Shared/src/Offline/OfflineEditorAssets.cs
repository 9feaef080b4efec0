/*
 * Locates the offline editor resources and reports how ready they are. Detect inspects the
 * directory: an extracted v5_editor folder means Ready, offline.zip alone means NotBound, and
 * anything else or an I/O error means NotInstalled. EnsurePrepared extracts the package into the
 * same directory when needed, and OfflineLog records what happened. Whether offline editing is
 * offered at all is decided once per process by the lazy Enabled value.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SyraBex.Shared.Offline {
    // 离线编辑能力。
    public enum OfflineCapability
    {
        Ready,
        // 已有官网客户端的资源包，尚未解包。
        NotBound,
        NotInstalled,
    }

    // 离线编辑器资源：官网客户端的编辑器网页（v5_editor/source/<编辑器>/index.html 等），
    // 经虚拟主机 syrabex-offline.local 映射给 WebView2。
    // 目录取 appSettings OfflineAssetsDir，缺省 %LOCALAPPDATA%\SyraBex\offline；
    // 目录里只有资源包 offline.zip（约 236MB）时为待绑定，首次准备时解包到同一目录。
    public static class OfflineEditorAssets
    {
        private static string _dir;
        // 入口（功能区按钮、菜单、打开路由）按进程里首次判定的结果显示，装好资源后需重启宿主。
        private static readonly Lazy<bool> Enabled = new Lazy<bool>(() => Detect() != OfflineCapability.NotInstalled);

        /// <summary>
        /// The setter overrides the directory. While _dir is null, the configured OfflineAssetsDir
        /// is read on every access.
        /// </summary>
        internal static string Dir
        {
            get { return _dir ?? Config.OfflineAssetsDir; }
            set { _dir = value; }
        }

        private static string Package => Path.Combine(Dir, "offline.zip");

        public static OfflineCapability Detect()
        {
            try {
                if (Directory.Exists(Path.Combine(Dir, "v5_editor"))) return OfflineCapability.Ready;
                if (File.Exists(Package)) return OfflineCapability.NotBound;
            } catch {
            }
            return OfflineCapability.NotInstalled;
        }

        // 补齐资源：待绑定时解包；未安装时抛出。progress 收进度文案。
        public static void EnsurePrepared(Action<string> progress)
        {
            var cap = Detect();
            // Failures reach the caller as exceptions: a missing install throws here, and
            // extraction errors propagate unchanged.
            if (cap == OfflineCapability.NotInstalled)
                throw new DirectoryNotFoundException("未找到离线编辑资源：" + Dir);
            if (cap == OfflineCapability.NotBound) {
                progress?.Invoke("正在解包离线资源…");
                // The zip stays in place after extraction. If the archive contains v5_editor,
                // later Detect calls return Ready and extraction is not repeated.
                ZipFile.ExtractToDirectory(Package, Dir);
                OfflineLog.Write("离线资源已解包到 " + Dir);
            }
            progress?.Invoke("离线资源已就绪");
        }

        // 资源所属客户端的版本（目录里的 version.txt），没有时为 null。
        public static string InstalledClientVersion()
        {
            try {
                var f = Path.Combine(Dir, "version.txt");
                return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
            } catch {
                return null;
            }
        }

        public static bool IsOfflineEditingEnabled()
        {
            return Enabled.Value;
        }

        public static bool IsLocalEditorAvailable()
        {
            // Combines the once-per-process flag with a fresh check. If the resources are removed
            // after start-up, this returns false while IsOfflineEditingEnabled stays true.
            return IsOfflineEditingEnabled() && Detect() != OfflineCapability.NotInstalled;
        }
    }

    // 离线编辑日志：%LOCALAPPDATA%\SyraBex\offline.log
    public static class OfflineLog
    {
        /// <summary>
        /// The log path is computed once, when the class is first used.
        /// </summary>
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "offline.log");

        public static void Write(string msg)
        {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            } catch {
            }
        }
    }
}
