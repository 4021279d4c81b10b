/*
 * Runs the built TestConsole program under mono and checks the XML it signs, and also calls
 * SignatureHelper92 directly; every signature is verified against the certificate loaded from the
 * sample .pfx. Paths are resolved once, statically. Root is the parent of the repository's
 * 002_TestConsole folder, and Exe points into that project's bin folder for the same build
 * configuration as the test run. Run starts the program from Root and returns its trimmed standard
 * output, so each test compares one printed line. Verifies and Cert are internal, so other test
 * classes can call them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using EinvoiceSignLib;
using Xunit;

public class SigningTests
{
    /// <summary>
    /// RepoFolder walks up from the test binaries until it finds 002_TestConsole; its parent is
    /// taken as the repository root, which is also the working directory Run gives the program.
    /// </summary>
    static readonly string Root = Path.GetDirectoryName(AspNetSite.RepoFolder("002_TestConsole"));
    /// <summary>
    /// The configuration name is the folder above the test's base directory: for a base directory
    /// such as .../bin/Debug/net48/ this gives Debug. The console build is then looked up under
    /// that same configuration, in its net48 folder.
    /// </summary>
    static readonly string Exe = Path.Combine(Root, "002_TestConsole", "bin",
        new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "TestConsole.exe");
    static readonly string Pfx = Path.Combine(Root, "stubs", "SigningSample", "test-signer.pfx");
    /// <summary>
    /// Loaded once for the class and used both to sign in Sign123_MayTinhTien and to verify every
    /// signature.
    /// </summary>
    internal static readonly X509Certificate2 Cert = new X509Certificate2(Pfx, "123456");

    // Runs the program as the README does: mono <exe> from the repo root.
    static string Run(string exe)
    {
        // The path is quoted so that a repository path containing spaces reaches mono as a single
        // argument.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            WorkingDirectory = Root, UseShellExecute = false,
            RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
        };
        // MONO_IOMAP=all lets mono resolve paths whatever their case or separator style.
        // LANG=C.UTF-8, together with StandardOutputEncoding, keeps the program's non-ASCII output
        // intact for comparison.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["LANG"] = "C.UTF-8";
        using (var p = Process.Start(psi))
        {
            // Reading starts before the wait, so a program that fills the output pipe cannot block
            // while the test waits for it to exit.
            var output = p.StandardOutput.ReadToEndAsync();
            // The process is killed before the assertion throws, so a hung program does not
            // outlive the failed test.
            bool exited = p.WaitForExit(60000);
            if (!exited) p.Kill();
            Assert.True(exited);
            return output.Result.Trim();
        }
    }

    // The document's signature checks out against the sample signer's certificate.
    internal static bool Verifies(XmlDocument doc)
    {
        var signed = new SignedXml(doc);
        // Only the first ds:Signature element in document order is loaded and checked.
        signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
        // The argument true makes CheckSignature verify only the signature value and not the
        // certificate's chain, so the sample signer's certificate is accepted.
        return signed.CheckSignature(Cert, true);
    }

    [Fact]
    public void Start_SignsSampleIntoNNTOfDSCKS_AndSignatureVerifies()
    {
        // The console build runs with its own config and must print exactly one line naming the
        // result file next to the executable.
        string output = Run(Exe);
        string file = Path.Combine(Path.GetDirectoryName(Exe), "BangTongHop_DaKy.xml");
        Assert.Equal("Đã ký: " + file, output);
        // PreserveWhitespace keeps the whitespace that was signed; dropping it would change the
        // canonical form and fail the digest check.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(file);
        // Assert.Same requires the signature to sit directly inside /BTHDLieu/DSCKS/NNT, not just
        // somewhere in the document.
        Assert.Same(doc.SelectSingleNode("/BTHDLieu/DSCKS/NNT"), doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0].ParentNode);
        Assert.True(Verifies(doc));
    }

    [Theory]
    [InlineData("missing.xml", "123456", "Không tìm thấy file XML: ")]
    [InlineData("BangTongHop.xml", "wrong", "Không mở được chứng thư số (sai mật khẩu?): ")]
    public void Start_BadInput_PrintsErrorAndWritesNothing(string xml, string password, string expected)
    {
        // Each case works on copies of the program and its signing library in a fresh folder, so
        // the .exe.config written below applies only to that copy and the shared build is left
        // untouched.
        string dir = TestCerts.TempDir();
        try
        {
            foreach (string f in new[] { "TestConsole.exe", "EINVOICENET.SERVICE.SIGNING.dll" })
                File.Copy(Path.Combine(Path.GetDirectoryName(Exe), f), Path.Combine(dir, f));
            string sample = Path.Combine(Root, "stubs", "SigningSample", xml);
            // The first case points FileXML at a file that does not exist; the second gives the
            // real sample with a wrong certificate password.
            File.WriteAllText(Path.Combine(dir, "TestConsole.exe.config"),
                "<configuration><appSettings><add key='FileXML' value='" + sample + "'/><add key='IdKy' value='data'/>" +
                "<add key='FileCert' value='" + Pfx + "'/><add key='MatKhauCert' value='" + password + "'/>" +
                "<add key='FileKetQua' value='out.xml'/></appSettings></configuration>");
            string output = Run(Path.Combine(dir, "TestConsole.exe"));
            Assert.StartsWith(expected, output);
            // Only the missing-file message can be matched in full, because it ends with the path
            // given; the password case checks just the prefix.
            if (xml == "missing.xml") Assert.Equal(expected + sample, output);
            // Neither failure may leave a result file behind.
            Assert.False(File.Exists(Path.Combine(dir, "out.xml")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Sign123_MayTinhTien_VerifiesUnderRoot_AndTamperedDocDoesNot()
    {
        var doc = new XmlDocument();
        // A minimal message whose DLieu carries the Id 'dataMTT', the same id that is passed to
        // the signer.
        doc.LoadXml("<TDiep><TTChung><MLTDiep>206</MLTDiep></TTChung><DLieu Id='dataMTT'><HDon><SHDon>7</SHDon><DSCKS /></HDon></DLieu></TDiep>");
        var signed = new XmlDocument { PreserveWhitespace = true };
        signed.LoadXml(SignatureHelper92.Sign123_MayTinhTien(Cert, doc, "dataMTT", ""));
        // Unlike the console sample, this signature is expected as a direct child of the root
        // TDiep, not inside the DSCKS under HDon.
        Assert.Equal("TDiep", signed.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0].ParentNode.Name);
        Assert.True(Verifies(signed));
        // SHDon lies inside the referenced DLieu element, so changing it must change the digest
        // and fail verification.
        signed.SelectSingleNode("//SHDon").InnerText = "8";
        Assert.False(Verifies(signed));
    }
}
