/*
 * Builds the SQL text that reads checked, not yet transferred receipts for the share-center
 * transfer. GetARTransSql wraps one or two SELECT branches in an outer query sorted by EntityID
 * and ID: contract receipts from jzReceive joined to their detail lines, and pre-receipts from
 * jzPreReceive. Each branch gets extra base-data columns from the first GetARRecBaseDataSelect
 * overload. That overload walks a fixed number list against config.htbasedata and asks the second
 * overload to turn each configured entry into a column on one of the joined table aliases. The row
 * readers in ARTransData read these columns by alias, so alias names must stay the same in both
 * branches.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    class ARCommon
    {
        /// <summary>
        /// 获取SQL
        /// </summary>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public static string GetARTransSql(ObjectContext objContext, int OrgID,  ShareCenterConfig config, int EntityID, ArrayList arrbills)
        {
            StringBuilder sb = new StringBuilder();
            string strBill = "";
            // An explicit bill list takes priority over the period filter. When IDs are given,
            // only those receipt IDs are selected, with no organisation or date limit. The IDs are
            // joined into the SQL unquoted.
            if (arrbills != null && arrbills.Count > 0)
            {
                strBill = String.Format(" and a.ID in ({0})", string.Join(",", arrbills.ToArray()));

            }
            else
            {
                // Otherwise the rows are limited to one organisation and one month, from the
                // current period start (inclusive) to the same day a month later (exclusive). A
                // row dated on the next period's first day is left out.
                DateTime MonthBegin = Common.GetCurPeriodBeginDate(objContext, OrgID);
                // The placeholder order differs from the argument order: {0} and {1} are the two
                // dates, and {2} is OrgID.
                strBill = String.Format(" and o.ID={2} and a.Date>='{0}' and a.Date<'{1}'",
                    MonthBegin.ToString("yyyy-MM-dd"), MonthBegin.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);
            }

            // When the entity has no TransNo column, Description is aliased as TransNo, so readers
            // of dr["TransNo"] always find a column. In that case strBillNo adds no filter;
            // otherwise rows with an empty TransNo are skipped.
            string strFieldName = EntityObjectFactory.GetInstance(objContext, EntityID).EntityMap.GetDataEntityCol("TransNo") == null 
                ? ",a.Description as TransNo" : ",a.TransNo"; //银客通 为空就使用摘要 不为空 用流水
            string strBillNo = EntityObjectFactory.GetInstance(objContext, EntityID).EntityMap.GetDataEntityCol("TransNo") == null
                ? "" : " and a.TransNo<>'' ";

            // The outer select lets the union of both branches be sorted as one set.
            sb.AppendLine(String.Format(@"select * from (" ));
            // EntityID 0 requests both branches; a specific entity ID adds only its own branch.
            if (EntityID == 0 || EntityID == (int)Jallevex.ExtendPort.Data.EntityID.ContractRec)
            {
                // The left join to the detail subquery yields one row per receive detail line,
                // carrying that line's Amount. Poundage and TaxAmount are repeated on every line
                // of the same receipt. TollItemID is the largest cost item found for the list
                // entry across both direct income contracts and contract cycles.
                sb.AppendLine(String.Format(@"select {0} as EntityID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.billno,a.OrganizationID,o.Name as Organization,a.Date,
Month(a.date) as Period,a.date as ReceDate,b.name as Customer,t.Amount,a.Poundage,0 as TaxRate,a.TaxAmount
,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(t.ArApCostItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(t.DetailBill,'') as Description,i.Name as TollItem,a.PreparerID,'无' as PosMacID,0 as PosMac,t.SEntityID,t.RefID,'' as AccountNumber
{2}{3} 
from jzReceive a left join jzRelatedOrg b on a.RelatedOrgID=b.id
    left join jzSupplierType as c on b.SupplierTypeID=c.id
    left join jzOrganization o on a.organizationid=o.id
    left join jzSettleAccount s on a.SettleAccountID=s.ID
    left join jzBank k on s.BankID=k.ID
    left join jzCurrency cy on a.CurrencyID=cy.ID
    left join (select 2270136 as DetailEntityID,a.ID as DetailID,a.ReceiveID,b.BillNo as DetailBill,a.Amount,td.ArApCostItemID,b.EntityID as SEntityID,b.RefID from jzReceiveDetail as a left join jzARList as b on a.ARListID=b.id
                left join (select arapotherid,max(ArApCostItemID) as ArApCostItemID
                                from (select arapotherid,ArApCostItemID from jzArApContract where arapotherid>0 and IsIncome>0
                                     union all
                                     select tb.arapotherid,tb.ArApCostItemID from jzContractCycle as ta left join jzarapcontract tb on ta.ArApContractID=tb.id where ta.arapotherid>0 and tb.IsIncome>0
                                    ) as tc group by arapotherid) td on td.arapotherid=b.id
     ) t on a.id=t.ReceiveID
    left join jzArApCostItem i on t.ArApCostItemID=i.ID
  where a.CheckID>0 and a.isTrans=0  and a.TollRecTypeID=0 and a.SettleAccountID>0 {4} {1} ",
                    (int)Jallevex.ExtendPort.Data.EntityID.ContractRec, strBill,strFieldName,
                    GetARRecBaseDataSelect(config, (int)Jallevex.ExtendPort.Data.EntityID.ContractRec),
                    strBillNo ));
            }
            // UNION ALL requires both branches to have the same column count and order. The
            // pre-receipt branch therefore fills the detail columns with '' and 0 and appends the
            // same base-data columns.
            if (EntityID == 0)
                sb.AppendLine("union all");
            if (EntityID == 0 || EntityID == (int)Jallevex.ExtendPort.Data.EntityID.PreRec)
            {
                // Tax is backed out of the gross amount using the linked contract's rate. For
                // example, Amount 1130 at rate 13 gives 1130*100/113 = 1000.00, so TaxAmount is
                // 130.00. With no rate, TaxAmount is 0. AccountNumber takes the largest mapped
                // account per income type.
                sb.AppendLine(String.Format(@"select {0} as EntityID,a.ID,'' as DetailEntityID,'' as DetailID,'' as DetailBill,a.billno,a.OrganizationID,o.Name as Organization,a.Date,
Month(a.date) as Period,a.date as ReceDate,b.name as Customer,a.Amount,a.Poundage,isNull(ac.TaxRate,0) as TaxRate,case when isNull(ac.TaxRate,0)>0 then Cast((a.amount)-Round((a.Amount)*100.0/(100.0+ac.TaxRate),2) as decimal(16,2)) else 0 end as TaxAmount
,isNull(a.SettleAccountID,0) as SettleAccountID,0 as TollItemID,a.CurrencyID,a.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(a.billNo,'') as Description,'预收款' as TollItem,a.PreparerID,'无' as PosMacID,0 as PosMac,0 as SEntityID,0 as RefID
,isnull(vs.AccountNumber,'') as AccountNumber
{2}{3}
from jzPreReceive a left join jzRelatedOrg b on a.RelatedOrgID=b.id
    left join jzArapContract ac on (a.RefEntityID=2270403 or a.RefEntityID=1) and a.RefBillID=ac.ID
  
    left join jzSupplierType as c on b.SupplierTypeID=c.id
    left join jzOrganization o on a.organizationid=o.id
    left join jzSettleAccount s on a.SettleAccountID=s.ID
    left join jzBank k on s.BankID=k.ID
    left join jzCurrency cy on a.CurrencyID=cy.ID
    left join (

select BillID as IncomeTypeID,isNull(Max(Account),'') as AccountNumber from jzBaseDataActMapData where BaseDataAccountMapID=22 and BaseDataActTypeID=94
group by BillID
 

   ) vs on a.IncomeTypeID=vs.IncomeTypeID
  where a.CheckID>0 and a.isTrans=0  and a.TollRecTypeID=0  and a.SettleAccountID>0 {4} {1} ",
      (int)Jallevex.ExtendPort.Data.EntityID.PreRec, strBill, strFieldName, GetARRecBaseDataSelect(config, (int)Jallevex.ExtendPort.Data.EntityID.PreRec),
      strBillNo));
            }
            // Sorting by EntityID and then ID keeps all detail rows of one receipt next to each
            // other.
            sb.AppendLine(") t order by EntityID,ID");
            return sb.ToString();
        }

        /// <summary>
        /// 取基础数据对应列名
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private static string GetARRecBaseDataSelect(ShareCenterConfig config,int EntityID)
        {
            // Each htbasedata value is cast to a DictionaryEntry. Its Key picks a joined table,
            // and its Value is the column name read from that table.
            Hashtable htbaseData = config.htbasedata;
            StringBuilder sb = new StringBuilder();
            ArrayList arrbasedata = new ArrayList();
            // The fixed list of base-data numbers to emit. A number that matches no case in the
            // switch below adds no column.
            arrbasedata.Add(6);
            arrbasedata.Add(7);
            arrbasedata.Add(8);
            arrbasedata.Add(18);
            arrbasedata.Add(19);
            arrbasedata.Add(20);
            arrbasedata.Add(21);
            arrbasedata.Add(25);
            foreach (int num in arrbasedata)
            {
                // A default DictionaryEntry has a null Key. An unconfigured number therefore still
                // emits its alias with the literal '', so the row readers never miss a column.
                DictionaryEntry dl = new DictionaryEntry();
                if (htbaseData.ContainsKey(num))
                {
                    dl = (DictionaryEntry)htbaseData[num];
                }
                // Each case writes a leading comma plus an aliased column. This is why the result
                // can be appended right after the fixed column list in GetARTransSql.
                switch (Convert.ToInt32(num))
                {
                    case (int)Jallevex.Framework.ShareCenter.PortBaseData.CustomerNumberSCT:
                        sb.AppendFormat(",{0} as CustNum", dl.Key != null ? GetARRecBaseDataSelect(dl, EntityID) : "''");
                        break;
                    case (int)Jallevex.Framework.ShareCenter.PortBaseData.CustomerNameSCT:
                        sb.AppendFormat(",{0} as CustName", dl.Key != null ? GetARRecBaseDataSelect(dl, EntityID) : "''");
                        break;
                    case (int)Jallevex.Framework.ShareCenter.PortBaseData.InnerExternalSCT:
                        sb.AppendFormat(",{0} as CustType",  dl.Key != null ? GetARRecBaseDataSelect(dl, EntityID) : "''");
                        break;
                    case (int)Jallevex.Framework.ShareCenter.PortBaseData.SettleAccountSCT:
                        sb.AppendFormat(",{0} as SettleAccount", dl.Key != null ? GetARRecBaseDataSelect(dl,EntityID) : "''");
                        break;
                    case (int)Jallevex.Framework.ShareCenter.PortBaseData.BankNameSCT:
                        sb.AppendFormat(",{0} as BankName",  dl.Key != null ? GetARRecBaseDataSelect(dl, EntityID) : "''");
                        break;
                    case (int)Jallevex.Framework.ShareCenter.PortBaseData.CurrencySCT:
                        sb.AppendFormat(",{0} as Currency",  dl.Key != null ? GetARRecBaseDataSelect(dl,EntityID) : "''");
                        break;
                    case (int)Jallevex.Framework.ShareCenter.PortBaseData.RecItemSCT:
                        sb.AppendFormat(",{0} as RecItem",  dl.Key != null ? GetARRecBaseDataSelect(dl,EntityID) : "''");
                        break;
                }
            }
            return sb.ToString();
            
        }

        /// <summary>
        /// A/R 费用部门-jzOrganization，对方单位-jzRelatedOrg，客户类型-jzSupplierType，结算账号-jzSettleAccount，开户行-jzBank，收到币别-jzCurrency，
        /// </summary>
        /// <param name="de"></param>
        /// <param name="EntityID"></param>
        /// <returns></returns>
        private static string GetARRecBaseDataSelect(DictionaryEntry de, int EntityID)
        {
            // Each recognised key maps the configured column name onto the alias of a table joined
            // in both SQL branches. For example, an entry with key 946 and value Name becomes
            // cy.Name.
            switch (Convert.ToInt32(de.Key))
            {
                case 392:
                    return String.Format("o.{0} ", de.Value);
                case 988:
                    return String.Format("b.{0}", de.Value);
                case 2273688:
                    return String.Format("c.{0}", de.Value);
                case 703:
                    return String.Format("k.{0}", de.Value);
                case 2270128:
                    return String.Format("s.{0}", de.Value);
                case 946:
                    return String.Format("cy.{0}", de.Value);
                // Alias i, the cost-item join, exists only in the contract-receipt branch. Any
                // other entity gets '' here so its SQL still compiles.
                case 2270535:
                    if (EntityID == (int)Jallevex.ExtendPort.Data.EntityID.ContractRec)
                        return String.Format("i.{0}", de.Value);
                    else
                        return "'' ";
                // Unknown keys still return a literal, so the column count stays the same across
                // both branches.
                default: return "'' ";
            }
        }
    }
}
