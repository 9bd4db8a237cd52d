/*
 * Timer job that takes the first account-set id from its list, opens that set's object context,
 * and calls TransData by remote proxy on four named types: organisation, building, house and
 * customer temporary data. If the list is empty or no context is found, the job logs to
 * MasterData_Log and throws. Every exception is logged again and rethrown as a plain Exception
 * whose message holds the original message and stack trace.
 */
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Core;
using System;
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.MasterData
{
    public class SyncData : ITimerService
    {
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                if (actsetList.Count > 0)
                {
                    // Only the first id is used; any other ids in the list are ignored.
                    int actID = actsetList[0];
                    ObjectContext objContext = BaseFunc.ObjContext(actID.ToString());
                    if (objContext == null)
                    {
                        LogHelper.Write("MasterData_Log", "org", "没有设置正确的账套ID");
                        throw new Exception("没有设置正确的账套ID");
                    }
                    Dictionary<int, string> typeList = new Dictionary<int, string>();
                    typeList.Add(1, "OrgTempData");
                    typeList.Add(2, "BuildTempData");
                    typeList.Add(3, "HouseTempData");
                    typeList.Add(4, "CustomerTempData");
                    foreach (var type in typeList)
                    {
                        // The type name is the MasterData namespace plus the dictionary value.
                        objContext.GetRemoteObjectProxy("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.MasterData." + type.Value).Invoke("TransData");
                    }
                }
                else
                {
                    LogHelper.Write("MasterData_Log", "org", "没有设置正确的账套ID");
                    throw new Exception("没有配置正确的账套列表");
                }
            }
            catch(Exception ex)
            {
                LogHelper.Write("MasterData_Log", "org", ex.Message + ex.StackTrace);
                throw new Exception(ex.Message + ex.StackTrace);
            }
        }
    }
}
