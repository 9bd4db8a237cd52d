// Stand-in for the ESB's voucher port RequestInPort (/ESBWS/services/RequestInPort, namespace
// urn:esb:RequestInPort): SOAP 1.1 requestIn carrying the vouchers as JSON in <data>
// ({"data":[{voucherNumber, companyNumber, bookedDate, voucherType, creator, entries:[{entryDC,
// debitAmount, creditAmount, currencyNumber, voucherAbstract, accountNumber, assgrp}]}]}), answered
// by requestInResponse whose unqualified <return> holds {"code","message","voucherNumber","exVchID"}:
// code "0" with the number and ID it gave a balanced voucher, another code and the reason otherwise.
// It keeps the vouchers it took and every call.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A voucher the ESB took: the number and ID it gave and the JSON it got.</summary>
    public class EsbVoucher
    {
        public string Number { get; set; }
        public string ExVchID { get; set; }
        public string Company { get; set; }
        public JObject Data { get; set; }
    }

    /// <summary>One call: the JSON of its data and the JSON reply (or the fault text).</summary>
    public class EsbCall
    {
        public string Data { get; set; }
        public string Reply { get; set; }
    }

    public class EsbVoucherService : IOutsideSystem
    {
        public const string Ns = "urn:esb:RequestInPort";
        public const string PortPath = "/ESBWS/services/RequestInPort";

        readonly object gate = new object();
        readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        int lastID;

        public string Name { get { return "esb"; } }
        public List<EsbVoucher> Vouchers { get; } = new List<EsbVoucher>();
        public List<EsbCall> Calls { get; } = new List<EsbCall>();

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || request.Path != PortPath || call.Method != "requestIn" || call.Namespace != Ns)
            {
                request.Status = 500;
                request.Reply = Soap.Fault("Client", call == null ? "请求不是SOAP消息" : "No such operation '" + call.Method + "'");
                return;
            }
            var record = new EsbCall { Data = call.Part("data") };
            lock (gate)
            {
                record.Reply = Handle(record.Data).ToString(Formatting.None);
                Calls.Add(record);
            }
            request.Reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SoapCall.EnvelopeNs + "\"><soapenv:Body>"
                + "<ns1:requestInResponse xmlns:ns1=\"" + Ns + "\"><return>" + SecurityElement.Escape(record.Reply) + "</return></ns1:requestInResponse>"
                + "</soapenv:Body></soapenv:Envelope>";
        }

        static JObject Result(string code, string message, string number = "", string id = "")
        {
            return new JObject { ["code"] = code, ["message"] = message, ["voucherNumber"] = number, ["exVchID"] = id };
        }

        static string Text(JObject o, string name)
        {
            return o[name] == null ? "" : o[name].ToString().Trim();
        }

        /// <summary>Takes the one voucher of the request when it is complete and balances.</summary>
        JObject Handle(string data)
        {
            JObject request;
            try { request = JObject.Parse(data ?? ""); }
            catch (JsonException ex) { return Result("1", "数据不是合法的JSON：" + ex.Message); }
            JArray vouchers = request["data"] as JArray;
            if (vouchers == null || vouchers.Count != 1 || !(vouchers[0] is JObject))
                return Result("1", "每次请求须有且只有一张凭证");
            JObject voucher = (JObject)vouchers[0];
            string missing = string.Join("、", new[] { "voucherNumber", "companyNumber", "bookedDate", "voucherType" }.Where(f => Text(voucher, f) == ""));
            if (missing != "") return Result("2", "缺少必填字段：" + missing);
            JArray entries = voucher["entries"] as JArray;
            if (entries == null || entries.Count == 0) return Result("2", "凭证没有分录");
            decimal debit = 0, credit = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                JObject entry = entries[i] as JObject;
                if (entry == null || Text(entry, "accountNumber") == "")
                    return Result("2", "第" + (i + 1) + "行分录缺少科目");
                string dc = Text(entry, "entryDC");
                decimal d, c;
                if ((dc != "1" && dc != "-1")
                    || !decimal.TryParse(Text(entry, "debitAmount"), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                    || !decimal.TryParse(Text(entry, "creditAmount"), NumberStyles.Float, CultureInfo.InvariantCulture, out c))
                    return Result("3", "第" + (i + 1) + "行分录方向或金额不正确");
                debit += d;
                credit += c;
            }
            if (debit != credit || debit == 0)
                return Result("4", "借贷不平衡：借方合计" + debit.ToString(CultureInfo.InvariantCulture) + "，贷方合计" + credit.ToString(CultureInfo.InvariantCulture));

            string company = Text(voucher, "companyNumber"), word = Text(voucher, "voucherType");
            string period = Text(voucher, "bookedDate").Length >= 7 ? Text(voucher, "bookedDate").Substring(0, 7) : Text(voucher, "bookedDate");
            string key = company + "|" + period + "|" + word;
            int next;
            counters.TryGetValue(key, out next);
            counters[key] = ++next;
            var taken = new EsbVoucher { Number = "ESB-" + word + "-" + next.ToString("0000"), ExVchID = "EXV" + (++lastID).ToString("00000000"), Company = company, Data = voucher };
            Vouchers.Add(taken);
            return Result("0", "凭证" + Text(voucher, "voucherNumber") + "已接收", taken.Number, taken.ExVchID);
        }
    }
}
