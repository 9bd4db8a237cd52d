// Stand-in for the TELTETOR scan-standard service that inspection checklists come from (route
// teltetor/): POST api/token with the form username=&sign= gives a token in Result when the user is
// the one of TELTETORConfig.xml and sign is the lower-case MD5 of its signPrefix and today's date
// (yyyyMMdd); POST api/scanStd/list with jwt_authorization= and firstUse=0 (everything) or firstUse=1
// and udtime= (a millisecond time) answers the JSON list of the standards it holds, all of them or
// those changed after udtime. A wrong user or sign, or an unknown token, is answered with an object
// {message, status} instead. The standards come from the data file ("outside" section "teltetor":
// standards, each with its udtime).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace ServiceStandIns
{
    public class ScanStandardService : IOutsideSystem
    {
        readonly string userName, signPrefix;
        readonly List<string> tokens = new List<string>();

        public ScanStandardService(string userName, string signPrefix)
        {
            this.userName = userName;
            this.signPrefix = signPrefix;
        }

        /// <summary>The stand-in for the account that TELTETORConfig.xml names.</summary>
        public static ScanStandardService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return new ScanStandardService(doc.SelectSingleNode("//Config/username")?.InnerText, doc.SelectSingleNode("//Config/signPrefix")?.InnerText);
        }

        public string Name { get { return "teltetor"; } }

        /// <summary>The standards it holds.</summary>
        public List<JObject> Standards { get; } = new List<JObject>();

        /// <summary>Every call, as "PATH form".</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Holds the standards of the data file's part for it (null: none).</summary>
        public ScanStandardService Load(JToken data)
        {
            lock (Standards)
            {
                Standards.Clear(); Calls.Clear(); tokens.Clear();
                Standards.AddRange((data?["standards"] as JArray ?? new JArray()).OfType<JObject>().Select(s => (JObject)s.DeepClone()));
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            var form = HttpUtility.ParseQueryString(request.Body ?? "");
            lock (Standards)
            {
                Calls.Add(request.Path + " " + request.Body);
                if (request.Path == "/api/token") request.Reply = Token(form["username"], form["sign"]);
                else if (request.Path == "/api/scanStd/list") request.Reply = List(form["jwt_authorization"], form["firstUse"], form["udtime"]);
                else { request.Status = 404; request.Reply = Refusal("no service " + request.Path); }
            }
        }

        string Token(string user, string sign)
        {
            string expected = Digest.Md5(signPrefix + DateTime.Today.ToString("yyyyMMdd"), Encoding.ASCII);
            if (user != userName || sign != expected) return Refusal("用户名或签名错误");
            string token = "jwt-" + Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return new JObject { ["message"] = "ok", ["status"] = "200", ["Result"] = token }.ToString(Formatting.None);
        }

        string List(string token, string firstUse, string udtime)
        {
            if (string.IsNullOrEmpty(token) || !tokens.Contains(token)) return Refusal("token无效");
            if (firstUse == "0") return new JArray(Standards).ToString(Formatting.None);
            if (firstUse != "1" || !long.TryParse(udtime, out long after)) return Refusal("firstUse或udtime错误");
            return new JArray(Standards.Where(s => long.TryParse((string)s["udtime"], out long changed) && changed > after)).ToString(Formatting.None);
        }

        static string Refusal(string message)
        {
            return new JObject { ["message"] = message, ["status"] = "401" }.ToString(Formatting.None);
        }
    }
}
