namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 代理银行协议账单获取配置类
    /// </summary>
    public class PayBillConfig
    {
        /// <summary>
        /// 请求URL
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// 商户号
        /// </summary>
        public string MerchantId { get; set; }
    }
}
