// Stand-in for the service desk that repair tickets come from (route servicedesk/): it takes a
// ticket's status change as JSON (db_number, community_id, ticket_no, status, status_name, op_time,
// op_user_id, op_user_name, op_content, extra_data) and answers {httpStatus, success, code, msg}.
// It keeps each ticket's changes; it refuses a change without ticket, community or time, an unknown
// status or one whose name does not match it, a hold (03) of a ticket already on hold and a release
// (04) of one that is not.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class ServiceDeskService : IOutsideSystem
    {
        static readonly Dictionary<string, string> StatusNames = new Dictionary<string, string>
        {
            { "01", "处理中" }, { "02", "已驳回" }, { "03", "已挂起" }, { "04", "取消挂起" }, { "05", "已验收" }, { "06", "已回访" }, { "07", "已关闭" }
        };

        public string Name { get { return "servicedesk"; } }

        /// <summary>The changes taken, by ticket number, in order.</summary>
        public Dictionary<string, List<JObject>> Tickets { get; } = new Dictionary<string, List<JObject>>();

        /// <summary>Every change received, taken or not.</summary>
        public List<JObject> Calls { get; } = new List<JObject>();

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            JObject change;
            try { change = JObject.Parse(request.Body ?? ""); }
            catch (JsonException) { request.Reply = Reply(false, "1", "请求不是JSON"); return; }
            lock (Tickets)
            {
                Calls.Add(change);
                string refusal = Check(change);
                if (refusal != null) { request.Reply = Reply(false, "1", refusal); return; }
                string ticket = (string)change["ticket_no"];
                if (!Tickets.TryGetValue(ticket, out List<JObject> changes)) Tickets[ticket] = changes = new List<JObject>();
                changes.Add(change);
                request.Reply = Reply(true, "0", "工单" + ticket + "状态更新为" + change["status_name"]);
            }
        }

        string Check(JObject change)
        {
            string ticket = (string)change["ticket_no"], status = (string)change["status"];
            if (string.IsNullOrEmpty(ticket)) return "ticket_no不能为空";
            if (string.IsNullOrEmpty((string)change["community_id"])) return "community_id不能为空";
            if (!DateTime.TryParse((string)change["op_time"], out _)) return "op_time不是时间";
            if (status == null || !StatusNames.TryGetValue(status, out string name)) return "未知状态" + status;
            if (name != (string)change["status_name"]) return "状态名称" + change["status_name"] + "与状态" + status + "不符";
            bool onHold = Tickets.TryGetValue(ticket, out List<JObject> changes) && changes.Count > 0 && (string)changes.Last()["status"] == "03";
            if (status == "03" && onHold) return "工单" + ticket + "已挂起";
            if (status == "04" && !onHold) return "工单" + ticket + "未挂起";
            return null;
        }

        static string Reply(bool success, string code, string msg)
        {
            return new JObject { ["httpStatus"] = "200", ["success"] = success, ["code"] = code, ["msg"] = msg }.ToString(Formatting.None);
        }
    }
}
