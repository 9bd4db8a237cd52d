using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// 凭证分录实体类
    /// </summary>
    public class EntryEntity
    {
        /// <summary>
        /// 摘要
        /// </summary>
        public string Summary { get; set; }
        /// <summary>
        /// 科目实体类
        /// </summary>
        public CodeEntity Account { get; set; }
        /// <summary>
        /// 汇率
        /// </summary>
        public string  ExchangeRate { get; set; }
        /// <summary>
        /// 币种实体类
        /// </summary>
        public CodeEntity Currency { get; set; }
        /// <summary>
        /// 贷方金额
        /// </summary>
        public string AmountCr { get; set; }
        /// <summary>
        /// 贷方数量
        /// </summary>
        public string QuantityCr { get; set; }
        /// <summary>
        /// 借方金额
        /// </summary>
        public string AmountDr { get; set; }
        /// <summary>
        /// 借方数量
        /// </summary>
        public string QuantityDr { get; set; }
        /// <summary>
        /// 单价
        /// </summary>
        public string Price { get; set; }
        /// <summary>
        /// 计量单位实体类
        /// </summary>
        public CodeEntity Unit { get; set; }
        /// <summary>
        /// 辅助核算信息
        /// </summary>
        public IEnumerable<IDictionary<string,object>> AuxInfos { get; set; }

    }
}
