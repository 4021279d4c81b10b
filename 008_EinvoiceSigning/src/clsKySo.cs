/*
 * A console signing step. It checks that the XML file exists, opens the certificate file with its
 * password and loads the XML with its whitespace kept. It then signs the document through
 * SignatureHelper92.Sign123_ThongBao with the id in Common.IdKy and writes the returned text to
 * the result file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using EinvoiceSignLib;

namespace EINVOICENET.SERVICE.SIGNING
{
    /// <summary>
    /// Signs the XML file named in the settings (Common.LoadApp) and writes the signed file.
    /// </summary>
    public class clsKySo
    {
        public void KySo()
        {
            if (!File.Exists(Common.FileXML))
            {
                Console.WriteLine("Không tìm thấy file XML: " + Common.FileXML);
                return;
            }
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(Common.FileCert, Common.MatKhauCert);
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("Không mở được chứng thư số (sai mật khẩu?): " + ex.Message);
                return;
            }
            XmlDocument xDoc = new XmlDocument();
            // Keeping whitespace means the signature covers the file's text exactly as written;
            // normalizing it would change the signed content.
            xDoc.PreserveWhitespace = true;
            xDoc.Load(Common.FileXML);
            File.WriteAllText(Common.FileKetQua, SignatureHelper92.Sign123_ThongBao(cert, xDoc, Common.IdKy));
            Console.WriteLine("Đã ký: " + Common.FileKetQua);
        }
    }
}
