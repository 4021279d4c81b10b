/*
 * Builds a tax-declaration PDF from HTML templates and XML data files that a database XML file
 * lists, then stamps PDF417 barcodes on it and appends attachments. FilePDF drives the flow: it
 * finds the File record by id and builds a template by replacing $...$ header and footer
 * placeholders. It then calls AddFielDocPDF, which expands table row templates, fills fields
 * through AddFieldToContentHTML and renders the HTML with iTextSharp's HtmlWorker. CreateBarcode
 * spreads each data file's barcode payload over that file's pages, and AddImage stamps the
 * barcodes once the document is closed. sPathDatabase, StartupPath and sKey_MADN must be set
 * before FilePDF runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using ETASIgn;
using iTextSharp.text.pdf;
using iTextSharp.text;
using EVTAROUtilC.XsdToXml;
using iTextSharp.text.html.simpleparser;
using System.Collections;
using EVTAROUtilC;
using System.Windows.Forms;
using System.Drawing;
using PdfMerge;
using System.Security.Cryptography;
using DocumentFormat.OpenXml.Packaging;
using System.Xml.Serialization;
namespace CreatePDF
{
    public class clsCreatePDF
    {
        #region PRIVATE
        /// <summary>
        /// Cache of declaration definitions, filled on demand by DanhSachToKhai. It is static, so
        /// every instance and every call shares one list, and entries are never removed once added.
        /// </summary>
        private static List<HSoThueDTu> _DanhSachToKhai;
        /// <summary>
        /// Reads every PLucs/PLuc child of the given node into a PhuLuc. Each PLuc must contain
        /// maPLuc, tenPLuc, schema, moTaBMau, repeatNode, etaxFieldName and etaxFieldType; if one
        /// is missing, SelectSingleNode returns null and reading InnerText throws.
        /// </summary>
        private static List<PhuLuc> DanhSachPhuLuc(XmlNode toKhai)
        {
            List<PhuLuc> lstPhuLuc = new List<PhuLuc>();
            foreach (XmlNode node in toKhai.SelectNodes("PLucs/PLuc"))
            {
                PhuLuc item = new PhuLuc()
                {
                    maPLuc = node.SelectSingleNode("maPLuc").InnerText,
                    tenPLuc = node.SelectSingleNode("tenPLuc").InnerText,
                    schemaName = node.SelectSingleNode("schema").InnerText,
                    moTaBMau = node.SelectSingleNode("moTaBMau").InnerText,
                    schemaRepeat = node.SelectSingleNode("repeatNode").InnerText.Split(new char[] { ',' }),
                };            

                // etaxFieldName and etaxFieldType are parallel comma lists. With names "a,b" and
                // types "n,s", MapEtax_XMLFieldType gets a→n and b→s. With names "a,b" and an
                // empty type list, both names map to "".
                string strFieldName = node.SelectSingleNode("etaxFieldName").InnerText;
                string strFieldType = node.SelectSingleNode("etaxFieldType").InnerText;
                if (strFieldName.Length > 0)
                {
                    string[] fieName = strFieldName.Split(new char[] { ',' });
                    string[] fieType = strFieldType.Split(new char[] { ',' });
                    // A length mismatch is an error only when a type list was given. Names "a,b,c"
                    // with types "n,s" throw, naming the appendix code.
                    if (fieType.Length != fieName.Length && strFieldType.Length > 0)
                    {
                        throw new System.Exception("Định nghĩa FieldName etax và xml phụ lục " + item.maPLuc + " không khớp nhau");
                    }
                    for (int i = 0; i < fieName.Length; i++)
                    {
                        // If a name appears twice in the list, the first entry and its type are
                        // kept and the later one is skipped.
                        if (!item.MapEtax_XMLFieldType.ContainsKey(fieName[i]))
                        {
                            item.MapEtax_XMLFieldType.Add(fieName[i], strFieldType.Length > 0 ? fieType[i] : "");
                        }
                    }
                }                                

                lstPhuLuc.Add(item);
            }            
            return lstPhuLuc;
        }
        /// <summary>
        /// Log file name used by every SignLog call in this class. It is a relative path, so it
        /// resolves against the process's current directory.
        /// </summary>
        public string fileLog = "ErrorLog.txt";
        /// <summary>
        /// When true, PathFolderPDF writes output under \DataDemo\ instead of \Data\.
        /// </summary>
        public bool KhaiThu = false;        
        private ArrayList strArrHeader_TK = new ArrayList();

        /// <summary>
        /// Placeholder tokens in the HTML templates. FilePDF replaces each one with the matching
        /// header or footer fragment, or with "" when that fragment does not apply.
        /// </summary>
        private string strHeaderReplace = "$HEADER$";//chen header mac dinh ma so thue
        private string strHeaderNTNNReplace = "$HEADER_NTNN$";
        private string strHeaderDaiLyReplace = "$HEADER_DAILY$";
        private string strHeaderDaiLy800Replace = "$HEADER_DAILY_800$";
        private string strHeaderDaiLyTNDNReplace = "$HEADER_DAILY_TNDN$";
        private string strHeader800Replace = "$HEADER_800$";
        private string strFooterReplace = "$FOOTER$";

         /// <summary>
         /// FilePDF overwrites these path fields on every call. While appendices are processed, the
         /// header and footer paths point to the PhuLuc_* templates and still do after the call
         /// returns.
         /// </summary>
         private string strXmlPath = "";
        private string strHeaderPath = "";//header mac dinh ma so thue
        private string strHeaderNTNNPath = "";
        private string strHeader800Path = "";
        private string strHeaderDaiLyPath = "";
        private string strHeaderDaiLy800Path = "";
        private string strHeaderDaiLyTNDNPath = "";
        private string strFooterPath = "";

        /// <summary>
        /// Separator for the parallel field-name and field-value lists in the data XML and in the
        /// lists AddFielDocPDF builds.
        /// </summary>
        private char strSpecialCharacter = '|';

        private string strPathFileHTM = "";

        /// <summary>
        /// Must be set before FilePDF runs. sPathDatabase is the database XML holding the File
        /// records, StartupPath is the prefix for every relative path stored in it, and sKey_MADN
        /// is the tax-code folder name used by PathFolderPDF.
        /// </summary>
        public string sPathDatabase = "";
        public string StartupPath = "";
        public string sKey_MADN = "";

        /// <summary>
        /// Helper that receives every field name and value through pdfAddFieldWithValue while the
        /// HTML placeholders are filled.
        /// </summary>
        private PDFUtil clsPDFUtil=new PDFUtil();
        #endregion
        #region PUBLIC
        /// <summary>
        /// Tao file pdf cho to khai thue
        /// </summary>
        /// <param name="sId"></param>
        /// <param name="sPathSave"></param>
        /// <returns></returns>
        public string CreateFilePDF(string sId, ref string sPathSave, ref byte[] outContent)
        {
            // Builds the PDF through FilePDF and then loads the result into outContent. The path
            // used for reading is StartupPath, a backslash and the returned sPathSave. If no file
            // exists there, outContent keeps whatever the caller passed in.
            XmlNode xmlNode = getNodeFileHTML(sId, sPathDatabase);
            FileInfo fileInfo = new FileInfo(sPathDatabase);
            string strHeaderPath = fileInfo.Directory.FullName + @"\Header_01.xml";
            string strXmlPath= StartupPath + xmlNode.SelectSingleNode("xmlPath").InnerText.Replace(xmlNode.SelectSingleNode("xmlName").InnerText.Trim(), "");
            string strXmlToKhaiPath = StartupPath + xmlNode.SelectSingleNode("xmlPath").InnerText;
            string[] strFileDinhKem = new string[0];
            if (xmlNode.SelectSingleNode("listItem").InnerText != "")
            {
                strFileDinhKem = xmlNode.SelectSingleNode("listItem").InnerText.Split(new char[] { ';' });
                for (int j = 0; j < strFileDinhKem.Count(); j++)
                {
                    strFileDinhKem[j] = strXmlPath + strFileDinhKem[j];
                }
            }
            string str = FilePDF(sId, ref sPathSave);
            if (File.Exists(StartupPath+ @"\"+ sPathSave))
            {
                outContent = File.ReadAllBytes(StartupPath+ @"\" + sPathSave);
            }
            return str;
        }
        /// <summary>
        /// Tao file pdf cho to khai thue
        /// </summary>
        /// <param name="sId"></param>
        /// <param name="sPathSave"></param>
        /// <returns></returns>
        public string CreateFilePDF(string sId, ref string sPathSave)
        {
            return FilePDF(sId, ref sPathSave);
        }
        /// <summary>
        /// Tao file pdf cho to khai thue
        /// </summary>
        /// <param name="sId"></param>
        /// <param name="sPathSave">duong dan tra ve de luu tren file database.xml</param>
        /// <returns></returns>
        public string FilePDF(string sId, ref string sPathSave)
        {
            // Main pipeline. It looks up the File record, renders the main declaration, renders
            // each appendix on its own pages, closes the document, stamps barcodes and, for some
            // send types, adds invoice images and merges PDFs. It returns "" on success or after
            // an attachment step shows a message box, a "file not found" or "file open" message
            // for missing inputs, or the exception text. In that last case sPathSave is set to "".
            Document document = new Document();
            FileStream fsPDF = null;
            try
            {
                XmlNode xmlNode = getNodeFileHTML(sId, sPathDatabase);
                FileInfo fileInfo = new FileInfo(sPathDatabase);
                string strXmlVBPath = fileInfo.Directory.FullName + @"\Header_01.xml";
                // sPathSave first receives the record's stored filePath. It is replaced with the
                // new PDF path only when the run reaches the end.
                sPathSave = xmlNode.SelectSingleNode("filePath ").InnerText;
                // Combines sendType and type, for example "G10;106". This value picks the
                // invoice-attachment branch and decides whether barcodes are stamped.
                string sendTypecheck = xmlNode.SelectSingleNode("sendType").InnerText + ";" + xmlNode.SelectSingleNode("type").InnerText;

                string typetokhai = xmlNode.SelectSingleNode("type").InnerText;
                string typeIn = xmlNode.SelectSingleNode("typeIn").InnerText;
                // typeIn "0" gives portrait A4, and any other value gives landscape. The size is
                // set before document.Open so that it applies to the first page.
                if (typeIn== "0")
                {
                    document.SetPageSize(PageSize.A4);
                }
                else
                {
                    document.SetPageSize(PageSize.A4.Rotate());
                }
                // iTextSharp order is left, right, top, bottom. The 60-point top margin leaves
                // room for the barcode strip that AddImage places near the top edge.
                document.SetMargins(36, 36, 60, 36);
                string sPath = "";
                string sPathPDF = "";
                // Output folder is StartupPath\Data (or \DataDemo)\<sKey_MADN>\FilePDF\<year>,
                // created if it is missing.
                sPath = PathFolderPDF(sKey_MADN, xmlNode.SelectSingleNode("year").InnerText);
                createFolder(sPath);

                string filePdf = xmlNode.SelectSingleNode("xmlName").InnerText.Replace(".xml", ".pdf");
                sPathPDF = sPath + @"\" + filePdf;
                string strXmlFolderPath = StartupPath + xmlNode.SelectSingleNode("xmlPath").InnerText.Replace(xmlNode.SelectSingleNode("xmlName").InnerText.Trim(), "");
                string strHTMPath = StartupPath + @"\HtmFile\";
                // A locked target returns a message right away, before the FileStream with
                // FileMode.Create is opened on it.
                if (TVANClientXmlDBUtility.IsFileLocked(sPathPDF))
                {
                    return "File " + sPathPDF + " đang mở." + Environment.NewLine + "Bạn phải đóng các file đang mở trước khi thực hiện";
                }
                fsPDF = new FileStream(sPathPDF, FileMode.Create);
                PdfWriter writer = PdfWriter.GetInstance(document, fsPDF);
                PageEventHelper PageEventHelper = new PageEventHelper();
                writer.PageEvent = PageEventHelper;
                // The page event helper is attached before Open so that it sees the first page.
                document.Open();

                strPathFileHTM = StartupPath + xmlNode.SelectSingleNode("pathHTM").InnerText;
                strXmlPath = StartupPath + xmlNode.SelectSingleNode("xmlPath").InnerText;

                strHeaderPath = StartupPath + @"\HtmFile\Header.htm";
                strHeaderNTNNPath = StartupPath + @"\HtmFile\Header_NTNN.htm";
                strHeader800Path = StartupPath + @"\HtmFile\Header_800.htm";
                strHeaderDaiLyPath = StartupPath + @"\HtmFile\Header_DaiLy.htm";
                strHeaderDaiLy800Path = StartupPath + @"\HtmFile\Header_DaiLy_800.htm";
                strHeaderDaiLyTNDNPath = StartupPath + @"\HtmFile\Header_DaiLy_TNDN.htm";
                strFooterPath = StartupPath + @"\HtmFile\Footer.htm";

                // All seven header and footer templates must exist, even those that will be
                // replaced by "". The first missing one ends the call with its path in the
                // message.
                if (!checkFile(strHeaderPath))
                {
                    return "Không tìm thấy File " + strHeaderPath;
                }
                if (!checkFile(strHeaderNTNNPath))
                {
                    return "Không tìm thấy File " + strHeaderNTNNPath;
                }
                if (!checkFile(strFooterPath))
                {
                    return "Không tìm thấy File " + strFooterPath;
                }
                if (!checkFile(strHeaderDaiLyPath))
                {
                    return "Không tìm thấy File " + strHeaderDaiLyPath;
                }                
                if (!checkFile(strHeaderDaiLy800Path))
                {
                    return "Không tìm thấy File " + strHeaderDaiLy800Path;
                }
                if (!checkFile(strHeaderDaiLyTNDNPath))
                {
                    return "Không tìm thấy File" + strHeaderDaiLyTNDNPath;
                }
                if (!checkFile(strHeader800Path))
                {
                    return "Không tìm thấy File " + strHeader800Path;
                }

                string strHeaderHTML = getContentFileHTML(strHeaderPath);
                string strHeaderNTNNHTML = getContentFileHTML(strHeaderNTNNPath);
                string strHeader800HTML = getContentFileHTML(strHeader800Path);
                string strFooterHTML = getContentFileHTML(strFooterPath);
                string strHeaderDaiLyTNDNHTML = getContentFileHTML(strHeaderDaiLyTNDNPath);

                if (!checkFile(strPathFileHTM))
                {
                    return "Không tìm thấy File" + strPathFileHTM;
                }
                string strContentHTML = getContentFileHTML(strPathFileHTM);

                // Replacements run in this order on the main template. A placeholder that sits
                // inside an inserted fragment is filled only if its own replacement comes later in
                // the sequence.
                strContentHTML = joinContentFileHTML(strContentHTML, strFooterHTML, strFooterReplace);
                strContentHTML = joinContentFileHTML(strContentHTML, strHeaderNTNNHTML, strHeaderNTNNReplace);
                string temptokhaiHTML = "";

                // Header_01.xml in the database folder decides whether the agent header fragments
                // are inserted. A missing cell or an unreadable file counts as agent.
                bool isDailyCT = isDaiLy(strXmlVBPath);
                strContentHTML = joinContentFileHTML(strContentHTML, isDailyCT ? strHeaderDaiLyTNDNHTML : "", strHeaderDaiLyTNDNReplace);

                // Portrait uses the standard header and agent header and blanks their _800
                // counterparts. Landscape does the reverse, so both placeholder pairs are always
                // consumed.
                if (typeIn == "0")
                {
                    strContentHTML = joinContentFileHTML(strContentHTML, strHeaderHTML, strHeaderReplace);
                    strContentHTML = joinContentFileHTML(strContentHTML, "", strHeader800Replace);
                    temptokhaiHTML = getContentFileHTML(strHeaderDaiLyPath);
                    strContentHTML = joinContentFileHTML(strContentHTML, isDailyCT ? temptokhaiHTML : "", strHeaderDaiLyReplace);
                    strContentHTML = joinContentFileHTML(strContentHTML, "", strHeaderDaiLy800Replace);
                }
                else
                {

                    strContentHTML = joinContentFileHTML(strContentHTML, "", strHeaderReplace);
                    strContentHTML = joinContentFileHTML(strContentHTML, strHeader800HTML, strHeader800Replace);
                    temptokhaiHTML = getContentFileHTML(strHeaderDaiLy800Path);
                    strContentHTML = joinContentFileHTML(strContentHTML, isDailyCT ? temptokhaiHTML : "", strHeaderDaiLy800Replace);
                    strContentHTML = joinContentFileHTML(strContentHTML, "", strHeaderDaiLyReplace);

                }
                if (!checkFile(strXmlPath))
                {
                    return "Không tìm thấy File" + strXmlPath;
                }

                int soTrang = writer.PageNumber;

                // Renders the main declaration. typetokhai selects the field-type map, and the
                // empty appendix code with false selects the declaration's own map rather than an
                // appendix map.
                AddFielDocPDF(document, writer, strXmlPath, strContentHTML, typetokhai, "", false);

                List<PDFBarCodeValue> pdfBarcodeValueTK = new List<PDFBarCodeValue>();
                // writer.PageNumber here is the number of pages the declaration used. The barcode
                // payload of its XML is spread over pages 1 through that number.
                CreateBarcode(strXmlPath, clsCreatePDF.maxBarCodeLength, writer.PageNumber, ref pdfBarcodeValueTK);
                string listHoaDonName = "";
                string outFile = "";
                string[] strFileDinhKem = new string[0];
                string[] sHoaDonName = new string[0];
                int iStartAttaxPage = 0;
                // For these two send types, listAttachHD and listHoaDonName are '#'-separated
                // parallel lists. Entry j of one is used with entry j of the other when
                // attachments are added later.
                if ((sendTypecheck == "G10;106" || sendTypecheck == "G10;180"))
                {
                    try
                    {
                        string listAttachHD = xmlNode.SelectSingleNode("listAttachHD").InnerText;
                        listHoaDonName = xmlNode.SelectSingleNode("listHoaDonName").InnerText;
                        outFile = sPath + @"\" + xmlNode.SelectSingleNode("xmlName").InnerText.Replace(".xml", ".pdf");
                        {
                            strFileDinhKem = listAttachHD.Split(new char[] { '#' });
                            sHoaDonName = listHoaDonName.Split(new char[] { '#' });
                        }
                    }
                    catch (Exception ex)
                    {
                        SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi tao file PDF FilePDF");
                        TVANClientXmlDBUtility.ErrorBox(ex, "Lỗi tạo file pdf (FilePDF)");
                        return ex.Message;
                    }
                }

                // listItem, listItemHTM, listTypeIn (';'-separated) and listType (','-separated)
                // are parallel per-appendix lists. Each must have at least as many entries as
                // listItem, or indexing throws into the outer catch.
                if (xmlNode.SelectSingleNode("listItem").InnerText != "")
                {
                    string[] sTypeIn = xmlNode.SelectSingleNode("listTypeIn").InnerText.Split(new char[] { ';' });
                    string[] sTypeToKhai = xmlNode.SelectSingleNode("listType").InnerText.Split(new char[] { ',' });
                    string[] sItems = xmlNode.SelectSingleNode("listItem").InnerText.Split(new char[] { ';' });
                    string[] sItemHTMs = xmlNode.SelectSingleNode("listItemHTM").InnerText.Split(new char[] { ';' });
                    string strTypeDocFile = xmlNode.SelectSingleNode("type").InnerText;
                    string sAddition = xmlNode.SelectSingleNode("addition").InnerText;//them phụ lục
                    for (int j = 0; j < sItems.Count(); j++)
                    {
                        string strTempHTMLPath = strHTMPath + sItemHTMs[j];
                        string strXmlTempPath = strXmlFolderPath + sItems[j];
                        // Page size is set before NewPage so that the appendix starts on a page of
                        // its own orientation.
                        if (sTypeIn[j] == "0")
                        {
                            document.SetPageSize(PageSize.A4);
                        }
                        else
                        {
                            document.SetPageSize(PageSize.A4.Rotate());
                        }
                        document.NewPage();
                        document.SetMargins(36, 36, 60, 36);
                        // Appendices use the PhuLuc_* header and footer, and the main header path
                        // field is overwritten for the rest of the call.
                        strHeaderPath = StartupPath + @"\HtmFile\PhuLuc_Header.htm";
                        strHeader800Path = StartupPath + @"\HtmFile\PhuLuc_Header_800.htm";
                        strFooterPath = StartupPath + @"\HtmFile\PhuLuc_Footer.htm";

                        if (!checkFile(strHeaderPath))
                        {
                            return "Không tìm thấy File" + strHeaderPath;
                        }
                        if (!checkFile(strFooterPath))
                        {
                            return "Không tìm thấy File" + strFooterPath;
                        }

                        strHeaderHTML = getContentFileHTML(strHeaderPath);
                        strFooterHTML = getContentFileHTML(strFooterPath);

                        if (!checkFile(strTempHTMLPath))
                        {
                            return "Không tìm thấy File" + strTempHTMLPath;
                        }
                        strContentHTML = getContentFileHTML(strTempHTMLPath);
                        strContentHTML = joinContentFileHTML(strContentHTML, strHeaderHTML, strHeaderReplace);
                        strContentHTML = joinContentFileHTML(strContentHTML, strFooterHTML, strFooterReplace);
                        if (!checkFile(strXmlTempPath))
                        {
                            return "Không tìm thấy File" + strXmlTempPath;
                        }
                        temptokhaiHTML = "";

                        strContentHTML = joinContentFileHTML(strContentHTML, strHeaderHTML, strHeaderReplace);
                        // The agent header is inserted only for addition "B" (any case) and only
                        // when isDaiLy reported an agent.
                        if (sAddition.ToUpper()=="B")
                        {
                            temptokhaiHTML = getContentFileHTML(strHeaderDaiLyPath);
                            strContentHTML = joinContentFileHTML(strContentHTML, isDailyCT ? temptokhaiHTML : "", strHeaderDaiLyReplace);
                        }
                       

                        

                        // isPhuLuc true makes the field-type lookup use the appendix map that
                        // sTypeToKhai[j] selects.
                        AddFielDocPDF(document, writer, strXmlTempPath, strContentHTML, typetokhai, sTypeToKhai[j], true);

                        // pdfBarcodeValueTK holds one entry per page already covered. Subtracting
                        // that count from the current page number gives the number of pages this
                        // appendix added. For example, pages 4 through 5 after 3 covered pages
                        // give 2.
                        CreateBarcode(strXmlTempPath, clsCreatePDF.maxBarCodeLength, writer.PageNumber - pdfBarcodeValueTK.Count, ref pdfBarcodeValueTK);

                    }
                    //ghep barcode phu luc
                }
                // First page number after the declaration and appendices. Invoice attachment j
                // targets page iStartAttaxPage + j.
                iStartAttaxPage = writer.PageNumber + 1;//file dinh kem sau cac phu luc
                int cLastPage = document.PageNumber;
                // The document and its stream must be closed before AddImage and the merge steps
                // reopen the file with PdfReader.
                document.Close();
                fsPDF.Dispose();


                // G10;180 output gets no barcodes. All other types get barcodes stamped on the
                // declaration and appendix pages, before any attachments are added.
                if (sendTypecheck != "G10;180")
                {
                    AddImage(sPathPDF, pdfBarcodeValueTK);
                }
                if ((sendTypecheck == "G10;106" || sendTypecheck == "G10;180"))
                {
                    // Attachments are handled in list order. Any file without a .pdf extension is
                    // drawn as an image on its own page, and PDF files are appended to outFile by
                    // clsPdfMerge.
                    for (int j = 0; j < strFileDinhKem.Count(); j++)
                    {
                        if (checkPictureFormat(strFileDinhKem[j]) == true)
                        {
                            // AddImageMauHD appends a page titled with the invoice name when page
                            // iStartAttaxPage + j does not exist yet, then draws the image on that
                            // page.
                            if (!AddImageMauHD(StartupPath + @"\times.ttf", outFile, iStartAttaxPage + j, StartupPath + strFileDinhKem[j], sHoaDonName[j]))
                            {
                                TVANClientXmlDBUtility.MsgBox("Lỗi chèn ảnh vào file pdf (FilePDF)");
                                return "";
                            }
                        }
                        else
                        {
                            string[] mergeFileList = new string[] { outFile, StartupPath + strFileDinhKem[j] };
                            if(!clsPdfMerge.MergeFiles(outFile, mergeFileList))
                            {
                                TVANClientXmlDBUtility.MsgBox("Lỗi trộn file pdf (FilePDF)");
                                return "";
                            }
                        }                        
                    }
                    // The decision file and the authorization letter are merged after the
                    // invoices, in that order, when their paths are non-empty. The merge result is
                    // not checked here.
                    string strfileQD = xmlNode.SelectSingleNode("fileQuyetDinh").InnerText;
                    if (strfileQD.Length > 0)
                    {
                        string[] mergeFileList = new string[] { outFile, StartupPath + strfileQD };
                        clsPdfMerge.MergeFiles(outFile, mergeFileList);
                    }

                    string strfileGiayUyQuyen = xmlNode.SelectSingleNode("fileGiayUyQuyen").InnerText;
                    if (strfileGiayUyQuyen.Length > 0)
                    {
                        string[] mergeFileList = new string[] { outFile, StartupPath + strfileGiayUyQuyen };
                        clsPdfMerge.MergeFiles(outFile, mergeFileList);
                    }
                }
                string err = "";
                // outFile is set only in the invoice branch. Every other type uses the generated
                // PDF path.
                if (outFile.Length == 0)
                {
                    outFile = sPathPDF;
                }
                // The stored path is relative: every occurrence of StartupPath is removed. The
                // database record is then updated with it and marked with status 1.
                sPathSave = outFile.Replace(StartupPath, "");
                SetpdfPathInFileDatabaseXML(sId, sPathSave, sPathDatabase);
                return err;

            }
            catch (Exception ex)
            {
                // Any exception is logged and shown, and the full text plus the stack trace is
                // returned as the error string.
                SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi tao file PDF FilePDF");
                TVANClientXmlDBUtility.ErrorBox(ex, "Lỗi tạo file pdf (FilePDF)");
                string err = ex.ToString() + Environment.NewLine + ex.StackTrace;
                sPathSave = "";
                return err;
            }
            finally
            {
                // Runs after every return path, including early "file not found" returns. It
                // closes a document left open with pages and releases the PDF stream.
                if (document.IsOpen() && document.PageNumber > 0)
                {
                    document.Close();
                }
                if (fsPDF != null)
                {
                    fsPDF.Dispose();
                }
                document = null;
            }
        }
        /// <summary>
        /// Ghi duong dan file pdf vao file database
        /// </summary>
        /// <param name="sId"></param>
        /// <param name="pdfPath"></param>
        /// <param name="filePath"></param>
        public void SetpdfPathInFileDatabaseXML(string sId, string pdfPath, string filePath)
        {
            // Loads the whole database XML, sets filePath and status of the File record with the
            // given id, and saves the file back in place. The record must exist, or the null node
            // throws.
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            XmlNode nodeDangKy = doc.SelectSingleNode("/Envelope/Database").SelectSingleNode("/Envelope/Database/Years/File[id ='" + sId + "']");
            nodeDangKy.SelectSingleNode("filePath").InnerText = pdfPath;
            nodeDangKy.SelectSingleNode("status").InnerText = "1";
            doc.Save(filePath);
        }
        /// <summary>
        /// Fills an HTML template from the data XML at sXmlPath and adds the rendered elements to
        /// document. Table rows are expanded first, then header fields and table fields are
        /// substituted through the four-argument AddFieldToContentHTML.
        /// </summary>
        public void AddFielDocPDF(Document document, PdfWriter writer, string sXmlPath, string sHMTLContent)
        {
            try
            {
                string strPosition = "";
                string strValue = "";
                int iTableID;

                XmlDocument xml = loadXML(sXmlPath);

                // An optional DataToPDF/Header node carries its own pipe-separated FieldName and
                // FieldValue lists. These are applied before the table fields.
                XmlNode oHeader = getNode(xml, @"Envelope/DataToPDF/Header");
                string sFieldNameHeader = string.Empty;
                string sFieldValueHeader = string.Empty;
                if (oHeader != null)
                {
                    sFieldNameHeader = oHeader.SelectSingleNode("FieldName").InnerText;
                    sFieldValueHeader = oHeader.SelectSingleNode("FieldValue").InnerText;
                }
                // Each Table node lists Row children. Each Row holds pipe-separated FieldName and
                // FieldValue lists of the same order.
                XmlNodeList nlTables = getNodeList(xml, @"Envelope/DataToPDF/Fields/ToKhai/Tables/Table");
                iTableID = 0;
                string strTagHTMLStart = "";
                string strTagHTMLEnd = "";
                string tmpHTMLTable = "";
                string tmpContentHTMLReplace = "";
                string tmpContentHTMLReplaceTable = "";
                StringBuilder strbFieldNameHTMLReplace = new StringBuilder();
                StringBuilder strbFieldNameTable = new StringBuilder();
                StringBuilder strbFieldValueTable = new StringBuilder();
                bool isExsitTableHTML = false;
                string findID = "";
                int iStt = 0;
                string sFieldNameHTMLReplace = "";
                foreach (XmlNode nodeTable in nlTables)
                {
                    XmlNodeList xnlRow = nodeTable.SelectNodes("Row");

                    // A missing TableID counts as 0. A non-numeric one makes int.Parse throw into
                    // the catch.
                    iTableID = int.Parse(nodeTable.SelectSingleNode("TableID") == null ? "0" : nodeTable.SelectSingleNode("TableID").InnerText);

                    strTagHTMLStart = "<!--TABLE" + iTableID + "-->";
                    strTagHTMLEnd = "<!--TABLE" + iTableID + "_END-->";

                    iStt = 0;
                    isExsitTableHTML = false;
                    // When the template contains <!--TABLEn-->, the text from that marker through
                    // <!--TABLEn_END--> becomes the row template. The end marker must follow the
                    // start marker, or Substring throws.
                    if (sHMTLContent.Contains(strTagHTMLStart))
                    {
                        isExsitTableHTML = true;
                        tmpHTMLTable = sHMTLContent.Substring(sHMTLContent.IndexOf(strTagHTMLStart), sHMTLContent.IndexOf(strTagHTMLEnd) - sHMTLContent.IndexOf(strTagHTMLStart) + strTagHTMLEnd.Length);
                        tmpContentHTMLReplaceTable = "";
                        strbFieldNameHTMLReplace = new StringBuilder();
                        tmpContentHTMLReplace = tmpHTMLTable;
                    }
                    foreach (XmlNode oRow in xnlRow)
                    {
                        string sFieldName = oRow.SelectSingleNode("FieldName").InnerText.Trim();
                        string sFieldValue = oRow.SelectSingleNode("FieldValue").InnerText.Trim();

                        // Rows are numbered from 1 within each table. The third row of table 2
                        // gets the extra field stt2_3, whose value is 3.
                        sFieldNameHTMLReplace = "stt" + iTableID;
                        iStt++;
                        sFieldNameHTMLReplace = sFieldNameHTMLReplace + "_" + iStt;
                        if (isExsitTableHTML)
                        {
                            sFieldName = sFieldNameHTMLReplace + "|" + sFieldName;
                            sFieldValue = iStt + "|" + sFieldValue;
                            // Tạo field name phục vụ replace bảng trong htmp
                            string[] s = sFieldName.Split(strSpecialCharacter);
                            for (int ii = 0; ii < s.Length; ii++)
                            {
                                if (s[ii] != "")
                                {
                                    // Each name is cut after its last '_' to find the template
                                    // token. For "ct01_3", "$ct01_$" in the row copy becomes
                                    // "$ct01_3$", so each copy gets unique placeholders. A name
                                    // with no '_' yields "$$".
                                    findID = "$" + s[ii].Substring(0, s[ii].LastIndexOf('_') + 1) + "$";
                                    if (findID != "")
                                        tmpContentHTMLReplace = tmpContentHTMLReplace.Replace(findID, "$" + s[ii] + "$");
                                }
                            }
                            // One filled row copy is appended per XML row, and then the working
                            // copy is reset to the untouched template.
                            strbFieldNameHTMLReplace.Append(tmpContentHTMLReplace);
                            tmpContentHTMLReplace = tmpHTMLTable;

                            
                        }
                        // Names and values from all tables, with and without HTML templates, go
                        // into two global pipe-separated lists in matching order. The later
                        // substitution pairs them by position.
                        if (strbFieldNameTable.Length == 0)
                        {
                            strbFieldNameTable.Append(sFieldName);
                        }
                        else
                        {
                            strbFieldNameTable.Append("|" + sFieldName);
                        }
                        if (strbFieldValueTable.Length == 0)
                        {
                            strbFieldValueTable.Append(sFieldValue);
                        }
                        else
                        {
                            strbFieldValueTable.Append("|" + sFieldValue);
                        }
                    }
                    // The single template block is replaced by the concatenated row copies. A
                    // table with no rows therefore removes its block from the HTML.
                    if (isExsitTableHTML)
                    {
                        //Sau khi hoan thanh duoc 1 table html tren 1 row<tr> xml thi thay the vao table HTML cu
                        tmpContentHTMLReplaceTable = strbFieldNameHTMLReplace.ToString();
                        sHMTLContent = sHMTLContent.Replace(tmpHTMLTable, tmpContentHTMLReplaceTable);
                    }
                }
                if (sFieldNameHeader != "")
                {
                    sHMTLContent = AddFieldToContentHTML(writer, sFieldNameHeader, sFieldValueHeader, sHMTLContent);
                }
                if (strbFieldValueTable.Length > 0)
                {
                    strValue = strbFieldValueTable.ToString();
                    strPosition = strbFieldNameTable.ToString();
                    sHMTLContent = AddFieldToContentHTML(writer, strPosition, strValue, sHMTLContent);
                }
                // HtmlWorker turns the fully substituted HTML into iTextSharp elements, which are
                // added to the current page flow. Long content breaks onto new pages
                // automatically.
                StringReader sr = new StringReader(sHMTLContent);
                List<IElement> p = HtmlWorker.ParseToList(sr, null);
                foreach (IElement element in p)
                {
                    document.Add(element);

                }
            }
            catch (Exception ex)
            {
                SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi AddFielDocPDF:");
                throw new Exception("Lỗi khi tạo file PDF: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// Same expansion as the four-argument overload. It passes the declaration code, the
        /// appendix code and isPhuLuc on, so that field values can be checked against the
        /// configured field-type map.
        /// </summary>
        public void AddFielDocPDF(Document document, PdfWriter writer, string sXmlPath, string sHMTLContent,string typetokhai,string typephuluc, bool isPhuLuc)
        {
            try
            {
                string strPosition = "";
                string strValue = "";
                int iTableID;

                XmlDocument xml = loadXML(sXmlPath);

                XmlNode oHeader = getNode(xml, @"Envelope/DataToPDF/Header");
                string sFieldNameHeader = string.Empty;
                string sFieldValueHeader = string.Empty;
                if (oHeader != null)
                {
                    sFieldNameHeader = oHeader.SelectSingleNode("FieldName").InnerText;
                    sFieldValueHeader = oHeader.SelectSingleNode("FieldValue").InnerText;
                }
                XmlNodeList nlTables = getNodeList(xml, @"Envelope/DataToPDF/Fields/ToKhai/Tables/Table");
                iTableID = 0;
                string strTagHTMLStart = "";
                string strTagHTMLEnd = "";
                string tmpHTMLTable = "";
                string tmpContentHTMLReplace = "";
                string tmpContentHTMLReplaceTable = "";
                StringBuilder strbFieldNameHTMLReplace = new StringBuilder();
                StringBuilder strbFieldNameTable = new StringBuilder();
                StringBuilder strbFieldValueTable = new StringBuilder();
                bool isExsitTableHTML = false;
                string findID = "";
                int iStt = 0;
                string sFieldNameHTMLReplace = "";
                foreach (XmlNode nodeTable in nlTables)
                {
                    XmlNodeList xnlRow = nodeTable.SelectNodes("Row");

                    iTableID = int.Parse(nodeTable.SelectSingleNode("TableID") == null ? "0" : nodeTable.SelectSingleNode("TableID").InnerText);

                    strTagHTMLStart = "<!--TABLE" + iTableID + "-->";
                    strTagHTMLEnd = "<!--TABLE" + iTableID + "_END-->";

                    iStt = 0;
                    isExsitTableHTML = false;
                    if (sHMTLContent.Contains(strTagHTMLStart))
                    {
                        isExsitTableHTML = true;
                        tmpHTMLTable = sHMTLContent.Substring(sHMTLContent.IndexOf(strTagHTMLStart), sHMTLContent.IndexOf(strTagHTMLEnd) - sHMTLContent.IndexOf(strTagHTMLStart) + strTagHTMLEnd.Length);
                        tmpContentHTMLReplaceTable = "";
                        strbFieldNameHTMLReplace = new StringBuilder();
                        tmpContentHTMLReplace = tmpHTMLTable;
                    }
                    foreach (XmlNode oRow in xnlRow)
                    {
                        string sFieldName = oRow.SelectSingleNode("FieldName").InnerText.Trim();
                        string sFieldValue = oRow.SelectSingleNode("FieldValue").InnerText.Trim();

                        sFieldNameHTMLReplace = "stt" + iTableID;
                        iStt++;
                        sFieldNameHTMLReplace = sFieldNameHTMLReplace + "_" + iStt;
                        if (isExsitTableHTML)
                        {
                            sFieldName = sFieldNameHTMLReplace + "|" + sFieldName;
                            sFieldValue = iStt + "|" + sFieldValue;
                            // Tạo field name phục vụ replace bảng trong htmp
                            string[] s = sFieldName.Split(strSpecialCharacter);
                            for (int ii = 0; ii < s.Length; ii++)
                            {
                                if (s[ii] != "")
                                {
                                    findID = "$" + s[ii].Substring(0, s[ii].LastIndexOf('_') + 1) + "$";
                                    if (findID != "")
                                        tmpContentHTMLReplace = tmpContentHTMLReplace.Replace(findID, "$" + s[ii] + "$");
                                }
                            }
                            strbFieldNameHTMLReplace.Append(tmpContentHTMLReplace);
                            tmpContentHTMLReplace = tmpHTMLTable;


                        }
                        if (strbFieldNameTable.Length == 0)
                        {
                            strbFieldNameTable.Append(sFieldName);
                        }
                        else
                        {
                            strbFieldNameTable.Append("|" + sFieldName);
                        }
                        if (strbFieldValueTable.Length == 0)
                        {
                            strbFieldValueTable.Append(sFieldValue);
                        }
                        else
                        {
                            strbFieldValueTable.Append("|" + sFieldValue);
                        }
                    }
                    if (isExsitTableHTML)
                    {
                        //Sau khi hoan thanh duoc 1 table html tren 1 row<tr> xml thi thay the vao table HTML cu
                        tmpContentHTMLReplaceTable = strbFieldNameHTMLReplace.ToString();
                        sHMTLContent = sHMTLContent.Replace(tmpHTMLTable, tmpContentHTMLReplaceTable);
                    }
                }
                if (sFieldNameHeader != "")
                {
                    sHMTLContent = AddFieldToContentHTML(writer, sFieldNameHeader, sFieldValueHeader, sHMTLContent, typetokhai,typephuluc,isPhuLuc);
                }
                if (strbFieldValueTable.Length > 0)
                {
                    strValue = strbFieldValueTable.ToString();
                    strPosition = strbFieldNameTable.ToString();
                    sHMTLContent = AddFieldToContentHTML(writer, strPosition, strValue, sHMTLContent, typetokhai, typephuluc, isPhuLuc);
                }
                StringReader sr = new StringReader(sHMTLContent);
                List<IElement> p = HtmlWorker.ParseToList(sr, null);
                foreach (IElement element in p)
                {
                    document.Add(element);

                }
            }
            catch (Exception ex)
            {
                SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi AddFielDocPDF:");
                throw new Exception("Lỗi khi tạo file PDF: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the shared definition list and makes sure it holds the declaration maTK if
        /// Config\HoSoThue.xml defines it. The file goes through getContentFileHTML, so it may be
        /// stored in the marked encrypted form. Callers must still search the returned list for
        /// maTK.
        /// </summary>
        public static List<HSoThueDTu> DanhSachToKhai(string maTK)
        {
            if (_DanhSachToKhai == null)
            {
                _DanhSachToKhai = new List<HSoThueDTu>();
            }
            // When maTK is already cached, nothing is read. When the file does not define maTK,
            // nothing is added and the file is read again on every later call.
            HSoThueDTu tempToKhai = _DanhSachToKhai.Find(p => p.maTKhai == maTK);
            if (tempToKhai == null)
            {
                XmlDocument xmlhsoTKhai = new XmlDocument();
                clsCreatePDF cls = new clsCreatePDF();
                // Uses Application.StartupPath, not the instance StartupPath field, because this
                // method is static.
                xmlhsoTKhai.LoadXml(cls.getContentFileHTML(Application.StartupPath + @"\Config\HoSoThue.xml"));
                foreach (XmlNode nodeToKhai in xmlhsoTKhai.SelectNodes("HSoThueDTu/HSoKhaiThue/ToKhai[maTK='" + maTK + "']"))
                {
                    HSoThueDTu item = new HSoThueDTu()
                    {
                        maTKhai = nodeToKhai.SelectSingleNode("maTK").InnerText,
                        tenTKhai = nodeToKhai.SelectSingleNode("tenTK").InnerText,
                        moTaBMau = nodeToKhai.SelectSingleNode("moTaBMau").InnerText,
                        schemaPath = nodeToKhai.SelectSingleNode("schema").InnerText,
                        schemaRepeat = nodeToKhai.SelectSingleNode("repeatNode").InnerText.Split(new char[] { ',' }),
                        xslName = nodeToKhai.SelectSingleNode("xslName").InnerText,
                        PhuLuc = DanhSachPhuLuc(nodeToKhai.ParentNode),
                    };
                    string strFieldName = nodeToKhai.SelectSingleNode("etaxFieldName").InnerText;
                    string strFieldType = nodeToKhai.SelectSingleNode("etaxFieldType").InnerText;
                    if (strFieldName.Length > 0)
                    {
                        string[] fieName = strFieldName.Split(new char[] { ',' });
                        string[] fieType = strFieldType.Split(new char[] { ',' });
                        // Same rule as for appendices: name and type lists must have equal lengths
                        // unless the type list is empty.
                        if (fieType.Length != fieName.Length && strFieldType.Length > 0)
                        {
                            throw new System.Exception("Định nghĩa FieldName etax và xml tờ khai không khớp nhau");
                        }
                        for (int i = 0; i < fieName.Length; i++)
                        {
                            if (!item.MapEtax_XMLFieldType.ContainsKey(fieName[i]))
                            {
                                item.MapEtax_XMLFieldType.Add(fieName[i], strFieldType.Length > 0 ? fieType[i] : "");
                            }
                        }
                    }

                    _DanhSachToKhai.Add(item);
                }
                return _DanhSachToKhai;
            }
            return _DanhSachToKhai;
        }
        /// <summary>
        /// Returns value exactly as given. fieldName, type and isNull do not affect the result.
        /// </summary>
        public string GetValidValue(string fieldName, string value, string type, bool isNull)
        {
            return value;
        }
        /// <summary>
        /// Splits the parallel name and value lists on '|' and substitutes each "$name$"
        /// placeholder in the HTML. It also hands each name and value to clsPDFUtil. A few named
        /// fields get their values normalised or checked first, and values that have a configured
        /// type go through GetValidValue.
        /// </summary>
        public string AddFieldToContentHTML(PdfWriter writer, string sFieldName, string sFielValue, string scontentHTML, string typetokhai, string typephuluc, bool isPhuLuc)
        {
            try
            {
                string[] sarrFieldName = sFieldName.Split(strSpecialCharacter);
                string[] sarrFieldValue = sFielValue.Split(strSpecialCharacter);
                string sValue = "";
                //from xml
                HSoThueDTu orTK = DanhSachToKhai(typetokhai).Find(p => p.maTKhai == typetokhai);
                SortedList _mapEtax_XMLFieldType = new SortedList();

                if (orTK != null)
                {
                    _mapEtax_XMLFieldType = orTK.MapEtax_XMLFieldType;
                    // For appendices, the declaration map is replaced by the map of the matching
                    // appendix code. If the code is unknown, the map stays empty instead of
                    // falling back to the declaration.
                    if (isPhuLuc)
                    {
                        _mapEtax_XMLFieldType = new SortedList();
                        PhuLuc or = orTK.PhuLuc.Find(p => p.maPLuc == typephuluc);
                        if (or != null)
                        {
                            _mapEtax_XMLFieldType = or.MapEtax_XMLFieldType;
                        }
                    }
                }

                // The loop follows the value list. Extra values beyond the name count are ignored,
                // and names without a value are never substituted.
                for (int i = 0; i < sarrFieldValue.Length; i++)
                {
                    if (i < sarrFieldName.Length)
                    {
                        string sPositionHTML = "$" + sarrFieldName[i] + "$";
                        sValue = sarrFieldValue[i];
                        // '~' is removed only from sValue, which fills the HTML. The value passed
                        // to pdfAddFieldWithValue keeps it unless a branch below overwrites the
                        // array entry.
                        while (sValue.Contains("~"))
                        {
                            sValue = sValue.Replace("~", "");
                        }
                        // An empty signer becomes "kydientu" in both the HTML and the value passed
                        // to pdfAddFieldWithValue.
                        if (sPositionHTML == "$nguoiKy$" && sValue.Trim() == "")
                        {
                            sValue = "kydientu";
                            sarrFieldValue[i] = sValue;
                        }
                        // An empty signing date becomes today as dd/MM/yyyy. A given date has all
                        // spaces removed, so "01 / 02 / 2020"-style input comes out without
                        // blanks.
                        if (sPositionHTML == "$ngayKy$")
                        {
                            if (sValue.Trim() == "")
                            {
                                sValue = DateTime.Now.ToString("dd/MM/yyyy");
                                sarrFieldValue[i] = sValue;

                            }
                            else
                            {
                                while (sValue.IndexOf(" ") >= 0)
                                {
                                    sValue = sValue.Replace(" ", "");
                                }
                                sarrFieldValue[i] = sValue;
                            }
                        }
                        // The text form of the signing date defaults to today only in the HTML.
                        // The array entry stays empty.
                        if (sPositionHTML == "$ngayKyText$")
                        {
                            if (sValue.Trim() == "")
                            {
                                sValue = DateTime.Now.ToString("dd/MM/yyyy");
                            }
                        }
                        // A count of "0" is shown as blank.
                        if (sPositionHTML == "$soLan$" && sValue.Trim() == "0")
                        {
                            sValue = "";
                            sarrFieldValue[i] = sValue;
                        }
                        // After spaces are removed, the extension flag must be empty, "X" or "x".
                        // Any other value throws and aborts the whole PDF.
                        if (sPositionHTML == "$giaHan$")
                        {
                            while (sValue.IndexOf(" ") >= 0)
                            {
                                sValue = sValue.Replace(" ", "");
                            }
                            sarrFieldValue[i] = sValue;
                            if (sValue != "" && sValue != "X" && sValue != "x")
                            {
                                throw new Exception("Lỗi trường gia hạn");
                            }
                        }
                        // Resolves the field name against the map, allowing for a trailing row
                        // suffix, before looking up the configured type.
                        string _fieldName = GetXmlFieldName(_mapEtax_XMLFieldType, sarrFieldName[i]);
                        if (_mapEtax_XMLFieldType.Contains(_fieldName))
                        {
                            sarrFieldValue[i] = GetValidValue(sarrFieldName[i], sarrFieldValue[i], _mapEtax_XMLFieldType[_fieldName].ToString(), false);
                        }
                        clsPDFUtil.pdfAddFieldWithValue(writer, sarrFieldName[i], sarrFieldValue[i], true);
                        scontentHTML = this.AddDataFromXmlToHTML(scontentHTML, sPositionHTML, sValue);
                    }
                }
                return scontentHTML;
            }
            catch (Exception ex)
            {
                SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi AddFieldToContentHTML:");
                throw;
            }
        }
        /// <summary>
        /// Returns the key the field-type map knows. For "ct05_3" it returns "ct05_3" if that key
        /// exists, else "ct05" if that exists, else "ct05_3" unchanged. A '_' at position 0 is
        /// never treated as a suffix.
        /// </summary>
        private string GetXmlFieldName(SortedList mapFieldName, string sFieldName)
        {
            string _fieldName = sFieldName;
            if (sFieldName.LastIndexOf('_') > 0)
            {
                _fieldName = sFieldName.Substring(0, sFieldName.LastIndexOf('_'));
            }
            if (mapFieldName.ContainsKey(sFieldName))
            {
                return sFieldName;
            }
            if (mapFieldName.ContainsKey(_fieldName))
            {
                return _fieldName;
            }
            return sFieldName;
        }
        /// <summary>
        /// Fills the HTML with the four-argument AddFieldToContentHTML and adds the rendered
        /// elements straight to document.
        /// </summary>
        public void AddFieldToPDF(Document document, PdfWriter writer, string sFieldName, string sFieldValue, string sHTML)
        {
            try
            {
                string content = AddFieldToContentHTML(writer, sFieldName, sFieldValue, sHTML);
                TextReader reader = new StringReader(content);
                List<IElement> p = HtmlWorker.ParseToList(reader, null);
                foreach (IElement element in p)
                {
                    document.Add(element);
                }
            }
            catch (Exception ex)
            {
                SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi AddFieldToPDF:");
                throw;
            }
        }
        /// <summary>
        /// Loads the database XML and returns the File element whose id child equals sId, or null
        /// when none matches. sId is placed inside single quotes in the XPath, so it must not
        /// contain a quote itself.
        /// </summary>
        public XmlNode getNodeFileHTML(string sId, string pathFile)
        {
            XmlDocument xmlDB = new XmlDocument();
            xmlDB.Load(pathFile);
            return xmlDB.SelectSingleNode("/Envelope/Database").SelectSingleNode("/Envelope/Database/Years/File[id ='" + sId + "']");
        }
        /// <summary>
        /// Opens the file read-only and closes the stream once parsing ends, so the XML file is not
        /// left open.
        /// </summary>
        public XmlDocument loadXML(string sXmlPath)
        {
            XmlDocument doc = new XmlDocument();
            using (FileStream fileStream = new FileStream(sXmlPath, FileMode.Open, FileAccess.Read))
            {
                doc.Load(fileStream);
            }
            return doc;
        }
        public XmlNodeList getNodeList(XmlDocument oXml, string sNodePath)
        {
            return oXml.SelectNodes(sNodePath);
        }
        public XmlNode getNode(XmlDocument oXml, string sNodePath)
        {
            return oXml.SelectSingleNode(sNodePath);
        }
        public XmlNode getNode(XmlNode sNode, string sNodePath)
        {
            return sNode.SelectSingleNode(sNodePath);
        }
        /// <summary>
        /// Reads a text file and returns it as is, or decrypted when it carries a bracketed marker.
        /// The marker and the key are built from character codes. The key text is hashed with MD5,
        /// and the hex digest is the password given to Decrypt_TripleDES.
        /// </summary>
        public string getContentFileHTML(string sFilePath)
        {
            try
            {
                string sKey1 = "";
                string content = "";
                sKey1 = sKey1 + 14084;
                content = File.ReadAllText(sFilePath);

                sKey1 = System.Convert.ToChar(97).ToString();
                sKey1 += System.Convert.ToChar(98).ToString();
                sKey1 += System.Convert.ToChar(99).ToString();
                sKey1 = MD5(sKey1);
                // The marker is removed before decryption, so only the Base64 body is passed on.
                // Any failure is rethrown with the original message.
                string SearchFor = "[" + System.Convert.ToChar(69).ToString()
                                                    + System.Convert.ToChar(78).ToString()
                                                    + System.Convert.ToChar(67).ToString()
                                                    + System.Convert.ToChar(79).ToString()
                                                    + System.Convert.ToChar(68).ToString()
                                                    + System.Convert.ToChar(69).ToString()
                                                    + "]";
                if (content.Contains(SearchFor))
                {
                    content = content.Replace(SearchFor, "");
                    content = Decrypt_TripleDES(content, sKey1);


                }

                return content;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        /// Replaces every occurrence of the placeholder sCharPlace with sContentJoin. The
        /// replacement comes before the placeholder in the argument list.
        /// </summary>
        public string joinContentFileHTML(string sContentHTML, string sContentJoin, string sCharPlace)
        {
            return sContentHTML.Replace(sCharPlace, sContentJoin);
        }
        /// <summary>
        /// Same as joinContentFileHTML, with the search text before the replacement text.
        /// </summary>
        private string AddDataFromXmlToHTML(string strContent, string strFind, string strReplace)
        {
            return joinContentFileHTML(strContent, strReplace, strFind);
        }
        /// <summary>
        /// Variant without field-type checks, used by the four-argument AddFielDocPDF and by
        /// AddFieldToPDF. It applies the same special-field rules and also removes spaces from
        /// maLyDoGiaHan.
        /// </summary>
        public string AddFieldToContentHTML(PdfWriter writer, string sFieldName, string sFielValue, string scontentHTML)
        {
            try
            {
                string[] sarrFieldName = sFieldName.Split(strSpecialCharacter);
                string[] sarrFieldValue = sFielValue.Split(strSpecialCharacter);
                string sValue = "";
                
                for (int i = 0; i < sarrFieldValue.Length; i++)
                {
                    if (i < sarrFieldName.Length)
                    {
                        string sPositionHTML = "$" + sarrFieldName[i] + "$";
                        sValue = sarrFieldValue[i];
                        while (sValue.Contains("~"))
                        {
                            sValue = sValue.Replace("~", "");
                        }
                        if (sPositionHTML == "$nguoiKy$" && sValue.Trim() == "")
                        {
                            sValue = "kydientu";
                            sarrFieldValue[i] = sValue;
                        }
                        if (sPositionHTML == "$ngayKy$")
                        {
                            if (sValue.Trim() == "")
                            {
                                sValue = DateTime.Now.ToString("dd/MM/yyyy");
                                sarrFieldValue[i] = sValue;

                            }
                            else
                            {
                                while (sValue.IndexOf(" ") >= 0)
                                {
                                    sValue = sValue.Replace(" ", "");
                                }
                                sarrFieldValue[i] = sValue;
                            }
                        }
                            if (sPositionHTML == "$ngayKyText$")
                            {
                                if (sValue.Trim() == "")
                                {
                                    sValue = DateTime.Now.ToString("dd/MM/yyyy");
                                }
                            }
                            if(sPositionHTML =="$soLan$" && sValue.Trim()=="0")
                            {
                                sValue = "";
                                sarrFieldValue[i] = sValue;
                            }
                            if (sPositionHTML == "$giaHan$")
                            {
                                while (sValue.IndexOf(" ") >= 0)
                                {
                                    sValue = sValue.Replace(" ", "");
                                }
                                sarrFieldValue[i] = sValue;
                                if (sValue != "" && sValue != "X" && sValue != "x")
                                {
                                    throw new Exception("Lỗi trường gia hạn");
                                }
                            }
                            if(sPositionHTML== "$maLyDoGiaHan$")
                            {
                                while (sValue.IndexOf(" ") >= 0)
                                {
                                    sValue = sValue.Replace(" ", "");
                                }
                                sarrFieldValue[i] = sValue;
                            }
                        clsPDFUtil.pdfAddFieldWithValue(writer, sarrFieldName[i], sarrFieldValue[i], true);
                        scontentHTML = this.AddDataFromXmlToHTML(scontentHTML, sPositionHTML, sValue);
                    }
                }
                return scontentHTML;
            }
            catch (Exception ex)
            {
                SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi AddFieldToContentHTML:");
                throw;
            }
        }

        /// <summary>
        /// For example, StartupPath "C:\App" with KhaiThu false gives
        /// C:\App\Data\&lt;sMaSoThue&gt;\FilePDF\&lt;sNam&gt;.
        /// </summary>
        public string PathFolderPDF(string sMaSoThue, string sNam)
        {
            return StartupPath + 
                (KhaiThu ? @"\DataDemo\" : @"\Data\") + sMaSoThue + @"\FilePDF\" + sNam;
        }
        /// <summary>
        /// Creates the folder and any missing parents, and does nothing if the folder already
        /// exists.
        /// </summary>
        public void createFolder(string sPath)
        {
            if (!Directory.Exists(sPath))
            {
                Directory.CreateDirectory(sPath);
            }
        }
        public bool checkFile(string sPath)
        {
            return File.Exists(sPath);
        }
        /// <summary>
        /// Appends a PNG image at its pixel size to the end of a Word document's body, as an inline
        /// drawing in a new paragraph. The image part is added first, because the drawing refers to
        /// it through the relationship id from GetIdOfPart.
        /// </summary>
        public static void InsertAPicture(string document, string fileName)
        {
            using (WordprocessingDocument wordprocessingDocument =
                WordprocessingDocument.Open(document, true))
            {
                ImagePart imagePart =
                    wordprocessingDocument.MainDocumentPart.
                    AddImagePart(ImagePartType.Png);

                using (FileStream stream = new FileStream(fileName, FileMode.Open))
                {
                    imagePart.FeedData(stream);
                }
                long cx, cy;
                using (System.Drawing.Image picture = System.Drawing.Image.FromFile(fileName))
                {
                    // Converts pixels to EMUs at 96 DPI: 914400 EMU per inch divided by 96 gives
                    // 9525. A 200-pixel-wide image becomes 1,905,000 EMU.
                    cx = picture.Width * 9525L;
                    cy = picture.Height * 9525L;
                }
                string ext = "cx=\"" + cx + "\" cy=\"" + cy + "\"";
                // The drawing id is the count of image parts including the one just added, so
                // every call gives a new id.
                int id = wordprocessingDocument.MainDocumentPart.ImageParts.Count();
                wordprocessingDocument.MainDocumentPart.Document.Body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                    new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Drawing(
                    "<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">"
                    + "<wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><wp:extent " + ext + "/>"
                    + "<wp:docPr id=\"" + id + "\" name=\"Picture " + id + "\"/>"
                    + "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                    + "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:nvPicPr><pic:cNvPr id=\"0\" name=\"Picture\"/><pic:cNvPicPr/></pic:nvPicPr>"
                    + "<pic:blipFill><a:blip xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:embed=\"" + wordprocessingDocument.MainDocumentPart.GetIdOfPart(imagePart) + "\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
                    + "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext " + ext + "/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic>"
                    + "</a:graphicData></a:graphic></wp:inline></w:drawing>"))));
            }
        }

        /// <summary>
        /// Reads the signatures in the PDF and returns DN_MST of the last certificate of the last
        /// signature, or "" when there is no signature or that signature has no certificates.
        /// </summary>
        public static string GetMSTFromLastSignPdf(byte[] pdfContent)
        {
            Signature[] s = EVTAROUtilC.PDFUtil.GetSignaturesFromPdf(pdfContent);
            if (s.Length > 0)
            {
                if (s[s.Length - 1].Certificate.Length > 0)
                {
                    return s[s.Length - 1].Certificate[s[s.Length - 1].Certificate.Length - 1].DN_MST;
                }
            }
            return "";
        }
        /// <summary>
        /// Encrypts a UTF-8 string and returns Base64. It derives its key the same way as
        /// Decrypt_TripleDES, so the two methods reverse each other for the same key string.
        /// </summary>
        public string Encrypt_TripleDES(string value, string key)
        {
            try
            {
                TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();

                des.IV = new byte[8];

                PasswordDeriveBytes pdb = new PasswordDeriveBytes(key, new byte[0]);

                // Derives 128 bits, a 16-byte two-key TripleDES key, from the password with MD5.
                des.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);

                // The constructor argument is only an initial capacity, and the stream grows as
                // needed. An empty value makes it -1, so the constructor throws and the catch
                // rethrows.
                MemoryStream ms = new MemoryStream(value.Length * 2 - 1);

                CryptoStream encStream = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
                byte[] plainBytes = Encoding.UTF8.GetBytes(value);

                encStream.Write(plainBytes, 0, plainBytes.Length);
                encStream.FlushFinalBlock();

                // Sized to the full ciphertext: ms.Length - 1 + 1 equals ms.Length.
                byte[] encryptedBytes = new byte[Convert.ToInt32(ms.Length - 1) + 1];

                ms.Position = 0;
                ms.Read(encryptedBytes, 0, Convert.ToInt32(ms.Length));

                encStream.Close();

                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Reverses Encrypt_TripleDES. The value must be Base64, or FromBase64String throws, and a
        /// wrong key usually fails at FlushFinalBlock on the padding check. Both errors are
        /// rethrown with the original message.
        /// </summary>
        public string Decrypt_TripleDES(string value, string key)
        {
            try
            {
                TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();

                des.IV = new byte[8];

                PasswordDeriveBytes pdb = new PasswordDeriveBytes(key, new byte[0]);

                des.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);

                byte[] cryptoBytes = Convert.FromBase64String(value);

                MemoryStream ms = new MemoryStream(value.Length);

                CryptoStream decStream = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);

                decStream.Write(cryptoBytes, 0, cryptoBytes.Length);

                decStream.FlushFinalBlock();

                byte[] plainBytes = new byte[Convert.ToInt32(ms.Length - 1) + 1];

                ms.Position = 0;
                ms.Read(plainBytes, 0, Convert.ToInt32(ms.Length));

                decStream.Close();

                return (Encoding.UTF8.GetString(plainBytes));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Hashes the string's bytes in the system default encoding and returns the digest as 32
        /// lowercase hex characters without dashes.
        /// </summary>
        public string MD5(string s)
        {

            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.Default.GetBytes(s);
            string s1 = BitConverter.ToString(x.ComputeHash(bs));
            //thay dau '-' bang ""
            return s1.ToLower().Replace("-", "");
          
        }
        /// <summary>
        /// True when the D_40 cell's Value attribute is "1" after trimming. A missing cell or any
        /// load or parse error also returns true, and the error is logged.
        /// </summary>
        private bool isDaiLy(string headerPath)
        {
            XmlDocument xDoc = new XmlDocument();
            try
            {
                xDoc.Load(headerPath);
                XmlNode node = xDoc.SelectSingleNode("Envelope/Cells/Cell[@CellID ='D_40']");
                if (node != null)
                {
                    return node.Attributes["Value"].Value.Trim() == "1";
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                SignLog.ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi isDaiLy(" + headerPath + ")");
                return true;
            }
            finally
            {
                xDoc = null;
            }
        }
        /// <summary>
        /// Default length of one barcode, header included. Callers pass it as maxBarcodeLength, and
        /// CreateBarcode may shrink it for a single call.
        /// </summary>
        public static int maxBarCodeLength = 800;
        /// <summary>
        /// One PDF417 symbol's content. Value is a payload slice ending with "#", and Header is the
        /// prefix that AddImage edits with sequence numbers.
        /// </summary>
        public struct BarCodeImage
        {
            public string Value;
            public iTextSharp.text.Image img;
            //them 38 ky tu HeaderBarCode vao barcode header
            public string Header;
        }

        /// <summary>
        /// All barcodes for one 1-based PDF page.
        /// </summary>
        public struct PDFBarCodeValue
        {
            public int Page;
            public List<BarCodeImage> Value;
        }
        /// <summary>
        /// Splits the payload into slices of maxBarcodeLength minus the header length and spreads
        /// them over soTrang new pages. The entries are numbered after the pages already in
        /// barCodeValue. The header must be shorter than maxBarcodeLength, and soTrang must be
        /// positive, or the divisions fail.
        /// </summary>
        public static bool CreateBarcode(string barCode, string header, int maxBarcodeLength, int soTrang, ref List<PDFBarCodeValue> barCodeValue)
        {
            int soBarcode = 0;
            int[] soTrangBarcode = new int[soTrang];
            for (int i = 0; i < soTrang; i++)
            {
                soTrangBarcode[i] = 1;
            }
            int headerLen = header.Length;
            int barcodeLen = barCode.Length;
            // This is a ceiling division. Payload 3000 with header 100 and max 800 gives slices of
            // 700: 3000/700 is 4, 4*700 is less than 3000, so there are 5 barcodes.
            soBarcode = barcodeLen / (maxBarcodeLength - headerLen);
            if (soBarcode * (maxBarcodeLength - headerLen) < barcodeLen)
            {
                soBarcode++;
            }
            // If there are fewer barcodes than pages, the slice shrinks so each page gets exactly
            // one. Payload 1000 over 3 pages with header 100 gives (1000+2)/3 = 334, so the slices
            // are 334, 334 and 332.
            if (soBarcode < soTrang)
            {
                maxBarcodeLength = (barcodeLen + soTrang - 1) / soTrang + headerLen;
                soBarcode = soTrang;
            }
            else
            {
                // Otherwise the barcodes are shared evenly and the remainder goes to the first
                // pages. 5 barcodes on 2 pages give 3 and 2.
                int soBarcodeMoiTrang = soBarcode / soTrang;
                int soBarcodeDu = soBarcode - soBarcodeMoiTrang * soTrang;
                for (int i = 0; i < soTrang; i++)
                {
                    soTrangBarcode[i] = soBarcodeMoiTrang;
                }

                for (int i = 0; i < soBarcodeDu; i++)
                {
                    soTrangBarcode[i] = soTrangBarcode[i] + 1;
                }

            }
            // Page numbers continue from the existing entries. An appendix that follows 3 covered
            // pages starts at page 4.
            int soTrangDaCo = barCodeValue.Count;
            int n = 0;//so thu tu barcode
            for (int i = soTrangDaCo + 1; i <= soTrang + soTrangDaCo; i++)
            {
                PDFBarCodeValue iTransferBarCodeValue;
                iTransferBarCodeValue.Page = i;
                iTransferBarCodeValue.Value = new List<BarCodeImage>();

                string strBarCode = "";
                for (int j = 0; j < soTrangBarcode[i - 1 - soTrangDaCo]; j++)
                {

                    strBarCode = "";
                    for (int k = 0; k < maxBarcodeLength - headerLen; k++)
                    {

                        if ((n * (maxBarcodeLength - headerLen) + k) >= barcodeLen)
                        {
                            break;
                        }
                        strBarCode = strBarCode + barCode[n * (maxBarcodeLength - headerLen) + k];
                    }
                    n++;


                    BarCodeImage ibarCode = new BarCodeImage();
                    ibarCode.Value = strBarCode + "#";
                    // barCodeValue.Count grows only after a page is finished. So every barcode on
                    // the very first page of the first call gets the full header, and all later
                    // ones get at most its first 38 characters.
                    if (barCodeValue.Count == 0)
                    //let first barcode in full header
                    {
                        ibarCode.Header = header;
                    }
                    else
                        //lay 38 ky tu trong Header
                    {
                        if (header.Length > 38)
                        {
                            ibarCode.Header = header.Substring(0, 38);
                        }
                        else
                        {
                            ibarCode.Header = header;
                        }

                    }

                    iTransferBarCodeValue.Value.Add(ibarCode);

                }
                barCodeValue.Add(iTransferBarCodeValue);
            }
            return true;
        }
        /// <summary>
        /// Uses the outer XML of the first child of Envelope/BarCode as the header and of the
        /// second child as the payload. Any failure, such as a missing node, returns false and adds
        /// nothing.
        /// </summary>
        public static bool CreateBarcode(string xmlFile, int maxBarcodeLength, int soTrang, ref List<PDFBarCodeValue> barCodeValue)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(xmlFile);
                XmlNode xnl = xDoc.SelectSingleNode("Envelope/BarCode");
                string barCode = xnl.ChildNodes[1].OuterXml;
                string header = xnl.ChildNodes[0].OuterXml;
                return CreateBarcode(barCode, header, maxBarcodeLength, soTrang, ref barCodeValue);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Stamps the PDF417 barcodes onto their pages through temp.pdf in the current directory
        /// and then copies that file over fileName. It returns false on any error, and the original
        /// file is left as it was.
        /// </summary>
        public static bool AddImage(string fileName, List<PDFBarCodeValue> barCodeValue)
        {

            PdfReader reader = new PdfReader(fileName);
            FileStream fsTemp = null;
            try
            {
                fsTemp = new FileStream("temp.pdf", FileMode.Create);
                PdfStamper stamper = new PdfStamper(reader, fsTemp);

                int page = 1;
                int totalBarcode = 0;

                for (int i = 0; i < barCodeValue.Count; i++)
                {
                    totalBarcode += barCodeValue[i].Value.Count;
                }
                // The total barcode count, left-padded with zeros to three digits. 5 becomes
                // "005".
                string tb = totalBarcode.ToString();
                while (tb.Length < 3)
                {
                    tb = '0' + tb;
                }

                for (int i = 0; i < barCodeValue.Count; i++)
                {
                    PdfContentByte over = stamper.GetOverContent(barCodeValue[i].Page);
                    float w = reader.GetPageSizeWithRotation(barCodeValue[i].Page).Width;
                    float h = reader.GetPageSizeWithRotation(barCodeValue[i].Page).Height;
                    float imgW = 112;
                    float space = 40;
                    // The row starts count × (112 + 40) points left of the right edge inset. Each
                    // image is 112 wide with 40 between, so the last one ends 60 points from the
                    // right edge. On A4 portrait (595 wide) with two barcodes, they sit at x = 271
                    // and x = 423.
                    float narrowStart = barCodeValue[i].Value.Count * (imgW + space);
                    for (int j = 0; j < barCodeValue[i].Value.Count; j++)
                    {

                        string sp = page.ToString();
                        while (sp.Length < 3)
                        {
                            sp = "0" + sp;
                        }
                        page++;
                        string barcodeValue = barCodeValue[i].Value[j].Header;
                        // Header characters 32 to 37 are replaced by the running sequence number
                        // and the total. For the third of five barcodes that is "003005". The
                        // header must be at least 32 characters long, or Substring throws and the
                        // method returns false.
                        barcodeValue = barcodeValue.Substring(0, 32) + sp + tb + (barcodeValue.Length < 38 ? "" : barcodeValue.Substring(38));
                        BarcodePdf417 pdf417 = new BarcodePdf417();
                        // A fixed 32-row, 7-column layout keeps each symbol the same shape, and
                        // every symbol is then scaled to 112 × 50 points.
                        pdf417.Options = BarcodePdf417.PDF417_FIXED_RECTANGLE;
                        pdf417.CodeRows = 32;
                        pdf417.CodeColumns = 7;
                        pdf417.SetText(barcodeValue + barCodeValue[i].Value[j].Value);
                        
                        iTextSharp.text.Image img = pdf417.GetImage();
                        img.ScaleAbsolute(imgW, 50);
                        img.SetAbsolutePosition(w - 20 - narrowStart, h - 4 - img.ScaledHeight);
                        over.AddImage(img);
                        narrowStart = narrowStart - img.ScaledWidth - space;
                    }
                    over.ClosePath();
                }

                // The stamper must be closed and both streams released before temp.pdf is copied
                // back, or the copy would read an unfinished file.
                stamper.Close();
                fsTemp.Dispose();
                reader.Close();
                System.IO.File.Copy("temp.pdf", fileName, true);
                return true;
            }
            catch
            {
                if (fsTemp != null)
                {
                    fsTemp.Dispose();
                }
                reader.Close();
                return false;
            }

        }
        /// <summary>
        /// Draws an image on page pageNumber of fileName, scaled down to fit 50 points inside the
        /// page edges. If the file has fewer pages, a page carrying tenHD is appended first. Work
        /// goes through temp.pdf and temp1.pdf in the current directory, and false is returned on
        /// any error.
        /// </summary>
        public static bool AddImageMauHD(string fontPath, string fileName, int pageNumber, string pathIMG, string tenHD)
        {
            PdfReader reader = new PdfReader(fileName);
            FileStream fsTemp = null;
            try
            {
                fsTemp = new FileStream("temp.pdf", FileMode.Create);
                PdfStamper stamper = new PdfStamper(reader, fsTemp);
                // The current stamper is closed, and the reader and stamper are rebuilt on
                // temp1.pdf, which has the new last page, so GetOverContent can reach pageNumber.
                // This assumes the file is short by exactly one page.
                if (reader.NumberOfPages < pageNumber)
                {
                    AddNewPageWithText(fontPath, "temp1.pdf", fileName, tenHD);
                    stamper.Close();
                    reader.Close();
                    reader = new PdfReader("temp1.pdf");
                    fsTemp.Dispose();
                    stamper = new PdfStamper(reader, fsTemp = new FileStream("temp.pdf", FileMode.Create));
                }
                PdfContentByte over = stamper.GetOverContent(pageNumber);
                float w = reader.GetPageSizeWithRotation(pageNumber).Width;
                float h = reader.GetPageSizeWithRotation(pageNumber).Height;
                float width = w - 100;
                float height = h - 100;
                iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(pathIMG);
                float wImg = img.ScaledWidth;
                float hImg = img.ScaledHeight;
                float percentW = 100;
                float percentH = 100;
                // Scales by the smaller of the two percentages, so the aspect ratio is kept. On A4
                // portrait the room is 495 × 742; an image 990 × 500 gives 50% width and 100%
                // height, so it is drawn at 50%.
                if (wImg >= width)
                {
                    percentW = (100 * width) / wImg;
                }
                if (hImg >= height)
                {
                    percentH = (100 * height) / hImg;
                }

                if (percentH < percentW)
                    img.ScalePercent(percentH);
                else
                    img.ScalePercent(percentW);

                // The image is placed 50 points from the left and bottom edges of the page size
                // held by the stamper's document.
                img.SetAbsolutePosition(over.PdfDocument.PageSize.Left + 50, over.PdfDocument.PageSize.Bottom + 50);
                over.AddImage(img);
                over.ClosePath();

                stamper.Close();
                fsTemp.Dispose();
                reader.Close();
                System.IO.File.Copy("temp.pdf", fileName, true);
                return true;
            }
            catch
            {
                if (fsTemp != null)
                {
                    fsTemp.Dispose();
                }
                reader.Close();
                return false;
            }

        }

        /// <summary>
        /// Copies every page of sourceFile into destinationFile and then adds one more page with
        /// text in bold 15-point type. The font is loaded from fontPath with Identity-H encoding
        /// and is not embedded.
        /// </summary>
        public static void AddNewPageWithText(string fontPath, string destinationFile, string sourceFile, string text)
        {
            try
            {
                PdfReader reader = new PdfReader(sourceFile);

                int n = reader.NumberOfPages;

                Document document = new Document(reader.GetPageSizeWithRotation(1));
                FileStream fsDest = new FileStream(destinationFile, FileMode.Create);
                PdfWriter writer = PdfWriter.GetInstance(document, fsDest);
                PageEventHelper PageEventHelper = new PageEventHelper();
                writer.PageEvent = PageEventHelper;
                document.Open();

                PdfContentByte cb = writer.DirectContent;

                for (int i = 0; i < n; )
                {
                    i++;
                    document.SetPageSize(reader.GetPageSizeWithRotation(i));

                    document.NewPage();


                    PdfImportedPage page = writer.GetImportedPage(reader, i);
                    int rotation = reader.GetPageRotation(i);
                    // Pages rotated 90 or 270 degrees are placed with a transform that turns the
                    // imported page and shifts it up by the page height, so that it lands inside
                    // the rotated page size.
                    if (rotation == 90 || rotation == 270)
                    {
                        cb.AddTemplate(page, 0, -1, 1, 0, 0, reader.GetPageSizeWithRotation(i).Height);
                    }
                    else
                    {
                        cb.AddTemplate(page, 1, 0, 0, 1, 0, 0);
                    }
                }

                iTextSharp.text.Font font1 = new iTextSharp.text.Font(BaseFont.CreateFont(
                 fontPath, BaseFont.IDENTITY_H,
                BaseFont.NOT_EMBEDDED), 15, iTextSharp.text.Font.BOLD, BaseColor.Black);
                Paragraph pradd = new Paragraph(0, new iTextSharp.text.Chunk("" + text + "\n", font1));
                document.NewPage();
                document.SetPageSize(PageSize.A4);
                document.Add(pradd);
                document.Add(new Chunk());
                document.Close();
                fsDest.Dispose();
                reader.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                throw;
            }
        }
        //hàm kiểm tra (jpg, bmp, jpeg, gif, png, tiff) hay PDF
        private static bool checkPictureFormat(string strPath)
        {
            try
            {
                // Any file whose extension is not .pdf, in any case, counts as a picture. An
                // invalid path makes FileInfo throw, and the file is then treated as a PDF to
                // merge.
                FileInfo f = new FileInfo(strPath);
                if (f.Extension.ToUpper().Equals(".PDF"))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Writes only the listed 1-based pages of the source PDF, in document order, to a new file
        /// at outputPdfPath.
        /// </summary>
        private static void AppendToDocument(string sourcePdfPath, string outputPdfPath, List<int> neededPages)
        {
            FileStream fs = new FileStream(
              sourcePdfPath,
              FileMode.Open);

            Document pdfDoc = new Document();
            PdfCopy pdfConc = new PdfCopy(pdfDoc,
              new FileStream(outputPdfPath, FileMode.Create));
            pdfDoc.Open();

            var reader = new PdfReader(fs);
            // SelectPages narrows the reader to the listed pages, which are then renumbered from
            // 1, so the loop imports exactly those pages.
            reader.SelectPages(neededPages);

            for (int i = 1; i <= reader.NumberOfPages; i++) pdfConc.AddPage(pdfConc.GetImportedPage(reader, i));
            reader.Close();

            pdfDoc.Close();
        }
        #endregion
    }
}
