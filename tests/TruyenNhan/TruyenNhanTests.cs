/*
 * Exercises TruyenNhanBusiness and the XML helpers it uses. The tests cover configuration lookup,
 * LZ4 and gzip packing, building the TDiep envelope, a send that has no reachable service, the
 * per-code plug-in hook, building notices and summary tables, validating and signing them, and
 * barcode rendering. Bang builds in-memory DataTables shaped like the rows the builders read, and
 * ThongBao and BangTongHop pass such tables to the XML builders. Some tests write static fields
 * directly (glbDtLOAI_TD by reflection, sUrl and the credentials). They rely on the collection
 * attribute so that no test touching the same statics runs beside them. The plug-in test runs in
 * its own AppDomain so that its own configuration file is the one read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using EINVOICENET.SERVICE.SIGNING;
using EinvoiceSignLib;
using EVTARO.ValidXML;
using K4os.Compression.LZ4;
using TruyenNhanTVAN;
using Xunit;

// TruyenNhanBusiness and clsValidXML keep their state in static fields: one class, in the
// clsValidXML collection, so these tests run in turn and never beside 006's.
[Collection("clsValidXML")]
public class TruyenNhanTests
{
    /// <summary>
    /// Sender code in every test. The envelope test expects it as P0101234567001 in MNGui, so the
    /// hyphen is dropped.
    /// </summary>
    const string Mst = "0101234567-001";

    /// <summary>
    /// Every column is added by name only, so each has the default string type. Rows are added as
    /// object arrays in column order, so each array must match the column list position by
    /// position.
    /// </summary>
    static DataTable Bang(string cols, params object[][] rows)
    {
        var dt = new DataTable();
        foreach (string c in cols.Split(','))
            dt.Columns.Add(c);
        foreach (object[] r in rows)
            dt.Rows.Add(r);
        return dt;
    }

    [Fact]
    public void KiemTra_CauHinh_XuLy_without_configuration_is_off()
    {
        string error = "";
        // With no processing configuration available for Mst, the lookup returns 0 and leaves
        // error untouched as an empty string.
        Assert.Equal(0, TruyenNhanBusiness.KiemTra_CauHinh_XuLy(EnumLoai_CauHinh.BarCode, Mst, ref error));
        Assert.Equal("", error);
    }

    [Fact]
    public void NenThongDiepLZ4_gives_the_LZ4_frames_the_service_reads()
    {
        // The 5000 repeated characters make the payload compressible, and the Vietnamese text
        // checks that multi-byte UTF-8 survives the round trip.
        string xml = "<TDiep><TTChung><MST>" + Mst + "</MST></TTChung><DLieu>Hóa đơn điện tử " + new string('x', 5000) + "</DLieu></TDiep>";
        string error = "";
        byte[] nen = TruyenNhanBusiness.NenThongDiepLZ4(xml, ref error);
        // Staying under 1000 bytes for a payload of over 5000 proves the data was actually
        // compressed, not just wrapped.
        Assert.True(nen.Length < 1000);
        // The output must be in LZ4Pickler's format: unpickling gives back the UTF-8 bytes of the
        // input.
        Assert.Equal(xml, Encoding.UTF8.GetString(LZ4Pickler.Unpickle(nen)));
        // The reverse direction: clsLZ4.GiaiNenDuLieu must read what LZ4Pickler.Pickle produces.
        Assert.Equal(xml, Encoding.UTF8.GetString(clsLZ4.GiaiNenDuLieu(LZ4Pickler.Pickle(Encoding.UTF8.GetBytes(xml)))));
    }

    [Theory]
    [InlineData(200, "2.1.0")] // PHIEN_BAN_XML of the type
    [InlineData(300, "2.0.0")] // empty PHIEN_BAN_XML: default
    [InlineData(206, "2.0.1")] // no row: the cash-register default
    public void DongGoiThongDiep_builds_the_envelope(int loai, string pban)
    {
        // Replaces the private static type table with two rows, so the version lookup reads this
        // table. Type 200 has a version, 300 has an empty one, and 206 has no row.
        typeof(TruyenNhanBusiness).GetField("glbDtLOAI_TD", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, Bang("LOAI_THONG_DIEP,PHIEN_BAN_XML", new object[] { 200, "2.1.0" }, new object[] { 300, "" }));
        clsThongTinThongDiep td = null;
        string error = "";
        // The count 3 must appear as SLuong, and the DLieu fragment is embedded as-is under TDiep.
        string xml = TruyenNhanBusiness.DongGoiThongDiep(loai, 3, Mst, "0101300842", "<DLieu><HDon/></DLieu>", ref td, ref error);
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        Func<string, string> tt = n => doc.SelectSingleNode("TDiep/TTChung/" + n).InnerText;
        Assert.Equal(pban, tt("PBan"));
        Assert.Equal("P0101234567001", tt("MNGui"));
        Assert.Equal("V0101300842", tt("MNNhan"));
        Assert.Equal(loai.ToString(), tt("MLTDiep"));
        // The message id is MNGui followed by exactly 32 uppercase hex characters.
        Assert.Matches("^P0101234567001[0-9A-F]{32}$", tt("MTDiep"));
        Assert.Equal(Mst, tt("MST"));
        Assert.Equal("3", tt("SLuong"));
        Assert.NotNull(doc.SelectSingleNode("TDiep/DLieu/HDon"));
        // The td out parameter is filled with the same id and version that were written into the
        // XML.
        Assert.Equal(td.MTDiep, tt("MTDiep"));
        Assert.Equal(pban, td.PBan);
    }

    [Fact]
    public void GuiThongDiep_without_input_object_reaches_the_database()
    {
        // Nothing is expected to answer on port 1. The call fails at the first step that needs the
        // database.
        TruyenNhanBusiness.sUrl = "http://localhost:1/Service.asmx";
        TruyenNhanBusiness.TVANT_Username = "u";
        TruyenNhanBusiness.TVANT_Password = "p";
        var output = new clsGuiThongDiepOutput();
        using (var cn = new SqlConnection("Server=127.0.0.1,1;User Id=sa;Password=x;Connect Timeout=2"))
            Assert.Equal(0, TruyenNhanBusiness.GuiThongDiep(EnumLoaiThongDiep.GuiHoaDonCapMa, Mst, cn, new System.Collections.Generic.List<decimal> { 1 }, ref output));
        // The error ending in _TaoTransactionTruyenNhan shows the call ran past its input checks
        // into the transaction step.
        Assert.EndsWith("_TaoTransactionTruyenNhan", output.error);
    }

    // The plug-in named for a tax code in the settings (Common.GetInstanceObject) runs after coding;
    // a tax code with none runs nothing, also after another code's plug-in refused. Run in a domain
    // of its own, whose settings name the plug-in.
    [Fact]
    public void EventChangeAfter_GetMCQT_runs_the_plugin_configured_for_the_tax_code()
    {
        string cfg = TestCerts.TempDir() + "app.config";
        // Maps code 0109999999 to the KhachHangMau type in Tests.dll. No other code has a
        // Customize_ key.
        File.WriteAllText(cfg, "<configuration><appSettings><add key='Customize_0109999999' value='Tests.dll;KhachHangMau'/></appSettings></configuration>");
        // The new domain keeps this base directory so Tests.dll loads there, but reads cfg as its
        // configuration file.
        AppDomain domain = AppDomain.CreateDomain("plugin", null,
            new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = cfg });
        try
        {
            // Chay runs inside the new domain; its result comes back through the domain data slot
            // "kq".
            domain.DoCallBack(KhachHangMau.Chay);
            // r1 is False and e1 holds the plug-in's "0109999999:5,7". r2 is True and e2 stays
            // empty: the unconfigured code ran nothing, even right after the plug-in refused.
            Assert.Equal("False 0109999999:5,7 | True ", domain.GetData("kq"));
        }
        finally { AppDomain.Unload(domain); Directory.Delete(Path.GetDirectoryName(cfg), true); }
    }

    static string ThongBao(int loai)
    {
        // The second row has TRANG_THAI_DIEU_CHINH 3 and carries the _GOC columns of another
        // invoice, while the first leaves them null. GIAI_TRINH is set to loai - 1 in both rows.
        DataTable dt = Bang("DHOADONID,MAU_SO,KY_HIEU,SO_HOA_DON,NGAY_HOA_DON,TRANG_THAI_DIEU_CHINH,TRANG_THAI,SO_XAC_THUC,SO_THONG_BAO,NGAY_THONG_BAO,IS_TT68,GIAI_TRINH,LY_DO_XU_LY,SO_HOA_DON_GOC,MAU_SO_GOC,KY_HIEU_GOC,NGAY_HOA_DON_GOC,DHOADONID_GOC",
            new object[] { 11, "1", "C26TAA", "15", new DateTime(2026, 12, 1), 0, 1, "00A1B2C3D4E5F60718293A4B5C6D7E8F90", "TB-01", new DateTime(2026, 12, 5), 1, loai - 1, "Sai tên người mua", null, null, null, null, null },
            new object[] { 12, "1", "C26TAA", "20", new DateTime(2026, 12, 3), 3, 1, "00B1B2C3D4E5F60718293A4B5C6D7E8F91", "TB-01", new DateTime(2026, 12, 5), 1, loai - 1, "Thay thế", "16", "1", "C26TAA", new DateTime(2026, 12, 2), 9 });
        DataRow dv = Bang("MA_DV,TEN_DV", new object[] { Mst, "Công ty TNHH Mẫu & Con" }).Rows[0];
        DataRow dk = Bang("DIA_DANH,MA_CQT_QUANLY,CQT_QUANLY", new object[] { "Hà Nội", "10100", "Cục Thuế TP Hà Nội" }).Rows[0];
        // Passes 300 as the message type and an empty extra table.
        return Xml_ThongBaoHDDTCoSaiSot.TaoXML_ThongBaoHoaDonDienTuCoSaiSot(loai, Mst, dt.Select(), dv, dk, 300, new DataTable());
    }

    static string BangTongHop(int lanDau)
    {
        // The second row has TRANG_THAI_DIEU_CHINH 5 and fills the _GOC columns; the first leaves
        // them null and has an empty BEN_MUA_MA_DV.
        DataTable hd = Bang("DHOADONID,MAU_SO,KY_HIEU,SO_HOA_DON,NGAY_HOA_DON,BEN_MUA_TEN_DV,BEN_MUA_MA_DV,TEN_HANG_HOA,DON_VI_TINH,SO_LUONG,TONG_TIEN_CHUA_THUE,THUE_SUAT,TONG_TIEN_THUE,TONG_TIEN_THANH_TOAN,TRANG_THAI_DIEU_CHINH,MAU_SO_GOC,KY_HIEU_GOC,SO_HOA_DON_GOC",
            new object[] { 21, "2", "C26THD", "7", new DateTime(2026, 11, 30), "Nguyễn Văn A", "", "Xăng RON95", "Lít", 10.5m, 250000m, "KCT", 0m, 250000m, 0, null, null, null },
            new object[] { 22, "2", "C26THD", "9", new DateTime(2026, 11, 30), "Công ty B", "0109876543", "Dầu DO", "Lít", 20m, 400000m, "KCT", 0m, 400000m, 5, "2", "C26THD", "8" });
        // BO_SUNG_LAN_THU is 1 - lanDau: lanDau 1 gives 1 and 0, lanDau 0 gives 0 and 1.
        DataRow th = Bang("SO_BANG_TONG_HOP,LOAI_KY_DU_LIEU,KY_DU_LIEU,LAN_DAU,BO_SUNG_LAN_THU,NGAY_LAP,LOAI_HANG_HOA",
            new object[] { 3, "N", "30/11/2026", lanDau, 1 - lanDau, new DateTime(2026, 12, 1), 1 }).Rows[0];
        DataRow dv = Bang("MA_DV,TEN_DV", new object[] { Mst, "Công ty TNHH Mẫu & Con" }).Rows[0];
        string error = "";
        string xml = XmlBangTongHop.TaoBangTongHop(hd, th, dv, Mst, ref error, null);
        // The builder must report no error for either row shape.
        Assert.Equal("", error);
        return xml;
    }

    // As TaoXMLGui does: normalise, validate against 006's schema, read the version, sign Id="data".
    [Theory]
    [InlineData("TBao", 1, "04/SS-HĐĐT")]
    [InlineData("TBao", 2, "04/SS-HĐĐT")]
    [InlineData("BTHDLieu", 1, "01/TH-HĐĐT")]
    [InlineData("BTHDLieu", 0, "01/TH-HĐĐT")]
    public void Xml_builders_validate_and_sign(string goc, int loai, string mso)
    {
        string xml = goc == "TBao" ? ThongBao(loai) : BangTongHop(loai);
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        // Loading and taking OuterXml normalises the text the same way for both builders before
        // validation.
        xml = doc.OuterXml;
        string error = "";
        Assert.True(clsValidXML.ValidationXML(xml, ref error, true), error);
        // The notice is read as type 300 and the summary table as type 400.
        clsPhienBan pb = CommonFunction.Get_PhienBanXML(goc == "TBao" ? 300 : 400, xml);
        Assert.Equal(mso, pb.MaLoaiHoaDon);
        Assert.Equal("2.0.0", pb.PhienBan);
        doc.LoadXml(xml);
        // PreserveWhitespace keeps the signed text byte-for-byte, which verification over it
        // needs.
        var signed = new XmlDocument { PreserveWhitespace = true };
        signed.LoadXml(SignatureHelper92.Sign123_ThongBao(SigningTests.Cert, doc, "data"));
        Assert.True(SigningTests.Verifies(signed));
        // The element carrying Id="data" must be the first child of the root.
        Assert.Equal("data", signed.DocumentElement.FirstChild.Attributes["Id"].Value);
    }

    [Theory]
    [InlineData("<?xml version=\"1.0\" encoding=\"utf-8\"?><HDon><DLHDon Id=\"a\"><TTChung><PBan>2.0.1</PBan><KHMSHDon>2</KHMSHDon></TTChung></DLHDon></HDon>", "2", "2.0.1")]
    [InlineData("<TKhai><DLTKhai><TTChung><PBan>2.0.0</PBan><MSo>01/ĐKTĐ-HĐĐT</MSo></TTChung></DLTKhai></TKhai>", "01/ĐKTĐ-HĐĐT", "2.0.0")]
    [InlineData("<HDon><DLHDon/></HDon>", "", "")]
    [InlineData("not xml", "", "")]
    public void Get_PhienBanXML_reads_type_and_version(string xml, string loai, string pban)
    {
        // The form code comes from KHMSHDon or MSo, and the version from PBan. When neither is
        // present, or the input is not XML, both come back empty rather than throwing.
        clsPhienBan pb = CommonFunction.Get_PhienBanXML(200, xml);
        Assert.Equal(loai, pb.MaLoaiHoaDon);
        Assert.Equal(pban, pb.PhienBan);
    }

    [Fact]
    public void ConvertCompress_is_gzip_and_ConvertDecompress_reverses_it()
    {
        string xml = "<HDon><DLHDon><NDHDon><NBan><Ten>Công ty Điện lực</Ten></NBan></NDHDon></DLHDon></HDon>";
        byte[] nen = CommonFunction.ConvertCompress(xml);
        // The first two bytes must be the gzip magic number 1f 8b.
        Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { nen[0], nen[1] });
        Assert.Equal(xml, CommonFunction.ConvertDecompress(nen));
    }

    [Theory]
    [InlineData(true, "C26TAA-0000123")]
    [InlineData(false, "0101234567|1|C26TAA|123|Hóa đơn")]
    public void GenBarcode_and_GenQRCode_give_png_that_reads_back(bool bar, string text)
    {
        string error = "";
        // Both return base64 text that must decode into an image Bitmap can open.
        string b64 = bar ? clsBarQRCode.GenBarcode(text, ref error) : clsBarQRCode.GenQRCode(text, ref error);
        Assert.Equal("", error);
        using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(b64))))
        {
            var reader = new ZXing.BarcodeReader();
            // Without UTF-8, the Vietnamese characters in the QR text would not read back equal.
            reader.Options.CharacterSet = "UTF-8";
            Assert.Equal(text, reader.Decode(bmp).Text);
        }
    }
}

// A customer's plug-in, as a customer's own assembly supplies it.
public class KhachHangMau : ICustomize
{
    /// <summary>
    /// The first call to 0108888888 comes before the configured code, and the third comes after the
    /// plug-in refused. Only the third call's result is reported, though e2 is shared by the first
    /// and third calls.
    /// </summary>
    public static void Chay()
    {
        string e1 = "", e2 = "";
        TruyenNhanBusiness.EventChangeAfter_GetMCQT("0108888888", new List<decimal> { 5 }, null, ref e2);
        bool r1 = TruyenNhanBusiness.EventChangeAfter_GetMCQT("0109999999", new List<decimal> { 5, 7 }, null, ref e1);
        bool r2 = TruyenNhanBusiness.EventChangeAfter_GetMCQT("0108888888", new List<decimal> { 5 }, null, ref e2);
        AppDomain.CurrentDomain.SetData("kq", r1 + " " + e1 + " | " + r2 + " " + e2);
    }

    /// <summary>
    /// Records the code and ids in sError and always refuses by returning false.
    /// </summary>
    public bool EventChangeAfter_GetMCQT(string sMaSoThue, List<decimal> sListID, SqlConnection connection, ref string sError)
    {
        sError = sMaSoThue + ":" + string.Join(",", sListID);
        return false;
    }
}
