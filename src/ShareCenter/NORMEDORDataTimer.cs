/*
 * Timer job that takes the first configured account set and builds its ObjectContext. When a
 * specific data entity exists in that context, it has NORMEDORHelper run TransStackPDF on it.
 * Calls on the same instance are serialized by locking ht.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;
using Jallevex;
using Jallevex.DAL;
using Jallevex.MetaData;
using Jallevex.Core;
using Jallevex.Core.IO;
using Jallevex.Core.Qualifiers;
using Jallevex.Common.Enum;
using Jallevex.Common;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class NORMEDORDataTimer : ITimerService
    {

        public NORMEDORDataTimer()
        { }
        private Hashtable ht = new Hashtable();
        /// <summary>
        /// Only actsetList[0] is used. An empty list, or an ID with no context, throws before any
        /// work. Any failure inside the lock is rethrown as a new Exception whose message joins the
        /// original message and stack trace.
        /// </summary>
        public void PlayFunction(List<int> actsetList)
        {
            if (actsetList.Count > 0)
            {
                int iActID = actsetList[0];
                ObjectContext objContext = BaseFunc.ObjContext(iActID.ToString());
                if (objContext == null)
                {
                    throw new Exception("没有设置正确的账套ID");
                }
                try
                {
                    lock (ht)
                    {
                        DataEntityFactory objDataEntityFactory = new DataEntityFactory(objContext);
                        //查看当前账套是否开启这个功能
                        DataEntity objMsgEntity = objDataEntityFactory.FindObject(2275314);
                        if (objMsgEntity != null)
                        {
                            TransPDFData(objContext);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message + ex.StackTrace);
                }
            }
            else
            {
                throw new Exception("没有配置正确的账套列表");
            }
        }

        private void TransPDFData(ObjectContext objContext)
        {
            NORMEDORHelper helper = new NORMEDORHelper();
            helper.Context = objContext;
            helper.TransStackPDF();
        }
    }
}
