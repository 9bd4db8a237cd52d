/*
 * Sends a deposit settlement to the shared-centre work-order interface as receipt and payment work
 * orders, and records the outcome locally. The public entry point loads the settlement and checks
 * that the interface is enabled for its organization. It then builds receipt bills from a SQL
 * result, sends them, and sends payment bills only if every receipt succeeded. Each bill that is
 * sent is saved as a local transfer record keyed by its SourceNo. If any step fails, the receipt
 * records are undone; on full success, the settlement and its linked journals are flagged as
 * transferred. The instance fields carry per-call state between these steps, so one instance
 * should run one settlement at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Collections;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Jallevex.Core;
using Jallevex.Runtime;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core.Qualifiers;
using Jallevex.Common.Enum;
namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 业务处理子类
    /// </summary>
    public class BillTransDataForegiftSettle:RuntimeBusiLogic
    {
        /// <summary>
        /// Cleared whenever the organization's interface is off or its configuration forbids
        /// sending. The Hashtable overload reports this as status "9" instead of as a failure. The
        /// out arguments of the data-gathering methods overwrite it directly.
        /// </summary>
        private bool IsAllowPort = true;
        /// <summary>
        /// Set by the Hashtable overload and passed unchanged into both SQL builders.
        /// </summary>
        private bool bSourceCheck;//是否审核结算单
        /// <summary>
        /// Set on any transmit or lookup failure. It gates the payment step, the receipt undo and
        /// the final isTrans flagging.
        /// </summary>
        private bool bHasFailed = false;
        /// <summary>
        /// The settlement loaded by TransForegiftSettle(int). It is reused by the later steps of
        /// the same call.
        /// </summary>
        private Core.EntityObject eoFS = null;
        /// <summary>
        /// True once at least one receipt or payment batch was actually sent. The isTrans flags are
        /// written only when it is true.
        /// </summary>
        private bool bHasTransBill = false;
        public BillTransDataForegiftSettle()
        {
        }
        /// <summary>
        /// Wraps the string overload so that callers always get a Hashtable instead of an
        /// exception. Status is "0" on failure, "1" when sent, and "9" when the port is not
        /// allowed. Data holds the accumulated message text.
        /// </summary>
        public Hashtable TransForegiftSettle(int bill,bool bCheck)
        {
            // The check flag must be stored before the inner call, because the SQL builders read
            // it from the field.
            bSourceCheck = bCheck;
            // Reset so that a failure left over from an earlier call on this instance does not
            // leak into this result.
            bHasFailed = false;
            BaseFunc.WriteLog("trans foregiftsettle" + bill.ToString());
            string strDesc = "";
            try
            {
                strDesc = this.TransForegiftSettle(bill);
            }
            catch(Exception ex)
            {
                // An exception counts as failure even though it happens after the inner method may
                // already have set other flags.
                bHasFailed = true;
                strDesc = string.Format("传送工单失败:" + ex.Message + ex.StackTrace);
                BaseFunc.WriteLog(ex.Message+ex.StackTrace);
            }
            Hashtable ht = new Hashtable();
            // Failure takes priority over the port flag. A failed call reports "0" even if
            // IsAllowPort is true; a clean call with the port disabled reports "9".
            ht["Status"] = bHasFailed ? "0" : IsAllowPort ? "1" : "9";
            ht["Data"] = strDesc;
            BaseFunc.WriteLog("trans foregiftsettle" + bill.ToString() +strDesc);
            return ht;
        }
        /// <param name="bill"></param>
        /// <exception cref="Exception">传送发生错误</exception>
        public string TransForegiftSettle(int bill)
        {
            string strDesc = "";
            // Reset per call, so flagging below reflects only bills sent in this run.
            bHasTransBill = false;
            // Looks up the settlement by primary key in entity 2274393. A missing record is a
            // failure, not a disabled port.
            eoFS = Core.EntityObjectFactory.GetInstance(Context, 2274393).FindObject(bill);
            if (eoFS == null)
            {
                strDesc = "单据无效";
                bHasFailed = true;
                return strDesc;
            }
            int OrgID = Convert.ToInt32(eoFS.GetProperty("OrganizationID"));
            // A disabled interface is not an error: bHasFailed stays false and IsAllowPort false,
            // so the wrapper returns status "9".
            if (!BaseFunc.isShareCenterPort(Context, OrgID))
            {
                strDesc = "没有启用共享中心工单接口;";
                bHasFailed = false;
                IsAllowPort = false;
                return strDesc;
            }
            IsAllowPort = true;
            List<ReceBill> lstReceBill = new List<ReceBill>();
            // Receipts are built and sent only when none of the settlement's cash journals is
            // already flagged as transferred. Otherwise this block is skipped and the payment step
            // runs directly.
            if (!isRecTransed(eoFS))
            {
                // The out argument writes straight into the field. A configuration that refuses
                // sending ends the call here as a non-failure.
                lstReceBill = GetRecForegiftSettleTransData(eoFS, ref strDesc, out IsAllowPort);
                if (!IsAllowPort)
                {
                    this.bHasFailed = false;
                    return strDesc;
                }
                if (lstReceBill != null && lstReceBill.Count > 0)
                {
                    foreach (ReceBill recBill in lstReceBill)
                    {
                        // Every receipt is stamped with today's date, replacing whatever date the
                        // SQL row supplied.
                        recBill.easRecBill.Date = DateTime.Today.ToString("yyyy-MM-dd");
                        // When the settlement also refunds money, each receipt memo gets a fixed
                        // prefix in front of its existing memo (null treated as empty).
                        if ((decimal)eoFS.GetProperty("RefundAmount") > 0)
                        {
                            recBill.easRecBill.Memo="保证金结算单包含退款数据" + BaseFunc.isNull(recBill.easRecBill.Memo,"");
                        }
                    }
                    strDesc = TransRecBill(OrgID, lstReceBill);
                    bHasTransBill = true;
                    // Failure is detected from the message text. TransRecBill writes lines
                    // containing these words for send errors, skipped bills in a failed group and
                    // caught exceptions.
                    if (strDesc.IndexOf("异常") >= 0 || strDesc.IndexOf("失败") >= 0)
                    {
                        this.bHasFailed = true;
                    }
                }
                else
                {
                    // An empty receipt list still lets the payment step run, because bHasFailed is
                    // not set here.
                    strDesc = "没有需要传送的收款工单;";
                }
            }
            if (!bHasFailed)
            {
                // Payments are considered when the settlement is unaudited (CheckID 0) or when
                // isPayTransed reports that the refund has not yet been sent.
                if ((int)eoFS.GetProperty("CheckID") == 0 || !isPayTransed(eoFS))
                {
                    try
                    {
                    // Same out-into-field pattern as for receipts. A refusal returns without
                    // undoing receipts already sent in this call.
                    List<PayBill> lstPayBill = GetPayForegiftSettleTransData(eoFS, ref strDesc, out IsAllowPort);
                    if (!IsAllowPort)
                    {
                        this.bHasFailed = false;
                        return strDesc;
                    }
                    if (lstPayBill != null && lstPayBill.Count > 0)
                    {
                        foreach (PayBill payBill in lstPayBill)
                        {
                            // Payment bills are also re-dated to today after GetPayBill has set
                            // Date and PlanPayDate from the row.
                            payBill.easpaybill.Date = DateTime.Today.ToString("yyyy-MM-dd");
                        }
                        // Appended rather than assigned, so the receipt log lines stay in the
                        // result.
                        strDesc += TransPayBill(OrgID, lstPayBill);
                        // Replaces any earlier value by checking the combined text for the
                        // per-bill failure marker written by TransPayBill. Receipt lines already
                        // in strDesc are part of that search.
                        bHasFailed = strDesc.IndexOf("传送异常") < 0 ? false:true;
                        bHasTransBill = true;
                    }
                    }
                    catch
                    {
                        // Receipts already sent in this call are withdrawn before the error goes on.
                        if (lstReceBill != null) CallBackRecBill(lstReceBill);
                        throw;
                    }
                } 
            }
            // Any failure withdraws every receipt of this call whose SourceNo has a saved transfer
            // record, including receipts that were sent successfully.
            if (bHasFailed)
            {
                strDesc += CallBackRecBill(lstReceBill);
            }
            // The isTrans flags are written only when something was actually sent and nothing
            // failed. This keeps a partial run retryable.
            if (!bHasFailed && eoFS != null && bHasTransBill)
            {
                eoFS.SetProperty("isTrans", true);
                // Each child of the settlement (entity 2274402) can link a refund and up to three
                // cash journals. Each linked object that exists is flagged, and all changes are
                // committed in one SaveChanges.
                foreach (EntityObject item in eoFS.GetChildEntityObjects(2274402))
                {
                    if (item.GetRelatedObject("ForgiftRefundID") != null)
                    {
                        item.GetRelatedObject("ForgiftRefundID").SetProperty("isTrans", true);
                    }
                    if (item.GetRelatedObject("CashJnlID") != null)
                    {
                        item.GetRelatedObject("CashJnlID").SetProperty("isTrans", true);
                    }
                    if (item.GetRelatedObject("ToCashJnlID") != null)
                    {
                        item.GetRelatedObject("ToCashJnlID").SetProperty("isTrans", true);
                    }
                    if (item.GetRelatedObject("PreJnlID") != null)
                    {
                        item.GetRelatedObject("PreJnlID").SetProperty("isTrans", true);
                    }
                }
                this.Context.SaveChanges();
            }
            return strDesc;
        }
        /// <summary>
        /// Builds payment bills from the refund SQL for this settlement. It returns null with a
        /// message when the settlement or the organization's configuration is missing.
        /// </summary>
        private List<PayBill> GetPayForegiftSettleTransData(EntityObject eo, ref string strMessage, out bool AllowPort)
        {
            AllowPort = true;
            if (eo == null)
            {
                strMessage += string.Format("保证金结算单无效");
                return null;
            }
            int OrgID = Convert.ToInt32(eo.GetProperty("OrganizationID"));
            ShareCenterConfig config = Common.GetTransSet(Context, OrgID);
            List<PayBill> lstPayBill = new List<PayBill>();
            if (config == null)
            {
                strMessage += string.Format("组织机构{0}没有进行共享中心配置", eo.GetRelatedObject("OrganizationID").ToString());
                return null;
            }
            if (config.htRecTrans.ContainsKey(OrgID) && !(bool)config.htRecTrans[OrgID])
            {
                strMessage += string.Format("组织机构{0}配置为不传送收款工单", eo.GetRelatedObject("OrganizationID").ToString());
                AllowPort = false;
                return null;
            }
            string strSql = "";
            // The SQL text comes from Common and depends on the organization, its configuration,
            // the settlement key and the check flag.
            strSql = Common.GetPayForegiftSettleTransSql(Context, OrgID, config, (int)eo.PrimaryKeyValue, this.bSourceCheck);
            DataTable dt = Common.GetData(Context, strSql);
            // The rows are grouped by ID into one payment bill each, with detail entity 965.
            GetPayBillByJnl(lstPayBill, config, dt, OrgID, 965);
            return lstPayBill;
        }
        /// <summary>
        /// 获取收款工单
        /// </summary>
        private List<ReceBill> GetRecForegiftSettleTransData(EntityObject eo, ref string strMessage, out bool AllowPort)
        {
            AllowPort = true;
            if (eo == null)
            {
                strMessage += string.Format("保证金结算单无效");
                return null;
            }
            int OrgID = Convert.ToInt32(eo.GetProperty("OrganizationID"));
            ShareCenterConfig config = Common.GetTransSet(Context, OrgID);
            List<ReceBill> lstRecBill = new List<ReceBill>();
            if (config == null)
            {
                strMessage += string.Format("组织机构{0}没有进行共享中心配置", eo.GetRelatedObject("OrganizationID").ToString());
                // Returns null rather than an empty list. The caller then treats this the same as
                // no receipts to send.
                return null;
            }
            if (config.htRecTrans.ContainsKey(OrgID) && !(bool)config.htRecTrans[OrgID])
            {
                strMessage += string.Format("组织机构{0}配置为不传送收款工单", eo.GetRelatedObject("OrganizationID").ToString());
                AllowPort = false;
                return null;
            }
            string strSql = "";
            strSql = Common.GetRecForegiftSettleTransSql(Context, OrgID, config, (int)eo.PrimaryKeyValue, this.bSourceCheck);
            DataTable dt = Common.GetData(Context, strSql);
            // Tax must be filled in before grouping, so that totals and per-row bills see the
            // computed TaxAmount.
            UpdateTax(dt);
            GetReccBill(lstRecBill, config, OrgID, dt);
            if (lstRecBill != null && lstRecBill.Count > 0)
            {
                // Both branches log the count with the settlement key. The else branch covers an
                // empty list.
                BaseFunc.WriteLog(string.Format("结算单收款工单数:{0}:{1}", lstRecBill.Count,eo.PrimaryKeyValue));
            }
            else
                BaseFunc.WriteLog(string.Format("结算单收款工单数:{0}:{1}", 0, eo.PrimaryKeyValue));
            return lstRecBill;
        }
        /// <summary>
        /// Decides whether the refund part was already sent. A settlement flagged isTrans counts as
        /// sent. Otherwise the first child with RefundType 4 and a linked refund decides through
        /// that refund's own isTrans. With no such child it returns true, which skips the payment
        /// step for audited settlements.
        /// </summary>
        private bool isPayTransed(EntityObject eoSettle)
        {
            if ((bool)eoSettle.GetProperty("isTrans"))
            {
                return true;
            }
            foreach (EntityObject item in eoSettle.GetChildEntityObjects(2274402))
            {

                if ((int)item.GetProperty("RefundType") == 4 && item.GetRelatedObject("ForgiftRefundID") != null)
                {
                    return (bool)item.GetRelatedObject("ForgiftRefundID").GetProperty("isTrans");
                }

            }
            return true;
        }
        /// <summary>
        /// Decides whether the receipt part was already sent. It is true as soon as any child's
        /// cash, to-cash or pre journal is flagged isTrans. It is false when no journal is flagged
        /// or when the settlement is unaudited.
        /// </summary>
        private bool isRecTransed(EntityObject eoSettle)
        {
            if ((int)eoSettle.GetProperty("CheckID") == 0)   //未审核结算单不存在已传送单
            {
                return false;
            }
            foreach (EntityObject item in eoSettle.GetChildEntityObjects(2274402))
            {
                if (item.GetRelatedObject("CashJnlID") != null && (bool)item.GetRelatedObject("CashJnlID").GetProperty("isTrans"))
                {
                    return true;
                }
                if (item.GetRelatedObject("ToCashJnlID") != null && (bool)item.GetRelatedObject("ToCashJnlID").GetProperty("isTrans"))
                {
                    return true;
                }
                if (item.GetRelatedObject("PreJnlID") != null && (bool)item.GetRelatedObject("PreJnlID").GetProperty("isTrans"))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 修正收款单明细的税额信息
        /// </summary>
        /// <param name="dt"></param>
        private void UpdateTax(DataTable dt)
        {
            // Only rows with a nonzero Amount and a zero TaxAmount are changed, and only for
            // entity IDs 424 and 746. Every other row keeps its values.
            foreach (DataRow row in dt.Rows)
            {
                if (Convert.ToDecimal(row["Amount"]) != 0 && Convert.ToDecimal(row["TaxAmount"]) == 0)
                {
                    int EntityID = Convert.ToInt32(row["EntityID"]);
                    switch (EntityID)
                    {
                        case 424:
                        case 746:
                            // The toll tax rate is fetched as a percentage through a dynamically
                            // created server object, using the row's organization and toll item.
                            decimal tollTaxrate = (decimal)base.CreateInstance("Jallevex.PropertyManageMent.Data.dll", "Jallevex.PropertyManageMent.Data.Toll.ForegiftSettleServer").Invoke("GetTollTaxRate", new object[] { (int)row["OrganizationID"], (int)row["TollItemID"] });
                            // Extracts tax from a tax-inclusive amount, rounded half away from
                            // zero to 2 places. Example: Amount 106, rate 6 gives 106 × 0.06 /
                            // 1.06 = 6.00.
                            row["TaxAmount"] = Math.Round(Convert.ToDecimal(row["Amount"]) * (tollTaxrate / 100) / ((100 + tollTaxrate) / 100), 2, MidpointRounding.AwayFromZero);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// 组织明细数量关系的收款工单
        /// </summary>
        public void GetReccBill(List<ReceBill> listBills, ShareCenterConfig config, int OrgID, DataTable dt)
        {
            // One list is passed to every group's builder. Keys it holds at each call affect
            // whether charge bills are produced.
            ArrayList poundages = new ArrayList();
            foreach (DictionaryEntry de in config.htEasSettle)
            {
                // Each group's value is a list of settle type IDs. Only the first ID is used to
                // look up the export rule that selects the building mode.
                ArrayList lstType = de.Value as ArrayList;
                ExportRule expRule = config.htSettleTypeTotal[Convert.ToInt32(lstType[0])] as ExportRule;
                if (expRule != null)
                {
                    // With an export rule, the rows are aggregated by Common. A null result adds
                    // nothing.
                    List<ReceBill> lstRecBill = Common.GetRecBillByTotal(Context, OrgID, dt, expRule, config, de.Key.ToString(), lstType, poundages);
                    if (lstRecBill != null)
                    {
                        listBills.AddRange(lstRecBill);
                    }
                }
                else
                {
                    // Without an export rule, one receipt bill is built per matching row (see
                    // GetRecBillByJnl).
                    listBills.AddRange(GetRecBillByJnl(dt, OrgID, lstType, config, de.Key.ToString(), poundages));
                }
            }
            return;
        }
        /// <summary>
        /// 按单据生成，每个结算方式一个
        /// </summary>
        public List<ReceBill> GetRecBillByJnl(DataTable dt, int OrgID, ArrayList arrType, ShareCenterConfig config, string EasType, ArrayList lstPoundage)
        {
            // Builds a DataTable filter such as "SettleTypeID=1 or SettleTypeID=3". An empty type
            // list yields an empty filter, and Select then returns every row.
            StringBuilder strType = new StringBuilder();
            foreach (string item in arrType)
            {
                if (strType.Length > 0)
                    strType.AppendFormat(" or ");
                strType.AppendFormat("SettleTypeID={0}", item);
            }
            // When the SQL returns ForegiftSettleID, details carry it and tax is recomputed per
            // entity type further down.
            bool bExistsFS = dt.Columns.Contains("ForegiftSettleID");
            List<ReceBill> lstRecBill = new List<ReceBill>();
            DataRow[] rows = dt.Select(strType.ToString());
            BillLotParms lotparms = new BillLotParms();
            lotparms.Organization = OrgID;
            foreach (DataRow row in rows)
            {
                // Each bill holds exactly one detail, taken from this row. Null detail IDs become
                // 0.
                ReceBill subreceBill = new ReceBill();
                subreceBill.details = new List<RecBillDetail>();
                if (bExistsFS)
                {
                    subreceBill.details.Add(new RecBillDetail(Convert.ToInt32(row["EntityID"]), Convert.ToInt32(row["ID"]),
                    Convert.ToInt32(BaseFunc.isNull(row["DetailEntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(row["DetailID"], 0)), Convert.ToInt32(BaseFunc.isNull(row["ForegiftSettleID"], 0))));
                }
                else
                {
                    subreceBill.details.Add(new RecBillDetail(Convert.ToInt32(row["EntityID"]), Convert.ToInt32(row["ID"]),
                    Convert.ToInt32(BaseFunc.isNull(row["DetailEntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(row["DetailID"], 0))));
                }
                subreceBill.easRecBill = new easRecBill();
                // With a LotNo column, all bills of the batch share that lot as their group and
                // use entity 2274393 as their primary entity. Otherwise each source bill forms its
                // own EntityID_BillNo group.
                if (row.Table.Columns.Contains("LotNo"))
                {
                    subreceBill.GroupID = row["LotNo"].ToString();
                    subreceBill.priEntityID = 2274393;
                }
                else
                {
                    subreceBill.GroupID = row["EntityID"].ToString() + "_" + row["BillNo"].ToString();
                    subreceBill.priEntityID = Convert.ToInt32(row["EntityID"]);
                }
                // A single BillLotParms instance is refilled from each row before building. Empty
                // values become 0 or "", and Enabled is always false here.
                lotparms.EntityID = Convert.ToInt32(BaseFunc.isEmpty(row["EntityID"], 0));
                lotparms.SettleType = Convert.ToInt32(BaseFunc.isEmpty(row["SettleTypeID"], 0));
                lotparms.PosMacID = Convert.ToInt32(BaseFunc.isEmpty(row["PosMac"], 0));
                lotparms.SettleAccount = Convert.ToInt32(BaseFunc.isEmpty(row["SettleAccountID"], 0));
                lotparms.TransNo = BaseFunc.isEmpty(row["TransNo"], "").ToString();
                lotparms.Enabled = false;
                // The flag passed is true only when this row's EntityID_BillNo key is not in the
                // poundage list.
                Common.GetEasRecBill(Context, subreceBill.easRecBill, OrgID, row, config, EasType, !lstPoundage.Contains(row["EntityID"].ToString() + "_" + row["BillNo"].ToString()),lotparms);
                lstRecBill.Add(subreceBill);
                // The tax overrides below run after GetEasRecBill and replace whatever rate and
                // amount it set, using the Amount it produced.
                if (bExistsFS)
                {
                    if ((int)row["EntityID"] == 746)  //个人租赁管理费
                    {
                        // A row marked isAfterAmount gets a fixed 0.06 rate. Example: Amount 106
                        // gives tax 6.00.
                        if (dt.Columns.Contains("isAfterAmount") && Convert.ToBoolean(BaseFunc.isNull(row["isAfterAmount"], 0)))  //是后保证金
                        {
                            subreceBill.easRecBill.TaxRate = "0.06";
                            subreceBill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(subreceBill.easRecBill.Amount) * 0.06M / 1.06M, 2, MidpointRounding.AwayFromZero).ToString();
                        }
                        else if (dt.Columns.Contains("TollItemID") && Convert.ToInt32(BaseFunc.isNull(row["TollItemID"], 0)) > 0)
                        {
                            if (dt.Columns.Contains("TaxRate"))
                            {
                                
                                // The row's percentage rate becomes a fraction rounded to 2 places
                                // (6 → 0.06). The row's TaxAmount, possibly filled earlier by
                                // UpdateTax, is used as is.
                                subreceBill.easRecBill.TaxRate = Math.Round(Convert.ToDecimal(BaseFunc.isNull(row["TaxRate"], 0)) / 100, 2).ToString();
                                subreceBill.easRecBill.TaxAmount = Convert.ToDecimal(BaseFunc.isNull(row["TaxAmount"], 0)).ToString();
                            }
                            else
                            {
                                // The rate is looked up by toll item and converted to a fraction.
                                // Example: 9 → 0.09; with Amount 109 the tax is 109 × 0.09 / 1.09
                                // = 9.00.
                                decimal taxRate = Math.Round(Common.GetTollTaxRate(Context, OrgID, Convert.ToInt32(BaseFunc.isNull(row["TollItemID"], 0))) / 100, 2);
                                subreceBill.easRecBill.TaxRate = taxRate.ToString();
                                subreceBill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(subreceBill.easRecBill.Amount) * taxRate / (1 + taxRate), 2, MidpointRounding.AwayFromZero).ToString();
                            }
                           
                        }
                        else
                        {
                            subreceBill.easRecBill.TaxRate = "0.06";
                            subreceBill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(subreceBill.easRecBill.Amount) * 0.06M / 1.06M, 2, MidpointRounding.AwayFromZero).ToString();
                        }
                    }
                    else if ((int)row["EntityID"] == 424)   //合同计费租赁
                    {
                        if (dt.Columns.Contains("TollItemID") && Convert.ToInt32(BaseFunc.isNull(row["TollItemID"], 0)) > 0)
                        {
                            decimal taxRate = Math.Round(Common.GetTollTaxRate(Context, OrgID, Convert.ToInt32(BaseFunc.isNull(row["TollItemID"], 0))) / 100, 2);
                            subreceBill.easRecBill.TaxRate = taxRate.ToString();
                            subreceBill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(subreceBill.easRecBill.Amount) * taxRate / (1 + taxRate), 2, MidpointRounding.AwayFromZero).ToString();

                        }
                        else
                        {
                            // With no toll item, 424 rows fall back to the same fixed 0.06 rate as
                            // 746 rows.
                            subreceBill.easRecBill.TaxRate = "0.06";
                            subreceBill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(subreceBill.easRecBill.Amount) * 0.06M / 1.06M, 2, MidpointRounding.AwayFromZero).ToString();
                        }
                    }
                    else
                    {
                        // Any other entity type gets rate "0.00". Its TaxAmount is left as
                        // GetEasRecBill produced it.
                        subreceBill.easRecBill.TaxRate = "0.00";
                    }
                }
                // A separate charge bill is added for a nonzero poundage, unless the source bill's
                // key is already in the poundage list.
                if (Convert.ToDecimal(row["Poundage"]) != 0 && !lstPoundage.Contains(row["EntityID"].ToString() + "_" + row["BillNo"].ToString()))
                {
                    ReceBill SubBill = new ReceBill();
                    SubBill.easRecBill = new easRecBill();
                    if (row.Table.Columns.Contains("LotNo"))
                    {
                        // The charge bill gets the same GroupID as its main bill, so a failure of
                        // either one cancels the other in TransRecBill.
                        SubBill.GroupID = row["LotNo"].ToString();
                        SubBill.priEntityID = 2274393;
                    }
                    else
                    {
                        SubBill.GroupID = row["EntityID"].ToString() + "_" + row["BillNo"].ToString();
                        SubBill.priEntityID = Convert.ToInt32(row["EntityID"]);
                    }
                    // Fills the charge bill from the main bill and the row, using a cloned
                    // context. This bill has no details, so SaveRecBill writes only its header.
                    Common.GetEasRecBillCharge(Context.Clone(), subreceBill.easRecBill, row, SubBill.easRecBill, Convert.ToDecimal(row["Poundage"]));
                    lstRecBill.Add(SubBill);
                }
            }
            return lstRecBill;
        }
        /// <summary>
        /// 用 SourceNo 做批次号，调用工单接口传送工单
        /// </summary>
        /// <param name="recBill">List<ReceBill> </param>
        /// <returns>返回传送失败原因以;隔开</returns>
        public string TransRecBill(int OrgID, List<ReceBill> recBill)
        {
            string msg = "";
            StringBuilder sb = new StringBuilder();
            int count = 0;
            List<string> lstGroupIDFailed = new List<string>();
            Hashtable htLotNo = new Hashtable();
            string SCBillNo = "";
            
            try
            {
            foreach (ReceBill st in recBill)
            {
                // Once a group has failed, its remaining bills are logged as cancelled and not
                // sent.
                if (lstGroupIDFailed.Contains(st.GroupID))
                {
                    sb.AppendLine(string.Format("组别号[{0}已失败，取消单[{1}]传送", st.GroupID, st.easRecBill.SourceNo));
                    continue;
                }
                if (TransRecBill(st, ref msg, out SCBillNo))
                {
                    // The local record is saved only after the remote call returns ok.
                    SaveRecBill(OrgID, st, SCBillNo);
                    count++;
                    // Commits after every 51st success (count > 50), then starts counting again.
                    // The remainder is committed after the loop.
                    if (count > 50)
                    {
                        Context.SaveChanges();
                        count = 0;
                    }
                    // Only successful SourceNos are remembered per group. These are the ones to
                    // undo if the group later fails.
                    if (htLotNo.ContainsKey(st.GroupID))
                    {
                        ArrayList arr = htLotNo[st.GroupID] as ArrayList;
                        arr.Add(st.easRecBill.SourceNo);
                        htLotNo[st.GroupID] = arr;
                    }
                    else
                    {
                        htLotNo[st.GroupID] = new ArrayList() { st.easRecBill.SourceNo };
                    }
                    sb.AppendLine(string.Format("工单传送成功:[{0}]", st.easRecBill.SourceNo));
                }
                else
                {
                    // The failure text comes from the remote status and is reported together with
                    // the group number.
                    sb.AppendLine(string.Format("工单[{0}]传送异常(组别号{2}):{1}", st.easRecBill.SourceNo, msg, st.GroupID));
                    lstGroupIDFailed.Add(st.GroupID);

                }

            }
            }
            catch (Exception e)
            {
                sb.AppendLine(string.Format("工单传送异常:{0}", e.Message));
            }
            if (count > 0)
            {
                this.Context.SaveChanges();
            }
            if (lstGroupIDFailed != null && lstGroupIDFailed.Count > 0)
            {
                UnDoBillTransData undo = new UnDoBillTransData();
                undo.Context = Context;
                // For each failed group with earlier successes, the saved records (entity 2274446)
                // are found by SourceNo. Their primary keys, not their SourceNos, go to the undo
                // call.
                foreach (string GroupID in lstGroupIDFailed)
                {
                    if (htLotNo != null && htLotNo.ContainsKey(GroupID))
                    {
                        sb.AppendLine(string.Format("撤销批次号工单:{0}", GroupID));
                        ArrayList arrSourceNos = htLotNo[GroupID] as ArrayList;
                        InValuesQualifier iv = new InValuesQualifier("SourceNo", arrSourceNos);
                        EntityObjectFactory f = EntityObjectFactory.GetInstance(Context, 2274446);
                        f.BatchFetchMode = BatchFetchMode.None;
                        EntityObjectList eol = f.Find(iv);
                        if (eol != null && eol.Count > 0)
                        {
                            arrSourceNos = new ArrayList();
                            foreach (EntityObject item in eol)
                            {
                                arrSourceNos.Add(item.PrimaryKeyValue);
                            }
                            undo.TransRecUnDoBill(arrSourceNos);
                        }
                    }
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Undoes every given receipt that has a saved transfer record, matched by SourceNo. It
        /// returns the undo result text, or "" when no record matches.
        /// </summary>
        private string CallBackRecBill(List<ReceBill> lsBills)
        {
            UnDoBillTransData undo = new UnDoBillTransData();
            undo.Context = Context;
            ArrayList arrRecNos = new ArrayList();
            foreach (ReceBill item in lsBills)
            {
                arrRecNos.Add(item.easRecBill.SourceNo);
            }
            InValuesQualifier iv = new InValuesQualifier("SourceNo", arrRecNos);
            EntityObjectFactory f = EntityObjectFactory.GetInstance(this.Context, 2274446);
            f.BatchFetchMode = BatchFetchMode.None;
            EntityObjectList eol = f.Find(iv);
            if (eol != null && eol.Count > 0)
            {
                // The SourceNo list is replaced by the primary keys of the found records, because
                // TransRecUnDoBill is given keys.
                arrRecNos = new ArrayList();
                foreach (EntityObject item in eol)
                {
                    arrRecNos.Add(item.PrimaryKeyValue);
                }
                return undo.TransRecUnDoBill(arrRecNos);
            }
            return "";
        }
        /// <summary>
        /// 保存已传送单
        /// </summary>
        public void SaveRecBill(int OrgID, ReceBill recBill, string SCBillNo)
        {
            EntityObjectFactory f = EntityObjectFactory.GetInstance(this.Context, 2274446);
            EntityObject eo = f.FindFirst("SourceNo={0}", recBill.easRecBill.SourceNo);
            if (eo != null)
            {
                Common.WriteDelBillLog(eo);
                eo.Delete();
            }
            EntityObject eoRecBill = f.CreateObject();
            eoRecBill.SetProperty("OrganizationID", OrgID);
            eoRecBill.SetProperty("Amount", Convert.ToDecimal(recBill.easRecBill.Amount));
            eoRecBill.SetProperty("Charge", Convert.ToDecimal(recBill.easRecBill.Charge));
            eoRecBill.SetProperty("SourceNo", recBill.easRecBill.SourceNo);
            eoRecBill.SetProperty("OrgCode", recBill.easRecBill.OrgCode);
            eoRecBill.SetProperty("RecBankAccount", recBill.easRecBill.RecBankAccount);
            eoRecBill.SetProperty("RecBank", recBill.easRecBill.RecBank);
            eoRecBill.SetProperty("Currency", recBill.easRecBill.Currency);
            eoRecBill.SetProperty("RecType", recBill.easRecBill.RecType);
            eoRecBill.SetProperty("Abstract", recBill.easRecBill.Abstract);
            // The internal-customer flag is stored in the CustomerType column.
            eoRecBill.SetProperty("CustomerType", recBill.easRecBill.IsInternalCustomer);
            eoRecBill.SetProperty("CustomerNumber", recBill.easRecBill.CustomerNumber);
            eoRecBill.SetProperty("CustomerName", recBill.easRecBill.CustomerName);
            eoRecBill.SetProperty("RecProperty", recBill.easRecBill.RecProperty);
            eoRecBill.SetProperty("HouseNumber", recBill.easRecBill.HouseNumber);
            eoRecBill.SetProperty("TollDate", recBill.easRecBill.TollDate);
            // The interface lot number and the local group ID are kept in separate columns,
            // easLotNo and LotNo.
            eoRecBill.SetProperty("easLotNo", recBill.easRecBill.LotNo);
            eoRecBill.SetProperty("TransNo", recBill.easRecBill.TransNo);
            eoRecBill.SetProperty("LotNo", recBill.GroupID);
            // These columns are written only when the entity map defines them, so the code works
            // with tables that lack them.
            if (eoRecBill.EntityMap.GetDataEntityCol("TransDate") != null)
            {
                eoRecBill.SetProperty("TransDate", Core.Toolkit.GetServerTime(Context));
            }
            if (eoRecBill.EntityMap.GetDataEntityCol("SCBillNo") != null)
            {
                eoRecBill.SetProperty("SCBillNo", SCBillNo);
            }
            if (eoRecBill.EntityMap.GetDataEntityCol("PriEntityID") != null)
            {
                eoRecBill.SetProperty("PriEntityID", recBill.priEntityID);
            }
            EntityObjectFactory f2 = EntityObjectFactory.GetInstance(this.Context, 2274447);
            if (recBill.details != null)
            {
                foreach (RecBillDetail item in recBill.details)
                {
                    // One detail record (entity 2274447) is created per bill ID of each detail and
                    // linked through the new header's primary key.
                    foreach (BillDetailItem subitem in item.LstBillID)
                    {
                        EntityObject eoDetail = f2.CreateObject();
                        eoDetail.SetProperty("EntityID", item.EntityID);
                        eoDetail.SetProperty("BillID", subitem.BillID);
                        eoDetail.SetProperty("zsReceBillID", eoRecBill.PrimaryKeyValue);
                        eoDetail.SetProperty("ForegiftSettleID", subitem.ForegiftSettleID);
                        eoDetail.SetProperty("DetailEntityID", subitem.DetailEntityID);
                        eoDetail.SetProperty("DetailID", subitem.DetailBillID);
                    }
                }
            }
        }

       
        /// <summary>
        /// 传送收款工单
        /// </summary>
        /// <param name="bill">receBill</param>
        /// <param name="strMessage">out 传送失败原因</param>
        /// <returns>是否成功</returns>
        public static bool TransRecBill(ReceBill bill, ref string strMessage, out string SCBillNo)
        {
            SCBillNo = "";
          
                easResult sSCBillNo = easCommonFun.SetCollectTheBill(bill.easRecBill);
                if (string.Equals(sSCBillNo.status, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    SCBillNo = sSCBillNo.data;
                    return true;
                }
                else
                {
                    strMessage = sSCBillNo.status;
                    return false;
                }
           
        }
        /// <summary>
        /// 按单据生成，每个付款单一个
        /// </summary>
        public void GetPayBillByJnl(List<PayBill> lstPayBill, ShareCenterConfig config, DataTable dt, int OrgID, int EntityID)
        {
            List<int> ids = new List<int>();
            bool bExistsFS = dt.Columns.Contains("ForegiftSettleID");

            foreach (DataRow row in dt.Rows)
            {
                // IDs already handled are skipped, so the rows do not need to be sorted.
                if (ids.Contains(Convert.ToInt32(row["ID"])))
                    continue;
                ids.Add(Convert.ToInt32(row["ID"]));
                PayBill subpayBill = new PayBill();
                subpayBill.easpaybill = new easPaymentBill();
                Common.InitPayBill(subpayBill.easpaybill);
                subpayBill.details = new List<BillDetail>();
                if (!bExistsFS)
                {
                    subpayBill.details.Add(new BillDetail(EntityID, Convert.ToInt32(row["ID"])));
                }
                else
                {
                    // In this branch, ForegiftSettleID must be non-null, because it is converted
                    // directly.
                    subpayBill.details.Add(new BillDetail(EntityID, Convert.ToInt32(row["ID"]), Convert.ToInt32(row["ForegiftSettleID"])));
                }
                // Collects every row with this ID, including the current one. Each of them becomes
                // one payment detail line.
                DataRow[] rows = dt.Select(string.Format("ID={0}", Convert.ToInt32(row["ID"])));
                GetPayBill(subpayBill.easpaybill, config, OrgID, row, rows);
                lstPayBill.Add(subpayBill);
            }


            return;
        }
        /// <summary>
        /// Returns the SourceNo of an earlier payment transfer record for this source bill, so that
        /// a resend keeps the same number. It returns "" when there is none. It throws when that
        /// record already holds a shared-centre bill number, which blocks sending the same bill
        /// twice.
        /// </summary>
        private string GetLastBillNoPay(int EntityID, int BillID)
        {
            EntityObject obj = Core.EntityObjectFactory.GetInstance(this.Context, 2274454).FindFirst("EntityID={0} and BillID={1}", EntityID, BillID);
            if (obj == null)
            {
                return "";
            }
            else
            {
                if (obj.GetProperty("SCBillNo").ToString().Trim() != "")
                {
                    throw new Exception("单据曾经成功传送，不能重复传送，共享单号：" + obj.GetProperty("SCBillNo").ToString());
                }
                return obj.GetProperty("SourceNo").ToString();
            }

        }
        /// <summary>
        /// 组付款工单
        /// </summary>
        private void GetPayBill(easPaymentBill bill, ShareCenterConfig config, int OrgID, DataRow dr, DataRow[] rows)
        {
            // The existing comment gives the meaning: 10 is audit, 20 is reverse audit.
            bill.OpType = "10";   //10-审核 20-反审核
            bill.SourceSystem = "SSC_JZ";
            bill.OrgCode = BaseFunc.isNull(config.htProject[OrgID], "").ToString();
            // The duplicate check can throw here. In TransForegiftSettle, that exception undoes
            // the receipts sent in the same call.
            string SourceNo = GetLastBillNoPay(Convert.ToInt32(dr["EntityID"]), Convert.ToInt32(dr["ID"]));
            if (string.IsNullOrEmpty(SourceNo))
            {
                bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.PayBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(), "", true);
            }
            else
            {
                bill.SourceNo = SourceNo;
            }
            bill.Date = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
            bill.Currency = BaseFunc.isNull(dr["Currency"], "").ToString();
            bill.PlanPayDate = bill.Date;
            // Key 4 selects this business's entries in the configuration. When the key is absent,
            // both BusinessType and PayType default to "7".
            bill.BusinessType = config.htBizTypeNumber.ContainsKey(4) ? config.htBizTypeNumber[4].ToString() : "7";     
            bill.Amount = dr["Amount"].ToString();
            bill.PayType = config.htBizPayType.ContainsKey(4) ? config.htBizPayType[4].ToString() : "7";//付款方式
            bill.SettleType = BaseFunc.isNull(config.htSettleType[Convert.ToInt32(dr["SettleTypeID"])], "").ToString();
            bill.PayAccount = BaseFunc.isNull(dr["PayAccount"], "").ToString();
            bill.PayBankAccount = BaseFunc.isNull(dr["PayBankAccount"], "").ToString();
            bill.ReceiverType = "其他";//收款人类型
            bill.Receiver = BaseFunc.isNull(dr["RecBankAccountName"], "").ToString();
            bill.SuppierOrgCode = "";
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
            bill.Project = "";//ERP核算项目编码
            bill.ProjectManager = "";
            bill.Abstract = BaseFunc.isNull(dr["Description"], "").ToString();
            bill.SettleChargeType = "";
            bill.isAdvance = BaseFunc.isNull(dr["IsAdvance"], "否").ToString();
            bill.ExpectDate = "";
            bill.AgentPayCompany = "";
            // BizType is "09" only when the mapped settle type is "30"; otherwise it is empty.
            if (bill.SettleType == "30")
            {
                bill.BizType = "09";
            }
            else
            {
                bill.BizType = "";
            }
            
            string ImageNo = "JALLEVEX" + dr["LotNo"].ToString();
            // LotNo must look like "965_FS001": the part before the first underscore is read as
            // the entity ID, and the second part as the bill number. A LotNo without an underscore
            // or with a non-numeric first part throws.
            int EntityID = Convert.ToInt32(dr["LotNo"].ToString().Split('_')[0]);
            string BillNo = dr["LotNo"].ToString().Split('_')[1];
            // Image channel type 2 replaces the default "JALLEVEX" + LotNo file number with a newly
            // generated one.
            if (ImageData.getImageServiceChannelType(Context, OrgID) == 2)
            {
                ImageNo = ImageData.getNewImageNo(Context, OrgID, EntityID, BillNo,Convert.ToInt32(dr["ID"]));
            }
            bill.BankDescription = BaseFunc.isNull(dr["BankDescription"], "").ToString();
            bill.AccountSuppier = "";
            bill.AccountSuppierOrgCode = "";
            bill.ContractNo = "";
            bill.ContractName = "";
            bill.ProjectName = "";
            bill.ProjectNo = "";
            bill.Cusomter = BaseFunc.isNull(dr["CustName"], "").ToString();
            bill.HouseNo = BaseFunc.isNull(dr["HouseNumber"], "").ToString();
            bill.FilesNo = ImageNo;
            bill.Suppier = "";
            List<easPaymentDetail> lsitPaymentDetail = new List<easPaymentDetail>();
            foreach (DataRow row in rows)
            {
                easPaymentDetail subDetail = new easPaymentDetail();
                // Each detail line uses the row's RefundAmount, while the header Amount comes from
                // the first row's Amount. CostOrgCode falls back to the organization code when it
                // is empty.
                subDetail.Amount = row["RefundAmount"].ToString();
                subDetail.CostOrgCode = BaseFunc.isEmpty(row["CostOrgCode"], bill.OrgCode).ToString();
                subDetail.FeeType = row["ItemName"].ToString();
                subDetail.ToAccount = "";
                subDetail.BudgetItem = "";
                subDetail.CashFlowItem = "";
                subDetail.Description = "";
                subDetail.Items = null;
                subDetail.RecAgent = "否";

                // The collection item list is fetched again for each detail row; the check uses
                // each detail row's own TollItemID.
                List<int> list = Common.GetCollectionPaymentTollItems(Context, OrgID);
                if (row.Table.Columns.Contains("TollItemID") && list.Contains(Convert.ToInt32(row["TollItemID"])))
                {
                    // A detail is marked as collected on behalf ("是") only when its toll item is
                    // in the organization's collection list. Otherwise it stays "否".
                    subDetail.RecAgent = "是";
                }
                lsitPaymentDetail.Add(subDetail);
            }
            bill.Details = lsitPaymentDetail.ToArray();

        }
        /// <summary>
        /// 用 SourceNo 做批次号，调用工单接口传送工单
        /// </summary>
        /// <param name="paybill">List<PayBill> </param>
        /// <returns>返回传送失败原因以;隔开</returns>
        public string TransPayBill(int OrgID, List<PayBill> paybill)
        {
            string msg = "";
            StringBuilder sb = new StringBuilder();
            int count = 0;
            string SCBillNo = "";
          
            foreach (PayBill st in paybill)
            {
                if (TransPayBill(st, ref msg,out SCBillNo))
                {
                    SavePayBill(OrgID, st, SCBillNo, true, "");
                    sb.AppendLine(string.Format("付款工单传送成功:[{0}]", st.easpaybill.SourceNo));
                }
                else
                {
                    // A failed bill is still stored, with its error, so the attempt is visible
                    // locally. SCBillNo is "" in that case.
                    SavePayBill(OrgID, st, SCBillNo, false, msg);
                    sb.AppendLine(string.Format("付款工单[{0}]传送异常:{1}", st.easpaybill.SourceNo, msg));
                }
                // Counts every bill, not just successes, so the batch size covers failed saves
                // too.
                count++;
                if (count > 50)
                {
                    this.Context.SaveChanges();
                    count = 0;
                }
            }
            if (count > 0)
            {
                this.Context.SaveChanges();
            }
            return sb.ToString();
        }
        /// <summary>
        /// 保存传送单
        /// </summary>
        public void SavePayBill(int OrgID, PayBill paybill, string SCBillNo, bool bSuccess, string errDesc)
        {
            EntityObjectFactory f = EntityObjectFactory.GetInstance(this.Context, 2274454);
            EntityObject eo = f.FindFirst("SourceNo={0}", paybill.easpaybill.SourceNo);
            if (eo != null)
            {
                Common.WriteDelBillLog(eo);
                eo.Delete();
            }
            EntityObject eoRefundBill = f.CreateObject();
            eoRefundBill.SetProperty("OrganizationID", OrgID);
            eoRefundBill.SetProperty("Amount", Convert.ToDecimal(paybill.easpaybill.Amount));
            eoRefundBill.SetProperty("SourceNo", paybill.easpaybill.SourceNo);
            eoRefundBill.SetProperty("OrgCode", paybill.easpaybill.OrgCode);
            eoRefundBill.SetProperty("RecBankAccount", paybill.easpaybill.RecBankAccount);
            eoRefundBill.SetProperty("RecBank", paybill.easpaybill.RecBank);
            eoRefundBill.SetProperty("Currency", paybill.easpaybill.Currency);
            eoRefundBill.SetProperty("PayType", paybill.easpaybill.PayType);
            eoRefundBill.SetProperty("SettleType", paybill.easpaybill.SettleType);
            eoRefundBill.SetProperty("Receiver", paybill.easpaybill.Receiver);
            eoRefundBill.SetProperty("Date", Convert.ToDateTime(paybill.easpaybill.Date));
            eoRefundBill.SetProperty("TransDate", Core.Toolkit.GetServerTime(Context));
            eoRefundBill.SetProperty("EntityID", paybill.details[0].EntityID);
            eoRefundBill.SetProperty("BillID", paybill.details[0].LstBillID[0]);
            if (eoRefundBill.EntityMap.GetDataEntityCol("SCBillNo") != null)
            {
                eoRefundBill.SetProperty("SCBillNo", SCBillNo);
            }
            if (paybill.details[0].htForegiftSettle != null && paybill.details[0].htForegiftSettle.Count > 0)
            {
                // The settlement ID is looked up in the detail's map using that same first bill ID
                // as the key.
                eoRefundBill.SetProperty("ForegiftSettleID", paybill.details[0].htForegiftSettle[paybill.details[0].LstBillID[0]]);
            }
            if (!bSuccess)
            {
                // The error text is stored cut to 64 characters. A 100-character message keeps its
                // first 64, and an empty one becomes "传输失败".
                eoRefundBill.SetProperty("CallBackDesc", string.IsNullOrEmpty(errDesc) ? "传输失败" : errDesc.Length > 64 ? errDesc.Substring(0, 64) : errDesc);
            }
            if (eoRefundBill.EntityMap.GetDataEntityCol("TransStatus") != null)
            {
                // A failed send is stored with TransStatus 9.
                eoRefundBill.SetProperty("TransStatus",bSuccess?0:9);//0成功
            }
            EntityObjectFactory f2 = EntityObjectFactory.GetInstance(this.Context, 2274455);
            // One detail record per payment detail line, holding only amount, fee type and the
            // header's key.
            foreach (easPaymentDetail detail in paybill.easpaybill.Details)
            {
                EntityObject eoDetail = f2.CreateObject();
                eoDetail.SetProperty("Amount", Convert.ToDecimal(detail.Amount));
                eoDetail.SetProperty("FeeType", detail.FeeType);
                eoDetail.SetProperty("zsRefundBillID", eoRefundBill.PrimaryKeyValue);
            }
        }
        /// <summary>
        /// The payment counterpart of the static receipt sender. An "ok" status in any case is
        /// success with the returned bill number; otherwise the status text becomes the message.
        /// </summary>
        protected bool TransPayBill(PayBill bill, ref string strMessage, out string SCBillNo)
        {
            SCBillNo = "";
            easResult sSCBillNo = easCommonFun.SetCasPaymentBill(bill.easpaybill);
            if (string.Equals(sSCBillNo.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SCBillNo = sSCBillNo.data;
                return true;
            }
            else
            {
                strMessage = sSCBillNo.status;
                return false;
            }
        }
    }

}
