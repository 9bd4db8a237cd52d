// Stand-in for the GD share EAS bill interfaces, at gdShareWebServiceConfig.xml's UrlAR, UrlPay
// and UrlRec (here /gdeas/api/arOtherBill, payRequestBill, receivingBill): each takes one bill as
// JSON {"header":{"timestamp","token"},"data":{...}}, the token being the upper-case MD5 of the
// configured APPKey and the timestamp, and answers {"header":{...},"data":{"errcode","errmsg",
// "content":{"Id"}}}: errcode "0" with the ID it gives the bill (AR.., FK.., SK.. numbered per
// interface). It keeps the bills it took by their source system number and refuses a bad token,
// a number it already holds, a bill without company or lines, and amounts that do not add up
// (receipt: its lines to actRecAmt; payment request: each line's amount above zero; receivable:
// each line's price a number).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class GdShareEasService : IOutsideSystem
    {
        readonly object gate = new object();
        readonly Dictionary<string, int> counters = new Dictionary<string, int>();

        public string Name { get { return "gdeas"; } }
        public string AppKey { get; private set; }
        /// <summary>The bills taken, as sent, with the path they came by ("path") and the ID given ("Id").</summary>
        public List<JObject> Bills { get; } = new List<JObject>();

        public GdShareEasService(string appKey)
        {
            AppKey = appKey;
        }

        /// <summary>Back to no bills, numbering from 1 again.</summary>
        public void Reset()
        {
            lock (gate)
            {
                Bills.Clear();
                counters.Clear();
            }
        }

        public static GdShareEasService FromConfig(string file)
        {
            return new GdShareEasService(IntegrateSettings.Read(file)["APPKey"]);
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            JObject message;
            try { message = JObject.Parse(request.Body ?? ""); }
            catch (JsonException) { Reply(request, "1000", "请求不是JSON", null); return; }
            string timestamp = (string)message["header"]?["timestamp"];
            if (string.IsNullOrEmpty(timestamp) || (string)message["header"]?["token"] != Digest.Md5(AppKey + timestamp).ToUpperInvariant())
            {
                Reply(request, "1001", "token校验失败", null);
                return;
            }
            JObject bill = message["data"] as JObject;
            string prefix;
            switch (request.Path)
            {
                case "/api/arOtherBill": prefix = "AR"; break;
                case "/api/payRequestBill": prefix = "FK"; break;
                case "/api/receivingBill": prefix = "SK"; break;
                default: request.Status = 404; Reply(request, "1004", "no such interface", null); return;
            }
            string error = bill == null ? "data为空" : Check(prefix, bill);
            lock (gate)
            {
                string number = bill == null ? null : (string)bill["sourceSystemNumber"];
                if (error == null && Bills.Any(b => (string)b["sourceSystemNumber"] == number))
                    error = "单据[" + number + "]已存在";
                if (error != null) { Reply(request, "2001", error, null); return; }
                counters.TryGetValue(prefix, out int last);
                counters[prefix] = ++last;
                string id = prefix + last.ToString("000000");
                bill["path"] = request.Path;
                bill["Id"] = id;
                Bills.Add(bill);
                Reply(request, "0", "", id);
            }
        }

        /// <summary>Why the bill is refused, or null.</summary>
        static string Check(string prefix, JObject bill)
        {
            if (string.IsNullOrEmpty((string)bill["sourceSystemNumber"])) return "sourceSystemNumber为空";
            if (string.IsNullOrEmpty((string)bill["company"])) return "company为空";
            JArray lines = bill["entryItems"] as JArray;
            if (lines == null || lines.Count == 0) return "entryItems为空";
            switch (prefix)
            {
                case "SK":
                    decimal total = lines.Sum(l => (decimal?)l["amount"] ?? 0m);
                    decimal received = (decimal?)bill["actRecAmt"] ?? 0m;
                    if (received <= 0) return "actRecAmt须大于0";
                    if (total != received) return "分录金额合计" + total.ToString(CultureInfo.InvariantCulture) + "与收款金额" + received.ToString(CultureInfo.InvariantCulture) + "不符";
                    break;
                case "FK":
                    if (lines.Any(l => ((decimal?)l["reqPayAmount"] ?? 0m) <= 0)) return "reqPayAmount须大于0";
                    break;
                case "AR":
                    if (lines.Any(l => !decimal.TryParse((string)l["taxPrice"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal _))) return "taxPrice须为数值";
                    break;
            }
            return null;
        }

        static void Reply(ServiceRequest request, string errcode, string errmsg, string id)
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            request.Reply = JsonConvert.SerializeObject(new
            {
                header = new { timestamp = now.ToString(), token = "" },
                data = new { errcode = errcode, errmsg = errmsg, content = id == null ? null : new { Id = id } }
            });
        }
    }
}
