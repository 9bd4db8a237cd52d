/*
 * Looks up houses and customers through the entity factories, builds and runs a SQL query that
 * finds water or electricity readings that should trigger an SMS alert, sends those messages, and
 * records them in the note log. A note plan entity goes into getPowerNoteSQL, which
 * getPowerNoteNums runs only to count rows. SendNoteMessage sends JTNoteMsg items and always
 * finishes by passing the sent ones to SaveNoteLog, which writes the generated log IDs back into
 * the same message objects. CheckIsLimit tells a caller whether the current time falls outside the
 * plan's sending window. The request and response classes carry meter web API data, and the
 * request classes turn themselves into JSON through their ToString overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using System.Collections;
using Jallevex.Core.Qualifiers;
using Jallevex.Framework;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Jallevex.Common;
using System.Reflection;
using System.Globalization;

namespace Jallevex.ExtendPort.Data.QuariTro
{
    /// <summary>
    /// 公用方法
    /// </summary>
    public class CommonWeb
    {
        /// <summary>
        /// 调试状态，控制不调用推送，短信等
        /// </summary>
        public const bool isDebug = true;

        /// <summary>
        /// 租赁信息推送客户端
        /// </summary>
        public static webService PowerWebClient;

        #region 房屋相关
        /// <summary>
        /// Returns the house entity's ToString() text, or an empty string when the context is null,
        /// the ID is not positive or no house has that key.
        /// </summary>
        public static string getHouseNumberByHouseID(ObjectContext objContext, int HouseID)
        {
            if (objContext == null || HouseID <= 0) return "";
            EntityObjectFactory eofHouse = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.House);
            eofHouse.IsGetNoDataAccess = true;
            EntityObject eoHouse = eofHouse.FindObject(HouseID);
            if (eoHouse != null) return eoHouse.ToString();
            return "";
        }

        /// <summary>
        /// A house's room tag is stored in its FitmentDescription property, which is the same
        /// column getHouseByRoomtag searches.
        /// </summary>
        public static string getRoomTagByHouseID(ObjectContext objContext, int HouseID)
        {
            if (objContext == null || HouseID <= 0) return "";
            EntityObjectFactory eofHouse = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.House);
            eofHouse.IsGetNoDataAccess = true;
            EntityObject eoHouse = eofHouse.FindObject(HouseID);
            // Returns an empty string if FitmentDescription is null.
            if (eoHouse != null) return Convert.ToString(eoHouse.GetProperty("FitmentDescription"));
            return "";
        }


        /// <summary>
        /// Returns 0 when the tag is empty, the context is null or no house matches, so 0 cannot be
        /// told apart from a real key.
        /// </summary>
        public static int getHouseIDByRoomtag(ObjectContext objContext, string RoomTag)
        {
            EntityObject eoHouse = getHouseByRoomtag(objContext, RoomTag);
            if (eoHouse != null) return (int)eoHouse.PrimaryKeyValue;
            return 0;
        }

        public static EntityObject getHouseByRoomtag(ObjectContext objContext, string RoomTag)
        {
            if (objContext != null && !string.IsNullOrEmpty(RoomTag))
            {
                EntityObjectFactory eofHouse = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.House);
                eofHouse.IsGetNoDataAccess = true;

                // FindFirst returns a single house, so if several houses share a tag only one of
                // them is returned.
                return eofHouse.FindFirst("FitmentDescription={0}", RoomTag);
            }
            return null;
        }

        /// <summary>
        /// Reads only the first HouseInhibit row for the house and picks one customer in the order
        /// resident, lessee, owner.
        /// </summary>
        public static EntityObject getCustomerByHouseID(ObjectContext objContext, int HouseID)
        {
            if (objContext != null && HouseID > 0)
            {
                EntityObjectFactory eofHouseInhibit = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.HouseInhibit);
                eofHouseInhibit.IsGetNoDataAccess = true;
                EntityObject eoHouseInhibit = eofHouseInhibit.FindFirst("HouseID={0}", HouseID);
                if (eoHouseInhibit != null)
                {
                    int nCusID = Convert.ToInt32(eoHouseInhibit.GetProperty("ResidentID"));
                    // A value of zero or less falls through to the next role. For example,
                    // ResidentID 0 and LesseeID 57 yield customer 57, and OwnerID is never read.
                    if (nCusID <= 0) nCusID = Convert.ToInt32(eoHouseInhibit.GetProperty("LesseeID"));
                    if (nCusID <= 0) nCusID = Convert.ToInt32(eoHouseInhibit.GetProperty("OwnerID"));
                    if (nCusID > 0)
                    {
                        EntityObjectFactory eofCustomer = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.Customer);
                        eofCustomer.IsGetNoDataAccess = true;
                        return eofCustomer.FindObject(nCusID);
                    }

                }
            }

            return null;
        }
        //房屋可用
        public static EntityObjectList getHouseRoomTagEntityList(ObjectContext objContext, ArrayList aryID)
        {
            // Returns null only when the context is null. A null or empty ID list drops the ID
            // filter, so every house that has a tag and is not forbidden is returned.
            if (objContext == null) return null;
            EntityObjectFactory eofHouse = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.House);
            eofHouse.IsGetNoDataAccess = true;
            FetchSpecification query = new FetchSpecification(eofHouse.EntityMap);
            query.IsGetNoDataAccess = true;
            if (aryID != null && aryID.Count > 0)
            {
                // All three conditions must hold: the ID is in the list, FitmentDescription is not
                // empty, and Forbidden is false.
                query.Qualifier = new AndQualifier(new InValuesQualifier("ID", aryID),
                                                   new ColumnQualifier("FitmentDescription", new NotEqualPredicate("")),
                                                   new ColumnQualifier("Forbidden", new EqualsPredicate(false))
                );
            }
            else
            {
                query.Qualifier = new AndQualifier(new ColumnQualifier("FitmentDescription", new NotEqualPredicate("")),
                                                   new ColumnQualifier("Forbidden", new EqualsPredicate(false))
                                                  );
            }
            return eofHouse.Find(query);
        }

        public static EntityObjectList getHouseEntityList(ObjectContext objContext, ArrayList HouseIDs)
        {
            // Returns null, not an empty list, when the context is null or no IDs are given, so
            // callers must check for null.
            if (objContext != null && HouseIDs != null && HouseIDs.Count > 0)
            {
                EntityObjectFactory eofHouse = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.House);
                eofHouse.IsGetNoDataAccess = true;
                FetchSpecification query = new FetchSpecification(eofHouse.EntityMap);
                query.IsGetNoDataAccess = true;
                query.Qualifier = new InValuesQualifier("ID", HouseIDs);
                return eofHouse.Find(query);
            }
            return null;
        }

        #endregion

        #region 读取数据
        /// <summary>
        /// Returns an empty string for a null or forbidden plan, and getPowerNoteNums reports that
        /// as an invalid plan. Otherwise it returns the text of a query with one row per customer
        /// and house that is due an alert.
        /// </summary>
        public static string getPowerNoteSQL(EntityObject eo)
        {
            if (eo == null) return "";
            EntityObjectList roomList = eo.GetChildEntityObjects((int)EnumEntity.PowerNoteRoom);
            if (Convert.ToBoolean(eo.GetProperty("Forbidden"))) return "";
            int nOrgID = Convert.ToInt32(eo.GetProperty("OrganizationID"));
            bool isAllRoom = false;
            List<int> aryRoomID = new List<int>();
            // A plan with no child room rows covers every house under its organization tree, so
            // the HouseID filter is left out.
            if (roomList == null || roomList.Count == 0)
            {
                isAllRoom = true;
            }
            else
            {
                foreach (EntityObject subeo in roomList)
                {
                    aryRoomID.Add(Convert.ToInt32(subeo.GetProperty("HouseID")));
                }
            }

            // NoteType 1 selects the electricity columns, and any other value selects water. The
            // same NoteType is later matched against ReChargeType.
            bool isElec = (Convert.ToInt32(eo.GetProperty("NoteType")) == 1);

            string strWhere = "";
            // The {0} placeholder is filled later with the column name. Min 0 and Max 50 give "
            // and {0}<= 50". Min 10 and Max 50 give both bounds. Min 10 and Max 0 give only the
            // lower bound. When neither value is positive, no range filter is added.
            if (Convert.ToDecimal(eo.GetProperty("MinValue")) == 0 && Convert.ToDecimal(eo.GetProperty("MaxValue")) > 0) //只写最大值
            {
                strWhere = " and {0}<= " + eo.GetProperty("MaxValue").ToString();
            }
            else if (Convert.ToDecimal(eo.GetProperty("MinValue")) > 0 && Convert.ToDecimal(eo.GetProperty("MaxValue")) > 0)
            {
                strWhere = " and {0}>= " + eo.GetProperty("MinValue").ToString() + " and {0} <=" + eo.GetProperty("MaxValue").ToString();
            }
            else if (Convert.ToDecimal(eo.GetProperty("MinValue")) > 0 && Convert.ToDecimal(eo.GetProperty("MaxValue")) == 0)
            {
                strWhere = " and {0}>= " + eo.GetProperty("MinValue").ToString();
            }

            if (!isAllRoom)
            {
                // The room IDs are joined into an IN list, so houses 3 and 7 add " and HouseID In
                // (3,7)".
                strWhere += string.Format( " and HouseID In ({0})", string.Join(",", aryRoomID.ToArray()));
            }

            int onceDays = Convert.ToInt32(eo.GetProperty("OnceDays"));
            string strOnceDays = "";
            // With OnceDays above 0, a house that was already alerted can qualify again once its
            // latest send is at least that many days old. With 0, only houses that have never been
            // alerted for this plan, or that have recharged since, can qualify.
            if (onceDays > 0)    //每次预警间隔天数
            {
                strOnceDays = string.Format(" or d.SendTime<=DateAdd(day,-{0},getdate())", onceDays);
            }


            StringBuilder strSql = new StringBuilder();
            strSql.Append(string.Format(@" select b.CustomerID as CusID,c.Name as CusName,c.Phone,h.Number as HouseNumber,o.ID as OrgID,o.Name as OrgName,
                                    b.ReadValue,b.Amount,b.ReadDate,b.HouseID 
                                          from "));
            if (isElec)
            {
                // For electricity, the range filter applies to ElecValue, and ElecAccount becomes
                // the Amount column.
                strSql.Append(string.Format(@"(select ID,CustomerID,HouseID,ElecValue  as ReadValue,ElecAccount as Amount, ElecLastQuery  as ReadDate 
                                             from jzPowerHouseWaterElec where 1=1 {0}) as b ",string.Format(strWhere,"ElecValue")));
            }
            else
            {
                // For water, the range filter applies to WaterAccount, the balance column, rather
                // than to WaterValue.
                strSql.Append(string.Format(@"(select ID,CustomerID,HouseID,WaterValue as ReadValue,WaterAccount as Amount,WaterLastQuery as ReadDate
                                              from jzPowerHouseWaterElec where 1=1 {0}) as b ",string.Format(strWhere,"WaterAccount")));
            }


            // The organization subquery keeps the plan's own organization plus all of its children
            // from the hierarchy table. The union adds the parent ID itself.
            strSql.Append(string.Format(@" inner join jzHouse h on h.ID=b.HouseID
                                          inner join (select ID,name from jzOrganization 
                                                      where id in (select ChildID from jzOrganization_hiberarchy where parentID={0} union all select {0})
                                                      ) o on o.ID=h.OrganizationID",
                                                      nOrgID));

            // The inner join drops customers whose mobile number is blank after trimming.
            strSql.Append(string.Format(@" inner join (select ID, Name,Mobile as Phone,OrganizationID,Number from jzCustomer where ltrim(rtrim(Mobile))<>'') c on b.CustomerID=C.ID "));

            // d holds the latest send time per customer and house for this plan, ignoring
            // cancelled logs. SendTime is used when its year is after 1799, otherwise MsgTime.
            strSql.Append(string.Format(@" left join (SELECT CustomerID,HouseID,MAX(SendTime) AS SendTime
                                                     FROM    (select ID,CustomerID,HouseID,case when year(SendTime)>1799 then SendTime else MsgTime end as SendTime 
                                                               from jzPowerNoteLog where PowerNoteID={0} and IsCancel=0) dd GROUP BY CustomerID,HouseID
                                                     ) d on d.HouseID=b.HouseID and d.CustomerID=b.CustomerID ", eo.PrimaryKeyValue));
            // g joins the log row that matches that latest time again, so the where clause can
            // compare the reading recorded at the last alert.
            strSql.Append(string.Format(@" left join  jzPowerNoteLog  g on d.HouseID=g.HouseID and d.CustomerID=g.CustomerID and d.SendTime=g.SendTime and g.PowerNoteID={0} and g.IsCancel=0
                                                          ", eo.PrimaryKeyValue));

            // v holds the latest successful recharge of the plan's note type for each customer and
            // house.
            strSql.Append(string.Format(@" left join (SELECT CustomerID,HouseID, MAX(ReChargeTime)  as ReChargeTime
                                   FROM jzPowerHouseWaterElecReCharge where  ReChargeType = {0} AND IsSuccess = 1 group by  CustomerID,HouseID
                                      ) v on v.HouseID=b.HouseID and v.CustomerID=b.CustomerID",(int)eo.GetProperty("NoteType")));

            if (isElec)
            {
                // A row qualifies when a recharge happened after the last alert, or when there was
                // no earlier alert (or the interval has passed) and the current reading differs
                // from the last logged one. A missing log value counts as 0.
                strSql.Append(string.Format(@" where ltrim(rtrim(h.FitmentDescription))<>'' 
and c.id is not null 
and ((v.CustomerID >0 and v.ReChargeTime> d.SendTime) or ((d.HouseID is Null {0}) and isNull(g.ReadValue,0)<>b.ReadValue))
 ", strOnceDays, onceDays));
            }
            else
            {
                // Water compares the Amount column, the account balance, against the logged
                // ReadValue instead of comparing the meter reading.
                strSql.Append(string.Format(@" where ltrim(rtrim(h.FitmentDescription))<>'' 
and c.id is not null 
and ((v.CustomerID >0 and v.ReChargeTime> d.SendTime) or ((d.HouseID is Null {0}) and isNull(g.ReadValue,0)<>b.Amount))
 ", strOnceDays, onceDays));
            }
             
            return strSql.ToString();
        }


        /// <summary>
        /// Returns true only when the plan's query yields rows, with iNum set to the row count. An
        /// invalid plan, no rows or an exception each return false, with the reason or the
        /// exception text in strMessage.
        /// </summary>
        public static bool getPowerNoteNums(ObjectContext objContext, EntityObject eo, out int iNum, out string strMessage)
        {
            iNum = 0;
            strMessage = "";
            string strSql = getPowerNoteSQL(eo);
            if (string.IsNullOrEmpty(strSql))
            {
                strMessage = "方案无效";
                return false;
            }
            try
            {
                NativeQueryCommand command = new NativeQueryCommand();
                command.CommandText = strSql;
                DataTable dt = objContext.DataStore.GetDataTable(objContext.ConnectionString, command);
                if (dt.Rows.Count == 0)
                {
                    strMessage = "没有需要发送短信的水电提示信息!";
                    return false;
                }
                iNum = dt.Rows.Count;
                return true;
            }
            catch (Exception ex)
            {
                strMessage = ex.ToString();
                return false;
            }
        }


        #endregion

        #region 消息发送
        /// <summary>
        /// 手机号码校验
        /// </summary>
        /// <param name="tel"></param>
        /// <returns></returns>
        public static bool CheckTelephone(string tel)
        {
            bool isPhone = false;
            if (string.IsNullOrEmpty(tel)) return false;

            // The pattern is not anchored, so any string that contains eleven digits starting with
            // 1 and a second digit from 2 to 9 passes. Both "13812345678" and "tel:13812345678
            // ext" match, while "11812345678" does not.
            Regex rxPhone = new Regex(@"1[2-9][0-9]\d{8}");
            if (rxPhone.IsMatch(tel))
            {
                isPhone = true;
            }
            return isPhone;
        }

        /// <summary>
        /// 发短息
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="lstContent"></param>
        /// <param name="sMessage"></param>
        /// <returns></returns>
        public static bool SendNoteMessage(ObjectContext objContext, List<JTNoteMsg> lstContent, out string sMessage)
        {
            sMessage = "";
            // The SMS sender is created by reflection from the Jallevex.WorkflowSMS assembly, and
            // its constructor receives the database GUID. This call is outside the try block, so a
            // failure here reaches the caller and nothing is logged.
            IWorkflowSMS workflowSMS = (IWorkflowSMS)Activator.CreateInstance("Jallevex.WorkflowSMS", "Jallevex.Workflow.SMS.SMSSentor", false, BindingFlags.CreateInstance, null,
                                                                              new object[] { new Guid(objContext.DatabaseGUID) }, CultureInfo.InvariantCulture, null, null).Unwrap();

            string strphone = "";
            bool isSuccess = false;
            List<JTNoteMsg> lstContent1 = new List<JTNoteMsg>();  //只保存发送成功的信息
            StringBuilder strMsg = new StringBuilder();
            try
            {
                foreach (JTNoteMsg jtmessage in lstContent)
                {
                    // Messages with a blank or non-matching phone are skipped without any entry in
                    // the result text or in the log.
                    if (jtmessage.Phone.Trim() != string.Empty)
                    {
                        strphone = jtmessage.Phone.Trim();
                        if (CheckTelephone(strphone))
                        {
                            workflowSMS.SendSms(0, strphone, jtmessage.Content,objContext.UserID);
                            // A message is kept for logging only after SendSms returns without
                            // throwing.
                            lstContent1.Add(jtmessage);

                            strMsg.AppendLine(string.Format("[{0}][{1}][{2}][{3}]短信已发送", jtmessage.OrgName, jtmessage.HouseNumber, jtmessage.Customer, strphone));
                        }

                    }
                }
                // Reached only when the whole loop completes. An exception stops the remaining
                // messages and leaves the result false.
                isSuccess = true;
            }
            catch (Exception ex)
            {
                // strphone still holds the number that was being processed when the exception was
                // thrown.
                strMsg.AppendLine(string.Format("号码[{0}]发送失败:{1}", strphone,ex.ToString()));
            }
            finally
            {
                string strSubMsg;
                // Because this runs in finally, messages already sent before a failure are still
                // logged as sent. When none were sent, SaveNoteLog's "nothing to save" text is
                // appended to the result.
                SaveNoteLog(objContext, true, lstContent1, out strSubMsg);  //仅保存发送成功的
                if (!string.IsNullOrEmpty(strSubMsg))
                {
                    strMsg.AppendLine(string.Format("短信发送记录保存:{0}",strSubMsg));
                }
               
            }
            sMessage = strMsg.ToString();
            return isSuccess;
        }

        /// <summary>
        /// 保存需要发送的短信记录   IsSave 为true保存并设置为已发送  否则仅仅保存干净记录
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="lstContent"></param>
        /// <param name="sMessage"></param>
        /// <returns></returns>
        public static bool SaveNoteLog(ObjectContext objContext, bool IsSave, List<JTNoteMsg> lstContent, out string sMessage)
        {
            // An empty or null list counts as success, but the message is still filled in.
            sMessage = "";
            try
            {
                if (lstContent == null || lstContent.Count == 0)
                {
                    sMessage = "没有需要保存的记录";
                    return true;
                }
                // Keyed by the message object reference, because JTNoteMsg does not override
                // equality. It maps each newly created log entity to its message so that the
                // generated key can be copied back after saving.
                Hashtable htLst = new Hashtable();

                EntityObjectFactory eofNoteLog = EntityObjectFactory.GetInstance(objContext, (int)EnumEntity.PowerNoteLog);
                eofNoteLog.IsGetNoDataAccess = true;
                foreach (JTNoteMsg noteitem in lstContent)
                {
                    // An existing log is updated when LogID finds one. Otherwise a new entity is
                    // created, and only a new one gets the plan, house, customer, creation time
                    // and reading.
                    EntityObject eoNoteLog = eofNoteLog.FindObject(noteitem.LogID);
                    if (eoNoteLog == null)
                    {
                        eoNoteLog = eofNoteLog.CreateObject();
                        eoNoteLog.SetProperty("PowerNoteID", noteitem.ProjectID);
                        eoNoteLog.SetProperty("HouseID", noteitem.HouseID);
                        eoNoteLog.SetProperty("CustomerID", noteitem.CustomerID);
                        eoNoteLog.SetProperty("MsgTime", Toolkit.GetServerTime(objContext));
                        eoNoteLog.SetProperty("ReadValue", noteitem.ReadValue);
                        htLst[noteitem] = eoNoteLog;
                    }
                    eoNoteLog.SetProperty("OrganizationID", noteitem.OrgID);
                    eoNoteLog.SetProperty("Mobile", noteitem.Phone);
                    eoNoteLog.SetProperty("Content", noteitem.Content);
                    eoNoteLog.SetProperty("SysUserID", objContext.UserID);
                    // When IsSave is true, the log is marked as sent and not cancelled, with the
                    // server time as SendTime. When it is false, the record is saved with its send
                    // fields left as they were.
                    if (IsSave)
                    {
                        eoNoteLog.SetProperty("IsSend", true);
                        eoNoteLog.SetProperty("SendTime", Toolkit.GetServerTime(objContext));
                        eoNoteLog.SetProperty("IsCancel", false);
                    }

                }
                // A single SaveChanges covers every log, so the new primary keys can be read only
                // after this call.
                objContext.SaveChanges();
                //赋值                
                if (htLst != null && htLst.Count > 0)
                {
                    foreach (JTNoteMsg noteitem in lstContent)
                    {
                        if (htLst.ContainsKey(noteitem))
                        {
                            // Writes the generated key back into the caller's message, so a second
                            // call with the same list updates the same rows instead of creating
                            // duplicates.
                            noteitem.LogID = Convert.ToInt32(((EntityObject)htLst[noteitem]).PrimaryKeyValue);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Discards all pending changes in the shared context, not only the log entities
                // from this call.
                objContext.RejectChanges();
                sMessage = ex.ToString();
                return false;
            }
        }
        #endregion

        /// <summary>
        /// 当前时间是否属于发送时间限制
        /// </summary>
        /// <param name="eoNoteProject"></param>
        /// <returns></returns>
        public static bool CheckIsLimit(EntityObject eoNoteProject)
        {
            // True means the current time is outside the plan's window. Only the hour and minute
            // of BegTime and EndTime count, and the local clock is used. Equal start and end times
            // never limit sending.
            if (eoNoteProject == null) return false;
            DateTime begTime = Convert.ToDateTime(eoNoteProject.GetProperty("BegTime"));
            DateTime endTime = Convert.ToDateTime(eoNoteProject.GetProperty("EndTime"));

            int nBegM = begTime.Hour*60+begTime.Minute;
            int nEndM = endTime.Hour * 60 + endTime.Minute;

            bool isLimit = false;

            if (nBegM != nEndM)
            {
                int nCurrentM = DateTime.Now.Hour*60+DateTime.Now.Minute;

                if (nBegM < nEndM) //正常情况
                {
                    // For a window of 08:00 to 20:00 (480 to 1200 minutes), 21:00 (1260) is
                    // limited, and both endpoints are allowed.
                    if (!(nBegM <= nCurrentM && nCurrentM <= nEndM))
                        isLimit = true;             //不在时间内
                }
                else if (nBegM > nEndM) //跨天的情况
                {
                    // For a window that spans midnight, such as 22:00 to 06:00 (1320 to 360),
                    // 03:00 (180) is allowed and 12:00 (720) is limited.
                    if (!(nBegM <= nCurrentM || nCurrentM <= nEndM))
                        isLimit = true;             //不在时间内
                }
            }
            return isLimit;
        }

    }

    /// <summary>
    /// 请求基础类
    /// </summary>
    [Serializable]
    public class RequestBase
    {
        /// <summary>
        /// 房间的唯一标识
        /// </summary>
        public string roomTag { get; set; }

        /// <summary>
        /// 调用接口获取到Token
        /// </summary>
        public string mtoken { get; set; }
    }

    /// <summary>
    /// 批量请求基础类
    /// </summary>
    [Serializable]
    public class RequestBatchBase
    {
        /// <summary>
        /// 最后一次读表的数值
        /// </summary>
        public DateTime date { get; set; }

        /// <summary>
        /// 调用接口获取到Token
        /// </summary>
        public string mtoken { get; set; }
    }

    /// <summary>
    /// 基础响应类
    /// </summary>
    [Serializable]
    public class ResponseBase
    {
        /// <summary>
        /// 响应的错误码
        /// 1:请求的token为空
        /// 2:无效的token
        /// 3:token格式错误
        /// 4:请求的参数为空
        /// 5:房间的roomTag为空
        /// 6:请求的参数格式错误
        /// </summary>
        public int errCode { get; set; }

        /// <summary>
        /// 响应的错误信息
        /// </summary>
        public string errMsg { get; set; }
    }

    /// <summary>
    /// 响应返回的TOKEN
    /// </summary>
    [Serializable]
    public class ResponseToken : ResponseBase
    {
        /// <summary>
        /// 响应的结果
        /// </summary>
        public ResultValueToken result { get; set; }
    }

    /// <summary>
    /// 响应的结果
    /// </summary>
    [Serializable]
    public class ResultValueToken
    {
        /// <summary>
        /// 系统编号
        /// </summary>
        public string systemNum { get; set; }

        /// <summary>
        /// 新生成的token
        /// </summary>
        public string token { get; set; }

        /// <summary>
        /// token的过期时间
        /// </summary>
        public string expireTime { get; set; }
    }

    /// <summary>
    /// 请求充值
    /// </summary>
    public class RequestRecharge : RequestBase
    {
        /// <summary>
        /// 充值交易金额
        /// </summary>
        public string czje { get; set; }

        public string strTrace { get; set; }

        /// <summary>
        /// 转换成json格式串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The JSON includes the inherited roomTag and mtoken, with property names exactly as
            // they are declared.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// 响应充值
    /// </summary>
    [Serializable]   
    public class ResponseRecharge : ResponseBase
    {
    }

    /// <summary>
    /// 请求批量抄表     注意  这个有些特殊
    /// </summary>
    public class RequestReadValueBatchEW : RequestBatchBase
    {
        /// <summary>
        /// 转换成json格式串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Serializes date with Newtonsoft's default ISO 8601 date format, together with
            // mtoken.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// 请求获取电费的信息
    /// </summary>    
    [Serializable]
    public class RequestQueryElecState
    {
        /// <summary>
        /// 房间的唯一标识
        /// </summary>
        public string roomTag { get; set; }

        /// <summary>
        /// 调用接口获取到Token
        /// </summary>
        public string mtoken { get; set; }
     
        /// <summary>
        /// 转换成json格式串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// 响应的电表基础类
    /// </summary>
    [Serializable]
    public class ResponseElecState : ResponseBase
    {
        /// <summary>
        /// 响应的结果
        /// </summary>
        public ResultValueElecState result { get; set; }
    }

    /// <summary>
    /// 响应的结果
    /// </summary>
    [Serializable]
    public class ResultValueElecState
    {
        /// <summary>
        /// 房间的唯一标识
        /// </summary>
        public string roomtag { get; set; }

        /// <summary>
        /// 房间的物理地址
        /// </summary>
        public string zhaddress { get; set; }

        /// <summary>
        /// 电表状态，1:拉闸，0:合闸
        /// </summary>
        public int dbstate { get; set; }

        /// <summary>
        /// 响应的报文
        /// </summary>
        public string message { get; set; }
    }

    /// <summary>
    /// 响应获取批量水表数据的基础类
    /// </summary>
    [Serializable]
    public class ResponseReadResidueBatchValue : ResponseBase
    {
        /// <summary>
        /// 响应的结果
        /// </summary>
        public List<ResultValueBatch> result { get; set; }
    }

    /// <summary>
    /// 返回结果
    /// </summary>
    [Serializable]
    public class ResultValueBatch
    {
        /// <summary>
        /// 剩余金额
        /// </summary>
        public string residueValue { get; set; }

        /// <summary>
        /// 读表数值
        /// </summary>
        public string readValue { get; set; }

        /// <summary>
        /// 读表时间
        /// </summary>
        public string readTime { get; set; }

        /// <summary>
        /// 房间的标识
        /// </summary>
        public string roomTag { get; set; }

        /// <summary>
        /// 账户余额
        /// </summary>
        public string accountValue { get; set; }

        /// <summary>
        /// 单价
        /// </summary>
        public string unitPrice { get; set; }
    }

    /// <summary>
    /// 请求单个抄表数据   注意这里与其他的接口有些差距
    /// </summary>
    public class RequestReadValueEW : RequestBase
    {
        /// <summary>
        /// 转换成json格式串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// 响应单个抄表数据的基础类
    /// </summary>
    [Serializable]
    public class ResponseReadResidueValue : ResponseBase
    {
        /// <summary>
        /// 响应的结果
        /// </summary>
        public ResultValueReadResidue result { get; set; }
    }

    /// <summary>
    /// 响应的结果
    /// </summary>
    [Serializable]
    public class ResultValueReadResidue
    {
        /// <summary>
        /// 剩余金额
        /// </summary>
        public string residueValue { get; set; }

        /// <summary>
        /// 读表数值
        /// </summary>
        public string readValue { get; set; }

        /// <summary>
        /// 账户余额
        /// </summary>
        public string accountValue { get; set; }

        /// <summary>
        /// 读表时间
        /// </summary>
        public string readTime { get; set; }

        /// <summary>
        /// 单价
        /// </summary>
        public string unitPrice { get; set; }

        /// <summary>
        /// 开关阀状态 1:合闸  0:拉闸
        /// </summary>
        public string onOffState { get; set; }

        /// <summary>
        /// 房间的标识
        /// </summary>
        public string roomTag { get; set; }
    }

    /// <summary>
    /// 短信发送内容对象类
    /// </summary>
    [Serializable]
    public class JTNoteMsg
    {
        /// <summary>
        /// Strings start as empty rather than null, so the Trim call in SendNoteMessage and the
        /// SetProperty calls in SaveNoteLog get non-null values unless a caller assigns null.
        /// </summary>
        public JTNoteMsg()
        {
            ProjectID = 0;
            OrgID = 0;
            CustomerID = 0;
            HouseID = 0;
            Content = "";
            Phone = "";
            OrgName = "";
            Customer = "";
            HouseNumber = "";
            LogID = 0;
            ReadValue = 0;
        }

        /// <summary>
        /// ProjectID is the note plan's key and is written to the log's PowerNoteID.
        /// </summary>
        public int ProjectID { get; set; }
        public int OrgID { get; set; }

        public string OrgName { get; set; }
        public int CustomerID { get; set; }
        public string Customer { get; set; }

        public int HouseID { get; set; }
        public string HouseNumber { get; set; }

        public string Content { get; set; }
        public string Phone { get; set; }

        /// <summary>
        /// Stays 0 until SaveNoteLog creates a log row and copies its generated key here.
        /// </summary>
        public int LogID { get; set; }

        /// <summary>
        /// Stored on a new log and compared by later runs of the query, against the current reading
        /// for electricity and against the account amount for water.
        /// </summary>
        public decimal ReadValue { get; set; }
    }
}
