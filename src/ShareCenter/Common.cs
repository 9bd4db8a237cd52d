/*
 * Shared helpers for sending receipt bills and settings to a share center. They cache each
 * organization's transfer settings, queue receipt bills as stack rows, mark source bills as
 * transferred with raw SQL, and provide log, cancellation and query helpers over the same store.
 * SetRecTransStack drives the main path: for each ReceBill it calls SaveRecBillStack, which
 * replaces any earlier center bill with the same source number. It then saves in batches and calls
 * SetTrans, which turns each bill's detail items into update statements aimed at tables named by
 * GetTableName. GetTransSet fills a ShareCenterConfig from the nearest non-forbidden setting on
 * the organization or its ancestors and keeps it in dicCongfig, and GetPayBaseDataSelect reads
 * that config's htbasedata to build select-column fragments.
 */
using Jallevex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;
using Jallevex.DAL;


namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 公共方法类
    /// </summary>
    public partial class Common
    {

        private static System.Collections.Hashtable htLotNo;
        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static string GetLog(System.Collections.Generic.Dictionary<string, object> result)
        {
            // Builds one text block from the result dictionary: the LogInfo entry first, then the
            // Value of each pair in the Exception entry, each piece followed by CR LF. For
            // example, LogInfo "ok" and exceptions "a" and "b" give three lines: ok, a, b. Any
            // exception thrown while building the text makes the method return an empty string, so
            // callers never see an error from here.
            try
            {
                StringBuilder sb = new StringBuilder();
                if (result.ContainsKey("LogInfo"))
                {
                    sb.Append(result["LogInfo"] + "\r\n");
                }
                if (result.ContainsKey("Exception"))
                {
                    // The as cast yields null when the Exception entry is not a List of string
                    // pairs, and that entry is then skipped without error.
                    var exceptionList = result["Exception"] as System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>;
                    if (exceptionList != null && exceptionList.Count > 0)
                    {
                        foreach (var item in exceptionList)
                        {
                            sb.Append(item.Value + "\r\n");
                        }
                    }
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// 写入传送日志
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="OrgID"></param>
        /// <param name="Type"></param>
        /// <param name="Content"></param>
        public static void WriteLog(ObjectContext objContext, int OrgID, int Type, string Content)
        {
            // Inserts one row into jzzsShareCenterLog, stamped with the database server's current
            // time from getdate(). Any exception, including one from a null Content, is caught and
            // dropped, so a failed log write never reaches the caller.
            try
            {
                string strValue = Content;
                // Content longer than 2000 characters is cut to its first 1999. For example, 2500
                // characters become 1999, while content of exactly 2000 characters is kept whole.
                if (strValue.Length > 2000)
                {
                    strValue = strValue.Substring(0, 1999);
                }
                NativeQueryCommand nqc = new NativeQueryCommand();

                nqc.CommandText = string.Format(@"insert into jzzsShareCenterLog(OrganizationID,[Date],[Type],Content) values({0},getdate(),{1},'{2}')",
                    OrgID, Type, strValue.Replace("'", "''"));
                NativeQuery nq = new SqlNativeQuery();
                nq.ExecuteNonQuery(objContext.ConnectionString, nqc);
            }
            catch (Exception e)
            {

            }
        }
        /// <summary>
        /// 虚拟删除老凭证
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="OrgID"></param>
        /// <param name="VoucherID"></param>
        /// <param name="VouherNum"></param>
        /// <param name="GroupKey"></param>
        public static void SetVoucherDel(ObjectContext objContext, int OrgID, int VoucherID, string VouherNum, string GroupKey)
        {
            // Records a voucher cancellation request as a new row with isDeal 0 and the fixed
            // DealDate written in the statement; SetVoucherDelDeal later marks such rows as
            // handled. Errors are caught and dropped, so the caller is not told when the insert
            // fails.
            try
            {

                NativeQueryCommand nqc = new NativeQueryCommand();
                // A null voucher number or group key is written as an empty string, and single
                // quotes in both are doubled, as in WriteLog.
                nqc.CommandText = string.Format(@"insert into jzShareCenterVoucherCancel(OrgID,[ExVoucherID],[VoucherNumber],[GroupFlag],[Date],[isDeal],[DealDate])
values({0},{1},'{2}','{3}',getdate(),0,'1799-1-2')", OrgID, VoucherID,
                    (VouherNum ?? "").Replace("'", "''"), (GroupKey ?? "").Replace("'", "''"));
                NativeQuery nq = new SqlNativeQuery();
                nq.ExecuteNonQuery(objContext.ConnectionString, nqc);
            }
            catch (Exception er)
            {

            }
        }
        public static void SetVoucherDelDeal(ObjectContext objContext, int VoucherID)
        {
            // Marks every cancellation row whose ExVoucherID matches as handled, setting isDeal to
            // 1 and DealDate to the server time. The filter has no organization condition, so
            // matching rows are updated for any organization, and a voucher with no row updates
            // nothing. Errors are swallowed.
            try
            {


                NativeQueryCommand nqc = new NativeQueryCommand();
                nqc.CommandText = string.Format(@"update  jzShareCenterVoucherCancel set [isDeal]=1,[DealDate]=getdate()
where ExVoucherID={0}
 ", VoucherID);
                NativeQuery nq = new SqlNativeQuery();
                nq.ExecuteNonQuery(objContext.ConnectionString, nqc);
            }
            catch { }
        }

        public static bool isStackTrans(ObjectContext objContext, int OrgID)
        {
            // Reads system profile value 745 for the organization. Only a missing value or the
            // text "0" gives false; "1" or any other text gives true.
            object obj = Jallevex.BusinessObject.SystemProfile.GetSystemProfileValueByID(objContext, 745, OrgID);
            if (obj == null || obj.ToString() == "0")
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// 获取传送参数表
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public static ShareCenterConfig GetTransSet(ObjectContext objContext, int OrgID)
        {



            // Returns the cached config when this organization was built before. A null result
            // below is never cached, so an organization with no settings repeats the full lookup
            // on every call.
            if (dicCongfig.ContainsKey(OrgID))
            {
                return dicCongfig[OrgID];
            }
            ShareCenterConfig config = new ShareCenterConfig();
            EntityObjectFactory eof_trans = EntityObjectFactory.GetInstance(objContext, 2274407);
            eof_trans.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.DefFirst;
            eof_trans.IsGetNoDataAccess = true;
            // All non-forbidden setting rows are loaded once and then searched in memory for each
            // organization visited while walking up the tree.
            EntityObjectList transList = eof_trans.Find("Forbidden={0}", false);
            EntityObject transRow = null;
            EntityObjectFactory eof_org = EntityObjectFactory.GetInstance(objContext, 392);
            eof_org.IsGetNoDataAccess = true;
            EntityObject org = eof_org.FindObject(OrgID);
            // Walks from the organization up through ParentObject until one of them has a setting
            // row, so the nearest ancestor's setting wins. If the organization itself is not
            // found, org is null and the loop is skipped, leading to a null result.
            while (org != null)
            {
                transRow = transList.FindFirst("OrganizationID={0}", org.PrimaryKeyValue);
                if (transRow != null)
                {
                    break;
                }
                org = org.ParentObject;
            }
            // No setting on the organization or any ancestor: the caller gets null and nothing is
            // cached.
            if (transRow == null)
            {
                return null;
            }
            BaseFunc.WriteLog((transRow.GetProperty("Name")).ToString());

            System.Collections.Hashtable htSettleType = new System.Collections.Hashtable();
            System.Collections.Hashtable htEasSettle = new System.Collections.Hashtable();
            System.Collections.Hashtable htSettleTypeTotal = new System.Collections.Hashtable();

            config.htSettleType = htSettleType;
            config.htSettleTypeTotal = htSettleTypeTotal;
            config.htEasSettle = htEasSettle;
            // Optional columns are read only when the entity map has them. FeeItem and
            // PendingFeeType stay unset when their columns are missing, while DefUser falls back
            // to an empty string.
            if (transRow.EntityMap.GetDataEntityCol("FeeItem") != null)
            {
                config.FeeItem = (transRow.GetProperty("FeeItem")).ToString();
            }
            if (transRow.EntityMap.GetDataEntityCol("DefUser") != null)
            {
                config.DefUser = (transRow.GetProperty("DefUser")).ToString();
            }
            else
            {
                config.DefUser = "";
            }
            if (transRow.EntityMap.GetDataEntityCol("PendingFeeType") != null)
            {
                config.PendingFeeType = (transRow.GetProperty("PendingFeeType")).ToString();
            }
            // For each settle-type row, htSettleType maps SettleTypeID to the trimmed EAS settle
            // type, htSettleTypeTotal maps it to its export rule (null when no rule is linked),
            // and htEasSettle groups settle type IDs under the key type_ruleID. Example: settle
            // types 3 and 5 both mapped to " 01 " with rule 7 give the key "01_7" holding "3" and
            // "5".
            foreach (EntityObject tr in transRow.GetChildEntityObjects(2274408))
            {
                htSettleType[tr.GetProperty("SettleTypeID")] = ((tr.GetProperty("EASSettleType")).ToString()).Trim(); 
                htSettleTypeTotal[tr.GetProperty("SettleTypeID")] = GetExportRule(tr.GetRelatedObject("EASDataExportRuleID"));
                if (!htEasSettle.ContainsKey((tr.GetProperty("EASSettleType")).ToString().Trim() + "_" + (tr.GetProperty("EASDataExportRuleID"))))
                {
                    System.Collections.ArrayList arrySettleType = new System.Collections.ArrayList();
                    arrySettleType.Add((tr.GetProperty("SettleTypeID")).ToString());
                    htEasSettle[(tr.GetProperty("EASSettleType")).ToString().Trim() + "_" + (tr.GetProperty("EASDataExportRuleID"))] = arrySettleType;
                }
                else
                {
                    ((System.Collections.ArrayList)htEasSettle[(tr.GetProperty("EASSettleType")).ToString().Trim() + "_" + (tr.GetProperty("EASDataExportRuleID"))]).Add((tr.GetProperty("SettleTypeID")).ToString());
                }

            }
            System.Collections.Hashtable htProject = new System.Collections.Hashtable();
            System.Collections.Hashtable htRecTrans = new System.Collections.Hashtable();
            System.Collections.Hashtable htPayTrans = new System.Collections.Hashtable();
            System.Collections.Hashtable htRefundTaxFee = new System.Collections.Hashtable();
            config.htProject = htProject;
            config.htRecTrans = htRecTrans;
            config.htPayTrans = htPayTrans;
            config.htRefundTaxFee = htRefundTaxFee;
            // isNew is decided once, from the first project row: 0 when the IsTransRec column is
            // missing, 1 when it exists. With 0 every project is marked for both receipts and
            // payments; with 1 each row's own IsTransRec and IsTransPay flags are used.
            int isNew = -1;
            foreach (EntityObject tr in transRow.GetChildEntityObjects(2274409))
            {
                htProject[tr.GetProperty("ProjectID")] = ((tr.GetProperty("ProjectCode")).ToString()).Trim();
                if (isNew < 0)
                {
                    isNew = (tr.EntityMap.GetDataEntityCol("IsTransRec") == null ? 0 : 1);
                }
                if (isNew == 0)
                {
                    htRecTrans[tr.GetProperty("ProjectID")] = true;
                    htPayTrans[tr.GetProperty("ProjectID")] = true;
                }
                else
                {
                    if (isNew == 1)
                    {
                        htRecTrans[tr.GetProperty("ProjectID")] = (bool)tr.GetProperty("IsTransRec");
                        htPayTrans[tr.GetProperty("ProjectID")] = (bool)tr.GetProperty("IsTransPay");
                    }
                }
            }
            System.Collections.Hashtable htbasedata = new System.Collections.Hashtable();
            config.htbasedata = htbasedata;
            // htbasedata maps BaseInfoID to a pair of EntityID and EntityCol; GetPayBaseDataSelect
            // reads these pairs to choose the expression for each output column.
            foreach (EntityObject tr in transRow.GetChildEntityObjects(2274411))
            {
                htbasedata[tr.GetProperty("BaseInfoID")] = new System.Collections.DictionaryEntry((int)tr.GetProperty("EntityID"), tr.GetProperty("EntityCol"));
            }
            System.Collections.Hashtable htUser = new System.Collections.Hashtable();
            config.htUser = htUser;
            foreach (EntityObject tr in transRow.GetChildEntityObjects(2274444))
            {
                // htUser maps a system user ID to its EAS user text.
                htUser[tr.GetProperty("SysUserID")] = (tr.GetProperty("easUser")).ToString();
            }

            System.Collections.Hashtable htBizPayType = new System.Collections.Hashtable();
            System.Collections.Hashtable htBizTypeNumber = new System.Collections.Hashtable();
            config.htBizPayType = htBizPayType;
            config.htBizTypeNumber = htBizTypeNumber;
            // Each business type gets its pay type and its business type number; a repeated
            // BizType keeps the values of its last row.
            foreach (EntityObject tr in transRow.GetChildEntityObjects(2274519))
            {
                htBizPayType[tr.GetProperty("BizType")] = (tr.GetProperty("PayType")).ToString();
                htBizTypeNumber[tr.GetProperty("BizType")] = (tr.GetProperty("BizTypeNumber")).ToString();
            }

            // Refund tax fee codes are keyed by the tax rate's string form, so lookups must use
            // the same text form of the rate.
            foreach (EntityObject tr in transRow.GetChildEntityObjects(2275110))
            {
                htRefundTaxFee[(tr.GetProperty("TaxRate")).ToString()] = (tr.GetProperty("FeeTypeCode")).ToString();
            }
            // The finished config is stored so later calls for this organization return this same
            // instance without reading the entities again.
            dicCongfig.Add(OrgID, config);
            return dicCongfig[OrgID];
        }
        /// <summary>
        /// 获取收款汇总规则
        /// </summary>
        /// <param name="eoRule"></param>
        /// <returns></returns>
        private static ExportRule GetExportRule(EntityObject eoRule)
        {
            // Copies the rule entity's eleven boolean flags and its primary key into an
            // ExportRule. A null rule gives null, which is then stored as the settle type's entry
            // in htSettleTypeTotal.
            ExportRule eRule = new ExportRule();
            if (eoRule == null)
            {
                return null;
            }
            else
            {
                eRule.IsDay = (bool)eoRule.GetProperty("IsDay");
                eRule.IsMonth = (bool)eoRule.GetProperty("IsMonth");
                eRule.IsSettleAccount = (bool)eoRule.GetProperty("IsSettleAccount");
                eRule.IsOrg = (bool)eoRule.GetProperty("IsOrg");
                eRule.IsCommunity = (bool)eoRule.GetProperty("IsCommunity");
                eRule.IsBuild = (bool)eoRule.GetProperty("IsBuild");
                eRule.IsHouse = (bool)eoRule.GetProperty("IsHouse");
                eRule.IsCustomer = (bool)eoRule.GetProperty("IsCustomer");
                eRule.IsBankTranNum = (bool)eoRule.GetProperty("IsBankTranNum");
                eRule.IsBill = (bool)eoRule.GetProperty("IsBill");
                eRule.IsSettleType = (bool)eoRule.GetProperty("isSettleType");
                eRule.ID = (int)(eoRule.PrimaryKeyValue);
            }



            return eRule;
        }

        /// <summary>
        /// 设置收款单工单堆栈
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="OrgID"></param>
        /// <param name="ListRecbill"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static bool SetRecTransStack(ObjectContext Context, int OrgID, List<ReceBill> ListRecbill, ref string strMessage)
        {
            // lstSource collects every source number handled, so the failure log can list all of
            // them, including those from batches already saved.
            List<string> lstSource = new List<string>();
            try
            {
                StringBuilder sbMessage = new StringBuilder();
                EntityObjectFactory eofpb = EntityObjectFactory.GetInstance(Context, 2275196);
                int comKey = 0;
                List<ReceBill> lstBill = new List<ReceBill>();
                Dictionary<string, EntityObject> dicRecBillObj = new Dictionary<string, EntityObject>();
                foreach (ReceBill r in ListRecbill)
                {
                    lstSource.Add(r.easRecBill.SourceNo);
                    // Each bill gets a stack row of type ReceiveBill in status NotGenerateOrder,
                    // whose PortContent holds the whole ReceBill serialized as JSON.
                    EntityObject eoStack = eofpb.CreateObject();
                    eoStack.SetProperty("GroupKey", r.GroupID);
                    eoStack.SetProperty("PortType", (int)PortType.ReceiveBill);
                    eoStack.SetProperty("PortContent", Newtonsoft.Json.JsonConvert.SerializeObject(r));

                    eoStack.SetProperty("Status", (int)StackStatus.NotGenerateOrder);
                    eoStack.SetProperty("Date", DateTime.Now);
                    eoStack.SetProperty("BillDate", Convert.ToDateTime(r.easRecBill.Date));
                    eoStack.SetProperty("BillNo", r.easRecBill.SourceNo);
                    eoStack.SetProperty("OrganizationID", OrgID);
                    sbMessage.AppendLine(string.Format("收款工单:{0}已传送处理", r.easRecBill.SourceNo));
                    comKey++;
                    lstBill.Add(r);
                    // SaveRecBillStack replaces any earlier center bill with the same source
                    // number, and the new bill's key links the stack row to it. A SourceNo
                    // repeated within one batch makes the dictionary Add throw, which ends in the
                    // catch below.
                    EntityObject eoRecCenter = SaveRecBillStack(Context, OrgID, r);
                    eoStack.SetProperty("zsReceBillID", eoRecCenter.PrimaryKeyValue);
                    dicRecBillObj.Add(r.easRecBill.SourceNo, eoRecCenter);
                    // Every 20 bills the pending objects are saved and those 20 bills are flagged
                    // through SetTrans before the buffers are reset. Example: 45 bills give saves
                    // after the 20th and 40th, and the last 5 are handled after the loop.
                    // SaveNoCheck is set on the context here and not reset afterwards.
                    if (comKey >= 20)
                    {
                        Context.SaveNoCheck = true;
                        Context.SaveChanges();
                        if (!SetTrans(Context, lstBill)) throw new Exception("设置收款单传送状态失败");
                        foreach (KeyValuePair<string, EntityObject> a in dicRecBillObj)
                        {
                            BaseFunc.WriteLog(RecStackLog, string.Format("{0}-{1}", a.Key, a.Value.PrimaryKeyValue));
                        }
                        dicRecBillObj = new Dictionary<string, EntityObject>();
                        comKey = 0;
                        lstBill.Clear();
                    }
                }
                // Saves and flags the remaining bills. When the input count is a multiple of 20,
                // lstBill is empty here, so SetTrans builds no statements and returns true.
                Context.SaveChanges();
                if (!SetTrans(Context, lstBill)) throw new Exception("设置收款单传送状态失败");
                foreach (KeyValuePair<string, EntityObject> a in dicRecBillObj)
                {
                    BaseFunc.WriteLog(RecStackLog, string.Format("{0}-{1}", a.Key, a.Value.PrimaryKeyValue));
                }
                strMessage = sbMessage.ToString();
                return true;
            }
            catch (Exception er)
            {
                // Any failure, including a false result from SetTrans, calls RejectChanges, puts
                // the reason into strMessage and logs every source number seen. This method does
                // nothing further about batches that finished before the failure.
                Context.RejectChanges();
                strMessage = "保存工单堆栈失败：" + er.Message;
                BaseFunc.WriteLog(RecStackLog, "更新单据传送状态异常：" + strMessage + Newtonsoft.Json.JsonConvert.SerializeObject(lstSource));
                return false;
            }
        }
        /// <summary>
        /// 保存收款单
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="OrgID"></param>
        /// <param name="recBill"></param>
        public static EntityObject SaveRecBillStack(ObjectContext Context, int OrgID, ReceBill recBill)
        {
            #region 创建收款单信息
            // Builds the center copy of one receipt and its detail rows without saving them;
            // SetRecTransStack calls SaveChanges for its batches.
            EntityObjectFactory eofRecBill = Jallevex.Core.EntityObjectFactory.GetInstance(Context, 2274446);
            EntityObjectFactory eofStack = Jallevex.Core.EntityObjectFactory.GetInstance(Context, 2275196);
            // An existing bill with the same SourceNo is replaced. Its stack row is deleted only
            // while it is still in NotGenerateOrder status, and the old bill is logged through
            // WriteDelBillLog before it is deleted.
            EntityObject eoReoBill = eofRecBill.FindFirst("SourceNo={0}", recBill.easRecBill.SourceNo);
            if (eoReoBill != null)
            {
                EntityObject eos = eofStack.FindFirst("zsReceBillID={0} and PortType={1} and Status={2}",
                    eoReoBill.PrimaryKeyValue, ShareCenter.PortType.ReceiveBill, (int)ShareCenter.StackStatus.NotGenerateOrder);
                if (eos != null)
                {
                    eos.Delete();
                }
                WriteDelBillLog(eoReoBill);
                eoReoBill.Delete();
            }
            EntityObject eoRec = eofRecBill.CreateObject();
            eoRec.SetProperty("OrganizationID", OrgID);
            eoRec.SetProperty("Amount", Convert.ToDecimal(recBill.easRecBill.Amount));
            eoRec.SetProperty("Charge", Convert.ToDecimal(recBill.easRecBill.Charge));
            eoRec.SetProperty("SourceNo", recBill.easRecBill.SourceNo);
            eoRec.SetProperty("OrgCode", recBill.easRecBill.OrgCode);
            eoRec.SetProperty("RecBankAccount", recBill.easRecBill.RecBankAccount);
            eoRec.SetProperty("RecBank", recBill.easRecBill.RecBank);
            eoRec.SetProperty("Currency", recBill.easRecBill.Currency);
            eoRec.SetProperty("RecType", recBill.easRecBill.RecType);
            eoRec.SetProperty("Abstract", recBill.easRecBill.Abstract);
            eoRec.SetProperty("CustomerType", recBill.easRecBill.IsInternalCustomer);
            eoRec.SetProperty("CustomerNumber", recBill.easRecBill.CustomerNumber);
            eoRec.SetProperty("CustomerName", recBill.easRecBill.CustomerName);
            eoRec.SetProperty("RecProperty", recBill.easRecBill.RecProperty);
            eoRec.SetProperty("HouseNumber", recBill.easRecBill.HouseNumber);
            eoRec.SetProperty("TollDate", recBill.easRecBill.TollDate);
            eoRec.SetProperty("easLotNo", recBill.easRecBill.LotNo);
            eoRec.SetProperty("TransNo", recBill.easRecBill.TransNo);
            eoRec.SetProperty("LotNo", recBill.GroupID);
            eoRec.SetProperty("TransState", (int)Jallevex.Framework.ShareCenter.TransStateEnum.NotGeneratedOrder);
            // IsTransFileNo is set to 1 only for a non-empty FileNo; otherwise it is left unset.
            if (recBill.easRecBill.FileNo.Length > 0)
            {
                eoRec.SetProperty("IsTransFileNo", 1);
            }
            // PriEntityID is written only when the bill entity has that column.
            if (eoRec.EntityMap.GetDataEntityCol("PriEntityID") != null)
            {
                eoRec.SetProperty("PriEntityID", recBill.priEntityID);
            }
            EntityObjectFactory eofPay = Jallevex.Core.EntityObjectFactory.GetInstance(Context, 2274447);
            #endregion
            //保存收款单详细
            if (recBill.details != null)
            {
                // One detail row is created for each BillDetailItem across all details, each
                // pointing back to the new bill through zsReceBillID. Example: two details holding
                // 3 and 2 items give 5 rows; null details give none.
                foreach (RecBillDetail r in recBill.details)
                {
                    foreach (BillDetailItem b in r.LstBillID)
                    {
                        EntityObject eoRecDetail = eofPay.CreateObject();
                        eoRecDetail.SetProperty("EntityID", r.EntityID);
                        eoRecDetail.SetProperty("BillID", b.BillID);
                        eoRecDetail.SetProperty("zsReceBillID", eoRec.PrimaryKeyValue);
                        eoRecDetail.SetProperty("ForegiftSettleID", b.ForegiftSettleID);
                        eoRecDetail.SetProperty("DetailEntityID", b.DetailEntityID);
                        eoRecDetail.SetProperty("DetailID", b.DetailBillID);
                    }
                }
            }
            return eoRec;
        }
        /// <summary>
        /// 设置和单据传送状态
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="ListRecbill"></param>
        /// <param name="TransFlag"></param>
        public static bool SetTrans(ObjectContext Context, List<ReceBill> ListRecbill, int TransFlag = 1)
        {
            // bAllSet starts true and turns false when any batch fails to run; SetRecTransStack
            // treats false as a failure and throws.
            bool bAllSet = true;
            // The share center port check is made once per call. When it is true, jzTollConverter
            // bills (entity 2275050) also flag their linked jzPreJnl and jzRefundment rows.
            bool isShareCenterPort = BaseFunc.isShareCenterPort(Context, 0);
            List<string> lstKey = new List<string>();
            string comKey = string.Empty;
            int entityNew2 = 0;
            int billIDNew = 0;
            StringBuilder sbExec = new StringBuilder();
            List<string> lstSource = new List<string>();
            int sbExecCount = 0;
            StringBuilder sbLog = new StringBuilder();
            foreach (ReceBill r in ListRecbill)
            {
                lstSource.Add(r.easRecBill.SourceNo);
                if (r.details != null)
                {
                    foreach (RecBillDetail rb in r.details)
                    {
                        if (rb.LstBillID != null)
                        {
                            foreach (BillDetailItem br in rb.LstBillID)
                            {
                                // comKey is EntityID_BillID, for example 424_88. A pair already
                                // seen in this call, even under another bill, is skipped, so each
                                // source row gets one set of statements.
                                comKey = string.Format("{0}_{1}", rb.EntityID, br.BillID);
                                if (!lstKey.Contains(comKey))
                                {
                                    lstKey.Add(comKey);
                                    entityNew2 = Convert.ToInt32(rb.EntityID);
                                    billIDNew = Convert.ToInt32(br.BillID);
                                    sbLog.AppendFormat("{0},", comKey);
                                    // The main table name comes from GetTableName, and its isTrans
                                    // column receives TransFlag, which defaults to 1.
                                    sbExec.AppendLine(string.Format(" update {0} set isTrans={2} where id={1}",
                                         GetTableName(entityNew2), billIDNew, TransFlag));
                                    if (isShareCenterPort)
                                    {
                                        if (entityNew2 == 2275050)
                                        {
                                            // These linked updates set IsTrans to 1 whatever
                                            // TransFlag is.
                                            sbExec.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select PreJnlID from jzTollConverter where ID={1})", "jzPreJnl", billIDNew));
                                            sbExec.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select RefundmentID from jzTollConverterSource where TollConverterID={1})", "jzRefundment", billIDNew));

                                        }
                                    }
                                    int tableyear = 0, tableno = 0;
                                    // For an entity split by year, the same flag is also written
                                    // to the _PrevYear table and to the table suffixed with the
                                    // tableno returned by IsSplitTable; for example, tableno 3 on
                                    // entity 424 adds jzCashJnl_3.
                                    if (BaseFunc.IsSplitTable(Context, entityNew2, ref tableyear, ref tableno))
                                    {
                                        sbExec.AppendLine(string.Format("update {0} set IsTrans={2} where ID={1}",
                                             GetTableName(entityNew2) + "_PrevYear", billIDNew, TransFlag));
                                        sbExec.AppendLine(string.Format("update {0} set IsTrans={2} where ID={1}",
                                            GetTableName(entityNew2) + "_" + tableno.ToString(), billIDNew, TransFlag));
                                        if (isShareCenterPort)
                                        {
                                            if (entityNew2 == 2275050)
                                            {
                                                sbExec.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select PreJnlID from jzTollConverter where ID={1})", "jzPreJnl_PrevYear", billIDNew));
                                                sbExec.AppendLine(string.Format(" update {0} set IsTrans=1 where ID=(select RefundmentID from jzTollConverterSource where TollConverterID={1})", "jzRefundment_" + tableno.ToString(), billIDNew));
                                            }
                                        }
                                    }
                                    // sbExecCount rises once per unique pair, not per statement,
                                    // so each batch of 50 pairs holds between one and seven
                                    // statements per pair.
                                    sbExecCount++;
                                    // Statements are sent in batches of 50 bills. A failed batch
                                    // is logged and its buffers are cleared, so later batches
                                    // are sent on their own.
                                    if (sbExecCount >= 50)
                                    {
                                        try
                                        {
                                            BaseFunc.ExecData(Context, sbExec.ToString());
                                            BaseFunc.WriteLog("Recstack", "设置收款单状态：" + TransFlag.ToString() + " :" + sbLog.ToString());
                                            sbExecCount = 0;
                                            sbExec.Clear();
                                            sbLog.Clear();
                                        }
                                        catch (Exception er)
                                        {
                                            BaseFunc.WriteLog("Recstack", "失败：" + er.Message + ":" + TransFlag.ToString() + " :" + sbLog.ToString());
                                            sbExecCount = 0;
                                            sbExec.Clear();
                                            sbLog.Clear();
                                            bAllSet = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Sends the remaining statements. Failures are logged, and the result tells callers
            // whether every flag was set.
            if (sbExec.Length > 0)
            {
                try
                {
                    // The final send also logs the whole call's source list and pair list, not
                    // only the last batch's pairs.
                    BaseFunc.ExecData(Context, sbExec.ToString());
                    BaseFunc.WriteLog("Recstack", "设置收款单状态：" + TransFlag.ToString() + " :" + sbLog.ToString());
                    BaseFunc.WriteLog("Recstack", "更新单据传送状态：" + TransFlag.ToString() + ":" + Newtonsoft.Json.JsonConvert.SerializeObject(lstSource));
                    BaseFunc.WriteLog("Recstack", "更新单据传送状态明细：" + TransFlag.ToString() + ":" + Newtonsoft.Json.JsonConvert.SerializeObject(lstKey));
                }
                catch (Exception er)
                {

                    BaseFunc.WriteLog("Recstack", "设置收款单状态失败：" + TransFlag.ToString() + " :" + sbLog.ToString());
                    BaseFunc.WriteLog("Recstack", "更新单据传送状态失败：" + er.Message + ":" + Newtonsoft.Json.JsonConvert.SerializeObject(lstSource));
                    BaseFunc.WriteLog("Recstack", "更新单据传送状态明细失败：" + er.Message + ":" + Newtonsoft.Json.JsonConvert.SerializeObject(lstKey));
                    bAllSet = false;
                }
            }
            return bAllSet;
        }

        /// <summary>
        /// 返回DataTable
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public static DataTable GetData(ObjectContext objContext, string strSql)
        {

            // The SQL is first passed through BaseFunc.GetViewSql, and the rewritten text is run
            // against the context's data store.
            NativeQueryCommand nq = new NativeQueryCommand();
            nq.CommandText = BaseFunc.GetViewSql(objContext, strSql);
            DataTable dt = objContext.GetDataTableFromDataStore(nq);
            return dt;

        }
        /// <summary>
        /// 返回多个表
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="lstSql"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(ObjectContext objContext, System.Collections.Generic.List<string> lstSql)
        {

            // Each string becomes its own command, rewritten by GetViewSql and kept in the list's
            // order, and all commands are handed to the store in one call.
            List<NativeQueryCommand> lstCmd = new List<NativeQueryCommand>();
            foreach (string strSql in lstSql)
            {
                NativeQueryCommand nq = new NativeQueryCommand();
                nq.CommandText = BaseFunc.GetViewSql(objContext, strSql);
                lstCmd.Add(nq);
            }
            DataSet ds = objContext.GetDataSetFromDataStore(lstCmd);
            return ds;

        }
        /// <summary>
        /// 执行语句
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="strSql"></param>
        public static void ExecData(ObjectContext objContext, string strSql)
        {

            // Runs the text exactly as given, without GetViewSql, on a new SqlNativeQuery against
            // the context's connection string. Exceptions are not caught here, so they reach the
            // caller.
            NativeQueryCommand nqc = new NativeQueryCommand();
            nqc.CommandText = strSql;
            NativeQuery nq = new SqlNativeQuery();
            nq.ExecuteNonQuery(objContext.ConnectionString, nqc);


        }
        /// <summary>
        /// 获取当前月份的开始月结日期
        /// </summary>
        public static System.DateTime GetCurPeriodBeginDate(ObjectContext objContext, int OrgnizationID)
        {
            // Takes the first period row of the organization for system PMS with isStart false and
            // returns day 1 of its Year and Period; for example, Period 3 gives the first day of
            // month 3 of that year. With no such row, the Toolkit default date is returned.
            EntityObject eoSystemPeriod = EntityObjectFactory.GetInstance(objContext, 729).FindFirst("OrganizationID={0} and SystemName = {1} and isStart={2}", OrgnizationID, "PMS", false);
            if (eoSystemPeriod == null)
            {
                return Jallevex.Core.Toolkit.GetDateTimeDefaultValue();
            }

            return new System.DateTime((int)eoSystemPeriod.GetProperty("Year"), (int)eoSystemPeriod.GetProperty("Period"), 1);

        }
        #region 字段查询

        /// <summary>
        /// 生成SOURCESQLSELECTTOP语句
        /// </summary>
        /// <returns></returns>
        private static string GetPayBaseDataSelect(ShareCenterConfig config, int EntityID, int feeType)
        {
            // Builds a select-list fragment with one item of the form ", expression as Alias" for
            // each base-info kind in lstBase. Each expression comes from the config's htbasedata
            // pair passed to the two-argument overload with 0. A kind without a mapping still
            // yields its column, with '' as its value; for example, with only Build mapped the
            // text begins ",expr as BuildItem,'' as CustNum".
            System.Collections.Hashtable ht = config.htbasedata;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Collections.ArrayList lstBase = new System.Collections.ArrayList();
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.Build);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.Community);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.House);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.CustomTypes);
            lstBase.Add(7);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.Currency);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PayAccount);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PayBankAccount);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PayBankName);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.FeeType);
            lstBase.Add((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.CostOrgCode);

            // The order of lstBase fixes the order of the output columns.
            foreach (int strBase in lstBase)
            {
                // de is reset each pass to the default pair, whose Key is null, so a kind missing
                // from htbasedata takes the '' branch.
                System.Collections.DictionaryEntry de = default(System.Collections.DictionaryEntry);
                if (ht.ContainsKey(strBase))
                {
                    de = (System.Collections.DictionaryEntry)ht[strBase];
                }
                switch (Convert.ToInt32(strBase))
                {
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.Build:
                        sb.AppendFormat(",{0} as BuildItem",
                             (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.Community:
                        sb.AppendFormat(",{0} as CustNum",
                              (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.House:
                        sb.AppendFormat(",{0} as CustName",
                               (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.CustomTypes:
                        // For entity 2275176, CustType is the literal ' ' whatever the mapping is.
                        if (EntityID == 2275176)
                        {
                            sb.AppendFormat(",{0} as CustType",
                              ("' '"));
                        }
                        else
                        {
                            sb.AppendFormat(",{0} as CustType",
                              (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        }
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.FeeType:
                        // For entity 965, feeType 2 uses the PreFeeType mapping when it exists;
                        // otherwise key 13 is used if it is mapped, and failing both the plain
                        // FeeType mapping stays in de.
                        if (EntityID == 965)//退定金
                        {
                            if (feeType == 2 && ht.ContainsKey((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PreFeeType))
                            {
                                de = (System.Collections.DictionaryEntry)ht[(int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PreFeeType];
                            }
                            else if (ht.ContainsKey(13))
                            {
                                de = (System.Collections.DictionaryEntry)ht[13];
                            }

                            sb.AppendFormat(",{0} as ItemName",
                                      (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        }
                        else if (EntityID == 2270148 && ht.ContainsKey((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PendingFeeType))//对冲单类型为代收代付费用类型
                        {
                            // Entities 2270148, 544 and 2275176 replace the FeeType mapping with
                            // their own fee-type mapping only when it is configured; without it
                            // they fall through to the last branch.
                            de = (System.Collections.DictionaryEntry)ht[(int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PendingFeeType];
                            sb.AppendFormat(",{0} as ItemName",
                                      (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        }
                        else if (EntityID == 544 && ht.ContainsKey((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.RefundFeeType))//退款单为定制退款单费用类型
                        {
                            de = (System.Collections.DictionaryEntry)ht[(int)Jallevex.Framework.ShareCenter.BaseInfoEnum.RefundFeeType];
                            sb.AppendFormat(",{0} as ItemName",
                                      (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        }
                        else if (EntityID == 2275176 && ht.ContainsKey((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.confpbFeeType))//代收代付单为定制费用类型
                        {
                            de = (System.Collections.DictionaryEntry)ht[(int)Jallevex.Framework.ShareCenter.BaseInfoEnum.confpbFeeType];
                            sb.AppendFormat(",{0} as ItemName",
                                      (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        }
                        else
                        {
                            // Other entities use confFeeType when feeType is 1 and confFeeType is
                            // mapped, and the plain FeeType mapping otherwise.
                            if (feeType == 1 && ht.ContainsKey((int)Jallevex.Framework.ShareCenter.BaseInfoEnum.confFeeType))
                            {
                                de = (System.Collections.DictionaryEntry)ht[(int)Jallevex.Framework.ShareCenter.BaseInfoEnum.confFeeType];
                            }

                            sb.AppendFormat(",{0} as ItemName",
                                      (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        }
                        break;

                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PayBankAccount:
                        sb.AppendFormat(",{0} as PayBankAccount",
                              (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PayBankName:
                        sb.AppendFormat(",{0} as PayBankName",
                              (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.Currency:
                        sb.AppendFormat(",{0} as Currency",
                             (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.PayAccount:
                        sb.AppendFormat(",{0} as PayAccount",
                            (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    case (int)Jallevex.Framework.ShareCenter.BaseInfoEnum.CostOrgCode:
                        sb.AppendFormat(",{0} as CostOrgCode",
                                                  (de.Key == null ? "''" : GetPayBaseDataSelect(de, 0)));
                        break;
                    // Kinds in lstBase without a case here add no column.
                    default:
                        break;
                }

            }

            return sb.ToString();
        }
        /// <summary>
        /// 获取表名
        /// </summary>
        /// <param name="EntityID"></param>
        /// <returns></returns>
        public static string GetTableName(int EntityID)
        {
            // Maps an entity ID to its base table name, and returns an empty string for an ID not
            // listed. SetTrans uses the result directly and adds _PrevYear or a number to it for
            // split tables.
            switch (EntityID)
            {
                case 424:
                    return "jzCashJnl";
                case 425:
                    return "jzBankJnl";
                case 993:
                    return "jzOtherCashJnl";
                case 746:
                    return "jzPreJnl";
                case 468:
                    return "jzForegift";
                case 544:
                    return "jzRefundment";
                case 965:
                    return "jzForgiftRefund";
                case 2274397:
                    return "jzRefundmentJnl";
                case 2270148:
                    return "jzPay";
                case 2270147:
                    return "jzPrePay";
                case 2274425:
                    return "jzPurchaseAP";
                case 2274448:
                    return "jzContractAP";
                case 2270132:
                    return "jzReceive";
                case 2270131:
                    return "jzPreReceive";
                case 2275176:
                    return "jzBehalfPayment";
                case 2275050:
                    return "jzTollConverter";
                case 2275877:
                    return "jzRefReceiveBill";
                case 2270133:
                    return "jzRefundReceive";
            }
            return "";
        }
        /// <summary>
        /// 获取根据EntityID
        /// </summary>
        /// <param name="config"></param>
        /// <param name="feeType"></param>
        /// <returns></returns>
        private static string GetRecBaseDataSelect(ShareCenterConfig config, int feeType)
        {
            // Delegates to the three-argument overload with EntityID 0, so no entity-specific
            // branch in that overload applies.
            return GetRecBaseDataSelect(config, 0, feeType);
        }
        #endregion
    }
}
