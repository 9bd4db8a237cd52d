/*
 * Sends receipt and payment work orders to a remote HTTP endpoint as JSON and records each result
 * in the database. TransRecPayTransData loads a batch through RecPayDRAVARELTransData and builds
 * each body with GetTransJson. It posts the body with HttpPost, then writes a log row, sets
 * isTrans on the matching source document and updates State and TransStatus on the work-order row.
 * RetryTransData repeats that cycle for one bill. AutoTransVoucherData selects checked,
 * untransferred source documents for each enabled scheme by SQL and passes them to
 * TransRecPayTransData in batches of 20. Queries and saves go through the inherited Context, which
 * is saved after each step.
 */
using Jallevex.BusinessObject;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;
using System.IO;
using System.Net;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// Declares no fields of its own, so a call's only shared state is the inherited Context.
    /// RetryTransData and AutoTransVoucherData set that Context from their argument only when it is
    /// still null.
    /// </summary>
    public class TransDRAVARELRecBillData: RuntimeBusiLogic,ITransDRAVARELRecBillData
    {
        /// <summary>
        /// 传送收付款工单数据到接口
        /// </summary>
        /// <param name="SchemeID">一次性上传EAS的收付款工单传送方案ID</param>
        /// <param name="OrgID">上传公司组织ID</param>
        /// <param name="LstBills">传送单据ID列表</param>
        /// <param name="LstBillNos">传送单据编号列表</param>
        /// <returns></returns>
        public string TransRecPayTransData(int SchemeID, int OrgID, List<int> LstBills, List<string> LstBillNos)
        {
            // The outer catch turns any exception, including ones thrown inside the per-bill
            // finally blocks, into a "传送失败:" string. Callers therefore always get text back; a
            // batch that fails midway keeps whatever earlier bills already saved.
            try
            {
                // An empty id list returns before any query or HTTP call. A null list throws at
                // Count, and the outer catch turns that into the failure string.
                if (LstBills.Count == 0)
                {
                    return "无有效的可传送单据！";
                }
                RecPayDRAVARELTransData RecPayTransData = new RecPayDRAVARELTransData();
                // The loader is given this object's Context, so its reads and the saves below go
                // through the same context object.
                RecPayTransData.Context = this.Context;
                List<RecPayBill> lstRecPayBill = RecPayTransData.GetRecPayTransData(SchemeID, OrgID, LstBills, LstBillNos);
                // BillType is read only after GetRecPayTransData has run. Its Type text picks the
                // receipt or payment branch for the whole batch.
                RecPayBillType BillType = RecPayTransData.BillType;
                // Both lists are reused for every bill and refilled inside each finally block from
                // the whole batch, not only from the current bill.
                ArrayList paraValue = new ArrayList();
                ArrayList lstParaValue = new ArrayList();
                string ReceUrl = "";
                string jsonStr = "";
                string Msg = "";
                string err_msg = "";
                StringBuilder sbMsg = new StringBuilder();
                Dictionary<string, string> dicUrl = new Dictionary<string, string>();
                // Finds the scheme row by SchemeID to read its export type. If no row matches,
                // Portmode stays 0 and that 0 goes to InitPortConfig.
                var Sendmode = EntityObjectFactory.GetInstance(this.Context, 2275332).FindFirst(" ID={0} ", SchemeID);
                int Portmode = 0;
                if (Sendmode != null)
                {
                    Portmode = Convert.ToInt32(Sendmode.GetProperty("RecPayBillExportTypeID"));
                }
                // InitPortConfig returns the URL settings and reports through Msg. That message
                // becomes the first line of the returned text, before the per-bill lines.
                dicUrl = RecPayTransData.InitPortConfig(Portmode, ref Msg);
                sbMsg.AppendLine(Msg);
                // Any type text containing 收款 takes the receipt URL. Every other type takes the
                // payment branch, which also runs the deposit-settlement check.
                if (BillType.Type.Contains("收款"))
                {
                    foreach (RecPayBill RecPayBill in lstRecPayBill)
                    {
                        // The JSON build and the dictionary lookups run outside the inner try. A
                        // missing Weburl or ReceiveUrl key, or a bad field value, therefore aborts
                        // the whole remaining batch through the outer catch, with no log row for
                        // this bill.
                        jsonStr = GetTransJson(BillType.Type, RecPayBill, RecPayTransData, dicUrl);
                        ReceUrl = dicUrl["Weburl"] + dicUrl["ReceiveUrl"];
                        // Three outcomes per bill: success true means code 0000; ERROR true means
                        // an exception; both false means a parsed reply with another code.
                        bool success = false;
                        bool ERROR = false;
                        string str = "";
                        try
                        {
                            // The reply must be a JSON object with a "code" member. If that member
                            // is missing, the indexer yields null, ToObject throws, and the bill
                            // is counted as ERROR.
                            str = HttpPost(ReceUrl, jsonStr);

                            var res = JObject.Parse(str);
                            if (res["code"].ToObject<string>() == "0000")
                            {
                                success = true;
                                err_msg = "工单[成功]";
                            }
                            else
                            {
                                int id = RecPayBill.HeaderData.ContainsKey("id") ? Convert.ToInt32(RecPayBill.HeaderData["id"].Value.ToString()) : 0;
                                var entity = EntityObjectFactory.GetInstance(this.Context, RecPayBill.EntityID).FindFirst("ID={0}", id);
                                // On a non-0000 code the message starts with the full request
                                // JSON, and the reply's msg is appended below. Large bodies
                                // therefore often reach the 1000-character cut.
                                err_msg = "请求调用NC报文：" + jsonStr +" Error_Msg";
                            }
                            // Example: the reply {"code":"0000","msg":"ok"} gives Msg "工单[成功]ok",
                            // and the marker is later swapped for the bill numbers. If "msg" is
                            // missing, this line throws after success was set, so both flags end
                            // up true.
                            Msg = err_msg + res["msg"].ToObject<string>();
                        }
                        catch (Exception ex)
                        {
                            // Covers network errors, the 60-second timeout, WebException for HTTP
                            // error statuses and invalid JSON. str is still empty when the failure
                            // happens before any reply is read.
                            ERROR = true;
                            Msg = ex.Message + ";response:" + str;
                        }
                        finally
                        {
                            // The finally block runs for all three outcomes, so every bill that
                            // reaches the post gets exactly one log row.
                            var postLog = EntityObjectFactory.GetInstance(this.Context, 2275352).CreateObject();
                            postLog.SetProperty("OrganizationID", RecPayBill.HeaderData.ContainsKey("organizationid") ? RecPayBill.HeaderData["organizationid"].Value.ToString() : "");
                            postLog.SetProperty("BillNo", RecPayBill.HeaderData.ContainsKey("billno") ? RecPayBill.HeaderData["billno"].Value.ToString() : "");
                            postLog.SetProperty("SendDateTime", DateTime.Now);
                            postLog.SetProperty("EntityID", RecPayBill.EntityID);
                            postLog.SetProperty("RecPayBillTypeID", RecPayBill.RecPayBillTypeID);
                            postLog.SetProperty("SendConetent", jsonStr);
                            postLog.SetProperty("ResCentent", str);
                            // Messages longer than 1000 characters keep their first 999. A message
                            // of exactly 1000 is stored whole. For example, 1500 characters stores
                            // 999 and 1000 stores 1000.
                            if (Msg.Length > 1000)
                            {
                                postLog.SetProperty("FailMsg", Msg.Substring(0, 999));
                            }
                            else
                            {
                                postLog.SetProperty("FailMsg", Msg);
                            }
                            LogHelper.Write("log", "调用NC请求报文：" + jsonStr + "。返回结果:" + Msg);
                            // Saving here keeps the log row even if the status updates below
                            // throw.
                            this.Context.SaveChanges();

                            if (lstRecPayBill.Count > 0)
                            {
                                paraValue.Clear();
                                lstParaValue.Clear();
                                string EntityIDs = "";
                                string Nos = "";
                                // Joins RecPayEntityID and billno across every bill in the batch.
                                // Each bill must carry both header keys, because a missing key
                                // throws inside finally and ends the batch through the outer
                                // catch.
                                for (int i = 0; i < lstRecPayBill.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        EntityIDs = lstRecPayBill[i].HeaderData["RecPayEntityID"].Value.ToString();
                                        Nos = lstRecPayBill[i].HeaderData["billno"].Value.ToString();
                                    }
                                    else
                                    {
                                        EntityIDs = EntityIDs + "," + lstRecPayBill[i].HeaderData["RecPayEntityID"].Value.ToString();
                                        Nos = Nos + "," + lstRecPayBill[i].HeaderData["billno"].Value.ToString();
                                    }
                                }
                                // Splitting on commas and then Distinct gives unique entity ids
                                // and bill numbers. Example: bills (12,A), (12,B), (15,C) give
                                // entity ids {"12","15"} and numbers {"A","B","C"}. A bill number
                                // containing a comma would be split into two values.
                                paraValue = new ArrayList(EntityIDs.Split(',').Distinct().ToArray());
                                lstParaValue = new ArrayList(Nos.Split(',').Distinct().ToArray());
                                if (paraValue.Count > 0)
                                {
                                    for (int i = 0; i < paraValue.Count; i++)
                                    {
                                        string ChargeBills = "";

                                        var EntityObj = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(paraValue[i]));
                                        EntityObj.IsGetView = true;
                                        // Each source entity is queried for rows whose BillNo is
                                        // anywhere in the batch. The loop below then marks only
                                        // the row matching the current bill.
                                        InValuesQualifier schemeContition = new InValuesQualifier("BillNo", lstParaValue);
                                        FetchSpecification schemeSpec = new FetchSpecification(EntityObj.EntityMap);
                                        schemeSpec.Qualifier = schemeContition;
                                        EntityObjectList ChargeCol = EntityObj.Find(schemeSpec);

                                        if (ChargeCol != null && ChargeCol.Count > 0)
                                        {
                                            foreach (EntityObject item in ChargeCol)
                                            {
                                                // isTrans is set on success and on exception, but
                                                // not when the reply has a non-0000 code. Only a
                                                // code failure leaves the document at IsTrans=0,
                                                // where AutoTransVoucherData's query can pick it
                                                // again.
                                                if ((success || ERROR) && Convert.ToString(item.GetProperty("BillNo")) == RecPayBill.HeaderData["billno"].Value.ToString())
                                                {
                                                    ChargeBills = ChargeBills + "[" + item.GetProperty("BillNo") + "]";
                                                    item.SetProperty("isTrans", 1);
                                                }
                                            }
                                            this.Context.SaveChanges();
                                            // After the first replacement the 工单[成功] marker is
                                            // gone, so later entities change nothing. If the first
                                            // queried entity had rows but none matched, the marker
                                            // becomes a bare "工单".
                                            Msg = Msg.Replace("工单[成功]", "工单" + ChargeBills);
                                        }
                                    }
                                }
                                // Finds the work-order row by the bill's own ID. That ID is
                                // separate from the source document's header "id".
                                var recEntity = EntityObjectFactory.GetInstance(this.Context, 2275327).Find("ID={0}", RecPayBill.ID);

                                if (recEntity != null && recEntity.Count > 0)
                                {
                                    foreach (EntityObject item in recEntity)
                                    {
                                        // State mapping: success gives 2 and a code failure gives
                                        // 3. An exception gives 1, because the ERROR check runs
                                        // after the if/else and overwrites the 3. When both flags
                                        // are true, as in the missing-msg case above, the result
                                        // is also 1.
                                        if (success == true)
                                        {
                                            item.SetProperty("State", 2);
                                        }
                                        else
                                        {
                                            item.SetProperty("State", 3);
                                        }
                                        if (ERROR == true)
                                        {
                                            item.SetProperty("State", 1);
                                        }
                                        // Uses the same 999-character cut as FailMsg, and Msg here
                                        // already has the bill numbers put in.
                                        if (Msg.Length > 1000)
                                        {
                                            item.SetProperty("TransStatus", Msg.Substring(0, 999));
                                        }
                                        else
                                        {
                                            item.SetProperty("TransStatus", Msg);
                                        }

                                    }
                                    this.Context.SaveChanges();
                                }


                            }
                        }

                        // Each processed bill adds one line, so the result is the config message
                        // followed by one line per bill in load order.
                        sbMsg.AppendLine(Msg);

                    }
                }
                else
                {
                    foreach (RecPayBill RecPayBill in lstRecPayBill)
                    {
                        // Bills with this entity id are checked before sending. If a linked detail
                        // row has a ForegiftSettleID object, the method returns the refusal at
                        // once. Bills already sent stay saved, the rest of the batch is skipped
                        // and the collected lines are dropped.
                        if (RecPayBill.EntityID == 965)
                        {
                            string id = RecPayBill.HeaderData.ContainsKey("id") ? RecPayBill.HeaderData["id"].Value.ToString() : "";
                            var forgiftdetail = EntityObjectFactory.GetInstance(this.Context, 2274402).FindFirst(" ForgiftRefundID={0} ", id);
                            if (forgiftdetail != null)
                            {
                                var settle = forgiftdetail.GetRelatedObject("ForegiftSettleID");
                                if (settle != null)
                                {
                                    return "该单据" + (RecPayBill.HeaderData.ContainsKey("billno") ? RecPayBill.HeaderData["billno"].Value.ToString() : "") + "由保证金结算单" + settle.GetProperty("billno") + "生成，不允许做付款工单传送！";
                                }
                            }
                        }

                        // Same cycle as the receipt branch, but posted to PayUrl. The JSON shape
                        // also comes from the bill type, so it uses the payment structure.
                        jsonStr = GetTransJson(BillType.Type, RecPayBill, RecPayTransData, dicUrl);
                        ReceUrl = dicUrl["Weburl"] + dicUrl["PayUrl"];
                        bool success = false;
                        bool ERROR = false;
                        string str = "";
                        try
                        {
                            str = HttpPost(ReceUrl, jsonStr);

                            var res = JObject.Parse(str);
                            if (res["code"].ToObject<string>() == "0000")
                            {
                                success = true;
                                err_msg = "工单[成功]";
                            }
                            else
                            {
                                int id = RecPayBill.HeaderData.ContainsKey("id") ? Convert.ToInt32(RecPayBill.HeaderData["id"].Value.ToString()) : 0;
                                var entity = EntityObjectFactory.GetInstance(this.Context, RecPayBill.EntityID).FindFirst("ID={0}", id);
                                err_msg = "请求调用NC报文：" + jsonStr + " Error_Msg";
                            }
                            Msg = err_msg + res["msg"].ToObject<string>();
                        }
                        catch (Exception ex)
                        {
                            ERROR = true;
                            Msg = ex.Message + ";response:" + str;
                        }
                        finally
                        {
                            var postLog = EntityObjectFactory.GetInstance(this.Context, 2275352).CreateObject();
                            postLog.SetProperty("OrganizationID", RecPayBill.HeaderData.ContainsKey("organizationid") ? RecPayBill.HeaderData["organizationid"].Value.ToString() : "");
                            postLog.SetProperty("BillNo", RecPayBill.HeaderData.ContainsKey("billno") ? RecPayBill.HeaderData["billno"].Value.ToString() : "");
                            postLog.SetProperty("SendDateTime", DateTime.Now);
                            postLog.SetProperty("EntityID", RecPayBill.EntityID);
                            postLog.SetProperty("RecPayBillTypeID", RecPayBill.RecPayBillTypeID);
                            postLog.SetProperty("SendConetent", jsonStr);
                            postLog.SetProperty("ResCentent", str);
                            if (Msg.Length > 1000)
                            {
                                postLog.SetProperty("FailMsg", Msg.Substring(0, 999));
                            }
                            else
                            {
                                postLog.SetProperty("FailMsg", Msg);
                            }
                            // Saves the log row before the status updates, as in the receipt
                            // branch.
                            this.Context.SaveChanges();
                            LogHelper.Write("log", "调用NC请求报文：" + jsonStr + "。返回结果:" + Msg);
                            if (lstRecPayBill.Count > 0)
                            {
                                paraValue.Clear();
                                lstParaValue.Clear();
                                string EntityIDs = "";
                                string Nos = "";
                                for (int i = 0; i < lstRecPayBill.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        EntityIDs = lstRecPayBill[i].HeaderData["RecPayEntityID"].Value.ToString();
                                        Nos = lstRecPayBill[i].HeaderData["billno"].Value.ToString();
                                    }
                                    else
                                    {
                                        EntityIDs = EntityIDs + "," + lstRecPayBill[i].HeaderData["RecPayEntityID"].Value.ToString();
                                        Nos = Nos + "," + lstRecPayBill[i].HeaderData["billno"].Value.ToString();
                                    }
                                }
                                paraValue = new ArrayList(EntityIDs.Split(',').Distinct().ToArray());
                                lstParaValue = new ArrayList(Nos.Split(',').Distinct().ToArray());
                                if (paraValue.Count > 0)
                                {
                                    for (int i = 0; i < paraValue.Count; i++)
                                    {
                                        string ChargeBills = "";

                                        var EntityObj = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(paraValue[i]));
                                        EntityObj.IsGetView = true;
                                        InValuesQualifier schemeContition = new InValuesQualifier("BillNo", lstParaValue);
                                        FetchSpecification schemeSpec = new FetchSpecification(EntityObj.EntityMap);
                                        schemeSpec.Qualifier = schemeContition;
                                        EntityObjectList ChargeCol = EntityObj.Find(schemeSpec);

                                        if (ChargeCol != null && ChargeCol.Count > 0)
                                        {
                                            foreach (EntityObject item in ChargeCol)
                                            {
                                                // As in the receipt branch, a non-0000 reply leaves
                                                // isTrans untouched so the document stays selectable
                                                // for a later automatic run.
                                                if ((success || ERROR) && Convert.ToString(item.GetProperty("BillNo")) == RecPayBill.HeaderData["billno"].Value.ToString())
                                                {
                                                    ChargeBills = ChargeBills + "[" + item.GetProperty("BillNo") + "]";
                                                    item.SetProperty("isTrans", 1);
                                                }
                                            }
                                            this.Context.SaveChanges();
                                            Msg = Msg.Replace("工单[成功]", "工单" + ChargeBills);
                                        }
                                    }
                                }
                                var recEntity = EntityObjectFactory.GetInstance(this.Context, 2275327).Find("ID={0}", RecPayBill.ID);
                                if (recEntity != null && recEntity.Count > 0)
                                {
                                    foreach (EntityObject item in recEntity)
                                    {
                                        if (success == true)
                                        {
                                            item.SetProperty("State", 2);
                                        }
                                        else
                                        {
                                            item.SetProperty("State", 3);
                                        }
                                        // The exception state 1 overrides the 3 set just above, so
                                        // a reply that parsed but threw afterwards also ends at 1.
                                        if (ERROR == true)
                                        {
                                            item.SetProperty("State", 1);
                                        }
                                        if (Msg.Length > 1000)
                                        {
                                            item.SetProperty("TransStatus", Msg.Substring(0, 999));
                                        }
                                        else
                                        {
                                            item.SetProperty("TransStatus", Msg);
                                        }

                                    }
                                    this.Context.SaveChanges();
                                }


                            }
                        }

                        // The pay branch also adds one result line per bill.
                        sbMsg.AppendLine(Msg);
                    }
                }
                // Reached when LstBills had ids but the loader returned no bills. This message
                // then replaces the config message and leaves nothing else in the result.
                if (lstRecPayBill.Count <= 0)
                {
                    return "需要传送的有效单据记录为0，请检查选择的单据是否未审核或已传送过！";
                }
                return sbMsg.ToString();

            }
            catch (Exception e)
            {
                return "传送失败:" + e.Message;
            }
        }

        /// <summary>
        /// 生成收付款工单传送报文
        /// </summary>
        /// <param name="billType">工单类型</param>
        /// <param name="bill">收付款工单</param>
        /// <param name="trans">传送数据对象</param>
        /// <param name="urlDic">接口配置</param>
        /// <returns></returns>
        public string GetTransJson(string billType, RecPayBill bill, RecPayDRAVARELTransData trans, Dictionary<string,string> urlDic)
        {
            // Finds the scheme row matching the bill's type and entity and reads its export type.
            // Portmode stays 0 when no row matches.
            var Sendmode = EntityObjectFactory.GetInstance(this.Context, 2275332).FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", bill.RecPayBillTypeID, bill.EntityID);
            int Portmode = 0;
            if (Sendmode != null)
            {
                Portmode = Convert.ToInt32(Sendmode.GetProperty("RecPayBillExportTypeID"));
            }

            string Jsonstr = "";
            string postTime;
            // One timestamp is taken per call, so the header and every line carry the same
            // creationtime.
            postTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Uses the same Contains test as the callers. A 收款 type builds DATA/items with
            // defaults F4, sj, F4-Cxx-05 and direction "1". Any other type builds PayDATA/PayItems
            // with F5, fj, F5-Cxx-05 and direction "-1".
            if (billType.Contains("收款"))
            {
                    DRAVARELReceiveBill obj = new DRAVARELReceiveBill();
                    DATA item = new DATA();
                    // Each field copies the header value when the key exists and otherwise uses
                    // the literal default. A key that exists with a null Value throws at ToString,
                    // and the caller's outer catch reports it.
                    item.pk_org = bill.HeaderData.ContainsKey("pk_org") ? bill.HeaderData["pk_org"].Value.ToString() : "";
                    item.pk_group = bill.HeaderData.ContainsKey("pk_group") ? bill.HeaderData["pk_group"].Value.ToString() : "01";
                    item.bill_date = bill.HeaderData.ContainsKey("bill_date") ? bill.HeaderData["bill_date"].Value.ToString() : ""; ;
                    item.bill_status = bill.HeaderData.ContainsKey("bill_status") ? bill.HeaderData["bill_status"].Value.ToString() : "-1";
                    item.source_flag = bill.HeaderData.ContainsKey("source_flag") ? bill.HeaderData["source_flag"].Value.ToString() : "17";
                    item.billmaker = bill.HeaderData.ContainsKey("billmaker") ? bill.HeaderData["billmaker"].Value.ToString() : "JZ01";
                    item.billmaker_date = bill.HeaderData.ContainsKey("billmaker_date") ? bill.HeaderData["billmaker_date"].Value.ToString() : "";
                    item.primal_money = bill.HeaderData.ContainsKey("primal_money") ? bill.HeaderData["primal_money"].Value.ToString() : "";
                    item.local_money = bill.HeaderData.ContainsKey("local_money") ? bill.HeaderData["local_money"].Value.ToString() : "";
                    item.memo = bill.HeaderData.ContainsKey("memo") ? bill.HeaderData["memo"].Value.ToString() : "";
                    item.bill_type = bill.HeaderData.ContainsKey("bill_type") ? bill.HeaderData["bill_type"].Value.ToString() : "F4";
                    item.billclass = bill.HeaderData.ContainsKey("billclass") ? bill.HeaderData["billclass"].Value.ToString() : "sj";
                    item.creator = bill.HeaderData.ContainsKey("creator") ? bill.HeaderData["creator"].Value.ToString() : "JZ01";
                    item.creationtime = postTime;
                    item.trade_type = bill.HeaderData.ContainsKey("trade_type") ? bill.HeaderData["trade_type"].Value.ToString() : "F4-Cxx-05";
                    List<items> items = new List<items>();
                    // Line numbers count from 1 in LstBodyData order and are sent as strings ("1",
                    // "2", ...), whatever ids the body rows carry.
                    int detailno = 1;
                    foreach (RecPayBillBody body in bill.LstBodyData)
                    {
                        items headr = new items();
                        headr.pk_org = body.BodyData.ContainsKey("pk_org") ? body.BodyData["pk_org"].Value.ToString() : "";
                        headr.pk_group = body.BodyData.ContainsKey("pk_group") ? body.BodyData["pk_group"].Value.ToString() : "01";
                        headr.pk_account = body.BodyData.ContainsKey("pk_account") ? body.BodyData["pk_account"].Value.ToString() : "";
                        headr.pk_oppaccount = body.BodyData.ContainsKey("pk_oppaccount") ? body.BodyData["pk_oppaccount"].Value.ToString() : "";
                        headr.pk_balatype = body.BodyData.ContainsKey("pk_balatype") ? body.BodyData["pk_balatype"].Value.ToString() : "";
                        headr.pk_recproject = body.BodyData.ContainsKey("pk_recproject") ? body.BodyData["pk_recproject"].Value.ToString() : "";
                        headr.pk_busiman = body.BodyData.ContainsKey("pk_busiman") ? body.BodyData["pk_busiman"].Value.ToString() : "";
                        headr.pk_dept = body.BodyData.ContainsKey("pk_dept") ? body.BodyData["pk_dept"].Value.ToString() : "";
                        headr.pk_currtype = body.BodyData.ContainsKey("pk_currtype") ? body.BodyData["pk_currtype"].Value.ToString() : "CNY";
                        headr.pk_supplier = body.BodyData.ContainsKey("pk_supplier") ? body.BodyData["pk_supplier"].Value.ToString() : "";
                        headr.rec_primal = body.BodyData.ContainsKey("rec_primal") ? body.BodyData["rec_primal"].Value.ToString() : "";
                        headr.rec_local = body.BodyData.ContainsKey("rec_local") ? body.BodyData["rec_local"].Value.ToString() : "";
                        // The "id" key is read without a ContainsKey check, so every receipt line
                        // needs it. Only when id is "0" is rec_primal parsed as a decimal, and an
                        // empty default then throws FormatException. Example: id "0" with
                        // rec_primal "-50" takes commID, while id "0" with "50", or id "7", takes
                        // pk_customer.
                        if (body.BodyData["id"].Value.ToString().Trim() == "0"&&Convert.ToDecimal(headr.rec_primal)<0)
                        {
                            headr.pk_customer = body.BodyData.ContainsKey("commID") ? body.BodyData["commID"].Value.ToString() : "";
                        }
                        else
                        {
                            headr.pk_customer = body.BodyData.ContainsKey("pk_customer") ? body.BodyData["pk_customer"].Value.ToString() : "";
                        }
                        headr.pk_subjct = body.BodyData.ContainsKey("pk_subjct") ? body.BodyData["pk_subjct"].Value.ToString() : "";
                        headr.memo = body.BodyData.ContainsKey("memo") ? body.BodyData["memo"].Value.ToString() : "";
                        headr.billdetail_no = detailno.ToString();
                        headr.direction = body.BodyData.ContainsKey("direction") ? body.BodyData["direction"].Value.ToString() : "1";
                        headr.local_rate = body.BodyData.ContainsKey("local_rate") ? body.BodyData["local_rate"].Value.ToString() : "1";
                        headr.pk_jobid = body.BodyData.ContainsKey("pk_jobid") ? body.BodyData["pk_jobid"].Value.ToString() : "";
                        headr.bill_date = body.BodyData.ContainsKey("bill_date") ? body.BodyData["bill_date"].Value.ToString() : "";
                        headr.objecttype = body.BodyData.ContainsKey("objecttype") ? body.BodyData["objecttype"].Value.ToString() : "";
                        headr.bill_type = body.BodyData.ContainsKey("bill_type") ? body.BodyData["bill_type"].Value.ToString() : "F4";
                        headr.trade_type = body.BodyData.ContainsKey("trade_type") ? body.BodyData["trade_type"].Value.ToString() : "F4-Cxx-05";
                        headr.creator = body.BodyData.ContainsKey("creator") ? body.BodyData["creator"].Value.ToString() : "JZ01";
                        headr.creationtime = postTime;
                        headr.mon_account = body.BodyData.ContainsKey("mon_account") ? body.BodyData["mon_account"].Value.ToString() : "";
                        headr.billclass = body.BodyData.ContainsKey("billclass") ? body.BodyData["billclass"].Value.ToString() : "sj";
                        headr.def2 = body.BodyData.ContainsKey("def2") ? body.BodyData["def2"].Value.ToString() : "";
                        headr.def7 = body.BodyData.ContainsKey("def7") ? body.BodyData["def7"].Value.ToString() : "";
                        headr.def8 = body.BodyData.ContainsKey("def8") ? body.BodyData["def8"].Value.ToString() : "";
                        items.Add(headr);
                        detailno++;
                    }
                    item.items = items;
                    obj.data = item;
                    // The header object goes into obj.data with the lines in data.items, and the
                    // whole object is serialized with default JsonConvert settings.
                    Jsonstr = JsonConvert.SerializeObject(obj);

            }
            else
            {
                // Payment lines add supplier, customer and bank-account name fields, use
                // pay_primal and pay_local, and send def5 and def6. They never swap in the
                // customer field.
                DRAVARELPayBill obj = new DRAVARELPayBill();
                PayDATA item = new PayDATA();
                item.pk_org = bill.HeaderData.ContainsKey("pk_org") ? bill.HeaderData["pk_org"].Value.ToString() : "";
                item.pk_group = bill.HeaderData.ContainsKey("pk_group") ? bill.HeaderData["pk_group"].Value.ToString() : "01";
                item.bill_date = bill.HeaderData.ContainsKey("bill_date") ? bill.HeaderData["bill_date"].Value.ToString() : ""; ;
                item.bill_status = bill.HeaderData.ContainsKey("bill_status") ? bill.HeaderData["bill_status"].Value.ToString() : "-1";
                item.source_flag = bill.HeaderData.ContainsKey("source_flag") ? bill.HeaderData["source_flag"].Value.ToString() : "17";
                item.billmaker = bill.HeaderData.ContainsKey("billmaker") ? bill.HeaderData["billmaker"].Value.ToString() : "JZ01";
                item.billmaker_date = bill.HeaderData.ContainsKey("billmaker_date") ? bill.HeaderData["billmaker_date"].Value.ToString() : "";
                item.primal_money = bill.HeaderData.ContainsKey("primal_money") ? bill.HeaderData["primal_money"].Value.ToString() : "";
                item.local_money = bill.HeaderData.ContainsKey("local_money") ? bill.HeaderData["local_money"].Value.ToString() : "";
                item.memo = bill.HeaderData.ContainsKey("memo") ? bill.HeaderData["memo"].Value.ToString() : "";
                item.bill_type = bill.HeaderData.ContainsKey("bill_type") ? bill.HeaderData["bill_type"].Value.ToString() : "F5";
                item.billclass = bill.HeaderData.ContainsKey("billclass") ? bill.HeaderData["billclass"].Value.ToString() : "fj";
                item.creator = bill.HeaderData.ContainsKey("creator") ? bill.HeaderData["creator"].Value.ToString() : "JZ01";
                item.creationtime = postTime;
                item.trade_type = bill.HeaderData.ContainsKey("trade_type") ? bill.HeaderData["trade_type"].Value.ToString() : "F5-Cxx-05";
                List<PayItems> items = new List<PayItems>();
                int detailno = 1;
                foreach (RecPayBillBody body in bill.LstBodyData)
                {
                    PayItems headr = new PayItems();
                    headr.pk_org = body.BodyData.ContainsKey("pk_org") ? body.BodyData["pk_org"].Value.ToString() : "";
                    headr.pk_group = body.BodyData.ContainsKey("pk_group") ? body.BodyData["pk_group"].Value.ToString() : "01";
                    headr.billdetail_no = detailno.ToString();
                    headr.direction = body.BodyData.ContainsKey("direction") ? body.BodyData["direction"].Value.ToString() : "-1";
                    headr.memo = body.BodyData.ContainsKey("memo") ? body.BodyData["memo"].Value.ToString() : "";
                    headr.pk_subjct = body.BodyData.ContainsKey("pk_subjct") ? body.BodyData["pk_subjct"].Value.ToString() : "";
                    headr.pk_recproject = body.BodyData.ContainsKey("pk_recproject") ? body.BodyData["pk_recproject"].Value.ToString() : "";
                    headr.pk_jobid = body.BodyData.ContainsKey("pk_jobid") ? body.BodyData["pk_jobid"].Value.ToString() : "";
                    headr.objecttype = body.BodyData.ContainsKey("objecttype") ? body.BodyData["objecttype"].Value.ToString() : "";
                    headr.pk_currtype = body.BodyData.ContainsKey("pk_currtype") ? body.BodyData["pk_currtype"].Value.ToString() : "CNY";
                    headr.pk_supplier = body.BodyData.ContainsKey("pk_supplier") ? body.BodyData["pk_supplier"].Value.ToString() : "";
                    headr.suppliername = body.BodyData.ContainsKey("suppliername") ? body.BodyData["suppliername"].Value.ToString() : "";
                    headr.pk_account = body.BodyData.ContainsKey("pk_account") ? body.BodyData["pk_account"].Value.ToString() : "";
                    headr.accountopenbank = body.BodyData.ContainsKey("accountopenbank") ? body.BodyData["accountopenbank"].Value.ToString() : "";
                    headr.accountname = body.BodyData.ContainsKey("accountname") ? body.BodyData["accountname"].Value.ToString() : "";
                    headr.accountcode = body.BodyData.ContainsKey("accountcode") ? body.BodyData["accountcode"].Value.ToString() : "";
                    headr.mon_account = body.BodyData.ContainsKey("mon_account") ? body.BodyData["mon_account"].Value.ToString() : "";
                    headr.pk_customer = body.BodyData.ContainsKey("pk_customer") ? body.BodyData["pk_customer"].Value.ToString() : "";
                    headr.customername = body.BodyData.ContainsKey("customername") ? body.BodyData["customername"].Value.ToString() : "";
                    headr.pk_busiman = body.BodyData.ContainsKey("pk_busiman") ? body.BodyData["pk_busiman"].Value.ToString() : "";
                    headr.pk_dept = body.BodyData.ContainsKey("pk_dept") ? body.BodyData["pk_dept"].Value.ToString() : "";
                    headr.local_rate = body.BodyData.ContainsKey("local_rate") ? body.BodyData["local_rate"].Value.ToString() : "1";
                    headr.pay_primal = body.BodyData.ContainsKey("pay_primal") ? body.BodyData["pay_primal"].Value.ToString() : "";
                    headr.pay_local = body.BodyData.ContainsKey("pay_local") ? body.BodyData["pay_local"].Value.ToString() : "";
                    headr.pk_oppaccount = body.BodyData.ContainsKey("pk_oppaccount") ? body.BodyData["pk_oppaccount"].Value.ToString() : "";
                    headr.pk_balatype = body.BodyData.ContainsKey("pk_balatype") ? body.BodyData["pk_balatype"].Value.ToString() : "";
                    headr.bill_date = body.BodyData.ContainsKey("bill_date") ? body.BodyData["bill_date"].Value.ToString() : "";
                    headr.bill_type = body.BodyData.ContainsKey("bill_type") ? body.BodyData["bill_type"].Value.ToString() : "F5";
                    headr.trade_type = body.BodyData.ContainsKey("trade_type") ? body.BodyData["trade_type"].Value.ToString() : "F5-Cxx-05";
                    headr.billclass = body.BodyData.ContainsKey("billclass") ? body.BodyData["billclass"].Value.ToString() : "fj";
                    headr.creator = body.BodyData.ContainsKey("creator") ? body.BodyData["creator"].Value.ToString() : "JZ01";
                    headr.creationtime = postTime;
                    headr.def2 = body.BodyData.ContainsKey("def2") ? body.BodyData["def2"].Value.ToString() : "";
                    headr.def5 = body.BodyData.ContainsKey("def5") ? body.BodyData["def5"].Value.ToString() : "";
                    headr.def6 = body.BodyData.ContainsKey("def6") ? body.BodyData["def6"].Value.ToString() : "";
                    items.Add(headr);
                    detailno++;
                }
                item.items = items;
                obj.data = item;
                Jsonstr = JsonConvert.SerializeObject(obj);
            }
            return Jsonstr;

        }

        /// <summary>
        /// 重试传送
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="bill">需要重新传送的收付款工单</param>
        /// <returns></returns>
        public string RetryTransData(Core.ObjectContext Context, RecPayBill bill)
        {
            try
            {
                // Queries and the new log row use the Context argument, while saves call
                // this.Context. The two are the same object only when this.Context was null on
                // entry.
                if (this.Context == null)
                {
                    this.Context = Context;
                }

                // The type row's Type text decides both the JSON shape and the URL here, while the
                // batch path uses the loader's BillType.
                var TypeEntity = EntityObjectFactory.GetInstance(Context, 2275326).FindFirst(" ID={0} ", bill.RecPayBillTypeID);
                if (TypeEntity == null)
                {
                    return "未找到对应收付款工单类型";
                }

                ArrayList paraValue = new ArrayList();
                ArrayList lstParaValue = new ArrayList();
                string ReceUrl = "";
                string jsonStr = "";
                string Msg = "";
                Dictionary<string, string> dicUrl = new Dictionary<string, string>();
                RecPayDRAVARELTransData RecPayTransData = new RecPayDRAVARELTransData();
                RecPayTransData.Context = this.Context;
                // Unlike the batch path, the export type comes from the scheme matching this
                // bill's type and entity. Portmode is 0 when no row matches.
                var Sendmode = EntityObjectFactory.GetInstance(Context, 2275332).FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", bill.RecPayBillTypeID, bill.EntityID);
                int Portmode = 0;
                if (Sendmode != null)
                {
                    Portmode = Convert.ToInt32(Sendmode.GetProperty("RecPayBillExportTypeID"));
                }
                dicUrl = RecPayTransData.InitPortConfig(Portmode,ref Msg);
                // GetTransJson runs inside the outer try, so a bad field returns the exception
                // text and writes no log row.
                jsonStr = GetTransJson(TypeEntity.GetProperty("Type").ToString(), bill, RecPayTransData, dicUrl);

                if (TypeEntity.GetProperty("Type").ToString().Contains("收款"))
                {
                    ReceUrl = dicUrl["Weburl"] + dicUrl["ReceiveUrl"];
                }
                else
                {
                    ReceUrl = dicUrl["Weburl"] + dicUrl["PayUrl"];
                }


                bool success = false;
                bool ERROR = false;

                string Res = "";
                string str = "";
                try
                {
                    str = HttpPost(ReceUrl, jsonStr);
                    var res = JObject.Parse(str);
                    // Res takes the reply's msg whatever the code is, and that text becomes both
                    // TransStatus and the return value. A missing "msg" after code 0000 leaves
                    // success and ERROR both true, which gives State 1.
                    if (res["code"].ToObject<string>() == "0000")
                    {
                        success = true;
                    }
                    Res = res["msg"].ToObject<string>();
                }
                catch (Exception ex)
                {
                    ERROR = true;
                    Res = ex.Message;
                }
                finally
                {
                    var postLog = EntityObjectFactory.GetInstance(Context, 2275352).CreateObject();
                    postLog.SetProperty("OrganizationID", bill.HeaderData.ContainsKey("organizationid") ? bill.HeaderData["organizationid"].Value.ToString() : "");
                    postLog.SetProperty("BillNo", bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                    postLog.SetProperty("SendDateTime", DateTime.Now);
                    postLog.SetProperty("EntityID", bill.EntityID);
                    postLog.SetProperty("RecPayBillTypeID", bill.RecPayBillTypeID);
                    postLog.SetProperty("SendConetent", jsonStr);
                    postLog.SetProperty("ResCentent", str);
                    // FailMsg gets the InitPortConfig message, not the reply text. The reply is in
                    // ResCentent, and Res goes to TransStatus.
                    postLog.SetProperty("FailMsg", Msg);

                    this.Context.SaveChanges();

                    if (bill != null)
                    {
                        // paraValue takes the source document id from the header, or 0 without an
                        // "id" key. lstParaValue takes the work-order id. The source row is
                        // therefore found by ID, not by BillNo as in the batch path.
                        int id = bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0;
                        paraValue.Add(id);
                        int ebid = bill.ID;
                        lstParaValue.Add(ebid);
                        //调用对应的业务实体的调用方法设置传送标志
                        var EntityObj = EntityObjectFactory.GetInstance(Context, bill.EntityID);

                        EntityObj.IsGetView = true;
                        InValuesQualifier schemeContition = new InValuesQualifier("ID", paraValue);
                        FetchSpecification schemeSpec = new FetchSpecification(EntityObj.EntityMap);
                        schemeSpec.Qualifier = schemeContition;
                        EntityObjectList ChargeCol = EntityObj.Find(schemeSpec);
                        if (ChargeCol != null && ChargeCol.Count > 0)
                        {
                            foreach (EntityObject item in ChargeCol)
                            {
                                // isTrans is set on success or exception only, as in
                                // TransRecPayTransData.
                                if (success || ERROR)
                                {

                                    item.SetProperty("isTrans", 1);
                                }
                            }
                            this.Context.SaveChanges();
                        }
                        var recEntitys = EntityObjectFactory.GetInstance(Context, 2275327);
                        InValuesQualifier schemeaContition = new InValuesQualifier("ID", lstParaValue);
                        FetchSpecification schemea = new FetchSpecification(recEntitys.EntityMap);
                        schemea.Qualifier = schemeaContition;
                        EntityObjectList recEntitysd = recEntitys.Find(schemea);

                        if (recEntitysd != null && recEntitysd.Count > 0)
                        {
                            foreach (EntityObject item in recEntitysd)
                            {
                                // Same State mapping as the batch path: 2 for success, 3 for a
                                // non-0000 code, and 1 whenever ERROR is set.
                                if (success == true)
                                {
                                    item.SetProperty("State", 2);
                                }
                                else
                                {
                                    item.SetProperty("State", 3);
                                }
                                if (ERROR)
                                {

                                    item.SetProperty("State", 1);
                                }
                                // TransStatus gets Res as it is, with no length cut here.
                                item.SetProperty("TransStatus", Res);

                            }
                            this.Context.SaveChanges();
                        }
                    }

                }
                return Res;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 供程序自动调用的接口方法
        /// </summary>
        /// <param name="objContext"></param>
        public void AutoTransVoucherData(ObjectContext objContext)
        {
            // This method has no try/catch, so any exception, such as a bad TransBeginDate or a
            // missing type row, stops the run for all remaining schemes and reaches the caller.
            if (this.Context == null)
            {
                this.Context = objContext;
            }
            int Scheme = 0;
            int entityid = 0;
            List<int> lstChargeBillTypeIDs = new List<int>();
            DateTime dt = DateTime.Now.Date;
            int exporttype = 3;
            // Only schemes with export type 3 and Forbidden 0 take part. The same 3 is passed to
            // InitPortConfig below.
            EntityObjectList ListScheme = EntityObjectFactory.GetInstance(this.Context, 2275332).Find(" RecPayBillExportTypeID={0} and Forbidden={1}", exporttype, 0);
            RecPayTransData RecPayTransData = new RecPayTransData();
            RecPayTransData.Context = this.Context;
            Dictionary<string, string> dicUrl = new Dictionary<string, string>();
            string Msg = "";
            dicUrl = RecPayTransData.InitPortConfig(exporttype, ref Msg);
            // TransBeginDate sets the lower date bound when it is configured. Otherwise only
            // today's documents qualify, and DateTime.Parse throws on text it cannot read.
            dt = dicUrl.ContainsKey("TransBeginDate") ? DateTime.Parse(dicUrl["TransBeginDate"]) : DateTime.Now.Date;
            // Send-type and parameter rows are loaded once, then filtered per scheme in memory
            // with Find.
            EntityObjectList schemeSendTypeCol = EntityObjectFactory.GetInstance(this.Context, 2275381).FindAllObjects();
            EntityObjectList schemeParaCol = EntityObjectFactory.GetInstance(this.Context, 2275413).FindAllObjects();

            foreach (EntityObject RecPayScheme in ListScheme)
            {
                int CommJzOrg = 0;
                Scheme = Convert.ToInt32(RecPayScheme.PrimaryKeyValue);
                // FindFirst is dereferenced directly, so a scheme whose RecPayBillTypeID matches
                // no type row throws here.
                string strRecPayBillTypes = EntityObjectFactory.GetInstance(this.Context, 2275326).FindFirst("ID={0}", RecPayScheme.GetProperty("RecPayBillTypeID")).GetProperty("Type").ToString();
                if (schemeParaCol != null && schemeParaCol.Count > 0)
                {
                    EntityObjectList Paracol = schemeParaCol.Find(" RecPayBillSchemeID={0} ", Scheme);
                    if (Paracol != null)
                    {
                        foreach (EntityObject paraItem in Paracol)
                        {
                            // A scheme with a parameter row where ParmName is IsAutoTrans and
                            // ParmValue trims to "1" is skipped entirely. For example, a ParmValue
                            // of " 1 " also skips it.
                            if (paraItem.GetProperty("ParmName").ToString() == "IsAutoTrans" && paraItem.GetProperty("ParmValue").ToString().Trim() == "1")
                            {
                                CommJzOrg = 1;
                            }
                        }
                        if (CommJzOrg == 1)
                        {
                            continue;
                        }
                    }

                }
                // An empty Type skips the scheme. The switch below matches only the exact texts 收款
                // and 付款, so any other type leaves Sql empty and nothing is sent.
                if (strRecPayBillTypes != "")
                {
                    // The organization IDs go into a list declared outside the scheme loop, which
                    // is cleared for each scheme so only its own organizations are filtered.
                    lstChargeBillTypeIDs.Clear();
                    EntityObjectList List = schemeSendTypeCol.Find(" RecPayBillSchemeID={0} ", Scheme);
                    if (List != null)
                    {
                        foreach (EntityObject item in List)
                        {
                            lstChargeBillTypeIDs.Add(Convert.ToInt32(item.GetProperty("OrganizationID")));
                        }
                    }
                    string orgCondition = "";
                    string Sql = "";
                    // Example: organizations 4 and 9 give " and  b.OrganizationID in (4,9)" for
                    // the {2} slot. With no send-type rows there is no filter and every
                    // organization qualifies.
                    if (lstChargeBillTypeIDs.Count > 0)
                    {
                        string strCharges = string.Join<int>(",", lstChargeBillTypeIDs);
                        orgCondition = string.Format(" and  b.OrganizationID in ({0})", strCharges);
                    }
                    switch (strRecPayBillTypes)
                    {
                        case "收款":
                            // Each CTE takes at most 100 rows that are checked, have IsTrans=0,
                            // have a positive amount and fall in the date window, so one run sends
                            // at most 500. Outside A1, the sort key 9999999999 puts documents
                            // whose BillNo already has a jzRecPayBill row after all the others.
                            // UNION ALL mixes ids from different tables into one list.
                            Sql = @"
                            with A1 as (
                                select distinct ID,BillNo from (select top 100  a.ID,a.BillNo from jzCashJnl a  left join jzCustomer b on b.ID=a.CustomerID 
                                where a.ReceDate>='{0}' and  a.ReceDate<'{1}' and a.CheckID>0 and a.IsTrans=0  and a.Amount>0 {2}
                                order by a.id asc) tab
                            ),
                            A2 as (
                                select distinct ID,BillNo from (select  top 100 a.ID,a.BillNo from jzBankJnl a  left join jzCustomer b on b.ID=a.CustomerID 
                                left join jzRecPayBill c on a.billno=c.RecPayBillNo  where a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and a.IsTrans=0  and a.Amount>0 {2} 
                               order by (case when c.id is not null then 9999999999 else a.id end ) asc ) tab
                            ),
                            A3 as (
                                select distinct ID,BillNo from (select  top 100 a.ID,a.BillNo from jzPreJnl a  left join jzCustomer b on b.ID=a.CustomerID 
                                left join jzRecPayBill c on a.billno=c.RecPayBillNo where a.ReceDate>='{0}' and  a.ReceDate<'{1}' and a.CheckID>0 and a.IsTrans=0  and a.Amount>0 {2}
                               order by (case when c.id is not null then 9999999999 else a.id end ) asc  ) tab
                            ),
                            A4 as (
                                select distinct ID,BillNo from ( select  top 100 a.ID,a.BillNo from jzForegift a  left join jzCustomer b on b.ID=a.CustomerID
                                left join jzRecPayBill c on a.billno=c.RecPayBillNo where a.ReceivedDate>='{0}' and  a.ReceivedDate<'{1}' and a.CheckID>0 and a.IsTrans=0 and a.amountReceived>0 {2}
                                order by (case when c.id is not null then 9999999999 else a.id end ) asc  ) tab 
                            ),
                            A5 as (
                                select distinct ID,BillNo from (select  top 100 a.ID,a.BillNo from jzRefundmentJnl a  left join jzCustomer b on b.ID=a.CustomerID
                                left join jzRecPayBill c on a.billno=c.RecPayBillNo  where a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and a.IsTrans=0 and a.Amount>0 {2}
                                order by (case when c.id is not null then 9999999999 else a.id end ) asc  ) tab
                            ),
                            T as (
                                select * from A1 
                                union all 
                                select * from A2 
                                union all 
                                select * from A3 
                                union all 
                                select * from A4 
                                union all 
                                select * from A5 
                            )
                            select * from T
                            ";
                            // The dates are formatted with DateTime's default ToString under the
                            // current culture. The upper bound is tomorrow at midnight, so all of
                            // today is included.
                            Sql = string.Format(Sql, dt, DateTime.Now.Date.AddDays(1), orgCondition);
                            break;
                        case "付款":
                            // The payment query takes up to 100 rows from each of three tables, so
                            // at most 300 per run, with the same ordering rule. In B3 the alias b
                            // is the refund table itself, so the organization filter applies to
                            // its own column.
                            string sql = @"
                                with B1 as (
                                    select distinct ID,BillNo from (select  top 100 a.ID,a.BillNo from jzRefundmentJnl a  left join jzCustomer b on b.ID=a.CustomerID
                                    left join jzRecPayBill c on a.billno=c.RecPayBillNo  where a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and a.IsTrans=0 and a.Amount>0 {2}
                                    order by (case when c.id is not null then 9999999999 else a.id end ) asc ) tab
                                ),
                                B2 as (
                                    select distinct ID,BillNo from (select  top 100 a.ID,a.BillNo from jzRefundment a  left join jzCustomer b on b.ID=a.CustomerID
                                    left join jzRecPayBill c on a.billno=c.RecPayBillNo  where a.date>='{0}' and  a.date<'{1}' and a.CheckID>0 and a.IsTrans=0 and a.Amount>0{2}
                                    order by (case when c.id is not null then 9999999999 else a.id end ) asc ) tab
                                ),
                               B3 as (
                                    select distinct ID,BillNo from (select  top 100 b.ID,b.BillNo from jzForgiftRefund b 
                                    left join jzRecPayBill c on b.billno=c.RecPayBillNo  where b.RefundDate>='{0}' and  b.RefundDate<'{1}' and b.CheckID>0 and b.IsTrans=0 and b.Refundamount>0  {2}
                                    order by (case when c.id is not null then 9999999999 else b.id end ) asc ) tab
                                ),
                                T as (
                                    select * from B1
                                    union all
                                    select * from B2
                                    union all
                                    select * from B3
                                )
                                select * from T
                            ";
                            Sql = string.Format(sql, dt, DateTime.Now.Date.AddDays(1), orgCondition);
                            break;
                    }
                    // The SQL text is written to the log even when it is empty.
                    BaseFunc.WriteLog(Sql);
                    if (Sql != "")
                    {
                        NativeQueryCommand cmd = new NativeQueryCommand();
                        cmd.CommandText = Sql;
                        // The query runs on objContext's connection string, not through
                        // this.Context.
                        DataTable org = new SqlNativeQuery().GetDataTable(objContext.ConnectionString, cmd);
                        if (org.Rows.Count > 0)
                        {
                            List<string> backBillNos = new List<string>();
                            List<int> innerx = new List<int>();
                            innerx.Clear();
                            backBillNos.Clear();

                            // Rows are sent in groups of 20 with the same SchemeID and OrgID 0.
                            // Example: 45 rows give calls of 20, 20 and 5. With exactly 40 rows
                            // the final call gets empty lists and logs "无有效的可传送单据！".
                            for (int j = 0; j < org.Rows.Count; j++)
                            {
                                innerx.Add(Convert.ToInt32(org.Rows[j]["ID"]));
                                backBillNos.Add(org.Rows[j]["BillNo"].ToString());
                                //每达到20笔，执行一次事务处理
                                if (innerx.Count == 20)
                                {
                                    string resultNeiBu = TransRecPayTransData(Scheme, entityid, innerx, backBillNos);
                                    innerx.Clear();
                                    backBillNos.Clear();
                                    BaseFunc.WriteLog("工单方案:[" + RecPayScheme.GetProperty("Name").ToString() + "]的单据发送结果为：" + resultNeiBu);
                                }
                            }
                            // Sends the remainder after the loop, and logs each batch's result
                            // text under the scheme's Name.
                            string resultNeiBu2 = TransRecPayTransData(Scheme, entityid, innerx, backBillNos);
                            BaseFunc.WriteLog("工单方案:[" + RecPayScheme.GetProperty("Name").ToString() + "]的单据发送结果为：" + resultNeiBu2);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// http POST 请求
        /// </summary>
        /// <param name="url">url地址</param>
        /// <param name="parms">参数</param>
        /// <returns>返回接口json数据</returns>
        public string HttpPost(string url, string parms)
        {
            string responseString = "";
            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            req.Method = "POST";
            // The 60000 ms timeout applies to GetRequestStream and GetResponse, so a slow endpoint
            // raises a WebException in the caller's catch.
            req.Timeout = 60000;
            req.ContentType = "application/json";
            byte[] data = System.Text.Encoding.UTF8.GetBytes(parms);
            // ContentLength must be set before GetRequestStream. It counts UTF-8 bytes, not
            // characters, so Chinese text in the body adds more than one byte each.
            req.ContentLength = data.Length;

            using (Stream reqStream = req.GetRequestStream())
            {
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();
            }
            // GetResponse throws WebException for HTTP error statuses, so only success replies
            // reach this reader. The reply is always decoded as UTF-8, whatever charset the server
            // declares.
            using (var sr = new StreamReader(req.GetResponse().GetResponseStream(), System.Text.Encoding.UTF8))
            {
                responseString = sr.ReadToEnd();
            }
            return responseString;
        }
    }
}
