/*
 * Finds and starts the client executable. It prefers a path stored under RegPath in the current
 * user's registry and otherwise searches folders near the running assembly. RegisterSelf writes
 * the running executable's path there, RegisteredExePath reads it back, and ResolveExePath falls
 * back to ProbedExePath when that path is absent or stale. Open launches the result, or offers
 * Config.DownloadUrl when nothing is found. Registry and file errors are swallowed, so they only
 * yield null or skip the write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyraBex.Shared
{
    public static class ClientLauncher
    {
        private const string RegPath = @"Software\SyraBexAddin";
        private const string RegValue = "ClientPath";
        public const string ExeName = "SyraBexAddinClient.exe";

        private static RegistryKey OpenHkcu()
        {
            // The view depends on the OS rather than the process bitness, so both writer and
            // reader open the same view.
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
        }

        public static void RegisterSelf()
        {
            try
            {
                string exe = Application.ExecutablePath;
                // Writes nothing if the executable path is empty or the file no longer exists.
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
                using (var hk = OpenHkcu())
                using (var k = hk.CreateSubKey(RegPath))
                {
                    if (k != null) k.SetValue(RegValue, exe, RegistryValueKind.String);
                }
            }
            catch { }
        }

        private static string RegisteredExePath()
        {
            try
            {
                using (var hk = OpenHkcu())
                using (var k = hk.OpenSubKey(RegPath))
                {
                    // A non-string value counts as absent, and a stored path whose file has been
                    // deleted is ignored so that probing takes over.
                    string p = k == null ? null : k.GetValue(RegValue) as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }

        private static string ProbedExePath()
        {
            try
            {
                string start = AppDomain.CurrentDomain.BaseDirectory;
                // Search order is the base folder, its "client" subfolder, then a sibling "client"
                // folder. For example, base "C:\App\bin\" gives "C:\App\bin", "C:\App\bin\client"
                // and "C:\App\client". TrimEnd makes GetDirectoryName return the parent instead of
                // the same folder.
                foreach (string dir in new[] { start, Path.Combine(start, "client"), Path.Combine(Path.GetDirectoryName(start.TrimEnd('\\')) ?? start, "client") })
                {
                    // A separate try lets one bad path fail without stopping the remaining
                    // candidates.
                    try { string exe = Path.Combine(dir, ExeName); if (File.Exists(exe)) return exe; }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        public static string ResolveExePath() { return RegisteredExePath() ?? ProbedExePath(); }

        /// <summary>启动在线客户端。返回 true 表示客户端已启动，调用方应跳过浏览器跳转。
        /// 启动失败或未检测到客户端时返回 false；未检测到时提供下载选项。</summary>
        public static bool Open()
        {
            string exe = ResolveExePath();
            if (!string.IsNullOrEmpty(exe))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("启动客户端失败：" + ex.Message, "打开在线客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning false here, as when no client is found, lets the caller fall back
                    // to its own handling.
                    return false;
                }
            }
            var r = MessageBox.Show("未检测到 SyraBex 在线客户端，是否前往下载页安装？", "打开在线客户端", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
            {
                // Failure to open the download page is ignored, and Open returns false whichever
                // button was chosen.
                try { Process.Start(new ProcessStartInfo(Config.DownloadUrl) { UseShellExecute = true }); } catch { }
            }
            return false;
        }
    }
}
