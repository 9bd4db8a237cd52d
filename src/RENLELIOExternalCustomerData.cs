/*
 * Validates a customer record and, for a newly added record, sends it to a front platform as JSON
 * inside a SOAP call. CallExternalCmd drives the flow. Command types above 3 are ignored.
 * CheckData validates by customer type and stores a taxpayer id in an instance field. For type 2,
 * AddCustomerRecord reads settings through InitPortConfig, builds the request, posts it with
 * SendRequest and keeps the platform's reply message. CheckData must run before GetRequestJosn,
 * because the JSON takes taxpayerID from that field. The returned string is the validation or
 * platform message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 外部客户档案 WebService类
    /// </summary>
    public class RENLELIOExternalCustomerData : RuntimeBusiLogic, IExternalCmd
    {
        /// <summary>
        /// 纳税人识别号或身份证号
        /// </summary>
        string taxpayerID = "";

        /// <summary>
        /// 外部服务和方法 是 10-11 都视为正常执行 10未明确 11明确 -1 执行错误 -2未允许 -3执行错误
        /// </summary>
        /// <param name="eo">当前单据</param>
        /// <param name="eor">远程单据当前客户端</param>
        /// <param name="CmdType">操作枚举，暂定1列表 2 新增 3 修改 4 删除</param>
        /// <param name="WebUrl">内部服务</param>
        /// <returns>是否执行成功</returns>
        public string CallExternalCmd(EntityObject eo, EntityObject eor, int CmdType, string WebUrl)
        {
            // Stays empty for ignored commands and for valid records on command 3, which are
            // checked but never sent.
            string msg = string.Empty;
            try
            {
                // Types above 3, such as delete (4), return an empty message before any
                // validation.
                if (CmdType > 3) return msg; //如果是删除，则不处理

                //验证数据
                if (CheckData(eo, ref msg))
                {
                    if (CmdType == 2)
                    {
                        //同步创建新客户到前置平台
                        AddCustomerRecord(eo, ref msg);
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows the same exception, keeping its original stack trace.
                throw;
            }
            return msg;
        }

        /// <summary>
        /// 验证数据
        /// </summary>
        /// <param name="eo">当前对象</param>
        /// <returns>验证消息，为空表示成功</returns>
        private bool CheckData(EntityObject eo, ref string msg)
        {
            // Starts true, so a null eo passes with no message.
            bool success = true;
            if (eo != null)
            {
                //客户类别客户划分为：个人业主、单位业主、个人租户、单位租户
                EntityObject eoCustomerType = EntityObjectFactory.GetInstance(this.Context, (int)BizObjectEntity.CustomerType).FindObject((int)eo.GetProperty("CustomerTypeID"));
                if (eoCustomerType != null)
                {
                    //个人 联系人,联系电话,无联系人，身份证号
                    if ((int)eoCustomerType.PrimaryKeyValue == (int)CustomerType.PersonalLandlord || (int)eoCustomerType.PrimaryKeyValue == (int)CustomerType.PersonalTenant)
                    {
                        // For person types the id card number is checked, and once it passes, cut
                        // to its last eight characters. For example, an 18-character number sends
                        // characters 11 to 18, and a 15-character one sends characters 8 to 15.
                        taxpayerID = eo.GetProperty("PersonID").ToString().Trim();
                        if (taxpayerID == "")
                        {
                            msg = "客户类别为个人业主或个人租户时，身份证号码不能为空 ";
                            success = false;
                        }
                        else
                        {
                            // Accepts an 18-character form and a 15-character form. The
                            // 18-character form is six digits starting 1-9, a four-digit year
                            // beginning 18, 19 or 2/3 plus a digit, the month, the day, three
                            // digits and a final 0-9 or X. The 15-character form has a two-digit
                            // year and ends in 0-9 or X. The day part only limits the shape, so a
                            // month and day such as 0231 still match.
                            Regex reg = new Regex(@"(^[1-9]\d{5}(18|19|([23]\d))\d{2}((0[1-9])|(10|11|12))(([0-2][1-9])|10|20|30|31)\d{3}[0-9Xx]$)|(^[1-9]\d{5}\d{2}((0[1-9])|(10|11|12))(([0-2][1-9])|10|20|30|31)\d{2}[0-9Xx]$)", RegexOptions.IgnoreCase);
                            if (!(reg.IsMatch(taxpayerID)))
                            {
                                msg = "身份证号码不符合规则，请重新输入";
                                success = false;
                            }
                            else { taxpayerID = taxpayerID.Length > 8 ? taxpayerID.Substring(taxpayerID.Length - 8, 8) : taxpayerID; }
                        }
                    }
                    else if ((int)eoCustomerType.PrimaryKeyValue == (int)CustomerType.UnitLandlord || (int)eoCustomerType.PrimaryKeyValue == (int)CustomerType.UnitTenant)
                    {
                        // Unit types send the whole trimmed tax number, with no format check and
                        // no cut to eight characters.
                        taxpayerID = eo.GetProperty("TaxNumber").ToString().Trim();
                        if (taxpayerID == "")
                        {
                            msg = "客户类别为单位业主或单位租户时，纳税人识别号不能为空 ";
                            success = false;
                        }
                    }
                    else
                    {
                        // Any other customer type fails without a message, so CallExternalCmd
                        // returns an empty string and nothing is sent.
                        success = false;
                    }
                }
                else
                {
                    // Reached when CustomerTypeID finds no customer type record.
                    msg = "请选择客户类别";
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// 客户档案同步前置
        /// </summary>
        /// <param name="eo">当前对象</param>
        /// <param name="msg">消息</param>
        private bool AddCustomerRecord(EntityObject eo, ref string msg)
        {
            LogHelper.Write("NClog", "----------新增客户档案----------");
            // The indexers below throw KeyNotFoundException when a key such as Username, Password
            // or Weburl is missing. CallExternalCmd passes that exception on. Weburl is always set
            // when an enabled export type exists, while Username and Password come only from its
            // parameter rows.
            Dictionary<string, string> InitConfig = InitPortConfig();
            LogHelper.Write("NClog", string.Format("获取配置信息,账号：{0},地址:{1}", InitConfig["Username"].ToString(),
                                                                                 InitConfig["Weburl"].ToString()));
            // The account, password and JSON are XML-escaped because they are placed as text
            // inside XML elements.
            string jsondata = string.Format(GetRequestSOAPRequestContext(), System.Security.SecurityElement.Escape(InitConfig["Username"]),
                                                                        System.Security.SecurityElement.Escape(InitConfig["Password"]),
                                                                        "CUSTOMER",
                                                                        "WRITE",
                                                                        System.Security.SecurityElement.Escape(GetRequestJosn(eo)));
            // Masks the escaped password text before logging; an empty password would make
            // Replace fail, hence the check.
            string requestLog = string.IsNullOrEmpty(InitConfig["Password"]) ? jsondata : jsondata.Replace(System.Security.SecurityElement.Escape(InitConfig["Password"]), "******");
            LogHelper.Write("NClog", "请求报文：" + requestLog);
            // A failed HTTP exchange or failed response parsing comes back as status F with the
            // exception text. A request that cannot be parsed as XML, or a bad URL, throws
            // instead.
            RespResult resApiResult = SendRequest(InitConfig["Weburl"], jsondata);
            // msg takes the platform message even on success, so a successful send can still hand
            // a non-empty message to the caller.
            msg = resApiResult.message;
            LogHelper.Write("NClog", "返回报文：" + string.Format("返回状态:{0},信息:{1}", resApiResult.status.ToUpper(), msg));
            // Compared in upper case, so s and S both count as success.
            if (resApiResult.status.ToUpper() == "S")
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// 前置平台初始化获取配置信息
        /// </summary>
        public Dictionary<string, string> InitPortConfig()
        {
            // Uses the first export type whose IsEnable is true. If there is none, the dictionary
            // stays empty and the key lookups in AddCustomerRecord throw.
            EntityObject eo = EntityObjectFactory.GetInstance(this.Context, (int)BizObjectEntity.RecPayBillExportType).FindFirst(" IsEnable={0} ", true);
            Dictionary<string, string> portConfig = new Dictionary<string, string>();
            if (eo != null)
            {
                portConfig["DllName"] = eo.GetProperty("DllName").ToString();
                portConfig["ClassName"] = eo.GetProperty("ClassName").ToString();
                portConfig["ServerDllName"] = eo.GetProperty("ServerDllName").ToString();
                portConfig["ServerClassName"] = eo.GetProperty("ServerClassName").ToString();
                portConfig["Weburl"] = eo.GetProperty("Weburl").ToString();
                // Parameter rows belong to the chosen export type and are added after the fixed
                // fields.
                EntityObjectList parameters = EntityObjectFactory.GetInstance(this.Context, (int)BizObjectEntity.RecPayBillExportTypeParm).Find(" RecPayBillExportTypeID={0} ", eo.PrimaryKeyValue);
                if (parameters != null && parameters.Count > 0)
                {
                    foreach (EntityObject parm in parameters)
                    {
                        // The indexer overwrites, so a parameter named like a fixed field, for
                        // example Weburl, replaces the column value, and a later duplicate name
                        // replaces an earlier one.
                        portConfig[parm.GetProperty("ParmName").ToString()] = parm.GetProperty("ParmValue").ToString();
                    }
                }
            }

            return portConfig;
        }

        /// <summary>
        /// 获取根据客户档案得出的Json
        /// </summary>
        /// <param name="eo"></param>
        /// <returns></returns>
        private string GetRequestJosn(EntityObject eo)
        {
            HeadVo headVo = new HeadVo();
            CustomerVo customer = new CustomerVo();
            // The organization id is replaced by its mapped code. An unmapped organization sends
            // an empty pk_org.
            customer.pk_org = GetOrgMapValue((int)eo.GetProperty("OrganizationID"));
            customer.code = eo.GetProperty("Number").ToString();
            customer.taxpayerid = taxpayerID;//取纳税人识别号或身份证号的最后8位
            customer.name = eo.GetProperty("Name").ToString();
            // The local record's primary key is sent as id and must be an int for this cast to
            // work.
            customer.id = (int)eo.PrimaryKeyValue;
            customer.syscode = "4";
            customer.active_flag = true;
            headVo.headvo = customer;
            // Produces {"headvo":{...}} with the property names as declared. Unset fields such as
            // pk_supplierclass and shortname are written as null.
            return (JsonConvert.SerializeObject(headVo));
        }

        /// <summary>
        /// 获取对象转码编码
        /// </summary>
        /// <param name="OraganizationID">组织对象Id</param>
        /// <returns></returns>
        private string GetOrgMapValue(int OraganizationID)
        {
            string mapCode = "";

            // The int id is formatted straight into the SQL text. The query keeps only mappings of
            // entity 392 whose Forbidden is 0.
            string sqlStr = string.Format(@"
                            select d.BillID,d.MapCode from jzDataMapTypeDetail d
                            left join jzDataMapType dm on dm.ID = d.DataMapTypeID
                            where dm.EntityID = 392 and dm.Forbidden = 0 and d.billID = {0} ", OraganizationID);
            NativeQueryCommand commnd = new NativeQueryCommand();
            commnd.CommandText = sqlStr;
            DataTable dt = this.Context.GetDataTableFromDataStore(commnd);
            if (dt != null && dt.Rows.Count > 0)
            {
                // If several mappings match, the first row's MapCode is used.
                mapCode = dt.Rows[0]["MapCode"].ToString();
            }

            return mapCode;
        }
        /// <summary>
        /// 获取报文请求上下文
        /// </summary>
        /// <returns></returns>
        private string GetRequestSOAPRequestContext()
        {
            // Template for string.Format: {0} is the user name, {1} the password, {2} the bill
            // type, {3} the action and {4} the JSON. No other braces can appear here, because
            // Format would treat them as placeholders.
            StringBuilder reqSB = new StringBuilder();
            reqSB.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            reqSB.AppendLine("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
            reqSB.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:pub=\"http://webservice.pub.nc/Pub_WebSerivce\">");
            reqSB.AppendLine("<soapenv:Header>");
            reqSB.AppendLine("<wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" soapenv:mustUnderstand=\"1\">");
            reqSB.AppendLine("<wsse:UsernameToken >");
            reqSB.AppendLine("<wsse:Username>{0}</wsse:Username>");
            // The spaces around {1} here, and around {2} and {4} below, become part of the element
            // text the server receives.
            reqSB.AppendLine("<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\"> {1} </wsse:Password> ");
            reqSB.AppendLine("</wsse:UsernameToken>");
            reqSB.AppendLine("</wsse:Security>");
            reqSB.AppendLine("</soapenv:Header>");
            reqSB.AppendLine("<soap:Body>");
            reqSB.AppendLine("<runAction xmlns=\"http://webservice.pub.nc/Pub_WebSerivce\">");
            reqSB.AppendLine("<billtype>{2} </billtype>");
            reqSB.AppendLine("<action>{3}</action>");
            reqSB.AppendLine("<jsondata> {4}</jsondata>");
            reqSB.AppendLine("</runAction>");
            reqSB.AppendLine("</soap:Body>");
            reqSB.AppendLine("</soapenv:Envelope>");
            reqSB.AppendLine("</soap:Envelope>");
            return reqSB.ToString();
        }

        /// <summary>
        /// The request is parsed into an XmlDocument before the try, so text that is not valid XML
        /// throws to the caller instead of becoming status F.
        /// </summary>
        public RespResult SendRequest(string webUrl, string jsondata)
        {
            RespResult result = new RespResult();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(jsondata);
            HttpWebRequest httpWebRequest = WebRequest.Create(new Uri(webUrl)) as HttpWebRequest;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "text/xml;charset=utf-8";
            httpWebRequest.Timeout = 60000000;
            // The added handler accepts a server certificate only when SslPolicyErrors is None.
            ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);
            try
            {
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    // The document is written as the request body, and the stream is closed before
                    // the response is requested.
                    xmlDoc.Save(stream);
                    stream.Close();
                    IAsyncResult asyncResult = httpWebRequest.BeginGetResponse(null, null);
                    // Blocks the calling thread until the response arrives or the request's
                    // timeout passes, making the call effectively synchronous.
                    if (!asyncResult.AsyncWaitHandle.WaitOne(httpWebRequest.Timeout)) httpWebRequest.Abort();//阻塞，等待Response返回
                    // If the wait ran out, the request was aborted and EndGetResponse throws. The
                    // catch turns that into status F with the exception text.
                    using (WebResponse webResponse = httpWebRequest.EndGetResponse(asyncResult))
                    {
                        using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                        {
                            string respons = sr.ReadToEnd();
                            if (!string.IsNullOrEmpty(respons))
                            {
                                XmlDocument outPut = new XmlDocument();
                                outPut.XmlResolver = null;
                                outPut.LoadXml(respons);

                                // Matches return elements at any depth. Only the first one's text
                                // is read as the JSON reply.
                                XmlNodeList nodeList = outPut.DocumentElement.GetElementsByTagName("return");

                                string jsondatas = "";

                                foreach (XmlNode node in nodeList)
                                {
                                    XmlElement ele = (XmlElement)node;
                                    if (ele.Name == "return")
                                    {
                                        jsondatas = ele.InnerText;
                                        break; //处理第一个节点
                                    }
                                }

                                // With no "return" element the input is empty and
                                // DeserializeObject yields null, which is reported as a
                                // failure.
                                result = JsonConvert.DeserializeObject<RespResult>(jsondatas);
                                // A missing reply object and a reply without status both end as
                                // status F, and a message the reply already had is kept.
                                if (result == null)
                                {
                                    result = new RespResult();
                                    result.status = "F";
                                    result.message = "返回值为空";
                                }
                                else if (result.status == null)
                                {
                                    result.status = "F";
                                    if (string.IsNullOrEmpty(result.message)) result.message = "返回状态为空";
                                }
                                return result;
                            }
                            else
                            {
                                // An empty body skips parsing and leaves through the final return
                                // with status F.
                                result.status = "F";
                                result.message = "返回值为空";
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // HTTP errors, network failures and malformed XML or JSON in the response all end
                // here as status F.
                result.status = "F";
                result.message = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// 证书校验回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cert"></param>
        /// <param name="chain"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static bool RemoteCertificateValidate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // 仅信任校验通过的证书
            return error == System.Net.Security.SslPolicyErrors.None;
        }

    }

    /// <summary>
    /// Customer payload placed under headvo. The lower-case property names appear unchanged as JSON
    /// keys.
    /// </summary>
    public class CustomerVo
    {
        /// <summary>
        /// 客户编码
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 组织
        /// </summary>
        public string pk_org { get; set; }
        /// <summary>
        /// 客户名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// jeez对象ID
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// 客户分类
        /// </summary>
        public string pk_supplierclass { get; set; }
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public string taxpayerid { get; set; }
        /// <summary>
        /// 客户简称
        /// </summary>
        public string shortname { get; set; }
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool active_flag { get; set; }
        /// <summary>
        /// 系统标志
        /// </summary>
        public string syscode { get; set; } = "4";
    }
    /// <summary>
    /// Gives the JSON its single top-level key, headvo.
    /// </summary>
    public class HeadVo
    {
        /// <summary>
        /// 表格1：客户具体信息
        /// </summary>
        public CustomerVo headvo { get; set; }
    }
}
