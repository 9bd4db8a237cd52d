using System.Collections.Generic;
using Newtonsoft.Json;

namespace MasterDataModel
{
    /// <summary>
    /// The master-data ESB's envelope, for the query sent and the page it answers:
    /// {"ESB":{"RESULT":"S","DESC":"...","DATA":{"DATAINFOS":{...},"SPLITPAGE":{...}}}}.
    /// </summary>
    public class ESBRequest
    {
        public DATARequest ESB { get; set; }
    }

    public class DATARequest
    {
        /// <summary>"S" when the ESB answered the query; any other value is a failure that DESC explains.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RESULT { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DESC { get; set; }

        public DATAINFOSRequest DATA { get; set; }
    }

    public class DATAINFOSRequest
    {
        public DATAINFORequest DATAINFOS { get; set; }

        public SPLITPAGERequest SPLITPAGE { get; set; }
    }

    /// <summary>
    /// The query's DATAINFO (the modification window) and PUUID; in an answer the ESB's DATAINFO
    /// items, which the callers rename to the list of their kind before reading the page.
    /// </summary>
    public class DATAINFORequest
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<LASTMODIFYRECORDTIMERequest> DATAINFO { get; set; }

        public string PUUID { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<OrgDto> Org_DATAINFO { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<OrgProjectDto> OrgProject_DATAINFO { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<BuildDto> Build_DATAINFO { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<HouseDto> House_DATAINFO { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<CustomerDto> Customer_DATAINFO { get; set; }
    }

    /// <summary>Paging: page size and page asked for; in an answer also the page count and the number of records.</summary>
    public class SPLITPAGERequest
    {
        public string COUNTPERPAGE { get; set; }

        public string CURRENTPAGE { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TOTALPAGES { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TOTALNUMBER { get; set; }
    }

    /// <summary>The modification window, "begin~end".</summary>
    public class LASTMODIFYRECORDTIMERequest
    {
        public string LASTMODIFYRECORDTIME { get; set; }
    }

    /// <summary>
    /// A personnel organisation: CODE and PARENTCODE its master codes, VERSION "0" for a new
    /// record, DESC1 name, DESC8 description, DESC13 state ("I" inactive), DESC14 type (C, D, O, P,
    /// G), DESC21 full path.
    /// </summary>
    public class OrgDto
    {
        public string CODE { get; set; }
        public string PARENTCODE { get; set; }
        public string VERSION { get; set; }
        public string DESC1 { get; set; }
        public string DESC8 { get; set; }
        public string DESC13 { get; set; }
        public string DESC14 { get; set; }
        public string DESC21 { get; set; }
    }

    /// <summary>A project: CODE, VERSION, DESC3 name, DESC14 parent organisation code, DESC29 full path, DESC31 state ("0" closed).</summary>
    public class OrgProjectDto
    {
        public string CODE { get; set; }
        public string VERSION { get; set; }
        public string DESC3 { get; set; }
        public string DESC14 { get; set; }
        public string DESC29 { get; set; }
        public string DESC31 { get; set; }
    }

    /// <summary>A building: CODE (a one-letter prefix and the code), VERSION, DESC1 number, DESC2 name, DESC5 project code, DESC6 area, DESC7 state ("0" closed).</summary>
    public class BuildDto
    {
        public string CODE { get; set; }
        public string VERSION { get; set; }
        public string DESC1 { get; set; }
        public string DESC2 { get; set; }
        public string DESC5 { get; set; }
        public string DESC6 { get; set; }
        public string DESC7 { get; set; }
    }

    /// <summary>A room: CODE, VERSION, DESC1 name, DESC4 building code (with its prefix), DESC6 number, DESC7 state ("0" closed), DESC14 area, DESC21 floor ("第3层").</summary>
    public class HouseDto
    {
        public string CODE { get; set; }
        public string VERSION { get; set; }
        public string DESC1 { get; set; }
        public string DESC4 { get; set; }
        public string DESC6 { get; set; }
        public string DESC7 { get; set; }
        public string DESC14 { get; set; }
        public string DESC21 { get; set; }
    }

    /// <summary>
    /// A customer: CODE, VERSION, DESC2 name, DESC4 sex (1 male, 2 female), DESC6 mobile, DESC7
    /// phone, DESC9 ID number, DESC10 emergency contact, DESC11 emergency phone, and its rooms in
    /// MULTICODE.VALUELIST.
    /// </summary>
    public class CustomerDto
    {
        public string CODE { get; set; }
        public string VERSION { get; set; }
        public string DESC2 { get; set; }
        public string DESC4 { get; set; }
        public string DESC6 { get; set; }
        public string DESC7 { get; set; }
        public string DESC9 { get; set; }
        public string DESC10 { get; set; }
        public string DESC11 { get; set; }
        public CustomerMultiCode MULTICODE { get; set; }
    }

    public class CustomerMultiCode
    {
        public List<CustomerHouseDto> VALUELIST { get; set; }
    }

    /// <summary>
    /// A customer's room: DESC2 project code, DESC6 flag ("1" moved in, "0" moved out, "2" no
    /// move), DESC7 date, DESC8 room code, DESC9 relation (YZ owner, ZH tenant, CY family member).
    /// </summary>
    public class CustomerHouseDto
    {
        public string DESC2 { get; set; }
        public string DESC6 { get; set; }
        public string DESC7 { get; set; }
        public string DESC8 { get; set; }
        public string DESC9 { get; set; }
    }
}
