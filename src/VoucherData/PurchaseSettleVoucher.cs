/*
 * Builds the source data for vouchers generated from one organization's purchase invoices. GetSql
 * returns one row per invoice detail line of untransferred invoices, with amounts signed by the
 * red-invoice flag. GetFilter narrows those rows to explicit bill IDs or to the current calendar
 * month. SetRelatedEntityHeader fills three maps keyed by the same entity IDs, and GetAbstract
 * fills the entry's abstract template from each result row.
 */
using Jallevex.Core;
using Jallevex.DAL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    class PurchaseSettleVoucher : VoucherBase
    {
        public PurchaseSettleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {

        }

        /// <summary>
        /// Only this dictionary-based constructor sets PeridFromCheckDate to true; the ArrayList
        /// constructor leaves the base class value.
        /// </summary>
        public PurchaseSettleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
            PeridFromCheckDate = true;
        }


        /// <summary>
        /// Builds the extra WHERE conditions that follow the organization test in GetSql. An
        /// ArrayList of IDs takes precedence over the dictionary, and with neither, the current
        /// month is selected. Every branch yields text starting with " and", so the result is never
        /// empty and can follow any condition.
        /// </summary>
        protected string GetFilter()
        {
            string Filter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                // String.Join over the ArrayList's objects turns IDs 5 and 7 into " and a.ID in
                // (5,7)".
                Filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                // Only the ID list stored under this voucher's EntityID is used. A missing key or
                // an empty list selects no bills.
                List<int> lsIDs;
                if (lsBills.TryGetValue(EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                    Filter = string.Format(" and a.ID in ({0})", string.Join<int>(",", lsIDs.ToArray()));
                else
                    Filter = " and 1=0";
            }
            else
            {
                // The window runs from the first of this month inclusive to the first of next
                // month exclusive, written as yyyy-MM-dd literals. AddMonths rolls December over
                // into January of the following year.
                Filter = string.Format(" and a.Date >='{0}' and a.Date<'{1}'", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
            }
            // The check condition is appended after whichever branch ran, so it also narrows
            // explicit ID lists.
            if (IsNeedCheck)
            {
                Filter += " and a.CheckID>0";
            }
            return Filter;

        }


        /// <summary>
        /// Fills three maps that share the same nine entity IDs: the alias the related table is
        /// joined under in GetSql, the ID column in the result row, and the table name. Each map is
        /// a new instance, so a repeated call does not hit Add's duplicate-key exception.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            base.EntityHeader = new Dictionary<int, string>();
            base.EntityHeader.Add(392, "o");
            base.EntityHeader.Add(996, "d");
            base.EntityHeader.Add(988, "r");
            base.EntityHeader.Add(223, "e");
            base.EntityHeader.Add(642, "m");
            base.EntityHeader.Add(645, "mg");
            base.EntityHeader.Add(422, "s");
            base.EntityHeader.Add(644, "wh");
            base.EntityHeader.Add(2270090, "y");
            base.EntityCol = new Dictionary<int, string>();
            base.EntityCol.Add(392, "OrganizationID");
            base.EntityCol.Add(996, "DepartmentID");
            base.EntityCol.Add(988, "RelatedOrgID");
            base.EntityCol.Add(223, "EmployeeID");
            base.EntityCol.Add(642, "MaterialID");
            base.EntityCol.Add(645, "MaterialGroupID");

            base.EntityCol.Add(422, "SettleTypeID");
            base.EntityCol.Add(644, "WarehouseID");
            base.EntityCol.Add(2270090, "InvoiceTypeID");

            base.EntityTable = new Dictionary<int, string>();
            base.EntityTable.Add(392, "jzOrganization");
            base.EntityTable.Add(996, "jzDepartment");
            base.EntityTable.Add(988, "jzRelatedOrg");
            base.EntityTable.Add(223, "jzEmployee");
            base.EntityTable.Add(642, "jzMaterial");
            base.EntityTable.Add(645, "jzMaterialGroup");

            base.EntityTable.Add(422, "jzSettleType");
            base.EntityTable.Add(644, "jzWareHouse");
            base.EntityTable.Add(2270090, "jzInvoiceType");
        }

        /// <summary>
        /// Starts from the entry's VoucherAbstract template and replaces each bracketed token with
        /// a row value. Tokens the template lacks are left untouched, and null values fall back
        /// through BaseFunc.isNull to empty text or zero.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            // The period token shows the bill date as yyyy年MM月. Quantity and tax rate are rounded
            // to two places away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
            return eoEntry.GetProperty("VoucherAbstract").ToString()
                .Replace("[结算单号]", (BaseFunc.isNull(dr["BillNo"], "")).ToString())
                .Replace("[期间]", (Convert.ToDateTime(dr["Date"])).ToString("yyyy年MM月"))
                .Replace("[组织机构]", (BaseFunc.isNull(dr["OrgName"], "")).ToString())
                .Replace("[部门]", (BaseFunc.isNull(dr["DeptName"], "")).ToString())
                .Replace("[供应商]", (BaseFunc.isNull(dr["RelatedOrgName"], "")).ToString())
                .Replace("[物料类别]",(BaseFunc.isNull(dr["MaterialGroup"], "")).ToString())
                .Replace("[采购用途]", (BaseFunc.isNull(dr["BuyDescription"], "")).ToString())
                .Replace("[入库单号]",(BaseFunc.isNull(dr["SourceBill"], "")).ToString())
                .Replace("[仓库]", (BaseFunc.isNull(dr["WareHouse"], "")).ToString())
                .Replace("[物料名称]", (BaseFunc.isNull(dr["Material"], "")).ToString())
                .Replace("[数量]", Math.Round(Convert.ToDecimal(BaseFunc.isNull(dr["CurQty"], 0)), 2, MidpointRounding.AwayFromZero).ToString())
                .Replace("[税率]", Math.Round(Convert.ToDecimal(BaseFunc.isNull(dr["TaxRate"], 0)), 2, MidpointRounding.AwayFromZero).ToString())
                .Replace("[物料分类]", (BaseFunc.isNull(dr["MaterialClass"], "")).ToString())
                .Replace("[专业分类]", (BaseFunc.isNull(dr["SpecClass"], "")).ToString())
                .Replace("[物料名称]", (BaseFunc.isNull(dr["Material"], "")).ToString())
                .Replace("[结算方式]", (BaseFunc.isNull(dr["SettleTypeName"], "")).ToString())
                .Replace("[发票]", (BaseFunc.isNull(dr["InvoiceNo"], "")).ToString());
        }
        /// <summary>
        /// {0} is OrgID, {1} is GetFilter's text, and {2} and {3} are the base account and item
        /// select fragments placed after BillID. The warehouse detail is joined only when the
        /// line's EntityID is 989, and the warehouse bill only when its InOutTypeID is 2.
        /// </summary>
        protected override string GetSql()
        {
            // Every amount is multiplied by -1 when isRed is 1. For SumAmount 113 and Amount 100
            // on a red invoice, this gives Amount -113, NoTaxAmount -100 and TaxAmount -13. The
            // Minus columns negate the warehouse detail values, which are zero when no detail
            // matched. InvoiceTypeID uses the line's value unless it is 0, then the header's.
            return string.Format(@"
select 989 as EntityID,
a.BillNO,w.BillNO as SourceBill,year(a.Date)*100+MOnth(a.Date) as YearPeriod,a.Date as Date,ck.CheckDate,o.Name as OrgName,e.Name as EmpName,r.Name as RelatedOrgName
,d.Name as DeptName,mg.Name as MaterialGroup,m.Name as Material,mu.Name as Unit,b.CurQty,s.Name as SettleTypeName,a.SettleTypeID
, a.OrganizationID as OrganizationID,a.RelatedOrgID,e.DepartmentID,a.EmployeeID as EmployeeID,b.MaterialID,m.MaterialGroupID,isNull(wh.ID,0) as WareHouseID,isNull(wh.Name,'') as WareHouse
,a.InvoiceNo,b.BuyDescription,isNull(mc.Name,'') as MaterialClass,isNull(sc.Name,'') as SpecClass
,case when b.InvoiceTypeID=0 then a.InvoiceTypeID else b.InvoiceTypeID end as InvoiceTypeID
,a.Description 

,(case when a.isRed=1 then -1 else 1 end) * b.SumAmount as Amount
,isNull(wd.TaxAmount,0)*-1 *(case when a.isRed=1 then -1 else 1 end)  as MinusAmount
,-1* isNull(wd.NoTaxAmount,0) *(case when a.isRed=1 then -1 else 1 end)  as MinusNoTaxAmount
,-1* isNull(wd.Tax,0) *(case when a.isRed=1 then -1 else 1 end) as MinusTaxAmount
,isnull(wd.Amount,0)*-1 *(case when a.isRed=1 then -1 else 1 end) as ESAmount
,b.SumAmount *(case when a.isRed=1 then -1 else 1 end) as InvoiceAmount
,b.TaxRate,(b.SumAmount-b.Amount)*(case when a.isRed=1 then -1 else 1 end) as TaxAmount
,b.Amount *(case when a.isRed=1 then -1 else 1 end) as NoTaxAmount,0 as OffsetAmount,0 as ActualAmount,a.ID as BillID  {2} {3}
from jzPurchaseInvoice a 
left join jzPIDetail b on b.PurchaseInvoiceID=a.ID
left join jzWHBillDetail wd on b.RefID=wd.ID and b.EntityID=989
left join jzWareHouseBill w on w.ID=wd.WareHouseBillID and w.InOutTypeID=2
left join jzWareHouse wh on w.WareHouseID=wh.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzDepartment d on e.DepartmentID=d.ID
left join jzOrganization o on  a.OrganizationID=o.ID
left join jzSettleType s on a.SettleTypeID=s.ID
left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzMaterial m on b.MaterialID=m.id
left join jzMaterialGroup mg on m.MaterialGroupID=mg.id
left join jzMeasureUnit mu on m.MeasureUnitID=mu.id
left join jzCheck ck on ck.ID=a.CheckID
left join jzMaterialClass mc on b.MaterialClassID=mc.id
left join jzSpecClass sc on b.SpecClassID=sc.ID
left join jzInvoiceType y on a.InvoiceTypeID=y.ID

where 1=1 and a.IsTrans=0  and a.OrganizationID={0} {1}
", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect());
        }
    }
}
