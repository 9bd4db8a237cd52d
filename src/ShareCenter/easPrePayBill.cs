/*
 * Carries an easPrePayBill to JSON through string properties mapped by JsonProperty, plus an array
 * of detail lines and an array of approval records. The constructor sets each scalar property to
 * "" so unset values serialize as empty strings. Three account properties strip spaces in their
 * setters. Unlike in the payment bill, the source number and bank remark are stored here without
 * length limits. The detail lines are plain string records with no setter logic.
 */
using System;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 费用报销单
    /// </summary>
    [Serializable]
    public class easPrePayBill : easBaseBill
    {
        /// <summary>
        /// Backing field for PayBankAccount, holding the value after its spaces are removed.
        /// </summary>
        private string _paybankaccount = "";

        /// <summary>
        /// Backing field for SuppierBankAccount, in the same cleaned form.
        /// </summary>
        private string _supbankaccount = "";

        /// <summary>
        /// Backs ReceiverAccount, despite its name, again in space-stripped form.
        /// </summary>
        private string _recbankaccount = "";

        /// <summary>
        /// Initializes every scalar property to "" through its setter. Details and ApproveRecords
        /// are left null, so they serialize as null unless assigned.
        /// </summary>
        public easPrePayBill()
        {
            OpType ="";
            // SourceNo here is a plain auto-property, so a value longer than 64 characters is
            // stored whole, unlike in the payment and receipt bills.
            SourceNo ="";
            FilesNo ="";
            OrgCode ="";
            Employee ="";
            Submitter ="";
            Department ="";
            // IsAdvance starts as "", so an unset urgency flag serializes as an empty value rather
            // than as 0 or 1.
            IsAdvance ="";
            Date ="";
            PlanPayDate ="";
            Purpose ="";
            PayOrgCode ="";
            SettleType ="";
            // Assigned through the cleaning setter, so this default passes through the same space
            // removal as later input.
            PayBankAccount ="";
            PayBank ="";
            // BankDescription also has no length cap in this bill.
            BankDescription ="";
            Suppier ="";
            SuppierOrgCode ="";
            SuppierBankAccount ="";
            ReceiverNumber ="";
            ReceiverAccount ="";
            Currency ="";
            ReceiverBank ="";
            ReceiverOrgCode ="";
            RecCountry ="";
            RecProvince ="";
            RecCity ="";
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
        public string SourceNo { get; set; }

        /// <summary>
        /// 影像编码
        /// </summary>
        [JsonProperty("影像编码")]
        public string FilesNo { get; set; }

        /// <summary>
        /// 单位编码
        /// </summary>
        [JsonProperty("单位编码")]
        public string OrgCode { get; set; }

        /// <summary>
        /// 申请人
        /// </summary>
        [JsonProperty("申请人")]
        public string Employee { get; set; }

        /// <summary>
        /// 提交人
        /// </summary>
        [JsonProperty("提交人")]
        public string Submitter { get; set; }

        /// <summary>
        /// 申请人部门
        /// </summary>
        [JsonProperty("申请人部门")]
        public string Department { get; set; }

        /// <summary>
        /// 是否紧急付款
        /// </summary>
        [JsonProperty("是否紧急付款")]
        public string IsAdvance { get; set; }

        /// <summary>
        /// 申请日期
        /// </summary>
        [JsonProperty("申请日期")]
        public string Date { get; set; }

        /// <summary>
        /// 预计付款日期
        /// </summary>
        [JsonProperty("预计付款日期")]
        public string PlanPayDate { get; set; }

        /// <summary>
        /// 现金流量代码
        /// </summary>
        [JsonProperty("现金流量")]
        public string Purpose { get; set; }

        /// <summary>
        /// 实际支付公司
        /// </summary>
        [JsonProperty("实际支付公司")]
        public string PayOrgCode { get; set; }

        /// <summary>
        /// 结算方式编码
        /// </summary>
        [JsonProperty("结算方式编码")]
        public string SettleType { get; set; }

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
            // Runs on every assignment, including JSON deserialization, so the stored account
            // number never contains spaces.
            set
            {
                // Removes every space from the BaseFunc.isNull result and then trims the ends; for
                // example, " 1234 5678 " becomes "12345678".
                _paybankaccount = BaseFunc.isNull(value, "").ToString().Replace(" ", "").Trim();
            }

        }

        /// <summary>
        /// 付款银行
        /// </summary>
        [JsonProperty("付款银行")]
        public string PayBank { get; set; }

        /// <summary>
        /// 银行附言
        /// </summary>
        [JsonProperty("银行付款备注")]
        public string BankDescription { get; set; }

        /// <summary>
        /// 供应商
        /// </summary>
        [JsonProperty("供应商名称")]
        public string Suppier { get; set; }

        /// <summary>
        /// 组织机构代码
        /// </summary>
        [JsonProperty("企业代码")]
        public string SuppierOrgCode { get; set; }

        /// <summary>
        /// 供应商账号银行账号长度不超过30，非字母数字需要截取
        /// </summary>
        [JsonProperty("供应商银行账号")]
        public string SuppierBankAccount
        {
            get
            {
                return _supbankaccount;
            }
            set
            {
                // Only spaces are removed and the ends trimmed. The setter does not cut the value
                // to 30 characters or drop other non-alphanumeric characters, so "6222-0000" keeps
                // its hyphen.
                _supbankaccount = BaseFunc.isNull(value, "").ToString().Replace(" ", "").Trim();
            }
        }

        /// <summary>
        /// 收款人编码
        /// </summary>
        [JsonProperty("收款人编码")]
        public string ReceiverNumber { get; set; }

        /// <summary>
        /// 收款人账户
        /// </summary>
        [JsonProperty("收款人账号")]
        public string ReceiverAccount
        {
            get
            {
                return _recbankaccount;
            }
            set
            {
                // Same cleanup as the other two account properties, so all three account values
                // follow one normalization rule.
                _recbankaccount = BaseFunc.isNull(value, "").ToString().Replace(" ", "").Trim();
            }
        }

        /// <summary>
        /// Currency, the receiving bank and the receiver location fields have no setter logic and
        /// are sent exactly as assigned.
        /// </summary>
        [JsonProperty("币别编码")]
        public string Currency { get; set; }

        [JsonProperty("收款银行")]
        public string ReceiverBank { get; set; }

        /// <summary>
        /// 数字长度不超过7位
        /// </summary>
        [JsonProperty("收款人机构代码")]
        public string ReceiverOrgCode { get; set; }

        /// <summary>
        /// Country, province and city are sent as free text; no code list is checked here.
        /// </summary>
        [JsonProperty("收款国家")]
        public string RecCountry { get; set; }

        [JsonProperty("收款省份")]
        public string RecProvince { get; set; }

        /// <summary>
        /// RecCity is the last scalar key. The two arrays that follow carry the detail lines and
        /// the approval records, and the constructor does not fill them.
        /// </summary>
        [JsonProperty("收款城市")]
        public string RecCity { get; set; }

        /// <summary>
        /// 请款明细
        /// </summary>
        [JsonProperty("付款明细")]
        public easPrePayBillDetail[] Details { get; set; }

        /// <summary>
        /// 审批记录
        /// </summary>
        [JsonProperty("审批记录")]
        public ApproveRecord[] ApproveRecords { get; set; }
    }

    /// <summary>
    /// 费用报销单明细信息
    /// </summary>
    [Serializable]
    public class easPrePayBillDetail
    {
        /// <summary>
        /// 费用类型编码
        /// </summary>
        [JsonProperty("费用类型编码")]
        public string FeeType { get; set; }

        /// <summary>
        /// 投资性房地产项目
        /// </summary>
        [JsonProperty("投资性房地产项目")]
        public string BuildTypeItem { get; set; }

        /// <summary>
        /// 房地产存货项目
        /// </summary>
        [JsonProperty("房地产存货项目")]
        public string ExBuildItem { get; set; }

        /// <summary>
        /// 在建工程
        /// </summary>
        [JsonProperty("在建工程项目")]
        public string BuildingItem { get; set; }

        /// <summary>
        /// 项目
        /// </summary>
        [JsonProperty("项目")]
        public string ProjectName { get; set; }

        /// <summary>
        /// 项目类型
        /// </summary>
        [JsonProperty("项目类型")]
        public string ProjectType { get; set; }

        /// <summary>
        /// 付款币种编码
        /// </summary>
        [JsonProperty("付款币种")]
        public string Currency { get; set; }

        /// <summary>
        /// 付款方式
        /// </summary>
        [JsonProperty("付款方式")]
        public string PayType { get; set; }

        /// <summary>
        /// 金额
        /// </summary>
        [JsonProperty("付款金额")]
        public string Amount { get; set; }

        /// <summary>
        /// 成本中心
        /// </summary>
        [JsonProperty("成本中心")]
        public string CostOrgCode { get; set; }

        /// <summary>
        /// 是否支付合同预付款1是0否
        /// </summary>
        [JsonProperty("是否有合同预付条款")]
        public string isContractPrePay { get; set; }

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
    }
}
