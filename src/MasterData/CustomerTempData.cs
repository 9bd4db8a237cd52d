/*
 * Pulls customer master records from an external ESB service over a date window, stages them as
 * temporary customer and customer-move rows, and promotes those rows into the customer,
 * customer-move and house-address entities. TransData takes the window from the newest staged
 * row's EndDate through HttpUtil, calls GetData for page 1 and then for pages 2 to TOTALPAGES, and
 * saves the shared Context after each successful page. GetData builds the request, renames keys in
 * the response JSON, creates one staging row per house entry, and passes rows with status 1 or 2
 * to SyncCheck in batches of 50. CheckData promotes staging rows picked by id and commits every 50
 * rows. All methods share Context, so each SaveChanges, Clear or RejectChanges acts on whatever
 * earlier steps left pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Jallevex;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Framework;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.MasterData
{
    /// <summary>
    /// 客户
    /// </summary>
    public class CustomerTempData : RuntimeBusiLogic
    {
        /// <summary>
        /// Entity type keys passed to EntityObjectFactory.GetInstance. Each one selects the entity
        /// that a factory reads and creates.
        /// </summary>
        private const int MasterDataCustomerTempEntity = 2275654;
        private const int MasterDataCustomerMoveTempEntity = 2275657;
        private const int OrganizationEntity = 392;
        private const int HouseEntity = 244;
        private const int CustomerEntity = 228;
        private const int HouseCustomerAddressEntity = 796;
        private const int SexEntity = 197;
        private const int CustomerMoveEntity = 292;
        private const int CustomerTypeEntity = 290;
        private const int CheckEntity = 419;

        /// <summary>
        /// 获取数据并插入临时表
        /// </summary>
        /// <returns></returns>
        public string TransData()
        {
            try
            {
                //查询最后一条数据
                EntityObjectFactory EOFtmp = EntityObjectFactory.GetInstance(Context, MasterDataCustomerTempEntity);
                // Reads a single row, the staged customer with the latest EndDate. That EndDate
                // marks where the previous run stopped and becomes the base for this run's window.
                FetchSpecification fetch = new FetchSpecification(EOFtmp.EntityMap);
                fetch.FetchLimit = 1;
                fetch.AddSortProperty("EndDate",SortDirection.Descending);
                EntityObjectList eolTemp = EOFtmp.Find(fetch);
                EntityObject eoTemp = null;
                if (eolTemp != null && eolTemp.Count > 0)
                {
                    // The list holds at most one row because FetchLimit is 1, so this in-memory
                    // sort leaves eoTemp as that row.
                    eolTemp.Sort("EndDate", SortDirection.Descending);
                    eoTemp = eolTemp[0];
                }

                // eoTemp stays null when nothing has been staged yet, and it is passed to
                // HttpUtil.GetBeginDate in that state. The end date is derived from the begin
                // date, so both bound the same window for every page.
                string beginDate = HttpUtil.GetBeginDate(eoTemp);
                string endDate = HttpUtil.GetEndDate(beginDate);

                // Page 1 both stages data and returns the paging totals (TOTALPAGES, TOTALNUMBER)
                // that drive the rest of this method.
                MasterDataModel.ESBRequest entity = GetData(1, beginDate, endDate);
                // RESULT is upper-cased before the comparison, so "s" and "S" both count as
                // success. Any other value, or a missing ESB or RESULT, takes the failure branch.
                if (entity.ESB != null && entity.ESB.RESULT != null && entity.ESB.RESULT.ToUpper() == "S")
                {
                    // Commits the staging rows and synced customers that GetData left pending for
                    // page 1, before any later page can call RejectChanges on the shared Context.
                    Context.SaveChanges();
                    int total = 0;
                    if (entity.ESB.DATA != null && entity.ESB.DATA.SPLITPAGE != null)
                    {
                        //总页数
                        Int32.TryParse(entity.ESB.DATA.SPLITPAGE.TOTALPAGES, out total);
                        if (total > 1)
                        {
                            string pageError = string.Empty;
                            // Starts at page 2 because page 1 was fetched above. For example,
                            // TOTALPAGES "3" requests pages 2 and 3.
                            for (int i = 2; i <= total; i++)
                            {
                                MasterDataModel.ESBRequest pageResult = GetData(i, beginDate, endDate);
                                if (pageResult.ESB == null || pageResult.ESB.RESULT == null || pageResult.ESB.RESULT.ToUpper() != "S")
                                {
                                    // Drops only what this failed page left pending, because
                                    // earlier pages were already saved. The loop still continues,
                                    // so pages after a failure are still fetched, and the errors
                                    // are collected as "第N页:desc;" entries.
                                    Context.RejectChanges();
                                    pageError += string.Format("第{0}页:{1};", i, pageResult.ESB == null ? "" : pageResult.ESB.DESC);
                                    continue;
                                }
                                Context.SaveChanges();
                                // Clearing after each save keeps the Context from holding objects
                                // from every page at once.
                                Context.Clear();
                            }
                            // A failure on any page returns here, before EndDate is advanced.
                            // Pages that did succeed stay committed.
                            if (!string.IsNullOrEmpty(pageError))
                                return string.Format("获取数据失败:{0}", pageError);
                        }
                        int number;
                        // When the window held no records, the newest staged row's EndDate moves
                        // forward to this window's end so the next run starts later. The move
                        // happens only if that end is not in the future. Convert.ToString
                        // tolerates a TOTALNUMBER that is not a string.
                        if (Int32.TryParse(Convert.ToString(entity.ESB.DATA.SPLITPAGE.TOTALNUMBER), out number) && number == 0
                            && eoTemp != null && Convert.ToDateTime(endDate) <= DateTime.Now)
                        {
                            eoTemp.SetProperty("EndDate", endDate);
                            Context.SaveChanges();
                        }
                        // The reported cut-off is endDate when it is earlier than now, and the
                        // current time otherwise. The extra suffix appears only when endDate is
                        // earlier than now, which signals that a later call can fetch the next
                        // window.
                        string message = string.Format("成功查询到{0}条数据，查询截止时间为{1}{2}", entity.ESB.DATA.SPLITPAGE.TOTALNUMBER,
                            (Convert.ToDateTime(endDate) < DateTime.Now ? endDate : DateTime.Now.ToString("yyy-MM-dd HH:mm:ss")),
                            (Convert.ToDateTime(endDate) < DateTime.Now ? ",查询截止时间小于当前时间，可继续获取数据" : string.Empty));
                        LogHelper.Write("MasterData_Log", "customer", message);
                        return message;
                    }
                    //更新最后更新时间
                    if (eoTemp != null && Convert.ToDateTime(endDate) <= DateTime.Now)
                    {
                        eoTemp.SetProperty("EndDate", endDate);
                        Context.SaveChanges();
                    }
                    return string.Format("成功查询到0条数据");
                }
                else
                {
                    // A non-success result returns the service's DESC text instead of throwing.
                    return string.Format("获取数据失败:{0}", entity.ESB.DESC);
                }
            }
            catch (Exception ex)
            {
                // Any exception is rethrown as a plain Exception whose message joins the original
                // message and stack trace. The original exception type is not kept.
                throw new Exception(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="currentPage"></param>
        /// <param name="begin"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public MasterDataModel.ESBRequest GetData(int currentPage, string begin, string end)
        {
            // Replaced by the deserialized response in the try block below. The catch block makes
            // sure callers still get an object with ESB set.
            MasterDataModel.ESBRequest result = new MasterDataModel.ESBRequest();
            EntityObjectFactory EOFCustomerTemp = EntityObjectFactory.GetInstance(Context, MasterDataCustomerTempEntity);
            EntityObjectFactory EOFCustomerMoveTemp = EntityObjectFactory.GetInstance(Context, MasterDataCustomerMoveTempEntity);
            EntityObjectFactory EOFBuild = EntityObjectFactory.GetInstance(Context, OrganizationEntity);
            EntityObjectFactory EOFHouse = EntityObjectFactory.GetInstance(Context, HouseEntity);

            //根据接口规范拼写入参
            MasterDataModel.ESBRequest Data = new MasterDataModel.ESBRequest();

            // Builds the request body. DATAINFO holds one LASTMODIFYRECORDTIME entry of the form
            // "begin~end", which filters records by last-modified time.
            Data.ESB = new MasterDataModel.DATARequest();
            Data.ESB.DATA = new MasterDataModel.DATAINFOSRequest();
            List<MasterDataModel.LASTMODIFYRECORDTIMERequest> LASTMODIFYRECORDTIMERequests = new List<MasterDataModel.LASTMODIFYRECORDTIMERequest>();
            LASTMODIFYRECORDTIMERequests.Add(new MasterDataModel.LASTMODIFYRECORDTIMERequest { LASTMODIFYRECORDTIME = string.Format("{0}~{1}", begin, end) });

            Data.ESB.DATA.DATAINFOS = new MasterDataModel.DATAINFORequest();
            Data.ESB.DATA.DATAINFOS.DATAINFO = LASTMODIFYRECORDTIMERequests;
            Data.ESB.DATA.DATAINFOS.PUUID = end;//取end，因为本地防止查出的数据，自动会给增加1s，此时end会大于真正的endtime 

            Data.ESB.DATA.SPLITPAGE = new MasterDataModel.SPLITPAGERequest();
            // Page size comes from Common.pageSize. CURRENTPAGE is sent as a string.
            Data.ESB.DATA.SPLITPAGE.COUNTPERPAGE = Common.pageSize;
            Data.ESB.DATA.SPLITPAGE.CURRENTPAGE = currentPage.ToString();
            //request
            try
            {
                // Every "DATAINFO" in the response becomes "Customer_DATAINFO". That also turns
                // "DATAINFOS" into "Customer_DATAINFOS", which the second Replace turns back. For
                // example, {"DATAINFOS":{"DATAINFO":[...]}} becomes
                // {"DATAINFOS":{"Customer_DATAINFO":[...]}}, matching the model's property names.
                result = JsonConvert.DeserializeObject<MasterDataModel.ESBRequest>(HttpUtil.Invoke("customer", JsonConvert.SerializeObject(Data)).Replace("DATAINFO", "Customer_DATAINFO").Replace("Customer_DATAINFOS", "DATAINFOS"));
                if (result.ESB != null)
                {
                    if (result.ESB.RESULT.ToUpper() == "S")
                    {
                        if (result.ESB.DATA != null && result.ESB.DATA.DATAINFOS.Customer_DATAINFO != null)
                        {
                            // These locals are declared outside the loops and reassigned for each
                            // house entry. A staging row therefore always uses the organization
                            // lookup made for its own entry.
                            EntityObject eoBuild = null;
                            string externalOrganizationCode = string.Empty;
                            // These build comma-separated lists of external codes that had no
                            // local match. They are logged once after all items are processed, and
                            // a code can appear more than once.
                            string externalOrganizationCodes = string.Empty;

                            string externalHouseCode = string.Empty;
                            string externalHouseCodes = string.Empty;

                            // index counts staging rows created since the last flush. errorMsg
                            // collects SyncCheck's messages across batches.
                            int index = 0;
                            string errorMsg = string.Empty;

                            // Buffer of staging rows with status 1 or 2 that have not yet been
                            // passed to SyncCheck.
                            List<EntityObject> eolTemp = new List<EntityObject>();
                            foreach (var item in result.ESB.DATA.DATAINFOS.Customer_DATAINFO)
                            {
                                // Items without MULTICODE values create no staging row at all.
                                if (item.MULTICODE != null && item.MULTICODE.VALUELIST != null && item.MULTICODE.VALUELIST.Count > 0)
                                {
                                    //获取组织机构ObjectID
                                    foreach (var HouseCustomer in item.MULTICODE.VALUELIST)
                                    {
                                        externalOrganizationCode = string.IsNullOrEmpty(HouseCustomer.DESC2) ? "" : HouseCustomer.DESC2;
                                        // No match leaves OrganizationID as 0 on the staging rows.
                                        // SyncCheck and CheckData look the organization up again
                                        // from MasterParentCode.
                                        eoBuild = EOFBuild.FindFirst("ExternalCode={0}", externalOrganizationCode);
                                        if (eoBuild == null)
                                        {
                                            externalOrganizationCodes += externalOrganizationCode + ",";
                                        }
                                        //获取房间ObjectID
                                        EntityObject eoHouse = EOFHouse.FindFirst("ExternalCode={0}", HouseCustomer.DESC8);
                                        if (eoHouse == null)
                                        {
                                            externalHouseCodes += HouseCustomer.DESC8 + ",";
                                        }

                                        //先保存客户
                                        EntityObject eoTemp = EOFCustomerTemp.CreateObject();
                                        eoTemp.SetProperty("PreparerID", Context.UserID);
                                        eoTemp.SetProperty("PreparerDate", Core.Toolkit.GetServerTime(Context));

                                        //处理客户信息
                                        //编码
                                        eoTemp.SetProperty("Name", item.DESC2);
                                        // Name and Number both take item.DESC2.
                                        eoTemp.SetProperty("Number", item.DESC2);

                                        // IsForbidden is never set to true in this method, so
                                        // every staging row gets Forbidden false, and GetStatus
                                        // always receives false.
                                        bool IsForbidden = false;

                                        eoTemp.SetProperty("MasterCode", item.CODE);
                                        eoTemp.SetProperty("MasterParentCode", externalOrganizationCode);
                                        eoTemp.SetProperty("OrganizationID", eoBuild == null ? (object)0 : eoBuild.PrimaryKeyValue);
                                        eoTemp.SetProperty("Forbidden", IsForbidden);
                                        eoTemp.SetProperty("BeginDate", begin);
                                        eoTemp.SetProperty("EndDate", end);
                                        // The raw item JSON is kept on the row, and the house
                                        // entry's JSON on the move row, so the source data stays
                                        // readable after mapping.
                                        eoTemp.SetProperty("ReturnData", JsonConvert.SerializeObject(item));

                                        //数据状态
                                        eoTemp.SetProperty("Status", HttpUtil.GetStatus(item.VERSION, IsForbidden));

                                        // Sex is stored as text here. SyncCheck and CheckData
                                        // match it against the Sex entity by Name, and set SexID
                                        // only when a match exists.
                                        eoTemp.SetProperty("Sex", HttpUtil.GetSex(item.DESC4));

                                        eoTemp.SetProperty("Mobile", item.DESC6);
                                        eoTemp.SetProperty("Phone", item.DESC7);
                                        eoTemp.SetProperty("PersonID", item.DESC9);
                                        eoTemp.SetProperty("JJLinkMan", item.DESC10);
                                        eoTemp.SetProperty("UrgentPhone", item.DESC11);
                                        //宿办（新增、修改、删除）
                                        if (HouseCustomer.DESC6 != "2"
                                            && !string.IsNullOrEmpty(HouseCustomer.DESC9)
                                            && !HouseCustomer.DESC9.Contains("CY"))
                                        {
                                            //自己维护入住迁出
                                            EntityObject eoMoveTemp = EOFCustomerMoveTemp.CreateObject();
                                            eoMoveTemp.SetProperty("Flag", HouseCustomer.DESC6);
                                            // CheckInDate is set only when DESC7 is non-empty.
                                            if (!string.IsNullOrEmpty(HouseCustomer.DESC7))
                                            {
                                                eoMoveTemp.SetProperty("CheckInDate", HouseCustomer.DESC7);
                                            }
                                            eoMoveTemp.SetProperty("Property", HouseCustomer.DESC9);
                                            eoMoveTemp.SetProperty("ReturnData", JsonConvert.SerializeObject(HouseCustomer));
                                            eoMoveTemp.SetProperty("OrganizationID", eoBuild == null ? (object)0 : eoBuild.PrimaryKeyValue);//组织机构(处理为0时)
                                            eoMoveTemp.SetProperty("HouseID", eoHouse == null ? (object)0 : eoHouse.PrimaryKeyValue);//房间
                                            eoMoveTemp.SetProperty("ExternalProjectID", externalOrganizationCode);
                                            eoMoveTemp.SetProperty("ExternalHouseID", HouseCustomer.DESC8);
                                            // Links the move row to its staging customer.
                                            // SyncCheck and CheckData read these links back
                                            // through GetChildEntityObjects.
                                            eoMoveTemp.SetProperty("MasterDataCustomerTempID", eoTemp.PrimaryKeyValue);
                                            // For a move-out (Flag "0"), CheckInDate is
                                            // overwritten with the current local time even when
                                            // DESC7 supplied a date. That value later becomes
                                            // MoveOutDate.
                                            if (HouseCustomer.DESC6 == "0")
                                            {
                                                eoMoveTemp.SetProperty("CheckInDate", DateTime.Now);
                                            }
                                        }
                                        //保证数据唯一性判断
                                        if ((int)eoTemp.GetProperty("Status") == 1 || (int)eoTemp.GetProperty("Status") == 2)//新增、更新
                                        {
                                            eolTemp.Add(eoTemp);
                                        }
                                        //处理50条临时表数据一次性1保存
                                        index++;
                                        // index counts every staging row created, not only the
                                        // queued ones. For example, 120 house entries flush at 50
                                        // and 100, and the last 20 are synced after the loop. Each
                                        // flush syncs, saves and clears the Context.
                                        if (index >= 50)
                                        {
                                            errorMsg = errorMsg + SyncCheck(eolTemp);
                                            eolTemp.Clear();
                                            Context.SaveChanges();
                                            Context.Clear();
                                            index = 0;
                                        }
                                    }
                                }
                            }
                            // The final partial batch is synced but not saved here. TransData's
                            // SaveChanges after this call commits it.
                            if (eolTemp.Count > 0)
                            {
                                errorMsg = errorMsg + SyncCheck(eolTemp);
                                eolTemp.Clear();
                            }

                            // Missing organization and house codes are logged once per page
                            // instead of once per row.
                            if (!string.IsNullOrEmpty(externalOrganizationCodes))
                            {
                                LogHelper.Write("MasterData_Log", "customer", "组织机构扩展编码:" + externalOrganizationCodes.TrimEnd(',') + "未找到对应关联关系，请联系管理员");
                            }

                            if (!string.IsNullOrEmpty(externalHouseCodes))
                            {
                                LogHelper.Write("MasterData_Log", "customer", "房间扩展编码:" + externalHouseCodes.TrimEnd(',') + "未找到对应关联关系，请联系管理员");
                            }
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                // SyncCheck's messages mix the names of synced rows with error
                                // texts, and the whole string is logged here.
                                LogHelper.Write("MasterData_Log", "customer", errorMsg);
                            }
                        }
                        else
                        {
                            LogHelper.Write("MasterData_Log", "customer", "获取数据失败：" + result.ESB.DESC);
                        }
                    }
                    else
                    {
                        // A non-"S" result is logged and returned unchanged, so the caller's own
                        // RESULT check also treats the page as failed.
                        LogHelper.Write("MasterData_Log", "customer", "获取数据失败：" + result.ESB.DESC);
                    }
                }
                else
                {
                    LogHelper.Write("MasterData_Log", "customer", "获取数据失败：" + result.ESB.DESC);
                }
            }
            catch (Exception ex)
            {
                // This is logged under "build" rather than "customer". ESB is guaranteed to exist
                // afterwards, with RESULT still unset and DESC carrying the error, so TransData
                // treats the page as failed and reports this text.
                string errorMsg = "获取数据失败：" + ex.Message + ex.StackTrace;
                LogHelper.Write("MasterData_Log", "build", errorMsg);
                if (result == null) result = new MasterDataModel.ESBRequest();
                if (result.ESB == null) result.ESB = new MasterDataModel.DATARequest();
                result.ESB.DESC = errorMsg;
            }
            return result;
        }
        /// <summary>
        /// 生成客户数据
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public string CheckData(List<int> ids)
        {
            // Collects the processed customer names for the success message.
            string name = string.Empty;
            try
            {
                EntityObjectFactory EOFCustomerTemp = EntityObjectFactory.GetInstance(Context, MasterDataCustomerTempEntity);
                EntityObjectFactory EOFCustomerInfo = EntityObjectFactory.GetInstance(Context, CustomerEntity);
                EntityObjectFactory EOFHouseCustomerAddress = EntityObjectFactory.GetInstance(Context, HouseCustomerAddressEntity);
                EntityObjectFactory EOFSex = EntityObjectFactory.GetInstance(Context, SexEntity);
                EntityObjectFactory EOFHouseInfo = EntityObjectFactory.GetInstance(Context, HouseEntity);
                EntityObjectFactory EOFCustomerMove = EntityObjectFactory.GetInstance(Context, CustomerMoveEntity);
                EntityObjectFactory EOFBuild = EntityObjectFactory.GetInstance(Context, OrganizationEntity);
                // Counts rows since the last save, so changes are committed every 50 ids.
                int index = 0;
                foreach (int eoId in ids)
                {
                    // Each id is the primary key of a staging customer row.
                    EntityObject eoTemp = EOFCustomerTemp.FindObject(eoId);
                    int organizationID = (int)eoTemp.GetProperty("OrganizationID");
                    // An unresolved organization is looked up again from MasterParentCode and
                    // written back to the staging row. A miss returns at once without
                    // RejectChanges, so changes made since the last save stay pending in the
                    // shared Context.
                    if (organizationID == 0)
                    {
                        EntityObject eoOrgPar = EOFBuild.FindFirst("ExternalCode={0}", eoTemp.GetProperty("MasterParentCode"));
                        if (eoOrgPar == null)
                            return string.Format("未找到扩展编码为{0}的组织机构信息", eoTemp.GetProperty("MasterParentCode").ToString());
                        organizationID = (int)eoOrgPar.PrimaryKeyValue;
                        eoTemp.SetProperty("OrganizationID", organizationID);
                    }
                    // Customers match on organization plus external code. Unlike SyncCheck, a
                    // missing customer is created whatever the row's Status.
                    EntityObject eo = EOFCustomerInfo.FindFirst("OrganizationID={0} and ExternalCode={1}", organizationID, eoTemp.GetProperty("MasterCode").ToString());
                    if (eo == null)
                    {
                        eo = EOFCustomerInfo.CreateObject();
                        // Customer type is set only when a customer is created. Existing customers
                        // keep their type.
                        eo.SetProperty("CustomerTypeID", GetCustomerTypeID(eoTemp.GetChildEntityObjects(MasterDataCustomerMoveTempEntity)));
                    }
                    name = name + eoTemp.GetProperty("Name").ToString() + ",";
                    eo.SetProperty("OrganizationID", organizationID);
                    eo.SetProperty("Name", eoTemp.GetProperty("Name"));
                    eo.SetProperty("Number", eoTemp.GetProperty("Number").ToString());
                    EntityObject eot = EOFSex.FindFirst("Name={0}", eoTemp.GetProperty("Sex"));
                    if (eot != null)
                        eo.SetProperty("SexID", eot.PrimaryKeyValue);
                    eo.SetProperty("Mobile", eoTemp.GetProperty("Mobile"));
                    eo.SetProperty("Phone", eoTemp.GetProperty("Phone"));
                    eo.SetProperty("PersonID", eoTemp.GetProperty("PersonID"));
                    eo.SetProperty("JJLinkMan", eoTemp.GetProperty("JJLinkMan"));
                    eo.SetProperty("UrgentPhone", eoTemp.GetProperty("UrgentPhone"));
                    eo.SetProperty("ExternalCode", eoTemp.GetProperty("MasterCode").ToString());
                    eo.SetProperty("Forbidden", eoTemp.GetProperty("Forbidden"));
                    // The staged move rows linked to this customer through
                    // MasterDataCustomerMoveTempID.
                    EntityObjectList eolHouseCustomer = eoTemp.GetChildEntityObjects(MasterDataCustomerMoveTempEntity);
                    EntityObject eoHouseCustomer = null;
                    int type = 0; string description = string.Empty;
                    foreach (EntityObject item in eolHouseCustomer)
                    {
                        // Flag 1 is a check-in. A match on the existing move record's Date stops
                        // the same check-in from being inserted twice.
                        if ((int)item.GetProperty("Flag") == 1)//入住
                        {
                            type = 1;
                            description = "主数据迁入";
                            //验证是否有记录[防止修改造成入住时间格式不一致，实际造成数据冲突]
                            eoHouseCustomer = EOFCustomerMove.FindFirst("CustomerMigrateTypeID={0} AND HouseID={1} and CustomerID ={2} and Date={3}"
                                , type, item.GetProperty("HouseID"), eo.PrimaryKeyValue, item.GetProperty("CheckInDate"));
                        }
                        else if ((int)item.GetProperty("Flag") == 0)//迁出
                        {
                            type = 2;
                            description = "主数据迁出";
                            // Flag 0 is a move-out, matched on MoveOutDate instead of Date.
                            eoHouseCustomer = EOFCustomerMove.FindFirst("CustomerMigrateTypeID={0} AND HouseID={1} and CustomerID ={2} and MoveOutDate={3}"
                                , type, item.GetProperty("HouseID"), eo.PrimaryKeyValue, item.GetProperty("CheckInDate"));
                        }
                        //如果没有住户明细信息[增量释放未加非审批]
                        if (eoHouseCustomer == null)
                        {
                            // A house that was unresolved at staging time is looked up again by
                            // external code and written back to the staging row. A miss ends the
                            // whole call with an error message.
                            int houseId = (int)item.GetProperty("HouseID");
                            if (houseId == 0)
                            {
                                EntityObject eoHou = EOFHouseInfo.FindFirst("ExternalCode={0}", item.GetProperty("ExternalHouseID"));
                                if (eoHou == null)
                                    return string.Format("未找到扩展编码为{0}的房间信息", item.GetProperty("ExternalHouseID"));
                                houseId = (int)eoHou.PrimaryKeyValue;
                                item.SetProperty("HouseID", houseId);
                            }
                            eoHouseCustomer = EOFCustomerMove.CreateObject();

                            eoHouseCustomer.SetProperty("HouseID", houseId);//客户住户

                            eoHouseCustomer.SetProperty("CustomerID", eo.PrimaryKeyValue);
                            eoHouseCustomer.SetProperty("CustomerMigrateTypeID", type);
                            eoHouseCustomer.SetProperty("PreparerID", Context.UserID);
                            eoHouseCustomer.SetProperty("PreparerDate", Core.Toolkit.GetServerTime(Context));
                            if (type == 1)//入住
                            {
                                eoHouseCustomer.SetProperty("Date", item.GetProperty("CheckInDate"));
                                // MoveInTypeID is 1 when Property is "YZ" and 2 for every other
                                // Property value.
                                eoHouseCustomer.SetProperty("MoveInTypeID", item.GetProperty("Property").ToString() == "YZ" ? 1 : 2);
                            }
                            else if (type == 2)//迁出
                            {
                                // For a move-out, Date and MoveOutDate both take CheckInDate,
                                // which staging set to the time of the move-out.
                                eoHouseCustomer.SetProperty("Date", item.GetProperty("CheckInDate"));
                                eoHouseCustomer.SetProperty("MoveOutDate", item.GetProperty("CheckInDate"));
                                eoHouseCustomer.SetProperty("MoveOutDescription", "主数据迁出");
                            }
                            eoHouseCustomer.SetProperty("EditorID", Context.UserID);
                            eoHouseCustomer.SetProperty("EditorDate", Core.Toolkit.GetServerTime(Context));
                            eoHouseCustomer.SetProperty("Description", description);

                            // There is one address row per house, created when missing. It records
                            // the current owner and lessee.
                            EntityObject eoHouseCustomerAddress = EOFHouseCustomerAddress.FindFirst("HouseID={0}", houseId);
                            if (eoHouseCustomerAddress == null)
                            {
                                eoHouseCustomerAddress = EOFHouseCustomerAddress.CreateObject();
                                eoHouseCustomerAddress.SetProperty("HouseID", houseId);
                            }
                            // On check-in, "YZ" sets the owner. "ZH" and any other Property value
                            // set the lessee.
                            if (type == 1)//入住
                            {
                                if (item.GetProperty("Property").ToString() == "YZ")
                                {
                                    eoHouseCustomerAddress.SetProperty("OwnerID", eo.PrimaryKeyValue);
                                }
                                else if (item.GetProperty("Property").ToString() == "ZH")
                                {
                                    eoHouseCustomerAddress.SetProperty("LesseeID", eo.PrimaryKeyValue);
                                }
                                else  //全部
                                {
                                    eoHouseCustomerAddress.SetProperty("LesseeID", eo.PrimaryKeyValue);
                                }

                            }
                            else if (type == 2)//迁出
                            {
                                // On move-out, only "YZ" and "ZH" clear the owner or lessee to 0.
                                // Other Property values leave the address unchanged.
                                if (item.GetProperty("Property").ToString() == "YZ")
                                {
                                    eoHouseCustomerAddress.SetProperty("OwnerID", 0);
                                }
                                else if (item.GetProperty("Property").ToString() == "ZH")
                                {
                                    eoHouseCustomerAddress.SetProperty("LesseeID", 0);
                                }
                            }
                        }
                    }

                    // A check record is created and linked through CheckID, marking the staging
                    // row as processed by the current user.
                    EntityObject eoCheck = EntityObjectFactory.GetInstance(Context, CheckEntity).CreateObject();
                    eoCheck.SetProperty("sysUserID", Context.UserID);
                    eoCheck.SetProperty("CheckDate", DateTime.Now);
                    eoCheck.SetProperty("isCheck", true);
                    eoTemp.SetProperty("CheckID", eoCheck.PrimaryKeyValue);

                    index++;
                    // Saves and clears every 50 rows, so a later failure rolls back only the
                    // changes made since the last save.
                    if (index >= 50)
                    {
                        Context.SaveChanges();
                        Context.Clear();
                        index = 0;
                    }
                }
                // Commits the final partial batch. Zero ids skip the save and still return the
                // success text with an empty list.
                if (index > 0)
                {
                    Context.SaveChanges();
                }
                return "记录[" + name.TrimEnd(',') + "]完成同步成功";
            }
            catch (Exception ex)
            {
                // Exceptions are returned as text instead of being thrown. RejectChanges discards
                // only unsaved work, so earlier 50-row batches stay committed.
                Context.RejectChanges();
                return ex.Message + ex.StackTrace;
            }
        }
        /// <summary>
        /// 客户类型
        /// </summary>
        /// <param name="eolHouseCustomer"></param>
        /// <returns></returns>
        private int GetCustomerTypeID(EntityObjectList eolHouseCustomer)
        {
            // The default type is Number "001". If any move row has Property "ZH", the type
            // becomes "003". For example, rows YZ and ZH give "003", while no rows at all give
            // "001".
            EntityObjectFactory EOFCustomerType = EntityObjectFactory.GetInstance(Context, CustomerTypeEntity);
            EntityObject eoType = EOFCustomerType.FindFirst("Number={0}", "001");//业主
            if (eolHouseCustomer != null && eolHouseCustomer.Count > 0)
            {
                foreach (EntityObject item in eolHouseCustomer)
                {
                    if (item.GetProperty("Property").ToString() == "ZH")
                        eoType = EOFCustomerType.FindFirst("Number={0}", "003");//租户
                }
                return (int)eoType.PrimaryKeyValue;
            }
            else
            {
                return (int)eoType.PrimaryKeyValue;
            }
        }
        /// <summary>
        /// 同步数据入库
        /// </summary>
        /// <param name="eolTemp"></param>
        /// <returns></returns>
        public string SyncCheck(List<EntityObject> eolTemp)
        {
            // Gathers the names of synced customers and the skip messages, comma-terminated.
            // GetData appends this string to its log text. Nothing is saved here, because the
            // caller commits.
            string name = string.Empty;
            EntityObjectFactory.GetInstance(Context, MasterDataCustomerTempEntity);
            EntityObjectFactory EOFCustomerInfo = EntityObjectFactory.GetInstance(Context, CustomerEntity);
            EntityObjectFactory EOFHouseCustomerAddress = EntityObjectFactory.GetInstance(Context, HouseCustomerAddressEntity);
            EntityObjectFactory EOFSex = EntityObjectFactory.GetInstance(Context, SexEntity);
            EntityObjectFactory EOFHouse = EntityObjectFactory.GetInstance(Context, HouseEntity);
            EntityObjectFactory EOFCustomerMove = EntityObjectFactory.GetInstance(Context, CustomerMoveEntity);
            EntityObjectFactory EOFBuild = EntityObjectFactory.GetInstance(Context, OrganizationEntity);
            // A missing organization or customer skips only that row. A missing house ends the
            // whole batch.
            foreach (EntityObject eoTemp in eolTemp)
            {
                int organizationID = (int)eoTemp.GetProperty("OrganizationID");
                if (organizationID == 0)
                {
                    // This repeats the organization lookup made at staging time, so rows staged
                    // before the organization existed can still resolve.
                    EntityObject eoOrgPar = EOFBuild.FindFirst("ExternalCode={0}", eoTemp.GetProperty("MasterParentCode"));
                    if (eoOrgPar == null)
                    {
                        name = name + string.Format("未找到扩展编码为{0}的组织机构信息", eoTemp.GetProperty("MasterParentCode").ToString()) + ",";
                        continue;
                    }
                    organizationID = (int)eoOrgPar.PrimaryKeyValue;
                    eoTemp.SetProperty("OrganizationID", organizationID);
                }
                //,数据状态[1-新增|2-更改|0-实质删除|3-当日新增|4-当日修改|5-当日删除]
                EntityObject eo = EOFCustomerInfo.FindFirst("OrganizationID={0} and ExternalCode={1}", organizationID, eoTemp.GetProperty("MasterCode").ToString());
                // Status 1 creates a new customer only when no match was found above. Status
                // 2 reuses the match and fails when none exists.
                if (eo == null && (int)eoTemp.GetProperty("Status") == 1)//新增
                {
                    eo = EOFCustomerInfo.CreateObject();
                    eo.SetProperty("CustomerTypeID", GetCustomerTypeID(eoTemp.GetChildEntityObjects(MasterDataCustomerMoveTempEntity)));
                }
                // Reached when the row has Status 2 and no existing customer was found. The row is
                // skipped and recorded in the returned message.
                if (eo == null)
                {
                    name = name + string.Format("未找到扩展编码为{0}的客户信息", eoTemp.GetProperty("MasterCode").ToString()) + ",";
                    continue;
                }
                // The name is recorded before the move rows are handled, so it is listed even when
                // the move handling below creates nothing.
                name = name + eoTemp.GetProperty("Name").ToString() + ",";
                eo.SetProperty("OrganizationID", organizationID);
                eo.SetProperty("Name", eoTemp.GetProperty("Name"));
                eo.SetProperty("Number", eoTemp.GetProperty("Number").ToString());
                EntityObject eot = EOFSex.FindFirst("Name={0}", eoTemp.GetProperty("Sex"));
                if (eot != null)
                    eo.SetProperty("SexID", eot.PrimaryKeyValue);
                eo.SetProperty("Mobile", eoTemp.GetProperty("Mobile"));
                eo.SetProperty("Phone", eoTemp.GetProperty("Phone"));
                eo.SetProperty("PersonID", eoTemp.GetProperty("PersonID"));
                eo.SetProperty("JJLinkMan", eoTemp.GetProperty("JJLinkMan"));
                eo.SetProperty("UrgentPhone", eoTemp.GetProperty("UrgentPhone"));
                eo.SetProperty("ExternalCode", eoTemp.GetProperty("MasterCode").ToString());
                eo.SetProperty("Forbidden", eoTemp.GetProperty("Forbidden"));
                EntityObjectList eolHouseCustomer = eoTemp.GetChildEntityObjects(MasterDataCustomerMoveTempEntity);
                EntityObject eoHouseCustomer = null;
                int type = 0; string description = string.Empty;
                foreach (EntityObject item in eolHouseCustomer)
                {
                    // Check-ins are deduplicated on Date and move-outs on MoveOutDate, against
                    // moves already stored for this house and customer.
                    if ((int)item.GetProperty("Flag") == 1)//入住
                    {
                        type = 1;
                        description = "主数据迁入";
                        //验证是否有记录[防止修改造成入住时间格式不一致，实际造成数据冲突]
                        eoHouseCustomer = EOFCustomerMove.FindFirst("CustomerMigrateTypeID={0} AND HouseID={1} and CustomerID ={2} and Date={3}"
                            , type, item.GetProperty("HouseID"), eo.PrimaryKeyValue, item.GetProperty("CheckInDate"));
                    }
                    else if ((int)item.GetProperty("Flag") == 0)//迁出
                    {
                        type = 2;
                        description = "主数据迁出";
                        eoHouseCustomer = EOFCustomerMove.FindFirst("CustomerMigrateTypeID={0} AND HouseID={1} and CustomerID ={2} and MoveOutDate={3}"
                            , type, item.GetProperty("HouseID"), eo.PrimaryKeyValue, item.GetProperty("CheckInDate"));
                    }
                    //如果没有住户明细信息[增量释放未加非审批]
                    if (eoHouseCustomer == null)
                    {
                        // Resolves a house left at 0 during staging and writes it back to the move
                        // row.
                        int houseId = (int)item.GetProperty("HouseID");
                        if (houseId == 0)
                        {
                            EntityObject eoHou = EOFHouse.FindFirst("ExternalCode={0}", item.GetProperty("ExternalHouseID"));
                            // This returns only the house error. Names and messages already
                            // collected for earlier rows in the batch are dropped, and the rest of
                            // the batch is not processed.
                            if (eoHou == null)
                                return string.Format("未找到扩展编码为{0}的房间信息", item.GetProperty("ExternalHouseID"));
                            houseId = (int)eoHou.PrimaryKeyValue;
                            item.SetProperty("HouseID", houseId);
                        }
                        eoHouseCustomer = EOFCustomerMove.CreateObject();

                        eoHouseCustomer.SetProperty("HouseID", houseId);//客户住户

                        eoHouseCustomer.SetProperty("CustomerID", eo.PrimaryKeyValue);
                        eoHouseCustomer.SetProperty("CustomerMigrateTypeID", type);
                        eoHouseCustomer.SetProperty("PreparerID", Context.UserID);
                        eoHouseCustomer.SetProperty("PreparerDate", Core.Toolkit.GetServerTime(Context));
                        if (type == 1)//入住
                        {
                            eoHouseCustomer.SetProperty("Date", item.GetProperty("CheckInDate"));
                            // As in CheckData, "YZ" maps to move-in type 1 and any other Property
                            // value maps to 2.
                            eoHouseCustomer.SetProperty("MoveInTypeID", item.GetProperty("Property").ToString() == "YZ" ? 1 : 2);
                        }
                        else if (type == 2)//迁出
                        {
                            eoHouseCustomer.SetProperty("Date", item.GetProperty("CheckInDate"));
                            eoHouseCustomer.SetProperty("MoveOutDate", item.GetProperty("CheckInDate"));
                            eoHouseCustomer.SetProperty("MoveOutDescription", "主数据迁出");
                        }
                        eoHouseCustomer.SetProperty("EditorID", Context.UserID);
                        eoHouseCustomer.SetProperty("EditorDate", Core.Toolkit.GetServerTime(Context));
                        eoHouseCustomer.SetProperty("Description", description);

                        EntityObject eoHouseCustomerAddress = EOFHouseCustomerAddress.FindFirst("HouseID={0}", houseId);
                        if (eoHouseCustomerAddress == null)
                        {
                            eoHouseCustomerAddress = EOFHouseCustomerAddress.CreateObject();
                            eoHouseCustomerAddress.SetProperty("HouseID", houseId);
                        }
                        // Check-in assigns the customer to the house as owner ("YZ") or lessee
                        // (anything else). Move-out clears only a "YZ" owner or a "ZH" lessee.
                        if (type == 1)//入住
                        {
                            if (item.GetProperty("Property").ToString() == "YZ")
                            {
                                eoHouseCustomerAddress.SetProperty("OwnerID", eo.PrimaryKeyValue);
                            }
                            else if (item.GetProperty("Property").ToString() == "ZH")
                            {
                                eoHouseCustomerAddress.SetProperty("LesseeID", eo.PrimaryKeyValue);
                            }
                            else  //全部
                            {
                                eoHouseCustomerAddress.SetProperty("LesseeID", eo.PrimaryKeyValue);
                            }

                        }
                        else if (type == 2)//迁出
                        {
                            if (item.GetProperty("Property").ToString() == "YZ")
                            {
                                eoHouseCustomerAddress.SetProperty("OwnerID", 0);
                            }
                            else if (item.GetProperty("Property").ToString() == "ZH")
                            {
                                eoHouseCustomerAddress.SetProperty("LesseeID", 0);
                            }
                        }
                    }
                }

                // Each synced staging row gets a check record through CheckID, the same marker
                // CheckData writes.
                EntityObject eoCheck = EntityObjectFactory.GetInstance(Context, CheckEntity).CreateObject();
                eoCheck.SetProperty("sysUserID", Context.UserID);
                eoCheck.SetProperty("CheckDate", DateTime.Now);
                eoCheck.SetProperty("isCheck", true);
                eoTemp.SetProperty("CheckID", eoCheck.PrimaryKeyValue);
            }
            // Callers receive the names and skip messages as one comma-terminated string. An empty
            // batch returns an empty string.
            return name;
        }
    }
}
