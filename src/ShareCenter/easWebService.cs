/*
 * Wraps calls to a remote SOAP web service behind one lazily created shared instance.
 * CreateInstance builds it, and the constructor runs Initialize, which reads key/value settings
 * from an XML file through InitWebServiceConfig and points the generated proxy at the configured
 * URL and timeout. Each public method passes its JSON string and a proxy method to Invoke,
 * InvokeSuppier or InvokeBank. These call the proxy directly or, when encryption is requested, go
 * through InvokeEncryptMethod, which builds the SOAP envelope by hand. The JSON answer becomes a
 * result object whose status also carries error text.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using System.Web;

using Newtonsoft.Json;
using Jallevex.ExtendPort.Data.wsCostShare;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 调用金蝶EAS系统接口的Webservice对象。
    /// </summary>
    public sealed class easWebService
    {
        /// <summary>
        /// The single shared instance, created at most once under oLock by CreateInstance.
        /// </summary>
        private static easWebService _instance;
        private static object oLock = new object();
        /// <summary>
        /// Set to true only after a non-blank URL has been applied to the proxy; while it is false
        /// the Invoke helpers make no call and return ExceptionMsg as the status.
        /// </summary>
        private bool IsInitialized;

        #region 属性

        /// <summary>
        /// 金蝶系统WebService地址
        /// </summary>
        public string WebServiceUrl { get; private set; }
        /// <summary>
        /// Filled from the optional ParkSyncUrl parameter; unlike the other settings it has a
        /// public setter.
        /// </summary>
        public string ParkSyncUrl { get; set; }
        /// <summary>
        /// 接口调用用户名
        /// </summary>
        public string UserName { get; private set; }
        /// <summary>
        /// 接口调用密码
        /// </summary>
        public string Password { get; private set; }
        /// <summary>
        /// 加密类为AES加密
        /// </summary>
        public string AESKey { get; private set; }
        /// <summary>
        /// webservice 超时时间
        /// </summary>
        public int TimeOut { get; private set; }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ExceptionMsg { get; set; }

        #endregion

        /// <summary>
        /// Generated proxy: Initialize sets its Url and Timeout, its methods are passed as
        /// delegates to the Invoke helpers, and the encrypted path reads its Url to build the
        /// request address.
        /// </summary>
        WSCostSharingFacadeSrvProxyService _easWebService = new WSCostSharingFacadeSrvProxyService();

        /// <summary>
        /// Private, so CreateInstance is the only way to obtain an instance; a failed Initialize
        /// does not throw, it only leaves IsInitialized false.
        /// </summary>
        private easWebService()
        { Initialize(); }

        #region 创建实例

        /// <summary>
        /// 创建实例
        /// </summary>
        /// <returns>金蝶系统接口服务对象</returns>
        public static easWebService CreateInstance()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both saw null from each constructing one.
            if (_instance == null)
            {
                lock (oLock)
                {
                    if (_instance == null)
                    {
                        // If construction throws, the error is only logged, _instance stays null,
                        // this call returns null and the next call tries again; an instance whose
                        // Initialize merely returned false is kept and returned from then on.
                        try
                        {
                            _instance = new easWebService();
                        }
                        catch (Exception ex)
                        {
                            BaseFunc.WriteLog("Init Error:" + ex.Message);
                        }
                    }
                }
            }
            return _instance;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns>成功返回true,失败返回false。</returns>
        private bool Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    string strMessage = "";
                    // Null when the file cannot be read, lacks the expected nodes or has the
                    // webservice node disabled; strMessage receives text only when an exception
                    // occurred.
                    Dictionary<string, string> webserviceconfig = InitWebServiceConfig(ref strMessage);
                    ExceptionMsg = strMessage;
                    if (webserviceconfig != null)
                    {
                        if (webserviceconfig.ContainsKey("Url"))
                            WebServiceUrl = webserviceconfig["Url"];
                        if (webserviceconfig.ContainsKey("ParkSyncUrl"))
                            ParkSyncUrl = webserviceconfig["ParkSyncUrl"];
                        // The fallback user name, password and key apply only when the dictionary
                        // exists but lacks the entry; with a null dictionary none of these
                        // settings are assigned.
                        if (webserviceconfig.ContainsKey("UserName"))
                            UserName = webserviceconfig["UserName"];
                        else
                            UserName = "ssc_user";
                        if (webserviceconfig.ContainsKey("Password"))
                            Password = webserviceconfig["Password"];
                        else
                            Password = "YOUR_EAS_PASSWORD";
                        if (webserviceconfig.ContainsKey("AESKey"))
                        {
                            AESKey = webserviceconfig["AESKey"];
                        }
                        else
                        {
                            AESKey = "1234567890123456";
                        }
                        // The value is in seconds; non-numeric text throws FormatException, which
                        // the catch below turns into a failed initialization. Example: "30" gives
                        // a proxy timeout of 30000 ms, and the default 600 gives 600000 ms.
                        if (webserviceconfig.ContainsKey("Timeout"))
                            TimeOut = Convert.ToInt32(webserviceconfig["Timeout"]);
                        else
                            TimeOut = 600;
                    }
                    // A missing URL, which includes every case where the config was null, fails
                    // initialization: the config-reading message is logged first and then replaced
                    // by a fixed message.
                    if (!string.IsNullOrWhiteSpace(WebServiceUrl))
                    {
                        _easWebService.Url = WebServiceUrl;
                        _easWebService.Timeout = TimeOut * 1000;
                    }
                    else
                    {
                        IsInitialized = false;
                        BaseFunc.WriteLog("Init Error1:" + ExceptionMsg);
                        ExceptionMsg = "EAS接口必须提供地址。";
                        return false;
                    }
                    BaseFunc.WriteLog("Url:" + _easWebService.Url);
                    IsInitialized = true;
                }

                return true;
            }
            catch (Exception ex)
            {

                BaseFunc.WriteLog("Init Error2:" + ex.Message);
                ExceptionMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 从配置文件初始化接口参数
        /// </summary>
        /// <param name="strMessage">返回错误信息</param>
        /// <returns>配置信息</returns>
        public static Dictionary<string, string> InitWebServiceConfig(ref string strMessage)
        {
            // The file name is appended directly to the application base directory string.
            string strFilePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "easwebserviceconfig.xml";
            BaseFunc.WriteLog(strFilePath);
            XmlDocument xmlDocConfig = new XmlDocument();
            try
            {
                xmlDocConfig.Load(strFilePath);
                if (xmlDocConfig != null)
                {
                    XmlNode integrate = xmlDocConfig.SelectSingleNode("integrate");
                    if (integrate != null)
                    {
                        //获取webservice节点
                        XmlNode webservice = integrate.SelectSingleNode("webservice");
                        // The enabled attribute must be present and parse as a Boolean: "true" in
                        // any letter case passes, "false" returns null, and any other text throws
                        // FormatException, which is caught below and yields null with the message
                        // set.
                        if (webservice != null && webservice.Attributes["enabled"] != null
                            && Convert.ToBoolean(webservice.Attributes["enabled"].Value))
                        {
                            //获取参数项
                            XmlNode parameter = webservice.SelectSingleNode("parameters");
                            if (parameter != null)
                            {
                                Dictionary<string, string> dictionary = new Dictionary<string, string>();

                                // Each child of parameters becomes one entry: a blank key is
                                // skipped, a missing value attribute gives an empty string, and on
                                // a repeated key the first wins, so keys Url=a then Url=b leave
                                // Url=a.
                                foreach (XmlNode item in parameter)
                                {
                                    string key = item.Attributes["key"] != null ? Convert.ToString(item.Attributes["key"].Value) : string.Empty;
                                    string value = item.Attributes["value"] != null ? Convert.ToString(item.Attributes["value"].Value) : string.Empty;

                                    if (!string.IsNullOrWhiteSpace(key) && !dictionary.ContainsKey(key))
                                        dictionary.Add(key, value);
                                }

                                return dictionary;
                            }
                        }
                    }
                }

                // Reached when a required node is missing or the service is disabled; strMessage
                // is left unchanged in that case.
                return null;
            }
            catch (Exception ex)
            {
                strMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 获取供应商档案
        /// </summary>
        /// <param name="data">请求供应商JSON</param>
        /// <param name="func">调用的函数</param>
        /// <returns>返回类</returns>
        private easQuerySuppierResult InvokeSuppier(string data, Func<string, string> func, bool isEncrypt = false)
        {
            // Same flow as Invoke but produces the supplier query result type, and errors go into
            // status without a prefix; GetSupplier calls it with isEncrypt left false.
            easQuerySuppierResult Result = new easQuerySuppierResult();
            if (!IsInitialized)
            {
                Result.status = ExceptionMsg;
                return Result;
            }

            try
            {
                string res = string.Empty;
                if (!isEncrypt)
                {
                    res = func.Invoke(data);
                }
                else
                {
                    // On the encrypted path the delegate's method name becomes the SOAP operation
                    // element name.
                    res = InvokeEncryptMethod(data, func.Method.Name);
                }

                Result = JsonConvert.DeserializeObject<easQuerySuppierResult>(res);
            }
            catch (Exception ex)
            {
                Result.status = ex.Message;
            }

            return Result;
        }


        /// <summary>
        /// Same flow for the bank branch export result, but the raw response string is also written
        /// to the log before it is parsed.
        /// </summary>
        private easBankNumberResult InvokeBank(string data, Func<string, string> func, bool isEncrypt = false)
        {
            easBankNumberResult Result = new easBankNumberResult();
            if (!IsInitialized)
            {
                Result.status = ExceptionMsg;
                return Result;
            }

            try
            {
                string res = string.Empty;
                if (!isEncrypt)
                {
                    res = func.Invoke(data);
                }
                else
                {
                    res = InvokeEncryptMethod(data, func.Method.Name);
                }
                BaseFunc.WriteLog(func.ToString() + ":" + res);
                Result = JsonConvert.DeserializeObject<easBankNumberResult>(res);
            }
            catch (Exception ex)
            {
                Result.status = ex.Message;
            }

            return Result;
        }

        /// <summary>
        /// 调用接口
        /// </summary>
        /// <param name="data">传入参数</param>
        /// <param name="func">调用的函数</param>
        /// <returns>返回类</returns>
        private easResult Invoke(string data, Func<string, string> func, bool isEncrypt = false)
        {
            easResult Result = new easResult();
            // A fresh value per call, passed on only along the encrypted path.
            String guid = Guid.NewGuid().ToString();
            if (!IsInitialized)
            {
                Result.status = ExceptionMsg;
                return Result;
            }

            try
            {
                string res = string.Empty;
                if (!isEncrypt)
                {
                    res = func.Invoke(data);
                }
                else
                {
                    res = InvokeEncryptMethod(data, func.Method.Name, guid);
                }
                // The parsed JSON replaces Result entirely; failures on the encrypted path already
                // come back shaped as {"status":...,"data":""}, so their text lands in status here
                // too.
                Result = JsonConvert.DeserializeObject<easResult>(res);

            }
            catch (Exception ex)
            {
                // Exceptions from the proxy call or from parsing get a fixed label in front of the
                // message, unlike InvokeSuppier and InvokeBank.
                Result.status = "接口调用异常:" + ex.Message;
            }

            return Result;
        }
        /// <summary>
        /// 获取Request的SOAP上下文
        /// </summary>
        /// <returns>上下文</returns>
        private string GetRequestSOAPRequestContext()
        {
            StringBuilder sb = new StringBuilder();
            // Template for string.Format: {0} and {1} fill the header credentials, {2} is the
            // operation name used for both the opening and closing element, and {3} is the payload
            // placed inside the data element.
            sb.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>
                            <soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                                  xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                                  xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                                <soapenv:Header>                                                            
                                    <username>{0}</username>
                                    <password>{1}</password>
                                </soapenv:Header>
                                <soapenv:Body>
                                    <nsl:{2} soapenv:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""
                                         xmlns:nsl=""http://webservice.app.ws.cmhk.eas.kingdee.com"">
                                        <data xsi:type=""xsd:string"">{3}</data>
                                    </nsl:{2}>
                                </soapenv:Body>
                            </soapenv:Envelope>
            ");
            return sb.ToString();
        }

        /// <summary>
        /// 调用加密的接口方法
        /// </summary>
        /// <param name="data">数据源(未加密)</param>
        /// <param name="methodName">方法名称</param>
        private string InvokeEncryptMethod(string data, string methodName, string strGuid = "")
        {
            string _AESKey = AESKey;
            string _UserName = UserName;
            string _Password = Password;
            // Requests go to the proxy URL with ?wsdl appended, and the same string is sent as the
            // SOAPAction header.
            string _Url = _easWebService.Url + "?wsdl";

            //1. 加密要发送的数据
            string encodeData = easEncryptHelper.AESEncrypt(data, _AESKey);
            //2. 对加密后的数据通过MD5生成摘要信息
            string digest = easEncryptHelper.MD5Encode(encodeData);
            //3. 将要发送的数据封装为XmlDocument
            string soapContext = string.Format(GetRequestSOAPRequestContext(), _UserName, _Password, methodName, encodeData);
            // Encryption and envelope parsing run before the try below, so an exception here
            // propagates to Invoke, whose catch reports it as the status.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(soapContext);
            //4.访问WebService
            HttpWebRequest webRequest = WebRequest.Create(new Uri(_Url)) as HttpWebRequest;
            webRequest.Headers.Add("SOAPAction", _Url);
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml;charset=utf-8";
            // Same seconds-to-milliseconds conversion as the proxy timeout; the wait below reuses
            // this value.
            webRequest.Timeout = TimeOut * 1000;
            try
            {
                using (Stream stream = webRequest.GetRequestStream())
                {
                    xmlDoc.Save(stream);
                    IAsyncResult asyncResult = webRequest.BeginGetResponse(null, null);

                    // The request is started asynchronously but this thread blocks until it
                    // completes, so the call is still synchronous. The wait is bounded by the
                    // Timeout set above; on expiry the request is aborted.
                    if (!asyncResult.AsyncWaitHandle.WaitOne(webRequest.Timeout))
                        webRequest.Abort();
                    // After an Abort, EndGetResponse throws a WebException with no response, which
                    // the handler below turns into a status carrying the exception message.
                    using (WebResponse webResponse = webRequest.EndGetResponse(asyncResult))
                    {
                        using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            // The body is SOAP XML: GetTextFromXmlString takes the text of the
                            // methodName + "Return" element, and AES decryption turns it back into
                            // the JSON string that Invoke parses.
                            string result = streamReader.ReadToEnd();
                            result = GetTextFromXmlString(result, methodName);
                            result = easEncryptHelper.AESDecrypt(result, _AESKey);
                            return result;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries a response, such as a server fault, yields the SOAP
                // faultstring as status; one without a response, such as a timeout or refused
                // connection, is logged and its message used; a failure while reading the fault
                // falls to the inner catch.
                try
                {
                    if (ex.Response != null)
                    {
                        using (WebResponse errorResponse = ex.Response)
                        using (StreamReader streamReader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            return "{\"status\":\"" + GetErrorMessage(result) + "\",\"data\":\"\"}";
                        }
                    }
                    else
                    {
                        BaseFunc.WriteLog(ex.Message + ex.StackTrace);
                        return "{\"status\":\"" + ex.Message + "\",\"data\":\"\"}";
                    }

                }
                catch (Exception exp)
                {
                    return "{\"status\":\"" + exp.Message + "\",\"data\":\"\"}";
                }
            }
            catch (Exception ex)
            {
                return "{\"status\":\"" + ex.Message + "\",\"data\":\"\"}";
            }
        }
        /// <summary>
        /// Returns the faultstring text of a SOAP 1.1 fault, HTML-decoded so entities such as
        /// &amp;lt; become characters. Envelope, Body and Fault must be in the soapenv namespace
        /// and faultstring must be unqualified. Returns empty for empty input or when no fault is
        /// present, and throws XmlException on malformed XML.
        /// </summary>
        public string GetErrorMessage(string excontent)
        {
            XmlDocument xml = new XmlDocument();
            // With no resolver, loading does not fetch external resources that the document
            // references.
            xml.XmlResolver = null;
            if (!string.IsNullOrEmpty(excontent))
            {
                xml.LoadXml(excontent);
                XmlNamespaceManager mgr = new XmlNamespaceManager(xml.NameTable);
                mgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
                mgr.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                mgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                XmlNode node = xml.SelectSingleNode("soapenv:Envelope/soapenv:Body/soapenv:Fault/faultstring", mgr);
                if (node != null)
                {
                    return HttpUtility.HtmlDecode(node.InnerText);
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// 从XML字符串里截取处结果节点值
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="methodName"></param>
        /// <returns></returns>
        private string GetTextFromXmlString(string xml, string methodName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            if (!string.IsNullOrEmpty(xml))
            {
                xmlDoc.LoadXml(xml);
                // An unprefixed XPath name matches only an element in no namespace, searched
                // anywhere in the document; for setCasPaymentBill this is
                // //setCasPaymentBillReturn, the first match is used, and no match gives an empty
                // string.
                XmlNodeList l = xmlDoc.SelectNodes(String.Format("//{0}Return", methodName));
                if (l != null && l.Count > 0)
                    return l[0].InnerText;
            }
            return string.Empty;
        }
        #endregion

        #region 对外接口

        /// <summary>
        /// 往金蝶系统提交供应商信息数据。
        /// </summary>
        /// <param name="data">提交的供应商数据。</param>
        public easResult SetSupplier(string data)
        {
            // Passes the proxy method as a delegate; its name matters only when encryption is
            // requested.
            return Invoke(data, _easWebService.setSupplier);
        }

        /// <summary>
        /// 向金蝶系统查询供应商数据。
        /// </summary>
        /// <param name="data">查询的供应商数据</param>
        /// <returns></returns>
        public easQuerySuppierResult GetSupplier(string data)
        {
            return InvokeSuppier(data, _easWebService.getSupplier);
        }

        /// <summary>
        /// 向金蝶系统查询银行支行行号数据。
        /// </summary>
        /// <param name="data">查询的银行支行行号数据</param>
        /// <returns></returns>
        public easResult GetBeBank(string data)
        {
            return Invoke(data, _easWebService.getBeBank);
        }

        /// <summary>
        /// 向金蝶系统查询银行支行数据。
        /// </summary>
        /// <param name="data">查询的银行支行行号数据</param>
        /// <returns></returns>
        public easBankNumberResult ExportBeBank(string data)
        {
            return InvokeBank(data, _easWebService.exportBeBank);
        }

        /// <summary>
        /// 向金蝶系统提交费用生成记账凭证信息。
        /// </summary>
        ///  <param name="data">提交的凭证数据。</param>
        public easResult SetVoucher(string data)
        {
            return Invoke(data, _easWebService.setVoucher);
        }

        /// <summary>
        /// 删除费用生成金蝶记账凭证
        /// </summary>
        /// <param name="data">提交的凭证数据。</param>
        /// <returns></returns>
        public easResult DelVoucher(string data)
        {
            return Invoke(data, _easWebService.delVoucher);
        }

        /// <summary>
        /// 向金蝶系统提交费用生成产权收款单信息。
        /// </summary>
        ///  <param name="data">提交的产权收款单数据。</param>
        public easResult SetFaCurCardBill(string data)
        {
            return Invoke(data, _easWebService.setFaCurCardBill);
        }

        /// <summary>
        /// 向金蝶系统提交费用生成往来收款单信息。
        /// </summary>
        /// <param name="data">提交的往来收款单数据。</param>
        public easResult SetCopeWithBill(string data)
        {
            return Invoke(data, _easWebService.setCopeWithBill);
        }

        /// <summary>
        /// 通过金蝶接口提交工程款收款单据
        /// </summary>
        /// <param name="data">提交的工程款收款单数据</param>
        public easResult SetAdvanceRequestBill(string data)
        {
            return Invoke(data, _easWebService.setAdvanceRequestBill);
        }

        /// <summary>
        /// 往金蝶系统提交费用生成客户往来收款单信息。
        /// </summary>
        /// <param name="data">提交的客户往来收款单数据。</param>
        public easResult SetCollectTheBill(string data)
        {
            // Every call to this method locks the same static table, so at most one of them is
            // running at a time across all threads in the process.
            lock (htCollectBill)
            {
                return Invoke(data, _easWebService.setCollectTheBill);
            }
        }

        /// <summary>
        /// 通过金蝶接口提交费用生成付款单
        /// </summary>
        /// <param name="data">提交的付款单数据。</param>
        public easResult SetCasPaymentBill(string data)
        {
            // Passes true for encryption, so the payload is AES-encrypted and sent through the
            // hand-built SOAP request.
            return Invoke(data, _easWebService.setCasPaymentBill, true);
        }

        /// <summary>
        /// 通过金蝶接口撤回费用
        /// </summary>
        /// <param name="data">提交的费用数据。</param>
        public easResult WithdrawBill(string data)
        {
            return Invoke(data, _easWebService.withdrawBill);
        }

        /// <summary>
        /// Static and shared by every caller; in this class it serves only as the lock object for
        /// SetCollectTheBill.
        /// </summary>
        internal static Hashtable htCollectBill = new Hashtable();

        #endregion

    }
}
