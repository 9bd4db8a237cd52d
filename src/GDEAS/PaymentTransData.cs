/*
 * Turns an uploaded DataSet of payment request bills into PaymentBill objects, sends each one to
 * EAS, and records locally what was sent. TransPaymentBill checks the upload scheme and the
 * tables. getPaymentBillsFromDT then reads the header table (table 0), matches entry rows (table
 * 1) and source references (table 2) to it by ParentID, and builds one PayRequestBillMidVO per
 * header row. TransBill numbers any bill that has no sourceSystemNumber and posts each bill
 * through easCommonFun.SetPaymentBill. On success, SavePaymentBill rebuilds the local record and
 * queues SQL that flags the source rows as transferred. The shared fields _config, dtMain,
 * dtDetail and dtRefs are set by TransPaymentBill before conversion, and saved entities and queued
 * SQL are flushed through Context in batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.GDEAS;
using System.Collections;
using Jallevex.Common.Log;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.GDEAS
{
    /// <summary>
    /// Results go back in a Hashtable. Key 0 holds one overall error text. Each bill ID maps to a
    /// KeyValuePair whose bool is the send outcome and whose Hashtable carries EASID or ErrMsg,
    /// plus SysNumber and Status.
    /// </summary>
    public class PaymentTransData : gsShareTransDataBase
    {
        /// <summary>
        /// 付款单申请单，店铺报账变电修工程报账调用这个方法
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="SchemeID"></param>
        /// <returns></returns>
        public Hashtable TransPaymentBill(DataSet ds, int SchemeID)
        {
            // Every early exit and the catch below write only key 0, so a caller that finds key 0
            // set knows the run stopped before or during the transfer.
            Hashtable rst = new Hashtable();
            try
            {
                // 从调度中心上传过来的数据集，先根据上传方案ID获取上传相关的配置信息
                EntityObject eoScheme = EntityObjectFactory.GetInstance(Context, 2274636).FindObject(SchemeID);

                // The scheme is loaded by SchemeID from entity 2274636; a missing scheme ends the
                // call before the data set is looked at.
                if (eoScheme == null)
                {
                    rst[0] = "上传方案无效";
                    return rst;
                }
                if (ds == null || ds.Tables.Count < 1)
                {
                    rst[0] = "数据包参数异常";
                    return rst;
                }

                // 组建成业务配置类
                _config = new ShareEasConfigBase();
                // The config keeps a clone of Context and the scheme record; SavePaymentBill later
                // reads _config.SchemeID and _config.SchecmOrgID from it.
                _config._objContext = Context.Clone();
                _config.eoSheme = eoScheme;

                // Tables are taken by position: 0 is the bill header, 1 its entry rows and 2 the
                // source bill references, and the last two link to a header through a ParentID
                // column.
                dtMain = ds.Tables[0];
                dtDetail = ds.Tables[1];
                dtRefs = ds.Tables[2];
                // Returns null when the header table has no rows, which the check below treats the
                // same as an empty list.
                List<PaymentBill> PayBills = getPaymentBillsFromDT();

                if (PayBills == null || PayBills.Count == 0)
                {
                    rst[0] = "没有需要传送的数据";
                    return rst;
                }
                // 传送相关数据
                TransBill(PayBills, ref rst);
            }
            catch (Exception ex)
            {
                // Failures in the scheme lookup or the row conversion land here and write their
                // message to key 0; TransBill handles its own exceptions.
                rst[0] = ex.Message;
            }
            return rst;
        }

        /// <summary>
        /// 主子关系的表处理
        /// </summary>
        /// <returns></returns>
        protected List<PaymentBill> getPaymentBillsFromDT()
        {
            // A null return rather than an empty list signals that there is nothing to convert.
            if (dtMain == null || dtMain.Rows.Count == 0)
            {
                return null;
            }
            List<PaymentBill> ret = new List<PaymentBill>();

            // Builds one PaymentBill per header row, in table order. A row with an empty ID or
            // OrganizationID makes Convert.ToInt32 throw, which aborts the whole conversion.
            foreach (DataRow dr in dtMain.Rows)
            {
                ret.Add(getPaymentBillsFromDT(dr));
            }
            return ret;
        }

        /// <summary>
        /// 单行转换为业务对象
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        protected PaymentBill getPaymentBillsFromDT(DataRow dr)
        {
            PaymentBill ret = new PaymentBill();
            PayRequestBillMidVO midVo = new PayRequestBillMidVO();
            List<PayRequestBillMidEntryVO> lstEntryVo = new List<PayRequestBillMidEntryVO>();

            // The new PayRequestBillMidVO starts with the sourceBillType set by its constructor,
            // and the assignment just below replaces that with a different fixed value for every
            // bill built here.
            ret.easpaybill = midVo;
            ret.ID = Convert.ToInt32(dr["ID"]);
            ret.OrgID = Convert.ToInt32(dr["OrganizationID"]);

            // Each optional header column is copied only when the column exists in the table and
            // its value, passed through BaseFunc.isEmpty with an empty-string default, is not
            // empty; otherwise the VO property keeps its default.
            if (dtMain.Columns.Contains("SourceNo")
                && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["SourceNo"], "").ToString())
                )
            {
                ret.SourceNo = dr["SourceNo"].ToString();
            }
            // 默认值
            midVo.sourceBillType = "退款单";
            if (dtMain.Columns.Contains("sourceSystemBillId")
            && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["sourceSystemBillId"], "").ToString())
            )
            {
                midVo.sourceSystemBillId = dr["sourceSystemBillId"].ToString();
            }
            if (dtMain.Columns.Contains("sourceSystemNumber")
                && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["sourceSystemNumber"], "").ToString())
                )
            {
                midVo.sourceSystemNumber = dr["sourceSystemNumber"].ToString();
            }
            if (dtMain.Columns.Contains("billNumber")
            && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["billNumber"], "").ToString())
            )
            {
                midVo.billNo = dr["billNumber"].ToString();
            }
            if (dtMain.Columns.Contains("Company")
            && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["Company"], "").ToString())
            )
            {
                midVo.company = dr["Company"].ToString();
            }
            if (dtMain.Columns.Contains("bizDate")
            && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["bizDate"], "").ToString())
            )
            {
                // bizDate is sent as the numeric value from CommonFunc.GetTimeStamp, and
                // SavePaymentBill turns it back into a DateTime with
                // CommonFunc.ConvertTimeStampToDateTime.
                midVo.bizDate = CommonFunc.GetTimeStamp(Convert.ToDateTime(dr["bizDate"]));
            }
            if (dtMain.Columns.Contains("applyer")
            && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["applyer"], "").ToString())
            )
            {
                midVo.applyer = dr["applyer"].ToString();
            }
            if (dtMain.Columns.Contains("requestReason")
            && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["requestReason"], "").ToString())
            )
            {
                // The reason is cut with SubstringByByte to a limit of 500 before it is sent and
                // stored.
                midVo.requestReason = BaseFunc.SubstringByByte(dr["requestReason"].ToString(), 500);
            }
            if (dtMain.Columns.Contains("billStatus")
            && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["billStatus"], "").ToString())
            )
            {
                midVo.billStatus = dr["billStatus"].ToString();
            }
            if (dtMain.Columns.Contains("costCenter")
                && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["costCenter"], "").ToString())
                )
            {
                midVo.costCenter = dr["costCenter"].ToString();
            }

            // Holds the EntityID of the current reference row in the loop further down.
            int entityid = 0;
            // 获取子表信息
            DataRow[] drs = dtDetail.Select(string.Format("ParentID={0}", dr["ID"]));
            // Entry rows are those whose ParentID equals this header's ID. With none, entryItems
            // stays null and SavePaymentBill skips the entry records.
            if (drs != null && drs.Length > 0)
            {
                foreach (DataRow drde in drs)
                {
                    PayRequestBillMidEntryVO entryVo = new PayRequestBillMidEntryVO();
                    // Every entry starts with hasInvoice "0", and no column of the detail table
                    // changes it.
                    entryVo.hasInvoice = "0";
                    if (dtDetail.Columns.Contains("AsstActType")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["AsstActType"], "").ToString())
                    )
                    {
                        entryVo.asstActType = drde["AsstActType"].ToString();
                    }
                    if (dtDetail.Columns.Contains("AsstActNumber")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["AsstActNumber"], "").ToString())
                    )
                    {
                        entryVo.asstActNumber = drde["AsstActNumber"].ToString();
                    }
                    if (dtDetail.Columns.Contains("rentProjectType")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["rentProjectType"], "").ToString())
                    )
                    {
                        entryVo.rentProjectType = drde["rentProjectType"].ToString();
                    }
                    if (dtDetail.Columns.Contains("rentProjectTypeName")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["rentProjectTypeName"], "").ToString())
                    )
                    {
                        entryVo.rentProjectTypeName = drde["rentProjectTypeName"].ToString();
                    }
                    if (dtDetail.Columns.Contains("devProject")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["devProject"], "").ToString())
                    )
                    {
                        entryVo.devProject = drde["devProject"].ToString();
                    }
                    if (dtDetail.Columns.Contains("devProjectName")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["devProjectName"], "").ToString())
                    )
                    {
                        entryVo.devProjectName = drde["devProjectName"].ToString();
                    }
                    if (dtDetail.Columns.Contains("reqPayAmount")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["reqPayAmount"], "").ToString())
                    )
                    {
                        // Amounts go through Convert.ToDecimal, so a non-numeric text value throws
                        // and ends the conversion of all bills.
                        entryVo.reqPayAmount = Convert.ToDecimal(drde["reqPayAmount"]);
                    }
                    if (dtDetail.Columns.Contains("auditAmount")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["auditAmount"], "").ToString())
                    )
                    {
                        entryVo.auditAmount = Convert.ToDecimal(drde["auditAmount"]);
                    }
                    if (dtDetail.Columns.Contains("TaxRate")
                        && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["TaxRate"], "").ToString())
                        )
                    {
                        entryVo.taxRate = drde["TaxRate"].ToString();
                    }
                    if (dtDetail.Columns.Contains("settleType")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["settleType"], "").ToString())
                    )
                    {
                        entryVo.settleType = drde["settleType"].ToString();
                    }
                    if (dtDetail.Columns.Contains("settleTypeName")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["settleTypeName"], "").ToString())
                    )
                    {
                        entryVo.settleTypeName = drde["settleTypeName"].ToString();
                    }
                    // payDay
                    if (dtDetail.Columns.Contains("payDay"))
                    {
                        // An empty payDay falls back to the year-1799 default, which fails the >
                        // 1799 test, so the entry keeps payDay 0. Any real date after 1799 passes
                        // and is stored as its timestamp.
                        if (Convert.ToDateTime(BaseFunc.isEmpty(drde["payDay"], "1799-01-01")).Year > 1799)
                        {
                            entryVo.payDay = CommonFunc.GetTimeStamp(Convert.ToDateTime(drde["payDay"]));
                        }
                    }
                    if (dtDetail.Columns.Contains("oppAccount")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["oppAccount"], "").ToString())
                    )
                    {
                        entryVo.oppAccount = drde["oppAccount"].ToString();
                    }
                    if (dtDetail.Columns.Contains("oppAccountName")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["oppAccountName"], "").ToString())
                    )
                    {
                        entryVo.oppAccountName = drde["oppAccountName"].ToString();
                    }
                    if (dtDetail.Columns.Contains("Account")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["Account"], "").ToString())
                    )
                    {
                        entryVo.Account = drde["Account"].ToString();
                    }
                    if (dtDetail.Columns.Contains("AccountName")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["AccountName"], "").ToString())
                    )
                    {
                        entryVo.AccountName = drde["AccountName"].ToString();
                    }
                    if (dtDetail.Columns.Contains("asstActBank")
                        && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["asstActBank"], "").ToString())
                        )
                    {
                        entryVo.asstActBank = drde["asstActBank"].ToString();
                    }
                    if (dtDetail.Columns.Contains("asstActAccount")
                        && !string.IsNullOrEmpty(BaseFunc.isEmpty(drde["asstActAccount"], "").ToString())
                        )
                    {
                        entryVo.asstActAccount = drde["asstActAccount"].ToString();
                    }


                    lstEntryVo.Add(entryVo);
                }
                // The array is set only inside this branch, in the same order as the selected
                // detail rows.
                midVo.entryItems = lstEntryVo.ToArray();
            }

            BillDetail bd;
            // 传输的单据包含的具体单据id
            DataRow[] drRefs = dtRefs.Select(string.Format("ParentID={0}", dr["ID"]));
            // Reference rows are grouped by EntityID. The first row for an EntityID creates a
            // BillDetail, and later rows with the same EntityID are added to it with AddBills.
            if (drRefs != null && drRefs.Length > 0)
            {
                foreach (DataRow drRef in drRefs)
                {
                    if (dtRefs.Columns.Contains("EntityID")
                    && !string.IsNullOrEmpty(BaseFunc.isEmpty(drRef["EntityID"], "").ToString())
                    )
                    {
                        // Rows with no EntityID value are skipped. RefID must hold a number, while
                        // empty DetailEntityID and DetailRefID values become 0 through
                        // BaseFunc.isNull.
                        entityid = Convert.ToInt32(drRef["EntityID"]);
                        if (ret.htBillDetail.ContainsKey(entityid))
                        {
                            (ret.htBillDetail[entityid] as BillDetail).AddBills
                                (Convert.ToInt32(drRef["RefID"])
                                , Convert.ToInt32(BaseFunc.isNull(drRef["DetailEntityID"], 0))
                                , Convert.ToInt32(BaseFunc.isNull(drRef["DetailRefID"], 0))
                                );
                        }
                        else
                        {
                            // Example: reference rows with EntityID 5, 8, 5 give two BillDetail
                            // objects, and the one for 5 holds both of its RefIDs.
                            bd = new BillDetail
                                (entityid
                                , Convert.ToInt32(drRef["RefID"])
                                , Convert.ToInt32(BaseFunc.isNull(drRef["DetailEntityID"], 0))
                                , Convert.ToInt32(BaseFunc.isNull(drRef["DetailRefID"], 0))
                                );

                            // htBillDetail is the lookup by EntityID, and details keeps the same
                            // objects in first-seen order for SavePaymentBill to walk.
                            ret.htBillDetail[entityid] = bd;
                            ret.details.Add(bd);
                        }
                    }
                }
            }
            return ret;
        }



        /// <summary>
        /// 银企直连传输付款申请单
        /// </summary>
        /// <param name="PayBills"></param>
        /// <param name="htRst"></param>
        public void TransBill(List<PaymentBill> PayBills, ref Hashtable htRst)
        {
            // strMsg is reused across bills but is read only after a failed send, and a failed
            // send always sets it first.
            string strMsg = "";
            StringBuilder sb = new StringBuilder();
            // i counts the successful bills whose entities and SQL have not been flushed yet.
            int i = 0;
            string SCBillNo = "";
            Hashtable htResult = null;
            try
            {

                foreach (PaymentBill Bill in PayBills)
                {
                    // A bill without a sourceSystemNumber gets one from easCommonFun.getEASBillNo
                    // before sending. SavePaymentBill later uses that number to find and replace
                    // an earlier local record.
                    if (string.IsNullOrEmpty(Bill.easpaybill.sourceSystemNumber))
                    {
                        Bill.easpaybill.sourceSystemNumber = easCommonFun.getEASBillNo(
                             Context
                             , gdShareBillType.gdSharePushBillType.付款申请单同步
                             , Bill.easpaybill.company
                             , Bill.SourceNo);
                    }


                    // SavePaymentBill runs only after EAS accepts the bill, so a rejected bill
                    // leaves no local record and no SQL.
                    if (TransBill(Bill, ref strMsg, out SCBillNo))
                    {
                        // 传送成功后，将结果整理出来，并更新相关表
                        SavePaymentBill(Bill, SCBillNo, ref sb);
                        i++;
                        // The flush runs once 51 successes have piled up. Entity changes are saved
                        // through Context first, then the queued update statements run, and the
                        // buffer and counter start over.
                        if (i > 50)
                        {
                            Context.SaveChanges();
                            ShareCenter.Common.ExecData(Context, sb.ToString());
                            sb.Clear();
                            i = 0;
                        }
                        // The EASID reported back is the Id that EAS returned, also stored as
                        // billNumber in the local record.
                        htResult = new Hashtable();
                        htResult["EASID"] = SCBillNo;
                        htResult["SysNumber"] = Bill.easpaybill.sourceSystemNumber;
                        htResult["Status"] = true;
                        htRst[Bill.ID] = new KeyValuePair<bool, Hashtable>(true, htResult);
                    }
                    else
                    {
                        // A failure reports the EAS error text, and the loop goes on with the next
                        // bill.
                        htResult = new Hashtable();
                        htResult["ErrMsg"] = strMsg;
                        htResult["SysNumber"] = Bill.easpaybill.sourceSystemNumber;
                        htResult["Status"] = false;
                        htRst[Bill.ID] = new KeyValuePair<bool, Hashtable>(false, htResult);
                    }
                }
                // Sends the final partial batch; with no successes since the last flush, nothing
                // is saved here.
                if (i>0)
                {
                    Context.SaveChanges();
                    if (sb.Length>0)
                    {
                        ShareCenter.Common.ExecData(Context, sb.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining bills. Successes not yet flushed are still
                // saved and their sources flagged, so bills already sent keep their records.
                htRst[0] = string.Format("传输异常:{0}", ex.Message);
                if (i > 0)
                {
                    try
                    {
                        Context.SaveChanges();
                        if (sb.Length > 0)
                        {
                            ShareCenter.Common.ExecData(Context, sb.ToString());
                        }
                    }
                    catch (Exception exSave)
                    {
                        // A failing save inside the catch is appended to key 0 after a semicolon,
                        // so both messages reach the caller.
                        htRst[0] = string.Format("{0};{1}", htRst[0], exSave.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 传送付款申请单到EAS
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        protected bool TransBill(PaymentBill bill, ref string strMessage, out string SCBillNo)
        {
            // SCBillNo stays empty unless EAS returns errcode "0".
            SCBillNo = "";
            var rstDj = easCommonFun.SetPaymentBill(bill.easpaybill);
            // A response without data is reported by its own ToString text. A response with data
            // succeeds only on errcode "0", and any other code is reported as "[code]message".
            if (rstDj.data != null)
            {
                if (rstDj.data.errcode == "0")
                {
                    SCBillNo = rstDj.data.content.Id;
                    return true;
                }
                else
                {
                    strMessage = string.Format("[{0}]{1}", rstDj.data.errcode, rstDj.data.errmsg);
                    return false;
                }
            }
            else
            {
                strMessage = string.Format("{0}", rstDj.ToString());
                return false;

            }
        }

        /// <summary>
        /// 付款申请单传送EAS成功后，对源单据相关的数据进行记录
        /// </summary>
        /// <param name="payBill"></param>
        /// <param name="SCBillNo"></param>
        /// <param name="sb"></param>
        protected void SavePaymentBill(PaymentBill payBill, string SCBillNo, ref StringBuilder sb)
        {
            // 先删除原来的数据
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(Context, 2274666);


            // The first local record (entity 2274666) with the same sourceSystemNumber is deleted
            // before a new one is created, so resending a bill replaces that record instead of
            // adding another.
            EntityObject eo = factory.FindFirst("sourceSystemNumber={0}", new object[] { payBill.easpaybill.sourceSystemNumber });
            if (eo != null)
            {
                eo.Delete();
            }

            // 创建新的单据
            EntityObject eoMain = factory.CreateObject();

            // Null string fields are stored as empty strings through BaseFunc.isNull.
            eoMain.SetProperty("sourceSystemBillId", BaseFunc.isNull(payBill.easpaybill.sourceSystemBillId, ""));
            eoMain.SetProperty("sourceSystemNumber", BaseFunc.isNull(payBill.easpaybill.sourceSystemNumber,""));
            eoMain.SetProperty("sourceNo", BaseFunc.isNull(payBill.SourceNo,""));
            eoMain.SetProperty("billNumber", SCBillNo);
            eoMain.SetProperty("company", BaseFunc.isNull(payBill.easpaybill.company, ""));
            eoMain.SetProperty("applyer", BaseFunc.isNull(payBill.easpaybill.applyer, ""));
            // bizDate goes back from the timestamp form to a DateTime, undoing the conversion made
            // when the header row was read.
            eoMain.SetProperty("bizDate", CommonFunc.ConvertTimeStampToDateTime(payBill.easpaybill.bizDate));
            eoMain.SetProperty("requestReason", BaseFunc.isNull(payBill.easpaybill.requestReason, ""));
            eoMain.SetProperty("billStatus", BaseFunc.isNull(payBill.easpaybill.billStatus, ""));
            eoMain.SetProperty("creator", BaseFunc.isNull(payBill.easpaybill.creator, ""));
            // createTime comes from Toolkit.GetServerTime rather than the local clock, and
            // SysUserID is the current Context user.
            eoMain.SetProperty("createTime", Toolkit.GetServerTime(Context));
            eoMain.SetProperty("gdShareOrgSchemaID", _config.SchemeID);
            eoMain.SetProperty("SysUserID", Context.UserID);
            // The bill's own OrganizationID wins when it is positive; 0 or less falls back to the
            // scheme's organization from _config.
            eoMain.SetProperty("OrganizationID", payBill.OrgID > 0 ? payBill.OrgID : _config.SchecmOrgID);

            // Entry records go to entity 2274676, one per item in entryItems, and each is linked
            // to the new header through eoMain.PrimaryKeyValue.
            EntityObjectFactory MainFactory = EntityObjectFactory.GetInstance(Context, 2274676);

            if (payBill.easpaybill.entryItems != null)
            {
                foreach (var entryVo in payBill.easpaybill.entryItems)
                {


                    EntityObject eoDetail = MainFactory.CreateObject();
                    eoDetail.SetProperty("gdSharePaymentBillID", eoMain.PrimaryKeyValue);

                    eoDetail.SetProperty("AsstActType", BaseFunc.isEmpty(entryVo.asstActType, ""));
                    eoDetail.SetProperty("AsstActNumber", BaseFunc.isEmpty(entryVo.asstActNumber, ""));

                    eoDetail.SetProperty("rentProjectType", BaseFunc.isEmpty(entryVo.rentProjectType, ""));
                    eoDetail.SetProperty("devProject", BaseFunc.isEmpty(entryVo.devProject, ""));
                    eoDetail.SetProperty("rentProjectTypeName", BaseFunc.isEmpty(entryVo.rentProjectTypeName, ""));
                    eoDetail.SetProperty("devProjectName", BaseFunc.isEmpty(entryVo.devProjectName, ""));
                    // Amounts are stored through BaseFunc.isEmpty with a default of 0M.
                    eoDetail.SetProperty("reqPayAmount", BaseFunc.isEmpty(entryVo.reqPayAmount, 0M));

                    eoDetail.SetProperty("auditAmount", BaseFunc.isEmpty(entryVo.auditAmount, 0M));

                    eoDetail.SetProperty("settleType", BaseFunc.isEmpty(entryVo.settleType, ""));
                    eoDetail.SetProperty("settleTypeName", BaseFunc.isEmpty(entryVo.settleTypeName, ""));
                    // payDay is converted back from its timestamp form; an entry whose payDay
                    // stayed 0 passes 0 to ConvertTimeStampToDateTime.
                    eoDetail.SetProperty("payDay", CommonFunc.ConvertTimeStampToDateTime(entryVo.payDay));
                    eoDetail.SetProperty("oppAccount", BaseFunc.isEmpty(entryVo.oppAccount, ""));
                    eoDetail.SetProperty("Account", BaseFunc.isEmpty(entryVo.Account, ""));

                    eoDetail.SetProperty("oppAccountName", BaseFunc.isEmpty(entryVo.oppAccountName, ""));
                    eoDetail.SetProperty("AccountName", BaseFunc.isEmpty(entryVo.AccountName, ""));
                    eoDetail.SetProperty("asstActBank", BaseFunc.isEmpty(entryVo.asstActBank, ""));
                    eoDetail.SetProperty("asstActAccount", BaseFunc.isEmpty(entryVo.asstActAccount, ""));
                    // taxRate is a string on the VO but is passed here with a decimal default of
                    // 0M.
                    eoDetail.SetProperty("TaxRate", BaseFunc.isEmpty(entryVo.taxRate, 0M));


                }
            }


            // Reference records go to entity 2274667, one per item in each BillDetail's LstBillID,
            // and each carries the source EntityID, RefID and the optional detail IDs.
            EntityObjectFactory detailFactory = EntityObjectFactory.GetInstance(Context, 2274667);
            if (payBill.details != null)
            {
                foreach (var detail in payBill.details)
                {
                    // recordIds limits the update SQL to one set of statements per source bill
                    // within this EntityID, even when several detail lines point at the same bill.
                    List<int> recordIds = new List<int>();
                    foreach (var deID in detail.LstBillID)
                    {
                        var eoDetail = detailFactory.CreateObject();
                        eoDetail.SetProperty("EntityID", detail.EntityID);
                        eoDetail.SetProperty("RefID", deID.BillID);
                        eoDetail.SetProperty("gdSharePaymentBillID", eoMain.PrimaryKeyValue);

                        eoDetail.SetProperty("DetailEntityID", deID.DetailEntityID);
                        eoDetail.SetProperty("DetailRefID", deID.DetailBillID);

                        // Example: a LstBillID holding BillID 7 twice with different DetailBillID
                        // values writes two reference records but queues the isTrans update for
                        // bill 7 only once. The statements are only queued in sb, and TransBill
                        // runs them after saving Context.
                        if (!recordIds.Contains(deID.BillID))
                        {
                            recordIds.Add(deID.BillID);
                            // 这里暂时只需要更新最主要的
                            sb.AppendLine(string.Format(" update {0} set isTrans=1 where id={1}"
                                , easCommonFun.GetTableName(detail.EntityID), deID.BillID));
                            // When BaseFunc.IsSplitTable reports that the entity uses year-split
                            // tables, it fills curYear. The same flag is then also set in the
                            // table with the "_PrevYear" suffix and in the one suffixed with that
                            // year.
                            int PrevYear = 0;
                            int curYear = 0;
                            if (BaseFunc.IsSplitTable(Context, detail.EntityID, ref PrevYear, ref curYear))
                            {
                                sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}"
                                    , easCommonFun.GetTableName(detail.EntityID) + "_PrevYear", deID.BillID));
                                sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}"
                                    , easCommonFun.GetTableName(detail.EntityID) + "_" + curYear, deID.BillID));
                            }
                        }
                    }
                }
            }

        }
    }

    /// <summary>
    /// 付款申请单中间vo
    /// </summary>
    [Serializable]
    public class PayRequestBillMidVO : easBaseBill
    {
        /// <summary>
        /// Sets sourceBillType by default; getPaymentBillsFromDT later replaces it with its own
        /// value.
        /// </summary>
        public PayRequestBillMidVO()
        {
            sourceBillType = "付款申请单";
        }

        #region 主属性


        /// <summary>
        /// 申请原因
        /// </summary>
        public string requestReason { get; set; }
        /// <summary>
        /// 成本中心
        /// </summary>
        public string costCenter { get; set; }
        /// <summary>
        /// 是否有合同 ，付款申请单默认传输0，是否有合同EAS分2种值，是或者否下拉框；
        /// 对应付款申请单的hasContract
        /// </summary>
        public string hasContract { get; set; }
        /// <summary>
        /// 合同编码，以hasContract值是否为1有值关系，前端字段hasContract这里因为都是0，这里应该是必须为空
        /// </summary>
        public string contractNum { get; set; }
        /// <summary>
        /// 汇率，在付款申请单里没有找到相应的项目，此处现暂时默认1，其它单据传汇率，EAS要求传一个值（不传无法反馈是否可以报账）
        /// （可以直接统一传1）
        /// </summary>
        public string exchangeRate { get; set; }
        /// <summary>
        /// 申请人
        /// </summary>
        public string applyer { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string createTime { get; set; }



        /// <summary>
        /// Stays null when a bill has no entry rows, and ToString then leaves it out of the JSON.
        /// </summary>
        public PayRequestBillMidEntryVO[] entryItems { get; set; }
        #endregion

        #region object members

        /// <summary>
        /// 需要覆盖功能名
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // ToString returns the VO as indented JSON, with null properties omitted.
            var jsonSetting = new JsonSerializerSettings();
            // 忽略nullreference
            jsonSetting.NullValueHandling = NullValueHandling.Ignore;
            // Entry properties marked JsonIgnore, such as the *Name fields, are also left out of
            // this JSON. Those fields are kept for the local records that SavePaymentBill writes.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, jsonSetting);
        }
        #endregion
    }

    /// <summary>
    /// 付款申请单明细Vo
    /// </summary>
    [Serializable]
    public class PayRequestBillMidEntryVO
    {
        /// <summary>
        /// Every property starts at its type default except receiptType, which has its own initial
        /// value.
        /// </summary>
        public PayRequestBillMidEntryVO()
        {
        }


        /// <summary>
        /// 辅助账类型编码
        /// </summary>
        public string asstActType { get; set; }
        /// <summary>
        /// 辅助账类型的编号,2个数值之一，在处理流程时写死即可
        /// </summary>
        public string asstActNumber { get; set; }
        /// <summary>
        /// 项目号
        /// </summary>
        public string devProject { get; set; }

        /// <summary>
        /// 项目名称
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string devProjectName { get; set; }
        /// <summary>
        /// 类型 对应的是基础资料里的【项目类型】
        /// </summary>
        public string saleProjectType { get; set; }
        /// <summary>
        /// 类型名称
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string saleProjectTypeName { get; set; }
        /// <summary>
        /// 付款金额
        /// </summary>
        public decimal reqPayAmount { get; set; }
        /// <summary>
        /// 本次申请付款金额
        /// </summary>
        public decimal auditAmount { get; set; }
        /// <summary>
        /// 付款方式
        /// </summary>
        public string settleType { get; set; }
        /// <summary>
        /// 付款方式
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string settleTypeName { get; set; }
        /// <summary>
        /// 计划付款日期 8位YYYYMMDD
        /// </summary>
        public long payDay { get; set; }
        /// <summary>
        /// 对方账户编码
        /// </summary>
        public string oppAccount { get; set; }
        /// <summary>
        ///对方账户名称
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string oppAccountName { get; set; }

        /// <summary>
        /// 出纳账户编码
        /// </summary>
        public string Account { get; set; }
        /// <summary>
        /// 出纳账户名称
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string AccountName { get; set; }
        /// <summary>
        /// 收款账户开户金额
        /// </summary>
        public string asstActBank { get; set; }


        /// <summary>
        /// 收款账户账号
        /// </summary>
        public string asstActAccount { get; set; }

        #region new fields 2017-5-15


        /// <summary>
        /// 应对应 "receiptType":"receipt_special",//发票类型：增票 普票，横幅
        /// expenseType:{//初审通过-系统内报销单必传:发票类型
        ///•"id":"Unitrans.E7.Busi.EXP.msg.exp.expenseType.receipt_paper"//普票
        ///•"id":"Unitrans.E7.Busi.EXP.msg.exp.expenseType.receipt_special"//增票
        /// }
        /// </summary>
        public string receiptType { get { return _receipttype; } set { _receipttype = value; } }
        /// <summary>
        /// receiptType starts as "普票" through this backing field, and nothing in
        /// getPaymentBillsFromDT sets it.
        /// </summary>
        private string _receipttype = "普票";
        /// <summary>
        /// 成本中心
        /// </summary>
        public string costCenter { get; set; }
        /// <summary>
        /// 是否有发票
        /// </summary>
        public string hasInvoice { get; set; }

        /// <summary>
        /// 价税分摊
        /// </summary>
        public string splitTaxPrice { get; set; }

        /// <summary>
        /// 税率
        /// </summary>
        public string taxRate { get; set; }
        /// <summary>
        /// 税额
        /// </summary>
        public string taxAmount { get; set; }
        /// <summary>
        /// 不含税金额
        /// </summary>
        public string amountWithoutTax { get; set; }

        /// <summary>
        /// 费用支付类型，当expenseType为expense_special时，为必传，有效值：公司费用_现金支付；公司费用_对公支付；公司费用_信用卡支付
        /// </summary>
        public string payType { get; set; }

        /// <summary>
        /// 房产类型
        /// </summary>
        public string houseType { get; set; }

        /// <summary>
        /// 房产类型对外集团编码
        /// </summary>
        public string innerUnit { get; set; }

        /// <summary>
        /// 收款项目类型
        /// </summary>
        public string rentProjectType { get; set; }
        /// <summary>
        /// 收款项目类型
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string rentProjectTypeName { get; set; }
        #endregion
    }
}
