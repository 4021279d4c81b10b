using System;
using System.IO;
using System.Xml;
using TruyenNhanTVAN;
using Xunit;

// Starts a copy of the stand-in T-VAN service (stubs/TVanService) on a free localhost port for the
// tests of this class and stops it at the end.
public sealed class TVanServer : IDisposable
{
    public readonly string Site = TestCerts.TempDir();
    public readonly string Url;
    readonly AspNetSite host;

    public TVanServer()
    {
        string src = AspNetSite.RepoFolder(Path.Combine("stubs", "TVanService"));
        Directory.CreateDirectory(Path.Combine(Site, "bin"));
        foreach (var f in new[] { "Service.asmx", "web.config" })
            File.Copy(Path.Combine(src, f), Path.Combine(Site, f));
        foreach (var f in Directory.GetFiles(Path.Combine(src, "bin")))
            File.Copy(f, Path.Combine(Site, "bin", Path.GetFileName(f)));
        int port = AspNetSite.FreePort();
        Url = "http://127.0.0.1:" + port + "/Service.asmx";
        host = new AspNetSite(port, "/", Site);
    }

    public void Dispose()
    {
        host.Dispose();
        try { Directory.Delete(Site, true); } catch (IOException) { }
    }
}

// TruyenNhanTests sets the same static fields of TruyenNhanBusiness (sUrl, TVANT_*): same collection,
// so the two classes never run side by side.
[Collection("clsValidXML")]
public class TVanServiceTests : IClassFixture<TVanServer>
{
    const string MST = "0100000001";
    readonly TVanServer server;

    public TVanServiceTests(TVanServer server)
    {
        this.server = server;
        TruyenNhanBusiness.sUrl = server.Url;
        TruyenNhanBusiness.TVANT_Username = "tvan_user";   // the account in stubs/TVanService/web.config
        TruyenNhanBusiness.TVANT_Password = "tvan_pass";
        TruyenNhanBusiness.TaiKhoan_MST = 0;
        TruyenNhanBusiness.Proxy_Loai = 0;
    }

    // A packed 200 message carrying one invoice, as GuiThongDiep builds it.
    static byte[] ThongDiep200(string soHoaDon, out clsThongTinThongDiep td, out string xml)
    {
        string err = "";
        td = null;
        xml = TruyenNhanBusiness.DongGoiThongDiep(200, 1, MST, "0101300842",
            "<DLieu><HDon><DLHDon Id=\"data\"><TTChung><PBan>2.0.0</PBan><KHHDon>C26TAA</KHHDon><SHDon>" + soHoaDon
            + "</SHDon></TTChung></DLHDon><DSCKS /></HDon></DLieu>", ref td, ref err);
        byte[] data = TruyenNhanBusiness.NenThongDiepLZ4(xml, ref err);
        Assert.Equal("", err);
        return data;
    }

    string DaLuu(string maThongDiep)
    {
        string f = Path.Combine(server.Site, "App_Data", maThongDiep + ".xml");
        return File.Exists(f) ? File.ReadAllText(f) : null;
    }

    [Fact]
    public void GuiThongDiep_Tvan_GuiThongDiepDaNen()
    {
        byte[] data = ThongDiep200("1", out var td, out var xml);
        string err = "";
        Assert.Equal(1, TruyenNhanBusiness.GuiThongDiep_Tvan(data, MST, td, ref err));
        Assert.Equal(xml, DaLuu(td.MTDiep));
        // The same code again is refused on a first send, with the service's message.
        Assert.Equal(-1, TruyenNhanBusiness.GuiThongDiep_Tvan(data, MST, td, ref err));
        Assert.Contains("đã được tiếp nhận", err);
    }

    [Fact]
    public void GuiThongDiep_Tvan_GuiLai_GuiVaChapNhanThongDiepDaNhan()
    {
        byte[] data = ThongDiep200("2", out var td, out var xml);
        string err = "";
        Assert.Equal(1, TruyenNhanBusiness.GuiThongDiep_Tvan_GuiLai(data, MST, td, ref err));
        Assert.Equal(xml, DaLuu(td.MTDiep));
        Assert.Equal(1, TruyenNhanBusiness.GuiThongDiep_Tvan_GuiLai(data, MST, td, ref err));
        Assert.Equal("", err);
    }

    [Fact]
    public void LayPhanHoiTVAN_Doc999Va202CoMaCQT()
    {
        byte[] data = ThongDiep200("4", out var td, out _);
        string err = "";
        Assert.Equal(1, TruyenNhanBusiness.GuiThongDiep_Tvan(data, MST, td, ref err));

        var kq = new clsDanhSachThongDiepTraVe();
        int trangThai = 0;
        Assert.Equal(1, TruyenNhanBusiness.LayPhanHoiTVAN(EnumLoaiThongDiep.GuiHoaDonCapMa, MST, td.MTDiep, ref err, ref kq, ref trangThai));
        Assert.Equal("", err);
        Assert.Equal(new[] { 999, 202 }, kq.ThongDiep.ConvertAll(x => x.MLTDiep));
        Assert.All(kq.ThongDiep, x => Assert.Equal(td.MTDiep, x.MTDTChieu));
        var kt = new XmlDocument();
        kt.LoadXml(kq.ThongDiep[0].XmlData);
        Assert.Equal("0", kt.SelectSingleNode("TDiep/DLieu/TBao/TTTNhan").InnerText);
        var hd = new XmlDocument();
        hd.LoadXml(kq.ThongDiep[1].XmlData);
        Assert.Equal("4", hd.SelectSingleNode("TDiep/DLieu/HDon/DLHDon/TTChung/SHDon").InnerText);
        Assert.Matches("^[0-9A-F]{34}$", hd.SelectSingleNode("TDiep/DLieu/HDon/MCCQT").InnerText);
    }

    // A refusal: the service's text is reported, and its code becomes the state to store
    // (an unknown message goes back to -1, to be sent again).
    [Fact]
    public void LayPhanHoiTVAN_MaThongDiepKhongCo()
    {
        var kq = new clsDanhSachThongDiepTraVe();
        string err = "";
        int trangThai = 0;
        Assert.Equal(-1, TruyenNhanBusiness.LayPhanHoiTVAN(EnumLoaiThongDiep.GuiHoaDonCapMa, MST, "P0100000001KHONGCO", ref err, ref kq, ref trangThai));
        Assert.Equal(-1, trangThai);
        Assert.Equal("Không tìm thấy thông điệp P0100000001KHONGCO", err);
    }
}
