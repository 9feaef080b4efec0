// Microsoft.Office.Core 的替身（stand-in for office.dll，此处没有 Office）：文档的自定义 XML 部件，保存在内存中。
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public sealed class CustomXMLParts : IEnumerable<CustomXMLPart>
    {
        readonly List<CustomXMLPart> _parts = new List<CustomXMLPart>();

        public int Count => _parts.Count;

        // 加入一个部件；XML 须格式正确（否则抛 XmlException，同 Office 拒收）
        public CustomXMLPart Add(string XML = "", object SchemaCollection = null)
        {
            // SchemaCollection is ignored here, whereas Office validates the added XML against the
            // schemas it names.
            if (!string.IsNullOrEmpty(XML)) XDocument.Parse(XML);
            var part = new CustomXMLPart(XML ?? "");
            _parts.Add(part);
            return part;
        }

        public IEnumerator<CustomXMLPart> GetEnumerator() => _parts.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class CustomXMLPart
    {
        internal CustomXMLPart(string xml) { XML = xml; }

        public string XML { get; }
    }
}
