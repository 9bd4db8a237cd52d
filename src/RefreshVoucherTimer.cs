/*
 * Timer job that looks up final voucher numbers for exported voucher records not yet marked "已提交"
 * and writes them back. PlayFunction opens an ObjectContext for the first account ID it is given.
 * Under a lock and a static isUpdating flag, it walks the matching records of entity 2274229 and
 * fetches each ExportGuid's number once through EASVoucherInfoPort.GetVoucherNumber. It copies the
 * number to the record and to the referenced business object, then saves everything in one
 * SaveChanges. Per-record errors go to FErr and the log, and any other error is only logged.
 */
using System;
using System.Collections.Generic;
using Jallevex.Common;
using Jallevex.Core;

using System.Collections;
using Jallevex.BusinessObject;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 凭证中自动刷新凭证号
    /// </summary>
    public class RefreshVoucherTimer : ITimerService
    {
        private object obj = new object();
        private ObjectContext objContext;
        /// <summary>
        /// The flag is static while the lock object is per instance. A run that starts while
        /// another is still updating skips its work instead of waiting.
        /// </summary>
        static bool isUpdating = false;

        #region ITimerService 成员

        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                // An empty list keeps the context from an earlier call. On a first call with an
                // empty list, objContext stays null and nothing runs.
                if (actsetList.Count > 0)
                {
                    int AccountID = actsetList[0];
                    objContext = BaseFunc.ObjContext(AccountID.ToString());
                }
                lock (obj)
                {
                    if (objContext != null && !isUpdating)
                    {
                        // The flag is reset in finally, so an exception in the loop or in
                        // SaveChanges cannot block every later run.
                        isUpdating = true;
                        try
                        {
                        //更新凭证号

                        EntityObjectList list = EntityObjectFactory.GetInstance(objContext, 2274229).Find("AccountExportSchemeID>0 and FMsg!={0}", "已提交");
                        ExportVoucherLog.Write(string.Format("开始同步凭证号，共有{0}条记录", list.Count));
                        // Caches results per ExportGuid. "" means the lookup ran without producing
                        // a new number, and a non-empty value is the new number. Records that
                        // share a guid reuse the first record's result.
                        Hashtable noList = new Hashtable();
                        foreach (EntityObject eo in list)
                        {
                            try
                            {
                                string strExportGuid = eo.GetProperty("ExportGuid").ToString();
                                DateTime ExportTime = DateTime.Now;
                                // When parsing fails, TryParse leaves DateTime.MinValue, so the
                                // three-day checks below treat that record as old.
                                DateTime.TryParse(eo.GetProperty("ExportTime").ToString(), out ExportTime);
                                if (noList.ContainsKey(strExportGuid))
                                {
                                    // Duplicate records only update their own fields. The
                                    // referenced object's VoucherNum is set only while handling
                                    // the first record of that guid.
                                    if (noList[strExportGuid].ToString() != "")
                                    {
                                        string oldEasNum = eo.GetProperty("FEASNum").ToString();
                                        eo.SetProperty("FNum", oldEasNum);
                                        eo.SetProperty("FEASNum", noList[strExportGuid]);
                                        eo.SetProperty("FMsg", "已提交");
                                        eo.SetProperty("FErr", "");
                                    }
                                    else
                                    {
                                        eo.SetProperty("FErr", "未获取到对应凭证信息");
                                        // Records exported more than three days ago are marked
                                        // "已提交" even without a number, which removes them from
                                        // later queries. For example, a record exported on the 1st
                                        // is closed by a run on the 5th.
                                        if (ExportTime.AddDays(3) < DateTime.Now)
                                        {
                                            eo.SetProperty("FMsg", "已提交");
                                        }
                                    }
                                    continue;
                                }
                                // The guid is cached as "" before the lookup. If GetVoucherNumber
                                // throws, later records with the same guid then take the not-found
                                // branch instead of calling again.
                                noList[strExportGuid] = "";
                                string strFetchNumber = EASVoucherInfoPort.GetVoucherNumber(strExportGuid);
                                if (strFetchNumber == string.Empty)
                                {
                                    if (ExportTime.AddDays(3) < DateTime.Now)
                                    {
                                        eo.SetProperty("FMsg", "已提交");
                                    }
                                    eo.SetProperty("FErr", "未获取到对应凭证信息");
                                }
                                string strOld = eo.GetProperty("FEASNum").ToString().Trim();
                                // The record is changed only when the fetched number is non-empty
                                // and differs from FEASNum. The previous FEASNum moves to FNum.
                                if (strFetchNumber != null && strFetchNumber != "" && strFetchNumber != strOld)
                                {
                                    noList[strExportGuid] = strFetchNumber;
                                    ExportVoucherLog.Write(string.Format("凭证[{0}]已提交，准备更新",strOld));
                                    EntityObject objNumExp = EntityObjectFactory.GetInstance(objContext, (int)eo.GetProperty("EntityID")).FindObject((int)eo.GetProperty("RefID"));
                                    // VoucherNum is written only when the referenced object exists
                                    // and its entity map has that column.
                                    if (objNumExp != null && objNumExp.EntityMap.GetDataEntityCol("VoucherNum") != null)
                                        objNumExp.SetProperty("VoucherNum", strFetchNumber);

                                    eo.SetProperty("FNum", strOld);
                                    eo.SetProperty("FEASNum", strFetchNumber);
                                    eo.SetProperty("FMsg", "已提交");
                                    ExportVoucherLog.Write(string.Format("凭证[{0}]更新成功，新凭证号为:[{1}]",strOld,strFetchNumber));
                                }
                            }
                            catch (Exception ex)
                            {
                                // The error stays on this record, and the loop carries on with the
                                // rest.
                                eo.SetProperty("FErr", ex.Message);
                                ExportVoucherLog.Write(ex.Message);
                            }
                        }
                        // One save covers every record and referenced object changed in the loop.
                        objContext.SaveChanges();
                        }
                        finally
                        {
                            isUpdating = false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ExportVoucherLog.Write(ex.Message);
            }
        }

        #endregion
    }
}
