/*
 * Renders Markdown text into the active Word document, starting at the end of the current
 * selection. Insert parses the text with a Markdig pipeline that has the advanced extensions
 * enabled, then hands the syntax tree to Inserter. Inserter walks blocks and inlines and writes
 * through an IWriter: DocWriter for the document body, CellWriter for table cells. Most writes
 * append text at a collapsed range and then format the span between the positions read before and
 * after, so offsets taken before a write stay valid for styling. The static properties keep the
 * last input text, the character span of the last insertion and a tunable heading-level limit.
 */
using System;
using System.Text;
using System.Linq;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;

namespace SyraBex
{
    /// <summary>
    /// Word 端使用的 Markdown 渲染器。
    /// </summary>
    public static class MarkdownInserter
    {
        /// <summary>AI 返回的 Markdown 文本缓存</summary>
        public static string MarkdownResult { get; private set; } = "";
        /// <summary>最近插入区域的选区起点（文档字符位置）</summary>
        public static int SelectionStart { get; private set; } = 0;
        /// <summary>最近插入区域的选区终点（文档字符位置）</summary>
        public static int SelectionEnd { get; private set; } = 0;

        /// <summary>标题最多使用的级别（映射到 Heading1~N），超出的级别按最大级别处理。</summary>
        public static int MaxHeadingLevel { get; set; } = 6;
        /// <summary>标题级别 → Word 内置标题样式名的映射</summary>
        public static Func<int, string> HeadingStyle { get; set; }
            = (lv) => "Heading" + lv.ToString();
        /// <summary>Taskpane 场景渲染最大字符数。</summary>
        public static int TaskpaneMaxChars { get; set; } = 20000;
        /// <summary>对话框场景渲染最大字符数。</summary>
        public static int SelectionDialogMaxChars { get; set; } = 20000;

        // Markdown 管道（启用表格、任务列表等扩展）
        private static readonly MarkdownPipeline Pipeline =
            new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

        public static void Insert(string markdown, string fileName = "")
        {
            // Null or empty input returns at once, so MarkdownResult and the recorded span from
            // the previous call stay as they were.
            if (string.IsNullOrEmpty(markdown)) return;

            // 记录插入前的文档范围，作为选区起点
            // 注意：Word 文档首个字符位置是 0；我们从 0 开始记录即可
            SelectionStart = 0;
            // Both ends are reset to 0 first, so if anything below throws, callers see the span
            // 0..0 rather than the previous insertion's span.
            SelectionEnd = 0;

                        // Any failure while writing is only written to debug output and Insert
                        // itself does not throw; text written before the failure stays in the
                        // document.
                        try
            {
                // Globals.ThisAddIn can be assigned only once; this reads the Word Application
                // from it.
                var app = Globals.ThisAddIn.Application;
                // The writer starts just after the current selection, so selected text is kept and
                // the Markdown follows it.
                var writer = new DocWriter(app);

                // 插入前记录起点（纯文档位置指针）
                int startPos = writer.Position;

                // The inserter advances this same writer, so writer.Position after Run marks the
                // end of everything inserted.
                var inserter = new Inserter(writer);
                var doc = Markdown.Parse(markdown, Pipeline);
                inserter.Run(doc);

                // 插入后记录终点
                int endPos = writer.Position;

                // Example: a selection ending at character 120 followed by 35 written characters
                // gives SelectionStart 120 and SelectionEnd 155.
                SelectionStart = startPos;
                SelectionEnd = endPos;
                try
                {
#pragma warning disable VSTO0002
                    System.Diagnostics.Debug.WriteLine($"[MarkdownInserter] 选区已记录：起点={startPos}, 终点={endPos}");
#pragma warning restore VSTO0002
                }
                catch
                {
                    // 忽略详细日志输出错误
                }
            }
            catch (Exception ex)
            {
                try
                {
#pragma warning disable VSTO0002
                    System.Diagnostics.Debug.WriteLine($"[MarkdownInserter] 插入出错：{ex.Message}");
#pragma warning restore VSTO0002
                }
                catch
                {
                    // 忽略详细日志输出错误
                }
                // 不再兜底抛 ThrowException，异常已记录到日志
                // 若需在 UI 中反馈，可由调用方捕获后处理
            }

            // This assignment sits outside the try, so the text is stored even when rendering
            // failed part way.
            MarkdownResult = markdown;
        }

        /// <summary>
        /// Writes into the document body through one range, _r, which is kept collapsed and acts as
        /// an insertion cursor.
        /// </summary>
        private sealed class DocWriter : IWriter
        {
            private readonly Word.Application _app;
            private readonly Word.Document _doc;
            /// <summary>
            /// The cursor. MoveTo replaces it, and every append collapses it to its end.
            /// </summary>
            private Word.Range _r;

            public DocWriter(Word.Application app)
            {
                _app = app;
                // Collapsing to the end puts the cursor just after the selected text, or at the
                // caret when nothing is selected.
                _r = app.Selection.Range;
                _r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                _doc = _r.Document;
            }

            public void MoveTo(int pos)
            {
                _r = Range(pos, pos);
            }

            public Word.Application Application => _app;
            /// <summary>
            /// Inserter reads this before and after a write to find the span it has to format.
            /// </summary>
            public int Position => _r.Start;

            /// <summary>
            /// Builds a new range from character offsets, independent of the cursor; used to format
            /// spans that are already written.
            /// </summary>
            public Word.Range Range(int s, int e)
            {
                object start = s;
                object end = e;
                return _doc.Range(ref start, ref end);
            }

            /// <summary>
            /// Returns the offset where the text began and leaves the cursor after it. Example: at
            /// 10, appending "abc" returns 10 and Position becomes 13. Null or empty text writes
            /// nothing and returns the current position.
            /// </summary>
            public int AppendRaw(string text)
            {
                if (string.IsNullOrEmpty(text)) return _r.Start;
                int start = _r.Start;
                // InsertAfter extends _r over the new text; the collapse after it moves the cursor
                // past that text.
                _r.InsertAfter(text);
                _r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                return start;
            }

            /// <summary>
            /// Only http or https URLs are loaded as inline pictures. Other URLs, and any picture
            /// insertion that throws, are written as the Markdown text [alt](url) instead.
            /// </summary>
            public void AppendImage(string url, string alt)
            {
                try
                {
                    if (SyraBex.Shared.WebViewHostBase.IsHttpOrHttpsUrl(url))
                        _r.InlineShapes.AddPicture(url, Type.Missing, Type.Missing, Type.Missing);
                    else
                        _r.InsertAfter("[" + alt + "](" + url + ")");
                }
                catch
                {
                    _r.InsertAfter("[" + alt + "](" + url + ")");
                }
                // Collapsing to the range end places the next write after what was just inserted.
                _r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }
        }

        // ------------------------------------------------------------
        // 写入目标抽象：文档写入器与单元格写入器共用
        // ------------------------------------------------------------
        private interface IWriter
        {
            /// <summary>
            /// Inserter writes only through this interface, so the same rendering can target the
            /// document body or a single table cell.
            /// </summary>
            Word.Application Application { get; }
            int Position { get; }
            Word.Range Range(int start, int end);
            int AppendRaw(string text);
            void AppendImage(string url, string alt);
            void MoveTo(int pos);
        }

        /// <summary>
        /// Same cursor behaviour as DocWriter, but the cursor starts at the beginning of a given
        /// host range, such as a table cell, instead of at the selection.
        /// </summary>
        private sealed class CellWriter : IWriter
        {
            private readonly Word.Application _app;
            private readonly Word.Document _doc;
            private Word.Range _r;

            public CellWriter(Word.Application app, Word.Range host)
            {
                _app = app;
                // Duplicate gives a separate range, so collapsing the cursor leaves the host range
                // unchanged.
                _r = host.Duplicate;
                _r.Collapse(Word.WdCollapseDirection.wdCollapseStart);
                _r.Text = "";
                _doc = _r.Document;
            }

            public void MoveTo(int pos)
            {
                _r = Range(pos, pos);
            }

            public Word.Application Application => _app;
            public int Position => _r.Start;

            public Word.Range Range(int s, int e)
            {
                object start = s;
                object end = e;
                return _doc.Range(ref start, ref end);
            }

            public int AppendRaw(string text)
            {
                if (string.IsNullOrEmpty(text)) return _r.Start;
                int start = _r.Start;
                _r.InsertAfter(text);
                _r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                return start;
            }

            /// <summary>
            /// Same image rule as DocWriter.AppendImage: http or https pictures, otherwise the
            /// [alt](url) text.
            /// </summary>
            public void AppendImage(string url, string alt)
            {
                try
                {
                    if (SyraBex.Shared.WebViewHostBase.IsHttpOrHttpsUrl(url))
                        _r.InlineShapes.AddPicture(url, Type.Missing, Type.Missing, Type.Missing);
                    else
                        _r.InsertAfter("[" + alt + "](" + url + ")");
                }
                catch
                {
                    _r.InsertAfter("[" + alt + "](" + url + ")");
                }
                _r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }
        }

        /// <summary>
        /// Turns a parsed Markdig document into Word text plus formatting, moving one writer's
        /// cursor forward as it goes.
        /// </summary>
        private sealed class Inserter
        {
            private readonly IWriter _w;

            public Inserter(IWriter w) { _w = w; }

            /// <summary>
            /// Each top-level block is rendered in its own try, so a block that fails is skipped
            /// and later blocks are still written.
            /// </summary>
            public void Run(MarkdownDocument doc)
            {
                foreach (Block b in doc)
                {
                    if (b == null) continue;
                    try { RenderBlock(b); }
                    catch (Exception ex) { /* 跳过单个 block 错误 */ }
                }

                // 关闭列表格式，避免污染后续文本
                try
                {
                    // List numbering is removed at the cursor after all blocks, so text typed
                    // afterwards does not continue the last bulleted or numbered list.
                    var r = _w.Range(_w.Position, _w.Position);
                    object missing = Type.Missing;
                    r.ListFormat.RemoveNumbers(ref missing);
                }
                catch { }
            }

            /// <summary>
            /// Dispatches on block type. Quotes and list items also call it for their nested
            /// blocks. Block types not listed here, such as HTML blocks, produce no output.
            /// </summary>
            private void RenderBlock(Block block)
            {
                switch (block)
                {
                    case HeadingBlock h:
                        WriteHeading(h);
                        break;
                    case ParagraphBlock p:
                        WriteParagraph(p);
                        break;
                    case QuoteBlock q:
                        WriteQuote(q);
                        break;
                    case CodeBlock c:
                        WriteCodeBlock(c);
                        break;
                    case ListBlock l:
                        WriteList(l);
                        break;
                    case Table t:
                        WriteTable(t);
                        break;
                    case ThematicBreakBlock _:
                        WriteHorizontalRule();
                        break;
                    default:
                        // 未知 block 类型直接忽略
                        break;
                }
            }

            // ---- 标题 ----
            private void WriteHeading(HeadingBlock h)
            {
                // Level is clamped to 1..MaxHeadingLevel. Example: with MaxHeadingLevel 3, a
                // level-5 heading is styled as Heading 3.
                int lv = h.Level;
                if (lv < 1) lv = 1;
                if (lv > MarkdownInserter.MaxHeadingLevel) lv = MarkdownInserter.MaxHeadingLevel;

                int start = _w.Position;
                WriteInlines(h.Inline);
                int end = _w.Position;

                if (end > start)
                {
                    var r = _w.Range(start, end);
                    try
                    {
                        // Word's built-in heading constants go down by one per level (Heading 2 is
                        // Heading 1 minus 1), so subtracting lv - 1 picks Heading lv. If setting
                        // the style fails, the text keeps its current style.
                        object style = (Word.WdBuiltinStyle)((int)Word.WdBuiltinStyle.wdStyleHeading1 - (lv - 1));
                        r.set_Style(ref style);
                    }
                    catch { }
                }

                // The paragraph mark comes after styling, so the heading paragraph ends here and
                // the next block starts a new paragraph.
                _w.AppendRaw("\r");
            }

            // ---- 段落 ----
            private void WriteParagraph(ParagraphBlock p)
            {
                int start = _w.Position;
                WriteInlines(p.Inline);
                int end = _w.Position;
                // A paragraph with no text gets no formatting but still gets its paragraph mark.
                if (end > start)
                {
                    var r = _w.Range(start, end);
                    ApplyParaFormat(r);
                }
                _w.AppendRaw("\r");
            }

            private void ApplyParaFormat(Word.Range r)
            {
                // 段落级简单占位
            }

            // ---- 引用块 ----
            private void WriteQuote(QuoteBlock q)
            {
                // Each child block is rendered normally. Then the span it produced gets a 0.75 cm
                // left indent and a thin single left border. A failure in one child skips only
                // that child.
                foreach (Block b in q)
                {
                    try
                    {
                        int start = _w.Position;
                        RenderBlock(b);
                        int end = _w.Position;
                        if (end > start)
                        {
                            var r = _w.Range(start, end);
                            r.ParagraphFormat.LeftIndent = CentimetersToPoints(0.75f);
                            r.ParagraphFormat.FirstLineIndent = 0;
                            r.Borders[Word.WdBorderType.wdBorderLeft].Visible = true;
                            r.Borders[Word.WdBorderType.wdBorderLeft].LineStyle = Word.WdLineStyle.wdLineStyleSingle;
                            r.Borders[Word.WdBorderType.wdBorderLeft].LineWidth = Word.WdLineWidth.wdLineWidth075pt;
                        }
                    }
                    catch { }
                }
            }

            // ---- 代码块 ----
            private void WriteCodeBlock(CodeBlock c)
            {
                // Only fenced blocks carry an info string, so indented code blocks never get a
                // language line.
                string lang = (c as FencedCodeBlock)?.Info?.Trim();
                if (!string.IsNullOrEmpty(lang))
                {
                    // The language label is written as a grey 9 pt "// lang" line above the code
                    // body.
                    int langPos = _w.AppendRaw("// " + lang);
                    var lr = _w.Range(langPos, _w.Position);
                    lr.Font.Color = ColorFromRgb(128, 128, 128);
                    lr.Font.Size = 9;
                    _w.AppendRaw("\r");
                }

                // Line endings are turned into \n and trailing newlines are removed, so the
                // closing paragraph mark below does not leave an empty line after the code.
                string text = c.Lines.ToString().Replace("\r\n", "\n").TrimEnd('\n');
                int bodyStart = _w.AppendRaw(text);
                int bodyEnd = _w.Position;
                // An empty code body gets no font or shading but still gets its closing paragraph
                // mark.
                if (bodyEnd > bodyStart)
                {
                    var r = _w.Range(bodyStart, bodyEnd);
                    r.Font.Name = "Consolas";
                    r.Shading.BackgroundPatternColor = ColorFromRgb(242, 242, 242);
                }
                _w.AppendRaw("\r");
            }

            // ---- 水平分割线 ----
            private void WriteHorizontalRule()
            {
                // A horizontal rule is written as a single space whose range gets a bottom border,
                // followed by a paragraph mark.
                int start = _w.Position;
                _w.AppendRaw(" ");
                int end = _w.Position;
                var r = _w.Range(start, end);
                r.Borders[Word.WdBorderType.wdBorderBottom].Visible = true;
                r.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleSingle;
                r.Borders[Word.WdBorderType.wdBorderBottom].LineWidth = Word.WdLineWidth.wdLineWidth075pt;
                _w.AppendRaw("\r");
            }

            // ---- 列表 ----
            private void WriteList(ListBlock list, bool isNested = false)
            {
                // isNested is true only for sub-lists, and it decides whether list formatting is
                // cleared at the end.
                bool isOrdered = list.IsOrdered;
                foreach (Block b in list)
                {
                    var item = b as ListItemBlock;
                    if (item == null) continue;
                    // A failure inside one item skips the rest of that item; the next item is
                    // still rendered.
                    try
                    {
                        foreach (Block ib in item)
                        {
                            // Each paragraph in an item is written and closed with a paragraph
                            // mark. Its text span then gets Word's default numbering or bullets.
                            if (ib is ParagraphBlock para)
                            {
                                int start = _w.Position;
                                WriteInlines(para.Inline);
                                int end = _w.Position;
                                _w.AppendRaw("\r");
                                if (end > start)
                                {
                                    var r = _w.Range(start, end);
                                    if (isOrdered)
                                    {
                                        object unused = Type.Missing;
                                        r.ListFormat.ApplyNumberDefault(ref unused);
                                    }
                                    else
                                    {
                                        object unused = Type.Missing;
                                        r.ListFormat.ApplyBulletDefault(ref unused);
                                    }
                                }
                            }
                            else if (ib is ListBlock subList)
                            {
                                // Sub-lists go through this same method with isNested, so only the
                                // outermost call clears list formatting afterwards.
                                WriteList(subList, isNested: true);
                            }
                            else
                            {
                                // Other item content, such as code, quotes or tables, is rendered
                                // as ordinary blocks without list formatting.
                                RenderBlock(ib);
                            }
                        }
                    }
                    catch { }
                }

                // Removing numbering at the cursor after the outermost list keeps the next block
                // from becoming another list entry.
                if (!isNested)
                {
                    try
                    {
                        var endR = _w.Range(_w.Position, _w.Position);
                        object unused = Type.Missing;
                        endR.ListFormat.RemoveNumbers(ref unused);
                    }
                    catch { }
                }
            }

            // ---- 表格 ----
            private void WriteTable(Table t)
            {
                try
                {
                    var rows = t.OfType<TableRow>().ToList();

                    // The column count comes from the first row's cells, else from the column
                    // definitions, else 1. Example: a header row of 3 cells gives 3 columns,
                    // whatever later rows hold.
                    int colCount = rows.Count > 0
                        ? rows[0].Count
                        : (t.ColumnDefinitions?.Count ?? 1);

                    var app = _w.Application;
                    var anchor = _w.Range(_w.Position, _w.Position);
                    // The table is added to the active document at the cursor, with at least one
                    // row and one column even when the Markdown table has no rows.
                    var wordTable = app.ActiveDocument.Tables.Add(anchor, Math.Max(1, rows.Count), Math.Max(1, colCount));

                    for (int rowIdx = 0; rowIdx < rows.Count; rowIdx++)
                    {
                        var row = rows[rowIdx];
                        int colIdx = 0;
                        foreach (TableCell cell in row.OfType<TableCell>())
                        {
                            // Word cells are 1-based. A row with more cells than the first row
                            // asks for a column that was not created; the exception is caught
                            // below and filling stops there.
                            var wordCell = wordTable.Cell(rowIdx + 1, colIdx + 1);
                            FillCell(wordCell, CellToText(cell));

                            // The first Markdown row is treated as the header and made bold on a
                            // light grey-blue fill.
                            if (rowIdx == 0)
                            {
                                wordCell.Range.Bold = 1;
                                wordCell.Range.Shading.BackgroundPatternColor = ColorFromRgb(232, 234, 240);
                            }

                            // Alignment is set only where the column has a definition with an
                            // explicit alignment; other cells keep Word's default.
                            if (t.ColumnDefinitions != null && colIdx < t.ColumnDefinitions.Count)
                            {
                                if (t.ColumnDefinitions[colIdx].Alignment.HasValue)
                                    wordCell.Range.ParagraphFormat.Alignment = MapAlign(t.ColumnDefinitions[colIdx].Alignment.Value);
                            }
                            colIdx++;
                        }
                    }

                    // The cursor moves to the end of the table range, so later blocks are written
                    // after the table and not inside its last cell.
                    _w.MoveTo(wordTable.Range.End);
                    _w.AppendRaw("\r");
                }
                catch (Exception ex) { /* 忽略 */ }
            }

            /// <summary>
            /// Flattens a cell to plain text. Paragraph blocks are joined with \n and other block
            /// types are dropped, so inline formatting is not carried into tables.
            /// </summary>
            private string CellToText(Markdig.Extensions.Tables.TableCell cell)
            {
                var sb = new StringBuilder();
                foreach (Block b in cell)
                {
                    if (b is ParagraphBlock para)
                    {
                        if (sb.Length > 0) sb.Append("\n");
                        sb.Append(InlineToPlainText(para.Inline));
                    }
                }
                return sb.ToString();
            }

            /// <summary>
            /// Clears the cell, then writes the text through a CellWriter placed at the start of
            /// the cell.
            /// </summary>
            private void FillCell(Word.Cell cell, string text)
            {
                cell.Range.Text = "";
                var sub = new CellWriter(_w.Application, cell.Range);
                sub.AppendRaw(text ?? "");
            }

            /// <summary>
            /// Center and Right map directly; Left and any other value give left alignment.
            /// </summary>
            private static Word.WdParagraphAlignment MapAlign(TableColumnAlign align)
            {
                switch (align)
                {
                    case TableColumnAlign.Center: return Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    case TableColumnAlign.Right:  return Word.WdParagraphAlignment.wdAlignParagraphRight;
                    default:                      return Word.WdParagraphAlignment.wdAlignParagraphLeft;
                }
            }

            // ---- 行内元素 ----
            private void WriteInlines(ContainerInline inline)
            {
                WriteInlinesInto(_w, inline);
            }

            /// <summary>
            /// The writer is passed in rather than read from _w. A null container writes nothing.
            /// </summary>
            private void WriteInlinesInto(IWriter w, ContainerInline inline)
            {
                if (inline == null) return;

                foreach (Inline node in inline)
                {
                    WriteInlineNode(w, node);
                }
            }

            private void WriteInlineNode(IWriter w, Inline node)
            {
                if (node == null) return;

                switch (node)
                {
                    case LiteralInline literal:
                        // The literal's text is cut out of its source string using the slice's
                        // start and length.
                        w.AppendRaw(literal.Content.Text.Substring(literal.Content.Start, literal.Content.Length));
                        break;

                    case EmphasisInline em:
                    {
                        // Children are written first, then the whole span is styled. A delimiter
                        // count of 2 (as in **x**) gives bold, 3 gives bold and italic, and any
                        // other count gives italic. Nested emphasis styles its inner span before
                        // the outer span adds its own style.
                        int start = w.Position;
                        foreach (var child in em)
                            WriteInlineNode(w, child);
                        int end = w.Position;
                        if (end > start)
                        {
                            var r = w.Range(start, end);
                            switch (em.DelimiterCount)
                            {
                                case 2: r.Bold = 1; break;
                                case 3: r.Bold = 1; r.Italic = 1; break;
                                default: r.Italic = 1; break;
                            }
                        }
                        break;
                    }

                    case CodeInline ci:
                    {
                        // Inline code is set in Consolas in dark red over exactly the span that
                        // was appended.
                        int start = w.AppendRaw(ci.Content);
                        var r = w.Range(start, w.Position);
                        r.Font.Name = "Consolas";
                        r.Font.Color = ColorFromRgb(192, 37, 37);
                        break;
                    }

                    case LinkInline link:
                        if (link.IsImage)
                        {
                            // The image title, or if there is none the flattened alt text, becomes
                            // the fallback label.
                            var imgUrl = link.Url;
                            var imgTitle = link.Title ?? InlineToPlainText(link);
                            w.AppendImage(imgUrl, imgTitle);
                            break;
                        }

                        int linkStart = w.Position;
                        foreach (var child in link)
                            WriteInlineNode(w, child);
                        // A link with no visible text writes its URL instead. linkStart is then
                        // Position minus the URL length; e.g. a 20-character URL ending at 40
                        // gives 20.
                        if (w.Position <= linkStart)
                        {
                            w.AppendRaw(link.Url);
                            linkStart = w.Position - link.Url.Length;
                        }
                        {
                            // The span is only coloured blue and underlined; no Word hyperlink
                            // object is added.
                            var r = w.Range(linkStart, w.Position);
                            r.Font.Color = ColorFromRgb(5, 99, 193);
                            r.Font.Underline = Word.WdUnderline.wdUnderlineSingle;
                        }
                        break;

                    case DelimiterInline di:
                        // Delimiters left unmatched in the tree are written back as their text.
                        w.AppendRaw(di.ToString());
                        break;

                    case LineBreakInline _:
                        // A line break becomes a paragraph mark, so it starts a new Word paragraph
                        // rather than a line break inside one.
                        w.AppendRaw("\r");
                        break;

                    case AutolinkInline auto:
                    {
                        int start = w.AppendRaw(auto.Url);
                        var r = w.Range(start, w.Position);
                        r.Font.Color = ColorFromRgb(5, 99, 193);
                        r.Font.Underline = Word.WdUnderline.wdUnderlineSingle;
                        break;
                    }

                    // Raw inline HTML is dropped.
                    case HtmlInline _:
                        break;

                    case TaskList task:
                        // Task-list markers become a checked or an empty ballot box followed by a
                        // space.
                        w.AppendRaw(task.Checked ? "☑ " : "☐ ");
                        break;

                    default:
                        // Any other inline is written as its flattened text.
                        w.AppendRaw(InlineToText(node));
                        break;
                }
            }

            /// <summary>
            /// Recursive plain-text flattening: literals give their slice, delimiters their text,
            /// containers the joined text of their children, and anything else its ToString().
            /// </summary>
            private static string InlineToText(Inline node)
            {
                if (node == null) return "";
                switch (node)
                {
                    case LiteralInline literal:
                        return literal.Content.Text.Substring(literal.Content.Start, literal.Content.Length);
                    case DelimiterInline delim:
                        return delim.ToString();
                    case ContainerInline container:
                    {
                        var sb = new StringBuilder();
                        foreach (var child in container)
                            sb.Append(InlineToText(child));
                        return sb.ToString();
                    }
                    default:
                        return node.ToString();
                }
            }

            /// <summary>
            /// Applies the same flattening to a container's children; null gives an empty string.
            /// </summary>
            private string InlineToPlainText(ContainerInline inline)
            {
                if (inline == null) return "";
                var sb = new StringBuilder();
                foreach (var child in inline)
                    sb.Append(InlineToText(child));
                return sb.ToString();
            }

            /// <summary>
            /// Word colours hold red in the low byte, then green, then blue. Example: (5, 99, 193)
            /// gives 5 + 99*256 + 193*65536 = 12673797.
            /// </summary>
            private static Word.WdColor ColorFromRgb(int r, int g, int b)
            {
                return (Word.WdColor)((r & 0xFF) | ((g & 0xFF) << 8) | ((b & 0xFF) << 16));
            }

            /// <summary>
            /// 72 points per inch divided by 2.54 cm per inch; 0.75 cm gives about 21.26 points.
            /// </summary>
            private static float CentimetersToPoints(float cm)
            {
                return (float)(cm * 72.0 / 2.54);
            }
        }
    }
}
