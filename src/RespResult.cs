using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// The JSON answer of NC's runAction web service (the text of its &lt;return&gt; element):
    /// status "S" when NC took the data, any other status with the reason in message.
    /// </summary>
    public class RespResult
    {
        public string status { get; set; }
        public string message { get; set; }

        /// <summary>The answer as NC sent it, for the logs and the send log's response column.</summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
