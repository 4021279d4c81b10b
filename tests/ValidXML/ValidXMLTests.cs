/*
 * Tests clsValidXML.ValidationXML and the CharacterCheck rules. HDon, TBao and Bth assemble
 * minimal documents from string pieces, and each optional argument replaces one piece to make a
 * variant. Docs holds a valid document for each schema the validator routes to. Each valid
 * document must pass both overloads with an empty message. Each variant in RuleViolationFails must
 * fail with a message that starts with the given text. The overload with a code sets it to "1" on
 * failure. Calls on many threads must not see each other's results.
 */
using System.Collections.Generic;
using EVTARO.ValidXML;
using Xunit;

public class ValidXMLTests
{
    /// <summary>
    /// The seller block; its MST is altered in its last digit to trigger the tax-code rule.
    /// </summary>
    const string Ban = "<NBan><Ten>Công ty A</Ten><MST>0100109106</MST><DChi>Hà Nội</DChi></NBan>";
    const string Mua = "<NMua><Ten>Công ty B</Ten><MST>0312345673</MST><DChi>TP HCM</DChi></NMua>";

    /// <summary>
    /// mau goes into KHMSHDon and kh into KHHDon. tt replaces the TGia element, nd replaces the
    /// party blocks, sau is appended after NDHDon inside DLHDon, and dl replaces the DLHDon opening
    /// tag. The two digits after the first letter of kh must match the year in NLap, as the nam
    /// case shows with C23TAA.
    /// </summary>
    static string HDon(string mau, string kh, string tt = "<TGia>1</TGia>", string nd = Ban + Mua, string sau = "", string dl = "<DLHDon Id=\"data\">")
    {
        return "<HDon>" + dl + "<TTChung><PBan>2.0.0</PBan><KHMSHDon>" + mau + "</KHMSHDon><KHHDon>" + kh
            + "</KHHDon><SHDon>5</SHDon><NLap>2022-05-01</NLap><DVTTe>VND</DVTTe>" + tt + "</TTChung><NDHDon>" + nd
            + "<DSHHDVu><HHDVu><STT>1</STT><THHDVu>Hàng</THHDVu></HHDVu></DSHHDVu><TToan><TgTTTBSo>1100</TgTTTBSo></TToan></NDHDon>"
            + sau + "</DLHDon><DSCKS><NBan/></DSCKS></HDon>";
    }

    static string TBao(string hdon)
    {
        // Wraps one invoice fragment, CoMa or KhongMa, as the only entry of DSHDon.
        return "<TBao><DLTBao Id=\"data\"><PBan>2.0.0</PBan><MSo>04/SS-HĐĐT</MSo><Loai>1</Loai><MCQT>10100</MCQT><TNNT>Công ty A</TNNT>"
            + "<MST>0100109106</MST><DDanh>Hà Nội</DDanh><NTBao>2022-05-02</NTBao><DSHDon><HDon><STT>1</STT>" + hdon
            + "<LADHDDT>1</LADHDDT><TCTBao>1</TCTBao><LDo>Sai tên</LDo></HDon></DSHDon></DLTBao><DSCKS><NNT/></DSCKS></TBao>";
    }

    static string Bth(string ldau)
    {
        // ldau is inserted between KDLieu and NLap, so the LDau and BSLThu variants sit in schema
        // order.
        return "<BTHDLieu><DLBTHop Id=\"data\"><TTChung><PBan>2.0.0</PBan><MSo>01/TH-HĐĐT</MSo><SBTHDLieu>1</SBTHDLieu><LKDLieu>T</LKDLieu>"
            + "<KDLieu>05/2022</KDLieu>" + ldau + "<NLap>2022-06-01</NLap><TNNT>Công ty A</TNNT><MST>0100109106</MST></TTChung><NDBTHDLieu><DSDLieu><DLieu>"
            + "<STT>1</STT><KHMSHDon>1</KHMSHDon><KHHDon>C22TAA</KHHDon><SHDon>5</SHDon><NLap>2022-05-10</NLap><TThai>0</TThai></DLieu></DSDLieu></NDBTHDLieu></DLBTHop><DSCKS><NNT/></DSCKS></BTHDLieu>";
    }

    const string CoMa = "<MCQTCap>00A1B2C3D4E5F6</MCQTCap><KHMSHDon>1</KHMSHDon><KHHDon>C22TAA</KHHDon><SHDon>5</SHDon><Ngay>2022-05-01</Ngay>";
    /// <summary>
    /// Same as CoMa without MCQTCap, which the notice rule rejects in the khongma case.
    /// </summary>
    const string KhongMa = "<KHMSHDon>1</KHMSHDon><KHHDon>C22TAA</KHHDon><SHDon>5</SHDon><Ngay>2022-05-01</Ngay>";

    /// <summary>
    /// Keys name the routes. MTT variants differ only in the second letter of the symbol, and form
    /// 6 differs in B or N. KhaiBaoHoa adds an XML declaration, and schemaLocation carries an
    /// xsi:schemaLocation hint that must not affect the result.
    /// </summary>
    static readonly Dictionary<string, string> Docs = new Dictionary<string, string>
    {
        ["HDGTGT"] = HDon("1", "C22TAA"),
        ["HDGTGT_KIEM_TKHT"] = HDon("1", "C22TAA", nd: Ban + "<NMua><Ten>John</Ten><SHChieu>B1234567</SHChieu><QTich>Pháp</QTich></NMua>"),
        ["HDGTGT_MTT"] = HDon("1", "C22MAA"),
        ["HDBH"] = HDon("2", "C22TBB"),
        ["HDBH_MTT"] = HDon("2", "C22MBB"),
        ["TEMVE"] = HDon("5", "C22TVE"),
        ["TEMVE_MTT"] = HDon("5", "C22MVE"),
        ["PXKKHGDL"] = HDon("6", "C22BAA"),
        ["PXKKVCNB"] = HDon("6", "C22NAA"),
        ["KhaiBaoHoa"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + HDon("1", "C22TAA"),
        ["schemaLocation"] = HDon("1", "C22TAA", dl: "<DLHDon Id=\"data\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:x missing.xsd\">"),
        ["TBHDDTCSS"] = TBao(CoMa),
        ["BTHDLIEULD"] = Bth("<LDau>1</LDau>"),
        ["BTHDLIEUBS"] = Bth("<LDau>0</LDau><BSLThu>1</BSLThu>"),
        ["XMLTOKHAI"] = "<TKhai><DLTKhai Id=\"data\"><TTChung><PBan>2.0.0</PBan><MSo>01/ĐKTĐ-HĐĐT</MSo></TTChung><NDTKhai><HTHDon><CMa>1</CMa></HTHDon></NDTKhai></DLTKhai></TKhai>",
        ["TNCN"] = "<CTu><DLCTu Id=\"data\"><TTChung><PBan>2.0.0</PBan></TTChung><NDCTu><TCCTNhap><Ten>Công ty A</Ten><MST>0100109106</MST></TCCTNhap>"
            + "<NNT><Ten>Nguyễn Văn B</Ten><MST>0312345673</MST></NNT><TTNCNhap><TNCTThue>1000</TNCTThue></TTNCNhap></NDCTu></DLCTu></CTu>",
    };

    // Each document is routed to a different embedded schema, and both overloads accept it.
    [Theory]
    [InlineData("HDGTGT")]
    [InlineData("HDGTGT_KIEM_TKHT")]
    [InlineData("HDGTGT_MTT")]
    [InlineData("HDBH")]
    [InlineData("HDBH_MTT")]
    [InlineData("TEMVE")]
    [InlineData("TEMVE_MTT")]
    [InlineData("PXKKHGDL")]
    [InlineData("PXKKVCNB")]
    [InlineData("KhaiBaoHoa")]
    [InlineData("schemaLocation")]
    [InlineData("TBHDDTCSS")]
    [InlineData("BTHDLIEULD")]
    [InlineData("BTHDLIEUBS")]
    [InlineData("XMLTOKHAI")]
    [InlineData("TNCN")]
    public void ValidDocumentPasses(string loai)
    {
        // error starts as null, so the empty-string check proves the validator writes "" on
        // success. code starts at "0" and must stay "0".
        string error = null, error2 = null, code = "0";
        Assert.True(clsValidXML.ValidationXML(Docs[loai], ref error), error);
        Assert.Equal("", error);
        Assert.True(clsValidXML.ValidationXML(Docs[loai], ref error2, ref code), error2);
        Assert.Equal("0", code);
    }

    [Fact]
    public void MissingBlockFailsWithVietnameseMessage()
    {
        // Passing only Mua drops the seller block, so NDHDon starts with the wrong child.
        string xml = HDon("1", "C22TAA", nd: Mua), error = "", error2 = "", code = "0";
        Assert.False(clsValidXML.ValidationXML(xml, ref error));
        Assert.StartsWith("ERROR:Thẻ 'NDHDon' có phần tử con không hợp lệ:\r\nThiếu thẻ, thừa thẻ hoặc sai thứ tự hiển thị thẻ tại vị trí thẻ 'NMua'", error);
        // The framework's own list of expected elements is stripped from the message.
        Assert.DoesNotContain("List of possible elements", error);
        Assert.False(clsValidXML.ValidationXML(xml, ref error2, ref code));
        // Both overloads give the same message for the same document.
        Assert.Equal(error, error2);
        Assert.Equal("1", code);
        code = "0";
        // code is reset to "0" first, so "1" here comes from the LDau value 2.
        Assert.False(clsValidXML.ValidationXML(Bth("<LDau>2</LDau>"), ref error2, ref code));
        Assert.Equal("1", code);
    }

    [Theory]
    [InlineData("", "Nội dung XML trống.")]
    [InlineData("tab", "Nội dung thẻ <Ten> có chứa ký tự đặc biệt:\t(9)")]
    [InlineData("gach", "Nội dung thẻ </Ten> có chứa ký tự đặc biệt:\t(9)")]
    [InlineData("ttkhac", "<DLHDon>: Độ dài thẻ <TTKhac> vượt quá 500 ký tự ( Số ký tự vượt quá: 20 )")]
    [InlineData("tgia0", "Tỷ giá phải lớn hơn 0 : Tỷ giá '0'")]
    [InlineData("tgiachu", "Tỷ giá phải lớn hơn 0 : Tỷ giá 'abc'")]
    [InlineData("nam", "Năm của ký hiệu hóa đơn không phù hợp.")]
    [InlineData("mstban", "Mã số thuế bên bán sai định dạng dữ liệu: 0100109107")]
    [InlineData("khongma", "Hóa đơn có số '5', ký hiệu 'C22TAA' chưa có mã của CQT cấp")]
    [InlineData("ldau2", "Lỗi dữ liệu xml")]
    [InlineData("ngay", "ERROR:Thẻ 'Ngay' không hợp lệ  - Giá trị  'x' không hợp lệ theo kiểu dữ liệu")]
    [InlineData("mau2kh5", "Không có file xsd tương ứng")]
    [InlineData("mau6kh7", "Ký hiệu phiếu xuất kho không đúng định dạng: C22BAAA")]
    [InlineData("mau7", "ValidationXML: Không tìm thấy mẫu số tương ứng theo TT78: 7")]
    [InlineData("canhbao", "WARNING:Could not find schema information for the element 'DLieu'")]
    public void RuleViolationFails(string loi, string thongBao)
    {
        // Each key yields one document that breaks one rule. In ttkhac, 520 characters exceed the
        // 500 limit by 20. In canhbao, wrapping in an unexpected DLieu root gives a schema warning
        // that still counts as failure.
        var xml = new Dictionary<string, string>
        {
            [""] = "",
            ["tab"] = HDon("1", "C22TAA").Replace("Công ty B", "Công\tty B"),
            ["gach"] = HDon("1", "C22TAA").Replace("Công ty B", "Công ty CP|Mua\tHàng"),
            ["ttkhac"] = HDon("1", "C22TAA", sau: "<TTKhac>" + new string('x', 520) + "</TTKhac>"),
            ["tgia0"] = HDon("1", "C22TAA", tt: "<TGia>0</TGia>"),
            ["tgiachu"] = HDon("1", "C22TAA", tt: "<TGia>abc</TGia>"),
            ["nam"] = HDon("1", "C23TAA"),
            ["mstban"] = HDon("1", "C22TAA", nd: Ban.Replace("0100109106", "0100109107") + Mua),
            ["khongma"] = TBao(KhongMa),
            ["ldau2"] = Bth("<LDau>2</LDau>"),
            ["ngay"] = TBao(CoMa.Replace("<Ngay>2022-05-01", "<Ngay>x")),
            ["mau2kh5"] = HDon("2", "C22TA"),
            ["mau6kh7"] = HDon("6", "C22BAAA"),
            ["mau7"] = HDon("7", "C22TAA"),
            ["canhbao"] = "<DLieu>" + HDon("1", "C22TAA") + "</DLieu>",
        }[loi];
        string error = "";
        // after a valid form-2 invoice: nothing of that call carries over into this one
        clsValidXML.ValidationXML(Docs["HDBH"], ref error);
        Assert.False(clsValidXML.ValidationXML(xml, ref error));
        Assert.StartsWith(thongBao, error);
    }

    // Calls on several threads at once each get their own verdict and message.
    [Fact]
    public void ConcurrentCallsKeepTheirOwnResult()
    {
        string sai = HDon("1", "C22TAA", nd: Mua);
        // 400 iterations alternate a valid and an invalid document, so parallel calls interleave
        // both outcomes.
        System.Threading.Tasks.Parallel.For(0, 400, i =>
        {
            string error = "";
            Assert.Equal(i % 2 == 0, clsValidXML.ValidationXML(i % 2 == 0 ? Docs["HDBH"] : sai, ref error));
            // The message is empty exactly when the document is valid.
            Assert.Equal(i % 2 == 0, error == "");
        });
    }

    [Theory]
    [InlineData("0100109106", false)]
    [InlineData("0100109106-001", false)]
    [InlineData("0100109107", true)]
    [InlineData("010010910", true)]
    [InlineData("01001091060", true)]
    [InlineData("0100109106+001", true)]
    public void TaxCodeCheck(string mst, bool sai)
    {
        // The two checks are opposites. CheckKy_Tu_MaSoThue returns true for a wrong code, and
        // CheckTaxCode returns true for a good one. Nine or eleven digits, a changed last digit,
        // or a + instead of - all count as wrong.
        Assert.Equal(sai, CharacterCheck.CheckKy_Tu_MaSoThue(mst));
        Assert.Equal(!sai, CharacterCheck.CheckTaxCode(mst));
    }

    [Fact]
    public void SpecialCharacterCheck()
    {
        // The tab and the control character are removed, while the ordinary space is kept.
        Assert.Equal("Hà Nội", CharacterCheck.CheckKyTuDacBiet("Hà\t Nội\u0001"));
        string error = "";
        // A newline inside an element's text fails, with a message naming the tag.
        Assert.False(CharacterCheck.CheckKyTuDacBietXML_CTThe("<a><Ten>x\ny</Ten></a>", ref error));
        Assert.Equal("Nội dung thẻ <Ten> có chứa ký tự xuống dòng", error);
        // Curly quotes and Vietnamese letters are accepted.
        Assert.True(CharacterCheck.CheckKyTuDacBietXML_CTThe("<Ten>Đường Hồ Chí Minh “số 1”</Ten>", ref error));
    }

    [Theory]
    [InlineData("001123456789", "")]
    [InlineData("", "Số căn cước công dân bị trống!")]
    [InlineData("00112345678", "Độ dài ký tự của CCCD nhỏ hơn độ dài cho phép của CCCD.")]
    [InlineData("0011234567890", "Độ dài ký tự của CCCD vượt quá độ dài cho phép của CCCD.")]
    [InlineData("00112345678a", "Giá trị của số căn cước công dân không hợp lệ.\r\nCó chứa ký tự khác kiểu số.")]
    [InlineData("003123456789", "Cấu trúc của số căn cước công dân không hợp lệ.")]
    public void CCCDCheck(string so, string thongBao)
    {
        string error = "";
        // Returns true only when no message is set. Exactly 12 digits are required, and a valid
        // length with the 003 prefix still fails the structure check.
        Assert.Equal(thongBao == "", CharacterCheck.CheckValid_CCCDan(so, ref error));
        Assert.Equal(thongBao, error);
    }
}
