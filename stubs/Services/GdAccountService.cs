// Stand-in for the GD account directory's SOAP service (pullSoapAccountService, namespace
// http://service.soap.ws.esc.para.com/, document/literal) at LoginConfig.xml's Url (here
// /account/services/pullSoapAccountService). The directory holds accounts for the systems that
// pull them: queryAccountModel(arg0: appcode, key, pageNum, uid) answers the accounts not yet
// confirmed (RetCode 0, retList; 50 a page; one account when uid names it);
// updateRequestLogAccountModel(List)(arg0 accounts, arg1 key) confirms that the system took them,
// so later queries leave them out; commitRequestAccount(arg0) adds or changes an account, to be
// pulled again. It refuses another system or key, an unknown account and an account without
// operator ID or name (RetCode 1 with RetMsg). The accounts come from the data file ("outside"
// section "account": accounts with oprId, emplId, name, deptName; confirmed when already pulled).
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>An account in the directory and whether its system confirmed taking it.</summary>
    public class DirectoryAccount
    {
        public string OprId;
        public string EmplId;
        public string Name;
        public string DeptName;
        public string RequestLogId;
        public bool Confirmed;
    }

    public class GdAccountService : IOutsideSystem
    {
        public const string Ns = "http://service.soap.ws.esc.para.com/";
        public const int PageSize = 50;
        readonly object gate = new object();
        int lastLog;

        public string Name { get { return "account"; } }
        public string AppCode { get; private set; }
        public string Key { get; private set; }
        /// <summary>The accounts, in the order they were added.</summary>
        public List<DirectoryAccount> Accounts { get; } = new List<DirectoryAccount>();

        public GdAccountService(string appCode, string key)
        {
            AppCode = appCode;
            Key = key;
        }

        /// <summary>The directory for the gd node of the plug-in's LoginConfig.xml (SysCode, Key).</summary>
        public static GdAccountService FromConfig(string file)
        {
            var gd = LoginSettings.Read(file);
            return new GdAccountService(gd["SysCode"], gd["Key"]);
        }

        /// <summary>Holds the accounts of the data file's part for it (null: none), numbering their request logs from 1.</summary>
        public GdAccountService Load(JToken data)
        {
            lock (gate)
            {
                Accounts.Clear();
                lastLog = 0;
                foreach (DirectoryAccount account in OutsideRecords.List<DirectoryAccount>(data?["accounts"]))
                    Add(account);
            }
            return this;
        }

        void Add(DirectoryAccount account)
        {
            account.RequestLogId = "RL" + (++lastLog).ToString("0000");
            Accounts.Add(account);
        }

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null) { request.Status = 500; request.Reply = Soap.Fault("Client", "not a SOAP request"); return; }
            lock (gate)
            {
                switch (call.Method)
                {
                    case "queryAccountModel": request.Reply = Reply(call.Method, Query(call.Element)); return;
                    case "updateRequestLogAccountModel":
                    case "updateRequestLogAccountModelList": request.Reply = Reply(call.Method, Confirm(call.Element)); return;
                    case "commitRequestAccount": request.Reply = Reply(call.Method, Commit(call.Element)); return;
                }
            }
            request.Status = 500;
            request.Reply = Soap.Fault("Client", "unknown operation " + call.Method);
        }

        string Query(XmlElement call)
        {
            XmlElement arg = Child(call, "arg0");
            if (arg == null || Text(arg, "appcode") != AppCode || Text(arg, "key") != Key)
                return Result("1", "系统编码或key无效");
            int page;
            if (!int.TryParse(Text(arg, "pageNum"), out page) || page < 1) page = 1;
            string uid = Text(arg, "uid");
            var pending = Accounts.Where(a => !a.Confirmed && (string.IsNullOrEmpty(uid) || a.OprId == uid)).Skip((page - 1) * PageSize).Take(PageSize).ToList();
            StringBuilder list = new StringBuilder();
            foreach (DirectoryAccount a in pending)
                list.Append("<retList>").Append(Element("emplId", a.EmplId)).Append(Element("oprId", a.OprId)).Append(Element("deptName", a.DeptName))
                    .Append(Element("name", a.Name)).Append(Element("requestLogId", a.RequestLogId)).Append("</retList>");
            return Result("0", "共" + pending.Count + "个账号") + list;
        }

        string Confirm(XmlElement call)
        {
            if (Text(call, "arg1") != Key) return Result("1", "key无效");
            var given = call.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "arg0").ToList();
            if (given.Count == 0) return Result("1", "没有账号");
            var found = new List<DirectoryAccount>();
            foreach (XmlElement e in given)
            {
                DirectoryAccount account = Accounts.FirstOrDefault(a => a.OprId == Text(e, "oprId"));
                if (account == null) return Result("1", "账号[" + Text(e, "oprId") + "]不存在");
                found.Add(account);
            }
            foreach (DirectoryAccount account in found) account.Confirmed = true;
            return Result("0", "确认" + found.Count + "个账号");
        }

        string Commit(XmlElement call)
        {
            XmlElement arg = Child(call, "arg0");
            string oprId = arg == null ? null : Text(arg, "oprId");
            if (string.IsNullOrEmpty(oprId) || string.IsNullOrEmpty(Text(arg, "name"))) return Result("1", "账号的oprId和name不能为空");
            DirectoryAccount account = Accounts.FirstOrDefault(a => a.OprId == oprId);
            if (account == null) Add(account = new DirectoryAccount { OprId = oprId });
            account.EmplId = Text(arg, "emplId");
            account.Name = Text(arg, "name");
            account.DeptName = Text(arg, "deptName");
            account.Confirmed = false;
            return Result("0", "账号[" + oprId + "]已提交");
        }

        static XmlElement Child(XmlElement parent, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name);
        }

        static string Text(XmlElement parent, string name)
        {
            XmlElement e = Child(parent, name);
            return e == null ? null : e.InnerText;
        }

        static string Element(string name, string value)
        {
            return value == null ? "" : "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">";
        }

        static string Result(string code, string message)
        {
            return Element("RetCode", code) + Element("RetMsg", message);
        }

        static string Reply(string method, string result)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<ns2:" + method + "Response xmlns:ns2=\"" + Ns + "\"><return>" + result + "</return></ns2:" + method + "Response></soap:Body></soap:Envelope>";
        }
    }
}
