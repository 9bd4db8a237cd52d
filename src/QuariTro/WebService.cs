/*
 * Wraps HTTP access to the remote meter service. It reads the base address, system number, timeout
 * and recharge-reply flag from an XML file, sends GET and POST requests, and caches a token.
 * Initialize loads the configuration once through InitWebServiceConfig and is called by the
 * constructor, getTokenByPort, Get and Post, so a configuration that is still incomplete is read
 * again on each of those calls. Get and Post store the response body in resContent and return
 * whether any reply arrived. getTokenByPort parses what Get returned, and the Token property calls
 * it when the cached token is empty or an hour old.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using Newtonsoft.Json;

using Jallevex.Common;
using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.QuariTro
{
    /// <summary>
    /// 金桐电表系统接口webservice
    /// </summary>
    /// <remarks>
    /// 配置参数示例：
    /// <integrate>
    ///     <!--Webservice-->
    ///     <webservice enabled="1">
    ///       <parameters>
    ///         <add key="url" value="http://127.0.0.1/" />
    ///         <add key="systemNum" value="12345678"/>
    ///         <add key="Timeout" value="120"/>
    ///         <add key="reCharegeReturnValue" value="1" />
    ///       </parameters>
    ///     </webservice>
    /// </integrate>
    /// 
    /// 获取配置方式：
    /// 优先读工程目录（/bin/gdBriteLinConfig.xml)中外部配置。
    /// 若工程目录没有，则读取AppDomain配置文件(/bin/gdBriteLinConfig.xml)中外部配置。
    /// </remarks>
    public class webService
    {
        /// <summary>
        /// 初始化完成标志
        /// </summary>
        private bool IsInitialized = false;

        // ---------------配置参数-------------------
        /// <summary>
        ///  Web服务服务地址
        /// </summary>
        private string _urlBase = "";
        /// <summary>
        ///  TOKEN_URL
        /// </summary>
        private string url_getToken = "/api/ztwyPower/getToken";

        /// <summary>
        /// 超时时间
        /// </summary>
        private int timeOut = 60;

        /// <summary>
        /// 远程验证编码
        /// </summary>
        private string systemNum = "";

        /// <summary>
        /// 充值结果查询回复
        /// </summary>
        private bool _rechargewithquery = true;

        // ---------------中间参数-------------------
        /// <summary>
        /// 结果数据
        /// </summary>
        private string resContent;

        /// <summary>
        /// 错误信息
        /// </summary>
        private string errInfo;
        /// <summary>
        /// 提交方式 Post Get Put Delete
        /// </summary>
        private string method;
        /// <summary>
        /// 返回状态码值
        /// </summary>
        private int responseCode;

        // ----------------业务参数------------------
        /// <summary>
        /// 获取Token
        /// </summary>
        private string _token = "";
        /// <summary>
        /// Token失效时间
        /// </summary>
        private DateTime _tokenExpireTime = new DateTime(1799, 02, 01);

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public webService()
        {
            this.resContent = "";
            this.method = "POST";
            this.errInfo = "";
            this.timeOut = 60;
            this.responseCode = 0;

            // Defaults are set before Initialize, which may overwrite timeOut from the file; a
            // non-numeric Timeout value makes Convert.ToInt32 throw out of the constructor.
            Initialize();
        }

        #region 属性

        /// <summary>
        /// 获取充值操作时,是否回复查询返回值.
        /// </summary>
        public bool IsRechargeReturnValue
        {
            get
            {
                // True unless reCharegeReturnValue is configured as exactly "0".
                return _rechargewithquery;
            }
        }

        #endregion

        #region 监控接口
        /// <summary>
        /// 访问令牌
        /// </summary>
        public string Token
        {
            get
            {
                // A refresh is needed when no token is held or when more than one hour has passed
                // since _tokenExpireTime; the field's far-past initial value makes the first check
                // stale as well.
                if (string.IsNullOrEmpty(_token) || _tokenExpireTime.AddHours(1) < DateTime.Now)
                {
                    // The stamp is set before the request, so the one-hour window counts from the
                    // last attempt, successful or not.
                    _tokenExpireTime = DateTime.Now;
                    if (false == getTokenByPort())
                    {
                        // On failure the caller gets an empty string, but an earlier non-empty
                        // _token stays in the field.
                        return "";
                    }
                }
                return _token;
            }
        }
        #endregion

        /// <summary>
        /// 获取结果数据
        /// </summary>
        /// <returns></returns>
        public string getResContent()
        {
            return this.resContent;
        }

        /// <summary>
        /// 设置请求方式
        /// </summary>
        /// <param name="method"></param>
        public void setMethod(string method)
        {
            this.method = method;
        }
        /// <summary>
        /// 获取错误代码
        /// </summary>
        /// <returns></returns>
        public string getErrInfo()
        {
            return this.errInfo;
        }


        /// <summary>
        /// 设置超时时间
        /// </summary>
        /// <param name="timeOut"></param>
        public void setTimeOut(int timeOut)
        {
            this.timeOut = timeOut;
        }

        /// <summary>
        /// 重建请求地址
        /// </summary>
        /// <param name="portUrl"></param>
        /// <returns></returns>
        private string getURL(string portUrl)
        {
            if (!string.IsNullOrEmpty(_urlBase))
            {
                // Joins base and path with exactly one slash: a base "abc/" and the path "/api/x"
                // give "abc/api/x".
                return string.Format(@"{0}/{1}", _urlBase.TrimEnd(new char[] { '/' }), portUrl.TrimStart(new char[] { '/' }));
            }
            // Without a base address the path is returned unchanged.
            return portUrl;
        }

        /// <summary>
        /// 访问API,获取TOKEN
        /// </summary>
        /// <returns></returns>
        public bool getTokenByPort()
        {
            bool bResult = false;
            string strMessage = "";
            try
            {
                // Loads the configuration first so systemNum is known when the query is built.
                Initialize();
                string targetURL = getURL(url_getToken);
                // Get appends this after a question mark as the query string.
                string whereParams = string.Format("systemNum={0}", systemNum);

                // Get also returns true for an HTTP error status with the error body in
                // resContent, so that body goes through the same parsing.
                if (Get(targetURL, whereParams))
                {
                    if (!string.IsNullOrEmpty(resContent))
                    {
                        // The body is URL-decoded before JSON parsing into ResponseToken; a parse
                        // error goes to the catch and the method returns false.
                        ResponseToken resultToken = JsonConvert.DeserializeObject<ResponseToken>(System.Web.HttpUtility.UrlDecode(resContent));
                        if (resultToken != null)
                        {
                            // Success needs errCode 0 and a result object; only then is the cached
                            // token replaced, otherwise the previous one is kept.
                            if (resultToken.errCode == 0 && resultToken.result != null)
                            {
                                bResult = true;
                                _token = resultToken.result.token;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(resultToken.errMsg))
                                {
                                    strMessage = string.Format("获取Token失败:{0},描述:{1}", resultToken.errCode, resultToken.errMsg);
                                }
                            }
                        }
                    }
                }
                else
                {
                    getErrInfo();
                }

            }
            catch (Exception e)
            {
                strMessage = e.Message;
            }
            return bResult;
        }


        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="url">链接</param>
        /// <param name="postData">Post提交数据</param>
        /// <returns>true成功,false失败</returns>
        public bool Post(string url, string postData)
        {
            StreamReader reader = null;
            HttpWebRequest request = null;
            try
            {
                Initialize();
                // An address starting with http, in any letter case, is used as given; anything
                // else is joined to the configured base.
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    url = getURL(url);
                }
                request = (HttpWebRequest)WebRequest.Create(url);
                LogHelper.Write("Log", "Power", string.Format("{0}\r\n请求:{1}",url,System.Web.HttpUtility.UrlDecode(postData)));
                // The timeout is configured in seconds and HttpWebRequest takes milliseconds, so
                // 120 becomes 120000.
                request.Timeout = timeOut * 1000;
                request.ContentType = "application/json";
                // With no body nothing is written, and the request keeps HttpWebRequest's default
                // GET method.
                if (!string.IsNullOrEmpty(postData))
                {
                    byte[] datas = System.Text.Encoding.UTF8.GetBytes(postData);
                    request.Method = "POST";
                    // ContentLength counts UTF-8 bytes rather than characters, so each Chinese
                    // character adds three.
                    request.ContentLength = datas.Length;
                    Stream stream = request.GetRequestStream();
                    stream.Write(datas, 0, datas.Length);
                    stream.Close();
                }
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                resContent = reader.ReadToEnd();
                reader.Close();
                response.Close();
                // The log keeps at most the first 1024 characters of the body, followed by an
                // ellipsis.
                LogHelper.Write("Log", "Power", string.Format("返回:{0}", System.Web.HttpUtility.UrlDecode(resContent.Length>1024? resContent.Substring(0,1024)+"……" : resContent)));
            }
            catch (Exception ex)
            {
                WebException wex = ex as WebException;
                bool bRet = false;
                string strMsg = string.Empty;
                // A protocol error means the server answered with an error status; its body
                // replaces resContent and the call reports true so callers can read the server's
                // message.
                if (null != wex && wex.Status == WebExceptionStatus.ProtocolError)
                {// protocol error
                    using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        resContent = sr.ReadToEnd();
                    }
                    bRet = true;
                    strMsg = resContent;
                }
                else
                {
                    // Any other failure, such as a timeout, a refused connection or a malformed
                    // address, stores only the message in errInfo and returns false; resContent
                    // keeps its earlier value.
                    errInfo = ex.Message;
                    strMsg = ex.ToString();
                }
                LogHelper.Write("Log", "Power", string.Format("请求异常:{0}", strMsg));
                return bRet;
            }

            return true;
        }

        /// <summary>
        /// Get请求
        /// </summary>
        /// <param name="url">链接</param>
        /// <param name="getData">请求数据</param>
        /// <returns>true成功,false失败</returns>
        public bool Get(string url, string getData)
        {
            StreamReader reader = null;
            try
            {
                Initialize();

                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    url = getURL(url);
                }
                if (!string.IsNullOrEmpty(getData))
                {
                    // getData is appended as given, without encoding, so it must already be a
                    // ready query string of key=value pairs.
                    url += string.Format(@"?{0}", getData);
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                LogHelper.Write("Log", "Power", string.Format("{0}\r\n请求:{1}", url, System.Web.HttpUtility.UrlDecode(getData)));
                // Same seconds-to-milliseconds conversion as in Post.
                request.Timeout = timeOut * 1000;
                request.Method = "Get";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                resContent = reader.ReadToEnd();
                reader.Close();
                response.Close();
                LogHelper.Write("Log", "Power", string.Format("返回:{0}", System.Web.HttpUtility.UrlDecode(resContent.Length > 1024 ? resContent.Substring(0, 1024) + "……" : resContent)));
            }
            catch (Exception ex)
            {
                WebException wex = ex as WebException;
                bool bRet = false;
                string strMsg = string.Empty;
                // Handled as in Post: an error status yields true with the server's body in
                // resContent, anything else false with errInfo set.
                if (null != wex && wex.Status == WebExceptionStatus.ProtocolError)
                {// protocol error
                    using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        resContent = sr.ReadToEnd();
                    }
                    bRet = true;
                    strMsg = resContent;
                }
                else
                {
                    errInfo = ex.Message;
                    strMsg = ex.ToString();
                }
                LogHelper.Write("Log", "Power", string.Format("请求异常:{0}", strMsg));
                return bRet;
            }

            return true;
        }


        /// <summary>
        /// 参数设置初始化.
        /// </summary>
        /// <returns>true-成功;false-失败</returns>
        private bool Initialize()
        {
            // The configuration is loaded only until one attempt succeeds; after that every call
            // returns true at once.
            if (!IsInitialized)
            {
                // 获取配置
                string strMessage = "";
                Dictionary<string, string> ePortConfig = InitWebServiceConfig(ref strMessage);
                if (null != ePortConfig)
                {
                    if (ePortConfig.ContainsKey("url"))
                    {
                        _urlBase = ePortConfig["url"];
                    }
                    if (ePortConfig.ContainsKey("systemNum"))
                    {
                        systemNum = ePortConfig["systemNum"];
                    }
                    if (ePortConfig.ContainsKey("reCharegeReturnValue"))
                    {
                        // Only the value "0" turns the recharge reply off; any other value,
                        // including an empty one, turns it on.
                        _rechargewithquery = (ePortConfig["reCharegeReturnValue"].ToString() == "0") ? false : true;
                    }
                    if (ePortConfig.ContainsKey("Timeout"))
                    {
                        // 按秒配置
                        timeOut = Convert.ToInt32(ePortConfig["Timeout"]);
                    }
                    else
                    {
                        // A file without Timeout sets 120 seconds; with no usable file at all the
                        // constructor's 60 remains.
                        timeOut = 120;
                    }

                }

                // Base address and system number are both required; without them the flag stays
                // false, so the next Initialize reads the file again.
                if (string.IsNullOrEmpty(_urlBase) || string.IsNullOrEmpty(systemNum))
                {
                    IsInitialized = false;
                    return false;
                }

                // The system number is logged only as a fixed mask.
                LogHelper.Write("Log", "Power", string.Format("JT Power URL:{0},System Number:{1}", this._urlBase, "******"));
                IsInitialized = true;
            }
            return true;
        }
        /// <summary>
        /// 获取接口配置参数
        /// </summary>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        /// <remarks>
        /// 按如下顺序获取配置:
        /// 1.工程目录:和DAL.dll在同一目录下的"gdBriteLinConfig.xml";
        /// 2.AppDomain配置:/bin/gdBriteLinConfig.xml
        /// </remarks>
        private static Dictionary<string, string> InitWebServiceConfig(ref string strMessage)
        {
            // Looks first for bin\gdBriteLinConfig.xml under the domain's base directory, then for
            // the file directly in the application base.
            string configPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"bin\gdBriteLinConfig.xml");
            if (!System.IO.File.Exists(configPath))
            {
                configPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "gdBriteLinConfig.xml";
            }
            XmlDocument xCfg = new XmlDocument();
            // With no resolver, loading does not fetch external resources that the file refers to.
            xCfg.XmlResolver = null;
            try
            {
                xCfg.Load(configPath);
                if (xCfg != null)
                {
                    // The document's root element must be integrate, holding a webservice element
                    // whose enabled attribute switches the section on.
                    XmlNode xeRoot = xCfg.SelectSingleNode("integrate");
                    if (xeRoot != null)
                    {
                        XmlNode xeInterface = xeRoot.SelectSingleNode("webservice");
                        // The enabled attribute accepts "1" as in the sample, or "true" in any
                        // letter case.
                        if (xeInterface != null && xeInterface.Attributes["enabled"] != null && (xeInterface.Attributes["enabled"].Value.Trim() == "1" || xeInterface.Attributes["enabled"].Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)))
                        {
                            XmlNode xeSetup = xeInterface.SelectSingleNode("parameters");
                            if (xeSetup != null)
                            { // 参数配置
                                Dictionary<string, string> dicSetting = new Dictionary<string, string>();
                                foreach (XmlNode xnItem in xeSetup)
                                {
                                    string key = xnItem.Attributes["key"] != null ? Convert.ToString(xnItem.Attributes["key"].Value) : string.Empty;
                                    string val = xnItem.Attributes["value"] != null ? Convert.ToString(xnItem.Attributes["value"].Value) : string.Empty;
                                    // An entry needs a non-blank key; a missing value attribute
                                    // gives an empty string, and for a repeated key the first
                                    // entry wins.
                                    if (!string.IsNullOrWhiteSpace(key) && !dicSetting.ContainsKey(key))
                                    {
                                        dicSetting.Add(key, val);
                                    }
                                }
                                // An enabled section with a parameters element returns the
                                // dictionary even when it is empty; any other shape falls through
                                // to null.
                                return dicSetting;
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception e1)
            {
                // A missing or malformed file, or any other error while reading, is logged and
                // reported as null, with the message also passed back through strMessage.
                LogHelper.Write("Log", "Power", string.Format("读取配置异常:{0}", e1.Message));
                strMessage = e1.Message;
                return null;
            }
        }
    }

}
