/*
 * Holds a payment bill that is sent as JSON, together with its nested entry lines and their
 * accounting items, with each property mapped by JsonProperty to a Chinese key. The constructor
 * seeds nearly every string with "" so a fresh bill serializes empty strings rather than nulls.
 * Some setters normalize input as it is assigned: bank account numbers lose all spaces, and the
 * source number, abstract, bank remark and entry remark are cut to fixed lengths. Because this
 * work lives in the setters, it applies in the same way whether a value comes from the
 * constructor, from code or from Newtonsoft deserialization.
 */
using System;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 付款单信息
    /// </summary>
    [Serializable]
    public class easPaymentBill : easBaseBill
    {
        /// <summary>
        /// Backing field for SourceNo; its setter stores the value cut to at most 64 characters.
        /// </summary>
        private string _sourceno = "";

        /// <summary>
        /// Holds PayBankAccount after its setter removes spaces; the initial "" is what the getter
        /// returns before any assignment.
        /// </summary>
        private string _paybankaccount = "";

        /// <summary>
        /// Holds RecBankAccount in the same space-stripped form as the paying account.
        /// </summary>
        private string _recbankaccount = "";

        /// <summary>
        /// Holds Abstract, which its setter limits to 100 characters.
        /// </summary>
        private string _abstract = "";

        /// <summary>
        /// Backs BankDescription, which its setter limits to 64 characters.
        /// </summary>
        private string _bankescription = "";

        /// <summary>
        /// Assigns "" through each property instead of leaving it null, so Newtonsoft's default
        /// null handling never writes null for these keys on a fresh bill. BusinessType and Details
        /// are not assigned here and stay null until set.
        /// </summary>
        public easPaymentBill()
        {
            OpType = "";
            // Goes through the truncating setter; an empty string is shorter than 64 characters
            // and is stored as is.
            SourceNo = "";
            Amount = "";
            OrgCode = "";
            Currency = "";
            PlanPayDate = "";
            Date = "";
            PayType = "";
            SettleType = "";
            SettleNo = "";
            PayAccount = "";
            // Assigned through the setter, so this initial value passes through the same space
            // removal as any later input.
            PayBankAccount = "";
            ReceiverType = "";
            Receiver = "";
            SuppierOrgCode = "";
            ToAccount = "";
            RecBank = "";
            RecBankAccount = "";
            RecCountry = "";
            RecProvince = "";
            RecCity = "";
            Department = "";
            Employee = "";
            Submitter = "";
            Accessories = "";
            RecPayClass = "";
            Project = "";
            ProjectManager = "";
            Abstract = "";
            BankDescription = "";
            // isAdvance starts empty rather than as a 0 or 1 flag, so a bill sent without setting
            // it carries an empty value for that key.
            isAdvance = "";
            SettleChargeType = "";
            ExpectDate = "";
            AgentPayCompany = "";
            BizType = "";
            AccountSuppier = "";
            AccountSuppierOrgCode = "";
            ContractNo = "";
            ContractName = "";
            ProjectName = "";
            Suppier = "";
            ProjectNo = "";
            Cusomter = "";
            HouseNo = "";
            // FilesNo is the last property given a default; Details, declared after it, keeps its
            // type default of null.
            FilesNo = "";
        }

        /// <summary>
        /// 操作类型API|INTF
        /// </summary>
        [JsonProperty("操作类型")]
        public string OpType { get; set; }

        /// <summary>
        /// 原单编码，要求“推送来源_流程实例ID”
        /// </summary>
        [JsonProperty("原单编码")]
        public string SourceNo
        {
            get { return _sourceno; }
            set
            {
                // The raw value is stored first and shortened only when it is over the limit, so
                // null and short values are kept exactly as given.
                _sourceno = value;
                // IsNullOrEmpty guards the Length check, so assigning null stores null without
                // throwing. For example, a 70-character number keeps characters 0 through 63,
                // while a 64-character number is kept whole.
                if (!string.IsNullOrEmpty(_sourceno) && _sourceno.Length > 64)
                {
                    _sourceno = _sourceno.Substring(0, 64);
                }
            }
        }

        /// <summary>
        /// 金额
        /// </summary>
        [JsonProperty("金额")]
        public string Amount { get; set; }

        /// <summary>
        /// 单位编码
        /// </summary>
        [JsonProperty("单位编码")]
        public string OrgCode { get; set; }

        /// <summary>
        /// 币种编码
        /// </summary>
        [JsonProperty("币别编码")]
        public string Currency { get; set; }

        /// <summary>
        /// 预计付款日期
        /// </summary>
        [JsonProperty("预计付款日期")]
        public string PlanPayDate { get; set; }

        /// <summary>
        /// 业务日期
        /// </summary>
        [JsonProperty("业务日期")]
        public string Date { get; set; }

        /// <summary>
        /// 付款类型编码
        /// </summary>
        [JsonProperty("付款类型编码")]
        public string PayType { get; set; }

        /// <summary>
        /// 业务类型编码
        /// </summary>
        [JsonProperty("业务类型编码")]
        public string BusinessType { get; set; }

        /// <summary>
        /// 结算方式编码
        /// </summary>
        [JsonProperty("结算方式编码")]
        public string SettleType { get; set; }

        /// <summary>
        /// 结算号
        /// </summary>
        [JsonProperty("结算号")]
        public string SettleNo { get; set; }

        /// <summary>
        /// 付款科目编码
        /// </summary>
        [JsonProperty("付款科目编码")]
        public string PayAccount { get; set; }

        /// <summary>
        /// 付款账号
        /// </summary>
        [JsonProperty("付款账号")]
        public string PayBankAccount
        {
            get
            {
                return _paybankaccount;
            }
            set
            {
                // Passes the value to BaseFunc.isNull with "" as the fallback, converts the result
                // to a string, deletes every space and then trims. "6222 0000 1111" is stored as
                // "622200001111"; Trim also removes other whitespace at the ends, such as tabs or
                // newlines, but inner tabs remain.
                _paybankaccount = BaseFunc.isNull(value, "").ToString().Replace(" ", "").Trim();
            }
        }

        /// <summary>
        /// 收款人类型
        /// </summary>
        [JsonProperty("收款人类型")]
        public string ReceiverType { get; set; }

        /// <summary>
        /// 收款人名称
        /// </summary>
        [JsonProperty("收款人名称")]
        public string Receiver { get; set; }

        /// <summary>
        /// 企业代码
        /// </summary>
        [JsonProperty("企业代码")]
        public string SuppierOrgCode { get; set; }

        /// <summary>
        /// 对方科目
        /// </summary>
        [JsonProperty("对方科目")]
        public string ToAccount { get; set; }

        /// <summary>
        /// 收款银行
        /// </summary>
        [JsonProperty("收款银行")]
        public string RecBank { get; set; }

        /// <summary>
        /// 收款账号
        /// </summary>
        [JsonProperty("收款账号")]
        public string RecBankAccount
        {
            get
            {
                return _recbankaccount;
            }
            set
            {
                // Same cleanup as PayBankAccount: all spaces are removed and then the ends are
                // trimmed, so an account number typed with grouping spaces is serialized as one
                // unbroken run.
                _recbankaccount = BaseFunc.isNull(value, "").ToString().Replace(" ", "").Trim();
            }
        }

        /// <summary>
        /// 收款国家
        /// </summary>
        [JsonProperty("收款国家")]
        public string RecCountry { get; set; }

        /// <summary>
        /// 收款省份
        /// </summary>
        [JsonProperty("收款省份")]
        public string RecProvince { get; set; }

        /// <summary>
        /// 收款城市
        /// </summary>
        [JsonProperty("收款城市")]
        public string RecCity { get; set; }

        /// <summary>
        /// 部门
        /// </summary>
        [JsonProperty("部门")]
        public string Department { get; set; }

        /// <summary>
        /// 人员编码
        /// </summary>
        [JsonProperty("人员编码")]
        public string Employee { get; set; }

        /// <summary>
        /// 付款单提交人
        /// </summary>
        [JsonProperty("提交人")]
        public string Submitter { get; set; }

        /// <summary>
        /// 附件数
        /// </summary>
        [JsonProperty("附件数")]
        public string Accessories { get; set; }

        /// <summary>
        /// 收付类别编码
        /// </summary>
        [JsonProperty("收付类别编码")]
        public string RecPayClass { get; set; }

        /// <summary>
        /// 项目
        /// </summary>
        [JsonProperty("项目")]
        public string Project { get; set; }

        /// <summary>
        /// 项目经理
        /// </summary>
        [JsonProperty("项目经理")]
        public string ProjectManager { get; set; }

        /// <summary>
        /// 摘要
        /// </summary>
        [JsonProperty("摘要")]
        public string Abstract
        {
            get
            {
                return _abstract;
            }
            set
            {
                // The limit here is 100 characters, not 64; a 150-character summary is stored as
                // its first 100 characters, and null or "" are stored unchanged.
                _abstract = value;
                if (!string.IsNullOrEmpty(_abstract) && _abstract.Length > 100)
                {
                    _abstract = _abstract.Substring(0, 100);
                }
            }
        }


        /// <summary>
        /// 付款附言
        /// </summary>
        [JsonProperty("银行付款备注")]
        public string BankDescription
        {
            get
            {
                return _bankescription;
            }
            set
            {
                // The bank remark has the same 64-character cap as SourceNo; an 80-character input
                // comes back from the getter as characters 0 through 63.
                _bankescription = value;
                if (!string.IsNullOrEmpty(_bankescription) && _bankescription.Length > 64)
                {
                    _bankescription = _bankescription.Substring(0, 64);
                }
            }
        }

        /// <summary>
        /// 是否加急0否，1是
        /// </summary>
        [JsonProperty("是否加急")]
        public string isAdvance { get; set; }

        /// <summary>
        /// 0 客户 1供应商 2自行承担
        /// </summary>
        [JsonProperty("结算手续费方式")]
        public string SettleChargeType { get; set; }

        /// <summary>
        /// 期望交易时间0加急，1普通
        /// </summary>
        [JsonProperty("期望交易时间")]
        public string ExpectDate { get; set; }

        /// <summary>
        /// 代理付款公司
        /// </summary>
        [JsonProperty("代理付款公司")]
        public string AgentPayCompany { get; set; }

        /// <summary>
        /// 业务种类编码
        /// </summary>
        [JsonProperty("业务种类编码")]
        public string BizType { get; set; }

        /// <summary>
        /// 核算供应商名称
        /// </summary>
        [JsonProperty("核算供应商名称")]
        public string AccountSuppier { get; set; }

        /// <summary>
        /// 核算供应商组织机构代码
        /// </summary>
        [JsonProperty("核算供应商机构代码")]
        public string AccountSuppierOrgCode { get; set; }

        /// <summary>
        /// 合同编码
        /// </summary>
        [JsonProperty("合同编码")]
        public string ContractNo { get; set; }

        /// <summary>
        /// 合同名称
        /// </summary>
        [JsonProperty("合同名称")]
        public string ContractName { get; set; }

        /// <summary>
        /// 项目名称
        /// </summary>
        [JsonProperty("项目名称")]
        public string ProjectName { get; set; }

        /// <summary>
        /// 供应商名称
        /// </summary>
        [JsonProperty("供应商名称")]
        public string Suppier { get; set; }

        /// <summary>
        /// 项目编码
        /// </summary>
        [JsonProperty("项目编码")]
        public string ProjectNo { get; set; }

        /// <summary>
        /// 客户名称
        /// </summary>
        [JsonProperty("客户名称")]
        public string Cusomter { get; set; }

        /// <summary>
        /// 房间号
        /// </summary>
        [JsonProperty("房间号")]
        public string HouseNo { get; set; }

        /// <summary>
        /// 影像编码
        /// </summary>
        [JsonProperty("影像编码")]
        public string FilesNo { get; set; }

        /// <summary>
        /// 付款单分录
        /// </summary>
        [JsonProperty("分录")]
        public easPaymentDetail[] Details { get; set; }

    }

    /// <summary>
    /// 付款单明细信息
    /// </summary>
    [Serializable]
    public class easPaymentDetail
    {
        /// <summary>
        /// 付款金额
        /// </summary>
        [JsonProperty("付款金额")]
        public string Amount { get; set; }

        /// <summary>
        /// 成本中心编码
        /// </summary>
        [JsonProperty("成本中心编码")]
        public string CostOrgCode { get; set; }

        /// <summary>
        /// 费用类型编码
        /// </summary>
        [JsonProperty("费用类型编码")]
        public string FeeType { get; set; }

        /// <summary>
        /// 是否代收行0 否，1是
        /// </summary>
        [JsonProperty("是否代收")]
        public string RecAgent { get; set; }

        /// <summary>
        /// 对方科目编码
        /// </summary>
        [JsonProperty("对方科目编码")]
        public string ToAccount { get; set; }

        /// <summary>
        /// 资金预算项目
        /// </summary>
        [JsonProperty("流出预算项目编码")]
        public string BudgetItem { get; set; }

        /// <summary>
        /// 资金流量项目
        /// </summary>
        [JsonProperty("资金流量项目编码")]
        public string CashFlowItem { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        [JsonProperty("备注")]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                // The entry remark is capped at 100 characters, like the bill abstract; null
                // passes through because the length check is skipped for null or empty values.
                _description = value;
                if (!string.IsNullOrEmpty(_description) && _description.Length > 100)
                {
                    _description = _description.Substring(0, 100);
                }
            }
        }
        /// <summary>
        /// Declared after its property but initialized to "", so a detail built without a remark
        /// returns "" while the other auto-properties of the detail stay null.
        /// </summary>
        private string _description = "";

        /// <summary>
        /// 收付源单行信息
        /// </summary>
        [JsonProperty("对方科目核算项目")]
        public easToAccountItem[] Items { get; set; }
    }

    /// <summary>
    /// 科目核心项目
    /// </summary>
    [Serializable]
    public class easToAccountItem
    {
        /// <summary>
        /// 核算项目类别
        /// </summary>
        [JsonProperty("核算项目类别")]
        public string ItemType { get; set; }

        /// <summary>
        /// 核算项目编码
        /// </summary>
        [JsonProperty("核算项目编码")]
        public string ItemNumber { get; set; }
    }
}
