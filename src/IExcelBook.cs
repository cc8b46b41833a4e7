/*
 * Declares a COM-callable contract of properties and methods addressed by sheet index and column
 * number; it holds no logic, so all behaviour comes from an implementing class.
 */
using System.Runtime.InteropServices;

namespace GmExcelIO
{
    [ComVisible(true)]
    [Guid("77c8c560-43f4-4db3-a040-38a9d5bca698")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelBook
    {
        [DispId(1)] string Version { get; }
        [DispId(2)] bool KeepDecorationLines { get; set; }
        /// <summary>
        /// Dispatch IDs are explicit and not sequential; late-bound callers bind to these numbers,
        /// so changing one breaks them even when the name stays.
        /// </summary>
        [DispId(10)] void NewBook();
        [DispId(11)] int AddSheet(string appSheetName, int numCols);
        [DispId(12)] bool AddHeaderLine(int sheet, string headerLine);
        /// <summary>
        /// Typed as object so COM marshals it as a VARIANT.
        /// </summary>
        [DispId(13)] void SetData(int sheet, object data);
        [DispId(19)] void SetHeaderCell(int sheet, int headerRow, int col, string text);
        [DispId(20)] void SetCommentRows(int sheet, object flags);
        [DispId(21)] int CommentFontColor { get; set; }
        [DispId(14)] void SetColumnWidth(int sheet, int col, double widthChars);
        [DispId(15)] void SetColumnFormat(int sheet, int col, string numberFormat);
        [DispId(16)] void SetColumnHidden(int sheet, int col, bool hidden);
        [DispId(17)] void SetMeta(string key, string value);
        [DispId(18)] void Save(string path);
        [DispId(30)] void Open(string path);
        [DispId(31)] int SheetCount { get; }
        [DispId(32)] string SheetName(int sheet);
        [DispId(33)] string ExcelSheetName(int sheet);
        [DispId(34)] int FindSheet(string appSheetName);
        [DispId(35)] int HeaderRows(int sheet);
        [DispId(36)] int NumCols(int sheet);
        [DispId(37)] object GetData(int sheet, int skipRows, int numCols);
        [DispId(38)] int DataRowCount(int sheet, int skipRows, int numCols);
        [DispId(39)] string GetMeta(string key);
        [DispId(40)] void SaveMerge(string path);
    }
}
