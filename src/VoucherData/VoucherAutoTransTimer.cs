/*
 * Runs as a timer service that pushes voucher data out: PlayFunction opens the context of the
 * first configured account set and, under a lock, walks every template that is not forbidden. For
 * each template whose export type names a server DLL and class, it picks the target organizations,
 * either the template's explicit child list or its organization plus all descendants. For each
 * eligible detail-level organization it calls the remote TransVoucher method with the template and
 * organization IDs. The returned status, log text and exception messages are written through
 * WriteLog, and failures end up in the log instead of propagating out of PlayFunction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Timers;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// 表格数据自动传送财务系统
    /// </summary>
    public class VoucherAutoTransTimer : ITimerService
    {
        /// <summary>
        /// This is used only as the lock object in PlayFunction, so transfers run one at a time for
        /// each instance.
        /// </summary>
        private Hashtable ht = new Hashtable();

        #region ITimerService 成员

        /// <summary>
        /// Only the first account set ID in the list is used. An empty list or an unresolved
        /// context is raised as an exception and caught below, so the caller only sees a log entry.
        /// </summary>
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                WriteLog("【开始传送】...");
                if (actsetList.Count > 0)
                {
                    int iAccSetID = actsetList[0];
                    ObjectContext objContext = BaseFunc.ObjContext(iAccSetID.ToString());
                    if (null == objContext)
                    {
                        throw new Exception("没有设置正确的账套ID");
                    }

                    lock (ht)
                    {
                        TransVoucherData(objContext);
                    }
                }
                else
                {
                    throw new Exception("没有配置正确的账套列表");
                }
                WriteLog("【此次传送结束】");
            }
            catch (Exception ex)
            {
                WriteLog(string.Format("传送出错：{0}", ex.Message));
            }
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// 开始传送凭证表格数据
        /// </summary>
        private void TransVoucherData(ObjectContext objContext)
        {
            try
            {
                EntityObjectList eoListTemplate = EntityObjectFactory.GetInstance(objContext, 2274488)
                                        .Find("Forbidden={0}", new object[] { false });
                foreach (EntityObject eoTemplate in eoListTemplate)
                {
                    EntityObject eoExportType = eoTemplate.GetRelatedObject("VoucherExportTypeID");
                    // Templates without an export type, or with a blank DLL or class name, cannot
                    // be invoked and are skipped.
                    if (eoExportType == null || eoExportType.GetProperty("ServerDllName").ToString().Trim() == ""
                        || eoExportType.GetProperty("ServerClassName").ToString().Trim() == "")
                    {
                        continue;
                    }
                    else
                    {
                        Hashtable htTrans = new Hashtable();

                        EntityObject eoOrg = eoTemplate.GetRelatedObject("OrganizationID");
                        EntityObjectList eolOrg = new EntityObjectList();
                        EntityObjectList eolTransOrg = eoTemplate.GetChildEntityObjects(2274564);
                        if (eolTransOrg.Count > 0)
                        {
                            //指定凭证模板组织机构
                            foreach (EntityObject eoChild in eolTransOrg)
                            {
                                eolOrg.Add(eoChild.GetRelatedObject("OrganizationID"));
                            }
                        }
                        else
                        {
                            //如果没有指定凭证模板组织机构，则获取传送账套的下的所有组织机构列表
                            eolOrg = eoOrg.ObjectHiberarchy.GetAllLevelChildrenWithSelf();
                        }
                        foreach (EntityObject eoOrgTrans in eolOrg)
                        {
                            // An organization is handled by this template only if it is flagged
                            // isDetail and is either the template's own organization or has no
                            // other enabled template with the same VoucherBizTypeID. Example:
                            // template A sits on parent P with children C1 and C2, and template B
                            // of the same business type sits on C1. A then covers P (if P is a
                            // detail organization) and C2, while C1 is left to B.
                            if ((eoOrgTrans == eoOrg || eoListTemplate.FindFirst("OrganizationID={0} and VoucherBizTypeID={1}", new object[] 
                                { eoOrgTrans.PrimaryKeyValue, eoTemplate.GetProperty("VoucherBizTypeID") })==null)
                                && (bool)eoOrgTrans.GetProperty("isDetail"))
                            {
                                WriteLog(string.Format("开始传送：组织机构:[{0}],凭证模板:[{1}]!", eoOrgTrans.ToString(), eoTemplate.ToString()));
                                TransVoucherData(objContext, eoTemplate, eoOrgTrans, eoExportType);
                                WriteLog(string.Format("结束传送：组织机构:[{0}],凭证模板:[{1}]!\r\n",
                                    eoOrgTrans.ToString(), eoTemplate.ToString()));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with its stack trace in the message; PlayFunction's
                // catch logs it, and the remaining templates are not processed.
                throw new Exception(ex.Message + ":" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 开始传送凭证表格数据
        /// </summary>
        /// <param name="eoTemplate">凭证模板</param>
        /// <param name="eoOrg">组织机构</param>
        /// <param name="eoExportType">导出单据类型对象</param>
        private void TransVoucherData(ObjectContext objContext, EntityObject eoTemplate,
            EntityObject eoOrg, EntityObject eoExportType)
        {
            try
            {
                int iTemplateID = (int)eoTemplate.PrimaryKeyValue;
                int iOrgID = (int)eoOrg.PrimaryKeyValue;

                var iObj = objContext.GetRemoteObjectProxy(eoExportType.GetProperty("ServerDllName").ToString(),
                                eoExportType.GetProperty("ServerClassName").ToString());
                // The remote class is expected to expose TransVoucher(templateID, orgID). A result
                // that is not a Dictionary<string, object> is ignored without any log entry.
                object oResult = iObj.Invoke("TransVoucher", new object[] { iTemplateID, iOrgID });
                Dictionary<string, object> dicResult = oResult as Dictionary<string, object>;
                if (dicResult != null)
                {
                    // Status must be present or the indexer throws, and the catch below logs that.
                    // Any status other than OK only leaves out the success line, and the details
                    // are still written.
                    if (dicResult["Status"].ToString() == "OK")
                    {
                        WriteLog(string.Format("传送成功:组织机构:[{0}],凭证模板:[{1}]!", eoOrg.ToString(), eoTemplate.ToString()));
                    }
                    //输出传送信息
                    StringBuilder sbResult = new StringBuilder();
                    if (dicResult.ContainsKey("LogInfo"))
                    {
                        sbResult.Append(dicResult["LogInfo"] + "\r\n");
                    }
                    if (dicResult.ContainsKey("Exception"))
                    {
                        // Only the values of the exception pairs are logged; their keys are
                        // dropped.
                        List<KeyValuePair<string, string>> lsKV = dicResult["Exception"] as List<KeyValuePair<string, string>>;
                        if (lsKV != null && lsKV.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> kv in lsKV)
                            {
                                sbResult.Append(kv.Value + "\r\n");
                            }
                        }
                    }
                    WriteLog(string.Format("详细信息:{0}", sbResult.ToString()));
                }
            }
            catch (Exception ex)
            {
                // Failures are caught for each organization, so the caller's loop goes on to the
                // next organization.
                WriteLog(string.Format("传送出错:{0}", ex.Message));
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="error"></param>
        public static void WriteLog(string error)
        {
            LogHelper.Write(error);
        }
        #endregion
    }
}
