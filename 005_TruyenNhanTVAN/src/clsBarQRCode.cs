/*
 * Renders a text with ZXing, either as a Code 128 barcode (300×80) or as a QR code (200×200). The
 * bitmap is saved as PNG in memory and returned as base64. Both public methods go through TaoAnh,
 * which reports failure by setting error and returning an empty string.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace TruyenNhanTVAN
{
    /// <summary>
    /// Barcode (Code 128) and QR images of a text, as base64 PNG for the QRBARCODE_IMAGE block.
    /// </summary>
    public static class clsBarQRCode
    {
        public static string GenBarcode(string text, ref string error)
        {
            return TaoAnh(BarcodeFormat.CODE_128, new EncodingOptions { Width = 300, Height = 80, Margin = 2 }, text, ref error);
        }

        public static string GenQRCode(string text, ref string error)
        {
            // The UTF-8 character set lets text outside ASCII be encoded in the QR code.
            return TaoAnh(BarcodeFormat.QR_CODE, new QrCodeEncodingOptions { Width = 200, Height = 200, Margin = 1, CharacterSet = "UTF-8" }, text, ref error);
        }

        static string TaoAnh(BarcodeFormat format, EncodingOptions options, string text, ref string error)
        {
            try
            {
                BarcodeWriter writer = new BarcodeWriter { Format = format, Options = options };
                // The bitmap and the stream are disposed as soon as the base64 text has been
                // built.
                using (System.Drawing.Bitmap bmp = writer.Write(text))
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception ex) { error = ex.Message; }
            return "";
        }
    }
}
