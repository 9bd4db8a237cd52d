// Stand-in for the bank-enterprise link's statement queries (route bank/): one book of account
// transactions answered through the link's three interfaces, all under the address the
// bank-statement settings give (WebUrl):
//  - WebUrl + "/api/bank/query": the JSON query (sysId, bankAccount, transactionMode, startDate,
//    endDate yyyyMMdd, nonceStr, sign = upper MD5 of the non-empty fields and the system's secret
//    in ordinal key order), answering {code, message, data {count, detail[]}};
//  - WebUrl + ".hqBisAccDtlQryWebServiceHttpSoap11Endpoint/": the hqBisAccDtlQry SOAP service
//    (queryBisAccDtl(qryJson {BANK_ACC, START_DATE, END_DATE}) returning the JSON of {HEAD,
//    BFS_PAYBACK[]});
//  - WebUrl itself: the QryAccDtl form post (message=&lt;trade&gt; XML with head organCode/sysCode
//    and body accountCode, beginDate, endDate), answering &lt;trade&gt;&lt;record&gt;&lt;entity&gt;...
// Only the systems it knows (sysId and secret) are answered; a bad sign, an unknown account or
// an unreadable request is refused. The systems and the book come from the data file's "outside"
// section "bank" (systems: secret by sysId; lines: the transactions, a day relative to the run as
// "{today-1} 10:00").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class BankStatementService : IOutsideSystem
    {
        public const string HqNs = "http://server.webservice.hq.erp.hibernate.byttersoft.com";

        /// <summary>A transaction on an account of the bank.</summary>
        public class BankLine
        {
            public string Account;
            public string AccountName;
            public string BankName;
            public DateTime Time;
            public string FlowNo;
            public decimal Amount;
            /// <summary>"C" money in, "D" money out.</summary>
            public string Direction = "C";
            public string PayAccount;
            public string PayName;
            public string PayBank;
            /// <summary>The transaction mode's code (the JSON query filters on it) and name (the reply names it).</summary>
            public string ModeCode = "";
            public string ModeName = "";
            public string Abstract = "";
            public string Postscript = "";
            public string Uses = "";
            public string Currency = "CNY";
            public decimal Balance;
        }

        public string Name { get { return "bank"; } }

        /// <summary>The systems allowed to query, by sysId, with their secret (the QryAccDtl form sends them as sysCode and organCode).</summary>
        public Dictionary<string, string> Systems { get; } = new Dictionary<string, string>();

        /// <summary>The book: every transaction the bank holds; lock it to change it while requests may arrive.</summary>
        public List<BankLine> Lines { get; } = new List<BankLine>();

        /// <summary>The queries answered, as their interface ("json", "soap", "form") and request text.</summary>
        public List<KeyValuePair<string, string>> Calls { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Knows the systems and holds the lines of the data file's part for it (null: none): "systems" the secrets by
        /// sysId, "lines" the transactions (BankLine's fields by name), and holds no calls.
        /// </summary>
        public BankStatementService Load(JToken data)
        {
            OutsideRecords.Replace(Systems, data?["systems"]);
            OutsideRecords.Replace(Lines, data?["lines"]);
            lock (Calls) Calls.Clear();
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            string path = request.Path.TrimEnd('/');
            if (path.EndsWith("/api/bank/query")) { Json(request); return; }
            if (path.EndsWith(".hqBisAccDtlQryWebServiceHttpSoap11Endpoint")) { SoapQuery(request); return; }
            if (request.Body.StartsWith("message=")) { Form(request); return; }
            request.Status = 404;
            request.ReplyContentType = "text/plain; charset=utf-8";
            request.Reply = "no bank interface at " + request.Path;
        }

        void Json(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            lock (Calls) Calls.Add(new KeyValuePair<string, string>("json", request.Body));
            JObject o;
            try { o = JObject.Parse(request.Body); }
            catch (Newtonsoft.Json.JsonException) { request.Reply = Refuse(1000, "request is not JSON"); return; }
            string sysId = (string)o["sysId"], account = (string)o["bankAccount"];
            if (string.IsNullOrEmpty(sysId) || string.IsNullOrEmpty(account) || string.IsNullOrEmpty((string)o["startDate"]) || string.IsNullOrEmpty((string)o["endDate"]))
            { request.Reply = Refuse(1001, "sysId, bankAccount, startDate and endDate are required"); return; }
            if (!Systems.TryGetValue(sysId, out string secret)) { request.Reply = Refuse(1002, "unknown system " + sysId); return; }
            var signed = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in o.Properties())
                if (p.Name != "sign" && ((string)p.Value ?? "").Trim() != "") signed[p.Name] = (string)p.Value;
            signed["secret"] = secret;
            string expected = Digest.Md5(string.Join("&", signed.Select(kv => kv.Key + "=" + kv.Value))).ToUpperInvariant();
            if ((string)o["sign"] != expected) { request.Reply = Refuse(1003, "sign error"); return; }
            if (!Known(account)) { request.Reply = Refuse(1004, "account " + account + " not found"); return; }
            DateTime from = Day((string)o["startDate"]), to = Day((string)o["endDate"]);
            string[] modes = ((string)o["transactionMode"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<BankLine> lines = Find(account, from, to).Where(l => modes.Length == 0 || modes.Contains(l.ModeCode)).ToList();
            var detail = new JArray(lines.Select(l => new JObject
            {
                ["id"] = "T" + l.FlowNo, ["organization_id"] = "", ["bank_account"] = l.Account, ["bank_name"] = l.BankName,
                ["flow_no"] = l.FlowNo, ["abstract"] = l.Abstract, ["amount"] = l.Amount, ["transaction_at"] = l.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                ["unit_name"] = l.PayName, ["transaction_mode"] = l.ModeName, ["extend_str1"] = l.PayBank, ["extend_str2"] = l.PayAccount, ["extend_str3"] = ""
            }));
            request.Reply = new JObject { ["code"] = 0, ["message"] = "ok", ["data"] = new JObject { ["count"] = lines.Count, ["detail"] = detail } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        void SoapQuery(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || call.Method != "queryBisAccDtl")
            {
                request.Status = 500;
                request.Reply = Soap.Fault("Client", "unknown operation");
                return;
            }
            string qry = call.Part("qryJson");
            lock (Calls) Calls.Add(new KeyValuePair<string, string>("soap", qry));
            JObject o;
            try { o = JObject.Parse(qry ?? ""); }
            catch (Newtonsoft.Json.JsonException) { request.Status = 500; request.Reply = Soap.Fault("Client", "qryJson is not JSON"); return; }
            string account = (string)o["BANK_ACC"];
            DateTime from, to;
            if (string.IsNullOrEmpty(account) || !DateTime.TryParse((string)o["START_DATE"], out from) || !DateTime.TryParse((string)o["END_DATE"], out to))
            { request.Status = 500; request.Reply = Soap.Fault("Client", "BANK_ACC, START_DATE and END_DATE are required"); return; }
            var list = new JArray(Find(account, from, to).Select(l => new JObject
            {
                ["SERIAL_ID"] = l.FlowNo, ["BANK_ACC"] = l.Account, ["ACC_NAME"] = l.AccountName, ["BANK_NAME"] = l.BankName,
                ["OPP_ACC_NO"] = l.PayAccount, ["OPP_ACC_NAME"] = l.PayName, ["OPP_ACC_BANK"] = l.PayBank, ["CD_SIGN"] = l.Direction,
                ["AMT"] = l.Amount.ToString(CultureInfo.InvariantCulture), ["F_LY"] = l.ModeName, ["BAL"] = l.Balance.ToString(CultureInfo.InvariantCulture),
                ["BIF_CODE"] = "B" + l.FlowNo, ["CUR"] = l.Currency, ["ABS"] = l.Abstract, ["POSTSCRIPT"] = l.Postscript,
                ["TRANS_TIME"] = l.Time.ToString("yyyyMMddHHmmss"), ["USES"] = l.Uses
            }));
            var reply = new JObject
            {
                ["HEAD"] = new JObject { ["SYS_SENDER"] = "BANK", ["SYS_RECIEVER"] = "ERP", ["InterfaceId"] = "queryBisAccDtl", ["messageId"] = Guid.NewGuid().ToString("N"), ["sendDate"] = DateTime.Now.ToString("yyyyMMdd"), ["sendTime"] = DateTime.Now.ToString("HHmmss") },
                ["BFS_PAYBACK"] = list
            };
            request.Reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SoapCall.EnvelopeNs + "\"><soapenv:Body>"
                + "<ns:queryBisAccDtlResponse xmlns:ns=\"" + HqNs + "\"><ns:return>" + SecurityElement.Escape(reply.ToString(Newtonsoft.Json.Formatting.None)) + "</ns:return></ns:queryBisAccDtlResponse>"
                + "</soapenv:Body></soapenv:Envelope>";
        }

        void Form(ServiceRequest request)
        {
            request.ReplyContentType = "text/xml; charset=utf-8";
            string message = request.Body.Substring("message=".Length);
            lock (Calls) Calls.Add(new KeyValuePair<string, string>("form", message));
            var doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(message); }
            catch (XmlException)
            {
                try { doc.LoadXml(HttpUtility.UrlDecode(message)); }
                catch (XmlException) { request.Reply = FormError("message is not XML"); return; }
            }
            string code = Text(doc, "trade/head/code"), sysCode = Text(doc, "trade/head/sysCode"), organCode = Text(doc, "trade/head/organCode");
            if (code != "QryAccDtl") { request.Reply = FormError("unknown trade code " + code); return; }
            if (!Systems.TryGetValue(sysCode, out string secret) || secret != organCode) { request.Reply = FormError("unknown system " + sysCode); return; }
            string account = Text(doc, "trade/body/accountCode");
            DateTime from, to;
            if (!Known(account) || !DateTime.TryParse(Text(doc, "trade/body/beginDate"), out from) || !DateTime.TryParse(Text(doc, "trade/body/endDate"), out to))
            { request.Reply = FormError("account or dates not valid"); return; }
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><trade><head><code>QryAccDtl</code><uuid>" + SecurityElement.Escape(Text(doc, "trade/head/uuid")) + "</uuid><result>0</result></head><record>");
            foreach (BankLine l in Find(account, from, to))
                sb.Append("<entity><tradeUUID>" + Esc(l.FlowNo) + "</tradeUUID><tradeDate>" + l.Time.ToString("yyyy-MM-dd") + "</tradeDate><tradeTime>" + l.Time.ToString("yyyy-MM-dd HH:mm:ss")
                    + "</tradeTime><tradeType>" + (l.Direction == "C" ? "0" : "1") + "</tradeType><tradeMoney>" + l.Amount.ToString(CultureInfo.InvariantCulture)
                    + "</tradeMoney><otherCode>" + Esc(l.PayAccount) + "</otherCode><otherName>" + Esc(l.PayName) + "</otherName><otherBank>" + Esc(l.PayBank)
                    + "</otherBank><tradeUsage>" + Esc(l.Uses) + "</tradeUsage><tradePost>" + Esc(l.Postscript) + "</tradePost><tradeAbs>" + Esc(l.Abstract)
                    + "</tradeAbs><tradeMemo></tradeMemo></entity>");
            request.Reply = sb.Append("</record></trade>").ToString();
        }

        /// <summary>The account's transactions from the first day to the end of the last.</summary>
        List<BankLine> Find(string account, DateTime from, DateTime to)
        {
            lock (Lines) return Lines.Where(l => l.Account == account && l.Time >= from.Date && l.Time < to.Date.AddDays(1)).OrderBy(l => l.Time).ToList();
        }

        bool Known(string account)
        {
            lock (Lines) return Lines.Any(l => l.Account == account);
        }

        static DateTime Day(string yyyyMMdd)
        {
            return DateTime.ParseExact(yyyyMMdd, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        static string Refuse(int code, string message)
        {
            return new JObject { ["code"] = code, ["message"] = message }.ToString(Newtonsoft.Json.Formatting.None);
        }

        static string FormError(string message)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><trade><head><code>ERR</code><result>1</result><message>" + SecurityElement.Escape(message) + "</message></head></trade>";
        }

        static string Text(XmlDocument doc, string xpath)
        {
            XmlNode n = doc.SelectSingleNode(xpath);
            return n == null ? "" : n.InnerText;
        }

        static string Esc(string s)
        {
            return SecurityElement.Escape(s ?? "");
        }
    }
}
