/*
 * Sends receivable and payable bills from local entities to an external service as a JSON payload
 * inside a SOAP envelope, then records the outcome. TransRecPayTransData drives a batch:
 * GetRecPayTransData (with CheckHasPreCancel for entity 746) runs a scheme's header and detail
 * SQL, GetRecPayBill turns the rows into RecPayBill objects while saving history rows in entity
 * 2275327, GetTransJson builds the message and SendRequest posts it. After a send, a log row goes
 * to entity 2275352, the source bill's isTrans and the history row's State and TransStatus are
 * updated, and a shared RecPayTransData instance carries the bill type between these steps.
 * AutoTransVoucherData selects up to 100 bill IDs per scheme by date and feeds them to
 * TransRecPayTransData, RetryTransData resends one bill built earlier, and BackWF moves a bill's
 * workflow instance back to an earlier node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using System.Data;
using System.IO;
using System.Net;
using System.Xml;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// 业务逻辑单元
    /// </summary>
    public class TransRENLELIORecBillData : RuntimeBusiLogic,ITransRecBillData
    {

        /// <summary>
        /// Works on one scheme and a list of source bill IDs and returns a text report instead of
        /// throwing. Each sent bill's service message is appended as a line. An exception outside
        /// the per-bill send ends the whole run through the outer catch and leaves later bills
        /// unsent. Bills are handled one at a time with SaveChanges after each, so bills processed
        /// before such a failure keep their saved state.
        /// </summary>
        public string TransRecPayTransData(Int32 SchemeID, Int32 OrgID, List<Int32> LstBills)
        {
            try
            {
                // An empty list returns before any query runs; a null list throws and is turned
                // into the failure text by the outer catch.
                if (LstBills.Count == 0)
                {
                    return "无有效的可传送单据！";
                }
                LogHelper.Write("NClog", "-开始获取数据-");
                // This instance is shared with GetRecPayTransData, which sets its BillType, so
                // reading trans.BillType must come after that call returns.
                RecPayTransData trans = new RecPayTransData { Context = this.Context };
                List<RecPayBill> lstData = GetRecPayTransData(SchemeID, OrgID, LstBills, trans);
                RecPayBillType BillType = trans.BillType;

                // These lists are cleared and refilled for the current bill in the finally block,
                // so they hold one source ID and one history ID at a time.
                ArrayList preCancelBillIDs = new ArrayList();//预核销单据ID集合
                ArrayList preCancelIDs = new ArrayList();//预核销测泡传送状态更新对象集合

                string soapXml = "";
                string apiUrl = "";
                string apiRes = "";
                StringBuilder resultMsg = new StringBuilder();

                //初使化配置
                Dictionary<string, string> config = new Dictionary<string, string>();
                // The scheme row is looked up by SchemeID just to get its export type; when no row
                // matches, export type 0 is passed to InitPortConfig.
                EntityObject eoBillScheme = EntityObjectFactory.GetInstance(this.Context, 2275332).FindFirst(" ID={0} ", new object[] { SchemeID });
                Int32 ExportPortType_Org = 0;
                if (eoBillScheme != null) {
                    ExportPortType_Org = Convert.ToInt32(eoBillScheme.GetProperty("RecPayBillExportTypeID"));
                }
                // InitPortConfig fills the connection settings and writes a status message into
                // apiRes, which heads the report. The dictionary must hold a "Weburl" key: it is
                // read outside the inner try, so a missing key ends the run through the outer
                // catch.
                config = trans.InitPortConfig(ExportPortType_Org, ref apiRes);
                resultMsg.AppendLine(apiRes);
                foreach (RecPayBill bill in lstData)
                {
                    //无明细数据的不传送，标记为已传送
                    if (bill.LstBodyData.Count == 0 && bill.EntityID == 424) {
                        // Entity 424 bills without detail rows are not sent: the source record
                        // gets isTrans = 1 and is saved at once, no log row is written, and the
                        // history row created for it in GetRecPayBill keeps its initial state.
                        resultMsg.AppendLine("实体ID：" + bill.EntityID+ "，单号为"+ (bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "") + "的不参加传送,自动设置为已传送状态");
                        EntityObjectFactory.GetInstance(this.Context, bill.EntityID).FindFirst("ID={0}", new object[] { bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0 }).SetProperty("isTrans", 1);
                        this.Context.SaveChanges();
                        continue;
                    }
                    //预收核销 收预收单中的收入为0 的不参加传送  标记为已传送
                    if (bill.LstBodyData.Count == 0 && bill.EntityID == 746) {
                        // For entity 746 bills without detail rows the header "je" amount decides,
                        // and a missing key counts as 0. A nonzero amount falls through and the
                        // bill is sent with an empty body list.
                        decimal SRJE = bill.HeaderData.ContainsKey("je") ? Convert.ToDecimal(bill.HeaderData["je"].Value) : 0;
                        if (SRJE == 0) { 
                            resultMsg.AppendLine("实体ID：" + bill.EntityID + "，单号为" + (bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "") + "的不参加传送,自动设置为已传送状态");
                            EntityObjectFactory.GetInstance(this.Context, bill.EntityID).FindFirst("ID={0}", new object[] { bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0 }).SetProperty("isTrans", 1);
                            this.Context.SaveChanges();
                            continue;
                        }     
                    }

                    // Despite the variable name, GetTransJson returns the full SOAP envelope text;
                    // it reloads the scheme and port config for this bill by bill type and entity
                    // ID.
                    string jylxcode = GetTransJson(BillType.Type, bill, trans);
                    // The envelope holds the service password, so it is masked before logging.
                    LogHelper.Write("NClog", "请求报文：" + HideSecret(jylxcode));
                    apiUrl = config["Weburl"];
                    // SendSuccess becomes true when the service answers status S; exc becomes true
                    // when anything in the try throws. The finally block uses the pair to pick the
                    // status values it writes.
                    bool SendSuccess = false; bool exc = false;
                    RespResult response = new RespResult();
                    try
                    {
                        // SendRequest turns its own network and response errors into status F. It
                        // can still throw on a malformed envelope, and it returns null when no
                        // return element is found, after which response.ToString() throws; both
                        // cases set exc here.
                        response = SendRequest(apiUrl, jylxcode);
                        LogHelper.Write("NClog", "返回报文：" + response.ToString());
                        // ToUpper makes the check case-insensitive, so "s" also counts as success;
                        // a null status throws and is handled as an exception.
                        if (response.status.ToUpper() == "S")
                        {
                            SendSuccess = true;
                        }
                        else
                        {
                            int id = bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0;
                            EntityObjectFactory.GetInstance(this.Context, bill.EntityID).FindFirst("ID={0}", new object[] { id});


                        }
                        // The service message replaces apiRes whether or not the call succeeded;
                        // it becomes FailMsg in the log and TransStatus on the history row.
                        apiRes = response.message;
                    }
                    catch (Exception ex)
                    {
                        exc = true;
                        // Convert.ToString turns a null response into an empty string, so the text
                        // then ends in ";response:".
                        apiRes = ex.Message+";response:"+ Convert.ToString(response); ;
                    }
                    finally
                    {
                        //记录日志

                        #region 保存日志信息
                        EntityObject eoTransPortLogObj = EntityObjectFactory.GetInstance(Context, 2275352).CreateObject();
                        // The finally block runs after a success, an F status or an exception, so
                        // one log row is written for every bill that reaches the send. Header
                        // values are read with lower-case keys, which match the keys GetRecPayBill
                        // stores for billno, id and organizationid.
                        eoTransPortLogObj.SetProperty("OrganizationID", bill.HeaderData.ContainsKey("organizationid") ? bill.HeaderData["organizationid"].Value.ToString() : "");
                        eoTransPortLogObj.SetProperty("BillNo", bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                        eoTransPortLogObj.SetProperty("SendDateTime", DateTime.Now);
                        eoTransPortLogObj.SetProperty("EntityID", bill.EntityID);
                        eoTransPortLogObj.SetProperty("RecPayBillTypeID", bill.RecPayBillTypeID);
                        eoTransPortLogObj.SetProperty("SendConetent", HideSecret(jylxcode));
                        // The RespResult object itself is passed, not its text; when SendRequest
                        // threw, the empty RespResult created above is still here.
                        eoTransPortLogObj.SetProperty("ResCentent", response);
                        eoTransPortLogObj.SetProperty("FailMsg", apiRes);
                        // The log row is committed before the status updates, so it survives if
                        // the updates below fail.
                        this.Context.SaveChanges();
                        #endregion
                        //更新状态
                        if (lstData.Count > 0)
                        {
                            // Clearing keeps earlier bills' IDs out of the IN queries below.
                            preCancelBillIDs.Clear();
                            preCancelIDs.Clear();
                            // Read before the updates because "JZ49" on an entity 746 bill decides
                            // whether the write-off's child rows are also marked.
                            string jylxcodeInner = bill.HeaderData.ContainsKey("jylxcode") ? bill.HeaderData["jylxcode"].Value.ToString() : "";
                            int BillID = bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0;
                            preCancelBillIDs.Add(BillID);
                            int RecPayBillID = bill.ID;
                            preCancelIDs.Add(RecPayBillID);
                            // GetRecPayBill gives every bill in lstData the EntityID of the same
                            // scheme, so lstData[0].EntityID equals bill.EntityID here.
                            EntityObjectFactory trEof = EntityObjectFactory.GetInstance(this.Context, lstData[0].EntityID);//代办工单对象
                            InValuesQualifier validIdQualifier = new InValuesQualifier("ID", preCancelBillIDs);
                            FetchSpecification trFetchSpecification = new FetchSpecification(trEof.EntityMap);
                            trFetchSpecification.Qualifier = validIdQualifier;
                            EntityObjectList traceEol = trEof.Find(trFetchSpecification);
                            //更新原单据状态
                            if (traceEol != null && traceEol.Count > 0)
                            {
                                foreach (EntityObject tEo in traceEol)
                                {
                                    // The non-short-circuit | marks the source as transferred
                                    // after a success or an exception, but not after an F status.
                                    // Bills the service rejected therefore keep isTrans = 0 and
                                    // can be selected again by the AutoTransVoucherData queries
                                    // that filter on IsTrans = 0.
                                    if (SendSuccess | exc)
                                    {
                                        tEo.SetProperty("isTrans", 1);
                                        //预收核销时同步更新核销明细的传送状态
                                        if (tEo.EntityMap.EntityID == 746 && jylxcodeInner == "JZ49")
                                        {
                                            // GetPreCancelEntityObjects returns one
                                            // EntityObjectList per child entity, built from the
                                            // body's entityID and childID columns; the marked
                                            // child rows are saved together with the source bill
                                            // at the SaveChanges below.
                                            foreach (DictionaryEntry de in GetPreCancelEntityObjects(bill))
                                            {
                                                foreach (EntityObject childEo in (de.Value as EntityObjectList))
                                                {
                                                    childEo.SetProperty("isTrans", 1);
                                                }
                                            }
                                        }
                                    }
                                }
                                this.Context.SaveChanges();
                            }
                            //处理工单传送状态
                            EntityObjectFactory tEof = EntityObjectFactory.GetInstance(this.Context, 2275327);//工单传送历史表对象
                            // The history row is found by bill.ID, the key GetRecPayBill read
                            // after saving that row.
                            var validIdQualifier1 = new InValuesQualifier("ID", preCancelIDs);
                            FetchSpecification tFetchSpecification = new FetchSpecification(tEof.EntityMap);
                            tFetchSpecification.Qualifier = validIdQualifier1;
                            EntityObjectList tEol = tEof.Find(tFetchSpecification);
                            if (tEol != null && tEol.Count > 0)
                            {
                                foreach (EntityObject tEo in tEol)
                                {
                                    // State 2 follows a success, 3 an F status, and 1 an
                                    // exception, which overrides the earlier assignment. Example:
                                    // SendRequest throws, so SendSuccess is false and State is set
                                    // to 3, then exc is true and State becomes 1.
                                    if (SendSuccess)
                                    {
                                        tEo.SetProperty("State", 2);
                                    }
                                    else
                                    {
                                        tEo.SetProperty("State", 3);
                                    }

                                    //历史记录表异常状态和传送状态无关联（异常时历史记录状态为1）
                                    if (exc)
                                    {
                                        tEo.SetProperty("State", 1);

                                    }
                                    // TransStatus holds the service message or the exception text
                                    // from apiRes.
                                    tEo.SetProperty("TransStatus", apiRes);

                                }
                                this.Context.SaveChanges();
                            }
                        }
                        // One report line per sent bill, added after the status updates.
                        resultMsg.AppendLine(apiRes);
                    }
                }
                // The check comes after the loop; with no bills the loop did nothing, and this
                // text replaces the report, including the config message.
                if (lstData.Count <= 0)
                {
                    return "需要传送的有效单据记录为0，请检查选择的单据是否未审核或已传送过！";
                }
                return resultMsg.ToString();
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-bill send, such as those from
                // GetRecPayTransData, GetTransJson or a missing Weburl, and returns them as text.
                return "传送失败:" + ex.Message;
            }
        }

        /// <summary>
        /// Groups the bill's detail rows by their "entityID" value and collects the distinct
        /// "childID" values per group, then loads those records with one IN query per entity.
        /// Example: rows (E1, 5), (E1, 5), (E2, 9) give E1 → [5] and E2 → [9], so two queries run.
        /// Rows missing either key are ignored, and a value that is not a boxed int makes the cast
        /// throw.
        /// </summary>
        public Hashtable GetPreCancelEntityObjects(RecPayBill bill) {
            Jallevex.Common.Log.LogHelper.Write("NClog", "-获取预收核销明细对象-");
            Hashtable hs = new Hashtable();
            foreach (RecPayBillBody body in bill.LstBodyData)
            {
                if (body.BodyData.ContainsKey("entityID") && body.BodyData.ContainsKey("childID"))
                {
                    ArrayList childIDs = new ArrayList();
                    // Hashtable compares boxed keys with Equals, so rows carrying the same int
                    // entity ID land in the same group.
                    if (hs.ContainsKey(body.BodyData["entityID"].Value))
                    {
                        childIDs = hs[body.BodyData["entityID"].Value] as ArrayList;
                    }
                    // Contains avoids duplicate IDs when several detail rows point at the same
                    // child record.
                    if (!childIDs.Contains((int)body.BodyData["childID"].Value))
                    {
                        childIDs.Add((int)body.BodyData["childID"].Value);
                    }
                    // Writing the list back is what stores a new group; for an existing group it
                    // stores the same list again.
                    hs[body.BodyData["entityID"].Value] = childIDs;
                }
            }

            Hashtable retval = new Hashtable();
            foreach (DictionaryEntry de in hs)
            {

                ArrayList Ids = de.Value as ArrayList;

                EntityObjectFactory eoFactory = EntityObjectFactory.GetInstance(Context, (int)de.Key);
                InValuesQualifier validIdQualifier = new InValuesQualifier("ID", Ids);
                FetchSpecification fetchSpecification = new FetchSpecification(eoFactory.EntityMap);
                fetchSpecification.Qualifier = validIdQualifier;
                EntityObjectList eol = eoFactory.Find(fetchSpecification);
                // Results are keyed by int; the caller walks the values and casts them to
                // EntityObjectList.
                retval[(int)de.Key] = eol;
                Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("预收核销明细对象{0},数量：{1}", (int)de.Key, eol.Count));
            }
            return retval;

        }

        /// <summary>
        /// 获取工单实体数据
        /// </summary>
        /// <param name="SchemeID">工单生成方案</param>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="LstBills">单据ID集合</param>
        /// <returns>需要传送的工单数据集</returns>
        public List<RecPayBill> GetRecPayTransData(Int32 SchemeID, Int32 OrgID, List<Int32> LstBills, RecPayTransData trans)
        {
            // The scheme row supplies the source EntityID, the bill type and the MainSql and
            // DetailSql text used below.
            var eoBillScheme = EntityObjectFactory.GetInstance(this.Context, 2275332).FindObject(SchemeID);
            int entityId = Convert.ToInt32(eoBillScheme.GetProperty("EntityID"));
            // Entity 746 bills go through CheckHasPreCancel before any SQL runs; it filters the
            // IDs and may switch to the pre-write-off scheme.
            if (entityId == 746)
            {
                //判断是否存在预收核销单据
                Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("获取LstBills:{0}", LstBills[0]));
                // The ref reassigns this method's parameter, not the caller's variable, so
                // TransRecPayTransData keeps its original list.
                var hastag = CheckHasPreCancel(ref LstBills);
                // No bill left after filtering gives an empty result; BillType stays unset, which
                // the caller does not reach because its loop then does not run.
                if (LstBills.Count == 0)
                {

                    return new List<RecPayBill>();
                }
                // When every bill is already transferred, the pre-write-off scheme (bill type
                // number RENLELIO-NC-YSHX) replaces the passed scheme, so its header and detail
                // SQL are used instead.
                if (hastag)
                {
                    var rpBillType = EntityObjectFactory.GetInstance(this.Context, 2275326).FindFirst("Number = {0}", new object[] { "RENLELIO-NC-YSHX" });
                    if (rpBillType != null)
                    {
                        // When no scheme matches that bill type and entity 746, eoBillScheme
                        // becomes null and the check below returns an empty list.
                        eoBillScheme = EntityObjectFactory.GetInstance(this.Context, 2275332).FindFirst("EntityID = 746 and RecPayBillTypeID = {0}", new object[] { rpBillType.PrimaryKeyValue });
                    }
                    else
                    {
                        Jallevex.Common.Log.LogHelper.Write("NClog", "无法找到预收核销工单方案");
                        return new List<RecPayBill>();
                    }
                }
                // LstBills[0] cannot fail here because the empty case returned above.
                Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("获取LstBills:{0}", LstBills[0]));
            }
            if (eoBillScheme == null)
            {
                Jallevex.Common.Log.LogHelper.Write("NClog", "无法找到工单方案");
                return new List<RecPayBill>();

            }
            Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("获取工单方案:{0}", eoBillScheme.ToString()));
            // Sets the bill type on the shared trans object; TransRecPayTransData reads it
            // afterwards and GetRecPayBill receives it below.
            trans.BillType = trans.GetBillTypeEntity(eoBillScheme.GetRelatedObject("RecPayBillTypeID"));
            var drv = new NativeQueryCommand();
            var queryCommandList = new List<NativeQueryCommand>();
            // GetSql fills the scheme's header SQL with the organization and bill IDs, and
            // BaseFunc.GetViewSql converts it before execution; the detail SQL is treated the same
            // way below.
            string hsql = trans.GetSql(eoBillScheme.GetProperty("MainSql").ToString(), OrgID, LstBills);
            drv.CommandText = BaseFunc.GetViewSql(this.Context, hsql);
            Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("获取 Header sql:{0}", hsql));
            // "Header" and "Body" are the table names GetRecPayBill reads from the returned
            // DataSet.
            drv.DataTableName = "Header";
            queryCommandList.Add(drv);

            var ndr = new NativeQueryCommand();
            string dsql = trans.GetSql(eoBillScheme.GetProperty("DetailSql").ToString(), OrgID, LstBills);
            ndr.CommandText = BaseFunc.GetViewSql(this.Context, dsql);
            Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("获取 Body sql:{0}", dsql));
            ndr.DataTableName = "Body";
            queryCommandList.Add(ndr);

            // Both queries go to the data store in one call and come back as two tables of one
            // DataSet.
            var reDataSet = this.Context.GetDataSetFromDataStore(queryCommandList);

            return GetRecPayBill(OrgID, reDataSet, trans.BillType, eoBillScheme, trans);
        }

        /// <summary>
        /// Filters the entity 746 bills in place and reports whether they are treated as
        /// pre-write-off. The mode is pre-write-off only when every loaded row is already
        /// transferred, and is then applied to every row.
        /// </summary>
        private bool CheckHasPreCancel(ref List<Int32> lstBills)
        {
            // The IDs are loaded from entity 746 with one IN query; IDs without a record drop out
            // because the result is rebuilt from the loaded rows.
            var primaryHeaderID = new List<Int32>();
            var ids = new ArrayList(lstBills.ToArray());
            EntityObjectFactory eoFactory = EntityObjectFactory.GetInstance(this.Context, 746);
            InValuesQualifier validIdQualifier = new InValuesQualifier("ID", ids);
            FetchSpecification fetchSpecification = new FetchSpecification(eoFactory.EntityMap);
            fetchSpecification.Qualifier = validIdQualifier;
            EntityObjectList eol = eoFactory.Find(fetchSpecification);
            // All returns true on an empty sequence, so when none of the IDs load, isCancel is
            // true and the result list is empty. Convert.ToBoolean parses the text of isTrans,
            // such as "True" or "False".
            var isCancel = eol.Cast<EntityObject>().All(e => Convert.ToBoolean(e.GetProperty("isTrans").ToString()));
            Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("判断是否预收核销:{0}", (isCancel ? "是" : "否")));
            foreach (EntityObject eo in eol)
            {

                //预核销单据,判断是否存在冲销或已核销的，如果存在，则该单据是虚拟单据
                if (isCancel)
                {
                    // In pre-write-off mode a bill is kept when it has child records in entity
                    // 747, 748 or 750. Example: A (transferred, one 747 child) and B (transferred,
                    // no children) give isCancel = true and the list [A].
                    if (Convert.ToBoolean(eo.GetProperty("isTrans").ToString()))//已经获取过数据的预收单据
                    {
                        if (eo.GetChildEntityObjects(747).Count != 0
                           || eo.GetChildEntityObjects(748).Count != 0
                           || eo.GetChildEntityObjects(750).Count != 0)
                        {
                            primaryHeaderID.Add((Int32)eo.PrimaryKeyValue);
                        }
                    }
                }
                else
                {
                    // In normal mode untransferred bills are kept. Example: A transferred and C
                    // not give isCancel = false and the list [C].
                    if (!Convert.ToBoolean(eo.GetProperty("isTrans").ToString()))//未传送的
                    {
                        primaryHeaderID.Add((Int32)eo.PrimaryKeyValue);
                    }
                }
            }
            // The new list follows the order of the loaded rows, not the order of the input IDs.
            lstBills = primaryHeaderID;

            return isCancel;
        }

        /// <summary>
        /// 返回多张工单数据集
        /// </summary>
        /// <param name="ds">物理库查询出的所有需传送的数据集</param>
        /// <param name="BillType">工单类型</param>
        /// <returns>工单对象集合</returns>
        public List<RecPayBill> GetRecPayBill(Int32 OrgID, DataSet ds, RecPayBillType BillType, EntityObject eoBillScheme, RecPayTransData trans)
        {
            // The body runs inside a try whose catch logs the stack trace, so after a failure
            // partway the caller receives the bills built before it, and already saved history
            // rows stay saved.
            var reList = new List<RecPayBill>();
            try
            {
                int entityId = Convert.ToInt32(eoBillScheme.GetProperty("EntityID"));
                var dt = ds.Tables["Header"];
                foreach (DataRow dr in dt.Rows)
                {
                    //特殊处理
                    if (dt.Columns.Contains("ID"))
                    {
                        // Entity 2274393 header rows whose jylxcode is blank are skipped before
                        // any history row is created for them.
                        if (entityId == 2274393 && BaseFunc.isNull(dr["jylxcode"], "").ToString().Trim() == "")
                        {
                            continue;
                        }
                        // Entity 746 is exempt from the isTrans check because CheckHasPreCancel
                        // can pass already transferred 746 bills for pre-write-off.
                        if (entityId != 746)
                        {
                            EntityObject eo = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(eoBillScheme.GetProperty("EntityID"))).FindFirst(" ID={0} ", new object[] { dr["ID"] });
                            if (eo != null && Convert.ToBoolean(eo.GetProperty("isTrans").ToString()))
                            {
                                continue;
                            }
                        }
                    }

                    // One RecPayBill per remaining header row; its EntityID and bill type come
                    // from the scheme, not from the row.
                    var rpBill = new RecPayBill();
                    rpBill.RecPayBillTypeID = BillType.BillTypeID;
                    rpBill.Date = DateTime.Now;
                    rpBill.EntityID = Convert.ToInt32(eoBillScheme.GetProperty("EntityID"));
                    var hs = new Dictionary<string, BillDataEntity>();
                    // Each header row gets a new history record in entity 2275327, saved at the
                    // end of the row, so it exists even when TransRecPayTransData later skips the
                    // bill.
                    var eoHeader = EntityObjectFactory.GetInstance(this.Context, 2275327).CreateObject();
                    eoHeader.SetProperty("OrganizationID", dr["OrganizationID"]);
                    eoHeader.SetProperty("RecPayBillTypeID", BillType.BillTypeID);
                    eoHeader.SetProperty("EntityID", eoBillScheme.GetProperty("EntityID"));
                    eoHeader.SetProperty("RecPayBillNo", dr["billno"]);
                    eoHeader.SetProperty("Date", DateTime.Now.Date);
                    #region 初始化增加三个单据状态 未结、已传送、已核销
                    // TransStatus starts at 0 with empty voucher and SC bill numbers;
                    // TransRecPayTransData overwrites TransStatus with the service message after a
                    // send.
                    eoHeader.SetProperty("TransStatus", 0);
                    eoHeader.SetProperty("VoucherNum", "");
                    eoHeader.SetProperty("SCBillNo", "");
                    #endregion
                    //获取HeaderMap作为复制依据字段  
                    EntityObjectList headerMap = EntityObjectFactory.GetInstance(this.Context, 2275353).Find(" RecPayBillSchemeID={0} ", new object[] { eoBillScheme.PrimaryKeyValue });
                    // A column takes one of three routes. If it is listed in BillType.HeaderMap,
                    // its value may be translated by GetMapValue and is also copied to the history
                    // record under MapField. Otherwise, unless it is billno, id or organizationid,
                    // it is kept raw. Those three key columns are then stored again under
                    // lower-case keys.
                    foreach (DataColumn dc in dt.Columns)
                    {
                        BillDataEntity tmpHeader = new BillDataEntity();
                        //如果是需要配置到工单的字段
                        if (BillType.HeaderMap.Find((t) => t.FieldName == dc.ColumnName) != null)
                        {
                            // HeaderData is a default Dictionary and its keys keep the SQL
                            // column's case, so GetTransJson finds "biz_date", "pk_org" and the
                            // others when the SQL uses exactly those names.
                            tmpHeader.Key = dc.ColumnName;
                            tmpHeader.FieldName = BillType.HeaderMap.Find((t) => t.FieldName == tmpHeader.Key).MapField;
                            tmpHeader.Value = dr[dc.ColumnName];
                            /**取值优先级
                             * 1、同一个字段对应多对象，取字段对应取HeaderMap表中有数据映射的对象对应查询出来的数据【取值无视无映射数据类型的配置】
                             * 2、映射表HeaderMap中配置的映射对象-映射字段对应查询出来的数据
                             * 此处返回头
                             */
                            EntityObjectList headeFieldMap = headerMap.Find(" FieldName={0} ", new object[] { dc.ColumnName });
                            // With one mapping row, GetMapValue translates the value using its
                            // DataMapTypeID, that type's EntityID and the row's organization. With
                            // several, each mapping whose ExConditon matches the current row
                            // translates the value and the last match wins; if none match, the raw
                            // value set above stays.
                            if (headeFieldMap != null && headeFieldMap.Count > 0)//表示当前非复制依据字段
                            {
                                if (headeFieldMap.Count == 1)//单对象
                                {
                                    EntityObject eo = headeFieldMap[0];
                                    tmpHeader.Value = trans.GetMapValue(Convert.ToInt32(eo.GetProperty("DataMapTypeID")), Convert.ToInt32(eo.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[dc.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                }
                                else//多对象=》根据查询语句，截取出以ExCondition作为条件取值的值
                                {
                                    //GetMapValue 返回空时，无需调整，取值语句默认取第一个值
                                    foreach (EntityObject eo in headeFieldMap)
                                    {
                                        // The mapping's condition is combined with the current
                                        // row's ID so that the match is tested on this row.
                                        // Example: ExConditon "lx = 1" with ID 15 gives the filter
                                        // "lx = 1 and ID=15".
                                        var res = dt.Select(((eo.GetProperty("ExConditon")).ToString() + " and ID=" + dr["ID"]) ?? "");
                                        if (res != null && res.Length > 0)
                                        {
                                            tmpHeader.Value = trans.GetMapValue(Convert.ToInt32(eo.GetProperty("DataMapTypeID")), Convert.ToInt32(eo.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[dc.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without a mapping row the raw value stays, and the column still
                                // reaches the history record under its MapField.
                                tmpHeader.Value = dr[dc.ColumnName];
                            }
                            // Stored under the original column name in HeaderData and written to
                            // the history record under the mapped field name.
                            hs[dc.ColumnName] = tmpHeader;
                            eoHeader.SetProperty(tmpHeader.FieldName, tmpHeader.Value);

                        }
                        else if (dc.ColumnName.ToLower() != "billno" && dc.ColumnName.ToLower() != "id" && dc.ColumnName.ToLower() != "organizationid")
                        {
                            // Columns outside the mapping are kept raw so GetTransJson can read
                            // them, such as jylxcode or billID; they are not written to the
                            // history record.
                            tmpHeader.Key = dc.ColumnName;
                            tmpHeader.FieldName = dc.ColumnName;
                            tmpHeader.Value = dr[dc.ColumnName];
                            hs[dc.ColumnName] = tmpHeader;
                        }
                        //复制依据字段
                        if (dc.ColumnName.ToLower() == "billno" || dc.ColumnName.ToLower() == "id" || dc.ColumnName.ToLower() == "organizationid")
                        {
                            // The keys are lower-cased because TransRecPayTransData reads "id",
                            // "billno" and "organizationid". When the column also went through the
                            // first branch, tmpHeader is the instance stored there, so that
                            // entry's key, field name and value change as well.
                            tmpHeader.Key = dc.ColumnName.ToLower();
                            tmpHeader.FieldName = dc.ColumnName.ToLower();
                            tmpHeader.Value = dr[dc.ColumnName];
                            //获取复制依据字段后，替换值，暂不改变复制依据字段，否则其他地方会用到
                            EntityObjectList headeFieldMap = headerMap.Find(" FieldName={0} ", new object[] { dc.ColumnName });
                            if (headeFieldMap != null && headeFieldMap.Count > 0)//表示当前为复制依据字段
                            {
                                if (headeFieldMap.Count == 1)//单对象
                                {
                                    EntityObject eo = headeFieldMap[0];//此时取出后，需增加条件，防止对应有多个对象，调用时又使用复制依据字段
                                    tmpHeader.Value = trans.GetMapValue(Convert.ToInt32(eo.GetProperty("DataMapTypeID")), Convert.ToInt32(eo.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[dc.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                }
                                else//多对象=》根据查询语句，截取出以ExCondition作为条件取值的值
                                {
                                    foreach (EntityObject eo in headeFieldMap)
                                    {
                                        // Select tests the mapping condition against the header
                                        // row with this ID. The break stops after the first
                                        // matching row while the outer loop goes on, so the last
                                        // matching mapping decides. The translated value comes
                                        // from dr, the current row.
                                        foreach (DataRow drTmp in ds.Tables["Header"].Select((eo.GetProperty("ExConditon")).ToString() + " and ID=" + dr["ID"]))
                                        {
                                            tmpHeader.Value = trans.GetMapValue(Convert.ToInt32(eo.GetProperty("DataMapTypeID")), Convert.ToInt32(eo.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr[dc.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                            break;
                                        }
                                    }
                                }
                            }
                            hs[dc.ColumnName.ToLower()] = tmpHeader;
                            if (dc.ColumnName.ToLower() == "organizationid")
                            {
                                // OrgID takes the raw column value, not the mapped one.
                                rpBill.OrgID = Convert.ToInt32(dr[dc.ColumnName]);
                            }
                        }

                    }
                    rpBill.HeaderData = hs;

                    #region 表体数据处理
                    //Body数据集取值
                    var lstBillBody = new List<RecPayBillBody>();
                    // Detail history rows go to entity 2275328, one per matching body row, linked
                    // to the header through RecPayBillID.
                    var detailEoFactory = EntityObjectFactory.GetInstance(this.Context, 2275328);
                    // One link row in entity 2275329 is created per header row, tying the history
                    // record to the source bill ID.
                    var eoRecPayBillBody = EntityObjectFactory.GetInstance(this.Context, 2275329).CreateObject();
                    eoRecPayBillBody.SetProperty("RecPayBillID", eoHeader.PrimaryKeyValue);//外键绑定
                    eoRecPayBillBody.SetProperty("BillID", dr["ID"]);//外键绑定

                    var eoRecPayBillBodyList = new EntityObjectList();

                    var dr1 = ds.Tables["Body"];
                    // The "index" column is added once to the shared Body table and rewritten on
                    // each pass, so mapping conditions can pin the current body row by its
                    // position.
                    if (dr1.Columns.IndexOf("index") < 0)
                    {
                        dr1.Columns.Add("index", typeof(int));
                    }
                    int rowIndex = 0;
                    foreach (DataRow dr2 in dr1.Rows)
                    {
                        dr2["index"] = dr1.Rows.IndexOf(dr2);
                        var tmpBody = new RecPayBillBody();
                        var hsBody = new Dictionary<string, BillDataEntity>();
                        // Body rows are matched to the header by ParentBillID: entity 2274393
                        // compares it with the header's billID column, other entities with the
                        // header's ID. The whole Body table is scanned for each header row; with
                        // header ID 15, rows whose ParentBillID is 15 are kept.
                        if (entityId == 2274393)
                        {
                            if (dr["billID"].ToString() != dr2["ParentBillID"].ToString())
                            {
                                continue;
                            }
                        }
                        else
                        {
                            //过滤不是自己的费用明细
                            if (dr["ID"].ToString() != dr2["ParentBillID"].ToString())
                            {
                                continue;
                            }
                        }

                        var eoBody = detailEoFactory.CreateObject();
                        eoBody.SetProperty("RecPayBillID", eoHeader.PrimaryKeyValue);//外键绑定
                        //获取BodyMap作为复制依据字段
                        EntityObjectList bodyMap = EntityObjectFactory.GetInstance(this.Context, 2275354).Find(" RecPayBillSchemeID={0} ", new object[] { eoBillScheme.PrimaryKeyValue });
                        // Body columns take two routes: those in BillType.BodyMap are stored,
                        // possibly translated, and copied to the detail row, while parentbillid
                        // and id are kept lower-cased. Other body columns are dropped, so fields
                        // read by GetTransJson or GetPreCancelEntityObjects, such as cash_item or
                        // childID, must be listed in BodyMap.
                        foreach (DataColumn dc in dr1.Columns)
                        {
                            BillDataEntity tmpBodyData = new BillDataEntity();
                            //如果是需要配置到工单表体的数据
                            if (BillType.BodyMap.Find((t) => t.FieldName == dc.ColumnName) != null)
                            {
                                tmpBodyData.Key = dc.ColumnName;
                                tmpBodyData.FieldName = BillType.BodyMap.Find((t) => t.FieldName == tmpBodyData.Key).MapField;
                                tmpBodyData.Value = dr2[dc.ColumnName];
                                EntityObjectList bodyFieldMap = bodyMap.Find(" FieldName={0} ", new object[] { dc.ColumnName });
                                if (bodyFieldMap != null && bodyFieldMap.Count > 0)//表示当前非复制依据字段
                                {
                                    if (bodyFieldMap.Count == 1)//单对象
                                    {
                                        EntityObject eo = bodyFieldMap[0];
                                        tmpBodyData.Value = trans.GetMapValue(Convert.ToInt32(eo.GetProperty("DataMapTypeID")), Convert.ToInt32(eo.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr2[dc.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                    }
                                    else//多对象=》根据查询语句，截取出以ExCondition作为条件取值的值
                                    {
                                        foreach (EntityObject eo in bodyFieldMap)
                                        {
                                            // The body mapping's ExCondition is combined with the
                                            // row position. Example: condition "lx = 1" on the row
                                            // at index 3 gives "lx = 1 and index=3".
                                            var res = dr1.Select((eo.GetProperty("ExCondition")).ToString() + " and index=" + dr2["index"]);
                                            if (res != null && res.Length > 0)
                                            {
                                                tmpBodyData.Value = trans.GetMapValue(Convert.ToInt32(eo.GetProperty("DataMapTypeID")), Convert.ToInt32(eo.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), dr2[dc.ColumnName], Convert.ToInt32(dr["organizationid"].ToString()));
                                            }
                                        }
                                    }
                                }
                                hsBody[dc.ColumnName] = tmpBodyData;
                                eoBody.SetProperty(tmpBodyData.FieldName, tmpBodyData.Value);
                                
                            }
                            else if (dc.ColumnName.ToLower() == "parentbillid" || dc.ColumnName.ToLower() == "id")
                            {
                                tmpBodyData.Key = dc.ColumnName.ToLower();
                                tmpBodyData.FieldName = dc.ColumnName.ToLower();
                                tmpBodyData.Value = dr2[dc.ColumnName];
                                hsBody[dc.ColumnName.ToLower()] = tmpBodyData;//将查询出的对应主表的信息放置body中ID是主表的ID,parentbillid是body的billheaderid
                            }
                        }
                        tmpBody.BodyData = hsBody;
                        lstBillBody.Add(tmpBody);

                        //将生成的工单表体对象保存于表体集合中
                        eoRecPayBillBodyList.Add(eoBody);
                        rowIndex++;
                    }
                    dr1 = null;

                    rpBill.LstBodyData = lstBillBody;
                    reList.Add(rpBill);
                    // The save commits this row's history header, its detail rows and the link row
                    // before the header's key is read.
                    this.Context.SaveChanges();
                    // TransRecPayTransData and RetryTransData find the history row through this
                    // ID.
                    rpBill.ID = Convert.ToInt32(eoHeader.PrimaryKeyValue);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // The stack trace is logged, not the message; the bills built so far are returned
                // below.
                Jallevex.Common.Log.LogHelper.Write("NClog", string.Format("获取 异常:{0}", ex.StackTrace));
            }
            return reList;
        }

        /// <summary>
        /// 根据单据数据获取生成对应传输Json报文
        /// </summary>
        /// <param name="billType">工单类型</param>
        /// <param name="bill">传送工单</param>
        /// <param name="trans">方法集</param>
        /// <returns></returns>
        public string GetTransJson(String billType, RecPayBill bill, RecPayTransData trans)
        {
            //初使化配置
            Dictionary<string, string> config = new Dictionary<string, string>();
            // The scheme is found again by bill type and entity ID instead of by scheme ID; with
            // no match, export type 0 is used.
            EntityObject eoBillScheme = EntityObjectFactory.GetInstance(this.Context, 2275332).FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", new object[] { bill.RecPayBillTypeID, bill.EntityID });
            Int32 ExportPortType_Org = 0;
            if (eoBillScheme != null)
            {
                ExportPortType_Org = Convert.ToInt32(eoBillScheme.GetProperty("RecPayBillExportTypeID"));
            }
            string res = "";
            // Config is read again per bill and must hold "Username" and "Password" keys for the
            // format call below.
            config = trans.InitPortConfig(ExportPortType_Org, ref res);
            string json_res = "";//Json字符串

            // The same jylxcode goes into the JSON head and into the SOAP billtype element.
            string jylxcode = bill.HeaderData.ContainsKey("jylxcode") ? bill.HeaderData["jylxcode"].Value.ToString() : "";

            RENLELIOBill RENLELIOObject = new RENLELIOBill();

            //表头
            HeadVo headvo = new HeadVo();
            // A missing biz_date falls back to today; both cases are formatted as yyyy-MM-dd.
            headvo.biz_date = bill.HeaderData.ContainsKey("biz_date") ? Convert.ToDateTime(bill.HeaderData["biz_date"].Value).ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
            headvo.pk_org = bill.HeaderData.ContainsKey("pk_org") ? bill.HeaderData["pk_org"].Value.ToString() : "";
            headvo.syscode = "4";
            headvo.usercode = bill.HeaderData.ContainsKey("usercode") ? bill.HeaderData["usercode"].Value.ToString() : "";
            // The head id comes from the "billID" key, a different key from the lower-case "id"
            // used for the status updates.
            headvo.id = bill.HeaderData.ContainsKey("billID") ? bill.HeaderData["billID"].Value.ToString() : "";
            headvo.jylxcode = jylxcode;
            RENLELIOObject.headvo = headvo;
            //表体
            List<BodyVo> bodyvo = new List<BodyVo>();
            foreach (RecPayBillBody body in bill.LstBodyData)
            {
                BodyVo bodyOneRow = new BodyVo();
                // Text fields fall back to "" when the key is missing; a DBNull value also becomes
                // "" through ToString.
                bodyOneRow.cash_item = body.BodyData.ContainsKey("cash_item") ? body.BodyData["cash_item"].Value.ToString() : "";
                bodyOneRow.cost = body.BodyData.ContainsKey("cost") ? body.BodyData["cost"].Value.ToString() : "";
                // Numeric fields fall back to 0 when the key is missing; a DBNull value makes
                // Convert.ToDecimal throw, which the calling method's outer catch reports.
                bodyOneRow.credit_tax_amt = body.BodyData.ContainsKey("credit_tax_amt") ? Convert.ToDecimal(body.BodyData["credit_tax_amt"].Value) : 0;
                bodyOneRow.customer = body.BodyData.ContainsKey("customer") ? body.BodyData["customer"].Value.ToString() : "";
                bodyOneRow.equipment = body.BodyData.ContainsKey("equipment") ? body.BodyData["equipment"].Value.ToString() : "";
                bodyOneRow.je = body.BodyData.ContainsKey("je") ? Convert.ToDecimal(body.BodyData["je"].Value) : 0;
                bodyOneRow.je_tax = body.BodyData.ContainsKey("je_tax") ? Convert.ToDecimal(body.BodyData["je_tax"].Value) : 0;
                bodyOneRow.lx = body.BodyData.ContainsKey("lx") ? body.BodyData["lx"].Value.ToString() : "";
                bodyOneRow.pk_bankaccsub = body.BodyData.ContainsKey("pk_bankaccsub") ? body.BodyData["pk_bankaccsub"].Value.ToString() : "";
                bodyOneRow.pk_customer = body.BodyData.ContainsKey("pk_customer") ? body.BodyData["pk_customer"].Value.ToString() : "";//allowNull
                bodyOneRow.pk_eco = body.BodyData.ContainsKey("pk_eco") ? body.BodyData["pk_eco"].Value.ToString() : "";
                bodyOneRow.pk_project = body.BodyData.ContainsKey("pk_project") ? body.BodyData["pk_project"].Value.ToString() : "";
                bodyOneRow.pk_supplier = body.BodyData.ContainsKey("pk_supplier") ? body.BodyData["pk_supplier"].Value.ToString() : "";
                bodyOneRow.subject_comment = body.BodyData.ContainsKey("subject_comment") ? body.BodyData["subject_comment"].Value.ToString() : "";
                bodyOneRow.suppliername = body.BodyData.ContainsKey("suppliername") ? body.BodyData["suppliername"].Value.ToString() : "";
                bodyOneRow.szxm = body.BodyData.ContainsKey("szxm") ? body.BodyData["szxm"].Value.ToString() : "";
                bodyOneRow.taxrate = body.BodyData.ContainsKey("taxrate") ? Convert.ToDecimal(body.BodyData["taxrate"].Value) : 0;
                bodyOneRow.vdef11 = body.BodyData.ContainsKey("vdef11") ? body.BodyData["vdef11"].Value.ToString() : "";
                bodyOneRow.vdef12 = body.BodyData.ContainsKey("vdef12") ? body.BodyData["vdef12"].Value.ToString() : "";
                bodyOneRow.yt = body.BodyData.ContainsKey("yt") ? body.BodyData["yt"].Value.ToString() : "";
                bodyvo.Add(bodyOneRow);
            }
            RENLELIOObject.bodyvos = bodyvo;

            // Json.NET serializes the head and body objects with default settings, so JSON
            // property names follow the C# member names such as pk_org and bodyvos.
            json_res = Newtonsoft.Json.JsonConvert.SerializeObject(RENLELIOObject);
            // The template's placeholders {0} to {3} take user name, password, bill type code and
            // JSON. SecurityElement.Escape replaces <, >, &, " and ' with entities so the JSON can
            // sit as element text. The JSON's braces are safe because they are arguments; a
            // literal brace added to the template would need doubling.
            return String.Format(GetRequestSOAPRequestContext(), System.Security.SecurityElement.Escape(config["Username"]), System.Security.SecurityElement.Escape(config["Password"]), System.Security.SecurityElement.Escape(jylxcode), System.Security.SecurityElement.Escape(json_res));

        }

        /// <summary>
        /// Builds the envelope as a format string for GetTransJson; the action element is fixed to
        /// WRITE.
        /// </summary>
        private string GetRequestSOAPRequestContext()
        {

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
            sb.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:pub=\"http://webservice.pub.nc/Pub_WebSerivce\">");
            sb.AppendLine("<soapenv:Header>");
            sb.AppendLine("<wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" soapenv:mustUnderstand=\"1\">");
            sb.AppendLine("<wsse:UsernameToken >");
            sb.AppendLine("<wsse:Username>{0}</wsse:Username>");
            sb.AppendLine("<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\"> {1} </wsse:Password> ");
            sb.AppendLine("</wsse:UsernameToken>");
            sb.AppendLine("</wsse:Security>");
            sb.AppendLine("</soapenv:Header>");
            sb.AppendLine("<soap:Body>");
            sb.AppendLine("<runAction xmlns=\"http://webservice.pub.nc/Pub_WebSerivce\">");
            sb.AppendLine("<billtype>{2} </billtype>");//单据类型
            sb.AppendLine("<action>WRITE</action>");//“WRITE”
            sb.AppendLine("<jsondata> {3}</jsondata>");//处理的json数据
            sb.AppendLine("</runAction>");
            sb.AppendLine("</soap:Body>");
            sb.AppendLine("</soapenv:Envelope>");
            sb.AppendLine("</soap:Envelope>");
            return sb.ToString();
        }

        /// <summary>
        /// 日志中隐藏报文里的密码
        /// </summary>
        private static string HideSecret(string content)
        {
            // Null and empty content is returned unchanged.
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            // The lazy match with Singleline masks the password of each element pair, even across
            // lines. Example: "<wsse:Password Type=\"t\"> abc </wsse:Password>" becomes
            // "<wsse:Password Type=\"t\">******</wsse:Password>". Because the password was
            // escaped, it cannot contain a literal closing tag that would end the match early.
            return Regex.Replace(content, "(<wsse:Password[^>]*>).*?(</wsse:Password>)", "$1******$2", RegexOptions.Singleline);
        }

        /// <summary>
        /// Maps a source entity ID to a transfer code, for example 424 to "JZ04"; IDs outside the
        /// switch give an empty string.
        /// </summary>
        private string GetJylxCode(int EntityID)
        {
            string jylxcode = string.Empty;
            switch (EntityID)
            {
                case 601:
                    jylxcode = "JZ01";
                    break;
                case 602:
                    jylxcode = "JZ02";
                    break;
                case 604:
                    jylxcode = "JZ03";
                    break;
                case 424:
                    jylxcode = "JZ04";
                    break;
                case 746:
                    jylxcode = "JZ05";
                    break;
                case 0:
                    jylxcode = "JZ06";
                    break;
                case 468:
                    jylxcode = "JZ07";
                    break;
                case 2271133:
                    jylxcode = "JZ08";
                    break;
                default:
                    break;
            }
            return jylxcode;
        }

        /// <summary>
        /// 调用传送服务
        /// </summary>
        /// <param name="Context">数据容器</param>
        /// <param name="bill">传送工单</param>
        /// <returns>传送结果</returns>
        public string RetryTransData(ObjectContext Context, RecPayBill bill)
        {
            try
            {
                if (this.Context == null)
                {
                    this.Context = Context;
                }
                // A bill whose type record is missing returns before anything is sent or logged.
                var eoRecType = EntityObjectFactory.GetInstance(Context, 2275326).FindFirst(" ID={0} ", new object[] { bill.RecPayBillTypeID });
                if (eoRecType == null)
                {
                    return "未找到对应收付款工单类型";
                }
                ArrayList preCancelBillIDs = new ArrayList();//预核销单据ID集合
                ArrayList preCancelIDs = new ArrayList();//预核销测泡传送状态更新对象集合
                string soapXml = "";
                string apiUrl = "";
                string apiRes = "";
                //初使化配置
                Dictionary<string, string> config = new Dictionary<string, string>();
                var trans = new RecPayTransData { Context = this.Context };

                EntityObject tObject = EntityObjectFactory.GetInstance(Context, 2275332).FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", new object[] { bill.RecPayBillTypeID, bill.EntityID });
                Int32 orgTypeLog = 0;
                if (tObject != null)
                {
                    orgTypeLog = Convert.ToInt32(tObject.GetProperty("RecPayBillExportTypeID"));
                }
                // apiRes receives the config message here and is not overwritten later, so it is
                // what FailMsg stores; the service message goes to resMsg.
                config = trans.InitPortConfig(orgTypeLog, ref apiRes);

                // The envelope is built outside the inner try, so a failure here returns through
                // the outer catch without a log row.
                soapXml = GetTransJson(((eoRecType.GetProperty("Type")).ToString()), bill, trans);

                apiUrl = config["Weburl"];
                bool SendSuccess = false; bool exc = false;
                string resMsg = "";
                RespResult response = new RespResult();
                try
                {
                    LogHelper.Write("NClog", "请求报文：" + HideSecret(soapXml));
                    response = SendRequest(apiUrl, soapXml);
                    LogHelper.Write("NClog", "返回报文：" + response.ToString());

                    if (response.status.ToUpper() == "S")
                    {
                        SendSuccess = true;
                    }
                    // resMsg is returned to the caller and becomes TransStatus on the history row.
                    resMsg = response.message;
                }
                catch (Exception ex)
                {
                    exc = true;
                    resMsg = ex.Message;
                }
                finally
                {
                    //记录日志
                    #region 保存日志信息
                    EntityObject eoTransPortLogObj = EntityObjectFactory.GetInstance(Context, 2275352).CreateObject();
                    eoTransPortLogObj.SetProperty("OrganizationID", bill.HeaderData.ContainsKey("organizationid") ? bill.HeaderData["organizationid"].Value.ToString() : "");
                    eoTransPortLogObj.SetProperty("BillNo", bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                    eoTransPortLogObj.SetProperty("SendDateTime", DateTime.Now);
                    eoTransPortLogObj.SetProperty("EntityID", bill.EntityID);
                    eoTransPortLogObj.SetProperty("RecPayBillTypeID", bill.RecPayBillTypeID);
                    eoTransPortLogObj.SetProperty("SendConetent", HideSecret(soapXml));
                    eoTransPortLogObj.SetProperty("ResCentent", response);
                    eoTransPortLogObj.SetProperty("FailMsg", apiRes);
                    this.Context.SaveChanges();
                    #endregion

                    if (bill != null)
                    {
                        int BillID = bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0;
                        preCancelBillIDs.Add(BillID);

                        int RecPayBillID = bill.ID;
                        preCancelIDs.Add(RecPayBillID);
                        EntityObjectFactory trEof = EntityObjectFactory.GetInstance(Context, bill.EntityID);//代办工单对象
                        InValuesQualifier validIdQualifier = new InValuesQualifier("ID", preCancelBillIDs);
                        FetchSpecification trFetchSpecification = new FetchSpecification(trEof.EntityMap);
                        trFetchSpecification.Qualifier = validIdQualifier;
                        EntityObjectList traceEol = trEof.Find(trFetchSpecification);
                        //更新原单据状态
                        if (traceEol != null && traceEol.Count > 0)
                        {
                            foreach (EntityObject tEo in traceEol)
                            {
                                // Same rule as the batch path: a success or an exception marks the
                                // source as transferred, an F status does not. No write-off child
                                // rows are updated here.
                                if (SendSuccess | exc)
                                {
                                    tEo.SetProperty("isTrans", 1);
                                }
                            }
                            this.Context.SaveChanges();
                        }
                        //处理工单传送状态
                        EntityObjectFactory tEof = EntityObjectFactory.GetInstance(Context, 2275327);//工单传送历史表对象
                        var validIdQualifier1 = new InValuesQualifier("ID", preCancelIDs);
                        FetchSpecification tFetchSpecification = new FetchSpecification(tEof.EntityMap);
                        tFetchSpecification.Qualifier = validIdQualifier1;
                        EntityObjectList tEol = tEof.Find(tFetchSpecification);
                        if (tEol != null && tEol.Count > 0)
                        {
                            foreach (EntityObject tEo in tEol)
                            {
                                // Same mapping as the batch path: 2 after a success, 3 after an F
                                // status, 1 after an exception.
                                if (SendSuccess)
                                {
                                    tEo.SetProperty("State", 2);
                                }
                                else
                                {
                                    tEo.SetProperty("State", 3);
                                }
                                //历史记录表异常状态和传送状态无关联（异常时历史记录状态为1）
                                if (exc)
                                {
                                    tEo.SetProperty("State", 1);
                                }
                                tEo.SetProperty("TransStatus", resMsg);
                            }
                            this.Context.SaveChanges();
                        }
                    }
                }
                return resMsg;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 工作流异步调用接口实现自动传送的操作
        /// </summary>
        /// <param name="objContext"></param>
        public void AutoTransVoucherData(ObjectContext objContext)
        {
            // objContext is used when no context is set yet; the bill queries below still read
            // objContext.ConnectionString directly.
            if (this.Context == null)
            {
                this.Context = objContext;
            }
            int trId = 0;
            int trOrgTypeId = 0;
            List<int> trBillIDs = new List<int>();//需要传送的单据ID集合
            List<int> lstOrgIDs = new List<int>();//允许传送数据的组织结构集合
            //自动传送点为接口导出的工单方案
            EntityObjectList eol = EntityObjectFactory.GetInstance(this.Context, 2275332).Find(" RecPayBillExportTypeID={0} ", new object[] { 1 });
            // The start date defaults to today and is replaced below by the configured
            // TransBeginDate.
            DateTime trTransDate = DateTime.Now.Date;
            //获取传送的开始日期
            RecPayTransData trans = new RecPayTransData { Context = this.Context };

            //初使化配置
            Dictionary<string, string> config = new Dictionary<string, string>();
            string res2 = "";
            Int32 ExportPortType_Org = 1;
            // Config is read for export type 1, the same type the scheme query filters on.
            config = trans.InitPortConfig(ExportPortType_Org, ref res2);
            // DateTime.Parse uses the current culture; a value it cannot read throws out of this
            // method, since nothing here catches it.
            trTransDate = config.ContainsKey("TransBeginDate") ? DateTime.Parse(config["TransBeginDate"]) : DateTime.Now.Date;
            foreach (EntityObject eo in eol)
            {
                // Cleared per scheme so IDs from the previous scheme are not resent.
                trBillIDs.Clear();
                lstOrgIDs.Clear();

                // The scheme's primary key becomes the SchemeID passed to TransRecPayTransData.
                trId = Convert.ToInt32(eo.PrimaryKeyValue);//SchemeID
                var trBillTypeID = Convert.ToInt32(eo.GetProperty("RecPayBillTypeID"));
                var entityId = Convert.ToInt32(eo.GetProperty("EntityID"));
                // Schemes for other entities produce no SQL and no IDs, so nothing is sent for
                // them.
                if (entityId == 601 || entityId == 602 || entityId == 604
                    || entityId == 424 || entityId == 746
                    || entityId == 468 || entityId == 2271133 || entityId == 2274393)
                {
                    // Organizations restricted for this scheme; an empty list means no
                    // organization filter.
                    var eoLimitedOrgList = EntityObjectFactory.GetInstance(this.Context, 2275381).Find(" RecPayBillSchemeID={0} ", new object[] { trId });
                    if (eoLimitedOrgList != null)
                    {
                        foreach (EntityObject eoOrgObj in eoLimitedOrgList)
                        {
                            lstOrgIDs.Add(Convert.ToInt32(eoOrgObj.GetProperty("OrganizationID")));
                        }
                    }

                    var filterOrgIDs = "";
                    var sql = "";
                    if (lstOrgIDs.Count > 0)
                    {
                        string OrgIDs = string.Join(",", lstOrgIDs);
                        // Example: organizations 3 and 7 give " and  b.OrganizationID in (3,7)".
                        // In the queries for 601, 602, 604, 424, 746 and 468, b is the customer
                        // join; for 2271133 and 2274393 it is the bill table itself.
                        filterOrgIDs = string.Format(" and  b.OrganizationID in ({0})", OrgIDs);
                    }
                    switch (entityId)
                    {
                        case 601:
                            // Takes at most 100 IDs of checked, untransferred bills dated from the
                            // start date up to the end of today, excludes bills with a
                            // jzPmJnlRefund row for this entity, and sorts bills whose billno
                            // already exists in jzRecPayBill after the others through the
                            // 9999999999 sort key. The dates are inserted by string formatting.
                            var feixiangSql = "select top 100  a.ID from jzGeneralToll a  left join jzCustomer b on b.ID=a.CustomerID \r\n                                left join jzRecPayBill c on a.billno=c.RecPayBillNo \r\n                                left join jzPmJnlRefund j on j.EntityID=601 and BillID=a.ID\r\n                                where j.ID is null and a.ShouldTollDate>='{0}' and  a.ShouldTollDate<'{1}' and a.CheckID>0 and a.IsTrans=0 {2}\r\n                                order by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            sql = string.Format(feixiangSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);
                            break;
                        case 602:
                            var lubiaoSql = "select top 100  a.ID from jzMeterToll a  left join jzCustomer b on b.ID=a.CustomerID \r\n                                left join jzRecPayBill c on a.billno=c.RecPayBillNo \r\n                                left join jzPmJnlRefund j on j.EntityID=602 and BillID=a.ID\r\n                                where j.ID is null and a.ShouldTollDate>='{0}' and  a.ShouldTollDate<'{1}' and a.CheckID>0 and a.IsTrans=0 {2}\r\n                                order by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            sql = string.Format(lubiaoSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);
                            break;
                        case 604:
                            var linshiSql = "select top 100  a.ID from jzTempToll a  left join jzCustomer b on b.ID=a.CustomerID \r\n                                left join jzRecPayBill c on a.billno=c.RecPayBillNo \r\n                                left join jzPmJnlRefund j on j.EntityID=604 and BillID=a.ID\r\n                                where j.ID is null and a.ShouldTollDate>='{0}' and  a.ShouldTollDate<'{1}' and a.CheckID>0 and a.IsTrans=0 {2}\r\n                                order by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            sql = string.Format(linshiSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);

                            break;
                        case 424://日记账
                            var cashSql = "select top 100  a.ID from jzCashJnl a  left join jzCustomer b on b.ID=a.CustomerID \r\n                                left join jzRecPayBill c on a.billno=c.RecPayBillNo \r\n                                left join jzPmJnlRefund j on j.EntityID=424 and BillID=a.ID\r\n                                where j.ID is null and a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and a.IsTrans=0 {2}\r\n                                order by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            sql = string.Format(cashSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);
                            break;
                        case 746://预收款
                            // Entity 746 has no IsTrans filter; CheckHasPreCancel later decides
                            // which of these IDs are sent.
                            var trPreJonSql = "select  top 100 a.ID from jzPreJnl a  left join jzCustomer b on b.ID=a.CustomerID \r\nleft join jzRecPayBill c on a.billno=c.RecPayBillNo where a.date>='{0}' and  a.date<'{1}' and a.CheckID>0  {2}\r\norder by (case when c.id is not null then 9999999999 else a.id end ) asc ";//允许重复提交
                            sql = string.Format(trPreJonSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);
                            break;
                        case 468://押金
                            // Entity 468 filters on ReceivedDate and has no jzPmJnlRefund check.
                            var trforegiftSql = "select  top 100 a.ID from jzForegift a  left join jzCustomer b on b.ID=a.CustomerID\r\nleft join jzRecPayBill c on a.billno=c.RecPayBillNo where a.ReceivedDate>='{0}' and  a.ReceivedDate<'{1}' and a.CheckID>0 and a.IsTrans=0 {2}\r\norder by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            sql = string.Format(trforegiftSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);
                            break;
                        case 2271133:
                            var trTollAmountAdjustSql = "select  top 100 b.ID from jzTollAmountAdjust b \r\nleft join jzRecPayBill c on b.billno=c.RecPayBillNo  where b.date>='{0}' and  b.date<'{1}' and b.CheckID>0 and b.IsTrans=0 {2}\r\norder by (case when c.id is not null then 9999999999 else b.id end ) asc ";
                            sql = string.Format(trTollAmountAdjustSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);
                            break;
                        case 2274393:
                            // Entity 2274393 bounds date from below and Refunddate from above.
                            var trForegiftSettleSql = "select  top 100 b.ID from jzForegiftSettle b \r\nleft join jzRecPayBill c on b.billno=c.RecPayBillNo  where b.date>='{0}' and  b.Refunddate<'{1}' and b.CheckID>0 and b.IsTrans=0 {2}\r\norder by (case when c.id is not null then 9999999999 else b.id end ) asc ";
                            sql = string.Format(trForegiftSettleSql, trTransDate, DateTime.Now.Date.AddDays(1), filterOrgIDs);
                            break;

                    }

                    // sql stays empty for an entity outside the switch.
                    if (sql != "")
                    {
                        BaseFunc.WriteLog("定时任务查询:" + sql);
                        var queryCommand = new NativeQueryCommand();
                        queryCommand.CommandText = sql;
                        // The query runs straight on the connection string, not through
                        // this.Context.
                        DataTable dt = new SqlNativeQuery().GetDataTable(objContext.ConnectionString, queryCommand);
                        if (dt.Rows.Count > 0)
                        {
                            for (int index = 0; index < dt.Rows.Count; index++)
                            {
                                trBillIDs.Add(Convert.ToInt32(dt.Rows[index]["ID"]));
                            }
                        }
                    }
                }
                if (trBillIDs.Count > 0)
                {
                    // trOrgTypeId stays 0, so OrgID 0 reaches GetSql; the report text is just
                    // written to the log.
                    var strRes = TransRecPayTransData(trId, trOrgTypeId, trBillIDs);
                    BaseFunc.WriteLog("实体EntityID:" + entityId + "的单据发送结果为：" + strRes);
                }
            }
        }

        /// <summary>
        /// 发送请求至指定URL
        /// </summary>
        /// <param name="webUrl">请求路径</param>
        /// <param name="jsondata">请求报文</param>
        /// <returns></returns>
        public RespResult SendRequest(String webUrl, String jsondata)
        {
            // Starts empty and is filled with status F when the response body is empty.
            RespResult restmp = new RespResult();
            
            XmlDocument soapXml = new XmlDocument();
            // Parsing happens before the try, so a malformed envelope throws to the caller instead
            // of becoming status F.
            soapXml.LoadXml(jsondata);

            HttpWebRequest webRequest = HttpWebRequest.Create(new Uri(webUrl)) as HttpWebRequest;
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml;charset=utf-8";
            // The value is in milliseconds: 60000000 ms is about 16.7 hours. The wait below uses
            // BeginGetResponse, which this property does not limit, so the wait is bounded by
            // this value and the request is aborted when it passes.
            webRequest.Timeout = 60000000;
            try
            {
                using (Stream rs = webRequest.GetRequestStream())
                {
                    // Save writes the parsed document, not the original string, to the request
                    // stream.
                    soapXml.Save(rs);
                    rs.Close();
                 
                    // The response is awaited through BeginGetResponse and a wait handle so the
                    // Timeout value bounds the wait.
                    IAsyncResult asyncResult = webRequest.BeginGetResponse(null, null);
                    // After a timeout the request is aborted; EndGetResponse then throws a
                    // WebException, which the catch turns into status F with its message.
                    if (!asyncResult.AsyncWaitHandle.WaitOne(webRequest.Timeout)) webRequest.Abort();
                   
                    using (WebResponse webResponse = webRequest.EndGetResponse(asyncResult))
                    using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                    {

                        String response = sr.ReadToEnd();
                        
                        if (!String.IsNullOrEmpty(response))
                        {
                            XmlDocument soapRes = new XmlDocument();
                            soapRes.XmlResolver = null;
                            soapRes.LoadXml(response);
                            // GetElementsByTagName matches the qualified name, so an unprefixed
                            // "return" element anywhere under the root is found; the first one is
                            // used.
                            XmlNodeList returnList = soapRes.DocumentElement.GetElementsByTagName("return");
                            String result = "";
                            foreach (XmlNode returnNode in returnList)
                            {
                                if (((XmlElement)returnNode).Name == "return")
                                {
                                    
                                    result = ((XmlElement)returnNode).InnerText;
                                    break;
                                }
                            }
                          
                            // The return text is JSON carrying status and message. When no return
                            // element exists, result stays empty and Json.NET gives null for empty
                            // input, so null is returned.
                            restmp = JsonConvert.DeserializeObject<RespResult>(result);

                            return restmp;
                        }
                        else
                        {
                            // An empty response body yields status F with a fixed message.
                            restmp.status = "F";
                            restmp.message = "返回值为空";
                        }
                      
                    }
                }
            }
            catch (Exception e)
            {

                // Network, HTTP and response parsing errors inside the try become status F with
                // the exception message instead of propagating.
                restmp.status = "F";
                restmp.message = e.Message;
                return restmp;
            }

            return restmp;
        }

        /// <summary>
        /// Posts a JSON string with a 60-second timeout and returns the raw response text; errors
        /// from the request propagate to the caller. ContentLength is the UTF-8 byte count, so "中"
        /// counts as 3 bytes.
        /// </summary>
        public string HttpPost(string url, string parms)
        {
            string responseString = "";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = 60000;
            request.ContentType = "application/json";
            byte[] bs = Encoding.UTF8.GetBytes(parms);
            request.ContentLength = bs.Length;
            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bs, 0, bs.Length);
                reqStream.Close();
            }
            using (StreamReader streamReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), Encoding.UTF8))
            {
                responseString = streamReader.ReadToEnd();
            }
            return responseString;
        }
        

        /// <summary>
        /// Moves the bill's workflow instance back to its first recorded node and reports the
        /// outcome in sMsg. It returns false for a null bill or a failed move, and true after a
        /// move or when no workflow records exist.
        /// </summary>
        public static bool BackWF(ObjectContext objContext, EntityObject eoBill, out string sMsg)
        {
            sMsg = "";
            if (eoBill == null)
            {
                sMsg = "单据不存在";
                return false;
            }
            int entityID = eoBill.EntityMap.EntityID;
            int BillID = Convert.ToInt32(eoBill.PrimaryKeyValue);
            // Entity 770 rows for this bill are read sorted by OrderID, so the first row is the
            // earliest and the last the latest; IsGetNoDataAccess is set before the query.
            EntityObjectFactory eoFactory = EntityObjectFactory.GetInstance(objContext, 770);
            eoFactory.IsGetNoDataAccess = true;
            FetchSpecification fetchSpecifction = new FetchSpecification(eoFactory.EntityMap);
            fetchSpecifction.AddSortProperty("OrderID", SortDirection.ASC);
            fetchSpecifction.Qualifier = new AndQualifier(new Qualifier[]{
                new ColumnQualifier("BillID",new EqualsPredicate(BillID)),
            new ColumnQualifier("EntityID", new EqualsPredicate(entityID))
            });
            EntityObjectList eol = eoFactory.Find(fetchSpecifction);
            if (eol != null && eol.Count > 0)
            {
                // The first row supplies the workflow instance; the move goes from the last row's
                // node to the first row's node.
                var sourceID = new Guid(eol[0].GetRelatedObject("WorkflowInstanceID").GetProperty("InstanceID").ToString());
                var startQualifier = eol[eol.Count - 1].GetProperty("QualifiedId").ToString();
                var destQualifier = eol[0].GetProperty("QualifiedId").ToString();
                int messageID = 0;
                // An unprocessed type-1 message for the instance replaces the start node and
                // supplies its ID; without one, messageID stays 0.
                EntityObject eoMess = EntityObjectFactory.GetInstance(objContext, 697).FindFirst("Type=1 and IsDealed=0 and SourceID={0}", new object[]{
                    sourceID
                });
                if (eoMess != null)
                {
                    messageID = (Int32)eoMess.PrimaryKeyValue;
                    startQualifier = eoMess.GetProperty("QualifiedID").ToString();
                }
                LogHelper.Write("HQLog", string.Format("由节点[{0}]打回到节点[{1}]", new object[] {
                    startQualifier, destQualifier
                }));
                // The workflow runtime is called remotely with instance, start node, target node,
                // entity ID, bill ID and message ID; the IsOk entry of the returned Hashtable must
                // hold an int for the cast below.
                var result = (System.Collections.Hashtable)objContext.GetRemoteObjectProxy("Jallevex.WorkflowRuntime.dll", "Jallevex.Workflow.Runtime.WorkflowInstance").Invoke("MoveInstanceBack", new object[]{
                        sourceID,
                        startQualifier,
                        destQualifier,
                        entityID,
                        BillID,
                        messageID
                });
                if ((int)(result["IsOk"]) == 1)
                {

                    // Single quotes in the node name are doubled before it enters the SQL text.
                    string strSql = string.Format(@"select top 1 '(打回)'+t1.Subject as Subject from jzMessages as t1 inner join jzMessages as t2 on t1.SourceID=t2.SourceID where t2.ID={0}  and t1.Type=1 and t1.IsDealed=0 and t1.QualifiedID='{1}'", messageID, destQualifier.Replace("'", "''"));
                    NativeQueryCommand queryCommand = new NativeQueryCommand();
                    queryCommand.CommandText = strSql;
                    DataTable dt = new SqlNativeQuery().GetDataTable(objContext.ConnectionString, queryCommand);
                    int iCount = dt.Rows.Count;
                    sMsg += "单据已自动打回";

                    // Logs the ID and Content of the jzMessages rows held in the context's
                    // DataSet.
                    DataTable dt1 = objContext.DataSet.Tables["jzMessages"];
                    String str = "";
                    for (int i = 0; i < dt1.Rows.Count; i++)
                    {
                        str = str + "ID:" + dt1.Rows[i]["ID"].ToString() + "Content:" + dt1.Rows[i]["Content"].ToString();
                    }
                    LogHelper.Write("HQLog", string.Format("由C[{0}]打回到D[{1}]", new object[] {
                        messageID, str
                    }));
                    return true;
                }
                else
                {
                    sMsg += "单据流程打回失败";
                    return false;
                }
            }
            else
            {
                sMsg += "未找到流程信息";
                // Missing workflow records count as success, with an explanatory message.
                return true;
            }
        }
    }
}
