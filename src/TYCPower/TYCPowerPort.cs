/*
 * Sends a meter-reading query to the configured endpoint and returns the raw response text.
 * GetMeterValue strips prefixes from the meter code and builds a form body from the TYCPowerConfig
 * credentials plus code and time. It logs the call with the password masked and hands the body to
 * PostWebRequest. Failures come back as strings: a missing Url gives a fixed message, a non-HTTP
 * URL gives an empty string, and an exception inside PostWebRequest gives its message.
 */
using Jallevex.Common.Log;
using Jallevex.Runtime.BusiLogic;
using System;
using System.Text;
using System.Net;
using System.IO;

namespace Jallevex.ExtendPort.Data.TYCPower
{
    /// <summary>
    /// 水电接口
    /// </summary>
    public class TYCPowerPort : RuntimeBusiLogic
    {
        #region 1.获取水电表读数
        /// <summary>
        /// 获取水电表读数
        /// </summary>
        /// <param name="code">表号</param>
        /// <param name="time">指定时间</param>
        /// <returns></returns>
        public string GetMeterValue(string code, string time)
        {
            // Replace removes every occurrence, not only a leading prefix: "J-1001" becomes
            // "1001", and "AJ-1" becomes "A1".
            code = code.Replace("J-", "").Replace("F-", "").Replace("G-", "").Replace("P-", "");//表号去掉4个大写字母
            // Reading TYCPowerConfig.User here can load the config file before the Url check below
            // runs.
            string param = string.Format("User={0}&Pass={1}&ApiID={2}&Code={3}&Time={4}", TYCPowerConfig.User, TYCPowerConfig.Pass, TYCPowerConfig.ApiID, code, time);
            if (string.IsNullOrEmpty(TYCPowerConfig.Url))
            {
                return "未找到水电表相关配置";
            }
            LogHelper.Write("TYCLog", "水电接口地址:" + TYCPowerConfig.Url);
            LogHelper.Write("TYCLog", "param:" + string.Format("User={0}&Pass=***&ApiID={1}&Code={2}&Time={3}", TYCPowerConfig.User, TYCPowerConfig.ApiID, code, time));
            string result = PostWebRequest(TYCPowerConfig.Url, param);
            LogHelper.Write("TYCLog", "result:" + result);
            return result;
        }
        #endregion
        #region 请求地址获取对应参数
        public string PostWebRequest(string postUrl, string paramData)
        {
            string ret = string.Empty;
            try
            {
                if (!postUrl.StartsWith("http://") && !postUrl.StartsWith("https://"))
                {
                    return "";
                }
                byte[] byteArray = Encoding.Default.GetBytes(paramData); //转化
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(postUrl));
                webReq.Method = "POST";
                webReq.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must equal the number of encoded bytes written below.
                webReq.ContentLength = byteArray.Length;
                Stream newStream = webReq.GetRequestStream();
                newStream.Write(byteArray, 0, byteArray.Length);//写入参数
                newStream.Close();
                // GetResponse throws WebException on an error status, so the caller gets the
                // exception message rather than the server's error body.
                HttpWebResponse response = (HttpWebResponse)webReq.GetResponse();
                // The body is decoded as UTF-8 whatever charset the response declares.
                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                ret = sr.ReadToEnd();
                sr.Close();
                response.Close();
                newStream.Close();

            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return ret;
        }
        #endregion
    }
}
