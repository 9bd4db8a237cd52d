/*
 * Defines the nested line structure of a voucher. Each easVoucherEntry is one posting line with
 * account, currency, rate, direction and amounts, and holds a list of easSubLedger records. Each
 * easSubLedger in turn holds a list of easSubItem accounting items. Both constructors create empty
 * lists, so newly built entries and sub-ledgers start with empty rather than null collections,
 * which Newtonsoft.Json fills from nested JSON arrays under Chinese keys. Scalar values, including
 * amounts and rates, stay as strings.
 */
using System;

using System.Collections.Generic;

using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    [Serializable]
    public class easVoucherEntry
    {
        [JsonProperty(PropertyName = "分录摘要信息")]
        public string EntryAbstract
        {
            get;set;
        }

        [JsonProperty(PropertyName = "科目编码")]
        public string Account
        {
            get;set;
        }

        [JsonProperty(PropertyName = "币别编码")]
        public string Currency
        {
            get;set;
        }

        [JsonProperty(PropertyName = "本位币汇率")]
        public string ExchangeRate
        {
            get;set;
        }

        /// <summary>
        /// The direction is a free string, and DebitAmount and CreditAmount are set independently,
        /// so nothing here keeps the three consistent with each other.
        /// </summary>
        [JsonProperty(PropertyName = "借贷方向")]
        public string DC
        {
            get;set;
        }

        [JsonProperty(PropertyName = "原币金额")]
        public string AmountFor
        {
            get;set;
        }

        [JsonProperty(PropertyName = "数量")]
        public string Qty
        {
            get;set;
        }

        [JsonProperty(PropertyName = "计量单位名称")]
        public string Unit
        {
            get;set;
        }

        [JsonProperty(PropertyName = "单价")]
        public string Price
        {
            get;set;
        }

        [JsonProperty(PropertyName = "借方金额")]
        public string DebitAmount
        {
            get;set;
        }

        [JsonProperty(PropertyName = "贷方金额")]
        public string CreditAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "辅助账")]
        public List<easSubLedger> SubLedgers
        {
            get;set;
        }
        public easVoucherEntry()
        {
            SubLedgers = new List<easSubLedger>();
        }
    }

    /// <summary>
    /// One sub-ledger record under an entry: bill number, settlement details, business date,
    /// base-currency amount and a type string, plus its accounting items.
    /// </summary>
    [Serializable]
    public class easSubLedger
    {
        [JsonProperty(PropertyName = "业务编号")]
        public string BillNo
        {
            get;set;
        }
        [JsonProperty(PropertyName = "结算方式名称")]
        public string SettleType
        {
            get;set;
        }
        [JsonProperty(PropertyName = "结算号")]
        public string SettleNumber
        {
            get;set;
        }
        [JsonProperty(PropertyName = "辅助账业务日期")]
        public string BizDate
        {
            get;set;
        }
        [JsonProperty(PropertyName = "本位币金额")]
        public string Amount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "核销/挂账")]
        public string SubType
        {
            get;set;
        }
        [JsonProperty(PropertyName = "核算项目")]
        public List<easSubItem> Items
        {
            get;set;
        }

        public easSubLedger()
        {
            Items = new List<easSubItem>();
        }
    }

    /// <summary>
    /// Leaf of the structure: a type name, code and name for one accounting item, all plain strings
    /// with no defaults.
    /// </summary>
    [Serializable]
    public class easSubItem
    {
        [JsonProperty(PropertyName = "核算项目类型名称")]
        public string ItemType
        {
            get;set;
        }
        [JsonProperty(PropertyName = "核算项目编码")]
        public string ItemNumber
        {
            get;set;
        }
        [JsonProperty(PropertyName = "核算项目名称")]
        public string ItemName
        {
            get;set;
        }
    }
}
