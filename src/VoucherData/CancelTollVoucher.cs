/*
 * Builds one SQL Server query text that lists pre-journal toll item rows for general, meter and
 * temporary tolls. Each row carries amounts split into tax and net parts, period buckets, customer
 * and house attributes, and arrears flags. GetSql joins up to three SELECT blocks with union all,
 * and the entity IDs keyed in lsBills decide which blocks are included. GetLateFeeTax supplies the
 * late-fee tax expression, and two system profile values decide whether the arrears columns are
 * computed or fixed at 0. Inherited helpers supply the remaining fragments, and GetCheckFilter
 * adds a condition on the toll record's CheckID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.BusinessObject;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Data.Common;
using Jallevex.BaseSystem.BaseInfo;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Keeps the ReciveTollVoucher construction and replaces its query-building overrides; every
    /// block aliases the toll record as x and the pre-journal item as a, which the fragments from
    /// GetLateFeeTax and GetCheckFilter depend on.
    /// </summary>
    internal class CancelTollVoucher : ReciveTollVoucher
    {
        /// <summary>
        /// Passes context, organization, template and bill selection straight to the base; lsBills
        /// keys are entity IDs (747, 748 and 750 are read here), and a null map selects all three
        /// query blocks in GetSql.
        /// </summary>
        public CancelTollVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate,Dictionary<int,List<int>> _lsBills)
            : base(_objContext,_OrgID,_eoTemplate,_lsBills)
        {
           
        }

        /// <summary>
        /// Supplies no statement list for this class: the override returns null.
        /// </summary>
        protected override System.Collections.ArrayList GetSqls()
        {
            return null;
        }

        /// <summary>
        /// Returns a SQL expression, not a value, for the tax contained in a tax-inclusive late
        /// fee, LateFee * rate / (100 + rate), rounded to digit places. With digit 2 the fee is
        /// first rounded to 2 places; any other digit uses raw a.LateFee. Example: LateFee 106 at
        /// rate 6 gives 106*0.06/1.06 = 6.
        /// </summary>
        protected string GetLateFeeTax(int digit=2)
        {
            // Profile 530 holds an optional fixed late-fee tax percent that takes the place of the
            // per-row rate.
            object _LateFeeTaxPercent = SystemProfile.GetSystemProfileValueByID(objContext, 530);
            // Null or 0 falls back to each row's x.TaxRate, so the expression is only valid inside
            // a query that aliases the toll record as x and the item row as a.
            if (_LateFeeTaxPercent == null || Convert.ToDecimal(_LateFeeTaxPercent) == 0)
            { return string.Format("round({0} * (x.taxRate/100.00) / ((100 + x.TaxRate) / 100.00),{1})", digit == 2? "round(a.LateFee,2)":"a.LateFee", digit); }

            // The fixed percent is inlined as a literal, so every row uses the same rate whatever
            // x.TaxRate holds; a profile value of 9 with digit 6 yields round(a.LateFee *
            // (9/100.00) / ((100 + 9) / 100.00),6).
            return string.Format("round({0} * ({1}/100.00) / ((100 + {1}) / 100.00),{2})", digit == 2 ? "round(a.LateFee,2)" : "a.LateFee", Convert.ToDecimal(_LateFeeTaxPercent), digit);

        }


        /// <summary>
        /// Assembles the voucher source query. First profiles 810 and 809 decide the arrears
        /// columns shared by all blocks, then each selected block is appended. Every block emits
        /// the same columns in the same order, which union all requires, so a column added to one
        /// block must be added to all three. If lsBills is non-null but holds none of 747, 748 or
        /// 750, the result is an empty string.
        /// </summary>
        protected override string GetSql()
        {
            // Profile 810, per organization: the unpaid-month count at which a house is flagged;
            // null or 0 switches the arrears columns to constants.
            object _OwnerNoTollArrears = SystemProfile.GetSystemProfileValueByID(objContext, 810,OrgID);
            string _join = "";
          // Profile 809, per organization: an optional comma-separated list of toll item numbers
          // limiting which items count toward arrears.
          object _OwnerNoTollArrearsTollItemNumbers = SystemProfile.GetSystemProfileValueByID(objContext, 809, OrgID);
          string _fieldStr = "";
          string _casewhen = "";
          // Arrears mode: isHouseBlack comes from the ht subquery and isTollBlack from the alias
          // z.
          if (_OwnerNoTollArrears != null && Convert.ToInt32(_OwnerNoTollArrears) > 0)
          {
              string _tollItemNumberFilter = "";
              if (_OwnerNoTollArrearsTollItemNumbers != null && _OwnerNoTollArrearsTollItemNumbers.ToString().Trim() != "")
              {
                  // IndexOf greater than 0 means a comma after the first character; A01,B02
                  // becomes i.Number in ('A01','B02'), while a single number uses equality. Single
                  // quotes are doubled before commas are expanded, so each value stays one quoted
                  // literal.
                  if (_OwnerNoTollArrearsTollItemNumbers.ToString().IndexOf(",") > 0)
                  {
                      _tollItemNumberFilter = string.Format(" and i.Number in ('{0}')", _OwnerNoTollArrearsTollItemNumbers.ToString().Trim().Replace("'", "''").Replace(",","','"));
                  }
                  else
                  {
                      _tollItemNumberFilter = string.Format(" and i.Number = '{0}'", _OwnerNoTollArrearsTollItemNumbers.ToString().Trim().Replace("'", "''"));
                  }
              }
              // The item filter sits inside the CASE condition, so a row is flagged only when its
              // house's unpaid month count reaches the threshold and its own item number matches.
              // Example: threshold 3 with TollMonths 4 gives 1, TollMonths 2 gives 0, and a house
              // absent from ht has null TollMonths and gives 0.
              _fieldStr = string.Format(", case when ht.TollMonths>={0}  {1} then 1 else 0 end as isHouseBlack", _OwnerNoTollArrears, _tollItemNumberFilter);
          
              // Relies on a join aliased z with ID and isCancel columns, expected from the
              // GetTollBlackJoin fragment placed after _join in each block.
              _casewhen = string.Format(",case when z.ID >0 and z.isCancel=0 then 1 else 0 end as isTollBlack ");
              // ht counts, per house, distinct year-month keys (year*100+month) of unreceived
              // general tolls with TollGetTypeID below 3, meter tolls and temp tolls in this
              // organization that match the item filter, up to the organization's latest current
              // period (max Year*100+Period). UNION drops duplicate month/house pairs and
              // count(distinct) collapses the rest: unpaid general and meter tolls in month 1 plus
              // a meter toll in month 2 give TollMonths 2.
              _join = string.Format(@" left join (
select houseid,count(distinct(YearMonth)) as TollMonths from (
select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID 
    from  jzGeneralToll a left join jzTollItem i on a.TollItemID=i.id
left join jzHouse h on a.HouseID=h.ID 
left join (select OrganizationID,Max(Year*100+Period) as YearPeriod from jzCurrentPeriod Group By OrganizationID ) w on h.OrganizationID=w.OrganizationID

where a.Received=0  and TollGetTypeID<3 and h.OrganizationID={0} {1} and Year(ShouldTollDate)*100+Month(ShouldTollDate)<=w.YearPeriod 
union 
select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID 
    from  jzMeterToll a left join jzTollItem i on a.TollItemID=i.id 
left join jzHouse h on a.HouseID=h.ID 
left join (select OrganizationID,Max(Year*100+Period) as YearPeriod from jzCurrentPeriod Group By OrganizationID ) w on h.OrganizationID=w.OrganizationID

where Received=0  and h.OrganizationID={0} {1} and Year(ShouldTollDate)*100+Month(ShouldTollDate)<=w.YearPeriod 
union
select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID 
    from  jzTempToll a left join jzTollItem i on a.TollItemID=i.id 
left join jzHouse h on a.HouseID=h.ID 
left join (select OrganizationID,Max(Year*100+Period) as YearPeriod from jzCurrentPeriod Group By OrganizationID ) w on h.OrganizationID=w.OrganizationID

where Received=0 and h.OrganizationID={0} {1} and Year(ShouldTollDate)*100+Month(ShouldTollDate)<=w.YearPeriod 
) t group by HouseID 
) ht on x.HouseID=ht.HOuseID", OrgID,_tollItemNumberFilter);
          }
          else
          {
              // Disabled mode still emits both columns as constant 0, so the column list matches
              // the arrears branch and stays identical across the union all blocks; _join stays
              // empty.
              _casewhen = ",0 as isTollBlack";
              _fieldStr = ",0 as isHouseBlack";
          }

        

            // Collects the blocks; its length tells whether a union all separator is needed before
            // the next one.
            StringBuilder strSill = new StringBuilder();
            // 747 selects pre-journal general toll items. Base columns exclude the late fee, and
            // tax is Amount*rate/(100+rate): Amount 106, LateFee 0, TaxRate 6 gives BaseTaxAmount
            // 6.00 and BaseNoTaxAmount 100.00, and the columns ending in 6 use 6 places. A due
            // year later than the income year feeds the PastYearRec columns. In the same year, a
            // due month at or after the income month feeds the YearCur columns, and an earlier due
            // month puts the full Amount in YearCurAmount.
            if (lsBills == null || lsBills.ContainsKey(747))
            {
                //一般收费
                strSill.AppendLine(
                    string.Format(@"select d.BillNO,year(a.IncomeDate)*100+MOnth(a.IncomeDate) as YearPeriod, a.IncomeDate as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,d.InvoiceNumber,d.TransNo
                ,isNull(i.ID,0) as TollItemID,a.Amount as Amount,x.TaxRate as TaxRate,a.TaxAmount as TaxAmount,a.Amount-a.TaxAmount as NoTaxAmount

,(a.Amount-a.LateFee) as BaseAmount
                ,Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),2) as BaseTaxAmount
               ,(a.Amount-a.LateFee) -Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),2) as BaseNoTaxAmount


           ,Round((a.Amount)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as TaxAmount6
               ,(a.Amount) -Round((a.Amount)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as NoTaxAmount6
                ,Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as BaseTaxAmount6
               ,(a.Amount-a.LateFee) -Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as BaseNoTaxAmount6
              ,{4} as LateFeeTax6,a.LateFee-{4} as NoTaxLatefee6 

,case when year(x.ShouldTollDate)>year(a.IncomeDate) then a.Amount-a.TaxAmount else 0 end as PastYearRecNoTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)>=MOnth(a.IncomeDate)) then a.Amount-a.TaxAmount else 0 end as YearCurNoTaxAmount

,case when year(x.ShouldTollDate)>year(a.IncomeDate) then a.TaxAmount else 0 end as PastYearRecTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)>=MOnth(a.IncomeDate)) then a.TaxAmount else 0 end as YearCurTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)<MOnth(a.IncomeDate)) then a.Amount else 0 end as YearCurAmount


                ,cast(0 as money) as Fee
                ,a.Amount as ActualAmount
                ,d.SettleTypeID,p.Name as SettleType,isNull(d.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber,b.Name as BuildName
    ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,x.TollGetTypeID as TollGetTypeID,x.ShouldTollDate,case when x.isTrans=1 then 1 else 0 end as TollTrans
,d.Date as RecIncomeDate
{5}  {7}
                ,747 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzPreJnlGeneralTollItem a
                              left join jzGeneralToll x on a.GeneralTollID=x.ID
                              left join jzPreJnl d on a.PreJnlID=d.ID
                              left join jzHouse h on x.HouseID=h.Id
                              left join jzCustomer c on d.CustomerID=c.ID
                              left join jzTollItem i on x.TollItemID=i.ID
                              left join jzSysUser s on d.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on d.SettleTypeID=p.id
                              left join jzSettleAccount n on d.SettleAccountID=n.ID
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                              {6}
                             {8}
                where 1=1 and a.isTrans=0 {0} {1}

",
 OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "",
GetFilter(747),
GetAccountSelect(),
GetItemSelect(),
GetLateFeeTax(6),_fieldStr,_join,_casewhen,GetTollBlackJoin("GeneralTollID","x","ID")
   ));
            }
            //表前协议
            if (lsBills == null || lsBills.ContainsKey(748))
            {
                // Prefixing union all only when an earlier block exists keeps the text valid for
                // whichever subset of blocks lsBills selects.
                if (strSill.Length > 0) { strSill.AppendLine(" union all "); }
                // Same columns as the 747 block, read from pre-journal meter toll items joined to
                // jzMeterToll. Placeholders: {0} organization filter on the customer, {1}
                // GetFilter for this entity, {2} and {3} account and item selects, {4} late-fee
                // tax at 6 places, {5} and {7} arrears columns, {6} the ht join, {8}
                // GetTollBlackJoin keyed on MeterTollID.
                strSill.AppendLine(
                  string.Format(@"select d.BillNO,year(a.IncomeDate)*100+MOnth(a.IncomeDate) as YearPeriod, a.IncomeDate as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,d.InvoiceNumber,d.TransNo
                ,isNull(i.ID,0) as TollItemID,a.Amount as Amount,x.TaxRate as TaxRate,a.TaxAmount as TaxAmount,a.Amount-a.TaxAmount as NoTaxAmount


,(a.Amount-a.LateFee) as BaseAmount
                ,Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),2) as BaseTaxAmount
               ,(a.Amount-a.LateFee) -Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),2) as BaseNoTaxAmount

   ,Round((a.Amount)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as TaxAmount6
               ,(a.Amount) -Round((a.Amount)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as NoTaxAmount6
                ,Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as BaseTaxAmount6
               ,(a.Amount-a.LateFee) -Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as BaseNoTaxAmount6
              ,{4} as LateFeeTax6,a.LateFee-{4} as NoTaxLatefee6 

,case when year(x.ShouldTollDate)>year(a.IncomeDate) then a.Amount-a.TaxAmount else 0 end as PastYearRecNoTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)>=MOnth(a.IncomeDate)) then a.Amount-a.TaxAmount else 0 end as YearCurNoTaxAmount

,case when year(x.ShouldTollDate)>year(a.IncomeDate) then a.TaxAmount else 0 end as PastYearRecTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)>=MOnth(a.IncomeDate)) then a.TaxAmount else 0 end as YearCurTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)<MOnth(a.IncomeDate)) then a.Amount else 0 end as YearCurAmount

                ,cast(0 as money) as Fee
                ,a.Amount as ActualAmount
                ,d.SettleTypeID,p.Name as SettleType,isNull(d.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber,b.Name as BuildName
 ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,x.TollGetTypeID as TollGetTypeID,x.ShouldTollDate,case when x.isTrans=1 then 1 else 0 end as TollTrans
,d.Date as RecIncomeDate 
{5}   {7}
                ,748 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzPreJnlMeterTollItem a
                              left join jzMeterToll x on a.MeterTollID=x.ID
                              left join jzPreJnl d on a.PreJnlID=d.ID
                              left join jzHouse h on x.HouseID=h.Id
                              left join jzCustomer c on d.CustomerID=c.ID
                              left join jzTollItem i on x.TollItemID=i.ID
                              left join jzSysUser s on d.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on d.SettleTypeID=p.id
                              left join jzSettleAccount n on d.SettleAccountID=n.ID
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
{6}
{8}
                where 1=1 and a.isTrans=0 {0} {1}

",
OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "",
GetFilter(748),
GetAccountSelect(),
GetItemSelect(),GetLateFeeTax(6),_fieldStr,_join,_casewhen,GetTollBlackJoin("MeterTollID","x","ID")
   ));
            }
            //临时收费
            if (lsBills == null || lsBills.ContainsKey(750))
            {
                // 750 selects temporary toll items; TollGetTypeID is the constant 0 here instead
                // of x.TollGetTypeID, so the column still exists for the union.
                if (strSill.Length > 0) { strSill.AppendLine(" union all "); }
                // Joins jzPreJnlTempTollItem to jzTempToll through TempTollID; as in the other
                // blocks, a.isTrans=0 keeps only item rows not yet transferred.
                strSill.AppendLine(
                    string.Format(@"select d.BillNO,year(a.IncomeDate)*100+MOnth(a.IncomeDate) as YearPeriod, a.IncomeDate as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,d.InvoiceNumber,d.TransNo
                ,isNull(i.ID,0) as TollItemID,a.Amount as Amount,x.TaxRate as TaxRate,a.TaxAmount as TaxAmount,a.Amount-a.TaxAmount as NoTaxAmount


,(a.Amount-a.LateFee) as BaseAmount
                ,Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),2) as BaseTaxAmount
               ,(a.Amount-a.LateFee) -Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),2) as BaseNoTaxAmount

   ,Round((a.Amount)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as TaxAmount6
               ,(a.Amount) -Round((a.Amount)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as NoTaxAmount6
                ,Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as BaseTaxAmount6
               ,(a.Amount-a.LateFee) -Round((a.Amount-a.LateFee)*(x.TaxRate/100.00)/((100.00+x.TaxRate)/100.00),6) as BaseNoTaxAmount6
              ,{4} as LateFeeTax6,a.LateFee-{4} as NoTaxLatefee6

,case when year(x.ShouldTollDate)>year(a.IncomeDate) then a.Amount-a.TaxAmount else 0 end as PastYearRecNoTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)>=MOnth(a.IncomeDate)) then a.Amount-a.TaxAmount else 0 end as YearCurNoTaxAmount

,case when year(x.ShouldTollDate)>year(a.IncomeDate) then a.TaxAmount else 0 end as PastYearRecTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)>=MOnth(a.IncomeDate)) then a.TaxAmount else 0 end as YearCurTaxAmount
,case when (year(x.ShouldTollDate)=year(a.IncomeDate) and MOnth(x.ShouldTollDate)<MOnth(a.IncomeDate)) then a.Amount else 0 end as YearCurAmount

                ,cast(0 as money) as Fee
                ,a.Amount as ActualAmount
                ,d.SettleTypeID,p.Name as SettleType,isNull(d.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber,b.Name as BuildName
 ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,0 as TollGetTypeID,x.ShouldTollDate,case when x.isTrans=1 then 1 else 0 end as TollTrans
,d.Date as RecIncomeDate {5} {7}
                ,750 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzPreJnlTempTollItem a
                              left join jzTempToll x on a.TempTollID=x.ID
                              left join jzPreJnl d on a.PreJnlID=d.ID
                              left join jzHouse h on x.HouseID=h.Id
                              left join jzCustomer c on d.CustomerID=c.ID
                              left join jzTollItem i on x.TollItemID=i.ID
                              left join jzSysUser s on d.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on d.SettleTypeID=p.id
                              left join jzSettleAccount n on d.SettleAccountID=n.ID
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
{6}
{8}
                where 1=1 and a.isTrans=0 {0} {1}

",
OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "",
GetFilter(750),
GetAccountSelect(),
GetItemSelect(),GetLateFeeTax(6),_fieldStr,_join,_casewhen,GetTollBlackJoin("TempTollID","x","ID")
   ));
            }

            // The union text, or an empty string when no block was selected.
            return strSill.ToString();
        }

        /// <summary>
        /// Returns a WHERE fragment with a leading " and"; its alias x matches the toll record
        /// joined in every block that GetSql builds.
        /// </summary>
        protected override string GetCheckFilter()
        {
            return " and x.CheckID>0";
        }
    }

    
}
