namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Links a supplier to an organisational unit. The unit is given by code, GUID and name
    /// together.
    /// </summary>
    public class PProvider2UnitItem
    {
        /// <summary>
        /// 所属供应商GUID
        /// </summary>
        public string ProviderGUID { get; set; }

        /// <summary>
        /// 所属单元CODE
        /// </summary>
        public string BUCode { get; set; }

        /// <summary>
        /// 所属单元ID
        /// </summary>
        public string BUGUID { get; set; }

        /// <summary>
        /// 所属单元名称
        /// </summary>
        public string BUName { get; set; }
    }
}
