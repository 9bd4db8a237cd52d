using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// 用友创建凭证请求数据体
    /// </summary>
    public class TPlusCreateVoucherDto
    {
        /// <summary>
        /// A create request wraps exactly one voucher under dto. Its entries, document type and
        /// codes travel inside it.
        /// </summary>
        public TPlusVoucherData dto { get; set; }
    }
    /// <summary>
    /// 用友凭证数据体
    /// </summary>
    public class TPlusVoucherData
    {
        /// <summary>
        /// 外部Code
        /// </summary>
        public string ExternalCode { get; set; }
        /// <summary>
        /// 凭证类型
        /// </summary>
        public DocTypeEntity DocType { get; set; }
        /// <summary>
        /// 凭证日期
        /// </summary>
        public string VoucherDate { get; set; }
        /// <summary>
        /// 凭证编码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 是否使用手工编码
        /// </summary>
        public bool IsModifiedCode { get; set; }
        /// <summary>
        /// 附件数量
        /// </summary>
        public string AttachedVoucherNum { get; set; }
        /// <summary>
        /// 凭证备注
        /// </summary>
        public string Memo { get; set; }
        /// <summary>
        /// 凭证分录
        /// </summary>
        public IEnumerable<EntryEntity> Entrys { get; set; }
    }
}
