/// <summary>
/// Oracle连接配置
/// </summary>
/// 
public class OracleConfig
{
    /// <summary>
    /// 连接地址
    /// </summary>
    public string oracleLink { get; set; }

    /// <summary>
    /// The credentials, port and server name are all plain strings, so the port is never checked as
    /// a number.
    /// </summary>
    public string oracleUser { get; set; }

    public string oraclePassword { get; set; }
    public string oraclePort { get; set; }

    public string oracleDBServerName { get; set; }
}
