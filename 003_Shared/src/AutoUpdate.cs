/*
 * Fetches a newer installer in the background, records it in a pending-update JSON file and later
 * launches it. CheckAndDownloadAsync and the about dialog's downloadNow both save setup.exe under
 * DataDirectory/updates/<version> through DownloadWithProgressAsync, then write the record with
 * AtomicWritePending. GetPendingIfReady reads the record back and confirms that the file exists
 * and is newer than the running version. TriggerInstall calls it before starting the installer,
 * and removes the package and record after a zero exit code. Most failures come back as false or
 * null rather than as exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace SyraBex.Shared
{
    /// <summary>
    /// 自动更新（无感后台下载 + 下次启动检测安装）：
    ///   1) 后台下载 setup.exe 到 %LocalAppData%\shared-syraBex\updates\{ver}\setup.exe；
    ///   2) 写 %LocalAppData%\shared-syraBex\pending_update.json；
    ///   3) 任一步失败 / 取消不影响其他功能。
    /// 下次启动 GetPendingIfReady()，存在则 TriggerInstall()，
    /// 安装参数：/CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /SP-。
    /// </summary>
    public static class AutoUpdate
    {
        private const string UpdatesSubDir = "updates";
        /// <summary>
        /// The record lives directly in DataDirectory, not under the updates folder.
        /// </summary>
        private const string PendingFile = "pending_update.json";

        /// <summary>
        /// Host 启动期间调用（一次）。本地无可用 pending 时才发起 HTTPS GET；
        /// 强更 / 无感更新已关闭均跳过。
        /// </summary>
        public static async Task<bool> CheckAndDownloadAsync(string currentVersion)
        {
            // Any exception, whether from the network, disk or version parsing, is reported as
            // false.
            try
            {
                // 无感更新开关：false 时完全静默，不联网下载
                if (!WebViewHostBase.ReadAutoUpdateEnabled()) return false;
                // 本地已有 pending 且安装包存在则无需联网
                var existing = GetPendingIfReady();
                // An existing ready package counts as success without contacting the server, even
                // if a newer release has since appeared.
                if (existing != null)
                {
                    return true;
                }

                var latest = await AboutDialog.FetchLatestVersionAsync();
                if (latest == null) return false;
                // Continues only when the server version is strictly newer; equal or older
                // versions download nothing.
                if (AboutDialog.CompareVersion(
                        AboutDialog.NormalizeVersion(latest.Version),
                        AboutDialog.NormalizeVersion(currentVersion)) <= 0)
                    return false;

                // 强更新由服务端声明，不走无感下载
                if (latest.ForceUpdate) return false;
                if (string.IsNullOrEmpty(latest.DownloadUrl)) return false;

                var versionDir = Path.Combine(UpdatesDir, latest.Version);
                var setupPath = Path.Combine(versionDir, "setup.exe");

                // setupPath's directory is versionDir, so this creates the per-version folder.
                Directory.CreateDirectory(Path.GetDirectoryName(setupPath));

                // No progress callback is passed, but the temp-file write and retries still apply.
                if (!await DownloadFileAsync(latest.DownloadUrl, setupPath)) return false;

                AtomicWritePending(Serialize(new PendingUpdateInfo
                {
                    Version = latest.Version,
                    SetupPath = setupPath,
                    DownloadedAt = DateTime.UtcNow.ToString("o")
                }));

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>存在 pending_update.json、对应 setup.exe 存在且版本高于当前版本则返回；否则返回 null（=无更新或已卸载/已更新）。</summary>
        public static PendingUpdateInfo GetPendingIfReady()
        {
            // Every early return gives null, so a missing, unreadable or pathless record, a
            // missing file and an already installed version all look like "no update".
            var pending = ReadPending();
            if (pending == null) return null;
            if (string.IsNullOrEmpty(pending.SetupPath)) return null;
            if (!File.Exists(pending.SetupPath)) return null;
            // With no current host the version check is skipped and any existing package counts as
            // ready. Otherwise a pending version that does not compare above the running one is
            // rejected, which retires the record once that version is installed.
            var current = WebViewHost.Current?.GetCurrentVersionString();
            if (!string.IsNullOrEmpty(current) &&
                AboutDialog.CompareVersion(
                    AboutDialog.NormalizeVersion(pending.Version),
                    AboutDialog.NormalizeVersion(current)) <= 0)
                return null;
            return pending;
        }

        /// <summary>
        /// 启动安装包。/CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /SP- UseShellExecute。
        /// 自动更新已关闭或无 pending 时直接返回 false。
        /// </summary>
        public static bool TriggerInstall()
        {
            try
            {
                // If the setting cannot be read, the error is ignored and the install goes ahead.
                if (!WebViewHostBase.ReadAutoUpdateEnabled()) return false;
            }
            catch { }
            var info = GetPendingIfReady();
            if (info == null) return false;
            try
            {
                const string args = "/CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /SP-";
                var psi = new ProcessStartInfo
                {
                    FileName = info.SetupPath,
                    Arguments = args,
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                var proc = Process.Start(psi);
                // Shell execution can return null when no new process is started; that is reported
                // as failure.
                if (proc == null) return false;
                // 成功结束后清理 setup.exe 与 pending（安装器若失败则保留，以便提醒用户/下次重试）
                proc.EnableRaisingEvents = true;
                // Cleanup happens only on exit code 0; any other code keeps setup.exe and the
                // record so the install can be retried.
                proc.Exited += (_, __) =>
                {
                    if (proc.ExitCode != 0) return;
                    try
                    {
                        // If this delete throws, the outer catch also skips removing the record
                        // and the version folder.
                        File.Delete(info.SetupPath);
                        try { File.Delete(PendingFilePath); } catch { }
                        // 清理空目录
                        try { Directory.Delete(Path.GetDirectoryName(info.SetupPath), true); } catch { }
                    }
                    catch { }
                };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 带真实进度的下载。
        /// HTTPS GET → 写 .downloading → Move 到最终路径；失败最多重试 2 次（间隔 500ms）；进度回调 0~100 整数。
        /// </summary>
        public static async Task<bool> DownloadWithProgressAsync(string url, string localPath, Action<int> progressPercent)
        {
            // Allows three attempts in total: attempt 0, 1 and 2.
            const int maxRetries = 2;
            int attempt = 0;
            while (attempt <= maxRetries)
            {
                try
                {
                    // Adds TLS 1.2 to the process-wide protocol set without removing others.
                    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                    using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-success status returns false at once without a retry; only
                        // exceptions such as network errors or timeouts lead to another attempt.
                        if (!resp.IsSuccessStatusCode) return false;

                        // A missing Content-Length gives -1, which suppresses intermediate
                        // percentages, so only 0 and 100 are reported.
                        var total = resp.Content.Headers.ContentLength.GetValueOrDefault(-1);
                        var tmp = localPath + ".downloading";
                        // Leftovers are cleared only on the first attempt; later attempts
                        // overwrite the temp file through FileMode.Create.
                        if (attempt == 0)
                        {
                            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                            try { if (File.Exists(localPath)) File.Delete(localPath); } catch { }
                        }

                        using (var stream = await resp.Content.ReadAsStreamAsync())
                        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buf = new byte[81920];
                            long read = 0;
                            int n;
                            int lastPct = -1;
                            progressPercent?.Invoke(0);
                            while ((n = await stream.ReadAsync(buf, 0, buf.Length)) > 0)
                            {
                                await fs.WriteAsync(buf, 0, n);
                                read += n;
                                if (total > 0)
                                {
                                    // Truncated percentage, e.g. 40960 of 81920 bytes gives 50.
                                    // lastPct reports each value once, and the range check drops
                                    // values above 100 when more bytes arrive than announced.
                                    var pct = (int)(read * 100L / total);
                                    if (pct != lastPct && pct >= 0 && pct <= 100)
                                    {
                                        lastPct = pct;
                                        progressPercent?.Invoke(pct);
                                    }
                                }
                            }
                        }

                        progressPercent?.Invoke(100);
                        // The target is cleared first because File.Move will not overwrite an
                        // existing file.
                        try { if (File.Exists(localPath)) File.Delete(localPath); } catch { }
                        File.Move(tmp, localPath);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _ = ex;
                    if (attempt == maxRetries)
                    {
                        return false;
                    }
                    // Waits 500 ms before the next attempt; the caught exception itself plays no
                    // part in the result.
                    await Task.Delay(500);
                }
                attempt++;
            }
            return false;
        }

        /// <summary>单文件下载到指定本地路径（HTTPS GET → 原子落盘）。</summary>
        private static async Task<bool> DownloadFileAsync(string url, string localPath)
        {
            return await DownloadWithProgressAsync(url, localPath, null);
        }

        // ---------- 状态持久化 ----------

        private static string UpdatesDir
        {
            get
            {
                // Creates the folder on every access, so callers can build paths under it
                // directly.
                var dir = Path.Combine(WebViewHostBase.DataDirectory, UpdatesSubDir);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string PendingFilePath => Path.Combine(WebViewHostBase.DataDirectory, PendingFile);

        internal static string Serialize(PendingUpdateInfo info) => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(info);

        internal static void AtomicWritePending(string json)
        {
            try
            {
                // Writes to a uniquely named temp file beside the target and then swaps it in, so
                // a reader sees the old or the new record, not a partial one.
                var tmp = PendingFilePath + ".tmp." + Guid.NewGuid().ToString("N");
                File.WriteAllText(tmp, json, System.Text.Encoding.UTF8);
                if (File.Exists(PendingFilePath))
                {
                    // File.Replace needs an existing destination, which is why a first write uses
                    // File.Move; the null argument skips the backup.
                    File.Replace(tmp, PendingFilePath, null);
                }
                else
                {
                    File.Move(tmp, PendingFilePath);
                }
            }
            catch (Exception)
            {
                // 原子写失败不影响主流程
            }
        }

        private static PendingUpdateInfo ReadPending()
        {
            try
            {
                if (!File.Exists(PendingFilePath)) return null;
                var json = File.ReadAllText(PendingFilePath, System.Text.Encoding.UTF8);
                var ser = new JavaScriptSerializer();
                // Read as a loose dictionary so both PascalCase keys, as Serialize writes them,
                // and camelCase keys match; absent keys become empty strings.
                var raw = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                // A JSON null document yields no dictionary and counts as no record.
                if (raw == null) return null;
                return new PendingUpdateInfo
                {
                    Version = raw.ContainsKey("Version") ? raw["Version"]?.ToString() ?? "" : (raw.ContainsKey("version") ? raw["version"]?.ToString() ?? "" : ""),
                    SetupPath = raw.ContainsKey("SetupPath") ? raw["SetupPath"]?.ToString() ?? "" : (raw.ContainsKey("setupPath") ? raw["setupPath"]?.ToString() ?? "" : ""),
                    DownloadedAt = raw.ContainsKey("DownloadedAt") ? raw["DownloadedAt"]?.ToString() ?? "" : (raw.ContainsKey("downloadedAt") ? raw["downloadedAt"]?.ToString() ?? "" : "")
                };
            }
            catch (Exception)
            {
                // 文件损坏 / 权限问题视为无 pending
                return null;
            }
        }

        /// <summary>%LocalAppData%\shared-syraBex\pending_update.json 对应的数据结构。</summary>
        public sealed class PendingUpdateInfo
        {
            public string Version { get; set; }
            public string SetupPath { get; set; }
            public string DownloadedAt { get; set; }
        }
    }
}
