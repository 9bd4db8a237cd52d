/*
 * Describes expense payment lines. Each PayDetails carries fee item, project, cost bearer,
 * quantity, price, tax and amounts as strings bound to Chinese JSON keys, plus an array of
 * CheckItem pairs for its accounting items. Newtonsoft.Json fills that array from the JSON list
 * under its key. The two types share no other state and need no call order.
 */
using System;




using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter

{
    [Serializable]
    public class PayDetails
    {
        [JsonProperty(PropertyName = "费用项目")]
        public string FeeItem
        {
            get;set;
        }
        [JsonProperty(PropertyName = "项目类型")]
        public string ProjectType
        {
            get;set;
        }
        [JsonProperty(PropertyName = "项目")]
        public string ProjectName
        {
            get;set;
        }
        /// <summary>
        /// Stays null unless the JSON supplies the key or a caller assigns it; no constructor
        /// creates an empty array, so code iterating it must check for null first.
        /// </summary>
        [JsonProperty(PropertyName = "核算项目")]
        public CheckItem[] CheckItems
        {
            get;set;
        }
        [JsonProperty(PropertyName = "抵扣方式")]
        public string OffsetType
        {
            get;set;
        }
        [JsonProperty(PropertyName = "是否增值税专用发票")]
        public string IsVATInvoice
        {
            get;set;
        }
        [JsonProperty(PropertyName = "承担公司")]
        public string OrgCode
        {
            get;set;
        }
        [JsonProperty(PropertyName = "承担部门")]
        public string DepartItem
        {
            get;set;
        }
        [JsonProperty(PropertyName = "计量单位")]
        public string Unit
        {
            get;set;
        }
        /// <summary>
        /// Quantity, price, rate and the amount fields below are plain text, and no relation among
        /// them is computed or checked here.
        /// </summary>
        [JsonProperty(PropertyName = "数量")]
        public string Qty
        {
            get;set;
        }
        [JsonProperty(PropertyName = "含税单价")]
        public string Price
        {
            get;set;
        }
        [JsonProperty(PropertyName = "折扣方式")]
        public string DiscountType
        {
            get;set;
        }
        [JsonProperty(PropertyName = "税率")]
        public string TaxRate
        {
            get;set;
        }
        [JsonProperty(PropertyName = "金额")]
        public string Amount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "税额")]
        public string TaxAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "应付金额")]
        public string ToPayAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "备注")]
        public string Description
        {
            get;set;
        }
    }
    /// <summary>
    /// One accounting item; its JSON keys are the same type and item labels that PayDetails uses
    /// for ProjectType and ProjectName.
    /// </summary>
    [Serializable]
    public class CheckItem
    {
        [JsonProperty(PropertyName = "项目类型")]
        public string ItemType
        {
            get;set;
        }
        [JsonProperty(PropertyName = "项目")]
        public string ItemNumber
        {
            get;set;
        }
    }
}
