/*
 * Gathers the data that voucher transfer needs: it loads rows from jzExVoucher for withdrawal,
 * flattens one voucher scheme's detail settings into a lookup table, writes a failure log for
 * bills with no transferred row, and builds late-fee vouchers. The late-fee path loads the scheme
 * by id and fetches its export rows. It then calls GetSet and adds the scheme's user mappings to
 * the shared userConfig. Next HandlerSourceData runs on the rows, and only after that does
 * GetVoucher read them and build the vouchers. Rows left unhandled go to the shared lsErrorMsg,
 * and Record is set from the input count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Newtonsoft.Json;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Framework;
using Jallevex.Common.Enum;
using Jallevex.Runtime.BusiLogic;
 

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 凭证传送业务逻辑
    /// </summary>
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        /// <summary>
        /// 获取撤回凭证数据
        /// </summary>
        /// <param name="lsTransIds"></param>
        /// <returns></returns>
        List<easVoucher> GetCancelTransData(List<int> lsTransIds)
        {
            // The result is never null: an empty list comes back when GetData returns null or no
            // rows.
            List<easVoucher> ls = new List<easVoucher>();

            // The ids are joined with commas straight into the IN list; for example, ids 5 and 9
            // give "SELECT * FROM jzExVoucher WHERE ID IN (5,9)".
            string strSelect = string.Format("SELECT * FROM jzExVoucher WHERE ID IN ({0})", string.Join(",", lsTransIds));

            DataTable dt = GetData(Context, strSelect);
            // Both a null table and an empty table skip the loop, so either one yields the empty
            // list created above.
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    easVoucher en = new easVoucher();
                    // Convert.ToString turns DBNull into an empty string, so a blank column gives
                    // "" and not null.
                    en.OrgCode = Convert.ToString(row["OrgCode"]);
                    en.Year = Convert.ToString(row["Year"]);
                    // The column names differ from the fields: Period fills Month, VoucherNum
                    // fills VoucherNo, GroupFlag fills RefInfo, and the row ID fills VoucherID.
                    en.Month = Convert.ToString(row["Period"]);
                    en.VoucherNo = Convert.ToString(row["VoucherNum"]);
                    en.RefInfo = Convert.ToString(row["GroupFlag"]);
                    en.OrgID = Convert.ToString(row["OrganizationID"]);
                    en.VoucherID = Convert.ToString(row["ID"]);
                    ls.Add(en);
                }
            }
            return ls;

        }
        /// <summary>
        /// Flattens the scheme's detail rows into one Hashtable with keys of the form prefix plus
        /// TollItemID. The first two groups also append "True" or "False" from isSum; for example,
        /// toll item 12 with isSum set gives "DebitAct12True". Each value is a related object and
        /// may be null. A later row with the same key overwrites the earlier one. A key that was
        /// never set reads back as null from the Hashtable.
        /// </summary>
        public Hashtable GetSet(EntityObject schems)
        {
            Hashtable setData = new Hashtable();
            // The first detail group: every row whose zsVoucherSchemsID equals the scheme's
            // primary key.
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(Context, 2274363);
            eof.IsGetNoDataAccess = true;
            eof.BatchFetchMode = BatchFetchMode.All;
            EntityObjectList rslist = eof.Find("zsVoucherSchemsID={0}", schems.PrimaryKeyValue);

            // Convert.ToDateTime returns DateTime.MinValue when the property is null.
            setData["TaxDate"] = Convert.ToDateTime(schems.GetProperty("TaxDate"));

            // The schems map is checked for a DefUser column before the schems is read. Without
            // a column, DefUser is the empty string, not a missing key.
            if (schems.EntityMap.GetDataEntityCol("DefUser") != null)
            {
                setData["DefUser"] = Convert.ToString(schems.GetProperty("DefUser"));
            }
            else
            {
                setData["DefUser"] = "";
            }

            if (rslist != null && rslist.Count > 0)
            {
                foreach (EntityObject etyset in rslist)
                {
                    // The key is built from TollItemID and the isSum flag, so the summed and
                    // unsummed settings for one toll item are stored side by side. For example,
                    // "DebitAct12False" and "DebitAct12True" can both exist.
                    setData["DebitAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitSubject");
                    setData["CreditAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("CreditAcc");
                    setData["TaxAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("TaxSubject");
                    setData["DebitAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitAbstractID");
                    setData["CreditAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("CreditAbstractID");
                    setData["TaxAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("TaxAbstractID");
                    setData["DebitItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitAccItemID");
                    setData["CreditItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("CreditAccItemID");
                    setData["TaxItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("TaxAccItemID");
                    // NewTaxAct falls back to TaxSubject when NewTaxSubject is null, so it is set
                    // whenever either one is present.
                    setData["NewTaxAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("NewTaxSubject") == null ? etyset.GetRelatedObject("TaxSubject") : etyset.GetRelatedObject("NewTaxSubject");
                }
            }

            // The second detail group uses the same key format with an "X" prefix, so it cannot
            // collide with the first group. It also adds debit-tax and offset-tax entries.
            EntityObjectFactory xeof = EntityObjectFactory.GetInstance(Context, 2274364);
            xeof.BatchFetchMode = BatchFetchMode.All;
            xeof.IsGetNoDataAccess = true;
            rslist = xeof.Find(" zsVoucherSchemsID={0}", schems.PrimaryKeyValue);
            if (rslist != null && rslist.Count > 0)
            {
                foreach (EntityObject etyset in rslist)
                {
                    setData["XDebitAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitSubject");
                    setData["XCreditAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("CreditAcc");
                    setData["XTaxAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("TaxSubject");
                    setData["XDebitAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitAbstractID");
                    setData["XCreditAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("CreditAbstractID");
                    setData["XTaxAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("TaxAbstractID");
                    setData["XDebitItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitAccItemID");
                    setData["XCreditItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("CreditAccItemID");
                    setData["XTaxItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("TaxAccItemID");
                    setData["XDebitTaxItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitTaxItemID");
                    setData["XDebitTaxAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitTaxAct");
                    setData["XDebitTaxAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("DebitTaxAbstractID");

                    setData["XOffsetTaxItem" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("OffsetTaxItemID");
                    setData["XOffsetTaxAct" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("OffsetTaxAct");
                    setData["XOffsetTaxAbstract" + etyset.GetProperty("TollItemID") + (Convert.ToBoolean(etyset.GetProperty("isSum")) ? "True" : "False")] = etyset.GetRelatedObject("OffsetTaxAbstractID");
                }
            }

            // This group is keyed only by the "V" prefix and TollItemID, with no isSum suffix;
            // toll item 12 gives "VDebitAct12".
            EntityObjectFactory veof = EntityObjectFactory.GetInstance(Context, (int)EnumDataEntity.ExportRule.ExportScehmsExt.ExportScehmsExtFilter.ExportScehmsExtFilterOBJECTTYPE_PID);
            veof.BatchFetchMode = BatchFetchMode.All;
            veof.IsGetNoDataAccess = true;
            rslist = veof.Find(" zsVoucherSchemsID={0}", schems.PrimaryKeyValue);

            if (rslist != null && rslist.Count > 0)
            {
                foreach (EntityObject etyset in rslist)
                {
                    setData["VDebitAct" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("DebitAccountID");
                    setData["VCreditAct" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("CreditAccountID");
                    setData["VDebitAbstract" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("DebitAbstractRuleID");
                    setData["VCreditAbstract" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("CreditAbstractRuleID");
                    setData["VDebitItem" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("DebitItemRuleID");
                    setData["VCreditItem" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("CreditItemRuleID");
                }
            }

            // Late-fee settings use the "LF" prefix and are keyed per toll item, with debit,
            // credit and tax entries for the account, abstract and item.
            EntityObjectFactory leof = EntityObjectFactory.GetInstance(Context, (int)EnumDataEntity.ExportRule.ExportScehmsExt.ExportScehmsExtLateFee.ExportScehmsExtLateFeeOBJECTTYPE_PID);
            leof.BatchFetchMode = BatchFetchMode.All;
            leof.IsGetNoDataAccess = true;
            rslist = leof.Find(" zsVoucherSchemsID={0}", schems.PrimaryKeyValue);

            if (rslist != null && rslist.Count > 0)
            {
                foreach (EntityObject etyset in rslist)
                {
                    setData["LFDebitAct" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("DebitAccountID");
                    setData["LFCreditAct" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("CreditAccountID");
                    setData["LFTaxAct" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("TaxAccountID");
                    setData["LFDebitAbstract" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("DebitAbstractRuleID");
                    // The property name is used exactly as written; the returned object is stored
                    // under the LFCreditAbstract key.
                    setData["LFCreditAbstract" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("CreditbstractRuleID");
                    setData["LFTaxAbstract" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("TaxAbstractRuleID");
                    setData["LFDebitItem" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("DebitAccItemRuleID");
                    setData["LFCreditItem" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("CreditAccItemRuleID");
                    setData["LFTaxItem" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("TaxAccItemRuleID");
                }
            }

            // The "CK" group holds a single account and a tax account per toll item, not a debit
            // and credit pair.
            EntityObjectFactory ceof = EntityObjectFactory.GetInstance(Context, (int)EnumDataEntity.ExportRule.ExportScehmsExt.ExportScehmsExKaoPu.ExportScehmsExKaoPuOBJECTTYPE_PID);
            ceof.BatchFetchMode = BatchFetchMode.All;
            ceof.IsGetNoDataAccess = true;
            rslist = ceof.Find(" zsVoucherSchemsID={0}", schems.PrimaryKeyValue);

            if (rslist != null && rslist.Count > 0)
            {
                foreach (EntityObject etyset in rslist)
                {
                    setData["CKAct" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("AccountIDID");
                    setData["CKTaxAct" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("TaxAccountIDID");
                    setData["CKAbstract" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("AbstractRuleID");
                    setData["CKTaxAbstract" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("TaxAbstractRuleID");
                    setData["CKItem" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("AccItemRuleID");
                    setData["CKTaxItem" + etyset.GetProperty("TollItemID")] = etyset.GetRelatedObject("TaxAccItemRuleID");
                }
            }


            // TaxDate and DefUser are always present; every other key exists only if its detail
            // group returned rows.
            return setData;
        }
        /// <summary>
        /// 传送EAS_BOTP_Log日志
        /// </summary>
        /// <param name="dtV">成功传送的数据集</param>
        /// <param name="dtAll">查询出的数据集</param>
        private string TransVoucherLog(int OrgID, DataTable dtV, DataTable dtAll)
        {
            // htbVoucher works as a set of "BillType_ID" keys. Because of it, only the first row
            // of each bill in dtAll is examined, even when a bill has several rows.
            Hashtable htbVoucher = new Hashtable();
            StringBuilder strLog = new StringBuilder();
            if (dtAll != null)
            {
                foreach (DataRow row in dtAll.Rows)
                {
                    //判断如果当前单据没有传送成功则写入日志
                    if (!htbVoucher.ContainsKey(string.Format("{0}_{1}", row["BillType"], row["ID"])))
                    {
                        htbVoucher[string.Format("{0}_{1}", row["BillType"], row["ID"])] = null;
                        DataRow[] rows = null;
                        if (dtV != null)
                        {
                            // The BillType and ID values go straight into the DataTable filter
                            // expression. A bill counts as transferred if any row in dtV matches
                            // both.
                            rows = dtV.Select(string.Format("BillType={0} and ID={1}", row["BillType"], row["ID"]));
                        }
                        // When dtV is null, rows stays null and every bill in dtAll is logged as
                        // failed.
                        if (rows == null || rows.Length == 0)
                        {
                            // Each failed bill gets one line: its BillNO, then every reason that
                            // applies, each ending in a semicolon. The reasons are not exclusive,
                            // so several can appear on one line.
                            strLog.AppendFormat("{0}凭证传送失败：", row["BillNO"]);

                            // A CheckID of 0 adds the unaudited reason.
                            if (Convert.ToInt32(row["CheckID"]) == 0)
                            {
                                strLog.AppendFormat("未审核;");
                            }
                            // Only an AdjustID greater than zero adds the adjustment-bill reason.
                            if (Convert.ToInt32(BaseFunc.isNull(row["AdjustID"], 0)) > 0)
                            {
                                strLog.AppendFormat("该单为调整费用单;");
                            }
                            // Both toll-item lists are fetched through Common for OrgID, once for
                            // each failed bill.
                            if (Common.GetCollectionPaymentTollItems(Context, OrgID).Contains(Convert.ToInt32(row["TollItemID"])))
                            {
                                strLog.AppendFormat("该单为代收付项目费用单;");
                            }

                            if (Common.GetUnTransTollItem(Context, OrgID).Contains(Convert.ToInt32(row["TollItemID"])))
                            {
                                strLog.AppendFormat("该单为不需传送项目费用单;");
                            }

                            // The table's shape decides the test. With a TollConfirmRuleID column
                            // the rule is compared with ReceivableAccountsCollectedMode; without
                            // one, a pmsCustomerTypeID above zero is used. Both give the same
                            // cash-basis message.
                            if (dtAll.Columns.Contains("TollConfirmRuleID"))
                            {
                                if (Convert.ToInt32(row["TollConfirmRuleID"]) == (int)EnumDataEntity.BaseBill.EnumBillTollConfirmRule.ReceivableAccountsCollectedMode)
                                {
                                    strLog.AppendFormat("收入确认规则为收付实现制，需要收款后在收款单传送收入凭证;");
                                }
                            }
                            else
                            {
                                if (Convert.ToInt32(row["pmsCustomerTypeID"]) > 0)
                                {
                                    strLog.AppendFormat("收入确认规则为收付实现制，需要收款后在收款单传送收入凭证;");
                                }
                            }

                            // A bill already sent lists its earlier VoucherNum, which must be
                            // withdrawn first.
                            if (Convert.ToBoolean(row["isTransed"]))
                            {
                                strLog.AppendFormat(string.Format("该单曾经推送,凭证号{0}，请先在凭证数据表中撤回", row["VoucherNum"]));
                            }

                            // Ends the bill's line, so the log holds one line per failed bill.
                            strLog.AppendLine();
                        }
                    }
                }
            }
            // The text is written and returned even when it is empty, which happens when dtAll is
            // null or every bill was transferred.
            BaseFunc.WriteLog(strLog.ToString());
            return strLog.ToString();
        }
        /// <summary>
        /// 获取违约金凭证数据Excel/标准凭证格式
        /// 20190927 
        /// 1.标准凭证集成违约金明细功能
        /// 2.修复EACTION参数错误的问题
        /// 20191010
        /// 增加代账公司的处理
        /// 20191210
        /// 优化期间的取数逻辑
        /// 20200216  
        /// 修复Excel违约金的错误
        /// 20200219
        ///  修复分组汇总数量的错误
        /// </summary>
        /// <param name="lsBillIDs">违约金ID</param>
        /// <param name="OrgID">公司ID</param>
        /// <returns></returns>
        private List<easVoucher> GetLateFeeVoucherData(Dictionary<int, List<int>> lsBillIDs, int iScId,int OrgID, ref string strMessage, ref Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            // If no scheme has id iScId, etSchems is null. No vouchers are built, and every
            // fetched row is reported as unmatched further down.
            EntityObjectFactory bosf = EntityObjectFactory.GetInstance(Context, 2274362);
            bosf.IsGetNoDataAccess = true;
            bosf.BatchFetchMode = BatchFetchMode.All;
            EntityObject etSchems = bosf.FindObject(iScId);
            //违约金确认日期
            DateTime Expdate = Toolkit.GetDateTimeDefaultValue();
            // Expdate stays at the toolkit default unless the scheme has a UseConfirmDate column.
            if (etSchems != null && etSchems.EntityMap.GetDataEntityCol("UseConfirmDate") != null)
            {
                Expdate = Convert.ToDateTime(etSchems.GetProperty("UseConfirmDate"));
            }

            List<easVoucher> lsVoucher = new List<easVoucher>();
            if (lsBillIDs != null && lsBillIDs.Values != null)
            {
                // Record counts the dictionary entries, not the ids inside them; for example,
                // {1:[4,5], 2:[7]} gives 2.
                Record = lsBillIDs.Values.Count;
            }

            DataTable dtSelect = GetVoucherExoprtData(lsBillIDs, OrgID, Expdate, true);
            // With no export rows, strMessage is set and logged through Common.WriteLog, and an
            // empty list is returned. lsErrorMsg is left untouched in this case.
            if (dtSelect == null || dtSelect.Rows.Count <= 0)
            {
                strMessage = string.Format("未找到需要传送违约金凭证的数据:,请检查单据是否已传送或不在当前期间。");

                Common.WriteLog(Context, OrgID, 1, strMessage);
                return lsVoucher;
            }

            List<string> exitemp = new List<string>();
            //只取未反写的数据
            if (etSchems != null)
            {
                // The scheme's settings are flattened once and reused for every row that
                // GetVoucher converts.
                Hashtable htbSet = GetSet(etSchems);

                // Each child row pairs a SysUserID with an EASUser, stored under the scheme's key
                // in userConfig. userConfig lives outside this method, so mappings from earlier
                // calls remain. For a repeated SysUserID, the first EASUser is kept and later ones
                // are ignored.
                EntityObjectList deflst = etSchems.GetChildEntityObjects(2274365);
                if (deflst != null && deflst.Count > 0)
                {
                    foreach (EntityObject user in deflst)
                    {
                        if (userConfig.ContainsKey(Convert.ToInt32(etSchems.PrimaryKeyValue)))
                        {
                            var config = userConfig[Convert.ToInt32(etSchems.PrimaryKeyValue)];
                            if (!config.ContainsKey(Convert.ToInt32(user.GetProperty("SysUserID"))))
                            {
                                config.Add(Convert.ToInt32(user.GetProperty("SysUserID")), Convert.ToString(user.GetProperty("EASUser")));
                            }
                        }
                        else
                        {
                            Dictionary<int, string> config = new Dictionary<int, string>();
                            config.Add(Convert.ToInt32(user.GetProperty("SysUserID")), Convert.ToString(user.GetProperty("EASUser")));
                            userConfig.Add(Convert.ToInt32(etSchems.PrimaryKeyValue), config);
                        }
                    }
                }

                VoucherExportRule exportRule = null;
                EntityObject exportrule = etSchems.GetRelatedObject("EASDataExportRuleIDAP");
                // Without an EASDataExportRuleIDAP object, exportRule stays null and is passed to
                // HandlerSourceData as null.
                if (exportrule != null)
                {
                    exportRule = GetExportRule(exportrule);
                }

                int iOrgId = Convert.ToInt32(etSchems.GetProperty("OrganizationID"));
                string strOrgCode = etSchems.GetProperty("OrgCode").ToString();

                ////如果是代账公司则取代账公司的科目
                EntityObject dzOrg = etSchems.GetChildEntityObjects(2274552).FindFirst("OrganizationID={0}", OrgID);
                // A child organisation row matching OrgID replaces the scheme's own OrgCode with
                // its OrgCode.
                if (dzOrg != null)
                {
                    strOrgCode = dzOrg.GetProperty("OrgCode").ToString();
                }
                // This ensures the scheme has an entry even when it has no user rows, so the
                // userConfig lookup in the GetVoucher call cannot fail on a missing key.
                if (!userConfig.ContainsKey(Convert.ToInt32(etSchems.PrimaryKeyValue)))
                {
                    userConfig.Add(Convert.ToInt32(etSchems.PrimaryKeyValue), new Dictionary<int, string>());
                }

                // HandlerSourceData must run before GetVoucher, which reads the same table
                // afterwards. dicRefKey is passed by ref, so the caller sees what it adds.
                HandlerSourceData(dtSelect, exportRule, ref dicRefKey);
                //转换数据到Excel Voucher
                GetVoucher(dtSelect,
                    htbSet,
                    lsVoucher,
                    etSchems.GetProperty("VoucherAP").ToString(),
                    strOrgCode,
                    userConfig[(int)etSchems.PrimaryKeyValue],
                    (bool)etSchems.GetProperty("isTax"),
                    false,
                    false,
                    true,
                    false);

                //记录已处理的ID
                exitemp = dtSelect.AsEnumerable().Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList().Concat(exitemp).ToList();
            }

            //未匹到

            var lstNotMapped = dtSelect.AsEnumerable().Where(rows => { return !exitemp.Any(i => i == Convert.ToString(rows["BillType"]) + "_" + Convert.ToString(rows["ID"])); }).ToList();
            // exitemp already holds the "BillType_ID" key of every row in dtSelect whenever a
            // scheme was found, so this list is non-empty only when etSchems is null.
            if (lstNotMapped != null && lstNotMapped.Count > 0)
            {
                foreach (var row in lstNotMapped)
                {
                    // The key pairs BillType with GroupID, not with ID, and each unmatched row
                    // adds its own entry. A bill with several rows therefore adds several entries.
                    lsErrorMsg.Add(new KeyValuePair<string, string>(Convert.ToString(row["BillType"]) + "_" + Convert.ToString(row["GroupID"]),
                        row["BillNo"] + ":未匹配到收费项目。"
                        ));
                }
            }

            // Unmatched rows are reported only through lsErrorMsg; strMessage is set only on the
            // empty-data path above.
            return lsVoucher;
        }
    }
}
