// 替身（stand-in）：SyraBex 网站的绘图工作台接口（真站点在此无法访问）——客户端 TemplateApi 与 IconLibraryBridge 调用的全部接口。
// 模板：<data>/templates/<id>.json {id, name, type, definition, price?, vip?, tags?, cloneCount?, likeCount?, owner?}；
// 文件夹：<user>/folders/<id>.json；模板使用/收藏/点赞与快捷访问：<user>/workbench.json；订单：<data>/orders/<uuid>.json（恒为未支付）；
// 图标：<data>/icons/<分组>/<名字>.svg|png。接口见 README「The site stand-in」一节。
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyraBexServer
{
    static partial class Server
    {
        // ─── 模板 ──────────────────────────────────────────────────

        static List<Dictionary<string, object>> Templates()
        {
            string dir = Path.Combine(DataDir, "templates");
            return !Directory.Exists(dir) ? new List<Dictionary<string, object>>()
                : Directory.GetFiles(dir, "*.json").Select(ReadJson).Where(t => t != null && IsSafeName(Str(t, "id"))).OrderBy(t => Str(t, "id")).ToList();
        }

        static Dictionary<string, object> Template(string id)
        {
            return IsSafeName(id) ? ReadJson(Path.Combine(DataDir, "templates", id + ".json")) : null;
        }

        static double Num(Dictionary<string, object> d, string key)
        {
            double v;
            return double.TryParse(Str(d, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        static bool IsMindCategory(string c) { return (c ?? "").IndexOf("mind", StringComparison.OrdinalIgnoreCase) >= 0 || (c ?? "").IndexOf("outline", StringComparison.OrdinalIgnoreCase) >= 0; }

        static bool TplMatches(Dictionary<string, object> t, string keyword)
        {
            if (string.IsNullOrEmpty(keyword)) return true;
            var tags = t.TryGetValue("tags", out object v) && v is IEnumerable e && !(v is string) ? e.Cast<object>().Select(Convert.ToString) : Enumerable.Empty<string>();
            return (Str(t, "name") ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 || tags.Contains(keyword);
        }

        /// <summary>站点模板行：{chartId, title, category, thumbnail, price, vipFree, cloneCount, likeCount}。</summary>
        static Dictionary<string, object> TplRow(Dictionary<string, object> t)
        {
            return new Dictionary<string, object>
            {
                { "chartId", Str(t, "id") }, { "title", Str(t, "name") }, { "category", Str(t, "type") ?? "flow" }, { "thumbnail", Str(t, "thumbnail") ?? "" },
                { "price", Num(t, "price") }, { "vipFree", Str(t, "vip") == "True" || Str(t, "vip") == "true" },
                { "cloneCount", Num(t, "cloneCount") }, { "likeCount", Num(t, "likeCount") }
            };
        }

        [Route("GET", "/api/template/list")]
        static void TemplateList(Ctx c)
        {
            string category = c.Arg("category") ?? "", keyword = (c.Arg("keyword") ?? "").Trim();
            var rows = Templates().Where(t => (category.Length == 0 || IsMindCategory(category) == IsMindCategory(Str(t, "type"))) && TplMatches(t, keyword))
                                  .Select(TplRow).ToList();
            c.Ok(new Dictionary<string, object> { { "rows", rows }, { "total", rows.Count } });
        }

        /// <summary>模板搜索页（服务端渲染）：数据内嵌在 &lt;script id="__SSR_DATA__"&gt;；超出末页（第 2 页起）回 404。</summary>
        [Route("GET", "/template/search/*")]
        static void TemplateSearchPage(Ctx c)
        {
            const int size = 12;
            string tag = Uri.UnescapeDataString(c.Path.Substring("/template/search/".Length)).Trim();
            int page = Math.Max(1, IntArg(c, "page", 1));
            var all = Templates().Where(t => TplMatches(t, tag)).ToList();
            if (page > 1 && (page - 1) * size >= all.Count) { c.Html("没有更多", "<p>没有更多模板</p>", 404); return; }
            var rows = all.Skip((page - 1) * size).Take(size).Select(TplRow).ToList();
            c.Html("模板搜索 " + tag, "<h1>" + HtmlEncode(tag) + "</h1><script id=\"__SSR_DATA__\" type=\"application/json\">"
                + Json.Serialize(new Dictionary<string, object> { { "rows", rows }, { "page", page } }) + "</script>");
        }

        // 用户的工作台状态：used / fav / liked（模板 id）、shortAccess / favCharts（文件 id）
        static string StatePath(string user) { return Path.Combine(UserDir(user), "workbench.json"); }

        static List<string> StateList(string user, string key)
        {
            var s = ReadJson(StatePath(user));
            return s != null && s.TryGetValue(key, out object v) && v is IEnumerable e ? e.Cast<object>().Select(Convert.ToString).ToList() : new List<string>();
        }

        /// <summary>on 为 null 时切换；返回之后是否在表里。最近加入的排在前面。</summary>
        static bool SetState(string user, string key, string id, bool? on)
        {
            var s = ReadJson(StatePath(user)) ?? new Dictionary<string, object>();
            var list = StateList(user, key);
            bool now = on ?? !list.Contains(id);
            list.Remove(id);
            if (now) list.Insert(0, id);
            s[key] = list;
            WriteJson(StatePath(user), s);
            return now;
        }

        [Route("GET", "/api/template/mine")]
        static void TemplateMine(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string tab = c.Arg("tab");
            var rows = tab == "pub" ? Templates().Where(t => Str(t, "owner") == user).Select(TplRow)
                : StateList(user, tab == "fav" ? "fav" : "used").Select(Template).Where(t => t != null).Select(TplRow);
            c.Ok(Paged(c, rows, "chartTemplates", 20));
        }

        static bool Purchased(string user, string templateId)
        {
            string dir = Path.Combine(DataDir, "orders");
            return Directory.Exists(dir) && Directory.GetFiles(dir, "*.json").Select(ReadJson)
                .Any(o => o != null && Str(o, "user") == user && Str(o, "chartId") == templateId && Str(o, "status") == "paid");
        }

        /// <summary>使用前检查：文件数满 → overd/fileCount；付费且未买 → pay + price；会员模板且非会员 → buy；否则 ok。</summary>
        [Route("GET", "/api/template/clone_check")]
        static void CloneCheck(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var t = Template(c.Arg("chartId"));
            if (t == null) { c.Reply(404, "模板不存在"); return; }
            string result = CloneResult(user, t);
            c.Ok(new Dictionary<string, object> { { "result", result }, { "price", Num(t, "price") }, { "overType", result == "overd" ? "fileCount" : "" } });
        }

        static string CloneResult(string user, Dictionary<string, object> t)
        {
            if (!IsMember(user) && UserFiles(user).Count(f => !IsTrashed(f)) >= FreeFileLimit) return "overd";
            if (Num(t, "price") > 0 && !Purchased(user, Str(t, "id"))) return "pay";
            if (TplRow(t)["vipFree"] is bool vip && vip && !IsMember(user)) return "buy";
            return "ok";
        }

        [Route("POST", "/api/template/create_preorder")]
        static void CreatePreOrder(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var t = Template(c.Arg("chartId"));
            if (t == null || Num(t, "price") <= 0) { c.Reply(400, "该模板无需购买"); return; }
            string uuid = NewId();
            WriteJson(Path.Combine(DataDir, "orders", uuid + ".json"), new Dictionary<string, object>
                { { "uuid", uuid }, { "user", user }, { "chartId", Str(t, "id") }, { "price", Num(t, "price") }, { "status", "init" }, { "created", NowMs() } });
            c.Ok(new Dictionary<string, object> { { "orderId", uuid } });
        }

        [Route("GET", "/api/template/order_status")]
        static void OrderStatus(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string uuid = c.Arg("uuid");
            var o = IsSafeName(uuid) ? ReadJson(Path.Combine(DataDir, "orders", uuid + ".json")) : null;
            if (o == null || Str(o, "user") != user) { c.Reply(404, "订单不存在"); return; }
            c.Ok(new Dictionary<string, object> { { "status", Str(o, "status") } });
        }

        /// <summary>用模板新建文件：再查一次使用条件与文件数，复制模板 definition，记「最近使用」，使用数 +1。</summary>
        [Route("POST", "/api/template/diagram_create")]
        static void DiagramCreate(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var t = Template(c.Arg("templateId"));
            if (t == null) { c.Reply(404, "模板不存在"); return; }
            string check = CloneResult(user, t);
            if (check == "pay" || check == "buy") { c.Reply(403, check == "pay" ? "请先购买该模板" : "该模板仅限会员使用"); return; }
            if (!CheckQuota(c, user)) return;
            string folderId = c.Arg("folderId");
            if (!IsLiveFolder(user, folderId)) folderId = "root";
            t.TryGetValue("definition", out object def);
            var file = NewFile(user, string.IsNullOrEmpty(Str(t, "type")) ? c.Arg("category") ?? "flow" : Str(t, "type"), Str(t, "name"), folderId,
                def == null ? null : def as string ?? Json.Serialize(def), null);
            SetState(user, "used", Str(t, "id"), true);
            t["cloneCount"] = Num(t, "cloneCount") + 1;
            WriteJson(Path.Combine(DataDir, "templates", Str(t, "id") + ".json"), t);
            c.Ok(FileSummary(c, file));
        }

        [Route("POST", "/api/template/favourite")]
        static void FavouriteTemplate(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var t = Template(c.Arg("chartId"));
            if (t == null) { c.Reply(404, "模板不存在"); return; }
            c.Ok(new Dictionary<string, object> { { "favourite", SetState(user, "fav", Str(t, "id"), null) } });
        }

        [Route("POST", "/api/template/like")]
        static void LikeTemplate(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var t = Template(c.Arg("chartId"));
            if (t == null) { c.Reply(404, "模板不存在"); return; }
            bool liked = SetState(user, "liked", Str(t, "id"), null);
            t["likeCount"] = Math.Max(0, Num(t, "likeCount") + (liked ? 1 : -1));
            WriteJson(Path.Combine(DataDir, "templates", Str(t, "id") + ".json"), t);
            c.Ok(new Dictionary<string, object> { { "liked", liked }, { "likeCount", t["likeCount"] } });
        }

        // ─── 文件夹 / 文件列表 ────────────────────────────────────

        static int IntArg(Ctx c, string key, int fallback)
        {
            int v;
            return int.TryParse(c.Arg(key), out v) && v > 0 ? v : fallback;
        }

        /// <summary>分页：data {&lt;key&gt;: 本页, total, pageInfo {elementsCount, pageCount, curPage}}（页码从 1 起）。</summary>
        static Dictionary<string, object> Paged(Ctx c, IEnumerable<object> items, string key, int defaultSize)
        {
            var all = items.ToList();
            int page = IntArg(c, "page", 1), size = IntArg(c, "pageSize", defaultSize);
            return new Dictionary<string, object>
            {
                { key, all.Skip((page - 1) * size).Take(size).ToList() }, { "total", all.Count },
                { "pageInfo", new Dictionary<string, object> { { "elementsCount", all.Count }, { "pageCount", (all.Count + size - 1) / size }, { "curPage", page } } }
            };
        }

        static string FolderPath(string user, string id) { return Path.Combine(UserDir(user, "folders"), id + ".json"); }

        static Dictionary<string, object> LoadFolder(string user, string id) { return IsSafeName(id) && id != "root" ? ReadJson(FolderPath(user, id)) : null; }

        static List<Dictionary<string, object>> Folders(string user)
        {
            return Directory.GetFiles(UserDir(user, "folders"), "*.json").Select(ReadJson).Where(f => f != null).ToList();
        }

        /// <summary>文件夹（含各级上级）都没进回收站；root 总是在。</summary>
        static bool IsLiveFolder(string user, string id)
        {
            for (int depth = 0; depth < 64; depth++)
            {
                if (string.IsNullOrEmpty(id) || id == "root") return true;
                var f = LoadFolder(user, id);
                if (f == null || IsTrashed(f)) return false;
                id = Str(f, "parentId");
            }
            return false;
        }

        static bool IsLiveFile(string user, Dictionary<string, object> f) { return !IsTrashed(f) && IsLiveFolder(user, Str(f, "folderId")); }

        /// <summary>站点文件行：{chartId, title, category, thumbnail, lastModify, createTime, folderId, userId, owner{userId, fullName}}。</summary>
        static Dictionary<string, object> Row(string owner, Dictionary<string, object> f)
        {
            var p = ReadJson(Path.Combine(UserDir(owner), "profile.json"));
            return new Dictionary<string, object>
            {
                { "chartId", Str(f, "fileId") }, { "title", Str(f, "name") }, { "category", Str(f, "category") }, { "thumbnail", "" },
                { "lastModify", Str(f, "updated") }, { "createTime", Str(f, "created") }, { "folderId", Str(f, "folderId") },
                { "userId", Str(p, "userId") }, { "owner", new Dictionary<string, object> { { "userId", Str(p, "userId") }, { "fullName", Str(p, "fullName") } } }
            };
        }

        static Dictionary<string, object> FolderRow(string user, Dictionary<string, object> f)
        {
            string id = Str(f, "folderId");
            return new Dictionary<string, object>
            {
                { "folderId", id }, { "title", Str(f, "title") }, { "parentId", Str(f, "parentId") }, { "lastModify", Str(f, "updated") },
                { "itemCount", UserFiles(user).Count(x => !IsTrashed(x) && Str(x, "folderId") == id) + Folders(user).Count(x => !IsTrashed(x) && Str(x, "parentId") == id) }
            };
        }

        static IEnumerable<Dictionary<string, object>> Sorted(Ctx c, IEnumerable<Dictionary<string, object>> files)
        {
            string key = c.Arg("sidx") == "createTime" ? "created" : c.Arg("sidx") == "title" ? "name" : "updated";
            Func<Dictionary<string, object>, string> k = f => key == "name" ? Str(f, key) : (Str(f, key) ?? "").PadLeft(16, '0');
            return c.Arg("sort") == "asc" ? files.OrderBy(k, StringComparer.Ordinal) : files.OrderByDescending(k, StringComparer.Ordinal);
        }

        [Route("GET", "/api/personal/folder/list")]
        static void FolderList(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string folderId = c.Arg("folderId") ?? "root";
            if (!IsLiveFolder(user, folderId)) { c.Reply(404, "文件夹不存在"); return; }
            var data = Paged(c, Sorted(c, UserFiles(user).Where(f => !IsTrashed(f) && Str(f, "folderId") == folderId)).Select(f => Row(user, f)), "charts", 60);
            data["folders"] = IntArg(c, "page", 1) > 1 ? new List<object>()
                : Folders(user).Where(f => !IsTrashed(f) && Str(f, "parentId") == folderId).OrderBy(f => Str(f, "title")).Select(f => (object)FolderRow(user, f)).ToList();
            c.Ok(data);
        }

        /// <summary>全部文件夹，按上级分组放在顶层 folders：{code, msg, folders: {&lt;parentId&gt;: [ {folderId, title, parentId, …} ]}}。</summary>
        [Route("GET", "/api/personal/folder/all")]
        static void FolderAll(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var groups = Folders(user).Where(f => IsLiveFolder(user, Str(f, "folderId"))).GroupBy(f => Str(f, "parentId") ?? "root")
                .ToDictionary(g => g.Key, g => (object)g.Select(f => FolderRow(user, f)).ToList());
            Send(c, new Dictionary<string, object> { { "code", 200 }, { "msg", "ok" }, { "folders", groups } });
        }

        static void Send(Ctx c, object o) { c.Send(200, "application/json; charset=utf-8", Utf8.GetBytes(Json.Serialize(o))); }

        [Route("GET", "/api/personal/chart/history")]
        static void ChartHistory(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            c.Ok(Paged(c, UserFiles(user).Where(f => IsLiveFile(user, f)).OrderByDescending(f => (Str(f, "updated") ?? "").PadLeft(16, '0'), StringComparer.Ordinal)
                .Select(f => Row(user, f)), "charts", 30));
        }

        [Route("GET", "/api/personal/chart/fav")]
        static void ChartFav(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            c.Ok(Paged(c, StateList(user, "favCharts").Select(id => LoadFile(user, id)).Where(f => f != null && IsLiveFile(user, f)).Select(f => Row(user, f)), "charts", 30));
        }

        /// <summary>协作：文件记录的 collaborators 列表（用户名）。shared = 别人与我协作的文件，mine = 我发起协作的文件。</summary>
        static IEnumerable<Dictionary<string, object>> SharedWith(string user)
        {
            string users = Path.Combine(DataDir, "users");
            return Directory.GetDirectories(users).Select(Path.GetFileName).Where(o => o != user)
                .SelectMany(o => UserFiles(o).Where(f => IsLiveFile(o, f) && Collaborators(f).Contains(user)).Select(f => Row(o, f)));
        }

        static List<string> Collaborators(Dictionary<string, object> f)
        {
            return f.TryGetValue("collaborators", out object v) && v is IEnumerable e && !(v is string) ? e.Cast<object>().Select(Convert.ToString).ToList() : new List<string>();
        }

        [Route("GET", "/api/personal/colla/list")]
        static void CollaList(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var rows = c.Arg("scope") == "mine"
                ? UserFiles(user).Where(f => IsLiveFile(user, f) && Collaborators(f).Count > 0).Select(f => Row(user, f))
                : SharedWith(user);
            c.Ok(Paged(c, rows, "charts", 30));
        }

        [Route("POST", "/api/personal/colla/quit")]
        static void CollaQuit(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string id = c.Arg("chartId");
            foreach (var owner in Directory.GetDirectories(Path.Combine(DataDir, "users")).Select(Path.GetFileName).Where(o => o != user))
            {
                var f = LoadFile(owner, id);
                if (f == null || !Collaborators(f).Contains(user)) continue;
                f["collaborators"] = Collaborators(f).Where(u => u != user).ToList();
                SaveFile(owner, f);
                c.Ok(null);
                return;
            }
            c.Reply(404, "未参与该文件的协作");
        }

        /// <summary>按名字搜自己的文件；type=colla 时也搜与我协作的文件。</summary>
        [Route("GET", "/api/personal/chart/search")]
        static void ChartSearch(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string name = (c.Arg("name") ?? "").Trim();
            var rows = UserFiles(user).Where(f => IsLiveFile(user, f)).Select(f => Row(user, f));
            if (c.Arg("type") == "colla") rows = rows.Concat(SharedWith(user));
            c.Ok(Paged(c, rows.Where(r => Str(r, "title").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0), "charts", 30));
        }

        /// <summary>文件信息：data {chartId, title, folderId, deleted, category, thumbnail, chart {title, fileName}}。</summary>
        [Route("GET", "/api/personal/chart/info")]
        static void ChartInfo(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var f = LoadFile(user, c.Arg("chartId"));
            if (f == null) { c.Reply(404, "文件不存在"); return; }
            var data = Row(user, f);
            data["deleted"] = !IsLiveFile(user, f);
            data["chart"] = new Dictionary<string, object> { { "title", Str(f, "name") }, { "fileName", Str(f, "name") } };
            c.Ok(data);
        }

        [Route("POST", "/api/personal/chart/rename")]
        static void ChartRename(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var f = LoadFile(user, c.Arg("chartId"));
            string title = (c.Arg("title") ?? "").Trim();
            if (f == null || title.Length == 0) { c.Reply(f == null ? 404 : 400, f == null ? "文件不存在" : "名称不能为空"); return; }
            f["name"] = title;
            SaveFile(user, f);
            c.Ok(null);
        }

        static List<Dictionary<string, object>> FilesOfArg(Ctx c, string user)
        {
            return (c.Arg("chartIds") ?? c.Arg("chartId") ?? "").Split(',').Select(s => LoadFile(user, s.Trim())).ToList();
        }

        [Route("POST", "/api/personal/chart/trash")]
        static void ChartTrash(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var files = FilesOfArg(c, user);
            if (files.Count == 0 || files.Any(f => f == null)) { c.Reply(404, "文件不存在"); return; }
            foreach (var f in files) { f["trashed"] = true; SaveFile(user, f); }
            c.Ok(null);
        }

        /// <summary>批量移动 / 复制到文件夹（type = move | copy）；复制受文件数限制。</summary>
        [Route("POST", "/api/personal/chart/batch")]
        static void ChartBatch(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var files = FilesOfArg(c, user);
            string folderId = c.Arg("folderId") ?? "root";
            if (files.Count == 0 || files.Any(f => f == null || IsTrashed(f))) { c.Reply(404, "文件不存在"); return; }
            if (!IsLiveFolder(user, folderId)) { c.Reply(404, "目标文件夹不存在"); return; }
            foreach (var f in files)
            {
                if (c.Arg("type") != "copy") { f["folderId"] = folderId; SaveFile(user, f); continue; }
                if (!CheckQuota(c, user)) return;
                NewFile(user, Str(f, "category"), Str(f, "name") + " 副本", folderId, Str(f, "definition"), Str(f, "content"));
            }
            c.Ok(null);
        }

        [Route("GET", "/api/personal/short_access/list")]
        static void ShortAccessList(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            c.Ok(new Dictionary<string, object>
                { { "shortAccess", StateList(user, "shortAccess").Select(id => LoadFile(user, id)).Where(f => f != null && IsLiveFile(user, f)).Select(f => Row(user, f)).ToList() } });
        }

        [Route("POST", "/api/personal/short_access/add")]
        [Route("POST", "/api/personal/short_access/remove")]
        static void ShortAccessSet(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var f = LoadFile(user, c.Arg("chartId"));
            if (f == null) { c.Reply(404, "文件不存在"); return; }
            SetState(user, "shortAccess", Str(f, "fileId"), c.Path.EndsWith("/add"));
            c.Ok(null);
        }

        // ─── 回收站 / 文件夹操作 ───────────────────────────────────

        /// <summary>回收站：直接删除的文件夹与文件（已删文件夹里的内容随文件夹恢复，不单列）。</summary>
        [Route("GET", "/api/personal/trash/list")]
        static void TrashList(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var data = Paged(c, UserFiles(user).Where(f => IsTrashed(f)).Select(f => Row(user, f)), "charts", 30);
            data["folders"] = Folders(user).Where(IsTrashed).Select(f => (object)FolderRow(user, f)).ToList();
            c.Ok(data);
        }

        [Route("POST", "/api/personal/trash/restore")]
        static void TrashRestore(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var f = LoadFile(user, c.Arg("chartId"));
            if (f == null || !IsTrashed(f)) { c.Reply(404, "回收站里没有该文件"); return; }
            f.Remove("trashed");
            if (!IsLiveFolder(user, Str(f, "folderId"))) f["folderId"] = "root";
            SaveFile(user, f);
            c.Ok(null);
        }

        [Route("POST", "/api/personal/trash/remove")]
        static void TrashRemove(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var f = LoadFile(user, c.Arg("chartId"));
            if (f == null || !IsTrashed(f)) { c.Reply(404, "回收站里没有该文件"); return; }
            File.Delete(FilePath(user, Str(f, "fileId")));
            c.Ok(null);
        }

        [Route("POST", "/api/personal/trash/clear")]
        static void TrashClear(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            foreach (var f in Folders(user).Where(IsTrashed)) DeleteFolderTree(user, Str(f, "folderId"));
            foreach (var f in UserFiles(user).Where(IsTrashed)) File.Delete(FilePath(user, Str(f, "fileId")));
            c.Ok(null);
        }

        static void DeleteFolderTree(string user, string id)
        {
            foreach (var sub in Folders(user).Where(f => Str(f, "parentId") == id)) DeleteFolderTree(user, Str(sub, "folderId"));
            foreach (var f in UserFiles(user).Where(f => Str(f, "folderId") == id)) File.Delete(FilePath(user, Str(f, "fileId")));
            File.Delete(FolderPath(user, id));
        }

        [Route("POST", "/api/personal/folder/create")]
        static void FolderCreate(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string title = (c.Arg("title") ?? "").Trim(), parentId = c.Arg("parentId") ?? "root";
            if (title.Length == 0) { c.Reply(400, "名称不能为空"); return; }
            if (!IsLiveFolder(user, parentId)) { c.Reply(404, "上级文件夹不存在"); return; }
            var f = new Dictionary<string, object> { { "folderId", NewId() }, { "title", title }, { "parentId", parentId }, { "created", NowMs() }, { "updated", NowMs() } };
            WriteJson(FolderPath(user, Str(f, "folderId")), f);
            c.Ok(FolderRow(user, f));
        }

        /// <summary>rename {folderId, title}；trash / restore（上级已不在时回到根目录）/ remove（仅回收站里的，连同其中内容）{folderId}。</summary>
        [Route("POST", "/api/personal/folder/rename")]
        [Route("POST", "/api/personal/folder/trash")]
        [Route("POST", "/api/personal/folder/restore")]
        [Route("POST", "/api/personal/folder/remove")]
        static void FolderOp(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            var f = LoadFolder(user, c.Arg("folderId"));
            string op = c.LastSegment;
            if (f == null || (op == "restore" || op == "remove") != IsTrashed(f)) { c.Reply(404, "文件夹不存在"); return; }
            if (op == "remove") { DeleteFolderTree(user, Str(f, "folderId")); c.Ok(null); return; }
            if (op == "rename")
            {
                string title = (c.Arg("title") ?? "").Trim();
                if (title.Length == 0) { c.Reply(400, "名称不能为空"); return; }
                f["title"] = title;
            }
            else if (op == "trash") f["trashed"] = true;
            else
            {
                f.Remove("trashed");
                if (!IsLiveFolder(user, Str(f, "parentId"))) f["parentId"] = "root";
            }
            f["updated"] = NowMs();
            WriteJson(FolderPath(user, Str(f, "folderId")), f);
            c.Ok(null);
        }

        // ─── 图标（贴画） ──────────────────────────────────────────

        static IEnumerable<Dictionary<string, object>> Icons(string group = null)
        {
            string dir = Path.Combine(DataDir, "icons");
            if (!Directory.Exists(dir)) return Enumerable.Empty<Dictionary<string, object>>();
            return Directory.GetDirectories(dir).OrderBy(d => d).Where(d => group == null || Path.GetFileName(d) == group)
                .SelectMany(d => Directory.GetFiles(d).Where(IsIconFile).OrderBy(f => f).Select(f => new Dictionary<string, object>
                {
                    { "name", Path.GetFileNameWithoutExtension(f) }, { "group", Path.GetFileName(d) },
                    { "url", "/icons/" + Uri.EscapeDataString(Path.GetFileName(d)) + "/" + Uri.EscapeDataString(Path.GetFileName(f)) }
                }));
        }

        static bool IsIconFile(string f) { return f.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase); }

        /// <summary>分组（每组前 9 个图标）：data [{name, icons: [{name, url}]}]；url 为站内路径。</summary>
        [Route("GET", "/api/icon/groups")]
        static void IconGroups(Ctx c)
        {
            c.Ok(Icons().GroupBy(i => Str(i, "group")).Select(g => new Dictionary<string, object> { { "name", g.Key }, { "icons", g.Take(9).ToList() } }).ToList());
        }

        /// <summary>按名字或分组名搜：data {total, elements: [{name, url}]}，分页 page / pageSize。</summary>
        [Route("GET", "/api/icon/search")]
        static void IconSearch(Ctx c)
        {
            string kw = (c.Arg("keyword") ?? "").Trim();
            var hits = Icons().Where(i => kw.Length > 0 && (Str(i, "name").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 || Str(i, "group") == kw)).ToList();
            int page = IntArg(c, "page", 1), size = IntArg(c, "pageSize", 40);
            c.Ok(new Dictionary<string, object> { { "total", hits.Count }, { "elements", hits.Skip((page - 1) * size).Take(size).ToList() } });
        }

        [Route("GET", "/icons/*")]
        static void IconFile(Ctx c)
        {
            var parts = c.Path.Split('/').Select(Uri.UnescapeDataString).ToArray();   // "", icons, group, file
            string root = Path.Combine(DataDir, "icons");
            string path = parts.Length == 4 && parts[2].IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && parts[3].IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && parts[2] != ".." && IsIconFile(parts[3]) ? Path.Combine(root, parts[2], parts[3]) : null;
            c.SendFile(path, path != null && path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml" : "image/png");
        }
    }
}
