// 替身（stand-in）：SyraBex 网站的 HTTP API。真站点在此无法访问，本程序在 http://127.0.0.1:<port>/ 上
// 提供客户端代码调用的接口，状态（会话、用户、文件）全部以文件保存在启动时给定的数据目录下。
// 本文件：启动、路由、请求上下文 Ctx、数据目录帮助方法。接口本身见 Endpoints.cs；
// 新接口可写在本目录的新文件里：static partial class Server 内带 [Route] 的 static void X(Ctx c) 方法，启动时自动登记。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SyraBexServer
{
    /// <summary>路由：标在 Server 的 static void X(Ctx c) 上；Path 以 "/*" 结尾表示前缀匹配（如 "/mindmap/*"）。</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    sealed class RouteAttribute : Attribute
    {
        public readonly string Method, Path;
        public RouteAttribute(string method, string path) { Method = method; Path = path; }
    }

    static partial class Server
    {
        public static string DataDir;
        /// <summary>仅测试用：以 --test 启动时才开放 /test/* 接口。</summary>
        public static bool TestMode;
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly object Gate = new object();
        /// <summary>数据文件一律 UTF-8 无 BOM。</summary>
        public static readonly Encoding Utf8 = new UTF8Encoding(false);
        static readonly List<Tuple<RouteAttribute, Action<Ctx>>> Routes = new List<Tuple<RouteAttribute, Action<Ctx>>>();

        static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: SyraBexServer.exe <port> <data-folder> [--test]");
                return 2;
            }
            DataDir = Path.GetFullPath(args[1]);
            TestMode = args.Skip(2).Contains("--test");
            Directory.CreateDirectory(DataDir);
            foreach (var m in typeof(Server).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (RouteAttribute r in m.GetCustomAttributes(typeof(RouteAttribute), false))
                    Routes.Add(Tuple.Create(r, (Action<Ctx>)Delegate.CreateDelegate(typeof(Action<Ctx>), m)));

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("SyraBexServer listening on http://127.0.0.1:" + port + "/ data=" + DataDir + (TestMode ? " (test mode)" : ""));
            while (true)
            {
                var hc = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(hc));
            }
        }

        static void Handle(HttpListenerContext hc)
        {
            var c = new Ctx(hc);
            try
            {
                var route = FindRoute(hc.Request.HttpMethod, c.Path);
                if (route == null) c.Send(404, "text/plain; charset=utf-8", Utf8.GetBytes("not found: " + c.Path));
                else lock (Gate) route(c);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(c.Path + ": " + ex);
                try { c.Reply(500, ex.Message); } catch { }
            }
            finally { try { hc.Response.Close(); } catch { } }
        }

        /// <summary>先精确匹配，再取最长的前缀路由。</summary>
        static Action<Ctx> FindRoute(string method, string path)
        {
            var hits = Routes.Where(r => string.Equals(r.Item1.Method, method, StringComparison.OrdinalIgnoreCase)).ToList();
            var exact = hits.FirstOrDefault(r => string.Equals(r.Item1.Path, path, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact.Item2;
            var prefix = hits.Where(r => r.Item1.Path.EndsWith("/*")
                                         && path.StartsWith(r.Item1.Path.Substring(0, r.Item1.Path.Length - 1), StringComparison.OrdinalIgnoreCase))
                             .OrderByDescending(r => r.Item1.Path.Length).FirstOrDefault();
            return prefix?.Item2;
        }

        // ─── 数据目录 ──────────────────────────────────────────────
        // <data>/sessions/<token>         会话：内容为用户名
        // <data>/users/<user>/profile.json 资料；vip.json 仅测试写入
        // <data>/users/<user>/files/<id>.json 用户文件（见 NewFile）

        static readonly Regex SafeName = new Regex(@"^[\w\-]{1,64}$");

        /// <summary>名字（用户名、文件 id、令牌）能否直接作文件名。</summary>
        public static bool IsSafeName(string s) { return !string.IsNullOrEmpty(s) && SafeName.IsMatch(s); }

        public static string UserDir(string user, string sub = null)
        {
            var dir = Path.Combine(DataDir, "users", user);
            if (sub != null) dir = Path.Combine(dir, sub);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Dictionary<string, object> ReadJson(string path)
        {
            return File.Exists(path) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Utf8)) : null;
        }

        public static void WriteJson(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Json.Serialize(value), Utf8);
        }

        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 24); }

        public static string NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(); }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        public static string UserOfToken(string token)
        {
            if (!IsSafeName(token)) return null;
            var f = Path.Combine(DataDir, "sessions", token);
            return File.Exists(f) ? File.ReadAllText(f, Utf8).Trim() : null;
        }

        // ─── 用户文件 ──────────────────────────────────────────────
        // 记录：{fileId, category, type, name, folderId, created, updated, definition?, content?, trashed?}（时间为毫秒字符串）

        public static string FilePath(string user, string id) { return Path.Combine(UserDir(user, "files"), id + ".json"); }

        public static Dictionary<string, object> LoadFile(string user, string id)
        {
            return IsSafeName(id) ? ReadJson(FilePath(user, id)) : null;
        }

        public static void SaveFile(string user, Dictionary<string, object> file)
        {
            file["updated"] = NowMs();
            WriteJson(FilePath(user, Str(file, "fileId")), file);
        }

        public static List<Dictionary<string, object>> UserFiles(string user)
        {
            return Directory.GetFiles(UserDir(user, "files"), "*.json").Select(ReadJson).Where(f => f != null).ToList();
        }

        /// <summary>是否在回收站（记录里 trashed 为 true；回收站接口设置它）。</summary>
        public static bool IsTrashed(Dictionary<string, object> file) { return file.TryGetValue("trashed", out var t) && t is bool b && b; }

        /// <summary>分类 → 编辑器类型（与客户端 TypeOfCategory 一致）。</summary>
        public static string TypeOfCategory(string cat)
        {
            string c = cat ?? "";
            if (c.IndexOf("outline", StringComparison.OrdinalIgnoreCase) >= 0) return "outline";
            if (c.IndexOf("mind", StringComparison.OrdinalIgnoreCase) >= 0) return "mind";
            if (c.IndexOf("markdown", StringComparison.OrdinalIgnoreCase) >= 0) return "markdown";
            return "flow";
        }

        /// <summary>编辑器页地址（与客户端 EditorUrlOf 一致）。</summary>
        public static string EditorUrl(string baseUrl, string category, string id)
        {
            switch (TypeOfCategory(category))
            {
                case "outline": return baseUrl + "/outline/" + id;
                case "mind": return baseUrl + "/mindmap/" + id;
                case "markdown": return baseUrl + "/markdown_editor/" + id;
                default: return baseUrl + "/diagraming/" + id;
            }
        }

        /// <summary>新建并保存一个用户文件，返回新记录。</summary>
        public static Dictionary<string, object> NewFile(string user, string category, string name, string folderId, string definition, string content)
        {
            var file = new Dictionary<string, object>
            {
                { "fileId", NewId() }, { "category", category }, { "type", TypeOfCategory(category) },
                { "name", name }, { "folderId", string.IsNullOrEmpty(folderId) ? "root" : folderId },
                { "created", NowMs() }, { "definition", definition }, { "content", content }
            };
            SaveFile(user, file);
            return file;
        }

        /// <summary>给客户端的文件摘要：{fileId, chartId, category, type, name, folderId, url}。</summary>
        public static Dictionary<string, object> FileSummary(Ctx c, Dictionary<string, object> file)
        {
            string id = Str(file, "fileId");
            return new Dictionary<string, object>
            {
                { "fileId", id }, { "chartId", id }, { "category", Str(file, "category") }, { "type", Str(file, "type") },
                { "name", Str(file, "name") }, { "folderId", Str(file, "folderId") }, { "url", EditorUrl(c.BaseUrl, Str(file, "category"), id) }
            };
        }

        public static string HtmlEncode(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
    }

    /// <summary>一次请求：读查询串 / JSON 或表单请求体 / 当前用户，写 JSON {code,msg,data} 或 HTML。</summary>
    sealed class Ctx
    {
        public readonly HttpListenerRequest Req;
        public readonly HttpListenerResponse Resp;
        string _raw;
        Dictionary<string, object> _body;

        public Ctx(HttpListenerContext hc) { Req = hc.Request; Resp = hc.Response; }

        public string Path { get { return Req.Url.AbsolutePath; } }
        /// <summary>本站根地址（如 http://127.0.0.1:5000），用来拼返回给客户端的页面地址。</summary>
        public string BaseUrl { get { return "http://" + Req.Url.Authority; } }
        /// <summary>路径最后一段（如 /mindmap/&lt;id&gt; 的 id）。</summary>
        public string LastSegment { get { return Uri.UnescapeDataString(Path.TrimEnd('/').Substring(Path.TrimEnd('/').LastIndexOf('/') + 1)); } }

        public string Query(string key) { return Req.QueryString[key]; }

        public string RawBody
        {
            get
            {
                if (_raw == null)
                    using (var r = new StreamReader(Req.InputStream, Server.Utf8)) _raw = r.ReadToEnd();
                return _raw;
            }
        }

        /// <summary>请求体：JSON 对象或 application/x-www-form-urlencoded；都不是时为空字典。</summary>
        public Dictionary<string, object> Body
        {
            get
            {
                if (_body != null) return _body;
                string raw = RawBody.Trim();
                if (raw.StartsWith("{")) _body = Server.Json.Deserialize<Dictionary<string, object>>(raw);
                else
                {
                    _body = new Dictionary<string, object>();
                    if (raw.Length > 0 && !raw.StartsWith("["))
                        foreach (var pair in raw.Split('&'))
                        {
                            int eq = pair.IndexOf('=');
                            if (eq > 0) _body[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
                        }
                }
                return _body;
            }
        }

        /// <summary>参数：先请求体，后查询串。</summary>
        public string Arg(string key) { return Server.Str(Body, key) ?? Query(key); }

        /// <summary>令牌：Cookie 里的 token（页面 / HttpClient 带 Cookie 头），或请求头 token（页内脚本）。</summary>
        public string Token
        {
            get
            {
                foreach (var part in (Req.Headers["Cookie"] ?? "").Split(';'))
                {
                    var kv = part.Trim();
                    if (kv.StartsWith("token=")) return kv.Substring(6);
                }
                return Req.Headers["token"];
            }
        }

        public string User { get { return Server.UserOfToken(Token); } }

        /// <summary>取当前用户；未登录时已回 {code:401}，返回 false。</summary>
        public bool RequireUser(out string user)
        {
            user = User;
            if (user != null) return true;
            Reply(401, "未登录");
            return false;
        }

        public void Ok(object data) { Reply(200, "ok", data); }

        public void Reply(int code, string msg, object data = null)
        {
            var o = new Dictionary<string, object> { { "code", code }, { "msg", msg } };
            if (data != null) o["data"] = data;
            Send(200, "application/json; charset=utf-8", Server.Utf8.GetBytes(Server.Json.Serialize(o)));
        }

        public void Html(string title, string body, int status = 200)
        {
            Send(status, "text/html; charset=utf-8", Server.Utf8.GetBytes(
                "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + Server.HtmlEncode(title) + "</title></head><body>" + body + "</body></html>"));
        }

        public void Send(int status, string contentType, byte[] bytes)
        {
            Resp.StatusCode = status;
            Resp.ContentType = contentType;
            Resp.ContentLength64 = bytes.Length;
            Resp.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>回文件内容；path 为空或文件不存在时回 404。</summary>
        public void SendFile(string path, string contentType)
        {
            if (path == null || !File.Exists(path)) Send(404, "text/plain", Server.Utf8.GetBytes("not found"));
            else Send(200, contentType, File.ReadAllBytes(path));
        }

        public void SetCookie(string name, string value, bool expire = false)
        {
            Resp.AppendHeader("Set-Cookie", name + "=" + value + "; Path=/" + (expire ? "; Expires=Thu, 01 Jan 1970 00:00:00 GMT" : ""));
        }
    }
}
