/*
 * Builds the source SQL and entry summaries for warehouse-bill vouchers. WHVoucher supplies the
 * bill filter, the alias, column and table maps for related entities, summary placeholder
 * substitution, and one query over jzWareHouseBill joined to its detail rows. Most subclasses
 * change only the in/out type code that query filters on. WHPurchaseInVoucher also supplies a
 * query that maps purchase AP records back to warehouse bill IDs. WHOtherInVoucher replaces the
 * whole query with one covering a fixed set of type codes. GetFilter is evaluated each time a
 * query is built, so the bill lists and IsNeedCheck must be set beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using System.Collections;
using System.Data;
using Jallevex.Common.Enum;
using Jallevex.Common.Voucher;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.Common;
using Jallevex.MetaData;
namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Used directly, this class filters on InOutTypeID 0, because its GetInOutType returns 0.
    /// </summary>
    class WHVoucher : VoucherBase
    {
        public WHVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        /// <summary>
        /// Builds the condition tail appended to the query's WHERE clause. A flat list wins over
        /// the dictionary: arrBills [5, 9] gives " and a.ID in (5,9)". Otherwise the list stored
        /// under EntityID is used, and a missing key throws KeyNotFoundException.
        /// </summary>
        protected string GetFilter()
        {
            string Filter;
            if (arrBills != null && arrBills.Count > 0)
            {
                Filter = string.Format(" and a.ID in ({0})", string.Join(",", arrBills.ToArray()));
            }
            else if (lsBills != null && lsBills.Count > 0)
            {
                Filter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            }
            else
            {
                // With no bill IDs at all, the window runs from the first day of the current
                // month, inclusive, to the first day of the next month, exclusive. Both bounds are
                // taken from DateTime.Today at call time.
                Filter = " and a.Date >='{0}' and a.Date<'{1}'";
                Filter = string.Format(Filter, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd")
                    , new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).ToString("yyyy-MM-dd"));
            }

            // Appended in all three cases, so with IsNeedCheck true only bills whose CheckID is
            // above 0 pass.
            if (IsNeedCheck)
            {
                Filter += " and a.CheckID>0";
            }
            return Filter;
        }


        /// <summary>
        /// Fills three maps keyed by the same entity IDs: the SQL alias, the result column name and
        /// the table name. The aliases match the joins in WHVoucher.GetSql, and each column is
        /// selected there under that name, so a new key needs a matching join and column. The maps
        /// are recreated on each call, so repeated calls cannot hit duplicate-key errors from Add.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            EntityHeader.Add(996, "d");
            EntityHeader.Add(223, "e");
            EntityHeader.Add(988, "r");
            EntityHeader.Add(642, "m");
            EntityHeader.Add(645, "mg");
            EntityHeader.Add(2270557, "u");
            EntityHeader.Add(644, "w");
            EntityHeader.Add(2270614, "c");


            EntityCol = new Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(996, "DepartmentID");
            EntityCol.Add(223, "EmployeeID");
            EntityCol.Add(988, "RelatedOrgID");
            EntityCol.Add(642, "MaterialID");
            EntityCol.Add(645, "MaterialGroupID");
            EntityCol.Add(2270557, "MaterialUseTypeID");
            EntityCol.Add(644, "WarehouseID");
            EntityCol.Add(2270614, "ProjectCostTypeID");

            EntityTable = new Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(996, "jzDepartment");
            EntityTable.Add(223, "jzEmployee");
            EntityTable.Add(988, "jzRelatedOrg");
            EntityTable.Add(642, "jzMaterial");
            EntityTable.Add(645, "jzMaterialGroup");
            EntityTable.Add(2270557, "jzMaterialUseType");
            EntityTable.Add(644, "jzWarehouse");
            EntityTable.Add(2270614, "jzProjectCostType");
        }





        /// <summary>
        /// Fills the template's VoucherAbstract text from one result row by replacing bracketed
        /// placeholders with row columns. Quantity, price and tax rate are rounded to two places
        /// away from zero: a CurQty of 2.345 prints as 2.35, where banker's rounding would give
        /// 2.34.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {

            string Abstract = eoEntry.GetProperty("VoucherAbstract").ToString();
            // Any exception inside, such as a missing column or a Date that cannot convert, is
            // swallowed. Replacements made before it stay, and later placeholders remain as
            // literal text.
            try
            {
                Abstract = Abstract.Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString());
                Abstract = Abstract.Replace("[日期]", (Convert.ToDateTime(dr["Date"])).ToString("yyyy-MM-dd"));
                Abstract = Abstract.Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString());
                Abstract = Abstract.Replace("[仓库]", BaseFunc.isNull(dr["WareHouse"], "").ToString());

                Abstract = Abstract.Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString());
                Abstract = Abstract.Replace("[供货商]", BaseFunc.isNull(dr["RelatedOrg"], "").ToString());
                Abstract = Abstract.Replace("[物料类别]", BaseFunc.isNull(dr["MaterialGroup"], "").ToString());
                Abstract = Abstract.Replace("[物料用途]", BaseFunc.isNull(dr["MaterialUseType"], "").ToString());

                Abstract = Abstract.Replace("[进仓单号]", BaseFunc.isNull(dr["InWarehouseBillno"], "").ToString());
                Abstract = Abstract.Replace("[物料名称]", BaseFunc.isNull(dr["Material"], "").ToString());
                Abstract = Abstract.Replace("[数量]", Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(dr["CurQty"], 0m)), 2, MidpointRounding.AwayFromZero).ToString());
                Abstract = Abstract.Replace("[单价]", Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(dr["Price"], 0m)), 2, MidpointRounding.AwayFromZero).ToString());
                Abstract = Abstract.Replace("[税率]", Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(dr["TaxRate"], 0m)), 2, MidpointRounding.AwayFromZero).ToString());
                // WHOtherInVoucher's query has no ProjectCostType column, so this check makes its
                // rows skip only this placeholder instead of throwing.
                if (dr.Table.Columns.Contains("ProjectCostType"))
                {
                    Abstract = Abstract.Replace("[费用类型]", BaseFunc.isNull(dr["ProjectCostType"], "").ToString());
                }
            }
            catch (Exception)
            {

            }
            return Abstract;
        }


        /// <summary>
        /// Returns one row per bill detail line, limited to warehouses of OrgID, isTrans=0 and the
        /// subclass's InOutTypeID. Because the WHERE clause tests w.OrganizationID, bills without a
        /// matching warehouse drop out despite the left join. The statement is logged through
        /// BaseFunc.WriteLog before it is returned.
        /// </summary>
        protected override string GetSql()
        {
            string YearPeriodCol = "a.Date";
            // Export type 12 pulls dates into the current SCM period that starts at dtCurDate.
            // Dates inside the period stay; earlier ones become the start, and later ones become
            // one month after the start minus a day. This expression feeds both Date and
            // YearPeriod (year*100+month).
            if ((int)eoTemplate.GetProperty("VoucherExportTypeID") == 12)
            {

                DateTime dtCurDate = BaseFunc.GetCurPeriodBeginDate(objContext, OrgID, BaseFunc.OrgCompetency.SCM.ToString());
                YearPeriodCol = string.Format("case when a.Date>='{0}' and a.Date<'{1}' then a.Date when a.Date<'{0}' then '{0}' else '{2}' end  "
              , dtCurDate.ToString("yyyy-MM-dd")
              , dtCurDate.AddMonths(1).ToString("yyyy-MM-dd")
              , dtCurDate.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"));
            }
            // In share-center mode the organization comes from the department, falling back to the
            // warehouse, and for type 4 rows with MatNature 1 are excluded. Otherwise the
            // warehouse's organization is used. If DataEntityColFactory finds 2322872, the project
            // cost type is read from the detail row, else from the header.
            StringBuilder sbSQL = new StringBuilder();
            // {0} OrgID, {1} GetFilter, {2} and {3} inherited selects, {4} GetInOutType, {5} the
            // cost-type source, {6} the organization join, {7} the material condition, {8} the
            // date expression. Red bills flip Amount, TaxAmount, Tax and NoTaxAmount; ng* columns
            // carry the opposite sign, and minus* columns are always negated. For Amount 100, a
            // normal bill gives 100, -100 and -100; a red bill gives -100, 100 and -100.
            sbSQL.AppendLine(string.Format(@"select 
648 as EntityID,
a.BillNO,year({8})*100+MOnth({8}) as YearPeriod, {8} as Date,o.Name as OrgName,e.Name as EmpName
 ,w.Name as Warehouse,r.Name as RelatedOrg,mg.Name as MaterialGroup,m.Name as Material,isNull(u.Name,'') as MaterialUseType,InWarehouseBillno,isnull(b.CurQty,0) as CurQty,isNull(b.Price,0) as Price,mu.Name as Unit
,isNull(b.TaxRate,0) as TaxRate
,d.Name as DeptName,
--isnull(d.OrganizationID,w.OrganizationID) as OrganizationID,
" + (BaseFunc.isShareCenterPort(objContext, OrgID) ? " isNull(d.OrganizationID,w.OrganizationID) as OrganizationID,"
                : " w.OrganizationID as OrganizationID, ") + @"
a.EmployeeID as EmployeeID,a.DepartmentID,a.WareHouseID, a.RelatedOrgID,b.MaterialID,m.MaterialGroupID,isnull(b.MaterialUseTypeID,a.MaterialUseTypeID) as MaterialUseTypeID
,c.Name as ProjectCostType,c.ID as ProjectCostTypeID,a.Description 
,case when a.isRed=1 then -b.Amount else b.Amount end as Amount
,case when a.isRed=1 then -b.TaxAmount else b.TaxAmount end as TaxAmount
,case when a.isRed=1 then -b.Tax else b.Tax end as Tax
,case when a.isRed=1 then -b.NoTaxAmount else  b.NoTaxAmount  end as NoTaxAmount
,case when a.isRed=1 then b.Amount else -b.Amount end as ngAmount
,case when a.isRed=1 then b.TaxAmount else -b.TaxAmount end as ngTaxAmount
,case when a.isRed=1 then b.Tax else -b.Tax end as ngTax
,case when a.isRed=1 then b.NoTaxAmount else -b.NoTaxAmount end as ngNoTaxAmount 
,-b.Amount as minusAmount
,-b.TaxAmount as minusTaxAmount
,-b.Tax as minusTax
,-b.NoTaxAmount as minusNoTaxAmount




,a.ID as BillID {2} {3}
from jzWareHouseBill a 
left join jzWHBillDetail b on a.id=b.WarehouseBillID
left join jzWarehouse w on a.WarehouseID=w.id
left join jzDepartment d on a.DepartmentID=d.ID
left join jzOrganization o on {6}
left join jzEmployee e on a.EmployeeID=e.ID

 left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzMaterial m on b.MaterialID=m.id
left join jzMaterialGroup mg on m.MaterialGroupID=mg.id
left join jzMaterialUseType u on isnull(b.MaterialUseTypeID,a.MaterialUseTypeID)=u.id
left join jzMeasureUnit mu on b.MeasureUnitID=mu.id
left join jzProjectCostType c on c.ID={5}
 where 1=1 and w.OrganizationID={0} and a.isTrans=0 and a.InOutTypeID={4} {1} {7}

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), GetInOutType(),
           new DataEntityColFactory(objContext).FindObject(2322872) != null ? "b.ProjectCostTypeID" : "a.ProjectCostTypeID",
           BaseFunc.isShareCenterPort(objContext, OrgID) ? " isNull(d.OrganizationID,w.OrganizationID) =o.ID" : " w.OrganizationID=o.ID ",
           BaseFunc.isShareCenterPort(objContext, OrgID) && (GetInOutType() == 4) ? "and m.MatNature<>1" : "", YearPeriodCol));

            BaseFunc.WriteLog(string.Format("获取查询SQL语句:{0}", sbSQL.ToString()));
            return sbSQL.ToString();
        }


        /// <summary>
        /// Gives the InOutTypeID the main query matches. WHOtherInVoucher does not override it,
        /// because its own query lists its codes directly.
        /// </summary>
        protected virtual int GetInOutType()
        {
            return 0;
        }
    }




    /// <summary>
    /// 采购入库
    /// </summary>
    class WHPurchaseInVoucher : WHVoucher
    {
        public WHPurchaseInVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHPurchaseInVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }


        /// <summary>
        /// Treats the bill IDs as jzPurchaseAP records and returns the warehouse bill IDs from
        /// their jzPurchaseAPFromItem rows. It uses arrBills, else lsBills[EntityID]; with neither
        /// it falls back to "in (0)" rather than an empty "in ()".
        /// </summary>
        protected override string GetCacelSql()
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine(string.Format(@"select b.WareHouseBillID
from jzPurchaseAP a 
inner join jzPurchaseAPFromItem b on b.PurchaseAPID=a.ID
where a.ID in ({0})
", (arrBills != null && arrBills.Count > 0) ? string.Join(",", arrBills.ToArray()) : (lsBills != null && lsBills.Count > 0) ? string.Join(",", lsBills[EntityID].ToArray()) : "0"));
            return sbSQL.ToString();
        }

        protected override int GetInOutType()
        {
            return 2;
        }
    }
    /// <summary>
    /// 产品入库单
    /// </summary>
    class WHProductInVoucher : WHVoucher
    {
        public WHProductInVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHProductInVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        protected override int GetInOutType()
        {
            return 204;
        }
    }
    /// <summary>
    /// 销售出库单
    /// </summary>
    class WHSaleOutVoucher : WHVoucher
    {
        public WHSaleOutVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHSaleOutVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        protected override int GetInOutType()
        {
            return 3;
        }
    }
    /// <summary>
    /// 领料单
    /// </summary>
    class WHCollarVoucher : WHVoucher
    {
        public WHCollarVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHCollarVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        protected override int GetInOutType()
        {
            // A value of 4 also adds the MatNature<>1 condition in share-center mode.
            return 4;
        }
    }
    /// <summary>
    ///  其他入库单
    /// </summary>
    class WHOtherInVoucher : WHVoucher
    {
        public WHOtherInVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHOtherInVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        /// <summary>
        /// Replaces the base query: it matches InOutTypeID 102, 201 or 205 and ignores
        /// GetInOutType. It joins the organization through the warehouse only and uses a.Date
        /// without period clamping. It does not flip amounts for red bills and selects no
        /// ProjectCostType, ng* or minus* columns. It still applies GetFilter and the inherited
        /// selects, and it is not logged.
        /// </summary>
        protected override string GetSql()
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine(string.Format(@"select 
648 as EntityID,
a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName,e.Name as EmpName
 ,w.Name as Warehouse,r.Name as RelatedOrg,mg.Name as MaterialGroup,m.Name as Material,isNull(u.Name,'') as MaterialUseType,InWarehouseBillno,b.CurQty,b.Price,mu.Name as Unit
,b.TaxRate
,d.Name as DeptName,isnull(d.OrganizationID,w.OrganizationID) as OrganizationID,a.EmployeeID as EmployeeID,a.DepartmentID,a.WareHouseID, a.RelatedOrgID,b.MaterialID,m.MaterialGroupID,isnull(b.MaterialUseTypeID,a.MaterialUseTypeID) as MaterialUseTypeID
,a.Description ,b.Amount,b.TaxAmount,b.Tax,b.NoTaxAmount ,a.ID as BillID {2} {3}
from jzWareHouseBill a 
left join jzWHBillDetail b on a.id=b.WarehouseBillID
left join jzWarehouse w on a.WarehouseID=w.id
left join jzOrganization o on w.OrganizationID=o.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzDepartment d on a.DepartmentID=d.ID
 left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzMaterial m on b.MaterialID=m.id
left join jzMaterialGroup mg on m.MaterialGroupID=mg.id
left join jzMaterialUseType u on isnull(b.MaterialUseTypeID,a.MaterialUseTypeID)=u.id
left join jzMeasureUnit mu on b.MeasureUnitID=mu.id
 where 1=1 and w.OrganizationID={0} and a.isTrans=0 and a.InOutTypeID in ({4}) {1}

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), "102,201,205"));
            return sbSQL.ToString();
        }
    }

}
