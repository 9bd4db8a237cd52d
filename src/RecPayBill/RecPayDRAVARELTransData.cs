/*
 * Builds receivable and payable bill objects from source data picked by a transaction scheme, and
 * writes a matching new record for each bill. GetRecPayTransData loads the scheme and fills the
 * shared BillType field through GetBillTypeEntity. It expands the scheme's header and detail SQL
 * templates with GetSql, which calls StringToSQL for the summary expression, and runs both queries
 * as one dataset. It then merges header rows by configured key columns and detail rows by fixed
 * columns, and hands the dataset to GetRecPayBill, which maps columns to target fields via
 * GetMapValue and saves. InitPortConfig separately collects export-port settings into a
 * dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Framework;
using Jallevex.BusinessObject;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// 应收系统交易数据类
    /// </summary>
    public class RecPayDRAVARELTransData : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// Set by GetRecPayTransData before it calls GetRecPayBill. It holds the column maps of the
        /// bill type loaded by the most recent call, and is null until then.
        /// </summary>
        public RecPayBillType BillType;
        /// <summary>
        /// 根据交易方案获取交易数据
        /// </summary>
        /// <param name="SchemeID">交易方案ID</param>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="LstBills">单据ID集合</param>
        /// <param name="LstBillNos">单据编号集合</param>
        /// <returns>获取到的交易数据单据集合</returns>
        public List<RecPayBill> GetRecPayTransData(int SchemeID, int OrgID, List<int> LstBills, List<string> LstBillNos)
        {
            EntityObject eoBillScheme = null;
            #region 获取数据交易方案
            // Loads the scheme record by SchemeID. Its MainSql, DetailSql, RecPayBillTypeID and
            // EntityID values drive every later step, and its primary key is passed on as the
            // scheme id for the summary and mapping lookups.
            eoBillScheme = EntityObjectFactory.GetInstance(this.Context, 2275332).FindObject(SchemeID);
            #endregion

            #region 获取单据类型定义
            // Resolves the bill type through the scheme's related record and keeps it in the
            // field, so the same type object is handed to GetRecPayBill at the end.
            BillType = GetBillTypeEntity(eoBillScheme.GetRelatedObject("RecPayBillTypeID"));
            #endregion

            #region 获取数据
            // Both commands go to the data store in one call. The header command is added first,
            // so it becomes table 0 and the detail command becomes table 1; the merging below uses
            // these indexes, while GetRecPayBill looks the tables up by the names "Header" and
            // "Body".
            NativeQueryCommand drHeaderQueryCommand = new NativeQueryCommand();
            List<NativeQueryCommand> nativeQueryCommands = new List<NativeQueryCommand>();
            #region 抬头SQL 处理
            // The scheme's primary key is passed as RecPayBillSchemeID so GetSql can load the
            // summary definitions that belong to this scheme.
            string HeaderSql = GetSql(eoBillScheme.GetProperty("MainSql").ToString(), OrgID, LstBills, (int)eoBillScheme.PrimaryKeyValue, LstBillNos);
            // The expanded SQL is passed through BaseFunc.GetViewSql before it becomes the command
            // text.
            drHeaderQueryCommand.CommandText = BaseFunc.GetViewSql(Context, HeaderSql);
            drHeaderQueryCommand.DataTableName = "Header";
            nativeQueryCommands.Add(drHeaderQueryCommand);
            #endregion

            #region 明细SQL 处理
            NativeQueryCommand drBodyQueryCommand = new NativeQueryCommand();
            string BodySql = GetSql(eoBillScheme.GetProperty("DetailSql").ToString(), OrgID, LstBills, (int)eoBillScheme.PrimaryKeyValue, LstBillNos);
            drBodyQueryCommand.CommandText = BaseFunc.GetViewSql(Context, BodySql);
            drBodyQueryCommand.DataTableName = "Body";
            nativeQueryCommands.Add(drBodyQueryCommand);
            #endregion
            DataSet ds = Context.GetDataSetFromDataStore(nativeQueryCommands);

            // Holds, for each merged header row, the comma-joined first-column values of the
            // source rows merged into it. It is appended after the fetch, so it is the last
            // column, and the copy loop below stops when it reaches it. That means every column
            // returned by the query is copied first.
            ds.Tables[0].Columns.Add("IsGroups", typeof(System.String));
            #endregion

            #region 数据集处理
            // Merging runs only when the header query returned rows; otherwise the dataset goes to
            // GetRecPayBill unchanged.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                #region 取mergrow key 列
                DataTable HeaderGroupTemp = ds.Tables[0];
                // Merge keys are the Name values of checked key records for this scheme. If none
                // are checked, the only key is "ID", so rows are grouped only when their ID values
                // match.
                EntityObjectList MergRowKeys = EntityObjectFactory.GetInstance(this.Context, 2275380).Find("RecPayBillSchemeID={0}  and IsCheck={1}", new object[] { SchemeID, true });
                List<string> LstMergGroupCol = new List<string>();
                List<int> lstgroups = new List<int>();
                if (MergRowKeys.Count > 0)
                {
                    foreach (EntityObject keyeo in MergRowKeys)
                    {
                        LstMergGroupCol.Add(keyeo.GetProperty("Name").ToString().Trim());
                    }
                }
                else
                {
                    LstMergGroupCol.Add("ID");
                }
                #endregion
                #region 合并抬头
                var keyDic = new Dictionary<string, IEnumerable<string>>();
                keyDic.Add("Header", LstMergGroupCol);
                // Builds a group key by joining the text of every key column with no separator.
                // For example, key columns holding "A" and "B" give the key "AB". The column list
                // is looked up by the row's table name, so the selector is meant for rows of the
                // "Header" table.
                Func<DataRow, string> keySelector = (dataRow) => { return string.Join("", keyDic[dataRow.Table.TableName].Select(key => { return dataRow[key].ToString(); }).ToArray()); };
                // Clone copies the schema without rows, so each merged row has the same columns as
                // the source, including IsGroups.
                DataTable HeaderGroupClone = HeaderGroupTemp.Clone();
                // GroupBy yields the groups in the order their first row appears, so the merged
                // header rows keep the source order.
                foreach (var row in HeaderGroupTemp.AsEnumerable().GroupBy(keySelector))
                {
                    DataRow nrow = HeaderGroupClone.NewRow();
                    // Collects the first column of each source row in the group, cast to int, so
                    // the header query's first column must hold integers. The IsGroups cell starts
                    // as DBNull, which concatenates as empty text. For example, a group whose
                    // first-column values are 5, 7 and 9 ends up with "5,7,9", with no comma after
                    // the last value.
                    for (int j = 0; j < row.Count(); j++)//根据keyList分组
                    {
                        lstgroups.Add((int)row.ToList()[j].ItemArray[0]);
                        //group加上 id 字段
                        if (j == row.Count() - 1)
                        {
                            nrow["IsGroups"] = nrow["IsGroups"] + row.ToList()[j].ItemArray[0].ToString();
                        }
                        else
                        {
                            nrow["IsGroups"] = nrow["IsGroups"] + row.ToList()[j].ItemArray[0].ToString() + ",";
                        }
                    }
                    // Fills the merged row column by column. The rule is chosen by matching the
                    // .NET type name: names containing INT take the first row's value, Decimal is
                    // summed, names containing TIME take the first row's value, and everything
                    // else takes the first row's value read as a string.
                    for (int i = 0; i < HeaderGroupTemp.Columns.Count; i++)
                    {
                        string fieldType = HeaderGroupTemp.Columns[i].DataType.Name.ToString();
                        string dcolNam = HeaderGroupTemp.Columns[i].ToString();
                        // Stops at the added IsGroups column so that the value built above is not
                        // overwritten.
                        if (dcolNam == "IsGroups")
                        {
                            break;
                        }
                        if (fieldType.ToUpper().IndexOf("INT") > -1)
                        {
                            nrow[dcolNam] = row.First().Field<int>(dcolNam);
                        }
                        else if (fieldType.ToUpper().IndexOf("DECIMAL") > -1 || fieldType.ToUpper().IndexOf("MONEY") > -1)
                        {
                            // Amounts are added across the group. For example, 100.00 and 50.50 in
                            // two merged rows give 150.50 on the merged row.
                            nrow[dcolNam] = row.Sum(r => r.Field<decimal>(dcolNam));
                        }
                        else if (fieldType.ToUpper().IndexOf("TIME") > -1)
                        {
                            nrow[dcolNam] = row.First().Field<DateTime>(dcolNam);
                        }
                        else
                        {
                            nrow[dcolNam] = row.First().Field<string>(dcolNam);
                        }
                    }
                    HeaderGroupClone.Rows.Add(nrow);
                }
                // The header table is emptied and refilled with the merged rows. The clone has the
                // same schema, so Merge appends them as new rows in table 0.
                ds.Tables[0].Clear();
                ds.Tables[0].Merge(HeaderGroupClone);
                #endregion
                #region 合并明细
                // Detail rows are grouped on their own, without regard to which header row they
                // came from. Detail rows from different source bills that share the five key
                // values become one row.
                DataTable BodyTemp = ds.Tables[1];
                DataTable BodyGroupTemp = BodyTemp.Copy();
                DataTable LeftBodyGroupTemp = BodyTemp.Clone();
                List<string> LstBodyGroupCol = new List<string>();
                if (BodyTemp.Columns.Count > 0)
                {
                    // These five columns form the fixed detail grouping key, so the detail query
                    // must return all of them for the key selector to read them.
                    LstBodyGroupCol.Add("subjctType");
                    LstBodyGroupCol.Add("pk_recproject");
                    LstBodyGroupCol.Add("pk_subjct");
                    LstBodyGroupCol.Add("pk_jobid");
                    LstBodyGroupCol.Add("memo");
                }

                var bodykeyDic = new Dictionary<string, IEnumerable<string>>();
                bodykeyDic.Add("Body", LstBodyGroupCol);
                // Works the same way as the header key: the texts of the five columns are joined
                // with no separator. The lookup is keyed by the table name "Body", which matches
                // the rows of table 1.
                Func<DataRow, string> bodykeySelector = (dataRow) => { return string.Join("", bodykeyDic[dataRow.Table.TableName].Select(key => { return dataRow[key].ToString(); }).ToArray()); };
                DataTable BodyGroupTempClone = BodyGroupTemp.Clone();
                // Groups the rows of the original detail table. BodyGroupTemp is a copy used only
                // for its schema and as the table that gets refilled.
                foreach (var row in BodyTemp.AsEnumerable().GroupBy(bodykeySelector))
                {
                    DataRow nrow = BodyGroupTempClone.NewRow();
                    for (int j = 0; j < BodyGroupTemp.Columns.Count; j++)//根据keyList分组
                    {
                        string fieldType = BodyGroupTemp.Columns[j].DataType.Name.ToString();
                        string dcolNam = BodyGroupTemp.Columns[j].ToString();
                        // pk_recproject is one of the grouping keys. When it is decimal it is
                        // copied from the first row as text instead of falling through to the
                        // summing rule below. Without this branch, three rows with pk_recproject
                        // 1001 would give 3003.
                        if (dcolNam == "pk_recproject" && fieldType.ToLower() == "decimal")
                        {
                            nrow[dcolNam] = row.First().Field<decimal>(dcolNam).ToString();
                        }
                        else if (fieldType.ToUpper().IndexOf("INT") > -1)
                        {
                            // The same rules as for the header apply: integers, times and strings
                            // come from the first row of the group, and decimal or money columns
                            // are summed.
                            nrow[dcolNam] = row.First().Field<int>(dcolNam);
                        }
                        else if (fieldType.ToUpper().IndexOf("DECIMAL") > -1 || fieldType.ToUpper().IndexOf("MONEY") > -1)
                        {
                            nrow[dcolNam] = row.Sum(r => r.Field<decimal>(dcolNam));
                        }
                        else if (fieldType.ToUpper().IndexOf("TIME") > -1)
                        {
                            nrow[dcolNam] = row.First().Field<DateTime>(dcolNam);
                        }
                        else
                        {
                            nrow[dcolNam] = row.First().Field<string>(dcolNam);
                        }
                    }
                    BodyGroupTempClone.Rows.Add(nrow);
                }
                // The copy is emptied and refilled with the grouped rows, then copied back into
                // table 1 so GetRecPayBill reads the merged details by the name "Body".
                BodyGroupTemp.Clear();
                BodyGroupTemp.Merge(BodyGroupTempClone);
                if (LeftBodyGroupTemp.Rows.Count > 0)
                {
                    BodyGroupTemp.Merge(LeftBodyGroupTemp);
                }
                ds.Tables[1].Clear();
                ds.Tables[1].Merge(BodyGroupTemp);
                #endregion
            }
            #endregion
            // Builds the bill objects from the merged dataset, using the bill type stored in the
            // field above.
            return GetRecPayBill(OrgID, ds, BillType, eoBillScheme);
        }
        /// <summary>
        /// 根据导出端口方式 获取配置参数
        /// </summary>
        /// <param name="RecPayBillExportTypeID">导出端口方式ID</param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public Dictionary<string, string> InitPortConfig(int RecPayBillExportTypeID, ref string strMessage)
        {
            EntityObject eoRecPayBillExportType = null;
            // Loads the export type by id. If no record matches, the method returns an empty
            // dictionary.
            eoRecPayBillExportType = (EntityObject)EntityObjectFactory.GetInstance(Context, 2275340).FindFirst(" ID={0} ", new object[] { RecPayBillExportTypeID });
            #region 获取接口配置信息
            Dictionary<string, string> dtParent = new Dictionary<string, string>();
            if (eoRecPayBillExportType != null)
            {
                // These five fixed keys come first. Any parameter record with the same ParmName
                // overwrites them below, because values are assigned through the indexer.
                dtParent["DllName"] = eoRecPayBillExportType.GetProperty("DllName").ToString();
                dtParent["ClassName"] = eoRecPayBillExportType.GetProperty("ClassName").ToString();
                dtParent["ServerDllName"] = eoRecPayBillExportType.GetProperty("ServerDllName").ToString();
                dtParent["ServerClassName"] = eoRecPayBillExportType.GetProperty("ServerClassName").ToString();
                dtParent["Weburl"] = eoRecPayBillExportType.GetProperty("Weburl").ToString();

                EntityObjectList POPortConfigCollection = EntityObjectFactory.GetInstance(Context, 2275351).Find(" RecPayBillExportTypeID={0} ", new object[] { eoRecPayBillExportType.PrimaryKeyValue });
                if (POPortConfigCollection != null && POPortConfigCollection.Count > 0)
                {
                    foreach (EntityObject eo in POPortConfigCollection)
                    {
                        // Each parameter record adds or replaces one entry keyed by its ParmName.
                        // When two records share a name, the one read later wins.
                        dtParent[eo.GetProperty("ParmName").ToString()] = eo.GetProperty("ParmValue").ToString();
                    }
                }
            }
            #endregion
            return dtParent;
        }
        /// <summary>
        /// 根据各种映射方式处理值
        /// </summary>
        /// <param name="DataMapID">映射方式ID</param>
        /// <param name="entityID">对象ID值</param>
        /// <param name="obj">要处理的值</param>
        /// <param name="OraganizationID">公司ID</param>
        /// <returns></returns>
        public string GetMapValue(int DataMapID, int entityID, object obj, int OraganizationID)
        {
            // Looks for a map type tied to this organization first. Only the first returned row is
            // used. If none is found, the else branch retries with map types that have no
            // organization link.
            string strsql = string.Format(@"select * from jzDataMapType a
                            left join jzDataMapTypeOrg b on a.id=b.DataMapTypeID 
                            where  a.ID={0} and  a.EntityID={1} and b.OrganizationID={2} ", DataMapID, entityID, OraganizationID);
            NativeQueryCommand nativecommand = new NativeQueryCommand();
            nativecommand.CommandText = strsql;
            DataTable dtMaptype = Context.GetDataTableFromDataStore(nativecommand);
            if (dtMaptype != null && dtMaptype.Rows.Count > 0)
            {
                // MapType "0" translates the value through relation records. Any other MapType
                // reads a column of the referenced entity instead.
                if (dtMaptype.Rows[0]["MapType"].ToString() == "0")//按关系表映射
                {
                    if (obj != null && obj.ToString() != "")
                    {
                        // Finds the relation record whose BillID equals the input value and
                        // returns its MapCode. If there is no such record, the input text is
                        // returned unchanged.
                        EntityObject eo = EntityObjectFactory.GetInstance(this.Context, 2275334).FindFirst(" DataMapTypeID={0} and BillID={1} ", new object[] { dtMaptype.Rows[0]["ID"], obj });
                        if (eo != null)
                        {
                            return eo.GetProperty("MapCode").ToString();
                        }
                        // An unmatched value passes through as its own text, so unmapped ids reach
                        // the bill as they were.
                        return obj.ToString();
                    }
                    else
                    {
                        return obj.ToString();
                    }
                }
                else//直接按对象列映射
                {
                    if (obj != null && obj.ToString() != "")
                    {
                        // MapCol names the property to read from the entity record whose ID equals
                        // the input value. For example, with MapCol "Number", id 12 is turned into
                        // that record's Number.
                        string columnname = dtMaptype.Rows[0]["MapCol"].ToString();
                        EntityObject eo = EntityObjectFactory.GetInstance(this.Context, entityID).FindFirst(" ID={0} ", new object[] { obj });
                        if (eo != null)
                        {
                            return eo.GetProperty(columnname).ToString();
                        }
                        return obj.ToString();
                    }
                    else
                    {
                        return obj.ToString();
                    }
                }
            }
            else
            {
                //无公司关系时
                strsql = string.Format(@"select * from jzDataMapType a
                            left join jzDataMapTypeOrg b on a.id=b.DataMapTypeID 
                            where a.ID={0} and a.EntityID={1} and isnull(b.OrganizationID,0)=0 ", DataMapID, entityID);
                nativecommand = new NativeQueryCommand();
                nativecommand.CommandText = strsql;
                dtMaptype = Context.GetDataTableFromDataStore(nativecommand);
                if (dtMaptype != null && dtMaptype.Rows.Count > 0)
                {
                    if (dtMaptype.Rows[0]["MapType"].ToString() == "0")//按关系表映射
                    {
                        if (obj != null && obj.ToString() != "")
                        {
                            // In this branch a value that is not an integer is returned as it is,
                            // without a lookup. For example, "A12" comes back as "A12", while "12"
                            // is converted and looked up as 12.
                            if (!StirnIsInt(obj.ToString()))
                            {

                                return obj.ToString();
                            }


                            EntityObject eo = EntityObjectFactory.GetInstance(this.Context, 2275334).FindFirst(" DataMapTypeID={0} and BillID={1} ", new object[] { dtMaptype.Rows[0]["ID"], Convert.ToInt32(obj) });
                            if (eo != null)
                            {
                                return eo.GetProperty("MapCode").ToString();
                            }
                            return obj.ToString();
                        }
                        else
                        {
                            return obj.ToString();
                        }
                    }
                    else//直接按对象列映射
                    {
                        if (obj != null && obj.ToString() != "")
                        {
                            string columnname = dtMaptype.Rows[0]["MapCol"].ToString();
                            EntityObject eo = EntityObjectFactory.GetInstance(this.Context, entityID).FindFirst(" ID={0} ", new object[] { obj });
                            if (eo != null)
                            {
                                return eo.GetProperty(columnname).ToString();
                            }
                            return obj.ToString();
                        }
                        else
                        {
                            return obj.ToString();
                        }
                    }
                }
            }
            // Reached when neither query finds a map type; the input text is returned unchanged.
            return obj.ToString();
        }
        /// <summary>
        /// 构造应收账单
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="ds"></param>
        /// <param name="BillType"></param>
        /// <param name="eoBillScheme"></param>
        /// <returns></returns>
        public List<RecPayBill> GetRecPayBill(int OrgID, DataSet ds, RecPayBillType BillType, EntityObject eoBillScheme)
        {
            #region 转换为应收账单
            // Turns each header row into a RecPayBill and a matching new record, then saves. Rows
            // are handled in header table order.
            List<RecPayBill> lstBills = new List<RecPayBill>();
            bool ishaveBill = false;
            // The current user's record supplies the value written for a trans_user column.
            EntityObject eoUser = EntityObjectFactory.GetInstance(Context, 38).FindFirst(" ID={0} ", new object[] { this.Context.UserID });
            DataTable dtHead = ds.Tables["Header"];
            foreach (DataRow dr in dtHead.Rows)
            {
                if (dtHead.Columns.Contains("ID"))
                {
                    // BillNo may hold several comma-separated numbers; each one becomes a value in
                    // the IN filter used below.
                    ArrayList LstBillNo = new ArrayList(dr["BillNo"].ToString().Split(','));
                    string[] arrRecPayEntityID = (dr["RecPayEntityID"] == null ? "" : dr["RecPayEntityID"].ToString()).Split(',');
                    //先判断抬头记录是否已经做过转换
                    arrRecPayEntityID = arrRecPayEntityID.Distinct().ToArray();
                    // Split always returns at least one element, so this test passes even for an
                    // empty value.
                    if (arrRecPayEntityID.Length > 0)
                    {
                        for (int i = 0; i < arrRecPayEntityID.Length; i++)
                        {
                            // Each listed value is used as an entity id. The records of that
                            // entity whose BillNo is in the list are checked for an isTrans flag
                            // of true.
                            EntityObjectFactory eoinstance = EntityObjectFactory.GetInstance(Context, Convert.ToInt32(arrRecPayEntityID[i]));
                            InValuesQualifier whereclause = new InValuesQualifier("BillNo", LstBillNo);
                            FetchSpecification eofetchspc = new FetchSpecification(eoinstance.EntityMap);
                            eofetchspc.Qualifier = whereclause;
                            EntityObjectList eoheaderlist = eoinstance.Find(eofetchspc);
                            if (eoheaderlist.Count > 0)
                            {
                                foreach (EntityObject item in eoheaderlist)
                                {
                                    if (Convert.ToBoolean(item.GetProperty("isTrans").ToString()))
                                    {
                                        ishaveBill = true;
                                        break;
                                    }
                                }
                            }
                            if (ishaveBill)
                            {
                                break;
                            }
                        }
                        if (ishaveBill)
                        {
                            // Once any matching record is flagged, this break leaves the loop over
                            // header rows. This row and every later row produce no bill, while
                            // bills already built stay in the list.
                            break;
                        }
                    }
                }
                #region 生成新的单据
                RecPayBill BillData = new RecPayBill();
                BillData.RecPayBillTypeID = BillType.BillTypeID;
                // The bill object gets the current date and time, while the record below gets only
                // today's date.
                BillData.Date = DateTime.Now;

                BillData.EntityID = Convert.ToInt32(eoBillScheme.GetProperty("EntityID"));
                Dictionary<string, BillDataEntity> BillHeaderData = new Dictionary<string, BillDataEntity>();
                // Creates the new record that mirrors this bill. It is persisted by the
                // SaveChanges call at the end of the loop body.
                EntityObject eoRecBill = EntityObjectFactory.GetInstance(Context, 2275327).CreateObject();
                eoRecBill.SetProperty("OrganizationID", dr["OrganizationID"]);
                eoRecBill.SetProperty("RecPayBillTypeID", BillType.BillTypeID);
                eoRecBill.SetProperty("EntityID", eoBillScheme.GetProperty("EntityID"));
                // DataRow column lookup ignores case when there is no exact match, so "billno"
                // reads the BillNo column.
                eoRecBill.SetProperty("RecPayBillNo", dr["billno"]);
                eoRecBill.SetProperty("Date", DateTime.Now.Date);
                eoRecBill.SetProperty("TransStatus", 0);
                eoRecBill.SetProperty("VoucherNum", "");
                eoRecBill.SetProperty("SCBillNo", "");
                eoRecBill.SetProperty("RecPayEntityID", (dr["RecPayEntityID"] == null ? "" : dr["RecPayEntityID"].ToString()));
                // Field mapping configs for this scheme, loaded once per header row and filtered
                // by column name for each column.
                EntityObjectList EoConfig = EntityObjectFactory.GetInstance(Context, 2275353).Find(" RecPayBillSchemeID={0} ", new object[] { eoBillScheme.PrimaryKeyValue });
                // Each header column takes one of three paths: mapped through the bill type's
                // HeaderMap, passed through unmapped, or handled as billno, id or organizationid.
                // The third test is a separate if, so a mapped column with one of those three
                // names is processed twice, and the lowercase entry it writes is added as well.
                foreach (DataColumn drcol in dtHead.Columns)
                {
                    BillDataEntity billData = new BillDataEntity();
                    #region 以方案单据类型映射为主进行取值
                    if (BillType.HeaderMap.Find(t => t.FieldName == drcol.ColumnName) != null)
                    {
                        billData.Key = drcol.ColumnName;
                        billData.FieldName = BillType.HeaderMap.Find(t => t.FieldName == billData.Key).MapField;
                        // trans_user is filled with the current user's Number, or "AdminAuto" when
                        // the user record is missing. It is written to the record only, not to
                        // HeaderData.
                        if (drcol.ColumnName.ToLower() == "trans_user")
                        {
                            if (eoUser != null)
                            {
                                eoRecBill.SetProperty(billData.FieldName, eoUser.GetProperty("Number").ToString());
                            }
                            else
                            {
                                eoRecBill.SetProperty(billData.FieldName, "AdminAuto");
                            }
                        }
                        else
                        {
                            billData.Value = dr[drcol.ColumnName];
                            EntityObjectList eoconfig = EoConfig.Find(" FieldName={0} ", new object[] { drcol.ColumnName });
                            if (eoconfig != null && eoconfig.Count > 0)
                            {
                                // With one config, its map type converts the value. The
                                // organization id for the lookup comes from this header row.
                                if (eoconfig.Count == 1) //只有一个匹配值时
                                {
                                    EntityObject RecPayBillSchemeData = eoconfig[0];
                                    #region 根据类型（关系映射、对象、组合对象字段值）转换值
                                    billData.Value = GetMapValue(Convert.ToInt32(RecPayBillSchemeData.GetProperty("DataMapTypeID")), Convert.ToInt32(RecPayBillSchemeData.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[drcol.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                    #endregion
                                }
                                else//当有两条以上数据时，根据条件转换值
                                {
                                    foreach (EntityObject RecPayBillSchemeData in eoconfig)
                                    {
                                        #region 根据类型（关系映射、对象、组合对象字段值）转换值
                                        // With several configs, each config's filter expression is
                                        // tested against this row only, by adding its ID to the
                                        // filter. Each match overwrites the value, so the last
                                        // matching config wins. For example, configs with
                                        // "Amount>0" and "Amount<0" on a row with Amount 50 apply
                                        // only the first.
                                        DataRow[] drs = dtHead.Select(RecPayBillSchemeData.GetProperty("ExConditon").ToString() + " and ID=" + dr["ID"]);
                                        if (drs != null && drs.Length > 0)
                                        {
                                            billData.Value = GetMapValue(Convert.ToInt32(RecPayBillSchemeData.GetProperty("DataMapTypeID")), Convert.ToInt32(RecPayBillSchemeData.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[drcol.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                        }
                                        #endregion
                                    }
                                }
                            }
                            else
                            {
                                billData.Value = dr[drcol.ColumnName];
                            }
                            // HeaderData keeps the mapped value, while the record receives the raw
                            // source value under the mapped field name.
                            BillHeaderData[drcol.ColumnName] = billData;
                            eoRecBill.SetProperty(billData.FieldName, dr[drcol.ColumnName]);
                        }
                    }
                    #endregion
                    #region 列映射以外列取值
                    else if (drcol.ColumnName.ToLower() != "billno" && drcol.ColumnName.ToLower() != "id" && drcol.ColumnName.ToLower() != "organizationid")
                    {
                        billData.Key = drcol.ColumnName;
                        billData.FieldName = drcol.ColumnName;
                        billData.Value = dr[drcol.ColumnName];
                        BillHeaderData[drcol.ColumnName] = billData;
                    }
                    #endregion

                    #region 按单据编号列、ID列、组织机构映射列取值
                    if (drcol.ColumnName.ToLower() == "billno" || drcol.ColumnName.ToLower() == "id" || drcol.ColumnName.ToLower() == "organizationid")
                    {
                        // These three columns are stored under lowercase keys whatever their case
                        // in the query, so readers of HeaderData look them up as "billno", "id"
                        // and "organizationid".
                        billData.Key = drcol.ColumnName.ToLower();
                        billData.FieldName = drcol.ColumnName.ToLower();
                        billData.Value = dr[drcol.ColumnName];
                        EntityObjectList eoconfig = EoConfig.Find(" FieldName={0} ", new object[] { drcol.ColumnName });
                        if (eoconfig != null && eoconfig.Count > 0)
                        {
                            if (eoconfig.Count == 1)//只有一个匹配值时
                            {
                                EntityObject RecPayBillSchemeData = eoconfig[0];
                                #region 根据类型（关系映射、对象、组合对象字段值）转换值
                                billData.Value = GetMapValue(Convert.ToInt32(RecPayBillSchemeData.GetProperty("DataMapTypeID")), Convert.ToInt32(RecPayBillSchemeData.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[drcol.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                #endregion
                            }
                            else                     //当有两条以上数据时，根据条件转换值
                            {
                                foreach (EntityObject RecPayBillSchemeData in eoconfig)
                                {
                                    #region 根据类型（关系映射、对象、组合对象字段值）转换值
                                    DataRow[] drs = dtHead.Select(RecPayBillSchemeData.GetProperty("ExConditon").ToString() + " and ID=" + dr["ID"]);
                                    if (drs != null && drs.Length > 0)
                                    {
                                        billData.Value = GetMapValue(Convert.ToInt32(RecPayBillSchemeData.GetProperty("DataMapTypeID")), Convert.ToInt32(RecPayBillSchemeData.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[drcol.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                    }
                                    #endregion
                                }
                            }
                        }
                        BillHeaderData[drcol.ColumnName.ToLower()] = billData;
                        if (drcol.ColumnName.ToLower() == "organizationid")
                        {
                            // organizationid also sets the bill's OrgID, using the raw value
                            // rather than any mapped one.
                            BillData.OrgID = Convert.ToInt32(dr[drcol.ColumnName]);
                        }
                    }
                    #endregion
                }
                BillData.HeaderData = BillHeaderData;
                #endregion
                #region 生成单据明细
                List<RecPayBillBody> LstBillDetail = new List<RecPayBillBody>();
                //创建一张明细表
                EntityObjectFactory RecPayBillFactory = EntityObjectFactory.GetInstance(Context, 2275328);
                //创建一张明细表ItemID
                EntityObjectFactory RecPayBillAffectFactory = EntityObjectFactory.GetInstance(Context, 2275329);
                //多个单据合并，虚拟单据ItemID集合
                EntityObjectList eoVirtualItemIDList = new EntityObjectList();
                // Creates one link object per source id collected in IsGroups. Each link is given
                // the new record's current primary key value and one source id. For example, "5,7"
                // yields two links.
                string[] IsGroups = dr["IsGroups"].ToString().Split(',');
                for (int i = 0; i < IsGroups.Length; ++i)
                {
                    EntityObject eoRecPayBillAffect = RecPayBillAffectFactory.CreateObject();
                    eoRecPayBillAffect.SetProperty("RecPayBillID", eoRecBill.PrimaryKeyValue);
                    eoRecPayBillAffect.SetProperty("BillID", IsGroups[i].ToString());
                    eoVirtualItemIDList.Add(eoRecPayBillAffect);
                }
                EntityObjectList eoBillCol = new EntityObjectList();
                DataTable dtBody = ds.Tables["Body"];
                // The index column lets a conditional mapping filter select exactly the current
                // detail row. It is added once; later header rows reuse it, and the numbering
                // restarts from 0 for each header row.
                if (dtBody.Columns.IndexOf("index") < 0)
                    dtBody.Columns.Add("index", typeof(int));
                int rowIndex = 0;
                // Every bill receives every merged detail row, because the detail table is not
                // filtered by header.
                foreach (DataRow drbody in dtBody.Rows)
                {
                    drbody["index"] = rowIndex;
                    RecPayBillBody detailbill = new RecPayBillBody();
                    Dictionary<string, BillDataEntity> BillBodyData = new Dictionary<string, BillDataEntity>();
                    EntityObject eoRecBillCol = RecPayBillFactory.CreateObject();
                    eoRecBillCol.SetProperty("RecPayBillID", eoRecBill.PrimaryKeyValue);
                    // Detail mapping configs for the scheme are loaded again for each detail row.
                    EntityObjectList EoConfigBody = EntityObjectFactory.GetInstance(Context, 2275354).Find(" RecPayBillSchemeID={0} ", new object[] { eoBillScheme.PrimaryKeyValue });
                    foreach (DataColumn drcol in dtBody.Columns)
                    {
                        BillDataEntity billDetailData = new BillDataEntity();
                        if (BillType.BodyMap.Find(t => t.FieldName == drcol.ColumnName) != null)
                        {
                            billDetailData.Key = drcol.ColumnName;
                            billDetailData.FieldName = BillType.BodyMap.Find(t => t.FieldName == billDetailData.Key).MapField;
                            billDetailData.Value = drbody[drcol.ColumnName];
                            EntityObjectList eoconfig = EoConfigBody.Find(" FieldName={0} ", new object[] { drcol.ColumnName });
                            if (eoconfig != null && eoconfig.Count > 0)
                            {
                                if (eoconfig.Count == 1)
                                {
                                    EntityObject RecPayBillSchemeBodyData = eoconfig[0];
                                    #region 根据类型（关系映射、对象、组合对象字段值）转换值
                                    // Detail values are mapped with the organization id of the
                                    // header row that is being built.
                                    billDetailData.Value = GetMapValue(Convert.ToInt32(RecPayBillSchemeBodyData.GetProperty("DataMapTypeID")), Convert.ToInt32(RecPayBillSchemeBodyData.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drbody[drcol.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                    #endregion
                                }
                                else//当有两条以上数据时，根据条件转换值
                                {
                                    foreach (EntityObject RecPayBillSchemeBodyData in eoconfig)
                                    {
                                        #region 根据类型（关系映射、对象、组合对象字段值）转换值
                                        // As in the header path, each config's condition is tested
                                        // with the row pinned by its index, and the last matching
                                        // config decides the value.
                                        DataRow[] drs = dtBody.Select(RecPayBillSchemeBodyData.GetProperty("ExCondition").ToString() + " and index=" + drbody["index"]);
                                        if (drs != null && drs.Length > 0)
                                        {
                                            billDetailData.Value = GetMapValue(Convert.ToInt32(RecPayBillSchemeBodyData.GetProperty("DataMapTypeID")), Convert.ToInt32(RecPayBillSchemeBodyData.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drbody[drcol.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                        }
                                        #endregion
                                    }
                                }
                            }
                            else
                            {
                                billDetailData.Value = drbody[drcol.ColumnName];
                            }
                            BillBodyData[drcol.ColumnName] = billDetailData;
                            // Here too the record gets the raw value, while BodyData keeps the
                            // mapped one.
                            eoRecBillCol.SetProperty(billDetailData.FieldName, drbody[drcol.ColumnName]);
                        }
                        else if (drcol.ColumnName.ToLower() == "parentbillid" || drcol.ColumnName.ToLower() == "id")
                        {
                            billDetailData.Key = drcol.ColumnName.ToLower();
                            billDetailData.FieldName = drcol.ColumnName.ToLower();
                            billDetailData.Value = drbody[drcol.ColumnName];
                            BillBodyData[drcol.ColumnName.ToLower()] = billDetailData;
                        }
                    }
                    detailbill.BodyData = BillBodyData;
                    LstBillDetail.Add(detailbill);
                    eoBillCol.Add(eoRecBillCol);
                    rowIndex++;
                }
                BillData.LstBodyData = LstBillDetail;
                #endregion
                #region 获取单据
                lstBills.Add(BillData);

                #region 保存抬头信息到新应收
                // Persists the pending new objects, after which the bill takes the record's
                // primary key as its ID.
                Context.SaveChanges();
                BillData.ID = Convert.ToInt32(eoRecBill.PrimaryKeyValue);
                #endregion
                #endregion
            }
            #endregion
            return lstBills;
        }
        #region 其它函数
        /// <summary>
        /// 封装字符串返回Sql语句
        /// </summary>
        /// <param name="strsql"></param>
        /// <param name="OrgID"></param>
        /// <param name="LstBills"></param>
        /// <param name="RecPayBillSchemeID"></param>
        /// <param name="LstBillNos"></param>
        /// <returns></returns>
        public string GetSql(string strsql, int OrgID, List<int> LstBills, int RecPayBillSchemeID, List<string> LstBillNos)
        {
            StringBuilder sb = new StringBuilder();
            // When bill numbers are given, the statement first builds the temp table #recbilltemp
            // with one union-all select per number. Single quotes are doubled, so ["A1","B'2"]
            // produces rows 'A1' and 'B''2'.
            if (LstBillNos.Count > 0)
            {
                sb.Append(string.Format("select * into #recbilltemp from (", new object[] { }));
                for (int i = 0; i < LstBillNos.Count; i++)
                {
                    string billNo = (LstBillNos[i] ?? "").Replace("'", "''");
                    if (i == LstBillNos.Count - 1)
                    {
                        sb.AppendLine(string.Format("select '" + billNo + "' as billno", new object[] { }));
                    }
                    else
                    {
                        sb.AppendLine(string.Format("select '" + billNo + "' as billno union all", new object[] { }));
                    }
                }
                sb.AppendLine(string.Format(" ) tab", new object[] { }));
            }
            #region 处理摘要
            // The summary placeholder is replaced by the SQL expressions of this scheme's summary
            // records joined with '+'. If there are none, it becomes an empty string literal.
            if (strsql.IndexOf("<摘要>") > -1)
            {
                string strRemark = "";
                EntityObjectList eordList = EntityObjectFactory.GetInstance(this.Context, 2275378).Find("RecPayBillSchemeID={0}", new object[] { RecPayBillSchemeID });
                if (eordList != null)
                {
                    foreach (EntityObject itemRD in eordList)
                    {
                        if (strRemark.Length > 0)
                        {
                            strRemark = strRemark + "+" + StringToSQL(itemRD.GetProperty("DataMapObject").ToString().Trim());
                        }
                        else
                        {
                            strRemark = strRemark + StringToSQL(itemRD.GetProperty("DataMapObject").ToString().Trim());
                        }
                    }
                    // Removes any leading or trailing '+' left when an expression came back empty.
                    strRemark = strRemark.Trim('+');
                }
                if (strRemark != "")
                {
                    strsql = strsql.Replace("<摘要>", strRemark);
                }
                else
                {
                    strsql = strsql.Replace("<摘要>", "''");
                }
            }
            #endregion

            // The id placeholder becomes a plain select from the temp table. The bill number
            // placeholder becomes a filter that expects the template to alias its source as bn.
            string RecBillWhere = strsql.Replace("<单据ID条件>", "select * from #recbilltemp");
            RecBillWhere = RecBillWhere.Replace("<单据BillNo条件>", "select * from #recbilltemp where bn.BillNo=billno");

            // The organization placeholder is replaced only for a nonzero OrgID; with 0 the token
            // stays in the SQL text.
            if (OrgID != 0) { RecBillWhere = RecBillWhere.Replace("<组织机构ID>", OrgID.ToString()); }
            // The template goes through string.Format with no arguments, so any braces in it must
            // be doubled; a single "{0}" would make string.Format throw a FormatException.
            sb.AppendLine(string.Format(RecBillWhere, new object[] { }));

            // The temp table is dropped in the same batch, so each command creates and removes its
            // own copy.
            sb.AppendLine(string.Format("drop table #recbilltemp", new object[] { }));

            // The full generated SQL is written to the "SQLLog" log before it is returned.
            Jallevex.Common.Log.LogHelper.Write("SQLLog", "获取原数据SQL：" + sb.ToString());
            return sb.ToString();
        }
        /// <summary>
        /// 将摘要模板转换为SQL表达式
        /// </summary>
        /// <param name="temp"></param>
        /// <returns></returns>
        public string StringToSQL(string temp)
        {
            string outstr = temp;
            if (temp != "")
            {
                int tempint = 0;
                // The system profile value is parsed as an integer; if it is missing or cannot be
                // parsed, the value stays 0. Conversion runs only when it equals 5. Otherwise the
                // template is returned with only surrounding '+' trimmed.
                object OCS8 = SystemProfile.GetSystemProfileValueByID(this.Context, 783);
                if (OCS8 != null)
                {
                    try
                    {
                        tempint = Convert.ToInt32(OCS8);
                    }
                    catch { }
                }
                // Captures the text inside each pair of square brackets. For example, "[memo]-x"
                // yields the match "memo".
                System.Text.RegularExpressions.Regex reg3 = new System.Text.RegularExpressions.Regex(@"(?is)(?<=\[)[^\]]+(?=\])");
                var matches = reg3.Matches(outstr);
                if (tempint == 5)
                {
                    // Each bracketed token is replaced by a cast expression wrapped in "'+" and
                    // "+'", so it splices into a quoted string. Eight fixed tokens map to
                    // zyxx-prefixed columns, tokens containing "date" are formatted with style 120
                    // cut to 10 characters, and any other token is used as a column name as
                    // written.
                    foreach (var m in matches)
                    {
                        if (m.ToString() == "单据号")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(zyxxbillno,'') as varchar)+'");
                            continue;
                        }

                        if (m.ToString() == "客户名称")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(zyxxcustomername,'') as varchar)+'");
                            continue;
                        }

                        if (m.ToString() == "房间名称")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(zyxxhousename,'') as varchar)+'");
                            continue;
                        }

                        if (m.ToString() == "日期")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+ cast(isnull(convert(varchar(10),zyxxrecedate,120),'') as varchar)+'");
                            continue;
                        }


                        if (m.ToString() == "收费项目")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(zyxxitemname,'') as varchar)+'");
                            continue;
                        }

                        if (m.ToString() == "组织机构")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(zyxxorgname,'') as varchar)+'");
                            continue;
                        }

                        if (m.ToString() == "结算方式")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(zyxxsettleTypeID,'') as varchar)+'");
                            continue;
                        }

                        if (m.ToString() == "结算类型")
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(zyxxsettleTypeName,'') as varchar)+'");
                            continue;
                        }

                        if (m.ToString().IndexOf("date") > -1)
                        {
                            outstr = outstr.Replace("[" + m.ToString() + "]", "'+ cast(isnull(convert(varchar(10)," + m.ToString() + ",120),'') as varchar)+'");
                            continue;
                        }

                        outstr = outstr.Replace("[" + m.ToString() + "]", "'+cast(isnull(" + m.ToString() + ",'') as varchar)+'");
                    }
                    // A single space between two tokens is dropped and the tokens are joined
                    // directly.
                    outstr = outstr.Replace("+' '+", "+");
                    outstr = outstr.TrimEnd("+'".ToCharArray());
                    // The template's first and last characters decide whether an opening or
                    // closing quote is needed. For example, "[memo]-x" starts with a token and
                    // ends in text, so it becomes cast(isnull(memo,'') as varchar)+'-x'.
                    if (temp.Substring(0, 1) == "[")
                    {
                        if (temp.Substring(temp.Length - 1, 1) == "]")
                        {
                            outstr = outstr.TrimStart("'+".ToCharArray()).TrimEnd("+'".ToCharArray());
                        }
                        else
                        {
                            outstr = outstr.TrimStart("'+".ToCharArray()).TrimEnd("+'".ToCharArray()) + "'";
                        }
                    }
                    else
                    {
                        if (temp.Substring(temp.Length - 1, 1) == "]")
                        {
                            // Text at the start needs an opening quote, because the leading "'+"
                            // of the first token's expression was trimmed away.
                            outstr = "'" + outstr.TrimStart("'+".ToCharArray()).TrimEnd("+'".ToCharArray());
                        }
                        else
                        {
                            outstr = "'" + outstr.TrimStart("'+".ToCharArray()).TrimEnd("+'".ToCharArray()) + "'";
                        }
                    }
                }
            }

            return outstr.Trim(new char[] { '+' });
        }
        /// <summary>
        /// 得到财务单据对象
        /// </summary>
        /// <param name="eoBillType"></param>
        /// <returns></returns>
        public RecPayBillType GetBillTypeEntity(EntityObject eoBillType)
        {
            // Reloads the bill type by the related record's primary key, then reads its header and
            // body column maps by that id.
            EntityObject eoBillTypeInfo = EntityObjectFactory.GetInstance(Context, 2275326).FindFirst(" ID={0} ", new object[] { eoBillType.PrimaryKeyValue });
            RecPayBillType BillTypeList = new RecPayBillType();
            BillTypeList.BillTypeID = Convert.ToInt32(eoBillTypeInfo.PrimaryKeyValue);
            BillTypeList.Number = eoBillTypeInfo.GetProperty("Number").ToString();
            BillTypeList.Name = eoBillTypeInfo.GetProperty("Name").ToString();
            BillTypeList.Type = eoBillTypeInfo.GetProperty("Type").ToString();

            EntityObjectList EoTypeCol = EntityObjectFactory.GetInstance(Context, 2275330).Find(" RecPayBillTypeID={0} ", new object[] { eoBillTypeInfo.PrimaryKeyValue });
            List<RecBillColMap> LstTypeCol = new List<RecBillColMap>();
            foreach (EntityObject eotypecol in EoTypeCol)
            {
                RecBillColMap recCol = new RecBillColMap();
                // FieldName is the source column name that GetRecPayBill matches against query
                // columns, and MapField is the target property written on the new record.
                recCol.FieldName = eotypecol.GetProperty("FieldName").ToString();
                recCol.Name = eotypecol.GetProperty("Name").ToString();
                recCol.MapField = eotypecol.GetProperty("MapField").ToString();
                recCol.Required = Convert.ToBoolean(eotypecol.GetProperty("IsRequired"));
                LstTypeCol.Add(recCol);
            }
            BillTypeList.HeaderMap = LstTypeCol;

            // Body column maps are built the same way from their own entity and end up in BodyMap.
            EntityObjectList EoBodBodyCol = EntityObjectFactory.GetInstance(Context, 2275331).Find(" RecPayBillTypeID={0} ", new object[] { eoBillTypeInfo.PrimaryKeyValue });
            List<RecBillColMap> LstBodyCol = new List<RecBillColMap>();
            foreach (EntityObject eoboadycol in EoBodBodyCol)
            {
                RecBillColMap recCol = new RecBillColMap();
                recCol.FieldName = eoboadycol.GetProperty("FieldName").ToString();
                recCol.Name = eoboadycol.GetProperty("Name").ToString();
                recCol.MapField = eoboadycol.GetProperty("MapField").ToString();
                recCol.Required = Convert.ToBoolean(eoboadycol.GetProperty("IsRequired"));
                LstBodyCol.Add(recCol);
            }
            BillTypeList.BodyMap = LstBodyCol;
            return BillTypeList;
        }
        /// <summary>
        /// 判断字符串是否是整数，是则返回true，否则返回false
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public bool StirnIsInt(string number)
        {
            // Returns true only when int.Parse succeeds. For example, "12" and " 12 " are true,
            // while "12.5", "abc" and "3000000000" (which overflows) are false.
            bool ret = false;
            try
            {
                int.Parse(number);
                ret = true;
            }
            catch
            {
                ret = false;
            }
            return ret;
        }
        #endregion

    }
}
