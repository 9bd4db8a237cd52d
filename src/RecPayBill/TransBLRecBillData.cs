/*
 * Sends receivable/payable bills to a remote finance endpoint as XML over HTTP POST and records
 * the outcome locally. TransRecPayTransData loads a batch through RecPayTransData. For each bill
 * it builds the message with GetTransXml, which fills the ufinterface, bill, billhead, bodys and
 * item classes and serializes them through ObjToXml. It then posts the message with PostData,
 * reads the sendresult element of the reply, writes a send log row, flags the source bill and
 * updates the outgoing work order's State. RetryTransData runs the same steps for one bill, and
 * AutoTransVoucherData finds due bills per scheme and feeds them to the batch method. All entity
 * reads and writes go through Context, so it must be set before any call.
 */
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.ExportFinance.Data;
using Jallevex.Framework;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// 应收付单传送业务类
    /// </summary>
    public class TransBLRecBillData : RuntimeBusiLogic, ITransRecBillData
    {
        /// <summary>
        /// 批量传送应收付单到用友应收付待审核单据批次
        /// </summary>
        public string TransRecPayTransData(int SchemeID, int OrgID, List<int> LstBills)
        {
            // Any exception the inner per-bill handler does not catch, such as a missing "Weburl"
            // key in the configuration dictionary, ends the whole batch here. It is returned as
            // text, so bills after the failing one are not sent.
            try
            {
                RecPayTransData dal = new RecPayTransData();
                dal.Context = Context;
                List<RecPayBill> lstdata = dal.GetRecPayTransData(SchemeID, OrgID, LstBills);
                RecPayBillType billType = dal.BillType;
                ArrayList lstBillID = new ArrayList();
                ArrayList lstPortBillID = new ArrayList();
                string url = "";
                string xml = "";
                string msg = "";
                StringBuilder sb = new StringBuilder();
                Dictionary<string, string> dic = new Dictionary<string, string>();


                // Reads the scheme record from entity map 2275332 by SchemeID. Its
                // RecPayBillExportTypeID picks the transfer configuration, and TypeID stays 0 when
                // no record matches.
                var objType = EntityObjectFactory.GetInstance(Context, 2275332)
                            .FindFirst(" ID={0} ", new object[] { SchemeID });
                int TypeID = 0;
                if (objType != null)
                {
                    TypeID = Convert.ToInt32(objType.GetProperty("RecPayBillExportTypeID"));
                }

                // InitPortConfig returns the key/value settings used below (Weburl and the message
                // attributes) and may put a status text in msg, which becomes the first line of
                // the returned report.
                dic=dal.InitPortConfig(TypeID, ref msg); //初始化传送信息
               
                sb.AppendLine(msg);
                foreach (RecPayBill bill in lstdata)
                {
                    // A bill with no body lines is skipped entirely: no message, no log row and no
                    // state change.
                    if (bill.LstBodyData.Count == 0) continue;
                  
                    //根据类型生成XML报文
                    xml = GetTransXml(billType.Type, bill, dal);
                    LogHelper.Write("ncclog","发送报文信息:"+xml);
                    // The same URL is used for every bill in the batch, taken from the scheme's
                    // configuration loaded above.
                    url = dic["Weburl"];
                    bool isTrans = false;
                    bool isFail = false;
                    string res = "";
                    try
                    {
                        
                        //传送
                        res = PostData(url, xml);
                        // An empty reply leaves isTrans and isFail both false, so the bill is
                        // later treated as refused (State 3) and is not flagged as transferred.
                        if(!string.IsNullOrEmpty(res))
                        {
                            LogHelper.Write("ncclog", "返回报文信息:" + res);
                            // The reply is expected to hold a sendresult element whose children
                            // carry resultcode and resultdescription; only those two decide the
                            // outcome and the message.
                            var nodes = XDocument.Parse(res).Descendants("sendresult").Elements();
                            var resultcode = nodes?.Where(r => r.Name == "resultcode")?.FirstOrDefault()?.Value;
                            var filename = nodes?.Where(r => r.Name == "filename")?.FirstOrDefault()?.Value;
                            var docid = nodes?.Where(r => r.Name == "bdocid")?.FirstOrDefault()?.Value;
                            var remsg = nodes?.Where(r => r.Name == "resultdescription")?.FirstOrDefault()?.Value;
                            var content = nodes?.Where(r => r.Name == "content")?.FirstOrDefault()?.Value;
                            // Only a resultcode of "1" after trimming and lowercasing counts as
                            // accepted. If the reply has no resultcode element, Trim throws, the
                            // catch below runs, and the bill is handled as a failed send.
                            if (resultcode.Trim().ToLower() == "1")
                            {
                                isTrans = true;
                            }
                            else
                            {
                                isTrans = false;
                            }
                            
                            msg =remsg ?? "";
                        }
                    }
                    catch(Exception ex)
                    {
                        // isFail marks a send that threw (a network or HTTP error, or an
                        // unparseable reply), as opposed to one the remote side answered with a
                        // refusal.
                        isFail = true;
                        msg = ex.Message;
                        LogHelper.Write("ncclog", "异常信息:" + ex.Message+ex.StackTrace);

                    }
                    finally
                    {
                       //保存传送信息
                        int ID_der_port_datalog_send_Map = 2275352;
                        // The finally block runs for every bill that reached the send, so a log
                        // row in entity map 2275352 is written whether the post was accepted,
                        // refused or threw.
                        EntityObject objData = EntityObjectFactory.GetInstance(Context, ID_der_port_datalog_send_Map).CreateObject();
                        // 根据port_datalog_send实体的属性信息为objData赋值，如：objData.SetProperty("XXName", bill.SchemeName);
                        objData.SetProperty("OrganizationID", bill.HeaderData.ContainsKey("organizationid") ? bill.HeaderData["organizationid"].Value.ToString() : "");
                        objData.SetProperty("BillNo", bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                        objData.SetProperty("SendDateTime", DateTime.Now);
                        objData.SetProperty("EntityID", bill.EntityID);
                        objData.SetProperty("RecPayBillTypeID", bill.RecPayBillTypeID);
                        objData.SetProperty("SendConetent", xml);  //发送报文

                        // Response text longer than 1000 characters is cut to its first 999 before
                        // storing. For example, a 1500-character reply keeps 999 characters, while
                        // one of exactly 1000 is stored whole.
                        if (res.Length > 1000)
                        {
                            res = res.Substring(0, 999);
                        }
                        objData.SetProperty("ResCentent", res);  //返回报文

                        string Msg = "";
                        // The same limit applies to the message. The cut copy Msg goes into both
                        // the log row and the work order's TransStatus, while the full msg still
                        // goes into the returned report.
                        if (msg.Length > 1000)
                        {
                            Msg = msg.Substring(0, 999);
                        }
                        else
                        {
                            Msg = msg;
                        }
                        objData.SetProperty("FailMsg", Msg);
                        // The log row is saved before the bill and work-order updates, so it
                        // persists even if those later lookups fail.
                        Context.SaveChanges();

                        if (lstdata.Count > 0)
                        {
                            // The ID lists are cleared for each bill, so each pass updates only
                            // the current bill's source record and work order.
                            lstBillID.Clear();
                            lstPortBillID.Clear();
                            //收集本次传送的ID，为后续更新后续业务使用
                             int id= bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0;
                            lstBillID.Add(id);
                            // bill.ID is the work order's key, separate from the source bill's
                            // header id collected above.
                            var portBillID = bill.ID;
                            lstPortBillID.Add(portBillID);

                            //传送成功或失败均将单据标记为已传送
                            EntityObjectFactory ctFactory = EntityObjectFactory.GetInstance(Context, lstdata[0].EntityID);
                            ctFactory.IsGetView = true;
                            InValuesQualifier certificateQua = new InValuesQualifier("ID", lstBillID);
                            FetchSpecification fs = new FetchSpecification(ctFactory.EntityMap);
                            fs.Qualifier = certificateQua;
                            EntityObjectList billList = ctFactory.Find(fs);

                            if (billList != null && billList.Count > 0)
                            {
                                foreach (EntityObject data in billList)
                                {
                                    // The source bill is flagged isTrans=1 when the remote side
                                    // accepted it or when the send threw. A plain refusal leaves
                                    // it unflagged.
                                    if (isTrans || isFail)
                                    {
                                        data.SetProperty("isTrans", 1);
                                    }
                                }

                                Context.SaveChanges();
                            }

                            // Entity map 2275327 holds the outgoing work order whose ID equals
                            // bill.ID.
                            int ID_der_PortOut_Bill_Map = 2275327;
                            EntityObjectFactory ctFactory1 = EntityObjectFactory.GetInstance(Context, ID_der_PortOut_Bill_Map);
                            InValuesQualifier certificateQua1 = new InValuesQualifier("ID", lstPortBillID);
                            FetchSpecification fs1 = new FetchSpecification(ctFactory1.EntityMap);
                            fs1.Qualifier = certificateQua1;
                            EntityObjectList PortbillList = ctFactory1.Find(fs1);

                            if (PortbillList != null && PortbillList.Count > 0)
                            {
                                foreach (EntityObject data in PortbillList)
                                {
                                    // State ends as 2 when accepted, 3 when refused, and 1 when
                                    // the send threw, because the isFail check runs afterwards and
                                    // overrides. For example, a timeout gives isTrans false and
                                    // isFail true, so 3 is set and then replaced by 1.
                                    if (isTrans)
                                    {
                                        //传送成功则状态处理中
                                        data.SetProperty("State", 2);
                                    }else
                                        data.SetProperty("State", 3);

                                    if (isFail)
                                    {
                                        ///传送失败则状态：未传送
                                        data.SetProperty("State", 1);
                                    }
                                    // TransStatus receives the cut message in every outcome and
                                    // replaces whatever status the work order held before.
                                    data.SetProperty("TransStatus",Msg);

                                }

                                Context.SaveChanges();
                            }
                        }
                    }

                    // The reply description or error text of each bill is appended as one line of
                    // the report.
                    sb.AppendLine(msg);//累计信息
                }


                // lstdata is the full list loaded at the start, so this message is returned only
                // when nothing was loaded. A batch whose bills all lacked body lines still returns
                // the report text.
                if (lstdata.Count <= 0)
                {
                    return "需要传送的有效单据记录为0，请检查是否已传送过！";
                }
                else
                {

                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {

                return "传送失败:" + ex.Message;
            }
        }

        /// <summary>
        /// 获取传送的XML
        /// </summary>
        /// <returns></returns>
        public string GetTransXml(string billType, RecPayBill bill,RecPayTransData trans)
        {

            // The scheme is looked up again by the bill's type and entity rather than by scheme
            // ID, and its configuration supplies pk_group and the root attributes. With no match,
            // TypeID 0 is passed to InitPortConfig.
            var objType = EntityObjectFactory.GetInstance(Context, 2275332)
                                .FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", new object[] { bill.RecPayBillTypeID, bill.EntityID });
            int TypeID = 0;
            if (objType != null)
            {
                TypeID = Convert.ToInt32(objType.GetProperty("RecPayBillExportTypeID"));
            }
            string msg = "";
            Dictionary<string, string> dic = trans.InitPortConfig(TypeID, ref msg); //初始化传送信息
            // Indexing the dictionary throws KeyNotFoundException when the configuration lacks
            // pk_group or any root attribute key used below.
            string pk_group = dic["pk_group"];
            // Header fields missing from HeaderData become empty strings, so the message always
            // contains every head element.
            string billdate = bill.HeaderData.ContainsKey("billdate") ? bill.HeaderData["billdate"].Value.ToString() : "";
            string pk_currtype = bill.HeaderData.ContainsKey("pk_currtype") ? bill.HeaderData["pk_currtype"].Value.ToString() : "";
            string syscode = bill.HeaderData.ContainsKey("syscode") ? bill.HeaderData["syscode"].Value.ToString() : "";
            string pk_billtype = bill.HeaderData.ContainsKey("pk_billtype") ? bill.HeaderData["pk_billtype"].Value.ToString() : "";
            string pk_org = bill.HeaderData.ContainsKey("pk_org") ? bill.HeaderData["pk_org"].Value.ToString() : "";
            string pk_tradetype = bill.HeaderData.ContainsKey("pk_tradetype") ? bill.HeaderData["pk_tradetype"].Value.ToString() : "";
            string billmaker = bill.HeaderData.ContainsKey("billmaker") ? bill.HeaderData["billmaker"].Value.ToString() : "";
            string billstatus = bill.HeaderData.ContainsKey("billstatus") ? bill.HeaderData["billstatus"].Value.ToString() : "";
            string isreded = bill.HeaderData.ContainsKey("isreded") ? bill.HeaderData["isreded"].Value.ToString() : "";
            string def3 = bill.HeaderData.ContainsKey("def3") ? bill.HeaderData["def3"].Value.ToString() : "";
            string scomment = bill.HeaderData.ContainsKey("scomment") ? bill.HeaderData["scomment"].Value.ToString() : "";
            List<item> item = new List<item>();
            // Each body line becomes one item. Missing fields become empty strings, except
            // subjcode and def5, which fall back to the fixed defaults written here.
            foreach (RecPayBillBody body in bill.LstBodyData)
            {
                item itembody = new item();
                itembody.def1 = body.BodyData.ContainsKey("def1") ? body.BodyData["def1"].Value.ToString() : "";
                itembody.local_money_de = body.BodyData.ContainsKey("local_money_de") ? body.BodyData["local_money_de"].Value.ToString() : "";
                itembody.money_de = body.BodyData.ContainsKey("money_de") ? body.BodyData["money_de"].Value.ToString() : "";
                itembody.objtype = body.BodyData.ContainsKey("objtype") ? body.BodyData["objtype"].Value.ToString() : "";
                itembody.payaccount = body.BodyData.ContainsKey("payaccount") ? body.BodyData["payaccount"].Value.ToString() : "";
                itembody.pk_balatype = body.BodyData.ContainsKey("pk_balatype") ? body.BodyData["pk_balatype"].Value.ToString() : "";
                itembody.cashaccount = body.BodyData.ContainsKey("cashaccount") ? body.BodyData["cashaccount"].Value.ToString() : "";
                itembody.pk_currtype = body.BodyData.ContainsKey("pk_currtype") ? body.BodyData["pk_currtype"].Value.ToString() : "";
                itembody.notax_de = body.BodyData.ContainsKey("notax_de") ? body.BodyData["notax_de"].Value.ToString() : "";
                itembody.prepay = body.BodyData.ContainsKey("prepay") ? body.BodyData["prepay"].Value.ToString() : "";
                itembody.scomment = body.BodyData.ContainsKey("scomment") ? body.BodyData["scomment"].Value.ToString() : "";
                itembody.taxrate = body.BodyData.ContainsKey("taxrate") ? body.BodyData["taxrate"].Value.ToString() : "";
                itembody.taxcodeid = body.BodyData.ContainsKey("taxcodeid") ? body.BodyData["taxcodeid"].Value.ToString() : "";
                itembody.rate = body.BodyData.ContainsKey("rate") ? body.BodyData["rate"].Value.ToString() : "";
                itembody.subjcode = body.BodyData.ContainsKey("subjcode") ? body.BodyData["subjcode"].Value.ToString() : "220202";
                itembody.supplier = body.BodyData.ContainsKey("supplier") ? body.BodyData["supplier"].Value.ToString() : "";
                itembody.def5 = body.BodyData.ContainsKey("def5") ? body.BodyData["def5"].Value.ToString() : "0";
                itembody.def79 = body.BodyData.ContainsKey("def79") ? body.BodyData["def79"].Value.ToString() : "";
                item.Add(itembody);
            }
            // filename is set to empty so the attribute is written; account is left null, and
            // XmlSerializer omits attributes whose value is null.
            ufinterface root = new ufinterface()
            {
                billtype = dic["billtype"],
                isexchange = dic["isexchange"],
                @operator = dic["operator"],
                replace = dic["replace"],
                sender = dic["sender"],
                filename=""
            };

            bodys bodys = new bodys();
            // The header's def3 value is used both as the bill element's id attribute and as the
            // def3 head element.
            bill bill1 = new bill()
            {
                id = def3
            };

            billhead head = new Jallevex.ExtendPort.Data.RecPayBill.billhead();
            head.pk_group = pk_group;
            head.billdate = billdate;
            head.syscode = syscode;
            head.pk_billtype = pk_billtype;
            head.pk_org = pk_org;
            head.pk_tradetype = pk_tradetype;
            head.billmaker = billmaker;
            head.billstatus = billstatus;
            head.isreded = isreded;
            head.def3 = def3;
            head.scomment = scomment;
            bodys.item.AddRange(item);
            head.bodys = bodys;
            bill1.billhead = head;
            root.bill = bill1;


            // Serializing produces the single-line XML that PostData sends and that is stored as
            // the log's SendConetent.
            string dataXML = ObjToXml<ufinterface>(root);


            return dataXML;
        }

        /// <summary>
        /// 重新传送单据-单据状态为待审核，重新传送提交至用友
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="bill"></param>
        public string RetryTransData(ObjectContext Context, RecPayBill bill)
        {
            try
            {
                // The passed context is adopted only when this instance has none, so an existing
                // Context is kept.
                if (this.Context == null)
                {
                    this.Context = Context;
                }
                // Entity map 2275326 holds the bill type. Its Type value is passed to GetTransXml,
                // and a missing type stops the retry before anything is sent or logged.
                EntityObject eoType = EntityObjectFactory.GetInstance(Context, 2275326).FindFirst(" ID={0} ", new object[] { bill.RecPayBillTypeID });
                if (eoType == null)
                {
                    return "未找到对应收付款工单类型";
                }
                RecPayTransData dal = new RecPayTransData { Context = this.Context };
                var objType = EntityObjectFactory.GetInstance(Context, 2275332).FindFirst(" RecPayBillTypeID={0} and EntityID={1} ", new object[] { bill.RecPayBillTypeID, bill.EntityID });
                string msg = "";
                // With no matching scheme, the configuration for type 0 is loaded.
                Dictionary<string, string> dic = dal.InitPortConfig(objType == null ? 0 : Convert.ToInt32(objType.GetProperty("RecPayBillExportTypeID")), ref msg);
                string xml = GetTransXml(eoType.GetProperty("Type").ToString(), bill, dal);
                LogHelper.Write("ncclog", "发送报文信息:" + xml);
                bool isTrans = false;
                bool isFail = false;
                string res = "";
                try
                {
                    res = PostData(dic["Weburl"], xml);
                    LogHelper.Write("ncclog", "返回报文信息:" + res);
                    var nodes = XDocument.Parse(res).Descendants("sendresult").Elements();
                    // Unlike the batch path, a missing resultcode yields an empty string here and
                    // counts as refused rather than throwing.
                    isTrans = (nodes.FirstOrDefault(r => r.Name == "resultcode")?.Value ?? "").Trim() == "1";
                    msg = nodes.FirstOrDefault(r => r.Name == "resultdescription")?.Value ?? "";
                }
                catch (Exception ex)
                {
                    isFail = true;
                    msg = ex.Message;
                    LogHelper.Write("ncclog", "异常信息:" + ex.Message + ex.StackTrace);
                }
                finally
                {
                    // As a batch send: the send log, the bill marked transferred when taken or on
                    // an error, and the work order's state (2 taken, 3 refused, 1 error).
                    EntityObject objData = EntityObjectFactory.GetInstance(Context, 2275352).CreateObject();
                    objData.SetProperty("OrganizationID", bill.HeaderData.ContainsKey("organizationid") ? bill.HeaderData["organizationid"].Value.ToString() : "");
                    objData.SetProperty("BillNo", bill.HeaderData.ContainsKey("billno") ? bill.HeaderData["billno"].Value.ToString() : "");
                    objData.SetProperty("SendDateTime", DateTime.Now);
                    objData.SetProperty("EntityID", bill.EntityID);
                    objData.SetProperty("RecPayBillTypeID", bill.RecPayBillTypeID);
                    objData.SetProperty("SendConetent", xml);
                    objData.SetProperty("ResCentent", res.Length > 1000 ? res.Substring(0, 999) : res);
                    // msg is cut to 999 characters when longer than 1000, so the returned text
                    // matches what is stored in FailMsg and TransStatus.
                    msg = msg.Length > 1000 ? msg.Substring(0, 999) : msg;
                    objData.SetProperty("FailMsg", msg);
                    this.Context.SaveChanges();

                    int id = bill.HeaderData.ContainsKey("id") ? Convert.ToInt32(bill.HeaderData["id"].Value.ToString()) : 0;
                    // The source bill is looked up in the entity named by bill.EntityID using the
                    // header "id" value, or 0 when that value is absent.
                    EntityObject source = EntityObjectFactory.GetInstance(Context, bill.EntityID).FindFirst(" ID={0} ", new object[] { id });
                    if (source != null && (isTrans || isFail))
                    {
                        source.SetProperty("isTrans", 1);
                    }
                    EntityObject order = EntityObjectFactory.GetInstance(Context, 2275327).FindFirst(" ID={0} ", new object[] { bill.ID });
                    if (order != null)
                    {
                        // A thrown send gives 1 and wins over everything else; an accepted one
                        // gives 2; a refusal or a reply without resultcode gives 3.
                        order.SetProperty("State", isFail ? 1 : isTrans ? 2 : 3);
                        order.SetProperty("TransStatus", msg);
                    }
                    this.Context.SaveChanges();
                }
                // Returns the reply description, the error message, or an empty string when the
                // reply carried no description.
                return msg;
            }
            catch (Exception ex)
            {
                // Errors before the send (type lookup, configuration keys, XML building) are
                // returned as bare message text, and no log row is written for them.
                return ex.Message;
            }
        }

        /// <summary>
        /// XML序列化（将报文实例对象序列化为XML字符串）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="myObject"></param>
        /// <returns></returns>
        public static string ObjToXml<T>(T myObject)
        {
            // A null object yields an empty string instead of being serialized.
            if (myObject != null)
            {
               
                XmlSerializer xmlser = new XmlSerializer(typeof(T));
                MemoryStream ms = new MemoryStream();
                // The writer encodes UTF-8 into the memory stream, and the same encoding is used
                // to read it back below.
                XmlTextWriter xtxtW = new XmlTextWriter(ms, Encoding.UTF8);//指定编码格式
                xtxtW.Formatting = System.Xml.Formatting.None; //XmlTextWriter提供Indentation、IndentChar属性以控制是否每一个节点单独从新行开始、新行缩进的字符
                xmlser.Serialize(xtxtW, myObject);
                // The stream is rewound so the reader starts at the first byte written.
                ms.Position = 0;

                StringBuilder sr = new StringBuilder();

                using (StreamReader sw = new StreamReader(ms, Encoding.UTF8))
                {
                    string strTmp = string.Empty;
                    // Lines are joined without separators, so any line breaks in the serialized
                    // text are dropped; with Formatting.None there are normally none.
                    while ((strTmp = sw.ReadLine()) != null)
                    {
                        sr.Append(strTmp);
                    }
                    sw.Close();
                }
                xtxtW.Close();
                return sr.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Post方式传送报文信息
        /// </summary>
        /// <param name="url">传送URL</param>
        /// <param name="postData">传送的报文</param>
        /// <returns></returns>
        public static string PostData(string url, string postData)
        {
            try
            {
                #region http

                HttpWebRequest req = null;

                // Only https URLs change the ServicePointManager settings. These are process-wide
                // and apply to every later request in the process, not only this one.
                if (url.StartsWith("https", System.StringComparison.OrdinalIgnoreCase))
                {
                    req = WebRequest.Create(url) as HttpWebRequest;
                    //SSL请求
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);//验证服务器端证书
                    req.ProtocolVersion = HttpVersion.Version11;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    req.KeepAlive = false;
                    ServicePointManager.CheckCertificateRevocationList = true;// 验证证书吊销列表
                    ServicePointManager.DefaultConnectionLimit = 100;// 建立连接上限
                    ServicePointManager.Expect100Continue = false;
                }
                else
                {
                    req = (HttpWebRequest)WebRequest.Create(url);
                }
                init_Request(ref req);
                req.Method = "POST";
                req.Timeout = 300000;
                req.ContentType = "text/xml;application/x-www-form-urlencoded; charset=utf-8";
                req.Referer = null;
                req.AllowAutoRedirect = true;
                req.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                req.Accept = "*/*";
                // The body is sent as UTF-8 bytes, matching the charset in ContentType and the
                // ObjToXml output.
                byte[] bytes = Encoding.UTF8.GetBytes(postData);
                Stream reqstream = req.GetRequestStream();
                reqstream.Write(bytes, 0, bytes.Length);
                reqstream.Close();

                // GetResponse throws for non-success status codes. That lands in the catch and is
                // rethrown with the prefix.
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                //获取响应内容
                Stream stream = resp.GetResponseStream();
                String responseContent = string.Empty;
                // The using block disposes the StreamReader, which also closes the response
                // stream.
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    responseContent = streamReader.ReadToEnd();
                }
                return responseContent;
                #endregion
            }
            catch (System.Exception ex)
            {
                // Every failure is rethrown as a plain Exception carrying only the message text,
                // so callers see the original message but not its type or stack trace.
                throw new Exception("调用传送接口异常:" + ex.Message);
            }

        }

       
        #region 方法
        /// <summary> 
        /// 对X.509服务器证书进行验证的方法 
        /// </summary> 
        /// <param name="sender"></param> 
        /// <param name="certificate"></param> 
        /// <param name="chain"></param> 
        /// <param name="errors"></param> 
        /// <returns></returns> 
        private static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // A server certificate is accepted only when the platform reported no policy errors.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// 初始化响应内容
        /// </summary>
        /// <param name="request"></param>
        private static void init_Request(ref HttpWebRequest request)
        {
            // Accept and Timeout set here are overwritten by PostData after this call returns.
            request.Accept = "text/json,*/*;q=0.5";
            request.Headers.Add("Accept-Charset", "utf-8;q=0.7,*;q=0.7");
            request.Headers.Add("Accept-Encoding", "gzip, deflate, x-gzip, identity; q=0.9");
            // Only gzip replies are decompressed automatically.
            request.AutomaticDecompression = DecompressionMethods.GZip;
            request.Timeout = 8000;
        }
        #endregion


        /// <summary>
        /// Takes only a context and returns nothing. Results are reported per scheme through
        /// BaseFunc.WriteLog.
        /// </summary>
        public void AutoTransVoucherData(ObjectContext objContext)
        {
            if (this.Context == null)
            {
                this.Context = objContext;
            }
            // The schemes of the export types that name this class: for each, the approved bills
            // not yet transferred since the export type's TransBeginDate (else today), at most
            // 100, in its organisations when it names any.
            RecPayTransData dal = new RecPayTransData { Context = this.Context };
            // Records of entity map 2275340 are matched on ServerClassName equal to this class's
            // full name, so only export types bound to this class are processed. Their primary key
            // is the TypeID passed to InitPortConfig.
            foreach (EntityObject port in EntityObjectFactory.GetInstance(this.Context, 2275340).Find(" ServerClassName={0} ", new object[] { GetType().FullName }))
            {
                string msg = "";
                Dictionary<string, string> dic = dal.InitPortConfig((int)port.PrimaryKeyValue, ref msg);
                // A TransBeginDate value that DateTime.Parse cannot read throws and stops the
                // whole run.
                DateTime begin = dic.ContainsKey("TransBeginDate") ? DateTime.Parse(dic["TransBeginDate"]) : DateTime.Now.Date;
                foreach (EntityObject scheme in EntityObjectFactory.GetInstance(this.Context, 2275332).Find(" RecPayBillExportTypeID={0} ", new object[] { port.PrimaryKeyValue }))
                {
                    // The window ends at midnight after today, so bills from all of today fall
                    // inside it. For example, a run at 15:00 covers from begin up to the next
                    // day's 00:00.
                    List<int> ids = ApprovedBills.Find(this.Context, scheme, begin, DateTime.Now.Date.AddDays(1), 100);
                    if (ids.Count > 0)
                    {
                        // OrgID 0 is passed, and each scheme's result is logged separately, so one
                        // scheme's failure text does not hide another's.
                        string result = TransRecPayTransData((int)scheme.PrimaryKeyValue, 0, ids);
                        BaseFunc.WriteLog("实体EntityID:" + scheme.GetProperty("EntityID") + "的单据发送结果为：" + result);
                    }
                }
            }
        }




    }

    #region 用友传送报文体
    /// <summary>
    /// Root element of the message. Its string properties become attributes, filled from the
    /// configuration dictionary in GetTransXml, and the nested bill becomes its child element.
    /// </summary>
    public class ufinterface
    {
        public ufinterface()
        {
        }

        [XmlAttribute(AttributeName = "account")]
        public string account { get; set; }

        [XmlAttribute(AttributeName = "billtype")]
        public string billtype { get; set; }

        [XmlAttribute(AttributeName = "isexchange")]
        public string isexchange { get; set; }

       

        [XmlAttribute(AttributeName = "replace")]
        public string replace { get; set; }

        [XmlAttribute(AttributeName = "sender")]
        public string sender { get; set; }

        [XmlAttribute(AttributeName = "filename")]
        public string filename { get; set; }

        [XmlAttribute(AttributeName="operator")]
        public string @operator { get; set; }
        [XmlElement("bill")]
        public bill bill { get; set; }

    }

    /// <summary>
    /// The bill element carries the id attribute and the single billhead.
    /// </summary>
    public class bill
    {
        public bill()
        {
        }

        [XmlAttribute(AttributeName = "id")]
        public string id { get; set; }

        [XmlElement("billhead")]
        public billhead billhead { get; set; }
    }

    /// <summary>
    /// Head fields serialize as child elements in declaration order, followed by bodys.
    /// </summary>
    public class billhead
    {
        public billhead()
        {
        }
        [XmlElement("pk_group")]
        public string pk_group { get; set; }

        [XmlElement("billdate")]
        public string billdate { get; set; }

         [XmlElement("syscode")]
        public string syscode { get; set; }

        [XmlElement("pk_billtype")]
        public string pk_billtype { get; set; }

        [XmlElement("pk_org")]
        public string pk_org { get; set; }


        [XmlElement("pk_tradetype")]
        public string pk_tradetype { get; set; }

        [XmlElement("billmaker")]
        public string billmaker { get; set; }

        [XmlElement("billstatus")]
        public string billstatus { get; set; }


        [XmlElement("isreded")]
        public string isreded { get; set; }

        [XmlElement("def3")]
        public string def3 { get; set; }

        [XmlElement("scomment")]
        public string scomment { get; set; }
        [XmlElement("bodys")]
        public bodys bodys { get; set; }
    }

    /// <summary>
    /// The list is created up front so AddRange can be called directly. XmlElement on the list
    /// writes each entry as a repeated item element directly inside bodys, with no extra wrapper.
    /// </summary>
    public class bodys
    {
        public bodys()
        {
        }
        [XmlElement("item")]
        public List<item> item { get; set; } = new List<item>();
    }

    /// <summary>
    /// One body line. Every value is a string copied from the body data, so amounts and rates keep
    /// whatever text form the source gives them.
    /// </summary>
    public class item
    {
        public item()
        {
        }

        [XmlElement("rate")]
        public string rate { get; set; }

        [XmlElement("objtype")]
        public string objtype { get; set; }
     
        [XmlElement("scomment")]
        public string scomment { get; set; }

        [XmlElement("taxrate")]
        public string taxrate { get; set; }

        [XmlElement("taxcodeid")]
        public string taxcodeid { get; set; }

        [XmlElement("pk_balatype")]
        public string pk_balatype { get; set; }

        [XmlElement("cashaccount")]
        public string cashaccount { get; set; }

        [XmlElement("prepay")]
        public string prepay { get; set; }

        [XmlElement("notax_de")]
        public string notax_de { get; set; }
         
        [XmlElement("money_de")]
        public string money_de { get; set; }

        [XmlElement("supplier")]
        public string supplier { get; set; }

        [XmlElement("local_money_de")]
        public string local_money_de { get; set; }

        [XmlElement("pk_currtype")]
        public string pk_currtype { get; set; }
         
        [XmlElement("payaccount")]
        public string payaccount { get; set; }

        [XmlElement("subjcode")]
        public string subjcode { get; set; }

        [XmlElement("def5")]
        public string def5 { get; set; }

        [XmlElement("def79")]
        public string def79 { get; set; }

        [XmlElement("def1")]
        public string def1 { get; set; }
    }

    /// <summary>
    /// Has the same head elements as billhead up to def3, without scomment or bodys.
    /// </summary>
    public class PayBillHead
    {
        public PayBillHead()
        {
        }

        [XmlElement("pk_group")]
        public string pk_group { get; set; }

        [XmlElement("billdate")]
        public string billdate { get; set; }

        [XmlElement("syscode")]
        public string syscode { get; set; }

        [XmlElement("pk_billtype")]
        public string pk_billtype { get; set; }

        [XmlElement("pk_org")]
        public string pk_org { get; set; }

        [XmlElement("pk_tradetype")]
        public string pk_tradetype { get; set; }

        [XmlElement("billmaker")]
        public string billmaker { get; set; }

        [XmlElement("billstatus")]
        public string billstatus { get; set; }

        [XmlElement("isreded")]
        public string isreded { get; set; }

        [XmlElement("def3")]
        public string def3 { get; set; }
    }
    #endregion
}
