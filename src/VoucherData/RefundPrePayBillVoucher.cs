/*
 * Builds voucher data from the jzRefundPay bills of one organization. Each refund is joined to the
 * jzPrePay row named by its PrePayID, which supplies PrePayBillNo and the project cost type.
 * GetFilter picks refunds by ID list or by the current month and is spliced into GetSql.
 * SetRelatedEntityHeader maps six entity types to the query's aliases, columns and tables, and
 * GetAbstract fills the summary from each row. There is no tax split: NoTaxAmount equals Amount
 * and TaxAmount is 0.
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
   internal class RefundPrePayBillVoucher : VoucherBase
   {
       /// <summary>
       /// Overload for a flat ArrayList of refund IDs; GetFilter checks arrBills before lsBills.
       /// </summary>
       public RefundPrePayBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
           : base(_objContext, _OrgID, _eoTemplate, _arrBills)
       {
       }

       /// <summary>
       /// Overload for IDs grouped under integer keys; only the list under this.EntityID is used.
       /// </summary>
       public RefundPrePayBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
           : base(_objContext, _OrgID, _eoTemplate, _lsBills)
       {
       }
       /// <summary>
       /// Returns the WHERE tail for placeholder {1}, chosen in this order: a non-empty arrBills,
       /// then the lsBills entry for EntityID, then the current month. The conditions test alias a,
       /// the refund row, so the IDs are refund IDs, not prepayment IDs.
       /// </summary>
       protected string GetFilter()
       {
           string strFilter = "";
           if (arrBills != null && arrBills.Count > 0)
           {
               // string.Join calls ToString on each item, so IDs 5 and 9 give " and a.ID in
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
               // The range is half-open, from the first of the current month up to but not
               // including the first of the next month. December rolls into January of the next
               // year, and DateTime.Today reads the local date.
               strFilter = string.Format(filterDate, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
           }
           // This is appended whichever branch ran, so it only narrows; refunds whose CheckID is
           // NULL or not positive are excluded.
           if (this.IsNeedCheck)
           {
               strFilter += " and a.CheckID>0";
           }
           return strFilter;

       }
       /// <summary>
       /// Fills alias, ID-column and table dictionaries under matching keys, and each alias equals
       /// a join alias in GetSql. The "it" alias joins jzProjectCostType on b.ProjectCostTypeID,
       /// the prepayment's column, not the refund's. Add throws on a duplicate key, and a repeat
       /// call replaces the earlier dictionaries.
       /// </summary>
       protected override void SetRelatedEntityHeader()
       {
           this.EntityHeader = new Dictionary<int, string>();

           EntityHeader.Add((int)EntityRelationship.EntityTypes.Organization, "o");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.Department, "d");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.RelatedOrg, "r");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.Employee, "e");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.SettleType, "s");
           EntityHeader.Add((int)EntityRelationship.EntityTypes.ProjectCostType, "it");
           this.EntityCol = new Dictionary<int, string>();
           EntityCol.Add((int)EntityRelationship.EntityTypes.Organization, "OrganizationID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.Department, "DepartmentID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.RelatedOrg, "RelatedOrgID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.Employee, "EmployeeID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.SettleType, "SettleTypeID");
           EntityCol.Add((int)EntityRelationship.EntityTypes.ProjectCostType, "ProjectCostTypeID");
           this.EntityTable = new Dictionary<int, string>();
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Organization, "jzOrganization");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Department, "jzDepartment");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.RelatedOrg, "jzRelatedOrg");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.Employee, "jzEmployee");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.SettleType, "jzSettleType");
           EntityTable.Add((int)Jallevex.Common.EntityRelationship.EntityTypes.ProjectCostType, "jzProjectCostType");
       }
       /// <summary>
       /// Substitutes every occurrence of each bracketed token in VoucherAbstract. [预付单号] takes
       /// PrePayBillNo, which is NULL when PrePayID matches no jzPrePay row and then becomes an
       /// empty string through BaseFunc.isNull. A DBNull Date makes Convert.ToDateTime throw.
       /// </summary>
       protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
       {
           return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString()).Replace("[期间]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月"))
                                                                                          .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                               .Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString()).Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString())
                                 .Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月dd日"))
                                  .Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString())
                                   .Replace("[预付单号]", BaseFunc.isNull(dr["PrePayBillNo"], "").ToString());
       }

       /// <summary>
       /// Fills {0} with OrgID, {1} with GetFilter's tail, and {2} {3} with the columns from
       /// GetAccountSelect and GetItemSelect. Only refunds with IsTrans 0 in the organization are
       /// returned, whatever the linked prepayment's own flags are.
       /// </summary>
       protected override string GetSql()
       {
           // Because b is a left join, a refund whose PrePayID matches nothing is still returned,
           // with NULL PrePayBillNo, ProjectCostTypeID and CostTypeName. YearPeriod is
           // year*100+month, so any March date ends in 03.
           return string.Format(@"
select a.BillNO,b.BillNo as PrePayBillNo,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date
,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID,b.ProjectCostTypeID as ProjectCostTypeID
,it.Name as CostTypeName
, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,a.Amount as Amount,a.Amount as NoTaxAmount,0 as TaxAmount
,a.ID as BillID

{2} {3}
from  jzRefundPay a left join jzPrePay b on a.PrePayID=b.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
left join jzProjectCostType it on b.ProjectCostTypeID=it.ID
 
where 1=1 and a.IsTrans=0  and a.OrganizationID={0} {1}




", OrgID, GetFilter(), GetAccountSelect(),  GetItemSelect());
       }
    }
}
