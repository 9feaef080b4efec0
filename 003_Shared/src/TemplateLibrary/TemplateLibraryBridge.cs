/*
 * Acts as a COM-visible bridge that the web front end calls into: each data-loading method fetches
 * a raw JSON response through TemplateApi using the host, reshapes it into a fixed shape, and
 * returns that shape as a JSON string. Template search first reads server-rendered search pages
 * two at a time and falls back to the unpaged official list call. The "my templates" and "my
 * files" builders check the envelope's ok and code fields, raise an auth exception for
 * login-related messages, and derive hasMore from pageInfo or from row counts. Failures in these
 * methods are logged to a debug file and returned as a login-required JSON or an error JSON.
 * Static maps keep per-chart collaboration flags and titles as file lists load, and a locked field
 * holds the latest canvas thumbnail JSON from the moment script saves it until it is taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SyraBex.Shared.TemplateLibrary
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class TemplateLibraryBridge
    {
        /// <summary>
        /// Appends one line to DebugLogFile holding a timestamp, the managed thread id and the
        /// message, and creates the directory first on every call; any I/O failure is swallowed so
        /// that logging cannot break the bridge call that triggered it.
        /// </summary>
        static void Log(string msg)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DebugLogFile));
                System.IO.File.AppendAllText(DebugLogFile,
                    DateTime.Now.ToString("yyyy/M/d HH:mm:ss.fff") + " | T" + System.Threading.Thread.CurrentThread.ManagedThreadId + " | " + msg + Environment.NewLine);
            }
            catch { }
        }

        private readonly IWebViewHost _host;
        /// <summary>
        /// Chooses the analytics channel through the Channel property and stays fixed for the
        /// bridge's lifetime.
        /// </summary>
        private readonly bool _clientMode;
        /// <summary>
        /// One serializer instance handles all parsing and all output JSON in this class.
        /// </summary>
        private readonly JavaScriptSerializer _js = new JavaScriptSerializer();
        /// <summary>
        /// Starts as null, so TakeViewSnap returns null before the first SaveViewSnap; after that
        /// it holds the last saved JSON, or "" once that JSON has been taken.
        /// </summary>
        private string _snapJson;
        /// <summary>
        /// Lock object for every read and write of _snapJson, so a take reads the value and clears
        /// it as one step.
        /// </summary>
        private readonly object _snapLock = new object();
        private static string _markdownThumbUri;
        private Form _tplPayForm;
        private Timer _tplPollTimer;
        private bool _tplPollBusy;
        private bool _tplPayOpen;
        private string _tplPayUuid;
        private Form _tplPayAnchor;
        private string _tplPayArgJson;
        private bool _tplQuickBusy;
        private string _tplCloseReason = "user_close";
        private bool _tplCloseReported = true;

        public TemplateLibraryBridge(IWebViewHost host, bool clientMode = false)
        {
            // The host is passed to every TemplateApi call, so a null host is rejected here rather
            // than failing later inside a request.
            _host = host ?? throw new ArgumentNullException("host");
            _clientMode = clientMode;
            Log("TemplateLibraryBridge 创建成功" + (clientMode ? "（客户端工作台）" : ""));
        }

        // 构造时定下的面板通道（插件侧 / 独立客户端），整条上报链路统一使用
        private string Channel { get { return AnalyticsTracker.Channel(_clientMode); } }

        /// <summary>
        /// Adds or overwrites the channel key on the given dictionary and returns that same
        /// instance; a null argument yields a new dictionary that holds only the channel.
        /// </summary>
        private Dictionary<string, object> ChannelProps(Dictionary<string, object> props)
        {
            var p = props ?? new Dictionary<string, object>();
            p["channel"] = Channel;
            return p;
        }

        /// <summary>
        /// The last call wins for each chart id; empty ids are ignored, so they never enter the
        /// map.
        /// </summary>
        private static void RecordCollab(string chartId, bool collab)
        {
            if (string.IsNullOrEmpty(chartId)) return;
            lock (_collabLock) _collabFlags[chartId] = collab;
        }
        public static bool IsCollabFile(string chartId)
        {
            // An unknown id reads as false, the same as an explicit false.
            if (string.IsNullOrEmpty(chartId)) return false;
            lock (_collabLock) return _collabFlags.TryGetValue(chartId, out bool c) && c;
        }
        public static void RecordFileName(string chartId, string title)
        {
            // Empty ids and empty titles are ignored, so a blank title never overwrites a name
            // recorded earlier.
            if (string.IsNullOrEmpty(chartId) || string.IsNullOrEmpty(title)) return;
            lock (_fileNameLock) _fileNames[chartId] = title;
        }
        public static string FileNameOf(string chartId)
        {
            if (string.IsNullOrEmpty(chartId)) return "";
            // Returns "" rather than null for an empty id, an unknown id or a stored null.
            lock (_fileNameLock) return _fileNames.TryGetValue(chartId, out string t) ? (t ?? "") : "";
        }

        // JS 异步读画布缩略图 JSON 后回调此处保存。
        public void SaveViewSnap(string json) { try { lock (_snapLock) _snapJson = json ?? ""; } catch { } }
        // 取走最近一次保存的缩略图 JSON（取后清空）。
        public string TakeViewSnap() { try { lock (_snapLock) { var s = _snapJson; _snapJson = ""; return s; } } catch { return ""; } }

        /// <summary>
        /// 上报一条埋点事件（由前端经桥调用）。
        /// eventName：事件名；propsJson：参数对象的 JSON 字符串。
        /// </summary>
        public void Track(string eventName, string propsJson = "")
        {
            // ChannelProps(null) supplies a fresh dictionary holding only the channel; any
            // tracking failure is swallowed so it never reaches the script caller.
            try { AnalyticsTracker.TrackFromJs(eventName, propsJson, ChannelProps(null)); }
            catch { }
        }

        /// <summary>
        /// Unlike SearchOfficialResult, this variant adds total and pageCount to its result and
        /// reports a missing data object as an error JSON rather than as an empty list.
        /// </summary>
        public async Task<string> SearchOfficial(string category, string keyword)
        {
            Log("SearchOfficial category=" + category + " keyword=" + keyword);
            try
            {
                string raw = await TemplateApi.SearchOfficialAsync(_host, category ?? "", keyword ?? "").ConfigureAwait(false);
                var env = _js.DeserializeObject(raw) as Dictionary<string, object>;
                // data must be a JSON object; a missing key, or an array or scalar in its place,
                // ends the search with the format error below.
                var data = env != null && env.ContainsKey("data") ? env["data"] as Dictionary<string, object> : null;
                if (data == null) return "{\"error\":\"官方搜索数据格式异常\"}";

                var rows = new List<object>();
                object lst = null;
                string[] rowKeys = new string[] { "rows", "list", "data", "result" };
                foreach (var r in rowKeys)
                {
                    if (data.ContainsKey(r))
                    {
                        lst = data[r];
                        break;
                    }
                }
                // Rows may sit one wrapper deeper: with data = {"list": {"rows": [...]}} the first
                // pass picks the list object and this second pass finds rows inside it; at each
                // level only the first key that matches, in this order, counts.
                var wrap = lst as Dictionary<string, object>;
                if (wrap != null)
                {
                    foreach (var r in rowKeys)
                    {
                        if (wrap.ContainsKey(r))
                        {
                            lst = wrap[r];
                            break;
                        }
                    }
                }
                // A value that is not enumerable, or no matching key at all, leaves rows empty;
                // the method still returns success with total 0.
                var enumer = lst as IEnumerable;
                if (enumer != null)
                    rows = ParseRows(enumer, false);

                // 诊断：把第一批 img 落日志，定位缩略图 URL
                try
                {
                    // Logs the img field of up to the first three rows; the surrounding catch
                    // keeps any failure here, such as a row without an img key, from affecting the
                    // result.
                    for (int i = 0; i < Math.Min(3, rows.Count); i++)
                    {
                        var rr = rows[i] as Dictionary<string, object>;
                        if (rr != null)
                            Log("SearchOfficial img[" + i + "] " + (rr["img"] == null ? "" : rr["img"].ToString()));
                    }
                }
                catch { }

                // total is just the number of rows returned and pageCount is fixed at 1, so the
                // front end treats the result as a single page.
                string json = _js.Serialize(new Dictionary<string, object>
                {
                    { "total", rows.Count },
                    { "pageCount", 1 },
                    { "rows", rows }
                });
                Log("SearchOfficial 成功 rows=" + rows.Count);
                return json;
            }
            catch (Exception ex)
            {
                Log("SearchOfficial 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                // Auth failures get a login-required response tagged with this method's name; any
                // other failure becomes a generic error JSON.
                return IsAuthRequired(ex) ? AuthRequiredJson("SearchOfficial") : ErrorJson(ex);
            }
        }

        public async Task<string> SearchTpl(string category, string tag, int page)
        {
            Log("SearchTpl category=" + category + " tag=" + tag + " page=" + page);
            // Delegates straight to SearchOfficialResult, so the result is either an unpaged
            // success with hasMore false or an error or login-required JSON.
            return await SearchOfficialResult(category, tag).ConfigureAwait(false);
        }

        /// <summary>分页搜索：每次取两页搜索页面的内嵌数据；两页都为空时再往后取两页。
        /// 失败时降级为官方搜索。</summary>
        public async Task<string> SearchTplPage(string category, string tag, int page)
        {
            Log("SearchTplPage category=" + category + " tag=" + tag + " startPage=" + page);
            try
            {
                // category matters on this path only through IsMindView, whose result tells
                // ParseSsrRows how to read each page.
                bool mindView = IsMindView(category);
                var rows = new List<object>();
                // Example with page=1: pages 1 and 2 are fetched and nextPage is 3; if both come
                // back empty, pages 3 and 4 are fetched and nextPage becomes 5, so the caller's
                // next request resumes after everything already scanned.
                int nextStart = page + 2;
                bool hasMore = true;
                var first = await FetchPageRowsAsync(tag, page, mindView).ConfigureAwait(false);
                var second = await FetchPageRowsAsync(tag, page + 1, mindView).ConfigureAwait(false);
                if (first.Rows.Count > 0 || second.Rows.Count > 0)
                {
                    rows.AddRange(first.Rows);
                    rows.AddRange(second.Rows);
                    // hasMore depends only on whether the second page was fetched, not on whether
                    // it had rows, so a page 2 that was fetched but came back empty still reports
                    // more.
                    hasMore = second.Ok;
                }
                else
                {
                    var third = await FetchPageRowsAsync(tag, page + 2, mindView).ConfigureAwait(false);
                    var fourth = await FetchPageRowsAsync(tag, page + 3, mindView).ConfigureAwait(false);
                    nextStart = page + 4;
                    rows.AddRange(third.Rows);
                    rows.AddRange(fourth.Rows);
                    // After four fetched pages with no rows the search stops reporting more;
                    // otherwise hasMore depends on whether the fourth fetch succeeded.
                    hasMore = rows.Count == 0 ? false : fourth.Ok;
                }
                Log("SearchTplPage 页面解析 rows=" + rows.Count + " nextStart=" + nextStart + " hasMore=" + hasMore);
                return _js.Serialize(new Dictionary<string, object>
                {
                    { "rows", rows },
                    { "hasMore", hasMore },
                    { "nextPage", nextStart }
                });
            }
            catch (Exception ex)
            {
                // Any exception on the page path is logged and control falls through to the
                // official search, whose result has no paging.
                Log("SearchTplPage 页面异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : "")
                    + " → 降级官方");
            }

            return await SearchOfficialResult(category, tag).ConfigureAwait(false);
        }

        // 取一页搜索页面并解析内嵌数据；页码非法或页面取不到时返回空且 Ok=false
        private async Task<(List<object> Rows, bool Ok)> FetchPageRowsAsync(string tag, int pageNum, bool mindView)
        {
            // Pages below 1 are never requested; for example page=0 makes the first fetch come
            // back empty with Ok=false, while the second fetch still reads page 1.
            if (pageNum < 1) return (new List<object>(), false);
            string html = await TemplateApi.FetchSearchHtmlAsync(_host, tag ?? "", pageNum).ConfigureAwait(false);
            // A null page body counts as a failure; a page that parses to zero rows still counts
            // as Ok=true.
            if (html == null) return (new List<object>(), false);
            return (ParseSsrRows(html, mindView), true);
        }

        // 官方搜索（getTemplateList）结果，无分页
        private async Task<string> SearchOfficialResult(string category, string tag)
        {
            try
            {
                string raw = await TemplateApi.SearchOfficialAsync(_host, category ?? "", tag ?? "").ConfigureAwait(false);
                // ParseLooseRows swallows parse errors, so a malformed response gives an empty
                // successful result here rather than an error JSON.
                var rows = ParseLooseRows(raw);
                Log("SearchOfficialResult 结果 rows=" + rows.Count);
                string json = _js.Serialize(new Dictionary<string, object>
                {
                    { "rows", rows },
                    { "hasMore", false }
                });
                Log("SearchOfficialResult 成功 rows=" + rows.Count + " hasMore=false");
                return json;
            }
            catch (Exception ex)
            {
                Log("SearchOfficialResult 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                // Tagged "SearchTpl" because both SearchTpl and the fallback in SearchTplPage end
                // up here.
                return IsAuthRequired(ex) ? AuthRequiredJson("SearchTpl") : ErrorJson(ex);
            }
        }

        // ===== 我的模板 =====
        // 后端返回：data.chartTemplates / data.total / data.pageInfo
        public async Task<string> GetMyTemplates(string tab, int page)
        {
            Log("GetMyTemplates tab=" + tab + " page=" + page);
            try
            {
                // Template pages are 20 rows, while GetMyFiles defaults to 60 and the other file
                // tabs use 30.
                const int pageSize = 20;
                string raw;
                // "fav" and "pub" each select their own endpoint; any other tab value, including
                // null, loads the used-templates list.
                if (tab == "fav") raw = await TemplateApi.GetFavFilesAsync(_host, page, pageSize).ConfigureAwait(false);
                else if (tab == "pub") raw = await TemplateApi.GetPublishAsync(_host, page, pageSize).ConfigureAwait(false);
                else raw = await TemplateApi.GetTemplateUsedAsync(_host, page, pageSize).ConfigureAwait(false);

                var json = BuildMyTemplatesJson(raw, page, pageSize, tab);
                Log("GetMyTemplates 成功 tab=" + tab);
                return json;
            }
            catch (Exception ex)
            {
                Log("GetMyTemplates 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetMyTemplates") : ErrorJson(ex);
            }
        }

        private string BuildMyTemplatesJson(string raw, int page, int pageSize, string tab)
        {
            var env = _js.DeserializeObject(raw) as Dictionary<string, object>;
            // A response that is not a JSON object throws, and the caller's catch turns that into
            // an error JSON.
            if (env == null) throw new InvalidOperationException("接口返回非 JSON");

            // ok/code 明示失败（如 code=3 鉴权失败）→ 抛鉴权异常，走「请先登录」
            if (env.ContainsKey("code") || env.ContainsKey("ok"))
            {
                bool okFlag = true;
                if (env.ContainsKey("ok"))
                {
                    // ok is read through its string form, so a boolean true and the text "true"
                    // both pass; a value that cannot be parsed leaves okFlag unchanged.
                    bool b; okFlag = bool.TryParse(Convert.ToString(env["ok"]), out b) ? b : okFlag;
                }
                if (env.ContainsKey("code"))
                {
                    string code = Convert.ToString(env["code"]);
                    // Only code 200 or 0 counts as success; for example code 3 marks a failure
                    // even when ok is true.
                    if (code != "200" && code != "0") okFlag = false;
                }
                if (!okFlag)
                {
                    string msg = env.ContainsKey("msg") ? Convert.ToString(env["msg"]) : "";
                    // A failure whose msg mentions authentication, authorization, login or token
                    // throws AuthRequiredException, which GetMyTemplates' catch sends through
                    // IsAuthRequired to the login-required JSON; any other failure throws a plain
                    // error carrying msg.
                    if (msg.Contains("鉴权") || msg.Contains("授权") || msg.Contains("登录") || msg.Contains("token"))
                        throw new TemplateApi.AuthRequiredException("登录已失效，请重新登录（" + msg + "）");
                    throw new InvalidOperationException("接口返回失败" + (string.IsNullOrEmpty(msg) ? "" : "：" + msg));
                }
            }

            object lst = null;
            double total = 0, pageCount = 0, curPage = 0;
            // When data exists but is not an object, the whole envelope is searched for rows and
            // paging instead; with no data key nothing is read and rows stay empty.
            var data = env.ContainsKey("data") ? (env["data"] as Dictionary<string, object> ?? env) : null;
            if (data != null)
            {
                string[] rowKeys = new string[] { "chartTemplates", "charts", "rows", "list", "data", "result" };
                foreach (var r in rowKeys) { if (data.ContainsKey(r)) { lst = data[r]; break; } }
                total = NumOf(data, "total");
                if (data.ContainsKey("pageInfo"))
                {
                    var pi = data["pageInfo"] as Dictionary<string, object>;
                    if (pi != null) { pageCount = NumOf(pi, "pageCount"); curPage = NumOf(pi, "curPage"); }
                }
            }
            // data 本身可能又是包装对象（兼容解析）
            var dict = lst as Dictionary<string, object>;
            // A matched value that is itself an object is unwrapped one more level, and its total
            // and pageInfo fill in only what the outer level left at 0.
            if (dict != null)
            {
                string[] rowKeys = new string[] { "chartTemplates", "charts", "rows", "list", "data", "result" };
                foreach (var r in rowKeys) { if (dict.ContainsKey(r)) { lst = dict[r]; break; } }
                if (total <= 0) total = NumOf(dict, "total");
                if (pageCount <= 0 && dict.ContainsKey("pageInfo"))
                {
                    var pi = dict["pageInfo"] as Dictionary<string, object>;
                    if (pi != null) { pageCount = NumOf(pi, "pageCount"); curPage = NumOf(pi, "curPage"); }
                }
            }

            var enumer = lst as IEnumerable;
            // The hasMore rule that follows: with pageInfo, pageCount 5 and curPage 4 gives true
            // and curPage 5 gives false; without pageInfo, total 45 on page 2 with 20 per page
            // gives 45 > 40, which is true, and a full page of 20 rows also counts as more.
            List<object> rows = enumer != null ? ParseRows(enumer, true) : new List<object>();

            // 后端 pageInfo{pageCount,curPage} 按 1 基：末页 curPage==pageCount。
            bool hasMore = pageCount > 0 ? (curPage < pageCount) : (total > page * pageSize || rows.Count >= pageSize);

            // 诊断日志：首行键集、行数、分页信息、tab
            try
            {
                Dictionary<string, object> firstDict = null;
                // Reads the raw source list, not the parsed rows, to log the first item's keys;
                // when that yields no object, the log shows the source's type name instead.
                var rowsIter = lst as IEnumerable;
                if (rowsIter != null) foreach (var it in rowsIter) { firstDict = it as Dictionary<string, object>; break; }
                Log("MyTplResp tab=" + tab + " page=" + page + " rows=" + rows.Count + " total=" + total
                    + " pageCount=" + pageCount + " curPage=" + curPage + " hasMore=" + hasMore
                    + (firstDict != null
                        ? " | keys=" + string.Join(",", firstDict.Keys) + " | cat=" + Str(firstDict, "category") + "/" + Str(firstDict, "categoryParent")
                        : " | rowsSource=" + (lst == null ? "null" : lst.GetType().Name)));
                // 行数不足一页时记录一段原始响应，便于定位后端字段形态
                if (rows.Count < pageSize) Log("MyTplRespRaw " + tab + " page" + page + " " + (raw.Length > 2500 ? raw.Substring(0, 2500) : raw));
                else if (tab == "pub" && page <= 2)
                    Log("MyTplRespRawTail pub page" + page + " " + (raw.Length > 700 ? raw.Substring(raw.Length - 700) : raw));
            }
            catch { }
            // Tracking the load is best effort; a failure here does not stop the result from being
            // returned.
            try
            {
                AnalyticsTracker.Track("template_my_load", ChannelProps(new Dictionary<string, object>
                {
                    { "sub_tab", tab ?? "" }, { "page", page }, { "count", rows.Count },
                    { "total", total }, { "has_more", hasMore }, { "success", true }
                }));
            }
            catch { }

            // Echoes the requested page, not curPage, so the front end pages by its own counter.
            return _js.Serialize(new Dictionary<string, object>
            {
                { "rows", rows }, { "total", total }, { "page", page }, { "hasMore", hasMore }
            });
        }

        private static double NumOf(Dictionary<string, object> d, string key)
        {
            double v;
            // Returns 0 for a null dictionary, a missing key, a null value or unparseable text,
            // which is why callers treat 0 as "not supplied", as in the total <= 0 check above.
            return d != null && d.ContainsKey(key) && d[key] != null && double.TryParse(Convert.ToString(d[key]), out v) ? v : 0;
        }

        // 宽松解析 data 下的行数组（兼容多层包装）；解析失败返回空列表
        private List<object> ParseLooseRows(string raw)
        {
            // Uses the same two-level key search as SearchOfficial, but any failure, including a
            // missing data object, yields an empty list instead of an error.
            var rows = new List<object>();
            try
            {
                var env = _js.DeserializeObject(raw) as Dictionary<string, object>;
                var data = env != null && env.ContainsKey("data") ? env["data"] as Dictionary<string, object> : null;
                if (data == null) return rows;

                object lst = null;
                string[] rowKeys = new string[] { "rows", "list", "data", "result" };
                foreach (var r in rowKeys) { if (data.ContainsKey(r)) { lst = data[r]; break; } }
                var wrap = lst as Dictionary<string, object>;
                if (wrap != null)
                {
                    foreach (var r in rowKeys) { if (wrap.ContainsKey(r)) { lst = wrap[r]; break; } }
                }
                var enumer = lst as IEnumerable;
                if (enumer != null) rows = ParseRows(enumer, false);
            }
            catch { }
            return rows;
        }

        // ===== 我的文稿 =====
        public async Task<string> GetMyFiles(string folderId, string tab, int page,
            int pageSize = 60, string sidx = "lastModify", string sort = "desc")
        {
            // An empty or null folder id means the root folder, both for the request and for the
            // folderId echoed in the result.
            string fid = string.IsNullOrEmpty(folderId) ? "root" : folderId;
            Log("GetMyFiles folderId=" + fid + " tab=" + tab + " page=" + page + " pageSize=" + pageSize + " sidx=" + sidx + " sort=" + sort);
            try
            {
                string raw = await TemplateApi.GetMyFilesAsync(_host, fid, page, pageSize, sidx, sort).ConfigureAwait(false);
                // A null tab is reported as "all" in the log and analytics of the built result.
                string json = BuildMyFilesJson(raw, fid, page, pageSize, tab ?? "all");
                Log("GetMyFiles 成功 folderId=" + fid + " tab=" + tab);
                return json;
            }
            catch (Exception ex)
            {
                Log("GetMyFiles 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetMyFiles") : ErrorJson(ex);
            }
        }

        // 分页结果：data = { folders:[], charts:[], pageInfo:{elementsCount,pageCount,curPage} }
        private string BuildMyFilesJson(string raw, string folderId, int page, int pageSize, string tab)
        {
            var env = _js.DeserializeObject(raw) as Dictionary<string, object>;
            if (env == null) throw new InvalidOperationException("接口返回非 JSON");

            // ok/code 明示失败（code=3 等鉴权失败）→ 抛鉴权异常，走前端「请先登录」
            if (env.ContainsKey("code") || env.ContainsKey("ok"))
            {
                bool okFlag = true;
                if (env.ContainsKey("ok"))
                {
                    bool b; okFlag = bool.TryParse(Convert.ToString(env["ok"]), out b) ? b : okFlag;
                }
                if (env.ContainsKey("code"))
                {
                    string code = Convert.ToString(env["code"]);
                    if (code != "200" && code != "0") okFlag = false;
                }
                if (!okFlag)
                {
                    string msg = env.ContainsKey("msg") ? Convert.ToString(env["msg"]) : "";
                    if (msg.Contains("鉴权") || msg.Contains("授权") || msg.Contains("登录") || msg.Contains("token"))
                        throw new TemplateApi.AuthRequiredException("登录已失效，请重新登录（" + msg + "）");
                    throw new InvalidOperationException("接口返回失败" + (string.IsNullOrEmpty(msg) ? "" : "：" + msg));
                }
            }

            // A missing or non-object data leaves folders and rows empty, so with no pageInfo
            // hasMore is false for any non-negative page.
            Dictionary<string, object> data = env.ContainsKey("data") ? env["data"] as Dictionary<string, object> : null;
            var rows = new List<object>();
            var folders = new List<object>();
            double total = 0, pageCount = 0, curPage = 0;

            if (data != null)
            {
                if (data.ContainsKey("charts"))
                {
                    var arr = data["charts"] as IEnumerable;
                    if (arr != null)
                    {
                        foreach (var it in arr)
                        {
                            var r = it as Dictionary<string, object>;
                            if (r == null) continue;
                            // 仅保留 orgId 为空的条目
                            if (!string.IsNullOrEmpty(Str(r, "orgId"))) continue;
                            string rid = Str(r, "chartId");
                            // Each chart kept here is recorded as non-collaborative and its title
                            // remembered, so IsCollabFile and FileNameOf can answer for it later;
                            // a chart with an empty title keeps any earlier name.
                            RecordCollab(rid, false);
                            RecordFileName(rid, Str(r, "title"));
                            rows.Add(new Dictionary<string, object>
                            {
                                { "chartId", rid },
                                { "title", Str(r, "title") },
                                { "img", FileRowImg(r) },
                                { "type", FileTypeOf(r) },
                                { "lastModify", Str(r, "lastModify") },
                                { "createTime", Str(r, "createTime") }
                            });
                        }
                    }
                }
                if (data.ContainsKey("folders"))
                {
                    var arr = data["folders"] as IEnumerable;
                    if (arr != null)
                    {
                        foreach (var it in arr)
                        {
                            var r = it as Dictionary<string, object>;
                            if (r == null) continue;
                            // Folders follow the same orgId rule as charts.
                            if (!string.IsNullOrEmpty(Str(r, "orgId"))) continue;
                            // itemCount is null when the key is absent and 0 when it is present
                            // but cannot be parsed.
                            folders.Add(new Dictionary<string, object>
                            {
                                { "folderId", Str(r, "folderId") },
                                { "title", Str(r, "title") },
                                { "itemCount", r.ContainsKey("itemCount") ? (object)NumOf(r, "itemCount") : null },
                                { "lastModify", Str(r, "lastModify") }
                            });
                        }
                    }
                }
                if (data.ContainsKey("pageInfo"))
                {
                    var pi = data["pageInfo"] as Dictionary<string, object>;
                    if (pi != null)
                    {
                        // total here comes from pageInfo.elementsCount; a top-level total is not
                        // read.
                        total = NumOf(pi, "elementsCount");
                        pageCount = NumOf(pi, "pageCount");
                        curPage = NumOf(pi, "curPage");
                    }
                }
            }

            // hasMore：pageInfo 存在按"当前页 < 总页数"判断；缺省时退化为按行数判断
            bool hasMore = pageCount > 0 ? (curPage < pageCount) : (total > page * pageSize || rows.Count >= pageSize);
            try
            {
                Log("MyFilesResp folderId=" + folderId + " tab=" + tab + " page=" + page + " rows=" + rows.Count
                    + " folders=" + folders.Count + " total=" + total + " pageCount=" + pageCount + " curPage=" + curPage + " hasMore=" + hasMore);
            }
            catch { }
            try
            {
                AnalyticsTracker.Track("my_files_load", ChannelProps(new Dictionary<string, object>
                {
                    { "folder_id", folderId ?? "" }, { "tab", tab ?? "" }, { "page", page },
                    { "count", rows.Count }, { "folders", folders.Count }, { "total", total },
                    { "has_more", hasMore }, { "success", true }
                }));
            }
            catch { }

            // Folders and chart rows are returned as separate arrays, and only rows is counted
            // against pageSize in the hasMore fallback.
            return _js.Serialize(new Dictionary<string, object>
            {
                { "folderId", folderId },
                { "folders", folders },
                { "rows", rows },
                { "total", total },
                { "page", page },
                { "hasMore", hasMore }
            });
        }

        // 文稿-历史
        public async Task<string> GetHistoryFiles(int page)
        {
            Log("GetHistoryFiles page=" + page);
            try
            {
                const int pageSize = 30;
                // The user id is fetched before the history list and passed to BuildFilesPageJson;
                // a failure in either call goes to the catch below.
                string myId = await TemplateApi.CurrentUserIdAsync(_host).ConfigureAwait(false);
                string raw = await TemplateApi.GetHistoryFilesAsync(_host, page, pageSize).ConfigureAwait(false);
                string json = BuildFilesPageJson(raw, page, pageSize, false, null, myId, false);
                Log("GetHistoryFiles 成功 page=" + page + " myId=" + myId);
                return json;
            }
            catch (Exception ex)
            {
                Log("GetHistoryFiles 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetHistoryFiles") : ErrorJson(ex);
            }
        }

        // 文稿-协作
        public async Task<string> GetCollabFiles(string folderId, int page)
        {
            Log("GetCollabFiles folderId=" + folderId + " page=" + page);
            try
            {
                // An empty folder id maps to root, the same default as GetMyFiles.
                if (string.IsNullOrEmpty(folderId)) folderId = "root";
                const int pageSize = 30;
                string raw = await TemplateApi.GetCollabFilesAsync(_host, folderId, page, pageSize).ConfigureAwait(false);
                // This is the only tab that passes true for both boolean arguments of
                // BuildFilesPageJson; the history, favorites and my-collaboration tabs pass false
                // for both.
                string json = BuildFilesPageJson(raw, page, pageSize, true, null, null, true);
                Log("GetCollabFiles 成功 page=" + page);
                return json;
            }
            catch (Exception ex)
            {
                Log("GetCollabFiles 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetCollabFiles") : ErrorJson(ex);
            }
        }

        // 文稿-图表收藏
        public async Task<string> GetFavFiles(int page)
        {
            Log("GetFavFiles page=" + page);
            try
            {
                const int pageSize = 30;
                string raw = await TemplateApi.GetFavChartFilesAsync(_host, page, pageSize).ConfigureAwait(false);
                string json = BuildFilesPageJson(raw, page, pageSize, false, null, null, false);
                Log("GetFavFiles 成功 page=" + page);
                return json;
            }
            catch (Exception ex)
            {
                Log("GetFavFiles 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetFavFiles") : ErrorJson(ex);
            }
        }

        // 文稿-我协作的
        public async Task<string> GetMyCollab(string folderId, int page)
        {
            Log("GetMyCollab folderId=" + folderId + " page=" + page);
            try
            {
                // An empty folder id maps to root, as in GetCollabFiles.
                if (string.IsNullOrEmpty(folderId)) folderId = "root";
                const int pageSize = 30;
                string raw = await TemplateApi.GetMyCollabAsync(_host, folderId, page, pageSize).ConfigureAwait(false);
                string json = BuildFilesPageJson(raw, page, pageSize, false, null, null, false);
                Log("GetMyCollab 成功 page=" + page);
                return json;
            }
            catch (Exception ex)
            {
                Log("GetMyCollab 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetMyCollab") : ErrorJson(ex);
            }
        }

    }
}
