/*
 * XML shapes for a trade-detail query: a trade root holding a head with request identifiers and a
 * send time, and a body with the account, the date range and nextFlag. All values are strings, and
 * the XmlElement attributes pin each element name to the property's lower-case name.
 */
namespace Jallevex.ExtendPort.Data.BankTransfer
{
    using System.Xml.Serialization;

    /// <summary>
    /// With XmlSerializer the root element name defaults to the class name, so it is written as
    /// trade.
    /// </summary>
    public class trade
    {
        [XmlElement("head")]
        public head head { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("body")]
        public body body { get; set; }
    }

    public class head
    {
        [System.Xml.Serialization.XmlElement("uuid")]
        public string uuid { get; set; }

        [System.Xml.Serialization.XmlElement("code")]
        public string code { get; set; }

        [System.Xml.Serialization.XmlElement("organCode")]
        public string organCode { get; set; }

        [System.Xml.Serialization.XmlElement("sysCode")]
        public string sysCode { get; set; }

        [System.Xml.Serialization.XmlElement("sendTime")]
        public string sendTime { get; set; }
    }

    public class body
    {
        [System.Xml.Serialization.XmlElement("accountCode")]
        public string accountCode { get; set; }

        [System.Xml.Serialization.XmlElement("beginDate")]
        public string beginDate { get; set; }

        [System.Xml.Serialization.XmlElement("endDate")]
        public string endDate { get; set; }

        [System.Xml.Serialization.XmlElement("nextFlag")]
        public string nextFlag { get; set; }
    }

}
