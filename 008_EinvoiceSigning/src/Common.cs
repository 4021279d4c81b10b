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

        // Customer plug-ins: the handler loaded for the tax code MaSoThue.
        public static string MaSoThue = "";
        public static ICustomize objCustomize = null;

        /// <summary>
        /// Loads the ICustomize configured for the tax code: the appSettings key "Customize_" + mst
        /// holds "assembly file;type name" (the file relative to the application's folder).
        /// Returns null when none is configured or it cannot be loaded (error then says why).
        /// </summary>
        public static ICustomize GetInstanceObject(string mst, ref string error)
        {
            try
            {
                string sCauHinh = ConfigurationManager.AppSettings["Customize_" + mst];
                if (string.IsNullOrEmpty(sCauHinh))
                    return null;
                string[] sPhan = sCauHinh.Split(';');
                System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sPhan[0].Trim()));
                return (ICustomize)Activator.CreateInstance(asm.GetType(sPhan[1].Trim(), true));
            }
            catch (Exception ex) { error = ex.Message + "_GetInstanceObject"; }
            return null;
        }
    }
}
