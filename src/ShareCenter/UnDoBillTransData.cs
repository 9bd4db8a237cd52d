/*
 * Withdraws bills that were already sent to the shared-services system and undoes their local
 * traces. Each public Trans*UnDoBill entry point picks an entity ID, may widen the bill list with
 * related bills, and passes it to TransUnDoBill(int, ArrayList). That method filters the bills
 * through getData into UnDoBill requests and hands them to TransUnDoBill(List), which calls the
 * remote withdrawal per bill and then runs the matching SaveUnDo* step. Receipt and payment bills
 * are linked through shared ForegiftSettleID values, so withdrawing one side pulls in the other.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Reflection;
using System.Xml.Serialization;
using Jallevex;
using Jallevex.DAL;
using Jallevex.Core;
using Jallevex.Core.IO;
using Jallevex.Core.Qualifiers;
using Jallevex.Common.Enum;
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Framework;


namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// Every query, factory lookup, save and SQL execution below goes through this.Context, so all
    /// work of one call lands in that one context.
    /// </summary>
    public class UnDoBillTransData : RuntimeBusiLogic
    {
        /// <summary>
        /// Entity IDs of the local bill types handled here. They choose the withdrawal path, the
        /// remote bill type code in GetRecUnDoBill and the SaveUnDo* step in TransUnDoBill(List).
        /// </summary>
        private const int RecBillEntityID = 2274446;
        private const int RecBillDetailEntityID = 2274447;
        private const int RefundBillEntityID = 2270147;
        private const int PayBillEntityID = 2274454;
        private const int APBillEntityID = 2274486;
        private const int APBillDetailEntityID = 2274487;
        private const int PrePayBillEntityID = 2274493;
        private const int PrePayBillDetailEntityID = 2274494;
        private const int FaCardEntityID = 2274522;
        private const int PurchaseAPEntityID = 2274425;
        private const int ForegiftSettleEntityID = 2274393;
        private const int RefundSettleEntityID = 2274402;
        /// <summary>
        /// Compared with a payment bill's EntityID in SaveUnDoPayBill to find payments made from a
        /// foregift refund, whose settlement must also be reset.
        /// </summary>
        private const int ForegiftRefundEntityID = 965;

        /// <summary>
        /// Values stored in StatusID. Only Cancellation and BackBill are read here, and the
        /// literals 27 and 99 in getRelationRecPayBill are these same two values.
        /// </summary>
        private enum easPortStatus
        {
            Staging = 20,
            Submitted = 215,
            AduitPass = 60,
            AduitNoPass = 40,
            Cancellation = 27,
            Paid = 70,
            PaymentWaiting = 65,
            Voucher = 45,
            BankRefund = 88,
            BackBill = 99
        };


        /// <summary>
        /// 收款单撤回
        /// </summary>
        /// <param name="arrBills"></param>
        /// <returns></returns>
        public string TransRecUnDoBill(ArrayList arrBills)
        {
            //查找单据关联的收款单
            getRelationRecBillByLot(ref arrBills);

            // getRelationRecPayBill also appends receipt bills sharing a settlement to arrBills,
            // so the withdrawal below covers the whole settlement. bUsedPay stops the batch before
            // any remote call when a linked payment bill is still live.
            bool bUsedPay = false;
            ArrayList arrRelaPayBills = getRelationRecPayBill(RecBillEntityID, arrBills,out bUsedPay);
            if (bUsedPay)
            {
                return "此批单关联有不支持撤回的付款单";
            }

            // Receipts are withdrawn first, and the linked payment bills follow. Their result text
            // is appended to the receipts' text.
            string StrResult = TransUnDoBill(RecBillEntityID, arrBills);
            if (arrRelaPayBills != null && arrRelaPayBills.Count > 0)
            {
                //收款单撤退失败，没必要再撤付款单
                if (StrResult.IndexOf("异常") > 0)
                {
                    StrResult += "收款单存在撤回异常,请手动撤销对应的付款单.";
                }
                else
                {
                    StrResult += TransUnDoBill(PayBillEntityID, arrRelaPayBills);
                }
            }

            return StrResult;
        }
        /// <summary>
        /// 付款单撤回
        /// </summary>
        /// <returns></returns>
        public string TransPayUnDoBill(ArrayList arrBills)
        {
            // Payments go the other way. getRelationRecPayBill refuses the batch through bUsedPay
            // unless every requested payment is cancelled or returned; otherwise it returns the
            // receipt bills tied to them through their settlement.
            bool bUsedPay = false;
            ArrayList arrRelaRecBills = getRelationRecPayBill(PayBillEntityID, arrBills, out bUsedPay);

            if (bUsedPay)
            {
                return "此批单关联有不支持撤回的付款单";
            }

            // Payments are withdrawn before their receipts. Unlike TransRecUnDoBill, the receipts
            // follow whatever the payment result text says.
            string StrResult = TransUnDoBill(PayBillEntityID, arrBills);
            if (arrRelaRecBills != null && arrRelaRecBills.Count > 0)
            {
                StrResult += TransUnDoBill(RecBillEntityID, arrRelaRecBills);
            }

            return StrResult;
        }
        /// <summary>
        /// 预付单撤回
        /// </summary>
        /// <returns></returns>
        public string TransPrePayUnDoBill(ArrayList arrBills)
        {
            // Prepayment bills need no related-bill lookup. In GetRecUnDoBill they fall to the
            // default type code "000".
            return TransUnDoBill(PrePayBillEntityID, arrBills);
        }
        /// <summary>
        /// 应付单撤回
        /// </summary>
        /// <param name="arrBills"></param>
        /// <returns></returns>
        public string TransAPUnDoBill(ArrayList arrBills)
        {
            // AP bills are withdrawn alone. Their source bills are reset later in
            // SaveUnDoGeneralBill through the detail rows.
            return TransUnDoBill(APBillEntityID, arrBills);
        }
        /// <summary>
        /// 请购单撤回
        /// </summary>
        /// <param name="arrBills"></param>
        /// <returns></returns>
        public string TransFaCardUnDoBill(ArrayList arrBills)
        {
            // Fixed-asset cards are withdrawn only when CheckFaCardUnDo passes for the whole list.
            // Otherwise its single error message is returned and nothing is undone.
            string strResult = "";
            if (CheckFaCardUnDo(arrBills, out strResult))
            {
                strResult = TransUnDoBill(FaCardEntityID, arrBills);
            }
            return strResult;
        }

        /// <summary>
        /// Shared core for one entity type. It validates the list, converts it into UnDoBill
        /// requests through getData, and returns getData's skip notes followed by the per-bill
        /// results of TransUnDoBill(List).
        /// </summary>
        protected string TransUnDoBill(int EntityID, ArrayList arrBills)
        {
            string strMessage = "";

            // An empty list returns a message rather than throwing, so callers such as
            // TransPayUnDoBill can still append it to their result.
            if (arrBills == null || arrBills.Count == 0)
            {
                return "单据不允许为空";
            }

            BaseFunc.WriteLog(string.Format("开始撤回处理:实体[{0}],单据[{1}]", EntityID, string.Join(",", arrBills.ToArray())));

            List<UnDoBill> lstData = getData(EntityID, arrBills, out strMessage);
            // When no bill qualifies, the skip reasons from getData are appended so the caller
            // sees why, for example when every bill is still untransmitted.
            if (lstData == null || lstData.Count == 0)
            {
                BaseFunc.WriteLog(string.Format("没有可撤销的工单:实体[{0}],单据[{1}]", EntityID, string.Join(",", arrBills.ToArray())));
                return string.Format("没有可撤销的工单.{0}", strMessage);
            }

            if (!string.IsNullOrEmpty(strMessage))
            {
                BaseFunc.WriteLog(string.Format("获取撤回单据返回:{0}", strMessage));
            }
            strMessage += TransUnDoBill(lstData);

            return strMessage;
        }

        /// <summary>
        /// Builds the comma list for the SQL IN clauses. Each item goes through Convert.ToInt32, so
        /// [12, 15] gives "12,15" and a non-numeric item throws.
        /// </summary>
        private static string JoinBillIDs(ArrayList arrBills)
        {
            return string.Join(",", arrBills.Cast<object>().Select(x => Convert.ToInt32(x).ToString()).ToArray());
        }

        /// <summary>
        /// Finds bills on the other side of a receipt/payment pair through ForegiftSettleID. For
        /// receipts it also grows arrBills in place with receipts sharing a settlement, and sets
        /// bUsedPay when a linked payment cannot be withdrawn. For payments it returns null with
        /// bUsedPay set when any bill is still active. Any other EntityID returns an empty list.
        /// </summary>
        private ArrayList getRelationRecPayBill(int EntityID, ArrayList arrBills, out bool bUsedPay)
        {
            ArrayList arrResult = new ArrayList();

            string strSQL = "";
            DataTable dt = null;
            bUsedPay = false;
            if (EntityID == RecBillEntityID)
            {
                //找收款单对应的付款单
                ArrayList arrPayIDs = new ArrayList();
                // Self-join on the receipt map. For every positive settlement reached by the given
                // receipts, it returns each receipt ID on that settlement together with the
                // settlement ID.
                strSQL = string.Format(@"SELECT DISTINCT a.zsReceBillID,b.ForegiftSettleID FROM jzzsReceBillMap AS b 
                                             Left JOIN jzzsReceBillMap AS a ON a.ForegiftSettleID = b.ForegiftSettleID 
                                      WHERE (b.zsReceBillID IN ({0})) AND (b.ForegiftSettleID > 0)"
                                      , JoinBillIDs(arrBills));

                dt = Jallevex.Core.IO.Common.GetData(Context, strSQL);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Contains on the boxed ints keeps both lists free of duplicates. For
                        // example, input [5] with rows (5,9) and (6,9) gives arrBills [5,6] and
                        // arrPayIDs [9].
                        if (!arrBills.Contains((int)dr[0]))
                        {
                            arrBills.Add((int)dr[0]);
                        }
                        if (!arrPayIDs.Contains((int)dr[1]))
                        {
                            arrPayIDs.Add((int)dr[1]);
                        }
                    }
                }
                if (arrPayIDs != null && arrPayIDs.Count > 0)
                {
                    EntityObjectFactory objFactoryPay = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, PayBillEntityID);
                    FetchSpecification objPayFetch = new FetchSpecification(objFactoryPay.EntityMap);
                    // Payments are matched by their own ForegiftSettleID, so every payment on a
                    // collected settlement is returned whatever its status.
                    objPayFetch.Qualifier = new InValuesQualifier("ForegiftSettleID", arrPayIDs);
                    EntityObjectList objPays = objFactoryPay.Find(objPayFetch);
                    if (objPays != null && objPays.Count > 0)
                    {
                        foreach (EntityObject objPay in objPays)
                        {
                            arrResult.Add((int)objPay.PrimaryKeyValue);
                            // A payment counts as in use when its status is neither 27 nor 99 and
                            // it was sent. With a TransStatus column, a TransStatus of 0 marks it;
                            // without one, a CallBackDesc lacking the transmission-failure text
                            // does. Once the flag is set it is not tested again, but all payments
                            // are still added to the result.
                            if (!bUsedPay
                                && ((int)objPay.GetProperty("StatusID") != 27)
                                && ((int)objPay.GetProperty("StatusID") != 99))
                            {
                                if (objFactoryPay.EntityMap.GetDataEntityCol("TransStatus") != null)
                                {
                                    if (Convert.ToInt32(objPay.GetProperty("TransStatus")) == 0)
                                    {
                                        bUsedPay = true;
                                    }
                                }
                                else
                                {
                                    if (objPay.GetProperty("CallBackDesc").ToString().IndexOf("传输失败") < 0)
                                    {
                                        bUsedPay = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (EntityID == PayBillEntityID)
            {
                EntityObjectFactory objFactoryPay = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, PayBillEntityID);

                FetchSpecification objPayFetch = new FetchSpecification(objFactoryPay.EntityMap);
                // Any requested payment whose StatusID is neither Cancellation nor BackBill blocks
                // the whole batch. Null is returned, and both callers return before reading it.
                objPayFetch.Qualifier = new AndQualifier(new ColumnQualifier("StatusID", new NotEqualPredicate((int)easPortStatus.Cancellation))
                     , new ColumnQualifier("StatusID", new NotEqualPredicate((int)easPortStatus.BackBill))
                     , new InValuesQualifier("ID", arrBills));
                EntityObjectList objPays = objFactoryPay.Find(objPayFetch);
                if (objPays != null && objPays.Count > 0)
                {
                    bUsedPay = true;
                    return null;
                }


                //查找付款单关联的收款单
                strSQL = string.Format(@"SELECT DISTINCT a.zsReceBillID AS ID FROM jzzsReceBillMap AS a INNER JOIN jzzsRefundBill AS b ON a.ForegiftSettleID = b.ForegiftSettleID WHERE (b.ForegiftSettleID > 0) AND (b.ID IN ({0}))"
                                     , JoinBillIDs(arrBills));
                // Receipts are reached through the refund bill table's ForegiftSettleID for the
                // given payment IDs. DISTINCT in the query, not a Contains check, removes
                // duplicates here.
                dt = Jallevex.Core.IO.Common.GetData(Context, strSQL);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        arrResult.Add((int)dr[0]);
                    }
                }
            }
            return arrResult;
        }

        /// <summary>
        /// Extends arrBills in place with every receipt sharing a non-empty LotNo with any input
        /// receipt, so a lot is withdrawn together. For example, input [5] whose lot also holds 7
        /// adds 7; receipts without a lot add nothing.
        /// </summary>
        private void getRelationRecBillByLot(ref ArrayList arrBills)
        {
            //查找批票下对应的单据
            string strSQL = "";
            DataTable dt = null;

            strSQL = string.Format(@"SELECT Distinct b.ID FROM jzzsReceBill AS a LEFT OUTER JOIN jzzsReceBill AS b ON a.LotNo = b.LotNo WHERE (a.ID IN ({0})) AND (a.LotNo<>'')"
                                     , JoinBillIDs(arrBills));
            dt = Jallevex.Core.IO.Common.GetData(Context, strSQL);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if (!arrBills.Contains((int)dr[0]))
                    {
                        arrBills.Add((int)dr[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the first card that is missing or not in Cancellation status, so msg holds at
        /// most one error. An empty list passes with an empty msg.
        /// </summary>
        private bool CheckFaCardUnDo(ArrayList arrBills, out string msg)
        {
            bool bResult = true;
            StringBuilder strMessage = new StringBuilder();
            EntityObjectFactory objFactoryDetail = EntityObjectFactory.GetInstance(this.Context, FaCardEntityID);
            EntityObject objBill;

            foreach (int id in arrBills)
            {
                objBill = objFactoryDetail.FindObject(id);
                if (objBill == null)
                {
                    strMessage.Append(string.Format("单据号[{0}]不存在;", id));
                    bResult = false;
                    break;
                }
                if (Convert.ToInt32(objBill.GetProperty("StatusID")) != (int)easPortStatus.Cancellation)
                {
                    strMessage.Append(string.Format("单据号[{0}]非废弃单据,不允许撤回;", objBill.GetProperty("SourceNo")));
                    bResult = false;
                    break;
                }
            }

            msg = strMessage.ToString();
            return bResult;
        }

        /// <summary>
        /// 获取需撤销的工单
        /// </summary>
        /// <returns></returns>
        protected List<UnDoBill> getData(int entityID, ArrayList arrBills, out string msg)
        {
            // Loads all requested bills in one eager fetch by ID; IDs with no matching row are
            // dropped without a note. Entities with a TransDate column are kept only when that
            // date's year is after 1799, so a TransDate in 1799 is reported as untransmitted.
            // Entities without the column are kept unconditionally.
            List<UnDoBill> lstTransData = new List<UnDoBill>();

            StringBuilder strMessage = new StringBuilder();
            EntityObjectFactory objFactoryBill = EntityObjectFactory.GetInstance(this.Context, entityID);
            objFactoryBill.BatchFetchMode = BatchFetchMode.Eager;
            InValuesQualifier qua = new InValuesQualifier("ID", arrBills);


            foreach (EntityObject objBill in objFactoryBill.Find(qua))
            {
                if (objBill.EntityMap.GetDataEntityCol("TransDate") != null)
                {
                    if (((DateTime)objBill.GetProperty("TransDate")).Year > 1799)
                    {
                        lstTransData.Add(GetRecUnDoBill(entityID, (int)objBill.PrimaryKeyValue, objBill.GetProperty("SourceNo").ToString()));
                    }
                    else
                    {
                        strMessage.Append(string.Format("单据号[{0}_{1}]为未传送状态，不可撤回;", objBill.PrimaryKeyValue, objBill.GetProperty("SourceNo")));
                    }
                }
                else
                {
                    lstTransData.Add(GetRecUnDoBill(entityID, (int)objBill.PrimaryKeyValue, objBill.GetProperty("SourceNo").ToString()));
                }
            }
            msg = strMessage.ToString();
            return lstTransData;
        }

        /// <summary>
        /// Reports the remote withdrawal as a Hashtable. Status is true only for an "ok" status,
        /// compared case-insensitively. Otherwise Message carries the remote status, and
        /// NeedReTrans is true only when that status contains the login-failure or call-exception
        /// text.
        /// </summary>
        public Hashtable TransBill(UnDoBill bill)
        {
            Hashtable ht = new Hashtable();
            easResult result = easCommonFun.WithdrawBill(bill.easundobill);
            if (string.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                ht["Status"] = true;
                ht["NeedReTrans"] = false;
                ht["Message"] = result.status;
                return ht;
            }

            if (result.status.IndexOf("登录接口失败") >= 0 || result.status.IndexOf("接口调用异常") >= 0)
            {
                ht["NeedReTrans"] = true;
            }
            else
            {
                ht["NeedReTrans"] = false;
            }
            ht["Status"] = false;
            ht["Message"] = result.status;
            return ht;
        }
        /// <summary>
        /// Returns true on an "ok" status and leaves strMessage untouched. Otherwise it overwrites
        /// strMessage with the remote status, which the caller reports for that bill.
        /// </summary>
        protected bool TransBill(UnDoBill bill, ref string strMessage)
        {
            easResult result = easCommonFun.WithdrawBill(bill.easundobill);
            if (string.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            strMessage = result.status;

            return false;
        }

        /// <summary>
        /// Receipt and payment bills share type code "300", AP and fixed-asset bills share "100",
        /// and refund bills get "200". Any other entity, prepayments included, gets "000".
        /// SourceSystem is fixed, and SourceNo is the local bill's SourceNo.
        /// </summary>
        protected UnDoBill GetRecUnDoBill(int entityID, int id, string billNo)
        {
            UnDoBill recBill = new UnDoBill();
            easUnDoBill easbill = new easUnDoBill();

            switch (entityID)
            {
                case RecBillEntityID:
                    easbill.BillType = "300";
                    break;
                case RefundBillEntityID:
                    easbill.BillType = "200";
                    break;
                case PayBillEntityID:
                    easbill.BillType = "300";
                    break;
                case APBillEntityID:
                    easbill.BillType = "100";
                    break;
                case FaCardEntityID:
                    easbill.BillType = "100";
                    break;
                default:
                    easbill.BillType = "000";
                    break;
            }


            easbill.SourceSystem = "SSC_JZ";
            easbill.SourceNo = billNo;
            recBill.billid = id;
            recBill.EntityID = entityID;
            recBill.easundobill = easbill;

            return recBill;
        }
        /// <summary>
        /// 更新撤回收款单单据状态
        /// </summary>
        /// <param name="bill"></param>
        protected void SaveUnDoRecBill(UnDoBill bill)
        {
            // IsGetNoDataAccess is set before the lookup. A missing bill is only logged, because
            // the remote withdrawal has already succeeded by this point.
            EntityObjectFactory objFactoryBill = EntityObjectFactory.GetInstance(this.Context, RecBillEntityID);
            objFactoryBill.BatchFetchMode = BatchFetchMode.Eager;
            objFactoryBill.IsGetNoDataAccess = true;
            EntityObject objBill = objFactoryBill.FindObject(bill.billid);
            if (objBill == null)
            {
                BaseFunc.WriteLog(string.Format("撤回工单{0}成功，更新状态失败，未找到工单记录", bill.easundobill.SourceNo));
                return;
            }

            // A receipt without detail rows is just deleted. Otherwise each detail clears isTrans
            // on the source bill named by its EntityID and BillID. Each distinct positive
            // ForegiftSettleID clears its settlement and the refund and cash-journal bills linked
            // from each refund-settlement row, and sets the refund's RefundDate to today. Details
            // are deleted one by one, then the header.
            EntityObjectList objBillDetails = objBill.GetChildEntityObjects(RecBillDetailEntityID);

            if (objBillDetails == null
                || objBillDetails.Count == 0)
            {
                objBill.Delete();
                return;
            }
            // Tracks settlements already handled, so three details on settlement 9 reset it only
            // once.
            List<int> arrBillzsForegists = new List<int>();
            foreach (EntityObject objDetail in objBillDetails)
            {
                EntityObject objRelaBill = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, (int)objDetail.GetProperty("EntityID")).FindObject((int)objDetail.GetProperty("BillID"));
                if (objRelaBill != null)
                {
                    objRelaBill.SetProperty("isTrans", false);
                }

                if ((int)objDetail.GetProperty("ForegiftSettleID") > 0 && !arrBillzsForegists.Contains((int)objDetail.GetProperty("ForegiftSettleID")))
                {
                    arrBillzsForegists.Add((int)objDetail.GetProperty("ForegiftSettleID"));
                    EntityObjectFactory objFactoryForegiftSettle = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, ForegiftSettleEntityID);
                    objFactoryForegiftSettle.BatchFetchMode = BatchFetchMode.Normal;
                    EntityObject objForegiftSettle = objFactoryForegiftSettle.FindObject((int)objDetail.GetProperty("ForegiftSettleID"));
                    if (objForegiftSettle != null)
                    {
                        objForegiftSettle.SetProperty("isTrans", false);

                        foreach (EntityObject objForegift in objForegiftSettle.GetChildEntityObjects(RefundSettleEntityID))
                        {
                            if (objForegift.GetRelatedObject("ForgiftRefundID") != null)
                            {
                                objForegift.GetRelatedObject("ForgiftRefundID").SetProperty("isTrans", false);
                                objForegift.GetRelatedObject("ForgiftRefundID").SetProperty("RefundDate", DateTime.Today);
                            }
                            if (objForegift.GetRelatedObject("CashJnlID") != null)
                            {
                                objForegift.GetRelatedObject("CashJnlID").SetProperty("isTrans", false);
                            }
                            if (objForegift.GetRelatedObject("ToCashJnlID") != null)
                            {
                                objForegift.GetRelatedObject("ToCashJnlID").SetProperty("isTrans", false);
                            }
                            if (objForegift.GetRelatedObject("PreJnlID") != null)
                            {
                                objForegift.GetRelatedObject("PreJnlID").SetProperty("isTrans", false);
                            }
                        }
                    }
                }

                objDetail.Delete();
            }
            objBill.Delete();
        }
        /// <summary>
        /// 更新撤回付款单单据状态
        /// </summary>
        /// <param name="bill"></param>
        protected void SaveUnDoPayBill(UnDoBill bill)
        {
            EntityObjectFactory objFactoryBill = EntityObjectFactory.GetInstance(this.Context, PayBillEntityID);
            EntityObject objBill = objFactoryBill.FindObject(bill.billid);
            if (objBill == null)
            {
                return;
            }
            // The payment's EntityID and BillID name its source bill, whose isTrans is cleared.
            EntityObject objChildBill = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, (int)objBill.GetProperty("EntityID")).FindObject((int)objBill.GetProperty("BillID"));
            if (objChildBill != null)
            {
                objChildBill.SetProperty("isTrans", false);
            }
            //关联退款单也需要更新
            if ((int)objBill.GetProperty("EntityID") == ForegiftRefundEntityID)
            {
                // The refund-settlement row is found by ForgiftRefundID, and its settlement's
                // isTrans is cleared too, the same flag SaveUnDoRecBill clears from the receipt
                // side.
                EntityObject objRel = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, RefundSettleEntityID).FindFirst("ForgiftRefundID={0}", (int)objBill.GetProperty("BillID"));
                if (objRel != null && objRel.GetRelatedObject("ForegiftSettleID") != null)
                {
                    objRel.GetRelatedObject("ForegiftSettleID").SetProperty("isTrans", false);
                }
            }

            // A payment in BackBill status stays in place with only its source flags reset; any
            // other status deletes it. TransUnDoBill(List) runs this step even when the remote
            // withdrawal failed.
            if (Convert.ToInt32(objBill.GetProperty("StatusID")) != (int)easPortStatus.BackBill)
            {
                objBill.Delete();
            }
        }

        protected void SaveUnDoFaCardBill(UnDoBill bill)
        {
            EntityObjectFactory objFactoryBill = EntityObjectFactory.GetInstance(this.Context, FaCardEntityID);
            EntityObject objBill = objFactoryBill.FindObject(bill.billid);
            if (objBill == null)
            {
                return;
            }
            // The card's PurchaseAPID points at its purchase AP record, whose IsTransFaCard is set
            // to 0 before the card is deleted.
            EntityObject objChildBill = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, PurchaseAPEntityID).FindObject((int)objBill.GetProperty("PurchaseAPID"));
            if (objChildBill != null)
            {
                objChildBill.SetProperty("IsTransFaCard", 0);
            }

            objBill.Delete();
        }

        /// <summary>
        /// Unlike the other SaveUnDo steps, source flags are reset by SQL text appended to sb,
        /// which TransUnDoBill(List) runs after SaveChanges; only the header delete goes through
        /// the entity. With bBillInDetail the source references come from each detail row, as for
        /// AP bills; otherwise they come from the header, as for prepayments. For split tables the
        /// same update also targets the name plus "_PrevYear" and the name plus "_" and iCurrYear.
        /// </summary>
        protected void SaveUnDoGeneralBill(int EntityIDBill, int EntityIDDetail, UnDoBill bill, ref StringBuilder sb, bool bBillInDetail)
        {
            EntityObjectFactory objFactoryBill = EntityObjectFactory.GetInstance(this.Context, EntityIDBill);
            EntityObject objBill = objFactoryBill.FindObject(bill.billid);
            if (objBill == null)
            {
                return;
            }
            if (bBillInDetail)
            {
                EntityObjectList objBillDetails = objBill.GetChildEntityObjects(EntityIDDetail);
                if (objBillDetails != null && objBillDetails.Count > 0)
                {
                    foreach (EntityObject objDetail in objBillDetails)
                    {
                        sb.AppendLine(string.Format(" update {0} set isTrans=0 where id={1}", Common.GetTableName((int)objDetail.GetProperty("EntityID")), (int)objDetail.GetProperty("BillID")));
                        int iBeforeYear = 0;
                        int iCurrYear = 0;
                        if (BaseFunc.IsSplitTable(this.Context, (int)objDetail.GetProperty("EntityID"), ref iBeforeYear, ref iCurrYear))
                        {

                            sb.AppendLine(string.Format("update {0} set IsTrans=0 where ID={1}", Common.GetTableName((int)objDetail.GetProperty("EntityID")) + "_PrevYear", (int)objDetail.GetProperty("BillID")));
                            sb.AppendLine(string.Format("update {0} set IsTrans=0 where ID={1}", Common.GetTableName((int)objDetail.GetProperty("EntityID")) + "_" + iCurrYear.ToString(), (int)objDetail.GetProperty("BillID")));
                        }
                    }
                }
            }
            if (!bBillInDetail)
            {
                sb.AppendLine(string.Format(" update {0} set isTrans=0 where id={1}", Common.GetTableName((int)objBill.GetProperty("EntityID")), (int)objBill.GetProperty("BillID")));
                int iBeforeYear = 0;
                int iCurrYear = 0;
                if (BaseFunc.IsSplitTable(this.Context, (int)objBill.GetProperty("EntityID"), ref iBeforeYear, ref iCurrYear))
                {

                    sb.AppendLine(string.Format("update {0} set IsTrans=0 where ID={1}", Common.GetTableName((int)objBill.GetProperty("EntityID")) + "_PrevYear", (int)objBill.GetProperty("BillID")));
                    sb.AppendLine(string.Format("update {0} set IsTrans=0 where ID={1}", Common.GetTableName((int)objBill.GetProperty("EntityID")) + "_" + iCurrYear.ToString(), (int)objBill.GetProperty("BillID")));
                }
            }
            objBill.Delete();
        }

        /// <summary>
        /// 撤回工单
        /// </summary>
        public string TransUnDoBill(List<UnDoBill> unDoBills)
        {
            // Runs each request in order: the remote withdrawal, then the local step for its
            // entity. Fixed-asset cards skip the remote call, and payments are cleaned up locally
            // even when it fails. Successes are counted; after the 51st, the Context is saved,
            // queued SQL runs and is cleared, and the count restarts. For example, 120 successes
            // save after the 51st, the 102nd and finally the last 18.
            string strMessage = "";

            if (unDoBills == null || unDoBills.Count == 0)
            {
                return "没有需要撤回的工单信息";
            }

            StringBuilder sbInfo = new StringBuilder();
            StringBuilder sbDelete;
            int iSaveNum;

            // This first pass only logs the whole batch before any remote call.
            foreach (UnDoBill unDoBill in unDoBills)
            {
                sbInfo.Append(string.Format("单据[{0}_{1}_{2}_{3}];"
                                            , unDoBill.EntityID
                                            , unDoBill.billid
                                            , unDoBill.easundobill.BillType
                                            , unDoBill.easundobill.SourceNo));
            }

            BaseFunc.WriteLog(string.Format("开始撤回工单:{0}", sbInfo.ToString()));

            sbInfo = new StringBuilder();

            sbDelete = new StringBuilder();
            iSaveNum = 0;
            // strMessage is shared across iterations but overwritten on every failure, so the
            // failure text reported for a bill is the one its own TransBill call set.
            foreach (UnDoBill unDoBill in unDoBills)
            {
                //撤回标识
                bool bResult = (unDoBill.EntityID == FaCardEntityID) ? true : TransBill(unDoBill, ref strMessage);

                //撤回成功或者付款单
                if (bResult || unDoBill.EntityID == PayBillEntityID)
                {

                    // A withdrawn bill of an entity without a branch here, such as a refund bill,
                    // gets no local step but still counts toward the save batch.
                    if (unDoBill.EntityID == RecBillEntityID)
                    {
                        SaveUnDoRecBill(unDoBill);
                    }
                    else if (unDoBill.EntityID == PayBillEntityID)
                    {
                        SaveUnDoPayBill(unDoBill);
                        if (!bResult)
                        {
                            sbInfo.AppendLine(string.Format("废弃及撤回付款单[{0}]支持本地撤销;从共享中心撤回反馈:{1}"
                              , unDoBill.easundobill.SourceNo
                              , strMessage));
                        }
                    }
                    else if (unDoBill.EntityID == PrePayBillEntityID)
                    {
                        SaveUnDoGeneralBill(PrePayBillEntityID, PrePayBillDetailEntityID, unDoBill, ref sbDelete, false);
                    }
                    else if (unDoBill.EntityID == APBillEntityID)
                    {
                        SaveUnDoGeneralBill(APBillEntityID, APBillDetailEntityID, unDoBill, ref sbDelete, true);
                    }
                    else if (unDoBill.EntityID == FaCardEntityID)
                    {
                        SaveUnDoFaCardBill(unDoBill);
                    }
                    iSaveNum++;
                    if (iSaveNum > 50)
                    {
                        this.Context.SaveChanges();
                        if (sbDelete.Length > 0)
                        {
                            Common.ExecData(this.Context, sbDelete.ToString());
                            sbDelete.Clear();
                        }
                        iSaveNum = 0;
                    }
                    BaseFunc.WriteLog(string.Format("工单撤回成功:[{0}]", unDoBill.easundobill.SourceNo));
                    sbInfo.AppendLine(string.Format("工单撤回成功:[{0}]", unDoBill.easundobill.SourceNo));
                }
                else
                {
                    BaseFunc.WriteLog(string.Format("工单[{0}]撤回异常:{1}", unDoBill.easundobill.SourceNo, strMessage));
                    sbInfo.AppendLine(string.Format("工单[{0}]撤回异常:{1}", unDoBill.easundobill.SourceNo, strMessage));
                }
            }
            // Flushes the last partial batch. SaveChanges comes before the queued SQL, so entity
            // changes and raw updates are issued in that order.
            if (iSaveNum > 0)
            {
                this.Context.SaveChanges();
                if (sbDelete.Length > 0)
                {
                    Common.ExecData(this.Context, sbDelete.ToString());
                    BaseFunc.WriteLog(string.Format("工单撤回更新状态成功:{0}", sbDelete.ToString()));
                }

            }
            return sbInfo.ToString();
        }
    }


}
