/*
 * Validation helpers for XML input: tax code checks, citizen ID checks, and checks that every
 * character falls within a set of allowed code ranges. Tax codes pass through CheckTaxCode or its
 * inverse CheckKy_Tu_MaSoThue, which enforce the length. They then go to ValidateTaxCodeXacThuc
 * for the digit pattern, and then to ValidateTaxCodes for the weighted check digit. The character
 * checks all read their ranges from CharacterList, which is rebuilt on each call. CheckKyTuDacBiet
 * strips characters outside the ranges, CheckKyTuDacBietXML reports the first one it finds, and
 * CheckKyTuDacBietXML_CTThe runs that check per tag segment so it can name the tag. The class
 * holds no state besides its static character strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace EVTARO.ValidXML
{
    public class CharacterCheck
    {
        /// <summary>
        /// Digits plus the hyphen that separates the 10-digit base from the 3-digit suffix in
        /// 14-character tax codes.
        /// </summary>
        public static string sKyTuMaSoThue = "-0123456789";
        //char dùng cho class ValidCheckMa (bỏ ký tự ~ và thay ký tự " bằng ký tự “ , ”)
        public static string sKyTuMa2 = " -./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz{|}";

        //char dùng cho class ValidCheckTen(Bỏ ký tự ~ và thay ký tự " bằng ký tự “ , ”)
        public static string sKyTuTen = " !$\"#%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~ÀÁÂÃÈÉÊÌÍÒÓÔÕÙÚÝàáâãèéêìíÒÓÔÕÙÚÝĐđĂăƠơưĨĨŨũƠơưƯẠạẢảẤấẦầẨẩẪẫẬậẮắẰằẲẳẴẵẶặẸẹẺẻẼẽẾếỀềỂểỄễỆệỈỉỊịỌọóỎỏỐốỒồỔổỖỗỘộỚớỜờỞởỠỡỢợỤụỦủỨứỪừỬửỮữỰựỲỳỴỵỶỷỸỹ“”õòúùôõýĩ";

        /// <summary>
        /// Ham kiem tra co chua ky tu lang cang
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static bool CheckKy_Tu_Ma(string strInput)
        {
            // Returns true when a bad character is found, so false means the input passed. Empty
            // input returns false, and a null input throws inside the try and returns true.
            try
            {
                if (strInput.Length == 0)
                    return false;
                // Each character is looked up in sKyTuTen with a linear scan, and the first miss
                // ends the check.
                foreach (char c in strInput.ToCharArray())
                    if (!sKyTuTen.Contains(c))
                        return true;
                return false;
            }
            catch (System.Exception ex)
            {
                return true;
            }
        }
        /// <summary>
        /// Inverse of CheckTaxCode: returns true when the tax code is invalid. Only lengths 10 and
        /// 14 survive the length tests, so for example length 12 returns true at once. There is no
        /// try, so a null argument throws to the caller.
        /// </summary>
        public static bool CheckKy_Tu_MaSoThue(string taxCode)
        {
            if (taxCode.Length < 10)
                //"Mã số thuế: Độ dài ký tự tối thiểu của MST: 10 ký tự.";
                return true;
            if (taxCode.Length > 14 || (taxCode.Length > 10 && taxCode.Length < 14))
            {
                return true;
            }
            //"Mã số thuế {0} không hợp lệ";                
            if (!CharacterCheck.ValidateTaxCodeXacThuc(taxCode))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only for a 10- or 14-character code that also passes
        /// ValidateTaxCodeXacThuc. The length tests run first, so the later Substring calls never
        /// see a string shorter than ten characters.
        /// </summary>
        public static bool CheckTaxCode(string taxCode)
        {
            if (taxCode.Length < 10)
                //"Mã số thuế: Độ dài ký tự tối thiểu của MST: 10 ký tự.";
                return false;
            if (taxCode.Length > 14 || (taxCode.Length > 10 && taxCode.Length < 14))
            {
                return false;
            }
            //"Mã số thuế {0} không hợp lệ";                
            if (!CharacterCheck.ValidateTaxCodeXacThuc(taxCode))
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// Accepts anything double.TryParse accepts under the current culture, so it confirms that
        /// the text parses as a number rather than testing each character.
        /// </summary>
        private static bool CheckIsNumeric(string text)
        {
            try
            {
                double result;
                return double.TryParse(text, out result);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// A named inclusive range of character codes. Names is only a label and is not read by any
        /// of the checks.
        /// </summary>
        public class CharacterInfo
        {
            public string Names { get; set; }
            public int Minindex { get; set; }
            public int Maxindex { get; set; }
        }
        /// <summary>
        /// Hàm kiểm tra có xuất hiện ký tự đặc biệt sai việt ko
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static string CheckKyTuDacBiet(string strInput)
        {
            // Returns the input with every character outside all CharacterList ranges removed.
            // Empty input gives an empty string, and any exception, such as one from a null input,
            // also gives an empty string.
            try
            {
                if (strInput.Length == 0)
                    return "";
                bool isCheck = false;
                // The loop walks the original character array, so removing characters from
                // strInput inside the loop does not disturb the iteration. Replace drops every
                // occurrence of a character the first time it is seen.
                foreach (char character in strInput.ToCharArray())
                {
                    // isCheck ends true only if some range contains the character, and the break
                    // stops at the first matching range.
                    foreach (var characterinfo in CharacterList())
                    {
                        if (character >= characterinfo.Minindex && character <= characterinfo.Maxindex)
                        {
                            isCheck = true;
                            break;
                        }
                        else
                            isCheck = false;
                    }
                    if (!isCheck)
                        strInput = strInput.Replace(character.ToString(), "");
                }
                return strInput;
            }
            catch (System.Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Ham kiem tra ky tu dac biet cho XML
        /// </summary>
        /// <param name="strInput">Chuoi kiem tra</param>
        /// <param name="strError">thong bao loi</param>
        /// <returns></returns>
        public static bool CheckKyTuDacBietXML(string strInput, ref string strError)
        {
            // Returns true when every character lies in a CharacterList range. Otherwise strError
            // gets the first offending character followed by its code in parentheses, e.g. a line
            // feed yields the line feed itself, then "(10)".
            try
            {
                if (strInput.Length == 0)
                {
                    strError = "CheckKyTuDacBietXML:Nội dung xml trống";
                    return false;
                }
                bool isCheck = false;
                foreach (char character in strInput.ToCharArray())
                {
                    foreach (var characterinfo in CharacterList())
                    {
                        if (character >= characterinfo.Minindex && character <= characterinfo.Maxindex)
                        {
                            isCheck = true;
                            break;
                        }
                        else
                            isCheck = false;
                    }
                    if (!isCheck)
                    {
                        // Keeping the raw character in the message lets CheckKyTuDacBietXML_CTThe
                        // detect a carriage return or line feed by searching strError.
                        strError = character + "(" + (int)(character) + ")";
                        return false;
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Ham kiem tra ky tu dac biet danh rieng cho thuoc tinh CTThe
        /// </summary>
        /// <param name="strInput">Chuoi kiem tr</param>
        /// <param name="strError">thong bao loi</param>
        /// <returns></returns>
        public static bool CheckKyTuDacBietXML_CTThe(string strInput, ref string strError)
        {
            // Applies the same rule as CheckKyTuDacBietXML, but on failure it names the tag whose
            // content holds the bad character.
            try
            {
                if (strInput.Length == 0)
                {
                    strError = "CheckKyTuDacBietXML:Nội dung xml trống";
                    return false;
                }
                // Inserting a pipe between adjacent tags and splitting on it yields segments that
                // usually start with one tag followed by its text. For example, "<a>x</a><b>y</b>"
                // becomes "<a>x</a>" and "<b>y</b>". A pipe already present in the content also
                // splits.
                strInput = strInput.Replace("><", ">|<");
                string[] arlStr = strInput.Split('|');
                if (arlStr.Length != 0)
                {
                    foreach (string item in arlStr)
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            if (!CharacterCheck.CheckKyTuDacBietXML(item, ref strError))
                            {
                                string strNodeError = "";
                                if (item.Contains("<") && item.Contains(">"))
                                {
                                    // The reported tag is the text from the first '<' to the first
                                    // '>' in the segment, e.g. "<b>" for "<b>y</b>".
                                    int vitriStart = item.IndexOf("<");
                                    int vitriEnd = item.IndexOf(">");
                                    strNodeError = item.Substring(vitriStart, vitriEnd - vitriStart + 1);
                                    // A CR or LF in strError means the bad character was a line
                                    // break, so a line-break message replaces the character code.
                                    if (strError.Contains("\r") || strError.Contains("\n"))
                                        strError = "Nội dung thẻ " + strNodeError + " có chứa ký tự xuống dòng";
                                    else
                                        strError = "Nội dung thẻ " + strNodeError + " có chứa ký tự đặc biệt:" + strError;
                                }
                                else
                                    strError = "Nội dung XML có chứa ký tự đặc biệt:" + strError;
                                return false;
                            }
                        }
                    }
                    // Final pass over the whole joined string; its inserted pipes are in range,
                    // and a failure here gets a generic message with no tag name.
                    if (!CharacterCheck.CheckKyTuDacBietXML(strInput, ref strError))
                    {
                        if (strError.Contains("\r") || strError.Contains("\n"))
                            strError = "Nội dung xml có chứa ký tự xuống dòng";
                        else
                            strError = "Nội dung xml có chứa ký tự đặc biệt:" + strError;
                        return false;
                    }
                }
                else
                {
                    strError = "Validxml: Kiểm tra lại nội dung xml.";
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Chooses the pattern by length: ten digits, or, for a 14-character code, ten digits, a
        /// hyphen and three digits. Match looks for the pattern anywhere in the string, so
        /// ValidateTaxCodes does the position-based checks.
        /// </summary>
        public static bool ValidateTaxCodeXacThuc(string sTaxCode)
        {
            string pattern = "[0-9]{10}";
            //Bieu thuc de kiem tra ky tu tra ve true neu thoa bieu thuc
            if (sTaxCode.Length == 14)
            {
                pattern = "[0-9]{10}-[0-9]{3}";
            }
            Regex r = new Regex(pattern);
            if (!r.Match(sTaxCode).Success)
            {
                return false;
            }
            return ValidateTaxCodes(sTaxCode);
        }
        /// <summary>
        /// Validates the check digit. The first nine digits are weighted 31, 29, 23, 19, 17, 13, 7,
        /// 5, 3, and the tenth digit must equal 10 minus the sum mod 11. For "1234567893" the sum
        /// is 513, 513 % 11 is 7, and 10 - 7 = 3 matches the last digit.
        /// </summary>
        public static bool ValidateTaxCodes(string sTaxCode)
        {
            long tongTrongSo;
            long chuSoKiemTra;
            string sMa_so_thue;
            string s1;
            string s2;
            string s3;
            string s4;
            string s5;
            string s6;
            string s7;
            string s8;
            string s9;
            string s10;
            if (sTaxCode.Length > 10)
            {
                //Mod 11              
                if (sTaxCode.Length != 14 || sTaxCode.ToString().Contains("-") == false)
                {
                    return false;
                }
                string xTaxCode = sTaxCode.Substring(10, 4);
                xTaxCode = xTaxCode.Replace("-", "");
                if (!CharacterCheck.CheckIsNumeric(xTaxCode))
                {
                    return false;
                }

            }
            sMa_so_thue = sTaxCode.Substring(0, 10);
            if (!CharacterCheck.CheckIsNumeric(sMa_so_thue))
            {
                return false;
            }
            s1 = sTaxCode.Substring(0, 1);
            s2 = sTaxCode.Substring(1, 1);
            s3 = sTaxCode.Substring(2, 1);
            s4 = sTaxCode.Substring(3, 1);
            s5 = sTaxCode.Substring(4, 1);
            s6 = sTaxCode.Substring(5, 1);
            s7 = sTaxCode.Substring(6, 1);
            s8 = sTaxCode.Substring(7, 1);
            s9 = sTaxCode.Substring(8, 1);
            s10 = sTaxCode.Substring(9, 1);
            tongTrongSo = (31 * System.Convert.ToInt32(s1)) + (29 * System.Convert.ToInt32(s2)) + (23 * System.Convert.ToInt32(s3)) + (19 * System.Convert.ToInt32(s4)) + (17 * System.Convert.ToInt32(s5)) + (13 * System.Convert.ToInt32(s6)) + (7 * System.Convert.ToInt32(s7)) + (5 * System.Convert.ToInt32(s8)) + (3 * System.Convert.ToInt32(s9));
            // A remainder of 0 gives 10, which no single digit equals, so such codes always fail.
            // A remainder of 10 gives 0.
            chuSoKiemTra = 10 - tongTrongSo % 11;
            if (System.Convert.ToInt64(s10) != chuSoKiemTra)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Ham kiem tra CCCD cua ca nhan
        /// </summary>
        /// <param name="SoCCCDInput"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        public static bool CheckValid_CCCDan(string SoCCCDInput, ref string strError)
        {
            // Checks a citizen ID: it must be non-empty, exactly 12 characters, all twelve digits,
            // and start with a listed three-digit prefix. Each failure sets its own message in
            // strError.
            try
            {
                if (string.IsNullOrEmpty(SoCCCDInput))
                {
                    strError = "Số căn cước công dân bị trống!";
                    return false;
                }
                if (SoCCCDInput.Length < 12)
                {
                    strError = "Độ dài ký tự của CCCD nhỏ hơn độ dài cho phép của CCCD.";
                    return false;
                }
                if (SoCCCDInput.Length > 12)
                {
                    strError = "Độ dài ký tự của CCCD vượt quá độ dài cho phép của CCCD.";
                    return false;
                }
                string patternCheck = "[0-9]{12}";
                //Bieu thuc de kiem tra ky tu tra ve true neu thoa bieu thuc
                Regex r = new Regex(patternCheck);
                if (!r.Match(SoCCCDInput).Success)
                {
                    strError = "Giá trị của số căn cước công dân không hợp lệ.\r\nCó chứa ký tự khác kiểu số.";
                    return false;
                }
                string cuTruTinhThanh = "001,002,004,006,008,010,011,012,014,015,017,019,020,022,024,025,026,027,030,031,033,034,035,036,037,038,040,042,044,045,046,048,049,051,052,054,056,058,060,062,064,066,067,068,070,072,074,075,077,079,080,082,083,084,086,087,089,091,092,093,094,095,096";
                string maCuTruInput = SoCCCDInput.Substring(0, 3);
                // Every list entry has three digits and the prefix holds no comma, so this
                // substring test matches either one whole entry or none.
                if (!cuTruTinhThanh.Contains(maCuTruInput))
                {
                    strError = "Cấu trúc của số căn cước công dân không hợp lệ.";
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Builds a new list on every call, and the character checks call it once per input
        /// character. Ranges are inclusive, and since the lowest bound is 32, control characters
        /// such as tab, CR and LF fall outside them.
        /// </summary>
        public static List<CharacterInfo> CharacterList()
        {
            List<CharacterInfo> lst = new List<CharacterInfo>();
            lst.Add(new CharacterInfo { Names = "Latinh", Minindex = 32, Maxindex = 126 });
            lst.Add(new CharacterInfo { Names = "Latinh", Minindex = 160, Maxindex = 1423 });
            lst.Add(new CharacterInfo { Names = "Vietnamese", Minindex = 7680, Maxindex = 7957 });
            lst.Add(new CharacterInfo { Names = "Utf8", Minindex = 7968, Maxindex = 8581 });
            return lst;
        }
    }
}
