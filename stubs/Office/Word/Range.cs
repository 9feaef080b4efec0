// Word 对象模型的替身（stand-in for Microsoft.Office.Interop.Word，此处没有 Word）：
// Range 是内存文档上的一段 [Start, End)，随文档插入/删除移动；字体、段落、边框、底纹、列表、样式按区间记为值。
using System;

namespace Microsoft.Office.Interop.Word
{
    public sealed class Range
    {
        internal int start, end;

        internal Range(Document doc, int start, int end)
        {
            Document = doc;
            this.start = Math.Max(0, Math.Min(start, doc.Chars.Length));
            this.end = Math.Max(this.start, Math.Min(end, doc.Chars.Length));
            doc.Ranges.Add(this);
        }

        public Document Document { get; }

        public int Start
        {
            get => start;
            set { start = Math.Max(0, Math.Min(value, Document.Chars.Length)); if (end < start) end = start; }
        }

        public int End
        {
            get => end;
            set { end = Math.Max(0, Math.Min(value, Document.Chars.Length)); if (start > end) start = end; }
        }

        public string Text
        {
            get => Document.Chars.ToString(start, end - start);
            set
            {
                Document.Delete(start, end);
                Document.Insert(start, value ?? "", this);
            }
        }

        public Range Duplicate => new Range(Document, start, end);
        public InlineShapes InlineShapes => new InlineShapes(Document, this);
        public Font Font => new Font(this);
        public ParagraphFormat ParagraphFormat => new ParagraphFormat(this);
        public Shading Shading => new Shading(this);
        public Borders Borders => new Borders(this);
        public ListFormat ListFormat => new ListFormat(this);
        public int Bold { get => Get<int>("Bold"); set => Set("Bold", value); }
        public int Italic { get => Get<int>("Italic"); set => Set("Italic", value); }

        public void InsertAfter(string Text) => Document.Insert(end, Text ?? "", this);

        // 把本区间写成文档包（docx 形式，同 Document.SaveCopyAs），不改变文档的文件名
        public void ExportFragment(string FileName, WdSaveFormat Format) => Document.WritePackage(FileName, start, end);

        // 默认折叠到起点（同 Word）
        public void Collapse(object Direction = null)
        {
            bool toEnd = Direction != null && !(Direction is System.Reflection.Missing)
                && Convert.ToInt32(Direction) == (int)WdCollapseDirection.wdCollapseEnd;
            if (toEnd) start = end; else end = start;
        }

        /// <summary>
        /// Returns exactly the value stored by set_Style, such as a WdBuiltinStyle or a name, where
        /// Word returns a Style object.
        /// </summary>
        public object get_Style() => Get<object>("Style");
        public void set_Style(ref object Style) => Set("Style", Style);

        /// <summary>
        /// DataOnly is ignored and the result is WordprocessingML, while Word's Range.XML returns
        /// Word 2003 XML and WordOpenXML gives the newer format.
        /// </summary>
        public string get_XML(bool DataOnly = false) => Document.Xml(start, end).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);

        // 取覆盖本区间的最近一次设置；没有设置过为 default(T)
        internal T Get<T>(string key)
        {
            // A range only partly covered by the newest setting reads an older covering value or
            // default(T) here, whereas Word reports wdUndefined (9999999) for mixed Bold or
            // Italic.
            for (int i = Document.Formats.Count - 1; i >= 0; i--)
            {
                var f = Document.Formats[i];
                if (f.Key == key && f.Span.start <= start && end <= f.Span.end) return f.Value is T v ? v : default(T);
            }
            return default(T);
        }

        internal void Set(string key, object value) => Document.Formats.Add((key, Duplicate, value));
    }

    public sealed class Font
    {
        readonly Range _r;
        internal Font(Range r) { _r = r; }
        public string Name { get => _r.Get<string>("Font.Name"); set => _r.Set("Font.Name", value); }
        public float Size { get => _r.Get<float>("Font.Size"); set => _r.Set("Font.Size", value); }
        public WdColor Color { get => _r.Get<WdColor>("Font.Color"); set => _r.Set("Font.Color", value); }
        public WdUnderline Underline { get => _r.Get<WdUnderline>("Font.Underline"); set => _r.Set("Font.Underline", value); }
    }

    public sealed class ParagraphFormat
    {
        readonly Range _r;
        internal ParagraphFormat(Range r) { _r = r; }
        public float LeftIndent { get => _r.Get<float>("LeftIndent"); set => _r.Set("LeftIndent", value); }
        public float FirstLineIndent { get => _r.Get<float>("FirstLineIndent"); set => _r.Set("FirstLineIndent", value); }
        public WdParagraphAlignment Alignment { get => _r.Get<WdParagraphAlignment>("Alignment"); set => _r.Set("Alignment", value); }
    }

    public sealed class Shading
    {
        readonly Range _r;
        internal Shading(Range r) { _r = r; }
        public WdColor BackgroundPatternColor { get => _r.Get<WdColor>("Shading"); set => _r.Set("Shading", value); }
    }

    public sealed class Borders
    {
        readonly Range _r;
        internal Borders(Range r) { _r = r; }
        public Border this[WdBorderType Index] => new Border(_r, "Border" + (int)Index + ".");
    }

    public sealed class Border
    {
        readonly Range _r;
        readonly string _k;
        internal Border(Range r, string key) { _r = r; _k = key; }
        public bool Visible { get => _r.Get<bool>(_k + "Visible"); set => _r.Set(_k + "Visible", value); }
        public WdLineStyle LineStyle { get => _r.Get<WdLineStyle>(_k + "LineStyle"); set => _r.Set(_k + "LineStyle", value); }
        public WdLineWidth LineWidth { get => _r.Get<WdLineWidth>(_k + "LineWidth"); set => _r.Set(_k + "LineWidth", value); }
    }

    /// <summary>列表格式：记为区间上的 "List" 值（Bullet / Number / 去除时为 null）</summary>
    public sealed class ListFormat
    {
        readonly Range _r;
        internal ListFormat(Range r) { _r = r; }
        /// <summary>
        /// Always records Bullet, while Word's ApplyBulletDefault and ApplyNumberDefault remove the
        /// list when the paragraphs already have one of that kind.
        /// </summary>
        public void ApplyBulletDefault(ref object DefaultListBehavior) => _r.Set("List", "Bullet");
        public void ApplyNumberDefault(ref object DefaultListBehavior) => _r.Set("List", "Number");
        public void RemoveNumbers(ref object NumberType) => _r.Set("List", null);
    }
}
