/*
 * Builds the query for deposit receipts (entity 468), one row per deposit detail, joined to house,
 * customer, deposit item, build, community and settlement tables. SetRelatedEntityHeader rebuilds
 * three maps keyed by the same entity ids: the alias each related table has in the query, its id
 * column, and its table name. Deposit rows carry a tax rate of 0 and a TaxAmount6 of 0. Only
 * deposits with isTrans 0 are selected.
 */
using System.Collections;
using System.Collections.Generic;
using Jallevex.Core;
using System;

using Jallevex.BusinessObject;
using System.Text;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Shares the ReciveTollVoucher constructor and replaces the related-entity maps and the query.
    /// </summary>
    class ForgiftVoucher : ReciveTollVoucher
    {
        public ForgiftVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills) { }
        /// <summary>
        /// All three dictionaries are rebuilt on each call and must keep identical keys. Add throws
        /// on a repeated id. An alias here is only usable in filters if the query joins that alias
        /// to the same table.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            //关联表标识列
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add(392, "o");//jzOrganization 组织机构
            EntityHeader.Add(244, "h");//jzHouse 房屋
            EntityHeader.Add(228, "c");//jzCustomer 客户
            // Alias i points at jzForegiftItem here, matching the deposit item join in GetSql.
            EntityHeader.Add(451, "i");//jzForegiftItem  押金账目项
            EntityHeader.Add(240, "b");//jzBuild 楼宇
            EntityHeader.Add(207, "m");//jzCommunity 小区
            EntityHeader.Add(422, "p");//jzSettleType 结算方式
            EntityHeader.Add(2270128, "n");//jzSettleAccount 结算账户
            EntityHeader.Add(2274460, "y");//jzTollRecType 收款类型
            EntityHeader.Add(238, "u");//jzOwnerProperty 产权
            //关联表栏位
            EntityCol = new Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(244, "HouseID");
            EntityCol.Add(228, "CustomerID");
            EntityCol.Add(451, "TollItemID");
            EntityCol.Add(240, "BuildID");
            EntityCol.Add(207, "CommunityID");
            EntityCol.Add(422, "SettleTypeID");
            EntityCol.Add(2270128, "SettleAccountID");
            EntityCol.Add(2274460, "TollRecTypeID");
            EntityCol.Add(238, "OwnerPropertyID");
            //关联表
            EntityTable = new Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(244, "jzHouse");
            EntityTable.Add(228, "jzCustomer");
            EntityTable.Add(451, "jzForegiftItem");
            EntityTable.Add(240, "jzBuild");
            EntityTable.Add(207, "jzCommunity");
            EntityTable.Add(422, "jzSettleType");
            EntityTable.Add(2270128, "jzSettleAccount");
            EntityTable.Add(2274460, "jzTollRecType");
            EntityTable.Add(238, "jzOwnerProperty");
        }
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
            if (lsBills == null || lsBills.ContainsKey(468))
            {
                // Because details are left-joined, a deposit with no details still gives one row,
                // with a null Amount. The text after -- on the TaxRate line is a SQL comment, so
                // TaxAmount and NoTaxAmount are not selected. CalcStartDate and CalcEndDate both
                // take ReceDate.
                sb.AppendLine(String.Format(@"select a.BillNO,year(a.ReceivedDate)*100+MOnth(a.ReceivedDate) as YearPeriod, a.ReceivedDate as Date
 ,a.ReceDate as RecDate
,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.Amount as Amount,0.00 as TaxRate--,0 as TaxAmount,d.Amount as NoTaxAmount

                ,cast(0 as money) as Fee
                ,d.Amount as ActualAmount
                ,a.ReceiveSettleTypeID as SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as ItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
  ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
                ,468 as EntityID,a.ID as BillID,a.ReceDate as CalcStartDate,a.ReceDate as CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID,0 as TaxAmount6 {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzForegift a left join jzForgiftDetail  d on a.ID=d.ForegiftID 
                              left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzForegiftItem i on d.ForegiftItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzEmployee e on a.EmployeeID=e.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.ReceiveSettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                where 1=1 and a.isTrans=0 {0} {1}

", OrgID > 0 ? String.Format(@"and c.OrganizationID={0}", OrgID) : "", GetFilter(468), GetAccountSelect(), GetItemSelect()));
            }
            // Returns an empty string when lsBills is not null and lacks 468.
            return sb.ToString();
        }
    }
}
