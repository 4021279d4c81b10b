/*
 * Turns invoice data rows into the two unsigned XML messages, the error notice and the summary
 * table. Both builders assemble the tree with LINQ to XML in a fixed element order. They read
 * columns through XmlGhi, so a missing column gives an empty string, and they drop optional
 * elements that are empty through Them. Each ends with an empty DSCKS/NNT element. The content
 * version comes from the type table through PhienBan, and the result is serialized without
 * indentation.
 */
using System;
using System.Data;
using System.Globalization;
using System.Xml.Linq;
using EINVOICENET.SERVICE.SIGNING;

namespace TruyenNhanTVAN
{
    /// <summary>
    /// Builds the unsigned error notice 04/SS-HĐĐT (TBao) from the invoice rows, the seller's
    /// SDONVI row and the accepted registration row. DLTBao carries Id="data" for the signer.
    /// </summary>
    public static class Xml_ThongBaoHDDTCoSaiSot
    {
        /// <param name="iLoai">1: the seller's own notice; 2: a notice answering the authority's notice SO_THONG_BAO of the rows</param>
        public static string TaoXML_ThongBaoHoaDonDienTuCoSaiSot(int iLoai, string MaSoThue, DataRow[] drHoaDon, DataRow drBenBan, DataRow drDangKy, int LoaiThongDiep, DataTable dtLoaiTD)
        {
            XElement xDLTBao = new XElement("DLTBao", new XAttribute("Id", "data"),
                new XElement("PBan", XmlGhi.PhienBan(dtLoaiTD, LoaiThongDiep)),
                new XElement("MSo", "04/SS-HĐĐT"),
                new XElement("Ten", "Thông báo hóa đơn điện tử có sai sót"),
                new XElement("Loai", iLoai));
            // Children are added in output order, so the So and NTBCCQT elements of a type-2
            // notice fall between Loai and MCQT.
            if (iLoai == 2)
            {
                // Only the first row's notice number and date are used. With iLoai 2 an empty
                // drHoaDon throws here, while with iLoai 1 it simply gives an empty DSHDon.
                xDLTBao.Add(new XElement("So", XmlGhi.Cot(drHoaDon[0], "SO_THONG_BAO")));
                XmlGhi.Them(xDLTBao, "NTBCCQT", XmlGhi.Ngay(drHoaDon[0], "NGAY_THONG_BAO"));
            }
            xDLTBao.Add(new XElement("MCQT", XmlGhi.Cot(drDangKy, "MA_CQT_QUANLY")),
                new XElement("TCQT", XmlGhi.Cot(drDangKy, "CQT_QUANLY")),
                new XElement("TNNT", XmlGhi.Cot(drBenBan, "TEN_DV")),
                new XElement("MST", MaSoThue),
                new XElement("DDanh", XmlGhi.Cot(drDangKy, "DIA_DANH")),
                new XElement("NTBao", DateTime.Now.ToString("yyyy-MM-dd")));
            XElement xDSHDon = new XElement("DSHDon");
            for (int i = 0; i < drHoaDon.Length; i++)
            {
                DataRow dr = drHoaDon[i];
                // These reads index dr directly, so a missing TRANG_THAI_DIEU_CHINH, IS_TT68 or
                // GIAI_TRINH column throws, unlike the XmlGhi reads, which give an empty string.
                int iDieuChinh = Common.CheckNullInt(dr["TRANG_THAI_DIEU_CHINH"]);
                XElement xHDon = new XElement("HDon", new XElement("STT", i + 1));
                // MCQTCap is omitted when SO_XAC_THUC is empty.
                XmlGhi.Them(xHDon, "MCQTCap", XmlGhi.Cot(dr, "SO_XAC_THUC"));
                // Example for TCTBao: GIAI_TRINH 1 gives 4 whatever the state; otherwise state 3
                // gives 3, state 5 gives 2, and any other state gives 1. For LADHDDT, any positive
                // IS_TT68 gives 1 and anything else gives 3.
                xHDon.Add(new XElement("KHMSHDon", XmlGhi.Cot(dr, "MAU_SO")),
                    new XElement("KHHDon", XmlGhi.Cot(dr, "KY_HIEU")),
                    new XElement("SHDon", XmlGhi.Cot(dr, "SO_HOA_DON")),
                    new XElement("Ngay", XmlGhi.Ngay(dr, "NGAY_HOA_DON")),
                    // 1: invoice under Decree 123 (IS_TT68), 3: an earlier e-invoice regime.
                    new XElement("LADHDDT", Common.CheckNullInt(dr["IS_TT68"]) > 0 ? 1 : 3),
                    // 1 cancel, 2 adjust, 3 replace, 4 explanation.
                    new XElement("TCTBao", Common.CheckNullInt(dr["GIAI_TRINH"]) == 1 ? 4 : iDieuChinh == 3 ? 3 : iDieuChinh == 5 ? 2 : 1),
                    new XElement("LDo", XmlGhi.Cot(dr, "LY_DO_XU_LY")));
                xDSHDon.Add(xHDon);
            }
            xDLTBao.Add(xDSHDon);
            // DisableFormatting emits the elements with no indentation or line breaks between
            // them.
            return new XElement("TBao", xDLTBao, new XElement("DSCKS", new XElement("NNT"))).ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// Builds the unsigned summary table 01/TH-HĐĐT (BTHDLieu) of the invoices the stored
    /// procedure returned for one TRUYEN_NHAN_BANG_TONG_HOP row. LDau 1 is a first table, 0 a
    /// supplement (BSLThu). DLBTHop carries Id="data" for the signer.
    /// </summary>
    public static class XmlBangTongHop
    {
        public static string TaoBangTongHop(DataTable dtHoaDon, DataRow drBangTH, DataRow drDonVi, string MaSoThue, ref string error, DataTable dtLoaiTD)
        {
            // Any exception is caught below: error receives its message with "_TaoBangTongHop"
            // appended, and the method returns an empty string, so callers test for "" rather than
            // catching.
            try
            {
                // Only an exact "0" makes a supplement; an empty value or a missing LAN_DAU column
                // counts as a first table.
                string sLanDau = XmlGhi.Cot(drBangTH, "LAN_DAU") == "0" ? "0" : "1";
                XElement xTTChung = new XElement("TTChung",
                    new XElement("PBan", XmlGhi.PhienBan(dtLoaiTD, (int)EnumLoaiThongDiep.BangDuLieuTongHop)),
                    new XElement("MSo", "01/TH-HĐĐT"),
                    new XElement("Ten", "Bảng tổng hợp dữ liệu hóa đơn điện tử"),
                    new XElement("SBTHDLieu", XmlGhi.Cot(drBangTH, "SO_BANG_TONG_HOP")),
                    new XElement("LKDLieu", XmlGhi.Cot(drBangTH, "LOAI_KY_DU_LIEU")),
                    new XElement("KDLieu", XmlGhi.Cot(drBangTH, "KY_DU_LIEU")),
                    new XElement("LDau", sLanDau));
                // BSLThu directly follows LDau and is written only for supplements.
                if (sLanDau == "0")
                    xTTChung.Add(new XElement("BSLThu", XmlGhi.Cot(drBangTH, "BO_SUNG_LAN_THU")));
                xTTChung.Add(new XElement("NLap", XmlGhi.Ngay(drBangTH, "NGAY_LAP")),
                    new XElement("TNNT", XmlGhi.Cot(drDonVi, "TEN_DV")),
                    new XElement("MST", MaSoThue),
                    new XElement("HDDIn", 0));
                // LHHoa comes after HDDIn and is left out when LOAI_HANG_HOA is empty.
                XmlGhi.Them(xTTChung, "LHHoa", XmlGhi.Cot(drBangTH, "LOAI_HANG_HOA"));
                XElement xDSDLieu = new XElement("DSDLieu");
                for (int i = 0; i < dtHoaDon.Rows.Count; i++)
                {
                    DataRow dr = dtHoaDon.Rows[i];
                    // Reading through Cot means a missing column gives an empty string here
                    // instead of the exception that indexing the row would throw.
                    int iDieuChinh = Common.CheckNullInt(XmlGhi.Cot(dr, "TRANG_THAI_DIEU_CHINH"));
                    XElement xDLieu = new XElement("DLieu", new XElement("STT", i + 1),
                        new XElement("KHMSHDon", XmlGhi.Cot(dr, "MAU_SO")),
                        new XElement("KHHDon", XmlGhi.Cot(dr, "KY_HIEU")),
                        new XElement("SHDon", XmlGhi.Cot(dr, "SO_HOA_DON")),
                        new XElement("NLap", XmlGhi.Ngay(dr, "NGAY_HOA_DON")));
                    XmlGhi.Them(xDLieu, "TNMua", XmlGhi.Cot(dr, "BEN_MUA_TEN_DV"));
                    XmlGhi.Them(xDLieu, "MSTNMua", XmlGhi.Cot(dr, "BEN_MUA_MA_DV"));
                    XmlGhi.Them(xDLieu, "THHDVu", XmlGhi.Cot(dr, "TEN_HANG_HOA"));
                    XmlGhi.Them(xDLieu, "DVTinh", XmlGhi.Cot(dr, "DON_VI_TINH"));
                    // Quantities and amounts go through So and text through Cot; all of these
                    // elements are optional.
                    XmlGhi.Them(xDLieu, "SLuong", XmlGhi.So(dr, "SO_LUONG"));
                    XmlGhi.Them(xDLieu, "TTCThue", XmlGhi.So(dr, "TONG_TIEN_CHUA_THUE"));
                    XmlGhi.Them(xDLieu, "TSuat", XmlGhi.Cot(dr, "THUE_SUAT"));
                    XmlGhi.Them(xDLieu, "TgTThue", XmlGhi.So(dr, "TONG_TIEN_THUE"));
                    XmlGhi.Them(xDLieu, "TgTTToan", XmlGhi.So(dr, "TONG_TIEN_THANH_TOAN"));
                    // 0 new, 2 adjusting, 3 replacing; the latter name the related invoice.
                    xDLieu.Add(new XElement("TThai", iDieuChinh == 3 ? 3 : iDieuChinh == 5 ? 2 : 0));
                    // Example: state 5 with SO_HOA_DON_GOC "123" gives TThai 2 followed by
                    // LHDCLQuan 1 and the original invoice's form, series and number; state 5 with
                    // no original number gives TThai 2 and no related-invoice elements.
                    if ((iDieuChinh == 3 || iDieuChinh == 5) && XmlGhi.Cot(dr, "SO_HOA_DON_GOC") != "")
                        xDLieu.Add(new XElement("LHDCLQuan", 1),
                            new XElement("KHMSHDCLQuan", XmlGhi.Cot(dr, "MAU_SO_GOC")),
                            new XElement("KHHDCLQuan", XmlGhi.Cot(dr, "KY_HIEU_GOC")),
                            new XElement("SHDCLQuan", XmlGhi.Cot(dr, "SO_HOA_DON_GOC")));
                    XmlGhi.Them(xDLieu, "GChu", XmlGhi.Cot(dr, "GHI_CHU"));
                    xDSDLieu.Add(xDLieu);
                }
                XElement xDLBTHop = new XElement("DLBTHop", new XAttribute("Id", "data"), xTTChung, new XElement("NDBTHDLieu", xDSDLieu));
                return new XElement("BTHDLieu", xDLBTHop, new XElement("DSCKS", new XElement("NNT"))).ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception ex) { error = ex.Message + "_TaoBangTongHop"; }
            return "";
        }
    }

    /// <summary>
    /// Shared column readers. Each returns an empty string for a missing or empty column, which
    /// lets callers drop the element through Them.
    /// </summary>
    static class XmlGhi
    {
        /// <summary>
        /// Content version: PHIEN_BAN_XML of the message type where the type table has one, else 2.0.0.
        /// </summary>
        public static string PhienBan(DataTable dtLoaiTD, int LoaiThongDiep)
        {
            if (dtLoaiTD != null && dtLoaiTD.Columns.Contains("PHIEN_BAN_XML"))
            {
                // Select builds a filter such as LOAI_THONG_DIEP=5. Only the first matching row is
                // read, and a blank PHIEN_BAN_XML there also falls back to the default.
                DataRow[] drLoai = dtLoaiTD.Select("LOAI_THONG_DIEP=" + LoaiThongDiep.ToString());
                if (drLoai.Length > 0 && drLoai[0]["PHIEN_BAN_XML"].ToString() != "")
                    return drLoai[0]["PHIEN_BAN_XML"].ToString();
            }
            return "2.0.0";
        }

        public static string Cot(DataRow dr, string sCot)
        {
            // The value is trimmed, so a cell holding only spaces reads as empty and Them leaves
            // its element out.
            return dr.Table.Columns.Contains(sCot) ? Common.CheckNullString(dr[sCot]).Trim() : "";
        }

        public static string Ngay(DataRow dr, string sCot)
        {
            string s = Cot(dr, sCot);
            // The emptiness test uses the trimmed text, but the date is converted from the raw
            // cell, so a non-date value throws. Any time of day is dropped.
            return s == "" ? "" : Convert.ToDateTime(dr[sCot]).ToString("yyyy-MM-dd");
        }

        public static string So(DataRow dr, string sCot)
        {
            string s = Cot(dr, sCot);
            // Example: 12.50 gives "12.5" and 100 gives "100". Up to ten decimals are kept, always
            // with a dot whatever the machine's culture.
            return s == "" ? "" : Common.CheckNullNumberD(dr[sCot]).ToString("0.##########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds an optional element only when it has a value.
        /// </summary>
        public static void Them(XElement x, string sTen, string sGiaTri)
        {
            if (!string.IsNullOrEmpty(sGiaTri))
                x.Add(new XElement(sTen, sGiaTri));
        }
    }
}
