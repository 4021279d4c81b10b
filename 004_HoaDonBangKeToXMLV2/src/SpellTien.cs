/*
 * Turns a money amount into Vietnamese words. SpellTienCore first handles zero, rounding and the
 * sign. It then formats the integer part as five three-digit groups and passes each group to
 * SubSpellVN with its scale word: nghìn for thousands of billions, then tỷ, triệu, nghìn and none.
 * Negative amounts recurse on the absolute value, and DocTienAm rewrites the sign prefix. For
 * currencies other than VND, the first two decimals are read last as a minor unit.
 */
using System;
using System.Linq;
using EINVOICENET.SERVICE.SIGNING;

namespace HoaDonBangKeToXML_V2
{
    /// <summary>
    /// Has no fields, and every reading option arrives as a parameter, so calls do not depend on
    /// each other.
    /// </summary>
    class SpellTien
    {
        #region AM
        /// <summary>
        /// Replaces the "(Âm) " marker with the configured word, capitalised. The rest of the text
        /// is lower-cased, which also affects the currency name, so doc_am "âm" with "(Âm) Mười
        /// đồng" gives "Âm mười đồng".
        /// </summary>
        private static string DocTienAm(string doc_am, string noidung)
        {
            if (noidung.Contains("(Âm) ")) noidung = noidung.Replace("(Âm) ", "");

            doc_am = doc_am.Trim();
            doc_am = doc_am.Substring(0, 1).ToUpper() + doc_am.Substring(1) + " ";

            noidung = noidung.Trim();
            noidung = doc_am + noidung.ToLower();

            return noidung;
        }
        #endregion
        /// <summary>
        /// sMa is the currency code and sTen the whole-unit name for non-VND amounts. The other
        /// parameters set rounding, the negative prefix, the minor-unit name, the zero-tens word
        /// and the word for a unit 4.
        /// </summary>
        public string SpellTienCore(double Number, string sMa, string sTen, double glbIsSoLeVAT, string glbDocNgoaiTePhanLe, string glbDocZeroVND, string glbDocSo4VND, int glbLamTronDocTien, string glbDocTienAm)
        {
            string functionReturnValue = null;
            // & binds tighter than |, so this catches VND amounts strictly between -1 and 1 and
            // non-VND amounts of exactly zero.
            if ((Number < 1 & Number > -1 & sMa == "VND") | Number == 0 & sMa != "VND")
            {
                functionReturnValue = "Không " + (sMa == "VND" ? "đồng" : sTen);
            }
            else
            {
                bool daCoNhomDau = false;
                string sMaUpper = sMa.ToUpper();
                if (sMaUpper != "VND")
                {
                    // Foreign amounts are rounded to glbLamTronDocTien decimals before the sign
                    // test, so the spoken cents match the rounded value; one that rounds to zero
                    // reads like zero.
                    Number = System.Math.Round(Number, glbLamTronDocTien, MidpointRounding.AwayFromZero);
                    if (Number == 0)
                        return "Không " + sTen;
                }

                if (sMaUpper == "VND")
                {
                    // With glbIsSoLeVAT non-zero, the VND fraction is kept but never spoken, since
                    // the decimal group is read only for other currencies.
                    if (glbIsSoLeVAT == 0)
                        Number = System.Math.Round(Number, 0, MidpointRounding.AwayFromZero); // Loại bỏ phần lẻ khi là VND
                }

                // The absolute value goes through the same path, including the zero checks. Its
                // words get the "(Âm) " prefix, which DocTienAm replaces when glbDocTienAm is
                // non-empty.
                if (Number < 0)
                {
                    string tienAm = "(Âm) " + SpellTienCore(System.Math.Abs(Number), sMa, sTen, glbIsSoLeVAT, glbDocNgoaiTePhanLe, glbDocZeroVND, glbDocSo4VND, glbLamTronDocTien, glbDocTienAm);
                    if (glbDocTienAm != "")
                        functionReturnValue = DocTienAm(glbDocTienAm, tienAm);
                    else
                        functionReturnValue = tienAm;
                    return functionReturnValue;
                }
                string strTemp = "";
                // '^' is a literal and each 0 forces a digit, so 1234567.5 becomes
                // "000^000^001^234^567.500". The steps below move four characters at a time, so
                // the integer part must fit in 15 digits.
                string Tiennguyen = string.Format("{0:000^000^000^000^000.000}", Number);
                string nhomSo = Tiennguyen.Substring(0, 3);
                // Only the leading non-zero group gets first=false, so its zero hundreds stay
                // silent while later groups read "không trăm": 1005000 reads "một triệu không trăm
                // linh năm nghìn".
                bool first = true;
                if (nhomSo != "000")
                {
                    if (!daCoNhomDau)
                    {
                        daCoNhomDau = true;
                        first = false;
                    }
                }
                string str = SubSpellVN(nhomSo, "nghìn ", glbDocZeroVND, glbDocSo4VND, first);
                // Drops the three digits just read plus their separator, moving the next group to
                // the front.
                Tiennguyen = Tiennguyen.Substring(4, Tiennguyen.Length - 4);
                nhomSo = Tiennguyen.Substring(0, 3);
                first = true;
                if (nhomSo != "000")
                {
                    if (!daCoNhomDau)
                    {
                        daCoNhomDau = true;
                        first = false;
                    }
                }
                str = str + SubSpellVN(Tiennguyen.Substring(0, 3), "tỷ ", glbDocZeroVND, glbDocSo4VND, first);
                // SubSpellVN adds no unit for "000", so the billions group alone cannot supply tỷ.
                // For 5 000 000 000 000 the groups are "005" and "000", and this line completes
                // "năm nghìn tỷ".
                if (str != "" && nhomSo == "000")
                    str = str + "tỷ ";
                Tiennguyen = Tiennguyen.Substring(4, Tiennguyen.Length - 4);
                nhomSo = Tiennguyen.Substring(0, 3);
                first = true;
                if (nhomSo != "000")
                {
                    if (!daCoNhomDau)
                    {
                        daCoNhomDau = true;
                        first = false;
                    }
                }
                str = str + SubSpellVN(Tiennguyen.Substring(0, 3), "triệu ", glbDocZeroVND, glbDocSo4VND, first);
                Tiennguyen = Tiennguyen.Substring(4, Tiennguyen.Length - 4);
                nhomSo = Tiennguyen.Substring(0, 3);
                first = true;
                if (nhomSo != "000")
                {
                    if (!daCoNhomDau)
                    {
                        daCoNhomDau = true;
                        first = false;
                    }
                }
                str = str + SubSpellVN(Tiennguyen.Substring(0, 3), "nghìn ", glbDocZeroVND, glbDocSo4VND, first);
                Tiennguyen = Tiennguyen.Substring(4, Tiennguyen.Length - 4);
                nhomSo = Tiennguyen.Substring(0, 3);
                first = true;
                if (nhomSo != "000")
                {
                    if (!daCoNhomDau)
                        first = false;
                }
                string str1 = SubSpellVN(Tiennguyen.Substring(0, 3), "", glbDocZeroVND, glbDocSo4VND, first);
                str = str + str1;
                string donviNguyen;
                if (sMaUpper == "VND")
                    donviNguyen = "đồng";
                else
                    donviNguyen = sTen;

                // Both branches give "cents" unless glbDocNgoaiTePhanLe supplies another name.
                string donviLe;
                if (sMaUpper == "USD")
                {
                    donviLe = "cents";
                    if (!string.IsNullOrEmpty(glbDocNgoaiTePhanLe))
                        donviLe = glbDocNgoaiTePhanLe;
                }
                else
                {
                    donviLe = "cents";
                    if (!string.IsNullOrEmpty(glbDocNgoaiTePhanLe))
                        donviLe = glbDocNgoaiTePhanLe;
                }

                // The integer words end in a space, so this join leaves a double space that the
                // final Replace collapses. For a foreign amount below one, str is empty and no
                // whole-unit name is added.
                if (str != "")
                    str = str + " " + donviNguyen;
                if (sMaUpper != "VND")
                {
                    // This drops the units group and its separator, leaving the three decimals.
                    // The leading "0" makes SubSpellVN read the first two decimals as tens and
                    // units, so 12.50 USD adds "và năm mươi cents" and a third decimal is not
                    // read.
                    Tiennguyen = Tiennguyen.Substring(4, Tiennguyen.Length - 4);
                    if (SubSpellVN("0" + Tiennguyen.Substring(0, 3), donviLe, glbDocZeroVND, glbDocSo4VND, false) != "")
                    {
                        // With no whole part, the minor unit stands alone, so 0.25 USD reads "Hai
                        // mươi lăm cents".
                        if(str.Trim()!="")
                            str = str + " và " + SubSpellVN("0" + Tiennguyen.Substring(0, 3), donviLe, glbDocZeroVND, glbDocSo4VND, false);
                       
                        else
                            str = SubSpellVN("0" + Tiennguyen.Substring(0, 3), donviLe, glbDocZeroVND, glbDocSo4VND, false);
                    }
                }
                str = str.Trim().Substring(0, 1).ToUpper() + str.Trim().Substring(1);
                functionReturnValue = (strTemp + str).Replace("  ", " ");
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Reads the first three characters of vStr as hundreds, tens and units, and appends donvi
        /// only when some word was produced, so "000" returns an empty string. isDocSoKhong lets a
        /// zero hundreds read "không trăm" when the last two digits are not "00".
        /// </summary>
        private string SubSpellVN(string vStr, string donvi, string glbDocZeroVND, string glbDocSo4VND, bool isDocSoKhong = false)
        {
            string s = "";
            //--------
            string strTemp = vStr.Substring(0, 1);
            switch (strTemp)
            {
                case "1":
                    s = "một trăm ";
                    break;
                case "2":
                    s = "hai trăm ";
                    break;
                case "3":
                    s = "ba trăm ";
                    break;
                case "4":
                    s = "bốn trăm ";
                    break;
                case "5":
                    s = "năm trăm ";
                    break;
                case "6":
                    s = "sáu trăm ";
                    break;
                case "7":
                    s = "bảy trăm ";
                    break;
                case "8":
                    s = "tám trăm ";
                    break;
                case "9":
                    s = "chín trăm ";
                    break;
                case "0":
                    if (vStr.Substring(1) != "00" & isDocSoKhong)
                        s = "không trăm ";
                    break;
            }

            string strTemp0 = vStr.Substring(1, 1);
            switch (strTemp0)
            {
                // Tens digit 1 is "mười" without "một", so 10 reads "mười" and 11 reads "mười
                // một".
                case "1":
                    s = s + "mười ";
                    break;
                case "2":
                    s = s + "hai mươi ";
                    break;
                case "3":
                    s = s + "ba mươi ";
                    break;
                case "4":
                    s = s + "bốn mươi ";
                    break;
                case "5":
                    s = s + "năm mươi ";
                    break;
                case "6":
                    s = s + "sáu mươi ";
                    break;
                case "7":
                    s = s + "bảy mươi ";
                    break;
                case "8":
                    s = s + "tám mươi ";
                    break;
                case "9":
                    s = s + "chín mươi ";
                    break;
                case "0":
                    // Zero tens before a non-zero unit add glbDocZeroVND, or "linh" when it is
                    // not given, only after a hundreds word; otherwise nothing is added.
                    if (vStr.Substring(2, 1) != "0")
                    {

                        if (!string.IsNullOrEmpty(glbDocZeroVND))
                        {
                            if (!string.IsNullOrEmpty(s))
                                s = s + glbDocZeroVND.Trim() + " ";
                        }
                        else
                            s = s + ((s  == "") ? "" : "linh ");

                    }
                    break;
            }

            string strTemp1 = vStr.Substring(2, 1);
            switch (strTemp1)
            {
                case "1":
                    // Unit 1 is "mốt" only after tens 2 to 9. So 21 reads "hai mươi mốt", while 11
                    // and 101 keep "một".
                    if (vStr.Substring(1, 1) == "0" || vStr.Substring(1, 1) == "1")
                        s = s + "một ";
                    else
                        s = s + "mốt ";
                    break;
                case "2":
                    s = s + "hai ";
                    break;
                case "3":
                    s = s + "ba ";
                    break;
                case "4":

                    string docSo4 = "";

                    // A non-empty glbDocSo4VND replaces the word everywhere. Otherwise "004" and
                    // 14 read "bốn" and every other unit 4 reads "tư", such as 24 "hai mươi tư"
                    // and 104 "một trăm linh tư".
                    if (!Common.CheckNullString(glbDocSo4VND).Trim().Equals(""))
                        docSo4 = glbDocSo4VND.Trim();
                    else
                    {
                        if ((vStr.Substring(0, 1) == "0" && vStr.Substring(1, 1) == "0") || (vStr.Substring(1, 1) == "1"))
                            docSo4 = "bốn";
                        else
                            docSo4 = "tư";
                    }

                    docSo4 = docSo4.Trim();

                    s = s + string.Format("{0} ", docSo4);
                    break;
                case "5":
                    // Unit 5 is "lăm" after any non-zero tens, as in 15 "mười lăm" and 25 "hai
                    // mươi lăm", and "năm" otherwise, as in 105 "một trăm linh năm".
                    if (vStr.Substring(1, 1) != "0")
                        s = s + "lăm ";
                    else
                        s = s + "năm ";
                    break;
                case "6":
                    s = s + "sáu ";
                    break;
                case "7":
                    s = s + "bảy ";
                    break;
                case "8":
                    s = s + "tám ";
                    break;
                case "9":
                    s = s + "chín ";
                    break;
            }

            s = s + ((s == "") ? "" : donvi);

            return s;
        }

    }
}
