namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// One contact person of a supplier. Every field is a plain string, so phone and email formats
    /// are not checked here.
    /// </summary>
    public class PProviderEmployeeItem
    {
        /// <summary>
        /// 联系人姓名
        /// </summary>
        public string EmployeeName { get; set; }
        
        /// <summary>
        /// 手机
        /// </summary>
        public string MobilePhone { get; set; }

        /// <summary>
        /// 邮箱
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// 岗位职责
        /// </summary>
        public string JobPosition { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remarks { get; set; }
    }
}
