using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace TruyenNhanTVAN
{
    /// <summary>
    /// Header of one message: the TTChung values of the envelope plus its size and the content
    /// versions (JSON list of clsPhienBan).
    /// </summary>
    public class clsThongTinThongDiep
    {
        public string PBan { get; set; }
        public string MNGui { get; set; }
        public string MNNhan { get; set; }
        public int MLTDiep { get; set; }
        public string MTDiep { get; set; }
        public string MTDTChieu { get; set; }
        public string MST { get; set; }
        public int SLuong { get; set; }
        public decimal DungLuong { get; set; }
        public string PBanNoiDung { get; set; }
    }

    /// <summary>
    /// One record carried by a message: the business row ID and, where used, its GUID or marker.
    /// </summary>
    public class clsChiTietThongDiep
    {
        public decimal IDNghiepVu { get; set; }
        public string GuidNghiepVu { get; set; }
    }

    /// <summary>
    /// One invoice XML handed in by the caller; DaGui holds the pass that packed it (0 = not yet).
    /// </summary>
    public class clsHoaDonXML
    {
        public decimal DHOADONID { get; set; }
        public string NoiDungXML { get; set; }
        public int DaGui { get; set; }
    }

    public class clsGuiThongDiepInput
    {
        public string UrlTVAN { get; set; }
        public string UsernameTVAN { get; set; }
        public string PasswordTVAN { get; set; }
        public int KhongSDTransaction { get; set; }
        public string NguoiXuLy { get; set; }
        public List<clsHoaDonXML> DanhSachXML { get; set; }
        public string XmlDuLieu { get; set; }
        public int PhienBanXML { get; set; }
        public int IsTongHopSaiSot { get; set; }
        public int LoaiHoaDonGui { get; set; }
        public int IsKhongValidKyTuDacBiet { get; set; }
        public X509Certificate2 certDefault { get; set; }
        public string UrlAPI_KySo { get; set; }
        public string PasswordAPI_KySo { get; set; }
    }

    public class clsGuiThongDiepOutput
    {
        public string error = "";
        public List<string> MaThongDiep { get; set; }
    }

    public class clsNhanThongDiepInput
    {
        public string UrlTVAN { get; set; }
        public string UsernameTVAN { get; set; }
        public string PasswordTVAN { get; set; }
        public List<string> ListMaThongDiep { get; set; }
        public List<decimal> DanhSachID { get; set; }
        public int PhienBanXML { get; set; }
        public int KhongLuuXMLHoaDon { get; set; }
    }

    public class clsNhanThongDiepOutput
    {
        public string error = "";
        public string MaCQTCap { get; set; }
        public string XmlDuLieu { get; set; }
        public List<decimal> DanhSachIDThanhCong { get; set; }
        public List<clsThongTinLoi> DanhSachLoi { get; set; }
        public List<clsCapMaThanhCong> DanhSachXMLCapMa { get; set; }
    }

    public class clsThongTinLoi
    {
        public string MaThongDiep { get; set; }
        public List<clsChiTietLoi> Chitiet { get; set; }
    }

    public class clsChiTietLoi
    {
        public string MaLoi { get; set; }
        public string MoTa { get; set; }
        public string HDXLy { get; set; }
    }

    /// <summary>
    /// A coded invoice returned to the caller when it keeps the XML itself (KhongLuuXMLHoaDon).
    /// </summary>
    public class clsCapMaThanhCong
    {
        public decimal DhoadonID { get; set; }
        public string GuidHoadon { get; set; }
        public DateTime NgayHoaDon { get; set; }
        public string XmlDuLieu { get; set; }
    }

    public class clsDanhSachThongDiepTraVe
    {
        public List<clsThongDiepNhan> ThongDiep { get; set; }
    }

    /// <summary>
    /// One reply from TDiepTraVe; STT is the processing order given by its type.
    /// </summary>
    public class clsThongDiepNhan
    {
        public int STT { get; set; }
        public int MLTDiep { get; set; }
        public string MNGui { get; set; }
        public string MNNhan { get; set; }
        public string MTDiep { get; set; }
        public string MTDTChieu { get; set; }
        public DateTime NgayNhan { get; set; }
        public string XmlData { get; set; }
    }

    public class clsThongTinHoaDon
    {
    }

    /// <summary>
    /// Invoice type and content version of one document; sent to T-VAN as JSON.
    /// </summary>
    public class clsPhienBan
    {
        public string MaLoaiHoaDon { get; set; }
        public string PhienBan { get; set; }
    }
}
