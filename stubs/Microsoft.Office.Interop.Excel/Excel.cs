// Stand-in for Microsoft.Office.Interop.Excel: Excel is a host program that can't be had here, so
// this assembly offers only the members ExcelUtility calls and reads the workbook's cells with
// DocumentFormat.OpenXml. Opening loads the active sheet's values; Value2 gives what Excel's does
// (double for numbers and dates, string, bool, null for an empty cell).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlPlatform { xlWindows = 2 }

    public class ApplicationClass
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>
        /// Does nothing here, whereas Excel's Quit closes the running Excel application.
        /// </summary>
        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            // Every argument but Filename is ignored, unlike Excel, which honours ones such as
            // Password and ReadOnly. The file is always opened read-only, and only the active
            // sheet is loaded.
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(Filename, false))
            {
                WorkbookPart wbPart = doc.WorkbookPart;
                int tab = (int)(wbPart.Workbook.BookViews?.Elements<WorkbookView>().FirstOrDefault()?.ActiveTab?.Value ?? 0);
                Sheet sheet = wbPart.Workbook.Sheets.Elements<Sheet>().ElementAt(tab);
                var wsPart = (WorksheetPart)wbPart.GetPartById(sheet.Id);
                SharedStringTablePart sst = wbPart.SharedStringTablePart;
                var ws = new Worksheet();
                foreach (Cell c in wsPart.Worksheet.Descendants<Cell>())
                    ws.Cells.Values[Position(c.CellReference.Value)] = CellValue(c, sst);
                return new Workbook { ActiveSheet = ws };
            }
        }

        static object CellValue(Cell c, SharedStringTablePart sst)
        {
            if (c.DataType?.Value == CellValues.InlineString)
                return c.InlineString?.InnerText;
            string text = c.CellValue?.Text;
            if (text == null)
                return null;
            if (c.DataType == null || c.DataType.Value == CellValues.Number)
                return double.Parse(text, CultureInfo.InvariantCulture);
            if (c.DataType.Value == CellValues.SharedString)
                return sst.SharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(text)).InnerText;
            if (c.DataType.Value == CellValues.Boolean)
                return text == "1";
            return text;
        }

        // "BC12" -> (12, 55)
        static (int, int) Position(string reference)
        {
            int col = 0, i = 0;
            for (; char.IsLetter(reference[i]); i++)
                col = col * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            return (int.Parse(reference.Substring(i)), col);
        }
    }

    public class Workbook
    {
        public object ActiveSheet { get; internal set; }

        // Open has already read the cells and closed the file: nothing is left to close.
        public void Close(object SaveChanges) { }
    }

    public class Worksheet
    {
        public Range Cells { get; } = new Range();
    }

    public class Range
    {
        internal Dictionary<(int, int), object> Values = new Dictionary<(int, int), object>();

        public object Value2 { get; private set; }

        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                Values.TryGetValue((Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex)), out object v);
                return new Range { Value2 = v };
            }
        }
    }
}
