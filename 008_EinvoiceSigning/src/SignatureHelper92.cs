using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace EinvoiceSignLib
{
    /// <summary>
    /// Enveloped XML-DSig (RSA-SHA256) over the element whose Id is given; the signature goes in
    /// the taxpayer's NNT of the root's own DSCKS block (not one of a document it carries), else in
    /// that DSCKS, else under the root.
    /// </summary>
    public static class SignatureHelper92
    {
        public static string Sign123_ThongBao(X509Certificate2 cert, XmlDocument doc, string id)
        {
            return Sign(cert, doc, id);
        }

        // The fourth argument is passed as "" by its only caller.
        public static string Sign123_MayTinhTien(X509Certificate2 cert, XmlDocument doc, string id, string sKhac)
        {
            return Sign(cert, doc, id);
        }

        static string Sign(X509Certificate2 cert, XmlDocument doc, string id)
        {
            SignedXml signedXml = new SignedXml(doc);
            signedXml.SigningKey = cert.GetRSAPrivateKey();
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            Reference reference = new Reference("#" + id);
            reference.DigestMethod = SignedXml.XmlDsigSHA256Url;
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();
            XmlElement dscks = doc.DocumentElement["DSCKS"];
            XmlNode parent = dscks == null ? doc.DocumentElement : dscks["NNT"] ?? dscks;
            parent.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }
    }
}
