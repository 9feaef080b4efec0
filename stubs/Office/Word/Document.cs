// Word 对象模型的替身（stand-in for Microsoft.Office.Interop.Word，此处没有 Word）：内存中的文档。
// 正文是一串字符（段落以 \r 结尾，最后一个字符总是文末段落标记，内嵌图片占一个 '/'，表格每个单元格以 \a 结尾）；
// 所有 Range 随插入/删除移动位置；格式按区间记下（键、区间、值），读取时取覆盖该区间的最近一次设置。
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public interface _Document
    {
        void SaveCopyAs(object FileName);
    }

    public class Document : _Document
    {
        internal readonly StringBuilder Chars = new StringBuilder("\r");
        internal readonly List<Range> Ranges = new List<Range>();
        internal readonly List<(string Key, Range Span, object Value)> Formats = new List<(string, Range, object)>();
        internal readonly List<InlineShape> Shapes = new List<InlineShape>();

        internal Document(Application app, string name)
        {
            Application = app;
            Name = FullName = name;
            Tables = new Tables(this);
            ActiveWindow = new Window(this);
        }

        public Application Application { get; }
        public string Name { get; }
        public string FullName { get; }
        public Window ActiveWindow { get; }
        public Tables Tables { get; }
        public CustomXMLParts CustomXMLParts { get; } = new CustomXMLParts();
        public InlineShapes InlineShapes => new InlineShapes(this, null);
        public Range Content => new Range(this, 0, Chars.Length);

        public Range Range(ref object Start, ref object End) => Range(Start, End);

        public Range Range(object Start = null, object End = null) =>
            new Range(this, Pos(Start, 0), Pos(End, Chars.Length));

        public void Activate() => Application.ActiveDocument = this;

        // 关闭：先引发 DocumentBeforeClose，未被取消才从 Documents 移除
        public void Close()
        {
            // Close takes no SaveChanges, OriginalFormat or RouteDocument arguments and never
            // prompts to save, unlike Word's Close.
            if (!Application.RaiseDocumentBeforeClose(this)) Application.Documents.Remove(this);
        }

        public void SaveCopyAs(object FileName) => WritePackage((string)FileName, 0, Chars.Length);

        // 写出 [s, e) 的 docx 形式的包：word/document.xml（正文与图片）、customXml/item{n}.xml、word/embeddings 下的 OLE 源文件
        internal void WritePackage(string fileName, int s, int e)
        {
            using (var zip = new ZipArchive(File.Create(fileName), ZipArchiveMode.Create))
            {
                void Put(string name, Action<Stream> write) { using (var f = zip.CreateEntry(name).Open()) write(f); }
                // The package holds no [Content_Types].xml or relationship parts, which a .docx
                // written by Word always has, so it only has the shape of a docx.
                Put("word/document.xml", f => Xml(s, e).Save(f));
                int i = 0;
                foreach (var part in CustomXMLParts)
                    Put("customXml/item" + (++i) + ".xml", f => { var b = Encoding.UTF8.GetBytes(part.XML); f.Write(b, 0, b.Length); });
                i = 0;
                foreach (var shape in InlineShapes.Where(x => x.OLEFormat != null && File.Exists(x.FileName) && s <= x.Span.start && x.Span.end <= e))
                    Put("word/embeddings/oleObject" + (++i) + Path.GetExtension(shape.FileName), f => { using (var src = File.OpenRead(shape.FileName)) src.CopyTo(f); });
            }
        }

        static int Pos(object v, int missing) => v == null || v is System.Reflection.Missing ? missing : Convert.ToInt32(v);

        // 在 p 处插入：owner（发起插入的 Range）的 End 随之延长；严格包含 owner 的区间（如表格）一并延长；
        // 其余位于 p 及其后的位置后移（停在 p 的折叠区间也后移，落到插入内容之后）
        internal void Insert(int p, string s, Range owner)
        {
            int n = s.Length;
            if (n == 0) return;
            p = Math.Min(p, Chars.Length - 1); // 文末段落标记始终是最后一个字符
            Chars.Insert(p, s);
            foreach (var r in Ranges)
            {
                if (r == owner || owner != null && r.start < r.end && r.start <= owner.start && owner.end < r.end) { r.end += n; continue; }
                bool collapsedHere = r.start == p && r.end == p;
                if (r.start >= p) r.start += n;
                if (r.end > p || collapsedHere) r.end += n;
            }
        }

        internal void Delete(int s, int e)
        {
            e = Math.Min(e, Chars.Length - 1);
            if (e <= s) return;
            Chars.Remove(s, e - s);
            foreach (var r in Ranges)
            {
                r.start = r.start >= e ? r.start - (e - s) : Math.Min(r.start, s);
                r.end = r.end >= e ? r.end - (e - s) : Math.Min(r.end, s);
            }
        }

        // [s, e) 的 WordprocessingML：\r 与 \a 分段，图片为 w:drawing/wp:docPr，OLE 对象为 w:object/o:OLEObject
        internal XElement Xml(int s, int e)
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
            XNamespace o = "urn:schemas-microsoft-com:office:office";
            // Formatting recorded in Formats is not written into the XML, whereas Word's output
            // carries run and paragraph properties.
            var para = new XElement(w + "p");
            var body = new XElement(w + "body", para);
            var run = new StringBuilder();
            for (int i = s; i <= e; i++)
            {
                var shape = i < e ? Shapes.FirstOrDefault(x => x.Span.start == i && x.Span.end == i + 1) : null;
                if (i < e && shape == null && Chars[i] != '\r' && Chars[i] != '\a') { run.Append(Chars[i]); continue; }
                if (run.Length > 0) para.Add(new XElement(w + "r", new XElement(w + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), run.ToString())));
                run.Clear();
                if (shape?.OLEFormat != null) para.Add(new XElement(w + "r", new XElement(w + "object", new XElement(o + "OLEObject", new XAttribute("ProgID", shape.OLEFormat.ProgID ?? "")))));
                else if (shape != null) para.Add(new XElement(w + "r", new XElement(w + "drawing", new XElement(wp + "inline",
                    new XElement(wp + "docPr", new XAttribute("id", shape.Id), new XAttribute("name", "Picture " + shape.Id), new XAttribute("descr", shape.AlternativeText ?? ""))))));
                else if (i < e) body.Add(para = new XElement(w + "p"));
            }
            return new XElement(w + "document", new XAttribute(XNamespace.Xmlns + "w", w), new XAttribute(XNamespace.Xmlns + "wp", wp), new XAttribute(XNamespace.Xmlns + "o", o), body);
        }
    }
}
