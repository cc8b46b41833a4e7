using System;
using System.Collections.Generic;

namespace GmExcelIO
{
    /// <summary>
    /// Style indices shared by the sheet writers. Cell XF 0 is the default.
    /// </summary>
    internal sealed class StyleMap
    {
        public int Header;
        public int MetaBold;
        public int CommentPlain;  // comment-row XF, no column format
        public Dictionary<string, int> FmtXf = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> FmtXfComment = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>XF for one data cell: optional column format, in its comment variant on comment rows.</summary>
        public int DataXf(SheetModel sh, int row, int col)
        {
            // On comment rows the comment variant of the style is used, with or without a column
            // format.
            bool comment = sh.CommentRows.Contains(row);
            string fmt;
            if (sh.ColFormats.TryGetValue(col, out fmt))
            {
                // Assumes every format listed in ColFormats was registered in both dictionaries; a
                // missing key throws KeyNotFoundException.
                return comment ? FmtXfComment[fmt] : FmtXf[fmt];
            }
            // Zero is the default cell XF.
            return comment ? CommentPlain : 0;
        }
    }
}
