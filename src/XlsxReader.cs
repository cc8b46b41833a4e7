/*
 * Reads an .xlsx package into a list of SheetModel objects, one per sheet. Read finds the workbook
 * part through the package relationships and lists the sheets it declares. It then maps the
 * workbook's relationship ids to part paths and loads the shared string table once. Only after
 * that does it stream each sheet part cell by cell. The shared string list must exist before any
 * sheet is read, because cells of type "s" store only an index into it. Every part goes through
 * OpenXml, so all parsing shares one set of XmlReader settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace GmExcelIO
{
    /// <summary>
    /// Minimal .xlsx (Office Open XML) reader that is stream-based. Each part is
    /// read through XmlReader, and sheets are read cell by cell.
    /// </summary>
    internal static class XlsxReader
    {
        public static List<SheetModel> Read(string path)
        {
            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for writing.
            using (FileStream fs = new FileStream(path, FileMode.Open,
                                                  FileAccess.Read, FileShare.ReadWrite))
            using (ZipReader zip = new ZipReader(fs))
            {
                string wbPath = FindWorkbookPart(zip);
                string wbDir;
                // For "xl/workbook.xml" this yields "xl/_rels/workbook.xml.rels" and sets wbDir to
                // "xl/", the base against which relative targets are resolved.
                string relsPath = RelsPath(wbPath, out wbDir);

                // Sheets come out in workbook order, so the result list keeps the tab order of the
                // file.
                List<SheetRef> sheets = ReadWorkbook(zip, wbPath);
                Dictionary<string, string> rels = ReadRels(zip, relsPath, wbDir);
                List<string> sst = ReadSharedStrings(zip, rels, wbDir);

                var result = new List<SheetModel>();
                foreach (SheetRef sr in sheets)
                {
                    string target;
                    // A sheet whose r:id is absent or not listed in the workbook relationships is
                    // skipped rather than failing the whole read.
                    if (sr.RelId == null || !rels.TryGetValue(sr.RelId, out target)) continue;
                    ZipEntryInfo entry = GetEntry(zip, target);
                    if (entry == null) continue;

                    // Both names start as the workbook sheet name.
                    var sh = new SheetModel { AppName = sr.Name, ExcelName = sr.Name };
                    ReadSheet(zip, entry, sst, sh);
                    result.Add(sh);
                }
                return result;
            }
        }

        // ------------------------------------------------------------------ zip/xml helpers

        /// <summary>The relationships part of a part, and the part's directory.</summary>
        internal static string RelsPath(string part, out string dir)
        {
            // dir keeps its trailing slash, or is empty for a part at the package root, so
            // "workbook.xml" gives "_rels/workbook.xml.rels".
            dir = part.Contains("/")
                ? part.Substring(0, part.LastIndexOf('/') + 1) : "";
            return dir + "_rels/" + part.Substring(dir.Length) + ".rels";
        }

        private static ZipEntryInfo GetEntry(ZipReader zip, string name)
        {
            return zip.GetEntry(name);
        }

        internal static XmlReader OpenXml(ZipReader zip, ZipEntryInfo e)
        {
            // DTDs are prohibited, so a part with a DOCTYPE makes the reader throw.
            // CheckCharacters off lets characters outside the XML range through instead of
            // throwing. Whitespace nodes are kept so spaces inside text runs survive.
            var settings = new XmlReaderSettings
            {
                IgnoreWhitespace = false,
                IgnoreComments = true,
                DtdProcessing = DtdProcessing.Prohibit,
                CheckCharacters = false
            };
            return XmlReader.Create(zip.Open(e), settings);
        }

        /// <summary>
        /// Takes the first root relationship whose Type ends in "/officeDocument" and strips any
        /// leading slash to match zip entry names. If no rels part or matching relationship exists,
        /// it falls back to the conventional path, else throws.
        /// </summary>
        internal static string FindWorkbookPart(ZipReader zip)
        {
            ZipEntryInfo rels = GetEntry(zip, "_rels/.rels");
            if (rels != null)
            {
                using (XmlReader x = OpenXml(zip, rels))
                {
                    while (x.Read())
                    {
                        if (x.NodeType == XmlNodeType.Element && x.LocalName == "Relationship")
                        {
                            string type = x.GetAttribute("Type") ?? "";
                            if (type.EndsWith("/officeDocument", StringComparison.Ordinal))
                                return (x.GetAttribute("Target") ?? "xl/workbook.xml").TrimStart('/');
                        }
                    }
                }
            }
            if (GetEntry(zip, "xl/workbook.xml") != null) return "xl/workbook.xml";
            throw new InvalidDataException("Not a valid .xlsx file (workbook part not found).");
        }

        /// <summary>
        /// One sheet entry from the workbook part: its display name and the relationship id that
        /// leads to its worksheet part.
        /// </summary>
        private sealed class SheetRef
        {
            public string Name;
            public string RelId;
            public string State;
        }

        private static List<SheetRef> ReadWorkbook(ZipReader zip, string wbPath)
        {
            var list = new List<SheetRef>();
            ZipEntryInfo e = GetEntry(zip, wbPath);
            if (e == null) throw new InvalidDataException("Workbook part missing: " + wbPath);
            using (XmlReader x = OpenXml(zip, e))
            {
                while (x.Read())
                {
                    if (x.NodeType == XmlNodeType.Element && x.LocalName == "sheet")
                    {
                        string rid = null;
                        // Scans every attribute for a local name "id" carrying a namespace. This
                        // picks up r:id whatever prefix the file uses, while ignoring an
                        // unprefixed "id".
                        if (x.MoveToFirstAttribute())
                        {
                            do
                            {
                                // the r:id attribute lives in the officeDocument namespace
                                if (x.LocalName == "id" && x.NamespaceURI.Length > 0)
                                    rid = x.Value;
                            } while (x.MoveToNextAttribute());
                            // Returns the cursor to the sheet element so the name and state
                            // lookups and the next Read start from the element, not from an
                            // attribute.
                            x.MoveToElement();
                        }
                        list.Add(new SheetRef
                        {
                            Name = x.GetAttribute("name") ?? "",
                            RelId = rid,
                            State = x.GetAttribute("state")
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Maps each relationship Id to its resolved part path; a repeated Id keeps the last
        /// target. The shared strings and styles targets are also stored under "#sst" and
        /// "#styles", since they are found by type rather than by id.
        /// </summary>
        internal static Dictionary<string, string> ReadRels(ZipReader zip, string relsPath, string baseDir)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            ZipEntryInfo e = GetEntry(zip, relsPath);
            if (e == null) return map;
            using (XmlReader x = OpenXml(zip, e))
            {
                while (x.Read())
                {
                    if (x.NodeType != XmlNodeType.Element || x.LocalName != "Relationship") continue;
                    string id = x.GetAttribute("Id");
                    string target = x.GetAttribute("Target") ?? "";
                    string type = x.GetAttribute("Type") ?? "";
                    string resolved = ResolvePath(baseDir, target);
                    if (id != null) map[id] = resolved;
                    if (type.EndsWith("/sharedStrings", StringComparison.Ordinal))
                        map["#sst"] = resolved;
                    // The styles part is kept the same way, for SaveMerge to extend.
                    if (type.EndsWith("/styles", StringComparison.Ordinal))
                        map["#styles"] = resolved;
                }
            }
            return map;
        }

        /// <summary>Join a base directory with a (possibly relative) part target.</summary>
        private static string ResolvePath(string baseDir, string target)
        {
            // An absolute target ignores baseDir. Otherwise the segments are normalised: "xl/"
            // plus "worksheets/sheet1.xml" gives "xl/worksheets/sheet1.xml", and "xl/" plus
            // "../docProps/app.xml" gives "docProps/app.xml". A ".." at the root is dropped, as
            // are empty segments from doubled slashes.
            if (target.StartsWith("/")) return target.TrimStart('/');
            var parts = new List<string>((baseDir + target).Split('/'));
            var stack = new List<string>();
            foreach (string p in parts)
            {
                if (p == "" || p == ".") continue;
                if (p == "..") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); }
                else stack.Add(p);
            }
            return string.Join("/", stack.ToArray());
        }

        internal static List<string> ReadSharedStrings(ZipReader zip, Dictionary<string, string> rels,
                                                      string wbDir)
        {
            var sst = new List<string>();
            string target;
            // Without a sharedStrings relationship the conventional name beside the workbook is
            // tried.
            if (!rels.TryGetValue("#sst", out target)) target = wbDir + "sharedStrings.xml";
            ZipEntryInfo e = GetEntry(zip, target);
            // No shared strings part gives an empty list; every "s" cell then fails the bounds
            // check and reads as null.
            if (e == null) return sst;
            using (XmlReader x = OpenXml(zip, e))
            {
                while (x.Read())
                {
                    // Strings are appended in document order, so a cell's index is the position of
                    // its si element.
                    if (x.NodeType == XmlNodeType.Element && x.LocalName == "si")
                        sst.Add(ReadRichText(x));
                }
            }
            return sst;
        }

        /// <summary>
        /// Concatenate all &lt;t&gt; text inside an &lt;si&gt; / &lt;is&gt; element,
        /// skipping phonetic guide (rPh) runs.
        /// </summary>
        private static string ReadRichText(XmlReader x)
        {
            // An empty si still yields "" so later indices stay aligned.
            if (x.IsEmptyElement) return "";
            var sb = new StringBuilder();
            // Depth markers track whether the cursor is inside a t element or an rPh run. A t
            // nested inside rPh is never marked, so it contributes nothing. For example, si
            // containing t "ab", an rPh with t "x", then t "c" yields "abc".
            int startDepth = x.Depth;
            int rphDepth = -1, tDepth = -1;
            while (x.Read())
            {
                // Stopping on the end tag at the starting depth leaves the cursor on the closing
                // si or is element.
                if (x.NodeType == XmlNodeType.EndElement && x.Depth == startDepth) break;
                if (x.NodeType == XmlNodeType.Element)
                {
                    if (!x.IsEmptyElement)
                    {
                        if (rphDepth < 0 && x.LocalName == "rPh") rphDepth = x.Depth;
                        else if (rphDepth < 0 && x.LocalName == "t") tDepth = x.Depth;
                    }
                    continue;
                }
                if (x.NodeType == XmlNodeType.EndElement)
                {
                    if (rphDepth >= 0 && x.Depth == rphDepth) rphDepth = -1;
                    else if (tDepth >= 0 && x.Depth == tDepth) tDepth = -1;
                    continue;
                }
                if (rphDepth >= 0) continue;
                if (tDepth >= 0 &&
                    (x.NodeType == XmlNodeType.Text || x.NodeType == XmlNodeType.SignificantWhitespace ||
                     x.NodeType == XmlNodeType.Whitespace || x.NodeType == XmlNodeType.CDATA))
                {
                    sb.Append(x.Value);
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ worksheet

        /// <summary>
        /// Read a worksheet part cell by cell into a <see cref="SheetModel"/>.
        /// </summary>
        internal static void ReadSheet(ZipReader zip, ZipEntryInfo e, List<string> sst, SheetModel sh)
        {
            using (XmlReader x = OpenXml(zip, e))
            {
                // curRow stays 0 until a row element is seen, and curCol restarts at 1 on each
                // row.
                int curRow = 0, curCol = 1;
                while (x.Read())
                {
                    if (x.NodeType != XmlNodeType.Element) continue;
                    string ln = x.LocalName;
                    if (ln == "row")
                    {
                        string r = x.GetAttribute("r");
                        int rn;
                        // A row without a usable r attribute is taken as the row after the
                        // previous one.
                        curRow = (r != null && int.TryParse(r, NumberStyles.Integer,
                                                            CultureInfo.InvariantCulture, out rn))
                                 ? rn : curRow + 1;
                        curCol = 1;
                    }
                    else if (ln == "c")
                    {
                        string cref = x.GetAttribute("r");
                        int row = curRow, col = curCol;
                        if (cref != null) ParseRef(cref, ref row, ref col);
                        // A cell appearing before any row element and without its own reference
                        // would have row 0, so it is placed in row 1.
                        if (row == 0) row = 1;
                        // A following cell without a reference goes one column to the right. After
                        // "C5", two unreferenced cells land at D5 and E5.
                        curCol = col + 1;
                        string t = x.GetAttribute("t") ?? "n";
                        // ReadCellValue leaves the cursor on the cell's end tag, so the outer loop
                        // resumes after this cell.
                        object value = ReadCellValue(x, t, sst);
                        sh.SetCell(row, col, ValueNormalizer.Normalize(value));
                    }
                }
            }
        }

        /// <summary>Read a single cell's value. Cursor lands on &lt;c&gt; at start/end.</summary>
        private static object ReadCellValue(XmlReader x, string t, List<string> sst)
        {
            // A self-closing cell has no value and returns null, and it is still passed to
            // SetCell.
            if (x.IsEmptyElement) return null;
            int depth = x.Depth;
            string vText = null;
            string isText = null;
            bool moved = false;
            while (true)
            {
                // ReadElementContentAsString already advances past the closing v tag onto the next
                // node. Reading again would skip that node, which may be the cell's own end tag,
                // and the loop would run into the next cell.
                if (!moved && !x.Read()) break;
                moved = false;
                if (x.NodeType == XmlNodeType.EndElement && x.Depth == depth) break;
                if (x.NodeType == XmlNodeType.Element)
                {
                    if (x.LocalName == "v")
                    {
                        vText = x.ReadElementContentAsString();
                        moved = true;
                    }
                    else if (x.LocalName == "is")
                    {
                        // ReadRichText stops on the closing is tag, which is deeper than the cell,
                        // so the loop keeps going to the cell's end.
                        isText = ReadRichText(x);
                    }
                }
            }
            switch (t)
            {
                case "s":   // shared string index
                    {
                        int idx;
                        // An unparsable or out-of-range index gives null rather than throwing.
                        if (vText != null && int.TryParse(vText.Trim(), NumberStyles.Integer,
                                                          CultureInfo.InvariantCulture, out idx)
                            && idx >= 0 && idx < sst.Count)
                            return sst[idx];
                        return null;
                    }
                case "inlineStr":
                    // Inline rich text wins; a bare v is the fallback.
                    return isText ?? vText;
                case "str":
                    return vText;
                case "b":
                    if (vText == null) return null;
                    // Only "1" or "true" in any case gives true; "0" or any other text gives
                    // false.
                    return vText.Trim() == "1" ||
                        vText.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                case "e":
                    return vText;
                case "d":
                    {
                        DateTime dt;
                        // An ISO date string is turned into an OLE Automation date number, the
                        // same form numeric date cells already use. RoundtripKind keeps a trailing
                        // Z or offset in the parsed kind. Unparsable text is returned as is.
                        if (vText != null && DateTime.TryParse(vText, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out dt))
                            return dt.ToOADate();
                        return vText;
                    }
                default:   // "n" or missing
                    {
                        double d;
                        // Invariant '.' decimal; no thousands separator.
                        if (vText != null && double.TryParse(vText,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture, out d))
                            return d;
                        return vText;
                    }
            }
        }

        /// <summary>"A1" → (row 1, col 1); "AA10" → (10, 27).</summary>
        private static void ParseRef(string cref, ref int row, ref int col)
        {
            // Letters form a base-26 column with A as 1: "AB3" gives 1, then 1*26+2 = 28, and row
            // 3. Lowercase letters are upper-cased first.
            int i = 0, c = 0;
            while (i < cref.Length && char.IsLetter(cref[i]))
            {
                c = c * 26 + (char.ToUpperInvariant(cref[i]) - 'A' + 1);
                i++;
            }
            // A reference with no leading letters, such as one starting with '$', leaves the
            // column unchanged. A suffix that is not a plain integer leaves the row unchanged, so
            // the cursor position is used instead.
            if (c > 0) col = c;
            int rn;
            if (i < cref.Length && int.TryParse(cref.Substring(i), NumberStyles.Integer,
                                                CultureInfo.InvariantCulture, out rn))
                row = rn;
        }
    }
}
