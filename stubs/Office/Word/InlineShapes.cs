// Word 对象模型的替身（stand-in for Microsoft.Office.Interop.Word，此处没有 Word）：
// 内嵌图片与 OLE 对象，各占正文一个字符 '/'；集合按文档位置排序，下标从 1 开始（同 Word）。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Each shape is one '/' character whose position comes from the document's shape list, and the
    /// collection is rebuilt on every access. Unlike Word, AddPicture and AddOLEObject never open
    /// or check the file, and SaveWithDocument and the icon arguments are ignored.
    /// </summary>
    public sealed class InlineShapes : IEnumerable<InlineShape>
    {
        readonly Document _doc;
        readonly Range _scope; // null 为整篇文档

        internal InlineShapes(Document doc, Range scope) { _doc = doc; _scope = scope; }

        List<InlineShape> Items => _doc.Shapes
            .Where(s => s.Span.start < s.Span.end && (_scope == null || _scope.start <= s.Span.start && s.Span.end <= _scope.end))
            .OrderBy(s => s.Span.start).ToList();

        public int Count => Items.Count;
        public InlineShape this[int Index] => Items[Index - 1];

        // 在 Range（省略时为本集合所在区间）处插入图片；区间非空时先替换掉其中内容
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null) =>
            Add(Range, LinkToFile is bool link && link ? WdInlineShapeType.wdInlineShapeLinkedPicture : WdInlineShapeType.wdInlineShapePicture, FileName, null);

        public InlineShape AddOLEObject(object ClassType = null, object FileName = null, object LinkToFile = null, object DisplayAsIcon = null,
            object IconFileName = null, object IconIndex = null, object IconLabel = null, object Range = null) =>
            Add(Range, WdInlineShapeType.wdInlineShapeEmbeddedOLEObject, FileName as string, new OLEFormat(ClassType as string));

        InlineShape Add(object range, WdInlineShapeType type, string file, OLEFormat ole)
        {
            var at = range as Range ?? _scope ?? _doc.Range(0, 0);
            int p = at.start;
            _doc.Delete(at.start, at.end);
            _doc.Insert(p, "/", null);
            var shape = new InlineShape(new Range(_doc, p, p + 1), type, file, ole, _doc.Shapes.Count + 1);
            _doc.Shapes.Add(shape);
            return shape;
        }

        public IEnumerator<InlineShape> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InlineShape
    {
        internal readonly Range Span;

        internal InlineShape(Range span, WdInlineShapeType type, string file, OLEFormat ole, int id)
        {
            Span = span;
            Type = type;
            FileName = file;
            OLEFormat = ole;
            Id = id;
        }

        internal int Id { get; }
        public Range Range => Span.Duplicate;
        public WdInlineShapeType Type { get; }
        public string AlternativeText { get; set; }
        /// <summary>OLE 对象的格式；图片为 null</summary>
        public OLEFormat OLEFormat { get; }
        /// <summary>替身附加：插入时给的图片 / OLE 源文件路径</summary>
        public string FileName { get; }

        // 从文档中删除（其所占字符被删去）
        public void Delete() => Span.Text = "";
    }

    public sealed class OLEFormat
    {
        internal OLEFormat(string progId) { ProgID = progId; }

        public string ProgID { get; }
        /// <summary>替身附加：最近一次 DoVerb 请求的动作（无 OLE 服务器可执行）</summary>
        public object LastVerb { get; private set; }

        public void DoVerb(ref object VerbIndex) => LastVerb = VerbIndex;
    }
}
