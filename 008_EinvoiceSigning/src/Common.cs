using System;

namespace EINVOICENET.SERVICE.SIGNING
{
    /// <summary>
    /// Settings and value helpers shared by the signing service and the parts that call it.
    /// </summary>
    public static class Common
    {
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
