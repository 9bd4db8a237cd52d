/*
 * Builds the SQL for vouchers of deposit refund bills: one row per refund detail line of a bill
 * not yet transferred, with the bill, customer, house, building, community, deposit item and
 * settlement fields that the base voucher logic reads. The query is produced only when the
 * requested bill set is unrestricted or includes the deposit refund bill type, and otherwise the
 * result is an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Common.Voucher;
using Jallevex.Core;
using Jallevex.MetaData;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Reuses everything from ForgiftVoucher and changes only the query; the constructor passes its
    /// arguments straight to the base.
    /// </summary>
    class ForgiftRefundVoucher : ForgiftVoucher
    {
        public ForgiftRefundVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {

        }

        protected override string GetSql()
        {
            StringBuilder sbSql = new StringBuilder();

            // A null lsBills means every bill type is wanted; a non-null dictionary without the
            // refund bill key leaves sbSql empty.
            if (lsBills == null || lsBills.ContainsKey((int)BillEntityEnum.ForgiftRefundBill))
            {
                // Placeholders: {0} limits rows to the customer's organisation when OrgID is
                // positive, {1} is the base filter for this bill type, and {2} and {3} add the
                // account and item columns. YearPeriod is year*100+month, so month 3 of year Y
                // gives Y*100+3 and periods compare as integers; Amount2 is the refund amount
                // negated, and TaxRate and TaxAmount6 are fixed at zero.
                sbSql.AppendLine(string.Format(@"select a.BillNO,year(a.RefundDate)*100+MOnth(a.RefundDate) as YearPeriod, a.RefundDate as Date,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.RefundAmount as Amount,0.00 as TaxRate--,0 as TaxAmount,d.Amount as NoTaxAmount
                --,case when n.NoPoundage=1 then 0 when n.MaxFee>0 and d.RefundAmount*n.FeeRate/100>n.MaxFee then n.MaxFee else d.RefundAmount*n.FeeRate/100 end as Fee
                --,d.RefundAmount-case when n.NoPoundage=1 then 0 when n.MaxFee>0 and d.RefundAmount*n.FeeRate/100>n.MaxFee then n.MaxFee else d.RefundAmount*n.FeeRate/100 end as ActualAmount
                ,d.RefundAmount*-1 as Amount2
                ,a.SettleTypeID as SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as ItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber,a.Description
                ,965 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID,0 as TaxAmount6 {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzForgiftRefund a left join jzForgiftRefundDetail  d on a.ID=d.ForgiftRefundID
                              left join jzForegift e on a.ForegiftID=e.ID
                              left join jzForgiftDetail l on d.ForgiftDetailID=l.id 
                              left join jzHouse h on e.HouseID=h.Id
                              left join jzCustomer c on e.CustomerID=c.ID
                              left join jzForegiftItem i on l.ForegiftItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                where 1=1 and a.isTrans=0 {0} {1}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter((int)BillEntityEnum.ForgiftRefundBill),GetAccountSelect(), GetItemSelect()));
            }
            return sbSql.ToString();

        }
    }
}
