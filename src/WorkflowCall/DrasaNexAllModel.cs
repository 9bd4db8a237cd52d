/*
 * Holds the data shapes for status callbacks sent to an external leasing service, and the settings
 * needed to reach it. The two request classes inherit appid, timestamp, version, sign and token
 * from DrasaNexAbstractRequest and add the fields of a repair-order status or a complaint status.
 * TELTETORResponse carries errcode and errmsg, and its generic subclass adds a typed data payload.
 * TELTETORCallConfig starts empty and gets its values only when InitConfig reads them from an XML
 * file, so callers must run InitConfig and check its result before using TokenUrl, AppID or
 * AppKey.
 */
namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    #region 租用相关接口

    /// <summary>
    /// 保修单状态回传Request
    /// </summary>
    public class TELTETORCustServiceCallRequest : DrasaNexAbstractRequest
    {
        /// <summary>
        /// 保修工单编号
        /// </summary>
        public string billNo { get; set; }

        /// <summary>
        /// 工单状态，1处理中，2已驳回，3已验收，4已挂起，5取消挂起，6已回访，7已完成，8已关闭
        /// </summary>
        public int billStatu { get; set; }

        /// <summary>
        /// 驳回内容
        /// </summary>
        public string refuseContent { get; set; }

        /// <summary>
        /// 评价分数
        /// </summary>
        public string assessment { get; set; }

        /// <summary>
        /// 保修科目
        /// </summary>
        public int subject { get; set; }

        /// <summary>
        /// 接单人
        /// </summary>
        public string follow { get; set; }

        /// <summary>
        /// 接单人电话
        /// </summary>
        public string followPhone { get; set; }

        /// <summary>
        /// 维修图片
        /// </summary>
        public string repairImg { get; set; }

        /// <summary>
        /// 维修情况
        /// </summary>
        public string repairInfo { get; set; }
    }

    /// <summary>
    /// 投诉状态回传
    /// </summary>
    public class TELTETORProtestCallRequest : DrasaNexAbstractRequest
    {
        /// <summary>
        /// 投诉编号
        /// </summary>
        public string billNo { get; set; }

        /// <summary>
        /// 单据状态 0=处理中 1=已完成 2=已拒绝 3=已关闭
        /// </summary>
        public int billStatus { get; set; }

        /// <summary>
        /// 负责人跟进情况
        /// </summary>
        public string process { get; set; }

        /// <summary>
        /// 跟进时间
        /// </summary>
        public string processJobTime { get; set; }

        /// <summary>
        /// 处理结果
        /// </summary>
        public string answer { get; set; }

        /// <summary>
        /// 处理时间
        /// </summary>
        public string answerTime { get; set; }

        /// <summary>
        /// 处理备注
        /// </summary>
        public string answerJobDetail { get; set; }
    }

    #endregion 租用相关接口

    #region 租用相关响应

    /// <summary>
    /// 响应体
    /// </summary>
    public class TELTETORResponse
    {
        /// <summary>
        /// 响应错误码
        /// </summary>
        public int errcode { get; set; }

        /// <summary>
        /// 响应错误信息
        /// </summary>
        public string errmsg { get; set; }
    }

    /// <summary>
    /// 租用的响应结构体,带数据集的.
    /// </summary>
    public class TELTETORResponse<T> : TELTETORResponse
    {
        /// <summary>
        /// 返回的数据
        /// </summary>
        public T data { get; set; }
    }

    #endregion 租用相关响应

    #region 租用对接配置实体类,从配置XML中拉取

    /// <summary>
    /// 租用对接配置实体类,从配置XML中拉取
    /// </summary>
    public class TELTETORCallConfig
    {
        /// <summary>
        /// 请求 URL
        /// </summary>
        public string TokenUrl { get; set; }

        /// <summary>
        /// 租用代码
        /// </summary>
        public string AppID { get; set; }

        /// <summary>
        /// 租用密钥
        /// </summary>
        public string AppKey { get; set; }

        /// <summary>
        /// 租用合同附件上传存放路径.
        /// </summary>
        public string filepath { get; set; }

        /// <summary>
        /// 租用合同附件回调地址
        /// </summary>
        public string fileurl { get; set; }

        /// <summary>
        /// InitConfig sets this from a portver element, but unlike TokenUrl, AppID and AppKey it is
        /// not required for InitConfig to return true.
        /// </summary>
        public string portver { get; set; }

        #region 初始化配置包含初始化文件.

        /// <summary>
        /// 初始化配置包含初始化文件.
        /// </summary>
        /// <returns></returns>
        public bool InitConfig()
        {
            // The file is looked up in the application base directory, so it must be deployed next
            // to the application; the full path is written to the log before loading.
            string configfile = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "TELTETORCallConfig.xml";
            BaseFunc.WriteLog(configfile);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            try
            {
                // A missing or malformed file throws here and ends in the catch, which returns
                // false.
                doc.Load(configfile);  //加载xml文档  

                if (doc != null)
                {
                    // On the document node this matches only a root element named config; with any
                    // other root nothing is assigned, and the method then returns false unless an
                    // earlier call already filled the required values.
                    System.Xml.XmlNode root = doc.SelectSingleNode("config"); //查找<config>     

                    if (root != null)
                    {
                        // Each child of config is read by element name, with its InnerText as the
                        // value. Unknown names, and non-element nodes such as comments, match no
                        // key and are ignored. If a name repeats, the last occurrence wins because
                        // each match overwrites the property.
                        foreach (System.Xml.XmlNode xNode in root.ChildNodes)
                        {
                            string key = xNode.Name;
                            string value = xNode.InnerText;

                            if (!string.IsNullOrWhiteSpace(key))
                            {
                                // Names are compared case-sensitively, so an element spelled
                                // TokenUrl would not match and TokenUrl would stay null.
                                if (key.Equals("tokenurl"))
                                {
                                    TokenUrl = value;
                                }

                                if (key.Equals("appid"))
                                {
                                    AppID = value;
                                }

                                // The secret is read from an element named appsecret but is stored
                                // in AppKey.
                                if (key.Equals("appsecret"))
                                {
                                    AppKey = value;
                                }

                                if (key.Equals("filepath"))
                                {
                                    filepath = value;
                                }

                                if (key.Equals("fileurl"))
                                {
                                    fileurl = value;
                                }

                                if (key.Equals("portver"))
                                {
                                    portver = value;
                                }

                            }
                        }
                    }
                }
                // Success requires tokenurl, appid and appsecret all to be non-empty; filepath,
                // fileurl and portver may be missing. Properties are only ever overwritten, never
                // cleared, so values from an earlier call survive if the new file lacks those
                // elements.
                if (!string.IsNullOrEmpty(TokenUrl) && !string.IsNullOrEmpty(AppID) && !string.IsNullOrEmpty(AppKey))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception e)
            {
                // Any exception from loading or reading the file yields false, and the exception
                // is not logged.
                return false;
            }
        }

        #endregion 初始化配置包含初始化文件.
    }

    #endregion 租用对接配置实体类
}
