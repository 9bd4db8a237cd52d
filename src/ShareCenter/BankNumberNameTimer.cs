/*
 * Pulls bank numbers and names changed since the last run from an export call and upserts them
 * into a local table. PlayFunction takes a context from the first actset id and reads the newest
 * UpdDate in jzBankNameAndNumber as the window start, with a fixed fallback when the table is
 * empty; the end of the window is now. It then creates or updates one entity per bank number and
 * saves once at the end.
 */
namespace Jallevex.ExtendPort.Data.ShareCenter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Jallevex.Core;
    using Jallevex.Common;
    using Jallevex.DAL;
    using BaseFunc = Jallevex.Runtime.BusiLogic.BaseFunc;

    public class BankNumberNameTimer :ITimerService
    {
        static INativeQuery query = new SqlNativeQuery();

        private int _actsetID;
        private ObjectContext objContext;
        
        /// <summary>
        /// 业务执行开始方法。例如：每隔10秒判断定制的事件是否触发
        /// </summary>
        public void PlayFunction(List<int> actsetList)
        {
            // An empty list does nothing, and only the first id is used.
            if (actsetList.Count > 0)
            {
                this._actsetID = actsetList[0];
                this.objContext = BaseFunc.ObjContext(this._actsetID.ToString());

                #region 获取导出区间
                NativeQueryCommand cmd = new NativeQueryCommand();
                cmd.CommandText = string.Format("select isNull(max(UpdDate) ,'2018-6-1' ) as Date from jzBankNameAndNumber ");
                string _BegTime = Convert.ToDateTime(query.ExecuteScalar(objContext.ConnectionString, cmd)).ToString("yyyy-MM-dd HH:mm:ss");
                string _EndTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                #endregion
                
                IList<easBeBank> beBankList = easCommonFun.ExportBeBank(_BegTime, _EndTime);
                if (beBankList == null) return;
                EntityObjectFactory eof = EntityObjectFactory.GetInstance(objContext, 2273951);
                foreach (easBeBank bank in beBankList)
                {
                    // A bank already stored under that Number is updated in place; otherwise a new
                    // entity is created and keyed by it.
                    EntityObject obj = eof.FindFirst("Number={0}", bank.BeBankNo);

                    if (obj == null)
                    {
                        obj = eof.CreateObject();
                        obj.SetProperty("Number", bank.BeBankNo);
                    }
                    obj.SetProperty("Name", bank.BeBankName);
                    obj.SetProperty("Province", bank.Province);
                    obj.SetProperty("County", bank.City);
                    // UpdDate takes the source's LastModifyTime, so the next run's window starts
                    // at the newest stored modification.
                    obj.SetProperty("UpdDate", Convert.ToDateTime(bank.LastModifyTime));
                    
                }

                objContext.SaveChanges();
            }
        }
    }
}
