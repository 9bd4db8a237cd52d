/*
 * Pulls reference data from a remote platform's JSON endpoints and upserts it into local entity
 * objects keyed by ExternalCode, then disables local rows that the platform no longer returns.
 * Every request is signed by getHeader with the configured key and secret and sent by HttpRequest
 * as a GET. Each public Syn method checks the reply's code and data fields before it walks the
 * data array. All instances share one static configuration object read from an XML file beside the
 * application, and changes are saved through this.Context in batches of 31 plus a final remainder.
 * Rooms look up the entity-240 records that SynFloor writes, and SynHouseCustomer looks up rooms
 * and customers by ExternalCode, so it links only records that earlier syncs have stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jallevex.ExtendPort.Data.Timer
{
    using System.Data;
    using Jallevex.Core;
    using Jallevex.Runtime.BusiLogic;
    using Jallevex.Common.Log;
    using Jallevex.Common.Base;
    using Jallevex.ExportFinance.Data;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Net;
    using System.IO;
    using System.Web.Services.Protocols;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using Jallevex.Common;

    /// <summary>
    /// 基础数据接口
    /// </summary>
    public class GALTEREXBasicData : RuntimeBusiLogic
    {
        /// <summary>
        /// 构造
        /// </summary>
        public GALTEREXBasicData()
        {
            // The model is static, so only the first instance that finds it null reads the XML
            // file. If the file is missing the field stays null, every later constructor tries
            // again, and the Syn methods return the message asking to check the configuration.
            if (_GALTEREXBasicModel == null)
            {
                _GALTEREXBasicModel = GetGALTEREXBasicModel();
            }
        }

        #region 同步管理区
        /// <summary>
        /// 同步管理区：来源平台 同步至 本系统
        /// </summary>
        public string SynCommunity()
        {
            // Without configuration there is no base URL or signing key, so the method returns
            // before any request.
            if (_GALTEREXBasicModel == null)
            {
                return "请检查配置文件是否存在";
            }
            // Url always ends with a slash because GetGALTEREXBasicModel appends one, so the
            // relative path is joined directly.
            string Url = _GALTEREXBasicModel.Url + "szy-data/period-info/get-list";
            try
            {
                this.Context.ForbidGlobalCache = true;
                string Message = "";
                int SuccessNum = 0, ErrorNum = 0;
                EntityObjectFactory CommunityFactory = EntityObjectFactory.GetInstance(this.Context, 207);
                GlobalCache.AddDirtyEntity(CommunityFactory.EntityMap, this.Context);
                // The period list takes no query parameters, so the signature covers only appKey,
                // timestamp and appSecret.
                List<string> ParameList = new List<string>();
                WebHeaderCollection Headers = getHeader(ParameList);

                // HttpRequest returns an error body or an exception message instead of throwing.
                // Text that is not JSON throws in DeserializeObject and ends in the catch block,
                // while an empty reply yields null and is logged below.
                string res = HttpRequest(Url, Headers);
                JObject JsonResult = JsonConvert.DeserializeObject<JObject>(res);
                // A reply is accepted only when code is the string "0" and data is non-empty;
                // anything else logs the raw reply and ends the whole sync without changing data.
                if (JsonResult == null || string.IsNullOrEmpty(JsonResult["code"]?.ToString()) ||
                   JsonResult["code"]?.ToString() != "0" || string.IsNullOrEmpty(JsonResult["data"]?.ToString()))
                {
                    LogHelper.Write("GALTEREXBasicDataLog", string.Format("返回数据异常:{0}", res));
                    return "接口返回异常请查看后台日志";
                }
                // data is turned back into text and parsed again as an array; a data value that is
                // an object rather than an array throws here and is reported through the catch
                // block.
                JArray CommunityArray = JsonConvert.DeserializeObject<JArray>(JsonResult["data"]?.ToString());
                int index = 0;
                // Collects the platform id of each item that gets past the organization check, so
                // Forbidden can disable local rows whose ExternalCode is absent; items skipped for
                // a missing organization are not added and are therefore disabled too.
                List<string> ExternalCodeList = new List<string>();
                foreach (JObject data in CommunityArray)
                {
                    // The owning organization is the entity-392 object whose ExternalCode equals
                    // the item's projectId; without it the item is counted as a failure and its
                    // name and project id are added to the message.
                    EntityObject OrgData = EntityObjectFactory.GetInstance(this.Context, 392).FindFirst(" ExternalCode=" + "{0}", data["projectId"]?.ToString());
                    if (OrgData == null)
                    {
                        ErrorNum++;
                        Message += string.Format("插入管理区【{0}】失败，项目【{1}】不存在;", data["periodName"]?.ToString(), data["projectId"]?.ToString());
                        continue;
                    }
                    // Existence is decided by a direct SQL query on JzCommunity, with single
                    // quotes doubled so an id containing a quote stays inside the string literal.
                    DataTable dataTable = BaseFunc.GetData(this.Context, string.Format(" Select top 1 Id from JzCommunity where ExternalCode='{0}' ", data["id"]?.ToString().Replace("'", "''")));
                    EntityObject Community = CommunityFactory.FindFirst(" ExternalCode=" + "{0} ", data["id"]?.ToString());
                    // When SQL finds a row but the factory lookup returns nothing, the entity map
                    // is marked dirty and the lookup is repeated so the existing row is loaded and
                    // updated.
                    if (dataTable != null && dataTable.Rows.Count > 0 && Community == null)
                    {
                        GlobalCache.AddDirtyEntity(CommunityFactory.EntityMap, this.Context);
                        Community = CommunityFactory.FindFirst(" ExternalCode=" + "{0} ", data["id"]?.ToString());
                    }
                    ExternalCodeList.Add(data["id"]?.ToString());
                    // A new object is created only when SQL finds no row; ExternalCode is written
                    // once here and left unchanged on later updates.
                    if (dataTable == null || dataTable.Rows.Count == 0)
                    {
                        //新建
                        Community = CommunityFactory.CreateObject();
                        Community.SetProperty("ExternalCode", data["id"]?.ToString());
                    }
                    // Forbidden is cleared on every item that is written, so a row disabled by an
                    // earlier run is enabled again when the platform lists it once more.
                    Community.SetProperty("Forbidden", false);
                    Community.SetProperty("Number", data["periodCode"]?.ToString());
                    Community.SetProperty("Name", data["periodName"]?.ToString());
                    Community.SetProperty("OrganizationID", OrgData.PrimaryKeyValue);
                    Community.SetProperty("Address", data["periodAddress"]?.ToString());
                    Community.SetProperty("BuildArea", data["areaBuilding"]?.ToString());
                    Community.SetProperty("UseArea", data["areaInside"]?.ToString());
                    Community.SetProperty("TotalSpace", data["parkingCount"]?.ToString());
                    // index counts pending changes and the save fires when it reaches 31. For
                    // example, 70 items are saved at 31 and 62, the remaining 8 after the loop,
                    // giving SuccessNum 70.
                    index++;
                    if (index > 30)
                    {
                        // SuccessNum grows only by items written to the context, so items skipped
                        // above never add to it.
                        SuccessNum += index;
                        this.Context.SaveChanges();
                        index = 0;
                    }
                }
                if (index > 0)
                {
                    SuccessNum += index;
                    this.Context.SaveChanges();
                }
                // Disables every entity-207 row with a non-empty ExternalCode missing from the
                // list; an empty list skips the pass, so a reply with no usable items disables
                // nothing.
                Forbidden(ExternalCodeList, 207);
                // With no failure messages the result is the bare completion text without counts.
                if (string.IsNullOrEmpty(Message))
                {
                    return "同步完成";
                }
                return string.Format("同步完成：成功{0}条，失败{1}条；", SuccessNum, ErrorNum) + Message;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; batches saved before the failure stay
                // saved.
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("同步SynCommunity数据异常:{0}", ex.Message));
                return "同步异常";
            }
        }

        #endregion

        #region 同步楼栋，同步楼层
        /// <summary>
        /// 同步楼栋：
        /// </summary>
        /// <param name="thirdId"></param>
        /// <returns></returns>
        public string SynBuild(string thirdId = "")
        {
            if (_GALTEREXBasicModel == null)
            {
                return "请检查配置文件是否存在";
            }
            string Url = _GALTEREXBasicModel.Url + "szy-data/building-info/get-list";
            try
            {
                this.Context.ForbidGlobalCache = true;
                // Only organizations with a non-empty ExternalCode take part, and each one gets
                // its own signed request with that ExternalCode as projectId.
                EntityObjectList OrgList = EntityObjectFactory.GetInstance(this.Context, 392).Find(" ExternalCode!=''");
                string Message = "";
                int SuccessNum = 0, ErrorNum = 0;
                EntityObjectFactory BuildFac = EntityObjectFactory.GetInstance(this.Context, 240);
                GlobalCache.AddDirtyEntity(BuildFac.EntityMap, this.Context);
                // An empty organization list returns here before any request is made.
                if (OrgList == null || OrgList.Count == 0)
                {
                    return "未获取到需要同步的组件机构";
                }
                // Shared with every SynFloor call, which adds each floor id it writes; the list
                // drives the disabling pass for entity 240 at the end.
                List<string> ExternalCodeList = new List<string>();
                foreach (EntityObject OrgInfo in OrgList)
                {
                    List<string> Paramelist = new List<string>();
                    // The same parameter string is signed by getHeader and sent as the query, so
                    // both must stay identical for the signature to match.
                    Paramelist.Add("projectId=" + OrgInfo.GetProperty("ExternalCode"));
                    WebHeaderCollection Headers = getHeader(Paramelist);
                    string res = HttpRequest(Url + "?" + string.Join("&", Paramelist), Headers);
                    JObject JsonResult = JsonConvert.DeserializeObject<JObject>(res);
                    // A bad reply for one organization is logged and skipped; the remaining
                    // organizations are still synced.
                    if (JsonResult == null || string.IsNullOrEmpty(JsonResult["code"]?.ToString()) ||
                         JsonResult["code"]?.ToString() != "0" || string.IsNullOrEmpty(JsonResult["data"]?.ToString()))
                    {
                        LogHelper.Write("GALTEREXBasicDataLog", string.Format("返回数据异常:{0}", res));
                        continue;
                    }
                    JArray BuildArray = JsonConvert.DeserializeObject<JArray>(JsonResult["data"]?.ToString());
                    int index = 0;
                    foreach (JObject data in BuildArray)
                    {
                        // The building's periodId must match a JzCommunity ExternalCode; the Id
                        // found there becomes the CommunityId of every floor written for this
                        // building.
                        DataTable dataTable = BaseFunc.GetData(this.Context, string.Format(" Select top 1 Id from JzCommunity where ExternalCode='{0}' ", data["periodId"]?.ToString().Replace("'", "''")));
                        if (dataTable != null && dataTable.Rows.Count > 0)
                        {
                            // Entity-240 objects are written only inside SynFloor, one per
                            // floor-info item of this building, and its return value is the number
                            // of floors saved. int.Parse throws on a null or non-numeric key,
                            // which ends the run in the catch block.
                            SuccessNum += SynFloor(data["id"]?.ToString(), int.Parse(OrgInfo.PrimaryKeyValue?.ToString()), int.Parse(dataTable.Rows[0]["Id"]?.ToString()), ExternalCodeList);
                        }
                        else
                        {
                            // A building whose management area is missing is counted and reported,
                            // and none of its floors are requested.
                            ErrorNum++;
                            Message += string.Format("插入楼栋【{0}】失败，管理区【{1}】不存在;", data["buildingName"]?.ToString(), data["periodId"]?.ToString());
                        }
                    }
                    if (index > 0)
                    {
                        SuccessNum += index;
                        this.Context.SaveChanges();
                    }
                }
                GlobalCache.AddDirtyEntity(BuildFac.EntityMap, this.Context);
                // Any entity-240 row whose ExternalCode no floor returned in this run is disabled,
                // including floors of organizations whose reply failed, as long as at least one
                // floor was collected.
                Forbidden(ExternalCodeList, 240);
                if (string.IsNullOrEmpty(Message))
                {
                    return "同步完成";
                }
                // Counts and messages are returned only when at least one building failed;
                // otherwise the bare completion text is returned.
                return string.Format("同步完成:成功{0}条，失败{1}条", SuccessNum, ErrorNum) + Message;
            }
            catch (Exception ex)
            {
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("同步SynBuild数据异常:{0}", ex.Message));
                return "同步异常";
            }
        }

        #endregion

        #region 同步房间
        /// <summary>
        /// 同步房间
        /// </summary>
        /// <returns></returns>
        public string SynHouse(List<string> thirdList = null)
        {
            if (_GALTEREXBasicModel == null)
            {
                return "请检查配置文件是否存在";
            }
            // isAllHouse decides the final pass: with no thirdList every room absent from the
            // replies is disabled, while with a thirdList only the listed ids the platform did not
            // return are disabled.
            bool isAllHouse = true;
            if (thirdList != null && thirdList.Count > 0)
            {
                isAllHouse = false;
            }
            string Message = "";
            int SuccessNum = 0, ErrorNum = 0;
            string Url = _GALTEREXBasicModel.Url + "szy-data/asset-info/get-list";
            try
            {
                this.Context.ForbidGlobalCache = true;
                EntityObjectList OrgList = EntityObjectFactory.GetInstance(this.Context, 392).Find(" ExternalCode!=''");
                EntityObjectFactory HouseFac = EntityObjectFactory.GetInstance(this.Context, 244);
                GlobalCache.AddDirtyEntity(HouseFac.EntityMap, this.Context);
                if (OrgList == null || OrgList.Count == 0)
                {
                    return "未获取到需要同步的组件机构";
                }
                // Declared outside the loops and reused; int.TryParse overwrites it for each item,
                // so no value carries over from the previous room.
                int FloorNumber = 0;
                List<string> ExternalCodeList = new List<string>();
                foreach (EntityObject OrgInfo in OrgList)
                {
                    List<string> Paramelist = new List<string>();
                    // Each organization gets its own signed request for the rooms of its project.
                    Paramelist.Add("projectId=" + OrgInfo.GetProperty("ExternalCode"));
                    WebHeaderCollection Headers = getHeader(Paramelist);
                    string res = HttpRequest(Url + "?" + string.Join("&", Paramelist), Headers);
                    JObject JsonResult = JsonConvert.DeserializeObject<JObject>(res);
                    if (JsonResult == null || string.IsNullOrEmpty(JsonResult["code"]?.ToString()) ||
                         JsonResult["code"]?.ToString() != "0" || string.IsNullOrEmpty(JsonResult["data"]?.ToString()))
                    {
                        LogHelper.Write("GALTEREXBasicDataLog", string.Format("返回数据异常:{0}", res));
                        continue;
                    }
                    JArray HouseArray = JsonConvert.DeserializeObject<JArray>(JsonResult["data"]?.ToString());
                    int index = 0;
                    foreach (JObject data in HouseArray)
                    {
                        // Every returned room is still synced; thirdList only shrinks to the ids
                        // the platform did not return, and the caller's list is changed in place.
                        if (thirdList != null && thirdList.Count > 0)
                        {
                            if (thirdList.Contains(data["id"]?.ToString()))
                            {
                                thirdList.Remove(data["id"]?.ToString());
                            }
                        }
                        EntityObject House = HouseFac.FindFirst(" ExternalCode={0} ", data["id"]?.ToString());

                        // The parent is looked up in entity 240 by the item's floorId, which
                        // matches the ExternalCode SynFloor stores for each floor.
                        EntityObject Build = EntityObjectFactory.GetInstance(this.Context, 240).FindFirst(" ExternalCode={0} ", data["floorId"]?.ToString());
                        if (Build != null)
                        {
                            // A room object is created only after its parent is found, so rooms
                            // without a parent never get a local record.
                            if (House == null)
                            {
                                House = HouseFac.CreateObject();
                                House.SetProperty("ExternalCode", data["id"]?.ToString());
                            }
                            House.SetProperty("BuildID", Build.PrimaryKeyValue);
                        }
                        else
                        {
                            // The message shows the item's buildingId while the lookup above used
                            // floorId; the room is not added to ExternalCodeList, so a full sync
                            // disables any existing record for it.
                            Message += string.Format("插入房间【{0}】失败，楼栋id【{1}】不存在;", data["assetName"]?.ToString(), data["buildingId"]?.ToString());
                            continue;
                        }
                        // Only rooms with a parent reach this point, so only they count as present
                        // for the disabling pass.
                        ExternalCodeList.Add(data["id"]?.ToString());
                        House.SetProperty("Forbidden", false);
                        House.SetProperty("Number", data["assetCode"]?.ToString());
                        House.SetProperty("Name", data["assetName"]?.ToString());
                        House.SetProperty("StoreyNumber", data["floorName"]?.ToString());
                        // The floor number comes from floorName with 层 removed: 12层 gives 12,
                        // while B1层 fails to parse and stores 0.
                        int.TryParse(data["floorName"]?.ToString().Replace("层", ""), out FloorNumber);
                        House.SetProperty("FloorNumber", FloorNumber);
                        House.SetProperty("SimpleHouseNumber", data["assetShortCode"]?.ToString());
                        if (!string.IsNullOrEmpty(data["businessTypeName"]?.ToString()))
                        {
                            // Lease type, purpose and take status are matched by display name;
                            // when no match is found the property keeps its previous value.
                            EntityObjectList HouseLease = EntityObjectFactory.GetInstance(this.Context, 2275600).Find(" Name={0} ", data["businessTypeName"]?.ToString());
                            if (HouseLease != null && HouseLease.Count > 0)
                            {
                                House.SetProperty("HouseLeaseTypeID", HouseLease[0].PrimaryKeyValue);
                            }
                        }
                        if (!string.IsNullOrEmpty(data["assetTempletName"]?.ToString()))
                        {
                            // Single quotes in the template name are doubled so the value stays
                            // inside the SQL string literal.
                            DataTable dataTable = BaseFunc.GetData(this.Context, string.Format(" Select top 1 Id from JzPurpose where Name='{0}' ", data["assetTempletName"]?.ToString().Replace("'", "''")));
                            if (dataTable != null && dataTable.Rows.Count > 0)
                            {
                                House.SetProperty("PurposeID", dataTable.Rows[0]["Id"]);
                            }
                        }
                        // The house type is always the entity-2275604 row named 商业, looked up
                        // again for every room.
                        EntityObject HouseType = EntityObjectFactory.GetInstance(this.Context, 2275604).FindFirst(" Name={0} ", "商业");
                        if (HouseType != null)
                        {
                            House.SetProperty("HouseTypeID", HouseType.PrimaryKeyValue);
                        }
                        if (!string.IsNullOrEmpty(data["rateStatusName"]?.ToString()))
                        {
                            EntityObjectList HouseTakeStatus = EntityObjectFactory.GetInstance(this.Context, 2273048).Find(" Name={0} ", data["rateStatusName"]?.ToString());
                            if (HouseTakeStatus != null && HouseTakeStatus.Count > 0)
                            {
                                House.SetProperty("HouseTakeStatusID", HouseTakeStatus[0].PrimaryKeyValue);
                            }
                        }
                        // Description is overwritten only when the platform sends one, so an empty
                        // value keeps the stored text.
                        if (!string.IsNullOrEmpty(data["description"]?.ToString()))
                        {
                            House.SetProperty("Description", data["description"]?.ToString());
                        }
                        // Each room belongs to the organization whose request returned it.
                        House.SetProperty("OrganizationID", OrgInfo.PrimaryKeyValue);
                        // BuildArea takes areaRent and ActualBuiltupArea takes areaBuilding, so
                        // the two area fields come from different platform values.
                        House.SetProperty("BuildArea", data["areaRent"]?.ToString());
                        House.SetProperty("ActualBuiltupArea", data["areaBuilding"]?.ToString());
                        House.SetProperty("UseArea", data["areaInside"]?.ToString());
                        // Same batching as the other methods: a save after every 31 rooms, with
                        // the remainder saved after the organization's loop.
                        index++;
                        if (index > 30)
                        {
                            SuccessNum += index;
                            this.Context.SaveChanges();
                            index = 0;
                        }
                    }
                    // Runs for every organization, so a listed id is disabled even if a later
                    // organization returns it; that organization's pass enables it again.
                    if (thirdList != null && thirdList.Count > 0)
                    {
                        foreach (string HouseExternalCode in thirdList)
                        {
                            // Empty ids in the list are skipped, and an id with no local record is
                            // ignored.
                            if (!string.IsNullOrEmpty(HouseExternalCode))
                            {
                                EntityObject House = HouseFac.FindFirst(" ExternalCode={0} ", HouseExternalCode);
                                if (House != null)
                                {
                                    House.SetProperty("Forbidden", true);
                                }
                            }
                        }
                    }
                    // Saves the remainder for this organization, including the Forbidden flags set
                    // just above.
                    if (index > 0)
                    {
                        SuccessNum += index;
                        this.Context.SaveChanges();
                    }
                }
                // The disabling pass over all rooms runs only for a full sync without thirdList.
                if (isAllHouse)
                {
                    Forbidden(ExternalCodeList, 244);
                }
                if (string.IsNullOrEmpty(Message))
                {
                    return "同步完成";
                }
                return string.Format("同步完成:成功{0}条，失败{1}条", SuccessNum, ErrorNum) + Message;
            }
            catch (Exception ex)
            {
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("同步SynHouse数据异常:{0}", ex.Message));
                return "同步异常";
            }
        }

        #endregion

        #region 同步客户
        /// <summary>
        /// 同步客户
        /// </summary>
        /// <returns></returns>
        public string SynCustomer(List<string> thirdList = null)
        {
            if (_GALTEREXBasicModel == null)
            {
                return "请检查配置文件是否存在";
            }
            bool isAllCustomer = true;
            if (thirdList != null && thirdList.Count > 0)
            {
                isAllCustomer = false;
            }
            string Url = _GALTEREXBasicModel.Url + "szy-data/trader-info/get-list";
            try
            {
                this.Context.ForbidGlobalCache = true;
                // The trader list is not split by organization: only the first organization is
                // used, and every customer gets its key as OrganizationID.
                EntityObjectList OrgList = EntityObjectFactory.GetInstance(this.Context, 392).Find(" ExternalCode!=''");
                EntityObjectFactory CustomerFac = EntityObjectFactory.GetInstance(this.Context, 228);
                GlobalCache.AddDirtyEntity(CustomerFac.EntityMap, this.Context);
                EntityObjectFactory BankAccountFac = EntityObjectFactory.GetInstance(this.Context, 904);
                GlobalCache.AddDirtyEntity(BankAccountFac.EntityMap, this.Context);
                if (OrgList == null || OrgList.Count == 0)
                {
                    return "未获取到需要同步的组件机构";
                }
                EntityObject OrgInfo = OrgList[0];
                // The list is requested once with no parameters, so the URL ends in a bare
                // question mark and the signature covers only appKey, timestamp and appSecret.
                List<string> Paramelist = new List<string>();
                WebHeaderCollection Headers = getHeader(Paramelist);
                string res = HttpRequest(Url + "?" + string.Join("&", Paramelist), Headers);
                JObject JsonResult = JsonConvert.DeserializeObject<JObject>(res);
                // Unlike the per-organization methods, a bad reply here ends the whole run with a
                // message.
                if (JsonResult == null || string.IsNullOrEmpty(JsonResult["code"]?.ToString()) ||
                     JsonResult["code"]?.ToString() != "0" ||
                     string.IsNullOrEmpty(JsonResult["data"]?.ToString()))
                {
                    LogHelper.Write("GALTEREXBasicDataLog", string.Format("返回数据异常:{0}", res));
                    return "返回数据异常";
                }
                JArray CustomerArray = JsonConvert.DeserializeObject<JArray>(JsonResult["data"]?.ToString());
                int index = 0;
                List<string> ExternalCodeList = new List<string>();
                foreach (JObject data in CustomerArray)
                {
                    // thirdList only shrinks to the ids the reply did not contain; every returned
                    // trader is still synced, and the caller's list is changed in place.
                    if (thirdList != null && thirdList.Count > 0)
                    {
                        if (thirdList.Contains(data["id"]?.ToString()))
                        {
                            thirdList.Remove(data["id"]?.ToString());
                        }
                    }
                    // The id goes into ExternalCodeList before any other check, so every returned
                    // trader counts as present for the disabling pass.
                    EntityObject Customer = CustomerFac.FindFirst(" ExternalCode={0} ", data["id"]?.ToString());
                    ExternalCodeList.Add(data["id"]?.ToString());
                    if (Customer == null)
                    {
                        Customer = CustomerFac.CreateObject();
                        Customer.SetProperty("ExternalCode", data["id"]?.ToString());
                    }
                    Customer.SetProperty("Number", data["traderCode"]?.ToString());
                    Customer.SetProperty("Name", data["traderName"]?.ToString());
                    Customer.SetProperty("OrganizationID", OrgInfo.PrimaryKeyValue);
                    // certificateNo is stored in PersonID for every trader and, depending on
                    // certificateType, also in CreditCode or LicenseNum.
                    Customer.SetProperty("PersonID", data["certificateNo"]?.ToString());
                    Customer.SetProperty("TAXName", data["buyerName"]?.ToString());
                    Customer.SetProperty("TaxNumber", data["taxpayerId"]?.ToString());
                    Customer.SetProperty("Faren", data["corporation"]?.ToString());
                    Customer.SetProperty("CompType", data["companyTypeName"]?.ToString());
                    Customer.SetProperty("LOGO", data["industryName"]?.ToString());
                    Customer.SetProperty("Address", data["address"]?.ToString());
                    Customer.SetProperty("TaxBankName", data["buyerBank"]?.ToString());
                    Customer.SetProperty("RegBankAccount", data["buyerAccount"]?.ToString());
                    Customer.SetProperty("TaxPhone", data["buyerPhone"]?.ToString());
                    Customer.SetProperty("RegAddress", data["buyerAddress"]?.ToString());
                    Customer.SetProperty("Mobile", data["recipientPhone"]?.ToString());
                    Customer.SetProperty("Email", data["recipientMailbox"]?.ToString());
                    Customer.SetProperty("CommunicatePerson", data["contractName"]?.ToString());
                    Customer.SetProperty("LinkerPhone", data["contractPhone"]?.ToString());
                    // taxpayerStatus 1 sets TaxPayerTypeID 1 with TaxType 2 for billType 2 or 4
                    // and TaxType 1 for billType 3; status 2 sets TaxPayerTypeID 2 with TaxType 2
                    // for billType 2, 3 or 4. Other combinations keep the old values, e.g. status
                    // 1 with billType 1 changes only TaxPayerTypeID.
                    if (data["taxpayerStatus"]?.ToString() == "1")
                    {
                        Customer.SetProperty("TaxPayerTypeID", "1");
                        if (data["billType"]?.ToString() == "2" || data["billType"]?.ToString() == "4")
                        {
                            Customer.SetProperty("TaxType", "2");
                        }
                        else if (data["billType"]?.ToString() == "3")
                        {
                            Customer.SetProperty("TaxType", "1");
                        }
                    }
                    else if (data["taxpayerStatus"]?.ToString() == "2")
                    {
                        Customer.SetProperty("TaxPayerTypeID", "2");
                        if (data["billType"]?.ToString() == "2" || data["billType"]?.ToString() == "3" || data["billType"]?.ToString() == "4")
                        {
                            Customer.SetProperty("TaxType", "2");
                        }
                    }
                    // certificateType is matched against Number in entity 1027, not against Name.
                    EntityObjectList CertificateType = EntityObjectFactory.GetInstance(this.Context, 1027).Find(" Number={0} ", data["certificateType"]?.ToString());
                    if (CertificateType != null && CertificateType.Count > 0)
                    {
                        Customer.SetProperty("CertificateTypeID", CertificateType[0].PrimaryKeyValue);
                    }
                    if (!string.IsNullOrEmpty(data["certificateNo"]?.ToString()))
                    {
                        // Only codes 005 and 006 copy the certificate number; any other code
                        // leaves both fields unchanged.
                        if (data["certificateType"]?.ToString() == "005")
                        {
                            Customer.SetProperty("CreditCode", data["certificateNo"]?.ToString());
                        }
                        else if (data["certificateType"]?.ToString() == "006")
                        {
                            Customer.SetProperty("LicenseNum", data["certificateNo"]?.ToString());
                        }
                    }   
                    // Category 1 and 2 map to named customer types; an empty or other category, or
                    // a name that is not found, falls back to CustomerTypeID 4.
                    if (!string.IsNullOrEmpty(data["category"]?.ToString()))
                    {
                        EntityObjectList CustomerType = null;
                        if (data["category"]?.ToString() == "1")
                        {
                            CustomerType = EntityObjectFactory.GetInstance(this.Context, 290).Find(" Name={0} ", "个人租户");
                        }
                        else if (data["category"]?.ToString() == "2")
                        {
                            CustomerType = EntityObjectFactory.GetInstance(this.Context, 290).Find(" Name={0} ", "单位租户");
                        }
                        if (CustomerType != null && CustomerType.Count > 0)
                        {
                            Customer.SetProperty("CustomerTypeID", CustomerType[0].PrimaryKeyValue);
                        }
                        else
                        {
                            Customer.SetProperty("CustomerTypeID", 4);
                        }
                    }
                    else
                    {
                        Customer.SetProperty("CustomerTypeID", 4);
                    }
                    // A bank account is written only when both the account number and the holder
                    // name are present; the pair of account number and customer key identifies an
                    // existing record.
                    if (!string.IsNullOrEmpty(data["bankAccount"]?.ToString()))
                    {
                        if (!string.IsNullOrEmpty(data["accountName"]?.ToString()))
                        {
                            EntityObject BankAccount = BankAccountFac.FindFirst(" BankAccount={0} AND CustomerID={1} ", data["bankAccount"]?.ToString(), Customer.PrimaryKeyValue);
                            if (BankAccount != null)
                            {
                                BankAccount.SetProperty("BankAccountName", data["accountName"]?.ToString());
                            }
                            else
                            {
                                BankAccount = BankAccountFac.CreateObject();
                                BankAccount.SetProperty("CustomerID", Customer.PrimaryKeyValue);
                                BankAccount.SetProperty("BankAccountName", data["accountName"]?.ToString());
                                BankAccount.SetProperty("BankAccount", data["bankAccount"]?.ToString());
                            }
                            // The bank is chosen by accountBank name first, then the entity-703
                            // row with Number 00, and last the first entity-703 row that is not
                            // forbidden.
                            EntityObject Bank = EntityObjectFactory.GetInstance(this.Context, 703).FindFirst(" Name={0} ", data["accountBank"]?.ToString());
                            if (Bank != null)
                            {
                                BankAccount.SetProperty("BankID", Bank.PrimaryKeyValue);
                            }
                            else
                            {
                                Bank = EntityObjectFactory.GetInstance(this.Context, 703).FindFirst(" Number={0} ", "00");
                                if (Bank != null)
                                {
                                    BankAccount.SetProperty("BankID", Bank.PrimaryKeyValue);
                                }
                                else
                                {
                                    BankAccount.SetProperty("BankID", EntityObjectFactory.GetInstance(this.Context, 703).FindFirst(" Forbidden={0} ", false).PrimaryKeyValue);
                                }
                            }
                        }
                    }
                    // Saves after every 31 customers; no success count is kept here, so the result
                    // carries no figures.
                    index++;
                    if (index > 30)
                    {
                        this.Context.SaveChanges();
                        index = 0;
                    }
                }
                // The ids left in thirdList are those the reply did not contain, and their local
                // customers are disabled.
                if (thirdList != null && thirdList.Count > 0)
                {
                    foreach (string CustomerExternalCode in thirdList)
                    {
                        if (!string.IsNullOrEmpty(CustomerExternalCode))
                        {
                            EntityObject Customer = CustomerFac.FindFirst(" ExternalCode={0} ", CustomerExternalCode);
                            if (Customer != null)
                            {
                                Customer.SetProperty("Forbidden", true);
                            }
                        }
                    }
                }
                // Only a full sync without thirdList disables every customer absent from the
                // reply.
                if (isAllCustomer)
                {
                    Forbidden(ExternalCodeList, 228);
                }
                // The remaining batch is saved after Forbidden, which has already called
                // SaveChanges itself.
                if (index > 0)
                {
                    this.Context.SaveChanges();
                }
                // Returned whenever no exception occurred, since no per-customer failures are
                // tracked.
                return "同步完成";
            }
            catch (Exception ex)
            {
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("同步SynCustomer数据异常:{0}", ex.Message));
                return "同步异常";
            }
        }

        #endregion

        #region 同步租户房屋关系
        /// <summary>
        /// 同步房屋租客关系
        /// </summary>
        /// <returns></returns>
        public string SynHouseCustomer(List<string> thirdList = null)
        {
            if (_GALTEREXBasicModel == null)
            {
                return "请检查配置文件是否存在";
            }
            string Url = _GALTEREXBasicModel.Url + "szy-data/contract-info/get-list";
            try
            {
                string MigrateType = "";
                int SuccessNum = 0, ErrorNum = 0;
                EntityObjectList OrgList = EntityObjectFactory.GetInstance(this.Context, 392).Find(" ExternalCode!=''");
                // Entity 292 holds one record per pair of room and customer, found by HouseID and
                // CustomerID together.
                EntityObjectFactory CHFac = EntityObjectFactory.GetInstance(this.Context, 292);
                GlobalCache.AddDirtyEntity(CHFac.EntityMap, this.Context);
                this.Context.ForbidGlobalCache = true;
                if (OrgList == null || OrgList.Count == 0)
                {
                    return "未获取到需要迁入房间的组件机构";
                }
                // Contracts are requested per organization, each with its own signed projectId
                // query.
                foreach (EntityObject OrgInfo in OrgList)
                {
                    List<string> Paramelist = new List<string>();
                    Paramelist.Add("projectId=" + OrgInfo.GetProperty("ExternalCode"));
                    WebHeaderCollection Headers = getHeader(Paramelist);
                    string res = HttpRequest(Url + "?" + string.Join("&", Paramelist), Headers);
                    JObject JsonResult = JsonConvert.DeserializeObject<JObject>(res);
                    if (JsonResult == null || string.IsNullOrEmpty(JsonResult["code"]?.ToString()) ||
                         JsonResult["code"]?.ToString() != "0" || string.IsNullOrEmpty(JsonResult["data"]?.ToString()))
                    {
                        LogHelper.Write("GALTEREXBasicDataLog", string.Format("返回数据异常:{0}", res));
                        continue;
                    }
                    JArray ContractArray = JsonConvert.DeserializeObject<JArray>(JsonResult["data"]?.ToString());
                    int index = 0;
                    foreach (JObject data in ContractArray)
                    {
                        // Contracts without a trader or without assets are skipped without being
                        // counted as failures.
                        if (!string.IsNullOrEmpty(data["traderId"]?.ToString()))
                        {
                            if (!string.IsNullOrEmpty(data["contractAssets"]?.ToString()))
                            {
                                // A missing customer counts one failure for the whole contract,
                                // whatever the number of its assets.
                                EntityObject Customer = EntityObjectFactory.GetInstance(this.Context, 228).FindFirst(" ExternalCode={0} ", data["traderId"]?.ToString());
                                if (Customer == null)
                                {
                                    ErrorNum++;
                                    continue;
                                }
                                // contractAssets is a comma-separated list of room ids, e.g. H1,H2
                                // links the trader to two rooms; spaces around commas are kept, so
                                // a piece like " H2" would not match any ExternalCode.
                                string[] contradctAssets = data["contractAssets"]?.ToString().Split(',');
                                foreach (string House in contradctAssets)
                                {
                                    // Each missing room adds one failure and the remaining assets
                                    // are still processed.
                                    EntityObject House1 = EntityObjectFactory.GetInstance(this.Context, 244).FindFirst(" ExternalCode={0} ", House);
                                    if (House1 == null)
                                    {
                                        ErrorNum++;
                                        continue;
                                    }
                                    if (thirdList != null && thirdList.Count > 0)
                                    {
                                        // The filter key is traderId joined to the room id with no
                                        // separator, e.g. trader T7 and room H3 give T7H3;
                                        // unlisted pairs are skipped without counting and
                                        // thirdList is not changed.
                                        if (!thirdList.Contains(data["traderId"]?.ToString() + House))
                                        {
                                            continue;
                                        }
                                    }
                                    // A pair counts as moving in unless auditStatusCode is 2 and
                                    // effectDate, parsed as yyyy-MM-dd, is today or earlier; e.g.
                                    // status 2 with a past effectDate gives 迁出, while the same
                                    // status with a future date keeps 迁入.
                                    MigrateType = "迁入";
                                    if (data["auditStatusCode"]?.ToString() == "2")
                                    {
                                        if (!string.IsNullOrEmpty(data["effectDate"]?.ToString()))
                                        {
                                            if (DateTime.ParseExact(data["effectDate"]?.ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture) <= DateTime.Now)
                                            {
                                                MigrateType = "迁出";
                                            }
                                        }
                                    }
                                    // The migrate type record is found by its name; if it is
                                    // missing, reading its key below throws and ends the run in
                                    // the catch block.
                                    EntityObject MigrateType1 = EntityObjectFactory.GetInstance(this.Context, 295).FindFirst(" Name={0}", MigrateType);
                                    EntityObject CustomerHouse = CHFac.FindFirst(" HouseID={0} AND CustomerID={1} ", House1.PrimaryKeyValue, Customer.PrimaryKeyValue);
                                    if (CustomerHouse == null)
                                    {
                                        CustomerHouse = CHFac.CreateObject();
                                        CustomerHouse.SetProperty("CustomerID", Customer.PrimaryKeyValue);
                                        CustomerHouse.SetProperty("HouseID", House1.PrimaryKeyValue);
                                    }
                                    // Both branches set Date from actualBeginDate, and only moving
                                    // out also sets MoveOutDate from effectDate. A missing or
                                    // differently formatted date throws in ParseExact and ends the
                                    // whole run, with earlier batches already saved.
                                    if (MigrateType == "迁入")
                                    {
                                        CustomerHouse.SetProperty("Date", DateTime.ParseExact(data["actualBeginDate"]?.ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture));
                                    }
                                    else
                                    {
                                        CustomerHouse.SetProperty("Date", DateTime.ParseExact(data["actualBeginDate"]?.ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture));
                                        CustomerHouse.SetProperty("MoveOutDate", DateTime.ParseExact(data["effectDate"]?.ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture));
                                    }
                                    // MoveInTypeID is set to 2 for every synced pair.
                                    CustomerHouse.SetProperty("MoveInTypeID", 2);
                                    CustomerHouse.SetProperty("CustomerMigrateTypeID", MigrateType1.PrimaryKeyValue);
                                    // Also updates the entity-796 record for the room; the int
                                    // casts need both keys to be boxed int values or they throw.
                                    SynHouseCustomer((int)House1.PrimaryKeyValue, (int)Customer.PrimaryKeyValue, MigrateType);
                                    index++;
                                    if (index > 30)
                                    {
                                        SuccessNum += index;
                                        this.Context.SaveChanges();
                                        index = 0;
                                    }
                                }
                            }
                        }
                    }
                    if (index > 0)
                    {
                        SuccessNum += index;
                        this.Context.SaveChanges();
                    }
                }
                // Counts are always reported; ErrorNum includes both missing customers and missing
                // rooms.
                return string.Format("同步完成：成功{0}条，失败{1}条", SuccessNum, ErrorNum);
            }
            catch (Exception ex)
            {
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("同步SynHouseCustomer数据异常:{0}", ex.Message));
                return "同步异常";
            }
        }
        #endregion

        #region 同步楼层  
        /// <summary>
        /// 获取楼层信息
        /// </summary>
        /// <param name="CommuntiyId"></param>
        public int SynFloor(string buildingId, int OrgId, int CommuntiyId, List<string> ExternalCodeList)
        {
            // Returns the number of floors saved, and 0 for missing configuration or a bad reply,
            // which the caller cannot tell apart from a building with no floors.
            int SuccessNum = 0;
            if (_GALTEREXBasicModel == null)
            {
                return SuccessNum;
            }
            string Url = _GALTEREXBasicModel.Url + "szy-data/floor-info/get-list";
            List<string> Paramelist = new List<string>();
            // The building id is signed by getHeader and sent as the query string.
            Paramelist.Add("buildingId=" + buildingId);
            this.Context.ForbidGlobalCache = true;
            // Floors are stored in entity 240, the same factory that SynBuild disables from and
            // SynHouse reads as a room's parent.
            EntityObjectFactory FloorFactory = EntityObjectFactory.GetInstance(this.Context, 240);
            WebHeaderCollection Headers = getHeader(Paramelist);
            string res = HttpRequest(Url + "?" + string.Join("&", Paramelist), Headers);
            // There is no try block here, so parse and save exceptions reach SynBuild's catch and
            // end the whole building sync.
            JObject JsonResult = JsonConvert.DeserializeObject<JObject>(res);
            if (JsonResult == null || string.IsNullOrEmpty(JsonResult["code"]?.ToString()) ||
                   JsonResult["code"]?.ToString() != "0" || string.IsNullOrEmpty(JsonResult["data"]?.ToString()))
            {
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("返回数据异常:{0}", res));
                return 0;
            }
            JArray FloorArray = JsonConvert.DeserializeObject<JArray>(JsonResult["data"]?.ToString());
            int index = 0;
            foreach (JObject data in FloorArray)
            {
                EntityObject Floor = FloorFactory.FindFirst(" ExternalCode={0} ", data["id"]?.ToString());
                // Each floor id is added to the caller's list before the record is written, so
                // SynBuild's Forbidden pass keeps it enabled.
                ExternalCodeList.Add(data["id"]?.ToString());
                if (Floor == null)
                {
                    Floor = FloorFactory.CreateObject();
                    Floor.SetProperty("ExternalCode", data["id"]?.ToString());
                }

                // CommunityId and OrganizationID come from the caller, not from the floor data.
                Floor.SetProperty("CommunityId", CommuntiyId);
                Floor.SetProperty("Forbidden", false);
                Floor.SetProperty("Number", data["floorCode"]?.ToString());
                Floor.SetProperty("Name", data["floorName"]?.ToString());
                Floor.SetProperty("OrganizationID", OrgId);
                Floor.SetProperty("BuildArea", data["areaBuilding"]?.ToString());
                Floor.SetProperty("UseArea", data["areaInside"]?.ToString());
                // Saves every 31 floors and adds each saved batch to the returned count.
                index++;
                if (index > 30)
                {
                    SuccessNum += index;
                    this.Context.SaveChanges();
                    index = 0;
                }
            }
            if (index > 0)
            {
                SuccessNum += index;
                this.Context.SaveChanges();
            }
            GlobalCache.AddDirtyEntity(FloorFactory.EntityMap, this.Context);
            return SuccessNum;
        }

        #endregion

        /// <summary>
        /// 将已删除全部Third Code
        /// </summary>
        /// <param name="ExternalCodeList"></param>
        public void Forbidden(List<string> ExternalCodeList, int EntityID)
        {
            // A null or empty list returns at once, so a sync that collected nothing never
            // disables every row.
            if (ExternalCodeList != null && ExternalCodeList.Count > 0)
            {
                EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, EntityID);
                GlobalCache.AddDirtyEntity(factory.EntityMap, this.Context);
                // Only rows with a non-empty ExternalCode are candidates, so rows without one are
                // never touched.
                EntityObjectList ExterList = factory.Find(" ExternalCode!='' ");
                foreach (EntityObject data in ExterList)
                {
                    // Contains<object> compares each stored ExternalCode with the list through
                    // Equals, so string values must match exactly; e.g. a list holding A1 and B2
                    // with stored rows A1, B2 and C3 disables only C3. Rows already disabled are
                    // not enabled again here.
                    if (!ExternalCodeList.Contains<object>(data.GetProperty("ExternalCode")))
                    {
                        if (data != null)
                        {
                            data.SetProperty("Forbidden", true);
                        }
                    }
                }
                this.Context.SaveChanges();
            }
        }

        /// <summary>
        /// Keeps one entity-796 record per room: moving in points it at the customer, and moving
        /// out clears LesseeID and deletes it. Because the record is found by HouseID alone, the
        /// last contract processed for a room decides its lessee.
        /// </summary>
        private void SynHouseCustomer(int HouseID, int Customer, string MigrateType)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 796);
            EntityObject RoomCustomerData = factory.FindFirst(" HouseID={0}", HouseID);
            if (RoomCustomerData == null) { RoomCustomerData = factory.CreateObject(); };
            if (MigrateType == "迁入")
            {
                RoomCustomerData.SetProperty("HouseID", HouseID);
                RoomCustomerData.SetProperty("LesseeID", Customer);
            }
            else
            {
                // Delete runs on the found record or on the one just created alike.
                RoomCustomerData.SetProperty("LesseeID", 0);
                RoomCustomerData.Delete();
            }
        }


        #region 公共


        /// <summary>
        /// 获取请求头参数
        /// </summary>
        /// <param name="ParameList"></param>
        /// <returns></returns>
        public WebHeaderCollection getHeader(List<string> ParameList)
        {
            // Loads the configuration when the static model is still null, so signing works even
            // when the constructor could not read it.
            if (_GALTEREXBasicModel == null)
            {
                _GALTEREXBasicModel = GetGALTEREXBasicModel();
            }
            // A local timestamp to the second, sent as the timestamp header and included in the
            // signature, so both carry the same value.
            string Time = DateTime.Now.ToString("yyyyMMddHHmmss");
            List<string> NewList = new List<string>();
            // The parameters are copied into a new list, so the caller's list keeps only its own
            // entries and can still be used to build the query string.
            NewList.AddRange(ParameList);
            NewList.Add("appKey" + _GALTEREXBasicModel.appKey);
            NewList.Add("timestamp" + Time);
            // Sorting uses the default culture-aware string comparer and runs before appSecret is
            // added, so the secret is always last.
            NewList.Sort();
            NewList.Add("appSecret" + _GALTEREXBasicModel.appSecret);
            // With projectId=P1, key K, secret S and time T, the list sorts to appKeyK,
            // projectId=P1, timestampT and then appSecretS; joined and stripped of '=' this gives
            // appKeyKprojectIdP1timestampTappSecretS, whose MD5 is sent as sign. Every '=' is
            // removed, including any inside values.
            string Keysecret = MD5Str(string.Join("", NewList).Replace("=", ""));

            // The headers carry appKey, timestamp and the signature; the secret itself is not
            // sent.
            return new WebHeaderCollection()
            {
                { "appKey",_GALTEREXBasicModel.appKey},
                { "timestamp",Time},
                { "sign",Keysecret},
            };
        }

        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <returns></returns>
        private GALTEREXBasicModel GetGALTEREXBasicModel()
        {
            GALTEREXBasicModel model = new GALTEREXBasicModel();
            // The file name is fixed and the file is read from the application's base directory.
            string FilePath = AppDomain.CurrentDomain.BaseDirectory + "GALTEREXBasicConfig.xml";
            if (!File.Exists(FilePath))
            {
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("获取配置文件不存在:{0}", FilePath));
                // Callers treat null as missing configuration and report it.
                return null;
            }
            var xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(FilePath);

            // Only the first element of each tag is used.
            var nodeList = xmlDoc.GetElementsByTagName("Url");
            if (nodeList != null)
            {
                // Appends a trailing slash when it is missing, so a Url text ending in api becomes
                // api/ and the relative paths in the Syn methods join correctly.
                model.Url = nodeList[0].InnerText.EndsWith("/") ? nodeList[0].InnerText : nodeList[0].InnerText + "/";
            }
            nodeList = xmlDoc.GetElementsByTagName("appKey");
            if (nodeList != null)
            {
                model.appKey = nodeList[0].InnerText;
            }
            nodeList = xmlDoc.GetElementsByTagName("appSecret");
            if (nodeList != null)
            {
                model.appSecret = nodeList[0].InnerText;
            }
            return model;
        }

        /// <summary>
        /// Http请求协议验证
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPoicyErrors"></param>
        /// <returns></returns>
        private bool ValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPoicyErrors)
        {
            // Accepts the server certificate only when no SSL policy errors are reported.
            return sslPoicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Http请求
        /// </summary>
        /// <param name="url">接口URL</param>
        /// <param name="Headers">接口请求头</param>
        /// <returns></returns>
        private string HttpRequest(string url, WebHeaderCollection Headers)
        {
            try
            {
                //这里设置了协议验证
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidationCallback);
                // Both settings are process-wide on ServicePointManager, so they also apply to
                // every other request the process makes after this call.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                // The full URL with its query is logged before sending.
                LogHelper.Write("GALTEREXBasicDataLog", string.Format("请求:{0}", url));
                System.Net.HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.ContentType = "application/x-www-form-urlencoded";
                req.Method = "GET";
                // The signed headers are merged into the request headers.
                if (Headers != null) { req.Headers.Add(Headers); }

                try
                {
                    // The reply is read as UTF-8, logged in full and returned as text for the
                    // caller to parse.
                    StreamReader sr = new StreamReader(req.GetResponse().GetResponseStream(), Encoding.UTF8);
                    string res = sr.ReadToEnd();
                    LogHelper.Write("GALTEREXBasicDataLog", string.Format("返回数据:{0}", res));
                    return res;
                }
                catch (WebException ex)
                {
                    //获取服务器返回的错误信息

                    using (WebResponse wr = ex.Response)
                    {
                        // An error status raises WebException; its body is read here and returned
                        // like a normal reply, so callers judge it by its code field.
                        StreamReader sr = new StreamReader(((HttpWebResponse)wr).GetResponseStream(), Encoding.UTF8);
                        return sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Headers = null;
                // Any other failure returns the exception text, which callers then fail to parse
                // as JSON and handle in their own catch block.
                return ex.Message;
            }
        }

        private string MD5Str(string str)
        {
            // Hashes the UTF-8 bytes of the input; each byte becomes two uppercase hex digits, so
            // the 16-byte hash turns into a 32-character string.
            StringBuilder result = new StringBuilder();

            var tsd = System.Security.Cryptography.MD5.Create();
            var byteResult = tsd.ComputeHash(Encoding.UTF8.GetBytes(str));
            for (var i = 0; i < byteResult.Length; i++)
            {
                result.Append(byteResult[i].ToString("X2"));
            }
            return result.ToString();
        }
        #endregion


        private static Hashtable _htLockTimer = new Hashtable();
        private static DataSet _ds = null;
        private static EncryptTripleDes _encry = new EncryptTripleDes();
        /// <summary>
        /// Static, so one configuration is shared by every instance in the process; null means the
        /// XML file was missing at the last attempt to read it.
        /// </summary>
        private static GALTEREXBasicModel _GALTEREXBasicModel = null;
    }
}
