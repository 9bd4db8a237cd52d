namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Holds the settings for the withholding channel, including the app key and secret and the
    /// card client credentials.
    /// </summary>
    public class DravarelConfig
    {
        /// <summary>
        /// 账号分配的流水号
        /// </summary>
        public string AppKey { get; set; }

        /// <summary>
        /// 账号分配的密钥
        /// </summary>
        public string AppSecret { get; set; }

        /// <summary>
        /// This property has no comment and its use is not shown.
        /// </summary>
        public string Chars { get; set; }

        /// <summary>
        /// uc账户
        /// </summary>
        public string UCuserID { get; set; }
        /// <summary>
        /// 同步协议信息URL
        /// </summary>
        public string SynItemUrl { get; set; }

        /// <summary>
        /// ok卡账户
        /// </summary>
        public string client_code { get; set; }
        /// <summary>
        /// ok卡密码
        /// </summary>
        public string client_secret { get; set; }
    }
}
