/*
 * Builds the SQL that loads general, meter and temporary toll bills for voucher generation, and
 * turns each returned row into abstract text and account codes. GetSql assembles one batch: it
 * creates optional ID temp tables, runs one select per toll type joined by union all, then drops
 * those tables. Filters come from GetFilter and GetFilterEx, and item columns come from
 * GetItemSelect. The field lstTempTable is reset by GetSql, filled by GetTempTable, and then read
 * by GetFilter, GetTempFilterJoin and GetTempTableDrop, so the temp tables must be built before
 * any of those run. GetBaseDataAccount loads mapped accounts into tables named "act" plus the type
 * ID, and GetAccount reads them back for each row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Framework;
using Jallevex.Core;
using Jallevex.BusinessObject;
using System.Data;

namespace Jallevex.ExtendPort.Data.VoucherData
{ 
    /// <summary>
    /// Voucher source for toll bills; it overrides the VoucherBase hooks that produce the query,
    /// the abstract text and the account lookup.
    /// </summary>
    class TollVoucher : VoucherBase
    {

        /// <summary>
        /// Everything is handed to the base; _lsBills maps an entity ID to the bill IDs to push,
        /// and a null map means selecting by the current period instead.
        /// </summary>
        public TollVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate,Dictionary<int,List<int>> _lsBills) : base(_objContext,_OrgID, _eoTemplate,_lsBills) 
        { 
        }


        /// <summary>
        /// Builds the extra select columns appended to every union branch; each condition item with
        /// key K yields ItemClassK, ItemNumberK and ItemNameK, so all branches get the same column
        /// list.
        /// </summary>
        protected override string GetItemSelect()
        {
            StringBuilder sb = new StringBuilder();
            // Tracks map items already handled, so a map item that appears twice in eolItem adds
            // its columns only once and the union branches get no duplicate column names.
            Hashtable ht = new Hashtable();
            foreach (EntityObject eoMapItem in eolItem)
            {
                if(!ht.ContainsKey(eoMapItem.PrimaryKeyValue))
                {
                    ht[eoMapItem.PrimaryKeyValue] = 0;
                    // Each condition child of a map item becomes one column triple, named with
                    // that condition's own primary key.
                    EntityObjectList eolConds = eoMapItem.GetChildEntityObjects(EntityDef.jzVoucherTemplateConditionItemJzVoucherItemMap);
                    foreach (EntityObject eoCond in eolConds)
                    {
                        //条件类型不能为数字或字符串
                        sb.AppendLine(String.Format(",'{0}' as ItemClass{1}", Convert.ToString(eoCond.GetProperty("ClassName")).Replace("'", "''"), eoCond.PrimaryKeyValue));
                        // A condition bound to an entity with a number column reads live values
                        // through GetItemEntityCol: the number with group formatting (true) and
                        // the name without it (false).
                        if ((int)eoCond.GetProperty("EntityID") > 0 && eoCond.GetProperty("NumberCol").ToString() != "")
                        {
                            //特殊情况， 查科目编码时需要取分组格式的，名称和代码不是一个对象 ,名称不取分组格式，用户存在特殊情况
                            sb.AppendLine(String.Format(",{0} as ItemNumber{1},{2} as ItemName{1}", GetItemEntityCol(eoCond,true),eoCond.PrimaryKeyValue, GetItemEntityCol(eoCond,false)));
                        }
                        else if (eoCond.GetProperty("NumberCol").ToString() == "<税率>")
                        {
                            //特殊需求，考虑税率用不同的科目
                            sb.AppendLine(String.Format(",{0} as ItemNumber{1},{2} as ItemName{1}", "RTRIM(LTRIM(STR(a.TaxRate)))+'%'",eoCond.PrimaryKeyValue,"RTRIM(LTRIM(STR(a.TaxRate)))+'%'"));
                        }
                        else
                        {
                            //不是来自对象表的属性
                            sb.AppendLine(String.Format(",'{0}' as ItemNumber{1},'{2}' as ItemName{1}", Convert.ToString(eoCond.GetProperty("NumberCol")).Replace("'", "''"), eoCond.PrimaryKeyValue, Convert.ToString(eoCond.GetProperty("NameCol")).Replace("'", "''")));
                        }
                    }
                }
            }
            return sb.ToString();
        }
 
 

        /// <summary>
        /// Entity IDs whose bill lists were large enough to get a #temp table; GetSql clears it on
        /// each call and the filter, join and drop helpers all check it.
        /// </summary>
        protected List<int> lstTempTable = new List<int>();
        /// <summary>
        /// 建临时表
        /// </summary>
        /// <param name="EntityID"></param>
        /// <returns></returns>
        protected string GetTempTable(int EntityID)
        {
            // A temp table is used only when the entity has 100 or more bill IDs; smaller lists go
            // straight into an IN list in GetFilter, and an empty string is returned here.
            if (lsBills != null && lsBills.Count > 0 && lsBills.ContainsKey(EntityID) && lsBills[EntityID].Count >= 100)
            {
                if(!lstTempTable.Contains(EntityID))
                {
                    lstTempTable.Add(EntityID);
                }
                List<int> lstBillID = lsBills[EntityID];
                StringBuilder strSql = new StringBuilder();
                // The table is named #temp plus the entity ID, which is the name GetTempFilterJoin
                // and GetTempTableDrop build from the same ID.
                strSql.AppendLine(String.Format(" create table #temp{0} ( [ID][int] )", EntityID));
                //200条批量插一次
                List<int> templist = new List<int>();
                // IDs are collected and written as "select X as ID union all select Y as ID"
                // inserts; the check runs after each add, so a batch is written once the list
                // reaches 201 IDs.
                foreach(int id in lstBillID)
                {
                    templist.Add(id);
                    if(templist.Count>200)
                    {
                        strSql.AppendLine(String.Format(" insert into #temp{0}(ID) select ID from ( select  {1} as ID )t", EntityID, String.Join(" as ID union all select ", templist.ToArray())));
                        templist.Clear();
                    }
                }
                // Writes whatever is left after the last full batch; with 450 IDs this inserts
                // 201, then 201, then 48.
                if (templist.Count > 0)
                {
                    strSql.AppendLine(String.Format(" insert into #temp{0}(ID) select ID from ( select  {1} as ID )t", EntityID, String.Join(" as ID union all select ", templist.ToArray())));
                }
                return strSql.ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the WHERE fragment for one bill entity, which starts with " and". It reads
        /// lstTempTable, so GetTempTable for the same entity must already have run.
        /// </summary>
        protected string GetFilter(int EntityID)
        {
            //根据年月拉取初批 
            DateTime dtCurDate = BaseFunc.GetCurPeriodBeginDate(objContext, OrgID, "PMS");
            //如果定时派单，最多只推N个单据，可以中断,根据ID派单
            string strFilter = "";
            // With a bill list, only those bills are taken; with no list, the date range below is
            // used instead.
            if (lsBills != null && lsBills.Count > 0)
            {
                if (lstTempTable.Contains(EntityID))
                {
                    // When a temp table exists, the left join on ft is made to act like an inner
                    // join by requiring a matching ft.ID.
                    strFilter = String.Format(" and ft.ID>0");
                }
                else
                {
                    // With fewer than 100 IDs they go inline, for example IDs 3, 9 and 14 give "
                    // and a.ID in (3,9,14)".
                    strFilter = String.Format(" and a.ID in ({0})", String.Join(",", lsBills[EntityID].ToArray()));
                }
            }
            else
            {
                // Selects one month of bills: from the current period's begin date, inclusive, up
                // to the same day one month later, exclusive, on the entity's own date column.
                strFilter = String.Format(" and a.{0} >='{1}' and a.{0}<'{2}'", GetDateField(EntityID), dtCurDate.ToString("yyyy-MM-dd"), dtCurDate.AddMonths(1).ToString("yyyy-MM-dd"));
            }

            // IsNeedCheck adds the check condition from GetCheckFilter, which subclasses can
            // override.
            if (IsNeedCheck)
            {
                strFilter += GetCheckFilter();
            }


            // Rule-based filters from the template are always appended last, after the ID or date
            // filter and the check filter.
            GetFilterEx(EntityID, ref strFilter); 
            return strFilter;

        }

        /// <summary>
        /// Picks the date column that the period filter tests; billing tolls use the due date,
        /// while unpaid tolls and bail records use their own date fields.
        /// </summary>
        protected virtual string GetDateField(int EntityID)
        {
            string strFilter = "";
            switch(EntityID)
            {
                case EntityDef.jzBillingGeneralToll:
                case EntityDef.jzBillingMeterToll:
                case EntityDef.jzBillingTempToll:
                    strFilter = "ShouldTollDate";
                    break;
                case EntityDef.jzUnChargedGeneralToll:
                case EntityDef.jzUnChargedMeterToll:
                case EntityDef.jzUnChargedTempToll:
                    strFilter = "IncomeDate";
                    break;
                case EntityDef.jzBailRec:
                    strFilter = "ReceivedDate";
                    break;
                case EntityDef.jzBailTransfer:
                    strFilter = "RefundDate";
                    break;
                // Any entity that is not listed falls back to a column named Date.
                default:
                    strFilter = "Date";
                    break;
            }
            return strFilter;
        }
        /// <summary>
        /// By default only rows with a positive CheckID pass when checking is required.
        /// </summary>
        protected virtual string GetCheckFilter()
        {
            return " and a.CheckID>0";
        }


        /// <summary>
        /// Turns the template's rule rows into extra WHERE terms. Rules are grouped by EntityID,
        /// and each group becomes an IN list on that entity's alias from EntityHeader.
        /// </summary>
        protected void GetFilterEx(int EntityID,ref string strFilter)
        {
            // With no rule rows the filter is left unchanged.
            EntityObjectList eolFilterLogic = eoTemplate.GetChildEntityObjects(EntityDef.jzVoucherTemplateJzVoucherRuleBodyMap);
            //判断是否有推单规则
            if (eolFilterLogic.Count > 0)
            {
                //按照类型分组
                System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> dictFilter = new Dictionary<int, List<int>>();
                // Builds the grouping; rules (house, 5) and (house, 7) end up as one entry with
                // IDs [5, 7].
                foreach (EntityObject eoRuleBody in eolFilterLogic)
                {
                    int EntityIDFilter = (int)eoRuleBody.GetProperty("EntityID");
                    int IDFilter = (int)eoRuleBody.GetProperty("RefID");
                    if (dictFilter.ContainsKey(EntityIDFilter))
                    {
                        dictFilter[EntityIDFilter].Add(IDFilter);
                    }
                    else
                    {
                        List<int> ltIDs = new List<int>();
                        ltIDs.Add(IDFilter);
                        dictFilter.Add(EntityIDFilter, ltIDs);
                    }
                }
                // Key 999999 is handled apart from ordinary entity keys; any other key must exist
                // in EntityHeader, or the dictionary indexer throws.
                foreach(KeyValuePair<int,List<int>> kv in dictFilter)
                {
                    //特殊处理
                    if (kv.Key == 999999)
                    {
                        //单据类型 1金额单 2红冲单
                        if (EntityID == EntityDef.jzBailRec)
                        {
                            // The join equals "1" only when the list holds a single 1, which keeps
                            // positive amounts; a list without any 1 keeps negative amounts; a
                            // list with 1 and other values adds nothing.
                            if (String.Join(",", dictFilter[kv.Key].ToArray()) == "1")
                            {
                                // For bail receipts the amount is tested on alias d, while every
                                // other entity tests a.amount.
                                strFilter += String.Format(" and d.amount>0");
                            }
                            else if (!dictFilter[kv.Key].Contains(1))
                            {
                                strFilter += String.Format(" and d.amount<0");
                            }
                        }
                        else
                        {
                            // Same rule as the bail branch, tested on the bill's own amount.
                            if (String.Join(",", dictFilter[kv.Key].ToArray()) == "1")
                            {
                                //红冲判断收付 有法可依 
                                strFilter += String.Format(" and a.amount>0");
                            }
                            else if (!dictFilter[kv.Key].Contains(1))
                            {
                                strFilter += String.Format(" and a.amount<0");
                            }
                        }
                    }
                    else
                    {
                        // For example, a house group [5, 7] becomes " and h.ID in (5,7)", since
                        // house maps to alias h.
                        strFilter += String.Format(" and {0}.ID in ({1})", EntityHeader[kv.Key], String.Join(",", dictFilter[kv.Key].ToArray()));
                    }
                }
            }
        }


        /// <summary>
        /// Sets the three lookups that tie entity IDs to query aliases, row columns and table
        /// names; the aliases must match the join aliases written in GetSql.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            // EntityHeader gives SQL aliases for GetFilterEx; its letters o, h, c, i, b, m and u
            // are the aliases the toll selects join under.
            EntityHeader = new Dictionary<int, string>();
            EntityHeader.Add(EntityDef.jzOrganization, "o");
            EntityHeader.Add(EntityDef.jzHouse, "h");
            EntityHeader.Add(EntityDef.jzCustomer, "c");
            EntityHeader.Add(EntityDef.jzTollItem, "i");
            EntityHeader.Add(EntityDef.jzBuild, "b");
            EntityHeader.Add(EntityDef.jzCommunity, "m");
            EntityHeader.Add(EntityDef.jzOwnerProperty, "u");


            //在此时列列名必须和对象名与表名对应，键值列取ID。 只有班车需要特殊处理
            EntityCol = new Dictionary<int, string>();
            // EntityCol names the result-row column holding each entity's ID; GetAccount and
            // GetBaseDataAccount read rows through it.
            EntityCol.Add(EntityDef.jzOrganization, "OrganizationID");
            EntityCol.Add(EntityDef.jzHouse, "HouseID");
            EntityCol.Add(EntityDef.jzCustomer, "CustomerID");
            EntityCol.Add(EntityDef.jzTollItem, "TollItemID");
            EntityCol.Add(EntityDef.jzBuild, "BuildID");
            EntityCol.Add(EntityDef.jzCommunity, "CommunityID");
            // The foregift item shares the TollItemID column, so its lookups read the toll item ID
            // of the row.
            EntityCol.Add(EntityDef.jzForegiftItem, "TollItemID");
            EntityCol.Add(EntityDef.jzOwnerProperty, "OwnerPropertyID");

            // EntityTable gives the database table behind each entity ID.
            EntityTable = new Dictionary<int, string>();
            EntityTable.Add(EntityDef.jzOrganization, "jzOrganization");
            EntityTable.Add(EntityDef.jzHouse, "jzHouse");
            EntityTable.Add(EntityDef.jzCustomer, "jzCustomer");
            EntityTable.Add(EntityDef.jzTollItem, "jzTollItem");
            EntityTable.Add(EntityDef.jzBuild, "jzBuild");
            EntityTable.Add(EntityDef.jzCommunity, "jzCommunity");
            EntityTable.Add(EntityDef.jzForegiftItem, "jzForegiftItem");
            EntityTable.Add(EntityDef.jzOwnerProperty, "jzOwnerProperty");
        }

        /// <summary>
        /// Fills the entry's abstract template for one row. First each "&lt;...&gt;" condition
        /// block is resolved, then GetAbstractValue fills the plain [..] placeholders.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            string result = eoEntry.GetProperty("VoucherAbstract").ToString();
            // Each pass takes the next "<...>" block. If neither condition key matches, the block
            // is left as it is and the search moves past it.
            int searchPos = 0;
            // The loop goes on while a "<" at or after searchPos has a later ">". A replaced block
            // vanishes from result, so the search restarts from the same position.
            while (result.IndexOf("<", searchPos) >= 0 && result.IndexOf(">", result.IndexOf("<", searchPos)) > 0)
            {
                int startPos = result.IndexOf("<", searchPos);
                int endPos = result.IndexOf(">", startPos);
                string condition = result.Substring(startPos, endPos - startPos + 1);
                string strT = "";
                bool replaced = false;
                // GetConditionValue returns true whenever the block holds the key, even when the
                // item does not match; in that case strT comes back empty and the block is
                // removed.
                if (GetConditionValue(condition, dr, "TollItem", "[收费项目]", ref strT))
                {
                    result = result.Replace(condition, strT);
                    replaced = true;
                }
                strT = "";
                // strT is reset first, so an earlier value cannot leak in. After a TollItem match
                // the block is already gone from result, and this Replace finds nothing.
                if (GetConditionValue(condition, dr, "SettleType", "[结算方式]", ref strT))
                {
                    result = result.Replace(condition, strT);
                    replaced = true;
                }
                // A block with neither key is kept as literal text, and searchPos moves one past
                // its "<" so the loop cannot stop on it again.
                if (!replaced)
                {
                    searchPos = startPos + 1;
                }
            }
            // Placeholders inside the kept text, including any left in unresolved blocks, are
            // filled here.
            result = GetAbstractValue(dr, result);
            return result;
        }


        /// <summary>
        /// Same condition and placeholder pass as GetAbstract, applied to the header abstract
        /// template.
        /// </summary>
        protected override string GetHeaderAbstract(EntityObject eoEntry, DataRow dr)
        {
            // If the entry's entity map has no VoucherHeaderAbstract column, an empty template is
            // used instead of reading the property.
            string result = eoEntry.EntityMap.GetDataEntityCol("VoucherHeaderAbstract") == null ? "" : eoEntry.GetProperty("VoucherHeaderAbstract")?.ToString();
            //先对[]中内容替换，
            //实现条件代入摘要 <如果收费项目(物业费)则[物业]> 
            int searchPos = 0;
            while (result.IndexOf("<", searchPos) >= 0 && result.IndexOf(">", result.IndexOf("<", searchPos)) > 0)
            {
                int startPos = result.IndexOf("<", searchPos);
                int endPos = result.IndexOf(">", startPos);
                string condition = result.Substring(startPos, endPos - startPos + 1);
                string strT = "";
                bool replaced = false;
                if (GetConditionValue(condition, dr, "TollItem", "[收费项目]", ref strT))
                {
                    result = result.Replace(condition, strT);
                    replaced = true;
                }
                strT = "";
                if (GetConditionValue(condition, dr, "SettleType", "[结算方式]", ref strT))
                {
                    result = result.Replace(condition, strT);
                    replaced = true;
                }
                // As in GetAbstract, an unmatched block is skipped by moving searchPos one past
                // its start.
                if (!replaced)
                {
                    searchPos = startPos + 1;
                }
            }
            // Placeholders are filled once all condition blocks have been handled.
            result = GetAbstractValue(dr, result);
            return result;
        }


        /// <summary>
        /// Resolves one "&lt;...&gt;" block against a row field. It returns true if the block names
        /// Key, and sets strResult to the block's text when the field equals the value in
        /// parentheses, or to empty otherwise.
        /// </summary>
        protected virtual bool GetConditionValue(string condition, DataRow dr, string FieldName, string Key, ref string strResult)
        {
            //必须至少有一个满足条件
            string strCondition = condition;
            // The block starts with "<", so a key that is present is found at position 1 or later,
            // and the greater-than-zero test is enough.
            if (strCondition.IndexOf(Key) > 0)
            {
                // Only the first "(" and the first ")" are used, so the compared value cannot
                // itself hold parentheses.
                int startPos = strCondition.IndexOf("(");
                int endPos = strCondition.IndexOf(")");
                // Without a valid pair of parentheses, strResult keeps the value the caller passed
                // in, which both callers set to empty, so the block is removed.
                if (startPos > 0 && endPos > startPos)
                {
                    //根据类型取收费项目或者结算方式
                    string strTollItem = condition.Substring(startPos + 1, endPos - startPos - 1);
                    // The result text is what is left of the block once the key, the marker words,
                    // "=", the parenthesized value and the angle brackets are stripped.
                    strResult = strCondition.Replace(Key, "");

                    // "如果完" is removed before "如果"; in the other order, a stray "完" would stay
                    // behind.
                    strResult = strResult.Replace("如果完", "");
                    strResult = strResult.Replace("如果", "");
                    strResult = strResult.Replace("=", "");
                    strResult = strResult.Replace("(" + strTollItem + ")", "");
                    // "否则" goes before "则", otherwise removing "则" first would leave "否" in the
                    // text.
                    strResult = strResult.Replace("否则", "");
                    strResult = strResult.Replace("则", "");
                    strResult = strResult.Replace("<", "");
                    strResult = strResult.Replace(">", "");

                    // For example, the block "<如果[收费项目](物业费)则物业收入>" gives "物业收入" when the row's
                    // TollItem trims to "物业费", and "" for any other item.
                    if (BaseFunc.isNull(dr[FieldName], "").ToString().Trim() == strTollItem)
                    {
                        strResult = GetAbstractValue(dr, strResult);
                    }
                    else
                    {
                        strResult = "";
                    }
                    strResult = strResult.Trim();
                }
                // True means the block was handled, whether or not the item matched, so the caller
                // replaces it either way.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces fixed bracket placeholders with row values. OrgName, Customer, Date,
        /// CommunityName, CommunityNumber and House are read unconditionally, so the row must have
        /// those columns; the others are replaced only if their column exists.
        /// </summary>
        protected virtual string GetAbstractValue(DataRow dr, string VoucherAbstract)
        {
            // A null value becomes an empty string through BaseFunc.isNull, so the placeholder is
            // removed, not left in the text.
            VoucherAbstract = VoucherAbstract.Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString());
            //有的账单没有单号
            if (dr.Table.Columns.Contains("BillNo"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[单号]", BaseFunc.isNull(dr["BillNO"], "").ToString());
            }
            else
            {
                VoucherAbstract = VoucherAbstract.Replace("[单号]", "");
            }
            VoucherAbstract = VoucherAbstract.Replace("[客户]", BaseFunc.isNull(dr["Customer"], "").ToString());
            // Date is converted directly, so a null Date would fail the conversion; every toll
            // branch in GetSql fills Date from ShouldTollDate.
            VoucherAbstract = VoucherAbstract.Replace("[日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"));
            VoucherAbstract = VoucherAbstract.Replace("[管理区]", BaseFunc.isNull(dr["CommunityName"], "").ToString());
            VoucherAbstract = VoucherAbstract.Replace("[管理区代码]", BaseFunc.isNull(dr["CommunityNumber"], "").ToString());
            VoucherAbstract = VoucherAbstract.Replace("[房间]", BaseFunc.isNull(dr["House"], "").ToString());
            if (dr.Table.Columns.Contains("ChargePeriod"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[计费期间]", BaseFunc.isNull(dr["ChargePeriod"], "").ToString());
            }
            if (dr.Table.Columns.Contains("Periods"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[期间]", BaseFunc.isNull(dr["Periods"], "").ToString());
                VoucherAbstract = VoucherAbstract.Replace("[收款期间]", BaseFunc.isNull(dr["Periods"], "").ToString());
            }
            else
            {
                // Without a Periods column, [期间] becomes the row date as year and month digits,
                // and [收款期间] takes YearPeriod, which GetSql computes as year times 100 plus month.
                VoucherAbstract = VoucherAbstract.Replace("[期间]", Convert.ToDateTime(dr["Date"]).ToString("yyyyMM"));
                VoucherAbstract = VoucherAbstract.Replace("[收款期间]", BaseFunc.isNull(dr["YearPeriod"], "").ToString());
            }

            if (dr.Table.Columns.Contains("RecDate"))
            {
                // [收款日期] uses the year, month and day form with Chinese unit markers, falling back
                // to Date when the row has no RecDate.
                VoucherAbstract = VoucherAbstract.Replace("[收款日期]", Convert.ToDateTime(dr["RecDate"]).ToString("yyyy年MM月dd日"));
            }
            else
            {
                VoucherAbstract = VoucherAbstract.Replace("[收款日期]", Convert.ToDateTime(dr["Date"]).ToString("yyyy年MM月dd日"));
            }

            if (dr.Table.Columns.Contains("Description"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[备注]", BaseFunc.isNull(dr["Description"], "").ToString());
            }
            // The TollItem column serves both [收费项目] and the deposit item placeholder below, just
            // as TollItemNumber serves both code placeholders.
            if (dr.Table.Columns.Contains("TollItem"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[收费项目]", BaseFunc.isNull(dr["TollItem"], "").ToString());
            }
            if (dr.Table.Columns.Contains("TollItemNumber"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[收费项目代码]", BaseFunc.isNull(dr["TollItemNumber"], "").ToString());
            }
            if (dr.Table.Columns.Contains("TollItem"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[保证金项目]", BaseFunc.isNull(dr["TollItem"], "").ToString());
            }
            if (dr.Table.Columns.Contains("TollItemNumber"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[保证金代码]", BaseFunc.isNull(dr["TollItemNumber"], "").ToString());
            }
            if (dr.Table.Columns.Contains("SettleType"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[结算方式]", BaseFunc.isNull(dr["SettleType"], "").ToString());
            }
            if (dr.Table.Columns.Contains("SettleAccount"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[结算账号]", BaseFunc.isNull(dr["SettleAccount"], "").ToString());
            }
            if (dr.Table.Columns.Contains("TransNo"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[交易号]", BaseFunc.isNull(dr["TransNo"], "").ToString());
            }
            if (dr.Table.Columns.Contains("InvoiceNumber"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[发票号]", BaseFunc.isNull(dr["InvoiceNumber"], "").ToString());
            }
            if (dr.Table.Columns.Contains("SysUser"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[制单人]", BaseFunc.isNull(dr["SysUser"], "").ToString());
            }
            if (dr.Table.Columns.Contains("BuildName"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[楼宇]", BaseFunc.isNull(dr["BuildName"], "").ToString());
            }
            if (dr.Table.Columns.Contains("RedOffsetFlag"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[红冲标识]", BaseFunc.isNull(dr["RedOffsetFlag"], "").ToString().Trim());
            }
            if (dr.Table.Columns.Contains("RedSourceBill"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[红冲源单号]", BaseFunc.isNull(dr["RedSourceBill"], "").ToString().Trim());
            }
            // TransNo fills [交易号] untrimmed and [银行流水号] trimmed.
            if (dr.Table.Columns.Contains("TransNo"))
            {
                VoucherAbstract = VoucherAbstract.Replace("[银行流水号]", BaseFunc.isNull(dr["TransNo"], "").ToString().Trim());
            }

            return VoucherAbstract;
        }


        /// <summary>
        /// Returns SQL that takes the tax part out of a tax-inclusive amount, rounded to digit
        /// places. With Amount 113 and TaxRate 13 it gives round(113 × 0.13 / 1.13, 2) = 13.00, so
        /// AmountNoTax is 100.
        /// </summary>
        private string GetAmountTax(string Amountstring, int digit = 2)
        {
            // sqlserver中float型散户精度最大能到15，带点的数字就会自动变成float类型进行计算，可能会有问题
            // 在外边包一层 round(a/b,2)*convert(numeric(19,6),0.17)/convert(numeric(19,6),1.17) 
            //在具体显示的时候格式化为保留两点小数，中间的除法也要保留到相应位数，否则就会被截掉小数，截取最靠外边的round（）一层+appFormat处理显示
            //saleNumber 保留位数
            return String.Format("round({0} * (a.taxRate/100.00) / ((100 + a.TaxRate) / 100.00),{1})", Amountstring, digit);
        }


        /// <summary>
        /// Gives the left join to the entity's temp ID table, or nothing; GetFilter's "ft.ID&gt;0"
        /// depends on this join being present.
        /// </summary>
        protected string GetTempFilterJoin(int EntityID)
        {
            if (lstTempTable.Contains(EntityID))
            {
                return String.Format(" left join #temp{0} ft on a.ID=ft.ID", EntityID);
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Drops the temp table made for the entity; GetSql puts these statements after all the
        /// selects in the same batch.
        /// </summary>
        protected string GetTempTableDrop(int EntityID)
        {
            if (lstTempTable.Contains(EntityID))
            {
                return String.Format(" drop table #temp{0}", EntityID);
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Left-joins the toll blacklist on the given key column; the isTollBlack column reads z
        /// only when the house-black settings are enabled.
        /// </summary>
        protected string GetTollBlackJoin(string strKey, string strTableNameAs = "a", string strTableNameAsKey = "ID")
        {
            return String.Format(" left join jzTollBlackList z on {1}.{2}=z.{0}", strKey, strTableNameAs, strTableNameAsKey);
        }

        /// <summary>
        /// Builds the whole batch: temp table creation, up to three toll selects joined by union
        /// all, then temp table drops. Each branch must give the same columns in the same order for
        /// the union to work.
        /// </summary>
        protected override string GetSql()
        {
            // Profile value 810 is a month threshold; when it is positive, the house-black and
            // toll-black columns are computed, and otherwise both are the constant 0.
            object objMonthCount = SystemProfile.GetSystemProfileValueByID(this.objContext, 810, OrgID);
            string strFilterHouseBlack = ",0 as isHouseBlack";
            object objHouseBlackTollItem = SystemProfile.GetSystemProfileValueByID(this.objContext, 809, this.OrgID);
            string strKeepCompHouseBlack = "";
            string strSettleAct = "";
            string strFilterTollBlack = ",0 as isTollBlack";
            // The threshold is formatted straight into the SQL; only a value that converts to a
            // positive integer turns the extra logic on.
            if (objMonthCount != null && Convert.ToInt32(objMonthCount) > 0)
            {
                string strFilterHouseBlackTollItem = "";

                if (objHouseBlackTollItem != null && objHouseBlackTollItem.ToString().Trim() != "")
                {
                    // Profile 809 holds toll item numbers; "A01,B02" becomes " and i.Number in
                    // ('A01','B02')", and a single value becomes an equality test.
                    if (objHouseBlackTollItem.ToString().IndexOf(",") > 0)
                    {
                        strFilterHouseBlackTollItem = String.Format(" and i.Number in ('{0}')", objHouseBlackTollItem.ToString().Trim().Replace("'", "''").Replace(",", "','"));
                    }
                    else
                    {
                        strFilterHouseBlackTollItem = String.Format(" and i.Number = '{0}'", objHouseBlackTollItem.ToString().Trim().Replace("'", "''"));
                    }
                }

                // A house is flagged when its count of unpaid months reaches the threshold; for
                // general and meter tolls the row must also have TollGetTypeID below 3.
                strFilterHouseBlack = String.Format(", case when ht.TollMonths>={0} and a.TollGetTypeID<3 {1} then 1 else 0 end as isHouseBlack", objMonthCount, strFilterHouseBlackTollItem);
                // The variant without the TollGetTypeID test, used only in the temporary toll
                // branch.
                strKeepCompHouseBlack = String.Format(", case when ht.TollMonths>={0}  {1} then 1 else 0 end as isHouseBlack", objMonthCount, strFilterHouseBlackTollItem);
                // A bill counts as toll-black when a blacklist row matched and it is not
                // cancelled.
                strFilterTollBlack = String.Format(",case when z.ID >0 and z.isCancel=0 then 1 else 0 end as isTollBlack ");
                // The ht subquery counts, for each house in this organization, the distinct unpaid
                // year-months across the three toll tables, limited to months up to that
                // organization's latest current period.
                strSettleAct = String.Format(""
                    + " left join (\r\n" //已经考虑了跨期的问题，因为账单不能跨期，所以要smarttoll账期之前的才算
                    + "select houseid,count(distinct(YearMonth)) as TollMonths from (\r\n"
                    + "select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID \r\n"
                    + "    from  jzGeneralToll a left join jzTollItem i on a.TollItemID=i.id\r\n"
                    + "left join jzHouse h on a.HouseID=h.ID\r\n"
                    + "left join (select OrganizationID,Max(Year*100+Period) as YearPeriod from jzCurrentPeriod Group By OrganizationID ) w on h.OrganizationID=w.OrganizationID\r\n"
                    + "\r\n"
                    + "where a.Received=0  and TollGetTypeID<3 and h.OrganizationID={0} {1} and Year(ShouldTollDate)*100+Month(ShouldTollDate)<=w.YearPeriod \r\n"
                    + "union \r\n"
                    + "select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID \r\n"
                    + "    from  jzMeterToll a left join jzTollItem i on a.TollItemID=i.id \r\n"
                    + "left join jzHouse h on a.HouseID=h.ID \r\n"
                    + "left join (select OrganizationID,Max(Year*100+Period) as YearPeriod from jzCurrentPeriod Group By OrganizationID ) w on h.OrganizationID=w.OrganizationID\r\n"
                    + "\r\n"
                    + "where Received=0  and h.OrganizationID={0} {1} and Year(ShouldTollDate)*100+Month(ShouldTollDate)<=w.YearPeriod \r\n"
                    + "union\r\n"
                    + "select Year(ShouldTollDate)*100+Month(ShouldTollDate) as YearMonth,HOuseID \r\n"
                    + "    from  jzTempToll a left join jzTollItem i on a.TollItemID=i.id \r\n"
                    + "left join jzHouse h on a.HouseID=h.ID \r\n"
                    + "left join (select OrganizationID,Max(Year*100+Period) as YearPeriod from jzCurrentPeriod Group By OrganizationID ) w on h.OrganizationID=w.OrganizationID\r\n"
                    + "\r\n"
                    + "where Received=0 and h.OrganizationID={0} {1}  and Year(ShouldTollDate)*100+Month(ShouldTollDate)<=w.YearPeriod \r\n"
                    + ") t group by HouseID \r\n"
                    + ") ht on a.HouseID=ht.HOuseID", OrgID,strFilterHouseBlackTollItem);
            }
            else
            {
                // With the feature off, the three column strings are set to constants and
                // strSettleAct stays empty, so no ht join is added.
                strFilterHouseBlack = String.Format(",0 as isHouseBlack");
                strKeepCompHouseBlack = String.Format(",0 as isHouseBlack");
                strFilterTollBlack = String.Format(",0 as isTollBlack");
            }


            // GeneralToll
            StringBuilder sb = new StringBuilder();

            //临时表的创建
            lstTempTable = new List<int>();
            // Temp tables are built before any select text, which also fills lstTempTable so that
            // GetFilter and the join helpers see it.
            if (lsBills != null)
            {
                sb.AppendLine(GetTempTable(EntityDef.jzBillingGeneralToll));
                sb.AppendLine(GetTempTable(EntityDef.jzBillingMeterToll));
                sb.AppendLine(GetTempTable(EntityDef.jzBillingTempToll));
            }
 
            // intUnion counts the branches added so far, so "union all" goes only between
            // branches; a null bill map means every toll type is included.
            int intUnion = 0;
            if (lsBills == null || lsBills.ContainsKey(EntityDef.jzBillingGeneralToll))
            {
                intUnion++;
                // Placeholders: {0} organization filter, {1} GetFilter, {2} account columns, {3}
                // item columns, {4} tax on Amount, {5} temp join, {6} ht join, {7} house-black
                // column, {8} six-digit tax on ActualAmount, {9} blacklist join, {10} toll-black
                // column. The vt subquery sums cash and bank lines paid in a month before the
                // bill's due month.
                sb.AppendLine(String.Format(
 @"select a.BillNO,year(a.ShouldTollDate)*100+MOnth(a.ShouldTollDate) as YearPeriod, a.ShouldTollDate as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,b.Name as BuildName
                ,a.TollItemID,a.Amount,a.ActualAmount,a.TaxRate,a.TaxAmount
                ,a.ActualAmount-a.TaxAmount as NoTaxAmount,' ' as SettleType,' ' as SettleAccount
               , {4} as AmountTax  ,a.amount-({4}) as  AmountNoTax


               ,{8} as TaxAmount6
               ,a.ActualAmount-{8} as NoTaxAmount6

               ,isNull(vt.Amount,0) as PreRecAmount,isNull(vt.TaxAmount,0) as PreRecTaxAmount,isNull(vt.Amount,0)-isNull(vt.TaxAmount,0) as PreRecNoTaxAmount

                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
               ,case when x.id is null then ' ' else '红冲' end as RedOffsetFlag,case when x.id is null then ' ' else xt.BillNo end as RedSourceBill,a.Description
               ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,a.TollGetTypeID as TollGetTypeID,a.ShouldTollDate
               {7}
 {10}
                ,601 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}   
                ,c.PropertyCustomerAttributeID
                from jzGeneralToll a left join jzCustomer c on a.CustomerID=c.ID
                             left join jzOrganization o on c.OrganizationID=o.ID
                             left join jzHouse h on a.HouseID=h.ID
                             left join jzTollItem i on a.TollItemID=i.ID
                             left join jzSysUser s on a.PreparerID=s.ID
                             left join jzBuild b on h.BuildID=b.ID
                             left join jzCommunity m on b.CommunityID=m.ID
                             left join jzGeneralTollOffset x on a.ID=x.TargetTollID
                             left join jzGeneralToll xt on x.SourceTollID=xt.ID
                             left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                             left join (select TollID,Sum(Amount) as Amount,Sum(TaxAmount) as TaxAmount from (
                                                     select a.GeneralTollID as tollID,a.Amount,a.TaxAmount from jzCashJnlGeneralTollItem a left join jzGeneralToll b on a.GeneralTollID=b.ID
                                                          left join jzCashJnl c on a.CashJnlID=c.ID
                                                          where Year(c.Date)*100+Month(c.Date)<Year(b.ShouldTollDate)*100+Month(b.ShouldTollDate)

              union all
            select a.GeneralTollID as tollID,a.Amount,a.TaxAmount from jzBankJnlGeneralTollItem a left join jzGeneralToll b on a.GeneralTollID=b.ID
                                                          left join jzBankJnl c on a.BankJnlID=c.ID
                                                          where Year(c.Date)*100+Month(c.Date)<Year(b.ShouldTollDate)*100+Month(b.ShouldTollDate) and c.Amount<>0
                                         ) t group by TollID 
                                        ) vt  on a.ID=vt.TollID
                {5}
                {6} 
                {9}
                where 1=1 and a.isTrans=0 {0} {1} " + "\r\n\r\n"
                , OrgID > 0 ? String.Format("and c.OrganizationID={0}", OrgID):"",GetFilter(EntityDef.jzBillingGeneralToll),GetAccountSelect(),GetItemSelect()
                ,GetAmountTax("a.Amount"),GetTempFilterJoin(EntityDef.jzBillingGeneralToll), strSettleAct, strFilterHouseBlack, GetAmountTax("a.ActualAmount",6), GetTollBlackJoin("GeneralTollID","a","ID"), strFilterTollBlack));
            }


            if (lsBills == null || lsBills.ContainsKey(EntityDef.jzBillingMeterToll))
            {

                // The meter branch follows the general one; its select list keeps the same column
                // order, tagging rows with its own EntityID value and joining the meter offset and
                // journal tables.
                if (intUnion > 0)
                {
                    sb.AppendLine(" union all ");
                }
                intUnion++;
                sb.AppendLine(String.Format(@"select a.BillNO,year(a.ShouldTollDate)*100+MOnth(a.ShouldTollDate) as YearPeriod, a.ShouldTollDate as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,b.Name as BuildName
                ,a.TollItemID,a.Amount,a.ActualAmount,a.TaxRate,a.TaxAmount,a.ActualAmount-a.TaxAmount as NoTaxAmount,' ' as SettleType,' ' as SettleAccount
                 , {4} as AmountTax  ,a.amount-({4}) as AmountNoTax 
                ,{8} as TaxAmount6
               ,a.ActualAmount-{8} as NoTaxAmount6

    ,isNull(vt.Amount,0) as PreRecAmount,isNull(vt.TaxAmount,0) as PreRecTaxAmount,isNull(vt.Amount,0)-isNull(vt.TaxAmount,0) as PreRecNoTaxAmount

                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
 ,case when x.id is null then ' ' else '红冲' end as RedOffsetFlag,case when x.id is null then ' ' else xt.BillNo end as RedSourceBill ,a.Description
       ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,a.TollGetTypeID as TollGetTypeID,a.ShouldTollDate
{7}
{10}
                ,602 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzMeterToll a left join jzCustomer c on a.CustomerID=c.ID
                             left join jzOrganization o on c.OrganizationID=o.ID
                             left join jzHouse h on a.HouseID=h.ID
                             left join jzTollItem i on a.TollItemID=i.ID
                             left join jzSysUser s on a.PreparerID=s.ID
                             left join jzBuild b on h.BuildID=b.ID
                             left join jzCommunity m on b.CommunityID=m.ID
   left join jzMeterTollOffset x on a.ID=x.TargetTollID
                             left join jzMeterToll xt on x.SourceTollID=xt.ID
                             left join jzOwnerProperty u on u.ID=h.OwnerPropertyID

            left join (select TollID,Sum(Amount) as Amount,Sum(TaxAmount) as TaxAmount from (
                                                     select a.MeterTollID as tollID,a.Amount,a.TaxAmount from jzCashJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
                                                          left join jzCashJnl c on a.CashJnlID=c.ID
                                                          where Year(c.Date)*100+Month(c.Date)<Year(b.ShouldTollDate)*100+Month(b.ShouldTollDate)

              union all
            select a.MeterTollID as tollID,a.Amount,a.TaxAmount from jzBankJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
                                                          left join jzBankJnl c on a.BankJnlID=c.ID
                                                          where Year(c.Date)*100+Month(c.Date)<Year(b.ShouldTollDate)*100+Month(b.ShouldTollDate) and c.Amount<>0
                                         ) t group by TollID 
                                        ) vt  on a.ID=vt.TollID
{5}
{6}
{9}
                where 1=1 and a.isTrans=0 {0} {1}
" + "\r\n", OrgID > 0 ? String.Format("and c.OrganizationID={0}", OrgID) : "",GetFilter(EntityDef.jzBillingMeterToll),GetAccountSelect(),GetItemSelect()
                ,GetAmountTax("a.Amount"),GetTempFilterJoin(EntityDef.jzBillingMeterToll), strSettleAct, strFilterHouseBlack, GetAmountTax("a.ActualAmount", 6), GetTollBlackJoin("MeterTollID", "a", "ID"), strFilterTollBlack));
            }

            // The temporary toll branch outputs 0 as TollGetTypeID and uses strKeepCompHouseBlack
            // in place of the general house-black column.
            if (lsBills == null || lsBills.ContainsKey(EntityDef.jzBillingTempToll))
            {
                if (intUnion > 0)
                {
                    sb.AppendLine(" union all ");
                }
                intUnion++;
                sb.AppendLine(String.Format(@"select a.BillNO,year(a.ShouldTollDate)*100+MOnth(a.ShouldTollDate) as YearPeriod, a.ShouldTollDate as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser,b.Name as BuildName
                ,a.TollItemID,a.Amount,a.ActualAmount,a.TaxRate,a.TaxAmount,a.ActualAmount-a.TaxAmount as NoTaxAmount,' ' as SettleType,' ' as SettleAccount
  , {4} as AmountTax ,a.amount-({4}) as  AmountNoTax 
        ,{8} as TaxAmount6
               ,a.ActualAmount-{8} as NoTaxAmount6

    ,isNull(vt.Amount,0) as PreRecAmount,isNull(vt.TaxAmount,0) as PreRecTaxAmount,isNull(vt.Amount,0)-isNull(vt.TaxAmount,0) as PreRecNoTaxAmount

                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber
 ,case when x.id is null then ' ' else '红冲' end as RedOffsetFlag,case when x.id is null then ' ' else xt.BillNo end as RedSourceBill ,a.Description
       ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,0 as TollGetTypeID,a.ShouldTollDate
{7}
{10}
                ,604 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzTempToll a left join jzCustomer c on a.CustomerID=c.ID
                             left join jzOrganization o on c.OrganizationID=o.ID
                             left join jzHouse h on a.HouseID=h.ID
                             left join jzTollItem i on a.TollItemID=i.ID
                             left join jzSysUser s on a.PreparerID=s.ID
                             left join jzBuild b on h.BuildID=b.ID
                             left join jzCommunity m on b.CommunityID=m.ID
  left join jzTempTollOffset x on a.ID=x.TargetTollID
                             left join jzTempToll xt on x.SourceTollID=xt.ID
                             left join jzOwnerProperty u on u.ID=h.OwnerPropertyID

     left join (select TollID,Sum(Amount) as Amount,Sum(TaxAmount) as TaxAmount from (
                                                     select a.TempTollID as tollID,a.Amount,a.TaxAmount from jzCashJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
                                                          left join jzCashJnl c on a.CashJnlID=c.ID
                                                          where Year(c.Date)*100+Month(c.Date)<Year(b.ShouldTollDate)*100+Month(b.ShouldTollDate)

              union all
            select a.TempTollID as tollID,a.Amount,a.TaxAmount from jzBankJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
                                                          left join jzBankJnl c on a.BankJnlID=c.ID
                                                          where Year(c.Date)*100+Month(c.Date)<Year(b.ShouldTollDate)*100+Month(b.ShouldTollDate) and c.Amount<>0
                                         ) t group by TollID 
                                        ) vt  on a.ID=vt.TollID
{5}
{6}
{9}
                where 1=1 and a.isTrans=0 {0} {1}
" + "\r\n", OrgID > 0 ? String.Format("and c.OrganizationID={0}", OrgID) : "" ,GetFilter(EntityDef.jzBillingTempToll),GetAccountSelect(),GetItemSelect()
                ,GetAmountTax("a.Amount"),GetTempFilterJoin(EntityDef.jzBillingTempToll), strSettleAct, strKeepCompHouseBlack, GetAmountTax("a.ActualAmount", 6), GetTollBlackJoin("TempTollID", "a", "ID"), strFilterTollBlack));
            }


            // Drops run only for entities that got a temp table in this call.
            if (lstTempTable != null)
            {
                if (lstTempTable.Contains(EntityDef.jzBillingGeneralToll))
                {
                    sb.AppendLine(GetTempTableDrop(EntityDef.jzBillingGeneralToll));
                }
                if (lstTempTable.Contains(EntityDef.jzBillingMeterToll))
                {
                    sb.AppendLine(GetTempTableDrop(EntityDef.jzBillingMeterToll));
                }
                if (lstTempTable.Contains(EntityDef.jzBillingTempToll))
                {
                    sb.AppendLine(GetTempTableDrop(EntityDef.jzBillingTempToll));
                }
            }
            // All statements are returned as one string, so the temp tables live only for that
            // batch.
            return sb.ToString();
        }


        /// <summary>
        /// Loads mapped accounts for every base-data account type of the template, using one query
        /// per type, and returns null when the template has none.
        /// </summary>
        protected override DataSet GetBaseDataAccount(DataTable dt)
        {
            // A null result is only reached here; GetAccount reads the DataSet only for entries
            // with a positive type ID.
            if (eolBaseDataAct.Count == 0)
            {
                return null;
            }


            DataSet dsAct = new DataSet();
            NativeQueryCommand nqc = new NativeQueryCommand();
            List<NativeQueryCommand> eoCmd = new List<NativeQueryCommand>();
            // Each type's rows come back in a table named "act" plus the type's primary key, which
            // is the name GetAccount looks up.
            foreach (EntityObject eoVirtualAct in eolBaseDataAct)
            {
                nqc = new NativeQueryCommand();
                // A map with a parent object uses two keys: BillID matches the parent entity's IDs
                // and ChildItemID matches the map's own IDs.
                if (eoVirtualAct.GetRelatedObject("BaseDataAccountMapID").ParentObject != null)
                {
                    //两个键的
                    int intParentEntityID = (int)eoVirtualAct.GetRelatedObject("BaseDataAccountMapID").ParentObject.GetProperty("EntityID");
                    // The h subquery lists the voucher's organization as Level 100 together with
                    // its ancestors at their ParentLevel; "h.OrgID>0" keeps only mappings owned by
                    // one of them, and Level desc puts the highest level first.
                    nqc.CommandText =
                    String.Format(
@"select h.Level,BillID,ChildItemID,Account,VoucherItemRuleID from jzBaseDataActMapData 
                a left join (
	                select {3} as OrgID,100 as Level 
	                union
	                select ParentID as OrgID,Level=ParentLevel from jzOrganization_hiberarchy where ChildID ={3}
                ) h on a.OrganizationID=h.OrgID
                where BaseDataAccountMapID={0} and BaseDataActTypeID={1} and a.BillID in ({4}) and a.ChildItemID in ({2}) and h.OrgID>0
                order by h.Level desc
", eoVirtualAct.GetProperty("BaseDataAccountMapID"), eoVirtualAct.PrimaryKeyValue, GetActBillIDs(dt, (int)eoVirtualAct.GetProperty("BaseDataAccountMapID")), OrgID, GetActBillIDs(dt, EntityCol[intParentEntityID]));
                }
                else
                {
                    //只有实体键的
                    nqc.CommandText =
                        String.Format(
@"select h.Level,BillID,Account,VoucherItemRuleID from jzBaseDataActMapData 
                a left join (
	                select {3} as OrgID,100 as Level 
	                union
	                select ParentID as OrgID,Level=ParentLevel from jzOrganization_hiberarchy where ChildID ={3}
                ) h on a.OrganizationID=h.OrgID
                where BaseDataAccountMapID={0} and BaseDataActTypeID={1} and a.BillID in ({2}) and h.OrgID>0
                order by h.Level desc
", eoVirtualAct.GetProperty("BaseDataAccountMapID"), eoVirtualAct.PrimaryKeyValue, GetActBillIDs(dt, (int)eoVirtualAct.GetProperty("BaseDataAccountMapID")), OrgID);

                }
                // This table name is what GetAccount builds from BaseDataActTypeID to find these
                // rows.
                nqc.DataTableName = "act" + eoVirtualAct.PrimaryKeyValue;
                eoCmd.Add(nqc);
            }

            // All commands are sent in one call, and each result fills its named table.
            return objContext.GetDataSetFromDataStore(eoCmd);
        }
        /// <summary>
        /// Collects the distinct values of one column as a comma list for an IN clause. Rows with
        /// HouseID 5, 5, null, 8 give "5,0,8", since null becomes 0.
        /// </summary>
        protected string GetActBillIDs(DataTable dt, string field)
        {
            System.Collections.ArrayList ltBillIds = new System.Collections.ArrayList();
            // An empty column name gives "0", so the IN list still has an entry.
            if (field == "")
            {
                return "0";
            }
            else
            {
                // The ArrayList holds the string forms, so duplicates are compared as text.
                foreach (DataRow dr in dt.Rows)
                {
                    if (!ltBillIds.Contains(BaseFunc.isNull(dr[field], (int)0).ToString()))
                    {
                        ltBillIds.Add(BaseFunc.isNull(dr[field], (int)0).ToString());
                    }
                }

                return String.Join(",", ltBillIds.ToArray());
            }
        }


        /// <summary>
        /// Returns the account for one entry and row, and sets ItemRuleID from the matched mapping
        /// row or to 0.
        /// </summary>
        protected override string GetAccount(EntityObject eoEntry,DataSet dsAct, DataRow dr,ref int ItemRuleID)
        {
            //默认值后台设置计算的科目在最底部
            ItemRuleID = 0;
            // A positive BaseDataActTypeID means the account comes from base-data mappings loaded
            // by GetBaseDataAccount; otherwise it is read from a fixed account column.
            if (((int)eoEntry.GetProperty("BaseDataActTypeID")) > 0)
            {
                // The type row gives the map, and its primary key names the result table.
                EntityObject eoActType = eolBaseDataAct.FindFirst("ID={0}", eoEntry.GetProperty("BaseDataActTypeID"));
                EntityObject eoMap = eoActType.GetRelatedObject("BaseDataAccountMapID");
                DataTable dtBaseDataAct = dsAct.Tables["act" + eoActType.PrimaryKeyValue.ToString()];
                // The row's entity ID is found through EntityCol; a null ID becomes 0.
                string strFilter = String.Format("BillID={0}", BaseFunc.isNull(dr[EntityCol[(int)eoMap.GetProperty("EntityID")]], 0));
                // With a parent map, the filter matches the same two keys the query used: the
                // parent entity ID as BillID and the map entity ID as ChildItemID.
                if (eoMap.ParentObject != null)
                {
                    strFilter = String.Format("BillID={0} and ChildItemID={1}"
                        , BaseFunc.isNull(dr[EntityCol[(int)eoMap.ParentObject.GetProperty("EntityID")]], 0)
                        , BaseFunc.isNull(dr[EntityCol[(int)eoMap.GetProperty("EntityID")]], 0));
                }
                // The sort puts the highest Level first, so the mapping nearest the voucher's
                // organization (Level 100) wins whenever several match.
                DataRow[] drs = dtBaseDataAct.Select(strFilter, "Level desc");
                if (drs.Length > 0)
                {

                    // The winning mapping's rule ID is passed back through the ref parameter along
                    // with its account.
                    ItemRuleID = Convert.ToInt32(drs[0]["VoucherItemRuleID"]);
                    return drs[0]["Account"].ToString();
                     
                }
                else
                {
                    return "";
                }
            }
            else
            {
                // A zero account ID means no fixed account, so an empty string is returned.
                if((int)eoEntry.GetProperty("zsVoucherAccountIDID") == 0 )
                {
                    return "";
                }
                else
                {
                    // The account comes from the row column named "Act" plus the account ID; a
                    // null value gives an empty string.
                    return BaseFunc.isNull(dr[String.Format("Act{0}", eoEntry.GetProperty("zsVoucherAccountIDID"))], "").ToString();
                }
            }
        }

    }
}
