/*
 * Builds the SQL for cash receipt lines of general, meter and temporary tolls. Each of the
 * entities 607, 608 and 610 gets its own union-all branch, and a branch is included when lsBills
 * is null or holds that entity as a key. Each branch joins the receipt line to its toll, cash
 * journal, house, customer and settlement tables, and works out tax-exclusive amounts, late-fee
 * tax and year buckets inside the SQL. When system profile 810 holds a positive month count, the
 * query also counts each house's distinct unpaid months and flags rows. Otherwise both flag
 * columns are constant 0. GetLateFeeTax supplies the late-fee tax expression shared by all
 * branches, and GetCheckFilter supplies a condition on the toll alias x.
 */
using System.Collections;
using System.Collections.Generic;
using Jallevex.Core;
using System;

using Jallevex.BusinessObject;
using System.Text;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Overrides ReciveTollVoucher's query members. The constructor passes all four arguments to
    /// the base unchanged.
    /// </summary>
    class CashCancelTollVoucher : ReciveTollVoucher
    {
        public CashCancelTollVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills) { }
        /// <summary>
        /// Returns no statement list. GetSql below holds this class's query text.
        /// </summary>
        protected override ArrayList GetSqls()
        {
            return null;
        }
        /// <summary>
        /// Returns a SQL expression, not a value, that takes the tax share out of a tax-inclusive
        /// late fee. The formula is fee × rate/100 ÷ ((100+rate)/100), rounded to digit places. For
        /// a fee of 106 at rate 6 it gives 106 × 0.06 ÷ 1.06 = 6.00. With digit 2 the fee itself is
        /// first rounded to 2 places, and any other digit uses a.LateFee as stored. The expression
        /// names the aliases a and, in the fallback case, x, so it only works inside a query that
        /// defines them.
        /// </summary>
        protected string GetLateFeeTax(int digit = 2)
        {
            // Profile 530 is read without an organization argument, unlike profiles 810 and 809 in
            // GetSql.
            object oTaxRate = SystemProfile.GetSystemProfileValueByID(objContext, 530);
            // A missing or zero profile value falls through to each row's own rate. A value that
            // is not numeric makes Convert.ToDecimal throw.
            if (oTaxRate != null && (Convert.ToDecimal(oTaxRate) != 0))//如果设置了系统参数，按系统参数税率反算
            {
                // The configured rate goes into the SQL as a literal, used in both factors. Every
                // row then gets the same rate, whatever its own x.TaxRate is.
                return String.Format("round({0} * ({1}/100.00) / ((100 + {1}) / 100.00),{2})", digit == 2 ? "round(a.LateFee,2)" : "a.LateFee", Convert.ToDecimal(oTaxRate), digit);
            }
            else //根据小数位数不同，分别反算
            {
                // Each toll row's own rate is used here, so rows with different rates get
                // different late-fee tax.
                return String.Format("round({0} * (x.taxRate/100.00) / ((100 + x.TaxRate) / 100.00),{1})", digit == 2 ? "round(a.LateFee,2)" : "a.LateFee", digit);
            }
        }

        /// <summary>
        /// Builds up to three SELECTs whose columns must stay identical in number and order so that
        /// union all can join them. The placeholders mean the same in each branch: {0} organization
        /// filter, {1} GetFilter for that entity, {2} and {3} the extra account and item columns,
        /// {4} six-place late-fee tax (used twice), {5} the house flag column, {6} the unpaid-month
        /// join, {7} the toll flag column, {8} the GetTollBlackJoin join. If lsBills is not null
        /// and holds none of 607, 608 or 610, the result is an empty string.
        /// </summary>
        protected override string GetSql()
        {
            //取系统参数，欠费月份比率（等于0者不判断)
            Object oTaxRate = SystemProfile.GetSystemProfileValueByID(objContext, 810, OrgID);
            // Stays empty unless the month threshold is positive. In that case {6} adds no join,
            // and no column refers to ht.
            String sFilter = "";

            //取系统参数，房屋欠费月份生成账目项
            Object oHouseForegiftItems = SystemProfile.GetSystemProfileValueByID(objContext, 809, OrgID);
            // Holds either a CASE column or a constant. Both forms begin with a comma because they
            // are placed straight after RecIncomeDate in the select list.
            String isHouseBalck = "";

            String isTollBlack = "";
            // The threshold goes through Convert.ToInt32, so the stored value must convert to an
            // integer. Zero or a negative value turns both flags into constants.
            if (oTaxRate != null && Convert.ToInt32(oTaxRate) > 0)//如果设置了系统参数，欠费比率小于等于
            {
                string sItemFilter = "";
                // Profile 809 is a comma-separated list of toll item numbers. A missing or blank
                // value means no item restriction.
                if (oHouseForegiftItems != null && oHouseForegiftItems.ToString().Trim() != "")
                {
                    // The value counts as a list only when a comma appears after its first
                    // character. Single quotes are doubled so that they stay inside the SQL
                    // literal.
                    if (oHouseForegiftItems.ToString().IndexOf(",") > 0)
                    {
                        // Example: A1,B2 becomes " and i.Number in ('A1','B2')". Only the whole
                        // string is trimmed, so in A1, B2 the second number keeps its leading
                        // space.
                        sItemFilter = String.Format(" and i.Number in ('{0}')", oHouseForegiftItems.ToString().Trim().Replace("'", "''").Replace(",", @"','"));
                    }
                    else
                    {
                        sItemFilter = String.Format(" and i.Number = '{0}'", oHouseForegiftItems.ToString().Trim().Replace("'", "''"));
                    }
                }
                // The item filter also sits inside the CASE condition. A row is therefore flagged
                // only when its house has at least the threshold of unpaid months and its own toll
                // item i is in the list. With threshold 3, a house with 4 unpaid months gives 1. A
                // house with 2 unpaid months, or with none (ht.TollMonths null, so the comparison
                // is not true), gives 0.
                isHouseBalck = string.Format(@", case when ht.TollMonths>={0}  {1} then 1 else 0 end as isHouseBlack", oTaxRate, sItemFilter);
                // Flags a row when alias z has a positive ID and isCancel 0. The join at {8} in
                // each branch's FROM clause has to provide z.
                isTollBlack = string.Format(",case when z.ID >0 and z.isCancel=0 then 1 else 0 end as isTollBlack ");


                // Left-joins as ht a count, per house, of distinct unpaid months, with each month
                // keyed as Year*100+Month of ShouldTollDate. UNION drops duplicate month-and-house
                // pairs, so two unpaid general tolls plus a meter toll in the same month count as
                // 1. Only tolls with Received=0 in this organization that match the item filter
                // are counted. Months must not be later than the organization's latest current
                // period (Max(Year*100+Period)). General tolls are also limited to TollGetTypeID
                // below 3.
                sFilter = String.Format(@" left join (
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
) ht on x.HouseID=ht.HOuseID", OrgID, sItemFilter);
            }
            else
            {
                // Constant flag columns keep the select list the same shape whether flagging is on
                // or off.
                isTollBlack = ",0 as isTollBlack";
                isHouseBalck = ",0 as isHouseBlack";
            }


            StringBuilder sb = new StringBuilder();

            // A null lsBills means every bill type. Otherwise only entity ids present as keys are
            // queried, and GetSql itself passes only the key to GetFilter.
            if (lsBills == null || lsBills.ContainsKey(607))
            {
                // Selects general toll receipt lines. For Amount 110, LateFee 4 and TaxRate 6:
                // BaseAmount is 106, BaseTaxAmount is 106×0.06/1.06 = 6.00, and BaseNoTaxAmount is
                // 100.00. The year columns compare the toll's ShouldTollDate with the line's
                // IncomeDate. A later year goes to PastYearRec*, the same year with the same or a
                // later month goes to YearCur*, and the same year with an earlier month goes to
                // YearCurAmount. An earlier year falls in none of them. Lines whose t1 record has
                // isTrans set are left out; lines with no record stay in.
                sb.AppendLine(string.Format(@"select d.BillNO,year(a.IncomeDate)*100+MOnth(a.IncomeDate) as YearPeriod, a.IncomeDate as Date,o.Name as OrgName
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
                ,607 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzCashJnlGeneralTollItem a
                              left join jzGeneralToll x on a.GeneralTollID=x.ID
                              left join jzCashJnl d on a.CashJnlID=d.ID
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
							  left join jzCashJNLTollRecord t1 on t1.CashJnlGeneralTollItemID=a.Id
                              {6}
                             {8}
                where 1=1 and ISNULL(t1.isTrans,0)=0 {0} {1}

", OrgID > 0 ? String.Format(@"and c.OrganizationID={0}", OrgID) : "", GetFilter(607), GetAccountSelect(), GetItemSelect(), GetLateFeeTax(6), isHouseBalck, sFilter, isTollBlack, GetTollBlackJoin("GeneralTollID", "x", "ID")));
            }



            if (lsBills == null || lsBills.ContainsKey(608))
            {
                // A separator is added only after an earlier branch, so the text never starts with
                // union all.
                if (sb.Length > 0) sb.AppendLine(" union all ");
                // Selects meter toll receipt lines with the same columns as the general branch.
                // The toll is joined through MeterTollID, so tax rate, toll-get type and dates
                // come from jzMeterToll.
                sb.AppendLine(String.Format(@"select d.BillNO,year(a.IncomeDate)*100+MOnth(a.IncomeDate) as YearPeriod, a.IncomeDate as Date,o.Name as OrgName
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
                ,608 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzCashJnlMeterTollItem a
                              left join jzMeterToll x on a.MeterTollID=x.ID
                              left join jzCashJnl d on a.CashJnlID=d.ID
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
							  left join jzCashJNLTollRecord t1 on t1.CashJnlMeterTollItemID=a.Id
{6}
{8}
                where 1=1 and ISNULL(t1.isTrans,0)=0 {0} {1}

", OrgID > 0 ? String.Format(@"and c.OrganizationID={0}", OrgID) : "", GetFilter(608), GetAccountSelect(), GetItemSelect(), GetLateFeeTax(6), isHouseBalck, sFilter, isTollBlack, GetTollBlackJoin("MeterTollID", "x", "ID")));
            }

            if (lsBills == null || lsBills.ContainsKey(610))
            {

                // The same separator rule as above keeps union all only between branches.
                if (sb.Length > 0) sb.AppendLine(" union all ");
                // Selects temporary toll receipt lines. TollGetTypeID is a constant 0 here, which
                // keeps the column present for the union.
                sb.AppendLine(string.Format(@"select d.BillNO,year(a.IncomeDate)*100+MOnth(a.IncomeDate) as YearPeriod, a.IncomeDate as Date,o.Name as OrgName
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
                ,610 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzCashJnlTempTollItem a
                              left join jzTempToll x on a.TempTollID=x.ID
                              left join jzCashJnl d on a.CashJnlID=d.ID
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
							  left join jzCashJNLTollRecord t1 on t1.CashJnlTempTollItemID=a.Id
{6}
{8}
                where 1=1 and ISNULL(t1.isTrans,0)=0 {0} {1}

", OrgID > 0 ? String.Format(@"and c.OrganizationID={0}", OrgID) : "", GetFilter(610), GetAccountSelect(), GetItemSelect(), GetLateFeeTax(6), isHouseBalck, sFilter, isTollBlack, GetTollBlackJoin("TempTollID", "x", "ID")));
            }


            // This is only query text; GetSql runs nothing.
            return sb.ToString();
        }

        /// <summary>
        /// Returns a condition that starts with a space and "and", ready to append to a where
        /// clause. It keeps only tolls whose CheckID is positive, using x as the toll alias of
        /// every branch above.
        /// </summary>
        protected override string GetCheckFilter()
        {

            return " and x.CheckID>0";
        }
    }
}
