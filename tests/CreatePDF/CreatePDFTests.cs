/*
 * Tests of the CreatePDF library's clsCreatePDF that turns declaration data into PDF files. Each
 * scenario uses Setup to write a one-record database.xml, a data XML and a template under
 * Root/T5/<name>. It then runs the job either in-process or through Run, which starts a small exe
 * compiled once from RunSrc, and reopens the result with iTextSharp to check page count,
 * orientation, text, form fields, embedded images and the record's new status. The static helpers
 * for barcodes, field rules, signatures and Word pictures are called directly. Run, Setup and
 * DanhSachToKhai_ReadsConfig share files under Root, such as HtmFile/T5_pl.htm and
 * Config/HoSoThue.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CreatePDF;
using DocumentFormat.OpenXml.Packaging;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

// 001: declarations to PDF. Each test writes its own database.xml, data XML and form template
// under the output folder (the shipped HtmFile and Config sit there).
public class CreatePDFTests
{
    /// <summary>
    /// The trailing separator is trimmed so that Root + "/T5/..." has a single separator, and so
    /// that the relative paths the jobs return, which start with a backslash (\Data\p\...), can be
    /// appended to Root directly.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
    /// <summary>
    /// The portrait test expects the block between the TABLE1 markers to repeat once per data row,
    /// with the underscore fields numbered per row: two rows give fields up to soLuong_2 and both
    /// HD01 and HD02 in the text.
    /// </summary>
    const string Form = "$HEADER$$HEADER_DAILY$<p>TOKHAI $mst$ LAN $soLan$</p><table border=\"1\"><!--TABLE1--><tr><td>$stt1_$</td><td>$tenHD_$</td><td>$soLuong_$</td></tr><!--TABLE1_END--></table>$FOOTER$";

    /// <summary>
    /// Header names and values are parallel pipe-separated lists of eight entries, so ngayKy is
    /// "01/ 02/2026" (with a space), nguoiKy and the agent fields are empty and soLan is "0". Each
    /// row argument becomes Row i+1: "HD01|5", "HD02|7" give tenHD_1|soLuong_1 = HD01|5 and
    /// tenHD_2|soLuong_2 = HD02|7. H is the tax code followed by 26 digits, so it is 36 characters
    /// for a 10-digit code, and D is the tax code and the rows joined by ';'.
    /// </summary>
    static string Data(string mst, params string[] rows) =>
        "<Envelope><DataToPDF><Header><FieldName>mst|tenNNT|dchiNNT|tenDLyThue|mstDLyThue|ngayKy|nguoiKy|soLan</FieldName>"
        + "<FieldValue>" + mst + "|Cong ty A|Ha Noi|||01/ 02/2026||0</FieldValue></Header><Fields><ToKhai><Tables><Table><TableID>1</TableID>"
        + string.Concat(rows.Select((r, i) => "<Row><FieldName>tenHD_" + (i + 1) + "|soLuong_" + (i + 1) + "</FieldName><FieldValue>" + r + "</FieldValue></Row>"))
        + "</Table></Tables></ToKhai></Fields></DataToPDF><BarCode><H>" + mst + "01234567890123456789012345</H><D>" + mst + ";" + string.Join(";", rows) + "</D></BarCode></Envelope>";

    // Writes a database.xml entry with its data and template; returns the class set up on it.
    static clsCreatePDF Setup(string name, string sendType, string typeIn, string listItem = "", string attach = "", string pathHTM = null)
    {
        // dir is the real folder, while rel is the backslash form stored in database.xml, relative
        // to Root. The folder is deleted first so that files from an earlier run, such as a
        // previous PDF or log, cannot affect the result.
        string dir = Root + "/T5/" + name, rel = @"\T5\" + name;
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        File.WriteAllText(dir + "/tk.xml", Data("0100109106", "HD01|5", "HD02|7"));
        File.WriteAllText(dir + "/tk.htm", Form);
        // The appendix template goes in the shared HtmFile folder, where the record's listItemHTM
        // names it. Every Setup call rewrites the same file.
        File.WriteAllText(Root + "/HtmFile/T5_pl.htm", "$HEADER$<p>PHULUC $mst$</p><table><!--TABLE1--><tr><td>$tenHD_$</td></tr><!--TABLE1_END--></table>$FOOTER$");
        // The array holds name/value pairs one after another; the loop below turns each pair into
        // a child element of File. listAttachHD and listHoaDonName separate their entries with
        // '#'.
        string[] f = { "id", "1", "filePath", "", "status", "0", "sendType", sendType, "type", "106", "typeIn", typeIn, "year", "2026",
            "xmlName", "tk.xml", "xmlPath", rel + @"\tk.xml", "pathHTM", pathHTM ?? rel + @"\tk.htm", "listItem", listItem, "listTypeIn", "0",
            "listType", "106_PL", "listItemHTM", "T5_pl.htm", "addition", "", "listAttachHD", attach, "listHoaDonName", "Mau 1#Mau 2",
            "fileQuyetDinh", "", "fileGiayUyQuyen", "" };
        var db = new StringBuilder("<Envelope><Database><Years><File>");
        for (int i = 0; i < f.Length; i += 2) db.Append("<" + f[i] + ">" + f[i + 1] + "</" + f[i] + ">");
        File.WriteAllText(dir + "/database.xml", db + "</File></Years></Database></Envelope>");
        // sKey_MADN doubles as the output folder name: the portrait test expects the PDF at
        // \Data\<name>\FilePDF\<year>\<xmlName without extension>.pdf.
        return new clsCreatePDF { StartupPath = Root, sPathDatabase = dir + "/database.xml", sKey_MADN = name, fileLog = dir + "/log.txt" };
    }

    // The jobs that read Config\HoSoThue.xml find it under Application.StartupPath, the folder of the
    // running exe: they run in a small exe built into the output folder, started with mono.
    const string RunSrc = @"class P { static void Main(string[] a) {
        System.Console.OutputEncoding = System.Text.Encoding.UTF8;
        var c = new CreatePDF.clsCreatePDF { StartupPath = System.Windows.Forms.Application.StartupPath, sPathDatabase = a[0], sKey_MADN = a[1], fileLog = a[0] + "".log"" };
        string path = """"; byte[] b = null; string r;
        if (a[2] == ""tk"") { var t = CreatePDF.clsCreatePDF.DanhSachToKhai(a[1]).Find(x => x.maTKhai == a[1]); r = t == null ? ""none"" : t.tenTKhai + ""|"" + t.MapEtax_XMLFieldType[""ngayKy""] + ""|"" + t.PhuLuc[0].maPLuc + ""|"" + t.PhuLuc[0].MapEtax_XMLFieldType[""soLuong""]; }
        else if (a[2] == ""bytes"") { r = c.CreateFilePDF(""1"", ref path, ref b); System.IO.File.WriteAllBytes(a[0] + "".bytes"", b); }
        else r = a[2] == ""create"" ? c.CreateFilePDF(""1"", ref path) : c.FilePDF(""1"", ref path);
        System.Console.Write(r + ""\n"" + path);
    } }";
    /// <summary>
    /// The exe is written into Root next to CreatePDF.dll, so its StartupPath is the output folder
    /// that holds Config. Lazy compiles it only once for all tests, and any non-warning compiler
    /// error fails the test that first needs it, with the errors listed.
    /// </summary>
    static readonly Lazy<string> Runner = new Lazy<string>(() =>
    {
        var cp = new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Windows.Forms.dll", Root + "/CreatePDF.dll" }, Root + "/T5Run.exe") { GenerateExecutable = true };
        var res = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, RunSrc);
        Assert.Empty(res.Errors.Cast<System.CodeDom.Compiler.CompilerError>().Where(e => !e.IsWarning));
        return Root + "/T5Run.exe";
    });

    // Runs a job in the exe: returns { message, path }.
    static string[] Run(clsCreatePDF c, string job)
    {
        // The arguments are the database path, the key and the job. In RunSrc, "tk" prints the
        // DanhSachToKhai entry for the key, "bytes" calls the CreateFilePDF overload that also
        // returns the bytes and saves them to <database>.bytes, "create" calls CreateFilePDF, and
        // anything else calls FilePDF. The key and job are not quoted, so they must not contain
        // spaces.
        var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Runner.Value + "\" \"" + c.sPathDatabase + "\" " + c.sKey_MADN + " " + job)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        // Mono's MONO_IOMAP=all lets the child resolve the backslash, case-insensitive paths
        // stored in database.xml, such as \T5\p\tk.xml.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = System.Diagnostics.Process.Start(psi))
        {
            // Both streams are drained before waiting, so that a child writing a lot cannot block
            // on a full pipe while this process waits for it to exit.
            var output = p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            // The child is given two minutes. A timed-out or failing child fails the assertion,
            // which shows its stdout and stderr.
            bool done = p.WaitForExit(120000);
            if (!done) p.Kill();
            Assert.True(done && p.ExitCode == 0, output.Result + err.Result);
            // RunSrc prints the message, a newline and the path, so entry 0 is the message (empty
            // on success) and entry 1 is the path.
            return (output.Result + "\n").Split('\n');
        }
    }

    /// <summary>
    /// The raw content stream is decoded byte for byte; the tests only search it for ASCII words
    /// drawn on the page.
    /// </summary>
    static string Text(PdfReader r, int page) => Encoding.GetEncoding(1252).GetString(r.GetPageContent(page));

    // images drawn on a page, also inside the forms (imported pages) it draws
    static int Images(PdfReader r, int page) => Images(r.GetPageN(page));

    /// <summary>
    /// The count covers image XObjects on this page and recurses into every other XObject, such as
    /// an imported page form, through its own Resources. An XObject with no resources adds 0.
    /// </summary>
    static int Images(PdfDictionary d)
    {
        var res = (PdfDictionary)PdfReader.GetPdfObject(d.Get(PdfName.Resources));
        var x = res == null ? null : (PdfDictionary)PdfReader.GetPdfObject(res.Get(PdfName.Xobject));
        return x == null ? 0 : x.Keys.Select(k => (PdfDictionary)PdfReader.GetPdfObject(x.Get(k)))
            .Sum(o => PdfName.Image.Equals(o.Get(PdfName.Subtype)) ? 1 : Images(o));
    }

    // A PDF with one page per text.
    static void Pdf(string path, params string[] pages)
    {
        var doc = new Document();
        using (var fs = new FileStream(path, FileMode.Create))
        {
            PdfWriter.GetInstance(doc, fs);
            doc.Open();
            foreach (string text in pages)
            {
                // iText ignores NewPage on a page that is still empty, so the first call adds no
                // blank page and the PDF has exactly one page per text; the G10 test relies on
                // this when it finds ATTACHED on page 4 of 4.
                doc.NewPage();
                doc.Add(new Paragraph(text));
            }
            doc.Close();
        }
    }

    [Fact]
    public void FilePDF_Portrait_FillsTextFieldsBarcodesAndDatabase()
    {
        // With typeIn "0" the result is one portrait page. The field rules are checked in the
        // output: the space in the date is dropped, the empty signer becomes "kydientu", soLan "0"
        // shows as empty and mst is present but hidden. The single image is expected alongside the
        // fields, and the record's filePath and status are updated.
        clsCreatePDF c = Setup("p", "G01", "0");
        string[] o = Run(c, "pdf");
        Assert.Equal("", o[0]);
        string path = o[1];
        Assert.Equal(@"\Data\p\FilePDF\2026\tk.pdf", path);
        var r = new PdfReader(Root + path);
        Assert.Equal(1, r.NumberOfPages);
        Assert.True(r.GetPageSize(1).Height > r.GetPageSize(1).Width);
        string text = Text(r, 1);
        Assert.Contains("TOKHAI 0100109106 LAN", text);
        Assert.Contains("HD02", text);
        Assert.Equal("kydientu", r.AcroFields.GetField("nguoiKy"));
        Assert.Equal("01/02/2026", r.AcroFields.GetField("ngayKy"));
        Assert.Equal("7", r.AcroFields.GetField("soLuong_2"));
        Assert.Equal("", r.AcroFields.GetField("soLan"));
        Assert.Equal(2, r.AcroFields.GetFieldItem("mst").GetMerged(0).GetAsNumber(PdfName.F).IntValue & 2); // annotation flag: hidden
        Assert.Equal(1, Images(r, 1));
        var db = new XmlDocument();
        db.Load(c.sPathDatabase);
        Assert.Equal(path, db.SelectSingleNode("//File/filePath").InnerText);
        Assert.Equal("1", db.SelectSingleNode("//File/status").InnerText);
    }

    [Fact]
    public void CreateFilePDF_LandscapeWithAppendix_ReturnsFile()
    {
        // With typeIn "1" and an appendix data file, page 1 is landscape and the appendix from
        // T5_pl.htm follows as a portrait page. The bytes returned by the second run must be
        // identical to the file at the returned path.
        clsCreatePDF c = Setup("l", "G01", "1", "pl.xml");
        File.WriteAllText(Root + "/T5/l/pl.xml", Data("0100109106", "PL99|1"));
        Assert.Equal("", Run(c, "create")[0]);
        string[] o = Run(c, "bytes");
        Assert.Equal("", o[0]);
        byte[] bytes = File.ReadAllBytes(c.sPathDatabase + ".bytes");
        Assert.Equal(File.ReadAllBytes(Root + o[1]), bytes);
        var r = new PdfReader(bytes);
        Assert.Equal(2, r.NumberOfPages);
        Assert.True(r.GetPageSizeWithRotation(1).Width > r.GetPageSizeWithRotation(1).Height);
        Assert.True(r.GetPageSizeWithRotation(2).Height > r.GetPageSizeWithRotation(2).Width);
        Assert.Contains("PHULUC 0100109106", Text(r, 2));
        Assert.Contains("PL99", Text(r, 2));
        Assert.Equal(new[] { 1, 1 }, new[] { Images(r, 1), Images(r, 2) });
    }

    [Fact]
    public void FilePDF_MissingTemplateOrOpenFile_ReturnsMessage()
    {
        // This case runs in-process because it fails before any configuration is read. The message
        // joins the text and the full path with no space in between.
        clsCreatePDF c = Setup("m", "G01", "0", pathHTM: @"\T5\m\none.htm");
        string path = "";
        Assert.Equal("Không tìm thấy File" + Root + @"\T5\m\none.htm", c.FilePDF("1", ref path));
        c = Setup("o", "G01", "0");
        Directory.CreateDirectory(Root + "/Data/o/FilePDF/2026");
        // FileShare.None keeps the expected output file open exclusively, so FilePDF cannot write
        // to it and must return the "đang mở" message instead.
        using (new FileStream(Root + "/Data/o/FilePDF/2026/tk.pdf", FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.StartsWith("File " + Root + @"\Data\o\FilePDF\2026\tk.pdf đang mở.", c.FilePDF("1", ref path));
        }
    }

    // the picture gets its own page after the appendix
    [Fact]
    public void FilePDF_G10_AddsPictureAndMergesPdf()
    {
        // For G10, the '#'-separated attachments are a picture and a one-page PDF. The expected
        // four pages are the declaration, the appendix, the picture and the attached PDF, and the
        // first three each carry one image.
        clsCreatePDF c = Setup("g", "G10", "0", "pl.xml", @"\T5\g\mau.png#\T5\g\att.pdf");
        File.WriteAllText(Root + "/T5/g/pl.xml", Data("0100109106", "PL99|1"));
        using (var bmp = new System.Drawing.Bitmap(40, 30, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) bmp.Save(Root + "/T5/g/mau.png", System.Drawing.Imaging.ImageFormat.Png);
        Pdf(Root + "/T5/g/att.pdf", "ATTACHED");
        string[] o = Run(c, "pdf");
        Assert.Equal("", o[0]);
        var r = new PdfReader(Root + o[1]);
        Assert.Equal(4, r.NumberOfPages);
        Assert.Equal(new[] { 1, 1, 1 }, new[] { Images(r, 1), Images(r, 2), Images(r, 3) });
        Assert.Contains("ATTACHED", Text(r, 4));
    }

    // barcode chunks, joined, give back the data, one entry per page, header cut to 38 after the first page
    [Theory]
    [InlineData(2500, 50, 800, 2)]
    [InlineData(1000, 100, 800, 3)]
    public void CreateBarcode_SplitsDataOverPages(int len, int headerLen, int max, int pages)
    {
        // The data cycles through a..z so that a lost or reordered chunk changes the joined
        // string. In the first case each chunk may hold at most 800 - 50 = 750 data characters
        // plus one trailing character, so 2500 characters need at least four chunks spread over
        // two pages. In the second case, 1000 characters would fit in two 700-character chunks,
        // yet all three requested pages must still get an entry.
        string data = string.Concat(Enumerable.Range(0, len).Select(i => (char)('a' + i % 26)));
        string header = new string('H', headerLen);
        var list = new List<clsCreatePDF.PDFBarCodeValue>();
        Assert.True(clsCreatePDF.CreateBarcode(data, header, max, pages, ref list));
        Assert.Equal(Enumerable.Range(1, pages), list.Select(p => p.Page));
        var all = list.SelectMany(p => p.Value).ToList();
        Assert.Equal(data, string.Concat(all.Select(b => b.Value.TrimEnd('#'))));
        Assert.All(all, b => Assert.True(b.Value.Length - 1 <= max - headerLen));
        Assert.Equal(header, all[0].Header);
        Assert.All(list.Skip(1).SelectMany(p => p.Value), b => Assert.Equal(38, b.Header.Length));
    }

    [Fact]
    public void AddImage_StampsBarcodesOnEachPage()
    {
        string file = Root + "/T5/barcode.pdf";
        Directory.CreateDirectory(Root + "/T5");
        Pdf(file, "1", "2");
        var list = new List<clsCreatePDF.PDFBarCodeValue>();
        // 500 characters with a 40-character header and a limit of 300 are spread over the two
        // pages of the PDF, and each page must then show one image.
        clsCreatePDF.CreateBarcode(new string('x', 500), new string('H', 40), 300, 2, ref list);
        Assert.True(clsCreatePDF.AddImage(file, list));
        var r = new PdfReader(file);
        Assert.Equal(new[] { 1, 1 }, new[] { Images(r, 1), Images(r, 2) });
        // A page entry whose header is the five-character "short" and whose value is a bare "#"
        // makes AddImage return false.
        Assert.False(clsCreatePDF.AddImage(file, new List<clsCreatePDF.PDFBarCodeValue> { new clsCreatePDF.PDFBarCodeValue { Page = 1, Value = new List<clsCreatePDF.BarCodeImage> { new clsCreatePDF.BarCodeImage { Header = "short", Value = "#" } } } }));
    }

    [Theory]
    [InlineData("giaHan", "x", "x")]
    [InlineData("giaHan", "y", null)]
    [InlineData("maLyDoGiaHan", "0 1", "01")]
    [InlineData("nguoiKy", "", "kydientu")]
    [InlineData("soLan", "0", "")]
    [InlineData("ghiChu", "a~b", "ab")]
    public void AddFieldToContentHTML_FieldRules(string name, string value, string shown)
    {
        // The writer is only needed as an argument; what it writes goes to a discarded
        // MemoryStream. The brackets around the token show that the replacement happens in place
        // and that no other text changes.
        var doc = new Document();
        PdfWriter w = PdfWriter.GetInstance(doc, new MemoryStream());
        doc.Open();
        string html = "[$" + name + "$]";
        // A null expected value marks the giaHan case that must throw; only that case sets
        // fileLog. The other rows show "x" kept, spaces removed from maLyDoGiaHan, an empty signer
        // replaced, "0" blanked for soLan and '~' dropped from ghiChu.
        if (shown == null)
            Assert.Equal("Lỗi trường gia hạn", Assert.Throws<Exception>(() => new clsCreatePDF { fileLog = Root + "/T5log.txt" }.AddFieldToContentHTML(w, name, value, html)).Message);
        else
            Assert.Equal("[" + shown + "]", new clsCreatePDF().AddFieldToContentHTML(w, name, value, html));
    }

    static byte[] Sign(byte[] pdf, string subject)
    {
        var key = TestCerts.NewKey();
        var cert = TestCerts.Issue(subject, key, null, null);
        var ms = new MemoryStream();
        // The last argument, true, opens the stamper in append mode, so signing an already signed
        // PDF keeps the earlier signature and adds a new one after it.
        PdfStamper st = PdfStamper.CreateSignature(new PdfReader(pdf), ms, '\0', null, true);
        st.SignatureAppearance.SetCrypto(key.Private, new[] { cert }, null, PdfSignatureAppearance.WincerSigned);
        st.Close();
        return ms.ToArray();
    }

    [Fact]
    public void GetMSTFromLastSignPdf_ReadsLastSigner()
    {
        string file = Root + "/T5/sign.pdf";
        Directory.CreateDirectory(Root + "/T5");
        Pdf(file, "signed");
        byte[] pdf = File.ReadAllBytes(file);
        // An unsigned PDF gives an empty string rather than an error.
        Assert.Equal("", clsCreatePDF.GetMSTFromLastSignPdf(pdf));
        pdf = Sign(pdf, "CN=Cong ty A,UID=MST:0100109106,C=VN");
        Assert.Equal("0100109106", clsCreatePDF.GetMSTFromLastSignPdf(pdf));
        // In the second signature UID comes before CN and the tax code has a branch suffix. The
        // result must come from this last signature, not from the first one.
        pdf = Sign(pdf, "UID=MST:0312345678-001,CN=Cong ty B,C=VN");
        Assert.Equal("0312345678-001", clsCreatePDF.GetMSTFromLastSignPdf(pdf));
    }

    [Fact]
    public void InsertAPicture_PlacesPictureInBody()
    {
        string docx = Root + "/T5/pic.docx", png = Root + "/T5/pic.png";
        Directory.CreateDirectory(Root + "/T5");
        // The bitmap is 20 px wide at the default 96 dpi; the expected drawing width below depends
        // on it.
        using (var bmp = new System.Drawing.Bitmap(20, 10)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        using (var w = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            w.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body());
        }
        clsCreatePDF.InsertAPicture(docx, png);
        using (var w = WordprocessingDocument.Open(docx, false))
        {
            var blip = w.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single();
            Assert.Equal(w.MainDocumentPart.GetIdOfPart(w.MainDocumentPart.ImageParts.Single()), blip.Embed.Value);
            // The width is 20 px × 9525 EMU per pixel at 96 dpi = 190500 EMU, and the blip must
            // refer to the only image part that was added.
            Assert.Equal(20 * 9525L, w.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().Single().Cx.Value);
        }
    }

    [Fact]
    public void DanhSachToKhai_ReadsConfig()
    {
        // The tk job reads Config\HoSoThue.xml from the exe's folder; sPathDatabase only names its
        // log file there. The printed fields are the name, ngayKy's type D, the first appendix
        // code 106_PL and soLuong's type N in that appendix. An unknown code such as 999 prints
        // "none".
        Assert.Equal("Thông báo phát hành hóa đơn|D|106_PL|N", Run(new clsCreatePDF { sPathDatabase = Root + "/T5/tk", sKey_MADN = "106" }, "tk")[0]);
        Assert.Equal("none", Run(new clsCreatePDF { sPathDatabase = Root + "/T5/tk", sKey_MADN = "999" }, "tk")[0]);
        // field names listed without their types
        string cfg = Root + "/Config/HoSoThue.xml", shipped = File.ReadAllText(cfg);
        try
        {
            // Removing the type lists from the shipped configuration leaves the field names
            // without types, so both type entries must come back empty while the name and appendix
            // code stay the same.
            File.WriteAllText(cfg, shipped.Replace("S,S,D", "").Replace("S,N", ""));
            Assert.Equal("Thông báo phát hành hóa đơn||106_PL|", Run(new clsCreatePDF { sPathDatabase = Root + "/T5/tk", sKey_MADN = "106" }, "tk")[0]);
        }
        finally
        {
            // The shipped configuration is written back even when the assertion fails, because
            // other tests read the same file.
            File.WriteAllText(cfg, shipped);
        }
    }
}
