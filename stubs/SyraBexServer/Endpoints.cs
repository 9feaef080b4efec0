// 替身（stand-in）：SyraBex 网站的 HTTP API（真站点在此无法访问）。
// 本文件：登录页、首页、站点页面、账号、会员（恒为非会员，仅测试可改）、版本、下载文件、统计、新建文件、导入、上传图片、编辑器页。
// 接口见 README「The site stand-in」一节。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SyraBexServer
{
    static partial class Server
    {
        /// <summary>非会员可保存的云文件数；超出时新建/导入回 code 815（客户端据此弹文件数提示）。</summary>
        public const int FreeFileLimit = 10;

        // ─── 登录 / 账号 ───────────────────────────────────────────

        [Route("GET", "/login")]
        static void LoginPage(Ctx c)
        {
            string name = (c.Query("name") ?? "").Trim();
            if (name.Length == 0)
            {
                c.Html("登录", "<form action=\"/login\" method=\"get\"><label>用户名 <input name=\"name\"></label> <button>登录</button></form>");
                return;
            }
            if (!IsSafeName(name))
            {
                c.Html("登录", "<p>用户名只能含字母、数字、_ 和 -</p>", 400);
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(DataDir, "sessions"));
            File.WriteAllText(Path.Combine(DataDir, "sessions", token), name, Utf8);
            var profilePath = Path.Combine(UserDir(name), "profile.json");
            if (!File.Exists(profilePath))
                WriteJson(profilePath, new Dictionary<string, object>
                {
                    { "userId", NewId() }, { "fullName", name }, { "avatar", "" }, { "registDate", NowMs() },
                    { "company", "" }, { "occupation", "" }, { "introduction", "" }, { "industry", "" }, { "orgs", new object[0] }
                });
            c.SetCookie("token", token);
            // 像真站点一样登录后离开登录页（客户端据此核对登录态）：回到首页
            c.Resp.Redirect(c.BaseUrl + "/");
        }

        [Route("GET", "/")]
        static void HomePage(Ctx c)
        {
            string user = c.User;
            c.Html("SyraBex", user == null ? "<p>未登录</p>" : "<p id=\"signed-in\">已登录：" + HtmlEncode(user) + "</p>");
        }

        [Route("GET", "/api/personal/login/out")]
        static void Logout(Ctx c)
        {
            string token = c.Token;
            if (IsSafeName(token)) File.Delete(Path.Combine(DataDir, "sessions", token));
            c.SetCookie("token", "", expire: true);
            c.Ok(null);
        }

        [Route("GET", "/api/personal/user/info")]
        static void UserInfo(Ctx c)
        {
            string user;
            if (c.RequireUser(out user)) c.Ok(ReadJson(Path.Combine(UserDir(user), "profile.json")));
        }

        /// <summary>会员信息：默认非会员；仅 vip.json（只由测试接口 /test/vip 写入）能改变。值均为字符串（客户端按字符串读）。</summary>
        static Dictionary<string, object> VipOf(string user)
        {
            var vip = new Dictionary<string, object>
            {
                { "member", "false" }, { "orgMember", "false" }, { "expireTime", "" }, { "createChartStatus", "0" },
                { "registDate", Str(ReadJson(Path.Combine(UserDir(user), "profile.json")), "registDate") ?? "" }
            };
            var set = ReadJson(Path.Combine(UserDir(user), "vip.json"));
            if (set != null) foreach (var kv in set) vip[kv.Key] = Convert.ToString(kv.Value);
            return vip;
        }

        static bool IsMember(string user)
        {
            var vip = VipOf(user);
            long exp;
            bool active = !long.TryParse(Str(vip, "expireTime"), out exp) || exp > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return active && (Str(vip, "member") == "true" || Str(vip, "orgMember") == "true");
        }

        [Route("GET", "/api/personal/vip/info")]
        static void VipInfo(Ctx c)
        {
            string user;
            if (c.RequireUser(out user)) c.Ok(VipOf(user));
        }

        /// <summary>仅测试用（需以 --test 启动）：改当前用户的会员字段，body 如 {member:"true", expireTime:"&lt;ms&gt;"}。</summary>
        [Route("POST", "/test/vip")]
        static void TestSetVip(Ctx c)
        {
            string user;
            if (!TestMode) { c.Send(404, "text/plain", Utf8.GetBytes("not found")); return; }
            if (!c.RequireUser(out user)) return;
            var keep = new[] { "member", "orgMember", "expireTime", "createChartStatus" };
            WriteJson(Path.Combine(UserDir(user), "vip.json"), c.Body.Where(kv => keep.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => (object)Convert.ToString(kv.Value)));
            c.Ok(VipOf(user));
        }

        // ─── 版本 / 统计 ───────────────────────────────────────────

        [Route("GET", "/api/personal/office/plugin/version/get/latest")]
        static void LatestVersion(Ctx c)
        {
            var v = ReadJson(Path.Combine(DataDir, "version.json"));
            if (v == null) c.Reply(404, "暂无版本信息");
            else c.Ok(v);
        }

        /// <summary>安装包等下载文件：&lt;data&gt;/downloads/&lt;文件名&gt;（version.json 的 downUrl 可指向这里）。</summary>
        [Route("GET", "/downloads/*")]
        static void Download(Ctx c)
        {
            string name = c.LastSegment;
            c.SendFile(IsSafeName(Path.GetFileNameWithoutExtension(name)) ? Path.Combine(DataDir, "downloads", name) : null, "application/octet-stream");
        }

        [Route("POST", "/api/personal/analytics/track")]
        static void Track(Ctx c)
        {
            string line = DateTime.UtcNow.ToString("o") + "\t" + (c.User ?? "-") + "\t" + c.RawBody.Replace("\r", " ").Replace("\n", " ") + "\n";
            File.AppendAllText(Path.Combine(DataDir, "analytics.log"), line, Utf8);
            c.Ok(null);
        }

        // ─── 文件：新建 / 导入 / 上传图片 ─────────────────────────

        /// <summary>非会员且文件数已满时回 815，返回 false。</summary>
        static bool CheckQuota(Ctx c, string user)
        {
            if (IsMember(user) || UserFiles(user).Count(f => !IsTrashed(f)) < FreeFileLimit) return true;
            c.Reply(815, "文件数量已达上限，开通会员可继续创建");
            return false;
        }

        /// <summary>文件配额：data {used, limit}（字符串；会员 limit 为 "-1"，不限）。</summary>
        [Route("GET", "/api/personal/chart/quota")]
        static void ChartQuota(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            c.Ok(new Dictionary<string, object>
            {
                { "used", UserFiles(user).Count(f => !IsTrashed(f)).ToString() },
                { "limit", IsMember(user) ? "-1" : FreeFileLimit.ToString() }
            });
        }

        [Route("POST", "/api/personal/chart/create")]
        static void ChartCreate(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string category = c.Arg("category") ?? c.Arg("type");
            if (string.IsNullOrEmpty(category)) { c.Reply(400, "缺少 category"); return; }
            if (!CheckQuota(c, user)) return;
            string name = c.Arg("name");
            var file = NewFile(user, category, string.IsNullOrEmpty(name) ? "未命名文件" : name, c.Arg("folderId"), null, null);
            c.Ok(FileSummary(c, file));
        }

        /// <summary>导入：客户端先用 ImportParser 解析出 definition（JSON 文本或对象）；解析不了的（如 .vsd）以 content（base64）原样上传。</summary>
        [Route("POST", "/api/personal/import")]
        static void Import(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            object defObj;
            c.Body.TryGetValue("definition", out defObj);
            string definition = defObj as string ?? (defObj != null ? Json.Serialize(defObj) : null);
            string content = c.Arg("content");
            Dictionary<string, object> def = null;
            if (!string.IsNullOrEmpty(definition))
            {
                try { def = Json.DeserializeObject(definition) as Dictionary<string, object>; } catch { }
                if (def == null) { c.Reply(400, "definition 不是 JSON 对象"); return; }
            }
            else if (string.IsNullOrEmpty(content)) { c.Reply(400, "缺少 definition 或 content"); return; }
            else
            {
                try { Convert.FromBase64String(content); } catch { c.Reply(400, "content 不是 base64"); return; }
            }
            string fileName = c.Arg("fileName") ?? "";
            string name = c.Arg("name");
            if (string.IsNullOrEmpty(name)) name = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrEmpty(name)) name = "导入文件";
            // 未给分类时：根节点 id 为 root 的是思维导图（取其 structure），其余按流程图
            string category = c.Arg("category");
            if (string.IsNullOrEmpty(category))
                category = def != null && Str(def, "id") == "root" ? (Str(def, "structure") ?? "mind_free") : "flowbase";
            if (!CheckQuota(c, user)) return;
            var file = NewFile(user, category, name, c.Arg("folderId"), definition, content);
            c.Ok(FileSummary(c, file));
        }

        /// <summary>上传 base64 图片（data URL 或纯 base64），返回可访问的地址 data {url}。</summary>
        [Route("POST", "/api/personal/upload/image")]
        static void UploadImage(Ctx c)
        {
            string user;
            if (!c.RequireUser(out user)) return;
            string data = c.Arg("data") ?? "";
            string ext = "png";
            var m = System.Text.RegularExpressions.Regex.Match(data, @"^data:image/(\w+);base64,");
            if (m.Success) { ext = m.Groups[1].Value.ToLowerInvariant(); data = data.Substring(m.Length); }
            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); } catch { c.Reply(400, "data 不是 base64 图片"); return; }
            if (bytes.Length == 0) { c.Reply(400, "图片为空"); return; }
            string fileName = NewId() + "." + ext;
            File.WriteAllBytes(Path.Combine(UserDir(user, "uploads"), fileName), bytes);
            c.Ok(new Dictionary<string, object> { { "url", c.BaseUrl + "/uploads/" + Uri.EscapeDataString(user) + "/" + fileName } });
        }

        [Route("GET", "/uploads/*")]
        static void UploadedFile(Ctx c)
        {
            var parts = c.Path.Split('/').Select(Uri.UnescapeDataString).ToArray();   // "", uploads, user, file
            string path = parts.Length == 4 && IsSafeName(parts[2]) && IsSafeName(Path.GetFileNameWithoutExtension(parts[3]))
                ? Path.Combine(DataDir, "users", parts[2], "uploads", parts[3]) : null;
            c.SendFile(path, "image/" + Path.GetExtension(path ?? "").TrimStart('.'));
        }

        // ─── 站点页面：客户端导航去的页面，只有以页名为题的空页（无逻辑；支付恒为未支付） ──

        [Route("GET", "/ai")]
        [Route("GET", "/latex")]
        [Route("GET", "/mermaid-ai")]
        [Route("GET", "/dlgapi")]
        [Route("GET", "/payment")]
        [Route("GET", "/setting")]
        [Route("GET", "/support")]
        [Route("GET", "/template")]
        static void SitePage(Ctx c)
        {
            string name = c.Path.Trim('/').Split('/')[0];
            c.Html(name, "<h1>" + HtmlEncode(name) + "</h1>");
        }

        // ─── 编辑器页（WebView2 是替身不渲染，页面只显示文件名） ──

        [Route("GET", "/mindmap/*")]
        [Route("GET", "/diagraming/*")]
        [Route("GET", "/outline/*")]
        [Route("GET", "/markdown_editor/*")]
        static void EditorPage(Ctx c)
        {
            string id = c.LastSegment;
            string users = Path.Combine(DataDir, "users");
            var file = !IsSafeName(id) || !Directory.Exists(users) ? null : Directory.GetDirectories(users)
                .Select(u => Path.Combine(u, "files", id + ".json")).Where(File.Exists).Select(ReadJson).FirstOrDefault();
            if (file == null) { c.Html("文件不存在", "<p>文件不存在：" + HtmlEncode(id) + "</p>", 404); return; }
            c.Html(Str(file, "name"), "<h1 id=\"file-name\">" + HtmlEncode(Str(file, "name")) + "</h1><p>" + HtmlEncode(Str(file, "type")) + " · " + HtmlEncode(id) + "</p>");
        }
    }
}
