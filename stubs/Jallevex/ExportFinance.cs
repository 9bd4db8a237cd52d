// Stand-in for the host's finance-export module (Jallevex.ExportFinance.Data): its web-service
// clients of the EAS general ledger, the login service (EASLogin) and the voucher facade
// (WSGLWebServiceFacade), here plain document/literal SOAP clients that send to whatever address
// they are given (the ledger's stand-in on 127.0.0.1), with the session in a SOAP header.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace EASService.Model
{
    /// <summary>
    /// Each call goes through SoapHttpClientProtocol.Invoke to the client's Url and returns the
    /// first result element, cast to the declared type. Login sends no header. The three ledger
    /// operations send custSoapHeader, whose SessionId carries the session, so it has to be set on
    /// the facade client before those calls for the session to reach the server.
    /// </summary>
    [XmlRoot(Namespace = Jallevex.ExportFinance.Data.EASPort.WSGLWebServiceFacadeSrvProxyService.Ns)]
    public class CustomSoapHeader : SoapHeader
    {
        public string SessionId { get; set; }
    }
}

namespace Jallevex.ExportFinance.Data.EASLogin
{
    public class WSContext
    {
        public string sessionId { get; set; }
        public string userName { get; set; }
    }

    [WebServiceBinding(Name = "EASLoginSoapBinding", Namespace = Ns)]
    public class EASLoginProxyService : SoapHttpClientProtocol
    {
        public const string Ns = "urn:eas:login";

        [SoapDocumentMethod(Ns + ":login", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("loginReturn")]
        public WSContext login(string userName, string password, string slnName, string dcName, string language, int dbType, string authPattern)
        {
            return (WSContext)Invoke("login", new object[] { userName, password, slnName, dcName, language, dbType, authPattern })[0];
        }
    }
}

namespace Jallevex.ExportFinance.Data.EASPort
{
    /// <summary>One assistant-item line of a voucher entry, as the ledger imports it.</summary>
    public class WSWSVoucher
    {
        public string companyNumber { get; set; }
        public string bookedDate { get; set; }
        public string bizDate { get; set; }
        public int periodYear { get; set; }
        public int periodNumber { get; set; }
        public string voucherType { get; set; }
        public string voucherNumber { get; set; }
        public string bizNumber { get; set; }
        public int attaches { get; set; }
        public string creator { get; set; }
        public string description { get; set; }
        public int entrySeq { get; set; }
        public string voucherAbstract { get; set; }
        public string accountNumber { get; set; }
        public string currencyNumber { get; set; }
        public double localRate { get; set; }
        public int entryDC { get; set; }
        public string measurement { get; set; }
        public double qty { get; set; }
        public double price { get; set; }
        public double originalAmount { get; set; }
        public double debitAmount { get; set; }
        public double creditAmount { get; set; }
        public int itemFlag { get; set; }
        public int asstSeq { get; set; }
        public string asstActType { get; set; }
        public string asstActNumber { get; set; }
        public string asstActName { get; set; }
        public string asstActType1 { get; set; }
        public string asstActNumber1 { get; set; }
        public string asstActName1 { get; set; }
        public string asstActType2 { get; set; }
        public string asstActNumber2 { get; set; }
        public string asstActName2 { get; set; }
        public string asstActType3 { get; set; }
        public string asstActNumber3 { get; set; }
        public string asstActName3 { get; set; }
        public string asstActType4 { get; set; }
        public string asstActNumber4 { get; set; }
        public string asstActName4 { get; set; }
    }

    [WebServiceBinding(Name = "WSGLWebServiceFacadeSoapBinding", Namespace = Ns)]
    public class WSGLWebServiceFacadeSrvProxyService : SoapHttpClientProtocol
    {
        public const string Ns = "urn:eas:gl";

        public EASService.Model.CustomSoapHeader custSoapHeader { get; set; }

        [SoapHeader("custSoapHeader")]
        [SoapDocumentMethod(Ns + ":importVoucher", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("importVoucherReturn")]
        public string[] importVoucher(WSWSVoucher[] vouchers, int isVerify, int isImpCashflow, int isCheck)
        {
            return (string[])Invoke("importVoucher", new object[] { vouchers, isVerify, isImpCashflow, isCheck })[0];
        }

        [SoapHeader("custSoapHeader")]
        [SoapDocumentMethod(Ns + ":deleteVoucher", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("deleteVoucherReturn")]
        public int deleteVoucher(string companyNumber, string period, string voucherNumber, string description)
        {
            return (int)Invoke("deleteVoucher", new object[] { companyNumber, period, voucherNumber, description })[0];
        }

        [SoapHeader("custSoapHeader")]
        [SoapDocumentMethod(Ns + ":checkVoucher", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("checkVoucherReturn")]
        public string checkVoucher(string companyNumber, int periodYear, int periodNumber, string description, double amount)
        {
            return (string)Invoke("checkVoucher", new object[] { companyNumber, periodYear, periodNumber, description, amount })[0];
        }
    }
}
