/*
 * Copies the first embedded Visio drawing out of a Word, PowerPoint or Excel package into a new
 * .vsdx file, and returns that file's path or null. Each public extractor opens the package
 * read-only as a zip and finds the first OLE object whose ProgID starts with Visio.Drawing. It
 * follows that object's relationship id through the matching .rels part, and falls back to the
 * first .vsdx under the format's embeddings folder when that chain yields nothing usable. The
 * output path comes from NewVsdxBackupPath, and every step is appended to a shared temp-folder
 * debug log.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace SyraBex.Shared
{
    /// <summary>
    /// 从 docx / pptx / xlsx（OOXML）中抽取内嵌的第一个 Visio（OLE Object Visio.Drawing），保存为 .vsdx 备份文件。
    /// 只依赖 System.IO.Compression + System.Xml.Linq。
    /// </summary>
    public static class VisioEmbedExtractor
    {
        /// <summary>
        /// Builds the output path through BackupStore under the "visio" category with a .vsdx
        /// extension. When the host document's base name is given, it is passed on with a fixed
        /// suffix appended; otherwise the two-argument overload is used. A whitespace-only name
        /// counts as missing.
        /// </summary>
        private static string NewVsdxBackupPath(string hostDocBase)
        {
            if (!string.IsNullOrWhiteSpace(hostDocBase))
                return BackupStore.NewBackupFile("visio", ".vsdx", hostDocBase + "-流程图");
            return BackupStore.NewBackupFile("visio", ".vsdx");
        }
        /// <summary>
        /// Word variant: only word/document.xml and its own rels part are read, so an OLE object
        /// that lives in other parts is reached only through the embeddings fallback. Returns null
        /// when the path is missing, nothing is found, or any step throws.
        /// </summary>
        public static string ExtractEmbeddedVisioToTemp(string docxPath, string hostDocBase = null)
        {
            // One fixed log file in the temp folder is shared by all three extractors; each line
            // gets a millisecond timestamp and an [Extractor] tag.
            string logFile = Path.Combine(Path.GetTempPath(), "visio_import_debug.log");
            Action<string> dlog = msg =>
            {
                // Write failures are swallowed so that logging can never abort an extraction.
                try
                {
                    File.AppendAllText(logFile, string.Format("[{0:HH:mm:ss.fff}] [Extractor] {1}\n", DateTime.Now, msg));
                }
                catch { }
            };

            dlog("ExtractEmbeddedVisioToTemp START docxPath=" + docxPath);

            if (string.IsNullOrEmpty(docxPath) || !File.Exists(docxPath))
            {
                dlog("docx 不存在或为空: " + docxPath);
                return null;
            }

            try
            {
                // Opening read-only while allowing ReadWrite and Delete sharing lets the package
                // be read even when another process holds it open for writing. Disposing the
                // archive also closes the stream, since leaveOpen is false.
                using (FileStream fs = new FileStream(docxPath, FileMode.Open, FileAccess.Read,
                                                     FileShare.ReadWrite | FileShare.Delete))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read, false))
                {
                    // 1. 定位包含 Visio OLE 对象的 rId
                    string visioRId = null;
                    // A missing document.xml leaves visioRId null and sends control straight to
                    // the embeddings scan.
                    var docEntry = zip.GetEntry("word/document.xml");
                    if (docEntry != null)
                    {
                        using (StreamReader reader = new StreamReader(docEntry.Open(), System.Text.Encoding.UTF8))
                        {
                            // The whole part is read into memory. A parse error here is not caught
                            // locally, so it ends the method through the outer catch with null
                            // rather than reaching the fallback scan.
                            XDocument doc = XDocument.Parse(reader.ReadToEnd());
                            XNamespace oNs = "urn:schemas-microsoft-com:office:office";
                            XNamespace rNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                            // Only the first matching OLEObject in document order is used. The
                            // case-insensitive prefix test accepts versioned ProgIDs such as
                            // Visio.Drawing.15, and an element without ProgID is compared as an
                            // empty string and skipped.
                            var olePart = doc.Descendants(oNs + "OLEObject")
                                             .FirstOrDefault(e => (e.Attribute("ProgID")?.Value ?? "")
                                                 .StartsWith("Visio.Drawing", StringComparison.OrdinalIgnoreCase));
                            if (olePart != null)
                            {
                                // The id is read from the relationships namespace (r:id); a plain
                                // unqualified id attribute would not match.
                                visioRId = olePart.Attribute(rNs + "id")?.Value;
                            }
                        }
                    }
                    dlog("Step1: 找到 Visio OLEObject rId=" + (visioRId ?? "null"));

                    // 2. 在 _rels/document.xml.rels 中查找对应的 vsdx 部件路径
                    string targetPath = null;
                    if (!string.IsNullOrEmpty(visioRId))
                    {
                        var relsEntry = zip.GetEntry("word/_rels/document.xml.rels");
                        if (relsEntry != null)
                        {
                            using (StreamReader reader = new StreamReader(relsEntry.Open(), System.Text.Encoding.UTF8))
                            {
                                XDocument relsDoc = XDocument.Parse(reader.ReadToEnd());
                                // Searches every element for an Id equal to the rId, which in a
                                // rels part is the Relationship element; the first hit wins and a
                                // missing Id never matches.
                                var rel = relsDoc.Descendants().FirstOrDefault(e =>
                                              (string)e.Attribute("Id") == visioRId);
                                if (rel != null)
                                    targetPath = rel.Attribute("Target")?.Value;
                            }
                        }
                    }
                    dlog("Step2: rels Target=" + (targetPath ?? "null"));

                    // 3. 优先按 rels 解析；失败则扫描 word/embeddings/ 下的 .vsdx 部件
                    ZipArchiveEntry target = null;
                    if (!string.IsNullOrEmpty(targetPath))
                    {
                        // The target is taken relative to word by prefixing it after stripping
                        // leading slashes. For example, Target
                        // "embeddings/Microsoft_Visio_Drawing1.vsdx" gives
                        // "word/embeddings/Microsoft_Visio_Drawing1.vsdx". ResolveZipEntryPath is
                        // not applied in this variant.
                        string entryPath = "word/" + targetPath.TrimStart('/');
                        target = zip.GetEntry(entryPath);
                        dlog(string.Format("Step3a: entry={0} found={1}", entryPath, target != null));
                        // 过滤：确保找到的是 .vsdx 部件
                        if (target != null && !target.Name.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase))
                        {
                            // An embedded part with another extension is discarded here, so that
                            // only a .vsdx part is ever copied out.
                            dlog("Step3a: entry 非 .vsdx（" + target.Name + "），改兜底扫描");
                            target = null;
                        }
                    }
                    if (target == null)
                    {
                        // The fallback picks the first .vsdx in archive entry order. When several
                        // drawings are embedded, this may belong to a different OLE object than
                        // the one found in step one.
                        target = zip.Entries.Where(e =>
                                     e.FullName.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase)
                                     && e.Name.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase))
                                 .FirstOrDefault();
                        dlog(string.Format("Step3b: 兜底扫描 .vsdx found={0}", target != null)
                             + (target != null ? " name=" + target.FullName : ""));
                    }

                    if (target == null)
                    {
                        dlog("Step3: 未找到 vsdx 部件");
                        return null;
                    }

                    // Each call asks for a fresh backup path; the caller owns the resulting file
                    // and can remove it with TryDelete.
                    string tempPath = NewVsdxBackupPath(hostDocBase);
                    // Overwrite is enabled so that an existing file at the generated path does not
                    // make the copy throw.
                    target.ExtractToFile(tempPath, true);
                    // Reading the length back after the copy records in the log how many bytes
                    // were written.
                    dlog(string.Format("Step4: OK tempPath={0} len={1}", tempPath,
                         new System.IO.FileInfo(tempPath).Length));
                    return tempPath;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes to the log, while the
                // caller only sees null.
                dlog(string.Format("EXCEPTION: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// PowerPoint variant: slides are scanned one at a time, and the first slide holding a
        /// Visio p:oleObj decides which slide rels part is consulted. Returns null on missing
        /// input, on no match, or on failures outside the per-part guards.
        /// </summary>
        public static string ExtractEmbeddedVisioFromPptxToTemp(string pptxPath, string hostDocBase = null)
        {
            string logFile = Path.Combine(Path.GetTempPath(), "visio_import_debug.log");
            Action<string> dlog = msg =>
            {
                try
                {
                    File.AppendAllText(logFile, string.Format("[{0:HH:mm:ss.fff}] [Extractor] {1}\n", DateTime.Now, msg));
                }
                catch { }
            };

            dlog("ExtractEmbeddedVisioFromPptxToTemp START pptxPath=" + pptxPath);
            if (string.IsNullOrEmpty(pptxPath) || !File.Exists(pptxPath))
            {
                dlog("pptx 不存在或为空: " + pptxPath);
                return null;
            }

            try
            {
                using (FileStream fs = new FileStream(pptxPath, FileMode.Open, FileAccess.Read,
                                                     FileShare.ReadWrite | FileShare.Delete))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read, false))
                {
                    XNamespace pNs = "http://schemas.openxmlformats.org/presentationml/2006/main";
                    XNamespace rNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

                    // 1. 遍历 slides 寻找 Visio OLE Object
                    string sourceSlideEntry = null;
                    string rId = null;
                    // Entries are visited in archive order, not by slide number, so slide10.xml
                    // may be checked before slide2.xml. Rels entries are excluded because their
                    // full names continue with _rels, not slide.
                    foreach (var entry in zip.Entries.Where(e =>
                             e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                             && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                    {
                        // A slide that fails to open or parse is skipped silently instead of
                        // aborting the whole scan.
                        try
                        {
                            using (StreamReader reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8))
                            {
                                XDocument doc = XDocument.Parse(reader.ReadToEnd());
                                var olePart = doc.Descendants(pNs + "oleObj")
                                                 .FirstOrDefault(e => (e.Attribute("progId")?.Value ?? "")
                                                     .StartsWith("Visio.Drawing", StringComparison.OrdinalIgnoreCase));
                                if (olePart != null)
                                {
                                    rId = olePart.Attribute(rNs + "id")?.Value;
                                    sourceSlideEntry = entry.FullName;
                                    // The loop stops at the first slide with a match even when
                                    // that element has no r:id. In that case rId stays null, step
                                    // two is skipped and the fallback scan runs.
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                    dlog("Step1: slide=" + (sourceSlideEntry ?? "null") + " rId=" + (rId ?? "null"));

                    // 2. 在对应的 _rels 中查找 targetPath
                    string targetPath = null;
                    if (!string.IsNullOrEmpty(rId) && !string.IsNullOrEmpty(sourceSlideEntry))
                    {
                        // The rels part sits beside the slide under _rels and is named after the
                        // slide file. For example, ppt/slides/slide3.xml maps to
                        // ppt/slides/_rels/slide3.xml.rels.
                        string slideFileName = sourceSlideEntry.Substring(sourceSlideEntry.LastIndexOf('/') + 1);
                        var relsEntry = zip.GetEntry("ppt/slides/_rels/" + slideFileName + ".rels");
                        if (relsEntry != null)
                        {
                            // A broken rels part is ignored and leaves targetPath null, which
                            // leads to the embeddings scan.
                            try
                            {
                                using (StreamReader reader = new StreamReader(relsEntry.Open(), System.Text.Encoding.UTF8))
                                {
                                    XDocument relsDoc = XDocument.Parse(reader.ReadToEnd());
                                    var rel = relsDoc.Descendants().FirstOrDefault(e => (string)e.Attribute("Id") == rId);
                                    if (rel != null)
                                        targetPath = rel.Attribute("Target")?.Value;
                                }
                            }
                            catch { }
                        }
                    }
                    dlog("Step2: rels Target=" + (targetPath ?? "null"));

                    // 3. 优先按 rels 解析；失败则扫描 ppt/embeddings/ 下的 .vsdx 部件
                    ZipArchiveEntry target = null;
                    if (!string.IsNullOrEmpty(targetPath))
                    {
                        // Slide targets are relative to ppt/slides, so
                        // "../embeddings/Microsoft_Visio_Drawing1.vsdx" resolves to
                        // "ppt/embeddings/Microsoft_Visio_Drawing1.vsdx".
                        string entryPath = ResolveZipEntryPath("ppt/slides", targetPath);
                        target = zip.GetEntry(entryPath);
                        dlog(string.Format("Step3a: entry={0} found={1}", entryPath, target != null));
                        if (target != null && !target.Name.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase))
                        {
                            dlog("Step3a: entry 非 .vsdx（" + target.Name + "），改兜底扫描");
                            target = null;
                        }
                    }
                    if (target == null)
                    {
                        // Same fallback as the Word variant, limited to ppt/embeddings and taking
                        // the first .vsdx in archive order.
                        target = zip.Entries.Where(e =>
                                     e.FullName.StartsWith("ppt/embeddings/", StringComparison.OrdinalIgnoreCase)
                                     && e.Name.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase))
                                 .FirstOrDefault();
                        dlog(string.Format("Step3b: 兜底扫描 .vsdx found={0}", target != null)
                             + (target != null ? " name=" + target.FullName : ""));
                    }

                    if (target == null)
                    {
                        dlog("Step3: 未找到 vsdx 部件");
                        return null;
                    }

                    // Output handling matches the Word variant: a fresh backup path, overwrite
                    // allowed, and the caller owns the file.
                    string tempPath = NewVsdxBackupPath(hostDocBase);
                    target.ExtractToFile(tempPath, true);
                    dlog(string.Format("Step4: OK tempPath={0} len={1}", tempPath, new FileInfo(tempPath).Length));
                    return tempPath;
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught by the per-part guards, such as an unreadable zip or a
                // failed copy, lands here and yields null.
                dlog(string.Format("EXCEPTION: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// 从 .xlsx 文件中提取第一个 Visio OLE 嵌入对象，保存为 .vsdx 备份文件。
        /// OOXML 结构：xl/embeddings/oleObject*.vsdx + xl/worksheets/_rels/sheetN.xml.rels。
        /// </summary>
        public static string ExtractEmbeddedVisioFromXlsxToTemp(string xlsxPath, string hostDocBase = null)
        {
            // Same shared log file and timestamp format as the other two extractors.
            string logFile = Path.Combine(Path.GetTempPath(), "visio_import_debug.log");
            Action<string> dlog = msg =>
            {
                try { File.AppendAllText(logFile, string.Format("[{0:HH:mm:ss.fff}] [Extractor] {1}\n", DateTime.Now, msg)); }
                catch { }
            };

            dlog("ExtractEmbeddedVisioFromXlsxToTemp START xlsxPath=" + xlsxPath);
            if (string.IsNullOrEmpty(xlsxPath) || !File.Exists(xlsxPath))
            {
                dlog("xlsx 不存在或为空: " + xlsxPath);
                return null;
            }

            try
            {
                using (FileStream fs = new FileStream(xlsxPath, FileMode.Open, FileAccess.Read,
                                                     FileShare.ReadWrite | FileShare.Delete))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read, false))
                {
                    XNamespace sNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                    XNamespace rNs   = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

                    // 1. 遍历 worksheets，找包含 Visio OLE 对象的 sheet
                    string sourceSheetEntry = null;
                    string rId = null;
                    // Worksheets are checked in archive order and the first with a Visio oleObject
                    // wins. Entries under xl/worksheets/_rels are skipped because their full names
                    // do not start with xl/worksheets/sheet.
                    foreach (var entry in zip.Entries.Where(e =>
                             e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                             && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Unreadable sheets are skipped, so one bad part does not stop the search.
                        try
                        {
                            using (StreamReader reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8))
                            {
                                // The oleObject element is looked up in the SpreadsheetML main
                                // namespace, with the same case-insensitive progId prefix test
                                // used for the other formats.
                                XDocument doc = XDocument.Parse(reader.ReadToEnd());
                                // <oleObject progId="Visio.Drawing.11" r:id="rId1"/>
                                var ole = doc.Descendants(sNs + "oleObject")
                                             .FirstOrDefault(e => (e.Attribute("progId")?.Value ?? "")
                                                 .StartsWith("Visio.Drawing", StringComparison.OrdinalIgnoreCase));
                                if (ole != null)
                                {
                                    // If the match has no r:id, rId stays null while the loop
                                    // still stops, which sends control to the embeddings scan.
                                    rId = ole.Attribute(rNs + "id")?.Value;
                                    sourceSheetEntry = entry.FullName;
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                    dlog("Step1: sheet=" + (sourceSheetEntry ?? "null") + " rId=" + (rId ?? "null"));

                    // 2. 在同目录 _rels 中查找 rId 对应的 Target
                    string targetPath = null;
                    if (!string.IsNullOrEmpty(rId) && !string.IsNullOrEmpty(sourceSheetEntry))
                    {
                        // For example, xl/worksheets/sheet2.xml is paired with
                        // xl/worksheets/_rels/sheet2.xml.rels.
                        string sheetFileName = sourceSheetEntry.Substring(sourceSheetEntry.LastIndexOf('/') + 1);
                        var relsEntry = zip.GetEntry("xl/worksheets/_rels/" + sheetFileName + ".rels");
                        if (relsEntry != null)
                        {
                            try
                            {
                                using (StreamReader reader = new StreamReader(relsEntry.Open(), System.Text.Encoding.UTF8))
                                {
                                    XDocument relsDoc = XDocument.Parse(reader.ReadToEnd());
                                    var rel = relsDoc.Descendants().FirstOrDefault(e => (string)e.Attribute("Id") == rId);
                                    if (rel != null)
                                        targetPath = rel.Attribute("Target")?.Value;
                                }
                            }
                            catch { }
                        }
                    }
                    dlog("Step2: rels Target=" + (targetPath ?? "null"));

                    // 3. 优先按 rels 解析；失败则扫描 xl/embeddings/ 下的 .vsdx
                    ZipArchiveEntry target = null;
                    if (!string.IsNullOrEmpty(targetPath))
                    {
                        // Sheet targets are relative to xl/worksheets, so
                        // "../embeddings/oleObject1.vsdx" becomes "xl/embeddings/oleObject1.vsdx".
                        // The entry is then kept only if its name ends in .vsdx.
                        string entryPath = ResolveZipEntryPath("xl/worksheets", targetPath);
                        target = zip.GetEntry(entryPath);
                        dlog(string.Format("Step3a: entry={0} found={1}", entryPath, target != null));
                        if (target != null && !target.Name.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase))
                        {
                            dlog("Step3a: entry 非 .vsdx（" + target.Name + "），改兜底扫描");
                            target = null;
                        }
                    }
                    if (target == null)
                    {
                        // The fallback is limited to xl/embeddings and takes the first .vsdx in
                        // archive order, which may not be the object found in step one.
                        target = zip.Entries.Where(e =>
                                     e.FullName.StartsWith("xl/embeddings/", StringComparison.OrdinalIgnoreCase)
                                     && e.Name.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase))
                                 .FirstOrDefault();
                        dlog(string.Format("Step3b: 兜底扫描 .vsdx found={0}", target != null)
                             + (target != null ? " name=" + target.FullName : ""));
                    }

                    if (target == null)
                    {
                        dlog("Step3: 未找到 vsdx 部件");
                        return null;
                    }

                    // Output handling matches the other variants: a fresh backup path, overwrite
                    // allowed, and the caller owns the file.
                    string tempPath = NewVsdxBackupPath(hostDocBase);
                    target.ExtractToFile(tempPath, true);
                    dlog(string.Format("Step4: OK tempPath={0} len={1}", tempPath,
                         new System.IO.FileInfo(tempPath).Length));
                    return tempPath;
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-sheet and rels guards, such as a corrupt zip or a
                // failed copy, are logged and turned into null.
                dlog(string.Format("EXCEPTION: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// OOXML 内 r:id Target 相对路径解析（处理 .. 和 .）。
        /// 例：baseDir="word"，target="embeddings/oleObject1.vsdx" → "word/embeddings/oleObject1.vsdx"。
        /// </summary>
        private static string ResolveZipEntryPath(string baseDir, string target)
        {
            // A null base is treated as empty so the split below still works; an empty target
            // returns the base unchanged.
            if (string.IsNullOrEmpty(baseDir)) baseDir = "";
            if (string.IsNullOrEmpty(target)) return baseDir;

            // Holds the path segments like a stack: base segments first, then each target segment
            // pushes itself, or pops one on "..".
            var parts = new System.Collections.Generic.List<string>();
            foreach (var p in baseDir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                parts.Add(p);
            // Backslashes are normalised to forward slashes, and empty segments from doubled or
            // leading slashes are dropped.
            foreach (var seg in target.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (seg == ".") continue;
                // Popping past the root is ignored rather than throwing. For example, base "xl"
                // with "../../a.vsdx" yields "a.vsdx".
                if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
                parts.Add(seg);
            }
            // The result has no leading slash, which is the form the callers pass to
            // ZipArchive.GetEntry.
            return string.Join("/", parts);
        }

        /// <summary>方便外部清理临时 vsdx 文件。</summary>
        public static void TryDelete(string path)
        {
            // Null, empty or missing paths are a no-op, and delete errors such as a locked file
            // are swallowed, so callers get no signal of failure.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
