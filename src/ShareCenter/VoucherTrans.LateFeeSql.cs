/*
 * Builds the SQL SELECT text that gathers receipt line items for voucher generation. Each output
 * row is one item, enriched with house, customer, organization, building, community, currency,
 * unit, settlement and preparer names. Three builders cover late fees on general, meter and
 * temporary tolls, read from either the cash or the bank journal tables as chosen by EntityID. Two
 * more read pre-journal general toll items, one for late fees and one for the principal amount.
 * Each method only formats and returns a string and keeps no state, so the builders can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Runtime;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        /// <summary>
        /// Returns the general-toll late-fee query, where each matching item becomes one row whose
        /// Amount column is the item's LateFee. EntityID picks the cash or bank table set. When
        /// billId is not null it limits rows to the journals with those header IDs. OrgID must
        /// equal the customer's organization, and dtBegin and dtEnd bound IncomeDate.
        /// </summary>
        private string JnlGeneralTollLateFeeToSql(int EntityID, List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // These defaults are the cash-journal tables with bill type 607, so any EntityID other
            // than 425, including 424, yields the cash query.
            int BillType = 607;
            string itemTable = "jzCashJnlGeneralTollItem";
            string jnlTable = "jzCashJnl";
            string jnlTableField = "CashJnlID";
            // This text fills placeholder {9} as extra WHERE conditions. Each piece starts with "
            // and " so it can follow the previous condition directly.
            string amountName = " and x.LateFee<>0";
            switch (EntityID)
            {
                case 424:
                    BillType = 607;
                    break;
                // For 425 every table and key column switches to the bank journal and the bill
                // type becomes 611. The bank header must also have a nonzero Amount, a check the
                // cash variant does not make.
                case 425:
                    BillType = 611;
                    itemTable = "jzBankJnlGeneralTollItem";
                    jnlTable = "jzBankJnl";
                    jnlTableField = "BankJnlID";
                    amountName += " and p.Amount<>0";
                    break;
            }

            // Placeholders: {0} is the journal ID filter, {1} OrgID, {2} and {3} the dates as
            // yyyy-MM-dd, {4} the collection-payment filter from Common, {5} the bill type, {6}
            // the item table, {7} the journal table, {8} the item column holding the journal ID,
            // and {9} the amount conditions. Because the time of day is dropped and {3} is
            // compared with <, IncomeDate values on dtEnd's own day are left out, while all of
            // dtBegin's day is kept.
            string billSql = String.Format(@"
                SELECT {5} AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID,
	                P.BillNo+'_'+ltrim(str(x.ID)) as BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(X.IncomeDate) AS [Year],MONTH(X.IncomeDate) AS [Month],
	                MONTH(X.IncomeDate) AS Period,X.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                X.LateFee as Amount,P.[Description],
	                A.CustomerID
   ,a.TaxRate as TaxRate
	                ,  ROUND(x.LateFee * (isNull(a.TaxRate,0)/100.00) / (1+(isNull(a.TaxRate,0)/100.00)),2) 

 AS TaxAmount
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
                FROM {6} AS X
                INNER JOIN jzGeneralToll AS A ON X.GeneralTollID=A.ID
                INNER JOIN {7} AS P ON X.{8}=P.ID                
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
left join (select a.BillID from jzExVoucherLateFeeList a where a.EntityID={5} )
 w on x.ID=w.BillID
                WHERE X.Amount<>0   {0} and c.OrganizationID={1} and w.BillID is null and p.CheckID>0 and p.isTrans=1
                       and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4} {9}
  ", billId != null ? string.Format("AND x.{1} IN ({0}) ", string.Join(",", billId), jnlTableField) : "", OrgID, dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"),
   Common.GetCollectionPaymentFilter(Context, OrgID), BillType, itemTable, jnlTable, jnlTableField, amountName);

            // TaxAmount is the tax share inside a tax-inclusive late fee. With TaxRate 6 and
            // LateFee 106, 106 × 0.06 / 1.06 = 6.00 after rounding to two places, and a NULL rate
            // gives 0. BillNo joins the journal number and the item ID, so B1 and 57 give B1_57.
            // Items whose ID already appears in jzExVoucherLateFeeList under this bill type (not
            // under the EntityID argument) are skipped, so a later run returns only lines not yet
            // listed.
            return billSql;
        }

        /// <summary>
        /// Same contract as the general-toll late-fee builder, but it reads meter-toll items joined
        /// to jzMeterToll through MeterTollID. Bill types are 608 for cash and 612 for bank, the
        /// latter used when EntityID is 425.
        /// </summary>
        private string JnlMeterTollLateFeeToSql(int EntityID, List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // The cash defaults apply to every EntityID except 425.
            int BillType = 608;
            string itemTable = "jzCashJnlMeterTollItem";
            string jnlTable = "jzCashJnl";
            string jnlTableField = "CashJnlID";
            string amountName = " and x.LateFee<>0";
            switch (EntityID)
            {
                case 424:
                    BillType = 608;
                    break;
                // Bank case: the same table and key switch as the general variant, plus the check
                // on the header Amount.
                case 425:
                    BillType = 612;
                    itemTable = "jzBankJnlMeterTollItem";
                    jnlTable = "jzBankJnl";
                    jnlTableField = "BankJnlID";
                    amountName += " and p.Amount<>0";
                    break;
            }

            // jzCustomer is left-joined, yet the WHERE test on c.OrganizationID discards any line
            // whose journal has no matching customer, because a NULL never equals OrgID.
            // isCompany, isInvoice and isTransToll are 0 or 1 flags. A blank or spaces-only
            // InvoiceNumber gives isInvoice 0; any other value, NULL included, fails the = '' test
            // and gives 1.
            string billSql = String.Format(@"
                SELECT {5} AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID,
	                P.BillNo+'_'+ltrim(str(x.ID)) as BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(X.IncomeDate) AS [Year],MONTH(X.IncomeDate) AS [Month],
	                MONTH(X.IncomeDate) AS Period,X.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                X.LateFee as Amount,P.[Description],
	                A.CustomerID
   ,a.TaxRate as TaxRate
	                ,
 ROUND(x.LateFee * (isNull(a.TaxRate,0)/100.00) / (1+(isNull(a.TaxRate,0)/100.00)),2) 
 AS TaxAmount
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
                FROM {6} AS X
                INNER JOIN jzMeterToll AS A ON X.MeterTollID=A.ID
                INNER JOIN {7} AS P ON X.{8}=P.ID 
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
left join (select a.BillID from jzExVoucherLateFeeList a where a.EntityID={5})
 w on x.ID=w.BillID
                WHERE X.Amount<>0  {0} and c.OrganizationID={1} and w.BillID is Null and p.CheckID>0 and p.isTrans=1
   and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4} {9}
            ", billId != null ? string.Format("AND x.{1} IN ({0}) ", string.Join(",", billId), jnlTableField) : "", OrgID, dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"),
     Common.GetCollectionPaymentFilter(Context, OrgID), BillType, itemTable, jnlTable, jnlTableField, amountName);

            // Month and Period are both MONTH(IncomeDate), and Year comes from the same date. The
            // accounting period therefore follows the income date, not ShouldTollDate.
            return billSql;
        }

        /// <summary>
        /// Same contract for temporary-toll items, joined to jzTempToll through TempTollID. Bill
        /// types are 610 for cash and 614 for bank.
        /// </summary>
        private string JnlTempTollLateFeeToSql(int EntityID, List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // The cash defaults apply to any EntityID other than 425.
            int BillType = 610;
            string itemTable = "jzCashJnlTempTollItem";
            string jnlTable = "jzCashJnl";
            string jnlTableField = "CashJnlID";
            string amountName = " and x.LateFee<>0";
            switch (EntityID)
            {
                case 424:
                    BillType = 610;
                    break;
                // 425 selects the bank tables and adds the condition on the header Amount.
                case 425:
                    BillType = 614;
                    itemTable = "jzBankJnlTempTollItem";
                    jnlTable = "jzBankJnl";
                    jnlTableField = "BankJnlID";
                    amountName += " and p.Amount<>0";
                    break;
            }

            // The WHERE conditions match the other two late-fee builders, only reordered: nonzero
            // item Amount, the optional journal filter, organization, not yet listed, date range,
            // the collection-payment filter, the {9} amount conditions, then CheckID above zero
            // and isTrans of 1 on the journal header.
            string billSql = String.Format(@"
                SELECT {5} AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID,
	                P.BillNo+'_'+ltrim(str(x.ID)) as BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(X.IncomeDate) AS [Year],MONTH(X.IncomeDate) AS [Month],
	                MONTH(X.IncomeDate) AS Period,X.IncomeDate AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                X.LateFee as Amount,P.[Description],
	                A.CustomerID
   ,a.TaxRate as TaxRate
	                ,
  ROUND(x.LateFee * (isNull(a.TaxRate,0)/100.00) / (1+(isNull(a.TaxRate,0)/100.00)),2) 
 AS TaxAmount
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
                FROM {6} AS X
                INNER JOIN jzTempToll AS A ON X.TempTollID=A.ID
                INNER JOIN {7} AS P ON X.{8}=P.ID 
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
left join (select a.BillID from jzExVoucherLateFeeList a  where a.EntityID={5})
 w on x.ID=w.BillID
                WHERE X.Amount<>0  {0} and c.OrganizationID={1} and w.BillID is Null
   and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4} {9}   and p.CheckID>0 and p.isTrans=1
            ", billId != null ? string.Format("AND x.{1} IN ({0}) ", string.Join(",", billId), jnlTableField) : "", OrgID, dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"),
     Common.GetCollectionPaymentFilter(Context, OrgID), BillType, itemTable, jnlTable, jnlTableField, amountName);

            // The billId filter matches x.CashJnlID or x.BankJnlID, so callers pass journal header
            // IDs. Every item of each listed journal that passes the other tests is returned.
            return billSql;
        }

        /// <summary>
        /// Builds the late-fee query for pre-journal general toll items under bill type 747. It
        /// takes no EntityID because the tables are fixed in the template. When billId is not null
        /// it filters on X.PreJnlID.
        /// </summary>
        private string PreJnlGeneralTollLateFeeToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // BillType fills {5}. It is used both as the output column and as the EntityID key in
            // the jzExVoucherLateFeeList exclusion.
            int BillType = 747;
            string itemTable = "jzPreJnlGeneralTollItem";
            string jnlTable = "jzPreJnl";
            string jnlTableField = "PreJnlID";

            // Tax here depends on the pre-journal header. When isAfterAmount is 0, TaxRate is
            // reported as 6 and TaxAmount is LateFee × 0.06 / 1.06. Otherwise the rate comes from
            // pt, the largest TaxRate among the jzPrjJnlTollItem rows for the same pre-journal and
            // toll item, divided by 100. With a pt rate of 0.09 and a LateFee of 109, TaxAmount is
            // 9.00 and TaxRate is 9. Grouping pt by PreJnlID and TollItemID keeps the join at one
            // row per item.
            string billSql = String.Format(@"
                SELECT {5} AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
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
                FROM jzPreJnlGeneralTollItem AS X
                INNER JOIN jzGeneralToll AS A ON X.GeneralTollID=A.ID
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
left join (select a.BillID from jzExVoucherLateFeeList a where a.EntityID={5})
 w on x.ID=w.BillID
                WHERE X.Amount<>0   {0} and c.OrganizationID={1} and w.BillID is null and x.isTrans=1
                       and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4} and x.LateFee<>0
  ", billId != null ? string.Format("AND X.PreJnlID IN ({0}) ", string.Join(",", billId)) : "", OrgID, dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"),
   Common.GetCollectionPaymentFilter(Context, OrgID), BillType, itemTable, jnlTable, jnlTableField);

            // Unlike the cash and bank builders, this query tests isTrans on the item row rather
            // than the header and has no CheckID condition. It puts LateFee<>0 directly in the
            // template instead of a {9} fragment, and it names its key column PreJnlID rather than
            // JnlID.
            return billSql;
        }

        /// <summary>
        /// Builds the principal-amount query for pre-journal general toll items. Amount is the item
        /// amount, and only items with IsTrans 0 are taken, the opposite of the pre-journal
        /// late-fee builder, which requires isTrans 1.
        /// </summary>
        private string PreJnlGeneralTollToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // Bill type 747 again, so both pre-journal queries share one bill type while drawing
            // their exclusions from different tables.
            int BillType = 747;
            string itemTable = "jzPreJnlGeneralTollItem";
            string jnlTable = "jzPreJnl";
            string jnlTableField = "PreJnlID";

            // TollConfirm is 1 when the effective rule is 2 and the general toll row's isTrans is
            // 0. The effective rule is the customer's TollConfirmRuleID, falling back to the
            // organization's when the customer's is 0. The tax rule matches the pre-journal
            // late-fee query but is applied to x.amount.
            string billSql = String.Format(@"
                SELECT {5} AS BillType,X.ID,A.TollItemID,P.PreparerID,P.EditorID, 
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

                FROM jzPreJnlGeneralTollItem AS X
                INNER JOIN jzGeneralToll AS A ON X.GeneralTollID=A.ID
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
left join (select a.BillID from jzExTransBillls a left join jzExVoucher b on a.ExVoucherID=b.ID  where a.EntityID={5}  and b.VoucherBizType=0 and b.TransState>0 and b.TransState<3)
 w on x.ID=w.BillID
                WHERE X.Amount<>0 AND X.IsTrans=0  {0} and c.OrganizationID={1} and w.BillID is null
                       and x.IncomeDate>='{2}' and x.IncomeDate<'{3}' {4}
  ", billId != null ? string.Format("AND X.PreJnlID IN ({0}) ", string.Join(",", billId)) : "", OrgID, dtBegin.ToString("yyyy-MM-dd"), dtEnd.ToString("yyyy-MM-dd"),
   Common.GetCollectionPaymentFilter(Context, OrgID), BillType, itemTable, jnlTable, jnlTableField);

            // Items are excluded when listed in jzExTransBillls for this bill type on a voucher
            // with VoucherBizType 0 and TransState above 0 and below 3. The voucher tests sit in
            // the subquery's WHERE, so a listing without such a voucher does not exclude the item.
            // Besides the shared columns, this query also returns IsTrans, Settled and
            // TollConfirm.
            return billSql;
        }
    }
}
