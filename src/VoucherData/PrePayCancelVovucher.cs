/*
 * Builds the query and summary text for vouchers drawn from jzAPCancelLog rows of the current
 * organization that are not yet transferred (isTrans=0). GetSql unions five SELECTs, one for each
 * CancelTypeID from 6 to 10. Each joins a different source table as b and a target bill as t, and
 * all return the same column list. GetFilter narrows every branch by explicit log IDs, by the IDs
 * listed for EntityID, or else by the current calendar month. SetRelatedEntityHeader supplies
 * alias, column and table maps that line up with the joins, and GetAbstract fills the summary from
 * one result row.
 */
using System;
using System.Collections.Generic;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.DAL;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    class PrePayCancelVovucher: VoucherBase
    {
        /// <summary>
        /// Passes an ArrayList of bill IDs unchanged to VoucherBase; GetFilter consults arrBills
        /// before lsBills.
        /// </summary>
        public PrePayCancelVovucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        /// <summary>
        /// Passes a map of bill-ID lists to VoucherBase; GetFilter reads only the list stored under
        /// the current EntityID.
        /// </summary>
        public PrePayCancelVovucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }


        /// <summary>
        /// Returns a fragment starting with " and" that GetSql places through {1} in the WHERE
        /// clause of all five branches. It refers to alias a, which every branch binds to
        /// jzAPCancelLog. The cases are tried in order, so a non-empty arrBills overrides lsBills,
        /// and the month window applies only when both are null or empty.
        /// </summary>
        protected string GetFilter()
        {
            string strRen = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                List<string> lsIDs = new List<string>();
                foreach (object objID in arrBills)
                {
                    // Each element goes through Convert.ToInt64, so the IN list holds only integer
                    // text, and an element that cannot convert throws before any SQL is built. For
                    // example, arrBills holding 12 and "15" gives " and a.ID in (12,15)".
                    lsIDs.Add(Convert.ToInt64(objID).ToString());
                }
                strRen = string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                // A missing EntityID key or an empty list selects no bills.
                List<int> lsIDs;
                // The int IDs are joined as they are, so a list 3, 8 gives " and a.ID in (3,8)".
                // The 1=0 text keeps the WHERE clause well-formed while matching nothing.
                if (lsBills.TryGetValue(EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    strRen = string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
                else
                    strRen = " and 1=0";
            }
            else
            {
                string strTemplate = " and a.Date >='{0}' and a.Date<'{1}'";
                // The window runs from the first day of this month, inclusive, to the first day of
                // next month, exclusive. AddMonths(1) on a December start rolls into January of
                // the following year. Both bounds are written as quoted yyyy-MM-dd literals, and
                // the database converts them.
                string strstartDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd");
                string strendDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");
                strRen = string.Format(strTemplate, strstartDay, strendDay);
            }

      
            return strRen;
        }

        /// <summary>
        /// Fills three maps keyed by the BusiEntity value: the SQL alias, the result column and the
        /// table of each related entity. The aliases o, d, r and e are the ones joined in every
        /// GetSql branch. The column names match the output columns OrganizationID, DepartmentID,
        /// RelatedOrgID and EmployeeID. A key added here therefore needs a matching join and column
        /// in all five branches.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add((int)BusiEntity.Organization, "o");
            EntityHeader.Add((int)BusiEntity.Department, "d");
            EntityHeader.Add((int)BusiEntity.RelatedOrg, "r");

            EntityHeader.Add((int)BusiEntity.Employee, "e");

            EntityCol = new Dictionary<int, string>();
            EntityCol.Add((int)BusiEntity.Organization, "OrganizationID");
            EntityCol.Add((int)BusiEntity.Department, "DepartmentID");
            EntityCol.Add((int)BusiEntity.RelatedOrg, "RelatedOrgID");
            EntityCol.Add((int)BusiEntity.Employee, "EmployeeID");
            EntityTable = new Dictionary<int, string>();
            EntityTable.Add((int)BusiEntity.Organization, "jzOrganization");
            EntityTable.Add((int)BusiEntity.Department, "jzDepartment");
            EntityTable.Add((int)BusiEntity.RelatedOrg, "jzRelatedOrg");
            EntityTable.Add((int)BusiEntity.Employee, "jzEmployee");
         
        }

        /// <summary>
        /// Takes the entry's VoucherAbstract text and replaces each bracketed placeholder with a
        /// value from the row; string.Replace swaps every occurrence and leaves placeholders
        /// missing from the template alone. Date is read twice, as month and as full day, and
        /// Convert.ToDateTime throws on DBNull. SourceBillNo, TargetBillNO and CancelType use plain
        /// ToString, which turns DBNull into an empty string. DataRow lookup ignores case by
        /// default, so BillNo finds BillNO.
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
                  .Replace("[源单]", dr["SourceBillNo"].ToString())
                  .Replace("[目标单]",dr["TargetBillNO"].ToString())
                  .Replace("[核销类型]", dr["CancelType"].ToString()
                  );
        }

        /// <summary>
        /// Fills {0} with OrgID, {1} with GetFilter's fragment, and {2} and {3} with the
        /// GetAccountSelect and GetItemSelect text, placed after the shared columns of each branch.
        /// UNION needs the same number and order of columns in all five branches, so a column added
        /// to one must be added to all. UNION without ALL also drops rows that are identical in
        /// every column.
        /// </summary>
        protected override string GetSql()
        {

            // Branches differ only in CancelTypeID, the table joined as b, the prefixes on
            // SourceBillNO and TargetBillNO, and whether t comes through APListID or PrePayID. For
            // IDs 7 and 8 settle types join on 1=0, so SettleTypeName is NULL there. Although b is
            // left-joined, the b.OrganizationID={0} test drops log rows with no source record.
            // YearPeriod is year*100+month.
            string strSQL = string.Format(@"




                           select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,'预付单:' + b.BillNO as SourceBillNO,'应付单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzAPCancelLog a 
                                left join jzPrePay b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on b.SettleTypeID=s.ID
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzAPList t on a.APListID=t.ID
                            where 
                                a.CancelTypeID = 6  and a.isTrans=0 and b.OrganizationID={0} {1}


union 

   select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,'应收单:' + b.BillNO as SourceBillNO,'应付单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzAPCancelLog a 
                                left join jzARList b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on 1=0
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzAPList t on a.APListID=t.ID
                            where 
                                 a.CancelTypeID = 7   and a.isTrans=0 and b.OrganizationID={0} {1}



union 

   select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,'应付单:' + b.BillNO as SourceBillNO,'应付单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzAPCancelLog a 
                                left join jzAPList b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on 1=0
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzAPList t on a.APListID=t.ID
                            where 
                                 a.CancelTypeID = 8   and a.isTrans=0 and b.OrganizationID={0} {1}


union 

   select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,'预收单:' + b.BillNO as SourceBillNO,'预付单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzAPCancelLog a 
                                left join jzPreReceive b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on b.SettleTypeID=s.ID
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzPrePay t on a.PrePayID=t.ID
                            where 
                                 a.CancelTypeID = 9   and a.isTrans=0 and b.OrganizationID={0} {1}


union 
                         
              
                               select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,'预付单:' + b.BillNO as SourceBillNO,'预付单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzAPCancelLog a 
                                left join jzPrePay b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on b.SettleTypeID=s.ID
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzPrePay t on a.PrePayID=t.ID
                            where 
                                a.CancelTypeID = 10  and a.isTrans=0 and b.OrganizationID={0} {1}
                          


", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
            return strSQL;
        }
    }
}
