// Stand-in for the payment provider's merchant statement service (route paybill/, the Url of
// BankFileFtpConfig.xml's PayBill): the XML request {mch_id, bill_date yyyyMMdd, bill_type,
// nonce_str, service pay.bill.merchant, sign = upper MD5 of the fields in key order and
// "&key=KEY"} is answered with the merchant's statement of that day as CSV lines joined by CRLF:
// a header, one line per trade with each value after a backtick (",`" between values), and a
// summary header and line. A bad sign, an unknown merchant or service, or a day without trades is
// answered with one JSON line {result, message}. The merchants and trades come from the data file's
// "outside" section "paybill" (merchants: key by mch_id; trades, a day relative to the run as
// "{today-1} 10:00").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class PayBillService : IOutsideSystem
    {
        public class PayBillTrade
        {
            public string Merchant;
            public DateTime Time;
            public string PlatformOrderNo;
            public string MerchantOrderNo;
            public string TradeType = "pay.weixin.native";
            public decimal Amount;
            public decimal Fee;
        }

        public string Name { get { return "paybill"; } }

        /// <summary>The merchants, by mch_id, with their signing key.</summary>
        public Dictionary<string, string> Merchants { get; } = new Dictionary<string, string>();

        public List<PayBillTrade> Trades { get; } = new List<PayBillTrade>();

        /// <summary>The statements asked for, as "mch_id bill_date".</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>
        /// Knows the merchants and holds the trades of the data file's part for it (null: none): "merchants" the keys by
        /// mch_id, "trades" PayBillTrade's fields by name; and no calls.
        /// </summary>
        public PayBillService Load(JToken data)
        {
            OutsideRecords.Replace(Merchants, data?["merchants"]);
            OutsideRecords.Replace(Trades, data?["trades"]);
            lock (Calls) Calls.Clear();
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "text/plain; charset=utf-8";
            var doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(request.Body ?? ""); }
            catch (XmlException) { request.Reply = Fail("request is not XML"); return; }
            Func<string, string> f = name => doc.SelectSingleNode("xml/" + name)?.InnerText ?? "";
            string mch = f("mch_id"), date = f("bill_date");
            lock (Calls) Calls.Add(mch + " " + date);
            if (f("service") != "pay.bill.merchant") { request.Reply = Fail("unknown service " + f("service")); return; }
            if (!Merchants.TryGetValue(mch, out string key)) { request.Reply = Fail("unknown mch_id " + mch); return; }
            string src = "bill_date=" + date + "&bill_type=" + f("bill_type") + "&mch_id=" + mch + "&nonce_str=" + f("nonce_str") + "&service=" + f("service") + "&key=" + key;
            if (f("sign") != Digest.Md5(src, Encoding.Default).ToUpperInvariant()) { request.Reply = Fail("签名错误"); return; }
            DateTime day;
            if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) { request.Reply = Fail("bill_date is not yyyyMMdd"); return; }
            List<PayBillTrade> trades;
            lock (Trades) trades = Trades.Where(t => t.Merchant == mch && t.Time.Date == day).OrderBy(t => t.Time).ToList();
            if (trades.Count == 0) { request.Reply = Fail("no bill on " + date); return; }
            var lines = new List<string> { "交易时间,商户号,平台订单号,商户订单号,交易类型,交易状态,总金额,手续费,结算金额" };
            lines.AddRange(trades.Select(t => "`" + string.Join(",`", t.Time.ToString("yyyy-MM-dd HH:mm:ss"), t.Merchant, t.PlatformOrderNo, t.MerchantOrderNo, t.TradeType, "SUCCESS",
                Money(t.Amount), Money(t.Fee), Money(t.Amount - t.Fee))));
            lines.Add("总交易单数,总交易额,手续费总金额,结算总金额");
            lines.Add("`" + string.Join(",`", trades.Count.ToString(), Money(trades.Sum(t => t.Amount)), Money(trades.Sum(t => t.Fee)), Money(trades.Sum(t => t.Amount - t.Fee))));
            request.Reply = string.Join("\r\n", lines);
        }

        static string Money(decimal d)
        {
            return d.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string Fail(string message)
        {
            return "{\"result\":\"FAIL\",\"message\":\"" + message.Replace("\"", "'") + "\"}";
        }
    }
}
