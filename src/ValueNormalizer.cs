using System;
using System.Globalization;
using System.Reflection;

namespace GmExcelIO
{
  /// <summary>
  /// Converts spreadsheet values to a common CLI-friendly representation: double / string / bool / null<para>
  /// (no dates; date values are always returned as numbers).
  /// </para></summary>
  internal static class ValueNormalizer
  {
    /// <summary>
    /// Converts the value of a COM cell or a library-read cell to the neutral representation.
    /// </summary>
    /// <param name="v">Value read from the cell you want to normalize</param>
    /// <returns>The value in a neutral, CLI/.NET friendly representation</returns>
    public static object Normalize(object v)
    {
      if (v == null || v is DBNull)
      {
        return null;
      }
      if (v is double)
      {
        double d = (double)v;
        // NaN and infinities have no cell representation and become null, like an empty cell.
        return double.IsNaN(d) || double.IsInfinity(d) ? null : (object)d;
      }
      if (v is string)
      {
        string s = (string)v;
        // An empty string is treated as an empty cell, so "" and a blank cell normalize alike.
        return s.Length == 0 ? null : (object)s;
      }
      if (v is bool)
      {
        return v;
      }
      if (v is float || v is int || v is short || v is long || v is byte || v is decimal
        || v is uint || v is ushort || v is ulong || v is sbyte)
      {
        // Other numeric types are widened to double and then normalized again, so a float NaN also
        // ends up as null.
        return Normalize(Convert.ToDouble(v, CultureInfo.InvariantCulture));
      }
      if (v is DateTime)
      {
        // Dates become OLE Automation serial numbers, e.g. 1900-01-01 gives 2.0.
        return ((DateTime)v).ToOADate();
      }
      if (v is Missing) // optional ignored argument of the COM interface
      {
        return null;
      }
      // Any other type falls back to its invariant-culture string form.
      return Convert.ToString(v, CultureInfo.InvariantCulture);
    }
  }
}
