/*
 * Builds an .xlsx package from a WorkbookModel by writing each OOXML part as XML into an entry of
 * a ZipWriter over a temporary file, which then replaces the target path. Save drives the whole
 * run. It first assigns unique Excel sheet names and collects the distinct column number formats,
 * giving each format a numFmt id from 164 and two cellXf ids. It then writes the content types,
 * the package and workbook relationships, the workbook, the styles, one worksheet per data sheet
 * and a final very-hidden metadata sheet. The XF ids Save puts in the StyleMap point at positions
 * in the cellXfs list that WriteStyles writes, so the two orders must stay aligned. Every piece of
 * text goes through Clean, because the XML writers are created with character checking turned off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace GmExcelIO
{
    /// <summary>
    /// Structured-XML-API-only .xlsx writer. Produces a .NET 4.0 compatible OOXML
    /// package. Writes to <c>path + ".tmp"</c>, then replaces <c>path</c>. If the
    /// target cannot be replaced (file open elsewhere), the temporary file is removed
    /// and an IOException is thrown.
    /// </summary>
    internal static class XlsxWriter
    {
        // Namespaces, the reserved-character list and the two regexes.
        internal const string NsMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Relationship namespace used for the r: prefix on workbook and worksheet roots and for
        /// the r:id attribute of each sheet entry.
        /// </summary>
        internal const string NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of the .rels parts, used both by the package root relationships and by the
        /// workbook relationships.
        /// </summary>
        private const string NsPkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Namespace of the [Content_Types].xml part only.
        /// </summary>
        private const string NsCt = "http://schemas.openxmlformats.org/package/2006/content-types";

        /// <summary>
        /// Each of these characters is replaced by '_' in SanitizeSheetName; control characters are
        /// replaced as well, by a separate test.
        /// </summary>
        private static readonly char[] InvalidSheetChars = new char[] { '[', ']', ':', '*', '?', '/', '\\' };

        // Conservative allow-list of Excel number-format syntax. A format outside
        // this alphabet is dropped (General).
        private static readonly Regex SafeFormat = new Regex(
            @"^(?:[0#?.,%Ee+\-;$ ()/:@*_]|""[^""]*""|\\.|\[[A-Za-z0-9<>=.$\-]+\]|[hmsdyHMSDYAPap])+$",
            RegexOptions.CultureInvariant);

        // FORTRAN edit descriptor such as F10.3, E12.5 or I6.
        private static readonly Regex FortranFormat = new Regex(@"^\(?\s*([FfEeGgIi])\s*(\d+)?(?:\.(\d+))?\s*\)?$", RegexOptions.CultureInvariant);

        // ================= public surface =================

        // Fixed XF ids for the highlight styles; custom XFs start at 4 (see WriteStyles).
        private const int XfDefault = 0, XfHeader = 1, XfMetaBold = 2, XfCommentPlain = 3, FirstCustomXf = 4;

        /// <summary>
        /// Writes the whole package or throws. The target is replaced only after the zip and its
        /// file stream are fully disposed, so a failure while writing leaves the old file as it was
        /// and leaves the partial .tmp behind.
        /// </summary>
        public static void Save(WorkbookModel wb, string path)
        {
            // A workbook needs at least one visible data sheet; the metadata sheet alone is not
            // enough.
            if (wb.Sheets.Count == 0) throw new InvalidOperationException("Workbook has no sheets. Call AddSheet first.");
            // Must run before WriteWorkbook and MetaLines, which both read the ExcelName it sets
            // on each sheet.
            AssignExcelNames(wb);

            // Number formats: assign numFmtIds deterministically, and give every
            // format a plain cellXf and one in the comment font.
            var fmtIds = new Dictionary<string, int>(StringComparer.Ordinal);
            // The three highlight XF ids are fixed; only the per-format ids below depend on the
            // workbook.
            var map = new StyleMap { Header = XfHeader, MetaBold = XfMetaBold, CommentPlain = XfCommentPlain };
            var fmts = DistinctFormats(wb);
            // Custom numFmt ids start at 164, above the built-in range. Example with formats
            // ["0%", "0.00"]: fmtIds gives 164 and 165, FmtXf gives 4 and 5, and FmtXfComment
            // gives 6 and 7.
            foreach (var ff in fmts) fmtIds[ff] = 164 + fmtIds.Count;
            // Plain-font XFs take ids FirstCustomXf up to FirstCustomXf + count - 1, in list
            // order.
            foreach (var ff in fmts) map.FmtXf[ff] = FirstCustomXf + map.FmtXf.Count;
            // Comment-font XFs follow directly after all plain ones, which matches the second loop
            // in WriteStyles.
            foreach (var ff in fmts) map.FmtXfComment[ff] = FirstCustomXf + fmts.Count + map.FmtXfComment.Count;

            string tmp = path + ".tmp";
            // FileMode.CreateNew below throws if the file exists, so a leftover .tmp from an
            // earlier failed save is removed first.
            if (File.Exists(tmp)) File.Delete(tmp);

            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                using (var zip = new ZipWriter(fs))
                {
                    // Data sheets plus the metadata sheet; the metadata sheet always takes the
                    // last index.
                    int total = wb.Sheets.Count + 1;
                    // Parts are written in this order, but the package refers to them by name, not
                    // by position.
                    WriteContentTypes(zip, total);
                    WriteRootRels(zip);
                    WriteWorkbook(zip, wb);
                    WriteWorkbookRels(zip, total);
                    WriteStyles(zip, wb, fmtIds);
                    // Sheet part i+1 corresponds to workbook sheetId and rId i+1. Only the first
                    // sheet is tab-selected, to match activeTab 0 in the workbook view.
                    for (int i = 0; i < wb.Sheets.Count; i++)
                    {
                        using (var s = zip.CreateEntry("xl/worksheets/sheet" + (i + 1) + ".xml"))
                            WriteSheetXml(s, wb.Sheets[i], map, i == 0);
                    }
                    // The metadata sheet takes index total, the same id WriteWorkbook gives the
                    // veryHidden entry.
                    using (var s = zip.CreateEntry("xl/worksheets/sheet" + total + ".xml"))
                        WriteMetaSheetXml(s, MetaLines(wb, null), map);
                }
            }
            // Runs after both using blocks have closed, so the zip's closing data has reached the
            // file and the handle is released before the move.
            ReplaceFile(tmp, path);
        }

        /// <summary>Distinct round-tripped number formats, in column order per sheet, sheets in order.</summary>
        internal static List<string> DistinctFormats(WorkbookModel wb)
        {
            // Sheets are walked in order and each sheet's columns in ascending order. The first
            // occurrence of a format wins, and the comparison is ordinal, so formats that differ
            // only in case count as different. Example: sheet 1 with {3:"0.00", 1:"0%"} and sheet
            // 2 with {2:"0.00"} give ["0%", "0.00"].
            var fmts = new List<string>(); var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in wb.Sheets)
            {
                var keys = new List<int>(s.ColFormats.Keys);
                keys.Sort();
                foreach (int c in keys) { if (seen.Add(s.ColFormats[c])) fmts.Add(s.ColFormats[c]); }
            }
            return fmts;
        }

        internal static void ReplaceFile(string tmp, string path)
        {
            // Both failure kinds are rethrown as IOException with the path in the message, so
            // callers need to catch only one exception type; the original exception is kept as
            // InnerException.
            try
            {
                // File.Move does not overwrite an existing target, so the old file must be deleted
                // first. If the delete or the move fails, the error surfaces as an IOException; the
                // temporary file is removed only while the old file still stands, so that a failed
                // move after the delete keeps the new workbook in it.
                if (File.Exists(path)) File.Delete(path);
                // The temporary file is renamed, not copied, so it normally disappears here.
                File.Move(tmp, path);
            }
            catch (IOException e) { if (File.Exists(path)) SafeDelete(tmp); throw new IOException("Cannot write \"" + path + "\". Close it in Excel (or any other program) and try again. (" + e.Message + ")", e); }
            catch (UnauthorizedAccessException e) { if (File.Exists(path)) SafeDelete(tmp); throw new IOException("Cannot write \"" + path + "\": access denied (read-only file or folder?).", e); }
        }

        /// <summary>Excel sheet-name rules: no [ ] : * ? / \, 1..31 chars, not just an apostrophe.</summary>
        internal static string SanitizeSheetName(string name)
        {
            // Null or empty input becomes "Sheet" before any replacement.
            if (string.IsNullOrEmpty(name)) name = "Sheet";
            var sb = new StringBuilder(name.Length);
            // Each character is mapped one for one, so the length is unchanged until trimming.
            foreach (char c in name) sb.Append(Array.IndexOf(InvalidSheetChars, c) >= 0 || char.IsControl(c) ? '_' : c);
            // Whitespace is trimmed first, then apostrophes. Example: " 'My:Data' " becomes
            // "My_Data".
            string s = sb.ToString().Trim().Trim('\'');
            // Covers names made only of spaces and apostrophes, which trim to nothing.
            if (s.Length == 0) s = "Sheet";
            // Truncation happens after trimming, so the 31 characters counted are the ones that
            // will be kept; a cut that ends on an apostrophe is trimmed again.
            if (s.Length > 31) s = s.Substring(0, 31).TrimEnd('\'');
            return s;
        }

        /// <summary>
        /// Unique sheet names with Excel's 31-char limit. If truncation collides,
        /// a "~N" suffix is appended after truncating to fit.
        /// </summary>
        internal static void AssignExcelNames(WorkbookModel wb)
        {
            // Excel treats sheet names that differ only in case as the same, so uniqueness is
            // checked case-insensitively.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            used.Add(WorkbookModel.MetaSheetName);   // the metadata sheet is _GM_META; no data sheet may collide with it
            foreach (var sh in wb.Sheets)
            {
                // Names are derived from AppName on every save, so ExcelName is recomputed rather
                // than reused.
                string baseName = SanitizeSheetName(sh.AppName);
                string cand = baseName;
                // The first duplicate gets "~2", so a second "Data" becomes "Data~2" and a third
                // becomes "Data~3".
                int n = 2;
                while (used.Contains(cand))
                {
                    string suffix = "~" + (n++);
                    // The base is shortened only when base plus suffix would pass 31 characters.
                    // Example: a 31-character base with "~2" keeps its first 29 characters, giving
                    // 31 again.
                    cand = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
                }
                used.Add(cand);
                // Stored on the sheet, where WriteWorkbook writes it as the tab name and MetaLines
                // records it next to AppName.
                sh.ExcelName = cand;
            }
        }

        /// <summary>
        /// Swallows every exception, so failing to remove the temporary file never hides the error
        /// being rethrown.
        /// </summary>
        private static void SafeDelete(string p) { try { File.Delete(p); } catch { } }

        // ================= package parts =================

        private static XmlWriter Part(ZipWriter zip, string name, out Stream stream)
        {
            // The entry stream is returned through the out parameter so that Close can dispose it
            // after the XML writer is finished.
            stream = zip.CreateEntry(name);
            return NewXml(stream);
        }

        internal static XmlWriter NewXml(Stream stream)
        {
            // Written without a byte-order mark and without indentation.
            var st = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                CheckCharacters = false, // we strip invalid XML characters ourselves
            };
            var w = XmlWriter.Create(stream, st);
            // Writes the XML declaration with standalone="yes".
            w.WriteStartDocument(true);
            return w;
        }

        /// <summary>
        /// Used for parts opened through Part. The writer is flushed and closed before the entry
        /// stream is disposed, so buffered XML reaches the entry.
        /// </summary>
        private static void Close(XmlWriter w, Stream s)
        {
            w.WriteEndDocument();
            w.Flush();
            w.Close();
            s.Dispose();
        }

        /// <summary>
        /// sheetCount includes the metadata sheet, so every worksheet part written by Save gets an
        /// Override.
        /// </summary>
        private static void WriteContentTypes(ZipWriter zip, int sheetCount)
        {
            Stream s;
            var w = Part(zip, "[Content_Types].xml", out s);
            w.WriteStartElement("Types", NsCt);
            // Defaults cover parts by extension; the workbook, styles and worksheets are also
            // overridden by exact part name.
            Default(w, "rels", "application/vnd.openxmlformats-package.relationships+xml");
            Default(w, "xml", "application/xml");
            Override(w, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
            Override(w, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
            // Part names here are absolute, with a leading slash, unlike the entry names passed to
            // CreateEntry.
            for (int i = 1; i <= sheetCount; i++)
                Override(w, "/xl/worksheets/sheet" + i + ".xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
            w.WriteEndElement();
            Close(w, s);
        }

        private static void Default(XmlWriter w, string ext, string ct)
        {
            w.WriteStartElement("Default", NsCt);
            w.WriteAttributeString("Extension", ext);
            w.WriteAttributeString("ContentType", ct);
            w.WriteEndElement();
        }

        private static void Override(XmlWriter w, string part, string ct)
        {
            w.WriteStartElement("Override", NsCt);
            w.WriteAttributeString("PartName", part);
            w.WriteAttributeString("ContentType", ct);
            w.WriteEndElement();
        }

        private static void WriteRootRels(ZipWriter zip)
        {
            Stream s;
            var w = Part(zip, "_rels/.rels", out s);
            w.WriteStartElement("Relationships", NsPkgRel);
            // The package root has a single relationship, to the workbook part.
            Rel(w, "rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml");
            w.WriteEndElement();
            Close(w, s);
        }

        private static void Rel(XmlWriter w, string id, string type, string target)
        {
            w.WriteStartElement("Relationship", NsPkgRel);
            w.WriteAttributeString("Id", id);
            w.WriteAttributeString("Type", type);
            w.WriteAttributeString("Target", target);
            w.WriteEndElement();
        }

        private static void WriteWorkbook(ZipWriter zip, WorkbookModel wb)
        {
            Stream s;
            var w = Part(zip, "xl/workbook.xml", out s);
            w.WriteStartElement("workbook", NsMain);
            // Declares the r prefix once on the root so SheetEntry's r:id attributes use it.
            w.WriteAttributeString("xmlns", "r", null, NsRel);
            w.WriteStartElement("bookViews", NsMain);
            w.WriteStartElement("workbookView", NsMain);
            // The first tab is active, matching the tabSelected flag Save gives sheet 1.
            w.WriteAttributeString("activeTab", "0");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("sheets", NsMain);
            int i = 0;
            // sheetId and the rId number both equal the 1-based position, matching the numbering
            // in WriteWorkbookRels.
            for (; i < wb.Sheets.Count; i++) SheetEntry(w, wb.Sheets[i].ExcelName, i + 1, null);
            // After the loop i equals the data sheet count, so the metadata sheet gets the last
            // id; veryHidden keeps it out of Excel's Unhide list.
            SheetEntry(w, WorkbookModel.MetaSheetName, i + 1, "veryHidden");
            w.WriteEndElement();
            w.WriteEndElement();
            Close(w, s);
        }

        private static void SheetEntry(XmlWriter w, string name, int id, string state)
        {
            w.WriteStartElement("sheet", NsMain);
            // Names are cleaned again here, since this method also writes the metadata sheet name.
            w.WriteAttributeString("name", Clean(name));
            w.WriteAttributeString("sheetId", id.ToString(CultureInfo.InvariantCulture));
            // A null state writes no attribute, which leaves the sheet visible.
            if (state != null) w.WriteAttributeString("state", state);
            // Written as r:id in the relationship namespace, pointing at the matching entry in
            // workbook.xml.rels.
            w.WriteAttributeString("id", NsRel, "rId" + id);
            w.WriteEndElement();
        }

        private static void WriteWorkbookRels(ZipWriter zip, int sheetCount)
        {
            Stream s;
            var w = Part(zip, "xl/_rels/workbook.xml.rels", out s);
            w.WriteStartElement("Relationships", NsPkgRel);
            // Worksheet targets are relative to the xl folder, where this part's source lives.
            for (int i = 1; i <= sheetCount; i++)
                Rel(w, "rId" + i, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet" + i + ".xml");
            // Styles take the next free rId. Example: two data sheets give total 3, worksheets
            // rId1 to rId3, styles rId4.
            Rel(w, "rId" + (sheetCount + 1), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml");
            w.WriteEndElement();
            Close(w, s);
        }

        /// <summary>Opaque Excel ARGB attribute from the low 24 bits of an integer colour.</summary>
        internal static string Rgb(int rgb) { return "FF" + (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture); }

        private static void WriteStyles(ZipWriter zip, WorkbookModel wb, Dictionary<string, int> fmtIds)
        {
            Stream s;
            var w = Part(zip, "xl/styles.xml", out s);
            w.WriteStartElement("styleSheet", NsMain);

            // numFmts is left out entirely when no column carries a format, since custom formats
            // are the only content it would have.
            if (fmtIds.Count > 0)
            {
                w.WriteStartElement("numFmts", NsMain);
                w.WriteAttributeString("count", fmtIds.Count.ToString(CultureInfo.InvariantCulture));
                // Each entry writes the numFmtId and the format code as the key.
                foreach (var kv in fmtIds) NumFmt(w, kv.Value, kv.Key);
                w.WriteEndElement();
            }

            // fonts: 0 default, 1 bold, 2 the comment font
            w.WriteStartElement("fonts", NsMain);
            // These counts are written by hand and must equal the number of child calls that
            // follow.
            w.WriteAttributeString("count", "3");
            Font(w, false, null);
            Font(w, true, null);
            // Only this font carries a colour, taken from the low 24 bits of the workbook's
            // comment font colour.
            Font(w, false, Rgb(wb.CommentFontRgb));
            w.WriteEndElement();

            // fills: 0 none, 1 gray125 (required), 2 solid light gray (header band)
            w.WriteStartElement("fills", NsMain);
            w.WriteAttributeString("count", "3");
            PatternFill(w, "none", null);
            PatternFill(w, "gray125", null);
            // Solid light gray fill, used only by the header XF.
            PatternFill(w, "solid", "FFD9D9D9");
            w.WriteEndElement();

            // borders: 0 none, 1 thin (header row)
            w.WriteStartElement("borders", NsMain);
            w.WriteAttributeString("count", "2");
            Border(w, false);
            Border(w, true);
            w.WriteEndElement();

            // cellStyleXfs (master)
            w.WriteStartElement("cellStyleXfs", NsMain);
            w.WriteAttributeString("count", "1");
            // One master XF; every cellXf points back to it through xfId 0.
            Xf(w, 0, 0, 0, 0, false, false);
            w.WriteEndElement();

            // cellXfs: 0 default, 1 header, 2 meta bold, 3 comment plain,
            // then one per distinct number format (plain), then one per format (comment font)
            w.WriteStartElement("cellXfs", NsMain);
            // Four fixed XFs plus two per format. Example: two formats give a count of 8.
            w.WriteAttributeString("count", (FirstCustomXf + 2 * fmtIds.Count).ToString(CultureInfo.InvariantCulture));
            // XF 0 is the default style; WriteCell writes no s attribute for it.
            Xf(w, 0, 0, 0, 0, false, true);
            // Header: bold font 1, gray fill 2, thin border 1, centred and wrapped.
            Xf(w, 0, 1, 2, 1, true, true);
            // Metadata bold: bold font only.
            Xf(w, 0, 1, 0, 0, false, true);
            // Comment plain: comment font 2 with General format.
            Xf(w, 0, 2, 0, 0, false, true);
            // Plain-font XF per format, at ids FirstCustomXf onward.
            foreach (var kv in fmtIds) Xf(w, kv.Value, 0, 0, 0, false, true);
            // Comment-font XF per format, placed after all plain ones.
            foreach (var kv in fmtIds) Xf(w, kv.Value, 2, 0, 0, false, true);
            w.WriteEndElement();

            // The single built-in Normal style bound to master XF 0.
            w.WriteStartElement("cellStyles", NsMain);
            w.WriteAttributeString("count", "1");
            w.WriteStartElement("cellStyle", NsMain);
            w.WriteAttributeString("name", "Normal");
            w.WriteAttributeString("xfId", "0");
            w.WriteAttributeString("builtinId", "0");
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteEndElement();
            Close(w, s);
        }

        internal static void NumFmt(XmlWriter w, int id, string code)
        {
            w.WriteStartElement("numFmt", NsMain);
            w.WriteAttributeString("numFmtId", id.ToString(CultureInfo.InvariantCulture));
            // The format code passes through Clean because it is written as an attribute value.
            w.WriteAttributeString("formatCode", Clean(code));
            w.WriteEndElement();
        }

        internal static void Font(XmlWriter w, bool bold, string rgb)
        {
            w.WriteStartElement("font", NsMain);
            if (bold) { w.WriteStartElement("b", NsMain); w.WriteEndElement(); }
            if (rgb != null) { w.WriteStartElement("color", NsMain); w.WriteAttributeString("rgb", rgb); w.WriteEndElement(); }
            // Every font is Arial 10 with family 2; only bold and colour differ.
            w.WriteStartElement("sz", NsMain); w.WriteAttributeString("val", "10"); w.WriteEndElement();
            w.WriteStartElement("name", NsMain); w.WriteAttributeString("val", "Arial"); w.WriteEndElement();
            w.WriteStartElement("family", NsMain); w.WriteAttributeString("val", "2"); w.WriteEndElement();
            w.WriteEndElement();
        }

        internal static void PatternFill(XmlWriter w, string pattern, string rgb)
        {
            w.WriteStartElement("fill", NsMain);
            w.WriteStartElement("patternFill", NsMain);
            w.WriteAttributeString("patternType", pattern);
            // Only a coloured fill writes colour elements; none and gray125 get a bare
            // patternFill.
            if (rgb != null)
            {
                w.WriteStartElement("fgColor", NsMain); w.WriteAttributeString("rgb", rgb); w.WriteEndElement();
                w.WriteStartElement("bgColor", NsMain); w.WriteAttributeString("indexed", "64"); w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }

        internal static void Border(XmlWriter w, bool thin)
        {
            w.WriteStartElement("border", NsMain);
            // All four sides are always written, empty when there is no border.
            foreach (string side in new string[] { "left", "right", "top", "bottom" })
            {
                w.WriteStartElement(side, NsMain);
                if (thin)
                {
                    w.WriteAttributeString("style", "thin");
                    w.WriteStartElement("color", NsMain); w.WriteAttributeString("indexed", "64"); w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteStartElement("diagonal", NsMain);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>
        /// inCellXfs is false only for the cellStyleXfs master, which then gets neither xfId nor
        /// apply flags.
        /// </summary>
        internal static void Xf(XmlWriter w, int numFmtId, int fontId, int fillId, int borderId, bool headerAlign, bool inCellXfs)
        {
            w.WriteStartElement("xf", NsMain);
            w.WriteAttributeString("numFmtId", numFmtId.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("fontId", fontId.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("fillId", fillId.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("borderId", borderId.ToString(CultureInfo.InvariantCulture));
            if (inCellXfs)
            {
                w.WriteAttributeString("xfId", "0");
                // Apply flags are written only for non-zero components, so index 0 of each list is
                // the one left unapplied.
                if (numFmtId != 0) w.WriteAttributeString("applyNumberFormat", "1");
                if (fontId != 0) w.WriteAttributeString("applyFont", "1");
                if (fillId != 0) w.WriteAttributeString("applyFill", "1");
                if (borderId != 0) w.WriteAttributeString("applyBorder", "1");
            }
            // Alignment is written whether or not the XF is in cellXfs; only the header XF asks
            // for it.
            if (headerAlign)
            {
                w.WriteAttributeString("applyAlignment", "1");
                w.WriteStartElement("alignment", NsMain);
                w.WriteAttributeString("horizontal", "center");
                w.WriteAttributeString("vertical", "center");
                w.WriteAttributeString("wrapText", "1");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        // ================= worksheet parts =================

        internal static void WriteSheetXml(Stream s, SheetModel sh, StyleMap map, bool selected)
        {
            // A negative HeaderRows count is treated as no header band.
            int hdr = Math.Max(0, sh.HeaderRows);
            // The sheet width is the largest of MaxCol, NumCols, the last non-empty header text
            // and the end column of any merge.
            int cols = Math.Max(sh.MaxCol, sh.NumCols);
            foreach (var kv in sh.HeaderLines) cols = Math.Max(cols, LastNonEmpty(kv.Value));
            foreach (var m in sh.Merges) cols = Math.Max(cols, m.Col2);
            // The header band counts toward the row extent even when it holds no cells.
            int rows = Math.Max(sh.MaxRow, hdr);

            var w = NewXml(s);
            w.WriteStartElement("worksheet", NsMain);
            w.WriteAttributeString("xmlns", "r", null, NsRel);

            w.WriteStartElement("dimension", NsMain);
            // Example: 5 rows and 3 columns give "A1:C5"; a sheet with no rows or no columns gives
            // "A1".
            w.WriteAttributeString("ref", (rows > 0 && cols > 0) ? "A1:" + CellRef(rows, cols) : "A1");
            w.WriteEndElement();

            w.WriteStartElement("sheetViews", NsMain);
            w.WriteStartElement("sheetView", NsMain);
            if (selected) w.WriteAttributeString("tabSelected", "1");
            w.WriteAttributeString("workbookViewId", "0");
            // Freezes the header band so data scrolls beneath it. Example: 2 header rows give
            // ySplit 2 and topLeftCell A3.
            if (hdr > 0)
            {
                string freezeCell = CellRef(hdr + 1, 1);
                w.WriteStartElement("pane", NsMain);
                w.WriteAttributeString("ySplit", hdr.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("topLeftCell", freezeCell);
                w.WriteAttributeString("activePane", "bottomLeft");
                w.WriteAttributeString("state", "frozen");
                w.WriteEndElement();
                w.WriteStartElement("selection", NsMain);
                w.WriteAttributeString("pane", "bottomLeft");
                w.WriteAttributeString("activeCell", freezeCell);
                w.WriteAttributeString("sqref", freezeCell);
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteStartElement("sheetFormatPr", NsMain);
            // Default row height for rows without their own height; no row here sets one.
            w.WriteAttributeString("defaultRowHeight", "12.75");
            w.WriteEndElement();

            // column widths, hidden flags, per-column number formats
            var cset = new SortedSet<int>(sh.ColWidths.Keys);
            // Columns are collected in a SortedSet because col elements must come in ascending
            // order, and any column with a width, hidden flag or format gets one.
            cset.UnionWith(sh.HiddenCols);
            cset.UnionWith(sh.ColFormats.Keys);
            if (cset.Count > 0)
            {
                w.WriteStartElement("cols", NsMain);
                foreach (int c in cset)
                {
                    // Columns outside Excel's range 1..16384 are skipped instead of written.
                    if (c < 1 || c > 16384) continue;
                    w.WriteStartElement("col", NsMain);
                    string sc = c.ToString(CultureInfo.InvariantCulture);
                    w.WriteAttributeString("min", sc);
                    w.WriteAttributeString("max", sc);
                    double wdt;
                    // Columns listed only for hidden or format get this default width, since each
                    // col element carries a width.
                    if (!sh.ColWidths.TryGetValue(c, out wdt)) wdt = 10.7109375;
                    // Up to eight decimals with no trailing zeros, in invariant culture.
                    w.WriteAttributeString("width", wdt.ToString("0.########", CultureInfo.InvariantCulture));
                    string f;
                    // Relies on the map holding every format used by this sheet; Save ensures this
                    // by building the map from DistinctFormats over all sheets.
                    if (sh.ColFormats.TryGetValue(c, out f)) w.WriteAttributeString("style", map.FmtXf[f].ToString(CultureInfo.InvariantCulture));
                    if (sh.HiddenCols.Contains(c)) w.WriteAttributeString("hidden", "1");
                    // customWidth is set on every col, including those that only received the
                    // default width.
                    w.WriteAttributeString("customWidth", "1");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            w.WriteStartElement("sheetData", NsMain);

            // 1) reconstructed header band rows 1..headerRows (from live headers)
            for (int r = 1; r <= hdr; r++)
            {
                List<string> line;
                // A missing entry leaves line null, which switches the loop below to reading the
                // cell grid instead.
                sh.HeaderLines.TryGetValue(r, out line);
                int lastCol = cols;
                // With no columns at all, no header rows are written.
                if (lastCol == 0) continue;
                w.WriteStartElement("row", NsMain);
                w.WriteAttributeString("r", r.ToString(CultureInfo.InvariantCulture));
                for (int c = 1; c <= lastCol; c++)
                {
                    // A sheet read by Open has no header lines; its header text is in its cells.
                    object text = line != null ? (c <= line.Count ? line[c - 1] : null) : sh.GetCell(r, c);
                    // Empty text becomes null, so the cell is still written with the header style
                    // and the band stays filled. The header style is non-default, so WriteCell
                    // never skips these cells.
                    WriteCell(w, r, c, "".Equals(text) ? null : text, map.Header);
                }
                w.WriteEndElement();
            }

            // 2) cells below the header band, in row/col order, with per-column
            //    number format and the highlight style on comment rows
            var byRow = new SortedDictionary<int, SortedDictionary<int, object>>();
            // Cells are regrouped by row and column because spreadsheetML requires rows and the
            // cells in each row in ascending order.
            foreach (var e in sh.Cells)
            {
                // The key packs the row above bit 20 and the column in the low 20 bits. Example:
                // (5 << 20) | 3 decodes to row 5, column 3.
                int r = (int)(e.Key >> 20), c = (int)(e.Key & 0xFFFFF);
                // Cells inside the header band are dropped, because those rows were already
                // written above.
                if (r <= hdr) continue;
                SortedDictionary<int, object> m;
                // Each row gets its own SortedDictionary, created on the first cell seen in that
                // row.
                if (!byRow.TryGetValue(r, out m)) { m = new SortedDictionary<int, object>(); byRow[r] = m; }
                m[c] = e.Value;
            }
            foreach (var rp in byRow)
            {
                w.WriteStartElement("row", NsMain);
                w.WriteAttributeString("r", rp.Key.ToString(CultureInfo.InvariantCulture));
                foreach (var cp in rp.Value)
                    WriteCell(w, rp.Key, cp.Key, cp.Value, map.DataXf(sh, rp.Key, cp.Key));
                w.WriteEndElement();
            }
            w.WriteEndElement();

            if (sh.Merges.Count > 0)
            {
                w.WriteStartElement("mergeCells", NsMain);
                w.WriteAttributeString("count", sh.Merges.Count.ToString(CultureInfo.InvariantCulture));
                foreach (var m in sh.Merges)
                {
                    w.WriteStartElement("mergeCell", NsMain);
                    // Every merge spans one row, from Col1 to Col2 on m.Row.
                    w.WriteAttributeString("ref", CellRef(m.Row, m.Col1) + ":" + CellRef(m.Row, m.Col2));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            // pageMargins comes after mergeCells, as the worksheet schema orders them.
            PageMargins(w);
            w.WriteEndElement();
            // Finish does not dispose the stream; Save's using block disposes the entry.
            Finish(w);
        }

        /// <summary>
        /// Returns the 1-based position of the last non-empty text, or 0. Example: ["a", "", null]
        /// gives 1.
        /// </summary>
        private static int LastNonEmpty(List<string> texts)
        {
            for (int i = texts.Count - 1; i >= 0; i--)
                if (!string.IsNullOrEmpty(texts[i])) return i + 1;
            return 0;
        }

        /// <summary>
        /// Row 1 holds the signature and format version, followed by one META row per key in
        /// MetaOrder, any extra rows, and one SHEET row per data sheet.
        /// </summary>
        internal static List<object[]> MetaLines(WorkbookModel wb, List<object[]> extraSheetRows)
        {
            var lines = new List<object[]>();
            lines.Add(new object[] { WorkbookModel.MetaSignature, WorkbookModel.MetaFormatVersion });
            foreach (var k in wb.MetaOrder) lines.Add(new object[] { "META", k, wb.Meta[k] });
            if (extraSheetRows != null) lines.AddRange(extraSheetRows);
            // Counts are cast to double, the only numeric type WriteCell writes as a number value.
            foreach (var sh in wb.Sheets) lines.Add(new object[] { "SHEET", sh.ExcelName, sh.AppName, (double)sh.HeaderRows, (double)sh.NumCols });
            return lines;
        }

        internal static void WriteMetaSheetXml(Stream s, List<object[]> lines, StyleMap map)
        {
            // The metadata sheet has no dimension, views or columns, only data and margins.
            var w = NewXml(s);
            w.WriteStartElement("worksheet", NsMain);
            w.WriteStartElement("sheetData", NsMain);
            for (int i = 0; i < lines.Count; i++)
            {
                int r = i + 1;
                w.WriteStartElement("row", NsMain);
                w.WriteAttributeString("r", r.ToString(CultureInfo.InvariantCulture));
                for (int c = 0; c < lines[i].Length; c++)
                    WriteCell(w, r, c + 1, ValueNormalizer.Normalize(lines[i][c]), c == 0 ? map.MetaBold : XfDefault);
                w.WriteEndElement();
            }
            w.WriteEndElement();
            PageMargins(w);
            w.WriteEndElement();
            Finish(w);
        }

        /// <summary>
        /// Ends the document and closes the writer, but leaves disposal of the underlying stream to
        /// the caller.
        /// </summary>
        internal static void Finish(XmlWriter w) { w.WriteEndDocument(); w.Flush(); w.Close(); }

        private static void PageMargins(XmlWriter w)
        {
            w.WriteStartElement("pageMargins", NsMain);
            w.WriteAttributeString("left", "0.7");
            w.WriteAttributeString("right", "0.7");
            w.WriteAttributeString("top", "0.75");
            w.WriteAttributeString("bottom", "0.75");
            w.WriteAttributeString("header", "0.3");
            w.WriteAttributeString("footer", "0.3");
            w.WriteEndElement();
        }

        /// <summary>One cell. A null value with the default style (xf 0) is skipped;
        /// a null value with a style gives a styled empty cell.</summary>
        private static void WriteCell(XmlWriter w, int r, int c, object v, int xf)
        {
            // An unstyled null adds nothing to the sheet, so the cell is omitted.
            if (v == null && xf == XfDefault) return;
            w.WriteStartElement("c", NsMain);
            w.WriteAttributeString("r", CellRef(r, c));
            // XF 0 is implied when no s attribute is present.
            if (xf != XfDefault) w.WriteAttributeString("s", xf.ToString(CultureInfo.InvariantCulture));
            if (v is double)
            {
                w.WriteStartElement("v", NsMain);
                // Numbers carry no t attribute; that is the default cell type.
                w.WriteString(DoubleText((double)v));
                w.WriteEndElement();
            }
            else if (v is bool)
            {
                // Booleans are stored as 1 or 0 with type b.
                w.WriteAttributeString("t", "b");
                w.WriteStartElement("v", NsMain);
                w.WriteString((bool)v ? "1" : "0");
                w.WriteEndElement();
            }
            else if (v is string)
            {
                string s = Clean((string)v);
                // The text is cut to 32767 characters, Excel's per-cell ceiling, or to one less
                // where the cut would split a surrogate pair, which the UTF-8 writer refuses.
                if (s.Length > 32767) s = s.Substring(0, char.IsHighSurrogate(s[32766]) ? 32766 : 32767);
                // Strings are written inline, so the package needs no shared-strings part.
                w.WriteAttributeString("t", "inlineStr");
                w.WriteStartElement("is", NsMain);
                w.WriteStartElement("t", NsMain);
                // Leading or trailing whitespace, or a line feed, asks XML readers to keep the
                // spacing through xml:space="preserve".
                if (s.Length > 0 && (char.IsWhiteSpace(s[0]) || char.IsWhiteSpace(s[s.Length - 1]) || s.IndexOf('\n') >= 0))
                    w.WriteAttributeString("xml", "space", null, "preserve");
                w.WriteString(s);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            // anything else is written as a cell without a value
            w.WriteEndElement();
        }

        /// <summary>Shortest round-trip double, invariant culture.</summary>
        internal static string DoubleText(double d)
        {
            // "R" is tried first for the shorter text, then parsed back and compared bit for bit;
            // if it does not reproduce the same double, G17 is used instead, since seventeen
            // significant digits always round-trip a double.
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            double back;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out back) && BitConverter.DoubleToInt64Bits(back) == BitConverter.DoubleToInt64Bits(d))
                return s;
            return d.ToString("G17", CultureInfo.InvariantCulture);
        }

        internal static string CellRef(int row, int col) { return ColLetters(col) + row.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Bijective base 26 with no zero digit. Example: 28 gives rem 1, that is 'B', then col 1
        /// gives 'A', so the result is "AB". Zero or negative columns give an empty string.
        /// </summary>
        internal static string ColLetters(int col)
        {
            var sb = new StringBuilder(3);
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                col = (col - 1) / 26;
            }
            return sb.ToString();
        }

        /// <summary>
        /// XML 1.0 character class: tab, LF, CR, U+0020..U+D7FF, U+E000..U+FFFD and
        /// valid surrogate pairs. Lone surrogates (which would corrupt .NET's UTF-8
        /// writer) are dropped along with the control chars Excel refuses and
        /// the U+FFFE/U+FFFF non-characters. Returns the same instance when clean.
        /// </summary>
        internal static string Clean(string s)
        {
            // Null becomes the empty string; an empty string is returned as it is.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A high surrogate followed by a low surrogate is kept as a pair and both chars
                // are consumed.
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    if (sb != null) { sb.Append(c); sb.Append(s[i + 1]); }
                    i++;
                    continue;
                }
                // Allows tab, LF, CR and the BMP ranges of XML 1.0; a lone surrogate falls outside
                // both ranges.
                bool ok = c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD);
                if (!ok)
                {
                    // The builder is created only at the first dropped char and starts with the
                    // clean prefix, so clean input allocates nothing.
                    if (sb == null) { sb = new StringBuilder(s.Length); sb.Append(s, 0, i); }
                    continue;
                }
                if (sb != null) sb.Append(c);
            }
            return sb != null ? sb.ToString() : s;
        }

        /// <summary>
        /// Canonical numFmt code, or null for General. Known app format names and FORTRAN
        /// Fw.d / Ew.d / Iw give Excel the same fixed-width numeric layout the live grid uses;
        /// otherwise the format is kept only if it is at most 255 chars and matches a token-char allow-list.
        /// </summary>
        internal static string NormalizeNumberFormat(string fmt)
        {
            if (fmt == null) return null;
            fmt = fmt.Trim();
            if (fmt.Length == 0) return null;
            // Named formats are matched case-insensitively, after the trim.
            switch (fmt.ToLowerInvariant())
            {
                case "general":
                case "general number":
                    return null;
                case "fixed":
                    return "0.00";
                case "standard":
                    return "#,##0.00";
                case "percent":
                    return "0.00%";
                case "scientific":
                    return "0.00E+00";
            }
            // FORTRAN descriptors keep only the decimal places; the field width is ignored.
            // Examples: "F10.3" gives "0.000", "E12.5" gives "0.00000E+00" and "I6" gives "0".
            Match fm = FortranFormat.Match(fmt);
            if (fm.Success)
            {
                char verb = char.ToUpperInvariant(fm.Groups[1].Value[0]);
                // A descriptor without ".d" is treated as zero decimal places.
                int places = fm.Groups[3].Success ? int.Parse(fm.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
                // Decimal places are capped at 15.
                int dec = places < 15 ? places : 15;
                string frac = dec > 0 ? "." + new string('0', dec) : "";
                switch (verb)
                {
                    case 'I':
                        return "0";
                    case 'F':
                        return "0" + frac;
                    case 'E':
                        return "0" + frac + "E+00";
                    // G descriptors map to General.
                    default:
                        return null;
                }
            }
            if (fmt.Length > 255) return null; // guards against length-bombs Excel would reject at load
            // Any format outside the allow-list also falls back to General.
            return SafeFormat.IsMatch(fmt) ? fmt : null;
        }
    }
}
