/*
 * Runs a timed transfer of vouchers to the NC format: PlayFunction opens the first configured
 * account set, GetNCData finds the enabled NC voucher templates and the organisations each covers,
 * and GetNCVoucherData asks a remote ExternalVoucherTrans object to transfer each template and
 * organisation pair. The remote result is logged, and any XML documents it returns are written to
 * disk by SaveTransXml. A failure for one organisation is logged and the loop moves on, while a
 * failure while listing templates ends the run and is logged by PlayFunction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.MetaData;
using Jallevex.Framework;
using System.Xml;
using Jallevex.RemoteObject;
using Jallevex.Common.Voucher;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    public class NCVoucherTimer : ITimerService
    {
        /// <summary>
        /// Used here only as the lock object that keeps runs on the same instance from overlapping.
        /// </summary>
        private Hashtable ht = new Hashtable();

        public NCVoucherTimer()
        {
        }

        /// <summary>
        /// Only the first account set ID in the list is used; an empty list throws, and like every
        /// error raised inside, it is caught below and written to the log instead of reaching the
        /// timer.
        /// </summary>
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                WriteLog("【开始传送】...");
                if (actsetList.Count > 0)
                {
                    int iAct = actsetList[0];
                    ObjectContext objSource = BaseFunc.ObjContext(iAct.ToString());
                    if (objSource == null)
                    {
                        throw new Exception("没有设置正确的账套ID");
                    }
                    // A second call on this instance waits here until the running transfer
                    // finishes.
                    lock (ht)
                    {
                        GetNCData(objSource);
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

        /// <summary>
        /// 获取 NC数据
        /// </summary>
        /// <param name="objContext"></param>
        private void GetNCData(ObjectContext objContext)
        {
            try
            {
                // Loads templates whose export type is NC and whose Forbidden flag is false; eol
                // is kept for the duplicate check further down.
                EntityObjectList eol = EntityObjectFactory.GetInstance(objContext, (int)DataEntityEnum.VoucherTemplate).Find("VoucherExportTypeID={0} and Forbidden={1}",
                    (int)VoucherExportTypeEnum.NC, false);//取NC凭证类型
                foreach (EntityObject eoTemplate in eol)
                {
                    EntityObject eoOrg = eoTemplate.GetRelatedObject("OrganizationID");//凭证生成组织
                    EntityObjectList eolOrgs = new EntityObjectList();
                    EntityObjectList eolTempOrgs = eoTemplate.GetChildEntityObjects((int)DataEntityEnum.VoucherCompanyCode);
                    // Organisations listed as company-code children of the template take priority;
                    // without any, the template organisation and all its descendants are covered.
                    if (eolTempOrgs.Count > 0)
                    {
                        foreach (EntityObject eoTempOrg in eolTempOrgs)
                        {
                            eolOrgs.Add(eoTempOrg.GetRelatedObject("OrganizationID"));
                        }
                    }
                    else
                    {
                        eolOrgs = eoOrg.ObjectHiberarchy.GetAllLevelChildrenWithSelf();//连所有下级属性一起出
                    }
                    foreach (EntityObject eo in eolOrgs)
                    {//排除掉有下级的(每个下级生成各自的凭证，只允许最低级的直接生成对于下级组织的凭证)
                        // The template's own organisation is transferred whenever its isDetail
                        // flag is true, without the duplicate check.
                        if (eo == eoOrg)//如果是生成模板上的组织结构强制直接处理
                        {
                            if ((bool)eo.GetProperty("isDetail"))
                            {
                                WriteLog(string.Format("开始传送：组织机构:[{0}],凭证模板:[{1}]!", eo.ToString(), eoTemplate.ToString()));
                                GetNCVoucherData(objContext, eoTemplate, eo);
                                WriteLog(string.Format("结束传送：组织机构:[{0}],凭证模板:[{1}]!\r\n", eo.ToString(), eoTemplate.ToString()));
                            }
                        }
                        else
                        {
                            // Any other organisation is skipped when eol holds a template of its
                            // own with the same VoucherBizTypeID, so that template transfers it
                            // instead and no voucher is produced twice.
                            if (eol.FindFirst("OrganizationID={0} and VoucherBizTypeID={1}", eo.PrimaryKeyValue, eoTemplate.GetProperty("VoucherBizTypeID")) == null)//如果不是生成模板上的组织结构，排除有下级的，防止重复生成
                            {
                                if ((bool)eo.GetProperty("isDetail"))
                                {
                                    WriteLog(string.Format("开始传送：组织机构:[{0}],凭证模板:[{1}]!", eo.ToString(), eoTemplate.ToString()));
                                    GetNCVoucherData(objContext, eoTemplate, eo);
                                    WriteLog(string.Format("结束传送：组织机构:[{0}],凭证模板:[{1}]!\r\n", eo.ToString(), eoTemplate.ToString()));
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Message and stack trace are joined into the new exception's message, so the log
                // line written by PlayFunction shows where it failed.
                throw new Exception(ex.Message + ":" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 获取凭证数据
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="eoTemplate"></param>
        /// <param name="eoOrg"></param>
        private void GetNCVoucherData(ObjectContext objContext,EntityObject eoTemplate, EntityObject eoOrg)
        {
            try
            {
                int iTempID = (int)eoTemplate.PrimaryKeyValue;
                int iOrgID = (int)eoOrg.PrimaryKeyValue;
                // The remote call takes the template ID, the organisation ID and null; a result
                // that is not a Dictionary<string, object> becomes null and nothing is logged.
                var ht= objContext.GetRemoteObjectProxy("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.VoucherData.ExternalVoucherTrans")
                   .Invoke("TransVoucher", iTempID, iOrgID, null) as Dictionary<string, object>;
                if (ht != null)
                {
                    // Status must be present: a missing key throws and is logged by the catch
                    // below.
                    if (ht["Status"].ToString() == "OK")
                    {
                        WriteLog(string.Format("传送成功:组织机构:[{0}],凭证模板:[{1}]!", eoOrg.ToString(), eoTemplate.ToString()));
                    }
                    // LogInfo and each value of the Exception pairs are gathered one per line into
                    // sbError, which is logged even when empty.
                    StringBuilder sbError = new StringBuilder();
                    if (ht.ContainsKey("LogInfo"))
                    {
                        sbError.Append(ht["LogInfo"] + "\r\n");
                    }
                    if (ht.ContainsKey("Exception"))
                    {
                        List<KeyValuePair<string, string>> lsEx = ht["Exception"] as List<KeyValuePair<string, string>>;
                        if (lsEx != null && lsEx.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> kvp in lsEx)
                            {
                                sbError.Append(kvp.Value + "\r\n");
                            }
                        }
                    }

                    // Data holds pairs of file name and XML text.
                    if (ht.ContainsKey("Data") && ht["Data"] != null)
                    {
                        List<KeyValuePair<string, string>> lsData = ht["Data"] as List<KeyValuePair<string, string>>;
                        SaveTransXml(lsData);
                    }

                    WriteLog(string.Format("详细信息:{0}", sbError.ToString()));
                }

            }
            catch (Exception ex)
            {
                WriteLog(string.Format("传送出错:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Each pair's key is used as the file name and its value as the XML content, saved in an
        /// NCVoucher\Data folder under the directory returned by Directory.GetParent for the
        /// application base directory; the folder is created on first use.
        /// </summary>
        protected void SaveTransXml(List<KeyValuePair<string, string>> lsXml)
        {
            try
            {
                string strPath = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName + @"\NCVoucher\Data";//数据文件夹
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                foreach (KeyValuePair<string, string> kvp in lsXml)
                {
                    string fileName = kvp.Key;
                    string filePathName = strPath + @"\" + fileName;//保存每个文件路径
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities that the
                    // text refers to.
                    xmlDoc.XmlResolver = null;
                    // Text that is not well-formed XML throws here, and the catch below ends the
                    // loop without logging, so later pairs are not saved; a file with the same
                    // name is replaced by Save.
                    xmlDoc.LoadXml(kvp.Value);
                    xmlDoc.Save(filePathName);
                }
            }
            catch (Exception ex)
            {
            }
        }

        #region Log
        /// <summary>
        /// Static so any code here can log without an instance; it forwards the text to
        /// BaseFunc.WriteLog.
        /// </summary>
        public static void WriteLog(string error)
        {
            BaseFunc.WriteLog(error);
        }
        #endregion
    }
}
