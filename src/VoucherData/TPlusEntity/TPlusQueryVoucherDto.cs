using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// 用友查询凭证请求Dto
    /// </summary>
    public class TPlusQueryVoucherDto
    {
        /// <summary>
        /// A query can carry several records. Each is matched by external code, document type and
        /// voucher date.
        /// </summary>
        public IEnumerable<QueryData> dtos { get; set; }
        /// <summary>
        /// 查询数据
        /// </summary>
        public class QueryData
        {
            /// <summary>
            /// 外部编码
            /// </summary>
            public string ExternalCode { get; set; }
            /// <summary>
            /// 凭证类型
            /// </summary>
            public DocTypeEntity DocType { get; set; }
            /// <summary>
            /// 单据日期
            /// </summary>
            public string VoucherDate { get; set; }
        }
    }
    /// <summary>
    /// 用友查询凭证返回Dto
    /// </summary>
    public class TPlusQueryVoucherReturn
    {
        /// <summary>
        /// Each row pairs an external code with a voucher code, so callers can map their own
        /// records back to vouchers in the bookkeeping service.
        /// </summary>
        public IEnumerable<ReturnEntity> Rows { get; set; }

        public class ReturnEntity
        {
            /// <summary>
            /// 外部编码
            /// </summary>
            public string externalCode { get; set; }

            /// <summary>
            /// 凭证编码
            /// </summary>
            public string code { get; set; }
        }
    }
}
