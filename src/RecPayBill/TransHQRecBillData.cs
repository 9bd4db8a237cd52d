/*
 * Sends receipt and payment bills to a remote HTTP endpoint as JSON and records what happened to
 * each one. TransRecPayTransData loads a scheme's bills through RecPayTransData and takes the
 * receipt branch when the bill type text contains "收款". For each bill it builds a payload with
 * GetTransJson and posts it with HttpPost. It then writes a SendMoneyBillLog row, sets isTrans on
 * the source bill and updates State and TransStatus on the matching Message row. RetryTransData
 * repeats that cycle for one bill, and AutoTransVoucherData picks up to 100 unsent, checked bills
 * for each port-1 scheme and passes their IDs to TransRecPayTransData. BackWF is a separate static
 * helper that moves a bill's workflow instance back to its earliest flow node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.Runtime;
using System.Collections;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Jallevex.Runtime.BusiLogic;
using System.Net;
using System.IO;
using Jallevex.ExtendPort.Data.RecPayBill.HQReceiveBill;
using Jallevex.ExtendPort.Data.RecPayBill.HQPayBill;
using System.Reflection;
using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// NFS工单流转
    /// </summary>
    public class TransHQRecBillData : RuntimeBusiLogic, ITransRecBillData
    {
        #region ITransRecBillData 成员

        /// <summary>
        /// Returns either one error string or a newline-joined log with one line per processed
        /// bill. The config error text, if any, comes first. Each bill is posted inside its own
        /// inner try, so a failed post is logged and the loop goes on to the next bill. An
        /// exception outside that inner try ends the whole call through the outer catch, and the
        /// message then starts with "传送失败:". Examples are a missing config key, a missing header
        /// "id" or a bad amount string.
        /// </summary>
        public string TransRecPayTransData(int SchemeID, int OrgID, List<int> LstBills)
        {
            try
            {
                // An empty ID list returns before any query. The list of loaded bills can still
                // come back empty, and that case is checked after the loops.
                if (LstBills.Count == 0)
                {
                    return "无有效的可传送单据！";
                }

                RecPayTransData trans = new RecPayTransData();
                trans.Context = this.Context;
                // RecPayTransData fills BillType while it loads the bills, so BillType is read
                // only after this call.
                List<RecPayBill> lstBillss = trans.GetRecPayTransData(SchemeID, OrgID, LstBills);
                RecPayBillType type = trans.BillType;

                // These two lists are reused for every bill and cleared before each use, so each
                // status query matches only the current bill. The first holds the source bill's
                // header id and the second holds RecPayBill.ID, which is looked up in the Message
                // entity.
                ArrayList lstMsgIDs = new ArrayList();
                ArrayList lstWfMsgIDs = new ArrayList();
                string url = "";
                string sent = "";
                string res = "";
                string s_IgnoreWeb = "";
                StringBuilder strLogMsg = new StringBuilder();

                Dictionary<string, string> dictConfig = new Dictionary<string, string>();

                // The scheme row supplies the export port ID. If the scheme is not found, portID
                // stays 0 and the config is loaded for port 0.
                EntityObject eoScheme = EntityObjectFactory.GetInstance(this.Context, EntityID.RecPayBillScheme).FindFirst(" ID={0} ", SchemeID);
                int portID = 0;
                if (eoScheme != null)
                {
                    portID = Convert.ToInt32(eoScheme.GetProperty("RecPayBillExportTypeID"));
                }
                // res receives InitPortConfig's error text and is logged before any bill. Weburl,
                // ReceiveUrl and PayUrl are later read with the indexer, so a missing key throws
                // KeyNotFoundException and the outer catch returns it.
                dictConfig = trans.InitPortConfig(portID, ref res);

                strLogMsg.AppendLine(res);

                // Any type text that does not contain "收款" falls through to the payment branch.
                if (type.Type.Contains("收款"))
                {
                    foreach (RecPayBill Bills in lstBillss)
                    {
                        //判定传送数据是否为空，若为空则回写为已传送状态
                        if (Bills.LstBodyData.Count == 0 && Bills.EntityID == EntityID.CashJnl)
                        {
                            // A cash journal bill with no body rows is not posted. It is marked
                            // isTrans=1 and saved at once, so the automatic query will not select
                            // it again. If the header has no "id", FindFirst searches for ID 0.
                            strLogMsg.AppendLine("实体ID：" + Bills.EntityID + "，单号为" + (Bills.HeaderData.ContainsKey("billno") ? Bills.HeaderData["billno"].Value.ToString() : "") + "的不参加传送,自动设置为已传送状态");
                            EntityObjectFactory.GetInstance(this.Context, Bills.EntityID).FindFirst("ID={0}", Bills.HeaderData.ContainsKey("id") ? Convert.ToInt32(Bills.HeaderData["id"].Value.ToString()) : 0).SetProperty("isTrans", 1);
                            this.Context.SaveChanges();
                            continue;
                        }
                        else
                        {
                            // A PreJnl bill with no body rows is skipped and marked as sent only
                            // when F_SKJE is absent or zero. With a nonzero amount it goes on, and
                            // GetTransJson builds a single item from the header.
                            if (Bills.LstBodyData.Count == 0 && Bills.EntityID == EntityID.PreJnl)
                            {
                                //预收金额=0不传送
                                if ((Bills.HeaderData.ContainsKey("F_SKJE") ? Convert.ToDecimal(Bills.HeaderData["F_SKJE"].Value) : 0) == 0)
                                {
                                    strLogMsg.AppendLine("实体ID：" + Bills.EntityID + "，单号为" + (Bills.HeaderData.ContainsKey("billno") ? Bills.HeaderData["billno"].Value.ToString() : "") + "的不参加传送,自动设置为已传送状态");
                                    EntityObjectFactory.GetInstance(this.Context, Bills.EntityID).FindFirst("ID={0}", Bills.HeaderData.ContainsKey("id") ? Convert.ToInt32(Bills.HeaderData["id"].Value.ToString()) : 0).SetProperty("isTrans", 1);
                                    this.Context.SaveChanges();
                                    continue;
                                }
                            }
                            //金额检测
                            #region 先判断金额是否不一致
                            bool IsMoneyNotEq = false; 
                            List<int> lstPK = new List<int>();
                            // This reads "id" without a ContainsKey check, so a header without it
                            // throws here and the whole call ends through the outer catch.
                            lstPK.Add(Convert.ToInt32(Bills.HeaderData["id"].Value.ToString()));
                            EntityObject eoScheme1 = EntityObjectFactory.GetInstance(this.Context, EntityID.RecPayBillScheme).FindObject(SchemeID);
                            NativeQueryCommand com = new NativeQueryCommand();

                            List<NativeQueryCommand> coms = new List<NativeQueryCommand>();
                            // The scheme's MainSql is run again, limited to this one bill's key,
                            // to get the amount as it stands in the database now.
                            com.CommandText = trans.GetSql(eoScheme1.GetProperty("MainSql").ToString(), OrgID, lstPK);
                            com.DataTableName = "Header";
                            coms.Add(com);

                            DataTable dt = this.Context.GetDataSetFromDataStore(coms).Tables["Header"];
                            //如果查询事实的总金额与传送的总金额不一致，则不传送
                            if (dt.Rows.Count > 0 && Convert.ToDecimal(dt.Rows[0]["F_SKJE"].ToString()) != Convert.ToDecimal(Bills.HeaderData["F_SKJE"].Value))
                            {
                                // Example: the database returns F_SKJE 100.00 and the loaded
                                // header holds 90.00. The flag is set, and the bill is not posted,
                                // logged or marked, and adds no line to the result. It stays
                                // unsent for a later run. An empty query result leaves the flag
                                // false.
                                IsMoneyNotEq = true;
                            }
                            #endregion
                            if (!IsMoneyNotEq)
                            {
                                // GetTransJson looks up the scheme again by the bill's type and
                                // entity and reloads the port config, so the header defaults in
                                // the payload come from that lookup.
                                sent = GetTransJson(type.Type, Bills, trans);

                                // The URL is a plain concatenation of the two config values, and
                                // no separator is added between them.
                                url = dictConfig["Weburl"] + dictConfig["ReceiveUrl"];

                                bool sendSuccess = false;
                                bool isException = false;

                                string s_res = "";

                                // A failure in the post, in JSON parsing or in reading E_CODE or
                                // E_MSG sets isException. res then holds the exception message
                                // plus whatever raw response was received.
                                try
                                {
                                    s_res = HttpPost(url, sent);

                                    JObject jobject = JObject.Parse(s_res);

                                    // The comparison is upper-cased, so "s" and "S" both count as
                                    // success. Any other code takes the else branch, whose
                                    // FindFirst result is not used.
                                    if (jobject["E_CODE"].ToObject<string>().ToUpper() == "S")
                                    {
                                        sendSuccess = true;
                                    }
                                    else
                                    {
                                        int PKValue = Bills.HeaderData.ContainsKey("id") ? Convert.ToInt32(Bills.HeaderData["id"].Value.ToString()) : 0;
                                        EntityObjectFactory.GetInstance(this.Context, Bills.EntityID).FindFirst("ID={0}", PKValue);
                                    }
                                    // res takes E_MSG for both accepted and rejected replies, so
                                    // the log line and TransStatus carry the remote message.
                                    res = jobject["E_MSG"].ToObject<string>();
                                }
                                catch (Exception ex)
                                {
                                    isException = true;
                                    res = ex.Message + ";response:" + s_res;
                                }
                                finally
                                {
                                    // Because this runs in finally, every attempted post writes
                                    // exactly one log row. The row holds the request JSON, the raw
                                    // response, res, and the bill's organization and number. It is
                                    // saved before the status updates.
                                    EntityObject eoLog = EntityObjectFactory.GetInstance(this.Context, EntityID.SendMoneyBillLog).CreateObject();
                                    eoLog.SetProperty("OrganizationID", Bills.HeaderData.ContainsKey("organizationid") ? Bills.HeaderData["organizationid"].Value.ToString() : "");
                                    eoLog.SetProperty("BillNo", Bills.HeaderData.ContainsKey("billno") ? Bills.HeaderData["billno"].Value.ToString() : "");
                                    eoLog.SetProperty("SendDateTime", DateTime.Now);
                                    eoLog.SetProperty("EntityID", Bills.EntityID);
                                    eoLog.SetProperty("RecPayBillTypeID", Bills.RecPayBillTypeID);
                                    eoLog.SetProperty("SendConetent", sent);
                                    eoLog.SetProperty("ResCentent", s_res);
                                    eoLog.SetProperty("FailMsg", res);
                                    this.Context.SaveChanges();

                                    // Inside this loop the count is at least one. The lists are
                                    // cleared and then refilled with only the current bill's IDs.
                                    if (lstBillss.Count > 0)
                                    {
                                        lstMsgIDs.Clear();
                                        lstWfMsgIDs.Clear();

                                        lstMsgIDs.Add(Bills.HeaderData.ContainsKey("id") ? Convert.ToInt32(Bills.HeaderData["id"].Value.ToString()) : 0);
                                        lstWfMsgIDs.Add(Bills.ID);

                                        // The factory is built for the first loaded bill's
                                        // EntityID, so this bill's row is found only when its
                                        // entity matches that one.
                                        EntityObjectFactory msgfac = EntityObjectFactory.GetInstance(this.Context, lstBillss[0].EntityID);
                                        msgfac.IsGetView = true;
                                        InValuesQualifier msgqfier = new InValuesQualifier("ID", lstMsgIDs);
                                        FetchSpecification msgfs = new FetchSpecification(msgfac.EntityMap);
                                        msgfs.Qualifier = msgqfier;

                                        EntityObjectList msglist = msgfac.Find(msgfs);

                                        if (msglist != null && msglist.Count > 0)
                                        {
                                            foreach (EntityObject eomsg in msglist)
                                            {
                                                // isTrans becomes 1 on success or on an exception,
                                                // but not when the remote side answers with a code
                                                // other than "S". A rejected bill therefore stays
                                                // eligible for the next automatic run.
                                                if (sendSuccess || isException)
                                                {
                                                    eomsg.SetProperty("isTrans", 1);
                                                }
                                            }
                                            this.Context.SaveChanges();
                                        }

                                        EntityObjectFactory facc = EntityObjectFactory.GetInstance(this.Context, SMSWECHAT.EntityID.Message);
                                        InValuesQualifier qfierr = new InValuesQualifier("ID", lstWfMsgIDs);
                                        FetchSpecification fss = new FetchSpecification(facc.EntityMap);
                                        fss.Qualifier = qfierr;

                                        EntityObjectList msgs = facc.Find(fss);
                                        if (msgs != null && msgs.Count > 0)
                                        {
                                            foreach (EntityObject eomsg in msgs)
                                            {
                                                // State is first set to 2 on success or 3 otherwise.
                                                // An exception then overrides it to 1. For example,
                                                // a timeout leaves sendSuccess false, so State is
                                                // set to 3 and then replaced by 1.
                                                if (sendSuccess)
                                                {
                                                    eomsg.SetProperty("State", 2);
                                                }
                                                else
                                                {
                                                    eomsg.SetProperty("State", 3);
                                                }
                                                if (isException)
                                                {
                                                    eomsg.SetProperty("State", 1);
                                                }
                                                // TransStatus receives the same res text that was
                                                // written to FailMsg in the log row.
                                                eomsg.SetProperty("TransStatus", res);
                                            }
                                            this.Context.SaveChanges();
                                        }
                                    }
                                }
                                //成功或失败都传递
                                strLogMsg.AppendLine(res);
                            }
                        }
                    }
                }
                else
                {
                    // The payment branch has no empty-body skip and no amount re-check before
                    // posting.
                    foreach (RecPayBill Bills in lstBillss)
                    {
                        // For entity 965, the code looks for a row in entity 2274402 whose
                        // ForgiftRefundID equals this bill's id. If that row has a related
                        // ForegiftSettleID object, the method returns this message at once. Bills
                        // already posted earlier in the loop stay posted and logged, and the later
                        // bills are not processed.
                        if (Bills.EntityID == 965)
                        {
                            string forgidrefundID = Bills.HeaderData.ContainsKey("id") ? Bills.HeaderData["id"].Value.ToString() : "";

                            EntityObject eoTemp = EntityObjectFactory.GetInstance(this.Context, 2274402).FindFirst(" ForgiftRefundID={0} ", forgidrefundID);
                            if (eoTemp != null)
                            {
                                EntityObject ordersettle = eoTemp.GetRelatedObject("ForegiftSettleID");
                                if (ordersettle != null)
                                {
                                    return "该单据" + (Bills.HeaderData.ContainsKey("billno") ? Bills.HeaderData["billno"].Value.ToString() : "") + "由保证金结算单" + ordersettle.GetProperty("billno") + "生成，不允许做付款工单传送！";
                                }
                            }
                        }

                        // The payload is built outside the inner try, so a conversion error during
                        // building ends the whole call.
                        sent = GetTransJson(type.Type, Bills, trans);

                        url = dictConfig["Weburl"] + dictConfig["PayUrl"];
                        // The prefix is reset for each bill, so an earlier rejection does not mark
                        // a later success.
                        s_IgnoreWeb = "";
                        bool sendSuccess = false;
                        bool isException = false;
                        string s_res = "";
                        try
                        {
                            s_res = HttpPost(url, sent);

                            JObject jobject = JObject.Parse(s_res);
                            if (jobject["E_CODE"].ToObject<string>().ToUpper() == "S")
                            {
                                sendSuccess = true;
                            }
                            else
                            {
                                int PKValue = Bills.HeaderData.ContainsKey("id") ? Convert.ToInt32(Bills.HeaderData["id"].Value.ToString()) : 0;
                                EntityObjectFactory.GetInstance(this.Context, Bills.EntityID).FindFirst("ID={0}", PKValue);

                                // A rejected reply gets the "Error_Msg" prefix. For example, E_MSG
                                // "no account" becomes res "Error_Msgno account", and that text
                                // goes to the log, FailMsg and TransStatus.
                                s_IgnoreWeb = "Error_Msg";
                            }
                            res = s_IgnoreWeb + jobject["E_MSG"].ToObject<string>();
                        }
                        catch (Exception ex)
                        {
                            // Same as the receipt branch: the exception text plus the raw response
                            // text, which is empty if the post itself failed.
                            isException = true;
                            res = ex.Message + ";response:" + s_res;
                        }
                        finally
                        {
                            // Written in finally, so every payment post attempt leaves one
                            // SendMoneyBillLog row whatever the outcome.
                            EntityObject eoLog = EntityObjectFactory.GetInstance(this.Context, EntityID.SendMoneyBillLog).CreateObject();
                            eoLog.SetProperty("OrganizationID", Bills.HeaderData.ContainsKey("organizationid") ? Bills.HeaderData["organizationid"].Value.ToString() : "");
                            eoLog.SetProperty("BillNo", Bills.HeaderData.ContainsKey("billno") ? Bills.HeaderData["billno"].Value.ToString() : "");
                            eoLog.SetProperty("SendDateTime", DateTime.Now);
                            eoLog.SetProperty("EntityID", Bills.EntityID);
                            eoLog.SetProperty("RecPayBillTypeID", Bills.RecPayBillTypeID);
                            eoLog.SetProperty("SendConetent", sent);
                            eoLog.SetProperty("ResCentent", s_res);
                            eoLog.SetProperty("FailMsg", res);
                            this.Context.SaveChanges();

                            // The status updates mirror the receipt branch: isTrans on success or
                            // exception, and State 2 or 3, overridden by 1 on an exception.
                            if (lstBillss.Count > 0)
                            {
                                lstMsgIDs.Clear();
                                lstWfMsgIDs.Clear();

                                lstMsgIDs.Add(Bills.HeaderData.ContainsKey("id") ? Convert.ToInt32(Bills.HeaderData["id"].Value.ToString()) : 0);
                                lstWfMsgIDs.Add(Bills.ID);

                                EntityObjectFactory msgfac = EntityObjectFactory.GetInstance(this.Context, lstBillss[0].EntityID);
                                msgfac.IsGetView = true;
                                InValuesQualifier msgqfier = new InValuesQualifier("ID", lstMsgIDs);
                                FetchSpecification msgfs = new FetchSpecification(msgfac.EntityMap);
                                msgfs.Qualifier = msgqfier;

                                EntityObjectList msglist = msgfac.Find(msgfs);

                                if (msglist != null && msglist.Count > 0)
                                {
                                    foreach (EntityObject eomsg in msglist)
                                    {
                                        if (sendSuccess || isException)
                                        {
                                            eomsg.SetProperty("isTrans", 1);
                                        }
                                    }
                                    this.Context.SaveChanges();
                                }

                                EntityObjectFactory facc = EntityObjectFactory.GetInstance(this.Context, SMSWECHAT.EntityID.Message);
                                InValuesQualifier qfierr = new InValuesQualifier("ID", lstWfMsgIDs);
                                FetchSpecification fss = new FetchSpecification(facc.EntityMap);
                                fss.Qualifier = qfierr;

                                EntityObjectList msgs = facc.Find(fss);
                                if (msgs != null && msgs.Count > 0)
                                {
                                    foreach (EntityObject eomsg in msgs)
                                    {
                                        if (sendSuccess)
                                        {
                                            eomsg.SetProperty("State", 2);
                                        }
                                        else
                                        {
                                            eomsg.SetProperty("State", 3);
                                        }
                                        if (isException)
                                        {
                                            eomsg.SetProperty("State", 1);
                                        }
                                        eomsg.SetProperty("TransStatus", res);
                                    }
                                    this.Context.SaveChanges();
                                }
                            }
                        }
                        //成功或失败都传递
                        strLogMsg.AppendLine(res);
                    }
                }

                // When no bills were loaded, neither loop ran. This fixed message then replaces
                // the log, including any config error text.
                if (lstBillss.Count <= 0)
                {
                    return "需要传送的有效单据记录为0，请检查选择的单据是否未审核或已传送过！";
                }

                return strLogMsg.ToString();
            }
            catch (Exception ex)
            {
                // This catches any failure outside the per-bill inner try blocks, including
                // KeyNotFoundException for a missing URL key.
                return "传送失败:" + ex.Message;
            }
        }

        /// <summary>
        /// Builds the JSON payload for one bill: a HEAD block from port config, a header block
        /// copied field by field from HeaderData, and an item list from LstBodyData. The port
        /// config comes from the scheme matching this bill's type and entity, not from the scheme
        /// ID the caller used. Missing fields become "" or 0, but a present field that cannot be
        /// converted to decimal throws out of this method.
        /// </summary>
        public string GetTransJson(string billType, RecPayBill bill, RecPayTransData trans) 
        {
            Dictionary<string, string> dictConfig = new Dictionary<string, string>();

            // If no scheme matches, portID stays 0, and any missing HEAD key falls back to the
            // literal defaults below.
            EntityObject eoScheme = EntityObjectFactory.GetInstance(this.Context, EntityID.RecPayBillScheme).FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", bill.RecPayBillTypeID, bill.EntityID);
            int portID = 0;
            if (eoScheme != null)
            {
                portID = Convert.ToInt32(eoScheme.GetProperty("RecPayBillExportTypeID"));
            }

            string error="";
            // The config error text is read here but not used in this method.
            dictConfig = trans.InitPortConfig(portID,ref error);

            string JsonStr = "";

            // The same "收款" substring test as the callers picks the receipt payload shape.
            if (billType.Contains("收款"))
            {
                #region 收款客户端
                HQReceiveBill.HQReceiveBill HQ_Bill = new HQReceiveBill.HQReceiveBill();
                HQReceiveBill.HEAD HEAD = new HQReceiveBill.HEAD();
                // Each HEAD field uses the config value when its key exists and the literal
                // default otherwise.
                HEAD.SYS_SENDER = dictConfig.ContainsKey("SYS_SENDER") ? dictConfig["SYS_SENDER"] : "示例系统";
                HEAD.SYS_RECIEVER = dictConfig.ContainsKey("SYS_RECIEVER") ? dictConfig["SYS_RECIEVER"] : "NFS_JT";
                HEAD.INTERFACELD = dictConfig.ContainsKey("INTERFACEID") ? dictConfig["INTERFACEID"] : "JZ-SC";
                // The message ID is a 14-digit yyyyMMddHHmmss timestamp followed by the bill
                // number, or the bare timestamp when billno is missing.
                HEAD.MESSAGELD = DateTime.Now.ToString("yyyyMMddHHmmss") + (bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                HEAD.SENDDATE = DateTime.Now.Date.ToString("yyyyMMdd");
                HEAD.SENDTIME = DateTime.Now.ToString("HHmmss");
                HEAD.SYS_ROUTER = dictConfig.ContainsKey("SYS_ROUTER") ? dictConfig["SYS_ROUTER"] : "SAP_PREPAYMOD";
                HEAD.SERVICETONTENT = dictConfig.ContainsKey("SERVICETONTENT") ? dictConfig["SERVICETONTENT"] : "";
                HQ_Bill.HEAD = HEAD;

                ERP_JS_TYSKD_HEAD HQ_Head = new ERP_JS_TYSKD_HEAD();
                HQ_Head.F_ID = bill.HeaderData.ContainsKey("F_ID") ? bill.HeaderData["F_ID"].Value.ToString() : "";
                HQ_Head.F_DJLXBH = bill.HeaderData.ContainsKey("F_DJLXBH") ? bill.HeaderData["F_DJLXBH"].Value.ToString() : "";
                HQ_Head.F_DJLXMC = bill.HeaderData.ContainsKey("F_DJLXMC") ? bill.HeaderData["F_DJLXMC"].Value.ToString() : "";
                HQ_Head.F_DWBH = bill.HeaderData.ContainsKey("F_DWBH") ? bill.HeaderData["F_DWBH"].Value.ToString() : "";
                HQ_Head.F_BMBH = bill.HeaderData.ContainsKey("F_BMBH") ? bill.HeaderData["F_BMBH"].Value.ToString() : "";
                HQ_Head.F_ZDSJ = bill.HeaderData.ContainsKey("F_ZDSJ") ? bill.HeaderData["F_ZDSJ"].Value.ToString() : "";
                HQ_Head.F_ZDR = bill.HeaderData.ContainsKey("F_ZDR") ? bill.HeaderData["F_ZDR"].Value.ToString() : "";
                // F_SKJE is set only when it is present and non-empty. Otherwise the header
                // property keeps its default, and that default also feeds the synthesized PreJnl
                // item below.
                if (bill.HeaderData.ContainsKey("F_SKJE") && bill.HeaderData["F_SKJE"].Value.ToString() != "")
                {
                    HQ_Head.F_SKJE = bill.HeaderData.ContainsKey("F_SKJE") ? Convert.ToDecimal(bill.HeaderData["F_SKJE"].Value) : 0;
                }
                HQ_Head.F_CURR = bill.HeaderData.ContainsKey("F_CURR") ? bill.HeaderData["F_CURR"].Value.ToString() : "";
                // Unlike F_SKJE, this has no empty-string guard. An empty F_SXF value makes
                // Convert.ToDecimal throw a FormatException out of this method.
                HQ_Head.F_SXF = bill.HeaderData.ContainsKey("F_SXF") ? Convert.ToDecimal(bill.HeaderData["F_SXF"].Value) : 0;
                HQ_Head.F_SKRQ = bill.HeaderData.ContainsKey("F_SKRQ") ? bill.HeaderData["F_SKRQ"].Value.ToString() : "";
                HQ_Head.F_FJZS = bill.HeaderData.ContainsKey("F_FJZS") ? bill.HeaderData["F_FJZS"].Value.ToString() : "";
                HQ_Head.F_CX = bill.HeaderData.ContainsKey("F_CX") ? bill.HeaderData["F_CX"].Value.ToString() : "";
                HQ_Head.F_YDJBH = bill.HeaderData.ContainsKey("F_YDJBH") ? bill.HeaderData["F_YDJBH"].Value.ToString() : "";
                HQ_Head.F_YPZBH = bill.HeaderData.ContainsKey("F_YPZBH") ? bill.HeaderData["F_YPZBH"].Value.ToString() : "";
                HQ_Head.F_LSBH = bill.HeaderData.ContainsKey("F_LSBH") ? bill.HeaderData["F_LSBH"].Value.ToString() : "";
                HQ_Head.F_SKFS = bill.HeaderData.ContainsKey("F_SKFS") ? bill.HeaderData["F_SKFS"].Value.ToString() : "";
                HQ_Head.F_SKDW = bill.HeaderData.ContainsKey("F_SKDW") ? bill.HeaderData["F_SKDW"].Value.ToString() : "";
                HQ_Head.F_BFZH = bill.HeaderData.ContainsKey("F_BFZH") ? bill.HeaderData["F_BFZH"].Value.ToString() : "";
                HQ_Head.F_BFHM = bill.HeaderData.ContainsKey("F_BFHM") ? bill.HeaderData["F_BFHM"].Value.ToString() : "";
                HQ_Head.F_SKHM = bill.HeaderData.ContainsKey("F_SKHM") ? bill.HeaderData["F_SKHM"].Value.ToString() : "";
                HQ_Head.F_PJBH = bill.HeaderData.ContainsKey("F_PJBH") ? bill.HeaderData["F_PJBH"].Value.ToString() : "";
                HQ_Head.F_EXC01 = bill.HeaderData.ContainsKey("F_EXC01") ? bill.HeaderData["F_EXC01"].Value.ToString() : "";
                HQ_Head.F_EXC02 = bill.HeaderData.ContainsKey("F_EXC02") ? bill.HeaderData["F_EXC02"].Value.ToString() : "";
                HQ_Head.F_EXC03 = bill.HeaderData.ContainsKey("F_EXC03") ? bill.HeaderData["F_EXC03"].Value.ToString() : "";
                HQ_Head.F_EXC04 = bill.HeaderData.ContainsKey("F_EXC04") ? bill.HeaderData["F_EXC04"].Value.ToString() : "";
                HQ_Head.F_EXC05 = bill.HeaderData.ContainsKey("F_EXC05") ? bill.HeaderData["F_EXC05"].Value.ToString() : "";

                HQ_Bill.ERP_JS_TYSKD_HEAD = HQ_Head;

                List<ERP_JS_TYSKD_ITEM> Items = new List<ERP_JS_TYSKD_ITEM>();

                // k is the item position number written as F_POSNR and starts at 1.
                int k = 1;

                //如果是预收单据，则如果没有工单明细则按预收单填写的业务项目入账
                if (bill.LstBodyData.Count == 0 && bill.EntityID == EntityID.PreJnl)
                {
                    // A PreJnl bill with no body rows gets a single item built from the header.
                    // F_ID is the entity ID concatenated with the bill number: entity 12 with
                    // billno "A7" gives "12A7". The amount is the header F_SKJE and the item code
                    // is fixed at "0602". k is not advanced, which causes no clash because the
                    // body loop below has no rows in this case.
                    ERP_JS_TYSKD_ITEM Item = new ERP_JS_TYSKD_ITEM();
                    Item.F_POSNR = k.ToString();
                    Item.F_ID = bill.EntityID + (bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                    Item.F_KSBH = bill.HeaderData.ContainsKey("F_KSBH") ? bill.HeaderData["F_KSBH"].Value.ToString() : "";
                    Item.F_KSMC = bill.HeaderData.ContainsKey("F_KSMC") ? bill.HeaderData["F_KSMC"].Value.ToString() : "";
                    Item.F_SKJE = HQ_Head.F_SKJE;
                    Item.F_MEMO = "";
                    Item.F_SXF = 0;
                    Item.F_SKXM = "0602";
                    Item.F_EXC01 = 0;
                    Item.F_EXC02 = "";
                    Item.F_EXC03 = "";
                    Item.F_EXC04 = "";
                    Item.F_EXC05 = "";
                    Items.Add(Item);
                }
                // Each body row becomes one item in order, so three rows get positions "1", "2"
                // and "3".
                foreach (RecPayBillBody item in bill.LstBodyData)
                {
                    ERP_JS_TYSKD_ITEM Item = new ERP_JS_TYSKD_ITEM();
                    Item.F_POSNR = k.ToString();
                    Item.F_ID = item.BodyData.ContainsKey("F_ID") ? item.BodyData["F_ID"].Value.ToString() : "";
                    Item.F_KSBH = item.BodyData.ContainsKey("F_KSBH") ? item.BodyData["F_KSBH"].Value.ToString() : "";
                    Item.F_KSMC = item.BodyData.ContainsKey("F_KSMC") ? item.BodyData["F_KSMC"].Value.ToString() : "";
                    Item.F_SKJE = item.BodyData.ContainsKey("F_SKJE") ? Convert.ToDecimal(item.BodyData["F_SKJE"].Value) : 0;
                    Item.F_MEMO = item.BodyData.ContainsKey("F_MEMO") ? item.BodyData["F_MEMO"].Value.ToString() : "";
                    Item.F_SXF = item.BodyData.ContainsKey("F_SXF") ? Convert.ToDecimal(item.BodyData["F_SXF"].Value) : 0;
                    Item.F_SKXM = item.BodyData.ContainsKey("F_SKXM") ? item.BodyData["F_SKXM"].Value.ToString() : "";
                    // Here F_EXC01 is converted to decimal from its string form, whereas the
                    // payment item keeps F_EXC01 as a string.
                    Item.F_EXC01 = item.BodyData.ContainsKey("F_EXC01") ? Convert.ToDecimal(item.BodyData["F_EXC01"].Value.ToString()) : 0;
                    Item.F_EXC02 = item.BodyData.ContainsKey("F_EXC02") ? item.BodyData["F_EXC02"].Value.ToString() : "";
                    Item.F_EXC03 = item.BodyData.ContainsKey("F_EXC03") ? item.BodyData["F_EXC03"].Value.ToString() : "";
                    Item.F_EXC04 = item.BodyData.ContainsKey("F_EXC04") ? item.BodyData["F_EXC04"].Value.ToString() : "";
                    Item.F_EXC05 = item.BodyData.ContainsKey("F_EXC05") ? item.BodyData["F_EXC05"].Value.ToString() : "";
                    Items.Add(Item);
                    k++;
                }

                HQ_Bill.ERP_JS_TYSKD_ITEM = Items;

                // Newtonsoft serializes the bill object with its property names as JSON keys.
                JsonStr = JsonConvert.SerializeObject(HQ_Bill);
                #endregion
            }
            else
            { 
                #region 付款客户端
                // The payment payload uses the same HEAD defaults but different header and item
                // types.
                HQPayBill.HQPayBill HQ_Bill = new HQPayBill.HQPayBill();
                HQPayBill.HEAD HEAD = new HQPayBill.HEAD();
                HEAD.SYS_SENDER = dictConfig.ContainsKey("SYS_SENDER") ? dictConfig["SYS_SENDER"] : "示例系统";
                HEAD.SYS_RECIEVER = dictConfig.ContainsKey("SYS_RECIEVER") ? dictConfig["SYS_RECIEVER"] : "NFS_JT";
                HEAD.INTERFACELD = dictConfig.ContainsKey("INTERFACEID") ? dictConfig["INTERFACEID"] : "JZ-SC";
                HEAD.MESSAGELD = DateTime.Now.ToString("yyyyMMddHHmmss") + (bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                HEAD.SENDDATE = DateTime.Now.Date.ToString("yyyyMMdd");
                HEAD.SENDTIME = DateTime.Now.ToString("HHmmss");
                HEAD.SYS_ROUTER = dictConfig.ContainsKey("SYS_ROUTER") ? dictConfig["SYS_ROUTER"] : "SAP_PREPAYMOD";
                HEAD.SERVICETONTENT = dictConfig.ContainsKey("SERVICETONTENT") ? dictConfig["SERVICETONTENT"] : "";
                HQ_Bill.HEAD = HEAD;

                ERP_JS_TYFKD_HEAD HQ_Head = new ERP_JS_TYFKD_HEAD();
                HQ_Head.F_ID = bill.HeaderData.ContainsKey("F_ID") ? bill.HeaderData["F_ID"].Value.ToString() : "";
                HQ_Head.F_DJZT = bill.HeaderData.ContainsKey("F_DJZT") ? bill.HeaderData["F_DJZT"].Value.ToString() : "";
                HQ_Head.F_DJLXBH = bill.HeaderData.ContainsKey("F_DJLXBH") ? bill.HeaderData["F_DJLXBH"].Value.ToString() : "";
                HQ_Head.F_DJLXMC = bill.HeaderData.ContainsKey("F_DJLXMC") ? bill.HeaderData["F_DJLXMC"].Value.ToString() : "";
                HQ_Head.F_DWBH = bill.HeaderData.ContainsKey("F_DWBH") ? bill.HeaderData["F_DWBH"].Value.ToString() : "";
                HQ_Head.F_BMBH = bill.HeaderData.ContainsKey("F_BMBH") ? bill.HeaderData["F_BMBH"].Value.ToString() : "";
                HQ_Head.F_BMMC = bill.HeaderData.ContainsKey("F_BMMC") ? bill.HeaderData["F_BMMC"].Value.ToString() : "";
                HQ_Head.F_ZDSJ = bill.HeaderData.ContainsKey("F_ZDSJ") ? bill.HeaderData["F_ZDSJ"].Value.ToString() : "";
                HQ_Head.F_ZDR = bill.HeaderData.ContainsKey("F_ZDR") ? bill.HeaderData["F_ZDR"].Value.ToString() : "";
                HQ_Head.F_SQSM = bill.HeaderData.ContainsKey("F_SQSM") ? bill.HeaderData["F_SQSM"].Value.ToString() : "";
                HQ_Head.F_WLDW = bill.HeaderData.ContainsKey("F_WLDW") ? bill.HeaderData["F_WLDW"].Value.ToString() : "";
                HQ_Head.F_WLMC = bill.HeaderData.ContainsKey("F_WLMC") ? bill.HeaderData["F_WLMC"].Value.ToString() : "";
                HQ_Head.F_SKZH = bill.HeaderData.ContainsKey("F_SKZH") ? bill.HeaderData["F_SKZH"].Value.ToString() : "";
                HQ_Head.F_SKHM = bill.HeaderData.ContainsKey("F_SKHM") ? bill.HeaderData["F_SKHM"].Value.ToString() : "";
                HQ_Head.F_KHYH = bill.HeaderData.ContainsKey("F_KHYH") ? bill.HeaderData["F_KHYH"].Value.ToString() : "";
                HQ_Head.F_LHH = bill.HeaderData.ContainsKey("F_LHH") ? bill.HeaderData["F_LHH"].Value.ToString() : "";
                // F_YWSX is set only when the header has the key and at least one body row exists.
                // The value is then read from the first body row's BodyData through the indexer,
                // so that row must contain "F_YWSX".
                HQ_Head.F_YWSX = bill.HeaderData.ContainsKey("F_YWSX") && bill.LstBodyData.Count > 0 ? bill.LstBodyData[0].BodyData["F_YWSX"].Value.ToString() : "";
                HQ_Head.F_ZFFS = bill.HeaderData.ContainsKey("F_ZFFS") ? bill.HeaderData["F_ZFFS"].Value.ToString() : "";
                HQ_Head.F_ZFSJ = bill.HeaderData.ContainsKey("F_ZFSJ") ? bill.HeaderData["F_ZFSJ"].Value.ToString() : "";
                HQ_Head.F_CURR = bill.HeaderData.ContainsKey("F_CURR") ? bill.HeaderData["F_CURR"].Value.ToString() : "";
                HQ_Head.F_YF = bill.HeaderData.ContainsKey("F_YF") ? Convert.ToDecimal(bill.HeaderData["F_YF"].Value) : 0;
                HQ_Head.F_ZF = bill.HeaderData.ContainsKey("F_ZF") ? Convert.ToDecimal(bill.HeaderData["F_ZF"].Value) : 0;
                HQ_Head.F_SXF = bill.HeaderData.ContainsKey("F_SXF") ? Convert.ToDecimal(bill.HeaderData["F_SXF"].Value) : 0;
                HQ_Head.F_ZJYT = bill.HeaderData.ContainsKey("F_ZJYT") ? bill.HeaderData["F_ZJYT"].Value.ToString() : "";
                // F_SQJE gets the same empty-string guard as the receipt amount. The synthesized
                // item below copies whatever value this leaves.
                if (bill.HeaderData.ContainsKey("F_SQJE") && bill.HeaderData["F_SQJE"].Value.ToString() != "")
                {
                    HQ_Head.F_SQJE = bill.HeaderData.ContainsKey("F_SQJE") ? Convert.ToDecimal(bill.HeaderData["F_SQJE"].Value) : 0;
                }
                HQ_Head.F_FJZS = bill.HeaderData.ContainsKey("F_FJZS") ? bill.HeaderData["F_FJZS"].Value.ToString() : "";
                HQ_Head.F_EXC01 = bill.HeaderData.ContainsKey("F_EXC01") ? bill.HeaderData["F_EXC01"].Value.ToString() : "";
                HQ_Head.F_EXC02 = bill.HeaderData.ContainsKey("F_EXC02") ? bill.HeaderData["F_EXC02"].Value.ToString() : "";
                HQ_Head.F_EXC03 = bill.HeaderData.ContainsKey("F_EXC03") ? bill.HeaderData["F_EXC03"].Value.ToString() : "";
                HQ_Head.F_EXC04 = bill.HeaderData.ContainsKey("F_EXC04") ? bill.HeaderData["F_EXC04"].Value.ToString() : "";
                HQ_Head.F_EXC05 = bill.HeaderData.ContainsKey("F_EXC05") ? bill.HeaderData["F_EXC05"].Value.ToString() : "";

                HQ_Bill.ERP_JS_TYFKD_HEAD = HQ_Head;

                List<HQPayBill.ERP_JS_TYFKD_ITEM> Items = new List<HQPayBill.ERP_JS_TYFKD_ITEM>();

                int k = 1;

                //如果是付款单，则如果没有工单明细则按付款单填写的业务项目入账
                    if (bill.LstBodyData.Count == 0 && bill.EntityID == 544)
                    {
                        // An entity 544 bill with no body rows gets a single item. Its code is
                        // fixed at "SK0502", its number and name come from the header fields
                        // F_WLDW and F_WLMC, and its amount is the header F_SQJE.
                        HQPayBill.ERP_JS_TYFKD_ITEM Item = new HQPayBill.ERP_JS_TYFKD_ITEM();
                        Item.F_POSNR = k.ToString();
                        Item.F_ID = bill.HeaderData.ContainsKey("F_ID") ? bill.HeaderData["F_ID"].Value.ToString() : "";
                        Item.F_YWSX = "SK0502";
                        Item.F_KSBH = HQ_Head.F_WLDW;
                        Item.F_KSMC = HQ_Head.F_WLMC;
                        Item.F_BCZF = HQ_Head.F_SQJE;
                        Item.F_MEMO = "";
                        Item.F_EXC01 = "";
                        Item.F_EXC02 = "";
                        Item.F_EXC03 = "";
                        Item.F_EXC04 = "";
                        Item.F_EXC05 = "";
                        Items.Add(Item);
                    }
                // The body rows map one to one to items, numbered from k upward.
                foreach (RecPayBillBody item in bill.LstBodyData)
                {
                    HQPayBill.ERP_JS_TYFKD_ITEM Item = new HQPayBill.ERP_JS_TYFKD_ITEM();
                    Item.F_POSNR = k.ToString();
                    Item.F_ID = item.BodyData.ContainsKey("F_ID") ? item.BodyData["F_ID"].Value.ToString() : "";
                    Item.F_YWSX = item.BodyData.ContainsKey("F_YWSX") ? item.BodyData["F_YWSX"].Value.ToString() : "";
                    Item.F_KSBH = item.BodyData.ContainsKey("F_KSBH") ? item.BodyData["F_KSBH"].Value.ToString() : "";
                    Item.F_KSMC = item.BodyData.ContainsKey("F_KSMC") ? item.BodyData["F_KSMC"].Value.ToString() : "";
                    Item.F_BCZF = item.BodyData.ContainsKey("F_BCZF") ? Convert.ToDecimal(item.BodyData["F_BCZF"].Value) : 0;
                    Item.F_MEMO = item.BodyData.ContainsKey("F_MEMO") ? item.BodyData["F_MEMO"].Value.ToString() : "";
                    Item.F_EXC01 = item.BodyData.ContainsKey("F_EXC01") ? item.BodyData["F_EXC01"].Value.ToString() : "";
                    Item.F_EXC02 = item.BodyData.ContainsKey("F_EXC02") ? item.BodyData["F_EXC02"].Value.ToString() : "";
                    Item.F_EXC03 = item.BodyData.ContainsKey("F_EXC03") ? item.BodyData["F_EXC03"].Value.ToString() : "";
                    Item.F_EXC04 = item.BodyData.ContainsKey("F_EXC04") ? item.BodyData["F_EXC04"].Value.ToString() : "";
                    Item.F_EXC05 = item.BodyData.ContainsKey("F_EXC05") ? item.BodyData["F_EXC05"].Value.ToString() : "";
                    Items.Add(Item);
                    k++;
                }

                HQ_Bill.ERP_JS_TYFKD_ITEM = Items;

                JsonStr = JsonConvert.SerializeObject(HQ_Bill);
                #endregion
            }            
         
            // The result is an empty string only if serialization returns one; both branches
            // assign it.
            return JsonStr;
        }

        /// <summary>
        /// Re-sends one already loaded bill and returns the remote message or an exception message.
        /// this.Context is set only when it is null. Lookups use the Context parameter, while
        /// SaveChanges uses this.Context.
        /// </summary>
        public string RetryTransData(ObjectContext Context, RecPayBill bill)
        {
            try
            {
                if (this.Context == null)
                {
                    this.Context = Context;
                }

                // The bill type text decides both the payload shape and the URL key. Without a
                // type row, the method returns this message before anything is posted or logged.
                EntityObject eoType = EntityObjectFactory.GetInstance(Context, EntityID.RecPayBillType).FindFirst(" ID={0} ", bill.RecPayBillTypeID);

                if (eoType == null)
                {
                    return "未找到对应收付款工单类型";
                }
                ArrayList lstMsgIDs = new ArrayList();
                ArrayList lstWfMsgIDs = new ArrayList();
                string url = "";
                string sent = "";
                string res = "";
                string s_IgnoreWeb = "";

                Dictionary<string, string> dictConfig = new Dictionary<string, string>();

                RecPayTransData trans = new RecPayTransData();
                trans.Context = this.Context;
                EntityObject eoScheme = EntityObjectFactory.GetInstance(Context, EntityID.RecPayBillScheme).FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", bill.RecPayBillTypeID, bill.EntityID);
                int portID = 0;
                if (eoScheme != null)
                {
                    portID = Convert.ToInt32(eoScheme.GetProperty("RecPayBillExportTypeID"));
                }
                // s_IgnoreWeb receives the config error text, and that is the value written to
                // FailMsg in the log row below.
                dictConfig = trans.InitPortConfig(portID, ref s_IgnoreWeb);

                // The payload is built outside the inner try, so a conversion error here goes to
                // the outer catch and returns only the exception message.
                sent = GetTransJson(eoType.GetProperty("Type").ToString(), bill, trans);

                if (eoType.GetProperty("Type").ToString().Contains("收款"))
                {
                    url = dictConfig["Weburl"] + dictConfig["ReceiveUrl"];
                }
                else
                {
                    // Any type text without "收款" uses PayUrl, as in the batch method.
                    url = dictConfig["Weburl"] + dictConfig["PayUrl"];
                }

                bool sendSuccess = false;
                bool isException = false;
                string s_res = "";
                try
                {
                    s_res = HttpPost(url, sent);

                    JObject jobject = JObject.Parse(s_res);

                    // Unlike the batch payment branch, a rejected reply adds no "Error_Msg"
                    // prefix, so res is the bare E_MSG.
                    if (jobject["E_CODE"].ToObject<string>().ToUpper() == "S")
                    {
                        sendSuccess = true;
                    }

                    res = jobject["E_MSG"].ToObject<string>();
                }
                catch (Exception ex)
                {
                    isException = true;
                    // Here res holds only the exception message, without the raw response text.
                    res = ex.Message;
                }
                finally
                {
                    // One log row is written per retry, whatever the outcome, and saved through
                    // this.Context.
                    EntityObject eoLog = EntityObjectFactory.GetInstance(Context, EntityID.SendMoneyBillLog).CreateObject();
                    eoLog.SetProperty("OrganizationID", bill.HeaderData.ContainsKey("organizationid") ? bill.HeaderData["organizationid"].Value.ToString() : "");
                    eoLog.SetProperty("BillNo", bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                    eoLog.SetProperty("SendDateTime", DateTime.Now);
                    eoLog.SetProperty("EntityID", bill.EntityID);
                    eoLog.SetProperty("RecPayBillTypeID", bill.RecPayBillTypeID);
                    eoLog.SetProperty("SendConetent", sent);
                    eoLog.SetProperty("ResCentent", s_res);
                    eoLog.SetProperty("FailMsg", s_IgnoreWeb);
                    this.Context.SaveChanges();

                    if (bill != null)
                    {
                        // The header id selects the source bill row, and bill.ID selects the
                        // Message row, the same pairing as in the batch method.
                        int herder = bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0;
                        lstMsgIDs.Add(herder);
                        int header = bill.ID;
                        lstWfMsgIDs.Add(header);

                        // The factory uses this bill's own EntityID rather than the first bill of
                        // a batch.
                        EntityObjectFactory msgfac = EntityObjectFactory.GetInstance(Context, bill.EntityID);
                        msgfac.IsGetView = true;
                        InValuesQualifier msgqfier = new InValuesQualifier("ID", lstMsgIDs);
                        FetchSpecification msgfs = new FetchSpecification(msgfac.EntityMap);
                        msgfs.Qualifier = msgqfier;

                        EntityObjectList msglist = msgfac.Find(msgfs);

                        if (msglist != null && msglist.Count > 0)
                        {
                            foreach (EntityObject eomsg in msglist)
                            {
                                if (sendSuccess || isException)
                                {
                                    eomsg.SetProperty("isTrans", 1);
                                }
                            }
                            this.Context.SaveChanges();
                        }

                        EntityObjectFactory facc = EntityObjectFactory.GetInstance(Context, SMSWECHAT.EntityID.Message);
                        InValuesQualifier qfierr = new InValuesQualifier("ID", lstWfMsgIDs);
                        FetchSpecification fss = new FetchSpecification(facc.EntityMap);
                        fss.Qualifier = qfierr;

                        EntityObjectList msgs = facc.Find(fss);
                        if (msgs != null && msgs.Count > 0)
                        {
                            foreach (EntityObject eomsg in msgs)
                            {
                                // The same status rule as the batch method applies: 2 on success,
                                // 3 on rejection, then 1 if an exception occurred.
                                if (sendSuccess)
                                {
                                    eomsg.SetProperty("State", 2);
                                }
                                else
                                {
                                    eomsg.SetProperty("State", 3);
                                }
                                if (isException)
                                {
                                    eomsg.SetProperty("State", 1);
                                }
                                eomsg.SetProperty("TransStatus", res);
                            }
                            this.Context.SaveChanges();
                        }
                    }
                }
                // The caller gets E_MSG on any parsed reply, or the exception text on failure.
                return res;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

        }

        /// <summary>
        /// Entry point for the scheduled run. It finds every scheme with export type 1, collects up
        /// to 100 unsent, checked bill IDs per scheme and sends each non-empty batch through
        /// TransRecPayTransData. Exceptions from config parsing, the scheme queries or the ID
        /// queries are not caught here.
        /// </summary>
        public void AutoTransVoucherData(ObjectContext objContext)
        {
            if (this.Context == null)
            {
                this.Context = objContext;
            }
            int schemeID = 0;
            int orgID = 0;
            List<int> Ids = new List<int>();
            List<int> Orgs = new List<int>();
            // Only schemes whose RecPayBillExportTypeID is 1 are processed, matching the port-1
            // config loaded below.
            EntityObjectList Schemes = EntityObjectFactory.GetInstance(this.Context, EntityID.RecPayBillScheme).Find(" RecPayBillExportTypeID={0} ", 1);

            DateTime Query = DateTime.Now.Date;
            RecPayTransData trans1 = new RecPayTransData();
            trans1.Context = this.Context;

            Dictionary<string, string> dictConfig1 = new Dictionary<string, string>();

            string error = "";
            int port = 1;
            dictConfig1 = trans1.InitPortConfig(port, ref error);

            // TransBeginDate sets the earliest bill date to include, and today is used when the
            // key is missing. DateTime.Parse throws on a malformed value, which stops the whole
            // run.
            Query = dictConfig1.ContainsKey("TransBeginDate") ? DateTime.Parse(dictConfig1["TransBeginDate"]) : DateTime.Now.Date;
            foreach (EntityObject Scheme in Schemes)
            {
                // Both lists are cleared for each scheme, so one scheme's IDs or organizations
                // never carry into the next.
                Ids.Clear();
                Orgs.Clear();
                schemeID = Convert.ToInt32(Scheme.PrimaryKeyValue);

                int enityID = Convert.ToInt32(Scheme.GetProperty("EntityID"));
                // Only these five entity kinds have ID queries. For any other scheme Ids stays
                // empty and the scheme is skipped.
                if (enityID == EntityID.CashJnl || enityID == EntityID.BankJnl || enityID == EntityID.PreJnl || enityID == 468 || enityID == EntityID.ForgiftSettle)
                {
                    // The organizations linked to the scheme become an IN filter. With no linked
                    // rows, no organization filter is added.
                    EntityObjectList orgs = EntityObjectFactory.GetInstance(this.Context, EntityID.RecPayBillSchemeOrg).Find(" RecPayBillSchemeID={0} ", schemeID);
                    if (orgs != null)
                    {
                        foreach (EntityObject org in orgs)
                        {
                            Orgs.Add(Convert.ToInt32(org.GetProperty("OrganizationID")));
                        }
                    }
                    string strorg = "";
                    string strSql = "";
                    if (Orgs.Count > 0)
                    {
                        // Example: organizations 3 and 5 give " and b.OrganizationID in (3,5)".
                        // For the ForgiftSettle query, alias b is the settle table itself rather
                        // than the customer.
                        string forgs = string.Join<int>(",", Orgs);
                        strorg = string.Format(" and  b.OrganizationID in ({0})", forgs);
                    }
                    switch (enityID)
                    {
                        case EntityID.CashJnl:
                            // This selects checked cash rows not yet sent and dated from the start
                            // date up to the end of today, excluding rows that have a
                            // jzPmJnlRefund record for entity 424. Negative amounts are kept only
                            // when their settle type number is outside the listed set. The ORDER
                            // BY sorts rows with a matching RecPayBill after all others by giving
                            // them a large constant key, and then the other rows by id.
                            strSql = @"select top 100  a.ID from jzCashJnl a  left join jzCustomer b on b.ID=a.CustomerID 
                                left join jzRecPayBill c on a.billno=c.RecPayBillNo 
                                left join jzPmJnlRefund j on j.EntityID=424 and BillID=a.ID
                                left join jzSettleType t on t.ID=a.SettleTypeID
                                where j.ID is null and a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and a.IsTrans=0
                                and (a.Amount>0 or (a.Amount<0 and t.Number<>'0001' and t.Number<>'ZF-01' and t.Number<>'ZF-02'
                                and t.Number<>'ZF-03' and t.Number<>'ZF-04' and t.Number<>'ZF-06' and t.Number<>'ZF-07' 
                                and t.Number<>'ZF-08' and t.Number<>'ZF-09' )) {2}
                                order by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            // {0} is the start date, {1} is tomorrow at midnight so today's rows
                            // are included, and {2} is the organization filter. The dates are
                            // formatted with DateTime.ToString under the current culture.
                            strSql = string.Format(strSql, Query, DateTime.Now.Date.AddDays(1), strorg);
                            break;
                        case EntityID.BankJnl:
                            // Bank rows follow the cash rules, but any nonzero amount qualifies,
                            // with no settle type check.
                            strSql = @"select  top 100 a.ID from jzBankJnl a  left join jzCustomer b on b.ID=a.CustomerID 
                                left join jzRecPayBill c on a.billno=c.RecPayBillNo  
                                left join jzPmJnlRefund j on j.EntityID=424 and BillID=a.ID
                                where j.ID is null and a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and isnull(a.amount,0)<>0    and a.IsTrans=0 {2} 
                                order by (case when c.id is not null then 9999999999 else a.id end ) asc";
                            strSql = string.Format(strSql, Query, DateTime.Now.Date.AddDays(1), strorg);
                            break;
                        case EntityID.PreJnl:
                            // The PreJnl query has no refund exclusion and no amount condition, so
                            // zero-amount rows can be selected; TransRecPayTransData marks those
                            // as sent without posting them.
                            strSql = @"select  top 100 a.ID from jzPreJnl a  left join jzCustomer b on b.ID=a.CustomerID 
left join jzRecPayBill c on a.billno=c.RecPayBillNo where a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and a.IsTrans=0 {2}
order by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            strSql = string.Format(strSql, Query, DateTime.Now.Date.AddDays(1), strorg);
                            break;
                        case 468:
                            // For entity 468 the date range applies to ReceivedDate instead of
                            // date.
                            strSql = @"select  top 100 a.ID from jzForegift a  left join jzCustomer b on b.ID=a.CustomerID
left join jzRecPayBill c on a.billno=c.RecPayBillNo where a.ReceivedDate>='{0}' and  a.ReceivedDate<'{1}' and a.CheckID>0 and a.IsTrans=0 {2}
order by (case when c.id is not null then 9999999999 else a.id end ) asc ";
                            strSql = string.Format(strSql, Query, DateTime.Now.Date.AddDays(1), strorg);
                            break;
                        case EntityID.ForgiftSettle:
                            // The settle query selects from jzForegiftSettle directly, with no
                            // customer join.
                            strSql = @"select  top 100 b.ID from jzForegiftSettle b 
left join jzRecPayBill c on b.billno=c.RecPayBillNo  where b.date>='{0}' and  b.date<'{1}' and b.CheckID>0 and b.IsTrans=0 {2}
order by (case when c.id is not null then 9999999999 else b.id end ) asc ";
                            strSql = string.Format(strSql, Query, DateTime.Now.Date.AddDays(1), strorg);
                            break;
                    }

                    if (strSql != "")
                    {
                        BaseFunc.WriteLog("定时任务查询:" + strSql);
                        NativeQueryCommand com = new NativeQueryCommand();
                        com.CommandText = strSql;
                        // This query runs against objContext's connection string, not
                        // this.Context, and returns at most 100 IDs.
                        DataTable dt = new SqlNativeQuery().GetDataTable(objContext.ConnectionString, com);

                        if (dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                Ids.Add(Convert.ToInt32(dt.Rows[i]["ID"]));
                            }
                        }
                    }
                }
                if (Ids.Count > 0)
                {
                    // orgID is never reassigned in this method, so 0 is passed for every scheme.
                    // The organization restriction is applied in the ID query above instead.
                    string result = TransRecPayTransData(schemeID, orgID, Ids);
                    BaseFunc.WriteLog("实体EntityID:" + enityID + "的单据发送结果为：" + result);
                }
            }
        }

        #endregion

        /// <summary>
        /// Sends a blocking POST with a JSON body and returns the response body as UTF-8 text. The
        /// timeout is 60000 ms. Under HttpWebRequest a non-success HTTP status makes GetResponse
        /// throw a WebException, which every caller catches in its inner try.
        /// </summary>
        public string HttpPost(string url, string parms)
        {
            string result = "";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = 60000;
            request.ContentType = "application/json";

            byte[] payload;
            //将Json字符串转化为字节  
            payload = System.Text.Encoding.UTF8.GetBytes(parms);
            //设置HttpWebRequest的承载内容大小  
            request.ContentLength = payload.Length;
            // ContentLength is set to the UTF-8 byte count before the request stream is opened.
            // That count can exceed the character count: "收款" is 2 characters but 6 bytes.
            using (Stream writer = request.GetRequestStream())
            {
                writer.Write(payload, 0, payload.Length);
                writer.Close();
            }
            // Disposing the reader closes the response stream once the whole body has been read.
            using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), System.Text.Encoding.UTF8))
            {
                result = reader.ReadToEnd();
            }
            return result;
        }

        #region 打回工作流
        /// <summary>
        /// 打回工作流
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="eoBill"></param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        public static Boolean BackWF(ObjectContext objContext, EntityObject eoBill, out string sMsg)
        {
            // Moves the bill's workflow instance back to the node of its earliest MessageFlow
            // record. It returns true with a message on success or when no flow records exist, and
            // false only when the bill is null or the remote move reports failure.
            sMsg = "";
            if (eoBill == null)
            {
                sMsg = "单据不存在";
                return false;
            }
            // The entity ID and primary key identify the bill's flow records. The cast requires an
            // int primary key.
            int entityID = eoBill.EntityMap.EntityID;
            int billID = (int)eoBill.PrimaryKeyValue;


            // The flow records are read with data access checks off and sorted by OrderID, so
            // index 0 is the earliest step and the last index is the latest.
            EntityObjectFactory eofMsgFlows = EntityObjectFactory.GetInstance(objContext, EntityID.MessageFlow);
            eofMsgFlows.IsGetNoDataAccess = true;
            FetchSpecification specs = new FetchSpecification(eofMsgFlows.EntityMap);
            specs.AddSortProperty("OrderID", SortDirection.Ascending);
            specs.Qualifier =
                new AndQualifier(
                    new ColumnQualifier("BillID", new EqualsPredicate(billID)),
                    new ColumnQualifier("EntityID", new EqualsPredicate(entityID)));

            EntityObjectList eolFlows = eofMsgFlows.Find(specs);

            if (eolFlows != null && eolFlows.Count > 0)
            {
                // The instance GUID comes from the first record's related workflow instance. The
                // target node is the first record's QualifiedId, and the default source node is
                // the last record's.
                Guid WFInstuanceID = new Guid(eolFlows[0].GetRelatedObject("WorkflowInstanceID").GetProperty("InstanceID").ToString());
                string LastQualifiedId = eolFlows[eolFlows.Count - 1].GetProperty("QualifiedId").ToString();
                string newQualifiedId = eolFlows[0].GetProperty("QualifiedId").ToString();

                int MsgID = 0;
                // An undealt type 1 message for this instance, when present, replaces the source
                // node with its own QualifiedID and supplies its ID. Otherwise MsgID stays 0.
                EntityObject eoMsg = EntityObjectFactory.GetInstance(objContext, EntityID.Message).FindFirst("Type=1 and IsDealed=0 and SourceID={0}", WFInstuanceID);

                if (eoMsg != null)
                {
                    MsgID = (int)eoMsg.PrimaryKeyValue;
                    LastQualifiedId = eoMsg.GetProperty("QualifiedID").ToString();
                }
                LogHelper.Write("HQLog", string.Format("由节点[{0}]打回到节点[{1}]", LastQualifiedId, newQualifiedId));
                // MoveInstanceBack is called through the remote proxy with its arguments in this
                // order. The result is read as a Hashtable, and IsOk equal to 1 means the move
                // succeeded.
                Hashtable outPuts = objContext.GetRemoteObjectProxy("Jallevex.WorkflowRuntime.dll", "Jallevex.Workflow.Runtime.WorkflowInstance").Invoke("MoveInstanceBack",
                     WFInstuanceID,
                     LastQualifiedId,
                     newQualifiedId,
                     entityID,
                     billID,
                     MsgID) as Hashtable;
                if ((int)outPuts["IsOk"] == 1)
                {
                    // Single quotes in the target node ID are doubled so the value stays inside
                    // the SQL string literal.
                    string sql = string.Format("select top 1 '(打回)'+t1.Subject as Subject from jzMessages as t1 inner join jzMessages as t2 on t1.SourceID=t2.SourceID where t2.ID={0}  and t1.Type=1 and t1.IsDealed=0 and t1.QualifiedID='{1}'", MsgID, newQualifiedId.Replace("'", "''"));
                    NativeQueryCommand com = new NativeQueryCommand();
                    com.CommandText = sql;
                    DataTable Messegs = new SqlNativeQuery().GetDataTable(objContext.ConnectionString, com);

                    sMsg += "单据已自动打回";

                    // Every row of the context's jzMessages table is joined as ID and Content text
                    // and written to the HQLog entry.
                    System.Data.DataTable dt = objContext.DataSet.Tables["jzMessages"];
                    string OperateMsg = "";
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        OperateMsg += "ID:" + dt.Rows[i]["ID"].ToString() + "Content:" + dt.Rows[i]["Content"].ToString();
                    }
                    LogHelper.Write("HQLog", string.Format("由C[{0}]打回到D[{1}]", MsgID, OperateMsg));
                    return true;
                }
                else
                {
                    sMsg += "单据流程打回失败";
                    return false;
                }
            }
            // With no flow records nothing is moved, yet the method still returns true; only sMsg
            // shows this case.
            sMsg += "未找到流程信息";
            return true;
        }
        #endregion
    }

}
