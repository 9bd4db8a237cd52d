/*
 * Result of a signing operation: status code and message plus the resulting file path, Base64
 * content and document IDs.
 */
namespace Jallevex.ExtendPort.Data.SignCommon
{
    public class BeiJingSignOperateOut
    {
        public string statusCode { get; set; }
        public string statusMessage { get; set; }
        public string filePath { get; set; }
        public string fileBase64 { get; set; }
        public string documentIds { get; set; }
    }
}
