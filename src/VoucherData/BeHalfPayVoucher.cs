/*
 * Builds accounting voucher rows from behalf-payment bills of one organization. GetSql queries
 * jzBehalfPayment with its details, settle type, organization, company and check record, adding
 * GetFilter's bill restriction and the account and item column fragments from the base class. Each
 * row then feeds GetAbstract, which fills the abstract template, and GetTotalKey, which decides
 * which rows merge into one voucher entry. SetRelatedEntityHeader maps entity keys to the aliases,
 * columns and tables of that query.
 */
using Jallevex.Common;
using Jallevex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Collections;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    public class BeHalfPayVoucher : VoucherBase
    {
        public BeHalfPayVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
           : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            PeridFromCheckDate = true;
        }
        public BeHalfPayVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
            PeridFromCheckDate = true;
        }
        /// <summary>
        /// Returns a where-clause fragment chosen by priority: the arrBills IDs, else the lsBills
        /// IDs for the current EntityID, else the current calendar month.
        /// </summary>
        protected string GetFilter()
        {
            string filter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else
            {
                if (lsBills != null && lsBills.Count > 0)
                {
                    // Requires lsBills to hold a list for EntityID; a missing key throws
                    // KeyNotFoundException.
                    filter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
                }
                else
                {
                    // Half-open range: the month's first day inclusive, the next month's first day
                    // exclusive, so late times on the last day still match; December rolls to
                    // January of the next year through AddMonths.
                    filter = " and a.Date >='{0}' and a.Date<'{1}'";
                    var day = DateTime.Today.Year + "-" + DateTime.Today.Month.ToString("00") + "-01";
                    var nextDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");
                    filter = string.Format(filter, day, nextDay);

                }
            }
            // Limits the result to bills carrying a check record.
            if (IsNeedCheck)
            {
                filter += " and a.CheckID>0";
            }
            return filter;
        }
        protected override void SetRelatedEntityHeader()
        {
            // The three dictionaries share keys, each key tying a query alias to the bill column
            // holding its ID and to its source table; aliases o, r and s match the joins in
            // GetSql.
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(2275179, "r");
            EntityHeader.Add(422, "s");
            EntityHeader.Add(409, "i");

            EntityCol = new Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(2275179, "CustomerID");
            EntityCol.Add(409, "TollItemID");
            EntityCol.Add(422, "SettleTypeID");

            EntityTable = new Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(2275179, "jzBehalfCompany");
            EntityTable.Add(409, "jzTollItem");
            EntityTable.Add(422, "jzSettleType");
        }
        /// <summary>
        /// Null text columns become empty; Date must be non-null or Convert.ToDateTime throws;
        /// TollItem is optional because the column exists only when the query selects it.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString()
                .Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                .Replace("[代收付单位]", BaseFunc.isNull(dr["Company"], "").ToString())
                .Replace("[单号]", BaseFunc.isNull(dr["BillNO"], "").ToString())
                .Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                .Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString())
                .Replace("[收费项目]", dr.Table.Columns.Contains("TollItem") ? BaseFunc.isNull(dr["TollItem"], "").ToString() : "");
        }

        /// <summary>
        /// Concatenates "typeKey_value" per total type with no separator, and builds a matching row
        /// filter; e.g. types 5 and 7 over SettleTypeID 3 and CustomerID 12 give "5_37_12" and "1=1
        /// and SettleTypeID='3' and CustomerID='12'".
        /// </summary>
        protected override string GetTotalKey(DataRow dr, ref string strSelect)
        {
            StringBuilder rtn = new StringBuilder();
            strSelect = "1=1";
            bool hasOrg = false;
            foreach (EntityObject eotype in eolTotalType)
            {
                if (eotype.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim() == "OrganizationID")
                {
                    hasOrg = true;
                }
                rtn.Append(string.Format("{0}_{1}", eotype.PrimaryKeyValue, dr[eotype.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                object colValue = dr[eotype.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()];
                // Nulls become "is null" tests and single quotes are doubled so the value stays
                // one literal.
                strSelect += (colValue == DBNull.Value ? string.Format(" and {0} is null", eotype.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName")) : string.Format(" and {0}='{1}'", eotype.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), colValue.ToString().Replace("'", "''")));
            }
            // Keeps rows of different organizations from merging when no total type groups by
            // organization.
            if (!hasOrg)
            {
                rtn.Append(string.Format("{0}_{1}", "O", dr["OrganizationID"]));
                strSelect += string.Format(" and {0}='{1}'", "OrganizationID", dr["OrganizationID"]);
            }
            return rtn.ToString();
        }

        protected override string GetSql()
        {
            StringBuilder strsql = new StringBuilder();
            // One row per positive detail line; IncomeAmount includes tax, tax being
            // amount*rate/(100+rate) rounded to cents, so 106 at rate 6 gives 6.00 tax and 100.00
            // net.
            strsql.AppendLine(string.Format(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,ck.CheckDate,o.Name as OrgName,r.Name as Company
,o.ID as OrganizationID,a.BeHalfCompanyID as CustomerID
,s.Name as SettleTypeName,a.SettleTypeID
,a.Description  
,b.CurIncomeAmount as IncomeAmount
,round(b.CurIncomeAmount*(b.TaxRate/100.00)/((100+b.taxRate)/100.00),2) as IncomeAmountTax
,b.CurIncomeAmount-round(b.CurIncomeAmount*(b.TaxRate/100.00)/((100+b.taxRate)/100.00),2) as IncomeAmountWithoutTax
,a.ID as BillID {2} {3}
from jzBehalfPayment a 
left join jzBehalfPayDetail b on a.ID=b.BehalfPaymentID 
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzBehalfCompany r on a.BehalfCompanyID=r.ID
left join jzCheck ck on ck.ID=a.CheckID
where 1=1 and a.OrganizationID={0} and a.isTrans2=0 {1}
and b.CurIncomeAmount>0
", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect()));
            return strsql.ToString();
        }
    }
}
