// Stand-in for the TQ water and electricity meter platform, at the addresses of the meter port
// row (entity 2275306, PortType tqdianbiao) in the host data (here /tqmeter/api): GET
// ammeter_history?auth=..&type=json&functionids=..&start_time=..&end_time=..&offset=..&limit=..
// answers the readings of its meters in that time (each meter reports at midnight:
// {"status":1,"total","data":[{cid, address, fid, data, add_time, ...}]}: fid 3 use, 22 balance,
// 42 "use|0|balance"); the form POSTs
// {water|ele}_security/{recharge|reset} and ele_security/open_acount take auth_code, timestamp,
// notify_url and request_content (a JSON list of commands: opr_id, cid, address, params.money)
// signed (sign: MD5 of the values in key order and the nonce) and answer, signed the same way,
// {"status":"SUCCESS","response_content":[{opr_id, status SUCCESS|FAIL, error_msg,
// resolve_time}],"timestamp"}. It holds its meters' balances by collector (cid) and meter number:
// a recharge adds the money, a reset clears the balance, opening an account sets it. The meters
// come from the data file ("outside" section "tqmeter": meters with cid, address, kind water|ele,
// use and balance), and each reports that use and balance every midnight. It serves
// one client (auth code tq-auth-0001, nonce tqnonce01) and refuses another auth code or a bad
// sign (status FAIL); per command, an unknown meter, a meter of the other kind, an operation ID it
// already took and a money that is not above zero (recharge) or below zero (opening).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A meter on the platform: its kind (water or ele), balance and use so far.</summary>
    public class TqMeter
    {
        public string Kind;
        public decimal Balance;
        public decimal Use;
    }

    public class TqMeterService : IOutsideSystem
    {
        public const string AuthCode = "tq-auth-0001";
        public const string Nonce = "tqnonce01";
        readonly object gate = new object();

        public string Name { get { return "tqmeter"; } }
        /// <summary>The meters by "cid/address".</summary>
        public Dictionary<string, TqMeter> Meters { get; } = new Dictionary<string, TqMeter>();
        /// <summary>The commands carried out, as sent, with the path they came by.</summary>
        public List<JObject> Commands { get; } = new List<JObject>();
        /// <summary>The reading queries, as their query strings came.</summary>
        public List<string> HistoryQueries { get; } = new List<string>();

        /// <summary>Holds the meters of the data file's part for it (null: none), and no commands or queries.</summary>
        public TqMeterService Load(JToken data)
        {
            lock (gate)
            {
                Commands.Clear();
                HistoryQueries.Clear();
                Meters.Clear();
                foreach (JObject m in (data?["meters"] as JArray ?? new JArray()).OfType<JObject>())
                    Meters[m["cid"] + "/" + m["address"]] = OutsideRecords.Record<TqMeter>(m);
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            lock (gate)
            {
                if (request.Path == "/api/ammeter_history") { History(request); return; }
                string[] parts = request.Path.Split('/');
                // /api/{kind}_security/{operation}
                if (parts.Length != 4 || parts[1] != "api" || !parts[2].EndsWith("_security")) { request.Status = 404; request.Reply = "{}"; return; }
                Command(request, parts[2].Substring(0, parts[2].Length - "_security".Length), parts[3]);
            }
        }

        void History(ServiceRequest request)
        {
            HistoryQueries.Add(request.Query);
            NameValueCollection query = System.Web.HttpUtility.ParseQueryString(request.Query ?? "");
            if (query["auth"] != AuthCode) { request.Reply = JsonConvert.SerializeObject(new { status = 0, total = "0", msg = "auth error" }); return; }
            DateTime start, end;
            if (!DateTime.TryParse(query["start_time"], out start) || !DateTime.TryParse(query["end_time"], out end))
            {
                request.Reply = JsonConvert.SerializeObject(new { status = 0, total = "0", msg = "start_time/end_time error" });
                return;
            }
            int offset, limit;
            if (!int.TryParse(query["offset"], out offset)) offset = 0;
            if (!int.TryParse(query["limit"], out limit)) limit = int.MaxValue;
            // The meters report at midnight each day: water as use and balance (fid 3 and 22), electricity as one reading (fid 42).
            var readings = new List<object>();
            int id = 0;
            for (DateTime day = start.Date; day <= end.Date; day = day.AddDays(1))
            {
                DateTime at = day;
                if (at < start || at > end) continue;
                foreach (var m in Meters)
                {
                    string[] key = m.Key.Split('/');
                    if (m.Value.Kind == "water")
                    {
                        readings.Add(Reading(++id, key, "3", Text(m.Value.Use), at));
                        readings.Add(Reading(++id, key, "22", Text(m.Value.Balance), at));
                    }
                    else
                        readings.Add(Reading(++id, key, "42", Text(m.Value.Use) + "|0|" + Text(m.Value.Balance), at));
                }
            }
            request.Reply = JsonConvert.SerializeObject(new { status = 1, total = readings.Count.ToString(), data = readings.Skip(offset).Take(limit) });
        }

        static object Reading(int id, string[] key, string fid, string value, DateTime at)
        {
            return new { id = id, mid = key[1], fid = fid, data = new[] { value }, add_time = at.ToString("yyyy-MM-dd HH:mm:ss"), cid = key[0], address = key[1] };
        }

        void Command(ServiceRequest request, string kind, string operation)
        {
            NameValueCollection form = System.Web.HttpUtility.ParseQueryString(request.Body ?? "");
            var fields = form.AllKeys.Where(k => k != null && k != "sign").ToDictionary(k => k, k => form[k]);
            if (form["auth_code"] != AuthCode) { Reply(request, "FAIL", "auth_code error", null); return; }
            if (form["sign"] != Sign(fields)) { Reply(request, "FAIL", "sign error", null); return; }
            JArray commands;
            try { commands = JArray.Parse(form["request_content"] ?? ""); }
            catch (JsonException) { Reply(request, "FAIL", "request_content error", null); return; }
            var results = new JArray();
            foreach (JObject command in commands)
            {
                string error = Carry(kind, operation, command);
                results.Add(new JObject
                {
                    ["opr_id"] = command["opr_id"],
                    ["status"] = error == null ? "SUCCESS" : "FAIL",
                    ["error_msg"] = error ?? "",
                    ["resolve_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                });
                if (error == null)
                {
                    command["path"] = request.Path;
                    Commands.Add(command);
                }
            }
            Reply(request, "SUCCESS", "", results.ToString(Formatting.None));
        }

        /// <summary>Carries one command out; the reason it is refused, or null.</summary>
        string Carry(string kind, string operation, JObject command)
        {
            string oprId = (string)command["opr_id"];
            if (string.IsNullOrEmpty(oprId) || Commands.Any(c => (string)c["opr_id"] == oprId)) return "操作ID[" + oprId + "]无效或重复";
            if (!Meters.TryGetValue(command["cid"] + "/" + command["address"], out TqMeter meter)) return "仪表[" + command["cid"] + "/" + command["address"] + "]不存在";
            if (meter.Kind != kind) return "仪表[" + command["address"] + "]不是" + (kind == "water" ? "水表" : "电表");
            decimal money = (decimal?)command["params"]?["money"] ?? 0m;
            switch (operation)
            {
                case "recharge":
                    if (money <= 0) return "充值金额须大于0";
                    meter.Balance += money;
                    return null;
                case "reset":
                    meter.Balance = 0;
                    return null;
                case "open_acount":
                    if (kind != "ele") return "只有电表可开户";
                    if (money < 0) return "开户金额不能小于0";
                    meter.Balance = money;
                    return null;
            }
            return "操作[" + operation + "]不支持";
        }

        static string Text(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>MD5 (lower-case hex) of the values in the order of their keys, followed by the nonce.</summary>
        static string Sign(Dictionary<string, string> fields)
        {
            StringBuilder text = new StringBuilder();
            foreach (string key in fields.Keys.OrderBy(k => k, StringComparer.Ordinal)) text.Append(fields[key]);
            text.Append(Nonce);
            return Digest.Md5(text.ToString(), Encoding.ASCII);
        }

        static void Reply(ServiceRequest request, string status, string error, string content)
        {
            var reply = new Dictionary<string, string>
            {
                { "status", status },
                { "response_content", content ?? "[]" },
                { "error_msg", error },
                { "timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
            };
            reply["sign"] = Sign(reply);
            request.Reply = JsonConvert.SerializeObject(reply);
        }
    }
}
