/*
 * Models a receipt bill serialized to JSON, with each string property mapped to a Chinese key by
 * JsonProperty. The constructor fills every property except Memo, using "" for most and "0" for
 * the collection flag and the tax rate. Only the source number and abstract setters do any work,
 * cutting input to 64 and 100 characters; the account and all other fields are stored as given.
 */
using System;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 收款单信息
    /// </summary>
    [Serializable]
    public class easRecBill : easBaseBill
    {
        /// <summary>
        /// Backing field for SourceNo, which its setter caps at 64 characters.
        /// </summary>
        private string _sourceno = "";

        /// <summary>
        /// Backing field for Abstract, capped at 100 characters.
        /// </summary>
        private string _abstract = "";

        public easRecBill()
        {
            OpType = "";
            SourceNo = "";
            OrgCode = "";
            Date = "";
            RecItem = "";
            RecBankAccount = "";
            RecBank = "";
            Currency = "";
            Amount = "";
            TaxAmount = "";
            Charge = "";
            RecType = "";
            Abstract = "";
            Payer = "";
            BuildItem = "";
            IsInternalCustomer = "";
            CustomerNumber = "";
            CustomerName = "";
            RecProperty = "";
            TollItem = "";
            HouseNumber = "";
            TollDate = "";
            RecDate = "";
            Preparer = "";
            LotNo = "";
            PosMacNo = "";
            TransNo = "";
            // Defaults to "0" rather than "", so a receipt that never sets this flag still sends
            // the value 0 for it.
            isCollection = "0";
            // TaxRate also starts at "0", so an unset rate serializes as "0" and not as an empty
            // string.
            TaxRate = "0";
            InvoiceNumber = "";
            // Memo is the one property not assigned here, so it stays null until set.
            FileNo = "";
        }

        /// <summary>
        /// 操作类型API|INTF
        /// </summary>
        [JsonProperty("操作类型")]
        public string OpType { get; set; }

        [JsonProperty("原单编码")]
        public string SourceNo
        {
            get
            {
                return _sourceno;
            }
            set
            {
                _sourceno = value;
                // Null or empty input skips the truncation; a 65-character number is cut to its
                // first 64 characters.
                if (!string.IsNullOrEmpty(_sourceno) && _sourceno.Length > 64)
                {
                    _sourceno = _sourceno.Substring(0, 64);
                }
            }
        }

        /// <summary>
        /// 单位编码
        /// </summary>
        [JsonProperty("单位编码")]
        public string OrgCode { get; set; }

        [JsonProperty("单据日期")]
        public string Date { get; set; }

        [JsonProperty("收款项目")]
        public string RecItem { get; set; }

        /// <summary>
        /// Unlike the payment bill's receiving account, this property has no setter logic that
        /// strips spaces, so "6222 0000" is stored with its space.
        /// </summary>
        [JsonProperty("收款账户")]
        public string RecBankAccount { get; set; }

        [JsonProperty("收款银行")]
        public string RecBank { get; set; }

        [JsonProperty("币别编码")]
        public string Currency { get; set; }

        [JsonProperty("收款金额")]
        public string Amount { get; set; }

        [JsonProperty("税额")]
        public string TaxAmount { get; set; }

        [JsonProperty("手续费")]
        public string Charge { get; set; }

        [JsonProperty("收款方式")]
        public string RecType { get; set; }

        [JsonProperty("摘要")]
        public string Abstract
        {
            get
            {
                return _abstract;
            }
            set
            {
                _abstract = value;
                // A 120-character abstract keeps its first 100 characters; shorter text and null
                // pass through unchanged.
                if (!string.IsNullOrEmpty(_abstract) && _abstract.Length > 100)
                {
                    _abstract = _abstract.Substring(0, 100);
                }
            }
        }

        [JsonProperty("付款人")]
        public string Payer { get; set; }

        [JsonProperty("投资性房地产项目")]
        public string BuildItem { get; set; }

        [JsonProperty("是否内部客户")]
        public string IsInternalCustomer { get; set; }

        [JsonProperty("客户代码")]
        public string CustomerNumber { get; set; }

        [JsonProperty("客户名称")]
        public string CustomerName { get; set; }

        [JsonProperty("收款性质")]
        public string RecProperty { get; set; }

        [JsonProperty("费用类型")]
        public string TollItem { get; set; }

        [JsonProperty("房间号")]
        public string HouseNumber { get; set; }

        [JsonProperty("计费期间")]
        public string TollDate { get; set; }

        [JsonProperty("收款日期")]
        public string RecDate { get; set; }

        [JsonProperty("制单人")]
        public string Preparer { get; set; }

        [JsonProperty("批次号")]
        public string LotNo { get; set; }

        [JsonProperty("商户号")]
        public string PosMacNo { get; set; }

        [JsonProperty("交易号")]
        public string TransNo { get; set; }

        /// <summary>
        /// The rate travels as text, so its format, for example "0" or "0.13", is whatever the
        /// caller assigns.
        /// </summary>
        [JsonProperty("税率")]
        public string TaxRate { get; set; }

        /// <summary>
        /// 是否代收0是1否
        /// </summary>
        [JsonProperty("是否代收")]
        public string isCollection { get; set; }

        [JsonProperty("发票号码")]
        public string InvoiceNumber { get; set; }

        [JsonProperty("影像编码")]
        public string FileNo { get; set; }
        
        [JsonProperty("备注")]
        public string Memo { get; set; }
    }
}
