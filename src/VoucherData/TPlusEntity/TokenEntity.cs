/*
 * Data shapes for access tokens. TokenEntity keeps a token with its app key, org id, a timestamp
 * and an expiry value. CommonResponse models a bare code and message, and GetTokenResponse adds a
 * result carrying access and refresh tokens, scope, lifetime, user id and org id.
 */
namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// Token实体
    /// </summary>
    public class TokenEntity
    {
        public string appKey { get; set; }
        public string orgId { get; set; }
        /// <summary>
        /// dateTime and expireTime are stored side by side, and no code here derives an expiry
        /// moment from them.
        /// </summary>
        public System.DateTime dateTime { get; set; }
        public long expireTime { get; set; }
        public string token { get; set; }
    }
    /// <summary>
    /// 公共返回Code和Message
    /// </summary>
    public class CommonResponse
    {
        public string code { get; set; }
        public string message { get; set; }
    }
    /// <summary>
    /// 获取Token响应实体
    /// </summary>
    public class GetTokenResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        public ReturnEntity result { get; set; }
        public class ReturnEntity
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public string scope { get; set; }
            public long expires_in { get; set; }
            public string user_id { get; set; }
            public string org_id { get; set; }
        }
    }

}
