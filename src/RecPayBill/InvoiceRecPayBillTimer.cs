/*
 * Timer service that runs the electronic-invoice bill transfer for the first configured account
 * set. PlayFunction resolves the object context, throws when the list is empty or no context is
 * found, and runs HQEInvoiceRecBillData.AutoTransInvoiceData under a lock, rethrowing any failure
 * as a plain Exception whose message also carries the stack trace.
 */
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Framework;
using Jallevex.Runtime.BusiLogic;
using System;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json;
using Jallevex.DAL;
using System.Data.SqlClient;
using System.Collections.Concurrent;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    public class InvoiceRecPayBillTimer : RuntimeBusiLogic, ITimerService
    {

        /// <summary>
        /// Used only as the lock object, so calls on the same instance run one at a time.
        /// </summary>
        Hashtable ht = new Hashtable();
        private readonly object obj = new object();

        public void PlayFunction(List<int> actsetList)
        {
            if (actsetList.Count > 0)
            {
                int actSetID = actsetList[0];
                ObjectContext objContext = BaseFunc.ObjContext(actSetID.ToString());
                if (objContext == null)
                {
                    throw new Exception("没有设置正确的账套ID");
                }
                try
                {
                    lock (ht)
                    {
                        HQEInvoiceRecBillData data = new HQEInvoiceRecBillData();
                        data.AutoTransInvoiceData(objContext);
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

 
    }
}
