// Stand-in for the NC finance system's supplier interfaces, at the plug-in's NCCUFConfig.xml WebUrl
// (here /ncc/service): the XML exchange (POST WebUrl?account=..&groupcode=.. with a <ufinterface
// billtype="supplier|bankaccbas"> document, answered by a <ufinterface successful="Y|N"> with its
// <resultdescription> and, on success, the document's key in <content>) and the JSON supplier sync
// (POST WebUrl/ProviderSynchronizationToErp with an array of suppliers and their bank accounts,
// answered {"errcode":"success"|"fail","message":...}). It keeps what it took by code; it refuses
// another account, an unknown bill type, missing fields, a code it holds when replace is not Y, and
// a taxpayer number that another supplier holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A document the XML exchange took: its bill type, the key it was given and its bill head.</summary>
    public class NccDocument
    {
        public string BillType { get; set; }
        public string Pk { get; set; }
        public string Code { get; set; }
        public XElement Head { get; set; }
    }

    public class NccService : IOutsideSystem
    {
        public const string ExchangePath = "/service";
        public const string SyncPath = "/service/ProviderSynchronizationToErp";

        /// <summary>Fields each bill type's head must carry.</summary>
        static readonly Dictionary<string, string[]> Required = new Dictionary<string, string[]>
        {
            { "supplier", new[] { "pk_org", "code", "name" } },
            { "bankaccbas", new[] { "pk_org", "accnum", "accname", "code", "pk_bankdoc" } },
        };

        readonly object gate = new object();
        int lastPk;

        public string Name { get { return "ncc"; } }
        /// <summary>The account (账套) the exchange serves: NCCUFConfig.xml DBConfig/account.</summary>
        public string Account { get; private set; }

        /// <summary>Documents of the XML exchange (suppliers and bank accounts), one per bill type and code.</summary>
        public List<NccDocument> Documents { get; } = new List<NccDocument>();
        /// <summary>Suppliers of the JSON sync, as sent, one per code.</summary>
        public List<JObject> Providers { get; } = new List<JObject>();

        public NccService(string account)
        {
            Account = account;
        }

        /// <summary>The stand-in for the account of DBConfig in the plug-in's NCCUFConfig.xml (file).</summary>
        public static NccService FromConfig(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return new NccService(doc.SelectSingleNode("//DBConfig/account")?.InnerText);
        }

        public void Answer(ServiceRequest request)
        {
            if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                request.Status = 405;
                request.ReplyContentType = "text/plain; charset=utf-8";
                request.Reply = "POST only";
                return;
            }
            lock (gate)
            {
                if (request.Path == ExchangePath) request.Reply = Exchange(request.Query, request.Body);
                else if (request.Path == SyncPath)
                {
                    request.ReplyContentType = "application/json; charset=utf-8";
                    request.Reply = Sync(request.Body);
                }
                else
                {
                    request.Status = 404;
                    request.ReplyContentType = "text/plain; charset=utf-8";
                    request.Reply = "no NC interface at " + request.Path;
                }
            }
        }

        string Exchange(string query, string body)
        {
            XElement root;
            try { root = XDocument.Parse(body ?? "").Root; }
            catch (XmlException ex) { return ArApExchangeService.Reply("", "", null, "报文不是合法的XML：" + ex.Message); }
            string billType = (string)root.Attribute("billtype") ?? "";
            string queryAccount = QueryValue(query, "account");
            if (root.Name.LocalName != "ufinterface") return ArApExchangeService.Reply(billType, "", null, "根节点应为ufinterface");
            string account = (string)root.Attribute("account") != Account ? (string)root.Attribute("account") : queryAccount;
            if (account != Account) return ArApExchangeService.Reply(billType, "", null, "账套[" + account + "]不存在");
            if (!Required.ContainsKey(billType)) return ArApExchangeService.Reply(billType, "", null, "不支持的单据类型[" + billType + "]");
            XElement bill = root.Element("bill");
            XElement head = bill == null ? null : bill.Element("billhead");
            string id = bill == null ? "" : (string)bill.Attribute("id") ?? "";
            if (head == null) return ArApExchangeService.Reply(billType, id, null, "单据" + id + "没有表头billhead");
            string missing = string.Join("、", Required[billType].Where(f => Value(head, f) == ""));
            if (missing != "") return ArApExchangeService.Reply(billType, id, null, "单据" + id + "的字段" + missing + "不能为空");

            string code = Value(head, "code");
            NccDocument held = Documents.FirstOrDefault(d => d.BillType == billType && d.Code == code);
            if (held != null && (string)root.Attribute("replace") != "Y")
                return ArApExchangeService.Reply(billType, id, null, "单据" + id + "：编码[" + code + "]已存在，不允许覆盖");
            if (held == null)
            {
                held = new NccDocument { BillType = billType, Code = code, Pk = "1001NC" + (++lastPk).ToString("D14") };
                Documents.Add(held);
            }
            held.Head = new XElement(head);
            return ArApExchangeService.Reply(billType, id, held.Pk, "单据" + id + "[" + code + " " + Value(head, "name") + "]导入成功");
        }

        string Sync(string body)
        {
            JArray suppliers;
            try { suppliers = JArray.Parse(body ?? ""); }
            catch (JsonException ex) { return SyncReply(false, "报文不是供应商数组：" + ex.Message); }
            if (suppliers.Count == 0) return SyncReply(false, "没有供应商数据");
            foreach (JObject s in suppliers.OfType<JObject>())
            {
                string code = Text(s, "code");
                var missing = new[] { "code", "name", "taxpayerid" }.Where(f => Text(s, f) == "").ToList();
                foreach (JObject bank in (s["pProvider2Bank"] as JArray ?? new JArray()).OfType<JObject>())
                    missing.AddRange(new[] { "accname", "accunm" }.Where(f => Text(bank, f) == "").Select(f => "pProvider2Bank." + f));
                if (missing.Count > 0) return SyncReply(false, "供应商[" + code + "]缺少" + string.Join("、", missing.Distinct()));
                JObject other = Providers.FirstOrDefault(p => Text(p, "taxpayerid") == Text(s, "taxpayerid") && Text(p, "code") != code);
                if (other != null) return SyncReply(false, "纳税人识别号" + Text(s, "taxpayerid") + "已属于供应商[" + Text(other, "code") + "]");
            }
            var names = new List<string>();
            foreach (JObject s in suppliers.OfType<JObject>())
            {
                Providers.RemoveAll(p => Text(p, "code") == Text(s, "code"));
                Providers.Add(s);
                names.Add(Text(s, "code") + " " + Text(s, "name"));
            }
            return SyncReply(true, "同步成功：" + string.Join("，", names));
        }

        static string SyncReply(bool ok, string message)
        {
            return new JObject { ["errcode"] = ok ? "success" : "fail", ["message"] = message }.ToString(Newtonsoft.Json.Formatting.None);
        }

        static string Value(XElement head, string name)
        {
            XElement e = head.Element(name);
            return e == null ? "" : e.Value.Trim();
        }

        static string Text(JObject o, string name)
        {
            JToken t = o[name];
            return t == null || t.Type == JTokenType.Null ? "" : ((string)t ?? "").Trim();
        }

        static string QueryValue(string query, string name)
        {
            foreach (string pair in (query ?? "").TrimStart('?').Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == name) return Uri.UnescapeDataString(kv[1]);
            }
            return null;
        }
    }
}
