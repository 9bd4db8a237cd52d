/*
 * Builds the XML text for accounting vouchers and reads the XML replies to them. NCVoucherEntry
 * holds one debit or credit line and can write itself as a standalone item fragment with check
 * pairs and cash flow. NCVoucherItem holds one check pair. NCVoucher2 writes a complete
 * ufinterface document whose detail items have their own layout, which it builds inline without
 * calling NCVoucherEntry.ToString. NCVoucherResult turns a reply string into a success flag and
 * message, and FromXML2 also reads a document id and file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jallevex.ExtendPort.Data.NC
{
    /// <summary>
    /// One voucher line. Both debit and credit amounts are stored, but DC decides which set is
    /// written; the other set is ignored when serializing.
    /// </summary>
    public class NCVoucherEntry
    {
        /// <summary>
        /// Written verbatim into detailindex by both serializers. Nothing here assigns or renumbers
        /// it, so callers must set distinct values themselves.
        /// </summary>
        private int _detailindex;

        public int Detailindex
        {
            get { return _detailindex; }
            set { _detailindex = value; }
        }

        private string _explanation = "";

        public string Explanation
        {
            get { return _explanation; }
            set { _explanation = value; }
        }

        /// <summary>
        /// Kept as text and written without parsing or escaping, so it must already be in the form
        /// the receiver expects.
        /// </summary>
        private string _verifydate = "";

        public string Verifydate
        {
            get { return _verifydate; }
            set { _verifydate = value; }
        }

        /// <summary>
        /// Every decimal is placed through string.Format with the current culture, and a decimal
        /// keeps its scale. For example, 100.5M prints as 100.5, 100.50M prints as 100.50, and the
        /// default 0.00M prints as 0.00.
        /// </summary>
        private decimal _price = 0.00M;

        public decimal Price
        {
            get { return _price; }
            set { _price = value; }
        }

        private decimal _excrate2 = 0.00M;

        public decimal Excrate2
        {
            get { return _excrate2; }
            set { _excrate2 = value; }
        }

        /// <summary>
        /// Read only by the DC == 0 (debit) branches.
        /// </summary>
        private decimal _debitquantity = 0.00M;

        public decimal Debitquantity
        {
            get { return _debitquantity; }
            set { _debitquantity = value; }
        }

        private decimal _debitamount = 0.00M;

        public decimal Debitamount
        {
            get { return _debitamount; }
            set { _debitamount = value; }
        }

        private decimal _localdebitamount = 0.00M;

        public decimal Localdebitamount
        {
            get { return _localdebitamount; }
            set { _localdebitamount = value; }
        }

        private decimal _groupdebitamount = 0.00M;

        public decimal Groupdebitamount
        {
            get { return _groupdebitamount; }
            set { _groupdebitamount = value; }
        }

        private decimal _globaldebitamount = 0.00M;

        public decimal Globaldebitamount
        {
            get { return _globaldebitamount; }
            set { _globaldebitamount = value; }
        }

        private string _billtype = "";

        public string Billtype
        {
            get { return _billtype; }
            set { _billtype = value; }
        }

        private string _checkstyle = "";

        public string Checkstyle
        {
            get { return _checkstyle; }
            set { _checkstyle = value; }
        }

        private string _checkno = "";

        public string Checkno
        {
            get { return _checkno; }
            set { _checkno = value; }
        }

        private string _checkdate = "";

        public string Checkdate
        {
            get { return _checkdate; }
            set { _checkdate = value; }
        }

        private string _pk_currtype = "";

        public string Pk_currtype
        {
            get { return _pk_currtype; }
            set { _pk_currtype = value; }
        }

        private string _pk_accasoa = "";

        public string Pk_accasoa
        {
            get { return _pk_accasoa; }
            set { _pk_accasoa = value; }
        }

        private string _pk_unit = "";

        public string Pk_unit
        {
            get { return _pk_unit; }
            set { _pk_unit = value; }
        }

        private string _pk_unit_v = "";

        public string Pk_unit_v
        {
            get { return _pk_unit_v; }
            set { _pk_unit_v = value; }
        }

        private string _pk_innercorp = "";

        public string Pk_innercorp
        {
            get { return _pk_innercorp; }
            set { _pk_innercorp = value; }
        }

        /// <summary>
        /// Zero selects the debit layout; any other value selects the credit layout. For example,
        /// DC = 1 and DC = -1 both produce credit tags.
        /// </summary>
        private int _DC;

        public int DC
        {
            get { return _DC; }
            set { _DC = value; }
        }

        /// <summary>
        /// Read only by the DC != 0 (credit) branches.
        /// </summary>
        private decimal _creditquantity = 0.00M;

        public decimal Creditquantity
        {
            get { return _creditquantity; }
            set { _creditquantity = value; }
        }

        private decimal _creditamount = 0.00M;

        public decimal Creditamount
        {
            get { return _creditamount; }
            set { _creditamount = value; }
        }

        private decimal _localcreditamount = 0.00M;

        public decimal Localcreditamount
        {
            get { return _localcreditamount; }
            set { _localcreditamount = value; }
        }

        private decimal _groupcreditamount = 0.00M;

        public decimal Groupcreditamount
        {
            get { return _groupcreditamount; }
            set { _groupcreditamount = value; }
        }

        private decimal _globalcreditamount = 0.00M;

        public decimal Globalcreditamount
        {
            get { return _globalcreditamount; }
            set { _globalcreditamount = value; }
        }

        private string _bankaccount = "";

        public string Bankaccount
        {
            get { return _bankaccount; }
            set { _bankaccount = value; }
        }

        /// <summary>
        /// Written inside the ass element in list order. ToString enumerates it directly, so it
        /// must not be set to null; an empty list yields an empty ass element.
        /// </summary>
        private List<NCVoucherItem> _items = new List<NCVoucherItem>();

        public List<NCVoucherItem> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        /// <summary>
        /// ToString calls Trim on this value, so it must be non-null. A blank or whitespace-only
        /// value counts as no cash flow.
        /// </summary>
        private string _pk_cashflow = "";

        public string Pk_cashflow
        {
            get { return _pk_cashflow; }
            set { _pk_cashflow = value; }
        }

        /// <summary>
        /// Returns a single item fragment, not a whole document. The layout is chosen by DC: the
        /// detail tags come first, then the ass element holding one child item per check pair, then
        /// a cashFlow element, then the closing tag. Only Explanation and each Pk_Checkvalue are
        /// XML-escaped; all other strings go in as they are.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Debit layout: only the debit quantity and amount tags are written, and the credit
            // fields are left out entirely.
            if (DC == 0)
            {
                // 借方
                sb.Append(string.Format(@"<item>				 
					<detailindex>{0}</detailindex>				 			
					<explanation>{1}</explanation>				 
					<verifydate>{2}</verifydate>			 
					<price>{3}</price>					 
					<excrate2>{4}</excrate2>					 
					<debitquantity>{5}</debitquantity>					 
					<debitamount>{6}</debitamount>					 
					<localdebitamount>{7}</localdebitamount>					 
					<groupdebitamount>{8}</groupdebitamount>					 
					<globaldebitamount>{9}</globaldebitamount>				 
					<pk_currtype>{10}</pk_currtype>					 
					<pk_accasoa>{11}</pk_accasoa>					 
					<pk_unit>{12}</pk_unit>					 
					<pk_unit_v>{13}</pk_unit_v>					 
					<ass>", this.Detailindex,
                System.Security.SecurityElement.Escape(this.Explanation),
                this.Verifydate,
                this.Price,
                this.Excrate2,
                this.Debitquantity,
                this.Debitamount,
                this.Localdebitamount,
                this.Groupdebitamount,
                this.Globaldebitamount,
                this.Pk_currtype,
                this.Pk_accasoa,
                this.Pk_unit,
                this.Pk_unit_v));

                // Each check pair becomes a child item. Its value is escaped, but the check type
                // is written raw.
                foreach (var item in Items)
                {
                    sb.AppendLine(string.Format(@"<item>
						 
							<pk_Checktype>{0}</pk_Checktype>
						 
							<pk_Checkvalue>{1}</pk_Checkvalue>
						</item>", item.Pk_Checktype, System.Security.SecurityElement.Escape(item.Pk_Checkvalue)));
                }

                // The ass element is closed even when Items is empty, so the fragment stays well
                // formed.
                sb.AppendLine(string.Format(@"</ass>"));

                // 现金流量
                if (this.Pk_cashflow.Trim() != "")
                {
                    // One amount fills all four money tags. For example, Debitamount 250.00 gives
                    // money, moneyglobal, moneygroup and moneymain all equal to 250.00. The
                    // currency is fixed to CNY whatever Pk_currtype holds, and pk_innercorp is
                    // written empty.
                    sb.AppendLine(string.Format(@" 
                      <cashFlow>
                        <item>
                            <!--币种,最大长度为64,类型为:String-->
                            <m_pk_currtype>CNY</m_pk_currtype>
                            <!--原币,最大长度为64,类型为:Double-->
                            <money>{0}</money>
                            <!--全局本币,最大长度为64,类型为:Double-->
                            <moneyglobal>{0}</moneyglobal>
                            <!--集团本币,最大长度为64,类型为:Double-->
                            <moneygroup>{0}</moneygroup>
                            <!--本币,最大长度为64,类型为:Double-->
                            <moneymain>{0}</moneymain>
                            <!--现金主键,最大长度为64,现金流编码,类型为:String-->
                            <pk_cashflow>{1}</pk_cashflow>
                            <!--内部单位主键,最大长度为64,类型为:String-->
			    			<pk_innercorp></pk_innercorp>
                        </item>
                 </cashFlow>", this.Debitamount, this.Pk_cashflow));
                }
                else
                {
                    // An empty cashFlow element is still written, so every fragment carries the
                    // element whether or not a cash flow code is set.
                    sb.AppendLine("<cashFlow></cashFlow>");
                }

                sb.Append("</item>");
            }
            else
            {
                // 贷方
                sb.AppendLine(string.Format(@"
                <item>				   
					<detailindex>{0}</detailindex>
					<explanation>{1}</explanation>
					<verifydate>{2}</verifydate>				
					<price>{3}</price>
				
					<excrate2>{4}</excrate2>
				
					<creditquantity>{5}</creditquantity>
				
					<creditamount>{6}</creditamount>
			
					<localcreditamount>{7}</localcreditamount>
				
					<groupcreditamount>{8}</groupcreditamount>
					
					<globalcreditamount>{9}</globalcreditamount>
				
					<pk_currtype>{10}</pk_currtype>
				
					<pk_accasoa>{11}</pk_accasoa>
				
					<pk_unit>{12}</pk_unit>
			
					<pk_unit_v>{13}</pk_unit_v>
					<ass>", this.Detailindex,
                System.Security.SecurityElement.Escape(this.Explanation),
                this.Verifydate,
                this.Price,
                this.Excrate2,
                this.Creditquantity,
                this.Creditamount,
                this.Localcreditamount,
                this.Groupcreditamount,
                this.Globalcreditamount,
                this.Pk_currtype,
                this.Pk_accasoa,
                this.Pk_unit,
                this.Pk_unit_v));

                // The credit opening just built mirrors the debit one, with the credit quantity
                // and the three credit amount tags in place of the debit ones. The check pairs are
                // written the same way.
                foreach (var item in Items)
                {
                    sb.AppendLine(string.Format(@"<item>
							 
							<pk_Checktype>{0}</pk_Checktype>
							 
							<pk_Checkvalue>{1}</pk_Checkvalue>
						</item>", item.Pk_Checktype, System.Security.SecurityElement.Escape(item.Pk_Checkvalue)));
                }

                sb.AppendLine(string.Format(@"</ass>"));

                // 现金流量
                if (this.Pk_cashflow.Trim() != "")
                {
                    // Same cash flow block as the debit branch, but Creditamount fills the four
                    // money tags.
                    sb.AppendLine(string.Format(@" 
                      <cashFlow>
                        <item>
                            <!--币种,最大长度为64,类型为:String-->
                            <m_pk_currtype>CNY</m_pk_currtype>
                            <!--原币,最大长度为64,类型为:Double-->
                            <money>{0}</money>
                            <!--全局本币,最大长度为64,类型为:Double-->
                            <moneyglobal>{0}</moneyglobal>
                            <!--集团本币,最大长度为64,类型为:Double-->
                            <moneygroup>{0}</moneygroup>
                            <!--本币,最大长度为64,类型为:Double-->
                            <moneymain>{0}</moneymain>
                            <!--现金主键,最大长度为64,现金流编码,类型为:String-->
                            <pk_cashflow>{1}</pk_cashflow>
                            <!--内部单位主键,最大长度为64,类型为:String-->
			    			<pk_innercorp></pk_innercorp>
                        </item>
                 </cashFlow>", this.Creditamount, this.Pk_cashflow));
                }
                else
                {
                    sb.AppendLine("<cashFlow></cashFlow>");
                }

                sb.Append("</item>");
            }

            // No line break is added after the final closing tag, so a caller joining fragments
            // controls the separators.
            return sb.ToString();
        }
    }

    /// <summary>
    /// One check pair placed inside an ass element. The value may contain markup characters,
    /// because the serializers escape it; the type is inserted as is.
    /// </summary>
    public class NCVoucherItem
    {
        private string _pk_Checktype = "";
        public string Pk_Checktype
        {
            get { return _pk_Checktype; }
            set { _pk_Checktype = value; }
        }
        private string _pk_Checkvalue = "";
        public string Pk_Checkvalue
        {
            get { return _pk_Checkvalue; }
            set { _pk_Checkvalue = value; }
        }
    }

    /// <summary>
    /// Outcome of parsing a reply. IsSuccess defaults to false and Message to empty, so any path
    /// that sets neither leaves a failed result with no text.
    /// </summary>
    public class NCVoucherResult
    {
        private bool _isSuccess;
        public bool IsSuccess
        {
            get { return _isSuccess; }
            set { _isSuccess = value; }
        }
        private string _Message = "";
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        /// <summary>
        /// Handles the reply shape rooted at data. It never throws: unparsable input, a missing
        /// result code, and non-success codes all come back as IsSuccess false.
        /// </summary>
        public static NCVoucherResult FromXML(string Xml)
        {
            NCVoucherResult res = new NCVoucherResult();

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(Xml);
                // The path is resolved from the document node, so the root element must be named
                // data exactly, or node is null.
                System.Xml.XmlNode node = doc.SelectSingleNode("data/resultcode");
                if (node != null)
                {
                    // Exact string comparison, so a code with surrounding whitespace, such as "
                    // 1", counts as failure.
                    if (node.InnerText == "1")
                    {
                        res.IsSuccess = true;
                        // 不需要进一步处理返回的 XML
                    }
                    else
                    {
                        res.IsSuccess = false;

                        // 表示失败, 需要取出具体的错误信息
                        node = doc.SelectSingleNode("data/resultexcption/ufinterface/sendresult/resultdescription");
                        // If the failure description is absent, IsSuccess is false and Message
                        // stays empty.
                        if (node != null)
                        {
                            res.Message = node.InnerText;
                        }
                    }
                }
                else
                {
                    // A well-formed reply without a result code is treated as a failure, and the
                    // raw reply is appended to the message for diagnosis.
                    res.IsSuccess = false;
                    res.Message = "返回报文解析错误:" + Xml;
                }
            }
            catch (Exception ex)
            {
                // The exception text and the raw reply are joined with no separator between them.
                res.IsSuccess = false;
                res.Message = ex.Message + Xml;
            }

            return res;
        }

        /// <summary>
        /// Filled only by FromXML2. Results from FromXML always keep the empty string here and in
        /// the file name.
        /// </summary>
        private string _bdocid = "";

        public string BDocid
        {
            get { return _bdocid; }
        }

        private string _filename = "";

        public string FileName
        {
            get { return _filename; }
        }

        /// <summary>
        /// Handles the reply shape rooted at ufinterface, with the result code, description,
        /// document id and file name all under sendresult. The failure handling matches FromXML.
        /// </summary>
        public static NCVoucherResult FromXML2(string Xml)
        {
            NCVoucherResult res = new NCVoucherResult();

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(Xml);
                System.Xml.XmlNode node = doc.SelectSingleNode("ufinterface/sendresult/resultcode");
                if (node != null)
                {
                    if (node.InnerText == "1")
                    {
                        res.IsSuccess = true;
                        // 不需要进一步处理返回的 XML
                    }
                    else
                    {
                        res.IsSuccess = false;

                        // 表示失败, 需要取出具体的错误信息
                        node = doc.SelectSingleNode("ufinterface/sendresult/resultdescription");
                        if (node != null)
                        {
                            res.Message = node.InnerText;
                        }
                    }

                    // The document id and file name are read whatever the result code says. A
                    // failed reply can therefore still carry them, and each stays empty when its
                    // node is missing.
                    node = doc.SelectSingleNode("ufinterface/sendresult/bdocid");
                    if (node != null)
                    {
                        res._bdocid = node.InnerText;
                    }
                    node = doc.SelectSingleNode("ufinterface/sendresult/filename");
                    if (node != null)
                    {
                        res._filename = node.InnerText;
                    }
                }
                else
                {
                    // Reached when the root element or sendresult/resultcode is missing. The raw
                    // reply is appended just as in FromXML.
                    res.IsSuccess = false;
                    res.Message = "返回报文解析错误:" + Xml;
                }
            }
            catch (Exception ex)
            {
                res.IsSuccess = false;
                res.Message = ex.Message + Xml;
            }

            return res;
        }
    }

    /// <summary>
    /// Adds processing state and a system type to the base voucher. Its ToString writes the whole
    /// exchange document from the base voucher's Title, header values and Entrys.
    /// </summary>
    public class NCVoucher2 : NCVoucher
    {
        /// <summary>
        /// 是否已经处理，如果为 true，表示已经处理过
        /// </summary>
        private bool _isOK;
        /// <summary>
        /// 是否已经处理，如果为 true，表示已经处理过
        /// </summary>
        public bool IsOK
        {
            get { return _isOK; }
            set { _isOK = value; }
        }

        private string _Date = "";
        public string Date
        {
            get { return _Date; }
            set { _Date = value; }
        }
        private string _OrgID = "";
        public string OrgID
        {
            get { return _OrgID; }
            set { _OrgID = value; }
        }
        private string _SysTypeID = "";
        public string SysTypeID
        {
            get { return _SysTypeID; }
            set { _SysTypeID = value; }
        }

        private Dictionary<int, List<int>> _lsBills = new Dictionary<int, List<int>>();
        public Dictionary<int, List<int>> lsBills
        {
            get { return _lsBills; }
            set { _lsBills = value; }
        }

        /// <summary>
        /// Output order is: the XML declaration, the ufinterface element, the voucher element, the
        /// voucher_head fields, then details with one item per entry in Entrys order. The closing
        /// tags come last.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version='1.0' encoding='UTF-8'?>");
            // The attributes are filled from Title in single quotes, and isexchange is fixed to Y.
            // Title values are not escaped, so an apostrophe in one would end its attribute early.
            sb.AppendLine(string.Format(@"<ufinterface account='{0}' billtype='{1}' filename='{3}' groupcode='{4}' isexchange='Y' orgcode='{5}' receiver='{6}' replace='{7}' roottag='{8}' sender='{9}'>", Title.Account, Title.Billtype, Title.Businessunitcode, Title.Filename, Title.Groupcode, Title.Orgcode, Title.Receiver, Title.Replace, Title.Roottag, Title.Sender));

            sb.AppendLine(string.Format(@"<voucher id='{0}'>", Pk_voucher));

            sb.AppendLine(string.Format(@"<voucher_head>"));
            // Header values are inserted raw, with no escaping or formatting beyond ToString.
            sb.AppendLine(string.Format(@"	 
			<pk_vouchertype>{0}</pk_vouchertype>		 
			<pk_system>{1}</pk_system>		
			<voucherkind>{2}</voucherkind>		
			<pk_accountingbook>{3}</pk_accountingbook>		
			<discardflag>{4}</discardflag>		
			<attachment>{5}</attachment>	
			<prepareddate>{6}</prepareddate>		
			<pk_prepared>{7}</pk_prepared>		
			<signflag>{8}</signflag>		
			<pk_org>{9}</pk_org>		
			<pk_group>{10}</pk_group>", Pk_vouchertype, Pk_system, Voucherkind, Pk_accountingbook, Discardflag, Attachment, Prepareddate, Pk_prepared, Signflag, Pk_org, Pk_group));
            sb.AppendLine("<details>");
            // entry
            foreach (var item in this.Entrys)
            {
                // Each entry is built in its own buffer and then appended as a whole.
                var sbItem = new StringBuilder();
                if (item.DC == 0)
                {
                    // Debit layout for this document. The index 9 (Pk_accasoa) fills both
                    // accsubjcode and pk_accasoa. The three credit tags are fixed at 0.00000000,
                    // and bill_id and bill_date are written empty. Unlike NCVoucherEntry.ToString,
                    // there are no group or global amounts, no unit tags and no cashFlow element.
                    sbItem.Append(string.Format(@"<item>				 
					<detailindex>{0}</detailindex>
                    <accsubjcode>{9}</accsubjcode>
					<explanation>{1}</explanation>				 
					<verifydate>{2}</verifydate>			 
					<price>{3}</price>					 
					<excrate2>{4}</excrate2>					 
					<debitquantity>{5}</debitquantity>					 
					<debitamount>{6}</debitamount>					 
					<localdebitamount>{7}</localdebitamount>					 
					<creditquantity>0.00000000</creditquantity>					 
					<creditamount>0.00000000</creditamount>			 
					<localcreditamount>0.00000000</localcreditamount>				 
					<bill_id></bill_id>
                    <bill_date></bill_date>
					<pk_currtype>{8}</pk_currtype>					 
					<pk_accasoa>{9}</pk_accasoa>					 
					<ass>", item.Detailindex,
                    System.Security.SecurityElement.Escape(item.Explanation),
                    item.Verifydate,
                    item.Price,
                    item.Excrate2,
                    item.Debitquantity,
                    item.Debitamount,
                    item.Localdebitamount,
                    item.Pk_currtype,
                    item.Pk_accasoa));

                    // Escaped copies of the check pairs are built, so the entry's own Items keep
                    // their unescaped values.
                    foreach (var item2 in item.Items.Select(c => new NCVoucherItem { Pk_Checktype = c.Pk_Checktype, Pk_Checkvalue = System.Security.SecurityElement.Escape(c.Pk_Checkvalue) }))
                    {
                        // When SysTypeID is "3" and the check type is "0004", the value goes into
                        // def1 and pk_Checkvalue is written empty. For example, type 0004 with
                        // value AB gives def1 AB. Every other combination writes the value into
                        // pk_Checkvalue.
                        if (SysTypeID == "3")
                        {
                            if (item2.Pk_Checktype == "0004")
                            {
                                sbItem.AppendLine(string.Format(@"<item>						 
							<pk_Checktype>{0}</pk_Checktype>
						    <def1>{1}</def1>
							<pk_Checkvalue></pk_Checkvalue>
						</item>", item2.Pk_Checktype, item2.Pk_Checkvalue));
                            }
                            else
                            {
                                sbItem.AppendLine(string.Format(@"<item>						 
							<pk_Checktype>{0}</pk_Checktype>						 
							<pk_Checkvalue>{1}</pk_Checkvalue>
						</item>", item2.Pk_Checktype, item2.Pk_Checkvalue));
                            }
                        }
                        else
                        {
                            sbItem.AppendLine(string.Format(@"<item>						 
							<pk_Checktype>{0}</pk_Checktype>						 
							<pk_Checkvalue>{1}</pk_Checkvalue>
						</item>", item2.Pk_Checktype, item2.Pk_Checkvalue));
                        }
                    }

                    // Closes ass and this entry's item. The credit branch below closes with the
                    // same pair.
                    sbItem.AppendLine("</ass>");
                    sbItem.AppendLine("</item>");
                }
                else
                {
                    // Credit layout, mirroring the debit one. Here the three debit tags are fixed
                    // at 0.00000000 and the credit fields carry the entry's values.
                    sbItem.AppendLine(string.Format(@"
                <item>				   
					<detailindex>{0}</detailindex>
                    <accsubjcode>{9}</accsubjcode>
					<explanation>{1}</explanation>
					<verifydate>{2}</verifydate>				
					<price>{3}</price>
					<excrate2>{4}</excrate2>
				    <debitquantity>0.00000000</debitquantity>
					<debitamount>0.00000000</debitamount>
					<localdebitamount>0.00000000</localdebitamount>
					<creditquantity>{5}</creditquantity>
					<creditamount>{6}</creditamount>
					<localcreditamount>{7}</localcreditamount>
					<bill_id></bill_id>
					<bill_date></bill_date>
					<pk_currtype>{8}</pk_currtype>
					<pk_accasoa>{9}</pk_accasoa>
					<ass>", item.Detailindex,
                    System.Security.SecurityElement.Escape(item.Explanation),
                    item.Verifydate,
                    item.Price,
                    item.Excrate2,
                    item.Creditquantity,
                    item.Creditamount,
                    item.Localcreditamount,
                    item.Pk_currtype,
                    item.Pk_accasoa));

                    // Same escaped projection and SysTypeID "3" / "0004" rule as the debit branch.
                    foreach (var item2 in item.Items.Select(c => new NCVoucherItem { Pk_Checktype = c.Pk_Checktype, Pk_Checkvalue = System.Security.SecurityElement.Escape(c.Pk_Checkvalue) }))
                    {
                        if (SysTypeID == "3")
                        {
                            if (item2.Pk_Checktype == "0004")
                            {
                                sbItem.AppendLine(string.Format(@"<item>						 
							<pk_Checktype>{0}</pk_Checktype>
						    <def1>{1}</def1>
							<pk_Checkvalue></pk_Checkvalue>
						</item>", item2.Pk_Checktype, item2.Pk_Checkvalue));
                            }
                            else
                            {
                                sbItem.AppendLine(string.Format(@"<item>						 
							<pk_Checktype>{0}</pk_Checktype>						 
							<pk_Checkvalue>{1}</pk_Checkvalue>
						</item>", item2.Pk_Checktype, item2.Pk_Checkvalue));
                            }
                        }
                        else
                        {
                            sbItem.AppendLine(string.Format(@"<item>						 
							<pk_Checktype>{0}</pk_Checktype>						 
							<pk_Checkvalue>{1}</pk_Checkvalue>
						</item>", item2.Pk_Checktype, item2.Pk_Checkvalue));
                        }
                    }

                    sbItem.AppendLine(@"
					</ass>
                      </item>  ");
                }

                // AppendLine adds a line break after each entry's block.
                sb.AppendLine(sbItem.ToString());
            }

            // details is closed inside voucher_head, so the entry items are nested within the head
            // element rather than placed beside it.
            sb.AppendLine(@"</details>
		</voucher_head>
	</voucher>
</ufinterface>");
            return sb.ToString();
        }
    }
}
