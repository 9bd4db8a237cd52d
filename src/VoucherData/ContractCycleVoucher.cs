/*
 * Builds voucher source rows from contract installments (jzContractCycle) that are neither stopped
 * nor transferred. The contract must have a positive CheckID, any linked check record must be
 * untransferred, and the due date must fall on or after the current period start of the subclass's
 * system. The constructors fetch that start through the virtual GetSystem, and GetFilter uses it
 * in GetSql alongside the subclass's GetContractType fragment. Each installment is split across
 * the contract's nonzero income/expenditure rows. GetTotalKey groups rows by the template's totals
 * plus organization and bill, and GetAbstract fills the summary.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using Jallevex.BusinessObject;
using Jallevex.Core;
using Jallevex.Common;
using System.Collections.Generic;
using System.Globalization;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    public class ContractCycleVoucher : VoucherBase
    {
        /// <summary>
        /// Lower bound on a.DueDate used by GetFilter. Both constructors set it before any query is
        /// built.
        /// </summary>
        private DateTime dtCurDate = Toolkit.GetDateTimeDefaultValue();
        public ContractCycleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            // The subclass override of GetSystem runs here, before the subclass constructor body
            // runs, so overrides should return constants.
            dtCurDate = BaseFunc.GetCurPeriodBeginDate(objContext, _OrgID, this.GetSystem());
        }
   
        public ContractCycleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
            dtCurDate = BaseFunc.GetCurPeriodBeginDate(objContext, _OrgID, this.GetSystem());
        }

        protected virtual string GetSystem() 
        {
            return "";
        }

        /// <summary>
        /// Here a is jzContractCycle, so the ids are installment ids. When no bills are given, no
        /// ID condition is added, and the due-date bound is always appended.
        /// </summary>
        protected string GetFilter()
        {
            string strFilter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                strFilter = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
                if (lsBills != null && lsBills.Count > 0)
                {
                    strFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
                }

            strFilter += string.Format(" and a.DueDate >='{0}' ",dtCurDate.ToString("yyyy-MM-dd"));
            return strFilter;
        }

        /// <summary>
        /// Converts each element to invariant-culture Int64 text and joins the results with commas,
        /// so 7 and "8" give "7,8".
        /// </summary>
        private static string JoinBillIDs(ArrayList bills)
        {
            var ids = new List<string>();
            foreach (object bill in bills)
            {
                ids.Add(Convert.ToInt64(bill, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(",", ids.ToArray());
        }

        /// <summary>
        /// Also appends B_ and BillID, the installment id, unless a total type already uses BillID,
        /// so rows from different installments never merge. Take one entry with key 5 on
        /// DepartmentID 2, organization 3 and bill 40. The key becomes 5_2O_3B_40.
        /// </summary>
        protected override string GetTotalKey(DataRow dr, ref string strSelect)
        {
            var sb_total = new StringBuilder();
            strSelect = "1=1";
            bool exist_O = false;
            bool exist_B = false;
            foreach (EntityObject sub_eo in eolTotalType)
            {
                if (sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim() == "OrganizationID")
                {
                    exist_O = true;
                }
                if (sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim() == "BillID")
                {
                    exist_B = true;
                }
                sb_total.Append(string.Format("{0}_{1}", sub_eo.PrimaryKeyValue, dr[sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                // Values are quoted as text in the filter expression with single quotes doubled;
                // null values are matched with "is null".
                object colValue = dr[sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()];
                strSelect = strSelect + (colValue == DBNull.Value ? string.Format(" and {0} is null", sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName")) : string.Format(" and {0}='{1}'", sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), colValue.ToString().Replace("'", "''")));
            }

            if (!exist_O)
            {
                sb_total.Append(string.Format("{0}_{1}", "O", dr["OrganizationID"]));
                strSelect = strSelect + string.Format(" and {0}='{1}'", "OrganizationID", dr["OrganizationID"]);
            }

            if (!exist_B)
            {
                sb_total.Append(string.Format("{0}_{1}", "B", dr["BillID"]));
                strSelect = strSelect + string.Format(" and {0}='{1}'", "BillID", dr["BillID"]);
            }
            return sb_total.ToString();
        }
        /// <summary>
        /// Same mapping as the check voucher, minus settlement type and community. This query joins
        /// neither s nor cm.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            this.EntityHeader = new Dictionary<int, string>();
            this.EntityHeader.Add(392, "o");
            this.EntityHeader.Add(996, "d");
            this.EntityHeader.Add(988, "r");
            this.EntityHeader.Add(2270406, "f");
            this.EntityHeader.Add(2270404, "t");
            this.EntityHeader.Add(2270614, "c");
            this.EntityHeader.Add(2271298, "i");
            this.EntityHeader.Add(2270090, "y");

            this.EntityCol = new Dictionary<int, string>();
            this.EntityCol.Add(392, "OrganizationID");
            this.EntityCol.Add(996, "DepartmentID");
            this.EntityCol.Add(988, "RelatedOrgID");
            this.EntityCol.Add(2270406, "ContractFormsID");
            this.EntityCol.Add(2270404, "ArApContractTypeID");
            this.EntityCol.Add(2270614, "ProjectCostTypeID");
            this.EntityCol.Add(2271298, "IncomeTypeID");
            this.EntityCol.Add(2270090, "InvoiceTypeID");

            this.EntityTable = new Dictionary<int, string>();
            this.EntityTable.Add(392, "jzOrganization");
            this.EntityTable.Add(996, "jzDepartment");
            this.EntityTable.Add(988, "jzRelatedOrg");
            this.EntityTable.Add(2270406, "jzContractForms");
            this.EntityTable.Add(2270404, "jzArApContractType");
            this.EntityTable.Add(2270614, "jzProjectCostType");
            this.EntityTable.Add(2271298, "jzIncomeType");
            this.EntityTable.Add(2270090, "jzInvoiceType");
        }

        /// <summary>
        /// [合同号] and [单号] both print BillNO, and [分期名称] and [分期名] both print CycleName. [日期] and
        /// [明细日期] both print Date, which here is the installment due date.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString()).Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString()).Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString()).Replace("[合同号]", BaseFunc.isNull(dr["BillNO"], "").ToString()).Replace("[合同名称]", BaseFunc.isNull(dr["ContractName"], "").ToString()).Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd")).Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString()).Replace("[明细日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd")).Replace("[合同类型]", BaseFunc.isNull(dr["ArApContractTypeName"], "").ToString()).Replace("[合同类别]", BaseFunc.isNull(dr["ContractFormsName"], "").ToString()).Replace("[费用类型]", BaseFunc.isNull(dr["ProjectCostTypeName"], "").ToString()).Replace("[收入类型]", BaseFunc.isNull(dr["IncomeTypeName"], "").ToString()).Replace("[分期名称]", BaseFunc.isNull(dr["CycleName"], "").ToString()).Replace("[分期名]", BaseFunc.isNull(dr["CycleName"], "").ToString());

        }

        /// <summary>
        /// Each nonzero jzIncomeExpenditure row of the contract produces its own row, with Amount =
        /// round(ContractAmount × row Amount / contract total, 2). For example, 1000 over rows of
        /// 300 and 700 gives 300.00 and 700.00. Organization, cost type and income type prefer the
        /// split row, then the contract. Cost type and income type finally fall back to the
        /// installment.
        /// </summary>
        protected override string GetSql()
        {
            var sb_Sql = new StringBuilder();


            // TaxAmount backs the tax out of Amount: 1060 at TaxRate 6 gives 60.00, leaving a
            // VAmount of 1000.00. The isNull on ack.isTrans keeps installments that have no check
            // record.
            sb_Sql.AppendLine(string.Format(@"select b.BillNO,b.CName as ContractName
,isnull(a.CycleName,'') as CycleName,year(a.dueDate)*100+MOnth(a.dueDate) as YearPeriod, a.dueDate as Date
,o.Name as OrgName,r.Name as RelatedOrgName
,d.Name as DeptName,b.ArApContractTypeID,o.ID as OrganizationID,b.RelatedOrgID,b.DepartmentID,b.ContractFormsID,a.DueDate
,isNull(y.id,0) as InvoiceTypeID
,t.Name as ArApContractTypeName,isNull(f.Name,'') as ContractFormsName,b.ArApContractTypeID,isNull(c.Name,'') as ProjectCostTypeName
,isnull(c.ID,0) as  ProjectCostTypeID
,isNull(i.ID,0) as IncomeTypeID,isnull(i.Name,'') as IncomeTypeName
,a.Description
,case when x.ID>0 then round(a.ContractAmount*(x.Amount/k.TotalAmount),2)   else a.ContractAmount end
as Amount
,Round((case when x.ID>0 then round(a.ContractAmount*(x.Amount/k.TotalAmount),2)   else a.ContractAmount end)*(a.TaxRate/100.00)/((100.00+a.TaxRate)/100.00),2) as TaxAmount
,case when x.ID>0 then round(a.ContractAmount*(x.Amount/k.TotalAmount),2)   else a.ContractAmount end-Round((case when x.ID>0 then round(a.ContractAmount*(x.Amount/k.TotalAmount),2)   else a.ContractAmount end)*(a.TaxRate/100.00)/((100.00+a.TaxRate)/100.00),2) as VAmount

,a.ID as BillID {2} {3}
from  jzContractCycle a   
left join jzArApContract b on a.ArApContractID=b.ID
left join jzIncomeExpenditure  x on x.ArApContractID=b.ID and x.Amount<>0
left join (select  ArApContractID,sum(Amount) as TotalAmount  from jzIncomeExpenditure group by ArApContractID) k on x.ArApContractID=k.ArApContractID
left join jzOrganization o on isnull(x.OrganizationID,b.OrganizationID)=o.ID
left join jzRelatedOrg r on b.RelatedOrgID=r.ID
left join jzDepartment d on b.DepartmentID=d.ID
left join jzContractForms f on b.ContractFormsID=f.ID
left join jzArApContractType t on b.ArApContractTypeID=t.ID
left join jzProjectCostType c on (case when isNull(x.ProjectCostTypeID,0)>0 then  x.ProjectCostTypeID
                                      when isNull(b.ProjectCostTypeID,0)>0 then  b.ProjectCostTypeID
                                      else a.ProjectCostTypeID end
                                       )=c.ID
left join jzIncomeType i  on (case when isNull(x.IncomeTypeID,0)>0 then  x.IncomeTypeID
when isNull(b.IncomeTypeID,0)>0 then  b.IncomeTypeID
                                      else a.IncomeTypeID
                                       end)= i.ID
left join jzInvoiceType y on  a.InvoiceTypeID=y.ID
left join jzArApCycleCheckItem ak on a.ID=ak.ContractCycleID
left join jzArApContractCycleCheck ack on ak.ArApContractCycleCheckID=ack.id
where 1=1 and b.OrganizationID={0} and a.isStop=0 and a.isTrans=0 {1} {4}  and isNull(ack.isTrans,0)=0 and b.CheckID>0

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), this.GetContractType()));

            return sb_Sql.ToString();
        }

        /// <summary>
        /// Subclasses refer to the contract as b here.
        /// </summary>
        protected virtual string GetContractType()
        {
            return "";
        }
    }
}
