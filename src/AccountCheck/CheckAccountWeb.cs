/*
 * Sends HTTP and SOAP requests to account-check services and defines the JSON request and response
 * shapes those services use. CheckAccountWeb resolves a relative path against a base URL,
 * optionally RSA-encrypts the start of a POST body, and stores the response text, status code and
 * error text in instance fields that callers read through the getters after call returns. MallCall
 * instead downloads a WSDL, compiles a proxy class in memory and invokes one method on it, caching
 * the proxy and its MethodInfo in static dictionaries shared by every instance. The remaining
 * classes are plain data holders; several of them derive a DateTime or a refund flag from their
 * raw fields.
 */
using System;
using System.CodeDom.Compiler;
using System.Net;
using System.IO;
using System.Reflection;
using System.Text;
using Jallevex.Common.GDEAS;
using Microsoft.CSharp;
using System.Collections.Generic;
using System.CodeDom;
using Jallevex.Common.Log;
using Jallevex.Common.Base;
using System.Web;
using Newtonsoft.Json;


namespace Jallevex.ExtendPort.Data.AccountCheck
{
    /// <summary>
    /// Each instance keeps the outcome of its own calls in fields, so reading getResContent,
    /// getErrInfo or getResponseCode is only meaningful after a call or MallCall on that same
    /// instance.
    /// </summary>
    public class CheckAccountWeb
    {
        /// <summary>
        /// Holds the body of the last successful call or MallCall. A call that fails before reading
        /// the response leaves the previous text in place.
        /// </summary>
        private string resContent;
        /// <summary>
        /// Error text is appended on every failure and never cleared, so after two failed calls it
        /// holds both messages back to back.
        /// </summary>
        private string errInfo;
        private string method;
        /// <summary>
        /// When true, call replaces the first 32 characters of a non-null body with their
        /// RSA-encrypted Base64 form and adds the encryptlength and timestamp headers.
        /// </summary>
        private bool bRSAPost = false;

        /// <summary>
        /// Static and shared by all instances: it maps a WSDL service URL to the proxy object
        /// compiled for it, so a URL's proxy is created once and then reused.
        /// </summary>
        static Dictionary<string, object> ServiceDictionary = new Dictionary<string, object>();
        /// <summary>
        /// The key is the URL followed directly by the method name, with no separator between them.
        /// </summary>
        static Dictionary<string, MethodInfo> MethodDictionary = new Dictionary<string, MethodInfo>();

        //公钥
        public const string RSAPublicKey = "<RSAKeyValue><Modulus>rLKjoHMbc4sERlGax6gTqC2X41PBwg2E7zm32ck6BOmOIXaEFoGDe3L8nQJCzXEjq18bvXnb7yYaSXUouOSYYv0+/B2RLr8hLbbky1JZGR+UrZhSgzjdNPaaJJUlOrFnjqV631qnwZfECLXksneOqtohLjdiT0aJTa30xjq0RFs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Prefix for relative paths passed to call. When it is null or empty, getURL returns the
        /// path unchanged.
        /// </summary>
        private string _urlBase = "";

        /// <summary>
        /// Nothing in this class changes this value, so request bodies, responses and errors are
        /// always written to the "Log" log.
        /// </summary>
        private bool isDebug = true;
        /// <summary>
        /// Timeout in seconds; call multiplies it by 1000 because HttpWebRequest.Timeout is in
        /// milliseconds.
        /// </summary>
        private int timeOut = 60;
        /// <summary>
        /// Stays 0 until a call completes, then holds the numeric HTTP status, for example 200. A
        /// ProtocolError failure does not update it.
        /// </summary>
        private int responseCode;
        /// <summary>
        /// The base URL is stored as given; a trailing slash is removed later by getURL, not here.
        /// </summary>
        public CheckAccountWeb(string baseUrl)
        {
            _urlBase = baseUrl;
            resContent = "";
            method = "POST";
            errInfo = "";
            timeOut = 60;
            responseCode = 0;
        }

        public string getResContent()
        {
            return resContent;
        }

        /// <summary>
        /// Reads and writes bRSAPost, which call checks only when it has a body to send.
        /// </summary>
        public bool IsRASEncryptPost
        {
            get { return this.bRSAPost; }
            set { this.bRSAPost = value; }
        }

        public void setMethod(string method)
        {
            this.method = method;
        }

        public string getErrInfo()
        {
            return errInfo;
        }

        /// <summary>
        /// The value is in seconds, not milliseconds. The 60-second default becomes a 60000 ms
        /// request timeout.
        /// </summary>
        public void setTimeOut(int timeOut)
        {
            this.timeOut = timeOut;
        }

        public int getResponseCode()
        {
            return responseCode;
        }
        /// <summary>
        /// 获取完整的接口地址
        /// </summary>
        /// <param name="portUrl"></param>
        /// <returns></returns>
        public string getURL(string portUrl)
        {
            if (!String.IsNullOrEmpty(_urlBase))
            {
                return string.Format("{0}/{1}", _urlBase.TrimEnd('/'), portUrl.TrimStart('/'));
            }
            return portUrl;
        }

        /// <summary>
        /// With a null body, call neither sets a method nor writes a stream, so HttpWebRequest
        /// sends its default GET. Content-Type is still set to JSON.
        /// </summary>
        public bool call(string url)
        {
            return call(url, null, httpContentType.Type_Json);
        }

        /// <summary>
        /// Uses JSON as the Content-Type. A non-null postData makes the request a POST.
        /// </summary>
        public bool call(string url, string postData)
        {
            return call(url, postData, httpContentType.Type_Json);
        }

        /// <summary>
        /// WebService，方式独特
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        public bool MallCall(string url, DownloadMallTradeRecordRequest postData)
        {
            try
            {
                // The whole request object is serialized to one JSON string and passed as the
                // single string argument of the remote DownloadMallTradeRecord method.
                var param = JsonConvert.SerializeObject(postData);
                var vResult = InvokeWebService(url, "DownloadMallTradeRecord", new string[] { param });
                // If the remote method returns null, ToString throws here. The catch block then
                // records the message and the method returns false.
                var result = vResult.ToString();
                resContent = result;
                return true;
            }
            catch (Exception e)
            {
                // Unlike call, this assigns errInfo instead of appending to it, so the text of any
                // earlier failure is replaced.
                errInfo = e.Message;
                if (isDebug)
                    LogHelper.Write("Log", string.Format("请求异常:{0}", errInfo));
                return false;
            }
        }

        /// <summary>   
        /// 动态调用web服务   
        /// </summary>   
        /// <param name="url">WSDL服务地址 </param>   
        /// <param name="methodName">方法名</param>   
        /// <param name="param">参数</param>   
        /// <returns>返回结果</returns>   
        public static object InvokeWebService(string url, string methodName, string[] param)
        {
            // Takes the compile path when either the service proxy or this particular method is
            // missing from the caches. A cached proxy with a method not yet looked up still
            // recompiles the WSDL, but the existing instance is kept.
            if (!ServiceDictionary.ContainsKey(url) || !MethodDictionary.ContainsKey(url + methodName))
            {
                string @namespace = string.Format("ProxyServiceReference");
                System.Net.WebClient wc = new System.Net.WebClient();
                // Builds the WSDL address by appending "?WSDL" to url. A download or parse failure
                // throws to the caller; MallCall catches it.
                System.Web.Services.Description.ServiceDescription sd = System.Web.Services.Description.ServiceDescription.Read(wc.OpenRead(url + "?WSDL"));
                // Only the first service in the description is used, and its name becomes the
                // proxy class name.
                string classname = sd.Services[0].Name;
                System.Web.Services.Description.ServiceDescriptionImporter sdi = new System.Web.Services.Description.ServiceDescriptionImporter();
                sdi.AddServiceDescription(sd, "", "");
                CodeNamespace cn = new CodeNamespace(@namespace);

                //生成客户端代理类代码   
                CodeCompileUnit ccu = new CodeCompileUnit();
                ccu.Namespaces.Add(cn);
                // Import writes the generated proxy types into cn. That namespace was already
                // added to ccu, so the compile below includes them.
                sdi.Import(cn, ccu);

                CSharpCodeProvider csc = new CSharpCodeProvider();

                CompilerParameters cplist = new CompilerParameters();
                cplist.GenerateExecutable = false;
                // The assembly is built in memory and never written to disk. The four referenced
                // assemblies are what the generated SOAP proxy code needs to compile.
                cplist.GenerateInMemory = true;
                cplist.ReferencedAssemblies.Add("System.dll");
                cplist.ReferencedAssemblies.Add("System.XML.dll");
                cplist.ReferencedAssemblies.Add("System.Web.Services.dll");
                cplist.ReferencedAssemblies.Add("System.Data.dll");

                CompilerResults cr = csc.CompileAssemblyFromDom(cplist, ccu);
                // Any compiler error stops the call. Every error is gathered into a single
                // exception message, one per line.
                if (cr.Errors.HasErrors)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (CompilerError ce in cr.Errors)
                    {
                        sb.Append(ce.ToString());
                        sb.Append(System.Environment.NewLine);
                    }
                    throw new Exception(sb.ToString());
                }

                Assembly assembly = cr.CompiledAssembly;
                // The lookup ignores case and throws if the class is absent, so a name mismatch
                // fails here rather than returning null.
                Type t = assembly.GetType(@namespace + "." + classname, true, true);
                //获取服务实例  
                if (!ServiceDictionary.ContainsKey(url))
                {
                    object obj = Activator.CreateInstance(t);
                    ServiceDictionary.Add(url, obj);
                }

                //获取方法 
                System.Reflection.MethodInfo mi = ServiceDictionary[url].GetType().GetMethod(methodName);
                MethodDictionary.Add(url + methodName, mi);
            }

            // The string array is passed as the argument array, so each element becomes one
            // positional argument of the remote method.
            return MethodDictionary[url + methodName].Invoke(ServiceDictionary[url], param);
        }

        public bool call(string url, string postData, string HttpContentType)
        {
            StreamReader sr = null;
            HttpWebResponse response = null;

            HttpWebRequest request = null;
            try
            {
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    url = getURL(url);
                }
                // A malformed URL throws here. It is caught below, appended to errInfo, and the
                // method returns false.
                request = (HttpWebRequest)WebRequest.Create(url);

                if (isDebug)
                    LogHelper.Write("Log", string.Format("{0}\r\n请求:{1}", url, HttpUtility.UrlDecode(postData)));

                // Example: the default 60 seconds becomes 60000 ms.
                request.Timeout = timeOut * 1000;

                // A null or empty content type leaves the request's Content-Type unset.
                if (!String.IsNullOrEmpty(HttpContentType))
                {
                    request.ContentType = HttpContentType;
                }

                // A body is sent only when postData is not null. An empty string still produces a
                // POST with a zero-length body.
                if (postData != null)
                {
                    if (bRSAPost)
                    {
                        var encrypt = "";
                        var noencrypt = "";
                        // Only a 32-character prefix is encrypted and the rest is sent as plain
                        // text. A 50-character body encrypts characters 0 to 31 and appends
                        // characters 32 to 49 unchanged; a body of 32 characters or fewer is
                        // encrypted whole, with nothing appended.
                        if (postData.Length > 32)
                        {
                            encrypt = postData.Substring(0, 32);
                            noencrypt = postData.Substring(32);
                        }
                        else
                        {
                            encrypt = postData;
                        }
                        var p = Encoding.UTF8.GetBytes(encrypt);
                        // The UTF-8 bytes of the prefix are encrypted with RSACryp.Encrypt and the
                        // RSAPublicKey constant, then Base64-encoded so the result can be joined
                        // to the plain-text tail.
                        var encryptStr = Convert.ToBase64String(RSACryp.Encrypt(RSAPublicKey, p, false));
                        postData = string.Format("{0}{1}", encryptStr, noencrypt);
                        // The Base64 part and the plain tail are joined with no separator, so this
                        // header carries the length the receiver needs to split them apart again.
                        request.Headers.Add("encryptlength", encryptStr.Length.ToString());
                        request.Headers.Add("timestamp", BaseFunc.GetTimeStamp().ToString());
                    }

                    // ContentLength is the UTF-8 byte count, not the character count. The two
                    // differ whenever the body contains non-ASCII text.
                    byte[] data = Encoding.UTF8.GetBytes(postData);
                    request.Method = "POST";
                    request.ContentLength = data.Length;
                    // Headers and ContentLength must already be set at this point, because
                    // HttpWebRequest does not allow them to change once the request stream has
                    // been obtained.
                    Stream reqStream = request.GetRequestStream();
                    reqStream.Write(data, 0, data.Length);
                    reqStream.Close();
                }


                // HttpWebRequest throws a WebException with status ProtocolError for error HTTP
                // statuses, so those responses reach the catch block instead of the lines below.
                response = (HttpWebResponse)request.GetResponse();

                sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                resContent = sr.ReadToEnd();
                sr.Close();
                response.Close();
                if (isDebug)
                    LogHelper.Write("Log", string.Format("返回:{0}", HttpUtility.UrlDecode(resContent.Length > 102400 ? resContent.Substring(0, 102400) + "……" : resContent)));
            }
            catch (Exception ex)
            {
                // An HTTP error status appends the server's error body to errInfo. Any other
                // failure appends the exception message instead.
                var webEx = ex as WebException;
                if (webEx != null && webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    // For ProtocolError the error response comes from the exception itself,
                    // because the response variable is still null at this point.
                    using (var sp = new StreamReader(webEx.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        errInfo += sp.ReadToEnd();
                    }
                }
                else
                {
                    errInfo += ex.Message;

                    // Response is non-null here only if the failure happened after GetResponse
                    // succeeded, for example while reading the stream.
                    if (response != null)
                    {
                        responseCode = Convert.ToInt32(response.StatusCode);
                    }
                }

                if (isDebug)
                    LogHelper.Write("Log", string.Format("请求异常:{0}", errInfo));
                return false;
            }
            // Reached only on success. Response was assigned above, and its status, for example
            // 200, becomes responseCode.
            responseCode = Convert.ToInt32(response.StatusCode);
            return true;
        }
    }

    /// <summary>
    /// Holds Content-Type strings for call. Type_Json is the value the one- and two-argument call
    /// overloads pass.
    /// </summary>
    public class httpContentType
    {
        public httpContentType()
        {
        }
        //header
        public static string Type_Form = "application/x-www-form-urlencoded";// 数据是键值对的形式
        public static string Type_File = "multipart/form-data"; // 数据是文件，也是以键值对的形式，但值是文件路径，需要多传一个filename="file"的元素
        public static string Type_Text = "text/plain";
        public static string Type_Json = "application/json";
    }

    #region 快付通商城查询交易记录（根据时间）
    /// <summary>
    /// Request filter for a per-user transaction query. ToString gives its JSON form, built from
    /// the public properties; the private backing fields are not serialized separately.
    /// </summary>
    [Serializable]
    public class KFTQueryTransByUserRequest
    {
        public string accountId { get { return _accountId; } set { _accountId = value; } }
        public int status { get { return _status; } set { _status = value; } }//支付状态       全部->1      成功->2    失败->3   
        public string startTime { get { return _startTime; } set { _startTime = value; } }//交易开始时间    必填
        public string endTime { get { return _endTime; } set { _endTime = value; } }//交易结束时间    必填
        public int merchantType { get { return _merchantType; } set { _merchantType = value; } }//商户交易类型    全部->1      

        public string orderNo { get { return _orderNo; } set { _orderNo = value; } }//外部订单号
        public int skipCount { get { return _skipCount; } set { _skipCount = value; } }

        public int maxResultCount { get { return _maxResultCount; } set { _maxResultCount = value; } }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        //**requestData.Data******
        private string _accountId = "";
        private int _status = 1;
        private string _startTime = "";
        private string _endTime = "";
        private int _merchantType = 1;
        private string _orderNo = "";
        private int _skipCount = 0;
        /// <summary>
        /// Defaults to int.MaxValue, so a request that never sets it asks for up to that many rows,
        /// starting at skipCount 0.
        /// </summary>
        private int _maxResultCount = Int32.MaxValue;

    }
    /// <summary>
    /// Response shape for the per-user query. The fields are public so JSON deserialization fills
    /// them directly, and items can be null when the payload omits it.
    /// </summary>
    [Serializable]
    public class KFTQueryTransByUserRespone
    {
        public bool success;
        public int errorCode;
        public string errorMessage;
        public int totalCount;
        public KFTQueryTransByUserItem[] items;
    }
    [Serializable]
    public class KFTQueryTransByUserItem
    {
        public string productNo;
        public string orderNo;
        public string currency;
        public int amount;
        public string checkStatus;//对账状态
        public string kftTradeTime;
        public string checkDate;
        public int tradeType;
        public string guranType;
        public string originalId;
        public string secMerchantName;
        public string secMerchantShortName;
        public string merchantType;
        public string merchantTypeName;
        public int status;
        public string statusName;
        public bool isSplit;
        /// <summary>
        /// Present alongside isSplit; each element is one share of the transaction.
        /// </summary>
        public KFTQueryTransByUserItemSplit[] splits;
        public string failureDetails;
        public string errorCode;
        public int id;
    }
    [Serializable]
    public class KFTQueryTransByUserItemSplit
    {
        public string merchantShortName;
        public int amount;
        public string remark;
        public int id;
    }
    #endregion

    #region 快付通账户类型交易信息查询
    /// <summary>
    /// Request filter keyed by account ID. ToString serializes its three properties to JSON.
    /// </summary>
    public class KFTQueryTransByPropertyRequest
    {
        public string accountId { get { return _accountId; } set { _accountId = value; } }
        public string startTime { get { return _startTime; } set { _startTime = value; } }//交易开始时间    必填
        public string endTime { get { return _endTime; } set { _endTime = value; } }//交易结束时间    必填

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        //**requestData.Data******
        private string _accountId = "";
        private string _startTime = "";
        private string _endTime = "";
    }
    /// <summary>
    /// Same time-range filter as the account-based request, but keyed by secMerchantId.
    /// </summary>
    public class KFTQueryTransByPropertyMerchantRequest
    {
        public string secMerchantId { get { return _secMerchantId; } set { _secMerchantId = value; } }
        public string startTime { get { return _startTime; } set { _startTime = value; } }//交易开始时间    必填
        public string endTime { get { return _endTime; } set { _endTime = value; } }//交易结束时间    必填

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        //**requestData.Data******
        private string _secMerchantId = "";
        private string _startTime = "";
        private string _endTime = "";
    }

    #endregion

    #region 商城下载交易记录
    /// <summary>
    /// MallCall serializes this object to JSON with its property names as written and passes the
    /// result as the single SOAP argument.
    /// </summary>
    public class DownloadMallTradeRecordRequest
    {
        public string SecMerchantId { get; set; }//结算客户ID
        public string BeginDate { get; set; }//本次拉取交易记录的开始日期
        public string EndDate { get; set; }//本次拉取交易记录的结束日期
    }

    /// <summary>
    /// Result shape for the mall trade-record download. Items holds one entry per trade record.
    /// </summary>
    public class DownloadMallTradeRecordResponse
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }

        public List<MallTradeRecordItem> Items { get; set; }
    }

    public class MallTradeRecordItem
    {
        public string SecMerchantId { get; set; }
        public string OrderNo { get; set; }
        public string ChannelNo { get; set; }
        public string PayTime { get; set; }
        /// <summary>
        /// Unlike the integer amounts in the other item types, this amount is a decimal.
        /// </summary>
        public decimal Amount { get; set; }
        public int ProCustId { get; set; }
        public string originalId { get { return _originalId; } set { _originalId = value; } }
        private string _originalId = "";
    }
    #endregion  

    #region 快付通账户类型交易信息查询respone
    /// <summary>
    /// Response for the account-based transaction query. items is an array of
    /// KFTQueryTransByPropertyItem.
    /// </summary>
    public class KFTQueryTransByPropertyRespone
    {
        public bool success;
        public int errorCode;
        public string errorMessage;
        public int totalCount;
        public KFTQueryTransByPropertyItem[] items;
    }
    public class KFTQueryTransByPropertyItem
    {
        private string _orderNo = "";
        private int _amount = 0;
        private int _serviceChargeOrShare = 0;
        /// <summary>
        /// Raw numeric trade timestamp; getkftTradeTime converts it to a DateTime.
        /// </summary>
        private long _kftTradeTime = 0;
        private string _originalId = "";
        private int _tradeType = 0;
        private bool _isSplit = false;
        private int _source = 0;
        private string _channelno = "";
        private string _Remark = "";
        private string _TradeName = "";
        public string orderNo { get { return _orderNo; } set { _orderNo = value; } }
        public int amount { get { return _amount; } set { _amount = value; } }
        public int serviceChargeOrShare { get { return _serviceChargeOrShare; } set { _serviceChargeOrShare = value; } }
        public long kftTradeTime { get { return _kftTradeTime; } set { _kftTradeTime = value; } }
        public DateTime getkftTradeTime
        {
            get
            {
                // A zero or negative timestamp is not converted. It yields the fixed fallback
                // DateTime instead, so callers can test for that value rather than get an
                // exception.
                if (_kftTradeTime <= 0)
                    return new DateTime(1799, 1, 1);
                else
                    return CommonFunc.ConvertTimeStampToDateTime(_kftTradeTime);
            }
        }
        public int tradeType { get { return _tradeType; } set { _tradeType = value; } }
        public string originalId { get { return _originalId; } set { _originalId = value; } }
        public bool isSplit { get { return _isSplit; } set { _isSplit = value; } }
        public int source { get { return _source; } set { _source = value; } }
        public string ChannelNo { get { return _channelno; } set { _channelno = value; } }
        public bool isRefund
        {
            get
            {
                // Any tradeType other than 11, including the default 0, counts as not a refund.
                if (_tradeType == 11)//退款
                    return true;
                else
                    return false;
            }
        }
        public string Remark { get { return _Remark; } set { _Remark = value; } }
        public string TradeName { get { return _TradeName; } set { _TradeName = value; } }

    }
    /// <summary>
    /// Same envelope as KFTQueryTransByPropertyRespone, but items is a List of items whose amounts
    /// are doubles.
    /// </summary>
    public class GDRCQueryTransByPropertyRespone
    {
        public bool success;
        public int errorCode;
        public string errorMessage;
        public int totalCount;
        public List<GDRCQueryTransByPropertyItem> items;
    }
    public class GDRCQueryTransByPropertyItem
    {
        private string _orderNo = "";
        private double _amount = 0;
        private double _serviceChargeOrShare = 0;
        private string _originalId = "";
        private int _tradeType = 0;
        private bool _isSplit = false;
        private int _source = 0;
        private string _channelno = "";
        private string _Remark = "";
        private string _TradeName = "";
        public string orderNo { get { return _orderNo; } set { _orderNo = value; } }
        public double amount { get { return _amount; } set { _amount = value; } }
        public double serviceChargeOrShare { get { return _serviceChargeOrShare; } set { _serviceChargeOrShare = value; } }

        /// <summary>
        /// Unlike the KFT item, the time is a DateTime read directly instead of a numeric timestamp
        /// converted on demand.
        /// </summary>
        public DateTime TradeTime { get; set; }
        public int tradeType { get { return _tradeType; } set { _tradeType = value; } }
        public string originalId { get { return _originalId; } set { _originalId = value; } }
        public bool isSplit { get { return _isSplit; } set { _isSplit = value; } }
        public int source { get { return _source; } set { _source = value; } }
        public string ChannelNo { get { return _channelno; } set { _channelno = value; } }
        public bool isRefund
        {
            get
            {
                if (_tradeType == 11)//退款
                    return true;
                else
                    return false;
            }
        }
        public string Remark { get { return _Remark; } set { _Remark = value; } }
        public string TradeName { get { return _TradeName; } set { _TradeName = value; } }

        /// <summary>
        /// The lowercase remark and channelNo below are separate properties from Remark and
        /// ChannelNo. They differ only in case and each has its own storage.
        /// </summary>
        public string status
        {
            get;
            set;
        }
        public string remark
        {
            get;
            set;
        }
        public string refundOrderNo
        {
            get;
            set;
        }
        public string channelNo
        {
            get;
            set;
        }
    }
    #endregion
    #region 快付通个人网银交易查询
    #region 快付通个人网银交易查询request       
    /// <summary>
    /// Request filter for the personal online-banking payment query. ToString serializes
    /// secMerchantId and the time range to JSON.
    /// </summary>
    public class KFTQueryOrderPaymentRequest
    {
        public string secMerchantId { get { return _secMerchantId; } set { _secMerchantId = value; } }
        public string startTime { get { return _startTime; } set { _startTime = value; } }//交易开始时间    必填
        public string endTime { get { return _endTime; } set { _endTime = value; } }//交易结束时间    必填

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        //**requestData.Data******
        private string _secMerchantId = "";
        private string _startTime = "";
        private string _endTime = "";
    }

    #endregion
    /// <summary>
    /// Response envelope for the payment query. items holds the individual payments.
    /// </summary>
    public class KFTQueryOrderPaymentResponse
    {
        public bool success;
        public int errorCode;
        public string errorMessage;
        public int totalCount;
        public KFTQueryOrderPaymentItem[] items;
    }
    public class KFTQueryOrderPaymentItem
    {
        private string _orderNo = "";
        private string _merchantId = "";
        private string _secMerchantName = "";
        private int _amount = 0;
        private string _currency = "";
        private string _tradeName = "";
        private string _remark = "";
        /// <summary>
        /// getkftTradeTime expects this to be a 14-digit string: year, month, day, hour, minute and
        /// second.
        /// </summary>
        private string _tradeTime = "";
        private bool _isGuarantee = false;
        private bool _isSplit = false;
        private string _splitRemark = "";
        private int _status = 0;
        private string _statusName = "";
        private string _createTime = "";
        private string _errorCode = "";
        private string _errorMessage = "";
        private string _refundOrderNo = "";
        private string _channelNo = "";
        private string _bankNo = "";
        private KFTQueryOrderPaymentItemSplit[] _splitInfos;

        public string orderNo { get { return _orderNo; } set { _orderNo = value; } }
        public string merchantId { get { return _merchantId; } set { _merchantId = value; } }
        public string secMerchantName { get { return _secMerchantName; } set { _secMerchantName = value; } }
        public int amount { get { return _amount; } set { _amount = value; } }
        public string currency { get { return _currency; } set { _currency = value; } }
        public string tradeName { get { return _tradeName; } set { _tradeName = value; } }
        public string remark { get { return _remark; } set { _remark = value; } }
        public string tradeTime { get { return _tradeTime; } set { _tradeTime = value; } }
        public DateTime getkftTradeTime
        {
            get
            {
                // A null value, or any length other than 14, returns the fixed fallback DateTime
                // instead of parsing.
                if (string.IsNullOrEmpty(_tradeTime) || _tradeTime.Length != 14) return new DateTime(1799, 1, 1);
                // Characters 0-3 give the year, 4-5 the month, 6-7 the day, 8-9 the hour, 10-11
                // the minute and 12-13 the second. Non-digit text throws FormatException, and
                // out-of-range parts throw ArgumentOutOfRangeException from the DateTime
                // constructor.
                return new DateTime(Convert.ToInt32(_tradeTime.Substring(0, 4)), Convert.ToInt32(_tradeTime.Substring(4, 2)), Convert.ToInt32(_tradeTime.Substring(6, 2))
                    , Convert.ToInt32(_tradeTime.Substring(8, 2)), Convert.ToInt32(_tradeTime.Substring(10, 2)), Convert.ToInt32(_tradeTime.Substring(12, 2)));
            }
        }
        public bool isGuarantee { get { return _isGuarantee; } set { _isGuarantee = value; } }
        public bool isSplit { get { return _isSplit; } set { _isSplit = value; } }
        public string splitRemark { get { return _splitRemark; } set { _splitRemark = value; } }
        public int status { get { return _status; } set { _status = value; } }
        public string statusName { get { return _statusName; } set { _statusName = value; } }
        public string createTime { get { return _createTime; } set { _createTime = value; } }
        public string errorCode { get { return _errorCode; } set { _errorCode = value; } }
        public string errorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
        public string refundOrderNo { get { return _refundOrderNo; } set { _refundOrderNo = value; } }
        public string channelNo { get { return _channelNo; } set { _channelNo = value; } }
        public string bankNo { get { return _bankNo; } set { _bankNo = value; } }
        private KFTQueryOrderPaymentItemSplit[] splitInfos { get { return _splitInfos; } set { _splitInfos = value; } }

        public bool isRefund
        {
            get
            {
                // Both conditions are required: status 9 without a refund order number, or a
                // refund order number with any other status, is not treated as a refund.
                if (_status == 9 && (!string.IsNullOrEmpty(_refundOrderNo)))//退款
                    return true;
                else
                    return false;
            }
        }

    }
    /// <summary>
    /// One share of a split payment: the receiving account and merchant, the amount and a remark.
    /// </summary>
    public class KFTQueryOrderPaymentItemSplit
    {
        private int _id = 0;
        private string _orderNo = "";
        private string _bankNo = "";
        private string _accountId = "";
        private string _merchantId = "";
        private int _amount = 0;
        private string _merchantName = "";
        private string _splitRemark = "";

        public int id { get { return _id; } set { _id = value; } }
        public string orderNo { get { return _orderNo; } set { _orderNo = value; } }
        public string bankNo { get { return _bankNo; } set { _bankNo = value; } }
        public string accountId { get { return _accountId; } set { _accountId = value; } }
        public string merchantId { get { return _merchantId; } set { _merchantId = value; } }
        public int amount { get { return _amount; } set { _amount = value; } }
        public string merchantName { get { return _merchantName; } set { _merchantName = value; } }
        public string splitRemark { get { return _splitRemark; } set { _splitRemark = value; } }

    }
    #endregion
    #region 快付通文件下载http头
    /// <summary>
    /// Holds the string fields of the header object for a file download request. bizContent carries
    /// the business payload as text.
    /// </summary>
    public class getFileHear
    {
        public string appId { get; set; }
        public string apiCode { get; set; }
        public string format { get; set; }
        public string charset { get; set; }
        public string signType { get; set; }
        public string sign { get; set; }
        public string timestamp { get; set; }
        public string authToken { get; set; }//=> $_access_token
        public string version { get; set; }
        public string cstId { get; set; }
        public string cstSeqNo { get; set; }
        public string bizContent { get; set; }
    }
    /// <summary>
    /// Body for a file-list request; date is a plain string.
    /// </summary>
    public class getFileBody
    {
        public string date { get; set; }
    }
    /// <summary>
    /// Identifies the single file to download by fileId.
    /// </summary>
    public class getDownloadFile
    {
        public string fileId { get; set; }
    }
    #endregion    
    #region 快付通协议退款
    /// <summary>
    /// Refund request identified by order number. ToString gives the one-field JSON object.
    /// </summary>
    [Serializable]
    public class KFTPayRefundRequest
    {
        public string orderNo;
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
    /// <summary>
    /// Same refund request, but identified by channel number instead of order number.
    /// </summary>
    [Serializable]
    public class KFTPayRefundByChannelNoRequest
    {
        public string channelNo;
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
    /// <summary>
    /// Refund result returning both identifiers, with a numeric status and its name; errorCode and
    /// failureDetails describe a failure.
    /// </summary>
    [Serializable]
    public class KFTPayRefundRRespone
    {
        public string orderNo;
        public string channelNo;
        public int status;
        public string statusName;
        public bool success;
        public string reqNo;
        public string errorCode;
        public string failureDetails;
    }
    #endregion
}
