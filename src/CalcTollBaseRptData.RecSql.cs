/*
 * Produces the SQL that rebuilds receipt report rows from cash, bank and prepayment journals, each
 * drawn from general, meter and temporary toll items. GetRecSql fills placeholders with
 * string.Format and joins three sections in a StringBuilder. The sections share the T-SQL
 * variables declared first and the two yearly tables that the first section clears. In each
 * section, three item queries fill temp tables, and their UNION ALL, grouped by organisation,
 * customer, house, settle type, toll item, get type and currency, feeds jzRecRpt. Only rows with a
 * nonzero LastAmount, grouped also by toll year and month, feed jzRecLastRpt, and temporary items
 * always carry TollGetTypeID 0.
 */
using System;
using System.Text;
using System.Data.SqlClient;


using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;





using Jallevex.DAL;
using System.Data.Common;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data
{
   public partial class CalcTollBaseRptData : RuntimeBusiLogic
	{
        /// <summary>
        /// Builds one T-SQL script that refreshes a single organisation's figures for one month of
        /// the yearly report tables. It runs nothing itself. Period must be 1 to 12, or the
        /// DateTime constructor below throws before any SQL is produced. Year picks the table
        /// suffix, so the same Year value names both the tables and the month being rebuilt.
        /// </summary>
        public string GetRecSql(int OrgID,int Year,int Period)
        {
            // The three receipt sources are appended in a fixed order: cash, then bank, then
            // prepayment. The variables declared in the cash section are reused by the later
            // sections, so the whole text has to run as one batch and the cash section has to stay
            // first.
            StringBuilder sb = new StringBuilder();
            // Arguments {0} and {1} are the first day of the month and the first day of the next
            // month as yyyyMMdd, so IncomeDate is filtered on a half-open range, and Period 12
            // rolls into January of Year+1 through AddMonths. A receipt counts as Cur when its
            // toll month equals its income month, and as Last when the toll month is earlier,
            // compared as Year*12+Month: toll month 11 of Y against income month 1 of Y+1 gives
            // 12Y+11 < 12Y+13. Late-fee tax takes the tax share out of a fee that includes tax:
            // LateFee 106 at TaxRate 6 gives 106*0.06/1.06 = 6.00.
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
                              AND s.OrganizationID=@OrgID
                              
  
  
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
                               AND s.OrganizationID=@OrgID
                              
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
                                    AND s.OrganizationID=@OrgID  
                       
Delete from jzRecRpt{3} where OrganizationID=@OrgID and Year=@Year and Period=@month
Delete from jzRecLastRpt{3} where OrganizationID=@OrgID and Year=@Year and Period=@month

      insert into jzRecRpt{3}(JnlType,Year,Period,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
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




     insert into jzRecLastRpt{3}(JnlType,Year,Period,Fyear,Fperiod,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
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

", new DateTime(Year,Period,1).ToString("yyyyMMdd"),new DateTime(Year,Period,1).AddMonths(1).ToString("yyyyMMdd"),
OrgID,Year,Period));
            // Bank receipts, written with JnlType 2. Here {0} is Year, so these rows go to the
            // same yearly tables the cash section cleared. This section deletes nothing, so it
            // relies on the cash section having run earlier in the same script. Journals with a
            // zero header Amount are left out here only, and the cash and prepayment sections keep
            // them. The current and last split, the late-fee tax formula and the grouping match
            // the cash section. The SQL text holds no braces apart from the placeholder, so
            // string.Format leaves it unchanged.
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
                              AND s.OrganizationID=@OrgID AND a.Amount<>0
                              
  
  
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
                               AND s.OrganizationID=@OrgID AND a.Amount<>0
                              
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
                                    AND s.OrganizationID=@OrgID   AND a.Amount<>0
                       
                
                
     insert into jzRecRpt{0}(JnlType,Year,Period,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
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
   

   insert into jzRecLastRpt{0}(JnlType,Year,Period,Fyear,Fperiod,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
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
",Year));
            // Prepayment receipts, written with JnlType 3, into the same yearly tables through {0}
            // = Year. Like the bank section, it adds rows without deleting, so the delete in the
            // cash section must already have run. There is no Amount<>0 filter on the journal
            // header. The temp-table names differ from the cash and bank ones only in prefix, and
            // each set is dropped at the end of its own section. Because of that, renaming a table
            // here has to be matched in the DROP statements.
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
                              AND s.OrganizationID=@OrgID 
                              
  
  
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
                               AND s.OrganizationID=@OrgID 
                              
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
                                    AND s.OrganizationID=@OrgID   
                       
               
   
  insert into jzRecRpt{0}(JnlType,Year,Period,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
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
   
   




   insert into jzRecLastRpt{0}(JnlType,Year,Period,Fyear,Fperiod,OrganizationID,CustomerID,HouseID,SettleTypeID,TollItemID,TollGetTypeID,CurrencyID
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
            // Only adds a trailing blank line to the script. Calling string.Format with no
            // arguments leaves the text as it is.
            sb.AppendLine(string.Format(@"

"));
            // The caller receives the whole script as a single string. It has to be run as one
            // batch because the variables declared in the first section are used all the way
            // through.
            return sb.ToString();
        }
    }

    
}
