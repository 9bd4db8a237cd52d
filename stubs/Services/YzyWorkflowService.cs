// Stand-in for the YZY workflow service that repair-ticket progress goes to (route yzy/): POST
// oauth/token with {id, secret} gives an access_token when they are the app's (YZYCallConfig.xml);
// POST ticket/status with that token in the Access-Token header takes {is_success,
// third_project_id, ticket_code, ticket_status (2 taken, 3 finished), ticket_deal_user} and answers
// {code "000000", msg, data {is_success "1"}}. It keeps the statuses it took per ticket; it refuses
// an unknown token, a missing field, an unknown status and a ticket finished before it was taken.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace ServiceStandIns
{
    public class YzyWorkflowService : IOutsideSystem
    {
        readonly string appId, appSecret;
        readonly List<string> tokens = new List<string>();

        public YzyWorkflowService(string appId, string appSecret)
        {
            this.appId = appId;
            this.appSecret = appSecret;
        }

        /// <summary>The stand-in for the app that YZYCallConfig.xml describes.</summary>
        public static YzyWorkflowService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return new YzyWorkflowService(doc.SelectSingleNode("config/appid")?.InnerText, doc.SelectSingleNode("config/appsecret")?.InnerText);
        }

        public string Name { get { return "yzy"; } }

        /// <summary>The statuses taken, by ticket code, in order.</summary>
        public Dictionary<string, List<JObject>> Tickets { get; } = new Dictionary<string, List<JObject>>();

        /// <summary>The calls received, as "PATH body".</summary>
        public List<string> Calls { get; } = new List<string>();

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            JObject body;
            try { body = JObject.Parse(request.Body ?? ""); }
            catch (JsonException) { request.Reply = Reply("400000", "请求不是JSON", "0"); return; }
            lock (Tickets)
            {
                Calls.Add(request.Path + " " + body.ToString(Formatting.None));
                if (request.Path == "/oauth/token") request.Reply = Token(body);
                else if (request.Path == "/ticket/status") request.Reply = Status(request.Headers["Access-Token"], body);
                else { request.Status = 404; request.Reply = Reply("404000", "no route " + request.Path, "0"); }
            }
        }

        string Token(JObject body)
        {
            if ((string)body["id"] != appId || (string)body["secret"] != appSecret)
                return new JObject { ["code"] = "401000", ["msg"] = "应用ID或密钥错误" }.ToString(Formatting.None);
            string token = "yzy-" + (tokens.Count + 1) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            tokens.Add(token);
            return new JObject { ["access_token"] = token, ["expires_in"] = 7200 }.ToString(Formatting.None);
        }

        string Status(string token, JObject body)
        {
            if (string.IsNullOrEmpty(token) || !tokens.Contains(token)) return Reply("401001", "Access-Token无效", "0");
            foreach (string field in new[] { "third_project_id", "ticket_code", "ticket_status", "ticket_deal_user" })
                if (string.IsNullOrEmpty((string)body[field])) return Reply("400001", field + "不能为空", "0");
            string ticket = (string)body["ticket_code"], status = (string)body["ticket_status"];
            if (status != "2" && status != "3") return Reply("400002", "未知工单状态" + status, "0");
            Tickets.TryGetValue(ticket, out List<JObject> statuses);
            if (status == "3" && (statuses == null || !statuses.Any(s => (string)s["ticket_status"] == "2")))
                return Reply("400003", "工单" + ticket + "未受理，不能完成", "0");
            if (statuses == null) Tickets[ticket] = statuses = new List<JObject>();
            statuses.Add(body);
            return Reply("000000", "工单" + ticket + (status == "2" ? "已受理" : "已完成"), "1");
        }

        static string Reply(string code, string msg, string success)
        {
            return new JObject { ["code"] = code, ["msg"] = msg, ["data"] = new JObject { ["is_success"] = success } }.ToString(Formatting.None);
        }
    }
}
