/*
 * Opens an Excel workbook read-only through COM interop in its own Excel application, keeps the
 * active sheet for cell reads, and shuts Excel down on Close. The constructor must succeed before
 * GetValue can return anything but null. Close should follow the reads so the workbook and the
 * Excel process are released.
 */
using System;
using Microsoft.Office.Interop.Excel;
namespace CommonLog
{
    public class ExcelUtility
    {

        Microsoft.Office.Interop.Excel.ApplicationClass _app = null;
        Worksheet _workSheet = null;
        Workbook _workBook = null;
        /// <summary>
        ///  Mo file excel chi ty
        /// </summary>
        /// <param name="Path"></param>
        public ExcelUtility(string Path)
        {

            try
            {

                _app = new ApplicationClass();

                // The third argument true opens the workbook read-only, so nothing done through
                // this class can alter the file.
                _workBook = _app.Workbooks.Open(Path, 0, true, 5, "", "",
                        true, XlPlatform.xlWindows, "\t", false, false, 0, true, 1, 0);

                _workSheet = (Worksheet)_workBook.ActiveSheet;

            }

            catch (Exception e)
            {
                _workSheet = null;
                if (_app != null) _app.Quit();
                // Excel is quit before rethrowing so a failed open does not leave an Excel process
                // running. The new exception keeps the original message and the original's inner
                // exception.
                throw new Exception(e.Message, e.InnerException);

            }
        }
        /// <summary>
        /// Lay gia tri trong excel
        /// </summary>
        /// <param name="rowIndex">int</param>
        /// <param name="colIndex">int</param>
        /// <returns>object||null</returns>
        public object GetValue(object rowIndex, object colIndex)
        {
            if (_workSheet == null)
                return null;

            try
            {
                Range ran = _workSheet.Cells[rowIndex, colIndex] as Range;
                // Value2 returns the raw cell value, so dates come back as doubles. Any failure,
                // such as a bad index, yields null just as a missing sheet does.
                return ran.Value2;
            }
            catch (Exception)
            {

                return null;
            }
        }

        public void Close()
        {

            try
            {
                // The workbook is closed without saving changes, and any error during shutdown is
                // ignored.
                if (_workBook != null) _workBook.Close(false);
                if (_app != null) _app.Quit();
                // Released now, so the Excel process ends and frees the file at once.
                foreach (object com in new object[] { _workSheet, _workBook, _app })
                    if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(com);
            }
            catch (Exception)
            {

            }
        }



    }
}
