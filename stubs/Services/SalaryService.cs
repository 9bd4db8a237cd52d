// Stand-in for the salary (HCM payroll) service C_JK_WY_GP1, at the plug-in's setting
// Jallevex_ExtendPort_Data_zsSalaryPort_C_JK_WY_GP1 (here /salary/PSIGW/C_JK_WY_GP1): SOAP
// document/literal bare, SOAPAction wyGP1.v1, the request <C_JK_WY1_REQ><json_string> holding a
// SalaryData JSON ({"data":[payroll items]}), the reply <C_JK_WY1_RSP><json_string> a
// SalaryResponse ({"status","msg","msgDtl","data":[item results]}): status S when it took every
// item, E when it refused some (each item S or E with its msg). It keeps the payroll entries it
// holds by employee, record, calendar, element and instance: operation A adds one (refused when
// held), U changes a held one, D removes a held one; it refuses an item without employee, calendar
// or element, and an amount that is not a number.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class SalaryService : IOutsideSystem
    {
        public const string RequestNs = "http://xmlns.oracle.com/Enterprise/Tools/schemas/C_JK_WY1_REQ.V1";
        public const string ReplyNs = "http://xmlns.oracle.com/Enterprise/Tools/schemas/C_JK_WY1_RSP.V1";
        readonly object gate = new object();

        public string Name { get { return "salary"; } }
        /// <summary>The payroll entries held, by key (emplid/empl_rcd/cal_id/pin_num/instance).</summary>
        public Dictionary<string, JObject> Entries { get; } = new Dictionary<string, JObject>();

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || call.Method != "C_JK_WY1_REQ" || call.Namespace != RequestNs)
            {
                request.Status = 500;
                request.Reply = Soap.Fault("Client", "expected C_JK_WY1_REQ");
                return;
            }
            JArray items;
            try { items = JObject.Parse(call.Part("json_string") ?? "")["data"] as JArray; }
            catch (JsonException) { items = null; }
            object reply;
            if (items == null || items.Count == 0)
                reply = new { status = "E", msg = "json_string不是有效的薪资数据", msgDtl = "", data = new object[0] };
            else
                lock (gate)
                {
                    var results = items.Cast<JObject>().Select(Take).ToList();
                    int refused = results.Count(r => r.item_status == "E");
                    reply = new { status = refused == 0 ? "S" : "E", msg = refused == 0 ? "成功" + results.Count + "条" : "失败" + refused + "条", msgDtl = string.Join(";", results.Where(r => r.item_status == "E").Select(r => r.msg)), data = results };
                }
            request.Reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SoapCall.EnvelopeNs + "\"><soapenv:Body>"
                + "<C_JK_WY1_RSP xmlns=\"" + ReplyNs + "\"><json_string>" + SecurityElement.Escape(JsonConvert.SerializeObject(reply)) + "</json_string></C_JK_WY1_RSP>"
                + "</soapenv:Body></soapenv:Envelope>";
        }

        class ItemResult
        {
            public string emplid, empl_rcd, cal_id, gp_paygroup, pin_num, instance, item_status, msg;
        }

        ItemResult Take(JObject item)
        {
            var result = new ItemResult { emplid = (string)item["emplid"], empl_rcd = (string)item["empl_rcd"], cal_id = (string)item["cal_id"], gp_paygroup = (string)item["gp_paygroup"], pin_num = (string)item["pin_num"], instance = (string)item["instance"], item_status = "E" };
            string key = string.Join("/", result.emplid, result.empl_rcd, result.cal_id, result.pin_num, result.instance);
            string operation = ((string)item["operation"] ?? "A").ToUpperInvariant();
            if (string.IsNullOrEmpty(result.emplid) || string.IsNullOrEmpty(result.cal_id) || string.IsNullOrEmpty(result.pin_num))
                result.msg = "员工、日历或薪资项目为空";
            else if (operation != "D" && !decimal.TryParse((string)item["gp_amt"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal _))
                result.msg = "金额[" + item["gp_amt"] + "]不是数值";
            else if (operation == "A" && Entries.ContainsKey(key))
                result.msg = "[" + key + "]已存在";
            else if ((operation == "U" || operation == "D") && !Entries.ContainsKey(key))
                result.msg = "[" + key + "]不存在";
            else if (operation != "A" && operation != "U" && operation != "D")
                result.msg = "操作[" + operation + "]无效";
            else
            {
                if (operation == "D") Entries.Remove(key); else Entries[key] = item;
                result.item_status = "S";
                result.msg = "";
            }
            return result;
        }
    }
}
