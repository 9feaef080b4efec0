/*
 * Turns a local file into a cloud document by POSTing JSON to the site's import endpoint.
 * ImportAsync chooses by extension: .vsd goes to ImportVisioAsync as base64 under "content".
 * Mind-map, text and own formats become a "definition" string, and already-parsed definitions come
 * in through ImportDefAsync. Body adds folder, org and team fields, and PostImportAsync maps the
 * response envelope to an ImportResult. PostAsync performs the HTTP call with the login cookie and
 * turns HTTP and network errors into {code, msg} dictionaries. UploadBase64ImageAsync reuses
 * PostAsync for images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SyraBex.Shared.Net;

namespace SyraBex.Shared
{
    /// <summary>
    /// 本地文件导入为云文档：能解析的格式先经 ImportParser 转成 definition，
    /// 解析不了的（.vsd）以 base64 原样上传；统一 POST 到站点导入接口，带上 WebView2 里取到的 Cookie。
    /// </summary>
    public static class ImportFileHelper
    {
        /// <summary>走 Visio SDK 解析（ParseVsdxAsync）再 ImportDefAsync 的扩展名（不带点）。</summary>
        public static readonly HashSet<string> VisioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "vsdx", "vsdm" };

        /// <summary>
        /// MaxJsonLength is raised to the int maximum because definitions and base64 payloads can
        /// exceed the serializer's default limit.
        /// </summary>
        private static readonly JavaScriptSerializer _js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Per-request timeout passed to HttpFactory.GetClient for both imports and image uploads.
        /// </summary>
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(60);

        public static string ShowOpenFileDialog()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "导入文件",
                Filter = "支持的文件|*.pos;*.posf;*.posm;*.poso;*.mm;*.km;*.xmmap;*.txt;*.vsdx;*.vsdm;*.vsd"
                    + "|SyraBex 文件|*.pos;*.posf;*.posm;*.poso|思维导图|*.mm;*.km;*.xmmap;*.txt|Visio 绘图|*.vsdx;*.vsdm;*.vsd",
                CheckFileExists = true,
                Multiselect = false
            })
            {
                // Returns null when the user cancels.
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
            }
        }

        /// <summary>导入本地文件（导图格式 / .pos 本地解析；.vsd 原样上传）。</summary>
        public static async Task<ImportResult> ImportAsync(string filePath, string cookieHeader, string token,
            string folderId, string orgId, string teamId, CancellationToken ct)
        {
            // The extension is lowercased and has no dot, so "Map.MM" is handled as mm. A null
            // path gives an empty extension, which falls to the unsupported case.
            string ext = Path.GetExtension(filePath ?? "").TrimStart('.').ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(filePath ?? "");
            // .vsd skips local parsing entirely.
            if (ext == "vsd")
                return await ImportVisioAsync(filePath, ext, name, cookieHeader, token, folderId, orgId, teamId, ct).ConfigureAwait(false);
            // category is set only by ParsePos; other formats leave it null, so Body omits it.
            string def, category = null;
            try
            {
                switch (ext)
                {
                    case "txt": def = ImportParser.ParseTxt(File.ReadAllText(filePath, Encoding.UTF8)); break;
                    case "mm": def = ImportParser.ParseFreeMind(File.ReadAllText(filePath, Encoding.UTF8)); break;
                    case "km": def = ImportParser.ParseKityMinder(File.ReadAllText(filePath, Encoding.UTF8)); break;
                    // xmmap is read as raw bytes, while the text formats are read as UTF-8.
                    case "xmmap": def = ImportParser.ParseMindManager(File.ReadAllBytes(filePath)); break;
                    case "pos": case "posf": case "posm": case "poso":
                        def = ImportParser.ParsePos(File.ReadAllText(filePath, Encoding.UTF8), out category); break;
                    // Any extension not listed, vsdx and vsdm included, fails here without the
                    // file being read.
                    default: return Fail("暂不支持导入 ." + ext + " 文件");
                }
            }
            catch (Exception ex) { return Fail("文件解析失败：" + ex.Message); }
            // A parser that returns null or an empty string counts as bad content, not as a parse
            // error.
            if (string.IsNullOrEmpty(def)) return Fail("文件内容为空或格式不正确");
            // The file name sent is the name plus the lowercased extension, so Plan.POSM is sent
            // as Plan.posm.
            return await PostImportAsync(Body(name + "." + ext, "definition", def, category, folderId, orgId, teamId), cookieHeader, token, ct).ConfigureAwait(false);
        }

        /// <summary>导入已解析好的 definition（Visio SDK 输出的 JSON），按流程图建档。</summary>
        public static Task<ImportResult> ImportDefAsync(string definition, string name, string cookieHeader, string token,
            string folderId, string orgId, string teamId, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(definition)) return Task.FromResult(Fail("Visio 解析结果为空"));
            // Category is fixed to flowbase, and name is used as the file name unchanged.
            return PostImportAsync(Body(name, "definition", definition, "flowbase", folderId, orgId, teamId), cookieHeader, token, ct);
        }

        /// <summary>客户端无法解析的 Visio 文件（.vsd）：原文件 base64 上传，由站点转换。</summary>
        public static async Task<ImportResult> ImportVisioAsync(string filePath, string ext, string name, string cookieHeader, string token,
            string folderId, string orgId, string teamId, CancellationToken ct)
        {
            string content;
            // The whole file is loaded into memory, and base64 makes it about a third larger.
            try { content = Convert.ToBase64String(File.ReadAllBytes(filePath)); }
            catch (Exception ex) { return Fail("读取文件失败：" + ex.Message); }
            return await PostImportAsync(Body(name + "." + ext, "content", content, "flowbase", folderId, orgId, teamId), cookieHeader, token, ct).ConfigureAwait(false);
        }

        /// <summary>上传 base64 图片（data URL），返回站点上的图片地址；失败抛异常（调用方回退为 data URL）。</summary>
        public static async Task<string> UploadBase64ImageAsync(string dataUrl, string cookieHeader, string token)
        {
            var data = await PostAsync("api/personal/upload/image", new Dictionary<string, object> { { "data", dataUrl } },
                cookieHeader, token, CancellationToken.None).ConfigureAwait(false);
            // Takes data.url only when code is 200 and data is an object; otherwise url is null
            // and the server msg goes into the exception.
            string url = Str(Code(data) == 200 && data.TryGetValue("data", out var d) ? d as Dictionary<string, object> : null, "url");
            if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("图片上传失败：" + Msg(data));
            return url;
        }

        private static Dictionary<string, object> Body(string fileName, string payloadKey, string payload, string category,
            string folderId, string orgId, string teamId)
        {
            // An empty folderId maps to "root", and null org and team become empty strings.
            var body = new Dictionary<string, object>
            {
                { "fileName", fileName }, { payloadKey, payload }, { "folderId", string.IsNullOrEmpty(folderId) ? "root" : folderId },
                { "orgId", orgId ?? "" }, { "teamId", teamId ?? "" }
            };
            // category is left out rather than sent empty.
            if (!string.IsNullOrEmpty(category)) body["category"] = category;
            return body;
        }

        // 导入接口：code 200 → 成功（data 为文件信息）；815 → 文件数超限（调用方弹配额提示）；其余取 msg
        private static async Task<ImportResult> PostImportAsync(Dictionary<string, object> body, string cookieHeader, string token, CancellationToken ct)
        {
            var resp = await PostAsync("api/personal/import", body, cookieHeader, token, ct).ConfigureAwait(false);
            int code = Code(resp);
            var data = resp != null && resp.TryGetValue("data", out var d) ? d as Dictionary<string, object> : null;
            // For 815 the error text is the code itself, so callers can tell the quota case apart
            // from any server message.
            if (code != 200) return Fail(code == 815 ? "815" : Msg(resp));
            // Code 200 without a data object still gives a failed result. ChartId falls back to
            // fileId when chartId is missing or not a string.
            return new ImportResult
            {
                Success = data != null,
                ChartId = Str(data, "chartId") ?? Str(data, "fileId"),
                Category = Str(data, "category"),
                Error = data == null ? "导入失败：返回数据为空" : null,
                DataList = data == null ? null : new List<Dictionary<string, object>> { data }
            };
        }

        // JSON POST（经 HttpFactory 出口策略），Cookie 沿用 WebView2 的站点登录态
        private static async Task<Dictionary<string, object>> PostAsync(string path, Dictionary<string, object> body,
            string cookieHeader, string token, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, Config.Url(path)))
            {
                req.Content = new StringContent(_js.Serialize(body), Encoding.UTF8, "application/json");
                // An explicit cookie header wins; otherwise a token alone is sent as
                // "token=<value>", and with neither no Cookie header is added.
                string cookie = !string.IsNullOrEmpty(cookieHeader) ? cookieHeader : (string.IsNullOrEmpty(token) ? null : "token=" + token);
                // TryAddWithoutValidation keeps the cookie text exactly as given.
                if (cookie != null) req.Headers.TryAddWithoutValidation("Cookie", cookie);
                try
                {
                    using (var resp = await HttpFactory.GetClient(HttpTimeout).SendAsync(req, ct).ConfigureAwait(false))
                    {
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A non-success status becomes the code, so a 404 gives code 404 and
                        // PostImportAsync treats it like an API error.
                        if (!resp.IsSuccessStatusCode)
                            return new Dictionary<string, object> { { "code", (int)resp.StatusCode }, { "msg", "服务器返回 HTTP " + (int)resp.StatusCode } };
                        // A body that isn't a JSON object becomes code 500, while invalid JSON
                        // throws and lands in the catch below.
                        return _js.DeserializeObject(text) as Dictionary<string, object>
                            ?? new Dictionary<string, object> { { "code", 500 }, { "msg", "服务器返回格式不正确" } };
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Once ct is cancelled, any exception propagates to the caller; otherwise the
                    // failure becomes code 0 with a readable message.
                    NetLog.Write("POST " + path + " 失败 | " + ex.Message);
                    return new Dictionary<string, object> { { "code", 0 }, { "msg", NetError.Describe(ex) } };
                }
            }
        }

        /// <summary>
        /// Reads numeric or string codes through their text; a missing or non-integer code gives 0.
        /// </summary>
        private static int Code(Dictionary<string, object> r)
            => r != null && r.TryGetValue("code", out var c) && int.TryParse(Convert.ToString(c), out int n) ? n : 0;

        private static string Msg(Dictionary<string, object> r)
        {
            string m = r != null && r.TryGetValue("msg", out var v) ? Convert.ToString(v) : null;
            // A missing or empty msg falls back to a generic retry message.
            return string.IsNullOrEmpty(m) ? "导入失败，请重试" : m;
        }

        /// <summary>
        /// Returns null for a missing key or a non-string value, so a numeric chartId reads as
        /// null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) ? v as string : null;

        private static ImportResult Fail(string error) => new ImportResult { Success = false, Error = error };
    }
}
