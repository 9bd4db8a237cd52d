using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Jallevex.ExtendPort.Data.wsImageService
{
    /// <summary>
    /// SOAP client of the image system's old interface (document/literal, wrapped). ImageData sets
    /// its Url from the ImageUrl parameter of easwebserviceconfig.xml.
    /// </summary>
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "ImageServicesInterfaceSoap", Namespace = Ns)]
    public partial class ImageServicesInterface : SoapHttpClientProtocol
    {
        const string Ns = "http://tempuri.org/";

        /// <summary>Address of the scan page for the user ("{UserID}((())){UserName}") in the named system.</summary>
        [SoapDocumentMethod(Ns + "GetScanHomeUrl", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetScanHomeUrl(string user, string imagePos, bool allowShowAnnotation, bool allowHideMask, bool allowEditAnnotationMask, string language, string systemName)
        {
            return (string)Invoke("GetScanHomeUrl", new object[] { user, imagePos, allowShowAnnotation, allowHideMask, allowEditAnnotationMask, language, systemName })[0];
        }

        /// <summary>Address of the viewer for the images held under imageNo.</summary>
        [SoapDocumentMethod(Ns + "GetViewUrl", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetViewUrl(string imageNo)
        {
            return (string)Invoke("GetViewUrl", new object[] { imageNo })[0];
        }

        /// <summary>Discards the images held under imageNo: 1 when they were discarded.</summary>
        [SoapDocumentMethod(Ns + "DestroyBillImage", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int DestroyBillImage(string imageNo)
        {
            return (int)Invoke("DestroyBillImage", new object[] { imageNo })[0];
        }

        /// <summary>Hands over a bill's attachments (the JSON of an ImageFile: ImageNo and the files' download addresses).</summary>
        [SoapDocumentMethod(Ns + "EAMCheckDataAndStorage", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string EAMCheckDataAndStorage(string data)
        {
            return (string)Invoke("EAMCheckDataAndStorage", new object[] { data })[0];
        }
    }
}
