// Stand-in for the master-data ESB (route mdm/): the query services of personnel organisations
// (query/zzjgrs_dy), projects (query/xmxx_dy), buildings (query/mdm_jzw_dy), rooms
// (query/mdm_fjwz_dy) and customers (query/mdm_khxx_dy), and the staff receiver
// (receive/rybase_jznew). Every call carries the usercode and password headers of
// MasterDataConfig.xml. A query {"ESB":{"DATA":{"DATAINFOS":{"DATAINFO":[{"LASTMODIFYRECORDTIME":
// "begin~end"}],"PUUID":..},"SPLITPAGE":{"COUNTPERPAGE":..,"CURRENTPAGE":..}}}} is answered with the
// page asked for of the records it holds of that kind last modified in the window, with the page
// count and number of records; a window with none is answered without DATA. The records are those
// the data file gives it (its "outside" section "mdm": org, project, build, house, customer, each
// record with its LASTMODIFYRECORDTIME). The receiver takes staff records: each needs an 8-character
// CODE, a number (DESC55) and dates in order; it answers SYNSTATUS 0 for each it keeps, 1 with the
// reason for the others. Anything else (wrong user, bad window or page, no PUUID) is answered
// RESULT "E" with the reason.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace ServiceStandIns
{
    public class MasterDataEsbService : IOutsideSystem
    {
        static readonly Dictionary<string, string> Queries = new Dictionary<string, string>
        {
            { "/query/zzjgrs_dy", "org" }, { "/query/xmxx_dy", "project" }, { "/query/mdm_jzw_dy", "build" }, { "/query/mdm_fjwz_dy", "house" }, { "/query/mdm_khxx_dy", "customer" }
        };

        readonly string userCode, password;

        public MasterDataEsbService(string userCode, string password)
        {
            this.userCode = userCode;
            this.password = password;
        }

        /// <summary>The stand-in for the ESB account that MasterDataConfig.xml names.</summary>
        public static MasterDataEsbService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return new MasterDataEsbService(doc.SelectSingleNode("//parameters/add[@key='usercode']/@value")?.Value, doc.SelectSingleNode("//parameters/add[@key='password']/@value")?.Value);
        }

        public string Name { get { return "mdm"; } }

        /// <summary>The master records it holds, by kind (org, project, build, house, customer).</summary>
        public Dictionary<string, List<JObject>> Records { get; } = new Dictionary<string, List<JObject>>();

        /// <summary>The staff records it kept, by CODE (the last one sent).</summary>
        public Dictionary<string, JObject> Employees { get; } = new Dictionary<string, JObject>();

        /// <summary>Every call, as "PATH body".</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Holds the records of the data file's part for it (null: none), and forgets the staff it kept.</summary>
        public MasterDataEsbService Load(JToken data)
        {
            lock (Records)
            {
                Records.Clear();
                Employees.Clear();
                Calls.Clear();
                if (data is JObject kinds)
                    foreach (var kind in kinds.Properties())
                        Records[kind.Name] = kind.Value.OfType<JObject>().Select(r => (JObject)r.DeepClone()).ToList();
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            lock (Records)
            {
                Calls.Add(request.Path + " " + request.Body);
                if (request.Headers["usercode"] != userCode || request.Headers["password"] != password) { request.Reply = Error("用户名或密码错误"); return; }
                JObject esb;
                try { esb = JObject.Parse(request.Body ?? "")["ESB"] as JObject; }
                catch (JsonException) { esb = null; }
                if (esb == null || !(esb["DATA"] is JObject data) || !(data["DATAINFOS"] is JObject infos)) { request.Reply = Error("请求报文缺少ESB.DATA.DATAINFOS"); return; }
                if (Queries.TryGetValue(request.Path, out string kind)) request.Reply = Query(kind, infos, data["SPLITPAGE"] as JObject);
                else if (request.Path == "/receive/rybase_jznew") request.Reply = Receive(infos);
                else { request.Status = 404; request.Reply = Error("没有服务" + request.Path); }
            }
        }

        string Query(string kind, JObject infos, JObject page)
        {
            string window = (string)infos["DATAINFO"]?.FirstOrDefault()?["LASTMODIFYRECORDTIME"];
            string[] ends = (window ?? "").Split('~');
            if (ends.Length != 2 || !DateTime.TryParse(ends[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime begin)
                || !DateTime.TryParse(ends[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end) || end < begin)
                return Error("LASTMODIFYRECORDTIME不是时间段：" + window);
            if (!int.TryParse((string)page?["COUNTPERPAGE"], out int size) || size <= 0 || !int.TryParse((string)page?["CURRENTPAGE"], out int current) || current <= 0)
                return Error("分页参数错误");
            Records.TryGetValue(kind, out List<JObject> held);
            List<JObject> found = (held ?? new List<JObject>())
                .Where(r => DateTime.TryParse((string)r["LASTMODIFYRECORDTIME"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) && t >= begin && t <= end).ToList();
            var esb = new JObject { ["RESULT"] = "S", ["DESC"] = "查询成功" };
            if (found.Count > 0)
            {
                int pages = (found.Count + size - 1) / size;
                esb["DATA"] = new JObject
                {
                    ["DATAINFOS"] = new JObject { ["DATAINFO"] = new JArray(found.Skip((current - 1) * size).Take(size)), ["PUUID"] = infos["PUUID"] },
                    ["SPLITPAGE"] = new JObject { ["COUNTPERPAGE"] = size.ToString(), ["CURRENTPAGE"] = current.ToString(), ["TOTALPAGES"] = pages.ToString(), ["TOTALNUMBER"] = found.Count.ToString() }
                };
            }
            return new JObject { ["ESB"] = esb }.ToString(Formatting.None);
        }

        string Receive(JObject infos)
        {
            if (string.IsNullOrEmpty((string)infos["PUUID"])) return Error("PUUID不能为空");
            var results = new JArray();
            foreach (JObject staff in (infos["DATAINFO"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string code = (string)staff["CODE"], reason = null;
                if (code == null || code.Length != 8) reason = "人员编码必须为8位";
                else if (string.IsNullOrEmpty((string)staff["DESC55"])) reason = "职员编号不能为空";
                else if (DateTime.TryParse((string)staff["DESC57"], out DateTime hired) && DateTime.TryParse((string)staff["DESC61"], out DateTime left) && left < hired) reason = "离职日期早于入职日期";
                if (reason == null) Employees[code] = staff;
                results.Add(new JObject { ["CODE"] = code, ["UUID"] = staff["UUID"], ["SYNSTATUS"] = reason == null ? "0" : "1", ["SYNRESULT"] = reason ?? "同步成功" });
            }
            if (results.Count == 0) return Error("没有人员数据");
            return new JObject { ["ESB"] = new JObject { ["RESULT"] = "S", ["DESC"] = "接收" + results.Count + "条", ["DATA"] = new JObject { ["DATAINFOS"] = new JObject { ["DATAINFO"] = results, ["PUUID"] = infos["PUUID"] } } } }.ToString(Formatting.None);
        }

        static string Error(string desc)
        {
            return new JObject { ["ESB"] = new JObject { ["RESULT"] = "E", ["DESC"] = desc } }.ToString(Formatting.None);
        }
    }
}
