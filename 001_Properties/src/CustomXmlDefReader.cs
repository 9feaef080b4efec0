using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace SyraBex
{
    /// <summary>
    /// 插件图片的图表定义存在文档的 CustomXML 部件里（一图一个部件，按 BlobId 对应），
    /// 图片替代文字里的元数据只记 BlobId。读取时先找文档的 CustomXMLParts，取不到再读磁盘上的文档包（customXml/*.xml）。
    /// </summary>
    public static class CustomXmlDefReader
    {
        static readonly XNamespace Ns = "urn:syrabex:chart-definition";

        /// <summary>一个定义部件的 XML：&lt;definition blobId="…"&gt;定义文本&lt;/definition&gt;</summary>
        internal static string PartXml(string blobId, string definition)
        {
            // A null definition becomes empty text, and DisableFormatting writes the element on
            // one line with no added indentation.
            return new XElement(Ns + "definition", new XAttribute("blobId", blobId), definition ?? "").ToString(SaveOptions.DisableFormatting);
        }

        /// <returns>定义文本；都找不到时为空串</returns>
        public static string ReadDefinitionWithFallback(CustomXMLParts parts, string fullName, string blobId)
        {
            if (string.IsNullOrEmpty(blobId)) return "";
            string def = null;
            // Any failure while reading the live parts is ignored, so the disk fallback still
            // runs.
            try { def = Find(parts?.Cast<CustomXMLPart>().Select(p => p.XML), blobId); } catch { }
            if (def == null && !string.IsNullOrEmpty(fullName) && File.Exists(fullName))
            {
                try
                {
                    // This reads the file on disk, so it only sees the state that was last saved.
                    using (var zip = ZipFile.OpenRead(fullName))
                        def = Find(zip.Entries.Where(x => x.FullName.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase)
                                                          && x.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                                              .Select(x => { using (var r = new StreamReader(x.Open())) return r.ReadToEnd(); }).ToList(), blobId);
                }
                catch { }
            }
            return def ?? "";
        }

        static string Find(IEnumerable<string> xmls, string blobId)
        {
            foreach (var xml in xmls ?? Enumerable.Empty<string>())
            {
                // A cheap ordinal substring test skips parsing parts that cannot mention the id;
                // malformed XML is ignored by the catch below.
                if (string.IsNullOrEmpty(xml) || xml.IndexOf(blobId, StringComparison.Ordinal) < 0) continue;
                try
                {
                    var root = XElement.Parse(xml);
                    // Both the root name inside the namespace and the exact blobId must match.
                    if (root.Name == Ns + "definition" && (string)root.Attribute("blobId") == blobId) return root.Value;
                }
                catch { }
            }
            return null;
        }
    }
}
