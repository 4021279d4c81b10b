/*
 * Formats numeric text as a whole number grouped in thousands with dots, and falls back to the
 * input when it cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing.Imaging;

namespace TVAN.Common
{
    public class StrHandle
    {
        public static string ValueFormat(string value)
        {
            try
            {
                string res = "";
                // Parses with the current culture. Null gives 0, and the check below then returns
                // null; empty or non-numeric text throws, and the catch returns the input
                // unchanged.
                double number = Convert.ToDouble(value);
                if (!string.IsNullOrEmpty(value))
                {
                    // #,0 rounds to an integer, e.g. 1234.6 becomes 1,235 under a culture grouping
                    // with commas, and the replace below turns that into 1.235.
                    res = string.Format("{0:#,0}", number);//EG = 1,005
                    
                    int lastDot = res.LastIndexOf('.');
                    //Thay thế dấu , thành .
                    res = res.Replace(',', '.');
                    if (lastDot > 0)
                    {
                        res = res.Insert(lastDot, ".");
                        res = res.Remove(lastDot + 1,1);
                    }
                    return res;
                }
                return value;
                
            }
            catch (Exception)
            {                
                return value;
            }
        }
    }
}
