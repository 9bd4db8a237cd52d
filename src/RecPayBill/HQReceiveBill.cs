using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.RecPayBill.HQReceiveBill
{
    /// <summary>A receipt as the finance platform's receipt interface (ReceiveUrl) takes it, in JSON: the message head and the bill's head and lines.</summary>
    public class HQReceiveBill
    {
        public HEAD HEAD { get; set; }
        public ERP_JS_TYSKD_HEAD ERP_JS_TYSKD_HEAD { get; set; }
        public List<ERP_JS_TYSKD_ITEM> ERP_JS_TYSKD_ITEM { get; set; }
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

    /// <summary>The receipt's head (统一收款单): bill type, unit, department, amount and charge, payer account and the five spare fields.</summary>
    public class ERP_JS_TYSKD_HEAD
    {
        public string F_ID { get; set; }
        public string F_DJLXBH { get; set; }
        public string F_DJLXMC { get; set; }
        public string F_DWBH { get; set; }
        public string F_BMBH { get; set; }
        public string F_ZDSJ { get; set; }
        public string F_ZDR { get; set; }
        public decimal F_SKJE { get; set; }
        public string F_CURR { get; set; }
        public decimal F_SXF { get; set; }
        public string F_SKRQ { get; set; }
        public string F_FJZS { get; set; }
        public string F_CX { get; set; }
        public string F_YDJBH { get; set; }
        public string F_YPZBH { get; set; }
        public string F_LSBH { get; set; }
        public string F_SKFS { get; set; }
        public string F_SKDW { get; set; }
        public string F_BFZH { get; set; }
        public string F_BFHM { get; set; }
        public string F_SKHM { get; set; }
        public string F_PJBH { get; set; }
        public string F_EXC01 { get; set; }
        public string F_EXC02 { get; set; }
        public string F_EXC03 { get; set; }
        public string F_EXC04 { get; set; }
        public string F_EXC05 { get; set; }
    }

    /// <summary>One receipt line: its number, fee subject, amount, charge and receipt item.</summary>
    public class ERP_JS_TYSKD_ITEM
    {
        public string F_POSNR { get; set; }
        public string F_ID { get; set; }
        public string F_KSBH { get; set; }
        public string F_KSMC { get; set; }
        public decimal F_SKJE { get; set; }
        public string F_MEMO { get; set; }
        public decimal F_SXF { get; set; }
        public string F_SKXM { get; set; }
        public decimal F_EXC01 { get; set; }
        public string F_EXC02 { get; set; }
        public string F_EXC03 { get; set; }
        public string F_EXC04 { get; set; }
        public string F_EXC05 { get; set; }
    }
}
