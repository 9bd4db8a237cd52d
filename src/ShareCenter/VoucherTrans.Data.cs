/*
 * Builds the SQL text and bill lists that feed voucher generation for one organization within one
 * accounting period. GetBillData queries the candidate bills for a toll item and groups their IDs
 * by a numeric bill-type code. GetVoucherExoprtDataAll takes such a grouping, sends each handled
 * group to its own SQL builder and hands the fragments to GetUnionData. The builders only return
 * strings, formatted with IDs, dates and filter fragments, and Context is the shared handle passed
 * to every data and filter helper. Each builder emits a fixed column layout, padded with constant
 * columns, so that their results can be unioned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Data;
using Newtonsoft.Json.Linq;
using Jallevex.Runtime.BusiLogic;
using Jallevex.RemoteObject;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 生成凭证事务
    /// </summary>
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        #region 拼接预收补开发票sql
        /// <summary>
        /// 预收补开发票
        /// </summary>
        /// <param name="billId">账单ID</param>
        /// <param name="OrgID">组织ID</param>
        /// <param name="dtBegin">开始日期</param>
        /// <param name="dtEnd">结束日期</param>
        private string PatchUpSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // The query is returned as text for the caller to run. Each row is one toll item (X)
            // of the jzPreJnl record behind a jzPreJnlPatchUpInvoice row. Amount and TaxAmount are
            // what remains after subtracting the part already placed on earlier vouchers, and both
            // are negated when isRed is 1. For example, X.Amount 100 with 30 already vouchered and
            // isRed 1 gives Amount -70. A null billId drops the ID restriction. The collection
            // filter is written for alias A, so its A.TollItemID is rewritten to this query's
            // X.TollItemID.
            StringBuilder sb = new StringBuilder();
            // The t1 subquery sums, for each patch-up row, item amounts from the three jzPreJnl
            // item tables, tagged 747, 748 and 750. It counts only items linked to a voucher with
            // a non-empty VoucherNum and a TransDate before the patch-up's PreparerDate. Items
            // with no such voucher get no t1 row, and ISNULL turns their deduction into 0. Only
            // rows with a non-zero X.TaxAmount, IsTrans 0, the given organization and a Date from
            // dtBegin inclusive to dtEnd exclusive are kept.
            sb.AppendFormat(@"SELECT 2275112 AS BillType, t.ID,X.TollItemID,t.PreparerID,t.EditorID, 
	                P.ExchangeRate,P.CurrencyID,T.IsTrans,
	                P.BillNo,P.CheckID,P.HouseID,T.Date,
	                YEAR(T.Date) AS[Year],MONTH(T.Date) AS[Month],
	                MONTH(T.Date) AS Period,
                     P.BeginDate AS CalcStartDate,P.EndDate AS CalcEndDate,p.Date as PreJnlDate
,X.Price,0 as Discount
 ,case when t.isRed=1 then -1 else 1 end * (X.Amount-isNull(t1.Amount,0))  AS Amount

,P.[Description],
	                P.CustomerID
   ,X.TaxRate as TaxRate
  ,case when t.isRed=1 then -1 else 1 end * (x.TaxAmount-isNull(t1.TaxAmount,0))  AS TaxAmount

 , E.Name AS PreparerName,
	                ISNULL(B.Number, 0) AS HouseNumber, ISNULL(B.[Address], '') AS HouseAddress,
                       ISNULL(C.CustomerTypeID, 0) AS CustomerTypeID, ISNULL(CT.Name, '') AS CustomerTypeName,
                          ISNULL(C.Number, '') AS CustomerNumber, ISNULL(C.Name, '') AS CustomerName,
                             ISNULL(D.Number, '') AS TollItemNumber, ISNULL(D.Name, '') AS TollItemName,
                                ISNULL(F.ID, 0) AS OrgID, ISNULL(F.Number, '') AS OrgNumber, ISNULL(F.Name, '') AS OrgName,
                                     ISNULL(G.ID, 0)AS BuildID, ISNULL(G.Number, '') AS BuildNumber, ISNULL(G.Name, '') AS BuildName,
                                          ISNULL(H.ID, 0) AS CommunityID, ISNULL(H.Number, '') AS CommunityNumber, ISNULL(H.Name, '') AS CommunityName,
                                               ISNULL(I.Number, '') AS CurrencyNumber, ISNULL(I.Name, '') AS CurrencyName,
                                                  ' ' AS UnitName, ' ' AS UnitNumber,

                    '' AS CostCenter,'' AS CostCenterName,
                    P.SettleAccountID,ISNULL(N.Name, '') AS SettleAccountName,
                     P.SettleTypeID,ISNULL(L.Name, '') AS SettleTypeName,
                      T.TaxNum as InvoiceNumber,P.TransNo
    ,case when ct.ID in (2, 4) then 1 else 0 end as isCompany
,case WHEN LTRIM(p.InvoiceNumber)= '' then 0 else 1 end as isInvoice
 ,case when c.pmsCustomerTypeID = 0 then 1 else 0 end as isTransToll
                FROM jzPreJnlPatchUpInvoice AS t               
                left JOIN jzPreJnl AS P ON t.PreJnlID = P.ID
                left join jzPrjJnlTollItem X on p.ID=x.PrejnlID
                left join  (
select PatchUpID,PreJnlID,TollItemID, Sum(Amount) as Amount,Sum(TaxAmount) as TaxAmount from 
                     (
                         select b.ID as PatchUpID,a.PreJnlID,c.TollItemID,a.Amount,a.TaxAmount from jzPreJnlGeneralTollItem a left join jzGeneralToll c on a.GeneralTollID=c.ID
                                                             left join jzPreJnlPatchUpInvoice b on a.PreJnlID=b.PreJnlID
                                           left join  jzExTransBillls t on a.ID=t.BillID and t.EntityID=747 left join jzExVoucher t1 on t.ExVoucherID=t1.ID where t.EntityID=747
                                                 and t1.TransDate<b.PreparerDate and t1.VoucherNum<>''    
                         union all
        
                         select b.ID as PatchUpID,a.PreJnlID,c.TollItemID,a.Amount,a.TaxAmount from jzPreJnlMeterTollItem a left join jzMeterToll c on a.MeterTollID=c.ID
                                                             left join jzPreJnlPatchUpInvoice b on a.PreJnlID=b.PreJnlID
                                           left join  jzExTransBillls t on a.ID=t.BillID and t.EntityID=748 left join jzExVoucher t1 on t.ExVoucherID=t1.ID where t.EntityID=748
                                                 and t1.TransDate<b.PreparerDate and t1.VoucherNum<>''    
                         union all
                         
                         select b.ID as PatchUpID,a.PreJnlID,c.TollItemID,a.Amount,a.TaxAmount from jzPreJnlTempTollItem a left join jzTempToll c on a.TempTollID=c.ID
                                                             left join jzPreJnlPatchUpInvoice b on a.PreJnlID=b.PreJnlID
                                           left join  jzExTransBillls t on a.ID=t.BillID and t.EntityID=750 left join jzExVoucher t1 on t.ExVoucherID=t1.ID where t.EntityID=750
                                                 and t1.TransDate<b.PreparerDate and t1.VoucherNum<>''    
                     ) t group by PatchUpID,PreJnlID,TollItemID

                ) t1 on t.ID=t1.PatchUpID and p.ID=t1.PreJnlID and x.TollItemID=t1.tollItemID

                LEFT JOIN jzHouse AS B ON P.HouseID = B.ID
                LEFT JOIN jzCustomer AS C ON P.CustomerID = C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID = CT.ID
                LEFT JOIN jzTollItem AS D ON X.TollItemID = D.ID
                LEFT JOIN jzSysUser E on P.PreparerID = E.ID
                LEFT JOIN jzOrganization AS F ON T.OrganizationID = F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID = G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID = H.ID
                LEFT JOIN jzCurrency AS I ON P.CurrencyID = I.ID
                LEFT JOIN jzSettleType AS L ON P.SettleTypeID = L.ID
                LEFT JOIN jzSettleAccount AS N ON P.SettleAccountID = N.ID
              
                WHERE X.TaxAmount <> 0 AND t.IsTrans = 0 {0}
            and t.OrganizationID ={1}
            and t.Date >= '{2}' and t.Date < '{3}' {4}
            ",
            (billId != null ? string.Format("AND t.ID IN({0}) ", string.Join(",", billId)) : ""),
            OrgID,
            dtBegin.ToString("yyyy-MM-dd"),
            dtEnd.ToString("yyyy-MM-dd"),
            Common.GetCollectionPaymentFilter(Context, OrgID).Replace("A.TollItemID", "X.TollItemID")
            );
            return sb.ToString();
        }
        #endregion

        #region 获取全部凭证导出数据
        /// <summary>
        /// The period window is computed here rather than taken from the caller, so every fragment
        /// shares the same month. UseConfirmDate is handed to each builder unchanged.
        /// </summary>
        private DataTable GetVoucherExoprtDataAll(Dictionary<int, List<int>> lsBill, int OrgID, DateTime UseConfirmDate)
        {
            // The window starts at the organization's current "PMS" period and runs one month,
            // half-open. For a period starting on the first of month M, bills dated from that day
            // up to, but not including, the first of month M+1 qualify.
            DateTime dt = BaseFunc.GetCurPeriodBeginDate(Context, OrgID, "PMS");
            DateTime dtEnd = dt.AddMonths(1);
            List<string> lsSql = new List<string>();
            // A null or empty map leaves lsSql empty and goes straight to GetUnionData.
            if (lsBill != null && lsBill.Count > 0)
            {
                foreach (KeyValuePair<int, List<int>> kp in lsBill)
                {
                    // Only codes 601, 602 and 604 have a builder here. Any other key, such as the
                    // 747 or 2271134 groups that GetBillData can return, adds no fragment and is
                    // skipped without notice.
                    switch (kp.Key)
                    {
                        case 601:
                            lsSql.Add(GenerateTollToSqlAll(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                        case 602:
                            lsSql.Add(MeterTollToSqlAll(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                        case 604:
                            lsSql.Add(TempTollToSqlAll(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                    }
                }
            }
            // The fragments are combined with UNION ALL, so every builder must return the same
            // number of columns in the same order with compatible types. Adding a column to
            // one of them means adding it to all of them. Null, not an empty table, is returned
            // when no handled bill type was supplied, so callers must check for it.
            return GetUnionData(lsSql);
        }
        #endregion

        #region 获取符合条件账单
        /// <summary>
        /// 获取符合条件账单
        /// </summary>
        /// <param name="startDate">开始时间</param>
        /// <param name="endDate">结束时间</param>
        /// <param name="iOrgId">组织ID</param>
        /// <param name="tollItemId">收费项目ID</param>
        /// <param name="lsEntityIds">实体类型ID</param>
        /// <returns>账单列表</returns>
        private Dictionary<int, List<int>> GetBillData(string startDate, string endDate, int iOrgId, int tollItemId, List<int> lsEntityIds)
        {
            //账单时间条件
            StringBuilder sbFilter = new StringBuilder("");
            // Both bounds are inclusive here, whereas the voucher builders use a half-open range.
            // Single quotes are doubled before the strings are embedded. A null or empty bound
            // adds no condition, so two empty bounds select every date.
            if (!string.IsNullOrEmpty(startDate))
            {
                sbFilter.AppendFormat(" AND A.[Date]>='{0}' ", startDate.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(endDate))
            {
                sbFilter.AppendFormat(" AND A.[Date]<='{0}' ", endDate.Replace("'", "''"));
            }

            // Each branch of the union tags its rows with a bill-type code and exposes one Date
            // column, which the outer query filters by lsEntityIds and by the sbFilter text. All
            // branches require IsTrans 0, the given toll item, a customer of iOrgId and a positive
            // CheckID on the bill or its parent record. The branches over jzPreJnl item tables and
            // adjustment detail tables also drop zero amounts. lsEntityIds is joined directly into
            // IN, so it must hold at least one code for the statement to parse.
            string sql = string.Format(@"
                SELECT * FROM 
                (
                    SELECT A.ID,601 AS BillType,A.ShouldTollDate AS [Date] 
                    FROM jzGeneralToll AS A
                    INNER JOIN jzCustomer AS C ON A.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE A.IsTrans=0 AND A.TollItemID={2} AND a.CheckID>0

                    UNION ALL

                    SELECT A.ID,604 AS BillType,A.ShouldTollDate AS [Date] 
                    FROM jzTempToll AS A
                    INNER JOIN jzCustomer AS C ON A.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE A.IsTrans=0 AND A.TollItemID={2} AND A.CheckID>0
                    UNION ALL

                    SELECT A.ID,602 AS BillType,A.ShouldTollDate AS [Date] 
                    FROM jzMeterToll AS A
                    INNER JOIN jzCustomer AS C ON A.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE A.IsTrans=0 AND A.TollItemID={2} AND A.CheckID>0

                    UNION ALL

                    SELECT A.ID,747 AS BillType,A.IncomeDate AS [Date]
                    FROM jzPreJnlGeneralTollItem AS A 
                    INNER JOIN jzPreJnl AS P ON A.PreJnlID=P.ID
                    INNER JOIN jzGeneralToll AS B ON A.GeneralTollID=B.ID AND B.TollItemID={2}
                    INNER JOIN jzCustomer AS C ON P.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE A.Amount<>0 AND A.IsTrans=0 AND p.CheckID>0

                    UNION ALL

                    SELECT A.ID,748 AS BillType,A.IncomeDate AS [Date]
                    FROM jzPreJnlMeterTollItem AS A 
                    INNER JOIN jzPreJnl AS P ON A.PreJnlID=P.ID
                    INNER JOIN jzMeterToll AS B ON A.MeterTollID=B.ID AND B.TollItemID={2}
                    INNER JOIN jzCustomer AS C ON P.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE A.Amount<>0 AND A.IsTrans=0 AND p.CheckID>0

                    UNION ALL

                    SELECT A.ID,750 AS BillType,A.IncomeDate AS [Date]
                    FROM jzPreJnlTempTollItem AS A 
                    INNER JOIN jzPreJnl AS P ON A.PreJnlID=P.ID
                    INNER JOIN jzTempToll AS B ON A.TempTollID=B.ID AND B.TollItemID={2}
                    INNER JOIN jzCustomer AS C ON P.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE A.Amount<>0 AND A.IsTrans=0 AND p.CheckID>0

                    UNION ALL

                    SELECT X.ID,2271134 AS BillType,P.[Date] 
                    FROM jzGeneralTollAdjustDetail AS X
                    INNER JOIN jzTollAmountAdjust AS P ON X.TollAmountAdjustID=P.ID
                    INNER JOIN jzGeneralToll AS A ON X.GeneralTollID=A.ID AND A.TollItemID={2}
                    INNER JOIN jzCustomer AS C ON A.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE X.AdjustAmount<>0 AND X.IsTrans=0 AND p.CheckID>0

                    UNION ALL

                    SELECT X.ID,2271135 AS BillType,P.[Date] 
                    FROM jzMeterTollAdjustDetail AS X
                    INNER JOIN jzTollAmountAdjust AS P ON X.TollAmountAdjustID=P.ID
                    INNER JOIN jzMeterToll AS A ON X.MeterTollID=A.ID AND A.TollItemID={2}
                    INNER JOIN jzCustomer AS C ON A.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE X.AdjustAmount<>0 AND X.IsTrans=0 AND p.CheckID>0

                    UNION ALL

                    SELECT X.ID,2271136 AS BillType,P.[Date] 
                    FROM jzTempTollAdjustDetail AS X
                    INNER JOIN jzTollAmountAdjust AS P ON X.TollAmountAdjustID=P.ID
                    INNER JOIN jzTempToll AS A ON X.TempTollID=A.ID AND A.TollItemID={2}
                    INNER JOIN jzCustomer AS C ON A.CustomerID=C.ID AND C.OrganizationID={1}
                    WHERE X.AdjustAmount<>0 AND X.IsTrans=0 AND  p.CheckID>0
                ) AS A
                WHERE 1=1 AND A.BillType IN ({3})  {0}
            ", sbFilter.ToString(), iOrgId, tollItemId, string.Join(",", lsEntityIds));

            // Rows are grouped into a map from bill type to IDs, kept in row order. For rows (ID
            // 5, type 601), (9, 747) and (7, 601), the result is 601 → [5, 7] and 747 → [9].
            DataTable lsData = GetData(Context, sql);
            Dictionary<int, List<int>> lsBillId = new Dictionary<int, List<int>>();
            // A null or empty result gives an empty map, never null, so callers can iterate it
            // directly.
            if (lsData != null && lsData.Rows.Count > 0)
            {
                foreach (DataRow dr in lsData.Rows)
                {
                    // The row's BillType picks the bucket. The first ID of a new type creates its
                    // list and later IDs append to it, so an ID returned twice would appear twice.
                    if (lsBillId.ContainsKey(Convert.ToInt32(dr["BillType"])))
                    {
                        lsBillId[Convert.ToInt32(dr["BillType"])].Add(Convert.ToInt32(dr["ID"]));
                    }
                    else
                    {
                        List<int> lsID = new List<int>();
                        lsID.Add(Convert.ToInt32(dr["ID"]));
                        lsBillId.Add(Convert.ToInt32(dr["BillType"]), lsID);
                    }
                }
            }
            return lsBillId;
        }
        #endregion

        #region 拼接固定账单sql
        /// <summary>
        /// 拼接固定账单sql
        /// </summary>
        /// <param name="billId">账单ID</param>
        /// <param name="OrgID">组织ID</param>
        /// <param name="dtBegin">开始时间</param>
        /// <param name="dtEnd">结束时间</param>
        /// <returns>sql字符串</returns>
        private string GenerateTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            // Amount is the bill amount less its discount. TaxAmount extracts the tax inside that
            // tax-inclusive net at TaxRate percent, rounded to two places, with a missing rate
            // counted as 0. For example, net 106 at rate 6 gives 106 × 0.06 / 1.06 = 6.00. isRed
            // is 1 when ActualAmount is negative. Three kinds of bill are excluded: those named as
            // RedTollID on an adjustment detail, those linked to a voucher in TransState 1 or 2,
            // and those with CheckID 0 or below. Slots {4}, {5} and {6} take the common filters
            // and GetTollConfirmFilter for dtBegin, and the constant columns pad the shared
            // layout.
            return string.Format(@"
                SELECT 601 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(A.ShouldTollDate) AS [Year],MONTH(A.ShouldTollDate) AS [Month],
	                MONTH(A.ShouldTollDate) AS Period,A.ShouldTollDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                A.Amount-a.Discount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, ROUND((A.Amount-a.Discount) * (isNull(a.TaxRate,0)/100.00) / (1+(isNull(a.TaxRate,0)/100.00)),2) as TaxAmount   
,E.Name AS PreparerName,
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
                left join jzGeneralTollAdjustDetail v on a.ID=v.RedTollID
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=601 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0  {0}   and a.CheckID>0  {6} and v.id is null  and b.OrganizationID={1} and w.billID is Null
   and a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}'  {4} {5}



              ",
                (billId != null ? (" and a.ID in (" + string.Join(",", billId) + ")") : ""), OrgID, dtBegin.ToString("yyyy-MM-dd")
    , dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID), Common.GetNotTransItemFilter(Context, OrgID),
                GetTollConfirmFilter(dtBegin, false, UseConfirmDate));
        }
        #endregion

        #region 不分组日期生成Sql

        /// <summary>
        /// 不分组日期生成Sql
        /// </summary>
        private string PreGenerateTollToSql(List<int> billId, int OrgID, DateTime dt)
        {
            // Unlike GenerateTollToSql, there is no ShouldTollDate range. Instead, Year, Month,
            // Period and Date are constants taken from dt, so every matching bill is reported in
            // dt's period whatever its own date. For dt in year Y, month M, each row gets Year Y,
            // Month and Period M, and Date as dt in yyyy-MM-dd form. The same exclusions of
            // adjusted and already-vouchered bills apply, and dt also serves as the confirm date
            // passed to GetTollConfirmFilter.
            return string.Format(@"
                SELECT 601 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                {5} AS [Year],{6} AS [Month],
	                {6} AS Period,'{4}' AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                A.Amount-a.Discount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, ROUND((A.Amount-a.Discount) * (isNull(a.TaxRate,0)/100.00) / (1+(isNull(a.TaxRate,0)/100.00)),2) as TaxAmount   
,E.Name AS PreparerName,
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
                left join jzGeneralTollAdjustDetail v on a.ID=v.RedTollID
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=601 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0  {0}   and a.CheckID>0   and v.id is null  and b.OrganizationID={1} and w.billID is Null
     {2} {3}  {7}
              ",
                (billId != null ? (" and a.ID in (" + string.Join(",", billId) + ")") : ""), OrgID, Common.GetCollectionPaymentFilter(Context, OrgID)
    , Common.GetNotTransItemFilter(Context, OrgID), dt.ToString("yyyy-MM-dd"), dt.Year, dt.Month,
                GetTollConfirmFilter(dt, false, dt));
        }
        #endregion

        #region 获取固定账单确认规则字段
        /// <summary>
        /// Returns a column fragment that starts with a comma and names c.TollConfirmRuleID, so it
        /// only fits after an existing column list where alias c is in scope. Otherwise it returns
        /// an empty string. All three conditions must hold: isTollConfirm for the context, a
        /// UseConfirmDate year above 1799, and dtDate on or after the first day of UseConfirmDate's
        /// month. Because of the year check, a default DateTime (year 1) yields an empty string.
        /// For a confirm date in the middle of month M, a dtDate on the first of M already
        /// qualifies.
        /// </summary>
        protected string GetTollConfirmID(DateTime dtDate, DateTime UseConfirmDate)
        {
            if (isTollConfirm(Context) && UseConfirmDate.Year > 1799 && dtDate >= new DateTime(UseConfirmDate.Year, UseConfirmDate.Month, 1))
            {
                return ",c.TollConfirmRuleID";
            }
            return "";
        }
        #endregion

        #region 固定账单全部数据sql

        /// <summary>
        /// This variant keeps bills that GenerateTollToSql would drop. It has no CheckID,
        /// adjustment, voucher-link or common filters, and limits only IsTrans, b.OrganizationID,
        /// the optional IDs and the half-open ShouldTollDate range. Instead it returns columns for
        /// judging the bills later: AdjustID from a red adjustment detail, and isTransed and
        /// VoucherNum from a linked voucher in TransState 1 or 2. It also returns
        /// pmsCustomerTypeID, and TollConfirmRuleID from the customer, or from the organization
        /// when the customer's is 0. Since GetVoucherExoprtDataAll unions this with the 602 and 604
        /// builders, their column lists must match this one.
        /// </summary>
        private string GenerateTollToSqlAll(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            return string.Format(@"
                SELECT 601 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(A.ShouldTollDate) AS [Year],MONTH(A.ShouldTollDate) AS [Month],
	                MONTH(A.ShouldTollDate) AS Period,A.ShouldTollDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                A.Amount-a.Discount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, ROUND((A.Amount-a.Discount) * (isNull(a.TaxRate,0)/100.00) / (1+(isNull(a.TaxRate,0)/100.00)),2) as TaxAmount   
,E.Name AS PreparerName,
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
                    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany,c.pmsCustomerTypeID,v.id as AdjustID,case when a.ActualAmount<0 then 1 else 0 end as isRed
,case when w.BillID>0 then 1 else 0 end as isTransed,isNull(w.VoucherNum,'') as VoucherNum  
,(Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end) as TollConfirmRuleID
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
                left join jzGeneralTollAdjustDetail v on a.ID=v.RedTollID
  left join (select a.BillID,b.VoucherNum from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=601 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0  {0}        and b.OrganizationID={1}
   and a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}'   


              ",
                (billId != null ? (" and a.ID in (" + string.Join(",", billId) + ")") : ""), OrgID, dtBegin.ToString("yyyy-MM-dd"),
                dtEnd.ToString("yyyy-MM-dd"));
        }
        #endregion
    }
}
