/*
 * Keeps the add-in's WebView2 windows working against the site: it keeps the local login state in
 * step with the site, opens editor pages in dialog shells with a per-view bridge, and turns page
 * downloads and imported definitions into cloud files or document inserts. Editor URLs are
 * recognised from their path prefix in EditorRoutes, and that same parsing decides editor type,
 * file id and in-place page switching. Site calls go through SiteApiAsync, and every result is
 * read with CodeOf, DataOf and JsonStr. Login checks run after each successful site navigation,
 * and logout or expiry always ends in ClearLoginState. Blank-page healing and the in-place switch
 * lock are shared state that these navigation handlers set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyraBex.Shared.Offline;

namespace SyraBex.Shared
{
    /// <summary>WebViewHostBase：登录态、编辑器地址、弹窗导航与侧栏、下载、导入 / 新建、文件关联。</summary>
    public partial class WebViewHostBase : IWebViewHost, IFileAssociationHost
    {
        /// <summary>
        /// One shared serializer with the length cap lifted, so large profile, chart or definition
        /// JSON does not fail on the default maximum length.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // 编辑器路由（与 TemplateLibraryBridge.EditorUrlOf 同一套）：路径前缀 → 编辑器类型
        private static readonly string[][] EditorRoutes =
        {
            new[] { "/mindmap/", "mind" }, new[] { "/outline/", "outline" },
            new[] { "/markdown_editor/", "markdown" }, new[] { "/diagraming/", "flow" },
        };

        // 白屏自愈只重载一次（按 CoreWebView2 记）
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CoreWebView2, object> _blankHealed =
            new System.Runtime.CompilerServices.ConditionalWeakTable<CoreWebView2, object>();

        // 就地换页锁：编辑器页内跳到另一文件、已请求就地切换容器时置位；导航发出或切换被放弃时解除
        private bool _navigationLocked;

        /// <summary>待注入 AI 页的提示词（旧版弹窗在页面加载后注入）。</summary>
        public string AiPrompt { get; set; }

        // ======== 编辑器地址 ========

        private static string EditorPathOf(string url)
        {
            Uri u;
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                ? u.AbsolutePath : "";
        }

        /// <summary>站点编辑器页（导图 / 大纲 / Markdown / 流程图）且带文件 id。</summary>
        public static bool IsNativeEditorUrl(string url)
        {
            // True only when a route prefix matches and a non-empty id segment follows it, so a
            // bare "/mindmap/" is not an editor URL.
            return !string.IsNullOrEmpty(FileIdOfEditorUrl(url));
        }

        /// <summary>免登录临时绘图页（/thirds/editortry）。</summary>
        public static bool IsTmpEditorUrl(string url)
        {
            // Matches on the path alone, so the host is not checked here and query strings do not
            // matter.
            return EditorPathOf(url).StartsWith("/thirds/editortry", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>编辑器地址里的文件 id；不是编辑器地址返回空串。</summary>
        public static string FileIdOfEditorUrl(string url)
        {
            // The id is the first segment after the matched prefix. Example:
            // "/outline/abc123/view" gives "abc123", and "/outline/" gives "".
            string path = EditorPathOf(url);
            var route = EditorRoutes.FirstOrDefault(r => path.StartsWith(r[0], StringComparison.OrdinalIgnoreCase));
            return route == null ? "" : path.Substring(route[0].Length).Split('/')[0];
        }

        /// <summary>编辑器类型：mind / outline / markdown / flow；不是编辑器地址返回 null。</summary>
        public static string EditorTypeOfUrl(string url)
        {
            // Returns the second element of the first matching route, or null when no prefix
            // matches (FirstOrDefault on strings).
            string path = EditorPathOf(url);
            return EditorRoutes.Where(r => path.StartsWith(r[0], StringComparison.OrdinalIgnoreCase)).Select(r => r[1]).FirstOrDefault();
        }

        /// <summary>
        /// Public pass-through so other classes can build editor URLs with the same mapping.
        /// </summary>
        public static string EditorPrefixPublic(string category, bool teamSpace) => EditorPrefix(category, teamSpace);

        // 按图类（flowbase / mind_free / outline / markdown …）取编辑器路径前缀；团队空间文件走同一路由
        private static string EditorPrefix(string category, bool teamSpace)
        {
            // Any category starting with "mind" (for example "mind_free") maps to the mind map
            // editor. A null, empty or unknown category falls through to "/diagraming/", and
            // teamSpace does not change the result.
            string c = (category ?? "").ToLowerInvariant();
            if (c.StartsWith("mind")) return "/mindmap/";
            if (c == "outline") return "/outline/";
            if (c == "markdown") return "/markdown_editor/";
            return "/diagraming/";
        }

        // 内嵌图另存新建的图类：原图地址能认出编辑器类型就用它，否则用元数据里的类型
        private static string ImportCategoryOfUrl(string url, string type)
        {
            // The URL wins over the metadata type. Example: a "/mindmap/" URL gives "mind", which
            // becomes "mind_free". A non-editor URL with a null type gives "flow", and "outline"
            // passes through unchanged.
            string t = EditorTypeOfUrl(url) ?? type;
            return t == "mind" ? "mind_free" : (string.IsNullOrEmpty(t) ? "flow" : t);
        }

        // ======== JSON / 日志小工具（JavaScriptSerializer） ========

        private static Dictionary<string, string> ParseSimpleJson(string json)
        {
            // Flattens a top-level JSON object to strings: null values become "", and other values
            // go through Convert.ToString. Bad JSON or a non-object root yields an empty
            // dictionary instead of throwing.
            var dict = new Dictionary<string, string>();
            try
            {
                var obj = _json.DeserializeObject(json ?? "") as Dictionary<string, object>;
                if (obj != null)
                    foreach (var kv in obj) dict[kv.Key] = kv.Value == null ? "" : Convert.ToString(kv.Value);
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// A null dictionary serializes as an empty object "{}".
        /// </summary>
        private static string BuildSimpleJson(Dictionary<string, string> dict) => _json.Serialize(dict ?? new Dictionary<string, string>());

        /// <summary>字符串 → JS 字符串字面量（含引号）。</summary>
        private static string EscapeJsStringLiteral(string s) => _json.Serialize(s ?? "");

        /// <summary>
        /// Missing key, null value or a null dictionary all read as "", so callers can compare
        /// against "" without null checks.
        /// </summary>
        private static string JsonStr(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Appends one UTF-8 line with a millisecond timestamp under AppDataPath. Any IO error is
        /// swallowed so logging can never break a caller.
        /// </summary>
        private static void AppendLog(string file, string msg)
        {
            try { File.AppendAllText(Path.Combine(AppDataPath, file), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Login-state diagnostics go to login_check.log, with short tags such as NO_TOKEN or
        /// USER_INFO_401.
        /// </summary>
        private static void TryLogLoginCheck(string msg) => AppendLog("login_check.log", msg);

        /// <summary>
        /// Site navigations seen in NavigateWithBridge are logged to tpl_nav.log.
        /// </summary>
        private static void LogTplNav(string msg) => AppendLog("tpl_nav.log", msg);

        /// <summary>站点地址：与配置的 SiteBaseUrl 同协议、主机、端口，或主机为 syrabex.com 及其子域。</summary>
        public static bool IsSiteUrl(string url)
        {
            // Relative or malformed URLs are never site URLs.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u)) return false;
            string host = u.Host.ToLowerInvariant();
            // The first test compares scheme, host and port with SiteBaseUrl. The second accepts
            // the bare domain or a true subdomain: "a.syrabex.com" matches, but "notsyrabex.com"
            // does not, because the suffix must include the leading dot.
            return (Uri.TryCreate(Config.SiteBaseUrl, UriKind.Absolute, out var site)
                    && Uri.Compare(u, site, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                || host == "syrabex.com" || host.EndsWith(".syrabex.com", StringComparison.Ordinal);
        }

        // ======== 站点接口 ========

        /// <summary>带 Cookie 调站点接口，返回 {code,msg,data}；form 非空时 POST 表单。HTTP 非 2xx 且无 code 时以状态码为 code。</summary>
        private static async Task<Dictionary<string, object>> SiteApiAsync(string path, string cookie, string form = null)
        {
            // GET when form is null, otherwise POST. The path is appended directly to SiteBaseUrl,
            // so it must start with "/".
            using (var req = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, Config.SiteBaseUrl + path))
            {
                if (form != null) req.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
                // The raw Cookie string is added without header validation, so it is sent exactly
                // as built by the caller.
                req.Headers.TryAddWithoutValidation("Cookie", cookie ?? "");
                using (var resp = await Net.HttpFactory.Shared.SendAsync(req).ConfigureAwait(false))
                {
                    Dictionary<string, object> root = null;
                    // A body that is not a JSON object (an HTML error page, for example) leaves
                    // root null, and it is replaced by an empty dictionary below.
                    try { root = _json.DeserializeObject(await resp.Content.ReadAsStringAsync().ConfigureAwait(false)) as Dictionary<string, object>; } catch { }
                    root = root ?? new Dictionary<string, object>();
                    // The HTTP status is used only when the body has no code of its own. Example:
                    // a 502 HTML page gives code 502, while a 500 response whose JSON says code
                    // 200 keeps 200.
                    if (!root.ContainsKey("code")) root["code"] = (int)resp.StatusCode;
                    return root;
                }
            }
        }

        /// <summary>
        /// The code goes through its string form, so a numeric or string "code" both parse. A
        /// missing or non-numeric code gives 0, which every caller treats as failure.
        /// </summary>
        private static int CodeOf(Dictionary<string, object> r)
        {
            int code;
            return int.TryParse(JsonStr(r, "code"), out code) ? code : 0;
        }

        /// <summary>
        /// Null when there is no "data" key or when data is not a JSON object (for example an array
        /// or a string).
        /// </summary>
        private static Dictionary<string, object> DataOf(Dictionary<string, object> r)
        {
            object d;
            return r != null && r.TryGetValue("data", out d) ? d as Dictionary<string, object> : null;
        }

        // ======== 登录态 ========

        /// <summary>
        /// 读 WebView2 Cookie 里的 token，调 user/info 与 vip/info 刷新登录名、资料、会员、头像；
        /// 没有 token 或站点回 401 时清掉本地登录态。从未登录变为已登录时触发 LoginAction。
        /// </summary>
        public async Task CheckLoginStateAsync(CoreWebView2 core)
        {
            // Skipped while LogoutAsync runs, so a late page load cannot re-populate state that
            // logout is clearing.
            if (core == null || _isLoggingOut) return;
            try
            {
                // Reads cookies for the site root so path-scoped cookies under "/" are included.
                var cookies = await core.CookieManager.GetCookiesAsync(Config.SiteBaseUrl + "/");
                string token = cookies?.FirstOrDefault(c => c.Name == "token")?.Value;
                if (string.IsNullOrEmpty(token))
                {
                    // Without a token, local state is cleared only if a user was shown as logged
                    // in. Repeated checks while logged out do nothing.
                    if (!string.IsNullOrEmpty(LoginUserName)) { TryLogLoginCheck("NO_TOKEN"); ClearLoginState(); RefreshLoginButton(); }
                    return;
                }
                // All site cookies, not just the token, are replayed in the Cookie header for the
                // API calls.
                string cookie = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
                var user = await SiteApiAsync("/api/personal/user/info", cookie);
                var data = DataOf(user);
                // Only an explicit 401 logs the user out. Any other non-200 code or a missing data
                // object keeps the current local state and just logs the code.
                if (CodeOf(user) == 401) { TryLogLoginCheck("USER_INFO_401"); ClearLoginState(); RefreshLoginButton(); return; }
                if (CodeOf(user) != 200 || data == null) { TryLogLoginCheck("USER_INFO_CODE:" + CodeOf(user)); return; }

                string userId = JsonStr(data, "userId");
                // A change means either nobody was logged in locally or a different userId came
                // back. The template auth cache is cleared before new data is stored, and
                // LoginAction fires only at the end.
                bool changed = string.IsNullOrEmpty(LoginUserName) || userId != CurrentUserId;
                if (changed) TemplateApi.ClearAuthCache();
                CurrentUserId = userId;
                LoginProfileJson = _json.Serialize(data);
                // A missing "orgs" entry is stored as an empty array "[]".
                SetOrgsJson(data.ContainsKey("orgs") ? _json.Serialize(data["orgs"]) : "[]");
                await SaveAvatarAsync(JsonStr(data, "avatar"), cookie);
                var vip = await SiteApiAsync("/api/personal/vip/info", cookie);
                // VIP data is overwritten only on success. A failed vip/info call keeps the
                // previous LoginVipJson.
                if (CodeOf(vip) == 200 && DataOf(vip) != null) LoginVipJson = _json.Serialize(DataOf(vip));
                // The name is set after profile, orgs, avatar and VIP are stored, so the login
                // button refresh that follows sees them all.
                LoginUserName = JsonStr(data, "fullName");
                RefreshLoginButton();
                // LoginAction exceptions are swallowed so a subscriber cannot turn a successful
                // check into a CHECK_FAIL log.
                if (changed) try { LoginAction?.Invoke(); } catch { }
            }
            catch (Exception ex) { TryLogLoginCheck("CHECK_FAIL:" + ex.Message); }
        }

        // 头像地址变了（或本地还没有头像图）时下载到 avatar.png；无头像时删掉旧图
        private async Task SaveAvatarAsync(string avatar, string cookie)
        {
            // Skips work when the URL is unchanged and either there is no avatar or the image is
            // already on disk. Example: same URL but avatar.png missing, so it downloads again.
            if (avatar == LoginAvatarUrl && (avatar == "" || File.Exists(AvatarImageFile))) return;
            // The URL is recorded before downloading. A failed download leaves no file, so the
            // next check retries through the File.Exists test above.
            LoginAvatarUrl = avatar;
            try
            {
                if (avatar == "") { File.Delete(AvatarImageFile); return; }
                // Avatar values not starting with "http" are treated as site-relative and resolved
                // through Config.Url.
                string url = avatar.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? avatar : Config.Url(avatar);
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // The session cookie is attached only for site hosts, so it is not sent to
                    // other avatar hosts.
                    if (IsSiteUrl(url)) req.Headers.TryAddWithoutValidation("Cookie", cookie);
                    // A non-success response leaves any existing avatar.png untouched.
                    using (var resp = await Net.HttpFactory.Shared.SendAsync(req))
                        if (resp.IsSuccessStatusCode) File.WriteAllBytes(AvatarImageFile, await resp.Content.ReadAsByteArrayAsync());
                }
            }
            catch (Exception ex) { TryLogLoginCheck("AVATAR_SAVE_FAIL:" + ex.Message); }
        }

        /// <summary>清掉本地登录态（登录名、头像、资料、会员、uid、空间与团队选择）及接口 Cookie 缓存。</summary>
        public static void ClearLoginState()
        {
            // Backing fields are reset directly here. The orgs value goes back to the empty array
            // rather than "".
            _loginUserName = "";
            _loginAvatarUrl = "";
            _currentUserId = "";
            _loginOrgsJson = "[]";
            // Each cache file is deleted on its own, so one locked or missing file does not stop
            // the rest.
            foreach (var f in new[] { LoginNameCacheFile, LoginAvatarCacheFile, ProfileFile, VipFile, UserIdFile, OrgsFile,
                                      AvatarImageFile, SelectedSpaceFile, SelectedTeamFile, TeamSpaceUrlFile })
                try { File.Delete(f); } catch { }
            // The team-space group id cache is shared, so it is cleared under its own lock.
            lock (_teamSpaceGroupIdCache) _teamSpaceGroupIdCache.Clear();
            // Each downstream notification is guarded separately, so clearing local state always
            // completes.
            try { TemplateApi.ClearAuthCache(); } catch { }
            try { LoginStateSync.MarkLocalChange(); } catch { }
            try { AnalyticsTracker.RefreshMemberState(); } catch { }
        }

        /// <summary>退出登录：带 Cookie 调 login/out 清站点会话，删掉 WebView2 里的站点 Cookie，再清本地登录态。</summary>
        public async Task LogoutAsync()
        {
            // Re-entrancy guard. It also makes CheckLoginStateAsync return early until the finally
            // block resets it.
            if (_isLoggingOut) return;
            _isLoggingOut = true;
            // A temporary WebView2 on the shared environment gives access to the same cookie store
            // even when no browser window is open.
            var tmp = new WebView2();
            try
            {
                await tmp.EnsureCoreWebView2Async(await GetSharedWebView2EnvAsync());
                var cm = tmp.CoreWebView2.CookieManager;
                var cookies = await cm.GetCookiesAsync(Config.SiteBaseUrl + "/");
                // A failed logout call is only logged, and the local cookies are still deleted
                // below.
                try { await SiteApiAsync("/api/personal/login/out", string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value))); }
                catch (Exception ex) { TryLogLoginCheck("LOGOUT_API_FAIL:" + ex.Message); }
                // Each cookie is deleted individually, and a failure on one does not stop the
                // others.
                foreach (var c in cookies) try { cm.DeleteCookie(c); } catch { }
            }
            catch (Exception ex) { TryLogLoginCheck("LOGOUT_FAIL:" + ex.Message); }
            finally
            {
                // The finally block always clears local state and resets the guard, even if
                // WebView2 setup or the cookie read threw.
                try { tmp.Dispose(); } catch { }
                ClearLoginState();
                RefreshLoginButton();
                _isLoggingOut = false;
            }
        }

        /// <summary>接口回报登录失效：清登录态、关掉出错的窗口并打开登录页（5 秒内只处理一次）。</summary>
        public void HandleLoginSessionExpired()
        {
            // Throttled to one reset per 5000 ms. Example: calls 3 s apart, so the second is
            // ignored. Calls 6 s apart, so both are handled.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - _lastSessionExpiredResetMs < 5000) return;
            _lastSessionExpiredResetMs = now;
            TryLogLoginCheck("SESSION_EXPIRED");
            ClearLoginState();
            CloseLastWebViewForm();
            RefreshLoginButton();
            // The login page is opened on the UI thread because this can be called from API
            // callbacks.
            InvokeOnUiThread(() => OpenModalUrl(Config.LoginUrl));
        }

        // ======== 新建 / 导入 ========

        /// <summary>新建云文件并打开（显示等待窗）。</summary>
        public async Task CreateNewFileAndOpen(string category)
        {
            Form loading = null;
            // The wait window is best effort. If it fails, creation still runs, and the finally
            // block closes whatever was shown.
            try { loading = ShowLoadingForm("正在新建…"); } catch { }
            try { await CreateNewFileAndOpenSilent(category); }
            finally { try { loading?.Close(); loading?.Dispose(); } catch { } }
        }

        /// <summary>POST chart/create 建云文件并打开编辑器；未登录打开登录页，超出文件数弹文件数限制窗。</summary>
        public async Task CreateNewFileAndOpenSilent(string category, string folderId = null)
        {
            try
            {
                var auth = await TemplateApi.GetAuthAsync(this);
                // Defaults to the "flowbase" category. Each value is URL-escaped, and folderId is
                // sent only when given.
                string form = "category=" + Uri.EscapeDataString(category ?? "flowbase") + "&name=" + Uri.EscapeDataString("未命名文件")
                    + (string.IsNullOrEmpty(folderId) ? "" : "&folderId=" + Uri.EscapeDataString(folderId));
                var r = await SiteApiAsync("/api/personal/chart/create", auth.Item1, form);
                var data = DataOf(r);
                // A 401 is turned into AuthRequiredException so it takes the same path as a
                // missing login from GetAuthAsync: clear the auth cache and open the login page.
                if (CodeOf(r) == 401) throw new TemplateApi.AuthRequiredException("登录已失效");
                // 815 is the file-count limit. Mind categories offer a local "mindmap" file
                // instead, and everything else offers "flow".
                if (CodeOf(r) == 815)
                {
                    ShowFileQuotaHintPublic("新建文件", null, (category ?? "").StartsWith("mind") ? "mindmap" : "flow");
                    return;
                }
                string url = JsonStr(data, "url");
                // Success needs both code 200 and a non-empty editor URL in data.
                if (CodeOf(r) != 200 || url == "")
                {
                    MessageBox.Show("新建文件失败：" + JsonStr(r, "msg"), "SyraBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The analytics editor type comes from the returned URL, not from the requested
                // category.
                try { AnalyticsTracker.TrackFileNewCreate(JsonStr(data, "fileId"), EditorTypeOfUrl(url), "新建文件"); } catch { }
                OpenDialogUrl(url);
            }
            catch (TemplateApi.AuthRequiredException)
            {
                TemplateApi.ClearAuthCache();
                OpenModalUrl(Config.LoginUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("新建文件失败：" + Net.NetError.Describe(ex), "SyraBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>云文件数余量：data {used, limit}（limit &lt; 0 不限）；未登录或请求失败为 Indeterminate。</summary>
        private async Task<CloudFileQuotaStatus> QueryCloudFileQuotaStatusAsync()
        {
            try
            {
                // Any failure, including missing login or a missing used/limit key
                // (Convert/indexer throws), is reported as Indeterminate by the catch below.
                var auth = await TemplateApi.GetAuthAsync(this);
                var r = await SiteApiAsync("/api/personal/chart/quota", auth.Item1);
                var d = DataOf(r);
                if (CodeOf(r) != 200 || d == null) return CloudFileQuotaStatus.Indeterminate;
                long used = Convert.ToInt64(d["used"]), limit = Convert.ToInt64(d["limit"]);
                // A negative limit means unlimited. Example: used 10, limit 10 gives Exhausted.
                // Used 3, limit 10 gives Available. Limit -1 gives Available.
                return limit < 0 || used < limit ? CloudFileQuotaStatus.Available : CloudFileQuotaStatus.Exhausted;
            }
            catch { return CloudFileQuotaStatus.Indeterminate; }
        }

        /// <summary>文件数已达上限提示（FileQuotaDialog）；localNewKind 非空时可改为本地新建。</summary>
        public static void ShowFileQuotaHintPublic(string triggerSource, string extraMsg = null, string localNewKind = null)
        {
            // The dialog is marshalled through UiInvoke, so this is callable from background
            // continuations.
            UiInvoke(() => FileQuotaDialog.Show(extraMsg, triggerSource, null, null, localNewKind));
        }

        /// <summary>内嵌图「另存为我的」：与双击内嵌图的打开流程相同（有余量则导入成云文件并打开）。</summary>
        public Task SaveEmbeddedAsMineAsync(PoImageMeta meta, string definition, string hostFileName)
        {
            // Delegates to the same flow as double-clicking an embedded diagram.
            return OpenDefinitionAsync(definition, meta, hostFileName);
        }

        /// <summary>WPS 内嵌图的定义导入为云文件并打开：包成 .pos 交 ImportFileHelper（保留图类）。返回新文件 id，失败为 null。</summary>
        public async Task<string> ImportWpsDefinitionAsync(string definition, string category, OpenMode mode, string hostFileName, string source)
        {
            // Each import gets its own GUID-named temp folder, so concurrent imports never share a
            // .pos file. The whole folder is removed in finally.
            string dir = Path.Combine(Path.GetTempPath(), "SyraBex", "import_" + Guid.NewGuid().ToString("N"));
            // The .pos is named after the host document without its extension, or "未命名文件" when
            // there is none.
            string name = string.IsNullOrEmpty(hostFileName) ? "未命名文件" : Path.GetFileNameWithoutExtension(hostFileName);
            string pos = Path.Combine(dir, name + ".pos");
            try
            {
                Directory.CreateDirectory(dir);
                // The definition is spliced in raw as the elements value, so it must already be
                // valid JSON. Only the category is escaped, as a JSON string.
                File.WriteAllText(pos, "{\"diagram\":{\"elements\":" + definition + "},\"meta\":{\"diagramInfo\":{\"category\":"
                    + _json.Serialize(category ?? "") + "}}}", Encoding.UTF8);
                // The import is awaited inside the try, so the temp folder is deleted only after
                // ImportFileHelper is done with the file.
                return await ImportAndOpenAsync((cookie, token, orgId, teamId, ct) =>
                    ImportFileHelper.ImportAsync(pos, cookie, token, "root", orgId, teamId, ct), mode, source);
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>Word 里内嵌的 Visio（已由 VisioEmbedExtractor 提取为 vsdx）：经 Visio SDK 解析后导入为云文件并打开。</summary>
        public async Task<string> ImportVisioEmbeddedAsync(string vsdxPath, OpenMode mode, string hostFileName, string source)
        {
            // The shared WebView2 environment is fetched once and handed to the Visio SDK parser.
            var env = await GetSharedWebView2EnvAsync();
            string name = string.IsNullOrEmpty(hostFileName) ? Path.GetFileNameWithoutExtension(vsdxPath) : Path.GetFileNameWithoutExtension(hostFileName);
            // Parsing and uploading run under the same cancellation token, so the 30-second limit
            // covers both steps.
            return await ImportAndOpenAsync(async (cookie, token, orgId, teamId, ct) =>
                await ImportFileHelper.ImportDefAsync(await VisioSdkRunner.ParseVsdxAsync(vsdxPath, env, cookie, token, ct),
                    name, cookie, token, "root", orgId, teamId, ct), mode, source ?? "另存新建-Visio");
        }

        // 导入的公共部分：取 Cookie、团队空间、30 秒超时；成功则按打开方式打开编辑器，815 弹文件数限制，其余报错
        private async Task<string> ImportAndOpenAsync(Func<string, string, string, string, CancellationToken, Task<ImportResult>> import, OpenMode mode, string source)
        {
            Tuple<string, string> auth;
            // Without a login, the login page opens and null is returned before any import work
            // starts.
            try { auth = await TemplateApi.GetAuthAsync(this); }
            catch (TemplateApi.AuthRequiredException) { OpenModalUrl(Config.LoginUrl); return null; }
            string teamId, orgId;
            // In a team space the org id falls back to the team id when it is null. In a personal
            // space both are passed as "".
            bool team = IsTeamSpace(out teamId, out orgId);
            // One 30-second token covers the whole import delegate. Cancellation becomes a timeout
            // error message rather than an exception.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                ImportResult r;
                try { r = await import(auth.Item1, auth.Item2, team ? (orgId ?? teamId) : "", team ? teamId : "", cts.Token); }
                catch (OperationCanceledException) { r = new ImportResult { Error = "导入超时（30s），请重试。" }; }
                catch (Exception ex) { r = new ImportResult { Error = "导入异常: " + ex.Message }; }
                // Success needs both the Success flag and a chart id. Failed results return null
                // after the user is told.
                if (!r.Success || string.IsNullOrEmpty(r.ChartId))
                {
                    // An Error of "815" is the file-count limit and shows the quota dialog. Other
                    // errors show their text, or a generic retry message when there is none.
                    if (r.Error == "815") ShowFileQuotaHintPublic(source);
                    else MessageBox.Show(string.IsNullOrEmpty(r.Error) ? "导入失败，请重试" : r.Error, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return null;
                }
                // Example: Category "mind_free" with ChartId "abc" gives SiteBaseUrl +
                // "/mindmap/abc". A null category is treated as "flow" and goes to "/diagraming/".
                string url = Config.SiteBaseUrl + EditorPrefix(r.Category ?? "flow", team) + r.ChartId;
                try { AnalyticsTracker.TrackFileNewCreate(r.ChartId, EditorTypeOfUrl(url), source); AnalyticsTracker.NoteUiSource(source); } catch { }
                // OpenMode.Dialog opens a dialog shell. Any other mode opens the editor in the
                // task pane.
                if (mode == OpenMode.Dialog) OpenDialogUrl(url);
                else OpenInTaskPane(url);
                return r.ChartId;
            }
        }

        // ======== 缓存 / 白屏 ========

        /// <summary>清 WebView2 磁盘缓存与 CacheStorage（白屏自愈、设置页清缓存）。</summary>
        public static async Task ClearWebViewCachesAsync(CoreWebView2 core)
        {
            if (core == null) return;
            // Only disk cache and CacheStorage are cleared, so cookies and the site login survive.
            // Errors are ignored.
            try { await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage); }
            catch { }
        }

        /// <summary>设置页「清理缓存」：清本插件各浏览窗口的 WebView2 缓存、下载临时目录与接口 Cookie 缓存。</summary>
        public static void ClearAllPluginCaches()
        {
            Form[] forms;
            // Forms are snapshotted under the lock so the async cache clears run without holding
            // it.
            lock (_formsLock) forms = _openWebViewForms.Where(f => !f.IsDisposed).ToArray();
            foreach (var f in forms)
            {
                var core = WebViewOf(f)?.CoreWebView2;
                // Fire-and-forget: this method returns before the clears finish.
                if (core != null) _ = ClearWebViewCachesAsync(core);
            }
            // The same Downloads folder that OnDownloadStarting writes into.
            try { Directory.Delete(Path.Combine(AppDataPath, "Downloads"), true); } catch { }
            try { TemplateApi.ClearAuthCache(); } catch { }
        }

        /// <summary>页面加载 3 秒后仍是空白页：清缓存后重载一次。</summary>
        public static async Task HealIfBlankAsync(WebView2 webview, CoreWebView2 core)
        {
            if (core == null) return;
            try
            {
                // Gives the page 3 s to render before judging it blank.
                await Task.Delay(3000);
                // webview may be null (NavigateWithBridge passes null), in which case the disposal
                // check is skipped.
                if (webview != null && webview.IsDisposed) return;
                // Blank means no body, or a body with no child elements and no visible text.
                // ExecuteScriptAsync returns JSON, so a blank page comes back as the text "true".
                string r = await core.ExecuteScriptAsync("(function(){var b=document.body;return !b||(b.children.length===0&&!(b.innerText||'').trim());})()");
                object seen;
                // Heals at most once per CoreWebView2. A page still blank after the reload is left
                // alone, so the reload cannot loop.
                if (r != "true" || _blankHealed.TryGetValue(core, out seen)) return;
                _blankHealed.Add(core, new object());
                await ClearWebViewCachesAsync(core);
                // The reload comes after the cache clear so that stale cached files are not served
                // again.
                core.Reload();
            }
            catch { }
        }

        /// <summary>控件树里的第一个 WebView2（含 c 自身）；没有时为 null。</summary>
        internal static WebView2 WebViewOf(Control c)
        {
            // Depth-first search in Controls order, checking c itself first.
            if (c == null) return null;
            if (c is WebView2) return (WebView2)c;
            foreach (Control child in c.Controls)
            {
                var wv = WebViewOf(child);
                if (wv != null) return wv;
            }
            return null;
        }

        // ======== 宿主能力（IWebViewHost） ========

        /// <summary>把工作台（没有时取最近打开的浏览窗口）提到前台。</summary>
        public virtual void ActivateHostWindow()
        {
            // Runs on the UI thread. Nothing happens when no window is open, and activation errors
            // are ignored.
            InvokeOnUiThread(() =>
            {
                Form f = FrontWebViewForm();
                if (f != null) try { ActivateForm(f); } catch { }
            });
        }

        /// <summary>向工作台页面（没有时取最近打开的浏览窗口）投递 JSON 消息。</summary>
        public void PostToJs(string json)
        {
            InvokeOnUiThread(() =>
            {
                // The message is dropped silently when there is no front window, no WebView or no
                // CoreWebView2 yet.
                try { WebViewOf(FrontWebViewForm())?.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
            });
        }

        // 工作台窗口；没有时取最近打开的浏览窗口
        private static Form FrontWebViewForm()
        {
            // Falls back to the most recently registered undisposed browser form when the
            // workbench is missing or disposed.
            Form f = WorkbenchFormOrNull();
            if (f == null || f.IsDisposed) lock (_formsLock) f = _openWebViewForms.LastOrDefault(x => !x.IsDisposed);
            return f;
        }

        // ---- 文件关联：分组与注册表读写在 FileAssociation，目标为已安装的客户端 ----
        public List<FileAssocGroup> FileAssociationGroups => FileAssociation.Groups;

        public bool IsFileAssociationRegistered(string groupId)
        {
            // The association target is set to the installed client before the registry is read,
            // so the check is against the client rather than the host process.
            FileAssociation.UseClientAsTarget();
            return FileAssociation.IsRegistered(groupId);
        }

        public bool SetFileAssociation(string groupId, bool enabled)
        {
            // 找不到客户端时不写入（否则会指向宿主进程），返回实况
            if (!FileAssociation.UseClientAsTarget() && enabled) return FileAssociation.IsRegistered(groupId);
            // Disabling is still written even when the client cannot be found, because removing an
            // association needs no target.
            return FileAssociation.SetRegistered(groupId, enabled);
        }

        // ======== 弹窗导航 ========

        /// <summary>弹窗壳体里显示宿主给的 HTML（工作台等本地页）：初始化 CoreWebView2，挂上宿主对象后载入。</summary>
        private async void NavigateToHtml(WebView2 webView, string html, (string name, object obj)? hostObject, (string name, object obj)[] extraHostObjects)
        {
            try
            {
                // Every shell shares one WebView2 environment. Configuration and host objects are
                // applied after the core exists and before the content loads.
                await webView.EnsureCoreWebView2Async(await GetSharedWebView2EnvAsync());
                var core = webView.CoreWebView2;
                if (core == null) return;
                ConfigureAddinWebView(webView);
                ApplyDevToolsConfig(core, true);
                // The optional primary host object comes first, then any extra ones. Each is
                // registered with WebMessageRpc before NavigateToString, so scripts can reach them
                // on first load.
                foreach (var h in (hostObject.HasValue ? new[] { hostObject.Value } : new (string name, object obj)[0]).Concat(extraHostObjects ?? new (string name, object obj)[0]))
                    WebMessageRpc.RegisterHostObject(core, h.name, h.obj);
                core.NavigateToString(html);
            }
            catch (Exception ex)
            {
                // As async void, failures cannot reach a caller, so they are logged and the
                // half-built shell is closed.
                WebViewDialog.DiagLog("NavigateToHtml 失败 | " + ex.Message);
                try { webView.FindForm()?.Close(); } catch { }
            }
        }

        /// <summary>
        /// 弹窗壳体里的 WebView 导航：初始化 CoreWebView2、宿主配置后交 NavigateWithBridge。
        /// initialLoad=false（就地转入的本地编辑器）只做基础配置后直接导航；
        /// externalEditorReadyGuard：页面加载完成前隐藏 WebView，免得闪白；
        /// canGoBack=false 时关掉浏览器快捷键（Alt+← 退回上一页）。
        /// </summary>
        private async void NavigateToPage(WebView2 webView, string url, bool canGoBack, string aiPrompt, bool initialLoad = true, bool externalEditorReadyGuard = false)
        {
            // Each navigation through here releases the in-place switch lock. This is what
            // "navigation issued" means for the switch started below.
            _navigationLocked = false;
            try
            {
                await webView.EnsureCoreWebView2Async(await GetSharedWebView2EnvAsync());
                var core = webView.CoreWebView2;
                if (core == null) return;
                ConfigureAddinWebView(webView);
                if (externalEditorReadyGuard)
                {
                    // The WebView stays hidden until NavigationCompleted fires, which avoids a
                    // white flash. The handler stays attached, so later loads only set Visible
                    // again.
                    webView.Visible = false;
                    core.NavigationCompleted += (s, e) => { try { webView.Visible = true; } catch { } };
                }
                var form = webView.FindForm();
                if (initialLoad)
                {
                    // 页内跳到另一个编辑器文件（同源 window.open 也走这里）：取消页内导航，复用本容器就地换页
                    // （新的桥、侧栏与打开遮罩）。不占互斥类别——本窗体已登记在类别里，按类别走会先关掉自己。
                    core.NavigationStarting += (s, e) =>
                    {
                        // Lets navigation through when a switch is already pending, when there is
                        // no host form, when the target is not an editor URL, or when it is the
                        // same file id. Example: container on /mindmap/A going to /mindmap/B is
                        // cancelled and switched, while /mindmap/A/x proceeds.
                        if (_navigationLocked || form == null || !IsNativeEditorUrl(e.Uri) || FileIdOfEditorUrl(e.Uri) == FileIdOfEditorUrl(url)) return;
                        e.Cancel = true;
                        // Locked so further navigations fired before the switch runs cannot queue
                        // a second one.
                        _navigationLocked = true;
                        string target = e.Uri;
                        // BeginInvoke defers the switch until this event handler has returned.
                        // reuseForm makes it load into this same form.
                        form.BeginInvoke(new Action(() => OpenDialogUrlCore(target, null, null, null, null, null, null,
                            WebViewDialog.MutexCategory.None, null, null, null, true, false, null, reuseForm: form)));
                    };
                    NavigateWithBridge(core, url, aiPrompt, form);
                }
                else
                {
                    // Non-initial loads skip the bridge and its handlers and only apply DevTools
                    // settings before navigating.
                    ApplyDevToolsConfig(core, true);
                    core.Navigate(url);
                }
                // Turns off the browser accelerator keys, including Alt+Left back navigation, when
                // the shell has no back button.
                if (!canGoBack) core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            }
            catch (Exception ex)
            {
                WebViewDialog.DiagLog("NavigateToPage 失败 " + url + " | " + ex.Message);
                try { webView.FindForm()?.Close(); } catch { }
            }
        }

        // 就地换页被放弃（目标已在别处打开、被互斥确认拒绝等）：解除换页锁，原页面照常可用
        private void AbortNavigationLock()
        {
            // Only releases the lock. The current page keeps running.
            _navigationLocked = false;
        }

        /// <summary>
        /// 挂桥（导图 / 流程图编辑器用独立桥，离线可用时带「本地编辑」）、注入脚本与事件后导航：
        /// 外链确认、个人文件页转工作台、新窗口、下载、白屏自愈、登录态校验、AI 提示词注入。
        /// </summary>
        private void NavigateWithBridge(CoreWebView2 core, string url, string aiPrompt, Form owner = null)
        {
            ApplyDevToolsConfig(core, true);
            // A fresh bridge per WebView. Mind map and flow editors require a definition to be
            // present.
            var bridge = CreateBridgeForWebView();
            if (IsMindOrFlowEditorUrl(url))
            {
                bridge.MindOrFlowEditorMustHaveDefinition = true;
                // Local editing is wired only when there is a host form and offline editing is
                // enabled. The handler is set on the bridge and on a separate local-edit bridge,
                // and the menu script is injected.
                if (owner != null && OfflineEditorAssets.IsOfflineEditingEnabled())
                {
                    Action<string, string, string> onLocalEdit = (chartId, title, kind) =>
                        OfflineEditorHost.BeginCloudToLocal(owner, core, url, chartId, title, kind,
                            () => owner.Close(), (file, asNew) => SwitchDialogToOffline(owner, file, asNew));
                    bridge.LocalEditHandler = onLocalEdit;
                    AttachLocalEditBridge(core, onLocalEdit);
                    try { core.AddScriptToExecuteOnDocumentCreatedAsync(LocalEditMenuScript); } catch { }
                }
            }
            // Exposed to page script under the name "bridge".
            core.AddHostObjectToScript("bridge", bridge);
            // Each script runs on every new document. One failed registration does not stop the
            // others.
            foreach (var js in new[] { WindowOpenPatchScript, TrackerInjectScript, MermaidCssInjectScript, Thumb200PatchScript, ReqSourceClientPatchScript })
                try { core.AddScriptToExecuteOnDocumentCreatedAsync(js); } catch { }

            core.NavigationStarting += (s, e) =>
            {
                // The in-place switch handler from NavigateToPage was attached earlier and may
                // already have cancelled this navigation, so nothing more is done then.
                if (e.Cancel) return;
                if (IsSiteUrl(e.Uri)) LogTplNav("NAV " + e.Uri);
                // Only user-initiated navigations to external URLs are stopped and passed to the
                // external-link confirmation.
                if (e.IsUserInitiated && ExternalNav.IsExternalUrl(e.Uri))
                {
                    e.Cancel = true;
                    ExternalNav.ConfirmExternalNav(e.Uri, owner);
                }
                else if (IsPersonalFilesPageUrl(e.Uri))
                {
                    e.Cancel = true;
                    string chartId = PersonalFilesChartId(e.Uri);
                    InvokeOnUiThread(() => OpenWorkbenchMyFiles(chartId));
                }
            };
            // New-window requests go to OnNewWindow with this WebView's core and owner form.
            core.NewWindowRequested += (s, e) => OnNewWindow(core, owner, e);
            core.DownloadStarting += OnDownloadStarting;
            core.WebMessageReceived += async (s, e) =>
            {
                // A page can report itself blank by posting a message containing "po:whitescreen".
                // This path clears the cache and reloads every time, with no once-only limit.
                if ((e.WebMessageAsJson ?? "").IndexOf("po:whitescreen", StringComparison.OrdinalIgnoreCase) < 0) return;
                await ClearWebViewCachesAsync(core);
                try { core.Reload(); } catch { }
            };
            // The AI prompt is injected only once, after the first successful navigation. An empty
            // prompt counts as already done.
            bool aiDone = string.IsNullOrEmpty(aiPrompt);
            core.NavigationCompleted += async (s, e) =>
            {
                if (!e.IsSuccess) return;
                string cur = core.Source ?? "";
                // Every successful load runs the in-page heal script and schedules the 3-second
                // blank check.
                try { _ = core.ExecuteScriptAsync(WhiteScreenHealScript); } catch { }
                _ = HealIfBlankAsync(null, core);
                // Landing on the login page clears local login state. Any other site page
                // re-checks it from cookies.
                if (IsLoginUrl(cur)) { ClearLoginState(); RefreshLoginButton(); }
                else if (IsSiteUrl(cur)) await CheckLoginStateAsync(core);
                if (!aiDone)
                {
                    aiDone = true;
                    await CallAiPromptAsync(core, aiPrompt, true);
                }
            };
            core.Navigate(url);
        }

        // 新窗口：外链确认后交系统浏览器；编辑器另开弹窗；其余站内页在当前窗口打开
        private void OnNewWindow(CoreWebView2 core, Form owner, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // The request is always marked handled, so WebView2 never opens its own popup. A URL
            // that is neither external, an editor, nor absolute and well-formed is dropped.
            e.Handled = true;
            string uri = e.Uri;
            if (ExternalNav.IsExternalUrl(uri)) ExternalNav.ConfirmExternalNav(uri, owner);
            else if (IsNativeEditorUrl(uri)) InvokeOnUiThread(() => OpenDialogUrl(uri));
            else if (Uri.IsWellFormedUriString(uri, UriKind.Absolute)) core.Navigate(uri);
        }

        /// <summary>
        /// Adapts the dialog's event signature to the shared new-window handler, using the dialog's
        /// own core as the navigation target.
        /// </summary>
        private void OnDialogNewWindowRequested(ModalWebViewForm form, WebView2 wv, CoreWebView2NewWindowRequestedEventArgs e)
        {
            OnNewWindow(wv.CoreWebView2, form, e);
        }

        /// <summary>
        /// Same adapter for downloads, with the dialog's core passed as the sender.
        /// </summary>
        private void OnDialogDownloadStarting(ModalWebViewForm form, WebView2 wv, CoreWebView2DownloadStartingEventArgs e)
        {
            OnDownloadStarting(wv.CoreWebView2, e);
        }

        /// <summary>
        /// 页面下载（导出图片 / Markdown 等）：不弹浏览器另存为，先下到 Downloads 临时目录；
        /// 完成后回调 OnExportDownloaded，再弹「下载完成」窗：保存到本地，或（图片 / Markdown）插入文档。
        /// </summary>
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // The suggested file name is kept. With no name, the download is saved as
            // "download.bin".
            string name = Path.GetFileName(e.ResultFilePath ?? "");
            if (string.IsNullOrEmpty(name)) name = "download.bin";
            string ext = Path.GetExtension(name).ToLowerInvariant();
            string dir = Path.Combine(AppDataPath, "Downloads");
            Directory.CreateDirectory(dir);
            // A timestamp prefix in yyyyMMddHHmmssfff form keeps repeated downloads of the same
            // name apart.
            string tmp = Path.Combine(dir, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + name);
            // The target path is redirected and the default download UI is suppressed.
            e.ResultFilePath = tmp;
            e.Handled = true;
            // The page URL is captured now, because the page may have navigated by the time the
            // download completes.
            string pageUrl = (sender as CoreWebView2)?.Source ?? "";
            bool isSvg = ext == ".svg", isMd = ext == ".md" || ext == ".markdown";
            bool isImage = isSvg || ext == ".png" || ext == ".jpg" || ext == ".jpeg";
            var op = e.DownloadOperation;
            op.StateChanged += (s, a) =>
            {
                // An interrupted download deletes its partial file. Intermediate states are
                // ignored.
                if (op.State == CoreWebView2DownloadState.Interrupted) { try { File.Delete(tmp); } catch { } return; }
                if (op.State != CoreWebView2DownloadState.Completed) return;
                UiInvoke(() =>
                {
                    // OnExportDownloaded gets the file first. If the file no longer exists
                    // afterwards, no result dialog is shown.
                    try { OnExportDownloaded(tmp, pageUrl, isMd, isSvg, null); } catch { }
                    if (!File.Exists(tmp)) return;
                    // Inserting into the document is offered only for images or Markdown, and only
                    // when a document Bridge exists.
                    DownloadResultDialog.ShowDownloadResult(name, (isImage || isMd) && Bridge != null,
                        choice => choice == DownloadResultChoice.SaveAs
                            ? DownloadResultDialog.PromptSaveDownloadedFile(tmp, name, null)
                            : InsertDownloaded(tmp, name, pageUrl, isMd, ext),
                        () => WebViewHost.Current?.ActivateHostWindow(),
                        isSvg ? DownloadResultDialog.SvgInsertHint : null);
                });
            };
        }

        // 下载的图片 / Markdown 写入文档（导出图不写元数据）
        private bool InsertDownloaded(string file, string name, string pageUrl, bool isMd, string ext)
        {
            try
            {
                // Markdown is read as UTF-8 text and inserted as Markdown.
                if (isMd) return Bridge.InsertMarkdown(File.ReadAllText(file, Encoding.UTF8), name);
                // Example: ".svg" gives svg, ".png" gives png, and anything else (".jpg" or
                // ".jpeg") gives jpg. The bytes are passed as Base64.
                string format = ext == ".svg" ? "svg" : (ext == ".png" ? "png" : "jpg");
                return Bridge.InsertImage(Convert.ToBase64String(File.ReadAllBytes(file)), name, pageUrl, "", "", format, "", true, false, "", "");
            }
            catch { return false; }
        }

        // ======== 弹窗壳体 ========

        /// <summary>
        /// 弹窗右侧栏：顶部关闭（编辑器需确认）/ 最大化 / 最小化 / 刷新（canGoBack 时再加「返回」：页面历史后退），
        /// 底部会员 / 头像 / 关于 / 设置；空白处按住可拖动窗体。
        /// </summary>
        private static Panel BuildDialogSideBar(Form form, int sideW, WebView2 webview, bool editorCloseConfirm, bool canGoBack = false)
        {
            // Buttons stack from the top in steps of sideW: close at 0, maximise at sideW,
            // minimise at 2×sideW, refresh at 3×sideW, and back at 4×sideW when present.
            var bar = new Panel { Dock = DockStyle.Right, Width = sideW, BackColor = Color.FromArgb(243, 242, 241) };
            bar.Paint += (s, e) => PaintSideBarBorder(bar, e);
            var close = CreateSideTextButton(sideW, "✕", 0, () => CloseDialogWithConfirm(form, webview, editorCloseConfirm), true);
            var max = CreateSideTextButton(sideW, "□", sideW, () => form.WindowState =
                form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized);
            var min = CreateSideTextButton(sideW, "—", sideW * 2, () => form.WindowState = FormWindowState.Minimized);
            var reload = CreateSideTextButton(sideW, "⟳", sideW * 3, () => ReloadDialogPage(webview));

            // Avatar size scales with bar width using integer math. Example: sideW 44 gives 28,
            // and sideW 40 gives 25.
            int avatarSize = sideW * 28 / 44;
            var avatar = new PictureBox { Size = new Size(avatarSize, avatarSize), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
            try { avatar.Image = LoadAvatarRound(avatarSize); } catch { }
            // Clicking the avatar opens the login page when logged out. Otherwise it shows the
            // account card.
            avatar.Click += (s, e) =>
            {
                if (string.IsNullOrEmpty(WebViewHost.Current?.LoginUserName)) WebViewHost.Current?.OpenModalUrl(Config.LoginUrl);
                else AccountCardHtml.ShowCard();
            };
            // The avatar is added to the shared _dialogAvatars list.
            _dialogAvatars.Add(avatar);
            var vip = CreateSideIconButton(sideW, "vip", 0, () => WebViewHost.Current?.OpenModalUrl(Config.PayUrl, Cursor.Position), "开通会员");
            var about = CreateSideIconButton(sideW, "about", 0, AboutDialog.ShowAbout, "关于");
            var settings = CreateSideIconButton(sideW, "settings", 0, SettingsDialog.ShowSettings, "设置");

            var buttons = new List<Control> { close, max, min, reload, vip, avatar, about, settings };
            if (canGoBack)
                buttons.Add(CreateSideTextButton(sideW, "←", sideW * 4, () => { try { webview.CoreWebView2?.ExecuteScriptAsync("history.back()"); } catch { } }));
            bar.Controls.AddRange(buttons.ToArray());
            // The bottom group is repositioned whenever the bar or the form resizes, and once
            // immediately.
            Action layout = () => PositionSideBottomNav(bar, sideW, form, settings, about, avatar, avatarSize, vip, max);
            bar.Resize += (s, e) => layout();
            form.Resize += (s, e) => layout();
            // Pressing an empty part of the bar starts a form drag. Errors are ignored.
            bar.MouseDown += (s, e) => { try { BeginDialogDrag(form, buttons.ToArray(), e); } catch { } };
            layout();
            return bar;
        }

        // 弹窗显示后启动剪贴板 Visio 嗅探（启动即抓一次当前剪贴板），编辑器里第一次粘贴就有快照可取
        private static Task SeedClipboardForVmlPasteAsync(WebView2 webView)
        {
            // Starts the clipboard watcher only for a live WebView. The method always returns a
            // completed task.
            if (webView != null && !webView.IsDisposed) ClipboardFigureWatcher.Ensure();
            return Task.CompletedTask;
        }

        // 关闭编辑器确认：云端编辑器内容已自动保存；临时绘图关闭后不保留
        private static void ShowEditorCloseConfirm(Form form, string src)
        {
            // Temporary drawings warn that their content is lost. Cloud editors note that it was
            // auto-saved. The close is posted through BeginInvoke after confirmation.
            EmbedConfirmDialogs.ShowCloseConfirm("关闭编辑器",
                IsTmpEditorUrl(src) ? "临时绘图关闭后内容不会保留，确认关闭？" : "编辑内容已自动保存到云端，确认关闭编辑器？",
                () => { try { form.BeginInvoke(new Action(form.Close)); } catch { } }, null);
        }

        // 旧版弹窗「本地编辑」的就地切换：云文档存成本地文件后，把当前激活的弹窗容器换成离线编辑器；
        // 返回 false 时 BeginCloudToLocal 另开离线编辑器窗口
        private Func<string, bool, bool> CreateSwitchActiveDialogToOffline()
        {
            // Form.ActiveForm is read when the switch runs, not when the delegate is created.
            return (file, asNew) => SwitchDialogToOffline(Form.ActiveForm, file, asNew);
        }

        private partial class ResizableBorderForm
        {
            // 停靠前给 WebView 的初始可见高度
            public const int VISIBLE_HEIGHT = 600;

            /// <summary>
            /// Native SetWindowPos from user32, used only to force a frame recalculation.
            /// </summary>
            [DllImport("user32.dll")]
            private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

            /// <summary>显示后让系统按 WM_NCCALCSIZE 重算非客户区（去掉标题条、保留可拖拽边框），并设最小尺寸。</summary>
            public void MakeWindowResizable()
            {
                // The minimum size is 480×320, or the current size when smaller. Example: a
                // 400×700 window gets a minimum of 400×320.
                MinimumSize = new Size(Math.Min(Width, 480), Math.Min(Height, 320));
                // SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED
                SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020);
            }
        }
    }
}
