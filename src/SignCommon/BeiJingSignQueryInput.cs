/*
 * Seal query request, keyed by appId, unCreditCode and firmName.
 */
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.SignCommon
{
    public class BeiJingSignQueryInput
    {
        [JsonProperty("appId")]
        public string appId { get; set; }
        public string unCreditCode { get; set; }
        public string firmName { get; set; }
    }
}
