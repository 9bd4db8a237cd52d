using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.Common;
using System.Collections;
namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Payables from contract acceptance items. Only the query differs; filter, summary text and
    /// grouping key come from ContractAPVoucher.
    /// </summary>
    public class ContractCheckAPVoucher : ContractAPVoucher
    {
        public ContractCheckAPVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            PeridFromCheckDate = true;
        }
        public ContractCheckAPVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
            PeridFromCheckDate = true;
        }


        protected override string GetSql()
        {
            System.Text.StringBuilder strSql = new StringBuilder();
            // One row per from-item. The offset comes from the prepaid item of the same contract
            // (0 when there is none), and ActualAmount = InvoiceAmount - offset, so 500 with 120
            // offset gives 380. Cycles and cycle checks add at most one row each per contract
            // (earliest due date, lowest check bill). Under share-center, {4} compares c.isNotEstimate
            // without isnull, so rows with no cost type or a null flag are excluded.
            strSql.AppendLine(string.Format(@"select a.BillNO,ac.BillNO as SourceBill,ac.CName as ContractName,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,ck.CheckDate,o.Name as OrgName,r.Name as RelatedOrgName
,d.Name as DeptName,ac.ArApContractTypeID,o.ID as OrganizationID,a.RelatedOrgID,ac.DepartmentID,ac.ContractFormsID
,t.Name as ArApContractTypeName,isNull(f.Name,'') as ContractFormsName,ac.ArApContractTypeID
,c.Name as ProjectCostTypeName,c.ID as ProjectCostTypeID,s.Name as SettleTypeName,a.SettleTypeID
,a.Description ,af.EstimatedAmount as Amount,af.EstimatedAmount*-1 as MinusAmount,af.InvoiceAmount as ActAmount,af.DeductionAmount
,af.TaxAmount,af.NoTaxAmount,cc.CycleName as CycleName,cc.DueDate as DueDate,acc.BillNO as CycleCheckBill
,isnull(ap.OffsetAmount,0) as OffsetAmount,af.InvoiceAmount-isnull(ap.OffsetAmount,0) as ActualAmount,a.ID as BillID {2} {3}
from jzContractAP a 
left join jzContractAPFromItem af on a.ID=af.ContractAPID
left join jzContractAPPreItem ap on ap.ContractAPID=a.ID and ap.ArApContractID=af.ArApContractID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzArApContract ac on ac.ID=af.ArApContractID
outer apply (select top 1 CycleName, DueDate from jzContractCycle where ArApContractID = ac.ID order by DueDate) cc
outer apply (select top 1 BillNO from jzArapContractCycleCheck where ArApContractID = ac.ID order by BillNO) acc
left join jzProjectCostType c on isnull(a.ProjectCostTypeID,ac.ProjectCostTypeID)=c.ID
left join jzDepartment d on ac.DepartmentID=d.ID
left join jzContractForms f on ac.ContractFormsID=f.ID
left join jzArApContractType t on ac.ArApContractTypeID=t.ID
left join jzCheck ck on ck.ID=a.CheckID
where 1=1 and a.OrganizationID={0} and a.isTrans2=0 {1} {4}

"
, OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), BaseFunc.isShareCenterPort(objContext, OrgID) ? " and c.isNotEstimate=0" : ""));

            return strSql.ToString();
        }
    }
}
