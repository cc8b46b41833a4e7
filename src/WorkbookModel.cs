using System;
using System.Collections.Generic;

namespace GmExcelIO
{
  /// <summary>
  /// Neutral, dependency-free model of an Excel workbook<para>
  /// (in-memory grid, one representation shared by the .xls and .xlsx reader and writer).
  /// </para></summary>
  internal sealed class WorkbookModel
  {
    /// <summary>Name of the meta sheet.</summary>
    public const string MetaSheetName = "_GM_META";

    /// <summary>Signature of the meta content.</summary>
    public const string MetaSignature = "GmExcelIO";

    /// <summary>Meta format version.</summary>
    public const string MetaFormatVersion = "1";

    public readonly List<SheetModel> Sheets = new List<SheetModel>();

    /// <summary>Font color of comments as an RGB value.</summary>
    public int CommentFontRgb = 0x808080;

    /// <summary>Meta properties of the model, stored as key/value pairs.</summary>
    public readonly Dictionary<string, string> Meta
      = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Property order, so that the meta sheet stays stable over roundtrips.</summary>
    public readonly List<string> MetaOrder = new List<string>();

    /// <summary>
    /// Sets individual metadata and makes sure that the metadata is included in the model.
    /// </summary>
    /// <param name="key">Free name of the metadata</param>
    /// <param name="value">Content of the metadata</param>
    public void SetMeta(string key, string value)
    {
      // Null and empty keys are rejected; a key differing only in case counts as the same key,
      // because Meta compares ordinally ignoring case.
      if (string.IsNullOrEmpty(key))
      {
        throw new ArgumentException("Meta key must not be empty.");
      }
      // Only the first appearance of a key is recorded in MetaOrder, so updating a value keeps its
      // original position.
      if (!Meta.ContainsKey(key))
      {
        MetaOrder.Add(key);
      }
      // A null value is stored as an empty string, so Meta never holds null.
      Meta[key] = value ?? "";
    }
  }
}
