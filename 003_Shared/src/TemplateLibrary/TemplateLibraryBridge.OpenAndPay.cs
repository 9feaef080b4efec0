/*
 * Turns loosely shaped JSON file listings into uniform rows, builds and caches SVG data-URI
 * thumbnails and host icons, opens editor, preview and tool windows, and runs the template payment
 * popup. File rows flow from FileRowsSource, which finds the list inside a parsed response, into
 * FileRowsMap, which drops organisation and foreign files and normalises ids, titles, images and
 * types. The payment path shares instance state (_tplPayOpen, _tplPayForm, _tplPollTimer,
 * _tplPayAnchor, _tplPayArgJson, the close reason and the reported flag). OpenTplPay sets this
 * state on the UI thread, and CloseTplPay and OnTplPayFormClosed tear it down. The pay-view, close
 * and clone tracking helpers read the same state, so they carry the current chart id and entry
 * point.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyraBex.Shared;

namespace SyraBex.Shared.TemplateLibrary
{
    public partial class TemplateLibraryBridge
    {
        // 列表根可能是 array | {charts} | {data} | {shortAccess}。
        private static object FileRowsSource(object node)
        {
            // Strings are IEnumerable of char, so they are rejected first; otherwise the last
            // branch would hand back a string as if it were a row list.
            if (node is string)
            {
                return null;
            }
            // Known wrapper keys are tried in this fixed order before any other key, so for
            // {"data": {...}, "charts": [...]} the charts array wins even though data comes first
            // in the object.
            if (node is Dictionary<string, object> d)
            {
                foreach (string key in new[] { "charts", "rows", "list", "data", "result", "shortAccess", "files" })
                {
                    if (d.ContainsKey(key))
                    {
                        // Recursion lets a key hold another wrapper, e.g. {"data": {"rows":
                        // [...]}} resolves through data to rows; a key whose subtree holds no list
                        // is passed over and the next key is tried.
                        object found = FileRowsSource(d[key]);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
                // Fallback over every other value in dictionary order, depth first, so an
                // unfamiliar wrapper name still works; the first sequence found is returned
                // whatever its key.
                foreach (KeyValuePair<string, object> kv in d)
                {
                    object found = FileRowsSource(kv.Value);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
            // Other dictionary types are enumerable too; returning null keeps them from being
            // taken as a row list.
            if (node is System.Collections.IDictionary)
            {
                return null;
            }
            // Any remaining sequence, such as a deserialised JSON array, is the row list itself;
            // scalars and null fall through to null.
            if (node is System.Collections.IEnumerable seq && !(node is string))
            {
                return seq;
            }
            return null;
        }

        // 字段映射。keepOwner=true 时保留 ownerName，false 时置空。
        // forceCollab=true 时全部标 collab，否则按 owner.userId != myId 判定。
        // orgId 非空即组织/团队文件，不列出。
        private static List<object> FileRowsMap(System.Collections.IEnumerable items, bool keepOwner = false, string onlyMineId = null, string myId = null, bool forceCollab = false)
        {
            var rows = new List<object>();
            foreach (object item in items)
            {
                var row = item as Dictionary<string, object>;
                // Items that are not dictionaries and items with a non-empty orgId are skipped, so
                // the result can be shorter than the input.
                if (row == null || !string.IsNullOrEmpty(Str(row, "orgId")))
                {
                    continue;
                }
                // The owner id comes from a top-level userId, or failing that from owner.userId.
                string ownerId = Str(row, "userId");
                if (string.IsNullOrEmpty(ownerId) && row.ContainsKey("owner"))
                {
                    if (row["owner"] is Dictionary<string, object> owner)
                    {
                        ownerId = Str(owner, "userId");
                    }
                }
                // With onlyMineId set, rows owned by someone else are dropped; rows with no owner
                // id at all are kept, because the check needs both ids to be non-empty. Case is
                // ignored.
                if (!string.IsNullOrEmpty(onlyMineId) && !string.IsNullOrEmpty(ownerId) && !string.Equals(ownerId, onlyMineId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Worked example with myId "A1": owner "a1" gives false because case is ignored,
                // owner "B2" gives true, and a missing owner gives false unless forceCollab is
                // set.
                bool collab = forceCollab || (!string.IsNullOrEmpty(myId) && !string.IsNullOrEmpty(ownerId) && !string.Equals(ownerId, myId, StringComparison.OrdinalIgnoreCase));
                // The id falls back from chartId to fileId to id; a row with none of the three is
                // dropped.
                string chartId = Str(row, "chartId");
                if (string.IsNullOrEmpty(chartId))
                {
                    chartId = Str(row, "fileId");
                }
                if (string.IsNullOrEmpty(chartId))
                {
                    chartId = Str(row, "id");
                }
                if (string.IsNullOrEmpty(chartId))
                {
                    continue;
                }
                // The flag is recorded only when a decision was possible; without forceCollab or a
                // myId, collab is always false and nothing is recorded.
                if (forceCollab || !string.IsNullOrEmpty(myId))
                {
                    RecordCollab(chartId, collab);
                }
                // Titles fall back to fileName with tags stripped and entities decoded, e.g.
                // "<em>Plan</em> &amp; notes" becomes "Plan & notes".
                string title = Str(row, "title");
                if (string.IsNullOrEmpty(title))
                {
                    title = StripHtmlTags(Str(row, "fileName"));
                }
                RecordFileName(chartId, title);
                // lastModify falls back to updateTime when empty.
                string lastModify = Str(row, "lastModify");
                if (string.IsNullOrEmpty(lastModify))
                {
                    lastModify = Str(row, "updateTime");
                }
                // The output keys are the same for every row whatever the source keys were.
                // ownerName is blank unless keepOwner is set, and img and type are derived from
                // category.
                rows.Add(new Dictionary<string, object>
                {
                    ["chartId"] = chartId,
                    ["title"] = title,
                    ["img"] = FileRowImg(row),
                    ["type"] = FileTypeOf(row),
                    ["lastModify"] = lastModify,
                    ["createTime"] = Str(row, "createTime"),
                    ["folderPath"] = Str(row, "pathName"),
                    ["pathId"] = Str(row, "pathId"),
                    ["folderId"] = Str(row, "folderId"),
                    ["ownerName"] = keepOwner ? OwnerNameOf(row) : "",
                    ["collab"] = collab,
                });
            }
            return rows;
        }

        private static string OwnerNameOf(Dictionary<string, object> row)
        {
            // A null row yields an empty name instead of throwing.
            if (row == null)
            {
                return "";
            }
            // Prefers owner.fullName, and falls back to a top-level fullName when owner is
            // missing, is not a dictionary or has an empty name.
            if (row.ContainsKey("owner"))
            {
                if (row["owner"] is Dictionary<string, object> owner)
                {
                    string name = Str(owner, "fullName");
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }
            return Str(row, "fullName");
        }

        private static string StripHtmlTags(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // The pattern removes everything from a "<" to the next ">"; an unclosed "<" stays in
            // the text.
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");
            // Decoding runs after tag removal, so an encoded "&lt;b&gt;" survives as literal "<b>"
            // text instead of being stripped; a decode failure keeps the tag-stripped text.
            try { s = System.Net.WebUtility.HtmlDecode(s); } catch { }
            return s;
        }

        private static string FileTypeOf(Dictionary<string, object> row)
        {
            // Substring tests run in order, so a category containing both "outline" and "mind"
            // maps to "outline"; an empty or unmatched category becomes "flow".
            string category = Str(row, "category");
            if (category.IndexOf("outline", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "outline";
            }
            if (category.IndexOf("mind", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "mind";
            }
            if (category.IndexOf("markdown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "markdown";
            }
            return "flow";
        }

        private static bool IsMarkdownTemplate(Dictionary<string, object> row)
        {
            // Unlike FileTypeOf, this also checks categoryParent, so a template whose own category
            // lacks "markdown" still counts when its parent has it.
            string category = Str(row, "category");
            string parent = Str(row, "categoryParent");
            return category.IndexOf("markdown", StringComparison.OrdinalIgnoreCase) >= 0
                || parent.IndexOf("markdown", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string MarkdownThumbUri()
        {
            // Built lazily on first use and cached in a static field; its 240x168 size differs
            // from the square images TypeThumbUri produces.
            if (_markdownThumbUri == null)
            {
                _markdownThumbUri = "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                    "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='168' viewBox='0 0 240 168'><rect width='240' height='168' fill='#FBF3E3'/><rect x='46' y='22' width='148' height='124' rx='8' fill='#FFFFFF' stroke='#EED6A8'/><rect x='62' y='40' width='60' height='13' rx='3' fill='#F2D7A0'/><rect x='62' y='62' width='110' height='8' rx='4' fill='#F1E2C0'/><rect x='62' y='76' width='88' height='8' rx='4' fill='#F1E2C0'/><rect x='62' y='90' width='104' height='8' rx='4' fill='#F1E2C0'/><text x='120' y='128' font-family='Segoe UI, Arial, sans-serif' font-size='34' font-weight='bold' fill='#E8A33D' text-anchor='middle'>M↓</text></svg>"));
            }
            return _markdownThumbUri;
        }

        internal static string TypeThumbUri(string type)
        {
            // Null and empty types share the "flow" entry. An unknown type gets the flow image but
            // is cached under its own key, so each distinct string adds one entry.
            string key = string.IsNullOrEmpty(type) ? "flow" : type;
            if (_typeThumbUris.TryGetValue(key, out var cached))
            {
                return cached;
            }
            string svg;
            switch (key)
            {
                case "mind":
                    svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='240' viewBox='0 0 240 240'><rect width='240' height='240' fill='#EAF2FF'/><rect x='34' y='46' width='172' height='148' rx='10' fill='#FFFFFF' stroke='#C7DDFB'/><g stroke='#9CC2F5' stroke-width='2'><path d='M120 120 L76 73'/><path d='M120 120 L164 73'/><path d='M120 120 L76 167'/><path d='M120 120 L164 167'/></g><rect x='52' y='64' width='48' height='18' rx='9' fill='#BBD6FA'/><rect x='140' y='64' width='48' height='18' rx='9' fill='#BBD6FA'/><rect x='52' y='158' width='48' height='18' rx='9' fill='#BBD6FA'/><rect x='140' y='158' width='48' height='18' rx='9' fill='#BBD6FA'/><rect x='96' y='108' width='48' height='24' rx='12' fill='#067BEF'/></svg>";
                    break;
                case "outline":
                    svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='240' viewBox='0 0 240 240'><rect width='240' height='240' fill='#EFF4FF'/><rect x='34' y='46' width='172' height='148' rx='10' fill='#FFFFFF' stroke='#C7DDFB'/><rect x='54' y='68' width='76' height='12' rx='6' fill='#067BEF'/><rect x='54' y='92' width='96' height='10' rx='5' fill='#BBD6FA'/><rect x='72' y='112' width='104' height='10' rx='5' fill='#BBD6FA'/><rect x='54' y='136' width='88' height='10' rx='5' fill='#BBD6FA'/><rect x='54' y='158' width='64' height='12' rx='6' fill='#067BEF'/></svg>";
                    break;
                case "markdown":
                    svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='240' viewBox='0 0 240 240'><rect width='240' height='240' fill='#FBF3E3'/><rect x='34' y='46' width='172' height='148' rx='10' fill='#FFFFFF' stroke='#EED6A8'/><rect x='54' y='70' width='70' height='14' rx='4' fill='#F2D7A0'/><rect x='54' y='96' width='128' height='9' rx='4' fill='#F1E2C0'/><rect x='54' y='114' width='104' height='9' rx='4' fill='#F1E2C0'/><rect x='54' y='132' width='120' height='9' rx='4' fill='#F1E2C0'/><text x='120' y='178' font-family='Segoe UI, Arial, sans-serif' font-size='32' font-weight='bold' fill='#E8A33D' text-anchor='middle'>M↓</text></svg>";
                    break;
                case "word":
                    svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='240' viewBox='0 0 240 240'><rect width='240' height='240' fill='#EAF1FB'/><rect x='34' y='46' width='172' height='148' rx='10' fill='#FFFFFF' stroke='#C7D8F0'/><rect x='54' y='70' width='128' height='12' rx='6' fill='#BFD3EC'/><rect x='54' y='96' width='112' height='9' rx='4' fill='#D6E2F3'/><rect x='54' y='114' width='124' height='9' rx='4' fill='#D6E2F3'/><rect x='54' y='132' width='96' height='9' rx='4' fill='#D6E2F3'/><text x='120' y='178' font-family='Segoe UI, Arial, sans-serif' font-size='32' font-weight='bold' fill='#2B579A' text-anchor='middle'>W</text></svg>";
                    break;
                case "excel":
                    svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='240' viewBox='0 0 240 240'><rect width='240' height='240' fill='#E9F5EE'/><rect x='34' y='46' width='172' height='148' rx='10' fill='#FFFFFF' stroke='#C6E4D2'/><rect x='54' y='66' width='132' height='72' rx='4' fill='#EFF8F2' stroke='#C6E4D2'/><g stroke='#C6E4D2' stroke-width='2'><path d='M98 66 V138'/><path d='M142 66 V138'/><path d='M54 90 H186'/><path d='M54 114 H186'/></g><text x='120' y='178' font-family='Segoe UI, Arial, sans-serif' font-size='32' font-weight='bold' fill='#217346' text-anchor='middle'>X</text></svg>";
                    break;
                case "ppt":
                    svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='240' viewBox='0 0 240 240'><rect width='240' height='240' fill='#FDF0EA'/><rect x='34' y='46' width='172' height='148' rx='10' fill='#FFFFFF' stroke='#F2D3C6'/><rect x='54' y='66' width='132' height='72' rx='4' fill='#FBE7DE'/><g fill='#D24726'><rect x='70' y='104' width='16' height='26'/><rect x='96' y='88' width='16' height='42'/><rect x='122' y='76' width='16' height='54'/><rect x='148' y='96' width='16' height='34'/></g><text x='120' y='178' font-family='Segoe UI, Arial, sans-serif' font-size='32' font-weight='bold' fill='#D24726' text-anchor='middle'>P</text></svg>";
                    break;
                default:
                    svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='240' viewBox='0 0 240 240'><rect width='240' height='240' fill='#E9F7EF'/><rect x='34' y='46' width='172' height='148' rx='10' fill='#FFFFFF' stroke='#C6E7D4'/><g stroke='#16A34A' stroke-width='2'><path d='M120 86 V108'/><path d='M120 132 V154'/></g><rect x='88' y='62' width='64' height='24' rx='6' fill='#B7E4C9'/><rect x='88' y='108' width='64' height='24' rx='6' fill='#16A34A'/><rect x='88' y='154' width='64' height='24' rx='6' fill='#B7E4C9'/></svg>";
                    break;
            }
            // The SVG is UTF-8 encoded before Base64 so non-ASCII text such as the arrow in "M↓"
            // survives in the data URI.
            string uri = "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg));
            _typeThumbUris[key] = uri;
            return uri;
        }

        internal static string HostIconUri(string host)
        {
            // Host names are trimmed and lower-cased, so " Word " and "WORD" both resolve to
            // "word".
            string key = (host ?? "").Trim().ToLowerInvariant();
            string color, letter;
            switch (key)
            {
                case "word":
                    color = "#2B579A";
                    letter = "W";
                    break;
                case "excel":
                    color = "#217346";
                    letter = "X";
                    break;
                case "ppt":
                    color = "#D24726";
                    letter = "P";
                    break;
                default:
                    // Unknown hosts return null before the cache is consulted, so this cache only
                    // ever holds the three keys above.
                    return null;
            }
            if (_hostIconUris.TryGetValue(key, out var cached))
            {
                return cached;
            }
            // Colour and letter come only from the switch above, so no caller text reaches the
            // SVG.
            string svg = "<svg xmlns='http://www.w3.org/2000/svg' width='32' height='32' viewBox='0 0 32 32'><rect width='32' height='32' rx='7' fill='" + color + "'/><text x='16' y='23' font-family='Segoe UI, Arial, sans-serif' font-size='18' font-weight='bold' fill='#FFFFFF' text-anchor='middle'>" + letter + "</text></svg>";
            string uri = "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg));
            _hostIconUris[key] = uri;
            return uri;
        }

        private static string FileRowImg(Dictionary<string, object> row)
        {
            // Markdown files use the built-in placeholder image; other types ask
            // TemplateApi.FileThumbUrl with the row's thumbnail and chartId.
            if (FileTypeOf(row) == "markdown")
            {
                return MarkdownThumbUri();
            }
            return TemplateApi.FileThumbUrl(Str(row, "thumbnail"), Str(row, "chartId"));
        }

        // JS → C#：壳端开编辑器窗。
        public void OpenMyFile(string chartId, string type, string source = null)
        {
            Log("OpenMyFile chartId=" + chartId + " type=" + type + " source=" + source);
            try
            {
                // A missing source is labelled as coming from the file list before it is noted for
                // analytics.
                if (string.IsNullOrEmpty(source))
                {
                    source = "文件列表";
                }
                AnalyticsTracker.NoteUiSource(source);
                // Exceptions from URL building or window opening are only logged, so the call from
                // the page never throws back.
                string url = EditorUrlOf(chartId, type);
                OpenEditorWindowFromPreview(url, null);
            }
            catch (Exception ex)
            {
                Log("OpenMyFile 异常: " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        private static string EditorUrlOf(string chartId, string type)
        {
            string id = chartId ?? "";
            // Worked example: type "mind" with id "abc" gives {SiteBaseUrl}/mindmap/abc. Null,
            // "flow" and any unknown type open /diagraming/. The id is inserted as is, without
            // escaping.
            switch (type)
            {
                case "outline":
                    return Config.SiteBaseUrl + "/outline/" + id;
                case "mind":
                    return Config.SiteBaseUrl + "/mindmap/" + id;
                case "markdown":
                    return Config.SiteBaseUrl + "/markdown_editor/" + id;
                default:
                    return Config.SiteBaseUrl + "/diagraming/" + id;
            }
        }

        public async Task<string> GetTags(string category)
        {
            Log("GetTags category=" + category);
            // Awaiting a completed task keeps the async signature while all the work below runs
            // synchronously.
            await Task.CompletedTask;
            try
            {
                // A null category becomes empty, which BuildStaticTags answers with an empty list,
                // so the reply holds an empty tags array.
                var tags = BuildStaticTags(category ?? "");
                string json = _js.Serialize(new Dictionary<string, object> { ["tags"] = tags });
                Log("GetTags 成功 tags=" + tags.Count);
                return json;
            }
            catch (Exception e)
            {
                Log("GetTags 异常: " + e.GetType().Name + " | " + e.Message + (e.InnerException != null ? " | 内部: " + e.InnerException.GetType().Name + " | " + e.InnerException.Message : ""));
                // Failures come back as error JSON rather than as an exception, so the caller
                // always receives a string.
                return ErrorJson(e);
            }
        }

        private static List<Dictionary<string, object>> BuildStaticTags(string category)
        {
            var list = new List<Dictionary<string, object>>();
            // Each entry is {name, subs}; a null subs array becomes an empty list, so every entry
            // carries a list.
            Action<string, string[]> add = (name, subs) =>
            {
                list.Add(new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["subs"] = new List<string>(subs ?? new string[0]),
                });
            };
            // Only "flow" and "mind" have tag trees; any other category returns an empty list.
            // List order follows the add calls.
            if (category == "flow")
            {
                add("我的文件", new[] { "全部", "思维导图", "流程图", "Markdown" });
                add("我的模板", new[] { "最近使用", "我的收藏", "我发布的" });
                add("精选推荐", null);
                add("流程图", new[] { "流程图", "泳道图", "业务流程", "工作流程", "项目流程", "研发流程", "采购流程", "审批流程", "工艺流程", "招聘流程", "运营流程" });
                add("组织结构", null);
                add("创意素材", new[] { "创意类", "金字塔", "阶梯图", "柱状图", "漏斗图", "环形图", "韦恩图", "SWOT" });
                add("时间轴", null);
                add("鱼骨图", null);
                add("架构图", new[] { "系统架构图", "网络拓扑图", "技术架构", "股权架构", "产品架构", "运营架构", "技术路线图" });
                add("甘特图", null);
                add("基础图形", new[] { "时序图", "用例图", "ER图", "原型图", "用户体验地图", "人物关系" });
                add("项目管理", null);
                add("软件开发", new[] { "软件开发", "前端开发", "后端开发", "软件测试" });
                add("职场攻略", new[] { "工作总结", "工作流程", "项目管理", "项目计划", "企业经营", "分析方法", "产品管理", "人力资源", "市场营销" });
                add("教育教学", new[] { "教育教学", "读书笔记" });
                add("知识地图", null);
            }
            else if (category == "mind")
            {
                add("我的文件", new[] { "全部", "思维导图", "流程图", "Markdown" });
                add("我的模板", new[] { "最近使用", "我的收藏", "我发布的" });
                add("精选推荐", null);
                add("风格样式", null);
                add("组织结构", null);
                add("读书笔记", new[] { "读书笔记", "考研", "考证", "数学", "英语", "法律", "毕业设计" });
                add("分析模型", new[] { "分析模型", "思维方法", "竞品分析", "财务分析", "数据分析", "需求分析" });
                add("计划", new[] { "计划", "OKR", "工作计划", "学习计划", "项目计划", "旅行计划" });
                add("总结", new[] { "总结", "复盘", "工作总结", "年终总结", "学习总结", "总结汇报" });
                add("产品", new[] { "产品", "产品经理", "产品规划", "产品设计", "需求分析", "竞品分析", "调研" });
                add("运营", new[] { "运营", "电商运营", "用户增长", "客户服务", "推广", "数据分析", "调研", "营销", "活动", "产品运营", "运营流程" });
                add("软件开发", new[] { "开发", "前端", "后端", "测试", "项目管理" });
                add("职场", new[] { "面试", "工作计划", "工作总结", "工作流程", "目标管理", "项目计划", "企业管理", "销售管理", "财务管理" });
                add("行业职业", new[] { "教育", "金融", "财务", "医疗", "营销", "开发", "人工智能", "大数据", "法律", "政府", "供应链", "电商", "物流", "互联网", "短视频", "AI" });
                add("生活娱乐", new[] { "假期", "旅行", "运动", "游戏", "美食", "影视", "书单" });
            }
            return list;
        }

        public void OpenView(string id)
        {
            Log("OpenView id=" + id);
            try
            {
                // The id is appended to /view/ without escaping.
                OpenFloating(Config.SiteBaseUrl + "/view/" + id);
            }
            catch (Exception e)
            {
                Log("OpenView 异常: " + e.GetType().Name + " | " + e.Message + (e.InnerException != null ? " | 内部: " + e.InnerException.GetType().Name + " | " + e.InnerException.Message : ""));
            }
        }

        // 入口卡 → "{base}/editor/view/{category}?fromnew=1&isTemp=true&chartId={id}"
        public void OpenCanvasPreview(string id, string category)
        {
            Log("OpenCanvasPreview id=" + id + " category=" + category);
            try
            {
                // Both parts are escaped, so an id holding & or ? cannot break the query; e.g. id
                // "a b" with category "mind" gives
                // /editor/view/mind?fromnew=1&isTemp=true&chartId=a%20b.
                string url = Config.SiteBaseUrl + "/editor/view/" + Uri.EscapeDataString(category ?? "") + "?fromnew=1&isTemp=true&chartId=" + Uri.EscapeDataString(id ?? "");
                _host.OpenDialogUrl(url, null, null, null, null, null, null, WebViewDialog.MutexCategory.TemplateView);
            }
            catch (Exception e)
            {
                Log("OpenCanvasPreview 异常: " + e.GetType().Name + " | " + e.Message + (e.InnerException != null ? " | 内部: " + e.InnerException.GetType().Name + " | " + e.InnerException.Message : ""));
            }
        }

        public void OpenTool(string name)
        {
            Log("OpenTool name=" + name);
            try
            {
                // Only "latex" selects LatexUrl; every other name, null included, opens
                // MermaidUrl.
                string url = name == "latex" ? Config.LatexUrl : Config.MermaidUrl;
                _host.OpenDialogUrl(url, null, null, null, null, null, null, WebViewDialog.MutexCategory.Tool);
            }
            catch (Exception e)
            {
                Log("OpenTool 异常: " + e.GetType().Name + " | " + e.Message);
            }
        }

        // 模板付费上报：从哪进付费弹窗（quick=卡片"使用模板"，preview=预览窗/编辑器），
        // 以及弹窗关闭的原因——'paid'（已付款→自动用模板）/'user_close'（点关闭）。
        private void TplTrack(string eventName, System.Collections.Generic.Dictionary<string, object> props)
        {
            // Analytics errors are swallowed so tracking can never break the payment or use flow.
            try { AnalyticsTracker.Track(eventName, ChannelProps(props)); } catch { }
        }
        private void TrackTplUseFlow(string from, string act, string outcome, string chartId)
        {
            TplTrack("template_use_flow", new System.Collections.Generic.Dictionary<string, object>
            {
                { "chart_id", chartId ?? "" }, { "from", from ?? "" }, { "act", act ?? "" }, { "outcome", outcome ?? "" },
            });
        }
        private void TrackTplPayIntent(string from, string act, string chartId, double price = 0)
        {
            var p = new System.Collections.Generic.Dictionary<string, object>
            {
                { "chart_id", chartId ?? "" }, { "from", from ?? "" }, { "act", act ?? "" },
            };
            // Price is sent only when positive, so the default of 0 leaves it out.
            if (price > 0) p["price"] = price;
            TplTrack("template_pay_intent", p);
        }
        private void TrackTplPayView(double price, string priceText)
        {
            // Chart id and entry point are read from the current payment state, so this must run
            // after OpenTplPay has stored _tplPayArgJson and _tplPayAnchor.
            var p = new System.Collections.Generic.Dictionary<string, object> { { "chart_id", TplPayChartId() }, { "from", TplPayFrom() } };
            if (price > 0) p["price"] = price;
            if (!string.IsNullOrEmpty(priceText)) p["price_text"] = priceText;
            TplTrack("template_pay_view", p);
        }

        private void ReportTplPayCloseOnce(string reason)
        {
            // Both CloseTplPay and the window's closed callback report; this flag lets only the
            // first count, so one session sends at most one close event. A null reason is sent as
            // "user_close".
            if (_tplCloseReported) return;
            _tplCloseReported = true;
            TplTrack("template_pay_close", new System.Collections.Generic.Dictionary<string, object>
            {
                { "chart_id", TplPayChartId() }, { "from", TplPayFrom() }, { "reason", reason ?? "user_close" },
            });
        }

        private void StopTplPoll()
        {
            // Stopping before disposing ends further Tick calls; errors are ignored so teardown
            // always reaches the resets below.
            try { if (_tplPollTimer != null) { _tplPollTimer.Stop(); _tplPollTimer.Dispose(); } } catch { }
            _tplPollTimer = null;
            // Clearing the busy flag means the next session does not start with a stale
            // in-progress mark.
            _tplPollBusy = false;
        }

        private void CloseTplPay(string reason = "user_close")
        {
            StopTplPoll();
            // A close is reported only when a window was open or still tracked, so calling this on
            // idle state sends no event.
            var hadOpen = _tplPayOpen || _tplPayForm != null;
            _tplPayOpen = false;
            if (hadOpen)
            {
                // The reason is stored before reporting, so if the closed callback runs afterwards
                // it reads the same reason, and its report is then skipped by the once-only flag.
                _tplCloseReason = reason;
                ReportTplPayCloseOnce(reason);
            }
            // The field is cleared before Close so callbacks raised during closing find no current
            // form.
            var f = _tplPayForm;
            _tplPayForm = null;
            if (f != null && !f.IsDisposed) { try { f.Close(); } catch { } }
        }

        private void OnTplPayFormClosed()
        {
            // Runs however the window closes; it reports with the stored reason, which stays
            // "user_close" unless CloseTplPay set another.
            _tplPayOpen = false;
            StopTplPoll();
            Log("OpenPay 支付窗已关闭");
            ReportTplPayCloseOnce(_tplCloseReason);
        }

        private async System.Threading.Tasks.Task FinishTplPayAsync()
        {
            // The anchor is captured before the await because the payment fields can be replaced
            // while CreateTemplateFromUse runs.
            var anchor = _tplPayAnchor;
            var add = TryParseObj(await CreateTemplateFromUse(_tplPayArgJson));
            // Success needs a parsed reply whose ok value is the boolean true; a missing key, the
            // string "true" or an unparsable reply count as failure.
            bool ok = IsUseOk(add);
            if (ok)
            {
                var f = anchor;
                // On success the anchor window is closed through BeginInvoke, which marshals onto
                // its UI thread; with no anchor nothing is closed.
                if (f != null && !f.IsDisposed) { try { f.BeginInvoke(new System.Action(() => { try { f.Close(); } catch { } })); } catch { } }
                TrackTplClone(true, "");
                return;
            }
            // The server's msg is shown when present, otherwise a generic message; the same text
            // goes to the failure event.
            string msg = add != null && !string.IsNullOrEmpty(Str(add, "msg")) ? Str(add, "msg") : "创建文件失败，请稍后重试";
            TrackTplClone(false, msg);
            _host.InvokeOnUiThread(() =>
            {
                // The box is owned by the anchor when there is one; with a null anchor it shows
                // without an owner.
                try { System.Windows.Forms.MessageBox.Show(anchor, msg, "使用模板", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand); } catch { }
            });
        }

        private bool IsUseOk(System.Collections.Generic.Dictionary<string, object> d)
        {
            return d != null && d.TryGetValue("ok", out var ok) && ok is bool b && b;
        }

        private string TplPayChartId()
        {
            try
            {
                // Re-parses the stored argument JSON on each call; any failure yields an empty id
                // instead of breaking tracking.
                var d = TryParseObj(_tplPayArgJson);
                return d != null ? Str(d, "chartId") : "";
            }
            catch { return ""; }
        }

        private string TplPayFrom()
        {
            // Derived from the anchor field, so it reflects whichever session last set
            // _tplPayAnchor.
            return _tplPayAnchor != null ? "preview" : "quick";
        }

        private void TrackTplClone(bool ok, string msg)
        {
            var chartId = TplPayChartId();
            var props = new System.Collections.Generic.Dictionary<string, object>
            {
                { "chart_id", chartId },
                { "from", TplPayFrom() },
            };
            if (!ok && !string.IsNullOrEmpty(msg))
            {
                var m = msg;
                // Failure reasons are capped at 200 characters, e.g. a 350-character message sends
                // only its first 200.
                if (m.Length > 200) m = m.Substring(0, 200);
                props["reason"] = m;
            }
            TplTrack(ok ? "template_clone_ok" : "template_clone_fail", props);
        }

        private void OpenTplPay(string uuid, string qrUrl, string priceText, Form anchor, string argJson, double price = 0)
        {
            try
            {
                Log($"OpenPay 进入 uuid={uuid} price={priceText} qr={qrUrl}");
                // All state changes happen inside this UI-thread callback, so the payment fields
                // are only written from one thread; the outer catch covers failures to marshal.
                _host.InvokeOnUiThread(() =>
                {
                    try
                    {
                        // A second request while a window is open only brings the existing one to
                        // the front; the new uuid, price and argument are discarded.
                        if (_tplPayOpen)
                        {
                            Log("OpenPay 已有支付窗打开，前置后返回");
                            var cur = _tplPayForm;
                            if (cur != null && !cur.IsDisposed) { try { cur.Activate(); } catch { } }
                            return;
                        }
                        // A preview window that closed or hid while the request was pending
                        // cancels the popup; a null anchor skips this check.
                        if (anchor != null && (anchor.IsDisposed || !anchor.Visible))
                        {
                            Log("OpenPay 预览窗已关闭，取消弹出 uuid=" + uuid);
                            return;
                        }
                        // Clears a leftover timer or form from an earlier session; a leftover form
                        // is closed and reported with the old state before the fields below are
                        // overwritten.
                        CloseTplPay();
                        _tplPayUuid = uuid;
                        _tplPayOpen = true;
                        _tplPayAnchor = anchor;
                        _tplPayArgJson = argJson;
                        _tplCloseReason = "user_close";
                        // Resetting the flag re-arms the once-only close event for this session.
                        _tplCloseReported = false;
                        // Without a QR URL, a default payment page address is built from the
                        // escaped uuid.
                        if (string.IsNullOrEmpty(qrUrl))
                        {
                            qrUrl = "https://www.syrabex.com/support/privatefile/qr_pay?uuid=" + Uri.EscapeDataString(uuid) + "&from=templateCreate&memberFree=false";
                        }
                        // Polls every 2 seconds once started; the async handler swallows errors so
                        // a failed poll never reaches the message loop.
                        var timer = new System.Windows.Forms.Timer { Interval = 2000 };
                        _tplPollTimer = timer;
                        timer.Tick += async (s2, e2) => { try { await PollTplPayAsync(); } catch { } };
                        // 会员判定：订阅会员（member）或组织会员（orgMember）
                        bool isMember = false;
                        try
                        {
                            // A missing or unparsable login reply leaves isMember false, and that
                            // value is what BuildPayHtml receives.
                            var lv = TryParseObj(_host.LoginVipJson);
                            if (lv != null)
                            {
                                isMember = string.Equals(ToStr(lv, "member"), "true", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(ToStr(lv, "orgMember"), "true", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                        catch { }
                        Log($"OpenPay isMember={isMember}");
                        try
                        {
                            // The window is non-modal and topmost with a mask. OnFormCreated
                            // stores the form so CloseTplPay can close it, and OnFormClosed sends
                            // every close through OnTplPayFormClosed.
                            WebViewDialog.Show(new WebViewDialog.DialogOptions
                            {
                                Html = BuildPayHtml(priceText, qrUrl, isMember),
                                Title = "扫码支付",
                                WhiteTitleBar = true,
                                TitleBarButtons = WebViewDialog.TitleBarButtons.Close,
                                LockSize = true,
                                SizeMode = WebViewDialog.DialogSizeMode.FixedLogical,
                                LogicalSize = new System.Drawing.Size(372, 528),
                                Category = WebViewDialog.MutexCategory.None,
                                Modal = false,
                                TopMost = true,
                                Mask = true,
                                MaskOpacity = 0.25,
                                MaskClickToClose = false,
                                OnFormCreated = f => { _tplPayForm = f; try { f.Text = "扫码支付"; } catch { } },
                                OnFormClosed = () => OnTplPayFormClosed(),
                                OnWebMessageReceived = (wv2, msg) =>
                                {
                                    // A page message containing "__check__" triggers a poll right
                                    // away instead of waiting for the next tick.
                                    if (msg != null && msg.IndexOf("__check__", StringComparison.OrdinalIgnoreCase) >= 0) { PollTplPayAsync(); }
                                },
                            });
                        }
                        catch (System.Exception ex)
                        {
                            Log("OpenPay 打开支付窗异常: " + ex);
                            // Marking the close as reported first means a failed open sends no
                            // close event, while CloseTplPay still stops the timer and clears the
                            // state.
                            _tplCloseReported = true;
                            try { CloseTplPay("user_close"); } catch { }
                            return;
                        }
                        // The timer starts only after Show succeeded, so a failed open never
                        // polls.
                        try { timer.Start(); } catch { }
                        Log("OpenPay 已打开 uuid=" + uuid + " 窗存在=" + (_tplPayForm != null && !_tplPayForm.IsDisposed));
                        // The view event is sent last, after state is set and the form exists, so
                        // it carries this session's chart id and entry point.
                        TrackTplPayView(price, priceText);
                    }
                    catch (System.Exception e) { Log("OpenPay 异常: " + e.GetType().Name + " | " + e.Message + (e.InnerException != null ? " | 内部: " + e.InnerException.GetType().Name + " | " + e.InnerException.Message : "")); _tplPayOpen = false; }
                });
            }
            catch (System.Exception ex) { Log("OpenPay 封送异常: " + ex.GetType().Name + " | " + ex.Message); }
        }
    }
}
