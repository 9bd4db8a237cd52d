/*
 * Holds one invoice's details as a flat set of string properties. Each property is bound by a
 * JsonProperty attribute to a Chinese JSON key, so Newtonsoft.Json reads and writes the Chinese
 * labels rather than the C# names. No value is parsed or checked: dates, amounts, rates and flags
 * all stay as the raw text the JSON carries. A key missing from the JSON leaves its property null.
 */
using System;




using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter

{
    /// <summary>
    /// Every member is an independent auto-property, so the class keeps no state beyond these
    /// strings and no setter depends on another having run first.
    /// </summary>
    [Serializable]
    public class easInvoice
    {
        [JsonProperty(PropertyName = "发票代码")]
        public string InvoiceCode
        {
            get;set;
        }
        [JsonProperty(PropertyName = "发票号码")]
        public string InvoiceNumber
        {
            get;set;
        }
        [JsonProperty(PropertyName = "发票日期")]
        public string BillDate
        {
            get;set;
        }
        /// <summary>
        /// The JSON key bound here is the invoice type label, so this string holds whatever type
        /// text arrives, not a parsed true/false value.
        /// </summary>
        [JsonProperty(PropertyName = "发票类型")]
        public string IsVATInvoice
        {
            get;set;
        }
        [JsonProperty(PropertyName = "是否抵扣")]
        public string IsOffset
        {
            get;set;
        }
        /// <summary>
        /// This amount and the tax, rate and payment figures below are kept as strings, so any
        /// arithmetic on them needs parsing by the caller, including its own handling of null or
        /// empty text.
        /// </summary>
        [JsonProperty(PropertyName = "可抵扣金额")]
        public string OffsetAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "不含税金额")]
        public string NoTaxAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "税率")]
        public string TaxRate
        {
            get;set;
        }
        [JsonProperty(PropertyName = "税金")]
        public string TaxAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "支付金额")]
        public string Amount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "支付税额")]
        public string PayTaxAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "可抵扣税额")]
        public string OffsetTaxAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "转出税额")]
        public string TransferTaxAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "转出原因")]
        public string TransferOutDescription
        {
            get;set;
        }
        [JsonProperty(PropertyName = "查验状态")]
        public string VerifyStatus
        {
            get;set;
        }
        [JsonProperty(PropertyName = "影像页码")]
        public string FilePages
        {
            get;set;
        }
        [JsonProperty(PropertyName = "购方税号")]
        public string BuyerTaxNumber
        {
            get;set;
        }
        [JsonProperty(PropertyName = "校验码")]
        public string TaxCheckCode
        {
            get;set;
        }
        [JsonProperty(PropertyName = "购买方名称")]
        public string Buyer
        {
            get;set;
        }
        [JsonProperty(PropertyName = "销售方名称")]
        public string Saler
        {
            get;set;
        }
        [JsonProperty(PropertyName = "货物或服务名称")]
        public string GoodName
        {
            get;set;
        }
        [JsonProperty(PropertyName = "印章信息")]
        public string CertInfo
        {
            get;set;
        }
    }
}
