// Word 对象模型的替身（stand-in for Microsoft.Office.Interop.Word，此处没有 Word）：
// 应用程序、文档集合、窗口与选区，背后是内存中的文档。宿主 new Application() 即得到带一个空文档的 Word，
// 用 Raise* 引发加载项处理的窗口事件，Document.Close() 引发 DocumentBeforeClose。
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public delegate void ApplicationEvents4_WindowSelectionChangeEventHandler(Selection Sel);
    public delegate void ApplicationEvents4_WindowBeforeDoubleClickEventHandler(Selection Sel, ref bool Cancel);
    public delegate void ApplicationEvents4_WindowBeforeRightClickEventHandler(Selection Sel, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);

    public class Application
    {
        /// <summary>
        /// This stub starts with one empty document, whereas Word opened through automation starts
        /// with none.
        /// </summary>
        public Application()
        {
            Documents = new Documents(this);
            Documents.Add();
        }

        public Documents Documents { get; }
        public Document ActiveDocument { get; internal set; }
        public Window ActiveWindow => ActiveDocument?.ActiveWindow;
        public Selection Selection => ActiveWindow?.Selection;
        public CommandBars CommandBars { get; } = new CommandBars();
        public bool Visible { get; set; }

        // 把 Word 切到前台（替身：置为可见）
        public void Activate() => Visible = true;

        public event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event ApplicationEvents4_WindowBeforeDoubleClickEventHandler WindowBeforeDoubleClick;
        public event ApplicationEvents4_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;

        // 宿主用：以当前选区引发事件；返回处理方给出的 Cancel
        public void RaiseWindowSelectionChange() => WindowSelectionChange?.Invoke(Selection);

        public bool RaiseWindowBeforeDoubleClick()
        {
            bool cancel = false;
            WindowBeforeDoubleClick?.Invoke(Selection, ref cancel);
            return cancel;
        }

        public bool RaiseWindowBeforeRightClick()
        {
            bool cancel = false;
            WindowBeforeRightClick?.Invoke(Selection, ref cancel);
            return cancel;
        }

        internal bool RaiseDocumentBeforeClose(Document doc)
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke(doc, ref cancel);
            return cancel;
        }
    }

    public sealed class Documents : IEnumerable<Document>
    {
        readonly Application _app;
        readonly List<Document> _docs = new List<Document>();
        int _created;

        internal Documents(Application app) { _app = app; }

        public int Count => _docs.Count;

        // 新建空文档并设为活动文档
        public Document Add()
        {
            var doc = new Document(_app, "Document" + (++_created));
            _docs.Add(doc);
            _app.ActiveDocument = doc;
            return doc;
        }

        internal void Remove(Document doc)
        {
            _docs.Remove(doc);
            if (_app.ActiveDocument == doc) _app.ActiveDocument = _docs.Count > 0 ? _docs[_docs.Count - 1] : null;
        }

        public IEnumerator<Document> GetEnumerator() => _docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>文档窗口：句柄由宿主给（没有真窗口时为 0），GetPoint 按等宽字格排版算出屏幕位置。</summary>
    public sealed class Window
    {
        const int CharWidth = 8, LineHeight = 16;

        internal Window(Document doc)
        {
            Document = doc;
            Selection = new Selection(doc);
        }

        public Document Document { get; }
        public Selection Selection { get; }
        /// <summary>
        /// In Word this property is read-only.
        /// </summary>
        public int Hwnd { get; set; }
        public int Left { get; set; } = 100;
        public int Top { get; set; } = 100;

        /// <summary>
        /// Positions come from a fixed 8×16 px grid over the text, offset by Left and Top, ignoring
        /// fonts, wrapping and scrolling; Word reports the laid-out position on screen.
        /// </summary>
        public void GetPoint(out int ScreenPixelsLeft, out int ScreenPixelsTop, out int ScreenPixelsWidth, out int ScreenPixelsHeight, object obj)
        {
            var r = obj as Range ?? Selection.Range;
            string text = Document.Chars.ToString();
            int lineStart = r.Start == 0 ? 0 : text.LastIndexOf('\r', r.Start - 1) + 1;
            int line = 0;
            for (int i = 0; i < lineStart; i++) if (text[i] == '\r') line++;
            ScreenPixelsLeft = Left + (r.Start - lineStart) * CharWidth;
            ScreenPixelsTop = Top + line * LineHeight;
            ScreenPixelsWidth = Math.Max(1, r.End - r.Start) * CharWidth;
            ScreenPixelsHeight = LineHeight;
        }
    }

    public sealed class Selection
    {
        readonly Range _r;

        internal Selection(Document doc) { _r = new Range(doc, 0, 0); }

        public Range Range => _r.Duplicate;
        public int Start { get => _r.Start; set => _r.Start = value; }
        public int End { get => _r.End; set => _r.End = value; }
        public string Text => _r.Text;
        public InlineShapes InlineShapes => _r.InlineShapes;

        /// <summary>
        /// Only insertion point, inline shape or normal is reported here; Word also reports kinds
        /// such as rows, columns and floating shapes.
        /// </summary>
        public WdSelectionType Type
        {
            get
            {
                if (_r.Start == _r.End) return WdSelectionType.wdSelectionIP;
                if (_r.End - _r.Start == 1 && _r.InlineShapes.Count == 1) return WdSelectionType.wdSelectionInlineShape;
                return WdSelectionType.wdSelectionNormal;
            }
        }

        public void SetRange(int Start, int End)
        {
            _r.Start = Start;
            _r.End = End;
        }
    }
}
