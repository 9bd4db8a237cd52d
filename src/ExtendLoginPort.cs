/*
 * Checks user credentials against an external login service and imports user accounts from a SOAP
 * account service into the local user entity. ExtendLoginPort posts the username and password,
 * plus app credentials from BaseFunc.config, as a form-encoded request. It reads the JSON reply
 * into ExtendLoginResult and turns a failure message into a negative integer code. ExtendUserPort
 * pulls one page of accounts, creates missing users under a configured group, and flags every
 * returned user as externally checked. It acknowledges processed accounts back to the service in
 * batches. Both classes call BaseFunc.LoadgdConfig first and treat a null BaseFunc.config as "not
 * configured".
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Framework;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.BusinessObject;
using Jallevex.RemoteObject;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data
{
    public class ExtendLoginPort : ILoginCheck
    {

        #region ILoginCheck 成员

        /// <summary>
        /// Returns 0 when the service accepts the login. It returns -20 when no configuration
        /// loads, -21 when anything in the request, reply or parsing throws, and otherwise the code
        /// chosen by GetLoginResult.
        /// </summary>
        public int CheckUser(string username, string password)
        {
            BaseFunc.LoadgdConfig();
            if (BaseFunc.config == null)
            {
                return -20;
            }
            try
            {
                // The URL is taken from the configuration unchanged, with no path or query added.
                HttpWebRequest request = WebRequest.Create(string.Format("{0}", BaseFunc.config.CheckLoginUrl)) as HttpWebRequest;
                request.Method = "Post";
                request.ContentType = "application/x-www-form-urlencoded";
                StringBuilder sbdata = new StringBuilder();
                // A null username or password is sent as an empty string, so a null never throws
                // here. Each value is percent-escaped, so an & or = inside a password cannot split
                // or add form fields.
                sbdata.Append(string.Format("authId={0}", Uri.EscapeDataString(username ?? "")));
                sbdata.Append(string.Format("&authSecret={0}", Uri.EscapeDataString(password ?? "")));
                sbdata.Append(string.Format("&appId={0}", Uri.EscapeDataString(BaseFunc.config.AppID ?? "")));
                sbdata.Append(string.Format("&appSecret={0}", Uri.EscapeDataString(BaseFunc.config.AppKey ?? "")));
                // callType is always sent as 1.
                sbdata.Append(string.Format("&callType={0}", 1));
                sbdata.Append(string.Format("&key={0}", Uri.EscapeDataString(BaseFunc.config.Key ?? "")));
                byte[] data = Encoding.UTF8.GetBytes(sbdata.ToString());
                // ContentLength is the byte length of the UTF-8 body. It has to be set before
                // GetRequestStream opens the upload.
                request.ContentLength = data.Length;
                Stream postData = request.GetRequestStream();
                postData.Write(data, 0, data.Length);
                postData.Close();

                // A non-success HTTP status makes GetResponse throw, and the catch below turns
                // that into -21.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                StreamReader sr = new StreamReader(response.GetResponseStream());
                string result = sr.ReadToEnd();
                // A reply that is not JSON throws, and an empty body deserializes to null so the
                // next line throws. Both cases end as -21.
                ExtendLoginResult jsonResult = JsonConvert.DeserializeObject<ExtendLoginResult>(result);
                if (jsonResult.result)
                {
                    return 0;
                }
                else
                {
                    // GetLoginResult runs inside the try, so a null message throws there and the
                    // caller gets -21 rather than a message code.
                    return GetLoginResult(jsonResult.message);
                }
            }
            catch (Exception)
            {
                return -21;
            }
        }

        /// <summary>
        /// Matches substrings in a fixed order, and the first match wins. Only the first check
        /// ignores case, through ToLower. Any message that matches nothing returns -29.
        /// </summary>
        private int GetLoginResult(string strMessage)
        {
            if (strMessage.ToLower().IndexOf("app info error") >= 0)
            {
                return -22;
            }
            if (strMessage.IndexOf("无调用接口权限") >= 0)
            {
                return -23;
            }
            if (strMessage.IndexOf("校验失败") >= 0)
            {
                return -24;
            }
            if (strMessage.IndexOf("用户不存在") >= 0)
            {
                return -1;
            }
            if (strMessage.IndexOf("用户已停用") >= 0)
            {
                return -2;
            }
            // The two longer phrases that start with "密码错误" must be tested before the bare "密码错误"
            // check. For example, "密码错误，用户被锁定" also contains "密码错误", so with the bare check first
            // it would return -5 instead of -25.
            if (strMessage.IndexOf("密码错误，用户被锁定") >= 0)
            {
                return -25;
            }
            if (strMessage.IndexOf("密码错误，错误") >= 0)
            {
                return -26;
            }
            if (strMessage.IndexOf("密码错误") >= 0)
            {
                return -5;
            }
            if (strMessage.IndexOf("用户已锁定") >= 0)
            {
                return -27;
            }
            if (strMessage.IndexOf("用户名、密码认证失败") >= 0)
            {
                return -28;
            }
            return -29;
        }

        #endregion

    }

    /// <summary>
    /// Target type for the login service's JSON reply, filled through the public setters by
    /// matching property names. The fields start as empty strings and false, so a property missing
    /// from the reply reads as "" or false, not null. Only result and message are read in this
    /// code.
    /// </summary>
    public class ExtendLoginResult
    {
        private string _message = "";
        private string _uid = "";
        private string _ticket = "";
        private string _timeOut = "";
        private string _callType = "";
        private string _redirectUrl = "";
        private bool _result = false;

        public bool result { get { return _result; } set { _result = value; } }
        public string message { get { return _message; } set { _message = value; } }
        public string uid { get { return _uid; } set { _uid = value; } }
        public string ticket { get { return _ticket; } set { _ticket = value; } }
        public string timeOut { get { return _timeOut; } set { _timeOut = value; } }
        public string callType { get { return _callType; } set { _callType = value; } }
        public string redirectUrl { get { return _redirectUrl; } set { _redirectUrl = value; } }
    }

    /// <summary>
    /// Runtime business logic that imports external accounts into the entity returned by
    /// EntityObjectFactory.GetInstance(Context, 38), using this.Context for all saves.
    /// </summary>
    public class ExtendUserPort : RuntimeBusiLogic
    {
        /// <summary>
        /// Always returns a text report and never throws: a missing configuration, a service error
        /// code, an empty account list and exceptions each become a "获取用户账号失败" message. On success
        /// it lists each imported code and name, followed by "成功".
        /// </summary>
        public string GetAccounts()
        {
            StringBuilder strReturn = new StringBuilder();
            BaseFunc.LoadgdConfig();
            if (BaseFunc.config == null)
            {
                return string.Format("获取用户账号失败：服务端未配置");
            }

            try
            {
                Jallevex.ExtendPort.Data.gdLoginPort.requestAccountInfoModel model = new Jallevex.ExtendPort.Data.gdLoginPort.requestAccountInfoModel();
                Jallevex.ExtendPort.Data.gdLoginPort.pullSoapAccountService pullPort = new Jallevex.ExtendPort.Data.gdLoginPort.pullSoapAccountService();
                pullPort.Url = BaseFunc.config.Url;

                model.key = BaseFunc.config.Key;
                model.appcode = BaseFunc.config.SysCode;
                // Requests only page "1", with an empty syncTime and uid, so accounts beyond the
                // first page are not pulled by this call.
                model.pageNum = "1";
                model.syncTime = "";
                model.uid = "";
                Jallevex.ExtendPort.Data.gdLoginPort.pullQueryAccountModel ret = pullPort.queryAccountModel(model);
                if (ret.RetCode == "0")
                {
                    // SyncTime is set on the in-memory configuration before any account is
                    // processed. It therefore stays updated even if the import fails later.
                    BaseFunc.config.SyncTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    EntityObjectFactory userFactory = EntityObjectFactory.GetInstance(this.Context, 38);
                    ArrayList arNumber = new ArrayList();
                    if (ret.retList != null && ret.retList.Length > 0)
                    {
                        foreach (Jallevex.ExtendPort.Data.gdLoginPort.accountModel acc in ret.retList)
                        {
                            arNumber.Add(acc.oprId);
                        }
                        EntityObjectList availableUserList = new EntityObjectList();
                        if (arNumber.Count > 0)
                        {
                            // One IN query on Number loads every existing user matching a returned
                            // oprId, in place of a lookup per account.
                            InValuesQualifier iq = new InValuesQualifier("Number", arNumber);
                            availableUserList = userFactory.Find(iq);
                        }
                        List<Jallevex.ExtendPort.Data.gdLoginPort.accountModel> backAccountList = new List<Jallevex.ExtendPort.Data.gdLoginPort.accountModel>();
                        
                        strReturn.Append("获取账号：");
                        strReturn.AppendLine();
                        // The group record lives in the same entity as the users. If no record has
                        // the configured group number, a new one is created with isGroup true and
                        // Level 1, and the first SaveChanges stores it.
                        EntityObject objAccountGroup = userFactory.FindFirst("Number={0}",BaseFunc.config.UserGroupNumber);
                        if(objAccountGroup == null)
                        {
                            objAccountGroup = userFactory.CreateObject();
                            objAccountGroup.SetProperty("Number", BaseFunc.config.UserGroupNumber);
                            objAccountGroup.SetProperty("Name", BaseFunc.config.UserGroup);
                            objAccountGroup.SetProperty("isGroup", true);
                            objAccountGroup.SetProperty("Level", 1);
                        }
                        foreach (Jallevex.ExtendPort.Data.gdLoginPort.accountModel acc in ret.retList)
                        {
                            EntityObject objExist=null;
                            // New users are added to availableUserList below. A repeated oprId
                            // later in retList therefore finds the same object instead of creating
                            // a second user.
                            if(availableUserList.Count > 0)
                                objExist = availableUserList.FindFirst("Number={0}", acc.oprId);

                            if (objExist == null)
                            {
                                objExist = userFactory.CreateObject();
                                objExist.SetProperty("Number", acc.oprId);
                                objExist.SetProperty("Name", acc.name);
                                objExist.SetProperty("isGroup", false);
                                objExist.SetRelatedObject(objAccountGroup,"ParentID","ID");
                                availableUserList.Add(objExist);
                            }
                            // OutUser and isOutCheck are written for both new and existing users,
                            // so existing records are re-linked on every import.
                            objExist.SetProperty("OutUser", acc.emplId);
                            objExist.SetProperty("isOutCheck", true);
                            strReturn.AppendLine(string.Format("代码:{0},名称：{1}", acc.oprId, acc.name));
                            backAccountList.Add(acc);
                            // Saves and acknowledges once more than 50 accounts are pending, that
                            // is, every 51 accounts. For example, 120 accounts are saved and
                            // confirmed after 51 and 102, and the last 18 are handled after the
                            // loop. Saving comes first, so the service only hears about accounts
                            // already stored.
                            if (backAccountList.Count > 50)
                            {
                                this.Context.SaveChanges();
                                // 获取账号回调确认 
                                try
                                {
                                    // An acknowledgement failure is swallowed, so the import and
                                    // later batches continue.
                                    pullPort.updateRequestLogAccountModelList(backAccountList.ToArray(), BaseFunc.config.Key);
                                }
                                catch 
                                {
                                    
                                }
                                backAccountList.Clear();
                            }

                        }
                        // Flushes the final partial batch, which holds at most 50 accounts.
                        if (backAccountList.Count > 0)
                        {
                            this.Context.SaveChanges();
                            // 获取账号回调确认 
                            try
                            {
                                pullPort.updateRequestLogAccountModelList(backAccountList.ToArray(), BaseFunc.config.Key);
                            }
                            catch
                            {

                            }
                            backAccountList.Clear();

                        }
                        strReturn.AppendLine("成功");
                        return strReturn.ToString();
                    }
                    else
                    {
                        return string.Format("获取用户账号失败：{0}", "没有返回相应账号信息");
                    }
                }
                else
                {
                    return string.Format("获取用户账号失败：{0}", ret.RetMsg);
                }
            }
            catch (Exception ex)
            {
                // Only unsaved changes are discarded. Batches already saved and acknowledged stay
                // in place.
                this.Context.RejectChanges();
                return string.Format("获取用户账号失败：{0}", ex.Message);
            }

        }

        /// <summary>
        /// 是否获取账号
        /// </summary>
        /// <returns></returns>
        public int IsGetAccount()
        {
            // Returns 1 when the configuration loads and 0 otherwise. It mirrors the null check
            // that GetAccounts does before any work.
            BaseFunc.LoadgdConfig();
            if (BaseFunc.config == null)
            {
                return 0;
            }
            return 1;
        }
    }
}
