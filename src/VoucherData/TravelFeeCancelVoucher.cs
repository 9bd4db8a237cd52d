/*
 * Supplies the travel-fee reimbursement part of a VoucherBase conversion: a query over
 * jzOATravelAmount for one organization's rows whose isTrans is 0, joined to organization,
 * employee and department names, plus a voucher abstract filled from each returned row. GetSql
 * embeds GetFilter's conditions, which narrow the rows either to chosen bill IDs or to the current
 * calendar month. SetRelatedEntityHeader records the aliases, columns and tables those joins use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using Jallevex.Core;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// 差旅费核销单据转换凭证
    /// </summary>
    public class TravelFeeCancelVoucher : VoucherBase
    {
        public TravelFeeCancelVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }
        public TravelFeeCancelVoucher(ObjectContext _objContext, int _OrgID,
            EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        /// <summary>
        /// Returns extra WHERE text that begins with " and" so it can follow the fixed conditions.
        /// A flat bill list wins over the grouped one, and the date range applies only when both
        /// are empty.
        /// </summary>
        protected string GetFilter()
        {
            string sFilter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                sFilter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                // lsBills must contain EntityID as a key, or the dictionary indexer throws
                // KeyNotFoundException.
                sFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            }
            else
            {
                // The range is half-open, from the first of this month up to but not including the
                // first of next month, so times on the last day still match; AddMonths(1) rolls
                // December into January of the next year.
                string sWhere = " and a.Date >='{0}' and a.Date<'{1}'";
                DateTime dt = DateTime.Today;
                string sBegin = new DateTime(dt.Year, dt.Month, 1).ToString("yyyy-MM-dd");
                dt = DateTime.Today;
                string sEnd = new DateTime(dt.Year, dt.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");
                sFilter = string.Format(sWhere, sBegin, sEnd);
            }
            // This is added in every branch, so explicitly listed bills are also dropped unless
            // CheckID is greater than 0.
            if (IsNeedCheck)
            {
                sFilter +=" and a.CheckID>0";
            }
            return sFilter;
        }

        /// <summary>
        /// All three dictionaries use the same keys, and each key gives the join alias used in
        /// GetSql, the column on jzOATravelAmount and the joined table; changing one join means
        /// updating all three dictionaries and GetSql.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            this.EntityHeader = new Dictionary<int, string>();
            this.EntityHeader.Add(392, "o");
            this.EntityHeader.Add(996, "d");
            this.EntityHeader.Add(223, "e");

            this.EntityCol = new Dictionary<int, string>();
            this.EntityCol.Add(392, "OrganizationID");
            this.EntityCol.Add(996, "DepartmentID");
            this.EntityCol.Add(223, "EmployeeID");

            this.EntityTable = new Dictionary<int, string>();
            this.EntityTable.Add(392, "jzOrganization");
            this.EntityTable.Add(996, "jzDepartment");
            this.EntityTable.Add(223, "jzEmployee");
        }

        /// <summary>
        /// Null columns become empty text, but Date is converted directly and must not be null.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString()
                                .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                                .Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
                                .Replace("[出差人]", BaseFunc.isNull(dr["EmpName"], "").ToString())
                                .Replace("[事由]", BaseFunc.isNull(dr["Content"], "").ToString())
                                .Replace("[报销日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                                .Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString())
                                .Replace("[备注]", BaseFunc.isNull(dr["Description"], "").ToString());
        }
        protected override string GetSql()
        {
            StringBuilder sb = new StringBuilder();
            // YearPeriod packs year and month into one number, e.g. 2023*100+7 = 202307. Left
            // joins keep bills whose organization, employee or department is missing, and those
            // names come back null. {2} and {3} take the columns from GetAccountSelect and
            // GetItemSelect.
            sb.AppendLine(string.Format(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName,e.Name as EmpName,a.[Content]
,d.Name as DeptName,a.OrganizationID,a.EmployeeID,a.DepartmentID
,a.Description ,a.Amount,a.BrowAmount,a.CatchAmount,a.BackAmount,CheckAmount ,a.ID as BillID {2} {3}
from jzOATravelAmount a 

left join jzOrganization o on a.OrganizationID=o.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzDepartment d on a.DepartmentID=d.ID
 
where 1=1 and a.OrganizationID={0} and a.isTrans=0 {1}

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect()));
            return sb.ToString();
        }
    }
}
