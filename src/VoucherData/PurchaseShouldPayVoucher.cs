/*
 * Supplies purchase accounts-payable bill data to the VoucherBase voucher machinery. GetSql
 * returns two kinds of row for each bill. The first is one row per purchase detail, carrying
 * estimated, invoice and tax amounts plus negated warehouse figures. The second is one header row
 * that carries only the prepayment offset and the actual amount, so those totals appear once per
 * bill. GetFilter picks the bills, SetRelatedEntityHeader ties result columns to lookup tables,
 * GetAbstract fills the summary template and GetTotalKey groups rows by the configured total
 * columns; SAPResponse is a serializable pair of code and message strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.BusinessObject;
using System.Data;
using Jallevex.Common;
using System.Collections;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    [Serializable]
    public class SAPResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// This class has no access modifier, so it is internal to its assembly, and unlike the
    /// contract voucher its query has no share-center cost-type condition.
    /// </summary>
    class PurchaseShouldPayVoucher : VoucherBase
    {
        public PurchaseShouldPayVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
            PeridFromCheckDate = true;
        }

        /// <summary>
        /// This constructor leaves PeridFromCheckDate at whatever VoucherBase sets, whereas the
        /// ArrayList constructor sets it to true.
        /// </summary>
        public PurchaseShouldPayVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills) { }


        protected override string GetCacelSql()
        {
            System.Text.StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(string.Format(@"select b.ID
from jzPurchaseAP a 
inner join jzPurchaseAPDetail b on b.PurchaseAPID=a.ID
where a.ID in ({0})
", arrBills != null && arrBills.Count > 0 ? string.Join(",", arrBills.ToArray()) : lsBills != null && lsBills.Count > 0 ? string.Join(",", lsBills[this.EntityID].ToArray()) : "0"));


            return base.GetCacelSql();
        }

        /// <summary>
        /// Bills are chosen by the explicit ID list first, then by the dictionary list for
        /// EntityID, where a missing or empty list gives " and 1=0", and otherwise by the current
        /// calendar month. IsNeedCheck then adds CheckID&gt;0 to whichever branch was used.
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
                if (lsBills.TryGetValue(this.EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    strFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
                else
                    strFilter = " and 1=0";
            }
            else
            {
                string strDateFilter = " and a.Date >='{0}' and a.Date<'{1}'";
                strFilter = string.Format(strDateFilter, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
            }
            if (this.IsNeedCheck)
            {
                strFilter += " and a.CheckID>0";
            }
            return strFilter;
        }

        /// <summary>
        /// With a total type keyed 7 on MaterialID, a header row yields "7_0" because its
        /// MaterialID is 0, so header rows group apart from detail rows that have real materials.
        /// "O_" and the organization follow unless a total column is OrganizationID.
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
                strSelect += (colValue == DBNull.Value ? string.Format(" and {0} is null", eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName")) : string.Format(" and {0}='{1}'", eo.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), colValue.ToString().Replace("'", "''")));

            }

            if (!bOrgExist)
            {
                strKey.Append(string.Format("{0}_{1}", "O", dr["OrganizationID"]));
                strSelect += string.Format(" and {0}='{1}'", "OrganizationID", dr["OrganizationID"]);
            }

            return strKey.ToString();
        }

        /// <summary>
        /// Each alias (o, d, r, e, m, mg, s) is a table alias in the first branch of GetSql, and
        /// each column is an output column of both branches. The header branch returns 0 for
        /// MaterialID and MaterialGroupID.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            this.EntityHeader = new Dictionary<int, string>();
            this.EntityHeader.Add(392, "o");
            this.EntityHeader.Add(996, "d");
            this.EntityHeader.Add(988, "r");
            this.EntityHeader.Add(223, "e");
            this.EntityHeader.Add(642, "m");
            this.EntityHeader.Add(645, "mg");
             this.EntityHeader.Add(422, "s");
            this.EntityCol = new Dictionary<int, string>();
            this.EntityCol.Add(392, "OrganizationID");
            this.EntityCol.Add(996, "DepartmentID");
            this.EntityCol.Add(988, "RelatedOrgID");
            this.EntityCol.Add(223, "EmployeeID");
            this.EntityCol.Add(642, "MaterialID");
            this.EntityCol.Add(645, "MaterialGroupID");
            this.EntityCol.Add(422, "SettleTypeID");
            this.EntityTable = new Dictionary<int, string>();
            this.EntityTable.Add(392, "jzOrganization");
            this.EntityTable.Add(996, "jzDepartment");
            this.EntityTable.Add(988, "jzRelatedOrg");
            this.EntityTable.Add(223, "jzEmployee");
            this.EntityTable.Add(642, "jzMaterial");
            this.EntityTable.Add(645, "jzMaterialGroup");
            this.EntityTable.Add(422, "jzSettleType");
        }

        /// <summary>
        /// Fills the summary template from one row, with nulls becoming empty text. Quantity and
        /// tax rate are rounded to two places away from zero, so 2.345 becomes 2.35 and a null
        /// becomes 0. For header rows, the material, material group and source bill are empty and
        /// the quantity and tax rate are 0.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString())
                .Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"))
                .Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString())
                .Replace("[供货商]", BaseFunc.isNull(dr["RelatedOrgName"], "").ToString())
                .Replace("[物料类别]", BaseFunc.isNull(dr["MaterialGroup"], "").ToString())
                 .Replace("[入库单号]", BaseFunc.isNull(dr["SourceBill"], "").ToString())
                .Replace("[物料名称]", BaseFunc.isNull(dr["Material"], "").ToString())
                .Replace("[数量]", Math.Round(Convert.ToDecimal(BaseFunc.isNull(dr["CurQty"], 0)), 2, MidpointRounding.AwayFromZero).ToString())
                .Replace("[税率]", Math.Round(Convert.ToDecimal(BaseFunc.isNull(dr["TaxRate"], 0)), 2, MidpointRounding.AwayFromZero).ToString());

        }




        /// <summary>
        /// Placeholders: {0} is the organization, {1} is GetFilter, and {2} and {3} are the base
        /// class's extra select columns. Both branches keep only untransferred bills (IsTrans2=0)
        /// and must list the same columns in the same order for union all.
        /// </summary>
        protected override string GetSql()
        {
            StringBuilder strSql = new StringBuilder();

            // The detail branch returns one row per purchase detail, linked through the warehouse
            // bill detail to its warehouse bill, whose BillNO becomes SourceBill. The organization
            // is the warehouse department's organization when there is one, and otherwise the
            // bill's own. MinusAmount negates EstimatedAmount, while MinusNoTaxAmount,
            // MinusTaxAmount and WHOffAmount negate the warehouse detail's figures. OffsetAmount
            // and ActualAmount are 0 here because the header branch carries PreOffsetAmount and
            // ActualAmount, with its detail amounts at 0 and its department taken from the
            // employee.
            strSql.AppendLine(string.Format(@"select a.BillNO,w.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,mg.Name as MaterialGroup,m.Name as Material,mu.Name as Unit,b.CurQty,s.Name as SettleTypeName,a.SettleTypeID
,isNull(d.OrganizationID, a.OrganizationID) as OrganizationID,a.RelatedOrgID,w.DepartmentID,a.EmployeeID as EmployeeID,b.MaterialID,m.MaterialGroupID
,a.Description ,b.EstimatedAmount,b.EstimatedAmount*-1 as MinusAmount,-1* wd.NoTaxAmount as MinusNoTaxAmount
,-1* wd.Tax as MinusTaxAmount,wd.Amount*-1 as WHOffAmount
,b.InvoiceAmount ,b.TaxRate,b.TaxAmount,b.NoTaxAmount,0 as OffsetAmount,0 as ActualAmount,a.ID as BillID {2} {3}
from jzPurchaseAP a 
left join jzPurchaseAPDetail b on b.PurchaseAPID=a.ID
left join jzWHBillDetail wd on b.WHBillDetailID=wd.ID
left join jzWareHouseBill w on w.ID=wd.WareHouseBillID
left join jzDepartment d on w.DepartmentID=d.ID
left join jzOrganization o on isNull(d.OrganizationID, a.OrganizationID)=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzMaterial m on b.MaterialID=m.id
left join jzMaterialGroup mg on m.MaterialGroupID=mg.id
left join jzMeasureUnit mu on m.MeasureUnitID=mu.id
left join jzCheck ck on ck.ID=a.CheckID

where 1=1 and a.IsTrans2=0 and a.OrganizationID={0} {1}

union all
select a.BillNO,'' as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,'' as MaterialGroup,'' as Material,'' as Unit,0 as CurQty,s.Name as SettleTypeName,a.SettleTypeID
,a.OrganizationID,a.RelatedOrgID,e.DepartmentID,a.EmployeeID as EmployeeID,0 as MaterialID,0 as MaterialGroupID
,a.Description ,0 as EstimatedAmount,0 as MinusAmount,0 as MinusNoTaxAmount,0 as MinusTaxAmount,0  as WHOffAmount
,0 as InvoiceAmount ,0 as TaxRate,0 as TaxAmount,0 as NoTaxAmount,a.PreOffsetAmount as OffsetAmount,a.ActualAmount,a.ID as BillID {2} {3}  
from jzPurchaseAP a 
--left join jzPurchaseAPPreItem b on b.PurchaseAPID=a.ID
left join jzOrganization o on a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzDepartment d on e.DepartmentID=d.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzCheck ck on ck.ID=a.CheckID
where 1=1 and a.IsTrans2=0 and a.OrganizationID={0} {1}
--and isnull(b.OffsetAmount,0)>0 
", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect()));

            return strSql.ToString();
        }
    }
}
