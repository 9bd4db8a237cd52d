/*
 * Sends a bill's workflow event to an external HTTP service and records the outcome.
 * WorkFlowRunCall first checks the workflow's ProcessServiceID. It then builds the request table
 * with GetRequest, gets an access token with GetToken, posts the JSON with Post, and hands the
 * request, response, message and a success flag to WorkFlowSaveCall. GetRequest and GetToken share
 * the static config, which whichever runs first creates and initializes. It is reset to null when
 * InitConfig fails, so a later call retries. Post serves both the token request, sent with no
 * header, and the main call, sent with an Access-Token header.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Net;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.BusinessObject;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    public class YZYWorkFlowCall : WorkFlowCalllBase
    {
        /// <summary>
        /// Static, so one configuration is shared by every instance in the process once
        /// initialized.
        /// </summary>
        static YZYCallConfig config = null;
        private ObjectContext objContext;


        public override void WorkFlowRunCall(ObjectContext _objContext, int ConfigID, string url, EntityObject eoInstance, string qalifiedId, string curqalifiedId, string extendData, int UserID, int EntityID, int BillID, WorkFlowRunType runType)
        {
            this.objContext = _objContext;
            try
            {
                EntityObject sourceEO = null;
                // Only a workflow whose ProcessServiceID equals 2 is sent onward; any other value
                // ends the call silently.
                if ((int)eoInstance.GetRelatedObject("wfWorkFlowID").GetProperty("ProcessServiceID") != 2)
                {
                    return;
                }
                // GetRequest fills sourceEO through the ref parameter; a null table means this
                // bill or run type produces nothing to send.
                Hashtable ht = GetRequest(objContext, extendData, UserID, EntityID, BillID, runType, ref sourceEO);
                if (ht == null)
                {
                    return;
                }
                // Only config is cached, not the token, so each call makes a fresh token request
                // before the main post.
                string accesToken = GetToken();
                if (string.IsNullOrEmpty(accesToken))
                {
                    return;
                }
                string strResponse = "";
                string strMessage = "";
                string strRequest = JsonConvert.SerializeObject(ht);
                if (Post(url, strRequest, accesToken, ref strResponse, ref strMessage))
                {
                    JObject response = JsonConvert.DeserializeObject<JObject>(strResponse);
                    // Success needs both the top-level code "000000" and data.is_success equal to
                    // "1"; any other reply is saved with the false flag and the service's msg.
                    if (response["code"] != null && response["code"].ToString() == "000000" && response["data"]["is_success"].ToString() == "1")
                    {
                        WorkFlowSaveCall(_objContext, ConfigID, UserID, eoInstance, qalifiedId, curqalifiedId, strRequest, strResponse, response["msg"].ToString(), true, sourceEO.ToString());
                    }
                    else
                    {
                        WorkFlowSaveCall(_objContext, ConfigID, UserID, eoInstance, qalifiedId, curqalifiedId, strRequest, strResponse, response["msg"].ToString(), false, sourceEO.ToString());
                    }
                }
                else
                {
                    // Post failed, so strResponse is still empty and strMessage carries the
                    // exception message.
                    WorkFlowSaveCall(objContext, ConfigID, UserID, eoInstance, qalifiedId, curqalifiedId, strRequest, strResponse, strMessage, false, sourceEO.ToString());
                }
            }
            catch (Exception ex)
            {
            }

        }

        private string GetToken()
        {
            bool isUpdate = false;
            // isUpdate is true only when config was just created, so InitConfig runs once until it
            // succeeds; on failure config goes back to null.
            if (config == null)
            {
                config = new YZYCallConfig();               
                isUpdate = true;
            }
            if (isUpdate)
            {
                if (!config.InitConfig())
                {
                    LogHelper.Write("CallLog", "获取access_token参数错误");
                    config = null;
                    return "";
                }
            }
            var ht = new Hashtable();
            ht["id"] = config.AppID;
            ht["secret"] = config.AppSecret;
            string strResponse = "";
            string strMessage = "";
            // An empty token is passed, so Post adds no Access-Token header to this request.
            if (!Post(config.TokenUrl, JsonConvert.SerializeObject(ht), "", ref strResponse, ref strMessage))
            {
                LogHelper.Write("CallLog", "获取Token错误:" + strMessage);
                return "";
            }
            // If the reply has no access_token key, an empty string is returned and
            // WorkFlowRunCall stops.
            Hashtable result = JsonConvert.DeserializeObject<Hashtable>(strResponse);
            if (result.ContainsKey("access_token"))
            {
                return result["access_token"].ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns null unless EntityID is 506, the bill exists with a non-empty ServiceNo, config
        /// initializes, the run type is Approve or Query, extendData is not blank and a status rule
        /// matches. The loaded bill is returned through eo even when the result is null.
        /// </summary>
        public Hashtable GetRequest(ObjectContext objContext, string extendData, int UserID, int EntityID, int BillID, WorkFlowRunType runType, ref EntityObject eo)
        {
            if (EntityID == 506)
            {
                eo = EntityObjectFactory.GetInstance(objContext, EntityID).FindObject(BillID) as EntityObject;
                if (eo == null || eo.GetProperty("ServiceNo").ToString() == string.Empty)
                {
                    return null;
                }
                //初始化参数
                bool isUpdate = false;
                if (config == null)
                {
                    config = new YZYCallConfig();  
                    isUpdate = true;
                }
                if (isUpdate)
                {
                    if (!config.InitConfig())
                    {
                        LogHelper.Write("CallLog", "获取参数错误");
                        config = null;
                        return null;
                    }
                }

                Hashtable ht = new Hashtable();
                // Fields shared by every status; third_project_id comes from the customer's
                // OrganizationID and ticket_code from BillNO.
                ht.Add("is_success", 1);
                ht.Add("third_project_id", eo.GetRelatedObject("CustomerID").GetProperty("OrganizationID").ToString());
                ht.Add("ticket_code", eo.GetProperty("BillNO").ToString());

                if (runType == WorkFlowRunType.Approve || runType == WorkFlowRunType.Query)
                {
                    if (extendData.Trim() == "")
                    {
                        return null;
                    }
                    try
                    {
                        WorkFlowExtendData extendDataObj = GetWfExtendData(extendData);
                        int actionID = 0;
                        // An ActionID that does not parse leaves actionID at 0, so only the bill's
                        // own flags in the next branch can still produce a status.
                        int.TryParse(extendDataObj.ActionID, out actionID);
                        // Action 56 sends status "2"; the deal user is the bill's ReceptionID
                        // name, or the current user's name looked up through entity 38 when none
                        // is set.
                        if (actionID == 56)
                        {
                            ht.Add("ticket_status", "2");
                            if (eo.GetRelatedObject("ReceptionID") == null)
                            {
                                var userInfo = EntityObjectFactory.GetInstance(eo.Context, 38).FindObject(eo.Context.UserID) as EntityObject;
                                ht.Add("ticket_deal_user", userInfo.GetProperty("Name").ToString());
                            }
                            else
                            {
                                ht.Add("ticket_deal_user", eo.GetRelatedObject("ReceptionID").GetProperty("Name").ToString());
                            }
                        }
                        else if (actionID == 110 || Convert.ToBoolean(eo.GetProperty("IsCustomerChecked")) || Convert.ToInt32(eo.GetProperty("AproveStatusID")) == 3)
                        {
                            // Reached for action 110, a true IsCustomerChecked, or AproveStatusID
                            // 3; for example, actionID 0 with IsCustomerChecked true still gives
                            // status "3" and the current user's name.
                            ht.Add("ticket_status", "3");
                            var userInfo = EntityObjectFactory.GetInstance(eo.Context, 38).FindObject(eo.Context.UserID) as EntityObject;
                            ht.Add("ticket_deal_user", userInfo.GetProperty("Name").ToString());
                        }
                        else
                        {
                            return null;
                        }
                    }
                    catch
                    {
                        // Any exception while reading the extend data or bill properties drops the
                        // request instead of sending a partial table.
                        return null;
                    }
                }
                else
                {
                    return null;
                }
                return ht;
            }
            return null;
        }

        public bool Post(string url, string strRequest, string accesToken, ref string strResponse, ref string strMessage)
        {
            try
            {
                if (url.ToLower().StartsWith("https"))
                {
                    // ServicePointManager is process-wide, so this TLS setting also applies to
                    // other HTTPS requests made afterwards.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                //设置请求头属性
                request.ServicePoint.Expect100Continue = false;
                request.Method = "POST";
                // Timeout is in milliseconds: 1000*120 gives 120 seconds.
                request.Timeout = 1000*120;
                request.ContentType = "application/json";
                if (!string.IsNullOrEmpty(accesToken))
                {
                    request.Headers.Add("Access-Token", accesToken);
                }
                //向服务端post数据            
                Byte[] postBytes = Encoding.UTF8.GetBytes(strRequest);
                //设置请求体长度
                request.ContentLength = postBytes.Length;
                //开始请求
                using (Stream requestStream = request.GetRequestStream())
                {
                    // ContentLength was set from the UTF-8 byte count, not the string length, so
                    // exactly that many bytes are written.
                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();
                }
                //开始接受string
                using (StreamReader responsReader = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
                {
                    // GetResponse throws for an HTTP error status, so reaching this line means a
                    // successful reply; errors go to the catch and return false.
                    strResponse = responsReader.ReadToEnd();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes strMessage, which WorkFlowRunCall saves or
                // GetToken logs.
                strMessage = ex.Message;
                return false;
            }
        }
    }
}
