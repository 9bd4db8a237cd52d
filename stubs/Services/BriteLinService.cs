// Stand-in for the BriteLin (金桐) water and electricity meter platform, at gdBriteLinConfig.xml's
// url (here /britelin/): GET api/ztwyPower/getToken?systemNum=.. gives a token for the configured
// system number; the JSON POSTs that carry the token (mtoken) read a room's electricity
// (readResidueValue: kWh left, unit price, account, switch) or water meter (readWaterValue), read
// all rooms (readAllResidueValue, readAllWaterValue), top a room up (recharge, waterRecharge: the
// amount in czje, the trace number in strTrace) and answer the supply state (GetGdState). Replies
// are {errCode, errMsg, result}. It holds the rooms' meters by room tag, and a top-up raises the
// room's account (and, for electricity, the kWh left at the unit price); it refuses an unknown
// system number or token ("无效的TOKEN"), an unknown room, an amount that is not above zero, a
// trace number it already took and an electricity top-up of a room whose supply is cut off (拉闸,
// as after a month's settlement, until it is switched on again). The rooms come from the data file
// ("outside" section "britelin": rooms with roomTag, elecResidue, elecUnitPrice, elecAccount,
// switchedOn (true unless given), waterRead (an empty reading when not given), waterAccount,
// waterUnitPrice and readTime).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A room's meters on the platform.</summary>
    public class BriteLinRoom
    {
        public decimal ElecResidue;      // kWh left
        public decimal ElecUnitPrice;
        public decimal ElecAccount;      // money on the electricity account; 0 when the platform keeps only kWh
        public bool SwitchedOn = true;   // supply closed (合闸)
        public decimal? WaterRead;
        public decimal WaterAccount;
        public decimal WaterUnitPrice;
        public DateTime ReadTime;
    }

    public class BriteLinService : IOutsideSystem
    {
        const string Api = "/api/ztwyPower/";
        readonly object gate = new object();
        int lastToken;

        public string Name { get { return "britelin"; } }
        /// <summary>The system number a token is given for (gdBriteLinConfig.xml systemNum).</summary>
        public string SystemNum { get; private set; }
        public HashSet<string> Tokens { get; } = new HashSet<string>();
        /// <summary>The meters by room tag.</summary>
        public Dictionary<string, BriteLinRoom> Rooms { get; } = new Dictionary<string, BriteLinRoom>();
        /// <summary>The top-ups taken, as sent, with the path they came by.</summary>
        public List<JObject> Recharges { get; } = new List<JObject>();

        public BriteLinService(string systemNum)
        {
            SystemNum = systemNum;
        }

        public static BriteLinService FromConfig(string file)
        {
            return new BriteLinService(IntegrateSettings.Read(file)["systemNum"]);
        }

        /// <summary>Holds the rooms of the data file's part for it (null: none) and no top-ups; the tokens given stay valid, as the platform's sessions do.</summary>
        public BriteLinService Load(JToken data)
        {
            lock (gate)
            {
                Recharges.Clear();
                Rooms.Clear();
                foreach (JObject r in (data?["rooms"] as JArray ?? new JArray()).OfType<JObject>())
                    Rooms[(string)r["roomTag"]] = OutsideRecords.Record<BriteLinRoom>(r);
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            if (!request.Path.StartsWith(Api)) { Reply(request, 404, 6, "no such interface", null); return; }
            string call = request.Path.Substring(Api.Length);
            lock (gate)
            {
                if (call == "getToken") { Token(request); return; }
                JObject body;
                try { body = JObject.Parse(request.Body ?? ""); }
                catch (JsonException) { Reply(request, 200, 6, "请求的参数格式错误", null); return; }
                string token = (string)body["mtoken"];
                if (string.IsNullOrEmpty(token)) { Reply(request, 200, 1, "请求的TOKEN为空", null); return; }
                if (!Tokens.Contains(token)) { Reply(request, 200, 2, "无效的TOKEN", null); return; }
                switch (call)
                {
                    case "readAllResidueValue": Reply(request, 200, 0, "", Rooms.Select(r => Reading(r.Key, r.Value, true)).ToList()); return;
                    case "readAllWaterValue": Reply(request, 200, 0, "", Rooms.Select(r => Reading(r.Key, r.Value, false)).ToList()); return;
                }
                string tag = (string)body["roomTag"];
                if (string.IsNullOrEmpty(tag)) { Reply(request, 200, 5, "房间的roomTag为空", null); return; }
                if (!Rooms.TryGetValue(tag, out BriteLinRoom room)) { Reply(request, 200, 6, "房间[" + tag + "]不存在", null); return; }
                switch (call)
                {
                    case "readResidueValue": Reply(request, 200, 0, "", Reading(tag, room, true)); return;
                    case "readWaterValue": Reply(request, 200, 0, "", Reading(tag, room, false)); return;
                    case "GetGdState": Reply(request, 200, 0, "", new { roomtag = tag, zhaddress = "ZH-" + tag, dbstate = room.SwitchedOn ? 0 : 1, message = room.SwitchedOn ? "合闸" : "拉闸" }); return;
                    case "recharge":
                    case "waterRecharge":
                        Recharge(request, body, tag, room, call == "recharge");
                        return;
                }
                Reply(request, 404, 6, "no such interface", null);
            }
        }

        void Token(ServiceRequest request)
        {
            string systemNum = System.Web.HttpUtility.ParseQueryString(request.Query ?? "")["systemNum"];
            if (systemNum != SystemNum) { Reply(request, 200, 4, "系统编号[" + systemNum + "]无效", null); return; }
            string token = "T" + (++lastToken).ToString("000000");
            Tokens.Add(token);
            Reply(request, 200, 0, "", new { systemNum = systemNum, token = token, expireTime = DateTime.Now.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss") });
        }

        void Recharge(ServiceRequest request, JObject body, string tag, BriteLinRoom room, bool elec)
        {
            decimal amount;
            if (!decimal.TryParse((string)body["czje"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                Reply(request, 200, 6, "充值金额[" + body["czje"] + "]无效", null);
                return;
            }
            string trace = (string)body["strTrace"];
            if (!string.IsNullOrEmpty(trace) && Recharges.Any(r => (string)r["strTrace"] == trace))
            {
                Reply(request, 200, 6, "交易流水号[" + trace + "]已充值", null);
                return;
            }
            if (elec && !room.SwitchedOn)
            {
                Reply(request, 200, 6, "房间[" + tag + "]已拉闸，须先合闸才可充值", null);
                return;
            }
            if (elec)
            {
                room.ElecAccount += amount;
                room.ElecResidue += Math.Round(amount / room.ElecUnitPrice, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                room.WaterAccount += amount;
            }
            body["path"] = request.Path;
            Recharges.Add(body);
            Reply(request, 200, 0, "充值成功", null);
        }

        static object Reading(string tag, BriteLinRoom room, bool elec)
        {
            string time = room.ReadTime.ToString("yyyy-MM-dd HH:mm:ss");
            if (elec)
                return new { roomTag = tag, residueValue = Text(room.ElecResidue), readValue = Text(room.ElecResidue), accountValue = Text(room.ElecAccount), unitPrice = Text(room.ElecUnitPrice), onOffState = room.SwitchedOn ? "1" : "0", readTime = time };
            return new { roomTag = tag, residueValue = Text(room.WaterAccount), readValue = room.WaterRead == null ? "" : Text(room.WaterRead.Value), accountValue = Text(room.WaterAccount), unitPrice = Text(room.WaterUnitPrice), readTime = time };
        }

        static string Text(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        static void Reply(ServiceRequest request, int status, int errCode, string errMsg, object result)
        {
            request.Status = status;
            request.Reply = JsonConvert.SerializeObject(new { errCode = errCode, errMsg = errMsg, result = result });
        }
    }
}
