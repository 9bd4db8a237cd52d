/*
 * Runs as a timer service job: takes the first account-set ID from the list it is given, resolves
 * that ID's object context and passes the context to MeterCommon.GetData.
 */
using System;
using System.Collections.Generic;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;
using Jallevex.BusinessObject;
using Jallevex.DAL;
using System.Data;
using Jallevex.Common.Log;
using Jallevex.RemoteObject;
namespace Jallevex.ExtendPort.Data.Meter
{
    /// <summary>
    /// 余额统一为：单位单价*用量=当前余额
    /// 1、现金余额修改
    ///   直接修改单价就可，用量不变
    /// 2、定值余额修改
    ///   直接修改余额，单价不变
    /// 3、仪表余额修改
    ///   （1）先修改为账面余额，
    ///   （2）读取仪表余额（设定为XX），计算偏差=仪表余额-XX
    ///   （3）偏差额追加到用量上（用量追加多少，具体自己算）
    /// </summary>
    public class MeterBalance : ITimerService 
    {
        public void PlayFunction(List<int> actsetList )
        {
            try
            {
                if (actsetList.Count > 0)
                {
                    // Only the first ID is used, so [3, 7] processes account set 3 and ignores 7.
                    var actSet = actsetList[0];
                    ObjectContext context = BaseFunc.ObjContext(actSet.ToString());//账套
                    if (context == null)
                    {
                        LogHelper.Write("MeterLog", "MeterBalance", "没有设置正确的账套ID");
                        // The catch block below also catches this exception, so it is logged a
                        // second time there, with its stack trace.
                        throw new Exception("没有设置正确的账套ID");
                    }
                    TransData(context);
                    
                }
                else
                {
                    LogHelper.Write("MeterLog", "MeterBalance", "没有设置正确的账套ID");
                    throw new Exception("没有配置正确的账套列表");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write("MeterLog", "MeterBalance", ex.Message + ex.StackTrace);
                // The new plain Exception carries only the original's text; the caller does not
                // get the original's type or an inner exception.
                throw new Exception(ex.Message + ex.StackTrace);
            }


        }

        /// <summary>
        /// 数据同步
        /// </summary>
        /// <param name="context"></param>
        public void TransData(ObjectContext context)
        {
            MeterCommon mc = new MeterCommon();
            mc.GetData(context);
        }

    }
}
