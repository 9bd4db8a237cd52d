namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// One parent link of a supplier. The parent is identified by name and taxpayer number, not by
    /// an ID.
    /// </summary>
    public class PProviderRelationshipItem
    {
        /// <summary>
        /// 父供应商名称
        /// </summary>
        public string ParentProviderName { get; set; }

        /// <summary>
        /// 关联关系名称
        /// </summary>
        public string ProviderRelationshipName { get; set; }

        /// <summary>
        /// 父纳税人编码
        /// </summary>
        public string ParentTaxpayerIdentificationNumber { get; set; }
    }
}
