/*
 * Builds the SQL text that reads payable bills with a.isTrans=0 for one of two entity IDs and
 * returns it as five queries: bill headers, tax invoices, cost lines, approval history and, only
 * when bill IDs are passed, per-bill amount summaries. One filter string limits every query either
 * to the listed bill IDs or to the organization's current period. GetAPBaseDataSelect appends
 * configurable extra columns whose expressions name table aliases, so each query must join the
 * aliases its column set can produce. The first four queries are wrapped in an outer select sorted
 * by EntityID and ID. The fifth is returned bare and stays empty without bill IDs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jallevex.Core;
using Jallevex.BusinessObject;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
       

        /// <summary>
        /// Returns the five SQL strings in the order header, invoice, cost line, approval, summary.
        /// EntityID 2274425 produces the jzPurchaseAP variants and 2274448 the jzContractAP
        /// variants. A non-empty arrbills replaces the period filter, and OrgID is used only for
        /// that period filter and its begin date. config only feeds the extra base-data columns.
        /// </summary>
        public static List<string> GetAPTransSQL(ObjectContext objContext, int OrgID, ShareCenterConfig config, int EntityID,ArrayList arrbills)
        {
            // sb collects header rows, sb1 invoice rows, sb2 cost lines, sb3 approval steps and
            // sb4 the amount summary; only the first four get the wrapper opened below.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Text.StringBuilder sb1 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb3 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb4 = new System.Text.StringBuilder();

            // sqlFilter is spliced after each query's own WHERE conditions, so it must begin with
            // a condition joined by 'and'.
            string sqlFilter = "";
            if (arrbills!=null&& arrbills.Count>0 )
            {
                // Bill IDs pass through JoinBillIDs, giving for example ' and a.ID in (101,102)'.
                // No organization or date condition applies in this case, so the listed bills are
                // read regardless of period.
                sqlFilter = string.Format(" and a.ID in ({0})", JoinBillIDs(arrbills));
            }
            else
            {
               

                // Without bill IDs the filter is a half-open month starting at the current
                // period's begin date: a.Date is at or after that date and before the same day one
                // month later, both formatted yyyy-MM-dd. Placeholder {2} is OrgID tested against
                // o.ID, which is why every query below joins jzOrganization as o.
                DateTime beginDate = GetCurPeriodBeginDate(objContext, OrgID);
                sqlFilter = string.Format("and o.ID={2}  and a.Date>='{0}' and a.Date<'{1}'", beginDate.ToString("yyyy-MM-dd"), beginDate.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            // Each opening here is closed by the ') t order by' lines near the end; adding or
            // removing one half alone leaves unbalanced SQL.
            sb.AppendLine(string.Format("select * from ("));
            sb1.AppendLine(string.Format("select * from ("));
            sb2.AppendLine(string.Format("select * from ("));
            sb3.AppendLine(string.Format("select * from ("));

            // iIndex counts entity blocks already appended, so sb gets ' union all ' only between
            // two blocks.
            int iIndex = 0;
            string sIsAdvanceSql;
            // When isExistAdvanceCol returns false the IsAdvance column becomes the constant '否'
            // and a.IsAdvance is never referenced in the SQL text.
            if (isExistAdvanceCol(objContext, EntityID))
            {
                sIsAdvanceSql="case when a.IsAdvance=1 then '是' else '否' end";
            }
            else
            {
                sIsAdvanceSql="'否'";
            }

            // The number is both the branch selector and the value written into each row's
            // EntityID column by the queries below.
            if (EntityID ==2274425)
            {
                // One row per purchase bill. The warehouse-bill and other-invoice subqueries are
                // grouped by PurchaseAPID, so each joins at most one row per bill and headers are
                // not multiplied. ContractNo is the largest linked warehouse BillNO, and
                // ContractName repeats the bill's own BillNo. InvoiceAmount adds the bill's
                // InvoiceAmount to the summed other invoices with nulls as 0, so 100 plus no
                // invoices gives 100. {2} holds the iType 0 extra columns and {3} the IsAdvance
                // expression.
                sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.Date,a.OrganizationID,a.EmployeeID,
a.RelatedOrgID,isnull(ac.name,'') as RelatedOrgName,isnull(ac.OrgCode,'') as OrgCode,isnull(t.BillNO,'') as ContractNo,a.BillNo as ContractName,
a.Amount,isnull(a.InvoiceAmount,0)+isnull(ad.InvoiceAmount,0) as InvoiceAmount,a.PreOffsetAmount,a.ActualAmount,
a.Description, {3} as IsAdvance,isNull(y.Number,'') as ApBizType
{2}
from jzPurchaseAP a 
      left join jzEmployee d on a.EmployeeID=d.id
      left join jzOrganization o on a.organizationid=o.id
      left join jzRelatedOrg as ac on a.RelatedOrgID=ac.id
   left join jzApBizType y on a.ApBizTypeID=y.ID
left join (SELECT     MAX(bb.BillNO) AS BillNO, ba.PurchaseAPID
FROM         jzPurchaseAPFromItem AS ba LEFT OUTER JOIN jzWareHouseBill AS bb ON ba.WareHouseBillID = bb.ID
GROUP BY ba.PurchaseAPID)t on t.PurchaseAPID=a.id
left join (SELECT     PurchaseAPID, SUM(InvoiceAmount) AS InvoiceAmount FROM jzPurchaseAPOtherInvoice AS da GROUP BY PurchaseAPID)ad on a.id=ad.PurchaseAPID

                where  a.isTrans=0  {1}  
", 2274425,sqlFilter, GetAPBaseDataSelect(config, 0, 2274425),sIsAdvanceSql));

                // One cost line per jzPurchaseAPOtherInvoice row; the inner join drops bills
                // without such rows. Price and dInvoiceAmount use PayAmount unless it is null or
                // 0, then InvoiceAmount. TaxRate is stored as a percentage and divided by 100.0,
                // so 13 becomes 0.13. jzMeasureUnit is joined on 1=0 so alias u exists for
                // base-data expressions but is always null, which makes unit ''. The cycle columns
                // and isShare are fixed at 0.
                sb2.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.OrganizationID,isnull(u.Number,'') as unit,
                                case when t.InvoiceType=1  then '是' else '否' end as IsVATInvoice,isnull(tc.Name,'不抵扣') as OffsetType,
                                1 as CurQty,case when isnull(t.PayAmount,0)=0 then t.InvoiceAmount else t.PayAmount end as Price,'' as DiscountRate,
                                convert(float,isnull(t.TaxRate,0)/100.0) as TaxRate,
                                t.TaxAmount,
                                t.NoTaxAmount,
                                case when isnull(t.PayAmount,0)=0 then t.InvoiceAmount else t.PayAmount end as dInvoiceAmount
                                ,0 as cycleID,0 as cycTaxAmount,0 as cycNoTaxAmount,0 as isShare
                                {2}
                                from jzPurchaseAP a 
                                Inner join  jzPurchaseAPOtherInvoice t on t.PurchaseAPID=a.id  
                                Left Join jzzsIsOffset tc on tc.id=t.zsIsOffsetID
                                left join jzOrganization o on a.organizationid=o.id
                             
                                left join jzMeasureUnit u on 1=0
                                left join jzProjectCostType p on p.id=a.ProjectCostTypeID
                                where a.isTrans=0  {1}", 2274425, sqlFilter, GetAPBaseDataSelect(config, 1, 2274425)));


                // Only invoice types 1, 2 and 4 are read. IsVATInvoice is recoded: type 1 gives
                // '2', type 4 gives '85', and type 2 falls to ELSE and gives '1'. IsOffset is the
                // linked offset record's EASOffset, or 0 when none matches. Here alias d is
                // jzzsTransferOut and cy the bill currency, which the iType 2 columns Currency and
                // TransferOutDescription can refer to.
                sb1.AppendLine(string.Format(@"
                    select {0} as EntityID,a.ID,c.TaxNo,c.TaxNumber,c.TaxDate, 
                     CASE c.InvoiceType WHEN 1 THEN '2' when 4 then '85' ELSE '1' END AS IsVATInvoice, 
                     isnull(z.EASOffset,0) as IsOffset,c.OffsetAmount,case when isnull(c.PayAmount,0)=0 then c.InvoiceAmount else c.PayAmount end AS InvoiceAmount,c.InvoiceToDate,
                     convert(float,isnull(c.TaxRate,0)/100.0) as TaxRate,c.TaxAmount,c.NoTaxAmount,cy.Name as CurrencyName,c.VerifyStatus,c.FilePage,
                     c.BuyerTaxNumber,c.TaxCheckCode,c.PayTaxAmount,c.OffsetTaxAmount,c.TransferOutTax,c.Buyer,c.Saler,c.CertInfo,c.GoodName
                    {2}
                    from jzPurchaseAP a left join jzCurrency cy on a.CurrencyID=cy.id 
                        inner join jzPurchaseAPOtherInvoice c on c.PurchaseAPID=a.id
                        left join jzzsTransferOut d on c.zsTransferOutID=d.id
                        left join jzzsIsOffset z on z.id=c.zsIsOffsetID
                        left join jzOrganization o on a.organizationid=o.id
                    where  a.isTrans=0 and c.InvoiceType in (1,2,4) {1} ",2274425, sqlFilter, GetAPBaseDataSelect(config, 2, 2274425)));

                // Approval trail as a union of two sources. The first branch takes, per workflow
                // instance, the activity with the smallest OrderID above 0 and reports it as a
                // submission timed by BeginTime; its left join to opinions can repeat rows, which
                // distinct collapses. The second branch lists every recorded opinion with its
                // approve action name. Both are limited to workflow rows of EntityID {0}, and
                // CheckBy falls back from the user name to the employee name.
                sb3.AppendLine(string.Format(@"select {0} as EntityID,a.ID,isnull(c.Name,d.name) as CheckBy,b.Point,b.AproveOpinion,b.AproveDate,b.Approve
                    from jzPurchaseAP a inner join (select distinct ab.SysUserID,aa.QualifiedId as  Point,'发起' as AproveOpinion,BeginTime as AproveDate,'提交' as Approve,aa.BillID
                                        from jzwfAcitvityInstance aa inner join jzwfworkflowinstance ab on aa.WorkflowInstanceID=ab.id 
	left join jzwfApproveOpinion as t3 on aa.ID=t3.wfAcitvityInstanceID  
    inner join (select WorkflowInstanceID,min(OrderID) as orderID from jzwfAcitvityInstance where orderid>0 group by WorkflowInstanceID) as c on c.WorkflowInstanceID=aa.WorkflowInstanceID and aa.orderid=c.orderid 
where aa.EntityID={0} 
                                        union all
                                        select bb.SysUserID,e.QualifiedId as Point,bb.AproveOpinion,bb.AproveDate,f.name as Approve,bb.BillID
                                        from jzwfApproveOpinion bb 
                                           inner join jzwfAcitvityInstance e on e.id=bb.wfAcitvityInstanceID
                                           inner join jzwfActivityApprove f on bb.wfActivityApproveID=f.id
                                           where bb.EntityID={0})b on b.BillID=a.ID
                        left join jzSysUser c on b.SysUserID=c.ID
                        left join jzEmployee d on d.SysUserID=c.ID
                        left join jzOrganization o on a.organizationid=o.id
                   where  a.isTrans=0 {1} ", 2274425, sqlFilter));


                // The summary filters on concrete IDs only, so without bills sb4 stays empty and
                // the fifth list entry is an empty string.
                if (arrbills != null && arrbills.Count > 0)
                {
                // One row per listed purchase bill. ContractAmount sums
                // jzPurchaseAPDetail.InvoiceAmount, InvoicedAmount and InvoiceAmount both sum
                // PayAmount of other invoices, and ToPrePayAmount sums pre-item OffsetAmount.
                // ThisAmount is ActualAmount, while paid, to-pay and in-way amounts are fixed 0.
                // Each subquery is grouped per bill, so the left joins keep one row per bill and
                // missing sums become 0 through isNull.
                sb4.AppendLine(string.Format(@"

select a.ID ,t3.InvoiceAmount as ContractAmount,isNull(t1.Amount,0) as InvoicedAmount
,0 as PayedAmount,0 as ToPayAmount,isNull(t2.PrePayAmount,0) as ToPrePayAmount 
,a.ActualAmount as ThisAmount,0 as InWayAmount ,isNull(t1.Amount,0) as  InvoiceAmount 
from jzPurchaseAp a left join 
(
  select PurchaseApID,Sum(PayAmount) as Amount from jzPurchaseAPOtherInvoice group by PurchaseApID

) t1 on a.ID=t1.PurchaseApID
left join (
select a.PurchaseApID,sum(a.OffsetAmount) as PrePayAmount from jzPurchaseAPPreItem  a  group by a.PurchaseApID

) t2 on a.ID=t2.PurchaseApID
left join 
(
 select  a.PurchaseApID,sum(a.InvoiceAmount) as InvoiceAmount from jzPurchaseAPDetail a group by a.PurchaseApID

) t3 on a.ID=t3.PurchaseApID
where a.ID in ({0})

", JoinBillIDs(arrbills)));
                }
                iIndex++;
            }

            // 2274448 builds the same four query kinds over jzContractAP, plus a contract-based
            // summary when bill IDs are given.
            if (EntityID == 2274448)
            {
                if (iIndex>0)
                {
                     sb.AppendLine(" union all ");
                }

              
                

                // ContractNo is the largest contract BillNO among the bill's jzContractAPFromItem
                // links. ContractName is the CName of the jzArApContract row matched by that
                // BillNo rather than by ID. isBillPay is 1 only when IsUnifiedPayment is 1, so
                // null or any other value gives 0.
                sb.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.Date,a.OrganizationID,a.EmployeeID,
a.RelatedOrgID,isnull(ac.name,'') as RelatedOrgName,isnull(ac.OrgCode,'') as OrgCode,isnull(t.BillNO,'') as ContractNo,isnull(ae.CName,'') as ContractName,
a.Amount,isnull(a.InvoiceAmount,0)+isnull(ad.InvoiceAmount,0) as InvoiceAmount,a.PreOffsetAmount,a.ActualAmount,
a.Description,{3} as IsAdvance,isNull(y.Number,'') as ApBizType,case when IsUnifiedPayment=1 then 1 else 0 end as isBillPay
{2}
from jzContractAP a 
      left join jzEmployee d on a.EmployeeID=d.id
      left join jzOrganization o on a.organizationid=o.id
      left join jzApBizType y on a.ApBizTypeID=y.ID
      left join jzRelatedOrg as ac on a.RelatedOrgID=ac.id
left join (SELECT     MAX(bb.BillNO) AS BillNO, ba.ContractAPID
FROM         jzContractAPFromItem AS ba LEFT JOIN jzArApContract AS bb ON ba.ArApContractID = bb.ID
GROUP BY ba.ContractAPID)t on t.ContractAPID=a.id
left join jzArApContract as ae on t.BillNo=ae.BillNo
left join (SELECT     ContractAPID, SUM(InvoiceAmount) AS InvoiceAmount FROM jzContractAPOtherInvoice AS da GROUP BY ContractAPID)ad on a.id=ad.ContractAPID

                where  a.isTrans=0  {1}  
",2274448, sqlFilter, GetAPBaseDataSelect(config, 0, 2274448), sIsAdvanceSql));

              


                // Four union branches split contract bills by IsSignContract and by whether a
                // jzContractAPCycleShare row matches. Unsigned bills draw lines from
                // jzContractAPCycle and signed bills from jzContractAPFromItem. 'ae.id is null'
                // keeps unshared lines at their own amounts, and 'is not null' emits one line per
                // share, with organization and offset from the share. Shared lines recompute tax
                // from Amount-DeductionAmount: 113 at rate 13 gives NoTaxAmount
                // round(11300/113,2)=100.00 and TaxAmount 13.00, while rate 0 gives tax 0.
                sb2.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.OrganizationID,'' as unit,case when b.InvoiceType=1 THEN '是' ELSE '否' END AS IsVATInvoice,isnull(tc.Name,'不抵扣') as OffsetType,
                                1 as CurQty,b.Amount-b.DeductionAmount as Price,'' as DiscountRate,convert(float,isnull(b.TaxRate,0)/100.0) as TaxRate,b.Tax as TaxAmount,b.NoTaxAmount,b.Amount-b.DeductionAmount as dInvoiceAmount
                                ,b.ID as cycleID,b.Tax as cycTaxAmount,b.NoTaxAmount as cycNoTaxAmount,0 as isShare,isNull(y.Number,'') as ApBizType
                                {2}
                                from jzContractAP a
                                left join jzOrganization o on a.organizationid=o.id
                                inner join jzContractAPCycle b on b.ContractAPID=a.id
                                Left Join jzzsIsOffset tc on tc.id=b.zsIsOffsetID 
                                left join jzContractAPCycleShare ae on ae.ContractCycleID=b.ContractCycleID and b.ContractAPID=ae.ContractAPID
                                left join jzProjectCostType p on p.id=a.ProjectCostTypeID
                                left join jzApBizType y on a.ApBizTypeID=y.ID
                                where a.isTrans=0 and IsSignContract=0 and ae.id is null {1}
                                union all
                                select {0} as EntityID,a.ID,ae.OrganizationID,'' as unit,case when ae.InvoiceType=1 THEN '是'  ELSE '否' END as IsVATInvoice,isnull(tc.Name,'不抵扣') as OffsetType,
                                1 as CurQty,ae.Amount-ae.DeductionAmount as Price,'' as DiscountRate,convert(float,isnull(b.TaxRate,0)/100.0) as TaxRate,
                                case when b.TaxRate>0 then Cast((ae.Amount-ae.DeductionAmount)-Round((ae.Amount-ae.DeductionAmount)*100.0/(100.0+b.TaxRate),2) as decimal(16,2)) else 0 end as TaxAmount,
                                case when b.TaxRate>0 then Cast(Round((ae.Amount-ae.DeductionAmount)*100.0/(100.0+b.TaxRate),2) as decimal(16,2)) else Cast(ae.Amount-ae.DeductionAmount as decimal(16,2)) end as NoTaxAmount,
                                ae.Amount-ae.DeductionAmount as dInvoiceAmount,b.ID as cycleID,b.Tax as cycTaxAmount,b.NoTaxAmount as cycNoTaxAmount,1 as isShare,isNull(y.Number,'') as ApBizType
                                {2}
                                from jzContractAP a
                                inner join jzContractAPCycle b on b.ContractAPID=a.id
                                left join jzContractAPCycleShare ae on ae.ContractCycleID=b.ContractCycleID and b.ContractAPID=ae.ContractAPID
                                Left Join jzzsIsOffset tc on tc.id=ae.zsIsOffsetID  
                                left join jzOrganization o on ae.organizationid=o.id
                                left join jzProjectCostType p on p.id= (case when ae.ProjectCostTypeID=0 then a.ProjectCostTypeID else ae.ProjectCostTypeID end)
                                left join jzApBizType y on (case when ae.ProjectCostTypeID=0 then a.ApBizTypeID else  ae.ApBizTypeID end)=y.ID
                                where a.isTrans=0 and IsSignContract=0 and ae.id is not null {1}
                                union all

                                select {0} as EntityID,a.ID,a.OrganizationID,'' as unit,case when b.InvoiceType = 1 THEN '是' ELSE '否' END AS IsVATInvoice,isnull(tc.Name,'不抵扣') as OffsetType,
                                1 as CurQty,b.InvoiceAmount as Price,'' as DiscountRate,convert(float,isnull(b.TaxRate,0)/100.0) as TaxRate,b.TaxAmount,b.NoTaxAmount,b.InvoiceAmount as dInvoiceAmount
                                ,b.ID as cycleID,b.TaxAmount as cycTaxAmount,b.NoTaxAmount as cycNoTaxAmount,0 as isShare,isNull(y.Number,'') as ApBizType
                                {2}
                                from jzContractAP a
                                left join jzOrganization o on a.organizationid=o.id
                                inner join jzContractAPFromItem b on b.ContractAPID=a.id
                                left join jzContractAPCycleShare ae on  b.ContractAPID=ae.ContractAPID  and b.ArApContractID=ae.ArApContractID
                                Left Join jzzsIsOffset tc on tc.id=b.zsIsOffsetID 
                                left join jzProjectCostType p on p.id=a.ProjectCostTypeID
                                left join jzApBizType y on a.ApBizTypeID=y.ID
                                where a.isTrans=0 and ae.ID is null  and IsSignContract=1 {1}

union all

 select {0} as EntityID,a.ID,ae.OrganizationID,'' as unit,case when ae.InvoiceType=1 THEN '是'  ELSE '否' END as IsVATInvoice,isnull(tc.Name,'不抵扣') as OffsetType,
                                1 as CurQty,ae.Amount-ae.DeductionAmount as Price,'' as DiscountRate,convert(float,isnull(b.TaxRate,0)/100.0) as TaxRate,
                                case when b.TaxRate>0 then Cast((ae.Amount-ae.DeductionAmount)-Round((ae.Amount-ae.DeductionAmount)*100.0/(100.0+b.TaxRate),2) as decimal(16,2)) else 0 end as TaxAmount,
                                case when b.TaxRate>0 then Cast(Round((ae.Amount-ae.DeductionAmount)*100.0/(100.0+b.TaxRate),2) as decimal(16,2)) else Cast(ae.Amount-ae.DeductionAmount as decimal(16,2)) end as NoTaxAmount,
                                ae.Amount-ae.DeductionAmount as dInvoiceAmount,b.ID as cycleID,b.TaxAmount as cycTaxAmount,b.NoTaxAmount as cycNoTaxAmount,1 as isShare,isNull(y.Number,'') as ApBizType
                                {2}
                                from jzContractAP a
                                inner join jzContractAPFromItem b on b.ContractAPID=a.id
                                left join jzContractAPCycleShare ae on  b.ContractAPID=ae.ContractAPID  and b.ArApContractID=ae.ArApContractID
                                Left Join jzzsIsOffset tc on tc.id=ae.zsIsOffsetID  
                                left join jzOrganization o on ae.organizationid=o.id
                                left join jzProjectCostType p on p.id= (case when ae.ProjectCostTypeID=0 then a.ProjectCostTypeID else ae.ProjectCostTypeID end)
                                left join jzApBizType y on (case when ae.ProjectCostTypeID=0 then a.ApBizTypeID else  ae.ApBizTypeID end)=y.ID
                                where a.isTrans=0 and IsSignContract=1 and ae.id is not null {1}

                               

", 2274448, sqlFilter,  GetAPBaseDataSelect(config, 1, 2274448)));

                // Same type filter and IsVATInvoice recoding as the purchase invoice query, read
                // from jzContractAPOtherInvoice; InvoiceAmount prefers PayAmount unless it is null
                // or 0.
                sb1.AppendLine(string.Format(@"
                    select {0} as EntityID,a.ID,c.TaxNo,c.TaxNumber,c.TaxDate,
                           CASE c.InvoiceType WHEN 1 THEN '2' when 4 then '85' ELSE '1' END AS IsVATInvoice,
                           isnull(z.EASOffset,0) as IsOffset,c.OffsetAmount,case when isnull(c.PayAmount,0)=0 then c.InvoiceAmount else c.PayAmount end as InvoiceAmount,c.InvoiceToDate,
                       convert(float,isnull(c.TaxRate,0)/100.0) as TaxRate,c.TaxAmount,c.NoTaxAmount,cy.Name as CurrencyName,c.VerifyStatus,c.FilePage,c.BuyerTaxNumber,
                      c.TaxCheckCode,c.PayTaxAmount,c.OffsetTaxAmount,c.TransferOutTax,c.Buyer,c.Saler,c.CertInfo,c.GoodName
                     {2}
                    from jzContractAP a left join jzCurrency cy on a.CurrencyID=cy.id 
                        inner join jzContractAPOtherInvoice c on c.ContractAPID=a.id
                        left join jzzsTransferOut d on c.zsTransferOutID=d.id
                        left join jzzsIsOffset z on z.id=c.zsIsOffsetID
                        left join jzOrganization o on a.organizationid=o.id
                    where  a.isTrans=0 and c.InvoiceType in (1,2,4) {1} ",2274448, sqlFilter, GetAPBaseDataSelect(config, 2, 2274448)));

                // Same two-part approval trail as for purchase bills, joined to jzContractAP and
                // limited to workflow rows of EntityID 2274448.
                sb3.AppendLine(string.Format(@"select {0} as EntityID,a.ID,isnull(c.Name,d.name) as CheckBy,b.Point,b.AproveOpinion,b.AproveDate,b.Approve
                    from jzContractAP a inner join (select distinct ab.SysUserID,aa.QualifiedId as Point,'发起' as AproveOpinion,BeginTime as AproveDate,'提交' as Approve,aa.BillID
                                        from jzwfAcitvityInstance aa inner join jzwfworkflowinstance ab on aa.WorkflowInstanceID=ab.id 
	left join jzwfApproveOpinion as t3 on aa.ID=t3.wfAcitvityInstanceID 
    inner join (select WorkflowInstanceID,min(OrderID) as orderID  from jzwfAcitvityInstance  where OrderID>0  group by WorkflowInstanceID) as c on c.WorkflowInstanceID=aa.WorkflowInstanceID and aa.orderid=c.orderid 
where aa.EntityID={0} 
 
                                        union all
                                        select bb.SysUserID,e.QualifiedId as Point,bb.AproveOpinion,bb.AproveDate,f.name as Approve,bb.BillID
                                        from jzwfApproveOpinion bb 
                                           inner join jzwfAcitvityInstance e on e.id=bb.wfAcitvityInstanceID
                                           inner join jzwfActivityApprove f on bb.wfActivityApproveID=f.id
                                           where bb.EntityID={0})b on b.BillID=a.ID
                        left join jzSysUser c on b.SysUserID=c.ID
                        left join jzEmployee d on d.SysUserID=c.ID
                        left join jzOrganization o on a.organizationid=o.id
                   where  a.isTrans=0 {1} ",2274448, sqlFilter));


                if (arrbills != null && arrbills.Count > 0)
                {
                // Rows start from jzContractApFromItem and are grouped per bill and
                // IsSignContract, so a bill linked to several contracts contributes several rows.
                // Bill-level values repeat on each row, and avg returns them once: three links
                // with ActualAmount 500 give 500, where sum would give 1500. Contract-level values
                // are summed over the links. Signed bills take EstimatedAmount and report 0 paid,
                // to-pay and in-way. In t5, InvoiceAmount is the sum of payAmount and Amount the
                // sum of InvoiceAmount.
                sb4.AppendLine(string.Format(@"

select a.ContractApID as ID
,case when c.IsSignContract=1 then avg(isNull(c.EstimatedAmount,0)) else Sum(isNull(b.TotalAmount,0)) end as ContractAmount
,case when c.IsSignContract =1 then avg(t5.Amount) else sum(t.Amount) end as InvoicedAmount
,Sum(case when c.IsSignContract =1 then 0 else isNull(t2.PayedAmount,0) end) as PayedAmount
,Sum(case when c.IsSignContract =1 then 0 else isNull(t2.toPayAmount,0) end) as ToPayAmount
,avg(isNull(t3.ToPrePayAmount,0)) as ToPrePayAmount
,avg(isNull(c.ActualAmount,0)) as ThisAmount
,Sum(case when c.IsSignContract =1 then 0 else isnull(t4.inwayAmount,0) end) as inwayamount
,avg(case when c.IsSignContract =1 then isNull(t5.Amount,0)  else isNull(t5.InvoiceAmount,0) end) as InvoiceAmount
 from jzContractApFromItem a
      left join jzArapContract b on a.ArapContractID=b.ID
      left join jzContractAp c on a.ContractApID=c.ID
left join (

select a.ArapContractID,Sum(isNull(c.InvoiceAmount,0)) as Amount from jzContractApFromItem a 
left join jzContractAp b on a.ContractApId=b.ID
left join jzContractAPOtherInvoice c on b.id=c.ContractApID
 where b.CheckID>0  group by a.ArapContractID

) t on a.ArapContractID=t.ArapContractID
left join (
select ArapContractID,Sum(PayedAmount) as PayedAmount,sum(toPayAmount) as ToPayAmount from (
   select ArapContractID,Sum(case when d.isTrans=1 then b.Amount else 0 end) as PayedAmount 
,Sum(case when d.isTrans=0 then b.Amount else 0 end) as toPayAmount 
from jzContractCycle  a left join jzAPList b on a.ArapID=b.ID
                                                    left join jzPaydetail c on b.ID=c.APListID
                                                    left join jzPay d on c.PayID=d.ID
                                                     where d.ID>0 group by a.ArapContractID
   union all
     select t.ArapContractID,Sum(case when d.isTrans=1 then b.Amount else 0 end) as PayedAmount 
,Sum(case when d.isTrans=0 then b.Amount else 0 end) as toPayAmount 
 from jzArApCycleCheckAmount  a left join jzAPList b on a.ArapID=b.ID
                                                    left join jzPaydetail c on b.ID=c.APListID
                                                    left join jzPay d on c.PayID=d.ID
                                                    left join jzContractCycle t on a.ContractCycleID=t.ID
                                                     where d.ID>0 group by t.ArapContractID

union all
   select  b.ID  as ArapContractID,Sum(a.Amount) as PayedAmount 
,0 as toPayAmount    from jzPrePay   a  
 left join jzArapContract b on a.RefBillID=b.ID and RefEntityID=2270403 
  where a.isTrans=1 and b.ID>0 group by b.ID

  ) t group by ArapContractID
 

) t2 on a.ARAPContractID=t2.ARAPContractID 

left join (
   select  b.ID  as ContractAPID,Sum(a.OffsetAmount) as ToPrePayAmount 
,0 as toPayAmount    from jzContractAPPreItem   a  
 left join jzContractAP b on a.ContractAPID=b.ID
 
  group by b.ID

) t3 on a.ContractAPID=t3.ContractAPID 
left join (

select a.ArapContractID 
,Sum(case when a.ContractApID not in ({0}) then ActualAmount else 0 end) as InWayAmount 
from jzContractApFromItem a left join jzContractAp b on a.ContractApId=b.ID where b.CheckID=0  group by a.arapContractID

) t4 on a.ARAPContractID=t4.ARAPContractID 
left join (

select ContractApID,sum(payAmount) as InvoiceAmount,sum(InvoiceAmount) as Amount from jzContractAPOtherInvoice a  group by ContractApID

) t5 on a.ContractApID=t5.ContractApID
 
where a.ContractApID in ({0})

 group by a.ContractApID,c.IsSignContract

", JoinBillIDs(arrbills)));
                }
                // Records the contract block as appended so a later block would be joined with
                // union all.
                iIndex++;

                iIndex++;
            }

            // Closes the derived tables opened at the start; the approval query also sorts by
            // AproveDate so each bill's steps come out in time order.
            sb.AppendLine(") t order by EntityID,ID");
            sb1.AppendLine(") t order by EntityID,ID");
            sb2.AppendLine(") t order by EntityID,ID");
            sb3.AppendLine(") t order by EntityID,ID,AproveDate");


            // The list position is the only thing that tells the queries apart; sb4 carries no
            // wrapper or sort.
            return new List<string> { sb.ToString(), sb1.ToString(), sb2.ToString(), sb3.ToString(), sb4.ToString() };



        }

        /// <summary>
        /// Produces the comma-separated list used inside the IN clauses. Each element goes through
        /// Convert.ToInt64, so a null element becomes 0 and a non-numeric one throws rather than
        /// reaching the SQL text. A null or empty list gives an empty string.
        /// </summary>
        private static string JoinBillIDs(ArrayList arrbills)
        {
            List<string> ids = new List<string>();
            if (arrbills != null)
            {
                foreach (object bill in arrbills)
                {
                    ids.Add(Convert.ToInt64(bill).ToString());
                }
            }
            return string.Join(",", ids.ToArray());
        }

        /// <summary>
        /// Builds the extra columns appended after a query's fixed columns, each item starting with
        /// a comma. config.htbasedata maps a column number to a DictionaryEntry holding a base-data
        /// type and a field name. iType 0 yields Currency, UnitName, FeeItem, department and
        /// Employee. iType 1 yields Currency, UnitName, FeeItem, department and assumeDepartment.
        /// iType 2 yields Currency, UnitName, FeeItem and TransferOutDescription.
        /// </summary>
        private static string GetAPBaseDataSelect(ShareCenterConfig config, int iType,int EntityID)
        {
            Hashtable htBaseData = config.htbasedata;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // The column numbers are visited in this order, which fixes the order of the generated
            // columns; union branches sharing one fragment therefore line up.
            ArrayList al = new ArrayList();
            al.Add(8);
            al.Add(15);
            al.Add(16);
            al.Add(21);
            al.Add(22);
            al.Add(26);
            al.Add(29);

            foreach (int col in al)
            {
                DictionaryEntry de;

                // A missing entry leaves a default DictionaryEntry whose Key is null, and the
                // cases below turn that into the literal ''.
                de = new DictionaryEntry();
                if (htBaseData.ContainsKey(col))
                    de = (DictionaryEntry)htBaseData[col];

                switch (Convert.ToInt32(col))
                {
                    // Currency gets a real expression only for iType 2, the invoice queries, which
                    // are the only ones joining cy.
                    case 8:
                        if (iType == 2)
                        {
                            sb.AppendFormat(",{0} as Currency", de.Key != null ? GetAPBaseDataSelect(de) : "''");
                        }
                        else
                        {
                            sb.AppendFormat(",{0} as Currency", "''");
                        }
                        break;
                    case 12:
                        if (iType == 1)
                        {
                             sb.AppendFormat(", cast({0} as varchar) as ItemName", de.Key != null ? GetAPBaseDataSelect(de) : "''");
                        }
                        else
                        {
                            sb.AppendFormat(",{0} as ItemName", "''");
                        }
                        

                       
                        break;
                    // UnitName is always the empty literal, whatever is configured.
                    case 15:
                            sb.AppendFormat(",{0} as UnitName", "''");
                        break;
                    // FeeItem is resolved only for cost-line queries; other query kinds get ''.
                    case 16:
                        if (iType == 1)
                        {
                            sb.AppendFormat(",{0} as FeeItem", de.Key != null ? GetAPBaseDataSelect(de) : "''");
                        }
                        else
                        {
                            sb.AppendFormat(",{0} as FeeItem", "''");
                        }
                        
                        break;
                    // department is resolved for iType 0 and 1 and left out entirely for iType 2,
                    // so the column is absent from invoice queries.
                    case 21:
                        if (iType == 0 || iType == 1)
                        {
                            sb.AppendFormat(",{0} as department", de.Key != null ? GetAPBaseDataSelect(de) : "''");
                        }
                        
                        break;
                    // Employee appears only in header queries, where alias d is jzEmployee.
                    case 22:
                        if (iType == 0)
                        {
                            sb.AppendFormat(",{0} as Employee", de.Key != null ? GetAPBaseDataSelect(de) : "''");
                        }
                        
                        break;
                    // TransferOutDescription appears only in invoice queries, where alias d is
                    // jzzsTransferOut.
                    case 26:
                        if (iType == 2)
                        {
                            sb.AppendFormat(",{0} as TransferOutDescription", de.Key != null ? GetAPBaseDataSelect(de) : "''");
                        }
                        
                        break;
                    // assumeDepartment appears only in cost-line queries.
                    case 29:
                        if (iType == 1)
                        {
                            sb.AppendFormat(",{0} as assumeDepartment", de.Key != null ? GetAPBaseDataSelect(de) : "''");
                        }
                        
                        break;

                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps a base-data type number to the table alias used in the queries and prefixes the
        /// configured field name, so type 392 with Value Name gives o.Name. Types 223 and 2274543
        /// both map to d, which means jzEmployee in header queries and jzzsTransferOut in invoice
        /// queries. cy is joined only in invoice queries, u only in purchase cost lines, and p only
        /// in cost lines. Unknown types return the literal ''.
        /// </summary>
        private static string GetAPBaseDataSelect(DictionaryEntry de)
        {
            string sbasedataname = "";
            // Callers pass only entries whose Key is non-null, so the conversion always has a
            // value.
            switch (Convert.ToInt32(de.Key))
            {
                case 946:
                    sbasedataname = string.Format("cy.{0}", de.Value);
                    break;

                case 451:
                    sbasedataname = string.Format("u.{0}", de.Value);
                    break;

                case 2270614:
                    sbasedataname = string.Format("p.{0}", de.Value);
                    break;

                case 392:
                    sbasedataname = string.Format("o.{0}", de.Value);
                    break;

                case 223:
                    sbasedataname = string.Format("d.{0}", de.Value);
                    break;

                case 2274543:
                    sbasedataname = string.Format("d.{0}", de.Value);
                    break;


                default:
                    return "'' ";
            }

            return sbasedataname;
        }

        
    }
}
