using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.RecPayBill.HQPayBill
{
    /// <summary>A payment as the finance platform's payment interface (PayUrl) takes it, in JSON: the message head and the bill's head and lines.</summary>
    public class HQPayBill
    {
        public HEAD HEAD { get; set; }
        public ERP_JS_TYFKD_HEAD ERP_JS_TYFKD_HEAD { get; set; }
        public List<ERP_JS_TYFKD_ITEM> ERP_JS_TYFKD_ITEM { get; set; }
    }

    /// <summary>The message head: sender, receiver, interface, message ID (time and bill number), send date and time, route and service content.</summary>
    public class HEAD
    {
        public string SYS_SENDER { get; set; }
        public string SYS_RECIEVER { get; set; }
        public string INTERFACELD { get; set; }
        public string MESSAGELD { get; set; }
        public string SENDDATE { get; set; }
        public string SENDTIME { get; set; }
        public string SYS_ROUTER { get; set; }
        public string SERVICETONTENT { get; set; }
    }

    /// <summary>The payment's head (统一付款单): bill type and state, unit, department, counterparty and its bank account, payable, paid and requested amounts, purpose and the five spare fields.</summary>
    public class ERP_JS_TYFKD_HEAD
    {
        public string F_ID { get; set; }
        public string F_DJZT { get; set; }
        public string F_DJLXBH { get; set; }
        public string F_DJLXMC { get; set; }
        public string F_DWBH { get; set; }
        public string F_BMBH { get; set; }
        public string F_BMMC { get; set; }
        public string F_ZDSJ { get; set; }
        public string F_ZDR { get; set; }
        public string F_SQSM { get; set; }
        public string F_WLDW { get; set; }
        public string F_WLMC { get; set; }
        public string F_SKZH { get; set; }
        public string F_SKHM { get; set; }
        public string F_KHYH { get; set; }
        public string F_LHH { get; set; }
        public string F_YWSX { get; set; }
        public string F_ZFFS { get; set; }
        public string F_ZFSJ { get; set; }
        public string F_CURR { get; set; }
        public decimal F_YF { get; set; }
        public decimal F_ZF { get; set; }
        public decimal F_SXF { get; set; }
        public string F_ZJYT { get; set; }
        public decimal F_SQJE { get; set; }
        public string F_FJZS { get; set; }
        public string F_EXC01 { get; set; }
        public string F_EXC02 { get; set; }
        public string F_EXC03 { get; set; }
        public string F_EXC04 { get; set; }
        public string F_EXC05 { get; set; }
    }

    /// <summary>One payment line: its number, business item, counterparty and the amount paid.</summary>
    public class ERP_JS_TYFKD_ITEM
    {
        public string F_POSNR { get; set; }
        public string F_ID { get; set; }
        public string F_YWSX { get; set; }
        public string F_KSBH { get; set; }
        public string F_KSMC { get; set; }
        public decimal F_BCZF { get; set; }
        public string F_MEMO { get; set; }
        public string F_EXC01 { get; set; }
        public string F_EXC02 { get; set; }
        public string F_EXC03 { get; set; }
        public string F_EXC04 { get; set; }
        public string F_EXC05 { get; set; }
    }
}
