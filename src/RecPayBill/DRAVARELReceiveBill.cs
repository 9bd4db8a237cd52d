/*
 * Models a receive bill with the same layout as the pay bill model: a root wrapping one header,
 * whose items list carries the detail lines, all as string properties shaped for XmlSerializer.
 * The detail class here holds its amounts in rec_primal and rec_local and has def7 and def8 among
 * its extra fields.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace Jallevex.ExtendPort.Data.RecPayBill
{
    public  class DRAVARELReceiveBill
    {
        public DATA data { get; set; }
    }
    public class DATA
    {
        public string pk_org { get; set; }
        public string pk_group { get; set; }
        public string trade_type { get; set; }
        public string bill_date { get; set; }
        public string bill_status { get; set; }
        public string source_flag { get; set; }
        public string billmaker { get; set; }
        public string billmaker_date { get; set; }
        public string primal_money { get; set; }
        public string local_money { get; set; }
        public string memo { get; set; }
        public string bill_type { get; set; }
        public string billclass { get; set; }
        public string creator { get; set; }
        public string creationtime { get; set; }

        /// <summary>
        /// Each entry is written as its own items element directly under the header, and an empty
        /// list writes none.
        /// </summary>
        [XmlElement("items")]
        public List<items> items { get; set; }
    }

    /// <summary>
    /// The element name comes from the XmlElement attribute on the list, not from this class name,
    /// so renaming the class would not change the XML.
    /// </summary>
    public class items
    {
        public string pk_org { get; set; }
        public string pk_group { get; set; }
        public string pk_account { get; set; }
        public string pk_oppaccount { get; set; }
        public string pk_balatype { get; set; }
        public string pk_recproject { get; set; }
        public string pk_busiman { get; set; }
        public string pk_dept { get; set; }
        public string pk_currtype { get; set; }
        public string pk_supplier { get; set; }
        public string pk_customer { get; set; }
        public string pk_subjct { get; set; }
        public string memo { get; set; }
        public string billdetail_no { get; set; }
        public string direction { get; set; }
        /// <summary>
        /// local_rate, rec_primal and rec_local are not tied together by any code here, so the
        /// caller must supply a rate and amounts that agree.
        /// </summary>
        public string local_rate { get; set; }
        public string pk_jobid { get; set; }
        public string rec_primal { get; set; }
        public string rec_local { get; set; }
        public string bill_date { get; set; }
        public string objecttype { get; set; }
        public string bill_type { get; set; }
        public string trade_type { get; set; }
        public string creator { get; set; }
        public string creationtime { get; set; }
        public string mon_account { get; set; }

  
        public string billclass { get; set; }
        public string def2 { get; set; }
        public string def7 { get; set; }
        public string def8 { get; set; }

    }



}
