// Stand-in for the e-invoice platform that JnlDataTimer issues blue invoices through, at
// ZTInvoiceConfig.xml's Url (here /zt/): POST invoice/blue takes {"appId","sign","data"}, the sign
// being the lower-case MD5 of the app ID, the data text and the app's secret, the data
// {"autoAudit","invoices":[...],"users":[...]}; it answers {"code","msg"}, code "0000" when it
// issued every invoice of the request. It numbers each invoice it issues (code and number per
// organisation), keeps it with its state ("issued", or "awaiting audit" without auto-audit) and
// the notices to its buyer, and refuses a bad app or sign, an invoice without serial number,
// buyer, organisation or lines, lines whose amounts do not add up to the total, a serial number it
// already issued and a notice for an invoice not in the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class ZtInvoiceService : IOutsideSystem
    {
        readonly object gate = new object();
        readonly Dictionary<string, int> numbers = new Dictionary<string, int>();

        public string Name { get { return "zt"; } }
        public string AppID { get; private set; }
        public string AppSecret { get; private set; }
        /// <summary>The invoices issued, as sent, with their code (FP_DM), number (FP_HM) and state.</summary>
        public List<JObject> Invoices { get; } = new List<JObject>();
        /// <summary>The notices to buyers, as sent.</summary>
        public List<JObject> Notices { get; } = new List<JObject>();

        public ZtInvoiceService(string appID, string appSecret)
        {
            AppID = appID;
            AppSecret = appSecret;
        }

        public static ZtInvoiceService FromConfig(string file)
        {
            var settings = IntegrateSettings.Read(file);
            return new ZtInvoiceService(settings["AppID"], settings["AppSecret"]);
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            if (request.Path != "/invoice/blue") { request.Status = 404; Reply(request, "9404", "no such interface"); return; }
            JObject body;
            try { body = JObject.Parse(request.Body ?? ""); }
            catch (JsonException) { Reply(request, "9001", "请求不是JSON"); return; }
            string data = (string)body["data"];
            if ((string)body["appId"] != AppID || data == null || (string)body["sign"] != Digest.Md5(AppID + data + AppSecret))
            {
                Reply(request, "9002", "应用或签名无效");
                return;
            }
            JObject content = JObject.Parse(data);
            JArray invoices = content["invoices"] as JArray ?? new JArray();
            JArray users = content["users"] as JArray ?? new JArray();
            bool autoAudit = (string)content["autoAudit"] == "1";
            lock (gate)
            {
                if (invoices.Count == 0) { Reply(request, "9003", "没有发票"); return; }
                foreach (JObject invoice in invoices)
                {
                    string error = Check(invoice);
                    if (error != null) { Reply(request, "9004", error); return; }
                }
                foreach (JObject user in users)
                    if (!invoices.Any(i => (string)i["FPQQLSH"] == (string)user["flowId"]))
                    {
                        Reply(request, "9005", "通知的流水号[" + user["flowId"] + "]不在本次开票中");
                        return;
                    }
                foreach (JObject invoice in invoices)
                {
                    string org = (string)invoice["ORGCODE"];
                    numbers.TryGetValue(org, out int last);
                    numbers[org] = ++last;
                    invoice["FP_DM"] = "0440" + org;
                    invoice["FP_HM"] = last.ToString("00000000");
                    invoice["State"] = autoAudit ? "issued" : "awaiting audit";
                    Invoices.Add(invoice);
                }
                foreach (JObject user in users) Notices.Add(user);
                Reply(request, "0000", "开具" + invoices.Count + "张发票");
            }
        }

        /// <summary>Why the invoice is refused, or null.</summary>
        string Check(JObject invoice)
        {
            string serial = (string)invoice["FPQQLSH"];
            if (string.IsNullOrEmpty(serial)) return "FPQQLSH为空";
            if (Invoices.Any(i => (string)i["FPQQLSH"] == serial)) return "流水号[" + serial + "]已开票";
            if (string.IsNullOrEmpty((string)invoice["GMF_MC"])) return "[" + serial + "]购买方名称为空";
            if (string.IsNullOrEmpty((string)invoice["ORGCODE"])) return "[" + serial + "]组织编码为空";
            JArray items = invoice["InvoiceItems"] as JArray;
            if (items == null || items.Count == 0) return "[" + serial + "]没有开票项目";
            if (items.Any(i => string.IsNullOrEmpty((string)i["XMMC"]) || ((int?)i["XMSL"] ?? 0) <= 0)) return "[" + serial + "]项目名称或数量无效";
            decimal total = items.Sum(i => (decimal?)i["XMJSHJ"] ?? 0m);
            decimal jshj = (decimal?)invoice["JSHJ"] ?? 0m;
            if (jshj <= 0) return "[" + serial + "]价税合计须大于0";
            if (total != jshj) return "[" + serial + "]项目合计" + total.ToString(CultureInfo.InvariantCulture) + "与价税合计" + jshj.ToString(CultureInfo.InvariantCulture) + "不符";
            return null;
        }

        static void Reply(ServiceRequest request, string code, string msg)
        {
            request.Reply = JsonConvert.SerializeObject(new { code = code, msg = msg });
        }
    }
}
