/*
 * Extends easBaseBill with two JSON-mapped strings, the source bill number and the bill type, both
 * kept as raw text.
 */
using System;

using Newtonsoft.Json;


namespace Jallevex.ExtendPort.Data.ShareCenter
{
    [Serializable]
    public class easUnDoBill : easBaseBill
    {
        [JsonProperty(PropertyName = "原单编码")]
        public string SourceNo
        {
            get;set;
        }
        [JsonProperty(PropertyName = "单据类型")]
        public string BillType
        {
            get;set;
        }
    }
}
