/*
 * Records and sends WeChat push messages for bills, then stores whether each send succeeded.
 * SaveSendMsg first checks JzCommunityPushMsg for a same-day message of the same type. If there is
 * none, it creates a record in entity 2275694 with Status 1 and saves it. It then calls
 * SendPushMsg, which builds one SendMsgModel from the bill and its related customer and passes it
 * to the remote PusWeChatMsg method. The JSON reply sets the final status, where "0" means sent
 * and anything else means -1. RetryPushMsg resends an existing record through the same SendPushMsg
 * path.
 */
using Jallevex.BusinessObject;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace Jallevex.ExtendPort.Data.WeChatSendMsg
{
    /// <summary>
    /// 推送消息业务类
    /// </summary>
    public class SendMsg : RuntimeBusiLogic
    {
        /// <summary>
        /// 保存并发送消息
        /// </summary>
        /// <param name="EntityID"></param>
        /// <param name="BillID"></param>
        /// <param name="SendMsgType"></param>
        public void SaveSendMsg(int EntityID, int BillID, int SendMsgType)
        {
            // Any exception in the check, create, send or status steps ends up in the catch below.
            try
            {
                string sqlCheck = "";
                //月费账单
                if (SendMsgType == 2 || SendMsgType == 3 || SendMsgType == 4)
                {
                    // The fee reminder types check for duplicates per customer rather than per
                    // bill, so the bill is loaded here to get its CustomerID.
                    EntityObject obj = EntityObjectFactory.GetInstance(Context, EntityID).FindFirst(" ID={0} ", BillID);
                    if (obj != null)
                    {
                        // Only one reminder of each type is sent to a customer per day. For
                        // example, if two bills of the same customer trigger type 2 on the same
                        // day, the second call finds the first row and sends nothing.
                        sqlCheck = string.Format(@" select ID from JzCommunityPushMsg where  CustomerID={0} AND DATEDIFF(day,PushMsgTime,getDate())=0  AND SendMsgType={1} ", obj.GetProperty("CustomerID")?.ToString(), SendMsgType);
                    }
                    else
                    {
                        // If the bill is not found, the method returns without writing a record.
                        return;
                    }
                }
                else
                {
                    // All other types check for duplicates per entity, bill and type on the
                    // current day.
                    sqlCheck = string.Format(@" select ID from JzCommunityPushMsg where EntityID={0} AND BillID={1} AND DATEDIFF(day,PushMsgTime,getDate())=0  AND SendMsgType={2} ", EntityID, BillID, SendMsgType);
                }
                NativeQueryCommand cmd = new NativeQueryCommand();
                cmd.CommandText = sqlCheck;
                DataTable dtCheck = Context.GetDataTableFromDataStore(cmd);
                // A null or empty result means nothing matched today, so a new message is recorded
                // and sent.
                if (dtCheck == null || dtCheck.Rows.Count == 0)
                {
                    EntityObject eo = EntityObjectFactory.GetInstance(Context, EntityID).FindFirst(" ID={0} ", BillID);
                    // Entity 2275694 is the record type that RetryPushMsg later reloads by ID to
                    // resend.
                    var eoMsgCreate = EntityObjectFactory.GetInstance(eo.Context, 2275694).CreateObject();
                    eoMsgCreate.SetProperty("EntityID", eo.EntityMap.EntityID);
                    eoMsgCreate.SetProperty("BillID", eo.PrimaryKeyValue);
                    // A bill with no customer is stored with CustomerID 0.
                    eoMsgCreate.SetProperty("CustomerID", eo.GetProperty("CustomerID") == null ? 0 : eo.GetProperty("CustomerID"));
                    eoMsgCreate.SetProperty("PushMsgTime", DateTime.Now);
                    eoMsgCreate.SetProperty("SendMsgType", SendMsgType);
                    // Status 1 stays on the record if the send below throws, because the catch
                    // only logs the error.
                    eoMsgCreate.SetProperty("Status", 1);
                    // The record is saved here, before the remote call, so it exists even if
                    // sending fails.
                    Context.SaveChanges();
                    string json = SendPushMsg(EntityID, BillID, SendMsgType, eoMsgCreate);
                    
                    LogHelper.Write("WeChatMsgLog", string.Format("SendPushMsg推送消息返回数据：[{0}]", json));
                    // A reply whose "status" is the string "0" marks the record 0. Any other
                    // status, a missing status or a null reply marks it -1.
                    var jObject = (JObject)JsonConvert.DeserializeObject(json);
                    if (jObject != null)
                    {
                        if (jObject["status"]?.ToString() == "0")
                        {
                            eoMsgCreate.SetProperty("Status", 0);
                        }
                        else
                        {
                            eoMsgCreate.SetProperty("Status", -1);
                        }
                    }
                    else
                    {
                        eoMsgCreate.SetProperty("Status", -1);
                    }
                    // This second save stores the final status chosen above.
                    Context.SaveChanges();

                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so the caller never learns that saving or sending
                // failed.
                LogHelper.Write("WeChatMsgLog", string.Format("SaveSendMsg 保存实体消息异常[{0}]:", ex.Message));
            }

        }

        /// <summary>
        /// Resends an existing push record found by ID, reusing its stored EntityID, BillID and
        /// SendMsgType and passing the record itself as the message. Unlike SaveSendMsg, it does no
        /// same-day check and catches no exceptions. If no record matches the ID, it does nothing.
        /// </summary>
        public void RetryPushMsg(int ID)
        {
            EntityObject eo = EntityObjectFactory.GetInstance(Context, 2275694).FindFirst(" ID={0}", ID);
            if (eo != null)
            {
                string json = SendPushMsg(
                    int.Parse(eo.GetProperty("EntityID")?.ToString()),
                    int.Parse(eo.GetProperty("BillID")?.ToString()),
                    int.Parse(eo.GetProperty("SendMsgType")?.ToString()),
                    eo);
                // The same rule as SaveSendMsg applies: "0" means success, and anything else,
                // including a null reply, writes "-1".
                var jObject = (JObject)JsonConvert.DeserializeObject(json);
                if (jObject != null)
                {
                    if (jObject["status"]?.ToString() == "0")
                    {
                        eo.SetProperty("status", "0");
                    }
                    else
                    {
                        eo.SetProperty("status", "-1");
                    }
                }
                else
                {
                    eo.SetProperty("status", "-1");
                }

                Context.SaveChanges();
            }
            
        }

        /// <summary>
        /// 推送消息实体
        /// </summary>
        /// <param name="EntityID"></param>
        /// <param name="SendMsgType"></param>
        /// <param name="BillID"></param>
        private string SendPushMsg(int EntityID, int BillID, int SendMsgType, EntityObject SendMsgCreate)
        {
            // Loads the bill again and builds the message content from it. The text, link and
            // LinksID are chosen by SendMsgType.
            EntityObject eoBill= EntityObjectFactory.GetInstance(Context, EntityID).FindFirst(" ID={0} ", BillID);
            List<SendMsgModel> list = new List<SendMsgModel>();
            //消息关联实体
            int LinksID = 0;
            SendMsgModel model = new SendMsgModel();
            // Ticks counts 100-nanosecond intervals, so every message built at a different moment
            // gets a different det_id.
            long det_id= DateTime.Now.Ticks;
            model.Customer = eoBill.GetRelatedObject("CustomerID").GetProperty("Name") ?.ToString();
            model.address= eoBill.GetRelatedObject("CustomerID").GetRelatedObject("OrganizationID").GetProperty("Name")?.ToString();
            model.EntityID = eoBill.EntityMap.EntityID;
            model.client_code= eoBill.GetRelatedObject("CustomerID").GetProperty("ClientCode")?.ToString();
            model.BillNo = eoBill.GetProperty("BillNo")?.ToString();
            model.det_id = det_id;
            // For types 0 to 4, the title, note and other text depend on the type. For any other
            // type, only the common customer and bill fields are set and LinksID stays 0.
            switch (SendMsgType)
            {
                //工程消息发送
                case 0:
                    // In type 0, only bills of the three entities handled below get a title, note
                    // and url. For any other entity these stay null and LinksID stays 0.
                    if (eoBill.EntityMap.EntityID == 462)//装修
                    {
                        model.title = "装修入场提醒";
                        model.note = "尊敬的客户，您的装修申请审批已通过，请至物业服务中心领取施工许可证。";
                        model.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        model.Schedule = "装修申请已通过";
                        model.url = "/pages/index_item/pages/decoration_application/decoration_application_form/index?clientcode=" + model.client_code;
                        LinksID = 8;//点击访问的实体类型 工程
                    }
                    if (eoBill.EntityMap.EntityID == 506)//物业报修
                    {
                        model.title = "物业报修受理提醒";
                        model.note = "尊敬的客户，您的物业报修已受理。";
                        model.Schedule = "物业报修已受理";
                        model.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        model.url = "/pages/index_item/pages/online_repair/service_application_form/index?clientcode=" + model.client_code;
                        LinksID = 8;//点击访问的实体类型 工程
                    }
                    if (eoBill.EntityMap.EntityID == 510)//投诉建议
                    {
                        model.title = "投诉建议受理提醒";
                        model.note = "尊敬的客户，您的投诉建议已受理。";
                        model.Schedule = "投诉建议已受理";
                        model.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        model.url = "/pages/index_item/pages/complaint_suggestion/complaint_suggestion_form/index?clientcode=" + model.client_code;
                        LinksID = 8;//点击访问的实体类型 工程
                    }
                    break;
                case 1:
                    LinksID = 6;
                    model.title = "合同到期提醒";
                    // The bill's EndDate is parsed and reformatted as year-month-day only.
                    model.EndDate=DateTime.Parse(eoBill.GetProperty("EndDate") ?.ToString()).ToString("yyyy-MM-dd");
                    model.note = "尊敬的客户，您的租赁合同即将到期，请联系管家及时办理续约手续。";
                    break;
                case 2:
                    model.note = "您当月费用已生成，请按时缴费";
                    model.title = "缴费提醒";
                    model.url = "/pages/index_item/pages/property_pay/index?clientcode="+ model.client_code;
                    // Type 2 sums amounts by the bill's PreparerDate. The total is shown with two
                    // decimals and a yuan suffix, so a total of 1234.5 becomes "1234.50元".
                    model.fee = getAmountSum(eoBill.GetProperty("CustomerID")?.ToString(), eoBill.GetProperty("PreparerDate") ?.ToString(), SendMsgType).ToString("0.00") + "元";
                    LinksID = 7;
                    break;
                case 3:
                    model.note = "请尽快缴费，逾期将产生滞纳金";
                    model.title = "缴费提醒";
                    model.url = "/pages/index_item/pages/property_pay/index?clientcode=" + model.client_code;
                    // Types 3 and 4 sum amounts by ShouldTollDate instead of PreparerDate.
                    model.fee = getAmountSum(eoBill.GetProperty("CustomerID") ?.ToString(), eoBill.GetProperty("ShouldTollDate") ?.ToString(), SendMsgType).ToString("0.00") + "元";
                    LinksID = 7;
                    break;
                case 4:
                    model.note = "您已产生滞纳金，请尽快缴费";
                    model.title = "逾期缴费提醒";
                    model.url = "/pages/index_item/pages/property_pay/index?clientcode=" + model.client_code;
                    model.fee = getAmountSum(eoBill.GetProperty("CustomerID") ?.ToString(), eoBill.GetProperty("ShouldTollDate") ?.ToString(), SendMsgType).ToString("0.00") + "元";
                    LinksID = 7;
                    break;
                default:
                    break;
            }

            // The list passed to the remote method always holds exactly this one model.
            list.Add(model);
            
            // The company number comes from the customer's organization, not from the bill itself.
            string CompanyNumber = GetCompanyNumber(eoBill.GetRelatedObject("CustomerID"));

            // The remote call receives the push record's key, the company number, the list and
            // LinksID, and its result is cast to the JSON string that the callers parse.
            return (string)eoBill.Context.GetRemoteObjectProxy("Jallevex.PropertyManageMent.Data.dll", "Jallevex.PropertyManageMent.Data.MobileApplication.NoteCheckData").Invoke("PusWeChatMsg",
                SendMsgCreate.PrimaryKeyValue,//推送消息ID
                CompanyNumber,//公司编号
                list,//推送消息列表
                LinksID//消息来源到微信小程序时用于，判断点击打开相应的页面
                );

        }

        /// <summary>
        /// 获取应收总金额
        /// </summary>
        /// <param name="CustomerID"></param>
        /// <returns></returns>
        private decimal getAmountSum(string CustomerID, string DateTime, int SendMsgType)
        {
            // Adds up ActualAmount over three toll tables, counting only rows with CheckID>0 for
            // the customer. Placeholder {1} takes the date filter built below.
            string Sql = @"select sum(ActualAmount) ActualAmount from (
                            select ActualAmount from jzGeneralToll where CheckID>0 AND CustomerID={0}  {1}
                            Union All
                            select ActualAmount from jzMeterToll where  CheckID>0 AND CustomerID={0}  {1}
                            Union All
                            select ActualAmount from jzTempToll where  CheckID>0 AND CustomerID={0}  {1} 
                        ) a";
            // Single quotes in the date text are doubled so the value stays inside its SQL string
            // literal.
            string dateText = DateTime == null ? null : DateTime.Replace("'", "''");
            switch (SendMsgType)
            {
                // Type 2 matches rows whose PreparerDate falls on the same day as the given date.
                case 2:
                    Sql = string.Format(Sql, CustomerID, " AND DATEDIFF(day,'" + dateText + "',PreparerDate)=0 ");
                    break;
                case 3:
                // Types 3 and 4 match on ShouldTollDate instead.
                case 4:
                    Sql = string.Format(Sql, CustomerID, " AND DATEDIFF(day,'" + dateText + "',ShouldTollDate)=0 ");
                    break;
                default:
                    // Other types return 0 without running any query.
                    return 0;
            }

            NativeQueryCommand cmd = new NativeQueryCommand();
            cmd.CommandText = Sql;
            DataTable dtAmount = Context.GetDataTableFromDataStore(cmd);
            if (dtAmount != null && dtAmount.Rows.Count > 0)
            {
                decimal amount;
                // SUM over no matching rows gives a database null, which becomes an empty string.
                // TryParse then fails, and the method returns 0.
                if (decimal.TryParse(dtAmount.Rows[0]["ActualAmount"]?.ToString(), out amount))
                {
                    return amount;
                }
            }
            return 0;
        }

        /// <summary>
        /// Despite the parameter name, SendPushMsg passes the customer object here. Its
        /// OrganizationID selects the system profile value for setting 456.
        /// </summary>
        private string GetCompanyNumber(EntityObject eoBill)
        {
            object objVal = SystemProfile.GetSystemProfileValueByID(eoBill.Context.Clone(), 456, (int)eoBill.GetProperty("OrganizationID"));
            if (objVal != null)
            {
                return objVal.ToString();
            }
            // If no profile value exists, an empty company number is returned.
            return "";
        }
    }
}
