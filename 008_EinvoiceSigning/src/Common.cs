using System;
using System.Configuration;
using System.IO;

namespace EINVOICENET.SERVICE.SIGNING
{
    /// <summary>
    /// Settings and value helpers shared by the signing service and the parts that call it.
    /// </summary>
    public static class Common
    {
        // Settings of the signing run, read by LoadApp from the program's appSettings (TestConsole's
        // App.config); relative paths are taken from the program's folder.
        public static string FileXML, IdKy, FileCert, MatKhauCert, FileKetQua;

        public static void LoadApp()
        {
            FileXML = DuongDan("FileXML");
            IdKy = CheckNullString(ConfigurationManager.AppSettings["IdKy"]);
            FileCert = DuongDan("FileCert");
            MatKhauCert = CheckNullString(ConfigurationManager.AppSettings["MatKhauCert"]);
            FileKetQua = DuongDan("FileKetQua");
        }

        static string DuongDan(string key)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CheckNullString(ConfigurationManager.AppSettings[key])));
        }

        public static string CheckNullString(object value)
        {
            if (value == null || value == DBNull.Value)
                return "";
            return value.ToString();
        }

        public static int CheckNullInt(object value)
        {
            int result;
            return int.TryParse(CheckNullString(value), out result) ? result : 0;
        }

        public static decimal CheckNullNumberD(object value)
        {
            decimal result;
            return decimal.TryParse(CheckNullString(value), out result) ? result : 0;
        }
    }
}
