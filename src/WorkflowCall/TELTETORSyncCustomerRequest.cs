namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    #region 同步客户信息

    /// <summary>
    /// 同步客户信息Request
    /// </summary>
    public class TELTETORSyncCustomerRequest : DrasaNexAbstractRequest
    {
        /// <summary>
        /// 操作类型 （1新增 2修改
        /// </summary>
        public int type { get; set; }

        /// <summary>
        /// 租赁项目ID
        /// </summary>
        public string projectId { get; set; }

        /// <summary>
        /// 房间ID
        /// </summary>
        public string roomId { get; set; }

        /// <summary>
        /// 房间子房间ID
        /// </summary>
        public string roomSplitedId { get; set; }

        /// <summary>
        /// 客户名称
        /// </summary>
        public string customerName { get; set; }

        /// <summary>
        /// 证件类型
        /// </summary>
        public string cardType { get; set; }

        /// <summary>
        /// 证件编号
        /// </summary>
        public string cardNum { get; set; }

        /// <summary>
        /// 操作人
        /// </summary>
        public string updateUser { get; set; }

        /// <summary>
        /// 操作时间
        /// </summary>
        public string updateTime { get; set; }

        /// <summary>
        /// 客户相关联人
        /// </summary>
        public string members { get; set; }
    }

    #endregion 同步客户信息
}
