using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// A work order as NC's runAction service takes it (the JSON in &lt;jsondata&gt;, the
    /// transaction code also in &lt;billtype&gt;): its head and its lines.
    /// </summary>
    public class RENLELIOBill
    {
        public HeadVo headvo { get; set; }
        public List<BodyVo> bodyvos { get; set; }
    }

    /// <summary>The head: the source bill's ID, the NC user and system codes, the NC organisation, the transaction code and the business date (yyyy-MM-dd).</summary>
    public class HeadVo
    {
        public string id { get; set; }
        public string usercode { get; set; }
        public string syscode { get; set; }
        public string pk_org { get; set; }
        public string jylxcode { get; set; }
        public string biz_date { get; set; }
    }

    /// <summary>One line: amounts with and without tax, the tax and its rate, and the NC keys of its subject, customer, supplier, project, bank account and cash-flow items.</summary>
    public class BodyVo
    {
        public string cash_item { get; set; }
        public string cost { get; set; }
        public decimal credit_tax_amt { get; set; }
        public string customer { get; set; }
        public string equipment { get; set; }
        public decimal je { get; set; }
        public decimal je_tax { get; set; }
        public string lx { get; set; }
        public string pk_bankaccsub { get; set; }
        public string pk_customer { get; set; }
        public string pk_eco { get; set; }
        public string pk_project { get; set; }
        public string pk_supplier { get; set; }
        public string subject_comment { get; set; }
        public string suppliername { get; set; }
        public string szxm { get; set; }
        public decimal taxrate { get; set; }
        public string vdef11 { get; set; }
        public string vdef12 { get; set; }
        public string yt { get; set; }
    }
}
