/*
 * Classes shaped to match the JSON payloads of a meter-reading service and a toll service.
 * Property names are lowercase so they line up with the payload field names. Most numeric fields
 * are held as strings.
 */
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.Meter
{
    public class DataResultDto
    {
        public int status { get; set; }
        /// <summary>
        /// The total count is kept as text.
        /// </summary>
        public string total { get; set; }
        public List<DataItem> data { get; set; }
    }

    public class DataItem
    {
        public int id { get; set; } //ID
        public string mid { get; set; }
        public string fid { get; set; }
        public List<string> data { get; set; }//读数记录的时间
        public string dsp { get; set; }//上次读数
        public string add_time { get; set; } //录入时间
        public string consume { get; set; }//消耗
        public string cid { get; set; }//网格ID
        public string address { get; set; }//地址
        public string uid { get; set; } //抄表用户名
        public string name { get; set; }//户主
        public string idnum { get; set; } //身份证号
        public string radio { get; set; }//读数
    }
    public class TollResultDto
    {
        public string response_content { get; set; }
        public string status { get; set; }
        public int timestamp { get; set; }
        public string sign { get; set; }

        public List<TollDataItem> returndata { get; set; }
    }

    public class TollDataItem
    {
        public TollDataItem()
        {
            // params is created up front, so reading account_id on a new item does not hit a null
            // object.
            this.@params = new TollParamsItem();
        }
        public string error { get; set; }//错误码
        public string cid { get; set; }//采集器Id
        public string status { get; set; }
        public string error_msg { get; set; }
        public string opr_id { get; set; }
        public string address { get; set; }//仪表号
        public string resolve_time { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword params serve as the property name.
        /// </summary>
        public TollParamsItem @params { get; set; }
    }

    public class TollParamsItem
    {
        public string account_id { get; set; }
        public string count { get; set; }
        public string money { get; set; }
    }
}
