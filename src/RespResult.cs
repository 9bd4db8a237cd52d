namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// NC's answer to a runAction call, as the JSON in its return element: status "S" when it took
    /// the data, otherwise a failure that message explains.
    /// </summary>
    public class RespResult
    {
        public string status { get; set; }

        public string message { get; set; }

        public override string ToString()
        {
            return string.Format("{0}:{1}", status, message);
        }
    }
}
