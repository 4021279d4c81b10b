/*
 * Works with iTextSharp PDFs in two directions: pdfAddFieldWithValue writes a text form field
 * carrying a value into the page being written, and GetSignaturesFromPdf reads every signature
 * field back. For each signature it turns the certificate chain into Certificate objects, and each
 * of these keeps only the MST value parsed from its subject DN. Signature and Certificate are
 * plain holders for that result.
 */
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace EVTAROUtilC
{
    public class PDFUtil
    {
        /// <summary>Adds a text form field holding the value to the current page (hidden when asked).</summary>
        public void pdfAddFieldWithValue(PdfWriter writer, string name, string value, bool isHide)
        {
            // A zero rectangle at the origin gives the field no area on the page, so only its
            // stored value matters.
            TextField field = new TextField(writer, new Rectangle(0, 0, 0, 0), name);
            field.Text = value;
            if (isHide)
            {
                field.Visibility = BaseField.HIDDEN;
            }
            writer.AddAnnotation(field.GetTextField());
        }

        /// <summary>The PDF's signatures in signing order.</summary>
        public static Signature[] GetSignaturesFromPdf(byte[] pdfContent)
        {
            PdfReader reader = new PdfReader(pdfContent);
            AcroFields fields = reader.AcroFields;
            List<Signature> result = new List<Signature>();
            foreach (string name in fields.GetSignatureNames())
            {
                PdfPkcs7 pk = fields.VerifySignature(name);
                var chain = pk.SignCertificateChain;
                Certificate[] certs = new Certificate[chain.Length];
                // the signer's own certificate comes last
                for (int i = 0; i < chain.Length; i++)
                {
                    // Example: with a chain of 3, chain[0] goes to certs[2] and chain[2] to
                    // certs[0], so the array is the chain reversed.
                    certs[chain.Length - 1 - i] = new Certificate(chain[i].SubjectDN.ToString());
                }
                result.Add(new Signature { Certificate = certs });
            }
            reader.Close();
            return result.ToArray();
        }
    }

    public class Signature
    {
        public Certificate[] Certificate;
    }

    public class Certificate
    {
        public Certificate(string subject)
        {
            // Example: a subject containing "MST:0101, CN=X" keeps the text after "MST:", cuts it
            // at the first comma or plus and trims it, giving "0101"; without "MST:" the value is
            // an empty string.
            int i = subject.IndexOf("MST:");
            if (i >= 0)
            {
                string mst = subject.Substring(i + 4);
                int end = mst.IndexOfAny(new char[] { ',', '+' });
                DN_MST = (end >= 0 ? mst.Substring(0, end) : mst).Trim();
            }
            else
            {
                DN_MST = "";
            }
        }

        /// <summary>The tax code in the subject, without its "MST:" prefix.</summary>
        public string DN_MST;
    }
}
