/*
 * Builds the query and summary text that turn payment bills into voucher data for one
 * organization, as a VoucherBase subclass. GetSql joins four UNION ALL selects, each tying a
 * jzPayDetail row to a different kind of payable source and tagging it with FeeSource 1, 1, 2 or
 * 3. GetFilter supplies the shared WHERE tail that picks bills by ID or by the current month.
 * SetRelatedEntityHeader maps entity types to the aliases, columns and tables the query uses.
 * GetAbstract fills the template's summary from one result row, so every column it reads must stay
 * selected in all four branches.
 */
using System;
using System.Collections.Generic;

using System.Collections;
using System.Linq;


using Jallevex.BusinessObject;

using Jallevex.Core;


using System.Data;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data.VoucherData


{
    internal class PayBillVoucher : VoucherBase
    {
        /// <summary>
        /// Overload for a flat ArrayList of bill IDs; GetFilter checks arrBills before lsBills, so
        /// a non-empty list wins over any per-entity dictionary.
        /// </summary>
        public PayBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            // Runs after the base constructor has finished. The cast unboxes the template property
            // as an int, so a null or non-int value throws rather than being skipped. Only the
            // value 12 sets PeridFromCheckDate; any other value leaves it as the base left it.
            if ((int)eoTemplate.GetProperty("VoucherExportTypeID") == 12)
            {
                PeridFromCheckDate = true;
            }
        }

        /// <summary>
        /// Overload for bill IDs grouped under integer keys; GetFilter uses only the list stored
        /// under this.EntityID and ignores every other key.
        /// </summary>
        public PayBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
            if ((int)eoTemplate.GetProperty("VoucherExportTypeID") == 12)
            {
                PeridFromCheckDate = true;
            }
        }

        /// <summary>
        /// Returns the text that fills placeholder {1} in each WHERE clause. The order of
        /// preference is a non-empty arrBills, then a non-empty lsBills, then the current calendar
        /// month; IsNeedCheck can narrow any of these.
        /// </summary>
        protected string GetFilter()
        {
            string strFilter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                // ArrayList.ToArray yields objects, and string.Join uses each one's ToString, so
                // IDs 5 and 9 give " and a.ID in (5,9)". Alias a is jzPay in every branch of
                // GetSql.
                strFilter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                // A missing EntityID key or an empty list selects no bills.
                List<int> lsIDs;
                if (lsBills.TryGetValue(this.EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    strFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
                else
                    strFilter = " and 1=0";
            }
            else
            {

                // The bounds are quoted yyyy-MM-dd text, so the comparison with a.Date depends on
                // the database converting that string to a date.
                string filterDate = " and a.Date >='{0}' and a.Date<'{1}'";
                // The range is half-open: from the first day of the current month inclusive to the
                // first day of the next month exclusive. AddMonths carries a December start into
                // January of the following year. DateTime.Today makes the result depend on the
                // local date at call time.
                strFilter = string.Format(filterDate, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
            }
            // This is appended after every branch, including " and 1=0", so it can only narrow the
            // selection. Bills whose CheckID is NULL or not above zero are left out.
            if (this.IsNeedCheck)
            {
                strFilter += " and a.CheckID>0";
            }
            // Every returned fragment starts with " and" or is empty, so it can be spliced
            // straight after "a.OrganizationID={0}" in each branch.
            return strFilter;

        }
        /// <summary>
        /// Fills three dictionaries keyed by the same EntityTypes values: the query alias, the
        /// column holding that entity's ID, and the entity's table. Each alias equals a join alias
        /// in GetSql; for example "iv" joins jzInvoiceType. Dictionary.Add throws on a repeated
        /// key, so each type may appear only once per dictionary.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            // The dictionaries are created anew on each call, so a repeat call replaces earlier
            // entries instead of adding to them.
            this.EntityHeader = new Dictionary<int, string>();

            EntityHeader.Add((int)EntityRelationship.EntityTypes.Organization, "o");
            EntityHeader.Add((int)EntityRelationship.EntityTypes.Department, "d");
            EntityHeader.Add((int)EntityRelationship.EntityTypes.RelatedOrg, "r");
            EntityHeader.Add((int)EntityRelationship.EntityTypes.Employee, "e");
            EntityHeader.Add((int)EntityRelationship.EntityTypes.SettleType, "s");
            // ProjectCostType and InvoiceType IDs come from the source side (t1, y, c or pd,
            // depending on the branch), not from the payment row a as the other five do.
            EntityHeader.Add((int)EntityRelationship.EntityTypes.ProjectCostType, "it");
            EntityHeader.Add((int)EntityRelationship.EntityTypes.InvoiceType, "iv");
            this.EntityCol = new Dictionary<int, string>();
            EntityCol.Add((int)EntityRelationship.EntityTypes.Organization, "OrganizationID");
            EntityCol.Add((int)EntityRelationship.EntityTypes.Department, "DepartmentID");
            EntityCol.Add((int)EntityRelationship.EntityTypes.RelatedOrg, "RelatedOrgID");
            EntityCol.Add((int)EntityRelationship.EntityTypes.Employee, "EmployeeID");
            EntityCol.Add((int)EntityRelationship.EntityTypes.SettleType, "SettleTypeID");
            EntityCol.Add((int)EntityRelationship.EntityTypes.ProjectCostType, "ProjectCostTypeID");
            EntityCol.Add((int)EntityRelationship.EntityTypes.InvoiceType, "InvoiceTypeID");
            this.EntityTable = new Dictionary<int, string>();
            EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Organization, "jzOrganization");
            EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Department, "jzDepartment");
            EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.RelatedOrg, "jzRelatedOrg");
            EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Employee, "jzEmployee");
            EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.SettleType, "jzSettleType");
            EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.ProjectCostType, "jzProjectCostType");
            EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.InvoiceType, "jzInvoiceType");
        }
        /// <summary>
        /// Replaces each bracketed token in the template's VoucherAbstract with a field of dr;
        /// String.Replace swaps every occurrence and leaves unknown tokens untouched. A null
        /// VoucherAbstract throws at ToString. Text fields go through BaseFunc.isNull with an
        /// empty-string fallback. Date goes through Convert.ToDateTime, which throws on DBNull, and
        /// fills two tokens, one as year and month and one with the day as well. A column name
        /// missing from GetSql's result makes the DataRow indexer throw.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            // BillNo fills [收款单号] and SourceBill, the jzAPList bill number, fills [应收单号].
            // CostTypeName and InvoiceTypeName come from the per-branch cost type and invoice type
            // joins.
            return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[收款单号]", BaseFunc.isNull(dr["BillNo"], "").ToString()).Replace("[期间]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月"))
                                                                                           .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                                .Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString()).Replace("[供应商]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString())
                                 .Replace("[收款日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月dd日")).Replace("[应收单号]", BaseFunc.isNull(dr["SourceBill"], "").ToString())
                                  .Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString())
                                   .Replace("[发票类型]", BaseFunc.isNull(dr["InvoiceTypeName"], "").ToString()).Replace("[成本类型]", BaseFunc.isNull(dr["CostTypeName"], "").ToString())
                                  .Replace("[备注]", BaseFunc.isNull(dr["Description"], "").ToString());
        }

        /// <summary>
        /// Fills {0} with OrgID, {1} with GetFilter's tail, and {2} and {3} with the extra columns
        /// from GetAccountSelect and GetItemSelect. Each of the four selects contains {2} {3}, so
        /// UNION ALL gets matching columns from every branch. A column added to one branch must go
        /// into all four, at the same position.
        /// </summary>
        protected override string GetSql()
        {
            // Branch 1 takes its rate and types through jzArApCycleCheckAmount and
            // jzArApCycleCheckItem, and branch 2 through jzContractCycle; both require a jzAPOther
            // row matched when c.EntityID is 2270154. Branch 3 uses jzPurchaseInvoice matched when
            // c.EntityID is 2270091, taking the largest InvoiceTypeID among its jzPIDetail rows.
            // Branch 4 keeps jzAPOther rows with neither a cycle nor a check amount. WHERE tests
            // such as at.isArContract=0 or t2.ID>0 drop rows whose join found nothing, because
            // comparisons with NULL are not true; branch 4 wraps isArContract in isnull so that
            // rows with no contract type still pass.
            return string.Format(@"
--合同分摊
select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,t1.ProjectCostTypeID as ProjectCostTypeID,t1.InvoiceTypeID as InvoiceTypeID
,iv.Name as InvoiceTypeName,it.Name as CostTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,Round(b.Amount/((100+t3.TaxRate)/100.00),2)  as NoTaxAmount,b.Amount-Round(b.Amount/((100+t3.TaxRate)/100.00),2) as TaxAmount
,a.ID as BillID
,1 as FeeSource
{2} {3}
from jzPay a 
left join jzPayDetail b on b.PayID=a.ID
left join jzAPList c on b.APListID=c.ID
left join jzAPOther x on c.EntityID=2270154 and c.refID=x.ID

 left join jzArApCycleCheckAmount t1 on x.ID=t1.ArapID
  left join jzArapContractCycleCheck t2 on t1.ArapContractCycleCheckID=t2.ID
 left join jzArApCycleCheckItem t3 on t3.ArapContractCycleCheckID=t2.ID and t1.ContractCycleID=t3.ContractCycleID
 left join  jzArapContract ac on t2.ArapContractID=ac.ID
 left join jzArapContractType at on ac.ArapContractTypeID=at.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzProjectCostType it on t1.ProjectCostTypeID=it.ID
left join jzInvoiceType iv on t1.InvoiceTypeID=iv.id
where 1=1 and a.IsTrans=0  and at.isArContract=0
 and t2.ID>0
and a.OrganizationID={0} {1}



union all
--合同
select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,y.ProjectCostTypeID as ProjectCostTypeID,y.InvoiceTypeID as InvoiceTypeID,iv.Name as InvoiceTypeName
,it.Name as CostTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,Round(b.Amount/((100+y.TaxRate)/100.00),2)  as NoTaxAmount,b.Amount-Round(b.Amount/((100+y.TaxRate)/100.00),2) as TaxAmount
,a.ID as BillID
,1 as FeeSource
{2} {3}
from jzPay a 
left join jzPayDetail b on b.PayID=a.ID
left join jzAPList c on b.APListID=c.ID
left join jzAPOther x on c.EntityID=2270154 and c.refID=x.ID
   left join jzContractCycle y on y.ArAPOtherID=x.ID  
 left join  jzArapContract ac on y.ArapContractID=ac.ID
 left join jzArapContractType at on ac.ArapContractTypeID=at.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzProjectCostType it on y.ProjectCostTypeID=it.ID
left join jzInvoiceType iv on y.InvoiceTypeID=iv.id
where 1=1 and a.IsTrans=0    and at.isArContract=0
 and y.ID>0
and a.OrganizationID={0} {1}


union all 

--采购结算
select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,c.ProjectCostTypeID as ProjectCostTypeID,pd.InvoiceTypeID as InvoiceTypeID,iv.Name as InvoiceTypeName
,it.Name as CostTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,Round(b.Amount/((100+c.TaxRate)/100.00),2)  as NoTaxAmount,b.Amount-Round(b.Amount/((100+c.TaxRate)/100.00),2) as TaxAmount
,a.ID as BillID
,2 as FeeSource
{2} {3}
from jzPay a 
left join jzPayDetail b on b.PayID=a.ID
left join jzAPList c on b.APListID=c.ID
left join jzPurchaseInvoice y on c.EntityID=2270091 and c.RefID=y.ID  
left join (select PurchaseInvoiceID,Max(InvoiceTypeID) as InvoiceTypeID from jzPIDetail group by PurchaseInvoiceID ) pd on pd.PurchaseInvoiceID=y.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID 
left join jzProjectCostType it on c.ProjectCostTypeID=it.ID
left join jzInvoiceType iv on pd.InvoiceTypeID=iv.id
where 1=1 and a.IsTrans=0  
 and y.ID>0
and a.OrganizationID={0} {1}





union all
--其他
select a.BillNO,c.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,c.ProjectCostTypeID as ProjectCostTypeID,y.InvoiceTypeID as InvoiceTypeID,iv.Name as InvoiceTypeName
,it.Name as CostTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,b.Amount as Amount,Round(b.Amount/((100+c.TaxRate)/100.00),2)  as NoTaxAmount,b.Amount-Round(b.Amount/((100+c.TaxRate)/100.00),2) as TaxAmount
,a.ID as BillID
,3 as FeeSource
{2} {3}
from jzPay a 
left join jzPayDetail b on b.PayID=a.ID
left join jzAPList c on b.APListID=c.ID
left join jzAPOther x on c.EntityID=2270154 and c.refID=x.ID
   left join jzContractCycle y on y.ArAPOtherID=x.ID  
 left join  jzArapContract ac on y.ArapContractID=ac.ID
 left join jzArapContractType at on ac.ArapContractTypeID=at.ID

 left join jzArApCycleCheckAmount t1 on x.ID=t1.ArapID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzProjectCostType it on c.ProjectCostTypeID=it.ID
left join jzInvoiceType iv on y.InvoiceTypeID=iv.id
where 1=1 and a.IsTrans=0    and isnull(at.isArContract,0)=0
 and x.ID is not null and y.ID is null and t1.ID is null
and a.OrganizationID={0} {1}



", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
        }
    }
}
