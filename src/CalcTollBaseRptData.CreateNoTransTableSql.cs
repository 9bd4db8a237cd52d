/*
 * Builds, for a given year, one T-SQL script that creates two tables whose names end in that year,
 * jzNOTransTollRpt and jzNOTransTollLastRpt. Each table sits in its own existence check, so
 * running the script again leaves tables that already exist untouched. The method only assembles
 * text in a StringBuilder and returns it; running the script is left to the caller. Each table
 * gets an identity ID under a unique clustered index, plus nonclustered indexes on its ID and
 * period columns.
 */
using System;
using System.Text;
using Jallevex.DAL;  
using Jallevex.BusinessObject;
using System.Data.SqlClient;  
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;
 
namespace Jallevex.ExtendPort.Data
{
    [ForbidTransaction]
    public partial class CalcTollBaseRptData : RuntimeBusiLogic
    {
        //获取创建未计费账单
        public string GetCreateNoTransTaleSql(int Year)
        {
            // The three appends per table must stay in this order, because the IF/BEGIN and its
            // End are separate strings that only form a valid block together.
            StringBuilder sb = new StringBuilder();

            // OBJECT_ID with type 'U' looks only for a user table; IS NULL means it is absent, so
            // the create block runs only the first time for that year.
            sb.AppendLine(String.Format(@"
IF OBJECT_ID('jzNOTransTollRpt{0}', 'U') IS  NULL
BEGIN 
", Year));

            // Year fills every {0}, so table and index names share the suffix; for Year 2024 this
            // creates jzNOTransTollRpt2024 with index PK_jzNOTransTollRpt2024. All columns are NOT
            // NULL, and decimal(12, 2) allows at most ten digits before the point.
            sb.AppendLine(String.Format(@"
Create Table  jzNOTransTollRpt{0} (
[ID] [int] IDENTITY(1,1) NOT NULL,
[Year] [int]  NOT NULL,
[Period] [int] NOT NULL,
[OrganizationID] [int]  NOT NULL,
[CustomerID] [int] NOT NULL,
[HouseID] [int]  NOT NULL,
[TollItemID] [int] NOT NULL,
[TollGetTypeID] [int]  NOT NULL,
[CurrencyId] [int] NOT NULL,
[TaxRate] [decimal](12, 2) NOT NULL,
[ExchangeRate] [decimal](12, 2) NOT NULL,
[CurAmount] [decimal](12, 2) NOT NULL,
[CurTaxAmount] [decimal](12, 2) NOT NULL,
[CurLateFeeAmount] [decimal](12, 2) NOT NULL,
[CurLateFeeTaxAmount] [decimal](12, 2) NOT NULL,
[CurStopAmount] [decimal](12, 2) NOT NULL,
[CurStopTaxAmount] [decimal](12, 2) NOT NULL,
[CurStopLateFeeAmount] [decimal](12, 2) NOT NULL,
[CurStopLateFeeTaxAmount] [decimal](12, 2) NOT NULL,
[TollAmount] [decimal](12, 2) NOT NULL,
[TollTaxAmount] [decimal](12, 2) NOT NULL,
[TollLateFeeAmount] [decimal](12, 2) NOT NULL,
[tollLateFeeTaxAmount] [decimal](12, 2) NOT NULL,
[TollStopAmount] [decimal](12, 2) NOT NULL,
[TollStopTaxAmount] [decimal](12, 2) NOT NULL,
[TollStopLateFeeAmount] [decimal](12, 2) NOT NULL,
[TollStopLateFeeTaxAmount] [decimal](12, 2) NOT NULL,
[curDiscount] [decimal](12, 2) NOT NULL,
[CurLateFeeDiscount] [decimal](12, 2) NOT NULL,
[CurDisCountTax] [decimal](12, 2) NOT NULL,
[CurLateFeeDiscountTax] [decimal](12, 2) NOT NULL,

[TollDiscount] [decimal](12, 2) NOT NULL,
[TOllLateFeeDiscount] [decimal](12, 2) NOT NULL,
[TollDiscounttax] [decimal](12, 2) NOT NULL,
[TollLateFeeDiscountTax] [decimal](12, 2) NOT NULL
 )



create unique clustered        
index PK_jzNOTransTollRpt{0}      
on jzNOTransTollRpt{0}([ID])        
 


CREATE nonclustered
  INDEX IX_jzNOTransTollRpt{0}_Org ON jzNOTransTollRpt{0} ([OrganizationID])


CREATE nonclustered
  INDEX IX_jzNOTransTollRpt{0}_Year ON jzNOTransTollRpt{0} ([Year])


CREATE nonclustered
  INDEX IX_jzNOTransTollRpt{0}_Period ON jzNOTransTollRpt{0} ([Period])


CREATE nonclustered
  INDEX IX_jzNOTransTollRpt{0}_HouseID ON jzNOTransTollRpt{0} ([HouseID])


CREATE nonclustered
  INDEX IX_jzNOTransTollRpt{0}_CustomerID ON jzNOTransTollRpt{0} ([CustomerID])



CREATE nonclustered
  INDEX IX_jzNOTransTollRpt{0}_TollItemID ON jzNOTransTollRpt{0} ([TollItemID])



CREATE nonclustered
  INDEX IX_jzNOTransTollRpt{0}_TollGetTypeID ON jzNOTransTollRpt{0} ([TollGetTypeID])

 


", Year));

            // Closes the BEGIN opened above; without it the second IF would be nested inside the
            // first table's block.
            sb.AppendLine(String.Format(@" End
 




", Year));

            #region 补差账表

            // A second, independent guard, so an existing first table does not stop this one from
            // being created, and the reverse.
            sb.AppendLine(String.Format(@"
IF OBJECT_ID('jzNOTransTollLastRpt{0}', 'U') IS  NULL
BEGIN 
", Year));

            // Unlike the first table, this one carries FYear and FPeriod next to Year and Period,
            // each with its own index, and has a shorter set of amount columns.
            sb.AppendLine(String.Format(@"
Create Table  jzNOTransTollLastRpt{0} (
[ID] [int] IDENTITY(1,1) NOT NULL,
[Year] [int]  NOT NULL,
[Period] [int] NOT NULL,

[FYear] [int]  NOT NULL,
[FPeriod] [int] NOT NULL,

[OrganizationID] [int]  NOT NULL,
[CustomerID] [int] NOT NULL,
[HouseID] [int]  NOT NULL,
[TollItemID] [int] NOT NULL,
[TollGetTypeID] [int]  NOT NULL,
[CurrencyId] [int] NOT NULL,
[TaxRate] [decimal](12, 2) NOT NULL,
[ExchangeRate] [decimal](12, 2) NOT NULL,


[TollAmount] [decimal](12, 2) NOT NULL,
[TollTaxAmount] [decimal](12, 2) NOT NULL,
[TollLateFeeAmount] [decimal](12, 2) NOT NULL,
[TollLateFeeTaxAmount] [decimal](12, 2) NOT NULL,
[StopTollAmount] [decimal](12, 2) NOT NULL,
[StopTollTaxAmount] [decimal](12, 2) NOT NULL,
[StopLateFeeAmount] [decimal](12, 2) NOT NULL,
[StopLateFeeTaxAmount] [decimal](12, 2) NOT NULL,
[LastDiscount] [decimal](12, 2) NOT NULL,
[LastDiscountTax] [decimal](12, 2) NOT NULL,
[LastLateFeeDiscount] [decimal](12, 2) NOT NULL,
[LastLateFeeDiscountTax] [decimal](12, 2) NOT NULL

 )



create unique clustered        
index PK_jzNOTransTollLastRpt{0}      
on jzNOTransTollLastRpt{0}([ID])        
 
 

CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_Org ON jzNOTransTollLastRpt{0} ([OrganizationID])


CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_Year ON jzNOTransTollLastRpt{0} ([Year])


CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_Period ON jzNOTransTollLastRpt{0} ([Period])



CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_FYear ON jzNOTransTollLastRpt{0} ([FYear])


CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_FPeriod ON jzNOTransTollLastRpt{0} ([FPeriod])



CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_HouseID ON jzNOTransTollLastRpt{0} ([HouseID])


CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_CustomerID ON jzNOTransTollLastRpt{0} ([CustomerID])


CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_TollItemID ON jzNOTransTollLastRpt{0} ([TollItemID])


CREATE nonclustered
  INDEX IX_jzNOTransTollLastRpt{0}_TollGetTypeID ON jzNOTransTollLastRpt{0} ([TollGetTypeID])


 

 
", Year));

            // Ends the second block, which leaves the returned script as two self-contained IF
            // blocks in a single batch.
            sb.AppendLine(String.Format(@" End
 




", Year));

            #endregion

            // Returns the script text only; nothing touches the database here.
            return sb.ToString();
        }
    }
}
