/*
 * Sends pending parking-card refund records to a remote park web service, at most five per run.
 * SyncParkRefundData reads the service address from easWebService and fetches records flagged
 * isNeedSync with RefundSource 1. It builds a ParkRefund from each record, its related top-up
 * record, its refund bill and its child toll items, then sends it as JSON through parkCardRefund.
 * An accepted refund is cleared and saved at once, and every attempted record gets a fresh
 * SyncDate, which with the sort order moves failing records behind the rest. Errors are collected
 * and written to ParkRefundLog once per run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.Enum;
using Jallevex.Core.Qualifiers;
using Jallevex.Framework;
using Jallevex.Common.Log;
using Newtonsoft.Json;
using Jallevex.ExtendPort.Data.parkService;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class ParkRefundData : RuntimeBusiLogic
    {
        /// <summary>
        /// The table is static, so locking on it makes calls from every instance in the process run
        /// one at a time.
        /// </summary>
        public static Hashtable ht = new Hashtable();

        public void SyncParkRefundData()
        {
            lock (ht)
            {
                easWebService RemoteSetupParmsObj = easWebService.CreateInstance();
                // Without a config object or a sync URL the run stops before reading any records,
                // and logs the application base path next to the reason.
                if (RemoteSetupParmsObj == null)
                {
                    LogHelper.Write("ParkRefundLog", "参数配置错误");
                    LogHelper.Write("ParkRefundLog", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);
                    return;
                }
                if (string.IsNullOrEmpty(RemoteSetupParmsObj.ParkSyncUrl))
                {
                    LogHelper.Write("ParkRefundLog", "未配置停车同步接口地址");
                    LogHelper.Write("ParkRefundLog", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);
                    return;
                }

                try
                {

                    JallevexWebControllerService testService = new JallevexWebControllerService();
                    testService.Url = RemoteSetupParmsObj.ParkSyncUrl;

                    EntityObjectFactory easObjectFactory = EntityObjectFactory.GetInstance(this.Context, 2275708);
                    FetchSpecification fetchSpecification = new FetchSpecification(easObjectFactory.EntityMap);
                    // FetchLimit 5 caps each run; the remaining records wait for later runs, taken
                    // oldest SyncDate first, then oldest TransTime.
                    fetchSpecification.FetchLimit = 5;
                    AndQualifier andQualifier = new AndQualifier(new Qualifier[]
                    {
                        new ColumnQualifier("isNeedSync", CompareRelation.Equal, true),
                        new ColumnQualifier("RefundSource", CompareRelation.Equal, 1)
                    });
                    fetchSpecification.Qualifier = andQualifier;
                    fetchSpecification.AddSortProperty("SyncDate", SortDirection.Ascending);
                    fetchSpecification.AddSortProperty("TransTime", SortDirection.Ascending);
                    easObjectFactory.BatchFetchMode = BatchFetchMode.All;
                    EntityObjectList refundList = easObjectFactory.Find(fetchSpecification);
                    StringBuilder MessageError = new StringBuilder();
                    foreach (EntityObject refundObj in refundList)
                    {
                        // A refund without its top-up or refund bill is skipped with SyncDate
                        // stamped, so it moves behind refunds not yet tried.
                        if (refundObj.GetRelatedObject("zsParkDataID") == null)
                        {
                            MessageError.AppendLine(string.Format("退款单{0}同步失败：{1} ", refundObj.GetProperty("SourceBillNo").ToString(), "充值记录无效"));
                            refundObj.SetProperty("SyncDate", DateTime.Now);
                            continue;
                        }
                        if (refundObj.GetRelatedObject("RefundmentID") == null)
                        {
                            MessageError.AppendLine(string.Format("退款单{0}同步失败：{1} ", refundObj.GetProperty("SourceBillNo").ToString(), "退款单无效"));
                            refundObj.SetProperty("SyncDate", DateTime.Now);
                            continue;
                        }
                        ParkRefund parkRefund = new ParkRefund();
                        // These direct casts unbox, so Amount, Poundage and the top-up Amount must
                        // be stored as decimals. These reads and ToString calls sit outside the
                        // inner try, so a failure here ends the whole run in the outer catch.
                        parkRefund.Amount = (decimal)refundObj.GetProperty("Amount");
                        parkRefund.BegDate = Convert.ToDateTime(refundObj.GetRelatedObject("zsParkDataID").GetProperty("BegDate")).ToString("yyyy-MM-dd");
                        parkRefund.EndDate = Convert.ToDateTime(refundObj.GetRelatedObject("zsParkDataID").GetProperty("EndDate")).ToString("yyyy-MM-dd");
                        parkRefund.CarID = refundObj.GetProperty("CardID").ToString();
                        parkRefund.CustomerName = refundObj.GetProperty("CustomerName").ToString();
                        parkRefund.Description = refundObj.GetProperty("Description").ToString();
                        parkRefund.OrgNumber = refundObj.GetProperty("OrgNumber").ToString();
                        parkRefund.Poundage = (decimal)refundObj.GetProperty("Poundage");
                        // RefundBillNo is the ToString result of the related refund object itself,
                        // not one of its properties, and the error messages below quote it.
                        parkRefund.RefundBillNo = refundObj.GetRelatedObject("RefundmentID").ToString();
                        parkRefund.SettleTypeNumber = refundObj.GetProperty("SettleTypeNumber").ToString();
                        parkRefund.transNo = refundObj.GetProperty("TransNo").ToString();
                        parkRefund.TransTime = Convert.ToDateTime(refundObj.GetProperty("TransTime")).ToString("yyyy-MM-dd HH:mm:ss");
                        parkRefund.SourceAmount = (decimal)refundObj.GetRelatedObject("zsParkDataID").GetProperty("Amount");
                        parkRefund.SourceBillNo = refundObj.GetProperty("SourceBillNo").ToString();
                        // The list is created even when there are no child rows, so the JSON
                        // carries an empty array rather than null.
                        parkRefund.TollItems = new List<TollItem>();
                        foreach (EntityObject tollItemObj in refundObj.GetChildEntityObjects(2275709))
                        {
                            parkRefund.TollItems.Add(new TollItem
                            {
                                TollItemNumber = tollItemObj.GetProperty("TollItemNumber").ToString()
                            });
                        }

                        // Always 1 here, the top-up refund kind listed on ParkRefund.type.
                        parkRefund.type = 1;

                        try
                        {
                            // The outgoing JSON and the raw response are both logged, so each
                            // attempt can be traced in ParkRefundLog.
                            LogHelper.Write("ParkRefundLog", parkRefund.ToString());
                            jallevexRespBean easSyncResult = testService.parkCardRefund(parkRefund.ToString());
                            LogHelper.Write("ParkRefundLog", JsonConvert.SerializeObject(easSyncResult));
                            // Only status 1 counts as accepted. Setting isNeedSync to false keeps
                            // the record out of later fetches, and saving right away keeps the
                            // success even if a later record fails.
                            if (easSyncResult.status == 1)
                            {
                                refundObj.SetProperty("isNeedSync", false);
                                refundObj.SetProperty("SyncBillNo", BaseFunc.isNull(easSyncResult.billNo, ""));
                                this.Context.SaveChanges();
                            }
                            else
                            {
                                // Any other status leaves isNeedSync true, so the record is tried
                                // again on a later run.
                                MessageError.AppendLine(string.Format("退款单{0}同步失败：{1} {2}", parkRefund.RefundBillNo, easSyncResult.status, easSyncResult.message));
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageError.AppendLine(string.Format("退款单{0}同步失败：{1}", parkRefund.RefundBillNo, ex.Message + ex.StackTrace));
                        }
                        // Every record that got past the two checks reaches this line, whether it
                        // was accepted or not; the new SyncDate puts it behind records with older
                        // dates in the next fetch.
                        refundObj.SetProperty("SyncDate", DateTime.Now);
                    }

                    // Written once per run, even when no error was collected.
                    LogHelper.Write("ParkRefundLog", MessageError.ToString());
                    // Accepted refunds are saved as they succeed; an exception before this line
                    // loses only the remaining SyncDate changes from the batch.
                    this.Context.SaveChanges();
                }
                catch (Exception ex)
                {
                    // Catches failures in setting up the service client, in the fetch, in building
                    // a payload and in the final save; nothing is retried within this run.
                    LogHelper.Write("ParkRefundLog", ex.Message + ex.StackTrace);
                }
            }
        }

    }
    /// <summary>
    /// Holds a code and a message; the refund sync above reads status, billNo and message from
    /// jallevexRespBean instead.
    /// </summary>
    public class ParkSyncResult
    {
        public Int32 code { get; set; }
        public string msg { get; set; }
    }
}
