/*
 * Runs a timed voucher transfer for one account. PlayFunction resolves an ObjectContext from the
 * first account ID and, while holding a lock on ht, calls GetNCData. GetNCData walks the
 * organization tree of every record of entity 2272994. Each detail organization seen for the first
 * time, unless its period start year is 1799, has every entity ID in a fixed list passed to
 * NCVoucherData.TransVoucher, and the counts for each entity are logged. Per-entity and
 * per-organization errors are logged and skipped; other errors reach PlayFunction, which logs them
 * and ends the run.
 */
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Framework;
using Jallevex.ExtendPort.Data.NC;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Jallevex.ExtendPort.Data
{
    public class NCVoucherTimer : ITimerService
    {
        // Methods
        public void PlayFunction(List<int> actsetList)
        {
            // Failures inside, including an empty list or an unknown account, land in the catch
            // below and are only logged, not rethrown.
            try
            {
                BaseFunc.WriteLog("开始传送...");
                if (actsetList.Count > 0)
                {
                    // Only the first account in the list is transferred; further IDs are ignored.
                    int account = actsetList[0];

                    ObjectContext objContext = BaseFunc.ObjContext(account.ToString());
                    if (objContext == null)
                    {
                        throw new Exception("没有设置正确的账套ID");
                    }
                    // Locking ht makes overlapping timer calls on the same instance run their
                    // transfers one after the other.
                    lock (this.ht)
                    {
                        this.GetNCData(objContext);
                    }
                }
                else
                {
                    throw new Exception("没有配置正确的账套列表");
                }
                BaseFunc.WriteLog("此次传送结束");
            }
            #region 异常处理
            catch (Exception exception)
            {
                // Only the message is logged; GetNCData's rethrow has already folded the inner
                // stack trace into it.
                string strMsg = string.Format("传送出错：{0}", exception.Message);
                BaseFunc.WriteLog(strMsg);
            }
            #endregion
        }

        /// <summary>
        /// The context parameter is not used; every message goes to BaseFunc.WriteLog.
        /// </summary>
        private void WriteLog(ObjectContext objContext, string strMessage)
        {
            BaseFunc.WriteLog(strMessage);
        }

        /// <summary>
        /// Walks each set record and the organization hierarchy under its OrganizationID, and hands
        /// each detail organization to the per-organization overload once.
        /// </summary>
        private void GetNCData(ObjectContext objContext)
        {
            try
            {
                EntityObjectList setList = EntityObjectFactory.GetInstance(objContext, 2272994).FindAllObjects();
                // ddd only records organization keys already seen: an organization under several
                // sets is processed with the first set that reaches it, and non-detail ones are
                // marked too.
                Hashtable ddd = new Hashtable();
                foreach (EntityObject eoSet in setList)
                {
                    EntityObjectList orgList = eoSet.GetRelatedObject("OrganizationID").ObjectHiberarchy.GetAllLevelChildrenWithSelf();
                    foreach (EntityObject eoOrg in orgList)
                    {
                        if (!(ddd.ContainsKey(eoOrg.PrimaryKeyValue.ToString())))
                        {
                            ddd[eoOrg.PrimaryKeyValue.ToString()] = null;
                            // isDetail is unboxed directly, so a missing or non-boolean value
                            // throws and ends the whole walk through the catch below.
                            if ((bool)(eoOrg.GetProperty("isDetail")))
                            {
                                GetNCData(objContext, eoSet, eoOrg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The rethrow merges the message and stack trace into a new message and drops the
                // original exception type; PlayFunction logs this text.
                throw new Exception(ex.Message + ":" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the entity 729 record with SystemName "PMS" for the organization. With no record,
        /// or with IsStart true, it returns the toolkit default date. Otherwise it returns day 1 of
        /// month Period in Year, so Period 4 gives the first day of month 4, and a Period outside 1
        /// to 12 makes the DateTime constructor throw.
        /// </summary>
        public static DateTime GetCurPeriodBeginDate(ObjectContext objContext, int OrgnizationID)
        {
            EntityObject eoPMS = EntityObjectFactory.GetInstance(objContext, 729).FindFirst("OrganizationID={0} and SystemName = {1}", new object[] { (int)OrgnizationID, "PMS" });
            if ((eoPMS == null) || ((bool)eoPMS.GetProperty("IsStart")))
            {
                return Toolkit.GetDateTimeDefaultValue();
            }
            return new DateTime((int)eoPMS.GetProperty("Year"), (int)eoPMS.GetProperty("Period"), 1);
        }

        protected void GetNCData(ObjectContext objContext, EntityObject eoSet, EntityObject eoOrg)
        {
            // This call sits outside the try below, so an exception here escapes to
            // GetNCData(ObjectContext) and stops the run. A period start with year 1799 skips the
            // organization without logging.
            if (GetCurPeriodBeginDate(objContext, (int)eoOrg.PrimaryKeyValue).Year == 1799)
            {
                return;
            }
            try
            {
                // Entity IDs are transferred in this order, each in its own try, so one failing
                // entity is logged and the next still runs.
                ArrayList list = new ArrayList();
                list.Add(0x259);
                list.Add(0x25c);
                list.Add(0x25a);
                list.Add(0x1a8);
                list.Add(0x1a9);
                list.Add(0x2ea);
                list.Add(0x2eb);
                list.Add(0x2ec);
                list.Add(0x2ee);
                list.Add(0x22a3d3);
                list.Add(0x3e1);
                list.Add(0x1d4);
                list.Add(0x3c5);

                // 实体
                NCVoucherData ncVoucherData = new NCVoucherData();
                // One NCVoucherData, bound to this context, is reused for every entity of this
                // organization.
                ncVoucherData.Context = objContext;

                foreach (int entityID in list)
                {
                    try
                    {
                        // The counters restart at zero for each entity, so the += lines just copy
                        // this entity's counts. A missing or non-int SuccessNum or ErrorNum throws
                        // into the catch below.
                        int successNum = 0;
                        int errorNum = 0;
                        Hashtable ht = ncVoucherData.TransVoucher(entityID, (int)eoSet.PrimaryKeyValue, null, true, (int)eoOrg.PrimaryKeyValue);
                        successNum += (int)ht["SuccessNum"];
                        errorNum += (int)ht["ErrorNum"];
                        StringBuilder sbSuccessMsg = new StringBuilder();
                        // The placeholders are out of order: {3} is the organization, {4} the
                        // entity ID and {0} the total. With 8 successes and 2 failures, the line
                        // reports 10 bills, 8 succeeded and 2 failed.
                        sbSuccessMsg.AppendLine(string.Format("{3}实体{4}完成上传，共上传单据{0}张，成功{1}张，失败{2}张：", new object[] { successNum + errorNum, successNum, errorNum, eoOrg.ToString(), entityID }));
                        WriteLog(objContext, sbSuccessMsg.ToString());
                    }
                    catch (Exception ex)
                    {
                        // Here {2} is the entity ID and {1} is the message with its stack trace
                        // appended directly.
                        WriteLog(objContext, string.Format("组织机构{0} 实体{2}导出错误:{1}", eoOrg.ToString(), (ex.Message + ex.StackTrace), entityID));
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch is reached only by failures outside the per-entity body, such as
                // building the list or NCVoucherData. The organization is logged and the walk
                // moves on.
                WriteLog(objContext, string.Format("组织机构{0}导出错误:{1}", eoOrg.ToString(), ex.Message));
            }
        }

        /// <summary>
        /// Builds one query that lists one organization's untransferred bills for a month. Each of
        /// the 14 union branches tags its rows with EntityIdx 1 to 14 and a fixed entity ID. Each
        /// branch keeps rows with isTrans=0, CheckID&gt;0 and, in most branches, a non-zero amount.
        /// </summary>
        protected DataTable GetNCData(ObjectContext obj, DateTime dtCurr, int OrgID)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(string.Format("select * from ("));
            // Dates are written as yyyy-MM-dd, so any time on dtCurr is dropped. A dtCurr at noon
            // on day 15 selects rows from day 15 up to, but not including, day 15 of the next
            // month. The left join followed by o.ID = OrgID drops rows that have no matching
            // organization.
            sbSql.AppendLine(string.Format(@"Select 1 as EntityIdx, {0} as EntityID,a.ID as BillID from jzGeneralToll a 
                       left join jzCustomer c on a.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.ShouldTollDate>='{1}' and a.ShouldTollDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 601, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(string.Format(@" Union all "));
            sbSql.AppendLine(string.Format(@"Select 2 as EntityIdx ,{0} as EntityID,a.ID as BillID from jzMeterToll a 
                       left join jzCustomer c on a.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.ShouldTollDate>='{1}' and a.ShouldTollDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 602, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(string.Format(@" Union all "));
            sbSql.AppendLine(string.Format(@"Select 3 as EntityIdx, {0} as EntityID,a.ID as BillID from jzTempToll a 
                       left join jzCustomer c on a.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.ShouldTollDate>='{1}' and a.ShouldTollDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 604, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(string.Format(@" Union all "));
            // Unlike the other branches, this cash journal branch has no non-zero Amount filter.
            sbSql.AppendLine(string.Format(@"Select 4 as EntityIdx, {0} as EntityID,a.ID as BillID from jzCashJnl a 
                       left join jzCustomer c on a.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.Date>='{1}' and a.Date<'{2}' and o.ID ={3} and a.isTrans=0 and a.CheckID>0 
            ", 424, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select 5 as EntityIdx, {0} as EntityID,a.ID as BillID from jzBankJnl a 
                       left join jzCustomer c on a.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.Date>='{1}' and a.Date<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 425, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select 6 as EntityIdx, {0} as EntityID,a.ID as BillID from jzPreJnl a 
                       left join jzCustomer c on a.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.Date>='{1}' and a.Date<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 746, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select 7 as EntityIdx, {0} as EntityID,a.ID as BillID from jzRefundment a 
                       left join jzCustomer c on a.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.Date>='{1}' and a.Date<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 544, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            // Branches 8, 9 and 11 match the organization on the bill's own OrganizationID, with
            // no customer join.
            sbSql.AppendLine(string.Format(@"Select 8 as EntityIdx, {0} as EntityID,a.ID as BillID from jzOtherCashJnl a 
                       
                       left join jzOrganization o on a.OrganizationID=o.id
                       where a.Date>='{1}' and a.Date<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 993, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select 9 as EntityIdx, {0} as EntityID,a.ID as BillID from jzOtherPay a                        
                       left join jzOrganization o on a.OrganizationID=o.id
                       where a.Date>='{1}' and a.Date<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and a.CheckID>0
            ", 2270163, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select 10 as EntityIdx, {0} as EntityID,a.ID as BillID from jzForegift a                        
                       left join jzHouse h on a.HouseID=h.ID
                       left join jzOrganization o on h.OrganizationID=o.id
                
                       where a.ReceivedDate>='{1}' and a.ReceivedDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.AmountReceived<>0 and a.CheckID>0
            ", 468, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select  11 as EntityIdx, {0} as EntityID,a.ID as BillID from jzForgiftRefund a                       
                        
                       left join jzOrganization o on a.OrganizationID=o.id
                
                       where a.RefundDate>='{1}' and a.RefundDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.RefundAmount<>0 and a.CheckID>0
            ", 965, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            // In branches 12 to 14, the date and amount come from the item, while the customer,
            // organization and CheckID come from the parent jzPreJnl row.
            sbSql.AppendLine(string.Format(@"Select 12 as EntityIdx, {0} as EntityID,a.ID as BillID from jzPreJnlGeneralTollItem a 
                       left join jzPreJnl b on a.PreJnlID=b.ID
                       left join jzCustomer c on b.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.IncomeDate>='{1}' and a.IncomeDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and b.CheckID>0
            ", 747, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select 13 as EntityIdx, {0} as EntityID,a.ID as BillID from jzPreJnlMeterTollItem a 
                       left join jzPreJnl b on a.PreJnlID=b.ID
                       left join jzCustomer c on b.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.IncomeDate>='{1}' and a.IncomeDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and b.CheckID>0
            ", 748, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            sbSql.AppendLine(@" Union all ");
            sbSql.AppendLine(string.Format(@"Select 14 as EntityIdx, {0} as EntityID,a.ID as BillID from jzPreJnlTempTollItem a 
                       left join jzPreJnl b on a.PreJnlID=b.ID
                       left join jzCustomer c on b.CustomerID=c.id
                       left join jzOrganization o on c.OrganizationID=o.id
                       where a.IncomeDate>='{1}' and a.IncomeDate<'{2}' and o.ID ={3} and a.isTrans=0 and a.Amount<>0 and b.CheckID>0

            ", 750, dtCurr.ToString("yyyy-MM-dd"), dtCurr.AddMonths(1).ToString("yyyy-MM-dd"), OrgID));
            // Wrapping the union in t lets this ORDER BY sort all combined rows by EntityIdx, then
            // BillID.
            sbSql.AppendLine(@") t order by EntityIdx,BillID");
            NativeQueryCommand cmd = new NativeQueryCommand();
            cmd.CommandText = sbSql.ToString();
            return new SqlNativeQuery().GetDataTable(obj.ConnectionString, cmd);
        }

        /// <summary>
        /// Used only as the lock object in PlayFunction; nothing in this class stores entries in
        /// it.
        /// </summary>
        private Hashtable ht = new Hashtable();
    }
}
