/*
 * Builds prepayment bills for an organization from a SQL result and sends each one to the share
 * center through easCommonFun.SetAdvanceRequestBill. GetPrePayTransData loads the rows.
 * GetPrePayBill groups them by bill ID into PrePayBill objects, each with a header and detail
 * lines. The transfer methods then send each bill and call SavePayBill, which writes a
 * transmission record in entity 2274493 with detail rows in entity 2274494. On success it also
 * queues UPDATE statements that set IsTrans on the source table. Entity changes stay pending in
 * Context until SaveChanges, and the queued SQL runs only after that save, so the order matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;//Collection
using System.Data;
using System.Data.SqlClient;
using System.Collections;//Arraylist
using System.Diagnostics;//Debug
using System.Text;
using Jallevex.Core;//EntityObject,EntityObjectFactory
using Jallevex.Runtime.BusiLogic;//RuntimeBusiLogic
namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 工单数据调用共享中心工单接口方法类
    /// </summary>
    public class PrePayTransData : RuntimeBusiLogic
    {
        /// <summary>
        /// 预付工单数据传送共享中心接口
        /// </summary>
        /// <param name="OrgID">发送组织机构ID</param>
        /// <returns></returns>
        public string TransPrePaybill(int OrgID, ArrayList arrBills)
        {
            // When the share center interface is off for this organization, the method returns at
            // once and runs no query.
            if (!BaseFunc.isShareCenterPort(Context, OrgID))
            {
                return "没有启用共享中心工单接口";
            }
            string strMessage = "";
            // strMessage is set here only when the organization has no share center configuration;
            // GetPrePayTransData then returns null, which is handled the same as an empty list.
            List<PrePayBill> lstPayBill = GetPrePayTransData(OrgID, arrBills, ref strMessage);
            if (lstPayBill == null || lstPayBill.Count == 0)
            {
                // An empty list with no message means the query matched no rows; the message is
                // logged and also returned.
                if (string.IsNullOrEmpty(strMessage))
                    strMessage = "没有需要传送的工单数据";
                Common.WriteLog(Context, OrgID, Jallevex.Common.Constant.LogLevelConstant.dataflow, strMessage);
                return strMessage;
            }

            // Every bill is sent and recorded, and the combined per-bill report is returned.
            return TransPrePayBill(OrgID, lstPayBill);
        }

        /// <summary>
        /// Single-bill variant. The returned DictionaryEntry holds a bool success flag in Key and
        /// the message text in Value.
        /// </summary>
        public DictionaryEntry TransPrePaybill(int OrgID, int BillID)
        {
            string strMessage = "";
            ArrayList arrBills = new ArrayList();
            arrBills.Add(BillID);
            DictionaryEntry result = new DictionaryEntry();
            // When the interface is off, this overload reports success (Key true) with an empty
            // message, while the list overload returns an explanatory text.
            if (!BaseFunc.isShareCenterPort(Context, OrgID))
            {
                return new DictionaryEntry(true, "");
            }
            // bNeedCheck is false here, whereas the list path passes true through the
            // three-argument overload; the flag goes on to GetPrePayTransSql.
            List<PrePayBill> lstPayBill = GetPrePayTransData(OrgID, arrBills, ref strMessage, false);
            if (lstPayBill == null || lstPayBill.Count == 0)
            {
                result.Key = false;
                if (strMessage == "")
                    strMessage = "没有需要传送的工单数据";
                result.Value = strMessage;
                return result;
            }

            // Only the first built bill is sent. This overload saves the transmission record and
            // calls SaveChanges itself.
            bool bRes = TransPrePayBill(OrgID, lstPayBill[0], ref strMessage);
            if (bRes)
            {
                // Entity 2270147 is the same entity id stored in each BillDetail; here IsTrans is
                // set through the entity object and saved again.
                EntityObject bill = EntityObjectFactory.GetInstance(Context, 2270147).FindObject(BillID);
                if (bill != null)
                {
                    bill.SetProperty("IsTrans", true);
                }
                Context.SaveChanges();
            }
            result.Key = bRes;
            result.Value = strMessage;
            Common.WriteLog(Context, OrgID, Jallevex.Common.Constant.LogLevelConstant.dataflow, strMessage);
            return result;
        }

        /// <summary>
        /// 预付工单数据传送共享中心接口
        /// </summary>
        /// <param name="OrgID">发送组织机构ID编号</param>
        /// <returns></returns>
        public string TransPrePayBill(int OrgID)
        {
            // The same interface check is repeated inside TransPrePaybill; a null bill list is
            // passed on to the SQL builder.
            if (!BaseFunc.isShareCenterPort(Context, OrgID))
            {
                return "没有启用共享中心工单接口";
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(TransPrePaybill(OrgID, null));
            return sb.ToString();
        }

        /// <summary>
        /// 获取工单数据
        /// </summary>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="arrBills"></param>
        /// <returns></returns>
        public List<PrePayBill> GetPrePayTransData(int OrgID, ArrayList arrBills, ref string strMessage)
        {
            // Defaults bNeedCheck to true.
            return GetPrePayTransData(OrgID, arrBills, ref strMessage, true);
        }
        /// <summary>
        /// 获取工单数据
        /// </summary>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="arrBills"></param>
        /// <returns></returns>
        public List<PrePayBill> GetPrePayTransData(int OrgID, ArrayList arrBills, ref string strMessage, bool bNeedCheck)
        {
            // A missing configuration stops the work before any query runs.
            ShareCenterConfig config = Common.GetTransSet(Context, OrgID);
            
            List<PrePayBill> lstPayBill = new List<PrePayBill>();
            if (config == null)
            {
                strMessage = string.Format("组织机构没有进行共享中心配置");
                return null;
            }

            // The result has one row per detail line, with the header columns repeated on each row
            // that shares a bill ID.
            DataTable dt = Common.GetData(Context, Common.GetPrePayTransSql(Context, OrgID, config, arrBills, bNeedCheck));
            
            GetPrePayBill(lstPayBill, config, dt, OrgID);

            return lstPayBill;


        }

        /// <summary>
        /// Groups rows by ID. The header is built from the first row seen for each ID, and later
        /// rows with that ID are skipped, e.g. rows with IDs 7, 7, 9 give two bills: 7 with two
        /// details and 9 with one.
        /// </summary>
        public void GetPrePayBill(List<PrePayBill> lstPayBill, ShareCenterConfig config, DataTable dt,int OrgID)
        {
            List<int> lstBillID = new List<int>();

            foreach (DataRow dr in dt.Rows)
            {
                if (lstBillID.Contains(Convert.ToInt32(dr["ID"])))
                    continue;
                lstBillID.Add(Convert.ToInt32(dr["ID"]));

                PrePayBill bill = new PrePayBill();
                bill.easprepaybill = new easPrePayBill();
                bill.details = new List<BillDetail>();
                // SavePayBill later reads this entry's EntityID and first LstBillID value as the
                // source bill to mark.
                bill.details.Add(new BillDetail(2270147, Convert.ToInt32(dr["ID"])));


                // The selection includes dr itself, so the first row also becomes a detail line.
                DataRow[] childrows = dt.Select(string.Format("ID={0}", Convert.ToInt32(dr["ID"])));

                GetPrePayBill(bill.easprepaybill, config, OrgID,dr, childrows);

                lstPayBill.Add(bill);
            }
           
        }

        /// <summary>
        /// Returns the SourceNo of an earlier transmission record for this entity and bill, or an
        /// empty string. Reusing it lets SavePayBill find and replace that record on a resend.
        /// </summary>
        private string GetLastBillNo(int EntityID, int BillID)
        {
            EntityObject transdata = EntityObjectFactory.GetInstance(Context, 2274493).FindFirst("EntityID={0} and BillID={1}", new object[] { EntityID, BillID });
            if (transdata == null)
                return "";
            return transdata.GetProperty("SourceNo").ToString();
        }
        private void GetPrePayBill(easPrePayBill bill, ShareCenterConfig config, int OrgID, DataRow dr, DataRow[] rows)
        {
            // OpType and SourceSystem are fixed values sent on every bill.
            bill.OpType = "10";
            bill.SourceSystem = "SSC_JZ";
            // The org code comes from config.htProject by organization ID, or "" when absent; it
            // is reused as PayOrgCode.
            bill.OrgCode = (BaseFunc.isNull(config.htProject[OrgID], "")).ToString();
            string SourceNo = GetLastBillNo(Convert.ToInt32(dr["EntityID"]), Convert.ToInt32(dr["ID"]));
            if (string.IsNullOrEmpty(SourceNo))
            {
                // Only a bill that has never been transmitted gets a newly generated SourceNo,
                // built from its entity ID and bill number.
                bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.PrePayBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(),"", false);
            }
            else
            {
                bill.SourceNo = SourceNo;
            }
            bill.Employee = (BaseFunc.isNull(dr["Employee"], "")).ToString();
            bill.Submitter = (BaseFunc.isNull(dr["Submitter"], "")).ToString();
            bill.Department = (BaseFunc.isNull(dr["DepartMent"], "")).ToString();
            // A null IsAdvance is sent as "否"; SavePayBill stores true only when the text is "是".
            bill.IsAdvance = (BaseFunc.isNull(dr["IsAdvance"], "否")).ToString();
            bill.PayOrgCode = bill.OrgCode;
            // The settle type is mapped through config.htSettleType by SettleTypeID, and each
            // detail's PayType copies it.
            bill.SettleType = (BaseFunc.isNull(config.htSettleType[Convert.ToInt32(dr["SettleTypeID"])], "")).ToString();
            bill.PayBankAccount = (BaseFunc.isNull(dr["payBankAccount"], "")).ToString();
            bill.Currency = (BaseFunc.isNull(dr["Currency"], "")).ToString();
            bill.PayBank = (BaseFunc.isNull(dr["PaySettleAccount"], "")).ToString();
            
            // Dates are sent as yyyy-MM-dd text; SavePayBill parses Date back with
            // Convert.ToDateTime.
            bill.Date = Convert.ToDateTime(dr["BillDate"]).ToString("yyyy-MM-dd");
            bill.PlanPayDate= Convert.ToDateTime(dr["PlanPayDate"]).ToString("yyyy-MM-dd");
            bill.Purpose = "";
            // A null bank description is sent as "无".
            bill.BankDescription= (BaseFunc.isNull(dr["BankDescription"], "无")).ToString();
            bill.Suppier = (BaseFunc.isNull(dr["Supplier"], "")).ToString();
            bill.SuppierOrgCode = (BaseFunc.isNull(dr["OrgCode"], "")).ToString();
            bill.SuppierBankAccount = (BaseFunc.isNull(dr["RecBankAccount"], "")).ToString();
            // ReceiverNumber uses ReceiveAccountName when that text is not blank after trimming
            // (stored untrimmed), otherwise RecBankName.
            if((BaseFunc.isNull(dr["ReceiveAccountName"], "")).ToString().Trim() !="")
            {
                bill.ReceiverNumber = (BaseFunc.isNull(dr["ReceiveAccountName"], "")).ToString();;
            }
            else
            {
                bill.ReceiverNumber = (BaseFunc.isNull(dr["RecBankName"], "")).ToString();
            }

            // Receiver account and org code repeat the supplier values set just above.
            bill.ReceiverAccount = bill.SuppierBankAccount;
            bill.ReceiverOrgCode = bill.SuppierOrgCode;
            bill.ReceiverBank = (BaseFunc.isNull(dr["RecBank"], "")).ToString();
            bill.RecCountry = "中国";
            bill.RecProvince = (BaseFunc.isNull(dr["Province"], "")).ToString();
            bill.RecCity = (BaseFunc.isNull(dr["City"], "")).ToString();
            ///影像编号
            string strImageNo = "JALLEVEX" + dr["EntityID"].ToString() + "_" + dr["BillNo"].ToString();
            // The default image number is "JALLEVEX" + EntityID + "_" + BillNo. For example, entity
            // 5 with bill A1 gives "JALLEVEX5_A1". The new image channel replaces it with its own
            // number.
            if (ImageData.getImageServiceChannelType(Context, OrgID) == BusiConstant.ImageServiceChannelType.NewImage)
            {
                strImageNo = ImageData.getNewImageNo(Context, OrgID, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(),Convert.ToInt32(dr["ID"]));
            }
            bill.FilesNo = strImageNo;


            List<easPrePayBillDetail> details = new List<easPrePayBillDetail>();
            // One detail per row of this bill. The project and building fields are always empty,
            // and isContractPrePay is always "否".
            foreach (DataRow dr1 in rows)
            {
                easPrePayBillDetail item = new easPrePayBillDetail();
                item.FeeType = (BaseFunc.isNull(dr1["FeeItem"], "")).ToString();
                item.BuildingItem = "";
                item.ExBuildItem = "";
                item.BuildTypeItem = "";
                item.ProjectName = "";
                item.ProjectType = "";
                item.Currency = (BaseFunc.isNull(dr1["Currency"], "")).ToString();
                // Amount is carried as text; SavePayBill converts it back with Convert.ToDecimal.
                item.Amount = (BaseFunc.isNull(dr1["Amount"], "")).ToString();
                item.CostOrgCode = (BaseFunc.isNull(dr1["departmenteas"], "")).ToString();
                item.isContractPrePay = "否";
                item.PayType = bill.SettleType;
                // Both contract fields pass the row's BillNo to BaseFunc.isEmpty as the
                // alternative value.
                item.ContractNo = BaseFunc.isEmpty(dr1["ContractNo"], dr1["BillNo"]).ToString();
                item.ContractName = BaseFunc.isEmpty(dr1["ContractName"], dr1["BillNo"]).ToString();

                details.Add(item);
            }

            bill.Details = details.ToArray();

            ArrayList arrID = new ArrayList();
            // The cast unboxes the ID column directly, so that column must hold an int. Approval
            // records are fetched for this one bill under its own EntityID.
            arrID.Add((int)dr["ID"]);
            List<ApproveRecord> lstRecord = Common.getApproveRecord(Context, (int)dr["EntityID"], arrID);
            bill.ApproveRecords = lstRecord.ToArray();
        }

        /// <summary>
        /// 付款工单传送共享中心
        /// </summary>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="prePaybill">付款工单数据</param>
        /// <returns></returns>
        public string TransPrePayBill(int OrgID, List<PrePayBill> prePaybill)
        {
            // Sends bills one by one. Failures do not stop the loop, and every bill, sent or not,
            // gets a transmission record.
            if (prePaybill == null||prePaybill.Count==0)
            {
                return "没有需要传送的工单数据";
            }
            string strMessage = "";
            StringBuilder sb = new StringBuilder();
            StringBuilder sbSql = new StringBuilder();
            int nCount = 0;
            string scbillNo = "";
            foreach (PrePayBill bill in prePaybill)
            {
                
                // scbillNo is the share center's bill number on success and "" on failure.
                if (TransPrePayBill(bill, ref strMessage, out scbillNo))
                {

                    SavePayBill(OrgID, bill, scbillNo, true, "", ref sbSql);
                    
                    
                    sb.AppendLine(string.Format("工单传送成功:[{0}]", bill.easprepaybill.SourceNo));
                }
                else
                {

                    SavePayBill(OrgID, bill, scbillNo, false, strMessage, ref sbSql);
                    
                     sb.AppendLine(string.Format("工单[{0}]传送异常:{1}", bill.easprepaybill.SourceNo,strMessage));
                }
                // Pending entities are saved and the queued SQL run after every 51 bills, because
                // the check is count > 50; e.g. 120 bills flush after 51 and 102, then the last 18
                // flush after the loop.
                nCount++;
                if (nCount > 50)
                {
                    // SaveChanges runs before the UPDATE statements, so records and flags are
                    // written in that order.
                    Context.SaveChanges();
                    Common.ExecData(Context, sbSql.ToString());
                    sbSql.Clear();
                    nCount = 0;
                }


            }
            // Final flush for the bills left over since the last batch.
            if (nCount > 0)
            {
                Context.SaveChanges();
                // Only successful bills add SQL, so the text is empty when every bill in the batch
                // failed.
                if (sbSql.Length > 0)
                {
                    Common.ExecData(Context, sbSql.ToString());
                }
            }


            // The full report is logged once and also returned.
            Common.WriteLog(Context, OrgID, Jallevex.Common.Constant.LogLevelConstant.dataflow, sb.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Sends one bill and saves its record at once. On failure strMessage keeps the status text
        /// returned by the remote call.
        /// </summary>
        public bool TransPrePayBill(int OrgID, PrePayBill prePaybill, ref string strMessage)
        {
            strMessage = "";
            if (prePaybill == null)
            {
                strMessage = "没有需要传送的工单数据";
                return false;
            }
            string scbillNo = "";

            StringBuilder sb = new StringBuilder();
            if (TransPrePayBill(prePaybill, ref strMessage, out scbillNo))
            {

                SavePayBill(OrgID, prePaybill, scbillNo, true, "", ref sb);
                Context.SaveChanges();

                // On success the message is replaced with the success text that includes the
                // SourceNo.
                strMessage = string.Format("工单传送成功:[{0}]", prePaybill.easprepaybill.SourceNo);
                return true;
            }

            SavePayBill(OrgID, prePaybill, scbillNo, false, strMessage, ref sb);
            
            Context.SaveChanges();
            return false;
        }
        /// <summary>
        /// Deletes any earlier record with the same SourceNo, after logging it through
        /// WriteDelBillLog, and creates a new record. Optional columns are written only when the
        /// entity map defines them. On success it appends IsTrans UPDATEs to sb, which the caller
        /// must execute.
        /// </summary>
        protected void SavePayBill(int OrgID, PrePayBill prepaybill,string SCBillNo, bool bSuccess, string errDesc, ref StringBuilder sb)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(Context, 2274493);
            EntityObject data = factory.FindFirst("SourceNo={0}", new object[] { prepaybill.easprepaybill.SourceNo });
            if (data != null)
            {
                Common.WriteDelBillLog(data);
                data.Delete();
            }
            data = factory.CreateObject();
            data.SetProperty("OrganizationID", OrgID);
            data.SetProperty("SourceNo", prepaybill.easprepaybill.SourceNo);
            data.SetProperty("OrgCode", prepaybill.easprepaybill.OrgCode);
            data.SetProperty("Applicant", prepaybill.easprepaybill.Employee);
            data.SetProperty("Department", prepaybill.easprepaybill.Department);
            // Only the exact text "是" maps to true.
            data.SetProperty("IsAdvance", prepaybill.easprepaybill.IsAdvance=="是"?true:false);
            data.SetProperty("PayOrgCode", prepaybill.easprepaybill.PayOrgCode);
            data.SetProperty("SettleType", prepaybill.easprepaybill.SettleType);
            data.SetProperty("PayBankAccount", prepaybill.easprepaybill.PayBankAccount);
            data.SetProperty("PayBank", prepaybill.easprepaybill.PayBank);
            data.SetProperty("Purpose", prepaybill.easprepaybill.Purpose);
            data.SetProperty("Suppier", prepaybill.easprepaybill.Suppier);
            data.SetProperty("SuppierOrgCode", prepaybill.easprepaybill.SuppierOrgCode);
            data.SetProperty("SuppierBankAccount", prepaybill.easprepaybill.SuppierBankAccount);
            data.SetProperty("ReceiverNumber", prepaybill.easprepaybill.ReceiverNumber);
            data.SetProperty("ReceiverAccount", prepaybill.easprepaybill.ReceiverAccount);
            data.SetProperty("FilesNo", prepaybill.easprepaybill.FilesNo);
            data.SetProperty("Date", Convert.ToDateTime(prepaybill.easprepaybill.Date));

            // TransDate uses server time, not the bill date.
            data.SetProperty("TransDate", Toolkit.GetServerTime(Context));
            data.SetProperty("EntityID", prepaybill.details[0].EntityID);
            data.SetProperty("BillID", prepaybill.details[0].LstBillID[0]);
            if (data.EntityMap.GetDataEntityCol("SCBillNo") != null)
            {
                data.SetProperty("SCBillNo", SCBillNo);
            }
            if (bSuccess)
            {
                // The target table name comes from Common.GetTableName for the source entity; the
                // statement is only queued here.
                sb.AppendLine(string.Format(" update {0} set isTrans=1 where id={1}", Common.GetTableName(prepaybill.details[0].EntityID), prepaybill.details[0].LstBillID[0]));

                //数据表水平分表需要判断是否存在其他表，存在则更新
                int nOrgID = 0, nEntityID = 0;
                // For a horizontally split table, the same flag is also set in the _PrevYear table
                // and the table suffixed with nEntityID, e.g. T_PrevYear and T_12 when nEntityID
                // is 12.
                if (BaseFunc.IsSplitTable(Context, prepaybill.details[0].EntityID, ref nOrgID, ref nEntityID))
                {
                    sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}",Common.GetTableName(prepaybill.details[0].EntityID)+"_PrevYear",prepaybill.details[0].LstBillID[0]));

                    sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(prepaybill.details[0].EntityID) + "_" + nEntityID.ToString(), prepaybill.details[0].LstBillID[0]));
                }
            }
            else
            {
                if (data.EntityMap.GetDataEntityCol("CallBackDesc") != null)
                {
                    // CallBackDesc gets "传输失败" when no error text is given, otherwise at most the
                    // first 64 characters, e.g. a 100-character message keeps 64.
                    data.SetProperty("CallBackDesc", string.IsNullOrEmpty(errDesc) ? "传输失败" : errDesc.Length > 64 ? errDesc.Substring(0, 64) : errDesc);
                }
            }
            if (data.EntityMap.GetDataEntityCol("TransStatus") != null)
            {
                data.SetProperty("TransStatus", bSuccess ? (int)BusiConstant.TransStatus.Success : (int)BusiConstant.TransStatus.Failure);
            }

            // Detail records are linked to the new header through zsPrePayBillID, using its
            // primary key value.
            EntityObjectFactory detailFactory = EntityObjectFactory.GetInstance(Context, 2274494);
            foreach (easPrePayBillDetail detail in prepaybill.easprepaybill.Details)
            {
                EntityObject dataDetail = detailFactory.CreateObject();
                dataDetail.SetProperty("Amount", Convert.ToDecimal(detail.Amount));
                dataDetail.SetProperty("CostOrgCode", detail.CostOrgCode);
                dataDetail.SetProperty("ContractNo", detail.ContractNo);
                dataDetail.SetProperty("ContractName", detail.ContractName);
                dataDetail.SetProperty("zsPrePayBillID", data.PrimaryKeyValue);
            }
        }
        /// <summary>
        /// Calls the remote interface. A status of "ok", compared without case, counts as success
        /// and eResult.data becomes the share center bill number. Any other status text becomes the
        /// message and SCBillNo stays "".
        /// </summary>
        protected bool TransPrePayBill(PrePayBill bill, ref string strMessage,out string SCBillNo)
        {
            SCBillNo = "";
            easResult eResult = easCommonFun.SetAdvanceRequestBill(bill.easprepaybill);

           
            if (string.Equals(eResult.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                strMessage = string.Format("工单传送成功:[{0}]", bill.easprepaybill.SourceNo);
                SCBillNo = eResult.data;
                return true;
            }

            strMessage = eResult.status;
            return false;
        }
    }
}
