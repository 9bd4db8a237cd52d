/*
 * Data shapes for obtaining an organization access token. GetOrgAccessTokenDto carries the app
 * access token and permanent auth code for the request. GetOrgAccessTokenResponse holds the
 * returned code and message plus a result with the token, its expiry value and org id.
 */
namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// Pairs an org access token with a user auth permanent code.
    /// </summary>
    public class GetTokenDto
    {
        /// <summary>
        /// org_access_token
        /// </summary>
        public string orgAccessToken { get; set; }
        /// <summary>
        /// userAuthPermanentCode
        /// </summary>
        public string userAuthPermanentCode { get; set; }
    }
    public class GetOrgAccessTokenDto
    {
        /// <summary>
        /// appAccessToken
        /// </summary>
        public string appAccessToken { get; set; }
        /// <summary>
        /// permanentAuthCode
        /// </summary>
        public string permanentAuthCode { get; set; }
    }
    public class GetOrgAccessTokenResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        public  ReturnEntity result { get; set; }
        public class ReturnEntity
        {
            public string orgAccessToken { get; set; }
            public long expireTime { get; set; }
            public string orgId { get; set; }
        }
    }
}
