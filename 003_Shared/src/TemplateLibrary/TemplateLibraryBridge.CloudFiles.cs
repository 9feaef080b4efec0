/*
 * Turns raw responses from the TemplateApi calls into JSON strings that the JS side parses, for
 * file lists, folder paths, the folder tree, chart details, chart operations and locally recorded
 * insert files. File-list pages go through BuildFilesPageJson, which checks the response status
 * and works out the rows, the folders and the has-more flag. A folder path is first resolved from
 * the all-folder data, and the code falls back to a breadth-first crawl of folder listings when
 * that fails. The folder tree is flattened depth-first with a depth field on each entry. Each
 * public method catches exceptions from its work and reports them as JSON: an auth-required
 * payload, an error payload or an empty or not-found result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SyraBex.Shared.TemplateLibrary
{
    public partial class TemplateLibraryBridge
    {
        /// <summary>
        /// Turns one raw file-list response into the {rows, folders, total, page, hasMore} JSON.
        /// keepOwner, onlyMineId, myId and forceCollab go unchanged to FileRowsMap. page and
        /// pageSize only feed the hasMore estimate and the echoed page. It throws
        /// InvalidOperationException when the response is not a JSON object or reports failure, and
        /// AuthRequiredException for login-related failures, so callers must catch.
        /// </summary>
        private string BuildFilesPageJson(string raw, int page, int pageSize, bool keepOwner = false, string onlyMineId = null, string myId = null, bool forceCollab = false)
        {
            var root = _js.DeserializeObject(raw) as Dictionary<string, object>;
            if (root == null)
                throw new InvalidOperationException("接口返回非 JSON");

            // Status is checked only when a "code" or "ok" field is present. A response with
            // neither is treated as success and parsed as data.
            if (root.ContainsKey("code") || root.ContainsKey("ok"))
            {
                bool ok = true;
                if (root.ContainsKey("ok"))
                {
                    bool parsed;
                    // An "ok" value that does not parse as a boolean leaves ok at true.
                    if (bool.TryParse(Convert.ToString(root["ok"]), out parsed))
                        ok = parsed;
                }
                if (root.ContainsKey("code"))
                {
                    string code = Convert.ToString(root["code"]);
                    // Any code other than "200" or "0" marks failure even when "ok" said true. For
                    // example, code 401 with ok true still throws.
                    if (code != "200" && code != "0")
                        ok = false;
                }
                if (!ok)
                {
                    string msg = root.ContainsKey("msg") ? Convert.ToString(root["msg"]) : "";
                    // The message text picks the exception type. A failure whose msg mentions
                    // authentication, authorization, login or "token" becomes
                    // AuthRequiredException, so callers return the auth-required JSON instead of a
                    // generic error.
                    if (msg.Contains("鉴权") || msg.Contains("授权") || msg.Contains("登录") || msg.Contains("token"))
                        throw new TemplateApi.AuthRequiredException("登录已失效，请重新登录（" + msg + "）");
                    throw new InvalidOperationException("接口返回失败" + (string.IsNullOrEmpty(msg) ? "" : "：" + msg));
                }
            }

            // The payload may be wrapped in "data" or sit at the root. body falls back to root
            // when data is missing or is not an object.
            var data = root.ContainsKey("data") ? root["data"] as Dictionary<string, object> : null;
            var body = data ?? root;
            var rows = new List<object>();
            double pageCount = 0;
            double curPage = 0;

            try
            {
                // This is diagnostics only, and raw is cut to its first 400 characters. The empty
                // catch keeps a logging failure from aborting the page build.
                string keys = data != null ? string.Join(",", data.Keys) : "root:" + string.Join(",", root.Keys);
                Log("FilesPageRaw page=" + page + " keys=" + keys + " raw=" + (raw != null && raw.Length > 400 ? raw.Substring(0, 400) : raw));
            }
            catch { }

            // rows stays empty when FileRowsSource yields something that is not enumerable.
            var rowSource = FileRowsSource(body) as IEnumerable;
            if (rowSource != null)
                rows = FileRowsMap(rowSource, keepOwner, onlyMineId, myId, forceCollab);

            var folders = new List<object>();
            object folderSource = null;
            // Folders under data take precedence over root-level folders.
            if (data != null && data.ContainsKey("folders"))
                folderSource = data["folders"];
            else if (root.ContainsKey("folders"))
                folderSource = root["folders"];

            var folderItems = folderSource as IEnumerable;
            if (folderItems != null)
            {
                foreach (object item in folderItems)
                {
                    var folder = item as Dictionary<string, object>;
                    // Folder entries with a non-empty orgId are skipped. itemCount is null when
                    // absent, so the JS side can tell a missing count from zero.
                    if (folder == null || !string.IsNullOrEmpty(Str(folder, "orgId")))
                        continue;
                    folders.Add(new Dictionary<string, object>
                    {
                        ["folderId"] = Str(folder, "folderId"),
                        ["title"] = Str(folder, "title"),
                        ["itemCount"] = folder.ContainsKey("itemCount") ? (object)NumOf(folder, "itemCount") : null,
                        ["lastModify"] = Str(folder, "lastModify")
                    });
                }
            }

            // The order for resolving total is: body's total first, then data's total only if the
            // first is not positive. pageInfo.elementsCount then overrides both whenever pageInfo
            // is an object.
            double total = NumOf(body, "total");
            if (data != null)
            {
                if (total <= 0)
                    total = NumOf(data, "total");
                if (data.ContainsKey("pageInfo"))
                {
                    var pageInfo = data["pageInfo"] as Dictionary<string, object>;
                    if (pageInfo != null)
                    {
                        total = NumOf(pageInfo, "elementsCount");
                        pageCount = NumOf(pageInfo, "pageCount");
                        curPage = NumOf(pageInfo, "curPage");
                    }
                }
            }

            // With pageCount known: pageCount 5 and curPage 2 gives true, and curPage 5 gives
            // false. Without it: page 2, pageSize 30 and total 75 gives 75 > 60, so true. With
            // total 0 but 30 rows returned it is also true, because a full page suggests more.
            bool hasMore = (pageCount > 0 && curPage < pageCount)
                || (pageCount <= 0 && (total > page * pageSize || rows.Count >= pageSize));
            // A boolean hasNextPage in data overrides the computed value. A non-boolean value is
            // ignored.
            if (data != null && data.ContainsKey("hasNextPage") && data["hasNextPage"] is bool)
                hasMore = (bool)data["hasNextPage"];

            try
            {
                Log("FilesPageResp page=" + page + " rows=" + rows.Count + " folders=" + folders.Count + " total=" + total + " pageCount=" + pageCount + " curPage=" + curPage + " hasMore=" + hasMore);
            }
            catch { }

            return _js.Serialize(new Dictionary<string, object>
            {
                ["rows"] = rows,
                ["folders"] = folders,
                ["total"] = total,
                ["page"] = page,
                ["hasMore"] = hasMore
            });
        }

        // 返回 JSON 字符串（JS 侧 JSON.parse）
        public async Task<string> SearchFile(string searchName, string searchType, int page)
        {
            // searchType "colla" asks the API for collaboration files and keeps owners. "mine"
            // filters rows to the current user id. "" passes the user id as myId. Any other value
            // passes neither id. The page size for the hasMore estimate is fixed at 30.
            Log("SearchFile kw=" + searchName + " type=" + searchType + " pages=" + page);
            try
            {
                // Only "colla" is forwarded to the API as a type. Every other searchType,
                // including "mine", searches with an empty type and is filtered locally.
                string apiType = searchType == "colla" ? "colla" : "";
                string userId = await TemplateApi.CurrentUserIdAsync(_host).ConfigureAwait(false);
                string onlyMineId = searchType == "mine" ? userId : "";
                // markCollabId is set only for the unfiltered search (""). It stays null
                // otherwise, even for "mine".
                string markCollabId = searchType == "" ? userId : null;
                string raw = await TemplateApi.SearchFileByNameAsync(_host, searchName, apiType, page).ConfigureAwait(false);
                string json = BuildFilesPageJson(raw, page, 30, searchType == "colla", onlyMineId, markCollabId, false);
                Log("SearchFile 成功 pages=" + page + " onlyMineId=" + onlyMineId);
                return json;
            }
            catch (Exception ex)
            {
                Log("SearchFile 异常: " + ex.GetType().Name + " | " + ex.Message + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                // Failures, including those thrown by BuildFilesPageJson, become JSON. Auth errors
                // get the auth-required payload and everything else gets ErrorJson.
                return IsAuthRequired(ex) ? AuthRequiredJson("SearchFile") : ErrorJson(ex);
            }
        }

        public async Task<string> GetFolderPath(string folderId)
        {
            // Returns {ok, path}, where path lists {id, title} entries from the root down to
            // folderId.
            Log("GetFolderPath folderId=" + folderId);
            try
            {
                List<object> path = await ResolveFolderPathAsync(folderId).ConfigureAwait(false);
                return _js.Serialize(new Dictionary<string, object> { ["ok"] = true, ["path"] = path });
            }
            catch (Exception ex)
            {
                Log("GetFolderPath 异常: " + ex.GetType().Name + " | " + ex.Message + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetFolderPath") : ErrorJson(ex);
            }
        }

        /// <summary>
        /// Two strategies, and the result always starts with the root entry. First it builds a
        /// chain from the all-folder data. Any exception or null result there falls back to a
        /// breadth-first crawl from root using GetMyFilesAsync. That crawl reads only the first
        /// page of 30 entries per folder, sorted by lastModify descending, and makes at most 60
        /// listings. A folder not reached within those limits yields a root-only path.
        /// </summary>
        private async Task<List<object>> ResolveFolderPathAsync(string folderId)
        {
            var rootOnly = new List<object>
            {
                new Dictionary<string, object> { ["id"] = "root", ["title"] = "我的文件" }
            };
            // A null, empty or "root" id returns straight away with no network call.
            if (string.IsNullOrEmpty(folderId) || folderId == "root")
                return rootOnly;

            try
            {
                // Errors here, auth errors included, are swallowed by the catch so that the crawl
                // still runs.
                string allData = await TemplateApi.GetAllFolderDataAsync(_host).ConfigureAwait(false);
                List<object> chain = FolderChainFromAllData(allData, folderId);
                if (chain != null)
                    return chain;
            }
            catch { }

            // nodeById records each discovered folder with the folder whose listing first revealed
            // it as its parent. The ContainsKey check keeps the first discovery and keeps the
            // crawl from revisiting ids.
            var nodeById = new Dictionary<string, Dictionary<string, object>>
            {
                ["root"] = new Dictionary<string, object> { ["id"] = "root", ["title"] = "我的文件", ["parentId"] = "" }
            };
            var queue = new Queue<string>();
            queue.Enqueue("root");
            int expanded = 0;
            bool found = false;

            // expanded counts every dequeued folder, including those whose listing failed.
            while (queue.Count > 0 && expanded < 60 && !found)
            {
                string currentId = queue.Dequeue();
                expanded++;
                string raw;
                try
                {
                    raw = await TemplateApi.GetMyFilesAsync(_host, currentId, 1, 30, "lastModify", "desc").ConfigureAwait(false);
                }
                catch
                {
                    // A failed listing skips that folder's subtree instead of aborting the search.
                    continue;
                }

                foreach (var child in ParseFolderChildren(raw))
                {
                    string childId = Convert.ToString(child["id"] ?? "");
                    if (string.IsNullOrEmpty(childId) || nodeById.ContainsKey(childId))
                        continue;
                    nodeById[childId] = new Dictionary<string, object>
                    {
                        ["id"] = childId,
                        ["title"] = Convert.ToString(child["title"] ?? ""),
                        ["parentId"] = currentId
                    };
                    // The search stops as soon as the target is seen. break leaves the child loop
                    // and found ends the outer loop.
                    if (childId == folderId)
                    {
                        found = true;
                        break;
                    }
                    queue.Enqueue(childId);
                }
            }

            if (!found)
                return rootOnly;

            var path = new List<object>();
            string cursor = folderId;
            Dictionary<string, object> node;
            // Walks parent links from the target up to root, whose empty parentId ends the loop.
            // Example: for root → A → B with target B, the list is built as [B, A, root] and
            // reversed to [root, A, B].
            while (!string.IsNullOrEmpty(cursor) && nodeById.TryGetValue(cursor, out node))
            {
                path.Add(new Dictionary<string, object> { ["id"] = cursor, ["title"] = Convert.ToString(node["title"] ?? "") });
                cursor = Convert.ToString(node["parentId"] ?? "");
            }
            path.Reverse();

            // A chain that does not start at root is replaced by the root-only path.
            if (path.Count == 0 || Convert.ToString((path[0] as Dictionary<string, object>)?["id"]) != "root")
                return rootOnly;
            return path;
        }

        /// <summary>
        /// Expects "folders" to be an object whose keys group lists of folder entries. An entry
        /// without parentId takes its group key as its parent. It returns null, so the caller falls
        /// back, when "folders" is missing or not an object, when folderId is unknown, when a
        /// parent link points to an unknown id, or when 128 steps pass without reaching "root".
        /// </summary>
        private List<object> FolderChainFromAllData(string raw, string folderId)
        {
            var root = _js.DeserializeObject(raw) as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("folders"))
                return null;
            var groups = root["folders"] as Dictionary<string, object>;
            if (groups == null)
                return null;

            var byId = new Dictionary<string, Dictionary<string, object>>();
            foreach (var group in groups)
            {
                var items = group.Value as IEnumerable;
                if (items == null)
                    continue;
                foreach (object item in items)
                {
                    var folder = item as Dictionary<string, object>;
                    if (folder == null)
                        continue;
                    string id = Str(folder, "folderId");
                    // The first occurrence of an id across all groups wins. Later duplicates are
                    // ignored.
                    if (string.IsNullOrEmpty(id) || byId.ContainsKey(id))
                        continue;
                    string parentId = Str(folder, "parentId");
                    if (string.IsNullOrEmpty(parentId))
                        parentId = group.Key;
                    byId[id] = new Dictionary<string, object> { ["id"] = id, ["title"] = Str(folder, "title"), ["parentId"] = parentId };
                }
            }

            if (!byId.ContainsKey(folderId))
                return null;

            var chain = new List<Dictionary<string, object>>();
            string cursor = folderId;
            int steps = 0;
            // The 128-step cap bounds the walk when parent links form a cycle. Example: target C
            // with parent B, whose parent is "root", gives chain [C, B], which is reversed to [B,
            // C].
            while (cursor != "root" && steps++ < 128)
            {
                Dictionary<string, object> node;
                if (!byId.TryGetValue(cursor, out node))
                    return null;
                chain.Add(node);
                cursor = Convert.ToString(node["parentId"] ?? "");
            }
            if (cursor != "root")
                return null;
            chain.Reverse();

            // The walk stops before "root", so the root entry is prepended here and the result is
            // [root, B, C] in the example above.
            var result = new List<object>
            {
                new Dictionary<string, object> { ["id"] = "root", ["title"] = "我的文件" }
            };
            foreach (var node in chain)
                result.Add(new Dictionary<string, object> { ["id"] = node["id"], ["title"] = node["title"] });
            return result;
        }

        public async Task<string> GetFolderTree()
        {
            // Returns {ok, folders}, a flat, depth-annotated list for the JS side to indent.
            Log("GetFolderTree");
            try
            {
                string raw = await TemplateApi.GetAllFolderDataAsync(_host).ConfigureAwait(false);
                Log("GetFolderTree raw=" + (raw != null && raw.Length > 500 ? raw.Substring(0, 500) : raw));
                List<object> folders = BuildFlatFolderTree(raw);
                Log("GetFolderTree folders=" + folders.Count);
                return _js.Serialize(new Dictionary<string, object> { ["ok"] = true, ["folders"] = folders });
            }
            catch (Exception ex)
            {
                Log("GetFolderTree 异常: " + ex.GetType().Name + " | " + ex.Message + (ex.InnerException != null ? " | 内部: " + ex.InnerException.GetType().Name + " | " + ex.InnerException.Message : ""));
                return IsAuthRequired(ex) ? AuthRequiredJson("GetFolderTree") : ErrorJson(ex);
            }
        }

        /// <summary>
        /// The result always begins with root at depth 0, so empty or unparseable input yields only
        /// the root. "folders" is accepted at the top level or under "data", either as an object of
        /// groups or as a plain array.
        /// </summary>
        private List<object> BuildFlatFolderTree(string raw)
        {
            var result = new List<object>
            {
                new Dictionary<string, object> { ["id"] = "root", ["title"] = "我的文件", ["parentId"] = "", ["depth"] = 0 }
            };

            object folderSource = null;
            try
            {
                var root = _js.DeserializeObject(raw) as Dictionary<string, object>;
                if (root != null)
                {
                    if (root.ContainsKey("folders"))
                    {
                        folderSource = root["folders"];
                    }
                    else
                    {
                        // When neither "folders" nor "data" exists, the indexer throws
                        // KeyNotFoundException and the catch returns the root-only list.
                        var data = root["data"] as Dictionary<string, object>;
                        if (data != null && data.ContainsKey("folders"))
                            folderSource = data["folders"];
                    }
                }
            }
            catch
            {
                return result;
            }
            if (folderSource == null)
                return result;

            var byId = new Dictionary<string, Dictionary<string, object>>();
            var order = new List<string>();

            var groups = folderSource as Dictionary<string, object>;
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    var items = group.Value as IEnumerable;
                    if (items == null)
                        continue;
                    // A Dictionary also passes the IEnumerable check, but enumerating it yields
                    // key/value pairs that fail the cast. For a map-shaped group, its Values are
                    // iterated instead.
                    var asMap = group.Value as Dictionary<string, object>;
                    if (asMap != null)
                        items = asMap.Values;
                    foreach (object item in items)
                    {
                        var folder = item as Dictionary<string, object>;
                        if (folder == null)
                            continue;
                        string id = Str(folder, "folderId");
                        if (string.IsNullOrEmpty(id))
                            id = Str(folder, "id");
                        if (string.IsNullOrEmpty(id) || byId.ContainsKey(id))
                            continue;
                        string parentId = Str(folder, "parentId");
                        // The group key is the fallback parent, as in FolderChainFromAllData.
                        if (string.IsNullOrEmpty(parentId))
                            parentId = group.Key;
                        byId[id] = new Dictionary<string, object> { ["id"] = id, ["title"] = Str(folder, "title"), ["parentId"] = parentId };
                        order.Add(id);
                    }
                }
            }
            else
            {
                // In the array form, parentId is kept as given and may be empty.
                var items = folderSource as IEnumerable;
                if (items != null)
                {
                    foreach (object item in items)
                    {
                        var folder = item as Dictionary<string, object>;
                        if (folder == null)
                            continue;
                        string id = Str(folder, "folderId");
                        if (string.IsNullOrEmpty(id))
                            id = Str(folder, "id");
                        if (string.IsNullOrEmpty(id) || byId.ContainsKey(id))
                            continue;
                        byId[id] = new Dictionary<string, object> { ["id"] = id, ["title"] = Str(folder, "title"), ["parentId"] = Str(folder, "parentId") };
                        order.Add(id);
                    }
                }
            }

            if (byId.Count == 0)
                return result;

            // Children are grouped in input order. A parent that is empty, "root" or not a known
            // folder is attached to root, so orphans still appear at depth 1.
            var childrenOf = new Dictionary<string, List<string>>();
            foreach (string id in order)
            {
                string parentId = Convert.ToString(byId[id]["parentId"] ?? "");
                if (string.IsNullOrEmpty(parentId) || parentId == "root" || !byId.ContainsKey(parentId))
                    parentId = "root";
                List<string> children;
                if (!childrenOf.TryGetValue(parentId, out children))
                {
                    children = new List<string>();
                    childrenOf[parentId] = children;
                }
                children.Add(id);
            }

            // visited starts with root. AppendFolderChildren skips any id it has already emitted,
            // which also stops recursion from looping.
            var visited = new HashSet<string> { "root" };
            AppendFolderChildren(childrenOf, byId, visited, "root", 1, result);
            return result;
        }

        /// <summary>
        /// Emits in depth-first pre-order: each folder is followed straight away by its
        /// descendants, and depth is the distance from root. Example: root has children A and B,
        /// and A has child C, giving root(0), A(1), C(2), B(1). Recursion goes as deep as the
        /// folder tree.
        /// </summary>
        private void AppendFolderChildren(Dictionary<string, List<string>> childrenOf, Dictionary<string, Dictionary<string, object>> byId, HashSet<string> visited, string parentId, int depth, List<object> outp)
        {
            List<string> children;
            if (!childrenOf.TryGetValue(parentId, out children))
                return;
            foreach (string id in children)
            {
                if (string.IsNullOrEmpty(id) || !visited.Add(id))
                    continue;
                var node = byId[id];
                outp.Add(new Dictionary<string, object> { ["id"] = id, ["title"] = node["title"], ["parentId"] = parentId, ["depth"] = depth });
                AppendFolderChildren(childrenOf, byId, visited, id, depth + 1, outp);
            }
        }

        /// <summary>
        /// Reads the data.folders array of a GetMyFilesAsync response into {id, title} entries and
        /// skips entries without a folderId. A missing shape or any exception yields an empty list,
        /// which the crawl treats as a folder with no subfolders.
        /// </summary>
        private List<Dictionary<string, object>> ParseFolderChildren(string raw)
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                var root = _js.DeserializeObject(raw) as Dictionary<string, object>;
                if (root == null || !root.ContainsKey("data"))
                    return result;
                var data = root["data"] as Dictionary<string, object>;
                if (data == null || !data.ContainsKey("folders"))
                    return result;
                var items = data["folders"] as IEnumerable;
                if (items == null)
                    return result;
                foreach (object item in items)
                {
                    var folder = item as Dictionary<string, object>;
                    if (folder == null)
                        continue;
                    string id = Str(folder, "folderId");
                    if (!string.IsNullOrEmpty(id))
                        result.Add(new Dictionary<string, object> { ["id"] = id, ["title"] = Str(folder, "title") });
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 从文件图表信息里读缩略图地址。
        /// </summary>
        public async Task<string> GetChartThumb(string chartId)
        {
            // Always returns {url}. The url is empty when no thumbnail is found or on any error,
            // auth errors included.
            Log("GetChartThumb chartId=" + chartId);
            try
            {
                string raw = await TemplateApi.GetChartInfoAsync(_host, chartId).ConfigureAwait(false);
                string url = "";
                try
                {
                    var info = _js.DeserializeObject(raw) as Dictionary<string, object>;
                    if (info != null)
                    {
                        string thumb = FindThumbField(info);
                        if (!string.IsNullOrEmpty(thumb))
                            url = thumb.StartsWith("http://") || thumb.StartsWith("https://") ? thumb : TemplateApi.FileThumbUrl(thumb, chartId);
                    }
                }
                catch { }
                Log("GetChartThumb -> " + url);
                return _js.Serialize(new Dictionary<string, object> { ["url"] = url });
            }
            catch (Exception ex)
            {
                Log("GetChartThumb 异常: " + ex.GetType().Name + " | " + ex.Message);
                return _js.Serialize(new Dictionary<string, object> { ["url"] = "" });
            }
        }

        /// <summary>
        /// 查文件图表当前所在目录（folderId）、标题、是否已删除/在回收站。
        /// </summary>
        public async Task<string> GetFileLocInfo(string chartId)
        {
            // Returns {ok, folderId, title, deleted, msg}. A missing data object or any non-auth
            // error gives ok false with a not-found message.
            Log("GetFileLocInfo chartId=" + chartId);
            try
            {
                string raw = await TemplateApi.GetChartInfoAsync(_host, chartId).ConfigureAwait(false);
                var root = TryParseObj(raw);
                object dataValue;
                var data = root != null && root.TryGetValue("data", out dataValue) ? dataValue as Dictionary<string, object> : null;
                if (data == null)
                {
                    Log("GetFileLocInfo 无 data 字段 raw=" + Truncate(raw, 300));
                    return _js.Serialize(new Dictionary<string, object> { ["ok"] = false, ["msg"] = "未找到该文件" });
                }
                // A missing folderId is reported as "root" and a missing title as an empty string.
                string folderId = ToStr(data, "folderId") ?? "root";
                string title = ToStr(data, "title") ?? "";
                // The file counts as deleted when either the deleted flag or the trashRoot flag is
                // true.
                bool deleted = ToBool(data, "deleted") || ToBool(data, "trashRoot");
                Log("GetFileLocInfo -> folderId=" + folderId + " deleted=" + deleted + " title=" + title);
                return _js.Serialize(new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["folderId"] = folderId,
                    ["title"] = title,
                    ["deleted"] = deleted,
                    ["msg"] = ""
                });
            }
            catch (Exception ex) when (IsAuthRequired(ex))
            {
                // The exception filter sends auth failures to the auth JSON without logging. All
                // other exceptions fall to the next catch.
                return AuthRequiredJson("GetFileLocInfo");
            }
            catch (Exception ex)
            {
                Log("GetFileLocInfo 异常: " + ex.GetType().Name + " | " + ex.Message);
                return _js.Serialize(new Dictionary<string, object> { ["ok"] = false, ["msg"] = "未找到该文件" });
            }
        }

        /// <summary>
        /// First tries the candidate keys in fixed priority on this node. It then searches
        /// depth-first into nested objects and ArrayList items, in dictionary enumeration order.
        /// The first non-whitespace string wins, non-string values are ignored, and it returns ""
        /// when nothing matches.
        /// </summary>
        private static string FindThumbField(Dictionary<string, object> node)
        {
            foreach (string key in new[] { "thumbnail", "thumb", "thumbnailUrl", "cover", "img", "fileImg", "previewImg", "imgOriginal" })
            {
                object value;
                if (node.TryGetValue(key, out value))
                {
                    var text = value as string;
                    if (text != null && !string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }

            foreach (var pair in node)
            {
                var child = pair.Value as Dictionary<string, object>;
                if (child != null)
                {
                    string found = FindThumbField(child);
                    if (!string.IsNullOrEmpty(found))
                        return found;
                    // A nested object that yields nothing moves the search on to the next key.
                    continue;
                }
                var list = pair.Value as ArrayList;
                if (list == null)
                    continue;
                foreach (object item in list)
                {
                    var entry = item as Dictionary<string, object>;
                    if (entry == null)
                        continue;
                    string found = FindThumbField(entry);
                    if (!string.IsNullOrEmpty(found))
                        return found;
                }
            }
            return "";
        }

        public async Task<string> RenameChart(string chartId, string title)
        {
            // Each chart operation below follows the same pattern. It calls the API, passes the
            // raw response to WrapOpResult with an operation label, and passes any exception to
            // OpError with that same label.
            Log("RenameChart chartId=" + chartId + " title=" + title);
            try
            {
                string raw = await TemplateApi.RenameChartAsync(_host, chartId, title).ConfigureAwait(false);
                return WrapOpResult(raw, "重命名");
            }
            catch (Exception ex)
            {
                return OpError("重命名", ex);
            }
        }

        public async Task<string> TrashChart(string chartId)
        {
            Log("TrashChart chartId=" + chartId);
            try
            {
                string raw = await TemplateApi.TrashChartAsync(_host, chartId).ConfigureAwait(false);
                return WrapOpResult(raw, "删除");
            }
            catch (Exception ex)
            {
                return OpError("删除", ex);
            }
        }

        public async Task<string> BatchTrash(string fileIds)
        {
            // fileIds is forwarded as a single string. Its format is whatever
            // TemplateApi.TrashChartBatchAsync accepts.
            Log("BatchTrash files=" + fileIds);
            try
            {
                string raw = await TemplateApi.TrashChartBatchAsync(_host, fileIds).ConfigureAwait(false);
                return WrapOpResult(raw, "删除");
            }
            catch (Exception ex)
            {
                return OpError("删除", ex);
            }
        }

        public async Task<string> QuitColla(string chartId)
        {
            Log("QuitColla chartId=" + chartId);
            try
            {
                // This uses the same result wrapping as the other operations, labelled as quitting
                // collaboration.
                string raw = await TemplateApi.QuitCollaAsync(_host, chartId).ConfigureAwait(false);
                return WrapOpResult(raw, "退出协作");
            }
            catch (Exception ex)
            {
                return OpError("退出协作", ex);
            }
        }

        public async Task<string> AddShortAccess(string chartId)
        {
            Log("AddShortAccess chartId=" + chartId);
            try
            {
                // Adding to and removing from quick access differ only in the API call and the
                // label.
                string raw = await TemplateApi.AddShortAccessAsync(_host, chartId).ConfigureAwait(false);
                return WrapOpResult(raw, "添加到快捷访问");
            }
            catch (Exception ex)
            {
                return OpError("添加到快捷访问", ex);
            }
        }

        public async Task<string> RemoveShortAccess(string chartId)
        {
            Log("RemoveShortAccess chartId=" + chartId);
            try
            {
                string raw = await TemplateApi.RemoveShortAccessAsync(_host, chartId).ConfigureAwait(false);
                return WrapOpResult(raw, "取消快捷访问");
            }
            catch (Exception ex)
            {
                return OpError("取消快捷访问", ex);
            }
        }

        public async Task<string> MoveFile(string chartId, string targetFolderId)
        {
            Log("MoveFile chartId=" + chartId + " targetFolderId=" + targetFolderId);
            try
            {
                // targetFolderId is forwarded unchanged, so the caller supplies a valid folder id.
                string raw = await TemplateApi.MoveFileAsync(_host, chartId, targetFolderId).ConfigureAwait(false);
                return WrapOpResult(raw, "移动");
            }
            catch (Exception ex)
            {
                return OpError("移动", ex);
            }
        }

        public async Task<string> CopyFile(string chartId, string targetFolderId)
        {
            Log("CopyFile chartId=" + chartId + " targetFolderId=" + targetFolderId);
            try
            {
                // Copy mirrors MoveFile, with a different API call and label.
                string raw = await TemplateApi.CopyFileAsync(_host, chartId, targetFolderId).ConfigureAwait(false);
                return WrapOpResult(raw, "复制");
            }
            catch (Exception ex)
            {
                return OpError("复制", ex);
            }
        }

        /// <summary>批量移动/复制</summary>
        public async Task<string> BatchOperation(string fileIds, string type, string targetFolderId)
        {
            // Any type other than "copy" is labelled as a move, but the type itself is forwarded
            // unchanged to the API.
            string op = type == "copy" ? "复制" : "移动";
            Log("BatchOperation type=" + type + " files=" + fileIds + " target=" + targetFolderId);
            try
            {
                string raw = await TemplateApi.BatchOperationAsync(_host, fileIds, type, targetFolderId).ConfigureAwait(false);
                return WrapOpResult(raw, op);
            }
            catch (Exception ex)
            {
                return OpError(op, ex);
            }
        }

        /// <summary>路径是否处于系统临时目录</summary>
        internal static bool IsTempPath(string path)
        {
            // Null or empty paths are never treated as temporary.
            if (string.IsNullOrEmpty(path))
                return false;
            string tempDir = Path.GetTempPath();
            if (string.IsNullOrEmpty(tempDir))
                return false;
            // A trailing separator keeps sibling directories from matching. Without it, a temp dir
            // ending in "Temp" would also match paths under "Temp2". The comparison is ordinal and
            // ignores case.
            if (!tempDir.EndsWith("\\") && !tempDir.EndsWith("/"))
                tempDir = tempDir + Path.DirectorySeparatorChar;
            return path.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase);
        }

        public Task<string> GetLocalInsertFiles()   // Task.Run 包起来，保证调用方 await 到的永远是 Task（无论内部是否同步抛错）
        {
            // Reads the current user's insert records on a pool thread. It keeps only records
            // whose path is non-empty, whose file exists and which are not under the temp
            // directory, and returns {items}. An exception while reading the store ends the loop,
            // but the items collected so far are still returned.
            return Task.Run(() =>
            {
                var items = new List<object>();
                try
                {
                    foreach (Dictionary<string, object> record in InsertRecordStore.ReadAll(WebViewHostBase.CurrentUserId))
                    {
                        string path = Str(record, "path");
                        if (string.IsNullOrEmpty(path))
                            continue;

                        string status = "ok";
                        string docModifiedAt = "";
                        double modifiedTs = 0;
                        try
                        {
                            // The status is "ok" when the file exists. It is "deleted" when the
                            // directory exists but the file does not, and "unreachable" when the
                            // directory is missing or the check throws. Only "ok" records are
                            // emitted.
                            if (File.Exists(path))
                            {
                                DateTime lastWrite = File.GetLastWriteTimeUtc(path);
                                // The write time is UTC, so the round-trip "o" format produces an
                                // ISO 8601 string ending in Z.
                                docModifiedAt = lastWrite.ToString("o");
                                // modifiedTs is the number of seconds since the Unix epoch, with a
                                // fraction. For example, 1970-01-02 00:00 UTC gives 86400.
                                modifiedTs = (lastWrite - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            }
                            else
                            {
                                string dir = Path.GetDirectoryName(path);
                                status = !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? "deleted" : "unreachable";
                            }
                        }
                        catch
                        {
                            status = "unreachable";
                        }

                        // Files that are missing, unreachable or under the system temp directory
                        // are left out of the list.
                        if (status != "ok" || IsTempPath(path))
                            continue;

                        string kind = Str(record, "kind");
                        items.Add(new Dictionary<string, object>
                        {
                            ["path"] = path,
                            ["name"] = Str(record, "name"),
                            ["host"] = Str(record, "host"),
                            ["hostName"] = HostNameOf(Str(record, "host")),
                            ["kind"] = kind,
                            ["kindName"] = KindNameOf(kind),
                            ["title"] = Str(record, "title"),
                            ["chartId"] = Str(record, "chartId"),
                            ["url"] = Str(record, "url"),
                            ["lastInsertAt"] = Str(record, "lastInsertAt"),
                            ["docModifiedAt"] = docModifiedAt,
                            ["modifiedTs"] = modifiedTs,
                            ["status"] = status
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged only, and the method still serializes whatever items were
                    // collected.
                    Log("GetLocalInsertFiles 异常: " + ex.GetType().Name + " | " + ex.Message);
                }
                Log("GetLocalInsertFiles 条数=" + items.Count);
                return _js.Serialize(new Dictionary<string, object> { ["items"] = items });
            });
        }
    }
}
