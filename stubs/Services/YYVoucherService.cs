// Stand-in for the finance system's voucher-number web service (JallevexYYVoucher, SOAP
// document/literal, namespace http://tempuri.org/): GetVoucherNumber(exportGuid) gives the voucher
// number of an export, VoucherExists(voucherNum, exportGuid) says whether that number belongs to it.
// It numbers each export GUID it is asked about once (记-0001, ...) and keeps the numbers; a number
// exists only for the GUID it was given to. An exportGuid that is not a GUID is refused with a fault.
using System;
using System.Collections.Generic;
using System.Security;

namespace ServiceStandIns
{
    public class YYVoucherService : IOutsideSystem
    {
        public const string Ns = "http://tempuri.org/";

        public string Name { get { return "yy"; } }

        /// <summary>The numbers given, by export GUID.</summary>
        public Dictionary<string, string> Numbers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The calls received, as "METHOD(arguments)".</summary>
        public List<string> Calls { get; } = new List<string>();

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || call.Namespace != Ns || (call.Method != "GetVoucherNumber" && call.Method != "VoucherExists"))
            {
                Refuse(request, "Client", "unknown operation");
                return;
            }
            string guid = call.Part("exportGuid");
            lock (Numbers)
            {
                Calls.Add(call.Method + "(" + (call.Method == "VoucherExists" ? call.Part("voucherNum") + ", " : "") + guid + ")");
                if (!Guid.TryParse(guid ?? "", out _))
                {
                    Refuse(request, "Client", "exportGuid '" + guid + "' is not an export GUID");
                    return;
                }
                if (call.Method == "GetVoucherNumber")
                {
                    if (!Numbers.TryGetValue(guid, out string number))
                        Numbers[guid] = number = "记-" + (Numbers.Count + 1).ToString("0000");
                    request.Reply = Reply(call.Method, number);
                }
                else
                {
                    string voucherNum = call.Part("voucherNum");
                    if (string.IsNullOrEmpty(voucherNum))
                    {
                        Refuse(request, "Client", "voucherNum is required");
                        return;
                    }
                    request.Reply = Reply(call.Method, Numbers.TryGetValue(guid, out string number) && number == voucherNum ? "true" : "false");
                }
            }
        }

        static void Refuse(ServiceRequest request, string code, string text)
        {
            request.Status = 500;
            request.Reply = Soap.Fault(code, text);
        }

        static string Reply(string method, string result)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<" + method + "Response xmlns=\"" + Ns + "\"><" + method + "Result>" + SecurityElement.Escape(result) + "</" + method + "Result></" + method + "Response>"
                + "</soap:Body></soap:Envelope>";
        }
    }
}
