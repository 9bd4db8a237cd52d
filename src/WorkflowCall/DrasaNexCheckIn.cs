namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    #region 同步入住状态

    /// <summary>
    /// 同步入住状态Request
    /// </summary>
    public class SyncCheckInStatusBaseRequest : DrasaNexAbstractRequest
    {
        /// <summary>
        /// 租赁项目ID
        /// </summary>
        public string projectId { get; set; }

        /// <summary>
        /// 房间ID
        /// </summary>
        public string roomId { get; set; }

        /// <summary>
        /// 入住办理人
        /// </summary>
        public string checkInHandler { get; set; }

        /// <summary>
        /// 状态时间
        /// </summary>
        public string checkInTime { get; set; }

        /// <summary>
        /// 客户主体名称
        /// </summary>
        public string customerName { get; set; }

        /// <summary>
        /// 证件类型
        /// </summary>
        public string cardType { get; set; }

        /// <summary>
        /// 证件号码
        /// </summary>
        public string cardNum { get; set; }

        /// <summary>
        /// 联系电话
        /// </summary>
        public string phone { get; set; }

        /// <summary>
        /// 入住日期
        /// </summary>
        public string inDate { get; set; }

        /// <summary>
        /// 必传文件
        /// </summary>
        public string mustImages { get; set; }

        /// <summary>
        /// 其他文件
        /// </summary>
        public string otherFiles { get; set; }

        /// <summary>
        /// 其他受理材料1
        /// </summary>
        public string otherImages { get; set; }

        /// <summary>
        /// 相关人员
        /// </summary>
        public string members { get; set; }
    }

    /// <summary>
    /// 同步入住状态Request
    /// </summary>
    public class SyncCheckInStatusRequest : SyncCheckInStatusBaseRequest
    {
        /// <summary>
        /// 入住申请单号
        /// </summary>
        public string contractInCheckNo { get; set; }
    }

    #endregion 同步入住状态

    /// <summary>
    /// 相关人员
    /// </summary>
    public class TELTETORCustomerMember
    {
        /// <summary>
        /// 姓名
        /// </summary>
        public string customerName { get; set; }

        /// <summary>
        /// 用户身份
        /// </summary>
        public string userRelation { get; set; }

        /// <summary>
        /// 证件号码
        /// </summary>
        public string cardNum { get; set; }

        /// <summary>
        /// 证件类型
        /// </summary>
        public string cardType { get; set; }

        /// <summary>
        /// 联系电话
        /// </summary>
        public string phone { get; set; }
    }
}
