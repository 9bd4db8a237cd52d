/*
 * Builds SQL text that selects deposit refund settlements and prepayments still waiting for
 * transfer, and loads per-organization lists of toll items that transfer and filter queries must
 * leave out. The two SQL builders place a base-data column list, chosen from config.htbasedata,
 * inside a fixed select. That column list refers to join aliases (o, b, c, k, s, cy, ai), so these
 * must match the aliases the query declares. The toll-item lookups walk up the organization tree
 * from OrgID until one organization has a parameter record. They cache what they find in shared
 * static tables keyed by OrgID, so later calls skip the database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using System.Data;
using Jallevex.Common.Enum;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
        #region 押金结转
        /// <summary>
        /// Returns a query for one deposit settlement bill that is not yet transferred (isTrans=0).
        /// Detail rows are joined one by one, so a bill with three positive details gives three
        /// rows. Each of those rows carries the same Amount, which is the sum of every detail's
        /// RefundAmount from t1. The where test on td.RefundAmount drops settlements that have no
        /// detail with a positive refund.
        /// </summary>
        public static string GetPayForegiftSettleTransSql(ObjectContext objContext, int OrgID, ShareCenterConfig config, int bill,bool bSourceCheck)
        {
            StringBuilder sb = new StringBuilder();
            // The IsAdvance column is only read when isExistAdvanceCol reports that it exists;
            // otherwise a constant '否' is used, so the query still runs on tables without the
            // column.
            string IsAdvance = isExistAdvanceCol(objContext, 2274393) ? "case when v.IsAdvance=1 then '是' else '否' end" : "'否'";
            sb.AppendLine(string.Format(@"select * from ("));
            // Format slots: {0} entity id, {1} bill id, {2} base-data columns from
            // GetPayBaseDataSelect, {3} text placed before the where conditions, {4} the IsAdvance
            // expression. Date uses the check date when one is linked and falls back to the bill
            // date. Province and City prefer the bank province and city tables over the bank name
            // record.
            sb.AppendLine(string.Format(@"select {0} as EntityID,V.ID as ForegiftSettleID,V.ID,V.BillNo,a.CustomerID,isnull(JC.CheckDate,V.Date) as Date,0 as SourceType,0 as ToJnlID
,Month(V.Date) as Period,V.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t1.RefundAmount as Amount 
,V.TransNo,isNull(V.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,h.Number as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID,v.BankDescription
,0 as TollItemID,v.CurrencyID,V.SettleTypeIDRefund AS SettleTypeID,0 as isPending,V.Remark as Description,i.Name as TollItem,V.PreparerID,isnull(bp.Name,ba.Province) as Province,isnull(bc.Name,ba.County) as City
,td.RefundAmount ,td.Description as DetailAbstract,{4} as IsAdvance,isnull(cu.name,cuF.name) as Submitter
,v.BankAccNumber as RecBankAccount,v.BankAccName  as RecBankAccountName,ba.Name as RecBankName,'2274393_'+V.BillNo as LotNo,V.BillNo as FSBillNo
{2}
from jzForegiftSettle AS v inner join (SELECT ForegiftSettleID,SUM(RefundAmount) AS RefundAmount FROM jzForegiftSettleDetail GROUP BY ForegiftSettleID) t1 on t1.ForegiftSettleID=v.id
inner join jzForegift a on a.id=v.ForegiftID
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on v.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on v.CurrencyID=cy.ID
                left join jzBankProvince bp on bp.id=v.BankProvinceID
                left join jzBankCity bc on bc.id=v.BankCityID
                left join jzForegiftSettleDetail td on v.ID=td.ForegiftSettleID
                left join jzForgiftDetail t on td.ForgiftDetailID=t.id
                left join jzBankNameAndNumber ba on v.BankNameAndNumberID=ba.id
                left join jzHouse h on a.HouseID=h.ID
                left join jzBuild l on h.buildid =l.id
                left join jzCommunity y on l.CommunityID=y.ID
                left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
                left join jzForegiftItem i on t.ForegiftItemID=i.ID
                left join jzCheck JC on jc.ID=v.CheckID
                left Join jzSysUser cu on jc.SysUserID=cu.id
                left Join jzSysUser cuF on v.PreparerID=cuF.id
where {3} v.isTrans=0 and td.RefundAmount>0 and v.id={1}
", 965, bill, GetPayBaseDataSelect(config, 965, 2), bSourceCheck ? "" : " ", IsAdvance));
            // Wrapping the select in an outer query lets the ordering use the aliased EntityID
            // column together with ID.
            sb.AppendLine(") t order by EntityID,ID");
            return sb.ToString();
        }

        /// <summary>
        /// 预付款结转，若无传入参数则按账期过滤
        /// </summary>
        public static string GetPrePayTransSql(ObjectContext objContext, int OrgID, ShareCenterConfig config, ArrayList arrbills) {
            // Passes true for bNeedCheck, so only prepayments with a linked check record
            // (CheckID>0) are returned.
            string sql = GetPrePayTransSql(objContext, OrgID, config, arrbills, true);
            return sql;
        }
        public static string GetPrePayTransSql(ObjectContext objContext, int OrgID, ShareCenterConfig config, ArrayList arrbills,bool bNeedCheck) {
            StringBuilder sb = new StringBuilder();
            string filter = "";
            if (arrbills != null && arrbills.Count > 0)
            {
                // Each bill element goes through Convert.ToInt64 before joining, so a non-numeric
                // element throws instead of reaching the SQL; for example {3, "7"} gives " and
                // a.ID in (3,7)".
                filter = string.Format(" and a.ID in ({0})", string.Join(",", arrbills.Cast<object>().Select(x => Convert.ToInt64(x))));
            }
            else
            {
                // With no bill list, rows are limited to OrgID and to one month starting at the
                // current period's begin date. The lower bound is inclusive and the upper bound,
                // the next month's same day, is exclusive.
                DateTime dendcheck = Common.GetCurPeriodBeginDate(objContext, OrgID);
                filter = string.Format(" and o.ID={2} and a.Date>='{0}' and a.Date<'{1}'", dendcheck.ToString("yyyy-MM-dd"), dendcheck.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            string IsAdvance = isExistAdvanceCol(objContext, Const._jzPrePay) ? "case when a.IsAdvance=1 then '是' else '否' end" : "'否'";
            sb.AppendLine(string.Format(@"select * from ("));
            // Format slots: {0} prepay entity id, {1} bill or period filter, {2} base-data
            // columns, {3} IsAdvance expression, {4} optional check condition. The ag and ah joins
            // depend on different a.EntityID values, so at most one of them matches a row.
            // ContractNo therefore comes from whichever source document exists, and SourceType
            // exposes that EntityID.
            sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.RelatedOrgID as SupplierID,a.Date as BillDate,a.Date as PlanPayDate,a.EntityID as SourceType,a.EmployeeID,ae.name as Employee,a.DepartMentID,af.name as DepartMent
,Month(a.Date) as Period,isNull(a.OrganizationID,0) as OrganizationID,b.Name as Supplier,b.OrgCode,a.Amount
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,a.SettleTypeID,a.Description,a.BankDescription,
isnull(ag.billNo,ah.BillNo) as ContractNo,isnull(ah.CName,'') as ContractName,aj.Name as RecBank,isNull(bp.Name,aj.Province) as Province,isNull(bc.name,aj.County) as City,
{3} as IsAdvance,isnull(cu.name,ae.name) as Submitter,b.RecBankAccount,b.RecBankName as ReceiveAccountName
{2} 
from jzPrePay a 
     left join jzCheck ck on ck.id=a.CheckID
     left Join jzSysUser cu on ck.SysUserID=cu.id
                left join jzRelatedOrg b on a.RelatedOrgID=b.ID
                left join jzSupplierType c on b.SupplierTypeID=c.ID
                left join jzOrganization o on a.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID 
                left join jzEmployee ae on ae.id=a.EmployeeID
                left join jzDepartMent af on af.id=a.DepartMentID
                left join jzPurchaseOrder ag on a.EntityID=2270086 and a.RefID=ag.ID
                left join jzArApContract ah on a.EntityID=2270403 and a.RefID=ah.ID
                left join jzProjectCostType ai on a.ProjectCostTypeID=ai.id
                left join jzBankNameAndNumber aj on aj.id=b.BankNameAndNumberID
                left join jzBankProvince bp on b.BankProvinceID=bp.id
                left join jzBankCity bc on b.BankCityID=bc.ID
                where {4} a.isTrans=0  {1}  
", Const._jzPrePay, filter, GetPrePayBaseDataSelect(config), IsAdvance,bNeedCheck?"a.CheckID>0 and ":""));
            sb.AppendLine(") t order by EntityID,ID");
            return sb.ToString();
        }

        /// <summary>
        /// Each handled key adds text of the form ",expr as Alias" to the column list, so the
        /// result can follow the last fixed column directly. A key missing from htbasedata adds the
        /// empty literal '' under the same alias, which keeps the result columns stable whatever is
        /// configured.
        /// </summary>
        private static string GetPrePayBaseDataSelect(ShareCenterConfig config,int EntityID=0)
        {
            Hashtable ht = config.htbasedata;
            StringBuilder sb = new StringBuilder();
            ArrayList arr_key = new ArrayList();
            arr_key.Add(1);
            arr_key.Add(6);
            arr_key.Add(8);
            arr_key.Add(10);
            arr_key.Add(11);
            arr_key.Add(16);
            arr_key.Add(19);
            arr_key.Add(28);
            foreach (int key in arr_key)
            {
                // A default DictionaryEntry has a null Key, and that null marks "not configured"
                // for the switch below.
                DictionaryEntry de = new DictionaryEntry();
                if (ht.ContainsKey(key))
                {
                    de = (DictionaryEntry)ht[key];
                }
                switch (System.Convert.ToInt32(key))
                {
                    case 1: sb.AppendFormat(",{0} as BuildItem", de.Key != null ? GetPrePayBaseDataSelect(de, 0) : "''"); break; //楼栋
                    case 11: sb.AppendFormat(",{0} as PaySettleAccount", de.Key != null ? GetPrePayBaseDataSelect(de, 0) : "''"); break; //付款结算帐户
                    case 10: sb.AppendFormat(",{0} as PayBankAccount", de.Key != null ? GetPrePayBaseDataSelect(de, 0) : "''"); break; //付款署行
                    case 8: sb.AppendFormat(",{0} as Currency", de.Key != null ? GetPrePayBaseDataSelect(de, 0) : "''"); break;    //币种
                    case 16: sb.AppendFormat(",{0} as FeeItem", de.Key != null ? GetPrePayBaseDataSelect(de, 0) : "''"); break; //费用项目
                    case 19: sb.AppendFormat(",{0} as RecBankName", de.Key != null ? GetPrePayBaseDataSelect(de, 0) : "''"); break;  //收款开户行
                    case 28: sb.AppendFormat(",{0} as departmenteas", de.Key != null ? GetPrePayBaseDataSelect(de, 0) : "''");break;//部门
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// de.Key is the configured entity id, which picks the join alias; de.Value is the column
        /// name placed after it. An id not listed gives the literal "'' ". The type argument picks
        /// between aliases k and n for the bank case, and every call here passes 0.
        /// </summary>
        private static string GetPrePayBaseDataSelect(DictionaryEntry de, int type = 0)
        {
            switch (System.Convert.ToInt32(de.Key))
            {
                case Const._jzOrganization: // 业务实体
                    return String.Format("o.{0} ",de.Value);
                case Const._jzSuppler:  //客户
                case Const._jzRelatedOrg:
                     return String.Format("b.{0}" , de.Value);
                case Const._jzSupplierType:   //客户分类
                    return String.Format("c.{0}" , de.Value);
                case Const._jzBank:  //付款署行
                    if (type == 0)
                    {
                        return String.Format("k.{0}" , de.Value);
                    }
                    else
                    {
                        return String.Format("n.{0}" , de.Value);
                    }
                case Const._jzSettleAccount:   //付款结算帐户
                    return String.Format("s.{0}" ,de.Value);
                case Const._jzCurrency:  //币种
                    return String.Format("cy.{0}" ,de.Value);
                case Const._jzProjectCostType:  //费用项目
                    return String.Format("ai.{0}" , de.Value);
                default:
                    break;
            }

            return "'' ";

        }
        #endregion

        #region 若FilterItem未传入，则需要过滤不允许转入的收费项目
        /// <summary>
        /// Returns the cached list when one exists. Otherwise it searches from OrgID upward for the
        /// first organization that has a collection parameter record. If no organization in the
        /// chain has one, an empty list is returned and nothing is cached, so the next call
        /// searches again.
        /// </summary>
        static internal List<int> GetUnTransTollItem(ObjectContext Context, int OrgID)
        {
            List<int> lstTollItem = new List<int>();
            if (Common.dicUnTransTollItem.ContainsKey(OrgID))
                return Common.dicUnTransTollItem[OrgID];

            try
            {
                EntityObjectFactory c_MapFactory = EntityObjectFactory.GetInstance(Context, Const._jzCollPayPara);
                c_MapFactory.BatchFetchMode = BatchFetchMode.nFetchChildEntities;
                c_MapFactory.IsGetNoDataAccess = true;
                EntityObjectFactory o_MapFactory = EntityObjectFactory.GetInstance(Context, Const._jzOrganization);
                o_MapFactory.IsGetNoDataAccess = true;
                o_MapFactory.BatchFetchMode = BatchFetchMode.nFetchChildEntities;
                EntityObject oOrgObj = o_MapFactory.FindObject(OrgID);
                while (oOrgObj != null)
                {
                    // When this organization has no parameter record, the loop moves to its parent
                    // through ParentID. It stops once no object is found.
                    EntityObject paraObj = c_MapFactory.FindFirst("OrganizationID={0}", new object[] { oOrgObj.PrimaryKeyValue });
                    if (paraObj != null)
                    {
                        foreach (EntityObject child in paraObj.GetChildEntityObjects(Const._jzTollItemUnTransFer))
                        {
                            lstTollItem.Add((int)child.GetProperty("TollItemID"));
                        }
                        // The list is cached under the starting OrgID, not under the ancestor that
                        // owned the record.
                        Common.dicUnTransTollItem[OrgID] = lstTollItem;
                        break;
                    }
                    oOrgObj = o_MapFactory.FindObject(oOrgObj.GetProperty("ParentID"));
                }
            }
            catch {}
            // Any exception is swallowed, so the caller gets an empty or partly filled list, and
            // that list is left uncached.
            return lstTollItem;
        }
        static internal string GetNotTransItemFilter(ObjectContext Context , int OrgID)
        {
            List<int> lst = GetUnTransTollItem(Context, OrgID);
            if (lst.Count == 0)
                return "";

            // For example, items 5 and 9 give " and  A.TollItemID  Not in (5,9)". The calling
            // query must therefore alias its table as A.
            return string.Format(" and  A.TollItemID  Not in ({0})", string.Join(",", lst.ToArray()));
        }
        #endregion

        #region 获取应收清单筛选条件
        /// <summary>
        /// Same clause shape as GetNotTransItemFilter, but built from items flagged for collection
        /// payment. An empty list adds no condition.
        /// </summary>
        internal static string GetCollectionPaymentFilter(ObjectContext Context, int OrgID)
        {
            List<int> lstTollItem = GetCollectionPaymentTollItems(Context, OrgID);
            if (lstTollItem.Count == 0)
                return "";

            return string.Format(" and  A.TollItemID  Not in ({0})", string.Join(",", lstTollItem.ToArray()));
        }
        /// <summary>
        /// Reads only the cache that GetCollectionPaymentTollItems fills. Called first for an
        /// organization, or when the record has no Date column, it returns Toolkit's default date.
        /// </summary>
        internal static DateTime GetCollectionPaymentDate(ObjectContext Context, int OrgID)
        {
            if (htCollectionDate.ContainsKey(OrgID))
            {
                return Convert.ToDateTime(htCollectionDate[OrgID]);
            }
            return Toolkit.GetDateTimeDefaultValue();
        }
        internal static List<int> GetCollectionPaymentTollItems(ObjectContext Context, int OrgID)
        {
            // Uses the same upward organization search and caching rules as GetUnTransTollItem,
            // but with its own parameter entity and caches.
            if (htCollectionPayment.ContainsKey(OrgID))
                return htCollectionPayment[OrgID] as List<int>;

            List<int> lstTollItem = new List<int>();
            try
            {
                EntityObjectFactory c_MapFactory = EntityObjectFactory.GetInstance(Context, Const._jzYssgjcssz);
                c_MapFactory.BatchFetchMode = BatchFetchMode.nFetchChildEntities;
                c_MapFactory.IsGetNoDataAccess = true;
                EntityObjectFactory o_MapFactory = EntityObjectFactory.GetInstance(Context, Const._jzOrganization);
                o_MapFactory.IsGetNoDataAccess = true;
                o_MapFactory.BatchFetchMode = BatchFetchMode.nFetchChildEntities;
                EntityObject oOrgObj = o_MapFactory.FindObject(OrgID);
                while (oOrgObj != null)
                {
                    EntityObject paraObj = c_MapFactory.FindFirst("OrganizationID={0}", new object[] { oOrgObj.PrimaryKeyValue });
                    if (paraObj != null)
                    {
                        foreach (EntityObject child in paraObj.GetChildEntityObjects(Const._jzYssgjcss))
                        {
                            // Only child rows whose isCollpay flag is true contribute their
                            // TollItemID.
                            if ((bool)child.GetProperty("isCollpay"))
                                lstTollItem.Add((int)child.GetProperty("TollItemID"));
                        }
                        htCollectionPayment[OrgID] = lstTollItem;
                        // The date is stored only when the parameter entity's map defines a Date
                        // column, so the property read cannot fail on entities that lack it.
                        if (paraObj.EntityMap.GetDataEntityCol("Date") != null)
                            htCollectionDate[OrgID] = paraObj.GetProperty("Date");
                        break;
                    }
                    oOrgObj = o_MapFactory.FindObject(oOrgObj.GetProperty("ParentID"));
                }
            }
            catch { }
            return lstTollItem;
        }

        #endregion 
    }
}
