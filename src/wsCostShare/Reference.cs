/*
 * Synchronous SOAP proxy in which each public method forwards one string to the remote operation
 * of the same name and returns the reply string unparsed. Each method hands its argument to the
 * inherited Invoke. Invoke finds the method's attributes by the name given, builds the envelope in
 * the Ns namespace, posts it to Url and blocks until the reply arrives or Timeout passes. Element
 * 0 of the returned array is the single result. Failures surface as exceptions from Invoke, such
 * as SoapException for a fault or WebException for transport.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Jallevex.ExtendPort.Data.wsCostShare
{
    /// <summary>
    /// SOAP client of the EAS share centre's cost-sharing facade (RPC/encoded, one string in and
    /// one string out per method). easWebService sets its Url and Timeout from easwebserviceconfig.xml.
    /// </summary>
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "WSCostSharingFacadeSrvProxySoapBinding", Namespace = Ns)]
    public partial class WSCostSharingFacadeSrvProxyService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used by the binding and by every method's request and response namespace, so a change
        /// moves every envelope at once and must match the service's description.
        /// </summary>
        const string Ns = "http://webservice.app.ws.cmhk.eas.kingdee.com";

        /// <summary>
        /// The empty first argument sends a blank SOAPAction header. The name given to Invoke must
        /// equal the C# method name, because Invoke looks the method up by it. A null reply yields
        /// null; any other non-string reply would throw on the cast.
        /// </summary>
        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("setVoucherReturn")]
        public string setVoucher(string data) { return (string)Invoke("setVoucher", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("delVoucherReturn")]
        public string delVoucher(string data) { return (string)Invoke("delVoucher", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("setSupplierReturn")]
        public string setSupplier(string data) { return (string)Invoke("setSupplier", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("getSupplierReturn")]
        public string getSupplier(string data) { return (string)Invoke("getSupplier", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("getBeBankReturn")]
        public string getBeBank(string data) { return (string)Invoke("getBeBank", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("exportBeBankReturn")]
        public string exportBeBank(string data) { return (string)Invoke("exportBeBank", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("setAdvanceRequestBillReturn")]
        public string setAdvanceRequestBill(string data) { return (string)Invoke("setAdvanceRequestBill", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("setCasPaymentBillReturn")]
        public string setCasPaymentBill(string data) { return (string)Invoke("setCasPaymentBill", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("setCollectTheBillReturn")]
        public string setCollectTheBill(string data) { return (string)Invoke("setCollectTheBill", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("setCopeWithBillReturn")]
        public string setCopeWithBill(string data) { return (string)Invoke("setCopeWithBill", new object[] { data })[0]; }

        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("setFaCurCardBillReturn")]
        public string setFaCurCardBill(string data) { return (string)Invoke("setFaCurCardBill", new object[] { data })[0]; }

        /// <summary>
        /// Like the other methods, this returns the reply text as is; any status it carries has to
        /// be parsed by the caller.
        /// </summary>
        [SoapRpcMethod("", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: SoapElement("withdrawBillReturn")]
        public string withdrawBill(string data) { return (string)Invoke("withdrawBill", new object[] { data })[0]; }
    }
}
