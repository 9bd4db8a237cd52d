/*
 * Models a pay bill as a tree of plain string properties: a root holding one header object, whose
 * items list holds the detail lines. The XmlElement attribute places the list entries straight
 * under the header as repeated items elements, so the classes are shaped for XmlSerializer.
 * Amounts, rates and dates travel as text, so any parsing or formatting is left to the code that
 * fills or reads these objects.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace Jallevex.ExtendPort.Data.RecPayBill
{
    public  class DRAVARELPayBill
    {
        /// <summary>
        /// Stays null until assigned, and XmlSerializer then writes no data element at all.
        /// </summary>
        public PayDATA data { get; set; }
    }
    public class PayDATA
    {
        public string pk_org { get; set; }
        public string pk_group { get; set; }
        public string trade_type { get; set; }
        public string bill_date { get; set; }
        public string bill_status { get; set; }
        public string source_flag { get; set; }
        public string billmaker { get; set; }
        public string billmaker_date { get; set; }
        /// <summary>
        /// Kept as a string, so a value such as "100.50" is written exactly as assigned, with no
        /// rounding or culture formatting applied here.
        /// </summary>
        public string primal_money { get; set; }
        public string local_money { get; set; }
        public string memo { get; set; }
        public string bill_type { get; set; }
        public string billclass { get; set; }
        public string creator { get; set; }
        public string creationtime { get; set; }

        /// <summary>
        /// Without this attribute the list would be wrapped in one container element; with it, two
        /// detail lines become two sibling items elements.
        /// </summary>
        [XmlElement("items")]
        public List<PayItems> items { get; set; }
    }

    public class PayItems
    {
        public string pk_org { get; set; }
        public string pk_group { get; set; }
        public string billdetail_no { get; set; }
        public string direction { get; set; }
        public string memo { get; set; }
        public string pk_subjct { get; set; }
        public string pk_recproject { get; set; }
        public string pk_jobid { get; set; }
        public string objecttype { get; set; }
        public string pk_supplier { get; set; }
        public string suppliername { get; set; }
        public string pk_currtype { get; set; }
        public string pk_account { get; set; }
        public string accountopenbank { get; set; }
        public string accountname { get; set; }
        public string accountcode { get; set; }
        public string mon_account { get; set; }
        public string pk_customer { get; set; }
        public string customername { get; set; }
        public string pk_dept { get; set; }
        public string pk_busiman { get; set; }
        /// <summary>
        /// local_rate, pay_primal and pay_local are independent strings; nothing here derives one
        /// from the others.
        /// </summary>
        public string local_rate { get; set; }
        public string pay_primal { get; set; }
        public string pay_local { get; set; }
        public string pk_oppaccount { get; set; }
        public string pk_balatype { get; set; }
        public string bill_date { get; set; }
        public string bill_type { get; set; }
        public string trade_type { get; set; }
        public string billclass { get; set; }
        public string creator { get; set; }
        public string creationtime { get; set; }
        public string def2 { get; set; }
        public string def5 { get; set; }
        public string def6 { get; set; }

    }



}
