/*
 * Runs IExcelBook end to end. It builds two sheets with header lines, a 1-based data array, a
 * comment row, a column layout and one meta value, and saves them to the single path argument. It
 * then opens that file in a second instance and prints each sheet's names, header rows, columns
 * and data-row count, plus the meta value. It returns 2 on a wrong argument count and 0 otherwise.
 */
using System;
using GmExcelIO;

// Does what a COM host does with GmExcelIO.ExcelBook: build a workbook, save it, read it back.
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: GmExcelIO.Example <out.xlsx>");
            // Exit code 2 marks a usage error, so a caller can tell it apart from the 0 of a
            // finished run.
            return 2;
        }

        IExcelBook book = new ExcelBook();
        book.NewBook();
        book.KeepDecorationLines = false;

        // AddSheet returns the index that every later call takes. The 3 is the column count that
        // NumCols reports back after Open.
        int results = book.AddSheet("Results", 3);
        book.AddHeaderLine(results, "Load case results");
        book.AddHeaderLine(results, "\"Node, id\",Force,~Force");
        book.AddHeaderLine(results, "========");
        // VB passes a Variant array with lower bounds 1.
        Array data = Array.CreateInstance(typeof(object), new int[] { 3, 3 }, new int[] { 1, 1 });
        object[,] values = { { "N1", 12.5, 3.0 }, { "N2", -4.25, 0.5 }, { "check", true, DateTime.Today } };
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                data.SetValue(values[r, c], r + 1, c + 1);
        book.SetData(results, data);
        // Only the third data row, "check", is flagged, so only that row is written in the comment
        // font.
        book.SetCommentRows(results, new object[] { false, false, true });
        book.SetColumnWidth(results, 1, 14);
        book.SetColumnFormat(results, 2, "F10.3");
        book.SetColumnHidden(results, 3, true);

        int notes = book.AddSheet("Notes", 1);
        book.AddHeaderLine(notes, "Remarks");
        book.SetData(notes, new object[,] { { "Run by the example" } });
        book.SetMeta("Project", "Example bridge");
        book.Save(args[0]);

        IExcelBook back = new ExcelBook();
        back.Open(args[0]);
        for (int i = 1; i <= back.SheetCount; i++)
            Console.WriteLine("sheet {0}: app name {1}, Excel name {2}, header rows {3}, columns {4}, data rows {5}",
                i, back.SheetName(i), back.ExcelSheetName(i), back.HeaderRows(i), back.NumCols(i),
                back.DataRowCount(i, back.HeaderRows(i), back.NumCols(i)));
        Console.WriteLine("meta Project: " + back.GetMeta("Project"));
        return 0;
    }
}
