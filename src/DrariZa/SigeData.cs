using System.Collections.Generic;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;

namespace Jallevex.ExtendPort.Data.DrariZa
{
    /// <summary>
    /// Record sent when pushing a resident to the outside platform. Date fields are strings in
    /// yyyymmdd form.
    /// </summary>
    public class SigeCustomer
    {
        /// <summary>
        /// 住户组织结构ID
        /// </summary>
        public long organId { get; set; }
        /// <summary>
        /// 小区编码
        /// </summary>
        public string baseCode { get; set; }
        /// <summary>
        /// 推送类型  ADD-新增  EDIT-修改 DEL-删除
        /// </summary>
        public int portType { get; set; }
        /// <summary>
        /// 客户ID，主键
        /// </summary>
        public string custId { get; set; }
        /// <summary>
        /// 入住时间，格式：yyyymmdd
        /// </summary>
        public string inDate { get; set; }
        /// <summary>
        /// 离开时间，格式：yyyymmdd
        /// </summary>
        public string outDate { get; set; }
        /// <summary>
        /// 归属用户ID
        /// </summary>
        public long parCustId { get; set; }
        /// <summary>
        /// 客户状态
        /// </summary>
        public string custStatus { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 联系电话1
        /// </summary>
        public string tel1 { get; set; }
        /// <summary>
        /// 联系电话2
        /// </summary>
        public string tel2 { get; set; }
        /// <summary>
        /// 性别
        /// </summary>
        public int sex { get; set; }
        /// <summary>
        /// 身份证号
        /// </summary>
        public string cardNbr { get; set; }
        /// <summary>
        /// 地址
        /// </summary>
        public string address { get; set; }
        /// <summary>
        /// 是否主客户
        /// </summary>
        public int? isMast { get; set; }
        /// <summary>
        /// 客户类型
        /// </summary>
        public int custClass { get; set; }
        /// <summary>
        /// 生日，格式：yyyymmdd
        /// </summary>
        public string birthday { get; set; }
        /// <summary>
        /// email
        /// </summary>
        public string email { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string custDesc { get; set; }
        /// <summary>
        /// 工作电话
        /// </summary>
        public string workTel { get; set; }
        /// <summary>
        /// 客户等级
        /// </summary>
        public int custLevel { get; set; }
        /// <summary>
        /// 客户类型
        /// </summary>
        public int custType { get; set; }
        /// <summary>
        /// 操作人
        /// </summary>
        public long? addUserId { get; set; }
        /// <summary>
        /// 业主房屋ID
        /// </summary>
        public long houseId { get; set; }
        /// <summary>
        /// 客户关系类型
        /// </summary>
        public int? custRelType { get; set; }

    }

    /// <summary>
    /// Result of a customer push. code and message come back as strings, and custId carries the
    /// platform's key.
    /// </summary>
    internal class SigeCustomerReturn
    {
        public string code { get; set; }
        public string message { get; set; }
        public string custId { get; set; }
    }

    /// <summary>
    /// Per-house outcome messages gathered for one customer push.
    /// </summary>
    internal class MyCustReturn
    {
        public string Message { get; set; }
        public List<MyHouseReturn> HouseReturn { get; set; }
    }

    internal class MyHouseReturn
    {
        public string HouseNumber { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Main-customer record for the outside platform. Every field is a string, coded values
    /// included, so codes such as sex "1" are sent as text.
    /// </summary>
    public class SigeMainCustomer
    {
        /// <summary>
        /// 园区业主ID
        /// </summary>
        public string userId { get; set; }
        /// <summary>
        /// 小区编码
        /// </summary>
        public string baseCode { get; set; }
        /// <summary>
        /// 主客户ID
        /// </summary>
        public string custId { get; set; }
        /// <summary>
        /// 燃气业主ID
        /// </summary>
        public string eUserId { get; set; }
        /// <summary>
        /// 燃气小区ID
        /// </summary>
        public string communityId { get; set; }
        /// <summary>
        /// 用户类型 1-单位 2-个人
        /// </summary>
        public string custPubType { get; set; }
        /// <summary>
        /// 客户状态0-正常
        /// </summary>
        public string custState { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        public string custName { get; set; }
        /// <summary>
        /// 证件类型1居民身份证 2临时身份证3 社保卡 4 士兵证5 军官证 6 港澳通行证 7 港澳台居住证 8台湾通行证 9其他证件
        /// </summary>
        public string certiType { get; set; }
        /// <summary>
        /// 证件号码
        /// </summary>
        public string certiNbr { get; set; }
        /// <summary>
        /// 联系方式
        /// </summary>
        public string custPhone { get; set; }
        /// <summary>
        /// 业主在燃气的客户编号，入住登记的客户编码
        /// </summary>
        public string custCode { get; set; }
        /// <summary>
        /// 客户级别A-测试客户 B-VIP客户 C-普通客户 D-有价值的客户 E-非营利性组织
        /// </summary>
        public string custLevel { get; set; }
        /// <summary>
        /// 客户来源
        /// </summary>
        public string custSource { get; set; }
        /// <summary>
        /// 家庭电话
        /// </summary>
        public string homePhone { get; set; }
        /// <summary>
        /// 地址
        /// </summary>
        public string address { get; set; }
        /// <summary>
        /// 性别-0未知 1男 2女
        /// </summary>
        public string sex { get; set; }
        /// <summary>
        /// 婚姻状况-0：未婚 1已婚
        /// </summary>
        public string maritalStatus { get; set; }
        /// <summary>
        /// 无中文带英文，常规住宅客户如无可选项是去掉该项,门店客户不允许
        /// </summary>
        public string contactName { get; set; }
        /// <summary>
        /// 无中文带英文，常规住宅客户如无可选项是去掉该项,门店客户不允许
        /// </summary>
        public string contactPhone { get; set; }
        /// <summary>
        /// 籍贯
        /// </summary>
        public string nativePlace { get; set; }
        /// <summary>
        /// 户籍地址
        /// </summary>
        public string householdsAddr { get; set; }
        /// <summary>
        /// 公司名称
        /// </summary>
        public string companyName { get; set; }
        /// <summary>
        /// 单位地址
        /// </summary>
        public string companyAddress { get; set; }
        /// <summary>
        /// 工作电话
        /// </summary>
        public string custWorkPhone { get; set; }
        /// <summary>
        /// 公司类型
        /// </summary>
        public string companyType { get; set; }
        /// <summary>
        /// 公司法人
        /// </summary>
        public string companyLegal { get; set; }
        /// <summary>
        /// 邮政编码
        /// </summary>
        public string postCd { get; set; }
        /// <summary>
        /// email
        /// </summary>
        public string email { get; set; }
        /// <summary>
        /// 生日
        /// </summary>
        public string birthday { get; set; }
        /// <summary>
        /// 创建时间格式YYYY-MM-DD
        /// </summary>
        public string crtTime { get; set; }
        /// <summary>
        /// 修改时间格式YYYY-MM-DD
        /// </summary>
        public string modTime { get; set; }
        /// <summary>
        /// 客户相关描述
        /// </summary>
        public string custDesc { get; set; }
    }

    /// <summary>
    /// Has no fields, so it serializes as an empty JSON object.
    /// </summary>
    public class CustomerUpdateV2ParamsIce
    {

    }

    /// <summary>
    /// Response wrapper. data holds the customer on success and may be absent otherwise.
    /// </summary>
    public class CustomerInfoV2IceRsp
    {
        public string code { get; set; }

        public string message { get; set; }

        public CustomerInfoV2Ice data { get; set; }
    }

    /// <summary>
    /// Customer details returned by the platform, using the same code lists as SigeMainCustomer.
    /// </summary>
    public class CustomerInfoV2Ice
    { 
        /// <summary>
        /// 客户ID
        /// </summary>
        public string custId { get; set; }
        /// <summary>
        /// 地方公安业主ID
        /// </summary>
        public string cId { get; set; }
        /// <summary>
        /// 园区业主ID
        /// </summary>
        public string userId { get; set; }
        /// <summary>
        /// 燃气业主ID
        /// </summary>
        public string eUserId { get; set; }
        /// <summary>
        /// 燃气小区ID
        /// </summary>
        public string communityId { get; set; }
        /// <summary>
        /// 用户类型，1-单位 2-个人
        /// </summary>
        public string custPubType { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        public string custName { get; set; }
        /// <summary>
        /// 证件类型
        /// 1居民身份证
        /// 2临时身份证3 
        /// 社保卡 
        /// 4 士兵证
        /// 5 军官证 
        /// 6 港澳通行证 
        /// 7 港澳台居住证 
        /// 8台湾通行证 
        /// 9其他证件
        /// </summary>
        public string certiType { get; set; }
        /// <summary>
        /// 证件号码
        /// </summary>
        public string certiNbr { get; set; }
        /// <summary>
        /// 联系方式
        /// </summary>
        public string custPhone { get; set; }
    }

}
