/*
 * Declares a flat record for one asset card detail line, serialized with Newtonsoft under the
 * Chinese key named by each JsonProperty attribute. Every field is a string, including quantity,
 * dates and amounts, so nothing is parsed or checked here.
 */
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class easFaCurCardBillDetial
    {
        [JsonProperty("资产类别编码")]
        public string FixAssetTypeCode { get; set; }

        [JsonProperty("资产名称")]
        public string FixAssetName { get; set;}

        [JsonProperty("备注")]
        public string Remark { get; set;}

        /// <summary>
        /// Quantity travels as text, so values such as "3" or "3.5" are not checked or converted
        /// here.
        /// </summary>
        [JsonProperty("资产数量")]
        public string Quantity { get; set;}

        [JsonProperty("计量单位编码")]
        public string UnitCode { get; set;}

        /// <summary>
        /// 建账日期
        /// </summary>
        [JsonProperty("发生日期")]
        public string HappendDate { get; set;}

        /// <summary>
        /// ---非必录---
        ///与“存放地点编码”字段相似
        ///金税归入部门
        /// </summary>
        [JsonProperty("存放地点编码")]
        public string WareHouseName { get; set; }

        [JsonProperty("规格型号")]
        public string Model { get; set; }

        [JsonProperty("管理部门")]
        public string ManageDeptName { get; set;}

        [JsonProperty("原币金额")]
        public string Amount { get; set; }

        [JsonProperty("不含税金额")]
        public string NoTaxAmount { get; set; }

        [JsonProperty("币别")]
        public string Currency { get; set; }
    }
}
