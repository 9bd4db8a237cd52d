// Stand-in for the receivables and payables module's XML exchange (POST /arap/service with a
// <ufinterface billtype="F0|F1|F2|F3" sender=".." replace=".."> document holding one <bill id="..">
// with its <billhead> and <bodys><item>...</item></bodys>), answered by a <ufinterface
// successful="Y|N"> whose <sendresult> carries bdocid, filename, resultcode (1 taken, -1 refused),
// resultdescription and, when taken, the key it gave in content. It keeps the bills by id; it
// refuses another root, an unknown bill type, a missing sender, bill id, pk_org or pk_billtype, a
// bill without lines or with an amount (money_de) that is not a number, and an id it holds unless
// replace is Y.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace ServiceStandIns
{
    /// <summary>A bill the exchange took: its type, id, the key it gave and the document.</summary>
    public class ArApBill
    {
        public string BillType { get; set; }
        public string ID { get; set; }
        public string Pk { get; set; }
        public XElement Bill { get; set; }
    }

    public class ArApExchangeService : IOutsideSystem
    {
        public const string ServicePath = "/service";

        /// <summary>The bill types the module takes: receivables, payables, receipts and payments.</summary>
        static readonly string[] BillTypes = { "F0", "F1", "F2", "F3" };

        readonly object gate = new object();
        int lastPk;

        public string Name { get { return "arap"; } }
        public List<ArApBill> Bills { get; } = new List<ArApBill>();

        public void Answer(ServiceRequest request)
        {
            if (request.Path != ServicePath)
            {
                request.Status = 404;
                request.ReplyContentType = "text/plain; charset=utf-8";
                request.Reply = "no exchange at " + request.Path;
                return;
            }
            lock (gate) request.Reply = Exchange(request.Body);
        }

        string Exchange(string body)
        {
            XElement root;
            try { root = XDocument.Parse(body ?? "").Root; }
            catch (XmlException ex) { return Reply("", "", null, "报文不是合法的XML：" + ex.Message); }
            string billType = (string)root.Attribute("billtype") ?? "";
            if (root.Name.LocalName != "ufinterface") return Reply(billType, "", null, "根节点应为ufinterface");
            if (!BillTypes.Contains(billType)) return Reply(billType, "", null, "不支持的单据类型[" + billType + "]");
            if (((string)root.Attribute("sender") ?? "") == "") return Reply(billType, "", null, "缺少发送方sender");
            XElement bill = root.Element("bill");
            string id = bill == null ? "" : ((string)bill.Attribute("id") ?? "").Trim();
            XElement head = bill == null ? null : bill.Element("billhead");
            if (id == "" || head == null) return Reply(billType, id, null, "单据缺少id或表头billhead");
            string missing = string.Join("、", new[] { "pk_org", "pk_billtype" }.Where(f => ((string)head.Element(f) ?? "").Trim() == ""));
            if (missing != "") return Reply(billType, id, null, "单据" + id + "的字段" + missing + "不能为空");
            var items = head.Elements("bodys").Elements("item").ToList();
            if (items.Count == 0) return Reply(billType, id, null, "单据" + id + "没有表体");
            if (items.Any(i => !decimal.TryParse((string)i.Element("money_de") ?? "", NumberStyles.Number, CultureInfo.InvariantCulture, out decimal _)))
                return Reply(billType, id, null, "单据" + id + "的金额money_de不是数字");
            ArApBill held = Bills.FirstOrDefault(b => b.BillType == billType && b.ID == id);
            if (held != null && (string)root.Attribute("replace") != "Y")
                return Reply(billType, id, null, "单据" + id + "已存在，不允许覆盖");
            if (held == null)
            {
                held = new ArApBill { BillType = billType, ID = id, Pk = "1001AR" + (++lastPk).ToString("D14") };
                Bills.Add(held);
            }
            held.Bill = new XElement(bill);
            decimal total = items.Sum(i => decimal.Parse((string)i.Element("money_de"), NumberStyles.Number, CultureInfo.InvariantCulture));
            return Reply(billType, id, held.Pk, "单据" + id + "导入成功，" + items.Count + "行，金额" + total);
        }

        /// <summary>The exchange's answer to one document: taken (key in content) when pk is given, else refused with the description.</summary>
        internal static string Reply(string billType, string id, string pk, string description)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ufinterface billtype=\"" + SecurityElement.Escape(billType)
                + "\" filename=\"\" isexchange=\"Y\" roottag=\"sendresult\" successful=\"" + (pk != null ? "Y" : "N") + "\">"
                + "<sendresult><bdocid>" + SecurityElement.Escape(id) + "</bdocid><filename></filename><resultcode>" + (pk != null ? "1" : "-1") + "</resultcode>"
                + "<resultdescription>" + SecurityElement.Escape(description) + "</resultdescription>"
                + "<content>" + SecurityElement.Escape(pk ?? "") + "</content></sendresult></ufinterface>";
        }
    }
}
