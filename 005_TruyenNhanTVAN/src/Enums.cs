namespace TruyenNhanTVAN
{
    /// <summary>
    /// Message types sent to T-VAN; the values are the MLTDiep codes written in the envelope.
    /// </summary>
    public enum EnumLoaiThongDiep
    {
        GuiToKhaiDangKy = 100,
        GuiHoaDonCapMa = 200,
        ChuyenDuLieuDHKhongMa = 203,
        GuiHoaDon_MayTinhTien = 206,
        ThongBaoSaiSot = 300,
        ThongBaoSaiSot_MayTinhTien = 303,
        BangDuLieuTongHop = 400
    }

    /// <summary>
    /// Per-unit options read from SYSPARA by KiemTra_CauHinh_XuLy.
    /// </summary>
    public enum EnumLoai_CauHinh
    {
        BarCode,
        XuLySauCapMa
    }
}
