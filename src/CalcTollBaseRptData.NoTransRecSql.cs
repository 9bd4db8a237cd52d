/*
 * Builds, without running it, one T-SQL batch that records receipts not yet posted for one
 * organisation and month. Receipt lines come from cash, bank and prepayment journals, each
 * covering general, meter and temporary bills, and are tagged JnlType 1, 2 or 3. A line's amount,
 * tax and late fee go to a Cur column when the bill's due month equals the income month, and to a
 * Last column when the due month is earlier. Each block writes one row per key to jzNoTransRecRpt
 * for the Year. Rows with a nonzero LastAmount also go to jzNOTransRecLastRpt, kept per due month.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data;

public partial class CalcTollBaseRptData : RuntimeBusiLogic
{
	/// <summary>
	/// 获取未核销的数据的SQL
	/// </summary>
	public string GetNOTransRecSql(int OrgID, int Year, int Period)
	{
		// The script is assembled in the order cash, bank, prepayment. The cash block carries the
		// variable declarations, so it has to come first.
		StringBuilder sb = new StringBuilder();
		// Format fills {0} and {1} with the first day of this month and of the next month as
		// yyyyMMdd, {2} with OrgID, and {3} with Year, which serves as both @year and the table
		// suffix. Months are compared as Year*12+Month. A bill due in month 3 and paid in month 5
		// of the same year gives 3 < 5, so it goes to Last. A line paid before its due month
		// counts as neither Cur nor Last. The t.id>0 test drops journal rows that have no matching
		// bill. The deletes come before any insert, so the bank and prepayment rows added later
		// are kept.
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
 

SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,t.TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #cashGeneral
  FROM dbo.jzCashJnl a LEFT JOIN dbo.jzCashJnlGeneralTollItem b ON a.id=b.CashJnlID
                              LEFT JOIN dbo.jzGeneralToll t ON b.GeneralTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                              AND s.OrganizationID=@OrgID and a.isTrans=0
                              
  
  
SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,t.TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #cashMeter
  FROM dbo.jzCashJnl a LEFT JOIN jzCashJnlMeterTollItem b ON a.id=b.CashJnlID
                              LEFT JOIN jzMeterToll t ON b.MeterTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                               AND s.OrganizationID=@OrgID and a.isTrans=0
                              
               SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,0 AS TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #cashTemp
  FROM dbo.jzCashJnl a LEFT JOIN jzCashJnlTempTollItem b ON a.id=b.CashJnlID
                              LEFT JOIN jzTempToll t ON b.TempTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                                    AND s.OrganizationID=@OrgID  and a.isTrans=0
                       
Delete from jzNoTransRecRpt{3} where OrganizationID=@OrgID and Year=@Year and Period=@month
Delete from jzNOTransRecLastRpt{3} where OrganizationID=@OrgID and Year=@Year and Period=@month

      insert into jzNoTransRecRpt{3}(JnlType,Year,Period,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
,ExchangeRate,TaxRate,CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount
,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount)
                
  SELECT 1 as JnlType,@year AS Year,@month AS Period,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
  ,MAX(t.ExchangeRate) AS ExchangeRate,MAX(t.TaxRate) AS TaxRate
  ,SUM(t.CurAmount) AS CurAmount,SUM(t.CurTaxAmount) AS CurTaxAmount
  ,SUM(t.CurFeeAmount) AS CurFeeAmount,SUM(t.CurFeeTaxAmount) AS CurFeeTaxAmount
  ,SUM(t.LastAmount) AS LastAmount,SUM(t.LastTaxAmount) AS LastTaxAmount
  ,SUM(t.LastFeeAmount) AS LastFeeAmount,SUM(t.LastFeeTaxAmount) AS LastFeeTaxAmount
  FROM (
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
        FROM #cashGeneral
  UNION ALL
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #cashMeter
  UNION ALL
  
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
     ,   CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #cashtemp
  ) t
   GROUP BY organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID




     insert into jzNOTransRecLastRpt{3}(JnlType,Year,Period,Fyear,Fperiod,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
,ExchangeRate,TaxRate
,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount)
                
  SELECT 1 as JnlType,@year AS Year,@month AS Period,Fyear,FPeriod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
  ,MAX(t.ExchangeRate) AS ExchangeRate,MAX(t.TaxRate) AS TaxRate

  ,SUM(t.LastAmount) AS LastAmount,SUM(t.LastTaxAmount) AS LastTaxAmount
  ,SUM(t.LastFeeAmount) AS LastFeeAmount,SUM(t.LastFeeTaxAmount) AS LastFeeTaxAmount
  FROM (
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
        FROM #cashGeneral where LastAmount<>0
  UNION ALL
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #cashMeter where LastAmount<>0
  UNION ALL
  
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
     ,   CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #cashtemp where LastAmount<>0
  ) t
   GROUP BY Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID

                                     
  DROP TABLE #cashTemp
  DROP TABLE #cashGeneral
  DROP TABLE #cashMeter                                           

", new DateTime(Year, Period, 1).ToString("yyyyMMdd"), new DateTime(Year, Period, 1).AddMonths(1).ToString("yyyyMMdd"), OrgID, Year, Period));
		// Bank journal block, tagged JnlType 2. It reuses the date, organisation and period
		// variables declared in the first block, so it must follow that block in the same batch.
		// {0} here is the Year, used as the table-name suffix. Unlike the cash block, it also
		// skips journal headers whose Amount is 0. The Cur/Last split and the late-fee tax formula
		// are the same as for cash. The temp tables are dropped at the end so that no #Bank tables
		// remain in the session after the script has run.
		sb.AppendLine(string.Format(@"

SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,t.TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #bankGeneral
  FROM dbo.jzBankJnl a LEFT JOIN dbo.jzBankJnlGeneralTollItem b ON a.id=b.BankJnlID
                              LEFT JOIN dbo.jzGeneralToll t ON b.GeneralTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                              AND s.OrganizationID=@OrgID AND a.Amount<>0 and a.isTrans=0
                              
  
  
SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,t.TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #BankMeter
  FROM dbo.jzBankJnl a LEFT JOIN jzBankJnlMeterTollItem b ON a.id=b.BankJnlID
                              LEFT JOIN jzMeterToll t ON b.MeterTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                               AND s.OrganizationID=@OrgID AND a.Amount<>0 and a.isTrans=0
                              
               SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,0 AS TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #BankTemp
  FROM dbo.jzBankJnl a LEFT JOIN jzBankJnlTempTollItem b ON a.id=b.BankJnlID
                              LEFT JOIN jzTempToll t ON b.TempTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                                    AND s.OrganizationID=@OrgID   AND a.Amount<>0 and a.isTrans=0
                       
                
                
     insert into jzNOTransRecRpt{0}(JnlType,Year,Period,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
,ExchangeRate,TaxRate,CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount
,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount)
   
  SELECT 2 as JnlType,@year AS Year,@month AS Period,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
  ,MAX(t.ExchangeRate) AS ExchangeRate,MAX(t.TaxRate) AS TaxRate
  ,SUM(t.CurAmount) AS CurAmount,SUM(t.CurTaxAmount) AS CurTaxAmount
  ,SUM(t.CurFeeAmount) AS CurFeeAmount,SUM(t.CurFeeTaxAmount) AS CurFeeTaxAmount
  ,SUM(t.LastAmount) AS LastAmount,SUM(t.LastTaxAmount) AS LastTaxAmount
  ,SUM(t.LastFeeAmount) AS LastFeeAmount,SUM(t.LastFeeTaxAmount) AS LastFeeTaxAmount
  FROM (
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
        FROM #BankGeneral
  UNION ALL
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #BankMeter
  UNION ALL
  
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
     ,   CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #Banktemp
  ) t
   GROUP BY organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
   

   insert into jzNOTransRecLastRpt{0}(JnlType,Year,Period,Fyear,Fperiod,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
,ExchangeRate,TaxRate
,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount)
                
    SELECT 2 as JnlType,@year AS Year,@month AS Period,Fyear,FPeriod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
  ,MAX(t.ExchangeRate) AS ExchangeRate,MAX(t.TaxRate) AS TaxRate

  ,SUM(t.LastAmount) AS LastAmount,SUM(t.LastTaxAmount) AS LastTaxAmount
  ,SUM(t.LastFeeAmount) AS LastFeeAmount,SUM(t.LastFeeTaxAmount) AS LastFeeTaxAmount
  FROM (
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
        FROM #BankGeneral where LastAmount<>0
  UNION ALL
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #BankMeter where LastAmount<>0
  UNION ALL
  
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
     ,   CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #Banktemp where LastAmount<>0
  ) t
   GROUP BY Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID


                                     
  DROP TABLE #BankTemp
  DROP TABLE #BankGeneral
  DROP TABLE #BankMeter         
", Year));
		// Prepayment journal block, tagged JnlType 3, again depending on the variables declared in
		// the first block and using {0} = Year as the table suffix. Here the isTrans=0 test is
		// applied to the item row b rather than to the journal header a. The not-yet-posted check
		// is made per item, so one prepayment journal can contribute some lines and not others. As
		// in the bank and cash blocks, only rows with LastAmount<>0 go into the earlier-period
		// table.
		sb.AppendLine(string.Format(@"
 

SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,t.TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #PreGeneral
  FROM dbo.jzPreJnl a LEFT JOIN dbo.jzPreJnlGeneralTollItem b ON a.id=b.PreJnlID
                              LEFT JOIN dbo.jzGeneralToll t ON b.GeneralTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                              AND s.OrganizationID=@OrgID  and b.isTrans=0
                              
  
  
SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,t.TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #PreMeter
  FROM dbo.jzPreJnl a LEFT JOIN jzPreJnlMeterTollItem b ON a.id=b.PreJnlID
                              LEFT JOIN jzMeterToll t ON b.MeterTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                               AND s.OrganizationID=@OrgID  and b.isTrans=0
                              
               SELECT s.OrganizationID,a.CustomerID,t.HouseID,a.SettleTypeID,t.TollItemID
,0 AS TollGetTypeID,a.CurrencyID
,t.TaxRate,a.ExchangeRate
,YEAR(t.ShouldTollDate) AS Fyear,MONTH(t.ShouldTollDate) AS FPeriod

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS CurAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.TaxAmount ELSE 0 END AS CurTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.Amount ELSE 0 END AS LastAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN b.TaxAmount ELSE 0 END AS LastTaxAmount

,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS CurFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)=YEAR(b.IncomeDate) AND MONTH(t.ShouldTollDate)=MONTH(b.IncomeDate) THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2) ELSE 0 END AS CurFeeTaxAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate) THEN b.LateFee ELSE 0 END AS LastFeeAmount
,CASE WHEN YEAR(t.ShouldTollDate)*12+MONTH(t.ShouldTollDate)<  YEAR(b.IncomeDate)*12+ MONTH(b.IncomeDate)  THEN ROUND(b.LateFee*(t.TaxRate/100.00)/((100+t.TaxRate)/100.00),2)   ELSE 0 END AS LastFeeTaxAmount
INTO #PreTemp
  FROM dbo.jzPreJnl a LEFT JOIN jzPreJnlTempTollItem b ON a.id=b.PreJnlID
                              LEFT JOIN jzTempToll t ON b.TempTollID=t.ID
                              LEFT JOIN jzHouse h ON t.HouseID=h.ID
                              LEFT JOIN jzcustomer s ON a.CustomerID=s.ID
                              WHERE t.id>0  AND b.inComeDate>=@CurBeginDate AND b.inComeDate<@CurEndDate
                                    AND s.OrganizationID=@OrgID    and b.isTrans=0
                       
               
   
  insert into jzNoTransRecRpt{0}(JnlType,Year,Period,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
,ExchangeRate,TaxRate,CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount
,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount)
             
  SELECT 3 as JnlType,@year AS Year,@month AS Period,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
  ,MAX(t.ExchangeRate) AS ExchangeRate,MAX(t.TaxRate) AS TaxRate
  ,SUM(t.CurAmount) AS CurAmount,SUM(t.CurTaxAmount) AS CurTaxAmount
  ,SUM(t.CurFeeAmount) AS CurFeeAmount,SUM(t.CurFeeTaxAmount) AS CurFeeTaxAmount
  ,SUM(t.LastAmount) AS LastAmount,SUM(t.LastTaxAmount) AS LastTaxAmount
  ,SUM(t.LastFeeAmount) AS LastFeeAmount,SUM(t.LastFeeTaxAmount) AS LastFeeTaxAmount
  FROM (
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
        FROM #PreGeneral
  UNION ALL
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #PreMeter
  UNION ALL
  
  SELECT organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
     ,   CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #Pretemp
  ) t
   GROUP BY organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
   
   




   insert into jzNoTransRecLastRpt{0}(JnlType,Year,Period,Fyear,Fperiod,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
,ExchangeRate,TaxRate
,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount) 

    SELECT 3 as JnlType,@year AS Year,@month AS Period,Fyear,FPeriod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
  ,MAX(t.ExchangeRate) AS ExchangeRate,MAX(t.TaxRate) AS TaxRate

  ,SUM(t.LastAmount) AS LastAmount,SUM(t.LastTaxAmount) AS LastTaxAmount
  ,SUM(t.LastFeeAmount) AS LastFeeAmount,SUM(t.LastFeeTaxAmount) AS LastFeeTaxAmount
  FROM (
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
        FROM #PreGeneral where LastAmount<>0
  UNION ALL
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
       , CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #PreMeter where LastAmount<>0
  UNION ALL
  
  SELECT Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID,ExchangeRate,TaxRate 
     ,   CurAmount,CurTaxAmount,CurFeeAmount,CurFeeTaxAmount,LastAmount,LastTaxAmount,LastFeeAmount,LastFeeTaxAmount
     FROM #Pretemp where LastAmount<>0
  ) t
   GROUP BY Fyear,Fperiod,organizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID


                                     
  DROP TABLE #PreTemp
  DROP TABLE #PreGeneral
  DROP TABLE #PreMeter         

", Year));
		// Appends only blank lines. The script's content ends with the prepayment block.
		sb.AppendLine(string.Format(@"

", new object[0]));
		// The caller receives SQL text, not results. Running it as one command keeps the shared
		// variables in scope across all three journal blocks.
		return sb.ToString();
	}
}
