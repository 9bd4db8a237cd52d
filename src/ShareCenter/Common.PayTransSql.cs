/*
 * Builds the T-SQL text for one kind of untransferred payment or refund bill, for later transfer
 * to the share center; it runs nothing against the database. GetPayTransSql first picks the bill
 * filter: either the explicit bill IDs passed in, or the organization's current period month. It
 * then appends one select template chosen by EntityID and wraps it in an ordered outer select.
 * Each template reads its own header table joined to customer or supplier, bank, check and detail
 * data. Extra columns come from GetPayBaseDataSelect, GetBaseDataSelectPayBill or
 * GetBaseDataSelectRefundBill, and the column checks isExistAdvanceCol and isExistEntityCol decide
 * some fragments.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Collections;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jallevex.Core;
using Jallevex.Common;
using System.Web.Configuration;
using Jallevex.BusinessObject;
using Jallevex.Runtime.BusiLogic;
using Jallevex.BaseSystem.BaseInfo;
namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
        /// <summary>
        /// Returns the SQL string for the bill kind given by EntityID. arrbills, when non-empty,
        /// overrides the period and organization filter. bNeedCheck restricts the result to bills
        /// that carry a check record. An EntityID matching none of the branches leaves the derived
        /// table with no select inside it. Each branch also filters on isTrans=0, so bills already
        /// flagged as transferred are never returned.
        /// </summary>
        public static string GetPayTransSql(ObjectContext objContext, int OrgID, ShareCenterConfig config, int EntityID, ArrayList arrbills, bool bNeedCheck)
        {
            StringBuilder sbSql = new StringBuilder();
            string sWhere = "";

            // A null or empty arrbills falls through to the period filter. Passing specific IDs
            // drops both the date range and the o.ID organization condition.
            if (arrbills != null && arrbills.Count > 0)
            {
                // Each element goes through Convert.ToInt64, so the list becomes plain integers
                // such as "12,57,903". An element that cannot convert throws before any SQL is
                // built.
                sWhere = string.Format(" and a.ID in ({0})", string.Join(",", arrbills.ToArray().Select(o => Convert.ToInt64(o).ToString()).ToArray()));
            }
            else
            {
                // The window is half-open: from the period begin date up to, but not including,
                // the same day one month later. A period starting on day 1 of month M therefore
                // covers exactly month M. Both bounds are formatted yyyy-MM-dd and compared as
                // string literals.
                DateTime beginDate = GetCurPeriodBeginDate(objContext, OrgID);
                // The filter uses alias o, so every branch must join an organization as o. The
                // first two branches reach o through the customer's OrganizationID, and the others
                // through the bill's own OrganizationID.
                sWhere = string.Format(" and o.ID={2} and a.Date>='{0}' and a.Date<'{1}'", beginDate.ToString("yyyy-MM-dd"), beginDate.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }
            if (bNeedCheck)
            {
                // CheckID>0 keeps only bills linked to a check. Those are the rows where the
                // jzCheck join supplies CheckDate and the Submitter name.
                sWhere += " and a.CheckID>0";
            }

            // The TollRecTypeID=0 condition is placed only in the two templates that take it as a
            // format argument (2274397 and 544). The other branches are not filtered on it.
            string sTollRecTypeWhere = " and a.TollRecTypeID=0";

            sbSql.AppendLine(string.Format("select * from ("));
            int iEntityCount = 0;
            // If the entity's table has an advance column, IsAdvance becomes one text literal when
            // IsAdvance=1 and the other literal otherwise. Without the column every row gets the
            // second literal.
            string sAdvanceSelect = isExistAdvanceCol(objContext, EntityID) ? "case when a.IsAdvance=1 then '是' else '否' end" : "'否'";
            // Refund-journal branch. The detail subquery tries three toll sources per detail line
            // and takes the first non-null HouseID and TollItemID. The joins are one-to-many, so a
            // bill with several details yields several rows with the same ID. SourceType<2 keeps
            // only the two sources mapped to ToJnlID (0 gives the cash journal, any other the bank
            // journal).
            if (EntityID == 2274397)
            {
                sbSql.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.CustomerID,isnull(JC.CheckDate,a.Date) as Date,a.SourceType,case when a.SourceType=0 then a.ToCashJnlID else a.ToBankJnlID end as ToJnlID
,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,a.Amount 
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,h.Number as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID,a.BankDescription
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,a.Description,isNull(i.Name,'') as TollItem,a.PreparerID,isNull(bp.Name,ba.Province) as Province,isNull(bc.name,ba.County) as City
,t.Amount as RefundAmount,t.DetailAbstract 
,a.BankAccount as RecBankAccount,a.BankAccountName  as RecBankAccountName,ba.Name as RecBankName,{3} as IsAdvance,isnull(cu.name,'') as Submitter,0 as IsOtherRecOrg 
 
{2} 
,' ' as TaxNo,0 as isTax
from jzRefundmentJnl a     
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on a.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join jzBankProvince bp on a.BankProvinceID=bp.id
                left join jzBankCity bc on a.BankCityID=bc.ID
                left join jzBankNameAndNumber ba on a.BankNameAndNumberID=ba.id
                left join jzCheck JC on jc.ID=a.CheckID
                left Join jzSysUser cu on jc.SysUserID=cu.id
                left join jzBank n on s.BankID=n.ID
                
                
left join (               
select RefundmentJnlID,a.Amount,a.Description as DetailAbstract,isNull(h.HouseID,isNull(i.HouseID,j.HouseID)) as HouseID
,isNull(h.TollItemID,isNull(i.TollItemID,j.TollItemID)) as TollItemID
from jzRefundmentJnlDetail a 
left join jzCashJnlGeneralTollItem b on a.EntityID=607 and a.DetailID=b.ID 
left join jzCashJnlMeterTollItem c on a.EntityID=608 and a.DetailID=c.ID
left join jzCashJnlTempTollItem d on a.EntityID=610 and a.DetailID=d.ID 
left join jzBankJnlGeneralTollItem e on a.EntityID=611 and a.DetailID=e.ID 
left join jzBankJnlMeterTollItem f on a.EntityID=612 and a.DetailID=f.ID
left join jzBankJnlTempTollItem g on a.EntityID=614 and a.DetailID=g.ID 
left  join jzGeneralToll h  on isNull(b.GeneralTollID,e.GeneralTollID)=h.ID
left join jzMeterToll i on isNull(c.MeterTollID,f.MeterTollID)=i.ID
left join jzTempToll j on isNull(d.TempTollID,g.TempTollID)=j.ID


           )    t  on a.id=t.RefundmentJnlID
left join jzHouse h on t.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzTollItem i on t.TollItemID=i.ID
 
                where  a.isTrans=0  {1}    {4} and a.SourceType<2
", 2274397, sWhere, GetPayBaseDataSelect(config, 2274397, 1), sAdvanceSelect, sTollRecTypeWhere));
                // The counter records that a select has been appended. A later branch then knows
                // to prefix "union all".
                iEntityCount++;
            }
            if (EntityID == 544)
            {
                if (iEntityCount > 0)
                {
                    sbSql.AppendLine(" union all ");
                }
                // The IsTransSC=0 condition is added only if that column exists on entity 544. It
                // goes in as {4}, and the toll-type condition as {5}.
                string sFilter = isExistEntityCol(objContext, 544, "IsTransSC") ? " and a.IsTransSC=0 " : "";
                // Amount is net of tax only for taxed, non-pending bills: an amount of 106 with
                // TaxAmount 6 gives 100. In the detail subquery, pre-journals with isAfterAmount=0
                // get a tax computed at rate 6: 106*0.06/1.06 rounds to 6.00. Other pre-journals
                // use the stored tax amount and rate, preferring the toll-item detail row.
                sbSql.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.CustomerID,isnull(JC.CheckDate,a.Date) as Date,0 as SourceType,0 as ToJnlID
,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer
,case when a.isTax =1 and a.isPending=0 then a.Amount-a.TaxAmount else a.Amount end as Amount,a.TaxAmount
,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,h.Number as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
,isNull(p.id,0) as HouseTypeID,a.BankDescription
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,isPending,a.Description,isNull(i.Name,'') as TollItem,a.PreparerID,isNull(bp.Name,ba.Province) as Province,isNull(bc.name,ba.County) as City
,t.RefundAmount
,t.RefundTaxAmount,t.TaxRate
,t.DetailAbstract
,a.BankAccount as RecBankAccount,a.BankAccountName  as RecBankAccountName,ba.Name as RecBankName,{3} as IsAdvance,isnull(cu.name,'') as Submitter,0 as IsOtherRecOrg 
{2} 
,ISNULL(t.TaxNo,'') AS TaxNo,a.isTax
from jzRefundment a 
                left join jzCustomer b on a.CustomerID=b.ID
                left join jzCustomerType c on b.CustomerTypeID=c.ID
                left join jzOrganization o on b.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on s.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
  left join jzBankProvince bp on a.BankProvinceID=bp.id
                left join jzBankCity bc on a.BankCityID=bc.ID
   left join jzBankNameAndNumber ba on a.BankNameAndNumberID=ba.id
    left join jzCheck JC on jc.ID=a.CheckID
    left Join jzSysUser cu on jc.SysUserID=cu.id
                left join (select RefundmentID,a.PreJnlID,isNull(d.TollItemID,0) as TollItemID
 ,isNull(b.HouseID,0) as HouseID,isNull(c.Amount,a.Amount) as RefundAmount
 ,case when b.isAfterAmount=0 then Round(isNull(c.Amount,a.Amount)*0.06/1.06,2)  else  ISNULL(c.TaxAmount,a.TaxAmount) end AS RefundTaxAmount
 ,case when b.isAfterAmount=0 then 6 else ISNULL(d.TaxRate,b.TaxRate) end AS TaxRate
,a.Description as DetailAbstract,b.InvoiceNumber as  TaxNo from
jzRefundmentDetail a left join jzPreJnl b on b.ID=a.PreJnlID
 left join jzRefundmentTollItemDetail c on a.ID=c.RefundmentDetailID 
 left join jzPrjJnlTollItem d on d.id=c.PrjJnlTollItemID

                ) t on a.ID=t.RefundmentID
left join jzHouse h on t.HouseID=h.ID
left join jzBuild l on h.buildid =l.id
left join jzCommunity y on l.CommunityID=y.ID
left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
left join jzTollItem i on t.TollItemID=i.ID
 
                where  a.isTrans=0  {1} {4}  {5}
", 544, sWhere, GetPayBaseDataSelect(config, 544, 1), sAdvanceSelect, sFilter, sTollRecTypeWhere));
                // Counted like the other branches, so any following select is joined by union all.
                iEntityCount++;
            }
            // Behalf-payment branch. Period here comes from ConfirmDate rather than Date. House,
            // build and community columns are fixed zeros or blanks. The where clause tests
            // t.CurPayAmount>0, which drops payments without a matching detail row despite the
            // left join. Base data columns come from GetPayBaseDataSelect with its last argument
            // 3, where the refund branches pass 1.
            if (EntityID == 2275176)
            {
                if (iEntityCount > 0)
                {
                    sbSql.AppendLine(" union all ");
                }
                sbSql.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.BehalfCompanyID as CustomerID,isnull(JC.CheckDate,a.Date) as Date,0 as SourceType, 0 as ToJnlID
,Month(a.ConfirmDate) as Period,a.Date as ReceDate,a.OrganizationID as OrganizationID,b.Name as Customer,a.PayAmount as Amount
,' ' as TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,0 as HouseID,' ' as HouseNumber,0 as BuildID,0 as CommunityID
,0 as HouseTypeID,a.BankDescription
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,a.Description,isNull(i.Name,'') as TollItem,a.PreparerID,isNull(bp.Name,ba.Province) as Province,isNull(bc.name,ba.County) as City
,t.CurPayAmount as RefundAmount,t.Description as DetailAbstract 
,a.BankAccount as RecBankAccount,a.BankAccountName  as RecBankAccountName,ba.Name as RecBankName,{3} as IsAdvance,isnull(cu.name,'') as Submitter,0 as IsOtherRecOrg 
 
{2} 
,' ' as TaxNo,0 as isTax
from jzBehalfPayment a     
                left join jzBehalfPayDetail t on t.BehalfPaymentID=a.ID
                left join jzBehalfCompany b on a.BehalfCompanyID=b.ID
                
                left join jzOrganization o on a.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on a.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join jzBankProvince bp on a.BankProvinceID=bp.id
                left join jzBankCity bc on a.BankCityID=bc.ID
                left join jzBankNameAndNumber ba on a.BankNameAndNumberID=ba.id
                left join jzCheck JC on jc.ID=a.CheckID
                left Join jzSysUser cu on jc.SysUserID=cu.id
                left join jzBank n on s.BankID=n.ID              
                left join jzTollItem i on t.TollItemID=i.ID
 
                where  a.isTrans=0  and t.CurPayAmount>0 {1}   
", 2275176, sWhere, GetPayBaseDataSelect(config, 2275176, 3), sAdvanceSelect));
                iEntityCount++;
            }
            // Pay-bill branch against related organizations. IsOtherRecOrg is 1 when the receiving
            // account name differs from the organization's name. It adds OrgCode, supName,
            // ContractName and ContractNo, which the outer select * passes through.
            if (EntityID == 2270148)
            {
                if (iEntityCount > 0)
                {
                    sbSql.AppendLine(" union all ");
                }
                // TollItemID is the project cost type of the purchase or contract payable, chosen
                // by the AP list row's EntityID, and 0 for any other source. Taking
                // MAX(ArApContractID) per ContractAPID gives at most one contract per payable.
                // Without it, several linked contracts would multiply the detail rows.
                sbSql.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.RelatedOrgID as CustomerID,isnull(JC.CheckDate,a.Date) as Date,0 as SourceType,0 as ToJnlID
,Month(a.Date) as Period,a.Date as ReceDate,isNull(a.OrganizationID,0) as OrganizationID,b.Name as Customer,a.Amount 
,'' as TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,0 as HouseID,'' as HouseNumber,0 as BuildID,0 as CommunityID,0 as HouseTypeID,a.BankDescription
,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,a.Description,' ' as TollItem,
a.PreparerID,isNull(bp.Name,ba.Province) as Province,isNull(bc.name,ba.County) as City
,t.RefundAmount ,t.DetailAbstract,a.BankAccount as RecBankAccount,a.BankAccountName  as RecBankAccountName,ba.Name as RecBankName,b.OrgCode,b.Name as supName,t.ContractName,t.ContractNo,
{3} as IsAdvance,isnull(cu.name,'') as Submitter,case when a.BankAccountName=b.Name then 0 else 1 end  as IsOtherRecOrg 
{2}  
,' ' as TaxNo,0 as isTax
from jzPay a 
                left join jzRelatedOrg b on a.RelatedOrgID=b.ID
                left join jzSupplierType c on b.SupplierTypeID=c.ID
                left join jzOrganization o on a.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on a.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join jzBankProvince bp on a.BankProvinceID=bp.id
                left join jzBankCity bc on a.BankCityID=bc.ID
                left join jzBankNameAndNumber ba on a.BankNameAndNumberID=ba.id
                left join jzCheck JC on jc.ID=a.CheckID
                left Join jzSysUser cu on jc.SysUserID=cu.id
                left join (
select a.PayID,a.Amount as RefundAmount,a.PreferentialAmount,a.Description as DetailAbstract,isnull(tb.CName,c.BillNO) as ContractName,isnull(tb.BillNO,c.BillNO) as ContractNo, case b.EntityID when 2274425 then c.ProjectCostTypeID when 2274448 then d.ProjectCostTypeID else 0 end TollItemID
from jzPayDetail a left join jzAPList b on a.APListID=b.id
left join jzPurchaseAP c on c.id=b.RefID and b.EntityID=2274425
left join jzContractAP d on d.id=b.RefID and b.EntityID=2274448
left join (SELECT ContractAPID, MAX(ArApContractID) AS ArApContractID FROM jzContractAPFromItem GROUP BY ContractAPID) AS ta on ta.ContractAPID=d.ID
LEFT OUTER JOIN jzArApContract AS tb ON ta.ArApContractID = tb.ID
                ) t on a.ID=t.PayID
               
               
left join jzProjectCostType i on t.TollItemID=i.ID
 
                where  a.isTrans=0  {1}  ", 2270148, sWhere, GetBaseDataSelectPayBill(config), sAdvanceSelect));
                // Counted so any later branch is preceded by union all.
                iEntityCount++;
            }
            // Refund-receive-bill branch. Amount and RefundAmount both come from the header
            // amount. The join to jzRefundDetail only supplies DetailAbstract but still repeats
            // the header row once per detail. PayAccount and ItemName are emitted as blanks next
            // to the base data columns.
            if (EntityID == 2275877)
            {
                if (iEntityCount > 0)
                {
                    sbSql.AppendLine(" union all ");
                }
                sbSql.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.RelatedOrgID as CustomerID,isnull(JC.CheckDate,a.Date) as Date,0 as SourceType,0 as ToJnlID
,Month(a.Date) as Period,a.Date as ReceDate,isNull(a.OrganizationID,0) as OrganizationID,b.Name as Customer,a.Amount 
,'' as TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,0 as HouseID,'' as HouseNumber,0 as BuildID,0 as CommunityID,0 as HouseTypeID,'' as BankDescription
,0 as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,a.Description,' ' as TollItem,
a.PreparerID,isNull(bp.Name,ba.Province) as Province,isNull(bc.name,ba.County) as City
,a.Amount as RefundAmount ,t.Description as DetailAbstract,a.BankAccount as RecBankAccount,a.BankAccountName  as RecBankAccountName,ba.Name as RecBankName,b.OrgCode,b.Name as supName,'' as ContractName,'' as ContractNo,
{3} as IsAdvance,isnull(cu.name,'') as Submitter,case when a.BankAccountName=b.Name then 0 else 1 end  as IsOtherRecOrg 
{2}  ,'' as PayAccount,'' as ItemName
,' ' as TaxNo,0 as isTax
from jzRefReceiveBill a 
                left join jzRelatedOrg b on a.RelatedOrgID=b.ID
                left join jzSupplierType c on b.SupplierTypeID=c.ID
                left join jzOrganization o on a.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on a.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join jzBankProvince bp on a.BankProvinceID=bp.id
                left join jzBankCity bc on a.BankCityID=bc.ID
                left join jzBankNameAndNumber ba on a.BankNameAndNumberID=ba.id
                left join jzCheck JC on jc.ID=a.CheckID
                left Join jzSysUser cu on jc.SysUserID=cu.id
                left join jzRefundDetail t on t.RefReceiveBillID=a.ID
 
                where  a.isTrans=0  {1}  ", 2275877, sWhere, GetBaseDataSelectRefundBill(config), sAdvanceSelect));
                iEntityCount++;
            }
            // Refund-receive branch. Bank account, bank name, province and city come from the
            // related organization b, not from the bill. IsAdvance is a fixed literal here
            // whatever the column check found. IsOtherRecOrg compares the organization's own
            // account name with its name.
            if (EntityID == 2270133)
            {
                if (iEntityCount > 0)
                {
                    sbSql.AppendLine(" union all ");
                }
                sbSql.AppendLine(string.Format(@"select {0} as EntityID,a.ID,a.BillNo,a.RelatedOrgID as CustomerID,isnull(JC.CheckDate,a.Date) as Date,0 as SourceType,0 as ToJnlID
,Month(a.Date) as Period,a.Date as ReceDate,isNull(a.OrganizationID,0) as OrganizationID,b.Name as Customer,a.Amount 
,'' as TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,0 as HouseID,'' as HouseNumber,0 as BuildID,0 as CommunityID,0 as HouseTypeID,'' as BankDescription
,0 as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,a.Description,' ' as TollItem,
a.PreparerID,isNull(bp.Name,ba.Province) as Province,isNull(bc.name,ba.County) as City
,a.Amount as RefundAmount ,'' as DetailAbstract,b.BankAccount as RecBankAccount,b.BankAccountName  as RecBankAccountName,ba.Name as RecBankName,b.OrgCode,b.Name as supName,'' as ContractName,'' as ContractNo,
'否' as IsAdvance,isnull(cu.name,'') as Submitter,case when b.BankAccountName=b.Name then 0 else 1 end  as IsOtherRecOrg 
{2} ,'' as PayAccount,'' as ItemName
,' ' as TaxNo,0 as isTax
from jzRefundReceive a 
                left join jzRelatedOrg b on a.RelatedOrgID=b.ID
                left join jzSupplierType c on b.SupplierTypeID=c.ID
                left join jzOrganization o on a.OrganizationID=o.ID
                left join jzSettleAccount s on a.SettleAccountID=s.ID
                left join jzBank k on b.BankID=k.ID
                left join jzCurrency cy on a.CurrencyID=cy.ID
                left join jzBankProvince bp on b.BankProvinceID=bp.id
                left join jzBankCity bc on b.BankCityID=bc.ID
                left join jzBankNameAndNumber ba on b.BankNameAndNumberID=ba.id
                left join jzCheck JC on jc.ID=a.CheckID
                left Join jzSysUser cu on jc.SysUserID=cu.id
 
                where  a.isTrans=0  {1}  ", 2270133, sWhere, GetBaseDataSelectRefundBill(config), sAdvanceSelect));
                // Counted like the other branches, so any following select is joined by union all.
                iEntityCount++;
            }
            // The derived table is aliased t and sorted by EntityID then ID. Detail rows of one
            // bill therefore come out next to each other.
            sbSql.AppendLine(") t order by EntityID,ID");
            return sbSql.ToString();
        }
    }
}
