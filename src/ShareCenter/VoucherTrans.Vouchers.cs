/*
 * Turns exported bill rows into voucher objects for one transfer scheme, using two near-parallel
 * paths: a general one that also attaches invoice image codes, and a toll one that handles only
 * the kkd, kkdtk and yk bill types. Both paths load the scheme entity, fetch the pending bill
 * rows, and tag each row with a "BillType_ID" key. They then split the rows into groups by bill
 * type, pass each group through HandlerSourceData and hand it to the GetVoucher overloads, which
 * append to the shared voucher list. HandlerSourceData also fills dicRefKey, which the general
 * path later reads to look up invoice numbers per voucher. Rows that no group claims are written
 * to lsErrorMsg, and the userConfig member keeps the per-scheme user mapping between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jallevex.ExtendPort.Data.ShareCenter;
using Jallevex.MetaData;
using Jallevex.Runtime.BusiLogic;
using Jallevex.ExtendPort.Data;
using Jallevex.Common;
using Jallevex.Common.Enum;
using Jallevex.Core;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class VoucherTrans:RuntimeBusiLogic
    {
        /// <summary>
        /// 获取付供凭证数据
        /// </summary>
        private List<easVoucher> GetVoucherData(Dictionary<int, List<int>> lsBillIDs, int iScId, int OrgID, ref string strMessage, ref Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            // Loads the transfer scheme by iScId with tree batch fetching, so its child rows and
            // related rule objects come back with it; the scheme may be null, and then no vouchers
            // are built.
            EntityObjectFactory entitys = EntityObjectFactory.GetInstance(this.Context, 2274362);
            entitys.IsGetNoDataAccess = true;
            entitys.BatchFetchMode = BatchFetchMode.Tree;
            EntityObject entity = entitys.FindObject(iScId);
            // The confirm-date cutoff keeps the toolkit default unless the scheme exists and its
            // entity map really has a UseConfirmDate column; without that check GetProperty would
            // be asked for a property the scheme type lacks.
            DateTime useConfirmDate = Toolkit.GetDateTimeDefaultValue();
            if (entity != null && entity.EntityMap.GetDataEntityCol("UseConfirmDate") != null)
            {
                useConfirmDate = Convert.ToDateTime(entity.GetProperty("UseConfirmDate"));
            }
            List<easVoucher> lsVoucher = new List<easVoucher>();
            // Record is set to the number of bill-type entries, not the number of bill IDs; for
            // {kkd:[1,2,3], yk:[4]} it becomes 2.
            if (lsBillIDs != null && lsBillIDs.Values != null)
            {
                Record = lsBillIDs.Values.Count;
            }
            // dt holds only the rows still to be sent (the false flag is passed through), and
            // dtAll holds every matching row; both go to TransVoucherLog so that BillMessage can
            // explain why bills were left out.
            DataTable dt = GetVoucherExoprtData(lsBillIDs, OrgID, useConfirmDate, false);
            DataTable dtAll = GetVoucherExoprtDataAll(lsBillIDs, OrgID, useConfirmDate);
            string BillMessage = TransVoucherLog(OrgID, dt, dtAll);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Adds a computed column that joins type and ID, so BillType 5 with ID 12 gives
                // GroupID "5_12"; later code builds the same text by hand to match rows.
                dt.Columns.Add("GroupID", typeof(string), "BillType+'_'+ID");
            }
            else
            {
                // Reports the total row count against the pending row count, for example "3:0"
                // when three bills match but none is still pending, and adds the per-bill detail
                // from TransVoucherLog.
                strMessage = string.Format("未找到需要传送凭证的数据{0}:{1},请检查单据是否已传送或不在当前期间。", dtAll != null ? dtAll.Rows.Count : 0, dt != null ? dt.Rows.Count : 0)
                    + BillMessage;
                Common.WriteLog(this.Context, OrgID, 1, strMessage);
                return lsVoucher;
            }
            List<string> successBills = new List<string>();
            if (entity != null)
            {
                // htset holds the scheme's settings from GetSet, and every GetVoucher call below
                // receives this same table.
                Hashtable htset = GetSet(entity);

                //按人员配置信息
                var entityUserOther = entity.GetChildEntityObjects((int)easShareTransExporeUserOtherIDEnum.sysuser);
                if (entityUserOther != null && entityUserOther.Count > 0)
                {
                    foreach (EntityObject rows in entityUserOther)
                    {
                        // userConfig is keyed by the scheme's primary key and maps SysUserID to
                        // EASUser; the first mapping seen for a user is kept and later duplicates
                        // are skipped, so Add never throws on a repeated user.
                        if (userConfig.ContainsKey(Convert.ToInt32(entity.PrimaryKeyValue)))
                        {
                            Dictionary<int, string> temp = userConfig[Convert.ToInt32(entity.PrimaryKeyValue)];
                            if (!temp.ContainsKey((Convert.ToInt32(rows.GetProperty("SysUserID")))))
                            {
                                temp.Add(Convert.ToInt32(rows.GetProperty("SysUserID")), Convert.ToString(rows.GetProperty("EASUser")));
                            }
                        }
                        else
                        {
                            Dictionary<int, string> temp = new Dictionary<int, string>();
                            temp.Add(Convert.ToInt32(rows.GetProperty("SysUserID")), Convert.ToString(rows.GetProperty("EASUser")));
                            userConfig.Add(Convert.ToInt32(entity.PrimaryKeyValue), temp);
                        }
                    }
                }

                //付供导出规则
                VoucherExportRule exportRuleAP = null;
                // Each of the three rule slots stays null when the scheme has no related rule
                // object, and a null rule is then passed to HandlerSourceData for that group.
                EntityObject land = entity.GetRelatedObject("EASDataExportRuleIDAP");
                if (land != null)
                {
                    exportRuleAP = GetExportRule(land);
                }
                //超收退收导出规则
                VoucherExportRule exportRulePatchUP = null;
                land = entity.GetRelatedObject("PatchUPExportRuleID");
                if (land != null)
                {
                    exportRulePatchUP = GetExportRule(land);
                }
                //预收导出规则
                VoucherExportRule exportRulePR = null;
                land = entity.GetRelatedObject("EASDataExportRuleIDPre");
                if (land != null)
                {
                    exportRulePR = GetExportRule(land);
                }
                int orgId = Convert.ToInt32(entity.GetProperty("OrganizationID"));
                string orgCode = entity.GetProperty("OrgCode").ToString();//抬头公司编码
                // A child org row whose OrganizationID equals the OrgID argument overrides the
                // scheme-level OrgCode, so a scheme shared by several organisations can head each
                // voucher with that organisation's code.
                EntityObject orgInvoice = entity.GetChildEntityObjects((int)EasTransImportEntityIDEnum.org).FindFirst("OrganizationID={0}", OrgID);
                if (orgInvoice != null)
                {
                    orgCode = orgInvoice.GetProperty("OrgCode").ToString();
                }
                // Makes sure an entry exists for the scheme, even an empty one, because the
                // userConfig lookups below index it directly and would throw KeyNotFoundException
                // without it.
                if (!userConfig.ContainsKey(Convert.ToInt32(entity.PrimaryKeyValue)))
                {
                    userConfig.Add(Convert.ToInt32(entity.PrimaryKeyValue), new Dictionary<int, string>());
                }
                //付出
                if (dt.AsEnumerable().Count(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkd || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkdtk
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.yk || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.yq
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.tk || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wyjnl
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wydkd || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.cxwyzfrz
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.qtsfjnd)>0)
                {
                    // drAP is a lazy query over dt; CopyToDataTable runs it into a detached copy,
                    // so HandlerSourceData can change dtAP without touching dt.
                    var drAP = dt.AsEnumerable().Where(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkd || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkdtk
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.yk || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.yq
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.tk || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wyjnl
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wydkd || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.cxwyzfrz
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.qtsfjnd);
                    DataTable dtAP = drAP.CopyToDataTable();

                    // When IsOrgDetailAP is set, rows with isCompany = Y go through
                    // HandlerSourceData with no export rule and rows with isCompany = N go through
                    // it with the AP rule. The two results are then merged, and rows with any
                    // other isCompany value are in neither table.
                    bool isOrgDetailAP = Convert.ToBoolean(entity.GetProperty("IsOrgDetailAP"));
                    DataTable dtUse = null;
                    if (isOrgDetailAP)
                    {
                        DataRow[] drs = dtAP.Select(string.Format("isCompany={0}", (int)IsOrgDetailRuleIDEnum.Y));
                        if (drs.Length != 0)
                        {
                            dtUse = drs.CopyToDataTable();
                            // dicRefKey is passed by ref, so every HandlerSourceData call adds to
                            // the one map that the invoice lookup reads at the end.
                            HandlerSourceData(dtUse, null, ref dicRefKey);
                        }
                        drs = dtAP.Select(string.Format("isCompany={0}", (int)IsOrgDetailRuleIDEnum.N));
                        if (drs.Length != 0)
                        {
                            DataTable dtOther = drs.CopyToDataTable();
                            HandlerSourceData(dtOther, exportRuleAP, ref dicRefKey);
                            if (dtUse == null)
                            {
                                dtUse = dtOther;
                            }
                            else
                            {
                                // Merge appends dtOther's rows into dtUse, so one GetVoucher call
                                // receives both the company-level rows and the rows that used the
                                // rule.
                                dtUse.Merge(dtOther);
                            }
                        }
                    }
                    else
                    {
                        HandlerSourceData(dtAP, exportRuleAP, ref dicRefKey);
                        dtUse = dtAP;
                    }
                    // userConfig always holds an entry for the scheme here. The entry is empty
                    // when the scheme has no user mapping rows, now or from an earlier call.
                    GetVoucher(dtUse, htset, lsVoucher, entity.GetProperty("VoucherAP").ToString(), orgCode,
                        userConfig[(int)entity.PrimaryKeyValue], (bool)entity.GetProperty("isTax"));
                    successBills = successBills.Concat(drAP.Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList()).ToList();
                }
                //预收
                if (dt.AsEnumerable().Count(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wyyj 
                || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wymqjnl 
                || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wysyf) > 0)
                {
                    // Same split as the AP group, but IsOrgDetailPre and the prepaid rule apply,
                    // and GetVoucher is called with its extra flag set to true and with the
                    // VoucherPre type.
                    var drPR = dt.AsEnumerable().Where(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wyyj
                        || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wymqjnl || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wysyf);
                   DataTable dtPR = drPR.CopyToDataTable();

                    bool isOrgDetailPre = Convert.ToBoolean(entity.GetProperty("IsOrgDetailPre"));
                    DataTable dtUse = null;
                    if (isOrgDetailPre)
                    {
                        DataRow[] drs = dtPR.Select(string.Format("isCompany={0}", (int)IsOrgDetailRuleIDEnum.Y));
                        if (drs.Length != 0)
                        {
                            dtUse = drs.CopyToDataTable();
                            HandlerSourceData(dtUse, null, ref dicRefKey);
                        }
                        drs = dtPR.Select(string.Format("isCompany={0}", (int)IsOrgDetailRuleIDEnum.N));
                        if (drs.Length != 0)
                        {
                            DataTable dtOther = drs.CopyToDataTable();
                            HandlerSourceData(dtOther, exportRulePR, ref dicRefKey);
                            if (dtUse == null)
                            {
                                dtUse = dtOther;
                            }
                            else
                            {
                                dtUse.Merge(dtOther);
                            }
                        }
                    }
                    else
                    {
                        HandlerSourceData(dtPR, exportRulePR, ref dicRefKey);
                        dtUse = dtPR;
                    }
                    GetVoucher(dtUse, htset, lsVoucher, entity.GetProperty("VoucherPre").ToString(), orgCode,
                        userConfig[(int)entity.PrimaryKeyValue], (bool)entity.GetProperty("isTax"), true);
                    successBills = successBills.Concat(drPR.Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList()).ToList();
                }
                //付差额
                if (dt.AsEnumerable().Count(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.czya) > 0)
                {
                    // The czya group has no company split: every row uses the AP rule and the
                    // VoucherAP type.
                    var drs = dt.AsEnumerable().Where(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.czya);
                    if (drs != null && drs.Count() > 0)
                    {
                        DataTable dtUse = drs.CopyToDataTable();

                        HandlerSourceData(dtUse, exportRuleAP, ref dicRefKey);
                        GetVoucher(dtUse, htset, lsVoucher, entity.GetProperty("VoucherAP").ToString(), orgCode,
                            userConfig[(int)entity.PrimaryKeyValue], (bool)entity.GetProperty("isTax"));
                        successBills = successBills.Concat(drs.Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList()).ToList();
                    }
                }
                //超收退收
                if (dt.AsEnumerable().Count(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.ZSTS) > 0)
                {
                    // ZSTS rows use the PatchUP rule and the VoucherPatchUp type, and the second
                    // extra GetVoucher flag is set.
                    var drs = dt.AsEnumerable().Where(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.ZSTS);
                    if (drs != null && drs.Count() > 0)
                    {
                        DataTable dtUse = drs.CopyToDataTable();

                        HandlerSourceData(dtUse, exportRulePatchUP, ref dicRefKey);
                        GetVoucher(dtUse, htset, lsVoucher, entity.GetProperty("VoucherPatchUp").ToString(), orgCode,
                            userConfig[(int)entity.PrimaryKeyValue], (bool)entity.GetProperty("isTax"), false,true);
                        successBills = successBills.Concat(drs.Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList()).ToList();
                    }
                }
                //收预
                if (dt.AsEnumerable().Count(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wyys) > 0)
                {
                    // wyys rows use the AP rule and VoucherAP but set the fourth extra GetVoucher
                    // flag, which is how this group differs from the czya group.
                    var drs = dt.AsEnumerable().Where(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.wyys);
                    if (drs != null && drs.Count() > 0)
                    {
                        DataTable dtUse = drs.CopyToDataTable();

                        HandlerSourceData(dtUse, exportRuleAP, ref dicRefKey);
                        GetVoucher(dtUse, htset, lsVoucher, entity.GetProperty("VoucherAP").ToString(), orgCode,
                            userConfig[(int)entity.PrimaryKeyValue], (bool)entity.GetProperty("isTax"),false,false,false,true);
                        successBills = successBills.Concat(drs.Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList()).ToList();
                    }
                }
            }
            // Any row whose key is not in successBills is reported as having no matching toll
            // item; when the scheme is null, successBills stays empty and every row in dt is
            // reported.
            var otherDR = dt.AsEnumerable().Where(rows => !successBills.Any(i => i == Convert.ToString(rows["BillType"]) + "_" + Convert.ToString(rows["ID"])));
            if (otherDR != null && otherDR.Count() > 0)
            {
                foreach (DataRow dr in otherDR)
                {
                    // The message key is BillType, then "_", then the computed GroupID, which
                    // itself already starts with the bill type.
                    lsErrorMsg.Add(new KeyValuePair<string, string>(Convert.ToString(dr["BillType"]) + "_" + Convert.ToString(dr["GroupID"]), dr["BillNo"].ToString() + ":未匹配到收费项目。"));
                }
            }

            //计算发票影像编码
            try
            {
                EntityObjectFactory cvat = EntityObjectFactory.GetInstance(this.Context, 2271228);
                EntityObjectFactory cvatb = EntityObjectFactory.GetInstance(this.Context, 2273975);
                string webUrl = "";
                //判断表是否存在
                var isExistsCVatb = new DataEntityFactory(this.Context).FindObject(2275314);
                if (isExistsCVatb != null)
                {
                    //获取财务配置接口信息
                    Dictionary<string, string> dicParams = easWebService.InitWebServiceConfig(ref webUrl);

                    //条件查询语句
                    List<string> whereSql = new List<string>();
                    foreach (easVoucher voucher in lsVoucher)
                    {
                        // dicRefKey maps a voucher's SourceID to the bill types and reference IDs
                        // behind it, so one voucher can draw on several bills.
                        if (!string.IsNullOrEmpty(voucher.SourceID) && dicRefKey.ContainsKey(voucher.SourceID))
                        {
                            foreach (KeyValuePair<int, List<int>> pairs in dicRefKey[voucher.SourceID])
                            {
                                if (pairs.Key == (int)VocherBillIDEnum.kkd || pairs.Key == (int)VocherBillIDEnum.yk
                                    || pairs.Key == (int)VocherBillIDEnum.kkdtk)
                                {
                                    // For kkd, yk and kkdtk, invoices are reached through the
                                    // invoice bill detail rows whose entityid equals the bill type
                                    // key and whose refid is in the voucher's IDs; invoices with
                                    // an empty taxnumber are skipped.
                                    string sql = string.Format(@"select d.taxnumber,d.taxno,b.entityid,b.refid from jzvatinvoicebills a 
                                                    left join jzinvoicebilldetail b on a.detailid = b.id and a.billid = b.invoicebilllistid
                                                    left join jzvatinvoicedetail c on a.vatinvoicedetailid = c.id
                                                    left join jzvatinvoice d on d.id = c.vatinvoiceid
                                                    where a.detailentityid = 2271228
                                                    and d.taxnumber <> ''
                                                    and d.entityid = 2271227
                                                    and b.entityid ={0}
                                                    and b.refid in ({1})", pairs.Key, string.Join(",", pairs.Value));
                                    whereSql.Add(sql);
                                }
                                else if (
                                   pairs.Key == (int)VocherBillIDEnum.wyyj
                                    || pairs.Key == (int)VocherBillIDEnum.wymqjnl
                                    || pairs.Key == (int)VocherBillIDEnum.wysyf)
                                {
                                    string strJoin = "";
                                    switch (pairs.Key)
                                    {
                                        case (int)VocherBillIDEnum.wyyj:
                                            strJoin = "left join jzprejnlgeneraltollitem e on  f.prejnlid=e.prejnlid";
                                            break;
                                        case (int)VocherBillIDEnum.wymqjnl:
                                            strJoin = "left join jzprejnlmetertollitem e on  f.prejnlid=e.prejnlid";
                                            break;
                                        case (int)VocherBillIDEnum.wysyf:
                                            strJoin = "left join jzprejnltemptollitem e on  f.prejnlid=e.prejnlid";
                                            break;
                                    }
                                    {
                                        // strJoin is empty only for a type outside the three
                                        // listed, and then no query is added for that pair.
                                        if (strJoin != "")
                                        {
                                            string sql = string.Format(@"select d.taxnumber,d.taxno,{0} as entityid,e.ID as refid from jzvatinvoicebills a 
                                                    
                                                    left join jzvatinvoicedetail c on a.vatinvoicedetailid = c.id
                                                    left join jzvatinvoice d on d.id = c.vatinvoiceid
                                                    left join jzprjjnltollitem f on a.detailid=f.id
                                                    {1} where d.taxnumber <> '' and e.ID in ({2})", pairs.Key, strJoin, string.Join(",", pairs.Value));
                                            whereSql.Add(sql);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    DataTable ImageInvoceTable = null;
                    if (whereSql.Count > 0)
                    {
                        // All per-voucher queries are joined with UNION ALL and run as one
                        // database call, which is why every branch returns the same four columns
                        // in the same order.
                        ImageInvoceTable = GetData(this.Context, BaseFunc.GetViewSql(this.Context, string.Join(" UNION ALL ", whereSql)));
                    }

                    //多发票合并
                    if (ImageInvoceTable != null && ImageInvoceTable.Rows.Count > 0)
                    {
                        foreach (easVoucher voucher in lsVoucher)
                        {
                            List<string> codeList = new List<string>();

                            if (dicRefKey.ContainsKey(voucher.SourceID))
                            {
                                foreach (KeyValuePair<int, List<int>> pairs in dicRefKey[voucher.SourceID])
                                {
                                    // Filters the combined result in memory by bill type and
                                    // reference IDs. For example, pairs {kkd: [7, 9]} select rows
                                    // with entityid equal to the kkd value and refid 7 or 9.
                                    var drS = ImageInvoceTable.Select(string.Format("entityid = {0} and refid in ({1})", pairs.Key, string.Join(",", pairs.Value)));
                                    if (drS.Length != 0)
                                    {
                                        foreach (DataRow dr in drS)
                                        {
                                            // The code is the configured prefix, the tax number
                                            // and the invoice number joined by hyphens, so prefix
                                            // P, taxnumber 123 and taxno 45 give "P-123-45"; the
                                            // same invoice reached through several bills is added
                                            // only once.
                                            string code = dicParams["ImageCodePrefix"] + "-" + dr["taxnumber"].ToString() + "-" + dr["taxno"].ToString();
                                            if (!codeList.Contains(code))
                                            {
                                                codeList.Add(code);
                                            }
                                        }
                                    }

                                }
                            }
                            if (codeList.Count > 0)
                            {
                                // Several invoices are joined with commas, such as
                                // "P-123-45,P-123-46"; a voucher with no matching invoice keeps
                                // its earlier ImgFileCode.
                                voucher.ImgFileCode = string.Join(",", codeList);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                BaseFunc.WriteLog("获取凭证发票异常：" + e.Message);
            }
            return lsVoucher;
        }
        #region 统票数据 收付款数据

        /// <summary>
        /// 获取付供凭证数据
        /// </summary>
        private List<easVoucher> GetTollVoucherData(Dictionary<int, List<int>> lsBillIDs, int iScId, int OrgID, ref string strMessage, ref Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            // Works like GetVoucherData but reads from the toll export query with no confirm-date
            // cutoff, has no dtAll comparison, and builds only the AP group.
            EntityObjectFactory entitys = EntityObjectFactory.GetInstance(this.Context, 2274362);
            entitys.IsGetNoDataAccess = true;
            entitys.BatchFetchMode = BatchFetchMode.Tree;
            EntityObject entity = entitys.FindObject(iScId);
            List<easVoucher> lsVoucher = new List<easVoucher>();
            if (lsBillIDs != null && lsBillIDs.Values != null)
            {
                Record = lsBillIDs.Values.Count;
            }
            DataTable dt = GetTollVoucherExoprtData(lsBillIDs, OrgID);
            if (dt != null && dt.Rows.Count > 0)
            {
                dt.Columns.Add("GroupID", typeof(string), "BillType+'_'+ID");
            }
            else
            {
                // Unlike the general path, the empty-result message gives no counts and no
                // per-bill detail.
                strMessage = "未找到需要传送凭证的数据。";
                Common.WriteLog(this.Context, OrgID, 1, strMessage);
                return lsVoucher;
            }
            List<string> successBills = new List<string>();
            if (entity != null)
            {
                Hashtable htset = GetSet(entity);

                //按人员配置信息
                var entityUserOther = entity.GetChildEntityObjects((int)easShareTransExporeUserOtherIDEnum.sysuser);
                if (entityUserOther != null && entityUserOther.Count > 0)
                {
                    foreach (EntityObject rows in entityUserOther)
                    {
                        if (userConfig.ContainsKey(Convert.ToInt32(entity.PrimaryKeyValue)))
                        {
                            Dictionary<int, string> temp = userConfig[Convert.ToInt32(entity.PrimaryKeyValue)];
                            if (!temp.ContainsKey((Convert.ToInt32(rows.GetProperty("SysUserID")))))
                            {
                                temp.Add(Convert.ToInt32(rows.GetProperty("SysUserID")), Convert.ToString(rows.GetProperty("EASUser")));
                            }
                        }
                        else
                        {
                            Dictionary<int, string> temp = new Dictionary<int, string>();
                            temp.Add(Convert.ToInt32(rows.GetProperty("SysUserID")), Convert.ToString(rows.GetProperty("EASUser")));
                            userConfig.Add(Convert.ToInt32(entity.PrimaryKeyValue), temp);
                        }
                    }
                }

                //付供导出规则
                VoucherExportRule exportRuleAP = null;
                EntityObject land = entity.GetRelatedObject("EASDataExportRuleIDAP");
                if (land != null)
                {
                    exportRuleAP = GetExportRule(land);
                }
                //超收退收导出规则
                land = entity.GetRelatedObject("PatchUPExportRuleID");
                if (land != null)
                {
                    GetExportRule(land);
                }
                //预收导出规则
                land = entity.GetRelatedObject("EASDataExportRuleIDPre");
                if (land != null)
                {
                    GetExportRule(land);
                }
                int orgId = Convert.ToInt32(entity.GetProperty("OrganizationID"));
                string orgCode = entity.GetProperty("OrgCode").ToString();//抬头公司编码
                EntityObject orgInvoice = entity.GetChildEntityObjects((int)EasTransImportEntityIDEnum.org).FindFirst("OrganizationID={0}", OrgID);
                if (orgInvoice != null)
                {
                    orgCode = orgInvoice.GetProperty("OrgCode").ToString();
                }
                if (!userConfig.ContainsKey(Convert.ToInt32(entity.PrimaryKeyValue)))
                {
                    userConfig.Add(Convert.ToInt32(entity.PrimaryKeyValue), new Dictionary<int, string>());
                }
                //付
                if (dt.AsEnumerable().Count(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkd || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkdtk||Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.yk) > 0)
                {
                    var drAP = dt.AsEnumerable().Where(r => Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkd || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.kkdtk 
                    || Convert.ToInt32(r["BillType"]) == (int)VocherBillIDEnum.yk);
                    DataTable dtAP = drAP.CopyToDataTable();

                    bool isOrgDetailAP = Convert.ToBoolean(entity.GetProperty("IsOrgDetailAP"));
                    DataTable dtUse = null;
                    // Same Y/N company split and merge as the general path: Y rows get no rule, N
                    // rows get the AP rule, and both halves then go to a single GetVoucher call.
                    if (isOrgDetailAP)
                    {
                        DataRow[] drs = dtAP.Select(string.Format("isCompany={0}", (int)IsOrgDetailRuleIDEnum.Y));
                        if (drs.Length != 0)
                        {
                            dtUse = drs.CopyToDataTable();
                            HandlerSourceData(dtUse, null, ref dicRefKey);
                        }
                        drs = dtAP.Select(string.Format("isCompany={0}", (int)IsOrgDetailRuleIDEnum.N));
                        if (drs.Length != 0)
                        {
                            DataTable dtOther = drs.CopyToDataTable();
                            HandlerSourceData(dtOther, exportRuleAP, ref dicRefKey);
                            if (dtUse == null)
                            {
                                dtUse = dtOther;
                            }
                            else
                            {
                                dtUse.Merge(dtOther);
                            }
                        }
                    }
                    else
                    {
                        HandlerSourceData(dtAP, exportRuleAP, ref dicRefKey);
                        dtUse = dtAP;
                    }
                    GetVoucher(dtUse, htset, lsVoucher, entity.GetProperty("VoucherAP").ToString(), orgCode,
                        userConfig[(int)entity.PrimaryKeyValue], (bool)entity.GetProperty("isTax"));
                    successBills = successBills.Concat(drAP.Select(r => Convert.ToString(r["BillType"]) + "_" + Convert.ToString(r["ID"])).ToList()).ToList();
                }
            }
            // Rows not claimed by the AP group are reported with the same key format and message
            // as in GetVoucherData.
            var otherDR = dt.AsEnumerable().Where(rows => !successBills.Any(i => i == Convert.ToString(rows["BillType"]) + "_" + Convert.ToString(rows["ID"])));
            if (otherDR != null && otherDR.Count() > 0)
            {
                foreach (DataRow dr in otherDR)
                {
                    lsErrorMsg.Add(new KeyValuePair<string, string>(Convert.ToString(dr["BillType"]) + "_" + Convert.ToString(dr["GroupID"]), dr["BillNo"].ToString() + ":未匹配到收费项目。"));
                }

            }

            return lsVoucher;
        }
        #endregion

        #region 导出凭证
        /// <summary>
        /// 导出凭证
        /// </summary>
        public void GetVoucher(DataTable dt, Hashtable htset, List<easVoucher> vouchers, string voucherType, string orgCode, Dictionary<int, string> user, bool isTax)
        {
            // Forwards to the larger overload with its eighth flag set to false, which is the
            // setting the AP, czya and toll groups need.
            GetVoucher(dt, htset, vouchers, voucherType, orgCode, user, isTax, false);
        }
        #endregion
    }
}
