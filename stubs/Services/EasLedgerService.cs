// Stand-in for the EAS general ledger's web services that the host's finance module calls
// (Jallevex.ExportFinance.Data): the login service EASLogin (urn:eas:login, login gives a session)
// and the voucher facade WSGLWebServiceFacade (urn:eas:gl: importVoucher, deleteVoucher,
// checkVoucher, each with the session in the CustomSoapHeader SOAP header), document/literal SOAP
// 1.1 under /ormrpc/services/. Its user accounts and the vouchers it holds at the start come from
// the data file's "outside" section "easgl" (Load); it keeps the sessions it gave, the vouchers it
// imported (numbering them by company, period and voucher word) and every call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A voucher the ledger holds: the number it gave and the rows it was sent.</summary>
    public class LedgerVoucher
    {
        public string Number { get; set; }
        public string Company { get; set; }
        public int Year { get; set; }
        public int Period { get; set; }
        public string VoucherType { get; set; }
        /// <summary>The rows' description: the sender's reference of the voucher.</summary>
        public string Reference { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public List<XElement> Rows { get; set; }
    }

    /// <summary>One call: the method, its parameters as sent and the reply value (or the fault text).</summary>
    public class LedgerCall
    {
        public string Method { get; set; }
        public string SessionId { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
        public string Reply { get; set; }
    }

    public class EasLedgerService : IOutsideSystem
    {
        public const string LoginNs = "urn:eas:login";
        public const string GlNs = "urn:eas:gl";
        const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";

        readonly object gate = new object();
        readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        int lastSession;

        public string Name { get { return "easgl"; } }

        /// <summary>The ledger's users by name, with their passwords.</summary>
        public Dictionary<string, string> Users { get; } = new Dictionary<string, string>();
        public List<string> Sessions { get; } = new List<string>();
        public List<LedgerVoucher> Vouchers { get; } = new List<LedgerVoucher>();
        public List<LedgerCall> Calls { get; } = new List<LedgerCall>();

        /// <summary>Holds the records of the data file's part for it (null: none): "users" (userName,
        /// password) and "vouchers" as LedgerVoucher (number, company, year, period, voucherType,
        /// reference, debit, credit); no sessions or calls, and numbering starts again.</summary>
        public EasLedgerService Load(JToken data)
        {
            lock (gate)
            {
                Users.Clear(); Sessions.Clear(); Vouchers.Clear(); Calls.Clear(); counters.Clear();
                lastSession = 0;
                foreach (JObject user in (data?["users"] as JArray ?? new JArray()).OfType<JObject>())
                    Users[(string)user["userName"]] = (string)user["password"];
                foreach (LedgerVoucher held in OutsideRecords.List<LedgerVoucher>(data?["vouchers"]))
                {
                    held.Rows = held.Rows ?? new List<XElement>();
                    Vouchers.Add(held);
                }
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            XElement call = Call(request.Body);
            if (call == null) { Fault(request, "Client", "请求不是SOAP消息"); return; }
            var record = new LedgerCall
            {
                Method = call.Name.LocalName,
                SessionId = SessionOf(call),
                Parameters = call.Elements().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Value),
            };
            string ns, body;
            lock (gate)
            {
                if (request.Path.EndsWith("/EASLogin", StringComparison.OrdinalIgnoreCase) && record.Method == "login")
                {
                    ns = LoginNs;
                    body = Login(call, record);
                }
                else if (request.Path.EndsWith("/WSGLWebServiceFacade", StringComparison.OrdinalIgnoreCase))
                {
                    ns = GlNs;
                    body = Facade(call, record);
                }
                else body = ns = null;
                if (body == null) record.Reply = "No such operation '" + record.Method + "'";
                Calls.Add(record);
            }
            if (body == null) { Fault(request, "Client", record.Reply); return; }
            request.Reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SoapCall.EnvelopeNs
                + "\" xmlns:xsi=\"" + XsiNs + "\"><soapenv:Body><" + record.Method + "Response xmlns=\"" + ns + "\">" + body
                + "</" + record.Method + "Response></soapenv:Body></soapenv:Envelope>";
        }

        static void Fault(ServiceRequest request, string code, string text)
        {
            request.Status = 500;
            request.Reply = Soap.Fault(code, text);
        }

        /// <summary>The first element of the envelope's Body, or null.</summary>
        static XElement Call(string body)
        {
            XDocument doc;
            try { doc = XDocument.Parse(body ?? ""); }
            catch (XmlException) { return null; }
            XElement envelope = doc.Root;
            if (envelope == null || envelope.Name != XName.Get("Envelope", SoapCall.EnvelopeNs)) return null;
            XElement soapBody = envelope.Element(XName.Get("Body", SoapCall.EnvelopeNs));
            return soapBody == null ? null : soapBody.Elements().FirstOrDefault();
        }

        /// <summary>The SessionId of the request's CustomSoapHeader, or null.</summary>
        static string SessionOf(XElement call)
        {
            XElement header = call.Document.Root.Element(XName.Get("Header", SoapCall.EnvelopeNs));
            XElement custom = header == null ? null : header.Elements().FirstOrDefault(e => e.Name.LocalName == "CustomSoapHeader");
            XElement id = custom == null ? null : custom.Elements().FirstOrDefault(e => e.Name.LocalName == "SessionId");
            return id == null ? null : id.Value;
        }

        static string Part(XElement call, string name)
        {
            XElement e = call.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            return e == null ? null : e.Value;
        }

        static string Element(string name, string value)
        {
            return "<" + name + ">" + SecurityElement.Escape(value ?? "") + "</" + name + ">";
        }

        /// <summary>A session for a known user and password; otherwise an empty (nil) context.</summary>
        string Login(XElement call, LedgerCall record)
        {
            string user = Part(call, "userName") ?? "", password = Part(call, "password");
            string ok;
            if (!Users.TryGetValue(user, out ok) || ok != password)
            {
                record.Reply = "";
                return "<loginReturn xsi:nil=\"true\"/>";
            }
            string session = "GLS" + (++lastSession).ToString("000000");
            Sessions.Add(session);
            record.Reply = session;
            return "<loginReturn>" + Element("sessionId", session) + Element("userName", user) + "</loginReturn>";
        }

        /// <summary>The reply of a facade method, or null when there is no such method.</summary>
        string Facade(XElement call, LedgerCall record)
        {
            bool loggedIn = record.SessionId != null && Sessions.Contains(record.SessionId);
            switch (record.Method)
            {
                case "importVoucher":
                    record.Reply = Import(call, loggedIn);
                    return Element("importVoucherReturn", record.Reply);
                case "deleteVoucher":
                    record.Reply = Delete(call, loggedIn).ToString(CultureInfo.InvariantCulture);
                    return Element("deleteVoucherReturn", record.Reply);
                case "checkVoucher":
                    record.Reply = Check(call, loggedIn);
                    return Element("checkVoucherReturn", record.Reply);
            }
            return null;
        }

        /// <summary>
        /// Imports the rows of one voucher. The reply is "code|company|period|number sent|message|ledger number";
        /// a field that would be empty is "-", so that no field drops out of the bar-separated text.
        /// </summary>
        string Import(XElement call, bool loggedIn)
        {
            XElement list = call.Elements().FirstOrDefault(e => e.Name.LocalName == "vouchers");
            List<XElement> rows = list == null ? new List<XElement>() : list.Elements().ToList();
            XElement first = rows.FirstOrDefault();
            string company = first == null ? "" : Part(first, "companyNumber") ?? "";
            string word = first == null ? "" : Part(first, "voucherType") ?? "";
            string sent = first == null ? "" : Part(first, "voucherNumber") ?? "";
            int year = first == null ? 0 : Int(Part(first, "periodYear")), period = first == null ? 0 : Int(Part(first, "periodNumber"));
            string periodText = year + "." + period.ToString("00");
            if (!loggedIn) return Refuse(company, periodText, sent, "1001", "会话无效，请先登录");
            if (rows.Count == 0) return Refuse(company, periodText, sent, "1002", "没有凭证分录");
            decimal debit = 0, credit = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                XElement row = rows[i];
                foreach (string field in new[] { "companyNumber", "bookedDate", "voucherType", "accountNumber" })
                    if (string.IsNullOrEmpty(Part(row, field)))
                        return Refuse(company, periodText, sent, "1003", "第" + (i + 1) + "行缺少" + field);
                if (Part(row, "companyNumber") != company || Part(row, "voucherType") != word || Part(row, "voucherNumber") != sent
                    || Int(Part(row, "periodYear")) != year || Int(Part(row, "periodNumber")) != period)
                    return Refuse(company, periodText, sent, "1004", "第" + (i + 1) + "行与首行不是同一张凭证");
                decimal d, c;
                if (!decimal.TryParse(Part(row, "debitAmount"), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                    || !decimal.TryParse(Part(row, "creditAmount"), NumberStyles.Float, CultureInfo.InvariantCulture, out c))
                    return Refuse(company, periodText, sent, "1005", "第" + (i + 1) + "行金额不是数字");
                debit += d;
                credit += c;
            }
            if (year < 1900 || period < 1 || period > 12) return Refuse(company, periodText, sent, "1006", "期间不正确");
            if (debit != credit || debit == 0)
                return Refuse(company, periodText, sent, "2001", "借贷不平衡：借方合计" + debit.ToString(CultureInfo.InvariantCulture)
                    + "，贷方合计" + credit.ToString(CultureInfo.InvariantCulture));
            string reference = Part(first, "description") ?? "";
            LedgerVoucher held = Vouchers.FirstOrDefault(v => v.Company == company && reference != "" && v.Reference == reference);
            if (held != null) return Refuse(company, periodText, sent, "3100", "参考信息" + reference + "的凭证已引入，凭证号" + held.Number);

            string number = EasShareCenterService.Assign(counters, company + "|" + periodText + "|" + word, word + "-", "0000",
                n => Vouchers.Any(v => v.Company == company && v.Year == year && v.Period == period && v.Number == n));
            Vouchers.Add(new LedgerVoucher
            {
                Number = number, Company = company, Year = year, Period = period, VoucherType = word, Reference = reference,
                Debit = debit, Credit = credit, Rows = rows,
            });
            return string.Join("|", "0000", company, periodText, sent == "" ? "-" : sent, "导入成功", number);
        }

        static string Refuse(string company, string period, string sent, string code, string message)
        {
            return string.Join("|", new[] { code, company, period, sent, message }.Select(f => string.IsNullOrEmpty(f) ? "-" : f)) + "|";
        }

        /// <summary>0 when the voucher (company, period "yyyy.MM", number, reference) was held and is now deleted; else the error code.</summary>
        int Delete(XElement call, bool loggedIn)
        {
            if (!loggedIn) return -1;
            string company = Part(call, "companyNumber"), period = Part(call, "period") ?? "";
            string number = Part(call, "voucherNumber"), reference = Part(call, "description");
            if (string.IsNullOrEmpty(company)) return 10000;
            if (!Regex.IsMatch(period, @"^\d{4}\.(0[1-9]|1[0-2])$")) return 10002;
            if (string.IsNullOrEmpty(number)) return 10003;
            if (string.IsNullOrEmpty(reference)) return 10004;
            int year = int.Parse(period.Substring(0, 4)), month = int.Parse(period.Substring(5));
            LedgerVoucher held = Vouchers.FirstOrDefault(v => v.Company == company && v.Year == year && v.Period == month && v.Number == number && v.Reference == reference);
            if (held == null) return 10005;
            Vouchers.Remove(held);
            return 0;
        }

        /// <summary>The number of the voucher with that reference in the period, when its debit total is the amount; else "#code message".</summary>
        string Check(XElement call, bool loggedIn)
        {
            if (!loggedIn) return "#1001 会话无效，请先登录";
            string company = Part(call, "companyNumber"), reference = Part(call, "description");
            int year = Int(Part(call, "periodYear")), month = Int(Part(call, "periodNumber"));
            decimal amount;
            decimal.TryParse(Part(call, "amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
            LedgerVoucher held = Vouchers.FirstOrDefault(v => v.Company == company && v.Year == year && v.Period == month && v.Reference == reference);
            if (held == null) return "#0001 未找到参考信息为" + reference + "的凭证";
            if (held.Debit != amount) return "#0002 金额不符：凭证" + held.Number + "借方合计" + held.Debit.ToString(CultureInfo.InvariantCulture);
            return held.Number;
        }

        static int Int(string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }
}
