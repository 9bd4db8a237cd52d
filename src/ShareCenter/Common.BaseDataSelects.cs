/*
 * Builds the extra column fragments of a SQL SELECT list from the base-data mapping held in a
 * ShareCenterConfig. The three list builders walk a fixed list of config type numbers in order and
 * look each one up in config.htbasedata. Each entry found is a DictionaryEntry that a mapper turns
 * into a table-alias-qualified column: its Key picks the alias and its Value is the column name. A
 * missing entry, or a Key the mapper does not know, becomes the empty literal ''. Every fragment
 * starts with a comma, so the result is meant to follow columns already written. The aliases used
 * here (o, b, c, i, cy and so on) must match the table aliases in the query that receives the
 * fragment.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;
using Jallevex.RemoteObject;
using Jallevex.Runtime;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
        /// <summary>
        /// Builds the receipt-side column list in the order of arr, naming each output column
        /// (BuildItem, CustNum, ItemName and so on). EntityID and feeType only affect the ItemName,
        /// SettleAccount, BankName and Currency columns. For example, suppose the entry for case 2
        /// has Key (int)EStandardType.ReceiveUnit and Value "Code"; it then adds ",b.Code as
        /// CustNum".
        /// </summary>
        private static string GetRecBaseDataSelect(ShareCenterConfig config, int EntityID, int feeType)
        {
            // Any value stored in this table must be a DictionaryEntry, or the casts below throw
            // InvalidCastException.
            Hashtable htbasedata = config.htbasedata;
            StringBuilder sb = new StringBuilder();
            // The order of this list is the order of the output columns, so reordering it changes
            // the shape of the resulting row.
            ArrayList arr = new ArrayList();
            arr.Add((int)EBaseDataConfigType.BuildItemCode);
            arr.Add((int)EBaseDataConfigType.ReceiveUnitCode);
            arr.Add((int)EBaseDataConfigType.ReceiveUnitName);
            arr.Add((int)EBaseDataConfigType.ReceiveUnitType);
            arr.Add((int)EBaseDataConfigType.FeiItemCode);
            arr.Add((int)EBaseDataConfigType.SettleAccount);
            arr.Add((int)EBaseDataConfigType.BankName);
            arr.Add((int)EBaseDataConfigType.Currency);
            arr.Add((int)EBaseDataConfigType.ReceiveRecItemCode);
            DictionaryEntry kvp;
            foreach (int i in arr)
            {
                // Resetting kvp on each pass means a number missing from the config leaves Key
                // null and yields '', instead of reusing the previous entry.
                kvp = new DictionaryEntry();
                if (htbasedata.ContainsKey(i))
                {
                    kvp = (DictionaryEntry)htbasedata[i];
                }
                // A list value that matches none of these cases appends nothing, and the column is
                // left out entirely.
                switch (Convert.ToInt32(i))
                {
                    case 1:
                        sb.AppendFormat(",{0} as BuildItem", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        break;
                    case 2:
                        sb.AppendFormat(",{0} as CustNum", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        break;
                    case 3:
                        sb.AppendFormat(",{0} as CustName", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        break;
                    case 4:
                        sb.AppendFormat(",{0} as CustType", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        break;
                    // For HKServiceFeeInfo, the ItemName source can be replaced by config entry 24
                    // or 14, chosen by feeType.
                    case 5:
                        if (EntityID == (int)TEntityID.HKServiceFeeInfo)
                        {
                            // Trace: feeType 2 with entry 24 present uses 24. With feeType 2 and
                            // no entry 24, the chain falls through to the last branch and uses 14
                            // if present. Any other feeType also uses 14 when present. Otherwise
                            // the entry for this case stays.
                            if (feeType == 2 && htbasedata.ContainsKey(24))
                            {
                                kvp = (DictionaryEntry)htbasedata[24];
                            }
                            else if (feeType == 1 && htbasedata.ContainsKey(14))
                            {
                                kvp = (DictionaryEntry)htbasedata[14];
                            }

                            else if (htbasedata.ContainsKey(14))
                            {
                                kvp = (DictionaryEntry)htbasedata[14];
                            }
                            // The cast to varchar gives ItemName the same SQL type whichever
                            // source column or literal was chosen.
                            sb.AppendFormat(",cast({0} as varchar) as ItemName", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        }
                        else
                        {
                            // For other entities, only feeType 1 swaps in entry 14; any other
                            // feeType keeps the entry looked up for this case.
                            if (feeType == 1 && htbasedata.ContainsKey(14))
                            {
                                kvp = (DictionaryEntry)htbasedata[14];
                            }
                            sb.AppendFormat(",cast({0} as varchar) as ItemName", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        }
                        break;
                    // For SZReceiveOrder, the SettleAccount, BankName and Currency cases ignore
                    // the config and emit ''. This keeps the column still present, so the result
                    // has the same column set for every entity.
                    case 6:
                        //共享收款单没有该字段
                        if (EntityID == (int)TEntityID.SZReceiveOrder)
                        {
                            sb.AppendFormat(",{0} as SettleAccount", "''");
                        }
                        else
                        {
                            sb.AppendFormat(",{0} as SettleAccount", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        }
                        break;
                    case 7:
                        //共享收款单没有该字段
                        if (EntityID == (int)TEntityID.SZReceiveOrder)
                        {
                            sb.AppendFormat(",{0} as BankName", "''");
                        }
                        else
                        {
                            sb.AppendFormat(",{0} as BankName", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        }
                        break;
                    case 8:
                        //共享收款单没有该字段
                        if (EntityID == (int)TEntityID.SZReceiveOrder)
                        {
                            sb.AppendFormat(",{0} as Currency", "''");
                        }
                        else
                        {
                            sb.AppendFormat(",{0} as Currency", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        }
                        break;
                    case 25:
                        sb.AppendFormat(",{0} as RecItem", kvp.Key == null ? "''" : GetRecBaseDataSelect(kvp));
                        break;
                }
            }
            // Returns an empty string only if no list value matched a case; otherwise the result
            // starts with a comma.
            return sb.ToString();
        }

        /// <summary>
        /// 根据DictionaryEntry返回对应数据库中的字段
        /// </summary>
        /// <param name="de"></param>
        /// <returns></returns>
        private static string GetRecBaseDataSelect(DictionaryEntry de)
        {
            // de.Key must convert to an int, so a non-numeric Key throws here; callers only pass
            // entries whose Key is not null. FeiItem and CashFlowItem both resolve to alias i.
            switch (Convert.ToInt32(de.Key))
            {
                case (int)EStandardType.BuildItem:
                    return string.Format("o.{0} ", de.Value);
                case (int)EStandardType.ReceiveUnit:
                    return string.Format("b.{0}", de.Value);
                case (int)EStandardType.PayUnit:
                    return string.Format("c.{0}", de.Value);
                case (int)EStandardType.ContractArchives:
                    return string.Format("h.{0}", de.Value);
                case (int)EStandardType.ContractType:
                    return string.Format("l.{0}", de.Value);
                case (int)EStandardType.CostOrganization:
                    return string.Format("y.{0}", de.Value);
                case (int)EStandardType.BudgetSubject:
                    return string.Format("p.{0}", de.Value);
                case (int)EStandardType.BankAccount:
                    return string.Format("k.{0}", de.Value);
                case (int)EStandardType.ShareCenterUnit:
                    return string.Format("s.{0}", de.Value);
                case (int)EStandardType.Currency:
                    return string.Format("cy.{0}", de.Value);
                case (int)EStandardType.FeiItem:
                    return string.Format("i.{0}", de.Value);
                case (int)EStandardType.CashFlowItem:
                    return string.Format("i.{0}", de.Value);
                // An unknown standard type gives an empty-string literal, so the SELECT stays
                // valid but the column carries no data.
                default:
                    return "'' ";
            }
        }
        /// <summary>
        /// 根据DictionaryEntry返回对应数据库中的字段
        /// </summary>
        /// <param name="de"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private static string GetPayBaseDataSelect(DictionaryEntry de, int type = 0)
        {
            // Same mapping as the receipt mapper, except that the extra numeric keys share the
            // aliases of the cases they are grouped with. The BankAccount alias also depends on
            // type.
            switch (Convert.ToInt32(de.Key))
            {
                case (int)EStandardType.BuildItem:
                    return string.Format("o.{0} ", de.Value);
                case (int)EStandardType.ReceiveUnit:
                case 988:
                    return string.Format("b.{0}", de.Value);
                case (int)EStandardType.PayUnit:
                case 2273688:
                    return string.Format("c.{0}", de.Value);
                case (int)EStandardType.ContractArchives:
                    return string.Format("h.{0}", de.Value);
                case (int)EStandardType.ContractType:
                    return string.Format("l.{0}", de.Value);
                case (int)EStandardType.CostOrganization:
                    return string.Format("y.{0}", de.Value);
                case (int)EStandardType.BudgetSubject:
                    return string.Format("p.{0}", de.Value);
                case (int)EStandardType.BankAccount:
                    // The default type 0 qualifies with k; any other value switches to alias n, so
                    // the caller's query must define whichever alias it asks for.
                    if (type == 0)
                        return string.Format("k.{0}", de.Value);
                    else
                        return string.Format("n.{0}", de.Value);
                case (int)EStandardType.ShareCenterUnit:
                    return string.Format("s.{0}", de.Value);
                case (int)EStandardType.Currency:
                    return string.Format("cy.{0}", de.Value);
                case (int)EStandardType.FeiItem:
                case 2270614:
                    return string.Format("i.{0}", de.Value);
                case (int)EStandardType.CashFlowItem:
                    return string.Format("i.{0}", de.Value);
                default:
                    return "'' ";
            }
        }
        /// <summary>
        /// 取ShareCenterConfig中的如Currency之类的字段
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private static string GetBaseDataSelectPayBill(ShareCenterConfig config)
        {
            // Builds the payment-bill column list, resolving every entry through the
            // DictionaryEntry overload of this method. That overload knows fewer standard types
            // than the receipt mapper, so other keys come out as ''.
            Hashtable htbasedata = config.htbasedata;
            StringBuilder sb = new StringBuilder();
            #region MyRegion
            // The enum values and the bare numbers in this list must equal the case labels below;
            // a value with no matching case adds no column.
            ArrayList arr = new ArrayList();
            arr.Add((int)EBaseDataConfigType.Currency);
            arr.Add((int)EBaseDataConfigType.PayAccountCode);
            arr.Add((int)EBaseDataConfigType.PayBankAccount);
            arr.Add((int)EBaseDataConfigType.PayBankName);
            arr.Add(16);
                        
            arr.Add(18);
            arr.Add(19);
            arr.Add(20);
            arr.Add((int)EBaseDataConfigType.CostOrgCode);
            #endregion
            DictionaryEntry kvp;
            foreach (int i in arr)
            {
                // Cleared on each pass so that config numbers absent from htbasedata produce the
                // literal '' rather than a stale entry.
                kvp = new DictionaryEntry();
                if (htbasedata.ContainsKey(i))
                {
                    kvp = (DictionaryEntry)htbasedata[i];
                }
                switch (Convert.ToInt32(i))
                {
                    case 8:
                        sb.AppendFormat(",{0} as Currency", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 9:
                        sb.AppendFormat(",{0} as PayAccount", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 10:
                        sb.AppendFormat(",{0} as PayBankAccount", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 11:
                        sb.AppendFormat(",{0} as PayBankName", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 16:
                        sb.AppendFormat(",{0} as ItemName", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 18:
                        sb.AppendFormat(",{0} as CustNum", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 19:
                        sb.AppendFormat(",{0} as CustName", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 20:
                        sb.AppendFormat(",{0} as CustType", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    // CostOrgCode is the last column emitted, following the list order.
                    case 28:
                        sb.AppendFormat(",{0} as CostOrgCode", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the refund column list with the same case table and mapper as the payment bill.
        /// Its shorter list means only Currency, PayBankAccount, PayBankName, CustNum, CustName,
        /// CustType and CostOrgCode are produced, in that order.
        /// </summary>
        private static string GetBaseDataSelectRefundBill(ShareCenterConfig config)
        {
            Hashtable htbasedata = config.htbasedata;
            StringBuilder sb = new StringBuilder();
            #region MyRegion
            // Any change to this list changes which columns the refund query receives.
            ArrayList arr = new ArrayList();
            arr.Add((int)EBaseDataConfigType.Currency);
            arr.Add((int)EBaseDataConfigType.PayBankAccount);
            arr.Add((int)EBaseDataConfigType.PayBankName);
                        
            arr.Add(18);
            arr.Add(19);
            arr.Add(20);
            arr.Add((int)EBaseDataConfigType.CostOrgCode);
            #endregion
            DictionaryEntry kvp;
            foreach (int i in arr)
            {
                // Cleared each pass for the same reason as in the payment builder: a missing key
                // must give '', not the previous entry.
                kvp = new DictionaryEntry();
                if (htbasedata.ContainsKey(i))
                {
                    kvp = (DictionaryEntry)htbasedata[i];
                }
                switch (Convert.ToInt32(i))
                {
                    case 8:
                        sb.AppendFormat(",{0} as Currency", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 9:
                        sb.AppendFormat(",{0} as PayAccount", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 10:
                        sb.AppendFormat(",{0} as PayBankAccount", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 11:
                        sb.AppendFormat(",{0} as PayBankName", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 16:
                        sb.AppendFormat(",{0} as ItemName", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 18:
                        sb.AppendFormat(",{0} as CustNum", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 19:
                        sb.AppendFormat(",{0} as CustName", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 20:
                        sb.AppendFormat(",{0} as CustType", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                    case 28:
                        sb.AppendFormat(",{0} as CostOrgCode", kvp.Key == null ? "''" : GetBaseDataSelectPayBill(kvp));
                        break;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Maps a payment-side entry to a qualified column. BuildItem, BankAccount, ShareCenterUnit
        /// and Currency are matched by enum; the other recognised keys are matched by the literal
        /// numbers shown. Any other key, including standard types the receipt mapper knows, such as
        /// ContractArchives, yields ''.
        /// </summary>
        private static string GetBaseDataSelectPayBill(DictionaryEntry de)
        {
            switch (Convert.ToInt32(de.Key))
            {
                case (int)EStandardType.BuildItem:
                    return string.Format("o.{0} ", de.Value);
                case 988: //收款单位
                    return string.Format("b.{0}", de.Value);
                case 2273688: //付款方
                    return string.Format("c.{0}", de.Value);
                case (int)EStandardType.BankAccount:
                    return string.Format("k.{0}", de.Value);
                case (int)EStandardType.ShareCenterUnit:
                    return string.Format("s.{0}", de.Value);
                case (int)EStandardType.Currency:
                    return string.Format("cy.{0}", de.Value);
                case 2270614: //科目
                    return string.Format("i.{0}", de.Value);
                // This is the only key that resolves to alias ba, so the payment query must join a
                // table under that alias when this key is configured.
                case 2273951:
                    return string.Format("ba.{0}", de.Value);
                // Unrecognised keys still produce a valid SELECT term, so an unexpected config
                // entry blanks the column instead of breaking the statement.
                default:
                    return "'' ";
            }
        }
        /// <summary>
        /// 根据业务类型，返回对应的SQL语句
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="OrgID"></param>
        /// <param name="config"></param>
        /// <param name="EntityID"></param>
        /// <param name="arrbills"></param>
        /// <returns></returns>
        public static string GetPayTransSql(ObjectContext objContext, int OrgID, ShareCenterConfig config, int EntityID, ArrayList arrbills)
        {
            // Forwards to the overload that takes an extra bool argument, always passing true.
            return GetPayTransSql(objContext, OrgID, config, EntityID, arrbills, true);
        }
    }
}
