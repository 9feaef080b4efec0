/*
 * Classifies and tags diagram URLs and shape alt text, and keeps two JSON record stores: one
 * tracks which documents had a chart inserted, the other which local files were opened. Both
 * stores follow the same cycle on each public call: take a named cross-process mutex, load the
 * whole JSON file into a list of dictionaries, edit it in memory, then rewrite the file through a
 * temp file. Records are keyed by a normalized full path compared case-insensitively, ordered by
 * round-trip UTC timestamp strings, and filtered by user id on read. Failures are swallowed and
 * show up only as a false or empty result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Svg;

namespace SyraBex.Shared
{
    /// <summary>
    /// Word / WPS 共用图片工具（SyraBexVsto & SyraBexWps 源码级共享）。
    /// 纯 System 依赖，内联进各插件 DLL，不存在跨插件共享托管依赖。
    /// </summary>
    public static class ImageTools
    {
        /// <summary>mermaid / LaTeX 渲染页判定。</summary>
        public static bool IsPlainPage(string url)
        {
            // Null or empty input is never a render page; otherwise this is a plain substring
            // test, so "/mermaid" or "/latex" anywhere in the URL counts, including in the query
            // string.
            if (string.IsNullOrEmpty(url)) return false;
            return url.Contains("/mermaid") || url.Contains("/latex");
        }

        /// <summary>LaTeX 渲染页判定。</summary>
        public static bool IsLatexPage(string url)
        {
            return !string.IsNullOrEmpty(url) && url.Contains("/latex");
        }

        /// <summary>
        /// Checks substrings in a fixed order, so the first match wins: a URL containing both
        /// "/latex" and "/ai" yields "latex". Because these are substring tests, "/ai" also matches
        /// any segment that merely starts with "ai". Null, empty or unmatched input falls through
        /// to "image".
        /// </summary>
        public static string InferType(string url)
        {
            if (IsLatexPage(url)) return "latex";
            if (!string.IsNullOrEmpty(url) && url.Contains("/mermaid")) return "mermaid";
            // An empty string needs no extra guard here, since Contains on "" is false.
            if (url != null && url.Contains("/ai")) return "aichat";
            if (url != null && url.Contains("/flow")) return "flowchart";
            if (url != null && url.Contains("/mind")) return "mindmap";
            return "image";
        }

        /// <summary>
        /// 从可编辑图（流程图/思维导图 URL）里解析图表 fileId，用作跨次插入的"同源 chartId"。
        /// </summary>
        public static string ExtractIdPublic(string url)
        {
            return ExtractId(url);
        }

        /// <summary>
        /// Returns the first path segment that is not one of the fixed route words. For a URL whose
        /// path is /flow/abc, Segments are "/", "flow/" and "abc"; trimming slashes gives "",
        /// "flow" and "abc", so the result is "abc". The query string and fragment are not part of
        /// Segments.
        /// </summary>
        private static string ExtractId(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            // A relative or malformed string makes the Uri constructor throw; the catch turns that
            // into the same "" result as a URL with no id segment.
            try
            {
                Uri u = new Uri(url);
                foreach (string seg in u.Segments)
                {
                    // Segments keep their trailing slash, so it is trimmed before the comparison
                    // against the route words, which is case-sensitive.
                    string s = seg.Trim('/');
                    if (!string.IsNullOrEmpty(s) && s != "diagram" && s != "mind" && s != "flow" && s != "ai" && s != "editor")
                        return s;
                }
            }
            catch { }
            return "";
        }

        public static string GenerateTag()
        {
            // The "N" format gives 32 hex digits without hyphens, so each tag is 35 characters
            // long and differs on every call.
            return "po_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 判断一条 InlineShape 的替代文本 alt 是否属于"指定 WPS 类型"的可编辑图识别标记。
        /// <para>
        /// 调用方自行传入本插件自己的类型标记前缀（不依赖外部），规则与宿主无关：
        /// 忽略大小写；alt 须去首尾空白后非空；满足其一即判真——
        /// ① alt 完全等于 wpsMark；
        /// ② WPS/Office 可能把嵌入图的 AlternativeText 存成完整路径或"文件名.扩展名"形式，
        ///   取最后一个路径分隔符（\ 或 /）之后的部分，以 "wpsMark." 开头。
        /// </para>
        /// <para>
        /// 该规则只容许【路径前缀 + 本插件标记.扩展名】这一种宽松：
        /// 带别的类型标记前缀的 alt 不匹配，不会被本插件截走 → 两个插件分工不冲突。
        /// </para>
        /// </summary>
        /// <param name="alt">InlineShape 的替代文本（可能带路径/扩展名）。</param>
        /// <param name="wpsMark">本插件使用的类型标记前缀，如 "mindmap/flowchart/chart"。</param>
        public static bool IsWpsMark(string alt, string wpsMark)
        {
            // A missing mark must not match everything, so an empty alt or an empty mark returns
            // false before any comparison.
            if (string.IsNullOrEmpty(alt) || string.IsNullOrEmpty(wpsMark)) return false;
            alt = alt.Trim();
            if (alt.Length == 0) return false;
            if (alt.Equals(wpsMark, StringComparison.OrdinalIgnoreCase)) return true;
            // Uses whichever separator comes last, so mixed paths work. With alt "x\y/mindmap.png"
            // and mark "mindmap", name becomes "mindmap.png", which starts with "mindmap.", so the
            // result is true. "mindmapx.png" fails because the dot is required.
            int slash = Math.Max(alt.LastIndexOf('/'), alt.LastIndexOf('\\'));
            string name = slash >= 0 ? alt.Substring(slash + 1) : alt;
            return name.StartsWith(wpsMark + ".", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// 插入流程记录（共享）：记录"哪个文档插过某图表"，含 DOC 名、图表类型（url 判出）、chartId、
    /// 首次/末次插入时间。
    /// 每条带 uid（当前登录用户，按用户/账号隔离）；文档改名/移动后的随动与清理走 Relink/Remove。
    /// 存储：WebViewHostBase.DataDirectory/insert_records.json，线程安全（Mutex+原子替换写）。
    /// </summary>
    public static class InsertRecordStore
    {
        /// <summary>
        /// DeserializeObject yields Dictionary&lt;string, object&gt; for JSON objects, which is the
        /// loose shape every record takes in this store.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        /// <summary>
        /// Upper bound on stored rows; RecordInsert trims to the newest rows only when an insert
        /// pushes the count past this.
        /// </summary>
        private const int MaxRecords = 500;
        /// <summary>
        /// The "Local\" prefix scopes the named mutex to the current logon session, so all
        /// processes in that session share one lock for this file; the other store uses a different
        /// name and never blocks this one.
        /// </summary>
        private const string MutexName = "Local\\SyraBex_InsertRecords";
        /// <summary>
        /// How long a call waits for another holder before giving up and returning its fallback
        /// result.
        /// </summary>
        private const int LockTimeoutMs = 3000;

        private static string StoreFile
        {
            get { return Path.Combine(WebViewHostBase.DataDirectory, "insert_records.json"); }
        }

        /// <summary>记录一次插入（同一文档 → 更新；否则新增）。</summary>
        public static void RecordInsert(string docFullPath, string hostKind, string diagramUrl)
        {
            try
            {
                // Normalize returns "" for blank or invalid paths, and without a path there is no
                // key for the record, so the call is dropped.
                string path = Normalize(docFullPath);
                if (string.IsNullOrEmpty(path)) return;
                string chartId = WebViewHostBase.FileIdOfEditorUrl(diagramUrl);
                if (string.IsNullOrEmpty(chartId)) return;          // 无 fileId（如新建空白）的不记录
                string kind = WebViewHostBase.EditorTypeOfUrl(diagramUrl);
                string url = diagramUrl ?? "";
                // User id and timestamp are taken before the lock. The "o" format of a UTC time
                // has a fixed width, so later times also sort later as ordinal strings; the
                // trimming below and ReadAll rely on this.
                string uid = (WebViewHostBase.CurrentUserId ?? "").Trim();
                string now = DateTime.UtcNow.ToString("o");
                WithLock(() =>
                {
                    var list = LoadUnlocked();
                    // Lookup is by normalized path ignoring case, so each document keeps a single
                    // row however often charts are inserted into it.
                    var rec = list.FirstOrDefault(r => SamePath(Str(r, "path"), path));
                    if (rec == null)
                    {
                        // firstInsertAt is written only when the row is created; later inserts
                        // refresh the fields below and leave it alone.
                        rec = new Dictionary<string, object> { ["path"] = path, ["firstInsertAt"] = now };
                        list.Add(rec);
                    }
                    // Read before chartId is overwritten, so the comparison below can tell whether
                    // a different chart was inserted this time.
                    string oldChartId = Str(rec, "chartId");
                    rec["uid"] = uid;                                // 归属当前登录用户
                    rec["name"] = Path.GetFileName(path);
                    rec["host"] = hostKind ?? "";
                    rec["lastInsertAt"] = now;
                    // Num yields 0 when the key is missing or unparsable, so the first insert
                    // stores 1; the cast truncates any fractional value read back from JSON.
                    rec["insertCount"] = (int)Num(rec, "insertCount") + 1;
                    rec["chartId"] = chartId;
                    rec["kind"] = kind;
                    rec["url"] = url;
                    // 同一文档又插了一个【别的】图表（chartId 变了）→ 旧标题失效：清空
                    if (!string.Equals(oldChartId, chartId, StringComparison.OrdinalIgnoreCase))
                        rec["title"] = "";
                    // Sorting by lastInsertAt and taking MaxRecords drops the oldest rows; this
                    // also reorders the list, which does not matter because ReadAll sorts again.
                    if (list.Count > MaxRecords)
                        list = list.OrderByDescending(r => Str(r, "lastInsertAt"), StringComparer.Ordinal)
                                   .Take(MaxRecords).ToList();
                    // A write failure throws out of the lambda; WithLockResult turns it into
                    // false, which this method ignores, and the outer catch covers failures before
                    // the lock.
                    SaveUnlocked(list);
                });
            }
            catch { }
        }

        /// <summary>
        /// 读出全部记录，按最近插入时间倒序。
        /// uid 非空 → 只返回该用户的记录（无 uid 的旧数据归给他并落盘）；
        /// uid 为空（无登录、匿名）→ 返回全部（兼容）。
        /// </summary>
        public static List<Dictionary<string, object>> ReadAll(string uid = null)
        {
            // If the lock cannot be taken or anything throws, the caller gets an empty list
            // instead of an exception.
            return WithLockResult<List<Dictionary<string, object>>>(() =>
            {
                var list = LoadUnlocked();
                if (!string.IsNullOrEmpty(uid))
                {
                    bool migrated = false;
                    foreach (var r in list)
                        if (string.IsNullOrEmpty(Str(r, "uid"))) { r["uid"] = uid; migrated = true; }
                    if (migrated) SaveUnlocked(list);                 // Dictionary 是引用类型，原地改已生效
                    // Owner match ignores case. With a null or empty uid this block is skipped and
                    // every row is returned.
                    list = list.Where(r => string.Equals(Str(r, "uid"), uid, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                // Rows that lack lastInsertAt read as "" and so sort after all timestamped rows.
                return list.OrderByDescending(r => Str(r, "lastInsertAt"), StringComparer.Ordinal).ToList();
            }, new List<Dictionary<string, object>>());
        }

        /// <summary>删除指定文档的记录。</summary>
        public static bool Remove(string docPath)
        {
            // Normalizing before the lock lets an invalid path return false without touching the
            // mutex.
            string path = Normalize(docPath);
            if (string.IsNullOrEmpty(path)) return false;
            // Returns true whenever the lock was taken and nothing threw, even when no row
            // matched; the file is rewritten only if at least one row was removed.
            return WithLock(() =>
            {
                var list = LoadUnlocked();
                if (list.RemoveAll(r => SamePath(Str(r, "path"), path)) > 0) SaveUnlocked(list);
            });
        }

        /// <summary>
        /// 改名/移动后的随动：记录的 path 跟随到新位置。
        /// 不动 chartId（fileId）。
        /// 新 path 若已被另一条记录占用（同名/复制）：以 lastInsertAt 较新的那条为准合并，
        /// 避免同一文档出现两行。
        /// </summary>
        public static bool Relink(string oldPath, string newPath)
        {
            string from = Normalize(oldPath);
            string to = Normalize(newPath);
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return false;
            // Moving to the same path, ignoring case, changes nothing and reports success without
            // locking.
            if (SamePath(from, to)) return true;
            return WithLock(() =>
            {
                var list = LoadUnlocked();
                var rec = list.FirstOrDefault(r => SamePath(Str(r, "path"), from));
                // With no row for the old path there is nothing to move, and WithLock still
                // reports true.
                if (rec == null) return;
                var dup = list.FirstOrDefault(r => r != rec && SamePath(Str(r, "path"), to));
                if (dup != null)
                {
                    // Decides which row survives when the target path already has its own row, by
                    // ordinal comparison of round-trip timestamps. If the target row is newer, it
                    // is kept, moved to the end of the list, and the renamed row is discarded.
                    // Otherwise the target row is dropped and the renamed row takes the new path.
                    bool dupNewer = string.CompareOrdinal(Str(dup, "lastInsertAt"), Str(rec, "lastInsertAt")) > 0;
                    list.Remove(dup);
                    if (dupNewer) { list.Remove(rec); rec = dup; rec["path"] = to; rec["name"] = Path.GetFileName(to); list.Add(rec); SaveUnlocked(list); return; }
                }
                rec["path"] = to;
                rec["name"] = Path.GetFileName(to);
                SaveUnlocked(list);
            });
        }

        /// <summary>
        /// 把该 chartId 的最新标题回写到所有记录。
        /// 仅在标题确实变化时落盘。
        /// </summary>
        public static bool SaveTitle(string chartId, string title)
        {
            chartId = (chartId ?? "").Trim();
            // A blank chart id or an empty title is rejected, so this method can never clear a
            // title.
            if (chartId.Length == 0 || string.IsNullOrEmpty(title)) return false;
            return WithLock(() =>
            {
                var list = LoadUnlocked();
                bool dirty = false;
                foreach (var r in list)
                {
                    // Chart ids match ignoring case and titles compare exactly, so only rows whose
                    // title really differs are touched, and an unchanged title causes no write.
                    if (string.Equals(Str(r, "chartId"), chartId, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Str(r, "title"), title, StringComparison.Ordinal))
                    { r["title"] = title; dirty = true; }
                }
                if (dirty) SaveUnlocked(list);
            });
        }

        // ---------------- 内部 ----------------

        private static string Normalize(string p)
        {
            // GetFullPath resolves relative paths against the process's current directory.
            // Trailing separators are removed so "dir\" and "dir" give the same key. Any
            // GetFullPath failure gives "", which callers treat as no path.
            if (string.IsNullOrWhiteSpace(p)) return "";
            try { return Path.GetFullPath(p.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return ""; }
        }

        private static bool SamePath(string a, string b)
        {
            // Empty strings never match, not even each other, so rows without a path can never be
            // picked up by a lookup.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
                   && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing keys and null values read as "", so callers can compare and sort without
            // null checks; other values go through Convert.ToString.
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        private static double Num(Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
                try { return Convert.ToDouble(v); } catch { }
            return 0;
        }

        private static List<Dictionary<string, object>> LoadUnlocked()
        {
            var out_ = new List<Dictionary<string, object>>();
            try
            {
                string f = StoreFile;
                if (!File.Exists(f)) return out_;
                // Expects a root object with an "items" array; a missing file, unreadable JSON or
                // any other shape yields an empty list instead of an error.
                var root = Js.DeserializeObject(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                if (root == null) return out_;
                var items = root.ContainsKey("items") ? root["items"] as System.Collections.IEnumerable : null;
                // A string is itself IEnumerable, so it is excluded explicitly to avoid iterating
                // over its characters.
                if (items == null || items is string) return out_;
                foreach (var it in items)
                {
                    var d = it as Dictionary<string, object>;
                    // Entries that are not objects or have no path are skipped, so every loaded
                    // row has a path to key on.
                    if (d != null && !string.IsNullOrEmpty(Str(d, "path"))) out_.Add(d);
                }
            }
            catch { }
            return out_;
        }

        private static void SaveUnlocked(List<Dictionary<string, object>> list)
        {
            string f = StoreFile;
            string json = Js.Serialize(new Dictionary<string, object> { ["version"] = 1, ["items"] = list });
            // The temp name includes the process id, so two processes never write the same temp
            // file. The full JSON goes there first, so the target is never half-written by a
            // direct write.
            string tmp = f + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            try
            {
                // File.Replace swaps the temp file over an existing target and consumes the temp;
                // Move is used when no target exists yet, because Replace needs one.
                if (File.Exists(f))
                    File.Replace(tmp, f, null);
                else File.Move(tmp, f);
            }
            catch
            {
                // If the replace or move fails, the temp content is copied over the target and the
                // temp is deleted on a best-effort basis; a failing copy propagates to the caller.
                File.Copy(tmp, f, true);
                try { File.Delete(tmp); } catch { }
            }
        }

        private static bool WithLock(Action action)
        {
            // Wraps an Action for the generic helper: true means the body ran to completion, false
            // means a timeout or an exception.
            return WithLockResult(() => { action(); return true; }, false);
        }

        private static T WithLockResult<T>(Func<T> body, T fallback)
        {
            Mutex mtx = null; bool acquired = false;
            try
            {
                // If the named mutex cannot be created, the body still runs, only without a lock.
                try { mtx = new Mutex(false, MutexName); }
                catch { return body(); }
                try { acquired = mtx.WaitOne(LockTimeoutMs); }
                catch (AbandonedMutexException) { acquired = true; }
                // After LockTimeoutMs without ownership, the body is not run at all.
                if (!acquired) return fallback;
                return body();
            }
            catch { return fallback; }
            finally
            {
                // Releases only a mutex this thread owns, because releasing an unowned one throws;
                // errors here are swallowed so they cannot replace the body's result.
                if (acquired) { try { mtx.ReleaseMutex(); } catch { } }
                if (mtx != null) { try { mtx.Dispose(); } catch { } }
            }
        }
    }

    /// <summary>
    /// 本地文稿记录：每次成功打开脑图(.posm)/流程图(.posf)/大纲(.poso) 等本地文件时 RecordOpen，
    /// 按当前登录用户读取。
    /// 存储：WebViewHostBase.DataDirectory/local_file_records.json（与 insert_records.json
    /// 同目录），线程安全（Mutex+原子替换写）。path 去重（规范化后相同仅一行，保留最近一条）。
    /// </summary>
    public static class LocalFileRecordStore
    {
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        private const int MaxRecords = 500;
        /// <summary>
        /// A mutex name separate from the insert store's, so the two files are locked
        /// independently.
        /// </summary>
        private const string MutexName = "Local\\SyraBex_LocalFileRecords";
        private const int LockTimeoutMs = 3000;

        private static string StoreFile
        {
            get { return Path.Combine(WebViewHostBase.DataDirectory, "local_file_records.json"); }
        }

        /// <summary>记录一次"打开本地文件"。同 path → 更新最近打开时间；否则新增。</summary>
        public static void RecordOpen(string filePath, string kind = null)
        {
            try
            {
                string path = Normalize(filePath);
                if (string.IsNullOrEmpty(path)) return;
                // An explicit kind is trimmed and lowercased; otherwise it comes from the
                // extension, and an unknown extension stores "".
                string k = string.IsNullOrEmpty(kind) ? KindOfPath(path) : kind.Trim().ToLowerInvariant();
                string uid = (WebViewHostBase.CurrentUserId ?? "").Trim();
                string now = DateTime.UtcNow.ToString("o");
                WithLock(() =>
                {
                    var list = LoadUnlocked();
                    var rec = list.FirstOrDefault(r => SamePath(Str(r, "path"), path));
                    // firstOpenAt is written only when the row is created; later opens refresh the
                    // fields below.
                    if (rec == null) { rec = new Dictionary<string, object> { ["path"] = path, ["firstOpenAt"] = now }; list.Add(rec); }
                    rec["uid"] = uid;
                    rec["name"] = Path.GetFileName(path);
                    rec["kind"] = k;
                    rec["lastOpenAt"] = now;
                    // The first open stores 1, because a missing count reads as 0.
                    rec["openCount"] = (int)Num(rec, "openCount") + 1;
                    // Keeps the MaxRecords rows with the latest lastOpenAt and drops the rest;
                    // ReadAll re-sorts, so the reordering is harmless.
                    if (list.Count > MaxRecords)
                        list = list.OrderByDescending(r => Str(r, "lastOpenAt"), StringComparer.Ordinal).Take(MaxRecords).ToList();
                    SaveUnlocked(list);
                });
            }
            catch { }
        }

        /// <summary>
        /// 读出全部记录，按最近打开时间倒序。
        /// uid 非空 → 只返回该用户的记录（无 uid 的旧数据归给他并落盘）；
        /// uid 为空（无登录、匿名）→ 返回全部（兼容）。
        /// </summary>
        public static List<Dictionary<string, object>> ReadAll(string uid = null)
        {
            return WithLockResult<List<Dictionary<string, object>>>(() =>
            {
                var list = LoadUnlocked();
                // 按 path 去重（忽略大小写）：同 path 取最近一条，结果落盘
                var deduped = list
                    .GroupBy(r => Str(r, "path"), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Aggregate((a, b) =>
                        string.CompareOrdinal(Str(a, "lastOpenAt"), Str(b, "lastOpenAt")) >= 0 ? a : b))
                    .ToList();
                // GroupBy keeps groups in the order each path first appears, and Aggregate keeps
                // the left row on equal timestamps. For two rows for "a.posm" opened at T1 < T2,
                // the T2 row survives; on a tie, the earlier row in the file wins. The file is
                // rewritten only when rows were actually dropped.
                if (deduped.Count != list.Count) { list = deduped; SaveUnlocked(list); }
                if (!string.IsNullOrEmpty(uid))
                {
                    bool migrated = false;
                    foreach (var r in list)
                        if (string.IsNullOrEmpty(Str(r, "uid"))) { r["uid"] = uid; migrated = true; }
                    if (migrated) SaveUnlocked(list);
                    list = list.Where(r => string.Equals(Str(r, "uid"), uid, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                // Sorted newest first by ordinal timestamp; rows missing lastOpenAt come last.
                return list.OrderByDescending(r => Str(r, "lastOpenAt"), StringComparer.Ordinal).ToList();
            }, new List<Dictionary<string, object>>());
        }

        /// <summary>删除指定文件的记录（path）。</summary>
        public static bool Remove(string filePath)
        {
            string path = Normalize(filePath);
            if (string.IsNullOrEmpty(path)) return false;
            return WithLock(() =>
            {
                var list = LoadUnlocked();
                // Removes every row whose path matches ignoring case, and writes only when
                // something was removed.
                if (list.RemoveAll(r => SamePath(Str(r, "path"), path)) > 0) SaveUnlocked(list);
            });
        }

        /// <summary>改名/移动后 → 记录的 path 跟随到新位置（同 InsertRecordStore.Relink 语义）。</summary>
        public static bool Relink(string oldPath, string newPath)
        {
            string from = Normalize(oldPath);
            string to = Normalize(newPath);
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return false;
            // Same path is a no-op success without locking.
            if (SamePath(from, to)) return true;
            return WithLock(() =>
            {
                var list = LoadUnlocked();
                var rec = list.FirstOrDefault(r => SamePath(Str(r, "path"), from));
                if (rec == null) return;
                bool replaced = false;
                var dup = list.FirstOrDefault(r => r != rec && SamePath(Str(r, "path"), to));
                if (dup != null)
                {
                    // Same survivor rule as the insert store: whichever row has the newer
                    // lastOpenAt keeps its data and takes the new path. Here path, name and kind
                    // are set in one place below, and replaced records that the survivor was
                    // removed above and must be added back at the end.
                    bool newer = string.CompareOrdinal(Str(dup, "lastOpenAt"), Str(rec, "lastOpenAt")) > 0;
                    list.Remove(dup);
                    if (newer) { list.Remove(rec); rec = dup; replaced = true; }
                }
                rec["path"] = to;
                rec["name"] = Path.GetFileName(to);
                // Fills kind only when it is empty, so a kind set explicitly at RecordOpen
                // survives a rename to a different extension.
                if (string.IsNullOrEmpty(Str(rec, "kind"))) rec["kind"] = KindOfPath(to);
                if (replaced) list.Add(rec);
                SaveUnlocked(list);
            });
        }

        /// <summary>
        /// Maps the extension, without its dot and ignoring case, to a kind label: "Notes.POSF"
        /// gives "posf" and so "flow". "md" and "markdown" share one label, and a missing or other
        /// extension gives "".
        /// </summary>
        public static string KindOfPath(string path)
        {
            string ext = (Path.GetExtension(path ?? "") ?? "").TrimStart('.').ToLowerInvariant();
            switch (ext)
            {
                case "posm": return "mind";
                case "posf": return "flow";
                case "poso": return "outline";
                case "md": case "markdown": return "markdown";
                default: return "";
            }
        }

        // ---------------- 内部 ----------------

        private static string Normalize(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            // Same normalization as the insert store: a full path with trailing separators
            // removed, or "" on blank or invalid input.
            try { return Path.GetFullPath(p.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return ""; }
        }

        private static bool SamePath(string a, string b)
        {
            // Empty strings never match, so rows without a path are never found by a lookup.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
                   && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // Missing keys and nulls read as "", so timestamp comparisons treat them as oldest.
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        private static double Num(Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
                try { return Convert.ToDouble(v); } catch { }
            return 0;
        }

        private static List<Dictionary<string, object>> LoadUnlocked()
        {
            var out_ = new List<Dictionary<string, object>>();
            try
            {
                string f = StoreFile;
                if (!File.Exists(f)) return out_;
                // A missing or unreadable file, or a root without an "items" array, yields an
                // empty list.
                var root = Js.DeserializeObject(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                if (root == null) return out_;
                var items = root.ContainsKey("items") ? root["items"] as System.Collections.IEnumerable : null;
                if (items == null || items is string) return out_;
                foreach (var it in items)
                {
                    var d = it as Dictionary<string, object>;
                    // Only object entries that have a path are kept, so every row has a key.
                    if (d != null && !string.IsNullOrEmpty(Str(d, "path"))) out_.Add(d);
                }
            }
            catch { }
            return out_;
        }

        private static void SaveUnlocked(List<Dictionary<string, object>> list)
        {
            string f = StoreFile;
            string json = Js.Serialize(new Dictionary<string, object> { ["version"] = 1, ["items"] = list });
            // A temp file per process id, written in full before it replaces the target.
            string tmp = f + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            try
            {
                // Replace needs an existing target, so the first save moves the temp into place
                // instead.
                if (File.Exists(f)) File.Replace(tmp, f, null);
                else File.Move(tmp, f);
            }
            catch { File.Copy(tmp, f, true); try { File.Delete(tmp); } catch { } }
        }

        private static bool WithLock(Action action)
        {
            return WithLockResult(() => { action(); return true; }, false);
        }

        private static T WithLockResult<T>(Func<T> body, T fallback)
        {
            // Same lock pattern as the insert store: run unlocked if the mutex cannot be created,
            // treat abandonment as ownership, and return the fallback on timeout or exception.
            Mutex mtx = null; bool acquired = false;
            try
            {
                try { mtx = new Mutex(false, MutexName); }
                catch { return body(); }
                try { acquired = mtx.WaitOne(LockTimeoutMs); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) return fallback;
                return body();
            }
            catch { return fallback; }
            finally
            {
                // Releases only an owned mutex and always disposes the handle, swallowing errors
                // so they cannot change the result.
                if (acquired) { try { mtx.ReleaseMutex(); } catch { } }
                if (mtx != null) { try { mtx.Dispose(); } catch { } }
            }
        }
    }
}
