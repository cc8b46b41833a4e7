using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace GmExcelIO.Tests
{
    /// <summary>Temporary folders, the committed test files and the parts inside a package.</summary>
    internal static class Files
    {
        public static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gmexcelio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Data(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        public static XDocument Part(string xlsx, string part)
        {
            using (ZipArchive zip = ZipFile.OpenRead(xlsx))
            using (Stream s = zip.GetEntry(part).Open())
                return XDocument.Load(s);
        }

        /// <summary>The cell element at a reference such as "B3".</summary>
        public static XElement Cell(XDocument sheet, string cellRef)
        {
            return sheet.Descendants(Main + "c").Single(c => (string)c.Attribute("r") == cellRef);
        }

        /// <summary>The cellXfs entry that a cell's s= index points at.</summary>
        public static XElement Xf(XDocument styles, XElement cell)
        {
            int s = (int?)cell.Attribute("s") ?? 0;
            return styles.Root.Element(Main + "cellXfs").Elements(Main + "xf").ElementAt(s);
        }

        /// <summary>One row of GetData's 1-based result.</summary>
        public static object[] Row(object data, int row)
        {
            Array a = (Array)data;
            return Enumerable.Range(1, a.GetLength(1)).Select(c => a.GetValue(row, c)).ToArray();
        }
    }
}
