using System.Collections.Generic;

namespace GmExcelIO
{
    /// <summary>A horizontal merge: one row, columns Col1..Col2 inclusive.</summary>
    internal sealed class MergeSpan
    {
        public int Row;
        public int Col1;
        public int Col2;
    }

    /// <summary>
    /// One sheet's in-memory model. Cells are keyed by row*2^20+col (row,col
    /// 1-based) so sparse form sheets stay compact; SetData replaces the data
    /// area wholesale, so widths need not be pre-declared.
    /// </summary>
    internal sealed class SheetModel
    {
        public string AppName;        // as passed to AddSheet (matching key)
        public string ExcelName;      // workbook tab name
        public int   NumCols;
        public int   HeaderRows = -1; // -1 until known
        public int   MaxRow;
        public int   MaxCol;

        /// <summary>
        /// Key layout is row &lt;&lt; 20 | col, with col held to 1..2^20-1. Row 3, col 2 gives
        /// 3145730.
        /// </summary>
        public static long Key(int row, int col)
        {
            return (((long)row) << 20) | (uint)col;
        }

        public void SetCell(int row, int col, object value)
        {
            // Rows or columns below 1 are ignored without error. A null value deletes the cell but
            // does not shrink MaxRow or MaxCol.
            if (row < 1 || col < 1) return;
            long k = Key(row, col);
            if (value == null)
            {
                Cells.Remove(k);
                return;
            }
            Cells[k] = value;
            if (row > MaxRow) MaxRow = row;
            if (col > MaxCol) MaxCol = col;
        }

        public object GetCell(int row, int col)
        {
            object v;
            return Cells.TryGetValue(Key(row, col), out v) ? v : null;
        }

        public readonly Dictionary<int, List<string>> HeaderLines =
            new Dictionary<int, List<string>>(); // header row number -> per-col text
        public readonly List<MergeSpan> Merges = new List<MergeSpan>();
        public readonly Dictionary<long, object> Cells =
            new Dictionary<long, object>();      // data content
        public readonly HashSet<int> CommentRows = new HashSet<int>(); // greyed rows
        public readonly Dictionary<int, double> ColWidths =
            new Dictionary<int, double>();       // 1-based col -> width (chars)
        public readonly Dictionary<int, string> ColFormats =
            new Dictionary<int, string>();       // 1-based col -> Excel format code
        public readonly HashSet<int> HiddenCols = new HashSet<int>(); // 1-based
    }
}
