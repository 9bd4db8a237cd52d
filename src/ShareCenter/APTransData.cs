/*
 * Turns source payable bills into share-center payable bills, sends them through
 * easCommonFun.SetCopeWithBill and records each accepted one locally. GetAPTransData runs one
 * query that yields a five-table DataSet: table 0 holds bill headers, 1 invoices, 2 detail lines,
 * 3 approval records and 4 amount overrides. UpdateAPShareAmount first adjusts the detail amounts
 * in table 2, then GetAPBills and GetAPBill map every distinct header ID to one APBill. The
 * TransAPBill overloads send bills one at a time; after each success SaveAPBill replaces the local
 * record with the same SourceNo and queues SQL that sets isTrans on the source bill. The list
 * overload saves those records and runs the queued SQL in batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Jallevex.Core;
using Jallevex.BusinessObject;
using System.Collections;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common;
using Newtonsoft.Json;
using EasPortWebReference = Jallevex.ExtendPort.Data.ShareCenter;
using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 应付单传送
    /// </summary>
    public class APTransData : RuntimeBusiLogic
    {
        /// <summary>
        /// Log name shared by LogHelper.Write and BaseFunc.WriteLog, so every trace of payable-bill
        /// sending lands in one log.
        /// </summary>
        private static string ShouldPayLog = "ShouldPayLog";
        
        /// <summary>
        /// Batch entry point: builds bills for the given IDs and sends them all, returning one
        /// message line per bill. Unlike the single-bill overload it does not check
        /// BaseFunc.isShareCenterPort first.
        /// </summary>
        public string TransAPBill(int OrgID, int EntityID,ArrayList arrBills)
        {

            
            // GetAPTransData writes the failure reason into this variable through ref, so it is
            // empty unless configuration is missing or bill building threw.
            string strMessage = "";
            List<APBill> arrAPBill = GetAPTransData(OrgID, EntityID, arrBills, ref strMessage);
            // A null list means configuration was missing or building failed. An empty list means
            // the query returned no headers. In both cases nothing is sent.
            if (arrAPBill == null || arrAPBill.Count == 0)
            {
                strMessage = "没有有效的待传送应付申请单信息:" + strMessage;
                Common.WriteLog(Context, OrgID, 4, strMessage);
                return strMessage;
            }
            
            strMessage = TransAPBill(OrgID, arrAPBill);
            return strMessage;
        }

        /// <summary>
        /// Sends one bill and returns a DictionaryEntry whose Key is the success flag (bool) and
        /// whose Value is the message. Callers get Key true with an empty message when the
        /// organisation does not use the share-center port, so that case reads as success with
        /// nothing done.
        /// </summary>
        public DictionaryEntry TransAPBill(int OrgID, int EntityID, int BillID)
        {
            string strMessage = "";
            ArrayList arrBills = new ArrayList();
            arrBills.Add(BillID);

            DictionaryEntry result = new DictionaryEntry();
            if (!BaseFunc.isShareCenterPort(Context, OrgID))
            {
                //非共享中心接口，不进行传送
                DictionaryEntry tempResult = new DictionaryEntry();
                tempResult.Key = true;
                tempResult.Value = "";
                return tempResult;
            }


            //获取接口数据表信息
            List<APBill> arrAPBill = GetAPTransData(OrgID, EntityID, arrBills, ref strMessage);
            // When building failed without a message, for example because the query returned no
            // headers, a generic message takes its place.
            if (arrAPBill == null || arrAPBill.Count == 0)
            {
                result.Key = false;
                if (strMessage == "")
                {
                    strMessage = "没有有效的待传送应付申请单信息";
                }
                result.Value = strMessage;
                Common.WriteLog(Context, OrgID, 4, strMessage);
                return result;
            }
            // Only the first bill built is sent; any further bills from the query are ignored.
            bool isSuccess = TransAPBill(OrgID, arrAPBill[0], ref strMessage);
            if (isSuccess)
            {
                // On success the source bill is flagged through its entity object.
                // Context.SaveChanges then writes that flag together with the record that
                // SaveAPBill created, which this overload does not save itself.
                EntityObject billObj = EntityObjectFactory.GetInstance(Context, EntityID).FindObject(BillID);
                if (billObj != null)
                {
                    billObj.SetProperty("isTrans", true);
                }
                Context.SaveChanges();
            }
            result.Key = isSuccess;
            result.Value = strMessage;
            Common.WriteLog(Context, OrgID, 4, strMessage);
            return result;
        }


        /// <summary>
        /// 获取需要传送的应付申请单信息
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="EntityID"></param>
        /// <param name="arrBills"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public List<APBill> GetAPTransData(int OrgID, int EntityID, ArrayList arrBills, ref string strMessage)
        {
            // A missing share-center configuration stops the work before any query runs, and the
            // caller gets null plus the reason in strMessage.
            ShareCenterConfig config = Common.GetTransSet(Context, OrgID);
            List<APBill> arrAPBill = new List<APBill>();

            if (config == null)
            {
                strMessage = String.Format("组织机构没有进行共享中心配置");
                return null;
            }

            // GetAPTransSQL receives the bill IDs and must return at least five result sets,
            // because later code reads Tables[0] through Tables[4] by index.
            DataSet ds = Common.GetDataSet(Context, Common.GetAPTransSQL(Context, OrgID, config, EntityID, arrBills));
            // The share amounts are corrected in place before any bill is built, so the detail
            // lines read later from table 2 already carry the adjusted amounts. This call sits
            // outside the try, so its exceptions reach the caller.
            UpdateAPShareAmount(ds.Tables[2]);
            try
            {
                // Any exception while building one bill, such as a duplicate invoice or a missing
                // department, discards the bills already built and returns null with that
                // exception's message.
                GetAPBills(arrAPBill, config, ds, OrgID, EntityID);
            }
            catch (Exception e)
            {
                strMessage = e.Message;
                return null;
            }
            return arrAPBill;
        }


        /// <summary>
        /// 处理业务单据汇总分摊行的共享中心差额
        /// </summary>
        /// <param name="dt"></param>
        private void UpdateAPShareAmount(DataTable dt)
        {
            // Spreads a rounding difference across detail lines that share one cycle. The distinct
            // (ID, cycleID) pairs among isShare=1 rows are found first. For each pair the line
            // amounts are summed and compared with the cycle totals, and any gap is added to the
            // first line.
            DataView dv = dt.DefaultView;
            dv.RowFilter = "isShare=1";
            // With distinct set to true, ToTable keeps one row per (ID, cycleID) pair, and each
            // pair is visited once below.
            DataTable temp = dv.ToTable(true, new string[] { "ID", "cycleID" });
            if (temp == null || temp.Rows.Count == 0)
            {
                return;
            }

            foreach (DataRow dr in temp.Rows)
            {

                decimal cycTaxAmount = 0;
                decimal cycNoTaxAmount = 0;
                decimal sumTaxAmount = 0;
                decimal sumNoTaxAmount = 0;
                // dt.Select works on the table itself, not on the DefaultView filter set above, so
                // it repeats isShare=1 in its own condition.
                DataRow[] rows = dt.Select(string.Format("ID={0} and cycleID={1} and isShare=1", dr["ID"], dr["cycleID"]));
                if (rows == null || rows.Length == 0)
                {
                    continue;
                }
                foreach (DataRow dr1 in rows)
                {
                    sumTaxAmount = sumTaxAmount + (decimal)dr1["TaxAmount"];
                    sumNoTaxAmount = sumNoTaxAmount + (decimal)dr1["NoTaxAmount"];

                }
                // The cycle totals are read from the first matching row only, which assumes every
                // row of the same cycle carries the same cycTaxAmount and cycNoTaxAmount.
                cycTaxAmount = (decimal)rows[0]["cycTaxAmount"];
                cycNoTaxAmount = (decimal)rows[0]["cycNoTaxAmount"];
                if (cycTaxAmount != sumTaxAmount)
                {
                    // Example: cycTaxAmount 100.00 over lines of 33.33, 33.33 and 33.33 sums to
                    // 99.99, so the first line becomes 33.34 and the lines add up to the cycle
                    // total exactly.
                    rows[0]["TaxAmount"] = (decimal)rows[0]["TaxAmount"] + (cycTaxAmount - sumTaxAmount);

                }
                if (cycNoTaxAmount != sumNoTaxAmount)
                {
                    rows[0]["NoTaxAmount"] = (decimal)rows[0]["NoTaxAmount"] + (cycNoTaxAmount - sumNoTaxAmount);

                }

            }
        }
        /// <summary>
        /// 获取待传送应付工单
        /// </summary>
        /// <param name="config"></param>
        /// <param name="lstPayBill"></param>
        /// <param name="ds"></param>
        /// <param name="OrgID"></param>
        /// <param name="EntityID"></param>
        public void GetAPBills(List<APBill> lstPayBill, ShareCenterConfig config, DataSet ds, int OrgID, int EntityID)
        {
            // Table 0 may hold several rows per bill ID. Only the first row seen for each ID
            // becomes a bill; later rows with that ID are skipped.
            List<int> _holded = new List<int>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {

                if (_holded.Contains(Convert.ToInt32(dr["ID"])))
                {
                    continue;
                }
                else
                {
                    _holded.Add(Convert.ToInt32(dr["ID"]));
                }

                APBill bill = new APBill();
                bill.easshouldpaybill = new easShouldPayBill();
                bill.details = new List<BillDetail>();
                // The BillDetail uses the EntityID argument, while GetAPBill filters tables 1 to 3
                // by the EntityID column of the header row. The two are expected to match.
                bill.details.Add(new BillDetail(EntityID, Convert.ToInt32(dr["ID"])));
                GetAPBill(bill.easshouldpaybill, config, OrgID, dr, ds);
                lstPayBill.Add(bill);
            }
        }
        /// <summary>
        /// Returns the SourceNo of the last sent record linked to this source bill, or an empty
        /// string when no link or linked record exists. A resend can then reuse that number, and
        /// SaveAPBill replaces the earlier record under it.
        /// </summary>
        private string GetLastBillNo(int EntityID,int BillID)
        {
            // The records looked up here are the link rows that SaveAPBill creates, one per source
            // bill, each carrying zsAPBillID.
            var rlt = EntityObjectFactory.GetInstance(Context, 2274487).FindFirst("EntityID={0} and BillID={1}", EntityID, BillID);
            if (rlt == null)
                return "";
            if (rlt.GetRelatedObject("zsAPBillID") != null)
            {
                return rlt.GetRelatedObject("zsAPBillID").GetProperty("SourceNo").ToString();
            }
            return "";
        }
        /// <summary>
        /// 获取应付信息
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="config"></param>
        /// <param name="OrgID"></param>
        /// <param name="dr"></param>
        /// <param name="ds"></param>
        private void GetAPBill(easShouldPayBill bill, ShareCenterConfig config, int OrgID, DataRow dr, DataSet ds)
        {
            // Fills one easShouldPayBill from a header row and its matching rows in tables 1 to 4.
            // It throws when invoice or detail data fails the checks below, and GetAPTransData
            // turns that exception into its failure message.
            bill.OpType = "10";
            bill.SourceSystem = "SSC_JZ";
            // config.htProject maps organisation IDs to organisation codes. An ID that is absent
            // or maps to null gives an empty code, and PayOrg below copies that same value.
            bill.OrgCode = BaseFunc.isNull(config.htProject[OrgID], "").ToString();
            // A bill sent before keeps its earlier SourceNo. Only a bill sent for the first time
            // gets a number from TransBillXML.getBillLotNo.
            var lastNo = GetLastBillNo(Convert.ToInt32(dr["EntityID"]), Convert.ToInt32(dr["ID"]));
            if (string.IsNullOrEmpty(lastNo))
            {
                bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.APBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(), "", false);
            }
            else
            {
                bill.SourceNo = lastNo;
            }
            // The default image number combines the entity ID and the bill number. When the image
            // service channel type is 2, ImageData.getNewImageNo supplies it instead.
            string imageNo = "JALLEVEX" + dr["EntityID"].ToString() + "_" + dr["BillNo"].ToString();
            if (ImageData.getImageServiceChannelType(Context, OrgID) == 2)
            {
                imageNo = ImageData.getNewImageNo(Context, OrgID, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(), Convert.ToInt32(dr["ID"]));
            }
            // Applicant fallback order: the row's Employee, then the current user's mapping in
            // config.htUser, then config.DefUser if that is not empty.
            bill.Applicant = BaseFunc.isEmpty(dr["Employee"], BaseFunc.isNull(config.htUser[Context.UserID], "").ToString()).ToString();
            if (bill.Applicant == "" && config.DefUser != "")
            {
                bill.Applicant = config.DefUser;

            }
            bill.Submitter = bill.Applicant;
            // Dates are sent as yyyy-MM-dd text. Convert.ToDateTime throws on DBNull, so a header
            // without a Date aborts the build.
            bill.Date = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
            bill.Department = BaseFunc.isNull(dr["department"], "").ToString();
            bill.PayOrg = bill.OrgCode;
            bill.IsAdvance = BaseFunc.isNull(dr["IsAdvance"], "否").ToString();
            bill.isBillPay = "0";
            // The isBillPay column is optional in the query result. When it is absent, the default
            // "0" set above stays.
            if (dr.Table.Columns.Contains("isBillPay"))
            {
                bill.isBillPay = BaseFunc.isNull(dr["isBillPay"], "0").ToString();
            }
            bill.ContractNo = BaseFunc.isNull(dr["ContractNo"], "").ToString();
            bill.ContractName = BaseFunc.isNull(dr["ContractName"], "").ToString();
            bill.Suppier = BaseFunc.isNull(dr["RelatedOrgName"], "").ToString();
            bill.SuppierOrgCode = BaseFunc.isNull(dr["OrgCode"], "").ToString();
            bill.SuppierOrgCodeOld = bill.SuppierOrgCode;
            bill.Amount = Common.getDecimalString(dr["Amount"]);
            bill.InvoicedAmount = Common.getDecimalString(dr["InvoiceAmount"]);
            bill.PayedAmount = Common.getDecimalString(dr["PreOffsetAmount"]);
            bill.ToPayAmount = Common.getDecimalString(dr["ActualAmount"]);
            bill.InWayAmount = "0";
            // Descriptions longer than 400 characters are cut to their first 400 characters.
            bill.Description = BaseFunc.isNull(dr["Description"], "").ToString().Length > 400 ? BaseFunc.isNull(dr["Description"], "").ToString().Substring(0, 400) : BaseFunc.isNull(dr["Description"], "").ToString();
            bill.FileNos = imageNo;
            // A table 4 row replaces the header amounts and adds the pre-pay, actual-pay and
            // invoice amounts. It is matched on ID alone, without EntityID.
            DataRow[] ids = ds.Tables[4].Select(string.Format("ID={0}",dr["ID"]));
            if (ids.Length > 0)
            {
                bill.Amount = Common.getDecimalString(ids[0]["ContractAmount"]);
                bill.InvoicedAmount = Common.getDecimalString(ids[0]["InvoicedAmount"]);
                bill.PayedAmount = Common.getDecimalString(ids[0]["PayedAmount"]);
                bill.ToPayAmount = Common.getDecimalString(ids[0]["ToPayAmount"]);
                bill.ApplyPrePayAmount = Common.getDecimalString(ids[0]["ToPrePayAmount"]);
                bill.ActualPayAmount = Common.getDecimalString(ids[0]["ThisAmount"]);
                bill.ApplyInvoiceAmount = Common.getDecimalString(ids[0]["InvoiceAmount"]);
                bill.InWayAmount = Common.getDecimalString(ids[0]["inwayamount"]);
                // Both the source row and the resulting bill are serialised to the log, so the
                // values sent can be traced.
                LogHelper.Write(ShouldPayLog, JsonConvert.SerializeObject(ids[0]));
                LogHelper.Write(ShouldPayLog, JsonConvert.SerializeObject(bill));
            }
            else
            {
                // When no table 4 row matches, the whole of table 4 is logged and the header
                // amounts stay in place.
                LogHelper.Write(ShouldPayLog, "无对应值:" + JsonConvert.SerializeObject(ds.Tables[4]));
            }

            #region 发票信息
            List<easInvoice> Invoides = new List<easInvoice>();
            // Invoices are matched to the bill by both EntityID and ID.
            DataRow[] aRow = ds.Tables[1].Select(string.Format("EntityID={0} AND ID={1}", dr["EntityID"].ToString(), dr["ID"].ToString()));
            if (aRow != null && aRow.Length > 0)
            {
                List<string> holdInvoice = new List<string>();
                foreach (DataRow dr1 in aRow)
                {
                    easInvoice Invoice = new easInvoice();
                    Invoice.InvoiceCode = BaseFunc.isNull(dr1["TaxNo"], "").ToString();
                    Invoice.InvoiceNumber = BaseFunc.isNull(dr1["TaxNumber"], "").ToString();
                    // Every invoice needs both its code and its number. A blank one throws, and
                    // that fails the whole batch, not only this bill.
                    if (Invoice.InvoiceCode.Trim() == "" || Invoice.InvoiceNumber.Trim() == "")
                    {
                        throw new Exception("发票信息的发票代码和发票号码不能为空");
                    }

                    // The code-number pair must be unique within one bill. Example: two rows with
                    // code 123 and number 456 both build the key 123-456, and the second one
                    // throws.
                    if (holdInvoice.Contains(string.Format("{0}-{1}", Invoice.InvoiceCode, Invoice.InvoiceNumber)))
                    {
                        throw new Exception(string.Format("发票{0}-{1}重复，不能提交", Invoice.InvoiceCode, Invoice.InvoiceNumber));
                    }
                    else
                    {
                        holdInvoice.Add(string.Format("{0}-{1}", Invoice.InvoiceCode, Invoice.InvoiceNumber));
                    }
                    // Unlike the numeric fields below, TaxDate has no default, so an empty date
                    // throws here.
                    Invoice.BillDate = Convert.ToDateTime(dr1["TaxDate"]).ToString("yyyy-MM-dd");
                    Invoice.IsVATInvoice = BaseFunc.isNull(dr1["IsVATInvoice"], "").ToString();
                    Invoice.IsOffset = BaseFunc.isNull(dr1["IsOffset"], "").ToString();
                    // The format 0.######## drops trailing zeros and keeps up to eight decimals,
                    // so 12.50 is sent as 12.5. Blank amounts become 0.
                    Invoice.OffsetAmount = ((decimal)BaseFunc.isEmpty(dr1["OffsetAmount"], 0m)).ToString("0.########");
                    Invoice.NoTaxAmount = ((decimal)BaseFunc.isEmpty(dr1["NoTaxAmount"], 0m)).ToString("0.########");
                    Invoice.TaxRate = BaseFunc.isEmpty(dr1["TaxRate"], "").ToString();
                    Invoice.TaxAmount = ((decimal)BaseFunc.isEmpty(dr1["TaxAmount"], 0m)).ToString("0.########");
                    Invoice.Amount = ((decimal)BaseFunc.isEmpty(dr1["InvoiceAmount"], 0m)).ToString("0.########");
                    Invoice.PayTaxAmount = ((decimal)BaseFunc.isEmpty(dr1["PayTaxAmount"], 0m)).ToString("0.########");
                    Invoice.OffsetTaxAmount = ((decimal)BaseFunc.isEmpty(dr1["OffsetTaxAmount"], 0m)).ToString("0.########");
                    Invoice.TransferTaxAmount = ((decimal)BaseFunc.isEmpty(dr1["TransferOutTax"], 0m)).ToString("0.########");
                    Invoice.TransferOutDescription = BaseFunc.isEmpty(dr1["TransferOutDescription"], "").ToString();
                    // A VerifyStatus of 6 is sent as 1. Every other value passes through
                    // unchanged, and a blank one becomes 0.
                    Invoice.VerifyStatus = BaseFunc.isEmpty(dr1["VerifyStatus"], 0).ToString() == "6" ? "1" : BaseFunc.isEmpty(dr1["VerifyStatus"], 0).ToString();
                    Invoice.FilePages = BaseFunc.isEmpty(dr1["FilePage"], 0).ToString();

                    #region 信息补全
                    // A blank buyer tax number is sent as 无, while the other supplementary fields
                    // fall back to empty strings.
                    Invoice.BuyerTaxNumber = BaseFunc.isEmpty(dr1["BuyerTaxNumber"], "无").ToString();
                    Invoice.TaxCheckCode  = BaseFunc.isEmpty(dr1["TaxCheckCode"], "").ToString();
                    Invoice.Buyer = BaseFunc.isEmpty(dr1["Buyer"], "").ToString();
                    Invoice.Saler = BaseFunc.isEmpty(dr1["Saler"], "").ToString();
                    Invoice.GoodName = BaseFunc.isEmpty(dr1["GoodName"], "").ToString();
                    Invoice.CertInfo = BaseFunc.isEmpty(dr1["CertInfo"], "").ToString();
                    #endregion

                    Invoides.Add(Invoice);
                }
            }
            bill.Invoices = Invoides.ToArray();
            #endregion
            #region 明细信息
            //工单明细
            List<PayDetails> paydetailList = new List<PayDetails>();
            // Detail lines come from table 2, whose amounts UpdateAPShareAmount has already
            // adjusted.
            aRow = ds.Tables[2].Select(string.Format("EntityID={0} AND ID={1}", dr["EntityID"].ToString(), dr["ID"].ToString()));
            if (aRow != null && aRow.Length > 0)
            {
                foreach (DataRow dr2 in aRow)
                {
                    PayDetails paydetail = new PayDetails();
                    paydetail.FeeItem = BaseFunc.isNull(dr2["FeeItem"], "").ToString();

                    paydetail.ProjectType = "";
                    paydetail.ProjectName = "";
                    paydetail.IsVATInvoice = BaseFunc.isNull(dr2["IsVATInvoice"], "").ToString();
                    paydetail.OffsetType = BaseFunc.isNull(dr2["OffsetType"], "").ToString();
                    // The bearing company code comes from config.htProject by the line's
                    // OrganizationID, where a blank value counts as 0. An ID missing from the map
                    // leaves OrgCode unset, and the check below then throws.
                    if (config.htProject.ContainsKey(Convert.ToInt32(BaseFunc.isEmpty(dr2["OrganizationID"], "0"))))
                    {
                        paydetail.OrgCode = BaseFunc.isNull(config.htProject[Convert.ToInt32(BaseFunc.isEmpty(dr2["OrganizationID"], "0"))], "").ToString();
                    }
                    //承担部门为空时取单据部门
                    paydetail.DepartItem = BaseFunc.isNull(dr2["assumeDepartment"], "").ToString();
                    // The line's own assumeDepartment wins. The department column of the same line
                    // is used only when assumeDepartment is empty.
                    if (string.IsNullOrEmpty(paydetail.DepartItem))
                    {
                        paydetail.DepartItem = BaseFunc.isNull(dr2["department"], "").ToString();
                    }
                    if (paydetail.DepartItem == "")
                        throw new Exception("应付工单明细的承担部门不能为空");
                    // Every detail line must resolve both a department and a company code, or the
                    // whole build throws.
                    if (string.IsNullOrEmpty(paydetail.OrgCode))
                        throw new Exception("应付工单明细的承担公司不能为空");                  
                    paydetail.Unit = "";
                    paydetail.Qty =  BaseFunc.isNull(dr2["CurQty"], "").ToString();
                    paydetail.Price = Common.getDecimalString(dr2["Price"]);
                    paydetail.DiscountType = BaseFunc.isNull(dr2["DiscountRate"], "").ToString();
                    paydetail.TaxRate = BaseFunc.isNull(dr2["TaxRate"], "0").ToString();
                    paydetail.Amount = Common.getDecimalString(dr2["NoTaxAmount"]);
                    paydetail.TaxAmount = Common.getDecimalString(dr2["TaxAmount"]);
                    // The line's payable amount comes from its dInvoiceAmount column, while the
                    // two lines above take the untaxed and tax amounts.
                    paydetail.ToPayAmount = Common.getDecimalString(dr2["dInvoiceAmount"]);
                    paydetail.Description = "";

                    #region 业务类型，明细有该列时取明细值，否则取单据值
                    //业务类型
                    List<CheckItem> checkitemlist = new List<CheckItem>();
                    // A business-type check item is added only for a non-blank value. The detail
                    // column is used when the query returns it, and the header's ApBizType
                    // otherwise.
                    if (dr2.Table.Columns.Contains("ApBizType"))
                    {
                        if (BaseFunc.isNull(dr2["ApBizType"], "").ToString().Trim() != "")
                        {
                            CheckItem checkItem = new CheckItem();
                            checkItem.ItemType = "业务类型";
                            checkItem.ItemNumber = dr2["ApBizType"].ToString();
                            checkitemlist.Add(checkItem);
                        }
                    }
                    else
                    {
                        if (BaseFunc.isNull(dr["ApBizType"], "").ToString().Trim() != "")
                        {
                            CheckItem checkItem = new CheckItem();
                            checkItem.ItemType = "业务类型";
                            checkItem.ItemNumber = dr["ApBizType"].ToString();
                            checkitemlist.Add(checkItem);
                        }
                    }
                    paydetail.CheckItems = checkitemlist.ToArray();
                    #endregion

                    paydetailList.Add(paydetail);
                }
            }
            bill.PayDetails = paydetailList.ToArray();
            #endregion
            #region 会签信息
            //会签信息
            List<ApproveRecord> aproveRecordList = new List<ApproveRecord>();
            // Approval records are sorted by AproveDate in ascending order before mapping, so they
            // are sent in chronological order.
            aRow = ds.Tables[3].Select(string.Format("EntityID={0} AND ID={1}", dr["EntityID"].ToString(), dr["ID"].ToString()), "AproveDate asc");
            if (aRow != null && aRow.Length > 0)
            {
                foreach (DataRow dr3 in aRow)
                {
                    ApproveRecord aproveRecord = new ApproveRecord();
                    aproveRecord.Approver = BaseFunc.isNull(dr3["CheckBy"], "").ToString();
                    aproveRecord.ApproveTitle = BaseFunc.isNull(dr3["Point"], "").ToString();
                    aproveRecord.ApproveOpinion = BaseFunc.isNull(dr3["AproveOpinion"], "").ToString();
                    // A missing approval date is sent as 1799-01-01 rather than failing.
                    aproveRecord.RecTime = Convert.ToDateTime(BaseFunc.isEmpty(dr3["AproveDate"], new DateTime(1799, 1, 1))).ToString("yyyy-MM-dd");
                    aproveRecord.ApproveResult = BaseFunc.isNull(dr3["Approve"], "").ToString();
                    aproveRecordList.Add(aproveRecord);
                }
            }
            bill.ApproveRecords = aproveRecordList.ToArray();
            #endregion
            #region 付款计划
            //付款计划
            List<PayPlan> payPlanList = new List<PayPlan>();
            // Payment plans are always sent as an empty array.
            bill.PayPlans = payPlanList.ToArray();
            #endregion
        }

        /// <summary>
        /// 传送应付单到共享中心
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public bool TransAPBill(int OrgID, APBill bill, ref string strMessage)
        {
            // Sends a single bill. On success SaveAPBill creates the local record, but nothing is
            // saved and the SQL text collected in sbCmd is not run here. The single-bill caller
            // saves the context and sets isTrans through the entity object.
            strMessage = "";
            StringBuilder sbCmd = new StringBuilder();
            string SCBillNo = "";
            BaseFunc.WriteLog(ShouldPayLog, bill.easshouldpaybill.SourceNo);         
            if (TransAPBill(bill, ref strMessage, out SCBillNo))
            {
                SaveAPBill(OrgID, bill, SCBillNo, ref sbCmd);
                strMessage = String.Format("工单传送成功:[{0}]", bill.easshouldpaybill.SourceNo);
                BaseFunc.WriteLog(ShouldPayLog, String.Format("{0}:{1}", bill.easshouldpaybill.SourceNo,"成功"));
                return true;
            }
            BaseFunc.WriteLog(ShouldPayLog, String.Format("{0}:{1}", bill.easshouldpaybill.SourceNo, strMessage));
            return false;
        }

        /// <summary>
        /// Writes one log line naming each saved record by SourceNo and primary key. Any exception
        /// while logging is logged and swallowed, so a logging failure never stops the flush.
        /// </summary>
        private void writeTransLog(Hashtable ht, StringBuilder sbCmd)
        {
            try
            {
                if (ht == null || ht.Count == 0)
                {
                    return;
                }
                StringBuilder strMessgeSB = new StringBuilder();
                foreach (string key in ht.Keys)
                {
                    strMessgeSB.Append(String.Format("[{0}][ID={1}];", key, ((EntityObject)ht[key]).PrimaryKeyValue));
                }

                BaseFunc.WriteLog(ShouldPayLog, String.Format("应付单传送批量保存成功,单数{0}:{1}", ht.Count, strMessgeSB.ToString()));
            }
            catch (Exception e1)
            {
                BaseFunc.WriteLog(ShouldPayLog, String.Format("保存异常:{0}", e1.Message));
            }
        }
        /// <summary>
        /// 传送应付单到共享中心
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="apBill"></param>
        /// <returns></returns>
        public string TransAPBill(int OrgID, List<APBill> apBill)
        {
            // Sends every bill and returns the accumulated message lines. A failed bill adds its
            // message and the loop continues; only an exception stops it.
            if (apBill == null || apBill.Count == 0)
            {
                return "没有符合条件的工单信息";
            }
            StringBuilder sbCmd = new StringBuilder();
            int n = 0;
            Hashtable ApBillNos = new Hashtable();
            try
            {

                string strMessage = "";
                StringBuilder strMessgeSB = new StringBuilder();
                string SCBillNo = "";
                foreach (APBill obj in apBill)
                {
                    
                    // The same strMessage is reused for every bill. The inner overload sets it
                    // only on failure, and the value is read only in the failure branch.
                    if (TransAPBill(obj, ref strMessage, out SCBillNo))
                    {
                        // The saved record is keyed by SourceNo, so writeTransLog can name each
                        // record of the batch.
                        ApBillNos[obj.easshouldpaybill.SourceNo] = SaveAPBill(OrgID, obj, SCBillNo, ref sbCmd);

                        n += 1;
                        // The check runs after the count is incremented, so the flush happens
                        // after 51 successful bills, not 50. Records are saved before the queued
                        // isTrans SQL runs, so if SaveChanges throws, no source bill of the batch
                        // is flagged.
                        if (n > 50)
                        {
                            Context.SaveChanges();
                            writeTransLog(ApBillNos, sbCmd);
                            // The pending list and the SQL are reset only after a flush succeeds.
                            // If a flush throws, the catch below retries the same pending set.
                            Common.ExecData(Context, sbCmd.ToString());
                            sbCmd.Clear();
                            ApBillNos = new Hashtable();
                            n = 0;
                        }

                        strMessgeSB.AppendLine(String.Format("工单传送成功:[{0}]", obj.easshouldpaybill.SourceNo));
                        Common.WriteLog(Context, OrgID, 4, String.Format("工单传送成功:[{0}]", obj.easshouldpaybill.SourceNo));
                    }
                    else
                    {
                        Common.WriteLog(Context, OrgID, 4, String.Format("工单{0}传送失败:{1}", obj.easshouldpaybill.SourceNo, strMessage));
                        strMessgeSB.AppendLine(strMessage);
                    }
                }
                // This flushes the bills sent since the last full batch of 51. n counts only bills
                // not yet flushed.
                if (n > 0)
                {
                    SavePendingAPBills(ApBillNos, sbCmd);
                }
                return strMessgeSB.ToString();
            }
            catch (Exception e)
            {
                // The exception text is both logged and returned, and the messages of the bills
                // already sent in this call are not included in the return value.
                Common.WriteLog(Context, OrgID, 4, String.Format("工单传送异常:{0}", e.Message));
                string strRet = String.Format("工单传送异常:{0}", e.Message);
                // Bills already transferred since the last flush are still saved and flagged.
                if (n > 0)
                {
                    try
                    {
                        SavePendingAPBills(ApBillNos, sbCmd);
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog(Context, OrgID, 4, String.Format("工单传送异常:{0}", ex.Message));
                        strRet += Environment.NewLine + String.Format("工单传送异常:{0}", ex.Message);
                    }
                }
                return strRet;
            }
        }

        /// <summary>
        /// Saves the records of the bills sent since the last flush, logs them and runs their
        /// queued isTrans updates.
        /// </summary>
        private void SavePendingAPBills(Hashtable ApBillNos, StringBuilder sbCmd)
        {
            // The order is the same as in the batch flush: records are saved first, then logged,
            // then the isTrans updates run.
            Context.SaveChanges();
            writeTransLog(ApBillNos, sbCmd);
            // ExecData is skipped when no SQL was queued, for example when all sent bills had
            // empty detail lists.
            if (sbCmd.Length > 0)
            {
                Common.ExecData(Context, sbCmd.ToString());
            }
        }
        

        /// <summary>
        /// 传送应付单到共享中心
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        protected bool TransAPBill(APBill bill, ref string strMessage, out string SCBillNo)
        {
            // SCBillNo carries the share-center bill number back to the caller, and it is empty
            // whenever no number was returned.
            SCBillNo = "";
            EasPortWebReference.easResult result = easCommonFun.SetCopeWithBill(bill.easshouldpaybill);
            // The status is compared case-insensitively, so ok, OK and Ok all count as success,
            // and result.data becomes the share-center bill number.
            if (string.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SCBillNo = result.data;
                return true;
            }
            else if (result.status.IndexOf(bill.easshouldpaybill.SourceNo) > 0 && result.status.IndexOf("不允许修改") > 0)
            {
                //EAS中已发布成功，但返回信息异常，按成功处理
                SCBillNo = "";
                return true;
            }
            // Any other status text is returned as the failure message for this bill.
            strMessage = result.status;
            return false;
        }

        /// <summary>
        /// 提交前业务数据保存
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        protected EntityObject SaveAPBill(int OrgID, APBill apbill, string SCBillNo, ref StringBuilder sb)
        {
            // Any earlier record with the same SourceNo is logged and deleted first, so a resent
            // bill leaves one record per SourceNo. New link rows are created for the source bills,
            // but earlier link rows are not removed here.
            EntityObjectFactory apFac = EntityObjectFactory.GetInstance(Context, 2274486);
            EntityObject eoEarlier = apFac.FindFirst("SourceNo={0}", apbill.easshouldpaybill.SourceNo);
            if (eoEarlier != null)
            {
                Common.WriteDelBillLog(eoEarlier);
                eoEarlier.Delete();
            }
            EntityObject apEObj = apFac.CreateObject();
            apEObj.SetProperty("OrganizationID", OrgID);
            apEObj.SetProperty("SourceNo", apbill.easshouldpaybill.SourceNo);
            apEObj.SetProperty("OrgCode", apbill.easshouldpaybill.OrgCode);
            apEObj.SetProperty("Applicant", apbill.easshouldpaybill.Applicant);
            apEObj.SetProperty("Date", Convert.ToDateTime(apbill.easshouldpaybill.Date));
            apEObj.SetProperty("Department", apbill.easshouldpaybill.Department);
            apEObj.SetProperty("PayOrg", apbill.easshouldpaybill.PayOrg);
            // IsAdvance is stored as a bool: only the text 是 is true, and any other value,
            // including the default 否, is false.
            apEObj.SetProperty("IsAdvance", apbill.easshouldpaybill.IsAdvance == "是");
            apEObj.SetProperty("ContractNo", apbill.easshouldpaybill.ContractNo);
            apEObj.SetProperty("Suppier", apbill.easshouldpaybill.Suppier);
            apEObj.SetProperty("SuppierOrgCode", apbill.easshouldpaybill.SuppierOrgCode);
            // Amounts sent as text are parsed back to decimals. An empty value is stored as 0.
            apEObj.SetProperty("Amount", Convert.ToDecimal(BaseFunc.isEmpty(apbill.easshouldpaybill.Amount, 0)));
            apEObj.SetProperty("InvoicedAmount", Convert.ToDecimal(BaseFunc.isEmpty(apbill.easshouldpaybill.InvoicedAmount, 0)));
            apEObj.SetProperty("PayedAmount", Convert.ToDecimal(BaseFunc.isEmpty(apbill.easshouldpaybill.PayedAmount, 0)));
            apEObj.SetProperty("ToPayAmount", Convert.ToDecimal(BaseFunc.isEmpty(apbill.easshouldpaybill.ToPayAmount, 0)));
            apEObj.SetProperty("InWayAmount", Convert.ToDecimal(BaseFunc.isEmpty(apbill.easshouldpaybill.InWayAmount, 0)));
            apEObj.SetProperty("Description", apbill.easshouldpaybill.Description);
            apEObj.SetProperty("TransDate", Toolkit.GetServerTime(Context));
            apEObj.SetProperty("SCBillNo", SCBillNo);
            //独立行二开部门编码
            if(apFac.EntityMap.GetDataEntityCol("DepartmentCode")!=null && apbill.easshouldpaybill.PayDetails!=null&&apbill.easshouldpaybill.PayDetails.Length>0)
            apEObj.SetProperty("DepartmentCode",apbill.easshouldpaybill.PayDetails[0].DepartItem);

            // One link row is created for each source bill ID of the bill. It records zsAPBillID,
            // and GetLastBillNo later reads it to reuse the SourceNo.
            EntityObjectFactory RlateFac = EntityObjectFactory.GetInstance(Context, 2274487);
            foreach (BillDetail obj in apbill.details)
            {
                foreach (int BillID in obj.LstBillID)
                {
                    EntityObject RlateObj = RlateFac.CreateObject();
                    RlateObj.SetProperty("zsAPBillID", apEObj.PrimaryKeyValue);
                    RlateObj.SetProperty("EntityID", obj.EntityID);
                    RlateObj.SetProperty("BillID", BillID);
                    // The isTrans update is only queued as text in sb. It runs when the list
                    // overload flushes a batch.
                    sb.AppendLine(string.Format(" update {0} set isTrans=1 where id={1}", Common.GetTableName(obj.EntityID), BillID));
                    #region 历史表处理
                    int iyear = 0;
                    int imonth = 0;
                    // For a split table the same flag is also set in the _PrevYear table and in
                    // the month table whose number IsSplitTable returns through imonth.
                    if (BaseFunc.IsSplitTable(Context, obj.EntityID, ref iyear, ref imonth))
                    {
                        sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(obj.EntityID) + "_PrevYear", BillID));
                        sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", Common.GetTableName(obj.EntityID) + "_" + imonth.ToString(), BillID));
                    }
                    #endregion
                }
            }
            return apEObj;
        }

        /// <summary>
        /// Finds the purchase AP bills that contain at least one material with MatNature 1 and
        /// passes their IDs to FaCurCardTransData.TransFaCurCardBill. It returns an empty string
        /// when no bill matches.
        /// </summary>
        protected string TransFaCurCard(int OrgID, ArrayList arrbills)
        {
            string sWhere = "";

            // Given IDs restrict the query to those bills. Without IDs, the query takes all bills
            // of the organisation dated in the current period's month.
            if (arrbills != null && arrbills.Count > 0)
            {
                // Each ID is converted to int before it is joined, so the IN list holds only
                // integer text.
                sWhere = string.Format(" and a.ID in ({0})", string.Join(",", arrbills.Cast<object>().Select(x => Convert.ToInt32(x).ToString()).ToArray()));
            }
            else
            {
                // The month window starts at the period's begin date and ends just before the same
                // day one month later. Example: 2020-03-01 gives Date >= 2020-03-01 and Date <
                // 2020-04-01.
                DateTime BeginDate = Common.GetCurPeriodBeginDate(Context, OrgID);
                sWhere = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and o.ID={2}", BeginDate.ToString("yyyy-MM-dd"), BeginDate.AddMonths(1).ToString("yyyy-MM-dd"),OrgID);
            }

            // The filter d.MatNature = 1 keeps only bills that have a detail line linked through a
            // warehouse bill detail to such a material. DISTINCT gives each bill once even when it
            // has several such lines.
            string sql = String.Format("SELECT distinct a.ID FROM jzPurchaseAPDetail AS b RIGHT OUTER JOIN jzPurchaseAP AS a ON b.PurchaseAPID = a.ID \r\n" +
                          "                         LEFT OUTER JOIN jzMaterial AS d RIGHT OUTER JOIN jzWHBillDetail AS c ON d.ID = c.MaterialID ON b.WHBillDetailID = c.ID \r\n" +
                           " left join jzOrganization o on a.OrganizationID=o.ID\r\n"+
                          "WHERE (d.MatNature = 1) {0}", sWhere);
            DataTable dt = Common.GetData(Context, sql);
            if (dt == null || dt.Rows.Count == 0)
            {
                return "";
            }
            ArrayList aBills = new ArrayList();
            foreach (DataRow dr in dt.Rows)
            {
                // Only the first column, the bill ID, is collected, as an int for the card
                // transfer.
                aBills.Add(Convert.ToInt32(dr[0]));
            }
            //固定资产卡片传送
            return new FaCurCardTransData() { Context = Context }.TransFaCurCardBill(OrgID, aBills);
        }

    }
}
