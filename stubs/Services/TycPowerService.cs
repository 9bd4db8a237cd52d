// Stand-in for the TYC water and electricity meter service, at TYCPowerConfig.xml's Url (here
// /tyc/api/GetMeterValue): a form POST of User, Pass, ApiID, Code (the meter number) and Time
// answers {"code","msg","data":{"Code","Time","Value"}}, code "0" with the meter's reading at that
// time. It holds its meters' readings, each meter counting up from its start reading at its daily
// use, and refuses the wrong account, an unknown meter, and a time that is not a time or comes
// before the meter was fitted. The meters come from the data file ("outside" section "tyc": meters
// with code, start (the day it was fitted), startValue and dailyUse).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A meter on the service: fitted at Start with StartValue, then DailyUse a day.</summary>
    public class TycMeter
    {
        public DateTime Start;
        public decimal StartValue;
        public decimal DailyUse;
    }

    public class TycPowerService : IOutsideSystem
    {
        public string Name { get { return "tyc"; } }
        public string User { get; private set; }
        public string Pass { get; private set; }
        public string ApiID { get; private set; }
        /// <summary>The meters by number.</summary>
        public Dictionary<string, TycMeter> Meters { get; } = new Dictionary<string, TycMeter>();

        public TycPowerService(string user, string pass, string apiID)
        {
            User = user;
            Pass = pass;
            ApiID = apiID;
        }

        /// <summary>Holds the meters of the data file's part for it (null: none).</summary>
        public TycPowerService Load(JToken data)
        {
            Meters.Clear();
            foreach (JObject m in (data?["meters"] as JArray ?? new JArray()).OfType<JObject>())
                Meters[(string)m["code"]] = OutsideRecords.Record<TycMeter>(m);
            return this;
        }

        public static TycPowerService FromConfig(string file)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(file);
            return new TycPowerService(doc.SelectSingleNode("Config/User").InnerText, doc.SelectSingleNode("Config/Pass").InnerText, doc.SelectSingleNode("Config/ApiID").InnerText);
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            NameValueCollection form = System.Web.HttpUtility.ParseQueryString(request.Body ?? "");
            if (request.Path != "/api/GetMeterValue") { request.Status = 404; Reply(request, "404", "no such interface", null); return; }
            if (form["User"] != User || form["Pass"] != Pass || form["ApiID"] != ApiID) { Reply(request, "401", "账号或密码错误", null); return; }
            string code = form["Code"];
            if (string.IsNullOrEmpty(code) || !Meters.TryGetValue(code, out TycMeter meter)) { Reply(request, "404", "表号[" + code + "]不存在", null); return; }
            if (!DateTime.TryParse(form["Time"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)) { Reply(request, "400", "时间[" + form["Time"] + "]无效", null); return; }
            if (time < meter.Start) { Reply(request, "400", "表[" + code + "]于" + meter.Start.ToString("yyyy-MM-dd") + "安装", null); return; }
            decimal value = Math.Round(meter.StartValue + meter.DailyUse * (decimal)(time - meter.Start).TotalDays, 2, MidpointRounding.AwayFromZero);
            Reply(request, "0", "ok", new { Code = code, Time = time.ToString("yyyy-MM-dd HH:mm:ss"), Value = value });
        }

        static void Reply(ServiceRequest request, string code, string msg, object data)
        {
            request.Reply = JsonConvert.SerializeObject(new { code = code, msg = msg, data = data });
        }
    }
}
