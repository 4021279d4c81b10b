/*
 * Tests TVANUtility's message envelopes, signed receipts, signature and certificate checks, and
 * small file and text helpers, using certificates made fresh for each run. The static constructor
 * sets TVANUtility's static folder, .pfx path and password, and writes the root and the signer's
 * certificate into that folder. Every test relies on this, and the runtime runs the constructor
 * before the class's first test uses its statics. The envelope tests load each result and read
 * single nodes by path. AssertSignedReceipt decodes the base64 PDF inside a notice and checks its
 * signature.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using CommonLog;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Xunit;
using BcCert = Org.BouncyCastle.X509.X509Certificate;

public class TVANUtilityTests
{
    static readonly string Template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Template", "Envelope.xml");
    /// <summary>
    /// Two fresh RSA pairs. RootKey signs both Root and Cert; Key is the signer's own key, stored
    /// in the .pfx and used to sign messages in Verify_Sign.
    /// </summary>
    static readonly AsymmetricCipherKeyPair RootKey = TestCerts.NewKey(), Key = TestCerts.NewKey();
    static readonly BcCert Root = TestCerts.Issue("C=VN, O=VNPT, CN=Root CA", RootKey, null, null);
    /// <summary>
    /// The subject carries UID=MST:0101234567, from which GetCerFile is expected to return
    /// 0101234567.
    /// </summary>
    static readonly BcCert Cert = TestCerts.Issue("C=VN, CN=Cong ty A, UID=MST:0101234567", Key, Root, RootKey);
    static readonly string Dir = TestCerts.TempDir();

    static TVANUtilityTests()
    {
        TVANUtility.CertsFolder = Dir;
        // These fields are static and set only here, so every test in the class shares them.
        TVANUtility.pfxPath = Dir + "tvan.pfx";
        TVANUtility.pfxPass = "secret";
        TestCerts.SavePfx(TVANUtility.pfxPath, TVANUtility.pfxPass, Cert, Key);
        // The root and the signer's certificate are written in DER form under the file names the
        // checks below look for; Verify_Sign finds the signer by the name DN01 passed to it.
        File.WriteAllBytes(Dir + "vnptca.cer", Root.GetEncoded());
        File.WriteAllBytes(Dir + "DN01.cer", Cert.GetEncoded());
    }

    static XmlDocument Load(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc;
    }

    static string Text(XmlDocument doc, string path) => doc.SelectSingleNode(path).InnerText;

    // The attached receipt is a PDF signed, over the whole file, with the certificate in the .pfx.
    static void AssertSignedReceipt(XmlDocument doc)
    {
        string content = Text(doc, "Envelope/Body/Content/Declaration/AttachDocuments/AttachDocumentItem/AttachedFiles/AttachedFile/content");
        var reader = new PdfReader(Convert.FromBase64String(content));
        string name = reader.AcroFields.GetSignatureNames().Single();
        // SignatureCoversWholeDocument fails if bytes were added after signing, so the receipt
        // signature must be the last change to the PDF.
        Assert.True(reader.AcroFields.SignatureCoversWholeDocument(name));
        PdfPkcs7 pkcs7 = reader.AcroFields.VerifySignature(name);
        Assert.True(pkcs7.Verify());
        // BouncyCastle certificates compare by their encoding, which ties the signature to the
        // certificate in the .pfx.
        Assert.Equal(Cert, pkcs7.SigningCertificate);
    }

    [Fact]
    public void Envelope_KDT_wraps_the_message()
    {
        XmlDocument doc = Load(TVANUtility.Envelope_KDT("REF01", "<Data>1</Data>", "100", "0006"));
        Assert.Equal("100", Text(doc, "Envelope/Header/Subject/type"));
        Assert.Equal("0006", Text(doc, "Envelope/Header/Subject/function"));
        Assert.Equal("REF01", Text(doc, "Envelope/Header/Subject/reference"));
        // messageId is a new GUID on every call, so only its format is checked.
        Assert.True(Guid.TryParse(Text(doc, "Envelope/Header/Reference/messageId"), out _));
        Assert.Equal("<Data>1</Data>", doc.SelectSingleNode("Envelope/Body/Content").InnerXml);
    }

    [Fact]
    public void Envelope_TraVe_TVAN_TO_DN_notice_carries_signed_receipt()
    {
        // This overload, with string type and function and true as its last argument, builds a
        // Declaration and attaches the signed receipt.
        XmlDocument doc = Load(TVANUtility.Envelope_TraVe_TVAN_TO_DN(Template, "abc12", "0101234567", "Đã nhận", ";100", "0001", true));
        Assert.Equal("TVAN", Text(doc, "Envelope/Header/From/identity"));
        Assert.Equal("0101234567", Text(doc, "Envelope/Header/To/identity"));
        Assert.Equal(";100", Text(doc, "Envelope/Header/Subject/type"));
        Assert.Equal("abc12", Text(doc, "Envelope/Body/Content/Declaration/reference"));
        Assert.Equal("0001", Text(doc, "Envelope/Body/Content/Declaration/function"));
        Assert.Equal("Đã nhận", Text(doc, "Envelope/Body/Content/Declaration/AdditionalInformation/content"));
        Assert.NotEmpty(Text(doc, "Envelope/Header/SendApplication/createMessageIssue"));
        AssertSignedReceipt(doc);
    }

    [Fact]
    public void Envelope_TraVe_TVAN_TO_DN_other_types_carry_the_message_as_is()
    {
        // The overload taking integer type and function puts the message into Content unchanged
        // instead of building a Declaration.
        XmlDocument doc = Load(TVANUtility.Envelope_TraVe_TVAN_TO_DN(Template, "abc12", "0101234567", "<KQ>1</KQ>", 200, 6));
        Assert.Equal("<KQ>1</KQ>", doc.SelectSingleNode("Envelope/Body/Content").InnerXml);
        Assert.Equal("200", Text(doc, "Envelope/Header/Subject/type"));
        Assert.Equal("abc12", Text(doc, "Envelope/Header/Subject/reference"));
    }

    [Fact]
    public void Envelope_Ket_Qua_Cuc_Thue_TO_DN_marks_received_and_attaches_receipt()
    {
        XmlDocument doc = Load(TVANUtility.Envelope_Ket_Qua_Cuc_Thue_TO_DN(Template, "Nộp hồ sơ khai thuế", "abc12", "0101234567", "Kết quả", ";100", "0006", "0006", "Công ty A", true));
        // resultCode 02 and its text are set by the method itself; none of the arguments carries
        // them.
        Assert.Equal("02", Text(doc, "Envelope/Body/Content/Declaration/AdditionalInformation/resultCode"));
        Assert.Equal("Đã tiếp nhận", Text(doc, "Envelope/Body/Content/Declaration/AdditionalInformation/resultText"));
        Assert.Equal("Kết quả", Text(doc, "Envelope/Body/Content/Declaration/AdditionalInformation/content"));
        AssertSignedReceipt(doc);
    }

    [Fact]
    public void Envelope_TVAN_TO_THUE_addresses_the_tax_office()
    {
        XmlDocument doc = Load(TVANUtility.Envelope_TVAN_TO_THUE(Template, "abc12", "<HSo/>", "TVAN", "TCT", "200", "0006"));
        Assert.Equal("TVAN", Text(doc, "Envelope/Header/From/identity"));
        Assert.Equal("TCT", Text(doc, "Envelope/Header/To/identity"));
        // InnerXml re-serializes the node, so <HSo/> comes back as <HSo />.
        Assert.Equal("<HSo />", doc.SelectSingleNode("Envelope/Body/Content").InnerXml);
        // The timestamp has a four-digit year, a space between date and time, and no fraction.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Text(doc, "Envelope/Header/SendApplication/createMessageIssue"));
    }

    [Fact]
    public void SystemError_reports_message_escaped()
    {
        // The exception is actually thrown and caught so that it has a stack trace to compare.
        Exception ex = Record.Exception(new Action(() => throw new Exception("SoTien <0 & b>")));
        string sep = Environment.NewLine + "========================" + Environment.NewLine;
        XmlDocument doc = Load(TVANUtility.SystemError("00001", "Lỗi", ex));
        // InnerText unescapes, so the < and & in the message must have been escaped for the
        // document to load at all.
        Assert.Equal("yes:system", doc.DocumentElement.GetAttribute("Err"));
        // The parts are the caller's text, the exception message and the trimmed stack trace,
        // joined by a line of equals signs set between newlines.
        Assert.Equal("Lỗi" + sep + "SoTien <0 & b>" + sep + ex.StackTrace.Trim(), doc.DocumentElement.InnerText);
    }

    [Fact]
    public void Verify_Sign_accepts_only_the_signed_message()
    {
        var signer = SignerUtilities.GetSigner("SHA1WITHRSA");
        signer.Init(true, Key.Private);
        // The test depends on Verify_Sign turning the text into bytes with Encoding.Default as
        // this does. The signature is passed as uppercase hex without dashes.
        byte[] msg = Encoding.Default.GetBytes("<HSo>1</HSo>");
        signer.BlockUpdate(msg, 0, msg.Length);
        string sign = BitConverter.ToString(signer.GenerateSignature()).Replace("-", "");
        Assert.True(TVANUtility.Verify_Sign(sign, "<HSo>1</HSo>", "DN01"));
        Assert.False(TVANUtility.Verify_Sign(sign, "<HSo>2</HSo>", "DN01"));
        // DN02 has no certificate file in the folder, and that must give false rather than throw.
        Assert.False(TVANUtility.Verify_Sign(sign, "<HSo>1</HSo>", "DN02"));
    }

    [Fact]
    public void TrustCertVerify_checks_chain_and_dates()
    {
        var otherKey = TestCerts.NewKey();
        // otherRoot has the same subject name as Root but a different key, so only the signature
        // check, not a name match, can reject the certificate it issues.
        var otherRoot = TestCerts.Issue("C=VN, O=VNPT, CN=Root CA", otherKey, null, null);
        string B64(BcCert c) => Convert.ToBase64String(c.GetEncoded());
        // Valid from 30 days ago until 1 day ago: issued by the real root but already expired.
        string expired = B64(TestCerts.Issue("CN=B", Key, Root, RootKey, -30, -1));
        Assert.True(TVANUtility.TrustCertVerify2_Sign(B64(Cert)));
        Assert.False(TVANUtility.TrustCertVerify2_Sign(B64(TestCerts.Issue("CN=C", Key, otherRoot, otherKey))));
        Assert.False(TVANUtility.TrustCertVerify2_Sign(expired));
        // TrustCertVerify_Sign is checked only with a good certificate and an expired one.
        Assert.True(TVANUtility.TrustCertVerify_Sign(B64(Cert)));
        Assert.False(TVANUtility.TrustCertVerify_Sign(expired));
    }

    [Fact]
    public void GetCerFile_gives_the_tax_code()
    {
        Assert.Equal("0101234567", TVANUtility.GetCerFile(Convert.ToBase64String(Cert.GetEncoded())));
    }

    [Fact]
    public void ConvertAndSavebase64_writes_the_file()
    {
        byte[] data = { 0, 1, 2, 250, 255 };
        // The folder is passed without its trailing separator, so the method must add one when it
        // joins the file name.
        Assert.True(TVANUtility.ConvertAndSavebase64(Convert.ToBase64String(data), Dir.TrimEnd('/'), "a.bin"));
        Assert.Equal(data, File.ReadAllBytes(Dir + "a.bin"));
        // Empty and null input both give false.
        Assert.False(TVANUtility.ConvertAndSavebase64("", Dir, "b.bin"));
        Assert.False(TVANUtility.ConvertAndSavebase64(null, Dir, "b.bin"));
    }

    [Fact]
    public void SinhNgauNhien_draws_from_the_given_characters()
    {
        string s = TVANUtility.SinhNgauNhien("abc123", 40);
        Assert.Equal(40, s.Length);
        // Characters come back upper-cased, so each one is checked against the upper-cased
        // alphabet. Requiring at least two distinct characters among the 40 rules out a single
        // repeated one.
        Assert.All(s, c => Assert.Contains(c, "ABC123"));
        Assert.True(s.Distinct().Count() > 1);
    }
}
