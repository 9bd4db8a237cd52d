/*
 * Carries supplier master data as strings bound to Chinese JSON keys: codes, names, registration
 * and licence numbers, tax and classification codes, and location codes. ToString serializes the
 * instance with Newtonsoft.Json. Printing or logging a supplier therefore yields its JSON form
 * with those Chinese keys rather than the C# property names.
 */
using System;

using Newtonsoft.Json;


namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// All members are independent auto-properties with no defaults, so any field the source JSON
    /// omits stays null.
    /// </summary>
    [Serializable]
    public class easSupplier
    {
        [JsonProperty(PropertyName = "供应商编码")]
        public string SupplierCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "供应商名称")]
        public string SupplierName
        {
            get;set;
        }

        [JsonProperty(PropertyName = "机构代码")]
        public string MechanismCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "简称")]
        public string CHName
        {
            get;set;
        }

        [JsonProperty(PropertyName = "外文名称")]
        public string ENName
        {
            get;set;
        }

        [JsonProperty(PropertyName = "助记码")]
        public string ZJM
        {
            get;set;
        }

        [JsonProperty(PropertyName = "工商注册号")]
        public string RegisterNumber
        {
            get;set;
        }

        [JsonProperty(PropertyName = "营业执照")]
        public string BusinessLicense
        {
            get;set;
        }

        [JsonProperty(PropertyName = "经营许可证")]
        public string License
        {
            get;set;
        }

        [JsonProperty(PropertyName = "GPS认证")]
        public string GSPAuthenication
        {
            get;set;
        }

        [JsonProperty(PropertyName = "税务登记号")]
        public string TaxNumber
        {
            get;set;
        }

        [JsonProperty(PropertyName = "法人代表")]
        public string LegalRepresentative
        {
            get;set;
        }

        [JsonProperty(PropertyName = "条形码")]
        public string BarCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "地址")]
        public string Address
        {
            get;set;
        }

        /// <summary>
        /// Code fields from here on are stored verbatim; nothing in this class looks them up or
        /// validates them.
        /// </summary>
        [JsonProperty(PropertyName = "单位编码")]
        public string OrgCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "供应商分类编码")]
        public string Class
        {
            get;set;
        }

        [JsonProperty(PropertyName = "内部公司编码")]
        public string InternOrgCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "税种编码")]
        public string TaxCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "行业编码")]
        public string IndustryCode
        {
            get;set;
        }

        /// <summary>
        /// Country, province, city and area codes are separate strings, and no hierarchy between
        /// them is enforced.
        /// </summary>
        [JsonProperty(PropertyName = "国家编码")]
        public string CountryCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "省份编码")]
        public string ProvinceCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "城市编码")]
        public string CityCode
        {
            get;set;
        }

        [JsonProperty(PropertyName = "地区编码")]
        public string AreaCode
        {
            get;set;
        }


        /// <summary>
        /// Uses default serializer settings, so null properties are written as JSON nulls and every
        /// public property appears under its JsonProperty name. Renaming a key therefore changes
        /// this text too.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
