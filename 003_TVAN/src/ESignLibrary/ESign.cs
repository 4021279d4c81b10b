using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace ESignLibrary
{
    // Fields of the T-VAN receipt; each fills the "{name}" marks of the HTML template htmlFile.
    public class TVAN_To_DN_Pdf
    {
        public string htmlFile;
        public string maGD;
        public string maLoaiGD;
        public string ngayTN;
        public string noiDungGD;
        public string tIN;
        public string fullName;
    }

    // The tax office's result receipt: the T-VAN fields plus the result and error.
    public class Thue_To_DN_Pdf : TVAN_To_DN_Pdf
    {
        public string maketquaGD;
        public string ketquaGD;
        public string maloiGD;
        public string motaloiGD;
    }

    public class ESign
    {
        static ESign()
        {
            // A serif with Vietnamese glyphs: Times New Roman from Windows' font folder, else
            // DejaVu Serif (Debian's fonts-dejavu-core).
            FontFactory.RegisterDirectories();
            FontFactory.RegisterDirectory("/usr/share/fonts/truetype/dejavu");
        }

        // Fills the receipt template, renders it to PDF and signs the PDF with the certificate in the .pfx.
        public static byte[] CreateTVAN_TO_DN_PDF(TVAN_To_DN_Pdf receipt, string pfxPath, string pfxPass)
        {
            string html = File.ReadAllText(receipt.htmlFile);
            foreach (FieldInfo f in receipt.GetType().GetFields())
                html = html.Replace("{" + f.Name + "}", HttpUtility.HtmlEncode((string)f.GetValue(receipt) ?? ""));
            return Sign(Render(html), pfxPath, pfxPass);
        }

        static byte[] Render(string html)
        {
            var styles = new StyleSheet();
            styles.LoadTagStyle("body", "face", "Times New Roman, DejaVu Serif");
            styles.LoadTagStyle("body", "encoding", BaseFont.IDENTITY_H);
            var output = new MemoryStream();
            var document = new Document(PageSize.A4, 50, 50, 50, 50);
            PdfWriter.GetInstance(document, output);
            document.Open();
            foreach (IElement element in HtmlWorker.ParseToList(new StringReader(html), styles))
                document.Add(element);
            document.Close();
            return output.ToArray();
        }

        static byte[] Sign(byte[] pdf, string pfxPath, string pfxPass)
        {
            var store = new Pkcs12StoreBuilder().Build();
            using (var pfx = File.OpenRead(pfxPath))
                store.Load(pfx, pfxPass.ToCharArray());
            string alias = store.Aliases.Cast<string>().First(store.IsKeyEntry);
            X509Certificate[] chain = store.GetCertificateChain(alias).Select(c => c.Certificate).ToArray();

            var output = new MemoryStream();
            PdfStamper stamper = PdfStamper.CreateSignature(new PdfReader(pdf), output, '\0');
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            appearance.SetCrypto(store.GetKey(alias).Key, chain, null, PdfSignatureAppearance.WincerSigned);
            appearance.Reason = "T-VAN";
            stamper.Close();
            return output.ToArray();
        }
    }
}
