/*
 * Connects the property system to a remote water and electricity meter service. It loads endpoint
 * and credential settings once into a static dictionary, pages meter readings into Meter_Data
 * records, and sends recharge, reset and account-opening commands. Command calls go through
 * requestAsync, which signs a form body with getSign (MD5 over the values in sorted key order plus
 * the stored nonce) and checks the response signature the same way; readings use a plain GET with
 * URL-encoded query parameters. A successful recharge leads to CreateTollBill, which stages a toll
 * bill, cash journal, journal line, recharge record and optional payment record and saves them in
 * one call. GetMeterConfig must run before anything reads configDic, and most public entry points
 * call it first.
 */
using Jallevex.BusinessObject;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.ExtendPort.Data.BankTransfer;
using Jallevex.ExtendPort.Data.ShareCenter;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Jallevex.ExtendPort.Data.Meter
{
    /// <summary>
    /// 水电表处理类
    /// </summary>
    public class MeterCommon : RuntimeBusiLogic
    {       
        /// <summary>
        /// 保存参数配置
        /// </summary>
        public static Dictionary<string, string> configDic;

        /// <summary>
        /// Nothing is initialised here. GetData assigns Context itself, while the other instance
        /// methods use whatever Context already holds when they are called.
        /// </summary>
        public MeterCommon()
        {

        }

        /// <summary>
        /// 获取并保存配置信息
        /// </summary>
        public void GetMeterConfig()
        {
            // configDic is static, so the port lookup runs only while it is null and every
            // instance shares the result. Later changes to the port record are not picked up while
            // the dictionary stays in place.
            if (configDic == null)
            {
                configDic = new Dictionary<string, string>();
                // The port configuration entity is opened by its numeric entity id, and the first
                // record whose PortType equals the fixed key supplies every setting below.
                EntityObjectFactory eof = EntityObjectFactory.GetInstance(Context, 2275306);
                EntityObject eoPort = null;
                eoPort = eof.FindFirst("PortType={0}", "tqdianbiao");
                // With no port record the dictionary stays empty but not null. This call then
                // throws below, and every later call throws too, because the null check above is
                // never true again.
                if (eoPort != null)
                {
                    // dataUrl is used as-is for the readings GET in GetDataInfo. The read URLs are
                    // RequestAddress plus a meter path, and baseUrl keeps the bare address that
                    // GetMeterUrl paths are appended to for commands.
                    configDic.Add("dataUrl", eoPort.GetProperty("OnoffGate").ToString());//查询接口
                    string requestAddress = eoPort.GetProperty("RequestAddress").ToString();
                    configDic.Add("baseUrl", requestAddress);
                    configDic.Add("readWaterUrl", requestAddress + eoPort.GetProperty("WaterMeter").ToString());//读表
                    configDic.Add("readElecUrl", requestAddress + eoPort.GetProperty("WattHourMeter").ToString());
                    // auth_code is sent in every command body and reading query and is masked in
                    // logs by hideAuthCode. nonce is never sent, but getSign appends it before
                    // hashing, so signing fails with KeyNotFoundException if it is absent.
                    configDic.Add("auth_code", eoPort.GetProperty("AppID").ToString());//授权码
                    configDic.Add("nonce", eoPort.GetProperty("Token").ToString());//随机数
                    configDic.Add("notify_url", eoPort.GetProperty("RechargeMeter").ToString());//回调地址                    
                }
            }
            // Checked on every call, so a failed lookup reaches callers as an exception.
            // GetDataInfo turns it into an empty DataResultDto, and MeterReCharge, MeterRefund and
            // Reset turn it into a failure string.
            if (configDic.Count == 0)
            {
                LogHelper.Write("MeterLog", "未找到水电表接口配置信息");
                throw new Exception("未找到水电表接口配置信息");
            }
        }

        /// <summary>
        /// 根据1、水表 2、电表获取对应的收费项目
        /// </summary>
        /// <returns></returns>
        public int GetTollItem(int type)
        {
            // Only type 1 (water item number) and type 2 (electricity item number) pick an item.
            // Any other value, including the 0 that GetMeterType returns for an unrecognised
            // meter, leaves eoTollItem null and throws.
            int tollItemID = 0;
            EntityObjectFactory tollItemFac = EntityObjectFactory.GetInstance(Context, Jallevex.ExtendPort.Data.EntityList.TOLL_TOLLITEM);
            EntityObject eoTollItem = null;
            if (type == 1)
            {
                //水费
                eoTollItem = tollItemFac.FindFirst("Number={0}", "4.01.01");
            }
            else if (type == 2)
            {
                //电费
                eoTollItem = tollItemFac.FindFirst("Number={0}", "4.05.01");
            }
            if (eoTollItem != null)
            {
                // The primary key is unboxed straight to int, so the toll item key must be stored
                // as an Int32.
                tollItemID = (int)eoTollItem.PrimaryKeyValue;
            }
            else
            {
                // CreateTollBill is the caller here, so a missing toll item aborts bill creation
                // before anything is staged for saving.
                throw new Exception("没有找到对应的收费项目");
            }
            return tollItemID;
        }

        /// <summary>
        /// 上次抄表数据时间作为开始时间
        /// </summary>
        public static string GetStartTime(ObjectContext objContext)
        {
            // The default start is midnight today, used when no reading is stored yet. At 14:30,
            // for example, the result keeps today's date and sets the time to 00:00:00.
            string startTime = DateTime.Now.ToString("yyyy-MM-dd 00:00:00");

            EntityObjectFactory dataFac = EntityObjectFactory.GetInstance(objContext, EntityList.Meter_Data);
            FetchSpecification fetchSpec = new FetchSpecification(dataFac.EntityMap);
            // One row is fetched, ordered by GetTime descending, so the start time is the newest
            // reading stored for any meter, not per meter.
            fetchSpec.FetchLimit = 1;
            fetchSpec.AddSortProperty("GetTime", SortDirection.Desc);
            EntityObjectList eoDatas = dataFac.Find(fetchSpec);
            if (eoDatas != null && eoDatas.Count > 0)
            {
                //根据时间排序取最晚的
                eoDatas.Sort("GetTime", SortDirection.Desc);
                // GetTime is turned into text with the default ToString, so its format follows the
                // current culture. GetData parses it back with DateTime.Parse under that same
                // culture.
                startTime = eoDatas[0].GetProperty("GetTime").ToString();
            }
            return startTime;
        }

        /// <summary>
        /// 结束时间为当前时间（精确到秒）
        /// </summary>
        public static string GetEndTime()
        {
            // Seconds precision and the same pattern as GetStartTime's default let GetData parse
            // both values and send them as query parameters.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 获取房间仪表类型  1：水表   2：电表
        /// </summary>
        /// <param name="eoHouseMeter"></param>
        /// <returns></returns>
        public static int GetMeterType(EntityObject eoHouseMeter)
        {
            int meterType = 0;
            if (eoHouseMeter != null)
            {
                // The type comes from the Name of the related meter type record, matched by
                // substring. A name containing the water-meter word gives 1, otherwise one
                // containing the electricity-meter word gives 2, and anything else keeps 0. Water
                // is tested first, so a name containing both words gives 1.
                string meterTypeName = eoHouseMeter.GetRelatedObject("MeterTypeID")?.GetProperty("Name").ToString();
                if (meterTypeName.Contains("水表"))
                {
                    meterType = 1;
                }
                else if (meterTypeName.Contains("电表"))
                {
                    meterType = 2;
                }
            }
            return meterType;
        }

        /// <summary>
        /// 获取接口Url key对应的接口是指
        /// </summary>
        /// <param name="type">1：水表 2：电表</param>
        /// <param name="operateType">1：清零  2：开户  3：充值</param>
        /// <returns></returns>
        public static string GetMeterUrl(int type, int operateType)
        {
            //调用接口地址 /water_security/recharge
            string operateKey = string.Empty;
            // The path is built from both codes. For example, type 2 with operateType 3 gives
            // /ele_security/recharge, and type 1 with operateType 1 gives /water_security/reset.
            // An unknown code leaves its part empty, so type 0 with operateType 3 gives
            // /_security/recharge.
            string typeKey = string.Empty;
            if (type == 1)
            {
                typeKey = "water";
            }
            else if (type == 2)
            {
                typeKey = "ele";
            }

            if (operateType == 1)
            {
                operateKey = "reset";
            }
            else if (operateType == 2)
            {
                // The segment is sent exactly as spelled here, so the remote path depends on this
                // spelling.
                operateKey = "open_acount";
            }
            else if (operateType == 3)
            {
                operateKey = "recharge";
            }

            return string.Format("/{0}_security/{1}", typeKey, operateKey);
        }
        /// <summary>
        /// unicode转中文，因为最后结果需要转中文输入
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string Unicode2String(string source)
        {
            return new Regex(@"\\u([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled)
            .Replace(
          source, x => string.Empty + Convert.ToChar(Convert.ToUInt16(x.Result("$1"), 16))).Replace("\\", "");
        }

        /// <summary>
        /// 用于发送请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="request_content"></param>
        /// <returns></returns>
        private static string requestAsync(string url, string request_content)
        {
            // Runs synchronously: sendHttpRequest blocks until the whole response has been read.
            string timestamp = getTimestamp();//调用方系统时间
            // Insertion order here only sets the field order in the form body. getSign sorts the
            // keys itself before hashing.
            var data = new Dictionary<string, string> {
                { "auth_code" , configDic["auth_code"] },//授权码
                { "timestamp" , timestamp },//调用方系统时间，Unix时间戳(秒)
                { "request_content" , request_content },//请求参数内容，多条json格式如[{},{}]
                { "notify_url" , configDic["notify_url"] }//回调地址
            };
            // The sign is computed over these four fields before it is added, so it never covers
            // itself. checkSign does the same by removing sign from the response before
            // recomputing.
            string sign = getSign(data);//调用sign算法
            data.Add("sign", sign);//设置sign
            string postData = getPostData(data);
            string jsonContent = sendHttpRequest(url, postData);
            // The response is read as a string-to-string map only to check its signature. The raw
            // text is then returned so callers can deserialize it into TollResultDto.
            Dictionary<string, string> responseData = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonContent);
            if (!checkSign(responseData))
            {
                throw new Exception("签名验证失败");
            }
            return jsonContent;
        }
        /// <summary>
        /// sgin验证
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private static bool checkSign(Dictionary<string, string> response)
        {
            // Removes sign from the passed dictionary in place, then recomputes over the remaining
            // values in sorted key order with the nonce appended. The result is compared with the
            // received value using an exact, case-sensitive match. A response without a sign key
            // throws KeyNotFoundException here.
            string oriSgin = response["sign"];
            response.Remove("sign");
            return oriSgin.Equals(getSign(response));
        }
        /// <summary>
        /// 发送的请求参数的数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string getPostData(Dictionary<string, string> data)
        {
            // Joins the pairs as key=value with & between them, in dictionary enumeration order,
            // and inserts values as they are. For example, auth_code=A and timestamp=T give
            // auth_code=A&timestamp=T.
            StringBuilder builder = new StringBuilder();
            int index = 0;
            foreach (string key in data.Keys)
            {
                if (index > 0)
                {
                    builder.AppendFormat("&{0}={1}", key, data[key]);
                }
                else
                {
                    builder.AppendFormat("{0}={1}", key, data[key]);
                }
                index++;
            }
            return builder.ToString();
        }

        /// <summary>
        /// 拼接Url参数
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string getUrlParams(Dictionary<string, Object> parameters)
        {
            // Each value is converted with ToString and URL-encoded. Pairs whose key or encoded
            // value is empty are skipped. Every kept pair gets a trailing &, and the last one is
            // cut off, so auth=x plus limit=1000 gives auth=x&limit=1000.
            IEnumerator<KeyValuePair<string, object>> dem = parameters.GetEnumerator();
            StringBuilder sb = new StringBuilder("");
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = HttpUtility.UrlEncode(dem.Current.Value.ToString());
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    sb.Append(key).Append("=").Append(value).Append("&");
                }
            }
            return sb.ToString().Substring(0, sb.Length - 1);
        }
        /// <summary>
        /// 生成操作ID,注意长度限制
        /// </summary>
        /// <returns></returns>
        private static string generateOperateId()
        {
            // The N format gives 32 hex digits with no hyphens, which keeps the operation id
            // ASCII-only.
            return Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// 获取系统时间
        /// </summary>
        /// <returns></returns>
        private static string getTimestamp()
        {
            // Unix seconds are taken from tick counts: the epoch's ticks are subtracted from
            // DateTime.Now ticks and the difference is divided by 10,000,000 ticks per second.
            // Integer division drops the fraction, so 19,999,999 ticks past the epoch gives 1.
            long ts = DateTime.Now.Ticks;
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            long sec = (ts - dt.Ticks) / 10000000;
            return sec.ToString();
        }
        /// <summary>
        /// 获取签名
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string getSign(Dictionary<string, string> data)
        {
            //对data的key排序
            List<string> keys = new List<string>();
            // Keys are sorted with the default string comparer, and only the values are
            // concatenated, with no keys or separators. For example, {b:"2", a:"1"} with nonce N
            // hashes the text "12N".
            foreach (string key in data.Keys)
            {
                keys.Add(key);
            }
            keys.Sort();

            StringBuilder builder = new StringBuilder();
            foreach (string key in keys)
            {
                builder.Append(data[key]);
            }
            // Reading configDic["nonce"] means getSign depends on GetMeterConfig having run; the
            // digest comes from getMD5.
            return getMD5(builder.ToString() + configDic["nonce"]);
        }
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        public static string getMD5(string txt)
        {
            using (MD5 mi = MD5.Create())
            {
                //开始加密
                byte[] buffer = Encoding.ASCII.GetBytes(txt);
                byte[] newBuffer = mi.ComputeHash(buffer);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < newBuffer.Length; i++)
                {
                    // Each of the 16 digest bytes becomes two lowercase hex digits, giving a
                    // 32-character string.
                    sb.Append(newBuffer[i].ToString("x2"));
                }
                string res = sb.ToString();
                return res;
            }
        }

        /// <summary>
        /// 日志中隐藏授权码
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static string hideAuthCode(string text)
        {
            string authCode;
            // Returns the text unchanged when there is nothing to mask, including before
            // configuration has loaded. Otherwise both the raw auth code and its URL-encoded form
            // become ***, because getUrlParams encodes values while the POST body carries them as
            // they are.
            if (string.IsNullOrEmpty(text) || configDic == null || !configDic.TryGetValue("auth_code", out authCode) || string.IsNullOrEmpty(authCode))
            {
                return text;
            }
            return text.Replace(authCode, "***").Replace(HttpUtility.UrlEncode(authCode), "***");
        }

        /// <summary>
        /// 发送http请求，POST
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        private static string sendHttpRequest(string url, string postData)
        {
            // The body is passed through hideAuthCode before logging because it carries auth_code.
            LogHelper.Write("MeterLog", string.Format("请求地址：{0}；发送参数：{1}", url, hideAuthCode(postData)));
            WebRequest request = WebRequest.Create(url);
            request.Method = "POST";
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(postData);
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be the UTF-8 byte count, not the character count, or the server
            // would read a truncated or padded body.
            request.ContentLength = bs.Length;
            Stream reqStream = request.GetRequestStream();
            reqStream.Write(bs, 0, bs.Length);
            reqStream.Close();
            // GetResponse throws WebException on transport errors and error status codes. The
            // exception passes through requestAsync and Recharge to the catch block of the public
            // method that started the call.
            WebResponse response = request.GetResponse();
            Stream resStream = response.GetResponseStream();
            StreamReader sr = new StreamReader(resStream);
            string str = sr.ReadToEnd();

            LogHelper.Write("MeterLog", "接口返回:" + str);

            sr.Close();
            resStream.Close();
            response.Close();

            return str;
        }

        /// <summary>
        /// Same read sequence as sendHttpRequest but with no body and no logging; GetDataInfo logs
        /// the query and the result itself.
        /// </summary>
        private static string httpGet(string url)
        {
            WebRequest request = WebRequest.Create(url);
            request.Method = "GET";
            WebResponse response = request.GetResponse();
            Stream resStream = response.GetResponseStream();
            StreamReader sr = new StreamReader(resStream);
            string str = sr.ReadToEnd();
            sr.Close();
            resStream.Close();
            response.Close();
            return str;
        }

        /// <summary>
        /// 读表数据
        /// </summary>
        public void GetData(ObjectContext context)
        {
            // Context is set first because GetStartTime, GetDataInfo and the saves below all use
            // it.
            Context = context;
            //读取配置信息
            GetMeterConfig();

            // The window starts at the newest stored reading. When that is more than two days
            // before now, only today is requested: a last reading 50 hours ago gives TotalDays of
            // about 2.08, so the start becomes today's midnight.
            string startTime = GetStartTime(Context);
            string endTime = GetEndTime();
            TimeSpan timeSpan = DateTime.Parse(endTime) - DateTime.Parse(startTime); //获取时间差的天数
            //都需要转换成时间来作判断，因为只能拉取两天之间的数据
            //如果间隔时间超过两天，按当天的数据处理
            if (timeSpan.TotalDays > 2)
            {
                startTime = DateTime.Now.ToString("yyyy-MM-dd 00:00:00");
            }

            // Only offset 0 is fetched here, and its total decides how many more pages follow.
            // Paging runs only when this first page reports status 1.
            var dataResult = GetDataInfo(0, startTime, endTime);
            // Saving and clearing after each page stops tracked objects from piling up across
            // pages. This also stores the last batch of fewer than 50 that GetDataInfo left
            // unsaved.
            context.SaveChanges();
            context.Clear();
            //如果拉取成功则进行分页数据获取
            if (dataResult != null && dataResult.status == 1)
            {
                //每次拉取1000条
                int totalPage = 0;
                int rowCount = 1000;
                int dataCount = 0;
                //获取数据总数
                int.TryParse(dataResult.total, out dataCount);
                // Ceiling division: a total of 2500 gives 2 full pages plus 1, so totalPage is 3.
                // A total that fails to parse stays 0 and no extra pages are read.
                if (dataCount % rowCount == 0)
                {
                    totalPage = dataCount / rowCount;
                }
                else
                {
                    totalPage = dataCount / rowCount + 1;
                }

                //总页数-1 因为第一页数据已经拉取完了
                for (int i = 1; i < totalPage; i++)
                {
                    // Page i starts at offset i × 1000, so with totalPage 3 the loop fetches
                    // offsets 1000 and 2000. The limit sent by GetDataInfo must equal rowCount for
                    // pages to line up without gaps or overlap.
                    GetDataInfo(i * rowCount, startTime, endTime);
                    Context.SaveChanges();
                    Context.Clear();
                }
            }
        }

        /// <summary>
        /// 获取接口返回的数据
        /// </summary>
        /// <param name="offset">偏移数量</param>
        /// <param name="start">拉取开始时间</param>
        /// <param name="end">拉取结束时间</param>
        public DataResultDto GetDataInfo(int offset, string start, string end)
        {
            // Any exception here, such as missing configuration, an HTTP failure or bad JSON, is
            // logged and replaced by a new DataResultDto, so GetData never sees an exception from
            // this method.
            try
            {
                GetMeterConfig();
                //查询主列表数据
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("auth", configDic["auth_code"]);//认证码
                parameters.Add("type", "json");//返回的数据格式，如果不填默认返回格式为 html ，可填 json/html
                parameters.Add("functionids", "3,22,42");//功能代码 水量3、余量22、水量/余量42，count-透支数
                parameters.Add("start_time", start);//开始时间
                parameters.Add("end_time", end);//结束时间
                parameters.Add("offset", offset);//偏移量，正数 可选项
                // Must stay equal to rowCount in GetData, which computes offsets assuming 1000
                // items per page.
                parameters.Add("limit", 1000);//查询的数据量，默认查询所有数据根据时间段 可选项

                LogHelper.Write("MeterLog", "MeterBalance", "开始和结束时间:" + start + ";" + end);
                string urlParams = getUrlParams(parameters);
                LogHelper.Write("MeterLog", "MeterBalance", "查询历史数据请求参数:" + hideAuthCode(urlParams));
                // The query string is appended after a literal ?, so dataUrl must not already
                // contain a query.
                string dataResult = httpGet(configDic["dataUrl"] + "?" + urlParams);
                LogHelper.Write("MeterLog", "MeterBalance", "查询历史数据返回结果" + dataResult);
                DataResultDto dataResultObj = JsonConvert.DeserializeObject<DataResultDto>(dataResult);
                if (dataResultObj.status == 1)
                {
                    EntityObjectFactory dataMeterFac = EntityObjectFactory.GetInstance(Context, EntityList.Meter_Data);
                    EntityObjectFactory houseMeterFac = EntityObjectFactory.GetInstance(Context, EntityList.R_HouseMeter);
                    List<string> notFoundDatas = new List<string>();
                    decimal num = 0;
                    int saveCnt = 0;
                    foreach (var itemData in dataResultObj.data)
                    {
                        // The record's MeterAddress is matched to the returned cid, and MeterNo to
                        // the returned address. This is the same pairing MeterReCharge uses when
                        // it sends commands.
                        EntityObject eoHouseMeter = houseMeterFac.FindFirst("MeterAddress={0} and MeterNo={1}", itemData.cid, itemData.address);
                        if (eoHouseMeter != null)
                        {
                            // Only the first Meter_Data row found for this house meter is reused
                            // and overwritten. A new row is created only when none exists.
                            EntityObject eoDataMeter = dataMeterFac.FindFirst("HouseMeterID={0}", eoHouseMeter.PrimaryKeyValue);
                            if (eoDataMeter == null)
                            {
                                eoDataMeter = dataMeterFac.CreateObject();
                            }
                            else if (((DateTime)eoDataMeter.GetProperty("PreparerDate")).Date != DateTime.Now.Date)
                            {
                                //如果是第一次抄表返回数据初始化为空，方便记录接口返回
                                eoDataMeter.SetProperty("ReturnData", "");
                            }
                            // ReturnData was cleared above when the stored PreparerDate fell on an
                            // earlier day. Stamping PreparerDate only after that check is what
                            // lets the check see the old day; reversing the order would make every
                            // row look current.
                            eoDataMeter.SetProperty("PreparerDate", Toolkit.GetServerTime(Context));
                            eoDataMeter.SetProperty("HouseMeterID", eoHouseMeter.PrimaryKeyValue);
                            // OrganizationID falls back to 0 when the meter has no related house.
                            eoDataMeter.SetProperty("OrganizationID", eoHouseMeter.GetRelatedObject("HouseID") == null ? 0 : eoHouseMeter.GetRelatedObject("HouseID").GetProperty("OrganizationID"));

                            // TryParse sets num to 0 on failure, including when data is empty and
                            // FirstOrDefault gives null. In that case fid 3 or 22 writes 0.
                            decimal.TryParse(itemData.data.FirstOrDefault(), out num);
                            // fid 3 sets UseValue, 22 sets Balance, and 42 carries both in one
                            // pipe-separated value. For 12.5|x|80, UseValue gets the text 12.5 and
                            // Balance gets 80, and the middle part is ignored. Any other fid only
                            // updates the time fields and ReturnData.
                            if (itemData.fid == "3")
                            {
                                eoDataMeter.SetProperty("UseValue", num);
                            }
                            else if (itemData.fid == "22")
                            {
                                eoDataMeter.SetProperty("Balance", num);
                            }
                            else if (itemData.fid == "42")
                            {
                                // Both fields are written only when exactly three parts are
                                // present; any other count leaves UseValue and Balance as they
                                // were.
                                var strArray = itemData.data.FirstOrDefault().Split('|');
                                if (strArray != null && strArray.Length == 3)
                                {
                                    eoDataMeter.SetProperty("UseValue", strArray[0]);
                                    eoDataMeter.SetProperty("Balance", strArray[2]);
                                }
                            }
                            // GetTime keeps its old value when add_time is empty. GetStartTime
                            // reads the newest GetTime to choose where the next pull starts.
                            if (!string.IsNullOrEmpty(itemData.add_time))
                            {
                                eoDataMeter.SetProperty("GetTime", itemData.add_time);
                            }
                            // Each item is appended as its JSON plus a semicolon, so one row can
                            // collect several items from the same day, such as separate fid 3 and
                            // fid 22 entries for one meter.
                            eoDataMeter.SetProperty("ReturnData", $"{eoDataMeter.GetProperty("ReturnData").ToString()}{ JsonConvert.SerializeObject(itemData)};");
                        }
                        else
                        {
                            // Each unmatched collector and meter pair is listed once, compared by
                            // its exact text, and all of them are logged together after the loop.
                            if (!notFoundDatas.Contains($"采集器id:{itemData.cid},表号:{itemData.address};"))
                            {
                                notFoundDatas.Add($"采集器id:{itemData.cid},表号:{itemData.address};");
                            }
                        }
                        // Matched and unmatched items both count toward the batch of 50. Whatever
                        // remains below 50 when the loop ends is saved by GetData after this
                        // returns.
                        saveCnt++;
                        if (saveCnt >= 50)
                        {
                            Context.SaveChanges();
                            Context.Clear();
                            saveCnt = 0;
                        }
                    }
                    if (notFoundDatas.Count > 0)
                    {
                        LogHelper.Write("MeterLog", "MeterBalance", $"{JsonConvert.SerializeObject(notFoundDatas)}未找到对应的房间仪表配置信息");
                    }
                }
                // Returned even when status is not 1, so GetData can read status and total itself.
                return dataResultObj;
            }
            catch (Exception exp)
            {
                LogHelper.Write("MeterLog", "MeterBalance", exp.Message + exp.StackTrace);
                return new DataResultDto();
            }
        }

        /// <summary>
        /// 充值接口
        /// </summary>
        /// <param name="houseMeterID">房间仪表ID</param>
        /// <param name="money">充值金额</param>
        /// <param name="settleType"></param>
        /// <param name="desc"></param>
        /// <param name="clientCode">客户编码</param>
        /// <param name="transNo">交易流水号</param>
        /// <returns></returns>
        public string MeterReCharge(int houseMeterID, decimal money, int settleType, string desc, string clientCode, string transNo)
        {
            LogHelper.Write("MeterLog", $"充值参数(MeterReCharge):houseMeterID:{houseMeterID},money:{money},settleType:{settleType},desc:{desc},clientCode:{clientCode}");
            string returnMessage;
            // isSaved tells finally whether to commit or roll back the transaction opened below.
            // It turns true only after CreateTollBill returns without throwing.
            bool isSaved = false;
            SqlDataStore sqlds = null;
            try
            {
                //如果交易流水号不为空，先判断该流水号是否销账请求过
                if (!string.IsNullOrEmpty(transNo))
                {
                    //判断是否已经销账过了
                    EntityObjectFactory paymentFac = EntityObjectFactory.GetInstance(Context, EntityList.CG_Payment);
                    // An existing payment with this PayNo means the transaction number was already
                    // used, so the call returns before any meter command. CreateTollBill writes
                    // PayNo = transNo on success, which is what makes a repeat detectable.
                    if (paymentFac.FindFirst("PayNo={0}", transNo) != null)
                    {
                        returnMessage = "该笔销账请求已销账，不能重复请求";
                        return returnMessage;
                    }
                    
                    //开启事务
                    sqlds = (SqlDataStore)Context.DataStore;
                    // The explicit transaction is opened only when transNo is given. Without it,
                    // sqlds stays null and finally does nothing, so CreateTollBill's save stands
                    // on its own.
                    sqlds.DbStore.BeginTransaction();

                    EntityObjectFactory customerFac = EntityObjectFactory.GetInstance(Context, EntityList.R_Customer);
                    // These flags are set on the customer factory before GetCustomerID and
                    // CreateTollBill read customers inside the open transaction.
                    customerFac.IsUpdLock = true;//客户表添加更新锁
                    customerFac.IsGetNoDataAccess = true;
                }

                // Configuration is loaded after the duplicate check. If it is missing, the throw
                // lands in the catch below, and finally rolls back any open transaction.
                GetMeterConfig();
                ServiceResultDto serviceResult = new ServiceResultDto();
                //获取仪表
                EntityObject eoHouseMeter = EntityObjectFactory.GetInstance(Context, EntityList.R_HouseMeter).FindObject(houseMeterID);
                if (eoHouseMeter != null)
                {
                    string address = eoHouseMeter.GetProperty("MeterAddress").ToString();
                    string no = eoHouseMeter.GetProperty("MeterNo").ToString();
                    // Both the collector id and the meter number are needed for the command. A
                    // blank one returns before any request, and finally rolls back because isSaved
                    // is still false.
                    if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(no))
                    {
                        returnMessage = $"充值失败:房间仪表id为{houseMeterID}的采集器id或表号为空";
                        return returnMessage;
                    }
                    int meterType = GetMeterType(eoHouseMeter);
                    // The same id goes to the meter service and, through CreateTollBill, onto the
                    // recharge record, which links the two.
                    string operationID = generateOperateId();
                    var result = Recharge(meterType, address, no, money, operationID);
                    // Success needs three checks to pass: SUCCESS on the outer response, a
                    // non-empty list parsed from response_content, and a first item whose status
                    // does not contain FAIL. Only the first item is looked at, since one command
                    // is sent.
                    if (result != null && result.status == "SUCCESS")
                    {
                        result.returndata = JsonConvert.DeserializeObject<List<TollDataItem>>(result.response_content);
                        if (result.returndata != null && result.returndata.Count > 0)
                        {
                            var returndata = result.returndata[0];
                            if (returndata.status.Contains("FAIL"))
                            {
                                serviceResult.Message = Unicode2String(returndata.error_msg);
                                LogHelper.Write("MeterLog", serviceResult.Message);
                                serviceResult.IsSuccess = false;
                                returnMessage = serviceResult.Message;
                                return returnMessage;
                            }

                            // The house relation is assumed here. Customer lookup and bill
                            // creation throw on failure, and the catch below then reports failure
                            // and rolls back the transaction.
                            int houseID = (int)eoHouseMeter.GetRelatedObject("HouseID").PrimaryKeyValue;
                            //获取客户
                            int customerID = GetCustomerID(houseID, clientCode);

                            //生成收费单
                            CreateTollBill(1, eoHouseMeter, money, customerID, settleType, desc, JsonConvert.SerializeObject(result), operationID, transNo);
                            // CreateTollBill rethrows its save failure after RejectChanges, so
                            // isSaved is set only when the records were stored.
                            isSaved = true;
                            returnMessage = "充值成功";
                            return returnMessage;
                        }

                    }
                    // Reached when the outer status is not SUCCESS or the parsed list is empty.
                    // The whole result object is serialized into the message.
                    returnMessage = "充值失败:" + JsonConvert.SerializeObject(result);
                    return returnMessage;
                }
                else
                {
                    string msg = $"充值失败:未找到id为【{houseMeterID}】的房间仪表";
                    LogHelper.Write("MeterLog", msg);
                    returnMessage = msg;
                    return returnMessage;
                }
            }
            catch (Exception exp)
            {
                // Exceptions become a failure string that includes the message and stack trace,
                // instead of being rethrown.
                LogHelper.Write("MeterLog", "充值失败:" + exp.Message + exp.StackTrace);
                isSaved = false;
                returnMessage = "充值失败:" + exp.Message + exp.StackTrace;
                return returnMessage;
            }
            finally
            {
                // Runs after every return in the try and catch blocks, so each early return, such
                // as the blank-address or FAIL path, rolls back whenever a transaction was opened.
                if (sqlds != null)
                {
                    if (isSaved)
                    {
                        sqlds.DbStore.Commit();
                    }
                    else
                    {
                        sqlds.DbStore.Rollback();
                    }
                }
            }
        }

        /// <summary>
        /// cid and address go into the body under those names; MeterReCharge and Reset pass
        /// MeterAddress as cid and MeterNo as address. The body is a one-element JSON array, and
        /// type 1 posts to baseUrl plus /water_security/recharge.
        /// </summary>
        public TollResultDto Recharge(int meterType, string cid, string address, decimal money, string operationID)
        {
            GetMeterConfig();
            //调用接口地址 /water_security/recharge
            string url = configDic["baseUrl"] + GetMeterUrl(meterType, 3);

            //构造body json数据
            List<Dictionary<string, object>> rootParas = new List<Dictionary<string, object>>();
            Dictionary<string, object> rootPara = new Dictionary<string, object>();
            Dictionary<string, object> pms = new Dictionary<string, object>();
            // The decimal amount is serialized as a JSON number inside params.
            pms.Add("money", money);
            rootPara.Add("opr_id", operationID);//操作ID，长度不同请注意／最大长度限制
            rootPara.Add("time_out", 0);//超时时间（0－120s），非必选，默认为0时等待接口响应
            rootPara.Add("must_online", true);//强制发送（采集器不在线时是否强制下发该指令），非必选，默认为false
            rootPara.Add("retry_times", 1);//下发重试次数（默认为1）
            rootPara.Add("cid", cid);//采集器Id
            rootPara.Add("address", address);//仪表号
            rootPara.Add("params", pms);
            rootParas.Add(rootPara);

            string json = JsonConvert.SerializeObject(rootParas);
            // A failed signature check or HTTP error throws from requestAsync and is not caught
            // here, so it reaches the caller's catch block.
            string jsonResult = requestAsync(url, json);

            LogHelper.Write("MeterLog", "充值接口返回结果" + jsonResult);
            // response_content is left as text; callers parse it into returndata themselves.
            TollResultDto result = JsonConvert.DeserializeObject<TollResultDto>(jsonResult);
            return result;
        }

        /// <summary>
        /// 退款接口 仪表清零成功后记录退款
        /// </summary>
        /// <returns></returns>
        public string MeterRefund(int CashJnlID, int houseMeterID, decimal money, int settleType, string desc, string clientCode = "")
        {
            // Sends a reset command and, on success, stores a negative recharge record. Unlike
            // MeterReCharge, it creates no toll bill or cash journal and opens no explicit
            // transaction.
            LogHelper.Write("MeterLog", $"退款参数(MeterRefund):houseMeterID:{houseMeterID},money:{money},settleType:{settleType},desc:{desc},clientCode:{clientCode}");
            try
            {
                GetMeterConfig();

                //获取仪表
                EntityObject eoHouseMeter = EntityObjectFactory.GetInstance(Context, EntityList.R_HouseMeter).FindObject(houseMeterID);
                if (eoHouseMeter != null)
                {
                    string address = eoHouseMeter.GetProperty("MeterAddress").ToString();
                    string no = eoHouseMeter.GetProperty("MeterNo").ToString();
                    if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(no))
                    {
                        return $"退款失败:房间仪表id为{houseMeterID}的采集器id或表号为空";
                    }
                    int meterType = GetMeterType(eoHouseMeter);

                    // operateType 1 selects the reset path; an electricity meter, for example,
                    // posts to baseUrl plus /ele_security/reset.
                    string url = configDic["baseUrl"] + GetMeterUrl(meterType, 1);

                    //构造body json数据
                    List<Dictionary<string, object>> rootParas = new List<Dictionary<string, object>>();
                    Dictionary<string, object> rootPara = new Dictionary<string, object>();
                    string operationID = generateOperateId();
                    rootPara.Add("opr_id", operationID);//操作ID，长度不同请注意／最大长度限制
                    rootPara.Add("time_out", 0);//超时时间（0－120s），非必选，默认为0时等待接口响应
                    rootPara.Add("must_online", true);//强制发送（采集器不在线时是否强制下发该指令），非必选，默认为false
                    rootPara.Add("retry_times", 1);//下发重试次数（默认为1）
                    rootPara.Add("cid", address);//采集器Id
                    rootPara.Add("address", no);//仪表号
                    // A reset sends no params object, unlike recharge and account opening.
                    rootParas.Add(rootPara);

                    string json = JsonConvert.SerializeObject(rootParas);
                    string jsonResult = requestAsync(url, json);
                    LogHelper.Write("MeterLog", "仪表清零返回结果" + jsonResult);
                    //清零返回成功之后再执行收费单的保存
                    TollResultDto result = JsonConvert.DeserializeObject<TollResultDto>(jsonResult);
                    // Only the outer status is tested before the refund record is written;
                    // response_content is kept whole in ReturnData.
                    if (result != null && result.status == "SUCCESS")
                    {
                        EntityObject eoReCharge = EntityObjectFactory.GetInstance(Context, EntityList.R_HouseMeterReCharge).CreateObject();
                        eoReCharge.SetProperty("PreparerID", Context.UserID);
                        eoReCharge.SetProperty("PreparerDate", DateTime.Now);
                        eoReCharge.SetProperty("HouseID", eoHouseMeter.GetRelatedObject("HouseID")?.PrimaryKeyValue);
                        eoReCharge.SetProperty("MeterTypeID", eoHouseMeter.GetProperty("MeterTypeID"));
                        eoReCharge.SetProperty("HouseMeterID", eoHouseMeter.PrimaryKeyValue);
                        // money 30 is stored as -30. OperationType 2 is used here, while
                        // CreateTollBill writes 1 or 3.
                        eoReCharge.SetProperty("ReChargeMoney", 0 - money);//退款则是负数
                        eoReCharge.SetProperty("ReChargeDate", DateTime.Now);
                        eoReCharge.SetProperty("CashJnlID", CashJnlID);
                        eoReCharge.SetProperty("ReturnData", jsonResult);
                        eoReCharge.SetProperty("Description", desc);
                        eoReCharge.SetProperty("OperationID", operationID);
                        eoReCharge.SetProperty("OperationType", 2);
                        // This SaveChanges stores only the new recharge record. A failure is
                        // caught below and returned as a failure string.
                        Context.SaveChanges();
                        return "退款成功";
                    }
                    return $"退款失败:{jsonResult}";
                }
                else
                {
                    string msg = $"退款失败:未找到id为【{houseMeterID}】的房间仪表";
                    LogHelper.Write("MeterLog", msg);
                    return msg;
                }
            }
            catch (Exception exp)
            {
                LogHelper.Write("MeterLog", "退款失败:" + exp.Message + exp.StackTrace);
                return "退款失败:" + exp.Message + exp.StackTrace;
            }
        }

        /// <summary>
        /// 退款处理：水表按退款后的剩余余额充值，电表重新开户
        /// </summary>
        /// <param name="houseMeterID"></param>
        /// <param name="money"></param>
        /// <returns></returns>
        public string Reset(int houseMeterID, decimal money)
        {
            // Water meters are recharged with the balance left after the refund, computed by
            // GetAmount. Electricity meters are opened again with the refund money itself. Any
            // other meter type sends nothing and still returns the success text.
            LogHelper.Write("MeterLog", $"进行充值/开户(Reset):houseMeterID:{houseMeterID},money:{money}");
            try
            {
                GetMeterConfig();
                //获取仪表
                EntityObject eoHouseMeter = EntityObjectFactory.GetInstance(Context, EntityList.R_HouseMeter).FindObject(houseMeterID);
                if (eoHouseMeter != null)
                {
                    string address = eoHouseMeter.GetProperty("MeterAddress").ToString();
                    string no = eoHouseMeter.GetProperty("MeterNo").ToString();
                    if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(no))
                    {
                        return $"退款失败:房间仪表id为{houseMeterID}的采集器id或表号为空";
                    }
                    int meterType = GetMeterType(eoHouseMeter);

                    // url starts as the base address and gets the open-account path only in the
                    // electricity branch; the water branch builds its own URL inside Recharge.
                    string url = configDic["baseUrl"];
                    string operationID = generateOperateId();//不支持中文
                    string result = string.Empty;
                    //先充值/开户

                    //充值

                    if (meterType == 1)
                    {
                        // operationID is unique per call. A successful water recharge that has
                        // no returndata still falls through to "退款成功".
                        var rechargeReuslt = Recharge(meterType, address, no, GetAmount(eoHouseMeter, money), operationID);
                        // The recharge sends GetAmount's result. With a stored balance of 100 and
                        // a refund of 30, the meter is recharged with 70. A refund above the
                        // balance throws in GetAmount and is reported by the catch below, before
                        // any request is sent.
                        if (rechargeReuslt != null && rechargeReuslt.status == "SUCCESS")
                        {
                            rechargeReuslt.returndata = JsonConvert.DeserializeObject<List<TollDataItem>>(rechargeReuslt.response_content);
                            if (rechargeReuslt.returndata != null && rechargeReuslt.returndata.Count > 0)
                            {
                                var returndata = rechargeReuslt.returndata[0];
                                if (returndata.status.Contains("FAIL"))
                                {
                                    result = Unicode2String(returndata.error_msg);
                                    LogHelper.Write("MeterLog", result);
                                    return $"退款失败:{result}";
                                }
                            }
                        }
                        else
                        {
                            return $"退款失败:{JsonConvert.SerializeObject(rechargeReuslt)}";
                        }
                    }

                    //开户
                    else if (meterType == 2)
                    {
                        // Account opening uses the same body shape as recharge, with a fresh
                        // operation id made inline and the refund amount passed in as money.
                        url += GetMeterUrl(meterType, 2);

                        //构造body json数据
                        List<Dictionary<string, object>> rootParas = new List<Dictionary<string, object>>();
                        Dictionary<string, object> rootPara = new Dictionary<string, object>();
                        Dictionary<string, object> pms = new Dictionary<string, object>();
                        pms.Add("money", money);
                        rootPara.Add("opr_id", generateOperateId());
                        rootPara.Add("time_out", 0);
                        rootPara.Add("must_online", true);
                        rootPara.Add("retry_times", 1);
                        rootPara.Add("cid", address);
                        rootPara.Add("address", no);
                        rootPara.Add("params", pms);
                        rootParas.Add(rootPara);
                        string json = JsonConvert.SerializeObject(rootParas);
                        string jsonResult = requestAsync(url, json);
                        LogHelper.Write("MeterLog", "电表开户返回结果" + jsonResult);
                        //开户成功之后再执行收费单的保存
                        TollResultDto rechargeReuslt = JsonConvert.DeserializeObject<TollResultDto>(jsonResult);
                        // Same three-step success test as the water branch: outer status, then a
                        // non-empty parsed list, then no FAIL in the first item's status.
                        if (rechargeReuslt != null && rechargeReuslt.status == "SUCCESS")
                        {
                            rechargeReuslt.returndata = JsonConvert.DeserializeObject<List<TollDataItem>>(rechargeReuslt.response_content);
                            if (rechargeReuslt.returndata != null && rechargeReuslt.returndata.Count > 0)
                            {
                                var returndata = rechargeReuslt.returndata[0];
                                if (returndata.status.Contains("FAIL"))
                                {
                                    result = Unicode2String(returndata.error_msg);
                                    LogHelper.Write("MeterLog", result);
                                    return $"退款失败:{result}";
                                }
                            }
                        }
                        else
                        {
                            // The object is interpolated directly, so the text comes from its
                            // ToString; a null result leaves only the prefix.
                            return $"退款失败:{rechargeReuslt}";
                        }
                    }

                    // Reached after water or electricity success, and also for meter type 0, which
                    // skips both branches.
                    return "退款成功";
                }
                else
                {
                    string msg = $"退款失败:未找到id为【{houseMeterID}】的房间仪表";
                    LogHelper.Write("MeterLog", msg);
                    return msg;
                }
            }
            catch (Exception exp)
            {
                LogHelper.Write("MeterLog", "退款失败:" + exp.Message + exp.StackTrace);
                return "退款失败:" + exp.Message + exp.StackTrace;
            }
        }

        public decimal GetAmount(EntityObject eoHouseMeter, decimal money)
        {
            decimal amount = 0, balance = 0; //amount:账户应扣减余额； balance:实时余额
            //获取实时余额
            //进行余额扣除
            EntityObject eoMeterData = EntityObjectFactory.GetInstance(Context, EntityList.Meter_Data).FindFirst("HouseMeterID={0}", eoHouseMeter.PrimaryKeyValue);
            // Balance comes from the first Meter_Data row for the meter, as written by
            // GetDataInfo. With no row it stays 0, so any positive refund throws.
            if (eoMeterData != null)
            {
                // The Balance property is unboxed directly as decimal.
                balance = (decimal)eoMeterData.GetProperty("Balance");
            }

            // For example, balance 50 with money 20 gives 30; money 60 gives -10 and throws, so a
            // refund can never leave a negative balance.
            amount = balance - money;
            if (amount < 0)
            {
                throw new Exception("退款金额不能超余额");
            }
            LogHelper.Write("MeterLog", "退款剩余余额:" + amount);
            return amount;
        }

        /// <summary>
        /// 生成收费单
        /// </summary>
        /// <param name="money"></param>
        /// <param name="type">1：充值 2：退款</param>
        public string CreateTollBill(int type, EntityObject eoHouseMeter, decimal money, int customerID, int settleType, string desc, string returnData, string operationID, string transNo = "")
        {
            // now is today at midnight and fills the calculation and income dates; year and month
            // choose the bill number sequence.
            DateTime now = DateTime.Today;
            int year = now.Year;
            int month = now.Month;
            int currencyID = Currency.GetStandardCurrencyID(Context);//本币Id
            // The description is built from optional caller text, then an optional transaction
            // number, then the operation type and meter number, with each earlier part ending in a
            // semicolon.
            desc = string.IsNullOrEmpty(desc) ? "" : desc + ";";
            //先充值成功再记录收费单
            if (!string.IsNullOrEmpty(transNo))
            {
                desc += $"交易流水号：{transNo};";
            }
            desc += $"水电表{(type == 1 ? "充值" : "退款")};房间仪表表号为【{eoHouseMeter.GetProperty("MeterNo").ToString()}】";

            int meterType = GetMeterType(eoHouseMeter);

            // The organization comes from the meter's house and must unbox as int. It selects the
            // accounting period, the tax rate and the settlement account.
            int orgID = (int)eoHouseMeter.GetRelatedObject("HouseID").GetProperty("OrganizationID");
            DateTime curPeriodBeginDate = BaseFunc.GetCurPeriodBeginDate(Context, orgID, "PMS");
            DateTime billDate = DateTime.Now.Date;
            // If today is outside the current period's month, the bill date moves to the first day
            // of that period's month. When the period's year is 1799, today's date is kept.
            if (billDate.Year != curPeriodBeginDate.Year || billDate.Month != curPeriodBeginDate.Month)
            {
                if (curPeriodBeginDate.Year != 1799)
                {
                    billDate = new DateTime(curPeriodBeginDate.Year, curPeriodBeginDate.Month, 1);
                }
            }
            var cashJnlDate = billDate;
            // cashJnlDate is passed by ref to the close-account check, which may change it. The
            // cash journal uses that result, while the toll bill keeps billDate.
            BaseFunc.CloseAccountCheck(Context, orgID, ref cashJnlDate, 0);
            // The toll item follows the meter type, so a meter that is neither water nor
            // electricity throws in GetTollItem before anything is staged.
            int tollItem = GetTollItem(meterType);
            //获取水电费的税率
            decimal taxrate = ShareCenter.Common.GetTollTaxRate(Context, orgID, tollItem);
            //计算税额
            decimal taxamount = BankTransferCompareData.GetTollTaxAmount(money, taxrate, 2);
            //生成收费单
            EntityObject eoMeterToll = EntityObjectFactory.GetInstance(Context, EntityList.TOLL_METERTOLL).CreateObject();
            eoMeterToll.SetProperty("PreparerID", Context.UserID);
            eoMeterToll.SetProperty("PreparerDate", Toolkit.GetServerTime(Context));
            // Bill numbers come from GetAutoBillNo, which reads through a separate context rather
            // than this one.
            eoMeterToll.SetProperty("BillNO", GetAutoBillNo(Context, eoMeterToll.EntityMap.EntityID, year, month));
            eoMeterToll.SetProperty("HouseID", eoHouseMeter.GetRelatedObject("HouseID")?.PrimaryKeyValue);
            eoMeterToll.SetProperty("MeterID", eoHouseMeter.PrimaryKeyValue);
            eoMeterToll.SetProperty("TollItemID", tollItem);
            eoMeterToll.SetProperty("ShouldTollDate", billDate);
            eoMeterToll.SetProperty("CalcStartDate", now);
            eoMeterToll.SetProperty("CalcEndDate", now);
            eoMeterToll.SetProperty("Amount", money);
            eoMeterToll.SetProperty("Description", desc);

            // An approval record with isCheck true is created and its key put on the toll bill
            // through CheckID. The cash journal gets its own second approval record further down.
            EntityObject eoCheck = EntityObjectFactory.GetInstance(Context, EntityList.CG_BillCheck).CreateObject();
            eoCheck.SetProperty("sysUserID", Context.UserID);
            eoCheck.SetProperty("CheckDate", DateTime.Now);
            eoCheck.SetProperty("isCheck", true);//自动审批
            eoMeterToll.SetProperty("CheckID", eoCheck.PrimaryKeyValue);
            eoMeterToll.SetProperty("TakeLateFee", 0);//滞纳金
            eoMeterToll.SetProperty("CurrencyID", currencyID);
            eoMeterToll.SetProperty("ExchangeRate", Currency.GetCurrencyExchangeRate(Context, currencyID, year, month, true));
            eoMeterToll.SetProperty("CustomerID", customerID);
            eoMeterToll.SetProperty("FeeDataSourceID", 1);
            eoMeterToll.SetProperty("TaxRate", taxrate);
            eoMeterToll.SetProperty("TaxAmount", taxamount);
            eoMeterToll.SetProperty("ActualAmount", money);


            // The cash journal receives the same amount under the caller's settlement type. Its
            // exchange rate is fixed at 1, while the toll bill uses the rate looked up for the
            // year and month.
            EntityObject eoCashJnl = EntityObjectFactory.GetInstance(Context, EntityList.CG_CashJournal).CreateObject();
            eoCashJnl.SetProperty("PreparerID", Context.UserID);
            eoCashJnl.SetProperty("PreparerDate", Toolkit.GetServerTime(Context));
            eoCashJnl.SetProperty("BillNO",
              GetAutoBillNo(Context, eoCashJnl.EntityMap.EntityID, year, month));
            eoCashJnl.SetProperty("CustomerID", customerID);
            eoCashJnl.SetProperty("SettleTypeID", settleType);
            eoCashJnl.SetProperty("CurrencyID", currencyID);
            eoCashJnl.SetProperty("ExchangeRate", 1);
            eoCashJnl.SetProperty("Amount", money);
            eoCashJnl.SetProperty("Description", desc);

            eoCheck = EntityObjectFactory.GetInstance(Context, EntityList.CG_BillCheck).CreateObject();
            eoCheck.SetProperty("sysUserID", Context.UserID);
            eoCheck.SetProperty("CheckDate", DateTime.Now);
            eoCheck.SetProperty("isCheck", true);//自动审批
            eoCashJnl.SetProperty("CheckID", eoCheck.PrimaryKeyValue);
            eoCashJnl.SetProperty("Date", cashJnlDate);
            eoCashJnl.SetProperty("ReceDate", now);
            // Settlement is taken from the nearest organization up the parent chain that has a
            // default account; 0 is stored when none is found.
            eoCashJnl.SetProperty("SettleAccountID", GetSettleAccountID(orgID));
            eoCashJnl.SetProperty("TaxAmount", taxamount);

            // A single journal line ties the received amount to the toll bill.
            EntityObject eoCashJnlLine = EntityObjectFactory.GetInstance(Context, EntityList.CG_CashJournalLine).CreateObject();
            eoCashJnlLine.SetProperty("CashJnlID", eoCashJnl.PrimaryKeyValue);
            eoCashJnlLine.SetProperty("Amount", money);
            eoCashJnlLine.SetProperty("IncomeDate", now);
            eoCashJnlLine.SetProperty("MeterTollID", eoMeterToll.PrimaryKeyValue);
            eoCashJnlLine.SetProperty("TaxAmount", taxamount);//税额

            EntityObject eoMeterRecharge = EntityObjectFactory.GetInstance(Context, EntityList.R_HouseMeterReCharge).CreateObject();
            eoMeterRecharge.SetProperty("PreparerID", Context.UserID);
            eoMeterRecharge.SetProperty("PreparerDate", DateTime.Now);
            eoMeterRecharge.SetProperty("HouseID", eoHouseMeter.GetRelatedObject("HouseID")?.PrimaryKeyValue);
            eoMeterRecharge.SetProperty("MeterTypeID", eoHouseMeter.GetProperty("MeterTypeID"));
            eoMeterRecharge.SetProperty("HouseMeterID", eoHouseMeter.PrimaryKeyValue);
            eoMeterRecharge.SetProperty("ReChargeMoney", money);
            eoMeterRecharge.SetProperty("ReChargeDate", DateTime.Now);
            eoMeterRecharge.SetProperty("CashJnlID", eoCashJnl.PrimaryKeyValue);
            eoMeterRecharge.SetProperty("MeterTollID", eoMeterToll.PrimaryKeyValue);
            eoMeterRecharge.SetProperty("ReturnData", returnData);
            // msg reads back the generated numbers of both bills. It is used in the recharge
            // description, written to the log, and returned.
            string msg = $"现金收款单{eoCashJnl.GetProperty("BillNo").ToString()},抄表费用单{eoMeterToll.GetProperty("BillNo").ToString()}";
            eoMeterRecharge.SetProperty("Description", desc + msg);
            eoMeterRecharge.SetProperty("OperationID", operationID);
            // A positive amount gives type 1, and zero or a negative amount gives type 3.
            eoMeterRecharge.SetProperty("OperationType", money > 0 ? 1 : 3);


            //创建回执流水记录
            if (!string.IsNullOrEmpty(transNo))
            {
                // The payment record is what MeterReCharge looks up by PayNo to reject a repeated
                // transaction number. Its BillNo is the toll bill number prefixed with M_.
                EntityObject eoPayment = EntityObjectFactory.GetInstance(Context, EntityList.CG_Payment).CreateObject();
                var customer = EntityObjectFactory.GetInstance(Context, EntityList.R_Customer).FindObject(customerID);
                eoPayment.SetProperty("Date", DateTime.Now);
                eoPayment.SetProperty("PayNo", transNo);
                eoPayment.SetProperty("TransNo", transNo);
                eoPayment.SetProperty("BillNo", $"M_{eoMeterToll.GetProperty("BillNo")}");
                eoPayment.SetProperty("MeterTollID", eoMeterToll.PrimaryKeyValue);
                eoPayment.SetProperty("Amount", money);
                eoPayment.SetProperty("Customer", customer == null ? "" : customer.GetProperty("Name"));
                eoPayment.SetProperty("CustomerID", customer == null ? 0 : customer.PrimaryKeyValue);
                eoPayment.SetProperty("CancelDate", Toolkit.GetDateTimeDefaultValue());
                eoPayment.SetProperty("isCancel", true);
                eoPayment.SetProperty("CashJnlID", eoCashJnl.PrimaryKeyValue);
                // The system profile for the customer's organization decides whether the cash
                // journal carries the transaction number. A value of 1 stores an empty string;
                // anything else stores transNo.
                object value = SystemProfile.GetSystemProfileValueByID(Context, (int)Globals.SystemProfileConstants.Tolls_PaymentTransNoAutoFill, (int)customer.GetProperty("OrganizationID"));
                if (value != null && value.ToString() == "1")
                {
                    eoCashJnl.SetProperty("TransNo", "");
                }
                else
                {
                    //将流水号保存在销账单和现金收款单中
                    eoCashJnl.SetProperty("TransNo", transNo);
                }
            }

            // Every staged object is saved in one SaveChanges. On failure, RejectChanges discards
            // them and the rethrow lets the caller roll back its transaction.
            try
            {
                LogHelper.Write("MeterLog",msg);
                Context.SaveChanges();
            }
            catch (Exception exp)
            {
                LogHelper.Write("MeterLog", "生成相关费用单失败:" + exp.Message + exp.StackTrace);
                Context.RejectChanges();
                throw;
            }
            // MeterReCharge does not use this return value and reports its own success text.
            return msg;
        }

        /// <summary>
        ///生成自动编码账单编码
        /// </summary>
        public string GetAutoBillNo(ObjectContext context, int EntityID, int Year, int Period)
        {
            int number = 1;
            bool reBuild = false;
            // A new context on the same connection string, with the global cache disabled, is used
            // to read the current number. The number and reBuild outputs are not used; only the
            // bill number text is returned.
            ObjectContext temp = new ObjectContext(new SqlDataStore())
            {
                ConnectionString = context.ConnectionString,
                ForbidGlobalCache = true
            };
            string returnValue = BillWithAutoNO.GetCurrentBillNo(temp, EntityID, Year, Period, ref number, out reBuild);
            return returnValue;
        }

        /// <summary>
        /// 根据房屋查找客户
        /// </summary>
        public int GetCustomerIDByHouseID(int HouseID)
        {
            // Takes the first record for the house in the entity with id 796 and returns the first
            // positive id in the order resident, lessee, owner. For example, resident 0, lessee
            // 15, owner 9 returns 15. No record, or all ids 0, returns 0, which GetCustomerID
            // turns into an exception.
            EntityObject eoTemp = EntityObjectFactory.GetInstance(Context, 796).FindFirst("HouseID = {0}", HouseID);

            if (eoTemp != null)
            {
                //优先查找居住户
                if ((int)eoTemp.GetProperty("ResidentID") > 0)
                    return (int)eoTemp.GetProperty("ResidentID");
                //其次租客
                else if ((int)eoTemp.GetProperty("LesseeID") > 0)
                    return (int)eoTemp.GetProperty("LesseeID");
                //其次业主
                else if ((int)eoTemp.GetProperty("OwnerID") > 0)
                    return (int)eoTemp.GetProperty("OwnerID");
            }
            return 0;
        }

        /// <summary>
        /// 获取客户
        /// </summary>
        /// <param name="houseID"></param>
        /// <param name="clientCode"></param>
        /// <returns></returns>
        public int GetCustomerID(int houseID, string clientCode)
        {
            int customerID = 0;
            // When a client code is given it replaces the house lookup entirely. An unknown code
            // leaves 0 and throws, with no fallback to the house.
            if (string.IsNullOrEmpty(clientCode))
            {
                customerID = GetCustomerIDByHouseID(houseID);
            }
            else
            {
                EntityObject eoCustomer = EntityObjectFactory.GetInstance(this.Context, EntityList.R_Customer).FindFirst("ClientCode={0}", clientCode);
                if (eoCustomer != null)
                {
                    customerID = (int)eoCustomer.PrimaryKeyValue;
                }
            }
            if (customerID == 0)
            {
                string msg = "未找到对应的客户信息";
                LogHelper.Write("MeterLog", msg);
                throw new Exception(msg);
            }
            return customerID;
        }

        /// <summary>
        /// 获取当前结算账户
        /// </summary>
        /// <param name="orgID"></param>
        /// <returns></returns>
        public int GetSettleAccountID(int orgID)
        {
            int settleAccount = 0;
            EntityObjectFactory orgfac = EntityObjectFactory.GetInstance(Context, 392);
            EntityObjectFactory setFac = EntityObjectFactory.GetInstance(Context, 2270128);
            // The organization's own default account is tried first; if it has none, the loop
            // below climbs the parent chain.
            EntityObject eo = setFac.FindFirst("OrganizationID={0} and IsDefault=1", orgID);
            if (eo != null)
            {
                settleAccount = (int)eo.PrimaryKeyValue;
            }
            else
            {
                EntityObject eOO = orgfac.FindObject(orgID);
                // Each pass checks the current organization's parent, and the loop stops at the
                // first organization with no related parent. For example, org C under B under A,
                // with only A holding a default, returns A's account on the second pass. If no
                // ancestor has one, 0 is returned.
                while (eOO.GetRelatedObject("ParentID") != null)
                {
                    eo = setFac.FindFirst("OrganizationID={0} and IsDefault=1", eOO.GetProperty("ParentID"));
                    if (eo != null)
                    {
                        return (int)eo.PrimaryKeyValue;
                    }
                    eOO = eOO.GetRelatedObject("ParentID");
                }
            }
            return settleAccount;
        }
    }
}
