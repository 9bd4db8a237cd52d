using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Jallevex.Core;
using Jallevex.ExportFinance.Data.Entity;
using Jallevex.ExtendPort.Data.ShareCenter;

namespace Jallevex.ExtendPort.Data.NC
{
    public static partial class NCFunc
    {
        /// <summary>
        /// The header of a voucher built from bill rows, as GetVoucher of a bill object: the key
        /// comes from the first row (GetVoucherID), year and period from its Year and Period, and
        /// the preparer is the one mapped to its SysUserID ("User{SysUserID}"), else the shared
        /// "User".
        /// </summary>
        private static NCVoucher GetVoucher(Hashtable htset, DataRow row)
        {
            NCVoucher vc = new NCVoucher();
            vc.Pk_voucher = GetVoucherID(row);
            vc.Pk_vouchertype = "01";
            vc.Year = row["Year"].ToString();
            vc.Period = row["Period"].ToString();
            vc.Pk_system = "GL";
            vc.Voucherkind = 0;
            vc.Pk_accountingbook = htset["AccountItemNumber"].ToString();
            vc.Reserve2 = "N";
            vc.Attachment = 0;
            vc.Prepareddate = DateTime.Today.ToString("yyyy-MM-dd");
            string userKey = string.Format("User{0}", row["SysUserID"]);
            vc.Pk_prepared = htset.ContainsKey(userKey) ? htset[userKey].ToString() : htset["User"].ToString();
            vc.Pk_org = htset["CorpCode"].ToString();
            vc.Pk_group = htset["AccountNumber"].ToString();
            vc.Title.Account = htset["Account"].ToString();
            vc.Title.Groupcode = htset["AccountNumber"].ToString();
            vc.Title.Orgcode = htset["CorpCode"].ToString();
            vc.Title.Receiver = htset["Receiver"].ToString();
            vc.Title.Sender = htset["Sender"].ToString();
            vc.Title.Replace = htset["Replace"].ToString();
            vc.Title.Billtype = "vouchergl"; //凭证类型
            vc.Title.Businessunitcode = vc.Title.Account;
            return vc;
        }

        /// <summary>
        /// The voucher key of a bill row, as of a bill object: its bill number; an offset line of a
        /// prepayment (747, 748, 750), whose rows carry the prepayment's number, adds its own ID
        /// ("YC001_7"), as detail rows do.
        /// </summary>
        private static string GetVoucherID(DataRow row)
        {
            int billType = Convert.ToInt32(row["BillType"]);
            if (billType == Entities.Jallevex_PreJnlGeneralTollItem || billType == Entities.Jallevex_PreJnlMeterTollItem || billType == Entities.Jallevex_PreJnlTempTollItem)
            {
                return row["BillNo"] + "_" + row["BillID"];
            }
            return row["BillNo"].ToString();
        }

        /// <summary>
        /// The base-data entities an auxiliary item can take its value from (GetItemNumber), each
        /// with the column of the bill rows that holds its ID.
        /// </summary>
        private static readonly KeyValuePair<EntityEnum, string>[] ItemRowColumns =
        {
            new KeyValuePair<EntityEnum, string>(EntityEnum.OwnerOrganizationEntity, "OrgID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.HouseEntity, "HouseID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.CommunityEntity, "CommunityID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.BuildEntity, "BuildID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.CustomerEntity, "CustomerID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.SettleAccountEntity, "SettleAccountID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.SettleTypeEntity, "SettleTypeID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.GeneralTollItemEntity, "TollItemID"),
            new KeyValuePair<EntityEnum, string>(EntityEnum.MeterTollItemEntity, "TollItemID"),
        };

        /// <summary>
        /// The IDs the rows of one voucher name, by base-data entity: "Items{EntityID}" holds the
        /// distinct positive IDs of the entity's column (OrgID, HouseID, ...), so GetItemList
        /// fetches each entity's rows once, and only when an auxiliary item asks for them. A
        /// column the rows lack gives an empty list.
        /// </summary>
        private static Hashtable GetItemRows(ObjectContext objContext, DataRow[] rows)
        {
            Hashtable htItem = new Hashtable();
            foreach (KeyValuePair<EntityEnum, string> item in ItemRowColumns)
            {
                ArrayList ids = new ArrayList();
                foreach (DataRow row in rows)
                {
                    if (!row.Table.Columns.Contains(item.Value) || row[item.Value] == DBNull.Value) continue;
                    int id = Convert.ToInt32(row[item.Value]);
                    if (id > 0 && !ids.Contains(id)) ids.Add(id);
                }
                htItem[string.Format("Items{0}", (int)item.Key)] = ids;
            }
            return htItem;
        }

        /// <summary>A tag of an explanation model: [Column], or [Relation.Column] on a bill object.</summary>
        private static readonly Regex ModelTag = new Regex(@"\[([^\[\]]+)\]");

        /// <summary>
        /// Fills an explanation model (the Model of a scheme's explanation setting) from a bill row:
        /// each [Column] is replaced by the row's value, a date as yyyy-MM-dd, a null as "". A tag
        /// naming no column of the row stays as written.
        /// </summary>
        private static object GetJnlColValue(DataRow dr, string model)
        {
            return ModelTag.Replace(model ?? "", m => dr.Table.Columns.Contains(m.Groups[1].Value) ? ModelValue(dr[m.Groups[1].Value]) : m.Value);
        }

        /// <summary>
        /// Fills an explanation model from bill objects: [Property] takes the property of the first
        /// object that has a value for it, and [Relation.Property] the property of the object its
        /// relation names. The object of entity EntityID is asked first, then the detail, the bill,
        /// the parent and the other object given. A tag no object answers stays as written.
        /// </summary>
        private static string GetColValue(EntityObject eoJnl, string model, EntityObject eoDetail, int EntityID, EntityObject eoParent = null, EntityObject eoOther = null)
        {
            List<EntityObject> objects = new[] { eoDetail, eoJnl, eoParent, eoOther }.Where(eo => eo != null).ToList();
            objects = objects.Where(eo => eo.EntityMap.EntityID == EntityID).Concat(objects.Where(eo => eo.EntityMap.EntityID != EntityID)).ToList();
            return ModelTag.Replace(model ?? "", m =>
            {
                string[] path = m.Groups[1].Value.Split('.');
                foreach (EntityObject eo in objects)
                {
                    EntityObject owner = path.Length > 1 ? eo.GetRelatedObject(path[0]) : eo;
                    object value = owner == null ? null : owner.GetProperty(path[path.Length - 1]);
                    if (value != null) return ModelValue(value);
                }
                return m.Value;
            });
        }

        private static string ModelValue(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd") : value.ToString().Trim();
        }

        /// <summary>
        /// One line of a cashier payment (jzOtherPay) for a pay item, added to the entry of its merge
        /// key (type, explanation, subject, auxiliary items, settle type) as GetOtherJnlEntry does
        /// for receipts. A payment carries no currency or settle account of its own, so its lines
        /// go without a currency at rate 1 and without a bank account, as its voucher query gives
        /// them.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetOtherPayEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            Hashtable htset, NCEntryType EntryType, string ActKey, int PayItemID, string ItemKey)
        {
            string Exp = "";
            string Account = "";
            string items = "";
            List<NCVoucherItem> list = new List<NCVoucherItem>();
            if (htset.ContainsKey(string.Format("{0}{1}", ItemKey, PayItemID)))
            {
                var m = GetJnlItems(htset, eoJnl, null, Convert.ToInt32(htset[string.Format("{0}{1}", ItemKey, PayItemID)]),
                    eoJnl.GetRelatedObject("HouseID"), null);
                items = m.Key.ToString();
                list = m.Value as List<NCVoucherItem>;
            }
            if (htset.ContainsKey(string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)))
            {
                Exp = GetColValue(eoJnl, htset[string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)].ToString(),
                    null, eoJnl.EntityMap.EntityID, null, null);
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ActKey, PayItemID)))
            {
                Account = htset[string.Format("{0}{1}", ActKey, PayItemID)].ToString();
            }
            NCVoucherEntry ve = null;
            string vekey = string.Format("{0}_{1}_{2}_{3}_{4}", (int)EntryType, Exp, Account, items, eoJnl.GetProperty("SettleTypeID"));
            if (dvs.ContainsKey(vekey))
            {
                ve = dvs[vekey];
            }
            else
            {
                ve = GetNewVoucherEntry(Exp, Convert.ToDateTime(eoJnl.GetProperty("Date")), 1, "", "", htset,
                    Convert.ToInt32(BaseFunc.isNull(eoJnl.GetProperty("SettleTypeID"), 0)), Account, list);
                dvs.Add(vekey, ve);
            }
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    ve.DC = 0;
                    ve.Debitamount += (decimal)eoJnl.GetProperty("Amount");
                    break;
                case NCEntryType.Credit:
                    ve.DC = 1;
                    ve.Creditamount += (decimal)eoJnl.GetProperty("Amount");
                    break;
            }
            return dvs;
        }

        /// <summary>
        /// Receivable vouchers of general, meter and temporary tolls, grouped as the other builders
        /// group their rows: by the export rule's key when summarising, else one voucher a bill.
        /// </summary>
        public static List<NCVoucher> GetNCTollVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule)
        {
            List<NCVoucher> lstVs = new List<NCVoucher>();
            Hashtable htTotalVS = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                KeyValuePair<string, string> lKey = GetTotalKey(dr, isSummary, rule);
                string key = lKey.Key.Trim() != "" ? lKey.Key : dr["BillID"].ToString();
                if (htTotalVS.ContainsKey(key)) continue;
                htTotalVS.Add(key, null);
                DataRow[] dRows = dt.Select(lKey.Key.Trim() != "" ? lKey.Value : string.Format("BillID={0}", dr["BillID"]));
                lstVs.Add(GetNCTollVoucher(objContext, htset, dRows, isSummary, isTax, isLateFee, isRedUnion));
            }
            return lstVs;
        }

        /// <summary>
        /// A receivable voucher of toll rows, with the scheme's AR settings of each toll item:
        /// debit AR_Debit the toll's Amount, credit AR_Credit, and with tax on and a TaxAmount, the
        /// tax worked out from TaxRate on AR_Tax, taken off the credit so the voucher balances
        /// (113 at 13% gives credit 100 and tax 13).
        /// </summary>
        public static NCVoucher GetNCTollVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            NCVoucher vs = GetVoucher(htset, rows[0]);
            Hashtable hEntry = new Hashtable();
            Hashtable htItemRow = GetItemRows(objContext, rows);
            foreach (DataRow tbRow in rows)
            {
                int tollItemID = Convert.ToInt32(tbRow["TollItemID"]);
                decimal amount = Convert.ToDecimal(tbRow["Amount"]);
                bool withTax = isTax && Convert.ToDecimal(tbRow["TaxAmount"]) != 0;
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, "AR_Debit", tollItemID, "AR_DebitItemID", 1, htItemRow, amount, "");
                amount = GetCreditAmount(Convert.ToDecimal(tbRow["Amount"]), 0, Convert.ToDecimal(tbRow["TaxRate"]), false, withTax);
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, "AR_Credit", tollItemID, "AR_CreditItemID", 0, htItemRow, amount, "");
                if (withTax)
                {
                    amount = GetTaxAmount(Convert.ToDecimal(tbRow["Amount"]), 0, Convert.ToDecimal(tbRow["TaxRate"]), false);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Tax, "AR_Tax", tollItemID, "AR_TaxItemID", 0, htItemRow, amount, "");
                }
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }

        /// <summary>
        /// A receipt voucher of cash (424), bank (425) or miscellaneous (993) receipt rows; a
        /// receipt with a negative amount goes to GetRefundJnlVoucher instead. Cash receipts debit
        /// Subject and credit AccSubject, bank receipts BankJnlDebitSubject and BankJnlCreditSubject,
        /// with their own auxiliary items; the cash flow (CashJnlFlow, BankJnlFlow) goes on the
        /// credit and tax lines. Tax and late fees are split as for refunds: with tax on, a tax
        /// subject and a TaxAmount, the tax worked out from TaxRate goes on TaxAmountSubject and off
        /// the credit; with late fees on, the late fee leaves the main lines for LateFeeSubject,
        /// LateFeeAccSubject and LateFeeTaxAmountSubject (cash flow LateFeeFlow). With isRecToll, a
        /// cash line of an earlier month (isToll 1) credits CashJnlArrearAct, one of a later month
        /// (isToll 2) CashJnlPreAct, and one whose toll was transferred as a receivable
        /// CashJnlRecTollAct. Miscellaneous receipts post their Amount on O_RecDebit and O_RecCredit
        /// (cash flow O_RecFlow on the credit), with no tax or late-fee lines.
        /// </summary>
        public static NCVoucher GetNCJnlVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, int EntityID)
        {
            NCVoucher vs = GetVoucher(htset, rows[0]);
            Hashtable hEntry = new Hashtable();
            Hashtable htItemRow = GetItemRows(objContext, rows);
            bool isRecToll = Convert.ToBoolean(htset["isRecToll"]);
            foreach (DataRow tbRow in rows)
            {
                int tollItemID = Convert.ToInt32(tbRow["TollItemID"]);
                if (EntityID == Entities.Jallevex_OtherCashJnl)
                {
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, "O_RecDebit", tollItemID, "O_RecDebitItemID", 1, htItemRow, Convert.ToDecimal(tbRow["Amount"]), "");
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, "O_RecCredit", tollItemID, "O_RecCreditItemID", 0, htItemRow, Convert.ToDecimal(tbRow["Amount"]), GetFlow(htset, "O_RecFlow", tbRow, false));
                    vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
                    continue;
                }
                bool isBank = EntityID == Entities.Jallevex_BankJnl;
                string flow = GetFlow(htset, isBank ? "BankJnlFlow" : "CashJnlFlow", tbRow, true);
                decimal lateFee = Convert.ToDecimal(BaseFunc.isNull(tbRow["LateFee"], 0));
                decimal amount = Convert.ToDecimal(tbRow["Amount"]) - (isLateFee ? lateFee : 0);
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, isBank ? "BankJnlDebitSubject" : "Subject", tollItemID, isBank ? "BankJnlDebitItemID" : "CashJnlDebitItemID", 1, htItemRow, amount, "");

                string taxField = "";
                if (htset.ContainsKey("TaxAmountSubject" + tollItemID + "_" + Convert.ToInt32(tbRow["SettleTypeID"])))
                {
                    taxField = htset["TaxAmountSubject" + tollItemID + "_" + Convert.ToInt32(tbRow["SettleTypeID"])].ToString();
                }
                if (htset.ContainsKey("TaxAmountSubject" + tollItemID))
                {
                    taxField = htset["TaxAmountSubject" + tollItemID].ToString();
                }
                bool withTax = isTax && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "";

                string actKey = isBank ? "BankJnlCreditSubject" : "AccSubject";
                string itemKey = isBank ? "BankJnlCreditItemID" : "CashJnlCreditItemID";
                if (isRecToll && tbRow.Table.Columns.Contains("isToll"))
                {
                    int isToll = Convert.ToInt32(BaseFunc.isNull(tbRow["isToll"], 0));
                    if (isToll == 1) { actKey = "CashJnlArrearAct"; itemKey = "CashJnlArrearID"; }
                    else if (isToll == 2) { actKey = "CashJnlPreAct"; itemKey = "CashJnlPreItemID"; }
                    else if (Convert.ToBoolean(BaseFunc.isNull(tbRow["TollTrans"], false))) { actKey = "CashJnlRecTollAct"; itemKey = "CashJnlRecTollID"; }
                }
                amount = GetCreditAmount(Convert.ToDecimal(tbRow["Amount"]), lateFee, Convert.ToDecimal(tbRow["TaxRate"]), isLateFee, withTax);
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, actKey, tollItemID, itemKey, 0, htItemRow, amount, flow);
                if (withTax)
                {
                    amount = GetTaxAmount(Convert.ToDecimal(tbRow["Amount"]), lateFee, Convert.ToDecimal(tbRow["TaxRate"]), isLateFee);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Tax, "TaxAmountSubject", tollItemID, "TaxItemID", 0, htItemRow, amount, flow);
                }

                //滞纳金
                if (isLateFee && lateFee != 0)
                {
                    string lateFeeFlow = GetFlow(htset, "LateFeeFlow", tbRow, true);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeDebit, "LateFeeSubject", tollItemID, "LateFeeItemID", 1, htItemRow, lateFee, "");
                    amount = GetCreditAmount(lateFee, 0, Convert.ToDecimal(tbRow["TaxRate"]), false, withTax);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeCredit, "LateFeeAccSubject", tollItemID, "LateFeeCreditItemID", 0, htItemRow, amount, lateFeeFlow);
                    if (withTax)
                    {
                        amount = GetTaxAmount(lateFee, 0, Convert.ToDecimal(tbRow["TaxRate"]), false);
                        GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeTax, "LateFeeTaxAmountSubject", tollItemID, "LateFeeTaxItemID", 0, htItemRow, amount, lateFeeFlow);
                    }
                }
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }

        /// <summary>
        /// The scheme's cash-flow code of the row's item: under "{prefix}{TollItemID}_{SettleTypeID}"
        /// when bySettleType and set, else under "{prefix}{TollItemID}"; "" when neither holds one.
        /// </summary>
        private static string GetFlow(Hashtable htset, string prefix, DataRow row, bool bySettleType)
        {
            object flow = bySettleType ? htset[prefix + row["TollItemID"] + "_" + row["SettleTypeID"]] : null;
            if (flow == null || flow == DBNull.Value) flow = htset[prefix + row["TollItemID"]];
            return flow == null || flow == DBNull.Value ? "" : flow.ToString();
        }

        /// <summary>
        /// Vouchers of bill objects of one entity, with each entity's entry builder: one voucher a
        /// bill, or with isSummary one voucher of every bill with their entries merged, its header
        /// from the first bill. Cash and bank receipts with a negative amount are refunds unless
        /// negative amounts may merge (isRedUnion). An entity without a builder gives no voucher.
        /// </summary>
        public static List<NCVoucher> GetNCVoucher(Hashtable htset, EntityObjectList eolBills, int EntityID, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            List<NCVoucher> lstVs = new List<NCVoucher>();
            Dictionary<string, NCVoucherEntry> dvs = new Dictionary<string, NCVoucherEntry>();
            NCVoucher vs = null;
            foreach (EntityObject eo in eolBills)
            {
                switch (EntityID)
                {
                    case Entities.Jallevex_CashJnl:
                    case Entities.Jallevex_BankJnl:
                        if ((decimal)eo.GetProperty("Amount") < 0 && !isRedUnion)
                            dvs = GetReFundJnlVoucherEntry(dvs, eo, htset, isSummary, isTax, isLateFee);
                        else if (EntityID == Entities.Jallevex_CashJnl)
                            dvs = GetCashJnlVoucherEntry(dvs, eo, htset, isSummary, isTax, isLateFee);
                        else
                            dvs = GetBankJnlVoucherEntry(dvs, eo, htset, isSummary, isTax, isLateFee);
                        break;
                    case Entities.Jallevex_OtherCashJnl:
                        dvs = GetOtherJnlVoucherEntry(dvs, eo, htset, isSummary);
                        break;
                    case Entities.Jallevex_OtherPay:
                        dvs = GetOtherPayVoucherEntry(dvs, eo, htset, isSummary);
                        break;
                    case Entities.Jallevex_PreJnl:
                        dvs = GetPreJnlVoucherEntry(dvs, eo, htset, isSummary, isTax, isLateFee);
                        break;
                    case Entities.Jallevex_Refundment:
                        dvs = GetPreRefundVoucherEntry(dvs, eo, htset, isSummary, isTax, isLateFee);
                        break;
                    case Entities.Jallevex_Foregift:
                        dvs = GetForegiftVoucherEntry(dvs, eo, htset, isSummary);
                        break;
                    case Entities.Jallevex_ForgiftRefund:
                        dvs = GetForegiftRfdVoucherEntry(dvs, eo, htset, isSummary);
                        break;
                    case Entities.Jallevex_PreJnlGeneralTollItem:
                    case Entities.Jallevex_PreJnlMeterTollItem:
                    case Entities.Jallevex_PreJnlTempTollItem:
                        if (!isSummary) dvs = new Dictionary<string, NCVoucherEntry>();
                        dvs = GetCancelVoucherEntry(dvs, eo, htset, isSummary, isTax, isLateFee);
                        break;
                    case Entities.Jallevex_GeneralToll:
                    case Entities.Jallevex_MeterToll:
                    case Entities.Jallevex_TempToll:
                        dvs = GetTollVoucherEntry(dvs, eo, htset, isSummary, isTax);
                        break;
                    default:
                        return lstVs;
                }
                if (vs == null || !isSummary)
                {
                    vs = GetVoucher(htset, eo);
                    vs.EntityID = EntityID;
                    lstVs.Add(vs);
                }
                vs.Entrys = dvs.Values.ToList();
                for (int i = 0; i < vs.Entrys.Count; i++) vs.Entrys[i].Detailindex = i + 1;
                vs.LstBillID.Add((int)eo.PrimaryKeyValue);
            }
            return lstVs;
        }
    }
}
