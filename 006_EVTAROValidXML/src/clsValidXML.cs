/*
 * Checks an XML document first as text and then against an embedded XSD schema, and reports the
 * first failure as a message. ValidationXML runs the steps in order. First come a character check
 * through CharacterCheck, then length, MST, date and goods-list rules found by substring search
 * with GetValueThe. Then it strips TTKhac elements and picks a schema kind in loaiTB from the root
 * tag, form number and series. Last, an XmlReader pass runs over the text. The thread-static
 * fields carry state between these steps, so ValidationXML resets them before ValidationCallBack
 * records reader events, and GetError turns those messages into Vietnamese.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Linq;

namespace EVTARO.ValidXML
{
    /// <summary>
    /// All members are static; callers pass text in and get results back through return values and
    /// ref parameters.
    /// </summary>
    public class clsValidXML
    {
        /// <summary>
        /// State of the current thread's call. ValidationXML resets it and ValidationCallBack writes
        /// to it; each thread has its own, so concurrent calls keep their own result and message.
        /// </summary>
        [ThreadStatic]
        private static string strError = "";
        /// <summary>
        /// The schema chosen for the document; null (no schema) until a rule chooses one.
        /// </summary>
        [ThreadStatic]
        private static LoaiTB? loaiTB;
        /// <summary>
        /// Overall result of a ValidationXML call. It is set true at the start and replaced by
        /// CharacterCheck's result when that check runs. ValidationCallBack sets it false on any
        /// reader error or warning, and its final value is what ValidationXML returns after the
        /// reader pass.
        /// </summary>
        [ThreadStatic]
        private static bool checkXML = true;
        /// <summary>
        /// Scratch target for GetValueThe inside ValidationXML. GetValueThe clears it before
        /// searching, so a missing tag leaves it empty rather than holding the previous tag's
        /// value.
        /// </summary>
        [ThreadStatic]
        private static string strOutput = string.Empty;
        /// <summary>
        /// Receives from CheckValidThongTinKhac the first tag that follows an overlong TTKhac
        /// element; ValidationXML puts it at the front of its error message.
        /// </summary>
        [ThreadStatic]
        private static string strTheGocError = string.Empty;
        /// <summary>
        /// Receives from CheckValidThongTinKhac how many characters the overlong TTKhac content has
        /// beyond 500; for example, 523 characters give 23.
        /// </summary>
        [ThreadStatic]
        private static int SLVuotQua = 0;
        #region GetValueThe
        /// <summary>
        /// Passes back through strOutput the text between the first TheStart and the first TheEnd,
        /// and returns an empty status string when that works. A missing TheStart returns a
        /// not-found message. Any exception returns its message, for example the negative length
        /// when TheEnd is absent or comes before TheStart. Most callers ignore the status and test
        /// strOutput. Example: in "&lt;A&gt;&lt;B&gt;x&lt;/B&gt;&lt;/A&gt;" with "&lt;B&gt;" and
        /// "&lt;/B&gt;", first is 3 and end is 7, so Substring(3, 4) gives "&lt;B&gt;x" and
        /// removing "&lt;B&gt;" leaves "x".
        /// </summary>
        public static string GetValueThe(string strXML, string TheStart, string TheEnd, ref string strOutput)
        {
            try
            {   
                // Cleared before any search so every failure path leaves strOutput empty; callers
                // rely on that to treat a missing tag as an empty value.
                strOutput = "";
                string strValue = string.Empty;
                if (strXML.Contains(TheStart))
                {
                    int first = strXML.IndexOf(TheStart);
                    // The closing tag is searched from the start of the text, not from first, so
                    // the first closing tag anywhere in strXML ends the slice.
                    int end = strXML.IndexOf(TheEnd);
                    strValue = strXML.Substring(first, (end - first));
                    // The slice still begins with TheStart; removing it leaves only the content.
                    strValue = strValue.Replace(TheStart, "");
                    strOutput = strValue;
                }
                else
                {
                    return "Không tìm thấy thẻ được lấy giá trị: " + TheStart;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }
        #endregion
        #region CheckTB_MaCQTCap
        /// <summary>
        /// Loads the text into an XmlDocument and walks every HDon element. Only entries whose
        /// KHHDon starts with "C" and whose KHMSHDon is one character are checked, and each must
        /// carry an MCQTCap child with non-empty text. The first entry that fails writes a message
        /// naming its SHDon and KHHDon to strError and returns false. A document with no HDon, or
        /// none that qualifies, returns true.
        /// </summary>
        public static bool CheckTB_MaCQTCap(string strXMLInput, ref string strError)
        {
            XmlDocument xml = new XmlDocument();
            // With no resolver, LoadXml does not fetch external resources named by the text.
            xml.XmlResolver = null;
            xml.LoadXml(strXMLInput);
            XmlNodeList nodelist = xml.GetElementsByTagName("HDon");
            if (nodelist.Count > 0)
            {
                foreach (XmlNode node in nodelist)
                {
                    string inexml = node.InnerXml;
                    // Strips the default-namespace attribute from the serialized children so the
                    // later search for a bare "<MCQTCap>" can match a child written with that
                    // attribute.
                    inexml = inexml.Replace(" xmlns=\"http://www.w3.org/2001/XMLSchema\"", "");
                    string kh = node["KHHDon"].InnerText;
                    string kh_ms = node["KHMSHDon"].InnerText;
                    // Example: KHHDon "C23TAA" with KHMSHDon "1" is checked, while "K23TAA", or a
                    // two-character KHMSHDon, is skipped. An empty KHHDon makes Substring(0, 1)
                    // throw.
                    if (kh.Substring(0, 1) == "C" && kh_ms.Length == 1)
                    {
                        string sohd = node["SHDon"].InnerText;
                        // Two separate failures share one message: the tag absent from the entry,
                        // and, below, the tag present with empty text.
                        if (!inexml.Contains("<MCQTCap>"))
                        {
                            strError = string.Format("Hóa đơn có số '{0}', ký hiệu '{1}' chưa có mã của CQT cấp", sohd, kh);
                            return false;
                        }
                        string ma = node["MCQTCap"].InnerText;
                        if (String.IsNullOrEmpty(ma))
                        {
                            strError = string.Format("Hóa đơn có số '{0}', ký hiệu '{1}' chưa có mã của CQT cấp", sohd, kh);
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        #endregion
        #region GetXSDFileName
        /// <summary>
        /// Sets the static loaiTB from the form number (mauso 1, 2, 5) and the fourth character of
        /// the six-character series. "M" selects the _MTT schemas. For form 1, a buyer block
        /// holding both SHChieu and QTich selects HDGTGT_KIEM_TKHT. The method always returns true.
        /// With other inputs loaiTB is left as ValidationXML reset it, at null, and no schema is found.
        /// </summary>
        public static bool GetXSDFileName(string inputXML, string mauso, string kyhieu)
        {
            // A null, empty or non-six-character series sets nothing and falls through to the
            // final true.
            if (!String.IsNullOrEmpty(kyhieu) && kyhieu.Length == 6)
            {
                // Index 3 is the fourth character; for example, "C23MAA" gives "M" and "C23TAA"
                // gives "T".
                string ValueKyHieuHoaDonInXML = kyhieu.Substring(3, 1);
                if (ValueKyHieuHoaDonInXML == "M")
                {
                    // Form numbers other than 1, 2 and 5 set nothing in either branch.
                    if (mauso == "1")
                    {
                        loaiTB = LoaiTB.HDGTGT_MTT;
                        return true;
                    }
                    else if (mauso == "2")
                    {
                        loaiTB = LoaiTB.HDBH_MTT;
                        return true;
                    }
                    else if (mauso == "5")
                    {
                        loaiTB = LoaiTB.TEMVE_MTT;
                        return true;
                    }
                }
                else
                {
                    if (mauso == "1")
                    {
                        loaiTB = LoaiTB.HDGTGT;
                        // The buyer block is cut out by substring search, and both tags are then
                        // looked for anywhere inside it, nested tags included.
                        if (inputXML.Contains("<NMua>"))
                        {
                            // This local hides the thread-static strOutput, so this lookup leaves
                            // the field's value unchanged for ValidationXML.
                            string strOutput="";
                            GetValueThe(inputXML, "<NMua>", "</NMua>", ref strOutput);
                            if (strOutput.Contains("<SHChieu>") && strOutput.Contains("<QTich>"))
                            {
                                loaiTB = LoaiTB.HDGTGT_KIEM_TKHT;
                            }
                        }
                        return true;
                    }
                    else if (mauso == "2")
                    {
                        loaiTB = LoaiTB.HDBH;
                        return true;
                    }
                    else if (mauso == "5")
                    {
                        loaiTB = LoaiTB.TEMVE;
                        return true;
                    }
                }
            }
            return true;
        }
        #endregion
        #region CheckValidThongTinKhac
        /// <summary>
        /// Scans each TTKhac element in turn and fails on the first whose content is longer than
        /// 500 characters. The content measured is everything between the tags, child markup
        /// included, after removing CRLF pairs and tab characters; spaces and lone line feeds still
        /// count. On failure it writes the following tag to strTheGocError and the excess to
        /// SLVuotQua and returns false. With no TTKhac, or all within the limit, it returns true.
        /// Reassigning strXml does not change the caller's string.
        /// </summary>
        public static bool CheckValidThongTinKhac(string strXml, ref string strTheGocError, ref int SLVuotQua) 
        {  
            bool check = true;
            string TheStart = "<TTKhac>";
            string TheEnd = "</TTKhac>";
            int number = 1;

            // Each pass handles the first remaining TTKhac and then cuts strXml past its closing
            // tag, so the loop ends once no opening tag is left.
            while (number > 0) 
            {
                if (strXml.Contains(TheStart))
                {
                    string strValue = string.Empty;
                    int first = strXml.IndexOf(TheStart);
                    int end = strXml.IndexOf(TheEnd);
                    // The length is end - first + 9, so the slice runs from the opening tag
                    // through the closing tag. Example: first 10 and end 40 give Substring(10,
                    // 39), which covers the nine-character "</TTKhac>" at positions 40 to 48.
                    strValue = strXml.Substring(first, (end - (first - TheEnd.Length)));
                    strValue = strValue.Replace("\r\n", "");
                    strValue = strValue.Replace("\t\t\t\t", "");
                    strValue = strValue.Replace("\t\t\t", "");
                    strValue = strValue.Replace("\t\t", "");
                    // After the longer runs are gone this removes every remaining single tab, so
                    // no tab of any run length is counted.
                    strValue = strValue.Replace("\t", "");
                    strValue = strValue.Replace(TheStart, "");
                    strValue = strValue.Replace(TheEnd, "");
                    // The text is cut before the length test so that, on failure, strXml begins
                    // right after this closing tag.
                    strXml = strXml.Substring(end + TheEnd.Length);
                    if (strValue.Length > 500)
                    {
                        string strTheError = string.Empty;
                        // The first tag after the closing tag is reported, with every slash
                        // removed. Example: remaining text "</DLHDon>..." gives first2 0 and end2
                        // 8, and the result is "<DLHDon>".
                        int first2 = strXml.IndexOf("<");
                        int end2 = strXml.IndexOf(">");
                        strTheError = strXml.Substring(first2, end2 - first2 + 1).Replace("/", "");
                        strTheGocError = strTheError;
                        SLVuotQua = strValue.Length - 500;
                        check = false;
                        return check;
                    }
                    if (strXml.Contains(TheStart))
                        number = 1;

                }
                else
                    number = 0;
            }
            return check;
        }
        #endregion
        #region BoTheTTKhac
        /// <summary>
        /// Removes each TTKhac element, from its opening tag through the first closing tag in the
        /// text, and returns what is left. ValidationXML calls it after the length and MST checks,
        /// so schema validation and later tag lookups never see these elements. Example:
        /// "a&lt;TTKhac&gt;x&lt;/TTKhac&gt;b" gives first 1 and end 10, keeps "a" and the text from
        /// index 19, and returns "ab".
        /// </summary>
        public static string BoTheTTKhac(string strXml)
        {
            string TheStart = "<TTKhac>";
            string TheEnd = "</TTKhac>";
            int number = 1;
            
            while (number > 0)
            {
                if (strXml.Contains(TheStart))
                {
                    int first = strXml.IndexOf(TheStart);
                    int end = strXml.IndexOf(TheEnd);
                    int lenth = strXml.Length;
                    // The second Substring takes everything after the closing tag: its length is
                    // the total minus the index just past that tag.
                    strXml = strXml.Substring(0, first) + strXml.Substring(end + TheEnd.Length, lenth - (end + TheEnd.Length));
                    if (strXml.Contains(TheStart))
                        number = 1;
                }
                else
                    number = 0;
            }
            return strXml;
        }
        #endregion
        #region CheckDate
        /// <summary>
        /// Requires a non-empty NLap and compares its characters at positions 2 and 3 with the
        /// series' characters at positions 1 and 2. Example: NLap "2023-05-10" gives "23" and
        /// series "C23TAA" gives "23", so the call returns true; series "C22TAA" fails. A missing
        /// NLap counts as empty because GetValueThe clears the value first. An NLap shorter than
        /// four characters, or a series shorter than three, makes Substring throw.
        /// </summary>
        public static bool CheckDate(string strXML, string strKyHieu,ref string strError)
        {
            string value = "";
            string namKyHieu = "";
            string namLap = "";
            GetValueThe(strXML, "<NLap>", "</NLap>", ref value);
            if (string.IsNullOrEmpty(value))
            {
                strError = "Ngày lập hóa đơn không được để trống.";
                return false;
            }
            else
            {
                namLap = value.Substring(2, 2);
                namKyHieu = strKyHieu.Substring(1, 2);
                if (namKyHieu != namLap)
                {
                    strError = "Năm của ký hiệu hóa đơn không phù hợp.";
                    return false;
                }
                else
                    return true;
            }
        }
        #endregion
        #region GetError
        /// <summary>
        /// Chuyển đổi lỗi từ tiếng anh sang tiếng việt
        /// </summary>
        /// <param name="strerror"></param>
        /// <returns type="string">Nội dung lỗi bằng tiếng việt.</returns>
        public static string GetError(string strerror)
        {
            if (strerror.Contains("The 'http://www.w3.org/2001/XMLSchema:"))
            {
                strerror = strerror.Replace("The 'http://www.w3.org/2001/XMLSchema:", "Thẻ '");
                strerror = strerror.Replace("element is invalid", "không hợp lệ ");
                strerror = strerror.Replace("The value", "Giá trị ");
                strerror = strerror.Replace("is invalid according to its datatype", "không hợp lệ theo kiểu dữ liệu ");
                strerror = strerror.Replace("- The Pattern constraint failed", "\r\nRàng buộc Mẫu không thành công");
                strerror = strerror.Replace("- The MinExclusive constraint failed", "\r\nRàng buộc MinExclusive không thành công");
                strerror = strerror.Replace("- The MaxExclusive constraint failed", "\r\nĐộ dài giá trị của thẻ vượt quá số lượng ký tự cho phép");
                strerror = strerror.Replace("- The actual length is greater than the MaxLength value", "\r\nĐộ dài giá trị của thẻ vượt quá số lượng ký tự cho phép");
                strerror = strerror.Replace("- The actual length is less than the MinLength value", "\r\nKhông được để trống giá trị của thẻ");
                strerror = strerror.Replace("- The string '", "\r\nChuỗi '");
                strerror = strerror.Replace("is not a valid Int32 value", "không phải là giá trị kiểu số");
                strerror = strerror.Replace("- The TotalDigits constraint failed", "\r\nĐộ dài giá trị của thẻ vượt quá số lượng ký tự cho phép");
            }
            else if (strerror.Contains("The element '") && strerror.Contains("List of possible elements expected:"))
            {
                strerror = strerror.Replace("The element '", "Thẻ '");
                // Removes every namespace phrase, so both the parent and the child element names
                // are left bare.
                strerror = strerror.Replace(" in namespace 'http://www.w3.org/2001/XMLSchema'", "");
                strerror = strerror.Replace("element is invalid", "không hợp lệ ");
                strerror = strerror.Replace("has invalid child element", "có phần tử con không hợp lệ:\r\nThiếu thẻ, thừa thẻ hoặc sai thứ tự hiển thị thẻ tại vị trí thẻ");
                strerror = strerror.Replace("has incomplete content", "có nội dung chưa hoàn chỉnh");
                // The branch test guarantees the list marker is present, so next is never -1, and
                // the list of expected elements is cut off.
                int next = strerror.IndexOf("List of possible elements expected:");
                strerror = strerror.Substring(0, next);
            }
            return strerror;
        }
        #endregion
        #region CheckValidTaxCode
        /// <summary>
        /// Check Valid Tax Code
        /// </summary>
        public static bool CheckValidTaxCode(string strXML, ref string TaxCodeError)
        {
            // Checks the MST inside NBan and inside NMua and, for an NMua with a non-empty MST,
            // its DChi. A bad MST records a message and checking continues, with false returned at
            // the end. A DChi problem returns false at once. Missing blocks, missing MST tags and
            // empty MST values all pass.
            bool check = true;
            TaxCodeError = "";
            string strKHHDon = "";
            // The series is read up front for the DChi rule below; a missing KHHDon leaves it
            // empty.
            GetValueThe(strXML, "<KHHDon>", "</KHHDon>", ref strKHHDon);
            #region Check_MST_B_Ban
            if (strXML.Contains("<NBan>"))
            {
                string strNBanInput = "";
                GetValueThe(strXML, "<NBan>", "</NBan>", ref strNBanInput);
                // The MST lookup runs inside the NBan text only, so an MST elsewhere in the
                // document is not taken for this one.
                if (strNBanInput.Contains("<MST>"))
                {
                    string strMST_B = "";
                    GetValueThe(strNBanInput, "<MST>", "</MST>", ref strMST_B);
                    if (!String.IsNullOrEmpty(strMST_B))
                    {
                        // A true result from CharacterCheck.CheckKy_Tu_MaSoThue is treated as a
                        // bad value.
                        if (CharacterCheck.CheckKy_Tu_MaSoThue(strMST_B))
                        {
                            check = false;
                            TaxCodeError = "Mã số thuế bên bán sai định dạng dữ liệu: " + strMST_B;
                        }
                    }
                }
            }
            #endregion
            #region Check_MST_B_Mua
            if (strXML.Contains("<NMua>"))
            {
                string strNMuaInput = "";
                GetValueThe(strXML, "<NMua>", "</NMua>", ref strNMuaInput);
                if (strNMuaInput.Contains("<MST>"))
                {
                    string strMST_B = "";
                    GetValueThe(strNMuaInput, "<MST>", "</MST>", ref strMST_B);
                    if (!String.IsNullOrEmpty(strMST_B))
                    {
                        if (CharacterCheck.CheckKy_Tu_MaSoThue(strMST_B))
                        {
                            check = false;
                            // A second message is joined to the first with a line break; when the
                            // NBan MST passed, it stands alone.
                            if (!string.IsNullOrEmpty(TaxCodeError))
                                TaxCodeError += "\r\n" + "Mã số thuế bên mua sai định dạng dữ liệu: " + strMST_B;
                            else
                                TaxCodeError += "Mã số thuế bên mua sai định dạng dữ liệu: " + strMST_B;
                        }
                        // The DChi rule applies only when the NMua MST is non-empty, and it runs
                        // whether or not that MST passed the format check.
                        if (strNMuaInput.Contains("<DChi>"))
                        {
                            string strDChiInput = "";
                            GetValueThe(strNMuaInput, "<DChi>", "</DChi>", ref strDChiInput);
                            // A DChi tag with empty text fails at once; its message is appended to
                            // any earlier one with no separator.
                            if (string.IsNullOrEmpty(strDChiInput))
                            {
                                TaxCodeError += "Thông tin địa chỉ bên mua không được để trống. ";
                                return false;
                            }
                        }
                        else
                        {
                            // Without a DChi tag, the address is required unless the series'
                            // fourth character is "M": for example, "C23MAA" passes and "C23TAA"
                            // fails. An empty series skips the rule, and a non-empty series
                            // shorter than four characters makes Substring throw.
                            if (!String.IsNullOrEmpty(strKHHDon))
                            {
                                if (strKHHDon.Substring(3, 1) != "M")
                                {
                                    TaxCodeError += "Thiếu thông tin địa chỉ bên mua(Có MST thì bắt buộc phải có thông tin địa chỉ.) ";
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            return check;
        }
        /// <summary>
        /// Applies the same MST format check as CheckValidTaxCode to the TCCTNhap and NNT blocks,
        /// with no DChi rule. Each bad MST is recorded, the NNT message is joined to an earlier one
        /// by a line break, and the method returns false after both blocks. Missing blocks or empty
        /// MST values pass.
        /// </summary>
        public static bool CheckValidTaxCodeTNCN(string strXML, ref string TaxCodeError)
        {
            bool check = true;
            TaxCodeError = "";
            #region Check_MST_TCCTNhap
            if (strXML.Contains("<TCCTNhap>"))
            {
                string strTCCTNhap = "";
                GetValueThe(strXML, "<TCCTNhap>", "</TCCTNhap>", ref strTCCTNhap);
                if (strTCCTNhap.Contains("<MST>"))
                {
                    string strMST_B = "";
                    GetValueThe(strTCCTNhap, "<MST>", "</MST>", ref strMST_B);
                    if (!String.IsNullOrEmpty(strMST_B))
                    {
                        if (CharacterCheck.CheckKy_Tu_MaSoThue(strMST_B))
                        {
                            check = false;
                            TaxCodeError = "Mã số thuế tổ chức trả thu nhập sai định dạng dữ liệu: " + strMST_B;
                        }
                    }
                }
            }
            #endregion
            #region Check_MST_NNT
            if (strXML.Contains("<NNT>"))
            {
                string strNNT = "";
                GetValueThe(strXML, "<NNT>", "</NNT>", ref strNNT);
                if (strNNT.Contains("<MST>"))
                {
                    string strMST_B = "";
                    GetValueThe(strNNT, "<MST>", "</MST>", ref strMST_B);
                    if (!String.IsNullOrEmpty(strMST_B))
                    {
                        if (CharacterCheck.CheckKy_Tu_MaSoThue(strMST_B))
                        {
                            check = false;
                            if (!string.IsNullOrEmpty(TaxCodeError))
                                TaxCodeError += "\r\n" + "Mã số thuế của người nộp thuế sai định dạng dữ liệu: " + strMST_B;
                            else
                                TaxCodeError += "Mã số thuế của người nộp thuế sai định dạng dữ liệu: " + strMST_B;
                        }
                    }
                }
            }
            #endregion
            return check;
        }
        #endregion
        #region ValidationXML

        /// <summary>
        ///  Hàm kiểm tra file xml có đúng định dạng theo bản schema mà TCT đưa ra.
        /// </summary>
        /// <param name="refXML">file XML kiểm tra</param>
        /// <param name="Error">Lỗi trả về nếu file sai</param>
        /// <returns>True: nếu file có định dạng đúng, false: nếu file có định dạng sai</returns>
        public static bool ValidationXML(string refXML, ref string Error, bool checkkytuDB = true)
        {           
            // The method returns at the first failure with Error set. Order matters: the TTKhac
            // and MST checks see the text before TTKhac is removed, while the form, series and
            // schema steps work on the text after. An empty input fails here before any state is
            // touched.
            if (string.IsNullOrEmpty(refXML))
            {
                Error = "Nội dung XML trống.";
                return false;
            }
            // Reset on each call because the field is thread-static and keeps the previous call's
            // value on this thread. With checkkytuDB false the character check is skipped and
            // checkXML stays true.
            checkXML = true;
            if (checkkytuDB)
            {
                checkXML = CharacterCheck.CheckKyTuDacBietXML_CTThe(refXML,ref Error);
                if (!checkXML)
                {
                    return false;
                }
            }
            if (refXML.Contains("<TGia>"))
            {
                string TGia = "";
                // Only the first TGia in the text is read; an absent or empty TGia passes.
                GetValueThe(refXML, "<TGia>", "</TGia>", ref TGia);
                if(!string.IsNullOrEmpty(TGia))
                {
                    // Parsed in the current culture; non-numeric text fails like a rate of 0.
                    decimal value;
                    if (!decimal.TryParse(TGia, out value) || value<=0)
                    {
                        Error = "Tỷ giá phải lớn hơn 0 : Tỷ giá '" + TGia + "'";
                        return false;
                    }
                }
            }
            // Both fields are cleared before any rule can set them. ValidationCallBack writes
            // strError only when an event fires, and a form or series that matches no rule must
            // leave loaiTB null so the schema lookup fails.
            strError = "";
            loaiTB = null;
            string strKHMSHDon = string.Empty;
            string strKHHDon = string.Empty;
            // These declaration spellings are removed wherever they stand, and a leading
            // declaration of any other spelling, so the root tag starts the text for the
            // 30-character check below.
            refXML = refXML.Replace("<?xml version='1.0' encoding='utf-8'?>", "");
            refXML = refXML.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            refXML = refXML.Replace("<?xml version='1.0'>", "");
            refXML = refXML.Replace("<?xml version=\"1.0\">", "");
            refXML = Regex.Replace(refXML, @"^\s*<\?xml[^>]*>", "");
			// A root tag gets the default namespace only when it starts within the first 30
			// characters; an absent tag gives -1, which also passes, but then Replace changes
			// nothing. HDon entries deeper inside a TBao keep their plain tag, so the HDon branch
			// below does not claim that document. The URI matches the TargetNamespace later forced
			// on the schema, which lets the elements validate against it.
			if(refXML.IndexOf("<HDon>") < 30)
				refXML = refXML.Replace("<HDon>", "<HDon xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if(refXML.IndexOf("<BTHDLieu>") < 30)
			    refXML = refXML.Replace("<BTHDLieu>", "<BTHDLieu xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if(refXML.IndexOf("<TBao>") < 30)
			    refXML = refXML.Replace("<TBao>", "<TBao xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if(refXML.IndexOf("<TKhai>") < 30)
			    refXML = refXML.Replace("<TKhai>", "<TKhai xmlns =\"http://www.w3.org/2001/XMLSchema\">");
                if(refXML.IndexOf("<CTu>") < 30)
			    refXML = refXML.Replace("<CTu>", "<CTu xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            // Runs on the text that still holds TTKhac, with its results passed back through the
            // thread-static strTheGocError and SLVuotQua. Example: 523 characters followed by
            // "</TTin>" report "<TTin>" and an excess of 23.
            if (!CheckValidThongTinKhac(refXML, ref strTheGocError, ref SLVuotQua))
            {
                Error = strTheGocError + ": Độ dài thẻ <TTKhac> vượt quá 500 ký tự ( Số ký tự vượt quá: " + SLVuotQua.ToString() + " )";
                return false;
            }
            // Applies to any document with NBan or NMua text, whatever its root; CheckValidTaxCode
            // writes its own message to Error.
            if (!CheckValidTaxCode(refXML, ref Error))
            {
                return false;
            }
            // From here on, tag lookups and the schema pass work on the text without TTKhac
            // elements.
            refXML = BoTheTTKhac(refXML);
            // Matches only when the namespace was injected above, that is, when HDon starts within
            // the first 30 characters.
            if (refXML.Contains("<HDon xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                //Get thẻ khmshdon và khhdon kiểm tra tính hợp lăn
                GetValueThe(refXML, "<KHMSHDon>", "</KHMSHDon>", ref strOutput);
                strKHMSHDon = strOutput;
                // A form number longer than one character is rejected. A missing KHMSHDon gives an
                // empty value, which passes here and, unless an earlier rule fails, ends at the
                // unknown-form message below.
                if (strKHMSHDon.Length > 1)
                {
                    Error = "Độ dài giá trị của \"Mẫu số\" vượt quá số lượng ký tự cho phép.";
                    return false;
                }
                GetValueThe(refXML, "<KHHDon>", "</KHHDon>", ref strOutput);
                strKHHDon = strOutput;
                if (strKHMSHDon.Contains("BLP"))
                    return true;
                // CheckDate's message goes to this local, which within this block hides the
                // thread-static field of the same name; the field read after the reader pass is
                // not affected.
                string strError = "";
                if (!CheckDate(refXML,strKHHDon,ref strError))
                {
                    Error = strError;
                    return false;
                }
                #region Add 2018-10-17 Kiểm tra hóa đơn thay thế chưa có thông tin hàng hóa
                // With TTHDLQuan present and TCHDon "1", DSHHDVu is required. With TTHDLQuan and
                // any other TCHDon the goods list is optional, and without TTHDLQuan it is always
                // required.
                if (refXML.Contains("<TTHDLQuan>"))
                {
                    string strTCHDon = string.Empty;
                    GetValueThe(refXML,"<TCHDon>","</TCHDon>",ref strOutput);
                    strTCHDon = strOutput;
                    if(strTCHDon=="1")
                    {
                        if(!refXML.Contains("<DSHHDVu>"))
                        {
                            Error = "Thiếu thông tin hàng hóa dịch vụ! \r\nHóa đơn thay thế bắt buộc phải có thông tin hàng hóa, dịch vụ.";
                            return false;
                        }
                    }
                }
                else
                {
                    if (!refXML.Contains("<DSHHDVu>"))
                    {
                        Error = "Thiếu thông tin hàng hóa dịch vụ! \r\nHóa đơn gốc bắt buộc phải có thông tin hàng hóa, dịch vụ.";
                        return false;
                    }
                }
                #endregion
                // Forms 1, 2 and 5 go through GetXSDFileName. Form 6 picks a delivery-note schema
                // from the fourth character of the series. A bad series length or an unknown form
                // returns false with its message.
                if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "1")
                {
                    // GetXSDFileName always returns true, so its result is ignored; a series that
                    // is not six characters leaves loaiTB null, and the schema lookup then fails
                    // with the no-xsd message.
                    GetXSDFileName(refXML, strKHMSHDon, strKHHDon);
                }
                else if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "2")
                {
                    GetXSDFileName(refXML, strKHMSHDon, strKHHDon);
                }
                else if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "5")
                {
                    GetXSDFileName(refXML, strKHMSHDon, strKHHDon);
                }
                else if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "6")
                {
                    if (!string.IsNullOrEmpty(strKHHDon) && strKHHDon.Length == 6)
                    {
                        string value = strKHHDon.Substring(3, 1);
                        if (value == "N")
                        {
                            loaiTB = LoaiTB.PXKKVCNB;
                        }
                        else if (value == "B")
                        {
                            loaiTB = LoaiTB.PXKKHGDL;
                        }
                        else
                        {
                            Error = "Ký hiệu hóa đơn sai";
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Ký hiệu phiếu xuất kho không đúng định dạng: " + strKHHDon;
                        return false;
                    }
                }
                else
                {
                    Error = "ValidationXML: Không tìm thấy mẫu số tương ứng theo TT78: " + strKHMSHDon;
                    return false;
                }
            }
            else if (refXML.Contains("<TBao xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                // The schema kind is set before the MCQTCap check runs; if that check fails, the
                // method returns before the schema lookup.
                loaiTB = LoaiTB.TBHDDTCSS;
                if(!CheckTB_MaCQTCap(refXML, ref Error))
                {
                    return false;
                }
            }
            else if (refXML.Contains("<TKhai xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.XMLTOKHAI;
            }
            else if (refXML.Contains("<BTHDLieu xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.BTHDLHD;
            }
            else if (refXML.Contains("<CTu xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.TNCN;
                if (!CheckValidTaxCodeTNCN(refXML, ref Error))
                {
                    return false;
                }
            }
            else
            {
                Error = "ValidationXML: File XML không đúng định dạng. ";
                return false;
            }
            // Searches the embedded resources for the first name ending in the file name that
            // loaiTB selects. A null loaiTB matches no case, so fileToXsd stays empty and the call
            // fails below.
            string fileToXsd = "";
            foreach (string strname in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                switch (loaiTB)
                {
                    case LoaiTB.HDGTGT:
                        if (strname.EndsWith("HDGTGT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBH:
                        if (strname.EndsWith("HDBH.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBTSC:
                        if (strname.EndsWith("HDBTSC.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBHDTQG:
                        if (strname.EndsWith("HDBHDTQG.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.PXKKVCNB:
                        if (strname.EndsWith("PXKKVCNB.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.PXKKHGDL:
                        if (strname.EndsWith("PXKKHGDL.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.XMLTOKHAI:
                        if (strname.EndsWith("XMLTOKHAI.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.TBHDDTCSS:
                        if (strname.EndsWith("TBHDDTCSS.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.BTHDLHD:
                        // LDau picks one of two schemas: "1" the BTHDLIEULD file, "0" the
                        // BTHDLIEUBS file. Any other value, or no LDau tag, fails on the first
                        // resource name examined. The lookup repeats on every resource name until
                        // a match, rewriting strOutput each time.
                        GetValueThe(refXML, "<LDau>", "</LDau>", ref strOutput);
                        if (!String.IsNullOrEmpty(strOutput) && strOutput == "1")
                        {
                            if (strname.EndsWith("BTHDLIEULD.xsd"))
                            {
                                fileToXsd = strname;
                            }
                        }
                        else if (!String.IsNullOrEmpty(strOutput) && strOutput == "0")
                        {
                            if (strname.EndsWith("BTHDLIEUBS.xsd"))
                            {
                                fileToXsd = strname;
                            }
                        }
                        else
                        {
                            Error = "Lỗi dữ liệu xml";
                            return false;
                        }
                        break;
                    case LoaiTB.TEMVE:
                        if (strname.EndsWith("TEMVE.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.TNCN:
                        if (strname.EndsWith("TNCN.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDGTGT_MTT:
                        if (strname.EndsWith("HDGTGT_MTT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBH_MTT:
                        if (strname.EndsWith("HDBH_MTT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.TEMVE_MTT:
                        if (strname.EndsWith("TEMVE_MTT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDGTGT_KIEM_TKHT:
                         if (strname.EndsWith("HDGTGT_KIEM_TKHT.xsd"))
                            {
                                fileToXsd = strname;
                            }
                        break;
                }
                // The loop stops at the first match, so resource order decides between names that
                // share the suffix.
                if (!String.IsNullOrEmpty(fileToXsd))
                    break;
            }
            // Reached when loaiTB is null or when no resource name ends with the expected file
            // name.
            if (String.IsNullOrEmpty(fileToXsd))
            {
                Error = "Không có file xsd tương ứng";
                return false;
            }
            try
            {
                System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
                Assembly _assembly = Assembly.GetExecutingAssembly();
                XmlSchema schema;
                using (StreamReader _streamReader = new StreamReader(_assembly.GetManifestResourceStream(fileToXsd)))
                {
                    // Problems met while reading the schema go to SchemaValidationCallback, which
                    // discards them.
                    schema = System.Xml.Schema.XmlSchema.Read(_streamReader, SchemaValidationCallback);
                }
                // The schema's target namespace is replaced with the URI injected into the root
                // tag above, so the document's elements fall in the schema's namespace whatever
                // the file declares.
                schema.TargetNamespace = "http://www.w3.org/2001/XMLSchema";
                settings.Schemas.Add(schema);
                settings.ValidationType = System.Xml.ValidationType.Schema;
                // With no resolver, schema locations named by the document are not fetched: only
                // the embedded schema applies.
                settings.XmlResolver = null;
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
                // Warnings are reported too, and ValidationCallBack counts them as failures, so a
                // warning alone makes the call return false.
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);

                // The reader validates the text after all rewriting: declaration removed,
                // namespace injected and TTKhac stripped.
                XmlReader myXmlReader = XmlReader.Create(new System.IO.StringReader(refXML), settings);
                // Reading to the end drives validation, and each event calls ValidationCallBack on
                // this thread, which is why thread-static fields carry the result. A document that
                // is not well-formed throws here, and its exception message becomes Error.
                while (myXmlReader.Read()) { }
                myXmlReader.Close();
                // Error becomes the last reader message, or empty when no event fired, which is
                // exactly when checkXML is still true.
                Error = strError;
                return checkXML;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }
        }
        /// <summary>
        ///  Hàm kiểm tra file xml có đúng định dạng theo bản schema mà TCT đưa ra.
        /// </summary>
        /// <param name="refXML">file XML kiểm tra</param>
        /// <param name="Error">Lỗi trả về nếu file sai</param>
        /// <returns>True: nếu file có định dạng đúng, false: nếu file có định dạng sai</returns>
        public static bool ValidationXML(string refXML, ref string Error,ref string errorcode , bool checkkytuDB = true)
        {
            // The same pipeline as the two-argument overload, but errorcode is set to "1" on every
            // failure path. Differences from that overload: there is no exchange-rate check, no
            // single-character form-number check, and no MCQTCap check for notices.
            if (string.IsNullOrEmpty(refXML))
            {
                // Every failure sets errorcode to "1"; a successful call leaves errorcode as the
                // caller passed it.
                Error = "Nội dung XML trống.";
                errorcode = "1";
                return false;
            }
            // The thread-static result flag is reset per call, as in the other overload.
            checkXML = true;
            if (checkkytuDB)
            {
                checkXML = CharacterCheck.CheckKyTuDacBietXML_CTThe(refXML, ref Error);
                if (!checkXML)
                {
                    errorcode = "1";
                    return false;
                }
            }
            // Cleared before the rules run so that values from an earlier call on this thread
            // cannot survive into this one.
            strError = "";
            loaiTB = null;
            string strKHMSHDon = string.Empty;
            string strKHHDon = string.Empty;
            refXML = refXML.Replace("<?xml version='1.0' encoding='utf-8'?>", "");
            refXML = refXML.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            refXML = refXML.Replace("<?xml version='1.0'>", "");
            refXML = refXML.Replace("<?xml version=\"1.0\">", "");
            refXML = Regex.Replace(refXML, @"^\s*<\?xml[^>]*>", "");
            if (refXML.IndexOf("<HDon>") < 30)
                refXML = refXML.Replace("<HDon>", "<HDon xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if (refXML.IndexOf("<BTHDLieu>") < 30)
                refXML = refXML.Replace("<BTHDLieu>", "<BTHDLieu xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if (refXML.IndexOf("<TBao>") < 30)
                refXML = refXML.Replace("<TBao>", "<TBao xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if (refXML.IndexOf("<TKhai>") < 30)
                refXML = refXML.Replace("<TKhai>", "<TKhai xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if(refXML.IndexOf("<CTu>") < 30)
			    refXML = refXML.Replace("<CTu>", "<CTu xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if (!CheckValidThongTinKhac(refXML, ref strTheGocError, ref SLVuotQua))
            {
                Error = strTheGocError + ": Độ dài thẻ <TTKhac> vượt quá 500 ký tự ( Số ký tự vượt quá: " + SLVuotQua.ToString() + " )";
                errorcode = "1";
                return false;
            }
            if (!CheckValidTaxCode(refXML, ref Error))
            {
                errorcode = "1";
                return false;
            }
            refXML = BoTheTTKhac(refXML);
            if (refXML.Contains("<HDon xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                //Get thẻ khmshdon và khhdon kiểm tra tính hợp lăn
                GetValueThe(refXML, "<KHMSHDon>", "</KHMSHDon>", ref strOutput);
                // With no single-character limit on the form number here, a value containing "BLP"
                // reaches the test below.
                strKHMSHDon = strOutput;
                GetValueThe(refXML, "<KHHDon>", "</KHHDon>", ref strOutput);
                strKHHDon = strOutput;
                // Such a document returns true at once, with no date, goods, form-routing or
                // schema check.
                if (strKHMSHDon.Contains("BLP"))
                    return true;
                string strError = "";
                if (!CheckDate(refXML, strKHHDon, ref strError))
                {
                    Error = strError;
                    errorcode = "1";
                    return false;
                }
                #region Add 2018-10-17 Kiểm tra hóa đơn thay thế chưa có thông tin hàng hóa
                if (refXML.Contains("<TTHDLQuan>"))
                {
                    string strTCHDon = string.Empty;
                    GetValueThe(refXML, "<TCHDon>", "</TCHDon>", ref strOutput);
                    strTCHDon = strOutput;
                    if (strTCHDon == "1")
                    {
                        if (!refXML.Contains("<DSHHDVu>"))
                        {
                            Error = "Thiếu thông tin hàng hóa dịch vụ! \r\nHóa đơn thay thế bắt buộc phải có thông tin hàng hóa, dịch vụ.";
                            errorcode = "1";
                            return false;
                        }
                    }
                }
                else
                {
                    if (!refXML.Contains("<DSHHDVu>"))
                    {
                        Error = "Thiếu thông tin hàng hóa dịch vụ! \r\nHóa đơn gốc bắt buộc phải có thông tin hàng hóa, dịch vụ.";
                        errorcode = "1";
                        return false;
                    }
                }
                #endregion
                // Forms 1, 2 and 5 go through GetXSDFileName, whose true result is ignored; a
                // series that is not six characters leaves loaiTB null and fails at the schema
                // lookup.
                if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "1")
                {
                    GetXSDFileName(refXML, strKHMSHDon, strKHHDon);
                }
                else if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "2")
                {
                    GetXSDFileName(refXML, strKHMSHDon, strKHHDon);
                }
                else if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "5")
                {
                    GetXSDFileName(refXML, strKHMSHDon, strKHHDon);
                }
                else if (!String.IsNullOrEmpty(strKHMSHDon) && strKHMSHDon == "6")
                {
                    if (!string.IsNullOrEmpty(strKHHDon) && strKHHDon.Length == 6)
                    {
                        string value = strKHHDon.Substring(3, 1);
                        if (value == "N")
                        {
                            loaiTB = LoaiTB.PXKKVCNB;
                        }
                        else if (value == "B")
                        {
                            loaiTB = LoaiTB.PXKKHGDL;
                        }
                        else
                        {
                            Error = "Ký hiệu hóa đơn sai";
                            errorcode = "1";
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Ký hiệu phiếu xuất kho không đúng định dạng: " + strKHHDon;
                        errorcode = "1";
                        return false;
                    }
                }
                else
                {
                    Error = "ValidationXML: Không tìm thấy mẫu số tương ứng theo TT78: " + strKHMSHDon;
                    errorcode = "1";
                    return false;
                }
            }
            else if (refXML.Contains("<TBao xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.TBHDDTCSS;
            }
            else if (refXML.Contains("<TKhai xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.XMLTOKHAI;
            }
            else if (refXML.Contains("<BTHDLieu xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.BTHDLHD;
            }
            else if (refXML.Contains("<CTu xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.TNCN;
                if (!CheckValidTaxCodeTNCN(refXML, ref Error))
                {
                    errorcode = "1";
                    return false;
                }
            }
            else
            {
                Error = "ValidationXML: File XML không đúng định dạng. ";
                errorcode = "1";
                return false;
            }
            string fileToXsd = "";
            foreach (string strname in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                switch (loaiTB)
                {
                    case LoaiTB.HDGTGT:
                        if (strname.EndsWith("HDGTGT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBH:
                        if (strname.EndsWith("HDBH.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBTSC:
                        if (strname.EndsWith("HDBTSC.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBHDTQG:
                        if (strname.EndsWith("HDBHDTQG.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.PXKKVCNB:
                        if (strname.EndsWith("PXKKVCNB.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.PXKKHGDL:
                        if (strname.EndsWith("PXKKHGDL.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.XMLTOKHAI:
                        if (strname.EndsWith("XMLTOKHAI.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.TBHDDTCSS:
                        if (strname.EndsWith("TBHDDTCSS.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.BTHDLHD:
                        // The LDau choice is the same as in the other overload; any value other
                        // than "0" or "1" sets errorcode and fails on the first resource name.
                        GetValueThe(refXML, "<LDau>", "</LDau>", ref strOutput);
                        if (!String.IsNullOrEmpty(strOutput) && strOutput == "1")
                        {
                            if (strname.EndsWith("BTHDLIEULD.xsd"))
                            {
                                fileToXsd = strname;
                            }
                        }
                        else if (!String.IsNullOrEmpty(strOutput) && strOutput == "0")
                        {
                            if (strname.EndsWith("BTHDLIEUBS.xsd"))
                            {
                                fileToXsd = strname;
                            }
                        }
                        else
                        {
                            Error = "Lỗi dữ liệu xml";
                            errorcode = "1";
                            return false;
                        }
                        break;
                    case LoaiTB.TEMVE:
                        if (strname.EndsWith("TEMVE.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.TNCN:
                        if (strname.EndsWith("TNCN.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDGTGT_MTT:
                        if (strname.EndsWith("HDGTGT_MTT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDBH_MTT:
                        if (strname.EndsWith("HDBH_MTT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.TEMVE_MTT:
                        if (strname.EndsWith("TEMVE_MTT.xsd"))
                        {
                            fileToXsd = strname;
                        }
                        break;
                    case LoaiTB.HDGTGT_KIEM_TKHT:
                         if (strname.EndsWith("HDGTGT_KIEM_TKHT.xsd"))
                            {
                                fileToXsd = strname;
                            }
                        break;
                }
                if (!String.IsNullOrEmpty(fileToXsd))
                    break;
            }
            if (String.IsNullOrEmpty(fileToXsd))
            {
                Error = "Không có file xsd tương ứng";
                errorcode = "1";
                return false;
            }
            try
            {
                System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
                Assembly _assembly = Assembly.GetExecutingAssembly();
                XmlSchema schema;
                using (StreamReader _streamReader = new StreamReader(_assembly.GetManifestResourceStream(fileToXsd)))
                {
                    schema = System.Xml.Schema.XmlSchema.Read(_streamReader, SchemaValidationCallback);
                }
                schema.TargetNamespace = "http://www.w3.org/2001/XMLSchema";
                settings.Schemas.Add(schema);
                settings.ValidationType = System.Xml.ValidationType.Schema;
                settings.XmlResolver = null;
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);

                XmlReader myXmlReader = XmlReader.Create(new System.IO.StringReader(refXML), settings);
                while (myXmlReader.Read()) { }
                myXmlReader.Close();
                Error = strError;
                // Any reader error or warning left checkXML false, and that maps to errorcode "1".
                if(!checkXML)
                    errorcode = "1";
                return checkXML;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                errorcode = "1";
                return false;
            }
        }
        #endregion

        #region CalBack
        /// <summary>
        /// Validation event handler for the reader. An error is reported as "ERROR:" with a
        /// translated message, a warning as "WARNING:" with the reader's message; both set checkXML
        /// to false. Only the last event's message survives in strError.
        /// </summary>
        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            // The start value matters only if the parse fails, and in that case neither branch
            // runs and the event is ignored.
            XmlSeverityType type = XmlSeverityType.Warning;
            // The severity is turned into its name and parsed back through TryParseEnum; both
            // XmlSeverityType members are defined names, so the parse yields the same value.
            if (TryParseEnum<XmlSeverityType>(args.Severity.ToString(), out type))
            {
                if (type == XmlSeverityType.Error)
                {
                    checkXML = false;
                    strError = "ERROR:" + GetError(args.Message);
                }
                if (type == XmlSeverityType.Warning)
                {
                    strError = "WARNING:" + args.Message;
                    checkXML = false;
                }
            }
        }
        /// <summary>
        /// Passed to XmlSchema.Read so that problems found while reading an embedded schema raise
        /// events rather than exceptions; the empty body discards them.
        /// </summary>
        private static void SchemaValidationCallback(object sender, ValidationEventArgs args)
        {

        }
        /// <summary>
        /// Separator for the comma-separated flag names that TryParseEnum accepts.
        /// </summary>
        private static readonly char[] FlagDelimiter = new char[1] { ',' };
        /// <summary>
        /// Parses a member name or a number into TEnum; a type that is not an enum throws
        /// ArgumentException. An exact-case name is parsed directly. A comma list is accepted only
        /// for an enum marked with FlagsAttribute, and its names are combined. Any other text is
        /// parsed as a number of the underlying type, which need not match a defined member.
        /// Example: "3" for an int-based enum gives the value 3 even if no member has it, while
        /// "error" in the wrong case fails.
        /// </summary>
        private static bool TryParseEnum<TEnum>(string value, out TEnum result) where TEnum : struct
        {
            // Empty input fails before the type check, so even a non-enum TEnum returns false here
            // rather than throwing.
            if (string.IsNullOrEmpty(value))
            {
                result = default(TEnum);
                return false;
            }
            var type = typeof(TEnum);
            if (!type.IsEnum)
                throw new ArgumentException(String.Format("Type '{0}' is not an enum", type.FullName));
            // Set before the checks so every false return below leaves the default value in
            // result.
            result = default(TEnum);
            // Is defined (exact casing)
            if (Enum.IsDefined(type, value))
            {
                result = (TEnum)Enum.Parse(type, value);
                return true;
            }
            // Not defined, but is flags
            var values = Enum.GetValues(type);
            // An enum with no members can match nothing by number or flags, and its defined-name
            // test has already failed.
            if (values.Length == 0) return false;
            // The TypeCode of a boxed enum value's type is that of its underlying integer type,
            // which selects both the flag conversion and the numeric parser below.
            TypeCode typeCode = Type.GetTypeCode(values.GetValue(0).GetType());
            if (value.IndexOf(',') != -1)
            {
                // Without FlagsAttribute a comma list fails even when each part is a valid name.
                if (Attribute.GetCustomAttributes(type, typeof(FlagsAttribute)).Count() == 0) return false;
                else
                {
                    var valueRefs = type.GetEnumNames();
                    var valueNums = new System.Collections.Generic.Dictionary<string, object>();
                    // GetEnumNames and GetValues list members in the same order, sorted by value,
                    // so index i pairs each name with its own value.
                    for (var i = 0; i < valueRefs.Length; i++) valueNums.Add(valueRefs[i], values.GetValue(i));
                    ulong retVal = 0;

                    foreach (var enumVal in value.Split(FlagDelimiter))
                    {
                        var trimmedVal = enumVal.Trim();
                        // Each part is matched after trimming and with exact case; one unknown
                        // name fails the whole list.
                        if (!valueNums.ContainsKey(trimmedVal)) return false;

                        object numVal = valueNums[trimmedVal];

                        ulong ul;
                        switch (typeCode)
                        {
                            case TypeCode.Byte:
                                // Signed values are cast to the unsigned type of the same width,
                                // so the bit pattern is kept without sign extension: an int member
                                // of -1 becomes 0xFFFFFFFF, not all 64 bits set.
                                ul = (byte)numVal;
                                break;
                            case TypeCode.SByte:
                                ul = (byte)(sbyte)numVal;
                                break;
                            case TypeCode.Int16:
                                ul = (UInt16)(short)numVal;
                                break;
                            case TypeCode.Int32:
                                ul = (UInt32)(int)numVal;
                                break;
                            case TypeCode.Int64:
                                ul = (UInt64)(long)numVal;
                                break;
                            case TypeCode.UInt16:
                                ul = (UInt16)numVal;
                                break;
                            case TypeCode.UInt32:
                                ul = (UInt32)numVal;
                                break;
                            case TypeCode.UInt64:
                                ul = (UInt64)numVal;
                                break;
                            default:
                                return false;
                        }
                        // The parts are ORed together; for example, names with values 1 and 4 give
                        // 5.
                        retVal |= ul;
                    }
                    // Enum.ToObject turns the combined bits back into TEnum, whether or not that
                    // combination is a named member.
                    result = (TEnum)Enum.ToObject(type, retVal);
                    return true;
                }
            }
            // Numeric text goes to the underlying type's TryParse; non-numeric text or a number
            // outside that type's range returns false.
            switch (typeCode)
            {
                case TypeCode.SByte:
                    sbyte sb; if (!sbyte.TryParse(value, out sb)) return false;
                    result = (TEnum)Enum.ToObject(type, sb);
                    break;
                case TypeCode.Byte:
                    byte b; if (!byte.TryParse(value, out b)) return false;
                    result = (TEnum)Enum.ToObject(type, b);
                    break;
                case TypeCode.Int16:
                    Int16 i16; if (!Int16.TryParse(value, out i16)) return false;
                    result = (TEnum)Enum.ToObject(type, i16);
                    break;
                case TypeCode.UInt16:
                    UInt16 ui16; if (!UInt16.TryParse(value, out ui16)) return false;
                    result = (TEnum)Enum.ToObject(type, ui16);
                    break;
                case TypeCode.Int32:
                    Int32 i32; if (!Int32.TryParse(value, out i32)) return false;
                    result = (TEnum)Enum.ToObject(type, i32);
                    break;
                case TypeCode.UInt32:
                    UInt32 ui32; if (!UInt32.TryParse(value, out ui32)) return false;
                    result = (TEnum)Enum.ToObject(type, ui32);
                    break;
                case TypeCode.Int64:
                    Int64 i64; if (!Int64.TryParse(value, out i64)) return false;
                    result = (TEnum)Enum.ToObject(type, i64);
                    break;
                case TypeCode.UInt64:
                    UInt64 ui64; if (!UInt64.TryParse(value, out ui64)) return false;
                    result = (TEnum)Enum.ToObject(type, ui64);
                    break;
                default:
                    return false;
            }
            // Reached only after one of the numeric branches has set result.
            return true;
        }
        #endregion
    }
}
