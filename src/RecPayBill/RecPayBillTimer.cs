/*
 * Sends open bills to external systems through export classes named in configuration data.
 * PlayFunction resolves the account set's context and, under a lock, calls TransVoucherData. For
 * each open bill of the chosen kind, TransVoucherData builds a RecPayBill with header and body
 * field dictionaries, converting values through mapping rules. It then passes each bill to the
 * RetryTransData method of the class configured for the bill's enabled export type. On the
 * non-invoice call it finally hands the context to that configured class's AutoTransVoucherData.
 * Field definitions, mapping rules and export types are read as entity lists identified by numeric
 * entity IDs.
 */
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Framework;
using Jallevex.Runtime.BusiLogic;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Data;
using Jallevex.DAL;
using System.Reflection;
using System.Data.SqlClient;
using System.Collections.Concurrent;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    public class RecPayBillTimer : RuntimeBusiLogic, ITimerService
    {

        /// <summary>
        /// Serves only as the lock object around TransVoucherData, so calls on the same instance
        /// run one at a time.
        /// </summary>
        Hashtable ht = new Hashtable();
        /// <summary>
        /// Lock held while the configured AutoTransVoucherData method runs.
        /// </summary>
        private readonly object obj = new object();

        /// <summary>
        /// Only the first account-set ID is used; an empty list or an unknown ID throws, and
        /// transfer errors are rethrown as a plain Exception whose message carries the stack trace,
        /// so the original exception type is not kept.
        /// </summary>
        public void PlayFunction(List<int> actsetList)
        {
            if (actsetList.Count > 0)
            {
                int actSetID = actsetList[0];
                ObjectContext objContext = BaseFunc.ObjContext(actSetID.ToString());
                if (objContext == null)
                {
                    throw new Exception("没有设置正确的账套ID");
                }
                try
                {
                    lock (ht)
                    {
                        TransVoucherData(objContext);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message + ex.StackTrace);
                }
            }
            else
            {
                throw new Exception("没有配置正确的账套列表");
            }
        }

        /// <summary>
        /// 传递收付款单
        /// </summary>
        /// <param name="objContext"></param>
        public void TransVoucherData(ObjectContext objContext)
        {
            // Runs the non-invoice bill types, which also leads to the automatic transfer at the
            // end.
            TransVoucherData(objContext, false);
        }

        /// <summary>
        /// Sends the open work orders of the electronic-invoice bill types (invoice true, the
        /// invoice timer's call) or of the other types, which then go on to the automatic transfer.
        /// </summary>
        internal void TransVoucherData(ObjectContext objContext, bool invoice)
        {
            // Only bills whose State is 1 are taken.
            EntityObjectList setList = EntityObjectFactory.GetInstance(objContext, 2275327).Find(" State={0} ", 1);
            List<RecPayBill> lstData = new List<RecPayBill>();
            foreach (EntityObject entity in setList)
            {
                // Bills whose type name contains "电子发票" are sent only on the invoice timer's
                // call, the others only on this timer's.
                if (entity.GetRelatedObject("RecPayBillTypeID").GetProperty("Name").ToString().Contains("电子发票") != invoice)
                {
                    continue;
                }
                // The bill type row is looked up by ID; a bill whose type row is not found is
                // skipped.
                EntityObject entityNew = EntityObjectFactory.GetInstance(objContext, 2275326).FindFirst(" ID={0} ", entity.GetProperty("RecPayBillTypeID"));
                if (entityNew != null)
                {
                    string Type = entityNew.GetProperty("Type").ToString(); ;
                    // Header field definitions of the bill type: FieldName is the key sent out,
                    // MapField names the bill property the value comes from.
                    EntityObjectList docList = EntityObjectFactory.GetInstance(objContext, 2275330).Find(" RecPayBillTypeID={0} ", entity.GetProperty("RecPayBillTypeID"));
                    RecPayBill recPay = new RecPayBill();
                    recPay.ID = Convert.ToInt32(entity.PrimaryKeyValue);
                    recPay.RecPayBillTypeID = Convert.ToInt32(entity.GetProperty("RecPayBillTypeID"));
                    recPay.OrgID = Convert.ToInt32(entity.GetProperty("OrganizationID"));
                    recPay.Date = DateTime.Parse(entity.GetProperty("Date").ToString());
                    recPay.EntityID = Convert.ToInt32(entity.GetProperty("EntityID"));
                    Dictionary<string, BillDataEntity> dicHeaderData = new Dictionary<string, BillDataEntity>();
                    //先取出对应的导出方案头字段映射集合
                    EntityObjectList TypeSchemeList = EntityObjectFactory.GetInstance(objContext, 2275332).Find(" EntityID={0} ", recPay.EntityID);
                    // Stays 0 when no scheme of this entity has an enabled export type; the
                    // FindFirst below then looks for export type 0.
                    int SchemeTypeID = 0;
                    // The first enabled scheme in list order wins; later enabled ones are ignored.
                    foreach (EntityObject recSchemeType in TypeSchemeList)
                    {
                        if (Convert.ToBoolean(recSchemeType.GetRelatedObject("RecPayBillExportTypeID").GetProperty("IsEnable")))
                        {
                            SchemeTypeID = Convert.ToInt32(recSchemeType.GetProperty("RecPayBillExportTypeID"));
                            break;
                        }
                    }
                    EntityObject schemesTypeEntory = EntityObjectFactory.GetInstance(objContext, 2275332).FindFirst(" EntityID={0} and RecPayBillExportTypeID={1} ", recPay.EntityID, SchemeTypeID);
                    if (schemesTypeEntory == null)
                    {
                        // A bill without an enabled scheme is left out; the others go on.
                        continue;
                    }
                    // Header mapping rules of the chosen scheme: a field with one rule is
                    // converted unconditionally, a field with several is converted by whichever
                    // rules' conditions match.
                    EntityObjectList headMap = EntityObjectFactory.GetInstance(objContext, 2275353).Find(" RecPayBillSchemeID={0} ", schemesTypeEntory.PrimaryKeyValue);
                    RecPayTransData recpayTrans = new RecPayTransData();
                    // The converter is given the context before any GetMapValue call.
                    recpayTrans.Context = objContext;
                    foreach (EntityObject docHead in docList)
                    {
                        BillDataEntity data = new BillDataEntity();
                        data.Key = docHead.GetProperty("FieldName").ToString();
                        data.FieldName = docHead.GetProperty("MapField").ToString();
                        data.Value = entity.GetProperty(docHead.GetProperty("MapField").ToString());
                        //判断当前字段是否是要转换的字段，如果是，则需要进行转换，否则不需要。
                        EntityObjectList map = headMap.Find(" FieldName={0} ", docHead.GetProperty("FieldName").ToString());
                        if (map != null && map.Count > 0)
                        {
                            //一种情况是只有一个字段需要转换
                            if (map.Count == 1)
                            {
                                EntityObject maprow = map[0];
                                // GetMapValue receives the rule's DataMapTypeID, the EntityID of
                                // that map type, the raw bill value and the bill's organization.
                                data.Value = recpayTrans.GetMapValue(Convert.ToInt32(maprow.GetProperty("DataMapTypeID")), Convert.ToInt32(maprow.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), entity.GetProperty(docHead.GetProperty("MapField").ToString()), recPay.OrgID);
                            }
                            else
                            {
                                //另外一种情况是多个字段需要转换
                                foreach (EntityObject maprow in map)
                                {
                                    // The condition must begin with the field name in brackets.
                                    // Example: "[Amount]>0" gives field Amount; if Amount's
                                    // MapField is Money, the condition becomes "[Money]>0", and
                                    // for a bill with ID 5 the text evaluated is "[Money]>0 and
                                    // ID=5".
                                    string field = maprow.GetProperty("ExConditon").ToString();
                                    field = field.Substring(0, field.IndexOf(']') + 1).Replace("[", "").Replace("]", "");
                                    EntityObject fieldEntity = docList.FindFirst("FieldName={0}", field);
                                    string condition = maprow.GetProperty("ExConditon").ToString().Replace(field, fieldEntity.GetProperty("MapField").ToString());
                                    // Select runs over the table holding the bill's row, and the
                                    // ID term limits it to this bill, so a non-empty result means
                                    // the condition holds for it.
                                    DataRow[] sors = entity.Row.Table.Select(condition + " and ID=" + entity.PrimaryKeyValue);
                                    if (sors != null && sors.Length > 0)
                                    {
                                        // Each matching rule overwrites data.Value, so when
                                        // several match, the last one in list order wins; with no
                                        // match the raw value set above stays.
                                        data.Value = recpayTrans.GetMapValue(Convert.ToInt32(maprow.GetProperty("DataMapTypeID")), Convert.ToInt32(maprow.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), entity.GetProperty(docHead.GetProperty("MapField").ToString()), recPay.OrgID);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //如果不需要进行转换，则直接复制对应的值作为传送值
                            data.Value = entity.GetProperty(docHead.GetProperty("MapField").ToString());
                        }
                        // Keyed by FieldName; a later definition with the same name replaces an
                        // earlier one.
                        dicHeaderData[docHead.GetProperty("FieldName").ToString()] = data;
                    }



                    // The bill is looked up in the source voucher entity by its RecPayBillNo. If
                    // none is found, the "billno", "id" and "organizationid" keys are not added,
                    // and the log line after sending gives an empty bill number.
                    EntityObject voucherEntity = EntityObjectFactory.GetInstance(objContext, recPay.EntityID).FindFirst(" BillNO={0} ", entity.GetProperty("RecPayBillNo"));
                    if (voucherEntity != null)
                    {
                        BillDataEntity data = new BillDataEntity();
                        // These three lower-case keys are set after the mapped fields and replace
                        // any mapped field with the same key; billno and id come from the source
                        // voucher, organizationid from the bill itself.
                        data.Key = "billno".ToLower();
                        data.FieldName = "billno".ToLower();
                        data.Value = voucherEntity.GetProperty("billno");
                        dicHeaderData["billno".ToLower()] = data;
                        data = new BillDataEntity();
                        data.Key = "id".ToLower();
                        data.FieldName = "id".ToLower();
                        data.Value = voucherEntity.GetProperty("id");
                        dicHeaderData["id".ToLower()] = data;

                        data = new BillDataEntity();
                        data.Key = "OrganizationID".ToLower();
                        data.FieldName = "OrganizationID".ToLower();
                        data.Value = recPay.OrgID;
                        dicHeaderData["OrganizationID".ToLower()] = data;
                    }
                    recPay.HeaderData = dicHeaderData;

                    List<RecPayBillBody> lstBody = new List<RecPayBillBody>();
                    // Body rows of this bill and the body field definitions of its type; each body
                    // row becomes one RecPayBillBody built the same way as the header.
                    EntityObjectList entityBody = EntityObjectFactory.GetInstance(objContext, 2275328).Find(" RecPayBillID={0} ", entity.PrimaryKeyValue);
                    EntityObjectList docBodyList = EntityObjectFactory.GetInstance(objContext, 2275331).Find(" RecPayBillTypeID={0} ", entity.GetProperty("RecPayBillTypeID"));
                    foreach (EntityObject entityb in entityBody)
                    {
                        Dictionary<string, BillDataEntity> dicBodyData = new Dictionary<string, BillDataEntity>();
                        RecPayBillBody recPayBody = new RecPayBillBody();

                        //表体字段实体
                        EntityObjectList teambodypMap = EntityObjectFactory.GetInstance(objContext, 2275354).Find(" RecPayBillSchemeID={0} ", schemesTypeEntory.PrimaryKeyValue);
                        foreach (EntityObject b in docBodyList)
                        {
                            BillDataEntity data = new BillDataEntity();
                            data.Key = b.GetProperty("FieldName").ToString();
                            data.FieldName = b.GetProperty("MapField").ToString();
                            data.Value = entityb.GetProperty(b.GetProperty("MapField").ToString());

                            EntityObjectList map = teambodypMap.Find(" FieldName={0} ", b.GetProperty("FieldName").ToString());
                            if (map != null && map.Count > 0)
                            {

                                if (map.Count == 1)
                                {
                                    EntityObject maprow = map[0];
                                    data.Value = recpayTrans.GetMapValue(Convert.ToInt32(maprow.GetProperty("DataMapTypeID")), Convert.ToInt32(maprow.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), entityb.GetProperty(b.GetProperty("MapField").ToString()), recPay.OrgID);
                                }
                                else
                                {
                                    //另外一种情况是多个字段需要转换
                                    foreach (EntityObject maprow in map)
                                    {
                                        // Same bracketed-field parsing as for the header, resolved
                                        // against the body field definitions and checked on the
                                        // body row's own table.
                                        string field = maprow.GetProperty("ExCondition").ToString();
                                        field = field.Substring(0, field.IndexOf(']') + 1).Replace("[", "").Replace("]", "");
                                        EntityObject fieldEntity = docBodyList.FindFirst("FieldName={0}", field);
                                        string condition = maprow.GetProperty("ExCondition").ToString().Replace(field, fieldEntity.GetProperty("MapField").ToString());
                                        DataRow[] sors = entityb.Row.Table.Select(condition + " and ID=" + entityb.PrimaryKeyValue);
                                        if (sors != null && sors.Length > 0)
                                        {
                                            data.Value = recpayTrans.GetMapValue(Convert.ToInt32(maprow.GetProperty("DataMapTypeID")), Convert.ToInt32(maprow.GetRelatedObject("DataMapTypeID").GetProperty("EntityID")), entityb.GetProperty(b.GetProperty("MapField").ToString()), recPay.OrgID);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                data.Value = entityb.GetProperty(b.GetProperty("MapField").ToString());
                            }
                            // Keyed by FieldName, so a later body definition with the same name
                            // replaces an earlier one.
                            dicBodyData[b.GetProperty("FieldName").ToString()] = data;
                        }
                        recPayBody.BodyData = dicBodyData;
                        lstBody.Add(recPayBody);
                    }
                    recPay.LstBodyData = lstBody;
                    lstData.Add(recPay);
                }
            }
            // Bills are sent only after all have been built, so an exception while building ends
            // the run before any bill is sent.
            foreach (RecPayBill bill in lstData)
            {
                // The scheme is chosen again by the same first-enabled rule as in the first pass.
                EntityObjectList TypeSchemeList = EntityObjectFactory.GetInstance(objContext, 2275332).Find(" EntityID={0} ", bill.EntityID);
                int SchemeTypeID = 0;
                foreach (EntityObject recSchemeType in TypeSchemeList)
                {
                    if (Convert.ToBoolean(recSchemeType.GetRelatedObject("RecPayBillExportTypeID").GetProperty("IsEnable")))
                    {
                        SchemeTypeID = Convert.ToInt32(recSchemeType.GetProperty("RecPayBillExportTypeID"));
                        break;
                    }
                }
                EntityObject schemesTypeEntory = EntityObjectFactory.GetInstance(objContext, 2275332).FindFirst(" EntityID={0} and RecPayBillExportTypeID={1} ", bill.EntityID, SchemeTypeID);
                if (schemesTypeEntory == null)
                {
                    // This return ends the whole method, so the remaining bills and the automatic
                    // transfer are skipped.
                    return;
                }
                // The export type row names the assembly and class to call; the file name is
                // lower-cased and ".dll" removed before Assembly.Load, so "Export.Bank.DLL" loads
                // "export.bank".
                EntityObject srvPath = EntityObjectFactory.GetInstance(objContext, 2275340).FindFirst(" ID={0} ", schemesTypeEntory.GetProperty("RecPayBillExportTypeID"));
                Assembly assembly = Assembly.Load(srvPath.GetProperty("ServerDLLName").ToString().ToLower().Replace(".dll", ""));
                object obd = assembly.CreateInstance(srvPath.GetProperty("ServerClassName").ToString());
                // RetryTransData must be a public method taking the context and the bill and
                // returning a string; an exception inside it reaches PlayFunction wrapped in a
                // TargetInvocationException.
                MethodInfo method = assembly.GetType(srvPath.GetProperty("ServerClassName").ToString()).GetMethod("RetryTransData");
                object[] parameters1 = new object[] { objContext, bill };
                string rel = (string)(method.Invoke(obd, parameters1));
                // The logged bill number uses the billno key only when the voucher lookup added
                // it.
                BaseFunc.WriteLog("实体EntityID:" + bill.EntityID + "，原单号为" + (bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value : "") + "的单据发送结果为：" + rel);
            }
            // The invoice call stops after sending; only this timer's own call goes on to the
            // automatic transfer.
            if (!invoice)
            {
                AutoTransVoucherData(objContext);
            }
        }

        /// <summary>
        /// 自动单据的发送实现
        /// </summary>
        /// <param name="objContext"></param>
        private void AutoTransVoucherData(ObjectContext objContext)
        {
            // Looks across the schemes of every entity and takes the first whose export type is
            // enabled; SchemeTypeID stays 0 when none is.
            EntityObjectList recTypeSchemeList = EntityObjectFactory.GetInstance(objContext, 2275332).FindAllObjects();
            int SchemeTypeID = 0;
            foreach (EntityObject recSchemeType in recTypeSchemeList)
            {
                if (Convert.ToBoolean(recSchemeType.GetRelatedObject("RecPayBillExportTypeID").GetProperty("IsEnable")))
                {
                    SchemeTypeID = Convert.ToInt32(recSchemeType.GetProperty("RecPayBillExportTypeID"));
                    break;
                }
            }
            // Any scheme row with that export type serves; it is used only to reach the export
            // type's assembly and class.
            EntityObject AutoRecTypeSchemeEntry = EntityObjectFactory.GetInstance(objContext, 2275332).FindFirst("  RecPayBillExportTypeID={0} ", SchemeTypeID);
            if (AutoRecTypeSchemeEntry == null)
            {
                return;
            }
            // The lock is held per instance, so only calls on the same timer object wait for each
            // other here.
            lock (obj)
            {
                EntityObject srvPath = EntityObjectFactory.GetInstance(objContext, 2275340).FindFirst(" ID={0} ", AutoRecTypeSchemeEntry.GetProperty("RecPayBillExportTypeID"));
                Assembly assembly = Assembly.Load(srvPath.GetProperty("ServerDLLName").ToString().ToLower().Replace(".dll", ""));
                object obd = assembly.CreateInstance(srvPath.GetProperty("ServerClassName").ToString());
                // AutoTransVoucherData must be public and take the context alone; its return value
                // is ignored.
                MethodInfo method = assembly.GetType(srvPath.GetProperty("ServerClassName").ToString()).GetMethod("AutoTransVoucherData");
                object[] parameters1 = new object[] { objContext };
                method.Invoke(obd, parameters1);
            }
       
        }

        /// <summary>
        /// 新系统记录日志到指定的日志表中
        /// </summary>
        /// <param name="result"></param>
        protected void WriteLog(Dictionary<string, object> result)
        {
            // Builds one text block from the LogInfo entry and from the values of an Exception
            // entry that is a list of string pairs; the pair keys are not written, and an
            // Exception entry of any other type is skipped.
            StringBuilder log = new StringBuilder();

            if (result.ContainsKey("LogInfo"))
            {
                log.Append(result["LogInfo"] + "\r\n");
            }
            if (result.ContainsKey("Exception"))
            {
                List<KeyValuePair<string, string>> lstError = result["Exception"] as List<KeyValuePair<string, string>>;
                if (lstError != null && lstError.Count > 0)
                {
                    foreach (KeyValuePair<string, string> kvp in lstError)
                    {
                        log.Append(kvp.Value + "\r\n");
                    }
                }
            }
            BaseFunc.WriteLog(log.ToString());
        }
    }
}
