/*
 * Uploads, previews and deletes attachments on an HTTP annex service whose base address and fixed
 * business fields come from a ScanConfig.xml file. The public HQScanAttachmentKFT methods each
 * wrap a private worker in RetryMethod, which re-runs the worker up to three times while the
 * returned pair reports failure. Each worker creates a ScanAttachmentWeb and checks its lazily
 * loaded, process-wide RCBConfig. It then writes the target address into the shared static url
 * field, posts key=value text, and reads the reply back from that same ScanAttachmentWeb through
 * getResContent. Upload and delete replies are parsed as JSON with errorCode, errorMsg and annexId
 * fields, while preview passes the body back unparsed.
 */
using Jallevex.BusinessObject;

using Jallevex.Common.Log;


using Jallevex.Core;

using Jallevex.DAL;

using Jallevex.Runtime.BusiLogic;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

using System;

using System.Collections;

using System.Collections.Generic;



using System.Data;


using System.IO;

using System.Net;

using System.Text;


using System.Threading;

using System.Web;

using System.Xml;



namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// Static entry points; each returns a pair whose key is success and whose value is an annexId,
    /// a server message, a response body or a Chinese error text.
    /// </summary>
    public class HQScanAttachmentKFT : RuntimeBusiLogic
    {

        /// <summary>
        /// ht must hold exactly six entries named businessCode, annexName, empNum, uploadDate,
        /// fileBaseData and fileExtension; with three tries, two failed attempts are retried and
        /// the third attempt's result is returned as it is.
        /// </summary>
        public static KeyValuePair<bool, string> UploadFile(Hashtable ht) => RetryMethod(() => UpFile(ht), 3);

        public static KeyValuePair<bool, string> PreviewFile(string annexId)=> RetryMethod(() => PvFile(annexId), 3);

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="annexId"></param>
        /// <returns></returns>
        public static KeyValuePair<bool, string> DeleteFile(string annexId) => RetryMethod(() => DelFile(annexId), 3);

        /// <summary>
        /// Judges failure by text: KeyValuePair.ToString gives "[False, message]", so a result
        /// containing "False," is retried at once, and only a thrown exception causes a sleepTime
        /// pause. Trace with maxCount 3: attempt 0 returns [False, x] and is retried, attempt 1
        /// throws and sleeps 100 ms, attempt 2 returns func() unchecked. If that last attempt
        /// throws, the loop ends, the last exception message is logged and default(T) is returned,
        /// which for KeyValuePair&lt;bool, string&gt; is (false, null).
        /// </summary>
        private static T RetryMethod<T>(Func<T> func, int maxCount = 99, int sleepTime = 100)
        {
            int count = 0;
            Exception ex = null;
            while (count < maxCount)
            {
                try
                {

                    // A null func runs nothing; the loop still counts up to maxCount and
                    // default(T) is returned.
                    if (func != null)
                    {
                        // The final attempt's result is returned even when it is a failure, so the
                        // caller sees the real error text instead of default(T).
                        if (count == maxCount - 1) return func();
                        T result = func();
                        if (!result.ToString().Contains("False,"))
                        {
                            return result;
                        }
                    }
                }
                catch (Exception e)
                {
                    ex = e;
                    Thread.Sleep(sleepTime);
                }
                finally
                {
                    // Runs after every attempt, including those that throw, which is what ends the
                    // loop when func keeps failing.
                    count += 1;
                }

            }
            if (ex != null)
                LogHelper.Write(ex.Message);


            return default(T);
        }
        /// <summary>
        /// Static and reassigned by each worker just before its request, so it holds only the most
        /// recently built address.
        /// </summary>
        private static string url = "";
        /// <summary>
        /// These paths are appended to Config.WebUrl by plain concatenation, so a WebUrl ending in
        /// '/' gives a doubled slash such as "//annex/upload".
        /// </summary>
        private static string UploadURL = "/annex/upload";
        private static string PreviewURL = "/annex/preview";
        private static string DeleteURL = "/annex/delete";
        private static string FindTypeURL = "/annex/findAnnexTypes";
        private static KeyValuePair<bool, string> UpFile(Hashtable ht)
        {

            ScanAttachmentWeb web = new ScanAttachmentWeb();
            UploadRequest res = new UploadRequest();

            // The count check runs before any key lookup. A seventh, unrelated entry therefore
            // fails the upload even when all six named keys are present, and six wrongly named
            // keys pass here and fail at the first empty required field.
            if (ht.Count != 6)
            {

                return new KeyValuePair<bool, string>(false, "上传失败,请确认参数项是否正确!");
            }
            if (web.RCBConfig==null)
            {
                return new KeyValuePair<bool, string>(false, string.Format("上传失败:配置文件不正确"));
            }

            // Absent keys and null values become empty strings so the IsNullOrEmpty checks below
            // report them with a field-specific message.
            res.businessCode = ht["businessCode"] == null ? "" : ht["businessCode"].ToString();
            res.annexName = ht["annexName"] == null ? "" : ht["annexName"].ToString();
            res.empNum = ht["empNum"] == null ? "" : ht["empNum"].ToString();
            res.uploadDate = ht["uploadDate"] == null ? "" : ht["uploadDate"].ToString();
            res.fileBaseData = ht["fileBaseData"] == null ? "" : ht["fileBaseData"].ToString();
            res.fileExtension = ht["fileExtension"] == null ? "" : ht["fileExtension"].ToString();

            // These three come from the cached configuration, not from the caller; an element
            // missing from the XML leaves its property null, and ToString then throws, which
            // RetryMethod catches and counts as a failed attempt.
            res.systemCode = web.RCBConfig.SystemCode.ToString();
            res.businessType = web.RCBConfig.businessType.ToString();
            res.businessName = web.RCBConfig.businessName.ToString();
            url = web.RCBConfig.WebUrl.ToString() + UploadURL;


            // Checks run in a fixed order and stop at the first empty field, so one attempt
            // reports only one missing item.
            if (string.IsNullOrEmpty(res.systemCode))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,系统编码为必填项!");
            }
            if (string.IsNullOrEmpty(res.businessType))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,业务类型为必填项!");
            }
            if (string.IsNullOrEmpty(res.businessCode))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,业务代码为必填项!");
            }
            if (string.IsNullOrEmpty(res.businessName))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,业务名称为必填项!");
            }
            if (string.IsNullOrEmpty(res.annexName))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,文档名称为必填项!");
            }
            if (string.IsNullOrEmpty(res.empNum))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,上传人工号为必填项!");
            }
            if (string.IsNullOrEmpty(res.uploadDate))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,上传时间为必填项!");
            }
            if (string.IsNullOrEmpty(res.fileBaseData))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,文件内容为必填项!");
            }
            if (string.IsNullOrEmpty(res.fileExtension))
            {
                return new KeyValuePair<bool, string>(false, "上传失败,文件后缀名必填项!");
            }

            // All nine fields are non-empty by now, so each appears in the form body.
            var data = UploadParamToFormData(res);


            // RequestData returns false for transport errors and HTTP error statuses, leaving
            // either the error body or the exception message in the instance's response buffer.
            var success = web.RequestData(url, data, "multipart/form-data");
            var resContent = web.getResContent();
            if (success)
            {

                // Only a transport-level success is parsed; errorCode is compared as text, so a
                // numeric 200 and the string "200" both count as success.
                JObject jd = (JObject)JsonConvert.DeserializeObject(resContent);


                if (jd["errorCode"].ToString() != "200")
                {
                    return new KeyValuePair<bool, string>(false, jd["errorMsg"].ToString());
                }
                
                return new KeyValuePair<bool, string>(true, jd["annexId"].ToString());
            }
            // Wrapped in a pair, this failure prints with "False," and so makes RetryMethod try
            // again.
            return new KeyValuePair<bool, string>(false, resContent.ToString());

           
        }
        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="annexId"></param>
        /// <returns></returns>
        private static KeyValuePair<bool, string> DelFile(string annexId)
        {
            // The annexId check runs before the configuration check, so an empty id fails without
            // touching ScanConfig.xml.
            ScanAttachmentWeb web = new ScanAttachmentWeb();
            if (string.IsNullOrEmpty(annexId))
            {
                return new KeyValuePair<bool, string>(false, "文件ID不能为空");
            }
            if (web.RCBConfig == null)
            {
                return new KeyValuePair<bool, string>(false, string.Format("删除失败:配置文件不正确"));
            }

            url = web.RCBConfig.WebUrl.ToString() + DeleteURL;
         


            // annexId is inserted without URL encoding, unlike fileBaseData in uploads.
            var data = "annexId=" + annexId;
            var success = web.RequestData(url, data, "multipart/form-data");
            var resContent = web.getResContent();


            if (success)
            {

                JObject jd = (JObject)JsonConvert.DeserializeObject(resContent);

            
                if (jd["errorCode"].ToString() != "200")
                {
                    return new KeyValuePair<bool, string>(false, jd["errorMsg"].ToString());
                }

                // Success carries the server's errorMsg as its value, not an id.
                return new KeyValuePair<bool, string>(true, jd["errorMsg"].ToString());
            }
            return new KeyValuePair<bool, string>(false, resContent.ToString());

           
        }

        private static KeyValuePair<bool, string> PvFile(string annexId)
        {
            ScanAttachmentWeb web = new ScanAttachmentWeb();
            DownRequest res = new DownRequest();

         
            if (string.IsNullOrEmpty(annexId) )
            {
                return new KeyValuePair<bool, string>(false, "文件ID不能为空");
            }

            if (web.RCBConfig == null)
            {
                return new KeyValuePair<bool, string>(false, string.Format("预览失败:配置文件不正确"));
            }


            url = web.RCBConfig.WebUrl.ToString() + PreviewURL;



            var data = "annexId=" + annexId;
            // Call sends annexId as the request body, which only a POST carries.
            var success = web.Call(url, data, "POST");
            // Call also returns true when the server answers with an HTTP error status, because it
            // reads that error body; it returns false only when no response can be read, such as
            // on a timeout.
            var resContent = web.getResContent();

            // Every failure from Call maps to one fixed message; the detail is only in the log
            // written by Call.
            if (!success)
            {
                return new KeyValuePair<bool, string>(false, "没有满足查询条件的附件!");
            }




            // The body is returned as received, without checking errorCode.
            return new KeyValuePair<bool, string>(true,resContent);
           
        }

        private static KeyValuePair<bool, string> FindAnnexTypesFile(string systemCode)
        {
            ScanAttachmentWeb web = new ScanAttachmentWeb();

          
         
            // Same shape as DelFile, but keyed by systemCode instead of annexId.
            if (string.IsNullOrEmpty(systemCode))
            {
                return new KeyValuePair<bool, string>(false, "查找失败，系统编码为必填项");
            }

            if (web.RCBConfig == null)
            {
                return new KeyValuePair<bool, string>(false, string.Format("查询文件类型失败:配置文件不正确"));
            }


            url = web.RCBConfig.WebUrl.ToString() + FindTypeURL;



            var data = "systemCode=" + systemCode;
            var success = web.RequestData(url, data, "multipart/form-data");
            var resContent = web.getResContent();

            // The reply is parsed whatever RequestData returned, so an HTTP error body in JSON
            // form is still reported through its errorMsg.
            JObject jd = (JObject)JsonConvert.DeserializeObject(resContent);
           


            if (jd["errorCode"].ToString() != "200")
            {
                return new KeyValuePair<bool, string>(false, jd["errorMsg"].ToString());
            }

            // Unlike upload and delete, success returns the whole JSON body rather than a single
            // field.
            return new KeyValuePair<bool, string>(true, resContent);

          

        }


        /// <summary>
        /// Builds an ampersand-joined body from the non-empty fields in a fixed order. Example:
        /// systemCode "S1", businessType "T" and all else empty give
        /// "systemCode=S1&amp;businessType=T&amp;", which the final trim turns into
        /// "systemCode=S1&amp;businessType=T". companyCode, deptCode and annexType never appear in
        /// the output.
        /// </summary>
        private static string UploadParamToFormData(UploadRequest req)
        {
            string data = "";
            if (!string.IsNullOrEmpty(req.systemCode))
            {
                data += "systemCode=" + req.systemCode + "&";
            }
            if (!string.IsNullOrEmpty(req.businessType))
            {
                data += "businessType=" + req.businessType + "&";
            }
            if (!string.IsNullOrEmpty(req.businessCode))
            {
                data += "businessCode=" + req.businessCode + "&";
            }
            if (!string.IsNullOrEmpty(req.businessName))
            {
                data += "businessName=" + req.businessName + "&";
            }
            if (!string.IsNullOrEmpty(req.annexName))
            {
                data += "annexName=" + req.annexName + "&";
            }
            if (!string.IsNullOrEmpty(req.empNum))
            {
                data += "empNum=" + req.empNum + "&";
            }
            if (!string.IsNullOrEmpty(req.uploadDate))
            {
                data += "uploadDate=" + req.uploadDate + "&";
            }
            if (!string.IsNullOrEmpty(req.fileBaseData))
            {
                // Only this value is URL-encoded, so characters such as '+', '/', '=' or '&'
                // inside it survive form decoding on the server; the other values are inserted
                // raw.
                data += "fileBaseData=" + HttpUtility.UrlEncode(req.fileBaseData) + "&";
            }
            if (!string.IsNullOrEmpty(req.fileExtension))
            {
                data += "fileExtension=" + req.fileExtension + "&";
            }

            // Every appended field ends in '&', so the trim removes only the one after the last
            // field; an all-empty request yields an empty string.
            data = data.TrimEnd('&');
            return data;
        }



    }



    /// <summary>
    /// Holds one response text per instance, while the loaded Config is static and shared by all
    /// instances.
    /// </summary>
    public class ScanAttachmentWeb
    {
        /// <summary>
        /// Overwritten by each Call or RequestData, with an exception message on failure, and read
        /// afterwards through getResContent.
        /// </summary>
        private string resContent;
        /// <summary>
        /// Process-wide cache filled on first RCBConfig access; it stays null while ScanConfig.xml
        /// is missing, so each later access tries loading again.
        /// </summary>
        private static Config _RCBConfig;


        /// <summary>
        /// While empty, getURL returns its argument unchanged.
        /// </summary>
        private string _urlBase = "";
        /// <summary>
        /// 将请求超时时间调长
        /// </summary>
        private int timeOut = 60;




        public ScanAttachmentWeb()
        {
            resContent = "";
            timeOut = 60;
        }

        public string getResContent()
        {
            return resContent;
        }

        /// <summary>
        /// Seconds: Call multiplies the value by 1000 for HttpWebRequest.Timeout, while RequestData
        /// uses its own fixed 8000 ms.
        /// </summary>
        public void setTimeOut(int timeOut)
        {
            this.timeOut = timeOut;
        }
        /// <summary>
        /// Joins base and path with exactly one slash: base "api/" and path "/annex" give
        /// "api/annex".
        /// </summary>
        public string getURL(string portUrl)
        {
            if (!string.IsNullOrEmpty(_urlBase))
            {
                return string.Format("{0}/{1}", _urlBase.TrimEnd('/'), portUrl.TrimStart('/'));
            }
            else
            {
                return portUrl;
            }
        }

        /// <summary>
        /// Sends postData as UTF-8 with the given method, or POST when none is given. Unlike
        /// RequestData, it treats any response it can read, including one with an HTTP error
        /// status, as success.
        /// </summary>
        public bool Call(string url, string postData, string HttpMethodType)
        {
            Encoding encoding = Encoding.UTF8;
            StreamReader sr = null;
            HttpWebResponse webResponse = null;
            HttpWebRequest webRequest = null;
            try
            {
                // Only relative URLs are joined with _urlBase; anything starting with "http" in
                // any case is used as given.
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    url = getURL(url);
                }
                webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Timeout = timeOut * 1000;
                if (!string.IsNullOrEmpty(HttpMethodType))
                {
                    webRequest.Method = HttpMethodType;
                }
                else
                {
                    webRequest.Method = "POST";
                }
                webRequest.Accept = "text/html,application/xhtml+xml,*/*";
                webRequest.ContentType = "application/json";

                // With an empty body no request is sent at all: resContent keeps its previous
                // value and the method returns true.
                if (!string.IsNullOrEmpty(postData))
                {
                    LogHelper.Write("Log", string.Format("{0}\r\n请求:{1}", url, HttpUtility.UrlDecode(postData)));
                    // ContentLength must be the UTF-8 byte count, not the character count:
                    // "annexId=é" has 9 characters but 10 bytes.
                    byte[] data = encoding.GetBytes(postData);
                    webRequest.ContentLength = data.Length;
                    Stream stream = webRequest.GetRequestStream();
                    stream.Write(data, 0, data.Length);

                    try
                    {
                        webResponse = (HttpWebResponse)webRequest.GetResponse();
                    }
                    catch (WebException webEx)
                    {
                        // A WebException for an HTTP error status still carries a response, whose
                        // body is read below; one without a response leaves webResponse null, and
                        // the read below throws into the outer catch.
                        webResponse = (HttpWebResponse)webEx.Response;
                    }
                    sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
                    resContent = sr.ReadToEnd();
                    sr.Close();
                    webResponse.Close();
                }
            }
            catch (Exception ex)
            {

                WebException we = ex as WebException;
                // ProtocolError means the server answered with an error status, so its body is
                // kept as the result text; other failures keep only the exception message.
                if (we != null && we.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var stream = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        resContent = stream.ReadToEnd();
                    }
                }
                else
                {
                    resContent = ex.Message;
                }
                LogHelper.Write("Log", string.Format("请求异常:{0}", resContent));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Posts param as a form-urlencoded body with an 8-second limit on the whole request and on
        /// each stream read or write, and returns false for HTTP error statuses as well as
        /// transport failures.
        /// </summary>
        public bool RequestData(string url, string param = "", string contentTYpe = "application/json")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            // HTTPS requests are sent as HTTP/1.0, while plain HTTP keeps the default version.
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                request.ProtocolVersion = HttpVersion.Version10;
            }

            byte[] data = Encoding.UTF8.GetBytes(param);
            request.ContentLength = data.Length;
            try
            {
                // The body is URL-decoded before logging, so an encoded fileBaseData appears in
                // its decoded form in the log.
                LogHelper.Write("Log", string.Format("{0}\r\n请求:{1}", url, HttpUtility.UrlDecode(param)));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }


                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {

                    Stream istream = response.GetResponseStream();

                    if (istream == null)
                    {
                        resContent = "";
                    }
                    using (StreamReader reader = new StreamReader(istream, Encoding.UTF8))
                    {
                        resContent = reader.ReadToEnd();

                    }

                }
            }
            catch (Exception ex)
            {
                WebException we = ex as WebException;
                if (we != null && we.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var stream = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        resContent = stream.ReadToEnd();
                    }
                }
                else
                {
                    resContent = ex.Message;
                }
                LogHelper.Write("Log", string.Format("请求异常:{0}", resContent));
                return false;
            }
            return true;
        }


        /// <summary>
        /// Loads on first use and returns the cached object after that. It returns null when the
        /// file is absent and throws JallevexException when reading fails, leaving the cache null
        /// so the next access tries again.
        /// </summary>
        public Config RCBConfig
        {
            get
            {
                if (_RCBConfig == null)
                {
                    LoadConfig();
                }
                return _RCBConfig;
            }
        }

        #region 私有函数
        /// <summary>
        /// The null check repeats the getter's, so a call after a successful load does nothing.
        /// </summary>
        private static void LoadConfig()
        {
            if (_RCBConfig == null)
            {
                try
                {
                    // Removes "\bin" (any case) from the parent of the base directory, so
                    // ScanConfig.xml is looked for beside the application root; paths containing
                    // "\bin" elsewhere are altered too.
                    string path = Path.Combine(System.Text.RegularExpressions.Regex.Replace(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName, @"\\bin", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase), "ScanConfig.xml");
                    LogHelper.Write("配置文件：" + path);
                    // A missing file is not an error here: nothing is set and no exception is
                    // thrown, so callers see a null RCBConfig.
                    if (File.Exists(path))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(path);
                        // A file without a Config element leaves configNode null, and the property
                        // reads below then throw, which is rethrown as JallevexException.
                        XmlNode configNode = doc.SelectSingleNode("//Config");

                        // The null-conditional reads leave a property null when its element is
                        // absent, instead of failing the load.
                        _RCBConfig = new Config()
                        {
                            WebUrl = configNode.SelectSingleNode("WebUrl")?.InnerText,
                            SystemCode = configNode.SelectSingleNode("SystemCode")?.InnerText,
                            businessType = configNode.SelectSingleNode("businessType")?.InnerText,
                            businessName = configNode.SelectSingleNode("businessName")?.InnerText
                        };



                    }
                }
                catch (Exception ex)
                {
                    // Keeping the cache null makes the next RCBConfig access read the file again.
                    _RCBConfig = null;
                    throw new JallevexException(ex.Message);

                }
            }
        }





        //文件上传转化
        private static string FileToStream(string filename)
        {

            // Reads the whole file into memory and returns it as uppercase hexadecimal, two
            // characters per byte, so the text is twice as long as the file.
            FileStream fs = new FileStream(filename, FileMode.Open);

            BinaryReader br = new BinaryReader(fs);

            Byte[] xbuffer = br.ReadBytes((int)fs.Length);

            StringBuilder sbs = new StringBuilder(xbuffer.Length * 8);

            return byteToHexStr(xbuffer);

        }
        /// <summary>
        /// 流转成16进制
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private static string byteToHexStr(byte[] bytes)

        {

            // Example: bytes 0x0A and 0xFF give "0AFF"; a null or empty array gives an empty
            // string.
            string returnStr = "";

            if (bytes != null)

            {

                for (int i = 0; i < bytes.Length; i++)

                {

                    // X2 pads to two digits, so 0x0A becomes "0A" rather than "A", keeping every
                    // byte at a fixed width.
                    returnStr += bytes[i].ToString("X2");

                }

            }

            return returnStr;

        }

        #endregion

    }




    /// <summary>
    /// 配置文件
    /// </summary>
    public class Config
    {
        /// <summary>
        /// 请求地址
        /// </summary>
        public string WebUrl
        {
            // Read from the WebUrl element of ScanConfig.xml and prefixed to each /annex path.
            get;
            set;
        }

        /// <summary>
        /// 系统编码
        /// </summary>
        public string SystemCode
        {
            // Sent as systemCode with each upload; an empty value fails upload validation before
            // any request is made.
            get;
            set;
        }
        /// <summary>
        /// 业务类型
        /// </summary>
        public string businessType
        {
            // Sent as businessType with each upload and likewise required by UpFile.
            get;
            set;
        }
        /// <summary>
        /// 业务名称
        /// </summary>
        public string businessName
        {
            // Sent as businessName with each upload and likewise required by UpFile.
            get;
            set;
        }
        /// <summary>
        /// 加密公钥
        /// </summary>
        public string RsaPublickey
        {
            get;
            set;
        }
        /// <summary>
        /// 解密私钥
        /// </summary>
        public string RsaPrivatekey
        {
            get;
            set;
        }
    }
    /// <summary>
    /// 接口请求
    /// </summary>
    public class UploadRequest
    {
        /// <summary>
        /// UpFile fills systemCode, businessType and businessName from Config, and six further
        /// fields from the caller's hashtable.
        /// </summary>
        public string systemCode
        {
            get;
            set;
        }
        public string companyCode
        {
            get;
            set;
        }
        public string deptCode
        {
            get;
            set;
        }
        public string businessType
        {
            get;
            set;
        }
        public string businessCode
        {
            get;
            set;
        }
        public string businessName
        {
            get;
            set;
        }
        public string annexType
        {
            get;
            set;
        }
        public string annexName
        {
            get;
            set;
        }
        public string empNum
        {
            get;
            set;
        }
        public string uploadDate
        {
            get;
            set;
        }
        /// <summary>
        /// Sent URL-encoded by UploadParamToFormData; the other fields are sent as they are.
        /// </summary>
        public string fileBaseData
        {
            get;
            set;
        }
        public string fileExtension
        {
            get;
            set;
        }

    }
    /// <summary>
    /// 接口请求
    /// </summary>
    public class DownRequest
    {
        /// <summary>
        /// 附件ID
        /// </summary>
        public string annexId
        {
            get;
            set;
        }
        public string companyCode
        {
            get;
            set;
        }
        public string deptCode
        {
            get;
            set;
        }
        public string businessType
        {
            get;
            set;
        }
        public string businessCode
        {
            get;
            set;
        }
        public string businessName
        {
            get;
            set;
        }
        public string annexType
        {
            get;
            set;
        }
        public string annexName
        {
            get;
            set;
        }
        public string empNum
        {
            get;
            set;
        }
        public string uploadDate
        {
            get;
            set;
        }
        public string systemCode
        {
            get;
            set;
        }
        public string isFresh
        {
            get;
            set;
        }
    }


    /// <summary>
    /// 收付结算单
    /// </summary>
    public class RecPayBill
    {
        /// <summary>
        /// 收付款类型编码
        /// </summary>
        public int RecPayBillTypeID { get; set; }
        /// <summary>
        /// 财务组织ID
        /// </summary>
        public int OrgID { get; set; }
        /// <summary>
        /// 交易日期
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// 交易对微EntityID
        /// </summary>
        public int EntityID { get; set; }
        /// <summary>
        /// 表头数据
        /// </summary>
        public Dictionary<string, BillDataEntity> HeaderData { get; set; }
        /// <summary>
        /// 收付结体
        /// </summary>
        public List<RecPayBillBody> LstBodyData { get; set; }
        /// <summary>
        /// 关联单据的ID
        /// </summary>
        public List<int> Bills { get; set; }

        public int ID { get; set; }

    }

    /// <summary>
    /// One body row of a RecPayBill, holding field entries keyed by string just as HeaderData does.
    /// </summary>
    public class RecPayBillBody
    {
        /// <summary>
        /// 表体数据
        /// </summary>
        public Dictionary<string, BillDataEntity> BodyData { get; set; }
    }

    /// <summary>
    /// 数据实体
    /// </summary>
    public class BillDataEntity
    {
        public String Key { get; set; }
        public String FieldName { get; set; }
        /// <summary>
        /// Typed as Object, so a reader must cast it to the type the field actually holds.
        /// </summary>
        public Object Value { get; set; }
    }
}
