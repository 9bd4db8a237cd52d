// Stand-in for the e-seal service (the weburl of the approval's e-seal setting): POST JSON to
// /queryEsealStatusServer ({appId, unCreditCode, firmName}) answers whether the company holds a
// seal account, with its seals ({"statusCode":"200","seals":[{sealType, sealNum, sealStatus}]});
// POST /esealServer ({appId, signType "2", creditCode, docId, businessParamSigns:[{unCreditCode,
// seals:[{sealType (code), keyword, ...}]}], fileInfo:[{downloadParam:{fileBase64, ...}}]}) seals
// the PDF where its keyword stands and answers the sealed file ({"statusCode":"200","fileBase64":..,
// "documentIds":docId}). It keeps what it sealed; it answers 401 for another app, 404 for a
// company without an account, and 400 for another sign type, a seal the company lacks, a file that
// is not a PDF or a PDF without the keyword. The seal accounts come from the data file ("outside"
// section "eseal": accounts with unCreditCode and seals, the names of its seal types).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A sealed file: the company, the seal, the document ID and the bytes sent back.</summary>
    public class SealedFile
    {
        public string CreditCode { get; set; }
        public string SealNum { get; set; }
        public string DocID { get; set; }
        public byte[] File { get; set; }
    }

    public class ESealService : IOutsideSystem
    {
        /// <summary>The service's seal types by code, as its callers send them.</summary>
        static readonly Dictionary<string, string> SealTypes = new Dictionary<string, string>
        {
            { "1", "公章" }, { "2", "合同章" }, { "3", "法定代表人人名章" }, { "5", "财务专用章" }, { "8", "项目专用章" }, { "10", "人力资源章" }
        };

        readonly object gate = new object();
        readonly string appID;

        public string Name { get { return "eseal"; } }
        /// <summary>The seal accounts: a company's unified credit code to the names of its seal types.</summary>
        public Dictionary<string, List<string>> Accounts { get; } = new Dictionary<string, List<string>>();
        public List<SealedFile> Sealed { get; } = new List<SealedFile>();

        public ESealService(string appID)
        {
            this.appID = appID;
        }

        /// <summary>Holds the seal accounts of the data file's part for it (null: none) and no sealed files.</summary>
        public ESealService Load(JToken data)
        {
            lock (gate)
            {
                Accounts.Clear();
                Sealed.Clear();
                foreach (JObject a in (data?["accounts"] as JArray ?? new JArray()).OfType<JObject>())
                    Accounts[(string)a["unCreditCode"]] = (a["seals"] as JArray ?? new JArray()).Select(t => (string)t).ToList();
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            JObject input;
            try { input = JObject.Parse(request.Body ?? ""); }
            catch (JsonException ex) { request.Reply = Reply("400", "报文不是JSON：" + ex.Message); return; }
            lock (gate)
            {
                if ((string)input["appId"] != appID) request.Reply = Reply("401", "应用[" + input["appId"] + "]未授权");
                else if (request.Path == "/queryEsealStatusServer") request.Reply = Query(input);
                else if (request.Path == "/esealServer") request.Reply = Seal(input);
                else
                {
                    request.Status = 404;
                    request.Reply = Reply("404", "没有接口" + request.Path);
                }
            }
        }

        string Query(JObject input)
        {
            string code = (string)input["unCreditCode"] ?? "";
            if (!Accounts.TryGetValue(code, out List<string> seals)) return Reply("404", "企业[" + input["firmName"] + "]未开通电子印章账户");
            JObject reply = JObject.Parse(Reply("200", "企业已开户"));
            reply["seals"] = new JArray(seals.Select((s, i) => new JObject { ["sealType"] = s, ["sealNum"] = SealNum(code, s), ["sealStatus"] = "1" }));
            return reply.ToString(Formatting.None);
        }

        string Seal(JObject input)
        {
            if ((string)input["signType"] != "2") return Reply("400", "不支持的签章类型" + input["signType"]);
            JObject party = input["businessParamSigns"]?.FirstOrDefault() as JObject;
            string code = party == null ? "" : (string)party["unCreditCode"] ?? "";
            if (!Accounts.TryGetValue(code, out List<string> seals)) return Reply("404", "企业[" + code + "]未开通电子印章账户");
            JObject seal = party["seals"]?.FirstOrDefault() as JObject;
            string sealType = seal == null || !SealTypes.ContainsKey((string)seal["sealType"] ?? "") ? null : SealTypes[(string)seal["sealType"]];
            if (sealType == null || !seals.Contains(sealType)) return Reply("400", "企业没有该类型印章" + (seal == null ? "" : (string)seal["sealType"]));
            byte[] file;
            try { file = Convert.FromBase64String((string)input["fileInfo"]?.FirstOrDefault()?["downloadParam"]?["fileBase64"] ?? ""); }
            catch (FormatException) { return Reply("400", "文件内容不是Base64"); }
            string text = Encoding.ASCII.GetString(file);
            if (!text.StartsWith("%PDF")) return Reply("400", "文件不是PDF");
            string keyword = (string)seal["keyword"] ?? "";
            if (keyword == "" || !text.Contains(keyword)) return Reply("400", "文件中没有关键字" + keyword);
            string docID = (string)input["docId"] ?? "";
            byte[] signed = file.Concat(Encoding.ASCII.GetBytes("\n%%Seal " + SealNum(code, sealType) + " doc " + docID + "\n")).ToArray();
            Sealed.Add(new SealedFile { CreditCode = code, SealNum = SealNum(code, sealType), DocID = docID, File = signed });
            JObject reply = JObject.Parse(Reply("200", "签章成功"));
            reply["fileBase64"] = Convert.ToBase64String(signed);
            reply["documentIds"] = docID;
            return reply.ToString(Formatting.None);
        }

        /// <summary>A seal's number: the company's code and the seal type's code.</summary>
        static string SealNum(string creditCode, string sealType)
        {
            return creditCode + "-" + SealTypes.First(t => t.Value == sealType).Key;
        }

        static string Reply(string code, string message)
        {
            return new JObject { ["statusCode"] = code, ["statusMessage"] = message }.ToString(Formatting.None);
        }
    }
}
