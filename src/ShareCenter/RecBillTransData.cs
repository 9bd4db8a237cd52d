/*
 * Gathers an organization's pending receipt bills, turns them into receipt work orders (ReceBill
 * with an easRecBill payload) and sends them to the share-center service through
 * easCommonFun.SetCollectTheBill. TransRecbill runs one organization at a time through a
 * per-organization lock object. It calls GetRecTransData, which builds bills with GetReccBill,
 * GetRecBillByJnl and the Common helpers and then attaches VAT invoice file numbers. It passes the
 * result to the four-argument TransRecBill. That method takes one of two paths. It can drop bills
 * already sent and queue the rest on the share-center stack. Or it can pre-save every bill as an
 * entity, send the bills one by one, write each returned SCBillNo back with batched SQL, and undo
 * whole groups that had a failure. LogFlag is instance state: TransRecbill sets it, and the later
 * steps read it in their timing logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallevex.Core.Qualifiers;
using Jallevex.Core;
using System.Collections;
using Jallevex.Runtime.BusiLogic;
using System.Data;
using Jallevex.Common;
using Jallevex.Framework;
using Jallevex.BusinessObject;
using System.Threading;
using Newtonsoft.Json;
using System.Linq;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// The two lock tables are static and shared by every instance, while LogFlag belongs to one
    /// instance. All reads, saves and batched SQL go through the inherited Context, or through
    /// NativeQueryProxy when that is set.
    /// </summary>
    [Jallevex.DAL.ForbidTransactionAttribute]
    public class RecBillTransData : Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// Monitor that guards htOrgLock. Holding it while looking up and inserting means two first
        /// callers for one organization cannot store different lock objects.
        /// </summary>
        private static Hashtable htLock = new Hashtable();
        /// <summary>
        /// Maps OrgID to the object TransRecbill locks on. Calls for the same organization
        /// therefore run one after another, while other organizations proceed in parallel. Entries
        /// are added and never removed.
        /// </summary>
        private static Hashtable htOrgLock = new Hashtable();

        /// <summary>
        /// 传送收款工单
        ///收款类（746、468）、付款类（424）、退款类（425）
        /// </summary>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public string TransRecBill(int OrgID)
        {
            // Runs entity types 746, 424, 425 and 468 in that fixed order as separate calls with
            // no bill filter. Each call takes and releases the organization lock on its own. Every
            // call's message is appended on its own line, including a "nothing to send" message
            // for a type that had no rows.
            StringBuilder strMessage = new StringBuilder();
            string strMsg = TransRecbill(OrgID, 746, null);
            strMessage.AppendLine(strMsg);

            strMsg = TransRecbill(OrgID, 424, null);
            strMessage.AppendLine(strMsg);

            strMsg = TransRecbill(OrgID, 425, null);
            strMessage.AppendLine(strMsg);

            strMsg = TransRecbill(OrgID, 468, null);
            strMessage.AppendLine(strMsg);

            return strMessage.ToString();
        }
        /// <summary>
        /// Handles one entity type. It checks the share-center switch, takes the organization's
        /// lock, builds the bills with GetRecTransData and sends them through the stack-enabled
        /// overload. arrBills is passed through unchanged to the SQL builders. The return value is
        /// the send result followed by any reasons why bills were left out.
        /// </summary>
        public string TransRecbill(int OrgID, int EntityID, ArrayList arrBills)
        {
            //判断是否启用共享中心
            if (BaseFunc.isShareCenterPort(this.Context, OrgID) == false)
                return "未启用共享中心工单接口";

            // Only a placeholder. The object actually locked is the one taken from htOrgLock
            // below, so every caller for one OrgID ends up on the same monitor.
            object oMethodLock = new object();
            lock (htLock)
            {
                // The first call for an OrgID creates and stores its lock object, and later calls
                // reuse it.
                if (!htOrgLock.ContainsKey(OrgID))
                {
                    oMethodLock = new object();
                    htOrgLock[OrgID] = oMethodLock;
                }
                else
                {
                    oMethodLock = htOrgLock[OrgID];
                }
            }
            lock (oMethodLock)
            {
                string strMessage = "";
                bool AllowPort = true;
                // Tags this run's timing-log lines as OrgID, underscore, start time to the second.
                // For OrgID 12 this is "12_" followed by the 14-digit timestamp, so two runs for
                // one organization within the same second share a tag.
                LogFlag = string.Format("{0}_{1}", OrgID, DateTime.Now.ToString("yyyyMMddHHmmss"));
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " begin");
                // strMessage may come back holding reasons why some bills were left out (from
                // LogNotTransList), even when other bills were built.
                List<ReceBill> lstBill = GetRecTransData(OrgID, EntityID, arrBills, ref strMessage, out AllowPort);
                // AllowPort is false only when the configuration turns receipt transfer off for
                // this organization; that message is returned as it is.
                if (AllowPort == false)
                {
                    return strMessage;
                }
                // Null comes back when no configuration exists, and an empty list when no rows
                // matched. In both cases any reasons already collected are returned instead of the
                // generic "nothing to send" text.
                if (lstBill == null || lstBill.Count == 0)
                {
                    if (string.IsNullOrEmpty(strMessage))
                    {
                        strMessage = "没有需要传送的工单数据";
                    }
                    return strMessage;
                }


                ArrayList lstFSettle = null;
                // The three-argument overload asks for stack transfer. The list of failed foregift
                // settlements it returns is not used here.
                string retVal = TransRecBill(OrgID, lstBill, out lstFSettle);

                BaseFunc.WriteLog("RecTimeLog", LogFlag + " end");
                // Send results come first, then the not-sent reasons gathered while building the
                // bills.
                return retVal + strMessage; 
            } 
        }

        /// <summary>
        /// Collects the distinct positive ForegiftSettleID values from every detail item of one
        /// bill into lstFSettle; zero, negative and already-listed IDs are skipped. lstFSettle must
        /// be non-null, and a bill with null details adds nothing.
        /// </summary>
        private void regFaildSettle(ReceBill recBill, ref ArrayList lstFSettle)
        {
            if (recBill.details != null)
            {
                foreach (RecBillDetail redetail in recBill.details)
                {
                    foreach (BillDetailItem rebill in redetail.LstBillID)
                    {
                        if (rebill.ForegiftSettleID > 0 && lstFSettle.Contains(rebill.ForegiftSettleID) == false)
                        {
                            lstFSettle.Add(rebill.ForegiftSettleID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 往外面提供的接口
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="recBill"></param>
        /// <returns></returns>
        public KeyValuePair<string, ArrayList> TransRecBill(int OrgID, List<ReceBill> recBill)
        {
            // External entry point. It calls the four-argument overload with stack transfer
            // requested and pairs the message with the ForegiftSettleIDs of failed or skipped
            // bills. That list is filled only on the direct-send path; on the stack path it stays
            // empty.
            ArrayList lstFSettle = new ArrayList();
            return new KeyValuePair<string, ArrayList>(TransRecBill(OrgID, recBill,true,out lstFSettle),lstFSettle);
        }
        /// <summary>
        /// Same as the pair-returning overload, but the settlement list comes back through out.
        /// </summary>
        public string TransRecBill(int OrgID, List<ReceBill> recBill,out ArrayList lstFSettle)
        {
            return TransRecBill(OrgID, recBill,true,out lstFSettle);
        }

        /// <summary>
        /// Sends one bill once, with no retry, and reports the outcome as a Hashtable. Status is a
        /// bool and SCBillNo is a string. NeedReTrans says whether another attempt is worthwhile,
        /// and ResContent is the serialised response. Message is added only on failure.
        /// </summary>
        public Hashtable TransRecBillByStack(ReceBill bill)
        {
            Hashtable hsResult = new Hashtable();
            string SCBillNo = "";
            easResult result = easCommonFun.SetCollectTheBill(bill.easRecBill);
            //更新成功
            if (string.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                // On success the share-center bill number comes back in result.data.
                SCBillNo = result.data;
                hsResult["Status"] = true;
                hsResult["SCBillNo"] = BaseFunc.isNull(SCBillNo, "");
                hsResult["NeedReTrans"] = false;
                // ResContent keeps the whole serialised response, both on success and on failure.
                hsResult["ResContent"] = JsonConvert.SerializeObject(result);
                return hsResult;
            }
            hsResult["Status"] = false;
            hsResult["SCBillNo"] = "";
            // Message is the trimmed status: a 150-character status becomes its first 99
            // characters.
            hsResult["Message"] = GetMessage(result.status);

            // Only a status containing the login-failure text or the call-exception text marks the
            // bill for another attempt. Any other failure is treated as final.
            if (result.status.IndexOf("登录接口失败") >= 0 || result.status.IndexOf("接口调用异常") >= 0)
            {
                hsResult["NeedReTrans"] = true;
            }
            else
            {
               hsResult["NeedReTrans"] = false;
            }
            hsResult["ResContent"] = JsonConvert.SerializeObject(result);
            return hsResult;
        }
        /// <summary>
        /// Returns empty for null and returns a status of up to 100 characters unchanged. Beyond
        /// that it returns the first 99 characters, so 100 characters stay whole and 101 become 99.
        /// </summary>
        private string GetMessage(string strMsg)
        {
            if (strMsg == null)
                return "";
            if (strMsg.Length > 100)
                return strMsg.Substring(0, 99);
            return strMsg;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal: a'b becomes a''b,
        /// and null becomes an empty literal.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Finds bills that already went to the share center. A SourceNo counts as sent in two
        /// cases. One is when jzzsReceBill holds a non-blank SCBillNo for it. The other is when
        /// jzShareCenterStack holds a PortType 2 row for it whose Status is neither 1 nor 5.
        /// Returns those bills and sets strMessage to one line per bill; the input list is not
        /// changed.
        /// </summary>
        protected List<ReceBill> CheckRecBillisTrans(List<ReceBill> bills, ref string strMessage)
        {
            List<ReceBill> remMobill = new List<ReceBill>();
            StringBuilder sbBillNo = new StringBuilder();

            List<ReceBill> tempbills = new List<ReceBill>();
            StringBuilder sbSql = new StringBuilder();
            // i counts the bills in the current batch. The query runs once i exceeds 100, that is
            // on the 101st bill. A list of 150 therefore gives one batch of 101 here and 49 bills
            // after the loop.
            int i = 0;
            foreach (ReceBill bill in bills)
            {
                // Each bill adds two SELECTs, and all SELECTs are joined with UNION, so a whole
                // batch is one round trip. UNION also drops duplicate rows.
                if (sbSql.Length > 0)
                {
                    sbSql.AppendLine(" union ");
                }

                tempbills.Add(bill);
                sbSql.AppendLine(string.Format(" select SourceNo,SCBillNo from jzzsReceBill where SourceNo='{0}' and ltrim(SCBillNo)<>''", SqlText(bill.easRecBill.SourceNo)));
                sbSql.AppendLine(" union ");
                // Stack rows report the literal '1' as SCBillNo. The non-empty check below then
                // treats any stack row with a Status other than 1 or 5 as already sent.
                sbSql.AppendLine(string.Format(" select BillNo as SourceNo,'1' as SCBillNo from jzShareCenterStack where billNo='{0}' and (not (Status=1 or Status=5))  and PortType={1}", SqlText(bill.easRecBill.SourceNo), 2));
                i++;

                if (i > 100)
                {
                    //检查每100个单的状态
                    DataTable dtRebill = BaseFunc.GetData(this.Context, sbSql.ToString());
                    foreach (ReceBill tb in tempbills)
                    {
                        // Only the first matching row is read. In both SELECTs a returned row
                        // always carries a non-blank SCBillNo, so any match marks the bill as
                        // sent.
                        DataRow[] srRe = dtRebill.Select(string.Format("SourceNo='{0}'", tb.easRecBill.SourceNo));
                        if (srRe.Length > 0 && BaseFunc.isNull(srRe[0]["SCBillNo"], "").ToString() != "")
                        {
                            remMobill.Add(tb);
                            sbBillNo.AppendLine(string.Format("源单号{0}的单据已传送共享，不能重复传送", tb.easRecBill.SourceNo));
                            BaseFunc.WriteLog(Common.RecStackLog, string.Format("源单号{0}的单据已传送共享，不能重复传送", tb.easRecBill.SourceNo));
                        }
                    }

                    // Clears the batch so the next 101 bills start from an empty query.
                    tempbills.Clear();
                    sbSql.Clear();
                    i = 0;
                }
            }
            // Handles the last partial batch. With 100 bills or fewer, this is the only query that
            // runs.
            if (tempbills.Count > 0)
            {
                //检查每100个单的状态
                DataTable dtRebill = BaseFunc.GetData(this.Context, sbSql.ToString());
                foreach (ReceBill tb in tempbills)
                {
                    DataRow[] srRe = dtRebill.Select(string.Format("SourceNo='{0}'", tb.easRecBill.SourceNo));
                    if (srRe.Length > 0 && BaseFunc.isNull(srRe[0]["SCBillNo"], "").ToString() != "")
                    {
                        remMobill.Add(tb);
                        sbBillNo.AppendLine(string.Format("源单号{0}的单据已传送共享，不能重复传送", tb.easRecBill.SourceNo));
                        BaseFunc.WriteLog(Common.RecStackLog, string.Format("源单号{0}的单据已传送共享，不能重复传送", tb.easRecBill.SourceNo));
                    }
                }

                tempbills.Clear();
                sbSql.Clear();
                i = 0;
            }
            // strMessage is overwritten rather than appended to.
            strMessage = sbBillNo.ToString();
            return remMobill;
        }


        /// <summary>
        /// Timing-log tag set by TransRecbill. Paths that do not go through TransRecbill log with
        /// whatever value it last held.
        /// </summary>
        internal string LogFlag = "";
        /// <summary>
        /// When isStackTrans is true and Common.isStackTrans allows it for the organization, the
        /// stack path runs. Already-sent bills are flagged and dropped, the rest are queued, and
        /// nothing is sent directly. Otherwise the direct path runs: every bill is pre-saved, sent
        /// in list order, written back in batches, and failed groups are undone. Exceptions on the
        /// direct path become the returned message.
        /// </summary>
        public string TransRecBill(int OrgID, List<ReceBill> recBill,bool isStackTrans,out ArrayList lstFSettle)
        {
            if (isStackTrans && Common.isStackTrans(this.Context, OrgID))
            {
                string strMsg = "";
                lstFSettle = new ArrayList();
                StringBuilder sbMsg = new StringBuilder();
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " checktrans");
                // recBill is the caller's own list, so removing the already-sent bills also
                // changes it for the caller.
                List<ReceBill> remMobill = CheckRecBillisTrans(recBill, ref strMsg);
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " checktrans end");
                // Bills found as already sent are passed to Common.SetTrans with 1 before they are
                // removed from the list.
                if (remMobill.Count > 0)
                    Common.SetTrans(this.Context, remMobill, 1);

                foreach (ReceBill rmb in remMobill)
                    recBill.Remove(rmb);

                BaseFunc.WriteLog("RecTimeLog", LogFlag + " setstack ..");
                if (recBill.Count > 0)
                {
                    // strMsg still holds the duplicates text from CheckRecBillisTrans when it goes
                    // in by ref. What sbMsg receives is whatever SetRecTransStack leaves in it.
                    // When no bill remains to queue, an empty string is returned.
                    Common.SetRecTransStack(this.Context, OrgID, recBill, ref strMsg);
                    sbMsg.Append(strMsg);
                }

                BaseFunc.WriteLog("RecTimeLog", LogFlag + " setstack ..");
                return sbMsg.ToString();
            }

            StringBuilder sbMessage = new StringBuilder();
            lstFSettle = new ArrayList();
            // A fresh GUID prefixes this run's log lines, so the pre-save, send, SQL, undo and
            // exception entries of one run can be matched.
            string sLogPrefx = System.Guid.NewGuid().ToString();

            try
            {
                #region 1.预保存
                //保存系统收款单，给定一个EasNo
                Hashtable htSave = new Hashtable();
                List<ReceBill> notRecBill = new List<ReceBill>();
                // Pre-save step. SaveRecBill replaces any stored order with the same SourceNo with
                // a new entity. A null result removes the bill from the send list. Entries are
                // keyed by SourceNo, so a later bill with a duplicate SourceNo overwrites the
                // earlier one's entry.
                foreach (ReceBill bill in recBill)
                {
                    Jallevex.Core.EntityObject eo = SaveRecBill(this.Context, OrgID, bill);
                    if (eo == null)
                    {
                        notRecBill.Add(bill);
                    }
                    htSave[bill.easRecBill.SourceNo] = eo;
                }
                foreach (ReceBill bill in notRecBill)
                {
                    recBill.Remove(bill);
                }
                // Commits the deletions and new entities in one step before anything is sent. Each
                // order then has a primary key for the logs, for the update SQL and for any later
                // undo.
                Context.SaveChanges();
                foreach (string key in htSave.Keys)
                {
                    // Logs every pre-saved SourceNo with its new ID, for example
                    // [S1][ID=10];[S2][ID=11];.
                    sbMessage.Append(string.Format("[{0}][ID={1}];", key, ((Jallevex.Core.EntityObject)htSave[key]).PrimaryKeyValue));
                }
                BaseFunc.WriteLog(string.Format("{2} 预保存成功,单数{0}:{1}", htSave.Count, sbMessage.ToString(), sLogPrefx));

                #endregion

                #region 2.调用传送接口，传送数据

                string strMessage = "";
                string SCBillNo = "";
                StringBuilder sbRe = new StringBuilder();
                StringBuilder sbupdateSql = new StringBuilder();
                int j = 0;
                // faildGrupID lists GroupIDs that had a failure, and later bills of those groups
                // are not sent. htFail maps each GroupID to the SourceNos sent successfully in it.
                // Those are the orders undone when the group fails.
                List<string> faildGrupID = new List<string>();
                Hashtable htFail = new Hashtable();
                // sbMessage now serves as the batch log and is replaced after every flush.
                sbMessage = new StringBuilder();
                foreach (ReceBill bill in recBill)
                {
                    // Bills run in list order. A failing group undoes only the bills of that group
                    // sent before the failure and skips the bills after it.
                    if (faildGrupID.Contains(bill.GroupID) == false)
                    {
                        // Sends with up to five extra attempts on login failure. strMessage is
                        // reused across bills and holds the text of the latest failure.
                        if (TransRecBill(bill, ref strMessage, out SCBillNo))
                        {
                            sbMessage.Append(string.Format("{0}[ID={1}][{2}]成功;", bill.easRecBill.SourceNo, ((Jallevex.Core.EntityObject)htSave[bill.easRecBill.SourceNo]).PrimaryKeyValue, SCBillNo));
                            // Sets TransDate and SCBillNo on the pre-saved entity. It also appends
                            // SQL that writes the same to jzzsReceBill and sets isTrans=1 on the
                            // source bills.
                            UpdateRecBill((Jallevex.Core.EntityObject)htSave[bill.easRecBill.SourceNo], bill, SCBillNo, ref sbupdateSql, ref sbMessage);
                            j++;
                            // Flushes after every 21 successful sends: entity changes are saved
                            // first, then the accumulated SQL runs as one command. The 21st
                            // success makes j 21, which exceeds 20, so the flush runs and j
                            // returns to 0.
                            if (j > 20)
                            {
                                Context.SaveChanges();
                                NativeQueryCommand nativeQuery = new NativeQueryCommand();
                                nativeQuery.CommandText = sbupdateSql.ToString();
                                DAL.NativeQuery nQuery;
                                // NativeQueryProxy runs the SQL when it is set. Otherwise a
                                // SqlNativeQuery runs it directly against
                                // Context.ConnectionString.
                                if (NativeQueryProxy != null)
                                {
                                    //优先使用命令式的数据修改
                                    NativeQueryProxy.ExecuteNonQuery(nativeQuery);
                                }
                                else
                                {
                                    nQuery = new DAL.SqlNativeQuery();
                                    nQuery.ExecuteNonQuery(Context.ConnectionString, nativeQuery);
                                }
                                BaseFunc.WriteLog(sLogPrefx + "SQL更新:" + sbupdateSql.ToString());
                                sbupdateSql.Clear();
                                j = 0;

                                BaseFunc.WriteLog(sLogPrefx + "批量保存:" + sbMessage.ToString());
                                sbMessage = new StringBuilder();
                            }
                            #region 加入组
                            // Records the successful SourceNo under its group, so it can be undone
                            // if a later bill of the same group fails.
                            if (htFail.ContainsKey(bill.GroupID))
                            {
                                ArrayList alSourceNo = htFail[bill.GroupID] as ArrayList;
                                alSourceNo.Add(bill.easRecBill.SourceNo);
                                htFail[bill.GroupID] = alSourceNo;
                            }
                            else
                            {
                                htFail[bill.GroupID] = new ArrayList() { bill.easRecBill.SourceNo };
                            }
                            #endregion

                            // sbRe collects the text returned to the caller. Common.WriteLog
                            // stores the same line against the organization.
                            sbRe.AppendLine(string.Format("工单传送成功:[{0}]", bill.easRecBill.SourceNo));
                            Common.WriteLog(this.Context, OrgID, 2, string.Format("工单传送成功:[{0}]", bill.easRecBill.SourceNo));

                        }
                        else
                        {
                            sbRe.AppendLine(string.Format("工单[{0}]传送异常(组别号{2}):{1}", bill.easRecBill.SourceNo, strMessage, bill.GroupID));
                            Common.WriteLog(this.Context, OrgID, 2, string.Format("工单[{0}]传送异常(组别号{2}):{1}", bill.easRecBill.SourceNo, strMessage, bill.GroupID));
                            // Marks the group as failed. Its earlier successes are undone after
                            // the loop, and its later bills are skipped.
                            faildGrupID.Add(bill.GroupID);
                            // Foregift settlements of failed and skipped bills go back to the
                            // caller through lstFSettle.
                            regFaildSettle(bill, ref lstFSettle);
                            sbMessage.Append(string.Format("{0}[ID={1}]失败;", bill.easRecBill.SourceNo, ((Jallevex.Core.EntityObject)htSave[bill.easRecBill.SourceNo]).PrimaryKeyValue));
                        }
                    }
                    else
                    {
                        // A skipped bill is never sent, but its entity from the pre-save step
                        // stays stored. It is reported in the return text and in both logs, and
                        // its settlements join lstFSettle.
                        sbRe.AppendLine(string.Format("组别号[{0}已失败，取消单[{1}]传送", bill.GroupID, bill.easRecBill.SourceNo));
                        Common.WriteLog(this.Context, OrgID, 2, string.Format("组别号[{0}已失败，取消单[{1}]传送", bill.GroupID, bill.easRecBill.SourceNo));
                        sbMessage.AppendLine(string.Format("组别号[{0}已失败，取消单[{1}]传送", bill.GroupID, bill.easRecBill.SourceNo));
                        regFaildSettle(bill, ref lstFSettle);
                    }
                }//调用接口传送

                // Flushes what is left after the loop. For example, 45 successes give two flushes
                // of 21 inside the loop and 3 orders here.
                if (j > 0)
                {
                    Context.SaveChanges();
                    if (sbupdateSql.Length > 0)
                    {
                        NativeQueryCommand nativeQuery = new NativeQueryCommand();
                        nativeQuery.CommandText = sbupdateSql.ToString();
                        DAL.NativeQuery nQuery;
                        if (this.NativeQueryProxy != null)
                        {
                            //优先使用命令式的数据修改
                            NativeQueryProxy.ExecuteNonQuery(nativeQuery);
                        }
                        else
                        {
                            nQuery = new DAL.SqlNativeQuery();
                            nQuery.ExecuteNonQuery(Context.ConnectionString, nativeQuery);
                        }
                        BaseFunc.WriteLog(sLogPrefx + "SQL更新" + sbupdateSql.ToString());
                    }
                }
                if (sbMessage.Length > 0)
                {
                    BaseFunc.WriteLog(sLogPrefx + "传送后:" + sbMessage.ToString());
                }


                #endregion
                #region  撤回收账
                // For each failed group, loads the stored orders for the SourceNos sent in it and
                // hands their primary keys to UnDoBillTransData.TransRecUnDoBill. A group whose
                // first bill failed has no htFail entry, so nothing is undone for it.
                if (faildGrupID != null && faildGrupID.Count > 0)
                {
                    ///批量撤回
                    Jallevex.ExtendPort.Data.ShareCenter.UnDoBillTransData unDoBillData = new UnDoBillTransData();
                    // The undo object shares this run's Context.
                    unDoBillData.Context = this.Context;
                    foreach (string fgid in faildGrupID)
                    {
                        if (htFail != null && htFail.ContainsKey(fgid))
                        {                      
                            sbRe.AppendLine(string.Format("撤销批次号工单:{0}", fgid));
                            Common.WriteLog(this.Context, OrgID, 2, string.Format("撤销批次号工单:{0}", fgid));

                            sbMessage = new StringBuilder();
                            sbMessage.Append(string.Format("撤销批次号工单:{0}", fgid));
                            ArrayList alSNo = htFail[fgid] as ArrayList;

                            // alSNo starts as the SourceNo list for the query and is then replaced
                            // by the primary keys of the matching orders.
                            Jallevex.Core.Qualifiers.InValuesQualifier inQua = new Jallevex.Core.Qualifiers.InValuesQualifier("SourceNo", alSNo);
                            EntityObjectFactory entFactory = EntityObjectFactory.GetInstance(this.Context, 2274446);
                            entFactory.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.OneToN | Jallevex.Common.Enum.BatchFetchMode.NToOne;
                            EntityObjectList eoList = entFactory.Find(inQua);

                            if (eoList != null && eoList.Count > 0)
                            {
                                alSNo = new System.Collections.ArrayList();
                                foreach (Jallevex.Core.EntityObject eo in eoList)
                                {
                                    alSNo.Add(eo.PrimaryKeyValue);
                                    sbMessage.AppendFormat("源单号[{0}]ID[{1}];", eo.GetProperty("SourceNo"), eo.PrimaryKeyValue);
                                }
                                // The undo call receives primary keys of the stored orders, not
                                // source numbers, and runs only when at least one order was found.
                                unDoBillData.TransRecUnDoBill(alSNo);
                            }

                            BaseFunc.WriteLog(sLogPrefx + "执行撤回:" + sbMessage.ToString());
                        }
                    }
                }

                // Marks the end of this run in the log.
                BaseFunc.WriteLog(sLogPrefx + "执行完毕");
                return sbRe.ToString();
                #endregion

            }
            catch (Exception ex)
            {
                // Any exception during pre-save, sending, updating or undoing ends the run here.
                // Work already committed stays in place, including saved entities, flushed SQL and
                // groups already undone. The caller receives only ex.Message.
                BaseFunc.WriteLog(sLogPrefx + "导出收款工单异常:" + ex.Message);
                Common.WriteLog(this.Context, OrgID, 2, "导出收款工单异常:" + ex.Message);
                return string.Format("导出收款工单异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 将收款工单保存为对象
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="OrgID"></param>
        /// <param name="recBill"></param>
        /// <returns></returns>
        public Jallevex.Core.EntityObject SaveRecBill(ObjectContext Context, int OrgID, ReceBill recBill, bool isNeedCheck = false)
        {
            // Replaces the stored work order for a SourceNo. Any existing order with that SourceNo
            // is logged through WriteDelBillLog and deleted, then a new one is built from
            // easRecBill, with one detail entity per BillDetailItem. With isNeedCheck true, an
            // existing order that already has a non-empty SCBillNo is kept and null is returned
            // instead. No SaveChanges is called here; the caller commits.
            EntityObjectFactory eoFactory = EntityObjectFactory.GetInstance(Context, 2274446);
            EntityObject olEo = eoFactory.FindFirst("SourceNo={0}", recBill.easRecBill.SourceNo);

            if (olEo != null)
            {
                // Both branches delete the old order. The check only adds the refusal for orders
                // that already have a share-center number.
                if (isNeedCheck)
                {
                    if (BaseFunc.isNull(olEo.GetProperty("SCBillNo"), "").ToString() != "")
                    {
                        BaseFunc.WriteLog(string.Format("源单号{0}的单据已传送共享，不能重复传送", recBill.easRecBill.SourceNo));
                        return null;
                    }
                    Common.WriteDelBillLog(olEo);
                    olEo.Delete();
                }
                else
                {
                    Common.WriteDelBillLog(olEo);
                    olEo.Delete();
                }
            }

            //新加一个收款单
            EntityObject eo = eoFactory.CreateObject();
            eo.SetProperty("OrganizationID", OrgID);
            eo.SetProperty("Amount", Convert.ToDecimal(recBill.easRecBill.Amount));
            eo.SetProperty("Charge", Convert.ToDecimal(recBill.easRecBill.Charge));
            eo.SetProperty("SourceNo", recBill.easRecBill.SourceNo);
            eo.SetProperty("OrgCode", recBill.easRecBill.OrgCode);
            eo.SetProperty("RecBankAccount", recBill.easRecBill.RecBankAccount);
            eo.SetProperty("RecBank", recBill.easRecBill.RecBank);
            eo.SetProperty("Currency", recBill.easRecBill.Currency);
            eo.SetProperty("RecType", recBill.easRecBill.RecType);
            eo.SetProperty("Abstract", recBill.easRecBill.Abstract);

            eo.SetProperty("CustomerType", recBill.easRecBill.IsInternalCustomer);
            eo.SetProperty("CustomerNumber", recBill.easRecBill.CustomerNumber);
            eo.SetProperty("CustomerName", recBill.easRecBill.CustomerName);
            eo.SetProperty("RecProperty", recBill.easRecBill.RecProperty);
            eo.SetProperty("HouseNumber", recBill.easRecBill.HouseNumber);
            eo.SetProperty("TollDate", recBill.easRecBill.TollDate);

            eo.SetProperty("easLotNo", recBill.easRecBill.LotNo);
            eo.SetProperty("TransNo", recBill.easRecBill.TransNo);

            // LotNo stores the GroupID, which later drives group undo. easLotNo keeps the lot
            // number carried in easRecBill.
            eo.SetProperty("LotNo", recBill.GroupID);

            // FileNo must be non-null here. IsTransFileNo is set to 1 only when it is non-empty;
            // otherwise the property is left as created.
            if (recBill.easRecBill.FileNo.Length > 0)
                eo.SetProperty("IsTransFileNo", 1);

            // PriEntityID is written only when the entity map has that column.
            if (eo.EntityMap.GetDataEntityCol("PriEntityID") != null)
            {
                eo.SetProperty("PriEntityID", recBill.priEntityID);
            }
            //收款单明细
            EntityObjectFactory eoDetialFactory = EntityObjectFactory.GetInstance(Context, 2274447);
            if (recBill.details != null)
            {
                foreach (RecBillDetail item in recBill.details)
                {
                    foreach (BillDetailItem bdi in item.LstBillID)
                    {
                        // Each detail is created from the detail factory and tied to the new order
                        // by setting zsReceBillID to the order's PrimaryKeyValue.
                        EntityObject od = eoDetialFactory.CreateObject();
                        od.SetProperty("EntityID", item.EntityID);
                        od.SetProperty("BillID", bdi.BillID);
                        od.SetProperty("zsReceBillID", eo.PrimaryKeyValue);
                        od.SetProperty("ForegiftSettleID", bdi.ForegiftSettleID);
                        od.SetProperty("DetailEntityID", bdi.DetailEntityID);
                        od.SetProperty("DetailID", bdi.DetailBillID);
                    }
                }
            }
            return eo;
        }
        /// <summary>
        /// Marks one sent order. It sets TransDate and SCBillNo on the entity, then appends to sb
        /// an update of jzzsReceBill and isTrans=1 updates for every distinct source bill. Source
        /// bills come from the entity's 2274447 children when there are any, and from
        /// recbill.details otherwise. sbprivate only gathers short markers for the batch log. No
        /// SQL runs here; the caller executes sb.
        /// </summary>
        protected void UpdateRecBill(EntityObject eos, ReceBill recbill, string SCBillNo, ref StringBuilder sb, ref StringBuilder sbprivate)
        {
            bool isShare = false;
            if (eos != null)
            {
                // The share-center switch is read for organization 0, not for the bill's
                // organization. It only decides the extra updates for entity 2275050.
                isShare = BaseFunc.isShareCenterPort(this.Context, 0);
                if (eos.EntityMap.GetDataEntityCol("TransDate") != null)
                    eos.SetProperty("TransDate", DateTime.Now);
                if (eos.EntityMap.GetDataEntityCol("SCBillNo") != null)
                {
                    eos.SetProperty("SCBillNo", SCBillNo);
                    sbprivate.Append(" s1");
                }

                // SCBillNo is quote-escaped with SqlText. The ID is the pre-saved order's primary
                // key.
                sb.AppendLine(string.Format("update  jzzsReceBill set TransDate=getdate(),SCBillNo='{0}' where ID={1}", SqlText(SCBillNo), eos.PrimaryKeyValue));
            }

            // Children are read from the entity object, so this relies on the details created in
            // SaveRecBill being reachable as its 2274447 children.
            EntityObjectList eoList = eos.GetChildEntityObjects(2274447);
            if (eoList != null && eoList.Count > 0)
            {
                List<string> strSet = new List<string>();
                string fstr = string.Empty;
                int entityID = 0;
                int billid = 0;

                #region 根据子表去修改
                foreach (EntityObject eo in eoList)
                {
                    // The key EntityID.BillID removes duplicates: two detail lines of bill 7 of
                    // entity 746 both give "746.7", so only one update is written.
                    fstr = string.Format("{0}.{1}", eo.GetProperty("EntityID"), eo.GetProperty("BillID"));
                    if (strSet.Contains(fstr) == false)
                    {
                        strSet.Add(fstr);
                        entityID = Convert.ToInt32(eo.GetProperty("EntityID"));
                        billid = Convert.ToInt32(eo.GetProperty("BillID"));

                        // Common.GetTableName turns the entity ID into its table name. billid is
                        // an int, so it goes into the SQL as is.
                        sb.AppendLine(string.Format(" update {0} set isTrans=1 where id={1}", Common.GetTableName(entityID), billid));
                        sbprivate.Append(string.Format(" cmd {0}_{1}", Common.GetTableName(entityID), billid));
                        // For entity 2275050 with the switch on, the linked jzPreJnl row is
                        // flagged through jzTollConverter, and the jzRefundment row through
                        // jzTollConverterSource.
                        if (isShare && entityID == 2275050)
                        {
                            sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select PreJnlID from jzTollConverter where ID={1})", "jzPreJnl", billid));
                            sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select RefundmentID from jzTollConverterSource where TollConverterID={1})", "jzRefundment", billid));
                        }

                        int Yeary = 0;
                        int nyear = 0;
                        // When IsSplitTable reports split storage, the same flag is also written
                        // to the table with _PrevYear appended and to the table with "_" plus the
                        // returned nyear appended. The linked jzPreJnl_PrevYear and jzRefundment
                        // tables with the nyear suffix follow the same rule.
                        if (BaseFunc.IsSplitTable(this.Context, entityID, ref Yeary, ref nyear))
                        {
                            sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(entityID) + "_PrevYear", billid));
                            sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(entityID) + "_" + nyear, billid));
                            if (isShare && entityID == 2275050)
                            {
                                sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select PreJnlID from jzTollConverter where ID={1})", "jzPreJnl_PrevYear", billid));
                                sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select RefundmentID from jzTollConverterSource where TollConverterID={1})", "jzRefundment_" + nyear, billid));
                            }
                        }
                    }
                }
                #endregion
            }
            else if (recbill.details != null && recbill.details.Count > 0)
            {
                List<string> strSet = new List<string>();
                string fstr = string.Empty;
                int entityID = 0;
                int billid = 0;

                #region 根据收款单的明细去修改
                // Fallback when the entity has no children: the same updates are built from the
                // in-memory details, one per distinct EntityID and BillID.
                foreach (RecBillDetail redetail in recbill.details)
                {
                    foreach (BillDetailItem rebill in redetail.LstBillID)
                    {
                        fstr = string.Format("{0}.{1}", redetail.EntityID, rebill.BillID);
                        if (strSet.Contains(fstr) == false)
                        {
                            strSet.Add(fstr);
                            entityID = Convert.ToInt32(redetail.EntityID);
                            billid = Convert.ToInt32(rebill.BillID);

                            sb.AppendLine(string.Format(" update {0} set isTrans=1 where id={1}", Common.GetTableName(entityID), billid));
                            sbprivate.Append(string.Format(" cmd2 {0}_{1}", Common.GetTableName(entityID), billid));

                            if (isShare && entityID == 2275050)
                            {
                                sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select PreJnlID from jzTollConverter where ID={1})", "jzPreJnl", billid));
                                sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select RefundmentID from jzTollConverterSource where TollConverterID={1})", "jzRefundment", billid));
                            }

                            int Yeary = 0;
                            int nyear = 0;
                            if (BaseFunc.IsSplitTable(this.Context, entityID, ref Yeary, ref nyear))
                            {
                                sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(entityID) + "_PrevYear", billid));
                                sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(entityID) + "_" + nyear, billid));
                                if (isShare && entityID == 2275050)
                                {
                                    sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select PreJnlID from jzTollConverter where ID={1})", "jzPreJnl_PrevYear", billid));
                                    sb.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select RefundmentID from jzTollConverterSource where TollConverterID={1})", "jzRefundment_" + nyear, billid));
                                }
                            }
                        }
                    }
                }
                #endregion
            }
        }
        /// <summary>
        ///传送收款工单
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="SCBillNo"></param>
        /// <returns></returns>
        protected bool TransRecBill(ReceBill bill, ref string strMessage, out string SCBillNo)
        {
            // Sends one bill and returns true with the share-center number in SCBillNo on success.
            // A login-failure status leads to up to five more attempts, 100 ms apart. Any other
            // failure stops at once with its status in strMessage.
            SCBillNo = "";
            easResult result = easCommonFun.SetCollectTheBill(bill.easRecBill);
            //更新成功
            if (string.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SCBillNo = result.data;
                return true;
            }
            int tryTimes = 5;
            while (tryTimes > 0)
            {
                if (result.status.IndexOf("登录接口失败") >= 0)
                {
                    Thread.Sleep(100);
                    result = easCommonFun.SetCollectTheBill(bill.easRecBill);
                }
                //更新成功
                if (string.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    SCBillNo = result.data;
                    return true;
                }
                //说明没有登录成功
                if (result.status.IndexOf("登录接口失败") < 0)
                {
                    strMessage = result.status;
                    return false;
                }
                tryTimes--;
                if (tryTimes == 0)
                    break;

            }

            // Reached only after all five retries failed to log in, so strMessage still holds a
            // login-failure status.
            strMessage = result.status;
            return false;
        }


        /// <summary>
        /// 组织构建收款工单数据
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public List<ReceBill> GetRecTransData(int OrgID, int EntityID, ArrayList arrBills, ref string strMessage, out bool AllowPort)
        {
            // Builds work orders from the organization's share-center configuration. It returns
            // null when no configuration exists, or when transfer is switched off, which also sets
            // AllowPort to false. For EntityID above 0, one query runs with flag 1 for 746, 2 for
            // 468 and 0 otherwise. A second query returning all rows then supplies the reasons for
            // rows left out. For EntityID 0 the query runs with flags 0, 1 and 2 and no reasons
            // are collected. File numbers of matching VAT invoices are attached at the end.
            AllowPort = true;
            //1.得到共享中心的组织机构传送配置
            ShareCenterConfig config = Common.GetTransSet(this.Context, OrgID);
            BaseFunc.WriteLog("RecTimeLog", LogFlag + " configset");

            List<ReceBill> listBills = new List<ReceBill>();
            if (config == null)
            {
                strMessage = "组织机构没有进行共享中心配置";
                return null;
            }
            else if (config.htRecTrans.ContainsKey(OrgID) && (bool)config.htRecTrans[OrgID] == false)
            {
                AllowPort = false;
                strMessage = "组织机构配置为不传送收款工单";
                return null;
            }
            int flag = 0;
            //2.批量构建工单
            if (EntityID > 0)
            {
                if (EntityID == 746)
                    flag = 1;
                if (EntityID == 468)
                    flag = 2;

                DataTable dt = Common.GetData(this.Context, Common.GetRecTransSql(Context, OrgID, config, EntityID, arrBills, flag));
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " data" + dt.Rows.Count);
                if (dt.Rows.Count > 0)
                {
                    GetReccBill(this.Context, listBills, config, OrgID, dt);
                }
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " bill" + listBills.Count);

                DataTable dtAll = Common.GetData(this.Context, Common.GetRecTransSqlAll(Context, OrgID, config, EntityID, arrBills, flag));
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " dataAll" + dtAll.Rows.Count);

                // Rows present in dtAll but missing from dt are explained by LogNotTransList.
                // strMessage is replaced only when dtAll has rows.
                if (dtAll.Rows.Count > 0)
                {
                    strMessage = LogNotTransList(dt, dtAll, OrgID);
                }
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " LogNotTransList");
            }
            else
            {
                // The three result sets are merged into one list. A table with no rows simply adds
                // no bills.
                DataTable dt = Common.GetData(this.Context, Common.GetRecTransSql(Context, OrgID, config, EntityID, arrBills, 0));
                GetReccBill(this.Context, listBills, config, OrgID, dt);

                dt = Common.GetData(this.Context, Common.GetRecTransSql(Context, OrgID, config, EntityID, arrBills, 1));
                GetReccBill(this.Context, listBills, config, OrgID, dt);

                dt = Common.GetData(this.Context, Common.GetRecTransSql(Context, OrgID, config, EntityID, arrBills, 2));
                GetReccBill(this.Context, listBills, config, OrgID, dt);
            }

            BaseFunc.WriteLog("RecTimeLog", LogFlag + " InvoiceImage..");
            #region 增值税发票
            //增值税发票ID
            int oper_inv_id = 2275314;
            string ImageCodePrefix = "";
            if (new Jallevex.MetaData.DataEntityFactory(this.Context).FindObject(oper_inv_id) != null)
            {
                EntityObjectFactory billFactory = EntityObjectFactory.GetInstance(Context, 2273975);
                try
                {
                    // The returned dictionary's ImageCodePrefix entry starts every file number
                    // built below.
                    Dictionary<string, string> hsobj = easWebService.InitWebServiceConfig(ref ImageCodePrefix);
                    Jallevex.Common.Log.LogHelper.Write("VALNONEXlog", string.Format("收款单凭证0:{0}", JsonConvert.SerializeObject(listBills)));


                    List<string> sqllist = new List<string>();
                    foreach (var bill in listBills)
                    {
                        if (bill.details != null)
                        {
                            foreach (var rdetails in bill.details)
                            {
                                // Builds one query per detail line. It selects invoice rows with a
                                // non-empty taxnumber and the line's EntityID whose BillID,
                                // DetailEntityID and DetailID each fall in that line's lists. The
                                // three IN lists are matched separately, not as combined tuples.
                                List<int> BillIDlist = rdetails.LstBillID.Select(e => e.BillID).ToList();
                                List<int> DetailEntityIDlists = rdetails.LstBillID.Select(e => e.DetailEntityID).ToList();
                                List<int> DetailIDlists = rdetails.LstBillID.Select(e => e.DetailBillID).ToList();

                                string strprefix = string.Format(@"select d.taxnumber,d.taxno,a.BillID ,a.DetailEntityID,a.DetailID,d.entityid from jzvatinvoicebills a                                                     
                                                    left join jzvatinvoicedetail c on a.vatinvoicedetailid = c.id
                                                    left join jzvatinvoice d on d.id = c.vatinvoiceid
                                                    where d.taxnumber <> '' and a.BillID in ({0}) and a.DetailEntityID in ({1}) and a.DetailID in ({2}) and d.entityid={3}", string.Join(",", BillIDlist), string.Join(",", DetailEntityIDlists), string.Join(",", DetailIDlists), rdetails.EntityID);

                                sqllist.Add(strprefix);
                            }
                        }
                    }

                    DataTable dt_union = null;
                    if (sqllist.Count > 0)
                    {
                        Jallevex.Core.NativeQueryCommand nativeQuery = new Jallevex.Core.NativeQueryCommand();
                        // All per-line queries are joined with UNION ALL and run once through
                        // GetViewSql.
                        nativeQuery.CommandText = BaseFunc.GetViewSql(this.Context, string.Join(" UNION ALL ", sqllist));
                        dt_union = Context.GetDataTableFromDataStore(nativeQuery);
                    }

                    if (dt_union != null && dt_union.Rows.Count > 0)
                    {
                        foreach (var bill in listBills)
                        {
                            List<string> FileNo = new List<string>();
                            if (bill.details != null)
                            {
                                foreach (var rdetails in bill.details)
                                {
                                    List<int> BillIDlist = rdetails.LstBillID.Select(e => e.BillID).ToList();
                                    List<int> DetailEntityIDlists = rdetails.LstBillID.Select(e => e.DetailEntityID).ToList();
                                    List<int> DetailIDlists = rdetails.LstBillID.Select(e => e.DetailBillID).ToList();
                                    // Applies the same filter in memory to pick this detail line's
                                    // invoice rows out of the combined result.
                                    DataRow[] dr = dt_union.Select(string.Format("BillID in ({0}) and DetailEntityID in ({1}) and DetailID in ({2}) and entityid={3}", string.Join(",", BillIDlist), string.Join(",", DetailEntityIDlists), string.Join(",", DetailIDlists), rdetails.EntityID));
                                    if (dr.Length > 0)
                                    {
                                        foreach (var d in dr)
                                        {   
                                            // A file number is prefix-taxnumber-taxno; prefix P,
                                            // taxnumber 123 and taxno 45 give P-123-45. Duplicates
                                            // within one bill are dropped.
                                            string str = hsobj["ImageCodePrefix"] + "-" + d["taxnumber"].ToString() + "-" + d["taxno"].ToString();
                                            if (!FileNo.Contains(str))
                                            {
                                                FileNo.Add(str);
                                            }
                                        }
                                    }
                                }

                            }
                            if (FileNo.Count > 0)
                            {
                                bill.easRecBill.FileNo = string.Join(",", FileNo);
                                // Every bill with the same GroupID gets the joined list, including
                                // fee orders that have no details of their own. A later bill of
                                // the group that has its own invoices overwrites the list.
                                List<ReceBill> recBill = listBills.FindAll(e => e.GroupID == bill.GroupID);
                                if (recBill != null)
                                {
                                    foreach (var r in recBill)
                                    {
                                        r.easRecBill.FileNo = string.Join(",", FileNo);
                                    }
                                }

                            }

                        }
                    }
                    Jallevex.Common.Log.LogHelper.Write("VALNONEXlog", string.Format("收款单凭证:{0}", JsonConvert.SerializeObject(listBills)));
                }
                catch (Exception ex)
                {
                    Jallevex.Common.Log.LogHelper.Write("VALNONEXlog", string.Format("收款单凭证异常:{0}", ex.ToString()));
                }

            }
            #endregion
            BaseFunc.WriteLog("RecTimeLog", LogFlag + " InvoiceImage end");

            return listBills;
        }

        /// <summary>
        /// For each distinct EntityID_ID in dtAll that has no row in dtTrans, writes one line of
        /// reasons. The reasons are: the bill is not checked (CheckID 0); it has no settle account;
        /// it has no bank transaction number (not required for entity 2275050); it is an internal
        /// carry-over (TollRecTypeID above 0); or a work order already exists (SourceNo set).
        /// Several reasons may apply to one bill. A bill matching none still gets its header line.
        /// </summary>
        private string LogNotTransList(DataTable dtTrans, DataTable dtAll, int OrgID)
        {
            StringBuilder sbMessge = new StringBuilder();
            List<string> lstBillKey = new List<string>();

            StringBuilder sbWhy = new StringBuilder();
            foreach (DataRow dr in dtAll.Rows)
            {
                // Every row's key goes to the general log, duplicates included.
                BaseFunc.WriteLog(string.Format("{0}_{1}", dr["EntityID"], dr["ID"]));

                if (lstBillKey.Contains(string.Format("{0}_{1}", dr["EntityID"], dr["ID"])) == false)
                {
                    sbWhy = new StringBuilder();
                    lstBillKey.Add(string.Format("{0}_{1}", dr["EntityID"], dr["ID"]));
                    if (dtTrans.Select(string.Format("EntityID={0} and ID={1}", dr["EntityID"], dr["ID"])).Length == 0)
                    {
                        sbWhy.AppendFormat("单据{0}工单传送失败：", dr["BillNO"]);
                        if (Convert.ToInt32(dr["CheckID"]) == 0)
                        {
                            sbWhy.Append("单据未审核;");
                        }
                        if (Convert.ToInt32(BaseFunc.isNull(dr["SettleAccountID"], 0)) == 0)
                        {
                            sbWhy.Append("未填写结算账户;");
                        }
                        if (BaseFunc.isNull(dr["TransNo"], "").ToString() == "" && BaseFunc.isNull(dr["EntityID"], "").ToString() != "2275050")
                        {
                            sbWhy.Append("未填写银行交易号;");
                        }
                        if (Convert.ToInt32(BaseFunc.isNull(dr["TollRecTypeID"], 0)) > 0)
                        {
                            sbWhy.Append("内部结转收费;");
                        }
                        if (BaseFunc.isNull(dr["SourceNo"], "").ToString() != "")
                        {
                            sbWhy.Append(string.Format("已在收款工单列表中存在，源单号{0}", dr["SourceNo"]));
                        }
                        BaseFunc.WriteLog(sbWhy.ToString());
                        Common.WriteLog(this.Context, OrgID, 2, sbWhy.ToString());
                        sbMessge.AppendLine(sbWhy.ToString());
                    }
                }
            }
            return sbMessge.ToString();
        }

        /// <summary>
        /// 生成收款工单
        /// </summary>
        /// <returns></returns>
        public void GetReccBill(ObjectContext obj, List<ReceBill> listBills, ShareCenterConfig config, int OrgID, DataTable dt)
        {
            // lstPoundage is shared by every settle group in this call. A bill's fee order is
            // therefore created only once, even when its rows fall into several groups.
            ArrayList lstPoundage = new ArrayList();

            // Each htEasSettle entry is one settle group. Its value lists settle type IDs, and the
            // first ID selects an ExportRule from htSettleTypeTotal. With a rule,
            // Common.GetRecBillByTotal builds the bills; without one, GetRecBillByJnl builds one
            // order per row.
            foreach (DictionaryEntry de in config.htEasSettle)
            {
                ArrayList alSettle = de.Value as ArrayList;
                //脚本传送
                ExportRule ruleTotal = config.htSettleTypeTotal[Convert.ToInt32(alSettle[0])] as ExportRule;
                BaseFunc.WriteLog("RecTimeLog", LogFlag + " Settle" + de.Key.ToString());
                if (ruleTotal != null)
                {
                    BaseFunc.WriteLog("RecTimeLog", LogFlag + "total");
                    List<ReceBill> tbills = Common.GetRecBillByTotal(obj, OrgID, dt, ruleTotal, config, de.Key.ToString(), alSettle, lstPoundage);
                    // A null result from GetRecBillByTotal adds no bills.
                    if (tbills != null)
                    {
                        listBills.AddRange(tbills);
                    }
                    BaseFunc.WriteLog("RecTimeLog", LogFlag + "total end");
                }
                else
                {
                    BaseFunc.WriteLog("RecTimeLog", LogFlag + "jnl");
                    listBills.AddRange(GetRecBillByJnl(dt, OrgID, alSettle, config, de.Key.ToString(), lstPoundage));
                    BaseFunc.WriteLog("RecTimeLog", LogFlag + "jnlend");
                }
            }
        }

        /// <summary>
        /// 转化为标准收款工单
        /// </summary>
        /// <param name="dt">对接表数据</param>
        /// <param name="arrType">结算类型</param>
        /// <returns></returns>
        protected List<ReceBill> GetRecBillByJnl(DataTable dt, int OrgID, ArrayList arrType, ShareCenterConfig config, string EasType, ArrayList lstPoundage)
        {
            // Builds a DataTable filter such as "SettleTypeID=3 or SettleTypeID=5" from the
            // group's settle types. The arrType elements are cast to string, so they must be
            // strings.
            StringBuilder sbType = new StringBuilder();
            foreach (string str in arrType)
            {
                if (sbType.Length > 0)
                {
                    sbType.AppendFormat(" or ", new object[0]);
                }
                //要根据配置结算方式进行分开传送
                sbType.AppendFormat("SettleTypeID={0}", str);
            }
            //循环构造收款工单
            bool isForegiftSettle = dt.Columns.Contains("ForegiftSettleID");
            List<ReceBill> listBills = new List<ReceBill>();
            DataRow[] getBills = dt.Select(sbType.ToString());
            // When no row matches, the settle types are logged if the table had any data, and an
            // empty list is returned.
            if (getBills == null || getBills.Length == 0)
            {
                if (dt.Rows.Count > 0)
                {
                    sbType = new StringBuilder();
                    foreach (string str in arrType)
                    {
                        sbType.AppendFormat("{0},", str);
                    }
                    BaseFunc.WriteLog(string.Format("结算方式{0}无数据传送", sbType.ToString()));
                }
                return listBills;
            }

            sbType = new StringBuilder();
            // One BillLotParms object is reused for every row. Its fields are overwritten before
            // each GetEasRecBill call.
            BillLotParms par = new BillLotParms();
            par.Organization = OrgID;
            DataTable dtBill = getBills.CopyToDataTable<DataRow>();

            //按各类型单据构建标准工单
            BaseFunc.WriteLog("RecTimeLog", LogFlag + "jnl v");
            List<string> lstBillKey = new List<string>();
            // Rows are grouped by EntityID and ID so each source bill is visited once, but every
            // row of that bill still becomes its own order below.
            foreach (DataRow dr in dtBill.Rows)
            {
                if (lstBillKey.Contains(string.Format("{0}_{1}", dr["EntityID"], dr["ID"])) == false)
                {
                    lstBillKey.Add(string.Format("{0}_{1}", dr["EntityID"], dr["ID"]));

                    DataRow[] giTObjs = dtBill.Select(string.Format("EntityID={0} and ID={1}", dr["EntityID"], dr["ID"]));

                    BaseFunc.WriteLog("RecTimeLog", LogFlag + "jnl v" + giTObjs.Length);
                    foreach (DataRow dr1 in giTObjs)
                    {
                        ReceBill bill = new ReceBill();//一个收款工单对象
                        bill.details = new List<RecBillDetail>();
                        if (isForegiftSettle)
                        {
                            bill.details.Add(
                            new RecBillDetail(
                                Convert.ToInt32(dr1["EntityID"]),
                                Convert.ToInt32(dr1["ID"]),
                                Convert.ToInt32(BaseFunc.isNull(dr1["DetailEntityID"], 0)),
                                Convert.ToInt32(BaseFunc.isNull(dr1["DetailID"], 0)),
                                Convert.ToInt32(BaseFunc.isNull(dr1["ForegiftSettleID"], 0))
                                ));

                        }
                        else
                        {
                            bill.details.Add(
                                 new RecBillDetail(
                                     Convert.ToInt32(dr1["EntityID"]),
                                     Convert.ToInt32(dr1["ID"]),
                                     Convert.ToInt32(BaseFunc.isNull(dr1["DetailEntityID"], 0)),
                                     Convert.ToInt32(BaseFunc.isNull(dr1["DetailID"], 0))
                                     ));

                        }
                        bill.easRecBill = new easRecBill();

                        // With a LotNo column, the group is that lot and the primary entity is
                        // fixed at 2274393. Otherwise the group is EntityID_BillNo, such as
                        // 746_R001, and the primary entity is the row's EntityID.
                        if (dr1.Table.Columns.Contains("LotNo"))
                        {
                            bill.GroupID = dr1["LotNo"].ToString();
                            bill.priEntityID = 2274393;
                        }
                        else
                        {
                            bill.GroupID = dr1["EntityID"].ToString() + "_" + dr1["BillNo"].ToString();
                            bill.priEntityID = Convert.ToInt32(dr1["EntityID"]);
                        }

                        par.EntityID = Convert.ToInt32(BaseFunc.isEmpty(dr1["EntityID"], 0));
                        par.SettleType = Convert.ToInt32(BaseFunc.isEmpty(dr1["SettleTypeID"], 0));
                        par.PosMacID = Convert.ToInt32(BaseFunc.isEmpty(dr1["PosMac"], 0));
                        par.SettleAccount = Convert.ToInt32(BaseFunc.isEmpty(dr1["SettleAccountID"], 0));
                        par.TransNo = BaseFunc.isEmpty(dr1["TransNo"], "").ToString();
                        par.Enabled = false;
                        //收法单据类型来构造收款工单标准格式
                        BaseFunc.WriteLog("RecTimeLog", LogFlag + "jnl bill");
                        // The last bool tells GetEasRecBill whether no fee order exists yet for
                        // this EntityID_BillNo. It is evaluated before the key is added below, so
                        // it is true for the first row of a bill that has a fee.
                        Common.GetEasRecBill(this.Context, bill.easRecBill, OrgID, dr1, config, EasType, !lstPoundage.Contains(dr1["EntityID"].ToString() + "_" + dr1["BillNo"].ToString()), par);
                        listBills.Add(bill);
                        BaseFunc.WriteLog("RecTimeLog", LogFlag + "jnl billend");

                        List<int> lstColl = Common.GetCollectionPaymentTollItems(this.Context, OrgID);
                        BaseFunc.WriteLog("RecTimeLog", LogFlag + " lstColl");
                        // A row whose TollItemID is in the organization's collection-payment toll
                        // items is marked with isCollection "1".
                        if (dt.Columns.Contains("TollItemID") && lstColl.Contains(Convert.ToInt32(dr1["TollItemID"])))
                        {
                            bill.easRecBill.isCollection = "1";
                        }

                        if (dt.Columns.Contains("InvoiceNumber"))
                        {
                            bill.easRecBill.InvoiceNumber = dr1["InvoiceNumber"].ToString();
                        }

                        // For entity 746 the rate is chosen in this order. The row's TaxRate is
                        // used when isAfterAmount is true. Failing that, the toll item's rate is
                        // used when there is no isAfterAmount column and TollItemID is above 0.
                        // Otherwise the rate is 0.06, and that includes a row with isAfterAmount
                        // false. Percentages are divided by 100 and rounded to two places, so 6
                        // becomes 0.06 and 13.5 becomes 0.14.
                        if (par.EntityID == 746)
                        {
                            if (dt.Columns.Contains("isAfterAmount") && Convert.ToBoolean(dr1["isAfterAmount"]))
                            {
                                bill.easRecBill.TaxRate = Math.Round(Convert.ToDecimal(dr1["TaxRate"]) / 100, 2).ToString();
                            }
                            else if (!dt.Columns.Contains("isAfterAmount") && dt.Columns.Contains("TollItemID") && Convert.ToInt32(dr1["TollItemID"]) > 0)
                            {
                                bill.easRecBill.TaxRate = Math.Round(Common.GetTollTaxRate(this.Context, OrgID, Convert.ToInt32(dr1["TollItemID"])) / 100, 2).ToString();
                            }
                            else
                            {
                                bill.easRecBill.TaxRate = "0.06";
                            }
                        }
                        else
                        {
                            // For other entities: with no TaxRate column, the toll item's rate is
                            // used when TollItemID is above 0, and 0.00 otherwise. With a TaxRate
                            // column, the row's value is used.
                            if (!dt.Columns.Contains("TaxRate") && dt.Columns.Contains("TollItemID") && Convert.ToInt32(dr1["TollItemID"]) > 0)
                            {
                                bill.easRecBill.TaxRate = Math.Round(Common.GetTollTaxRate(this.Context, OrgID, Convert.ToInt32(dr1["TollItemID"])) / 100, 2).ToString();
                            }
                            else if (!dt.Columns.Contains("TaxRate"))
                            {
                                bill.easRecBill.TaxRate = "0.00";
                            }
                            else
                            {
                                bill.easRecBill.TaxRate = Math.Round(Convert.ToDecimal(dr1["TaxRate"]) / 100, 2).ToString();
                            }
                        }

                        if (dt.Columns.Contains("InvoiceNumber"))
                        {
                            bill.easRecBill.InvoiceNumber = dr1["InvoiceNumber"].ToString();
                        }

                        // A non-zero Poundage creates one extra fee order per EntityID_BillNo. It
                        // has the same group and primary entity as the main order and is filled by
                        // GetEasRecBillCharge from the main order and the fee amount. The fee
                        // order carries no details, so it flags no source bill when sent.
                        if (Convert.ToDecimal(dr1["Poundage"]) != Decimal.Zero && !lstPoundage.Contains(dr1["EntityID"].ToString() + "_" + dr1["BillNo"].ToString()))
                        {
                            lstPoundage.Add(dr1["EntityID"].ToString() + "_" + dr1["BillNo"].ToString());
                            ReceBill bill2 = new ReceBill();
                            bill2.easRecBill = new easRecBill();
                            if (dr1.Table.Columns.Contains("LotNo"))
                            {
                                bill2.GroupID = dr1["LotNo"].ToString();
                                bill2.priEntityID = 2274393;
                            }
                            else
                            {
                                bill2.GroupID = dr1["EntityID"].ToString() + "_" + dr1["BillNo"].ToString();
                                bill2.priEntityID = Convert.ToInt32(dr1["EntityID"]);
                            }
                            //构造单笔手续费
                            BaseFunc.WriteLog("RecTimeLog", LogFlag + "  charge1");
                            Common.GetEasRecBillCharge(this.Context.Clone(), bill.easRecBill, dr1, bill2.easRecBill, Convert.ToDecimal(dr1["Poundage"]));
                            listBills.Add(bill2);
                            BaseFunc.WriteLog("RecTimeLog", LogFlag + "  charge2");
                        }


                    }

                }
            }

            return listBills;
        }

        /// <summary>
        ///  批量推送
        /// </summary>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public string BatchTransRecBill(int OrgID)
        {
            // Builds orders for every entity type at once (EntityID 0, flags 0 to 2) and sends
            // them through the stack-enabled overload. It does this without the isShareCenterPort
            // check, without the per-organization lock and without setting LogFlag. An empty list
            // is still passed on, and the settlement list is not used.
            string strMsg = "";
            bool AllowPort = true;
            List<ReceBill> lstBill = GetRecTransData(OrgID, 0, null, ref strMsg, out AllowPort);
            if (lstBill == null || AllowPort == false)
                return strMsg;

            ArrayList lstFSettle = null;
            return TransRecBill(OrgID, lstBill, out lstFSettle);
        }
    }


}
