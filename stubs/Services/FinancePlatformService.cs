// Stand-in for the finance platform (NFS) that takes the HQ receipt and payment work orders: POST
// JSON to /receive (a receipt: HEAD, ERP_JS_TYSKD_HEAD, ERP_JS_TYSKD_ITEM) and to /pay (a payment:
// HEAD, ERP_JS_TYFKD_HEAD, ERP_JS_TYFKD_ITEM), answered {"E_CODE":"S"|"E","E_MSG":...}. It numbers
// each bill it takes (SK or FK and six digits) and keeps it by its F_ID; it refuses a message
// without sender or message ID, a bill without F_ID or lines, lines that do not add up to the head's
// amount (receipts F_SKJE by F_SKJE, payments F_SQJE by F_BCZF) and an F_ID it already holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A bill the platform took: the number it gave and the JSON it got.</summary>
    public class FinanceBill
    {
        public string Number { get; set; }
        public string FID { get; set; }
        public JObject Data { get; set; }
    }

    public class FinancePlatformService : IOutsideSystem
    {
        readonly object gate = new object();

        public string Name { get { return "nfs"; } }
        public List<FinanceBill> Receipts { get; } = new List<FinanceBill>();
        public List<FinanceBill> Payments { get; } = new List<FinanceBill>();

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            if (request.Path != "/receive" && request.Path != "/pay")
            {
                request.Status = 404;
                request.Reply = Reply(false, "没有接口" + request.Path);
                return;
            }
            bool receipt = request.Path == "/receive";
            JObject bill;
            try { bill = JObject.Parse(request.Body ?? ""); }
            catch (JsonException ex) { request.Reply = Reply(false, "报文不是JSON：" + ex.Message); return; }
            lock (gate) request.Reply = receipt
                ? Take(bill, Receipts, "SK", "ERP_JS_TYSKD_HEAD", "ERP_JS_TYSKD_ITEM", "F_SKJE", "F_SKJE")
                : Take(bill, Payments, "FK", "ERP_JS_TYFKD_HEAD", "ERP_JS_TYFKD_ITEM", "F_SQJE", "F_BCZF");
        }

        string Take(JObject bill, List<FinanceBill> held, string prefix, string headName, string itemName, string headAmount, string itemAmount)
        {
            JObject message = bill["HEAD"] as JObject;
            if (message == null || Text(message, "SYS_SENDER") == "" || Text(message, "MESSAGELD") == "")
                return Reply(false, "报文头缺少发送系统或消息号");
            JObject head = bill[headName] as JObject;
            string fid = head == null ? "" : Text(head, "F_ID");
            if (fid == "") return Reply(false, "单据缺少F_ID");
            JArray items = bill[itemName] as JArray;
            if (items == null || items.Count == 0) return Reply(false, "单据" + fid + "没有明细");
            decimal total = items.Sum(i => Amount(i[itemAmount]));
            if (total != Amount(head[headAmount]))
                return Reply(false, "单据" + fid + "明细金额合计" + total + "与表头金额" + Amount(head[headAmount]) + "不一致");
            if (held.Any(b => b.FID == fid)) return Reply(false, "单据" + fid + "已存在，不能重复传送");
            var taken = new FinanceBill { Number = prefix + (held.Count + 1).ToString("000000"), FID = fid, Data = bill };
            held.Add(taken);
            return Reply(true, "单据" + fid + "已生成" + taken.Number);
        }

        static decimal Amount(JToken t)
        {
            return t == null || t.Type == JTokenType.Null ? 0m : Convert.ToDecimal((string)t, System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Text(JObject o, string name)
        {
            JToken t = o[name];
            return t == null || t.Type == JTokenType.Null ? "" : ((string)t ?? "").Trim();
        }

        static string Reply(bool ok, string message)
        {
            return new JObject { ["E_CODE"] = ok ? "S" : "E", ["E_MSG"] = message }.ToString(Formatting.None);
        }
    }
}
