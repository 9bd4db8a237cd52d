/*
 * Runs as a timed job that fetches electricity and then water meter readings through one
 * BriteLinPort, using the object context of the first unit in the list. Both reads receive the
 * same ArrayList, in that order, and each non-empty result string is written to the Power log.
 * Exceptions are caught and logged, and the finally block writes the end message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

using Jallevex.BaseSystem.Data;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.QuariTro
{
    /// <summary>
    /// 金桐电表系统批量抄读定时处理
    /// </summary>
    internal class BriteLinReadTimer : RuntimeBusiLogic, ITimerService
    {
        /// <summary>
        /// 业务对象上下文
        /// </summary>
        ObjectContext objContext = null;

        /// <summary>
        /// 定时任务方法
        /// </summary>
        /// <param name="actsetList">分分厂上下文(取第一个厂)</param>
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                // With an empty list the context field is not reassigned, so a new instance has no
                // context and logs a configuration error instead.
                if (actsetList.Count > 0)
                {
                    // 使用第1个厂对象上下文
                    int iUnitID = actsetList[0];
                    this.objContext = BaseFunc.ObjContext(iUnitID.ToString());
                }

                if (null != objContext)
                {
                    LogHelper.Write("Log", "Power", string.Format("[水电读数]开始批量获取水电表读数……"));

                    // 获取水电表读数
                    System.Collections.ArrayList alPower = new System.Collections.ArrayList();
                    string strRet = string.Empty;
                    BriteLinPort portPower = new BriteLinPort();
                    portPower.Context = objContext;
                    // 读取电表读数
                    strRet = portPower.ReadElecValue(alPower);
                    if (!string.IsNullOrEmpty(strRet))
                    {
                        LogHelper.Write("Log", "Power", string.Format("[水电读数]电表获取结果:\r\n{0}", strRet));
                    }
                    // 读取水表读数
                    strRet = portPower.ReadWaterValue(alPower);
                    if (!string.IsNullOrEmpty(strRet))
                    {
                        LogHelper.Write("Log", "Power", string.Format("[水电读数]水表获取结果:\r\n{0}", strRet));
                    }
                }
                else
                {
                    LogHelper.Write("Log", "Power", "[水电读数]数据库配置错误");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write("Log", "Power", string.Format("[水电读数]异常:{0}", ex.ToString()));
            }
            finally
            {
                LogHelper.Write("Log", "Power", string.Format("[水电读数]结束批量获取水电表读数"));
            }
        }

    }
}
