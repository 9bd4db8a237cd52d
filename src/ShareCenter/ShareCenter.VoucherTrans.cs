/*
 * Builds SQL SELECT text that collects fee bills for voucher generation from two tables:
 * jzTempToll rows are tagged BillType 604 and jzMeterToll rows are tagged 602. Each table has
 * three query shapes. The first picks untransferred, checked bills in a ShouldTollDate range. The
 * second is a pre-generation form that stamps one chosen period on every row. The third lists all
 * untransferred-flag bills in the range, together with their voucher status. All six queries
 * return largely the same column list, so their results can be handled alike with BillType telling
 * the source apart. The methods only return strings; they take extra WHERE fragments from the
 * Common helpers and GetTollConfirmFilter, passing this.Context where needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;
using Jallevex.BusinessObject;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Transactions;

using System.Data.SqlClient;

namespace Jallevex.ExtendPort.Data.ShareCenter {
    #region 凭证自动生成
    public partial class VoucherTrans : RuntimeBusiLogic {
        #region ====凭证生成物管费sql
        /// <summary>
        /// Returns the query for jzTempToll bills that are still pending voucher generation for
        /// organization OrgID, with ShouldTollDate from dtBegin (inclusive) to dtEnd (exclusive).
        /// Both dates are formatted as yyyy-MM-dd, so any time of day is dropped before the
        /// comparison. billId narrows the query to specific bill IDs; null means no ID filter.
        /// UseConfirmDate is only forwarded to GetTollConfirmFilter, together with dtBegin and
        /// false.
        /// </summary>
        private string TempTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate) {
            // Amount is Amount minus Discount, and TaxAmount is taken out of that gross figure at
            // TaxRate percent (null counts as 0) and rounded to 2 places. For example, 113 with
            // rate 13 gives 113*0.13/1.13 = 13.00. The query keeps a row only when it is unchecked
            // out of IsTrans=0, has CheckID>0, has no jzTempTollAdjustDetail row naming it as
            // RedTollID, and has no jzExTransBillls link (EntityID 604) to a voucher whose
            // TransState is 1 or 2. The OrganizationID test is on house alias B in WHERE, so rows
            // without a house drop out. Placeholders {4}, {5} and {6} append the helper filters;
            // isRed comes from ActualAmount, not from the computed Amount.
            return string.Format(@"
                SELECT 604 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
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
 left join jzTempTollAdjustDetail v on a.ID=v.RedTollID
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=604 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0 {0}   and a.CheckID>0  {6} and v.id is null  and b.OrganizationID={1} and w.BillID is Null
 and a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}' {4} {5}






              ", (billId == null ? "" : string.Format(" and a.ID in ({0})", string.Join<int>(",", billId)))
              , OrgID,dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd")
               , Common.GetCollectionPaymentFilter(this.Context, OrgID)
               , Common.GetNotTransItemFilter(this.Context, OrgID),GetTollConfirmFilter(dtBegin, false, UseConfirmDate));
        }

        //预生成
        private string PreTempTollToSql(List<int> billId, int OrgID, DateTime dt) {
            // Pre-generation variant of the jzTempToll query. It keeps the same exclusions as
            // TempTollToSql but applies no ShouldTollDate range. Instead, every row is stamped
            // with dt: Year and Month/Period come from dt.Year and dt.Month, and Date is dt as
            // yyyy-MM-dd, whatever the bill's own date is. Note the placeholder order: {2} and {3}
            // are the Common filters, {4} to {6} are the dt parts, and {7} is GetTollConfirmFilter
            // with dt passed as both of its dates.
            return string.Format(@"
                SELECT 604 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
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
 left join jzTempTollAdjustDetail v on a.ID=v.RedTollID
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=604 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0 {0}   and a.CheckID>0   and v.id is null  and b.OrganizationID={1} and w.BillID is Null
  {2} {3} {7}

              ", (billId == null ? "" : string.Format(" and a.ID in ({0})", string.Join<int>(",", billId)))
              , OrgID
               , Common.GetCollectionPaymentFilter(this.Context, OrgID)
               , Common.GetNotTransItemFilter(this.Context, OrgID),dt.ToString("yyyy-MM-dd"),dt.Year,dt.Month, GetTollConfirmFilter(dt, false, dt));
        }

        /// <summary>
        /// Listing variant of the jzTempToll query. It covers every row with IsTrans=0 for the
        /// organization's houses in the dtBegin to dtEnd range (end exclusive). It returns status
        /// columns instead of filtering on them. UseConfirmDate takes no part in the text, and no
        /// Common or confirm filter is appended here.
        /// </summary>
        private string TempTollToSqlAll(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate) {
            // Unlike TempTollToSql, Amount is the stored ActualAmount and TaxAmount is the stored
            // column rather than a computed one. There is no CheckID test, no exclusion of
            // adjusted bills, and no exclusion of bills already linked to a voucher. Instead,
            // AdjustID is the matching adjustment detail ID or null, isTransed is 1 when a voucher
            // link with TransState 1 or 2 exists, and VoucherNum is that voucher's number or an
            // empty string. TollConfirmRuleID takes the customer's rule and falls back to the
            // customer's organization rule when the customer's rule is 0. A bill linked to several
            // such vouchers appears once per link.
            return string.Format(@"
                SELECT 604 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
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
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany,c.pmsCustomerTypeID,v.id as AdjustID
,case when a.ActualAmount<0 then 1 else 0 end as isRed,case when w.BillID>0 then 1 else 0 end as isTransed,isNull(w.VoucherNum,'') as VoucherNum
    ,(Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end) as TollConfirmRuleID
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
 left join jzTempTollAdjustDetail v on a.ID=v.RedTollID
left join (select a.BillID,b.VoucherNum from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=604 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0 {0}     and b.OrganizationID={1} 
 and a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}'  


              ", (billId == null ? "" : string.Format(" and a.ID in ({0})", string.Join<int>(",", billId)))
              , OrgID , dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"));
        }

        #endregion

        #region ====凭证生成抄表物管费sql
        /// <summary>
        /// Builds the same pending-bill query as TempTollToSql, but over jzMeterToll with BillType
        /// 602. Adjustments are checked against jzMeterTollAdjustDetail, and voucher links are
        /// matched on EntityID 602. Its date range, billId handling and placeholder positions {4},
        /// {5} and {6} match TempTollToSql, so a change to the filter logic usually needs to be
        /// made in both.
        /// </summary>
        private string MeterTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate) {
            // A bill passes only with IsTrans=0, CheckID>0, no red-adjustment detail, a house in
            // organization OrgID, and no link to a voucher with TransState 1 or 2. Amount is
            // Amount minus Discount, and tax is backed out of it. For example, 212 at rate 6 gives
            // 212*0.06/1.06 = 12.00. isCompany is 1 when the customer type ID is 2 or 4. isRed is
            // 1 when ActualAmount is below zero.
            return string.Format(@"
                SELECT 602 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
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

 left join jzMeterTollAdjustDetail v on a.ID=v.RedTollID
  left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=602 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0  {0}  and a.CheckID>0  {6} and v.id is null and b.OrganizationID={1}  and w.BillID is Null
 and a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}' {4} {5}





             ", (billId == null ? "" : string.Format(" and a.ID in ({0})", string.Join<int>(",", billId)))
                        , OrgID, dtBegin.ToString("yyyy-MM-dd"),dtEnd.ToString("yyyy-MM-dd")
                        , Common.GetCollectionPaymentFilter(this.Context, OrgID)
                        , Common.GetNotTransItemFilter(this.Context, OrgID),GetTollConfirmFilter(dtBegin, false, UseConfirmDate));
        }

        //预生成
        private string PreMeterTollToSql(List<int> billId, int OrgID,  DateTime dt) {
            // Pre-generation variant for jzMeterToll. There is no ShouldTollDate range, and Year,
            // Month, Period and Date all come from dt rather than from the bill. The exclusions
            // are the same as in MeterTollToSql. Placeholders {2} and {3} carry the Common
            // filters, {4} to {6} carry dt formatted as yyyy-MM-dd, its year and its month, and
            // {7} is GetTollConfirmFilter with dt passed for both of its dates.
            return string.Format(@"
                SELECT 602 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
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

 left join jzMeterTollAdjustDetail v on a.ID=v.RedTollID
  left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=602 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0  {0}  and a.CheckID>0   and v.id is null and b.OrganizationID={1}  and w.BillID is Null
  {2} {3} {7}



             ", (billId == null ? "" : string.Format(" and a.ID in ({0})", string.Join<int>(",", billId)))
                        , OrgID
                        , Common.GetCollectionPaymentFilter(this.Context, OrgID)
                        , Common.GetNotTransItemFilter(this.Context, OrgID), dt.ToString("yyyy-MM-dd"),dt.Year,dt.Month, GetTollConfirmFilter(dt, false, dt));
        }

        /// <summary>
        /// Listing variant for jzMeterToll. Like TempTollToSqlAll, it keeps every IsTrans=0 bill
        /// for the organization's houses in the date range, whether checked, adjusted or already
        /// linked to a voucher. It reports that state in extra columns. UseConfirmDate is not
        /// placed in the text, and no helper filters are appended.
        /// </summary>
        private string MeterTollToSqlAll(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate) {
            // Unlike TempTollToSqlAll, Amount and TaxAmount here are computed from Amount minus
            // Discount and TaxRate, as in MeterTollToSql, rather than read from ActualAmount and
            // the stored TaxAmount. The extra columns are AdjustID, isTransed and VoucherNum from
            // the EntityID 602 voucher link with TransState 1 or 2, plus pmsCustomerTypeID and
            // TollConfirmRuleID. TollConfirmRuleID falls back to the organization's rule when the
            // customer's rule is 0. When billId is given, for example IDs 5 and 9, the text gains
            // " and a.ID in (5,9)".
            return string.Format(@"
                SELECT 602 AS BillType,A.ID,A.TollItemID,A.PreparerID,A.EditorID, 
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
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany,c.pmsCustomerTypeID,v.id as AdjustID
,case when a.ActualAmount<0 then 1 else 0 end as isRed,case when w.BillID>0 then 1 else 0 end as isTransed,isNull(w.VoucherNum,'') as VoucherNum
,(Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end) as TollConfirmRuleID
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

 left join jzMeterTollAdjustDetail v on a.ID=v.RedTollID
 left join (select a.BillID,b.VoucherNum from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=602 and b.TransState>0 and b.TransState<3)
 w on a.ID=w.BillID
                WHERE A.IsTrans=0 {0}      and b.OrganizationID={1} 
 and a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}'  

             ", (billId == null ? "" : string.Format(" and a.ID in ({0})", string.Join<int>(",", billId)))
                        , OrgID , dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"));
        }

        #endregion
    }
    #endregion
}
