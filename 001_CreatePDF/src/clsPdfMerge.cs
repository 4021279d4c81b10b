/*
 * Concatenates PDF files into one with iTextSharp's PdfCopy. The result is built in memory and
 * written only after every input has been read, and the outcome is reported as a bool rather than
 * as an exception.
 */
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfMerge
{
    public class clsPdfMerge
    {
        /// <summary>Appends the pages of the files, in order, into outFile (which may be one of them).</summary>
        public static bool MergeFiles(string outFile, string[] files)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                Document document = new Document();
                PdfCopy copy = new PdfCopy(document, ms);
                document.Open();
                foreach (string file in files)
                {
                    // Reading all the bytes first releases the file handle, which is what allows
                    // outFile to be one of the inputs.
                    PdfReader reader = new PdfReader(File.ReadAllBytes(file));
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                    {
                        copy.AddPage(copy.GetImportedPage(reader, i));
                    }
                    copy.FreeReader(reader);
                    reader.Close();
                }
                document.Close();
                File.WriteAllBytes(outFile, ms.ToArray());
                return true;
            }
            catch
            {
                // Any failure, such as a missing file or an unreadable PDF, gives false; outFile
                // is written only as the last step.
                return false;
            }
        }
    }
}
