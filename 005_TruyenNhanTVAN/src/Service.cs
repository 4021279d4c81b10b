/*
 * Proxy and data contracts for the T-VAN service. The caller sets EnvelopeAuthorizeValue and then
 * calls one of three methods: DangKyTaiKhoan registers a business, SendMessage sends an Envelope
 * of header info plus raw bytes, and RequestMessage fetches a message by its code. Each method
 * serializes its argument, attaches the header and casts the first returned value to MsgResult.
 * The classes below are property bags that the XmlSerializer maps by property name, in declaration
 * order.
 */
namespace TruyenNhanTVAN {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// Client of the T-VAN web service (SOAP 1.1, document/literal, namespace http://tempuri.org/).
    /// Every call carries the EnvelopeAuthorize header.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServiceSoap", Namespace="http://tempuri.org/")]
    public class Service : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// All three methods read this one value when their call is serialized, so it must be set
        /// before calling, and changing it affects every later call.
        /// </summary>
        public EnvelopeAuthorize EnvelopeAuthorizeValue;
        
        public Service(string url) {
            this.Url = url;
        }
        
        /// <summary>
        /// The string names the field above; renaming one without the other breaks the header
        /// binding when the proxy is built.
        /// </summary>
        [System.Web.Services.Protocols.SoapHeaderAttribute("EnvelopeAuthorizeValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DangKyTaiKhoan", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public MsgResult DangKyTaiKhoan(SDoanhNghiepKhoiTaoDto doanhNghiep) {
            object[] results = this.Invoke("DangKyTaiKhoan", new object[] {
                        doanhNghiep});
            return ((MsgResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("EnvelopeAuthorizeValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/SendMessage", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public MsgResult SendMessage(Envelope envelope) {
            // The envelope's Data bytes travel as base64 text, the XmlSerializer's form for
            // byte[].
            object[] results = this.Invoke("SendMessage", new object[] {
                        envelope});
            return ((MsgResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("EnvelopeAuthorizeValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RequestMessage", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public MsgResult RequestMessage(string maThongDiep) {
            object[] results = this.Invoke("RequestMessage", new object[] {
                        maThongDiep});
            return ((MsgResult)(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://tempuri.org/", IsNullable=false)]
    public class EnvelopeAuthorize : System.Web.Services.Protocols.SoapHeader {
        /// <summary>
        /// Two pairs of credentials, the account's and the NCC's, plus AppSendCode and
        /// PhienBanHoaDon, are all sent as header elements under these names.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public string UserNameNCC { get; set; }
        public string PasswordNCC { get; set; }
        public string AppSendCode { get; set; }
        public string PhienBanHoaDon { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public class SDoanhNghiepKhoiTaoDto {
        public string MaSoThue { get; set; }
        public string TenNNT { get; set; }
        public string Email { get; set; }
        public string DienThoaiLienHe { get; set; }
        /// <summary>
        /// Serialized as a number element, not a boolean.
        /// </summary>
        public int IsDBDoanhNghiep { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public class Envelope {
        public EnvelopeInfo Info { get; set; }
        public byte[] Data { get; set; }
    }
    
    /// <summary>
    /// TTChung values of the message. MLTDiep is the message-type number (an int here, as its
    /// callers set it; on the wire it is the same text as a string).
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public class EnvelopeInfo {
        public int MLTDiep { get; set; }
        public int SLuong { get; set; }
        public string MNGui { get; set; }
        public string MNNhan { get; set; }
        public string MST { get; set; }
        public string MTDiep { get; set; }
        public string MTDTChieu { get; set; }
        public string PBan { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public class MsgResult {
        /// <summary>
        /// Success and MsgCode give the outcome. TDiep holds any returned message bytes, decoded
        /// from base64, and stays null when the response has no such element.
        /// </summary>
        public bool Success { get; set; }
        public int MsgCode { get; set; }
        public string MsgText { get; set; }
        public byte[] TDiep { get; set; }
    }
}
