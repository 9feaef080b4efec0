/*
 * Checks the import parsers and related helpers with small inline inputs and no UI. Parser output
 * is a JSON string, read back with JavaScriptSerializer into dictionaries and ArrayLists. The
 * Titles helper flattens a node tree depth-first, so both the order and the content of nodes are
 * asserted. Other tests build zip packages in memory or in the temp folder to feed the package
 * readers, and the last one checks how backup files are named and pruned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using SyraBex.Shared;
using Xunit;

namespace SyraBex.Tests
{
    /// 导入解析：各格式、WPS 兼容数据、Visio 内嵌抽取与备份目录
    public class ImportParsingTests
    {
        /// <summary>
        /// Used only to deserialize parser output.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();

        private static Dictionary<string, object> Parse(string json) => Ser.Deserialize<Dictionary<string, object>>(json);

        /// <summary>
        /// Pre-order walk: a node's title comes first, then each child's subtree. For the text
        /// outline below this yields Plan, Goals, Ship, Risks. Every node must have "title" and
        /// "children" keys.
        /// </summary>
        private static List<string> Titles(object node)
        {
            var n = (Dictionary<string, object>)node;
            var list = new List<string> { (string)n["title"] };
            foreach (var c in (System.Collections.IEnumerable)n["children"]) list.AddRange(Titles(c));
            return list;
        }

        [Fact]
        public void TextOutline_IndentsBecomeChildren()
        {
            // Two spaces per indent level put Goals and Risks under Plan and Ship under Goals.
            var root = Parse(ImportParser.ParseTxt("Plan\n  Goals\n    Ship\n  Risks\n"));
            Assert.Equal(new[] { "Plan", "Goals", "Ship", "Risks" }, Titles(root));
            var goals = (Dictionary<string, object>)((System.Collections.ArrayList)root["children"])[0];
            // A first-level child's parent is the root's id, "root".
            Assert.Equal("root", goals["parent"]);
            Assert.Equal(2, ((System.Collections.ArrayList)root["children"]).Count);
            // Whitespace-only input gives null rather than an empty tree.
            Assert.Null(ImportParser.ParseTxt("  \n"));
        }

        [Fact]
        public void FreeMind_NodesIconsAndLinks()
        {
            var root = Parse(ImportParser.ParseFreeMind(
                "<map><node TEXT=\"Trip\"><node TEXT=\"Tickets\" LINK=\"http://a\"><icon BUILTIN=\"full-2\"/></node><node TEXT=\"Hotel\"/></node></map>"));
            Assert.Equal(new[] { "Trip", "Tickets", "Hotel" }, Titles(root));
            var tickets = (Dictionary<string, object>)((System.Collections.ArrayList)root["children"])[0];
            Assert.Equal("http://a", ((Dictionary<string, object>)tickets["link"])["value"]);
            Assert.Equal(1, ((Dictionary<string, object>)((System.Collections.ArrayList)tickets["icons"])[0])["index"]);
        }

        [Fact]
        public void KityMinder_PriorityAndProgress()
        {
            var root = Parse(ImportParser.ParseKityMinder(
                "{\"root\":{\"data\":{\"text\":\"Home\"},\"children\":[{\"data\":{\"text\":\"Kitchen\",\"priority\":2,\"progress\":4},\"children\":[]}]}}"));
            Assert.Equal(new[] { "Home", "Kitchen" }, Titles(root));
            // Priority 2 and progress 4 produce two icons in that order, with expected indexes 1
            // and 20.
            var icons = (System.Collections.ArrayList)((Dictionary<string, object>)((System.Collections.ArrayList)root["children"])[0])["icons"];
            Assert.Equal(1, ((Dictionary<string, object>)icons[0])["index"]);
            Assert.Equal(20, ((Dictionary<string, object>)icons[1])["index"]);
        }

        [Fact]
        public void MindManager_TopicsTasksAndNotes()
        {
            // 同真文件：元素都在 ap: 命名空间里
            const string xml = "<ap:Map xmlns:ap=\"http://schemas.mindjet.com/MindManager/Application/2003\"><ap:OneTopic><ap:Topic><ap:Text PlainText=\"Launch\"/><ap:SubTopics>"
                + "<ap:Topic><ap:Text PlainText=\"Design\"/><ap:Task><ap:TaskPriority>urn:mindjet:Prio1</ap:TaskPriority><ap:TaskPercentage>50</ap:TaskPercentage></ap:Task>"
                + "<ap:NotesGroup><ap:NotesXhtmlData><ap:PreviewPlainText>draft</ap:PreviewPlainText></ap:NotesXhtmlData></ap:NotesGroup></ap:Topic>"
                + "<ap:Topic><ap:Text>Build</ap:Text></ap:Topic></ap:SubTopics></ap:Topic></ap:OneTopic></ap:Map>";
            // leaveOpen true keeps ms usable after the archive is disposed. Disposing the archive
            // writes the zip's central directory, so ToArray returns a complete package.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("Document.xml").Open()))
                w.Write(xml);
            var root = Parse(ImportParser.ParseMindManager(ms.ToArray()));
            Assert.Equal(new[] { "Launch", "Design", "Build" }, Titles(root));
            var design = (Dictionary<string, object>)((System.Collections.ArrayList)root["children"])[0];
            Assert.Equal("draft", design["note"]);
            // The task yields two icons, one for priority and one for percentage; the first has
            // index 0.
            Assert.Equal(2, ((System.Collections.ArrayList)design["icons"]).Count);
            Assert.Equal(0, ((Dictionary<string, object>)((System.Collections.ArrayList)design["icons"])[0])["index"]);
        }

        [Fact]
        public void Pos_ElementsAndCategory()
        {
            var json = ImportParser.ParsePos("{\"diagram\":{\"elements\":{\"id\":\"root\",\"title\":\"T\"}},\"meta\":{\"diagramInfo\":{\"category\":\"mind\"}}}", out var category);
            // The category "mind" comes back as "mind_free", while "outline" passes through
            // unchanged below.
            Assert.Equal("mind_free", category);
            Assert.Equal("T", Parse(json)["title"]);
            ImportParser.ParsePos("{\"diagram\":{\"elements\":{\"id\":\"root\"}},\"meta\":{\"diagramInfo\":{\"category\":\"outline\"}}}", out category);
            Assert.Equal("outline", category);
            // Input with no diagram yields null.
            Assert.Null(ImportParser.ParsePos("{\"meta\":{}}", out _));
        }

        [Fact]
        public void WpsCompat_DecodesExtObj()
        {
            string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            // There are two layers: the outer payload is base64 JSON, and its Definition is base64
            // of URL-escaped JSON. The reader must undo both to return {"a":1}.
            var payload = B64("{\"Category\":\"mind\",\"FileId\":\"f1\",\"Definition\":\"" + B64(Uri.EscapeDataString("{\"a\":1}")) + "\"}");
            var xml = "<s:customData xmlns:s=\"http://www.wps.cn/officeDocument/2013/wpsCustomData\"><s:extobj name=\"obj1\"><s:extobjdata data=\"" + payload + "\"/></s:extobj></s:customData>";
            // Parts that do not match are skipped, so only one result is expected.
            var all = WpsCompatReader.ReadAll(new[] { "<other/>", xml });
            var one = Assert.Single(all);
            Assert.Equal("obj1", one.Name);
            Assert.Equal("f1", one.FileId);
            Assert.Equal("{\"a\":1}", one.Definition);
            // Invalid base64 yields null instead of throwing.
            Assert.Null(WpsCompatReader.DecodeExtObjData("not base64"));
        }

        [Fact]
        public void VisioEmbed_ExtractsFromDocxIntoBackup()
        {
            var docx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
            // A minimal package: the document part holds an OLE object with a drawing ProgID, the
            // relationships part maps rId9 to the embedded file, and the embedded file itself is
            // present.
            using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                    w.Write("<w:document xmlns:w=\"w\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><o:OLEObject ProgID=\"Visio.Drawing.15\" r:id=\"rId9\"/></w:document>");
                using (var w = new StreamWriter(zip.CreateEntry("word/_rels/document.xml.rels").Open()))
                    w.Write("<Relationships><Relationship Id=\"rId9\" Target=\"embeddings/Drawing1.vsdx\"/></Relationships>");
                using (var w = new StreamWriter(zip.CreateEntry("word/embeddings/Drawing1.vsdx").Open()))
                    w.Write("VSDX");
            }
            // The extracted file keeps the embedded bytes, and its name starts with the given base
            // name followed by "-流程图-".
            var path = VisioEmbedExtractor.ExtractEmbeddedVisioToTemp(docx, "Report");
            Assert.NotNull(path);
            Assert.Equal("VSDX", File.ReadAllText(path));
            Assert.StartsWith("Report-流程图-", Path.GetFileName(path));
            // A missing source file returns null; the base-name argument is optional.
            Assert.Null(VisioEmbedExtractor.ExtractEmbeddedVisioToTemp(docx + ".missing"));
        }

        [Fact]
        public void BackupStore_NamesAndPrunesOld()
        {
            // A random kind keeps the backups checked here apart from any others.
            var kind = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The "/" in the name becomes "_", as the assertion below checks.
            var a = BackupStore.NewBackupFile(kind, "pos", "a/b");
            File.WriteAllText(a, "1");
            var b = BackupStore.NewBackupFile(kind, "pos", "a/b");
            // Two calls with the same inputs return different paths.
            Assert.NotEqual(a, b);
            Assert.StartsWith("a_b-", Path.GetFileName(a));
            // Back-dating a by 100 days makes it old enough to be pruned by the next NewBackupFile
            // call, while the freshly written b is kept.
            File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddDays(-100));
            File.WriteAllText(b, "2");
            // Called with a dotted extension and no name, only for its pruning effect.
            BackupStore.NewBackupFile(kind, ".pos");
            Assert.False(File.Exists(a));
            Assert.True(File.Exists(b));
        }
    }
}
