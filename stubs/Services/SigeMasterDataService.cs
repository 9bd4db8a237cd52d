// Stand-in for the master-data (Sige) platform that customers, their houses and move-ins are pushed
// to (route sige/): POST updateHouseInfo, updateCustHouseInfo and updateCustomer, each a signed JSON
// request {appKey, timestamp, nonce, data, sign} whose sign is the upper-case MD5 of appKey +
// timestamp + nonce + data + appSecret (DravarelConfig.xml). A house or customer is created (portType
// 1, answered with the houseId or custId it gives), updated (2) or deleted (3); updateCustHouseInfo
// also links the customer to a house it holds, and updateCustomer keeps the main customer record of
// a customer it holds. It answers {code "0", message, houseId|custId}, and refuses (code "1" with the
// reason) a bad appKey or sign, a missing organisation, name or code, an update or delete of a house
// or customer it does not hold, a link to a house it does not hold, a house code it holds already and
// a move-out without its date. What it holds at the start comes from the data file ("outside"
// section "sige": houses and customers with their IDs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace ServiceStandIns
{
    public class SigeMasterDataService : IOutsideSystem
    {
        readonly string appKey, appSecret;
        int nextHouse = 50001, nextCustomer = 70001;

        public SigeMasterDataService(string appKey, string appSecret)
        {
            this.appKey = appKey;
            this.appSecret = appSecret;
        }

        /// <summary>The stand-in for the app that DravarelConfig.xml describes.</summary>
        public static SigeMasterDataService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return new SigeMasterDataService(doc.SelectSingleNode("DravarelConfig/AppKey")?.InnerText, doc.SelectSingleNode("DravarelConfig/AppSecret")?.InnerText);
        }

        public string Name { get { return "sige"; } }

        /// <summary>The houses it holds, by houseId.</summary>
        public Dictionary<string, JObject> Houses { get; } = new Dictionary<string, JObject>();

        /// <summary>The customers it holds (the last updateCustHouseInfo data), by custId.</summary>
        public Dictionary<string, JObject> Customers { get; } = new Dictionary<string, JObject>();

        /// <summary>The main customer records (updateCustomer data), by custId.</summary>
        public Dictionary<string, JObject> MainCustomers { get; } = new Dictionary<string, JObject>();

        /// <summary>The customer-house links taken, in order (the updateCustHouseInfo data).</summary>
        public List<JObject> Links { get; } = new List<JObject>();

        /// <summary>Every call, as "METHOD data".</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Holds the houses and customers of the data file's part for it (null: none), and nothing else.</summary>
        public SigeMasterDataService Load(JToken data)
        {
            lock (Houses)
            {
                Houses.Clear(); Customers.Clear(); MainCustomers.Clear(); Links.Clear(); Calls.Clear();
                nextHouse = 50001; nextCustomer = 70001;
                foreach (JObject h in (data?["houses"] as JArray ?? new JArray()).OfType<JObject>()) Houses[(string)h["houseId"]] = (JObject)h.DeepClone();
                foreach (JObject c in (data?["customers"] as JArray ?? new JArray()).OfType<JObject>()) Customers[(string)c["custId"]] = (JObject)c.DeepClone();
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            string method = request.Path.Trim('/');
            lock (Houses)
            {
                JObject envelope;
                try { envelope = JObject.Parse(request.Body ?? ""); }
                catch (JsonException) { Calls.Add(method + " ?"); request.Reply = Reply("1", "请求不是JSON"); return; }
                string data = (string)envelope["data"] ?? "";
                Calls.Add(method + " " + data);
                if ((string)envelope["appKey"] != appKey) { request.Reply = Reply("1", "appKey错误"); return; }
                if ((string)envelope["sign"] != Digest.Md5(appKey + envelope["timestamp"] + envelope["nonce"] + data + appSecret).ToUpperInvariant()) { request.Reply = Reply("1", "签名错误"); return; }
                JObject record;
                try { record = JObject.Parse(data); }
                catch (JsonException) { request.Reply = Reply("1", "data不是JSON"); return; }
                switch (method)
                {
                    case "updateHouseInfo": request.Reply = House(record); break;
                    case "updateCustHouseInfo": request.Reply = CustHouse(record); break;
                    case "updateCustomer": request.Reply = MainCustomer(record); break;
                    default: request.Status = 404; request.Reply = Reply("1", "没有接口" + method); break;
                }
            }
        }

        string House(JObject house)
        {
            if ((long?)house["organId"] == null || (long)house["organId"] <= 0) return Reply("1", "organId不能为空");
            if (string.IsNullOrEmpty((string)house["houseCode"])) return Reply("1", "houseCode不能为空");
            string id = (string)house["houseId"];
            switch ((int?)house["portType"])
            {
                case 1:
                    if (Houses.Values.Any(h => (string)h["houseCode"] == (string)house["houseCode"] && (long)h["organId"] == (long)house["organId"]))
                        return Reply("1", "房屋" + house["houseCode"] + "已存在");
                    id = (nextHouse++).ToString();
                    house["houseId"] = long.Parse(id);
                    Houses[id] = house;
                    return Reply("0", "新增成功", "houseId", id);
                case 2:
                    if (!Houses.ContainsKey(id)) return Reply("1", "房屋" + id + "不存在");
                    Houses[id] = house;
                    return Reply("0", "修改成功", "houseId", id);
                case 3:
                    if (!Houses.Remove(id)) return Reply("1", "房屋" + id + "不存在");
                    return Reply("0", "删除成功", "houseId", id);
                default:
                    return Reply("1", "未知portType");
            }
        }

        string CustHouse(JObject customer)
        {
            if ((long?)customer["organId"] == null || (long)customer["organId"] <= 0) return Reply("1", "organId不能为空");
            if (string.IsNullOrEmpty((string)customer["baseCode"])) return Reply("1", "baseCode不能为空");
            string house = ((long?)customer["houseId"] ?? 0).ToString();
            if (house != "0" && !Houses.ContainsKey(house)) return Reply("1", "房屋" + house + "不存在");
            if ((string)customer["custStatus"] == "1003" && string.IsNullOrEmpty((string)customer["outDate"])) return Reply("1", "迁出客户的离开时间不能为空");
            string id = (string)customer["custId"];
            switch ((int?)customer["portType"])
            {
                case 1:
                    if (string.IsNullOrEmpty((string)customer["name"])) return Reply("1", "name不能为空");
                    id = (nextCustomer++).ToString();
                    customer["custId"] = id;
                    break;
                case 2:
                case 3:
                    if (string.IsNullOrEmpty(id) || !Customers.ContainsKey(id)) return Reply("1", "客户" + id + "不存在");
                    break;
                default:
                    return Reply("1", "未知portType");
            }
            Customers[id] = customer;
            if (house != "0") Links.Add(customer);
            return Reply("0", (int)customer["portType"] == 3 ? "删除成功" : "同步成功", "custId", id);
        }

        string MainCustomer(JObject customer)
        {
            string id = (string)customer["custId"];
            if (string.IsNullOrEmpty(id) || !Customers.ContainsKey(id)) return Reply("1", "客户" + id + "不存在");
            if (string.IsNullOrEmpty((string)customer["communityId"]) || (string)customer["communityId"] == "0") return Reply("1", "communityId不能为空");
            if (string.IsNullOrEmpty((string)customer["custName"])) return Reply("1", "custName不能为空");
            MainCustomers[id] = customer;
            return Reply("0", (string)customer["custState"] == "2" ? "已标记删除" : "更新成功", "custId", id);
        }

        static string Reply(string code, string message, string idName = null, string id = null)
        {
            var reply = new JObject { ["code"] = code, ["message"] = message };
            if (idName != null) reply[idName] = id;
            return reply.ToString(Formatting.None);
        }
    }
}
