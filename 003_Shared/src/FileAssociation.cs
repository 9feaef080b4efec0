/*
 * Registers per-user file associations and shell "New" menu entries under HKCU\Software\Classes,
 * all pointing at the executable in ExePath. Each extension gets a prog id key (prefix plus
 * extension) holding a label, an icon and an open command. The extension key names that prog id as
 * its default type and lists it in OpenWithProgids, and New menu extensions also get a ShellNew
 * command. Setters write or remove keys, notify the shell, then re-read the registry for the
 * result. Both status checks also require the stored command to contain the current ExePath, so
 * entries written for another exe read as off. HandleMaintenanceArgs applies everything at once
 * for install and uninstall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyraBex.Shared
{
    /// <summary>
    /// 文件关联与系统「新建」菜单（按用户写 HKCU\Software\Classes，无需管理员权限）。
    /// 写入目标为 ExePath：客户端里是自身；插件里经 UseClientAsTarget 改指已安装的客户端。
    /// 读写结果一律以注册表实况为准。
    /// </summary>
    public static class FileAssociation
    {
        /// <summary>
        /// Paths are relative to HKEY_CURRENT_USER: extension keys are Classes + "." + ext and prog
        /// id keys are Classes + prefix + ext.
        /// </summary>
        private const string Classes = @"Software\Classes\";
        private const string ProgIdPrefix = "SyraBex.";

        // 关联分组：id、显示名、扩展名…
        private static readonly string[][] GroupTable =
        {
            new[] { "pos", "SyraBex 文件（.pos / .posf / .posm / .poso）", "pos", "posf", "posm", "poso" },
            new[] { "mind", "思维导图（.mm / .km / .xmmap）", "mm", "km", "xmmap" },
            new[] { "visio", "Visio 绘图（.vsdx / .vsd）", "vsdx", "vsd" },
        };

        // 「新建」菜单：--shell-new 类型、扩展名、菜单显示名
        private static readonly string[][] NewMenuTable =
        {
            new[] { "mindmap", "posm", "SyraBex 思维导图" },
            new[] { "flow", "posf", "SyraBex 流程图" },
        };

        /// <summary>关联与新建菜单指向的 exe：客户端里是自身，Office / WPS 宿主里是已安装的客户端（可能为空）。</summary>
        public static string ExePath { get; private set; } = ResolveTarget();

        /// <summary>写入目标改指客户端 exe（重新探测）；找到且存在时返回 true。</summary>
        public static bool UseClientAsTarget()
        {
            // Resolves again because the initial ExePath was computed once at type initialization.
            // A failed lookup keeps the old ExePath. A path that resolves but doesn't exist still
            // becomes the target, yet the method returns false.
            string exe = ResolveTarget();
            if (!string.IsNullOrEmpty(exe)) ExePath = exe;
            return !string.IsNullOrEmpty(exe) && File.Exists(exe);
        }

        /// <summary>安装 / 卸载维护参数：--register 写入全部关联与新建菜单，--unregister 全部清除。已处理返回 true。</summary>
        public static bool HandleMaintenanceArgs(string[] args)
        {
            if (args == null || args.Length == 0) return false;
            // Flags match case-insensitively at any position in args.
            bool register = args.Any(a => string.Equals(a, "--register", StringComparison.OrdinalIgnoreCase));
            bool unregister = args.Any(a => string.Equals(a, "--unregister", StringComparison.OrdinalIgnoreCase));
            if (!register && !unregister) return false;
            // Both New menu extensions also belong to the first group, so the group loop below
            // rewrites the same prog id keys.
            SetNewMenuRegistered(register);
            foreach (var g in GroupTable) SetRegistered(g[0], register);
            // Disabling a group only clears values on the extension keys, so the prog id keys for
            // every grouped extension are deleted here; missing keys are ignored.
            if (unregister)
                foreach (var ext in GroupTable.SelectMany(g => g.Skip(2)))
                    try { Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgIdPrefix + ext, false); } catch { }
            Log("维护参数 " + (register ? "--register" : "--unregister") + " 完成，exe=" + ExePath);
            return true;
        }

        // ---- 文件关联（供 IFileAssociationHost 的实现调用） ----

        public static List<FileAssocGroup> Groups
        {
            // Exposes only the id and the label; the extension lists stay internal.
            get { return GroupTable.Select(g => new FileAssocGroup { Id = g[0], Label = g[1] }).ToList(); }
        }

        public static bool IsRegistered(string groupId)
        {
            var exts = ExtsOf(groupId);
            // An unknown id has no extensions and reads as off; a group is on only when every one
            // of its extensions passes.
            return exts.Length > 0 && exts.All(IsExtRegistered);
        }

        /// <summary>开 / 关一组关联；返回设置后的实况。</summary>
        public static bool SetRegistered(string groupId, bool enabled)
        {
            // Without a target exe, enabling writes nothing and just reports the current state;
            // disabling still proceeds because it needs no path.
            if (enabled && string.IsNullOrEmpty(ExePath)) { Log("文件关联：找不到客户端 exe，跳过 " + groupId); return IsRegistered(groupId); }
            try
            {
                // A registry error stops the loop at that extension. The notify and re-read below
                // still run, so the return value shows how far the writes got.
                foreach (var ext in ExtsOf(groupId))
                {
                    if (enabled)
                    {
                        WriteProgId(ext);
                        using (var k = Registry.CurrentUser.CreateSubKey(Classes + "." + ext))
                        {
                            // Replaces any existing default type, making this prog id the
                            // extension's default opener.
                            k.SetValue("", ProgIdPrefix + ext);
                            // The value is empty because only its name matters, and
                            // IsExtRegistered looks for that name.
                            using (var ow = k.CreateSubKey("OpenWithProgids")) ow.SetValue(ProgIdPrefix + ext, "");
                        }
                    }
                    else
                    {
                        using (var k = Registry.CurrentUser.OpenSubKey(Classes + "." + ext, true))
                        {
                            // With no extension key there is nothing to remove for it.
                            if (k == null) continue;
                            // Passing false ignores a value that is already gone.
                            using (var ow = k.OpenSubKey("OpenWithProgids", true)) ow?.DeleteValue(ProgIdPrefix + ext, false);
                            // 「新建」菜单还挂在该扩展名上时保留默认类型，否则新建项会消失
                            using (var sn = k.OpenSubKey("ShellNew"))
                                if (sn == null && ProgIdPrefix + ext == k.GetValue("") as string) k.DeleteValue("", false);
                        }
                    }
                }
            }
            catch (Exception ex) { Log("文件关联写入失败 " + groupId + " | " + ex.Message); }
            // Notifies the shell even after a failure, so whatever was written still takes effect.
            NotifyShell();
            // The result comes from the registry, not from enabled: enabling with a write error on
            // the second extension returns false.
            bool state = IsRegistered(groupId);
            Log("文件关联 " + groupId + " 目标=" + (enabled ? "开" : "关") + " 实况=" + (state ? "开" : "关"));
            return state;
        }

        // ---- 系统「新建」菜单 ----

        public static bool IsNewMenuRegistered()
        {
            // Every New menu extension needs a ShellNew Command that contains ExePath. With
            // ExePath null the search text is "\0", which a normal command never contains, so the
            // check fails.
            return NewMenuTable.All(n =>
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Classes + "." + n[1] + @"\ShellNew"))
                    return k != null && ((k.GetValue("Command") as string) ?? "").IndexOf(ExePath ?? "\0", StringComparison.OrdinalIgnoreCase) >= 0;
            });
        }

        /// <summary>开 / 关新建菜单：ShellNew 以 --shell-new 类型 "%1" 唤起客户端；返回设置后的实况。</summary>
        public static bool SetNewMenuRegistered(bool enabled)
        {
            // As with file associations: enabling without an exe only reports the current state.
            if (enabled && string.IsNullOrEmpty(ExePath)) { Log("新建菜单：找不到客户端 exe，跳过"); return IsNewMenuRegistered(); }
            try
            {
                foreach (var n in NewMenuTable)
                {
                    string ext = "." + n[1];
                    if (enabled)
                    {
                        WriteProgId(n[1]);
                        using (var k = Registry.CurrentUser.CreateSubKey(Classes + ext))
                        {
                            // Sets the default type only when none exists, so another association
                            // on the extension survives while the New entry is added.
                            if (string.IsNullOrEmpty(k.GetValue("") as string)) k.SetValue("", ProgIdPrefix + n[1]);
                            using (var sn = k.CreateSubKey("ShellNew"))
                            {
                                // For example "<exe>" --shell-new mindmap "%1", where the shell
                                // puts the path of the new file in place of %1.
                                sn.SetValue("Command", Quote(ExePath) + " --shell-new " + n[0] + " \"%1\"");
                                // NullFile tells the shell to create an empty file before the
                                // command runs.
                                sn.SetValue("NullFile", "");
                            }
                        }
                    }
                    else
                    {
                        // Only ShellNew is removed, leaving the extension's default type and prog
                        // id to the file association settings.
                        try { Registry.CurrentUser.DeleteSubKeyTree(Classes + ext + @"\ShellNew", false); } catch { }
                    }
                }
            }
            catch (Exception ex) { Log("新建菜单写入失败 | " + ex.Message); }
            NotifyShell();
            bool state = IsNewMenuRegistered();
            Log("新建菜单 目标=" + (enabled ? "开" : "关") + " 实况=" + (state ? "开" : "关"));
            return state;
        }

        /// <summary>关联 / 快捷方式日志：%LocalAppData%\SyraBex\logs\fileassoc.log。</summary>
        public static void Log(string message)
        {
            try
            {
                // Each line starts with a local timestamp to the millisecond; logging failures are
                // swallowed so they never disturb registry work.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "fileassoc.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        // ---- 内部 ----

        private static string[] ExtsOf(string groupId)
        {
            // Matches the id exactly and case-sensitively. In each row the first two entries are
            // id and label, and the rest are extensions.
            var g = GroupTable.FirstOrDefault(x => x[0] == groupId);
            return g == null ? new string[0] : g.Skip(2).ToArray();
        }

        private static bool IsExtRegistered(string ext)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Classes + "." + ext))
            using (var ow = k?.OpenSubKey("OpenWithProgids"))
            using (var cmd = Registry.CurrentUser.OpenSubKey(Classes + ProgIdPrefix + ext + @"\shell\open\command"))
            {
                // Three conditions: the extension's default type is this prog id, OpenWithProgids
                // lists it, and the prog id's open command contains ExePath (case-insensitive).
                return k != null && ProgIdPrefix + ext == k.GetValue("") as string
                    && ow != null && ow.GetValueNames().Contains(ProgIdPrefix + ext)
                    && ((cmd?.GetValue("") as string) ?? "").IndexOf(ExePath ?? "\0", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        // 类型键：显示名（新建菜单项优先用其菜单名）、图标、打开命令（"exe" "%1"，客户端按文件参数导入 / 打开）
        private static void WriteProgId(string ext)
        {
            // The New menu name wins: posm takes its mind-map menu label rather than the first
            // group's label, and other extensions take their group label. Callers pass only
            // extensions that appear in the tables, since First throws otherwise.
            string label = NewMenuTable.Where(n => n[1] == ext).Select(n => n[2]).FirstOrDefault()
                ?? GroupTable.First(g => g.Skip(2).Contains(ext))[1];
            using (var p = Registry.CurrentUser.CreateSubKey(Classes + ProgIdPrefix + ext))
            {
                p.SetValue("", label);
                // Uses icon index 0 of the target exe.
                using (var icon = p.CreateSubKey("DefaultIcon")) icon.SetValue("", Quote(ExePath) + ",0");
                // Quoting both the exe and %1 keeps paths that contain spaces intact.
                using (var cmd = p.CreateSubKey(@"shell\open\command")) cmd.SetValue("", Quote(ExePath) + " \"%1\"");
            }
        }

        /// <summary>
        /// A null path becomes a pair of empty quotes.
        /// </summary>
        private static string Quote(string s) => "\"" + (s ?? "") + "\"";

        private static string SelfExe()
        {
            try { return Application.ExecutablePath; }
            catch { return null; }
        }

        // 托管 exe 宿主即客户端（Office / WPS 加载时没有托管入口程序集）→ 自身；否则找已安装的客户端
        private static string ResolveTarget()
        {
            // A null entry assembly is treated as running inside a host process, so the installed
            // client is looked up instead; that result can be null or empty.
            return System.Reflection.Assembly.GetEntryAssembly() != null ? SelfExe() : ClientLauncher.ResolveExePath();
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        // 通知资源管理器关联已变（SHCNE_ASSOCCHANGED）；非 Windows 下忽略
        private static void NotifyShell()
        {
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
    }
}
