/*
 * Tests of the rules that header parsing, number-format and sheet-name cleanup, value conversion
 * and sheet data access must keep, each checked by asserting the result for small, hand-traced
 * inputs. Resolve and Spans wrap HeaderParser.Resolve, so a whole merge list can be compared as
 * one "Col1-Col2" string. The tests that need a book build a fresh one, add a sheet and a header
 * line, and then call the member under test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GmExcelIO.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        private static List<string> Resolve(string line, int numCols, List<MergeSpan> merges)
        {
            return HeaderParser.Resolve(line, 1, numCols, merges);
        }

        private static string Spans(List<MergeSpan> merges)
        {
            return string.Join(" ", merges.Select(m => m.Col1 + "-" + m.Col2));
        }

        [Fact]
        public void HeaderLinesSplitOnUnquotedCommasAndMergeOnTilde()
        {
            var merges = new List<MergeSpan>();
            // The quoted fields keep their commas and turn doubled quotes into one. The unquoted
            // fields are trimmed, so " c " gives "c", and a stray quote inside x"y stays literal.
            Assert.Equal(new[] { "a, b", "say \"hi\"", "c", "x\"y" },
                Resolve("\"a, b\",\"say \"\"hi\"\"\" , c ,x\"y", 4, merges));
            Assert.Empty(merges);

            // Traced: "A,~A,~a" merges columns 1-3 and blanks the tilde fields, with the match
            // ignoring case. "B,~B" gives 4-5. The last "A" is a new field, so it records no span.
            Assert.Equal(new[] { "A", "", "", "B", "", "A" }, Resolve("A,~A,~a,B,~B,A", 6, merges));
            Assert.Equal("1-3 4-5", Spans(merges));

            // An orphan '~', whose text does not match the field before it, keeps its text.
            merges.Clear();
            Assert.Equal(new[] { "A", "B" }, Resolve("A,~B", 2, merges));
            Assert.Empty(merges);
        }

        [Fact]
        public void ASingleFieldIsAFullWidthTitleUnlessItHoldsAComma()
        {
            var merges = new List<MergeSpan>();
            // A lone field in a four-column sheet becomes a title spanning columns 1-4.
            Assert.Equal(new[] { "Title" }, Resolve("Title", 4, merges));
            Assert.Equal("1-4", Spans(merges));

            merges.Clear();
            Assert.Equal(new[] { "Title, long" }, Resolve("\"Title, long\"", 4, merges));
            // With one column there is nothing to span, so neither this call nor the quoted one
            // adds a merge.
            Assert.Equal(new[] { "Only" }, Resolve("Only", 1, merges));
            Assert.Empty(merges);
        }

        [Fact]
        public void DecorationLinesAreDroppedOnlyWhenNotKept()
        {
            // Decoration means only repeated punctuation, after trimming spaces and outer quotes.
            // The letters in "=Total=" make it a real line.
            Assert.True(HeaderParser.IsDecoration(" ==== "));
            Assert.True(HeaderParser.IsDecoration("\"-_*-\""));
            Assert.False(HeaderParser.IsDecoration("=Total="));

            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Data", 2);
            // AddHeaderLine returns whether the line was stored. Decoration lines are kept by
            // default, and once KeepDecorationLines is false they are dropped, so HeaderRows stays
            // at 1.
            Assert.True(book.AddHeaderLine(s, "-----"));
            book.KeepDecorationLines = false;
            Assert.False(book.AddHeaderLine(s, "====="));
            Assert.Equal(1, book.HeaderRows(s));
        }

        [Theory]
        [InlineData("General", null)]
        [InlineData(" fixed ", "0.00")]
        [InlineData("Standard", "#,##0.00")]
        [InlineData("Percent", "0.00%")]
        [InlineData("Scientific", "0.00E+00")]
        [InlineData("F10.3", "0.000")]
        [InlineData("(e12.5)", "0.00000E+00")]
        [InlineData("I6", "0")]
        [InlineData("F8", "0")]
        [InlineData("F30.20", "0.000000000000000")]
        [InlineData("G12.4", null)]
        [InlineData("yyyy-mm-dd hh:mm", "yyyy-mm-dd hh:mm")]
        [InlineData("[Red]#,##0.00;\"neg\"", "[Red]#,##0.00;\"neg\"")]
        [InlineData("0.00<script>", null)]
        [InlineData("[$-409]&0", null)]
        public void NumberFormatsAreNormalised(string given, string expected)
        {
            // Null means General. Fortran-style codes map to decimal places: F10.3 gives three,
            // and E12.5 keeps its exponent without the parentheses. I6 and F8 give integers, and
            // F30.20 is capped at fifteen places. G12.4 falls back to General, and so do strings
            // with markup or a locale-and-ampersand form.
            Assert.Equal(expected, XlsxWriter.NormalizeNumberFormat(given));
        }

        [Fact]
        public void OverlongNumberFormatFallsBackToGeneral()
        {
            Assert.Null(XlsxWriter.NormalizeNumberFormat(new string('0', 256)));
        }

        [Fact]
        public void SheetNamesAreSanitisedAndMadeUnique()
        {
            Assert.Equal("a_b__c____", XlsxWriter.SanitizeSheetName("a[b]:c*?/\\"));
            Assert.Equal("Sheet", XlsxWriter.SanitizeSheetName(" '' "));
            // Names are cut to Excel's 31-character limit.
            Assert.Equal(new string('x', 31), XlsxWriter.SanitizeSheetName(new string('x', 40)));

            var wb = new WorkbookModel();
            foreach (string name in new[] { new string('n', 35), new string('n', 31), "Data", "DATA", "_gm_meta" })
                wb.Sheets.Add(new SheetModel { AppName = name });
            XlsxWriter.AssignExcelNames(wb);
            // Traced: 35 n's are cut to 31. The next 31-n name clashes, so it is cut to 29 to
            // leave room for "~2". "DATA" clashes with "Data" regardless of case. "_gm_meta" is
            // renamed even with no earlier clash, so that name is reserved.
            Assert.Equal(new[] { new string('n', 31), new string('n', 29) + "~2", "Data", "DATA~2", "_gm_meta~2" },
                wb.Sheets.Select(s => s.ExcelName));
        }

        [Fact]
        public void ValuesAreNormalised()
        {
            Assert.Equal(3.0, ValueNormalizer.Normalize(3));
            Assert.Equal(2.5, ValueNormalizer.Normalize(2.5m));
            Assert.Null(ValueNormalizer.Normalize(float.NaN));
            Assert.Null(ValueNormalizer.Normalize(double.PositiveInfinity));
            Assert.Null(ValueNormalizer.Normalize(""));
            Assert.Null(ValueNormalizer.Normalize(DBNull.Value));
            Assert.Null(ValueNormalizer.Normalize(Missing.Value));
            // Dates become OLE serial numbers, where 1900-01-01 is 2.0.
            Assert.Equal(2.0, ValueNormalizer.Normalize(new DateTime(1900, 1, 1)));
            Assert.Equal("x", ValueNormalizer.Normalize('x'));
        }

        [Fact]
        public void CommentRowFlagsFollowVbTruth()
        {
            var book = new ExcelBook();
            int s = book.AddSheet("Data", 1);
            book.AddHeaderLine(s, "A");
            // The first six flags count as true. The rest, including a plain object, do not.
            object[] flags = { true, "yes", " x ", "2", 1, -1.5, false, "0", "no", "", DBNull.Value, null, new object() };
            book.SetCommentRows(s, flags);
            // Data starts below the one header row, so flag i marks row i + 2.
            Assert.Equal(new[] { 2, 3, 4, 5, 6, 7 }, book.Model.Sheets[0].CommentRows.OrderBy(r => r));

            // A value that is not an array leaves no comment rows.
            book.SetCommentRows(s, "not an array");
            Assert.Empty(book.Model.Sheets[0].CommentRows);
        }

        [Fact]
        public void CommentColourSwapsBetweenOleAndRgb()
        {
            var book = new ExcelBook();
            Assert.Equal(0x808080, book.CommentFontColor);
            book.CommentFontColor = 0x00A0B0C0;
            // The OLE value stores BGR, so its bytes are swapped to RGB for the model.
            Assert.Equal(0xC0B0A0, book.Model.CommentFontRgb);
            Assert.Equal(0x00A0B0C0, book.CommentFontColor);
            // A system colour index has the top bit set and leaves the colour as it was.
            book.CommentFontColor = unchecked((int)0x80000008);
            Assert.Equal(0x00A0B0C0, book.CommentFontColor);
        }

        [Fact]
        public void DataExtentFollowsSkipRowsAndNumCols()
        {
            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Data", 2);
            book.AddHeaderLine(s, "A,B");
            book.SetData(s, new object[,] { { 1.0, 2.0, null }, { 3.0, null, null }, { null, null, 9.0 } });

            // The count is the header rows plus the last used data row, less the skip, floored at
            // zero. With two columns, row 3 looks empty, so 1+2-1 = 2. With all columns it is
            // 1+3-1 = 3, a skip of -5 clamps to 0 and gives 4, and a skip of 4 gives 0 and a null
            // array.
            Assert.Equal(2, book.DataRowCount(s, 1, 2));
            Assert.Equal(3, book.DataRowCount(s, 1, 0));
            Assert.Equal(4, book.DataRowCount(s, -5, 0));
            Assert.Equal(0, book.DataRowCount(s, 4, 0));
            Assert.Null(book.GetData(s, 4, 0));

            Array all = (Array)book.GetData(s, 1, 0);
            // The returned array is one-based, so (3,3) is the last cell.
            Assert.Equal(new[] { 1, 1 }, new[] { all.GetLowerBound(0), all.GetLowerBound(1) });
            Assert.Equal(new[] { 3, 3 }, new[] { all.GetLength(0), all.GetLength(1) });
            Assert.Equal(9.0, all.GetValue(3, 3));
            // Skipping two rows with one column leaves only the second data row.
            Assert.Equal(new object[] { 3.0 }, Files.Row(book.GetData(s, 2, 1), 1));
        }
    }
}
