/*
 * Pulls a scan checklist from a remote HTTP service and mirrors it into local entities.
 * Configuration is read once from an XML file into static fields shared by every instance.
 * SyncScanStd checks that configuration and a custom organization column, then posts a username
 * and a date-based MD5 sign to get a token. It asks for a full or an incremental list depending on
 * the newest stored detail's OperationTime, and hands the deserialized StdDto list to SyncData.
 * SyncData builds a two-level type tree, checklist records per organization and one current detail
 * per checklist, saving in batches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Net;
using System.IO.Compression;

using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Common.Log;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.TELTETOR
{
    /// <summary>
    /// 扫码清单数据
    /// </summary>
    public class ScanStdSyncData : RuntimeBusiLogic
    {
        /// <summary>
        /// These codes pick entity types through EntityObjectFactory.GetInstance; the first is the
        /// project/organization entity that carries FMinuoOrgid, and the others are the type tree,
        /// the checklist and its detail.
        /// </summary>
        private const int ProjectTypeCode = 392;
        private const int ScanStdTypeTypeCode = 2275949;
        private const int ScanStdTypeCode = 2275950;
        private const int ScanStdDetailTypeCode = 2275951;

        /// <summary>
        /// Static, so all instances in the process share one configuration; sign is the MD5 of
        /// signPrefix followed by today's date as yyyyMMdd.
        /// </summary>
        public static string tokenUrl = "";
        public static string stdUrl = "";
        public static string username = "";
        public static string signPrefix = "";
        public static string sign = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        public ScanStdSyncData()
        {
            // The configuration is static and is loaded only while tokenUrl is still empty.
            // The sign itself is recomputed for the current date each time a token is requested.
            if (string.IsNullOrEmpty(tokenUrl))
            {
                GetConfig();
            }
        }

        /// <summary>
        /// 读配置文件
        /// </summary>
        public void GetConfig()
        {
            // The base directory is searched first, then its bin subfolder.
            string xmlName = AppDomain.CurrentDomain.BaseDirectory + "/TELTETORConfig.xml";
            if (!File.Exists(xmlName))
            {
                xmlName = AppDomain.CurrentDomain.BaseDirectory + "/bin/TELTETORConfig.xml";
            }
            if (!File.Exists(xmlName))
            {
                LogHelper.Write("TELTETOR_Log", "ScanStd", "找不到配置文件：" + xmlName);
                // Returning here leaves the fields empty, so the next constructor tries again and
                // SyncScanStd reports missing configuration.
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlName);
            // The nodes are dereferenced directly, so a missing Config element or child element
            // throws here instead of being logged.
            XmlNode Node = doc.SelectSingleNode("//Config");
            tokenUrl = Node.SelectSingleNode("tokenUrl").InnerText;
            stdUrl = Node.SelectSingleNode("stdUrl").InnerText;
            username = Node.SelectSingleNode("username").InnerText;
            signPrefix = Node.SelectSingleNode("signPrefix").InnerText;
            // The fields are already assigned at this point; only the sign computation is skipped
            // when any of them is empty.
            if (string.IsNullOrEmpty(tokenUrl) || string.IsNullOrEmpty(stdUrl) ||
                string.IsNullOrEmpty(username) || string.IsNullOrEmpty(signPrefix))
            {
                LogHelper.Write("TELTETOR_Log", "ScanStd", "找不到配置信息");
                return;
            }
            sign = Meter.MeterCommon.getMD5(signPrefix + DateTime.Today.ToString("yyyyMMdd"));
        }

        /// <summary>
        /// 是否启用同步
        /// </summary>
        public bool IsSync()
        {
            // Only stdUrl decides this; the token URL, username and prefix are not checked.
            var isSync = false;
            if (!string.IsNullOrEmpty(stdUrl))
            {
                isSync = true;
            }
            return isSync;
        }

        /// <summary>
        /// Posts req as a form body and returns the response body as text. Exceptions from the
        /// request, including error status codes raised by GetResponse, are not caught here and
        /// reach the caller.
        /// </summary>
        public static string SendRequest(string url, string req)
        {
            StringBuilder logInfo = new StringBuilder();
            logInfo.AppendLine("请求地址：" + url);
            logInfo.AppendLine("请求参数：" + MaskSecrets(req));
            LogHelper.Write("TELTETOR_Log", "ScanStd", logInfo.ToString());

            string res = string.Empty;
            byte[] bytes = Encoding.Default.GetBytes(req);
            var request = (HttpWebRequest)HttpWebRequest.Create(new Uri(url));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            var rs = request.GetRequestStream();
            rs.Write(bytes, 0, bytes.Length);
            rs.Close();
            //获取返回信息
            var response = (HttpWebResponse)request.GetResponse();
            StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
            res = streamReader.ReadToEnd();
            // The token response is logged as *** because it carries the JWT.
            LogHelper.Write("TELTETOR_Log", "ScanStd", "返回结果：" + (url == tokenUrl ? "***" : res));
            streamReader.Close();
            response.Close();
            rs.Close();
            return res;
        }

        private static string MaskSecrets(string req)
        {
            if (string.IsNullOrEmpty(req))
            {
                return req;
            }
            // Each sign or jwt_authorization value up to the next & is hidden, so
            // "username=u&sign=abc" is logged as "username=u&sign=***".
            return Regex.Replace(req, "(sign|jwt_authorization)=[^&]*", "$1=***");
        }

        /// <summary>
        /// 获取token
        /// </summary>
        public TokenDto GetToken()
        {
            // The sign is recomputed for today only when one already exists; if GetConfig stopped
            // before computing it, sign stays empty and the next check returns an empty TokenDto
            // without any request.
            if (!string.IsNullOrEmpty(sign))
            {
                sign = Meter.MeterCommon.getMD5(signPrefix + DateTime.Today.ToString("yyyyMMdd"));
            }
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(sign))
            {
                return new TokenDto();
            }
            string param = string.Format("username={0}&sign={1}", username, sign);
            // Network errors propagate to SyncScanStd's catch, while a body that is not valid JSON
            // is caught below and yields an empty TokenDto whose Result is null.
            string res = SendRequest(tokenUrl, param);
            try
            {
                return JsonConvert.DeserializeObject<TokenDto>(res);
            }
            catch (Exception ex)
            {
                LogHelper.Write("TELTETOR_Log", "ScanStd", "获取token失败：" + ex.Message + ex.StackTrace);
                return new TokenDto();
            }
        }

        /// <summary>
        /// Returns true with a success message, or false with the reason; every exception inside
        /// the try is turned into a false result carrying its stack trace.
        /// </summary>
        public KeyValuePair<bool, string> SyncScanStd()
        {
            if (string.IsNullOrEmpty(tokenUrl) || string.IsNullOrEmpty(stdUrl) ||
                string.IsNullOrEmpty(username) || string.IsNullOrEmpty(signPrefix))
            {
                return new KeyValuePair<bool, string>(false, "找不到配置信息");
            }
            // SyncData queries organizations by FMinuoOrgid, so the column is checked before any
            // network call.
            var eoFPro = EntityObjectFactory.GetInstance(Context, ProjectTypeCode);
            if (!eoFPro.EntityMap.Columns.Contains<string>("FMinuoOrgid"))
            {
                LogHelper.Write("TELTETOR_Log", "ScanStd", "组织机构未找到自定义字段【MinuoOrgid】");
                return new KeyValuePair<bool, string>(false, "组织机构未找到自定义字段【MinuoOrgid】");
            }
            try
            {
                var token = GetToken();
                if (token != null && !string.IsNullOrEmpty(token.Result))
                {
                    string param = string.Format("jwt_authorization={0}", token.Result);
                    var eoFStdDto = EntityObjectFactory.GetInstance(Context, ScanStdDetailTypeCode);
                    var query = new FetchSpecification(eoFStdDto.EntityMap);
                    // Only the newest detail by OperationTime is fetched; its time is the
                    // watermark for incremental requests.
                    query.FetchLimit = 1;
                    query.AddSortProperty("OperationTime", SortDirection.DESC);
                    var logs = eoFStdDto.Find(query);
                    // firstUse=0 asks for the full list; firstUse=1 with udtime asks only for
                    // changes after that millisecond timestamp.
                    if (logs == null || (logs != null && logs.Count == 0))
                    {
                        //没有明细记录，说明是第一次同步
                        param += "&firstUse=0";
                    }
                    else
                    {
                        // The cast requires OperationTime to be stored as DateTime; the toolkit
                        // default value counts as no watermark and falls back to a full request.
                        DateTime time = (DateTime)logs[0].GetProperty("OperationTime");
                        if (time == Toolkit.GetDateTimeDefaultValue())
                        {
                            param += "&firstUse=0";
                        }
                        else
                        {
                            param += "&firstUse=1&udtime=" + ConvertTimestamp(time);
                        }
                    }
                    string res = SendRequest(stdUrl, param);
                    // A JSON null body gives a null list and a failure message, while an empty
                    // array still runs SyncData and reports success.
                    var list = JsonConvert.DeserializeObject<List<StdDto>>(res);
                    if (list != null)
                    {
                        SyncData(list);
                        return new KeyValuePair<bool, string>(true, "同步成功");
                    }
                    else
                    {
                        return new KeyValuePair<bool, string>(false, "接口返回信息为空");
                    }
                }
                else
                {
                    return new KeyValuePair<bool, string>(false, "获取token失败");
                }
            }
            catch (Exception ex)
            {
                string msg = "同步失败:" + ex.Message + ex.StackTrace;
                LogHelper.Write("TELTETOR_Log", "ScanStd", msg);
                return new KeyValuePair<bool, string>(false, msg);
            }
        }

        /// <summary>
        /// 根据接口返回数据同步系统中数据
        /// </summary>
        public void SyncData(List<StdDto> list)
        {
            var eoFPro = EntityObjectFactory.GetInstance(Context, ProjectTypeCode);
            var eoFType = EntityObjectFactory.GetInstance(Context, ScanStdTypeTypeCode);
            var eoFStd = EntityObjectFactory.GetInstance(Context, ScanStdTypeCode);
            var eoFStdDetail = EntityObjectFactory.GetInstance(Context, ScanStdDetailTypeCode);
            // grouped maps spaceName to workItem to distinct
            // "projectCode|||itemDetail|||checkTaskCode|||projectName" strings; grouped2 is only
            // the inner dictionary for a new space.
            var grouped = new Dictionary<string, Dictionary<string, List<string>>>();
            var grouped2 = new Dictionary<string, List<string>>();
            // Two items under space A and work item W with different task codes give
            // grouped["A"]["W"] two entries, and an exact repeat is kept once; a null spaceName or
            // workItem makes the dictionary throw.
            foreach (var item in list)
            {
                if (!grouped.ContainsKey(item.spaceName))
                {
                    grouped2 = new Dictionary<string, List<string>>();
                    grouped2.Add(item.workItem, new List<string>()
                    {
                        item.projectCode + "|||" + item.itemDetail + "|||" + item.checkTaskCode + "|||" + item.projectName
                    });
                    grouped.Add(item.spaceName, grouped2);
                }
                else if (!grouped[item.spaceName].ContainsKey(item.workItem))
                {
                    grouped[item.spaceName].Add(item.workItem, new List<string>()
                    {
                        item.projectCode + "|||" + item.itemDetail + "|||" + item.checkTaskCode + "|||" + item.projectName
                    });
                }
                else if (grouped[item.spaceName].ContainsKey(item.workItem) && !grouped[item.spaceName][item.workItem].Contains(item.projectCode + "|||" + item.itemDetail + "|||" + item.checkTaskCode + "|||" + item.projectName))
                {
                    grouped[item.spaceName][item.workItem].Add(item.projectCode + "|||" + item.itemDetail + "|||" + item.checkTaskCode + "|||" + item.projectName);
                }
            }
            // Collects each distinct project code so the organizations can be loaded in one query
            // after the first pass.
            var projects = new System.Collections.ArrayList();
            if (grouped.Count > 0)
            {
                int counter = 0;
                // proOrg maps project codes with no matching organization to their project name
                // and is used only for the log line below.
                var proOrg = new Dictionary<string, string>();
                string[] arrItem = new string[] { };
                foreach (var lg in grouped)
                {
                    //空间与核查类型
                    var eoStdTypeSpace = eoFType.FindFirst("Number={0} and Forbidden=0 and Level=1", new object[] { lg.Key });
                    if (eoStdTypeSpace == null)
                    {
                        eoStdTypeSpace = eoFType.CreateObject();
                        eoStdTypeSpace.SetProperty("Number", lg.Key);
                        eoStdTypeSpace.SetProperty("Name", lg.Key);
                        eoStdTypeSpace.SetProperty("Level", 1);
                        eoStdTypeSpace.SetProperty("IsDetail", false);
                    }
                    foreach (var item in lg.Value)
                    {
                        //工项与核查类型
                        var eoStdTypeChild = eoFType.FindFirst("Number={0} and Forbidden=0 and Level=2", new object[] { lg.Key + "-" + item.Key });
                        if (eoStdTypeChild == null)
                        {
                            eoStdTypeChild = eoFType.CreateObject();
                            eoStdTypeChild.SetProperty("ParentID", eoStdTypeSpace.PrimaryKeyValue);
                            eoStdTypeChild.SetProperty("Number", lg.Key + "-" + item.Key);
                            eoStdTypeChild.SetProperty("Name", lg.Key + "-" + item.Key);
                            eoStdTypeChild.SetProperty("Level", 2);
                            eoStdTypeChild.SetProperty("IsDetail", true);
                        }

                        foreach (string str in item.Value)
                        {
                            // Splits back into project code, item detail, check task code and
                            // project name; a value that itself contains "|||" would shift these
                            // parts.
                            arrItem = str.Split(new string[] { "|||" }, StringSplitOptions.None);

                            var eoPro = eoFPro.FindFirst("FMinuoOrgid={0}", new object[] { arrItem[0] });
                            if (eoPro == null && !proOrg.ContainsKey(arrItem[0]))
                            {
                                proOrg.Add(arrItem[0], arrItem[3]);
                            }
                            if (eoStdTypeChild != null)
                            {
                                if (!projects.Contains(arrItem[0]))
                                {
                                    projects.Add(arrItem[0]);
                                }
                                //清单
                                var eoStd = eoFStd.FindFirst("Name={0} and Number={1} and OrganizationID={2} and Forbidden=0", new object[] { arrItem[1], arrItem[2], eoPro == null ? 0 : eoPro.PrimaryKeyValue });
                                if (eoStd == null)
                                {
                                    eoStd = eoFStd.CreateObject();
                                }
                                eoStd.SetProperty("Number", arrItem[2]);
                                eoStd.SetProperty("Name", arrItem[1]);
                                eoStd.SetProperty("ScanStdTypeID", eoStdTypeChild.PrimaryKeyValue);
                                if (eoPro != null)
                                {
                                    eoStd.SetProperty("OrganizationID", eoPro.PrimaryKeyValue);
                                }
                            }
                        }
                        // counter counts work-item groups, not checklists, so a save happens on
                        // every 51st group.
                        counter++;
                        if (counter > 50)
                        {
                            Context.SaveChanges();
                            counter = 0;
                        }
                    }
                }
                if (proOrg.Count > 0)
                {
                    LogHelper.Write("TELTETOR_Log", "ScanStd", "未找到组织机构映射关系的项目编码有：" + JsonConvert.SerializeObject(proOrg));
                }
            }
            // Saves what is left and refreshes the cached type entity before the second pass looks
            // types up again.
            Context.SaveChanges();
            GlobalCache.Refresh(eoFType.EntityMap, Context);

            // All collected project codes are resolved in one query; the loop below searches this
            // loaded set instead of the database.
            var collection = new InValuesQualifier("FMinuoOrgid", projects);
            var orgs = eoFPro.Find(collection);
            //清单明细
            int i = 0;
            foreach (var item in list)
            {
                // Items whose level 2 type is not found are skipped entirely.
                var eoType = eoFType.FindFirst("Number={0} and Forbidden=0 and Level=2", new object[] { item.spaceName + "-" + item.workItem });
                if (eoType != null)
                {
                    //项目
                    var eoPro = orgs.FindFirst("FMinuoOrgid={0}", new object[] { item.projectCode });
                    //清单
                    var eoStd = eoFStd.FindFirst("Number={0} and OrganizationID={1} and Forbidden=0", new object[] { item.checkTaskCode, eoPro == null ? 0 : eoPro.PrimaryKeyValue });
                    if (eoStd == null)
                    {
                        eoStd = eoFStd.CreateObject();
                    }

                    eoStd.SetProperty("Number", item.checkTaskCode);
                    eoStd.SetProperty("Name", item.itemDetail);
                    eoStd.SetProperty("ScanStdTypeID", eoType.PrimaryKeyValue);
                    if (eoPro != null)
                    {
                        eoStd.SetProperty("OrganizationID", eoPro.PrimaryKeyValue);
                    }

                    //明细
                    var children = eoStd.GetChildEntityObjects(ScanStdDetailTypeCode);
                    // The newest detail by OperationTime is overwritten instead of a new one being
                    // added; only a checklist without details gets a new detail.
                    if (children != null && children.Count > 0)
                    {
                        children.Sort("OperationTime", SortDirection.DESC);
                        var last = children[0];//处理时间最大的
                        AddDetail(item, eoStd, last);
                    }
                    else
                    {
                        var last = eoFStdDetail.CreateObject();
                        AddDetail(item, eoStd, last);
                    }
                    // i counts processed items, and as above a save happens once it passes 50.
                    i++;
                    if (i > 50)
                    {
                        Context.SaveChanges();
                        i = 0;
                    }
                }
            }
            Context.SaveChanges();
        }

        /// <summary>
        /// Copies one item onto a detail; RecordNum is reset to 1 even for an existing detail,
        /// status "1" marks it forbidden, and an empty udtime keeps the stored OperationTime.
        /// </summary>
        private void AddDetail(StdDto item, EntityObject eoStd, EntityObject eoStdDetail)
        {
            eoStdDetail.SetProperty("ScanStdID", eoStd.PrimaryKeyValue);
            eoStdDetail.SetProperty("RecordNum", 1);//初始提交次数为1
            eoStdDetail.SetProperty("Content", item.desc);
            eoStdDetail.SetProperty("CheckSetting", item.checkSetting);
            eoStdDetail.SetProperty("Forbidden", item.status == "1");
            if (!string.IsNullOrEmpty(item.udtime))
            {
                eoStdDetail.SetProperty("OperationTime", ConvertToDateTime(item.udtime));
            }
        }

        /// <summary>
        /// 增量提交时提交次数加1
        /// </summary>
        public int GetRecordNum(EntityObject eoStd)
        {
            int recordNum = 1;
            var children = eoStd.GetChildEntityObjects(ScanStdDetailTypeCode);
            if (children != null && children.Count > 0)
            {
                children.Sort("RecordNum", SortDirection.DESC);
                recordNum = (int)children[0].GetProperty("RecordNum");
                recordNum++;
            }
            return recordNum;
        }

        /// <summary>
        /// Unix时间戳转换成日期
        /// </summary>
        /// <param name="timestamp"></param>
        public DateTime ConvertToDateTime(string timestamp)
        {
            // The epoch is converted to local time, so results are local; a 10-character string is
            // read as seconds and anything else as milliseconds.
            DateTime dt_1970 = DateTime.MinValue;
            System.DateTime time = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            try
            {
                //1秒 = 10000000 滴答（ticks），1 毫秒=1万滴答
                dt_1970 = timestamp.Length == 10 ? time.AddSeconds(long.Parse(timestamp)) : time.AddMilliseconds(long.Parse(timestamp));
            }
            catch (Exception)
            {
                return Toolkit.GetDateTimeDefaultValue();
            }
            return dt_1970;
        }

        /// <summary>
        /// 将c# DateTime时间格式转换为Unix时间戳格式（毫秒）
        /// </summary>
        /// <param name="time">时间</param>
        /// <returns>string</returns>
        public string ConvertTimestamp(DateTime time)
        {
            // Uses the same local epoch as ConvertToDateTime, so a time 1.5 seconds after it gives
            // "1500".
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return Math.Round((time - startTime).TotalMilliseconds, 0).ToString();
        }
    }

    /// <summary>
    /// Result holds the token sent as jwt_authorization; an instance with an empty Result signals
    /// that no token was obtained.
    /// </summary>
    public class TokenDto
    {
        public string message { get; set; }
        public string status { get; set; }
        public string Result { get; set; }
    }

    /// <summary>
    /// Property names match the service's JSON keys; status "1" marks a detail forbidden and udtime
    /// is a Unix timestamp string.
    /// </summary>
    public class StdDto
    {
        public string checkTaskCode { get; set; }
        public string spaceName { get; set; }
        public string itemDetail { get; set; }
        public string projectCode { get; set; }
        public string projectName { get; set; }
        public string desc { get; set; }
        public string checkSetting { get; set; }
        public string workItem { get; set; }
        public string status { get; set; }
        public string udtime { get; set; }
    }
}
