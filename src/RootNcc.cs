/*
 * Declares two data classes with no behaviour: RootNcc holds a supplier record with lowercase
 * property names, and each bank account in it is a PProviderNccBankItem. All properties have
 * public getters and setters, so they can be filled and read by name.
 */
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data
{
    public class RootNcc
    {
        public string name { get; set; }
        public string code { get; set; }
        public string taxpayerid { get; set; }
        public string pk_supplierclass { get; set; }
        public string shortname { get; set; }
        public string supprop { get; set; }
        public string pk_suptaxes { get; set; }
        public string legalbody { get; set; }
        public string registerfund { get; set; }
        public string pk_currtype { get; set; }
        public string corpaddress { get; set; }
        public string country { get; set; }
        public string province { get; set; }
        public string city { get; set; }
        public string tel1 { get; set; }
        public string fax1 { get; set; }
        public string zipcode { get; set; }
        public string buslicensenum { get; set; }
        /// <summary>
        /// 国税登记证号
        /// </summary>
        public string nationaltaxcode { get; set; }
        /// <summary>
        /// 组织机构代码证号
        /// </summary>
        public string organizationcode { get; set; }
        /// <summary>
        /// 启用状态
        /// </summary>
        public int enablestate { get; set; }
        /// <summary>
        /// The list is null until a caller assigns it, because nothing in this class creates it.
        /// </summary>
        public List<PProviderNccBankItem> pProvider2Bank { get; set; }
    }

    public class PProviderNccBankItem
    {
        public string accname { get; set; }
        public string pk_bankdoc { get; set; }
        public string accunm { get; set; }
        public string combinenum { get; set; }
        public string pk_currtype { get; set; }
        public string accountproperty { get; set; }
        /// <summary>
        /// Both status fields are ints, so they are 0 when not set.
        /// </summary>
        public int accstate { get; set; }
        public int enablestate { get; set; }

    }
}
