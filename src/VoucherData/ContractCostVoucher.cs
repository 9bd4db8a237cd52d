/*
 * Builds the SQL that reads cost assignment rows, each joined to its contract and that contract's
 * organization, department, related org, form, type and cost type, as source data for vouchers.
 * GetSql embeds the organization, the row filter from GetFilter, and the account and item columns
 * from the base class. SetRelatedEntityHeader supplies the alias, column and table for each
 * related entity. GetAbstract fills a template's summary text from one result row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Jallevex.Core;
using Jallevex.Common;
using System.Collections;

namespace Jallevex.ExtendPort.Data.VoucherData
{

    /// <summary>
    /// 根据合同成本分摊生成凭证
    /// </summary>
    public class ContractCostVoucher : VoucherBase
    {
        /// <summary>
        /// Passes an ArrayList of cost assignment IDs to the base class; GetFilter then restricts
        /// the query to those IDs.
        /// </summary>
        public ContractCostVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate
            , ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        /// <summary>
        /// Passes contract IDs grouped by entity ID; GetFilter reads only the list stored under
        /// EntityID.
        /// </summary>
        public ContractCostVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate
           , Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }


        /// <summary>
        /// Picks one of three filters in order: explicit assignment IDs (b.ID), else the contract
        /// IDs under EntityID (a.ID), else the current calendar month.
        /// </summary>
        protected string GetFilter()
        {
            string sFilter = "";

            // The dictionary branch requires EntityID to be a key, since the indexer throws
            // otherwise. In the month branch, AddMonths rolls month 12 into January of the next
            // year, and the upper bound is exclusive.
            if (arrBills != null && arrBills.Count > 0)
                sFilter = string.Format(" and b.ID in ({0})",String.Join(",",arrBills.ToArray()));
            else if(lsBills!=null && lsBills.Count>0)
                sFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            else
                sFilter = string.Format(" and b.Date >='{0}' and b.Date<'{1}'",new DateTime(DateTime.Today.Year,DateTime.Today.Month,1).ToString("yyyy-MM-dd")
                    ,new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));


            // Adds the check condition on top of whichever filter was chosen.
            if (IsNeedCheck)
                sFilter += " and a.CheckID>0";

            return sFilter;
        }

        /// <summary>
        /// The three dictionaries share the same six keys; each alias must match a join alias in
        /// GetSql's query.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(996, "d");
            EntityHeader.Add(988, "r");
            EntityHeader.Add(2270406, "f");
            EntityHeader.Add(2270404, "t");
            EntityHeader.Add(2270614, "c");

            EntityCol = new Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(996, "DepartmentID");
            EntityCol.Add(988, "RelatedOrgID");
            EntityCol.Add(2270406, "ContractFormsID");
            EntityCol.Add(2270404, "ArApContractTypeID");
            EntityCol.Add(2270614, "ProjectCostTypeID");

            EntityTable = new Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(996, "jzDepartment");
            EntityTable.Add(988, "jzRelatedOrg");
            EntityTable.Add(2270406, "jzContractForms");
            EntityTable.Add(2270404, "jzArApContractType");
            EntityTable.Add(2270614, "jzProjectCostType");
        }

        /// <summary>
        /// Replaces each bracketed token with the matching row column, with nulls becoming empty
        /// text. The date is formatted yyyy-MM-dd and has no null fallback.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[部门]", BaseFunc.isNull(dr["DeptName"],"").ToString())
                .Replace("[往来单位]",BaseFunc.isNull(dr["RelatedOrgName"],"").ToString())
                .Replace("[合同编号]", BaseFunc.isNull(dr["BillNO"], "").ToString())
                .Replace("[合同名称]", BaseFunc.isNull(dr["ContractName"], "").ToString())
                .Replace("[归属日期]",Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                .Replace("[合同类型]", BaseFunc.isNull(dr["ArApContractTypeName"],"").ToString())
                .Replace("[合同类别]", BaseFunc.isNull(dr["ContractFormsName"], "").ToString())
                .Replace("[成本类型]", BaseFunc.isNull(dr["ProjectCostTypeName"],"").ToString());
        }


        protected override string GetSql()
        {
            StringBuilder sb = new StringBuilder();
            // YearPeriod is year*100+month, so month 7 of year Y gives Y07. Because the where
            // clause tests b.isTrans=0, contracts without an untransferred assignment drop out
            // despite the left join.
            sb.AppendLine(string.Format(@"select a.BillNO,a.CName as ContractName,year(b.Date)*100+MOnth(b.Date) as YearPeriod, b.Date as Date,o.Name as OrgName,r.Name as RelatedOrgName
,d.Name as DeptName,isNull(f.Name,'') as ContractFormsName,a.ArApContractTypeID,a.OrganizationID,a.RelatedOrgID,a.DepartmentID,a.ContractFormsID
,t.Name as ArApContractTypeName,a.ArApContractTypeID,c.Name as ProjectCostTypeName,a.ProjectCostTypeID
,a.Description ,b.Amount ,b.ID as BillID {2} {3}
from jzArApContract a 
left join jzCostAssign b on a.id=b.ArApContractID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzDepartment d on a.DepartmentID=d.ID
left join jzContractForms f on a.ContractFormsID=f.ID
left join jzArApContractType t on a.ArApContractTypeID=t.ID
left join jzProjectCostType c on a.ProjectCostTypeID=c.ID
where 1=1 and a.OrganizationID={0} and b.isTrans=0 {1}

",OrgID,GetFilter(),GetAccountSelect(),GetItemSelect()));

            return sb.ToString();
        }
    }

}
