// Stand-in for the mall's trade-record web service (route mall/, the address of system profile
// 455): an ASMX-style SOAP service that serves its WSDL at ?WSDL and one document/literal
// operation, DownloadMallTradeRecord(param), whose param is the JSON {SecMerchantId, BeginDate,
// EndDate} and whose result is the JSON {IsSuccess, ErrorMessage, Items[]} of the mall orders it
// holds in [BeginDate, EndDate). An unknown merchant or unreadable param is answered IsSuccess false.
// The trades come from the data file's "outside" section "mall" (trades).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class MallService : IOutsideSystem
    {
        public const string Ns = "http://mall.example/";

        public class MallTrade
        {
            public string Merchant;
            public string OrderNo;
            public string ChannelNo;
            public DateTime PayTime;
            public decimal Amount;
            public int ProCustId;
            public string OriginalId = "";
        }

        public string Name { get { return "mall"; } }

        public List<MallTrade> Trades { get; } = new List<MallTrade>();

        /// <summary>The param of each DownloadMallTradeRecord call.</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Holds the trades of the data file's part for it (null: none; "trades", MallTrade's fields by name), and no calls.</summary>
        public MallService Load(JToken data)
        {
            OutsideRecords.Replace(Trades, data?["trades"]);
            lock (Calls) Calls.Clear();
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            if (request.HttpMethod == "GET" && (request.Query ?? "").IndexOf("wsdl", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                request.Reply = Wsdl("http://" + request.Headers["Host"] + "/mall" + request.Path);
                return;
            }
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || call.Method != "DownloadMallTradeRecord")
            {
                request.Status = 500;
                request.Reply = Soap.Fault("Client", "unknown operation");
                return;
            }
            string param = call.Part("param");
            lock (Calls) Calls.Add(param);
            request.Reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<DownloadMallTradeRecordResponse xmlns=\"" + Ns + "\"><DownloadMallTradeRecordResult>" + SecurityElement.Escape(Records(param).ToString(Newtonsoft.Json.Formatting.None))
                + "</DownloadMallTradeRecordResult></DownloadMallTradeRecordResponse></soap:Body></soap:Envelope>";
        }

        JObject Records(string param)
        {
            JObject o;
            DateTime from, to;
            try { o = JObject.Parse(param ?? ""); }
            catch (Newtonsoft.Json.JsonException) { return Failed("param is not JSON"); }
            string merchant = (string)o["SecMerchantId"];
            if (!DateTime.TryParse((string)o["BeginDate"], CultureInfo.InvariantCulture, DateTimeStyles.None, out from) || !DateTime.TryParse((string)o["EndDate"], CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
                return Failed("BeginDate and EndDate are required");
            lock (Trades)
            {
                if (!Trades.Any(t => t.Merchant == merchant)) return Failed("unknown merchant " + merchant);
                var items = new JArray(Trades.Where(t => t.Merchant == merchant && t.PayTime >= from && t.PayTime < to).OrderBy(t => t.PayTime).Select(t => new JObject
                {
                    ["SecMerchantId"] = t.Merchant, ["OrderNo"] = t.OrderNo, ["ChannelNo"] = t.ChannelNo, ["PayTime"] = t.PayTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["Amount"] = t.Amount, ["ProCustId"] = t.ProCustId, ["originalId"] = t.OriginalId
                }));
                return new JObject { ["IsSuccess"] = true, ["ErrorMessage"] = "", ["Items"] = items };
            }
        }

        static JObject Failed(string message)
        {
            return new JObject { ["IsSuccess"] = false, ["ErrorMessage"] = message, ["Items"] = null };
        }

        static string Wsdl(string location)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<wsdl:definitions xmlns:wsdl=\"http://schemas.xmlsoap.org/wsdl/\" xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" xmlns:s=\"http://www.w3.org/2001/XMLSchema\" xmlns:tns=\"" + Ns + "\" targetNamespace=\"" + Ns + "\">"
                + "<wsdl:types><s:schema elementFormDefault=\"qualified\" targetNamespace=\"" + Ns + "\">"
                + "<s:element name=\"DownloadMallTradeRecord\"><s:complexType><s:sequence><s:element minOccurs=\"0\" maxOccurs=\"1\" name=\"param\" type=\"s:string\"/></s:sequence></s:complexType></s:element>"
                + "<s:element name=\"DownloadMallTradeRecordResponse\"><s:complexType><s:sequence><s:element minOccurs=\"0\" maxOccurs=\"1\" name=\"DownloadMallTradeRecordResult\" type=\"s:string\"/></s:sequence></s:complexType></s:element>"
                + "</s:schema></wsdl:types>"
                + "<wsdl:message name=\"DownloadMallTradeRecordSoapIn\"><wsdl:part name=\"parameters\" element=\"tns:DownloadMallTradeRecord\"/></wsdl:message>"
                + "<wsdl:message name=\"DownloadMallTradeRecordSoapOut\"><wsdl:part name=\"parameters\" element=\"tns:DownloadMallTradeRecordResponse\"/></wsdl:message>"
                + "<wsdl:portType name=\"MallTradeServiceSoap\"><wsdl:operation name=\"DownloadMallTradeRecord\"><wsdl:input message=\"tns:DownloadMallTradeRecordSoapIn\"/><wsdl:output message=\"tns:DownloadMallTradeRecordSoapOut\"/></wsdl:operation></wsdl:portType>"
                + "<wsdl:binding name=\"MallTradeServiceSoap\" type=\"tns:MallTradeServiceSoap\"><soap:binding transport=\"http://schemas.xmlsoap.org/soap/http\"/>"
                + "<wsdl:operation name=\"DownloadMallTradeRecord\"><soap:operation soapAction=\"" + Ns + "DownloadMallTradeRecord\" style=\"document\"/>"
                + "<wsdl:input><soap:body use=\"literal\"/></wsdl:input><wsdl:output><soap:body use=\"literal\"/></wsdl:output></wsdl:operation></wsdl:binding>"
                + "<wsdl:service name=\"MallTradeService\"><wsdl:port name=\"MallTradeServiceSoap\" binding=\"tns:MallTradeServiceSoap\"><soap:address location=\"" + SecurityElement.Escape(location) + "\"/></wsdl:port></wsdl:service>"
                + "</wsdl:definitions>";
        }
    }
}
