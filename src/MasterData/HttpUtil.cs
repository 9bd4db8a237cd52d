/*
 * Helpers for the master-data sync. They read the endpoint and credentials from
 * MasterDataConfig.xml, post JSON to the remote service with usercode and password headers, and
 * derive the values callers need when staging records. Invoke calls GetConfig for the URL and
 * credentials, then sends the request. GetBeginDate and GetEndDate set the sync window, and
 * GetStatus maps a record's version and forbidden flag to a commit status.
 */
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using MasterDataModel;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.MasterData
{
    /// <summary>
    /// All members are static and use no instance state from the base class.
    /// </summary>
    public class HttpUtil : RuntimeBusiLogic
    {
        /// <summary>
        /// http请求
        /// </summary>
        /// <param name="url">请求路径</param>
        /// <param name="data">传输参数</param>
        /// <returns></returns>
        public static string InvokeHttpService(string url, string usercode, string password, string data, string type = "post")
        {
            // Posts data to an explicit URL with the given credentials and logs under
            // EmployeeTrans. Unlike Invoke, it does not catch exceptions. The protocol setting
            // changes ServicePointManager for the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string strLog = string.Empty;
            try
            {
                // Only the logged copy is trimmed. The greedy pattern removes everything from
                // "CODEVALUE" through the last "}," that follows. If the regex throws, the full
                // data is logged, and the request always sends the full data.
                Regex r = new Regex(@"(\""CODEVALUE(.)+},)");
                strLog = r.Replace(data, "");
            }
            catch
            {
                strLog = data;
            }
            BaseFunc.WriteLog("EmployeeTrans", string.Format("职员{0}推送请求参数：{1}", data.Contains("PROPERTYNAME") ? "有头像" : "无头像", strLog));
            // For GET, data is appended to the URL as raw text and no body is written.
            if (type.ToLower() == "get" && !string.IsNullOrEmpty(data))
            {
                url += data;
            }
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
            string result = string.Empty;
            httpRequest.Method = type;
            httpRequest.ContentType = "application/json";

            httpRequest.Headers.Add("usercode", usercode);
            httpRequest.Headers.Add("password", password);
            if (type.ToLower() != "get")
            {
                // The body is UTF-8, and ContentLength is set from the byte count before the
                // request stream is opened.
                byte[] bData = Encoding.GetEncoding("UTF-8").GetBytes(data);
                httpRequest.ContentLength = bData.Length;
                Stream write = httpRequest.GetRequestStream();
                write.Write(bData, 0, bData.Length);
                write.Close();
            }

            HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse();
            StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
            result = reader.ReadToEnd();
            reader.Close();
            response.Close();
            BaseFunc.WriteLog("EmployeeTrans", "职员推送返回结果：" + result);
            return result;
        }

        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetConfig(string type)
        {
            Dictionary<string, string> config = new Dictionary<string, string>();
            // The search order is the application base directory, then the folder above it when
            // the path contains "bin", and otherwise a bin subfolder. If none exists, the method
            // logs and throws.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "MasterDataConfig.xml";
            if (!File.Exists(filepath))
            {
                if (filepath.Contains("bin"))
                {
                    filepath = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName + "//MasterDataConfig.xml";
                }
                else
                {
                    filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin//MasterDataConfig.xml");
                }
            }
            if (!File.Exists(filepath))
            {
                LogHelper.Write("MasterData_Log", type, "没有找到数据同步参数配置文件MasterDataConfig.xml");
                throw new Exception("没有找到数据同步参数配置文件MasterDataConfig.xml");
            }
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver keeps the loader from fetching external resources referenced by the
            // file.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(filepath);
                if (xmlDoc != null)
                {
                    //MasterData
                    XmlNode rootNode = xmlDoc.SelectSingleNode("MasterData");
                    if (rootNode != null)
                    {
                        XmlNode node = rootNode.SelectSingleNode("ExtendPort");
                        // Parameters are read only when ExtendPort has enabled="true". Other text
                        // makes Convert.ToBoolean throw, the empty catch swallows it, and the
                        // config stays empty.
                        if (node != null && node.Attributes["enabled"] != null
                                    && Convert.ToBoolean(node.Attributes["enabled"].Value))
                        {
                            XmlNode paraNode = node.SelectSingleNode("parameters");
                            if (paraNode != null)
                            {
                                Dictionary<string, string> dicTemp = new Dictionary<string, string>();
                                //读取参数列表XmlNode节点
                                foreach (XmlNode item in paraNode)
                                {
                                    string key = item.Attributes["key"] != null
                                        ? Convert.ToString(item.Attributes["key"].Value)
                                        : string.Empty;
                                    string value = item.Attributes["value"] != null
                                        ? Convert.ToString(item.Attributes["value"].Value)
                                        : string.Empty;

                                    // Blank keys are ignored, and for a repeated key the first
                                    // value wins.
                                    if (!string.IsNullOrWhiteSpace(key) && !dicTemp.ContainsKey(key))
                                    {
                                        dicTemp.Add(key, value);
                                    }
                                }
                                config = dicTemp;
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            // A missing or empty baseUrl, including after a parse error above, ends in the same
            // not-found exception that Invoke rethrows.
            string url = config.ContainsKey("baseUrl") ? (config["baseUrl"] ?? "") : "";
            if (string.IsNullOrEmpty(url))
            {
                LogHelper.Write("MasterData_Log", type, "没有找到数据同步参数配置文件MasterDataConfig.xml");
                throw new Exception("没有找到数据同步参数配置文件MasterDataConfig.xml");
            }
            string action = string.Empty;

            // The sync type chooses the query path. An unknown type leaves action empty, so
            // CurrentUrl is the base URL alone.
            if (type.ToLower() == "org")
            {
                action = "/query/zzjgrs_dy";//组织机构
            }
            else if (type.ToLower() == "project")
            {
                action = "/query/xmxx_dy";//项目
            }
            else if (type.ToLower() == "build")
            {
                action = "/query/" + "mdm_jzw_dy";//楼宇
            }
            else if (type.ToLower() == "house")
            {
                action = "/query/" + "mdm_fjwz_dy";
            }
            else if (type.ToLower() == "customer")
            {
                action = "/query/mdm_khxx_dy";//客户
            }

            // TrimEnd avoids a double slash. A baseUrl of "X/" with type "build" gives
            // "X/query/mdm_jzw_dy".
            config["CurrentUrl"] = url.TrimEnd('/') + action;

            return config;
        }

        /// <summary>
        /// 请求接口数据
        /// </summary>
        /// <param name="transType"></param>
        /// <returns></returns>
        public static string Invoke(string transType, string data)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The "project" type logs under the "org" category, and every other type logs
                // under its own name.
                LogHelper.Write("MasterData_Log", transType == "project" ? "org" : transType, "请求参数:" + data);
                //获取配置文件
                Dictionary<string, string> config = GetConfig(transType);//MasterDataConfig.xml配置
                // GetConfig either adds CurrentUrl or throws, so this test is false whenever it
                // returns. A missing usercode or password fails at the header lookups below and
                // reaches the catch.
                if (!config.ContainsKey("CurrentUrl") && !config.ContainsKey("usercode") && !config.ContainsKey("password"))
                {
                    throw new Exception("没有找到数据同步参数配置文件MasterDataConfig.xml");
                }
                string url = config["CurrentUrl"];
                // The method is fixed to "post", so the GET branch never runs here.
                string type = "post";
                if (type.ToLower() == "get" && !string.IsNullOrEmpty(data))
                {
                    url += data;
                }

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
                LogHelper.Write("MasterData_Log", transType == "project" ? "org" : transType, "请求地址:" + url);
                string result = string.Empty;
                httpRequest.Method = type;
                httpRequest.ContentType = "application/json";

                httpRequest.Headers.Add("usercode", config["usercode"]);
                httpRequest.Headers.Add("password", config["password"]);
                if (type.ToLower() != "get")
                {
                    byte[] bData = Encoding.GetEncoding("UTF-8").GetBytes(data);
                    httpRequest.ContentLength = bData.Length;
                    Stream write = httpRequest.GetRequestStream();
                    write.Write(bData, 0, bData.Length);
                    write.Close();
                }

                HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                result = reader.ReadToEnd();
                LogHelper.Write("MasterData_Log", transType == "project" ? "org" : transType, "返回结果：" + result);
                reader.Close();
                response.Close();
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Write("MasterData_Log", transType == "project" ? "org" : transType, "错误信息:" + ex.Message + ex.StackTrace);
                // The config-missing error is recognized by its exact message and rethrown. Every
                // other failure is returned as message plus stack trace in place of the response,
                // so callers must be ready for non-JSON text.
                if (ex.Message == "没有找到数据同步参数配置文件MasterDataConfig.xml")
                {
                    throw new Exception(ex.Message + ex.StackTrace);
                }
                else
                {
                    return ex.Message + ex.StackTrace;
                }
            }
        }

        /// <summary>
        /// 获取开始时间
        /// </summary>
        /// <param name="eo"></param>
        /// <returns></returns>
        public static String GetBeginDate(EntityObject eo)
        {
            // With no previous row, the window starts now; otherwise it starts at that row's
            // EndDate, formatted to the second.
            DateTime date = DateTime.Now;
            string begin = date.ToString("yyyy-MM-dd HH:mm:ss");
            if (eo != null)
            {
                date = (DateTime)eo.GetProperty("EndDate");
                begin = date.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return begin;
        }

        /// <summary>
        /// 获取结束时间
        /// </summary>
        /// <param name="begin"></param>
        /// <returns></returns>
        public static string GetEndDate(string begin)
        {
            // The window end is begin plus 12 hours, capped at the current time. Begin 08:00 gives
            // 20:00, or 15:00 when the clock reads 15:00.
            DateTime end = DateTime.Now;
            DateTime endTemp = Convert.ToDateTime(begin).AddHours(12);
            if (endTemp > end)
            {
                endTemp = end;
            }
            return endTemp.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 获取状态
        /// </summary>
        /// <param name="version"></param>
        /// <param name="forbidden"></param>
        /// <returns></returns>
        public static int GetStatus(string version, bool forbidden)
        {
            // VERSION "0" gives commit_new and any other value gives commit_edit, but the
            // forbidden flag overrides both with commit_del.
            int status = 0;
            if (version == "0")
            {
                status = (int)Enumerations.Enum_CommitStatus.commit_new;
            }
            else
            {
                status = (int)Enumerations.Enum_CommitStatus.commit_edit;
            }
            if (forbidden)
            {
                status = (int)Enumerations.Enum_CommitStatus.commit_del;
            }
            return status;
        }

        /// <summary>
        /// Strips "第" and "层" and parses the rest, so "第12层" gives 12. Empty or unparsable text
        /// gives 0.
        /// </summary>
        public static Int32 GetFloorNumber(string floorNumber)
        {
            int floornumber = 0;
            if (!string.IsNullOrEmpty(floorNumber))
            {
                int.TryParse(floorNumber.Replace("第", "").Replace("层", ""), out floornumber);
            }
            return floornumber;
        }
        /// <summary>
        /// "1" gives 男 and "2" gives 女. An empty value, any other number or unparsable text gives
        /// an empty string.
        /// </summary>
        public static string GetSex(string sex)
        {
            string strSex = "";
            int iSex = 0;
            if (!string.IsNullOrEmpty(sex))
            {
                int.TryParse(sex,out iSex);
                if (iSex == 1)
                {
                    strSex = "男";
                }
                else if (iSex == 2)
                {
                    strSex = "女";
                }
            }
            return strSex;
        }
    }
}
