/*
 * Builds the JSON bills, request headers and result models for pushing receivable, payment and
 * receipt bills to an external EAS web service, along with the singleton client that posts them.
 * Callers fill a bill object, and easCommonFun serializes it through the bill's ToString.
 * easWebService then wraps that text as {"header":...,"data":...} and POSTs it to the URL chosen
 * by bill type. The call returns an easResult whose data.errcode is "-1" on a transport or parsing
 * failure. Endpoint URLs, the app key and the timeout come from an XML file, which is read when
 * the singleton is built and read again on each push while any URL is still empty.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml;
using System.Net;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.GDEAS;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
namespace Jallevex.ExtendPort.Data.GDEAS
{
    #region easwebservice data

    /// <summary>
    /// Common fields of each bill sent to EAS. sourceSystem and bizDate have defaults, so a new
    /// bill already carries the source system and its construction time.
    /// </summary>
    public class easBaseBill
    {
        private string _SourceSystem = "极致";
        /// <summary>
        /// Set once when the object is created, not when it is serialized, so a bill built early
        /// and sent later keeps its creation timestamp.
        /// </summary>
        private long _bizdate = CommonFunc.GetTimeStamp();

        [JsonProperty]
        public string sourceSystem
        {
            get { return _SourceSystem; }
            set { _SourceSystem = value; }
        }

        public long bizDate
        {
            get { return _bizdate; }
            set { _bizdate = value; }
        }

        public string sourceBillType { get; set; }

        public string sourceSystemBillId { get; set; }

        public string sourceSystemNumber { get; set; }

        public string billNo { get; set; }

        public string creator { get; set; }

        public string company { get; set; }

        public string imageId { get; set; }

        public string requestid { get; set; }

        public string billStatus { get; set; }

        public string isInvalid { get; set; }

        public string serviceState { get; set; }

        public string currency { get; set; }

        public string isCanUpdate { get; set; }

        public string settleType { get; set; }


        /// <summary>
        /// Used only locally; JSON and XML serialization both skip it, so it never reaches the
        /// service.
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public string settleTypeName { get; set; }

        /// <summary>
        /// Uses default serializer settings, so null properties are written as null.
        /// AROtherBillMidVO overrides this to drop them.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

    }

    //应收单
    [Serializable]
    public class AROtherBillMidVO : easBaseBill
    {
        private string _createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Fixes the source bill type, so each receivable bill identifies itself without the caller
        /// setting it.
        /// </summary>
        public AROtherBillMidVO()
        {
            sourceBillType = "应收单";
        }


        /// <summary>
        /// 汇率
        /// </summary>
        public string exchangeRate { get; set; }

        /// <summary>
        /// 缴款单位类型代码
        /// </summary>
        public string asstActType { get; set; }

        /// <summary>
        /// 缴款单位代码
        /// </summary>
        public string asstAct { get; set; }

        /// <summary>
        /// 缴款单位编码
        /// </summary>
        public string asstActNumber { get; set; }

        /// <summary>
        /// 销售组织
        /// </summary>
        public string saleOrg { get; set; }

        /// <summary>
        /// 应收单类型
        /// </summary>
        public string billType { get; set; }

        /// <summary>
        /// 付款类型
        /// </summary>
        public string paymentType { get; set; }


        /// <summary>
        /// 创建时间
        /// </summary>
        public string createTime { get; set; }

        public string remark { get; set; }

        /// <summary>
        /// This is a public field rather than a property, but Newtonsoft still serializes it under
        /// the name entryItems.
        /// </summary>
        public ArOtherBillMidEntryVO[] entryItems;

        /// <summary>
        /// Writes indented output and leaves out nulls. This string becomes the data part of the
        /// POST body built by formatURLPostData, so unset optional fields are absent rather than
        /// sent as null.
        /// </summary>
        public override string ToString()
        {
            JsonSerializerSettings jsetting = new JsonSerializerSettings();
            jsetting.NullValueHandling = NullValueHandling.Ignore;
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, jsetting);
        }

    }

    /// <summary>
    /// One line item of a receivable bill. quantity is the only numeric field; prices, rates and
    /// flags are all sent as text.
    /// </summary>
    [Serializable]
    public class ArOtherBillMidEntryVO
    {
        /// <summary>
        /// 方向
        /// </summary>
        public string receiveType { get; set; }

        /// <summary>
        /// 对方科目
        /// </summary>
        public string oppAccount { get; set; }

        /// <summary>
        /// 科目
        /// </summary>
        public string account { get; set; }

        /// <summary>
        /// 开发项目
        /// </summary>
        public string devProject { get; set; }

        /// <summary>
        /// 收入类型
        /// </summary>
        public string incomeType { get; set; }

        /// <summary>
        /// 出租项目类型
        /// </summary>
        public string rentProjectType { get; set; }

        /// <summary>
        /// 费用项目
        /// </summary>
        public string expenseItem { get; set; }

        /// <summary>
        /// 税率
        /// </summary>
        public string taxRate { get; set; }

        /// <summary>
        /// 含税单价
        /// </summary>
        public string taxPrice { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal quantity { get; set; }

        /// <summary>
        /// 是否有发票
        /// </summary>
        public string hasInvoice { get; set; }


        /// <summary>
        /// 创建人ID
        /// </summary>
        public string creator { get; set; }

    }

    #endregion

    #region other classs

    /// <summary>
    /// 推送单据基础数据
    /// </summary>
    public class PushBillBase
    {

        public System.Collections.Hashtable htBillDetail = new System.Collections.Hashtable();
        /// <summary>
        /// Starts with an empty detail list and zero IDs, so details can be added at once without
        /// null checks. TransType starts as None through its backing field.
        /// </summary>
        public PushBillBase()
        {
            details = new List<BillDetail>();
            ID = 0;
            OrgID = 0;
        }
        private easCommonFun.gdShareTransType _iTransType = easCommonFun.gdShareTransType.None;

        public List<BillDetail> details { get; set; }
        public int ID { get; set; }
        public int OrgID { get; set; }

        public easCommonFun.gdShareTransType TransType
        {
            get { return _iTransType; }
            set { _iTransType = value; }
        }

        public String SourceNo { get; set; }
    }


    /// <summary>
    /// Groups the source rows behind one pushed bill under an entity ID and a reference ID.
    /// AddBills keeps each (BillID, DetailEntityID, DetailBillID) triple in LstBillID at most once.
    /// </summary>
    public class BillDetail
    {
        /// <summary>
        /// 单据表单ID
        /// </summary>
        public int EntityID { get; set; }
        /// <summary>
        /// 数据ID
        /// </summary>
        public int RefID { get; set; }

        /// <summary>
        /// 相关单据信息
        /// </summary>
        public List<BillDetailItem> LstBillID { get; set; }

        /// <summary>
        /// Seeds the list with the first triple, so a BillDetail is not empty after construction,
        /// and RefID equals that first BillID. For example, new BillDetail(1, 10, 5, 77) gives
        /// EntityID 1, RefID 10 and one item (10, 5, 77).
        /// </summary>
        public BillDetail(int _EntityID, int BillID, int DetailEntityID, int DetailID)
        {
            this.EntityID = _EntityID;
            this.RefID = BillID;
            LstBillID = new List<BillDetailItem>();
            BillDetailItem item = new BillDetailItem();
            item.BillID = BillID;
            item.DetailEntityID = DetailEntityID;
            item.DetailBillID = DetailID;
            LstBillID.Add(item);
        }

        /// <summary>
        /// 新增单据数据
        /// </summary>
        /// <param name="BillID"></param>
        /// <param name="DetailEntityID"></param>
        /// <param name="DetailID"></param>
        public void AddBills(int BillID, int DetailEntityID, int DetailID)
        {
            // Duplicate triples are ignored. Calling AddBills(10, 5, 77) after the constructor
            // example leaves one item, while a triple that differs in any field is appended.
            if (Contains(BillID, DetailEntityID, DetailID))
                return;
            BillDetailItem add = new BillDetailItem();
            add.BillID = BillID;
            add.DetailEntityID = DetailEntityID;
            add.DetailBillID = DetailID;
            LstBillID.Add(add);
        }

        //判断是否包含相同的数据
        public bool Contains(int BillID, int DetailEntityID, int DetailID)
        {
            // Scans the whole list, so cost grows with its length. A null or empty list matches
            // nothing.
            if (LstBillID == null || LstBillID.Count == 0)
                return false;
            foreach (var item in LstBillID)
            {
                if ((item.BillID == BillID) && (item.DetailEntityID == DetailEntityID) && (item.DetailBillID == DetailID))
                    return true;
            }
            return false;
        }

    }

    /// <summary>
    /// 单据集合
    /// </summary>
    public class BillDetailItem
    {

        /// <summary>
        /// 实际单据数据的ID
        /// </summary>
        public int BillID { get; set; }
        /// <summary>
        /// 明细数据的ID
        /// </summary>
        public int DetailEntityID { get; set; }

        /// <summary>
        /// 明细数据
        /// </summary>
        public int DetailBillID { get; set; }
    }


    /// <summary>
    /// Pairs the push bookkeeping from PushBillBase with the EAS payload for one bill type.
    /// PaymentBill, RecBill and ARBill differ only in their payload type.
    /// </summary>
    public class PaymentBill : PushBillBase
    {
        public PayRequestBillMidVO easpaybill { get; set; }

    }

    public class RecBill : PushBillBase
    {
        public ReceivingBillMidVO easrecbill { get; set; }
    }

    public class ARBill : PushBillBase
    {
        public AROtherBillMidVO easarbill { get; set; }
    }

    #endregion

    #region easheader data
    /// <summary>
    /// Request header sent with each push. appKey is excluded from JSON, so only the timestamp and
    /// the token derived from the key are sent.
    /// </summary>
    [Serializable]
    public class easBaseHeader
    {
        private string _appKey = "YOUR_APP_KEY";
        /// <summary>
        /// Taken at construction. formatURLPostData builds a new header per request, so each call
        /// gets a fresh timestamp and token.
        /// </summary>
        private long _timestamp = CommonFunc.GetTimeStamp();

        public easBaseHeader()
        {

        }

        public easBaseHeader(string _key)
        {
            this._appKey = _key;
        }

        [JsonIgnore]
        public string appKey
        {
            get { return _appKey; }
            set { _appKey = value; }
        }

        [JsonProperty]
        public long timestamp
        {
            get { return _timestamp; }
            set { _timestamp = value; }
        }

        [JsonProperty]
        public string token
        {
            // Recomputed on every read as MD5 over appKey followed by timestamp. With key "k" and
            // timestamp 1700000000, the hashed text is "k1700000000". A stored timestamp of zero
            // or less is first replaced with the current time and kept.
            get
            {
                if (_timestamp <= 0)
                {
                    _timestamp = CommonFunc.GetTimeStamp();
                }
                return MD5Encode(string.Format("{0}{1}", _appKey, _timestamp));
            }
        }

        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="sData"></param>
        /// <returns></returns>
        private static string MD5Encode(string sData)
        {
            // Encoding.Default is the process default encoding, so the hash of a non-ASCII key
            // depends on it. The result is 32 uppercase hex characters, because the dashes that
            // BitConverter inserts are removed.
            byte[] data = System.Text.Encoding.Default.GetBytes(sData);//这是建立byte数组的
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();//这是建立MD5的
            return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>
        /// Builds the JSON by hand and quotes the timestamp as a string. formatURLPostData does not
        /// use this method; it serializes the header with JsonConvert, which writes timestamp as a
        /// number.
        /// </summary>
        public override string ToString()
        {
            return "{" + string.Format("\"timestamp\":\"{0}\",\"token\":\"{1}\"", _timestamp, token) + "}";
        }
    }


    #endregion

    #region easresult data

    /// <summary>
    /// Response envelope mirroring the request layout. Both parts are created up front, so a
    /// locally built result can have data.errcode set directly.
    /// </summary>
    [Serializable]
    public class easResult
    {
        public easResult()
        {
            header = new easResultHeader();
            data = new easResultData();
        }

        public easResultHeader header { get; set; }

        public easResultData data { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    [Serializable]
    public class easResultHeader
    {
        public string timestamp { get; set; }

        public string token { get; set; }
    }

    [Serializable]
    public class easResultData
    {
        public easResultDataContent content { get; set; }

        /// <summary>
        /// PostUrl sets this to "-1" when the call or the parsing fails; any other value comes from
        /// the service response.
        /// </summary>
        public string errcode { get; set; }

        public string errmsg { get; set; }
    }

    [Serializable]
    public class easResultDataContent
    {
        public string Id { get; set; }
    }

    #endregion

    #region easwebservice

    /// <summary>
    /// Process-wide client. CreateInstance uses double-checked locking so that racing threads get a
    /// single instance, and the private constructor loads configuration immediately.
    /// </summary>
    public sealed class easWebService
    {
        private static easWebService _instance;
        private static object oLock = new object();
        /// <summary>
        /// Stays false until all three URLs are present. createEASBill clears it and reruns
        /// Initialize whenever a URL is empty, so a config file corrected later is picked up on the
        /// next push.
        /// </summary>
        private bool IsInitialized;

        public string WebServiceUrlRec { get; private set; }

        public string WebServiceUrlAR { get; private set; }

        public string WebServiceUrlPay { get; private set; }

        public string AppKey { get; private set; }

        public int TimeOut { get; private set; }

        private easWebService()
        {
            Initialize();
        }

        public static easWebService CreateInstance()
        {
            if (_instance == null)
            {
                lock (oLock)
                {
                    if (_instance == null)
                        _instance = new easWebService();
                }
            }
            return _instance;
        }

        private bool Initialize()
        {
            if (IsInitialized)
                return true;

            string strMessage = "";
            Dictionary<string, string> config = InitWebServiceConfig(ref strMessage);
            // When the config cannot be read, nothing is assigned: the URLs stay empty, AppKey
            // stays null and TimeOut stays 0, which PostUrl treats as 12 seconds.
            if (config != null)
            {
                if (config.ContainsKey("UrlAR"))
                    WebServiceUrlAR = config["UrlAR"];
                if (config.ContainsKey("UrlRec"))
                    WebServiceUrlRec = config["UrlRec"];
                if (config.ContainsKey("UrlPay"))
                    WebServiceUrlPay = config["UrlPay"];
                if (config.ContainsKey("APPKey"))
                {
                    AppKey = config["APPKey"];
                    BaseFunc.WriteLog("Key: configured");
                }
                else
                {
                    AppKey = "YOUR_APP_KEY";
                }
                // The value is in seconds and defaults to 120 when the key is absent.
                if (config.ContainsKey("Timeout"))
                    TimeOut = System.Convert.ToInt32(config["Timeout"]);
                else
                    TimeOut = 120;
            }

            // A missing URL marks the client uninitialized and returns false, but the values
            // already read stay in place.
            if (string.IsNullOrEmpty(WebServiceUrlAR) || string.IsNullOrEmpty(WebServiceUrlPay) || string.IsNullOrEmpty(WebServiceUrlRec))
            {
                IsInitialized = false;
                return false;
            }
            BaseFunc.WriteLog("Url AR:" + WebServiceUrlAR);
            BaseFunc.WriteLog("Url Pay:" + WebServiceUrlPay);
            BaseFunc.WriteLog("Url Rec:" + WebServiceUrlRec);
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// 读取接口配置
        /// </summary>
        /// <param name="strMessage">异常信息</param>
        /// <returns></returns>
        public static Dictionary<string, string> InitWebServiceConfig(ref string strMessage)
        {
            // Read from the application base directory. The expected shape is an integrate root
            // holding a webservice element whose enabled attribute parses as true; inside it, a
            // parameters element has children that each carry key and value attributes.
            string fileName = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "gdShareWebServiceConfig.xml";
            BaseFunc.WriteLog(fileName);
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            doc.XmlResolver = null;
            try
            {
                doc.Load(fileName);
                XmlNode root = doc.SelectSingleNode("integrate");
                if (root != null)
                {
                    XmlNode service = root.SelectSingleNode("webservice");
                    // A missing or false enabled attribute returns null, the same as a missing
                    // element. Convert.ToBoolean accepts only true or false text in any letter
                    // case; other text throws, and the catch returns null with the message.
                    if (service != null && service.Attributes["enabled"] != null && System.Convert.ToBoolean(service.Attributes["enabled"].Value))
                    {
                        XmlNode parameters = service.SelectSingleNode("parameters");
                        if (parameters != null)
                        {
                            Dictionary<string, string> result = new Dictionary<string, string>();
                            foreach (XmlNode node in parameters)
                            {
                                string key = node.Attributes["key"] != null ? System.Convert.ToString(node.Attributes["key"].Value) : string.Empty;
                                string value = node.Attributes["value"] != null ? System.Convert.ToString(node.Attributes["value"].Value) : string.Empty;
                                // Blank keys are skipped, and the first value for a repeated key
                                // wins; with two APPKey entries, the earlier one is kept.
                                if (!string.IsNullOrWhiteSpace(key) && !result.ContainsKey(key))
                                    result.Add(key, value);
                            }
                            return result;
                        }
                    }
                }
                BaseFunc.WriteLog(string.Format("读取配置异常:{0}", "XML为空"));
                return null;
            }
            catch (Exception ex)
            {
                BaseFunc.WriteLog(string.Format("读取配置异常:{0}", ex.Message));
                // strMessage is set only on an exception. The disabled and missing-element cases
                // return null and leave it unchanged.
                strMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 以POST方式提交JSON数据
        /// </summary>
        public easResult PostUrl(string url, string postData, int iTimeOut)
        {
            // Failures inside the request, such as connection errors, an error HTTP status raised
            // by GetResponse, or an unparseable body, come back as an easResult with errcode "-1"
            // and the exception message instead of being thrown.
            easResult result = new easResult();
            try
            {
                string strResponse = "";
                BaseFunc.WriteLog(string.Format("接口{0}:{1}", url, postData));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                // The timeout is given in seconds and converted to milliseconds; 120 becomes
                // 120000 ms. Zero or a negative value falls back to 12 seconds.
                if (iTimeOut <= 0)
                    iTimeOut = 12;
                request.Timeout = iTimeOut * 1000;
                request.ContentType = "application/json";
                byte[] buffer = Encoding.UTF8.GetBytes(postData);
                // ContentLength must be the UTF-8 byte count, not the character count, because
                // non-ASCII text takes several bytes per character.
                request.ContentLength = buffer.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Close();
                }
                using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), Encoding.UTF8))
                {
                    strResponse = reader.ReadToEnd();
                }
                result = JsonConvert.DeserializeObject<easResult>(strResponse);
                BaseFunc.WriteLog("接口返回:" + result.ToString());
            }
            catch (Exception ex)
            {
                if (result == null || result.data == null)
                    result = new easResult();
                result.data.errcode = "-1";
                result.data.errmsg = ex.Message;
                BaseFunc.WriteLog("调用异常:" + result.ToString());
            }
            return result;
        }

        /// <summary>
        /// 推送单据到EAS
        /// </summary>
        public easResult createEASBill(gdShareBillType.gdSharePushBillType portType, string data)
        {
            // Reloads configuration while any URL is still empty, so a push can succeed after a
            // config file that was incomplete at startup is corrected.
            if (string.IsNullOrEmpty(WebServiceUrlAR) || string.IsNullOrEmpty(WebServiceUrlPay) || string.IsNullOrEmpty(WebServiceUrlRec))
            {
                IsInitialized = false;
                Initialize();
            }
            string url = "";
            // Any other bill type leaves url empty. WebRequest.Create then throws inside PostUrl's
            // try block, and the caller gets errcode "-1".
            switch (portType)
            {
                case gdShareBillType.gdSharePushBillType.gdShareBillTypeAR:
                    url = WebServiceUrlAR;
                    break;
                case gdShareBillType.gdSharePushBillType.gdShareBillTypePay:
                    url = WebServiceUrlPay;
                    break;
                case gdShareBillType.gdSharePushBillType.gdShareBillTypeRec:
                    url = WebServiceUrlRec;
                    break;
            }
            return PostUrl(url, formatURLPostData(data), TimeOut);
        }

        /// <summary>
        /// Wraps the already-serialized bill JSON without reparsing it, so data must itself be
        /// valid JSON. The result has the form
        /// {"header":{"timestamp":...,"token":"..."},"data":{...}}.
        /// </summary>
        private string formatURLPostData(string data)
        {
            string header = JsonConvert.SerializeObject(new easBaseHeader(AppKey));
            return "{" + string.Format("\"header\":{0},\"data\":{1}", header, data) + "}";
        }
    }

    #endregion

    #region eascommon fun
    /// <summary>
    /// Static entry points for pushing bills. The static field creates the singleton, and so loads
    /// configuration, the first time this class is used.
    /// </summary>
    public class easCommonFun
    {
        static easWebService easFun = easWebService.CreateInstance();

        public enum gdShareTransType
        {
            AllSuccess = 0,
            ShouldSuccess,
            LateFeeSuccess,
            None
        }


        /// <summary>
        /// 推送应收单据
        /// </summary>
        /// <param name="arOtherBill"></param>
        /// <returns></returns>
        public static easResult SetAROtherBill(AROtherBillMidVO arOtherBill)
        {
            // AR bills go out indented and without nulls because AROtherBillMidVO overrides
            // ToString. The payment and receipt payloads use their own types' ToString.
            return easFun.createEASBill(gdShareBillType.gdSharePushBillType.gdShareBillTypeAR, arOtherBill.ToString());
        }

        /// <summary>
        /// 推送付款单据
        /// </summary>
        /// <param name="PayBill"></param>
        /// <returns></returns>
        public static easResult SetPaymentBill(PayRequestBillMidVO PayBill)
        {
            return easFun.createEASBill(gdShareBillType.gdSharePushBillType.gdShareBillTypePay, PayBill.ToString());
        }

        /// <summary>
        /// 推送收款单据
        /// </summary>
        /// <param name="recBill"></param>
        /// <returns></returns>
        public static easResult SetRecBill(ReceivingBillMidVO recBill)
        {
            return easFun.createEASBill(gdShareBillType.gdSharePushBillType.gdShareBillTypeRec, recBill.ToString());
        }


        /// <summary>
        /// 根据表单ID获取表单对应关联的连接数据表
        /// </summary>
        ///<param name ="EntityID" ></param>
        ///<returns></returns>
        public static String GetTableName(int EntityID)
        {
            // Maps a form entity ID to its journal table name. Any unlisted ID yields an empty
            // string, which callers can test for.
            switch (EntityID)
            {
                //出纳
                case 424: return "jzCashJnl";
                //银行
                case 425: return "jzBankJnl";
                //收支
                case 993: return "jzOtherCashJnl";
                //预收
                case 746: return "jzPreJnl";
                //退押金
                case 468: return "jzForegift";
                //退租
                case 544: return "jzRefundment";
                //租赁代付款退押金
                case 965: return "jzForgiftRefund";
                //租赁提前退租
                case 2274397: return "jzRefundmentJnl";
                //付款申请单
                case 2270148: return "jzPay";
                // 预付申请单
                case 2270147: return "jzPrePay";
                //收款申请单
                case 2270132: return "jzReceive";
                //预收申请单
                case 2270131: return "jzPreReceive";
                default: return "";
            }
        }


        /// <summary>
        /// 获取EAS单号
        /// </summary>
        /// <param name="iType">类型</param>
        /// <param name="orgCode">组织ID</param>
        /// <param name="SourceNo">极致单号</param>
        /// <returns>eas单号</returns>
        public static string getEASBillNo(ObjectContext objContent, gdShareBillType.gdSharePushBillType iType, string orgCode, string SourceNo)
        {
            // SourceNo is the fallback and is returned unchanged when no active numbering rule
            // exists for the type.
            string strBillNo = SourceNo;

            // Uses a separate context on the same connection string with the global cache off. The
            // counter is therefore read from the database, and its transaction is apart from the
            // caller's pending changes.
            ObjectContext objNewContent = new ObjectContext(new SqlDataStore());
            objNewContent.ConnectionString = objContent.ConnectionString;
            objNewContent.ForbidGlobalCache = true;

            SqlDataStore store = objNewContent.DataStore as SqlDataStore;
            var objStore = EntityObjectFactory.GetInstance(objNewContent, 422).FindObject(1);
            store.DbStore.BeginTransaction();
            bool blnSaveFlag = false;
            EntityObjectFactory easNoFactory = EntityObjectFactory.GetInstance(objNewContent, 2274740);
            if (easNoFactory != null)
            {
                // The update-lock flag is set before the rule row is read, so the read and the
                // increment below happen under it inside the open transaction.
                easNoFactory.IsUpdLock = true;
                // Takes the first rule whose PortType equals the bill type and whose Forbidden is
                // 0.
                EntityObject easNobj = easNoFactory.FindFirst("PortType={0} and Forbidden={1}", (int)iType, 0);
                if (easNobj != null)
                {
                    bool isPreOrg = (bool)easNobj.GetProperty("preOrgCode");
                    string preCode = easNobj.GetProperty("preCode").ToString();
                    string sufCode = easNobj.GetProperty("sufCode").ToString();
                    string DateFormat = easNobj.GetProperty("DateFormat").ToString();
                    int numLen = System.Convert.ToInt32(easNobj.GetProperty("numLen"));
                    int curValue = System.Convert.ToInt32(easNobj.GetProperty("curValue"));
                    // A negative length falls back to 6 digits. Zero is kept and means no padding.
                    if (numLen < 0)
                        numLen = 6;
                    // The counter is incremented before the number is built, so the stored value
                    // is the last number issued.
                    curValue++;
                    easNobj.SetProperty("curValue", curValue);
                    string strDate = "";
                    if (!string.IsNullOrEmpty(DateFormat))
                    {
                        // If DateFormat is not a valid format string, the date falls back to
                        // yyyyMMdd instead of failing.
                        try
                        {
                            strDate = Toolkit.GetServerTime(objNewContent).ToString(DateFormat);
                        }
                        catch
                        {
                            strDate = Toolkit.GetServerTime(objNewContent).ToString("yyyyMMdd");
                        }
                    }
                    // The layout is the org code (when preOrgCode is true), preCode, date,
                    // sufCode, then the zero-padded counter. For example, orgCode "01", preCode
                    // "AR", an empty DateFormat, sufCode "-", numLen 6 and a stored curValue of 41
                    // give "01AR-000042". A counter longer than numLen is written in full.
                    strBillNo = string.Format("{0}{1}{2}{3}{4}{5}", isPreOrg ? orgCode : "", preCode, strDate, sufCode, numLen > curValue.ToString().Length ? new string('0', numLen - curValue.ToString().Length) : "", curValue);
                    blnSaveFlag = true;
                }
            }

            // Commits only after the counter change is saved. Without a matching rule nothing
            // changed, and the transaction is rolled back.
            if (blnSaveFlag)
            {
                objNewContent.SaveChanges();
                store.DbStore.Commit();
            }
            else
            {
                store.DbStore.Rollback();
            }
            return strBillNo;
        }

    }
    #endregion

    #region trans data base

    /// <summary>
    /// Base class for transfer logic. It holds the EAS configuration, exposed read-only through
    /// Config, and three DataTables that are created empty for each instance.
    /// </summary>
    public class gsShareTransDataBase : RuntimeBusiLogic
    {
        protected ShareEasConfigBase _config;

        public ShareEasConfigBase Config
        {
            get { return _config; }
        }

        public DataTable dtMain = new DataTable();
        public DataTable dtDetail = new DataTable();
        public DataTable dtRefs = new DataTable();
    }

    #endregion
}
