// Stand-in for the GALTEREX asset platform's base-data API (route galterex/): GET
// szy-data/{period,building,floor,asset,trader,contract}-info/get-list, signed with the headers
// appKey, timestamp and sign (the upper-case MD5 of the sorted query parameters, "appKey"+key and
// "timestamp"+time, then "appSecret"+secret, with "=" taken out; key and secret of
// GALTEREXBasicConfig.xml). It answers {"code":"0","msg":"success","data":[...]} with the records it
// holds of that kind that match the query's parameters (projectId, buildingId), and refuses a wrong
// key, a missing or wrong sign, a timestamp that is not yyyyMMddHHmmss and an unknown list with a
// code other than 0. The records are those the data file gives it (its "outside" section
// "galterex", by kind).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace ServiceStandIns
{
    public class GalterexService : IOutsideSystem
    {
        readonly string appKey, appSecret;

        public GalterexService(string appKey, string appSecret)
        {
            this.appKey = appKey;
            this.appSecret = appSecret;
        }

        /// <summary>The stand-in for the app that GALTEREXBasicConfig.xml describes.</summary>
        public static GalterexService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return new GalterexService(doc.GetElementsByTagName("appKey")[0]?.InnerText, doc.GetElementsByTagName("appSecret")[0]?.InnerText);
        }

        public string Name { get { return "galterex"; } }

        /// <summary>The records it holds, by kind (period, building, floor, asset, trader, contract).</summary>
        public Dictionary<string, List<JObject>> Records { get; } = new Dictionary<string, List<JObject>>();

        /// <summary>Every call, as "PATH?QUERY".</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Holds the records of the data file's part for it (null: none).</summary>
        public GalterexService Load(JToken data)
        {
            lock (Records)
            {
                Records.Clear();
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
                Calls.Add(request.Path + request.Query);
                var query = HttpUtility.ParseQueryString(request.Query ?? "");
                List<string> parameters = query.AllKeys.Where(k => k != null).Select(k => k + "=" + query[k]).ToList();
                string refusal = CheckSign(request.Headers["appKey"], request.Headers["timestamp"], request.Headers["sign"], parameters);
                if (refusal != null) { request.Reply = Reply("401", refusal, null); return; }
                string path = request.Path.TrimStart('/');
                if (!path.StartsWith("szy-data/") || !path.EndsWith("-info/get-list")) { request.Status = 404; request.Reply = Reply("404", "no list " + path, null); return; }
                string kind = path.Substring("szy-data/".Length, path.Length - "szy-data/".Length - "-info/get-list".Length);
                if (!Records.TryGetValue(kind, out List<JObject> held)) held = new List<JObject>();
                var found = held.Where(r => query.AllKeys.Where(k => k != null).All(k => (string)r[k] == query[k]));
                request.Reply = Reply("0", "success", new JArray(found));
            }
        }

        string CheckSign(string key, string timestamp, string sign, List<string> parameters)
        {
            if (key != appKey) return "appKey错误";
            if (!DateTime.TryParseExact(timestamp ?? "", "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return "timestamp错误";
            var signed = new List<string>(parameters) { "appKey" + key, "timestamp" + timestamp };
            signed.Sort();
            signed.Add("appSecret" + appSecret);
            string expected = Digest.Md5(string.Join("", signed).Replace("=", "")).ToUpperInvariant();
            return sign == expected ? null : "签名错误";
        }

        static string Reply(string code, string msg, JArray data)
        {
            var reply = new JObject { ["code"] = code, ["msg"] = msg };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
