/*
 * Builds the query and summary text for vouchers drawn from refund records in jzRefundReceive,
 * each joined to the jzPreReceive row it refers to. Rows are limited to the current organization
 * and to IsTrans=0. GetFilter narrows the rows by explicit IDs, by the IDs listed for EntityID, or
 * by the current month, and optionally to checked rows. GetSql splices that fragment and the
 * GetAccountSelect and GetItemSelect text into one SELECT. SetRelatedEntityHeader maps each
 * related entity, settle type included, to its alias, column and table in that query.
 */
using System;
using System.Collections.Generic;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.DAL;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    class RefundPreRecBillVoucher : VoucherBase
    {
        public RefundPreRecBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public RefundPreRecBillVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }


        /// <summary>
        /// Returns " and ..." text for the WHERE clause, applied to alias a (jzRefundReceive).
        /// Explicit arrBills IDs take precedence over lsBills, and the current-month window applies
        /// only when neither has entries.
        /// </summary>
        protected string GetFilter()
        {
            string strRen = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                List<string> lsIDs = new List<string>();
                foreach (object objID in arrBills)
                {
                    lsIDs.Add(Convert.ToInt64(objID).ToString());
                }
                strRen = string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                // A missing EntityID key or an empty list selects no bills.
                List<int> lsIDs;
                if (lsBills.TryGetValue(EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    strRen = string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
                else
                    strRen = " and 1=0";
            }
            else
            {
                string strTemplate = " and a.Date >='{0}' and a.Date<'{1}'";
                string strstartDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd");
                string strendDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");
                strRen = string.Format(strTemplate, strstartDay, strendDay);
            }

            // Appended after whichever branch ran, so it also narrows an ID list or the " and 1=0"
            // case. Refunds whose CheckID is 0 or NULL then drop out. Without it, rows whose
            // CheckID matches no jzCheck come back with a NULL CheckDate.
            if (IsNeedCheck)
            {
                strRen += " and a.CheckID>0";
            }
            return strRen;
        }

        /// <summary>
        /// Besides organization, department, related org and employee, this adds SettleType with
        /// alias s and column SettleTypeID, which GetSql selects as a.SettleTypeID. Each alias
        /// matches a join there, and each column is an output column.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add((int)BusiEntity.Organization, "o");
            EntityHeader.Add((int)BusiEntity.Department, "d");
            EntityHeader.Add((int)BusiEntity.RelatedOrg, "r");

            EntityHeader.Add((int)BusiEntity.Employee, "e");
            EntityHeader.Add((int)BusiEntity.SettleType, "s");

            EntityCol = new Dictionary<int, string>();
            EntityCol.Add((int)BusiEntity.Organization, "OrganizationID");
            EntityCol.Add((int)BusiEntity.Department, "DepartmentID");
            EntityCol.Add((int)BusiEntity.RelatedOrg, "RelatedOrgID");
            EntityCol.Add((int)BusiEntity.Employee, "EmployeeID");
            EntityCol.Add((int)BusiEntity.SettleType, "SettleTypeID");
            EntityTable = new Dictionary<int, string>();
            EntityTable.Add((int)BusiEntity.Organization, "jzOrganization");
            EntityTable.Add((int)BusiEntity.Department, "jzDepartment");
            EntityTable.Add((int)BusiEntity.RelatedOrg, "jzRelatedOrg");
            EntityTable.Add((int)BusiEntity.Employee, "jzEmployee");
            EntityTable.Add((int)BusiEntity.SettleType, "jzSettleType");
        }

        /// <summary>
        /// Beyond the shared placeholders, this fills in the settle type name and PreRecBillNO.
        /// PreRecBillNO is NULL when the left join finds no pre-receipt, so it goes through
        /// BaseFunc.isNull like the other names. Date must be non-null because Convert.ToDateTime
        /// is applied to it.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, System.Data.DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString()
                  .Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString())
                  .Replace("[期间]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月"))
                  .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                  .Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
                  .Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString())
                  .Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月dd日"))
                  .Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString())
                  .Replace("[预收单号]", BaseFunc.isNull(dr["PreRecBillNO"], "").ToString()
                  );
        }

        /// <summary>
        /// A single SELECT that filters on a's own OrganizationID, so a refund whose pre-receipt is
        /// missing is still returned, with PreRecBillNO NULL.
        /// </summary>
        protected override string GetSql()
        {

            // The computed YearPeriod is year*100+month, so month 7 of a year gives year*100+7 and
            // periods sort numerically. The tax-free amount equals Amount and tax is 0 here.
            // DepartmentID is taken from the refund (a), as is the department join. IsTrans=0
            // limits the query to records not yet turned into vouchers.
            string strSQL = string.Format(@"
select a.BillNO,b.BillNO as PreRecBillNO, year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,s.Name as SettleTypeName,a.SettleTypeID

, a.OrganizationID as OrganizationID,a.RelatedOrgID,a.DepartmentID,a.EmployeeID as EmployeeID
,a.Description ,a.Amount as Amount,a.Amount as NoTaxAmount,0 as TaxAmount
,a.ID as BillID

{2} {3}
from jzRefundReceive a left join jzPreReceive b on a.PreReceiveID=b.ID 
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID 
left join jzCheck ck on ck.ID=a.CheckID
 
 
where 1=1 and a.IsTrans=0  and a.OrganizationID={0} {1}




", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
            return strSQL;
        }
    }
}
