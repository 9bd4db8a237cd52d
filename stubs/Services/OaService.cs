// Stand-in for the OA system that lease contracts go to for approval (route oa/, its REST API under
// seeyon/): POST rest/token with the REST account of TransLeaseContractConfig.xml gives a token
// ({"id":...}); GET rest/orgMember?loginName= gives the member's {"id","name"} ("null" for an
// unknown login); POST uploadService.do?method=processUploadService&senderLoginName=&token= takes a
// multipart upload and answers the IDs it gives the files, "|"-separated; POST rest/flow/{template}
// starts an approval flow of one of the configured templates and answers its number. Every call but
// the token needs a token it gave (header token, or the upload's query), else 401. A flow is refused
// with the reason as text for an unknown template or sender, a missing subject, form data that is
// not the form's XML, an applicant who is not the sender, attachments it was not given and a
// contract already in approval on that template. The
// members it knows come from the data file ("outside" section "oa": members with loginName, id, name).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace ServiceStandIns
{
    public class OaService : IOutsideSystem
    {
        readonly string restUser, restPassword;
        readonly HashSet<string> templates;
        readonly List<string> tokens = new List<string>();
        readonly HashSet<string> started = new HashSet<string>();
        long nextFile = 7001, nextFlow = 9001;

        public OaService(string restUser, string restPassword, IEnumerable<string> templates)
        {
            this.restUser = restUser;
            this.restPassword = restPassword;
            this.templates = new HashSet<string>(templates.Where(t => !string.IsNullOrEmpty(t)));
        }

        /// <summary>The stand-in for the REST account and flow templates that TransLeaseContractConfig.xml names.</summary>
        public static OaService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            string Text(string name) { return doc.SelectSingleNode("Config/" + name)?.InnerText.Trim(); }
            return new OaService(Text("rest_user"), Text("rest_pwd"), new[] { Text("newcode"), Text("changecode"), Text("continuecode"), Text("stopcode") });
        }

        public string Name { get { return "oa"; } }

        /// <summary>An uploaded file: its ID, name, content type and bytes.</summary>
        public class UploadedFile
        {
            public long ID;
            public string FileName;
            public string ContentType;
            public byte[] Content;
        }

        /// <summary>The files uploaded, by ID.</summary>
        public Dictionary<long, UploadedFile> Files { get; } = new Dictionary<long, UploadedFile>();

        /// <summary>The flows started, by number: the request as sent.</summary>
        public Dictionary<long, JObject> Flows { get; } = new Dictionary<long, JObject>();

        /// <summary>The members it knows, by login name (id, name).</summary>
        public Dictionary<string, JObject> Members { get; } = new Dictionary<string, JObject>();

        /// <summary>Every call, as "METHOD PATH".</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Knows the members of the data file's part for it (null: none), and holds no files, flows or tokens.</summary>
        public OaService Load(JToken data)
        {
            lock (Files)
            {
                Files.Clear(); Flows.Clear(); Members.Clear(); Calls.Clear(); tokens.Clear(); started.Clear();
                nextFile = 7001; nextFlow = 9001;
                foreach (JObject m in (data?["members"] as JArray ?? new JArray()).OfType<JObject>()) Members[(string)m["loginName"]] = m;
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            string path = request.Path;
            var query = HttpUtility.ParseQueryString(request.Query ?? "");
            lock (Files)
            {
                Calls.Add(request.HttpMethod + " " + path + request.Query);
                if (path == "/seeyon/rest/token") { request.Reply = Token(request.Body, request); return; }
                string token = path == "/seeyon/uploadService.do" ? query["token"] : request.Headers["token"];
                if (string.IsNullOrEmpty(token) || !tokens.Contains(token)) { request.Status = 401; request.Reply = "token无效"; return; }
                if (path == "/seeyon/rest/orgMember")
                    request.Reply = Members.TryGetValue(query["loginName"] ?? "", out JObject member) ? new JObject { ["id"] = member["id"], ["name"] = member["name"] }.ToString(Formatting.None) : "null";
                else if (path == "/seeyon/uploadService.do") request.Reply = Upload(request);
                else if (path.StartsWith("/seeyon/rest/flow/")) request.Reply = Flow(path.Substring("/seeyon/rest/flow/".Length), request);
                else { request.Status = 404; request.Reply = "no service " + path; }
            }
        }

        string Token(string body, ServiceRequest request)
        {
            JObject login;
            try { login = JObject.Parse(body ?? ""); }
            catch (JsonException) { login = new JObject(); }
            if ((string)login["loginName"] != restUser || (string)login["password"] != restPassword) { request.Status = 401; return "用户名或密码错误"; }
            string token = Guid.NewGuid().ToString();
            tokens.Add(token);
            return new JObject { ["id"] = token, ["bindingUser"] = new JObject { ["loginName"] = restUser } }.ToString(Formatting.None);
        }

        string Upload(ServiceRequest request)
        {
            request.ReplyContentType = "text/plain; charset=utf-8";
            var query = HttpUtility.ParseQueryString(request.Query ?? "");
            if (query["method"] != "processUploadService" || !Members.ContainsKey(query["senderLoginName"] ?? "")) { request.Status = 400; return "上传参数错误"; }
            Match boundary = Regex.Match(request.ContentType ?? "", "boundary=(.+)$");
            if (!boundary.Success) { request.Status = 400; return "不是multipart上传"; }
            // The body came in as UTF-8 text; the file bytes are taken back from it the same way.
            string body = request.Body ?? "";
            var ids = new List<long>();
            foreach (string part in body.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0) continue;
                string head = part.Substring(0, headEnd);
                Match name = Regex.Match(head, "filename=\"([^\"]*)\"");
                if (!name.Success) continue;
                string content = part.Substring(headEnd + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                var file = new UploadedFile { ID = nextFile++, FileName = name.Groups[1].Value, ContentType = Regex.Match(head, "Content-Type: (.+)").Groups[1].Value.Trim(), Content = Encoding.UTF8.GetBytes(content) };
                Files[file.ID] = file;
                ids.Add(file.ID);
            }
            if (ids.Count == 0) { request.Status = 400; return "没有文件"; }
            return string.Join("|", ids);
        }

        string Flow(string template, ServiceRequest request)
        {
            request.ReplyContentType = "text/plain; charset=utf-8";
            JObject flow;
            try { flow = JObject.Parse(request.Body ?? ""); }
            catch (JsonException) { request.Status = 400; return "请求不是JSON"; }
            string refusal = CheckFlow(template, flow);
            if (refusal != null) return refusal;
            long number = nextFlow++;
            Flows[number] = flow;
            return number.ToString();
        }

        string CheckFlow(string template, JObject flow)
        {
            if (!templates.Contains(template) || (string)flow["templateCode"] != template) return "模板" + template + "不存在";
            if (!Members.TryGetValue((string)flow["senderLoginName"] ?? "", out JObject sender)) return "发起人" + flow["senderLoginName"] + "不存在";
            if (string.IsNullOrEmpty((string)flow["subject"])) return "标题不能为空";
            var form = new XmlDocument { XmlResolver = null };
            try { form.LoadXml((string)flow["data"] ?? ""); }
            catch (XmlException ex) { return "表单数据不是XML：" + ex.Message; }
            if (form.DocumentElement?.Name != "formExport") return "表单数据不是formExport";
            string Value(string column) { return form.SelectSingleNode("formExport/values/column[@name='" + column + "']/value")?.InnerText ?? ""; }
            if (Value("申请人") != (string)sender["id"]) return "申请人不是发起人";
            foreach (string id in Value("附件").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (!long.TryParse(id, out long file) || !Files.ContainsKey(file)) return "附件" + id + "不存在";
            foreach (JToken id in flow["formContentAtt"] as JArray ?? new JArray())
                if (!Files.ContainsKey((long)id)) return "附件" + id + "不存在";
            string contract = Value("外部合同编号");
            if (!started.Add(template + "/" + contract)) return "合同" + contract + "已在审批中";
            return null;
        }
    }
}
