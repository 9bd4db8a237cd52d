/*
 * Overrides only GetSql; everything else is inherited from WHVoucher. The query returns one row
 * per detail line of unposted bills (isTrans=0) from OrgID's warehouses whose InOutTypeID is in
 * the fixed list passed as {4}.
 */
namespace Jallevex.ExtendPort.Data.VoucherData
{
    using Jallevex.Core;
    using System.Text;

    internal class WHOtherOutVoucher : WHVoucher
    {
        public WHOtherOutVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHOtherOutVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        protected override string GetSql()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("select ");
            // The organization is the department's when it has one, otherwise the out warehouse's,
            // while the filter still requires the warehouse to belong to OrgID. Placeholders: {0}
            // OrgID, {1} GetFilter(), {2} GetAccountSelect(), {3} GetItemSelect(); the type list
            // goes in unquoted as {4}.
            builder.AppendLine(string.Format(@"648 as EntityID,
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

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), "103,202,209"));
            return builder.ToString();
        }
    }
}
