/*
 * xUnit checks of the exceptions IExcelBook raises to its host. They cover Save on a book with no
 * sheets, Save and SaveMerge to paths that are not .xlsx, and Open of a missing or unrecognised
 * file. They also cover a header line added after data, and sheet, column and header-row indexes
 * out of range. Two tests also check that a refused call leaves nothing behind: no file in the
 * folder, or no change to the loaded book.
 */
using System;
using System.IO;
using Xunit;

namespace GmExcelIO.Tests
{
    /// <summary>The errors that the library checks for and reports to the host.</summary>
    public class ErrorTests
    {
        [Fact]
        public void SaveRefusesAnEmptyBookAndPathsThatAreNotXlsx()
        {
            string dir = Files.NewFolder();
            IExcelBook book = new ExcelBook();
            // No AddSheet has been called yet, so the book is empty and Save is refused as an
            // invalid operation.
            Assert.Throws<InvalidOperationException>(() => book.Save(Path.Combine(dir, "empty.xlsx")));
            book.AddSheet("Data", 1);
            Assert.Throws<ArgumentException>(() => book.Save(Path.Combine(dir, "legacy.xls")));
            Assert.Throws<ArgumentException>(() => book.SaveMerge(Path.Combine(dir, "data.csv")));
            // Each call threw before writing, so the new folder must still hold no files at all.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void OpenRefusesAMissingFileAndOneThatIsNeitherZipNorOle2()
        {
            string dir = Files.NewFolder();
            IExcelBook book = new ExcelBook();
            book.AddSheet("Kept", 1);
            Assert.Throws<FileNotFoundException>(() => book.Open(Path.Combine(dir, "missing.xlsx")));
            string text = Path.Combine(dir, "text.xls");
            // This is plain text under an .xls name, so the refusal has to come from the content,
            // which is neither a zip nor an OLE2 file.
            File.WriteAllText(text, new string('x', 600));
            Assert.Throws<InvalidDataException>(() => book.Open(text));
            // A failed Open leaves the book as it was.
            Assert.Equal("Kept", book.SheetName(1));
        }

        [Fact]
        public void HeaderLinesMustComeBeforeData()
        {
            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Data", 1);
            book.SetData(s, new object[,] { { 1.0 } });
            Assert.Throws<InvalidOperationException>(() => book.AddHeaderLine(s, "late"));
        }

        [Fact]
        public void SheetColumnAndHeaderRowIndexesAreChecked()
        {
            IExcelBook book = new ExcelBook();
            int s = book.AddSheet("Data", 1);
            book.AddHeaderLine(s, "A");
            // Sheet indexes start at 1, so 0 is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => book.SheetName(0));
            // Only one sheet exists, so sheet 2 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => book.GetData(2, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => book.SetColumnWidth(s, 0, 10));
            // 16385 is one past the 16384 columns an .xlsx sheet can hold.
            Assert.Throws<ArgumentOutOfRangeException>(() => book.SetColumnHidden(s, 16385, true));
            // The sheet has a single header line, so header row 2 does not exist.
            Assert.Throws<ArgumentOutOfRangeException>(() => book.SetHeaderCell(s, 2, 1, "x"));
        }
    }
}
