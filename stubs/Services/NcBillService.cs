// Stand-in for NC's receipt and payment services: the web service runAction (POST
// /service/runAction, a SOAP message with a WS-Security user name and password and runAction's
// billtype, action WRITE and the work order as JSON in jsondata: {"headvo":{id, usercode, syscode,
// pk_org, jylxcode, biz_date},"bodyvos":[{je, je_tax, ...}]}), answered by runActionResponse whose
// unqualified <return> holds {"status":"S"|"F","message":...}; and the JSON bill interface (POST
// /receive with {"data":{pk_org, primal_money, ..., items:[{rec_primal, ...}]}}, /pay with items of
// pay_primal), answered {"code":"0000"|"9999","msg":...}. It numbers each bill it takes and keeps
// it; it refuses another user or password, an action other than WRITE, a bill type that is not the
// head's jylxcode, a head without id or pk_org, a bill without lines or with an amount that is not
// a number, lines that do not add up to primal_money, and a (jylxcode, id) it already holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A bill NC took: its kind (the jylxcode, or receive/pay), the number it gave and the JSON it got.</summary>
    public class NcBill
    {
        public string Kind { get; set; }
        public string Key { get; set; }
        public string Number { get; set; }
        public JObject Data { get; set; }
    }

    public class NcBillService : IOutsideSystem
    {
        public const string Ns = "http://webservice.pub.nc/Pub_WebSerivce";

        readonly object gate = new object();
        readonly string user;
        readonly string password;

        public string Name { get { return "ncbill"; } }
        public List<NcBill> Bills { get; } = new List<NcBill>();

        public NcBillService(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        public void Answer(ServiceRequest request)
        {
            lock (gate)
            {
                if (request.Path == "/service/runAction") request.Reply = RunAction(request.Body);
                else if (request.Path == "/receive" || request.Path == "/pay")
                {
                    request.ReplyContentType = "application/json; charset=utf-8";
                    request.Reply = TakeJson(request.Path.Substring(1), request.Body);
                }
                else
                {
                    request.Status = 404;
                    request.ReplyContentType = "text/plain; charset=utf-8";
                    request.Reply = "no NC service at " + request.Path;
                }
            }
        }

        string RunAction(string body)
        {
            var doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(body ?? ""); }
            catch (XmlException ex) { return RunActionReply("F", "报文不是合法的XML：" + ex.Message); }
            XmlElement call = Element(doc, "runAction");
            if (call == null || call.NamespaceURI != Ns) return RunActionReply("F", "没有runAction调用");
            if (Value(doc, "Username") != user || Value(doc, "Password") != password) return RunActionReply("F", "用户名或密码错误");
            if (Value(call, "action") != "WRITE") return RunActionReply("F", "不支持的动作" + Value(call, "action"));
            string billType = Value(call, "billtype");
            JObject bill;
            try { bill = JObject.Parse(Value(call, "jsondata")); }
            catch (JsonException ex) { return RunActionReply("F", "jsondata不是JSON：" + ex.Message); }
            JObject head = bill["headvo"] as JObject;
            if (head == null || Text(head, "id") == "" || Text(head, "pk_org") == "") return RunActionReply("F", "表头缺少id或pk_org");
            if (Text(head, "jylxcode") != billType) return RunActionReply("F", "单据类型" + billType + "与表头交易类型" + Text(head, "jylxcode") + "不一致");
            JArray lines = bill["bodyvos"] as JArray;
            if (lines == null || lines.Count == 0) return RunActionReply("F", "单据" + Text(head, "id") + "没有表体");
            if (lines.Any(l => !IsNumber(l["je"]))) return RunActionReply("F", "单据" + Text(head, "id") + "的金额je不是数字");
            string key = billType + "/" + Text(head, "id");
            if (Bills.Any(b => b.Kind == billType && b.Key == key)) return RunActionReply("F", "单据" + Text(head, "id") + "已导入(" + billType + ")");
            var taken = new NcBill { Kind = billType, Key = key, Number = billType + "-" + (Bills.Count(b => b.Kind == billType) + 1).ToString("0000"), Data = bill };
            Bills.Add(taken);
            return RunActionReply("S", "单据" + Text(head, "id") + "导入成功，NC单号" + taken.Number + "，金额" + lines.Sum(l => Amount(l["je"])));
        }

        string TakeJson(string kind, string body)
        {
            JObject bill;
            try { bill = JObject.Parse(body ?? ""); }
            catch (JsonException ex) { return JsonReply(false, "报文不是JSON：" + ex.Message); }
            JObject data = bill["data"] as JObject;
            if (data == null || Text(data, "pk_org") == "") return JsonReply(false, "表头缺少pk_org");
            JArray items = data["items"] as JArray;
            if (items == null || items.Count == 0) return JsonReply(false, "单据没有表体");
            string amount = kind == "receive" ? "rec_primal" : "pay_primal";
            if (items.Any(i => !IsNumber(i[amount]))) return JsonReply(false, "表体金额" + amount + "不是数字");
            decimal total = items.Sum(i => Amount(i[amount]));
            if (Text(data, "primal_money") != "" && (!IsNumber(data["primal_money"]) || Amount(data["primal_money"]) != total))
                return JsonReply(false, "表体金额合计" + total + "与表头金额" + Text(data, "primal_money") + "不一致");
            string prefix = kind == "receive" ? "F4" : "F5";
            var taken = new NcBill { Kind = kind, Number = prefix + "-" + (Bills.Count(b => b.Kind == kind) + 1).ToString("0000"), Data = bill };
            taken.Key = taken.Number;
            Bills.Add(taken);
            return JsonReply(true, "NC单号" + taken.Number + "，金额" + total);
        }

        static string RunActionReply(string status, string message)
        {
            string json = new JObject { ["status"] = status, ["message"] = message }.ToString(Newtonsoft.Json.Formatting.None);
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<ns1:runActionResponse xmlns:ns1=\"" + Ns + "\"><return>" + SecurityElement.Escape(json) + "</return></ns1:runActionResponse>"
                + "</soap:Body></soap:Envelope>";
        }

        static string JsonReply(bool ok, string message)
        {
            return new JObject { ["code"] = ok ? "0000" : "9999", ["msg"] = message }.ToString(Newtonsoft.Json.Formatting.None);
        }

        static XmlElement Element(XmlNode under, string localName)
        {
            foreach (XmlNode n in under.SelectNodes("//*[local-name()='" + localName + "']"))
                return (XmlElement)n;
            return null;
        }

        static string Value(XmlNode under, string localName)
        {
            XmlElement e = Element(under, localName);
            return e == null ? "" : e.InnerText.Trim();
        }

        static bool IsNumber(JToken t)
        {
            return t != null && t.Type != JTokenType.Null && decimal.TryParse((string)t, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal _);
        }

        static decimal Amount(JToken t)
        {
            return IsNumber(t) ? decimal.Parse((string)t, NumberStyles.Number, CultureInfo.InvariantCulture) : 0m;
        }

        static string Text(JObject o, string name)
        {
            JToken t = o[name];
            return t == null || t.Type == JTokenType.Null ? "" : ((string)t ?? "").Trim();
        }
    }
}
