/*
 * Converts a DataSet of receivable bills into transfer objects, sends each one to the remote
 * system through easCommonFun.SetRecBill, and records the outcome locally. TransRecBill checks the
 * scheme and the input, sets _config and the dtMain/dtDetail/dtRefs fields, then calls
 * getRecBillsFromDT, which reads those fields and so must run after them. TransBill over a list
 * sends each bill. The RecBill overload decides, from _config.isTransSplit, the two amounts and
 * the bill's earlier TransType, whether to send one bill or separate receivable and late-fee
 * halves. The ReceivingBillMidVO overload makes the remote call. Bills that succeed are stored by
 * SaveRecBill, which adds isTrans update statements to a shared StringBuilder; the caller runs
 * these after Context.SaveChanges in batches, and results are returned in a Hashtable keyed by
 * bill ID.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Data;
using System.Collections;
using System.Linq;

using Jallevex.DAL;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.GDEAS;

namespace Jallevex.ExtendPort.Data.GDEAS
{
    /// <summary>
    /// Context, _config, dtMain, dtDetail and dtRefs are not declared in this class; they come from
    /// gsShareTransDataBase and carry state between the methods below.
    /// </summary>
    class RecTransData : gsShareTransDataBase
    {
        /// <summary>
        /// 传送应收单
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="SchemeID"></param>
        /// <returns></returns>
        public Hashtable TransRecBill(DataSet ds, int SchemeID)
        {
            // An error that stops the whole call is stored under key 0. TransBill adds one result
            // per bill under that bill's ID.
            Hashtable htRst = new Hashtable();
            try
            {
                // The upload scheme is looked up by SchemeID; if none is found, the call returns
                // only a message under key 0 and reads no data.
                EntityObject eo = EntityObjectFactory.GetInstance(Context, 2274636).FindObject(SchemeID);
                if (eo == null) { htRst[0] = "上传方案无效"; return htRst; }
                // A null DataSet, or one with no tables, is rejected before any table is read.
                if (ds == null || ds.Tables.Count < 1) { htRst[0] = "数据包参数异常"; return htRst; }

                // A new config is built on each call and holds a clone of the context plus the
                // scheme. Later steps read isTransSplit, RecBillTypeLateFee, SchemeID and
                // SchecmOrgID from this object.
                _config = new ShareEasConfigBase();
                _config._objContext = this.Context.Clone();
                _config.eoSheme = eo;

                // The table order is fixed: table 0 holds the main bill rows, table 1 the detail
                // lines and table 2 the reference rows. Both child tables are linked to a main row
                // through ParentID.
                dtMain = ds.Tables[0];
                dtDetail = ds.Tables[1];
                dtRefs = ds.Tables[2];

                List<RecBill> bills = getRecBillsFromDT();
                if (bills == null || bills.Count == 0) { htRst[0] = "没有需要传送的数据"; return htRst; }

                // TransBill adds entries to the same Hashtable instance, so the per-bill results
                // reach the caller through htRst.
                TransBill(bills, ref htRst);
            }
            catch (Exception ex)
            {
                // Only exceptions raised outside the batch loop land here, such as a failed scheme
                // lookup or a row value that will not convert. The message replaces anything
                // stored under key 0.
                htRst[0] = ex.Message;
            }
            return htRst;
        }

        /// <summary>
        /// 数据包转换为应收单传送数据
        /// </summary>
        /// <returns></returns>
        protected List<RecBill> getRecBillsFromDT()
        {
            // Returns null, not an empty list, when there are no main rows; TransRecBill treats
            // both cases as nothing to send.
            if (dtMain == null || dtMain.Rows.Count == 0) { return null; }
            List<RecBill> bills = new List<RecBill>();
            foreach (DataRow dr in dtMain.Rows)
            {
                // Each main row produces exactly one RecBill, in row order, so the send order
                // follows the DataTable.
                bills.Add(getRecBillsFromDT(dr));
            }
            return bills;
        }

        /// <summary>
        /// 数据包转换到传送对象
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        protected RecBill getRecBillsFromDT(DataRow dr)
        {
            // Builds one bill from a main row: first the header fields, then the detail entries
            // whose ParentID equals the row ID, then the reference rows grouped by EntityID.
            RecBill bill = new RecBill();
            ReceivingBillMidVO easrecbill = new ReceivingBillMidVO();
            List<ReceivingBillMidEntryVO> lstDetails = new List<ReceivingBillMidEntryVO>();
            Hashtable htBillDetail = new Hashtable();

            // The header object and the lookup table are attached to the bill before they are
            // filled, so the assignments below show through bill.
            bill.easrecbill = easrecbill;
            bill.htBillDetail = htBillDetail;
            bill.ID = Convert.ToInt32(dr["ID"]);
            bill.OrgID = Convert.ToInt32(dr["OrganizationID"]);
            // Each optional column is copied only when the table has that column and the cell,
            // passed through BaseFunc.isEmpty with an empty-string fallback, gives non-empty text.
            // Otherwise the property keeps its default.
            if (dtMain.Columns.Contains("SourceNo") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["SourceNo"], "").ToString()))
                bill.SourceNo = dr["SourceNo"].ToString();
            if (dtMain.Columns.Contains("TransType"))
                bill.TransType = (easCommonFun.gdShareTransType)dr["TransType"];
            // The source bill type is a fixed text and does not depend on the row.
            easrecbill.sourceBillType = "收款单";
            if (dtMain.Columns.Contains("sourceSystemBillId") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["sourceSystemBillId"], "").ToString()))
                easrecbill.sourceSystemBillId = dr["sourceSystemBillId"].ToString();
            if (dtMain.Columns.Contains("sourceSystemNumber") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["sourceSystemNumber"], "").ToString()))
                easrecbill.sourceSystemNumber = dr["sourceSystemNumber"].ToString();
            if (dtMain.Columns.Contains("Company") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["Company"], "").ToString()))
                easrecbill.company = dr["Company"].ToString();
            if (dtMain.Columns.Contains("bizDate"))
            {
                // An empty bizDate falls back to a year-1799 sentinel. Only a later year is
                // converted to a timestamp, so an empty cell leaves bizDate at its default.
                DateTime dt = Convert.ToDateTime(BaseFunc.isEmpty(dr["bizDate"], "1799-01-01"));
                if (dt.Year > 1799)
                    easrecbill.bizDate = CommonFunc.GetTimeStamp(Convert.ToDateTime(dr["bizDate"]));
            }
            if (dtMain.Columns.Contains("recBillType") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["recBillType"], "").ToString()))
                easrecbill.recBillType = dr["recBillType"].ToString();
            if (dtMain.Columns.Contains("payeeAccountBank") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["payeeAccountBank"], "").ToString()))
                easrecbill.payeeAccountBank = dr["payeeAccountBank"].ToString();
            if (dtMain.Columns.Contains("payeeAccount") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["payeeAccount"], "").ToString()))
                easrecbill.payeeAccount = dr["payeeAccount"].ToString();
            if (dtMain.Columns.Contains("actRecAmt"))
            {
                // Unlike the text columns, actRecAmt and lateFee have no fallback, so DBNull in
                // either cell makes Convert.ToDecimal throw.
                easrecbill.actRecAmt = Convert.ToDecimal(dr["actRecAmt"]);
                if (dtMain.Columns.Contains("lateFee"))
                {
                    easrecbill.LateFee = Convert.ToDecimal(dr["lateFee"]);
                    // ShouldAmount is the received total minus the late fee. Example: actRecAmt
                    // 1000 with lateFee 30 gives ShouldAmount 970 and LateFee 30. These two values
                    // decide whether TransBill splits the bill.
                    easrecbill.ShouldAmount = Convert.ToDecimal(dr["actRecAmt"]) - Convert.ToDecimal(dr["lateFee"]);
                }
                else
                {
                    // With no lateFee column, the whole total counts as the receivable part and
                    // LateFee keeps its default.
                    easrecbill.ShouldAmount = easrecbill.actRecAmt;
                }
            }
            if (dtMain.Columns.Contains("payerType") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["payerType"], "").ToString()))
                easrecbill.payerType = dr["payerType"].ToString();
            if (dtMain.Columns.Contains("payerNumber") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["payerNumber"], "").ToString()))
                easrecbill.payerNumber = dr["payerNumber"].ToString();
            if (dtMain.Columns.Contains("remark") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["remark"], "").ToString()))
                easrecbill.remark = BaseFunc.SubstringByByte(dr["remark"].ToString(), 500);
            if (dtMain.Columns.Contains("bMerge"))
            {
                // isMerge becomes false when the column is missing or the cell is empty.
                easrecbill.isMerge = Convert.ToBoolean(BaseFunc.isEmpty(dr["bMerge"], false));
            }
            else
            {
                easrecbill.isMerge = false;
            }
            if (dtMain.Columns.Contains("Description") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["Description"], "").ToString()))
            {
                easrecbill.Description = dr["Description"].ToString();
                // skremark, limited to 500 by SubstringByByte, is copied from Description only for
                // bills that are not merged. Merged bills keep Description but get no skremark.
                if (!easrecbill.isMerge)
                    easrecbill.skremark = BaseFunc.SubstringByByte(easrecbill.Description, 500);
            }
            if (dtMain.Columns.Contains("settleType") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["settleType"], "").ToString()))
                easrecbill.settleType = dr["settleType"].ToString();
            if (dtMain.Columns.Contains("settleTypeName") && !string.IsNullOrEmpty(BaseFunc.isEmpty(dr["settleTypeName"], "").ToString()))
                easrecbill.settleTypeName = dr["settleTypeName"].ToString();//结算方式名称
            // EntityID is the grouping key for reference rows and is reused on each pass of the
            // loop below.
            int EntityID = 0;
            // Builds a DataTable.Select filter from the main row ID. When no detail row matches,
            // entryItems stays unset; getReceivingBillMidVOCopy and SaveRecBill both test for
            // null.
            DataRow[] drDetails = dtDetail.Select(String.Format("ParentID={0}", dr["ID"]));
            if (drDetails != null && drDetails.Length > 0)
            {
                foreach (DataRow drDetail in drDetails)
                {
                    ReceivingBillMidEntryVO easrecbillItem = new ReceivingBillMidEntryVO();
                    #region 转换
                    if (dtDetail.Columns.Contains("devProject") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["devProject"], "").ToString()))
                        easrecbillItem.devProject = drDetail["devProject"].ToString();
                    if (dtDetail.Columns.Contains("devProjectName") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["devProjectName"], "").ToString()))
                        easrecbillItem.devProjectName = drDetail["devProjectName"].ToString();
                    if (dtDetail.Columns.Contains("rentProjectType") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["rentProjectType"], "").ToString()))
                        easrecbillItem.rentProjectType = drDetail["rentProjectType"].ToString();
                    if (dtDetail.Columns.Contains("rentProjectTypeName") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["rentProjectTypeName"], "").ToString()))
                        easrecbillItem.rentProjectTypeName = drDetail["rentProjectTypeName"].ToString();

                    if (dtDetail.Columns.Contains("saleProjectType") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["saleProjectType"], "").ToString()))
                        easrecbillItem.saleProjectType = drDetail["saleProjectType"].ToString();
                    if (dtDetail.Columns.Contains("saleProjectTypeName") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["saleProjectTypeName"], "").ToString()))
                        easrecbillItem.saleProjectTypeName = drDetail["saleProjectTypeName"].ToString();
                    if (dtDetail.Columns.Contains("leader") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["leader"], "").ToString()))
                        easrecbillItem.leader = drDetail["leader"].ToString();
                    if (dtDetail.Columns.Contains("amount"))
                        easrecbillItem.amount = Convert.ToDecimal(BaseFunc.isEmpty(drDetail["amount"], decimal.Zero));
                    if (dtDetail.Columns.Contains("taxRate") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["taxRate"], "").ToString()))
                        easrecbillItem.taxRate = drDetail["taxRate"].ToString();
                    if (dtDetail.Columns.Contains("oppAccount") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["oppAccount"], "").ToString()))
                        easrecbillItem.oppAccount = drDetail["oppAccount"].ToString();
                    if (dtDetail.Columns.Contains("oppAccountName") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["oppAccountName"], "").ToString()))
                        easrecbillItem.oppAccountName = drDetail["oppAccountName"].ToString();
                    if (dtDetail.Columns.Contains("expenseItem") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["expenseItem"], "").ToString()))
                        easrecbillItem.expenseItem = drDetail["expenseItem"].ToString();
                    if (dtDetail.Columns.Contains("expenseItemName") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drDetail["expenseItemName"], "").ToString()))
                        easrecbillItem.expenseItemName = drDetail["expenseItemName"].ToString();
                    // isLateFee sorts each entry into one half of a split bill;
                    // getReceivingBillMidVOCopy keeps only the entries whose flag matches the half
                    // it builds.
                    if (dtDetail.Columns.Contains("isLateFee"))
                        easrecbillItem.isLateFee = Convert.ToBoolean(BaseFunc.isEmpty(drDetail["isLateFee"], false));
                    else
                        easrecbillItem.isLateFee = false;
                    #endregion
                    lstDetails.Add(easrecbillItem);
                }

                // entryItems is assigned only when at least one detail row exists.
                easrecbill.entryItems = lstDetails.ToArray();
            }
            //只有导入部分有ref表的 其他类型的单据都没有ref表
            DataRow[] drRefs = dtRefs.Select(String.Format("ParentID={0}", dr["ID"]));
            if (drRefs != null && drRefs.Length > 0)
            {
                foreach (DataRow drRef in drRefs)
                {
                    // Reference rows without an EntityID are skipped. RefID has no fallback and
                    // must hold a value.
                    if (dtRefs.Columns.Contains("EntityID") && !string.IsNullOrEmpty(BaseFunc.isEmpty(drRef["EntityID"], "").ToString()))
                    {
                        EntityID = Convert.ToInt32(drRef["EntityID"]);
                        // Rows with the same EntityID are merged into one BillDetail through
                        // AddBills. An empty DetailEntityID or DetailRefID becomes 0 through
                        // BaseFunc.isNull.
                        if (bill.htBillDetail.ContainsKey(EntityID))
                        {
                            (bill.htBillDetail[EntityID] as BillDetail).AddBills(Convert.ToInt32(drRef["RefID"]),
                                Convert.ToInt32(BaseFunc.isNull(drRef["DetailEntityID"], 0)),
                                Convert.ToInt32(BaseFunc.isNull(drRef["DetailRefID"], 0))
                                );
                        }
                        else
                        {
                            // The first row for an EntityID creates the group.
                            BillDetail det = new BillDetail(EntityID, Convert.ToInt32(drRef["RefID"]),
                                Convert.ToInt32(BaseFunc.isNull(drRef["DetailEntityID"], 0)),
                                Convert.ToInt32(BaseFunc.isNull(drRef["DetailRefID"], 0)));
                            // The group goes into htBillDetail so later rows can find it, and into
                            // details, the ordered list that SaveRecBill walks.
                            bill.htBillDetail[EntityID] = det;
                            bill.details.Add(det);
                        }
                    }
                }
            }
            return bill;
        }

        /// <summary>
        /// 传送应收单
        /// </summary>
        /// <param name="RecBills"></param>
        /// <param name="htRst"></param>
        public void TransBill(List<RecBill> RecBills, ref Hashtable htRst)
        {
            // Sends each bill, records a result per bill, and commits stored records together with
            // the queued update statements in batches.
            string strMessage = "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // TransCount counts successful bills saved since the last commit, not all bills.
            int TransCount = 0;
            string SCBillNo = "";
            Hashtable htItem = null;
            try
            {
                foreach (RecBill bill in RecBills)
                {
                    // The message is reset for each bill so that errors from one bill do not carry
                    // over into the next bill's result.
                    strMessage = "";
                    //没有旧单号的才生成新的，否则认定为旧单重传
                    if (string.IsNullOrEmpty(bill.easrecbill.sourceSystemNumber))
                        bill.easrecbill.sourceSystemNumber = easCommonFun.getEASBillNo(Context, gdShareBillType.gdSharePushBillType.RecBill, bill.easrecbill.company, bill.SourceNo);
                    // TransType is copied because the overload takes it by ref and overwrites it
                    // with the new state. bill.TransType is left unchanged, and the updated value
                    // is the one saved and reported.
                    var TransType = bill.TransType;
                    if (TransBill(bill, ref strMessage, out SCBillNo, ref TransType))
                    {
                        // The record is stored before the counter goes up, so every counted bill
                        // has pending changes for the next commit.
                        SaveRecBill(bill, ref SCBillNo, TransType, ref sb);
                        TransCount++;
                        // A commit happens once the count passes 50, that is after 51 successes.
                        // Example: 120 successful bills commit after the 51st and the 102nd, and
                        // the last 18 are committed after the loop.
                        if (TransCount > 50)
                        {
                            // SaveChanges runs before ExecData, so the entity records are written
                            // before the isTrans updates. The builder is cleared so those
                            // statements do not run twice.
                            Context.SaveChanges();//这时才是批量提交到数据库
                            Jallevex.ExtendPort.Data.ShareCenter.Common.ExecData(Context, sb.ToString());
                            sb.Clear();
                            TransCount = 0;
                        }
                        htItem = new Hashtable();
                        // EASID holds the remote ID or IDs. After a split send or a resend, this
                        // can be several IDs joined by ";".
                        htItem["EASID"] = SCBillNo;
                        htItem["SysNumber"] = bill.easrecbill.sourceSystemNumber;
                        htItem["Status"] = true;
                        htItem["TransType"] = (int)TransType;
                        htItem["ErrMsg"] = strMessage;
                        // The bool in the pair matches Status, so callers can test success without
                        // opening the inner table.
                        htRst[bill.ID] = new KeyValuePair<bool, Hashtable>(true, htItem);
                    }
                    else
                    {
                        // A failed bill gets no EASID or TransType, and nothing is stored locally
                        // for it.
                        htItem = new Hashtable();
                        htItem["ErrMsg"] = strMessage;
                        htItem["SysNumber"] = bill.easrecbill.sourceSystemNumber;
                        htItem["Status"] = false;
                        htRst[bill.ID] = new KeyValuePair<bool, Hashtable>(false, htItem);
                    }
                }
                // Commits the last partial batch. ExecData runs only when statements were queued;
                // SaveRecBill adds none for a record that already exists.
                if (TransCount > 0)
                {
                    Context.SaveChanges();//这时才是批量提交到数据库
                    if (sb.Length > 0)
                        Jallevex.ExtendPort.Data.ShareCenter.Common.ExecData(Context, sb.ToString());
                }
            }
            catch (Exception ex)
            {
                // An exception here stops all remaining bills. Results already stored stay in the
                // table, and the entity changes and update statements of the current batch are
                // still committed so that bills already sent keep their records.
                htRst[0] = String.Format("传输异常:{0}", ex.Message);
                // If no successful bill is waiting for a commit, the catch block saves nothing.
                if (TransCount > 0)
                {
                    try
                    {
                        Context.SaveChanges();
                        if (sb.Length > 0)
                            Jallevex.ExtendPort.Data.ShareCenter.Common.ExecData(Context, sb.ToString());
                    }
                    catch (Exception exSave)
                    {
                        // A second failure during the save is appended to the first message so
                        // that both reach the caller.
                        htRst[0] = String.Format("{0};{1}", htRst[0], exSave.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 获取应收单应收/滞纳金拆分等量数据对象
        /// </summary>
        /// <param name="Sourcebill"></param>
        /// <param name="isLateFee">滞纳金数据</param>
        /// <returns></returns>
        private ReceivingBillMidVO getReceivingBillMidVOCopy(ReceivingBillMidVO Sourcebill, bool isLateFee)
        {
            // Builds one half of a split bill from a clone of the source. The suffix _1 marks the
            // receivable half and _2 the late-fee half, so each half has its own IDs. Example:
            // number R100 becomes R100_1 and R100_2.
            ReceivingBillMidVO outBill = Sourcebill.Clone();
            if (!isLateFee)
            {//应收数据
                outBill.sourceSystemBillId = String.Format("{0}_1", Sourcebill.sourceSystemBillId);
                outBill.sourceSystemNumber = String.Format("{0}_1", Sourcebill.sourceSystemNumber);
                // The receivable half carries only ShouldAmount as its received amount.
                outBill.actRecAmt = Sourcebill.ShouldAmount;
            }
            else
            {//滞纳金数据
                outBill.sourceSystemBillId = String.Format("{0}_2", Sourcebill.sourceSystemBillId);
                outBill.sourceSystemNumber = String.Format("{0}_2", Sourcebill.sourceSystemNumber);
                // The late-fee half uses the late-fee bill type from the config and carries only
                // LateFee as its amount.
                outBill.recBillType = _config.RecBillTypeLateFee;
                outBill.actRecAmt = Sourcebill.LateFee;
            }
            // Works on a new list, so filtering does not change the source's entryItems array. A
            // null array gives an empty entry list.
            var tmpList = Sourcebill.entryItems == null ? new List<ReceivingBillMidEntryVO>() : Sourcebill.entryItems.ToList();
            // The loop runs backwards so that RemoveAt does not shift entries still to be checked.
            // Example: flags [false, true, false] with isLateFee false keep the first and third
            // entries.
            for (int iRow = tmpList.Count; iRow > 0; iRow--)
            {
                if (tmpList[iRow - 1].isLateFee != isLateFee)
                {
                    tmpList.RemoveAt(iRow - 1);
                }
            }

            outBill.entryItems = tmpList.ToArray();

            return outBill;
        }

        /// <summary>
        /// 传送单据
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        protected bool TransBill(RecBill bill, ref string strMessage, out string SCBillNo, ref easCommonFun.gdShareTransType TransType)
        {
            // Returns true when at least one send made now succeeds, and sets TransType to the
            // combined state of the bill.
            bool bRtn = false;
            SCBillNo = "";
            // No split happens when splitting is off or when either part is zero, because then
            // only one part holds an amount. Example: ShouldAmount 0 with LateFee 30 is sent once,
            // as a late-fee bill.
            if (!_config.isTransSplit || bill.easrecbill.ShouldAmount == decimal.Zero || bill.easrecbill.LateFee == decimal.Zero)
            {//不启用拆分或者只有一条内容的数据
                if (bill.easrecbill.ShouldAmount == decimal.Zero)
                {//有些客户没有滞纳金，却在数据中给了滞纳金类型
                    bill.easrecbill.recBillType = _config.RecBillTypeLateFee;
                }

                // The whole bill is sent under its own IDs, with no _1 or _2 suffix.
                bRtn = TransBill(bill.easrecbill, ref strMessage, out SCBillNo);

                // On this path the incoming TransType is not read. The result is AllSuccess or
                // None, depending only on this single send.
                if (bRtn)
                    TransType = easCommonFun.gdShareTransType.AllSuccess;
                else
                    TransType = easCommonFun.gdShareTransType.None;
            }
            else
            {//拆分
                SCBillNo = "";
                ReceivingBillMidVO outBill = null, Lda = null;
                bool bShouldRst = false, bLateFeeRst = false;

                // Chooses the halves from the earlier state. ShouldSuccess sends only the late-fee
                // half, LateFeeSuccess sends only the receivable half, AllSuccess is refused, and
                // any other state sends both.
                switch (TransType)
                {
                    case easCommonFun.gdShareTransType.ShouldSuccess:
                        // A half whose amount is zero counts as already done and is never sent.
                        if (bill.easrecbill.LateFee != decimal.Zero)
                        {
                            Lda = getReceivingBillMidVOCopy(bill.easrecbill, true);
                        }
                        else
                        {
                            bLateFeeRst = true;
                        }
                        bShouldRst = true;
                        break;
                    case easCommonFun.gdShareTransType.LateFeeSuccess:
                        if (bill.easrecbill.ShouldAmount != decimal.Zero)
                        {
                            outBill = getReceivingBillMidVOCopy(bill.easrecbill, false);
                        }
                        else
                        {
                            bShouldRst = true;
                        }
                        bLateFeeRst = true;
                        break;
                    case easCommonFun.gdShareTransType.AllSuccess:
                        // The refusal returns false and leaves TransType unchanged, so the caller
                        // records a failure and saves nothing.
                        strMessage = "单据为已全部传送状态，不允许重复传送;";
                        return false;
                    default:
                        // For a bill with no earlier success, both halves are built when their
                        // amounts are non-zero.
                        if (bill.easrecbill.ShouldAmount != decimal.Zero)
                        {
                            outBill = getReceivingBillMidVOCopy(bill.easrecbill, false);
                        }
                        else
                        {
                            bShouldRst = true;
                        }
                        if (bill.easrecbill.LateFee != decimal.Zero)
                        {
                            Lda = getReceivingBillMidVOCopy(bill.easrecbill, true);
                        }
                        else
                        {
                            bLateFeeRst = true;
                        }
                        break;
                }

                // SCBillTempNo receives the remote ID of each half in turn.
                string SCBillTempNo = "";
                if (outBill != null)
                {
                    // The receivable half is sent first, so its remote ID comes first in the
                    // ";"-joined SCBillNo.
                    bShouldRst = TransBill(outBill, ref strMessage, out SCBillTempNo);
                    if (!string.IsNullOrEmpty(SCBillTempNo))
                        SCBillNo += String.Format("{0}{1}", string.IsNullOrEmpty(SCBillNo) ? "" : ";", SCBillTempNo);
                    if (bShouldRst)
                    {
                        // bRtn becomes true as soon as any half sent in this call succeeds, even
                        // if the other half fails later.
                        bRtn = true;
                    }
                }

                if (Lda != null)
                {
                    // Both sends append to the same strMessage, so failures from both halves are
                    // reported together.
                    bLateFeeRst = TransBill(Lda, ref strMessage, out SCBillTempNo);
                    if (!string.IsNullOrEmpty(SCBillTempNo))
                        SCBillNo += String.Format("{0}{1}", string.IsNullOrEmpty(SCBillNo) ? "" : ";", SCBillTempNo);
                    if (bLateFeeRst && !bRtn)
                    {
                        bRtn = true;
                    }
                }

                // Maps the two flags to the new state. Example: the state was ShouldSuccess and
                // the late-fee send fails, so the state stays ShouldSuccess and bRtn stays false.
                // Example: a new bill whose receivable half succeeds but whose late-fee half fails
                // gets ShouldSuccess with bRtn true and one ID.
                if (bShouldRst && bLateFeeRst)
                {
                    TransType = easCommonFun.gdShareTransType.AllSuccess;
                }
                else if (bShouldRst)
                {
                    TransType = easCommonFun.gdShareTransType.ShouldSuccess;
                }
                else if (bLateFeeRst)
                {
                    TransType = easCommonFun.gdShareTransType.LateFeeSuccess;
                }
                else
                {
                    TransType = easCommonFun.gdShareTransType.None;
                }

            }
            return bRtn;
        }

        /// <summary>
        /// 传送单据
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        protected bool TransBill(ReceivingBillMidVO bill, ref string strMessage, out string SCBillNo)
        {
            SCBillNo = "";
            // A send succeeds only when the response has data and errcode is the text "0". The
            // remote ID is then taken from content.Id.
            easResult rst = easCommonFun.SetRecBill(bill);
            if (rst.data != null)
            {
                if (rst.data.errcode == "0")
                {
                    SCBillNo = rst.data.content.Id;
                    return true;
                }
                else
                {
                    // Errors are appended as "[code]message" rather than replacing earlier text,
                    // because a split send calls this twice.
                    strMessage += String.Format("[{0}]{1}", rst.data.errcode, rst.data.errmsg);
                    return false;
                }
            }
            else
            {
                // Without a data part, the whole result's ToString is used as the message.
                strMessage += String.Format("{0}", rst.ToString());
                return false;
            }
        }

        /// <summary>
        /// 保存记录
        /// </summary>
        /// <param name="recBill"></param>
        /// <param name="SCBillNo"></param>
        /// <param name="TransType">保存记录类型</param>
        /// <param name="sb">数据串</param>
        protected void SaveRecBill(RecBill recBill, ref string SCBillNo, easCommonFun.gdShareTransType TransType, ref System.Text.StringBuilder sb)
        {
            // Stores or updates the local record of a sent bill. Only a new record gets entries,
            // references and queued isTrans updates.
            bool bExistsReceivingBill = false;
            //保存主表
            EntityObjectFactory efac = EntityObjectFactory.GetInstance(Context, 2274673);
            // An existing record is matched by sourceSystemNumber. A resend that kept its old
            // number therefore finds the record written by the earlier partial success.
            EntityObject eo = efac.FindFirst("sourceSystemNumber={0}", recBill.easrecbill.sourceSystemNumber);
            if (eo == null) { eo = efac.CreateObject(); }
            else { bExistsReceivingBill = true; }
            // Full field copy happens only for a new record.
            if (!bExistsReceivingBill)
            {
                eo.SetProperty("sourceSystemBillId", BaseFunc.isEmpty(recBill.easrecbill.sourceSystemBillId, ""));
                eo.SetProperty("sourceSystemNumber", BaseFunc.isEmpty(recBill.easrecbill.sourceSystemNumber, ""));

                eo.SetProperty("SourceNo", BaseFunc.isEmpty(recBill.SourceNo, ""));
                // billNumber may already hold two remote IDs joined by ";" from a split send.
                eo.SetProperty("billNumber", SCBillNo);
                eo.SetProperty("company", BaseFunc.isEmpty(recBill.easrecbill.company, ""));

                eo.SetProperty("remark", BaseFunc.isEmpty(recBill.easrecbill.remark, ""));
                eo.SetProperty("Description", BaseFunc.isEmpty(recBill.easrecbill.Description, ""));

                eo.SetProperty("bizDate", CommonFunc.ConvertTimeStampToDateTime(recBill.easrecbill.bizDate));
                eo.SetProperty("payeeAccountBank", BaseFunc.isEmpty(recBill.easrecbill.payeeAccountBank, ""));
                eo.SetProperty("payeeAccount", BaseFunc.isEmpty(recBill.easrecbill.payeeAccount, ""));
                eo.SetProperty("recBillType", BaseFunc.isEmpty(recBill.easrecbill.recBillType, ""));
                eo.SetProperty("actRecAmt", recBill.easrecbill.actRecAmt);
                eo.SetProperty("LateFee", recBill.easrecbill.LateFee);
                eo.SetProperty("payerType", BaseFunc.isEmpty(recBill.easrecbill.payerType, ""));
                eo.SetProperty("payerNumber", BaseFunc.isEmpty(recBill.easrecbill.payerNumber, ""));

                eo.SetProperty("settleType", BaseFunc.isEmpty(recBill.easrecbill.settleType, ""));
                eo.SetProperty("settleTypeName", BaseFunc.isEmpty(recBill.easrecbill.settleTypeName, ""));

                eo.SetProperty("creator", BaseFunc.isEmpty(recBill.easrecbill.creator, ""));

                eo.SetProperty("gdShareOrgSchemaID", _config.SchemeID);
                eo.SetProperty("SysUserID", Context.UserID);
                // A bill OrgID that is not positive falls back to the scheme's organization.
                eo.SetProperty("OrganizationID", recBill.OrgID > 0 ? recBill.OrgID : _config.SchecmOrgID);
                eo.SetProperty("createTime", Toolkit.GetServerTime(Context));



                //保存子表 应收单分录Item
                EntityObjectFactory efacItem = EntityObjectFactory.GetInstance(Context, 2274677);
                // Entries are saved from the unsplit source bill, so both receivable and late-fee
                // lines are stored under the same record.
                if (recBill.easrecbill.entryItems != null)
                {
                    foreach (ReceivingBillMidEntryVO item in recBill.easrecbill.entryItems)
                    {
                        EntityObject eoItem = efacItem.CreateObject();
                        // Each entry is linked to the main record through its primary key value.
                        eoItem.SetProperty("gdShareRecBillID", eo.PrimaryKeyValue);

                        eoItem.SetProperty("rentProjectType", BaseFunc.isEmpty(item.rentProjectType, ""));
                        eoItem.SetProperty("rentProjectTypeName", BaseFunc.isEmpty(item.rentProjectTypeName, ""));
                        eoItem.SetProperty("saleProjectType", BaseFunc.isEmpty(item.saleProjectType, ""));
                        eoItem.SetProperty("saleProjectTypeName", BaseFunc.isEmpty(item.saleProjectTypeName, ""));

                        eoItem.SetProperty("devProject", BaseFunc.isEmpty(item.devProject, ""));
                        eoItem.SetProperty("devProjectName", BaseFunc.isEmpty(item.devProjectName, ""));
                        eoItem.SetProperty("leader", BaseFunc.isEmpty(item.leader, ""));
                        eoItem.SetProperty("amount", BaseFunc.isEmpty(item.amount, decimal.Zero));

                        eoItem.SetProperty("oppAccount", BaseFunc.isEmpty(item.oppAccount, ""));
                        eoItem.SetProperty("oppAccountName", BaseFunc.isEmpty(item.oppAccountName, ""));
                        eoItem.SetProperty("taxRate", BaseFunc.isEmpty(item.taxRate, decimal.Zero));
                        eoItem.SetProperty("isLateFee", item.isLateFee);
                        eoItem.SetProperty("expenseItem", BaseFunc.isEmpty(item.expenseItem, ""));
                        eoItem.SetProperty("expenseItemName", BaseFunc.isEmpty(item.expenseItemName, ""));
                    }
                }

                //保存单据间的关联关系
                EntityObjectFactory refFac = EntityObjectFactory.GetInstance(Context, 2274674);
                if (recBill.details != null)
                {
                    foreach (BillDetail det in recBill.details)
                    {
                        // HaveTransIDs is reset for each entity group. It makes sure one update is
                        // queued per source bill ID, while a reference record is still created for
                        // every item.
                        List<int> HaveTransIDs = new List<int>();
                        foreach (BillDetailItem bd in det.LstBillID)
                        {
                            EntityObject refeo = refFac.CreateObject();
                            refeo.SetProperty("EntityID", det.EntityID);
                            refeo.SetProperty("RefID", bd.BillID);
                            refeo.SetProperty("gdShareRecBillID", eo.PrimaryKeyValue);
                            refeo.SetProperty("DetailEntityID", bd.DetailEntityID);
                            refeo.SetProperty("DetailRefID", bd.DetailBillID);
                            if (!HaveTransIDs.Contains(bd.BillID))
                            {
                                HaveTransIDs.Add(bd.BillID);
                                // The statements are only queued here. TransBill runs them after
                                // Context.SaveChanges, either when the batch limit is reached or
                                // at the end.
                                sb.AppendLine(String.Format(" update {0} set isTrans=1 where id={1}",
                                    easCommonFun.GetTableName(det.EntityID), bd.BillID));
                                int SplitType = 0, YearOrMonth = 0;
                                //如果是分表，则要更新分表数据
                                if (Jallevex.BaseSystem.Data.BaseFunc.IsSplitTable(Context, det.EntityID, ref SplitType, ref YearOrMonth))
                                {
                                    // For an entity with split tables, the same ID is also flagged
                                    // in the _PrevYear table and in the table named with
                                    // YearOrMonth, both returned by IsSplitTable.
                                    sb.AppendLine(String.Format("update {0} set IsTrans=1 where ID={1}", easCommonFun.GetTableName(det.EntityID) + "_PrevYear", bd.BillID));
                                    sb.AppendLine(String.Format("update {0} set IsTrans=1 where ID={1}", easCommonFun.GetTableName(det.EntityID) + "_" + YearOrMonth, bd.BillID));
                                }//更新分表
                            }
                        }
                    }
                }
            }
            else
            {
                // For an existing record, the new ID is prefixed with the stored billNumber.
                // Example: stored A1 and new B2 give A1;B2. Because SCBillNo is passed by ref, the
                // caller reports the combined value as EASID.
                SCBillNo = String.Format("{0};{1}", eo.GetProperty("billNumber"), SCBillNo);
                eo.SetProperty("billNumber", SCBillNo);
            }

            // TransType is written for both new and existing records, so the record always shows
            // the latest state.
            eo.SetProperty("TransType", (int)TransType);
        }

    }
}
