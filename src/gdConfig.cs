namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 广电相关账号配置
    /// </summary>
    public class gdConfig
    {
        /// <summary>
        /// 同步地址
        /// </summary>
        private string _Url = "";
        /// <summary>
        /// 广电服务器地址
        /// </summary>
        public  string Url
        {
            // Empty string by default, so an unset URL is never null.
            get { return _Url; }
            set { _Url = value; }
        }
        /// <summary>
        /// 同步账户中心用户使用的key
        /// </summary>
        private string _Key = "";
        /// <summary>
        /// 同步账户中心用户使用的key
        /// </summary>
        public string Key
        {
            // The key used when syncing account-center users.
            get { return _Key; }
            set { _Key = value; }
        }
        /// <summary>
        /// 同步账户中心用使用的系统代码
        /// </summary>
        private string _SysCode = "";
        /// <summary>
        /// 同步账户中心用户使用的系统代码
        /// </summary>
        public string SysCode
        {
            get { return _SysCode; }
            set { _SysCode = value; }
        }
        /// <summary>
        /// 同步频率
        /// </summary>
        private string _SyncTime = "";
        /// <summary>
        /// 同步频率
        /// </summary>
        public string SyncTime
        {
            // The sync frequency is stored as text. Callers have to parse it themselves.
            get { return _SyncTime; }
            set { _SyncTime = value; }
        }
        /// <summary>
        /// 用户组名
        /// </summary>
        private string _UserGroup = "";
        /// <summary>
        /// 用户组名
        /// </summary>
        public string UserGroup
        {
            get { return _UserGroup; }
            set { _UserGroup = value; }
        }
        /// <summary>
        /// 用户组的组编码
        /// </summary>
        private string _UserGroupNumber = "";
        /// <summary>
        /// 用户组的组编码
        /// </summary>
        public string UserGroupNumber
        {
            // The group code that goes with UserGroup.
            get { return _UserGroupNumber; }
            set { _UserGroupNumber = value; }
        }

        /// <summary>
        /// 统一门户AppId
        /// </summary>
        private string _AppID = "";
        /// <summary>
        /// 统一门户AppId
        /// </summary>
        public string AppID
        {
            // AppID and AppKey are the credentials for the unified portal.
            get { return _AppID; }
            set { _AppID = value; }
        }

        /// <summary>
        /// 统一门户AppKey
        /// </summary>
        private string _AppKey = "";
        /// <summary>
        /// 统一门户AppKey
        /// </summary>
        public string AppKey
        {
            get { return _AppKey; }
            set { _AppKey = value; }
        }

        /// <summary>
        /// 单点登录服务接口地址
        /// </summary>
        private string _CheckLoginUrl = "";
        /// <summary>
        /// 单点登录服务接口地址
        /// </summary>
        public string CheckLoginUrl
        {
            // The address of the single sign-on check service.
            get { return _CheckLoginUrl; }
            set { _CheckLoginUrl = value; }
        }
    }
}
