/*
 * Builds accounting voucher rows from invoice bills by supplying a SQL query and abstract-text
 * substitution to the TollVoucher base class. Each invoice bill detail is joined to whichever of
 * the general, meter or temporary toll tables its EntityID matches. That toll gives the bill
 * number, house and toll item, and from those come the building, community and customer
 * organization. The base class runs the query and then fills each row's abstract through
 * GetAbstractValue.
 */
using Jallevex.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization.Json;


namespace Jallevex.ExtendPort.Data.VoucherData
{
    class PreInvoiceVoucher: TollVoucher
    {

        /// <summary>
        /// 凭证
        /// </summary>
        public PreInvoiceVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        { 

        }


        /// <summary>
        /// Returns an empty string, so this voucher type adds no check condition.
        /// </summary>
        protected override string GetCheckFilter()
        {
            return "";
        }

        protected override string GetSql()
        {
            // A detail's EntityID matches at most one of g, g1 and g2, so each ISNULL chain takes
            // the value from that single toll. YearPeriod is year*100+month, so month 7 gives a
            // value ending in 07. {0} limits rows to OrgID's customers only when OrgID > 0. {1}
            // appends GetFilter(2271227). {2} and {3} insert extra select columns after
            // OwnerPropertyID.
            return string.Format(@"SELECT  ISNULL(g.billno,ISNULL(g1.BillNO,g2.BillNO)) AS TollBillNo, year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,b.Name as BuildName
                ,i.ID AS TollItemID,' ' as SettleType,' ' as SettleAccount
               , x.Amount as Amount ,x.TaxAmount AS TaxAmount ,x.amount-x.TaxAmount as  AmountNoTax
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID
                ,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber    
,v.Number AS InvoiceNum
                ,2271227 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID   {2} {3}
        ,c.PropertyCustomerAttributeID
               FROM jzInvoiceBillList a LEFT JOIN jzInvoiceBillDetail x ON a.ID=x.InvoiceBillListID
              LEFT JOIN dbo.jzGeneralToll g ON x.EntityID=601 AND x.RefID=g.ID
              LEFT JOIN dbo.jzMeterToll g1 ON x.EntityID=602 AND x.RefID=g1.ID 
              LEFT JOIN dbo.jzTempToll g2 ON x.EntityID=604 AND x.RefID=g2.ID
              LEFT JOIN jzcustomer c ON a.CustomerID=c.ID
              LEFT JOIN dbo.jzOrganization o  ON c.OrganizationID=o.ID
              LEFT JOIN jzhouse h ON ISNULL(g.HouseID,ISNULL(g1.houseID,g2.HouseID))=h.ID
              LEFT JOIN jzbuild b ON h.BuildID=b.ID
              LEFT JOIN dbo.jzCommunity m ON b.CommunityID=m.ID
              LEFT JOIN dbo.jzTollItem i ON ISNULL(g.TollItemID,ISNULL(g1.TollItemID,g2.TollItemID))=i.ID
              left join jzInvoiceNote v on a.InvoiceNoteID=v.id
              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
              WHERE 1=1 and a.InvoiceType<>1  AND a.isNotToll=0 AND a.isForbidden=0 and a.isBlankout=0
                 and a.isTrans=0 {0} {1}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(2271227), GetAccountSelect(), GetItemSelect());
        }

        protected override string GetAbstractValue(DataRow dr, string VoucherAbstract)
        {
            // The base substitutions run first, so the invoice-number placeholder is replaced in
            // their result.
            VoucherAbstract = base.GetAbstractValue(dr, VoucherAbstract);
            // The [发票号] placeholder is replaced with the row's InvoiceNum, with "" passed to
            // BaseFunc.isNull as the default.
            VoucherAbstract = VoucherAbstract.Replace("[发票号]", BaseFunc.isNull(dr["InvoiceNum"],"").ToString());
            return VoucherAbstract;
        }

    }
}
