namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    #region Token 请求参数

    /// <summary>
    /// 请求体
    /// </summary>
    public class TokenRequest
    {
        /// <summary>
        /// 应用ID
        /// </summary>
        public string appid { get; set; }

        /// <summary>
        /// 应用密钥
        /// </summary>
        public string appsecret { get; set; }
    }

    /// <summary>
    /// 响应体
    /// </summary>
    public class TokenResponse
    {
        /// <summary>
        /// 响应错误码
        /// </summary>
        public int errcode { get; set; }

        /// <summary>
        /// 响应错误信息
        /// </summary>
        public string errmsg { get; set; }

        /// <summary>
        /// 响应结果集
        /// </summary>
        public TokenData data { get; set; }
    }

    /// <summary>
    /// 响应结果集
    /// </summary>
    public class TokenData
    {
        /// <summary>
        /// 请求码
        /// </summary>
        public string token { get; set; }
    }

    #endregion Token 请求参数

    #region 接口请求父类

    /// <summary>
    /// 接口请求父类
    /// </summary>
    public class DrasaNexAbstractRequest
    {
        /// <summary>
        /// 示例：1234567654321
        /// </summary>
        public string appid { get; set; }

        /// <summary>
        /// 示例：1601340310000
        /// </summary>
        public long timestamp { get; set; }

        /// <summary>
        /// 示例：1.1
        /// </summary>
        public string version { get; set; }

        /// <summary>
        /// 示例：39C83FA15958780EBE488814AFAC9F8C
        /// </summary>
        public string sign { get; set; }

        /// <summary>
        /// 访问 Token
        /// </summary>
        public string token { get; set; }
    }

    #endregion 接口请求父类

    #region 工单状态回传

    /// <summary>
    /// 工单状态回传请求体
    /// </summary>
    public class STCallRequest
    {
        /// <summary>
        /// 账套编号
        /// </summary>
        public string db_number { get; set; }

        /// <summary>
        /// 项目外部编码
        /// </summary>
        public string community_id { get; set; }

        /// <summary>
        /// 工单编号
        /// </summary>
        public string ticket_no { get; set; }

        /// <summary>
        /// 状态编码
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// 状态名称
        /// </summary>
        public string status_name { get; set; }

        /// <summary>
        /// 操作时间
        /// </summary>
        public string op_time { get; set; }

        /// <summary>
        /// 操作人ID
        /// </summary>
        public string op_user_id { get; set; }

        /// <summary>
        /// 操作人名称
        /// </summary>
        public string op_user_name { get; set; }

        /// <summary>
        /// 操作内容
        /// </summary>
        public string op_content { get; set; }

        /// <summary>
        /// 扩展数据
        /// </summary>
        public string extra_data { get; set; }

        /// <summary>
        /// 下一状态
        /// </summary>
        public string next_status { get; set; }
    }

    /// <summary>
    /// 工单状态回传响应体
    /// </summary>
    public class STCallResponse
    {
        /// <summary>
        /// HTTP 状态
        /// </summary>
        public string httpStatus { get; set; }

        /// <summary>
        /// 响应信息
        /// </summary>
        public string msg { get; set; }

        /// <summary>
        /// 是否成功
        /// </summary>
        public bool success { get; set; }

        /// <summary>
        /// 响应码
        /// </summary>
        public string code { get; set; }
    }

    #endregion 工单状态回传
}
