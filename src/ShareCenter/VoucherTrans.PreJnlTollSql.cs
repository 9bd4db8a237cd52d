/*
 * Builds the text of SQL SELECT statements, as part of VoucherTrans, that gather pending receipt
 * and adjustment lines for one organization and date range; each method only formats and returns a
 * string and runs nothing. Four methods read pre-journal meter or temporary toll lines, taking
 * either their full amounts or their late fees, and one reads amount adjustments of general tolls.
 * All five take the same arguments, stamp a constant BillType on every row and return a largely
 * shared set of amount, tax, date and looked-up name columns. Each filters by the customer's
 * organization and a half-open date range and appends the fragment from
 * Common.GetCollectionPaymentFilter, and the four pre-journal queries drop lines already recorded
 * in an export table through a left join kept only where the match is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Runtime.BusiLogic;
using Jallevex.DAL;
using Jallevex.Runtime;
using Jallevex.Common;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        /// <summary>
        /// Returns a query for pre-journal meter toll lines that are not yet transferred
        /// (X.IsTrans=0) and have a nonzero amount, one row per jzPreJnlMeterTollItem joined to its
        /// meter toll and pre-journal. A non-null billId limits rows to those pre-journal IDs, and
        /// null applies no such filter. Alongside amount and tax it yields Settled, PreJnlID and
        /// TollConfirm, which the late-fee variant lacks. Lines whose ID is already listed in
        /// jzExTransBillls under EntityID 748 against a voucher with VoucherBizType 0 and
        /// TransState strictly between 0 and 3 are left out.
        /// </summary>
        private string PreJnlMeterTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // {0} is the optional PreJnlID list, {1} the organization, and {2} and {3} the bounds
            // as yyyy-MM-dd text, so any time of day is dropped: a dtEnd late in a day still
            // excludes that whole day. {4} is appended verbatim after the date test. The pt
            // subquery collapses tax lines to one row per pre-journal and toll item, keeping the
            // largest rate divided by 100, so the join cannot repeat a line. BillNo joins the
            // pre-journal number and the line ID, so 'B01' and 15 give 'B01_15'; LTRIM strips the
            // leading spaces STR pads with.
            string sql = string.Format(@"
                SELECT 748 AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID,X.IsTrans,
	                P.BillNo+'_'+ltrim(str(x.ID)) as BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(X.IncomeDate) AS [Year],MONTH(X.IncomeDate) AS [Month],
	                MONTH(X.IncomeDate) AS Period,X.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                X.Amount,P.[Description],
	                A.CustomerID
   ,case when p.isAfterAmount=0 then 6 else pt.TaxRate*100.00 end as TaxRate
	                ,CASE WHEN p.IsAfterAmount=0  THEN ROUND(x.amount * 0.06 / 1.06,2) 
else
  ROUND(x.amount * isNull(pt.TaxRate,0) / (1+isNull(pt.TaxRate,0)),2)  
end AS TaxAmount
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
	                P.SettleAccountID,ISNULL(N.Name,'') AS SettleAccountName,
	                P.SettleTypeID,ISNULL(L.Name,'') AS SettleTypeName,
	                P.InvoiceNumber,P.TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany,case WHEN LTRIM(p.InvoiceNumber)='' then 0 else 1 end as isInvoice
 ,case when  c.pmsCustomerTypeID=0 then 1 else 0 end as isTransToll
 ,p.Settled,p.ID as PreJnlID
, case when  (Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end)=2  and a.isTrans=0 then 1 else 0 end as TollConfirm
                FROM jzPreJnlMeterTollItem AS X
                INNER JOIN jzMeterToll AS A ON X.MeterTollID=A.ID
                INNER JOIN jzPreJnl AS P ON X.PreJnlID=P.ID
left join (select PreJnlID,TollItemID,Max(TaxRate/100.00) as TaxRate from  jzPrjJnlTollItem group by PreJnlID,TollItemID) pt on pt.PreJnlID=p.ID and a.TollItemID=pt.TollItemID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON P.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on P.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON P.CurrencyID=I.ID
                LEFT JOIN jzSettleType AS L ON P.SettleTypeID=L.ID
                LEFT JOIN jzSettleAccount AS N ON P.SettleAccountID=N.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=748  and b.VoucherBizType=0 and b.TransState>0 and b.TransState<3)
 w on x.ID=w.BillID
                WHERE X.Amount<>0 AND X.IsTrans=0 {0} and c.OrganizationID={1} and w.BillID is Null
   and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4}
            ", billId != null ? "AND X.PreJnlID IN ("+ String.Join(",", billId) + ") " : "", OrgID, dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"),
             Common.GetCollectionPaymentFilter(Context, OrgID));
            // In the returned rows, IsAfterAmount=0 fixes TaxRate at 6 and takes tax out of the
            // amount at 0.06, so an amount of 106 gives ROUND(106*0.06/1.06,2)=6.00. Otherwise the
            // pt rate is applied the same way, and with no pt row TaxAmount becomes 0 while
            // TaxRate is NULL. TollConfirm is 1 only when the effective confirm rule equals 2 and
            // the meter toll itself has isTrans=0; the customer's rule is used, or the
            // organization's when the customer's is 0.
            return sql;
        }

        /// <summary>
        /// Returns a query for late fees on pre-journal meter toll lines: X.LateFee is reported as
        /// Amount, and TaxAmount is derived from it under the same rate rules as the full-amount
        /// query. Unlike that query, it requires the line to be already transferred (istrans=1) and
        /// both Amount and LateFee to be nonzero. It excludes any line whose ID appears in
        /// jzExVoucherLateFeeList under EntityID 748, with no voucher-state condition. The
        /// pre-journal ID comes back as JnlID, and Settled, IsTrans and TollConfirm are not
        /// selected.
        /// </summary>
        private string PreJnlMeterTollLateFeeToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // The placeholders match the full-amount query. Because the WHERE clause tests
            // c.OrganizationID, the LEFT JOIN to jzCustomer acts as an inner join, and lines
            // without a customer are dropped.
            string sql = string.Format(@"
                SELECT 748 AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID,
	                P.BillNo+'_'+ltrim(str(x.ID)) as BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(X.IncomeDate) AS [Year],MONTH(X.IncomeDate) AS [Month],
	                MONTH(X.IncomeDate) AS Period,X.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                X.LateFee as Amount,P.[Description],
	                A.CustomerID
   ,case when p.isAfterAmount=0 then 6 else pt.TaxRate*100.00 end as TaxRate
	                ,CASE WHEN p.IsAfterAmount=0  THEN ROUND(x.LateFee * 0.06 / 1.06,2) 
else
  ROUND(x.LateFee * isNull(pt.TaxRate,0) / (1+isNull(pt.TaxRate,0)),2)  
end AS TaxAmount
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
	                P.SettleAccountID,ISNULL(N.Name,'') AS SettleAccountName,
	                P.SettleTypeID,ISNULL(L.Name,'') AS SettleTypeName,
	                P.InvoiceNumber,P.TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany,case WHEN LTRIM(p.InvoiceNumber)='' then 0 else 1 end as isInvoice
 ,case when  c.pmsCustomerTypeID=0 then 1 else 0 end as isTransToll
 ,p.ID as JnlID
                FROM jzPreJnlMeterTollItem AS X
                INNER JOIN jzMeterToll AS A ON X.MeterTollID=A.ID
                INNER JOIN jzPreJnl AS P ON X.PreJnlID=P.ID
left join (select PreJnlID,TollItemID,Max(TaxRate/100.00) as TaxRate from  jzPrjJnlTollItem group by PreJnlID,TollItemID) pt on pt.PreJnlID=p.ID and a.TollItemID=pt.TollItemID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON P.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on P.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON P.CurrencyID=I.ID
                LEFT JOIN jzSettleType AS L ON P.SettleTypeID=L.ID
                LEFT JOIN jzSettleAccount AS N ON P.SettleAccountID=N.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
left join (select a.BillID from jzExVoucherLateFeeList a where a.EntityID=748)
 w on x.ID=w.BillID
                WHERE X.Amount<>0  {0} and c.OrganizationID={1} and w.BillID is Null and x.istrans=1
   and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4} and x.LateFee<>0
            ", billId != null ? "AND X.PreJnlID IN (" + String.Join(",", billId) + ") " : "", OrgID,
            dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID));
            // isInvoice is 0 only when InvoiceNumber is empty or all blanks; a NULL InvoiceNumber
            // leaves that comparison unknown, so it falls to the ELSE branch and gives 1.
            return sql;
        }
        /// <summary>
        /// Returns a query for late fees on pre-journal temporary toll lines, stamped with BillType
        /// 750 and read from jzPreJnlTempTollItem and jzTempToll. Its filters match the meter
        /// late-fee query: the line must be already transferred, have nonzero Amount and LateFee,
        /// and not yet be listed in jzExVoucherLateFeeList under EntityID 750. Here TaxRate is
        /// wrapped in isNull, so a missing pt row gives 0 rather than NULL.
        /// </summary>
        private string PreJnlTempTollLateFeeToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // The temporary toll and pre-journal joins are LEFT JOINs, but the WHERE test on
            // c.OrganizationID still needs a pre-journal with a customer, so a line missing either
            // is dropped. A missing temporary toll row leaves TollItemID and HouseID NULL, and the
            // pt join then finds no rate.
            string sql = string.Format(@"
                SELECT 750 AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID,
	                P.BillNo+'_'+ltrim(str(x.ID)) as BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(X.IncomeDate) AS [Year],MONTH(X.IncomeDate) AS [Month],
	                MONTH(X.IncomeDate) AS Period,X.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                X.LateFee as Amount,P.[Description],
	                A.CustomerID
   ,case when p.isAfterAmount=0 then 6 else isNull(pt.TaxRate,0)*100.00 end as TaxRate
	                ,CASE WHEN p.IsAfterAmount=0  THEN ROUND(x.LateFee * 0.06 / 1.06,2) else 
        ROUND(x.LateFee * isNull(pt.TaxRate,0) / (1+isNull(pt.TaxRate,0)),2) 
end AS TaxAmount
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
	                P.SettleAccountID,ISNULL(N.Name,'') AS SettleAccountName,
	                P.SettleTypeID,ISNULL(L.Name,'') AS SettleTypeName,
	                P.InvoiceNumber,P.TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany,case WHEN LTRIM(p.InvoiceNumber)='' then 0 else 1 end as isInvoice
 ,case when  c.pmsCustomerTypeID=0 then 1 else 0 end as isTransToll
 ,p.ID as PreJnlID
                FROM jzPreJnlTempTollItem AS X
                left JOIN jzTempToll AS A ON X.TempTollID=A.ID
                left JOIN jzPreJnl AS P ON X.PreJnlID=P.ID
  
left join (select PreJnlID,TollItemID,Max(TaxRate/100.00) as TaxRate from  jzPrjJnlTollItem group by PreJnlID,TollItemID) pt on pt.PreJnlID=p.ID and a.TollItemID=pt.TollItemID

                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON P.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on P.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON P.CurrencyID=I.ID
                LEFT JOIN jzSettleType AS L ON P.SettleTypeID=L.ID
                LEFT JOIN jzSettleAccount AS N ON P.SettleAccountID=N.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
       left join (select a.BillID from jzExVoucherLateFeeList a  where a.EntityID=750)
 w on x.ID=w.BillID
                WHERE X.Amount<>0  {0} and c.OrganizationID={1}  and w.BillID is Null
    and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4} and x.LateFee<>0 and x.istrans=1
          ", billId != null ? "AND X.PreJnlID IN (" + String.Join(",", billId) + ") " : "", OrgID,
             dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID));
            // When IsAfterAmount is set and the stored rate is 9, pt holds 0.09, so TaxRate reads
            // 9.00 and a late fee of 109 gives ROUND(109*0.09/1.09,2)=9.00 as TaxAmount.
            return sql;
        }
        /// <summary>
        /// Returns a query for pre-journal temporary toll lines not yet transferred, with BillType
        /// 750 and the full X.Amount. It parallels the meter toll query, including Settled,
        /// PreJnlID and TollConfirm. It reads its tables through LEFT JOINs and turns a missing pt
        /// rate into a TaxRate of 0.
        /// </summary>
        private string PreJnlTempTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // In the w subquery, the WHERE on b.VoucherBizType and b.TransState discards bill rows
            // with no matching voucher. Only bills tied to a voucher in that state block a line; a
            // line listed only under other states, or with no voucher, stays eligible.
            string sql = string.Format(@"
                SELECT 750 AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID,X.IsTrans,
	                P.BillNo+'_'+ltrim(str(x.ID)) as BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(X.IncomeDate) AS [Year],MONTH(X.IncomeDate) AS [Month],
	                MONTH(X.IncomeDate) AS Period,X.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                X.Amount,P.[Description],
	                A.CustomerID
   ,case when p.isAfterAmount=0 then 6 else isNull(pt.TaxRate,0)*100.00 end as TaxRate
	                ,CASE WHEN p.IsAfterAmount=0  THEN ROUND(x.amount * 0.06 / 1.06,2) else 
        ROUND(x.amount * isNull(pt.TaxRate,0) / (1+isNull(pt.TaxRate,0)),2) 
end AS TaxAmount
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
	                P.SettleAccountID,ISNULL(N.Name,'') AS SettleAccountName,
	                P.SettleTypeID,ISNULL(L.Name,'') AS SettleTypeName,
	                P.InvoiceNumber,P.TransNo
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany,case WHEN LTRIM(p.InvoiceNumber)='' then 0 else 1 end as isInvoice
 ,case when  c.pmsCustomerTypeID=0 then 1 else 0 end as isTransToll
 ,p.Settled,p.ID as PreJnlID
, case when  (Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end)=2  and a.isTrans=0 then 1 else 0 end as TollConfirm
                FROM jzPreJnlTempTollItem AS X
                left JOIN jzTempToll AS A ON X.TempTollID=A.ID
                left JOIN jzPreJnl AS P ON X.PreJnlID=P.ID
  
left join (select PreJnlID,TollItemID,Max(TaxRate/100.00) as TaxRate from  jzPrjJnlTollItem group by PreJnlID,TollItemID) pt on pt.PreJnlID=p.ID and a.TollItemID=pt.TollItemID

                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON P.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on P.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON P.CurrencyID=I.ID
                LEFT JOIN jzSettleType AS L ON P.SettleTypeID=L.ID
                LEFT JOIN jzSettleAccount AS N ON P.SettleAccountID=N.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
       left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID=750  and b.VoucherBizType=0 and b.TransState>0 and b.TransState<3)
 w on x.ID=w.BillID
                WHERE X.Amount<>0 AND X.IsTrans=0 {0} and c.OrganizationID={1}  and w.BillID is Null
    and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4}
          ", billId != null ? "AND X.PreJnlID IN (" + String.Join(",", billId) + ") " : "", OrgID,
            dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID));
            // TollConfirm reads the temporary toll's own isTrans; when that row is missing the
            // test is unknown and the flag is 0, as it is when the effective rule is anything but
            // 2.
            return sql;
        }

        /// <summary>
        /// Returns a query for amount adjustments on general tolls, stamped BillType 2271133, one
        /// row per jzGeneralTollAdjustDetail with a nonzero AdjustAmount. Unlike the pre-journal
        /// queries, ID, BillNo, the date columns and the billId filter all come from the adjustment
        /// header P, so details of one adjustment share an ID. The adjustment must be checked
        /// (CheckID&gt;0) and not transferred, while the general toll it adjusts must already be
        /// transferred (a.isTrans=1). It also appends the fragment from
        /// Common.GetNotTransItemFilter as {5}.
        /// </summary>
        private string GeneralTollAdjustToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // When p.Item is below 2, both Amount and TaxAmount are negated: an AdjustAmount of 50
            // with Item 1 yields -50, and with Item 2 it stays 50. TaxRate and TaxAmount are taken
            // as stored, not computed, and the settlement, invoice and transfer-number columns are
            // fixed at 0 or ''. The tx subquery keeps, per general toll ID, the latest TransDate
            // among EntityID 601 transfer rows that have a nonempty VoucherNum and are dated on or
            // after dtBegin.
            string sql = string.Format(@"
                SELECT 2271133 AS BillType,p.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                A.ExchangeRate,A.CurrencyID,X.IsTrans,
	                P.BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(p.Date) AS [Year],MONTH(p.Date) AS [Month],
	                MONTH(p.Date) AS Period,p.Date AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                  case when p.Item<2 then  -1* X.AdjustAmount else x.AdjustAmount end   AS Amount,X.[Description],
	                A.CustomerID,A.TaxRate
,case when p.Item<2 then  -1* X.TaxAmount else x.TaxAmount end  as TaxAmount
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
                FROM jzGeneralTollAdjustDetail AS X
                INNER JOIN jzTollAmountAdjust AS P ON X.TollAmountAdjustID=P.ID
                INNER JOIN jzGeneralToll AS A ON X.GeneralTollID=A.ID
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
              
                left join (select BillID,max(TransDate) as TransDate from  jzExTransBillls a  left join jzExVoucher b on a.ExVoucherID=b.ID
               where EntityID=601  and b.VoucherNum<>'' and TransDate>='{2}' group by BillID ) tx on a.ID=tx.BillID
   left join jzCheck as CK on p.CheckID=ck.ID
                WHERE X.AdjustAmount<>0 AND p.IsTrans=0  {0} and p.CheckID>0  and c.OrganizationID={1}  and a.isTrans=1  


 and p.Date>='{2}' and p.Date<'{3}' {4} {5}   and ck.CheckDate>isNull(tx.TransDate,'1799-1-2')
            ", billId != null ? "AND p.ID IN ("+ String.Join(",", billId) + ")  " : "", OrgID,
    dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"), Common.GetCollectionPaymentFilter(Context, OrgID), Common.GetNotTransItemFilter(Context, OrgID));
            // The final test keeps an adjustment only when its check date is later than that
            // latest transfer. With no such transfer, isNull supplies a far-past date and any
            // check date passes. A missing check row gives a NULL CheckDate, so the comparison
            // fails and the row is dropped.
            return sql;
        }
    }
}
