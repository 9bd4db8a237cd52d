// Stand-in for the acquiring bank's settlement-file service (route settle/, the WebUrl of a ZYJHPay
// merchant account): findLiquidateFile {merchantNo, tranDate yyyyMMdd, sign} answers the merchant's
// settlement file of that day as fixed-width text - a title line, a dashed rule, one record of 237
// characters per trade (merchant 15, merchant order 32, terminal 8, date 8, time 6, amount 14, fee
// 14, settle amount 14, trade code 4, pay way 4, bank order 32, trade number 30, auth code 6,
// instalments 4, batch 6, reference 12, card 28), a dashed rule and a count. The sign is the upper
// MD5 of "merchantNo=..&tranDate=..&merKey=KEY" with the merchant's key; a bad sign or an unknown
// merchant is answered with one error line. The merchants and settlements come from the data file's
// "outside" section "settle" (merchants: key by merchant number; settlements).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class SettlementFileService : IOutsideSystem
    {
        public class Settlement
        {
            public string Merchant;
            public DateTime Time;
            public string MerchantOrderNo;
            public string Terminal = "T0000001";
            public decimal Amount;
            public decimal Fee;
            public string TradeCode = "0001";
            /// <summary>"weix", "zfba", "card", ...</summary>
            public string PayWay = "card";
            public string BankOrderNo;
            public string TradeNo = "";
            public string AuthCode = "";
            public string Batch = "000001";
            public string Reference;
            public string Card = "";
        }

        public string Name { get { return "settle"; } }

        /// <summary>The merchants, by merchant number, with their signing key.</summary>
        public Dictionary<string, string> Merchants { get; } = new Dictionary<string, string>();

        public List<Settlement> Settlements { get; } = new List<Settlement>();

        /// <summary>The requests answered (merchant number and date).</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>
        /// Knows the merchants and holds the settlements of the data file's part for it (null: none): "merchants" the
        /// keys by merchant number, "settlements" Settlement's fields by name; and no calls.
        /// </summary>
        public SettlementFileService Load(JToken data)
        {
            OutsideRecords.Replace(Merchants, data?["merchants"]);
            OutsideRecords.Replace(Settlements, data?["settlements"]);
            lock (Calls) Calls.Clear();
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "text/plain; charset=utf-8";
            if (request.Path.TrimEnd('/') != "/findLiquidateFile")
            {
                request.Status = 404;
                request.Reply = "no such service";
                return;
            }
            JObject o;
            try { o = JObject.Parse(request.Body ?? ""); }
            catch (Newtonsoft.Json.JsonException) { request.Reply = "ERROR: request is not JSON"; return; }
            string merchant = (string)o["merchantNo"], date = (string)o["tranDate"];
            lock (Calls) Calls.Add(merchant + " " + date);
            if (merchant == null || !Merchants.TryGetValue(merchant, out string key)) { request.Reply = "ERROR: unknown merchant " + merchant; return; }
            if ((string)o["sign"] != Digest.Md5("merchantNo=" + merchant + "&tranDate=" + date + "&merKey=" + key).ToUpperInvariant()) { request.Reply = "ERROR: sign error"; return; }
            DateTime day;
            if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) { request.Reply = "ERROR: tranDate is not yyyyMMdd"; return; }
            List<Settlement> list;
            lock (Settlements) list = Settlements.Where(s => s.Merchant == merchant && s.Time.Date == day).OrderBy(s => s.Time).ToList();
            string rule = new string('-', 237);
            var sb = new StringBuilder("SETTLEMENT FILE " + merchant + " " + date + "\n" + rule + "\n");
            foreach (Settlement s in list)
                sb.Append(F(s.Merchant, 15) + F(s.MerchantOrderNo, 32) + F(s.Terminal, 8) + F(s.Time.ToString("yyyyMMdd"), 8) + F(s.Time.ToString("HHmmss"), 6)
                    + F(Money(s.Amount), 14) + F(Money(s.Fee), 14) + F(Money(s.Amount - s.Fee), 14) + F(s.TradeCode, 4) + F(s.PayWay, 4) + F(s.BankOrderNo, 32)
                    + F(s.TradeNo, 30) + F(s.AuthCode, 6) + F("", 4) + F(s.Batch, 6) + F(s.Reference, 12) + F(s.Card, 28)).Append("\n");
            request.Reply = sb.Append(rule + "\nTOTAL " + list.Count + "\n").ToString();
        }

        static string Money(decimal d)
        {
            return d.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string F(string value, int width)
        {
            value = value ?? "";
            return value.Length >= width ? value.Substring(0, width) : value.PadRight(width);
        }
    }
}
