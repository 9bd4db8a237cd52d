/*
 * Builds voucher data from the jzPreReceive bills of one organization, using a single select. The
 * tax split comes from a linked jzarapContract row, joined only when RefEntityID is 2270403, and a
 * missing contract counts as a zero rate. GetFilter picks the bills by ID list or by the current
 * month and is spliced into GetSql. SetRelatedEntityHeader maps five entity types, with no project
 * cost type, and GetAbstract fills the summary from each row.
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
   internal class PreRecBillVoucher : VoucherBase
   {
       /// <summary>
       /// Overload for a flat ArrayList of IDs; GetFilter checks arrBills before lsBills.
       /// </summary>
       public PreRecBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
           : base(_objContext, _OrgID, _eoTemplate, _arrBills)
       {
       }
       /// <summary>
       /// Overload for IDs grouped under integer keys; GetFilter reads only the list under
       /// this.EntityID.
       /// </summary>
       public PreRecBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
           : base(_objContext, _OrgID, _eoTemplate, _lsBills)
       {
       }
       /// <summary>
       /// Returns the WHERE tail for placeholder {1}, chosen in this order: a non-empty arrBills,
       /// then the lsBills entry for EntityID, then the current month. Each fragment starts with "
       /// and".
       /// </summary>
       protected string GetFilter()
       {
           string strFilter = "";
           if (arrBills != null && arrBills.Count > 0)
           {
               // Items are joined through their ToString, so IDs 5 and 9 give " and a.ID in
               // (5,9)".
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

               string filterDate = " and a.Date >='{0}' and a.Date<'{1}'";
               // The range is half-open, from the first of this month to the first of next month,
               // which is excluded. December rolls into January of the next year, and
               // DateTime.Today makes the result depend on the local date.
               strFilter = string.Format(filterDate, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
           }
           // This is appended after any branch, so it only narrows; bills with a NULL or
           // non-positive CheckID drop out.
           if (this.IsNeedCheck)
           {
               strFilter += " and a.CheckID>0";
           }
           return strFilter;

       }
       /// <summary>
       /// Fills alias, ID-column and table dictionaries under matching keys, and each alias equals
       /// a join alias in GetSql. There is no ProjectCostType entry, in line with the query, which
       /// selects no ProjectCostTypeID. Add throws on a duplicate key.
       /// </summary>
       protected override void SetRelatedEntityHeader()
       {
           this.EntityHeader = new Dictionary<int, string>();

           EntityHeader.Add((int)EntityRelationship.EntityTypes.Organization, "o");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.Department, "d");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.RelatedOrg, "r");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.Employee, "e");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.SettleType, "s");
         
           this.EntityCol = new Dictionary<int, string>();
           EntityCol.Add((int)EntityRelationship.EntityTypes.Organization, "OrganizationID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.Department, "DepartmentID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.RelatedOrg, "RelatedOrgID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.Employee, "EmployeeID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.SettleType, "SettleTypeID");
           
           this.EntityTable = new Dictionary<int, string>();
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Organization, "jzOrganization");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Department, "jzDepartment");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.RelatedOrg, "jzRelatedOrg");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Employee, "jzEmployee");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.SettleType, "jzSettleType");
          
       }
       /// <summary>
       /// Substitutes every occurrence of each bracketed token in the template's VoucherAbstract;
       /// unknown tokens stay as they are. This class has no cost-type token. Text fields use
       /// BaseFunc.isNull with an empty-string fallback, a DBNull Date makes Convert.ToDateTime
       /// throw, and a null VoucherAbstract throws at ToString.
       /// </summary>
       protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
       {
           return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString()).Replace("[期间]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月"))
                                                                                          .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                               .Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString()).Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString())
                                 .Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月dd日"))
                                  .Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString());
       }

       /// <summary>
       /// Fills {0} with OrgID, {1} with GetFilter's tail, and {2} {3} with the extra columns from
       /// GetAccountSelect and GetItemSelect. Only bills with IsTrans 0 in the organization are
       /// returned.
       /// </summary>
       protected override string GetSql()
       {
           // With rate r from the contract, TaxAmount is ROUND(Amount*(r/100)/(1+r/100), 2) and
           // NoTaxAmount is Amount minus that, so the two always sum to Amount. For example, 106
           // at a rate of 6 gives a tax of 6.00 and 100.00 without tax. With no matching contract,
           // isNull makes r 0, so the tax is 0 and NoTaxAmount equals Amount.
           return string.Format(@"
select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID

, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,a.Amount as Amount,a.Amount-ROUND(a.Amount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2) as NoTaxAmount, 
ROUND(a.Amount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as TaxAmount
,a.ID as BillID

{2} {3}
from jzPreReceive a 
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzarapContract x on a.RefEntityID=2270403 and x.ID=a.RefBillID
 
where 1=1 and a.IsTrans=0  and a.OrganizationID={0} {1}




", OrgID, GetFilter(), GetAccountSelect(),  GetItemSelect());
       }
    }
}
