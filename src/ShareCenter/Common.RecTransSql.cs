/*
 * Builds one T-SQL query that lists checked receipt rows not yet transferred in the current
 * period, with their detail amounts and house, customer and settlement data. GetRecTransSql picks
 * which source tables to include from Type and EntityID. It appends one select block per table
 * into a StringBuilder, joined by "union all", and wraps them in an outer select ordered by
 * EntityID and ID. The shared bill and foregiftbill fragments carry the period, organization and
 * selected-ID filters into every block. The method returns SQL text only and does not run it.
 */
namespace Jallevex.ExtendPort.Data.ShareCenter {
    using System;
    using System.Collections;
    using System.Linq;
    using System.Text;
	using Jallevex.Core;
    public partial class Common {
        /// <summary>
        /// Type chooses a group of blocks: 0 for the cash, bank, other-cash and converter blocks, 1
        /// for the jzPrejnl pair, 2 for jzForegift. EntityID 0 takes every block of that group
        /// except the converter block, which needs EntityID 2275050 exactly. Any other EntityID in
        /// a group adds no select, and so does any Type other than 0, 1 or 2. arrbills, when not
        /// empty, limits the rows to those bill IDs. OrgID limits rows to the organization and also
        /// picks the voucher account numbers.
        /// </summary>
        public static string GetRecTransSql(ObjectContext objContext, int OrgID, ShareCenterConfig config, int EntityID, ArrayList arrbills,int Type) {
            StringBuilder sb = new StringBuilder();
            // Holds the where-clause fragment inserted as {bill} in every block. Each fragment
            // starts with " and " so it can go straight after another condition.
            string bill = "";
            // Inserted only where a block joins alias v. It keeps the rows that the left join to
            // jzForegiftSettle or jzForegiftToPreJnl did not match.
            string foregiftbill = " and  v.id is null";
            // Every branch of the if below filters on a half-open date range: from this period
            // start (inclusive) to one month later (exclusive). The dates are written as
            // yyyy-MM-dd literals for SQL comparison.
            DateTime periodBeginDate = GetCurPeriodBeginDate(objContext, OrgID);
            if (arrbills != null && arrbills.Count > 0)
            {
                // Each entry is turned to a string and kept only if it parses as a long. For
                // example, entries 5, "x" and 7 give "5,7". Convert.ToString turns a null entry
                // into an empty string, which fails TryParse and is dropped. Only numeric text
                // reaches the IN list.
                string ids = string.Join(",", arrbills.ToArray().Select(x => Convert.ToString(x)).Where(x => { long n; return long.TryParse(x, out n); }).ToArray());
                // For converter rows, a caller-supplied ID list is filtered by ID and period only,
                // without the o.ID organization condition that every other case adds.
                if (EntityID==2275050)
                {
                    bill = string.Format(" and a.ID in ({0})   and a.Date>='{1}' and a.Date<'{2}'", ids, periodBeginDate.ToString("yyyy-MM-dd"), periodBeginDate.AddMonths(1).ToString("yyyy-MM-dd"));
                    
                }
                else
                {
                    // Filters by the chosen IDs, by the customer's organization (alias o, joined
                    // in every block), and by the period range.
                    bill = string.Format(" and a.ID in ({0}) and o.ID ={1}  and a.Date>='{2}' and a.Date<'{3}'", ids, OrgID, periodBeginDate.ToString("yyyy-MM-dd"), periodBeginDate.AddMonths(1).ToString("yyyy-MM-dd"));
                    
                }
            }
            else
            {
                // With no bills given, the filter is organization plus period. The format items
                // are numbered out of order: {2} is OrgID, and {0} and {1} are the two dates.
                bill = string.Format(" and o.ID ={2} and a.Date>='{0}' and a.Date<'{1}'", periodBeginDate.ToString("yyyy-MM-dd"), periodBeginDate.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
                foregiftbill = " and  v.id is null";
            }
            // Opens a derived table that every block goes into, so the final order by covers all
            // unioned rows.
            sb.AppendLine(string.Format($@"select * from ("));
            // Counts the blocks added so far. A block adds " union all " before itself only when
            // num is above zero, so the first block has no leading union.
            int num = 0;
            if (Type==0)
            {
                if (EntityID == 0 || EntityID == 424)
                {
                    // The interpolated text is then used as a format string by string.Format with
                    // no arguments. So neither bill nor the GetRecBaseDataSelect text may contain
                    // braces, or Format would read them as format items. The derived table t
                    // unions three detail tables, each tagged with its own DetailEntityID, so one
                    // cash row can give several result rows, one per detail line. The where clause
                    // uses left joins with "is Null" checks to drop rows that have a jzPmJnlRefund
                    // row, are linked to a foregift settle (through foregiftbill), or already sit
                    // in a jzzsReceBill with TransState 1 or 2 and StatusID not 99.
                    sb.AppendLine(string.Format($@"select {424} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{GetRecBaseDataSelect(config, 0)} 
from jzCashJnl a 
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join (
select 607 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,cashjnlID,b.HouseID,b.TollItemID,b.TaxRate from jzCashJnlGeneralTollItem a left join jzGeneralToll b on a.GeneralTollID=b.ID
union all
select 608 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,cashjnlID,b.HouseID,b.TollItemID,b.TaxRate from jzCashJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
union all
select 610 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,cashjnlID,b.HouseID,b.TollItemID,b.TaxRate from jzCashJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
) t on a.ID=t.CashJnlID
left join jzHouse h on t.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzTollItem i on t.TollItemID=i.ID
left join jzPmJnlRefund j on j.EntityID=424 and NewBillID=a.ID 
left join jzForegiftSettle v on a.ID =v.CashJnlID or a.ID=v.ToCashJnlID
left join jzUnionPayConfig w on w.id=a.PosMacID

left join (select BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID=424 and b.TransState>0 and b.TransState<3  and b.StatusID<>99) q on a.ID=q.BillID

 where a.CheckID>0 and a.isTrans=0 and ltrim(a.TransNo)<>'' {bill} and a.SettleAccountID>0  and j.ID is Null  and a.TollRecTypeID=0 {foregiftbill} and q.BillID is Null
"));
                    num++;
                }

                if (EntityID == 0 || EntityID == 425)
                {
                    // The union keyword goes here, and not at the end of the previous block, so
                    // the text stays valid whichever blocks EntityID selects.
                    if (num > 0)
                    { sb.AppendLine(" union all "); }
                    // Same column layout as the cash block, so the two can be unioned. ReceDate
                    // comes from a.Date here, and a.Amount<>0 drops zero-amount bank rows. This
                    // block has no foregift-settle join and does not use foregiftbill.
                    sb.AppendLine(string.Format($@"select {425} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{GetRecBaseDataSelect(config, 0)} 
from jzBankJnl a 
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join (
select 611 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,BankJnlID,b.HouseID,b.TollItemID,a.Amount,a.TaxAmount,b.TaxRate from jzBankJnlGeneralTollItem a left join jzGeneralToll b on a.GeneralTollID=b.ID
union all
select 612 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,BankJnlID,b.HouseID,b.TollItemID,a.Amount,a.TaxAmount,b.TaxRate from jzBankJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
union all
select 614 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,BankJnlID,b.HouseID,b.TollItemID,a.Amount,a.TaxAmount,b.TaxRate from jzBankJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
 ) t on a.ID=t.BankJnlID
left join jzHouse h on t.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzTollItem i on t.TollItemID=i.ID
left join jzPmJnlRefund j on j.EntityID=425 and NewBillID=a.ID 
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID=425 and b.TransState>0 and b.TransState<3   and b.StatusID<>99 ) q on a.ID=q.BillID

                where a.CheckID>0 and a.isTrans=0 and ltrim(a.TransNo)<>''  and a.SettleAccountID>0  {bill} and j.ID is Null and a.Amount<>0 and a.TollRecTypeID=0 and q.BillID is Null
"));
                    num++;
                }

                if (EntityID == 0 || EntityID == 993)
                {
                    if (num > 0)
                    { sb.AppendLine(" union all "); }
                    // jzOtherCashJnl has no detail table, so DetailEntityID and DetailID repeat
                    // the header's entity and ID, and amounts come from the header. CheckNO stands
                    // in the isInvoice and InvoiceNumber columns. The customer is matched by
                    // organization plus customer number, and isNull returns 0 as CustomerID when
                    // none matches.
                    sb.AppendLine(string.Format($@"select {993} as EntityID,a.ID,{993} as DetailEntityID,a.ID as DetailID,'' as DetailBill,a.BillNo,isNull(b.ID,0) as CustomerID,a.Date,case WHEN LTRIM(a.CheckNO)='' then 0 else 1 end as isInvoice,a.CheckNO as InvoiceNumber,a.TaxRate,0 as isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,a.OrganizationID as OrganizationID,a.Customer as Customer,a.Amount,a.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(i.ID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{GetRecBaseDataSelect(config, 0)} 
from jzOtherCashJnl a 
               left join jzCustomer b on a.OrganizationID=b.OrganizationID and a.CusomterNumber=b.Number
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on a.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID            
left join jzHouse h on a.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzTollItem i on a.TollItemID=i.ID
left join jzPmJnlRefund j on j.EntityID=993 and NewBillID=a.ID 
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID=993 and b.TransState>0 and b.TransState<3  and b.StatusID<>99) q on a.ID=q.BillID

                where a.CheckID>0 and a.isTrans=0 {bill} and ltrim(a.TransNo)<>'' and a.SettleAccountID>0  and j.ID is Null  and a.TollRecTypeID=0 and q.BillID is null
"));
                    num++;
                }

                // Runs only when EntityID is exactly 2275050, never for EntityID 0, and so is
                // never unioned with the three blocks above.
                if (EntityID == 2275050)
                {

                    if (num > 0)
                    { sb.AppendLine(" union all "); }
                    // Two unioned branches describe each converter, told apart by the direction
                    // column. Direction 0 reads the jzTollConverterSource rows with DetailEntityID
                    // 922 and negates their amounts. Tax is worked out from the tax-inclusive
                    // amount: Amount 106 at TaxRate 6 gives round(106*0.06/1.06,2)=6.00, so the
                    // row shows -106 and -6.00. Direction 1 lists the positive items of the
                    // converter's own PreJnlID, charged to TransferCustomer when it is above zero
                    // and to CustomerID otherwise. In the vs subquery, Max over the account number
                    // keeps one row per TollItemID for OrgID, so the join does not duplicate rows.
                    sb.AppendLine($@"
                    select {2275050} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
                    ,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,0 as Poundage
                    ,'' as TransNo,t.SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
                    ,isNull(p.id,0) as HouseTypeID
                    ,isNull(t.TollItemID,0) as TollItemID,
                    a.CurrencyID,a.SettleTypeID,isnull(t.IsPending,0) as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,
                    case t.DetailEntityID when 963 then fi.Name else i.Name end as TollItem,
                    a.PreparerID,'无' as PosMacID,'' as PosMac,0 as direction ,isNull(vs.AccountNumber,'') as AccountNumber
                    {GetRecBaseDataSelect(config, 2275050, 0)}
                    from jzTollConverter a 
                    left join jzCustomer b on a.CustomerID=b.ID
                    left join jzCustomerType c on b.CustomerTypeID=c.ID
                    left join jzOrganization o on b.OrganizationID=o.ID
                    left join jzCurrency cy on a.CurrencyID=cy.ID
                    left join (
                       
                         select  distinct t.TollConverterID,{922} as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,-t.Amount as Amount,-round(t.Amount*(t.TaxRate/100.00)/((100.00+t.TaxRate)/100.00),2) as TaxAmount ,BillID,b.HouseID,a.TollItemID,a.TaxRate,b.SettleAccountID,b.IsPending from 
                        jzTollConverter  c
                         left join jzTollConverterSource t on t.TollConverterID=c.ID                      
                         left join jzprjJnlTollItem a on a.ID=t.DetailID and a.PreJnlID=t.BillID
                         left join jzPreJnl b on a.PreJnlID=b.ID and b.ID=t.BIllID
                         where t.DetailEntityID=922                           and a.ID is not null
                      
                        ) t on a.ID=t.TollConverterID
                left join jzHouse h on t.HouseID=h.ID
                left join jzBuild l on h.buildid =l.id
                left join jzCommunity y on l.CommunityID=y.ID
                left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
                left join jzTollItem i on t.TollItemID=i.ID

left join ( select c.TollItemID,isnull(Max(d.Number),'')  as AccountNumber from jzVoucherOrgSet a left join jzzsVoucherSchems b on a.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherSchemsAP c on c.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherAccountID d on c.TaxSubject=d.ID
                      where a.OrganizationID={OrgID}
              group by c.tollItemID
) vs on t.TollItemID=vs.TollItemID

                left join jzForegiftItem fi on t.TollItemID=fi.ID
                left join (select distinct BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={2275050} and b.TransState>0 and b.TransState<3  and b.StatusID<>99) q on a.ID=q.BillID
                    where a.CheckID>0 
                    and a.isTrans=0 
                {bill}
                    and a.TollRecTypeID=0  
                    and q.BillID is Null



            union all 



                    select {2275050} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,b.ID as CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
                    ,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,0 as Poundage
                    ,'' as TransNo,t.SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
                    ,isNull(p.id,0) as HouseTypeID
                    ,isNull(t.TollItemID,0) as TollItemID,
                    a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,
                    i.Name as TollItem,
                    a.PreparerID,'无' as PosMacID,'' as PosMac,1 as direction,isNull(vs.AccountNumber,'') as AccountNumber
                    {GetRecBaseDataSelect(config, 2275050, 0)}
                    from jzTollConverter a 
                    left join jzCustomer  b on (case when a.TransferCustomer>0 then a.TransferCustomer else a.CustomerID end) =b.ID   
                    left join jzCustomerType c on b.CustomerTypeID=c.ID
                    left join jzOrganization o on b.OrganizationID=o.ID
                    left join jzCurrency cy on a.CurrencyID=cy.ID
                    left join (
                
 
                        select distinct c.ID as TollConverterID,{922} as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount as Amount,a.TaxAmount,b.ID as BillID,b.HouseID,a.TollItemID,a.TaxRate,b.SettleAccountID from 
                         jzTollConverter  c
                        
                         left join jzprjJnlTollItem a on a.PreJnlID=c.PreJnlID
                         left join jzPreJnl b on c.PreJnlID=b.id 
                         where a.ID is not null

                      
                        ) t on a.ID=t.TollConverterID
                left join jzHouse h on t.HouseID=h.ID
      
                left join jzBuild l on h.buildid =l.id
                left join jzCommunity y on l.CommunityID=y.ID
                left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
                left join jzTollItem i on t.TollItemID=i.ID
left join ( select c.TollItemID,isnull(Max(d.Number),'')  as AccountNumber from jzVoucherOrgSet a left join jzzsVoucherSchems b on a.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherSchemsAP c on c.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherAccountID d on c.TaxSubject=d.ID
                      where a.OrganizationID={OrgID}
              group by c.tollItemID
) vs on t.TollItemID=vs.TollItemID
                left join (select distinct BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={2275050} and b.TransState>0 and b.TransState<3  and b.StatusID<>99) q on a.ID=q.BillID
                    where a.CheckID>0 
                    and a.isTrans=0 
                {bill}
                    and a.TollRecTypeID=0  
                    and q.BillID is Null




                ");
                    // Counted like the other blocks, although in the Type 0 group no block comes
                    // after it.
                    num++;
                }
            }

            if (Type==1)
            {
                // Unlike the Type 0 blocks, this block and the one below carry an AccountNumber
                // column after the GetRecBaseDataSelect text. Both branches need the same column
                // list so they can be unioned.
                if (EntityID == 0 || EntityID == 746)
                {
                    if (num > 0)
                    { sb.AppendLine(" union all "); }
                    // Covers jzPrejnl rows with isAfterAmount=1. Each row is split into one result
                    // row per jzprjJnlTollItem detail, with DetailBill set to the detail ID cast
                    // to text. The vs join adds the tax account number for each toll item under
                    // OrgID. foregiftbill drops rows linked in jzForegiftToPreJnl.
                    sb.AppendLine(string.Format($@"select {746} as EntityID,a.ID,t.DetailEntityID,t.DetailID,cast(t.DetailID as nvarchar(20)) as DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,a.isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,a.isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{GetRecBaseDataSelect(config, 0)} 
,isNull(vs.AccountNumber,'') as AccountNumber
from jzPrejnl a 
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join (select 922 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.PreJnlID,a.TollItemID,a.Amount,a.TaxAmount,a.TaxRate from jzprjJnlTollItem a left join jzPreJnl b on a.PreJnlID=b.id) t on a.ID=t.PreJnlID
left join jzHouse h on a.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzTollItem i on t.TollItemID=i.ID
left join jzForegiftToPreJnl v on a.ID=v.PrejnlID
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID=746 and b.TransState>0 and b.TransState<3  and b.StatusID<>99) q on a.ID=q.BillID
left join ( select c.TollItemID,isnull(Max(d.Number),'')  as AccountNumber from jzVoucherOrgSet a left join jzzsVoucherSchems b on a.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherSchemsAP c on c.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherAccountID d on c.TaxSubject=d.ID
                      where a.OrganizationID={OrgID}
              group by c.tollItemID
) vs on t.TollItemID=vs.TollItemID
                where a.CheckID>0 and a.isTrans=0 and ltrim(a.TransNo)<>'' and a.SettleAccountID>0 {bill}  {foregiftbill} and a.isAfterAmount=1 and a.TollRecTypeID=0 and q.BillID is Null
"));
                    num++;

                    // Always needed here, because the isAfterAmount=1 block has just been
                    // appended.
                    sb.AppendLine(" union all ");
                    // Covers jzPrejnl rows with isAfterAmount=0 as one row per bill, with no
                    // detail split. The tax rate is fixed at 6 and tax is taken from the gross
                    // amount: Amount 212 gives ROUND(212*0.06/1.06,2)=12.00. The join "on 1=0"
                    // never matches, so every column from alias i is null. A blank AccountNumber
                    // keeps the column list the same as the other branch.
                    sb.AppendLine(string.Format($@"select {746} as EntityID,a.ID,0 as DetailEntityID,0 as DetailID,'' as DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,6 as TaxRate,a.isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,a.Amount, ROUND(a.Amount * 0.06 / 1.06,2) as TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,0 as TollItemID,a.CurrencyID,a.SettleTypeID,a.isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,'物业预收收费' as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{GetRecBaseDataSelect(config, 0)} 
,' ' as AccountNumber
from jzPrejnl a 
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID           
left join jzHouse h on a.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
 left join jzForegiftToPreJnl v on a.ID=v.PrejnlID
left join jzTollItem i on 1=0
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID=746 and b.TransState>0 and b.TransState<3  and b.StatusID<>99) q on a.ID=q.BillID

                where a.CheckID>0 and a.isTrans=0 and ltrim(a.TransNo)<>'' and a.SettleAccountID>0  {bill}  {foregiftbill} and a.isAfterAmount=0 and a.TollRecTypeID=0  and q.BillID is null
"));

                }
            }

            if (Type==2)
            {
                if (EntityID == 0 || EntityID == 468)
                {
                    if (num > 0)
                    { sb.AppendLine(" union all "); }
                    // jzForegift dates live in ReceivedDate, so every "a.Date" in the shared
                    // filter is rewritten. For example " and a.Date>=" becomes " and
                    // a.ReceivedDate>=", which also points the period bounds at ReceivedDate. Tax
                    // columns are constant zeros, and each jzForgiftDetail line gives one row
                    // tagged DetailEntityID 963.
                    sb.AppendLine(string.Format($@"select {468} as EntityID,a.ID,t.DetailEntityID,t.DetailID,Cast(t.DetailID as nvarchar(20)) as DetailBill,a.BillNo,a.CustomerID,a.ReceivedDate as Date,0 as isInvoice,'' as InvoiceNumber,0 as TaxRate,0 as isAfterAmount
,Month(a.ReceivedDate) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,0 as TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(i.ID,0) as TollItemID,a.CurrencyID,a.ReceiveSettleTypeID as SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{GetRecBaseDataSelect(config, 468, 0)} 
from jzForegift a 
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join (select 963 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount,a.ForegiftID,a.ForegiftItemID from jzForgiftDetail a Left Join jzForegift b on a.ForegiftID=b.ID
) t on a.ID=t.ForegiftID
left join jzHouse h on a.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzForegiftItem i on t.ForegiftItemID=i.ID
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={468} and b.TransState>0 and b.TransState<3 and b.StatusID<>99 ) q on a.ID=q.BillID

                where a.CheckID>0 and a.isTrans=0  and a.SettleAccountID>0  and ltrim(a.TransNo)<>'' {bill.Replace("a.Date", "a.ReceivedDate")}   and a.TollRecTypeID=0 and q.BillID is Null
"));
                    num++;
                }
            }
       
            // Closes the derived table, which SQL needs to have an alias, and sorts the combined
            // rows by entity and then by bill ID.
            sb.AppendLine(") t order by EntityID,ID");
       
            return sb.ToString();
        }
    }
}
