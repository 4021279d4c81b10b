/*
 * SOAP client proxy built on SoapHttpClientProtocol. KySoHoaDon sends the XML, the MST and the
 * password as one wrapped document/literal call to the URL given. It returns the deserialized
 * KySoResult, whose XMLResult and sError come back as text.
 */
namespace TruyenNhanTVAN {
    
    
    /// <summary>
    /// Client of the remote signing service: KySoHoaDon returns the signed XML, or null when the
    /// password is wrong.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="EinvoiceServiceAPISoap", Namespace="http://tempuri.org/")]
    public class EinvoiceServiceAPI : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public EinvoiceServiceAPI(string url) {
            // The endpoint is set only here, so each instance stays bound to the URL it was built
            // with.
            this.Url = url;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/KySoHoaDon", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public KySoResult KySoHoaDon(string xml, string mst, string password) {
            object[] results = this.Invoke("KySoHoaDon", new object[] {
                        xml,
                        mst,
                        password});
            // Invoke returns the response's values in order; the first one is the method's return
            // value.
            return ((KySoResult)(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public class KySoResult {
        public string XMLResult { get; set; }
        public string sError { get; set; }
    }
}
