/*
 * Represents an accounting voucher for JSON exchange. Header fields such as organization, dates,
 * period, voucher word and number, preparer, poster and checker sit on top of easBaseBill, and
 * Details holds the easVoucherEntry lines. Most header strings are backed by fields initialised to
 * empty strings. Peroid is derived from Year and Month each time it is read, so both must hold
 * usable values before the voucher is serialized. dicPreJnlTaxAdjust is kept out of JSON.
 */
using System;

using Newtonsoft.Json;

using System.Collections.Generic;


namespace Jallevex.ExtendPort.Data.ShareCenter
{
    [Serializable]
    public class easVoucher:easBaseBill
    {
        /// <summary>
        /// Backing fields like this one start as empty strings; their setters store values
        /// unchanged, including null.
        /// </summary>
        string _isSubmit = "";
        [JsonProperty(PropertyName = "是否提交")]
        public string IsSubmit
        {
            get{return _isSubmit;}
            set{ _isSubmit = value;}
        }
        string _isCancel = "";
        [JsonProperty(PropertyName = "是否核销")]
        public string IsCancel
        {
            get{return  _isCancel;}
            set{ _isCancel = value;}
        }
        string _isCashFlow = "";
        [JsonProperty(PropertyName = "是否引入现金流量")]
        public string IsCashFlow
        {
            get{return _isCashFlow;}
            set{ _isCashFlow = value;}
        }
        string _OrgCode = "";
        [JsonProperty(PropertyName = "单位编码")]
        public string OrgCode
        {
            get { return _OrgCode; }
            set { _OrgCode = value; }
        }
        string _Date = "";
        [JsonProperty(PropertyName = "记账日期")]
        public string Date
        {
            get { return _Date; }
            set { _Date = value; }
        }
        string _BizDate = "";
        [JsonProperty(PropertyName = "业务日期")]
        public string BizDate
        {
            get { return _BizDate; }
            set { _BizDate = value; }
        }
        string _Year = "";
        [JsonProperty(PropertyName = "会计期间-年")]
        public string Year
        {
            get { return _Year; }
            set { _Year = value; }
        }
        string _Month = "";
        [JsonProperty(PropertyName = "会计期间-月")]
        public string Month
        {
            get { return _Month; }
            set { _Month = value; }
        }
        string _VoucherType = "";
        [JsonProperty(PropertyName = "凭证字")]
        public string VoucherType
        {
            get { return _VoucherType; }
            set { _VoucherType = value; }
        }
        [JsonProperty(PropertyName = "凭证号")]
        public string VoucherNo
        {
            get;set;
        }
        [JsonProperty(PropertyName = "凭证ID")]
        public string VoucherID
        {
            get;set;
        }
        [JsonProperty(PropertyName = "影像编码")]
        public string ImgFileCode
        {
            get;set;
        }
        string _Accessories = "";
        [JsonProperty(PropertyName = "附件数量")]
        public string Accessories
        {
            get { return _Accessories; }
            set { _Accessories = value; }
        }
        string _RefInfo = "";
        [JsonProperty(PropertyName = "参考信息")]
        public string RefInfo
        {
            get { return _RefInfo; }
            set { _RefInfo = value; }
        }
        string _Abstract = "";
        [JsonProperty(PropertyName = "摘要")]
        public string Abstract
        {
            get { return _Abstract; }
            set { _Abstract = value; }
        }
        string _Preparer = "";
        [JsonProperty(PropertyName = "制单人")]
        public string Preparer
        {
            get { return _Preparer; }
            set { _Preparer = value; }
        }
        string _Poster = "";
        [JsonProperty(PropertyName = "过账人")]
        public string Poster
        {
            get { return _Poster; }
            set { _Poster = value; }
        }
        string _Checker = "";
        [JsonProperty(PropertyName = "审核人")]
        public string Checker
        {
            get { return _Checker; }
            set { _Checker = value; }
        }
        /// <summary>
        /// Recomputed on each read and never stored. If Month has exactly six characters it is
        /// returned unchanged. Otherwise Year and Month go through Convert.ToInt32 and DateTime, so
        /// Month "7" with a four-digit Year yields that year followed by "07". The empty defaults
        /// throw FormatException, a month outside 1 to 12 throws ArgumentOutOfRangeException, and a
        /// null Month throws at its Length check. JSON serialization reads this getter, so these
        /// failures surface there.
        /// </summary>
        [JsonProperty(PropertyName = "期间")]
        public string Peroid
        {
            get {
                if (Month.Length == 6)
                {
                    return _Month;
                }
                return new DateTime(Convert.ToInt32(_Year),Convert.ToInt32(_Month), 1).ToString("yyyyMM");
            }
        }
        /// <summary>
        /// This and the properties down to isLateFeeVoucher have no JsonProperty attribute, so
        /// Newtonsoft.Json writes and reads them under their C# names rather than Chinese keys.
        /// </summary>
        public bool isAp
        {
            get;set;
        }
        public string OrgID
        {
            get;set;
        }
        public string SourceID
        {
            get;set;
        }
        public string BillNo
        {
            get;set;
        }
        public string SourceEntityID
        {
            get;set;
        }
        public bool isLateFeeVoucher
        {
            get;set;
        }
        /// <summary>
        /// Excluded from JSON: a nested map from integer keys to integer-keyed decimal values, left
        /// null until a caller assigns it.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, Dictionary<int, decimal>> dicPreJnlTaxAdjust
        {
            get;set;
        }
        /// <summary>
        /// 分录
        /// </summary>
        List<easVoucherEntry> _Details;
        [JsonProperty(PropertyName = "分录")]
        public List<easVoucherEntry> Details
        {
            get { return _Details; }
            set { _Details = value; }
        }
        /// <summary>
        /// Creates an empty entry list so Details starts non-null; the public setter can still
        /// replace it with null or another list.
        /// </summary>
        public easVoucher()
        {
            _Details = new List<easVoucherEntry>();
        }
    }
}
