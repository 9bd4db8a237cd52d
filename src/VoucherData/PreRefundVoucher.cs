/*
 * Builds the query for prepayment refunds (entity 544). Each refund is joined to its details,
 * optional toll-item details, the prepayment journal, and the house, customer and settlement
 * tables. Amounts prefer the toll-item figures and fall back to the detail figures, and
 * sign-flipped copies are selected alongside them. Only refunds with isTrans 0 are returned.
 */
using System.Collections;
using System.Collections.Generic;
using Jallevex.Core;
using System;

using Jallevex.BusinessObject;
using System.Text;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    class PreRefundVoucher : ReciveTollVoucher
    {
        public PreRefundVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills) { }
        /// <summary>
        /// Returns no statement list; GetSql holds the query.
        /// </summary>
        protected override ArrayList GetSqls()
        {
            return null;
        }

        protected override string GetSql()
        {
            StringBuilder sb = new StringBuilder();
            if (lsBills == null || lsBills.ContainsKey(544))
            {
                // isNull(e.X, d.X) uses the toll-item detail when one exists, so a detail with
                // several item rows yields one row per item. The tax rate likewise comes from l,
                // or else from the prepayment journal r. The *2 columns flip sign: Amount 50 with
                // TaxAmount 3 gives Amount2 -50, TaxAmount2 -3 and NoTaxAmount2 -47. The house is
                // reached through r, not through the refund header.
                sb.AppendLine(String.Format(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,isNull(e.Amount,d.Amount)  as Amount,isNull(l.TaxRate,r.TaxRate) as TaxRate,isNull(e.TaxAmount,d.TaxAmount)  as TaxAmount
,isNull(e.Amount,d.Amount)-isNull(e.TaxAmount,d.TaxAmount)  as NoTaxAmount
               
                ,isNull(e.Amount,d.Amount)*-1 as Amount2,isNull(e.TaxAmount,d.TaxAmount)*-1 as TaxAmount2,(isNull(e.Amount,d.Amount)-isNull(e.TaxAmount,d.TaxAmount))*-1 as NoTaxAmount2
                ,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber,a.Description
                ,544 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzRefundment a  left join jzRefundmentDetail d on d.RefundmentID=a.ID
                              left join jzRefundmentTollItemDetail e on d.ID=e.RefundmentDetailID
                              left join jzPrejnl r on d.PreJnlID=r.ID
                              left join jzPrjJnlTollItem l on e.PrjJnlTollItemID=l.id
                              left join jzHouse h on r.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on l.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                where 1=1 and a.isTrans=0 {0} {1}

", OrgID > 0 ? String.Format(@"and c.OrganizationID={0}", OrgID) : "", GetFilter(544), GetAccountSelect(), GetItemSelect()));
            }
            // Returns an empty string when lsBills is not null and lacks 544.
            return sb.ToString();
        }
    }
}
