/*
 * Describes a bill sent as JSON that holds contract totals and this payment's amounts, along with
 * arrays of invoices, payment details, payment plans and approval records. All amounts are
 * strings, and nothing here checks that they add up. The constructor sets every scalar property
 * except isBillPay to "". Only the Description setter changes its input, cutting it to 100
 * characters.
 */
using System;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 应付确认单
    /// 要求“推送来源 _ 流程实例ID”
    /// </summary>
    [Serializable]
    public class easShouldPayBill : easBaseBill
    {
        /// <summary>
        /// Backing field for Description, holding at most 100 characters once a value is set
        /// through the property.
        /// </summary>
        private string _description = "";

        /// <summary>
        /// Assigns "" through each property so that empty keys serialize as empty strings;
        /// isBillPay and the four arrays stay null until assigned.
        /// </summary>
        public easShouldPayBill()
        {
            OpType = "";
            // SourceNo has no length cap in this class, so long values are sent whole.
            SourceNo = "";
            OrgCode = "";
            Applicant = "";
            Submitter = "";
            Date = "";
            Department = "";
            PayOrg = "";
            IsAdvance = "";
            ContractNo = "";
            ContractName = "";
            Suppier = "";
            SuppierOrgCode = "";
            // SuppierOrgCodeOld maps to a different JSON key from SuppierOrgCode, and both start
            // empty, so each must be set separately.
            SuppierOrgCodeOld = "";
            Amount = "";
            // Contract totals are text, so values such as "1000.00" pass through without parsing
            // or rounding.
            InvoicedAmount = "";
            PayedAmount = "";
            ToPayAmount = "";
            InWayAmount = "";
            FileNos = "";
            Description = "";
            ApplyInvoiceAmount = "";
            ApplyPrePayAmount = "";
            ActualPayAmount = "";
            PayAmountName = "";
            // PayAmountType is the last default; every later key is either isBillPay or an array.
            PayAmountType = "";
        }

        /// <summary>
        /// 操作类型API|INTF
        /// </summary>
        [JsonProperty("操作类型")]
        public string OpType { get; set; }

        [JsonProperty("原单编码")]
        public string SourceNo { get; set; }

        [JsonProperty("单位编码")]
        public string OrgCode { get; set; }

        [JsonProperty("申请人")]
        public string Applicant { get; set; }

        [JsonProperty("提交人")]
        public string Submitter { get; set; }

        [JsonProperty("单据日期")]
        public string Date { get; set; }

        [JsonProperty("申请部门")]
        public string Department { get; set; }

        [JsonProperty("实际支付公司")]
        public string PayOrg { get; set; }

        [JsonProperty("是否紧急付款")]
        public string IsAdvance { get; set; }

        [JsonProperty("合同号")]
        public string ContractNo { get; set; }

        [JsonProperty("合同名称")]
        public string ContractName { get; set; }

        [JsonProperty("供应商名称")]
        public string Suppier { get; set; }

        [JsonProperty("企业代码")]
        public string SuppierOrgCode { get; set; }

        [JsonProperty("组织机构代码")]
        public string SuppierOrgCodeOld { get; set; }

        [JsonProperty("合同金额")]
        public string Amount { get; set; }

        [JsonProperty("合同已开票金额")]
        public string InvoicedAmount { get; set; }

        [JsonProperty("合同已付款金额")]
        public string PayedAmount { get; set; }

        /// <summary>
        /// 当为“付款合同类型”时，“是否统一支付”字段为必填； 1表示是，0表示否，统一支付时，支持按年月进行配置，例：2019年3月时间内，所有供应商的合同统一支付
        /// </summary>
        [JsonProperty("是否统一支付")]
        public string isBillPay { get; set; }

        [JsonProperty("合同待支付金额")]
        public string ToPayAmount { get; set; }

        [JsonProperty("合同在途金额")]
        public string InWayAmount { get; set; }

        [JsonProperty("预付申请金额")]
        public string ApplyPrePayAmount { get; set; }

        /// <summary>
        /// This payment's amount sits beside the contract totals with no check that it fits within
        /// ToPayAmount.
        /// </summary>
        [JsonProperty("本次实际付款金额")]
        public string ActualPayAmount { get; set; }

        [JsonProperty("本次开票申请金额")]
        public string ApplyInvoiceAmount { get; set; }

        [JsonProperty("款项类型")]
        public string PayAmountType { get; set; }

        [JsonProperty("款项名称")]
        public string PayAmountName { get; set; }

        [JsonProperty("影像编码")]
        public string FileNos { get; set; }

        [JsonProperty("备注")]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
                // Null or "" skip the cut; a 130-character remark keeps its first 100 characters.
                if (!string.IsNullOrEmpty(_description) && _description.Length > 100)
                {
                    _description = _description.Substring(0, 100);
                }
            }
        }

        /// <summary>
        /// 发票集合
        /// </summary>
        [JsonProperty("发票信息")]
        public easInvoice[] Invoices { get; set; }

        /// <summary>
        /// 本次付款明细集合
        /// </summary>
        [JsonProperty("明细信息")]
        public PayDetails[] PayDetails { get; set; }

        /// <summary>
        /// 本次款项付款计划
        /// </summary>
        [JsonProperty("付款计划")]
        public PayPlan[] PayPlans { get; set; }

        /// <summary>
        /// 审批记录
        /// </summary>
        [JsonProperty("审批记录")]
        public ApproveRecord[] ApproveRecords { get; set; }
    }
}
