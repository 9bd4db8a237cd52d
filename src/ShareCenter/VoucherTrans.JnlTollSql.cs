/*
 * Builds SQL Server query text that lists toll lines attached to bank or cash journals which have
 * not yet been transferred to vouchers. There is one builder for each pairing of journal kind
 * (bank or cash) and toll kind (general, meter, temporary). None of the methods runs a query; each
 * returns a string whose WHERE clause is completed by filters from Common and
 * GetTollConfirmFilter, which read the shared Context. All six select the same column names in the
 * same order. The constant BillType each emits is the number its subquery uses as EntityID when
 * skipping lines already held by a pending voucher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.DAL;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 凭证抛转类
    /// </summary>
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        //银行流水-单笔通用收费
        private string BankJnlGeneralTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            // Fills seven placeholders. {0} limits rows to the given journal IDs, compared with
            // j.ID (the journal, not the line's own t.ID), and is empty when billId is null; {1}
            // is OrgID; {2} and {3} bound a half-open IncomeDate range; {4} to {6} are SQL
            // fragments pasted in verbatim, so each must be empty or begin with AND. Dates are
            // formatted as yyyy-MM-dd, which drops the time: a dtEnd at noon still excludes every
            // line of that day, while all of dtBegin's day is included. Example: billId 5 and 9
            // yields " and j.ID in (5,9)".
            return string.Format(
                @"
 SELECT 611 AS BillType,t.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,t.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(t.IncomeDate) AS [Year],MONTH(t.IncomeDate) AS [Month],
	                MONTH(t.IncomeDate) AS Period,t.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,0 as Discount,
	                t.Amount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, t.taxAmount as TaxAmount   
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
	                0 AS SettleAccountID,'' AS SettleAccountName,j.SettleTypeID AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo
                    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
,case when a.ActualAmount<0 then 1 else 0 end as isRed
                FROM 
jzBankJnlGeneralTollItem  t left join 
jzGeneralToll AS A  on t.GeneralTollID=a.ID
left join jzBankJnl j on t.BankJnlID=j.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS s ON A.TollItemStandardID=s.ID
 left join jzGeneralTollAdjustDetail v on a.ID=v.RedTollID
                LEFT JOIN jzUnit AS K ON s.UnitID=K.ID
 
                left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=611 and b.TransState>0 and b.TransState<3)
 w on t.ID=w.BillID

                WHERE t.IsTrans=0 and a.isTrans=0   {0}    and j.CheckID>0  and j.Amount<>0 {6}  and v.ID is Null and b.OrganizationID={1}   and w.BillID is Null
                      and (t.IncomeDate>='{2}' and t.IncomeDate<'{3}')  {4} {5}
",
        (billId!=null)?
 string.Format(" and j.ID in ({0})",string.Join<int>(",",billId)):"",
                OrgID,dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID),
                Common.GetNotTransItemFilter(Context, OrgID), GetTollConfirmFilter(dtBegin, true, UseConfirmDate));
        }
        //银行流水-仪表收费
        private string BankJnlMeterTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            // A meter line is returned only when the line and its meter toll both have IsTrans 0,
            // the toll is not named as RedTollID in jzMeterTollAdjustDetail, and the line's ID is
            // absent from the w subquery. That subquery collects BillIDs recorded in
            // jzExTransBillls under EntityID 612, matching this query's BillType, whose voucher
            // has TransState greater than 0 and less than 3, which for integer states means 1 or
            // 2. A line tied only to vouchers in other states can be selected again. The bank
            // journal must also have CheckID above 0 and a nonzero Amount.
            return string.Format(
                @"
  SELECT 612 AS BillType,t.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(t.IncomeDate) AS [Year],MONTH(t.IncomeDate) AS [Month],
	                MONTH(t.IncomeDate) AS Period,t.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,0 as Discount,
	                t.Amount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, t.TaxAmount as TaxAmount   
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
	                0 AS SettleAccountID,'' AS SettleAccountName,j.SettleTypeID AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
,case when a.ActualAmount<0 then 1 else 0 end as isRed
                FROM jzBankJnlMeterTollItem  t left join 
 jzMeterToll AS A on t.MeterTollID=a.ID
left join jzBankJnl j on t.BankJnlID=j.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS s ON A.TollItemStandardID=s.ID
                LEFT JOIN jzUnit AS K ON s.UnitID=K.ID                
 left join jzMeterTollAdjustDetail v on a.ID=v.RedTollID
  left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=612 and b.TransState>0 and b.TransState<3)
 w on t.ID=w.BillID
                WHERE  A.IsTrans=0 and t.isTrans=0 {0}  and j.CheckID>0 and j.Amount<>0   {6}  and v.id is null and b.OrganizationID={1}  and w.BillID is Null
    and t.IncomeDate>='{2}' and t.IncomeDate<'{3}'  {4} {5} ",
     (billId!=null)?
 string.Format(" and j.ID in ({0})",string.Join<int>(",",billId)):"",
                OrgID,dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID),
                Common.GetNotTransItemFilter(Context, OrgID), GetTollConfirmFilter(dtBegin, true, UseConfirmDate));
        }
        //银行流水-临时收费
        private string BankJnlTempTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            // Every join is a LEFT JOIN, yet the WHERE conditions on A.IsTrans, j.CheckID and
            // b.OrganizationID compare values that are NULL when no row matched. As a result, a
            // line whose temporary toll, bank journal or house is missing never appears. In the
            // outer WHERE, b names the jzHouse alias B (the subquery's own b is scoped inside it),
            // so OrgID is tested against the house's OrganizationID. The OrgID, OrgNumber and
            // OrgName output columns come instead from the customer's organization F and may
            // differ. Descriptive joins that find no row fall back to '' or 0 through ISNULL.
            return string.Format(
                @"SELECT 614 AS BillType,t.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(t.IncomeDate) AS [Year],MONTH(t.IncomeDate) AS [Month],
	                MONTH(t.IncomeDate) AS Period,t.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,0 as Discount,
	                t.Amount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, t.TaxAmount   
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
	                0 AS SettleAccountID,'' AS SettleAccountName,j.SettleTypeID AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
,case when a.ActualAmount<0 then 1 else 0 end as isRed
                FROM  jzBankJnlTempTollItem t left join jzTempToll AS A on t.TempTollID=A.ID
                left join jzBankJnl j on t.BankJnlID=j.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS s ON A.TollItemStandardID=s.ID
                LEFT JOIN jzUnit AS K ON s.UnitID=K.ID
                left join jzTempTollAdjustDetail v on a.ID=v.RedTollID 
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=614 and b.TransState>0 and b.TransState<3)
 w on t.ID=w.BillID
                WHERE A.IsTrans=0  and t.isTrans=0 {0}   and j.CheckID>0 and j.Amount<>0  {6}   and v.id is null  and b.OrganizationID={1} and w.BillID is Null
  and t.IncomeDate>='{2}' and t.IncomeDate<'{3}'   {4} {5} ",
     (billId!=null)?
 string.Format(" and j.ID in ({0})",string.Join<int>(",",billId)):"",
                OrgID,dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID),
                Common.GetNotTransItemFilter(Context, OrgID), GetTollConfirmFilter(dtBegin, true, UseConfirmDate));
        }
        //现金流水-单笔通用收费
        private string CashJnlGeneralTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            // Same shape as the bank general query, but over jzCashJnlGeneralTollItem and
            // jzCashJnl joined by CashJnlID, with BillType and EntityID 607. Two things differ.
            // SettleTypeID is the constant 0 instead of the journal's SettleTypeID. There is also
            // no j.Amount<>0 condition, so a cash journal with zero amount still contributes its
            // lines as long as its CheckID is above 0. As in the bank general query, the IsTrans
            // column comes from the line t rather than the toll; both are filtered to 0, so the
            // column is always 0 in the results.
            return string.Format(
                @"
 SELECT 607 AS BillType,t.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,t.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(t.IncomeDate) AS [Year],MONTH(t.IncomeDate) AS [Month],
	                MONTH(t.IncomeDate) AS Period,t.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,0 as Discount,
	                t.Amount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, t.taxAmount as TaxAmount   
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
                FROM 
jzCashJnlGeneralTollItem  t left join 
jzGeneralToll AS A  on t.GeneralTollID=a.ID
left join jzcashJnl j on t.CashJnlID=j.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS s ON A.TollItemStandardID=s.ID
 left join jzGeneralTollAdjustDetail v on a.ID=v.RedTollID
                LEFT JOIN jzUnit AS K ON s.UnitID=K.ID
 
                left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=607 and b.TransState>0 and b.TransState<3)
 w on t.ID=w.BillID

                WHERE t.IsTrans=0 and a.isTrans=0   {0}    and j.CheckID>0  {6}  and v.ID is Null and b.OrganizationID={1}   and w.BillID is Null
                      and (t.IncomeDate>='{2}' and t.IncomeDate<'{3}')  {4} {5}
",
        (billId!=null)?
 string.Format(" and j.ID in ({0})",string.Join<int>(",",billId)):"",
                OrgID,dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID),
                Common.GetNotTransItemFilter(Context, OrgID), GetTollConfirmFilter(dtBegin, true, UseConfirmDate));
        }
        //现金流水-仪表收费
        private string CashJnlMeterTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            // Several output columns are derived rather than copied. Year, Month and Period all
            // come from the line's IncomeDate, with Period equal to the month number, so a line
            // dated in the third month has Period 3. Amount and TaxAmount are taken from the
            // journal line t, not from the meter toll, so they are the figures recorded on this
            // line. isCompany is 1 when the customer type ID is 2 or 4, isRed is 1 when the toll's
            // ActualAmount is negative, and Discount is always 0. HouseNumber falls back to 0
            // rather than '' when the house's Number is NULL.
            return string.Format(
                @"
  SELECT 608 AS BillType,t.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(t.IncomeDate) AS [Year],MONTH(t.IncomeDate) AS [Month],
	                MONTH(t.IncomeDate) AS Period,t.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,0 as Discount,
	                t.Amount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, t.TaxAmount as TaxAmount   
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
                FROM jzCashJnlMeterTollItem  t left join 
 jzMeterToll AS A on t.MeterTollID=a.ID
left join jzCashJnl j on t.CashJnlID=j.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS s ON A.TollItemStandardID=s.ID
                LEFT JOIN jzUnit AS K ON s.UnitID=K.ID                
 left join jzMeterTollAdjustDetail v on a.ID=v.RedTollID
  left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=608 and b.TransState>0 and b.TransState<3)
 w on t.ID=w.BillID
                WHERE  A.IsTrans=0 and t.isTrans=0 {0}  and j.CheckID>0   {6}  and v.id is null and b.OrganizationID={1}  and w.BillID is Null
    and t.IncomeDate>='{2}' and t.IncomeDate<'{3}'  {4} {5} ",
     (billId!=null)?
 string.Format(" and j.ID in ({0})",string.Join<int>(",",billId)):"",
                OrgID,dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID),
                Common.GetNotTransItemFilter(Context, OrgID), GetTollConfirmFilter(dtBegin, true, UseConfirmDate));
        }
        //现金流水-临时收费
        private string CashJnlTempTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd, DateTime UseConfirmDate)
        {
            // Cash temporary-toll variant with BillType and EntityID 610. It reads
            // jzCashJnlTempTollItem through TempTollID and checks jzTempTollAdjustDetail for red
            // adjustments. t.TaxAmount is selected without an alias, but SQL Server still names
            // the column TaxAmount, keeping the column list identical to the other five builders.
            // As in every cash variant, SettleTypeID is 0 and zero-amount journals are not
            // excluded. The {6} confirmation filter is built from dtBegin, true and
            // UseConfirmDate, the same arguments used by all six builders, so changing that call
            // here alone would make this source disagree with the rest.
            return string.Format(
                @"SELECT 610 AS BillType,t.ID,A.TollItemID,A.PreparerID,A.EditorID, 
	                A.ExchangeRate,A.CurrencyID,A.IsTrans,
	                A.BillNo,A.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(t.IncomeDate) AS [Year],MONTH(t.IncomeDate) AS [Month],
	                MONTH(t.IncomeDate) AS Period,t.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,0 as Discount,
	                t.Amount AS Amount,A.[Description],
	                A.CustomerID,A.TaxRate
, t.TaxAmount   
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
                FROM  jzCashJnlTempTollItem t left join jzTempToll AS A on t.TempTollID=A.ID
                left join jzCashJnl j on t.CashJnlID=j.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS s ON A.TollItemStandardID=s.ID
                LEFT JOIN jzUnit AS K ON s.UnitID=K.ID
                left join jzTempTollAdjustDetail v on a.ID=v.RedTollID 
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=610 and b.TransState>0 and b.TransState<3)
 w on t.ID=w.BillID
                WHERE A.IsTrans=0  and t.isTrans=0 {0}   and j.CheckID>0  {6}   and v.id is null  and b.OrganizationID={1} and w.BillID is Null
  and t.IncomeDate>='{2}' and t.IncomeDate<'{3}'   {4} {5} ",
    (billId != null) ?
 string.Format(" and j.ID in ({0})", string.Join<int>(",", billId)) : "",
                OrgID, dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID),
                Common.GetNotTransItemFilter(Context, OrgID), GetTollConfirmFilter(dtBegin, true, UseConfirmDate));
        }
    }
}
