namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Supplier type per owning company. RkState carries "false" or "true" as text, not a bool, so
    /// compare it as a string.
    /// </summary>
    public class PProvider2TypeCompanyItem
    {

        /// <summary>
        /// 供应商类型CODE
        /// </summary>
        public string ProviderTypeCode { get; set; }

        /// <summary>
        /// 供应商类型名称
        /// </summary>
        public string ProviderTypeName { get; set; }

        /// <summary>
        /// 所属公司ID
        /// </summary>
        public string BUGUID { get; set; }

        /// <summary>
        /// 所属公司名称
        /// </summary>
        public string BUName { get; set; }

        /// <summary>
        /// 入库状态false新增 true入库
        /// </summary>
        public string RkState { get; set; }

        public string RkDate { get; set; }
    }
}
