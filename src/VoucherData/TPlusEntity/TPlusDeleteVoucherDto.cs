namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// 用友删除凭证请求Dto
    /// </summary>
    public class TPlusDeleteVoucherDto
    {
        /// <summary>
        /// Wraps a single record to delete, identified only by its external code.
        /// </summary>
        public DeleteData doc { get; set; }
        /// <summary>
        /// 删除凭证数据
        /// </summary>
        public class DeleteData
        {
            /// <summary>
            /// 外部编码
            /// </summary>
            public string ExternalCode { get; set; }
        }

    }
}
