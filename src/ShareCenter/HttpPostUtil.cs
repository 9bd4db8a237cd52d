/*
 * Sends one HTTP request to a URL and returns the whole response body as a string. GET sends no
 * body, and every other method value is sent as a POST that carries parms as a UTF-8 JSON body.
 * Any exception is logged through BaseFunc.WriteLog and the caller gets an empty string. That
 * covers a failed connection and an error status raised by GetResponse, so an empty result can
 * mean either a failure or an empty body.
 */
using System;
using System.Text;
using System.Net;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class HttpPostUtil
    {
        public static string HttpInvoke(string url, string Method = "POST", string parms = "")
        {
            string responseBody = "";
            try
            {
                // The comparison ignores case, so "get" also takes this branch; any other value,
                // such as "PUT", goes to the POST branch.
                if (Method.ToUpper() == "GET")
                {
                    HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                    request.Method = "GET";
                    // 5 * 60 * 1000 = 300000 milliseconds, so the request may take up to five
                    // minutes.
                    request.Timeout = 5 * 60 * 1000;
                    // ServicePointManager settings apply to the whole process, so each call sets
                    // them again for every later request in the application domain, not just this
                    // one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | (SecurityProtocolType)768 | (SecurityProtocolType)3072;
                    ServicePointManager.DefaultConnectionLimit = 100;
                    ServicePointManager.Expect100Continue = false;

                    request.ContentType = "application/json; charset=UTF-8";
                    using (var responseReader = new System.IO.StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        responseBody = responseReader.ReadToEnd();
                    }
                }
                else
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.Timeout = 5 * 60 * 1000;
                    request.ContentType = "application/json";
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | (SecurityProtocolType)768 | (SecurityProtocolType)3072;
                    ServicePointManager.DefaultConnectionLimit = 100;
                    ServicePointManager.Expect100Continue = false;

                    byte[] postData = System.Text.Encoding.UTF8.GetBytes(parms);
                    // ContentLength is the UTF-8 byte count, not the character count: a
                    // one-character body "é" encodes to two bytes.
                    request.ContentLength = postData.Length;

                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(postData, 0, postData.Length);
                        requestStream.Close();
                    }

                    using (var responseReader = new System.IO.StreamReader(request.GetResponse().GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        responseBody = responseReader.ReadToEnd();
                    }
                }


            }
            catch (Exception e)
            {
                BaseFunc.WriteLog("Http请求出错,错误信息：" + e.Message);
            }

            return responseBody;
        }
    }
}
