/*
 * Builds the SQL that reads receipt bills for voucher generation, and maps the entities a voucher
 * template can refer to onto query aliases, columns and tables. SetRelatedEntityHeader fills three
 * parallel dictionaries keyed by entity ID. GetSqls emits one statement per selected bill type:
 * 424 cash journal, 425 bank journal, 746, 468 and 993. Each statement reads only bills with
 * isTrans=0 and shares one wide column layout, taking account columns from GetAccountSelect and
 * late-fee tax formulas from GetLateFeeTax. GetSql is an older single union-all form over three of
 * those types. After rows load, GetPoundage recomputes each row's fee and lowers ActualAmount by
 * it.
 */
namespace Jallevex.ExtendPort.Data.VoucherData
{
    using Jallevex.Core;
    using Jallevex.BusinessObject;
    using System.Collections.Generic;
    using System.Collections;
    using System;
    using System.Text;
    using System.Data;

    /// <summary>
    /// 收款单凭证
    /// </summary>
    internal class ReciveTollVoucher : TollVoucher
    {
        private Dictionary<int, string> dicEntitySql = new Dictionary<int, string>();

        /// <summary>
        /// Passes everything to TollVoucher unchanged. lsBills is keyed by bill entity ID, and a
        /// null dictionary makes GetSqls and GetSql include every bill type they handle.
        /// </summary>
        public ReciveTollVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }
        /// <summary>
        /// Fills three base dictionaries that turn an entity ID into SQL pieces: EntityHeader holds
        /// the alias, EntityCol the column name and EntityTable the table. For 392 the triple is o
        /// / OrganizationID / jzOrganization, which matches 'left join jzOrganization o' in every
        /// query below. All three dictionaries use the same eleven keys, and the aliases are the
        /// ones these queries join under.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            // Each call assigns new instances, so calling it again rebuilds the maps rather than
            // adding to them. Dictionary.Add throws on a repeated key within one call.
            base.EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add(392, "o");
            // 244 is the house, alias h. The cash and bank queries join it from the detail row's
            // HouseID; the 746, 468 and 993 queries join it from the bill's own HouseID.
            EntityHeader.Add(244, "h");
            // 228 is the customer, alias c. The 993 query joins it by customer number rather than
            // by ID.
            EntityHeader.Add(228, "c");
            // 409 maps alias i to jzTollItem, which is what i is joined to in the cash, bank, 746
            // and 993 queries.
            EntityHeader.Add(409, "i");
            // 240 is the building, alias b. It is reached only through h.BuildID, so it is null
            // whenever the row has no house.
            EntityHeader.Add(240, "b");
            // 207 is the community, alias m. It is joined through b.CommunityID, not directly from
            // the bill.
            EntityHeader.Add(207, "m");
            // 422 is the settlement type, alias p. The 468 query joins it from
            // ReceiveSettleTypeID, while the other queries use SettleTypeID.
            EntityHeader.Add(422, "p");
            // 2270128 maps to n, the alias every query gives jzSettleAccount.
            EntityHeader.Add(2270128, "n");
            // 451 shares alias i and column TollItemID with 409 but names jzForegiftItem. This
            // matches the 468 query, where alias i is joined to jzForegiftItem.
            EntityHeader.Add(451, "i");
            // 2274460 maps to y, which each query left-joins to jzTollRecType through
            // a.TollRecTypeID.
            EntityHeader.Add(2274460, "y");
            // 238 maps to u, which each query joins to jzOwnerProperty through h.OwnerPropertyID.
            // It therefore depends on the house join.
            EntityHeader.Add(238, "u");


            // Keyed exactly like EntityHeader. A key present here but missing from another
            // dictionary would leave that entity only partly described.
            base.EntityCol = new Dictionary<int, string>();
            EntityCol.Add(392, "OrganizationID");
            EntityCol.Add(244, "HouseID");
            EntityCol.Add(228, "CustomerID");
            EntityCol.Add(409, "TollItemID");
            EntityCol.Add(240, "BuildID");
            EntityCol.Add(207, "CommunityID");
            EntityCol.Add(422, "SettleTypeID");
            EntityCol.Add(2270128, "SettleAccountID");
            EntityCol.Add(451, "TollItemID");
            EntityCol.Add(2274460, "TollRecTypeID");
            EntityCol.Add(238, "OwnerPropertyID");

            // Table names for the same keys. Two keys sharing alias i differ only in this
            // dictionary.
            base.EntityTable = new Dictionary<int, string>();
            EntityTable.Add(392, "jzOrganization");
            EntityTable.Add(244, "jzHouse");
            EntityTable.Add(228, "jzCustomer");
            EntityTable.Add(409, "jzTollItem");
            EntityTable.Add(240, "jzBuild");
            EntityTable.Add(207, "jzCommunity");
            EntityTable.Add(422, "jzSettleType");
            EntityTable.Add(2270128, "jzSettleAccount");
            EntityTable.Add(451, "jzForegiftItem");
            EntityTable.Add(2274460, "jzTollRecType");
            EntityTable.Add(238, "jzOwnerProperty");
        }

        /// <summary>
        /// 获取计算滞纳金税额的公式
        /// </summary>
        /// <param name="digit"></param>
        /// <returns></returns>
        protected string GetLateFeeTax(int digit = 2)
        {
            // Profile 530 is read on every call. A non-zero value is written into the SQL as a
            // fixed rate; otherwise each row's own tax rate is used.
            object latefee = SystemProfile.GetSystemProfileValueByID(this.objContext, 530);
            // A null or zero profile falls through to the per-row rate. Convert.ToDecimal throws
            // if the stored value is not numeric.
            if (latefee == null || Convert.ToDecimal(latefee) == 0)
            {
                // Extracts the tax contained in a tax-inclusive late fee: fee × rate/100 ÷ ((100 +
                // rate)/100). With LateFee 10.60 and rate 6 this gives 10.60 × 0.06 ÷ 1.06 = 0.60.
                // When digit is 2 the fee is rounded to cents first; any other digit uses the raw
                // d.LateFee. digit is also the final rounding precision, so GetSqls asks for 2 and
                // 6.
                return string.Format("round({0} * (taxRate/100.00) / ((100 + TaxRate) / 100.00),{1})", digit == 2 ? "round(d.LateFee,2)" : "d.LateFee", digit);
            }
            // The profile value is formatted straight into the text. A profile of 9 and a LateFee
            // of 109.00 give round(round(d.LateFee,2) * (9/100.00) / ((100 + 9) / 100.00),2) =
            // 9.00, whatever rate the row carries.
            return string.Format("round({0} * ({1}/100.00) / ((100 + {1}) / 100.00),{2})", digit == 2 ? "round(d.LateFee,2)" : "d.LateFee", Convert.ToDecimal(latefee), digit);
        }

        /// <summary>
        /// 获取科目的字段
        /// </summary>
        /// <returns></returns>
        protected string GetAccountSelect(int VoucherTypeID)
        {
            // Builds one extra select column per account in eolAccount. Each column starts with a
            // comma so the text can follow other columns, and is named Act plus the account's
            // primary key.
            StringBuilder sb = new StringBuilder();
            // Records primary keys already handled, so an account listed twice in eolAccount
            // yields only one column.
            Hashtable htTemp = new Hashtable();
            foreach (EntityObject eo in eolAccount)
            {
                if (!htTemp.ContainsKey((int)eo.PrimaryKeyValue))
                {
                    // The key is recorded before the business-type check. An account skipped for
                    // this voucher type therefore stays skipped if it appears again later in the
                    // list.
                    htTemp[((int)eo.PrimaryKeyValue)] = 0;
                    // Drops an account tied to a different voucher business type. An account
                    // VoucherBizTypeID of 0 or less, or a VoucherTypeID of 0 or less passed in,
                    // keeps it. For example, an account typed 31 is dropped when building for 30
                    // and kept when building for 31.
                    if ((int)eo.GetProperty("VoucherBizTypeID") > 0 && VoucherTypeID > 0 && (int)eo.GetProperty("VoucherBizTypeID") != VoucherTypeID)
                    {
                        continue;
                    }
                    // An account with a positive EntityID and a non-empty EntityCol gets the SQL
                    // expression returned by GetActEntityCol instead of a constant.
                    if ((int)eo.GetProperty("EntityID") > 0 && eo.GetProperty("EntityCol").ToString() != "")
                    {
                        sb.AppendLine(string.Format(",{0} as Act{1}", GetActEntityCol(eo), eo.PrimaryKeyValue));
                    }
                    else
                    {
                        // Otherwise the account number becomes a string literal with any single
                        // quote doubled. Account key 15 numbered 1001 gives ,'1001' as Act15.
                        sb.AppendLine(string.Format(",'{0}' as Act{1}", Convert.ToString(eo.GetProperty("Number")).Replace("'", "''"), eo.PrimaryKeyValue));
                    }
                }
            }
            // Empty when eolAccount is empty or every account is filtered out. The {2} slot in
            // each query is then blank.
            return sb.ToString();
        }



        /// <summary>
        /// Returns a condition with a leading ' and ' so it can follow an existing where clause. It
        /// keeps bills whose CheckID is above 0; a null CheckID fails the comparison as well.
        /// </summary>
        protected override string GetCheckFilter()
        {
            return " and a.CheckID>0";
        }


        /// <summary>
        /// Returns a list of independent SQL texts, one per selected bill type, rather than one
        /// union, so the column lists may differ (the 468 text adds detailDesc). Optional
        /// house-arrears flags come from profiles 810 and 809 and are built once as text fragments
        /// shared by all five statements. Each statement is preceded by its GetTempTable text and
        /// followed by its GetTempTableDrop text.
        /// </summary>
        protected override ArrayList GetSqls()
        {
            
            // Starts empty on every GetSqls call, before any GetTempTable call below.
            lstTempTable = new List<int>();
            // Profile 810 acts as a month-count threshold. Null, zero or a negative value turns
            // the house-arrears flags off.
            object tollmonthcount = SystemProfile.GetSystemProfileValueByID(objContext, 810, OrgID);
            // Join text for the per-house count of unpaid months. It stays empty unless the
            // threshold is on.
            string theisHouseBlack = "";
            // Profile 809 holds one toll item number or a comma-separated list. It limits which
            // items count toward unpaid months and which rows can be flagged.
            object housetollitemprofile = SystemProfile.GetSystemProfileValueByID(objContext, 809, OrgID);
            // Flag column for the cash and bank statements, which also test d.TollGetTypeID.
            string housetollitemfilter = "";

            // Flag column for the 746, 468 and 993 statements, which have no d.TollGetTypeID to
            // test.
            string housetollitemfilter2 = "";


            // isTollBlack column placed inside each detail branch of the cash and bank statements,
            // so the outer query can read d.isTollBlack.
            string tollblackdeclare = "";

            // Convert.ToInt32 throws on a non-numeric profile value. A value of 3 means a house
            // needs at least three distinct unpaid year-months to be flagged.
            if (tollmonthcount != null && Convert.ToInt32(tollmonthcount) > 0)
            {
                string itemhousetoll = "";
                // An empty or whitespace item list means every toll item counts.
                if (housetollitemprofile != null && housetollitemprofile.ToString().Trim() != "")
                {
                    // A comma anywhere after the first character selects the IN form. A list that
                    // begins with a comma takes the single-value branch.
                    if (housetollitemprofile.ToString().IndexOf(",") > 0)
                    {
                        // 'A01,B02' becomes ' and i.Number in ('A01','B02')'. Quotes are doubled
                        // before the commas are expanded, so the added quotes are not doubled
                        // again. Spaces next to commas stay inside the literals.
                        itemhousetoll = string.Format(" and i.Number in ('{0}')", housetollitemprofile.ToString().Trim().Replace("'", "''").Replace(",", "','"));
                    }
                    else
                    {
                        itemhousetoll = string.Format(" and i.Number = '{0}'", housetollitemprofile.ToString().Trim().Replace("'", "''"));
                    }
                }
                // With threshold 3 this gives ', case when ht.TollMonths>=3 and d.TollGetTypeID<3
                // ... then 1 else 0 end as isHouseBlack'. A house with no unpaid months has a null
                // ht.TollMonths from the left join, so the test fails and the flag is 0. Repeating
                // the item filter here means a row for an item outside the 809 list is never
                // flagged.
                housetollitemfilter = string.Format(", case when ht.TollMonths>={0} and d.TollGetTypeID<3 {1} then 1 else 0 end as isHouseBlack", tollmonthcount, itemhousetoll);
                // Same flag without the TollGetTypeID test.
                housetollitemfilter2 = string.Format(", case when ht.TollMonths>={0}  {1} then 1 else 0 end as isHouseBlack", tollmonthcount, itemhousetoll);
                // Marks a detail row 1 when alias z has a positive ID and isCancel is 0. In the
                // cash and bank texts this fragment sits in each item branch, just before the
                // GetTollBlackJoin text for that branch.
                tollblackdeclare = string.Format(",case when z.ID >0 and z.isCancel=0 then 1 else 0 end as isTollBlack ");
                // Left join that counts, per house, the distinct ShouldTollDate year-months across
                // general, meter and temp tolls with Received=0. A year-month is year×100+month,
                // so May 2023 is 202305. The count is limited to houses of this organization and
                // to the 809 items. count(distinct) stops a month owed on two tables from counting
                // twice. The join reads h.ID, so it goes at {7}, after the jzHouse join.
                theisHouseBlack = string.Format(" left join (\r\n" +
"select houseid,count(distinct(YearMonth)) as TollMonths from (\r\n" +
"select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID \r\n" +
"    from  jzGeneralToll a left join jzTollItem i on a.TollItemID=i.id\r\n" +
"left join jzHouse h on a.HouseID=h.ID \r\n" +
"where a.Received=0 and h.OrganizationID={0} {1}\r\n" +
"union \r\n" +
"select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID \r\n" +
"    from  jzMeterToll a left join jzTollItem i on a.TollItemID=i.id \r\n" +
"left join jzHouse h on a.HouseID=h.ID \r\n" +
"where Received=0  and h.OrganizationID={0} {1}\r\n" +
"union\r\n" +
"select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID \r\n" +
"    from  jzTempToll a left join jzTollItem i on a.TollItemID=i.id \r\n" +
"left join jzHouse h on a.HouseID=h.ID \r\n" +
"where Received=0 and h.OrganizationID={0} {1}\r\n" +
") t group by HouseID \r\n" +
") ht on h.ID=ht.HOuseID", OrgID, itemhousetoll);

 
            }
            else
            {
                // With the threshold off, constant zeros keep isHouseBlack and isTollBlack in
                // every statement. Every statement therefore returns the same columns whether or
                // not the profile is on.
                housetollitemfilter = ",0 as isHouseBlack";
                housetollitemfilter2 = ",0 as isHouseBlack";
                tollblackdeclare = ",0 as isTollBlack";
            }

            // Requested for all five bill types up front, right after lstTempTable is reset and
            // regardless of which types lsBills selects.
            GetTempTable(424);
            GetTempTable(425);
            GetTempTable(746);
            GetTempTable(468);
            GetTempTable(993);

            // Each entry is a complete SQL text. Entries are added in the order cash, bank, 746,
            // 468, 993, and unselected types are skipped.
            ArrayList sqls = new ArrayList();
            // Cash journal bills, business type 30. Each bill is joined to a union-all of its
            // general, meter and temp toll item rows, aliased d, and yields one output row per
            // detail row. Temp rows report TollGetTypeID 0.
            if (lsBills == null || lsBills.ContainsKey(424))
            {
                // Amounts here are rounded to cents before subtracting. BaseTaxAmount is
                // recomputed from Amount minus LateFee only when there is a late fee; otherwise
                // the stored TaxAmount is kept. For example, Amount 116.60, LateFee 10.60 and rate
                // 6 give base 106.00, tax round(106 × 6/106, 2) = 6.00 and no-tax 100.00. The
                // columns ending in 6 repeat the split at six decimals without cent rounding. {4}
                // and {5} are the GetLateFeeTax formulas at 2 and 6 digits.
                sqls.Add(string.Format(@"

{12}

select 30 as BizTypeID,  a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName
                 ,a.ReceDate as RecDate
                ,year(a.ReceDate)*100+MOnth(a.ReceDate) as Periods,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,Round(d.Amount,2) as Amount,d.TaxRate as TaxRate
                ,Round(d.TaxAmount,2) as TaxAmount,Round(d.Amount,2)-Round(d.TaxAmount,2) as NoTaxAmount
                ,Round(Poundage,2) as Fee
                ,round(a.Amount,2)-round(a.Poundage,2) as ActualAmount,round(d.LateFee,2) as LateFee,round(d.Amount,2)-round(d.LateFee,2) as BaseAmount
                --,Round((round(d.Amount,2)-round(d.LateFee,2))*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) as BaseTaxAmount
                ,case when round(d.LateFee,2)>0 then
                    Round((round(d.Amount,2)-round(d.LateFee,2))*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)
                    else Round(d.TaxAmount,2) end  as BaseTaxAmount
               --,(round(d.Amount,2)-round(d.LateFee,2)) -Round((round(d.Amount,2)-round(d.LateFee,2))*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) as BaseNoTaxAmount
 , case when round(d.LateFee,2)>0 then
				(round(d.Amount,2)-round(d.LateFee,2)) -Round((round(d.Amount,2)-round(d.LateFee,2))*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)
				else 
				
	(round(d.Amount,2)-round(d.LateFee,2)) -Round(d.TaxAmount,2) end as BaseNoTaxAmount

               ,Round((d.Amount)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as TaxAmount6
               ,(d.Amount) -Round((d.Amount)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as NoTaxAmount6
                ,Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as BaseTaxAmount6
               ,(d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as BaseNoTaxAmount6
              ,{5} as LateFeeTax6,d.LateFee-{5} as NoTaxLatefee6 

                ,round(a.Amount,2)+round(a.Poundage,2) as AmountAddPoudage,{4} as LateFeeTax,round(d.LateFee,2)-{4} as NoTaxLatefee 
                ,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
                ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
                ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer
,d.TollGetTypeID as TollGetTypeID,d.ShouldTollDate,case when d.isTrans=1 then 1 else 0 end as TollTrans
{6}
,d.isTollBlack
                ,424 as EntityID,a.ID as BillID,d.CalcStartDate,d.CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}

,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as PreRecAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as PreRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PreRecNoTaxAmount

,case when year(a.Date)>year(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PastYearRecNoTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.Amount-d.TaxAmount else 0 end as YearCurNoTaxAmount
,case when year(a.Date)>year(d.ShouldTollDate) then d.TaxAmount else 0 end as PastYearRecTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.TaxAmount else 0 end as YearCurTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)<MOnth(d.ShouldTollDate))  then d.Amount else 0 end as YearCurAmount



,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as CurRecAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as CurRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as CurRecNoTaxAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.LateFee else 0 end as CurRecBaseAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecBaseTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then (d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecBaseNoTaxAmount


,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee else 0 end as CurRecLateFeeAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecLateFeeTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee -Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecLateFeeNoTaxAmount

        ,c.PropertyCustomerAttributeID

                from jzCashJnl a left join (
                    select  cashJnlID,HouseID,a.Amount,b.TaxRate,a.TaxAmount,TollItemID,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID,b.isTrans {8}  from jzCashJnlGeneralTollItem  a left join jzGeneralToll b on a.GeneralTollID=b.ID  {9} -- where b.TollGetTypeID<4
                    union all
                    select CashjnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID,b.isTrans {8}  from jzCashJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID {10}
                    union all
                    select CashJnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,0 as TollGetTypeID,b.isTrans {8} from jzcashJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID {11}
                ) d on a.ID=d.CashJnlID 
                              left join jzHouse h on d.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                              left join jzTollRecType y on a.TollRecTypeID=y.id
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
 {13}
{7}                 

                where 1=1 and a.isTrans=0 {0} {1}


{14}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(424), 
 GetAccountSelect(30), GetItemSelect(),GetLateFeeTax(),GetLateFeeTax(6), housetollitemfilter,theisHouseBlack,tollblackdeclare
,GetTollBlackJoin("GeneralTollID", "b", "ID")
, GetTollBlackJoin("MeterTollID", "b", "ID")
, GetTollBlackJoin("TempTollID", "b", "ID") ,GetTempTable(424), GetTempFilterJoin(424)
, GetTempTableDrop(424)
));
            }

            // Bank journal bills, business type 31, with the same period-split columns as the cash
            // text. A bill dated April 2023 (202304) paying a row due June 2023 (202306) fills the
            // PreRec columns; paid in August 2023 it fills the CurRec columns. PastYear columns
            // need an earlier due year, and YearCur tax columns need the same year with the
            // payment month on or after the due month. YearCurAmount instead takes the same year
            // with the payment month before the due month.
            if (lsBills == null || lsBills.ContainsKey(425))
            {
                // Unlike the cash text, amounts are not rounded to cents first and BaseTaxAmount
                // is always recomputed from Amount minus LateFee. RecDate and Periods come from
                // a.Date. ActualAmount is the bill amount less a.Poundage, repeated on each detail
                // row. Placeholders match the cash text: {6} and {7} are the house flag and its
                // join, {8} the isTollBlack column, {9}-{11} the GetTollBlackJoin text per item
                // table, {12} and {14} the temp-table text, and {13} the GetTempFilterJoin joins.
                sqls.Add(string.Format(@"
{12}

select 31 as BizTypeID,a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName
 ,a.Date as RecDate
,year(a.Date)*100+MOnth(a.Date) as Periods,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.Amount as Amount,d.TaxRate as TaxRate,d.TaxAmount as TaxAmount,d.Amount-d.TaxAmount as NoTaxAmount
                ,a.Poundage as Fee
                 ,a.Amount-a.Poundage as ActualAmount,d.LateFee,d.Amount-d.LateFee as BaseAmount
   ,Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) as BaseTaxAmount

               ,(d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) as BaseNoTaxAmount



               ,Round((d.Amount)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as TaxAmount6
               ,(d.Amount) -Round((d.Amount)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as NoTaxAmount6
                ,Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as BaseTaxAmount6
               ,(d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),6) as BaseNoTaxAmount6
              ,{5} as LateFeeTax6,d.LateFee-{5} as NoTaxLatefee6 


                         ,a.Amount+a.Poundage as AmountAddPoudage,{4} as LateFeeTax,d.LateFee-{4} as NoTaxLatefee 
                ,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
                ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
  ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,d.TollGetTypeID as TollGetTypeID,d.ShouldTollDate
,case when d.isTrans=1 then 1 else 0 end as TollTrans
{6} 
,d.isTollBlack            
,425 as EntityID,a.ID as BillID,d.CalcStartDate,d.CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}


,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as PreRecAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as PreRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PreRecNoTaxAmount

,case when year(a.Date)>year(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PastYearRecNoTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.Amount-d.TaxAmount else 0 end as YearCurNoTaxAmount

,case when year(a.Date)>year(d.ShouldTollDate) then d.TaxAmount else 0 end as PastYearRecTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.TaxAmount else 0 end as YearCurTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)<MOnth(d.ShouldTollDate)) then d.Amount else 0 end as YearCurAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as CurRecAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as CurRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as CurRecNoTaxAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.LateFee else 0 end as CurRecBaseAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecBaseTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then (d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecBaseNoTaxAmount


,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee else 0 end as CurRecLateFeeAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecLateFeeTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee -Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecLateFeeNoTaxAmount

        ,c.PropertyCustomerAttributeID
                from jzBankJnl a left join (
                    select  BankJnlID,HouseID,a.Amount,b.TaxRate,a.TaxAmount,TollItemID,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID,b.isTrans {8} from jzBankJnlGeneralTollItem  a left join jzGeneralToll b on a.GeneralTollID=b.ID  {9} -- where b.TollGetTypeID<4
                    union all
                    select BankJnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID,b.isTrans {8} from jzBankJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID {10}
                    union all
                    select BankJnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,0 as TollGetTypeID,b.isTrans {8} from jzBankJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID {11}
                ) d on a.ID=d.BankJnlID 
                              left join jzHouse h on d.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
                              left join jzTollRecType y on a.TollRecTypeID=y.id
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
{13}
{7}


                where 1=1 and a.isTrans=0 {0} {1}

{14}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(425), 
GetAccountSelect(31), GetItemSelect(), GetLateFeeTax(),GetLateFeeTax(6), housetollitemfilter,theisHouseBlack,tollblackdeclare
,GetTollBlackJoin("GeneralTollID", "b", "ID")
, GetTollBlackJoin("MeterTollID", "b", "ID")
, GetTollBlackJoin("TempTollID", "b", "ID") ,GetTempTable(425), GetTempFilterJoin(425)
, GetTempTableDrop(425)));
                
            }

            //预收冲销
            if (lsBills == null || lsBills.ContainsKey(746))
            {
                // Prepayment write-off bills from jzPreJnl, business type 32. Detail rows join
                // only when the bill has isAfterAmount=1. Otherwise d is null and isnull falls
                // back to the bill's Amount, TaxRate and TaxAmount, giving one row for the whole
                // bill; a flagged bill with two detail rows gives two rows. Late fee and every
                // period-split column are 0.00. ShouldTollDate is the bill date. The house flag
                // uses housetollitemfilter2. Placeholders shift: {4} is the flag, {5} its join,
                // {6} and {8} the temp text, {7} the filter join.
                sqls.Add(string.Format(@"
{6}
select 32 as BizTypeID, a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName
 ,a.ReceDate as RecDate
,year(a.ReceDate)*100+MOnth(a.ReceDate) as Periods,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,isnull(i.Name,'') as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,isnull(d.Amount,a.Amount) as Amount,isnull(d.TaxRate,a.TaxRate) as TaxRate,isnull(d.TaxAmount,a.TaxAmount) as TaxAmount,isnull(d.Amount,a.Amount)-isnull(d.TaxAmount,a.TaxAmount) as NoTaxAmount
                ,a.Poundage as Fee
                 ,a.Amount-a.Poundage as ActualAmount,0.00 as LateFee,isnull(d.Amount,a.Amount) as BaseAmount
   ,isnull(d.TaxAmount,a.TaxAmount) as BaseTaxAmount
               ,isnull(d.Amount,a.Amount) -isnull(d.TaxAmount,a.TaxAmount) as BaseNoTaxAmount


               ,Round((isnull(d.Amount,a.Amount))*(isnull(d.TaxRate,a.TaxRate)/100.00)/((100.00+isnull(d.TaxRate,a.TaxRate))/100.00),6) as TaxAmount6
               ,(isnull(d.Amount,a.Amount)) -Round((isnull(d.Amount,a.Amount))*(isnull(d.TaxRate,a.TaxRate)/100.00)/((100.00+isnull(d.TaxRate,a.TaxRate))/100.00),6) as NoTaxAmount6
                  ,Round((isnull(d.Amount,a.Amount))*(isnull(d.TaxRate,a.TaxRate)/100.00)/((100.00+isnull(d.TaxRate,a.TaxRate))/100.00),6) as BaseTaxAmount6
               ,(isnull(d.Amount,a.Amount)) -Round((isnull(d.Amount,a.Amount))*(isnull(d.TaxRate,a.TaxRate)/100.00)/((100.00+isnull(d.TaxRate,a.TaxRate))/100.00),6) as BaseNoTaxAmount6
              ,0.00as LateFeeTax6,0.00 as NoTaxLatefee6 


  ,a.Amount+a.Poundage as AmountAddPoudage,0.00 as LateFeeTax,0.00 as NoTaxLatefee 
                ,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
                ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
               ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,0   as TollGetTypeID,a.Date as ShouldTollDate,0 as TollTrans
{4} ,0 as isTollBlack
                ,746 as EntityID,a.ID as BillID,a.BeginDate as CalcStartDate,a.EndDate as CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}

,0.00 as PreRecAmount
,0.00 as PreRecTaxAmount
,0.00 as PreRecNoTaxAmount
,0.00 as PastYearRecNoTaxAmount

,0.00 as PastYearRecTaxAmount
,0.00 as YearCurTaxAmount
,0.00 as YearCurAmount

,0.00 as YearCurNoTaxAmount
,0.00 as CurRecAmount
,0.00 as CurRecTaxAmount
,0.00 as CurRecNoTaxAmount

,0.00 as CurRecBaseAmount
,0.00 as CurRecBaseTaxAmount
,0.00 as CurRecBaseNoTaxAmount


,0.00 as CurRecLateFeeAmount
,0.00 as CurRecLateFeeTaxAmount
,0.00 as CurRecLateFeeNoTaxAmount

        ,c.PropertyCustomerAttributeID

                from jzPreJnl a left join jzPrjJnlTollItem  d on a.ID=d.PreJnlID  and a.isAfterAmount=1
                              left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
    left join jzTollRecType y on a.TollRecTypeID=y.id
    left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
{7}
{5}
                where 1=1 and a.isTrans=0 {0} {1}

{8}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(746), 
GetAccountSelect(32), GetItemSelect(),housetollitemfilter2,theisHouseBlack,
GetTempTable(746), GetTempFilterJoin(746)
, GetTempTableDrop(746)));
                
            }

            //定金
            if (lsBills == null || lsBills.ContainsKey(468))
            {
                // Deposit bills from jzForegift, business type 24. Dates come from ReceivedDate,
                // ActualAmount is AmountReceived less Poundage, and the settlement type is
                // ReceiveSettleTypeID. Alias i is jzForegiftItem, matching entity 451. Every tax
                // column is 0.00, so a 500 detail row gives Amount 500, NoTaxAmount 500 and
                // TaxAmount 0. A bill without detail rows still yields one row, with null Amount
                // and 0 in the base columns. Only this text adds detailDesc. When 809 is set, the
                // flag compares i.Number against foregift item numbers.
                sqls.Add(string.Format(@"
{6}
select 24 as BizTypeID, a.BillNO,year(a.ReceivedDate)*100+MOnth(a.ReceivedDate) as YearPeriod, a.ReceivedDate as Date,o.Name as OrgName
 ,a.ReceDate as RecDate
,year(a.ReceDate)*100+MOnth(a.ReceDate) as Periods,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.Amount as Amount,0.00 as TaxRate,0.00 as TaxAmount,d.Amount as NoTaxAmount
                ,a.Poundage as Fee
                ,a.AmountReceived-a.Poundage as ActualAmount,0.00 as LateFee,isnull(d.Amount,0) as BaseAmount
                 ,0.00 as BaseTaxAmount
                ,isnull(d.Amount,0) as BaseNoTaxAmount

       ,0.00 as TaxAmount6
               ,isnull(d.Amount,0)  as NoTaxAmount6
                  ,0.00 as BaseTaxAmount6
               ,isnull(d.Amount,0) as BaseNoTaxAmount6
              ,0.00 as LateFeeTax6,0.00 as NoTaxLatefee6 


  ,a.AmountReceived+a.Poundage as AmountAddPoudage,0.00 as LateFeeTax,0.00 as NoTaxLatefee 
                ,a.ReceiveSettleTypeID as SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,isNull(h.Number,'') as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
                ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
               ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,0  as TollGetTypeID,a.ReceivedDate as ShouldTollDate,0 as TollTrans

{4} ,0 as isTollBlack
                ,468 as EntityID,a.ID as BillID,a.ReceDate as CalcStartDate,a.ReceDate as CalcEndDate,d.Description as detailDesc,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}

,0.00 as PreRecAmount
,0.00 as PreRecTaxAmount
,0.00 as PreRecNoTaxAmount
,0.00 as PastYearRecNoTaxAmount

,0.00 as PastYearRecTaxAmount
,0.00 as YearCurTaxAmount
,0.00 as YearCurAmount

,0.00 as YearCurNoTaxAmount
,0.00 as CurRecAmount
,0.00 as CurRecTaxAmount
,0.00 as CurRecNoTaxAmount

,0.00 as CurRecBaseAmount
,0.00 as CurRecBaseTaxAmount
,0.00 as CurRecBaseNoTaxAmount


,0.00 as CurRecLateFeeAmount
,0.00 as CurRecLateFeeTaxAmount
,0.00 as CurRecLateFeeNoTaxAmount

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
    left join jzTollRecType y on a.TollRecTypeID=y.id
left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
 {7}
{5}
                where 1=1 and a.isTrans=0 {0} {1}

{8}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(468), 
GetAccountSelect(24), GetItemSelect(),housetollitemfilter2,theisHouseBlack,
GetTempTable(468), GetTempFilterJoin(468)
, GetTempTableDrop(468)));
                
            }

            //公共事业费收款
            if (lsBills == null || lsBills.ContainsKey(993))
            {
                // Utility fee receipts from jzOtherCashJnl, business type 33, one row per bill
                // with no detail table. Amount, TaxRate and TaxAmount come from the bill; the
                // six-decimal columns treat a null Amount or TaxRate as 0. CustomerID and
                // BlackCustomer are 0, and c, joined by customer number, supplies ExternalCode and
                // PropertyCustomerAttributeID. InvoiceNumber carries CheckNo. The organization is
                // joined from the bill, so the OrgID filter tests o.ID instead of
                // c.OrganizationID.
                sqls.Add(string.Format(@"
{6}
select 33 as BizTypeID, a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName
 ,a.ReceDate as RecDate
,year(a.ReceDate)*100+MOnth(a.ReceDate) as Periods,b.Name as BuildName
                ,o.ID as OrganizationID,Customer as Customer,0 as CustomerID,i.Name as TollItem,s.Name as SysUser,a.CheckNo as InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,a.Amount as Amount,a.TaxRate,a.TaxAmount,a.Amount-a.TaxAmount as NoTaxAmount
                ,a.Poundage as Fee
                ,a.Amount-a.Poundage as ActualAmount,0.00 as LateFee,a.Amount as BaseAmount
         ,a.TaxAmount as BaseTaxAmount
                ,a.Amount-a.TaxAmount as BaseNoTaxAmount
   ,Round(isnull(a.Amount,0)*(isnull(a.TaxRate,0)/100.00)/((100.00+isnull(a.TaxRate,0))/100.00),6) as TaxAmount6
               ,isnull(a.Amount,0) -Round(isnull(a.Amount,0)*(isnull(a.TaxRate,0)/100.00)/((100.00+isnull(a.TaxRate,0))/100.00),6) as NoTaxAmount6
                  ,Round(isnull(a.Amount,0)*(isnull(a.TaxRate,0)/100.00)/((100.00+isnull(a.TaxRate,0))/100.00),6) as BaseTaxAmount6
               ,isnull(a.Amount,0) -Round(isnull(a.Amount,0)*(isnull(a.TaxRate,0)/100.00)/((100.00+isnull(a.TaxRate,0))/100.00),6) as BaseNoTaxAmount6
              ,0.00 as LateFeeTax6,0.00 as NoTaxLatefee6 
  ,a.Amount+a.Poundage as AmountAddPoudage,0.00 as LateFeeTax,0.00 as NoTaxLatefee 
                ,a.SettleTypeID as SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,isNull(h.Number,'') as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
                ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
  ,0 as BlackCustomer,0  as TollGetTypeID,a.Date as ShouldTollDate,0 as TollTrans
{4} ,0 as isTollBlack
                ,993 as EntityID,a.ID as BillID,a.ReceDate as CalcStartDate,a.ReceDate as CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
,0.00 as PreRecAmount
,0.00 as PreRecTaxAmount
,0.00 as PreRecNoTaxAmount
,0.00 as PastYearRecNoTaxAmount
,0.00 as YearCurNoTaxAmount

,0.00 as PastYearRecTaxAmount
,0.00 as YearCurTaxAmount
,0.00 as YearCurAmount

,0.00 as CurRecAmount
,0.00 as CurRecTaxAmount
,0.00 as CurRecNoTaxAmount

,0.00 as CurRecBaseAmount
,0.00 as CurRecBaseTaxAmount
,0.00 as CurRecBaseNoTaxAmount


,0.00 as CurRecLateFeeAmount
,0.00 as CurRecLateFeeTaxAmount
,0.00 as CurRecLateFeeNoTaxAmount
        ,c.PropertyCustomerAttributeID
                from jzOtherCashJnl a  
                              left join jzHouse h on a.HouseID=h.Id                              
                              left join jzTollItem i on a.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzEmployee e on e.SysUserID=s.ID
                              left join jzCustomer c on a.CusomterNumber=c.Number
                              left join jzOrganization o on a.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
    left join jzTollRecType y on a.TollRecTypeID=y.id
left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
{7}
{5}
                where 1=1 and a.isTrans=0 {0} {1}

{8}

", OrgID > 0 ? string.Format("and o.ID={0}", OrgID) : "", GetFilter(993), 
GetAccountSelect(33), GetItemSelect(),housetollitemfilter2,theisHouseBlack,
GetTempTable(993), GetTempFilterJoin(993)
, GetTempTableDrop(993)));
                
            }
            // Empty when lsBills is non-null and holds none of 424, 425, 746, 468 or 993.
            return sqls;
        }

        /// <summary>
        /// Single-statement form covering only cash (424), bank (425) and write-off (746) bills,
        /// combined with union all. It has no BizTypeID, late-fee tax columns, house or toll flags,
        /// or temp-table text. Fee is cast 0 and ActualAmount is the detail amount, and
        /// GetAccountSelect is called with no argument.
        /// </summary>
        protected override string GetSql()
        {


			StringBuilder sb = new StringBuilder();
            // The first selected part is appended as it stands. Every part must list the same
            // columns in the same order, because union all pairs them by position.
            if (lsBills == null || lsBills.ContainsKey(424))
            {
                sb.AppendLine(string.Format(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date
 ,a.ReceDate as RecDate
,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.Amount as Amount,d.TaxRate as TaxRate,d.TaxAmount as TaxAmount,d.Amount-d.TaxAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,d.Amount as ActualAmount
                ,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
  ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
            ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,d.TollGetTypeID as TollGetTypeID,d.ShouldTollDate
                ,424 as EntityID,a.ID as BillID,d.CalcStartDate,d.CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}


,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as PreRecAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as PreRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PreRecNoTaxAmount

,case when year(a.Date)>year(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PastYearRecNoTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.Amount-d.TaxAmount else 0 end as YearCurNoTaxAmount

,case when year(a.Date)>year(d.ShouldTollDate) then d.TaxAmount else 0 end as PastYearRecTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.TaxAmount else 0 end as YearCurTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)<MOnth(d.ShouldTollDate)) then d.Amount else 0 end as YearCurAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as CurRecAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as CurRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as CurRecNoTaxAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.LateFee else 0 end as CurRecBaseAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecBaseTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then (d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecBaseNoTaxAmount


,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee else 0 end as CurRecLateFeeAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecLateFeeTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee -Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecLateFeeNoTaxAmount
        ,c.PropertyCustomerAttributeID

                from jzCashJnl a left join (
                    select  cashJnlID,HouseID,a.Amount,b.TaxRate,a.TaxAmount,TollItemID,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID from jzCashJnlGeneralTollItem  a left join jzGeneralToll b on a.GeneralTollID=b.ID  -- where b.TollGetTypeID<4
                    union all
                    select CashjnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID  from jzCashJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
                    union all
                    select CashJnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,0 as TollGetTypeID from jzcashJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
                ) d on a.ID=d.CashJnlID 
                              left join jzHouse h on d.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
    left join jzTollRecType y on a.TollRecTypeID=y.id
    left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                where 1=1 and a.isTrans=0 {0} {1}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(424), GetAccountSelect(), GetItemSelect()));
                
            }

            if (lsBills == null || lsBills.ContainsKey(425))
            {
                // ' union all ' is added only between parts, so the first selected part always
                // starts the text. Selecting only 425 and 746 gives bank, union all, write-off.
                if (sb.Length > 0)
                {
                    sb.AppendLine(@" union all ");
                }
                // Bank part. RecDate is a.Date, as in GetSqls, and amounts are taken unrounded.
                sb.AppendLine(string.Format(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date
 ,a.Date as RecDate
,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,d.Amount as Amount,d.TaxRate as TaxRate,d.TaxAmount as TaxAmount,d.Amount-d.TaxAmount as NoTaxAmount
                ,cast(0 as money) as Fee
                ,d.Amount as ActualAmount
                ,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
  ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
     ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,d.TollGetTypeID as TollGetTypeID,d.ShouldTollDate
                ,425 as EntityID,a.ID as BillID,d.CalcStartDate,d.CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}


,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as PreRecAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as PreRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)<year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PreRecNoTaxAmount

,case when year(a.Date)>year(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as PastYearRecNoTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.Amount-d.TaxAmount else 0 end as YearCurNoTaxAmount

,case when year(a.Date)>year(d.ShouldTollDate) then d.TaxAmount else 0 end as PastYearRecTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)>=MOnth(d.ShouldTollDate)) then d.TaxAmount else 0 end as YearCurTaxAmount
,case when (year(a.Date)=year(d.ShouldTollDate) and MOnth(a.Date)<MOnth(d.ShouldTollDate)) then d.Amount else 0 end as YearCurAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount else 0 end as CurRecAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.TaxAmount else 0 end as CurRecTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.TaxAmount else 0 end as CurRecNoTaxAmount

,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.Amount-d.LateFee else 0 end as CurRecBaseAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecBaseTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then (d.Amount-d.LateFee) -Round((d.Amount-d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecBaseNoTaxAmount


,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee else 0 end as CurRecLateFeeAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2) else 0 end as CurRecLateFeeTaxAmount
,case when year(a.Date)*100+MOnth(a.Date)>=year(d.ShouldTollDate)*100+MOnth(d.ShouldTollDate) then d.LateFee -Round((d.LateFee)*(d.TaxRate/100.00)/((100.00+d.TaxRate)/100.00),2)  else 0 end as CurRecLateFeeNoTaxAmount
        ,c.PropertyCustomerAttributeID
                from jzBankJnl a left join (
                    select  BankJnlID,HouseID,a.Amount,b.TaxRate,a.TaxAmount,TollItemID,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID from jzBankJnlGeneralTollItem  a left join jzGeneralToll b on a.GeneralTollID=b.ID  -- where b.TollGetTypeID<4
                    union all
                    select BankJnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,b.TollGetTypeID  from jzBankJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
                    union all
                    select BankJnlID,HouseID,a.Amount,TaxRate,a.TaxAmount,TollItemID ,b.ShouldTollDate,b.CalcStartDate,b.CalcEndDate,a.LateFee,0 as TollGetTypeID from jzBankJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
                ) d on a.ID=d.BankJnlID 
                              left join jzHouse h on d.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
    left join jzTollRecType y on a.TollRecTypeID=y.id
    left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                where 1=1 and a.isTrans=0 {0} {1}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(425), GetAccountSelect(), GetItemSelect()));
                
            }

            //预收冲销
            if (lsBills == null || lsBills.ContainsKey(746))
            {
                // Joins the write-off part onto whatever came before, using the same separator
                // rule.
                if (sb.Length > 0)
                {
                    sb.AppendLine(@" union all ");
                }
                // Unlike the GetSqls write-off text, the detail join has no isAfterAmount
                // condition. A bill with detail rows yields one row per detail row, and only a
                // bill without them falls back to the bill amounts. The period columns are written
                // as integer 0 here.
                sb.AppendLine(string.Format(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date
 ,a.ReceDate as RecDate
,o.Name as OrgName,b.Name as BuildName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,a.InvoiceNumber,a.TransNo
                ,isNull(i.ID,0) as TollItemID,isnull(d.Amount,a.Amount) as Amount,isnull(d.TaxRate,a.TaxRate) as TaxRate,isnull(d.TaxAmount,a.TaxAmount) as TaxAmount,isnull(d.Amount,a.Amount)-isnull(d.TaxAmount,a.TaxAmount) as NoTaxAmount
                ,cast(0 as money) as Fee
                ,isnull(d.Amount,a.Amount) as ActualAmount
                ,a.SettleTypeID,p.Name as SettleType,isNull(a.SettleAccountID,0) as SettleAccountID ,isNull(n.Name,'') as SettleAccount
                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
  ,a.TransNo as BankTransNo,a.TollRecTypeID,a.Description
    ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,0 as TollGetTypeID,a.Date as ShouldTollDate
                ,746 as EntityID,a.ID as BillID,a.BeginDate as CalcStartDate,a.EndDate as CalcEndDate,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
,0 as PreRecAmount
,0 as PreRecTaxAmount
,0 as PreRecNoTaxAmount
,0 as PastYearRecNoTaxAmount
,0 as YearCurNoTaxAmount

,0 as PastYearRecTaxAmount
,0 as YearCurTaxAmount
,0 as YearCurAmount

,0 as CurRecAmount
,0 as CurRecTaxAmount
,0 as CurRecNoTaxAmount

,0 as CurRecBaseAmount
,0 as CurRecBaseTaxAmount
,0 as CurRecBaseNoTaxAmount


,0 as CurRecLateFeeAmount
,0 as CurRecLateFeeTaxAmount
,0 as CurRecLateFeeNoTaxAmount
        ,c.PropertyCustomerAttributeID
                from jzPreJnl a left join jzPrjJnlTollItem  d on a.ID=d.PreJnlID 
                              left join jzHouse h on a.HouseID=h.Id
                              left join jzCustomer c on a.CustomerID=c.ID
                              left join jzTollItem i on d.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on c.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzSettleType p on a.SettleTypeID=p.id
                              left join jzSettleAccount n on a.SettleAccountID=n.ID
    left join jzTollRecType y on a.TollRecTypeID=y.id
    left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                where 1=1 and a.isTrans=0 {0} {1}

", OrgID > 0 ? string.Format("and c.OrganizationID={0}", OrgID) : "", GetFilter(746), GetAccountSelect(), GetItemSelect()));
                
            }

            // Empty when lsBills is non-null and contains none of the three types. 468 and 993
            // bills never appear in this text.
            return sb.ToString();
        }


        /// <summary>
        /// 计算手续费
        /// </summary>
        protected override void GetPoundage(DataTable dt)
        {
            // Rows change only when the table has a Fee column, which every statement built in
            // this class selects.
            if(dt.Columns.Contains("Fee"))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Convert.ToDecimal throws on DBNull, so every row needs a non-null
                    // ActualAmount.
                    decimal ChargePayAmount = Convert.ToDecimal(dr["ActualAmount"]);
                    // The fee is worked out from the row's organization, settlement type,
                    // settlement account and current ActualAmount.
                    decimal Poundage = BaseFunc.calcPoundage(objContext, dr["OrganizationID"], dr["SettleTypeID"], dr["SettleAccountID"], ChargePayAmount);
                    // A zero or negative result leaves the row as the query produced it, including
                    // any Fee taken from a.Poundage.
                    if (Poundage > 0)
                    {
                        // ActualAmount 1000.00 with a computed fee of 6.00 becomes 994.00.
                        dr["ActualAmount"] = ChargePayAmount - Poundage;//客户实收金额需要减去多收的手续费
                        // The computed fee replaces the Fee value that came from the query.
                        dr["Fee"] = Poundage;
                    }
                }
            }
        }
    }

}
