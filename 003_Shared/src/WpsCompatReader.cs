/*
 * Extracts embedded-object records from custom XML parts of an OOXML document. ReadAll filters the
 * parts by a substring, queries each with XPath for extobj elements in the WpsNs namespace, and
 * passes each extobjdata 'data' attribute to DecodeExtObjData. That attribute holds Base64 of
 * UTF-8 JSON whose Definition field is itself Base64 of percent-escaped text, so decoding takes
 * two Base64 rounds. Records that fail to decode are dropped, and the element's name is set on
 * each record afterwards.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Web.Script.Serialization;

namespace SyraBex.Shared
{
    /// <summary>
    /// WPS 文档兼容性读取器。
    ///
    /// 解析自定义 XML 中 wpsCustomData 命名空间下的 extobj 数据项，提取其中的元数据。
    /// </summary>
    public static class WpsCompatReader
    {
        private const string WpsNs = "http://www.wps.cn/officeDocument/2013/wpsCustomData";
        private static readonly JavaScriptSerializer _ser = new JavaScriptSerializer();

        /// <summary>
        /// 从 OOXML 自定义 XML 部件列表中解析所有 WPS extobj 数据。
        /// 返回列表中的元素：Name, Category, Definition, FileId
        /// </summary>
        public static List<WpsExtObjData> ReadAll(IEnumerable<string> customXmlStrings)
        {
            var results = new List<WpsExtObjData>();
            if (customXmlStrings == null) return results;

            foreach (var xml in customXmlStrings)
            {
                if (string.IsNullOrEmpty(xml)) continue;
                // A substring test skips unrelated parts before paying for an XML load.
                if (xml.IndexOf("wpsCustomData", StringComparison.OrdinalIgnoreCase) < 0) continue;

                // A malformed part is skipped by the catch; records already added stay in the
                // result.
                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(xml);
                    var nsmgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("s", WpsNs);

                    // Matches extobj at any depth; extobjdata must be its direct child.
                    var extobjs = doc.SelectNodes("//s:extobj", nsmgr);
                    if (extobjs == null) continue;
                    foreach (XmlNode node in extobjs)
                    {
                        // A missing name attribute gives an empty Name.
                        var name = node.Attributes?["name"]?.Value ?? "";
                        var dataNode = node.SelectSingleNode("s:extobjdata", nsmgr);
                        if (dataNode == null) continue;
                        var data = dataNode.Attributes?["data"]?.Value;
                        if (string.IsNullOrEmpty(data)) continue;
                        var extObj = DecodeExtObjData(data);
                        if (extObj != null)
                        {
                            extObj.Name = name;
                            results.Add(extObj);
                        }
                    }
                }
                catch { }
            }
            return results;
        }

        /// <summary>
        /// 解码 extobjdata 的 Base64 内容（Base64 + UTF-8 编码的 JSON）。
        /// </summary>
        public static WpsExtObjData DecodeExtObjData(string base64Data)
        {
            try
            {
                var jsonBytes = Convert.FromBase64String(base64Data);
                var jsonStr = System.Text.Encoding.UTF8.GetString(jsonBytes);
                var json = _ser.Deserialize<Dictionary<string, object>>(jsonStr);
                if (json == null) return null;

                // An absent key gives '', while a key present with a JSON null gives null.
                var category = json.TryGetValue("Category", out var cat) ? cat?.ToString() : "";
                var fileId = json.TryGetValue("FileId", out var fid) ? fid?.ToString() : "";
                var definition = json.TryGetValue("Definition", out var def) ? def?.ToString() : "";

                // Definition 本身也是 Base64 编码的内容
                if (string.IsNullOrEmpty(definition)) return null;

                // Base64 解码后再用 UnescapeDataString 解码 %XX 转义。
                var defDecoded = Uri.UnescapeDataString(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(definition)));

                // Definition is decoded as Base64, then UTF-8, then %XX escapes, so escaped text
                // 'a%20b' ends up as 'a b'.
                return new WpsExtObjData
                {
                    Category = category,
                    FileId = fileId,
                    Definition = defDecoded
                };
            }
            catch
            {
                // Bad Base64 in either layer, invalid JSON or a failed unescape all return null
                // rather than throwing.
                return null;
            }
        }
    }

    public class WpsExtObjData
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Definition { get; set; }
        public string FileId { get; set; }

        public override string ToString()
        {
            // Reports the Definition length rather than its content.
            return $"WpsExtObj[Name={Name}, Category={Category}, FileId={FileId}, DefLen={Definition?.Length ?? 0}]";
        }
    }
}
