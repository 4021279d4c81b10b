/*
 * Builds XML envelopes for messages to businesses and to the tax side, plus the status texts,
 * certificate checks, base64 and string helpers those flows use. The template-based builders load
 * fileTemplate and fill Body/Content in one of two ways: with the caller's message as raw XML, or
 * with a notice built from MSG_TVAN_THONGBAO.xml in the same folder. They then stamp a fresh GUID
 * message id, identities, type, function, reference and a creation time into the Header. On
 * request, a PDF from ESignLibrary signed with pfxPath and pfxPass is embedded as base64 in the
 * notice. CertsFolder is shared state that every certificate path starts with.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using NLog;
using TVAN.Common;
namespace CommonLog
{
    public class TVANUtility
    {
        /// <summary>
        /// Written into From/identity of every envelope sent back to a business by the
        /// Envelope_TraVe and Envelope_Ket_Qua builders.
        /// </summary>
        public static string TVANIdentity = "TVAN";
        public static string TCTIdentity = "TCT";
        public static string AppPath = "";
        /// <summary>
        /// Joined directly to certificate file names with no separator added, so it must end in a
        /// path separator, e.g. C:\certs\ plus TCT.cer gives C:\certs\TCT.cer.
        /// </summary>
        public static string CertsFolder = "";
        /// <summary>
        /// pfxPath and pfxPass are handed to ESign.CreateTVAN_TO_DN_PDF to sign every attached
        /// result PDF; the builders read them at call time, so changes apply to the next envelope.
        /// </summary>
        public static string pfxPath = @"D:\Projects\TVAN\TVANGATE\Cetificate\Binh An.pfx";
        public static string pfxPass = "<PFX_PASSWORD>";

        #region Hàm khung bên ngoài

        /// <summary>
        /// Hàm tạo nội dung thông tin trả trả về cho người người dùng khi gặp lỗi hệ thống.
        /// </summary>
        /// <param name="MessageReference">Phải đủ 5 ký tự. Vì lúc ghi log lên DB nó lấy Left 5 ký tự đầu chưa mã GD</param>
        /// <param name="strError">Nội dung lỗi để thông báo cho người dùng biết.</param>
        /// <param name="ex">Thông tin lỗi Exception để trả chi tiết lên màn hình.</param>
        /// <returns></returns>
        public static string SystemError(string MessageReference, string strError, Exception ex)
        {
            // Builds a Root element flagged Err='yes:system' and TrangThai='no' whose text is
            // strError, then ex.Message, then ex.StackTrace, separated by rule lines. Only the two
            // exception parts pass through XMLData, so strError is inserted as given. ex must be
            // non-null and carry a stack trace, because XMLData trims its argument.
            string MessageContent = null;
            //Khởi tạo MSG trả về dạng System Error
            MessageContent = "<Root Err='yes:system' TrangThai='no'>";
            //Thông báo lỗi cho người dùng
            MessageContent += (strError + Environment.NewLine + "========================" + Environment.NewLine + XMLData(ex.Message));
            //Thông báo chi tiết hơn khi có lỗi cho người dùng
            MessageContent += (Environment.NewLine + "========================" + Environment.NewLine + XMLData(ex.StackTrace));
            MessageContent += ("</Root>");
            return MessageContent;
        }
        /// <summary>
        /// Tạo envelope gửi lên KDT
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="message"></param>
        /// <param name="typein"></param>
        /// <param name="functionin"></param>
        /// <returns></returns>
        public static string Envelope_KDT(string reference, string message, string typein, string functionin)
        {
            // Builds the envelope by plain string concatenation. reference, typein and functionin
            // are inserted unescaped, and message goes into Content verbatim, so it must already
            // be a well-formed XML fragment. From and To are left empty, and the send and receive
            // applications are fixed.
            string template = null;
            string templateDir = null;
            string gMessageID = null;

            // A new GUID per call, so two envelopes built for the same reference still get
            // distinct message ids.
            gMessageID = Guid.NewGuid().ToString();
            template = "<?xml version='1.0'?>";
            template += "<Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>";
            template += "<Header>";
            template += "<Reference>";
            template += "<version>1.00</version>";
            template += "<messageId>" + gMessageID + "</messageId>";
            template += "<VAN>VAN</VAN>";
            template += "</Reference>";
            template += "<From>";
            template += "<name></name>";
            template += "<identity></identity>";
            template += "</From>";
            template += "<To>";
            template += "<name></name>";
            template += "<identity></identity>";
            template += "</To>";
            template += "<Subject>";
            template += "<type>" + typein + "</type>";
            template += "<function>" + functionin + "</function>";
            template += "<reference>" + reference + "</reference>";
            template += "<sendApplication>ECUS_KD</sendApplication>";
            template += "<receiveApplication>HQ-TQDT2005</receiveApplication>";
            template += "</Subject>";
            template += "</Header>";
            template += "<Body>";
            template += "<Content>";
            template += message;
            template += "</Content>";
            template += "</Body>";
            template += "</Envelope>";

            return template;
        }

        /// <summary>
        /// Converts type and function to their decimal text and delegates. An int's text never
        /// begins with ';', so calls through this overload never match the notice type codes and
        /// always get message placed as raw XML.
        /// </summary>
        public static string Envelope_TraVe_TVAN_TO_DN(string fileTemplate, string toRef, string toMST, string message, int typein, int functionin)
        {
            return Envelope_TraVe_TVAN_TO_DN(fileTemplate, toRef, toMST, message, typein.ToString(), functionin.ToString());
        }

        public static string CreateContentTHONGBAO_MSG_TVAN_TO_DN(string fileTemplate, string toRef, string functionin, string content)
        {
            // Loads the notice template and fills four nodes under its Declaration root. Each node
            // must exist in the template, otherwise SelectSingleNode returns null and the
            // assignment throws.
            XmlDocument template = new XmlDocument();
            template.Load(fileTemplate);
            
            template.SelectSingleNode("Declaration/reference").InnerText = toRef;
            template.SelectSingleNode("Declaration/function").InnerText = functionin;

            // Issue time is local time in dd/MM/yyyy HH:mm:ss form, with a 24-hour clock.
            template.SelectSingleNode("Declaration/issue").InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            // Setting InnerText escapes the content, so markup in the message is carried as text,
            // not as elements.
            template.SelectSingleNode("Declaration/AdditionalInformation/content").InnerText = content;

            // Returned as serialized XML so callers can drop it into an envelope's Content through
            // InnerXml.
            return template.InnerXml;
        }
        public static string Envelope_TraVe_TVAN_TO_DN(string fileTemplate, string toRef, string toMST, string message, string typein, string functionin)
        {
            return Envelope_TraVe_TVAN_TO_DN(fileTemplate, toRef, toMST, message, typein, functionin, false);
        }
        /// <summary>
        /// Loads the envelope template, chooses the body, then stamps the header. For the notice
        /// type codes, the body becomes a notice built from MSG_TVAN_THONGBAO.xml next to
        /// fileTemplate, with message as its content text. For any other typein, message is parsed
        /// in as raw XML. Only typein ";100" with attachTVANFile set adds a signed result PDF.
        /// </summary>
        public static string Envelope_TraVe_TVAN_TO_DN(string fileTemplate, string toRef, string toMST, string message, string typein, string functionin, bool attachTVANFile)
        {
            string gMessageID = null;

            gMessageID = Guid.NewGuid().ToString();
            XmlDocument template = new XmlDocument();
            template.Load(fileTemplate);
            FileInfo fInfo = new FileInfo(fileTemplate);
            // Header is captured before the body is replaced; the body edits touch only
            // Body/Content, so this reference stays valid.
            XmlNode Header = template.SelectSingleNode("Envelope/Header");


            // Exact string match with the leading semicolon included; "100" without it falls to
            // the raw-message branch.
            if (typein == ";100" 
                || typein == ";102" 
                || typein == ";103" 
                || typein == ";104" 
                || typein == ";999" 
                || typein == ";888" 
                || typein == ";777"
                )
            {
                template.SelectSingleNode("Envelope/Body/Content").InnerXml = CreateContentTHONGBAO_MSG_TVAN_TO_DN(fInfo.Directory.FullName + "\\MSG_TVAN_THONGBAO.xml", toRef, functionin, message);

                #region Dinh kem file HTML theo thong bao

                // Both operands of & are evaluated; the PDF is built only when typein is ";100"
                // and the caller asked for it.
                if (typein == ";100" & attachTVANFile)
                {
                    //Attach them file html
                    string content_base64 = "";

                    FileInfo file = new FileInfo(fileTemplate);
                    // The HTML layout for the PDF is KetQua.htm, in the same folder as the
                    // envelope template.
                    string htmlFile = file.DirectoryName + @"\KetQua.htm";
                    ESignLibrary.TVAN_To_DN_Pdf objPdf = new ESignLibrary.TVAN_To_DN_Pdf();
                    objPdf.htmlFile = htmlFile;
                    // toRef must be non-null here because of ToUpper; the header keeps its
                    // original casing.
                    objPdf.maGD = toRef.ToUpper();
                    objPdf.maLoaiGD = functionin;
                    objPdf.ngayTN = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                    objPdf.noiDungGD = "";
                    // Maps the four-digit function code to the description printed in the PDF. An
                    // unlisted code leaves the description empty rather than failing.
                    switch (functionin)
                    {
                        case "0001":
                            objPdf.noiDungGD = "Đăng ký sử dụng dịch vụ T-VAN";
                            break;
                        case "0002":
                            objPdf.noiDungGD = "Đăng ký hồ sơ khai thuế nộp qua dịch vụ T-VAN";
                            break;
                        case "0003":
                            objPdf.noiDungGD = "Đăng ký thay đổi chứng thư số";
                            break;
                        case "0004":
                            objPdf.noiDungGD = "Đăng ký hồ sơ khai thuế ngừng nộp qua dịch vụ T-VAN";
                            break;
                        case "0005":
                            objPdf.noiDungGD = "Đăng ký ngừng sử dụng dịch vụ T-VAN";
                            break;
                        case "0006":
                            objPdf.noiDungGD = "Nộp hồ sơ khai thuế";
                            break;
                        case "0007":
                            objPdf.noiDungGD = "Nộp hồ sơ đính kèm hồ sơ khai thuế";
                            break;

                    }
                    objPdf.tIN = toMST;
                    objPdf.fullName = "";
                    // The returned bytes are base64-encoded so they can sit as text in the content
                    // element declared as bin.base64.
                    byte[] dataPdf = ESignLibrary.ESign.CreateTVAN_TO_DN_PDF(objPdf, pfxPath, pfxPass);
                    content_base64 = EncodeByte(dataPdf);

                    #region attach file


                    // The Content set above came from the notice template, whose root is
                    // Declaration, so this node exists only on this branch. The attachment block
                    // is appended as text after its existing children and then reparsed.
                    XmlNode nodeDec = template.SelectSingleNode("Envelope/Body/Content/Declaration");
                    string nodeText = nodeDec.InnerXml;
                    nodeText += "<AttachDocuments>";
                    nodeText += "<AttachDocumentItem>";
                    nodeText += "<sequence>1</sequence>";
                    nodeText += "<issuer>811</issuer>";
                    // In this overload, issuer, issue date and reference are fixed literals; the
                    // nine-argument overload fills them with TVANService, today's date and a new
                    // GUID.
                    nodeText += "<issue>2011-02-19</issue>";
                    nodeText += "<reference>111</reference>";
                    nodeText += "<description>1</description>";
                    nodeText += "<AttachedFiles>";
                    nodeText += "<AttachedFile>";
                    nodeText += "<fileName>ThongBaoKetQua</fileName>";
                    nodeText += "<content xmlns:dt=\"urn:schemas-microsoft-com:datatypes\" dt:dt=\"bin.base64\">";
                    nodeText += content_base64;
                    nodeText += "</content>";
                    nodeText += "<description>1</description>";
                    nodeText += "</AttachedFile>";
                    nodeText += "</AttachedFiles>";
                    nodeText += "</AttachDocumentItem>";
                    nodeText += "</AttachDocuments>";
                    // Reassigning InnerXml reparses the whole string and replaces all Declaration
                    // children.
                    template.SelectSingleNode("Envelope/Body/Content/Declaration").InnerXml = nodeText;
                    #endregion
                }
                #endregion
            }
            else
            {
                //Trả về dữ liệu bình thường
                template.SelectSingleNode("Envelope/Body/Content").InnerXml = message;
            }

            // Header values are set after the body and override any template defaults; every path
            // must exist in the template or the assignment throws.
            Header.SelectSingleNode("Reference/messageId").InnerText = gMessageID;

            Header.SelectSingleNode("From/identity").InnerText = TVANIdentity;
            // The receiving business is identified by its tax code toMST.
            Header.SelectSingleNode("To/identity").InnerText = toMST;
            Header.SelectSingleNode("Subject/type").InnerText = typein;
            Header.SelectSingleNode("Subject/function").InnerText = functionin;
            Header.SelectSingleNode("Subject/reference").InnerText = toRef;
            // The creation time uses dd/MM/yyyy HH:mm:ss here, while Envelope_TVAN_TO_THUE writes
            // yyyy-MM-dd HH:mm:ss.
            template.SelectSingleNode("Envelope/Header/SendApplication/createMessageIssue").InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");


            return template.InnerXml;
        }
        /// <summary>
        /// Same flow as the seven-argument overload, with three differences. Only ";100", ";102",
        /// ";103" and ";104" build a notice, so ";999", ";888" and ";777" get message as raw XML
        /// here. The separate function argument, not functionin, picks the PDF's transaction type
        /// and description. toName is printed as the PDF's full name.
        /// </summary>
        public static string Envelope_TraVe_TVAN_TO_DN(string fileTemplate, string toRef, string toMST, string message, string typein, string functionin, string function, string toName, bool attachTVANFile)
        {
            string gMessageID = null;

            gMessageID = Guid.NewGuid().ToString();
            XmlDocument template = new XmlDocument();
            template.Load(fileTemplate);
            FileInfo fInfo = new FileInfo(fileTemplate);
            XmlNode Header = template.SelectSingleNode("Envelope/Header");

            if (typein == ";100" 
                || typein == ";102" 
                || typein == ";103" 
                || typein == ";104"
                )
            {
                template.SelectSingleNode("Envelope/Body/Content").InnerXml = CreateContentTHONGBAO_MSG_TVAN_TO_DN(fInfo.Directory.FullName + "\\MSG_TVAN_THONGBAO.xml", toRef, functionin, message);

                #region Dinh kem file HTML theo thong bao

                if (typein == ";100" & attachTVANFile)
                {
                    //Attach them file html
                    string content_base64 = "";

                    FileInfo file = new FileInfo(fileTemplate);
                    string htmlFile = file.DirectoryName + @"\KetQua.htm";
                    ESignLibrary.TVAN_To_DN_Pdf objPdf = new ESignLibrary.TVAN_To_DN_Pdf();
                    objPdf.htmlFile = htmlFile;
                    objPdf.maGD = toRef.ToUpper();
                    // function drives the PDF, while functionin still fills the notice and the
                    // header, so the two may differ.
                    objPdf.maLoaiGD = function;
                    // Receipt date only, without the time that the seven-argument overload adds.
                    objPdf.ngayTN = DateTime.Now.ToString("dd/MM/yyyy");
                    objPdf.noiDungGD = "";
                    switch (function)
                    {
                        case "0001":
                            objPdf.noiDungGD = "Đăng ký sử dụng dịch vụ T-VAN";
                            break;
                        case "0002":
                            objPdf.noiDungGD = "Đăng ký hồ sơ khai thuế nộp qua dịch vụ T-VAN";
                            break;
                        case "0003":
                            objPdf.noiDungGD = "Đăng ký thay đổi chứng thư số";
                            break;
                        case "0004":
                            objPdf.noiDungGD = "Đăng ký hồ sơ khai thuế ngừng nộp qua dịch vụ T-VAN";
                            break;
                        case "0005":
                            objPdf.noiDungGD = "Đăng ký ngừng sử dụng dịch vụ T-VAN";
                            break;
                        case "0006":
                            objPdf.noiDungGD = "Nộp hồ sơ khai thuế";
                            break;
                        case "0007":
                            objPdf.noiDungGD = "Nộp hồ sơ đính kèm hồ sơ khai thuế";
                            break;
                        // Code "20" is recognised only here and in
                        // Envelope_Ket_Qua_Cuc_Thue_TO_DN.
                        case "20":
                            objPdf.noiDungGD = "Nộp hồ sơ/tài liệu/công văn";
                            break;
                    }
                    objPdf.tIN = toMST;
                    objPdf.fullName = toName;
                    byte[] dataPdf = ESignLibrary.ESign.CreateTVAN_TO_DN_PDF(objPdf, pfxPath, pfxPass);
                    content_base64 = EncodeByte(dataPdf);

                    #region attach file


                    XmlNode nodeDec = template.SelectSingleNode("Envelope/Body/Content/Declaration");
                    string nodeText = nodeDec.InnerXml;
                    nodeText += "<AttachDocuments>";
                    nodeText += "<AttachDocumentItem>";
                    nodeText += "<sequence>1</sequence>";
                    nodeText += "<issuer>TVANService</issuer>";
                    nodeText += "<issue>" + DateTime.Now.ToString("dd/MM/yyyy") + "</issue>";
                    // A fresh GUID per attachment, distinct from the envelope's messageId
                    // generated at the start.
                    nodeText += "<reference>" + Guid.NewGuid().ToString() + "</reference>";
                    nodeText += "<description>1</description>";
                    nodeText += "<AttachedFiles>";
                    nodeText += "<AttachedFile>";
                    nodeText += "<fileName>ThongBaoKetQua</fileName>";
                    nodeText += "<content xmlns:dt=\"urn:schemas-microsoft-com:datatypes\" dt:dt=\"bin.base64\">";
                    nodeText += content_base64;
                    nodeText += "</content>";
                    nodeText += "<description>1</description>";
                    nodeText += "</AttachedFile>";
                    nodeText += "</AttachedFiles>";
                    nodeText += "</AttachDocumentItem>";
                    nodeText += "</AttachDocuments>";

                    template.SelectSingleNode("Envelope/Body/Content/Declaration").InnerXml = nodeText;
                    #endregion
                }
                #endregion
            }
            else
            {
                //Trả về dữ liệu bình thường
                template.SelectSingleNode("Envelope/Body/Content").InnerXml = message;
            }


            Header.SelectSingleNode("Reference/messageId").InnerText = gMessageID;

            Header.SelectSingleNode("From/identity").InnerText = TVANIdentity;
            Header.SelectSingleNode("To/identity").InnerText = toMST;
            Header.SelectSingleNode("Subject/type").InnerText = typein;
            Header.SelectSingleNode("Subject/function").InnerText = functionin;
            Header.SelectSingleNode("Subject/reference").InnerText = toRef;
            template.SelectSingleNode("Envelope/Header/SendApplication/createMessageIssue").InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            return template.InnerXml;
        }


        /// <summary>
        /// Builds a result envelope for a business regardless of typein. The body is always a
        /// notice from MSG_TVAN_THONGBAO.xml. A PDF laid out from KetQuaCucThue.htm is attached
        /// whenever attachTVANFile is set. AdditionalInformation always ends with resultCode 02,
        /// resultText Đã tiếp nhận, and empty errorCode, errorText and name.
        /// </summary>
        public static string Envelope_Ket_Qua_Cuc_Thue_TO_DN(string fileTemplate, string noiDungGD, string toRef, string toMST, string message, string typein, string functionin, string function, string toName, bool attachTVANFile)
        {
            string gMessageID = null;

            gMessageID = Guid.NewGuid().ToString();
            XmlDocument template = new XmlDocument();
            template.Load(fileTemplate);
            FileInfo fInfo = new FileInfo(fileTemplate);
            XmlNode Header = template.SelectSingleNode("Envelope/Header");

            // Unlike the Envelope_TraVe builders, no type check guards this step.
            template.SelectSingleNode("Envelope/Body/Content").InnerXml = CreateContentTHONGBAO_MSG_TVAN_TO_DN(fInfo.Directory.FullName + "\\MSG_TVAN_THONGBAO.xml", toRef, functionin, message);

            #region Dinh kem file HTML theo thong bao

            if (attachTVANFile)
            {
                //Attach them file html
                string content_base64 = "";

                FileInfo file = new FileInfo(fileTemplate);
                string htmlFile = file.DirectoryName + @"\KetQuaCucThue.htm";
                ESignLibrary.Thue_To_DN_Pdf objPdf = new ESignLibrary.Thue_To_DN_Pdf();
                objPdf.htmlFile = htmlFile;
                objPdf.maGD = toRef.ToUpper();
                objPdf.maLoaiGD = function;
                objPdf.ngayTN = DateTime.Now.ToString("dd/MM/yyyy");
                objPdf.noiDungGD = "";
                switch (function)
                {
                    case "0001":
                        objPdf.noiDungGD = "Đăng ký sử dụng dịch vụ T-VAN";
                        break;
                    case "0002":
                        objPdf.noiDungGD = "Đăng ký hồ sơ khai thuế nộp qua dịch vụ T-VAN";
                        break;
                    case "0003":
                        objPdf.noiDungGD = "Đăng ký thay đổi chứng thư số";
                        break;
                    case "0004":
                        objPdf.noiDungGD = "Đăng ký hồ sơ khai thuế ngừng nộp qua dịch vụ T-VAN";
                        break;
                    case "0005":
                        objPdf.noiDungGD = "Đăng ký ngừng sử dụng dịch vụ T-VAN";
                        break;
                    case "0006":
                        objPdf.noiDungGD = "Nộp hồ sơ khai thuế";
                        break;
                    case "0007":
                        objPdf.noiDungGD = "Nộp hồ sơ đính kèm hồ sơ khai thuế";
                        break;
                    case "20":
                        objPdf.noiDungGD = "Nộp hồ sơ/tài liệu/công văn";
                        break;
                }
                objPdf.noiDungGD = noiDungGD;
                // The PDF records a fixed accepted result, code 02 with no error, matching the
                // values written into AdditionalInformation below.
                objPdf.maketquaGD = "02";
                objPdf.ketquaGD = "Đã tiếp nhận";
                objPdf.maloiGD = "";
                objPdf.motaloiGD = "";
                objPdf.tIN = toMST;
                objPdf.fullName = toName;
                byte[] dataPdf = ESignLibrary.ESign.CreateTVAN_TO_DN_PDF(objPdf, pfxPath, pfxPass);
                content_base64 = EncodeByte(dataPdf);

                #region attach file


                XmlNode nodeDec = template.SelectSingleNode("Envelope/Body/Content/Declaration");
                string nodeText = nodeDec.InnerXml;
                nodeText += "<AttachDocuments>";
                nodeText += "<AttachDocumentItem>";
                nodeText += "<sequence>1</sequence>";
                nodeText += "<issuer>TVANService</issuer>";
                nodeText += "<issue>" + DateTime.Now.ToString("dd/MM/yyyy") + "</issue>";
                nodeText += "<reference>" + Guid.NewGuid().ToString() + "</reference>";
                nodeText += "<description>1</description>";
                nodeText += "<AttachedFiles>";
                nodeText += "<AttachedFile>";
                nodeText += "<fileName>ThongBaoKetQua</fileName>";
                nodeText += "<content xmlns:dt=\"urn:schemas-microsoft-com:datatypes\" dt:dt=\"bin.base64\">";
                nodeText += content_base64;
                nodeText += "</content>";
                nodeText += "<description>1</description>";
                nodeText += "</AttachedFile>";
                nodeText += "</AttachedFiles>";
                nodeText += "</AttachDocumentItem>";
                nodeText += "</AttachDocuments>";

                template.SelectSingleNode("Envelope/Body/Content/Declaration").InnerXml = nodeText;
                #endregion
            }
            #endregion


            Header.SelectSingleNode("Reference/messageId").InnerText = gMessageID;

            Header.SelectSingleNode("From/identity").InnerText = TVANIdentity;
            Header.SelectSingleNode("To/identity").InnerText = toMST;
            Header.SelectSingleNode("Subject/type").InnerText = typein;
            Header.SelectSingleNode("Subject/function").InnerText = functionin;
            Header.SelectSingleNode("Subject/reference").InnerText = toRef;
            template.SelectSingleNode("Envelope/Header/SendApplication/createMessageIssue").InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            //Thêm mã kết quả 02 vào xml
            if (template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/resultCode") == null)
            {
                // Missing result fields are appended empty under AdditionalInformation so the
                // assignments below always find them. Fields already in the notice template are
                // reused, so none is duplicated. AdditionalInformation itself must exist, which
                // CreateContentTHONGBAO_MSG_TVAN_TO_DN also requires.
                template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation").AppendChild(template.CreateNode(XmlNodeType.Element, "resultCode", null));
            }
            if (template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/resultText") == null)
            {
                template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation").AppendChild(template.CreateNode(XmlNodeType.Element, "resultText", null));
            }
            if (template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/errorCode") == null)
            {
                template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation").AppendChild(template.CreateNode(XmlNodeType.Element, "errorCode", null));
            }
            if (template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/errorText") == null)
            {
                template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation").AppendChild(template.CreateNode(XmlNodeType.Element, "errorText", null));
            }
            if (template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/name") == null)
            {
                template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation").AppendChild(template.CreateNode(XmlNodeType.Element, "name", null));
            }

            // Overwrites whatever the template held, so every envelope from this method reports
            // the same accepted status.
            template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/resultCode").InnerText = "02";
            template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/resultText").InnerText = "Đã tiếp nhận";
            template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/errorCode").InnerText = "";
            template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/errorText").InnerText = "";
            template.SelectSingleNode("Envelope/Body/Content/Declaration/AdditionalInformation/name").InnerText = "";

            return template.InnerXml;
        }

        /// <summary>
        /// Wraps message, unchanged and parsed as raw XML, in the template for the tax side. Sender
        /// and receiver identities come from the caller instead of TVANIdentity, and the creation
        /// time uses yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static string Envelope_TVAN_TO_THUE(string fileTemplate, string reference, string message, string fromMSG, string toMSG, string typein, string functionin)
        {
            string gMessageID = null;

            gMessageID = Guid.NewGuid().ToString();
            XmlDocument template = new XmlDocument();
            template.Load(fileTemplate);
            XmlNode Header = template.SelectSingleNode("Envelope/Header");

            template.SelectSingleNode("Envelope/Body/Content").InnerXml = message;

            Header.SelectSingleNode("Reference/messageId").InnerText = gMessageID;

            Header.SelectSingleNode("From/identity").InnerText = fromMSG;
            Header.SelectSingleNode("To/identity").InnerText = toMSG;
            // typein and functionin are already strings; ToString returns them unchanged and
            // throws if they are null.
            Header.SelectSingleNode("Subject/type").InnerText = typein.ToString();
            Header.SelectSingleNode("Subject/function").InnerText = functionin.ToString();
            Header.SelectSingleNode("Subject/reference").InnerText = reference;
            template.SelectSingleNode("Envelope/Header/SendApplication/createMessageIssue").InnerText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            return template.InnerXml;
        }

        /// <summary>
        /// These response helpers return fixed status texts for the sender; only
        /// ResponseInvalidTrust2Cert and LoiSaiFunction build their text from an argument.
        /// </summary>
        public static string DaNhanDuocMSG(string reference)
        {
            return "TVAN-Bình An thông báo: Đang xử lý";
        }

        public static string DaXuLyMSG(string reference)
        {
            return "TVAN đã xử lý xong. Message hợp lệ.";
        }

        public static string ChuaCoPhanHoi(string reference)
        {
            return "Chưa có phản hồi.";
        }

        public static string ResponseInvalidMST(string strX)
        {
            //Thuế trả lại thông tin này
            return "Chữ ký số chưa đăng ký với TVAN Bình An!";
        }

        public static string ResponseInvalidPassword()
        {
            return "Tài khoản đăng nhập không hợp lệ!";
        }

        public static string ResponseInvalidSign(string FileCer)
        {
            return "Nội dung tệp đính kèm đã bị sửa đổi sau khi ký.";
        }

        public static string ResponseInvalidTrust2Cert(string FileCer)
        {
            // Puts the certificate argument before the fixed text, separated by //.
            return FileCer + "//Chữ ký này không phải do VDC cung cấp!";
        }

        public static string ResponseInvalidTrustCert()
        {
            return "Chữ ký đã hết hiệu lực!";
        }

        public static string LoiSaiFunction(string reference, string MessageFunction)
        {
            // Appends the rejected function code to the fixed text.
            return "Không có function này:" + MessageFunction;
        }

        /// <summary>
        /// Passes through the boolean from ServerSide.VerifyCertificate for FileCer; exceptions it
        /// throws are not caught here.
        /// </summary>
        public static bool TrustCertVerify_Sign(string FileCer)
        {
            bool Xacnhan = true;

            if (VNPT_CA.CryptokiLib.ServerSide.VerifyCertificate(FileCer, true))
            {
                Xacnhan = true;
            }
            else
            {
                Xacnhan = false;
            }

            return Xacnhan;
        }

        /// <summary>
        /// Decodes base64 text and writes the bytes to savetoDirectory\fileName, replacing any
        /// existing file because of FileMode.Create. It returns false only for null or empty input
        /// and true after a write. A malformed string or an I/O failure surfaces as a new Exception
        /// carrying just the original message.
        /// </summary>
        public static bool ConvertAndSavebase64(string imgbase64, string savetoDirectory, string fileName)
        {
            try
            {
                if (imgbase64 == null)
                    return false;

                if (imgbase64.Length == 0)
                    return false;

                byte[] bytes = null;
                System.IO.FileStream stream = null;

                bytes = Convert.FromBase64String(imgbase64);
                // The path is joined with a backslash, so savetoDirectory should not end with one,
                // e.g. C:\out plus a.png gives C:\out\a.png.
                using (stream = new FileStream(savetoDirectory + "\\" + fileName, FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                stream = null;

                return true;
            }
            catch (Exception ex)
            {                
                throw new Exception(ex.Message);
            }
            finally
            {

            }

            
        }

        /// <summary>
        /// Standard padded base64, e.g. bytes 1, 2, 3 give AQID; a null array throws
        /// ArgumentNullException.
        /// </summary>
        public static string EncodeByte(byte[] bt)
        {
            return Convert.ToBase64String(bt);
        }

        public static byte[] GetBase64(string s)
        {
            // Inverse of EncodeByte; throws FormatException on text that is not valid base64.
            return Convert.FromBase64String(s);
        }
        /// <summary>
        /// Reads the whole file into memory and returns it as base64 through EncodeByte. The file
        /// must exist, since it is opened with FileMode.Open, and its length must fit in an int.
        /// </summary>
        public static string EncodeFile(string srcFile)
        {
            byte[] filearray = null;
            string strBase64 = null;
            using (System.IO.FileStream fileIN = new FileStream(srcFile, System.IO.FileMode.Open))
            {
                filearray = new byte[fileIN.Length];
                fileIN.Read(filearray, 0, (int)fileIN.Length);
                fileIN.Close();
            }

            strBase64 = EncodeByte(filearray);

            return strBase64;
        }

        /// <summary>
        /// Loads a base64 certificate and returns the value of the first comma-separated component
        /// of its subject, with any MST: prefix removed. For a subject beginning UID=MST:123, CN=X,
        /// the result is 123. The tax code must therefore be the first subject component; if that
        /// component has no '=', IndexOf gives -1 and the whole component is kept.
        /// </summary>
        public static string GetCerFile(string Base64)
        {
            VNPT_CA.CryptokiLib.CertificateInfo cert = new VNPT_CA.CryptokiLib.CertificateInfo();
            string[] SubjetCompo = null;

            cert.Base64X509 = Base64;
            string str_subject = cert.Subject;

            SubjetCompo = System.Text.RegularExpressions.Regex.Split(str_subject, ",");
            string serial = SubjetCompo[0].Substring(SubjetCompo[0].IndexOf("=") + 1);
            serial = serial.Replace("MST:", "");

            return serial;
        }

        public static bool TrustCertVerify2_Sign(string FileCer)
        {
            string FilePath = null;
            bool Xacnhan = false;

            //<Mỗi lần update sửa đường dân Đính kèm>
            FilePath = CertsFolder + @"vnptca.cer"; //Chữ ký số thuộc Root CA 

            // Checks whether FileCer chains to the root certificate file vnptca.cer in
            // CertsFolder.
            Xacnhan = VNPT_CA.CryptokiLib.ServerSide.VerifyTrustCertificate(FileCer, FilePath);

            return Xacnhan;
        }

        /// <summary>
        /// Verifies a hex-encoded signature over Msg with the sender's certificate, found at
        /// CertsFolder plus MsgFrom plus .cer. For MsgFrom TCT and CertsFolder C:\certs\, the file
        /// is C:\certs\TCT.cer. If that file is missing, the method returns false without calling
        /// the verifier.
        /// </summary>
        public static bool Verify_Sign(string strSign, string Msg, string MsgFrom)
        {
            string strMsg = null;
            byte[] objText = null;
            byte[] objSige = null;
            bool Xacnhan = false;

            //<Mỗi lần update sửa đường dân Đính kèm>
            strMsg = Msg;
            string FilePath = CertsFolder + MsgFrom + @".cer";

            // Encoding.Default is the system code page on .NET Framework, so the bytes verified
            // are the message in that encoding; a signature made over another encoding of the same
            // text will not match.
            objText = System.Text.Encoding.Default.GetBytes(strMsg);
            objSige = VNPT_CA.CryptokiLib.ServerSide.HexToBytes(strSign);

            //KÝ SỐ THUẾ vs CERT 
            if (System.IO.File.Exists(FilePath))
            {
                Xacnhan = VNPT_CA.CryptokiLib.ServerSide.Verify(objText, objSige, FilePath);
            }
            else
            {
                Xacnhan = false;
            }

            return Xacnhan;
        }
        #endregion

        #region Hàm phụ

        /// <summary>
        /// Hàm Replace của SQL, hạn chế tên của người dùng bị ghi vẫn có dấu ' trong xâu SQL
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static string SQLString(string sql)
        {
            // Doubles each single quote so the text can sit inside a quoted SQL literal, e.g.
            // O'Hara becomes O''Hara; null input throws.
            return sql.Replace("'", "''");
        }
        /// <summary>
        /// hàm tạo chuỗi giá trị sinh ngẫu nhiên.
        /// Có thể sử dụng làm password cho tài khoản khách hàng
        /// </summary>
        /// <param name="chuoiGiaTri">Tập giá trị nằm trong chuỗi
        /// VD: "CBA4321" tức là khi sinh mật khẩu sẽ dựa vào ký tự nằm trong chuỗi này
        /// </param>
        /// <param name="maxSize">Chiều dài của chuỗi mật khẩu thay đổi inh.</param>
        /// <returns></returns>
        public static string SinhNgauNhien(string chuoiGiaTri, int maxSize)
        {
            char[] chars = new char[62];
            chars = chuoiGiaTri.ToCharArray();
            // maxSize cryptographically random non-zero bytes are drawn, and each picks a
            // character by b modulo the set's length. With chuoiGiaTri CBA4321 (length 7), a byte
            // of 200 gives 200 % 7 = 4, the character 3. The result is upper-cased, an empty set
            // throws DivideByZeroException, and maxSize 0 yields an empty string.
            System.Security.Cryptography.RNGCryptoServiceProvider crypto = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] data = new byte[maxSize];
            crypto.GetNonZeroBytes(data);
            System.Text.StringBuilder result = new System.Text.StringBuilder(maxSize);
            foreach (byte b in data)
            {
                result.Append(chars[b % (chuoiGiaTri.Length)]);
            }
            return result.ToString().ToUpper();
        }

        /// <summary>
        /// Trims the text and escapes ampersands first, then angle brackets, so the entities it
        /// inserts are not escaped again. Quotes are left as they are, which suits element text
        /// only.
        /// </summary>
        private static string XMLData(string myValue)
        {
            string xMLDataRet = myValue.Trim();
            xMLDataRet = xMLDataRet.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            return xMLDataRet;
        }


        #endregion
    }
}
