/*
 * Models payment plan rows and approval records for JSON exchange, with properties bound to
 * Chinese keys. The free-text fields PayPlan.Description, ApproveRecord.ApproveOpinion and
 * ApproveResult are capped at 100 characters inside their setters. Newtonsoft.Json assigns through
 * those setters, so the cap holds for deserialized data as well as for assignments in code.
 */
using System;

using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    [Serializable]
    public class PayPlan
    {
        [JsonProperty(PropertyName = "应付日期")]
        public string ShouldPayDate
        {
            get;set;
        }
        /// <summary>
        /// This amount pair and the unsettled pair below each come in two forms under separate
        /// keys, one bare and one marked as base currency; both forms stay unparsed strings.
        /// </summary>
        [JsonProperty(PropertyName = "应付金额")]
        public string ShouldPayAmountFor
        {
            get;set;
        }
        [JsonProperty(PropertyName = "应付金额本位币")]
        public string ShouldPayAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "未结算金额")]
        public string NotSettleAmountFor
        {
            get;set;
        }
        [JsonProperty(PropertyName = "未结算金额本位币")]
        public string NotSettleAmount
        {
            get;set;
        }
        [JsonProperty(PropertyName = "款项性质")]
        public string AmountAttribute
        {
            get;set;
        }
        [JsonProperty(PropertyName = "备注")]
        public string Description
        {
            get { return _description; }
            // Stores the value first, then trims only non-empty text: a 150-character note is cut
            // to its first 100 characters, while null or empty values are kept as given.
            set
            {
                _description = value;
                if (!string.IsNullOrEmpty(_description) && _description.Length > 100)
                {
                    _description = _description.Substring(0, 100);
                }
            }
        }
        /// <summary>
        /// Starts as an empty string, so Description reads as empty rather than null until
        /// something assigns null.
        /// </summary>
        string _description = "";
    }
    [Serializable]
    public class ApproveRecord
    {
        [JsonProperty(PropertyName = "审批人")]
        public string Approver
        {
            get;set;
        }
        [JsonProperty(PropertyName = "审批节点")]
        public string ApproveTitle
        {
            get;set;
        }
        /// <summary>
        /// Begins empty; the ApproveOpinion setter applies the same 100-character cap as
        /// PayPlan.Description, and ApproveResult below does the same.
        /// </summary>
        string _approveopinion ="";
        [JsonProperty(PropertyName = "审批意见")]
        public string ApproveOpinion
        {
            get { return _approveopinion; }
            set 
            {
                _approveopinion = value;
                if (!string.IsNullOrEmpty(_approveopinion) && _approveopinion.Length > 100)
                {
                    _approveopinion = _approveopinion.Substring(0, 100);
                }
            }
        }
        [JsonProperty(PropertyName = "接收时间")]
        public string RecTime
        {
            get;set;
        }
        string approveresult ="";
        [JsonProperty(PropertyName = "审批结果")]
        public string ApproveResult
        {
            get { return approveresult; }
            set 
            {
                approveresult = value;
                if (!string.IsNullOrEmpty(approveresult) && approveresult.Length > 100)
                {
                    approveresult = approveresult.Substring(0, 100);
                }
            }
        }
    }
}
