/*
 * Downloads daily transaction statements for configured merchants or accounts from a payment
 * service and turns them into hashtables or rows of the jzPayCheckList family of tables. Most
 * customers go through the CheckAccountWeb client against KFT endpoints; customers whose PortType
 * is GDRC go through a signed, encrypted two-step file download. The UpdateCheckList methods then
 * run one batched T-SQL script per customer and period that resets rows, links refunds, matches
 * statement rows to internal journal records by TransNo and sets CheckResult codes, and finally
 * call UpdatePoudage to copy fees onto matched records. The CheckWebClient field and _URLBase are
 * created on first use and reused for the life of the instance. A day's statement must be saved
 * before UpdateCheckList for that day can match anything.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.MetaData;
using Jallevex.Runtime.BusiLogic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jallevex.ExtendPort.Data.AccountCheck
{
    /// <summary>
    /// 快付通对账
    /// </summary>
    public class AccountCheckKFT : RuntimeBusiLogic
    {
        /// <summary>
        /// Shared web client for the KFT endpoints, created after initURL by whichever query method
        /// runs first and reused by all later calls on this instance. CheckListCommon calls it
        /// without creating it, so both of its callers create it beforehand. UploadDeviceinfo
        /// leaves this field alone because it declares a local variable of the same name.
        /// </summary>
        private CheckAccountWeb CheckWebClient;
        /// <summary>
        /// Base address for CheckWebClient. It stays empty until initURL runs, and once set it is
        /// never recomputed, so a changed setting is only seen by a new instance.
        /// </summary>
        private string _URLBase = "";
        private string CheckAccountPortURL = "/api/TransactionFlow/QueryTransactionFlowsByUser";
        /// <summary>
        /// Relative paths passed to CheckAccountWeb.call together with the base address. The
        /// per-property path serves the account queries, the per-merchant path serves the merchant
        /// queries and CheckListAndSave, and the order-payment path serves
        /// QueryOrderPaymentAndSave.
        /// </summary>
        private string CheckAccountByPropertyURL = "/api/TransactionFlow/QueryTransactionFlowsByProperty";
        private string CheckAccountByPropertyMerchantURL = "/api/TransactionFlow/QueryTransactionFlowsByPropertyMerchant";//下载对账单（按商户）
        private string QueryOrderPayURL = "/api/Pay/QueryOrderPaymentByProperty";
        private string UploadDeviceinfoUrl = "api/Merchant/UploadDeviceInfo";
        /// <summary>
        /// Fills _URLBase in two steps. It first asks BaseFunc.GetJallevexPayUrl for the current
        /// Context, and only if that still leaves the value empty does it fall back to the built-in
        /// default address. The first test skips the lookup once _URLBase holds a value, so
        /// repeated calls do no work. Every caller runs it right before constructing a
        /// CheckAccountWeb.
        /// </summary>
        private void initURL()
        {
            if (string.IsNullOrEmpty(_URLBase))
            {
                _URLBase = BaseFunc.GetJallevexPayUrl(Context);
            }

            if (string.IsNullOrEmpty(_URLBase))
            {
                _URLBase = "http://pay.example:8084";
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal: ab'c
        /// becomes ab''c, and null stays null. It is applied to customer numbers before they are
        /// placed into SQL text with string.Format. Applying it twice would double the quotes
        /// again, which is why the UpdateCheckList methods keep a raw copy for UpdatePoudage.
        /// </summary>
        private static string QuoteSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// 对账
        /// </summary>
        public Hashtable CheckAccountByUser(DateTime dtDate)
        {
            // Widens one calendar date to a whole day by formatting it with a fixed time of day
            // and parsing it back, so any time of day on dtDate is dropped. A value at 15:30
            // yields a range from 00:00:00 to 23:59:59 of the same date, which is then queried for
            // every account.
            return CheckAccountByUser(Convert.ToDateTime(dtDate.ToString("yyyy-MM-dd 00:00:00")), Convert.ToDateTime(dtDate.ToString("yyyy-MM-dd 23:59:59")));
        }

        /// <summary>
        /// Registers a device with a merchant at the payment service. It returns the string "1"
        /// only when the web call reports success; any other outcome returns "0", including system
        /// profile 669 being null or empty. It builds its own CheckAccountWeb on each call instead
        /// of using the shared field, so it does not depend on earlier calls on this instance.
        /// </summary>
        public string UploadDeviceinfo(string MerNumber, string ScanEquipCode)
        {
            if (SystemProfile.GetSystemProfileValueByID(this.Context, 669) != null && !string.IsNullOrEmpty(SystemProfile.GetSystemProfileValueByID(this.Context, 669)?.ToString()))
            {
                initURL();
                // Doubled braces are literal braces in String.Format, so MerNumber M1 and device
                // D1 produce {"secMerchantId":"M1","deviceId":"D1","status":"00"}.
                string reqstr = String.Format("{{\"secMerchantId\":\"{0}\",\"deviceId\":\"{1}\",\"status\":\"00\"}}"
                    , MerNumber, ScanEquipCode);

                CheckAccountWeb CheckWebClient = new CheckAccountWeb(_URLBase);
                if (CheckWebClient.call(UploadDeviceinfoUrl, reqstr))
                {
                    return "1"; ;
                }
                else
                {
                    return "0";
                }
            }
            return "0";
        }

        /// <summary>
        /// Queries every account returned by GetAllKFTOrgMerAccountID for the range, merges all
        /// results into one data table and collects one log line per account in msg. An account
        /// that fails only adds a failure line, and the other accounts still run. Merging uses the
        /// indexer, so when two accounts return the same key the later one replaces the earlier.
        /// Duplicates inside one account are already kept apart by CheckListCommon. With no
        /// accounts, data stays empty and msg holds a single fixed line.
        /// </summary>
        public Hashtable CheckAccountByUser(DateTime dtBeg, DateTime dtEnd)
        {
            StringBuilder strMsg = new StringBuilder();
            Hashtable htData = new Hashtable();
            Hashtable htOrgs = BaseFunc.GetAllKFTOrgMerAccountID(this.Context);
            if (htOrgs != null && htOrgs.Count > 0)
            {
                // Declared outside the loop and overwritten on every iteration through the out
                // parameters of the private query, so no value carries over from one account to
                // the next.
                Hashtable htRst = null;
                string errMsg = "";
                string strDes = "";
                // The label is just the date when both ends fall on the same calendar day;
                // otherwise it is both full timestamps joined by a hyphen. It only feeds the log
                // text.
                if (dtBeg.Date.Equals(dtEnd.Date))
                {
                    strDes = dtBeg.Date.ToString("yyyy-MM-dd");
                }
                else
                {
                    strDes = String.Format("{0}-{1}", dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                foreach (EntityObject eoOrg in htOrgs.Values)
                {
                    // The label uses the related organization when the account row has one, and
                    // otherwise the raw AccountId value, which is also the key passed to the
                    // query.
                    EntityObject eoObj = eoOrg.GetRelatedObject("OrganizationID");
                    string logg = "";
                    if (eoObj != null)
                    {
                        logg = String.Format("[{0}]{1}获取对账信息", eoObj.ToString(), strDes);
                    }
                    else
                    {
                        logg = String.Format("平台用户[{0}]{1}获取对账信息", eoOrg.GetProperty("AccountId").ToString(), strDes);
                    }
                    if (CheckAccountByUser(eoOrg.GetProperty("AccountId").ToString(), dtBeg, dtEnd, out htRst, out errMsg))
                    {
                        // A successful query can still carry a message, because CheckListCommon
                        // returns true with a no-transactions message when the service succeeds
                        // with an empty list; that message is appended after a colon.
                        strMsg.AppendLine(String.Format("{0}成功{1}", logg, errMsg.Length > 0 ? ":" + errMsg : ""));
                        if (htRst != null && htRst.Count > 0)
                        {
                            foreach (DictionaryEntry de in htRst)
                            {
                                htData[de.Key] = de.Value;
                            }
                        }
                    }
                    else
                    {
                        strMsg.AppendLine(String.Format("{0}失败:{1}", logg, errMsg));
                    }
                }
            }
            else
            {
                strMsg.AppendLine("没有获取到快付通进件信息");
            }
            return new Hashtable() {
                { "msg",strMsg.ToString()},
                { "data",htData}
            };
        }

        /// <summary>
        /// 对账
        /// </summary>
        public Hashtable CheckAccountByUser(string accountID, DateTime dtDate)
        {
            // Applies the same full-day widening as the parameterless overload, but for one
            // account.
            return CheckAccountByUser(accountID, Convert.ToDateTime(dtDate.ToString("yyyy-MM-dd 00:00:00")), Convert.ToDateTime(dtDate.ToString("yyyy-MM-dd 23:59:59")));
        }

        /// <summary>
        /// Public wrapper that turns the private out-parameter query into a hashtable with status 1
        /// or 0, msg and data, so callers can tell an empty success from a failure by status. The
        /// htData created here is discarded, because the out parameter always reassigns it.
        /// </summary>
        public Hashtable CheckAccountByUser(string accountID, DateTime dtBeg, DateTime dtEnd)
        {
            string errMsg = "";
            Hashtable htRst = new Hashtable();
            Hashtable htData = new Hashtable();
            bool bRst = CheckAccountByUser(accountID, dtBeg, dtEnd, out htData, out errMsg);
            htRst["status"] = bRst ? 1 : 0;
            htRst["msg"] = errMsg;
            htRst["data"] = htData;
            return htRst;
        }
        /// <summary>
        /// Makes sure the shared client exists, then builds a per-property request for one account.
        /// Start and end are set only when their year is after 1799, so DateTime.MinValue or
        /// another placeholder leaves that bound out of the request: passing default(DateTime) as
        /// dtBeg sends only the end time. The account ID is also passed as the key CheckListCommon
        /// uses to keep duplicate order numbers apart.
        /// </summary>
        private bool CheckAccountByUser(string accountID, DateTime dtBeg, DateTime dtEnd, out Hashtable htRst, out string errmsg)
        {
            if (CheckWebClient == null)
            {
                initURL();
                CheckWebClient = new CheckAccountWeb(this._URLBase);
            }

            KFTQueryTransByPropertyRequest Request = new KFTQueryTransByPropertyRequest();
            Request.accountId = accountID;
            if (dtBeg.Year > 1799)
            {
                Request.startTime = dtBeg.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (dtEnd.Year > 1799)
            {
                Request.endTime = dtEnd.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return CheckListCommon(CheckAccountByPropertyURL, Request.ToString(), accountID, out htRst, out errmsg);
        }

        #region 获取列表


        /// <summary>
        /// Shared KFT statement parser for the two list queries. It posts postData to URL,
        /// URL-decodes the reply body, deserializes it as JSON and converts each item into a
        /// hashtable keyed by order number. The method returns true when the service says success,
        /// even with zero items. An empty body, an unparsable reply, a service error or a transport
        /// error gives false, and errmsg says which. Any exception is caught and its message put in
        /// errmsg, so callers never see a throw from here.
        /// </summary>
        private bool CheckListCommon(string URL, string postData, string key, out Hashtable htRst, out string errmsg)
        {
            errmsg = "";
            htRst = new Hashtable();
            bool bSuccess = false;
            try
            {
                if (CheckWebClient.call(URL, postData))
                {

                    string JsonSource = CheckWebClient.getResContent();
                    if (!string.IsNullOrEmpty(JsonSource))
                    {
                        // The whole body is URL-decoded before it is deserialized, so the JSON
                        // parser always receives decoded text.
                        KFTQueryTransByPropertyRespone rst = Newtonsoft.Json.JsonConvert.DeserializeObject<KFTQueryTransByPropertyRespone>(System.Web.HttpUtility.UrlDecode(JsonSource));

                        if (rst != null)
                        {
                            if (rst.success)
                            {
                                // bSuccess is set before the items are examined, so an empty item
                                // list still counts as success and only adds a no-transactions
                                // message.
                                bSuccess = true;
                                if (rst.items != null && rst.items.Length > 0)
                                {
                                    foreach (KFTQueryTransByPropertyItem item in rst.items)
                                    {
                                        Hashtable htData = new Hashtable();
                                        // Amounts are divided by 100 as decimals and rounded to
                                        // two places away from zero, and refunds are negated. A
                                        // refund with amount 12345 and serviceChargeOrShare 62
                                        // gives amount -123.45 and poundage -0.62; the same item
                                        // as a payment gives 123.45 and 0.62. Decimal division
                                        // keeps the quotient exact before rounding.
                                        if (item.isRefund)
                                        {
                                            htData["isRefund"] = 1;
                                            htData["amount"] = Math.Round(item.amount * -1 / 100m, 2, MidpointRounding.AwayFromZero);
                                            htData["poundage"] = Math.Round(item.serviceChargeOrShare * -1 / 100m, 2, MidpointRounding.AwayFromZero);
                                        }
                                        else
                                        {
                                            htData["isRefund"] = 0;
                                            htData["amount"] = Math.Round(item.amount / 100m, 2, MidpointRounding.AwayFromZero);
                                            htData["poundage"] = Math.Round(item.serviceChargeOrShare / 100m, 2, MidpointRounding.AwayFromZero);
                                        }
                                        htData["channelNo"] = item.ChannelNo;
                                        htData["transdate"] = item.getkftTradeTime;
                                        htData["orderNo"] = item.orderNo;
                                        htData["originalOrderNo"] = item.originalId;
                                        htData["source"] = item.source;
                                        htData["tradeType"] = item.tradeType;

                                        // Duplicate order numbers within one reply are kept. The
                                        // second occurrence is stored under the order number, a
                                        // dot and the key, so order A1 from key X goes to A1.X. A
                                        // third occurrence of the same order writes to that same
                                        // composite key and replaces the second.
                                        if (htRst.ContainsKey(item.orderNo))
                                        {
                                            htRst[string.Format("{0}.{1}", item.orderNo, key)] = htData;
                                        }
                                        else
                                        {
                                            htRst[item.orderNo] = htData;
                                        }
                                    }
                                }
                                else
                                {
                                    errmsg = "没有查询到交易信息";
                                }
                            }
                            else
                            {
                                errmsg = rst.errorMessage;
                            }
                        }
                        else
                        {
                            errmsg = "请求返回解析失败";
                        }
                    }
                    else
                    {
                        errmsg = "返回结果为空";
                    }
                }
                else
                {
                    // On a transport failure the message comes from the client, not from a reply
                    // body.
                    errmsg = CheckWebClient.getErrInfo();
                }
            }
            catch (Exception ex)
            {
                errmsg = ex.Message;
            }
            return bSuccess;
        }

        #endregion

        /// <summary>
        /// 对账
        /// </summary>
        public Hashtable CheckAccountByMerchant(DateTime dtBeg, DateTime dtEnd)
        {
            // Merchant-number counterpart of the account loop. It walks the keys of
            // GetAllKFTOrgCustomerNumber, casting each to string, so a non-string key throws
            // InvalidCastException. It queries the per-merchant endpoint and merges results the
            // same way, with later duplicates across merchants replacing earlier ones. The values
            // of that table are not read here.
            StringBuilder strMsg = new StringBuilder();
            Hashtable htData = new Hashtable();
            Hashtable htOrgs = BaseFunc.GetAllKFTOrgCustomerNumber(this.Context);
            if (htOrgs != null && htOrgs.Count > 0)
            {
                Hashtable htRst = null;
                string errMsg = "";
                string strDes = "";
                if (dtBeg.Date.Equals(dtEnd.Date))
                {
                    strDes = dtBeg.Date.ToString("yyyy-MM-dd");
                }
                else
                {
                    strDes = String.Format("{0}-{1}", dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                foreach (DictionaryEntry kv in htOrgs)
                {
                    string logg = "";
                    logg = String.Format("商户号[{0}]{1}获取对账信息", kv.Key, strDes);

                    if (CheckAccountByMerchant((string)kv.Key, dtBeg, dtEnd, out htRst, out errMsg))
                    {
                        strMsg.AppendLine(String.Format("{0}成功{1}", logg, errMsg.Length > 0 ? ":" + errMsg : ""));
                        if (htRst != null && htRst.Count > 0)
                        {
                            foreach (DictionaryEntry de in htRst)
                            {
                                htData[de.Key] = de.Value;
                            }
                        }
                    }
                    else
                    {
                        strMsg.AppendLine(String.Format("{0}失败:{1}", logg, errMsg));
                    }
                }
            }
            else
            {
                strMsg.AppendLine("没有获取到快付通扫码配置信息");
            }
            return new Hashtable() {
                { "msg",strMsg.ToString()},
                { "data",htData}
            };
        }

        /// <summary>
        /// 对账
        /// </summary>
        public Hashtable CheckAccountByMerchant(string customerNumber, DateTime dtDate)
        {
            // Full-day widening for a single merchant, as with the account overloads.
            return CheckAccountByMerchant(customerNumber, Convert.ToDateTime(dtDate.ToString("yyyy-MM-dd 00:00:00")), Convert.ToDateTime(dtDate.ToString("yyyy-MM-dd 23:59:59")));
        }

        /// <summary>
        /// Wrapper with the same status, msg and data shape as the account wrapper.
        /// </summary>
        public Hashtable CheckAccountByMerchant(string customerNumber, DateTime dtBeg, DateTime dtEnd)
        {
            string errMsg = "";
            Hashtable htRst = new Hashtable();
            Hashtable htData = new Hashtable();
            bool bRst = CheckAccountByMerchant(customerNumber, dtBeg, dtEnd, out htData, out errMsg);
            htRst["status"] = bRst ? 1 : 0;
            htRst["msg"] = errMsg;
            htRst["data"] = htData;
            return htRst;
        }
        /// <summary>
        /// Uses the same request building and year guard as the account query, but filters by
        /// secMerchantId. The customer number also serves as the duplicate key in CheckListCommon.
        /// </summary>
        private bool CheckAccountByMerchant(string CustomerNumber, DateTime dtBeg, DateTime dtEnd, out Hashtable htRst, out string errmsg)
        {
            if (CheckWebClient == null)
            {
                initURL();
                CheckWebClient = new CheckAccountWeb(this._URLBase);
            }

            KFTQueryTransByPropertyMerchantRequest Request = new KFTQueryTransByPropertyMerchantRequest();
            Request.secMerchantId = CustomerNumber;
            if (dtBeg.Year > 1799)
            {
                Request.startTime = dtBeg.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (dtEnd.Year > 1799)
            {
                Request.endTime = dtEnd.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return CheckListCommon(CheckAccountByPropertyMerchantURL, Request.ToString(), CustomerNumber, out htRst, out errmsg);
        }

        /// <summary>
        /// 生成快付通对账表
        /// </summary>
        public Hashtable CheckListAndSave(DateTime dtDate)
        {
            // One-day shortcut: begin and end get the same value. The range loop still runs
            // exactly once, because it starts at midnight of that date, which is never later than
            // the date itself.
            return CheckListAndSave(dtDate, dtDate);
        }
        /// <summary>
        /// Downloads and saves statements for every merchant and every calendar day from dtBeg's
        /// date through dtEnd, one per-day call at a time. The num counter counts per-day calls,
        /// not rows. For example, two merchants and a range from day D midnight to day D+2 midnight
        /// give three days each, so num is 6, because a dtEnd at exactly midnight still passes the
        /// comparison for its own date.
        /// </summary>
        public Hashtable CheckListAndSave(DateTime dtBeg, DateTime dtEnd)
        {
            StringBuilder strMsg = new StringBuilder();
            int nums = 0;
            Hashtable htOrgs = BaseFunc.GetAllKFTOrgCustomerNumber(this.Context);
            if (htOrgs != null && htOrgs.Count > 0)
            {
                foreach (DictionaryEntry kv in htOrgs)
                {
                    DateTime startdt = dtBeg.Date;

                    while (startdt.CompareTo(dtEnd) <= 0)
                    {
                        Hashtable dtRst = CheckListAndSave((string)kv.Key, startdt);
                        startdt = startdt.AddDays(1);
                        // dtRst["msg"] is always present, because every path of the per-day
                        // method, including the GDRC branch, writes msg before returning.
                        strMsg.AppendLine(String.Format("商户号[{0}]{1}获取对账:{2}", kv.Key, startdt.ToString("yyyy-MM-dd"), dtRst["msg"].ToString()));
                        nums++;
                    }
                }
            }
            else
            {
                strMsg.AppendLine("没有获取到扫码配置信息");
            }
            return new Hashtable() {
                {"msg",strMsg.ToString()},
                {"num",nums}
            };
        }

        /// <summary>
        /// GDRC counterpart of the per-day save. It fetches and parses the day's file through
        /// GetQueryOrderPayment, replaces that customer's jzPayCheckList rows for the day with new
        /// rows, keeps one summary row per customer and date, and prunes older GDRC rows from
        /// jzPayCheckListActual. The caller's htRst receives nums, status and msg. Any status or
        /// msg that GetQueryOrderPayment wrote on failure is replaced at the end, because both
        /// branches of the final if set them.
        /// </summary>
        public Hashtable GDRCCheckListAndSave(string customerNumber, DateTime dtDate, Hashtable htRst)
        {
            string eMsg = "";
            bool result = false;
            try
            {
                // htRst is passed in so a failed download can record its reason there; a null
                // result then falls through to the empty-result message below.
                GDRCQueryTransByPropertyRespone rst = GetQueryOrderPayment(customerNumber, dtDate, htRst);
                if (rst != null)
                {
                    if (rst.success)
                    {
                        // This needs both a non-null list and a positive total from the file's
                        // header line. A file whose header says zero is treated as having no
                        // transactions, even if detail lines follow.
                        if (rst.items != null && rst.totalCount > 0)
                        {
                            htRst["nums"] = rst.totalCount;
                            int intNum = 0;
                            int numSource = 0;
                            int numRefund = 0;
                            BaseFunc.WriteLog(string.Format("Start {0}", customerNumber));

                            EntityObjectFactory eofCheckList = EntityObjectFactory.GetInstance(Context,
                                2274819);
                            EntityObjectFactory eofCheckListActual = EntityObjectFactory.GetInstance(Context,
                                2274820);

                            // Deletes this customer's detail rows whose TransTime lies from
                            // dtDate's midnight up to, but not including, the next midnight, so
                            // running the same day twice replaces rows instead of duplicating
                            // them. It runs only after a download with a positive count, so a
                            // failed download leaves earlier rows untouched. For example, dtDate
                            // at day D 10:00 deletes rows from D 00:00 up to D+1 00:00.
                            string sql = string.Format(" delete from jzPayCheckList where CustomerNumber='{0}' and TransTime>='{1}' and TransTime<'{2}'", QuoteSqlValue(customerNumber), dtDate.ToString("yyyy-MM-dd"), dtDate.AddDays(1).ToString("yyyy-MM-dd"));
                            BaseFunc.ExecData(Context, sql);

                            // Server time, read once, stamps DownLoadDate on every row and
                            // UpdateDate on the summary, so all rows of one run share one value.
                            DateTime dtNow = Toolkit.GetServerTime(Context);

                            //查询 桔子支付记录
                            string sqlOrderPayRecord = string.Format(@"
SELECT OrderNo,TransNo,Description FROM jzPayCheckListActual a
where a.CustomerNumber = '{0}' and a.TransTime >= '{1}' and a.TransTime < '{2}'
", QuoteSqlValue(customerNumber), dtDate.ToString("yyyy-MM-dd"), dtDate.AddDays(1).ToString("yyyy-MM-dd"));

                            // Rows of jzPayCheckListActual for the same customer and day, loaded
                            // once and searched in memory to fill missing descriptions and
                            // transaction numbers in the loop below.
                            DataTable dtRecord = BaseFunc.GetData(Context, sqlOrderPayRecord);

                            BaseFunc.WriteLog(string.Format("In Lock {0}", customerNumber));

                            EntityObjectFactory eofCoustomer = EntityObjectFactory.GetInstance(Context,
                                                2274101);
                            // The customer row is read with IsUpdLock set on its factory. Only its
                            // OrganizationID is used, copied onto each detail row; a missing
                            // customer leaves OrganizationID unset.
                            eofCoustomer.IsUpdLock = true;
                            EntityObject eoCoutomer = eofCoustomer.FindFirst("CustomerNumber={0}", customerNumber);
                            int mNums = 0;
                            // Items built by GetQueryOrderPayment always have source 0, so
                            // numSource equals the item count here, and only the non-platform
                            // branch below runs for GDRC data.
                            foreach (GDRCQueryTransByPropertyItem item in rst.items)
                            {
                                if (item.isRefund) { numRefund++; }
                                if (item.source == 0) { numSource++; }
                                EntityObject eo = eofCheckList.CreateObject();
                                eo.SetProperty("CustomerNumber", customerNumber);
                                eo.SetProperty("OrderNo", item.orderNo);
                                eo.SetProperty("TransNo", BaseFunc.isEmpty(item.ChannelNo, ""));
                                if (eoCoutomer != null)
                                {
                                    eo.SetProperty("OrganizationID", eoCoutomer.GetProperty("OrganizationID"));
                                }
                                double dMulti = item.isRefund ? -1 : 1;
                                eo.SetProperty("IsRefundBill", item.isRefund);
                                eo.SetProperty("SourceType", item.source);
                                if (item.source == 1)//平台
                                {
                                    eo.SetProperty("OrderAmount", Math.Round(item.amount * dMulti
                                        , 2, MidpointRounding.AwayFromZero));
                                    eo.SetProperty("TransAmount", Math.Round(item.serviceChargeOrShare * dMulti, 2, MidpointRounding.AwayFromZero));
                                    eo.SetProperty("Poundage", 0);//平台不使用交易金额和平台手续费,自动计算
                                    eo.SetProperty("IsTCBill", true);
                                }
                                else
                                {
                                    // Non-platform rows keep OrderAmount at 0 and store the amount
                                    // and fee as TransAmount and Poundage. Unlike the KFT path,
                                    // there is no division by 100; values parsed from the file are
                                    // stored as they are. For example, a refund with amount 20.5
                                    // and serviceChargeOrShare 0.12 gives TransAmount -20.5 and
                                    // Poundage -0.12.
                                    eo.SetProperty("OrderAmount", 0);//此时计费金额为0
                                    eo.SetProperty("TransAmount", Math.Round(item.amount * dMulti
                                        , 2, MidpointRounding.AwayFromZero));
                                    eo.SetProperty("Poundage", Math.Round(item.serviceChargeOrShare * dMulti
                                        , 2, MidpointRounding.AwayFromZero));
                                    eo.SetProperty("IsTCBill", false);
                                }
                                eo.SetProperty("TransTime", item.TradeTime);
                                eo.SetProperty("originalOrderNo", BaseFunc.isEmpty(item.originalId, ""));
                                eo.SetProperty("tradeType", item.tradeType);
                                eo.SetProperty("DownLoadDate", dtNow);
                                eo.SetProperty("CheckListType", "GDRC");
                                // When the statement item has no remark, the description is copied
                                // from the first loaded row with the same OrderNo and TransNo;
                                // with no such row, Description stays unset. The filter text puts
                                // both values inside single quotes for DataTable.Select.
                                if (BaseFunc.isNull(item.Remark, "").ToString().Trim() == "")
                                {
                                    //如果对账明细没有描述，老系统中描述记录的是桔子支付记录表和商户订单表中（传给桔子支付的订单描述）
                                    DataRow[] dr = dtRecord.Select(string.Format("OrderNo ='{0}' and TransNo='{1}'", item.orderNo, BaseFunc.isEmpty(item.ChannelNo, "")));
                                    if (dr.Length > 0)
                                    {
                                        eo.SetProperty("Description", dr[0]["Description"]);
                                    }
                                }
                                else
                                {
                                    eo.SetProperty("Description", item.Remark);
                                }

                                // An empty ChannelNo first sets TransNo to an empty string. This
                                // step then replaces it with the TransNo of the first loaded row
                                // that has the same OrderNo, so the later TransNo-based matching
                                // has a value to join on.
                                if (BaseFunc.isNull(item.ChannelNo, "").ToString().Trim() == "")
                                {
                                    //快付通渠道订单号为空时，考虑内部流水号匹配确认，估计是订单号错误，之前对账单渠道订单号是商户订单号
                                    DataRow[] dr2 = dtRecord.Select(string.Format("OrderNo ='{0}'", item.orderNo));
                                    if (dr2.Length > 0)
                                    {
                                        eo.SetProperty("TransNo", BaseFunc.isNull(dr2[0]["TransNo"], ""));
                                    }
                                }

                                // mNums counts rows created since the last flush. The first
                                // SaveChanges runs while the 102nd row is handled and later ones
                                // every 101 rows; the SaveChanges after the summary row writes
                                // whatever remains.
                                if (mNums > 100)
                                {
                                    Context.SaveChanges();
                                    BaseFunc.WriteLog("Save");
                                    mNums = 0;
                                }
                                mNums++;
                                intNum++;
                            }

                            // Keeps one summary row per customer and ListDate. It is created with
                            // its Description only when missing; on reruns the existing row keeps
                            // its first Description and only UpdateDate changes.
                            EntityObject eoActual = eofCheckListActual.FindFirst("CustomerNumber={0} and ListDate={1}"
                                , customerNumber,
                                dtDate);
                            if (eoActual == null)
                            {
                                eoActual = eofCheckListActual.CreateObject();
                                eoActual.SetProperty("CustomerNumber", customerNumber);
                                eoActual.SetProperty("ListDate", dtDate);
                                eoActual.SetProperty("Description",
                                    string.Format("记录{0}条,支付单{1}笔,退款单{2}笔,本次更新{3}笔",
                                    rst.totalCount, numSource, numRefund, intNum));
                            }
                            eoActual.SetProperty("UpdateDate", dtNow);
                            Context.SaveChanges();

                            BaseFunc.WriteLog(string.Format("End {0}", customerNumber));
                            // After the new rows are saved, this removes every GDRC row of this
                            // customer in jzPayCheckListActual with TransTime before the day after
                            // dtDate, not only that day's rows. The descriptions they held have
                            // already been copied through dtRecord into the new rows.
                            string sqldel = string.Format(@"
 delete from jzPayCheckListActual where CheckListType='GDRC' and CustomerNumber='{0}' and TransTime<'{1}'"
                            , QuoteSqlValue(customerNumber), dtDate.AddDays(1).ToString("yyyy-MM-dd"));
                            BaseFunc.ExecData(Context, sqldel);

                            // The summary text repeats four counts: the file total, payments with
                            // source 0, refunds, and rows written in this run.
                            eMsg = string.Format("记录{0}条,支付单{1}笔,退款单{2}笔,本次更新{3}笔"
                                                     , rst.totalCount, numSource, numRefund, intNum);
                            result = true;
                        }
                        else
                        {
                            eMsg = "没有查询到交易信息";
                        }
                    }
                    else
                    {
                        eMsg = "请求返回解析失败";
                    }
                }
                else
                {
                    eMsg = "返回结果为空";
                }
            }
            catch (Exception ex)
            {
                eMsg = ex.Message;
            }
            // Both outcomes write status and msg, so the caller always finds them. nums is written
            // only when the download has a positive count; otherwise it keeps whatever the caller
            // put there.
            if (result)
            {
                htRst["status"] = 1;
                htRst["msg"] = eMsg;
            }
            else
            {
                htRst["status"] = 0;
                htRst["msg"] = eMsg;
            }
            return htRst;
        }

        /// <summary>
        /// Per-day save for one merchant. Customers whose PortType is GDRC are handed to
        /// GDRCCheckListAndSave with this htRst, which already holds nums 0. All other customers
        /// use the KFT merchant endpoint with a window from dtDate's midnight to the next midnight.
        /// The KFT branch follows the GDRC one step for step: delete the day's rows, load
        /// descriptions, create rows in batches, keep the summary row, and prune older KFT rows
        /// from jzPayCheckListActual. The result always holds nums, status and msg.
        /// </summary>
        public Hashtable CheckListAndSave(string customerNumber, DateTime dtDate)
        {
            string eMsg = "";
            Hashtable htRst = new Hashtable();
            bool result = false;
            htRst["nums"] = 0;

            try
            {
                EntityObjectFactory eofCoustomer = EntityObjectFactory.GetInstance(Context,
                                    2274101);
                eofCoustomer.IsUpdLock = true;
                // The customer row is read once and reused both for the PortType switch and, in
                // the KFT branch, for OrganizationID on each detail row. A missing customer falls
                // through to the KFT branch.
                EntityObject eoCustomer = eofCoustomer.FindFirst("CustomerNumber={0}", customerNumber);
                if (eoCustomer != null)
                {
                    if (eoCustomer.GetProperty("PortType")?.ToString() == "GDRC")
                    {
                        GDRCCheckListAndSave(customerNumber, dtDate, htRst);
                        return htRst;
                    }
                }
                if (CheckWebClient == null)
                {
                    initURL();
                    CheckWebClient = new CheckAccountWeb(this._URLBase);
                }

                KFTQueryTransByPropertyMerchantRequest Request = new KFTQueryTransByPropertyMerchantRequest();
                Request.secMerchantId = customerNumber;
                // Start and end are strings at midnight of dtDate and of the next day, so the time
                // of day in dtDate never affects the window.
                Request.startTime = dtDate.ToString("yyyy-MM-dd 00:00:00");
                Request.endTime = dtDate.AddDays(1).ToString("yyyy-MM-dd 00:00:00");

                if (CheckWebClient.call(CheckAccountByPropertyMerchantURL, Request.ToString()))
                {
                    string JsonSource = CheckWebClient.getResContent();
                    if (!string.IsNullOrEmpty(JsonSource))
                    {
                        KFTQueryTransByPropertyRespone rst = Newtonsoft.Json.JsonConvert.DeserializeObject<KFTQueryTransByPropertyRespone>(System.Web.HttpUtility.UrlDecode(JsonSource));

                        if (rst != null)
                        {
                            if (rst.success)
                            {
                                // Unlike CheckListCommon, an empty result here is a failure:
                                // status stays 0, msg holds the no-transactions text, and nothing
                                // is deleted.
                                if (rst.items != null && rst.totalCount > 0)
                                {
                                    htRst["nums"] = rst.totalCount;
                                    int intNum = 0;
                                    int numSource = 0;
                                    int numRefund = 0;
                                    BaseFunc.WriteLog(string.Format("Start {0}", customerNumber));

                                    EntityObjectFactory eofCheckList = EntityObjectFactory.GetInstance(Context,
                                        2274819);
                                    EntityObjectFactory eofCheckListActual = EntityObjectFactory.GetInstance(Context,
                                        2274820);

                                    string sql = string.Format(" delete from jzPayCheckList where CustomerNumber='{0}' and TransTime>='{1}' and TransTime<'{2}'", QuoteSqlValue(customerNumber), dtDate.ToString("yyyy-MM-dd"), dtDate.AddDays(1).ToString("yyyy-MM-dd"));
                                    BaseFunc.ExecData(Context, sql);

                                    DateTime dtNow = Toolkit.GetServerTime(Context);
                                    //查询 桔子支付记录
                                    string sqlOrderPayRecord = string.Format(@"
SELECT OrderNo,TransNo,Description FROM jzPayCheckListActual a
where a.CustomerNumber = '{0}' and a.TransTime >= '{1}' and a.TransTime < '{2}'
", QuoteSqlValue(customerNumber), dtDate.ToString("yyyy-MM-dd"), dtDate.AddDays(1).ToString("yyyy-MM-dd"));

                                    DataTable dtRecord = BaseFunc.GetData(Context, sqlOrderPayRecord);


                                    BaseFunc.WriteLog(string.Format("In Lock {0}", customerNumber));
                                    int mNums = 0;
                                    foreach (KFTQueryTransByPropertyItem item in rst.items)
                                    {
                                        if (item.isRefund) { numRefund++; }
                                        if (item.source == 0) { numSource++; }
                                        EntityObject eo = eofCheckList.CreateObject();
                                        eo.SetProperty("CustomerNumber", customerNumber);
                                        eo.SetProperty("OrderNo", item.orderNo);
                                        eo.SetProperty("TransNo", BaseFunc.isEmpty(item.ChannelNo, ""));
                                        if (eoCustomer != null)
                                        {
                                            eo.SetProperty("OrganizationID", eoCustomer.GetProperty("OrganizationID"));
                                        }
                                        double dMulti = item.isRefund ? -1 : 1;
                                        eo.SetProperty("IsRefundBill", item.isRefund);
                                        eo.SetProperty("SourceType", item.source);
                                        // KFT amounts are divided by 100.0 and rounded to two
                                        // places away from zero. Platform items (source 1) store
                                        // amount as OrderAmount and the charge or share as
                                        // TransAmount, with Poundage 0 and IsTCBill true. Other
                                        // items store amount as TransAmount and the charge as
                                        // Poundage, with OrderAmount 0. For example, a source 1
                                        // refund with amount 12345 and share 60 gives OrderAmount
                                        // -123.45, TransAmount -0.6 and Poundage 0.
                                        if (item.source == 1)//平台
                                        {
                                            eo.SetProperty("OrderAmount", Math.Round(item.amount / 100.0 * dMulti
                                                , 2, MidpointRounding.AwayFromZero));
                                            eo.SetProperty("TransAmount", Math.Round(item.serviceChargeOrShare / 100.0 * dMulti, 2, MidpointRounding.AwayFromZero));
                                            eo.SetProperty("Poundage", 0);//平台不使用交易金额和平台手续费,自动计算
                                            eo.SetProperty("IsTCBill", true);
                                        }
                                        else
                                        {
                                            eo.SetProperty("OrderAmount", 0);//此时计费金额为0
                                            eo.SetProperty("TransAmount", Math.Round(item.amount / 100.0 * dMulti
                                                , 2, MidpointRounding.AwayFromZero));
                                            eo.SetProperty("Poundage", Math.Round(item.serviceChargeOrShare / 100.0 * dMulti
                                                , 2, MidpointRounding.AwayFromZero));
                                            eo.SetProperty("IsTCBill", false);
                                        }
                                        // The KFT item's getkftTradeTime property gives the
                                        // transaction time here, where the GDRC path uses
                                        // TradeTime.
                                        eo.SetProperty("TransTime", item.getkftTradeTime);
                                        eo.SetProperty("originalOrderNo", BaseFunc.isEmpty(item.originalId, ""));
                                        eo.SetProperty("tradeType", item.tradeType);
                                        eo.SetProperty("DownLoadDate", dtNow);
                                        // CheckListType separates KFT rows from GDRC rows in the
                                        // same table, and the prune below deletes only KFT rows.
                                        eo.SetProperty("CheckListType", "KFT");
                                        if (BaseFunc.isNull(item.Remark, "").ToString().Trim() == "")
                                        {
                                            //如果对账明细没有描述，老系统中描述记录的是桔子支付记录表和商户订单表中（传给桔子支付的订单描述）
                                            DataRow[] dr = dtRecord.Select(string.Format("OrderNo ='{0}' and TransNo='{1}'", item.orderNo, BaseFunc.isEmpty(item.ChannelNo, "")));
                                            if (dr.Length > 0)
                                            {
                                                eo.SetProperty("Description", dr[0]["Description"]);
                                            }
                                        }
                                        else
                                        {
                                            eo.SetProperty("Description", item.Remark);
                                        }

                                        if (BaseFunc.isNull(item.ChannelNo, "").ToString().Trim() == "")
                                        {
                                            //快付通渠道订单号为空时，考虑内部流水号匹配确认，估计是订单号错误，之前对账单渠道订单号是商户订单号
                                            DataRow[] dr2 = dtRecord.Select(string.Format("OrderNo ='{0}'", item.orderNo));
                                            if (dr2.Length > 0)
                                            {
                                                eo.SetProperty("TransNo", BaseFunc.isNull(dr2[0]["TransNo"], ""));
                                            }
                                        }

                                        if (mNums > 100)
                                        {
                                            Context.SaveChanges();
                                            BaseFunc.WriteLog("Save");
                                            mNums = 0;
                                        }
                                        mNums++;
                                        intNum++;
                                    }

                                    EntityObject eoActual = eofCheckListActual.FindFirst("CustomerNumber={0} and ListDate={1}"
                                        , customerNumber,
                                        dtDate);
                                    if (eoActual == null)
                                    {
                                        eoActual = eofCheckListActual.CreateObject();
                                        eoActual.SetProperty("CustomerNumber", customerNumber);
                                        eoActual.SetProperty("ListDate", dtDate);
                                        eoActual.SetProperty("Description",
                                            string.Format("记录{0}条,支付单{1}笔,退款单{2}笔,本次更新{3}笔",
                                            rst.totalCount, numSource, numRefund, intNum));
                                    }
                                    eoActual.SetProperty("UpdateDate", dtNow);
                                    Context.SaveChanges();

                                    BaseFunc.WriteLog(string.Format("End {0}", customerNumber));
                                    // Same pruning as the GDRC path, limited to CheckListType KFT,
                                    // and likewise covering every earlier date of this customer.
                                    string sqldel = string.Format(@"
 delete from jzPayCheckListActual where CheckListType='KFT' and CustomerNumber='{0}' and TransTime<'{1}'"
                                    , QuoteSqlValue(customerNumber), dtDate.AddDays(1).ToString("yyyy-MM-dd"));
                                    BaseFunc.ExecData(Context, sqldel);

                                    eMsg = string.Format("记录{0}条,支付单{1}笔,退款单{2}笔,本次更新{3}笔"
                                                             , rst.totalCount, numSource, numRefund, intNum);
                                    result = true;
                                }
                                else
                                {
                                    eMsg = "没有查询到交易信息";
                                }
                            }
                            else
                            {
                                eMsg = rst.errorMessage;
                            }
                        }
                        else
                        {
                            eMsg = "请求返回解析失败";
                        }
                    }
                    else
                    {
                        eMsg = "返回结果为空";
                    }
                }
                else
                {
                    eMsg = CheckWebClient.getErrInfo();
                }
            }
            catch (Exception ex)
            {
                eMsg = ex.Message;
            }
            if (result)
            {
                htRst["status"] = 1;
                htRst["msg"] = eMsg;
            }
            else
            {
                htRst["status"] = 0;
                htRst["msg"] = eMsg;
            }
            return htRst;
        }

        /// <summary>
        /// Downloads one day of mall trade records for a merchant and replaces that day's rows in
        /// jzMallCheckList. The endpoint address comes from system profile 455; when it is null or
        /// empty, nothing is requested and the result is status 0 with an empty msg and nums 0.
        /// Rows store the amount, PayTime and customer fields as received, with no scaling, sign
        /// change, summary row or pruning. numSource and intNum both count every item, so all three
        /// counts in the message are equal.
        /// </summary>
        public Hashtable MallListAndSave(string customerNumber, DateTime dtDate)
        {
            string eMsg = "";
            Hashtable htRst = new Hashtable();
            bool result = false;
            htRst["nums"] = 0;
            try
            {
                if (CheckWebClient == null)
                {
                    initURL();
                    CheckWebClient = new CheckAccountWeb(this._URLBase);
                }

                DownloadMallTradeRecordRequest Request = new DownloadMallTradeRecordRequest();
                Request.SecMerchantId = customerNumber;
                Request.BeginDate = dtDate.ToString("yyyy-MM-dd 00:00:00");
                Request.EndDate = dtDate.AddDays(1).ToString("yyyy-MM-dd 00:00:00");

                string MallCheckAccountWebURL = SystemProfile.GetSystemProfileValueByID(this.Context, 455)?.ToString();
                if(!string.IsNullOrEmpty(MallCheckAccountWebURL))
                {
                    // Unlike call, MallCall receives the full address from the profile and the
                    // request object itself, not a relative path and a serialized string.
                    if (CheckWebClient.MallCall(MallCheckAccountWebURL, Request))
                    {
                        string JsonSource = CheckWebClient.getResContent();
                        if (!string.IsNullOrEmpty(JsonSource))
                        {
                            DownloadMallTradeRecordResponse rst = Newtonsoft.Json.JsonConvert.DeserializeObject<DownloadMallTradeRecordResponse>(System.Web.HttpUtility.UrlDecode(JsonSource));

                            if (rst != null)
                            {
                                if (rst.IsSuccess)
                                {
                                    if (rst.Items != null && rst.Items.Count > 0)
                                    {
                                        // nums is the item count from the reply and is set before
                                        // any row is written.
                                        htRst["nums"] = rst.Items.Count;
                                        int intNum = 0;
                                        int numSource = 0;
                                        BaseFunc.WriteLog(string.Format("Start {0}", customerNumber));

                                        EntityObjectFactory eofMallCheckList = EntityObjectFactory.GetInstance(Context,
                                            2275893);

                                        // Deleting the day's rows before inserting keeps reruns
                                        // from duplicating mall rows. The delete runs only once
                                        // the reply has at least one item.
                                        string sql = string.Format(" delete from jzMallCheckList where CustomerNumber='{0}' and TransTime>='{1}' and TransTime<'{2}'", QuoteSqlValue(customerNumber), dtDate.ToString("yyyy-MM-dd"), dtDate.AddDays(1).ToString("yyyy-MM-dd"));
                                        BaseFunc.ExecData(Context, sql);

                                        DateTime dtNow = Toolkit.GetServerTime(Context);
                                        BaseFunc.WriteLog(string.Format("In Lock {0}", customerNumber));
                                        int mNums = 0;
                                        foreach (MallTradeRecordItem item in rst.Items)
                                        {
                                            numSource++;
                                            EntityObject eo = eofMallCheckList.CreateObject();
                                            eo.SetProperty("CustomerNumber", customerNumber);
                                            eo.SetProperty("OrderNo", item.OrderNo);
                                            eo.SetProperty("TransNo", BaseFunc.isEmpty(item.ChannelNo, ""));
                                            eo.SetProperty("TransAmount", item.Amount);
                                            eo.SetProperty("TransTime", item.PayTime);
                                            eo.SetProperty("CustomerID", item.ProCustId);
                                            eo.SetProperty("originalOrderNo", item.originalId);
                                            if (mNums > 100)
                                            {
                                                Context.SaveChanges();
                                                BaseFunc.WriteLog("Save");
                                                mNums = 0;
                                            }
                                            mNums++;
                                            intNum++;
                                        }
                                        // Writes whatever rows the batching left pending.
                                        Context.SaveChanges();
                                        BaseFunc.WriteLog(string.Format("End {0}", customerNumber));
                                        eMsg = string.Format("记录{0}条,支付单{1}笔,本次更新{2}笔"
                                                                 , rst.Items.Count, numSource, intNum);
                                        result = true;
                                    }
                                    else
                                    {
                                        eMsg = "没有查询到交易信息";
                                    }
                                }
                                else
                                {
                                    eMsg = rst.ErrorMessage;
                                }
                            }
                            else
                            {
                                eMsg = "请求返回解析失败";
                            }
                        }
                        else
                        {
                            eMsg = "返回结果为空";
                        }
                    }
                    else
                    {
                        eMsg = CheckWebClient.getErrInfo();
                    }
                }
            }
            catch (Exception ex)
            {
                eMsg = ex.Message;
            }
            if (result)
            {
                htRst["status"] = 1;
                htRst["msg"] = eMsg;
            }
            else
            {
                htRst["status"] = 0;
                htRst["msg"] = eMsg;
            }
            return htRst;
        }

        /// <summary>
        /// Fetches the GDRC file for dtBeg's day through GetQueryOrderPayment and upserts rows
        /// keyed by CustomerNumber and OrderNo in the order-level check table, keeping only items
        /// whose status is S or RS. The customer's existing rows are loaded once and searched in
        /// memory, and unknown orders get new rows. Amounts are stored as parsed and negated for
        /// refunds. The message is always logged, and status and msg go into the caller's htRst.
        /// With an empty customerNumber, no branch runs, so msg is empty and status 0.
        /// </summary>
        public Hashtable GDRCQueryOrderPaymentAndSave(string customerNumber, DateTime dtBeg, DateTime dtEnd, Hashtable htRst)
        {
            StringBuilder strMsg = new StringBuilder();
            bool result = false;
            htRst["nums"] = 0;
            try
            {
                GDRCQueryTransByPropertyRespone rst = GetQueryOrderPayment(customerNumber, dtBeg, htRst);
                if (!string.IsNullOrEmpty(customerNumber))
                {
                    if (rst != null)
                    {
                        if (rst.success)
                        {
                            if (rst.items != null && rst.totalCount > 0)
                            {
                                htRst["nums"] = rst.totalCount;
                                EntityObjectFactory eofCheckListOrder = EntityObjectFactory.GetInstance(Context,
                                2274821);
                                eofCheckListOrder.IsGetNoDataAccess = true;
                                // Loads all existing order-level rows of this customer in one
                                // query, so each item only needs an in-memory FindFirst to decide
                                // between updating and creating.
                                FetchSpecification fs1 = new FetchSpecification(eofCheckListOrder.EntityMap);
                                fs1.Qualifier = new ColumnQualifier("CustomerNumber"
                                                              , new EqualsPredicate(customerNumber));
                                EntityObjectList eoListOrders = eofCheckListOrder.Find(fs1);

                                DateTime dtNow = Toolkit.GetServerTime(Context);

                                EntityObjectFactory eofCustomer = EntityObjectFactory.GetInstance(Context,
                                2274101);
                                eofCustomer.IsUpdLock = true;
                                EntityObject eoCustomer = eofCustomer.FindFirst("CustomerNumber={0}", customerNumber);

                                int mNums = 0;
                                foreach (GDRCQueryTransByPropertyItem item in rst.items)
                                {
                                    // The flush check sits before the status filter, and mNums is
                                    // incremented only for kept items, so skipped items never
                                    // count toward a batch of 101.
                                    if (mNums > 100)
                                    {
                                        Context.SaveChanges();
                                        mNums = 0;
                                    }
                                    if (item.status != "S" && item.status != "RS")//支付成功的才处理
                                    {
                                        continue;
                                    }
                                    EntityObject eoAccocc = eoListOrders.FindFirst("CustomerNumber={0} and OrderNo={1}", customerNumber,
                                        item.orderNo);
                                    if (eoAccocc == null)
                                    {
                                        eoAccocc = eofCheckListOrder.CreateObject();
                                        eoAccocc.SetProperty("CustomerNumber", customerNumber);
                                        eoAccocc.SetProperty("OrderNo", item.orderNo);
                                    }
                                    if (eoCustomer != null)
                                    {
                                        eoAccocc.SetProperty("OrganizationID", eoCustomer.GetProperty("OrganizationID"));
                                    }
                                    eoAccocc.SetProperty("TransNo", BaseFunc.isEmpty(item.channelNo, ""));
                                    double dMulti = item.isRefund ? -1 : 1;
                                    eoAccocc.SetProperty("IsRefundBill", item.isRefund);
                                    eoAccocc.SetProperty("OrderAmount", 0);//下载对账单不区分平台
                                    eoAccocc.SetProperty("TransAmount", Math.Round(item.amount * dMulti
                                        , 2, MidpointRounding.AwayFromZero));
                                    eoAccocc.SetProperty("Poundage", 0);
                                    eoAccocc.SetProperty("IsTCBill", false);

                                    eoAccocc.SetProperty("TransTime", item.TradeTime);
                                    eoAccocc.SetProperty("originalOrderNo", BaseFunc.isNull(item.refundOrderNo, ""));
                                    // tradeType is rewritten from the refund flag as 11 or 1, so
                                    // the payment-channel code that GetQueryOrderPayment derived
                                    // from field 7 is not kept in this table.
                                    eoAccocc.SetProperty("tradeType", item.isRefund ? 11 : 1);
                                    eoAccocc.SetProperty("Description", item.remark);
                                    eoAccocc.SetProperty("DownLoadDate", dtNow);
                                    eoAccocc.SetProperty("CheckListType", "GDRC");
                                    mNums++;
                                }
                                Context.SaveChanges();
                                strMsg.AppendLine(string.Format("记录{0}条", rst.totalCount));
                                result = true;
                            }
                            else
                            {
                                strMsg.AppendLine("没有查询到交易信息");
                            }
                        }
                        else
                        {
                            strMsg.AppendLine(rst.errorMessage);
                        }
                    }
                    else
                    {
                        strMsg.AppendLine("返回结果为空");
                    }
                }
            }
            catch (Exception ex)
            {
                strMsg.AppendLine(ex.Message);
            }
            // Every outcome, including a caught exception, is logged with the customer number
            // before status and msg are set.
            Jallevex.Common.Log.LogHelper.Write("Log", String.Format("实时请求[{0}]:{1}", customerNumber, strMsg.ToString()));

            htRst["status"] = result ? 1 : 0;
            htRst["msg"] = strMsg.ToString();
            return htRst;
        }

        /// <summary>
        /// Fetches one day's GDRC statement file in two signed calls and parses it. pay.getFile,
        /// sent with the date as yyyyMMdd, returns an encrypted fileId. pay.downloadFile, sent with
        /// that fileId, returns encrypted JSON whose fileContent is comma-separated text. For each
        /// call, a token and an encryptKey are requested for that apiCode, the JSON body is
        /// encrypted with the key, and it is signed with the customer's Sign value. On failure the
        /// method writes status 0 and a reason into htRst and returns null; an unknown customer
        /// returns null without touching htRst.
        /// </summary>
        private GDRCQueryTransByPropertyRespone GetQueryOrderPayment(string customerNumber, DateTime dtDate, Hashtable htRst)
        {
            GDRCQueryTransByPropertyRespone response = new GDRCQueryTransByPropertyRespone();
            // The response starts as unsuccessful and is returned only after parsing sets success,
            // so any null return means no usable file.
            response.success = false;

            string dowenloadurl = "";
            EntityObjectFactory acountfac = EntityObjectFactory.GetInstance(Context, 2274101);
            acountfac.IsUpdLock = true;
            EntityObject eoCustomer = acountfac.FindFirst("CustomerNumber={0}", customerNumber);
            if (eoCustomer == null)
            {
                return null;
            }

            getFileHear fileClass = new getFileHear();
            // appId comes from the customer's ParentCustomerNumber and cstId from AppID. The
            // header also carries a local timestamp to the second and fixed format, charset,
            // signType and version values. sign starts empty and is filled once bizContent is
            // known.
            fileClass.appId = eoCustomer.GetProperty("ParentCustomerNumber").ToString();
            fileClass.apiCode = "pay.getFile";
            fileClass.format = "JSON";
            fileClass.charset = "UTF-8";
            fileClass.signType = "RSA2";
            fileClass.sign = "";
            fileClass.timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            fileClass.version = "0.0.1";
            fileClass.cstId = eoCustomer.GetProperty("AppID")?.ToString();
            // The sequence number is appId, then local time to the millisecond, then a random
            // number from 100 to 999, then the fixed suffix 0001. For example, appId A1 yields A1,
            // seventeen time digits, a value such as 537, then 0001.
            fileClass.cstSeqNo = string.Format("{0}{1}{2}0001", fileClass.appId, DateTime.Now.ToString("yyyyMMddHHmmssfff"), new Random().Next(100, 1000).ToString());
            JObject objs = new CommonFun().GetTokenAndAesKey(eoCustomer.GetProperty("WebUrl").ToString(), fileClass.appId, fileClass.apiCode, fileClass.version);
            if (objs != null)
            {
                // The token is copied only when accessToken is present; otherwise authToken keeps
                // its previous value.
                if (objs["accessToken"]?.ToString() != null)
                    fileClass.authToken = objs["accessToken"]?.ToString();
            }
            BaseFunc.WriteLog($"url:{eoCustomer.GetProperty("WebUrl").ToString() + "getFile"}");
            // Only the date goes into the body. It is serialized as JSON, then encrypted with the
            // encryptKey returned with the token, and the signature is computed over that
            // encrypted text.
            fileClass.bizContent = new CommonFun().GetContent(Newtonsoft.Json.JsonConvert.SerializeObject(new getFileBody() { date = dtDate.ToString("yyyyMMdd") }), objs["encryptKey"]?.ToString());
            string sign = new CommonFun().GetSign(fileClass.bizContent, eoCustomer.GetProperty("Sign").ToString());
            fileClass.sign = sign;
            // WebUrl is used as a prefix with getFile appended directly. The reply is parsed as a
            // JSON object, and its biz_code must equal SUCCESS to continue.
            JObject resqbak = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(new CommonFun().PostRequest<getFileHear>(eoCustomer.GetProperty("WebUrl").ToString() + "getFile", fileClass.bizContent, fileClass));
            if (resqbak != null)
            {
                if (resqbak["biz_code"]?.ToString() == "SUCCESS")
                {
                    // The decrypted biz_content is JSON that holds the fileId needed by the second
                    // call.
                    var resedatOrg = new CommonFun().Decrypt(resqbak["biz_content"]?.ToString(), objs["encryptKey"]?.ToString());
                    fileClass.apiCode = "pay.downloadFile";
                    // A second token and key are requested because they are fetched per apiCode.
                    // The new key both encrypts the second body and decrypts its reply.
                    objs = new CommonFun().GetTokenAndAesKey(eoCustomer.GetProperty("WebUrl").ToString(), fileClass.appId, fileClass.apiCode, fileClass.version);
                    if (objs != null)
                    {
                        if (objs["accessToken"]?.ToString() != null)
                            fileClass.authToken = objs["accessToken"]?.ToString();
                    }
                    JObject resedat = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(resedatOrg);
                    fileClass.bizContent = new CommonFun().GetContent(Newtonsoft.Json.JsonConvert.SerializeObject(new getDownloadFile() { fileId = resedat["fileId"]?.ToString() }), objs["encryptKey"]?.ToString());
                    fileClass.sign = new CommonFun().GetSign(fileClass.bizContent, eoCustomer.GetProperty("Sign").ToString());
                    // Same signed, encrypted post, this time to WebUrl with downloadFile appended.
                    string resTtmp = new CommonFun().PostRequest<getFileHear>(eoCustomer.GetProperty("WebUrl").ToString() + "downloadFile", fileClass.bizContent, fileClass);
                    JObject reqynpz = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(resTtmp);
                    if (resTtmp != null)
                    {
                        if (reqynpz["biz_code"]?.ToString() == "SUCCESS")
                        {
                            dowenloadurl = new CommonFun().Decrypt(reqynpz["biz_content"]?.ToString(), objs["encryptKey"]?.ToString());
                        }
                    }
                    // dowenloadurl holds the decrypted biz_content of the download reply, which is
                    // parsed as JSON with a fileContent field.
                    if (!string.IsNullOrEmpty(dowenloadurl))
                    {
                        JObject objrst = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(dowenloadurl);
                        if (objrst != null)
                        {
                            if (!string.IsNullOrEmpty(objrst["fileContent"]?.ToString()))
                            {
                                // The file text is split on line feeds only. The first field of
                                // the first line is the total count, parsed with int.Parse, which
                                // throws on non-numeric text into the callers' try blocks. Each
                                // later line is a record. Lines with fewer than 17 fields are
                                // skipped, which also drops an empty line after a final line feed.
                                // A carriage return left at a line end stays in the last field,
                                // which is not read when the line has exactly 17 fields.
                                string[] strs = (objrst["fileContent"]?.ToString()).Split(new string[] { "\n" }, StringSplitOptions.None);
                                if (strs.Length > 0)
                                {
                                    response.totalCount = int.Parse(strs[0].Split(',')[0]); ;
                                    response.success = true;
                                    List<GDRCQueryTransByPropertyItem> eList = new List<GDRCQueryTransByPropertyItem>();
                                    int polymerpaymentType = 0;
                                    for (int i = 1; i < strs.Length; i++)
                                    {
                                        string[] ords = strs[i].Split(',');
                                        if (ords.Length >= 17)
                                        {
                                            // Field 7 picks tradeType: WX_PUB and WX_BCTP give 1,
                                            // ALIPAY_BCTP gives 6, UNIONPAY_BCTP gives 13, QP_GDNX
                                            // gives 14, and any other value gives 15.
                                            switch (ords[7])
                                            {
                                                case "WX_PUB":
                                                case "WX_BCTP":
                                                    polymerpaymentType = 1;
                                                    break;
                                                case "ALIPAY_BCTP":
                                                    polymerpaymentType = 6;
                                                    break;
                                                case "UNIONPAY_BCTP":
                                                    polymerpaymentType = 13;
                                                    break;
                                                case "QP_GDNX":
                                                    polymerpaymentType = 14;
                                                    break;
                                                default:
                                                    polymerpaymentType = 15;
                                                    break;
                                            }
                                            // Field positions: 0 is the time as yyyyMMddHHmmss in
                                            // the invariant culture, 3 the order number, 4 the
                                            // channel number, 5 the original ID, 8 the status, 9
                                            // the amount and 15 the service charge; every item
                                            // gets source 0. double.Parse uses the current
                                            // culture, so amounts must use that culture's decimal
                                            // separator. A bad number or time throws out to the
                                            // caller's try.
                                            GDRCQueryTransByPropertyItem item = new GDRCQueryTransByPropertyItem()
                                            {
                                                amount = double.Parse(ords[9]?.ToString()),
                                                orderNo = ords[3]?.ToString(),
                                                isSplit = false,
                                                TradeTime = System.DateTime.ParseExact(ords[0]?.ToString(), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture),
                                                ChannelNo = ords[4]?.ToString(),
                                                originalId = ords[5]?.ToString(),
                                                source = 0,
                                                status = ords[8]?.ToString(),
                                                tradeType = polymerpaymentType,
                                                serviceChargeOrShare = double.Parse(ords[15]?.ToString()),
                                            };
                                            // Field 6 equal to 02 marks a refund and replaces the
                                            // channel-based tradeType with 11. For example, a line
                                            // with field 6 set to 02 and field 7 set to
                                            // ALIPAY_BCTP ends with tradeType 11, not 6.
                                            if (ords.Length >= 17 && ords[6] == "02")//退款
                                            {
                                                item.status = ords[8]?.ToString();
                                                item.tradeType = 11;
                                            }

                                            eList.Add(item);
                                        }
                                    }
                                    response.items = eList;
                                    return response;
                                }
                                htRst["status"] = 0;
                                htRst["msg"] = "对账单fileContent内容为空";
                                return null;
                            }
                        }
                        htRst["status"] = 0;
                        htRst["msg"] = "对账结果为空";
                        return null;
                    }
                    // Reached when the download reply is not SUCCESS or decrypts to nothing. The
                    // null-conditional reads let the reason be built even when the reply has no
                    // biz_msg.
                    htRst["status"] = 0;
                    htRst["msg"] = "下载对账数据异常:" + reqynpz?["biz_msg"]?.ToString();
                    return null;
                }
            }
            // Reached when the getFile reply is null or its biz_code is not SUCCESS.
            htRst["status"] = 0;
            htRst["msg"] = "获取对账文件ID异常:" + resqbak?["biz_msg"]?.ToString();
            return null;
        }

        /// <summary>
        /// Order-level sync for one merchant over an exact time range. GDRC customers go to
        /// GDRCQueryOrderPaymentAndSave; others use the KFT order-payment endpoint with dtBeg and
        /// dtEnd to the second. Items with status 1 or 9 are upserted by CustomerNumber and
        /// OrderNo, with amounts divided by 100 and negated for refunds, so a refund of 990 is
        /// stored as -9.9. The outcome is logged and returned with nums, status and msg.
        /// </summary>
        public Hashtable QueryOrderPaymentAndSave(string customerNumber, DateTime dtBeg, DateTime dtEnd)
        {
            StringBuilder strMsg = new StringBuilder();
            Hashtable htRst = new Hashtable();
            bool result = false;
            htRst["nums"] = 0;
            try
            {

                EntityObjectFactory eofCoustomer = EntityObjectFactory.GetInstance(Context,
                                    2274101);
                eofCoustomer.IsUpdLock = true;
                EntityObject eoCustomer = eofCoustomer.FindFirst("CustomerNumber={0}", customerNumber);
                if (eoCustomer != null)
                {
                    if (eoCustomer.GetProperty("PortType")?.ToString() == "GDRC")
                    {
                        GDRCQueryOrderPaymentAndSave(customerNumber, dtBeg, dtEnd, htRst);
                        return htRst;
                    }
                }
                if (CheckWebClient == null)
                {
                    initURL();
                    CheckWebClient = new CheckAccountWeb(this._URLBase);
                }
                KFTQueryOrderPaymentRequest Request = new KFTQueryOrderPaymentRequest();
                Request.secMerchantId = customerNumber;
                Request.startTime = dtBeg.ToString("yyyy-MM-dd HH:mm:ss");
                Request.endTime = dtEnd.ToString("yyyy-MM-dd HH:mm:ss");

                if (CheckWebClient.call(QueryOrderPayURL, Request.ToString()))
                {
                    string JsonSource = CheckWebClient.getResContent();
                    if (!string.IsNullOrEmpty(JsonSource))
                    {
                        KFTQueryOrderPaymentResponse rst = Newtonsoft.Json.JsonConvert.DeserializeObject<KFTQueryOrderPaymentResponse>(System.Web.HttpUtility.UrlDecode(JsonSource));

                        if (rst != null)
                        {
                            if (rst.success)
                            {
                                if (rst.items != null && rst.totalCount > 0)
                                {
                                    htRst["nums"] = rst.totalCount;
                                    EntityObjectFactory eofCheckListOrder = EntityObjectFactory.GetInstance(Context,
                                    2274821);
                                    eofCheckListOrder.IsGetNoDataAccess = true;
                                    FetchSpecification fs1 = new FetchSpecification(eofCheckListOrder.EntityMap);
                                    fs1.Qualifier = new ColumnQualifier("CustomerNumber"
                                                                  , new EqualsPredicate(customerNumber));
                                    EntityObjectList eoListOrders = eofCheckListOrder.Find(fs1);

                                    DateTime dtNow = Toolkit.GetServerTime(Context);

                                    int mNums = 0;

                                    foreach (KFTQueryOrderPaymentItem item in rst.items)
                                    {
                                        if (mNums > 100)
                                        {
                                            Context.SaveChanges();
                                            mNums = 0;
                                        }
                                        if (item.status != 1 && item.status != 9)//支付成功的才处理
                                        {
                                            continue;
                                        }
                                        EntityObject eoAccocc = eoListOrders.FindFirst("CustomerNumber={0} and OrderNo={1}", customerNumber,
                                            item.orderNo);
                                        if (eoAccocc == null)
                                        {
                                            eoAccocc = eofCheckListOrder.CreateObject();
                                            eoAccocc.SetProperty("CustomerNumber", customerNumber);
                                            eoAccocc.SetProperty("OrderNo", item.orderNo);
                                        }
                                        if (eoCustomer != null)
                                        {
                                            eoAccocc.SetProperty("OrganizationID", eoCustomer.GetProperty("OrganizationID"));
                                        }
                                        eoAccocc.SetProperty("TransNo", BaseFunc.isEmpty(item.channelNo, ""));
                                        double dMulti = item.isRefund ? -1 : 1;
                                        eoAccocc.SetProperty("IsRefundBill", item.isRefund);
                                        eoAccocc.SetProperty("OrderAmount", 0);//下载对账单不区分平台
                                        eoAccocc.SetProperty("TransAmount", Math.Round(item.amount / 100.0 * dMulti
                                            , 2, MidpointRounding.AwayFromZero));
                                        eoAccocc.SetProperty("Poundage", 0);
                                        eoAccocc.SetProperty("IsTCBill", false);

                                        eoAccocc.SetProperty("TransTime", item.getkftTradeTime);
                                        eoAccocc.SetProperty("originalOrderNo", BaseFunc.isNull(item.refundOrderNo, ""));
                                        eoAccocc.SetProperty("tradeType", item.isRefund ? 11 : 1);
                                        eoAccocc.SetProperty("Description", item.remark);
                                        eoAccocc.SetProperty("DownLoadDate", dtNow);
                                        eoAccocc.SetProperty("CheckListType", "KFT");
                                        mNums++;
                                    }
                                    Context.SaveChanges();
                                    strMsg.AppendLine(string.Format("记录{0}条", rst.totalCount));
                                    result = true;
                                }
                                else
                                {
                                    strMsg.AppendLine("没有查询到交易信息");
                                }
                            }
                            else
                            {
                                strMsg.AppendLine(rst.errorMessage);
                            }
                        }
                        else
                        {
                            strMsg.AppendLine("请求返回解析失败");
                        }
                    }
                    else
                    {
                        strMsg.AppendLine("返回结果为空");
                    }
                }
                else
                {
                    strMsg.AppendLine(string.Format("{0}", CheckWebClient.getErrInfo()));
                }
            }
            catch (Exception ex)
            {
                strMsg.AppendLine(ex.Message);
            }
            Jallevex.Common.Log.LogHelper.Write("Log", String.Format("实时请求[{0}]:{1}", customerNumber, strMsg.ToString()));
            htRst["status"] = result ? 1 : 0;
            htRst["msg"] = strMsg.ToString();
            return htRst;
        }

        /// <summary>
        /// Chooses the matching variant for one day from the Value of the row with id 783 in the
        /// entity 414 factory. A Value of "4" runs UpdateCheckListForObdeNex; anything else, or a
        /// missing row, runs UpdateCheckList. Both variants get RefDate widened to 00:00:00 through
        /// 23:59:59 of its date.
        /// </summary>
        public void UpdateCheckList(bool isCheckList, string customerNumber, DateTime RefDate)
        {
            //更新客户ID对账结果
            EntityObjectFactory acountfac3 = EntityObjectFactory.GetInstance(Context, 414);
            EntityObject eoMatchRange = acountfac3.FindFirst("id={0}", 783);
            if (eoMatchRange != null && eoMatchRange.GetProperty("Value").ToString() == "4")//按照下载当天的账单
            {
                UpdateCheckListForObdeNex(isCheckList, customerNumber
                  , Convert.ToDateTime(RefDate.ToString("yyyy-MM-dd"))
                  , Convert.ToDateTime(RefDate.ToString("yyyy-MM-dd 23:59:59")));
            }
            else
            {
                UpdateCheckList(isCheckList, customerNumber
                   , Convert.ToDateTime(RefDate.ToString("yyyy-MM-dd"))
                   , Convert.ToDateTime(RefDate.ToString("yyyy-MM-dd 23:59:59")));
            }               
           
        }

        /// <summary>
        /// Applies the same full-day widening, always using the ForObdeNex variant.
        /// </summary>
        public void UpdateCheckListForObdeNex(bool isCheckList, string customerNumber, DateTime RefDate) 
        {
            UpdateCheckListForObdeNex(isCheckList, customerNumber,
                Convert.ToDateTime(RefDate.ToString("yyyy-MM-dd")),
                Convert.ToDateTime(RefDate.ToString("yyyy-MM-dd 23:59:59")));
        }

        /// <summary>
        /// Runs the whole reconciliation for one customer and range as one T-SQL batch, then copies
        /// fees with UpdatePoudage. The steps run in this order: reset rows in range, tag
        /// FromSource, link sales to refunds, mark refund rows 3, mark platform rows 4 when using
        /// the actual table, build a temp table of internal records whose TransNo is on the
        /// statement, mark matches 1 or 2, optionally move record dates, mark unmatched sales 9,
        /// and drop the temp table. Unlike UpdateCheckList, it matches jzScanReceiveRequest by
        /// OrderNo and has no mall steps.
        /// </summary>
        public void UpdateCheckListForObdeNex(bool isCheckList, string customerNumber, DateTime dtBeg
            , DateTime dtEnd) 
        {
            // An empty customer, or a range whose end is not after its start, does nothing. A
            // full-day call from 00:00:00 to 23:59:59 passes.
            if (string.IsNullOrEmpty(customerNumber) || dtEnd.CompareTo(dtBeg) <= 0)
            {
                return;
            }
            // The raw value is kept because UpdatePoudage quotes its own argument; passing it the
            // quoted form would double the quotes twice, turning a'b into a''''b.
            string rawCustomerNumber = customerNumber;
            customerNumber = QuoteSqlValue(customerNumber);

            bool bUseOrganizationVip = false;
            // System profile 903 equal to "1" enables the date rewrite step, and that step runs
            // only when isCheckList is true.
            object eoUseOrgV = SystemProfile.GetSystemProfileValueByID(Context, 903);

            if (eoUseOrgV != null && eoUseOrgV.ToString() == "1")
            {
                bUseOrganizationVip = true;
            }
            // isCheckList picks the table that all range-filtered steps read and write; the
            // platform step below always writes jzPayCheckList.
            string tabName = isCheckList ? "jzPayCheckList" : "jzPayCheckListActual";
            StringBuilder strSql = new StringBuilder();
            // Resetting first makes reruns repeatable. Every row of the customer in range loses
            // its previous EntityID, RefID, refund link and CheckResult before any matching.
            // RefundDate goes back to a fixed placeholder in year 1799, the same threshold at or
            // below which the request builders leave a date out.
            strSql.AppendLine(String.Format(@"update {0} set EntityID=0,RefID=0,IsRefund=0,FromSource=0,RefundDate='1799-2-1',
                                        RefundOrderNo='',RefundTransNo='',CheckResult=0,MatchDate=getdate() where CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}'", tabName,
                                                    customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            // FromSource records which internal source has a record with the same TransNo and
            // refund flag. Sale rows can match the three sale sources, and refund rows match only
            // jzPayRefundRequest, whose EntityID comes from its UIRequest column. In this variant,
            // jzScanReceiveRequest is matched on its OrderNo. When one TransNo appears in several
            // sources, UPDATE with FROM applies just one joined row, with no defined choice.
            strSql.AppendLine(String.Format(@"update {0} set FromSource=b.EntityID,MatchDate=getdate()
                                             from {0} a Inner join (SELECT 2272928 AS EntityID,TransNo,0 as IsRefundBill FROM jzWebCancelTollList WHERE TransNo<>'' Group By TransNo
                                                                   UNION ALL
                                                                   SELECT 2272842 AS EntityID,TransNo,0 as IsRefundBill FROM jzOnlinePayRecord WHERE TransNo<>'' Group By TransNo
                                                                   UNION all
                                                                   SELECT 2274100 AS EntityID, OrderNo as  TransNo,0 as IsRefundBill FROM jzScanReceiveRequest WHERE (isSuccess=1 or isCorrent=1) AND OrderNo<>''
                                                                   UNION all
                                                                   SELECT UIRequest AS EntityID,RefundTransNo,1 as IsRefundBill FROM jzPayRefundRequest WHERE IsSuccess=1 AND RefundTransNo<>'') b on a.TransNo=b.TransNo and a.IsRefundBill=b.IsRefundBill 
                                            where a.CustomerNumber='{1}' and a.TransTime>='{2}' and a.TransTime<='{3}'", tabName,
                       customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));

            // Sale rows in range whose OrderNo is the originalOrderNo of any refund row in the
            // table, from any customer or date, are flagged as refunded. They get the refund's
            // time, order number and transaction number, and their Description is replaced.
            strSql.AppendLine(String.Format(@"update {0} set IsRefund=1,MatchDate=getdate(),RefundDate=b.TransTime,RefundOrderNo=b.OrderNo,RefundTransNo=b.TransNo,Description='退款订单号'+ b.OrderNo
                                             from {0} a inner join (select OrderNo,TransNo,TransTime,originalOrderNo from {0} where IsRefundBill=1) b on a.OrderNo=b.originalOrderNo
                                             where a.IsRefundBill=0 and a.CustomerNumber='{1}' and a.TransTime>='{2}' and a.TransTime<='{3}'", tabName,
                                                      customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));


            // Second pass with the filters reversed: refunds are limited to this customer and
            // range, and sale rows can be from any date. It catches a sale from an earlier day
            // that was refunded in this range, which the first pass misses. Because it runs
            // second, it also overwrites Description with the refund order number plus the
            // refund's own description.
            strSql.AppendLine(String.Format(@"update {0} set IsRefund=1,MatchDate=getdate(),RefundDate=b.TransTime,RefundOrderNo=b.OrderNo,RefundTransNo=b.TransNo,Description='退款订单号'+ b.OrderNo+' '+b.Description
                                             from {0} a inner join (select OrderNo,TransNo,TransTime,originalOrderNo,Description from {0} where IsRefundBill=1 and CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}') b on a.OrderNo=b.originalOrderNo
                                             where a.IsRefundBill=0", tabName,
                                          customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));

            // Every refund row in range gets CheckResult 3. The left join to sale rows supplies
            // OrganizationID when the original has a non-zero one and chooses the description, so
            // a refund with no original in the table still ends with CheckResult 3.
            strSql.AppendLine(String.Format(@"update {0} set CheckResult=3,MatchDate=getdate(),OrganizationID=(case when b.OrganizationID is null or b.OrganizationID=0 then a.OrganizationID else b.OrganizationID end),  Description=case when b.OrderNo is null then '退款,未找到原订单' else '退款,原订单'+isnull(b.OrderNo,'') end
                                             from {0} a Left join (select OrderNo,TransNo,TransTime,OrganizationID from {0} where IsRefundBill=0) b on a.originalOrderNo=b.OrderNo
                                             where a.IsRefundBill=1 and a.CustomerNumber='{1}' and a.TransTime>='{2}' and a.TransTime<='{3}'", tabName,
                                                      customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            // Only when the actual table is being matched, platform sale rows (IsTCBill 1) in
            // jzPayCheckList for the same customer and range get CheckResult 4.
            if (!isCheckList)
            {
                strSql.AppendLine(String.Format(@"update jzPayCheckList set CheckResult=4,MatchDate=getdate()
                                             where IsRefundBill=0 and IsTCBill=1 and CustomerNumber='{0}' and TransTime>='{1}' and TransTime<='{2}'", customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            }
            // A new GUID without hyphens makes a temp table name unique to this call: #jz followed
            // by 32 hex digits. The table lives within the batch executed below and is dropped at
            // its end.
            string tmpTable = "#jz" + Guid.NewGuid().ToString().Replace("-", "");
            StringBuilder strSql9 = new StringBuilder();
            // Optional sources are added only when their entity metadata exists. Each fragment
            // starts with union all so it can be appended inside the candidate subquery after the
            // fixed sources. These sources take TransNo from a jzScanReceiveRequest row linked by
            // BillID when there is one, and otherwise from the record itself.
            if (new MetaData.DataEntityFactory(Context).FindObject(2273465) != null)//通行费
            {
                strSql9.AppendLine(" union all");
                strSql9.AppendLine(@"select  a.ID as RefID,a.OrganizationID as OrgID,2273465 as EntityID,a.Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                     from jzTollRecord a LEFT join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2273465 ) c on a.id=c.BillID
                                    WHERE a.TransNo<>'' OR c.TransNo<>''");
            }
            if (new MetaData.DataEntityFactory(Context).FindObject(2273457) != null)//发卡
            {
                strSql9.AppendLine(" union all");
                strSql9.AppendLine(@"select  a.ID as RefID,a.OrganizationID as OrgID,2273457 as EntityID,a.ChargeAmount as Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                     from jzCardIssueRecords a Left join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2273457 ) c on a.id=c.BillID
                                    WHERE a.TransNo<>'' or c.TransNo<>''");
            }
            if (new MetaData.DataEntityFactory(Context).FindObject(2273458) != null)//充值
            {
                strSql9.AppendLine(" union all");
                // Charge records are excluded when their TransNo also appears on a card issue
                // record issued between dtBeg and dtEnd: the left join finds such a record, and
                // the isnull test keeps only charges without one.
                strSql9.AppendLine(string.Format(@"select  a.ID as RefID,a.OrganizationID as OrgID,2273458 as EntityID,a.ChargeAmount AS Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                    from jzCardChargeRecords a LEFT join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2273458 ) c on a.id=c.BillID
                                          left join (Select TransNo From jzCardIssueRecords where CardIssueTime between '{0}' and '{1}' and  TransNo<>'')cri on a.TransNo=cri.TransNo
                                    WHERE (a.TransNo<>'' OR c.TransNo<>'') and (isnull(cri.TransNo,'')='') --and (a.TransNo not in (Select TransNo From jzCardIssueRecords where TransNo<>''))",
                                                               dtBeg.ToString("yyyy-MM-dd HH:mm:ss")
                                                               , dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            }
            if (new MetaData.DataEntityFactory(Context).FindObject(2275017) != null)//散客停车营收
            {
                strSql9.AppendLine(" union all");
                strSql9.AppendLine(@"select  a.ID as RefID,a.OrganizationID as OrgID,2275017 as EntityID,a.RevAmount as Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                     from jzParkBussiCharge a left join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2275017 ) c on a.id=c.BillID
                                    WHERE a.TransNo<>'' OR c.TransNo<>''");
            }

            // When entity 424 uses year-split tables and dtBeg's year lies within the reported
            // bounds, the PrevYear tables and the tables suffixed with dtBeg's year are added for
            // the cash, pre and bank journals. For example, dtBeg in year Y adds jzCashJnl_Y,
            // jzPreJnl_Y and jzBankJnl_Y; dtEnd's year is not considered.
            int yearMin = 0;
            int yearMax = 0;
            bool bJnl424 = BaseFunc.IsSplitTable(Context, 424,
                   ref yearMin, ref yearMax);
            StringBuilder strSy = new StringBuilder();
            if (bJnl424 && dtBeg.Year >= yearMin && dtBeg.Year <= yearMax)
            {
                strSy.AppendLine(@" union all ");
                strSy.AppendLine(string.Format(@"select a.ID as RefID,c.OrganizationID as OrgID,424 as EntityID,a.Amount AS Amount,a.billno,a.TransNo
                  from jzCashJnl_PrevYear a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,746 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzPreJnl_PrevYear a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,425 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzBankJnl_PrevYear a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
union all
select a.ID as RefID,c.OrganizationID as OrgID,424 as EntityID,a.Amount AS Amount,a.billno,a.TransNo
                  from jzCashJnl_{0} a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,746 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzPreJnl_{0} a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,425 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzBankJnl_{0} a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''", dtBeg.Year));
            }
            // Collects candidate internal records into the temp table using SELECT INTO with an
            // IDENTITY column, keeping only records whose TransNo appears on a non-platform
            // statement row of this customer in range. Placeholder {5} adds the optional sources
            // and {6} the split-year tables. Organization comes from the linked customer, except
            // for jzOtherCashJnl, which carries its own. The identity ID later picks one
            // representative record per TransNo.
            strSql.AppendLine(String.Format(@"select k.*,IDENTITY(INT,1,1) as ID into {4} from (select a.ID as RefID,c.OrganizationID as OrgID,424 as EntityID,a.Amount AS Amount,a.billno,a.TransNo
                  from jzCashJnl a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,746 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzPreJnl a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,425 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzBankJnl a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,544 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzRefundment a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                   union all
                  select  a.ID as RefID,a.OrganizationID as OrgID,993 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzOtherCashJnl a 
                  WHERE a.TransNo<>'' 
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,468 as EntityID,a.AmountReceived as Amount,a.billno,a.TransNo
                  from jzForegift a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>'' 
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,965 as EntityID,a.RefundAmount as Amount,a.billno,a.TransNo
                  from jzForgiftRefund a left join jzForegift f on f.ID=a.ForegiftID left join jzCustomer c on f.CustomerID=c.ID
                  WHERE a.TransNo<>'' 
                   {5} {6}
                   ) k inner join (select distinct TransNo from {0} where IsTCBill=0 and CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}') t on k.TransNo=t.TransNo
                  ",
          tabName,
         customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss"),
         tmpTable, strSql9.ToString(), strSy.ToString()));

            // Groups candidates by TransNo, sums their amounts, and takes the record with the
            // lowest temp ID as the source of EntityID, RefID and OrganizationID. Rows with a
            // negative TransAmount keep their CheckResult; other rows get 1 when the sum equals
            // TransAmount and 2 otherwise. For example, a 50.00 statement row with records of
            // 30.00 and 20.00 on its TransNo gets 1. The join has no customer or date filter of
            // its own, so any table row whose TransNo is in the temp table is updated.
            strSql.AppendLine(String.Format(@"Update {1} Set MatchDate=getdate(),CheckResult=case when a.TransAmount<0 then a.CheckResult else case when a.TransAmount=b.Amount then 1 else 2 end  end,
                 EntityID=isnull(c.EntityID,0),
                 RefID=isnull(c.RefID,0),
                 OrganizationID=isnull(c.OrgID,a.OrganizationID),
                 Description=Description+case when a.TransAmount=b.Amount OR -1.0*a.TransAmount=b.Amount then '' else '金额不匹配' end
             from {1} a inner join (SELECT MIN(id) AS id,transno,SUM(amount) AS amount from {0} group by transno) b on a.TransNo=b.TransNo 
                 left join {0} c on b.ID=C.ID
              ", tmpTable, tabName));

            // With profile 903 on and the check-list table in use, unreconciled (isTrans 0)
            // records of the listed entities in the temp table get their date column set. The date
            // is today for a range of exactly midnight to 23:59:59 of one day, and dtEnd's date
            // otherwise. For example, D 00:00:00 to D+1 12:00:00 uses D+1. Every temp record of
            // those entities is touched, not only the ones matched above.
            if (bUseOrganizationVip && isCheckList)
            {
                DateTime dtSetOn = DateTime.Today;
                if (dtEnd != dtBeg.AddDays(1).AddSeconds(-1))
                {
                    dtSetOn = dtEnd;
                }
                strSql.AppendLine(String.Format(@" Update a Set Date='{0}' from jzCashJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=424 and a.isTrans=0
Update a Set Date='{0}' from jzPreJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=746 and a.isTrans=0
Update a Set Date='{0}' from jzBankJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=425 and a.isTrans=0
Update a Set refund='{0}' from jzRefundment a inner join {1} b on a.ID=b.RefID and b.EntityID=544 and a.isTrans=0
Update a Set Date='{0}' from jzOtherCashJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=993 and a.isTrans=0
Update a Set receivedDate='{0}' from jzForegift a inner join {1} b on a.ID=b.RefID and b.EntityID=468 and a.isTrans=0
Update a Set refunddate='{0}' from jzForgiftRefund a inner join {1} b on a.ID=b.RefID and b.EntityID=965 and a.isTrans=0
              ", dtSetOn.ToString("yyyy-MM-dd"), tmpTable));
            }

            // Sale rows still at CheckResult 0 with no RefID get 9, so 9 marks sale rows that no
            // earlier step matched. Refund rows already carry 3, and matched rows carry 1 or 2.
            strSql.AppendLine(String.Format(@"Update {0} Set MatchDate=getdate(),CheckResult=9 where CheckResult=0 and IsRefundBill=0 and RefID=0 and CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}'", tabName, customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            strSql.AppendLine(String.Format(@"drop table {0}", tmpTable));
            // A single ExecData call runs the whole script, so the temp table is visible to every
            // step and is dropped in the same batch.
            BaseFunc.ExecData(Context, strSql.ToString());
            // Fees are copied only after matching, because UpdatePoudage reads only rows with
            // CheckResult 1.
            UpdatePoudage(rawCustomerNumber, dtBeg, dtEnd);
        }

        /// <summary>
        /// Default matching variant. It runs the same ordered batch as UpdateCheckListForObdeNex,
        /// with these differences: jzScanReceiveRequest is matched on TransNo; rows also found in
        /// jzMallCheckList are tagged FromSource 2275893; a refund's original can be a
        /// jzPayCheckList sale or a non-negative mall row; and a final mall match sets EntityID
        /// 2275893 with RefID taken from the mall row.
        /// </summary>
        public void UpdateCheckList(bool isCheckList, string customerNumber, DateTime dtBeg
            , DateTime dtEnd) 
        {
            if (string.IsNullOrEmpty(customerNumber) || dtEnd.CompareTo(dtBeg) <= 0)
            {
                return;
            }
            string rawCustomerNumber = customerNumber;
            customerNumber = QuoteSqlValue(customerNumber);

            bool bUseOrganizationVip = false;
            object eoUseOrgV = SystemProfile.GetSystemProfileValueByID(Context, 903);

            if (eoUseOrgV != null && eoUseOrgV.ToString() == "1")
            {
                bUseOrganizationVip = true;
            }
            string tabName = isCheckList ? "jzPayCheckList" : "jzPayCheckListActual";
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("declare @shopTable table(\r\n" +
            "            SecMerchantId nvarchar(100),\r\n" +
            "            OrderNo  nvarchar(100),\r\n" +
            "            ChannelNo nvarchar(100),\r\n" +
            "            PayTime datetime,\r\n" +
            "            Amount decimal(16,2)\r\n" +
            "            )");
            strSql.AppendLine(String.Format(@"update {0} set EntityID=0,RefID=0,IsRefund=0,FromSource=0,RefundDate='1799-2-1',
                                        RefundOrderNo='',RefundTransNo='',CheckResult=0,MatchDate=getdate() where CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}'", tabName,
                                                    customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            strSql.AppendLine(String.Format(@"update {0} set FromSource=b.EntityID,MatchDate=getdate()
                                             from {0} a Inner join (SELECT 2272928 AS EntityID,TransNo,0 as IsRefundBill FROM jzWebCancelTollList WHERE TransNo<>'' Group By TransNo
                                                                   UNION ALL
                                                                   SELECT 2272842 AS EntityID,TransNo,0 as IsRefundBill FROM jzOnlinePayRecord WHERE TransNo<>'' Group By TransNo
                                                                   UNION all
                                                                   SELECT 2274100 AS EntityID,TransNo,0 as IsRefundBill FROM jzScanReceiveRequest WHERE (isSuccess=1 or isCorrent=1) AND TransNo<>''
                                                                   UNION all
                                                                   SELECT UIRequest AS EntityID,RefundTransNo,1 as IsRefundBill FROM jzPayRefundRequest WHERE IsSuccess=1 AND RefundTransNo<>'') b on a.TransNo=b.TransNo and a.IsRefundBill=b.IsRefundBill 
                                            where a.CustomerNumber='{1}' and a.TransTime>='{2}' and a.TransTime<='{3}'", tabName,
                                          customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            // Runs after the general tagging, so a row that also matches a mall record by
            // customer, OrderNo and TransNo within the range ends with FromSource 2275893, the
            // same number MallListAndSave passes to the jzMallCheckList factory.
            strSql.AppendLine(String.Format(@"update {0} set FromSource=2275893,MatchDate=getdate()
                                             from {0} a Inner join (select CustomerNumber,OrderNo,TransNo from jzMallCheckList where TransTime>='{2}' and TransTime<='{3}') b 
                                            on a.CustomerNumber=b.CustomerNumber and a.OrderNo=b.OrderNo and a.TransNo=b.TransNo
                                            where a.CustomerNumber='{1}' and a.TransTime>='{2}' and a.TransTime<='{3}'", tabName,
                                       customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));

            strSql.AppendLine(String.Format(@"update {0} set IsRefund=1,MatchDate=getdate(),RefundDate=b.TransTime,RefundOrderNo=b.OrderNo,RefundTransNo=b.TransNo,Description='退款订单号'+ b.OrderNo
                                             from {0} a inner join (select OrderNo,TransNo,TransTime,originalOrderNo from {0} where IsRefundBill=1) b on a.OrderNo=b.originalOrderNo
                                             where a.IsRefundBill=0 and a.CustomerNumber='{1}' and a.TransTime>='{2}' and a.TransTime<='{3}'", tabName,
                                                      customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));


            strSql.AppendLine(String.Format(@"update {0} set IsRefund=1,MatchDate=getdate(),RefundDate=b.TransTime,RefundOrderNo=b.OrderNo,RefundTransNo=b.TransNo,Description='退款订单号'+ b.OrderNo+' '+b.Description
                                             from {0} a inner join (select OrderNo,TransNo,TransTime,originalOrderNo,Description from {0} where IsRefundBill=1 and CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}') b on a.OrderNo=b.originalOrderNo
                                             where a.IsRefundBill=0", tabName,
                                          customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));

            // The original-sale lookup reads jzPayCheckList whatever tabName is, plus mall rows
            // with a non-negative amount. Mall rows supply a null OrganizationID, so the case
            // expression keeps the refund's own OrganizationID for them.
            strSql.AppendLine(String.Format(@"update {0} set CheckResult=3,MatchDate=getdate(),OrganizationID=(case when b.OrganizationID is null or b.OrganizationID=0 then a.OrganizationID else b.OrganizationID end),  Description=case when b.OrderNo is null then '退款,未找到原订单' else '退款,原订单'+isnull(b.OrderNo,'') end
                                             from {0} a Left join (select OrderNo,TransNo,TransTime,OrganizationID from jzPayCheckList where IsRefundBill=0
                                                                   union
                                                                   select OrderNo,TransNo,TransTime,null as OrganizationID from jzMallCheckList where TransAmount>=0) b on a.originalOrderNo=b.OrderNo
                                             where a.IsRefundBill=1 and a.CustomerNumber='{1}' and a.TransTime>='{2}' and a.TransTime<='{3}'", tabName,
                                                      customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            if (!isCheckList)
            {
                strSql.AppendLine(String.Format(@"update jzPayCheckList set CheckResult=4,MatchDate=getdate()
                                             where IsRefundBill=0 and IsTCBill=1 and CustomerNumber='{0}' and TransTime>='{1}' and TransTime<='{2}'", customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            }
            string tmpTable = "#jz" + Guid.NewGuid().ToString().Replace("-", "");
            StringBuilder strSql9 = new StringBuilder();
            if (new MetaData.DataEntityFactory(Context).FindObject(2273465) != null)//通行费
            {
                strSql9.AppendLine(" union all");
                strSql9.AppendLine(@"select  a.ID as RefID,a.OrganizationID as OrgID,2273465 as EntityID,a.Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                     from jzTollRecord a LEFT join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2273465 ) c on a.id=c.BillID
                                    WHERE a.TransNo<>'' OR c.TransNo<>''");
            }
            if (new MetaData.DataEntityFactory(Context).FindObject(2273457) != null)//发卡
            {
                strSql9.AppendLine(" union all");
                strSql9.AppendLine(@"select  a.ID as RefID,a.OrganizationID as OrgID,2273457 as EntityID,a.ChargeAmount as Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                     from jzCardIssueRecords a Left join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2273457 ) c on a.id=c.BillID
                                    WHERE a.TransNo<>'' or c.TransNo<>''");
            }
            if (new MetaData.DataEntityFactory(Context).FindObject(2273458) != null)//充值
            {
                strSql9.AppendLine(" union all");
                strSql9.AppendLine(string.Format(@"select  a.ID as RefID,a.OrganizationID as OrgID,2273458 as EntityID,a.ChargeAmount AS Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                    from jzCardChargeRecords a LEFT join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2273458 ) c on a.id=c.BillID
                                          left join (Select TransNo From jzCardIssueRecords where CardIssueTime between '{0}' and '{1}' and  TransNo<>'')cri on a.TransNo=cri.TransNo
                                    WHERE (a.TransNo<>'' OR c.TransNo<>'') and (isnull(cri.TransNo,'')='') --and (a.TransNo not in (Select TransNo From jzCardIssueRecords where TransNo<>''))",
                                                               dtBeg.ToString("yyyy-MM-dd HH:mm:ss")
                                                               , dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            }
            if (new MetaData.DataEntityFactory(Context).FindObject(2275017) != null)//散客停车营收
            {
                strSql9.AppendLine(" union all");
                strSql9.AppendLine(@"select  a.ID as RefID,a.OrganizationID as OrgID,2275017 as EntityID,a.RevAmount as Amount,a.billno,ISNULL(c.TransNo,a.TransNo) AS TransNo
                                     from jzParkBussiCharge a left join (SELECT BillID,TransNo FROM jzScanReceiveRequest WHERE EntityID=2275017 ) c on a.id=c.BillID
                                    WHERE a.TransNo<>'' OR c.TransNo<>''");
            }

            int yearMin = 0;
            int yearMax = 0;
            bool bJnl424 = BaseFunc.IsSplitTable(Context, 424,
                   ref yearMin, ref yearMax);
            StringBuilder strSy = new StringBuilder();
            if (bJnl424 && dtBeg.Year >= yearMin && dtBeg.Year <= yearMax)
            {
                strSy.AppendLine(@" union all ");
                strSy.AppendLine(string.Format(@"select a.ID as RefID,c.OrganizationID as OrgID,424 as EntityID,a.Amount AS Amount,a.billno,a.TransNo
                  from jzCashJnl_PrevYear a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,746 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzPreJnl_PrevYear a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,425 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzBankJnl_PrevYear a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
union all
select a.ID as RefID,c.OrganizationID as OrgID,424 as EntityID,a.Amount AS Amount,a.billno,a.TransNo
                  from jzCashJnl_{0} a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,746 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzPreJnl_{0} a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,425 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzBankJnl_{0} a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''", dtBeg.Year));
            }
            strSql.AppendLine(String.Format(@"select k.*,IDENTITY(INT,1,1) as ID into {4} from (select a.ID as RefID,c.OrganizationID as OrgID,424 as EntityID,a.Amount AS Amount,a.billno,a.TransNo
                  from jzCashJnl a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,746 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzPreJnl a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,425 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzBankJnl a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,544 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzRefundment a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''
                   union all
                  select  a.ID as RefID,a.OrganizationID as OrgID,993 as EntityID,a.Amount,a.billno,a.TransNo
                  from jzOtherCashJnl a 
                  WHERE a.TransNo<>''                                 
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,468 as EntityID,a.AmountReceived as Amount,a.billno,a.TransNo
                  from jzForegift a left join jzCustomer c on a.CustomerID=c.ID
                  WHERE a.TransNo<>''                  
                  union all
                  select  a.ID as RefID,c.OrganizationID as OrgID,965 as EntityID,a.RefundAmount as Amount,a.billno,a.TransNo
                  from jzForgiftRefund a left join jzForegift f on f.ID=a.ForegiftID left join jzCustomer c on f.CustomerID=c.ID
                  WHERE a.TransNo<>'' 
                   {5} {6}
                   ) k inner join (select distinct TransNo from {0} where IsTCBill=0 and CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}') t on k.TransNo=t.TransNo
                  ",
          tabName,
         customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss"),
         tmpTable, strSql9.ToString(), strSy.ToString()));

            // Same grouped TransNo match as in UpdateCheckListForObdeNex; the mall match that
            // follows can overwrite its results on the same rows.
            strSql.AppendLine(String.Format(@"Update {1} Set MatchDate=getdate(),CheckResult=case when a.TransAmount<0 then a.CheckResult else case when a.TransAmount=b.Amount then 1 else 2 end  end,
                 EntityID=isnull(c.EntityID,0),
                 RefID=isnull(c.RefID,0),
                 OrganizationID=isnull(c.OrgID,a.OrganizationID),
                 Description=Description+case when a.TransAmount=b.Amount OR -1.0*a.TransAmount=b.Amount then '' else '金额不匹配' end
             from {1} a inner join (SELECT MIN(id) AS id,transno,SUM(amount) AS amount from {0} group by transno) b on a.TransNo=b.TransNo 
                 left join {0} c on b.ID=C.ID
              ", tmpTable, tabName));

            // Every jzMallCheckList row takes part: non-negative rows match on OrderNo, and
            // negative rows match on a non-empty originalOrderNo. The CheckResult and Description
            // rules are the same as in the TransNo match. Because this step runs later, a row
            // matched both ways ends with EntityID 2275893 and the mall row's ID as RefID. For
            // example, a statement refund of -10 with originalOrderNo A1 matches a mall row of -10
            // with originalOrderNo A1 and gets no mismatch text. No customer or date filter
            // applies.
            strSql.AppendLine(String.Format(@"Update {1} Set MatchDate=getdate(),CheckResult=case when a.TransAmount<0 then a.CheckResult else case when a.TransAmount=b.Amount then 1 else 2 end  end,
                 EntityID=isnull(b.EntityID,0),
                 RefID=isnull(b.RefID,0),
                 OrganizationID=isnull(b.OrgID,a.OrganizationID),
                 Description=Description+case when a.TransAmount=b.Amount OR -1.0*a.TransAmount=b.Amount then '' else '金额不匹配' end
             from {1} a inner join (select ID as RefID,NULL as OrgID,2275893 as EntityID,TransAmount as Amount,'' as billno,OrderNo,originalOrderNo
                  from jzMallCheckList) b on (b.Amount>=0 and a.OrderNo=b.OrderNo) or (b.Amount<0 and a.originalOrderNo=b.originalOrderNo and b.originalOrderNo<>'')
              ", tmpTable, tabName));

            if (bUseOrganizationVip && isCheckList)
            {
                DateTime dtSetOn = DateTime.Today;
                if (dtEnd != dtBeg.AddDays(1).AddSeconds(-1))
                {
                    dtSetOn = dtEnd;
                }
                strSql.AppendLine(String.Format(@" Update a Set Date='{0}' from jzCashJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=424 and a.isTrans=0
Update a Set Date='{0}' from jzPreJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=746 and a.isTrans=0
Update a Set Date='{0}' from jzBankJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=425 and a.isTrans=0
Update a Set refund='{0}' from jzRefundment a inner join {1} b on a.ID=b.RefID and b.EntityID=544 and a.isTrans=0
Update a Set Date='{0}' from jzOtherCashJnl a inner join {1} b on a.ID=b.RefID and b.EntityID=993 and a.isTrans=0
Update a Set receivedDate='{0}' from jzForegift a inner join {1} b on a.ID=b.RefID and b.EntityID=468 and a.isTrans=0
Update a Set refunddate='{0}' from jzForgiftRefund a inner join {1} b on a.ID=b.RefID and b.EntityID=965 and a.isTrans=0
              ", dtSetOn.ToString("yyyy-MM-dd"), tmpTable));
            }

            strSql.AppendLine(String.Format(@"Update {0} Set MatchDate=getdate(),CheckResult=9 where CheckResult=0 and IsRefundBill=0 and RefID=0 and CustomerNumber='{1}' and TransTime>='{2}' and TransTime<='{3}'", tabName, customerNumber, dtBeg.ToString("yyyy-MM-dd HH:mm:ss"), dtEnd.ToString("yyyy-MM-dd HH:mm:ss")));
            strSql.AppendLine(String.Format(@"drop table {0}", tmpTable));
            BaseFunc.ExecData(Context, strSql.ToString());
            UpdatePoudage(rawCustomerNumber, dtBeg, dtEnd);
        }

        /// <summary>
        /// Copies fees from reconciled statement rows to the internal records they matched. For
        /// this customer's jzPayCheckList rows with CheckResult 1 and TransTime from dtFrom's date
        /// up to the day after dtTo, Poundage goes to cash (424), pre (746) and foregift (468)
        /// records by RefID and EntityID, and to their split-year tables. When entity 2275257
        /// exists, park fee details also get it, with totals rolled up. It always reads
        /// jzPayCheckList. The WHERE conditions on the joined row make each left join update only
        /// matched records.
        /// </summary>
        public void UpdatePoudage(string BizNo, DateTime dtFrom, DateTime dtTo)
        {
            NativeQueryCommand command = new NativeQueryCommand();
            BizNo = QuoteSqlValue(BizNo);

            StringBuilder strSql = new StringBuilder();
            // For example, dtFrom at D 00:00:00 and dtTo at D 23:59:59 give TransTime >= D and <
            // D+1, so the whole of dtTo's date is included.
            strSql.Append(string.Format(@"
            update  a set a.Poundage=b.Poundage from jzCashJnl a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={0} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1

    update  a set a.Poundage=b.Poundage from jzPreJnl a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={4} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1

  update  a set a.Poundage=b.Poundage from jzForegift a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={5} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1

",
424,
BizNo,
dtFrom.ToString("yyyy-MM-dd"),
dtTo.AddDays(1).ToString("yyyy-MM-dd"),
746
, 468
            ));

            int yearMin = 0;
            int yearMax = 0;
            // Unlike the matching step, this requires both dtFrom's and dtTo's years to lie within
            // the split-table bounds. The year suffix comes from dtFrom, so a range that spans two
            // years updates only PrevYear and the first year's table.
            if (BaseFunc.IsSplitTable(Context, 424,
            ref yearMin, ref yearMax) && dtFrom.Year >= yearMin && dtTo.Year <= yearMax)
            {
                string tableName = "jzCashJnl_PrevYear";
                string tableNameNow = "jzCashJnl_" + dtFrom.Year.ToString();
                strSql.AppendFormat(@" update  a set a.Poundage=b.Poundage from {4} a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={0} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1", 424,
BizNo,
dtFrom.ToString("yyyy-MM-dd"),
dtTo.AddDays(1).ToString("yyyy-MM-dd"),
tableName);
                strSql.AppendFormat(@" update  a set a.Poundage=b.Poundage from {4} a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={0} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1", 424,
BizNo,
dtFrom.ToString("yyyy-MM-dd"),
dtTo.AddDays(1).ToString("yyyy-MM-dd"),
tableNameNow);

                tableName = "jzPreJnl_PrevYear";
                tableNameNow = "jzPreJnl_" + dtFrom.Year.ToString();
                strSql.AppendFormat(@" update  a set a.Poundage=b.Poundage from {4} a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={0} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1", 746,
BizNo,
dtFrom.ToString("yyyy-MM-dd"),
dtTo.AddDays(1).ToString("yyyy-MM-dd"),
tableName);
                strSql.AppendFormat(@" update  a set a.Poundage=b.Poundage from {4} a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={0} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1", 746,
BizNo,
dtFrom.ToString("yyyy-MM-dd"),
dtTo.AddDays(1).ToString("yyyy-MM-dd"),
tableNameNow);
            }

            // yearMin and yearMax are overwritten by each IsSplitTable call, so each condition
            // uses the bounds of its own entity.
            if (BaseFunc.IsSplitTable(Context, 468,
             ref yearMin, ref yearMax) && dtFrom.Year >= yearMin && dtTo.Year <= yearMax)
            {
                string tableName = "jzForegift_PrevYear";
                string tableNameNow = "jzForegift_" + dtFrom.Year.ToString();
                strSql.AppendFormat(@" update  a set a.Poundage=b.Poundage from {4} a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={0} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1", 468,
BizNo,
dtFrom.ToString("yyyy-MM-dd"),
dtTo.AddDays(1).ToString("yyyy-MM-dd"),
tableName);
                strSql.AppendFormat(@" update  a set a.Poundage=b.Poundage from {4} a left join jzPayCheckList b on a.ID=b.RefID and b.EntityID={0} where 
b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1", 468,
BizNo,
dtFrom.ToString("yyyy-MM-dd"),
dtTo.AddDays(1).ToString("yyyy-MM-dd"),
tableNameNow);
            }
            // Detail rows whose BillID and EntityID match a reconciled statement row get its
            // Poundage and a LotNo set to a fresh GUID, which marks the rows touched in this run.
            // The statements that follow sum Poundage over all detail rows of every log that has a
            // marked row, including details not touched in this run. They write those sums to
            // jzParkFeeJnlLog and to the cash and pre journals the logs point to. For example, a
            // log with details of 0.10 and 0.05 gets 0.15.
            if (new MetaData.DataEntityFactory(Context).FindObject(2275257) != null)//先付费的计费方式
            {
                string touchid = System.Guid.NewGuid().ToString();
                strSql.Append(string.Format(@"
            update  a set a.Poundage=b.Poundage,LotNo='{0}' from jzParkFeeJnlLogDetail a inner join jzPayCheckList b on a.BillID=b.RefID and b.EntityID=a.EntityID where 
                        b.CustomerNumber='{1}' and b.TransTime>='{2}' and b.TransTime<'{3}' and b.CheckResult=1
            ",
                   touchid,
                    BizNo,
            dtFrom.ToString("yyyy-MM-dd"),
            dtTo.AddDays(1).ToString("yyyy-MM-dd")));
                // Cash journals are summed per CashJnlID, so several logs pointing at one journal
                // are added together.
                strSql.AppendLine(string.Format(@" update  a set a.Poundage=bb.Poundage from jzCashJnl a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.CashJnlID
                                             FROM   (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a  
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.CashJnlID) bb on a.ID=bb.CashJnlID 
                                ", touchid));
                strSql.AppendLine(string.Format(@" update  a set a.Poundage=bb.Poundage from jzParkFeeJnlLog a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.ID
                                             FROM   (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a 
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.ID) bb on a.ID=bb.ID 
                                ", touchid));
                // Applies the same roll-up to the split-year cash tables, under the same year test
                // as the direct fee copy.
                if (BaseFunc.IsSplitTable(Context, 424,
            ref yearMin, ref yearMax) && dtFrom.Year >= yearMin && dtTo.Year <= yearMax)
                {
                    string tableName = "jzCashJnl_PrevYear";
                    string tableNameNow = "jzCashJnl_" + dtFrom.Year.ToString();
                    strSql.AppendFormat(@" update  a set a.Poundage=bb.Poundage from {1} a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.CashJnlID
                                             FROM         (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a 
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.CashJnlID) bb on a.ID=bb.CashJnlID 
                                ", touchid, tableName);
                    strSql.AppendFormat(@" update  a set a.Poundage=bb.Poundage from {1} a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.CashJnlID
                                             FROM         (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a 
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.CashJnlID) bb on a.ID=bb.CashJnlID 
                                ", touchid, tableNameNow);
                }

                // Same roll-up for pre journals, through PreJnlID.
                strSql.AppendLine(string.Format(@" update  a set a.Poundage=bb.Poundage from jzPreJnl a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.PreJnlID
                                             FROM   (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a 
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.PreJnlID) bb on a.ID=bb.PreJnlID 
                                ", touchid));
                strSql.AppendLine(string.Format(@" update  a set a.Poundage=bb.Poundage from jzParkFeeJnlLog a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.ID
                                             FROM   (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a 
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.ID) bb on a.ID=bb.ID 
                                ", touchid));

                // Split-year pre tables, tested against entity 746's own bounds.
                if (BaseFunc.IsSplitTable(Context, 746,
             ref yearMin, ref yearMax) && dtFrom.Year >= yearMin && dtTo.Year <= yearMax)
                {
                    string tableName = "jzPreJnl_PrevYear";
                    string tableNameNow = "jzPreJnl_" + dtFrom.Year.ToString();
                    strSql.AppendFormat(@" update  a set a.Poundage=bb.Poundage from {1} a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.PreJnlID
                                             FROM         (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a 
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.PreJnlID) bb on a.ID=bb.PreJnlID 
                                ", touchid, tableName);
                    strSql.AppendFormat(@" update  a set a.Poundage=bb.Poundage from {1} a 
                                  Inner join (SELECT     SUM(b.Poundage) AS Poundage, C.PreJnlID
                                             FROM         (SELECT distinct ParkFeeJnlLogID FROM jzParkFeeJnlLogDetail  WHERE (LotNo = '{0}')) AS a 
                                                     INNER JOIN jzParkFeeJnlLogDetail AS b ON a.ParkFeeJnlLogID = b.ParkFeeJnlLogID 
                                                     INNER JOIN jzParkFeeJnlLog AS C ON b.ParkFeeJnlLogID = C.ID
                                             GROUP BY C.PreJnlID) bb on a.ID=bb.PreJnlID 
                                ", touchid, tableNameNow);
                }
            }
            // All fee statements, appended in order, run together in one call.
            BaseFunc.ExecData(Context, strSql.ToString());
        }
    }
}
