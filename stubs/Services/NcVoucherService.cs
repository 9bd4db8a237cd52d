// Stand-in for the NC general ledger's voucher import service (INCVoucherService, namespace
// http://yghc.web.uapbd.itf.nc/INCVoucherService), at the URL of an NC export scheme (here
// /nc/services/INCVoucherService): the SOAP 1.1 document/literal call disGHVoucherData(string,
// string1, string2) with a <ufinterface billtype='vouchergl'> voucher in string, answered (in
// <return>) by <data><resultcode>1</resultcode>...</data> with the voucher number it gave, or by
// resultcode -1 and the reason in resultexcption/ufinterface/sendresult/resultdescription. It keeps
// the vouchers it took; it refuses a document that is not a voucher, a voucher without key, book,
// year, period, preparer, organisation or lines, a line without subject or with no amount,
// debits that differ from credits, and a voucher key it holds unless replace is Y.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace ServiceStandIns
{
    /// <summary>A voucher the ledger took: its key, book, period, the number it was given and its lines.</summary>
    public class NcLedgerVoucher
    {
        public string Key { get; set; }
        public string Book { get; set; }
        public string Year { get; set; }
        public string Period { get; set; }
        public string Number { get; set; }
        public string Preparer { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        /// <summary>The details/item lines as sent.</summary>
        public List<XElement> Lines { get; set; } = new List<XElement>();
    }

    public class NcVoucherService : IOutsideSystem
    {
        public const string Ns = "http://yghc.web.uapbd.itf.nc/INCVoucherService";

        readonly object gate = new object();

        public string Name { get { return "nc"; } }

        /// <summary>The vouchers taken, in order, one per key.</summary>
        public List<NcLedgerVoucher> Vouchers { get; } = new List<NcLedgerVoucher>();

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || call.Method != "disGHVoucherData")
            {
                request.Status = 500;
                request.Reply = Soap.Fault("Client", call == null ? "not a SOAP request" : "unknown operation " + call.Method);
                return;
            }
            string reply;
            lock (gate) reply = Import(call.Part("string"));
            request.Reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SoapCall.EnvelopeNs + "\"><soapenv:Body>"
                + "<ns:disGHVoucherDataResponse xmlns:ns=\"" + Ns + "\"><return>" + SecurityElement.Escape(reply) + "</return></ns:disGHVoucherDataResponse>"
                + "</soapenv:Body></soapenv:Envelope>";
        }

        string Import(string document)
        {
            XElement root;
            try { root = XDocument.Parse(document ?? "").Root; }
            catch (XmlException ex) { return Refused("报文不是合法的XML：" + ex.Message); }
            if (root.Name.LocalName != "ufinterface" || (string)root.Attribute("billtype") != "vouchergl")
                return Refused("不是凭证报文(ufinterface billtype=vouchergl)");
            XElement head = root.Element("voucher")?.Element("voucher_head");
            if (head == null) return Refused("报文没有凭证表头voucher_head");
            string key = Value(head, "pk_voucher");
            string missing = string.Join("、", new[] { "pk_voucher", "pk_accountingbook", "year", "period", "pk_prepared", "pk_org" }.Where(f => Value(head, f) == ""));
            if (missing != "") return Refused("凭证" + key + "的" + missing + "不能为空");

            var voucher = new NcLedgerVoucher { Key = key, Book = Value(head, "pk_accountingbook"), Year = Value(head, "year"), Period = Value(head, "period"), Preparer = Value(head, "pk_prepared") };
            voucher.Lines = (head.Element("details")?.Elements("item") ?? Enumerable.Empty<XElement>()).ToList();
            if (voucher.Lines.Count == 0) return Refused("凭证" + key + "没有分录");
            for (int i = 0; i < voucher.Lines.Count; i++)
            {
                XElement line = voucher.Lines[i];
                if (Value(line, "pk_accasoa") == "") return Refused("凭证" + key + "第" + (i + 1) + "行分录没有科目");
                decimal debit, credit;
                if (!Amount(line, "debitamount", out debit) || !Amount(line, "creditamount", out credit))
                    return Refused("凭证" + key + "第" + (i + 1) + "行分录的金额不是数字");
                if (debit == 0 && credit == 0) return Refused("凭证" + key + "第" + (i + 1) + "行分录借贷金额都为零");
                voucher.Debit += debit;
                voucher.Credit += credit;
            }
            if (voucher.Debit != voucher.Credit)
                return Refused("凭证" + key + "借贷不平衡：借方" + voucher.Debit.ToString(CultureInfo.InvariantCulture) + "，贷方" + voucher.Credit.ToString(CultureInfo.InvariantCulture));

            NcLedgerVoucher held = Vouchers.FirstOrDefault(v => v.Key == key);
            if (held != null && (string)root.Attribute("replace") != "Y")
                return Refused("凭证" + key + "已导入（凭证号" + held.Number + "），不允许重复导入");
            if (held != null)
            {
                voucher.Number = held.Number;
                Vouchers[Vouchers.IndexOf(held)] = voucher;
            }
            else
            {
                voucher.Number = (Vouchers.Count(v => v.Book == voucher.Book && v.Year == voucher.Year && v.Period == voucher.Period) + 1).ToString("0000");
                Vouchers.Add(voucher);
            }
            return "<data><resultcode>1</resultcode><resultdescription>凭证" + SecurityElement.Escape(key) + "导入成功</resultdescription>"
                + "<content>" + voucher.Number + "</content></data>";
        }

        static string Refused(string reason)
        {
            return "<data><resultcode>-1</resultcode><resultexcption><ufinterface><sendresult><resultcode>-1</resultcode>"
                + "<resultdescription>" + SecurityElement.Escape(reason) + "</resultdescription></sendresult></ufinterface></resultexcption></data>";
        }

        /// <summary>A line's amount of that name: 0 when the line has none, false when it is not a number.</summary>
        static bool Amount(XElement line, string name, out decimal amount)
        {
            string text = Value(line, name);
            amount = 0;
            return text == "" || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        static string Value(XElement parent, string name)
        {
            XElement e = parent.Element(name);
            return e == null ? "" : e.Value.Trim();
        }
    }
}
