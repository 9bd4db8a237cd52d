/*
 * Shared request settings: a target Url plus the appKey and appSecret credentials.
 */
namespace Jallevex.ExtendPort.Data.Timer
{
    //公共请求参数
    public class GALTEREXBasicModel
    {
        public string Url { get; set; }
        public string appKey { get; set; }
        public string appSecret { get; set; }
    }
}
