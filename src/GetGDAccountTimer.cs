/*
 * A timer service that, on each run, asks a remote ExtendUserPort object for accounts and writes
 * the returned text to the operation log under SyncBalancePlatform, tagged with this host's name
 * and address.
 */
using System;
using System.Collections.Generic;
using Jallevex.RemoteObject;
using Jallevex.Framework;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;
using System.Web;
using System.Net;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 定时刷新广电账套需要同步的账户信息
    /// </summary>
    public class GetGDAccountTimer : ITimerService
    {
        #region ITimerService 成员

        public void PlayFunction(List<int> actsetList)
        {
            if (actsetList.Count > 0)
            {
                // Only the first set id in the list is used.
                int actsetid = actsetList[0];
                ObjectContext context = BaseFunc.ObjContext(actsetid.ToString());
                if (context == null)
                {
                    throw new Exception("没有设置正确的账套ID");
                }
                //获取本机IP地址
                string ClientName = Dns.GetHostName();
                string ClientIP = "";
                IPAddress[] ipAddr = Dns.GetHostEntry(ClientName).AddressList;
                if (ipAddr.Length != 0)
                {
                    // Takes the last address DNS returns for this host and formats its first four
                    // bytes as dotted text.
                    byte[] ip = ipAddr[ipAddr.Length - 1].GetAddressBytes();
                    ClientIP = string.Format("{0}.{1}.{2}.{3}", ip[0], ip[1], ip[2], ip[3]);
                }
                // Failures of this remote call are not caught here and pass to the timer's caller.
                string msg = (string)context.GetRemoteObjectProxy("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.ExtendUserPort").Invoke("GetAccounts");
                try
                {
                    // The message is cut to its first 2000 characters; any error while logging is
                    // swallowed.
                    JallevexOperationLog.AddOperationLog(Jallevex.Common.Enum.OperationLog.SyncBalancePlatform, context, context.UserID, ClientName, ClientIP, msg.Length > 2000 ? msg.Substring(0, 2000) : msg);
                }
                catch { }

            }
            else
            {
                throw new Exception("没有配置正确的账套列表");
            }
        }

        #endregion


    }
}
