/*
 * Turns fee journal rows into accounting voucher entries, works out tax-exclusive and tax amounts,
 * and writes a whole voucher out as an XML interchange document. GetCancelEntry and GetJnlEntry
 * read their lookup rules from the settings Hashtable. They build a composite grouping key and
 * either reuse or create an NCVoucherEntry in the shared dictionary, then add one debit or credit
 * amount to it. Both return the same dictionary they were given, so a caller can feed many rows
 * and entry types into one set of entries. NCVoucher.ToString then prints its head fields with
 * every entry's own XML inside a details block.
 */
using Jallevex.BusinessObject;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml.Serialization;

namespace Jallevex.ExtendPort.Data.NC
{
    public static partial class NCFunc
    {
        /// <summary>
        /// Header data such as currency, settle type, settle account and exchange rate comes from
        /// eoJnl.ParentEntityObject, while amounts come from eoJnl itself. The customer rule is
        /// looked up under the fixed entity number shown instead of eoJnl's own entity ID.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetCancelEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, EntityObject eoToll, Hashtable htset, NCEntryType EntryType, string ActKey, int TollItemID, bool isLateFee, bool isTax, string ItemKey = "TollItemName")
        {

            string ExpJnlCust = "";
            string itemName = "";
            string busiObjCode = "";
            // Stays an empty list when neither item setting exists, so the new entry gets no item
            // rows.
            List<NCVoucherItem> lstVoucherItem = new List<NCVoucherItem>();

            // The settle-type-specific item rule is read first. The plain key at the next check
            // overwrites both results when it is also configured, so the generic rule wins.
            if (htset.ContainsKey(ItemKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")))
            {
                // GetJnlItems returns a key/value pair whose Key becomes the business object code.
                // The Value is cast with as, so anything other than a List<NCVoucherItem> leaves
                // lstVoucherItem null.
                var itemVoucherItem = GetJnlItems(htset, eoJnl, eoToll, Convert.ToInt32(htset[ItemKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")]), eoToll.GetRelatedObject("HouseID"), eoJnl.ParentEntityObject.GetRelatedObject("CustomerID"));
                busiObjCode = itemVoucherItem.Key.ToString();
                lstVoucherItem = itemVoucherItem.Value as List<NCVoucherItem>;
            }
            if (htset.ContainsKey(ItemKey + TollItemID))
            {
                var itemVoucherItem = GetJnlItems(htset, eoJnl, eoToll, Convert.ToInt32(htset[ItemKey + TollItemID]), eoToll.GetRelatedObject("HouseID"), eoJnl.ParentEntityObject.GetRelatedObject("CustomerID"));
                busiObjCode = itemVoucherItem.Key.ToString();
                lstVoucherItem = itemVoucherItem.Value as List<NCVoucherItem>;
            }

            //判断客商档案取数规则是否已"客商与收款对象相同"
            if (htset.ContainsKey("Exp" + (int)EntryType + "_" + 2271118))
            {
                // GetColValue resolves the customer column against the journal, the toll object
                // and the parent record; the result becomes part of the grouping key.
                ExpJnlCust = GetColValue(eoJnl, htset["Exp" + (int)EntryType + "_" + 2271118].ToString(), eoToll, eoJnl.EntityMap.EntityID, eoJnl.ParentEntityObject);
            }
            //判断科目取数规则是否已"依据缴费类型"
            if (htset.ContainsKey(ActKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")))
            {
                itemName = htset[ActKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")].ToString();
            } else if (htset.ContainsKey(ActKey + TollItemID + "_" + (int)0))
            {
                itemName = htset[ActKey + TollItemID + "_" + (int)0].ToString();
            }


            if (htset.ContainsKey(ActKey + TollItemID ))
            {
                itemName =htset[ActKey + TollItemID ].ToString();
            }


            NCVoucherEntry oEntry = null;
            // Rows with the same entry type, customer, subject, business code, currency number,
            // settle type and settle account all add into one entry. Because EntryType is part of
            // the key, debit, credit and tax amounts never share an entry. The settle account ID
            // is used here, although the new entry receives the account's BankAccount text.
            var key = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, ExpJnlCust, itemName, busiObjCode, eoJnl.ParentEntityObject.GetRelatedObject("CurrencyID").GetProperty("Number"), eoJnl.ParentEntityObject.GetProperty("SettleTypeID"), eoJnl.ParentEntityObject.GetProperty("SettleAccountID"));
            if (dvs.ContainsKey(key))
            {
                oEntry = dvs[key];
            }
            else
            {
                // Only the first row for a key sets date, rate, currency, bank account and items.
                // Later rows with the same key only add amounts. The unboxing casts require
                // ExchangeRate and SettleTypeID to be stored exactly as decimal and int.
                oEntry = GetNewVoucherEntry(ExpJnlCust, Convert.ToDateTime(eoJnl.GetProperty("IncomeDate")), (Decimal)eoJnl.ParentEntityObject.GetProperty("ExchangeRate"), eoJnl.ParentEntityObject.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), eoJnl.ParentEntityObject.GetRelatedObject("SettleAccountID") != null ? eoJnl.ParentEntityObject.GetRelatedObject("SettleAccountID").GetProperty("BankAccount").ToString() : "", htset, (int)eoJnl.ParentEntityObject.GetProperty("SettleTypeID"), itemName, lstVoucherItem);
                dvs.Add(key, oEntry);
            }

            // DC is 0 for the debit kinds and 1 for the credit and tax kinds. An EntryType outside
            // these six cases still creates or keeps the entry but adds no amount.
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    oEntry.DC = 0;
                    if (isLateFee)
                    {
                        // With isLateFee the late fee is left out of the main debit, so it can be
                        // posted on its own through LateFeeDebit. For example, Amount 110 with
                        // LateFee 10 adds 100 here.
                        oEntry.Debitamount += (decimal)eoJnl.GetProperty("Amount") - (decimal)eoJnl.GetProperty("LateFee");
                    }
                    else
                    {
                        oEntry.Debitamount += (decimal)eoJnl.GetProperty("Amount");
                    }
                    break;
                case NCEntryType.Credit:
                    oEntry.DC = 1;
                    // Tax is only split off when the caller asks for it and the journal row is not
                    // marked isPreTax.
                    oEntry.Creditamount += GetCreditAmount((decimal)eoJnl.GetProperty("Amount"), (decimal)eoJnl.GetProperty("LateFee"), (decimal)eoToll.GetProperty("TaxRate"), isLateFee, isTax && !(bool)eoJnl.GetProperty("isPreTax"));
                    break;
                case NCEntryType.Tax:
                    oEntry.DC = 1;
                    oEntry.Creditamount += GetTaxAmount((decimal)eoJnl.GetProperty("Amount"), (decimal)eoJnl.GetProperty("LateFee"), (decimal)eoToll.GetProperty("TaxRate"), isLateFee);
                    break;
                case NCEntryType.LateFeeDebit:
                    oEntry.DC = 0;
                    oEntry.Debitamount += (decimal)eoJnl.GetProperty("LateFee");
                    break;
                case NCEntryType.LateFeeCredit:
                    oEntry.DC = 1;
                    // The late fee is treated as a standalone amount: it is passed as Amount with
                    // zero late fee and isLateFee false, so only tax may come off it.
                    oEntry.Creditamount += GetCreditAmount((decimal)eoJnl.GetProperty("LateFee"), decimal.Zero, (decimal)eoToll.GetProperty("TaxRate"), false, isTax && !(bool)eoJnl.GetProperty("isPreTax"));
                    break;
                case NCEntryType.LateFeeTax:
                    oEntry.DC = 1;
                    oEntry.Creditamount += GetTaxAmount((decimal)eoJnl.GetProperty("LateFee"), decimal.Zero, (decimal)eoToll.GetProperty("TaxRate"), false);
                    break;
            }

            return dvs;
        }
        /// <summary>
        /// Follows the same flow as GetCancelEntry, but amounts are read from eoDetail and header
        /// values from eoJnl directly rather than its parent. The customer rule is keyed by eoJnl's
        /// own entity ID and resolved against the detail record.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetJnlEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, EntityObject eoDetail, EntityObject eoToll, Hashtable htset, NCEntryType EntryType, string ActKey, int TollItemID, bool isLateFee, bool isTax, string ItemKey = "TollItemName")
        {

            string ExpJnlCust = "";
            string itemName = "";
            string busiObjCode = "";

            // Remains empty when no item rule matches, so the new entry carries no item rows.
            List<NCVoucherItem> lstVoucherItem = new List<NCVoucherItem>();


            // As in GetCancelEntry, the plain ItemKey rule read afterwards overrides this
            // settle-type-specific one when both exist.
            if (htset.ContainsKey(ItemKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")))
            {
                var itemVoucherItem = GetJnlItems(htset, eoJnl, eoDetail, eoToll, Convert.ToInt32(htset[ItemKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")]));
                busiObjCode = itemVoucherItem.Key.ToString();
                lstVoucherItem = itemVoucherItem.Value as List<NCVoucherItem>;
            }

            //对账行配置
            if (htset.ContainsKey(ItemKey + TollItemID ))
            {
                var itemVoucherItem = GetJnlItems(htset, eoJnl, eoDetail, eoToll, Convert.ToInt32(htset[ItemKey + TollItemID ]));
                busiObjCode = itemVoucherItem.Key.ToString();
                lstVoucherItem = itemVoucherItem.Value as List<NCVoucherItem>;
            }


            //判断客商档案取数规则是否已"客商与收款对象相同"
            if (htset.ContainsKey("Exp" + (int)EntryType + "_" + eoJnl.EntityMap.EntityID))
            {
                // The customer value is taken from the detail row's columns, using the expression
                // stored for this entry type and journal entity.
                ExpJnlCust = GetColValue(eoJnl, htset["Exp" + (int)EntryType + "_" + eoJnl.EntityMap.EntityID].ToString(), eoDetail, eoDetail.EntityMap.EntityID);
            }
            //判断科目取数规则是否已"依据缴费类型"
            if (htset.ContainsKey(ActKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")))
            {
                itemName = htset[ActKey + TollItemID + "_" + (int)eoToll.GetProperty("SettleTypeID")].ToString();
            }
            else if (htset.ContainsKey(ActKey + TollItemID + "_" + (int)0))
            {
                itemName = htset[ActKey + TollItemID + "_" + (int)0].ToString();
            }


            if (htset.ContainsKey(ActKey + TollItemID ))
            {
                itemName = htset[ActKey + TollItemID ].ToString();
            }


            NCVoucherEntry oEntry = null;
            // Grouping uses the journal's own currency, settle type and settle account. Detail
            // rows from journals that share these values and the other key parts are summed into
            // one entry.
            var key = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, ExpJnlCust, itemName, busiObjCode, eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number"), eoJnl.GetProperty("SettleTypeID"), eoJnl.GetProperty("SettleAccountID"));
            if (dvs.ContainsKey(key))
            {
                oEntry = dvs[key];
            }
            else
            {
                // The voucher entry date comes from the journal's Date field here, unlike
                // IncomeDate in GetCancelEntry.
                oEntry = GetNewVoucherEntry(ExpJnlCust, Convert.ToDateTime(eoJnl.GetProperty("Date")), (Decimal)eoJnl.GetProperty("ExchangeRate"), eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), eoJnl.GetRelatedObject("SettleAccountID") != null ? eoJnl.GetRelatedObject("SettleAccountID").GetProperty("BankAccount").ToString() : "", htset, (int)eoJnl.GetProperty("SettleTypeID"), itemName, lstVoucherItem);
                dvs.Add(key, oEntry);
            }

            // Amounts come from the detail row. Its LateFee is subtracted only when isLateFee is
            // set, mirroring the cancel path.
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    oEntry.DC = 0;
                    if (isLateFee)
                    {
                        oEntry.Debitamount += (decimal)eoDetail.GetProperty("Amount") - (decimal)eoDetail.GetProperty("LateFee");
                    }
                    else
                    {
                        oEntry.Debitamount += (decimal)eoDetail.GetProperty("Amount");
                    }
                    break;
                case NCEntryType.Credit:
                    oEntry.DC = 1;
                    // Unlike GetCancelEntry, isTax is used as passed, with no isPreTax check on
                    // the row.
                    oEntry.Creditamount += GetCreditAmount((decimal)eoDetail.GetProperty("Amount"), (decimal)eoDetail.GetProperty("LateFee"), (decimal)eoToll.GetProperty("TaxRate"), isLateFee, isTax);
                    break;
                case NCEntryType.Tax:
                    oEntry.DC = 1;
                    oEntry.Creditamount += GetTaxAmount((decimal)eoDetail.GetProperty("Amount"), (decimal)eoDetail.GetProperty("LateFee"), (decimal)eoToll.GetProperty("TaxRate"), isLateFee);
                    break;
                case NCEntryType.LateFeeDebit:
                    oEntry.DC = 0;
                    oEntry.Debitamount += (decimal)eoDetail.GetProperty("LateFee");
                    break;
                case NCEntryType.LateFeeCredit:
                    oEntry.DC = 1;
                    oEntry.Creditamount += GetCreditAmount((decimal)eoDetail.GetProperty("LateFee"), decimal.Zero, (decimal)eoToll.GetProperty("TaxRate"), false, isTax);
                    break;
                case NCEntryType.LateFeeTax:
                    oEntry.DC = 1;
                    oEntry.Creditamount += GetTaxAmount((decimal)eoDetail.GetProperty("LateFee"), decimal.Zero, (decimal)eoToll.GetProperty("TaxRate"), false);
                    break;
            }

            return dvs;
        }

        /// <summary>
        /// Backs tax out of a tax-inclusive amount as amount × r / (100 + r), where TaxRate is a
        /// percentage such as 6, not 0.06. The result is rounded to two decimals with midpoints
        /// away from zero. Example: 106 at rate 6 gives 6.36 / 1.06 = 6.00. A TaxRate of -100 makes
        /// the divisor zero, which throws DivideByZeroException for decimal.
        /// </summary>
        public static decimal GetTollTaxAmount(decimal amount, decimal TaxRate, int digist)
        {
            return Math.Round((amount * (TaxRate / 100.00m) / ((100 + TaxRate) / 100.00m)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// With isLateFee the tax is figured on the amount less the late fee. Example: Amount 116,
        /// LateFee 10 and rate 6 taxes 106, giving 6.00.
        /// </summary>
        private static decimal GetTaxAmount(decimal Amount, decimal LateFee, decimal taxRate, bool isLateFee)
        {
            if (isLateFee)
            {
                return GetTollTaxAmount(Amount - LateFee, taxRate, 2);
            }
            return GetTollTaxAmount(Amount, taxRate, 2);
        }

        /// <summary>
        /// Returns the credit part net of late fee and/or tax, using the same GetTollTaxAmount
        /// rounding as GetTaxAmount so Credit plus Tax adds back to the taxed base. Example: Amount
        /// 116, LateFee 10, rate 6 gives 100 with both flags, 106 with only isLateFee, and 116 −
        /// 6.57 = 109.43 with only isTax.
        /// </summary>
        private static decimal GetCreditAmount(decimal Amount, decimal LateFee, decimal taxRate, bool isLateFee, bool isTax)
        {
            // Both operands are bool, so the non-short-circuit & gives the same result as &&.
            if (isLateFee & isTax)
            {
                return Amount - LateFee - GetTollTaxAmount(Amount - LateFee, taxRate, 2);
            }
            else if (isLateFee)
            {
                return Amount - LateFee;
            }
            else if (isTax)
            {
                return Amount - GetTollTaxAmount(Amount, taxRate, 2);
            }
            return Amount;
        }

        /// <summary>
        /// Returns the stored value whenever the key exists, even if that stored value is null. The
        /// default is returned only when the key is absent.
        /// </summary>
        private static object GetSetByKey(Hashtable htset, string strKey, object defaulto)
        {
            if (htset.ContainsKey(strKey))
            {
                return htset[strKey];
            }
            return defaulto;
        }
    }

    /// <summary>
    /// Holds the head fields and entry list of one voucher and renders them as XML through
    /// ToString. String fields start empty and the flag fields start as "N", so every placeholder
    /// prints something even when never set.
    /// </summary>
    public class NCVoucher
    {
        public string Url { get => _Url; set => _Url = value; }

        public NCVoucherTitle Title { get => _title; set => _title = value; }

        public string Pk_voucher { get => _pk_voucher; set => _pk_voucher = value; }

        public string Pk_vouchertype { get => _pk_vouchertype; set => _pk_vouchertype = value; }

        public string Year { get => _year; set => _year = value; }
        public string Pk_system { get => _pk_system; set => _pk_system = value; }

        public int Voucherkind { get => _voucherkind; set => _voucherkind = value; }

        public string Pk_accountingbook { get => _pk_accountingbook; set => _pk_accountingbook = value; }

        public string Discardflag { get => _discardflag; set => _discardflag = value; }

        public string Period { get => _period; set => _period = value; }

        public string No { get => _no; set => _no = value; }

        public int Attachment { get => _attachment; set => _attachment = value; }

        public string Prepareddate { get => _prepareddate; set => _prepareddate = value; }

        public string Pk_prepared { get => _pk_prepared; set => _pk_prepared = value; }

        public string Pk_casher { get => _pk_casher; set => _pk_casher = value; }

        public string Signflag { get => _signflag; set => _signflag = value; }

        public string Pk_checked { get => _pk_checked; set => _pk_checked = value; }

        public string Tallydate { get => _tallydate; set => _tallydate = value; }

        public string Pk_manager { get => _pk_manager; set => _pk_manager = value; }

        public string Memo1 { get => _memo1; set => _memo1 = value; }
        public string Memo2 { get => _memo2; set => _memo2 = value; }
        public string Reserve1 { get => _reserve1; set => _reserve1 = value; }
        public string Reserve2 { get => _reserve2; set => _reserve2 = value; }
        public string Siscardflag { get => _siscardflag; set => _siscardflag = value; }

        public string Pk_org { get => _pk_org; set => _pk_org = value; }

        public string Pk_org_v { get => _pk_org_v; set => _pk_org_v = value; }

        public string Pk_group { get => pk_group; set => pk_group = value; }
        /// <summary>
        /// Entries are written in list order inside the details element.
        /// </summary>
        public List<NCVoucherEntry> Entrys { get => _entrys; set => _entrys = value; }
        /// <summary>
        /// EntityID and LstBillID ride along with the voucher but are not written into the XML.
        /// </summary>
        public int EntityID { get => _EntityID; set => _EntityID = value; }
        public List<int> LstBillID { get => _lstBillID; set => _lstBillID = value; }

        private string _Url = "";
        /// <summary>
        /// Title is created up front so ToString can read its attributes without a null check,
        /// unless a caller assigns null.
        /// </summary>
        private NCVoucherTitle _title = new NCVoucherTitle();
        private string _pk_voucher = "";
        private string _pk_vouchertype = "";
        private string _year = "";
        private string _pk_system = "";
        private int _voucherkind;
        private string _pk_accountingbook = "";
        private string _discardflag = "N";
        private string _period = "";
        private string _no = "";
        private int _attachment;
        private string _prepareddate = "";
        private string _pk_prepared = "";
        private string _pk_casher = "";
        private string _signflag = "N";
        private string _pk_checked = "";
        private string _tallydate = "";
        private string _pk_manager = "";
        private string _memo1 = "";
        private string _memo2 = "";
        private string _reserve1 = "";
        private string _reserve2 = "";
        private string _siscardflag = "N";
        private string _pk_org = "";
        private string _pk_org_v = "";
        private string pk_group = "";
        private List<NCVoucherEntry> _entrys = new List<NCVoucherEntry>();


        private int _EntityID;
        private List<int> _lstBillID = new List<int>();

        /// <summary>
        /// Builds the document by plain string formatting rather than an XML serializer. Field
        /// values go into the text as given, and the layout depends on the literal tabs and
        /// newlines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder vstring = new StringBuilder();
            // Append rather than AppendLine puts the declaration and the ufinterface root tag on
            // the same line.
            vstring.Append("<?xml version='1.0' encoding='UTF-8'?>");
            // The ten Title values fill the root attributes; isexchange is always written empty.
            vstring.AppendLine(string.Format(
    "<ufinterface account='{0}' billtype='{1}' businessunitcode='{2}' filename='{3}' groupcode='{4}' isexchange='' orgcode='{5}' receiver='{6}' replace='{7}' roottag='{8}' sender='{9}'>",
    this.Title.Account, this.Title.Billtype, this.Title.Businessunitcode, this.Title.Filename, this.Title.Groupcode, this.Title.Orgcode, this.Title.Receiver, this.Title.Replace, this.Title.Roottag, this.Title.Sender));

            vstring.AppendLine(string.Format("<voucher>"));

            vstring.AppendLine(string.Format(
    "<voucher_head>"));

            // The 24 placeholders {0}–{23} map by position to the argument list below, so adding a
            // head field means updating both the template and the argument order. siscardflag has
            // no placeholder and is always written as an empty element.
            vstring.AppendLine(string.Format(
    "<pk_voucher>{0}</pk_voucher>\t\t \n" +
            "\t\t\t<pk_vouchertype>{1}</pk_vouchertype>\t\t \n" +
            "\t\t\t<year>{2}</year>\t\t \n" +
            "\t\t\t<pk_system>{3}</pk_system>\t\t\n" +
            "\t\t\t<voucherkind>{4}</voucherkind>\t\t\n" +
            "\t\t\t<pk_accountingbook>{5}</pk_accountingbook>\t\t\n" +
            "\t\t\t<discardflag>{6}</discardflag>\t\t\n" +
            "\t\t\t<period>{7}</period>\t\t\n" +
            "\t\t\t<no>{8}</no>\t\t\n" +
            "\t\t\t<attachment>{9}</attachment>\t\n" +
            "\t\t\t<prepareddate>{10}</prepareddate>\t\t\n" +
            "\t\t\t<pk_prepared>{11}</pk_prepared>\t\t\n" +
            "\t\t\t<pk_casher>{12}</pk_casher>\t\t\n" +
            "\t\t\t<signflag>{13}</signflag>\t\t\n" +
            "\t\t\t<pk_checked>{14}</pk_checked>\t\n" +
            "\t\t\t<tallydate>{15}</tallydate>\t\t\n" +
            "\t\t\t<pk_manager>{16}</pk_manager>\n" +
            "\t\t\t<memo1>{17}</memo1>\n" +
            "\t\t\t<memo2>{18}</memo2>\n" +
            "\t\t\t<reserve1>{19}</reserve1>\n" +
            "\t\t\t<reserve2>{20}</reserve2>\n" +
            "\t\t\t<siscardflag />\t\t\n" +
            "\t\t\t<pk_org>{21}</pk_org>\t\t\n" +
            "\t\t\t<pk_org_v>{22}</pk_org_v>\t\t\n" +
            "\t\t\t<pk_group>{23}</pk_group>",
    this.Pk_voucher, this.Pk_vouchertype, this.Year, this.Pk_system, this.Voucherkind, this.Pk_accountingbook, this.Discardflag, this.Period, this.No, this.Attachment, this.Prepareddate, this.Pk_prepared, this.Pk_casher, this.Signflag, this.Pk_checked, this.Tallydate, this.Pk_manager, this.Memo1, this.Memo2, this.Reserve1, this.Reserve2, this.Pk_org, this.Pk_org_v, this.Pk_group));


            vstring.AppendLine("<details>");

            // Each NCVoucherEntry renders its own XML fragment; this loop only concatenates them.
            foreach (var entry in this.Entrys)
            {
                vstring.AppendLine(entry.ToString());
            }

            // Closes details, voucher_head, voucher and ufinterface in that order, so the entries
            // sit inside voucher_head.
            vstring.AppendLine("</details>\n\t\t</voucher_head>\n\t</voucher>\n</ufinterface>");
            return vstring.ToString();
        }
    }

    /// <summary>
    /// Holds the attributes of the ufinterface root element; every one defaults to an empty string
    /// and is written verbatim by NCVoucher.ToString.
    /// </summary>
    public class NCVoucherTitle
    {


        public string Account { get => _account; set => _account = value; }

        public string Billtype { get => _billtype; set => _billtype = value; }

        public string Businessunitcode { get => _businessunitcode; set => _businessunitcode = value; }

        public string Filename { get => _filename; set => _filename = value; }

        public string Groupcode { get => _groupcode; set => _groupcode = value; }

        public string Receiver { get => _receiver; set => _receiver = value; }

        public string Orgcode { get => _orgcode; set => _orgcode = value; }

        public string Sender { get => _sender; set => _sender = value; }

        public string Roottag { get => _roottag; set => _roottag = value; }
        public string Replace { get => _replace; set => _replace = value; }

        private string _account = "";
        private string _billtype = "";
        private string _businessunitcode = "";
        private string _filename = "";
        private string _groupcode = "";
        private string _receiver = "";
        private string _orgcode = "";
        private string _sender = "";
        private string _roottag = "";
        private string _replace = "";
    }

}
