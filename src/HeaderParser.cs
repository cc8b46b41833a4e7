using System;
using System.Collections.Generic;
using System.Text;

namespace GmExcelIO
{
    internal static class HeaderParser
    {
        /// <summary>"  ====" / "--------" style lines (colour bands) are
        /// dropped when KeepDecorationLines is false: trimmed line consisting
        /// solely of '=', '-', '_', '*' and blanks.</summary>
        public static bool IsDecoration(string line)
        {
            if (line == null) return true;
            // Surrounding quotes are ignored, so "\"====\"" counts as decoration. A null line and
            // an empty or blank line also count as decoration.
            string t = line.Trim().Trim('"').Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c != '=' && c != '-' && c != '_' && c != '*' && c != ' ')
                    return false;
            }
            return true;
        }

        /// <summary>Splits a header line on commas, honouring double-quote
        /// delimiters: a quoted comma is content, and a doubled quote inside
        /// a quoted field is a literal quote.</summary>
        public static List<string> Split(string line)
        {
            List<string> parts = new List<string>();
            if (line == null) return parts;

            StringBuilder cur = new StringBuilder();
            bool inQuote = false;
            bool wasQuoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuote)
                {
                    if (c == '"')
                    {
                        // Inside a quoted field a doubled quote is a literal quote and a single
                        // quote ends the field. Text after the closing quote is still appended to
                        // the same field.
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            cur.Append('"');      // "" -> literal quote
                            i++;
                        }
                        else
                            inQuote = false;
                    }
                    else
                        cur.Append(c);
                }
                else if (c == '"')
                {
                    // A quote only opens a quoted field at a field start; one
                    // appearing mid-field is an ordinary character.
                    if (cur.ToString().Trim().Length == 0)
                    {
                        cur.Length = 0;
                        inQuote = true;
                        wasQuoted = true;
                    }
                    else
                        cur.Append(c);
                }
                else if (c == ',')
                {
                    parts.Add(Finish(cur, wasQuoted));
                    cur.Length = 0;
                    wasQuoted = false;
                }
                else
                    cur.Append(c);
            }
            // The last field is always added, so "a," gives two fields and an empty line gives one
            // empty field.
            parts.Add(Finish(cur, wasQuoted));
            return parts;
        }

        // A quoted field keeps its leading whitespace and only loses trailing
        // whitespace; an unquoted field trims both ends.
        private static string Finish(StringBuilder sb, bool wasQuoted)
        {
            string s = sb.ToString();
            return wasQuoted ? s.TrimEnd() : s.Trim();
        }

        /// <summary>Resolves '~' carry-forward markers ("~Total" right after
        /// "Total" merges with it) and records merged spans. A line with no
        /// commas whose first field is not a '~' marker becomes a single
        /// merged title across numCols.</summary>
        public static List<string> Resolve(string line, int row, int numCols,
                                           List<MergeSpan> merges)
        {
            List<string> parts = Split(line);

            // Single field, no delimiters: a merged title across the full width.
            if (numCols > 1 && parts.Count >= 1 && parts[0].Length > 0
                && !parts[0].StartsWith("~"))
            {
                bool allEmpty = true;
                for (int i = 1; i < parts.Count; i++)
                    if (parts[i].Length > 0) { allEmpty = false; break; }
                // This checks the raw line, so a quoted comma still prevents the full-width merge.
                if (allEmpty && line.IndexOf(',') < 0)
                {
                    merges.Add(new MergeSpan {
                        Row = row, Col1 = 1, Col2 = numCols });
                    List<string> single = new List<string>();
                    single.Add(parts[0]);
                    return single;
                }
            }

            List<string> cells = new List<string>(parts.Count);
            string last = null;          // text of the merge anchor so far
            MergeSpan span = null;
            for (int c = 0; c < parts.Count; c++)
            {
                string p = parts[c];
                int col = c + 1;
                // "~x" continues a merge only when it matches the current anchor text, compared
                // case-insensitively. "A,~A,~A" yields cells A,"","" and one span of columns 1..3.
                if (p.StartsWith("~")
                    && last != null
                    && String.Equals(p.Substring(1).Trim(), last,
                                     StringComparison.OrdinalIgnoreCase))
                {
                    cells.Add("");               // covered by the merge anchor
                    if (span == null)
                    {
                        span = new MergeSpan { Row = row, Col1 = col - 1, Col2 = col };
                        merges.Add(span);
                    }
                    else
                        span.Col2 = col;
                    continue;
                }
                // An orphaned '~' marker is dropped and the text kept.
                if (p.StartsWith("~"))
                    p = p.Substring(1).Trim();
                cells.Add(p);
                last = p;
                // Any field that is not a continuation starts a new anchor, so a later "~A" opens
                // a separate span.
                span = null;
            }
            return cells;
        }
    }
}
