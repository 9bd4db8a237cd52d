/*
 * Turns reconciliation records into accounting vouchers by reading bank-side detail rows,
 * system-side detail rows, cash journals, prepayment journals and deposit records that belong to
 * the selected reconciliation documents, and grouping them into entries. GetSql builds one union
 * query whose branches share a column layout, and each branch is tagged with a SourceType constant
 * and an EntityID. GetFilter supplies each branch's restriction from whichever bill selection the
 * base class holds. GetVoucher(DataTable) splits the result rows into groups,
 * GetVoucher(DataRow[]) matches each group against the template's entry rows, and GetEntry folds
 * each matching row into a debit or credit entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using Jallevex.Core;
using System.Collections;
using System.Data;
using Jallevex.Framework;
using Jallevex.MetaData;
using Newtonsoft.Json;
using Jallevex.Common.Voucher;
using Newtonsoft.Json.Converters;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Voucher builder for reconciliation documents. The constructors only forward to VoucherBase,
    /// which keeps the template, the organization and the bill selection that GetFilter reads
    /// later.
    /// </summary>
    class SysCheckVoucher : VoucherBase
    {

        /// <summary>
        /// The bills arrive as a flat list. GetFilter then treats each element as a reconciliation
        /// document ID.
        /// </summary>
        public SysCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills):base( _objContext,  _OrgID,  _eoTemplate,  _arrBills){}

         /// <summary>
         /// The bills arrive grouped by entity ID. GetFilter uses only the list stored under this
         /// instance's EntityID.
         /// </summary>
         public SysCheckVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills) { }


         /// <summary>
         /// Builds the comma-separated ID list that goes inside the SQL "in (...)" clauses. An
         /// element is kept only when it is non-null and its ToString parses as a long, so arrBills
         /// holding 5, "7", "x" and null gives "5,7". Because each value is re-emitted from the
         /// parsed number, only digits and a sign reach the SQL text.
         /// </summary>
         private string JoinBillIDs()
         {
             List<string> ids = new List<string>();
             foreach (object bill in arrBills)
             {
                 long id;
                 // Any element that fails to parse is skipped without notice instead of raising an
                 // error.
                 if (bill != null && long.TryParse(bill.ToString(), out id))
                 {
                     ids.Add(id.ToString());
                 }
             }
             // The result is empty when no element parses.
             return string.Join(",", ids.ToArray());
         }

         /// <summary>
         /// Returns an extra WHERE fragment, starting with " and", for one branch of GetSql.
         /// billType 0, 1 and 2 are used by the cash journal, prepayment journal and deposit
         /// branches. Each of these keeps only bill numbers whose income-relation row matches a
         /// system detail line of the selected reconciliation documents on organization, date,
         /// settle type and receipt type. billType 3 is used by the bank and system detail branches
         /// and filters directly on the reconciliation main ID. The fragment is empty when none of
         /// the selection branches applies.
         /// </summary>
         protected string GetFilter(int billType)
         {
             string sFilter="";
             // The flat arrBills selection takes priority over the grouped lsBills selection. Only
             // when neither holds anything does the filter fall back to the current calendar
             // month.
             if (arrBills != null && arrBills.Count > 0)
             {
                 if (billType == 0)
                 {
                     // Cash journal case. The inner query collects the system detail source IDs of
                     // the chosen reconciliation documents, and the income-relation row must match
                     // one of them. Listed settle type numbers are first mapped onto the settle
                     // type numbered '18', and one named receipt type is mapped onto another, so
                     // that both sides compare equal. The final "a.cashjnlid>0" keeps relations
                     // that point at a cash journal.
                     sFilter = string.Format(@" and 
 a.billno in(
               select billno
from jzSysIncomeRelation a where exists (
                            select * from jzSysIncomeDetail b
                             where b.ID in 
                             (select b.sourceSysID from jzSysCheckMain a left join 
jzSysCheckDetailSys b on a.ID=b.SysCheckMainID
where a.id in ({0}) --将为传过来的系统核对单ID
)
                            and b.organizationid=a.organizationid  and b.Date=a.BillDate 
                            and b.settleTypeID=
                            (select id=(case when number in('11','12','15','16','17','18','19','20','21','38') then (select top 1 ID from jzsettletype where number='18') else  id end) from  jzsettleType where id=a.settleTypeID) 
                            and b.TollRecTypeID=
                            isnull((select id=(case when name like '小区首办入住' then (select top 1 ID from jzTollRecType where name like '%小区自收%') else  id end) from  jzTollRecType where id=a.TollRecTypeID),0 )
                            )    and a.cashjnlid>0   
                      )                               
           
                    ", JoinBillIDs());
                 }
                 else if (billType == 1)
                 {
                     // Prepayment journal case. It is identical to case 0 except that the relation
                     // must carry a positive PreJnlID.
                     sFilter = string.Format(@" and 
 a.billno in(
               select billno
from jzSysIncomeRelation a where exists (
                            select * from jzSysIncomeDetail b
                             where  1=1  and  b.ID 
                             in(select b.sourceSysID from jzSysCheckMain a left join 
jzSysCheckDetailSys b on a.ID=b.SysCheckMainID
where a.id in ({0}) --将为传过来的系统核对单ID
)
                             
                            and b.organizationid=a.organizationid  and b.Date=a.BillDate 
                            and b.settleTypeID=
                            (select id=(case when number in('11','12','15','16','17','18','19','20','21','38') then (select top 1 ID from jzsettletype where number='18') else  id end) from  jzsettleType where id=a.settleTypeID) 
                            and b.TollRecTypeID=
                            isnull((select id=(case when name like '小区首办入住' then (select top 1 ID from jzTollRecType where name like '%小区自收%') else  id end) from  jzTollRecType where id=a.TollRecTypeID),0 )
                            )    and a.PreJnlID >0   
                      )               
                    ", JoinBillIDs());
                 }
                 else if (billType == 2)
                 {
                     // Deposit case. It is identical to case 0 except that the relation must carry
                     // a positive ForegiftID.
                     sFilter = string.Format(@" and 
 a.billno in(
               select billno
from jzSysIncomeRelation a where exists (
                            select * from jzSysIncomeDetail b
                             where  1=1  and  b.ID 
                             in(select b.sourceSysID from jzSysCheckMain a left join 
jzSysCheckDetailSys b on a.ID=b.SysCheckMainID
where a.id in ({0}) --将为传过来的系统核对单ID
)
                             
                            and b.organizationid=a.organizationid  and b.Date=a.BillDate 
                            and b.settleTypeID=
                            (select id=(case when number in('11','12','15','16','17','18','19','20','21','38') then (select top 1 ID from jzsettletype where number='18') else  id end) from  jzsettleType where id=a.settleTypeID) 
                            and b.TollRecTypeID=
                            isnull((select id=(case when name like '小区首办入住' then (select top 1 ID from jzTollRecType where name like '%小区自收%') else  id end) from  jzTollRecType where id=a.TollRecTypeID),0 )
                            )    and a.ForegiftID >0   
                      )                 
                    ", JoinBillIDs());
                 }
                 else if (billType == 3)
                 {
                     // In every branch that passes 3, alias b is the reconciliation main table, so
                     // this keeps detail rows whose main document is in the list.
                     sFilter = string.Format(@" and b.ID in ({0})", JoinBillIDs());
                 }
             }
             else if (lsBills != null && lsBills.Count > 0)
             {
                 // Only the IDs stored under this EntityID are used. A missing key or an empty list
                 // selects no bills.
                 List<int> lsIDs;
                 if (lsBills.TryGetValue(EntityID, out lsIDs) && lsIDs != null && lsIDs.Count > 0)
                     sFilter = string.Format(@" and a.ID in ({0})", string.Join(",", lsIDs.ToArray()));
                 else
                     sFilter = " and 1=0";
             }
             else
             {
                 // The month window is half-open, from the first day of the current month
                 // inclusive to the first day of the next month exclusive. AddMonths(1) carries
                 // December over into January of the following year. Dates are formatted as
                 // yyyy-MM-dd text inside quotes for the SQL comparison.
                 sFilter = string.Format(@" and a.Date >='{0}' and a.Date<'{1}'", (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).ToString("yyyy-MM-dd"), (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).AddMonths(1).ToString("yyyy-MM-dd"));
             }
            IsNeedCheck=false;
             if (IsNeedCheck)
             {
                 sFilter += " and a.CheckID>0";
             }
             
             // Callers place this string after "where 1=1" and the organization condition, so it
             // must begin with " and" or be empty.
             return sFilter;
         }

         /// <summary>
         /// Fills three lookups keyed by the same numeric entity IDs: EntityHeader gives a table
         /// alias, EntityCol the column holding that entity's ID, and EntityTable the table name.
         /// Several aliases match the join aliases GetSql uses (o, n, cu, f, bank, i). If an entity
         /// is added here, those joins must expose the same alias.
         /// </summary>
         protected override void SetRelatedEntityHeader()
         {
             // New dictionaries are created on each call, so any earlier content is replaced
             // rather than merged.
             EntityHeader = new Dictionary<int, string>();
             EntityHeader.Add(392, "o");//组织机构
             EntityHeader.Add(996, "d");//部门
             EntityHeader.Add(223, "e");//员工
             EntityHeader.Add(988, "r");//往来单位
             EntityHeader.Add(642, "m");//物料信息维护
             EntityHeader.Add(645, "mg");//物料类别
             EntityHeader.Add(2270557, "u");//物料用途
             EntityHeader.Add(644, "w");//仓库
             // Alias n matches the settle account join in every GetSql branch.
             EntityHeader.Add(2270128, "n");//结算账户
             // Alias cu exists in every branch. The bank and system branches join it on 1=2, so
             // its columns are null there but the alias still resolves.
             EntityHeader.Add(228, "cu");//顾客
             EntityHeader.Add(422, "f");//结算方式
             EntityHeader.Add(409, "i");//费用项目
             // Alias bank is joined through the settle account's bankid in every branch.
             EntityHeader.Add(703, "bank");//银行

             // EntityCol gives, for each entity ID, the column name expected to carry that
             // entity's ID.
             EntityCol = new Dictionary<int, string>();
             EntityCol.Add(392, "OrganizationID");//组织机构
             EntityCol.Add(996, "DepartmentID");//部门
             EntityCol.Add(223, "EmployeeID");//员工
             EntityCol.Add(988, "RelatedOrgID");//往来单位
             EntityCol.Add(642, "MaterialID");//物料信息维护
             EntityCol.Add(645, "MaterialGroupID");//物料类别
             EntityCol.Add(2270557, "MaterialUseTypeID");//物料用途
             EntityCol.Add(644, "WarehouseID");//仓库
             EntityCol.Add(2270128, "SettleAccountID");//结算账户
             EntityCol.Add(228, "CustomerID");//顾客
             EntityCol.Add(422, "SettleTypeID");//结算方式
             // Entity IDs 409 and 451 both map to TollItemID. In the deposit branch of GetSql the
             // TollItemID column holds the deposit item ID.
             EntityCol.Add(409, "TollItemID");//收费项目
             EntityCol.Add(451, "TollItemID");//押金项目
             EntityCol.Add(703, "bankID");//银行

             // EntityTable gives the table behind each entity ID.
             EntityTable = new Dictionary<int, string>();
             EntityTable.Add(392, "jzOrganization");//组织机构
             EntityTable.Add(996, "jzDepartment");//部门
             EntityTable.Add(223, "jzEmployee");//员工
             EntityTable.Add(988, "jzRelatedOrg");//往来单位
             EntityTable.Add(642, "jzMaterial");//物料信息维护
             EntityTable.Add(645, "jzMaterialGroup");//物料类别
             EntityTable.Add(2270557, "jzMaterialUseType");//物料用途
             EntityTable.Add(644, "jzWarehouse");//仓库
             EntityTable.Add(2270128, "jzSettleAccount");//结算账户
             EntityTable.Add(228, "jzCustomer");//顾客
             EntityTable.Add(409, "jzTollItem");//收费项目
             EntityTable.Add(451, "jzForegiftItem");//押金项目
             EntityTable.Add(703, "jzBank");//银行
         }

         /// <summary>
         /// Fills the template's VoucherAbstract text by replacing bracketed placeholders with
         /// values from the row. Text values fall back to an empty string when the column is null.
         /// Quantity, price and tax rate are rounded to two places with midpoints away from zero,
         /// so 2.345 becomes 2.35.
         /// </summary>
         protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
         {
             // GetProperty is called before the try, so a null abstract property makes ToString
             // throw out of this method.
             string reStr = eoEntry.GetProperty("VoucherAbstract").ToString();
             // Replacements run in order. If the row lacks a referenced column, the DataRow
             // indexer throws, the catch below ends the substitution, and the text comes back with
             // the remaining placeholders unchanged.
             try
             {
                 reStr = reStr.Replace("[单号]", BaseFunc.isNull(dr["BillNo"], "").ToString());
                 // The Date column has no null fallback. A DBNull value makes Convert.ToDateTime
                 // throw, which stops the remaining replacements.
                 reStr = reStr.Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"));
                 reStr = reStr.Replace("[部门]", BaseFunc.isNull(dr["DeptName"], "").ToString());
                 reStr = reStr.Replace("[仓库]", BaseFunc.isNull(dr["WareHouse"], "").ToString());
                 reStr = reStr.Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString());
                 reStr = reStr.Replace("[供货商]", BaseFunc.isNull(dr["RelatedOrg"], "").ToString());
                 reStr = reStr.Replace("[物料类别]", BaseFunc.isNull(dr["MaterialGroup"], "").ToString());
                 reStr = reStr.Replace("[物料用途]", BaseFunc.isNull(dr["MaterialUseType"], "").ToString());
                 reStr = reStr.Replace("[进仓单号]", BaseFunc.isNull(dr["InWarehouseBillno"], "").ToString());
                 reStr = reStr.Replace("[物料名称]", BaseFunc.isNull(dr["Material"], "").ToString());
                 reStr = reStr.Replace("[数量]", Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(dr["CurQty"], Decimal.Zero)), 2, MidpointRounding.AwayFromZero).ToString());
                 reStr = reStr.Replace("[单价]", Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(dr["Price"], Decimal.Zero)), 2, MidpointRounding.AwayFromZero).ToString());
                 reStr = reStr.Replace("[税率]", Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(dr["TaxRate"], Decimal.Zero)), 2, MidpointRounding.AwayFromZero).ToString());
                 // ProjectCostType is checked first so that rows without it leave the placeholder
                 // alone without ending the other replacements.
                 if (dr.Table.Columns.Contains("ProjectCostType"))
                 {
                     reStr = reStr.Replace("[费用类型]", BaseFunc.isNull(dr["ProjectCostType"], "").ToString());
                 }
             }
             catch
             {

             }
             // The result still holds any placeholder whose value could not be read.
             return reStr;
         }

         /// <summary>
         /// Builds one "union all" query with a branch for each kind of source record. Every branch
         /// emits the same columns in the same order, as SQL Server requires for a union. Each
         /// branch also adds the GetAccountSelect and GetItemSelect output right after BillID and
         /// applies the OrgID condition ({0}) and the GetFilter fragment ({1}). SourceType and
         /// EntityID are constants per branch, and later code compares SourceType against each
         /// entry's VoucherBizMutiTypeID.
         /// </summary>
         protected override string GetSql()
         {
             StringBuilder sb = new StringBuilder();

             // A separator is written only when something is already in the builder, so the first
             // branch never starts with "union all".
             if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
         // Branch with SourceType 12: one row per bank-side detail line, carrying the bank amount
         // as both taxed and untaxed amount and zero tax. EntityID is 0 and BillID is the bank
         // source ID. The organization comes from the settle account (n), so OrgID also filters
         // through n.OrganizationID.
         sb.AppendLine(string.Format(@"select 12 as SourceType, '' as  BillNO,year(a.bankdate)*100+MOnth(a.bankdate) as YearPeriod, a.bankdate as Date
 ,a.bankdate as RecDate
,o.Name as OrgName,'' as BuildName
                ,o.ID as OrganizationID,'' as Customer,'' as CustomerID,'' as TollItem,e.Name as SysUser,
                '' as InvoiceNumber,'' as TransNo
                ,0 as TollItemID,a.bankAmount as Amount,0 as TaxRate,0 as TaxAmount,a.bankAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,a.bankAmount as ActualAmount
                ,a.SettleTypeID as SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,'' as TollItemNumber,0 as HouseID,'' as House,0 as CommunityID,0 as BuildID,'' as CommunityName,'' as CommunityNumber
  ,'' as BankTransNo,'' as TollRecTypeID, bankRemark  Description
   ,0 as BlackCustomer,0 as TollGetTypeID,a.bankdate as ShouldTollDate
                ,0 as EntityID,a.sourcebankid as BillID {2} {3}
               -- ,'' as Act3
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

from jzSysCheckDetailBank a
left join jzSysCheckMain b on a.SysCheckMainID=b.id
left join jzSettleAccount n on a.SettleAccountID=n.id
left join jzOrganization  o on n.OrganizationID=o.id
 left join jzSysUser e on b.PreparerID=e.ID
  left join jzSettleType f on a.SettleTypeID=f.ID
   left join jzCustomer cu on 1=2
    left join jzBank bank on n.bankid=bank.id
                where 1=1  {0} {1}
", OrgID > 0 ? string.Format(@"and n.OrganizationID={0}",OrgID):"", GetFilter(3),GetAccountSelect(),GetItemSelect()));

         // Each branch after the first needs this separator.
         if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
         // Branch with SourceType 13: the same bank-side lines but carrying the bank fee instead
         // of the amount. Lines whose fee is zero are left out so they produce no rows.
         sb.AppendLine(string.Format(@"select 13 as SourceType, '' as  BillNO,year(a.bankdate)*100+MOnth(a.bankdate) as YearPeriod, a.bankdate as Date
 ,a.bankdate as RecDate
,o.Name as OrgName,'' as BuildName
                ,o.ID as OrganizationID,'' as Customer,'' as CustomerID,'' as TollItem,e.Name as SysUser,
                '' as InvoiceNumber,'' as TransNo
                ,0 as TollItemID,a.bankFee as Amount,0 as TaxRate,0 as TaxAmount,a.bankFee as NoTaxAmount
                ,cast(0 as money) as Fee
                ,a.bankFee as ActualAmount
                ,a.SettleTypeID as SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,'' as TollItemNumber,0 as HouseID,'' as House,0 as CommunityID,0 as BuildID,'' as CommunityName,'' as CommunityNumber
  ,'' as BankTransNo,'' as TollRecTypeID, bankRemark  Description
   ,0 as BlackCustomer,0 as TollGetTypeID,a.bankdate as ShouldTollDate
                ,0 as EntityID,a.sourcebankid as BillID {2} {3}
               -- ,'' as Act3
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

from jzSysCheckDetailBank a
left join jzSysCheckMain b on a.SysCheckMainID=b.id
left join jzSettleAccount n on a.SettleAccountID=n.id
left join jzOrganization  o on n.OrganizationID=o.id
 left join jzSysUser e on b.PreparerID=e.ID
  left join jzSettleType f on a.SettleTypeID=f.ID
  left join jzCustomer cu on 1=2
    left join jzBank bank on n.bankid=bank.id
                where 1=1 and bankFee<>0 {0} {1}
", OrgID > 0 ? string.Format(@"and n.OrganizationID={0}", OrgID) : "", GetFilter(3), GetAccountSelect(), GetItemSelect()));
             // Separator before the cash journal branch.
             if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
             // Branch with SourceType 14 over cash journals (EntityID 424). Subquery d stacks the
             // general, meter and temporary charge lines of each journal, so one journal yields a
             // row per charge line. YearPeriod is year*100+month, so a March date in year Y gives
             // Y*100+3. A line whose due month lies after the receipt month counts as pre-received
             // (PreRec columns). Otherwise it counts as current (CurRec columns), which are split
             // into base and late fee. Tax is taken out of a tax-inclusive amount: a base of 106
             // at rate 6 gives 106*0.06/1.06 = 6.00 tax and 100.00 untaxed. The organization comes
             // from the customer.
             sb.AppendLine(string.Format(@"select 14 as SourceType, a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date
 ,a.ReceDate as RecDate
,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,cu.Name as Customer,cu.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.Amount as Amount,d.TaxRate as TaxRate,d.TaxAmount as TaxAmount,d.Amount-d.TaxAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,d.Amount as ActualAmount
                ,a.SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
  ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
            ,case when cu.IsBlack=1 then 1 else 0 end as BlackCustomer,d.TollGetTypeID as TollGetTypeID,d.ShouldTollDate
                ,424 as EntityID,a.ID as BillID {2} {3}
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as PreRecAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as PreRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PreRecNoTaxAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as CurRecAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as CurRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as CurRecNoTaxAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.LateFee else 0 end as CurRecBaseAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecBaseTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then (d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecBaseNoTaxAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee else 0 end as CurRecLateFeeAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecLateFeeTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee -Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecLateFeeNoTaxAmount

                from jzCashJnl a left join (
                    select  cashJnlID,HouseID,a.Amount,b.TaxRate,a.TaxAmount,TollItemID,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID from jzCashJnlGeneralTollItem  a left join jzGeneralToll b on a.GeneralTollID=b.ID  -- where b.TollGetTypeID<4
                    union all
                    select CashjnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID  from jzCashJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
                    union all
                    select CashJnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,0 as TollGetTypeID from jzcashJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
                ) d on a.ID=d.CashJnlID 
                              left join jzHouse h on d.HouseID=h.Id
                              left join jzCustomer cu on a.CustomerID=cu.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on cu.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType f on a.SettleTypeID=f.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                                left join jzBank bank on n.bankid=bank.id
    left join jzTollRecType y on a.TollRecTypeID=y.id
                where 1=1  {0} {1}
", OrgID > 0 ? string.Format(@"and cu.OrganizationID={0}", OrgID) : "", GetFilter(0), GetAccountSelect(), GetItemSelect()));
             // Separator before the prepayment branch.
             if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
             // Branch over prepayment journals (EntityID 746). It also uses SourceType 14, so
             // entries configured for 14 apply to both cash and prepayment rows. When a journal
             // has no detail line, isnull falls back to the header amount, tax rate and tax
             // amount, and TollItemID becomes 0. All PreRec and CurRec columns are zero here.
             sb.AppendLine(string.Format(@"select 14 as SourceType,a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date
 ,a.ReceDate as RecDate
,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,cu.Name as Customer,cu.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,isnull(d.Amount,a.Amount) as Amount,isnull(d.TaxRate,a.TaxRate) as TaxRate,isnull(d.TaxAmount,a.TaxAmount) as TaxAmount,isnull(d.Amount,a.Amount)-isnull(d.TaxAmount,a.TaxAmount) as NoTaxAmount
                ,cast(0 as money) as Fee
                ,isnull(d.Amount,a.Amount) as ActualAmount
                ,a.SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
  ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
    ,case when cu.IsBlack=1 then 1 else 0 end as BlackCustomer,0 as TollGetTypeID,a.Date as ShouldTollDate
                ,746 as EntityID,a.ID as BillID {2} {3}
,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount

,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount

,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount

,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount
                from jzPreJnl a left join jzPrjJnlTollItem  d on a.ID=d.PreJnlID 
                              left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer cu on a.CustomerID=cu.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on cu.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType f on a.SettleTypeID=f.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                                left join jzBank bank on n.bankid=bank.id
    left join jzTollRecType y on a.TollRecTypeID=y.id
                where 1=1  {0} {1}
", OrgID > 0 ? string.Format(@"and cu.OrganizationID={0}", OrgID) : "", GetFilter(1), GetAccountSelect(), GetItemSelect()));
           // Separator before the deposit branch.
           if (sb.Length > 0)
            {
                sb.AppendLine(" union all ");
            }
             // Branch with SourceType 21 over deposit records (EntityID 468). Dates come from
             // ReceivedDate and the settle type from ReceiveSettleTypeID. Each deposit detail line
             // yields a row with zero tax, and its deposit item fills the TollItem columns.
             sb.AppendLine(string.Format(@"select 21 as SourceType,a.BillNO,year(a.ReceivedDate)*100+MOnth(a.ReceivedDate) as YearPeriod, a.ReceivedDate as Date
 ,a.ReceDate as RecDate
,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,cu.Name as Customer,cu.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.Amount as Amount,0 as TaxRate,0 as TaxAmount,d.Amount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,d.Amount as ActualAmount
                ,a.ReceiveSettleTypeID as SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
  ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
   ,case when cu.IsBlack=1 then 1 else 0 end as BlackCustomer,0 as TollGetTypeID,a.ReceivedDate as ShouldTollDate
                ,468 as EntityID,a.ID as BillID {2} {3}
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

                from jzForegift a left join jzForgiftDetail  d on a.ID=d.ForegiftID 
                              left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer cu on a.CustomerID=cu.ID
                              left join jzForegiftItem i on d.ForegiftItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzEmployee e on a.EmployeeID=e.ID
                              left join jzOrganization o on cu.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType f on a.ReceiveSettleTypeID=f.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                                left join jzBank bank on n.bankid=bank.id
                where 1=1 {0} {1}
", OrgID > 0 ? string.Format(@"and cu.OrganizationID={0}", OrgID) : "", GetFilter(2), GetAccountSelect(), GetItemSelect()));
  // Separator before the bank branches that differ only in their extra WHERE condition.
  if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
             // Branch with SourceType 15: bank-side lines whose CheckCode is an empty string.
             // CheckCode and the flags in the next branches are unqualified, so they must resolve
             // to a single joined table.
             sb.AppendLine(string.Format(@"select 15 as SourceType, '' as  BillNO,year(a.bankdate)*100+MOnth(a.bankdate) as YearPeriod, a.bankdate as Date
 ,a.bankdate as RecDate
,o.Name as OrgName,'' as BuildName
                ,o.ID as OrganizationID,'' as Customer,'' as CustomerID,'' as TollItem,e.Name as SysUser,
                '' as InvoiceNumber,'' as TransNo
                ,0 as TollItemID,a.bankAmount as Amount,0 as TaxRate,0 as TaxAmount,a.bankAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,a.bankAmount as ActualAmount
                ,a.SettleTypeID as SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,'' as TollItemNumber,0 as HouseID,'' as House,0 as CommunityID,0 as BuildID,'' as CommunityName,'' as CommunityNumber
  ,'' as BankTransNo,'' as TollRecTypeID, bankRemark  Description
   ,0 as BlackCustomer,0 as TollGetTypeID,a.bankdate as ShouldTollDate
                ,0 as EntityID,a.sourcebankid as BillID {2} {3}
               -- ,'' as Act3
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

from jzSysCheckDetailBank a
left join jzSysCheckMain b on a.SysCheckMainID=b.id
left join jzSettleAccount n on a.SettleAccountID=n.id
left join jzOrganization  o on n.OrganizationID=o.id
 left join jzSysUser e on b.PreparerID=e.ID
  left join jzSettleType f on a.SettleTypeID=f.ID
  left join jzCustomer cu on 1=2
    left join jzBank bank on n.bankid=bank.id
                where 1=1 and CheckCode='' {0} {1}
", OrgID > 0 ? string.Format(@"and n.OrganizationID={0}", OrgID) : "", GetFilter(3), GetAccountSelect(), GetItemSelect()));
          // Separator before the SourceType 16 branch.
          if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }

          // Branch with SourceType 16: bank-side lines with a non-empty CheckCode and LastData=1.
          sb.AppendLine(string.Format(@"select 16 as SourceType,'' as  BillNO,year(a.bankdate)*100+MOnth(a.bankdate) as YearPeriod, a.bankdate as Date
 ,a.bankdate as RecDate
,o.Name as OrgName,'' as BuildName
                ,o.ID as OrganizationID,'' as Customer,'' as CustomerID,'' as TollItem,e.Name as SysUser,
                '' as InvoiceNumber,'' as TransNo
                ,0 as TollItemID,a.bankAmount as Amount,0 as TaxRate,0 as TaxAmount,a.bankAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,a.bankAmount as ActualAmount
                ,a.SettleTypeID as SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,'' as TollItemNumber,0 as HouseID,'' as House,0 as CommunityID,0 as BuildID,'' as CommunityName,'' as CommunityNumber
  ,'' as BankTransNo,'' as TollRecTypeID, bankRemark  Description
   ,0 as BlackCustomer,0 as TollGetTypeID,a.bankdate as ShouldTollDate
                ,0 as EntityID,a.sourcebankid as BillID {2} {3}
               -- ,'' as Act3
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

from jzSysCheckDetailBank a
left join jzSysCheckMain b on a.SysCheckMainID=b.id
left join jzSettleAccount n on a.SettleAccountID=n.id
left join jzOrganization  o on n.OrganizationID=o.id
 left join jzSysUser e on b.PreparerID=e.ID
  left join jzSettleType f on a.SettleTypeID=f.ID
  left join jzCustomer cu on 1=2
    left join jzBank bank on n.bankid=bank.id
                where 1=1 and  CheckCode<>'' and LastData=1 {0} {1}
", OrgID > 0 ? string.Format(@"and n.OrganizationID={0}", OrgID) : "", GetFilter(3), GetAccountSelect(), GetItemSelect()));
         // Separator before the SourceType 17 branch.
         if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
             // Branch with SourceType 17: bank-side lines flagged isSendOther=1.
             sb.AppendLine(string.Format(@"select 17 as SourceType,'' as  BillNO,year(a.bankdate)*100+MOnth(a.bankdate) as YearPeriod, a.bankdate as Date
 ,a.bankdate as RecDate
,o.Name as OrgName,'' as BuildName
                ,o.ID as OrganizationID,'' as Customer,'' as CustomerID,'' as TollItem,e.Name as SysUser,
                '' as InvoiceNumber,'' as TransNo
                ,0 as TollItemID,a.bankAmount as Amount,0 as TaxRate,0 as TaxAmount,a.bankAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,a.bankAmount as ActualAmount
                ,a.SettleTypeID as SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,'' as TollItemNumber,0 as HouseID,'' as House,0 as CommunityID,0 as BuildID,'' as CommunityName,'' as CommunityNumber
  ,'' as BankTransNo,'' as TollRecTypeID, bankRemark  Description
   ,0 as BlackCustomer,0 as TollGetTypeID,a.bankdate as ShouldTollDate
                ,0 as EntityID,a.sourcebankid as BillID {2} {3}
               -- ,'' as Act3
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

from jzSysCheckDetailBank a
left join jzSysCheckMain b on a.SysCheckMainID=b.id
left join jzSettleAccount n on a.SettleAccountID=n.id
left join jzOrganization  o on n.OrganizationID=o.id
 left join jzSysUser e on b.PreparerID=e.ID
  left join jzSettleType f on a.SettleTypeID=f.ID
  left join jzCustomer cu on 1=2
    left join jzBank bank on n.bankid=bank.id
                where 1=1  and isSendOther=1 {0} {1}
", OrgID > 0 ? string.Format(@"and n.OrganizationID={0}", OrgID) : "", GetFilter(3), GetAccountSelect(), GetItemSelect()));
             // Separator before the system-side branch.
             if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
             // Branch with SourceType 19 over system-side detail lines whose SysRemark equals a
             // fixed text, using sysDate and checkAmount. The settle account is joined on 1=2, so
             // SettleAccountID is 0 and the bank join finds nothing. Organization and the OrgID
             // filter use the line's own OrganizationID.
             sb.AppendLine(string.Format(@"select 19 as SourceType,'' as  BillNO,year(a.sysDate)*100+MOnth(a.sysDate) as YearPeriod, a.sysDate as Date
 ,a.sysDate as RecDate
,o.Name as OrgName,'' as BuildName
                ,o.ID as OrganizationID,'' as Customer,'' as CustomerID,'' as TollItem,e.Name as SysUser,
                '' as InvoiceNumber,'' as TransNo
                ,0 as TollItemID,a.checkAmount as Amount,0 as TaxRate,0 as TaxAmount,a.checkAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,a.checkAmount as ActualAmount
                ,a.SettleTypeID as SettleTypeID,f.Name as SettleType,0 as SettleAccountID ,'' as SettleAccount
                ,'' as TollItemNumber,0 as HouseID,'' as House,0 as CommunityID,0 as BuildID,'' as CommunityName,'' as CommunityNumber
  ,'' as BankTransNo,'' as TollRecTypeID, SysRemark  Description
   ,0 as BlackCustomer,0 as TollGetTypeID,a.sysDate as ShouldTollDate
                ,0 as EntityID,a.sourcesysid as BillID {2} {3}
               -- ,'' as Act3
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

from jzSysCheckDetailSys a
left join jzSysCheckMain b on a.SysCheckMainID=b.id
left join jzSettleAccount n on 1=2
left join jzOrganization  o on a.OrganizationID=o.id
 left join jzSysUser e on b.PreparerID=e.ID
  left join jzSettleType f on a.SettleTypeID=f.ID
  left join jzCustomer cu on 1=2
    left join jzBank bank on n.bankid=bank.id
                where 1=1  and SysRemark='接收核对' {0} {1}
", OrgID > 0 ? string.Format(@"and a.OrganizationID={0}", OrgID) : "", GetFilter(3), GetAccountSelect(), GetItemSelect()));
             // Separator before the last branch.
             if (sb.Length > 0)
             {
                 sb.AppendLine(" union all ");
             }
             // Branch with SourceType 20: bank-side lines flagged isChongGong=1, with the amount
             // negated in Amount, NoTaxAmount and ActualAmount. A bank amount of 250 therefore
             // reaches the voucher as -250.
             sb.AppendLine(string.Format(@"select 20 as SourceType,'' as  BillNO,year(a.bankdate)*100+MOnth(a.bankdate) as YearPeriod, a.bankdate as Date
 ,a.bankdate as RecDate
,o.Name as OrgName,'' as BuildName
                ,o.ID as OrganizationID,'' as Customer,'' as CustomerID,'' as TollItem,e.Name as SysUser,
                '' as InvoiceNumber,'' as TransNo
                ,0 as TollItemID,-a.bankAmount as Amount,0 as TaxRate,0 as TaxAmount,-a.bankAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,-a.bankAmount as ActualAmount
                ,a.SettleTypeID as SettleTypeID,f.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,'' as TollItemNumber,0 as HouseID,'' as House,0 as CommunityID,0 as BuildID,'' as CommunityName,'' as CommunityNumber
  ,'' as BankTransNo,'' as TollRecTypeID, bankRemark  Description
   ,0 as BlackCustomer,0 as TollGetTypeID,a.bankdate as ShouldTollDate
                ,0 as EntityID,a.sourcebankid as BillID  {2} {3}
               -- ,'' as Act3
                ,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount
,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount
,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount

from jzSysCheckDetailBank a
left join jzSysCheckMain b on a.SysCheckMainID=b.id
left join jzSettleAccount n on a.SettleAccountID=n.id
left join jzOrganization  o on n.OrganizationID=o.id
 left join jzSysUser e on b.PreparerID=e.ID
  left join jzSettleType f on a.SettleTypeID=f.ID
  left join jzCustomer cu on 1=2
    left join jzBank bank on n.bankid=bank.id
                where 1=1 and isChongGong=1  {0} {1}
",  OrgID > 0 ? string.Format(@"and n.OrganizationID={0}", OrgID) : "", GetFilter(3), GetAccountSelect(), GetItemSelect()));

             // The builder ends with a line break after the last branch.
             return sb.ToString();
         }

         /// <summary>
         /// Always 0 here. Being virtual lets a subclass supply another value.
         /// </summary>
         protected virtual int GetInOutType()
         {
             return 0;
         }

         /// <summary>
         /// Splits the query result into vouchers. GetTotalKey (in the base class) returns a
         /// grouping key for a row and, through the ref argument, a DataTable.Select filter
         /// matching all rows of that group. The first row of each new key triggers one Select and
         /// one voucher, and later rows with the same key are skipped. A group that yields a null
         /// voucher adds nothing to the list.
         /// </summary>
         public override List<VoucherBill> GetVoucher(DataTable dt, DataSet dsAct, DataSet dsItem)
         {
             
             try
             {
                 Hashtable htGroups = new Hashtable();

                 List<VoucherBill> lstVoucher = new List<VoucherBill>();

                 // Reused across rows. GetTotalKey overwrites it before each use.
                 string sFilter = "";
                 foreach (DataRow drTmp in dt.Rows)
                 {

                     string sKey = GetTotalKey(drTmp, ref sFilter);
                     if (!htGroups.ContainsKey(sKey))
                     {
                         // The key is recorded before Select runs, so a group that matches no rows
                         // or yields no voucher is still not tried again.
                         htGroups[sKey] = sFilter;
                         DataRow[] drs = dt.Select(sFilter);
                         if (drs.Length == 0)
                         {
                             // An empty match is skipped, since GetVoucher(DataRow[]) reads drs[0]
                             // without checking the length.
                             continue;
                         }
                         VoucherBill voucher = GetVoucher(drs, dsAct, dsItem);
                         if (voucher != null)
                             lstVoucher.Add(voucher);
                     }
                 }
                 // Vouchers come out in the order their groups first appear in dt.
                 return lstVoucher;
             }
             catch (Exception ex)
             {
                 // Any failure is written to the log and then raised again as a plain Exception
                 // carrying the message and stack trace as text. The original exception type is
                 // not kept.
                 log.Write(string.Format("执行GetVoucher(DataTable dt,DataSet dsAct,DataSet dsItem)方法出错：{0}\n\r{1}",
                    ex.Message, ex.StackTrace));
                 throw new Exception(string.Format("执行GetVoucher(DataTable dt,DataSet dsAct,DataSet dsItem)方法出错：{0}\n\r{1}",
                    ex.Message, ex.StackTrace));
             }
         }

         /// <summary>
         /// Loads the base-data account mappings, with one query per account type in
         /// eolBaseDataAct. Each query maps bill IDs to accounts for this organization and its
         /// ancestors. The organization itself is given level 100, and each ancestor takes
         /// ParentLevel from the hierarchy table. Ordering by level descending puts higher levels
         /// first, and in SQL Server rows with no matching organization get a null level and sort
         /// last. Each result table is named "act" plus the type's primary key.
         /// </summary>
         protected override DataSet GetBaseDataAccount(DataTable dt)
         {
             // With no account types configured, null is returned instead of an empty DataSet.
             if (eolBaseDataAct.Count == 0)
             {
                 return null;
             }
             DataSet rtnDs = new DataSet();
             NativeQueryCommand cmd = new NativeQueryCommand();

             List<NativeQueryCommand> lst = new List<NativeQueryCommand>();
             foreach (EntityObject eo in eolBaseDataAct)
             {
                 cmd = new NativeQueryCommand();
                 // Placeholders: {0} is the mapping ID, {1} the account type key, {2} the bill IDs
                 // from GetActBillIDs for this mapping, {3} the organization ID, which is used
                 // twice.
                 cmd.CommandText = string.Format(@"select h.Level,BillID,Account,VoucherItemRuleID from jzBaseDataActMapData 
                a left join (
	                select {3} as OrgID,100 as Level 
	                union
	                select ParentID as OrgID,Level=ParentLevel from jzOrganization_hiberarchy where ChildID ={3}
                ) h on a.OrganizationID=h.OrgID
                where BaseDataAccountMapID={0} and BaseDataActTypeID={1} and a.BillID in ({2}) --and h.OrgID>0
                order by h.Level desc
", eo.GetProperty("BaseDataAccountMapID"), eo.PrimaryKeyValue, GetActBillIDs(dt, Convert.ToInt32(eo.GetProperty("BaseDataAccountMapID"))), OrgID);
                 cmd.DataTableName = "act" + (eo.PrimaryKeyValue).ToString();
                 lst.Add(cmd);
             }
             // All the queued queries run through the object context in one call.
             return objContext.GetDataSetFromDataStore(lst);
         }

         /// <summary>
         /// Builds a single voucher from one group of rows. Date, period and organization come from
         /// drs[0], so the array must not be empty. Each entry template is then tried against every
         /// row, and rows that pass the business type, source type, filter and once-per-bill checks
         /// go to GetEntry. The voucher is returned only when at least one entry was produced.
         /// Otherwise the result is null.
         /// </summary>
         public virtual VoucherBill GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)
         {

             try
             {
                 VoucherBill voucher = new VoucherBill();

                 // DateTime.Now is kept as the voucher date only when PeridFromCheckDate is set
                 // and CheckDate is null, unless the row date is later.
                 DateTime dt = DateTime.Now;
                 // The default period is the row's YearPeriod (year*100+month).
                 int currPeriod = Convert.ToInt32(drs[0]["YearPeriod"]);
                 if (PeridFromCheckDate)
                 {
                     if (drs[0]["CheckDate"] != DBNull.Value)
                     {
                         dt = Convert.ToDateTime(drs[0]["CheckDate"]);
                     }
                     // Formats the year and a two-digit month and parses the result, so month 3 of
                     // year Y gives Y*100+3, the same scale as YearPeriod.
                     currPeriod = Convert.ToInt32(string.Format("{0}{1:00}", dt.Year, dt.Month));
                     // The voucher never gets a date before the source row. A check date earlier
                     // than the row date is replaced by the row date, and the row's own period is
                     // used with it.
                     if (dt < Convert.ToDateTime(drs[0]["Date"]))
                     {
                         dt = Convert.ToDateTime(drs[0]["Date"]);
                         currPeriod = Convert.ToInt32(drs[0]["YearPeriod"]);
                     }
                 }
                 else
                 {
                     dt = Convert.ToDateTime(drs[0]["Date"]);
                 }

                 // Voucher type, company number and the help-item switch come from the template.
                 // The company number may be replaced below.
                 voucher.VoucherType = eoTemplate.GetProperty("VoucherType").ToString();
                 voucher.CompanyNum = eoTemplate.GetProperty("CompanyNum").ToString();
                 voucher.Date = dt;
                 voucher.IsHelpItem = (bool)eoTemplate.GetProperty("isHelpItem");
                 // HtEntry indexes the entries by aggregation key so GetEntry can add into an
                 // existing entry. Entrys keeps them in creation order.
                 voucher.HtEntry = new Hashtable();
                 voucher.Entrys = new List<VoucherEntry>();

                 // A row whose organization ID is 0 (possible through the left joins) falls back
                 // to this instance's OrgID.
                 voucher.OrgID = Convert.ToInt32(drs[0]["OrganizationID"]) == 0 ? OrgID : Convert.ToInt32(drs[0]["OrganizationID"]);
                 voucher.EntityID = EntityID;

                 voucher.Year = voucher.Date.Year;
                 voucher.Period = currPeriod;

                 // Each voucher gets a fresh GUID reference number, written as 32 hex digits with
                 // the dashes removed.
                 string sRefNo = System.Guid.NewGuid().ToString().Replace("-", "");
                 voucher.RefNo = sRefNo;

                 // The per-organization company list is read only when the data entity with this
                 // ID exists. Otherwise the list stays empty and the template's company number is
                 // kept.
                 DataEntity deCompany = new DataEntityFactory(objContext).FindObject(2274564);
                 EntityObjectList eolCompany = new EntityObjectList();
                 if (deCompany != null)
                 {
                    eolCompany= eoTemplate.GetChildEntityObjects(2274564);
                 }
                 if (eolCompany.Count > 0)
                 {
                     // The first company row for the voucher's organization with a non-empty
                     // OrgCode overrides the company number, and its AccountNumber is used when
                     // the column exists.
                     EntityObject eoCompany = eolCompany.FindFirst("OrganizationID={0} and OrgCode!=''", voucher.OrgID);
                     if (eoCompany != null)
                     {
                         voucher.CompanyNum = eoCompany.GetProperty("OrgCode").ToString();
                         if (eoCompany.EntityMap.GetDataEntityCol("AccountNumber") != null)
                         {
                             voucher.AccountNumber = eoCompany.GetProperty("AccountNumber").ToString();
                         }
                     }
                 }


                 // Creator, poster and checker come from the user row of the current user. Failing
                 // that, the first user row is used. With no user rows at all, the template's
                 // DefUser column is used when present, and poster and checker are blank.
                 EntityObject eoUser = eolUser.FindFirst("SysUserID={0}", objContext.UserID);
                 if (eoUser == null && eolUser.Count > 0)
                 {
                     eoUser = eolUser[0];
                 }
                  if(eoUser!=null)
                 {
                  
                     voucher.Creater = eoUser.GetProperty("Creater").ToString();
                     voucher.Poster = eoUser.GetProperty("Poster").ToString();
                     voucher.Checker = eoUser.GetProperty("Checker").ToString();
                 }
                 else if (eoTemplate.EntityMap.GetDataEntityCol("DefUser") != null)
                 {
                     voucher.Creater = eoTemplate.GetProperty("DefUser").ToString();
                     voucher.Poster = "";
                     voucher.Checker = "";
                 }

                 // These two values are declared outside the loops. When a column is missing, the
                 // value from the previous row stays in effect.
                 int iBizType = 0;
                 int iBizMutiType = 0;

                 // GetEntryFilter fills the entry filter dictionaries read below, so it must run
                 // before the loop.
                 GetEntryFilter();
                 // The outer loop runs over entry templates, so one row can feed several entries,
                 // once for each template it passes.
                 foreach(  EntityObject eoEntry in eolVoucherEntry)
                 {

                     foreach (DataRow dr in drs)
                     {
                         // BizTypeID is used only when the column exists. The branches in GetSql
                         // do not produce it, so the type check below is skipped when the value is
                         // 0.
                         if (dr.Table.Columns.Contains("BizTypeID"))
                         {
                             iBizType = Convert.ToInt32(dr["BizTypeID"]);
                         }
                         if (dr.Table.Columns.Contains("SourceType"))
                         {
                             iBizMutiType = Convert.ToInt32(dr["SourceType"]);
                         }

                         if (iBizType > 0 && (int)eoEntry.GetProperty("VoucherBizTypeID") != iBizType)
                         {
                             continue;
                         }
                         // The entry's VoucherBizMutiTypeID must equal the row's SourceType, so an
                         // entry configured for 13 only ever receives bank fee rows.
                         if ((int)eoEntry.GetProperty("VoucherBizMutiTypeID") != iBizMutiType)
                         {
                             continue;
                         }
                         // Filters apply only when the entry has a VoucherEntryFilterID column
                         // with a positive value.
                         if (eoEntry.EntityMap.GetDataEntityCol("VoucherEntryFilterID") != null && (int)eoEntry.GetProperty("VoucherEntryFilterID") > 0)
                         {
                             if (dicEntryFilter != null && dicEntryFilter.ContainsKey((int)eoEntry.GetProperty("VoucherEntryFilterID")))
                             {
                                 // The filter's key pair holds the column name and an include
                                 // flag, and its value holds the listed IDs. A filter on
                                 // SettleTypeID with the flag set and IDs 3 and 5 drops a row
                                 // whose SettleTypeID is 4. With the flag cleared, that filter
                                 // drops rows whose value is 3 or 5.
                                 KeyValuePair<KeyValuePair<string, bool>, List<int>> kpFitler = dicEntryFilter[(int)eoEntry.GetProperty("VoucherEntryFilterID")];
                                 // A filter whose column is not in the row table is ignored, and
                                 // the row passes.
                                 if(dr.Table.Columns.Contains(kpFitler.Key.Key))
                                 {
                                 int iFilterValue = Convert.ToInt32(dr[kpFitler.Key.Key]);
                                 if (kpFitler.Key.Value)
                                 {
                                     if (!kpFitler.Value.Contains(iFilterValue))
                                     {
                                         continue;
                                     }
                                 }
                                 else
                                 {
                                     if (kpFitler.Value.Contains(iFilterValue))
                                     {
                                         continue;
                                     }
                                 }
                                 }
                             }
                             // Field filters are combined with AND. The first one that fails drops
                             // the row, and filters on fields missing from the table are ignored.
                             if (DicEntryFieldFilter != null && DicEntryFieldFilter.ContainsKey((int)eoEntry.GetProperty("VoucherEntryFilterID")))
                             {
                                 List<VoucherFieldFilter> lstField = DicEntryFieldFilter[(int)eoEntry.GetProperty("VoucherEntryFilterID")];

                                 bool check = true;
                                 foreach (VoucherFieldFilter eoFFilter in lstField)
                                 {
                                     if (dr.Table.Columns.Contains(eoFFilter.FieldName) && !CheckFieldFilter(dr, eoFFilter))
                                     {
                                         check = false;
                                         break;
                                     }
                                 }
                                 if (!check)
                                 {
                                     continue;
                                 }
                             }

                         }
                         // When the entry's amount type is marked isByBill, each combination of
                         // EntityID, BillID, amount type and debit/credit side is counted once.
                         // This stops a bill spread over several detail rows from being added
                         // several times. lstDistinctBills is not cleared here, so a combination
                         // already used by this instance is also skipped in later vouchers.
                         if (eoEntry.GetRelatedObject("VoucherBizTypeAmountID").EntityMap.GetDataEntityCol("isByBill") != null && (bool)eoEntry.GetRelatedObject("VoucherBizTypeAmountID").GetProperty("isByBill"))
                         {
                             if (lstDistinctBills.Contains(string.Format("{0}_{1}_{2}_{3}", dr["EntityID"], dr["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC"))))
                             {
                                 continue;
                             }
                             lstDistinctBills.Add(string.Format("{0}_{1}_{2}_{3}", dr["EntityID"], dr["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC")));
                         }

                         // GetEntry may add nothing, for example when the amount is zero. The bill
                         // is still recorded on the voucher below.
                         GetEntry(dr, dsAct, dsItem, eoEntry, voucher);
                         int iBillID = Convert.ToInt32(dr["BillID"]);
                         // When this instance has no single EntityID, rows come from several
                         // sources. Their bill IDs are then kept per row EntityID, without
                         // duplicates, in lsBills.
                         if (EntityID == 0)
                         {
                             int iEntityID = Convert.ToInt32(dr["EntityID"]);
                             if (voucher.lsBills.ContainsKey(iEntityID))
                             {
                                 List<int> bills = voucher.lsBills[iEntityID];
                                 if (!bills.Contains(iBillID))
                                 {
                                     bills.Add(iBillID);
                                 }
                             }
                             else
                             {
                                 List<int> bills = new List<int>();
                                 bills.Add(iBillID);
                                 voucher.lsBills.Add(iEntityID, bills);
                             }
                         }
                         // ListBills collects every bill ID that passed the checks, without
                         // duplicates and regardless of entity.
                         if (!voucher.ListBills.Contains(iBillID))
                         {
                             voucher.ListBills.Add(iBillID);
                         }

                     }
                 }

                 // CheckEntrys runs only on a voucher that has entries. A voucher without entries
                 // is dropped by returning null.
                 if (voucher.Entrys.Count > 0)
                 {
                     CheckEntrys(voucher);

                     return voucher;
                 }

                 return null;
             }
             catch (Exception ex)
             {
                 // Logs the failure and raises it again in the same form as GetVoucher(DataTable).
                 log.Write(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}",
                    ex.Message, ex.StackTrace));
                 throw new Exception(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}",
                     ex.Message, ex.StackTrace));
             }
         }

         /// <summary>
         /// Turns one row into an amount on a voucher entry. It works out the abstract, account,
         /// side, help items and amount, then adds the amount into an existing entry with the same
         /// aggregation key or creates a new entry. In help-item mode, rows that share abstract,
         /// side, account, currency, rate and sign form one entry, and their help item key splits
         /// the amounts inside it. Otherwise the help item key is part of the entry key itself.
         /// </summary>
         protected virtual void GetEntry(DataRow dr, DataSet dsAct, DataSet dsItem, EntityObject eoEntry, VoucherBill voucher)
         {
             string sAbstract = GetAbstract(eoEntry, dr);

             int iActID = 0;
             // GetAccount also returns the account's ID through iActID, and GetItems needs that
             // ID.
             string sAccount = GetAccount(eoEntry, dsAct, dr,ref iActID);

             int iDC = (int)eoEntry.GetProperty("DC");

             if (IsCancel)
             {
                 // A cancelling voucher swaps the side: DC 0 becomes 1, and 1 becomes 0.
                 iDC = (iDC + 1) % 2;
             }
             string sActItemKey = "";
             // GetItems also returns, through the ref argument, the key that identifies this row's
             // help item combination.
             List<VoucherItem> lstVItems = GetItems(eoEntry, dr, dsAct, dsItem,iActID, ref sActItemKey);

             decimal amountFor = GetAmount(eoEntry, dr);
             // Zero amounts are dropped here, after the abstract, account and items have already
             // been computed.
             if (amountFor == Decimal.Zero)
             {
                 return;
             }
             decimal amount = amountFor;
             string sCurrency = Currency;
             decimal dcExchangeRate = 1;
            // Foreign currency applies only when isCurrency is set and CurrencyID is above 1. The
            // local amount is the foreign amount times the row's exchange rate, rounded to two
            // places away from zero: 100 at a rate of 7.1234 gives 712.34. A null rate counts as
            // 0. The currency name comes from eolCurrency when found, otherwise Currency is kept.
            if (isCurrency&&Convert.ToInt32(dr["CurrencyID"])>1)
             {
                 dcExchangeRate = Convert.ToDecimal(BaseFunc.isNull(dr["ExchangeRate"], 0));
                 amount = Math.Round(amountFor * dcExchangeRate, 2, MidpointRounding.AwayFromZero);
                 EntityObject eoTmp = eolCurrency.FindFirst("CurrencyID={0}", Convert.ToInt32(dr["CurrencyID"]));
                 if (eoTmp != null)
                 {
                     sCurrency = eoTmp.GetProperty("Currency").ToString();
                 }
             }
             // The sign is part of both aggregation keys, so +50 and -20 on the same account stay
             // two entries instead of netting to 30.
             int isNegative = 0;
             if (amount < 0)
             {
                 isNegative = 1;
             }
             string sHelpItemKey = "";
             if (voucher.IsHelpItem)
             {

                 // Help-item mode key: abstract (trailing spaces trimmed), side, account
                 // (trimmed), currency, rate and sign.
                 sHelpItemKey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}", sAbstract.TrimEnd(), iDC, sAccount.Trim(), sCurrency, dcExchangeRate, isNegative);
                 //第一维度金额合计
                 if (voucher.HtEntry.ContainsKey(sHelpItemKey))
                 {
                     VoucherEntry ve = voucher.HtEntry[sHelpItemKey] as VoucherEntry;
                     // Both the local and the foreign totals grow. The help item under sActItemKey
                     // grows by the local amount only.
                     ve.Amount += amount;
                     ve.AmountFor += amountFor;


                     //第二维度金额合计
                     if (ve.HtHelpitem.ContainsKey(sActItemKey))
                     {
                         (ve.HtHelpitem[sActItemKey] as VoucherHelpItem).Amount += amount;
                     }
                     else
                     {
                         // The first row of a new help item combination sets its bill number,
                         // abstract, date and items. Later rows with the same key only add to its
                         // amount.
                         VoucherHelpItem voucherItem = new VoucherHelpItem();
                         ve.HtHelpitem[sActItemKey] = voucherItem;

                         voucherItem.Amount = amount;
                         voucherItem.BillNo = dr.Table.Columns.Contains("BillNO") ? dr["BillNO"].ToString() : "";
                         voucherItem.Abstract = sAbstract;
                         voucherItem.Date = Convert.ToDateTime(dr["Date"]);
                         // The voucher date is raised to the latest row date that starts a help
                         // item.
                         if (voucherItem.Date > voucher.Date)
                         {
                             voucher.Date = voucherItem.Date;
                         }
                         voucherItem.VoucherItems = lstVItems;
                         ve.HelpItems.Add(voucherItem);
                     }
                 }
                 else
                 {
                     // The first row with this key creates the entry and registers it in both
                     // Entrys and HtEntry, so later rows find it.
                     VoucherEntry ve = new VoucherEntry();
                     voucher.Entrys.Add(ve);
                     voucher.HtEntry[sHelpItemKey] = ve;


                     ve.Amount = amount;
                     ve.AmountFor = amountFor;
                     ve.DC = iDC;
                     ve.Abstract = sAbstract;
                     ve.Account = sAccount;
                     ve.HelpItems = new List<VoucherHelpItem>();
                     ve.Currency = sCurrency;
                     ve.ExchangeRate = dcExchangeRate;
                     VoucherHelpItem voucherItem = new VoucherHelpItem();
                     ve.HtHelpitem[sActItemKey] = voucherItem;
                     voucherItem.Amount = amount;
                     voucherItem.BillNo = dr.Table.Columns.Contains("BillNO") ? dr["BillNO"].ToString() : "";
                     voucherItem.Abstract = sAbstract;
                     voucherItem.Date = Convert.ToDateTime(dr["Date"]);
                     if (voucherItem.Date > voucher.Date)
                     {
                         voucher.Date = voucherItem.Date;
                     }
                     voucherItem.VoucherItems = lstVItems;
                     ve.HelpItems.Add(voucherItem);
                 }
             }
             else
             {
                 //第一维度
                 string sItemKey;
                 // Entries whose multi type is 12 get a new GUID as their key, so each bank amount
                 // row becomes its own entry and is never merged.
                 if (Convert.ToInt32(eoEntry.GetProperty("VoucherBizMutiTypeID")) == 12)
                 {
                     Guid gd= System.Guid.NewGuid();
                     sItemKey = gd.ToString();
                 }
                 else
                 {
                     // Without help items, the help item key is part of the entry key. Rows with
                     // different item combinations therefore become separate entries.
                     sItemKey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", sAbstract, iDC, sAccount, sActItemKey, sCurrency, dcExchangeRate, isNegative);
                 }
                 if (voucher.HtEntry.ContainsKey(sItemKey))
                 {
                     VoucherEntry ve = voucher.HtEntry[sItemKey] as VoucherEntry;
                     // Existing entries only add up amounts. The items, abstract and rate of the
                     // first row are kept.
                     ve.Amount = ve.Amount + amount;
                     ve.AmountFor = ve.AmountFor + amountFor;
                 }
                 else
                 {
                     VoucherEntry ve = new VoucherEntry();
                     voucher.Entrys.Add(ve);
                     voucher.HtEntry[sItemKey] = ve;
                     ve.Amount = amount;
                     ve.AmountFor = amountFor;
                     ve.Abstract = sAbstract;
                     ve.DC = iDC;
                     ve.Account = sAccount;
                     // In this mode the items go on the entry itself, and the voucher date is not
                     // changed.
                     ve.VoucherItems = lstVItems;
                     ve.Currency = sCurrency;
                     ve.ExchangeRate = dcExchangeRate;
                 }
             }
         }
    }
}
