using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Supplier master record exchanged as JSON, with child lists for parent links, banks, units,
    /// contacts, service companies, types and taxes. Every scalar, including flags, SHStatus codes
    /// and money, is a string, so values arrive unparsed and are never range-checked here. JSON
    /// keys follow the property names as written, so renaming one changes the wire field. The lists
    /// have no initialiser and stay null when the payload omits them, so check them before
    /// iterating.
    /// </summary>
    public class Root
    {
        /// <summary>
        /// 供应商名称
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>
        ///纳税人识别号
        /// </summary>
        public string TaxpayerIdentificationNumber { get; set; }

        /// <summary>
        /// 供应商基本属性
        /// </summary>
        public string BasicCategory { get; set; }

        /// <summary>
        /// 供应商简称
        /// </summary>
        public string ProviderShortName { get; set; }

        /// <summary>
        /// 是否内部交易供应商
        /// </summary>
        public string IsInteriorProvider { get; set; }

        /// <summary>
        /// 供应商SHStatus(0默认未提交 1审批中 2通过 3未审批通过 4中断 5撤回)
        /// </summary>
        public string SHStatus { get; set; }

        /// <summary>
        /// 供应商类型
        /// </summary>
        public string ProviderTypeNameList { get; set; }

        /// <summary>
        /// 所属公司名称
        /// </summary>
        public string BelongBUNameList { get; set; }

        /// <summary>
        /// 推送时间
        /// </summary>
        public string CreateDate { get; set; }

        /// <summary>
        /// 公司性质
        /// </summary>
        public string CompanyProperty { get; set; }

        /// <summary>
        /// 纳税人资格
        /// </summary>
        public string TaxpayerQualification { get; set; }

        /// <summary>
        /// 法定代表人
        /// </summary>
        public string Corporation { get; set; }

        /// <summary>
        /// 注册资金
        /// </summary>
        public string RegisterFund { get; set; }

        public string Bz { get; set; }

        /// <summary>
        /// 注册地址
        /// </summary>
        public string RegisterAddress { get; set; }

        /// <summary>
        /// 工商地址
        /// </summary>
        public string WorkAddress { get; set; }

        /// <summary>
        /// 省份
        /// </summary>
        public string Province { get; set; }

        public string City { get; set; }

        /// <summary>
        /// 手机号码
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// 供应商来源
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// 供应商推荐人
        /// </summary>
        public string RecommendBy { get; set; }

        /// <summary>
        /// 是否内部关联单位
        /// </summary>
        public string IsInternalUnit { get; set; }

        public string Fax { get; set; }

        public string PostalCode { get; set; }

        /// <summary>
        /// 供应商统一社会信用证件号
        /// </summary>
        public string LicenceCode { get; set; }

        /// <summary>
        /// 国税登记证号
        /// </summary>
        public string NationalTaxCode { get; set; }

        /// <summary>
        /// 组织机构代码证号
        /// </summary>
        public string OrganizationCode { get; set; }

        public string CreateBy { get; set; }

        public string ModifyBy { get; set; }

        /// <summary>
        /// 修改日期
        /// </summary>
        public string ModifyDate { get; set; }

        /// <summary>
        /// Dates such as RegisterDate, CreateDate and ModifyDate are strings in whatever format the
        /// sender writes. Parse them before comparing them as dates.
        /// </summary>
        public string RegisterDate { get; set; }

        public string CorpIntro { get; set; }

        /// <summary>
        /// 是否战略供应商
        /// </summary>
        public string IsTactic { get; set; }

        /// <summary>
        /// 供应商等级
        /// </summary>
        public string SupplierGrade { get; set; }

       /// <summary>
       /// 子表--上下级关系
       /// </summary>
        public List<PProviderRelationshipItem> pProviderRelationship { get; set; }

        /// <summary>
        /// 子表--银行账户
        /// </summary>
        public List<PProvider2BankItem> pProvider2Bank { get; set; }

        /// <summary>
        /// 子表组织分管
        /// </summary>
        public List<PProvider2UnitItem> pProvider2Unit { get; set; }

        /// <summary>
        /// 子表 联系人
        /// </summary>
        public List<PProviderEmployeeItem> pProviderEmployee { get; set; }

        /// <summary>
        /// 供应商板块分管(国资局调用存放)
        /// </summary>
        public List<PProvider2ServiceCompanyItem> pProvider2ServiceCompany { get; set; }

        /// <summary>
        /// 供应商类型(国资局调用存放)
        /// </summary>
        public List<PProvider2TypeCompanyItem> pProvider2TypeCompany { get; set; }

        /// <summary>
        /// 供应商税务子表
        /// </summary>
        public List<PProvider2TaxItem> pProvider2Tax { get; set; }
    }
}
