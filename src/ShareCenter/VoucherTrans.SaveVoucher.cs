/*
 * Records vouchers for transfer, sends them out, updates the IsTrans flag on their source bills,
 * and undoes all of this when vouchers are cancelled. TransVoucher either hands the list to
 * SetVoucherTransStack or handles each voucher itself. For each voucher it calls
 * easCommonFun.SetVoucher, then builds a header entity, bill-link rows and entry rows. It queues
 * raw UPDATE statements that run just before one Context.SaveChanges. SaveVoucherStackTrans builds
 * the same header, entry and link rows without sending anything, and SetTrans sets IsTrans to a
 * chosen flag in batches of 50 bills. CancelTransVoucher deletes each voucher through easCommonFun
 * first, then removes the local records and resets bill flags through
 * ExternalVoucherTrans.GetUpdateTrans.
 */
namespace Jallevex.ExtendPort.Data.ShareCenter
{
    using Jallevex.Core;
    using Jallevex.Framework;
    using Jallevex.Runtime.BusiLogic;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using Jallevex.ExtendPort.Data.VoucherData;
    using System.Collections.Concurrent;
    using Newtonsoft.Json;
    using Jallevex.DAL;
    using BaseFunc = Jallevex.ExtendPort.Data.BaseFunc;

    /// <summary>
    /// 凭证转换
    /// </summary>
    /// <remarks>2017/10/18 16:24:07</remarks>
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        /// <summary>
        /// Builds one header entity, one entry row per detail and one link row per source bill in
        /// the current Context, and returns the header. Nothing is sent out here. The only saves
        /// are the mid-loop ones every 50 links, so any row they do not cover needs a later
        /// SaveChanges on the same Context.
        /// </summary>
        protected EntityObject SaveVoucherStackTrans(easVoucher voucher, Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            EntityObject eov = null;
            // The header is created before any child row because every entry, link and tax row
            // copies its PrimaryKeyValue into ExVoucherID.
            eov = EntityObjectFactory.GetInstance(this.Context, 2274356).CreateObject();
            eov.SetProperty("OrganizationID", voucher.OrgID);
            eov.SetProperty("OrgCode", voucher.OrgCode);
            eov.SetProperty("Year", voucher.Year);
            eov.SetProperty("Period", voucher.Month);
            eov.SetProperty("Date", voucher.Date);
            eov.SetProperty("VoucherName", voucher.VoucherType);
            // VoucherNum starts empty on this path; in TransVoucher it is filled from the number
            // returned by easCommonFun.SetVoucher.
            eov.SetProperty("VoucherNum", "");
            eov.SetProperty("GroupFlag", voucher.RefInfo);
            eov.SetProperty("SysUserID", this.Context.UserID);
            eov.SetProperty("TransDate", DateTime.Now);//1-待传输   2-传输中  3-传输失败   4-传输成功
            eov.SetProperty("TransState", 1);
            // VoucherBizType is only written for late-fee vouchers; for all others the property is
            // left at whatever CreateObject gives it.
            if (voucher.isLateFeeVoucher)
            {
                eov.SetProperty("VoucherBizType", 1);
            }

            // This factory is fetched once and reused inside the link loops, where late-fee
            // vouchers get a second link row from it.
            EntityObjectFactory eoFac_item = EntityObjectFactory.GetInstance(Context, 2275516); //订单租金调整税金明细表
            // Any exception while building entry rows is rethrown, so the caller rejects the
            // changes instead of keeping a voucher with incomplete entries.
            if (voucher.Details.Count > 0)
            {
                try
                {
                    foreach (var entry in voucher.Details)
                    {
                        // One entry row per detail, with the debit/credit amounts and currency
                        // copied as they are.
                        EntityObject eoTransBody = EntityObjectFactory.GetInstance(Context, 2274433).CreateObject();
                        eoTransBody.SetProperty("ExVoucherID", eov.PrimaryKeyValue);
                        eoTransBody.SetProperty("EntryDesc", entry.EntryAbstract);
                        eoTransBody.SetProperty("Account", entry.Account);
                        eoTransBody.SetProperty("DC", entry.DC);
                        eoTransBody.SetProperty("Currency", entry.Currency);
                        eoTransBody.SetProperty("ExchangeRate", entry.ExchangeRate);
                        eoTransBody.SetProperty("AmountFor", entry.AmountFor);
                        eoTransBody.SetProperty("Unit", entry.Unit);
                        eoTransBody.SetProperty("DebitAmount", entry.DebitAmount);
                        eoTransBody.SetProperty("CreditAmount", entry.CreditAmount);
                        if (entry.SubLedgers.Count > 0)
                        {
                            // Item columns are filled only when the first sub-ledger has 1 to 3
                            // items. With 4 or more items, or none, no
                            // ItemType/ItemNumber/ItemName column is set. Sub-ledgers after the
                            // first are never read.
                            if (entry.SubLedgers[0].Items.Count > 0 && entry.SubLedgers[0].Items.Count < 4)
                            {
                                // j runs from 1 because it becomes the column suffix. For example,
                                // 2 items fill ItemType1, ItemNumber1, ItemName1 from Items[0],
                                // then ItemType2, ItemNumber2, ItemName2 from Items[1].
                                for (int j = 1; j <= entry.SubLedgers[0].Items.Count; j++)
                                {
                                    eoTransBody.SetProperty("ItemType" + j.ToString(), entry.SubLedgers[0].Items[j - 1].ItemType);
                                    eoTransBody.SetProperty("ItemNumber" + j.ToString(), entry.SubLedgers[0].Items[j - 1].ItemNumber);
                                    eoTransBody.SetProperty("ItemName" + j.ToString(), entry.SubLedgers[0].Items[j - 1].ItemName);
                                }
                            }
                        }

                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            // n counts link rows created in either branch and triggers a SaveChanges at every
            // 50th. With 120 links, saves happen after the 50th and the 100th, and the last 20
            // wait for a later save.
            int n = 0;
            // An empty or null SourceID means no link rows at all; entries and tax rows are still
            // built.
            if (!string.IsNullOrEmpty(voucher.SourceID))
            {
                // SourceID is a comma-separated list of "entityId_billId" pairs; refs is only read
                // in the else branch below.
                string[] refs = voucher.SourceID.Split(',');
                // dicRefKey is keyed by the whole SourceID string and maps entity id to bill ids,
                // e.g. {12:[5,6]} yields two link rows. When it holds no entry for this SourceID,
                // the string itself is parsed instead.
                if (dicRefKey.ContainsKey(voucher.SourceID))
                {
                    foreach (var item in dicRefKey[voucher.SourceID])
                    {
                        foreach (var bid in item.Value)
                        {
                            try
                            {
                                EntityObject eoTransBill = EntityObjectFactory.GetInstance(Context, 2274357).CreateObject();
                                eoTransBill.SetProperty("ExVoucherID", eov.PrimaryKeyValue);
                                eoTransBill.SetProperty("EntityID", item.Key);
                                eoTransBill.SetProperty("BillID", bid);
                                // Late-fee vouchers get a second link row with the same
                                // ExVoucherID, EntityID and BillID, built from eoFac_item.
                                if (voucher.isLateFeeVoucher)
                                {
                                    EntityObject eoTransBill2 = eoFac_item.CreateObject();
                                    eoTransBill2.SetProperty("ExVoucherID", eov.PrimaryKeyValue);

                                    eoTransBill2.SetProperty("EntityID", item.Key);
                                    eoTransBill2.SetProperty("BillID", bid);
                                }

                                n++;

                                if (n >= 50)
                                {
                                    // SaveNoCheck is set to true before each batch save and is not
                                    // set back in this method.
                                    Context.SaveNoCheck = true;
                                    Context.SaveChanges();
                                    n = 0;
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
                else
                {

                    foreach (var item in refs)
                    {
                        try
                        {
                            // "12_345" splits into s[0]="12" and s[1]="345", which are stored as
                            // strings. A pair without an underscore makes s[1] throw
                            // IndexOutOfRangeException, which the catch below absorbs, so that
                            // pair gets no link row.
                            string[] s = item.ToString().Split('_');
                            EntityObject eoTransBill = EntityObjectFactory.GetInstance(Context, 2274357).CreateObject();
                            eoTransBill.SetProperty("ExVoucherID", eov.PrimaryKeyValue);
                            eoTransBill.SetProperty("EntityID", s[0]);
                            eoTransBill.SetProperty("BillID", s[1]);
                            if (voucher.isLateFeeVoucher)
                            {
                                EntityObject eoTransBill2 = eoFac_item.CreateObject();
                                eoTransBill2.SetProperty("ExVoucherID", eov.PrimaryKeyValue);

                                eoTransBill2.SetProperty("EntityID", s[0]);
                                eoTransBill2.SetProperty("BillID", s[1]);
                            }
                            n++;

                            if (n >= 50)
                            {
                                this.Context.SaveNoCheck = true;
                                Context.SaveChanges();
                                n = 0;
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            // Tax adjustment rows are added last, after all link batches, so they also rely on a
            // later SaveChanges.
            if (voucher.dicPreJnlTaxAdjust != null && voucher.dicPreJnlTaxAdjust.Count > 0)
            {
                SavePreJnlTaxAdjust(voucher, eov);
            }
            return eov;
        }

        /// <summary>
        /// Adds one tax-adjustment row per inner entry of dicPreJnlTaxAdjust, all tied to the given
        /// header through ExVoucherID. The rows are only created here; saving is left to a later
        /// SaveChanges on the Context.
        /// </summary>
        private void SavePreJnlTaxAdjust(easVoucher voucher, EntityObject eov)
        {
            EntityObjectFactory efac = EntityObjectFactory.GetInstance(this.Context, 2275514);
            // Outer key is the PreJnlID and each inner pair is TollItemID to TaxAmount. For
            // example, {7:{3:12.5, 4:1.0}} creates two rows with PreJnlID 7, one for toll item 3
            // and one for toll item 4.
            foreach (var item in voucher.dicPreJnlTaxAdjust)
            {
                foreach (var tool in item.Value)
                {
                    EntityObject eo = efac.CreateObject();
                    eo.SetProperty("organizationID", voucher.OrgID);
                    eo.SetProperty("Year", voucher.Year);
                    eo.SetProperty("Period", voucher.Month);
                    eo.SetProperty("PreJnlID", item.Key);
                    eo.SetProperty("TollItemID", tool.Key);
                    eo.SetProperty("TaxAmount", tool.Value);
                    eo.SetProperty("ExVoucherID", eov.PrimaryKeyValue);
                }
            }
        }

        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="LstVoucher">凭证集合</param>
        public void SetTrans(List<easVoucher> LstVoucher, Dictionary<string, Dictionary<int, List<int>>> dicRefKey, int TransFlag = 1)
        {
            // str collects the SQL batch, sb collects "entity-bill," pairs for the log, and strno
            // collects BillNo values that are logged only when no statement is left to run.
            StringBuilder str = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            List<string> strno = new List<string>();
            // m counts bills across all vouchers and is not reset per voucher, so a batch of 50
            // can span several vouchers.
            int m = 0;
            foreach (easVoucher voucher in LstVoucher)
            {
                if (voucher.isLateFeeVoucher) //税金生成的凭证不做更新
                    continue;
                if (voucher.dicPreJnlTaxAdjust != null && voucher.dicPreJnlTaxAdjust.Count > 0)
                {
                    // Vouchers with tax adjustments never touch bill flags. When TransFlag is not
                    // 1, they queue one delete from jzShareCenterTaxAdjust per PreJnlID; when it
                    // is 1, they add nothing. These deletes do not advance m.
                    if (TransFlag != 1)
                    {
                        foreach (var item in voucher.dicPreJnlTaxAdjust)
                        {
                            str.AppendFormat(" delete from jzShareCenterTaxAdjust where PreJnlID={0}", item.Key);
                        }
                    }
                }
                else
                {
                    // This Split has no null check and sits outside every try, so a voucher with a
                    // null SourceID throws here and ends the whole call.
                    string[] refs = voucher.SourceID.Split(',');
                    strno.Add(voucher.BillNo);
                    if (dicRefKey.ContainsKey(voucher.SourceID))
                    {
                        foreach (var item in dicRefKey[voucher.SourceID])
                        {
                            foreach (var bid in item.Value)
                            {
                                try
                                {
                                    sb.AppendFormat("{0}-{1},", item.Key, bid);
                                    // Each bill gets an UPDATE on the table that GetTableName
                                    // returns for its entity id, setting IsTrans to TransFlag.
                                    str.AppendFormat(" UPDATE {0} SET IsTrans={2} WHERE ID={1} ", GetTableName(Context, item.Key), bid, TransFlag);

                                    int isNum = 0, key = 0;
                                    // When BaseFunc.IsSplitTable returns true, the same update is
                                    // also queued for the "_PrevYear" table and the table suffixed
                                    // with the returned key. For example, table T and key 3 give
                                    // updates on T, T_PrevYear and T_3. isNum is not read here.
                                    if (BaseFunc.IsSplitTable(Context, Convert.ToInt32(item.Key), ref isNum, ref key))
                                    {
                                        str.AppendLine(string.Format("update {0} set IsTrans={2} where ID={1}", GetTableName(Context, Convert.ToInt32(item.Key)) + "_PrevYear", bid, TransFlag));
                                        str.AppendLine(string.Format("update {0} set IsTrans={2} where ID={1}", GetTableName(Context, Convert.ToInt32(item.Key)) + "_" + key.ToString(), bid, TransFlag));
                                    }

                                    m++;
                                    // Every 50 bills the batch is executed, the pairs are logged,
                                    // and both builders and m start over.
                                    if (m >= 50)
                                    {
                                        BaseFunc.ExecData(Context, str.ToString());
                                        BaseFunc.WriteLog("stack", "更新凭证单据状态：" + TransFlag.ToString() + ":" + sb.ToString());
                                        str.Clear();
                                        sb.Clear();
                                        m = 0;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure is logged with the bill id and the loop goes on to
                                    // the next bill.
                                    BaseFunc.WriteLog("stack", "更新凭证单据状态错误：" + ex.Message + ":" + bid.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (var item in refs)
                        {
                            try
                            {
                                // Same "entityId_billId" format as in SaveVoucherStackTrans. Here
                                // both parts go through Convert.ToInt32, so non-numeric text
                                // throws into the catch below and is logged.
                                string[] s = item.ToString().Split('_');
                                sb.AppendFormat("{0}-{1},", s[0], s[1]);
                                str.AppendFormat(" UPDATE {0} SET IsTrans={2} WHERE ID={1} ", GetTableName(Context, Convert.ToInt32(s[0])), Convert.ToInt32(s[1]), TransFlag);
                                int isNum = 0, key = 0;
                                if (BaseFunc.IsSplitTable(Context, Convert.ToInt32(s[0]), ref isNum, ref key))
                                {
                                    str.AppendLine(string.Format("update {0} set IsTrans={2} where ID={1}", GetTableName(Context, Convert.ToInt32(s[0])) + "_PrevYear", Convert.ToInt32(s[1]), TransFlag));
                                    str.AppendLine(string.Format("update {0} set IsTrans={2} where ID={1}", GetTableName(Context, Convert.ToInt32(s[0])) + "_" + key.ToString(), Convert.ToInt32(s[1]), TransFlag));
                                }
                                m++;
                                if (m >= 50)
                                {
                                    BaseFunc.ExecData(Context, str.ToString());
                                    BaseFunc.WriteLog("stack", "更新凭证单据状态：" + TransFlag.ToString() + ":" + sb.ToString());
                                    str.Clear();
                                    sb.Clear();
                                    m = 0;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The log line carries the raw pair text, so a malformed pair can
                                // be found in the log.
                                BaseFunc.WriteLog("stack", "更新凭证单据状态错误：" + ex.Message + ":" + item.ToString());
                            }
                        }
                    }

                }

            }
            // Runs whatever is left after the last full batch. str is also empty when the last
            // statement was already run by a 50-bill batch; that case logs the same no-statement
            // message as a run that matched no bills.
            if (str.Length > 0)
            {

                try
                {
                    BaseFunc.ExecData(Context, str.ToString());
                    BaseFunc.WriteLog("stack", "更新凭证单据状态：" + TransFlag.ToString() + ":" + sb.ToString());
                }
                catch (Exception ex)
                {
                    BaseFunc.WriteLog("stack", "更新凭证单据状态错误：" + ex.Message + ":" + sb.ToString());
                }

            }
            else
            {
                // strno lists the BillNo of every voucher that reached the bill branch, serialised
                // as JSON.
                BaseFunc.WriteLog("stack", "更新凭证单据状态错误：无更新语句:" + JsonConvert.SerializeObject(strno));
            }
        }

        /// <summary>
        /// 传输凭证
        /// </summary>
        /// <param name="lsVouchers">凭证集合</param>
        public void TransVoucher(List<easVoucher> lsVouchers, Dictionary<string, Dictionary<int, List<int>>> dicRefKey, bool isStackTrans = false)
        {
            // exceptions collects (key, message) pairs for failures and for each success message,
            // and ends up in result["Exception"].
            List<KeyValuePair<string, string>> exceptions = new List<KeyValuePair<string, string>>();
            StringBuilder str = new StringBuilder();
            EntityObjectFactory efac = EntityObjectFactory.GetInstance(Context, 2274356);
            if (lsVouchers != null && lsVouchers.Count > 0)
            {
                foreach (var item in lsVouchers)
                {
                    // A blank or null Preparer is replaced with "voucheruser" before any sending,
                    // on both paths.
                    if (BaseFunc.isNull(item.Preparer, "").ToString().Trim() == "")
                    {
                        item.Preparer = "voucheruser";
                    }
                }

                // The stack path needs both the isStackTrans argument and Common.isStackTrans for
                // the first voucher's OrgID; that one org decides for the whole list.
                if (isStackTrans && Common.isStackTrans(this.Context, Convert.ToInt32(lsVouchers[0].OrgID)))
                {
                    bool IsNormal = SetVoucherTransStack(Convert.ToInt32(lsVouchers[0].OrgID), lsVouchers, dicRefKey, ref exceptions);
                    // On the stack path, LogInfo only reports the expected count. Status follows
                    // the boolean from SetVoucherTransStack, and lsVoucherCheckMsg entries are
                    // added to exceptions.
                    result["LogInfo"] = string.Format("预计生成凭证数:{0}", lsVouchers.Count);
                    if (lsVoucherCheckMsg != null && lsVoucherCheckMsg.Count > 0)
                    {
                        exceptions.AddRange(lsVoucherCheckMsg);
                    }
                    result["Exception"] = exceptions;
                    if (IsNormal)
                        result["Status"] = "OK";
                    else
                        result["Status"] = "Failed";
                }
                else
                {
                    // Direct path: each voucher is sent on its own, and local records are built
                    // only for the ones easCommonFun accepts.
                    foreach (var item in lsVouchers)
                    {
                        bool err = false;
                        // strStart marks where this voucher's SQL begins in str, so its statements
                        // can be cut back later without touching earlier vouchers.
                        int strStart = str.Length;
                        // Only the status "ok" counts as sent; any other status goes to the
                        // failure branch with that status text as the message.
                        easResult easRet = easCommonFun.SetVoucher(item);
                        if (easRet.status == "ok")
                        {
                            this.Success++;
                            // BillNo keeps the VoucherNo held before sending, because the next
                            // line overwrites it with easRet.data; messages show both, old then
                            // new.
                            string BillNo = item.VoucherNo + "";
                            item.VoucherNo = easRet.data;
                            // If building the header throws, eov stays null. Each later link or
                            // entry row then throws NullReferenceException on eov.PrimaryKeyValue
                            // and lands in its own catch, which also sets err.
                            EntityObject eov = null;
                            try
                            {
                                eov = EntityObjectFactory.GetInstance(Context, 2274356).CreateObject();
                                eov.SetProperty("OrganizationID", item.OrgID);
                                eov.SetProperty("OrgCode", item.OrgCode);
                                eov.SetProperty("Year", item.Year);
                                eov.SetProperty("Period", item.Month);
                                eov.SetProperty("Date", item.Date);
                                eov.SetProperty("VoucherName", item.VoucherType);
                                eov.SetProperty("VoucherNum", string.IsNullOrEmpty(item.VoucherNo) ? "" : item.VoucherNo);
                                eov.SetProperty("GroupFlag", item.RefInfo);
                                eov.SetProperty("SysUserID", Context.UserID);
                                eov.SetProperty("TransDate", DateTime.Now);
                            }
                            catch (Exception ex)
                            {
                                err = true;
                                Common.WriteLog(Context, Convert.ToInt32(item.OrgID), 1, string.Format("凭证{0}已传输至EAS[{1}],在保存凭证传输记录时出错:{2}", BillNo, item.VoucherNo, ex.Message));
                                exceptions.Add(new KeyValuePair<string, string>(item.RefInfo, string.Format("凭证{0}已传输至EAS[{1}],在保存凭证传输记录时出错:{2}", BillNo, item.VoucherNo, ex.Message)));
                            }

                            // Link rows are built as in SaveVoucherStackTrans, but here there is
                            // no batching and no late-fee second row.
                            if (!string.IsNullOrEmpty(item.SourceID))
                            {
                                string[] refs = item.SourceID.Split(',');

                                if (dicRefKey.ContainsKey(item.SourceID))
                                {
                                    foreach (var item1 in dicRefKey[item.SourceID])
                                    {
                                        foreach (var bid in item1.Value)
                                        {
                                            try
                                            {
                                                EntityObject eoTransBill = EntityObjectFactory.GetInstance(Context, 2274357).CreateObject();
                                                eoTransBill.SetProperty("ExVoucherID", eov.PrimaryKeyValue);

                                                eoTransBill.SetProperty("EntityID", item1.Key);
                                                eoTransBill.SetProperty("BillID", bid);
                                                // The IsTrans=1 updates are queued only when a
                                                // non-empty voucher number came back; the link row
                                                // itself is created either way.
                                                if (!string.IsNullOrEmpty(item.VoucherNo))
                                                {
                                                    str.AppendFormat(" UPDATE {0} SET IsTrans=1 WHERE ID={1} ", GetTableName(Context, item1.Key), bid);
                                                    int isNum = 0, key = 0;
                                                    if (BaseFunc.IsSplitTable(Context, Convert.ToInt32(item1.Key), ref isNum, ref key))
                                                    {
                                                        str.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", GetTableName(Context, Convert.ToInt32(item1.Key)) + "_PrevYear", bid));
                                                        str.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", GetTableName(Context, Convert.ToInt32(item1.Key)) + "_" + key.ToString(), bid));
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                err = true;
                                                Common.WriteLog(Context, Convert.ToInt32(item.OrgID), 1, string.Format("凭证{0}已传输至EAS[{1}],在保存凭证传输记录时出错:{2}", BillNo, item.VoucherNo, ex.Message));
                                                exceptions.Add(new KeyValuePair<string, string>(bid.ToString(), string.Format("凭证{0}已传输至EAS[{1}],在保存凭证关联单据时出错:{2}", BillNo, item.VoucherNo, ex.Message)));
                                            }

                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var item1 in refs)
                                    {
                                        try
                                        {
                                            string[] s = item1.ToString().Split('_');
                                            EntityObject eoTransBill = EntityObjectFactory.GetInstance(Context, 2274357).CreateObject();
                                            eoTransBill.SetProperty("ExVoucherID", eov.PrimaryKeyValue);
                                            eoTransBill.SetProperty("EntityID", s[0]);
                                            eoTransBill.SetProperty("BillID", s[1]);
                                            if (!string.IsNullOrEmpty(item.VoucherNo))
                                            {
                                                str.AppendFormat(" UPDATE {0} SET IsTrans=1 WHERE ID={1} ", GetTableName(Context, Convert.ToInt32(s[0])), Convert.ToInt32(s[1]));
                                                int isNum = 0, key = 0;
                                                // Split tables get the extra "_PrevYear" and
                                                // "_<key>" updates, as in SetTrans, but with IsTrans
                                                // fixed at 1.
                                                if (BaseFunc.IsSplitTable(Context, Convert.ToInt32(s[0]), ref isNum, ref key))
                                                {
                                                    str.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", GetTableName(Context, Convert.ToInt32(s[0])) + "_PrevYear", Convert.ToInt32(s[1])));
                                                    str.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", GetTableName(Context, Convert.ToInt32(s[0])) + "_" + key.ToString(), Convert.ToInt32(s[1])));
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            err = true;
                                            Common.WriteLog(Context, Convert.ToInt32(item.OrgID), 1, string.Format("凭证{0}已传输至EAS[{1}],在保存凭证传输记录时出错:{2}", BillNo, item.VoucherNo, ex.Message));
                                            exceptions.Add(new KeyValuePair<string, string>(item1, string.Format("凭证{0}已传输至EAS[{1}],在保存凭证关联单据时出错:{2}", BillNo, item.VoucherNo, ex.Message)));
                                        }
                                    }
                                }

                            }

                            // Entry rows follow the same 1-to-3 item rule as
                            // SaveVoucherStackTrans. One throw stops the remaining entries of this
                            // voucher, not the other vouchers.
                            if (item.Details.Count > 0)
                            {
                                try
                                {
                                    foreach (easVoucherEntry entry in item.Details)
                                    {
                                        EntityObject eoTransBody = EntityObjectFactory.GetInstance(Context, 2274433).CreateObject();
                                        eoTransBody.SetProperty("ExVoucherID", eov.PrimaryKeyValue);
                                        eoTransBody.SetProperty("EntryDesc", entry.EntryAbstract);
                                        eoTransBody.SetProperty("Account", entry.Account);
                                        eoTransBody.SetProperty("DC", entry.DC);
                                        eoTransBody.SetProperty("Currency", entry.Currency);
                                        eoTransBody.SetProperty("ExchangeRate", entry.ExchangeRate);
                                        eoTransBody.SetProperty("AmountFor", entry.AmountFor);
                                        eoTransBody.SetProperty("Unit", entry.Unit);
                                        eoTransBody.SetProperty("DebitAmount", entry.DebitAmount);
                                        eoTransBody.SetProperty("CreditAmount", entry.CreditAmount);
                                        if (entry.SubLedgers.Count > 0)
                                        {
                                            if (entry.SubLedgers[0].Items.Count > 0 && entry.SubLedgers[0].Items.Count < 4)
                                            {
                                                for (int j = 1; j <= entry.SubLedgers[0].Items.Count; j++)
                                                {
                                                    eoTransBody.SetProperty("ItemType" + j.ToString(), entry.SubLedgers[0].Items[j - 1].ItemType);
                                                    eoTransBody.SetProperty("ItemNumber" + j.ToString(), entry.SubLedgers[0].Items[j - 1].ItemNumber);
                                                    eoTransBody.SetProperty("ItemName" + j.ToString(), entry.SubLedgers[0].Items[j - 1].ItemName);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    err = true;
                                    Common.WriteLog(Context, Convert.ToInt32(item.OrgID), 1, string.Format("凭证{0}已传输至EAS[{1}],在保存凭证传输记录时出错:{2}", BillNo, item.VoucherNo, ex.Message));
                                    exceptions.Add(new KeyValuePair<string, string>(item.RefInfo, string.Format("凭证{0}已传输至EAS[{1}],在保存凭证数据分录时出错:{2}", BillNo, item.VoucherNo, ex.Message)));
                                }
                            }                            

                            // The success message is added only when no step for this voucher
                            // failed. The voucher still counts in Success, because that was raised
                            // as soon as sending returned "ok".
                            if (!err)
                            {
                                Common.WriteLog(Context, Convert.ToInt32(item.OrgID), 1, string.Format("凭证{0}传输成功[{1}]", BillNo, item.VoucherNo));
                                exceptions.Add(new KeyValuePair<string, string>(item.RefInfo, string.Format("凭证{0}传输成功[{1}]", BillNo, item.VoucherNo)));
                            }
                            // Tax rows are saved for a sent voucher even when err is set.
                            if (item.dicPreJnlTaxAdjust != null && item.dicPreJnlTaxAdjust.Count > 0)
                            {
                                SavePreJnlTaxAdjust(item, eov);
                                // Drops only the statements collected for this voucher; those of
                                // earlier vouchers in the list are kept.
                                str.Length = strStart;
                            }
                        }
                        else
                        {
                            // A voucher that was not accepted keeps no local rows; its VoucherNo
                            // is cleared, and the failure is keyed by RefInfo with "BillNo:status"
                            // as text.
                            item.VoucherNo = "";
                            Common.WriteLog(Context, Convert.ToInt32(item.OrgID), 1, string.Format("凭证{0}传输失败:{1}", item.RefInfo, item.BillNo + ":" + easRet.status));
                            exceptions.Add(new KeyValuePair<string, string>(item.RefInfo, item.BillNo + ":" + easRet.status));
                        }
                    }
                    // lsErrorMsg entries are appended after all per-voucher messages.
                    exceptions = exceptions.Concat(lsErrorMsg).ToList();
                    // For example, 10 vouchers with Success at 7 report 7 succeeded and 3 failed.
                    // Success is not reset in this method, so the figures include any earlier
                    // increments on this instance.
                    result["LogInfo"] = string.Format("预计生成凭证数:{0}，成功:{1},失败：{2}", lsVouchers.Count, Success, lsVouchers.Count - Success);
                    result["Exception"] = exceptions;
                    // One sent voucher is enough for "OK"; the try below can still turn the status
                    // to "Failed".
                    if (Success > 0)
                        result["Status"] = "OK";
                    else
                        result["Status"] = "Failed";
                    try
                    {
                        // The bill-flag SQL runs before SaveChanges. If SaveChanges then fails,
                        // the bills stay flagged while the transfer records are lost. Either
                        // failure is logged and marks the run as failed.
                        if (str.Length > 0)
                        {
                            // NativeQueryProxy is used when set; otherwise the statements run
                            // directly on Context.ConnectionString.
                            NativeQueryCommand cmd = new NativeQueryCommand();
                            cmd.CommandText = str.ToString();
                            if (NativeQueryProxy != null)
                                NativeQueryProxy.ExecuteNonQuery(cmd);
                            else
                                new SqlNativeQuery().ExecuteNonQuery(this.Context.ConnectionString, cmd);
                        }
                        // This single SaveChanges stores every header, link, entry and tax row
                        // built in the loop above.
                        Context.SaveChanges();
                        BaseFunc.WriteLog("保存凭证数据成功.");
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog(Context, Convert.ToInt32(lsVouchers[0].OrgID), 1, "保存凭证数据失败：" + ex.Message);
                        BaseFunc.WriteLog("保存凭证数据失败：" + ex.Message);
                        result["Status"] = "Failed";
                    }
                }
            }
        }

        /// <summary>
        /// 取消传输
        /// </summary>
        /// <param name="lsVouchers">凭证集合</param>
        private void CancelTransVoucher(List<easVoucher> lsVouchers)
        {

            // Deletes each voucher through easCommonFun and then, in a second pass, removes the
            // local records of the deleted ones and resets their bills' IsTrans state. Vouchers
            // dated before the current period are refused without any call out.
            List<KeyValuePair<string, string>> exceptions = new List<KeyValuePair<string, string>>();
            // Record is read before the null check, so a null list throws here rather than
            // reaching the check below.
            Record = lsVouchers.Count;
            if (lsVouchers != null && lsVouchers.Count > 0)
            {
                foreach (var item in lsVouchers)
                {
                    // The voucher's year and month are compared as Y*100+M against the current
                    // period start for "PMS". For example, month 3 of a year whose period starts
                    // in month 4 gives Y*100+3 < Y*100+4, so that voucher is refused.
                    DateTime dt = BaseFunc.GetCurPeriodBeginDate(this.Context, Convert.ToInt32(item.OrgID), "PMS");
                    if (Convert.ToInt32(item.Year) * 100 + Convert.ToInt32(item.Month) < dt.Year * 100 + dt.Month)
                    {
                        item.VoucherNo = "";
                        exceptions.Add(new KeyValuePair<string, string>(item.RefInfo, item.VoucherNo + ":是以前期间的凭证，不能删除凭证"));
                        continue;
                    }
                    // Only the status "ok" means the remote voucher is gone; every other status is
                    // kept as the error text.
                    easResult er = easCommonFun.DelVoucher(item);
                    if (er.status == "ok")
                    {
                        this.Success++;
                        // Abstract set to "IsDelete" marks this voucher for the local clean-up
                        // pass below, which selects on that value.
                        item.Abstract = "IsDelete";
                        Common.WriteLog(this.Context, Convert.ToInt32(lsVouchers[0].OrgID), 1, "删除凭证成功：" + item.VoucherNo);
                        // Common.SetVoucherDel is called only when VoucherID parses to a positive
                        // number; an empty VoucherID skips it.
                        if (!string.IsNullOrEmpty(item.VoucherID) && Convert.ToInt32(item.VoucherID) > 0)
                        {
                            Common.SetVoucherDel(this.Context, Convert.ToInt32(item.OrgID), Convert.ToInt32(item.VoucherID), item.VoucherNo, item.RefInfo);
                        }
                    }
                    else
                    {
                        item.VoucherNo = "";
                        exceptions.Add(new KeyValuePair<string, string>(item.RefInfo, item.VoucherNo + ":" + er.status));//同步返回结果：错误代码，异常信息     记录类型：失败
                        Common.WriteLog(this.Context, Convert.ToInt32(lsVouchers[0].OrgID), 1, "删除凭证失败：" + item.VoucherNo + ":" + er.status);
                    }
                }
            }
            // Same counting as TransVoucher. Record - Success also counts refused earlier-period
            // vouchers as failures.
            result["LogInfo"] = string.Format("预计删除凭证数:{0}，成功:{1},失败：{2}", Record, Success, Record - Success);
            result["Exception"] = exceptions;
            if (Success > 0)
                result["Status"] = "OK";
            else
                result["Status"] = "Failed";

            // Entity lookups and deletes go through this cloned context, while raw reads such as
            // BaseFunc.GetData and the update builder still use Context.
            ObjectContext this_Context = this.Context.Clone();
            if (Success > 0)
            {
                StringBuilder str = new StringBuilder();
                EntityObjectFactory efac = EntityObjectFactory.GetInstance(this_Context, 2274356);
                foreach (var item in lsVouchers.Where(v => v.Abstract == "IsDelete"))
                {
                    EntityObject eov = null;
                    // The header is looked up by VoucherID first; if none is found, the first
                    // header whose GroupFlag equals RefInfo is used.
                    if (BaseFunc.isNull(item.VoucherID, "").ToString() != "")
                        eov = efac.FindObject(Convert.ToInt32(item.VoucherID));
                    if (eov == null)
                        eov = efac.FindFirst("GroupFlag={0}", new object[] { item.RefInfo });

                    if (eov != null)
                    {
                        // Link rows are grouped by EntityID into lists of BillID. For example,
                        // links (5,10), (5,11) and (7,3) give {5:[10,11], 7:[3]}, which
                        // ExternalVoucherTrans.GetUpdateTrans turns into statements appended to
                        // str. The casts expect both properties to hold boxed int values.
                        EntityObjectList eol = eov.GetChildEntityObjects(2274357);
                        if (eol != null && eol.Count > 0)
                        {
                            Hashtable htB = new Hashtable();
                            List<int> lB = new List<int>();
                            foreach (EntityObject childbody in eol)
                            {
                                if (htB.ContainsKey((int)childbody.GetProperty("EntityID")))
                                {
                                    lB = htB[(int)childbody.GetProperty("EntityID")] as List<int>;
                                    lB.Add((int)childbody.GetProperty("BillID"));
                                }
                                else
                                {
                                    lB = new List<int>();
                                    lB.Add((int)childbody.GetProperty("BillID"));
                                    htB[(int)childbody.GetProperty("EntityID")] = lB;
                                }
                            }
                            ExternalVoucherTrans.GetUpdateTrans(Context, htB, ref str);
                        }
                        // Child rows are marked for deletion before the header; both take effect
                        // at this_Context.SaveChanges below.
                        eov.DeleteChildEntityObjects();
                        eov.Delete();
                    }
                    else if (!string.IsNullOrEmpty(item.VoucherID) && Convert.ToInt32(item.VoucherID) > 0)
                    {
                        // When no header entity is found but a positive VoucherID exists, links
                        // are read straight from jzExTransBillls and grouped the same way.
                        string sql = string.Format("select EntityID,BillID from  jzExTransBillls where ExVoucherID={0}", Convert.ToInt32(item.VoucherID));
                        System.Data.DataTable dt = BaseFunc.GetData(Context, sql);
                        Hashtable htB = new Hashtable();
                        List<int> lB = new List<int>();
                        if (dt.Rows.Count > 0)
                        {
                            foreach (DataRow d in dt.Rows)
                            {
                                if (htB.ContainsKey((int)d["EntityID"]))
                                {
                                    lB = htB[(int)d["EntityID"]] as List<int>;
                                    lB.Add((int)d["BillID"]);
                                }
                                else
                                {
                                    lB = new List<int>();
                                    lB.Add((int)d["BillID"]);
                                    htB[(int)d["EntityID"]] = lB;
                                }
                            }
                            ExternalVoucherTrans.GetUpdateTrans(Context, htB, ref str);
                        }
                        // Order matters: item rows are found through a join on jzExVoucherBody, so
                        // they must go before the body rows are deleted, and the header goes last.
                        str.AppendLine(string.Format(" delete from jzExTransBillls where  ExVoucherID={0} \r\n" +
                                         "delete a from jzjzExVoucherItem a left join jzExVoucherBody b on a.ExVoucherBodyID=b.ID where b.ExVoucherID={0} \r\n" +
                                         "delete from jzExVoucherBody where ExVoucherID={0} \r\n" +
                                         "\r\ndelete from jzExVoucher where ID={0}\r\n\r\n", Convert.ToInt32(item.VoucherID)));
                    }
                    else
                    {
                        // Without a header and without a positive VoucherID, nothing local is
                        // removed and only a log line is written.
                        Common.WriteLog(Context, Convert.ToInt32(item.OrgID), 1, "删除凭证数据失败：" + item.VoucherNo + ":" + item.RefInfo);
                    }
                    // Statements run once per voucher and the builder is cleared, so one voucher's
                    // SQL is never run twice. Common.SetVoucherDelDeal runs only after statements
                    // were executed and only for a positive VoucherID.
                    if (str.Length > 0)
                    {
                        NativeQueryCommand cmd = new NativeQueryCommand();
                        cmd.CommandText = str.ToString();
                        new SqlNativeQuery().ExecuteNonQuery(this.Context.ConnectionString, cmd);
                        str.Clear();
                        if (!string.IsNullOrEmpty(item.VoucherID) && Convert.ToInt32(item.VoucherID) > 0)
                            Common.SetVoucherDelDeal(this.Context, Convert.ToInt32(item.VoucherID));
                    }
                    // Entity deletions are saved after each voucher, not once at the end.
                    this_Context.SaveChanges();
                }
            }
        }
    }
}
