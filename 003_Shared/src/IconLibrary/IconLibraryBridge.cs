/*
 * Exposes icon browsing to page script through COM. GetGroups and Search fetch data from the
 * site's icon API through GetDataAsync, which unwraps a {code, msg, data} envelope. Icons then
 * reshapes the items into name/url pairs, and the result is returned as a JSON string. InsertIcon
 * downloads one chosen icon and passes it base64-encoded to the image host. Failures come back as
 * an {error} JSON string or, for insertion, a readable message, so exceptions are not thrown to
 * the script.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SyraBex.Shared.Net;

namespace SyraBex.Shared.IconLibrary
{
    /// <summary>
    /// 贴画桥（JS 名 "iconlib"）：分组、搜索取自站点图标接口，点选的图标下载后经 IImageHost 插入文档。
    /// 返回 JSON 字符串；出错时为 {error}。
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class IconLibraryBridge
    {
        /// <summary>
        /// Sent to the search API as pageSize and also used to compute hasMore.
        /// </summary>
        private const int PageSize = 40;
        private readonly IImageHost _imageHost;
        private readonly JavaScriptSerializer _js = new JavaScriptSerializer();

        public IconLibraryBridge(IImageHost imageHost)
        {
            _imageHost = imageHost;
        }

        /// <summary>首页分组：[{name, icons:[{name, url}]}]。</summary>
        public async Task<string> GetGroups()
        {
            try
            {
                // A missing data value, or one that isn't a list, yields an empty array.
                var groups = await GetDataAsync("/api/icon/groups").ConfigureAwait(false) as IEnumerable;
                var list = new List<object>();
                foreach (object g in groups ?? new object[0])
                {
                    var d = g as Dictionary<string, object>;
                    if (d == null) continue;
                    // A group without a name or icons key throws on the indexer, and the whole
                    // call returns {error}.
                    list.Add(new Dictionary<string, object> { { "name", d["name"] }, { "icons", Icons(d["icons"]) } });
                }
                return _js.Serialize(list);
            }
            catch (Exception ex) { return Error(ex); }
        }

        /// <summary>搜索：{total, hasMore, elements:[{name, url}]}。</summary>
        public async Task<string> Search(string keyword, int page)
        {
            try
            {
                // Page numbers below 1 are raised to 1.
                page = Math.Max(1, page);
                var data = await GetDataAsync("/api/icon/search?keyword=" + Uri.EscapeDataString(keyword ?? "") + "&page=" + page + "&pageSize=" + PageSize)
                    .ConfigureAwait(false) as Dictionary<string, object>;
                int total = data != null && data.TryGetValue("total", out object t) ? Convert.ToInt32(t) : 0;
                // hasMore is page * 40 < total: page 2 with total 95 gives 80 < 95, true; page 3
                // gives 120, false.
                return _js.Serialize(new Dictionary<string, object>
                {
                    { "total", total }, { "hasMore", page * PageSize < total }, { "elements", Icons(data != null && data.TryGetValue("elements", out object e) ? e : null) }
                });
            }
            catch (Exception ex) { return Error(ex); }
        }

        /// <summary>插入图标：成功返回 "ok"，否则返回给用户看的原因。插入在调用线程（页面消息所在的 UI 线程）上完成。</summary>
        public async Task<string> InsertIcon(string url, string name)
        {
            try
            {
                if (_imageHost == null || !_imageHost.IsAvailable) return "请先打开一个文档";
                // These awaits keep the captured context, which is how InsertImage stays on the
                // calling thread.
                using (var resp = await HttpFactory.Shared.GetAsync(url))
                {
                    if (!resp.IsSuccessStatusCode) return "图标下载失败";
                    byte[] bytes = await resp.Content.ReadAsByteArrayAsync();
                    string type = resp.Content.Headers.ContentType?.MediaType ?? "";
                    // The icon counts as SVG if the content type mentions svg or the url ends in
                    // .svg; anything else is treated as PNG.
                    string format = type.Contains("svg") || url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "svg" : "png";
                    _imageHost.InsertImage(Convert.ToBase64String(bytes), (name ?? "icon") + "." + format, url, "icon", name ?? "", format,
                        "", true, false, "", "");
                }
                return "ok";
            }
            catch (Exception ex) { return "插入失败：" + NetError.Describe(ex); }
        }

        // 站点返回的 url 为站内路径时补全为绝对地址（页面以 NavigateToString 打开，没有站点源）。
        private static List<object> Icons(object items)
        {
            var list = new List<object>();
            foreach (object it in items as IEnumerable ?? new object[0])
            {
                var d = it as Dictionary<string, object>;
                if (d == null) continue;
                string url = Convert.ToString(d["url"]);
                // Only paths starting with "/" get the site prefix; absolute URLs pass through
                // unchanged.
                if (url.StartsWith("/")) url = Config.SiteBaseUrl + url;
                list.Add(new Dictionary<string, object> { { "name", Convert.ToString(d["name"]) }, { "url", url } });
            }
            return list;
        }

        private async Task<object> GetDataAsync(string path)
        {
            string body = await HttpFactory.Shared.GetStringAsync(Config.SiteBaseUrl + path).ConfigureAwait(false);
            var root = _js.DeserializeObject(body) as Dictionary<string, object>;
            // code is compared as text, so both numeric 200 and string "200" pass. Any other code
            // throws with the server's msg, which callers turn into {error}.
            if (root == null || Convert.ToString(root["code"]) != "200")
                throw new InvalidOperationException(root != null && root.TryGetValue("msg", out object m) ? Convert.ToString(m) : "图标接口返回异常");
            return root.TryGetValue("data", out object data) ? data : null;
        }

        private string Error(Exception ex)
        {
            return _js.Serialize(new Dictionary<string, object> { { "error", NetError.Describe(ex) } });
        }
    }
}
