using System;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 电信相关账号配置
    /// </summary>
    public class telConfig
    {
        /// <summary>
        /// 数据连接类型
        /// </summary>
        private string _Type = "";
        /// <summary>
        /// 数据连接类型
        /// </summary>
        public string Type
        {
            // Holds the connection settings for the telecom database. The port is kept as a
            // string.
            get { return _Type; }
            set { _Type = value; }
        }

        /// <summary>
        /// 电信服务器IP
        /// </summary>
        private string _IP = "";
        /// <summary>
        /// 电信服务器IP
        /// </summary>
        public string IP
        {
            // IP and Port are separate strings, so building the address is up to the caller.
            get { return _IP; }
            set { _IP = value; }
        }

        /// <summary>
        /// 电信服务器端口
        /// </summary>
        private string _Port = "";
        /// <summary>
        /// 电信服务器端口
        /// </summary>
        public string Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        /// <summary>
        /// 数据库用户
        /// </summary>
        private string _User = "";
        /// <summary>
        /// 数据用户
        /// </summary>
        public string User
        {
            get { return _User; }
            set { _User = value; }
        }

        /// <summary>
        /// 数据库口令
        /// </summary>
        private string _Pwd = "";
        /// <summary>
        /// 数据库口令
        /// </summary>
        public string Password
        {
            // The public name is Password, while the backing field is _Pwd.
            get { return _Pwd; }
            set { _Pwd = value; }
        }

        /// <summary>
        /// 数据库服务名
        /// </summary>
        private string _ServerName = "";
        /// <summary>
        /// 数据库服务名
        /// </summary>
        public string DBServerName
        {
            // The Oracle service name, not the host name.
            get { return _ServerName; }
            set { _ServerName = value; }
        }

        /// <summary>
        /// 数据库表或视图名
        /// </summary>
        private string _ViewName = "";
        /// <summary>
        /// 数据库表或视图名
        /// </summary>
        public string ViewName
        {
            // Names the table or view to read. It is plain text, so whoever builds the query
            // depends on it.
            get { return _ViewName; }
            set { _ViewName = value; }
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
            // The sync frequency as text, not yet parsed.
            get { return _SyncTime; }
            set { _SyncTime = value; }
        }
    }
}
