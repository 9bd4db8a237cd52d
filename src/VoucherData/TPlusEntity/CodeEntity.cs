namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// 凭证-编码实体类
    /// </summary>
    public class CodeEntity
    {
        /// <summary>
        /// 编码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 返回编码值
        /// </summary>
        /// <param name="Code"></param>
        public CodeEntity(string Code) {
            // There is no parameterless constructor, so every account, currency and unit reference
            // is built with a code, which may still be null.
            this.Code = Code;
        }
    }
}
