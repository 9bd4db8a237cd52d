/*
 * Reports status changes of repair-service bills (entity 506) to an external endpoint as JSON and
 * logs each attempt. There are two entry points. WorkFlowRunCall handles workflow events and
 * builds the payload with GetRequest; CallExternalCmd handles hold and release commands and builds
 * it with GetHoldRequest. Both serialize the STCallRequest, send it through Post, and record the
 * request, the raw response and the outcome with the inherited WorkFlowSaveCall. A null payload
 * from either builder means nothing is sent or logged. isPreNotRun later reads these log rows to
 * decide whether a rejection should resend status "01".
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using Jallevex.BaseSystem.Data.ActSet;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.MetaData;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    public class STWorkFlowCall : WorkFlowCalllBase, IExternalCmd
    {
        /// <summary>
        /// Runs only when the workflow's related wfWorkflowID record has ProcessServiceID equal to
        /// 2. Any exception, including a failed cast of that property, ends the call with no log
        /// row.
        /// </summary>
        public override void WorkFlowRunCall(ObjectContext objContext, int ConfigID, string url, EntityObject eoInstance, string qalifiedId, string curqalifiedId, string extendData, int UserID, int EntityID, int BillID, WorkFlowRunType runType)
        {
            try
            {
                EntityObject eoBill = null;
                int processType = (int)(eoInstance.GetRelatedObject("wfWorkFlowID").GetProperty("ProcessServiceID"));
                if (processType != 2)
                    return;

                // 根据业务系统实体，组装请求数据
                STCallRequest parmsCallRequest = GetRequest(objContext, url, eoInstance, qalifiedId, curqalifiedId, extendData, UserID, EntityID, BillID, runType, ref eoBill);
                // GetRequest returns null when the bill is missing, is not entity 506 or has a
                // blank ServiceNo, and for a rejection that should not be reported; in all these
                // cases nothing is sent.
                if (parmsCallRequest == null)
                    return;

                // 请求接口
                string strResponse = "";
                string strMessage = "";
                string parms = JsonConvert.SerializeObject(parmsCallRequest);
                // A null result covers both a failed request, whose exception text is in
                // strMessage, and a body that deserializes to null.
                var response = Post(url, parms, ref strResponse, ref strMessage);

                // 记录请求日志
                if (response != null)
                {
                    // eoBill was filled through GetRequest's ref parameter. Its text becomes the
                    // log's bill number, which is the value isPreNotRun later searches by.
                    WorkFlowSaveCall(objContext, ConfigID, UserID, eoInstance, qalifiedId, curqalifiedId, parms, strResponse, response.msg, response.success, eoBill.ToString());
                }
                else
                {
                    WorkFlowSaveCall(objContext, ConfigID, UserID, eoInstance, qalifiedId, curqalifiedId, parms, strResponse, strMessage, false, eoBill.ToString());
                }
            }
            catch (System.Exception e)
            {
            }
        }

        /// <summary>
        /// Builds the payload for a hold command: isHold true sends "03" and false sends "04".
        /// Otherwise it mirrors GetRequest, except that it takes the context from eo itself and
        /// uses HoldInfo as the operation content.
        /// </summary>
        private STCallRequest GetHoldRequest(EntityObject eo, bool isHold)
        {
            STCallRequest parmsCallRequest = new STCallRequest();

            switch (eo.EntityMap.EntityID)
            {
                case 506:
                    // A blank ServiceNo means there is no external ticket to update, so null is
                    // returned and the caller sends nothing.
                    if (eo.GetProperty("ServiceNo").ToString().Trim() != "")
                    {
                        parmsCallRequest.extra_data = eo.GetProperty("ExtData").ToString();
                        parmsCallRequest.ticket_no = eo.GetProperty("ServiceNo").ToString();
                        if (isHold)
                        {
                            parmsCallRequest.status = "03";
                        }
                        else
                        {
                            parmsCallRequest.status = "04";
                        }
                        parmsCallRequest.status_name = GetServiceOrderStatus(parmsCallRequest.status);
                        parmsCallRequest.community_id = eo.GetRelatedObject("CustomerID").GetRelatedObject("OrganizationID").GetProperty("ExternalCode").ToString();
                        parmsCallRequest.db_number = "";
                        SqlDataReader rdr = new ActSetInfo().GetByDBGuid(eo.Context.DatabaseGUID);
                        if (rdr != null)
                        {
                            while (rdr.Read())
                            {
                                // DBNull.Value is not null, so a database NULL passes this check
                                // and ToString turns it into an empty string. With several rows
                                // the last one wins, and with no rows db_number stays empty.
                                if (rdr["ActSetNum"] != null)
                                {
                                    parmsCallRequest.db_number = rdr["ActSetNum"].ToString();
                                }
                            }
                            rdr.Close();
                        }
                        EntityObject sysu = EntityObjectFactory.GetInstance(eo.Context, 38).FindObject(eo.Context.UserID);
                        // The operator id is the OutUser value on the entity 38 record. If that
                        // record is missing or OutUser is blank, the internal user id is sent
                        // instead; for example, user 15 with a blank OutUser yields "15".
                        parmsCallRequest.op_user_id = sysu == null || sysu.GetProperty("OutUser").ToString().Trim() == "" ? eo.Context.UserID.ToString() : sysu.GetProperty("OutUser").ToString().Trim();
                        parmsCallRequest.op_user_name = sysu == null ? "" : sysu.GetProperty("Name").ToString();
                        parmsCallRequest.op_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        parmsCallRequest.op_content = eo.GetProperty("HoldInfo").ToString();

                    }
                    else
                    {
                        return null;
                    }

                    break;
                default:
                    return null;
            }

            return parmsCallRequest;

        }

        #region IExternalCmd 成员

        /// <summary>
        /// Only entity 506 does anything here. CmdType 8 is sent as a hold, and every other value
        /// is sent as a release. The method returns an empty string in every case.
        /// </summary>
        public string CallExternalCmd(EntityObject eo, EntityObject eot, int CmdType, string WebUrl)
        {
            try
            {
                switch (eo.EntityMap.EntityID)
                {
                    case 506: //维修服务
                        {
                            // The call is made only if an entity 2275487 row names this class.
                            // That row's primary key becomes the log's ConfigID, while the target
                            // URL comes from the WebUrl argument, not from the row.
                            EntityObject eoStConfig = EntityObjectFactory.GetInstance(eo.Context, 2275487).FindFirst("ClassName={0}", "Jallevex.ExtendPort.Data.WorkflowCall.STWorkFlowCall");
                            if (eoStConfig != null)
                            {
                                STCallRequest parmsCallRequest = GetHoldRequest(eo, CmdType == 8);
                                if (parmsCallRequest == null)
                                    return "";
                                // 请求接口
                                string strResponse = "";
                                string strMessage = "";
                                string parms = JsonConvert.SerializeObject(parmsCallRequest);
                                var response = Post(WebUrl, parms, ref strResponse, ref strMessage);

                                // 记录请求日志
                                if (response != null)
                                {
                                    WorkFlowSaveCall(eo.Context, (int)eoStConfig.PrimaryKeyValue, eo.Context.UserID, null, "", "", parms, strResponse, response.msg, response.success, eo.ToString());
                                }
                                else
                                {
                                    WorkFlowSaveCall(eo.Context, (int)eoStConfig.PrimaryKeyValue, eo.Context.UserID, null, "", "", parms, strResponse, strMessage, false, eo.ToString());
                                }
                            }
                        }
                        break;
                }
            }
            catch (System.Exception e)
            {
            }
            return "";
        }

        #endregion IExternalCmd 成员

        /// <summary>
        /// Sends parms as a UTF-8 JSON POST body and parses the reply into STCallResponse. On
        /// failure it returns null, puts the exception message in strMessage and leaves strResponse
        /// as the caller set it.
        /// </summary>
        private STCallResponse Post(string url, string parms, ref string strResponse, ref string strMessage)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                // The timeout is in milliseconds, so 600000 allows up to ten minutes.
                request.Timeout = 600000;
                request.ContentType = "application/json";

                byte[] postData = Encoding.UTF8.GetBytes(parms);
                // ContentLength must be set before the request stream is opened. It uses the byte
                // count, which exceeds parms.Length once the JSON holds non-ASCII text; for
                // example, the three-character status name 处理中 takes nine UTF-8 bytes.
                request.ContentLength = postData.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(postData, 0, postData.Length);
                    stream.Close();
                }

                // GetResponse throws WebException for non-success HTTP statuses, so those replies
                // go to the catch and their body is never stored in strResponse.
                using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), Encoding.UTF8))
                {
                    strResponse = reader.ReadToEnd();
                    return JsonConvert.DeserializeObject<STCallResponse>(strResponse);
                }
            }
            catch (System.Exception e)
            {
                strMessage = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Loads the bill from EntityID and BillID, returns it through the ref parameter, and maps
        /// the run type to a status: Active gives "01", UnPass gives "02" and Aborted gives "07".
        /// RejectProcess gives "05", "01" or no call at all. Any other run type leaves status null,
        /// which GetServiceOrderStatus maps to the unknown-status name.
        /// </summary>
        public STCallRequest GetRequest(ObjectContext objContext, string url, EntityObject eoInstance, string qalifiedId, string curQalifiedId, string extendData, int UserID, int EntityID, int BillID, WorkFlowRunType runType, ref EntityObject eo)
        {
            STCallRequest parmsCallRequest = new STCallRequest();

            // When the bill is not found, null is returned and the caller stops before it ever
            // uses eoBill.
            eo = EntityObjectFactory.GetInstance(objContext, EntityID).FindObject(BillID);
            if (eo == null)
            {
                return null;
            }

            switch (eo.EntityMap.EntityID)
            {
                case 506:
                    if (eo.GetProperty("ServiceNo").ToString().Trim() != "")
                    {
                        parmsCallRequest.extra_data = eo.GetProperty("ExtData").ToString();
                        parmsCallRequest.ticket_no = eo.GetProperty("ServiceNo").ToString();
                        switch (runType)
                        {
                            case WorkFlowRunType.Active:
                                parmsCallRequest.status = "01"; break;
                            case WorkFlowRunType.RejectProcess:
                                {
							        // A rejection can only be classified from extendData, so blank
							        // data skips the call. Null extendData throws here, outside
							        // the inner try, and ends in WorkFlowRunCall's catch.
							        if(extendData.Trim()==""){
                                        return null;
                                    }
                                    try
                                    {
                                        WorkFlowExtendData wfed = GetWfExtendData(extendData);
                                        int intActionType = 0;
                                        int.TryParse(wfed.ActionID, out intActionType);
                                        // Action 110 is sent as "05". Any other action, including
                                        // a missing or non-numeric ActionID that parses to 0,
                                        // resends "01" only if the bill's last logged request had
                                        // a different status; otherwise nothing is sent.
                                        if (intActionType != 110)
                                        {
                                            if (isPreNotRun(eo))
                                            {
                                                parmsCallRequest.status = "01";
                                            }
                                            else
                                            {
                                                return null;
                                            }
                                        }
                                        else
                                        {
                                            parmsCallRequest.status = "05";
                                        }
                                    }
                                    catch
                                    {
                                        // Malformed extendData, such as fewer than five parts or a
                                        // non-numeric field, makes GetWfExtendData throw, and the
                                        // call is dropped.
                                        return null;
                                    }
                                }
                                break;
                            case WorkFlowRunType.UnPass:
                                parmsCallRequest.status = "02"; break;
                            case WorkFlowRunType.Aborted:
                                parmsCallRequest.status = "07"; break;
                        }
                        parmsCallRequest.community_id = eo.GetRelatedObject("CustomerID").GetRelatedObject("OrganizationID").GetProperty("ExternalCode").ToString();
                        parmsCallRequest.db_number = "";
                        SqlDataReader rdr = new ActSetInfo().GetByDBGuid(objContext.DatabaseGUID);
                        if (rdr != null)
                        {
                            while (rdr.Read())
                            {
                                if (rdr["ActSetNum"] != null)
                                {
                                    parmsCallRequest.db_number = rdr["ActSetNum"].ToString();
                                }
                            }
                            rdr.Close();
                        }
                        parmsCallRequest.status_name = GetServiceOrderStatus(parmsCallRequest.status);
                        EntityObject sysu = EntityObjectFactory.GetInstance(objContext, 38).FindObject(objContext.UserID);
                        parmsCallRequest.op_user_id = sysu == null || sysu.GetProperty("OutUser").ToString().Trim() == "" ? eo.Context.UserID.ToString() : sysu.GetProperty("OutUser").ToString().Trim();
                        parmsCallRequest.op_user_name = sysu == null ? "" : sysu.GetProperty("Name").ToString();
                        parmsCallRequest.op_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        parmsCallRequest.op_content = "";

                        // The approval opinion is taken from the first entity 786 row linked to
                        // the entity 770 row that matches this workflow instance and qalifiedId.
                        // If either lookup finds nothing, op_content stays empty.
                        EntityObject wfOpera = EntityObjectFactory.GetInstance(objContext, 770).FindFirst("WorkflowInstanceID ={0} and QualifiedId={1}", eoInstance.PrimaryKeyValue, qalifiedId);
                        if (wfOpera != null)
                        {
                            EntityObject wfacEO = EntityObjectFactory.GetInstance(objContext, 786).FindFirst("wfAcitvityInstanceID={0}", wfOpera.PrimaryKeyValue);
                            if (wfacEO != null)
                                parmsCallRequest.op_content = wfacEO.GetProperty("AproveOpinion").ToString();
                        }
                    }
                    else
                    {
                        return null;
                    }
                    break;
                default:
                    return null;
            }

            return parmsCallRequest;
        }

        /// <summary>
        /// Looks at the newest log row for this bill in entity 2275488, the entity WorkFlowSaveCall
        /// writes to, and returns true only if that row's request had a status other than "01". No
        /// rows, RequestData that cannot be parsed, or a last status of "01" all give false, so a
        /// rejection never sends "01" twice in a row.
        /// </summary>
        private bool isPreNotRun(EntityObject eo)
        {
            EntityObjectFactory wfsr = EntityObjectFactory.GetInstance(eo.Context, 2275488);
            FetchSpecification fs = new FetchSpecification();
            // Sorting by Date in descending order with FetchLimit 1 picks the most recent attempt,
            // whether it succeeded or not.
            fs.AddSortProperty("Date", SortDirection.Descending);
            fs.Qualifier = new ColumnQualifier("Billno", CompareRelation.Equal, eo.ToString());
            fs.FetchLimit = 1;
            fs.EntityMap = wfsr.EntityMap;
            EntityObjectList eol = wfsr.Find(fs);
            if (eol.Count > 0)
            {
                try
                {
                    STCallRequest pcr = JsonConvert.DeserializeObject<STCallRequest>(eol[0].GetProperty("RequestData").ToString());
                    if (pcr != null && pcr.status != "01")
                        return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        private string GetServiceOrderStatus(string statusCode)
        {

            switch (statusCode)
            {
                case "01":
                    return "处理中";
                case "02":
                    return "已驳回";
                case "03":
                    return "已挂起";
                case "04":
                    return "取消挂起";
                case "05":
                    return "已验收";
                case "06":
                    return "已回访";
                case "07":
                    return "已关闭";
                // Any code not listed, including null, returns the unknown-status name.
                default:
                    return "状态未知";
            }

        }
    }

}
