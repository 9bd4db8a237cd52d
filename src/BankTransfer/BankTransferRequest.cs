/*
 * Models a signed query for bank transaction records and the JSON reply it gets back. The caller
 * fills the query fields plus nonceStr and secret. sign is recomputed from them on every read, and
 * ToString serializes the object with Newtonsoft.Json, so the sign in the output matches the
 * fields at that moment. secret is kept out of the JSON by JsonIgnore but still goes into the
 * hash. Replies deserialize into BankTransferResult, whose data holds a count and a detail list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.BankTransfer
{
    /// <summary>
    /// 调用接口
    /// </summary>
    public class BankTransferRequest
    {
        /// <summary>
        /// 系统ID
        /// </summary>
        public string sysId { get; set; }
        /// <summary>
        /// 机构码
        /// </summary>
        public string organizationCode { get; set; }
        /// <summary>
        /// 银行账户
        /// </summary>
        public string bankAccount { get; set; }
        /// <summary>
        /// 交易类型	非必填
        /// </summary>
        public string transactionMode { get; set; }
        /// <summary>
        /// 查询开始时间
        /// </summary>
        public string startDate { get; set; }
        /// <summary>
        /// 查询结束时间
        /// </summary>
        public string endDate { get; set; }
        /// <summary>
        /// 签名
        /// </summary>
        public string sign
        { 
            get
            {
                // A field joins the signing set only when its value, passed through
                // BaseFunc.isNull with an empty-string fallback and then trimmed, is non-empty. A
                // blank transactionMode is therefore left out of the hash rather than hashed as
                // empty. The value added is the untrimmed original, not the trimmed text used for
                // the check.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                if (BaseFunc.isNull(sysId, "").ToString().Trim() != "")
                {
                    dic.Add("sysId", sysId);
                }
                if (BaseFunc.isNull(organizationCode, "").ToString().Trim() != "")
                {
                    dic.Add("organizationCode", organizationCode);
                }
                if (BaseFunc.isNull(bankAccount, "").ToString().Trim() != "")
                {
                    dic.Add("bankAccount", bankAccount);
                }
                if(BaseFunc.isNull(transactionMode,"").ToString().Trim()!="")
                {
                    dic.Add("transactionMode", transactionMode);
                }
                if(BaseFunc.isNull(startDate,"").ToString().Trim()!="")
                {
                    dic.Add("startDate", startDate);
                }
                if(BaseFunc.isNull(endDate,"").ToString().Trim()!="")
                {
                    dic.Add("endDate", endDate);
                }
                if(BaseFunc.isNull(nonceStr, "").ToString().Trim() != "")
                {
                    dic.Add("nonceStr", nonceStr);
                }
                if(BaseFunc.isNull(secret,"").ToString().Trim()!="")
                {
                    dic.Add("secret", secret);
                }
                // BaseFunc.AsciiDicToStr turns the collected pairs into one string, which is
                // MD5-hashed by BaseFunc.MD5hash and upper-cased. Changing any signed field,
                // nonceStr or secret changes the result.
                return BaseFunc.MD5hash(BaseFunc.AsciiDicToStr(dic)).ToUpper();
            }
        }
        /// <summary>
        /// 随机串
        /// </summary>
        public string nonceStr { get; set; }
        /// <summary>
        /// 密钥
        /// </summary>
        [JsonIgnore]
        public string secret { get; set; }
        /// <summary>
        /// Because sign is a public get-only property, it is also written into the JSON, computed
        /// at serialization time, while secret is left out.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
    /// <summary>
    /// 接口返回
    /// </summary>
    public class BankTransferResult
    {
        public int code { get; set; }
        public string message { get; set; }
        public BankTransferData data { get; set;}
    }
    public class BankTransferData
    {
        public int count { get; set; }
        public List<BankTransferDetail> detail { get; set; }
    }
    public class BankTransferDetail
    {
        public string id { get; set; }
        public string organization_id { get; set; }
        public string bank_account { get; set; }
        public string bank_name { get; set; }
        public string flow_no { get; set; }
        /// <summary>
        /// abstract is a C# keyword, so the property is named Abstract and mapped back to the
        /// lower-case JSON name here.
        /// </summary>
        [JsonProperty("abstract")]
        public string Abstract { get; set; }
        public decimal amount { get; set; }
        public string transaction_at { get; set; }
        public string unit_name { get; set; }
        public string transaction_mode { get; set; }
        public string extend_str1 { get; set; }
        public string extend_str2 { get; set; }
        public string extend_str3 { get; set; }
    }
}
