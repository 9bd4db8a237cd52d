/*
 * Supplies contract accounts-payable bill data to the voucher machinery inherited from
 * VoucherBase. GetSql returns one result set that combines two branches: bills whose cycle check
 * is already transferred, and cycles that are transferred but not yet checked. Both branches are
 * narrowed by organization, by the bill selection from GetFilter and by the base class's extra
 * select columns. SetRelatedEntityHeader ties result columns to lookup tables, GetAbstract turns
 * an entry's summary template into text for one row, and GetTotalKey gives each row a grouping key
 * and a matching row filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.Common;
using System.Collections;
namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Both constructors pass their bill selection to VoucherBase unchanged and set
    /// PeridFromCheckDate. The ArrayList holds bill IDs directly, while the dictionary is keyed by
    /// entity and is read through EntityID.
    /// </summary>
    public class ContractAPVoucher : VoucherBase
    {
        public ContractAPVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            PeridFromCheckDate = true;
        }
        public ContractAPVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
            PeridFromCheckDate = true;
        }

        /// <summary>
        /// Builds the fragment appended to both query branches after their where conditions, so
        /// every result starts with " and". The ArrayList takes precedence over the dictionary, and
        /// the code falls back to a date range only when both are null or empty.
        /// </summary>
        protected string GetFilter()
        {
            string strFilter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                strFilter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                List<int> lsIDs;
                // With a dictionary selection, a missing, null or empty list for this entity gives
                // " and 1=0", so the query returns no rows instead of falling back to the whole
                // month.
                if (lsBills.TryGetValue(this.EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    strFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
                else
                    strFilter = " and 1=0";
            }
            else
            {
                string strDateFilter = " and a.Date >='{0}' and a.Date<'{1}'";
                // Covers the whole current month, from its first day inclusive to the first day of
                // the next month exclusive; AddMonths(1) moves a December start into January of
                // the following year.
                strFilter = string.Format(strDateFilter, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
            }

            // Applies after any of the three branches, so it also narrows an explicit ID list to
            // bills that have a check record.
            if (this.IsNeedCheck)
            {
                strFilter += " and a.CheckID>0";
            }
            return strFilter;
        }

        /// <summary>
        /// The three dictionaries share the same keys, so each ID links a table alias, a result
        /// column and a lookup table. Every alias here is a table alias in both branches of GetSql,
        /// and every column is an output column there, so a changed alias or join there needs the
        /// same change here.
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
            this.EntityHeader.Add(422, "s");
            this.EntityCol = new Dictionary<int, string>();
            this.EntityCol.Add(392, "OrganizationID");
            this.EntityCol.Add(996, "DepartmentID");
            this.EntityCol.Add(988, "RelatedOrgID");
            this.EntityCol.Add(2270406, "ContractFormsID");
            this.EntityCol.Add(2270404, "ArApContractTypeID");
            this.EntityCol.Add(2270614, "ProjectCostTypeID");
            this.EntityCol.Add(422, "SettleTypeID");
            this.EntityTable = new Dictionary<int, string>();
            this.EntityTable.Add(392, "jzOrganization");
            this.EntityTable.Add(996, "jzDepartment");
            this.EntityTable.Add(988, "jzRelatedOrg");
            this.EntityTable.Add(2270406, "jzContractForms");
            this.EntityTable.Add(2270404, "jzArApContractType");
            this.EntityTable.Add(2270614, "jzProjectCostType");
            this.EntityTable.Add(422, "jzSettleType");
        }

        /// <summary>
        /// Replaces each bracketed token in the entry's VoucherAbstract with the matching result
        /// column, using empty text for nulls. The date is always formatted yyyy-MM-dd, and
        /// Convert.ToDateTime needs a non-null Date. Tokens that are not listed stay in the text
        /// unchanged.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            string strAbstract = eoEntry.GetProperty("VoucherAbstract").ToString();
            strAbstract = strAbstract.Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString());
            strAbstract = strAbstract.Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString());
            strAbstract = strAbstract.Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString());
            strAbstract = strAbstract.Replace("[单号]", BaseFunc.isNull(dr["BillNO"], "").ToString());
            strAbstract = strAbstract.Replace("[合同名称]", BaseFunc.isNull(dr["ContractName"], "").ToString());
            strAbstract = strAbstract.Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"));
            strAbstract = strAbstract.Replace("[合同类型]", BaseFunc.isNull(dr["ArApContractTypeName"], "").ToString());
            strAbstract = strAbstract.Replace("[合同类别]", BaseFunc.isNull(dr["ContractFormsName"], "").ToString());
            strAbstract = strAbstract.Replace("[成本类型]", BaseFunc.isNull(dr["ProjectCostTypeName"], "").ToString());
            strAbstract = strAbstract.Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString());
            strAbstract = strAbstract.Replace("[合同单号]", BaseFunc.isNull(dr["SourceBill"], "").ToString());
            strAbstract = strAbstract.Replace("[周期验收单号]", BaseFunc.isNull(dr["CycleCheckBill"], "").ToString());
            strAbstract = strAbstract.Replace("[周期名称]", BaseFunc.isNull(dr["CycleName"], "").ToString());
            // The due-date token is replaced only when the result set has a DueDate column;
            // otherwise the token stays as written. The value is converted with ToString and is
            // not given a date format.
            if (dr.Table.Columns.Contains("DueDate"))
            {
                strAbstract = strAbstract.Replace("[明细日期]", BaseFunc.isNull(dr["DueDate"], "").ToString());
            }
            return strAbstract;
        }

        /// <summary>
        /// Builds a grouping key in which each configured total column contributes "&lt;total type
        /// key&gt;_&lt;row value&gt;", and fills strSelect with a row filter that matches the same
        /// rows. Example: a total type with key 5 on RelatedOrgID, applied to a row with
        /// RelatedOrgID 12 and OrganizationID 3, gives the key "5_12O_3" and the filter "1=1 and
        /// RelatedOrgID='12' and OrganizationID='3'".
        /// </summary>
        protected override string GetTotalKey(DataRow dr, ref string strSelect)
        {
            StringBuilder strKey = new StringBuilder();
            strSelect = "1=1";
            bool bOrgExist = false;
            foreach (EntityObject eo in eolTotalType)
            {
                if (eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim() == "OrganizationID")
                {
                    bOrgExist = true;
                }
                strKey.Append(string.Format("{0}_{1}", eo.PrimaryKeyValue, dr[eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                object colValue = dr[eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()];
                // A null value adds "is null" to the filter and leaves an empty value in the key.
                // Any other value is quoted, with single quotes doubled so the filter string stays
                // well formed.
                strSelect += (colValue == DBNull.Value ? string.Format(" and {0} is null", eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName")) : string.Format(" and {0}='{1}'", eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), colValue.ToString().Replace("'", "''")));

            }

            // When no total column is OrganizationID, the organization is always appended, so rows
            // from different organizations never share a key.
            if (!bOrgExist)
            {
                strKey.Append(string.Format("{0}_{1}", "O", dr["OrganizationID"]));
                strSelect += string.Format(" and {0}='{1}'", "OrganizationID", dr["OrganizationID"]);
            }

            return strKey.ToString();
        }

        /// <summary>
        /// Placeholders: {0} is the organization, {1} is GetFilter, {2} and {3} are the base
        /// class's extra select columns, and {4} is a cost-type condition used only when
        /// isShareCenterPort is true. Both branches must list the same columns in the same order
        /// for union all. In the first branch, the share row's cost type is used only when
        /// IsUnifiedPayment is 0 or null.
        /// </summary>
        protected override string GetSql()
        {
            System.Text.StringBuilder strSql = new StringBuilder();
            // In the first branch, amounts and the organization come from the share row cs when
            // one exists, and otherwise from the cycle link b. Tax is split out of the share
            // amount: 113 at TaxRate 13 gives NoTaxAmount round(113/1.13,2)=100 and Tax 13, and
            // the Minus columns negate these values. In the second branch, ContractAmount is
            // spread over each positive income-expenditure row by x.Amount/k.TotalAmount, where k
            // sums all of the contract's rows, so 1000*300/1200=250. That gives MinusTax
            // -round(250*0.13/1.13,2)=-28.76 and MinusNoTaxAmount -(250-28.76).
            strSql.AppendLine(string.Format(@"select a.BillNO,ac.BillNO as SourceBill,ac.CName as ContractName,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,ck.CheckDate,o.Name as OrgName,r.Name as RelatedOrgName
,d.Name as DeptName,ac.ArApContractTypeID,o.ID as OrganizationID,a.RelatedOrgID,ac.DepartmentID,ac.ContractFormsID,cy.DueDate
,t.Name as ArApContractTypeName,isNull(f.Name,'') as ContractFormsName,ac.ArApContractTypeID
,c.Name as ProjectCostTypeName,c.ID as ProjectCostTypeID,s.Name as SettleTypeName,a.SettleTypeID,ack.Billno as CycleCheckBIll,cy.CycleName as CycleName
,a.Description ,isnull(cs.Amount,b.Amount) as Amount
,isnull(cs.Amount,b.Amount) as ActAmount,isnull(cs.DeductionAmount,b.DeductionAmount) as DeductionAmount

,CASE WHEN cs.Amount IS NULL THEN cy.Tax ELSE  ROUND(CAST(cs.Amount/(1+cy.TaxRate/100)*cy.TaxRate/100  AS money),2)  END as Tax
,CASE WHEN cs.Amount IS NULL THEN cy.NoTaxAmount ELSE  ROUND(CAST(cs.Amount/(1+cy.TaxRate/100) as money),2)  END as NoTaxAmount
,isnull(cs.OffsetAmount,b.OffsetAmount) as OffsetAmount
,isnull(cs.Amount-cs.DeductionAmount-cs.OffsetAmount,b.Amount-b.DeductionAmount-b.OffsetAmount) as ActualAmount

, -1*isnull(cs.Amount,cy.Amount)    as MinusAmount
,-1*CASE WHEN cs.Amount IS NULL THEN cy.NoTaxAmount ELSE ROUND(cast(cs.Amount/(1+cy.TaxRate/100) as money),2)  END AS MinusNoTaxAmount
,-1*CASE WHEN cs.Amount IS NULL THEN cy.Tax ELSE ROUND(cast(cs.Amount/(1+cy.TaxRate/100)*cy.TaxRate/100 as money),2) end as MinusTax

,a.ID as BillID {2} {3}
from jzContractAP a 
left join jzContractAPCycle b on a.ID=b.ContractAPID
left join jzContractCycle cy on b.ContractCycleID=cy.ID
left join jzArApContract ac on cy.ArApContractID=ac.ID 
left join jzContractAPCycleShare cs on  cs.ContractAPID =a.ID and b.ContractCycleID=cs.ContractCycleID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzOrganization o on  isnull(cs.OrganizationID,a.OrganizationID)  =o.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzProjectCostType c on case when isnull(a.IsUnifiedPayment,0)=0 then isnull(cs.ProjectCostTypeID,isnull(a.ProjectCostTypeID,ac.ProjectCostTypeID)) else isnull(a.ProjectCostTypeID,ac.ProjectCostTypeID) end=c.ID
left join jzDepartment d on ac.DepartmentID=d.ID
left join jzContractForms f on ac.ContractFormsID=f.ID
left join jzArApContractType t on ac.ArApContractTypeID=t.ID
left join jzCheck ck on ck.ID=a.CheckID
left join jzArApCycleCheckItem ak on cy.ID=ak.ContractCycleID
left join jzArApContractCycleCheck ack on ak.ArApContractCycleCheckID=ack.id
where 1=1 and a.OrganizationID={0} and a.isTrans2=0 and ack.isTrans=1   {1} {4}

union all

select a.BillNO,ac.BillNO as SourceBill,ac.CName as ContractName,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,ck.CheckDate,o.Name as OrgName,r.Name as RelatedOrgName
,d.Name as DeptName,ac.ArApContractTypeID,o.ID as OrganizationID,a.RelatedOrgID,ac.DepartmentID,ac.ContractFormsID,cy.DueDate
,t.Name as ArApContractTypeName,isNull(f.Name,'') as ContractFormsName,ac.ArApContractTypeID
,c.Name as ProjectCostTypeName,c.ID as ProjectCostTypeID,s.Name as SettleTypeName,a.SettleTypeID,ack.Billno as CycleCheckBIll,cy.CycleName as CycleName

,a.Description ,b.Amount as Amount
,b.Amount as ActAmount,b.DeductionAmount as DeductionAmount

, cy.Tax  as Tax
, cy.NoTaxAmount  as NoTaxAmount
,b.OffsetAmount as OffsetAmount
,b.Amount-b.DeductionAmount-b.OffsetAmount as ActualAmount




,0-case when x.ID>0 then round(cy.ContractAmount*(x.Amount/k.TotalAmount),2)   else cy.ContractAmount end
as MinusAmount
,0-(case when x.ID>0 then round(cy.ContractAmount*(x.Amount/k.TotalAmount),2)   else cy.ContractAmount end-Round((case when x.ID>0 then round(cy.ContractAmount*(x.Amount/k.TotalAmount),2)   else cy.ContractAmount end)*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2)) as MinusNoTaxAmount

,0-Round((case when x.ID>0 then round(cy.ContractAmount*(x.Amount/k.TotalAmount),2)   else cy.ContractAmount end)*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2) as MinusTax




,a.ID as BillID {2} {3}
from jzContractAP a 
left join jzContractAPCycle b on a.ID=b.ContractAPID
left join jzContractCycle cy on b.ContractCycleID=cy.ID
left join jzArApContract ac on cy.ArApContractID=ac.ID 
left join jzIncomeExpenditure  x on x.ArApContractID=ac.ID and x.Amount>0
left join (select  ArApContractID,sum(Amount) as TotalAmount  from jzIncomeExpenditure group by ArApContractID) k on x.ArApContractID=k.ArApContractID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzOrganization o on  isnull(x.OrganizationID,ac.OrganizationID)  =o.ID

left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzProjectCostType c on isnull(cy.ProjectCostTypeID,ac.ProjectCostTypeID)=c.ID
left join jzDepartment d on ac.DepartmentID=d.ID
left join jzContractForms f on ac.ContractFormsID=f.ID
left join jzArApContractType t on ac.ArApContractTypeID=t.ID
left join jzCheck ck on ck.ID=a.CheckID
left join jzArApCycleCheckItem ak on cy.ID=ak.ContractCycleID
left join jzArApContractCycleCheck ack on ak.ArApContractCycleCheckID=ack.id
where 1=1 and a.OrganizationID={0} and a.isTrans2=0 and cy.isTrans=1  and ack.isTrans=0 {1} {4}






"
, OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), BaseFunc.isShareCenterPort(objContext, OrgID) ? " and isnull(c.isNotEstimate,0)=0" : ""));

            return strSql.ToString();
        }
    }
}
