// Word 对象模型的替身（stand-in for Microsoft.Office.Interop.Word，此处没有 Word）：
// 表格在正文中按行依次排列各单元格，每格以 \a 结尾；Cell(r, c) 下标从 1 开始（同 Word）。
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Each table is a run of \a-terminated cells in the text. Tables are listed in the order they
    /// were added, not in document order as in Word. DefaultTableBehavior and AutoFitBehavior are
    /// ignored.
    /// </summary>
    public sealed class Tables : IEnumerable<Table>
    {
        readonly Document _doc;
        readonly List<Table> _tables = new List<Table>();

        internal Tables(Document doc) { _doc = doc; }

        public int Count => _tables.Count;

        // 在 Range 处插入 NumRows×NumColumns 的空表；区间非空时先替换掉其中内容
        public Table Add(Range Range, int NumRows, int NumColumns, object DefaultTableBehavior = null, object AutoFitBehavior = null)
        {
            if (NumRows < 1 || NumColumns < 1) throw new ArgumentOutOfRangeException(NumRows < 1 ? nameof(NumRows) : nameof(NumColumns));
            int p = Range.Start;
            _doc.Delete(p, Range.End);
            _doc.Insert(p, new string('\a', NumRows * NumColumns), null);
            var table = new Table(new Range(_doc, p, p + NumRows * NumColumns), NumRows, NumColumns);
            _tables.Add(table);
            return table;
        }

        public IEnumerator<Table> GetEnumerator() => _tables.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Table
    {
        internal readonly Range Span;
        readonly int _rows, _cols;

        internal Table(Range span, int rows, int cols) { Span = span; _rows = rows; _cols = cols; }

        public Range Range => Span.Duplicate;

        public Cell Cell(int Row, int Column)
        {
            // Word reports a bad cell index with a COM error instead.
            if (Row < 1 || Row > _rows || Column < 1 || Column > _cols) throw new ArgumentOutOfRangeException(Row < 1 || Row > _rows ? nameof(Row) : nameof(Column));
            return new Cell(this, (Row - 1) * _cols + (Column - 1));
        }

        // 第 index 个单元格的内容区间（不含结尾的 \a）
        internal Range CellRange(int index)
        {
            var chars = Span.Document.Chars;
            int s = Span.start;
            for (int k = 0; k < index; k++) s = IndexOfMark(chars, s) + 1;
            return new Range(Span.Document, s, IndexOfMark(chars, s));
        }

        static int IndexOfMark(System.Text.StringBuilder chars, int from)
        {
            while (chars[from] != '\a') from++;
            return from;
        }
    }

    public sealed class Cell
    {
        readonly Table _table;
        readonly int _index;

        internal Cell(Table table, int index) { _table = table; _index = index; }

        public Range Range => _table.CellRange(_index);
    }
}
