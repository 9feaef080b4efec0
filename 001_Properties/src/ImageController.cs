/*
 * Turns a base64 image sent from a page into an inline picture in Word and can tag it with
 * metadata. AddPicture writes the bytes to a temporary file and clears the add-in's
 * pending-replace fields. It then inserts the picture over the range of the shape waiting to be
 * replaced, or after the selection when there is none. Insert then builds a PoImageMeta, stores
 * any definition as a new CustomXML part whose blob id goes into the metadata, and writes the tag
 * into the picture's alternative text.
 */
using System;
using System.IO;
using SyraBex;
using SyraBex.Shared;
using Word = Microsoft.Office.Interop.Word;

namespace ImageShell
{
    /// <summary>
    /// 把页面交来的图片写进 Word：双击打开原图后保存回来的图替换原图（ThisAddIn.PendingReplaceShape），否则插在选区之后。
    /// 带元数据时把 PoImageMeta 写进图片的替代文字，图表定义写进文档的 CustomXML 部件（元数据只记 BlobId）。
    /// </summary>
    public static class ImageController
    {
        public static void Insert(string base64, string fileName, string url, string source, string tag, string format,
                                  string definition, bool writeMeta, bool localSource, string localFile, string localKind)
        {
            var addin = Globals.ThisAddIn;
            // This is read before AddPicture clears PendingReplaceId, so a replaced picture can
            // keep its id when the url yields no file id.
            string oldId = addin.PendingReplaceId;
            var shape = AddPicture(base64, format);
            if (!writeMeta) return;

            // 类型：编辑器地址认得出的用编辑器类型（mind / flow / outline / markdown），图标库为 icon，其余为 image
            string fileId = WebViewHostBase.FileIdOfEditorUrl(url);
            string type = WebViewHostBase.EditorTypeOfUrl(url) ?? (source == "icon" ? "icon" : "image");
            // The id is chosen in this order: the file id from the editor url, then the replaced
            // picture's id, then a new 32-hex-digit Guid.
            var meta = new PoImageMeta(type, url, !string.IsNullOrEmpty(fileId) ? fileId : (oldId ?? Guid.NewGuid().ToString("N")),
                                       null, WebViewHostBase.CurrentUserId);
            if (localSource) meta.SetLocalOrigin(localFile, localKind);
            meta.SetOpenMode(addin.CurrentOpenMode);
            if (!string.IsNullOrEmpty(definition))
            {
                // Each insert that carries a definition gets a fresh blob id and adds its own
                // part.
                meta.BlobId = Guid.NewGuid().ToString("N");
                shape.Range.Document.CustomXMLParts.Add(SyraBex.CustomXmlDefReader.PartXml(meta.BlobId, definition));
            }
            shape.AlternativeText = meta.ToTagString();
        }

        /// <summary>只插图片，不写元数据</summary>
        public static void InsertPlain(string base64, string format)
        {
            AddPicture(base64, format);
        }

        // 图片落盘后插入：有待替换的图时占它的位置（非折叠区间被新图替换），否则插在选区末尾
        static Word.InlineShape AddPicture(string base64, string format)
        {
            var addin = Globals.ThisAddIn;
            string data = base64 ?? "";
            int comma = data.IndexOf(',');
            // A data URL such as data:image/png;base64,AAAA keeps only AAAA, while plain base64
            // passes through unchanged.
            if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) data = data.Substring(comma + 1);
            string dir = Path.Combine(Path.GetTempPath(), "SyraBex");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "insert_" + Guid.NewGuid().ToString("N") + "." + (string.IsNullOrEmpty(format) ? "png" : format));
            // Invalid base64 throws here, before the pending-replace fields are touched.
            File.WriteAllBytes(file, Convert.FromBase64String(data));

            Word.Range at = null;
            var target = addin.PendingReplaceShape;
            // The pending target is cleared before inserting, so it applies to this one insert
            // even if the insert fails.
            addin.PendingReplaceShape = null;
            addin.PendingReplaceId = null;
            try { at = target?.Range; } catch { }   // 原图已被删掉时改插到选区
            if (at == null)
            {
                at = addin.Application.Selection.Range;
                // Collapsing to the end places the picture after the selected text instead of over
                // it.
                at.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }
            // A non-collapsed range is replaced by the picture. The temp file is deleted either
            // way because the picture is embedded (LinkToFile false, SaveWithDocument true).
            try { return at.InlineShapes.AddPicture(file, false, true, at); }
            finally { try { File.Delete(file); } catch { } }
        }
    }
}
