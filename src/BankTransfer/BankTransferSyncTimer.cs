/*
 * Timer job that pulls bank statement records for every active bank account of one account set.
 * PlayFunction binds the shared objContext field to the first account set in the list and runs
 * DownLoadTransfer under a lock on htLock, so overlapping calls on the same instance run one at a
 * time. DownLoadTransfer requires the default reconciliation config to exist. It reads a system
 * profile value into DataSource to pick which remote download method to call, then invokes that
 * method per account through a remote proxy and logs each result or failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jallevex.BusinessObject;
using Jallevex.Core;
using Jallevex.Common.Enum;
using Jallevex.RemoteObject;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.BankTransfer
{
    /// <summary>
    /// 银行账户对账定时器
    /// </summary>
    public class BankTransferSyncTimer : Jallevex.Common.ITimerService
    {
        public Hashtable htLock = new Hashtable();
        public ObjectContext objContext;
        int DataSource = 0;
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                // Only the first account set is used. With an empty list, objContext keeps
                // whatever an earlier call set, so the download may still run against that earlier
                // context.
                if (actsetList.Count > 0)
                {
                    int actsetid = actsetList[0];
                    objContext = BaseFunc.ObjContext(actsetid.ToString());
                }
                if (objContext != null)
                {
                    lock (htLock)
                    {
                        DownLoadTransfer();
                    }
                }
            }
            catch (Exception ex)
            {
                BaseFunc.WriteLog("下载银行账单失败：" + ex.Message);
            }
        }
        public void DownLoadTransfer()
        {
            // ConfigID 0 asks for the default config. Here it only gates the run; none of its
            // settings are passed to the downloads below.
            var Configs= BankTransferConfig.GetConfig(objContext, 0);
            if (Configs == null)
            {
                BaseFunc.WriteLog("下载银行账单：" + string.Format("未进行银行账单对账配置"));
                return;
            }
            // DataSource is reset before each run, so a missing profile value or a failed read,
            // whose exception is swallowed, falls back to 0 instead of reusing the previous run's
            // value.
            DataSource = 0;
            try
            {
                object obj = SystemProfile.GetSystemProfileValueByID(objContext, 783);
                if (obj != null)
                {
                    DataSource = Convert.ToInt32(obj);
                }
            }
            catch
            { }
            var factory = EntityObjectFactory.GetInstance(objContext, (int)EntityClassType.BankAccount);
            DateTime dtend = DateTime.Today;
            var data = factory.Find("Forbidden={0} and isBankAccount={1}", false, true);
            foreach (EntityObject account in data)
            {
                if (account.GetProperty("BankAccount").ToString() != "")
                {
                    try
                    {
                        // A fresh proxy on a cloned context is made for each account inside the
                        // per-account try, so one account's failure is logged and the loop moves
                        // on to the next.
                        RemoteObjectProxy proxy = objContext.Clone().GetRemoteObjectProxy("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.BankTransfer.BankTransferCompareData");
                        string res = "";
                        switch (DataSource)
                        {
                            case 0:
                                // Walks four days, from today minus 3 up to today inclusive, with
                                // one call per day. With today as day D, it calls for D-3, D-2,
                                // D-1 and D. Only the last day's return value survives in res for
                                // the log.
                                for (DateTime dt = dtend.AddDays(-3); dt <= dtend; dt = dt.AddDays(1))
                                {
                                    res = (string)proxy.Invoke("DownLoadTransferList", account.GetProperty("BankAccount").ToString(), dt);
                                }
                                break;
                            case 1:
                                // The range is yesterday to today as yyyy-MM-dd strings. The call
                                // is skipped, leaving res empty, when the account has no
                                // OrganizationID.
                                if (account.GetProperty("OrganizationID").ToString() != "" && Convert.ToBoolean(account.GetProperty("IsBankAccount")))
                                {
                                    res = (string)proxy.Invoke("DownLoadTransferListForBrinotix", account.GetProperty("BankAccount").ToString(), dtend.AddDays(-1).ToString("yyyy-MM-dd"), dtend.ToString("yyyy-MM-dd"), account.GetProperty("Number").ToString(), account.GetProperty("OrganizationID").ToString(), false);
                                }
                                break;
                            case 6:
                                string dtstart = dtend.AddDays(-1).ToString("yyyy-MM-dd");
                                string endate = dtend.ToString("yyyy-MM-dd");
                                BaseFunc.WriteLog("dtstart:"+dtstart+",dtend:"+endate+",BankAccount:"+ account.GetProperty("BankAccount").ToString());
                                // Here Number is passed before BankAccount, and both dates go as
                                // yyyy-MM-dd strings covering yesterday to today.
                                res = (string)proxy.Invoke("DownLoadTransferListForRaltaTo",account.GetProperty("Number").ToString(), account.GetProperty("BankAccount").ToString(),dtstart,endate);
                                break;
                            // This value downloads nothing, yet the empty res is still written to
                            // the log below.
                            case 3:
                                break;
                            default:
                                for (DateTime dt = dtend.AddDays(-3); dt <= dtend; dt = dt.AddDays(1))
                                {
                                    res = (string)proxy.Invoke("DownLoadTransferList", account.GetProperty("BankAccount").ToString(), dt);
                                }
                                break;
                        }
                        BaseFunc.WriteLog(res);
                    }
                    catch (Exception ex)
                    {
                        BaseFunc.WriteLog(string.Format("下载{0}的账单失败：{1}", account.GetProperty("BankAccount").ToString(), ex.Message));
                    }
                }
            }
        }
    }
}
