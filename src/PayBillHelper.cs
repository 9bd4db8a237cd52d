/*
 * Builds and posts a signed XML request for a merchant bill, the reconciliation statement for one
 * date, and returns the raw response text. Request fields are string properties with preset
 * defaults; sign hashes a fixed-order key=value string plus the key, PostData wraps the fields and
 * sign in CDATA elements, and GetAccountRec posts that body to the URL given in the constructor
 * through PostUrl. InitPortConfig reads key/value parameters from BankFileFtpConfig.xml in the
 * application base folder, separately from the request. Result holds a result string and a message
 * string.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections.Generic;
using System.Xml;


namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 对账单下载
    /// </summary>
    public class PayBillHelper
    {
        /// <summary>
        /// Target of GetAccountRec; set only by the constructor.
        /// </summary>
        private string _portUrl = "";
        private string _mch_id = "YOUR_MCH_ID";
        private string _bill_date = "20150101";
        private string _bill_type = "SUCCESS";
        /// <summary>
        /// The nonce stays fixed unless a caller sets it, so repeated requests send the same nonce
        /// and the same sign.
        /// </summary>
        private string _nonce_str = "1409196838";
        private string _service = "pay.bill.merchant";
        private string _version = "1.0";
        private string _charset = "UTF-8";
        private string _sign_type = "MD5";
        private string _key = "YOUR_SIGN_KEY";

        /// <summary>
        /// 商户号
        /// </summary>
        public string mch_id { get { return _mch_id;} set {  _mch_id = value;} }

        /// <summary>
        /// 对账日
        /// </summary>
        public string bill_date { get { return _bill_date;} set { _bill_date = value;} }

        /// <summary>
        /// 对账类型
        /// </summary>
        public string bill_type { get { return _bill_type; } set { _bill_type = value; } }

        /// <summary>
        /// 随机数
        /// </summary>
        public string nonce_str { get { return _nonce_str; } set { _nonce_str = value; } }

        /// <summary>
        /// 接口类型
        /// </summary>
        public string service { get { return _service; } set { _service = value;} }

        /// <summary>
        /// 版本号
        /// </summary>
        public string version { get { return _version;} set { _version = value; } }

        /// <summary>
        /// 字符集
        /// </summary>
        public string charset { get { return _charset;} set { _charset = value;} }

        /// <summary>
        /// 签名方式
        /// </summary>
        public string sign_type { get { return _sign_type;} set { _sign_type = value; } }

        /// <summary>
        /// 密钥
        /// </summary>
        public string key { get { return _key;} set { _key = value; } }

        /// <summary>
        /// 签名
        /// </summary>
        public string sign
        {
            get
            {
                // Parameters appear in ascending name order: bill_date, bill_type, mch_id,
                // nonce_str, service; version, charset and sign_type are neither signed nor sent.
                // Values go in unescaped, e.g.
                // "bill_date=D&bill_type=SUCCESS&mch_id=M&nonce_str=N&service=pay.bill.merchant".
                string src = string.Format("bill_date={0}&bill_type={1}&mch_id={2}&nonce_str={3}&service={4}", bill_date, bill_type, mch_id, nonce_str, service);
                // The key is added as "&key=…" after the sorted pairs, and the lowercase hex
                // digest is uppercased to 32 characters; sign is computed again on every read.
                return MD5(string.Format("{0}&key={1}", src, key)).ToUpper();

            }
        }

        /// <summary>
        /// 报文
        /// </summary>
        public string PostData
        {
            get
            {
                //请求报文：
                //<xml>
                //<mch_id>***</mch_id>
                //<bill_date>***</bill_date>
                //<bill_type>SUCCESS</bill_type>
                //<nonce_str>***</nonce_str>
                //<service>pay.bill.merchant</ service >
                //<sign>签名值</sign>
                //</xml>
                StringBuilder sb = new StringBuilder();
                // Only the opening and closing tags get line breaks; the elements themselves are
                // written on one line with no separators.
                sb.AppendLine("<xml>");
                sb.AppendFormat("<mch_id><![CDATA[{0}]]></mch_id>", mch_id);
                sb.AppendFormat("<bill_date><![CDATA[{0}]]></bill_date>", bill_date);
                sb.AppendFormat("<bill_type><![CDATA[{0}]]></bill_type>", bill_type);
                sb.AppendFormat("<nonce_str><![CDATA[{0}]]></nonce_str>", nonce_str);
                sb.AppendFormat("<service><![CDATA[{0}]]></service>", service);
                sb.AppendFormat("<sign><![CDATA[{0}]]></sign>", sign);
                sb.AppendLine("</xml>");
                return sb.ToString();
            }
        }

        public PayBillHelper(string Url)
        {
            _portUrl = Url;
        }

        #region MD5
        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string MD5( string str)
        {
            // Bytes come from Encoding.Default, the platform's default encoding, not from the
            // charset property or the UTF-8 used for the body; for ASCII-only values they match.
            Byte[] clearBytes = Encoding.Default.GetBytes(str);
            Byte[] hashedBytes = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(clearBytes);
            string hashString = "";
            for (int i = 0; i < hashedBytes.Length; i++)
            {
                // Each byte becomes lowercase hex padded to two digits, e.g. 0x0A gives "a" and
                // then "0a", so 16 hash bytes give 32 characters.
                hashString += System.Convert.ToString(hashedBytes[i], 16).PadLeft(2, '0');
            }
            return hashString;
        }

        #endregion

        
        /// <summary>
        /// 获取对账单
        /// </summary>
        /// <returns></returns>
        public string GetAccountRec()
        {
            // No exception handling here; network, TLS and HTTP status errors from PostUrl reach
            // the caller.
            return PostUrl(_portUrl, PostData);
        }


        /// <summary>
        /// Https Post
        /// </summary>
        /// <param name="url">https请求地址</param>
        /// <param name="postData">Post数据</param>
        public static string PostUrl(string url, string postData)
        {
            HttpWebRequest request = null;
            // In the https branch ServicePointManager is changed process-wide (validation
            // callback, allowed protocols, revocation checking, connection limit,
            // Expect100Continue), so these settings also apply to every later request in the
            // AppDomain.
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                request = WebRequest.Create(url) as HttpWebRequest;
                // The callback accepts a certificate only when the chain and name checks report no
                // policy errors.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(PayBillHelper.CheckValidationResult);
                request.ProtocolVersion = HttpVersion.Version11;

                //TLS1.0，TLS1.1，TLS1.2支持请求https SSL1.0之后的安全通信协议
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                request.KeepAlive = false;
                ServicePointManager.CheckCertificateRevocationList = true;
                ServicePointManager.DefaultConnectionLimit = 100;
                ServicePointManager.Expect100Continue = false;
            }
            else
            {
                request = (HttpWebRequest)WebRequest.Create(url);
            }
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Referer = null;
            request.AllowAutoRedirect = true;
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
            request.Accept = "*/*";
            // The body is always encoded as UTF-8, whatever the charset property says.
            byte[] data = Encoding.UTF8.GetBytes(postData);
            Stream stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            // GetResponse throws WebException for error status codes, so only successful responses
            // are read; the text is decoded as UTF-8 unless a byte-order mark says otherwise.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream stream1 = response.GetResponseStream();
            string res = string.Empty;
            using (StreamReader reader = new StreamReader(stream1)) 
            {
                res = reader.ReadToEnd();
            }

            return res;
        }

        /// <summary>
        /// 证书验证
        /// </summary>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        #region 读取配置文件信息


        /// <summary>
        /// 读取配置文件信息
        /// </summary>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static Dictionary<string, string> InitPortConfig(ref string strMessage)
        {
            // ApplicationBase is simply concatenated with the file name, so it has to end with a
            // path separator; the resolved path is logged before loading.
            string configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "BankFileFtpConfig.xml";
            BaseFunc.WriteLog(configFile);
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(configFile);
                if (xmldoc != null)
                {
                    XmlNode configNode = xmldoc.SelectSingleNode("Config");

                    if (configNode != null)
                    {
                        XmlNode payBillNode = configNode.SelectSingleNode("PayBill");
                        // The PayBill node counts only when its enabled attribute parses as true;
                        // text other than true/false makes Convert.ToBoolean throw
                        // FormatException, which ends up in strMessage.
                        if (payBillNode != null && payBillNode.Attributes["enabled"] != null && Convert.ToBoolean(payBillNode.Attributes["enabled"].Value))
                        {
                            XmlNode paramNode = payBillNode.SelectSingleNode("parameters");
                            if (paramNode != null)
                            {
                                Dictionary<string, string> dic = new Dictionary<string, string>();
                                // Child nodes without attributes, such as comments or text, are
                                // skipped; a missing or empty key drops the entry, a missing value
                                // is stored as "", and for duplicate keys the first one wins.
                                foreach (XmlNode node in paramNode)
                                {
                                    if (node.Attributes == null)
                                    {
                                        continue;
                                    }
                                    string key = node.Attributes["key"] != null ? Convert.ToString(node.Attributes["key"].Value) : string.Empty;
                                    string value = node.Attributes["value"] != null ? Convert.ToString(node.Attributes["value"].Value) : string.Empty;
                                    if (!string.IsNullOrEmpty(key) && !dic.ContainsKey(key))
                                    {
                                        dic.Add(key, value);
                                    }
                                }
                                return dic;
                            }
                        }
                    }
                }
                // A missing or disabled section returns null and leaves strMessage unchanged,
                // while a load or parse error returns null with strMessage set, so callers can
                // tell the two apart.
                return null;
            }
            catch (Exception ex)
            {
                strMessage = ex.Message;
                return null;
            }
        }

        #endregion

    }


    #region 返回结果

    /// <summary>
    /// Plain holder for a result string and a message string, with no logic of its own.
    /// </summary>
    class Result
    {
        private string _result;
        private string _message;

    	public string result
    	{
    		get { return _result; }
    		set { _result = value; }
    	}

    	public string message
    	{
    		get { return _message; }
    		set { _message = value; }
    	}
    }

    #endregion
}
