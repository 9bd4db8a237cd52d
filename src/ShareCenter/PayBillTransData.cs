/*
 * Builds payment work orders from bill rows and sends them to a shared-center service, keeping one
 * log record per source number in entity 2274454 and its detail lines in 2274455. Both public
 * TransPaybill entry points first check that the shared-center port is enabled. GetPayTransData
 * then applies the organisation's configuration and per-bill opt-outs, runs the query and hands
 * the rows to GetPayBillByJnl, which groups them by bill ID into PayBill objects filled by
 * GetPayBill. Each bill goes through the protected TransPayBill call, and then SavePayBill.
 * SavePayBill writes the log and, on success, appends isTrans UPDATE statements to a shared
 * StringBuilder, which the batch sender runs only after Context.SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Web.Services.Protocols;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.DAL;
using System.Collections;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 付款工单
    /// </summary>
    public class PayBillTransData : RuntimeBusiLogic
    {
        /// <summary>
        /// 共享中心付款工单
        /// 发工单到共享中心
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="EntityID"></param>
        /// <returns></returns>
        public string TransPaybill(int OrgID, int EntityID, ArrayList arrBills)
        {
            // When the port is off, a message is returned instead of an exception, and nothing is
            // queried or logged.
            if (!BaseFunc.isShareCenterPort(this.Context, OrgID))
            {
                return "未启用共享中心工单接口";
            }
            string strMessage = "";
            bool bAllowPayPort = true;
            // This overload passes NeedCheck as true through the shorter GetPayTransData overload.
            // bAllowPayPort is an out argument, so its initial true is always overwritten.
            List<PayBill> lstPayBill = this.GetPayTransData(OrgID, EntityID, arrBills, ref strMessage, out bAllowPayPort);
            // This test must come before the empty-list test. GetPayTransData returns null both
            // when sending is disallowed and when configuration is missing, and only the flag
            // tells the two apart.
            if (bAllowPayPort == false)
            {
                Common.WriteLog(this.Context, OrgID, 3, "付款工单接口未启用(退款单需同时启用收款工单接口)");
                return "付款工单接口未启用(退款单需同时启用收款工单接口)";
            }
            if (lstPayBill == null || lstPayBill.Count == 0)
            {
                // strMessage may already hold text from GetPayTransData, such as the
                // missing-configuration or overpayment message. The default text only fills an
                // empty message.
                if (string.IsNullOrEmpty(strMessage)) strMessage = "没有要传送的工单信息";
                Common.WriteLog(this.Context, OrgID, 3, strMessage);
                return strMessage;
            }
            // The batch sender flushes changes in groups and returns one success or failure line
            // per bill.
            strMessage = this.TransPayBill(OrgID, lstPayBill);
            return strMessage;
        }

        /// <summary>
        /// 传送单个付款单
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="EntityID"></param>
        /// <param name="BillID"></param>
        /// <returns></returns>
        public DictionaryEntry TransPaybill(int OrgID, int EntityID, int BillID)
        {
            // A disabled port is reported as Key true with an empty Value. Callers therefore treat
            // it like a successful send with nothing done.
            if (!BaseFunc.isShareCenterPort(this.Context, OrgID))
            {
                return new DictionaryEntry(true,  "");
            }
            string strMessage = "";
            ArrayList bills = new ArrayList();
            bills.Add(BillID);
            DictionaryEntry de = new DictionaryEntry();
            bool bAllowPayPort = true;
            // NeedCheck is false for a single bill, unlike the list overload.
            List<PayBill> lstPayBill = this.GetPayTransData(OrgID, EntityID, bills, false, ref strMessage, out bAllowPayPort);
            if (bAllowPayPort == false)
            {
                // A bill blocked by configuration or by its own opt-out flag also returns Key true
                // with an empty message, and nothing is logged.
                return new DictionaryEntry(true, "");
            }
            if (lstPayBill == null || lstPayBill.Count == 0)
            {
                if (strMessage == "") strMessage = string.Format("生成付款工单失败");
                de.Key = false;
                de.Value = strMessage;
                Common.WriteLog(this.Context, OrgID, 3, strMessage);
                return de;
            }
            // Only the first PayBill is sent. The overload called here runs the CheckPayBill
            // duplicate test and saves the log itself.
            bool ret = this.TransPayBill(OrgID, lstPayBill[0], ref strMessage);
            if (ret)
            {
                // On success, the source bill is flagged through its entity property. The overload
                // at 114 collects its isTrans SQL in a local builder that it never runs.
                EntityObject bill = EntityObjectFactory.GetInstance(this.Context, EntityID).FindObject(BillID);
                if (bill != null)
                {
                    bill.SetProperty("isTrans", true);
                }
                // SaveChanges runs after every successful send, even when the bill entity was not
                // found.
                this.Context.SaveChanges();
            }
            de.Key = ret;
            de.Value = strMessage;
            Common.WriteLog(this.Context, OrgID, 3, strMessage);
            return de;
        }

        protected bool CheckPayBill(PayBill bill)
        {
            // Looks up the first log record with the same SourceNo. A non-empty SCBillNo means the
            // shared center already returned a number for it, so false blocks a resend. No record,
            // or a record left by a failed attempt with an empty SCBillNo, gives true.
            EntityObject transLogObj = EntityObjectFactory.GetInstance(Context, 2274454).FindFirst("SourceNo={0}",
                                                                                                   bill.easpaybill
                                                                                                       .SourceNo);
            if (transLogObj != null)
            {
                if (transLogObj.GetProperty("SCBillNo").ToString().ToString() != "")
                {
                    return false;
                }
            }
            return true;
        }

        public bool TransPayBill(int OrgID, PayBill bill, ref string strMessage)
        {
            // strMessage is cleared first, so a failure message from an earlier bill cannot leak
            // into this result.
            strMessage = "";
            StringBuilder sb = new StringBuilder();
            string SCBillNo = "";
            //防止工单未进行处理，重复传送工单
            if (this.CheckPayBill(bill) == false)
            {
                strMessage = string.Format("付款工单[{0}]传送失败:{1}的工单已存在,不能重复传送", bill.easpaybill.SourceNo, bill.easpaybill.SourceNo);
                return false;
            }
            // After a failure, SCBillNo is still the empty string from the out parameter. The log
            // record is then saved without a shared-center number, and CheckPayBill will allow a
            // later retry.
            if (TransPayBill(bill, ref strMessage, out SCBillNo))
            {
                // This saves the log through the entity context only. The isTrans statements
                // gathered in sb are not executed here.
                this.SavePayBill(OrgID, bill, SCBillNo, true, "", ref sb);
                this.Context.SaveChanges();
                strMessage = string.Format("付款工单传送成功:[{0}]", bill.easpaybill.SourceNo);
                return true;
            }
            else
            {
                // The raw status from the remote call is passed on as the error text, and
                // SavePayBill stores at most 64 characters of it.
                this.SavePayBill(OrgID, bill, SCBillNo, false, strMessage, ref sb);
                this.Context.SaveChanges();
                strMessage = string.Format("付款工单[{0}]传送异常:{1}", bill.easpaybill.SourceNo, strMessage);
                
                return false;
            }
        }

        /// <summary>
        /// 传送付款工单数据
        /// </summary>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public string TransPayBill(int OrgID)
        {
            // Sends every pending bill of two entity IDs in turn and joins their messages line by
            // line. The null bill list skips the single-bill opt-out checks in GetPayTransData.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(TransPaybill(OrgID, 2274397, null));
            sb.AppendLine(TransPaybill(OrgID, 544, null));
            return sb.ToString();
        }

        /// <summary>
        /// 获取付款工单
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="EntityID"></param>
        /// <param name="BillID"></param>
        /// <param name="AllowPayPort">是否允许付款接口传输</param>
        /// <returns></returns>
        public List<PayBill> GetPayTransData(int OrgID, int EntityID, ArrayList arrBills,ref string strMessage, out bool AllowPayPort)
        {
            // NeedCheck defaults to true for this overload.
            return GetPayTransData(OrgID, EntityID, arrBills, true, ref strMessage, out AllowPayPort);
        }

        /// <summary>
        /// 获取付款工单
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="EntityID"></param>
        /// <param name="BillID"></param>
        /// <param name="AllowPayPort">是否允许付款接口传输</param>
        /// <param name="NeedCheck">单据传送的时候，控制踢出退款金额大于单据金额等的校验；只传送时，应该需要这个校验，如果需要传送的单子存在</param>
        /// <returns></returns>
        public List<PayBill> GetPayTransData(int OrgID, int EntityID, ArrayList arrBills,bool NeedCheck, ref string strMessage, out bool AllowPayPort)
        {
            // AllowPayPort stays true unless a configuration or bill rule below turns it off. A
            // missing configuration returns null but leaves it true.
            AllowPayPort = true;
            ShareCenterConfig config = Common.GetTransSet(this.Context, OrgID);
            List<PayBill> lstPayBill = new List<PayBill>();
            if (config == null)
            {
                strMessage = string.Format("组织机构没有进行共享中心配置");
                return null;
            }

            // A missing OrgID key in htPayTrans counts as enabled, and only an explicit false
            // blocks sending. Configured messages are appended to strMessage, not assigned.
            if (config.htPayTrans.ContainsKey(OrgID) && (bool)config.htPayTrans[OrgID] == false)
            {
                AllowPayPort = false;
                strMessage = strMessage + string.Format("组织机构未启用付款工单传送");
                return null;
            }
            // For entity IDs 544 and 2274397, the receipt-transfer setting applies too. An
            // explicit false there blocks them even when payment transfer is enabled.
            if (config.htRecTrans.ContainsKey(OrgID) && (EntityID == 544 || EntityID == 2274397))
            {
                if ((bool)config.htRecTrans[OrgID] == false)
                {
                    AllowPayPort = false;
                    strMessage = strMessage + "组织机构配置为不传送收款工单,则退款单也不传送";
                    return null;
                }
            }
            DataTable dtBillJnl;
            // The per-bill opt-out flags are checked only when exactly one bill ID is passed. Null
            // lists and lists of several IDs are not checked here.
            if (EntityID == 544 && arrBills != null && arrBills.Count == 1)
            {
                EntityObject bill = EntityObjectFactory.GetInstance(Context, EntityID).FindObject(arrBills[0]);
                // The IsTransSC column's existence is tested before its value is read, so entity
                // maps without it fall through. A true value blocks the bill.
                if (bill != null && bill.EntityMap.GetDataEntityCol("IsTransSC") != null && (bool)bill.GetProperty("IsTransSC"))
                {
                    AllowPayPort = false;
                    strMessage = strMessage + "单据设置为不传送至共享";
                    return null;
                }
            }
            if (EntityID == 2274397 && arrBills != null && arrBills.Count == 1 )
            {
                EntityObject bill = EntityObjectFactory.GetInstance(Context, EntityID).FindObject(arrBills[0]);  
                // For entity 2274397, a bill whose SourceType is 2 is blocked in the same way.
                if (bill != null && ((int)bill.GetProperty("SourceType")) == 2)
                {
                    AllowPayPort = false;
                    strMessage = strMessage + "单据设置为不传送至共享";
                    return null;
                }
            }

            // The query text comes from Common.GetPayTransSql, using the configuration, entity,
            // IDs and NeedCheck. The returned list is never null from here, though GetPayBillByJnl
            // may empty it.
            string sql = Common.GetPayTransSql(this.Context, OrgID, config, EntityID, arrBills, NeedCheck);
            dtBillJnl = Common.GetData(Context, sql);
            this.GetPayBillByJnl(lstPayBill, config, dtBillJnl, OrgID, EntityID, ref strMessage);
            return lstPayBill;
        }

        /// <summary>
        /// 从流水表中获取工单信息
        /// </summary>
        /// <param name="lstPayBill"></param>
        /// <param name="config"></param>
        /// <param name="dt"></param>
        /// <param name="OrgID"></param>
        /// <param name="EntityID"></param>
        public void GetPayBillByJnl(List<PayBill> lstPayBill, ShareCenterConfig config, DataTable dt, int OrgID, int EntityID, ref string strMessage)
        {
            // The result table can hold several rows per bill ID, one per detail line. ids ensures
            // that only the first row of each ID creates a PayBill, while the later rows feed its
            // details through rows.
            List<int> ids = new List<int>();
            // When a ForegiftSettleID column is present, each BillDetail also carries that ID, and
            // SavePayBill later writes it to the log record.
            bool isCA = dt.Columns.Contains("ForegiftSettleID") ? true : false;
            foreach (DataRow dr in dt.Rows)
            {

                if (!ids.Contains(Convert.ToInt32(dr["ID"])))
                {
                    ids.Add(Convert.ToInt32(dr["ID"]));
                    PayBill bill = new PayBill();
                    bill.easpaybill = new easPaymentBill();
                    Common.InitPayBill(bill.easpaybill);
                    bill.details = new List<BillDetail>();
                    if (isCA == false)
                    {
                        bill.details.Add(new BillDetail(EntityID, Convert.ToInt32(dr["ID"])));
                    }
                    else
                    {
                        bill.details.Add(new BillDetail(EntityID, Convert.ToInt32(dr["ID"]), Convert.ToInt32(dr["ForegiftSettleID"])));
                    }

                    // rows collects every row sharing this ID. For example, ID 7 with three rows
                    // gives one PayBill whose detail list is built from all three rows, while
                    // header fields come from dr, the first of them.
                    DataRow[] rows = dt.Select(string.Format("ID={0}", Convert.ToInt32(dr["ID"])));
                    // One overpaid bill stops the whole collection. The caller's list is emptied,
                    // so no bills are sent, and strMessage holds the overpayment text.
                    if (CheckPayAmount(dr, ref strMessage) == false)
                    {
                        lstPayBill.Clear();
                        return;
                    }
                    // GetPayBill can throw through GetLastBillNo when the bill already has a
                    // shared-center number. Bills added before that point stay in lstPayBill, but
                    // the exception leaves this method.
                    GetPayBill(bill.easpaybill, config, OrgID, dr, rows);
                    lstPayBill.Add(bill);
                }
            }
        }

        private bool CheckPayAmount(DataRow dr, ref string strMessage)
        {
            // Only rows whose EntityID is 2270148 are checked, and every other row passes.
            if (Convert.ToInt32(dr["EntityID"])==2270148)
            {
                // Each union branch is an aggregate without GROUP BY, so the query yields exactly
                // two rows, with isNull turning empty sums into 0. A row pairs the ActualAmount
                // total of the payables that this payment's jzPayDetail lines point to with the
                // total paid against those payables by all payment details. The first row covers
                // jzPurchaseAP and the second covers jzContractAP.
                string sql = string.Format(@"

select isNull(Sum(a.ActualAmount),0) as ContractAmount,isNull(sum(b.PayAmount),0) as PayAmount from (select distinct a.ID
        from jzPurchaseAP a  left join jzAPList b on a.ID=b.RefID and b.EntityID=2274425
                             left join jzPayDetail c on c.ApListID=b.ID
                             where c.PayID={0} 
     ) t left join jzPurchaseAP a  on t.ID=a.ID
         left join (
select a.ID,sum(c.Amount) as PayAmount
        from jzPurchaseAP a  left join jzAPList b on a.ID=b.RefID and b.EntityID=2274425
                             left join jzPayDetail c on c.ApListID=b.ID
                             where c.ID>0 group by a.ID
 
                   ) b on t.ID=b.ID

union  all 

select isNull(Sum(a.ActualAmount),0) as ContractAmount,isNull(sum(b.PayAmount),0) as PayAmount from (select distinct a.ID
        from jzContractAP a  left join jzAPList b on a.ID=b.RefID and b.EntityID=2274448
                             left join jzPayDetail c on c.ApListID=b.ID
                             where c.PayID={0} 
     ) t left join jzContractAP a  on t.ID=a.ID
         left join (
select a.ID,sum(c.Amount) as PayAmount
        from jzContractAP a  left join jzAPList b on a.ID=b.RefID and b.EntityID=2274448
                             left join jzPayDetail c on c.ApListID=b.ID
                             where c.ID>0 group by a.ID
 
                   ) b on t.ID=b.ID

", Convert.ToInt32(dr["ID"]));
                DataTable dt1 = Common.GetData(Context, sql);
                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    // For example, ContractAmount 1000 against PayAmount 1200 fails with the
                    // overpayment message. Equal totals pass.
                    if (Convert.ToDecimal(dt1.Rows[0]["ContractAmount"]) < Convert.ToDecimal(dt1.Rows[0]["PayAmount"]))
                    {
                        strMessage = "付款金额超出应付申请金额";
                        return false;
                    }
                    // The second row is read only if it exists, and it gets the same message and
                    // result.
                    if (dt1.Rows.Count > 1 && Convert.ToDecimal(dt1.Rows[1]["ContractAmount"]) < Convert.ToDecimal(dt1.Rows[1]["PayAmount"]))
                    {
                        strMessage = "付款金额超出应付申请金额";
                        return false;
                    }
                    
                }
            }
            return true;
        }

        public string GetCustomerType(DataRow dr)
        {
            // These five entity IDs always get the first receiver type.
            if (Convert.ToInt32(dr["EntityID"]) == 544
                || Convert.ToInt32(dr["EntityID"]) == 2274397
                || Convert.ToInt32(dr["EntityID"]) == 2274393
                || Convert.ToInt32(dr["EntityID"]) == 965
                || Convert.ToInt32(dr["EntityID"]) == 2275176
                )
            {
                return "其他";
            }
            // Entity 2270148 gets the same type only when the query supplied an IsOtherRecOrg
            // column and its value is above zero. All remaining cases fall through to the second
            // type.
            if (Convert.ToInt32(dr["EntityID"]) == 2270148 && dr.Table.Columns.Contains("IsOtherRecOrg") &&
                Convert.ToInt32(dr["IsOtherRecOrg"]) > 0)
            {
                //合同结算和变更确认，设置了收款单位不同
                return "其他";
            }
            return "供应商";

        }


        private string GetLastBillNo(int EntityID, int BillID)
        {
            // Finds the log record for this entity and bill. No record gives "", and GetPayBill
            // then issues a new source number.
            EntityObject transLogObj = EntityObjectFactory.GetInstance(Context, 2274454).FindFirst("EntityID={0} and BillID={1}", EntityID, BillID);
            if (transLogObj == null) return "";
            if (transLogObj.GetProperty("SCBillNo").ToString().Trim() != "")
            {
                // This exception is not caught in this class, so it ends GetPayTransData and
                // reaches the caller of TransPaybill.
                throw new Exception("单据曾经成功传送，不能重复传送，共享单号：" + transLogObj.GetProperty("SCBillNo").ToString());
            }
            // Reusing the failed attempt's SourceNo lets SavePayBill find and replace that same
            // log record.
            return transLogObj.GetProperty("SourceNo").ToString();
        }

        private void GetPayBill(easPaymentBill bill, ShareCenterConfig config, int OrgID, DataRow dr, DataRow[] rows)
        {
            // OpType and SourceSystem are fixed for every bill built here.
            bill.OpType = "10";
            bill.SourceSystem = "SSC_JZ";
            // A null htProject entry gives an empty OrgCode. OrgCode is also the fallback
            // CostOrgCode for detail lines without one.
            bill.OrgCode = BaseFunc.isNull(config.htProject[OrgID], "").ToString();
            
            //只有传送失败的单据才重新取号，传送成功的，不能取通号
            string lastSourceNo = GetLastBillNo(Convert.ToInt32(dr["EntityID"]), Convert.ToInt32(dr["ID"]));
            if (string.IsNullOrEmpty(lastSourceNo))
            {
                // The new number is built from the entity ID and the bill number, with the
                // remaining arguments fixed.
                bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.PayBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(), "", false);
            }
            else
            {
                bill.SourceNo = lastSourceNo;
            }
            // For entity 2270148, the work-order date is the current date instead of the bill's
            // Date column, so it changes with the day of sending.
            if (Convert.ToInt32(dr["EntityID"]) == 2270148)
            {
                //合同结算和工程变更确认流程单，提交的当天就可以传送,传送日期取当前日期
                bill.Date = DateTime.Today.ToString("yyyy-MM-dd");
            }
            else
            {
                bill.Date = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
            }
            
            // A null Currency column falls back to "RMB". PlanPayDate below simply repeats the
            // chosen Date.
            bill.Currency = BaseFunc.isNull(dr["Currency"], "RMB").ToString();
            bill.PlanPayDate = bill.Date;
            // The business type and the pay type are both looked up from configuration by entity
            // ID and the row's isPending flag.
            bill.BusinessType = this.GetBizNumber(config, Convert.ToInt32(dr["EntityID"]), Convert.ToBoolean(dr["isPending"]));
            bill.Amount = dr["Amount"].ToString();
            bill.PayType = this.GetPayType(config, Convert.ToInt32(dr["EntityID"]), Convert.ToBoolean(dr["isPending"]));
            // The settle-type code is looked up by the row's SettleTypeID, and a null entry
            // becomes "".
            bill.SettleType = BaseFunc.isNull(config.htSettleType[Convert.ToInt32(dr["SettleTypeID"])], "").ToString();
            bill.SettleNo = "";
            bill.PayAccount = BaseFunc.isNull(dr["PayAccount"], "").ToString();
            bill.PayBankAccount = BaseFunc.isNull(dr["PayBankAccount"], "").ToString();
            bill.ReceiverType = this.GetCustomerType(dr);
            bill.Receiver = BaseFunc.isEmpty(dr["RecBankAccountName"], "").ToString();
            // OrgCode is an optional column. Without it, SuppierOrgCode is left as InitPayBill set
            // it, and AccountSuppierOrgCode copies that value.
            if (dr.Table.Columns.Contains("OrgCode"))
            {
                bill.SuppierOrgCode = BaseFunc.isEmpty(dr["OrgCode"], "").ToString(); ;
            }
            bill.ToAccount = "";
            bill.RecBank = BaseFunc.isNull(dr["RecBankName"], "").ToString();
            bill.RecBankAccount = BaseFunc.isNull(dr["RecBankAccount"], "").ToString();
            bill.RecCountry = "中国";
            bill.RecProvince = BaseFunc.isNull(dr["Province"], "").ToString();
            bill.RecCity = BaseFunc.isNull(dr["City"], "").ToString();
            bill.Department = "";
            bill.Employee = "";
            bill.Submitter = BaseFunc.isNull(dr["Submitter"], "").ToString();
            bill.Accessories = "0";
            bill.RecPayClass = "";
            bill.Project = "";
            bill.ProjectManager = "";
            bill.Abstract = BaseFunc.isNull(dr["Description"], "").ToString();
            bill.SettleChargeType = "";
            bill.isAdvance = BaseFunc.isNull(dr["IsAdvance"], "否").ToString();
            bill.ExpectDate = "";
            bill.AgentPayCompany = "";
            // BizType "09" is set only when the mapped settle type is "30". Every other settle
            // type gets an empty BizType.
            if (bill.SettleType == "30")
            {
                bill.BizType = "09";
            }
            else
            {
                bill.BizType = "";
            }
            bill.BankDescription = BaseFunc.isNull(dr["BankDescription"], "").ToString();
            // For entity 2270133, a blank bank description falls back to a fixed text.
            if (bill.BankDescription.Trim() == "" && Convert.ToInt32(dr["EntityID"]) == 2270133)
            {
                //预收退款单增加判断，如果摘要为空，取单据类型
                bill.BankDescription = "预收退款";
            }
            if (dr.Table.Columns.Contains("ContractNo"))
            {
                bill.ContractNo = BaseFunc.isNull(dr["ContractNo"], "").ToString();
            }
            if (dr.Table.Columns.Contains("ContractName"))
            {
                bill.ContractName = BaseFunc.isNull(dr["ContractName"], "").ToString();
            }

            // The default file number joins the literal JALLEVEX, the entity ID, an underscore and
            // the bill number. For example, entity 544 with bill number P01 gives JALLEVEX544_P01.
            string fileNo = "JALLEVEX" + dr["EntityID"].ToString() + "_" + dr["BillNo"].ToString();
            // Channel type 2 replaces the default file number, which is JALLEVEX, the entity ID, an
            // underscore and the bill number, with one issued by the image service.
            if (ImageData.getImageServiceChannelType(this.Context, OrgID) == 2)
            {
                fileNo = ImageData.getNewImageNo(this.Context, OrgID, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(), Convert.ToInt32(dr["ID"]));
            }
            bill.ProjectName = "";
            bill.ProjectNo = "";
            bill.Cusomter = BaseFunc.isEmpty(dr["CustName"], "").ToString();
            bill.HouseNo = BaseFunc.isEmpty(dr["HouseNumber"], "").ToString();
            bill.FilesNo = fileNo;
            // supName is optional. AccountSuppier copies whatever Suppier holds afterwards,
            // including the value from InitPayBill when the column is absent.
            if (dr.Table.Columns.Contains("supName"))
            {
                bill.Suppier = BaseFunc.isNull(dr["supName"], "").ToString();
            }
            bill.AccountSuppier = bill.Suppier;
            bill.AccountSuppierOrgCode = bill.SuppierOrgCode;
            List<easPaymentDetail> easDetails = new List<easPaymentDetail>();
            // Each row yields one detail line, and a second tax line under the conditions tested
            // at 500.
            foreach (DataRow row in rows)
            {
                easPaymentDetail detail = new easPaymentDetail();
                // With a refund-tax split, a positive TaxRate and a non-pending row, the amount
                // excludes tax. For example, RefundAmount 1130 and RefundTaxAmount 130 give 1000.
                if (row.Table.Columns.Contains("RefundTaxAmount") && row.Table.Columns.Contains("TaxRate")
                    && Convert.ToDecimal(row["TaxRate"]) > 0 && Convert.ToBoolean(row["isPending"])==false)
                {
                    //如果退款单要分税金和不含税的，那么要剔除税金=合计金额-税金金额，费用类型为退款费用
                    detail.Amount = (Convert.ToDecimal(row["RefundAmount"]) - Convert.ToDecimal(row["RefundTaxAmount"])).ToString();  
                }
                else
                {
                    detail.Amount = row["RefundAmount"].ToString(); 
                }
                detail.CostOrgCode = BaseFunc.isEmpty(row["CostOrgCode"], bill.OrgCode).ToString();
                // Pending rows always take the configured pending fee type. Other rows use
                // ItemName, falling back to config.FeeItem and then to "".
                if (Convert.ToBoolean(row["isPending"]))
                {
                    detail.FeeType = config.PendingFeeType;
                }
                else
                {
                    //合同结算和变更确认只会返回一种费用类型
                    detail.FeeType = BaseFunc.isEmpty(row["ItemName"].ToString(), BaseFunc.isNull(config.FeeItem, "")).ToString();
                }
                detail.ToAccount = "";
                detail.BudgetItem = "";
                detail.CashFlowItem = "";
                detail.Description = row["TollItem"].ToString();
                detail.Items = null;
                detail.RecAgent = "否";//代收代付费
                // rows come from dt.Select on the same table as dr, so testing dr.Table for the
                // TollItemID column is the same as testing row.Table. RecAgent becomes "是" only
                // for toll items in the organisation's collection-payment list.
                List<int> CollectionPaymentTollItems = Common.GetCollectionPaymentTollItems(Context, OrgID);
                if (dr.Table.Columns.Contains("TollItemID") && CollectionPaymentTollItems.Contains(Convert.ToInt32(row["TollItemID"])))
                {
                    detail.RecAgent = "是";
                }
                easDetails.Add(detail);

                // The tax line needs the same conditions plus isTax false. Continuing the example,
                // it carries 130, so the two lines together return to 1130.
                if (row.Table.Columns.Contains("RefundTaxAmount") && row.Table.Columns.Contains("TaxRate")
                    && Convert.ToDecimal(row["TaxRate"]) > 0 && Convert.ToBoolean(row["isPending"]) == false && Convert.ToBoolean(row["isTax"]) == false)
                {
                    //如果退款单要分税金和不含税的，那么要剔除税金=合计金额-税金金额
                    detail = new easPaymentDetail();
                    detail.Amount = row["RefundTaxAmount"].ToString();
                    detail.CostOrgCode = BaseFunc.isEmpty(row["CostOrgCode"], bill.OrgCode).ToString();
                    if (row.Table.Columns.Contains("TaxNo") && BaseFunc.isNull(row["TaxNo"], "").ToString() != ""
                        )
                    {
                        // The tax fee type is keyed by the tax rate converted to an integer
                        // string. For example, TaxRate 13 looks up "13". A missing key or an empty
                        // TaxNo uses the "0" entry.
                        if (config.htRefundTaxFee.ContainsKey(Convert.ToInt32(row["TaxRate"]).ToString()))
                        {
                            detail.FeeType = config.htRefundTaxFee[Convert.ToInt32(row["TaxRate"]).ToString()].ToString(); 
                        }
                        else
                        {
                            detail.FeeType = config.htRefundTaxFee["0"].ToString(); 
                        }
                    }
                    else
                    {
                        detail.FeeType = config.htRefundTaxFee["0"].ToString(); 
                    }
                    detail.ToAccount = "";
                    detail.BudgetItem = "";
                    detail.CashFlowItem = "";
                    detail.Description = row["TollItem"].ToString();
                    detail.Items = null;
                    detail.RecAgent = "否";//代收代付费
                    if (dr.Table.Columns.Contains("TollItemID") && CollectionPaymentTollItems.Contains(Convert.ToInt32(row["TollItemID"])))
                    {
                        detail.RecAgent = "是";
                    }
                    easDetails.Add(detail);

                }
            }
            // The detail array replaces whatever InitPayBill put in Details.
            bill.Details = easDetails.ToArray();
        }

        /// <summary>
        /// Maps the entity ID to an htBizTypeNumber key. Entities 2274397 and 2275877 use key 1.
        /// Entities 544 and 2270133 use key 3 when pending and key 2 otherwise. 2274393 uses key 4,
        /// 2275176 uses key 6, and all others use key 5.
        /// </summary>
        private string GetBizNumber(ShareCenterConfig config, int EntityID, bool isPending)
        {
            if (EntityID == 2274397 || EntityID == 2275877)
            {
                if (config.htBizTypeNumber.ContainsKey(1))
                {
                    return config.htBizTypeNumber[1].ToString();
                }
                else
                {
                    return "7";
                }
            }
            // For example, a pending row of entity 544 with no key 3 configured returns "7". Every
            // branch here falls back to "7" except key 5, which falls back to "666".
            if (EntityID == 544 || EntityID == 2270133)
            {
                if (isPending)
                {
                    if (config.htBizTypeNumber.ContainsKey(3))
                    {
                        return config.htBizTypeNumber[3].ToString();
                    }
                    else
                    {
                        return "7";
                    }
                }
                else
                {
                    if (config.htBizTypeNumber.ContainsKey(2))
                    {
                        return config.htBizTypeNumber[2].ToString();
                    }
                    else
                    {
                        return "7";
                    }
                }
            }
            if (EntityID == 2274393)
            {
                if (config.htBizTypeNumber.ContainsKey(4))
                {
                    return config.htBizTypeNumber[4].ToString();
                }
                else
                {
                    return "7";
                }
            }
            if (EntityID == 2275176)
            {
                if (config.htBizTypeNumber.ContainsKey(6))
                {
                    return config.htBizTypeNumber[6].ToString();
                }
                else
                {
                    return "7";
                }
            }

            else
            {
                if (config.htBizTypeNumber.ContainsKey(5))
                {
                    return config.htBizTypeNumber[5].ToString();
                }
                else
                {
                    return "666";
                }
            }
        }

        /// <summary>
        /// Uses the same key mapping as GetBizNumber on htBizPayType, except that no key 6 exists
        /// here, so 2275176 falls to key 5. Every missing key returns "666".
        /// </summary>
        private string GetPayType(ShareCenterConfig config, int EntityID, bool isPending)
        {
            if (EntityID == 2274397 || EntityID == 2275877)
            {
                if (config.htBizPayType.ContainsKey(1))
                {
                    return config.htBizPayType[1].ToString();
                }
                else
                {
                    return "666";
                }
            }
            if (EntityID == 544 || EntityID == 2270133)
            {
                if (isPending)
                {
                    if (config.htBizPayType.ContainsKey(3))
                    {
                        return config.htBizPayType[3].ToString();
                    }
                    else
                    {
                        return "666";
                    }
                }
                else
                {
                    if (config.htBizPayType.ContainsKey(2))
                    {
                        return config.htBizPayType[2].ToString();
                    }
                    else
                    {
                        return "666";
                    }
                }
            }
            if (EntityID == 2274393)
            {
                if (config.htBizPayType.ContainsKey(4))
                {
                    return config.htBizPayType[4].ToString();
                }
                else
                {
                    return "666";
                }
            }
            else
            {
                if (config.htBizPayType.ContainsKey(5))
                {
                    return config.htBizPayType[5].ToString();
                }
                else
                {
                    return "666";
                }
            }
        }



        /// <summary>
        /// 传送付款工单至共享中心,处理中心传送
        /// </summary>
        /// <param name="paybill"></param>
        public string TransPayBill(int OrgID, List<PayBill> paybill)
        {
            // The default run also executes the queued isTrans updates.
            return this.TransPayBill(OrgID, paybill, true);
        }
        /// <summary>
        /// 传送付款工单至共享中心,处理中心传送
        /// </summary>
        /// <param name="paybill"></param>
        public string TransPayBill(int OrgID, List<PayBill> paybill, bool isUpdateTrans)
        {
            // status collects the isTrans UPDATE statements that SavePayBill appends for
            // successful bills. They run only after SaveChanges, so a statement never runs before
            // the log records of its group are saved.
            StringBuilder status = new StringBuilder();
            int Count = 0;
            try
            {
                string strMessage = "";
                StringBuilder sb = new StringBuilder();
                string SCBillNo = "";
                // Unlike the single-bill path, CheckPayBill is not called here. Building a bill
                // that already has a saved SCBillNo has thrown in GetLastBillNo before this point.
                foreach (PayBill bill in paybill)
                {
                    if (this.TransPayBill(bill, ref strMessage, out SCBillNo))
                    {
                        this.SavePayBill(OrgID, bill, SCBillNo, true, "", ref status);
                        Common.WriteLog(this.Context, OrgID, 3, string.Format("付款工单传送成功:[{0}]", bill.easpaybill.SourceNo));
                        sb.AppendLine(string.Format("付款工单传送成功:[{0}]", bill.easpaybill.SourceNo));
                    }
                    else
                    {
                        this.SavePayBill(OrgID, bill, SCBillNo, false, strMessage, ref status);
                        Common.WriteLog(this.Context, OrgID, 3, string.Format("付款工单[{0}]传送异常:{1}", bill.easpaybill.SourceNo, strMessage));
                        sb.AppendLine(string.Format("付款工单[{0}]传送异常:{1}", bill.easpaybill.SourceNo, strMessage));
                    }
                    // Changes are flushed once Count reaches 51. For example, 120 bills flush
                    // after the 51st and 102nd bills, and SavePendingPayBills handles the last 18.
                    Count++;
                    if (Count > 50)
                    {
                        this.Context.SaveChanges();
                        // When isUpdateTrans is false, status is neither run nor cleared at a
                        // flush, and SavePendingPayBills skips it as well.
                        if (isUpdateTrans && status.Length > 0)
                        {
                            NativeQueryCommand command = new NativeQueryCommand();
                            command.CommandText = status.ToString();
                            new SqlNativeQuery().ExecuteNonQuery(this.Context.ConnectionString, command);
                            status.Clear();
                        }
                        Count = 0;
                    }
                }
                // Count is 0 only when the last bill ended a flush, for example with exactly 51
                // bills.
                if (Count > 0)
                {
                    SavePendingPayBills(status, isUpdateTrans);
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                // The log names only the first bill of the list, whichever bill actually failed.
                Common.WriteLog(Context, OrgID, 3, string.Format("付款工单{1}等传送异常:{0}", e.Message, paybill[0].easpaybill.SourceNo));
                string strRet = string.Format("付款工单传送异常:{0}", e.Message);
                // Records of bills handled since the last flush are still saved, and the sent ones
                // flagged.
                if (Count > 0)
                {
                    try
                    {
                        SavePendingPayBills(status, isUpdateTrans);
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog(Context, OrgID, 3, string.Format("付款工单{1}等传送异常:{0}", ex.Message, paybill[0].easpaybill.SourceNo));
                        strRet += Environment.NewLine + string.Format("付款工单传送异常:{0}", ex.Message);
                    }
                }
                return strRet;
            }
        }

        /// <summary>
        /// Saves the records of the bills handled since the last flush and runs their queued
        /// isTrans updates.
        /// </summary>
        private void SavePendingPayBills(StringBuilder status, bool isUpdateTrans)
        {
            // SaveChanges comes before the raw SQL, so the log records and the isTrans flags of
            // one group are written in the same order as in the batch loop.
            this.Context.SaveChanges();
            if (status.Length > 0 & isUpdateTrans)
            {
                NativeQueryCommand command = new NativeQueryCommand();
                command.CommandText = status.ToString();
                new SqlNativeQuery().ExecuteNonQuery(this.Context.ConnectionString, command);
            }
        }

        

        /// <summary>
        /// 保存传送的工单信息
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="paybill"></param>
        /// <param name="SCBillNo"></param>
        /// <param name="bSuccess"></param>
        /// <param name="errDesc"></param>
        protected void SavePayBill(int OrgID, PayBill paybill, string SCBillNo, bool bSuccess, string errDesc, ref StringBuilder sb)
        {
            // The log keeps one record per SourceNo. An existing record is recorded through
            // WriteDelBillLog, deleted and replaced, so a retry does not leave two records.
            // Nothing is stored until the caller calls SaveChanges.
            EntityObjectFactory efactory = EntityObjectFactory.GetInstance(this.Context, 2274454);
            EntityObject eobj = efactory.FindFirst("SourceNo={0}", paybill.easpaybill.SourceNo);
            if (eobj != null)
            {
                Common.WriteDelBillLog(eobj);
                eobj.Delete();
            }
            EntityObject obj = efactory.CreateObject();
            obj.SetProperty("OrganizationID", OrgID);
            obj.SetProperty("Amount", Convert.ToDecimal(paybill.easpaybill.Amount));
            obj.SetProperty("SourceNo", paybill.easpaybill.SourceNo);
            obj.SetProperty("OrgCode", paybill.easpaybill.OrgCode);
            obj.SetProperty("RecBankAccount", paybill.easpaybill.RecBankAccount);
            obj.SetProperty("RecBank", paybill.easpaybill.RecBank);
            obj.SetProperty("Currency", paybill.easpaybill.Currency);
            obj.SetProperty("PayType", paybill.easpaybill.PayType);
            obj.SetProperty("SettleType", paybill.easpaybill.SettleType);
            obj.SetProperty("Receiver", paybill.easpaybill.Receiver);
            obj.SetProperty("Date", Convert.ToDateTime(paybill.easpaybill.Date));
            obj.SetProperty("TransDate", Toolkit.GetServerTime(this.Context));
            // The entity and bill IDs come from the first detail's first bill ID. PayBill objects
            // built by GetPayBillByJnl carry exactly one BillDetail.
            obj.SetProperty("EntityID", paybill.details[0].EntityID);
            obj.SetProperty("BillID", paybill.details[0].LstBillID[0]);
            // SCBillNo is written only when the log entity maps that column. A null value becomes
            // "".
            if (obj.EntityMap.GetDataEntityCol("SCBillNo") != null)
            {
                obj.SetProperty("SCBillNo", BaseFunc.isNull(SCBillNo, ""));
            }
            // ForegiftSettleID is looked up by the same first bill ID, and only when BillDetail
            // filled its table.
            if (paybill.details[0].htForegiftSettle != null && paybill.details[0].htForegiftSettle.Count > 0)
            {
                obj.SetProperty("ForegiftSettleID", paybill.details[0].htForegiftSettle[paybill.details[0].LstBillID[0]]);
            }
            if (bSuccess)
            {
                int iEntityID = paybill.details[0].EntityID;
                int iBillID = paybill.details[0].LstBillID[0];
                // Only successful sends queue flag updates. For split tables, the _PrevYear table
                // and the table suffixed with the current cycle are updated too. For example,
                // Cycle 3 adds the table name followed by _3.
                sb.AppendLine(string.Format(" update {0} set isTrans=1 where id={1}", Common.GetTableName(iEntityID), iBillID));
                int BeginYear = 0;
                int Cycle = 0;
                if (BaseFunc.IsSplitTable(this.Context, iEntityID, ref BeginYear, ref Cycle))
                {
                    sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(iEntityID) + "_PrevYear", iBillID));
                    sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(iEntityID) + "_" + Cycle.ToString(), iBillID));
                }
            }
            else
            {
                // On failure, CallBackDesc holds a default text for an empty error, or the first
                // 64 characters of a longer one.
                obj.SetProperty("CallBackDesc", string.IsNullOrEmpty(errDesc) ? "传输失败" : (errDesc.Length > 64 ? errDesc.Substring(0, 64) : errDesc));
            }
            if (obj.EntityMap.GetDataEntityCol("TransStatus") != null)
            {
                // TransStatus is 0 for success and 9 for failure, and is written only when that
                // column is mapped.
                obj.SetProperty("TransStatus", bSuccess ? 0 : 9);
            }
            EntityObjectFactory fDetail = EntityObjectFactory.GetInstance(this.Context, 2274455);

            // One detail record is created per easPaymentDetail, tied to the new log record
            // through zsRefundBillID. DeptCode is set only when mapped.
            foreach (easPaymentDetail det in paybill.easpaybill.Details)
            {
                EntityObject detobj = fDetail.CreateObject();
                detobj.SetProperty("Amount", Convert.ToDecimal(det.Amount));
                detobj.SetProperty("FeeType", det.FeeType);
                detobj.SetProperty("zsRefundBillID", obj.PrimaryKeyValue);
                if (fDetail.EntityMap.GetDataEntityCol("DeptCode") != null)
                {
                    detobj.SetProperty("DeptCode", det.CostOrgCode);
                }
            }
            
        }

        
        /// <summary>
        /// 传送工单实体类
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="strMessage"></param>
        /// <param name="SCBillNo"></param>
        /// <returns></returns>
        protected bool TransPayBill(PayBill bill, ref string strMessage, out string SCBillNo)
        {
            SCBillNo = "";

            // An "ok" status in any letter case counts as success, and ret.data becomes the
            // shared-center number.
            easResult ret = easCommonFun.SetCasPaymentBill(bill.easpaybill);
            if (string.Equals(ret.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SCBillNo = ret.data;
                return true;
            }
            else if (ret.status == "EAS已存在相同编码付款工单")
            {
                SCBillNo = "EAS-Empty";
                return true;
            }
            else
            {
                // Any other status becomes the error message, and SCBillNo stays "".
                strMessage = ret.status;
                return false;
            }
        }

    }
}
