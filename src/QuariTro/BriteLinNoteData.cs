/*
 * Builds SMS reminder texts from a notice record (entity type 2274826) and can send them later
 * from saved log records (entity type 2274828). GetSendNum and SendMsg both load the notice by ID
 * through this.Context. SendMsg runs the notice's SQL and fills the notice's Memo template once
 * per result row. It then saves every built entry through CommonWeb.SaveNoteLog and sends at once
 * only when forced or not time-limited. SendMsgFromLog rebuilds entries from log records that are
 * neither sent nor cancelled and sends them, reporting a status code and a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;
using System.Collections;
using System.Data;
using System.Reflection;

using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Common;
using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.QuariTro
{
    /// <summary>
    /// 水电提示短信生成方案
    /// </summary>
    internal class BriteLinNoteData : RuntimeBusiLogic
    {
        public BriteLinNoteData()
            : base()
        {
        }

        /// <summary>
        /// 获取将会产生的提示数量
        /// </summary>
        /// <param name="BillID"></param>
        /// <returns></returns>
        public int GetSendNum(int BillID)
        {
            // A missing notice and a failed count both return 0, so a caller cannot tell either
            // case from a genuine zero.
            EntityObject powerNote = EntityObjectFactory.GetInstance(this.Context, 2274826).FindObject(BillID);
            if (powerNote == null)
                return 0;
            // The SQL filled by the count helper is not used here; only the count is returned.
            string sql = string.Empty;
            int count = 0;
            if (!CommonWeb.getPowerNoteNums(this.Context, powerNote, out count, out sql))
                return 0;
            
            return count;
        }
        /// <summary>
        /// 读取单据并生成消息和发送消息
        /// </summary>
        /// <param name="BillID"></param>
        /// <param name="IsForceSend">强制发送消息</param>
        /// <returns></returns>
        public string SendMsg(int BillID, bool IsForceSend)
        {
            string result = string.Empty;
            EntityObject powerNote = EntityObjectFactory.GetInstance(this.Context, 2274826).FindObject(BillID);
            //获取生成消息的方案
            string sql = CommonWeb.getPowerNoteSQL(powerNote);
            // An empty query from the notice's scheme ends the run before any database work.
            if (string.IsNullOrEmpty(sql))
            {
                result = "方案无效";
                return result;
            }
            try
            {
                NativeQueryCommand query = new NativeQueryCommand();
                query.CommandText = sql;
                DataTable dt = this.Context.DataStore.GetDataTable(this.Context.ConnectionString, query);

                // With no rows, nothing is saved or sent.
                if (dt.Rows.Count == 0)
                {
                    result = "没有需要发送短信的水电提示信息!";
                    return result;
                }
                //开始生成短信内容
                StringBuilder builder = new StringBuilder();
                // Memo is the message template; the bracketed tokens replaced below are filled per
                // row.
                string memo = powerNote.GetProperty("Memo").ToString();
                // NoteType 1 makes each entry's ReadValue come from the ReadValue column; any
                // other type uses the Amount column.
                bool IsRead = Convert.ToInt32(powerNote.GetProperty("NoteType")) == 1 ? true : false;

                //单据参数：如果允许定时发送，则生成记录
                bool IsSms = CommonWeb.CheckIsLimit(powerNote);//是不是定时发送
                List<JTNoteMsg> lstMsg = new List<JTNoteMsg>();

                foreach (DataRow row in dt.Rows)
                {
                    // Rows whose phone is empty or fails CheckTelephone are only reported in the
                    // output and get no entry, so they are neither saved nor sent.
                    string phone = BaseFunc.isEmpty(row["Phone"], "").ToString().Trim();
                    if (string.IsNullOrEmpty(phone) || !CommonWeb.CheckTelephone(phone))
                    {
                        builder.AppendLine(string.Format("手机号[{0}]格式无效", phone));
                        continue;
                    }

                    string content = memo.Replace("[客户]", BaseFunc.isEmpty(row["CusName"], "").ToString()); ;
                    content = content.Replace("[组织机构]", BaseFunc.isEmpty(row["OrgName"], "").ToString());
                    content = content.Replace("[房间]", BaseFunc.isEmpty(row["HouseNumber"], "").ToString());
                    // A null ReadDate falls back to the sentinel 1799-02-01, whose year fails the
                    // > 1799 test, so the current time is used instead.
                    if (Convert.ToDateTime(BaseFunc.isEmpty(row["ReadDate"], "1799-02-01")).Year > 1799)
                    {
                        // The custom format has no zero padding, so single-digit months, days,
                        // hours and minutes print as one digit.
                        content = content.Replace("[读取日期]", Convert.ToDateTime(BaseFunc.isEmpty(row["ReadDate"], "1799-02-01")).ToString("yyyy年M月d日H时m分"));
                    }
                    else
                    {
                        content = content.Replace("[读取日期]", DateTime.Now.ToString("yyyy年M月d日H时m分"));
                    }
                    // [读数] and [剩余电量] are both filled from ReadValue with exactly two decimals,
                    // e.g. 12.5 becomes "12.50".
                    if (content.Contains("[读数]"))
                        content = content.Replace("[读数]", Convert.ToDecimal(BaseFunc.isEmpty(row["ReadValue"], 0)).ToString("0.00"));
                    if (content.Contains("[剩余电量]"))
                        content = content.Replace("[剩余电量]", Convert.ToDecimal(BaseFunc.isEmpty(row["ReadValue"], 0)).ToString("0.00"));
                    // The "0.##" format drops trailing zeros, e.g. 12.50 becomes "12.5" and 3
                    // becomes "3".
                    content = content.Replace("[账户余额]", Convert.ToDecimal(BaseFunc.isEmpty(row["Amount"], 0)).ToString("0.##"));
                    JTNoteMsg noteMsg = new JTNoteMsg();
                    // LogID stays 0 for entries built here, whereas SendMsgFromLog fills it with
                    // the log record's key.
                    noteMsg.LogID = 0;
                    // ProjectID links each entry back to the notice that produced it.
                    noteMsg.ProjectID = Convert.ToInt32(powerNote.PrimaryKeyValue);
                    noteMsg.OrgID = Convert.ToInt32(BaseFunc.isEmpty(row["OrgID"], 0));
                    noteMsg.CustomerID = Convert.ToInt32(BaseFunc.isEmpty(row["CusID"], 0));
                    noteMsg.HouseID = Convert.ToInt32(BaseFunc.isEmpty(row["HouseID"], 0));
                    noteMsg.Content = content;
                    noteMsg.Phone = phone;
                    noteMsg.OrgName = BaseFunc.isEmpty(row["OrgName"], "").ToString();
                    noteMsg.HouseNumber = BaseFunc.isEmpty(row["HouseNumber"], "").ToString();
                    noteMsg.Customer = BaseFunc.isEmpty(row["CusName"], "").ToString();
                    // The value is rounded to two decimals before it is stored on the entry.
                    if (IsRead)
                        noteMsg.ReadValue = Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(row["ReadValue"], 0)), 2);
                    else
                        noteMsg.ReadValue = Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(row["Amount"], 0)), 2);
                    lstMsg.Add(noteMsg);
                    // The "generated" line is reported only for time-limited notices that are not
                    // forced. The bitwise & on two bools gives the same result as &&.
                    if (!IsForceSend & IsSms)
                    {
                        builder.AppendLine(string.Format("{0}[{1}][{2}]手机号[{3}]提示信息已生成", noteMsg.OrgName, noteMsg.HouseNumber, noteMsg.Customer, phone));
                    }
                }
                //保存提示信息到该表
                if (!CommonWeb.SaveNoteLog(this.Context, false, lstMsg, out result))
                    return result;
                // Saving always comes first; if it fails, its message is returned, the report
                // built so far is dropped and nothing is sent. Otherwise sending happens only when
                // forced or not time-limited, and time-limited entries are just saved.
                if (IsForceSend || (!IsSms))
                {
                    //发送短信
                    CommonWeb.SendNoteMessage(this.Context, lstMsg, out result);
                    // The sender's message is appended whether or not the send succeeded.
                    builder.AppendLine(result);
                }
                result = builder.ToString();
            }
            catch (Exception ex)
            {
                // Any failure logs the scheme SQL, and the full exception text becomes the
                // returned message.
                LogHelper.Write("Log", "Power", string.Format("[短信服务]方案:SQL->{0}", sql));
                result = ex.ToString();
            }
            return result;
        }
        #region 从Log表中发短信
        /// <summary>
        /// 从Log中发送消息
        /// </summary>
        /// <param name="lstID"></param>
        /// <returns></returns>
        public Hashtable SendMsgFromLog(ArrayList lstID)
        {
            Hashtable result = new Hashtable();
            // Status stays 0 unless SendNoteMessage reports success.
            result["status"] = 0;
            StringBuilder builder = new StringBuilder();
            try
            {
                EntityObjectFactory noteLogfactory = EntityObjectFactory.GetInstance(this.Context, 2274828);
                // The no-data-access flag is set on both the factory and the fetch specification
                // used by Find.
                noteLogfactory.IsGetNoDataAccess = true;
                FetchSpecification format = new FetchSpecification(noteLogfactory.EntityMap);
                format.IsGetNoDataAccess = true;
                // Only IDs in lstID that are not yet sent and not cancelled are fetched, so other
                // IDs are dropped without a message.
                format.Qualifier = new AndQualifier(
                    new InValuesQualifier("ID", lstID),
                    new ColumnQualifier("IsSend", new EqualsPredicate(false)),
                    new ColumnQualifier("IsCancel", new EqualsPredicate(false))
                    );
                EntityObjectList noteList = noteLogfactory.Find(format);
                // A null or empty result is reported as having no records allowed to send, with
                // status 0.
                if (noteList == null || noteList.Count == 0)
                {
                    builder.AppendLine("没有允许发送的记录");
                }
                else
                {
                    //生成消息发送包
                    List<JTNoteMsg> lstMsg = new List<JTNoteMsg>();
                    foreach (EntityObject noteLog in noteList)
                    {
                        JTNoteMsg noteMsg = new JTNoteMsg();
                        // LogID carries the log record's key, unlike entries built in SendMsg.
                        noteMsg.LogID = Convert.ToInt32(noteLog.PrimaryKeyValue);
                        noteMsg.ProjectID = Convert.ToInt32(noteLog.GetProperty("PowerNoteID"));
                        noteMsg.OrgID = Convert.ToInt32(noteLog.GetProperty("OrganizationID"));
                        noteMsg.CustomerID = Convert.ToInt32(noteLog.GetProperty("CustomerID"));
                        noteMsg.HouseID = Convert.ToInt32(noteLog.GetProperty("HouseID"));
                        noteMsg.Content = noteLog.GetProperty("Content").ToString();
                        noteMsg.Phone = noteLog.GetProperty("Mobile").ToString();
                        // Display names come from the related objects' ToString; when a related
                        // object is absent, that name field is left unset.
                        if (noteLog.GetRelatedObject("OrganizationID") != null)
                            noteMsg.OrgName = noteLog.GetRelatedObject("OrganizationID").ToString();
                        if (noteLog.GetRelatedObject("HouseID") != null)
                            noteMsg.HouseNumber = noteLog.GetRelatedObject("HouseID").ToString();
                        if (noteLog.GetRelatedObject("CustomerID") != null)
                            noteMsg.Customer = noteLog.GetRelatedObject("CustomerID").ToString();
                        lstMsg.Add(noteMsg);
                    }
                    //调用发送消息的方法
                    string data = string.Empty;
                    // The whole batch is sent in one call, and its message is appended whatever
                    // the outcome.
                    if (CommonWeb.SendNoteMessage(this.Context, lstMsg, out data))
                    {
                        result["status"] = 1;
                    }
                    builder.AppendLine(data);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught and put into the message while status remains 0.
                builder.AppendLine(string.Format("发送异常:{0}", ex.ToString()));
            }
            // msg is always set, even after an exception, so callers can read both keys.
            result["msg"] = builder.ToString();
            return result;
        }
        #endregion
    }
}
