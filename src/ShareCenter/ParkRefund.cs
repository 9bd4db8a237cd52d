using System.Collections.Generic;
using Jallevex.Common.Log;
using Newtonsoft.Json;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    //退款对象
    public class ParkRefund
    {
        //本次需要退款的客户
        public string CustomerName { get; set; }
        //车牌号
        public string CarID { get; set; }
        //源充值单号
        public string SourceBillNo { get; set; }
        //支付平台交易号
        public string transNo { get; set; }
        //源充值金额
        public decimal SourceAmount { get; set; }
        //退款单单号
        public string RefundBillNo { get; set; }
        //开始日期
        public string BegDate { get; set; }
        //结束日期
        public string EndDate { get; set; }
        //财务组织账套
        public string OrgNumber { get; set; }
        //收款结算方式 渠道编码说明：1支付宝 2微信小程序 6小内收银 7中行支付宝 8中行微信 9建行支付宝 10建行微信 11农行支付宝 12农行微信 13纸质发票
        public string SettleTypeNumber { get; set; }
        //交易时间
        public string TransTime { get; set; }
        //金额
        public decimal Amount { get; set; }
        //手续费
        public decimal Poundage { get; set; }
        //备注
        public string Description { get; set; }
        //类型 1:充值退款 2：充值内退款  3：冲正内充值退款
        public int type { get; set; }
        //当为冲正内充值退款时，补量的收费项目
        public List<TollItem> TollItems { get; set; }

        /// <summary>
        /// The JSON of this object is both logged and sent as the refund request, so renaming a
        /// property changes the field name the operator receives.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }


    public class TollItem
    {
        public string TollItemNumber { get; set; }
    }
}
