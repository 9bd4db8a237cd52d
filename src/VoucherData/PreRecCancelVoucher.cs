/*
 * Builds the query for voucher rows drawn from jzARCancelLog entries that have not been
 * transferred (isTrans=0) for one organization. The class fills VoucherBase hooks. GetSql returns
 * a five-branch UNION, one branch per CancelTypeID, and appends the WHERE tail from GetFilter.
 * SetRelatedEntityHeader maps entity keys to the SQL aliases, ID columns and tables that this
 * query uses. GetAbstract turns each result row into summary text. Bills are chosen from the
 * ArrayList or dictionary given to the constructor; when neither holds IDs, the query falls back
 * to the current calendar month.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jallevex.Core;
namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// The overrides read or fill arrBills, lsBills, EntityID, OrgID and the Entity* maps, all
    /// inherited from VoucherBase rather than declared here.
    /// </summary>
    class PreRecCancelVoucher:VoucherBase
    {
        /// <summary>
        /// A non-empty ArrayList makes GetFilter restrict a.ID to exactly these items, regardless
        /// of the current month.
        /// </summary>
        public PreRecCancelVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills) { }

        /// <summary>
        /// GetFilter only reads the list stored under the current EntityID, so lists held under
        /// other keys have no effect on this instance.
        /// </summary>
        public PreRecCancelVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills) { }


        /// <summary>
        /// Returns the fragment GetSql appends after each branch's fixed WHERE conditions, so it
        /// always begins with " and" and is never empty. Precedence is a non-empty arrBills, then a
        /// non-empty lsBills, then the month range.
        /// </summary>
        protected string GetFilter() {
            string strWhere = "";

            if (arrBills != null && arrBills.Count > 0)
            {
                // Items are joined by their ToString text, so {5, 9} gives " and a.ID in (5,9)".
                // The IDs match the cancellation log row, not the source or target bill.
                strWhere=string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                List<int> lsIDs;
                // If the dictionary has no entry for this EntityID, or the entry is null or empty,
                // the result is " and 1=0". The query then returns no rows instead of falling back
                // to the month range.
                if (lsBills.TryGetValue(EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    strWhere=string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
                else
                    strWhere=" and 1=0";
            }
            else
            {
                // Half-open range: the first day of this month is included and the first day of
                // next month is excluded, so rows timed late on the last day still fall inside.
                string strDateFilter = " and a.Date >='{0}' and a.Date<'{1}'";
                string firstTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd");
                // AddMonths rolls December into January of the next year, so the upper bound stays
                // correct at year end.
                string nextMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");

                strWhere = string.Format(strDateFilter, firstTime, nextMonth);
            }

            return strWhere;
        
        }
        /// <summary>
        /// Fills three parallel maps under the same four keys. For each key, the letter is the
        /// alias GetSql gives a joined table, the column is an ID column GetSql selects, and the
        /// table is the one joined under that alias. Renaming an alias or column in the query
        /// requires changing the matching entry here.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(996, "d");
            EntityHeader.Add(988, "r");
            EntityHeader.Add(223, "e");

            EntityCol = new Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(996, "DepartmentID");
            EntityCol.Add(988, "RelatedOrgID");
            EntityCol.Add(223, "EmployeeID");

            EntityTable = new Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(996, "jzDepartment");
            EntityTable.Add(988, "jzRelatedOrg");
            EntityTable.Add(223,"jzEmployee");
        }

        /// <summary>
        /// Takes the template from the entry's VoucherAbstract property. Each bracketed token is
        /// replaced with a row value: bill number, date as year and month, organization, department
        /// and related unit names, the full date, the prefixed source and target bill numbers, and
        /// the cancel type name. Every occurrence of a token is replaced, and tokens missing from
        /// the template are simply skipped.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            // Name columns pass through BaseFunc.isNull with an empty default. SourceBillNo,
            // TargetBillNO and CancelType call ToString directly, which gives an empty string for
            // DBNull. Date goes to Convert.ToDateTime, so it must hold a value.
            return eoEntry.GetProperty("VoucherAbstract").ToString()
                .Replace("[单号]", BaseFunc.isNull(dr["BillNo"],"").ToString())
                .Replace("[期间]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月"))
                .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"],"").ToString())
                .Replace("[部门]", BaseFunc.isNull(dr["DeptName"],"").ToString())
                .Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrgName"],"").ToString())
                .Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月dd日"))
                .Replace("[源单]", dr["SourceBillNo"].ToString())
                .Replace("[目标单]", dr["TargetBillNO"].ToString())
                .Replace("[核销类型]", dr["CancelType"].ToString());
        }

        /// <summary>
        /// {0} is OrgID, {1} is the GetFilter fragment, and {2} and {3} are the GetAccountSelect
        /// and GetItemSelect text inserted after BillDate. Every branch must keep the same columns
        /// in the same order for the UNION. Tax is the inclusive share CancelAmount*r/(1+r),
        /// rounded to 2 places. For example, 113 at TaxRate 13 gives TaxAmount 13.00, VAmount
        /// 100.00, SubTaxAmount -13.00 and SubVAmount -100.00. A missing contract rate counts as 0,
        /// giving zero tax.
        /// </summary>
        protected override string GetSql()
        {
            // Source and target per CancelTypeID: 1 is jzPreReceive to jzARList, 2 is jzApList to
            // jzARList, 3 is jzARList to jzARList, 4 is jzPrePay to jzPreReceive, and 5 is
            // jzPreReceive to jzPreReceive. Branches 1, 4 and 5 take the rate from jzarapContract,
            // joined only when RefEntityID is 2270403; branches 1 and 5 join through b, branch 4
            // through t. Branches 2 and 3 report zero tax and join jzSettleType on 1=0, leaving
            // SettleTypeName null. The b.OrganizationID test drops log rows with no source bill.
            return string.Format(@"
                    select 
                        a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as TaxAmount
,a.CancelAmount-ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2) as VAmount

,-1*ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as SubTaxAmount
,-1*a.CancelAmount+ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2) as SubVAmount

,'预收单:' + b.BillNO as SourceBillNO,'应收单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzARCancelLog a 
                                left join jzPreReceive b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on b.SettleTypeID=s.ID
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzARList t on a.ARListID=t.ID
                                left join jzarapContract x on b.RefEntityID=2270403 and x.ID=b.RefBillID
                            where 
                                a.CancelTypeID = 1  and a.isTrans=0 and b.OrganizationID={0} {1}


union 

   select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount,0 as TaxAmount,a.CancelAmount as VAmount
,0 as SubTaxAmount,-1*a.CancelAmount as SubVAmount

,'应付单:' + b.BillNO as SourceBillNO,'应收单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzARCancelLog a 
                                left join jzApList b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on 1=0
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzARList t on a.ARListID=t.ID
                            where 
                                 a.CancelTypeID = 2   and a.isTrans=0 and b.OrganizationID={0} {1}



union 

   select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount,0 as TaxAmount,a.CancelAmount as VAmount
,0 as SubTaxAmount,-1*a.CancelAmount as SubVAmount

,'应付单:' + b.BillNO as SourceBillNO,'应收单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzARCancelLog a 
                                left join jzARList b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on 1=0
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzARList t on a.ARListID=t.ID
                            where 
                                 a.CancelTypeID = 3   and a.isTrans=0 and b.OrganizationID={0} {1}


union 

   select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as TaxAmount
,a.CancelAmount-ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2) as VAmount
,-1*ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as SubTaxAmount
,-1*a.CancelAmount+ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2) as SubVAmount

,'预付单:' + b.BillNO as SourceBillNO,'预收单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzARCancelLog a 
                                left join jzPrePay b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on b.SettleTypeID=s.ID
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzPreReceive t on a.PreReceiveID=t.ID
left join jzarapContract x on t.RefEntityID=2270403 and x.ID=t.RefBillID
                            where 
                                 a.CancelTypeID = 4   and a.isTrans=0 and b.OrganizationID={0} {1}



                        union 
              
                               select 
                                a.billNO as BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,a.Date as CheckDate
,c.Name as CancelType
,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName,d.Name as DeptName
,s.Name as SettleTypeName
, o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.EmployeeID as EmployeeID
,a.ID as BillID,a.BillNO as CancelBillNO,u.Name as Canceler,a.Date,c.Name as CancelType
,a.CancelAmount as Amount
,ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as TaxAmount
,a.CancelAmount- ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as VAmount
,-1*ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2)  as SubTaxAmount
,-1*a.CancelAmount+ROUND(a.CancelAmount * (isNull(X.TaxRate,0)/100.00) / (1+(isNull(X.TaxRate,0)/100.00)),2) as SubVAmount
,'预收单:' + b.BillNO as SourceBillNO,'预收单:'+t.BillNO as TargetBillNO,t.Date as BillDate
{2} {3}
                            from 
                                jzARCancelLog a 
                                left join jzPreReceive b on a.SourceObjectID = b.ID 
                                left join jzCancelType c on a.CancelTypeID = c.ID                           
                                left join jzDepartment d on b.DepartmentID=d.ID
                                left join jzOrganization o on b.OrganizationID=o.ID
                                left join jzSettleType s on b.SettleTypeID=s.ID
                                left join jzEmployee e on b.EmployeeID=e.ID
                                left join jzRelatedOrg r on b.RelatedOrgID=r.ID 
                                left join jzSysUser u on a.SysUserID=u.ID
                                left join jzPreReceive t on a.PreReceiveID=t.ID
                                left join jzarapContract x on b.RefEntityID=2270403 and x.ID=b.RefBillID
                            where 
                                a.CancelTypeID = 5  and a.isTrans=0 and b.OrganizationID={0} {1}
                          

", OrgID,GetFilter(),GetAccountSelect(),GetItemSelect());
        }
    }
}
