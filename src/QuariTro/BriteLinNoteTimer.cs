/*
 * Runs as a timed job that sends queued and new tenant text messages for each enabled notice
 * scheme. PlayFunction takes the object context of the first unit in the list and loads the
 * schemes whose Forbidden flag is false. For each scheme it first hands that scheme's pending log
 * records to SendSMSLogByProject, then asks BriteLinNoteData.SendMsg for new messages.
 * SendSMSLogByProject cancels records older than the scheme's OnceDays window and sends the rest
 * through SendMsgFromLog. Both methods share the objContext field, so PlayFunction must set it
 * before the helper runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

using Jallevex.BaseSystem.Data;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.Framework;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.QuariTro
{
    /// <summary>
    /// 金桐电表系统批量发送租户提示短信定时处理
    /// </summary>
    internal class BriteLinNoteTimer : RuntimeBusiLogic, ITimerService
    {
        /// <summary>
        /// 业务对象上下文
        /// </summary>
        private ObjectContext objContext = null;

        /// <summary>
        /// 定时任务方法
        /// </summary>
        /// <param name="actsetList">分分厂上下文(取第一个厂)</param>
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                // With an empty list the field is not reassigned: a new instance keeps a null
                // context and ends in the configuration-error branch, while a reused instance
                // keeps the context from its previous run.
                if (actsetList.Count > 0)
                {
                    // 使用第1个厂对象上下文
                    int iUnitID = actsetList[0];
                    this.objContext = BaseFunc.ObjContext(iUnitID.ToString());
                }

                if (null != objContext)
                {
                    // 查询提示方案
                    EntityObjectFactory eofNote = EntityObjectFactory.GetInstance(objContext, 2274826);
                    eofNote.IsGetNoDataAccess = true;
                    // Only schemes with Forbidden equal to false take part; the return below is
                    // inside try, so the finally block still writes the end message.
                    EntityObjectList eolNote = eofNote.Find("Forbidden={0}", false);
                    if (null == eolNote || eolNote.Count == 0)
                    {
                        LogHelper.Write("Log", "Power", string.Format("[短信服务]没有可发送的短信方案"));
                        return;
                    }

                    // 查询短信记录
                    EntityObjectFactory eofLog = EntityObjectFactory.GetInstance(objContext, 2274828);
                    eofLog.IsGetNoDataAccess = true;
                    EntityObjectList eolLog = null;
                    // One fetch specification is built here and reused; its Qualifier is replaced
                    // for each scheme inside the loop.
                    FetchSpecification fsLog = new FetchSpecification(eofLog.EntityMap);
                    fsLog.IsGetNoDataAccess = true;

                    LogHelper.Write("Log", "Power", string.Format("[短信服务]开始短信提示功能……"));
                    string strMsg = string.Empty;

                    // 遍历方案
                    foreach (EntityObject noteItem in eolNote)
                    {
                        // 查询未发送短信
                        fsLog.Qualifier = new AndQualifier(new Qualifier[] { new ColumnQualifier("PowerNoteID", new EqualsPredicate((object)noteItem.PrimaryKeyValue)),
                                                                              new ColumnQualifier("IsSend", new EqualsPredicate(false)),
                                                                              new ColumnQualifier("IsCancel", new EqualsPredicate(false))});
                        // Matches records of this scheme whose IsSend and IsCancel are both false,
                        // that is, messages still waiting to go out.
                        eolLog = eofLog.Find(fsLog);
                        if (null != eolLog && eolLog.Count > 0)
                        {
                            strMsg = SendSMSLogByProject(noteItem, eolLog);
                            if (!string.IsNullOrEmpty(strMsg))
                            {
                                LogHelper.Write("Log", "Power", string.Format("[短信服务]方案:{0}\r\n{1}", noteItem.ToString(), strMsg));
                            }
                        }
                        // 发送新记录
                        BriteLinNoteData noteData = new BriteLinNoteData();
                        noteData.Context = objContext;
                        // The false argument is passed on to BriteLinNoteData.SendMsg for each
                        // scheme, whether or not the scheme had queued records.
                        strMsg = noteData.SendMsg(Convert.ToInt32(noteItem.PrimaryKeyValue), false);
                        if (!string.IsNullOrEmpty(strMsg))
                        {
                            LogHelper.Write("Log", "Power", string.Format("[短信服务]方案:{0}\r\n{1}", noteItem.ToString(), strMsg));
                        }
                    }
                }
                else
                {
                    LogHelper.Write("Log", "Power", "[短信服务]数据库配置错误");
                }
            }
            catch (Exception ex)
            {
                // An exception in any scheme ends the loop, so the remaining schemes are handled
                // on the next run.
                LogHelper.Write("Log", "Power", string.Format("[短信服务]异常:{0}", ex.ToString()));
            }
            finally
            {
                LogHelper.Write("Log", "Power", string.Format("[短信服务]结束短信提示功能"));
            }
        }

        /// <summary>
        /// 发送方案中短信记录列表
        /// </summary>
        /// <param name="eoProj">方案对象</param>
        /// <param name="eolLog">短信列表</param>
        /// <returns>异常信息</returns>
        protected string SendSMSLogByProject(EntityObject eoProj, EntityObjectList eolLog)
        {
            // This text is non-empty, so a caller that logs non-empty results writes it like any
            // other outcome.
            if (null == eoProj || null == eolLog || eolLog.Count == 0)
            {
                return "没有需要更新的短信记录";
            }
            StringBuilder sbRet = new StringBuilder();
            // 方案有效期
            int iDays = Convert.ToInt32(eoProj.GetProperty("OnceDays"));
            // A window of zero or less turns off expiry, so every pending record is queued for
            // sending.
            bool bHasDays = iDays > 0;
            // Expiry is measured against the server time obtained through the context, not the
            // local clock.
            DateTime dtNow = Toolkit.GetServerTime(objContext);

            // 循环短信记录，判断并取消
            int iCancel = 0;
            ArrayList alSendIDList = new ArrayList();
            foreach (EntityObject eoSMS in eolLog)
            {
                if (bHasDays)
                {
                    DateTime dtTime = Convert.ToDateTime(eoSMS.GetProperty("MsgTime"));
                    dtTime = dtTime.AddDays(iDays);
                    // A record expires once MsgTime plus OnceDays lies before now: with OnceDays 3
                    // and MsgTime at 10:00 on day 1, the limit is 10:00 on day 4, so a run at
                    // 10:01 that day cancels it, while one at 09:59 keeps it.
                    if (dtTime.CompareTo(dtNow) < 0)
                    {// 超出方案有效期，取消
                        // The flag changes only the in-memory object until the single SaveChanges
                        // below; either way the record is left out of the send list.
                        eoSMS.SetProperty("IsCancel", true);
                        iCancel++;
                        continue;
                    }
                }

                // 待发送记录
                alSendIDList.Add(Convert.ToInt32(eoSMS.PrimaryKeyValue));
            }
            if (iCancel > 0)
            {
                try
                {
                    objContext.SaveChanges();
                    sbRet.AppendLine(string.Format("[短信服务]取消{0}条待发送短信记录", iCancel));
                }
                catch (Exception err)
                {
                    // On failure the pending changes are rejected so the cancel flags do not
                    // remain in the context; the expired records are still not sent in this run.
                    objContext.RejectChanges();
                    sbRet.AppendLine(string.Format("[短信服务]取消{0}条短信记录失败:{1}", iCancel, err.ToString()));
                }
            }
            // Sending happens only when at least one record survived and CommonWeb.CheckIsLimit
            // returns false; otherwise this method leaves the surviving records as they are.
            if (alSendIDList.Count > 0 && false == CommonWeb.CheckIsLimit(eoProj))
            {
                // 发送短信
                BriteLinNoteData noteData = new BriteLinNoteData();
                noteData.Context = objContext;
                Hashtable htRet = noteData.SendMsgFromLog(alSendIDList);
                if (null != htRet && htRet.ContainsKey("msg"))
                {
                    // Only a result table that has a msg key is reported; any other outcome of
                    // SendMsgFromLog adds nothing to the text.
                    sbRet.AppendLine(string.Format("[短信服务]发送{0}条待发送短信:{1}", alSendIDList.Count, htRet["msg"].ToString()));
                }
            }
            // Empty when nothing was cancelled or reported, which lets the caller skip logging.
            return sbRet.ToString();
        }
    }
}
