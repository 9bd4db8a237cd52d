using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// The electronic-invoice work orders (bill types named "电子发票", which RecPayBillTimer leaves
    /// to this path): the open ones are sent again as RecPayBillTimer sends work orders, then
    /// approved bills of each such scheme without a work order of its type are made into work
    /// orders by HQEInvoiceTransData and each is sent to the finance platform as the HQ transfer
    /// sends one (TransHQRecBillData.RetryTransData), which logs the send, marks the bill
    /// transferred and sets the work order's state.
    /// </summary>
    public class HQEInvoiceRecBillData : RuntimeBusiLogic
    {
        /// <summary>At most this many bills of a scheme are sent in one run.</summary>
        public const int BatchSize = 100;

        /// <summary>
        /// For every scheme of an electronic-invoice bill type whose export type is enabled: the
        /// approved bills of its entity not yet transferred, dated from the export type's
        /// TransBeginDate (else today) to today, in its organisations when it names any, at most
        /// BatchSize of them in ID order, are made into work orders and sent one by one, after the
        /// open work orders of these types are sent again.
        /// </summary>
        public void AutoTransInvoiceData(ObjectContext objContext)
        {
            if (this.Context == null)
            {
                this.Context = objContext;
            }
            new RecPayBillTimer().TransVoucherData(this.Context, true);
            HQEInvoiceTransData trans = new HQEInvoiceTransData { Context = this.Context };
            TransHQRecBillData sender = new TransHQRecBillData { Context = this.Context };
            foreach (EntityObject scheme in EntityObjectFactory.GetInstance(this.Context, EntityID.RecPayBillScheme).FindAllObjects())
            {
                EntityObject billType = scheme.GetRelatedObject("RecPayBillTypeID");
                EntityObject port = scheme.GetRelatedObject("RecPayBillExportTypeID");
                if (billType == null || !Convert.ToString(billType.GetProperty("Name")).Contains("电子发票")
                    || port == null || !Convert.ToBoolean(port.GetProperty("IsEnable")))
                {
                    continue;
                }
                string msg = "";
                Dictionary<string, string> config = trans.InitPortConfig((int)port.PrimaryKeyValue, ref msg);
                DateTime begin = config.ContainsKey("TransBeginDate") ? DateTime.Parse(config["TransBeginDate"]) : DateTime.Now.Date;

                EntityObjectFactory orders = EntityObjectFactory.GetInstance(this.Context, SMSWECHAT.EntityID.Message);
                List<int> bills = ApprovedBills.Find(this.Context, scheme, begin, DateTime.Now.Date.AddDays(1), BatchSize,
                    bill => orders.FindFirst("EntityID={0} and RecPayBillTypeID={1} and RecPayBillNo={2}", scheme.GetProperty("EntityID"), billType.PrimaryKeyValue, bill.GetProperty("BillNO")) == null);
                if (bills.Count == 0)
                {
                    continue;
                }
                foreach (RecPayBill order in trans.GetInvoiceTransData((int)scheme.PrimaryKeyValue, 0, bills))
                {
                    string result = sender.RetryTransData(this.Context, order);
                    LogHelper.Write("InvoiceLog", "工单方案:[" + scheme.GetProperty("Name") + "]，单号为"
                        + (order.HeaderData.ContainsKey("billno") ? order.HeaderData["billno"].Value : "") + "的发票数据推送结果为：" + result);
                }
            }
        }
    }
}
