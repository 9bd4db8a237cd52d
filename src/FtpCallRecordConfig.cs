namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Holds the FTP source settings and the column names used to map the bank reconciliation
    /// records.
    /// </summary>
    public class FtpCallRecordConfig
    {
        /// <summary>
        /// FTP服务器IP
        /// </summary>
        private string _FtpServerIP = "";
        /// <summary>
        /// FTP服务器IP
        /// </summary>
        public string FtpServerIP
        {
            get { return _FtpServerIP; }
            set { _FtpServerIP = value; }
        }

        /// <summary>
        /// FTP服务器端口
        /// </summary>
        private string _Port = "";
        /// <summary>
        /// FTP服务器端口
        /// </summary>
        public string Port
        {
            // The port is a string, so an empty value means not set.
            get { return _Port; }
            set { _Port = value; }
        }

        /// <summary>
        /// FTP用户名
        /// </summary>
        private string _FtpUserName = "";
        /// <summary>
        /// FTP用户名
        /// </summary>
        public string FtpUserName
        {
            get { return _FtpUserName; }
            set { _FtpUserName = value; }
        }

        /// <summary>
        /// FTP密码
        /// </summary>
        private string _FtpPassWord = "";
        /// <summary>
        /// FTP密码
        /// </summary>
        public string FtpPassWord
        {
            get { return _FtpPassWord; }
            set { _FtpPassWord = value; }
        }

        /// <summary>
        /// FTP文件夹
        /// </summary>
        private string _Dir = "";
        /// <summary>
        /// FTP文件夹
        /// </summary>
        public string Dir
        {
            get { return _Dir; }
            set { _Dir = value; }
        }

        /// <summary>
        /// 流水号字段
        /// </summary>
        private string _TransNoField = "";
        /// <summary>
        /// 流水号字段
        /// </summary>
        public string TransNoField
        {
            // The Field properties hold column names in the record file, not values.
            get { return _TransNoField; }
            set { _TransNoField = value; }
        }

        /// <summary>
        /// 金额字段
        /// </summary>
        private string _AmountField = "";
        /// <summary>
        /// 金额字段
        /// </summary>
        public string AmountField
        {
            get { return _AmountField; }
            set { _AmountField = value; }
        }

        /// <summary>
        /// 流水日期字段
        /// </summary>
        private string _checkDateField = "";
        /// <summary>
        /// 流水日期字段
        /// </summary>
        public string CheckDateField
        {
            // Names the column that holds the transaction date.
            get { return _checkDateField; }
            set { _checkDateField = value; }
        }

        /// <summary>
        /// 商户号和日期
        /// </summary>
        private string _merNoField = "";
        /// <summary>
        /// 商户号和日期
        /// </summary>
        public string MerNoField
        {
            // The column that holds the merchant number and date.
            get { return _merNoField; }
            set { _merNoField = value; }
        }


    }
}
