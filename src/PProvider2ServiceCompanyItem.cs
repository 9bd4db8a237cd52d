namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Status is free text. This class gives no set of allowed values.
    /// </summary>
    public class PProvider2ServiceCompanyItem
    {
        /// <summary>
        /// 业务板块缩写
        /// </summary>
        public string ProductTypeShortName { get; set; }

        /// <summary>
        /// 所属公司名称
        /// </summary>
        public string BUName { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public string Status { get; set; }
    }
}
