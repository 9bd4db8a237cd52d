/*
 * Holds the request address, account and last-run date, plus static helpers that share no state:
 * logging to the "ncclog" log, hashing text to an uppercase hex MD5, joining dictionary entries in
 * key order, sending a JSON POST and returning the response body, and re-indenting JSON text. Post
 * calls init_Request first for the shared headers and timeout, then sets the method, content type
 * and body.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using Jallevex.Common;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;

/// <summary>
/// 系统全局配置
/// </summary>
public class Config
{
    /// <summary>
    /// 请求地址
    /// </summary>
    public string WebUrl { get; set; }

    /// <summary>
    /// 账号
    /// </summary>
    public string account { get; set; }

    /// <summary>
    /// 最后执行日期
    /// </summary>
    public string lastDate { get; set; }

    /// <summary>
    /// 写日志
    /// </summary>
    public static void WriteLog(string error)
    {
        Jallevex.Common.Log.LogHelper.Write("ncclog", error);
    }

    public static string MD5(string data)
    {
        MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
        // The text is encoded as UTF-8 before hashing, and MD5 gives 16 bytes, so the result is 32
        // characters long.
        byte[] hashbytes = md5.ComputeHash(Encoding.GetEncoding("UTF-8").GetBytes(data));
        StringBuilder stringBuilder = new StringBuilder();
        foreach (var b in hashbytes)
        {
            // "X2" pads each byte to two uppercase digits, so a byte of 10 becomes "0A".
            stringBuilder.Append(b.ToString("X2"));
        }
        return stringBuilder.ToString();
    }

    public static string GetSortedParas(Dictionary<string, string> dic)
    {
        // Entries are sorted by key, not by insertion order, so {"b":"2","a":"1"} yields "a1b2".
        var newDic = dic.OrderBy(objDic => objDic.Key);
        StringBuilder sb = new StringBuilder();
        foreach (var item in newDic)
        {
            var paraName = item.Key;
            var paraValue = item.Value;
            // Keys and values are joined with no separator.
            sb.AppendFormat("{0}{1}", paraName, paraValue);
        }
        return sb.ToString();
    }
    private static void init_Request(ref HttpWebRequest request)
    {
        request.Accept = "text/json,*/*;q=0.5";
        request.Headers.Add("Accept-Charset", "utf-8;q=0.7,*;q=0.7");
        request.Headers.Add("Accept-Encoding", "gzip, deflate, x-gzip, identity; q=0.9");
        request.AutomaticDecompression = DecompressionMethods.GZip;
        // The timeout is 8000 ms.
        request.Timeout = 8 * 1000;
    }

    public static string Post(string url, string data)
    {
        try
        {
            var request = WebRequest.Create(url) as HttpWebRequest;
            if (request != null)
            {
                string resultStr = null;
                init_Request(ref request);
                request.Method = "POST";
                // This turns off the Expect: 100-continue header, so the body is sent without
                // waiting for an interim reply from the server.
                request.ServicePoint.Expect100Continue = false;
                request.ContentType = "application/json; charset=utf-8";
                var bytes = Encoding.UTF8.GetBytes(data);
                // The length is the UTF-8 byte count, which differs from the character count for
                // non-ASCII text.
                request.ContentLength = bytes.Length;
                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }
                using (var response = request.GetResponse())
                {
                    using (var sreader = new StreamReader(response.GetResponseStream()))
                    {
                        resultStr = sreader.ReadToEnd();
                    }
                    return resultStr;
                }
            }
        }
        catch (Exception ex)
        {
            // Every failure is rethrown as a plain Exception that keeps only the original message.
            throw new Exception(string.Format("发送请求时出现异常：{0}", ex.Message));
        }
        // This line is reached only when the created request is not an HttpWebRequest.
        return null;
    }

    /// <summary>
    /// 格式化json
    /// </summary>
    /// <param name="json"></param>
    /// <returns></returns>
    public static string ConvertJsonString(string json)
    {
        JsonSerializer serializer = new JsonSerializer();
        JsonTextReader jtr = new JsonTextReader(new StringReader(json));
        // If this parses to null, for example the JSON literal null, the input text is returned
        // unchanged.
        object obj = serializer.Deserialize(jtr);
        if (obj != null)
        {
            StringWriter textWriter = new StringWriter();
            JsonTextWriter jsonWriter = new JsonTextWriter(textWriter)
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                Indentation = 4,
                IndentChar = ' '
            };
            // The parsed object is written back out with four-space indentation.
            serializer.Serialize(jsonWriter, obj);
            return textWriter.ToString();
        }
        else
        {
            return json;
        }
    }
}
