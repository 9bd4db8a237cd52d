/*
 * Turns the source bills selected by a conversion scheme into RecPayBill objects, and creates and
 * saves matching receipt or payment entities. GetRecPayTransData loads the scheme and builds its
 * bill type with GetBillTypeEntity. It then fills the SQL templates with GetSql, runs the header
 * and detail queries into one DataSet, and hands that to GetRecPayBill. GetRecPayBill walks each
 * header row and skips source bills already flagged as transferred. It maps columns through the
 * bill type's header and body maps, resolves configured values with GetMapValue, and saves once
 * per header row. InitPortConfig separately reads an export type's settings into a string
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using System.Data;
using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// All lookups, queries and saves here go through the inherited Context.
    /// </summary>
    public class RecPayTransData : RuntimeBusiLogic
    {
        /// <summary>
        /// Set by GetRecPayTransData before it calls GetRecPayBill; GetRecPayBill reads the
        /// BillType parameter it is given, not this field.
        /// </summary>
        public RecPayBillType BillType;

        /// <summary>
        /// 根据转换方案获取影响单据转换结果集
        /// </summary>
        /// <param name="SchemeID"></param>
        /// <param name="OrgID"></param>
        /// <param name="LstBills"></param>
        /// <returns></returns>
        public List<RecPayBill> GetRecPayTransData(int SchemeID, int OrgID, List<int> LstBills)
        {

            // The scheme row supplies the bill type, the MainSql and DetailSql templates, and the
            // EntityID of the source bills used by GetRecPayBill.
            EntityObject scheme = EntityObjectFactory.GetInstance(this.Context, 2275332).FindObject(SchemeID);

            // The field maps are built once per call; GetRecPayBill matches result columns against
            // BillType.HeaderMap and BodyMap.
            BillType = GetBillTypeEntity(scheme.GetRelatedObject("RecPayBillTypeID"));
            //【取相同MainSql语句，1;查单据主表（RecPayBill，SCBill）。2；查单据明细（Body1，Body2，SCBillBody）
            //【单据主表ID
            //--单据明细主表ID（关联字段）
            //--FieldNameDataSQL.Value：SQL字段别名和实际别名         
            NativeQueryCommand cmd = new NativeQueryCommand();
            List<NativeQueryCommand> lstCommand = new List<NativeQueryCommand>();
            // MainSql becomes the Header table, one row per source bill. GetRecPayBill reads its
            // ID, billno and OrganizationID columns directly.
            string strsql = strsql = GetSql(scheme.GetProperty("MainSql").ToString(), OrgID, LstBills);
            LogHelper.Write("ncclog", "主表SQL:" + strsql);
            cmd.CommandText = BaseFunc.GetViewSql(this.Context, strsql);
            cmd.DataTableName = "Header";
            lstCommand.Add(cmd);

            cmd = new NativeQueryCommand();
            // DetailSql becomes the Body table. GetRecPayBill pairs a body row with a header by
            // comparing ParentBillID to the header ID as strings, so ParentBillID must carry that
            // ID.
            strsql = GetSql(scheme.GetProperty("DetailSql").ToString(), OrgID, LstBills);
            LogHelper.Write("ncclog", "子表SQL:" + strsql);
            cmd.CommandText = BaseFunc.GetViewSql(this.Context, strsql);
            cmd.DataTableName = "Body";
            lstCommand.Add(cmd);

            // Both commands run in one call, and each result table is named by its DataTableName,
            // which is how GetRecPayBill finds Header and Body.
            DataSet ds = this.Context.GetDataSetFromDataStore(lstCommand);
            return GetRecPayBill(OrgID, ds, BillType, scheme);
        }

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="RecPayBillExportTypeID"></param>
        /// <param name="strMessage"></param>
        public Dictionary<string, string> InitPortConfig(int RecPayBillExportTypeID, ref string strMessage)
        {
            // When no export type has this ID, an empty dictionary is returned.
            EntityObject eoConfig = EntityObjectFactory.GetInstance(this.Context, 2275340).FindFirst(" ID={0} ", new object[] { RecPayBillExportTypeID });
            Dictionary<string, string> lstInitParam = new Dictionary<string, string>();
            if (eoConfig != null)
            {
                // Because these five keys are written first, a parameter row below with the same
                // ParmName replaces the fixed value.
                lstInitParam["DllName"] = eoConfig.GetProperty("DllName").ToString();
                lstInitParam["ClassName"] = eoConfig.GetProperty("ClassName").ToString();
                lstInitParam["ServerDllName"] = eoConfig.GetProperty("ServerDllName").ToString();
                lstInitParam["ServerClassName"] = eoConfig.GetProperty("ServerClassName").ToString();
                lstInitParam["Weburl"] = eoConfig.GetProperty("Weburl").ToString();
                EntityObjectList eolParam = EntityObjectFactory.GetInstance(this.Context, 2275351).Find(" RecPayBillExportTypeID={0} ", new object[] { eoConfig.PrimaryKeyValue });
                if (eolParam != null && eolParam.Count > 0)
                {
                    foreach (EntityObject item in eolParam)
                    {
                        // Indexer assignment means duplicate ParmName rows do not throw; the last
                        // one read wins.
                        lstInitParam[item.GetProperty("ParmName").ToString()] = item.GetProperty("ParmValue").ToString();
                    }
                }
            }
            return lstInitParam;
        }

        /// <summary>
        ///  取对象映射后值
        /// </summary>
        /// <param name="DataMapID"></param>
        /// <param name="entityID"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string GetMapValue(int DataMapID, int entityID, object obj, int OraganizationID)
        {
            // The first query looks for a map type bound to this organization, and only when none
            // is found does the second query fall back to the shared one. MapType "0" means look
            // up a stored code; any other value means read column MapCol from the base record. A
            // lookup that finds nothing returns obj.ToString().
            string strSql = string.Format(@"select * from jzDataMapType a
                            left join jzDataMapTypeOrg b on a.id=b.DataMapTypeID 
                            where  a.ID={0} and  a.EntityID={1} and b.OrganizationID={2} ", DataMapID, entityID, OraganizationID);
            NativeQueryCommand cmd = new NativeQueryCommand();
            cmd.CommandText = strSql;
            DataTable dtMap = this.Context.GetDataTableFromDataStore(cmd);
            if (dtMap != null && dtMap.Rows.Count > 0)
            {
                // Mapping rows are matched by DataMapTypeID and the source value as BillID; the
                // stored MapCode is returned, or the original value as text when no row matches.
                if (dtMap.Rows[0]["MapType"].ToString() == "0")//取映射值
                {
                    EntityObject eo = EntityObjectFactory.GetInstance(this.Context, 2275334).FindFirst(" DataMapTypeID={0} and BillID={1} ", new object[] { dtMap.Rows[0]["ID"], obj });
                    if (eo != null)
                    {
                        return eo.GetProperty("MapCode").ToString();
                    }
                    else
                    {
                        return obj.ToString();
                    }
                }
                else//取基础资料值
                {
                    // MapCol names the property read from the record of entity type entityID whose
                    // ID equals obj; for example MapCol "Number" returns that record's Number.
                    string mapcol = dtMap.Rows[0]["MapCol"].ToString();
                    EntityObject eo = EntityObjectFactory.GetInstance(this.Context, entityID).FindFirst(" ID={0} ", new object[] { obj });
                    if (eo != null)
                    {
                        return eo.GetProperty(mapcol).ToString();
                    }
                    else
                    {
                        return obj.ToString();
                    }
                }
            }

            // With the left join, isnull(b.OrganizationID,0)=0 selects a map type that has no
            // organization row at all, or one whose OrganizationID is null or 0.
            strSql = string.Format(@"select * from jzDataMapType a
                            left join jzDataMapTypeOrg b on a.id=b.DataMapTypeID 
                            where a.ID={0} and a.EntityID={1} and isnull(b.OrganizationID,0)=0 ", DataMapID, entityID);
            cmd = new NativeQueryCommand();
            cmd.CommandText = strSql;
            dtMap = this.Context.GetDataTableFromDataStore(cmd);
            if (dtMap != null && dtMap.Rows.Count > 0)
            {
                if (dtMap.Rows[0]["MapType"].ToString() == "0")//取映射值
                {
                    EntityObject eo = EntityObjectFactory.GetInstance(this.Context, 2275334).FindFirst(" DataMapTypeID={0} and BillID={1} ", new object[] { dtMap.Rows[0]["ID"], obj });
                    if (eo != null)
                    {
                        return eo.GetProperty("MapCode").ToString();
                    }
                    else
                    {
                        return obj.ToString();
                    }
                }
                else//取基础资料值
                {
                    string mapcol = dtMap.Rows[0]["MapCol"].ToString();
                    EntityObject eo = EntityObjectFactory.GetInstance(this.Context, entityID).FindFirst(" ID={0} ", new object[] { obj });
                    if (eo != null)
                    {
                        return eo.GetProperty(mapcol).ToString();
                    }
                    else
                    {
                        return obj.ToString();
                    }
                }
            }
            else
            {
                // Neither query found a map type for this DataMapID and entityID, so the value
                // passes through unchanged as text.
                return obj.ToString();
            }

        }
        /// <summary>
        /// 根据来源数据集取转换结果单据
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public List<RecPayBill> GetRecPayBill(int OrgID, DataSet ds, RecPayBillType BillType, EntityObject eoBillScheme)
        {
            // Rows for already transferred bills are skipped, so the list can hold fewer bills
            // than Header has rows, or none.
            List<RecPayBill> lstRecpayBill = new List<RecPayBill>();
            //【获取表头数据
            DataTable dtHeader = ds.Tables["Header"];
            // Each converted header row yields one RecPayBill and one new bill entity, and the
            // whole Body table is scanned again for every header row.
            foreach (DataRow drHeader in dtHeader.Rows)
            {
                // The transfer check runs only when Header has an ID column. The source record is
                // looked up in the scheme's EntityID, and if none is found the row is still
                // converted.
                if (dtHeader.Columns.Contains("ID"))
                {
                    EntityObject eo = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(eoBillScheme.GetProperty("EntityID"))).FindFirst(" ID={0} ", new object[] { drHeader["ID"] });
                    if (eo != null)
                    {
                        // isTrans is parsed from its text, so it must read "True" or "False" in
                        // any case; any other text throws.
                        if (Convert.ToBoolean(eo.GetProperty("isTrans").ToString()))
                        {
                            continue;
                        }
                    }
                }

                //创建一个收付款单据对象保存单据和映射对象
                RecPayBill recBillInfo = new RecPayBill();
                //到处的收付款单据ID为收付款单据ID
                recBillInfo.RecPayBillTypeID = BillType.BillTypeID;
                // Date keeps the full current time here, while the entity's Date below takes only
                // DateTime.Now.Date.
                recBillInfo.Date = DateTime.Now;
                recBillInfo.EntityID = Convert.ToInt32(eoBillScheme.GetProperty("EntityID"));
                Dictionary<string, BillDataEntity> dicMapedHeaderData = new Dictionary<string, BillDataEntity>();

                //创建收款单对象
                EntityObject eoRecBill = EntityObjectFactory.GetInstance(this.Context, 2275327).CreateObject();
                // OrganizationID and billno are read from the header row directly, whatever the
                // maps say, so MainSql must return both columns.
                eoRecBill.SetProperty("OrganizationID", drHeader["OrganizationID"]);
                eoRecBill.SetProperty("RecPayBillTypeID", BillType.BillTypeID);
                eoRecBill.SetProperty("EntityID", eoBillScheme.GetProperty("EntityID"));
                eoRecBill.SetProperty("RecPayBillNo", drHeader["billno"]);
                eoRecBill.SetProperty("Date", DateTime.Now.Date);
                // A new bill starts with TransStatus 0 and empty VoucherNum and SCBillNo.
                eoRecBill.SetProperty("TransStatus", 0);
                eoRecBill.SetProperty("VoucherNum", "");
                eoRecBill.SetProperty("SCBillNo", "");

                // These are the header mapping rules for this scheme; each names a FieldName (a
                // Header column) and a DataMapTypeID. The list is queried again for every header
                // row.
                EntityObjectList eolHeaderParam = EntityObjectFactory.GetInstance(this.Context, 2275353).Find(" RecPayBillSchemeID={0} ", new object[] { eoBillScheme.PrimaryKeyValue });
                //查找表头对应表头SQL中单据ID对应单据映射数据
                foreach (DataColumn dcHeader in dtHeader.Columns)
                {

                    // Every column is considered. A column listed in HeaderMap is mapped, and any
                    // other column except billno, id and organizationid is copied under its own
                    // name. Those three are also stored under a lower-case key further down.
                    BillDataEntity headerData = new BillDataEntity();

                    // 映射字段处理
                    if (BillType.HeaderMap.Find(t => t.FieldName == dcHeader.ColumnName) != null)
                    {
                        headerData.Key = dcHeader.ColumnName;
                        // Key keeps the SQL column name, while FieldName becomes the target
                        // property MapField. HeaderMap is matched by exact, case-sensitive name
                        // and the first match is used.
                        headerData.FieldName = BillType.HeaderMap.Find(t => t.FieldName == headerData.Key).MapField;
                        headerData.Value = drHeader[dcHeader.ColumnName];
                        //如果该字段配置了映射类型，找到，取映射后值
                        EntityObjectList eol = eolHeaderParam.Find(" FieldName={0} ", new object[] { dcHeader.ColumnName });
                        if (eol != null && eol.Count > 0)
                        {
                            // A single rule applies unconditionally. With several rules, each one
                            // whose condition matches overwrites the value, so the last matching
                            // rule wins, and if none matches the raw value stays.
                            if (eol.Count == 1)
                            {
                                EntityObject eoParam = eol[0];
                                headerData.Value = GetMapValue(Convert.ToInt32(eoParam.GetProperty("DataMapTypeID")), Convert.ToInt32(eoParam.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drHeader[dcHeader.ColumnName], Convert.ToInt32(drHeader["organizationid"].ToString()));
                            }
                            else
                            {
                                foreach (EntityObject item in eol)
                                {
                                    // ExConditon runs as a DataTable filter over Header, so it may
                                    // name any header column, and the ID clause limits it to the
                                    // current bill. For example, "Amount>0" on bill 12 becomes
                                    // "Amount>0 and ID=12".
                                    DataRow[] drs = dtHeader.Select(item.GetProperty("ExConditon").ToString() + " and ID=" + drHeader["ID"] + "");
                                    if (drs != null && drs.Length > 0)
                                    {
                                        headerData.Value = GetMapValue(Convert.ToInt32(item.GetProperty("DataMapTypeID")), Convert.ToInt32(item.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drHeader[dcHeader.ColumnName], Convert.ToInt32(drHeader["organizationid"].ToString()));
                                    }
                                }
                            }
                        }
                        else
                        { //不做映射，取SQL字段值
                            headerData.Value = drHeader[dcHeader.ColumnName];
                        }
                        // HeaderData gets the mapped value, but the entity property receives the
                        // raw column value. Example: column CustNo with MapField CustomerNo and a
                        // rule that maps 17 to "C01" gives HeaderData["CustNo"].Value "C01" and
                        // entity CustomerNo 17.
                        dicMapedHeaderData[dcHeader.ColumnName] = headerData;
                        //获取收款单对应SQL数据表字段对应的内容
                        eoRecBill.SetProperty(headerData.FieldName, drHeader[dcHeader.ColumnName]);
                    }
                    else if (dcHeader.ColumnName.ToLower() != "billno" && dcHeader.ColumnName.ToLower() != "id" && dcHeader.ColumnName.ToLower() != "organizationid")
                    { //直接获取SQL中内容
                        headerData.Key = dcHeader.ColumnName;
                        headerData.FieldName = dcHeader.ColumnName;
                        headerData.Value = drHeader[dcHeader.ColumnName];
                        dicMapedHeaderData[dcHeader.ColumnName] = headerData;
                    }

                    // These three columns are handled here whether or not HeaderMap lists them.
                    // Dictionary keys are case-sensitive, so a column named id lands on the same
                    // key as above and replaces it, while a column named ID leaves two entries.
                    if (dcHeader.ColumnName.ToLower() == "billno" || dcHeader.ColumnName.ToLower() == "id" || dcHeader.ColumnName.ToLower() == "organizationid")
                    {
                        headerData = new BillDataEntity();
                        headerData.Key = dcHeader.ColumnName.ToLower();
                        headerData.FieldName = dcHeader.ColumnName.ToLower();
                        headerData.Value = drHeader[dcHeader.ColumnName];
                        EntityObjectList eol = eolHeaderParam.Find(" FieldName={0} ", new object[] { dcHeader.ColumnName });
                        if (eol != null && eol.Count > 0)
                        {
                            if (eol.Count == 1)
                            {
                                EntityObject eoParam = eol[0];
                                headerData.Value = GetMapValue(Convert.ToInt32(eoParam.GetProperty("DataMapTypeID")), Convert.ToInt32(eoParam.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drHeader[dcHeader.ColumnName], Convert.ToInt32(drHeader["organizationid"].ToString()));
                            }
                            else
                            {
                                foreach (EntityObject item in eol)
                                {
                                    DataRow[] drs = dtHeader.Select(item.GetProperty("ExConditon").ToString() + " and ID=" + drHeader["ID"] + "");
                                    if (drs != null && drs.Length > 0)
                                    {
                                        headerData.Value = GetMapValue(Convert.ToInt32(item.GetProperty("DataMapTypeID")), Convert.ToInt32(item.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drHeader[dcHeader.ColumnName], Convert.ToInt32(drHeader["organizationid"].ToString()));
                                    }
                                }
                            }
                        }
                        dicMapedHeaderData[dcHeader.ColumnName.ToLower()] = headerData;
                        if (dcHeader.ColumnName.ToLower() == "organizationid")
                        {
                            // OrgID comes from the raw column, never from a mapped value.
                            recBillInfo.OrgID = Convert.ToInt32(drHeader[dcHeader.ColumnName]);
                        }
                    }
                }
                recBillInfo.HeaderData = dicMapedHeaderData;

                List<RecPayBillBody> lstBodyData = new List<RecPayBillBody>();
                //【取表体数据
                //创建表体对象1
                EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 2275328);
                //创建表体对象2
                EntityObject eoRecBillDetail = EntityObjectFactory.GetInstance(this.Context, 2275329).CreateObject();
                eoRecBillDetail.SetProperty("RecPayBillID", eoRecBill.PrimaryKeyValue);
                eoRecBillDetail.SetProperty("BillID", drHeader["ID"]);
                EntityObjectList lstRecPayBillDetail = new EntityObjectList();
                DataTable dtBody = ds.Tables["Body"];

                #region 记录表体行号，用Index字段表示，从0开始
                // The index column is added to the shared body table only once, on the first
                // header. Each later header writes the same row-position values again.
                if (dtBody.Columns.IndexOf("index") < 0)
                {
                    // The added column stays on ds.Tables["Body"] after the method returns.
                    dtBody.Columns.Add("index", typeof(int));
                }
                int rowIndex = 0;

                foreach (DataRow drBody in dtBody.Rows)
                {
                    // The index is the row's position in the whole body table, so it is unique
                    // across bills and the Select below matches only this row.
                    drBody["index"] = dtBody.Rows.IndexOf(drBody);

                    RecPayBillBody recBillDetailInfo = new RecPayBillBody();
                    Dictionary<string, BillDataEntity> dicMapedBodyData = new Dictionary<string, BillDataEntity>();
                    //判断是否当前单据
                    if (drHeader["ID"].ToString() == drBody["ParentBillID"].ToString())
                    {
                        // Each body row of this bill gets a new detail entity, tied to the bill
                        // through RecPayBillID.
                        EntityObject eoRecPayBillDetail = factory.CreateObject();
                        eoRecPayBillDetail.SetProperty("RecPayBillID", eoRecBill.PrimaryKeyValue);
                        // The body mapping rules are queried again for each matching body row.
                        EntityObjectList eolParam = EntityObjectFactory.GetInstance(this.Context, 2275354).Find(" RecPayBillSchemeID={0} ", new object[] { eoBillScheme.PrimaryKeyValue });

                        foreach (DataColumn dcBody in dtBody.Columns)
                        {
                            BillDataEntity bodyData = new BillDataEntity();
                            // Unlike header columns, body columns outside BodyMap are dropped,
                            // except parentbillid and id, which are kept under lower-case keys.
                            if (BillType.BodyMap.Find(t => t.FieldName == dcBody.ColumnName) != null)
                            {
                                bodyData.Key = dcBody.ColumnName;
                                bodyData.FieldName = BillType.BodyMap.Find(t => t.FieldName == bodyData.Key).MapField;
                                bodyData.Value = drBody[dcBody.ColumnName];
                                EntityObjectList eol = eolParam.Find(" FieldName={0} ", new object[] { dcBody.ColumnName });
                                if (eol != null && eol.Count > 0)
                                {
                                    if (eol.Count == 1)
                                    {
                                        EntityObject eoParam = eol[0];
                                        bodyData.Value = GetMapValue(Convert.ToInt32(eoParam.GetProperty("DataMapTypeID")), Convert.ToInt32(eoParam.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drBody[dcBody.ColumnName], Convert.ToInt32(drHeader["organizationid"].ToString()));
                                    }
                                    else
                                    {
                                        foreach (EntityObject item in eol)
                                        {
                                            // Body rules read their condition from ExCondition,
                                            // while header rules read ExConditon. The condition is
                                            // scoped to this row by index, whose values are row
                                            // positions and so unique. Example: "Amount>0" on row
                                            // 4 becomes "Amount>0 and index=4".
                                            DataRow[] drs = dtBody.Select(item.GetProperty("ExCondition").ToString() + " and index=" + drBody["index"] + "");
                                            if (drs != null && drs.Length > 0)
                                            {
                                                // The organization used for body mapping is taken
                                                // from the header row.
                                                bodyData.Value = GetMapValue(Convert.ToInt32(item.GetProperty("DataMapTypeID")), Convert.ToInt32(item.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), drBody[dcBody.ColumnName], Convert.ToInt32(drHeader["organizationid"].ToString()));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    bodyData.Value = drBody[dcBody.ColumnName];
                                }

                                dicMapedBodyData[dcBody.ColumnName] = bodyData;
                                // As in the header, the entity receives the raw value while
                                // BodyData keeps the mapped one.
                                eoRecPayBillDetail.SetProperty(bodyData.FieldName, drBody[dcBody.ColumnName]);
                            }
                            else if (dcBody.ColumnName.ToLower() == "parentbillid" || dcBody.ColumnName.ToLower() == "id")
                            {
                                bodyData.Key = dcBody.ColumnName.ToLower();
                                bodyData.FieldName = dcBody.ColumnName.ToLower();
                                bodyData.Value = drBody[dcBody.ColumnName];
                                dicMapedBodyData[dcBody.ColumnName.ToLower()] = bodyData;
                            }
                        }
                        recBillDetailInfo.BodyData = dicMapedBodyData;
                        lstBodyData.Add(recBillDetailInfo);
                        lstRecPayBillDetail.Add(eoRecPayBillDetail);
                        rowIndex++;
                    }
                }

                #endregion
                // Only the local reference is cleared; the Body table stays in ds and is read
                // again for the next header row.
                dtBody = null;
                //保存转换后单据信息
                recBillInfo.LstBodyData = lstBodyData;
                lstRecpayBill.Add(recBillInfo);
                // SaveChanges runs once per converted header row, after its detail entities are
                // created. If a save throws, earlier rows have already had their own SaveChanges
                // call.
                this.Context.SaveChanges();
                // ID is read only after the save, from the bill entity's primary key.
                recBillInfo.ID = Convert.ToInt32(eoRecBill.PrimaryKeyValue);
            }
            return lstRecpayBill;
        }

        /// <summary>
        /// 组合转换Sql
        /// </summary>
        /// <param name="strsql"></param>
        /// <param name="OrgID"></param>
        /// <param name="LstBills"></param>
        /// <returns></returns>
        public string GetSql(string strsql, int OrgID, List<int> LstBills)
        {
            // Example: LstBills [5, 8] and OrgID 3 turn "ID in (<单据ID条件>) and OrgID=<组织机构ID>" into
            // "ID in (5,8) and OrgID=3". An empty list substitutes an empty string.
            string strID = string.Join<int>(",", LstBills);
            string strMapSQL = strsql.Replace("<单据ID条件>", strID);
            // With OrgID 0 the organization placeholder is left in the SQL as written.
            if (OrgID != 0)
            {
                strMapSQL = strMapSQL.Replace("<组织机构ID>", OrgID.ToString());
            }
            return strMapSQL;
        }
        /// <summary>
        ///  获取对象类型数据
        /// </summary>
        /// <returns></returns>
        public RecPayBillType GetBillTypeEntity(EntityObject eoBillType)
        {
            //实例化收付款对象类型
            EntityObject eoBill = EntityObjectFactory.GetInstance(this.Context, 2275326).FindFirst(" ID={0} ", new object[] { eoBillType.PrimaryKeyValue });
            // The type is looked up again by the related object's key, so eoBillType only supplies
            // the ID.
            RecPayBillType recPayBillType = new RecPayBillType();
            recPayBillType.BillTypeID = Convert.ToInt32(eoBill.PrimaryKeyValue);
            recPayBillType.Number = eoBill.GetProperty("Number").ToString();
            recPayBillType.Name = eoBill.GetProperty("Name").ToString();
            recPayBillType.Type = eoBill.GetProperty("Type").ToString();

            // In the header map rows, FieldName is a MainSql column and MapField is the property
            // set on the bill entity. Their order matters, because GetRecPayBill uses the first
            // FieldName match.
            EntityObjectList eolh = EntityObjectFactory.GetInstance(this.Context, 2275330).Find(" RecPayBillTypeID={0} ", new object[] { eoBill.PrimaryKeyValue });

            List<RecBillColMap> lstHeaderMap = new List<RecBillColMap>();
            foreach (EntityObject item in eolh)
            {
                RecBillColMap header = new RecBillColMap();
                header.FieldName = item.GetProperty("FieldName").ToString();
                header.Name = item.GetProperty("Name").ToString();
                header.MapField = item.GetProperty("MapField").ToString();
                header.Required = Convert.ToBoolean(item.GetProperty("IsRequired"));
                lstHeaderMap.Add(header);
            }
            recPayBillType.HeaderMap = lstHeaderMap;

            // Body map rows are built the same way and matched against the DetailSql columns.
            EntityObjectList eolb = EntityObjectFactory.GetInstance(this.Context, 2275331).Find(" RecPayBillTypeID={0} ", new object[] { eoBill.PrimaryKeyValue });

            List<RecBillColMap> lstBodyMap = new List<RecBillColMap>();
            foreach (EntityObject item in eolb)
            {
                RecBillColMap body = new RecBillColMap();
                body.FieldName = item.GetProperty("FieldName").ToString();
                body.Name = item.GetProperty("Name").ToString();
                body.MapField = item.GetProperty("MapField").ToString();
                body.Required = Convert.ToBoolean(item.GetProperty("IsRequired"));
                lstBodyMap.Add(body);
            }
            recPayBillType.BodyMap = lstBodyMap;
            return recPayBillType;
        }
    }
}
