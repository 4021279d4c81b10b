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
                double a = Convert.ToDouble(value);
                if (!string.IsNullOrEmpty(value))
                {
                    res = string.Format("{0:#,0}", a);//EG = 1,005
                    
                    int tmp = res.LastIndexOf('.');
                    //Thay thế dấu , thành .
                    res = res.Replace(',', '.');
                    if (tmp > 0)
                    {
                        res = res.Insert(tmp, ".");
                        res = res.Remove(tmp + 1,1);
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
