  /*
   * Turns a bill scheme's header and detail SQL queries into RecPayBill objects, creating matching
   * entity records along the way. GetInvoiceTransData loads the scheme and builds the bill type's
   * column maps through GetBillTypeEntity. It fills each query's placeholders with GetSql, runs
   * both queries into one DataSet as tables Header and Body, and passes that DataSet to
   * GetRecPayBill. For each header row, GetRecPayBill copies mapped columns into a new bill entity
   * and a HeaderData dictionary, pairs detail rows by ParentBillID, translates values through
   * GetMapValue where the scheme defines mapping rules, and saves changes once per header row.
   * InitPortConfig separately gathers an export type's settings into a string dictionary.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Data;
  using Jallevex.Core;

  namespace Jallevex.ExtendPort.Data.RecPayBill
  {
      public class HQEInvoiceTransData:Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
      {
          /// <summary>
          /// Set by GetInvoiceTransData from the scheme's related bill type; GetRecPayBill has its
          /// own BillType parameter, which hides this field inside that method.
          /// </summary>
          public RecPayBillType BillType;
          /// <summary>
          /// Returns one RecPayBill per row of the scheme's header query, with the query limited to
          /// LstBills and, when OrgID is non-zero, to that organization through GetSql. The scheme
          /// found for SchemeID is used without a null check.
          /// </summary>
          public List<RecPayBill> GetInvoiceTransData(int SchemeID, int OrgID, List<int> LstBills)
          {
              EntityObject eoBillScheme = EntityObjectFactory.GetInstance(Context, 2275332).FindObject(SchemeID);
              BillType = this.GetBillTypeEntity(eoBillScheme.GetRelatedObject("RecPayBillTypeID"));
              NativeQueryCommand cmdHead = new NativeQueryCommand();
              // Both commands share one list so a single GetDataSetFromDataStore call fills both
              // tables; GetRecPayBill later finds them by the names Header and Body.
              List<NativeQueryCommand> lstcmd = new List<NativeQueryCommand>();
              string strHeadSql = this.GetSql(eoBillScheme.GetProperty("MainSql").ToString(), OrgID, LstBills);
              cmdHead.CommandText = BaseFunc.GetViewSql(Context, strHeadSql);
              BaseFunc.WriteLog("发票数据推送结果为：" + cmdHead.CommandText.ToString());
              cmdHead.DataTableName = "Header";
              lstcmd.Add(cmdHead);
              // The variable is reused for a new command object; the one already in lstcmd keeps
              // the header SQL.
              cmdHead = new NativeQueryCommand();
              string strDetailSql = this.GetSql(eoBillScheme.GetProperty("DetailSql").ToString(), OrgID, LstBills);
              cmdHead.CommandText = BaseFunc.GetViewSql(Context, strDetailSql);
              BaseFunc.WriteLog("发票数据推送结果为：" + cmdHead.CommandText.ToString());
              cmdHead.DataTableName = "Body";
              lstcmd.Add(cmdHead);
              DataSet ds = Context.GetDataSetFromDataStore(lstcmd);
              return GetRecPayBill(OrgID, ds, BillType, eoBillScheme);
          }

          /// <summary>
          /// Builds a settings dictionary for an export type: five fixed keys from the type record,
          /// the key value, and one entry per detail record keyed by ParmName. The indexer assigns
          /// rather than adds, so a detail whose ParmName equals a fixed key such as Weburl
          /// overwrites it, and duplicate ParmNames keep the last one read. If no type matches, an
          /// empty dictionary is returned.
          /// </summary>
          public Dictionary<string, string> InitPortConfig(int RecPayBillExportTypeID, ref string strMessage)
      {
          EntityObject eoPort = EntityObjectFactory.GetInstance(Context, 2275340).FindFirst(" ID={0} ", RecPayBillExportTypeID);
          Dictionary<string, string> retDic = new Dictionary<string, string>();
          if(eoPort!=null)
          {
              retDic["DllName"] = eoPort.GetProperty("DllName").ToString();
              retDic["ClassName"] = eoPort.GetProperty("ClassName").ToString();
              retDic["ServerDllName"] = eoPort.GetProperty("ServerDllName").ToString();
              retDic["ServerClassName"] = eoPort.GetProperty("ServerClassName").ToString();
              retDic["Weburl"] = eoPort.GetProperty("Weburl").ToString();
              // KeyValue carries the type's primary key as text.
              retDic["KeyValue"] = eoPort.PrimaryKeyValue.ToString();
              EntityObjectList lstPortDetail = EntityObjectFactory.GetInstance(Context, 2275351).Find(" RecPayBillExportTypeID={0} ", eoPort.PrimaryKeyValue);
              if (lstPortDetail != null && lstPortDetail.Count > 0)
              {
                  foreach (EntityObject item in lstPortDetail)
                  {
                      retDic[item.GetProperty("ParmName").ToString()] = item.GetProperty("ParmValue").ToString();

                  }
              }


          }
          return retDic;

      }

          /// <summary>
          /// Translates the source value obj through mapping type DataMapID for entity entityID. It
          /// first looks for a mapping-type row linked to OraganizationID and, failing that,
          /// retries with rows whose organization link is null or 0. MapType "0" means a code
          /// lookup, where the record with that DataMapTypeID and BillID equal to obj supplies
          /// MapCode. Any other MapType reads the column named by MapCol from the entityID record
          /// whose ID is obj. Whenever no row or record is found, obj.ToString() is returned
          /// unchanged.
          /// </summary>
          public string GetMapValue(int DataMapID, int entityID, object obj,int OraganizationID)
          {
              string strsql = string.Format(@"select * from jzDataMapType a
                            left join jzDataMapTypeOrg b on a.id=b.DataMapTypeID 
                            where  a.ID={0} and  a.EntityID={1} and b.OrganizationID={2} ", DataMapID, entityID, OraganizationID);
              NativeQueryCommand cmd = new NativeQueryCommand();
              cmd.CommandText = strsql;
              DataTable dt = Context.GetDataTableFromDataStore(cmd);
              if (dt != null && dt.Rows.Count > 0)
              {
                  // Only the first returned row decides the MapType, the ID and the MapCol.
                  if (dt.Rows[0]["MapType"].ToString() == "0")
                  {
                      EntityObject eoDataMapType = EntityObjectFactory.GetInstance(Context, 2275334).FindFirst(" DataMapTypeID={0} and BillID={1} ", dt.Rows[0]["ID"], obj);
                      if (eoDataMapType != null)
                          return eoDataMapType.GetProperty("MapCode").ToString();
                      else
                          return obj.ToString();
                  }
                  else
                  {
                      string strCol = dt.Rows[0]["MapCol"].ToString();
                      EntityObject eoValue = EntityObjectFactory.GetInstance(Context, entityID).FindFirst(" ID={0} ", obj);
                      if (eoValue != null)
                          return eoValue.GetProperty(strCol).ToString();
                      else
                          return obj.ToString();
                  }
              }
              else
              {
                  // Fallback for mapping types not tied to this organization; isnull treats both a
                  // missing join row and an OrganizationID of 0 as matching.
                  strsql = string.Format(@"select * from jzDataMapType a
                            left join jzDataMapTypeOrg b on a.id=b.DataMapTypeID 
                            where a.ID={0} and a.EntityID={1} and isnull(b.OrganizationID,0)=0 ", DataMapID, entityID);
                  cmd = new NativeQueryCommand();
                  cmd.CommandText = strsql;
                  dt = Context.GetDataTableFromDataStore(cmd);

                  if (dt != null && dt.Rows.Count > 0)
                  {
                      if (dt.Rows[0]["MapType"].ToString() == "0")
                      {
                          EntityObject eoDataMapType = EntityObjectFactory.GetInstance(Context, 2275334).FindFirst(" DataMapTypeID={0} and BillID={1} ", dt.Rows[0]["ID"], obj);
                          if (eoDataMapType != null)
                              return eoDataMapType.GetProperty("MapCode").ToString();
                          else
                              return obj.ToString();
                      }
                      else
                      {
                          string strCol = dt.Rows[0]["MapCol"].ToString();
                          EntityObject eoValue = EntityObjectFactory.GetInstance(Context, entityID).FindFirst(" ID={0} ", obj);
                          if (eoValue != null)
                              return eoValue.GetProperty(strCol).ToString();
                          else
                              return obj.ToString();
                      }
                  }
                  else
                      return obj.ToString();
              }
          }

          /// <summary>
          /// For each header row, this creates a bill entity and a RecPayBill. It fills HeaderData
          /// from the header columns and LstBodyData from detail rows whose ParentBillID matches
          /// the row's ID, then saves so bill.ID can be read from the entity. Header rows need ID,
          /// billno and OrganizationID columns, and detail rows need a ParentBillID column.
          /// </summary>
          public List<RecPayBill> GetRecPayBill(int OrgID, DataSet ds, RecPayBillType BillType, EntityObject eoBillScheme)
          {
              List<RecPayBill> lstBill = new List<RecPayBill>();
              DataTable tbl = ds.Tables["Header"];
              foreach (DataRow row in tbl.Rows)
              {
                  RecPayBill bill = new RecPayBill();
                  bill.RecPayBillTypeID = BillType.BillTypeID;
                  // bill.Date keeps the time of day, while the entity's Date below stores only the
                  // date part.
                  bill.Date = DateTime.Now;
                  bill.EntityID = Convert.ToInt32(eoBillScheme.GetProperty("EntityID"));
                  Dictionary<string, BillDataEntity> headerData = new Dictionary<string, BillDataEntity>();

                  EntityObject eoBill = EntityObjectFactory.GetInstance(Context, 2275327).CreateObject();
                  eoBill.SetProperty("OrganizationID", row["OrganizationID"]);
                  eoBill.SetProperty("RecPayBillTypeID", BillType.BillTypeID);
                  eoBill.SetProperty("EntityID", eoBillScheme.GetProperty("EntityID"));
                  eoBill.SetProperty("RecPayBillNo", row["billno"]);
                  eoBill.SetProperty("Date", DateTime.Now.Date);
                  eoBill.SetProperty("TransStatus", 0);
                  eoBill.SetProperty("VoucherNum", "");
                  eoBill.SetProperty("SCBillNo", "");
                  eoBill.SetProperty("RecSource", 1);
                  // RecPayEntityID stores the source row's ID as text.
                  eoBill.SetProperty("RecPayEntityID", row["ID"].ToString());
                  // Header mapping rules for the whole scheme; each column below filters this list
                  // by FieldName. The list is loaded again for every header row.
                  EntityObjectList lstMaps = EntityObjectFactory.GetInstance(Context, 2275353).Find(" RecPayBillSchemeID={0} ", eoBillScheme.PrimaryKeyValue);

                  // Each column takes one of three paths. Columns named in HeaderMap are stored
                  // under their own name with FieldName set to MapField and are also copied into
                  // the entity. Other columns, except billno, id and organizationid, are stored as
                  // they are. Those three key columns are stored under lower-case names, with
                  // optional mapping. A key column also listed in HeaderMap goes through both the
                  // first and the third path.
                  foreach (DataColumn item in tbl.Columns)
                  {
                      BillDataEntity billData = new BillDataEntity();
                      if (BillType.HeaderMap.Find(t => t.FieldName == item.ColumnName) != null)
                      {

                          billData.Key = item.ColumnName;
                          billData.FieldName = BillType.HeaderMap.Find(t => t.FieldName == billData.Key).MapField;
                          billData.Value = row[item.ColumnName];
                          EntityObjectList lstMap = lstMaps.Find(" FieldName={0} ", item.ColumnName);
                          if (lstMap != null && lstMap.Count > 0)
                          {
                              // With a single rule, the mapping applies without any condition.
                              if (lstMap.Count == 1)
                              {
                                  EntityObject eoMap = lstMap[0];
                                  billData.Value = GetMapValue(Convert.ToInt32(eoMap.GetProperty("DataMapTypeID")), Convert.ToInt32(eoMap.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), row[item.ColumnName], Convert.ToInt32(row["organizationid"].ToString()));
                              }
                              else
                              {
                                  // With several rules, each rule's condition is a DataTable
                                  // filter joined with this row's ID, and every rule whose filter
                                  // selects the row rewrites Value, so the last matching rule
                                  // wins. For example, if rules A and B both match ID 7, B's
                                  // result is kept; if none match, Value stays the raw column
                                  // value.
                                  foreach (EntityObject eoMap in lstMap)
                                  {
                                      // The condition text is taken from the rule and joined with
                                      // "and", so it must be a valid filter expression on its own;
                                      // the ID comparison picks out this header row only if ID is
                                      // unique in Header.
                                      DataRow[] rows = tbl.Select(eoMap.GetProperty("ExConditon").ToString() + " and ID=" + row["ID"]);
                                      if (rows != null && rows.Length > 0)
                                          billData.Value = GetMapValue(Convert.ToInt32(eoMap.GetProperty("DataMapTypeID")), Convert.ToInt32(eoMap.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), row[item.ColumnName], Convert.ToInt32(row["organizationid"].ToString()));
                                  }
                              }
                          }
                          else
                          {
                              billData.Value = row[item.ColumnName];
                          }
                          headerData[item.ColumnName] = billData;

                          // The entity receives the raw column value under the MapField name, not
                          // the mapped Value kept in headerData.
                          eoBill.SetProperty(billData.FieldName, row[item.ColumnName]);
                      }
                      else if (item.ColumnName.ToLower() != "billno" 
                          && item.ColumnName.ToLower() != "id"
                          && item.ColumnName.ToLower()!="organizationid")
                      {
                          billData.Key = item.ColumnName;
                          billData.FieldName = item.ColumnName;
                          billData.Value = row[item.ColumnName];
                          headerData[item.ColumnName] = billData;
                      }


                      // Key columns are recorded in lower case, so a column named BillNo is stored
                      // under billno whatever casing the query uses.
                      if (item.ColumnName.ToLower() == "billno" || item.ColumnName.ToLower() == "id" || item.ColumnName.ToLower()=="organizationid")
                      {
                          billData.Key = item.ColumnName.ToLower();
                          billData.FieldName = item.ColumnName.ToLower();
                          billData.Value = row[item.ColumnName];
                          EntityObjectList lstMap = lstMaps.Find(" FieldName={0} ", item.ColumnName);
                          if (lstMap != null && lstMap.Count > 0)
                          {
                              if (lstMap.Count == 1)
                              {
                                  EntityObject eoMap = lstMap[0];
                                  billData.Value = GetMapValue(Convert.ToInt32(eoMap.GetProperty("DataMapTypeID")), Convert.ToInt32(eoMap.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), row[item.ColumnName], Convert.ToInt32(row["organizationid"].ToString()));
                              }
                              else
                              {
                                  foreach (EntityObject eoMap in lstMap)
                                  {
                                      DataRow[] rows = tbl.Select(eoMap.GetProperty("ExConditon").ToString() + " and ID=" + row["ID"]);
                                      if (rows != null && rows.Length > 0)
                                          billData.Value = GetMapValue(Convert.ToInt32(eoMap.GetProperty("DataMapTypeID")), Convert.ToInt32(eoMap.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), row[item.ColumnName], Convert.ToInt32(row["organizationid"].ToString()));
                                  }

                              }
                          }
                          headerData[item.ColumnName.ToLower()] = billData;

                          if (item.ColumnName.ToLower() == "organizationid")
                          {
                              // The bill's OrgID comes from the row, not from the OrgID argument,
                              // which may be 0.
                              bill.OrgID = Convert.ToInt32(row[item.ColumnName]);

                          }

                      }
                  }


                  bill.HeaderData = headerData;
                  List<RecPayBillBody> lstBody = new List<RecPayBillBody>();

                  EntityObjectFactory eofBody = EntityObjectFactory.GetInstance(Context, 2275328);

                  // History record linking the new bill entity to the source row's ID.
                  EntityObject eoBillHis = EntityObjectFactory.GetInstance(Context, 2275329).CreateObject();
                  eoBillHis.SetProperty("RecPayBillID", eoBill.PrimaryKeyValue);
                  eoBillHis.SetProperty("BillID", row["ID"]);

                  // Collects the body entities created for this header row.
                  EntityObjectList lstOrgBllBody = new EntityObjectList();


                  DataTable tblBody = ds.Tables["Body"];
                  // The index column is added only once; later header rows reuse it and overwrite
                  // its values.
                  if (tblBody.Columns.IndexOf("index") < 0)
                  {
                      tblBody.Columns.Add("index", typeof(int));

                  }
                  // The counter restarts for each header row and increases for every detail row,
                  // so each row holds a distinct value during this pass. The per-rule Select below
                  // depends on these values.
                  int index = 0;
                  // Every detail row is visited for every header row, so the work grows with
                  // header rows times detail rows; only rows whose ParentBillID equals this
                  // header's ID produce a body.
                  foreach (DataRow rowbody in tblBody.Rows)
                  {
                   
                      rowbody["index"] = index++;
                      RecPayBillBody billbody = new RecPayBillBody();
                      Dictionary<string, BillDataEntity> bodyData = new Dictionary<string, BillDataEntity>();
                      // IDs are compared by their text, so the two columns can have different
                      // types as long as they print the same.
                      if (row["ID"].ToString() == rowbody["ParentBillID"].ToString())
                      {

                          //对应的表体放入单据体
                          EntityObject eoBodyData = eofBody.CreateObject();
                          eoBodyData.SetProperty("RecPayBillID", eoBill.PrimaryKeyValue);

                          // Body mapping rules for the scheme, loaded again for each matching
                          // detail row.
                          EntityObjectList lstBodyMaps = EntityObjectFactory.GetInstance(Context, 2275354).Find(" RecPayBillSchemeID={0} ", eoBillScheme.PrimaryKeyValue);
                          foreach (DataColumn item in tblBody.Columns)
                          {
                              BillDataEntity billDetailData = new BillDataEntity();
                              // Same split as the header, with one difference: BodyMap columns are
                              // stored and copied to the entity, parentbillid and id are kept in
                              // lower case without mapping, and all other columns are left out of
                              // bodyData.
                              if (BillType.BodyMap.Find(t => t.FieldName == item.ColumnName) != null)
                              {
                                  billDetailData.Key = item.ColumnName;
                                  billDetailData.FieldName = BillType.BodyMap.Find(t => t.FieldName == billDetailData.Key).MapField;
                                  billDetailData.Value = rowbody[item.ColumnName];

                                  EntityObjectList lstMap = lstBodyMaps.Find(" FieldName={0} ", item.ColumnName);
                                  if (lstMap != null && lstMap.Count > 0)
                                  {
                                      if (lstMap.Count == 1)
                                      {
                                          EntityObject eoMap = lstMap[0];
                                          // The organization passed for mapping comes from the
                                          // header row, not from the detail row.
                                          billDetailData.Value = GetMapValue(Convert.ToInt32(eoMap.GetProperty("DataMapTypeID")), Convert.ToInt32(eoMap.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), rowbody[item.ColumnName], Convert.ToInt32(row["organizationid"].ToString()));

                                      }
                                      else
                                      {
                                          foreach (EntityObject eoMap in lstMap)
                                          {
                                              // The rule's condition is combined with the row's
                                              // index value, so a condition Amount>0 on the row
                                              // numbered 3 becomes Amount>0 and index=3, which
                                              // selects this row only if it meets the condition.
                                              DataRow[] rows = tblBody.Select(eoMap.GetProperty("ExCondition").ToString() + " and index=" + rowbody["index"]);
                                              if (rows != null && rows.Length > 0)
                                                  billDetailData.Value = GetMapValue(Convert.ToInt32(eoMap.GetProperty("DataMapTypeID")), Convert.ToInt32(eoMap.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), rowbody[item.ColumnName], Convert.ToInt32(row["organizationid"].ToString()));
                                          }
                                      }

                                  }
                                  else
                                  {
                                      billDetailData.Value = rowbody[item.ColumnName];
                                  }

                                  bodyData[item.ColumnName] = billDetailData;
                                  // As in the header, the entity gets the raw value while bodyData
                                  // may hold the mapped one.
                                  eoBodyData.SetProperty(billDetailData.FieldName, rowbody[item.ColumnName]);

                              }
                              else if (item.ColumnName.ToLower() == "parentbillid"
                                  || item.ColumnName.ToLower() == "id")
                              {
                                  billDetailData.Key = item.ColumnName.ToLower();
                                  billDetailData.FieldName = item.ColumnName.ToLower();
                                  billDetailData.Value = rowbody[item.ColumnName];
                                  bodyData[item.ColumnName.ToLower()] = billDetailData;
                              }
                          }
                          billbody.BodyData = bodyData;
                          lstBody.Add(billbody);
                          lstOrgBllBody.Add(eoBodyData);
                      }
                  }
                  // This clears only the local reference; the table stays in ds and is read again
                  // for the next header row.
                  tblBody = null;


                  bill.LstBodyData = lstBody;

                  lstBill.Add(bill);
                  // SaveChanges runs once per header row, and bill.ID is read from the entity only
                  // after it.
                  Context.SaveChanges();
                  bill.ID = Convert.ToInt32(eoBill.PrimaryKeyValue);
              }
              return lstBill;
          }



          /// <summary>
          /// Fills a query template. The first placeholder token gets the bill IDs joined by
          /// commas, so [5, 9, 12] gives 5,9,12 and an empty list gives an empty string. The
          /// organization placeholder is replaced only when OrgID is non-zero; otherwise it stays
          /// in the text. The result is passed through BaseFunc.GetViewSql.
          /// </summary>
          public string GetSql(string strsql, int OrgID, List<int> LstBills)
          {
              string strBillIDs = string.Join(",", LstBills);
              string strNewSql = strsql.Replace("<单据ID条件>", strBillIDs);
              if (OrgID != 0)
              {
                  strNewSql = strNewSql.Replace("<组织机构ID>", OrgID.ToString());
              }

              // Looks up the current user's record. If it is found, the literal '' as payee in the
              // template becomes the user's name with single quotes doubled, so a name like A'B
              // gives 'A''B' as payee. If it is not found, the empty payee stays.
              var eoPerson = EntityObjectFactory.GetInstance(Context, 38).FindFirst(" ID={0} ", Context.UserID);
              if (eoPerson != null)
              {
                  strNewSql = strNewSql.Replace("'' as payee", "'" + eoPerson.GetProperty("Name").ToString().Replace("'", "''") + "' as payee");
              }



              return BaseFunc.GetViewSql(Context, strNewSql);
          }



          /// <summary>
          /// Loads the bill type matching eoBillType's key and builds its two column maps from
          /// child records filtered by RecPayBillTypeID. In each map, FieldName is the source query
          /// column and MapField is the entity property GetRecPayBill writes to.
          /// </summary>
          public RecPayBillType GetBillTypeEntity(EntityObject eoBillType)
          {
              EntityObject eo = EntityObjectFactory.GetInstance(Context, 2275326).FindFirst(" ID={0} ", eoBillType.PrimaryKeyValue);
              RecPayBillType recPayType = new RecPayBillType();
              recPayType.BillTypeID = Convert.ToInt32(eo.PrimaryKeyValue);
              recPayType.Number = eo.GetProperty("Number").ToString();
              recPayType.Name = eo.GetProperty("Name").ToString();
              recPayType.Type = eo.GetProperty("Type").ToString();
              // Header column map entries; the body map below has the same shape, built from a
              // different child entity.
              EntityObjectList lstHead = EntityObjectFactory.GetInstance(Context, 2275330).Find(" RecPayBillTypeID={0} ", eo.PrimaryKeyValue);
              List<RecBillColMap> HeadMap = new List<RecBillColMap>();
              foreach (EntityObject entryType in lstHead)
              {
                  RecBillColMap map = new RecBillColMap();
                  map.FieldName = entryType.GetProperty("FieldName").ToString();
                  map.Name = entryType.GetProperty("Name").ToString();
                  map.MapField = entryType.GetProperty("MapField").ToString();
                  map.Required = Convert.ToBoolean(entryType.GetProperty("IsRequired"));
                  HeadMap.Add(map);
              }

              recPayType.HeaderMap = HeadMap;


              EntityObjectList lstBody = EntityObjectFactory.GetInstance(Context, 2275331).Find(" RecPayBillTypeID={0} ", eo.PrimaryKeyValue);
              List<RecBillColMap> BodyMap = new List<RecBillColMap>();
              foreach (EntityObject entryType in lstBody)
              {
                  RecBillColMap map = new RecBillColMap();
                  map.FieldName = entryType.GetProperty("FieldName").ToString();
                  map.Name = entryType.GetProperty("Name").ToString();
                  map.MapField = entryType.GetProperty("MapField").ToString();
                  map.Required = Convert.ToBoolean(entryType.GetProperty("IsRequired"));
                  BodyMap.Add(map);
              }
              recPayType.BodyMap = BodyMap;

              return recPayType;


          }


      }
  }
