using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;
using System.Text;

namespace Jallevex.ExtendPort.Data
{
    public partial class CalcTollBaseRptData:RuntimeBusiLogic
    {

        /// <summary>
        /// CREATE TABLE dbo.jzRecRpt2019 (
	       ///[ID] [int] IDENTITY(1,1) NOT NULL,  --序號
	       /// [Year] [int]  NOT NULL,  --年度
	       ///[Period] [int] NOT NULL,  --期間
	       ///[JnlType] [int] Not Null,  --流水類型
	       ///[OrganizationID] [int]  NOT NULL,  --机构
	       ///[CustomerID] [int] NOT NULL,  --客户
	       ///[HouseID] [int]  NOT NULL,  --房屋
	       ///[SettleTypeID] int Not Null, --結算類型
	       ///[TollItemID] [int] NOT NULL,  --费目
	       ///[TollGetTypeID] [int]  NOT NULL,  --受益期間
	       ///[CurrencyId] [int] NOT NULL,  --幣別
	       ///[TaxRate] [decimal](12, 2) NOT NULL,  --稅率
	       ///[ExchangeRate] [decimal](12, 2) NOT NULL,  --匯率

	       ///[CurAmount] [decimal](12, 2) NOT NULL,  --本期金额
	       ///[CurTaxAmount] [decimal](12, 2) NOT NULL,  --本期税额
	       ///[LastAmount] [decimal](12, 2) NOT NULL,  --余额
	       ///[LastTaxAmount] [decimal](12, 2) NOT NULL,  --余额税额
	       ///[CurFeeAmount] [decimal](12, 2) NOT NULL,  --滞納金额
	       ///[CurFeeTaxAmount] [decimal](12, 2) NOT NULL,--滞納税额
	       ///[LastFeeAmount] [decimal](12, 2) NOT NULL, --滞纳余额
	       ///[LastFeeTaxAmount] [decimal](12, 2) NOT NULL--滞納税额

	
        ///
        /// )



        ///create unique clustered        
        ///index PK_jzRecRpt2019      
        ///on jzRecRpt2019([ID])        
        /// 

        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_Org ON jzRecRpt2019 ([OrganizationID])
        ///



        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_SettleTypeID ON jzRecRpt2019 ([SettleTypeID])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_JnlType ON jzRecRpt2019 ([JnlType])



        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_Year ON jzRecRpt2019 ([Year])

        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_Period ON jzRecRpt2019 ([Period])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_HouseID ON jzRecRpt2019 ([HouseID])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_CustomerID ON jzRecRpt2019 ([CustomerID])



        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_TollItemID ON jzRecRpt2019 ([TollItemID])



        ///CREATE nonclustered
        ///  INDEX IX_jzRecRpt2019_TollGetTypeID ON jzRecRpt2019 ([TollGetTypeID])

        /// 

        /// 
        /// CREATE TABLE dbo.jzRecLastRpt2019 (
	       ///[ID] [int] IDENTITY(1,1) NOT NULL,  --序號
	       /// [Year] [int]  NOT NULL,  --年度
	       ///[Period] [int] NOT NULL,  --期間
	       ///[JnlType] [int] Not Null,  --流水類型
	       ///[FYear] [int]  NOT NULL,  
	       ///[FPeriod] [int] NOT NULL,
	       ///[OrganizationID] [int]  NOT NULL,  --机构
	       ///[CustomerID] [int] NOT NULL,  --客户
	       ///[HouseID] [int]  NOT NULL,  --房屋
	       ///[SettleTypeID] [int]  NOT NULL, --結算類型
	       ///[TollItemID] [int] NOT NULL,  --费目
	       ///[TollGetTypeID] [int]  NOT NULL,  --受益期間
	       ///[CurrencyId] [int] NOT NULL,  --幣別
	       ///[TaxRate] [decimal](12, 2) NOT NULL,  --稅率
	       ///[ExchangeRate] [decimal](12, 2) NOT NULL,  --匯率
	       ///[LastAmount] [decimal](12, 2) NOT NULL,  --余额
	       ///[LastTaxAmount] [decimal](12, 2) NOT NULL,  --余额税额
	       ///[LastFeeAmount] [decimal](12, 2) NOT NULL, --滞纳余额
	       ///[LastFeeTaxAmount] [decimal](12, 2) NOT NULL--滞納税额
	       /// 

	
        ///
        /// )



        ///create unique clustered        
        ///index PK_jzRecLastRpt2019      
        ///on jzRecLastRpt2019([ID])        
        /// 
        /// 

        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_Org ON jzRecLastRpt2019 ([OrganizationID])



        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_JnlType ON jzRecLastRpt2019 ([JnlType])



        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_SettleTypeID ON jzRecLastRpt2019 ([SettleTypeID])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_Year ON jzRecLastRpt2019 ([Year])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_Period ON jzRecLastRpt2019 ([Period])



        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_FYear ON jzRecLastRpt2019 ([FYear])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_FPeriod ON jzRecLastRpt2019 ([FPeriod])



        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_HouseID ON jzRecLastRpt2019 ([HouseID])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_CustomerID ON jzRecLastRpt2019 ([CustomerID])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_TollItemID ON jzRecLastRpt2019 ([TollItemID])


        ///CREATE nonclustered
        ///  INDEX IX_jzRecLastRpt2019_TollGetTypeID ON jzRecLastRpt2019 ([TollGetTypeID])


        /// 

        /// </summary>
        public string GetCreateRecTableSql(int Year)
        {
            // Builds one T-SQL batch for the receipt report tables of the given year. Year goes
            // into every table and index name unquoted, so 2019 gives jzRecRpt2019,
            // PK_jzRecRpt2019 and IX_jzRecRpt2019_Org. Year must therefore be non-negative,
            // because a minus sign would make an invalid identifier. The text holds no GO
            // separators, since GO is a client tool command and not T-SQL. Keep it that way if the
            // string is sent through a command object.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            //建立流水表
            sb.AppendLine(@"
IF OBJECT_ID('jzRecRpt" + Year.ToString() + @"', 'U') IS  NULL
BEGIN ");
            // Every column is NOT NULL with no default, so each insert must supply all of them,
            // with zero for an absent amount. All amounts, TaxRate and ExchangeRate are
            // decimal(12, 2), which holds values up to 9,999,999,999.99. SQL Server rounds extra
            // fractional digits, so an exchange rate of 7.1234 is stored as 7.12. No PRIMARY KEY
            // constraint is declared. ID is kept unique only by the unique clustered index that
            // follows.
            sb.AppendLine(@"
Create Table  jzRecRpt"   + Year.ToString() + @" (
[ID] [int] IDENTITY(1,1) NOT NULL,
[Year] [int]  NOT NULL,
[Period] [int] NOT NULL,
[JnlType] [int] Not Null,
[OrganizationID] [int]  NOT NULL,
[CustomerID] [int] NOT NULL,
[HouseID] [int]  NOT NULL,
[SettleTypeID] int Not Null,
[TollItemID] [int] NOT NULL,
[TollGetTypeID] [int]  NOT NULL,
[CurrencyId] [int] NOT NULL,
[TaxRate] [decimal](12, 2) NOT NULL,
[ExchangeRate] [decimal](12, 2) NOT NULL,

[CurAmount] [decimal](12, 2) NOT NULL,
[CurTaxAmount] [decimal](12, 2) NOT NULL,
[LastAmount] [decimal](12, 2) NOT NULL,
[LastTaxAmount] [decimal](12, 2) NOT NULL,
[CurFeeAmount] [decimal](12, 2) NOT NULL,
[CurFeeTaxAmount] [decimal](12, 2) NOT NULL,
[LastFeeAmount] [decimal](12, 2) NOT NULL,
[LastFeeTaxAmount] [decimal](12, 2) NOT NULL

 )



create unique clustered        
index PK_jzRecRpt" + Year.ToString() + @"      
on jzRecRpt" + Year.ToString() + @"([ID])        
 


CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_Org ON jzRecRpt" + Year.ToString() + @" ([OrganizationID])



CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_SettleTypeID ON jzRecRpt" + Year.ToString() + @" ([SettleTypeID])


CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_JnlType ON jzRecRpt" + Year.ToString() + @" ([JnlType])



CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_Year ON jzRecRpt" + Year.ToString() + @" ([Year])

CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_Period ON jzRecRpt" + Year.ToString() + @" ([Period])


CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_HouseID ON jzRecRpt" + Year.ToString() + @" ([HouseID])


CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_CustomerID ON jzRecRpt" + Year.ToString() + @" ([CustomerID])



CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_TollItemID ON jzRecRpt" + Year.ToString() + @" ([TollItemID])



CREATE nonclustered
  INDEX IX_jzRecRpt" + Year.ToString() + @"_TollGetTypeID ON jzRecRpt" + Year.ToString() + @" ([TollGetTypeID])

 


");
            // The END closes the guarded block, so the table and all its indexes are created
            // together or not at all. When the table already exists the whole block is skipped, so
            // an index added to this script later never reaches tables already built for that
            // year.
            sb.AppendLine(@" End
 



");
            // This table is checked on its own, so it is created even when jzRecRpt for the same
            // year already exists, and the other way round. OBJECT_ID with 'U' matches only user
            // tables. The check and the CREATE both use the unqualified name, so both resolve
            // against the caller's default schema.
            sb.AppendLine(@"
IF OBJECT_ID('jzRecLastRpt" + Year.ToString() + @"', 'U') IS  NULL
BEGIN ");
            // This table holds carried-over balance rows. FYear and FPeriod sit beside Year and
            // Period, and only the Last amount columns are kept, without the Cur ones.
            sb.AppendLine(@"
Create Table  jzRecLastRpt" + Year.ToString() + @" (
[ID] [int] IDENTITY(1,1) NOT NULL,
[Year] [int]  NOT NULL,
[Period] [int] NOT NULL,
[JnlType] [int] Not Null,
[FYear] [int]  NOT NULL,
[FPeriod] [int] NOT NULL,
[OrganizationID] [int]  NOT NULL,
[CustomerID] [int] NOT NULL,
[HouseID] [int]  NOT NULL,
[SettleTypeID] [int]  NOT NULL,
[TollItemID] [int] NOT NULL,
[TollGetTypeID] [int]  NOT NULL,
[CurrencyId] [int] NOT NULL,
[TaxRate] [decimal](12, 2) NOT NULL,
[ExchangeRate] [decimal](12, 2) NOT NULL,
[LastAmount] [decimal](12, 2) NOT NULL,
[LastTaxAmount] [decimal](12, 2) NOT NULL,
[LastFeeAmount] [decimal](12, 2) NOT NULL,
[LastFeeTaxAmount] [decimal](12, 2) NOT NULL
 

 )



create unique clustered        
index PK_jzRecLastRpt" + Year.ToString() + @"      
on jzRecLastRpt" + Year.ToString() + @"([ID])        
 
 

CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_Org ON jzRecLastRpt" + Year.ToString() + @" ([OrganizationID])



 

CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_JnlType ON jzRecLastRpt" + Year.ToString() + @" ([JnlType])



CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_SettleTypeID ON jzRecLastRpt" + Year.ToString() + @" ([SettleTypeID])


CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_Year ON jzRecLastRpt" + Year.ToString() + @" ([Year])


CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_Period ON jzRecLastRpt" + Year.ToString() + @" ([Period])



CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_FYear ON jzRecLastRpt" + Year.ToString() + @" ([FYear])


CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_FPeriod ON jzRecLastRpt" + Year.ToString() + @" ([FPeriod])



CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_HouseID ON jzRecLastRpt" + Year.ToString() + @" ([HouseID])


CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_CustomerID ON jzRecLastRpt" + Year.ToString() + @" ([CustomerID])


CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_TollItemID ON jzRecLastRpt" + Year.ToString() + @" ([TollItemID])


CREATE nonclustered
  INDEX IX_jzRecLastRpt" + Year.ToString() + @"_TollGetTypeID ON jzRecLastRpt" + Year.ToString() + @" ([TollGetTypeID])


 

");
            // The same rule as the first block applies here: an existing table also skips its
            // indexes.
            sb.AppendLine(@" End
 



");

            // Nothing is run here; the caller executes the returned text. Running it a second time
            // creates nothing new, because each table is guarded by its own OBJECT_ID check.
            return sb.ToString();
        }
        /// <summary>
        /// 
        /// CREATE TABLE dbo.jzTollRpt2019 (
	       ///[ID] [int] IDENTITY(1,1) NOT NULL,  --序號
	       /// [Year] [int]  NOT NULL,  --年度
	       ///[Period] [int] NOT NULL,  --期間
	       ///[OrganizationID] [int]  NOT NULL,  --机构
	       ///[CustomerID] [int] NOT NULL,  --客户
	       ///[HouseID] [int]  NOT NULL,  --房屋
	       ///[TollItemID] [int] NOT NULL,  --费目
	       ///[TollGetTypeID] [int]  NOT NULL,  --受益期間
	       ///[CurrencyId] [int] NOT NULL,  --幣別
	       ///[TaxRate] [decimal](12, 2) NOT NULL,  --稅率
	       ///[ExchangeRate] [decimal](12, 2) NOT NULL,  --匯率
	       ///[CurAmount] [decimal](12, 2) NOT NULL,  --本期金额
	       ///[CurTaxAmount] [decimal](12, 2) NOT NULL,  --本期税额
	       ///[CurLateFeeAmount] [decimal](12, 2) NOT NULL,  --本期违纳金
	       ///[CurLateFeeTaxAmount] [decimal](12, 2) NOT NULL,  --本期违纳税额
	       ///[CurStopAmount] [decimal](12, 2) NOT NULL,  --本期停车费

	       ///[CurStopTaxAmount] [decimal](12, 2) NOT NULL,  --本期停车费税额
	       ///[CurStopLateFeeAmount] [decimal](12, 2) NOT NULL,  --本期停车违纳金
	       ///[CurStopLateFeeTaxAmount] [decimal](12, 2) NOT NULL,--本期停车违纳金税额

	       ///[TollAmount] [decimal](12, 2) NOT NULL,  --余额金额
	       ///[TollTaxAmount] [decimal](12, 2) NOT NULL,  --余额税额
	       ///[TollLateFeeAmount] [decimal](12, 2) NOT NULL,  --余额違纳金
	       ///[tollLateFeeTaxAmount] [decimal](12, 2) NOT NULL,  -- 余额违纳税额
	       ///[TollStopAmount] [decimal](12, 2) NOT NULL,  -- 余额停车费

	       ///[TollStopTaxAmount] [decimal](12, 2) NOT NULL,  --余额停车费税额
	       ///[TollStopLateFeeAmount] [decimal](12, 2) NOT NULL,  --余额停车违纳金
	       ///[TollStopLateFeeTaxAmount] [decimal](12, 2) NOT NULL, --余额停车违纳金税额

	       /// [curDiscount] [decimal](12, 2) NOT NULL,  --本期滞纳折扣

	       ///[CurLateFeeDiscount] [decimal](12, 2) NOT NULL,  --本期违纳金折扣
	       ///[CurDisCountTax] [decimal](12, 2) NOT NULL,  -- 本期折扣税额
	       ///[CurLateFeeDiscountTax] [decimal](12, 2) NOT NULL,--本期違纳金折扣税额

	        ///[TollDiscount] [decimal](12, 2) NOT NULL,  --抵妥滞纳折扣
	       ///[TOllLateFeeDiscount] [decimal](12, 2) NOT NULL,  --抵沪违纳金折扣
	       ///[TollDiscounttax] [decimal](12, 2) NOT NULL,  -- 抵沪滞纳税额
	       ///[TollLateFeeDiscountTax] [decimal](12, 2) NOT NULL--抵沪違纳金税额
        ///
        /// )



        ///create unique clustered        
        ///index PK_jzTollRpt2019      
        ///on jzTollRpt2019([ID])        
        /// 

        ///CREATE nonclustered
        ///  INDEX IX_jzTollRpt2019_Org ON jzTollRpt2019 ([OrganizationID])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollRpt2019_Year ON jzTollRpt2019 ([Year])

        ///CREATE nonclustered
        ///  INDEX IX_jzTollRpt2019_Period ON jzTollRpt2019 ([Period])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollRpt2019_HouseID ON jzTollRpt2019 ([HouseID])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollRpt2019_CustomerID ON jzTollRpt2019 ([CustomerID])



        ///CREATE nonclustered
        ///  INDEX IX_jzTollRpt2019_TollItemID ON jzTollRpt2019 ([TollItemID])



        ///CREATE nonclustered
        ///  INDEX IX_jzTollRpt2019_TollGetTypeID ON jzTollRpt2019 ([TollGetTypeID])

        /// 

        /// 
        /// 
        /// Create Table  jzTollLastRpt2019 (
	       ///[ID] [int] IDENTITY(1,1) NOT NULL,  --序號
	       /// [Year] [int]  NOT NULL,  --年度
	       ///[Period] [int] NOT NULL,  --期間
          
	       ///[FYear] [int]  NOT NULL,  
	       ///[FPeriod] [int] NOT NULL,

	       ///[OrganizationID] [int]  NOT NULL,  --机构
	       ///[CustomerID] [int] NOT NULL,  --客户
	       ///[HouseID] [int]  NOT NULL,  --房屋
	       ///[TollItemID] [int] NOT NULL,  --费目
	       ///[TollGetTypeID] [int]  NOT NULL,  --受益期間
	       ///[CurrencyId] [int] NOT NULL,  --幣別
	       ///[TaxRate] [decimal](12, 2) NOT NULL,  --稅率
	       ///[ExchangeRate] [decimal](12, 2) NOT NULL,  --匯率


	       ///[TollAmount] [decimal](12, 2) NOT NULL,  --余额金额
	       ///[TollTaxAmount] [decimal](12, 2) NOT NULL,  --余额税额
	       ///[TollLateFeeAmount] [decimal](12, 2) NOT NULL,  --余额違纳金
	       ///[TollLateFeeTaxAmount] [decimal](12, 2) NOT NULL,  -- 余额违纳税额
	       ///[StopTollAmount] [decimal](12, 2) NOT NULL,  -- 余额停车费

	       ///[StopTollTaxAmount] [decimal](12, 2) NOT NULL,  --余额停车费税额
	       ///[StopLateFeeAmount] [decimal](12, 2) NOT NULL,  --余额停车违纳金
	       ///[StopLateFeeTaxAmount] [decimal](12, 2) NOT NULL, --余额停车违纳金税额
	       ///[LastDiscount] [decimal](12, 2) NOT NULL,
	       ///[LastDiscountTax] [decimal](12, 2) NOT NULL,
	       ///[LastLateFeeDiscount] [decimal](12, 2) NOT NULL,
	       ///[LastLateFeeDiscountTax] [decimal](12, 2) NOT NULL
	       /// 

	
        ///
        /// )



        ///create unique clustered        
        ///index PK_jzTollLastRpt2019      
        ///on jzTollLastRpt2019([ID])        
        /// 
        /// 

        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_Org ON jzTollLastRpt2019 ([OrganizationID])



        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_Year ON jzTollLastRpt2019 ([Year])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_Period ON jzTollLastRpt2019 ([Period])



        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_FYear ON jzTollLastRpt2019 ([FYear])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_FPeriod ON jzTollLastRpt2019 ([FPeriod])



        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_HouseID ON jzTollLastRpt2019 ([HouseID])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_CustomerID ON jzTollLastRpt2019 ([CustomerID])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_TollItemID ON jzTollLastRpt2019 ([TollItemID])


        ///CREATE nonclustered
        ///  INDEX IX_jzTollLastRpt2019_TollGetTypeID ON jzTollLastRpt2019 ([TollGetTypeID])


        /// 



        /// </summary>
        public string GetCreateTaleSql(int Year)
        {
            // This follows the same scheme as GetCreateRecTableSql, for the billing tables, so
            // Year 2019 gives jzTollRpt2019 and jzTollLastRpt2019. These tables have no JnlType or
            // SettleTypeID column and no index on either.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            //建立流水表
            sb.AppendLine(@"
IF OBJECT_ID('jzTollRpt" + Year.ToString() + @"', 'U') IS  NULL
BEGIN ");
            // Amounts come in amount and tax pairs for the fee, late fee, parking fee and parking
            // late fee. Each pair appears once for the current period (Cur) and once for the
            // balance (Toll), followed by the discount pairs. Some names differ only in letter
            // case, such as tollLateFeeTaxAmount and TOllLateFeeDiscount. Under a case-sensitive
            // collation, queries must match them exactly.
            sb.AppendLine(@"
Create Table  jzTollRpt" + Year.ToString() + @" (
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
index PK_jzTollRpt" + Year.ToString() + @"      
on jzTollRpt" + Year.ToString() + @"([ID])        
 


CREATE nonclustered
  INDEX IX_jzTollRpt" + Year.ToString() + @"_Org ON jzTollRpt" + Year.ToString() + @" ([OrganizationID])


CREATE nonclustered
  INDEX IX_jzTollRpt" + Year.ToString() + @"_Year ON jzTollRpt" + Year.ToString() + @" ([Year])

CREATE nonclustered
  INDEX IX_jzTollRpt" + Year.ToString() + @"_Period ON jzTollRpt" + Year.ToString() + @" ([Period])


CREATE nonclustered
  INDEX IX_jzTollRpt" + Year.ToString() + @"_HouseID ON jzTollRpt" + Year.ToString() + @" ([HouseID])


CREATE nonclustered
  INDEX IX_jzTollRpt" + Year.ToString() + @"_CustomerID ON jzTollRpt" + Year.ToString() + @" ([CustomerID])



CREATE nonclustered
  INDEX IX_jzTollRpt" + Year.ToString() + @"_TollItemID ON jzTollRpt" + Year.ToString() + @" ([TollItemID])



CREATE nonclustered
  INDEX IX_jzTollRpt" + Year.ToString() + @"_TollGetTypeID ON jzTollRpt" + Year.ToString() + @" ([TollGetTypeID])

 


");
            // As with the receipt tables, an existing table skips this whole block, its indexes
            // included.
            sb.AppendLine(@" End
 



");
            // This table is guarded separately from jzTollRpt, so either one can be created
            // without the other.
            sb.AppendLine(@"
IF OBJECT_ID('jzTollLastRpt" + Year.ToString() + @"', 'U') IS  NULL
BEGIN ");
            // The parking balance columns here are named StopTollAmount, StopLateFeeAmount and so
            // on, not TollStopAmount as in jzTollRpt. Code that moves figures between the two
            // tables has to map each name. Discounts appear only as Last columns rather than as
            // Cur and Toll pairs.
            sb.AppendLine(@"
Create Table  jzTollLastRpt" + Year.ToString() + @" (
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
index PK_jzTollLastRpt" + Year.ToString() + @"      
on jzTollLastRpt" + Year.ToString() + @"([ID])        
 
 

CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_Org ON jzTollLastRpt" + Year.ToString() + @" ([OrganizationID])


CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_Year ON jzTollLastRpt" + Year.ToString() + @" ([Year])


CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_Period ON jzTollLastRpt" + Year.ToString() + @" ([Period])



CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_FYear ON jzTollLastRpt" + Year.ToString() + @" ([FYear])


CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_FPeriod ON jzTollLastRpt" + Year.ToString() + @" ([FPeriod])



CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_HouseID ON jzTollLastRpt" + Year.ToString() + @" ([HouseID])


CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_CustomerID ON jzTollLastRpt" + Year.ToString() + @" ([CustomerID])


CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_TollItemID ON jzTollLastRpt" + Year.ToString() + @" ([TollItemID])


CREATE nonclustered
  INDEX IX_jzTollLastRpt" + Year.ToString() + @"_TollGetTypeID ON jzTollLastRpt" + Year.ToString() + @" ([TollGetTypeID])


 

");
            sb.AppendLine(@" End
 



");

            // The SQL is returned without being executed, as in GetCreateRecTableSql.
            return sb.ToString();
        }

        /// <summary>
        /// Builds the untransferred-receipt tables for Year. Their columns and indexes match
        /// jzRecRpt and jzRecLastRpt column for column; only the table names differ.
        /// </summary>
        public string GetCreateNoTransRecTableSql(int Year)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            //建立流水表
            sb.AppendLine(@"
IF OBJECT_ID('jzNoTransRecRpt" + Year.ToString() + @"', 'U') IS  NULL
BEGIN ");
            // The prefix is jzNoTransRecRpt, with "No" in mixed case, so Year 2019 gives
            // jzNoTransRecRpt2019.
            sb.AppendLine(@"
Create Table  jzNoTransRecRpt" + Year.ToString() + @" (
[ID] [int] IDENTITY(1,1) NOT NULL,
[Year] [int]  NOT NULL,
[Period] [int] NOT NULL,
[JnlType] [int] Not Null,
[OrganizationID] [int]  NOT NULL,
[CustomerID] [int] NOT NULL,
[HouseID] [int]  NOT NULL,
[SettleTypeID] int Not Null,
[TollItemID] [int] NOT NULL,
[TollGetTypeID] [int]  NOT NULL,
[CurrencyId] [int] NOT NULL,
[TaxRate] [decimal](12, 2) NOT NULL,
[ExchangeRate] [decimal](12, 2) NOT NULL,

[CurAmount] [decimal](12, 2) NOT NULL,
[CurTaxAmount] [decimal](12, 2) NOT NULL,
[LastAmount] [decimal](12, 2) NOT NULL,
[LastTaxAmount] [decimal](12, 2) NOT NULL,
[CurFeeAmount] [decimal](12, 2) NOT NULL,
[CurFeeTaxAmount] [decimal](12, 2) NOT NULL,
[LastFeeAmount] [decimal](12, 2) NOT NULL,
[LastFeeTaxAmount] [decimal](12, 2) NOT NULL

 )



create unique clustered        
index PK_jzNoTransRecRpt" + Year.ToString() + @"      
on jzNoTransRecRpt" + Year.ToString() + @"([ID])        
 


CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_Org ON jzNoTransRecRpt" + Year.ToString() + @" ([OrganizationID])



CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_SettleTypeID ON jzNoTransRecRpt" + Year.ToString() + @" ([SettleTypeID])


CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_JnlType ON jzNoTransRecRpt" + Year.ToString() + @" ([JnlType])



CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_Year ON jzNoTransRecRpt" + Year.ToString() + @" ([Year])

CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_Period ON jzNoTransRecRpt" + Year.ToString() + @" ([Period])


CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_HouseID ON jzNoTransRecRpt" + Year.ToString() + @" ([HouseID])


CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_CustomerID ON jzNoTransRecRpt" + Year.ToString() + @" ([CustomerID])



CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_TollItemID ON jzNoTransRecRpt" + Year.ToString() + @" ([TollItemID])



CREATE nonclustered
  INDEX IX_jzNoTransRecRpt" + Year.ToString() + @"_TollGetTypeID ON jzNoTransRecRpt" + Year.ToString() + @" ([TollGetTypeID])

 


");
            sb.AppendLine(@" End
 



");
            // This name is spelled jzNOTransRecLastRpt, with "NO" in capitals, unlike
            // jzNoTransRecRpt above. Under a case-sensitive collation, every reader of this table
            // must use this exact spelling. Index names follow the same spelling.
            sb.AppendLine(@"
IF OBJECT_ID('jzNOTransRecLastRpt" + Year.ToString() + @"', 'U') IS  NULL
BEGIN ");
            sb.AppendLine(@"
Create Table  jzNOTransRecLastRpt" + Year.ToString() + @" (
[ID] [int] IDENTITY(1,1) NOT NULL,
[Year] [int]  NOT NULL,
[Period] [int] NOT NULL,
[JnlType] [int] Not Null,
[FYear] [int]  NOT NULL,
[FPeriod] [int] NOT NULL,
[OrganizationID] [int]  NOT NULL,
[CustomerID] [int] NOT NULL,
[HouseID] [int]  NOT NULL,
[SettleTypeID] [int]  NOT NULL,
[TollItemID] [int] NOT NULL,
[TollGetTypeID] [int]  NOT NULL,
[CurrencyId] [int] NOT NULL,
[TaxRate] [decimal](12, 2) NOT NULL,
[ExchangeRate] [decimal](12, 2) NOT NULL,
[LastAmount] [decimal](12, 2) NOT NULL,
[LastTaxAmount] [decimal](12, 2) NOT NULL,
[LastFeeAmount] [decimal](12, 2) NOT NULL,
[LastFeeTaxAmount] [decimal](12, 2) NOT NULL
 

 )



create unique clustered        
index PK_jzNOTransRecLastRpt" + Year.ToString() + @"      
on jzNOTransRecLastRpt" + Year.ToString() + @"([ID])        
 
 

CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_Org ON jzNOTransRecLastRpt" + Year.ToString() + @" ([OrganizationID])



 

CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_JnlType ON jzNOTransRecLastRpt" + Year.ToString() + @" ([JnlType])



CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_SettleTypeID ON jzNOTransRecLastRpt" + Year.ToString() + @" ([SettleTypeID])


CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_Year ON jzNOTransRecLastRpt" + Year.ToString() + @" ([Year])


CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_Period ON jzNOTransRecLastRpt" + Year.ToString() + @" ([Period])



CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_FYear ON jzNOTransRecLastRpt" + Year.ToString() + @" ([FYear])


CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_FPeriod ON jzNOTransRecLastRpt" + Year.ToString() + @" ([FPeriod])



CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_HouseID ON jzNOTransRecLastRpt" + Year.ToString() + @" ([HouseID])


CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_CustomerID ON jzNOTransRecLastRpt" + Year.ToString() + @" ([CustomerID])


CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_TollItemID ON jzNOTransRecLastRpt" + Year.ToString() + @" ([TollItemID])


CREATE nonclustered
  INDEX IX_jzNOTransRecLastRpt" + Year.ToString() + @"_TollGetTypeID ON jzNOTransRecLastRpt" + Year.ToString() + @" ([TollGetTypeID])


 

");
            // The END closes the guarded block, so a table that already exists keeps only the
            // indexes it already has.
            sb.AppendLine(@" End
 



");

            return sb.ToString();
        }
      
    }
}
