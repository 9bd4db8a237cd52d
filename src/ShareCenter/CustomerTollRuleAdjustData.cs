/*
 * Validates and audits adjustment documents for property-management toll rules, and on audit sends
 * their unsent toll claims to the external accounting service as vouchers. SaveValidate rejects
 * dates before the current period. CheckValidate runs TransToll on audit and blocks un-audit once
 * the document is marked as sent. TransToll picks a voucher scheme with GetVoucherScheme, which
 * walks up the organization tree, and caches that scheme's user mapping in the static
 * VoucherTrans.userConfig. It then loads rows with GetVoucherData, stamps them with one group ID
 * and hands them to VoucherTrans. The remaining classes are JSON-serialized transfer objects,
 * easCommonFun (a static wrapper that logs each call and forwards it to one shared easWebService
 * instance), and MD5 and AES string helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.MetaData;
using System.Data;
using Jallevex.Common.Enum;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 物管收费规则调整
    /// </summary>
    public class CustomerTollRuleAdjustData : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// 保存验证
        /// </summary>
        /// <param name="eo"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public override bool SaveValidate(EntityObject eo, ref string strMessage)
        {
            // Base validation runs first, and the period check is applied only when it passed, so
            // a base failure message is never overwritten.
            bool result = base.SaveValidate(eo, ref strMessage);
            // Compares the document's Date with the period start that
            // BaseFunc.GetCurPeriodBeginDate returns for the document's OrganizationID and the
            // "PMS" key. Only a strictly earlier date fails: the period start day itself passes,
            // the day before it does not.
            if (result && (DateTime)eo.GetProperty("Date") < BaseFunc.GetCurPeriodBeginDate(this.Context, (int)eo.GetProperty("OrganizationID"), "PMS"))
            {
                strMessage = "调整日期不能为以前期间";
                return false;
            }
            return result;
        }

        /// <summary>
        /// 审核
        /// </summary>
        /// <param name="eo"></param>
        /// <param name="IsCheck"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        protected override bool CheckValidate(EntityObject eo, bool IsCheck, ref string strMessage)
        {
            // The rules below run only when base checking succeeds; otherwise the base result and
            // message are returned unchanged.
            bool result = base.CheckValidate(eo, IsCheck, ref strMessage);
            if (result)
            {
                // IsCheck false is the un-audit path. A document whose isTrans flag is set has
                // already produced a voucher and is refused here.
                if (!IsCheck)
                {
                    if ((bool)eo.GetProperty("isTrans"))
                    {
                        strMessage = string.Format("单据已经传送凭证，不能反审核", new object[0]);
                        return false;
                    }
                }
                else
                {
                    // On audit, the voucher transfer runs inside validation, so a transfer failure
                    // stops the audit and returns TransToll's message. On success TransToll sets
                    // isTrans, which later blocks un-audit.
                    if (!TransToll(eo, ref strMessage))
                        return false;
                }
            }
            return result;
        }

        /// <summary>
        /// 收费应收传凭证
        /// </summary>
        /// <param name="eo"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        protected bool TransToll(EntityObject eo, ref string strMessage)
        {
            // Without a scheme nothing can be sent, so the audit fails before any data is read.
            EntityObject volconfig = GetVoucherScheme(eo);
            if (volconfig == null)
            {
                strMessage = string.Format("没有为该组织配置凭证模板", new object[0]);
                return false;
            }

            // Copies this scheme's users (SysUserID to EASUser) into the static
            // VoucherTrans.userConfig, keyed by the scheme's primary key. The cache is shared by
            // all calls and only grows. An existing SysUserID entry is never replaced, so the
            // first EASUser cached for a user is the one kept.
            EntityObjectList volconfigUserdata = volconfig.GetChildEntityObjects((int)PATEntityConstant.VoucherUserConfig);
            if (volconfigUserdata != null && volconfigUserdata.Count > 0)
            {
                foreach (EntityObject userconfig in volconfigUserdata)
                {
                    if (VoucherTrans.userConfig.ContainsKey(Convert.ToInt32(volconfig.PrimaryKeyValue)))
                    {
                        Dictionary<int, string> userconfigg = VoucherTrans.userConfig[Convert.ToInt32(volconfig.PrimaryKeyValue)];
                        if (!userconfigg.ContainsKey(Convert.ToInt32(userconfig.GetProperty("SysUserID"))))
                        {
                            userconfigg.Add(Convert.ToInt32(userconfig.GetProperty("SysUserID")), Convert.ToString(userconfig.GetProperty("EASUser")));
                        }
                    }
                    else
                    {
                        // First time this scheme key is seen: its map is created with the current
                        // user and registered. Later users in the same loop then take the
                        // ContainsKey branch.
                        Dictionary<int, string> userconfigg = new Dictionary<int, string>();
                        userconfigg.Add(Convert.ToInt32(userconfig.GetProperty("SysUserID")), Convert.ToString(userconfig.GetProperty("EASUser")));
                        VoucherTrans.userConfig.Add(Convert.ToInt32(volconfig.PrimaryKeyValue), userconfigg);
                    }
                }
            }

            // GetVoucherData returns null when no child claim is unsent. In that case, and for an
            // empty table, the method returns true at the else branch without setting isTrans.
            DataTable data = GetVoucherData(eo);
            if (data != null && data.Rows.Count > 0)
            {
                VoucherTrans vt = new VoucherTrans();
                vt.Context = this.Context;
                // The settings vt.GetSet reads from the scheme are passed unchanged to GetVoucher
                // below.
                Hashtable set = vt.GetSet(volconfig);
                //获取科目、T、核、辅等配置

                string orgcode = volconfig.GetProperty("OrgCode").ToString();
                // orgcode starts as the scheme's OrgCode. A VolumnConfigFO child row for the
                // document's own organization overrides it.
                EntityObject configDetail = volconfig.GetChildEntityObjects((int)PATEntityConstant.VolumnConfigFO).
                  FindFirst("OrganizationID={0}", eo.GetProperty("OrganizationID"));
                if (configDetail != null)
                {
                    orgcode = configDetail.GetProperty("OrgCode").ToString();
                }

                #region 按单据类型分组
                //按单据类型分组
                Dictionary<int, List<int>> groupBillType = new Dictionary<int, List<int>>();
                // Builds a map from BillType to the row IDs of that type. Example: rows (601, ID
                // 5), (601, ID 7) and (602, ID 9) give {601: [5, 7], 602: [9]}. Each BillType
                // forms exactly one group, so the Add below never meets a duplicate key.
                var group = from r in data.AsEnumerable()
                            group r by r["BillType"] into g
                            select g;
                foreach (var g in group)
                {
                    List<int> billIDs = new List<int>();
                    int billType = Convert.ToInt32(g.First()["BillType"]);
                    // The ID column holds the source toll record IDs selected by GetVoucherData,
                    // not the child claim row IDs.
                    billIDs = (from r in g select Convert.ToInt32(r["ID"])).ToList();
                    groupBillType.Add(billType, billIDs);
                }

                #endregion

                #region 加入分组字段

                // One GUID with its dashes removed (32 hex characters) tags every row, so all rows
                // of this document form a single voucher group. The same string keys
                // groupBillTypes, tying the group to its per-BillType ID lists.
                Guid groupGuid = Guid.NewGuid();
                string groupid = groupGuid.ToString().Replace("-", "");

                // The column is added only if the query did not already return one, since adding a
                // duplicate column name throws.
                if (!data.Columns.Contains("GroupID"))
                {
                    data.Columns.Add("GroupID", typeof(string));
                }
                foreach (DataRow row in data.Rows)
                {
                    row["GroupID"] = groupid;
                }
                #endregion

                #region 按单据类型传送凭证
                Dictionary<string, Dictionary<int, List<int>>> groupBillTypes = new Dictionary<string, Dictionary<int, List<int>>>();
                groupBillTypes[groupid] = groupBillType;

                List<easVoucher> vouchers = new List<easVoucher>();

                Dictionary<int, string> voucherUsers;
                // Falls back to an empty user map when the scheme had no user rows and nothing for
                // it was cached earlier, so GetVoucher always receives a dictionary.
                if (!VoucherTrans.userConfig.TryGetValue(Convert.ToInt32(volconfig.PrimaryKeyValue), out voucherUsers))
                {
                    voucherUsers = new Dictionary<int, string>();
                }
                // GetVoucher fills the vouchers list in place from the rows, using the scheme's
                // VoucherPre and isTax values and the organization code chosen above.
                vt.GetVoucher(data, set, vouchers, volconfig.GetProperty("VoucherPre").ToString(), orgcode, voucherUsers, (bool)volconfig.GetProperty("isTax"));

                // An empty list means GetVoucher produced nothing. Any text already in strMessage
                // is kept after the failure text.
                if (vouchers.Count == 0)
                {
                    strMessage = string.Format("获取凭证数据失败", new object[0]) + strMessage;

                    return false;
                }
                try
                {
                    easVoucher firstVoucher = vouchers[0];
                    // Only the first voucher gets RefInfo, formed as entity ID, underscore,
                    // BillNo. For example, entity 12 with bill A01 gives "12_A01". DelVoucher
                    // later sends this value back as 参考信息.
                    firstVoucher.RefInfo = eo.EntityMap.EntityID.ToString() + "_" + eo.GetProperty("BillNo").ToString();
                    // TransVoucher reports through vt.result. A "Status" of exactly "OK" means
                    // success; otherwise "Exception" may hold key/value error pairs.
                    vt.TransVoucher(vouchers, groupBillTypes, false);

                    if (vt.result["Status"].ToString() == "OK")
                    {
                        // Only the header flag is set here, in memory. It becomes the isTrans
                        // value that CheckValidate checks on un-audit.
                        eo.SetProperty("isTrans", true);

                        return true;
                    }
                    else
                    {
                        // Only the first error pair is shown. When the list is missing or empty, a
                        // generic message is used.
                        List<KeyValuePair<string, string>> err = vt.result["Exception"] as List<KeyValuePair<string, string>>;
                        if (err != null && err.Count > 0)
                        {
                            strMessage = string.Format("传送凭证失败：{0} {1}", err[0].Key, err[0].Value);
                        }
                        else
                        {
                            strMessage = "传送凭证失败";
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    strMessage = "传送凭证失败：" + ex.Message;
                    return false;
                }
                #endregion
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// 获取收费应收待传的凭证数据
        /// </summary>
        /// <param name="eo"></param>
        /// <returns></returns>
        public DataTable GetVoucherData(EntityObject eo)
        {
            // Only child claim rows whose own isTrans is false count. Their GeneralTollID values
            // become the IDs queried from jzGeneralToll.
            EntityObjectList childs = eo.GetChildEntityObjects((int)PATEntityConstant.GeneralTollClaimFO).
                    Find("isTrans={0}", false);
            StringBuilder sql = new StringBuilder();
            if (childs.Count > 0)
            {
                List<int> tollIDs = new List<int>();
                foreach (EntityObject child in childs)
                {
                    tollIDs.Add((int)child.GetProperty("GeneralTollID"));
                }
                // The three selects return the same columns in the same order, which UNION ALL
                // requires; only the BillType constant and the source table differ. Year, Month
                // and Period all come from ShouldTollDate, with Period equal to Month. isCompany
                // is 1 when the customer type ID is 2 or 4, isRed is 1 for a negative
                // ActualAmount, and Amount is ActualAmount. The LEFT JOINs keep a toll row when a
                // lookup is missing, and ISNULL then supplies 0 or an empty string. A.IsTrans=0
                // also drops toll records already marked as sent, even if the child row still says
                // unsent. The IDs are integers joined by commas: for example [3, 8] gives "3,8".
                // Because the count is checked above, the IN list is never empty.
                sql.AppendFormat(
                @"  SELECT 601 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(A.ShouldTollDate) AS [Year],MONTH(A.ShouldTollDate) AS [Month],
	                MONTH(A.ShouldTollDate) AS Period,A.ShouldTollDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                A.ActualAmount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate,A.TaxAmount,E.Name AS PreparerName,
	                ISNULL(B.Number,0) AS HouseNumber,ISNULL(B.[Address],'') AS HouseAddress,
	                ISNULL(C.CustomerTypeID,0) AS CustomerTypeID,ISNULL(CT.Name,'') AS CustomerTypeName,
	                ISNULL(C.Number,'') AS CustomerNumber,ISNULL(C.Name,'') AS CustomerName,
	                ISNULL(D.Number,'') AS TollItemNumber,ISNULL(D.Name,'') AS TollItemName,
	                ISNULL(F.ID,0) AS OrgID,ISNULL(F.Number,'') AS OrgNumber,ISNULL(F.Name,'') AS OrgName,
	                ISNULL(G.ID,0)AS BuildID,ISNULL(G.Number,'') AS BuildNumber,ISNULL(G.Name,'') AS BuildName,
	                ISNULL(H.ID,0) AS CommunityID,ISNULL(H.Number,'') AS CommunityNumber,ISNULL(H.Name,'') AS CommunityName,
	                ISNULL(I.Number,'') AS CurrencyNumber,ISNULL(I.Name,'') AS CurrencyName,
	                ISNULL(K.Name,'') AS UnitName,ISNULL(K.Number,'') AS UnitNumber,
	                '' AS CostCenter,'' AS CostCenterName,
	                0 AS SettleAccountID,'' AS SettleAccountName,0 AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo
                    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
,case when a.ActualAmount<0 then 1 else 0 end as isRed
                FROM jzGeneralToll AS A
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
          

                WHERE A.IsTrans=0  and a.ID in ({0})  ",
                string.Join(",", tollIDs.ToArray()));
            }

            // Meter toll claims, selected the same way through MeterTollID, come back with
            // BillType 602.
            childs = eo.GetChildEntityObjects((int)PATEntityConstant.MeterTollClaimFO).
                    Find("isTrans={0}", false);
            if (childs.Count > 0)
            {
                // " union all " is inserted only between parts, so whichever source has rows first
                // begins the statement, with no leading separator.
                if (sql.Length > 0)
                {
                    sql.AppendLine(" union all ");
                }
                List<int> tollIDs = new List<int>();
                foreach (EntityObject child in childs)
                {
                    tollIDs.Add((int)child.GetProperty("MeterTollID"));
                }
                sql.AppendFormat(
                @"  SELECT 602 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(A.ShouldTollDate) AS [Year],MONTH(A.ShouldTollDate) AS [Month],
	                MONTH(A.ShouldTollDate) AS Period,A.ShouldTollDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                A.ActualAmount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate,A.TaxAmount,E.Name AS PreparerName,
	                ISNULL(B.Number,0) AS HouseNumber,ISNULL(B.[Address],'') AS HouseAddress,
	                ISNULL(C.CustomerTypeID,0) AS CustomerTypeID,ISNULL(CT.Name,'') AS CustomerTypeName,
	                ISNULL(C.Number,'') AS CustomerNumber,ISNULL(C.Name,'') AS CustomerName,
	                ISNULL(D.Number,'') AS TollItemNumber,ISNULL(D.Name,'') AS TollItemName,
	                ISNULL(F.ID,0) AS OrgID,ISNULL(F.Number,'') AS OrgNumber,ISNULL(F.Name,'') AS OrgName,
	                ISNULL(G.ID,0)AS BuildID,ISNULL(G.Number,'') AS BuildNumber,ISNULL(G.Name,'') AS BuildName,
	                ISNULL(H.ID,0) AS CommunityID,ISNULL(H.Number,'') AS CommunityNumber,ISNULL(H.Name,'') AS CommunityName,
	                ISNULL(I.Number,'') AS CurrencyNumber,ISNULL(I.Name,'') AS CurrencyName,
	                ISNULL(K.Name,'') AS UnitName,ISNULL(K.Number,'') AS UnitNumber,
	                '' AS CostCenter,'' AS CostCenterName,
	                0 AS SettleAccountID,'' AS SettleAccountName,0 AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
,case when a.ActualAmount<0 then 1 else 0 end as isRed
                FROM jzMeterToll AS A
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
 
                WHERE A.IsTrans=0 and a.ID in ({0})",
                string.Join(",", tollIDs.ToArray()));
            }
            // Temporary toll claims, selected through TempTollID, come back with BillType 604.
            childs = eo.GetChildEntityObjects((int)PATEntityConstant.TempTollClaimFO).
                    Find("isTrans={0}", false);
            if (childs.Count > 0)
            {
                if (sql.Length > 0)
                {
                    sql.AppendLine(" union all ");
                }
                List<int> tollIDs = new List<int>();
                foreach (EntityObject child in childs)
                {
                    tollIDs.Add((int)child.GetProperty("TempTollID"));
                }
                sql.AppendFormat(
                @"  SELECT 604 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(A.ShouldTollDate) AS [Year],MONTH(A.ShouldTollDate) AS [Month],
	                MONTH(A.ShouldTollDate) AS Period,A.ShouldTollDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                A.ActualAmount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate,A.TaxAmount,E.Name AS PreparerName,
	                ISNULL(B.Number,0) AS HouseNumber,ISNULL(B.[Address],'') AS HouseAddress,
	                ISNULL(C.CustomerTypeID,0) AS CustomerTypeID,ISNULL(CT.Name,'') AS CustomerTypeName,
	                ISNULL(C.Number,'') AS CustomerNumber,ISNULL(C.Name,'') AS CustomerName,
	                ISNULL(D.Number,'') AS TollItemNumber,ISNULL(D.Name,'') AS TollItemName,
	                ISNULL(F.ID,0) AS OrgID,ISNULL(F.Number,'') AS OrgNumber,ISNULL(F.Name,'') AS OrgName,
	                ISNULL(G.ID,0)AS BuildID,ISNULL(G.Number,'') AS BuildNumber,ISNULL(G.Name,'') AS BuildName,
	                ISNULL(H.ID,0) AS CommunityID,ISNULL(H.Number,'') AS CommunityNumber,ISNULL(H.Name,'') AS CommunityName,
	                ISNULL(I.Number,'') AS CurrencyNumber,ISNULL(I.Name,'') AS CurrencyName,
	                ISNULL(K.Name,'') AS UnitName,ISNULL(K.Number,'') AS UnitNumber,
	                '' AS CostCenter,'' AS CostCenterName,
	                0 AS SettleAccountID,'' AS SettleAccountName,0 AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
    ,case when a.ActualAmount<0 then 1 else 0 end as isRed
                FROM jzTempToll AS A
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID 
                WHERE A.IsTrans=0  and a.ID in ({0})   ",
                string.Join(",", tollIDs.ToArray()));
            }
            // sql is empty only when all three child lists had no unsent rows. Null is returned
            // then, which TransToll treats as nothing to send.
            if (sql.Length > 0)
            {
                // The assembled text passes through BaseFunc.GetViewSql before BaseFunc.GetData
                // executes it.
                return BaseFunc.GetData(this.Context, BaseFunc.GetViewSql(this.Context, sql.ToString()));
            }
            return null;
        }

        /// <summary>
        /// 获取财务凭证方案
        /// </summary>
        /// <param name="eo"></param>
        /// <returns></returns>
        protected EntityObject GetVoucherScheme(EntityObject eo)
        {
            EntityObjectFactory orgof = EntityObjectFactory.GetInstance(this.Context, (int)PATEntityConstant.OrganizationFO);
            orgof.IsGetNoDataAccess = true;
            // The document's organization record. Its primary key is the first key searched for a
            // scheme.
            EntityObject org = orgof.FindObject(eo.GetProperty("OrganizationID"));

            EntityObjectFactory volconfigOF = EntityObjectFactory.GetInstance(this.Context, (int)PATEntityConstant.VolumnConfig);
            volconfigOF.IsGetNoDataAccess = true;
            volconfigOF.BatchFetchMode = BatchFetchMode.OneToMany;//获取onetomany和oneToOne以获得老的机构凭证模板
            // Searches the organization's own schemes first. If there are none, it climbs
            // ParentObject until some ancestor has at least one scheme. Example: the own org and
            // its parent have none and the grandparent has two, so those two are examined below.
            // If the root is passed with nothing found, the list stays empty and null is returned.
            EntityObjectList volconfigList = volconfigOF.Find("OrganizationID={0}", org.PrimaryKeyValue);
            if (volconfigList.Count == 0)
            {
                org = org.ParentObject;
                while (org != null)
                {
                    volconfigList = volconfigOF.Find("OrganizationID={0}", org.PrimaryKeyValue);
                    if (volconfigList.Count > 0)
                    {
                        break;
                    }
                    org = org.ParentObject;
                }
            }

            // de is the VolumnConfigFO entity definition. Its EntityID selects each scheme's
            // per-organization child rows.
            DataEntity de = new DataEntityFactory(this.Context).FindObject((int)PATEntityConstant.VolumnConfigFO);
            foreach (EntityObject volconfigu in volconfigList)
            {
                if (de != null)
                {
                    EntityObjectList volconfiguserothList = volconfigu.GetChildEntityObjects(de.EntityID);
                    // A scheme with per-organization rows is used only if one of them names the
                    // document's organization; a scheme without such rows is accepted as it is. A
                    // skipped scheme moves the loop to the next scheme in the same list; no
                    // further climbing happens once the list is chosen.
                    if (volconfiguserothList.Count > 0)
                    {
                        EntityObject volconfigUserOth = volconfiguserothList.FindFirst("OrganizationID={0}", eo.GetProperty("OrganizationID"));
                        if (volconfigUserOth == null)//优先用本机构配置的，如果本机构没有 继续往上获取
                        {
                            continue;
                        }
                    }
                }


                if (volconfigu != null)
                {
                    // The first acceptable scheme wins, so the list order decides among several
                    // candidates.
                    return volconfigu;
                }
            }
            return null;
        }
    }
    #region 办公系统主数据
    /// <summary>
    /// eas单据类基类
    /// </summary>
    [Serializable]
    public class easBaseBill
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        public easBaseBill()
        {
        }
        /// <summary>
        /// Default sent under 来源系统 for every derived bill unless a caller assigns another value.
        /// </summary>
        string _SourceSystem = "极致";
        /// <summary>
        /// 来源系统
        /// </summary>
        [Newtonsoft.Json.JsonProperty("来源系统")]
        public string SourceSystem
        {
            get { return _SourceSystem; }
            set { _SourceSystem = value; }
        }

        /// <summary>
        /// 如果eas接收方法参数BillJson不为空数据集，则需要类重写ToString方法序列化成json对象
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Serializes the runtime type with Newtonsoft.Json, so derived bills get their own
            // properties as well. JsonProperty makes the keys the Chinese labels, for example
            // {"来源系统": ...}.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Bank record returned by GetBeBank and ExportBeBank. It does not derive from easBaseBill, so
    /// its JSON has no 来源系统 key.
    /// </summary>
    public class easBeBank
    {
        /// <summary>
        /// 内码
        /// </summary>
        [Newtonsoft.Json.JsonProperty("内码")]
        public string InternalCode
        {
            get;
            set;
        }
        /// <summary>
        /// 行名
        /// </summary>
        [Newtonsoft.Json.JsonProperty("行名")]
        public string BeBankName
        {
            get;
            set;
        }
        /// <summary>
        /// 行号
        /// </summary>
        [Newtonsoft.Json.JsonProperty("行号")]
        public string BeBankNo
        {
            get;
            set;
        }
        /// <summary>
        /// 省份
        /// </summary>
        [Newtonsoft.Json.JsonProperty("省份")]
        public string Province
        {
            get;
            set;
        }
        /// <summary>
        /// 市县
        /// </summary>
        [Newtonsoft.Json.JsonProperty("市县")]
        public string City
        {
            get;
            set;
        }
        /// <summary>
        /// 最后修改时间
        /// </summary>
        [Newtonsoft.Json.JsonProperty("最后修改时间")]
        public string LastModifyTime
        {
            get;
            set;
        }
        /// <summary>
        /// 如果eas接收方法参数billjson不为空数据集，则需要类重写ToString方法序列化成json对象
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // ToString is the JSON form, the same as in easBaseBill.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    public class easCommonFun
    {
        /// <summary>
        /// A single easWebService is created when easCommonFun is first used and is shared by every
        /// static method.
        /// </summary>
        private static easWebService easFun = easWebService.CreateInstance();


        #region 供应商相关
        public static easResult SetSupplier(easSupplier supplier)
        {
            return easFun.SetSupplier(supplier.ToString());
        }
        /// <summary>
        /// Query parameters are sent as one JSON object with Chinese keys, for example {"供应商名称":
        /// name, "机构代码": code}. The service result is returned without further checks.
        /// </summary>
        public static easQuerySuppierResult GetSupplier(string supplierName, string MechanismCode)
        {
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            Dic.Add("供应商名称", supplierName);
            Dic.Add("机构代码", MechanismCode);
            return easFun.GetSupplier(Newtonsoft.Json.JsonConvert.SerializeObject(Dic));
        }
        #endregion
        #region 	银行(省、市县)
        public static easBeBank GetBeBank(string beBankName, string beBankNo)
        {
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            Dic.Add("行名", beBankName);
            Dic.Add("行号", beBankNo);
            easResult result = easFun.GetBeBank(Newtonsoft.Json.JsonConvert.SerializeObject(Dic));
            // The status comparison ignores case, so "OK" and "ok" both succeed and data is
            // deserialized into one easBeBank. Any other status returns null.
            if (result.status.ToLower() == "ok")
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<easBeBank>(result.data);
            }
            return null;
        }
        /// <summary>
        /// EAS-导入银行(省、市县)
        /// </summary>
        /// <param name="startdate"></param>
        /// <param name="enddate"></param>
        /// <returns></returns>
        public static IList<easBeBank> ExportBeBank(string startdate, string enddate)
        {
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            Dic.Add("起始时间", startdate);
            Dic.Add("截止时间", enddate);
            // On success the service's list is returned as it is; any other status returns null
            // rather than an empty list.
            easBankNumberResult result = easFun.ExportBeBank(Newtonsoft.Json.JsonConvert.SerializeObject(Dic));
            if (result.status.ToLower() == "ok")
            {
                return result.data;
            }
            return null;
        }
        #endregion
        #region 凭证
        public static string VoucherLog = "VoucherTransLog";
        public static easResult SetVoucher(easVoucher voucher)
        {
            // Sends without logging the full voucher JSON; only the bill number and the result are
            // logged.
            return SetVoucher(voucher, false);
        }
        public static easResult SetVoucher(easVoucher voucher, bool islogVoucher)
        {
            // BillNo is logged before the call, so a log entry exists even if the call throws. The
            // full JSON is logged only when islogVoucher is true.
            BaseFunc.WriteLog(VoucherLog, voucher.BillNo);
            if (islogVoucher)
            {
                BaseFunc.WriteLog(VoucherLog, voucher.ToString());
            }
            easResult result = easFun.SetVoucher(voucher.ToString());
            BaseFunc.WriteLog(VoucherLog, result.ToString());
            return result;
        }

        public static easResult DelVoucher(easVoucher easVoucher)
        {
            // The voucher to delete is identified by org code, period, voucher number and RefInfo.
            // 自动反审批 is always sent as "1".
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            Dic.Add("单位编码", easVoucher.OrgCode);
            Dic.Add("期间", easVoucher.Peroid);
            Dic.Add("凭证号", easVoucher.VoucherNo);
            Dic.Add("参考信息", easVoucher.RefInfo);
            Dic.Add("自动反审批", "1");
            return easFun.DelVoucher(Newtonsoft.Json.JsonConvert.SerializeObject(Dic));
        }
        #endregion
        #region 	固定资产卡片变动单
        public static easResult SetFaCurCardBill(easFaCurCardBill facurCardBill)
        {
            return easFun.SetFaCurCardBill(facurCardBill.ToString());
        }
        #endregion

        /// <summary>
        /// Log names used by the methods below. SetCopeWithBill, SetCasPaymentBill and WithdrawBill
        /// all write to PayLog.
        /// </summary>
        private static string PrePayLog = "PrePayLog";
        #region 应付单
        public static easResult SetCopeWithBill(easShouldPayBill shouldPayBill)
        {
            // The full bill JSON is logged before sending, with no separate entry for the result.
            BaseFunc.WriteLog(PayLog, shouldPayBill.ToString());
            return easFun.SetCopeWithBill(shouldPayBill.ToString());
        }

        #endregion
        #region 	付款申请单
        public static easResult SetAdvanceRequestBill(easPrePayBill prePayBill)
        {
            // SourceNo is logged before the call, then SourceNo with the result, so a missing
            // second entry marks a call that threw.
            BaseFunc.WriteLog(PrePayLog, prePayBill.SourceNo);
            easResult result = easFun.SetAdvanceRequestBill(prePayBill.ToString());
            BaseFunc.WriteLog(PrePayLog, string.Format("{0}:{1}", prePayBill.SourceNo, result.ToString()));
            return result;
        }
        #endregion
        public static string RecTransLog = "RecTransLog";
        #region 	收款单
        public static easResult SetCollectTheBill(easRecBill recBill)
        {
            BaseFunc.WriteLog(RecTransLog, recBill.SourceNo);
            easResult result = easFun.SetCollectTheBill(recBill.ToString());
            BaseFunc.WriteLog(RecTransLog, string.Format("{0}:{1}", recBill.SourceNo, result.ToString()));
            return result;
        }
        #endregion
        public static string PayLog = "PayLog";
        #region 出纳付款单
        public static easResult SetCasPaymentBill(easPaymentBill paymentBill)
        {
            BaseFunc.WriteLog(PayLog, paymentBill.SourceNo);
            // Both SourceNo and the full JSON are logged before sending, followed by SourceNo with
            // the result.
            BaseFunc.WriteLog(PayLog, paymentBill.ToString());
            easResult result = easFun.SetCasPaymentBill(paymentBill.ToString());
            BaseFunc.WriteLog(PayLog, string.Format("{0}:{1}", paymentBill.SourceNo, result.ToString()));
            return result;
        }

        #endregion
        #region 单据撤回
        public static easResult WithdrawBill(easUnDoBill undoBill)
        {
            // Withdrawals share PayLog, logging SourceNo before the call and SourceNo with the
            // result after it.
            BaseFunc.WriteLog(PayLog, undoBill.SourceNo);
            easResult result = easFun.WithdrawBill(undoBill.ToString());
            BaseFunc.WriteLog(PayLog, string.Format("{0}:{1}", undoBill.SourceNo, result.ToString()));
            return result;
        }
        #endregion
    }
    public class easEncryptHelper
    {
        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string MD5Encode(string str)
        {
            string textToEncrypt = str;
            string strmd5 = "";
            // Hashes the UTF-8 bytes of str and builds lowercase hex. A byte below 16 prints as
            // one digit and gets a leading 0, so every byte gives two characters and the result is
            // always 32 characters. For example, byte 10 prints "a" and becomes "0a". t & 0xFF
            // leaves a byte value unchanged.
            byte[] result = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(textToEncrypt));
            foreach (byte t in result)
            {
                if ((t & 0xFF).ToString("x").Length == 1)
                {
                    strmd5 = strmd5 + "0" + (t & 0xFF).ToString("x");
                }
                else
                {
                    strmd5 += (t & 0xFF).ToString("x");
                }
            }
            return strmd5;
        }
        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="source"></param>
        /// <param name="aesKey"></param>
        /// <returns></returns>
        public static string AESEncrypt(string source, string aesKey)
        {
            System.Security.Cryptography.RijndaelManaged provider = new System.Security.Cryptography.RijndaelManaged();
            provider.Mode = System.Security.Cryptography.CipherMode.ECB;
            // The key is the UTF-8 bytes of aesKey, so it must encode to 16, 24 or 32 bytes or
            // setting Key throws. ECB mode uses no IV, so the same text and key always give the
            // same output.
            byte[] bKey = System.Text.Encoding.UTF8.GetBytes(aesKey);
            provider.Key = bKey;
            provider.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            System.Security.Cryptography.ICryptoTransform encTransform = provider.CreateEncryptor();
            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(source);			//获取要加密的内容
            // PKCS7 pads the input up to the next multiple of 16 bytes: a 5-byte input becomes 16
            // bytes (24 Base64 characters), and a 16-byte input becomes 32.
            byte[] resultArray = encTransform.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);//得到加密后的字节

            return Convert.ToBase64String(resultArray);
        }
        /// <summary>
        /// AES解密,与AESEncrypt相对应
        /// </summary>
        /// <param name="source"></param>
        /// <param name="aesKey"></param>
        /// <returns></returns>
        public static string AESDecrypt(string source, string aesKey)
        {
            // Key, mode and padding must match AESEncrypt. Invalid Base64 throws FormatException,
            // and a wrong key can fail on padding with a CryptographicException.
            System.Security.Cryptography.RijndaelManaged provider = new System.Security.Cryptography.RijndaelManaged();

            provider.Mode = System.Security.Cryptography.CipherMode.ECB;
            byte[] bKey = System.Text.Encoding.UTF8.GetBytes(aesKey);
            provider.Key = bKey;
            provider.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            System.Security.Cryptography.ICryptoTransform decTransform = provider.CreateDecryptor();
            byte[] inputByteArray = System.Convert.FromBase64String(source);			//获取要解密的内容
            byte[] resultArray = decTransform.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);//得到解密后的字节

            return System.Text.Encoding.UTF8.GetString(resultArray);
        }
    }

    /// <summary>
    /// Fixed-asset card change bill, sent as JSON by easCommonFun.SetFaCurCardBill.
    /// </summary>
    public class easFaCurCardBill : easBaseBill
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        public easFaCurCardBill()
        {
            // Text fields start as empty strings, so the JSON carries "" rather than null for any
            // field left unset. Details is not initialized and stays null until assigned.
            OperType = "";
            SourceNo = "";
            Reimbursement = "";
            RequestDate = "";
            OrgCode = "";
            DeptName = "";
            Telephone = "";
            ImageCode = "";
            Remark = "";
        }
        /// <summary>
        ///  操作类型 
        /// </summary>
        [Newtonsoft.Json.JsonProperty("操作类型")]
        public string OperType
        {
            get;
            set;
        }
        /// <summary>
        /// 原单编码  
        /// </summary>  
        [Newtonsoft.Json.JsonProperty("原单编码")]
        public string SourceNo
        {
            get;
            set;
        }
        /// <summary>
        /// 报销人  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("报销人")]
        public string Reimbursement
        {
            get;
            set;
        }
        /// <summary>
        /// 申请日期  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("申请日期")]
        public string RequestDate
        {
            get;
            set;
        }
        /// <summary>
        /// 单位编码  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("单位编码")]
        public string OrgCode
        {
            get;
            set;
        }
        /// <summary>
        /// 部门  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("部门")]
        public string DeptName
        {
            get;
            set;
        }
        /// <summary>
        /// 联系电话  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("联系电话")]
        public string Telephone
        {
            get;
            set;
        }
        /// <summary>
        /// 影像编码  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("影像编码")]
        public string ImageCode
        {
            get;
            set;
        }
        /// <summary>
        /// 事由  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("事由")]
        public string Remark
        {
            get;
            set;
        }
        /// <summary>
        /// 明细  
        /// </summary>
        [Newtonsoft.Json.JsonProperty("固定资产明细")]
        public easFaCurCardBillDetial[] Details
        {
            get;
            set;
        }
    }
    #endregion
}
