/*
 * Turns billing records into accounting vouchers, posts them to an external voucher web service
 * and marks the bills that were accepted. TransVoucher loads a settings object. GetVoucherData
 * then has GetNCData pick the SQL builder for the entity ID, runs that query through GetData, and
 * hands the DataTable to the matching NCFunc converter, which yields NCVoucher objects. When
 * isTrans is true each voucher is sent, and the bill IDs of accepted vouchers become IsTrans=1
 * updates that run as one batch at the end. Every SQL builder selects only rows with isTrans=0 and
 * filters either by the given bill IDs or, with none given, by a one-month window from the
 * organization's current period start.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections;
using System.Xml.Serialization;
using System.Web.Services;
using System.Globalization;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Common.Enum;
using Jallevex.Common;
using System.Reflection;
using Jallevex.ExtendPort.Data.NCService;
using Newtonsoft.Json;
using Jallevex.ExtendPort.Data.ShareCenter;
using Jallevex.DAL;
namespace Jallevex.ExtendPort.Data.NC
{
    /// <summary>
    /// Builds on RuntimeBusiLogic, whose Context supplies the object context and the connection
    /// string that every query and update in this class uses.
    /// </summary>
    public class NCVoucherData : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// 凭证转换逻辑
        /// </summary>
        public Hashtable TransVoucher(int EntityID, int SetID, ArrayList arrBills, bool isTrans)
        {
            // Passes OrgID 0. OrgID only matters when arrBills is null: the SQL builders then ask
            // NCVoucherTimer for the period of organization 0 and filter on o.ID = 0.
            return TransVoucher(EntityID, SetID, arrBills, isTrans, 0);
        }
        /// <summary>
        /// Returns a Hashtable with six keys: SuccessNum and ErrorNum count bills, VoucherNum
        /// counts accepted vouchers, ErrorMessage joins the service messages for rejected vouchers,
        /// and XML and VoucherKey are parallel lists holding each voucher's payload and Pk_voucher
        /// in the same order. With isTrans false nothing is sent or updated and only XML and
        /// VoucherKey are filled.
        /// </summary>
        public Hashtable TransVoucher(int EntityID, int SetID, ArrayList arrBills, bool isTrans,int OrgID)
        {
            // Loads the settings record (entity type 2272994) by SetID. Its Url, isSummary,
            // isTaxAmount, isLateFee and isRedUnion properties and its related EASDataExportRuleID
            // object steer both voucher building and sending.
            EntityObject eoset = EntityObjectFactory.GetInstance(Context, 2272994).FindObject(SetID);
            // Vouchers are built before the service is contacted. A failure while querying or
            // converting reaches the caller as an exception whose message starts with the
            // export-failure prefix set in GetVoucherData. An entity ID that GetNCData does not
            // handle yields an empty list.
            List<NCVoucher> list = GetVoucherData(EntityID, eoset, arrBills,OrgID);
            Hashtable ht = new Hashtable();
            int iErrorCount = 0;
            int iSuccessCount = 0;
            // A new service proxy is created for each call. Its Url is taken from the settings
            // record, so each settings set can target its own endpoint.
            INCVoucherService ser = new INCVoucherService();
            ser.Url = eoset.GetProperty("Url").ToString();
            // Writes the settings object's text and the endpoint URL to the "nclog" log before any
            // voucher is sent.
            BaseFunc.WriteLog("nclog", eoset.ToString()+" "+ser.Url);
            // sb gathers the UPDATE statements for accepted bills and sbmsg gathers the messages
            // of rejected vouchers. linqStr and linqkey grow together, one entry per voucher, so
            // index i in both refers to the same voucher.
            StringBuilder sb = new StringBuilder();
            StringBuilder sbmsg = new StringBuilder();
            ArrayList linqStr = new ArrayList();
            ArrayList linqkey = new ArrayList();
            // Counts accepted vouchers, whereas iSuccessCount counts the bills inside them.
            int voucherNum = 0;
            // With a null list the loop and the batch update are skipped, and the result still
            // carries zero counts and empty lists.
            if (list != null)
            {
                try
                {
                foreach (NCVoucher item in list)
                {
                    // With isTrans false the loop only records payloads and keys. No service call
                    // is made and no bill is marked.
                    if (isTrans)
                    {
                        // Sends the voucher's ToString() text as the document, with two empty
                        // strings for the remaining arguments. The returned text is parsed by
                        // NCVoucherResult.FromXML, and IsSuccess decides whether the bills get
                        // marked.
                        string ret = ser.disGHVoucherData(item.ToString(), "", "");
                        NCVoucherResult re = NCVoucherResult.FromXML(ret);
                        // Logs the parsed result serialized as JSON, so the log shows both
                        // accepted and rejected responses.
                        BaseFunc.WriteLog("nclog", eoset.ToString() + " "+JsonConvert.SerializeObject(re));
                        if (re.IsSuccess)
                        {
                            // Every bill merged into an accepted voucher gets its own UPDATE. For
                            // example, a voucher whose LstBillID is {5, 9} adds two statements,
                            // raises iSuccessCount by 2 and raises voucherNum by 1.
                            foreach (int id in item.LstBillID)
                            {
                                // The table name comes from GetTableNameByEntityID. The IDs are
                                // integers from LstBillID, formatted straight into the statement
                                // text.
                                sb.AppendLine(string.Format("update {0} set IsTrans=1 where id = {1};", GetTableNameByEntityID(EntityID), id));
                                int y = 0;
                                int p = 0;
                                // IsSplitTable fills p through the ref argument, and p is used as
                                // the suffix of a partition table. y is filled too but is not read
                                // here.
                                if (BaseFunc.IsSplitTable(this.Context, EntityID, ref y, ref p))
                                {
                                    // For split tables the same row is also marked in the
                                    // "_PrevYear" table and in the table named with suffix p. For
                                    // example, p = 3 on the cash journal entity also updates
                                    // jzCashJnl_PrevYear and jzCashJnl_3.
                                    sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", GetTableNameByEntityID(EntityID) + "_PrevYear", id));
                                    sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", GetTableNameByEntityID(EntityID) + "_" + p, id));
                                }
                            }
                            // Adds the number of bills in the voucher, not 1, so SuccessNum plus
                            // ErrorNum equals the number of bills that were sent.
                            iSuccessCount += item.LstBillID.Count;
                            voucherNum += 1;
                        }
                        else
                        {
                            // Bills of a rejected voucher are not marked and stay at isTrans=0.
                            // Because every query filters on isTrans=0, they are selected again on
                            // the next run.
                            iErrorCount += item.LstBillID.Count;
                            sbmsg.AppendLine(re.Message);
                        }
                        // The payload and key are recorded whether the service accepted or
                        // rejected the voucher, so callers can match each message to its voucher.
                        linqStr.Add(item.ToString());
                        linqkey.Add(item.Pk_voucher);
                    }
                    else
                    {
                        // In preview mode the payloads and keys are recorded in the same order as
                        // the list.
                        linqStr.Add(item.ToString());
                        linqkey.Add(item.Pk_voucher);
                    }
                }
                }
                finally
                {
                // All IsTrans updates run as one batch, once the loop ends. If the service call
                // throws partway through the loop, bills already accepted are still marked.
                if (isTrans && sb.Length > 0)
                {
                    // All gathered statements run as one command text on Context.ConnectionString.
                    // Either they all reach the database in one round trip, or none do if the call
                    // fails.
                    SqlNativeQuery sqnq = new SqlNativeQuery();
                    NativeQueryCommand nqc = new NativeQueryCommand();
                    nqc.CommandText = sb.ToString();
                    sqnq.ExecuteNonQuery(Context.ConnectionString, nqc);
                }
                }
            }
            // Counts and messages reflect only what the loop reached. If a service call throws,
            // the exception leaves the method after the finally block runs and this Hashtable is
            // never returned.
            ht["SuccessNum"] = iSuccessCount;
            ht["ErrorNum"] = iErrorCount;
            ht["VoucherNum"] = voucherNum;
            ht["ErrorMessage"] = sbmsg.ToString();
            ht["XML"] = linqStr;
            ht["VoucherKey"] = linqkey;
            return ht;
        }
        /// <summary>
        /// 获取单据表名称
        /// </summary>
        private string GetTableNameByEntityID(int entityID)
        {
            // The name stays empty for any entity ID that no case below matches.
            string name = "";
            // Maps entity ID constants to their base table names. The only caller shown is the
            // IsTrans marking in TransVoucher, which adds the "_PrevYear" and partition suffixes
            // to these names.
            switch (entityID)
            {
                case Jallevex.Core.Entities.Jallevex_Foregift:
                    name = "jzForegift";
                    break;
                case Jallevex.Core.Entities.Jallevex_BankJnl:
                    name = "jzBankJnl";
                    break;
                case Jallevex.Core.Entities.Jallevex_CashJnl:
                    name = "jzCashJnl";
                    break;
                case Jallevex.Core.Entities.Jallevex_Refundment:
                    name = "jzRefundment";
                    break;
                case Jallevex.Core.Entities.Jallevex_PreJnl:
                    name = "jzPreJnl";
                    break;
                // This constant has no branch in GetNCData, so TransVoucher never builds vouchers
                // for it and this mapping is not reached through that path.
                case Jallevex.Core.Entities.jzPreJnlOffset:
                    name = "jzPreJnlOffset";
                    break;
                case Jallevex.Core.Entities.Jallevex_OtherCashJnl:
                    name = "jzOtherCashJnl";
                    break;
                case Jallevex.Core.Entities.Jallevex_OtherPay:
                    name = "jzOtherPay";
                    break;
                case Jallevex.Core.Entities.Jallevex_ForgiftRefund:
                    name = "jzForgiftRefund";
                    break;
                case Jallevex.Core.Entities.Jallevex_PreJnlGeneralTollItem:
                    name = "jzPreJnlGeneralTollItem";
                    break;
                case Jallevex.Core.Entities.Jallevex_PreJnlMeterTollItem:
                    name = "jzPreJnlMeterTollItem";
                    break;
                case Jallevex.Core.Entities.Jallevex_PreJnlTempTollItem:
                    name = "jzPreJnlTempTollItem";
                    break;
                case Jallevex.Core.Entities.Jallevex_GeneralToll:
                    name = "jzGeneralToll";
                    break;
                case Jallevex.Core.Entities.Jallevex_MeterToll:
                    name = "jzMeterToll";
                    break;
                case Jallevex.Core.Entities.Jallevex_TempToll:
                    name = "jzTempToll";
                    break;

            }
            return name;
        }
        /// <summary>
        /// Loads the entity objects whose ID is in arrBills with a single InValuesQualifier query.
        /// It is used by the three-argument GetVoucherData overload, which builds vouchers from
        /// entity objects instead of SQL rows.
        /// </summary>
        protected EntityObjectList GetVoucherEntity(int EntityID, ArrayList arrBills)
        {
            InValuesQualifier iq = new InValuesQualifier("ID", arrBills);
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(Context, EntityID);
            // Both fetch flags are combined with a bitwise OR, so the factory gets IndividualFetch
            // and NormalFetch together.
            eof.BatchFetchMode = BatchFetchMode.IndividualFetch|BatchFetchMode.NormalFetch;
            return eof.Find(iq);
        }
        /// <summary>
        /// Runs the entity's query, reads the scheme data and the optional export rule from the
        /// settings record, then dispatches to the NCFunc converter for the entity group. Every
        /// converter receives the same four boolean flags from the settings record.
        /// </summary>
        private List<NCVoucher> GetVoucherData(int EntityID, EntityObject eoset, ArrayList arrBills, int OrgID)
        {
            try {
                // dt is null only when GetNCData has no branch for EntityID. In that case an empty
                // list is returned, so TransVoucher reports zero counts.
                DataTable dt = GetNCData(EntityID, arrBills, OrgID);
                if (dt == null)
                {
                    return new List<NCVoucher>();
                }
                // NCFunc.GetNCSchemeData reads the scheme data from the settings record. The same
                // Hashtable is passed to whichever converter the switch below selects.
                Hashtable ht = NCFunc.GetNCSchemeData(eoset);
                VoucherExportRule exportrule = null;
                // The export rule is optional. With no related EASDataExportRuleID object, the
                // converters receive a null exportrule.
                EntityObject rule = eoset.GetRelatedObject("EASDataExportRuleID");
                if (rule != null)
                {
                    exportrule = VoucherTrans.GetExportRule(rule);
                }
                // The branches mirror those in GetNCData. Each casts the settings properties
                // directly to bool, so a missing or non-bool value throws, and the catch below
                // rewraps that exception.
                switch (EntityID)
                {
                    // The three toll entity types share one converter, because their queries
                    // return the same column set.
                    case Entities.Jallevex_GeneralToll://收租
                    case Entities.Jallevex_MeterToll:
                    case Entities.Jallevex_TempToll:
                        return NCFunc.GetNCTollVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule);
                    // The three journal entity types share one converter, which also receives
                    // EntityID because the cash, bank and other-cash queries return different
                    // columns (for example isToll and TollID appear only in the cash query).
                    case Entities.Jallevex_CashJnl://日记账收据
                    case Entities.Jallevex_BankJnl:
                    case Entities.Jallevex_OtherCashJnl:
                        return NCFunc.GetNCJnlVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule,EntityID);
                    // Prepaid receipts convert rows that come from GetPreJnlSQL, one row per
                    // prepaid toll item line.
                    case Entities.Jallevex_PreJnl://预收单
                        return NCFunc.GetNCPreJnlVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule);
                    // Refund receipts convert rows that come from GetRefundJnlSQL, one row per
                    // refunded toll item.
                    case Entities.Jallevex_Refundment://预退收据
                        return NCFunc.GetNCPreRefundVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule);
                    // Other-pay bills convert rows that come from GetOtherPaySQL, where the
                    // customer is a text column and the currency is blank.
                    case Entities.Jallevex_OtherPay:
                        return NCFunc.GetNCOtherPayVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule);
                    // Deposit receipts convert rows that come from GetForegiftJnlSQL, one row per
                    // deposit detail line.
                    case Entities.Jallevex_Foregift://租赁保证金
                        return NCFunc.GetNCForegiftVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule);
                    // Deposit refunds convert rows that come from GetForegiftRefundSQL, one row
                    // per refund detail line.
                    case Entities.Jallevex_ForgiftRefund://租赁保退费
                        return NCFunc.GetNCForegiftRfdVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule);
                    // The three prepaid offset item types share one converter and one SQL builder,
                    // GetCancelSQL, which switches tables by entity ID.
                    case Entities.Jallevex_PreJnlGeneralTollItem://预收冲抵类型
                    case Entities.Jallevex_PreJnlMeterTollItem:
                    case Entities.Jallevex_PreJnlTempTollItem:
                        return NCFunc.GetNCCancelVoucher(Context, ht, dt, (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                           , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"), exportrule);

                }
            }
            catch (Exception ex)
            {
                // Only the original message is kept, behind the export-failure prefix. The
                // original exception is not attached as the inner exception, so its type and stack
                // trace are lost to the caller.
                throw new Exception("导出失败：" + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Passes the SQL through BaseFunc.GetViewSql with the same context before running it, then
        /// returns the resulting DataTable from the context's data store.
        /// </summary>
        private static DataTable GetData(ObjectContext objContext, string strSql)
        {
            NativeQueryCommand nqc = new NativeQueryCommand();
            strSql = strSql = BaseFunc.GetViewSql(objContext, strSql);
            nqc.CommandText = strSql;
            return objContext.GetDataTableFromDataStore(nqc);
        }
        /// <summary>
        /// Converts each ID to a 64-bit integer with the invariant culture and joins the results
        /// with commas. For example, the items 12, "34" and 56L become "12,34,56". An item that
        /// cannot be converted throws before any SQL is built, and an empty list gives an empty
        /// string.
        /// </summary>
        private static string JoinBillIDs(ArrayList arrBills)
        {
            List<string> ids = new List<string>();
            foreach (object id in arrBills)
            {
                ids.Add(Convert.ToInt64(id, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(",", ids.ToArray());
        }
        /// <summary>
        /// Picks the SQL builder for the entity ID and runs its query through GetData. Entity IDs
        /// without a case return null, which GetVoucherData turns into an empty voucher list.
        /// </summary>
        private DataTable GetNCData(int EntityID, ArrayList arrBills, int OrgID)
        {
            switch (EntityID)
            {
                case Entities.Jallevex_GeneralToll://收租
                    return GetData(Context, GetGeneralTollSQL(EntityID, arrBills, OrgID));
                case Entities.Jallevex_MeterToll://收电
                    return GetData(Context, GetMeterTollSQL(EntityID, arrBills, OrgID));
                case Entities.Jallevex_TempToll://临时收费
                    return GetData(Context, GetTempTollSQL(EntityID, arrBills, OrgID));

                case Jallevex.Core.Entities.Jallevex_CashJnl://日记账收据
                    return GetData(Context, GetCashJnlSQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_BankJnl:
                    return GetData(Context, GetBankJnlSQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_PreJnl://预收单
                    return GetData(Context, GetPreJnlSQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_OtherCashJnl://杂项收款
                    return GetData(Context, GetOtherJnlSQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_Refundment://预退收据
                    return GetData(Context, GetRefundJnlSQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_Foregift://租赁保证金
                    return GetData(Context, GetForegiftJnlSQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_ForgiftRefund://租赁保退费
                    return GetData(Context, GetForegiftRefundSQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_OtherPay://杂项出纳预收款
                    return GetData(Context, GetOtherPaySQL(EntityID, arrBills, OrgID));
                case Jallevex.Core.Entities.Jallevex_PreJnlGeneralTollItem:
                case Jallevex.Core.Entities.Jallevex_PreJnlMeterTollItem:
                case Jallevex.Core.Entities.Jallevex_PreJnlTempTollItem:
                    return GetData(Context, GetCancelSQL(EntityID, arrBills, OrgID));
                default:
                    break;
            }
            return null;
        }
        /// <summary>
        /// Like every builder below, it takes one of two filter paths. A non-null arrBills, even an
        /// empty one, filters on the given IDs. A null arrBills asks NCVoucherTimer for the
        /// organization's current period start and keeps rows from that day up to, but not
        /// including, the same day one month later.
        /// </summary>
        private string GetCancelSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                // Dates are written as yyyy-MM-dd literals. The organization filter goes through
                // o, which is joined through the customer of the prepaid receipt, so rows without
                // a customer drop out of this path.
                strWhere = string.Format(" and a.IncomeDate>='{0}' and a.IncomeDate<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"),OrgID);
            }
            // Defaults to the general toll tables. The temp and meter entity IDs overwrite all
            // three names below, and any other ID keeps the general toll tables.
            string tablename = "jzPreJnlGeneralTollItem";
            string tolltablename = "jzGeneralToll";
            string tollColumn = "GeneralTollID";
            if(EntityID==Entities.Jallevex_PreJnlTempTollItem)
            {
                tablename = "jzPreJnlTempTollItem";
                tolltablename = "jzTempToll";
                tollColumn = "TempTollID";
            }
            if (EntityID == Entities.Jallevex_PreJnlMeterTollItem)
            {
                tablename = "jzPreJnlMeterTollItem";
                tolltablename = "jzMeterToll";
                tollColumn = "MeterTollID";
            }
            // Unlike the other builders, BillType is the EntityID itself ({4}). IsToll compares
            // Year*12+Month values. For example, a ShouldTollDate in month 11 of year Y against an
            // IncomeDate in month 2 of year Y+1 gives Y*12+11 < Y*12+14, so IsToll is 1. TollTrans
            // exposes the linked toll bill's own isTrans. There is no CheckID filter here.
            string strSql = string.Format(@"  select {4} as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer
,a.Amount as Amount,x.TaxRate,a.TaxAmount,a.LateFee,x.ShouldTollDate,x.CalcStartDate,x.CalcEndDate,a.IncomeDate as Date,a.IncomeDate as RecDate,d.BillNo
,o.Name as Org,s.Name as SysUser,Year(a.IncomeDate) as Year,Month(a.IncomeDate) as Period,d.InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID 
 
,d.SettleTypeID,p.Name as SettleType,isnull(d.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount,d.TransNo,h.Address
,s.ID as SysUserID,cy.Number as Currency,d.ExchangeRate,d.isPreTax,case when Year(x.ShouldTollDate)*12+Month(x.ShouldTollDate)<Year(a.IncomeDate)*12+Month(a.IncomeDate) then 1 else 0 end as IsToll
,x.isTrans as TollTrans

 from {1}  
a left join {2} x on a.{3}=x.ID
left join jzPreJnl d on a.PreJnlID=d.ID
left join jzHouse h on x.HouseID=h.Id
                              left join jzCustomer c on d.CustomerID=c.ID
                              left join jzTollItem i on x.TollItemID=i.ID
                              left join jzSysUser s on d.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on d.SettleTypeID=p.id
                              left join jzSettleAccount n on d.SettleAccountID=n.ID
                              left join jzCurrency cy on d.CurrencyID=cy.id
where 1=1 and a.Amount<>0    and a.isTrans=0  {0}
 ", strWhere,tablename,tolltablename,tollColumn,EntityID);

            return strSql;
        }
        /// <summary>
        /// The organization is joined straight from a.OrganizationID rather than through a
        /// customer. The customer is a text column, so CustomerID is 0. Currency is blank and
        /// ExchangeRate is 1 in every row, and the toll item name comes from jzPayItem.
        /// </summary>
        private string GetOtherPaySQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 2270163. Only rows with a non-zero amount and CheckID > 0
            // are selected.
            string strSql = string.Format(@"select 2270163 as BillType,a.ID as BillID,i.Name as TollItem,isNull(h.Number,'') as House,a.Customer
,a.Amount as Amount,a.Date as Date,a.Date as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(Date) as Year,Month(Date) as Period,a.InvoiceNO as InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,0 as CustomerID
  
,a.SettleTypeID as SettleTypeID,p.Name as SettleType,0 as SettleAccountID ,'' as SettleAccount,'' as TransNo,h.Address
,s.ID as SysUserID,'' as Currency,1 as ExchangeRate

 from  jzOtherPay a   
left join jzHouse h on a.HouseID=h.Id                           
                              left join jzPayItem i on a.PayItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on a.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                           
  left join jzSettleType p on a.SettleTypeID=p.id
                           
 
                              
where 1=1    and a.Amount<>0 and a.CheckID>0 and a.isTrans=0  {0}

", strWhere);
            return strSql;
        }
        /// <summary>
        /// Produces one row per refund detail, with Amount taken from the detail's RefundAmount.
        /// House, customer, currency and exchange rate come from the original deposit e, and the
        /// toll item comes from the deposit detail l that the refund detail points to.
        /// </summary>
        private string GetForegiftRefundSQL(int EntityID, ArrayList arrBills, int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                // The period path filters on RefundDate, which also supplies Date, Year and
                // Period. RecDate comes from a.Date instead.
                strWhere = string.Format(" and a.RefundDate>='{0}' and a.RefundDate<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 965. Rows with a zero RefundAmount on the detail line are
            // dropped, even when other lines of the same refund are kept.
            string strSql = string.Format(@"select 965 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer
,d.RefundAmount as Amount,a.RefundDate as Date,a.Date as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(RefundDate) as Year,Month(RefundDate) as Period,a.InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID
  
,a.SettleTypeID as SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount,a.TransNo,h.Address
,s.ID as SysUserID,cy.Number as Currency,e.ExchangeRate

 from  jzForgiftRefund a left join jzForgiftRefundDetail  d on a.ID=d.ForgiftRefundID
left join jzForegift e on a.ForegiftID=e.ID
left join jzForgiftDetail l on d.ForgiftDetailID=l.id 
left join jzHouse h on e.HouseID=h.Id
                              left join jzCustomer c on e.CustomerID=c.ID
                              left join jzForegiftItem i on l.ForegiftItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                           
  left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
 left join jzCurrency cy on e.CurrencyID=cy.id
                              
where 1=1    and d.RefundAmount<>0 and a.CheckID>0 and a.isTrans=0  {0}

", strWhere);
            return strSql;
        }
        /// <summary>
        /// Produces one row per deposit detail line, with Amount taken from the line. ReceivedDate
        /// drives Date, Year, Period and the period filter, while RecDate comes from ReceDate.
        /// </summary>
        private string GetForegiftJnlSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.ReceivedDate>='{0}' and a.ReceivedDate<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 468. The extra columns jiaokMan and ReciveMan (the employee
            // name, or empty when there is none) appear only in this query.
            string strSql = string.Format(@"select 468 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer
,d.Amount as Amount,a.ReceivedDate as Date,a.ReceDate as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(ReceivedDate) as Year,Month(ReceivedDate) as Period,a.InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID 

,a.ReceiveSettleTypeID as SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount,a.TransNo,h.Address
,a.jiaokMan,isnull(e.Name,'') as ReciveMan,s.ID as SysUserID,cy.Number as Currency,a.ExchangeRate
 from  jzForegift a left join jzForgiftDetail  d on a.ID=d.ForegiftID 
left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzForegiftItem i on d.ForegiftItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzEmployee e on a.EmployeeID=e.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID                        
  left join jzSettleType p on a.ReceiveSettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
   left join jzCurrency cy on a.CurrencyID=cy.id
                            
where 1=1    and d.amount<>0 and a.CheckID>0 and a.isTrans=0  {0}


", strWhere);
            return strSql;
        }
        /// <summary>
        /// Goes two levels down, from refund to detail to toll item detail, so a refund yields one
        /// row per refunded toll item with Amount and TaxAmount from e. The house, the prepaid bill
        /// number and isPreTax come from the prepaid receipt r, and JnlAmount carries the refund
        /// header amount.
        /// </summary>
        private string GetRefundJnlSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 544. This query has no non-zero amount filter, only CheckID
            // > 0 and isTrans = 0.
            string strSql = string.Format(@" select 544 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer
,e.Amount as Amount,e.TaxAmount,r.TaxRate,a.Date as Date,Refund as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(a.Date) as Year,Month(a.Date) as Period,a.InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID 
 ,a.SettleTypeID,p.Name as SettleType,isnull(a.SettleAccountID,0) as SettleAccountID ,isnull(n.Name,'') as SettleAccount,a.TransNo,a.Amount as JnlAmount,h.Address
,r.Billno as PreJnlBillno,r.isPreTax
,s.ID as SysUserID,cy.Number as Currency,a.ExchangeRate,a.isTax
 from  jzRefundment a  left join jzRefundmentDetail d on d.RefundmentID=a.ID
left join jzRefundmentTollItemDetail e on d.ID=e.RefundmentDetailID
left join jzPrejnl r on d.PreJnlID=r.ID
left join jzPrjJnlTollItem l on e.PrjJnlTollItemID=l.id
left join jzHouse h on r.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on l.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
   left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
   left join jzCurrency cy on a.CurrencyID=cy.id
                           
where 1=1  and a.CheckID>0 and a.isTrans=0  {0}

", strWhere);
            return strSql;
        }
        /// <summary>
        /// The organization is joined directly from the bill. The customer is a text column and
        /// CustomerID is 0, LateFee is 0, and all date columns except RecDate repeat a.Date.
        /// InvoiceNumber is filled from CheckNo.
        /// </summary>
        private string GetOtherJnlSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 993. JnlAmount equals Amount, because the bill has no detail
            // lines.
            string strSql = string.Format(@"  select 993 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,a.Customer as Customer
,a.Amount as Amount,a.TaxRate,a.TaxAmount,0 as LateFee,a.Date as ShouldTollDate,a.Date as CalcStartDate,a.Date as CalcEndDate,a.Date as Date,a.ReceDate as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(a.Date) as Year,Month(a.Date) as Period,a.CheckNo as InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID
,0 as CustomerID  
,a.SettleTypeID,p.Name as SettleType,isnull(a.SettleAccountID,0) as SettleAccountID ,isnull(n.Name,'') as SettleAccount,a.TransNo,a.Amount as JnlAmount
,h.Address,s.ID as SysUserID,cy.Number as Currency,a.ExchangeRate
 from  jzOtherCashJnl a   
left join jzHouse h on a.HouseID=h.Id
                           
                              left join jzTollItem i on a.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on a.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
   left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
   left join jzCurrency cy on a.CurrencyID=cy.id
where 1=1  and a.CheckID>0 and a.isTrans=0   {0}
 

", strWhere);
            return strSql;
        }
        /// <summary>
        /// Produces one row per prepaid toll item line d, with Amount, TaxRate and TaxAmount from
        /// the line and JnlAmount from the header. ShouldTollDate repeats the receipt date, and
        /// LateFee is 0.
        /// </summary>
        private string GetPreJnlSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 746. There is no amount filter, so zero-amount prepaid
            // receipts with a CheckID are still selected.
            string strSql = string.Format(
@"select 746 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer
,d.Amount as Amount,d.TaxRate,d.TaxAmount,0 as LateFee,a.Date as ShouldTollDate,a.BeginDate,a.EndDate,a.Date as Date,a.ReceDate as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(Date) as Year,Month(Date) as Period,a.InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID
,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount,a.TransNo,a.Amount as JnlAmount
,h.Address,s.ID as SysUserID,cy.Number as Currency,a.ExchangeRate
 from  jzPreJnl a left join jzPrjJnlTollItem  d on a.ID=d.PreJnlID 
left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                            
  left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
  left join jzCurrency cy on a.CurrencyID=cy.id
                            
where 1=1    and a.CheckID>0 and a.isTrans=0  {0}

", strWhere);
            return strSql;
        }
        /// <summary>
        /// The derived table d combines the general, meter and temp toll item lines with UNION ALL,
        /// so one bank journal yields one row per paid toll line. The filter d.BankJnlID &gt; 0
        /// drops journals that have no item rows, because the left join leaves those columns null.
        /// </summary>
        private string GetBankJnlSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 425. The non-zero amount filter checks the journal header
            // amount, not the line amounts.
            string strSql = string.Format(@"
 select 425 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer
,d.Amount as Amount,d.TaxRate,d.LateFee,d.TaxAmount,d.ShouldTollDate,d.CalcStartDate,d.CalcEndDate,a.Date as Date,a.Date as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(Date) as Year,Month(Date) as Period,a.InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID 

,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'')  as SettleAccount,a.TransNo,a.Amount as JnlAmount
,h.Address,s.ID as SysUserID,cy.Number as Currency,a.ExchangeRate
 from  jzBankJnl a left join (
select  BankJnlID,HouseID,a.Amount,b.TaxRate,a.LateFee,a.TaxAmount,TollItemID,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate from jzBankJnlGeneralTollItem  a left join jzGeneralToll b on a.GeneralTollID=b.ID    
union all
select BankJnlID,HouseID,a.Amount,TaxRate,a.LateFee,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate  from jzBankJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
union all
select BankJnlID,HouseID,a.Amount,TaxRate,a.LateFee,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate from jzBankJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
 
) d on a.ID=d.BankJnlID 
left join jzHouse h on d.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
  left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                              left join jzCurrency cy on a.CurrencyID=cy.id
where 1=1 and a.Amount<>0  and a.CheckID>0 and a.isTrans=0 and d.BankJnlID >0 {0}
", strWhere);
            return strSql;
        }
        /// <summary>
        /// Each line is classified in d by comparing Year*12+Month of ShouldTollDate and
        /// IncomeDate: 1 when earlier, 2 when later, 0 when in the same month. The outer isToll
        /// then overrides this with 2 when ShouldTollDate falls in a later month than the journal
        /// date a.Date. TollID is set only for general toll lines, while meter and temp lines give
        /// 0.
        /// </summary>
        private string GetCashJnlSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 424. Example for isToll: a line due in month 5, paid by
            // IncomeDate in month 4, on a journal dated in month 4 of the same year gives inner 2
            // and outer 2. The same line on a journal dated in month 6 keeps the inner value 2.
            string strSql = string.Format(@"
 select 424 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer
,d.Amount as Amount,d.TaxRate,d.LateFee,d.TaxAmount,d.ShouldTollDate,d.CalcStartDate,d.CalcEndDate,a.Date as Date,a.ReceDate as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(Date) as Year,Month(Date) as Period,a.InvoiceNumber
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID
,a.SettleTypeID,p.Name as SettleType,isnull(a.SettleAccountID,0) as SettleAccountID ,isnull(n.Name,'') as SettleAccount,a.TransNo,a.Amount as JnlAmount
,h.Address,s.ID as SysUserID,cy.Number as Currency,a.ExchangeRate,case when Year(d.ShouldTollDate)*12+Month(d.ShouldTollDate)>Year(a.date)*12+Month(a.date)  then 2 else  d.isToll end as isToll
,d.isTrans as TollTrans,d.TollID
 from  jzCashJnl a left join (
select  cashJnlID,HouseID,a.Amount,b.TaxRate,a.LateFee,a.TaxAmount,TollItemID,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,b.ID as TollID
,case when Year(b.ShouldTollDate)*12+Month(b.ShouldTollDate)<Year(a.IncomeDate)*12+Month(a.IncomeDate) then 1 
      when Year(b.ShouldTollDate)*12+Month(b.ShouldTollDate)>Year(a.IncomeDate)*12+Month(a.IncomeDate) then 2
else 0 end as IsToll
,b.isTrans  from jzCashJnlGeneralTollItem  a left join jzGeneralToll b on a.GeneralTollID=b.ID   
union all
select CashjnlID,HouseID,a.Amount,TaxRate,a.LateFee,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,0 as TollID
,case when Year(b.ShouldTollDate)*12+Month(b.ShouldTollDate)<Year(a.IncomeDate)*12+Month(a.IncomeDate) then 1 
      when Year(b.ShouldTollDate)*12+Month(b.ShouldTollDate)>Year(a.IncomeDate)*12+Month(a.IncomeDate) then 2
else 0 end as IsToll
,b.isTrans  from jzCashJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
union all
select CashJnlID,HouseID,a.Amount,TaxRate,a.LateFee,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,0 as TollID
,case when Year(b.ShouldTollDate)*12+Month(b.ShouldTollDate)<Year(a.IncomeDate)*12+Month(a.IncomeDate) then 1 
      when Year(b.ShouldTollDate)*12+Month(b.ShouldTollDate)>Year(a.IncomeDate)*12+Month(a.IncomeDate) then 2
else 0 end as IsToll
,b.isTrans from jzcashJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
 
) d on a.ID=d.CashJnlID 
left join jzHouse h on d.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID

   left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
    left join jzCurrency cy on a.CurrencyID=cy.id
                         
where 1=1  and a.CheckID>0 and a.isTrans=0 and d.cashJnlID >0  {0}
", strWhere);
            return strSql;
        }
        /// <summary>
        /// The toll builders filter the period window on ShouldTollDate and take Amount from
        /// ActualAmount. SettleAccountID and SettleTypeID are 0, and no InvoiceNumber column is
        /// produced.
        /// </summary>
        private string GetTempTollSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.ShouldTollDate>='{0}' and a.ShouldTollDate<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 604. This query differs from the meter and general toll
            // queries only in the source table and this literal.
            string strSql = string.Format(@"select 604 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer 
,a.ActualAmount as Amount,a.TaxRate,a.TaxAmount,a.CalcStartDate,a.CalcEndDate,a.ShouldTollDate as Date,a.ShouldTollDate as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(ShouldTollDate) as Year,Month(ShouldTollDate) as Period
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID
,0 as SettleAccountID,0 as SettleTypeID,h.Address,cy.Number as Currency,a.ExchangeRate,s.id as SysUserID
 from jzTempToll a left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on a.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
    left join jzCurrency cy on a.CurrencyID=cy.id
 where 1=1  {0}  and a.isTrans=0 and a.ActualAmount<>0 and a.CheckID>0
", strWhere);
            return strSql;
        }
        /// <summary>
        /// Same shape as the temp toll builder, reading jzMeterToll, with the CheckID &gt; 0,
        /// isTrans = 0 and non-zero ActualAmount filters.
        /// </summary>
        private string GetMeterTollSQL(int EntityID, ArrayList arrBills,int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.ShouldTollDate>='{0}' and a.ShouldTollDate<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 602. The organization is reached through the customer, so in
            // the period path bills without a customer are left out.
            string strSql = string.Format(@"select 602 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer 
,a.ActualAmount as Amount,a.TaxRate,a.TaxAmount,a.CalcStartDate,a.CalcEndDate,a.ShouldTollDate as Date,a.ShouldTollDate as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(ShouldTollDate) as Year,Month(ShouldTollDate) as Period
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID
,0 as SettleAccountID,0 as SettleTypeID,h.Address,cy.Number as Currency,a.ExchangeRate,s.id as SysUserID
 from jzMeterToll a left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on a.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzCurrency cy on a.CurrencyID=cy.id
 where 1=1  {0}  and a.isTrans=0 and a.ActualAmount<>0 and a.CheckID>0
", strWhere);
            return strSql;
        }
        /// <summary>
        /// Same shape as the other toll builders, reading jzGeneralToll. In the period path it
        /// keeps bills due from the period start up to one month later, exclusive.
        /// </summary>
        private string GetGeneralTollSQL(int EntityID, ArrayList arrBills, int OrgID)
        {
            string strWhere = "";
            if (arrBills != null)
            {
                strWhere = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
            {
                DateTime date = NCVoucherTimer.GetCurPeriodBeginDate(Context, OrgID);
                strWhere = string.Format(" and a.ShouldTollDate>='{0}' and a.ShouldTollDate<'{1}' and o.ID ={2}", date.ToString("yyyy-MM-dd"), date.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // BillType is the literal 601. Amount is ActualAmount, and rows with a zero
            // ActualAmount are excluded.
            string strSql = string.Format(@"select 601 as BillType,a.ID as BillID,i.Name as TollItem,h.Number as House,c.Name as Customer 
,a.ActualAmount as Amount,a.TaxRate,a.TaxAmount,a.CalcStartDate,a.CalcEndDate,a.ShouldTollDate as Date,a.ShouldTollDate as RecDate,a.BillNo
,o.Name as Org,s.Name as SysUser,Year(ShouldTollDate) as Year,Month(ShouldTollDate) as Period
,isNull(i.ID,0) as TollItemID,isnull(i.Number,'') as TollItemNumber,isNull(o.ID,0) as OrgID,isNull(h.ID,0) as HouseID,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,isNull(c.ID,0) as CustomerID
,0 as SettleAccountID,0 as SettleTypeID,h.Address,cy.Number as Currency,a.ExchangeRate,s.id as SysUserID
 from jzGeneralToll a left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on a.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
    left join jzCurrency cy on a.CurrencyID=cy.id
 where 1=1  {0}  and a.isTrans=0 and a.ActualAmount<>0 and a.CheckID>0
", strWhere);
            return strSql;
        }
        /// <summary>
        /// Builds vouchers from entity objects loaded by GetVoucherEntity instead of from SQL rows,
        /// passing the scheme data and the four settings flags to NCFunc.GetNCVoucher. Any
        /// exception is discarded and the method returns null, so callers must check for null.
        /// </summary>
        private List<NCVoucher> GetVoucherData(int EntityID, EntityObject eoset,ArrayList arrBills)
        {
            try
            {
                EntityObjectList eolvoucher = GetVoucherEntity(EntityID, arrBills);
                return NCFunc.GetNCVoucher(NCFunc.GetNCSchemeData(eoset), eolvoucher, EntityID,
                    (bool)eoset.GetProperty("isSummary"), (bool)eoset.GetProperty("isTaxAmount")
                            , (bool)eoset.GetProperty("isLateFee"), (bool)eoset.GetProperty("isRedUnion"));
            }
            catch (Exception)
            {

            }
            return null;
        }
    }
}
