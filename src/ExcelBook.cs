/*
 * Exposes a COM-visible workbook that a VB6 client fills sheet by sheet and saves as .xlsx, or
 * opens from .xlsx or .xls and reads back as 1-based Variant arrays. Every call works on the one
 * WorkbookModel held in _wb, and NewBook and Open replace it. Sheets are addressed by 1-based
 * index. Header lines must come before SetData, because data rows start right after HeaderRows.
 * Open folds the _GM_META sheet back into book metadata and per-sheet header counts. SaveMerge
 * hands the model to XlsxMerger when the target file already exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GmExcelIO
{
    [Guid("A8BD27B3-5378-4A3F-B3B9-07A15327782B")]
    [ProgId("GmExcelIO.ExcelBook")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IExcelBook))]
    [ComVisible(true)]
    public sealed class ExcelBook : IExcelBook
    {
        private WorkbookModel _wb = new WorkbookModel();
        /// <summary>
        /// Read only by AddHeaderLine. When it is false, decoration lines are refused instead of
        /// becoming header rows.
        /// </summary>
        private bool _keepDecoration = true;

        public ExcelBook() { }

        public string Version
        {
            get { return typeof(ExcelBook).Assembly.GetName().Version.ToString(); }
        }

        public bool KeepDecorationLines
        {
            get { return _keepDecoration; }
            set { _keepDecoration = value; }
        }

        // ----- workbook lifecycle -----

        public void NewBook()
        {
            _wb = new WorkbookModel();
        }

        /// <summary>
        /// Returns the new sheet's 1-based index, which is the form every per-sheet method expects.
        /// A negative numCols becomes 0, and duplicate names are accepted; FindSheet then returns
        /// the first of them.
        /// </summary>
        public int AddSheet(string appSheetName, int numCols)
        {
            if (String.IsNullOrEmpty(appSheetName))
                throw new ArgumentException("Sheet name must not be empty.");

            SheetModel sh = new SheetModel();
            sh.AppName = appSheetName;
            // Starts at 0 instead of the model's -1, so header lines count from row 1, and data
            // starts at row 1 if no header is added.
            sh.HeaderRows = 0;
            sh.NumCols = Math.Max(0, numCols);
            _wb.Sheets.Add(sh);
            return _wb.Sheets.Count;
        }

        public bool AddHeaderLine(int sheet, string headerLine)
        {
            SheetModel sh = Sheet(sheet);
            // Once SetData has stored a cell below the headers, MaxRow exceeds HeaderRows. A
            // further header row would then take the row number of the first data row.
            if (sh.MaxRow > sh.HeaderRows)
                throw new InvalidOperationException(
                    "AddHeaderLine must be called before SetData.");
            if (!KeepDecorationLines && HeaderParser.IsDecoration(headerLine))
                return false;

            int row = sh.HeaderRows + 1;
            // Resolve may add spans to sh.Merges for this row. For example, "Total,~Total" merges
            // columns 1..2, and a comma-free title spans 1..NumCols when NumCols is over 1.
            sh.HeaderLines[row] = HeaderParser.Resolve(
                headerLine ?? "", row, sh.NumCols, sh.Merges);
            sh.HeaderRows = row;
            return true;
        }

        public void SetData(int sheet, object data)
        {
            SheetModel sh = Sheet(sheet);

            // Replace any previous data area wholesale (SetData is the
            // authoritative data extent).
            List<long> keys = new List<long>(sh.Cells.Keys);
            // The row sits in the key's high bits (row << 20 | col), so this drops every cell
            // below the headers and keeps the rest. With HeaderRows -1, every cell goes. Keys are
            // copied first because the dictionary can't change during enumeration.
            foreach (long k in keys)
                if ((int)(k >> 20) > sh.HeaderRows)
                    sh.Cells.Remove(k);
            // SetCell rebuilds both maxima as values arrive, so after a null or DBNull argument
            // they stay 0 and AddHeaderLine is allowed again.
            sh.MaxRow = 0;
            sh.MaxCol = 0;

            if (data == null || data is DBNull) return;

            Array a = data as Array;
            if (a == null)
                throw new ArgumentException(
                    "SetData expects a 2-D array (Variant array from VB6).");

            // Data starts on the first row after the headers, whatever the array's lower bounds
            // are. A VB6 (1..3, 1..2) array with 2 header rows fills rows 3..5, columns 1..2. An
            // unknown count (-1, a sheet opened without metadata) means no header rows, as in Save.
            int r0 = Math.Max(0, sh.HeaderRows) + 1;
            // Positions are rebased to the lower bounds: element (r, c) lands at row r0 + r - rl
            // and column 1 + c - cl, so 0-based and 1-based arrays give the same cells. A null
            // after normalizing stores no cell.
            if (a.Rank == 2)
            {
                int rl = a.GetLowerBound(0), ru = a.GetUpperBound(0);
                int cl = a.GetLowerBound(1), cu = a.GetUpperBound(1);
                for (int r = rl; r <= ru; r++)
                    for (int c = cl; c <= cu; c++)
                        sh.SetCell(r0 + (r - rl), 1 + (c - cl),
                                   ValueNormalizer.Normalize(a.GetValue(r, c)));
            }
            else if (a.Rank == 1)
            {
                int cl = a.GetLowerBound(0), cu = a.GetUpperBound(0);
                for (int c = cl; c <= cu; c++)
                    sh.SetCell(r0, 1 + (c - cl),
                               ValueNormalizer.Normalize(a.GetValue(c)));
            }
            else
            {
                throw new ArgumentException(
                    "SetData expects a 1-D or 2-D array.");
            }
        }

        /// <summary>
        /// Overwrites one header cell of a row that already exists. The row's list is padded with
        /// empty strings up to col, so setting column 5 of a 2-field row leaves 5 entries. Merge
        /// spans are not touched.
        /// </summary>
        public void SetHeaderCell(int sheet, int headerRow, int col, string text)
        {
            SheetModel sh = Sheet(sheet);
            CheckCol(col);
            // Valid rows are those counted by HeaderRows. With -1, from a file opened without
            // metadata, every row is rejected.
            if (headerRow < 1 || headerRow > sh.HeaderRows)
                throw new ArgumentOutOfRangeException(
                    "headerRow", "Header row " + headerRow + " is out of range " +
                    "1.." + sh.HeaderRows + ".");

            List<string> parts;
            if (!sh.HeaderLines.TryGetValue(headerRow, out parts))
            {
                parts = new List<string>();
                sh.HeaderLines[headerRow] = parts;
            }
            while (parts.Count < col) parts.Add("");
            parts[col - 1] = text ?? "";
        }

        /// <summary>
        /// Replaces the comment-row set. Flag i marks sheet row HeaderRows + 1 + (i - lower bound);
        /// for example, with 2 header rows, a VB (1..3) array covers rows 3..5.
        /// </summary>
        public void SetCommentRows(int sheet, object flags)
        {
            SheetModel sh = Sheet(sheet);
            sh.CommentRows.Clear();

            // Null (omitted optional argument) or any non-array means: clear.
            Array a = flags as Array;
            if (a == null || a.Rank != 1) return;

            int lo = a.GetLowerBound(0);
            for (int i = lo; i <= a.GetUpperBound(0); i++)
                if (IsTrue(a.GetValue(i)))
                    sh.CommentRows.Add(Math.Max(0, sh.HeaderRows) + 1 + (i - lo));
        }

        /// <summary>
        /// VB-style truth test. A string that parses as an invariant number counts when nonzero
        /// ("0.0" false, "2" true); otherwise Y, YES, TRUE, X or C in any case counts. Other values
        /// are converted to double, and a failed conversion is false.
        /// </summary>
        private static bool IsTrue(object v)
        {
            if (v == null || v is DBNull) return false;
            if (v is bool) return (bool)v;
            if (v is string)
            {
                string s = ((string)v).Trim();
                if (s.Length == 0) return false;
                double d;
                if (Double.TryParse(s, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out d))
                    return d != 0;
                string u = s.ToUpperInvariant();
                return u == "Y" || u == "YES" || u == "TRUE" || u == "X" || u == "C";
            }
            try
            {
                return Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
            }
            catch { return false; }
        }

        public int CommentFontColor
        {
            // VB6/OLE colour long (&H00BBGGRR) <-> internal HTML-style sRGB.
            get
            {
                int rgb = _wb.CommentFontRgb;
                // Swaps the low and high bytes, so 0x123456 reads as 0x563412. The swap is its own
                // inverse, so the getter and setter use the same formula.
                return ((rgb & 0xFF) << 16) | (rgb & 0x00FF00) | ((rgb >> 16) & 0xFF);
            }
            set
            {
                if ((value & unchecked((int)0x80000000)) != 0)
                    return; // Excel colour index - ignore, keep current RGB
                _wb.CommentFontRgb = ((value & 0xFF) << 16) | (value & 0x00FF00)
                                     | ((value >> 16) & 0xFF);
            }
        }

        public void SetColumnWidth(int sheet, int col, double widthChars)
        {
            SheetModel sh = Sheet(sheet);
            CheckCol(col);
            // NaN needs its own test, because both NaN < 0 and NaN > 255 are false and it would
            // otherwise be stored.
            if (Double.IsNaN(widthChars) || widthChars < 0) widthChars = 0;
            if (widthChars > 255) widthChars = 255; // Excel's own ceiling
            sh.ColWidths[col] = widthChars;
        }

        public void SetColumnFormat(int sheet, int col, string numberFormat)
        {
            SheetModel sh = Sheet(sheet);
            CheckCol(col);
            string f = XlsxWriter.NormalizeNumberFormat(numberFormat);
            if (f == null) sh.ColFormats.Remove(col);
            else sh.ColFormats[col] = f;
        }

        public void SetColumnHidden(int sheet, int col, bool hidden)
        {
            SheetModel sh = Sheet(sheet);
            CheckCol(col);
            if (hidden) sh.HiddenCols.Add(col);
            else sh.HiddenCols.Remove(col);
        }

        public void SetMeta(string key, string value)
        {
            _wb.SetMeta(key, value);
        }

        public void Save(string path)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path must not be empty.");
            if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                // Legacy binary .xls is not writable: refuse,
                // never silently mislabel.
                throw new ArgumentException(
                    "Only .xlsx output is supported: " + path);
            // The path is made absolute here, so a relative path resolves against the process's
            // current directory at the time of this call.
            XlsxWriter.Save(_wb, System.IO.Path.GetFullPath(path));
        }

        /// <summary>
        /// Writes a fresh file when none exists. Otherwise it updates the existing file through
        /// XlsxMerger, and refuses a file without the ZIP signature instead of overwriting it.
        /// </summary>
        public void SaveMerge(string path)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path must not be empty.");
            if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "Only .xlsx files can be updated: " + path);
            string full = System.IO.Path.GetFullPath(path);
            if (!System.IO.File.Exists(full))
            {
                // Nothing downstream to preserve: fresh save.
                XlsxWriter.Save(_wb, full);
                return;
            }
            if (!IsZip(full))
            {
                throw new System.IO.InvalidDataException(
                    "\"" + full + "\" is not an Excel 2007+ workbook (.xlsx), " +
                    "so it cannot be updated.");
            }
            XlsxMerger.Merge(_wb, full);
        }

        /// <summary>Shared access to the in-memory workbook model.</summary>
        internal WorkbookModel Model { get { return _wb; } }

        public void Open(string path)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentException("Path must not be empty.");
            if (!System.IO.File.Exists(path))
                throw new System.IO.FileNotFoundException(
                    "File not found: " + path, path);

            List<SheetModel> sheets;
            // The reader is chosen by the first four bytes, not the extension, so an .xls file
            // renamed to .xlsx still goes to XlsReader.
            if (IsZip(path))
                sheets = XlsxReader.Read(path);   // .xlsx / .xlsm (zip)
            else
                sheets = XlsReader.Read(path);    // legacy BIFF .xls

            // Re-hydrate: lift the hidden _GM_META sheet into the book
            // metadata and back into matching sheets.
            WorkbookModel wb = new WorkbookModel();
            SheetModel meta = null;
            foreach (SheetModel sh in sheets)
            {
                // The meta sheet is matched by tab name, ignoring case, and is kept out of Sheets.
                // If several tabs match, the last one is used.
                if (String.Equals(sh.ExcelName, WorkbookModel.MetaSheetName,
                                  StringComparison.OrdinalIgnoreCase))
                    meta = sh;
                else
                    wb.Sheets.Add(sh);
            }
            if (meta != null) ApplyMeta(wb, meta);

            // Only commit after a fully successful parse (previous workbook
            // is untouched on failure).
            _wb = wb;
        }

        /// <summary>True if the file starts with the ZIP "PK\x03\x04" magic
        /// (i.e. it is an .xlsx/.xlsm OOXML package). Otherwise it is a
        /// legacy BIFF compound .xls.</summary>
        private static bool IsZip(string path)
        {
            // FileShare.ReadWrite lets the check run while another process writes the file. A file
            // shorter than four bytes counts as not ZIP.
            using (System.IO.FileStream fs = new System.IO.FileStream(
                path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                byte[] sig = new byte[4];
                return fs.Read(sig, 0, 4) == 4
                       && sig[0] == 0x50 && sig[1] == 0x4B   // 'P','K'
                       && sig[2] == 0x03 && sig[3] == 0x04;
            }
        }

        /// <summary>Applies the _GM_META sheet back onto the re-hydrated
        /// sheets.</summary>
        private static void ApplyMeta(WorkbookModel wb, SheetModel meta)
        {
            // Row 1 is the marker; rows 2+ are META/SHEET records.
            if (!String.Equals(Str(meta.GetCell(1, 1)), WorkbookModel.MetaSignature,
                               StringComparison.Ordinal))
                return;
            // Records are read down to MaxRow, and a row with an unknown type in column 1 is
            // skipped. A SHEET row sets HeaderRows from column 4 (-1 if not an integer) and
            // NumCols from column 5 (0 if not an integer, never negative). An empty app name keeps
            // the current AppName, and a tab with no matching sheet is ignored.
            for (int r = 2; r <= meta.MaxRow; r++)
            {
                string type = Str(meta.GetCell(r, 1));
                if (type == "META")
                {
                    string k = Str(meta.GetCell(r, 2));
                    if (k.Length > 0)
                        wb.SetMeta(k, Str(meta.GetCell(r, 3)));
                }
                else if (type == "SHEET")
                {
                    string excel = Str(meta.GetCell(r, 2));
                    foreach (SheetModel sh in wb.Sheets)
                    {
                        if (!String.Equals(sh.ExcelName, excel,
                                StringComparison.OrdinalIgnoreCase))
                            continue;
                        string app = Str(meta.GetCell(r, 3));
                        if (app.Length > 0) sh.AppName = app;
                        sh.HeaderRows = Int(meta.GetCell(r, 4), -1);
                        sh.NumCols = Math.Max(0, Int(meta.GetCell(r, 5), 0));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Doubles use round-trip "R" formatting, so a numeric 2 gives "2" and fractions keep every
        /// digit. Other values go through Convert with the invariant culture, and null gives "".
        /// </summary>
        private static string Str(object v)
        {
            if (v == null) return "";
            if (v is double)
                return ((double)v).ToString(
                    "R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static int Int(object v, int dflt)
        {
            // Numeric cells are rounded half to even (2.5 gives 2). Text must be a plain invariant
            // integer, or dflt is returned.
            if (v is double) return (int)Math.Round((double)v);
            int r;
            return Int32.TryParse(Str(v),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture, out r)
                ? r : dflt;
        }

        public int SheetCount { get { return _wb.Sheets.Count; } }

        public string SheetName(int sheet)
        {
            return Sheet(sheet).AppName;
        }

        public string ExcelSheetName(int sheet)
        {
            SheetModel sh = Sheet(sheet);
            return sh.ExcelName ?? sh.AppName;
        }

        public int FindSheet(string appSheetName)
        {
            if (appSheetName == null) return 0;
            string key = appSheetName.Trim();
            // App names are searched before tab names, both trimmed and compared ignoring case, so
            // an app-name match beats an earlier tab-name match. The result is 0 when nothing
            // matches.
            for (int i = 0; i < _wb.Sheets.Count; i++)
                if (String.Equals(_wb.Sheets[i].AppName.Trim(), key,
                                  StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            for (int i = 0; i < _wb.Sheets.Count; i++)
                if (String.Equals((_wb.Sheets[i].ExcelName ?? "").Trim(), key,
                                  StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            return 0;
        }

        public int HeaderRows(int sheet)
        {
            return Sheet(sheet).HeaderRows;
        }

        public int NumCols(int sheet)
        {
            return Sheet(sheet).NumCols;
        }

        /// <summary>
        /// Returns a (1..n, 1..width) array of the cells below skipRows, or null when there are
        /// none; empty positions stay null. For example, skipRows 2, cells on rows 3..7 and numCols
        /// 0 give 5 rows as wide as the rightmost such cell.
        /// </summary>
        public object GetData(int sheet, int skipRows, int numCols)
        {
            SheetModel sh = Sheet(sheet);
            int width, lastRow;
            Extent(sh, ref skipRows, numCols, out width, out lastRow);

            int nRows = lastRow - skipRows;
            if (nRows <= 0 || width <= 0) return null;

            // 1-based lower bounds, like ADO/VB rowset arrays: (1..n, 1..m).
            Array result = Array.CreateInstance(typeof(object),
                new int[] { nRows, width }, new int[] { 1, 1 });
            foreach (KeyValuePair<long, object> kv in sh.Cells)
            {
                // The key is decoded as in SheetModel.Key: row in the high bits, column in the low
                // 20 bits.
                int r = (int)(kv.Key >> 20);
                int c = (int)(kv.Key & 0xFFFFF);
                if (r <= skipRows || r > lastRow || c > width) continue;
                result.SetValue(kv.Value, r - skipRows, c);
            }
            return result;
        }

        /// <summary>
        /// Uses the same Extent as GetData, so it equals GetData's row count, or 0 where GetData
        /// returns null.
        /// </summary>
        public int DataRowCount(int sheet, int skipRows, int numCols)
        {
            SheetModel sh = Sheet(sheet);
            int width, lastRow;
            Extent(sh, ref skipRows, numCols, out width, out lastRow);
            return Math.Max(0, lastRow - skipRows);
        }

        /// <summary>
        /// Width is numCols when positive; otherwise it is the rightmost column below skipRows.
        /// lastRow is the lowest row holding a cell within that width, or skipRows if there is
        /// none, so rows with cells only beyond numCols are not counted.
        /// </summary>
        private static void Extent(SheetModel sh, ref int skipRows, int numCols,
                                   out int width, out int lastRow)
        {
            // The clamp reaches the caller through ref, which counts rows from the same start.
            if (skipRows < 0) skipRows = 0;
            width = numCols > 0 ? numCols : 0;
            if (width == 0)
                foreach (long k in sh.Cells.Keys)
                    if ((int)(k >> 20) > skipRows)
                        width = Math.Max(width, (int)(k & 0xFFFFF));

            lastRow = skipRows;
            foreach (long k in sh.Cells.Keys)
            {
                int r = (int)(k >> 20);
                int c = (int)(k & 0xFFFFF);
                if (r > skipRows && c <= width && r > lastRow) lastRow = r;
            }
        }

        /// <summary>
        /// An absent or null key gives "" instead of null, and lookup ignores case through the
        /// dictionary's comparer.
        /// </summary>
        public string GetMeta(string key)
        {
            string v;
            if (key == null || !_wb.Meta.TryGetValue(key, out v)) return "";
            return v;
        }

        /// <summary>
        /// Every per-sheet method calls this first, so a bad 1-based index throws before any state
        /// changes.
        /// </summary>
        private SheetModel Sheet(int sheet)
        {
            if (sheet < 1 || sheet > _wb.Sheets.Count)
                throw new ArgumentOutOfRangeException(
                    "sheet", "Sheet index " + sheet + " is out of range " +
                    "1.." + _wb.Sheets.Count + ".");
            return _wb.Sheets[sheet - 1];
        }

        private static void CheckCol(int col)
        {
            // 16384 is the .xlsx column limit, and it fits in the cell key's 20 column bits.
            if (col < 1 || col > 16384)
                throw new ArgumentOutOfRangeException(
                    "col", "Column " + col + " is out of range 1..16384.");
        }
    }
}
