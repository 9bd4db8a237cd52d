/*
 * Sends refund and refund-status requests for the "KFT" pay channel to a pay service over HTTP,
 * logs each reply in a per-refund log entity, and on success writes the refund number back onto
 * the matching payment records. The public RefundByOrderNo and RefundByTransNo methods build a
 * request keyed by order or transaction number and pass it through RefundCall, which lazily
 * creates the web client and parses the URL-decoded JSON reply. Each parsed reply goes to SaveLog,
 * and successful refunds with an explicit source also go to SaveRefundStatus. RefundQueryAll
 * replays pending log rows through the same path against the query endpoint, selecting them by the
 * IsNeedQuery flag that SaveLog sets.
 */
using System;
using System.Collections;
using System.Text;
using System.Data.SqlClient;
using System.Data.Common;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;

using System.Web;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.AccountCheck{
    public class PayRefundKFT : RuntimeBusiLogic{
		/// <summary>
		/// Created on the first RefundCall and reused for every later call on this instance, so the
		/// base URL is resolved only once.
		/// </summary>
		private CheckAccountWeb CheckWebClient;
        #region 统一参数
        /// <summary>
        /// Empty until initURL fills it; it is read only when the web client is first built.
        /// </summary>
        private string _URLBase = "";
        /// <summary>
        /// Relative endpoint paths handed to the client; the query path serves both order-number
        /// and transaction-number lookups, while a new refund uses one of the two refund paths.
        /// </summary>
        private string _PayRefundURL  = "/api/Pay/Refund";
        private string _PayRefundByTransNoURL = "/api/Pay/RefundByChannelNo";
        private string _PayRefundQueryURL = "/api/Pay/QueryRefundOrderStatus";
        #endregion
        /// <summary>获取url地址
        /// </summary>
        private void initURL() {
            if (String.IsNullOrEmpty(_URLBase)){
                _URLBase = BaseFunc.GetJallevexPayUrl(this.Context);
            }

            // The fixed address is used only when the configured pay URL also comes back empty.
            if (String.IsNullOrEmpty(_URLBase)){
                _URLBase = "http://pay.example:8084";
            }
        }
        /// <summary> 按订单号Refund
        /// </summary>
        public Hashtable RefundByOrderNo(string OrderNo, RefundSourceType sourceType) {
            // Wraps the bool result as status 1 or 0 plus msg; on success msg holds the channel or
            // order number from the reply, which is also stored as the refund number.
            Hashtable rstHash = new Hashtable();
            string rtnMsg = "";
            bool rst = RefundByOrderNo(OrderNo,false, sourceType,out rtnMsg);
            rstHash["status"] = rst? 1:0;
            rstHash["msg"] = rtnMsg;
            if (rst) {
                // Only this overload, which takes an explicit source, writes the refund back onto
                // payment records; the transaction key is passed as "" so only the order number
                // can match.
                SaveRefundStatus(sourceType, OrderNo, "", rtnMsg);
            }
            return rstHash;
        }
        /// <summary> 按订单号Refund
        /// </summary>
        public Hashtable RefundByOrderNo(string OrderNo) {
            Hashtable rstHash = new Hashtable();
            string rtnMsg = "";
            // Defaults to the core source and, unlike the overload above, leaves payment records
            // untouched; only the log row is written.
            bool rst = RefundByOrderNo(OrderNo, false, RefundSourceType.core, out rtnMsg);
            rstHash["status"] = rst ? 1 : 0;
            rstHash["msg"] = rtnMsg;
            return rstHash;
        }
        /// <summary> 按交易单号Refund
        /// </summary>
        public Hashtable RefundByTransNo(string TransNo, RefundSourceType sourceType) {
            Hashtable rstHash = new Hashtable();
            string rtnMsg = "";
            bool rst = RefundByTransNo(TransNo, false, sourceType,out rtnMsg);
            rstHash["status"] = rst ? 1 : 0;
            rstHash["msg"] = rtnMsg;
            if (rst) {
                // Mirror of the order-number case: only the transaction number is supplied as a
                // key.
                SaveRefundStatus(sourceType, "", TransNo, rtnMsg);
            }
            return rstHash;
        }
        /// <summary> 按交易单号Refund
        /// </summary>
        public Hashtable RefundByTransNo(string TransNo) {
            Hashtable rstHash = new Hashtable();
            string rtnMsg = "";
            // Same as the order-number default: core source, no write-back.
            bool rst = RefundByTransNo(TransNo, false, RefundSourceType.core, out rtnMsg);
            rstHash["status"] = rst ? 1 : 0;
            rstHash["msg"] = rtnMsg;
            return rstHash;
        }
        /// <summary>
        /// Reverses the UIRequest values that SaveLog stores, so a replayed log row is refunded
        /// under the source it was first requested with; refundReq is stored with the same value as
        /// ticket, so it comes back as ticket, and any unknown value falls back to core.
        /// </summary>
        private RefundSourceType GetRefundSourceType( int UIID) {
            switch( UIID){
                case 2273681:
                    return RefundSourceType.ticket;
                case 2275039:
                    return RefundSourceType.claim;
                case 2275218:
                    return RefundSourceType.core;
                default:
                    return RefundSourceType.core;
            }
        }
        /// <summary>
        /// Returns counts under "success" and "fail" plus every reply message, one per line; with
        /// no pending rows both counts are 0 and msg is empty.
        /// </summary>
        public Hashtable RefundQueryAll() {
            Hashtable rstHash = new Hashtable();
            string rtnMsg = "";
            int maxSuccess = 0, maxFail = 0;
            StringBuilder strMessage=new StringBuilder();
            //  筛选过去的订单
            EntityObjectList objList =EntityObjectFactory.GetInstance(Context,2274817).Find(
                "ChannelType={0} and IsNeedQuery={1} and RequestDate<{2}",
                new object[] { "KFT", true,Toolkit.GetServerTime(Context).AddDays( -3)}
                );
            // Rows selected above are KFT log entries still flagged IsNeedQuery whose RequestDate
            // is more than three days before the server time; a row requested yesterday waits for
            // a later run.
            if (objList != null && objList.Count > 0) {
                foreach (EntityObject obj in objList) {
                    RefundSourceType sourceType = GetRefundSourceType(Convert.ToInt32( obj.GetProperty("UIRequest")));
                    string tmpOrderNo = obj.GetProperty("OrderNoOriginal").ToString();
                    string tmpTransNo = obj.GetProperty("TransNoOriginal").ToString();
                    bool isSuccess;
                    
                    // The order number wins when both are present, and the transaction number is
                    // used only when the order number is empty; passing true sends either one to
                    // the status-query endpoint.
                    if (!string.IsNullOrEmpty(tmpOrderNo)) {
                        isSuccess = RefundByOrderNo(tmpOrderNo,true, sourceType, out rtnMsg);
                    }
                    else {
                        isSuccess = RefundByTransNo(tmpTransNo, true, sourceType, out rtnMsg);
                    }
                    if (isSuccess) {
                        maxSuccess++;
                        // Write-back gets both keys here, so payment records can match on either
                        // number.
                        SaveRefundStatus(sourceType, tmpOrderNo, tmpTransNo, rtnMsg);
                    }
                    else {
                        maxFail++;
                    }
                    // Failure messages are appended too, including empty ones when a reply carried
                    // no failure details.
                    strMessage.AppendLine(rtnMsg);
                }
            }
            rstHash["success"] = maxSuccess;
            rstHash["fail"] = maxFail;
            rstHash["msg"] = strMessage.ToString ();
            return rstHash;
        }
        /// <summary> 提交报文并提取结果,
        /// </summary>
        private bool RefundByOrderNo(string OrderNo, bool isQuery, RefundSourceType sourceType, out string rtnMsg) {
            //准备提交数据包
            KFTPayRefundRequest RefundReq = new KFTPayRefundRequest();
            // The isQuery flag selects the query endpoint instead of the refund endpoint; the
            // payload is the same order-number request either way.
            RefundReq.orderNo = OrderNo;
            KFTPayRefundRRespone PostRst;
            //   发送接收
            bool rst= RefundCall( isQuery? _PayRefundQueryURL: _PayRefundURL, RefundReq.ToString(), out rtnMsg, out PostRst);
            if (PostRst != null) {
                // The log is keyed by the given order number plus the channel number from the
                // reply, so a log row gains both keys even when only one was sent; no log is
                // written when no reply was parsed.
                SaveLog(OrderNo, PostRst.channelNo, isQuery,sourceType, PostRst);
            }
            return rst;
        }
        /// <summary> 提交报文并提取结果,
        /// </summary>
        private bool RefundByTransNo(string TransNo, bool isQuery, RefundSourceType sourceType, out string rtnMsg) {
            //准备提交数据包
            KFTPayRefundByChannelNoRequest RefundReq = new KFTPayRefundByChannelNoRequest();
            RefundReq.channelNo = TransNo;
            KFTPayRefundRRespone PostRst;
            //   发送接收
            bool rst = RefundCall(isQuery? _PayRefundQueryURL: _PayRefundByTransNoURL, RefundReq.ToString(), out rtnMsg, out PostRst);
            if (PostRst != null) {
                // Here the order number comes from the reply and the transaction number from the
                // caller.
                SaveLog(PostRst.orderNo, TransNo, isQuery, sourceType, PostRst);
            }
            return rst;
        }
        /// <summary> 提交报文并提取结果,
        /// </summary>
        private bool RefundCall(string PostURL,string PostData, out string rtnMsg, out KFTPayRefundRRespone PostRst) {
            // The first call resolves the URL and builds the client; later calls skip this.
            if (CheckWebClient == null) {
                initURL();
                CheckWebClient = new CheckAccountWeb(_URLBase);
            }
            rtnMsg = "";
            bool rst = false;
            PostRst = null;
            try {
                //发送
                if (CheckWebClient.call(PostURL, PostData)) {
                    string PostContent = CheckWebClient.getResContent();
                    //    处理结果
                    if (!String.IsNullOrEmpty(PostContent)) {
                        // The body is URL-decoded before JSON parsing; if parsing throws, PostRst
                        // stays null and the caller writes no log.
                        PostRst = Newtonsoft.Json.JsonConvert.DeserializeObject<KFTPayRefundRRespone>(HttpUtility.UrlDecode(PostContent));
                        if (PostRst != null) {
                            //成功而且确认退票
                            if (PostRst.success && PostRst.status == 1) {
                                rst = true;
                                if (!String.IsNullOrEmpty( PostRst.channelNo)) {
                                    // The channel number is preferred as the message and the order
                                    // number is used only when it is absent; with neither, the
                                    // result is true but the message stays empty.
                                    rtnMsg = PostRst.channelNo;
                                }
                                else if (!String.IsNullOrEmpty(PostRst.orderNo)) {
                                    rtnMsg = PostRst.orderNo;
                                }
                            }
                            else if (!String.IsNullOrEmpty( PostRst.failureDetails)) {
                                rtnMsg = String.Format("状态:{0},描述:{1}", PostRst.statusName, PostRst.failureDetails);
                            }
                        }
                        else {
                            rtnMsg = "请求返回解析失败";
                        }
                    }
                    else {
                        rtnMsg = "返回结果为空";
                    }
                }
                else {
                    rtnMsg = CheckWebClient.getErrInfo();
                }
            }
            catch(Exception ex) {
                rtnMsg = ex.Message;
            }
            return rst;
        }
        /// <summary> 回写退票标志，
        /// </summary>
        private void SaveRefundStatus(RefundSourceType sourceType,string OrderNo,string transNo, string channelNo) {
            EntityObjectFactory b;
            EntityObject obj;
            EntityObjectList objList;
            OrQualifier myqu;
            // Core and claim sources try this entity first. A claim source stops after this block
            // whether or not a row matched, while core falls through to the next block when
            // nothing was found.
            if (sourceType == RefundSourceType.core || sourceType == RefundSourceType.claim) {
                //  PayLog回写
                b = EntityObjectFactory.GetInstance(Context, 2274100);
                // Each key matches only when it is non-empty, so a "" key never matches rows with
                // an empty number; for example, OrderNo "A1" with transNo "" matches only rows
                // whose OrderNo is "A1".
                myqu = new OrQualifier(new Qualifier[] { 
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("OrderNo", new EqualsPredicate(OrderNo)),
                                new ColumnQualifier("OrderNo", new NotEqualPredicate(""))
                            }),
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("TransNo", new EqualsPredicate(transNo)),
                                new ColumnQualifier("TransNo", new NotEqualPredicate(""))
                            })
                        });
                // Only the first match is updated here, unlike the later blocks, which update
                // every match.
                obj =b.FindFirst(myqu);
                if (obj != null) {
                    obj.SetProperty("isSuccess", false );
                    obj.SetProperty("RefundUserID", Context.UserID);
                    obj.SetProperty("RefundDate",Toolkit.ServerCurrentTime());
                    obj.SetProperty("RefundSource", (int)sourceType);
                    obj.SetProperty("RefundNo", channelNo);
                    obj.SetProperty("isCorrent", true);
                    // Saving and returning here means a match in this entity ends the write-back;
                    // the later entities are not touched.
                    Context.SaveChanges();
                    return;
                }
            }
            // Core, ticket and refundReq sources try the next two entities in order and stop at
            // the first one with any matching rows; with no match in either, nothing is saved.
            if(sourceType == RefundSourceType.core || sourceType == RefundSourceType.ticket || sourceType == RefundSourceType.refundReq) {
                b = EntityObjectFactory.GetInstance(Context, 2272928);
                myqu = new OrQualifier(new Qualifier[] {
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("PayNo", new EqualsPredicate(OrderNo)),
                                new ColumnQualifier("PayNo", new NotEqualPredicate("")),
                            }),
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("TransNo", new EqualsPredicate(transNo)),
                                new ColumnQualifier("TransNo", new NotEqualPredicate(""))
                            })
                        });
                // Every matching row gets the same refund user, date, source and number.
                objList = b.Find (myqu);
                if (objList != null && objList.Count > 0) {
                    foreach (EntityObject objTmp in objList) {
                        objTmp.SetProperty("RefundUserID", Context.UserID);
                        objTmp.SetProperty("RefundDate", Toolkit.ServerCurrentTime());
                        objTmp.SetProperty("RefundSource", (int)sourceType);
                        objTmp.SetProperty("RefundNo", channelNo);
                    }
                    Context.SaveChanges();
                    return;
                }
                // Reached only when the previous entity had no match; this one is keyed on
                // PaymentNo instead of PayNo.
                b = EntityObjectFactory.GetInstance(Context, 2272842);
                myqu = new OrQualifier(new Qualifier[] { 
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("PaymentNo", new EqualsPredicate(OrderNo)),
                                new ColumnQualifier("PaymentNo", new NotEqualPredicate("")),
                            }),
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("TransNo", new EqualsPredicate(transNo)),
                                new ColumnQualifier("TransNo", new NotEqualPredicate(""))
                            })
                        });
                objList =b.Find(myqu);
                if (objList != null && objList.Count > 0) {
                    foreach (EntityObject objTmp in objList) {
                        objTmp.SetProperty("RefundUserID", Context.UserID);
                        objTmp.SetProperty("RefundDate",Toolkit.ServerCurrentTime());
                        objTmp.SetProperty("RefundSource", (int)sourceType);
                        objTmp.SetProperty("RefundNo", channelNo);
                    }
                    Context.SaveChanges();
                    return;
                }
            }
        }
        /// <summary> 记录退票日志，
        /// </summary>
        private void SaveLog(string OrderNo, string TransNo, bool isQuery, RefundSourceType sourceType, KFTPayRefundRRespone PostRst) {
            // Null keys become "" so the non-empty guards in the query below keep them from
            // matching.
            OrderNo =BaseFunc.isNull (OrderNo,"").ToString ();
            TransNo = BaseFunc.isNull(TransNo,"").ToString();
            EntityObjectFactory b=EntityObjectFactory.GetInstance(Context,2274817);
            // Keeps one log row per refund: an existing KFT row matching either key is reused, so
            // a later status query updates the row the refund request created.
            AndQualifier myqu = new AndQualifier(new Qualifier[] {
                new ColumnQualifier("ChannelType", new EqualsPredicate("KFT")),
                new OrQualifier(new Qualifier[] { 
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("OrderNoOriginal", new EqualsPredicate(OrderNo)),
                                new ColumnQualifier("OrderNoOriginal", new NotEqualPredicate("")),
                            }),
                            new AndQualifier(new Qualifier[] {
                                new ColumnQualifier("TransNoOriginal", new EqualsPredicate(TransNo)),
                                new ColumnQualifier("TransNoOriginal", new NotEqualPredicate(""))
                            })
                        })
            });
            EntityObject obj = b.FindFirst(myqu);
            if (obj == null) {
                // A new row starts unqueued, and only a status-8 reply below queues it.
                obj = b.CreateObject();
                obj.SetProperty("ChannelType", "KFT");
                obj.SetProperty("OrderNoOriginal", OrderNo);
                obj.SetProperty("TransNoOriginal",TransNo);
                obj.SetProperty("IsNeedQuery", false);
            }
            // Request details (source IDs, request date and user) are written only for a new
            // refund, so a status query keeps the original RequestDate that RefundQueryAll filters
            // on.
            if (!isQuery) {
                switch(sourceType) {
                    case RefundSourceType.core :
                        obj.SetProperty("UIRequest", 2275218);
                        break;
                    case RefundSourceType.claim:
                        obj.SetProperty("UIRequest", 2275039);
                        obj.SetProperty("EntityRequest", 2274100);
                        break;
                    case RefundSourceType.ticket:
                        obj.SetProperty("UIRequest", 2273681);
                        obj.SetProperty("EntityRequest", 2272928);
                        break;
                    case RefundSourceType.refundReq:
                        obj.SetProperty("UIRequest", 2273681);
                        obj.SetProperty("EntityRequest", 2272842);
                        break;
                    }
                obj.SetProperty("RequestDate", Toolkit.GetServerTime(Context));
                obj.SetProperty("SysUserID", Context.UserID);
            }
            // Every call, whether a query or a refund, stamps the last query time.
            obj.SetProperty("LastQueryDate", Toolkit.GetServerTime(Context));
            if (PostRst !=null) {
                obj.SetProperty("RepStatusCode", PostRst.status );
                obj.SetProperty("RepStatusName", PostRst.statusName );
                string errInfo = "";
                // This uses the same success test as RefundCall; success clears the queue flag, so
                // the row drops out of RefundQueryAll.
                if (PostRst.success && PostRst.status == 1) {
                    obj.SetProperty("IsSuccess", true);
                    obj.SetProperty("IsNeedQuery", false);
                    obj.SetProperty("RefundDate", Toolkit.GetServerTime(Context));
                }
                else {
                    obj.SetProperty("IsSuccess", false);
                    // Status 8 queues the row for a later status query.
                    if (PostRst.status == 8) {
                        obj.SetProperty("IsNeedQuery", true);
                    }
                    else if (!Convert.ToBoolean(BaseFunc.isEmpty (obj.GetProperty("IsNeedQuery"), false))) {
                        obj.SetProperty("IsNeedQuery", false);
                    }
                    // The error code and failure details are joined with no separator.
                    errInfo = String.Format("{0}{1}", PostRst.errorCode, PostRst.failureDetails);
                }
                // Missing original keys are filled from the reply but never overwritten, so the
                // row can be found by either number next time.
                if (!string.IsNullOrEmpty(PostRst.orderNo) && string.IsNullOrEmpty(BaseFunc.isNull(obj.GetProperty("OrderNoOriginal"), "").ToString())) {
                    obj.SetProperty("OrderNoOriginal", PostRst.orderNo);
                }
                if (!string.IsNullOrEmpty(PostRst.channelNo) && string.IsNullOrEmpty(BaseFunc.isNull(obj.GetProperty("TransNoOriginal"), "").ToString())) {
                    obj.SetProperty("TransNoOriginal", PostRst.channelNo);
                }
                // Capped at 256 characters; for example, a 300-character text keeps only its first
                // 256.
                if (errInfo.Length > 256) {
                    errInfo = errInfo.Substring(0, 256);
                }
                obj.SetProperty("errInfo", errInfo);
            }
            Context.SaveChanges();
        }
    }
}
