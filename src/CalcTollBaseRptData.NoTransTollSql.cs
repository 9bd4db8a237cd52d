/*
 * Builds, without running it, one T-SQL batch that reports unposted bills (isTrans=0) for one
 * organisation and month. Current-month bills are netted against late fees and adjustments into
 * #Current. Bills due earlier are included when they are unpaid, were received on or after the
 * period start, or have income since then. Each of these is rebuilt into a balance per bill,
 * summed into #tempLast, and split by due month into #tempLastPeriod. Adjustments booked inside
 * the period go into #AdjustLast and #AdjustLastPeriod. The sets are joined on organisation,
 * customer, house, charge item, collection type and currency, then written to year-suffixed
 * summary and detail tables after that period's rows are deleted.
 */
using System;
using System.Text;

using Jallevex.Runtime.BusiLogic;
using Jallevex.DAL;
using Jallevex.BusinessObject;
using System.Data.SqlClient;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    ///  计算未出帐的收费单基础表
    /// </summary>
    public partial class CalcTollBaseRptData : RuntimeBusiLogic
    {

        /// <summary>
        /// 取得未出帐的收费单的sql
        /// </summary>
        public string GetNoTransSql(int OrgID,int Year, int Period)
        {
            // The whole batch is built as one string and must run in a single session, because
            // every later step reads the # temp tables made by earlier steps. The final DROP list
            // also assumes each of those tables was created.
            StringBuilder sb = new StringBuilder();
            // The period runs from the first day of Period up to, but not including, the first day
            // of the next month. AddMonths rolls the year, so Period 12 ends on the first day of
            // January of Year+1. Year and Period must form a valid date, otherwise the DateTime
            // constructor throws before any SQL is built.
            sb.AppendLine(string.Format(@"
DECLARE @CurBeginDate DATETIME
DECLARE @CurEndDate DATETIME
DECLARE @OrgID INT 
DECLARE @year INT
DECLARE @month INT
SELECT @CurBeginDate='{0}'
 SELECT @CurEndDate='{1}'
SELECT @OrgID={2}
SELECT @year={3}
SELECT @month={4}
", new DateTime(Year,Period,1).ToString("yyyyMMdd"), new DateTime(Year, Period, 1).AddMonths(1).ToString("yyyyMMdd"), OrgID, Year, Period));

            // This step totals bills due in the current month, across general, meter and temporary
            // bills, that are not yet posted (isTrans=0). Rows are grouped per customer, house,
            // charge item, collection type and currency. Temporary bills have no collection type
            // of their own, so they use 0, and every later join on TollGetTypeID depends on that
            // same 0. TimeType is a constant 0 that exists only to serve as a join key. Tax is
            // taken back out of a tax-inclusive figure: for a late fee of 106 at rate 6,
            // 106*0.06/1.06 gives 6.00 after ROUND(...,2). The Stop* columns repeat each amount
            // only where IsStopFee=1 and are 0 otherwise, so each one is a subset of its
            // unrestricted total.
            sb.AppendLine(string.Format(@"


--当期应收费用单的金额（包括违约金及调整金额）
SELECT t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.TollItemID,t.CurrencyID,MAX(t.ExchangeRate) AS exchangeRate,SUM(t.ActualAmount) AS Amount
,MAX(taxRate) AS TaxRate,SUM(TaxAmount) AS TaxAmount,SUM(t.LateFee) AS LateFee
,SUM(ROUND(t.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS LateFeeTaxAmount
,SUM(t.StopActAmount) AS stopActAmount
,SUM(t.StopTaxAmount) AS stopTaxAmount
,SUM(t.StopLateFee) AS StopLateFee
,SUM(ROUND(t.StopLateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS StopLateFeeTaxAmount

 INTO #tempShouldToll FROM (
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate
,a.ActualAmount,a.TaxRate,a.TaxAmount,CASE WHEN a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS LateFee

,CASE WHEN a.IsStopFee =1 THEN a.ActualAmount ELSE 0 END AS StopActAmount
,CASE WHEN a.IsStopFee =1 THEN a.TaxAmount ELSE 0 END AS StopTaxAmount
,CASE WHEN a.IsStopFee=1 AND a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS StopLateFee

 FROM dbo.jzGeneralToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                         and a.isTrans=0

UNION ALL

SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate,a.ActualAmount,a.TaxRate,a.TaxAmount ,CASE WHEN a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS LateFee


,CASE WHEN a.IsStopFee =1 THEN a.ActualAmount ELSE 0 END AS StopActAmount
,CASE WHEN a.IsStopFee =1 THEN a.TaxAmount ELSE 0 END AS StopTaxAmount
,CASE WHEN a.IsStopFee=1 AND a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS StopLateFee

FROM dbo.jzMeterToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                         and a.isTrans=0


UNION ALL



SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,0 AS TollGetTypeID,a.CurrencyID,a.ExchangeRate,a.ActualAmount,a.TaxRate,a.TaxAmount ,CASE WHEN a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS LateFee

,CASE WHEN a.IsStopFee =1 THEN a.ActualAmount ELSE 0 END AS StopActAmount
,CASE WHEN a.IsStopFee =1 THEN a.TaxAmount ELSE 0 END AS StopTaxAmount
,CASE WHEN a.IsStopFee=1 AND a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS StopLateFee

FROM dbo.jzTempToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
  and a.isTrans=0
                                   ) t
                                   GROUP BY t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.CurrencyID,t.TollItemID
                                    
                            

"));
            // This step collects principal adjustments (IsAmount=1) recorded on or after the
            // period end against this month's bills. The net change per bill is SUM(After-Before).
            // The LEFT JOIN combined with v.TollID>0 keeps only bills that have such an
            // adjustment. The step's total is later subtracted from the bill amount, which puts
            // the amount back to its value at period end. For example, a bill now at 900 after a
            // -100 adjustment made next month reports 900-(-100)=1000.
            sb.AppendLine(string.Format(@"
       
                           --当期费用单的以后期间优惠本金        
 SELECT t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.TollItemID,t.CurrencyID,MAX(t.ExchangeRate) AS exchangeRate,SUM(t.AdjustAmount) AS Amount
,MAX(taxRate) AS TaxRate,SUM(adjustTaxAmount) AS TaxAmount
,SUM(stopAdjustAmount) AS StopAdjustAmount
,SUM(stopAdjustTaxAmount) AS StopAdjustTaxAmount

 INTO #tempAdjust FROM (                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.AdjustAmount,a.TaxRate,ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS adjustTaxAmount


,CASE WHEN a.IsStopFee =1 THEN v.AdjustAmount ELSE 0 END AS StopAdjustAmount
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopAdjustTaxAmount
 
 

 FROM dbo.jzGeneralToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzGeneralTollAdjust WHERE IsAmount=1 AND IncomeDate>=@CurEndDate GROUP BY TollID )
                                   v ON a.id=v.TollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.TollID>0   and a.isTrans=0
                                   
UNION ALL


                                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.AdjustAmount,a.TaxRate,ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS adjustTaxAmount

,CASE WHEN a.IsStopFee =1 THEN v.AdjustAmount ELSE 0 END AS StopAdjustAmount
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopAdjustTaxAmount
 
 
 FROM dbo.jzMeterToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzMeterTollAdjust WHERE IsAmount=1 AND IncomeDate>=@CurEndDate GROUP BY TollID )
                                   v ON a.id=v.TollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.TollID>0   and a.isTrans=0                                   
                                   
UNION ALL


                                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,0 AS TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.AdjustAmount,a.TaxRate,ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS adjustTaxAmount

,CASE WHEN a.IsStopFee =1 THEN v.AdjustAmount ELSE 0 END AS StopAdjustAmount
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopAdjustTaxAmount
 
 
 FROM dbo.jzTempToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzTempTollAdjust WHERE IsAmount=1 AND IncomeDate>=@CurEndDate GROUP BY TollID )
                                   v ON a.id=v.TollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.TollID>0   and a.isTrans=0
                                   ) t
                                   GROUP BY t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.CurrencyID,t.TollItemID



"));
            // This step collects late-fee adjustments (IsAmount=0) recorded before the period end,
            // for this month's bills that carry late fees (TakeLateFee=1). They are later
            // subtracted from the late fee reported for the period. The temporary-bill branch
            // filters its adjustment rows on Date, whereas the other two branches use IncomeDate.
            sb.AppendLine(string.Format(@"

   --当期费用单的当期优惠违约金        
                SELECT 
                t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.TollItemID,t.CurrencyID,MAX(t.ExchangeRate) AS exchangeRate,SUM(t.AdjustAmount) AS Amount
,MAX(taxRate) AS TaxRate,SUM(adjustTaxAmount) AS TaxAmount
,SUM(StopAdjustAmount) AS StopAdjustAmount,SUM(StopAdjustTaxAmount) AS StopAdjustTaxAmount
                 INTO #tempLateAdjust FROM (                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.AdjustAmount,a.TaxRate,ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS adjustTaxAmount

,CASE WHEN a.IsStopFee =1 THEN v.AdjustAmount ELSE 0 END AS StopAdjustAmount
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopAdjustTaxAmount
 
 
 
 FROM dbo.jzGeneralToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzGeneralTollAdjust WHERE IsAmount=0 AND IncomeDate<@CurEndDate GROUP BY TollID )
                                   v ON a.id=v.TollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.TollID>0 AND a.TakeLateFee=1   and a.isTrans=0
                                   
UNION ALL


                                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.AdjustAmount,a.TaxRate,ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS adjustTaxAmount
,CASE WHEN a.IsStopFee =1 THEN v.AdjustAmount ELSE 0 END AS StopAdjustAmount
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopAdjustTaxAmount
 
 
 FROM dbo.jzMeterToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzMeterTollAdjust WHERE IsAmount=0 AND IncomeDate<@CurEndDate GROUP BY TollID )
                                   v ON a.id=v.TollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.TollID>0 AND a.TakeLateFee=1   and a.isTrans=0
                                   
                                   
UNION ALL


                                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,0 AS TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.AdjustAmount,a.TaxRate,ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS adjustTaxAmount
,CASE WHEN a.IsStopFee =1 THEN v.AdjustAmount ELSE 0 END AS StopAdjustAmount
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.AdjustAmount*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopAdjustTaxAmount

 FROM dbo.jzTempToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzTempTollAdjust WHERE IsAmount=0 AND Date<@CurEndDate GROUP BY TollID )
                                   v ON a.id=v.TollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.TollID>0 AND a.TakeLateFee=1   and a.isTrans=0
                                   ) t
 GROUP BY t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.CurrencyID,t.TollItemID

"));
            // This step takes the late fee charged in this Year and month for each of this month's
            // bills, using MAX(Amount), so only the largest single late-fee record per bill
            // counts, not a sum of records. This block is a plain string with no string.Format, so
            // braces inside it need no doubling. The blocks that do pass through Format would need
            // any literal brace written as {{ or }}.
            sb.AppendLine(@"

              --当期费用单当期产生的违约金        
                SELECT 
                t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.TollItemID,t.CurrencyID,MAX(t.ExchangeRate) AS exchangeRate,SUM(t.LateFee) AS Amount
,MAX(taxRate) AS TaxRate,SUM(t.LateFeeTaxAmount) AS TaxAmount
,SUM(t.StopLateFee) AS StopLateFee,SUM(StopLateFeeTax) AS StopLateFeeTax
                 INTO #tempLateFee FROM (                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.LateFee,a.TaxRate,ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount

,CASE WHEN a.IsStopFee =1 THEN v.LateFee ELSE 0 END AS StopLateFee
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopLateFeeTax
 
 

 FROM dbo.jzGeneralToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT GeneralTollID,MAX(Amount) AS LateFee  FROM dbo.jzGeneralTollLateFee WHERE  [Year]=@Year AND [Month]=@month GROUP BY GeneralTollID )
                                   v ON a.id=v.GeneralTollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.GeneralTollID>0 AND a.TakeLateFee=1   and a.isTrans=0
                                   
UNION ALL


                                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.LateFee,a.TaxRate,ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
,CASE WHEN a.IsStopFee =1 THEN v.LateFee ELSE 0 END AS StopLateFee
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopLateFeeTax
 
 
 FROM dbo.jzMeterToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT MetertollID,MAX(amount) AS LateFee  FROM dbo.jzMeterTollLateFee WHERE  [Year]=@Year AND [Month]=@month GROUP BY MeterTollID )
                                   v ON a.id=v.MeterTollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.MeterTollID>0 AND a.TakeLateFee=1   and a.isTrans=0
                                   
                                   
UNION ALL


                                   
SELECT 0 AS TimeType,h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,0 AS TollGetTypeID,a.CurrencyID,a.ExchangeRate,v.LateFee,a.TaxRate,ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS adjustTaxAmount

,CASE WHEN a.IsStopFee =1 THEN v.LateFee ELSE 0 END AS StopLateFee
,CASE WHEN a.IsStopFee =1 THEN ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) ELSE 0 END AS StopLateFeeTax
 
 
 FROM dbo.jzTempToll  a LEFT JOIN jzCustomer c ON a.CustomerID=c.ID 
                                   LEFT JOIN jzhouse h ON a.HouseID=h.ID
                                   LEFT JOIN (SELECT TempTollID,MAX(Amount) AS LateFee  FROM dbo.jzTempTollLateFee  WHERE  [Year]=@Year AND [Month]=@month GROUP BY TempTollID )
                                   v ON a.id=v.TempTollID
                                   
                                   WHERE h.OrganizationID=@OrgID AND a.ShouldTollDate>=@CurBeginDate AND a.ShouldTollDate<@CurEndDate
                                   AND v.TempTollID>0 AND a.TakeLateFee=1   and a.isTrans=0
                                   ) t
 GROUP BY t.TimeType,t.OrganizationID,t.CustomerID,t.HouseID,t.TollGetTypeID,t.CurrencyID,t.TollItemID
 
 
");
            // This step combines the four current-month sets. The receivable has its built-in late
            // fee removed, the later principal adjustments reversed, this month's late fee added
            // and the late-fee adjustments subtracted. ISNULL turns a missing adjustment or
            // late-fee row into 0, so a bill with no such rows keeps its plain amount. For
            // example, 1000 billed including a late fee of 50, with no adjustments and a current
            // late fee of 30, gives 1000-50-0+30-0=980, of which the late fee is 30. The join to
            // the adjustment and late-fee sets also matches on CustomerID.
            sb.AppendLine(string.Format(@"

SELECT a.TimeType,a.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
,a.TaxRate,a.exchangeRate
,a.Amount-a.LateFee-ISNULL(b.Amount,0)+ISNULL(d.Amount,0) -ISNULL(c.Amount,0) AS Amount --应收金额-违约金+以后期间优惠本金+本期违约金-本期优惠违约金
,a.TaxAmount-a.LateFeeTaxAmount-ISNULL(b.TaxAmount,0)+ISNULL(d.TaxAmount,0)-ISNULL(c.TaxAmount,0) AS TaxAmount
,isNuLL(d.Amount,0)-ISNULL(c.Amount,0) AS LateFeeAmount
,ISNULL(d.TaxAmount,0)-ISNULL(c.TaxAmount,0) AS LateFeeTaxAmount

,a.stopActAmount-a.StopLateFee-ISNULL(b.StopAdjustAmount,0)+ISNULL(d.StopLateFee,0) -ISNULL(c.StopAdjustAmount,0) AS StopAmount
,a.stopTaxAmount-a.StopLateFeeTaxAmount-ISNULL(b.StopAdjustTaxAmount,0)+ISNULL(d.StopLateFeeTax,0)-ISNULL(c.StopAdjustTaxAmount,0) AS StopTaxAmount
,isNuLL(d.StopLateFee,0)-ISNULL(c.StopAdjustAmount,0) AS StopLateFeeAmount
,ISNULL(d.StopLateFeeTax,0)-ISNULL(c.StopAdjustTaxAmount,0) AS StopLateFeeTaxAmount

INTO #Current
 FROM #tempShouldToll a LEFT JOIN #tempAdjust b ON a.TimeType=b.TimeType AND a.OrganizationID=b.OrganizationID AND a.CustomerID=b.CustomerID AND a.HouseID=b.HouseID AND a.CurrencyID=b.CurrencyID  AND a.TollGetTypeID=b.TollGetTypeID AND a.TollItemID =b.TollItemID
                        LEFT JOIN #tempLateAdjust c ON a.TimeType=c.TimeType AND a.OrganizationID=c.OrganizationID AND a.CustomerID=c.CustomerID AND a.HouseID=c.HouseID AND a.CurrencyID=c.CurrencyID  AND a.TollGetTypeID=c.TollGetTypeID AND a.TollItemID =c.TollItemID
                        LEFT JOIN #tempLateFee d  ON a.TimeType=d.TimeType AND a.OrganizationID=d.OrganizationID AND a.CustomerID=d.CustomerID AND a.HouseID=d.HouseID AND a.CurrencyID=d.CurrencyID  AND a.TollGetTypeID=d.TollGetTypeID AND a.TollItemID =d.TollItemID
                       
"));
            // Arrears for temporary bills start from those due before the period and still
            // unposted. Each one's balance is Amount minus Discount, plus principal adjustments
            // since the period start, plus the largest late fee from an earlier month, minus
            // late-fee adjustments before the period start, minus receipts before the period
            // start. For example, 500-20+(-30)+15-0-200 gives 265, and tax is then taken back out
            // of that balance. Missing parts count as 0 through ISNULL. TollGetTypeID is fixed at
            // 0. #tempTempToll sums per key, and #tempTempTollLast also splits by due year and
            // month.
            sb.AppendLine(string.Format(@"


  --以前期间临时欠费单
 SELECT a.ID AS TollID, a.Amount ,a.TaxRate,a.Discount
 ,CASE WHEN a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS LateFee
 
INTO #tempTempLateBase
     FROM dbo.jzTempToll a
         left join (select  distinct TempTollID 
                            from(
                                 SELECT TempTollID from jzCashJnlTempTollItem    where IncomeDate>=@CurBeginDate  and Amount<>0
                                union all
                                select TempTollID from jzBankJnlTempTollItem    where IncomeDate>=@CurBeginDate  and Amount<>0
                                union all
                                select TempTollID from jzPreJnlTempTollItem   where IncomeDate>=@CurBeginDate    and Amount<>0
                                ) v                                
              
) as t on a.Id=t.TempTollID      
      LEFT JOIN jzhouse h ON a.HouseID=h.ID
      WHERE  h.OrganizationID=@OrgID AND  a.ShouldTollDate<@CurBeginDate  
              and ((isnull(t.TempTollID,0)=0 and a.Received=0) 
                           or (isnull(t.TempTollID,0)=0 and a.Received=1 and a.ReceivedDate>=@CurBeginDate)  
                           or isnull(t.TempTollID,0)>0  OR a.Received =0 )   and a.isTrans=0
              
              
                           
                           
 --以前期间欠费单的以后调整金额             
 SELECT b.ID AS TollID,v.AdjustAmount,ROUND(v.AdjustAmount*(b.TaxRate/100.00)/((100+b.TaxRate)/100.00),2) AS adjustTaxAmount
 INTO #tempTempLateAjust
 FROM #tempTempLateBase  a  LEFT JOIN dbo.jzTempToll b ON a.TollID=b.id 
                            
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzTempTollAdjust 
                                   WHERE IsAmount=1 AND IncomeDate>=@CurBeginDate GROUP BY TollID )
                                   v ON a.TollID=v.TollID
                                   
                                   WHERE   v.TollID>0           and b.isTrans=0    
                           
                           
                           
                           
                           
 --以前期间欠费单的以前调整违约金额             
 SELECT b.ID AS TollID,v.AdjustAmount,ROUND(v.AdjustAmount*(b.TaxRate/100.00)/((100+b.TaxRate)/100.00),2) AS adjustTaxAmount
 INTO #tempTempLateFeeAjust
 FROM #tempTempLateBase  a  LEFT JOIN dbo.jzTempToll b ON a.TollID=b.id 
                            
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzTempTollAdjust 
                                   WHERE IsAmount=0 AND IncomeDate<@CurBeginDate GROUP BY TollID )
                                   v ON a.TollID=v.TollID
                                   
                                   WHERE          v.TollID>0      and b.isTrans=0          
                           
                           

              --以前期间费用单当期的违约金        
             
SELECT  a.TollID ,v.LateFee,ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
 INTO #empTempLateFeeCalc
 FROM #tempTempLateBase  a  LEFT JOIN dbo.jzTempToll b ON a.TollID=b.ID
   LEFT JOIN (SELECT TempTollID,MAX(Amount) AS LateFee  FROM dbo.jzTempTollLateFee WHERE  [Year]*12 +[Month]<@Year*12+@month GROUP BY TempTollID )
                                   v ON a.TollID=v.TempTollID
                                   
                                   WHERE 
                                   v.TempTollID>0 AND b.TakeLateFee=1   and b.isTrans=0
                                   
                                   
                                   
                                   
                                                           
 --以前期间欠费单的以前收款金额
 SELECT  a.TollID AS TollID,SUM(v.Amount) AS Amount,SUM(v.TaxAmount) AS TaxAmount,SUM(v.LateFee) AS LateFee,SUM(v.LateFeeTax) AS LateFeeTax
INTO #tempTempLateRec
       
                            FROM #tempTempLateBase a LEFT JOIN 
                            (
                                 SELECT TempTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzCashJnlTempTollItem   
                                 t  LEFT join dbo.jzTempToll g ON t.TempTollID=g.id where IncomeDate<@CurBeginDate   and t.Amount<>0
                                union all
                                select TempTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzBankJnlTempTollItem   
                                 t  LEFT join jzTempToll g ON t.TempTollID=g.id WHERE IncomeDate<@CurBeginDate  and t.Amount<>0
                                union all
                                select TempTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzPreJnlTempTollItem
                                 t  LEFT join jzTempToll g ON t.TempTollID=g.id where IncomeDate<@CurBeginDate    and t.Amount<>0
                                ) v         ON a.TollID=v.TempTollID      WHERE v.TempTollID>0                 
                                GROUP BY a.TollID
                                
                                
                                
                                
              
           SELECT h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,0 AS TollGetTypeID,a.CurrencyID
,MAX(a.TaxRate) AS TaxRate,MAX(a.exchangeRate) AS exchangeRate ,SUM(t.TollAmount) AS TollAmount, SUM(t.TollTaxAmount) AS TollTaxAmount
,SUM(t.LateFeeAmount) AS LateFeeAmount,SUM(t.LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollAmount ELSE 0 END) AS StopTollAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollTaxAmount ELSE 0 END ) AS StopTollTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.LateFeeAmount ELSE 0 END) AS StopLateFeeAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.lateFeeTaxAmount ELSE 0 END ) AS StopLateFeeTaxAmount
INTO #tempTempToll 
 FROM (   
  SELECT a.TollID,a.TaxRate,a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0) AS TollAmount
  ,ROUND((a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS TollTaxAmount
  ,ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0) AS LateFeeAmount
  ,ROUND((ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
  FROM #tempTempLateBase a LEFT JOIN #tempTempLateRec b ON a.TollID=b.TollID
          LEFT JOIN #tempTempLateAjust c ON a.TollID=c.TollID
          LEFT JOIN #tempTempLateFeeAjust d ON a.TollID=d.TollID
          LEFT JOIN #empTempLateFeeCalc e ON a.TollID=e.TollID
        ) t 
          LEFT JOIN dbo.jzTempToll a ON t.TollID=a.ID
          LEFT JOIN jzHouse h ON a.HouseID=h.ID
          GROUP BY h.OrganizationID,a.HouseID,a.CustomerID,a.TollItemID,a.CurrencyID
                                   
                                   
                                   
                                 
                 SELECT h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,0 AS TollGetTypeID,a.CurrencyID
                 ,YEAR(a.ShouldTollDate) AS Fyear,MONTH(a.ShouldTollDate) AS Fperiod
,MAX(a.TaxRate) AS TaxRate,MAX(a.exchangeRate) AS exchangeRate ,SUM(t.TollAmount) AS TollAmount, SUM(t.TollTaxAmount) AS TollTaxAmount
,SUM(t.LateFeeAmount) AS LateFeeAmount,SUM(t.LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollAmount ELSE 0 END) AS StopTollAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollTaxAmount ELSE 0 END ) AS StopTollTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.LateFeeAmount ELSE 0 END) AS StopLateFeeAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.lateFeeTaxAmount ELSE 0 END ) AS StopLateFeeTaxAmount
INTO #tempTempTollLast
 FROM (   
  SELECT a.TollID,a.TaxRate,a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0) AS TollAmount
  ,ROUND((a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS TollTaxAmount
  ,ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0) AS LateFeeAmount
  ,ROUND((ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
  FROM #tempTempLateBase a LEFT JOIN #tempTempLateRec b ON a.TollID=b.TollID
          LEFT JOIN #tempTempLateAjust c ON a.TollID=c.TollID
          LEFT JOIN #tempTempLateFeeAjust d ON a.TollID=d.TollID
          LEFT JOIN #empTempLateFeeCalc e ON a.TollID=e.TollID
        ) t 
          LEFT JOIN dbo.jzTempToll a ON t.TollID=a.ID
          LEFT JOIN jzHouse h ON a.HouseID=h.ID
          GROUP BY h.OrganizationID,a.HouseID,a.CustomerID,a.TollItemID,a.CurrencyID
                        ,YEAR(a.ShouldTollDate) ,MONTH(a.ShouldTollDate)            
                                            
                      
                                

"));
            // Arrears for meter bills use the same rules and formula as the temporary-bill block
            // above. Meter bills keep their own TollGetTypeID instead of 0. The column order of
            // #tempMeterToll and #tempMeterTollLast must stay the same as their general and
            // temporary counterparts, because they are combined later with SELECT * UNION ALL,
            // which matches columns by position.
            sb.AppendLine(string.Format(@"
     
                      
 --以前期间欠费单
 SELECT a.ID AS TollID, a.Amount ,a.TaxRate,a.Discount
 ,CASE WHEN a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS LateFee
 
INTO #tempMeterLateBase
     FROM jzMeterToll a
         left join (select  distinct MeterTollID 
                            from(
                                 SELECT MeterTollID from jzCashJnlMeterTollItem    where IncomeDate>=@CurBeginDate  and Amount<>0
                                union all
                                select MeterTollID from jzBankJnlMeterTollItem    where IncomeDate>=@CurBeginDate  and Amount<>0
                                union all
                                select MeterTollID from jzPreJnlMeterTollItem   where IncomeDate>=@CurBeginDate    and Amount<>0
                                ) v                                
              
) as t on a.Id=t.MeterTollID      
      LEFT JOIN jzhouse h ON a.HouseID=h.ID
      WHERE  h.OrganizationID=@OrgID AND  a.ShouldTollDate<@CurBeginDate  
              and ((isnull(t.MeterTollID,0)=0 and a.Received=0) 
                           or (isnull(t.MeterTollID,0)=0 and a.Received=1 and a.ReceivedDate>=@CurBeginDate)  
                           or isnull(t.MeterTollID,0)>0  OR a.Received =0 ) 
  and a.isTrans=0
              
              
                           
                           
 --以前期间欠费单的以后调整金额             
 SELECT b.ID AS TollID,v.AdjustAmount,ROUND(v.AdjustAmount*(b.TaxRate/100.00)/((100+b.TaxRate)/100.00),2) AS adjustTaxAmount
 INTO #tempMeterLateAjust
 FROM #tempMeterLateBase  a  LEFT JOIN dbo.jzMeterToll b ON a.TollID=b.id 
                            
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzMeterTollAdjust 
                                   WHERE IsAmount=1 AND IncomeDate>=@CurBeginDate GROUP BY TollID )
                                   v ON a.TollID=v.TollID
                                   
                                   WHERE   v.TollID>0            and b.isTrans=0    
                           
                           
                           
                           
                           
 --以前期间欠费单的以前调整违约金额             
 SELECT b.ID AS TollID,v.AdjustAmount,ROUND(v.AdjustAmount*(b.TaxRate/100.00)/((100+b.TaxRate)/100.00),2) AS adjustTaxAmount
 INTO #tempMeterLateFeeAjust
 FROM #tempMeterLateBase  a  LEFT JOIN dbo.jzMeterToll b ON a.TollID=b.id 
                            
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzMeterTollAdjust 
                                   WHERE IsAmount=0 AND IncomeDate<@CurBeginDate GROUP BY TollID )
                                   v ON a.TollID=v.TollID
                                   
                                   WHERE      v.TollID>0     and b.isTrans=0          
                           
                           

              --以前期间费用单当期的违约金        
             
SELECT  a.TollID ,v.LateFee,ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
 INTO #empMeterLateFeeCalc
 FROM #tempMeterLateBase  a  LEFT JOIN dbo.jzMeterToll b ON a.TollID=b.ID
   LEFT JOIN (SELECT MeterTollID,MAX(Amount) AS LateFee  FROM dbo.jzMeterTollLateFee WHERE  [Year]*12 +[Month]<@Year*12+@month GROUP BY MeterTollID )
                                   v ON a.TollID=v.MeterTollID
                                   
                                   WHERE 
                                   v.MeterTollID>0 AND b.TakeLateFee=1   and b.isTrans=0
                                   
                                   
                                   
                                   
                                                           
 --以前期间欠费单的以前收款金额
 SELECT  a.TollID AS TollID,SUM(v.Amount) AS Amount,SUM(v.TaxAmount) AS TaxAmount,SUM(v.LateFee) AS LateFee,SUM(v.LateFeeTax) AS LateFeeTax
INTO #tempMeterLateRec
       
                            FROM #tempMeterLateBase a LEFT JOIN 
                            (
                                 SELECT MeterTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzCashJnlMeterTollItem   
                                 t  LEFT join dbo.jzMeterToll g ON t.MeterTollID=g.id where IncomeDate<@CurBeginDate   and t.Amount<>0
                                union all
                                select MeterTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzBankJnlMeterTollItem   
                                 t  LEFT join jzMeterToll g ON t.MeterTollID=g.id WHERE IncomeDate<@CurBeginDate  and t.Amount<>0
                                union all
                                select MeterTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzPreJnlMeterTollItem
                                 t  LEFT join jzMeterToll g ON t.MeterTollID=g.id where IncomeDate<@CurBeginDate    and t.Amount<>0
                                ) v         ON a.TollID=v.MeterTollID      WHERE v.MeterTollID>0                 
                                GROUP BY a.TollID
                                
                                
                                
                                
              
           SELECT h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
,MAX(a.TaxRate) AS TaxRate,MAX(a.exchangeRate) AS exchangeRate ,SUM(t.TollAmount) AS TollAmount, SUM(t.TollTaxAmount) AS TollTaxAmount
,SUM(t.LateFeeAmount) AS LateFeeAmount,SUM(t.LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollAmount ELSE 0 END) AS StopTollAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollTaxAmount ELSE 0 END ) AS StopTollTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.LateFeeAmount ELSE 0 END) AS StopLateFeeAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.lateFeeTaxAmount ELSE 0 END ) AS StopLateFeeTaxAmount
INTO #tempMeterToll 
 FROM (   
  SELECT a.TollID,a.TaxRate,a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0) AS TollAmount
  ,ROUND((a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS TollTaxAmount
  ,ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0) AS LateFeeAmount
  ,ROUND((ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
  FROM #tempMeterLateBase a LEFT JOIN #tempMeterLateRec b ON a.TollID=b.TollID
          LEFT JOIN #tempMeterLateAjust c ON a.TollID=c.TollID
          LEFT JOIN #tempMeterLateFeeAjust d ON a.TollID=d.TollID
          LEFT JOIN #empMeterLateFeeCalc e ON a.TollID=e.TollID
        ) t 
          LEFT JOIN dbo.jzMeterToll a ON t.TollID=a.ID
          LEFT JOIN jzHouse h ON a.HouseID=h.ID
          GROUP BY h.OrganizationID,a.HouseID,a.CustomerID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
                                   
                                   
        SELECT h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
        ,YEAR(a.ShouldTollDate) AS Fyear,MONTH(a.ShouldTollDate) AS Fperiod
,MAX(a.TaxRate) AS TaxRate,MAX(a.exchangeRate) AS exchangeRate ,SUM(t.TollAmount) AS TollAmount, SUM(t.TollTaxAmount) AS TollTaxAmount
,SUM(t.LateFeeAmount) AS LateFeeAmount,SUM(t.LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollAmount ELSE 0 END) AS StopTollAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollTaxAmount ELSE 0 END ) AS StopTollTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.LateFeeAmount ELSE 0 END) AS StopLateFeeAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.lateFeeTaxAmount ELSE 0 END ) AS StopLateFeeTaxAmount
INTO #tempMeterTollLast 
 FROM (   
  SELECT a.TollID,a.TaxRate,a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0) AS TollAmount
  ,ROUND((a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS TollTaxAmount
  ,ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0) AS LateFeeAmount
  ,ROUND((ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
  FROM #tempMeterLateBase a LEFT JOIN #tempMeterLateRec b ON a.TollID=b.TollID
          LEFT JOIN #tempMeterLateAjust c ON a.TollID=c.TollID
          LEFT JOIN #tempMeterLateFeeAjust d ON a.TollID=d.TollID
          LEFT JOIN #empMeterLateFeeCalc e ON a.TollID=e.TollID
        ) t 
          LEFT JOIN dbo.jzMeterToll a ON t.TollID=a.ID
          LEFT JOIN jzHouse h ON a.HouseID=h.ID
          GROUP BY h.OrganizationID,a.HouseID,a.CustomerID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
                           ,YEAR(a.ShouldTollDate) ,MONTH(a.ShouldTollDate)          
                                                               
                              
"));
            // Arrears for general bills use the same open-bill test and balance formula as the
            // meter and temporary blocks. Here the late-fee adjustment set does not filter on
            // isTrans, and the earlier late-fee set checks only TakeLateFee. The base set already
            // holds only bills with isTrans=0, so every joined row still belongs to an unposted
            // bill.
            sb.AppendLine(string.Format(@"

                                         
 --以前期间欠费单
 SELECT a.ID AS TollID, a.Amount ,a.TaxRate,a.Discount
 ,CASE WHEN a.TakeLateFee=1 THEN a.LateFee ELSE 0 END AS LateFee
 
INTO #tempGeneralLateBase
     FROM jzGeneralToll a
         left join (select  distinct GeneralTollID 
                            from(
                                 SELECT GeneralTollID from jzCashJnlGeneralTollItem    where IncomeDate>=@CurBeginDate  and Amount<>0
                                union all
                                select GeneralTollID from jzBankJnlGeneralTollItem    where IncomeDate>=@CurBeginDate  and Amount<>0
                                union all
                                select GeneralTollID from jzPreJnlGeneralTollItem   where IncomeDate>=@CurBeginDate    and Amount<>0
                                ) v                                
              
) as t on a.Id=t.GeneralTollID      
      LEFT JOIN jzhouse h ON a.HouseID=h.ID
      WHERE  h.OrganizationID=@OrgID AND  a.ShouldTollDate<@CurBeginDate  
              and ((isnull(t.GeneralTollID,0)=0 and a.Received=0) 
                           or (isnull(t.GeneralTollID,0)=0 and a.Received=1 and a.ReceivedDate>=@CurBeginDate)  
                           or isnull(t.GeneralTollID,0)>0  OR a.Received =0 )   and a.isTrans=0
              
              
                           
                           
 --以前期间欠费单的以后调整金额             
 SELECT b.ID AS TollID,v.AdjustAmount,ROUND(v.AdjustAmount*(b.TaxRate/100.00)/((100+b.TaxRate)/100.00),2) AS adjustTaxAmount
 INTO #tempGeneralLateAjust
 FROM #tempGeneralLateBase  a  LEFT JOIN dbo.jzGeneralToll b ON a.TollID=b.id 
                            
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzGeneralTollAdjust 
                                   WHERE IsAmount=1 AND IncomeDate>=@CurBeginDate GROUP BY TollID )
                                   v ON a.TollID=v.TollID
                                   
                                   WHERE   v.TollID>0      and b.isTrans=0         
                           
                           
                           
                           
                           
 --以前期间欠费单的以前调整违约金额             
 SELECT b.ID AS TollID,v.AdjustAmount,ROUND(v.AdjustAmount*(b.TaxRate/100.00)/((100+b.TaxRate)/100.00),2) AS adjustTaxAmount
 INTO #tempGeneralLateFeeAjust
 FROM #tempGeneralLateBase  a  LEFT JOIN dbo.jzGeneralToll b ON a.TollID=b.id 
                            
                                   LEFT JOIN (SELECT TollID,SUM(After-Before) AS AdjustAmount  FROM dbo.jzGeneralTollAdjust 
                                   WHERE IsAmount=0 AND IncomeDate<@CurBeginDate GROUP BY TollID )
                                   v ON a.TollID=v.TollID
                                   
                                   WHERE                                      v.TollID>0             
                           
                           

              --以前期间费用单当期的违约金        
             
SELECT  a.TollID ,v.LateFee,ROUND(v.LateFee*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
 INTO #empgeneralLateFeeCalc
 FROM #tempGeneralLateBase  a  LEFT JOIN dbo.jzGeneralToll b ON a.TollID=b.ID
   LEFT JOIN (SELECT GeneralTollID,MAX(Amount) AS LateFee  FROM dbo.jzGeneralTollLateFee WHERE  [Year]*12 +[Month]<@Year*12+@month GROUP BY GeneralTollID )
                                   v ON a.TollID=v.GeneralTollID
                                   
                                   WHERE 
                                   v.GeneralTollID>0 AND b.TakeLateFee=1
                                   
                                   
                                   
                                   
                                                           
 --以前期间欠费单的以前收款金额
 SELECT  a.TollID AS TollID,SUM(v.Amount) AS Amount,SUM(v.TaxAmount) AS TaxAmount,SUM(v.LateFee) AS LateFee,SUM(v.LateFeeTax) AS LateFeeTax
INTO #tempGeneralLateRec
       
                            FROM #tempGeneralLateBase a LEFT JOIN 
                            (
                                 SELECT GeneralTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzCashJnlGeneralTollItem   
                                 t  LEFT join jzgeneraltoll g ON t.GeneralTollID=g.id where IncomeDate<@CurBeginDate   and t.Amount<>0
                                union all
                                select GeneralTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzBankJnlGeneralTollItem   
                                 t  LEFT join jzgeneraltoll g ON t.GeneralTollID=g.id WHERE IncomeDate<@CurBeginDate  and t.Amount<>0
                                union all
                                select GeneralTollID,t.Amount,t.TaxAmount,t.LateFee,round(t.LateFee*(g.TaxRate/100.00)/((100+g.TaxRate)/100.00),2)  AS LateFeeTax from jzPreJnlGeneralTollItem
                                 t  LEFT join jzgeneraltoll g ON t.GeneralTollID=g.id where IncomeDate<@CurBeginDate    and t.Amount<>0
                                ) v         ON a.TollID=v.GeneralTollID      WHERE v.GeneralTollID>0                 
                                GROUP BY a.TollID
                                
                                
                                
                                
              
           SELECT h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
,MAX(a.TaxRate) AS TaxRate,MAX(a.exchangeRate) AS exchangeRate ,SUM(t.TollAmount) AS TollAmount, SUM(t.TollTaxAmount) AS TollTaxAmount
,SUM(t.LateFeeAmount) AS LateFeeAmount,SUM(t.LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollAmount ELSE 0 END) AS StopTollAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollTaxAmount ELSE 0 END ) AS StopTollTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.LateFeeAmount ELSE 0 END) AS StopLateFeeAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.lateFeeTaxAmount ELSE 0 END ) AS StopLateFeeTaxAmount

INTO #tempGeneralToll 
 FROM (   
  SELECT a.TollID,a.TaxRate
  ,a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)
  +ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0) AS TollAmount
  ,ROUND((a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS TollTaxAmount
  ,ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0) AS LateFeeAmount
  ,ROUND((ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
  FROM #tempGeneralLateBase a LEFT JOIN #tempGeneralLateRec b ON a.TollID=b.TollID
          LEFT JOIN #tempGeneralLateAjust c ON a.TollID=c.TollID
          LEFT JOIN #tempGeneralLateFeeAjust d ON a.TollID=d.TollID
          LEFT JOIN #empgeneralLateFeeCalc e ON a.TollID=e.TollID
        ) t 
          LEFT JOIN dbo.jzGeneralToll a ON t.TollID=a.ID
          LEFT JOIN jzHouse h ON a.HouseID=h.ID
          GROUP BY h.OrganizationID,a.HouseID,a.CustomerID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
                                   
                                   
                                   
                                   
                                     SELECT h.OrganizationID,a.CustomerID,a.HouseID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
                                     ,YEAR(a.ShouldTollDate) AS FYear,MONTH(a.ShouldTollDate) AS FPeriod
,MAX(a.TaxRate) AS TaxRate,MAX(a.exchangeRate) AS exchangeRate ,SUM(t.TollAmount) AS TollAmount
, SUM(t.TollTaxAmount) AS TollTaxAmount
,SUM(t.LateFeeAmount) AS LateFeeAmount,SUM(t.LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollAmount ELSE 0 END) AS StopTollAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.TollTaxAmount ELSE 0 END ) AS StopTollTaxAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.LateFeeAmount ELSE 0 END) AS StopLateFeeAmount
,SUM(CASE WHEN a.IsStopFee=1 THEN t.lateFeeTaxAmount ELSE 0 END ) AS StopLateFeeTaxAmount
INTO #tempGeneralTollLast 
 FROM (   
  SELECT a.TollID,a.TaxRate
  ,a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)
  +ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0) AS TollAmount
  ,ROUND((a.Amount- a.Discount+ISNULL(c.AdjustAmount,0)+ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.Amount,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS TollTaxAmount
  ,ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0) AS LateFeeAmount
  ,ROUND((ISNULL(e.LateFee,0)-ISNULL(d.AdjustAmount,0)-ISNULL(b.LateFee,0))*(a.TaxRate/100.00)/((100+a.TaxRate)/100.00),2) AS LateFeeTaxAmount
  FROM #tempGeneralLateBase a LEFT JOIN #tempGeneralLateRec b ON a.TollID=b.TollID
          LEFT JOIN #tempGeneralLateAjust c ON a.TollID=c.TollID
          LEFT JOIN #tempGeneralLateFeeAjust d ON a.TollID=d.TollID
          LEFT JOIN #empgeneralLateFeeCalc e ON a.TollID=e.TollID
        ) t 
          LEFT JOIN dbo.jzGeneralToll a ON t.TollID=a.ID
          LEFT JOIN jzHouse h ON a.HouseID=h.ID
          GROUP BY h.OrganizationID,a.HouseID,a.CustomerID,a.TollItemID,a.TollGetTypeID,a.CurrencyID
                                 ,YEAR(a.ShouldTollDate),MONTH(a.ShouldTollDate)
                      
                      

"));
            // This step merges the three arrears sources. #tempLastPeriod keeps one row per
            // original due year and month for the detail report, and #tempLast collapses those
            // rows per key for the yearly summary. Because the tables are combined with SELECT *,
            // the column order of the General, Meter and Temp tables must match exactly, or values
            // land in the wrong columns without any error.
            sb.AppendLine(string.Format(@"

       SELECT OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID,Fyear,FPeriod
,MAX(TaxRate) AS TaxRate,MAX(exchangeRate) AS exchangeRate ,SUM(TollAmount) AS TollAmount, SUM(TollTaxAmount) AS TollTaxAmount
,SUM(LateFeeAmount) AS LateFeeAmount,SUM(LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(StopTollAmount) AS StopTollAmount
,SUM(StopTollTaxAmount ) AS StopTollTaxAmount
,SUM(StopLateFeeAmount) AS StopLateFeeAmount
,SUM(StopLateFeeTaxAmount ) AS StopLateFeeTaxAmount
INTO #tempLastPeriod
       FROM (
     SELECT * FROM #tempGeneralTollLast
     UNION ALL 
     SELECT * FROM #tempMeterTollLast
     UNION ALL
     
     SELECT * FROM #tempTempTollLast  
       
       
       
       ) t
       GROUP BY  OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID,FYear,FPeriod
       
       
       
       
       
                 
       SELECT OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
,MAX(TaxRate) AS TaxRate,MAX(exchangeRate) AS exchangeRate ,SUM(TollAmount) AS TollAmount, SUM(TollTaxAmount) AS TollTaxAmount
,SUM(LateFeeAmount) AS LateFeeAmount,SUM(LateFeeTaxAmount) AS LateFeeTaxAmount
,SUM(StopTollAmount) AS StopTollAmount
,SUM(StopTollTaxAmount ) AS StopTollTaxAmount
,SUM(StopLateFeeAmount) AS StopLateFeeAmount
,SUM(StopLateFeeTaxAmount ) AS StopLateFeeTaxAmount
INTO #tempLast
       FROM (
     SELECT * FROM #tempGeneralToll
     UNION ALL 
     SELECT * FROM #tempMeterToll
     UNION ALL
     
     SELECT * FROM #tempTempToll  
       
       
       
       ) t
       GROUP BY  OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
       

               
               
"));
            // This step gathers adjustments recorded inside the period, for bills of this
            // organisation that are not posted. An adjustment made in the same month as the bill's
            // due month counts as "This". One made in a later month counts as "Last". For example,
            // a bill due in month 3 and adjusted in month 5 gives 5 > 3, so it is Last. An
            // adjustment dated before the bill's due month falls into neither bucket. IsAmount=1
            // separates principal adjustments from late-fee adjustments (IsAmount=0). The
            // temporary-bill sets group without a collection type and use 0 so that their keys
            // line up with the other two sources. The *Last sets are split by due year and month
            // for the detail report. Tax is extracted per grouped row before summing, so a total
            // can differ by a cent from the tax on the summed amount.
            sb.AppendLine(string.Format(@"


 SELECT h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
,MAX(b.TaxRate) AS TaxRate,MAX(b.exchangeRate) AS exchangeRate 
 ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) = YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1 
             THEN a.After-a.Before ELSE 0 END) AS ThisDiscount
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1
             THEN a.After-a.Before ELSE 0 END)  AS LastDiscount
   ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) = YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0 
             THEN a.After-a.Before ELSE 0 END) AS ThisLateFeeDiscount
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0
             THEN a.After-a.Before ELSE 0 END) AS LastLateFeeDiscount           
             INTO #tempGadjust
  FROM dbo.jzGeneralTollAdjust a LEFT JOIN jzgeneraltoll b ON a.TollID=b.ID
                                 LEFT JOIN jzhouse h ON b.HouseID=h.id
          WHERE  a.IncomeDate>=@CurBeginDate AND a.IncomeDate<@CurEndDate AND h.OrganizationID=@OrgID
  and b.isTrans=0
          GROUP BY h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
          
          
          
          
          
 SELECT h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
,MAX(b.TaxRate) AS TaxRate,MAX(b.exchangeRate) AS exchangeRate 
 
  ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) = YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1 
             THEN a.After-a.Before ELSE 0 END) AS ThisDiscount
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1
             THEN a.After-a.Before ELSE 0 END) AS LastDiscount
   ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) = YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0 
             THEN a.After-a.Before ELSE 0 END) AS ThisLateFeeDiscount
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0
             THEN a.After-a.Before ELSE 0 END) AS LastLateFeeDiscount   
             INTO #TempMadjust
  FROM dbo.jzMeterTollAdjust a LEFT JOIN dbo.jzMeterToll b ON a.TollID=b.ID
                                 LEFT JOIN jzhouse h ON b.HouseID=h.id
          WHERE  a.IncomeDate>=@CurBeginDate AND a.IncomeDate<@CurEndDate  AND h.OrganizationID=@OrgID
  and b.isTrans=0
            GROUP BY h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
          
          
 SELECT h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,0 AS TollGetTypeID,b.CurrencyID
,MAX(b.TaxRate) AS TaxRate,MAX(b.exchangeRate) AS exchangeRate 
 
  ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) = YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1 
             THEN a.After-a.Before ELSE 0 END) AS ThisDiscount
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1
             THEN a.After-a.Before ELSE 0 END) AS LastDiscount
   ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) = YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0 
             THEN a.After-a.Before ELSE 0 END) AS ThisLateFeeDiscount
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0
             THEN a.After-a.Before ELSE 0 END) AS LastLateFeeDiscount   
             INTO #tempTadjust
  FROM dbo.jzTempTollAdjust a LEFT JOIN dbo.jzTempToll b ON a.TollID=b.ID
                                 LEFT JOIN jzhouse h ON b.HouseID=h.id
          WHERE  a.IncomeDate>=@CurBeginDate AND a.IncomeDate<@CurEndDate  AND h.OrganizationID=@OrgID
  and b.isTrans=0
          GROUP BY h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.CurrencyID
          
          
          
          
 SELECT h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
,MAX(b.TaxRate) AS TaxRate,MAX(b.exchangeRate) AS exchangeRate 
 ,YEAR(b.ShouldTollDate) AS FYear,MONTH(b.ShouldTollDate) AS Fperiod
   ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1
             THEN a.After-a.Before ELSE 0 END)  AS LastDiscount
  ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0
             THEN a.After-a.Before ELSE 0 END) AS LastLateFeeDiscount           
             INTO #tempGadjustLast
  FROM dbo.jzGeneralTollAdjust a LEFT JOIN jzgeneraltoll b ON a.TollID=b.ID
                                 LEFT JOIN jzhouse h ON b.HouseID=h.id
          WHERE  a.IncomeDate>=@CurBeginDate AND a.IncomeDate<@CurEndDate 
          AND b.ShouldTollDate<@CurBeginDate
          AND h.OrganizationID=@OrgID   and b.isTrans=0
          GROUP BY h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
             ,YEAR(b.ShouldTollDate) ,MONTH(b.ShouldTollDate) 
          
          
 SELECT h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
,MAX(b.TaxRate) AS TaxRate,MAX(b.exchangeRate) AS exchangeRate 
  ,YEAR(b.ShouldTollDate) AS FYear,MONTH(b.ShouldTollDate) AS Fperiod
  
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1
             THEN a.After-a.Before ELSE 0 END) AS LastDiscount

             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0
             THEN a.After-a.Before ELSE 0 END) AS LastLateFeeDiscount   
             INTO #TempMadjustLast
  FROM dbo.jzMeterTollAdjust a LEFT JOIN dbo.jzMeterToll b ON a.TollID=b.ID
                                 LEFT JOIN jzhouse h ON b.HouseID=h.id
          WHERE  a.IncomeDate>=@CurBeginDate AND a.IncomeDate<@CurEndDate  AND h.OrganizationID=@OrgID
  and b.isTrans=0
            GROUP BY h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.TollGetTypeID,b.CurrencyID
                   ,YEAR(b.ShouldTollDate) ,MONTH(b.ShouldTollDate) 
          
 SELECT h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,0 AS TollGetTypeID,b.CurrencyID
,MAX(b.TaxRate) AS TaxRate,MAX(b.exchangeRate) AS exchangeRate 
 ,YEAR(b.ShouldTollDate) AS FYear,MONTH(b.ShouldTollDate) AS FPeriod
   
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=1
             THEN a.After-a.Before ELSE 0 END) AS LastDiscount
   
             ,SUM(CASE WHEN YEAR(a.IncomeDate)*12+MONTH(a.IncomeDate) > YEAR(b.ShouldTollDate)*12+MONTH(b.ShouldTollDate) 
             AND a.IsAmount=0
             THEN a.After-a.Before ELSE 0 END) AS LastLateFeeDiscount   
             INTO #tempTadjustLast
  FROM dbo.jzTempTollAdjust a LEFT JOIN dbo.jzTempToll b ON a.TollID=b.ID
                                 LEFT JOIN jzhouse h ON b.HouseID=h.id
          WHERE  a.IncomeDate>=@CurBeginDate AND a.IncomeDate<@CurEndDate  
          AND b.ShouldTollDate<@CurBeginDate
          AND h.OrganizationID=@OrgID
  and b.isTrans=0
          GROUP BY h.OrganizationID,b.CustomerID,b.HouseID,b.TollItemID,b.CurrencyID
           ,YEAR(b.ShouldTollDate) ,MONTH(b.ShouldTollDate) 
           
           
           
           SELECT OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
,MAX(TaxRate) AS TaxRate,MAX(exchangeRate) AS exchangeRate 
,SUM(t.ThisDiscount) AS ThisDiscount
,SUM(t.ThisLateFeeDiscount) AS ThisLateFeeDiscount
 ,SUM(LastDiscount)  AS LastDiscount
  ,SUM(LastLateFeeDiscount) AS LastLateFeeDiscount 
    ,SUM(ROUND(t.ThisDiscount*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS ThisDiscountTax
  ,SUM(ROUND(t.ThisLateFeeDiscount*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS ThisLateFeeDiscountTax
  
   ,SUM(ROUND(t.LastDiscount*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS LastDiscountTax
  ,SUM(ROUND(t.LastLateFeeDiscount*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS LastLateFeeDiscountTax
  INTO #AdjustLast  
  FROM(
  SELECT * FROM #tempGadjust
  UNION ALL
  
  SELECT * FROM #TempMadjust
  UNION ALL
  
  SELECT * FROM #tempTadjust
  ) t
  GROUP BY OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
  
  
  
  
  
           SELECT OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
,t.FYear,t.Fperiod
,MAX(TaxRate) AS TaxRate,MAX(exchangeRate) AS exchangeRate 
 ,SUM(LastDiscount)  AS LastDiscount
  ,SUM(LastLateFeeDiscount) AS LastLateFeeDiscount 
  
   ,SUM(ROUND(t.LastDiscount*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS LastDiscountTax
  ,SUM(ROUND(t.LastLateFeeDiscount*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)) AS LastLateFeeDiscountTax
  INTO #AdjustLastPeriod   
  FROM(
  SELECT * FROM #tempGadjustLast
  UNION ALL
  
  SELECT * FROM #TempMadjustLast
  UNION ALL
  
  SELECT * FROM #tempTadjustLast
  ) t
  GROUP BY OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID,t.FYear,t.Fperiod
  
  
     
                    

"));
            // This step builds the key set for the summary. It is the union of keys that have
            // current-month figures and keys that have arrears, so a row is written even when only
            // one side has data. Keys that appear only in the adjustment set are not added here,
            // so their adjustment figures are not reported on their own.
            sb.AppendLine(string.Format(@"




 SELECT DISTINCT * INTO #Tollbase FROM (
SELECT DISTINCT 
OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
FROM #Current
UNION 
SELECT DISTINCT
OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
FROM #tempLast
) t
ORDER BY OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID


"));
            // This deletes this organisation's rows for the period before the insert, so
            // re-running the same Year and Period replaces the rows rather than duplicating them.
            // The table name ends in Year, so a table for that year must already exist. Year,
            // OrgID and Period are ints, so formatting them into the SQL text yields plain
            // numbers.
            sb.AppendLine(string.Format(@"
delete from jzNoTransTollRpt{0} where OrganizationID={1} and Year={0} and Period={2}
", Year, OrgID, Period));
            // This inserts one summary row per key. Missing amounts become 0 through ISNULL. The
            // tax and exchange rates are taken from the current-month row first and fall back to
            // the arrears row. If neither exists, they are NULL.
            sb.AppendLine(string.Format(@"
insert into jzNoTransTollRpt{0} (
Year,Period,OrganizationID,CustomerID
  ,HouseID,TollItemID,TollGetTypeID,CurrencyId,TaxRate,ExchangeRate
  ,CurAmount,CurTaxAmount,CurLateFeeAmount,CurLateFeeTaxAmount
  ,CurStopAmount,CurStopTaxAmount,CurStopLateFeeAmount,CurStopLateFeeTaxAmount
  ,TollAmount,TollTaxAmount,TollLateFeeAmount,tollLateFeeTaxAmount
,TollStopAmount,TollStopTaxAmount,TollStopLateFeeAmount,TollStopLateFeeTaxAmount
,curDiscount,CurLateFeeDiscount,CurDisCountTax,CurLateFeeDiscountTax
,TollDiscount,TOllLateFeeDiscount,TollDiscounttax,TollLateFeeDiscountTax
)
SELECT @year AS Year,@month AS Period,
t.OrganizationID,t.CustomerID,t.HouseID,t.TollItemID,t.TollGetTypeID,t.CurrencyID
,ISNULL(a.TaxRate,b.TaxRate) AS TaxRate,ISNULL(a.exchangeRate,b.exchangeRate) AS exchangeRate
,ISNULL(a.Amount,0) AS CurAmount,ISNULL(a.TaxAmount,0) AS CurTaxAmount,ISNULL(a.LateFeeAmount,0) AS CurLateFeeAmount,ISNULL(a.LateFeeTaxAmount,0) AS CurLateFeeTaxAmount
,ISNULL(a.StopAmount,0) AS CurStopAmount,ISNULL(a.StopTaxAmount,0) AS CurStopTaxAmount,ISNULL(a.StopLateFeeAmount,0) AS CurStopLateFeeAmount,ISNULL(a.StopLateFeeTaxAmount,0) AS CurStopLateFeeAmount
,ISNULL(b.TollAmount,0) AS TollAmount,ISNULL(b.TollTaxAmount,0) AS TollTaxAmount
,ISNULL(b.LateFeeAmount,0) AS TollLateFeeAmount,ISNULL(b.LateFeeTaxAmount,0) AS tollLateFeeTaxAmount
,ISNULL(b.StopTollAmount,0) AS TollStopAmount,ISNULL(b.StopTollTaxAmount,0) AS TollStopTaxAmount
,ISNULL(b.StopLateFeeAmount,0) AS TollStopLateFeeAmount,ISNULL(b.StopLateFeeTaxAmount,0) AS TollStopLateFeeTaxAmount
,ISNULL(c.ThisDiscount,0) AS curDiscount,isnull(c.ThisLateFeeDiscount,0) AS CurLateFeeDiscount
,ISNULL(c.ThisDiscountTax,0) AS CurDisCountTax,ISNULL(c.ThisLateFeeDiscountTax,0) AS CurLateFeeDiscountTax
,ISNULL(c.LastDiscount,0) AS TollDiscount,ISNULL(c.LastLateFeeDiscount,0) AS TOllLateFeeDiscount
,ISNULL(c.LastDiscountTax,0) AS TollDiscounttax,ISNULL(c.LastLateFeeDiscountTax,0) AS TollLateFeeDiscountTax

 
FROM #Tollbase
t 
LEFT JOIN #Current a ON t.OrganizationID=a.OrganizationID AND t.CustomerID=a.CustomerID 
                        AND t.HouseID=a.HouseID AND t.TollItemID=a.TollItemID AND t.TollGetTypeID=a.TollGetTypeID
                        AND t.CurrencyID=a.CurrencyID
LEFT JOIN #tempLast b ON t.OrganizationID=b.OrganizationID AND t.CustomerID=b.CustomerID 
                        AND t.HouseID=b.HouseID AND t.TollItemID=b.TollItemID AND t.TollGetTypeID=b.TollGetTypeID
                        AND t.CurrencyID=b.CurrencyID
LEFT JOIN #AdjustLast c ON t.OrganizationID=c.OrganizationID AND t.CustomerID=c.CustomerID 
                        AND t.HouseID=c.HouseID AND t.TollItemID=c.TollItemID AND t.TollGetTypeID=c.TollGetTypeID
                        AND t.CurrencyID=c.CurrencyID
                        
 
", Year));
            // This clears the per-period detail table for this organisation and period so that
            // re-runs stay idempotent, in the same way as the summary delete above.
            sb.AppendLine(string.Format(@"
delete from jzNOTransTollLastRpt{0} where OrganizationID={1} and Year={0} and Period={2}
", Year, OrgID, Period));
            // This step builds the detail keys from the arrears and adjustment rows for each due
            // year and month. DISTINCT removes duplicates left by UNION ALL, so each key and due
            // period is inserted once. The LEFT JOINs on FYear and FPeriod then fill amounts from
            // each side, and a side that is missing is reported as 0.
            sb.AppendLine(string.Format(@"
  SELECT DISTINCT * INTO #tempLastBase FROM (
   SELECT OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID,FYear,FPeriod FROM #tempLastPeriod
     
     UNION ALL
     
     SELECT OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID,FYear,FPeriod  FROM #AdjustLastPeriod
     
     ) t 
     

insert into jzNoTransTollLastRpt{0}
(
year,Period,Fyear,Fperiod
,OrganizationID,CustomerID,HouseID,TollItemID,TollGetTypeID,CurrencyID
,taxRate,exchangeRate,TollAmount,TollTaxAmount
,TollLateFeeAmount,TollLateFeeTaxAmount
,StopTollAmount,StopTollTaxAmount
,StopLateFeeAmount,StopLateFeeTaxAmount
,LastDiscount,LastDiscountTax
,LastLateFeeDiscount,LastLateFeeDiscountTax
)

     SELECT @year AS Year,@month AS Period,t.FYear,t.FPeriod,
t.OrganizationID,t.CustomerID,t.HouseID,t.TollItemID,t.TollGetTypeID,t.CurrencyID
,ISNULL(a.TaxRate,b.TaxRate) AS taxRate,ISNULL(a.exchangeRate,b.exchangeRate) AS exchangeRate
,ISNULL(a.TollAmount,0) AS TollAmount,ISNULL(a.TollTaxAmount,0) AS TollTaxAmount
,ISNULL(a.LateFeeAmount,0) AS TollLateFeeAmount,ISNULL(a.LateFeeTaxAmount,0) AS TollLateFeeTaxAmount
,ISNULL(a.StopTollAmount,0) AS StopTollAmount,ISNULL(a.StopTollTaxAmount,0) AS StopTollTaxAmount
,ISNULL(a.StopLateFeeAmount,0) AS StopLateFeeAmount,ISNULL(a.StopLateFeeTaxAmount,0) AS StopLateFeeTaxAmount
,ISNULL(b.LastDiscount,0) AS LastDiscount,ISNULL(b.LastDiscountTax,0) AS LastDiscountTax
,ISNULL(b.LastLateFeeDiscount,0) AS LastLateFeeDiscount ,ISNULL(b.LastLateFeeDiscountTax,0) AS LastLateFeeDiscountTax
 FROM #tempLastBase t 
      LEFT JOIN #tempLastPeriod a  ON  t.OrganizationID=a.OrganizationID AND t.CustomerID=a.CustomerID 
                        AND t.HouseID=a.HouseID AND t.TollItemID=a.TollItemID AND t.TollGetTypeID=a.TollGetTypeID
                        AND t.CurrencyID=a.CurrencyID AND a.FYear=t.FYear AND a.FPeriod=t.FPeriod
      LEFT JOIN #AdjustLastPeriod b ON t.OrganizationID=b.OrganizationID AND t.CustomerID=b.CustomerID 
                        AND t.HouseID=b.HouseID AND t.TollItemID=b.TollItemID AND t.TollGetTypeID=b.TollGetTypeID
                        AND t.CurrencyID=b.CurrencyID AND b.FYear=t.FYear AND b.FPeriod=t.FPeriod
     

", Year));
            // These statements drop every temp table created above. The DROP list has to stay in
            // step with the CREATE steps, because dropping a table that was never created raises
            // an error at the end of the batch.
            sb.AppendLine(@"

DROP table #Current
drop TABLE #tempLast 
DROP TABLE #tempShouldToll
DROP TABLE #tempAdjust
DROP TABLE #tempLateAdjust
DROP TABLE #tempLateFee
DROP TABLE #tempLastPeriod
DROP TABLE #tempTempLateBase
DROP TABLE #tempTempLateAjust
DROP TABLE #tempTempLateFeeAjust
DROP TABLE #empTempLateFeeCalc
DROP TABLE #tempTempLateRec
DROP TABLE #tempTempToll
DROP TABLE #tempTempTollLast
DROP TABLE #tempMeterLateBase
DROP TABLE #tempMeterLateAjust
DROP TABLE #tempMeterLateFeeAjust
DROP TABLE #empMeterLateFeeCalc
DROP TABLE #tempMeterLateRec
DROP TABLE #tempMeterToll
DROP TABLE #tempMeterTollLast
DROP TABLE #tempGeneralLateBase
DROP TABLE #tempGeneralLateAjust
DROP TABLE #tempGeneralLateFeeAjust
DROP TABLE #empgeneralLateFeeCalc
DROP TABLE #tempGeneralLateRec
DROP TABLE #tempGeneralToll
DROP TABLE #tempGeneralTollLast
DROP TABLE #AdjustLast
DROP TABLE #tempGadjust
DROP TABLE #TempMadjust
DROP TABLE #tempTadjust
DROP TABLE #tempGadjustLast
DROP TABLE #TempMadjustLast
DROP TABLE #tempTadjustLast
DROP TABLE #AdjustLastPeriod
DROP TABLE #Tollbase
drop Table #tempLastBase

");
            // The caller receives the SQL text only. Running it and handling its transaction and
            // errors are left to the caller.
            return sb.ToString();
           
        }

    }
}
