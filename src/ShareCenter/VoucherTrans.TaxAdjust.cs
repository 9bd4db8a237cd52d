/*
 * Builds accounting vouchers for the share centre from data rows, mainly tax-adjustment vouchers
 * for settled advance-receipt (PreJnl) bills whose latest income or refund date falls in the
 * current period. GetPreJnlTaxAdjustVoucher drives the tax flow. GetPreJnlSettle picks the
 * eligible PreJnl IDs and GetPreJnlCancelTaxAdjust loads their adjustment rows. The share-centre
 * entity supplies settings, the user mapping and the org code, and GetTaxAjustVoucher builds one
 * voucher per GroupID. GetVoucher groups rows the same way for the other voucher kinds and picks
 * entry lines by its flags. Both builders send each voucher through CheckVoucher, append passing
 * ones to the caller's list and log the rest in the shared lsVoucherCheckMsg field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Core;
using System.Data;
using System.Collections;
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common.Enum;
using Jallevex.DAL;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        /// <summary>
        /// 调整税额
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="htset"></param>
        /// <param name="vouchers"></param>
        /// <param name="voucherType"></param>
        /// <param name="orgCode"></param>
        /// <param name="user"></param>
        public void GetTaxAjustVoucher(DataTable dt, Hashtable htset, List<easVoucher> vouchers, string voucherType, string orgCode, Dictionary<int, string> user, bool isTax)
        {
            // groupids holds the GroupIDs already handled, compared as strings. Each group
            // therefore yields at most one voucher even though the loop visits every row, and
            // groups are built in the order their first row appears in dt.
            List<string> groupids = new List<string>();
            List<int> preJnlIDsAdd = new List<int>();
            foreach (DataRow drTS in dt.Rows)
            {
                if (!groupids.Contains(drTS["GroupID"].ToString()))
                {
                    groupids.Add(drTS["GroupID"].ToString());
                    // The filter compares GroupID as quoted text, so every row whose GroupID
                    // converts to the same string lands in this group, including drTS itself.
                    DataRow[] rows = dt.Select(string.Format("GroupID='{0}'", drTS["GroupID"]));

                    DataRow row = null;
                    try
                    {
                        // The header row is the group's lowest BillNo in string order, so "B10"
                        // comes before "B9". If the ordering throws, the first selected row is
                        // used instead. GetVoucherBill receives only this one row.
                        row = rows.OrderBy(t => t["BillNo"].ToString()).First();
                    }
                    catch
                    {
                        row = rows[0];
                    }

                    // htset must contain DefUser. A missing key gives null from the Hashtable
                    // indexer, and ToString then throws.
                    easVoucher voucher = GetVoucherBill(row, orgCode, voucherType, user, htset["DefUser"].ToString());
                    voucher.isLateFeeVoucher = false;
                    // VoucherNo is the 1-based position the voucher would take in vouchers: with
                    // two vouchers already added it is "3". Only added vouchers raise the count,
                    // so a group rejected below does not use up a number.
                    voucher.VoucherNo = (vouchers.Count + 1).ToString();
                    // dicPreJnlTaxAdjust maps PreJnlID to TollItemID to TaxAmount, filled only
                    // from rows with non-zero tax. The direct casts need int and decimal columns.
                    // A second row with the same PreJnlID and TollItemID makes Dictionary.Add
                    // throw.
                    voucher.dicPreJnlTaxAdjust = new Dictionary<int, Dictionary<int, decimal>>();

                    Hashtable refKeys;

                    refKeys = new Hashtable();
                    preJnlIDsAdd.Clear();
                    foreach (DataRow row1 in rows)
                    {
                        String s = "";
                        // Rows whose TaxAmount is null or zero add nothing. Past this test
                        // TaxAmount is non-null, so the (decimal) casts below never meet DBNull.
                        if (Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)) != 0)
                        {
                            if (!voucher.dicPreJnlTaxAdjust.ContainsKey((int)row1["PreJnlID"]))
                            {
                                Dictionary<int, decimal> dicPreJnlTaxAdjust = new Dictionary<int, decimal>();
                                dicPreJnlTaxAdjust.Add((int)row1["TollItemID"], (decimal)row1["TaxAmount"]);
                                voucher.dicPreJnlTaxAdjust.Add((int)row1["PreJnlID"], dicPreJnlTaxAdjust);
                            }
                            else
                            {
                                voucher.dicPreJnlTaxAdjust[(int)row1["PreJnlID"]].Add((int)row1["TollItemID"], (decimal)row1["TaxAmount"]);
                            }
                            s = "X";
                            // Each taxed row passes its tax amount to two calls, both using
                            // X-prefixed settings keys. The first uses the XDebit account, item
                            // and abstract keys with side 0, and the second uses the XOffsetTax
                            // keys with side 1. A row with TaxAmount 6 therefore passes 6 in both
                            // calls.
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "DebitAct", Convert.ToInt32(row1["TollItemID"]), s + "DebitItem", s + "DebitAbstract", 0, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "OffsetTaxAct", Convert.ToInt32(row1["TollItemID"]), s + "OffsetTaxItem", s + "OffsetTaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                        }
                    }

                    // A group with no detail lines is logged under its BillNo with the
                    // no-adjustment message and produces no voucher. The continue moves on to the
                    // next row of dt.
                    if (voucher.Details.Count == 0)
                    {
                        lsVoucherCheckMsg.Add(new KeyValuePair<string, string>(voucher.BillNo, "没有税额调整，不需生成凭证"));
                        continue;
                    }
                    else
                    {
                        foreach (var item in voucher.Details)
                        {
                            // Every detail's abstract is overwritten with the fixed tax-adjustment
                            // text, replacing any abstract set during GetTollEntry.
                            item.EntryAbstract = "税额调整";
                        }


                        String strMessage = "";
                        // A voucher that fails CheckVoucher, because of a blank account or unequal
                        // debit and credit totals, is logged with the reason and dropped. Only
                        // passing vouchers reach the caller's list.
                        if (!CheckVoucher(voucher, ref strMessage))
                        {
                            lsVoucherCheckMsg.Add(new KeyValuePair<string, string>(voucher.BillNo, strMessage));
                            continue;
                        }
                        vouchers.Add(voucher);
                    }

                }
            }
        }

        /// <summary>
        /// 生成凭证
        /// </summary>
        /// <param name="dt">取数据存储过程</param>
        /// <param name="htset">传输配置键值对</param>
        /// <param name="vouchers">传出的 要生成的凭证 集合</param>
        /// <param name="voucherType">凭证消息中的类型 应收、虚拟收款、预收冲应收，预收冲账外款</param>
        /// <param name="orgCode">凭证大类</param>
        /// <param name="user">用户配置</param>
        /// <param name="isTax">是否计算税额</param>
        /// <param name="isCancel">是否负数反冲凭证</param>
        /// <param name="isPatchUp">是否补调</param>
        private void GetVoucher(DataTable dt, Hashtable htset, List<easVoucher> vouchers, string voucherType, string orgCode, Dictionary<int, string> user, bool isTax, bool isCancel, bool isPatchUp=false, bool isLateFee=false,bool isConverter =false)
        {
            List<string> groupids = new List<string>();
            List<int> preJnlIDsAdd = new List<int>();
            foreach (DataRow drTS in dt.Rows)
            {
                // Grouping works as in GetTaxAjustVoucher: one voucher per distinct GroupID,
                // headed by the row with the lowest BillNo.
                if (!groupids.Contains(drTS["GroupID"].ToString()))
                {
                    groupids.Add(drTS["GroupID"].ToString());
                    DataRow[] rows = dt.Select(string.Format("GroupID='{0}'", drTS["GroupID"]));

                    DataRow row = null;
                    try
                    {
                        row = rows.OrderBy(t => t["BillNo"].ToString()).First();
                    }
                    catch
                    {
                        row = rows[0];
                    }

                    easVoucher voucher = GetVoucherBill(row, orgCode, voucherType, user, htset["DefUser"].ToString());
                    // Late-fee vouchers get "LF" in front of RefInfo and BillNo, so bill B1 is
                    // reported and returned as LFB1.
                    if (isLateFee)
                    {
                        voucher.isLateFeeVoucher = true;
                        voucher.RefInfo = "LF" + voucher.RefInfo;
                        voucher.BillNo = "LF"+voucher.BillNo;
                    }
                    else
                    {
                        voucher.isLateFeeVoucher = false;
                    }

                    voucher.VoucherNo = (vouchers.Count + 1).ToString();

                    Hashtable refKeys;

                    refKeys = new Hashtable();
                    string s = ""; //分录摘要和会计科目组的前缀
                    bool isTollTaxAdjustSettle = false;
                    // The prefix selects the family of htset keys the entry lines read: X for
                    // cancel, V for patch-up, LF for late fee, none otherwise. The first true flag
                    // wins in that order, and the same order picks the entry branch below.
                    if (isCancel)//是负数凭证
                    {
                        s = "X";
                        // isInvoice is read from drTS, the row that opened the group, and applies
                        // to every row of the group.
                        isTollTaxAdjustSettle = drTS["isInvoice"].ToString() == "1";
                    }
                    else if (isPatchUp)
                    {
                        s = "V";
                    }
                    else if(isLateFee)
                    {
                        s = "LF";
                    }

                    // isConverter is checked last, so CK replaces any prefix chosen above. The
                    // entry branch below still tries isCancel, isPatchUp and isLateFee before
                    // isConverter.
                    if (isConverter)
                    {
                        s = "CK";
                    }

                    // These BillType codes route the tax line to the unprefixed NewTaxAct account
                    // key, unless the row's CalcStartDate is earlier than the TaxDate setting.
                    List<int> taxcrHashtable = new List<int>() { 601, 602, 604, 607, 608, 610, 611, 612, 614 };
                    preJnlIDsAdd.Clear();
                    // confirm is reset for each group. It is read from TollConfirm only in cancel
                    // mode when that column exists. Otherwise it stays 0 and the confirm block
                    // after the branches never runs.
                    int confirm = 0;
                    foreach (DataRow row1 in rows)
                    {
                        if (isCancel && dt.Columns.Contains("TollConfirm"))
                        {
                            confirm = Convert.ToInt32(row1["TollConfirm"]);
                        }
                        if (isCancel)
                        {
                            if (isTollTaxAdjustSettle)
                            {
                                #region 应收一致不用考虑差额   会计科目 借方--无税金额   贷方--有税金额---负数

                                // For invoiced groups the tax line uses the OffsetTax keys. With
                                // Amount 106 and TaxAmount 6, the debit gets 106-6=100 on side 0,
                                // the tax line gets -6 and the credit gets 106, both on side 1.
                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "DebitAct", Convert.ToInt32(row1["TollItemID"]), s + "DebitItem", s + "DebitAbstract", 0, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)) - Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                                if (Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)) != 0)
                                {
                                    GetTollEntry(voucher, refKeys, row1, htset, 0, s + "OffsetTaxAct", Convert.ToInt32(row1["TollItemID"]), s + "OffsetTaxItem", s + "OffsetTaxAbstract", 1, 0 - Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                                }
                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, false);

                                #endregion
                            }
                            else
                            {
                                #region 负数凭证 会计科目 借方--无税金额   贷方--有税金额---负数
                                // Non-invoiced cancel groups post the same three amounts, but the
                                // tax line reads the prefixed Tax keys instead of the OffsetTax
                                // keys.
                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "DebitAct", Convert.ToInt32(row1["TollItemID"]), s + "DebitItem", s + "DebitAbstract", 0, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)) - Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                                if (Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)) != 0)
                                {
                                    GetTollEntry(voucher, refKeys, row1, htset, 0, s + "TaxAct", Convert.ToInt32(row1["TollItemID"]), s + "TaxItem", s + "TaxAbstract", 1, 0 - Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                                }
                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, false);
                                #endregion
                            }

                        }
                        else if (isPatchUp)
                        {
                            // Patch-up posts only TaxAmount, on both the V debit and V credit
                            // keys, with the first boolean argument true. Amount is not used.
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "DebitAct", Convert.ToInt32(row1["TollItemID"]), s + "DebitItem", s + "DebitAbstract", 0, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), true, false);
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), true, false);
                        }
                        else if (isLateFee)
                        {
                            // For a late fee with Amount 106 and TaxAmount 6, the debit gets 106,
                            // and the tax line (only when non-zero) gets 6 and the credit gets
                            // 100, both on side 1.
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "DebitAct", Convert.ToInt32(row1["TollItemID"]), s + "DebitItem", s + "DebitAbstract", 0, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), true, false);
                            if (Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)) != 0)
                            {
                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "TaxAct", Convert.ToInt32(row1["TollItemID"]), s + "TaxItem", s + "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), true, false);
                            }
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)) - Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), true, false);
                        }
                        else if (isConverter)
                        {
                            // Converter posts Amount under the CK account keys and TaxAmount under
                            // the CK tax keys. Both calls pass side 1, and this branch adds no
                            // side-0 line.
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "Act", Convert.ToInt32(row1["TollItemID"]), s + "Item", s + "Abstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), true, false);
                            if (Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)) != 0)
                            {
                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "TaxAct", Convert.ToInt32(row1["TollItemID"]), s + "TaxItem", s + "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), true, false);
                            }
                        }
                        else
                        {
                            // In the default branch the debit always takes the full Amount.
                            // Whether the credit is split into net amount plus tax depends on
                            // isTax and the settings below.
                            GetTollEntry(voucher, refKeys, row1, htset, 0, s + "DebitAct", Convert.ToInt32(row1["TollItemID"]), s + "DebitItem", s + "DebitAbstract", 0, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, false);
                            if (isTax)
                            {
                                // The key joins prefix, TaxAct, TollItemID and a bool that is
                                // False when the group's isCompany is 1 and True otherwise, so
                                // item 12 of a non-company group gives TaxAct12True. isCompany
                                // comes from drTS, not from row1.
                                if (htset.ContainsKey(string.Format("{0}TaxAct{1}{2}", s, row1["TollItemID"], Convert.ToInt32(drTS["isCompany"]) == 1 ? false : true)))
                                {
                                    if (htset[string.Format("{0}TaxAct{1}{2}", s, row1["TollItemID"], Convert.ToInt32(drTS["isCompany"]) == 1 ? false : true)] != null)
                                    {
                                        // The credit takes the net amount, for example 106-6=100.
                                        // The tax line below adds the 6, so the side-1 amounts sum
                                        // to the 106 debit.
                                        GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)) - Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                                        if (Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)) != 0)
                                        {
                                            // Columns.Contains is tested before CalcStartDate is
                                            // read, so a table without that column skips to the
                                            // BillType check. A listed bill type that started
                                            // before TaxDate keeps the prefixed TaxAct key. htset
                                            // must hold a TaxDate convertible by
                                            // Convert.ToDateTime whenever a listed type reaches
                                            // this test.
                                            if (taxcrHashtable.Contains(Convert.ToInt32(row1["BillType"])) && row1.Table.Columns.Contains("CalcStartDate")
                                                && Convert.ToDateTime(row1["CalcStartDate"]) < Convert.ToDateTime(htset["TaxDate"]))
                                            {
                                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "TaxAct", Convert.ToInt32(row1["TollItemID"]), s + "TaxItem", s + "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                                            }
                                            else
                                            {
                                                // A listed type that started on or after TaxDate, or
                                                // one with no CalcStartDate column, uses NewTaxAct
                                                // without the prefix. Any other type uses the
                                                // prefixed TaxAct key.
                                                if (taxcrHashtable.Contains(Convert.ToInt32(row1["BillType"])))
                                                {
                                                    GetTollEntry(voucher, refKeys, row1, htset, 0, "NewTaxAct", Convert.ToInt32(row1["TollItemID"]), s + "TaxItem", s + "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);
                                                }
                                                else
                                                {
                                                    GetTollEntry(voucher, refKeys, row1, htset, 0, s + "TaxAct", Convert.ToInt32(row1["TollItemID"]), s + "TaxItem", s + "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, false);

                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Tax is not split when the key exists with a null value,
                                        // when the key is absent, or when isTax is false. The
                                        // credit then takes the full Amount and no tax line is
                                        // added.
                                        GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, false);
                                    }
                                }
                                else
                                {
                                    GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, false);
                                }
                            }
                            else
                            {
                                GetTollEntry(voucher, refKeys, row1, htset, 0, s + "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, false);
                            }
                        }

                        if (confirm == 1)
                        {
                            // For confirmed cancel rows, this block adds the default-style posting
                            // with unprefixed account keys and the last argument true. These lines
                            // come in addition to the cancel lines already added for the row.
                            GetTollEntry(voucher, refKeys, row1, htset, 0, "DebitAct", Convert.ToInt32(row1["TollItemID"]), "DebitItem", "DebitAbstract", 0, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)),false, true);
                            if (isTax)
                            {
                                // The settings key here is built with an empty prefix, so only the
                                // unprefixed TaxAct entries decide the split.
                                if(htset.ContainsKey( string.Format("{0}TaxAct{1}{2}", "", row1["TollItemID"], Convert.ToInt32(drTS["isCompany"]) == 1 ? false : true)))
                                {
                                    if (htset[string.Format("{0}TaxAct{1}{2}", "", row1["TollItemID"], Convert.ToInt32(drTS["isCompany"]) == 1 ? false : true)] != null )
                                    {
                                        GetTollEntry(voucher, refKeys, row1, htset, 0, "CreditAct", Convert.ToInt32(row1["TollItemID"]), "CreditItem", "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)) - Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, true);
                                        if (Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)) != 0)
                                        {
                                            if (taxcrHashtable.Contains(Convert.ToInt32(row1["BillType"])) && row1.Table.Columns.Contains("CalcStartDate")
                                                && Convert.ToDateTime(row1["CalcStartDate"]) < Convert.ToDateTime(htset["TaxDate"]))
                                            {
                                                GetTollEntry(voucher, refKeys, row1, htset, 0, "TaxAct", Convert.ToInt32(row1["TollItemID"]), "TaxItem", "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, true);
                                            }
                                            else
                                            {
                                                if (taxcrHashtable.Contains(Convert.ToInt32(row1["BillType"])))
                                                {
                                                    GetTollEntry(voucher, refKeys, row1, htset, 0, "NewTaxAct", Convert.ToInt32(row1["TollItemID"]), "TaxItem", "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, true);
                                                }
                                                else
                                                {
                                                    GetTollEntry(voucher, refKeys, row1, htset, 0, "TaxAct", Convert.ToInt32(row1["TollItemID"]), "TaxItem", "TaxAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["TaxAmount"], 0)), false, true);

                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // In these fallback credit lines the account key is
                                        // unprefixed, while the item and abstract keys still carry
                                        // prefix s.
                                        GetTollEntry(voucher, refKeys, row1, htset, 0, "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, true);
                                    }
                                }
                                else
                                {
                                    GetTollEntry(voucher, refKeys, row1, htset, 0, "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, true);
                                }
                            }
                            else
                            {
                                GetTollEntry(voucher, refKeys, row1, htset, 0, "CreditAct", Convert.ToInt32(row1["TollItemID"]), s + "CreditItem", s + "CreditAbstract", 1, Convert.ToDecimal(BaseFunc.isNull(row1["Amount"], 0)), false, true);
                            }
                        }
                    }
                    String strMessage = "";
                    // The whole group, including the confirm lines, is checked as one voucher. A
                    // failure logs the BillNo, which carries LF for late fees, and drops the
                    // voucher.
                    if (!CheckVoucher(voucher, ref strMessage))
                    {
                        lsVoucherCheckMsg.Add(new KeyValuePair<string, string>(voucher.BillNo, strMessage));
                        continue;
                    }
                    vouchers.Add(voucher);

                }
            }
        }

        /// <summary>
        /// Returns the IDs of settled PreJnl bills belonging to OrgID's customers that have no
        /// jzShareCenterTaxAdjust row yet and whose latest income or refund date falls in the
        /// current window. A null lsBillIDs means no ID filter.
        /// </summary>
        private DataTable GetPreJnlSettle(List<int> lsBillIDs, int OrgID)
        {
            // d comes from GetCurPeriodBeginDate for the PMS module. The window runs from d up to
            // one month later with the end excluded, so a bill whose latest date equals d plus one
            // month waits for the next window.
            DateTime d = BaseFunc.GetCurPeriodBeginDate(Context, OrgID, "PMS");
            // The four union branches collect income dates from the general, meter and temp
            // toll-item tables and refund dates from refund details. Grouping keeps each bill's
            // latest date, so a bill with an old income and a refund inside the window still
            // qualifies. The left join with b.ID is null removes bills already recorded in
            // jzShareCenterTaxAdjust.
            String sql = $@"
select t.PreJnlID from (
select PreJnlID,Max(IncomeDate) as Date
from (
select t.PreJnlID,t.incomedate from jzPreJnlGeneralTollItem t left join jzPreJnl a on t.PreJnlID=a.ID left join jzCustomer c on a.CustomerID=c.ID
      where a.Settled=1 and c.OrganizationID={OrgID} {(lsBillIDs != null ? $" and a.ID in ({string.Join(",", lsBillIDs.ToArray())})" : "")}
  union all 
select t.PreJnlID,t.incomedate from jzPreJnlMeterTollItem  t left join jzPreJnl a on t.PreJnlID=a.ID left join jzCustomer c on a.CustomerID=c.ID
      where a.Settled=1 and c.OrganizationID={OrgID} {(lsBillIDs != null ? $" and a.ID in ({string.Join(",", lsBillIDs.ToArray())})" : "")}
  union all
select t.PreJnlID,t.incomedate from jzPreJnlTempTollItem  t left join jzPreJnl a on t.PreJnlID=a.ID left join jzCustomer c on a.CustomerID=c.ID
      where a.Settled=1 and c.OrganizationID={OrgID} {(lsBillIDs != null ? $" and a.ID in ({string.Join(",", lsBillIDs.ToArray())})" : "")}
union all 
select b.PreJnlID,t.Date from jzRefundment t left join jzRefundmentDetail b on t.ID=b.RefundmentID
  left join jzPreJnl a on b.PreJnlID=a.ID left join jzCustomer c on a.CustomerID=c.ID
      where a.Settled=1 and c.OrganizationID={OrgID} {(lsBillIDs != null ? $" and a.ID in ({string.Join(",", lsBillIDs.ToArray())})" : "")}
) t  group by PreJnlID 
           
 ) t
left join jzShareCenterTaxAdjust b on t.PreJnlID=b.PreJnlID

where Date>='{d.ToString("yyyy-MM-dd")}' and Date<'{d.AddMonths(1).ToString("yyyy-MM-dd")}' and b.ID is null



";
            // The query runs through Common.GetData in the current Context, and its table has one
            // PreJnlID column.
            return Common.GetData(Context, sql);
        }
        //税额调整计算

        /// <summary>
        /// 调整税额
        ///
        /// 1，找到指定时间段内的 税率不为0的预收单
        /// 2，然后找到金税的调整记录信息
        /// 3，匹配预收信息，列出最终匹配上的预收信息，不能找到的就报错未找到匹配的预收信息
        /// </summary>
        /// <param name="lsBillIDs"></param>
        /// <param name="iScId"></param>
        /// <param name="OrgID"></param>
        /// <param name="strMessage"></param>
        /// <param name="dicRefKey"></param>
        /// <returns></returns>
        public List<easVoucher> GetPreJnlTaxAdjustVoucher(List<int> lsBillIDs, int iScId, int OrgID, ref String strMessage, ref Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            List<easVoucher> vouchers = new List<easVoucher>();
            // When no settled bill qualifies, an empty list is returned with strMessage set. Both
            // early returns leave dicRefKey and the message lists untouched.
            DataTable preJnlSettle_dt = GetPreJnlSettle(lsBillIDs, OrgID);
            if (preJnlSettle_dt == null || preJnlSettle_dt.Rows.Count == 0)
            {
                strMessage = string.Format("未找到需要传送税额调整凭证的数据,检查预收单是否结算或已生成凭证", OrgID);
                return vouchers;
            }

            List<int> lsPrejnlID = new List<int>();
            foreach (DataRow drPreJnlSettle in preJnlSettle_dt.Rows)
            {
                lsPrejnlID.Add(Convert.ToInt32(drPreJnlSettle["PreJnlID"]));
            }
            // The adjustment rows must carry every column read later: GroupID, BillNo, PreJnlID,
            // TollItemID, TaxAmount, BillType and ID.
            DataTable shareCenterCancelTaxAdjust_dt = GetPreJnlCancelTaxAdjust(lsPrejnlID, OrgID);
            if (shareCenterCancelTaxAdjust_dt == null || shareCenterCancelTaxAdjust_dt.Rows.Count == 0)
            {
                strMessage = string.Format("未找到需要传送税额调整凭证的数据", OrgID);
                return vouchers;
            }
            EntityObjectFactory eoFactoryShareCenter = EntityObjectFactory.GetInstance(Context, 2274362);
            eoFactoryShareCenter.IsGetNoDataAccess = true;
            eoFactoryShareCenter.BatchFetchMode = BatchFetchMode.DisableBatchFetch;
            // The share centre is looked up by iScId. If it is not found, no voucher is built and
            // every adjustment row is reported as unmatched below.
            EntityObject eoShareCenter = eoFactoryShareCenter.FindObject(iScId);
            List<string> rowsValuesList = new List<string>();
            if (eoShareCenter != null)
            {
                Hashtable eVoucherSet = GetSet(eoShareCenter);
                // Child rows map SysUserID to EASUser in the class-level userConfig, keyed by the
                // share centre's primary key. A SysUserID already present keeps its earlier
                // EASUser, and entries persist across calls on the same instance.
                EntityObjectList lsUserConfig = eoShareCenter.GetChildEntityObjects(2274365);

                if (lsUserConfig != null && lsUserConfig.Count > 0)
                {
                    foreach (EntityObject item in lsUserConfig)
                    {
                        if (userConfig.ContainsKey(Convert.ToInt32(eoShareCenter.PrimaryKeyValue)))
                        {
                            var v = userConfig[Convert.ToInt32(eoShareCenter.PrimaryKeyValue)];
                            if (!v.ContainsKey(Convert.ToInt32(item.GetProperty("SysUserID"))))
                            {
                                v.Add(Convert.ToInt32(item.GetProperty("SysUserID")), Convert.ToString(item.GetProperty("EASUser")));
                            }
                        }
                        else
                        {
                            Dictionary<int, string> d = new Dictionary<int, string>();
                            d.Add(Convert.ToInt32(item.GetProperty("SysUserID")), Convert.ToString(item.GetProperty("EASUser")));
                            userConfig.Add(Convert.ToInt32(eoShareCenter.PrimaryKeyValue), d);
                        }
                    }
                }
                #region  税票

                VoucherExportRule VoucherExportRule = new VoucherExportRule();
                // orgCode defaults to the share centre's OrgCode. The child row whose
                // OrganizationID equals OrgID replaces it when one exists.
                string orgCode = eoShareCenter.GetProperty("OrgCode").ToString();
                var orgCodeConfig = eoShareCenter.GetChildEntityObjects(2274552);
                
                EntityObject orgCodeEo = orgCodeConfig.FindFirst("OrganizationID={0}",OrgID);
                if (orgCodeEo !=null)
                {
                    orgCode = orgCodeEo.GetProperty("OrgCode").ToString();
                }

                // HandlerSourceData gets the same adjustment table, a new VoucherExportRule and
                // dicRefKey by reference before GetTaxAjustVoucher reads that table.
                HandlerSourceData(shareCenterCancelTaxAdjust_dt, VoucherExportRule, ref dicRefKey);

                if (!userConfig.ContainsKey(Convert.ToInt32(eoShareCenter.PrimaryKeyValue)))
                {
                    userConfig.Add(Convert.ToInt32(eoShareCenter.PrimaryKeyValue), new Dictionary<int, string>());
                }
                // userConfig always holds an entry for this share centre here. The entry is empty
                // when the share centre has no user-config children.
                GetTaxAjustVoucher(shareCenterCancelTaxAdjust_dt, eVoucherSet, vouchers, eoShareCenter.GetProperty("VoucherAP").ToString(), orgCode, userConfig[(int)eoShareCenter.PrimaryKeyValue], (bool)eoShareCenter.GetProperty("isTax"));

                // Each adjustment row is recorded as BillType_ID, so BillType 3 with ID 15 gives
                // "3_15". This covers every row of the table, whether or not its group produced a
                // voucher.
                rowsValuesList = rowsValuesList.Concat(shareCenterCancelTaxAdjust_dt.AsEnumerable().Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList()).ToList();
                #endregion
            }
            // Rows missing from rowsValuesList are logged in lsErrorMsg under BillType_GroupID.
            // Because the list holds every row whenever the share centre was found, rows appear
            // here only when eoShareCenter is null, and then all of them do.
            var vals = shareCenterCancelTaxAdjust_dt.AsEnumerable().Where(rows => !rowsValuesList.Any(i => i == Convert.ToString(rows["BillType"]) + "_" + Convert.ToString(rows["ID"]))).ToList();
            if (vals != null && vals.Count > 0)
            {
                foreach (var item in vals)
                {
                    lsErrorMsg.Add(new KeyValuePair<string, string>(Convert.ToString(item["BillType"]) + "_" + Convert.ToString(item["GroupID"]), item["BillNo"].ToString() + ":未匹配到收费项目。"));
                }

            }

            // Only vouchers that passed CheckVoucher are returned. Rejected groups are in
            // lsVoucherCheckMsg and unmatched rows are in lsErrorMsg.
            return vouchers;
        }

        /// <summary>
        /// Returns false at the first detail with a blank account, or when debit and credit totals
        /// differ, and sets strMessage to the reason. strMessage is left unchanged on success.
        /// </summary>
        private bool CheckVoucher(easVoucher voucher, ref String strMessage)
        {
            decimal DieBitAmout = 0;
            decimal CreditAmt = 0;
            foreach (var item in voucher.Details)
            {
                if (BaseFunc.isNull(item.Account, "").ToString().Trim() == "")
                {
                    // A DC value of "1" is reported as the debit side and any other value as
                    // credit. The offending detail is appended as JSON.
                    strMessage = string.Format("{0}生成的凭证{1}科目为空,{2}", voucher.BillNo, item.DC.ToString() == "1" ? "借方" : "贷方", JsonConvert.SerializeObject(item));
                    return false;
                }
                foreach (var em in item.SubLedgers)
                {
                    foreach (easSubItem subitem in em.Items)
                    {
                        if (BaseFunc.isNull(item.Account, "").ToString().Trim() == "")
                        {
                            strMessage = string.Format("{0}生成的凭证{1}科目的核算项目{2}为空,{3}", voucher.BillNo, item.Account, subitem.ItemType, JsonConvert.SerializeObject(item));
                            return false;
                        }
                    }
                }
                // The totals are compared with exact decimal equality and no rounding. A debit of
                // 100.004 against a credit of 100.00 fails even though the f2 message prints both
                // as 100.00.
                DieBitAmout += Convert.ToDecimal(item.DebitAmount);
                CreditAmt += Convert.ToDecimal(item.CreditAmount);
            }

            if (DieBitAmout != CreditAmt)
            {
                strMessage = string.Format("{0}生成的凭证的借方金额{1}与贷方金额{2}不等", voucher.BillNo, DieBitAmout.ToString("f2"), CreditAmt.ToString("f2"));
                return false;
            }
            return true;
        }
    }
}
