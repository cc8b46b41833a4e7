using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace GmExcelIO
{
    /// <summary>
    /// Writes the model's sheets into an existing .xlsx package and keeps the rest of it: other
    /// sheets, shared strings, defined names, views, drawings and document properties are copied
    /// as they are. Only the workbook, its relationships, the content types, the styles, the
    /// model's own sheet parts and _GM_META are rewritten. Like Save, it writes
    /// <c>path + ".tmp"</c> and then replaces <c>path</c>, so a failure while writing leaves the file as it was.
    /// </summary>
    internal static class XlsxMerger
    {
        private const string WorksheetRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";
        private const string WorksheetCt = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";

        public static void Merge(WorkbookModel wb, string path)
        {
            // The names decide which workbook sheet each model sheet replaces, so they are
            // assigned first, exactly as Save assigns them.
            XlsxWriter.AssignExcelNames(wb);

            string tmp = path + ".tmp";
            if (File.Exists(tmp)) File.Delete(tmp);

            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var zip = new ZipReader(fs))
            {
                string wbPath = XlsxReader.FindWorkbookPart(zip);
                string wbDir;
                string relsPath = XlsxReader.RelsPath(wbPath, out wbDir);
                Dictionary<string, string> rels = XlsxReader.ReadRels(zip, relsPath, wbDir);
                string stylesPath;
                if (!rels.TryGetValue("#styles", out stylesPath))
                    throw new InvalidDataException("\"" + path + "\" has no styles part, so it cannot be updated.");

                XmlDocument book = Load(zip, wbPath), relDoc = Load(zip, relsPath);
                XmlDocument types = Load(zip, "[Content_Types].xml"), styles = Load(zip, stylesPath);
                XmlElement sheets = book.DocumentElement["sheets", XlsxWriter.NsMain];
                var tabs = new List<XmlElement>();
                foreach (XmlNode n in sheets.ChildNodes)
                    if (n is XmlElement && n.LocalName == "sheet") tabs.Add((XmlElement)n);

                // The workbook's view stays as it is, so the sheet it shows keeps its tab
                // selected when its part is rewritten.
                XmlElement view = book.DocumentElement["bookViews", XlsxWriter.NsMain];
                view = view == null ? null : view["workbookView", XlsxWriter.NsMain];
                int activeTab;
                if (view == null || !int.TryParse(view.GetAttribute("activeTab"), NumberStyles.Integer, CultureInfo.InvariantCulture, out activeTab))
                    activeTab = 0;

                int nextSheetId = 1;
                foreach (XmlElement t in tabs)
                {
                    int id;
                    if (int.TryParse(t.GetAttribute("sheetId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id >= nextSheetId)
                        nextSheetId = id + 1;
                }

                StyleMap map = AppendStyles(styles.DocumentElement, wb);
                // Parts to write instead of their old content, keyed by part name; the ones the
                // package lacks are also listed in added, in the order they were made.
                var rewrite = new Dictionary<string, Action<Stream>>(StringComparer.OrdinalIgnoreCase);
                var added = new List<string>();
                XmlElement metaTab = Tab(tabs, WorkbookModel.MetaSheetName);

                foreach (SheetModel sh in wb.Sheets)
                {
                    SheetModel model = sh;
                    XmlElement tab = Tab(tabs, sh.ExcelName);
                    string part;
                    bool selected = false;
                    if (tab != null && rels.TryGetValue(tab.GetAttribute("id", XlsxWriter.NsRel), out part))
                        selected = tabs.IndexOf(tab) == activeTab;
                    else
                        // A new sheet goes before _GM_META, which stays the last tab.
                        part = AddSheet(zip, book, relDoc, types, wbDir, rels, rewrite, added, sh.ExcelName, nextSheetId++, null, metaTab);
                    rewrite[part] = delegate(Stream s) { XlsxWriter.WriteSheetXml(s, model, map, selected); };
                }

                // Sheets that are still in the workbook but not in the model keep their SHEET
                // rows, so that Open still restores their header rows and app names.
                var extraSheetRows = new List<object[]>();
                string metaPart;
                if (metaTab != null && rels.TryGetValue(metaTab.GetAttribute("id", XlsxWriter.NsRel), out metaPart))
                {
                    var old = new SheetModel();
                    XlsxReader.ReadSheet(zip, zip.GetEntry(metaPart), XlsxReader.ReadSharedStrings(zip, rels, wbDir), old);
                    for (int r = 2; r <= old.MaxRow; r++)
                    {
                        string excel = old.GetCell(r, 2) as string;
                        if (!"SHEET".Equals(old.GetCell(r, 1)) || excel == null || Tab(tabs, excel) == null
                            || wb.Sheets.Exists(delegate(SheetModel m) { return string.Equals(m.ExcelName, excel, StringComparison.OrdinalIgnoreCase); }))
                            continue;
                        extraSheetRows.Add(new object[] { "SHEET", excel, old.GetCell(r, 3), old.GetCell(r, 4), old.GetCell(r, 5) });
                    }
                }
                else
                    metaPart = AddSheet(zip, book, relDoc, types, wbDir, rels, rewrite, added, WorkbookModel.MetaSheetName, nextSheetId++, "veryHidden", null);
                List<object[]> lines = XlsxWriter.MetaLines(wb, extraSheetRows);
                rewrite[metaPart] = delegate(Stream s) { XlsxWriter.WriteMetaSheetXml(s, lines, map); };

                rewrite[wbPath] = Saver(book);
                rewrite[relsPath] = Saver(relDoc);
                rewrite["[Content_Types].xml"] = Saver(types);
                rewrite[stylesPath] = Saver(styles);

                using (var outFs = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite))
                using (var outZip = new ZipWriter(outFs))
                {
                    foreach (ZipEntryInfo e in zip.Entries)
                    {
                        Action<Stream> write;
                        using (Stream dst = outZip.CreateEntry(e.FullName))
                        {
                            if (rewrite.TryGetValue(e.FullName, out write)) write(dst);
                            else using (Stream src = zip.Open(e)) src.CopyTo(dst);
                        }
                    }
                    foreach (string name in added)
                        using (Stream dst = outZip.CreateEntry(name)) rewrite[name](dst);
                }
            }
            // The source is closed by now, so it can be replaced.
            XlsxWriter.ReplaceFile(tmp, path);
        }

        private static XmlDocument Load(ZipReader zip, string part)
        {
            ZipEntryInfo e = zip.GetEntry(part);
            if (e == null) throw new InvalidDataException("Workbook part missing: " + part);
            // Whitespace is kept so that the parts that are only extended stay as they were.
            var doc = new XmlDocument { PreserveWhitespace = true };
            using (XmlReader x = XlsxReader.OpenXml(zip, e)) doc.Load(x);
            return doc;
        }

        private static Action<Stream> Saver(XmlDocument doc)
        {
            return delegate(Stream s)
            {
                XmlWriter w = XlsxWriter.NewXml(s);
                doc.DocumentElement.WriteTo(w);
                XlsxWriter.Finish(w);
            };
        }

        private static XmlElement Tab(List<XmlElement> tabs, string name)
        {
            // Excel compares sheet names ignoring case.
            foreach (XmlElement t in tabs)
                if (string.Equals(t.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        /// <summary>A child element in the parent's namespace and prefix, inserted before
        /// <paramref name="before"/> or, when that is null, appended.</summary>
        private static XmlElement Elem(XmlNode parent, string name, XmlNode before, params string[] attrs)
        {
            XmlElement e = parent.OwnerDocument.CreateElement(parent.Prefix, name, parent.NamespaceURI);
            for (int i = 0; i + 1 < attrs.Length; i += 2) e.SetAttribute(attrs[i], attrs[i + 1]);
            parent.InsertBefore(e, before);
            return e;
        }

        /// <summary>
        /// Makes a new worksheet part with its relationship, content-type override and sheet
        /// entry, and returns the part name. Part names and rIds take the first free number.
        /// </summary>
        private static string AddSheet(ZipReader zip, XmlDocument book, XmlDocument relDoc, XmlDocument types, string wbDir,
            Dictionary<string, string> rels, Dictionary<string, Action<Stream>> rewrite, List<string> added,
            string name, int sheetId, string state, XmlNode before)
        {
            string part;
            int n = 1;
            while (zip.GetEntry(part = wbDir + "worksheets/sheet" + n + ".xml") != null || rewrite.ContainsKey(part)) n++;
            int k = 1;
            while (rels.ContainsKey("rId" + k)) k++;
            string rid = "rId" + k;
            rels[rid] = part;
            rewrite[part] = null;
            added.Add(part);

            Elem(relDoc.DocumentElement, "Relationship", null, "Id", rid, "Type", WorksheetRel, "Target", part.Substring(wbDir.Length));
            Elem(types.DocumentElement, "Override", null, "PartName", "/" + part, "ContentType", WorksheetCt);
            XmlElement sheets = book.DocumentElement["sheets", XlsxWriter.NsMain];
            XmlElement tab = Elem(sheets, "sheet", before, "name", XlsxWriter.Clean(name), "sheetId", sheetId.ToString(CultureInfo.InvariantCulture));
            if (state != null) tab.SetAttribute("state", state);
            // The r:id attribute takes the prefix the workbook already declares for it.
            string prefix = book.DocumentElement.GetPrefixOfNamespace(XlsxWriter.NsRel);
            XmlAttribute id = book.CreateAttribute(prefix.Length > 0 ? prefix : "r", "id", XlsxWriter.NsRel);
            id.Value = rid;
            tab.Attributes.Append(id);
            return part;
        }

        /// <summary>
        /// Appends the fonts, fill, border, number formats and cell xfs that the written sheets
        /// use to the workbook's own styles, and returns their indices. Nothing already there
        /// moves, so each s= index in the kept sheets still means what it meant.
        /// </summary>
        private static StyleMap AppendStyles(XmlElement root, WorkbookModel wb)
        {
            List<string> fmts = XlsxWriter.DistinctFormats(wb);
            var fmtIds = new Dictionary<string, int>(StringComparer.Ordinal);
            if (fmts.Count > 0)
            {
                // numFmts must be the first child of the style sheet.
                XmlElement numFmts = root["numFmts", XlsxWriter.NsMain] ?? (XmlElement)root.PrependChild(root.OwnerDocument.CreateElement(root.Prefix, "numFmts", XlsxWriter.NsMain));
                // Custom ids start at 164 and stay above every id the workbook already uses.
                int next = 164;
                foreach (XmlNode n in numFmts.ChildNodes)
                {
                    int id;
                    if (n is XmlElement && int.TryParse(((XmlElement)n).GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id >= next)
                        next = id + 1;
                }
                foreach (string f in fmts) fmtIds[f] = next++;
                Append(root, "numFmts", delegate(XmlWriter w) { foreach (string f in fmts) XlsxWriter.NumFmt(w, fmtIds[f], f); });
            }

            int bold = Append(root, "fonts", delegate(XmlWriter w)
            {
                XlsxWriter.Font(w, true, null);
                XlsxWriter.Font(w, false, XlsxWriter.Rgb(wb.CommentFontRgb));
            });
            int comment = bold + 1;
            int grey = Append(root, "fills", delegate(XmlWriter w) { XlsxWriter.PatternFill(w, "solid", "FFD9D9D9"); });
            int thin = Append(root, "borders", delegate(XmlWriter w) { XlsxWriter.Border(w, true); });
            // The same xfs as Save writes: header, meta bold, comment plain, then one per format
            // in the plain font and one per format in the comment font.
            int header = Append(root, "cellXfs", delegate(XmlWriter w)
            {
                XlsxWriter.Xf(w, 0, bold, grey, thin, true, true);
                XlsxWriter.Xf(w, 0, bold, 0, 0, false, true);
                XlsxWriter.Xf(w, 0, comment, 0, 0, false, true);
                foreach (string f in fmts) XlsxWriter.Xf(w, fmtIds[f], 0, 0, 0, false, true);
                foreach (string f in fmts) XlsxWriter.Xf(w, fmtIds[f], comment, 0, 0, false, true);
            });

            var map = new StyleMap { Header = header, MetaBold = header + 1, CommentPlain = header + 2 };
            foreach (string f in fmts) map.FmtXf[f] = header + 3 + map.FmtXf.Count;
            foreach (string f in fmts) map.FmtXfComment[f] = header + 3 + fmts.Count + map.FmtXfComment.Count;
            return map;
        }

        /// <summary>Appends to one list of the style sheet, updates its count and returns the
        /// index of the first element appended.</summary>
        private static int Append(XmlElement root, string list, Action<XmlWriter> write)
        {
            XmlElement e = root[list, XlsxWriter.NsMain];
            if (e == null) throw new InvalidDataException("The styles part has no " + list + ".");
            int first = Count(e);
            using (XmlWriter w = e.CreateNavigator().AppendChild()) write(w);
            e.SetAttribute("count", Count(e).ToString(CultureInfo.InvariantCulture));
            return first;
        }

        private static int Count(XmlElement e)
        {
            int n = 0;
            foreach (XmlNode c in e.ChildNodes) if (c is XmlElement) n++;
            return n;
        }
    }
}
