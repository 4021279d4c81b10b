/*
 * Defines an error record and a fixed catalogue of error values. MsgError carries a code, a short
 * message and an optional detail, and ToString joins them into one line. MsgLib exposes one static
 * instance per error, with codes "001" to "014", and each sets only Code and Message. Each field
 * holds a single mutable object shared by every reader, so setting Description on one changes it
 * everywhere it is used.
 */
namespace HoaDonBangKeToXML_V2
{
    public class MsgError
    {
        /// <summary>
        /// Mã lỗi
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Thông báo lỗi
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        ///  Thông báo chi tiết
        /// </summary>
        public string Description { get; set; }

        public override string ToString()
        {
            // string.Format prints a null Description as empty, so MsgLib.DangNhapThatBai gives
            // "001-Sai tài khoản mật khẩu " with a trailing space.
            return string.Format("{0}-{1} {2}", Code, Message, Description);
        }
    }

    /// <summary>
    /// Codes are zero-padded three-digit strings, so comparing them as text keeps numeric order.
    /// </summary>
    public class MsgLib
    {
        public static MsgError DangNhapThatBai = new MsgError()
        {
            Code = "001",
            Message = "Sai tài khoản mật khẩu"
        };
        public static MsgError ServiceKhongHopLe = new MsgError()
        {
            Code = "002",
            Message = "Mã bản quyền không hợp lệ"
        };
        /// <summary>
        /// NhapSaiThongTin and NhapSaiThongTinMauKyHieu ("008") share the same message text, so
        /// only Code tells them apart.
        /// </summary>
        public static MsgError NhapSaiThongTin = new MsgError()
        {
            Code = "003",
            Message = "Nhập sai thông tin "
        };

        public static MsgError LoiXacThuc = new MsgError()
        {
            Code = "004",
            Message = "Lỗi trong quá trình xác thực với cơ quan thuế"
        };
        public static MsgError LoiXuatHoaDon = new MsgError()
        {
            Code = "005",
            Message = "Lỗi trong quá trình xuất hóa đơn"
        };
        /// <summary>
        /// LoiXuatHoaDonXoaBo carries the generic text "Lỗi thông tin", so its field name, not its
        /// message, is what sets it apart.
        /// </summary>
        public static MsgError LoiXuatHoaDonXoaBo = new MsgError()
        {
            Code = "006",
            Message = "Lỗi thông tin"
        };
        public static MsgError LoiHeThong = new MsgError()
        {
            Code = "007",
            Message = "Lỗi hệ thống"
        };
        public static MsgError NhapSaiThongTinMauKyHieu = new MsgError()
        {
            Code = "008",
            Message = "Nhập sai thông tin "
        };
        public static MsgError LoiHeThongCQT = new MsgError()
        {
            Code = "009",
            Message = "Lỗi hệ thống của cơ quan thuế. Được phép xác thực lại"
        };
        public static MsgError LoiKySoHoaDon = new MsgError()
        {
            Code = "010",
            Message = "Lỗi ký số hóa đơn"
        };

        public static MsgError XuatQuaSoLuong = new MsgError()
        {
            Code = "011",
            Message = "Xuất quá số lượng hóa đơn cho phép trong một lần"
        };

        //lỗi hdbk
        public static MsgError LoiXuatBangKe = new MsgError()
        {
            Code = "012",
            Message = "Lỗi trong tạo bảng kê"
        };

        //lỗi hdext
        public static MsgError LoiXuatHoaDonExtension = new MsgError()
        {
            Code = "013",
            Message = "Lỗi trong quá trình tạo hóa đơn extension"
        };
        //lỗi hdhgext
        public static MsgError LoiXuatHoaDonHangExtension = new MsgError()
        {
            Code = "014",
            Message = "Lỗi trong quá trình tạo hóa đơn hàng extension"
        };

    }
}
