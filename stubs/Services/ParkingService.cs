// Stand-in for the parking operator's web service (JallevexWebControllerService, namespace
// http://jallevex.api.parking.example/): SOAP RPC/literal parkCardRefund with one JSON refund in
// <req>, answering a jallevexRespBean (billNo, message, status 1 = taken). It keeps the refunds it
// took and numbers them; a refund bill it already took, or one above its top-up, is refused.
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class ParkingService : IOutsideSystem
    {
        public const string Ns = "http://jallevex.api.parking.example/";

        public string Name { get { return "park"; } }

        /// <summary>The refunds taken, as sent, with the bill number given to each (billNo).</summary>
        public List<JObject> Refunds { get; } = new List<JObject>();

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || call.Method != "parkCardRefund")
            {
                request.Status = 500;
                request.Reply = Soap.Fault("Client", "unknown operation");
                return;
            }
            request.Reply = Reply(Refund(call.Part("req")));
        }

        string[] Refund(string req)
        {
            JObject o;
            try { o = JObject.Parse(req ?? ""); }
            catch (Newtonsoft.Json.JsonException) { return new[] { "", "req is not JSON", "0" }; }
            string refundNo = (string)o["RefundBillNo"];
            if (string.IsNullOrEmpty(refundNo) || string.IsNullOrEmpty((string)o["SourceBillNo"]))
                return new[] { "", "RefundBillNo and SourceBillNo are required", "0" };
            lock (Refunds)
            {
                if (Refunds.Any(r => (string)r["RefundBillNo"] == refundNo))
                    return new[] { "", "refund " + refundNo + " was already taken", "0" };
                if ((decimal)o["Amount"] > (decimal)o["SourceAmount"])
                    return new[] { "", "refund amount " + o["Amount"] + " exceeds top-up " + o["SourceAmount"], "0" };
                string billNo = "PR" + (Refunds.Count + 1).ToString("0000");
                o["billNo"] = billNo;
                Refunds.Add(o);
                return new[] { billNo, "ok", "1" };
            }
        }

        static string Reply(string[] bean)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<ns2:parkCardRefundResponse xmlns:ns2=\"" + Ns + "\"><return>"
                + "<billNo>" + SecurityElement.Escape(bean[0]) + "</billNo><message>" + SecurityElement.Escape(bean[1]) + "</message><status>" + bean[2] + "</status>"
                + "</return></ns2:parkCardRefundResponse></soap:Body></soap:Envelope>";
        }
    }
}
