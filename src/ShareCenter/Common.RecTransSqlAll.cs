/*
 * Builds the text of one SQL query, without running it, that lists receipt rows not yet
 * transferred (isTrans=0), so the caller can execute it and read the rows by column name. The
 * method first turns the optional bill list and the current period start into a shared filter. It
 * then appends one SELECT block per source table, chosen by Type and EntityID: Type 0 covers cash,
 * bank, other-cash and toll-converter bills, Type 1 pre-journals, and Type 2 foregifts. The blocks
 * are joined with UNION ALL inside an outer select ordered by EntityID and ID. Most blocks fan a
 * bill out into one row per detail line and add house, building, community, toll item and
 * receipt-mapping data through left joins.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Jallevex.Core;
using System.Data;
using Newtonsoft.Json.Linq;
using Jallevex.BusinessObject;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
        /// <summary>
        /// Type picks the group of sources and EntityID narrows it. EntityID 0 means every source
        /// of that group except the converter, which is added only when EntityID is exactly
        /// 2275050. A non-empty arrbills limits the read to those bill IDs; otherwise every bill of
        /// OrgID in the current period is read. objContext is used only to look up the period
        /// start, and config only to build the extra columns spliced into each block.
        /// </summary>
        public static string GetRecTransSqlAll(ObjectContext objContext, int OrgID, ShareCenterConfig config, int EntityID, ArrayList arrbills, int Type)
        {
            // Holds the query as it is built; each block is appended as its own line, so the
            // separators and the outer wrapper fall between blocks.
            StringBuilder sb = new StringBuilder();
            // Filter text shared by every block. It starts with " and" so it can follow each
            // block's fixed where condition, and it names columns through the aliases a and o,
            // which every block defines.
            string cashjnlWhere = "";
            // Appended only to the cash-journal and pre-journal blocks, where alias v is a left
            // join to a foregift table. Keeping rows where v.id is null drops bills that have a
            // matching foregift record.
            string whereNo = " and  v.id is null";

            // Period start that both date windows are measured from. The dates are written into
            // the SQL as yyyy-MM-dd literals.
            var dt = GetCurPeriodBeginDate(objContext, OrgID);
            // A null or empty list falls through to the whole-period filter.
            if (arrbills != null && arrbills.Count > 0)
            {
                // Keeps only entries whose text parses as a long and writes the kept text into the
                // IN list as it is. For entries 12, "x" and 7 the list becomes "12,7".
                var billIds = arrbills.ToArray().Select(x => Convert.ToString(x)).Where(s => { long n; return long.TryParse(s, out n); }).ToArray();
                // With explicit bills the window is two months wide: from one month before the
                // period start up to, but not including, one month after it. For a start on the
                // first of month M, it covers months M-1 and M. The o.ID test goes through the
                // customer's organization, so a bill whose customer or organization is not found
                // fails the test and is left out.
                cashjnlWhere = string.Format(" and a.ID in ({0}) and o.ID ={1}  and a.Date>='{2}' and a.Date<'{3}'", string.Join(",", billIds), OrgID, dt.AddMonths(-1).ToString("yyyy-MM-dd"), dt.AddMonths(1).ToString("yyyy-MM-dd"));
            }
            else
            {
                // Without a bill list the window is only the month from the period start, open at
                // its upper end. Note the placeholder order: OrgID is {2} here, while the two
                // dates are {0} and {1}.
                cashjnlWhere = string.Format(" and o.ID ={2} and a.Date>='{0}' and a.Date<'{1}'", dt.ToString("yyyy-MM-dd"), dt.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
                whereNo = " and  v.id is null";

            }
            // Opens a derived table so the union of all blocks can be sorted as a whole by the
            // closing line.
            sb.AppendLine(string.Format("select * from ("));
            // Counts the blocks appended so far. A block writes " union all " before itself only
            // when another block precedes it, so the first block never starts with a separator.
            var idx = 0;

            // Only one Type branch runs per call, so blocks from different groups never share one
            // query. In every block, the text from GetRecBaseDataSelect sits right after PosMac
            // and before ",a.CheckID", so it must be empty or begin with a comma.
            if (Type == 0)
            {
                // Cash-journal block: added for EntityID 0 together with the other Type 0 sources,
                // or alone for 424.
                if (EntityID == 0 || EntityID == 424)
                {
                    // The derived table t unions the general, meter and temporary toll lines
                    // (detail entities 607, 608 and 610), so a bill yields one row per line, with
                    // Amount, TaxAmount, house and toll item taken from the line and its billed
                    // toll. Poundage is zeroed when the settlement account has nopoundage=1; with
                    // no account, s.nopoundage is NULL and the bill's Poundage is kept. The q join
                    // brings in the SourceNo of a receipt bill mapped to the same bill and detail
                    // with TransState 1 or 2 and StatusID other than 99; otherwise SourceNo is
                    // empty.
                    sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{2} ,a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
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
left join jzPmJnlRefund j on j.EntityID={0} and NewBillID=a.ID 
left join jzForegiftSettle v on a.ID =v.CashJnlID or a.ID=v.ToCashJnlID
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID,DetailEntityID,DetailID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID and t.DetailEntityID=q.DetailEntityID and t.DetailID=q.DetailID

 where a.isTrans=0 {1}  {3}
", 424, cashjnlWhere, GetRecBaseDataSelect(config, 0), whereNo));
                    // Later blocks now see idx above 0 and write their own separator.
                    idx = idx + 1;
                }
                // Bank-journal block: added for EntityID 0 or 425.
                if (EntityID == 0 || EntityID == 425)
                {
                    // Needed when EntityID is 0 and the cash-journal block came first.
                    if (idx > 0)
                    {
                        sb.AppendLine(" union all ");
                    }
                    // Bank-journal rows match the cash-journal block column for column. Their
                    // detail entities are 611, 612 and 614, and ReceDate is the bill date. This
                    // block has no foregift join, so whereNo is not applied, and the extra
                    // a.Amount<>0 condition leaves out zero-amount bills.
                    sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{2}  ,a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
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
left join jzPmJnlRefund j on j.EntityID={0} and NewBillID=a.ID 
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID,DetailEntityID,DetailID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID and t.DetailEntityID=q.DetailEntityID and t.DetailID=q.DetailID

                where a.isTrans=0 {1}  and a.Amount<>0
", 425, cashjnlWhere, GetRecBaseDataSelect(config, 0)));
                    idx = idx + 1;
                }
                // In other-cash receipts the customer is matched through organization and customer
                // number, not by ID. Every SELECT in the union must list the same columns in the
                // same order, because UNION ALL lines them up by position and the outer query
                // reads them by the names the first block gives. Here ID is selected in the
                // second position and BillNo in the sixth, as in the other blocks.
                if (EntityID == 0 || EntityID == 993)
                {
                    // Lets the other-cash block follow earlier blocks when EntityID is 0, or stand
                    // first when 993 is asked for alone.
                    if (idx > 0)
                    {
                        sb.AppendLine(" union all ");
                    }
                    // Other-cash bills have no detail table, so each bill gives a single row. Its
                    // DetailEntityID is 993 and its DetailID is the bill ID itself. Amount, tax,
                    // house and toll item come from the bill, and the invoice flag and number use
                    // CheckNO. For the same reason, the q join matches on BillID alone.
                    sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,{0} as DetailEntityID,a.ID as DetailID,'' as DetailBill,a.BillNo,b.ID as CustomerID,a.Date,case WHEN LTRIM(a.CheckNO)='' then 0 else 1 end as isInvoice,a.CheckNO as InvoiceNumber,a.TaxRate,0 as isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,a.Amount,a.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(i.ID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{2}  ,a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
from jzOtherCashJnl a 
               left join jzCustomer b on a.OrganizationID=b.OrganizationID and a.CusomterNumber=b.Number
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID            
left join jzHouse h on a.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzTollItem i on a.TollItemID=i.ID
left join jzPmJnlRefund j on j.EntityID={0} and NewBillID=a.ID 
left join jzUnionPayConfig w on w.id=a.PosMacID
left join (select BillID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID 

                where   a.isTrans=0 {1}    
", 993, cashjnlWhere, GetRecBaseDataSelect(config, 0)));
                    idx = idx + 1;
                }
                // Only this exact EntityID adds the converter block; EntityID 0 does not. Rows
                // with detail entity 963 carry a foregift item in TollItemID, so their TollItem
                // name comes from jzForegiftItem instead of jzTollItem. Rows with 922 take every
                // toll line of the converter's pre-journal, and distinct collapses repeats when
                // several 922 source rows point to the same bill.
                if (EntityID == 2275050)
                {
                    // Never true in practice, because this block runs only when EntityID rules out
                    // the other Type 0 blocks; it keeps the pattern of the other blocks.
                    if (idx > 0)
                    {
                        sb.AppendLine(" union all ");
                    }
                    // Two SELECTs joined by their own UNION ALL read a converter's source lines:
                    // cash-journal lines (607, 608, 610), pre-journal lines (922, 747) and
                    // foregift details (963). Both keep only CheckID>0, TollRecTypeID=0 and no
                    // active receipt mapping (q.BillID is Null), so SourceNo is always empty. The
                    // first half books lines to CustomerID with SettleAccountID fixed at 110. The
                    // second books them to TransferCustomer when above 0, else CustomerID, uses
                    // the source bill's account, and takes only lines with TollItemID>0. Such a
                    // line therefore appears in both halves.
                    sb.AppendLine(string.Format(@"
                    select {0} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
                    ,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,0 as Poundage
                    ,'' as TransNo,110 as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
                    ,isNull(p.id,0) as HouseTypeID
                    ,isNull(t.TollItemID,0) as TollItemID,
                    a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,
                    case t.DetailEntityID when 963 then fi.Name else i.Name end as TollItem,
                    a.PreparerID,'无' as PosMacID,'' as PosMac
                    {2},a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
                    from jzTollConverter a 
                    left join jzCustomer b on a.CustomerID=b.ID
                    left join jzCustomerType c on b.CustomerTypeID=c.ID
                    left join jzOrganization o on b.OrganizationID=o.ID
                    left join jzCurrency cy on a.CurrencyID=cy.ID
                    left join (
                        select  t.TollConverterID,607 as DetailEntityID,DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate from 
                        jzTollConverterSource t 
                        left join jzCashJnlGeneralTollItem a  on a.ID=t.DetailID
                         left join jzGeneralToll b on a.GeneralTollID=b.ID
                         where t.DetailEntityID=607
                         union all
                         select  t.TollConverterID,608 as DetailEntityID,t.DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate from 
                        jzTollConverterSource t 
                        left join jzCashJnlMeterTollItem a  on a.ID=t.DetailID
                         left join jzMeterToll b on a.MeterTollID=b.ID
                         where t.DetailEntityID=608
                         union all
                          select  t.TollConverterID,610 as DetailEntityID,t.DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate from 
                        jzTollConverterSource t 
                        left join jzCashJnlTempTollItem a  on a.ID=t.DetailID
                         left join jzTempToll b on a.TempTollID=b.ID
                         where t.DetailEntityID=610
 
                         union all 
 
                         select distinct  t.TollConverterID,922 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,BillID,b.HouseID,a.TollItemID,a.TaxRate from  
                         jzTollConverter  c
                         left join jzTollConverterSource t on t.TollConverterID=c.ID
                         left join jzprjJnlTollItem a on a.PreJnlID=c.PreJnlID
                         left join jzPreJnl b on c.PreJnlID=b.id 
                         where t.DetailEntityID=922  and t.TollItemID>0 
                         and a.ID is not null

                        union all

                        select  t.TollConverterID,963 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount,0 as TaxAmount,BillID,b.HouseID,a.ForegiftItemID as TollItemID,0 as TaxRate from 
                        jzTollConverterSource t 
                        left join jzForgiftDetail a on a.ID=t.DetailID
                        Left Join jzForegift b on a.ForegiftID=b.ID
                         where t.DetailEntityID=963
 
                         union all 
 
                         select  t.TollConverterID,747 as DetailEntityID,DetailID,b.BillNo as DetailBill,a.Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate from 
                        jzTollConverterSource t 
                        left join jzPreJnlGeneralTollItem a  on a.ID=t.DetailID
                         left join jzGeneralToll b on a.GeneralTollID=b.ID
                         where t.DetailEntityID=747
                        ) t on a.ID=t.TollConverterID
                left join jzHouse h on t.HouseID=h.ID
                left join jzBuild l on h.buildid =l.id
                left join jzCommunity y on l.CommunityID=y.ID
                left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
                left join jzTollItem i on t.TollItemID=i.ID
                left join jzForegiftItem fi on t.TollItemID=fi.ID
                left join (select BillID,DetailEntityID,DetailID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID and t.DetailEntityID=q.DetailEntityID and t.DetailID=q.DetailID
                    where a.CheckID>0 
                    and a.isTrans=0 
                {1}
                    and a.TollRecTypeID=0  
                    and q.BillID is Null


union all 

 select {0} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,b.ID as CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,0 as isAfterAmount
                    ,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,0 as Poundage
                    ,'' as TransNo,t.SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
                    ,isNull(p.id,0) as HouseTypeID
                    ,isNull(t.TollItemID,0) as TollItemID,
                    a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,
                    case t.DetailEntityID when 963 then fi.Name else i.Name end as TollItem,
                    a.PreparerID,'无' as PosMacID,'' as PosMac
                    {2},a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
                    from jzTollConverter a 
                     left join jzCustomer  b on (case when a.TransferCustomer>0 then a.TransferCustomer else a.CustomerID end) =b.ID   
                    left join jzCustomerType c on b.CustomerTypeID=c.ID
                    left join jzOrganization o on b.OrganizationID=o.ID
                    left join jzCurrency cy on a.CurrencyID=cy.ID
                    left join (
                        select  t.TollConverterID,607 as DetailEntityID,DetailID,b.BillNo as DetailBill,a.Amount as Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate,c.SettleAccountID from 
                        jzTollConverterSource t 
                        left join jzCashJnlGeneralTollItem a  on a.ID=t.DetailID
                         left join jzGeneralToll b on a.GeneralTollID=b.ID
                         left join jzCashJnl  c on c.ID=t.BillID
                         where t.DetailEntityID=607 and t.TollItemID>0
                         union all
                         select  t.TollConverterID,608 as DetailEntityID,t.DetailID,b.BillNo as DetailBill,a.Amount as Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate,c.SettleAccountID from 
                        jzTollConverterSource t 
                        left join jzCashJnlMeterTollItem a  on a.ID=t.DetailID
                         left join jzMeterToll b on a.MeterTollID=b.ID
                         left join jzCashJnl  c on c.ID=t.BillID
                         where t.DetailEntityID=608  and t.TollItemID>0
                         union all
                          select  t.TollConverterID,610 as DetailEntityID,t.DetailID,b.BillNo as DetailBill,a.Amount as Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate,c.SettleAccountID from 
                        jzTollConverterSource t 
                        left join jzCashJnlTempTollItem a  on a.ID=t.DetailID
                         left join jzTempToll b on a.TempTollID=b.ID
						left join jzCashJnl  c on c.ID=t.BillID						
                         where t.DetailEntityID=610  and t.TollItemID>0
 
                         union all 
 
                         select distinct  t.TollConverterID,922 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount as Amount,a.TaxAmount,BillID,b.HouseID,a.TollItemID,a.TaxRate,b.SettleAccountID from 
                         jzTollConverter  c
                         left join jzTollConverterSource t on t.TollConverterID=c.ID
                         left join jzprjJnlTollItem a on a.PreJnlID=c.PreJnlID
                         left join jzPreJnl b on c.PreJnlID=b.id 
                         where t.DetailEntityID=922  and t.TollItemID>0 
                         and a.ID is not null

                        union all

                        select  t.TollConverterID,963 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.Amount as Amount,0 as TaxAmount,BillID,b.HouseID,a.ForegiftItemID as TollItemID,0 as TaxRate,b.SettleAccountID from 
                        jzTollConverterSource t 
                        left join jzForgiftDetail a on a.ID=t.DetailID
                        Left Join jzForegift b on a.ForegiftID=b.ID
                         where t.DetailEntityID=963  and t.TollItemID>0
 
                         union all 
 
                         select  t.TollConverterID,747 as DetailEntityID,DetailID,b.BillNo as DetailBill,a.Amount as Amount,a.TaxAmount,BillID,b.HouseID,b.TollItemID,b.TaxRate,c.SettleAccountID from 
                        jzTollConverterSource t 
                        left join jzPreJnlGeneralTollItem a  on a.ID=t.DetailID
                         left join jzGeneralToll b on a.GeneralTollID=b.ID
                         left join jzPreJnl c on c.ID=t.BillID 
                         where t.DetailEntityID=747  and t.TollItemID>0
                        ) t on a.ID=t.TollConverterID
                left join jzHouse h on t.HouseID=h.ID
                left join jzBuild l on h.buildid =l.id
                left join jzCommunity y on l.CommunityID=y.ID
                left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
                left join jzTollItem i on t.TollItemID=i.ID
                left join jzForegiftItem fi on t.TollItemID=fi.ID
                left join (select BillID,DetailEntityID,DetailID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID and t.DetailEntityID=q.DetailEntityID and t.DetailID=q.DetailID
                    where a.CheckID>0 
                    and a.isTrans=0 
                {1}
                    and a.TollRecTypeID=0  
                    and q.BillID is Null


                ", 2275050, cashjnlWhere, GetRecBaseDataSelect(config, 2275050, 0)));
                    idx = idx + 1;
                }
            }
            // Pre-journal group, reached only when Type is 1, so idx is still 0 and the first
            // block opens the union.
            if (Type == 1)
            {
                // Both pre-journal blocks are added together for EntityID 0 or 746.
                if (EntityID == 0 || EntityID == 746)
                {
                    if (idx > 0)
                    {
                        sb.AppendLine(" union all ");
                    }
                    // Pre-journals with isAfterAmount=1 are split into their toll lines from
                    // jzprjJnlTollItem (detail entity 922). DetailBill holds the line ID as text,
                    // while isAfterAmount, isPending and the house come from the bill. Alias v
                    // joins jzForegiftToPreJnl here, so whereNo drops pre-journals linked to a
                    // foregift.
                    sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,t.DetailEntityID,t.DetailID,cast(t.DetailID as nvarchar(20)) as DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,t.TaxRate,a.isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,t.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,a.isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{2}  ,a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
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
left join (select BillID,DetailEntityID,DetailID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID and t.DetailEntityID=q.DetailEntityID and t.DetailID=q.DetailID

                where   a.isTrans=0 {1}  {3} and a.isAfterAmount=1
", 746, cashjnlWhere, GetRecBaseDataSelect(config, 0), whereNo));
                    idx = idx + 1;

                    // The separator needs no check, because the first pre-journal block was just
                    // appended.
                    sb.AppendLine(" union all ");
                    // Pre-journals with isAfterAmount=0 give one row each at bill level.
                    // DetailEntityID, DetailID and TollItemID are 0, amount and tax come from the
                    // bill, and TollItem is fixed text. The join on 1=0 never matches, so every i
                    // column is NULL here, and q matches on BillID alone. A pre-journal whose
                    // isAfterAmount is 1 or 0 appears in exactly one of the two blocks.
                    sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,0 as DetailEntityID,0 as DetailID,'' as DetailBill,a.BillNo,a.CustomerID,a.Date,case WHEN LTRIM(a.InvoiceNumber)='' then 0 else 1 end as isInvoice,a.InvoiceNumber,a.TaxRate,a.isAfterAmount
,Month(a.Date) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,a.Amount,a.TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,0 as TollItemID,a.CurrencyID,a.SettleTypeID,a.isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,'物业预收收费' as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{2}  ,a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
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
left join (select BillID,DetailEntityID,DetailID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID   

                where  a.isTrans=0  {1}  {3} and a.isAfterAmount=0
", 746, cashjnlWhere, GetRecBaseDataSelect(config, 0), whereNo));
                }
            }
            // Foregift group, reached only when Type is 2.
            if (Type == 2)
            {
                // Added for EntityID 0 or 468.
                if (EntityID == 0 || EntityID == 468)
                {
                    if (idx > 0)
                    {
                        sb.AppendLine(" union all ");
                    }
                    // Foregift rows use ReceivedDate for Date and Period, and ReceiveSettleTypeID
                    // for SettleTypeID. There is one row per jzForgiftDetail line (detail entity
                    // 963), named from jzForegiftItem, and the tax and invoice columns are fixed
                    // at zero or empty. The shared filter is adapted by a plain text replace, so "
                    // and a.Date>='...'" becomes " and a.ReceivedDate>='...'".
                    sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,t.DetailEntityID,t.DetailID,Cast(t.DetailID as nvarchar(20)) as DetailBill,a.BillNo,a.CustomerID,a.ReceivedDate as Date,0 as isInvoice,'' as InvoiceNumber,0 as TaxRate,0 as isAfterAmount
,Month(a.ReceivedDate) as Period,a.ReceDate as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t.Amount,0 as TaxAmount,case when s.nopoundage=1 then 0 else a.Poundage end as Poundage
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID
,isNull(i.ID,0) as TollItemID,a.CurrencyID,a.ReceiveSettleTypeID as SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,i.Name as TollItem,a.PreparerID,isnull(w.PosID,'无') as PosMacID,a.PosMacID as PosMac
{2}  ,a.CheckID,a.TollRecTypeID,isNull(q.SourceNo,'') as SourceNo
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
left join (select BillID,DetailEntityID,DetailID,b.SourceNo from jzzsReceBillMap a left join jzzsReceBill b on a.zsReceBillID=b.id where a.EntityID={0} and b.TransState>0 and b.TransState<3 and b.StatusID<>99) q on a.ID=q.BillID and t.DetailEntityID=q.DetailEntityID and t.DetailID=q.DetailID

                where  a.isTrans=0   {1}  
", 468, cashjnlWhere.Replace("a.Date", "a.ReceivedDate"), GetRecBaseDataSelect(config, 468, 0)));
                    idx = idx + 1;
                }
            }
            // Closes the derived table. Sorting by EntityID, then ID, keeps all rows of one bill
            // together, while rows within a bill have no set order.
            sb.AppendLine(") t order by EntityID,ID");
            // The caller receives the text unexecuted and runs it against the database.
            return sb.ToString();
        }
    }
}
