/*
 * Plain data types for exchanging salary entries as JSON through Newtonsoft.Json: a SalaryData
 * envelope carries an array of SalaryDataItem, and a SalaryResponse returns an overall status plus
 * per-item results. SalaryResponseDetail repeats SalaryDataItem's key fields (emplid, empl_rcd,
 * cal_id, gp_paygroup, pin_num, instance), so each result can be matched to the item it answers.
 */
using System;
using Newtonsoft.Json;


namespace Jallevex.ExtendPort.Data.SalaryPort
{
    public class SalaryData
    {
        public SalaryDataItem[] data { get; set; }
    }

    [Serializable]
    public class SalaryDataItem
    {
        public string emplid { get; set; }
        public string empl_rcd { get; set; }
        public string cal_id { get; set; }
        public string gp_paygroup { get; set; }
        public string entry_type { get; set; }
        public string pin_num { get; set; }
        public string pi_action_type { get; set; }
        public string instance { get; set; }
        public string currency_cd { get; set; }
        public string gp_unit { get; set; }
        /// <summary>
        /// Rates, bases, percentages and amounts are held as strings, so Newtonsoft writes them as
        /// JSON strings and no numeric parsing or rounding happens in these types.
        /// </summary>
        public string gp_rate { get; set; }
        public string gp_base { get; set; }
        public string gp_pct { get; set; }
        public string gp_amt { get; set; }

        public string c_subnus_type { get; set; }
        public string c_year_origin { get; set; }

        public string descr { get; set; }



        public string operation { get; set; }


        /// <summary>
        /// Properties marked JsonIgnore stay local: the serializer neither writes them to nor reads
        /// them from the JSON payload.
        /// </summary>
        [JsonIgnore]
        public int EmployeeID { get; set; }
        [JsonIgnore]
        public string Employee { get; set; }
        [JsonIgnore]
        public string SalaryItem { get; set; }

        [JsonIgnore]
        public int DataID { get; set; }
    }

    [Serializable]
    public class SalaryResponse
    {
        public string status { get; set; }
        public string msg { get; set; }
        public string msgDtl { get; set; }
        public SalaryResponseDetail[] data { get; set; }
    }
    [Serializable]
    public class SalaryResponseDetail
    {
        public string emplid { get; set; }
        public string empl_rcd { get; set; }
        public string cal_id { get; set; }
        public string gp_paygroup { get; set; }


        public string pin_num { get; set; }
        public string instance { get; set; }

        public string item_status { get; set; }
        public string msg { get; set; }
    }

    public class SalaryItemMap
    {
        public string SalaryItem { get; set; }
        public string SalarySubItem { get; set; }
        public bool isNotTrans { get; set; }
    }
}
