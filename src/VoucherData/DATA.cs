/*
 * Defines the object shape that XmlSerializer reads and writes for one voucher package: a DATA
 * root holding one HEADER of string fields and one BODY whose ITEM list carries the line entries.
 * Every property carries an XmlElement attribute that fixes its element name, so a C# member can
 * be renamed without changing the XML. Only the two amount fields on Item are typed as decimal;
 * every other value travels as text, with no format applied by the serializer.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// With no XmlRoot attribute the serializer names the root element after the class, DATA; a
    /// null HEADER or BODY is left out of the output when writing.
    /// </summary>
    public class DATA
    {
        [XmlElement("HEADER")]
        public cHEADER HEADER { get; set; }

        [XmlElement("BODY")]
        public cBODY BODY { get; set; }
    }
    /// <summary>
    /// Every header field is a string, so a null one is omitted from the output and a missing
    /// element reads back as null.
    /// </summary>
    public class cHEADER
    {
        [XmlElement("ZPACKAGENO")]
        public string ZPACKAGENO { get; set; }
        [XmlElement("ZBKTXT")]
        public string ZBKTXT { get; set; }
        [XmlElement("ZCREATEDATE")]
        public string ZCREATEDATE { get; set; }
        [XmlElement("ZCREATETIME")]
        public string ZCREATETIME { get; set; }
        [XmlElement("ZDOCTYPE")]
        public string ZDOCTYPE { get; set; }
        [XmlElement("ZBLDAT")]
        public string ZBLDAT { get; set; }
        [XmlElement("ZBUDAT")]
        public string ZBUDAT { get; set; }
        [XmlElement("ZGJAHR")]
        public string ZGJAHR { get; set; }
        [XmlElement("ZMONAT")]
        public string ZMONAT { get; set; }
        [XmlElement("ZWAERS")]
        public string ZWAERS { get; set; }

        [XmlElement("RECORDNUM")]
        public string RECORDNUM { get; set; }
        [XmlElement("USNAM")]
        public string USNAM { get; set; }
        [XmlElement("XBLNR")]
        public string XBLNR { get; set; }
        [XmlElement("XREF1_HD")]
        public string XREF1_HD { get; set; }
        [XmlElement("XREF2_HD")]
        public string XREF2_HD { get; set; }
    }
    public class cBODY
    {
        /// <summary>
        /// Because the list carries XmlElement rather than XmlArray, each entry is written as a
        /// sibling ITEM element directly under BODY with no wrapper element. The initializer lets
        /// callers Add at once, and when reading, the serializer appends items to this same list.
        /// An empty list writes an empty BODY.
        /// </summary>
        [XmlElement("ITEM")]
        public List<Item> ITEM { get; set;} = new List<Item>();
    }
    /// <summary>
    /// One line entry under BODY; apart from the two decimals every member is a string, so the
    /// serializer passes any text through unchecked.
    /// </summary>
    public class Item
    {
        [XmlElement("ZRECORDLNNO")]
        public string ZRECORDLNNO { get; set; }
        [XmlElement("ZNEWBS")]
        public string ZNEWBS { get; set; }
        [XmlElement("ZHKONT")]
        public string ZHKONT { get; set; }
        [XmlElement("ZBUSIAREA")]
        public string ZBUSIAREA { get; set; }
        [XmlElement("ZSHKZG")]
        public string ZSHKZG { get; set; }
        /// <summary>
        /// ZWRBTR and ZDMBTR are non-nullable decimals: an unset value is still written as 0. When
        /// reading, the element text must parse as an XML decimal, so an empty ZWRBTR element makes
        /// deserialization throw.
        /// </summary>
        [XmlElement("ZWRBTR")]
        public decimal ZWRBTR { get; set; }
        [XmlElement("ZDMBTR")]
        public decimal ZDMBTR { get; set; }
        [XmlElement("ZKOSTL")]
        public string ZKOSTL { get; set; }
        [XmlElement("ZZUONR")]
        public string ZZUONR { get; set; }
        [XmlElement("ZSGTXT")]
        public string ZSGTXT { get; set; }
        [XmlElement("ZAUFNR")]
        public string ZAUFNR { get; set; }
        [XmlElement("LIFNR")]
        public string LIFNR { get; set; }
        [XmlElement("KUNNR")]
        public string KUNNR { get; set; }
        [XmlElement("ZFBDT")]
        public string ZFBDT { get; set; }
        [XmlElement("INVOICENO")]
        public string INVOICENO { get; set; }
        [XmlElement("ZZZNONTAX")]
        public string ZZZNONTAX { get; set; }
        [XmlElement("MWSKZ")]
        public string MWSKZ { get; set; }
        [XmlElement("ZSP_GL_IND")]
        public string ZSP_GL_IND { get; set; }

        [XmlElement("XREF1")]
        public string XREF1 { get; set; }
        [XmlElement("XREF2")]
        public string XREF2 { get; set; }
        [XmlElement("XREF3")]
        public string XREF3 { get; set; }
        [XmlElement("ZZCUSTOMER")]
        public string ZZCUSTOMER { get; set; }
        [XmlElement("ZZVENDOR")]
        public string ZZVENDOR { get; set; }
        [XmlElement("ZVALUT")]
        public string ZVALUT { get; set; }
        [XmlElement("ZDOCNO")]
        public string ZDOCNO { get; set; }
        [XmlElement("ZMSG")]
        public string ZMSG { get; set; }

        [XmlElement("XNEGP")]
        public string XNEGP { get; set; }
        [XmlElement("HBKID")]
        public string HBKID { get; set; }
        [XmlElement("HKTID")]
        public string HKTID { get; set; }
        [XmlElement("ZHKONT1")]
        public string ZHKONT1 { get; set; }
        [XmlElement("HZUON")]
        public string HZUON { get; set; }
        [XmlElement("WDATE")]
        public string WDATE { get; set; }
        [XmlElement("WNAME")]
        public string WNAME { get; set; }
        [XmlElement("WSTAT")]
        public string WSTAT { get; set; }
        [XmlElement("WEVWV")]
        public string WEVWV { get; set; }
        [XmlElement("WGBKZ")]
        public string WGBKZ { get; set; }
        [XmlElement("WORT1")]
        public string WORT1 { get; set; }
        [XmlElement("REGIO")]
        public string REGIO { get; set; }
        [XmlElement("WBZOG")]
        public string WBZOG { get; set; }
        [XmlElement("WORT2")]
        public string WORT2 { get; set; }
        [XmlElement("WBANK")]
        public string WBANK { get; set; }
        [XmlElement("WLZBP")]
        public string WLZBP { get; set; }
        [XmlElement("BOENO")]
        public string BOENO { get; set; }
    }
}
