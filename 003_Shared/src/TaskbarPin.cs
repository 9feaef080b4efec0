/*
 * Pins the client to the taskbar by having the shell run the taskbarpin verb on a shortcut. If
 * that fails, it writes the shortcut straight into User Pinned\TaskBar under roaming AppData.
 * Ensure runs EnsureCore on an STA background thread and blocks until it finishes. Every outcome
 * is reported through FileAssociation.Log rather than returned. EnsureCore stops early when no exe
 * resolves, the pinned folder is unknown, or a same-named pinned shortcut exists. Otherwise it
 * finds or creates a source shortcut, invokes the verb, and polls for the pinned file. It writes
 * the fallback only when that chain fails.
 */
using System;
using System.IO;
using System.Threading;

namespace SyraBex.Shared
{
    /// <summary>
    /// 任务栏固定（共用）：把 SyraBexAddinClient 固定到任务栏。
    /// 用 COM 动词法：对快捷方式 lnk（SyraBexAddinClient.lnk，指 exe）调 taskbarpin 动词。
    ///   (Shell.Application).NameSpace(dir).ParseName(name).InvokeVerb("taskbarpin")。
    /// 安全语义：
    ///   ① 已存在 User Pinned\TaskBar\SyraBexAddinClient.lnk → 跳过，绝不重复。
    ///   ② 找源快捷方式（桌面/开始菜单/公共），没有就在桌面建一个（经 DesktopShortcut.WriteLnk），再 InvokeVerb("taskbarpin")。
    ///   ③ 兜底（动词未生效才）：直接在 User Pinned\TaskBar 写一份快捷方式。
    ///   在独立 STA 后台线程中执行（COM InvokeVerb 须 STA）。
    /// </summary>
    internal static class TaskbarPin
    {
        private const string VerbName = "taskbarpin";      // 固定到任务栏动词
        private const int WaitPinnedMs = 4000;             // 等待固定快捷方式落地的最长时间
        private const int PollMs = 250;

        public static void Ensure()
        {
            // Join blocks the caller until pinning finishes, including up to about four seconds of
            // polling.
            var t = new Thread(EnsureCore) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);        // COM InvokeVerb 须 STA
            t.Start();
            t.Join();
        }

        private static void EnsureCore()
        {
            try
            {
                var exe = DesktopShortcut.ResolveTargetExe();
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                { FileAssociation.Log("任务栏固定：找不到客户端 exe，跳过"); return; }

                var pinnedDir = PinnedDir();
                if (string.IsNullOrEmpty(pinnedDir))
                { FileAssociation.Log("任务栏固定：取不到 User Pinned 目录，跳过"); return; }

                // The pinned file is expected under the same name as the source shortcut. Both the
                // skip check and WaitPinned depend on that name.
                var pinnedLnk = Path.Combine(pinnedDir, DesktopShortcut.ShortcutName + ".lnk");
                if (Exists(pinnedLnk))
                { FileAssociation.Log("任务栏固定：已在任务栏，跳过"); return; }

                // 找源快捷方式（桌面/开始菜单/公共），找不到就地建一个，再 InvokeVerb("taskbarpin")。
                var srcLnk = FindSourceLnk(exe);
                // All three steps must succeed in order. InvokeVerb returning true only means the
                // call did not throw, so the pinned file appearing is what confirms the pin.
                if (srcLnk != null && InvokeVerb(srcLnk, VerbName) && WaitPinned(pinnedLnk))
                { FileAssociation.Log($"任务栏固定：动词法成功（{srcLnk}）"); return; }

                // 兜底（动词未生效才做）：直接在 User Pinned\TaskBar 写一份快捷方式。
                try { Directory.CreateDirectory(pinnedDir); } catch { }
                // Errors from creating the directory are ignored. If the folder is still missing,
                // WriteLnk returns false and the failure branch logs it.
                if (DesktopShortcut.WriteLnk(pinnedLnk, exe, null, "SyraBex 在线客户端")
                    && Exists(pinnedLnk))
                    FileAssociation.Log($"任务栏固定：动词法未生效，已写入 {pinnedLnk}（需重启资源管理器或注销后生效）");
                else
                    FileAssociation.Log("任务栏固定：动词法与兜底都失败，已忽略");
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and swallowed, so Ensure never reports an
                // error to its caller.
                FileAssociation.Log($"任务栏固定失败（忽略）: {ex.Message}");
            }
        }

        private static string PinnedDir()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(appData)) return null;
            // Resolves to AppData\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar,
            // the folder EnsureCore checks and writes.
            return Path.Combine(appData, "Microsoft", "Internet Explorer",
                                "Quick Launch", "User Pinned", "TaskBar");
        }

        /// <summary>找到描述 exe 的源快捷方式 lnk（桌面/开始菜单/公共）；没有就在桌面建一个（=没快捷方式就建一个）。</summary>
        private static string FindSourceLnk(string exe)
        {
            var name = DesktopShortcut.ShortcutName + ".lnk";
            // Search order is user desktop, common desktop, user Start menu Programs, then common
            // Programs. The first existing file wins, and null entries are skipped.
            string[] cands =
            {
                Combine(Environment.SpecialFolder.DesktopDirectory, name),
                Combine(Environment.SpecialFolder.CommonDesktopDirectory, name),
                Combine(Environment.SpecialFolder.Programs, name),
                Combine(Environment.SpecialFolder.CommonPrograms, name),
            };
            foreach (var c in cands)
                try { if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c; } catch { }

            // When no candidate exists, a new shortcut is made on the user desktop. It stays there
            // even if pinning later fails.
            var desk = Combine(Environment.SpecialFolder.DesktopDirectory, name);
            if (string.IsNullOrEmpty(desk)) return null;
            if (!DesktopShortcut.WriteLnk(desk, exe, null, "SyraBex 在线客户端")) return null;
            return desk;
        }

        private static string Combine(Environment.SpecialFolder folder, string name)
        {
            try
            {
                var dir = Environment.GetFolderPath(folder);
                return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, name);
            }
            catch { return null; }
        }

        /// <summary>经 Shell COM FolderItem.InvokeVerb 触发指定动词。</summary>
        private static bool InvokeVerb(string lnkPath, string verb)
        {
            try
            {
                var dir = Path.GetDirectoryName(lnkPath);
                var file = Path.GetFileName(lnkPath);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file)) return false;
                var shellT = Type.GetTypeFromProgID("Shell.Application");
                if (shellT == null) return false;
                dynamic shell = Activator.CreateInstance(shellT);
                // NameSpace and ParseName can return null for an unknown folder or item, so each
                // is checked before the verb call.
                dynamic folder = shell.NameSpace(dir);
                if (folder == null) return false;
                dynamic item = folder.ParseName(file);
                if (item == null) return false;
                // InvokeVerb reports no outcome, so true here means only that no exception
                // occurred.
                item.InvokeVerb(verb);
                return true;
            }
            catch (Exception ex)
            {
                FileAssociation.Log($"任务栏固定：动词调用异常（{verb}）{ex.Message}");
                return false;
            }
        }

        /// <summary>轮询固定快捷方式是否出现，最多等 WaitPinnedMs；出现即视为固定成功。</summary>
        private static bool WaitPinned(string pinnedLnk)
        {
            // With 4000 and 250, the loop checks at 0, 250 and so on through 3750 ms, 16 checks
            // with a sleep after each.
            for (int e = 0; e < WaitPinnedMs; e += PollMs)
            {
                if (Exists(pinnedLnk)) return true;
                Thread.Sleep(PollMs);
            }
            // One last check after the final sleep, at about 4000 ms, before reporting failure.
            return Exists(pinnedLnk);
        }

        private static bool Exists(string path)
        {
            try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
            catch { return false; }
        }
    }
}
