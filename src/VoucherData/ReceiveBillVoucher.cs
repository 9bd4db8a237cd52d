/*
 * Builds the source data for vouchers generated from one organization's receipts. GetSql unions
 * four queries over receipt detail lines, split by whether the receivable a line pays links to
 * jzArOther and to contract-cycle records. Only the contract-linked branches split tax out of the
 * received amount. GetFilter narrows every branch the same way, SetRelatedEntityHeader supplies
 * the entity maps, and GetAbstract fills the abstract template from each result row.
 */
using Jallevex.Core;
using Jallevex.DAL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    class ReceiveBillVoucher : VoucherBase
    {
        public ReceiveBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {

        }

        /// <summary>
        /// Neither constructor here sets PeridFromCheckDate, so the base class value stands.
        /// </summary>
        public ReceiveBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {

        }


        /// <summary>
        /// Follows the same rules as the purchase settlement filter: ArrayList IDs first, then the
        /// dictionary entry for EntityID, otherwise the current month. GetSql substitutes this one
        /// string into all four union branches, so each branch must keep the receipt under alias a.
        /// </summary>
        protected string GetFilter()
        {
            string Filter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                Filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                // A missing EntityID key or an empty list selects no bills.
                List<int> lsIDs;
                if (lsBills.TryGetValue(EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    Filter = string.Format(" and a.ID in ({0})", string.Join<int>(",", lsIDs.ToArray()));
                else
                    Filter = " and 1=0";
            }
            else
            {
                // The window runs from the first of this month inclusive to the first of next
                // month exclusive, compared against the receipt date.
                Filter = string.Format(" and a.Date >='{0}' and a.Date<'{1}'", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
            }
            // This is appended in every case, keeping only receipts whose CheckID is above 0.
            if (IsNeedCheck)
            {
                Filter += " and a.CheckID>0";
            }
            return Filter;

        }


        /// <summary>
        /// The same seven entity IDs appear in all three maps. Aliases it and iv match the
        /// income-type and invoice-type joins that every union branch declares. In the first branch
        /// those joins use 1=0, so they match nothing there.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            base.EntityHeader = new Dictionary<int, string>();
            base.EntityHeader.Add(392, "o");
            base.EntityHeader.Add(996, "d");
            base.EntityHeader.Add(988, "r");
            base.EntityHeader.Add(223, "e");
            base.EntityHeader.Add(422, "s");
            base.EntityHeader.Add(2271298, "it");
            base.EntityHeader.Add(2270090, "iv");
            base.EntityCol = new Dictionary<int, string>();
            base.EntityCol.Add(392, "OrganizationID");
            base.EntityCol.Add(996, "DepartmentID");
            base.EntityCol.Add(988, "RelatedOrgID");
            base.EntityCol.Add(223, "EmployeeID");

            base.EntityCol.Add(422, "SettleTypeID");
            base.EntityCol.Add(2271298, "IncomeTypeID");
            base.EntityCol.Add(2270090, "InvoiceTypeID");

            base.EntityTable = new Dictionary<int, string>();
            base.EntityTable.Add(392, "jzOrganization");
            base.EntityTable.Add(996, "jzDepartment");
            base.EntityTable.Add(988, "jzRelatedOrg");
            base.EntityTable.Add(223, "jzEmployee");
 
            base.EntityTable.Add(422, "jzSettleType");
            base.EntityTable.Add(2271298, "jzIncomeType");
            base.EntityTable.Add(2270090, "jzInvoiceType");
        }

        /// <summary>
        /// The receipt date feeds two tokens, one as yyyy年MM月 and one as yyyy年MM月dd日. In the first
        /// union branch, the invoice-type and income-type names are a single space, so those tokens
        /// become a space rather than empty text.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            // A token missing from the template is left as it is, and a null row value becomes
            // empty text through BaseFunc.isNull.
            return eoEntry.GetProperty("VoucherAbstract").ToString()
                .Replace("[收款单号]", (BaseFunc.isNull(dr["BillNo"], "")).ToString())
                .Replace("[期间]", (Convert.ToDateTime(dr["Date"])).ToString("yyyy年MM月"))
                .Replace("[组织机构]", (BaseFunc.isNull(dr["OrgName"], "")).ToString())
                .Replace("[部门]", (BaseFunc.isNull(dr["DeptName"], "")).ToString())
                .Replace("[供应商]", (BaseFunc.isNull(dr["RelatedOrgName"], "")).ToString())
                .Replace("[收款日期]", (Convert.ToDateTime(dr["Date"])).ToString("yyyy年MM月dd日"))
                .Replace("[应收单号]", (BaseFunc.isNull(dr["SourceBill"], "")).ToString())
                .Replace("[结算方式]", (BaseFunc.isNull(dr["SettleTypeName"], "")).ToString())
                .Replace("[发票类型]", (BaseFunc.isNull(dr["InvoiceTypeName"], "")).ToString())
                .Replace("[收入类型]", (BaseFunc.isNull(dr["IncomeTypeName"], "")).ToString())
                .Replace("[备注]", (BaseFunc.isNull(dr["Description"], "")).ToString());
        }

        /// <summary>
        /// All four branches list the same columns in the same order, as UNION ALL needs, so a new
        /// column must be added to each. {0} is OrgID, {1} is GetFilter's text, and {2} and {3} are
        /// the base account and item select fragments, each substituted into every branch. Every
        /// branch keeps only receipts with IsTrans 0.
        /// </summary>
        protected override string GetSql()
        {
            // Branch one takes lines with no jzArOther match under EntityID 2270142, with zero
            // tax. Branches two and three need a contract type with isArContract 1, reached
            // through jzContractCycle or jzArApCycleCheckAmount, and back tax out of the gross
            // amount. For example, Amount 106 at TaxRate 6 gives TaxAmount round(106*0.06/1.06, 2)
            // = 6.00 and NoTaxAmount 100.00. Branch four takes jzArOther-linked lines with no
            // match in either cycle table, with zero tax and null type columns.
            return string.Format(@"
select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,0 as IncomeTypeID,0 as InvoiceTypeID,' ' as InvoiceTypeName,' ' as IncomeTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,b.Amount as NoTaxAmount,0 as TaxAmount
,a.ID as BillID  {2} {3}
from jzReceive a 
left join jzReceiveDetail b on b.ReceiveID=a.ID
left join jzArList c on b.ArListID=c.ID
left join jzArOther x on c.EntityID=2270142 and c.refID=x.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzIncomeType it on 1=0
left join jzInvoiceType iv on 1=0
where 1=1 and a.IsTrans=0  and x.ID is Null  and a.OrganizationID={0} {1}

union all


select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,cy.IncomeTypeID,cy.InvoiceTypeID,iv.Name as InvoiceTypeName,it.Name as IncomeTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,b.Amount-Round((b.Amount)*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2) as NoTaxAmount ,Round((b.Amount)*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2) as TaxAmount
,a.ID as BillID  {2} {3}
from jzReceive a 
left join jzReceiveDetail b on b.ReceiveID=a.ID
left join jzArList c on b.ArListID=c.ID
left join jzAROther x on c.EntityID=2270142 and c.RefID=x.ID
left join jzContractCycle cy on cy.ArapOtherID=x.ID
left join jzArapContract cc on cy.ArapContractID=cc.ID
left join jzArapContractType ct on cc.ArapContractTypeId=ct.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzIncomeType it on cy.IncomeTypeID=it.ID
left join jzInvoiceType iv on cy.InvoiceTypeID=iv.ID
where 1=1 and a.IsTrans=0   and ct.isArContract=1    and a.OrganizationID={0} {1}



union all

select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,cy.IncomeTypeID,cy.InvoiceTypeID,iv.Name as InvoiceTypeName,it.Name as IncomeTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,b.Amount-Round((b.Amount)*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2) as NoTaxAmount ,Round((b.Amount)*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2) as TaxAmount
,a.ID as BillID  {2} {3}
from jzReceive a 
left join jzReceiveDetail b on b.ReceiveID=a.ID
left join jzArList c on b.ArListID=c.ID
left join jzAROther x on c.EntityID=2270142 and c.RefID=x.ID
left join jzArApCycleCheckAmount cy on cy.ArApID=x.ID
left join jzContractCycle cs on cy.ContractCycleID=cs.ID
left join jzArapContract cc on cs.ArapContractID=cc.ID
left join jzArapContractType ct on cc.ArapContractTypeId=ct.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzIncomeType it on cy.IncomeTypeID=it.ID
left join jzInvoiceType iv on cy.InvoiceTypeID=iv.ID
where 1=1 and a.IsTrans=0   and ct.isArContract=1    and a.OrganizationID={0} {1}

union all


select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,cy.IncomeTypeID,cy.InvoiceTypeID,iv.Name as InvoiceTypeName,it.Name as IncomeTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,b.Amount as NoTaxAmount,0 as TaxAmount
,a.ID as BillID  {2} {3}
from jzReceive a 
left join jzReceiveDetail b on b.ReceiveID=a.ID
left join jzArList c on b.ArListID=c.ID
left join jzAROther x on c.EntityID=2270142 and c.RefID=x.ID
left join jzContractCycle cy on cy.ArapOtherID=x.ID

left join jzArApCycleCheckAmount cy1 on cy1.ArApID=x.ID

left join jzArapContract cc on cy.ArapContractID=cc.ID
left join jzArapContractType ct on cc.ArapContractTypeId=ct.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzIncomeType it on cy.IncomeTypeID=it.ID
left join jzInvoiceType iv on cy.InvoiceTypeID=iv.ID
where 1=1 and a.IsTrans=0   and cy.id is null and  cy1.ID is null   and a.OrganizationID={0} {1} and x.ID is not null

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
        }
    }
}
