/*
 * Wraps the site's template, personal file, collaboration, quick access, trash and folder
 * endpoints as thin methods, each of which names a path and a set of name/value pairs. Every call
 * goes through Send. Send gets the login cookie through GetAuthAsync, builds a query string for
 * GET or a form body for POST, sends through the shared HTTP client and returns the raw response
 * body. Login state lives in static fields under one lock. GetAuthAsync fills it by reading
 * cookies through a temporary WebView2 on the UI thread, and Send clears it whenever the site
 * reports 401. SearchOfficialAsync skips login, and FetchSearchHtmlAsync bypasses Send and sends
 * no cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SyraBex.Shared.Net;

namespace SyraBex.Shared
{
    /// <summary>
    /// 绘图工作台（模板库 / 我的文件 / 回收站 / 模板使用与付费）调用的站点接口。
    /// 用户身份：主站 WebView2 cookie 里的 token，以 Cookie 头随请求发送；
    /// 站点回 code=401（或 HTTP 401）即抛 AuthRequiredException，由桥返回「请先登录」。
    /// </summary>
    public static class TemplateApi
    {
        /// <summary>未登录或登录已失效。</summary>
        public sealed class AuthRequiredException : Exception
        {
            public AuthRequiredException(string message) : base(message) { }
        }

        private static readonly object _authLock = new object();
        /// <summary>
        /// Null means the cookie has not been read yet; once set, it is reused until ClearAuthCache
        /// runs.
        /// </summary>
        private static Tuple<string, string> _auth;   // (Cookie 头, token)
        /// <summary>
        /// This may cache an empty string when the user info lacks a userId, and it is cleared
        /// together with _auth.
        /// </summary>
        private static string _userId;

        /// <summary>清掉缓存的 cookie 与用户 id，下次调用重新从 WebView2 读取。</summary>
        public static void ClearAuthCache()
        {
            lock (_authLock) { _auth = null; _userId = null; }
        }

        /// <summary>文件缩略图地址：绝对地址原样返回，站内相对路径补站点前缀；无缩略图返回空串。</summary>
        public static string FileThumbUrl(string thumbnail, string chartId)
        {
            // A null or empty thumbnail returns an empty string even when chartId is given.
            if (string.IsNullOrEmpty(thumbnail)) return "";
            if (thumbnail.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || thumbnail.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || thumbnail.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return thumbnail;
            // For a relative path, leading slashes are dropped and chartId is appended with ? or
            // &, depending on whether a query already exists; e.g. "/img/a.png?v=2" with chartId
            // "x1" gives SiteBaseUrl + "/img/a.png?v=2&chartId=x1".
            return Config.SiteBaseUrl + "/" + thumbnail.TrimStart('/') + (string.IsNullOrEmpty(chartId) ? "" : (thumbnail.IndexOf('?') >= 0 ? "&" : "?") + "chartId=" + Uri.EscapeDataString(chartId));
        }

        /// <summary>主站 cookie：(Cookie 头, token)。没有 token 视为未登录。
        /// 临时 WebView2 在 UI 线程上创建（与导入文件读 cookie 的做法相同）。</summary>
        public static async Task<Tuple<string, string>> GetAuthAsync(IWebViewHost host)
        {
            // A cached value returns without touching the UI thread. The check here and the store
            // below are separate lock sections, so concurrent first calls may each read cookies
            // and the last store wins.
            lock (_authLock) { if (_auth != null) return _auth; }
            // The WebView2 work runs inside a UI-thread callback, so its result comes back through
            // this completion source instead of being awaited directly.
            var tcs = new TaskCompletionSource<Tuple<string, string>>();
            host.InvokeOnUiThread(async () =>
            {
                try
                {
                    var env = await host.GetSharedWebView2EnvAsync();
                    // The throwaway WebView2 is created on the shared environment only to reach
                    // its cookie manager, and it is disposed once the cookies are read.
                    using (var tmp = new Microsoft.Web.WebView2.WinForms.WebView2())
                    {
                        await tmp.EnsureCoreWebView2Async(env);
                        var cookies = await tmp.CoreWebView2.CookieManager.GetCookiesAsync(Config.SiteBaseUrl + "/");
                        // Only a cookie named exactly "token" counts as a login; if the cookie
                        // list is null, the token is null.
                        string token = cookies?.FirstOrDefault(c => c.Name == "token")?.Value;
                        // A null result means no login. Otherwise Item1 joins every site cookie as
                        // name=value pairs separated by "; " for the Cookie header, and Item2
                        // keeps the token alone.
                        tcs.TrySetResult(string.IsNullOrEmpty(token) ? null
                            : Tuple.Create(string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value)), token));
                    }
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });
            // An exception set inside the callback is rethrown here; ConfigureAwait(false) lets
            // the rest continue off the UI thread.
            var auth = await tcs.Task.ConfigureAwait(false);
            // A missing token is not cached, so the next call reads the cookies again.
            if (auth == null) throw new AuthRequiredException("未登录，请先登录");
            lock (_authLock) _auth = auth;
            return auth;
        }

        public static async Task<string> CurrentUserIdAsync(IWebViewHost host)
        {
            lock (_authLock) { if (_userId != null) return _userId; }
            // This goes through Get and therefore needs a login; it can throw
            // AuthRequiredException before any user info is parsed.
            var root = new JavaScriptSerializer().DeserializeObject(await Get(host, "/api/personal/user/info").ConfigureAwait(false)) as Dictionary<string, object>;
            var data = root != null && root.TryGetValue("data", out object d) ? d as Dictionary<string, object> : null;
            // A missing data object or userId yields an empty string, which is cached like a real
            // id until ClearAuthCache runs.
            string id = data != null && data.TryGetValue("userId", out object u) ? Convert.ToString(u) : "";
            lock (_authLock) _userId = id;
            return id;
        }

        // ===== 模板 =====
        public static Task<string> SearchOfficialAsync(IWebViewHost host, string category, string keyword)
            => Send(host, HttpMethod.Get, "/api/template/list", false, "category", category, "keyword", keyword);

        /// <summary>模板搜索页（服务端渲染，内嵌数据）；该页不存在时返回 null。</summary>
        public static async Task<string> FetchSearchHtmlAsync(IWebViewHost host, string tag, int page)
        {
            // A null tag becomes empty and the tag is URL-escaped as a path segment; the page goes
            // in the query, and no cookie is attached.
            string url = Config.TemplateSearchPrefix + Uri.EscapeDataString(tag ?? "") + "?page=" + page;
            using (var resp = await HttpFactory.Shared.GetAsync(url).ConfigureAwait(false))
                return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
        }

        public static Task<string> GetTemplateUsedAsync(IWebViewHost host, int page, int pageSize) => MyTemplates(host, "used", page, pageSize);
        public static Task<string> GetFavFilesAsync(IWebViewHost host, int page, int pageSize) => MyTemplates(host, "fav", page, pageSize);
        public static Task<string> GetPublishAsync(IWebViewHost host, int page, int pageSize) => MyTemplates(host, "pub", page, pageSize);
        /// <summary>
        /// A single endpoint serves the used, favourite and published lists, chosen by the tab
        /// value.
        /// </summary>
        private static Task<string> MyTemplates(IWebViewHost host, string tab, int page, int pageSize)
            => Get(host, "/api/template/mine", "tab", tab, "page", page.ToString(), "pageSize", pageSize.ToString());

        public static Task<string> CloneCheckAsync(IWebViewHost host, string chartId) => Get(host, "/api/template/clone_check", "chartId", chartId);
        public static Task<string> CreatePreOrderAsync(IWebViewHost host, string chartId) => Post(host, "/api/template/create_preorder", "chartId", chartId);
        public static Task<string> PollOrderStatusAsync(IWebViewHost host, string uuid) => Get(host, "/api/template/order_status", "uuid", uuid);
        public static Task<string> DiagramCreateAsync(IWebViewHost host, string templateId, string category, string folderId)
            => Post(host, "/api/template/diagram_create", "templateId", templateId, "category", category, "folderId", string.IsNullOrEmpty(folderId) ? "root" : folderId);
        public static Task<string> FavouriteTemplateAsync(IWebViewHost host, string chartId) => Post(host, "/api/template/favourite", "chartId", chartId);
        public static Task<string> LikeTemplateAsync(IWebViewHost host, string chartId) => Post(host, "/api/template/like", "chartId", chartId);

        // ===== 我的文件 =====
        public static Task<string> GetMyFilesAsync(IWebViewHost host, string folderId, int page, int pageSize, string sidx, string sort)
            => Get(host, "/api/personal/folder/list", "folderId", folderId, "page", page.ToString(), "pageSize", pageSize.ToString(), "sidx", sidx, "sort", sort);
        public static Task<string> GetAllFolderDataAsync(IWebViewHost host) => Get(host, "/api/personal/folder/all");
        public static Task<string> GetHistoryFilesAsync(IWebViewHost host, int page, int pageSize) => Get(host, "/api/personal/chart/history", "page", page.ToString(), "pageSize", pageSize.ToString());
        public static Task<string> GetFavChartFilesAsync(IWebViewHost host, int page, int pageSize) => Get(host, "/api/personal/chart/fav", "page", page.ToString(), "pageSize", pageSize.ToString());
        public static Task<string> GetCollabFilesAsync(IWebViewHost host, string folderId, int page, int pageSize) => Colla(host, "shared", folderId, page, pageSize);
        public static Task<string> GetMyCollabAsync(IWebViewHost host, string folderId, int page, int pageSize) => Colla(host, "mine", folderId, page, pageSize);
        /// <summary>
        /// The scope value "shared" or "mine" selects between the two collaboration lists on one
        /// endpoint.
        /// </summary>
        private static Task<string> Colla(IWebViewHost host, string scope, string folderId, int page, int pageSize)
            => Get(host, "/api/personal/colla/list", "scope", scope, "folderId", folderId, "page", page.ToString(), "pageSize", pageSize.ToString());
        public static Task<string> SearchFileByNameAsync(IWebViewHost host, string searchName, string type, int page)
            => Get(host, "/api/personal/chart/search", "name", searchName, "type", type, "page", page.ToString());
        public static Task<string> GetChartInfoAsync(IWebViewHost host, string chartId) => Get(host, "/api/personal/chart/info", "chartId", chartId);
        public static Task<string> RenameChartAsync(IWebViewHost host, string chartId, string title) => Post(host, "/api/personal/chart/rename", "chartId", chartId, "title", title);
        /// <summary>
        /// A single id is sent through the batch trash endpoint as the whole chartIds value.
        /// </summary>
        public static Task<string> TrashChartAsync(IWebViewHost host, string chartId) => TrashChartBatchAsync(host, chartId);
        public static Task<string> TrashChartBatchAsync(IWebViewHost host, string fileIds) => Post(host, "/api/personal/chart/trash", "chartIds", fileIds);
        public static Task<string> MoveFileAsync(IWebViewHost host, string chartId, string targetFolderId) => BatchOperationAsync(host, chartId, "move", targetFolderId);
        public static Task<string> CopyFileAsync(IWebViewHost host, string chartId, string targetFolderId) => BatchOperationAsync(host, chartId, "copy", targetFolderId);
        public static Task<string> BatchOperationAsync(IWebViewHost host, string fileIds, string type, string targetFolderId)
            => Post(host, "/api/personal/chart/batch", "chartIds", fileIds, "type", type == "copy" ? "copy" : "move", "folderId", string.IsNullOrEmpty(targetFolderId) ? "root" : targetFolderId);
        public static Task<string> QuitCollaAsync(IWebViewHost host, string chartId) => Post(host, "/api/personal/colla/quit", "chartId", chartId);
        public static Task<string> GetShortAccessAsync(IWebViewHost host) => Get(host, "/api/personal/short_access/list");
        public static Task<string> AddShortAccessAsync(IWebViewHost host, string chartId) => Post(host, "/api/personal/short_access/add", "chartId", chartId);
        public static Task<string> RemoveShortAccessAsync(IWebViewHost host, string chartId) => Post(host, "/api/personal/short_access/remove", "chartId", chartId);

        // ===== 回收站 / 文件夹 =====
        public static Task<string> GetTrashFilesAsync(IWebViewHost host, int page, int pageSize) => Get(host, "/api/personal/trash/list", "page", page.ToString(), "pageSize", pageSize.ToString());
        public static Task<string> RestoreTrashAsync(IWebViewHost host, string fileId) => Post(host, "/api/personal/trash/restore", "chartId", fileId);
        public static Task<string> RemoveFromTrashAsync(IWebViewHost host, string fileId) => Post(host, "/api/personal/trash/remove", "chartId", fileId);
        /// <summary>
        /// This request has no parameters, so it posts an empty form body.
        /// </summary>
        public static Task<string> RemoveFromTrashAllAsync(IWebViewHost host) => Post(host, "/api/personal/trash/clear");
        public static Task<string> CreateFolderAsync(IWebViewHost host, string title, string parentId)
            => Post(host, "/api/personal/folder/create", "title", title, "parentId", string.IsNullOrEmpty(parentId) ? "root" : parentId);
        public static Task<string> RenameFolderAsync(IWebViewHost host, string folderId, string title) => Post(host, "/api/personal/folder/rename", "folderId", folderId, "title", title);
        public static Task<string> TrashFolderAsync(IWebViewHost host, string folderId) => Post(host, "/api/personal/folder/trash", "folderId", folderId);
        public static Task<string> RestoreFolderAsync(IWebViewHost host, string folderId) => Post(host, "/api/personal/folder/restore", "folderId", folderId);
        public static Task<string> RemoveFolderFromTrashAsync(IWebViewHost host, string folderId) => Post(host, "/api/personal/folder/remove", "folderId", folderId);

        // ===== HTTP =====
        private static Task<string> Get(IWebViewHost host, string path, params string[] kv) => Send(host, HttpMethod.Get, path, true, kv);
        /// <summary>
        /// Get and Post always require a login; only SearchOfficialAsync calls Send with needAuth
        /// false.
        /// </summary>
        private static Task<string> Post(IWebViewHost host, string path, params string[] kv) => Send(host, HttpMethod.Post, path, true, kv);

        /// <summary>kv 为「名, 值」成对参数：GET 拼到查询串，POST 作表单体。needAuth 时带上 cookie，没有 token 直接抛未登录。</summary>
        private static async Task<string> Send(IWebViewHost host, HttpMethod method, string path, bool needAuth, params string[] kv)
        {
            // Auth is resolved before the request is built, so a missing token throws
            // AuthRequiredException without calling the endpoint.
            var auth = needAuth ? await GetAuthAsync(host).ConfigureAwait(false) : null;
            var form = new StringBuilder();
            // Pairs are read two at a time, a trailing name without a value is dropped, and null
            // values become empty; e.g. {"page","2","sort",null} gives page=2&sort=.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                form.Append(form.Length > 0 ? "&" : "").Append(Uri.EscapeDataString(kv[i])).Append('=').Append(Uri.EscapeDataString(kv[i + 1] ?? ""));
            // GET puts the pairs in the URL, and other methods send them as the body below.
            string url = Config.SiteBaseUrl + path + (method == HttpMethod.Get && form.Length > 0 ? "?" + form : "");
            using (var req = new HttpRequestMessage(method, url))
            {
                if (method != HttpMethod.Get)
                    req.Content = new StringContent(form.ToString(), Encoding.UTF8, "application/x-www-form-urlencoded");
                if (auth != null) req.Headers.TryAddWithoutValidation("Cookie", auth.Item1);
                using (var resp = await HttpFactory.Shared.SendAsync(req).ConfigureAwait(false))
                {
                    // The body is read before the status check, so a 200 response whose JSON code
                    // is 401 is also treated as a lost login.
                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Either an HTTP 401 or a JSON code of 401 drops the cached cookie and user
                    // id, so the next call reads the cookies afresh.
                    if ((int)resp.StatusCode == 401 || CodeOf(body) == "401")
                    {
                        ClearAuthCache();
                        throw new AuthRequiredException("登录已失效，请重新登录");
                    }
                    // Other failures throw with the status and path, and the body is discarded.
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException("HTTP " + (int)resp.StatusCode + " " + path);
                    // The raw JSON text goes back to the caller, which parses it itself.
                    return body;
                }
            }
        }

        /// <summary>
        /// Returns the top-level code field as a string. It returns an empty string for non-JSON
        /// text, a non-object root or a missing code, so an HTML error page falls through to the
        /// HTTP status check.
        /// </summary>
        private static string CodeOf(string body)
        {
            try
            {
                var root = new JavaScriptSerializer().DeserializeObject(body ?? "") as Dictionary<string, object>;
                return root != null && root.TryGetValue("code", out object c) ? Convert.ToString(c) : "";
            }
            catch { return ""; }
        }
    }
}
