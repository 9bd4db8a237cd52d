using System;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 账单数据库连接配置
    /// </summary>
    public class DBConfig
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
            // Holds the connection settings for the billing database. Enable defaults to true.
            get { return _Type; }
            set { _Type = value; }
        }

        /// <summary>
        /// 账单服务器IP
        /// </summary>
        private string _IP = "";
        /// <summary>
        /// 账单服务器IP
        /// </summary>
        public string IP
        {
            get { return _IP; }
            set { _IP = value; }
        }

        /// <summary>
        /// 账单服务器端口
        /// </summary>
        private string _Port = "";
        /// <summary>
        /// 账单服务器端口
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
            get { return _ViewName; }
            set { _ViewName = value; }
        }

        /// <summary>
        /// 账单收费接口是否启用
        /// </summary>
        private bool _Enable = true;
        /// <summary>
        /// 账单收费接口是否启用
        /// </summary>
        public bool Enable
        {
            // The interface is on unless it is explicitly turned off.
            get { return _Enable; }
            set { _Enable = value; }
        }
    }
}
