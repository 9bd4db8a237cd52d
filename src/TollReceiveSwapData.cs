/*
 * Checks and applies records that match received toll payments to tax invoices. On save and on
 * check, CheckAmount picks one of three query builders by ReceiveType (cash journal, pre-journal
 * or foregift). It runs the query and compares each child detail's TaxAmount with what its source
 * line has left to invoice. When a record is checked or unchecked with a non-blank InvoiceNumber,
 * UpdateTaxNo finds the related source bill. It then adds the number to that bill's
 * comma-separated InvoiceNumber through SetSpitData, or removes it through ClearSpitData. Both
 * writers ask IsSplitTable whether the bill's year also has per-year copies, and use the date
 * column that GetDateFieldByBill chooses.
 */
using System;
using System.Linq;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using System.Data;
using Jallevex.DAL;

namespace Jallevex.ExtendPort.Data
{
    public class TollReceiveSwapData : RuntimeBusiLogic
    {
        /// <summary>
        /// Base validation runs first, and the amount check runs only if it passes. When base
        /// validation fails, its result and message are returned unchanged.
        /// </summary>
        public override bool SaveValidate(EntityObject eo, ref string strMessage)
        {
            bool result = base.SaveValidate(eo, ref strMessage);

            if (result)
            {
                if (!CheckAmount(eo, ref strMessage))
                {
                    return false;
                }
                // This is reached only after both checks pass. A failed amount check returns
                // before this, so the flag is left as it was.
                Context.SaveNoCheck = true;
            }
            return result;
        }

        /// <summary>
        /// Builds one query per source journal type, then turns it into view SQL and loads it into
        /// a DataTable. Each row is one source line: DetailEntityID and DetailID identify it,
        /// JnlAmount is its full amount, and Amount is the TaxAmount that other swap records have
        /// already put against it.
        /// </summary>
        protected bool CheckAmount(EntityObject eo, ref string strMessage)
        {
            string sql = "";
            int receiveType = (int)eo.GetProperty("ReceiveType");
            // A ReceiveType other than 0, 1 or 2 leaves sql as the empty string, and that empty
            // string goes on to GetViewSql.
            switch (receiveType)
            {
                case 0:
                    sql = GetCashJnlSql(eo, (int)eo.GetProperty("CashJnlID"));
                    break;
                case 1:
                    sql = GetPreJnlSql(eo, (int)eo.GetProperty("PreJnlID"));
                    break;
                case 2:
                    sql = GetForegiftSql(eo, (int)eo.GetProperty("ForegiftID"));
                    break;
            }
            sql = BaseFunc.GetViewSql(Context, sql);
            DataTable Tbl = BaseFunc.GetData(Context, sql);

            // Each child detail under the fixed child entity ID is matched to its source row. A
            // detail with no matching row is not checked at all.
            foreach (EntityObject eoDetail in eo.GetChildEntityObjects(2275104))
            {

                // The filter uses both keys because DetailIDs from different source tables can
                // repeat. DetailEntityID tells those tables apart.
                DataRow[] rows = Tbl.Select(string.Format("DetailEntityID={0} and DetailID={1}", eoDetail.GetProperty("DetailEntityID"), eoDetail.GetProperty("DetailID")));
                if (rows.Length > 0)
                {
                    // The limit is JnlAmount minus Amount, and the test is strict. Example:
                    // JnlAmount 100 and Amount 30 give a limit of 70, so a TaxAmount of 70 passes
                    // and 70.01 fails.
                    if (Convert.ToDecimal(eoDetail.GetProperty("TaxAmount")) > Convert.ToDecimal(rows[0]["JnlAmount"]) - Convert.ToDecimal(rows[0]["Amount"]))
                    {
                        // The message holds the trimmed BillNo, the toll item, the requested tax
                        // amount and the remaining limit, each amount to two decimals. Only the
                        // first detail over its limit is reported, because the method returns at
                        // once.
                        strMessage = string.Format("{0}{1}的发票金额{2}大于可开票金额{3}", rows[0]["BillNo"].ToString().Trim(), rows[0]["TollItem"],
                            Convert.ToDecimal(eoDetail.GetProperty("TaxAmount")).ToString("f2"), (Convert.ToDecimal(rows[0]["JnlAmount"]) - Convert.ToDecimal(rows[0]["Amount"])).ToString("f2"));
                        return false;
                    }
                }
            }
            // Also reached when there are no child details, or when none of them matched a row.
            return true;
        }

        /// <summary>
        /// Returns one row per foregift detail of the given foregift. BillNo, ShouldTollDate and
        /// Description are filled with constants so the row shape matches the other builders. The
        /// inner sum skips swap records whose ID equals the current record's key, so the record
        /// being edited does not count its own stored details against itself.
        /// </summary>
        private string GetForegiftSql(EntityObject eo, int JnlID)
        {
            string temp = @"select {1} as DetailEntityID,a.ID as DetailID,' ' as BillNo,'1799-1-2' as ShouldTollDate,i.Name as TollItem,a.Amount as JnlAmount,ISNULL(t.TaxAmount,0) AS Amount,a.Amount-ISNULL(t.TaxAmount,0) as NoteAmount,0 as TaxAmount,' ' as Description
from jzForgiftDetail a left join jzForegift b on a.ForegiftID=b.ID
                        left join jzForegiftItem i on a.ForegiftItemID=i.ID
                        LEFT JOIN (
                                   SELECT a.DetailID,SUM(a.TaxAmount) AS TaxAmount FROM jzTollReceiveSwapDetail a 
                                    LEFT JOIN jzTollReceiveSwap b ON a.TollReceiveSwapID=b.ID
                                      WHERE DetailEntityID={1} AND b.ForegiftID={0} and b.ID!={2}
                                       GROUP BY DetailID) t ON a.ID=t.detailID
                             where b.ID={0}

";

            // Placeholder {0} is the journal ID, {1} is the fixed detail entity ID and {2} is the
            // current swap record's primary key.
            return string.Format(temp, JnlID, 963, eo.PrimaryKeyValue);
        }

        /// <summary>
        /// The two union branches depend on the pre-journal's isAfterAmount flag. With 1, the query
        /// returns one row per toll-item line under the first detail entity ID. With 0, it returns
        /// the pre-journal itself as a single row under the second detail entity ID, with a blank
        /// TollItem.
        /// </summary>
        protected string GetPreJnlSql(EntityObject eo, int JnlID)
        {
            string temp = @"select {1} as DetailEntityID,a.ID as DetailID,' ' as BillNo,'1799-1-2' as ShouldTollDate,i.Name as TollItem,a.Amount as JnlAmount,ISNULL(t.TaxAmount,0) AS Amount,a.Amount-ISNULL(t.TaxAmount,0) as NoteAmount,0 as TaxAmount,' ' as Description
from jzPrjJnlTollItem a left join jzPreJnl b on a.PreJnlId=b.ID
                        left join jzTollitem i on a.TollitemID=i.ID
                        LEFT JOIN (
                                   SELECT a.DetailID,SUM(a.TaxAmount) AS TaxAmount FROM jzTollReceiveSwapDetail a 
                                    LEFT JOIN jzTollReceiveSwap b ON a.TollReceiveSwapID=b.ID
                                      WHERE DetailEntityID={1} AND b.PreJnlID={0} and b.ID!={2}
                                       GROUP BY DetailID) t ON a.ID=t.detailID
                             where b.ID={0} and b.isAfterAmount=1

union all
select {3} as DetailEntityID,a.ID as DetailID,' ' as BillNo,'1799-1-2' as ShouldTollDate, ' '  as TollItem,a.Amount as JnlAmount,ISNULL(t.TaxAmount,0) AS Amount,a.Amount-ISNULL(t.TaxAmount,0) as NoteAmount,0 as TaxAmount,' ' as Description
from  jzPreJnl a 
                       
                        LEFT JOIN (
                                   SELECT a.DetailID,SUM(a.TaxAmount) AS TaxAmount FROM jzTollReceiveSwapDetail a 
                                    LEFT JOIN jzTollReceiveSwap b ON a.TollReceiveSwapID=b.ID
                                      WHERE DetailEntityID={3} AND b.PreJnlID={0} and b.ID!={2}
                                       GROUP BY DetailID) t ON a.ID=t.detailID
                             where a.ID={0} and a.isAfterAmount=0

";
            // {3} is the detail entity ID used by the header-level branch. Each branch's inner sum
            // filters on its own entity ID, so amounts invoiced against item lines and against the
            // header are summed apart.
            return string.Format(temp, JnlID, 922, eo.PrimaryKeyValue, 746);
        }

        /// <summary>
        /// The three union branches return the general, meter and temporary toll-item lines of the
        /// cash journal. Each branch has its own detail entity ID and takes BillNo and
        /// ShouldTollDate from its linked toll record.
        /// </summary>
        protected string GetCashJnlSql(EntityObject eo, int JnlID)
        {
            string temp = @"select {1} as DetailEntityID,a.ID as DetailID,g.BillNo,g.ShouldTollDate,i.Name as TollItem,a.Amount as JnlAmount,ISNULL(t.TaxAmount,0) AS Amount,a.Amount-ISNULL(t.TaxAmount,0) as NoteAmount,0 as TaxAmount,' ' as Description
                                                                                      from jzCashJnlGeneralTollItem a 
                                                                                      left join  jzCashJnl b on a.CashJnlID=b.ID                
                                                                                      left join  jzGeneralToll g on a.GeneralTollID=g.ID
                                                                                      left join  jzTollItem i on g.TollItemID=i.id  
                                                                                      LEFT JOIN (
                                                                                                 SELECT a.DetailID,SUM(a.TaxAmount) AS TaxAmount FROM jzTollReceiveSwapDetail a 
                                                                                                  LEFT JOIN jzTollReceiveSwap b ON a.TollReceiveSwapID=b.ID
                                                                                                   WHERE DetailEntityID={1} AND b.cashJnlId={0} and b.ID!={2}
                                                                                                   GROUP BY DetailID) t ON a.ID=t.detailID
                                                                                      where b.ID={0}

union all

select {3} as DetailEntityID,a.ID as DetailID,g.BillNo,g.ShouldTollDate,i.Name as TollItem,a.Amount as JnlAmount,ISNULL(t.TaxAmount,0) AS Amount,a.Amount-ISNULL(t.TaxAmount,0) as NoteAmount,0 as TaxAmount,' ' as Description
                                                                                      from jzCashJnlMeterTollItem a 
                                                                                      left join  jzCashJnl b on a.CashJnlID=b.ID                
                                                                                      left join  jzMeterToll g on a.MeterTollID=g.ID
                                                                                      left join  jzTollItem i on g.TollItemID=i.id  
                                                                                      LEFT JOIN (
                                                                                                 SELECT a.DetailID,SUM(a.TaxAmount) AS TaxAmount FROM jzTollReceiveSwapDetail a 
                                                                                                  LEFT JOIN jzTollReceiveSwap b ON a.TollReceiveSwapID=b.ID
                                                                                                   WHERE DetailEntityID={3} AND b.cashJnlId={0} and b.ID!={2}
                                                                                                   GROUP BY DetailID) t ON a.ID=t.detailID
                                                                                      where b.ID={0}

union all 

select {4} as DetailEntityID,a.ID as DetailID,g.BillNo,g.ShouldTollDate,i.Name as TollItem,a.Amount as JnlAmount,ISNULL(t.TaxAmount,0) AS Amount,a.Amount-ISNULL(t.TaxAmount,0) as NoteAmount,0 as TaxAmount,' ' as Description
                                                                                      from jzCashJnlTempTollItem a 
                                                                                      left join  jzCashJnl b on a.CashJnlID=b.ID                
                                                                                      left join  jzTempToll g on a.TempTollID=g.ID
                                                                                      left join  jzTollItem i on g.TollItemID=i.id  
                                                                                      LEFT JOIN (
                                                                                                 SELECT a.DetailID,SUM(a.TaxAmount) AS TaxAmount FROM jzTollReceiveSwapDetail a 
                                                                                                  LEFT JOIN jzTollReceiveSwap b ON a.TollReceiveSwapID=b.ID
                                                                                                   WHERE DetailEntityID={4} AND b.cashJnlId={0} and b.ID!={2}
                                                                                                   GROUP BY DetailID) t ON a.ID=t.detailID
                                                                                      where b.ID={0}


";
            // {3} and {4} are the detail entity IDs of the meter and temporary branches. {1} is
            // used by the general branch.
            return string.Format(temp, JnlID, 607, eo.PrimaryKeyValue, 608, 610);
        }

        /// <summary>
        /// On check (IsCheck true), the amount limit is checked again, then the invoice number is
        /// written onto the source bill. On uncheck, the amount check is skipped and the number is
        /// removed from the bill. In both cases a blank InvoiceNumber leaves the bill alone.
        /// </summary>
        protected override bool CheckValidate(EntityObject eo, bool IsCheck, ref string strMessage)
        {
            bool result = base.CheckValidate(eo, IsCheck, ref strMessage);
            if (result)
            {
                if (IsCheck)
                {
                    if (!CheckAmount(eo, ref strMessage))
                    {
                        return false;
                    }
                    if (eo.GetProperty("InvoiceNumber").ToString().Trim() != "")
                    {
                        UpdateTaxNo(eo);
                    }
                }
                else
                {
                    if (eo.GetProperty("InvoiceNumber").ToString().Trim() != "")
                    {
                        UpdateTaxNo(eo, true);
                    }
                }
                // Set on both check and uncheck once base validation passes. It is not set when
                // the amount check fails during a check.
                Context.SaveNoCheck = true;
            }
            return result;
        }

        /// <summary>
        /// Removes Value from the comma-separated Field on the bill's row. Single quotes in Value
        /// are doubled so the value stays inside the SQL string literals.
        /// </summary>
        internal void ClearSpitData(ObjectContext objContext, EntityObject eoBill, string tableName, string strDateField, string Field, string Value)
        {
            int bYear = 0;
            int eYear = 0;

            bool IsSplit = IsSplitTable(objContext, eoBill.EntityMap.EntityID, ref bYear, ref eYear);
            Value = (Value ?? "").Replace("'", "''");

            #region 数据跨年,需要取出
            INativeQuery sqlQuery = new SqlNativeQuery();
            // The split path is taken only when the bill's year is inside the configured range,
            // with both ends included. With table name T and bill year Y, it updates T_Y,
            // T_PrevYear and T, then returns.
            if (IsSplit )
            {
                if (Convert.ToDateTime(eoBill.GetProperty(strDateField)).Year >= bYear)
                {
                    if (Convert.ToDateTime(eoBill.GetProperty(strDateField)).Year <= eYear)
                    {
                        string TableID = tableName + "_PrevYear";
                        string tbname = tableName + "_" + Convert.ToDateTime(eoBill.GetProperty(strDateField)).Year.ToString();
                        try
                        {
                            NativeQueryCommand command = new NativeQueryCommand();
                            // A comma after the first character marks the stored field as a list.
                            // In that case the updates remove ",value" and "value," so the
                            // separators around the value go too. Otherwise the bare value is
                            // replaced with empty text.
                            if(eoBill.GetProperty(Field).ToString().Trim().IndexOf(",") >0)
                            {
                                command.CommandText = string.Format(@"
update {0} set {1}=Replace({1},',{2}','') where ID={3} 
update {0} set {1}=Replace({1},'{2},','') where ID={3} 

 update {4} set {1}=Replace({1},',{2}','') where ID={3} 
 update {4} set {1}=Replace({1},'{2},','') where ID={3} 

update {5} set {1}=Replace({1},',{2}','') where ID={3}
update {5} set {1}=Replace({1},'{2},','') where ID={3}

", tbname, Field, Value, eoBill.PrimaryKeyValue, TableID, tableName);
                            }
                            else
                            {
                                command.CommandText = string.Format(@"update {0} set {1}=Replace({1},'{2}','') where ID={3}                     
                                   update {4} set {1}=Replace({1},'{2}','') where ID={3}                           
                            
                                   update {5} set {1}=Replace({1},'{2}','') where ID={3}
", tbname, Field, Value, eoBill.PrimaryKeyValue, TableID, tableName);
                            }
                            sqlQuery.ExecuteNonQuery(objContext.ConnectionString, command);
                        }
                        catch (Exception)
                        {
                            // Any failure in this block, including from the execute call, is
                            // reported as the invalid table name message with the per-year name.
                            // The original exception is not kept.
                            throw new Exception("无效的表名:" + tbname);
                        }
                        // Returning here stops the single-table update below from running as well.
                        return;
                    }
                }
            }
            #endregion

            NativeQueryCommand commandPara = new NativeQueryCommand();
            // The three updates run in order: "value," first, then ",value", then the bare value.
            // Example: removing B from "A,B,C" gives "A,C" at the first step. Removing C from
            // "A,C" matches nothing at the first step, and the second step leaves "A".
            commandPara.CommandText = string.Format(@"update {0} set {1}= Replace({1},'{2},','') where ID={3};
update {0} set {1}= Replace({1},',{2}','') where ID={3}  
update {0} set {1}= Replace({1},'{2}','') where ID={3}
", tableName, Field, Value, eoBill.PrimaryKeyValue);
            if (commandPara.CommandText != "")
            {
                // On this path, any failure from the update is discarded and the method returns
                // normally.
                try
                {
                    sqlQuery.ExecuteNonQuery(objContext.ConnectionString, commandPara);
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds the source bill through the relation that matches ReceiveType. Any other type, or
        /// no related object, leaves nothing to update. The swap record's InvoiceNumber is written
        /// to or removed from the bill's field of the same name.
        /// </summary>
        protected void UpdateTaxNo(EntityObject eo, bool isClear = false)
        {
            EntityObject eoBill = null;
            string field = "InvoiceNumber";
            int receiveType = (int)eo.GetProperty("ReceiveType");
            switch (receiveType)
            {
                case 0:
                    eoBill = eo.GetRelatedObject("CashJnlID");
                    break;
                case 1:
                    eoBill = eo.GetRelatedObject("PreJnlID");
                    break;
                case 2:
                    eoBill = eo.GetRelatedObject("ForegiftID");
                    break;
            }
            if (eoBill != null)
            {
                if (isClear)
                    ClearSpitData(Context, eoBill, eoBill.EntityMap.TableName, GetDateFieldByBill(eoBill), field, eo.GetProperty("InvoiceNumber").ToString());
                else
                    SetSpitData(Context, eoBill, eoBill.EntityMap.TableName, GetDateFieldByBill(eoBill), field, eo.GetProperty("InvoiceNumber").ToString());
            }
        }

        /// <summary>
        /// Maps the bill's entity ID to the column that holds its date. IDs not listed fall back to
        /// "Date", the same column several listed IDs use.
        /// </summary>
        public string GetDateFieldByBill(EntityObject eoBill)
        {
            switch (eoBill.EntityMap.EntityID)
            {
                case 424:
                case 425:
                case 544:
                case 746:
                    return "Date";
                case 468:
                    return "ReceivedDate";
                case 965:
                    return "RefundDate";
                default:
                    return "Date";
            }
        }

        /// <summary>
        /// Looks up the first configuration record, under the fixed entity ID, whose DataEntityID
        /// matches. When one is found, it fills the year range and returns true. Otherwise it
        /// returns false and leaves the ref values as the caller passed them.
        /// </summary>
        public bool IsSplitTable(ObjectContext objContext, int EntityID, ref int bYear, ref int eYear)
        {
            EntityObject eoSplitYear = EntityObjectFactory.GetInstance(objContext, 2270483)
                        .FindFirst("DataEntityID={0}", EntityID);
            if (eoSplitYear != null)
            {
                eYear = (int)eoSplitYear.GetProperty("EndYear");
                bYear = (int)eoSplitYear.GetProperty("Beginyear");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds Value to the bill's comma-separated Field. Every update has a charindex condition,
        /// so the row is left alone when Value's text already appears anywhere in the field.
        /// Example: "A" plus B gives "A,B", and a second add of B changes nothing.
        /// </summary>
        internal void SetSpitData(ObjectContext objContext, EntityObject eoBill, string tableName, string strDateField, string Field, string Value)
        {
            int bYear = 0;
            int eYear = 0;

            bool IsSplit = IsSplitTable(objContext, eoBill.EntityMap.EntityID, ref bYear, ref eYear);
            Value = (Value ?? "").Replace("'", "''");

            INativeQuery sqlQuery = new SqlNativeQuery();
            if (IsSplit )
            {
                if (Convert.ToDateTime(eoBill.GetProperty(strDateField)).Year >= bYear)
                {
                    if (Convert.ToDateTime(eoBill.GetProperty(strDateField)).Year <= eYear)
                    {
                        string TableID = tableName + "_PrevYear";
                        string tbname = tableName + "_" + Convert.ToDateTime(eoBill.GetProperty(strDateField)).Year.ToString();
                        try
                        {
                            NativeQueryCommand command = new NativeQueryCommand();
                            // The choice between appending and plain assignment uses the field
                            // value on the loaded bill object. The same SQL form is then applied
                            // to all three tables, whatever each of them stores.
                            if (eoBill.GetProperty(Field).ToString().Trim().Length>0)
                            {
                                command.CommandText = string.Format(@"update {0} set {1}={1}+','+'{2}' where ID={3} and charindex('{2}',{1})=0
                                    update {4} set {1}={1}+','+'{2}' where ID={3} and charindex('{2}',{1})=0
          update {5} set {1}={1}+','+'{2}' where ID={3} and charindex('{2}',{1})=0 ", tbname, Field, Value, eoBill.PrimaryKeyValue, TableID, tableName);
                            }
                            else
                            {
                                command.CommandText = string.Format(@"update {0} set {1}='{2}' where ID={3} and charindex('{2}',isnull({1},''))=0
                                    update {4} set {1}='{2}' where ID={3}  and charindex('{2}',isnull({1},''))=0
              update {5} set {1}='{2}' where ID={3} and charindex('{2}',isnull({1},''))=0 ", tbname, Field, Value, eoBill.PrimaryKeyValue, TableID, tableName);
                            }
                            sqlQuery.ExecuteNonQuery(objContext.ConnectionString, command);
                        }
                        catch (Exception)
                        {
                            // As in ClearSpitData, any failure here is reported as an invalid
                            // per-year table name.
                            throw new Exception("无效的表名:" + tbname);
                        }
                        return;
                    }
                }
            }

            // Reached when the bill has no split configuration, or when its year is outside the
            // configured range.
            NativeQueryCommand commandPara = new NativeQueryCommand();
            // On the unsplit path the database decides: an empty or blank field takes the bare
            // value, otherwise ",value" is appended. Example: "A" plus B becomes "A,B". A NULL
            // field is treated as empty and takes the bare value.
            commandPara.CommandText = string.Format(@"update {0} set {1}= case when len(ltrim({1}))>0 then {1}+',{2}' else '{2}' end where ID={3} and charindex('{2}',isnull({1},''))=0
", tableName, Field, Value, eoBill.PrimaryKeyValue);
            if (commandPara.CommandText != "")
            {
                // Update failures on this path are discarded, unlike on the split path, which
                // throws.
                try
                {
                    sqlQuery.ExecuteNonQuery(objContext.ConnectionString, commandPara);
                }
                catch { }
            }
        }
    }
}
