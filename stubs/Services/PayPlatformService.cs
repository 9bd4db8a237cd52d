// Stand-in for the payment platform (KFT) that the property's online payments go through (route
// kft/, the base address of system profile 669): its JSON API over the orders it holds per
// secondary merchant and platform account -
//  - api/TransactionFlow/QueryTransactionFlowsByProperty {accountId, startTime, endTime} and
//    ...ByPropertyMerchant {secMerchantId, ...}: the payment and refund flows in the window
//    (amounts in cents, kftTradeTime in milliseconds since 1970 UTC, tradeType 11 a refund);
//  - api/Pay/QueryOrderPaymentByProperty {secMerchantId, startTime, endTime}: the payments
//    (tradeTime yyyyMMddHHmmss, status 1 paid, 9 refunded with its refundOrderNo);
//  - api/Merchant/UploadDeviceInfo {secMerchantId, deviceId, status}: registers a scan device;
//  - api/Pay/Refund {orderNo}, api/Pay/RefundByChannelNo {channelNo}: refunds a paid order in full
//    (status 1, or 8 while a delayed refund is in process), refusing an unknown or refunded order;
//  - api/Pay/QueryRefundOrderStatus {orderNo | channelNo}: the refund's state; a refund in process
//    has finished when it is asked about.
// Windows are [startTime, endTime). An unknown merchant or account, or a request without one, is
// refused. The orders come from the data file's "outside" section "kft" (orders).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class PayPlatformService : IOutsideSystem
    {
        /// <summary>A payment taken by the platform, and its refund once there is one.</summary>
        public class Order
        {
            public string Merchant;
            public string AccountId;
            public string OrderNo;
            public string ChannelNo;
            public int Amount;
            public int Fee;
            public DateTime Time;
            /// <summary>0 the merchant's own sale, 1 a platform (split) sale.</summary>
            public int Source;
            public string Remark = "";
            /// <summary>When set, a refund is taken in process (status 8) and finishes when it is queried.</summary>
            public bool DelayedRefund;
            /// <summary>0 none, 8 in process, 1 done.</summary>
            public int RefundStatus;
            public string RefundOrderNo;
            public string RefundChannelNo;
            public DateTime RefundTime;
        }

        public string Name { get { return "kft"; } }

        public List<Order> Orders { get; } = new List<Order>();

        /// <summary>Scan devices registered, as "merchant/device status".</summary>
        public List<string> Devices { get; } = new List<string>();

        /// <summary>The calls answered, as their path and JSON body.</summary>
        public List<KeyValuePair<string, string>> Calls { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>Holds the orders of the data file's part for it (null: none; "orders", Order's fields by name), and no devices or calls.</summary>
        public PayPlatformService Load(JToken data)
        {
            OutsideRecords.Replace(Orders, data?["orders"]);
            lock (Devices) Devices.Clear();
            lock (Calls) Calls.Clear();
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            lock (Calls) Calls.Add(new KeyValuePair<string, string>(request.Path, request.Body));
            JObject o;
            try { o = JObject.Parse(request.Body ?? ""); }
            catch (Newtonsoft.Json.JsonException) { request.Status = 400; request.Reply = "{\"success\":false,\"errorMessage\":\"request is not JSON\"}"; return; }
            lock (Orders)
            {
                switch (request.Path.TrimEnd('/'))
                {
                    case "/api/TransactionFlow/QueryTransactionFlowsByProperty": request.Reply = Flows(o, "accountId", x => x.AccountId); return;
                    case "/api/TransactionFlow/QueryTransactionFlowsByPropertyMerchant": request.Reply = Flows(o, "secMerchantId", x => x.Merchant); return;
                    case "/api/Pay/QueryOrderPaymentByProperty": request.Reply = Payments(o); return;
                    case "/api/Merchant/UploadDeviceInfo": UploadDevice(request, o); return;
                    case "/api/Pay/Refund": request.Reply = Refund(Orders.FirstOrDefault(x => x.OrderNo == (string)o["orderNo"] && !string.IsNullOrEmpty(x.OrderNo)), (string)o["orderNo"]).ToString(); return;
                    case "/api/Pay/RefundByChannelNo": request.Reply = Refund(Orders.FirstOrDefault(x => x.ChannelNo == (string)o["channelNo"] && !string.IsNullOrEmpty(x.ChannelNo)), (string)o["channelNo"]).ToString(); return;
                    case "/api/Pay/QueryRefundOrderStatus": request.Reply = RefundStatus(o).ToString(); return;
                }
            }
            request.Status = 404;
            request.Reply = "{\"success\":false,\"errorMessage\":\"no such API\"}";
        }

        string Flows(JObject o, string key, Func<Order, string> owner)
        {
            string who = (string)o[key];
            if (string.IsNullOrEmpty(who)) return Error(key + " is required");
            if (!Orders.Any(x => owner(x) == who)) return Error("unknown " + key + " " + who);
            DateTime from = Time((string)o["startTime"], DateTime.MinValue), to = Time((string)o["endTime"], DateTime.MaxValue);
            var items = new JArray();
            foreach (Order x in Orders.Where(x => owner(x) == who).OrderBy(x => x.Time))
            {
                if (x.Time >= from && x.Time < to)
                    items.Add(Flow(x.OrderNo, x.ChannelNo, x.Amount, x.Fee, x.Time, 1, "", x));
                if (x.RefundStatus == 1 && x.RefundTime >= from && x.RefundTime < to)
                    items.Add(Flow(x.RefundOrderNo, x.RefundChannelNo, x.Amount, x.Fee, x.RefundTime, 11, x.OrderNo, x));
            }
            return new JObject { ["success"] = true, ["errorCode"] = 0, ["errorMessage"] = "", ["totalCount"] = items.Count, ["items"] = items }.ToString();
        }

        static JObject Flow(string orderNo, string channelNo, int amount, int fee, DateTime time, int tradeType, string originalId, Order x)
        {
            return new JObject
            {
                ["orderNo"] = orderNo, ["amount"] = amount, ["serviceChargeOrShare"] = fee,
                ["kftTradeTime"] = (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                ["originalId"] = originalId, ["tradeType"] = tradeType, ["isSplit"] = x.Source == 1, ["source"] = x.Source,
                ["ChannelNo"] = channelNo, ["Remark"] = x.Remark, ["TradeName"] = x.Remark
            };
        }

        string Payments(JObject o)
        {
            string merchant = (string)o["secMerchantId"];
            if (string.IsNullOrEmpty(merchant)) return Error("secMerchantId is required");
            if (!Orders.Any(x => x.Merchant == merchant)) return Error("unknown secMerchantId " + merchant);
            DateTime from = Time((string)o["startTime"], DateTime.MinValue), to = Time((string)o["endTime"], DateTime.MaxValue);
            var items = new JArray(Orders.Where(x => x.Merchant == merchant && x.Time >= from && x.Time < to).OrderBy(x => x.Time).Select(x => new JObject
            {
                ["orderNo"] = x.OrderNo, ["merchantId"] = x.Merchant, ["amount"] = x.Amount, ["currency"] = "CNY", ["tradeName"] = x.Remark, ["remark"] = x.Remark,
                ["tradeTime"] = x.Time.ToString("yyyyMMddHHmmss"), ["status"] = x.RefundStatus == 1 ? 9 : 1, ["statusName"] = x.RefundStatus == 1 ? "已退款" : "支付成功",
                ["refundOrderNo"] = x.RefundStatus == 1 ? x.RefundOrderNo : "", ["channelNo"] = x.ChannelNo
            }));
            return new JObject { ["success"] = true, ["errorCode"] = 0, ["errorMessage"] = "", ["totalCount"] = items.Count, ["items"] = items }.ToString();
        }

        void UploadDevice(ServiceRequest request, JObject o)
        {
            string merchant = (string)o["secMerchantId"], device = (string)o["deviceId"];
            if (string.IsNullOrEmpty(device) || !Orders.Any(x => x.Merchant == merchant))
            {
                request.Status = 400;
                request.Reply = Error("unknown merchant or no device");
                return;
            }
            lock (Devices) Devices.Add(merchant + "/" + device + " " + (string)o["status"]);
            request.Reply = new JObject { ["success"] = true, ["deviceId"] = device }.ToString();
        }

        JObject Refund(Order x, string asked)
        {
            if (x == null) return RefundReply(null, 0, "退款失败", false, "404", "订单" + asked + "不存在");
            if (x.RefundStatus != 0) return RefundReply(x, 0, "退款失败", false, "409", "订单" + x.OrderNo + "已申请退款");
            x.RefundOrderNo = "R" + x.OrderNo;
            x.RefundChannelNo = "RF" + (Orders.Count(y => y.RefundStatus != 0) + 1).ToString("0000");
            x.RefundTime = DateTime.Now;
            x.RefundStatus = x.DelayedRefund ? 8 : 1;
            return x.RefundStatus == 1 ? RefundReply(x, 1, "退款成功", true, "", "") : RefundReply(x, 8, "退款处理中", true, "", "退款处理中");
        }

        JObject RefundStatus(JObject o)
        {
            string orderNo = (string)o["orderNo"], channelNo = (string)o["channelNo"];
            Order x = Orders.FirstOrDefault(y => (!string.IsNullOrEmpty(orderNo) && y.OrderNo == orderNo) || (!string.IsNullOrEmpty(channelNo) && y.ChannelNo == channelNo));
            if (x == null || x.RefundStatus == 0) return RefundReply(x, 0, "无退款", false, "404", "没有找到退款");
            if (x.RefundStatus == 8) x.RefundStatus = 1;
            return RefundReply(x, 1, "退款成功", true, "", "");
        }

        static JObject RefundReply(Order x, int status, string statusName, bool success, string errorCode, string failure)
        {
            return new JObject
            {
                ["orderNo"] = x == null ? null : x.OrderNo, ["channelNo"] = x == null ? null : x.ChannelNo, ["status"] = status, ["statusName"] = statusName,
                ["success"] = success, ["reqNo"] = x == null ? null : x.RefundChannelNo, ["errorCode"] = errorCode, ["failureDetails"] = failure
            };
        }

        static DateTime Time(string text, DateTime none)
        {
            return string.IsNullOrEmpty(text) ? none : DateTime.ParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static string Error(string message)
        {
            return new JObject { ["success"] = false, ["errorCode"] = 1, ["errorMessage"] = message, ["totalCount"] = 0 }.ToString();
        }
    }
}
