/*
 * iText calls this page-event handler as each page ends, and it draws the page number in 8-point
 * Helvetica, centred horizontally and 15 points above the page's bottom edge.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace CreatePDF
{
    /// <summary>Writes the page number at the foot of each page.</summary>
    public class PageEventHelper : PdfPageEventHelper
    {
        private BaseFont font;

        public override void OnEndPage(PdfWriter writer, Document document)
        {
            // The font is created on the first page and reused for every later page.
            if (font == null)
            {
                font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
            }
            PdfContentByte cb = writer.DirectContent;
            cb.BeginText();
            cb.SetFontAndSize(font, 8);
            cb.ShowTextAligned(Element.ALIGN_CENTER, writer.PageNumber.ToString(), (document.PageSize.Left + document.PageSize.Right) / 2, document.PageSize.Bottom + 15, 0);
            cb.EndText();
        }
    }
}
