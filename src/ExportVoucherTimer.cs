/*
 * Runs scheduled voucher exports: for each enabled export scheme, it checks four sections
 * (receivables, collections with refunds, advance-receipt write-offs and deposits) against each
 * section's time setting. A section that is due builds SQL that selects checked documents with
 * istrans = 0 inside the scheme's organization scope, date window and financial invoke set. It
 * collects their IDs into a Hashtable keyed by a per-table entity number and passes that table to
 * a remote TransVoucher call. Results and caught errors are written to ExportVoucherLog. The
 * objContext field is shared state: PlayFunction or the public ExecuteScheme must set it before
 * the private ExecuteScheme and the data methods run, because they read its connection string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using Jallevex.Common;
using Newtonsoft.Json;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Collections;


namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 财务出账方案自动执行服务
    /// </summary>
    public class ExportVoucherTimer : RuntimeBusiLogic, ITimerService    
    {
        /// <summary>
        /// 账套ID
        /// </summary>
        private int _actsetID;
        /// <summary>
        /// 上下文
        /// </summary>
        private ObjectContext objContext;
        /// <summary>
        /// 处理逻辑
        /// </summary>
        /// <param name="actsetList"></param>
        public void PlayFunction(List<int> actsetList)
        {
            // An empty list does nothing, and only the first account set in the list is processed.
            if (actsetList.Count > 0)
            {
                _actsetID = actsetList[0];
                // The context is stored in the field so that ExecuteScheme and every
                // data-gathering method below query through this account set's connection string.
                objContext=BaseFunc.ObjContext(_actsetID.ToString());
                // Loads the enabled schemes as entity objects; the SQL below only decides the
                // order in which they run, and each result row is matched back to one of these
                // objects by ID.
                EntityObjectList aeos = EntityObjectFactory.GetInstance(objContext, 2274288).Find(@"Enable={0}",new object[]{1});
                // One timestamp is taken before the loop so every scheme is tested against the
                // same minute, even if earlier schemes take long enough for the clock to pass into
                // the next minute.
                System.DateTime dt = DateTime.Now;
                // Schemes run in descending organization Level, and within a level those joined to
                // a default subject set come first; isnull treats a missing subject set as not
                // default.
                string sql = @"select a.ID,a.Number,a.Name from jzAccountExportScheme a
left join jzFinInvokeSet f on a.FinInvokeSetID=f.ID
left join jzAccountSubjectSet s on s.FinInvokeSetID=f.ID and a.OrganizationID=s.OrganizationID
left join jzOrganization o on a.OrganizationID=o.ID
where Enable=1
order by o.Level desc,isnull(s.IsDefault,0) desc";
                NativeQueryCommand cmd = new NativeQueryCommand();
                cmd.CommandText = string.Format(sql);
                // The shared static query executor runs the command against this account set's
                // connection string.
                DataTable dtNew = query.GetDataTable(objContext.ConnectionString, cmd, false);
                foreach (DataRow dr in dtNew.Rows)
                {
                    // Matches the row to the scheme object loaded above by its ID, so the SQL
                    // ordering is applied to the loaded objects.
                    EntityObject eo = aeos.FindFirst("ID={0}", new object[] { dr["ID"] });
                    // Every scheme receives the same dt, so its time checks and date windows agree
                    // with the other schemes in this run.
                    ExecuteScheme(eo,dt);
                }
            }

        }

        /// <summary>
        /// 供前台调用的执行方法
        /// </summary>
        /// <param name="schemeID"></param>
        public void ExcuteScheme(int schemeID)
        {
            // The current time is used, so only the sections whose export hour and minute equal
            // the moment of this call will run.
            DateTime dt=DateTime.Now;
            ExecuteScheme(schemeID,dt);
        }

        public void ExecuteScheme(int schemeID, DateTime dt)
        {
            // The context comes from the base class Context instead of an account set, and it
            // replaces the shared field that the private ExecuteScheme and the data methods read.
            objContext = Context;
            // Loads the single scheme by primary key from the same entity type that PlayFunction
            // filters by Enable.
            EntityObject eo = EntityObjectFactory.GetInstance(objContext, 2274288).FindObject(schemeID);
            ExecuteScheme(eo, dt);
        }

        private void ExecuteScheme(EntityObject eo,DateTime dt)
        {
            // The scheme's primary key is passed as the first argument of every TransVoucher call
            // below.
            int schemeID = (int)eo.PrimaryKeyValue;
            // Finds the subject set whose organization and financial invoke set both equal the
            // scheme's values.
            EntityObject setMain = EntityObjectFactory.GetInstance(objContext, 2274284).FindFirst("OrganizationID={0} and FinInvokeSetID={1}", new object[] { eo.GetProperty("OrganizationID"), eo.GetProperty("FinInvokeSetID") });
            // With no match, 0 is passed on and substituted as the y.ID value in every query the
            // data methods build.
            int subjectSetID = setMain != null ? (int)setMain.PrimaryKeyValue : 0;
                       
            // A single proxy serves all four sections; each section calls TransVoucher with the
            // scheme ID and a Hashtable mapping entity number to an ArrayList of document IDs.
            RemoteObjectProxy rop = objContext.GetRemoteObjectProxy("Jallevex.ExportFinance.Data.dll", "Jallevex.ExportFinance.Data.YY.YYEASVoucherData");
            // Results are stored under the section's name; each name is added at most once per
            // call, so Hashtable.Add does not meet a duplicate key.
            Hashtable msg = new Hashtable();
            // One shared placeholder result ("no data found") is stored for every section that was
            // due but returned no documents.
            Hashtable emptyData = new Hashtable();
            emptyData["Message"] = "未查询到数据";
            // Each section has its own try, so an exception in one section is written here as one
            // line and the remaining sections still run.
            StringBuilder exportMsg = new StringBuilder();

            #region 应收
            try
            {
                // A true isNotAutoToll flag skips receivables entirely; Convert.ToBoolean returns
                // false for a null value, so a missing flag lets the section run.
                if (!Convert.ToBoolean(eo.GetProperty("isNotAutoToll")))// 是否自动执行应收
                {
                    // The section's time setting; when it is null, IsTimeToExecute returns false
                    // and the section is skipped.
                    EntityObject eoTime = eo.GetRelatedObject("TollExportTimeID");
                    if (IsTimeToExecute(eoTime, dt))
                    {
                        // 获取未导出应收数据列表应收数据
                        Hashtable shouldTollData = GetShouldTollData(eo, eoTime, dt, subjectSetID);
                        // An empty Hashtable means no table returned rows, so the remote call is
                        // skipped and the placeholder result is logged instead.
                        if (shouldTollData.Count > 0)
                        {
                            // The result is cast to Hashtable; if the remote call fails or returns
                            // another type, the exception is caught below and logged as a
                            // receivables error.
                            Hashtable remoteMsg = (Hashtable)rop.Invoke("TransVoucher", schemeID, shouldTollData);
                            msg.Add("应收", remoteMsg);
                        }
                        else
                        {
                            msg.Add("应收", emptyData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exportMsg.AppendLine(string.Format("应收执行出错：{0}",ex.Message));
            }
            #endregion
            #region 收款
            // Unlike receivables, collections have no auto-execute flag, so only the time setting
            // decides whether this section runs.
            try
            {
                EntityObject eoTime = eo.GetRelatedObject("CashExportTimeID");
                if (IsTimeToExecute(eoTime, dt))
                {
                    // 获取未导出收款数据列表应收数据
                    Hashtable cashData = GetCashData(eo, eoTime, dt, subjectSetID);
                    //退款
                    Hashtable preRefundData = GetPreRefundData(eo, eoTime, dt, subjectSetID);
                    // Refund IDs are merged into the collection batch so both go out in a single
                    // TransVoucher call.
                    foreach (DictionaryEntry de in preRefundData)
                    {
                        // The refund key 544 differs from the four collection keys, so Add does
                        // not hit an existing key here.
                        cashData.Add(de.Key, de.Value);
                    }
                    if (cashData.Count > 0)
                    {
                        Hashtable remoteMsg = (Hashtable)rop.Invoke("TransVoucher", schemeID, cashData);
                        msg.Add("收款", remoteMsg);
                    }
                    else
                    {
                        msg.Add("收款", emptyData);
                    }
                }
            }
            catch (Exception ex)
            {
                exportMsg.AppendLine(string.Format("收款执行出错：{0}", ex.Message));
            }

            #endregion
            #region 预收核销
            try
            {
                // Advance-receipt write-offs have no auto-execute flag either, and only the time
                // setting governs them.
                EntityObject eoTime = eo.GetRelatedObject("PreExportTimeID");
                if (IsTimeToExecute(eoTime, dt))
                {
                    // 获取未导出预收核销数据列表应收数据
                    Hashtable preCancelData = GetPreCancelData(eo, eoTime, dt, subjectSetID);
                    if (preCancelData.Count > 0)
                    {
                        Hashtable remoteMsg = (Hashtable)rop.Invoke("TransVoucher", schemeID, preCancelData);
                        msg.Add("预收核销", remoteMsg);
                    }
                    else
                    {
                        msg.Add("预收核销", emptyData);
                    }
                }
            }
            catch (Exception ex)
            {
                exportMsg.AppendLine(string.Format("预收核销执行出错：{0}", ex.Message));
            }

            #endregion
            #region 保证金
            try
            {
                // Deposits follow the same pattern with their own time setting and their own
                // subject-set detail subquery.
                EntityObject eoTime = eo.GetRelatedObject("DepositExportTimeID");
                if (IsTimeToExecute(eoTime, dt))
                {
                    // 获取未导出保证金数据列表应收数据
                    Hashtable foregiftData = GetForegiftData(eo, eoTime, dt, subjectSetID);
                    if (foregiftData.Count > 0)
                    {
                        Hashtable remoteMsg = (Hashtable)rop.Invoke("TransVoucher", schemeID, foregiftData);
                        msg.Add("保证金", remoteMsg);
                    }
                    else
                    {
                        msg.Add("保证金", emptyData);
                    }
                }
            }
            catch (Exception ex)
            {
                exportMsg.AppendLine(string.Format("保证金执行出错：{0}", ex.Message));
            }
            #endregion
            // A log entry is written when at least one section was due or failed.
            if (msg.Count > 0 || exportMsg.Length > 0)
            {
                // The log gets a header naming the scheme, then the error lines without a
                // timestamp, then the table of section results.
                ExportVoucherLog.Write(string.Format("执行方案：{0}\r\n{1}", eo.ToString(),"执行结果:"));
                if (exportMsg.ToString() !="")
                {
                    ExportVoucherLog.WriteWithoutDate(exportMsg.ToString());
                }
                ExportVoucherLog.Write(msg);
            }
        }
                
        #region 是否执行时间到
        /// <summary>
        /// 是否执行时间到
        /// </summary>
        /// <returns></returns>
        private bool IsTimeToExecute(EntityObject eo, DateTime dt)
        {
            bool result = false;
            // A scheme section without a time setting is never due.
            if (eo == null) return result;
            try {
                // Only the hour and minute of ExportTime are compared; its date and seconds do not
                // matter.
                DateTime exportTime = Convert.ToDateTime(eo.GetProperty("ExportTime"));
                // ExportDay is read in both modes but is only used by the monthly day-of-month
                // option.
                int exportDay = Convert.ToInt32(eo.GetProperty("ExportDay"));
                //按天
                if ((int)eo.GetProperty("DayOrMonth") == 0)
                {
                    // Daily mode fires in any call that falls inside the configured minute, so the
                    // caller has to run at least once in that minute; two calls in the same minute
                    // would both pass this test.
                    if (exportTime.Hour == dt.Hour && exportTime.Minute == dt.Minute)
                    {
                        result = true;
                    }
                }
                else
                {
                    bool isExportDay = false;
                    int endDay;
                    // Last day of dt's month, computed by adding a month and then subtracting that
                    // date's day: dt = 2023-02-10 gives 2023-03-10 minus 10 days = 2023-02-28, so
                    // endDay is 28.
                    endDay = dt.AddMonths(1).AddDays(-dt.AddMonths(1).Day).Day;
                    // DayOption 0 uses ExportDay, clamped to the length of the month: ExportDay 31
                    // in a 30-day month fires on the 30th; any other DayOption fires on the last
                    // day.
                    if ((int)eo.GetProperty("DayOption") == 0)
                    {
                        if (endDay < exportDay)
                        {
                            exportDay = endDay;
                        }
                        if (dt.Day == exportDay)
                        {
                            isExportDay = true;
                        }
                    }
                    else
                    {
                        if (dt.Day == endDay)
                        {
                            isExportDay = true;
                        }
                    }
                    // Monthly mode needs both the day match and the hour and minute match.
                    if (isExportDay && exportTime.Hour == dt.Hour && exportTime.Minute == dt.Minute)
                    {
                        result = true;
                    }
                }
            
            }
            catch(Exception ex)
            { throw new Exception(string.Format("判断执行时间方法（IsTimeToExecute）调用出错:{0}",ex.Message)); }
            return result;
        }
        #endregion

        #region 应收获取数据
        /// <summary>
        /// 应收获取数据
        /// </summary>
        private Hashtable GetShouldTollData(EntityObject eo,EntityObject eoTime,DateTime dtNow,int subjectSetID)
        {
            // Each entry pairs a table name with a number that becomes the EntityID column, the k
            // join value and the key of the returned Hashtable.
            ArrayList typeArray = new ArrayList();
            typeArray.Add(new DictionaryEntry("jzGeneralToll", 601));
            typeArray.Add(new DictionaryEntry("jzMeterToll", 602));
            // When TempExportManu is true the third table is left out; a null value converts to
            // false, so that table is included.
            if(!Convert.ToBoolean(eo.GetProperty("TempExportManu"))) //是否手工导出临时应收
                typeArray.Add(new DictionaryEntry("jzTempToll", 604));
            // The filter text keeps a {0} placeholder for the date column, which is filled per
            // query with ShouldTollDate.
            string dateFilter=GetDateFilter(eoTime, dtNow);
            string dataFilter = " where 1=1 ";
            int orgID = (int)eo.GetProperty("OrganizationID");
            // Scope covers the scheme's organization and its ChildIDs in the hierarchy table,
            // minus any organization that has its own subject-set row other than the scheme's own;
            // with org 10, children 11 and 12, and a subject set for 12, the scope is 10 and 11.
            dataFilter += string.Format(@" and o.ID in (select ChildID from (select ChildID from jzOrganization_hiberarchy where parentID={0} union all select {0}) t where t.ChildID not in (select OrganizationID from jzAccountSubjectSet where OrganizationID <>{0})) ",orgID);
            // Only documents with istrans = 0 and a positive CheckID are selected.
            dataFilter += "and a.istrans=0 ";
            dataFilter += @"and a.CheckID > 0 ";
            int finInvokeSetID = (int)eo.GetProperty("FinInvokeSetID");
            // x is the financial invoke set alias joined later in each half of the union, so this
            // condition works only after those joins are appended.
            dataFilter += string.Format(@" and x.ID={0}",finInvokeSetID);
            Hashtable ht = new Hashtable();
            foreach (DictionaryEntry de in typeArray )
            { 
                // 查询各单未导出数据的单据集合
                string tableName = de.Key.ToString();
                // This builder holds the shared select and join head with its placeholders still
                // open; it is emitted into both halves of the union and formatted once with the
                // outer arguments.
                StringBuilder sql = new StringBuilder();
                NativeQueryCommand cmd = new NativeQueryCommand();
                //判断是否已导出
                sql.AppendLine(@"select");
                // The entity number is written in at this point, so the {0} and {1} that remain in
                // later lines are filled by the outer Format call.
                sql.AppendLine(string.Format(@" {0} as EntityID,a.ID as RefID",de.Value));
                sql.AppendLine(@" from {1} a left join jzCustomer c on a.CustomerID=c.ID");
                sql.AppendLine(@"left join jzHouse h on a.HouseID=h.ID");
                sql.AppendLine(@"left join jzOrganization o on c.OrganizationID=o.ID");
                sql.AppendLine(@"left join jzBuild b on h.BuildID=b.ID");
                sql.AppendLine(@"left join jzCommunity m on b.CommunityID=m.ID");
                sql.AppendLine(@"left join jzEASFinaDataExportList k on k.EntityID={0} and k.RefID=a.ID");
                // In SQL, "--" starts a line comment, so the join condition is only y.ID equal to
                // the scheme's subject-set ID.
                sql.AppendLine(@"left join jzAccountSubjectSet y on y.ID={4}--o.ID=y.OrganizationID");              
                StringBuilder sqlWhere = new StringBuilder();
                sqlWhere.AppendLine(sql.ToString());
                // The first half keeps documents whose house and toll item have a detail row under
                // this subject set; x then comes from the detail's invoke set, or from the subject
                // set's if the detail's is null.
                sqlWhere.AppendLine(@"left join {5} w on  y.ID=w.AccountSubjectSetID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                sqlWhere.AppendLine(@"{2} {3} and h.ID=w.HouseID and a.TollItemID=w.TollItemID");
                sqlWhere.AppendLine(@"union");
                sqlWhere.AppendLine(sql.ToString());
                // The second half joins details that belong to other subject sets and keeps
                // documents with no such match (TollItemID null becomes 0), so x comes from the
                // subject set itself.
                sqlWhere.AppendLine(@"left join {5} w on  y.ID<>w.AccountSubjectSetID and h.ID=w.HouseID and a.TollItemID=w.TollItemID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                sqlWhere.AppendLine(@"{2} {3} and isnull(w.TollItemID,0)=0");
                // Placeholders: {0} entity number, {1} table, {2} organization and status filter,
                // {3} date window on ShouldTollDate, {4} subject-set ID, {5} the default detail
                // subquery; UNION drops pairs that appear in both halves.
                cmd.CommandText = string.Format(sqlWhere.ToString(), de.Value, tableName, dataFilter, string.Format(dateFilter,"ShouldTollDate"), subjectSetID, tbSubjectSetDetail);
                DataTable dtNew = query.GetDataTable(objContext.ConnectionString, cmd, false);
                ArrayList tempList = new ArrayList();
                // A table that returns no rows adds no key, so callers can test the Count of the
                // whole result to see whether anything is due.
                if (dtNew.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtNew.Rows)
                    {
                        tempList.Add(Convert.ToInt32(dr["RefID"]));
                    }
                    ht[de.Value] = tempList;
                }

            }
            return ht;

        }
        #endregion

        #region 取得时间运算条件
        /// <summary>
        /// 取得时间运算条件
        /// </summary>
        /// <returns></returns>
        private string GetDateFilter(EntityObject eoTime, DateTime dtNow)
        {
            try
            {
                // The returned text holds {0} for the date column; each caller's string.Format
                // puts the same column name into every occurrence.
                string dateFilter = "";
                // First and last day of dtNow's month; endDate keeps dtNow's time of day, but only
                // its date part is written into the SQL.
                DateTime beginDate = new DateTime(dtNow.Year, dtNow.Month, 1);
                DateTime endDate = dtNow.AddMonths(1).AddDays(-dtNow.AddMonths(1).Day);
                // ExportMtd chooses the window; its meaning depends on whether the time setting is
                // daily or monthly.
                int dateOption = (int)eoTime.GetProperty("ExportMtd");
                //按天
                if ((int)eoTime.GetProperty("DayOrMonth") == 0)
                {
                    //值Value=0（导出日）、1（昨日）
                    if (dateOption == 0)
                    {
                        // Daily, option 0: documents dated on the export day itself, compared as a
                        // yyyy-MM-dd string.
                        dateFilter += @"and a.{0} = '" + dtNow.Date.ToString("yyyy-MM-dd") + @"' ";
                    }
                    else if (dateOption == 1)
                    {
                        // Daily, option 1: the previous day; for dtNow = 2024-03-01 the filter
                        // compares with 2024-02-29.
                        dateFilter += @"and a.{0} = '" + dtNow.AddDays(-1).Date.ToString("yyyy-MM-dd") + @"' ";
                    }
                    else
                        //值Value=2（本月01号-最后一天）
                    {
                        // Daily, any other option: the whole current month; the 23:59:59 time is
                        // not printed because the format holds only the date.
                        dateFilter += @"and a.{0} >= '" + new DateTime(beginDate.Year, beginDate.Month, beginDate.Day, 0, 0, 0).ToString("yyyy-MM-dd") + @"' ";
                        dateFilter += @"and a.{0} <= '" + new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59).ToString("yyyy-MM-dd") + @"' ";
                                
                    }
                }
                else
                {
                    // Monthly mode: option 0 is the current month, any other value the previous
                    // month.
                    if (dateOption == 0)
                    {
                        //本月01号-月底
                        dateFilter += @"and a.{0} >= '" + new DateTime(beginDate.Year, beginDate.Month, beginDate.Day, 0, 0, 0).ToString("yyyy-MM-dd") + @"' ";
                        dateFilter += @"and a.{0} <= '" + new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59).ToString("yyyy-MM-dd") + @"' ";
                    }
                    else
                    {
                        //上月01号-上月底
                        beginDate=beginDate.AddMonths(-1);endDate=endDate.AddDays(-endDate.Day);
                        // beginDate has just moved back one month and endDate back by its own day
                        // count, which lands on the previous month's last day: 2024-03-31 minus 31
                        // days is 2024-02-29.
                        dateFilter += @"and a.{0} >= '" + new DateTime(beginDate.Year, beginDate.Month, beginDate.Day, 0, 0, 0).ToString("yyyy-MM-dd") + @"' ";
                        dateFilter += @"and a.{0} <= '" + new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59).ToString("yyyy-MM-dd") + @"' ";
                    }
                }
                return dateFilter;
            }
            catch (Exception ex)
            {
                // Errors, such as a null ExportMtd that cannot be cast, are rethrown with the
                // method name and end up in the calling section's catch.
                throw new Exception(string.Format("获取日期条件方法（GetDateFilter）出错:{0}", ex.Message));
            }
        }

        #endregion

        #region 收款获取数据

        /// <summary>
        /// 收款获取数据
        /// </summary>
        private Hashtable GetCashData(EntityObject eo, EntityObject eoTime,DateTime dtNow,int subjectSetID)
        {
            // Four collection tables; the numbers become the EntityID column and the result keys,
            // as in the receivables query.
            ArrayList typeArray = new ArrayList();
            typeArray.Add(new DictionaryEntry("jzCashJnl", 424));
            typeArray.Add(new DictionaryEntry("jzBankJnl", 425));
            typeArray.Add(new DictionaryEntry("jzPreJnl", 746));
            typeArray.Add(new DictionaryEntry("jzOtherCashJnl", 993));
            // The date placeholder is filled with the Date column of each table.
            string dateFilter = GetDateFilter(eoTime, dtNow);
            string dataFilter = " where 1=1 ";
            int orgID = (int)eo.GetProperty("OrganizationID");
            dataFilter += string.Format(@" and o.ID in (select ChildID from (select ChildID from jzOrganization_hiberarchy where parentID={0} union all select {0}) t where t.ChildID not in (select OrganizationID from jzAccountSubjectSet where OrganizationID <>{0})) ", orgID);
            dataFilter += "and a.istrans=0 ";
            dataFilter += @"and a.CheckID > 0 ";
            int finInvokeSetID = (int)eo.GetProperty("FinInvokeSetID");
            dataFilter += string.Format(@" and x.ID={0}", finInvokeSetID);
            Hashtable ht = new Hashtable();
            // One command object is reused for all tables and declared outside the try, so the
            // catch can report the command text that failed.
            NativeQueryCommand cmd1 = new NativeQueryCommand();
            try
            {
                foreach (DictionaryEntry de in typeArray)
                {
                    // 查询各单未导出数据的单据集合
                    string tableName = de.Key.ToString();
                    StringBuilder sql = new StringBuilder();

                    //判断是否已导出
                    sql.AppendLine(@"select");
                    sql.AppendLine(string.Format(@" {0} as EntityID,a.ID as RefID", de.Value));
                    // Entry 993 reads organization and house straight from the document; the other
                    // three reach the organization through the customer.
                    if ((int)de.Value != 993)
                    {
                        sql.AppendLine(@" from {1} a left join jzCustomer c on a.CustomerID=c.ID");
                        if ((int)de.Value == 424)
                        {
                            // For 424 the subquery collapses the three item link tables to one row
                            // per CashJnlID, taking the largest HouseID and TollItemID, so the
                            // join cannot multiply a journal row.
                            sql.AppendLine(@"left join (
                                   select CashJnlID,Max(HouseID) as HouseID,max(tollItemID) as TollItemID from (
                                 select a.CashJnlID,b.HouseID,b.TollItemID from jzCashJnlGeneralTollItem a left join jzGeneralToll b on a.GeneralTollID=b.ID
                                 union all 
                                 select a.CashJnlID,b.HouseID,b.TollItemID from jzCashJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
                                 union all
                                 select  a.CashJnlID,b.HouseID,b.TollItemID from jzCashJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
) t  group by CashJnlID
                              ) v  on a.ID=v.CashJnlID");
                        }
                        if ((int)de.Value == 425)
                        {
                            // 425 is collapsed the same way per BankJnlID through its own three
                            // item link tables.
                            sql.AppendLine(@"left join (
                                   select BankJnlID,Max(HouseID) as HouseID,max(tollItemID) as TollItemID from (
                                 select a.BankJnlID,b.HouseID,b.TollItemID from jzBankJnlGeneralTollItem a left join jzGeneralToll b on a.GeneralTollID=b.ID
                                 union all 
                                 select a.BankJnlID,b.HouseID,b.TollItemID from jzBankJnlMeterTollItem a left join jzMeterToll b on a.MeterTollID=b.ID
                                 union all
                                 select  a.BankJnlID,b.HouseID,b.TollItemID from jzBankJnlTempTollItem a left join jzTempToll b on a.TempTollID=b.ID
) t  group by BankJnlID
                              ) v  on a.ID=v.BankJnlID");
                        }
                        // For 746 the subquery supplies only a toll item, and the house comes from
                        // the document's own HouseID.
                        if ((int)de.Value == 746)//预收款项
                        {
                            sql.AppendLine(@"left join (
                                   select PreJnlID,max(tollItemID) as TollItemID from (
                                 select a.PreJnlID,a.TollItemID from jzPrjJnlTollItem a
) t  group by PreJnlID
                              ) v  on a.ID=v.PreJnlID");
                            sql.AppendLine(@"left join jzHouse h on a.HouseID=h.ID");
                        }
                        else
                            sql.AppendLine(@"left join jzHouse h on v.HouseID=h.ID");
                        // The organization is reached through the customer for all three joined
                        // tables.
                        sql.AppendLine(@"left join jzOrganization o on c.OrganizationID=o.ID");
                    }
                    else
                    {
                        // 993 has no v subquery; {4} becomes "a" below, so the toll item is
                        // compared on the document itself.
                        sql.AppendLine(@"from {1} a left join jzOrganization o on a.OrganizationID=o.ID");
                        sql.AppendLine(@"left join jzHouse h on a.HouseID=h.ID");
                    }
                    
                    sql.AppendLine(@"left join jzBuild b on h.BuildID=b.ID");                    
                    sql.AppendLine(@"left join jzCommunity m on b.CommunityID=m.ID");                    
                    sql.AppendLine(@"left join jzEASFinaDataExportList k on k.EntityID={0} and k.RefID=a.ID");
                    // As in the receivables query, the "--" comments out the rest of this line,
                    // leaving the join on the subject-set ID alone.
                    sql.AppendLine(@"left join jzAccountSubjectSet y on y.ID={5}--o.ID=y.OrganizationID");

                    StringBuilder sqlWhere = new StringBuilder();
                    sqlWhere.AppendLine(sql.ToString());
                    sqlWhere.AppendLine(@"left join {6} w on  y.ID=w.AccountSubjectSetID");
                    sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                    // {4} is "v" or "a", whichever alias carries TollItemID for this table.
                    sqlWhere.AppendLine(@"{2} {3} and h.ID=w.HouseID and {4}.TollItemID=w.TollItemID");
                    sqlWhere.AppendLine(@"union");
                    sqlWhere.AppendLine(sql.ToString());
                    sqlWhere.AppendLine(@"left join {6} w on  y.ID<>w.AccountSubjectSetID and h.ID=w.HouseID and {4}.TollItemID=w.TollItemID");
                    sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                    sqlWhere.AppendLine(@"{2} {3} and isnull(w.TollItemID,0)=0");
                    // Placeholders: {0} entity number, {1} table, {2} scope filter, {3} date
                    // window on Date, {4} toll item alias, {5} subject-set ID, {6} default detail
                    // subquery.
                    cmd1.CommandText = string.Format(sqlWhere.ToString(), de.Value, tableName, dataFilter, string.Format(dateFilter,"Date"), (int)de.Value != 993 ? "v": "a", subjectSetID, tbSubjectSetDetail);
                    DataTable dtNew = query.GetDataTable(objContext.ConnectionString, cmd1, false);
                    
                    ArrayList tempList = new ArrayList();
                    if (dtNew.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtNew.Rows)
                        {
                            tempList.Add(Convert.ToInt32(dr["RefID"]));
                        }
                        ht[de.Value] = tempList;
                    }

                }
            }
            catch (Exception ex)
            {
                // The rethrown message includes the full command text of the table that failed.
                throw new Exception(string.Format("获取数据方法（GetCashData）执行出错:{0},SQL:{1}", ex.Message, cmd1.CommandText));
            }
            return ht;

        }
        #endregion

        #region 预收核销获取数据
        /// <summary>
        /// 预收核销获取数据
        /// </summary>
        private Hashtable GetPreCancelData(EntityObject eo, EntityObject eoTime, DateTime dtNow,int subjectSetID)
        {
            Hashtable ht = new Hashtable();
            ArrayList typeArray = new ArrayList();
            // Three write-off item tables; each item row's ID is what gets collected, not the
            // advance journal's ID.
            typeArray.Add(new DictionaryEntry("jzPreJnlGeneralTollItem", 747));
            typeArray.Add(new DictionaryEntry("jzPreJnlMeterTollItem", 748));
            typeArray.Add(new DictionaryEntry("jzPreJnlTempTollItem", 750));                        
            
            string dateFilter = GetDateFilter(eoTime, dtNow);
            string dataFilter = " where 1=1 ";
            int orgID = (int)eo.GetProperty("OrganizationID");
            dataFilter += string.Format(@" and o.ID in (select ChildID from (select ChildID from jzOrganization_hiberarchy where parentID={0} union all select {0}) t where t.ChildID not in (select OrganizationID from jzAccountSubjectSet where OrganizationID <>{0})) ", orgID);
            dataFilter += "and a.istrans=0 ";
            // CheckID is tested on the parent advance journal j, not on the item row.
            dataFilter += @"and j.CheckID > 0 ";
            int finInvokeSetID = (int)eo.GetProperty("FinInvokeSetID");
            dataFilter += string.Format(@" and x.ID={0}", finInvokeSetID);
            NativeQueryCommand cmd = new NativeQueryCommand();
            foreach (DictionaryEntry de in typeArray)
            {
                // 查询各单未导出数据的单据集合
                string tableName = de.Key.ToString();
                StringBuilder sql = new StringBuilder();
                
                //判断是否已导出
                sql.AppendLine(@"select");
                sql.AppendLine(string.Format(@" {0} as EntityID,a.ID as RefID", de.Value));
                // {4} and {5} are derived from the table name: jzPreJnlGeneralTollItem gives
                // jzGeneralToll for {4} and GeneralToll for {5}, so the join becomes
                // a.GeneralTollID = v.ID.
                sql.AppendLine(@" from {1} a inner join {4} v  on a.{5}ID=v.ID");
                sql.AppendLine(@"left join jzCustomer c on v.CustomerID=c.ID");
                sql.AppendLine(@"left join jzPreJnl j on j.ID=a.PreJnlID");
                sql.AppendLine(@"left join jzHouse h on v.HouseID=h.ID");
                sql.AppendLine(@"left join jzOrganization o on c.OrganizationID=o.ID");
                sql.AppendLine(@"left join jzBuild b on h.BuildID=b.ID");
                sql.AppendLine(@"left join jzCommunity m on b.CommunityID=m.ID");
                sql.AppendLine(@"left join jzEASFinaDataExportList k on k.EntityID={0} and k.RefID=a.ID");
                sql.AppendLine(@"left join jzAccountSubjectSet y on y.ID={6}--o.ID=y.OrganizationID");

                StringBuilder sqlWhere = new StringBuilder();
                sqlWhere.AppendLine(sql.ToString());
                sqlWhere.AppendLine(@"left join {7} w on  y.ID=w.AccountSubjectSetID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                sqlWhere.AppendLine(@"{2} {3} and h.ID=w.HouseID and v.TollItemID=w.TollItemID");
                sqlWhere.AppendLine(@"union");
                sqlWhere.AppendLine(sql.ToString());
                sqlWhere.AppendLine(@"left join {7} w on  y.ID<>w.AccountSubjectSetID and h.ID=w.HouseID and v.TollItemID=w.TollItemID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                sqlWhere.AppendLine(@"{2} {3} and isnull(w.TollItemID,0)=0");
                // Date window on the item's IncomeDate; the last two name arguments are computed
                // by removing "Item" and then "PreJnl" or "jzPreJnl".
                cmd.CommandText = string.Format(sqlWhere.ToString(), de.Value, tableName, dataFilter, string.Format(dateFilter,"IncomeDate"), tableName.Replace("Item", "").Replace("PreJnl", ""), tableName.Replace("Item", "").Replace("jzPreJnl", ""), subjectSetID, tbSubjectSetDetail);
                // Each table's query has its own try, so the error names the write-off section;
                // the message carries only the shared head held in sql.
                try
                {
                    DataTable dtNew = query.GetDataTable(objContext.ConnectionString, cmd, false);
                    ArrayList tempList = new ArrayList();
                    if (dtNew.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtNew.Rows)
                        {
                            tempList.Add(Convert.ToInt32(dr["RefID"]));
                        }
                        ht[de.Value] = tempList;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("预收核销执行出错：{0},SQL:{1}", ex.Message, sql.ToString()));
                }
            }
            return ht;

        }
        #endregion

        #region 预收退款获取数据
        /// <summary>
        /// 预收退款获取数据
        /// </summary>
        private Hashtable GetPreRefundData(EntityObject eo, EntityObject eoTime, DateTime dtNow, int subjectSetID)
        {
            Hashtable ht = new Hashtable();
            ArrayList typeArray = new ArrayList();
            // A single refund table; its ID list is merged into the collection batch by the
            // caller.
            typeArray.Add(new DictionaryEntry("jzRefundment", 544));

            string dateFilter = GetDateFilter(eoTime, dtNow);
            string dataFilter = " where 1=1 ";
            int orgID = (int)eo.GetProperty("OrganizationID");
            dataFilter += string.Format(@" and o.ID in (select ChildID from (select ChildID from jzOrganization_hiberarchy where parentID={0} union all select {0}) t where t.ChildID not in (select OrganizationID from jzAccountSubjectSet where OrganizationID <>{0})) ", orgID);
            dataFilter += "and a.istrans=0 ";
            dataFilter += @"and a.CheckID > 0 ";
            int finInvokeSetID = (int)eo.GetProperty("FinInvokeSetID");
            dataFilter += string.Format(@" and x.ID={0}", finInvokeSetID);
            
            NativeQueryCommand cmd = new NativeQueryCommand();
            foreach (DictionaryEntry de in typeArray)
            {
                // 查询各单未导出数据的单据集合
                string tableName = de.Key.ToString();
                StringBuilder sql = new StringBuilder();
                //判断是否已导出
                sql.AppendLine(@"select");
                sql.AppendLine(string.Format(@" {0} as EntityID,a.ID as RefID", de.Value));
                sql.AppendLine(@" from {1} a left join jzCustomer c on a.CustomerID=c.ID");
                // The subquery reduces each refund to one row: its house comes from the advance
                // journal of each detail and its toll item through the refund's toll item details,
                // taking the maximum of each.
                sql.AppendLine(@"left join (
                                   select RefundmentID,Max(HouseID) as HouseID,max(tollItemID) as TollItemID from (
                                 select a.RefundmentID,b.HouseID,d.TollItemID from jzRefundmentDetail a 
                                    left join jzPreJnl b on a.PreJnlID=b.ID
                                    left join jzRefundmentTollItemDetail c on a.ID=c.RefundmentDetailID
                                    left join jzPrjJnlTollItem d on d.ID=c.PrjJnlTollItemID
) t  group by RefundmentID
                              ) v  on a.ID=v.RefundmentID");
                sql.AppendLine(@"left join jzHouse h on v.HouseID=h.ID");
                sql.AppendLine(@"left join jzOrganization o on c.OrganizationID=o.ID");
                sql.AppendLine(@"left join jzBuild b on h.BuildID=b.ID");
                sql.AppendLine(@"left join jzCommunity m on b.CommunityID=m.ID");
                sql.AppendLine(@"left join jzEASFinaDataExportList k on k.EntityID={0} and k.RefID=a.ID");
                sql.AppendLine(@"left join jzAccountSubjectSet y on y.ID={4}--o.ID=y.OrganizationID");

                StringBuilder sqlWhere = new StringBuilder();
                sqlWhere.AppendLine(sql.ToString());
                sqlWhere.AppendLine(@"left join {5} w on  y.ID=w.AccountSubjectSetID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                // Like the other queries, the first half matches details of this subject set and
                // the second keeps documents without a detail under another subject set.
                sqlWhere.AppendLine(@"{2} {3} and h.ID=w.HouseID and v.TollItemID=w.TollItemID"); 
                sqlWhere.AppendLine(@"union");
                sqlWhere.AppendLine(sql.ToString());
                sqlWhere.AppendLine(@"left join {5} w on  y.ID<>w.AccountSubjectSetID and h.ID=w.HouseID and v.TollItemID=w.TollItemID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                sqlWhere.AppendLine(@"{2} {3} and isnull(w.TollItemID,0)=0"); 
                // Placeholders: {0} entity number, {1} table, {2} scope filter, {3} date window on
                // Date, {4} subject-set ID, {5} default detail subquery.
                cmd.CommandText = string.Format(sqlWhere.ToString(), de.Value, tableName, dataFilter, string.Format(dateFilter,"Date"), subjectSetID, tbSubjectSetDetail);
                try
                {
                    DataTable dtNew = query.GetDataTable(objContext.ConnectionString, cmd, false);
                    ArrayList tempList = new ArrayList();
                    if (dtNew.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtNew.Rows)
                        {
                            tempList.Add(Convert.ToInt32(dr["RefID"]));
                        }
                        ht[de.Value] = tempList;
                    }
                }
                catch (Exception ex)
                {
                    // The message carries the head of the query held in sql, the same pattern as
                    // the write-off method.
                    throw new Exception(string.Format("预收核销退款执行出错：{0},SQL:{1}", ex.Message, sql.ToString()));
                }
            }
            return ht;

        }
        #endregion

        #region 保证金获取数据
        /// <summary>
        /// 保证金获取数据
        /// </summary>
        private Hashtable GetForegiftData(EntityObject eo, EntityObject eoTime, DateTime dtNow, int subjectSetID)
        {
            // Deposit detail subquery keyed by ForegiftItemID instead of TollItemID; a cost center
            // falls back to the subject set's only when the detail value is an empty string, and a
            // null stays null.
            string foregiftSubjectSetDetail = @"(select y.ID as AccountSubjectSetID,y.OrganizationID,w.HouseID,w.ForegiftItemID,y.FinInvokeSetID
	,case w.CostCenter when '' then y.CostCenter else w.CostCenter end  as CostCenter
	,case w.CostCenterName when '' then y.CostCenterName else w.CostCenterName end  as CostCenterName
	from jzAccountSubjectSet y, jzAccountSubjectForegift w 
	where y.ID=w.AccountSubjectSetID)";
            ArrayList typeArray = new ArrayList();
            // Deposits received and deposit refunds; the numbers become EntityID and result keys.
            typeArray.Add(new DictionaryEntry("jzForegift", 468));
            typeArray.Add(new DictionaryEntry("jzForgiftRefund", 965));

            string dateFilter = GetDateFilter(eoTime, dtNow);
            string dataFilter = " where 1=1 ";
            int orgID = (int)eo.GetProperty("OrganizationID");
            dataFilter += string.Format(@" and o.ID in (select ChildID from (select ChildID from jzOrganization_hiberarchy where parentID={0} union all select {0}) t where t.ChildID not in (select OrganizationID from jzAccountSubjectSet where OrganizationID <>{0})) ", orgID);
            dataFilter += "and a.istrans=0 ";
            dataFilter += @"and a.CheckID > 0 ";
            int finInvokeSetID = (int)eo.GetProperty("FinInvokeSetID");
            dataFilter += string.Format(@" and x.ID={0}", finInvokeSetID);
            Hashtable ht = new Hashtable();
            NativeQueryCommand cmd = new NativeQueryCommand();
            foreach (DictionaryEntry de in typeArray)
            {
                // 查询各单未导出数据的单据集合
                string tableName = de.Key.ToString();
                StringBuilder sql = new StringBuilder();
                // A new command object is created for each table here, unlike the other data
                // methods.
                cmd = new NativeQueryCommand();
                //判断是否已导出
                sql.AppendLine(@"select");
                sql.AppendLine(string.Format(@" {0} as EntityID,a.ID as RefID", de.Value));
                // For 468, customer and house come from the deposit itself; for 965 they are
                // reached through the parent deposit f.
                if ((int)de.Value == 468)
                {
                    sql.AppendLine(@" from {1} a left join jzCustomer c on a.CustomerID=c.ID");
                    sql.AppendLine(@"left join (
                                   select ForegiftID,max(ForegiftItemID) as ForegiftItemID from (
                                 select a.ForegiftID,a.ForegiftItemID from jzForgiftDetail a 
) t  group by ForegiftID
                              ) v  on a.ID=v.ForegiftID");
                    // For 468 the house join uses the deposit's own HouseID, while v supplies only
                    // the deposit item for matching against the detail rows.
                    sql.AppendLine(@"left join jzHouse h on a.HouseID=h.ID");
                }
                else
                {
                    sql.AppendLine(@" from {1} a left join jzForegift f on f.ID=a.ForegiftID left join jzCustomer c on f.CustomerID=c.ID");
                    sql.AppendLine(@"left join (
                                   select ForgiftRefundID,max(ForegiftItemID) as ForegiftItemID from (
                                 select a.ForgiftRefundID,b.ForegiftItemID from jzForgiftRefundDetail a left join jzForgiftDetail b on a.ForgiftDetailID=b.ID
) t  group by ForgiftRefundID
                              ) v  on a.ID=v.ForgiftRefundID");
                    sql.AppendLine(@"left join jzHouse h on f.HouseID=h.ID");
                }
                sql.AppendLine(@"left join jzOrganization o on c.OrganizationID=o.ID");
                sql.AppendLine(@"left join jzBuild b on h.BuildID=b.ID");
                sql.AppendLine(@"left join jzCommunity m on b.CommunityID=m.ID");
                sql.AppendLine(@"left join jzEASFinaDataExportList k on k.EntityID={0} and k.RefID=a.ID");
                sql.AppendLine(@"left join jzAccountSubjectSet y on y.ID={4}--o.ID=y.OrganizationID");

                StringBuilder sqlWhere = new StringBuilder();
                sqlWhere.AppendLine(sql.ToString());
                sqlWhere.AppendLine(@"left join {5} w on  y.ID=w.AccountSubjectSetID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                sqlWhere.AppendLine(@"{2} {3} and h.ID=w.HouseID and v.ForegiftItemID=w.ForegiftItemID");
                sqlWhere.AppendLine(@"union");
                sqlWhere.AppendLine(sql.ToString());
                sqlWhere.AppendLine(@"left join {5} w on  y.ID<>w.AccountSubjectSetID and h.ID=w.HouseID and v.ForegiftItemID=w.ForegiftItemID");
                sqlWhere.AppendLine(@"left join jzFinInvokeSet x on isnull(w.FinInvokeSetID,y.FinInvokeSetID)=x.id");
                sqlWhere.AppendLine(@"{2} {3} and isnull(w.ForegiftItemID,0)=0");
                // The date column is ReceivedDate for 468 and RefundDate for 965, and {5} is the
                // deposit detail subquery above instead of the toll item one.
                cmd.CommandText = string.Format(sqlWhere.ToString(), de.Value, tableName, dataFilter, string.Format(dateFilter,(int)de.Value != 468 ? "RefundDate" : "ReceivedDate"), subjectSetID, foregiftSubjectSetDetail);
                DataTable dtNew = query.GetDataTable(objContext.ConnectionString, cmd, false);
                
                ArrayList tempList = new ArrayList();
                if (dtNew.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtNew.Rows)
                    {
                        tempList.Add(Convert.ToInt32(dr["RefID"]));
                    }
                    ht[de.Value] = tempList;
                }

            }
            return ht;

        }
        #endregion

        #region 声明变量
        /// <summary>
        /// A single static executor is shared by all instances; each call passes the current
        /// objContext connection string, so it holds no per-account-set state.
        /// </summary>
        private static INativeQuery query = new Jallevex.DAL.SqlNativeQuery();
        #endregion
        /// <summary>
        /// 默认核算项目配置表名
        /// </summary>
        private string tbSubjectSetDetail = @"(select y.ID as AccountSubjectSetID,y.OrganizationID,w.HouseID,w.TollItemID,y.FinInvokeSetID
	,case w.CostCenter when '' then y.CostCenter else w.CostCenter end  as CostCenter
	,case w.CostCenterName when '' then y.CostCenterName else w.CostCenterName end  as CostCenterName
	from jzAccountSubjectSet y, jzAccountSubjectSetDetail w 
	where y.ID=w.AccountSubjectSetID)";
        
    }
}
