// Stand-in for the scan-attachment service (the annex interface at ScanConfig.xml's WebUrl): POST
// form data to /annex/upload (systemCode, businessType, businessCode, businessName, annexName,
// empNum, uploadDate, fileBaseData in Base64, fileExtension) answered {"errorCode":"200",
// "errorMsg":..,"annexId":..}; /annex/preview (annexId in the query or the body) answered with the
// annex's name, extension and data; /annex/delete (annexId) and /annex/findAnnexTypes
// (systemCode). It numbers the annexes it keeps; it answers errorCode 400 for a missing field,
// another system code or data that is not Base64, and 404 for an annex it does not hold. The annexes
// it holds at the start come from the data file ("outside" section "scan": annexes with annexId and
// the upload's fields).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>An annex the service keeps: the ID it gave and the fields it got.</summary>
    public class ScanAnnex
    {
        public string AnnexID { get; set; }
        public Dictionary<string, string> Fields { get; set; }
    }

    public class ScanAttachmentService : IOutsideSystem
    {
        static readonly string[] UploadFields = { "systemCode", "businessType", "businessCode", "businessName", "annexName", "empNum", "uploadDate", "fileBaseData", "fileExtension" };

        readonly object gate = new object();
        readonly string systemCode;
        int lastID;

        public string Name { get { return "scan"; } }
        public List<ScanAnnex> Annexes { get; } = new List<ScanAnnex>();

        public ScanAttachmentService(string systemCode)
        {
            this.systemCode = systemCode;
        }

        /// <summary>Holds the annexes of the data file's part for it (null: none).</summary>
        public ScanAttachmentService Load(JToken data)
        {
            lock (gate)
            {
                Annexes.Clear();
                lastID = 0;
                foreach (JObject a in (data?["annexes"] as JArray ?? new JArray()).OfType<JObject>())
                    Annexes.Add(new ScanAnnex { AnnexID = (string)a["annexId"], Fields = UploadFields.ToDictionary(f => f, f => (string)a[f]) });
            }
            return this;
        }

        /// <summary>The stand-in for the system code of the plug-in's ScanConfig.xml (file).</summary>
        public static ScanAttachmentService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return new ScanAttachmentService(doc.SelectSingleNode("//Config/SystemCode")?.InnerText);
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            NameValueCollection form = HttpUtility.ParseQueryString(request.Body ?? "");
            NameValueCollection query = HttpUtility.ParseQueryString(request.Query ?? "");
            lock (gate)
            {
                switch (request.Path)
                {
                    case "/annex/upload": request.Reply = Upload(form); break;
                    case "/annex/preview": request.Reply = Preview(query["annexId"] ?? form["annexId"]); break;
                    case "/annex/delete": request.Reply = Delete(form["annexId"]); break;
                    case "/annex/findAnnexTypes":
                        request.Reply = form["systemCode"] != systemCode ? Reply("400", "系统编码[" + form["systemCode"] + "]不存在")
                            : new JObject { ["errorCode"] = "200", ["errorMsg"] = "查询成功", ["annexTypes"] = new JArray(Annexes.Select(a => a.Fields["businessType"]).Distinct()) }.ToString(Newtonsoft.Json.Formatting.None);
                        break;
                    default:
                        request.Status = 404;
                        request.Reply = Reply("404", "没有接口" + request.Path);
                        break;
                }
            }
        }

        string Upload(NameValueCollection form)
        {
            string missing = string.Join(",", UploadFields.Where(f => string.IsNullOrEmpty(form[f])));
            if (missing != "") return Reply("400", "缺少参数" + missing);
            if (form["systemCode"] != systemCode) return Reply("400", "系统编码[" + form["systemCode"] + "]不存在");
            try { Convert.FromBase64String(form["fileBaseData"]); }
            catch (FormatException) { return Reply("400", "文件内容不是Base64"); }
            string id;
            do id = "AX" + (++lastID).ToString("000000"); while (Annexes.Any(a => a.AnnexID == id));
            var annex = new ScanAnnex { AnnexID = id, Fields = UploadFields.ToDictionary(f => f, f => form[f]) };
            Annexes.Add(annex);
            JObject reply = JObject.Parse(Reply("200", "上传成功：" + annex.Fields["annexName"] + "." + annex.Fields["fileExtension"]));
            reply["annexId"] = annex.AnnexID;
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }

        string Preview(string annexID)
        {
            ScanAnnex annex = Annexes.FirstOrDefault(a => a.AnnexID == annexID);
            if (annex == null) return Reply("404", "附件[" + annexID + "]不存在");
            return new JObject
            {
                ["errorCode"] = "200", ["errorMsg"] = "查询成功", ["annexId"] = annex.AnnexID,
                ["annexName"] = annex.Fields["annexName"], ["fileExtension"] = annex.Fields["fileExtension"], ["fileBaseData"] = annex.Fields["fileBaseData"]
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        string Delete(string annexID)
        {
            ScanAnnex annex = Annexes.FirstOrDefault(a => a.AnnexID == annexID);
            if (annex == null) return Reply("404", "附件[" + annexID + "]不存在");
            Annexes.Remove(annex);
            return Reply("200", "附件[" + annexID + "]已删除");
        }

        static string Reply(string code, string message)
        {
            return new JObject { ["errorCode"] = code, ["errorMsg"] = message }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
