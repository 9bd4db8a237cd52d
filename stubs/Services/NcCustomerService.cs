// Stand-in for NC's customer interface (route nccust/, Pub_WebSerivce runAction, namespace
// http://webservice.pub.nc/Pub_WebSerivce): a SOAP request carrying a WS-Security user name and
// password, billtype CUSTOMER, action WRITE and the customer as JSON in jsondata ({"headvo":{code,
// pk_org, name, id, taxpayerid, syscode, active_flag, ...}}). It answers the JSON {status, message}
// in the return element: "S" with an empty message when it keeps the customer, "F" with the reason
// when the user or password is missing, the bill type or action is not CUSTOMER/WRITE, the JSON has
// no headvo, code, name, pk_org or taxpayerid, or a customer with that code is already kept.
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace ServiceStandIns
{
    public class NcCustomerService : IOutsideSystem
    {
        public const string Ns = "http://webservice.pub.nc/Pub_WebSerivce";
        const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public string Name { get { return "nccust"; } }

        /// <summary>The customers kept, by code (the headvo as sent).</summary>
        public Dictionary<string, JObject> Customers { get; } = new Dictionary<string, JObject>();

        /// <summary>Every call, as "user billtype action jsondata".</summary>
        public List<string> Calls { get; } = new List<string>();

        public void Answer(ServiceRequest request)
        {
            var doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(request.Body ?? ""); }
            catch (XmlException) { request.Status = 500; request.Reply = Soap.Fault("Client", "not XML"); return; }
            XmlElement call = doc.GetElementsByTagName("runAction", Ns).OfType<XmlElement>().FirstOrDefault();
            if (call == null) { request.Status = 500; request.Reply = Soap.Fault("Client", "unknown operation"); return; }
            string user = Text(doc.GetElementsByTagName("Username", Wsse)), password = Text(doc.GetElementsByTagName("Password", Wsse));
            string billType = Text(call.GetElementsByTagName("billtype", Ns)), action = Text(call.GetElementsByTagName("action", Ns)), json = Text(call.GetElementsByTagName("jsondata", Ns));
            lock (Customers)
            {
                Calls.Add(user + " " + billType + " " + action + " " + json);
                request.Reply = Reply(Write(user, password, billType, action, json));
            }
        }

        string[] Write(string user, string password, string billType, string action, string json)
        {
            if (user == "" || password == "") return new[] { "F", "用户名或密码为空" };
            if (billType != "CUSTOMER" || action != "WRITE") return new[] { "F", "不支持" + billType + "/" + action };
            JObject head;
            try { head = JObject.Parse(json)["headvo"] as JObject; }
            catch (JsonException) { head = null; }
            if (head == null) return new[] { "F", "jsondata缺少headvo" };
            foreach (string field in new[] { "code", "name", "pk_org", "taxpayerid" })
                if (string.IsNullOrEmpty((string)head[field])) return new[] { "F", field + "不能为空" };
            string code = (string)head["code"];
            if (Customers.ContainsKey(code)) return new[] { "F", "客户编码" + code + "已存在" };
            Customers[code] = head;
            return new[] { "S", "" };
        }

        static string Text(XmlNodeList nodes)
        {
            return nodes.Count == 0 ? "" : nodes[0].InnerText.Trim();
        }

        static string Reply(string[] result)
        {
            string json = new JObject { ["status"] = result[0], ["message"] = result[1] }.ToString(Formatting.None);
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<ns1:runActionResponse xmlns:ns1=\"" + Ns + "\"><return>" + SecurityElement.Escape(json) + "</return></ns1:runActionResponse>"
                + "</soap:Body></soap:Envelope>";
        }
    }
}
