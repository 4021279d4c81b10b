// Stand-in for the T-VAN transmission service that 005's TruyenNhanBusiness calls through its
// client class Service (the real service can't be had here). An ASMX web service hosted by stubs/AspNetHost (xsp4's stand-in):
// it checks the account in the EnvelopeAuthorize header against the accounts in web.config, keeps
// each message it receives (LZ4Pickler frames of a UTF-8 <TDiep>), and answers RequestMessage with
// a <TDiepTraVe> built from what was sent: a 999 technical reply and, for an accepted 200 invoice
// message, a 202 carrying a tax-authority code (MCCQT) computed from that invoice.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Hosting;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using K4os.Compression.LZ4;

namespace TVanService
{
    public class EnvelopeAuthorize : SoapHeader
    {
        public string UserName;
        public string Password;
        public string UserNameNCC;
        public string PasswordNCC;
    }

    public class SDoanhNghiepKhoiTaoDto
    {
        public string MaSoThue;
    }

    public class Envelope
    {
        public EnvelopeInfo Info;
        public byte[] Data;
    }

    public class EnvelopeInfo
    {
        public string MLTDiep;
        public string MNGui;
        public string MNNhan;
        public string MST;
        public string MTDiep;
        public string MTDTChieu;
        public string PBan;
    }

    public class MsgResult
    {
        public bool Success;
        public int MsgCode;
        public string MsgText;
        public byte[] TDiep;
    }

    [WebService(Namespace = "http://tempuri.org/")]
    public class Service : WebService
    {
        public EnvelopeAuthorize EnvelopeAuthorizeValue;

        class ThongDiepDaNhan
        {
            public string TaiKhoan;
            public EnvelopeInfo Info;
            public XElement TDiep;
            public DateTime NgayNhan;
        }

        static readonly Dictionary<string, ThongDiepDaNhan> DaNhan = new Dictionary<string, ThongDiepDaNhan>();

        [WebMethod]
        [SoapHeader("EnvelopeAuthorizeValue")]
        public MsgResult DangKyTaiKhoan(SDoanhNghiepKhoiTaoDto doanhNghiep)
        {
            string loi = KiemTraTaiKhoan();
            if (loi != null) return KetQua(false, 1, loi);
            if (doanhNghiep == null || string.IsNullOrEmpty(doanhNghiep.MaSoThue))
                return KetQua(false, 2, "Thiếu mã số thuế doanh nghiệp");
            return KetQua(true, 0, "Đã đăng ký doanh nghiệp " + doanhNghiep.MaSoThue);
        }

        [WebMethod]
        [SoapHeader("EnvelopeAuthorizeValue")]
        public MsgResult SendMessage(Envelope envelope)
        {
            string loi = KiemTraTaiKhoan();
            if (loi != null) return KetQua(false, 1, loi);
            if (envelope == null || envelope.Info == null || string.IsNullOrEmpty(envelope.Info.MTDiep) || envelope.Data == null)
                return KetQua(false, 2, "Thiếu thông tin hoặc dữ liệu thông điệp");
            string xml;
            XElement tDiep;
            try
            {
                xml = Encoding.UTF8.GetString(LZ4Pickler.Unpickle(envelope.Data));
                tDiep = XElement.Parse(xml, LoadOptions.PreserveWhitespace);
                if (tDiep.Name != "TDiep") throw new FormatException("phần tử gốc là " + tDiep.Name);
            }
            catch (Exception ex) { return KetQua(false, 2, "Không đọc được dữ liệu thông điệp: " + ex.Message); }
            lock (DaNhan)
            {
                if (DaNhan.ContainsKey(envelope.Info.MTDiep))
                    return KetQua(false, -999, "Thông điệp " + envelope.Info.MTDiep + " đã được tiếp nhận");
                DaNhan[envelope.Info.MTDiep] = new ThongDiepDaNhan { TaiKhoan = EnvelopeAuthorizeValue.UserName, Info = envelope.Info, TDiep = tDiep, NgayNhan = DateTime.Now };
            }
            string thuMuc = ConfigurationManager.AppSettings["ThuMucLuu"];
            if (!string.IsNullOrEmpty(thuMuc))
            {
                if (thuMuc.StartsWith("~")) thuMuc = HostingEnvironment.MapPath(thuMuc);
                Directory.CreateDirectory(thuMuc);
                string tenFile = string.Concat(envelope.Info.MTDiep.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                File.WriteAllText(Path.Combine(thuMuc, tenFile + ".xml"), xml);
            }
            return KetQua(true, 0, "Đã tiếp nhận thông điệp " + envelope.Info.MTDiep);
        }

        [WebMethod]
        [SoapHeader("EnvelopeAuthorizeValue")]
        public MsgResult RequestMessage(string maThongDiep)
        {
            string loi = KiemTraTaiKhoan();
            if (loi != null) return KetQua(false, 1, loi);
            ThongDiepDaNhan td;
            lock (DaNhan)
                if (maThongDiep == null || !DaNhan.TryGetValue(maThongDiep, out td) || td.TaiKhoan != EnvelopeAuthorizeValue.UserName)
                    return KetQua(false, -1, "Không tìm thấy thông điệp " + maThongDiep);

            // Technical check (999): the envelope must match the message's own TTChung, and a 200
            // message must carry its invoice.
            XElement ttChung = td.TDiep.Element("TTChung");
            XElement hDon = td.TDiep.Element("DLieu")?.Element("HDon");
            var lyDo = new List<string>();
            foreach (var truong in new[] { "MTDiep", "MLTDiep", "MST" })
            {
                string giaTri = (string)ttChung?.Element(truong) ?? "";
                string trongEnvelope = truong == "MTDiep" ? td.Info.MTDiep : truong == "MLTDiep" ? td.Info.MLTDiep : td.Info.MST;
                if (giaTri != (trongEnvelope ?? ""))
                    lyDo.Add(truong + " trong TTChung (" + giaTri + ") khác thông tin gửi kèm (" + trongEnvelope + ")");
            }
            if (td.Info.MLTDiep == "200" && hDon == null)
                lyDo.Add("Thông điệp 200 không có hóa đơn (DLieu/HDon)");

            var tbao = new XElement("TBao",
                new XElement("MTDiep", td.Info.MTDiep),
                new XElement("MNGui", td.Info.MNGui),
                new XElement("NNhan", td.NgayNhan.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XElement("TTTNhan", lyDo.Count == 0 ? 0 : 1));
            if (lyDo.Count > 0)
                tbao.Add(new XElement("DSLDo", lyDo.Select((x, i) => new XElement("LDo", new XElement("MLoi", i + 1), new XElement("MTa", x)))));
            var traVe = new XElement("TDiepTraVe", TraLoi(td, 999, tbao));

            if (td.Info.MLTDiep == "200" && lyDo.Count == 0)
            {
                // 202: the invoice sent back with the tax-authority code computed from its content.
                var hDonCapMa = new XElement(hDon);
                XElement dlHDon = hDonCapMa.Element("DLHDon");
                var mccqt = new XElement("MCCQT", MaBam((dlHDon ?? hDon).ToString(SaveOptions.DisableFormatting)).Substring(0, 34));
                if (dlHDon != null) dlHDon.AddAfterSelf(mccqt);
                else hDonCapMa.Add(mccqt);
                traVe.Add(TraLoi(td, 202, hDonCapMa));
            }
            var kq = KetQua(true, 0, "");
            kq.TDiep = LZ4Pickler.Pickle(Encoding.UTF8.GetBytes(traVe.ToString(SaveOptions.DisableFormatting)));
            return kq;
        }

        // One entry of <TDiepTraVe>: the reply <TDiep> (base64 in XmlData) and its heading fields.
        static XElement TraLoi(ThongDiepDaNhan td, int loai, XElement noiDung)
        {
            string ma = td.Info.MNNhan + MaBam(td.Info.MTDiep + "/" + loai).Substring(0, 32);
            string ngay = td.NgayNhan.ToString("yyyy-MM-ddTHH:mm:ss");
            var tDiep = new XElement("TDiep",
                new XElement("TTChung",
                    new XElement("PBan", td.Info.PBan),
                    new XElement("MNGui", td.Info.MNNhan),
                    new XElement("MNNhan", td.Info.MNGui),
                    new XElement("MLTDiep", loai),
                    new XElement("MTDiep", ma),
                    new XElement("MTDTChieu", td.Info.MTDiep),
                    new XElement("MST", td.Info.MST),
                    new XElement("SLuong", 1)),
                new XElement("DLieu", noiDung));
            return new XElement("TDiep",
                new XElement("MLTDiep", loai),
                new XElement("MNGui", td.Info.MNNhan),
                new XElement("MNNhan", td.Info.MNGui),
                new XElement("MTDiep", ma),
                new XElement("MTDTChieuDNToTVAN", td.Info.MTDiep),
                new XElement("NgayNhan", ngay),
                new XElement("XmlData", Convert.ToBase64String(Encoding.UTF8.GetBytes(tDiep.ToString(SaveOptions.DisableFormatting)))));
        }

        static string MaBam(string s)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("X2")));
        }

        // Null when the header's account (and, when providers are configured, its provider account)
        // is one of the configured ones; otherwise the refusal message.
        string KiemTraTaiKhoan()
        {
            var a = EnvelopeAuthorizeValue;
            if (a == null || !CoTaiKhoan("TaiKhoan", a.UserName, a.Password))
                return "Sai tên đăng nhập hoặc mật khẩu";
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["NhaCungCap"]) && !CoTaiKhoan("NhaCungCap", a.UserNameNCC, a.PasswordNCC))
                return "Sai tài khoản nhà cung cấp";
            return null;
        }

        static bool CoTaiKhoan(string khoa, string ten, string matKhau)
        {
            return !string.IsNullOrEmpty(ten) && (ConfigurationManager.AppSettings[khoa] ?? "").Split(';').Contains(ten + ":" + matKhau);
        }

        static MsgResult KetQua(bool ok, int ma, string thongBao)
        {
            return new MsgResult { Success = ok, MsgCode = ma, MsgText = thongBao };
        }
    }
}
