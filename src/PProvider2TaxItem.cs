namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Rate and dates are strings, so no rate range and no begin-before-end order is enforced here.
    /// </summary>
    public class PProvider2TaxItem
    {
        /// <summary>
        /// 本公司应税类型
        /// </summary>
        public string TaxableCategory { get; set; }

        /// <summary>
        /// 税率
        /// </summary>
        public string TaxRate { get; set; }

        /// <summary>
        /// 生效日期
        /// </summary>
        public string BeginDate { get; set; }

        /// <summary>
        /// 失效日期
        /// </summary>
        public string EndDate { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
    }
}
