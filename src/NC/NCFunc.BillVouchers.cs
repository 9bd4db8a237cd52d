/*
 * Builds NC accounting vouchers from bill data rows for several kinds of bills: deposit receipts
 * and refunds, red-reversal cancellations, cashier payments, pre-posting and journal amounts. Each
 * list builder walks a DataTable and groups rows by the summary key from GetTotalKey or, when that
 * key is blank, by BillID. It hands each group to a per-group builder. That builder starts one
 * voucher from the group's first row, loads the item rows once, and posts debit, credit, tax and
 * late-fee lines for every row through GetJnlEntry. GetJnlEntry resolves subjects and auxiliary
 * items from the settings hashtable and merges lines that share a key into one entry per voucher.
 * A separate query helper returns each customer's arrear age.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Core;
using System.Data;
using Jallevex.DAL;
using Jallevex.ExportFinance.Data;
using Jallevex.ExtendPort.Data.ShareCenter;
namespace Jallevex.ExtendPort.Data.NC
{
    /// <summary>
    /// 销售管理-NC方法
    /// </summary>
    public static partial class NCFunc
    {
        /// <summary>
        /// 押金退款
        /// </summary>
        /// <param name="objContext">数据上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="rows">押金退款数据</param>
        /// <param name="isSummary">摘要聚合</param>
        /// <param name="isRedUnion">能否负数合并</param>
        /// <returns>NC凭证</returns>
        public static NCVoucher GetNCForegiftRfdVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            //出纳凭证
            NCVoucher vs = GetVoucher(htset, rows[0]);
            // Merge table private to this voucher: GetJnlEntry reuses an entry when a later row
            // yields the same key, so matching rows add into one line instead of creating new
            // ones.
            Hashtable hEntry = new Hashtable();
            string FCashFlow = "";
            // Item rows are fetched once for the whole group and passed to every GetJnlEntry call,
            // which hands them to GetTollItems when auxiliary items are configured.
            Hashtable htItemRow = GetItemRows(objContext, rows);
            foreach (DataRow tbRow in rows)
            {
                decimal amount = Convert.ToDecimal(tbRow["Amount"]);
                // Only the per-toll-item key is consulted for the refund cash flow; when it is
                // absent the flow is "", and that empty value also becomes part of the entry's
                // merge key.
                FCashFlow = htset.ContainsKey("F_RefundFlow" + tbRow["TollItemID"]) ? Convert.ToString(htset["F_RefundFlow" + tbRow["TollItemID"]]) : "";//F_RefundFlow 现金流量
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, "F_RefundNCNumber", Convert.ToInt32(tbRow["TollItemID"]), "F_RfDebitItemID", 1, htItemRow, amount, FCashFlow);
                // Both sides of the refund post the row's full Amount, so each row adds equal
                // debit and credit totals to the voucher.
                amount = Convert.ToDecimal(tbRow["Amount"]);
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, "F_RefundAccSubject", Convert.ToInt32(tbRow["TollItemID"]), "F_RfCreditItemID", 0, htItemRow, amount, "");
                // One BillID is appended per row, so a bill contributing several rows appears
                // several times in LstBillID.
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }
        /// <summary>
        /// 得到NC红冲凭证
        /// </summary>
        /// <param name="objContext">保存上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="dt">数据表</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <param name="isRedUnion">可否负数合并</param>
        /// <returns>NC凭证列表</returns>
        public static List<NCVoucher> GetNCCancelVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule)
        {
            // The list receives one voucher per distinct group, in the order in which each group's
            // first row appears in the table.
            List<NCVoucher> lstVs = new List<NCVoucher>();
            // Used as a set of group keys already handled; the stored values are always null.
            Hashtable htTotalVS = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                DataRow[] dRows = null;
                // Key names the group, and Value is a DataTable.Select filter that gathers all
                // rows of that group.
                KeyValuePair<string, string> lKey = GetTotalKey(dr, isSummary, rule);
                // A blank summary key means no summary grouping applies, so the row falls through
                // to the per-bill grouping below.
                if (lKey.Key.Trim() != "")
                {
                    // A later row of a group that has already been built is skipped, so no row is
                    // posted twice.
                    if (htTotalVS.ContainsKey(lKey.Key))
                    {
                        continue;
                    }
                    // The filter returns the whole group, including the current row, so the
                    // group's voucher is built the first time any of its rows is met.
                    dRows = dt.Select(lKey.Value);
                    htTotalVS.Add(lKey.Key, null);

                }
                else
                {
                    // Summary keys and BillID strings share one processed-set. Example: rows with
                    // BillID 5, 5, 8 yield two vouchers, the second row 5 being skipped.
                    if (htTotalVS.ContainsKey(dr["BillID"].ToString()))
                    {
                        continue;
                    }
                    // Selects every row of this bill, whatever its toll item, into a single
                    // voucher.
                    dRows = dt.Select(string.Format("BillID={0}", dr["BillID"]));

                    htTotalVS.Add(dr["BillID"].ToString(), null);
                }
                // Delegates to the row-array overload, which builds one voucher from the selected
                // group.
                lstVs.Add(GetNCCancelVoucher(objContext, htset, dRows, isSummary, isTax, isLateFee, isRedUnion));
            }
            return lstVs;
        }
        /// <summary>
        ///获取红冲凭证 
        /// </summary>
        /// <param name="objContext">上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="rows">NC红冲凭证</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <returns>NC凭证</returns>
        public static NCVoucher GetNCCancelVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            //出纳凭证
            NCVoucher vs = GetVoucher(htset, rows[0]);
            Hashtable hEntry = new Hashtable();
            // When the "isRecToll" setting is missing the lookup yields null, which
            // Convert.ToBoolean turns into false, so the default credit accounts are used.
            bool isRecToll = Convert.ToBoolean(htset["isRecToll"]);
            Hashtable htItemRow = GetItemRows(objContext, rows);
            foreach (DataRow tbRow in rows)
            {
                decimal amount = Convert.ToDecimal(tbRow["Amount"]);
                // With late fees enabled, the late fee is kept out of the main debit because it is
                // posted on its own lines below. Example: Amount 1000 and LateFee 50 give a 950
                // main debit plus a 50 late-fee debit.
                if (isLateFee)
                {
                    amount = Convert.ToDecimal(tbRow["Amount"]) - Convert.ToDecimal(tbRow["LateFee"]);
                }
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, "AmountSubject", Convert.ToInt32(tbRow["TollItemID"]), "CancelDebitItemID", 1, htItemRow, amount, "");
                //无净额入库时需拆分债权                
                string taxField = "";
                // Tax subject lookup: the settle-type key is read first, but the plain toll-item
                // key, read next, wins whenever both exist.
                if (htset.ContainsKey("TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"]) + "_" + tbRow["SettleTypeID"]))
                {
                    taxField = htset["TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"]) + "_" + tbRow["SettleTypeID"]].ToString();
                }
                if (htset.ContainsKey("TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"])))
                {
                    taxField = htset["TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"])].ToString();
                }

                // The last flag is the same four-part test that guards the tax line below, so the
                // credit amount is reduced for tax exactly when a matching tax line is written.
                amount = GetCreditAmount(Convert.ToDecimal(tbRow["Amount"]), Convert.ToDecimal(tbRow["LateFee"]), Convert.ToDecimal(tbRow["TaxRate"]), isLateFee, isTax && !Convert.ToBoolean(tbRow["isPreTax"]) && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "");//净额无税的话计算税额用来拆分
                string taxAmtField = "AmountAccSubject";
                string taxItemField = "CancelCreditItemID";
                // The isToll column is optional; when it is missing, or the row is not a toll, the
                // credit uses the default AmountAccSubject account and CancelCreditItemID items.
                if (isRecToll && tbRow.Table.Columns.Contains("isToll") && Convert.ToBoolean(tbRow["isToll"]))
                {
                    taxAmtField = "CancelRceTollAct";
                    taxItemField = "CancelRecTollID";
                }
                // Credit line on either the default or the received-toll account chosen above,
                // with no cash flow.
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, taxAmtField, Convert.ToInt32(tbRow["TollItemID"]), taxItemField, 0, htItemRow, amount, "");
                // Tax is split out only when tax export is on, the row is not pre-taxed, its
                // TaxAmount is non-zero and a tax subject is configured.
                if (isTax && !Convert.ToBoolean(tbRow["isPreTax"]) && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "")
                {
                    // The tax amount is derived from Amount, LateFee and TaxRate by GetTaxAmount
                    // rather than read from the TaxAmount column.
                    amount = GetTaxAmount(Convert.ToDecimal(tbRow["Amount"]), Convert.ToDecimal(tbRow["LateFee"]), Convert.ToDecimal(tbRow["TaxRate"]), isLateFee);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Tax, "TaxAmountSubject", Convert.ToInt32(tbRow["TollItemID"]), "TaxItemID", 0, htItemRow, amount, "");
                }


                //滞纳金
                if (isLateFee && Convert.ToDecimal(tbRow["LateFee"]) != 0)
                {
                    // The late-fee debit always carries the full LateFee, matching the amount left
                    // out of the main debit above.
                    amount = Convert.ToDecimal(tbRow["LateFee"]);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeDebit, "LateFeeSubject", Convert.ToInt32(tbRow["TollItemID"]), "LateFeeItemID", 1, htItemRow, amount, "");
                    if (isTax && !Convert.ToBoolean(tbRow["isPreTax"]) && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "")
                    {
                        // Without a tax split, amount still holds the full LateFee from the debit
                        // step, so the late-fee credit equals the debit.
                        amount = GetCreditAmount(Convert.ToDecimal(tbRow["LateFee"]), 0, Convert.ToDecimal(tbRow["TaxRate"]), false, true);//净额无税的话计算税额用来拆分
                    }
                    // The late-fee credit is written in every case; only its amount depends on the
                    // tax split above.
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeCredit, "LateFeeAccSubject", Convert.ToInt32(tbRow["TollItemID"]), "LateFeeCreditItemID", 0, htItemRow, amount, "");
                    if (isTax && !Convert.ToBoolean(tbRow["isPreTax"]) && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "")
                    {
                        // Late-fee tax is derived from LateFee alone, with isLateFee false so no
                        // further late fee is subtracted.
                        amount = GetTaxAmount(Convert.ToDecimal(tbRow["LateFee"]), 0, Convert.ToDecimal(tbRow["TaxRate"]), false);
                        GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeTax, "LateFeeTaxAmountSubject", Convert.ToInt32(tbRow["TollItemID"]), "LateFeeTaxItemID", 0, htItemRow, amount, "");
                    }
                }
                // Recorded per row, as in the other builders.
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }

        /// <summary>
        /// 得到NC押金收据凭证
        /// </summary>
        /// <param name="objContext">保存上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="dt">数据表</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <param name="isRedUnion">可否负数合并</param>
        /// <returns>NC凭证列表</returns>
        public static List<NCVoucher> GetNCForegiftVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule)
        {
            // Same grouping as the cancel list builder: one deposit-receipt voucher per summary
            // group or per BillID.
            List<NCVoucher> lstVs = new List<NCVoucher>();
            Hashtable htTotalVS = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                DataRow[] dRows = null;
                // The group key and its Select filter come from GetTotalKey with the same
                // isSummary flag and rule.
                KeyValuePair<string, string> lKey = GetTotalKey(dr, isSummary, rule);
                if (lKey.Key.Trim() != "")
                {
                    if (htTotalVS.ContainsKey(lKey.Key))
                    {
                        continue;
                    }
                    // Gathers the whole summary group on its first row.
                    dRows = dt.Select(lKey.Value);
                    htTotalVS.Add(lKey.Key, null);

                }
                else
                {
                    if (htTotalVS.ContainsKey(dr["BillID"].ToString()))
                    {
                        continue;
                    }
                    // Per-bill fallback when no summary key is produced.
                    dRows = dt.Select(string.Format("BillID={0}", dr["BillID"]));

                    htTotalVS.Add(dr["BillID"].ToString(), null);
                }
                // Builds the receipt voucher for this group.
                lstVs.Add(GetNCForegiftVoucher(objContext, htset, dRows, isSummary, isTax, isLateFee, isRedUnion));
            }
            return lstVs;
        }
        /// <summary>
        ///获取押金收据凭证
        /// </summary>
        /// <param name="objContext">上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="rows">NC押金收据凭证</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <returns>NC凭证</returns>
        public static NCVoucher GetNCForegiftVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            //出纳凭证
            NCVoucher vs = GetVoucher(htset, rows[0]);
            Hashtable hEntry = new Hashtable();
            string FCashFlow = "";
            Hashtable htItemRow = GetItemRows(objContext, rows);
            foreach (DataRow tbRow in rows)
            {
                decimal amount = Convert.ToDecimal(tbRow["Amount"]);
                // For receipts the cash flow from "F_RecFlow" goes on the credit line, while the
                // debit gets "". This is the reverse of the refund builder.
                FCashFlow = htset.ContainsKey("F_RecFlow" + tbRow["TollItemID"]) ? Convert.ToString(htset["F_RecFlow" + tbRow["TollItemID"]]) : "";//O_Cashflow 现金流量
                // The debit posts the full Amount to the F_NCNumber subject of the row's toll
                // item.
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, "F_NCNumber", Convert.ToInt32(tbRow["TollItemID"]), "F_RecDebitItemID", 1, htItemRow, amount, "");
                amount = Convert.ToDecimal(tbRow["Amount"]);
                // The credit posts the same full Amount, so each receipt row balances on its own.
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, "F_AccSubject", Convert.ToInt32(tbRow["TollItemID"]), "F_RecCreditItemID", 0, htItemRow, amount, FCashFlow);
                // Appended per row.
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }
        /// <summary>
        /// 得到NC出纳付款凭证
        /// </summary>
        /// <param name="objContext">保存上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="dt">数据表</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <param name="isRedUnion">可否负数合并</param>
        /// <returns>NC凭证列表</returns>
        public static List<NCVoucher> GetNCOtherPayVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule)
        {
            // Same grouping as the other list builders, producing cashier payment vouchers.
            List<NCVoucher> lstVs = new List<NCVoucher>();
            Hashtable htTotalVS = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                DataRow[] dRows = null;
                // The summary key decides whether rows merge across bills.
                KeyValuePair<string, string> lKey = GetTotalKey(dr, isSummary, rule);
                if (lKey.Key.Trim() != "")
                {
                    if (htTotalVS.ContainsKey(lKey.Key))
                    {
                        continue;
                    }
                    // Selects all rows of the summary group.
                    dRows = dt.Select(lKey.Value);
                    htTotalVS.Add(lKey.Key, null);

                }
                else
                {
                    if (htTotalVS.ContainsKey(dr["BillID"].ToString()))
                    {
                        continue;
                    }
                    // Per-bill fallback.
                    dRows = dt.Select(string.Format("BillID={0}", dr["BillID"]));

                    htTotalVS.Add(dr["BillID"].ToString(), null);
                }
                // Builds the payment voucher for this group.
                lstVs.Add(GetNCOtherPayVoucher(objContext, htset, dRows, isSummary, isTax, isLateFee, isRedUnion));
            }
            return lstVs;
        }
        /// <summary>
        ///获取NC出纳付款凭证 
        /// </summary>
        /// <param name="objContext">上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="rows">NC出纳付款凭证</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <returns>NC凭证</returns>
        public static NCVoucher GetNCOtherPayVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            //出纳凭证
            NCVoucher vs = GetVoucher(htset, rows[0]);
            Hashtable hEntry = new Hashtable();
            string FCashFlow = "";
            Hashtable htItemRow = GetItemRows(objContext, rows);
            foreach (DataRow tbRow in rows)
            {
                decimal amount = Convert.ToDecimal(tbRow["Amount"]);
                // Payment cash flow is read from the per-toll-item "O_PayFlow" key and attached to
                // the debit line.
                FCashFlow = htset.ContainsKey("O_PayFlow" + tbRow["TollItemID"]) ? Convert.ToString(htset["O_PayFlow" + tbRow["TollItemID"]]) : "";//O_Cashflow 现金流量
                // Debit and credit both post the row's full Amount.
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, "O_PayDebit", Convert.ToInt32(tbRow["TollItemID"]), "O_PayDebitItemID", 1, htItemRow, amount, FCashFlow);
                amount = Convert.ToDecimal(tbRow["Amount"]);
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, "O_PayCredit", Convert.ToInt32(tbRow["TollItemID"]), "O_PayCreditItemID", 0, htItemRow, amount, "");
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }
        /// <summary>
        /// 得到NC预入账凭证
        /// </summary>
        /// <param name="objContext">保存上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="dt">数据表</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <param name="isRedUnion">可否负数合并</param>
        /// <returns>NC凭证列表</returns>
        public static List<NCVoucher> GetNCPreJnlVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule)
        {
            // Same grouping as the other list builders, producing pre-posting vouchers.
            List<NCVoucher> lstVs = new List<NCVoucher>();
            Hashtable htTotalVS = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                DataRow[] dRows = null;
                // Summary key and filter come from GetTotalKey.
                KeyValuePair<string, string> lKey = GetTotalKey(dr, isSummary, rule);
                if (lKey.Key.Trim() != "")
                {
                    if (htTotalVS.ContainsKey(lKey.Key))
                    {
                        continue;
                    }
                    // Selects all rows of the summary group.
                    dRows = dt.Select(lKey.Value);
                    htTotalVS.Add(lKey.Key, null);

                }
                else
                {
                    if (htTotalVS.ContainsKey(dr["BillID"].ToString()))
                    {
                        continue;
                    }
                    // Per-bill fallback.
                    dRows = dt.Select(string.Format("BillID={0}", dr["BillID"]));

                    htTotalVS.Add(dr["BillID"].ToString(), null);
                }
                // Builds the pre-posting voucher for this group.
                lstVs.Add(GetNCPreJnlVoucher(objContext, htset, dRows, isSummary, isTax, isLateFee, isRedUnion));
            }
            return lstVs;
        }
        /// <summary>
        ///获取NC预入账凭证 
        /// </summary>
        /// <param name="objContext">上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="rows">NC预入账凭证</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <returns>NC凭证</returns>
        public static NCVoucher GetNCPreJnlVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            //出纳凭证
            NCVoucher vs = GetVoucher(htset, rows[0]);
            Hashtable hEntry = new Hashtable();
            string FCashFlow = "";
            Hashtable htItemRow = GetItemRows(objContext, rows);
            foreach (DataRow tbRow in rows)
            {
                decimal amount = Convert.ToDecimal(tbRow["Amount"]);
                // The settle-type-specific flow key wins; otherwise the per-toll-item key is used;
                // otherwise "" is used.
                FCashFlow = htset.ContainsKey("PreJnlFlow" + tbRow["TollItemID"] + "_" + tbRow["SettleTypeID"]) ? Convert.ToString(htset["PreJnlFlow" + tbRow["TollItemID"] + "_" + tbRow["SettleTypeID"]]) : htset.ContainsKey("PreJnlFlow" + tbRow["TollItemID"]) ? Convert.ToString(htset["PreJnlFlow" + tbRow["TollItemID"]]) : "";//O_Cashflow 现金流量
                #region 净额
                // The debit always carries the full Amount; the late-fee setting is not used in
                // pre-posting.
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, "PreSubject", Convert.ToInt32(tbRow["TollItemID"]), "PreJnlDebitItemID", 1, htItemRow, amount, "");
                //无净额入库时需拆分债权                
                string taxField = "";
                // As in the cancel builder, the plain toll-item tax key overrides the settle-type
                // key when both are present.
                if (htset.ContainsKey("TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"]) + "_" + Convert.ToInt32(tbRow["SettleTypeID"])))
                {
                    taxField = htset["TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"]) + "_" + Convert.ToInt32(tbRow["SettleTypeID"])].ToString();
                }
                if (htset.ContainsKey("TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"])))
                {
                    taxField = htset["TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"])].ToString();
                }
                // The net credit subtracts the stored TaxAmount column. Example: Amount 1060 and
                // TaxAmount 60 give a credit of 1000 and a tax line of 60, balancing the 1060
                // debit.
                if (isTax && taxField.Trim() != "")
                {
                    amount = Convert.ToDecimal(tbRow["Amount"]) - Convert.ToDecimal(tbRow["TaxAmount"]);//计算金额扣除税金
                }
                else
                {
                    // Without a tax subject, the whole Amount goes to the credit side.
                    amount = Convert.ToDecimal(tbRow["Amount"]);
                }
                #endregion
                // Pre-posting attaches its cash flow to the credit line.
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, "PreAccSubject", Convert.ToInt32(tbRow["TollItemID"]), "PreJnlCreditItemID", 0, htItemRow, amount, FCashFlow);
                #region 税金
                //税金
                if (isTax && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "")
                {
                    // The tax line takes the TaxAmount column directly and shares the credit's
                    // cash flow. If TaxAmount is 0, the credit above already kept the full Amount,
                    // so skipping this line keeps the voucher balanced.
                    amount = Convert.ToDecimal(tbRow["TaxAmount"]);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Tax, "TaxAmountSubject", Convert.ToInt32(tbRow["TollItemID"]), "TaxItemID", 0, htItemRow, amount, FCashFlow);
                }
                #endregion
                // Appended per row.
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }
        /// <summary>
        /// 得到NC发生额凭证
        /// </summary>
        /// <param name="objContext">保存上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="dt">数据表</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <param name="isRedUnion">可否负数合并</param>
        /// <returns>NC凭证列表</returns>
        public static List<NCVoucher> GetNCJnlVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule,int EntityID)
        {
            // Same grouping as the other list builders; each group becomes either a normal journal
            // voucher or a refund journal voucher.
            List<NCVoucher> lstVs = new List<NCVoucher>();
            Hashtable htTotalVS = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                DataRow[] dRows = null;
                // Summary key and filter come from GetTotalKey.
                KeyValuePair<string, string> lKey = GetTotalKey(dr, isSummary, rule);
                if (lKey.Key.Trim() != "")
                {
                    if (htTotalVS.ContainsKey(lKey.Key))
                    {
                        continue;
                    }
                    // Selects all rows of the summary group.
                    dRows = dt.Select(lKey.Value);
                    htTotalVS.Add(lKey.Key, null);

                }
                else
                {
                    if (htTotalVS.ContainsKey(dr["BillID"].ToString()))
                    {
                        continue;
                    }
                    // Per-bill fallback.
                    dRows = dt.Select(string.Format("BillID={0}", dr["BillID"]));

                    htTotalVS.Add(dr["BillID"].ToString(), null);
                }
                // The choice uses JnlAmount of the row that opened the group only. Example:
                // JnlAmount -200 with isRedUnion false gives a refund voucher; with isRedUnion
                // true the negative group stays a normal voucher.
                if (Convert.ToDecimal(dr["JnlAmount"]) >= 0 || isRedUnion)
                {
                    // EntityID is passed only to the normal journal builder.
                    lstVs.Add(GetNCJnlVoucher(objContext, htset, dRows, isSummary, isTax, isLateFee, isRedUnion,EntityID));
                }
                else
                {
                    // Negative groups that may not be merged as red amounts are posted through the
                    // refund builder.
                    lstVs.Add(GetRefundJnlVoucher(objContext, htset, dRows, isSummary, isTax, isLateFee, isRedUnion));
                }
            }
            return lstVs;
        }
        /// <summary>
        /// 得到凭证录入行
        /// </summary>
        /// <param name="objContext">保存上下文</param>
        /// <param name="htEntry">分录集合</param>
        /// <param name="dr">数据行</param>
        /// <param name="htset">变量集合</param>
        /// <param name="EntryType">分录类型</param>
        /// <param name="ActKey">科目字段</param>
        /// <param name="TollItemID">费用项ID</param>
        /// <param name="ItemKey">辅助核算条件</param>
        /// <param name="FDC">借贷方向</param>
        /// <param name="htItem">代表性数据集合</param>
        /// <param name="Amount">金额</param>
        /// <param name="CashFlow">现金流量</param>
        private static void GetJnlEntry(ObjectContext objContext, NCVoucher vs, Hashtable htEntry, DataRow dr, Hashtable htset, NCEntryType EntryType, string ActKey, int TollItemID, string ItemKey, int FDC, Hashtable htItem, decimal Amount, string CashFlow)
        {
            // Stays "" unless an "Exp" setting exists for this entry type and bill type.
            string subjectExp = "";//科目获取值方式
            // Subject code resolved from ActKey settings below; stays "" when none match.
            string subjectCat = "";//科目编码
            // Identifies the auxiliary item combination so that lines with different items are not
            // merged.
            string HashStr = "";//hashCode
            // Empty list when no auxiliary setting matches.
            List<NCVoucherItem> lstItems = new List<NCVoucherItem>();

            //辅助核算
            if (htset.ContainsKey(ItemKey + TollItemID + "_" + dr["SettleTypeID"]))
            {
                // The configured value is an integer passed to GetTollItems, which returns the
                // item hash as Key and the NCVoucherItem list as Value.
                DictionaryEntry deItem = GetTollItems(htset, dr, htItem, Convert.ToInt32(htset[ItemKey + TollItemID + "_" + dr["SettleTypeID"]]));
                HashStr = deItem.Key.ToString();
                lstItems = deItem.Value as List<NCVoucherItem>;
            }

            // The plain toll-item auxiliary key, when present, replaces any settle-type result
            // found above.
            if (htset.ContainsKey(ItemKey + TollItemID))
            {
                DictionaryEntry deItem = GetTollItems(htset, dr, htItem, Convert.ToInt32(htset[ItemKey + TollItemID]));
                HashStr = deItem.Key.ToString();
                lstItems = deItem.Value as List<NCVoucherItem>;
            }

            //默认科目获取方式：来自变量
            if (htset.ContainsKey("Exp" + (int)EntryType + "_" + dr["BillType"]))
            {
                // The configured expression is resolved against the row by GetJnlColValue, and the
                // result's string form becomes part of the new entry and of the merge key.
                subjectExp = htset["Exp" + (int)EntryType + "_" + dr["BillType"]].ToString();
                subjectExp = GetJnlColValue(dr, subjectExp).ToString();
            }
            // The plain ActKey+TollItemID subject is the lowest-priority choice.
            if (htset.ContainsKey(ActKey + TollItemID)) //选择科目自定义字段                    
            {
                subjectCat = htset[ActKey + TollItemID].ToString();                
            }
            // Precedence is settle-type key, then the "_0" key, then the plain key. Example:
            // ActKey "AmountSubject", TollItemID 7, SettleTypeID 3 checks "AmountSubject7_3", then
            // "AmountSubject7_0", and otherwise keeps "AmountSubject7".
            if (htset.ContainsKey(ActKey + TollItemID + "_" + dr["SettleTypeID"]))//按结算方式获取凭证科目
            {
                subjectCat = htset[ActKey + TollItemID + "_" + dr["SettleTypeID"]].ToString();                
            }
            else if (htset.ContainsKey(ActKey + TollItemID + "_" + 0))//按结算方式获取凭证科目     
            {
                // "_0" serves as a catch-all settle type for this toll item.
                subjectCat = htset[ActKey + TollItemID + "_" + 0].ToString();
            }            
            NCVoucherEntry tpAnalyJnl = null;
            // Lines merge only when entry type, expression, subject, item hash and cash flow all
            // match. Date, currency and exchange rate are not part of the key.
            string strKey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", EntryType, subjectExp, subjectCat, HashStr, 0, 0, CashFlow);
            // Because hEntry is created per voucher, merging never crosses vouchers.
            if (htEntry.ContainsKey(strKey))
            {
                tpAnalyJnl = htEntry[strKey] as NCVoucherEntry;
            }
            else
            {//无可合并分录，则新增一条凭证分录记录
                int settleTypeID = 0;
                // A non-numeric or null SettleTypeID leaves settleTypeID at 0.
                int.TryParse(dr["SettleTypeID"].ToString(), out settleTypeID);
                // Date, exchange rate and currency come from the row that creates the entry; rows
                // merged into it later only add their amounts.
                tpAnalyJnl = GetNewVoucherEntry(subjectExp, Convert.ToDateTime(dr["Date"]), Convert.ToDecimal(dr["ExchangeRate"]),
                                                dr["Currency"].ToString(),
                                                "", htset, settleTypeID, subjectCat, lstItems);
                // Entries are numbered from 1 in the order they are first created within the
                // voucher.
                tpAnalyJnl.Detailindex = vs.Entrys.Count + 1;
                // Registers the entry under its key so that later matching rows accumulate into
                // it.
                htEntry[strKey] = tpAnalyJnl;
                // The cash flow is set only at creation; it is part of the key, so merged rows
                // always carry the same value.
                tpAnalyJnl.Pk_cashflow = CashFlow;
                vs.Entrys.Add(tpAnalyJnl);
            }
            // FDC 1 means debit; any other value is treated as credit.
            if (FDC == 1)//借方
            {
                // Debit lines carry DC 0.
                tpAnalyJnl.DC = 0;
                tpAnalyJnl.Debitamount += Amount;
                // The local amount is set equal to the original amount; no exchange rate is
                // applied here.
                tpAnalyJnl.Localdebitamount = tpAnalyJnl.Debitamount;
            }
            else//贷方
            {
                // Credit lines carry DC 1, and the credit amount accumulates the same way as the
                // debit.
                tpAnalyJnl.DC = 1;
                tpAnalyJnl.Creditamount += Amount;
                tpAnalyJnl.Localcreditamount = tpAnalyJnl.Creditamount;
            }

        }
   



        
        /// <summary>
        ///获取NC发生额凭证 
        /// </summary>
        /// <param name="objContext">上下文</param>
        /// <param name="htset">变量集合</param>
        /// <param name="rows">NC发生额凭证</param>
        /// <param name="isSummary">是否摘要聚合</param>
        /// <returns>NC凭证</returns>
        public static NCVoucher GetRefundJnlVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            //出纳凭证
            NCVoucher vs = GetVoucher(htset, rows[0]);
            Hashtable hEntry = new Hashtable();
            Hashtable htItemRow = GetItemRows(objContext, rows);
            string actKey = "RefundSubject";
            string itemKey = "CashRdDebitItemID";
            int billType = Convert.ToInt32(rows[0]["BillType"]);
            string FCashFlow = "";
            foreach (DataRow tbRow in rows)
            {
                // Account and item keys are reset each row because the tax branch below overwrites
                // them.
                actKey = "RefundSubject";
                itemKey = "CashRdDebitItemID";
                decimal amount = Convert.ToDecimal(tbRow["Amount"]);
                if (isLateFee)
                {
                    // The late fee is removed from the main refund debit because it gets its own
                    // debit line below.
                    amount = Convert.ToDecimal(tbRow["Amount"]) - Convert.ToDecimal(tbRow["LateFee"]);//计算金额包含滞纳金                    
                }
                // The settle-type-specific refund flow key wins over the per-toll-item key; with
                // neither, the flow is "".
                FCashFlow = htset.ContainsKey("CashRefundFlow" + tbRow["TollItemID"] + "_" + tbRow["SettleTypeID"]) ? Convert.ToString(htset["CashRefundFlow" + tbRow["TollItemID"] + "_" + tbRow["SettleTypeID"]]) :
                            htset.ContainsKey("CashRefundFlow" + tbRow["TollItemID"]) ? Convert.ToString(htset["CashRefundFlow" + tbRow["TollItemID"]]) : "";//O_Cashflow 现金流量
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Debit, actKey, Convert.ToInt32(tbRow["TollItemID"]), itemKey, 1, htItemRow, amount, FCashFlow);
                string taxField = "";
                // The plain toll-item tax key overrides the settle-type key when both exist.
                if (htset.ContainsKey("TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"]) + "_" + Convert.ToInt32(tbRow["SettleTypeID"])))
                {
                    taxField = htset["TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"]) + "_" + Convert.ToInt32(tbRow["SettleTypeID"])].ToString();
                }
                if (htset.ContainsKey("TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"])))
                {
                    taxField = htset["TaxAmountSubject" + Convert.ToInt32(tbRow["TollItemID"])].ToString();
                }

                // Unlike the cancel path, isPreTax is not checked here; the credit is reduced only
                // when the tax line below is written.
                amount = GetCreditAmount(Convert.ToDecimal(tbRow["Amount"]), Convert.ToDecimal(tbRow["LateFee"]), Convert.ToDecimal(tbRow["TaxRate"]), isLateFee, isTax && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "");
                // The refund credit reuses the CashRdDebitItemID auxiliary key, so both sides
                // resolve the same configured items.
                actKey = "RefundAccSubject";
                itemKey = "CashRdDebitItemID";
                GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Credit, actKey, Convert.ToInt32(tbRow["TollItemID"]), itemKey, 0, htItemRow, amount, "");

                #region 计算税额金额
                // The tax line is written under the same condition that reduced the credit above.
                if (isTax && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "")
                {
                    actKey = "TaxAmountSubject";
                    itemKey = "TaxItemID";
                    amount = GetTaxAmount(Convert.ToDecimal(tbRow["Amount"]), Convert.ToDecimal(tbRow["LateFee"]), Convert.ToDecimal(tbRow["TaxRate"]), isLateFee);
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.Tax, actKey, Convert.ToInt32(tbRow["TollItemID"]), itemKey, 0, htItemRow, amount, "");

                }
                #endregion

                //滞纳金
                if (isLateFee && Convert.ToDecimal(tbRow["LateFee"]) != 0)
                {
                    // The late-fee debit carries the full LateFee.
                    amount = Convert.ToDecimal(tbRow["LateFee"]);
                    // FCashFlow is overwritten for the late-fee lines; the next row recomputes it
                    // at the top of the loop, so this value is not carried over.
                    FCashFlow = htset.ContainsKey("LateFeeFlow" + tbRow["TollItemID"] + "_" + tbRow["SettleTypeID"]) ? Convert.ToString(htset["LateFeeFlow" + tbRow["TollItemID"] + "_" + tbRow["SettleTypeID"]]) :
                            htset.ContainsKey("LateFeeFlow" + tbRow["TollItemID"]) ? Convert.ToString(htset["LateFeeFlow" + tbRow["TollItemID"]]) : "";//O_Cashflow 现金流量
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeDebit, "LateFeeSubject", Convert.ToInt32(tbRow["TollItemID"]), "LateFeeItemID", 1, htItemRow, amount, FCashFlow);
                    #region 税金
                    if (isTax && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "")
                    {
                        // isTax is already true inside this guard, so the split is always
                        // requested here.
                        amount = GetCreditAmount(Convert.ToDecimal(tbRow["LateFee"]), 0, Convert.ToDecimal(tbRow["TaxRate"]), false, isTax);
                    }
                    #endregion

                    // Without a tax split, the credit equals the full LateFee from the debit.
                    GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeCredit, "LateFeeAccSubject", Convert.ToInt32(tbRow["TollItemID"]), "LateFeeCreditItemID", 0, htItemRow, amount, "");

                    #region 税金
                    //税金
                    amount = GetTaxAmount(Convert.ToDecimal(tbRow["LateFee"]), 0, Convert.ToDecimal(tbRow["TaxRate"]), false);
                    // The late-fee tax is computed unconditionally above but posted only under the
                    // same tax condition.
                    if (isTax && Convert.ToDecimal(tbRow["TaxAmount"]) != 0 && taxField.Trim() != "")
                    {
                        GetJnlEntry(objContext, vs, hEntry, tbRow, htset, NCEntryType.LateFeeTax, "LateFeeTaxAmountSubject", Convert.ToInt32(tbRow["TollItemID"]), "LateFeeTaxItemID", 0, htItemRow, amount, "");
                    }
                    #endregion
                }
                // Appended per row.
                vs.LstBillID.Add(Convert.ToInt32(tbRow["BillID"]));
            }
            return vs;
        }



        

        /// <summary>
        /// 根据设置获取欠费客户
        /// </summary>
        /// <param name="objContext">上下文</param>
        /// <param name="lstCustomer">客户列表</param>
        /// <param name="LstToll">费用项列表</param>
        /// <returns>table</returns>
        private static DataTable GetLongArrearCustomer(ObjectContext objContext, List<string> lstCustomer, List<string> LstToll)
        {
            // LongArrear is run first with the same context, before the arrear query below.
            LongArrear(objContext);//计算长期欠费月份
            // Only entries that parse as long are kept, so the joined list holds numeric IDs for
            // the SQL IN clause.
            string strCustomerIDs = string.Join(",", lstCustomer.Where(s => { long n; return long.TryParse(s, out n); }).ToArray());
            // The toll ID list is filtered the same way.
            string strLongTolls = string.Join(",", LstToll.Where(s => { long n; return long.TryParse(s, out n); }).ToArray());
            // An empty list becomes NULL, so "in (NULL)" matches no rows while the SQL stays well
            // formed.
            if (strCustomerIDs == "") strCustomerIDs = "NULL";
            if (strLongTolls == "") strLongTolls = "NULL";
            // A null result is treated as "", and single quotes are doubled for the quoted
            // literals in the query.
            string strLongArrear = (LongArrearNumber(objContext) ?? "").Replace("'", "''");
            NativeQueryCommand nqCmd = new NativeQueryCommand();
            // For each listed customer, the query takes toll rows that are unreceived or whose ID
            // is in the toll list, optionally limited to item numbers in the comma list. It
            // returns the days since the earliest ShouldTollDate divided by 30.00, so 90 days
            // gives 3.00; a null date gives 0.
            string strSQL = string.Format(@"
select CustomerID,isNull(DateDiff(day,Min(shouldTollDate),getdate())/30.00,0) as LongArrear from (
select CustomerID,ShouldTollDate from jzGeneralToll a left join jzTollItem i on a.TollItemID=i.ID where CustomerID in ({0}) and (Received=0 or a.ID in ({3}) ) and ('{1}'='' or i.Number in ('{2}'))
) t  group by CustomerID
", strCustomerIDs, strLongArrear, strLongArrear.Replace(",", "','"), strLongTolls);
            nqCmd.CommandText = strSQL;
            // Runs the query on the context's connection string and returns one row per customer
            // that has matching tolls.
            return new SqlNativeQuery().GetDataTable(objContext.ConnectionString, nqCmd);
        }
    }
}
