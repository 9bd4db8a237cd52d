// Stand-in for the HLife platform (合生活) that takes the receipts and advance-receipt refunds of
// the property fees: GET /oauth/token?grant_type=client_credentials&client_id=..&client_secret=..
// gives a token to the client of HLifeAccount.xml ({"access_token":..,"token_type":"bearer",
// "expires_in":7200}; another client gets HTTP 401 {"error":"invalid_client"}); POST
// /invoke/jallevexPropertyFees/batch?access_token=.. takes a JSON array of receipts
// ({"propertyFees":{jallevexPaySn, payAmount, payTime, ...},"propertyFeesItemList":[{billNo, amount,
// ...}]}) and /invoke/jallevexPropertyFees/refundBatch?access_token=.. an array of refunds
// ({jallevexPaySn, payBackAmount, payBackTime}); both answer {"code":"1"|"0","message":..}. It
// keeps what it took; it refuses an unknown token, a receipt without serial, a serial it holds, an
// amount that is not a number, items that do not add up to payAmount, and a refund without serial
// or with an amount not above 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class HLifeService : IOutsideSystem
    {
        readonly object gate = new object();
        readonly string clientID;
        readonly string secret;
        readonly List<string> tokens = new List<string>();

        public string Name { get { return "hlife"; } }
        /// <summary>The receipts taken, as sent.</summary>
        public List<JObject> Receipts { get; } = new List<JObject>();
        /// <summary>The refunds taken, as sent.</summary>
        public List<JObject> Refunds { get; } = new List<JObject>();

        public HLifeService(string clientID, string secret)
        {
            this.clientID = clientID;
            this.secret = secret;
        }

        /// <summary>The stand-in for the client of the plug-in's HLifeAccount.xml (file).</summary>
        public static HLifeService FromConfig(string file)
        {
            XElement root = XDocument.Load(file).Root;
            return new HLifeService((string)root.Element("clientID"), (string)root.Element("secret"));
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            var query = HttpUtility.ParseQueryString(request.Query ?? "");
            lock (gate)
            {
                if (request.Path == "/oauth/token")
                {
                    if (query["grant_type"] != "client_credentials" || query["client_id"] != clientID || query["client_secret"] != secret)
                    {
                        request.Status = 401;
                        request.Reply = "{\"error\":\"invalid_client\"}";
                        return;
                    }
                    string token = "T" + (tokens.Count + 1).ToString("0000");
                    tokens.Add(token);
                    request.Reply = new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 7200 }.ToString(Formatting.None);
                    return;
                }
                bool batch = request.Path == "/invoke/jallevexPropertyFees/batch";
                if (!batch && request.Path != "/invoke/jallevexPropertyFees/refundBatch")
                {
                    request.Status = 404;
                    request.Reply = Reply(false, "没有接口" + request.Path);
                    return;
                }
                if (!tokens.Contains(query["access_token"] ?? ""))
                {
                    request.Reply = Reply(false, "access_token无效");
                    return;
                }
                JArray list;
                try { list = JArray.Parse(request.Body ?? ""); }
                catch (JsonException ex) { request.Reply = Reply(false, "报文不是JSON数组：" + ex.Message); return; }
                request.Reply = batch ? TakeReceipts(list) : TakeRefunds(list);
            }
        }

        string TakeReceipts(JArray list)
        {
            foreach (JObject receipt in list.OfType<JObject>())
            {
                JObject fees = receipt["propertyFees"] as JObject;
                string sn = fees == null ? "" : Text(fees, "jallevexPaySn");
                if (sn == "") return Reply(false, "收款缺少流水号jallevexPaySn");
                if (Receipts.Any(r => Text((JObject)r["propertyFees"], "jallevexPaySn") == sn)) return Reply(false, "流水号" + sn + "已推送");
                if (!IsNumber(fees["payAmount"])) return Reply(false, "流水号" + sn + "的金额不是数字");
                var items = (receipt["propertyFeesItemList"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                if (items.Any(i => !IsNumber(i["amount"]))) return Reply(false, "流水号" + sn + "的费用金额不是数字");
                if (items.Count > 0 && items.Sum(i => Amount(i["amount"])) != Amount(fees["payAmount"]))
                    return Reply(false, "流水号" + sn + "的费用合计" + items.Sum(i => Amount(i["amount"])) + "与收款金额" + Amount(fees["payAmount"]) + "不一致");
            }
            Receipts.AddRange(list.OfType<JObject>());
            return Reply(true, "接收收款" + list.Count + "笔");
        }

        string TakeRefunds(JArray list)
        {
            foreach (JObject refund in list.OfType<JObject>())
            {
                if (Text(refund, "jallevexPaySn") == "") return Reply(false, "退款缺少流水号jallevexPaySn");
                if (!IsNumber(refund["payBackAmount"]) || Amount(refund["payBackAmount"]) <= 0)
                    return Reply(false, "流水号" + Text(refund, "jallevexPaySn") + "的退款金额应大于0");
            }
            Refunds.AddRange(list.OfType<JObject>());
            return Reply(true, "接收退款" + list.Count + "笔，金额" + list.OfType<JObject>().Sum(r => Amount(r["payBackAmount"])));
        }

        static bool IsNumber(JToken t)
        {
            return t is JValue v && v.Value != null && decimal.TryParse(Convert.ToString(v.Value, CultureInfo.InvariantCulture), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal _);
        }

        static decimal Amount(JToken t)
        {
            return IsNumber(t) ? decimal.Parse(Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture) : 0m;
        }

        static string Text(JObject o, string name)
        {
            JToken t = o == null ? null : o[name];
            return t == null || t.Type == JTokenType.Null ? "" : ((string)t ?? "").Trim();
        }

        static string Reply(bool ok, string message)
        {
            return new JObject { ["code"] = ok ? "1" : "0", ["message"] = message }.ToString(Formatting.None);
        }
    }
}
