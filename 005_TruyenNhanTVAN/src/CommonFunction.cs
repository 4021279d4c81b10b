/*
 * Reads a document's invoice type and version from its TTChung block into a clsPhienBan, and turns
 * UTF-8 text into GZip bytes and back. The methods share no state, and text packed by
 * ConvertCompress is restored by ConvertDecompress.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace TruyenNhanTVAN
{
    public static class CommonFunction
    {
        /// <summary>
        /// Invoice type and version of a document: KHMSHDon and PBan of an HDon, or MSo and PBan of
        /// a TKhai, TBao or BTHDLieu. Text that cannot be read gives empty values, never null.
        /// </summary>
        public static clsPhienBan Get_PhienBanXML(int loaiThongDiep, string xml)
        {
            clsPhienBan objPB = new clsPhienBan { MaLoaiHoaDon = "", PhienBan = "" };
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(xml);
                XmlNode xTTChung;
                // MSo is the key read for TKhai, TBao and BTHDLieu. Only HDon switches it to
                // KHMSHDon.
                string sLoai = "MSo";
                switch (xDoc.DocumentElement.LocalName)
                {
                    case "HDon": xTTChung = xDoc.SelectSingleNode("/*/*[local-name()='DLHDon']/*[local-name()='TTChung']"); sLoai = "KHMSHDon"; break;
                    case "TKhai": xTTChung = xDoc.SelectSingleNode("/*/*[local-name()='DLTKhai']/*[local-name()='TTChung']"); break;
                    // For TBao, PBan and MSo sit directly under DLTBao, with no TTChung level.
                    case "TBao": xTTChung = xDoc.SelectSingleNode("/*/*[local-name()='DLTBao']"); break;
                    case "BTHDLieu": xTTChung = xDoc.SelectSingleNode("/*/*[local-name()='DLBTHop']/*[local-name()='TTChung']"); break;
                    default: return objPB;
                }
                if (xTTChung == null) return objPB;
                XmlNode xPBan = xTTChung.SelectSingleNode("*[local-name()='PBan']");
                XmlNode xLoai = xTTChung.SelectSingleNode("*[local-name()='" + sLoai + "']");
                objPB.PhienBan = xPBan == null ? "" : xPBan.InnerText;
                objPB.MaLoaiHoaDon = xLoai == null ? "" : xLoai.InnerText;
            }
            catch (Exception) { }
            return objPB;
        }

        /// <summary>
        /// GZip of the UTF-8 text, as stored in the invoice file columns.
        /// </summary>
        public static byte[] ConvertCompress(string text)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    gz.Write(data, 0, data.Length);
                }
                // ToArray runs after the inner using has disposed the GZipStream, which writes the
                // final GZip block. Read earlier, the bytes would be incomplete. A closed
                // MemoryStream still allows ToArray.
                return ms.ToArray();
            }
        }

        public static string ConvertDecompress(byte[] data)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz, Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
