/*
 * Creates a desktop .lnk named after ShortcutName that launches the client executable, using the
 * WScript.Shell COM object through late-bound dynamic calls. Ensure runs the work on a separate
 * STA background thread and blocks until it ends, then returns a Result. The target comes from
 * ResolveTargetExe. Nothing is written if a same-named shortcut already exists on either the
 * common or the current-user desktop; otherwise the common desktop is tried first and the user
 * desktop second. TaskbarPin also uses WriteLnk and ResolveTargetExe.
 */
using System;
using System.IO;
using System.Threading;

namespace SyraBex.Shared
{
    /// <summary>
    /// 桌面快捷方式（共用）：自动建 SyraBexAddinClient.lnk，指向 SyraBexAddinClient.exe。
    /// 经 WScript.Shell COM 创建（dynamic 晚绑定，不装三方库）。
    /// 幂等：已存在同名即跳过，绝不改 / 删用户已有快捷方式。
    /// 先试公共桌面，失败再写当前用户桌面。
    /// </summary>
    public static class DesktopShortcut
    {
        public const string ShortcutName = "SyraBexAddinClient"; // 在线客户端唯一入口快捷方式名

        private const string ShortcutDesc = "SyraBex 在线客户端";

        /// <summary>
        /// Returns null when the special folder resolves to an empty string, and callers treat null
        /// as no location.
        /// </summary>
        private static string ShortcutPath(bool common)
        {
            var dir = Environment.GetFolderPath(common
                ? Environment.SpecialFolder.CommonDesktopDirectory
                : Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(dir)) return null;
            return Path.Combine(dir, ShortcutName + ".lnk");
        }

        public enum Result { Created, AlreadyExists, NoTarget, Failed }

        /// <summary>
        /// 启动时调用。已存在同名即跳过。
        /// 在独立的 STA 后台线程中执行并等待其结束。
        /// </summary>
        public static Result Ensure()
        {
            // This is the default returned if the worker thread never assigns a value.
            var result = Result.Failed;
            var t = new Thread(() => { result = EnsureCore(); });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Join makes Ensure synchronous, so the caller waits until the COM work on the STA
            // thread has finished and result is set.
            t.Join();
            return result;
        }

        private static Result EnsureCore()
        {
            // 统一指向 SyraBexAddinClient.exe
            var target = ResolveTargetExe();
            if (string.IsNullOrEmpty(target) || !File.Exists(target)) return Result.NoTarget;

            string comm = null, cur = null;
            try { comm = ShortcutPath(true); } catch { }
            try { cur = ShortcutPath(false); } catch { }
            // A same-named file on either desktop counts as present, so an existing shortcut is
            // never overwritten.
            if (Exists(comm) || Exists(cur)) return Result.AlreadyExists;

            // Short-circuit: the current-user desktop is only tried when writing to the common
            // desktop returns false.
            if (WriteLnk(comm, target, null, ShortcutDesc) || WriteLnk(cur, target, null, ShortcutDesc))
                return Result.Created;

            return Result.Failed;
        }

        private static bool Exists(string lnkPath)
        {
            try { return !string.IsNullOrEmpty(lnkPath) && File.Exists(lnkPath); }
            catch { return false; }
        }

        /// <summary>动态取 exe 全路径（与 FileAssociation 同源）。</summary>
        internal static string ResolveTargetExe()
        {
            // 客户端自己运行时：目标就是自身。
            try
            {
                // A case-insensitive file-name match means a running client targets its own path;
                // any other host falls back to FileAssociation.
                var self = System.Windows.Forms.Application.ExecutablePath;
                if (!string.IsNullOrEmpty(self)
                    && string.Equals(Path.GetFileName(self), "SyraBexAddinClient.exe", StringComparison.OrdinalIgnoreCase))
                    return self;
            }
            catch { }

            try
            {
                // Null when FileAssociation does not choose the client as target, and EnsureCore
                // maps that to NoTarget.
                return FileAssociation.UseClientAsTarget() ? FileAssociation.ExePath : null;
            }
            catch { return null; }
        }

        /// <summary>经 WScript.Shell COM 写 .lnk（dynamic 晚绑定，不装三方库）。</summary>
        internal static bool WriteLnk(string lnkPath, string exe, string args, string desc)
        {
            if (string.IsNullOrEmpty(lnkPath)) return false;
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return false;
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic sc = shell.CreateShortcut(lnkPath);
                sc.TargetPath = exe;
                // The working directory is the exe's folder, or empty when the path has no
                // directory part.
                sc.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
                if (!string.IsNullOrEmpty(args)) sc.Arguments = args;
                sc.Description = desc;
                sc.Save();
                // Success is judged by the file existing after Save, not by Save returning. Any
                // COM or IO exception yields false.
                return File.Exists(lnkPath);
            }
            catch
            {
                return false;
            }
        }
    }
}
