/*
 * Builds voucher source rows from contract installment check records (jzArapContractCycleCheck)
 * that are not yet transferred. GetSql returns one row per check item, joined with its optional
 * amount split (cs), its installment and its contract, and narrowed by GetFilter and by the
 * GetContractType fragment from the payable and receivable subclasses at the end of the file.
 * GetTotalKey turns each row into a grouping key and a matching filter expression, and GetAbstract
 * fills the summary template from the same row. GetCacelSql lists the check records tied to
 * installments of given jzContractAP ids.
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
    public class ContractCycleCheckVoucher : VoucherBase
    {
        /// <summary>
        /// The template must carry an int VoucherExportTypeID, because the value is unboxed
        /// directly. PeridFromCheckDate is true unless that type is VoucherExportType.PortRecive.
        /// </summary>
        public ContractCycleCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            PeridFromCheckDate = true;
            if ((int)eoTemplate.GetProperty("VoucherExportTypeID") == (int)VoucherExportType.PortRecive)
            {
                PeridFromCheckDate = false;
            }
        }

        public ContractCycleCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        { }

        /// <summary>
        /// Explicit IDs in arrBills take priority over lsBills. With neither, rows are limited to
        /// the current calendar month by a.Date. When IsNeedCheck is set, rows must also have
        /// a.CheckID&gt;0.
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
                    // Only the ID list stored under this voucher's EntityID is used. If that key
                    // is missing, the indexer throws KeyNotFoundException.
                    strFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
                }
                else
                {
                    // The range runs from the first of this month up to, but not including, the
                    // first of next month. In December, AddMonths rolls over into January of the
                    // next year.
                    strFilter = string.Format(" and a.Date >='{0}' and a.Date<'{1}'", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
                }
            if (IsNeedCheck)
            {
                strFilter += " and a.CheckID>0";
            }
            return strFilter;
        }

        /// <summary>
        /// Converts every element to Int64 using the invariant culture, so only integer text
        /// reaches the IN list. For example, 12 and "34" give "12,34". A non-numeric element makes
        /// Convert throw FormatException.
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
        /// Fills three dictionaries that share the same integer keys: the query alias, the result
        /// column and the table. For example, 392 resolves to o, OrganizationID and jzOrganization.
        /// Every alias listed here is joined in GetSql.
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
            this.EntityHeader.Add(2271298, "i");
            this.EntityHeader.Add(2270090, "y");
            this.EntityHeader.Add(207, "cm");

            this.EntityCol = new Dictionary<int, string>();
            this.EntityCol.Add(392, "OrganizationID");
            this.EntityCol.Add(996, "DepartmentID");
            this.EntityCol.Add(988, "RelatedOrgID");
            this.EntityCol.Add(2270406, "ContractFormsID");
            this.EntityCol.Add(2270404, "ArApContractTypeID");
            this.EntityCol.Add(2270614, "ProjectCostTypeID");
            this.EntityCol.Add(422, "SettleTypeID");
            this.EntityCol.Add(2271298, "IncomeTypeID");
            this.EntityCol.Add(2270090, "InvoiceTypeID");
            this.EntityCol.Add(207, "CommunityID");
            this.EntityTable = new Dictionary<int, string>();
            this.EntityTable.Add(392, "jzOrganization");
            this.EntityTable.Add(996, "jzDepartment");
            this.EntityTable.Add(988, "jzRelatedOrg");
            this.EntityTable.Add(2270406, "jzContractForms");
            this.EntityTable.Add(2270404, "jzArApContractType");
            this.EntityTable.Add(2270614, "jzProjectCostType");
            this.EntityTable.Add(422, "jzSettleType");
            this.EntityTable.Add(2271298, "jzIncomeType");
            this.EntityTable.Add(2270090, "jzInvoiceType");
            this.EntityTable.Add(207, "jzCommunity");
        }


        /// <summary>
        /// Replaces each bracketed token in the VoucherAbstract template with its row value, and
        /// null values become empty text. [日期] and [单据日期] both print the check Date. [明细日期] prints
        /// DueDate, falling back to Date when DueDate is null.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
          .Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
          .Replace("[往来单位]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString())
          .Replace("[单号]", BaseFunc.isNull(dr["BillNO"], "").ToString())
          .Replace("[合同名称]", BaseFunc.isNull(dr["ContractName"], "").ToString())
          .Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
          .Replace("[单据日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
          .Replace("[合同类型]", BaseFunc.isNull(dr["ArApContractTypeName"], "").ToString())
          .Replace("[合同类别]", BaseFunc.isNull(dr["ContractFormsName"], "").ToString())
          .Replace("[成本类型]", BaseFunc.isNull(dr["ProjectCostTypeName"], "").ToString())
          .Replace("[收入类型]", BaseFunc.isNull(dr["IncomeTypeName"], "").ToString())
          .Replace("[结算方式]", BaseFunc.isNull(dr["SettleTypeName"], "").ToString())
          .Replace("[明细日期]", Convert.ToDateTime(BaseFunc.isNull(dr["DueDate"], dr["Date"])).ToString("yyyy-MM-dd"))
          .Replace("[周期名称]", BaseFunc.isNull(dr["CycleName"], "").ToString());
        }

        /// <summary>
        /// Placeholders 0 and 1 take the organization id and GetFilter. Placeholders 2 to 5 switch
        /// the tax branches for shared-center ports, 6 and 7 add the base class's account and item
        /// columns, and 8 appends GetContractType. Cost type and income type come from the first id
        /// above zero among cs, then item b, then contract ac. Organization and invoice type take
        /// cs first.
        /// </summary>
        protected override string GetSql()
        {
            var sb_Sql = new StringBuilder();

            // Outside a shared-center port, any cs row supplies Tax and NoTaxAmount. In a
            // shared-center port, cs is used only when its TaxRate is zero or positive; otherwise
            // the item's values apply. The adjustment columns back the tax out of the amount: 106
            // at 6 percent gives 100.00 net and 6.00 tax. The SubCycle columns negate the
            // installment: 1060 at 6 percent gives -1060, -60.00 and -1000.00.
            sb_Sql.AppendLine(string.Format(@"select a.BillNO,ac.CName as ContractName,isnull(Cy.CycleName,'') as CycleName,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,ck.CheckDate,o.Name as OrgName,r.Name as RelatedOrgName
,d.Name as DeptName,ac.ArApContractTypeID,o.ID as OrganizationID,ac.RelatedOrgID,ac.DepartmentID,ac.ContractFormsID,cy.DueDate
,isNull(y.id,0) as InvoiceTypeID
,t.Name as ArApContractTypeName,isNull(f.Name,'') as ContractFormsName,ac.ArApContractTypeID,isNull(c.Name,'') as ProjectCostTypeName,isnull(c.ID,0) as  ProjectCostTypeID,s.Name as SettleTypeName,a.SettleTypeID,isnull(cm.ID,0) as CommunityID,cm.Name as CommunityName
,isNull(i.ID,0) as IncomeTypeID,isnull(i.Name,'') as IncomeTypeName
,a.Description ,isnull(cs.Amount,b.ActualAmount) as ActualAmount
,case when cs.ID >0 {2} then cs.TaxAmount
{3}
      else b.Tax end as Tax
,case when cs.ID >0 {4} then (cs.Amount-cs.TaxAmount)
{5}
      else b.NoTaxAmount end as NoTaxAmount
,b.AdjustAmount as AdjustAmount
,round(b.AdjustAmount/(1+b.TaxRate/100.00),2) as VadjustAmount
,b.AdjustAmount- round(b.AdjustAmount/(1+b.TaxRate/100.00),2)   as AdjustTaxAmount

,-cy.ContractAmount as SubCycleAmount
,-round(cy.ContractAmount*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2) as SubCycleTaxAmount
,-(cy.ContractAmount-round(cy.ContractAmount*(cy.TaxRate/100.00)/((100.00+cy.TaxRate)/100.00),2)) as SubCycleVAmount



,a.ID as BillID {6} {7}
from jzArapContractCycleCheck a 
left join jzArApCycleCheckItem b on a.id=b.ArApContractCycleCheckID
left join jzArApCycleCheckAmount cs on a.id=cs.ArApContractCycleCheckID and b.ContractCycleID=cs.ContractCycleID
left join jzContractCycle cy on cy.id=b.ContractCycleID


left join jzSettleType s on a.SettleTypeID=s.ID
left join jzArApContract ac on a.ArApContractID=ac.ID
left join jzOrganization o on isnull(cs.OrganizationID,ac.OrganizationID)=o.ID
left join jzCommunity cm on cs.CommunityID=cm.ID

left join jzRelatedOrg r on ac.RelatedOrgID=r.ID
left join jzDepartment d on ac.DepartmentID=d.ID
left join jzContractForms f on ac.ContractFormsID=f.ID
left join jzArApContractType t on ac.ArApContractTypeID=t.ID
left join jzProjectCostType c on (case when isNull(cs.ProjectCostTypeID,0)>0 then  cs.ProjectCostTypeID
                                      when  isnull(b.ProjectCostTypeID,0)>0 then b.ProjectCostTypeID
                                      else   ac.ProjectCostTypeID end)=c.ID
left join jzIncomeType i  on (case when isNull(cs.IncomeTypeID,0)>0 then  cs.IncomeTypeID
                                      when  isnull(b.IncomeTypeID,0)>0 then b.IncomeTypeID
                                      else   ac.IncomeTypeID end)= i.ID
left join jzCheck ck on ck.ID=a.CheckID
left join jzInvoiceType y on  isNull(cs.InvoiceTypeID,b.InvoiceTypeID)=y.ID
where 1=1 and ac.OrganizationID={0} and a.isTrans=0 {1} {8}

",
     OrgID,
     GetFilter(),
               BaseFunc.isShareCenterPort(objContext, OrgID)
          ? ("and cs.TaxRate>0 ")
          : ("")
      ,
              BaseFunc.isShareCenterPort(objContext, OrgID)
          ? (" when cs.ID>0 and cs.TaxRate=0 then cs.TaxAmount ")
          : (""),
              BaseFunc.isShareCenterPort(objContext, OrgID)
          ? ("and cs.TaxRate>0 ")
          : (""),
                BaseFunc.isShareCenterPort(objContext, OrgID)
          ? (" when cs.ID>0 and cs.TaxRate=0 then  (cs.Amount-cs.TaxAmount) ")
          : (""),
     GetAccountSelect(), GetItemSelect(), this.GetContractType()));



            return sb_Sql.ToString();
        }


        /// <summary>
        /// Each eolTotalType entry adds its primary key and the row's ColName value to the key. It
        /// also adds an equality test to strSelect, or an is-null test when the value is DBNull.
        /// Take one entry with key 5 on RelatedOrgID 12, and organization 3. The key becomes
        /// 5_12O_3, and strSelect becomes 1=1 and RelatedOrgID='12' and OrganizationID='3'.
        /// </summary>
        protected override string GetTotalKey(DataRow dr, ref string strSelect)
        {
            var sb_total = new StringBuilder();
            strSelect = "1=1";
            bool exist_O = false;
            foreach (EntityObject sub_eo in eolTotalType)
            {
                if (sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim() == "OrganizationID")
                {
                    exist_O = true;
                }
                sb_total.Append(string.Format("{0}_{1}", sub_eo.PrimaryKeyValue, dr[sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                object colValue = dr[sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()];
                // Doubling the single quotes keeps the value a single literal, so a'b becomes
                // 'a''b'.
                strSelect = strSelect + (colValue == DBNull.Value ? string.Format(" and {0} is null", sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName")) : string.Format(" and {0}='{1}'", sub_eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), colValue.ToString().Replace("'", "''")));
            }

            // This fallback keeps different organizations in separate groups even when no total
            // type groups by organization.
            if (!exist_O)
            {
                sb_total.Append(string.Format("{0}_{1}", "O", dr["OrganizationID"]));
                strSelect = strSelect + string.Format(" and {0}='{1}'", "OrganizationID", dr["OrganizationID"]);
            }
            return sb_total.ToString();
        }

        /// <summary>
        /// Returns the IDs of check records that have an item whose installment belongs to one of
        /// the jzContractAP ids in arrBills. arrBills is put into the IN list with no emptiness
        /// check.
        /// </summary>
        protected override string GetCacelSql()
        {
            var sb_Sql = new StringBuilder();

            sb_Sql.AppendLine(string.Format(@"select a.ID from jzArapContractCycleCheck a,jzArApCycleCheckItem b 
    where a.id=b.ArApContractCycleCheckID and b.ContractCycleID in(
	    select b.ContractCycleID from jzContractAP a,jzContractAPCycle b
	    where a.ID=b.ContractAPID and a.ID in({0})
    )
", JoinBillIDs(arrBills)));

            return sb_Sql.ToString();
        }
        /// <summary>
        /// Subclasses return a fragment that starts with "and" and is placed last in the WHERE
        /// clause.
        /// </summary>
        protected virtual string GetContractType()
        {
            return "";
        }
    }

    public class ContractAPCycleCheckVoucher : ContractCycleCheckVoucher
    {
        public ContractAPCycleCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public ContractAPCycleCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        { }

        /// <summary>
        /// This uses ac, because b in the check query is jzArApCycleCheckItem. Shared-center ports
        /// also exclude cost types that have isNotEstimate set.
        /// </summary>
        protected override string GetContractType()
        {
            if (BaseFunc.isShareCenterPort(objContext, OrgID))
            {
                return " and t.IsArContract=0 and ac.IsWY=0  and isnull(c.isNotEstimate,0)=0";
            }
            else
                return " and t.IsArContract=0 and ac.IsWY=0 ";
        }
    }

    public class ContractARCycleCheckVoucher : ContractCycleCheckVoucher
    {
        public ContractARCycleCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }
        public ContractARCycleCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        { }

        /// <summary>
        /// Receivable check rows use the same condition for every port.
        /// </summary>
        protected override string GetContractType()
        {
            return " and t.IsArContract=1 and ac.IsWY=0 ";
        }
    }
}
