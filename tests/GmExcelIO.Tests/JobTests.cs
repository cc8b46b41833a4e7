/*
 * xUnit tests that call IExcelBook the way a COM host does and then check the result in two ways.
 * One is to open the saved file in a fresh ExcelBook and compare GetData rows; the other is to
 * read the package's XML parts through Files. Each test writes into its own new temporary folder,
 * and the prepared inputs come from the Data folder beside the test assembly. GetData and
 * DataRowCount take a sheet, a number of top rows to skip and a column count, and GetData returns
 * a 1-based array.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GmExcelIO.Tests
{
    /// <summary>One test for each job of IExcelBook, called as a COM host calls it.</summary>
    public class JobTests
    {
        private static readonly XNamespace M = Files.Main;

        [Fact]
        public void VersionIsTheAssemblyVersion()
        {
            IExcelBook book = new ExcelBook();
            Assert.Equal(typeof(ExcelBook).Assembly.GetName().Version.ToString(), book.Version);
            // The version must have four dotted numeric parts, the form of an assembly version.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", book.Version);
        }

        [Fact]
        public void SaveWritesHeadersDataAndMerges()
        {
            string path = Path.Combine(Files.NewFolder(), "book.xlsx");
            IExcelBook book = new ExcelBook();
            book.NewBook();
            int s = book.AddSheet("Loads", 3);
            // A one-cell header line in a three-column sheet is merged across the row, giving the
            // A1:C1 asserted below.
            Assert.True(book.AddHeaderLine(s, "Load table"));
            // The tilde cell reads back as null and is merged with the cell to its left, which
            // gives B2:C2.
            Assert.True(book.AddHeaderLine(s, "Name,Value,~Value"));
            // This replaces header row 2, column 1, so "Name" reads back as "Label".
            book.SetHeaderCell(s, 2, 1, "Label");
            // A VB array: lower bounds 1 in both dimensions.
            Array data = Array.CreateInstance(typeof(object), new[] { 2, 3 }, new[] { 1, 1 });
            data.SetValue("first", 1, 1);
            data.SetValue(12.5, 1, 2);
            data.SetValue(true, 1, 3);
            // The int 7 is stored as a number and reads back as the double 7.0.
            data.SetValue(7, 2, 1);
            // A DateTime is stored as its OLE Automation date number and comes back as that
            // double, not as a DateTime.
            data.SetValue(new DateTime(2024, 3, 1), 2, 2);
            // DBNull leaves the cell empty, so it reads back as null.
            data.SetValue(DBNull.Value, 2, 3);
            book.SetData(s, data);
            int row = book.AddSheet("Row", 2);
            // A one-dimensional array with lower bound 5 is taken as a single row; it comes back
            // as "only", false.
            Array one = Array.CreateInstance(typeof(object), new[] { 2 }, new[] { 5 });
            one.SetValue("only", 5);
            one.SetValue(false, 6);
            book.SetData(row, one);
            book.Save(path);

            IExcelBook back = new ExcelBook();
            back.Open(path);
            // Skipping 0 rows returns both header lines as rows 1 and 2, ahead of the data rows.
            object all = back.GetData(1, 0, 3);
            Assert.Equal(new object[] { "Load table", null, null }, Files.Row(all, 1));
            Assert.Equal(new object[] { "Label", "Value", null }, Files.Row(all, 2));
            Assert.Equal(new object[] { "first", 12.5, true }, Files.Row(all, 3));
            Assert.Equal(new object[] { 7.0, new DateTime(2024, 3, 1).ToOADate(), null }, Files.Row(all, 4));
            Assert.Equal(new object[] { "only", false }, Files.Row(back.GetData(2, 0, 2), 1));

            // The merges are read straight from the first sheet's part, in the order they were
            // written.
            var merges = Files.Part(path, "xl/worksheets/sheet1.xml").Descendants(M + "mergeCell")
                .Select(m => (string)m.Attribute("ref"));
            Assert.Equal(new[] { "A1:C1", "B2:C2" }, merges);
        }

        [Fact]
        public void CommentRowsUseTheCommentFontInTheColourSet()
        {
            string path = Path.Combine(Files.NewFolder(), "comments.xlsx");
            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Data", 2);
            book.AddHeaderLine(s, "A,B");
            // With one header line, the second data row lands on sheet row 3.
            book.SetData(s, new object[,] { { 1.0, 2.0 }, { "note", 3.0 } });
            // "Y" counts as a true flag, so the second data row, on sheet row 3, is the comment
            // row.
            book.SetCommentRows(s, new object[] { false, "Y" });
            // OLE colours are BGR, so 0x0000FF is red and is saved as the ARGB value FFFF0000.
            book.CommentFontColor = 0x0000FF; // red, as OLE BGR
            book.Save(path);

            XDocument sheet = Files.Part(path, "xl/worksheets/sheet1.xml");
            XDocument styles = Files.Part(path, "xl/styles.xml");
            // Follows a cell's s= index to its xf and then the xf's fontId to the font element.
            XElement font(string cellRef)
            {
                int id = (int)Files.Xf(styles, Files.Cell(sheet, cellRef)).Attribute("fontId");
                return styles.Root.Element(M + "fonts").Elements(M + "font").ElementAt(id);
            }
            Assert.Equal("FFFF0000", (string)font("A3").Element(M + "color").Attribute("rgb"));
            Assert.Equal("FFFF0000", (string)font("B3").Element(M + "color").Attribute("rgb"));
            // The plain data row's font has no color element at all.
            Assert.Null(font("A2").Element(M + "color"));
        }

        [Fact]
        public void ColumnLayoutGoesToColsAndStyles()
        {
            string path = Path.Combine(Files.NewFolder(), "cols.xlsx");
            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Data", 3);
            book.SetData(s, new object[,] { { "x", 1.5, 2.0 } });
            book.SetColumnWidth(s, 1, 20);
            // F8.2 becomes the number format 0.00, so the two after the point gives the decimals.
            book.SetColumnFormat(s, 2, "F8.2");
            book.SetColumnHidden(s, 3, true);
            book.Save(path);

            XDocument sheet = Files.Part(path, "xl/worksheets/sheet1.xml");
            XDocument styles = Files.Part(path, "xl/styles.xml");
            // Each column here is its own col element, so min alone identifies it.
            var cols = sheet.Descendants(M + "col").ToDictionary(c => (int)c.Attribute("min"));
            Assert.Equal("20", (string)cols[1].Attribute("width"));
            Assert.Equal("1", (string)cols[3].Attribute("hidden"));
            XElement numFmt = styles.Descendants(M + "numFmt").Single();
            Assert.Equal("0.00", (string)numFmt.Attribute("formatCode"));
            XElement cell = Files.Cell(sheet, "B1");
            // The column's default style and the cell's own s= are the same xf, and that xf points
            // at the new numFmtId.
            Assert.Equal((string)cols[2].Attribute("style"), (string)cell.Attribute("s"));
            Assert.Equal((string)numFmt.Attribute("numFmtId"), (string)Files.Xf(styles, cell).Attribute("numFmtId"));
        }

        [Fact]
        public void MetaAndSheetNamesSurviveSaveAndOpen()
        {
            string path = Path.Combine(Files.NewFolder(), "meta.xlsx");
            IExcelBook book = new ExcelBook();
            // ':' and '/' are not allowed in Excel sheet names. ExcelSheetName shows each replaced
            // by '_', while SheetName gives back the app's name stored in _GM_META.
            int s = book.AddSheet("Results: final/1", 2);
            book.AddHeaderLine(s, "A,B");
            book.SetData(s, new object[,] { { 1.0, 2.0 } });
            book.SetMeta("Project", "Bridge");
            book.SetMeta("Rev", "3");
            book.Save(path);

            IExcelBook back = new ExcelBook();
            back.Open(path);
            Assert.Equal(1, back.SheetCount);
            Assert.Equal("Results: final/1", back.SheetName(1));
            Assert.Equal("Results_ final_1", back.ExcelSheetName(1));
            Assert.Equal(1, back.HeaderRows(1));
            Assert.Equal(2, back.NumCols(1));
            // Meta keys are looked up ignoring case, and a missing key gives an empty string, not
            // null.
            Assert.Equal("Bridge", back.GetMeta("project"));
            Assert.Equal("3", back.GetMeta("Rev"));
            Assert.Equal("", back.GetMeta("missing"));

            // Saving an opened book keeps the header text that Open read into the cells.
            back.SetData(1, new object[,] { { 3.0, 4.0 } });
            back.Save(path);
            back.Open(path);
            // The header text A,B that Open read into the cells is written again and survives a
            // second Save and Open.
            Assert.Equal(new object[] { "A", "B" }, Files.Row(back.GetData(1, 0, 2), 1));
            Assert.Equal(new object[] { 3.0, 4.0 }, Files.Row(back.GetData(1, 0, 2), 2));
        }

        [Fact]
        public void OpenReadsXlsxFromThisLibraryAndFromAnotherProgram()
        {
            string path = Path.Combine(Files.NewFolder(), "own.xlsx");
            IExcelBook book = new ExcelBook();
            book.AddSheet("First", 1);
            int s = book.AddSheet("Second", 2);
            book.AddHeaderLine(s, "Name,Value");
            book.SetData(s, new object[,] { { "a", 1.0 }, { "b", 2.0 } });
            book.Save(path);

            IExcelBook own = new ExcelBook();
            own.Open(path);
            Assert.Equal(2, own.SheetCount);
            // FindSheet trims the name and ignores case before it compares.
            Assert.Equal(2, own.FindSheet(" second "));
            Assert.Equal("Second", own.ExcelSheetName(2));
            Assert.Equal(1, own.HeaderRows(2));
            // Skipping the one header row leaves 2 data rows.
            Assert.Equal(2, own.DataRowCount(2, 1, 2));
            Assert.Equal(new object[] { "b", 2.0 }, Files.Row(own.GetData(2, 1, 2), 2));

            // Written by another spreadsheet program: shared strings, formulas, no _GM_META.
            IExcelBook other = new ExcelBook();
            other.Open(Files.Data("other-program.xlsx"));
            Assert.Equal(2, other.SheetCount);
            Assert.Equal("Data", other.SheetName(1));
            Assert.Equal(2, other.FindSheet("other"));
            // Without _GM_META the header count is unknown (-1) and the column count is 0.
            Assert.Equal(-1, other.HeaderRows(1));
            Assert.Equal(0, other.NumCols(1));
            // Skipping 0 rows with 0 columns returns every row, as wide as the used cells, four
            // columns here.
            object data = other.GetData(1, 0, 0);
            Assert.Equal(5, other.DataRowCount(1, 0, 0));
            Assert.Equal(new object[] { "Name", "Value", "Count", "Flag" }, Files.Row(data, 1));
            Assert.Equal(new object[] { "alpha", 1.25, 3.0, true }, Files.Row(data, 2));
            // This row holds formula cells, and they come back as values, here text.
            Assert.Equal("alpha-x", Files.Row(data, 5)[1]);
            Assert.Equal(new object[] { "second sheet" }, Files.Row(other.GetData(2, 0, 1), 1));

            // With no header count known, new data and comment rows start on row 1.
            other.SetData(1, new object[,] { { "x" } });
            // The header count is -1, so this comment row is sheet row 1, the same row as the new
            // data.
            other.SetCommentRows(1, new object[] { true });
            Assert.Equal(new object[] { "x" }, Files.Row(other.GetData(1, 0, 1), 1));
            string edited = Path.Combine(Files.NewFolder(), "edited.xlsx");
            other.Save(edited);
            XElement a1 = Files.Cell(Files.Part(edited, "xl/worksheets/sheet1.xml"), "A1");
            // A1 is the comment row, so its xf must point at font 2 in the saved styles.
            Assert.Equal(2, (int)Files.Xf(Files.Part(edited, "xl/styles.xml"), a1).Attribute("fontId"));
        }

        /// <summary>
        /// Only the biff8 file holds the formula row, so it has one more data row than biff5.
        /// </summary>
        [Theory]
        [InlineData("biff8.xls", true)]
        [InlineData("biff5.xls", false)]
        public void OpenReadsLegacyXls(string file, bool withFormulas)
        {
            IExcelBook book = new ExcelBook();
            book.Open(Files.Data(file));
            Assert.Equal(2, book.SheetCount);
            Assert.Equal("Data", book.SheetName(1));
            Assert.Equal("Other", book.ExcelSheetName(2));
            Assert.Equal(2, book.FindSheet("OTHER"));
            Assert.Equal(-1, book.HeaderRows(1));
            Assert.Equal(withFormulas ? 5 : 4, book.DataRowCount(1, 0, 0));
            // Skipping 1 row drops the column titles, so row 1 of the result is the first data
            // row.
            object data = book.GetData(1, 1, 4);
            Assert.Equal(new object[] { "alpha", 1.25, 3.0, true }, Files.Row(data, 1));
            // One third is compared exactly, so the stored double must come back bit for bit.
            Assert.Equal(new object[] { "beta", 1.0 / 3.0, 4.0, false }, Files.Row(data, 2));
            Assert.Equal(new object[] { 10.0, 20.0, 30.0, 40.0 }, Files.Row(data, 3));
            if (withFormulas)
                Assert.Equal(new object[] { 2.5, "alpha-x", false, 1.0 }, Files.Row(data, 4));
            object other = book.GetData(2, 0, 1);
            Assert.Equal(new object[] { "second sheet" }, Files.Row(other, 1));
            Assert.Equal(new object[] { 123456.0 }, Files.Row(other, 2));
        }

        [Fact]
        public void SaveMergeRefreshesTheAppSheetAndKeepsTheUsersWork()
        {
            string path = Path.Combine(Files.NewFolder(), "merge.xlsx");
            // The prepared file is copied so that SaveMerge changes only this test's copy.
            File.Copy(Files.Data("merge-edited.xlsx"), path);
            XDocument userBefore = Files.Part(path, "xl/worksheets/sheet1.xml");
            // A1's xf is taken before the merge, so the test can show afterwards that its style
            // index still means the same thing.
            XElement xfBefore = Files.Xf(Files.Part(path, "xl/styles.xml"), Files.Cell(userBefore, "A1"));

            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Results", 2);
            book.AddHeaderLine(s, "Member,Force");
            book.SetData(s, new object[,] { { "B1", 11.0 }, { "B2", 22.0 }, { "B3", 33.0 } });
            book.SetColumnFormat(s, 2, "0.000");
            int extra = book.AddSheet("Extra", 1);
            book.SetData(extra, new object[,] { { "new" } });
            book.SetMeta("Run", "2");
            book.SaveMerge(path);

            IExcelBook back = new ExcelBook();
            back.Open(path);
            // The user's sheet stays first, Results is rewritten in place and Extra is added after
            // it.
            Assert.Equal(new[] { "User", "Results", "Extra" },
                Enumerable.Range(1, back.SheetCount).Select(back.SheetName));
            Assert.Equal(1, back.HeaderRows(2));
            Assert.Equal(new object[] { "B3", 33.0 }, Files.Row(back.GetData(2, 1, 2), 3));
            Assert.Equal(new object[] { "new" }, Files.Row(back.GetData(3, 0, 1), 1));
            Assert.Equal("2", back.GetMeta("Run"));
            object user = back.GetData(1, 0, 2);
            Assert.Equal(new object[] { "Checked by", "Ann" }, Files.Row(user, 1));
            Assert.Equal(new object[] { "Factor", 1.5 }, Files.Row(user, 2));

            XDocument userAfter = Files.Part(path, "xl/worksheets/sheet1.xml");
            // The user's sheet part must be exactly as it was before the merge.
            Assert.Equal(userBefore.ToString(), userAfter.ToString());
            // The user's formula pointing into Results is still there after Results is rewritten.
            Assert.Equal("Results!B3*2", (string)Files.Cell(userAfter, "B3").Element(M + "f"));
            XDocument styles = Files.Part(path, "xl/styles.xml");
            // The new styles are appended, so the xf behind A1's old index is unchanged.
            Assert.Equal(xfBefore.ToString(), Files.Xf(styles, Files.Cell(userAfter, "A1")).ToString());
            // The new format takes an id above every one already in use.
            Assert.Contains(styles.Descendants(M + "numFmt"),
                f => (string)f.Attribute("formatCode") == "0.000" && (int)f.Attribute("numFmtId") == 166);
        }

        [Fact]
        public void SaveMergeKeepsTheMetaOfSheetsThatTheModelLeavesOut()
        {
            string path = Path.Combine(Files.NewFolder(), "two.xlsx");
            IExcelBook book = new ExcelBook();
            book.AddHeaderLine(book.AddSheet("Summary: all", 1), "Total");
            book.AddHeaderLine(book.AddSheet("Detail", 1), "Item");
            book.Save(path);
            // NewBook empties the model, so Summary is no longer in it and Detail comes back with
            // no header line.
            book.NewBook();
            book.SetData(book.AddSheet("Detail", 1), new object[,] { { "refreshed" } });
            book.SaveMerge(path);

            IExcelBook back = new ExcelBook();
            back.Open(path);
            Assert.Equal(new[] { "Summary: all", "Detail" }, Enumerable.Range(1, back.SheetCount).Select(back.SheetName));
            // Summary keeps its header count of 1 from the kept _GM_META row, while Detail now has
            // 0.
            Assert.Equal(new[] { 1, 0 }, Enumerable.Range(1, back.SheetCount).Select(back.HeaderRows));
        }

        [Fact]
        public void SaveMergeWritesMissingFilesAndMetaAndRefusesFilesThatAreNotZip()
        {
            string dir = Files.NewFolder();
            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Added", 2);
            book.AddHeaderLine(s, "A,B");
            string fresh = Path.Combine(dir, "fresh.xlsx");
            // fresh.xlsx does not exist yet, and SaveMerge still writes a file that Open reads.
            book.SaveMerge(fresh);
            IExcelBook back = new ExcelBook();
            back.Open(fresh);
            Assert.Equal("Added", back.SheetName(1));

            // A workbook without _GM_META gets one, very hidden and last.
            string other = Path.Combine(dir, "other.xlsx");
            File.Copy(Files.Data("other-program.xlsx"), other);
            book.SaveMerge(other);
            back.Open(other);
            // The two sheets written by the other program have no known header count; the added
            // sheet has 1.
            Assert.Equal(new[] { -1, -1, 1 }, Enumerable.Range(1, back.SheetCount).Select(back.HeaderRows));
            XElement last = Files.Part(other, "xl/workbook.xml").Descendants(M + "sheet").Last();
            Assert.Equal("_GM_META", (string)last.Attribute("name"));
            Assert.Equal("veryHidden", (string)last.Attribute("state"));

            string text = Path.Combine(dir, "text.xlsx");
            File.WriteAllText(text, "not a workbook");
            Assert.Throws<InvalidDataException>(() => book.SaveMerge(text));
            // The refused call leaves the file's text as it was.
            Assert.Equal("not a workbook", File.ReadAllText(text));
        }

        [Fact]
        public void SaveCutsALongStringOutsideASurrogatePair()
        {
            string path = Path.Combine(Files.NewFolder(), "long.xlsx");
            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Data", 1);
            // Here 32766 characters plus one surrogate pair make 32768 UTF-16 units, one past
            // Excel's 32767-character cell limit. Cutting at 32767 would split the pair, so the
            // whole pair is dropped and 32766 remain.
            book.SetData(s, new object[,] { { new string('a', 32766) + "\U0001F600" } });
            book.Save(path);

            IExcelBook back = new ExcelBook();
            back.Open(path);
            Assert.Equal(new string('a', 32766), Files.Row(back.GetData(1, 0, 1), 1)[0]);
        }
    }
}
