/*
 * Builds paths for local backup files under a per-kind subfolder of one root, and keeps each
 * subfolder within an age, count and byte quota. The static constructor picks the root once: the
 * local application data folder, else the temp folder, else null. Both NewBackupFile overloads
 * create the kind folder and call Prune before naming the file, so the quota is applied on each
 * request rather than after a write. They only return a path; the caller creates and writes the
 * file.
 */
using System;
using System.IO;
using System.Linq;

namespace SyraBex.Shared
{
    /// <summary>
    /// 统一的本地备份根目录。
    ///
    /// 备份根
    ///   %LOCALAPPDATA%\ProcessOn\data\backups\
    ///     ├── docs\
    ///     ├── visio\
    ///     └── pos\
    ///
    /// 备份清理：每次 NewBackupFile 调用前先执行 Prune —— 删除超过保留期 / 超过数量 /
    /// 超过总大小配额的旧文件，使长时间运行的进程不至于把磁盘打满。
    /// </summary>
    public static class BackupStore
    {
        /// <summary>
        /// Checked per kind folder in Prune, where files are ranked newest first and every file
        /// ranked past this count is deleted.
        /// </summary>
        private const int MaxFilesPerKind = 300;          // 每类备份最多保留这么多份
        private const long MaxBytesPerKind = 1 * 1024L * 1024 * 1024; // 每类备份最多 1 GB
        /// <summary>
        /// Compared against each file's LastWriteTimeUtc, not its creation time.
        /// </summary>
        private const int MaxAgeDays = 90;               // 备份最长保留 90 天

        /// <summary>
        /// Null when neither candidate root could be created; KindDir then returns the bare kind
        /// name.
        /// </summary>
        private static readonly string _root;

        static BackupStore()
        {
            string root = null;
            try
            {
                var data = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                root = Path.Combine(data, "SyraBex", "data", "backups");
                Directory.CreateDirectory(root);
            }
            catch
            {
                // Fallback root in the temp folder; if creating it also fails, _root stays null.
                try
                {
                    root = Path.Combine(Path.GetTempPath(), "SyraBexData");
                    Directory.CreateDirectory(root);
                }
                catch { }
            }
            _root = root;
        }

        /// <summary>
        /// 生成一个新的备份文件全路径。会先 Prune 一遍保证配额。
        /// 调用方负责在该文件上写入；写入失败应删除以免留下空文件。
        /// </summary>
        public static string NewBackupFile(string kind, string ext)
        {
            var dir = KindDir(kind);
            try
            {
                Directory.CreateDirectory(dir);
                // Errors from creating or pruning are swallowed, so a path is still returned.
                Prune(kind);
            }
            catch { }

            if (string.IsNullOrEmpty(ext)) ext = "";
            // Normalises the extension: 'png' and '.png' both give '.png', and a null or empty ext
            // gives a lone '.'.
            if (!ext.StartsWith(".", StringComparison.Ordinal)) ext = "." + ext;
            // A millisecond timestamp plus a GUID makes the name unique without checking the disk.
            var name = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")
                       + "_" + Guid.NewGuid().ToString("N")
                       + ext;
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// 用人类可读的名字生成备份文件路径，方便用户按名字找到原文件对应的备份。
        /// displayBase 通常是文档名称（如 "Site_Requirements.xlsx"），非法字符替换为 '_' 并加上时间戳。
        ///
        /// 文件名格式：{sanitized(displayBase)}-yyyyMMddHHmmss.{ext}
        /// 同名冲突时追加 -1、-2 …… 后缀。
        /// </summary>
        public static string NewBackupFile(string kind, string ext, string displayBase)
        {
            var dir = KindDir(kind);
            try
            {
                Directory.CreateDirectory(dir);
                Prune(kind);
            }
            catch { }

            if (string.IsNullOrEmpty(ext)) ext = "";
            if (!ext.StartsWith(".", StringComparison.Ordinal)) ext = "." + ext;

            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid file-name or control character becomes '_', so 'a:b.xlsx' becomes
            // 'a_b.xlsx'; a null displayBase uses the default name.
            var cleaned = new string((displayBase ?? "未命名文件")
                .Select(c => (Array.IndexOf(invalid, c) >= 0 || char.IsControl(c)) ? '_' : c)
                .ToArray());
            if (string.IsNullOrWhiteSpace(cleaned)) cleaned = "未命名文件";

            // The stamp has only seconds resolution, so two backups of one document within the
            // same second share a name; the loop below then appends -1, -2 and so on until the
            // path is free.
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            var name = cleaned + "-" + stamp + ext;
            var path = Path.Combine(dir, name);
            int dup = 1;
            while (File.Exists(path))
            {
                name = cleaned + "-" + stamp + "-" + dup + ext;
                path = Path.Combine(dir, name);
                dup++;
            }
            return path;
        }

        private static string KindDir(string kind)
        {
            if (string.IsNullOrEmpty(_root)) return kind ?? "other";
            // Keeps only letters, digits, '-' and '_', so kind cannot add path separators; an
            // empty result maps to 'other'.
            var safe = new string((kind ?? "other").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            if (string.IsNullOrEmpty(safe)) safe = "other";
            return Path.Combine(_root, safe);
        }

        /// <summary>按保留期、数量与总大小配额清理某一类备份。</summary>
        public static void Prune(string kind)
        {
            try
            {
                var dir = KindDir(kind);
                if (!Directory.Exists(dir)) return;

                var cutoff = DateTime.UtcNow.AddDays(-MaxAgeDays);
                var files = new DirectoryInfo(dir).GetFiles();
                // Newest first, so the running count in step 1 ranks files by recency.
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));

                // 1) 按时间淘汰：保留最近 MaxFilesPerKind 个并且未过期的
                int keep = 0;
                foreach (var fi in files)
                {
                    keep++;
                    // A file goes when it ranks past MaxFilesPerKind or is older than MaxAgeDays;
                    // with 305 recent files, ranks 301 to 305 are deleted.
                    if (keep > MaxFilesPerKind || fi.LastWriteTimeUtc < cutoff)
                    {
                        try { fi.Delete(); } catch { }
                    }
                }

                // 2) 按总字节数配额：从最老的开始删直到退到配额之下
                var remaining = new DirectoryInfo(dir).GetFiles();
                long total = 0;
                foreach (var fi in remaining)
                {
                    try { total += fi.Length; } catch { }
                }
                if (total > MaxBytesPerKind)
                {
                    Array.Sort(remaining, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                    // Oldest first; stopping at Length - 1 keeps the newest file even if it alone
                    // exceeds the byte quota.
                    for (int i = 0; i < remaining.Length - 1 && total > MaxBytesPerKind; i++)
                    {
                        try { total -= remaining[i].Length; remaining[i].Delete(); }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
