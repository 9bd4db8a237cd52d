/*
 * Four voucher sources extend VoucherBase; each supplies the SQL that reads one organization's
 * untransferred bills (isTrans=0), the maps that tie related-entity ids to join aliases, row
 * columns and tables, and the abstract text built from a template. GetSql is the hub: it formats
 * OrgID, the class's own GetFilter result and the base's GetAccountSelect and GetItemSelect output
 * into the query text. GetFilter picks bills by the explicit id list first, then by the per-entity
 * id dictionary, and otherwise by the current calendar month. GetAbstract fills template tokens
 * from columns that GetSql names, so the two must change together.
 */
using System.Data;
using System.Text;
using System.Linq;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// 财务接口--个人借款报销凭证接口定义
    /// </summary>
    class OABorrowVoucher : VoucherBase
    {
        /// <summary>
        /// The ArrayList form selects bills by a flat id list; the dictionary form holds id lists
        /// keyed by entity id, read through EntityID in GetFilter. Both forms only pass their
        /// arguments on to VoucherBase.
        /// </summary>
        public OABorrowVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {

        }
        public OABorrowVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }
        /// <summary>
        /// Returns a fragment that always starts with " and", so it can be appended after the fixed
        /// where clause. An explicit arrBills list wins over lsBills even when both are set; with
        /// ids 5, 8 and 13 the result is " and a.ID in (5,8,13)". When neither list is set, it
        /// falls back to the current month on a.Date.
        /// </summary>
        protected string GetFilter()
        {
            string filter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                // The dictionary must hold an entry under EntityID; a missing key makes the
                // indexer throw KeyNotFoundException.
                filter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            }
            else
            {
                // Half-open range from the first day of this month up to, but not including, the
                // first day of next month; AddMonths(1) carries a December run into January of the
                // following year.
                filter += " and a.Date >='{0}' and a.Date<'{1}'";
                filter = string.Format(filter, new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).ToString("yyyy-MM-dd")
                , new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd")
               );
            }
            // This condition is added in every branch, including the explicit-id ones, so a listed
            // bill whose CheckID is not above zero is still dropped.
            if (IsNeedCheck)
            {
                filter += " and a.CheckID>0";
            }
            return filter;
        }

        /// <summary>
        /// The three dictionaries share the same integer keys: EntityHeader gives the alias of the
        /// matching join in GetSql, EntityCol the column name in the result row, and EntityTable
        /// the joined table. Add throws on a duplicate key, and a key added to one map but not the
        /// others leaves the maps out of step.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new System.Collections.Generic.Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(996, "d");
            EntityHeader.Add(223, "e");
            EntityHeader.Add(2272017, "s");

            EntityCol = new System.Collections.Generic.Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(996, "DepartmentID");
            // The column is named EmployeeID because GetSql selects b.BrowerID as EmployeeID, and
            // alias e joins jzEmployee on that same field.
            EntityCol.Add(223, "EmployeeID");
            EntityCol.Add(2272017, "BrowAmountTypeID");

            EntityTable = new System.Collections.Generic.Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(996, "jzDepartment");
            EntityTable.Add(223, "jzEmployee");
            EntityTable.Add(2272017, "jzBrowAmountType");
        }
        /// <summary>
        /// Starts from the template's VoucherAbstract text and replaces each bracketed token with a
        /// column of the current row, passing values through BaseFunc.isNull with an empty-string
        /// fallback. Replacements run one after another, so text inserted by an earlier one is
        /// scanned by later ones, and a token absent from the template is left as it is. Each
        /// column must exist in the row from GetSql or the DataRow indexer throws. Date skips the
        /// fallback, so a DBNull Date makes Convert.ToDateTime throw InvalidCastException.
        /// </summary>
        protected override string GetAbstract(Jallevex.Core.EntityObject eoEntry, System.Data.DataRow dr)
        {
            string Abstract = eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
                .Replace("[借款人]", BaseFunc.isNull(dr["EmpName"], "").ToString())
                .Replace("[借款事由]", BaseFunc.isNull(dr["Content"], "").ToString())
                .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                .Replace("[借款说明]", BaseFunc.isNull(dr["Description"], "").ToString())
                .Replace("[日期]",System.Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                .Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString())
                .Replace("[领款账号]", BaseFunc.isNull(dr["Account"], "").ToString());
            return Abstract;
        }
        /// <summary>
        /// Joins each bill to its detail lines, so a bill with three details yields three rows,
        /// each with its own Amount, Content and borrower. A bill with no details still yields one
        /// row, with nulls in the b columns. YearPeriod is the year times 100 plus the month,
        /// giving a six-digit period that sorts numerically.
        /// </summary>
        protected override string GetSql()
        {
            System.Text.StringBuilder strSQL = new System.Text.StringBuilder();
            // {0} takes OrgID, {1} the GetFilter fragment, and {2} and {3} the base's account and
            // item select text, placed after BillID in the column list. Any literal brace added to
            // this text must be doubled because it passes through string.Format.
            strSQL.AppendLine(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName,e.Name as EmpName,b.[Content]
 ,b.Account
,d.Name as DeptName,a.OrganizationID,b.BrowerID as EmployeeID,a.DepartmentID,b.BrowAmountTypeID 
,a.Description ,b.Amount ,a.ID as BillID {2} {3}
from jzOABrowAmountBill a 
left join jzOABrowAmountDetail b on a.id=b.OABrowAmountBillID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzEmployee e on b.BrowerID=e.ID
left join jzDepartment d on a.DepartmentID=d.ID
 left join jzBrowAmountType s on b.BrowAmountTypeID=s.ID
 

where 1=1 and a.OrganizationID={0} and a.isTrans=0 {1}

");

            // GetFilter runs on every GetSql call, so the month fallback follows the clock at that
            // moment.
            string strReSQL = string.Format(strSQL.ToString(), OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
            return strReSQL;
        }
    }
    /// <summary>
    /// 财务接口--个人现金提取凭证接口定义
    /// </summary>
    class OACashExtractionVoucher : VoucherBase
    {
        public OACashExtractionVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {

        }
        public OACashExtractionVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }
        /// <summary>
        /// Same selection order as the borrow voucher's filter, with the month fallback also on
        /// a.Date.
        /// </summary>
        protected string GetFilter()
        {
            string filter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            }
            else
            {
                filter += " and a.Date >='{0}' and a.Date<'{1}'";
                filter = string.Format(filter, new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).ToString("yyyy-MM-dd")
                , new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd")
               );
            }
            if (IsNeedCheck)
            {
                filter += " and a.CheckID>0";
            }
            return filter;
        }

        /// <summary>
        /// Only organization, department and employee are mapped, matching the only three lookup
        /// joins (o, d, e) in this query.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new System.Collections.Generic.Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(996, "d");
            EntityHeader.Add(223, "e");

            EntityCol = new System.Collections.Generic.Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(996, "DepartmentID");
            EntityCol.Add(223, "EmployeeID");

            EntityTable = new System.Collections.Generic.Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(996, "jzDepartment");
            EntityTable.Add(223, "jzEmployee");
        }
        /// <summary>
        /// ExtraContent, Bank and BankAccount come straight from header table a, since this source
        /// has no detail join.
        /// </summary>
        protected override string GetAbstract(Jallevex.Core.EntityObject eoEntry, System.Data.DataRow dr)
        {
            string Abstract = eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
                .Replace("[申请人]", BaseFunc.isNull(dr["EmpName"], "").ToString())
                .Replace("[提现用途]", BaseFunc.isNull(dr["ExtraContent"], "").ToString())
                .Replace("[提取日期]", System.Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                .Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString())
                .Replace("[银行账号]", BaseFunc.isNull(dr["BankAccount"], "").ToString())
                .Replace("[银行]", BaseFunc.isNull(dr["Bank"], "").ToString())
                .Replace("[备注]", BaseFunc.isNull(dr["Description"], "").ToString());
            return Abstract;
        }
        /// <summary>
        /// Reads jzOACashExtra with lookups only, giving one row per bill with the bill-level
        /// Amount.
        /// </summary>
        protected override string GetSql()
        {
            System.Text.StringBuilder strSQL = new System.Text.StringBuilder();
            strSQL.AppendLine(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName,e.Name as EmpName,a.[ExtraContent]
,a.Bank,a.BankAccount
,d.Name as DeptName,a.OrganizationID,a.EmployeeID,a.DepartmentID
,a.Description ,a.Amount ,a.ID as BillID {2} {3}
from jzOACashExtra a 

left join jzOrganization o on a.OrganizationID=o.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzDepartment d on a.DepartmentID=d.ID
 
where 1=1 and a.OrganizationID={0} and a.isTrans=0 {1}

");

            string strReSQL = string.Format(strSQL.ToString(), OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
            return strReSQL;
        }
    }
    /// <summary>
    /// 财务接口--费用申请凭证接口定义
    /// </summary>
    public class OAFeeApplyVoucher : VoucherBase
    {
        public OAFeeApplyVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {

        }
        public OAFeeApplyVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }
        /// <summary>
        /// Same as the other filters, except that the month fallback tests a.PayDate, which GetSql
        /// also returns as Date.
        /// </summary>
        protected string GetFilter()
        {
            string filter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            }
            else
            {
                filter += " and a.PayDate >='{0}' and a.PayDate<'{1}'";
                filter = string.Format(filter, new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).ToString("yyyy-MM-dd")
                , new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd")
               );
            }
            if (IsNeedCheck)
            {
                filter += " and a.CheckID>0";
            }
            return filter;
        }

        /// <summary>
        /// Six related entities: aliases r, t and s match the jzRelatedOrg, jzAccount and
        /// jzSettleType joins. Their EntityCol names are the raw a-table columns selected in
        /// GetSql.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new System.Collections.Generic.Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(996, "d");
            EntityHeader.Add(223, "e");
            EntityHeader.Add(988, "r");
            EntityHeader.Add(2000935, "t");
            EntityHeader.Add(422, "s");

            EntityCol = new System.Collections.Generic.Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(996, "DepartmentID");
            EntityCol.Add(223, "EmployeeID");
            EntityCol.Add(988, "RelatedOrgID");
            EntityCol.Add(2000935, "AccountID");
            EntityCol.Add(422, "SettleTypeID");

            EntityTable = new System.Collections.Generic.Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(996, "jzDepartment");
            EntityTable.Add(223, "jzEmployee");
            EntityTable.Add(988, "jzRelatedOrg");
            EntityTable.Add(2000935, "jzAccount");
            EntityTable.Add(422, "jzSettleType");
        }
        /// <summary>
        /// RelatedOrg here is r.Name, and Date is the PayDate alias, so the date token shows the
        /// payment date.
        /// </summary>
        protected override string GetAbstract(Jallevex.Core.EntityObject eoEntry, System.Data.DataRow dr)
        {
            string Abstract = eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[经办部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
                .Replace("[经办人]", BaseFunc.isNull(dr["EmpName"], "").ToString())
                .Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrg"], "").ToString())
                .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                .Replace("[项目名称]", BaseFunc.isNull(dr["ProjectName"], "").ToString())
                .Replace("[日期]", System.Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                .Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString())
                .Replace("[银行账号]", BaseFunc.isNull(dr["BankNo"], "").ToString())
                .Replace("[合同编号]", BaseFunc.isNull(dr["ContractNo"], "").ToString())
                .Replace("[合同名称]", BaseFunc.isNull(dr["ContractName"], "").ToString())
                .Replace("[备注]", BaseFunc.isNull(dr["Description"], "").ToString());
            return Abstract;
        }
        /// <summary>
        /// One row per jzAPOtherPayCheck bill; its amount column is CheckAmount rather than Amount,
        /// and PayDate drives both YearPeriod and the Date alias that GetAbstract reads.
        /// </summary>
        protected override string GetSql()
        {
            System.Text.StringBuilder strSQL = new System.Text.StringBuilder();
            strSQL.AppendLine(@"select a.BillNO,year(a.PayDate)*100+MOnth(a.PayDate) as YearPeriod, a.PayDate as Date,o.Name as OrgName,e.Name as EmpName,a.[ProjectName]
,a.BankNo,a.ContractNo,a.ContractName,r.Name as RelatedOrg
,d.Name as DeptName,a.OrganizationID,a.EmployeeID,a.DepartmentID,a.SettleTypeID,a.RelatedOrgID,a.AccountID
,a.Description ,a.CheckAmount ,a.ID as BillID {2} {3}
from jzAPOtherPayCheck a 

left join jzOrganization o on a.OrganizationID=o.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzDepartment d on a.DepartmentID=d.ID
 left join jzSettleType s on a.SettleTypeID=s.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.id
left join jzAccount t on a.AccountID=t.id

where 1=1 and a.OrganizationID={0} and a.isTrans=0 {1}

");

            string strReSQL = string.Format(strSQL.ToString(), OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
            return strReSQL;
        }
    }
    /// <summary>
    /// 财务接口--费用报销凭证接口定义
    /// </summary>
    public class OAFeeCancelVoucher : VoucherBase
    {
        public OAFeeCancelVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            // The (int) cast is an unboxing cast, so VoucherExportTypeID must hold a boxed int;
            // null or any other numeric type throws. The check runs after the base constructor has
            // completed.
            if ((int)eoTemplate.GetProperty("VoucherExportTypeID") == 12)
            {//选凭证日期从审核日期筛选
                PeridFromCheckDate = true;
            }
        }
        public OAFeeCancelVoucher(Jallevex.Core.ObjectContext _objContext, int _OrgID, Jallevex.Core.EntityObject _eoTemplate, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
            // Same check as in the ArrayList constructor, so both construction paths set the flag
            // alike.
            if ((int)eoTemplate.GetProperty("VoucherExportTypeID") == 12)
            {//选凭证日期从审核日期筛选
                PeridFromCheckDate = true;
            }
        }
        /// <summary>
        /// The month fallback tests a.CancelDate, the column GetSql returns as Date, and not the
        /// CheckDate that is also selected.
        /// </summary>
        protected string GetFilter()
        {
            string filter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            }
            else
            {
                filter += " and a.CancelDate >='{0}' and a.CancelDate<'{1}'";
                filter = string.Format(filter, new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).ToString("yyyy-MM-dd")
                , new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd")
               );
            }
            if (IsNeedCheck)
            {
                filter += " and a.CheckID>0";
            }
            return filter;
        }

        /// <summary>
        /// The last two entries map detail-level ids, b.OACostCanelTypeID and b.InvoiceTypeID, to
        /// aliases t and k, so these lookups can differ from line to line within one bill.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new System.Collections.Generic.Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(996, "d");
            EntityHeader.Add(223, "e");
            EntityHeader.Add(422, "s");
            EntityHeader.Add(2271878, "t");
            EntityHeader.Add(2270090, "k");

            EntityCol = new System.Collections.Generic.Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(996, "DepartmentID");
            EntityCol.Add(223, "EmployeeID");
            EntityCol.Add(422, "SettleTypeID");
            EntityCol.Add(2271878, "OACostCanelTypeID");
            EntityCol.Add(2270090, "InvoiceTypeID");

            EntityTable = new System.Collections.Generic.Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(996, "jzDepartment");
            EntityTable.Add(223, "jzEmployee");
            EntityTable.Add(422, "jzSettleType");

            EntityTable.Add(2271878, "jzOACostCanelType");
            EntityTable.Add(2270090, "jzInvoiceType");
        }
        /// <summary>
        /// Desc comes from b.[Desc], bracketed in the SQL because DESC is a reserved word.
        /// SettleTypeName is already an empty string from isNull in the query when no settle type
        /// joins.
        /// </summary>
        protected override string GetAbstract(Jallevex.Core.EntityObject eoEntry, System.Data.DataRow dr)
        {
            string Abstract = eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
                .Replace("[报销人]", BaseFunc.isNull(dr["EmpName"], "").ToString())
                .Replace("[费用摘要]", BaseFunc.isNull(dr["Desc"], "").ToString())
                .Replace("[报销日期]", System.Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                .Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString())
                .Replace("[备注]", BaseFunc.isNull(dr["Description"], "").ToString())
                .Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString());
            return Abstract;
        }

        /// <summary>
        /// Defers entirely to VoucherBase.
        /// </summary>
        protected override decimal GetAmount(Jallevex.Core.EntityObject eoEntry, System.Data.DataRow dr)
        {
            return base.GetAmount(eoEntry, dr);
        }

        /// <summary>
        /// One row per cost-cancel detail line. VAmount subtracts tax from the checked amount, so
        /// 113 with tax 13 gives 100, and a null TaxAmount makes VAmount null. ck.CheckDate comes
        /// from a left join on a.CheckID, so a bill with no matching jzCheck row has a null
        /// CheckDate beside its CancelDate-based Date.
        /// </summary>
        protected override string GetSql()
        {
            System.Text.StringBuilder strSQL = new System.Text.StringBuilder();
            strSQL.AppendLine(@"select a.BillNO,year(a.CancelDate)*100+MOnth(a.CancelDate) as YearPeriod, a.CancelDate as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,b.[Desc]
,d.Name as DeptName,isNull(s.Name,'') as SettleTypeName,a.SettleTypeID,a.OrganizationID,a.EmployeeID,a.DepartmentID,b.OACostCanelTypeID
,a.Description ,b.CheckAmount ,b.TaxAmount,b.CheckAmount-b.TaxAmount as VAmount,a.ID as BillID,b.InvoiceTypeID {2} {3}
from jzOACostCancel a 
left join jzOACostCancelDetail b on a.id=b.OACostCancelID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzEmployee e on b.EmployeeID=e.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzOACostCanelType t on b.OACostCanelTypeID=t.ID
left join jzInvoiceType k on b.InvoiceTypeID=k.ID
left join jzCheck ck on a.CheckID=ck.ID
where 1=1 and a.OrganizationID={0} and a.isTrans=0 {1}

");

            string strReSQL = string.Format(strSQL.ToString(), OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
            return strReSQL;
        }
    }
}
