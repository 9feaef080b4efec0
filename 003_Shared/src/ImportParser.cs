/*
 * Converts mind-map files from several formats into one dictionary-based node tree and returns it
 * as JSON text. Each tree-building parser starts from the default root made by NewDef. It walks
 * its source (indented text lines, FreeMind or MindManager XML elements, or KityMinder JSON
 * objects) and attaches child dictionaries under "children". The top node gets the id "root", and
 * every other node gets a fresh NewId value plus a "parent" entry holding its parent's id. The
 * shared JavaScriptSerializer both reads JSON input and writes each result, and the shared Random
 * feeds every generated id; ParsePos instead passes an existing element tree through and only
 * works out a category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace SyraBex.Shared
{
    /// <summary>
    /// 思维导图多格式导入解析器
    /// 支持：.txt(大纲) / .mm(FreeMind) / .km(KityMinder) / .xmmap(MindManager) / .pos
    /// 输出统一的思维导图数据模型（JSON）
    /// </summary>
    public static class ImportParser
    {
        /// <summary>
        /// One generator is shared by every NewId call, so all ids come from a single random
        /// sequence.
        /// </summary>
        private static readonly Random _rnd = new Random();
        /// <summary>
        /// Used both to parse incoming JSON, where objects become Dictionary&lt;string, object&gt;
        /// and arrays become object[], and to serialize every result.
        /// </summary>
        private static readonly JavaScriptSerializer _ser = new JavaScriptSerializer();

        // ============================================================
        // ID 生成 — 六段 4 位十六进制
        // ============================================================
        public static string NewId()
        {
            // Adding 1 before scaling puts the value in 65536..131071, whose hex form always has
            // five digits starting with 1. Dropping that digit leaves exactly four digits with
            // leading zeros kept, e.g. 0.5 gives 98304 = 0x18000, then "8000".
            Func<string> S4 = () => ((int)((1 + _rnd.NextDouble()) * 0x10000)).ToString("x").Substring(1);
            // Six four-digit groups give a 24-character lowercase hex id.
            return S4() + S4() + S4() + S4() + S4() + S4();
        }

        // ============================================================
        // 默认节点定义
        // ============================================================
        private static Dictionary<string, object> NewDef()
        {
            // Every call builds a new dictionary and new lists, so a parser can add titles and
            // children without touching another result. ParseTxt keeps this "root" id as is, while
            // the recursive walkers write it again themselves.
            return new Dictionary<string, object>
            {
                {"structure", "mind_free"},
                {"lines", new Dictionary<string, object>()},
                {"id", "root"},
                {"root", true},
                {"children", new List<object>()},
                {"leftChildren", new List<object>()},
                {"theme", "basic"}
            };
        }

        // ============================================================
        // 序列化
        // ============================================================
        public static string Serialize(object obj)
        {
            return _ser.Serialize(obj);
        }

        // ============================================================
        // TXT 大纲解析 — 按行号和空格层级推导父子关系
        // ============================================================
        public static string ParseTxt(string text)
        {
            // Null or empty input yields null rather than an empty map, and so does text made only
            // of whitespace lines, checked just below.
            if (string.IsNullOrEmpty(text)) return null;

            // 过滤非空行
            var lines = text.Split('\n').Where(l => Regex.IsMatch(l, @"\S")).ToList();
            if (lines.Count == 0) return null;

            // 检测缩进单位（首个带前导空白行的前导空格 = 一级缩进）
            string firstLine = lines.FirstOrDefault(l => Regex.IsMatch(l, @"^\s")) ?? lines[0];
            // The indent unit is the leading whitespace of the first indented line. When no line
            // is indented, it falls back to the first line, whose prefix is then empty. Tabs and
            // spaces each count as one character.
            var indentMatch = Regex.Match(firstLine, @"^\s*");
            string indentUnit = indentMatch.Value;

            // 根节点
            var root = NewDef();
            // 栈 — 存储各层级节点
            var stack = new Dictionary<int, Dictionary<string, object>>();

            // Holds the node built for the current line; an unindented line points it back at
            // root.
            Dictionary<string, object> obj = root;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                var m = Regex.Match(line, @"^\s*");
                string prefix = m.Value;
                string title = line.Trim();

                int indent;
                // With an empty unit, every indented line is level 1. Otherwise the level is
                // prefix length divided by unit length with integer division, e.g. with a
                // two-space unit, four spaces give 2 and three spaces give 1.
                if (string.IsNullOrEmpty(indentUnit))
                {
                    indent = prefix.Length > 0 ? 1 : 0;
                }
                else
                {
                    indent = string.IsNullOrEmpty(prefix) ? 0 : prefix.Length / indentUnit.Length;
                }

                // Every unindented line lands on the same root, so a later top-level line
                // overwrites the title set by an earlier one, and lines below both still hang
                // under root.
                if (indent == 0)
                {
                    // 根节点
                    root["title"] = title;
                    obj = root;
                }
                else
                {
                    // 子节点
                    obj = new Dictionary<string, object>
                    {
                        {"id", NewId()},
                        {"children", new List<object>()},
                        {"title", title}
                    };
                    // The parent is the latest node recorded one level up. If none exists, e.g. a
                    // level-2 line with no level-1 line before it, the node gets no parent and is
                    // attached nowhere, so it and anything nested under it are left out of the
                    // output.
                    int parentLevel = indent - 1;
                    if (stack.ContainsKey(parentLevel))
                    {
                        var parent = stack[parentLevel];
                        obj["parent"] = parent["id"];
                        ((List<object>)parent["children"]).Add(obj);
                    }
                }

                // Recording the node at its level makes it the parent of the following deeper
                // lines. Deeper levels are not cleared, so a later line that jumps several levels
                // can attach to a node from an earlier branch.
                stack[indent] = obj;
            }

            // Each node's "parent" holds the parent's id string rather than a reference, so the
            // serialized tree has no cycles.
            return Serialize(root);
        }

        // ============================================================
        // FreeMind .mm 解析 — 递归处理 node 元素
        // ============================================================
        private static readonly Dictionary<string, KeyValuePair<string, int>> FreeMindMarkerMap =
            new Dictionary<string, KeyValuePair<string, int>>
        {
            {"full-1", new KeyValuePair<string,int>("priority", 0)},
            {"full-2", new KeyValuePair<string,int>("priority", 1)},
            {"full-3", new KeyValuePair<string,int>("priority", 2)},
            {"full-4", new KeyValuePair<string,int>("priority", 3)},
            {"full-5", new KeyValuePair<string,int>("priority", 4)},
            {"full-6", new KeyValuePair<string,int>("priority", 5)},
            {"full-7", new KeyValuePair<string,int>("priority", 6)},
            {"full-8", new KeyValuePair<string,int>("priority", 7)},
        };

        /// <summary>
        /// XDocument.Parse throws on malformed XML. A document whose top element has no node child
        /// returns the bare default root.
        /// </summary>
        public static string ParseFreeMind(string xml)
        {
            var doc = XDocument.Parse(xml);

            var root = NewDef();

            var rootNode = doc.Root?.Element("node");
            if (rootNode == null) return Serialize(root);

            // An empty parentId marks the top call, so the root keeps the id "root" and takes the
            // central default title.
            ProcessFreeMindNode(rootNode, root, "");
            return Serialize(root);
        }

        /// <summary>
        /// Fills obj from one node element and recurses depth-first into its node children, passing
        /// each child this node's id as parentId. It writes only id, parent, title, icons, link and
        /// children.
        /// </summary>
        private static void ProcessFreeMindNode(XElement node, Dictionary<string, object> obj, string parentId)
        {
            // 根节点 id 为 "root"，其余新生成
            obj["id"] = (parentId == "" ? "root" : NewId());

            if (parentId != "")
            {
                obj["parent"] = parentId;
                // A missing TEXT attribute casts to null, so the default branch title is used; an
                // empty TEXT stays empty.
                obj["title"] = (string)node.Attribute("TEXT") ?? "分支主题";
            }
            else
            {
                obj["title"] = (string)node.Attribute("TEXT") ?? "中心主题";
            }

            // 解析图标 — full-1..full-8 映射为优先级
            var icons = new List<object>();
            foreach (var iconEl in node.Elements("icon"))
            {
                string builtin = (string)iconEl.Attribute("BUILTIN");
                // Only BUILTIN names found in the map become icons, e.g. "full-3" becomes index 2
                // named "priority"; other icon elements are skipped.
                if (!string.IsNullOrEmpty(builtin) &&
                    FreeMindMarkerMap.TryGetValue(builtin, out var entry))
                {
                    icons.Add(new Dictionary<string, object>
                    {
                        {"index", entry.Value},
                        {"name", entry.Key}
                    });
                }
            }
            // The icons key is set only when at least one icon matched, so nodes without icons
            // carry no such key.
            if (icons.Count > 0) obj["icons"] = icons;

            // 解析链接
            string link = (string)node.Attribute("LINK");
            if (!string.IsNullOrEmpty(link))
                obj["link"] = new Dictionary<string, object> { {"value", link}, {"type", "url"} };

            // 递归子节点
            var children = new List<object>();
            foreach (var child in node.Elements("node"))
            {
                var c = new Dictionary<string, object>();
                ProcessFreeMindNode(child, c, (string)obj["id"]);
                children.Add(c);
            }
            // Assigning a new list replaces the empty children list that NewDef put on the root.
            obj["children"] = children;
        }

        // ============================================================
        // KityMinder .km 解析 — 递归处理 root/children
        // ============================================================
        public static string ParseKityMinder(string json)
        {
            // A top-level JSON value that is not an object, such as an array, gives null, and
            // malformed JSON makes the serializer throw.
            var kmDocument = _ser.DeserializeObject(json) as Dictionary<string, object>;
            if (kmDocument == null) return null;

            var result = NewDef();
            // A missing "root" key still returns the default root, with no title.
            if (kmDocument.TryGetValue("root", out var rootObj))
                ProcessKityMinderNode(rootObj as Dictionary<string, object>, result, "");
            return Serialize(result);
        }

        /// <summary>
        /// Uses the same id, parent and children scheme as the FreeMind walker, but reads its
        /// fields from the node's "data" object.
        /// </summary>
        private static void ProcessKityMinderNode(Dictionary<string, object> node, Dictionary<string, object> obj, string parentId)
        {
            // A node that is not an object returns before writing anything, so the caller's
            // dictionary stays empty yet is still added to its parent's children.
            if (node == null) return;

            // 根节点 id 为 "root"，其余新生成
            obj["id"] = (parentId == "" ? "root" : NewId());

            var data = node.TryGetValue("data", out var d) ? d as Dictionary<string, object> : null;

            object txt = null;
            if (parentId != "")
            {
                obj["parent"] = parentId;
                // The default title applies when data is missing or lacks "text"; a "text" key
                // holding null gives a null title.
                obj["title"] = data?.TryGetValue("text", out txt) == true ? txt?.ToString() : "分支主题";
            }
            else
            {
                obj["title"] = data?.TryGetValue("text", out txt) == true ? txt?.ToString() : "中心主题";
            }

            // 解析图标 — priority → N-1, progress → completion (N+16)
            var icons = new List<object>();
            if (data != null)
            {
                // Priority values shift down by one, e.g. priority 1 becomes index 0.
                // Convert.ToInt32 also accepts numeric strings and throws on other text.
                if (data.TryGetValue("priority", out var pri) && pri != null)
                    icons.Add(new Dictionary<string, object>
                    {
                        {"index", Convert.ToInt32(pri) - 1},
                        {"name", "priority"}
                    });
                // Progress values shift up by 16, e.g. progress 4 becomes completion index 20.
                if (data.TryGetValue("progress", out var prog) && prog != null)
                    icons.Add(new Dictionary<string, object>
                    {
                        {"index", Convert.ToInt32(prog) + 16},
                        {"name", "completion"}
                    });
            }
            if (icons.Count > 0) obj["icons"] = icons;

            // 解析链接
            if (data != null && data.TryGetValue("hyperlink", out var hl) && hl != null)
                obj["link"] = new Dictionary<string, object> { {"value", hl.ToString()}, {"type", "url"} };

            // 递归子节点
            var children = new List<object>();
            if (node.TryGetValue("children", out var childrenObj))
            {
                // Any shape other than an array for "children" leaves the list empty.
                var childArray = childrenObj as object[];
                if (childArray != null)
                {
                    foreach (var childObj in childArray)
                    {
                        var c = new Dictionary<string, object>();
                        ProcessKityMinderNode(childObj as Dictionary<string, object>, c, (string)obj["id"]);
                        children.Add(c);
                    }
                }
            }
            obj["children"] = children;
        }

        // ============================================================
        // MindManager .xmmap 解析 — 递归处理 Topic 元素
        // ============================================================
        // MindManager 优先级映射（Prio1..Prio5 → 0..4）
        private static readonly Dictionary<string, KeyValuePair<string, int>> MindManagerPrioMap =
            new Dictionary<string, KeyValuePair<string, int>>
        {
            {"urn:mindjet:Prio1", new KeyValuePair<string,int>("priority", 0)},
            {"urn:mindjet:Prio2", new KeyValuePair<string,int>("priority", 1)},
            {"urn:mindjet:Prio3", new KeyValuePair<string,int>("priority", 2)},
            {"urn:mindjet:Prio4", new KeyValuePair<string,int>("priority", 3)},
            {"urn:mindjet:Prio5", new KeyValuePair<string,int>("priority", 4)},
        };

        // MindManager 进度映射（0%..100% → completion 18..26）
        private static readonly Dictionary<string, KeyValuePair<string, int>> MindManagerPctMap =
            new Dictionary<string, KeyValuePair<string, int>>
        {
            {"0", new KeyValuePair<string,int>("completion", 18)},
            {"25", new KeyValuePair<string,int>("completion", 20)},
            {"50", new KeyValuePair<string,int>("completion", 22)},
            {"75", new KeyValuePair<string,int>("completion", 24)},
            {"100", new KeyValuePair<string,int>("completion", 26)},
        };

        /// <summary>
        /// Opens the .xmmap bytes as a zip archive, reads the Document.xml entry as UTF-8 and walks
        /// its topic tree. It returns null when there is no such entry.
        /// </summary>
        public static string ParseMindManager(byte[] zipData)
        {
            using (var ms = new MemoryStream(zipData))
            using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                // Matching on Name ignores the folder path, so the first entry with that file name
                // anywhere in the archive is taken.
                var entry = archive.Entries.FirstOrDefault(e => e.Name == "Document.xml");
                if (entry == null) return null;

                string xmlContent;
                using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                    xmlContent = reader.ReadToEnd();

                // Renaming every element to its local name lets the plain-string Element lookups
                // below match. Attributes such as Url and PlainText are looked up by bare name and
                // are not renamed.
                var doc = XDocument.Parse(xmlContent);
                // 元素都在 ap: 命名空间里：去掉命名空间，按本地名匹配
                foreach (var e in doc.Descendants()) e.Name = e.Name.LocalName;

                var root = NewDef();

                // 根节点为 <OneTopic> 下的第一个 <Topic>
                var rootNode = doc.Root?.Element("OneTopic")?.Element("Topic");
                // Without a OneTopic/Topic pair, the default root is returned untitled.
                if (rootNode != null)
                    ProcessMindManagerNode(rootNode, root, "");

                return Serialize(root);
            }
        }

        /// <summary>
        /// Walks Topic elements recursively with the same id and parent scheme as the other
        /// walkers, and also copies notes into "note".
        /// </summary>
        private static void ProcessMindManagerNode(XElement topic, Dictionary<string, object> obj, string parentId)
        {
            // 根节点 id 为 "root"，其余新生成
            obj["id"] = (parentId == "" ? "root" : NewId());

            if (parentId != "")
            {
                obj["parent"] = parentId;
                obj["title"] = GetMindManagerText(topic) ?? "分支主题";
            }
            else
            {
                obj["title"] = GetMindManagerText(topic) ?? "中心主题";
            }

            // 解析任务与优先级
            var taskEl = topic.Element("Task");
            // Icons are looked for only inside a Task element, with priority added before
            // percentage.
            if (taskEl != null)
            {
                var icons = new List<object>();
                string prio = (string)taskEl.Element("TaskPriority");
                // The value must match a map key exactly, e.g. "urn:mindjet:Prio2" becomes
                // priority index 1.
                if (!string.IsNullOrEmpty(prio) && MindManagerPrioMap.TryGetValue(prio, out var pEntry))
                    icons.Add(new Dictionary<string, object> { {"index", pEntry.Value}, {"name", pEntry.Key} });

                string pct = (string)taskEl.Element("TaskPercentage");
                // Only the five listed percentages match, e.g. "25" gives completion index 20,
                // while a value such as "30" adds no icon.
                if (!string.IsNullOrEmpty(pct) && MindManagerPctMap.TryGetValue(pct, out var pctEntry))
                    icons.Add(new Dictionary<string, object> { {"index", pctEntry.Value}, {"name", pctEntry.Key} });

                if (icons.Count > 0) obj["icons"] = icons;
            }

            // 解析链接
            var linkEl = topic.Element("Hyperlink");
            if (linkEl != null)
            {
                string url = (string)linkEl.Attribute("Url");
                if (!string.IsNullOrEmpty(url))
                    obj["link"] = new Dictionary<string, object> { {"value", url}, {"type", "url"} };
            }

            // 解析备注 — 使用 NotesGroup > NotesXhtmlData > PreviewPlainText（纯文本，避免HTML实体编码问题）
            var notesGroup = topic.Element("NotesGroup");
            if (notesGroup != null)
            {
                var xhtmlData = notesGroup.Element("NotesXhtmlData");
                if (xhtmlData != null)
                {
                    // An empty or missing preview leaves the node without a note key.
                    string previewText = (string)xhtmlData.Element("PreviewPlainText");
                    if (!string.IsNullOrEmpty(previewText))
                        obj["note"] = previewText;
                }
            }

            // 递归子节点 — 遍历 SubTopics.Topic
            var children = new List<object>();
            var subTopics = topic.Element("SubTopics");
            if (subTopics != null)
            {
                // Only direct Topic children of SubTopics are walked, in document order.
                foreach (var child in subTopics.Elements("Topic"))
                {
                    var c = new Dictionary<string, object>();
                    ProcessMindManagerNode(child, c, (string)obj["id"]);
                    children.Add(c);
                }
            }
            obj["children"] = children;
        }

        // MindManager Text 标签解析
        // 优先使用 PlainText 属性（已剥离HTML），若不存在则取内部纯文本
        private static string GetMindManagerText(XElement topic)
        {
            // Returns null when the topic has no Text element, which makes the caller fall back to
            // a default title.
            var textEl = topic.Element("Text");
            if (textEl == null) return null;

            // 优先取 PlainText 属性
            var plainAttr = textEl.Attribute("PlainText");
            // An empty PlainText falls through to the element value, which joins the text of all
            // its descendant nodes.
            if (plainAttr != null && !string.IsNullOrEmpty(plainAttr.Value))
                return plainAttr.Value;

            // 否则取 Text 标签内部纯文本
            return textEl.Value;
        }

        // ============================================================
        // .pos 文件解析 — SyraBex 原生导出格式
        // 格式：JSON { diagram: { elements }, meta: { diagramInfo: { category } } }
        // ============================================================
        public static string ParsePos(string json, out string category)
        {
            // The out value must be set before any early return, so it starts null. If diagram or
            // elements is missing, both the result and category are null.
            category = null;
            var root = _ser.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) return null;

            // 提取 diagram.elements
            Dictionary<string, object> diagram;
            if (root.TryGetValue("diagram", out var d)) diagram = d as Dictionary<string, object>;
            else diagram = null;
            if (diagram == null) return null;

            object elements;
            if (diagram.TryGetValue("elements", out var e)) elements = e;
            else elements = null;
            if (elements == null) return null;

            // 提取 meta.diagramInfo.category（用于 category 识别）
            Dictionary<string, object> meta;
            if (root.TryGetValue("meta", out var m)) meta = m as Dictionary<string, object>;
            else meta = null;
            Dictionary<string, object> diagramInfo;
            if (meta != null && meta.TryGetValue("diagramInfo", out var di)) diagramInfo = di as Dictionary<string, object>;
            else diagramInfo = null;
            // A category key holding null gives null, and non-string values are turned into text
            // with ToString.
            if (diagramInfo != null && diagramInfo.TryGetValue("category", out var cat)) category = cat?.ToString();
            else category = null;

            // elements.id 为 root 时视为思维导图（大纲除外）
            var el = elements as Dictionary<string, object>;
            // Only an elements value shaped as an object is checked; an array leaves the category
            // from meta unchanged.
            if (el != null && el.TryGetValue("id", out var elId))
            {
                var id = elId?.ToString();
                // An id of "root" forces "mind_free" unless the category is "outline", e.g. a
                // missing or "flow" category becomes "mind_free" while "outline" stays.
                if (id == "root") category = category != "outline" ? "mind_free" : category;
            }

            // 返回 elements JSON
            return _ser.Serialize(elements);
        }
    }

    // ============================================================
    // 导入结果
    // ============================================================
    public class ImportResult
    {
        /// <summary>
        /// A plain result record with public fields and no logic; reference fields such as DataList
        /// stay null until assigned.
        /// </summary>
        public bool Success;
        public string ChartId;
        public string Category;
        public string Error;
        public List<Dictionary<string, object>> DataList;
    }
}
