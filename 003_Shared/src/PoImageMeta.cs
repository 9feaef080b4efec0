/*
 * Holds the metadata stored as JSON in an inserted image's alt text and converts it to and from
 * that text. ToTagString serialises the object; Parse accepts only text starting with '{' whose Po
 * is 1, and restores a missing Extra so the accessors can rely on it. Local import origin and open
 * mode are kept as string entries in Extra rather than as properties, and are read and written
 * through paired accessors.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SyraBex.Shared
{
    /// <summary>
    /// SyraBex 插入图片的 AltText 元数据结构。
    /// </summary>
    public class PoImageMeta
    {
        public string Type { get; set; }
        /// <summary>
        /// True for a Type of 'aichat' in any letter case, or for a Url containing '/ai' anywhere,
        /// also compared case-insensitively.
        /// </summary>
        public bool IsAiSource
        {
            get
            {
                if (string.Equals(Type, "aichat", StringComparison.OrdinalIgnoreCase)) return true;
                return !string.IsNullOrEmpty(Url) &&
                       Url.IndexOf("/ai", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        public string Uid { get; set; }
        public string Id { get; set; }
        public string Url { get; set; }
        public string Def { get; set; }
        public string BlobId { get; set; }
        public string Timestamp { get; set; }
        /// <summary>
        /// Defaults to 1 so a newly built instance passes the Po check in Parse.
        /// </summary>
        public int Po { get; set; } = 1;
        public int Version { get; set; } = 1;
        public Dictionary<string, string> Extra { get; set; } = new Dictionary<string, string>();

        public PoImageMeta() { }

        public PoImageMeta(string type, string url = null, string id = null, string def = null, string uid = null)
        {
            Type = type;
            Url = url;
            Id = id;
            Def = def;
            Uid = uid;
            // Round-trip ISO 8601 text in UTC, stored as a string rather than a DateTime.
            Timestamp = DateTime.UtcNow.ToString("o");
        }

        /// <summary>序列化为 altText 字符串（JSON）</summary>
        public string ToTagString()
        {
            return _ser.Serialize(this);
        }

        /// <summary>从 altText 解析；非 JSON 或格式不对返回 null</summary>
        public static PoImageMeta Parse(string altText)
        {
            // Null, blank, or text not starting with '{' (leading spaces included) returns null
            // without calling the serializer.
            if (string.IsNullOrWhiteSpace(altText) || altText[0] != '{') return null;
            try
            {
                var meta = _ser.Deserialize<PoImageMeta>(altText);
                // JSON without a Po key keeps the initializer's 1 and is accepted; an explicit
                // value other than 1, such as {"Po":0}, returns null.
                if (meta == null || meta.Po != 1) return null;
                // JSON with "Extra":null would leave the dictionary null; it is recreated here.
                if (meta.Extra == null)
                    meta.Extra = new Dictionary<string, string>();
                return meta;
            }
            catch
            {
                // Malformed JSON or values of the wrong type end here.
                return null;
            }
        }

        /// <summary>检测是否为 SyraBex 插入的图片</summary>
        public static bool IsPluginImage(string altText) => Parse(altText) != null;

        /// <summary>是否为 SyraBex 生成的元信息图片（唯一判据：Po=1）。</summary>
        public bool IsSyraBex => Po == 1;

        // ─── Local 源判据 ─────

        /// <summary>
        /// 图片源于本地导入时，Extra 中带有 "local" 标记。
        /// </summary>
        public bool IsLocalOrigin
        {
            get
            {
                // True even when the value is empty, since only the key's presence is checked.
                return Extra != null && Extra.ContainsKey("local");
            }
        }

        /// <summary>
        /// 取 extra.local 的值，未识别时返回 ""。
        /// </summary>
        public string LocalFile
        {
            get
            {
                if (Extra == null || !Extra.TryGetValue("local", out var v)) return "";
                return v ?? "";
            }
        }

        /// <summary>
        /// 取 extra.localKind 的值，未识别时返回 ""。
        /// </summary>
        public string LocalKind
        {
            get
            {
                if (Extra == null || !Extra.TryGetValue("localKind", out var v)) return "";
                return v ?? "";
            }
        }

        /// <summary>
        /// 写入 extra.local = localFile；localKind 非空时也写入 extra.localKind，
        /// 并据此把顶级 Type 设为 "mindmap" / "flowchart" / "outline" / "markdown" / "image"。
        /// </summary>
        public void SetLocalOrigin(string localFile, string localKind)
        {
            if (Extra == null) Extra = new Dictionary<string, string>();
            Extra["local"] = localFile ?? "";
            // Normalised before matching: ' Flow ' becomes 'flow' and maps to flowchart.
            var k = (localKind ?? "").Trim().ToLowerInvariant();
            // An empty kind leaves any earlier localKind entry in place, yet Type still becomes
            // 'image'.
            if (k.Length > 0) Extra["localKind"] = k;
            switch (k)
            {
                case "mind":    Type = "mindmap"; break;
                case "flow":
                case "designer": Type = "flowchart"; break;
                case "outline": Type = "outline"; break;
                case "markdown": Type = "markdown"; break;
                default:        Type = "image"; break;
            }
        }

        // ─── 显示模式（Extra["mode"]，"p"=TaskPane / "d"=Dialog） ──

        /// <summary>解析 Extra["mode"] → OpenMode。缺失/未知时返回 TaskPane（默认）。</summary>
        public OpenMode GetOpenMode()
        {
            string m;
            if (Extra == null || !Extra.TryGetValue("mode", out m)) return OpenMode.TaskPane;
            // Only the exact value 'd' selects Dialog; 'p', 'D' or anything else gives TaskPane.
            return m == "d" ? OpenMode.Dialog : OpenMode.TaskPane;
        }

        /// <summary>写入 Extra["mode"]（"p"=TaskPane / "d"=Dialog）。</summary>
        public void SetOpenMode(OpenMode mode)
        {
            if (Extra == null) Extra = new Dictionary<string, string>();
            Extra["mode"] = mode == OpenMode.Dialog ? "d" : "p";
        }

        /// <summary>
        /// One serializer instance shared by ToTagString and Parse.
        /// </summary>
        private static readonly JavaScriptSerializer _ser = new JavaScriptSerializer();
    }
}
