/*
 * Pulls room records from an external service in date windows into staging entity 2275652, then
 * applies them to entity 244 rows. TransData takes the staging row with the latest EndDate, asks
 * HttpUtil for the next window, and calls GetData for page 1 and then for any further pages.
 * GetData builds the paged request, creates one staging row per returned entry, resolves the
 * parent building in entity 240 by ExternalCode, and passes rows with Status 1 or 2 to SyncCheck
 * in groups. SyncCheck creates or updates the 244 rows and links each staging row to a new 419
 * check row, while CheckData does the same for chosen staging IDs on demand. Each loop saves and
 * clears the context every 50 rows.
 */
using System;
using System.Collections.Generic;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common.Log;
using Jallevex.Core.Qualifiers;

namespace Jallevex.ExtendPort.Data.MasterData
{
    public class HouseTempData : RuntimeBusiLogic
    {
        /// <summary>
        /// Returns a summary message, or a failure message for failed pages or a rejected first
        /// page; exceptions are logged and rethrown.
        /// </summary>
        public string TransData()
        {
            try
            {
                EntityObjectFactory houseFactory = EntityObjectFactory.GetInstance(this.Context, 2275652);
                FetchSpecification fetchSpecification = new FetchSpecification(houseFactory.EntityMap);
                // Sorting by EndDate descending with a limit of one yields the staging row with
                // the latest window end, or null when the staging table is empty, in which case
                // null is passed to GetBeginDate.
                fetchSpecification.FetchLimit = 1;
                fetchSpecification.AddSortProperty("EndDate", SortDirection.DESC);
                EntityObjectList eolSync= houseFactory.Find(fetchSpecification);
                EntityObject eoTemp = null;
                if (eolSync != null&&eolSync.Count>0)
                {
                    eoTemp = eolSync[0];
                }
                string begin = HttpUtil.GetBeginDate(eoTemp);
                string end = HttpUtil.GetEndDate(begin);
                // GetData for page 1 has already created staging rows and saved them in groups of
                // 50; the save below persists whatever remains of that page.
                var esbRequest = GetData(1,begin, end);
                if (esbRequest.ESB!=null&&esbRequest.ESB.RESULT != null && esbRequest.ESB.RESULT.ToUpper() == "S")
                {
                    this.Context.SaveChanges();
                    int TotalPages =0;
                    if (esbRequest.ESB.DATA != null && esbRequest.ESB.DATA.SPLITPAGE != null)
                    {
                        // A missing or non-numeric TOTALPAGES leaves 0, so only page 1 is
                        // processed.
                        int.TryParse(esbRequest.ESB.DATA.SPLITPAGE.TOTALPAGES, out TotalPages);
                        if (TotalPages > 1)
                        {
                            string pageError = string.Empty;
                            // With TotalPages 3, pages 2 and 3 are fetched using the same begin
                            // and end as page 1.
                            for (int i = 2; i <= TotalPages; i++)
                            {
                                var pageResult = GetData(i, begin, end);
                                if (pageResult.ESB == null || pageResult.ESB.RESULT == null || pageResult.ESB.RESULT.ToUpper() != "S")
                                {
                                    // Discards this page's changes not yet saved by GetData's own
                                    // group saves, records the page number and DESC, and moves on;
                                    // pages saved earlier stay saved even though the method then
                                    // returns a failure message.
                                    this.Context.RejectChanges();
                                    pageError += string.Format("第{0}页:{1};", i, pageResult.ESB == null ? "" : pageResult.ESB.DESC);
                                    continue;
                                }
                                this.Context.SaveChanges();
                                // Clearing after each good page keeps rows from earlier pages out
                                // of the context.
                                this.Context.Clear();
                            }
                            if (!string.IsNullOrEmpty(pageError))
                                return string.Format("获取数据失败:{0}", pageError);
                        }
                        // When the window end is earlier than now, the message reports that end
                        // and adds a note that more data can be fetched; otherwise it reports the
                        // current time.
                        string msg= string.Format("成功查询到{0}条数据，查询截止时间为{1}{2}", esbRequest.ESB.DATA.SPLITPAGE.TOTALNUMBER,
                             Convert.ToDateTime(end)<DateTime.Now?end: DateTime.Now.ToString("yyy-MM-dd HH:mm:ss"), 
                            Convert.ToDateTime(end) < DateTime.Now?",查询截止时间小于当前时间，可继续获取数据":"");
                        LogHelper.Write("MasterData_Log", "house", msg);
                        return msg;
                    }
                    else
                    {
                        // With no page data, the window is moved forward on the latest record so
                        // the next run does not ask for the same empty range. With no staging
                        // record yet, the next window starts from the time of that run anyway.
                        if (eoTemp != null && Convert.ToDateTime(end) <= DateTime.Now)
                        {
                            eoTemp.SetProperty("EndDate", end);
                            this.Context.SaveChanges();
                        }
                    }
                    // This zero-count message is returned whether or not the window was moved
                    // forward.
                    return string.Format("成功查询到0条数据");
                }
                else
                {
                    // DESC here is the service's own message, or the exception text GetData wrote
                    // into it when the call or parse failed.
                    return string.Format("获取数据失败:{0}", esbRequest.ESB.DESC);
                }
               
            }
            catch(Exception ex)
            {
                // The log entry and the rethrown exception both carry the message plus the stack
                // trace.
                string msg="获取数据失败："+ex.Message+ex.StackTrace;
                LogHelper.Write("MasterData_Log", "house", msg);
                throw new Exception(ex.Message+ex.StackTrace);
            }
        }

        /// <summary>
        /// Asks the service for one page of records changed in begin~end, stages every returned
        /// entry and syncs the eligible ones. Failures are logged and also returned through
        /// ESB.DESC instead of being thrown; the reply object is returned either way.
        /// </summary>
        public MasterDataModel.ESBRequest GetData(int currentPage,string begin,string end)
        {
            MasterDataModel.ESBRequest dataResult = new MasterDataModel.ESBRequest();
            EntityObjectFactory houseFactory = EntityObjectFactory.GetInstance(this.Context, 2275652);
            EntityObjectFactory localFactory = EntityObjectFactory.GetInstance(this.Context, 240);
            var transData = new MasterDataModel.ESBRequest();
            transData.ESB = new MasterDataModel.DATARequest();
            transData.ESB.DATA = new MasterDataModel.DATAINFOSRequest();
            List<MasterDataModel.LASTMODIFYRECORDTIMERequest> hoUpdate = new List<MasterDataModel.LASTMODIFYRECORDTIMERequest>();
            // The only filter is LASTMODIFYRECORDTIME, sent as "begin~end"; PUUID is set to end
            // and CURRENTPAGE is the page number as text, so page 2 sends "2".
            hoUpdate.Add(new MasterDataModel.LASTMODIFYRECORDTIMERequest
            {
                LASTMODIFYRECORDTIME = string.Format("{0}~{1}", begin, end),
            });
            transData.ESB.DATA.DATAINFOS = new MasterDataModel.DATAINFORequest();
            transData.ESB.DATA.DATAINFOS.DATAINFO = hoUpdate;
            transData.ESB.DATA.DATAINFOS.PUUID = end;
            transData.ESB.DATA.SPLITPAGE = new MasterDataModel.SPLITPAGERequest();
            transData.ESB.DATA.SPLITPAGE.COUNTPERPAGE = Common.pageSize;
            transData.ESB.DATA.SPLITPAGE.CURRENTPAGE = currentPage.ToString();
            try
            {
                // Every "DATAINFO" in the reply becomes "House_DATAINFO", which also turns
                // "DATAINFOS" into "House_DATAINFOS", and the second Replace turns that back. Only
                // the entry list key ends up as House_DATAINFO, matching the model property.
                dataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<MasterDataModel.ESBRequest>(HttpUtil.Invoke("house", Newtonsoft.Json.JsonConvert.SerializeObject(transData)).Replace("DATAINFO","House_DATAINFO").Replace("House_DATAINFOS","DATAINFOS"));
                if (dataResult.ESB != null && dataResult.ESB.RESULT.ToUpper() == "S")
                {
                    if (dataResult.ESB.DATA != null && dataResult.ESB.DATA.DATAINFOS.House_DATAINFO != null)
                    {
                        EntityObject eoLocal = null;
                        string extrCode = string.Empty;
                        string existMaster = string.Empty;
                        string errorCheck=string.Empty;
                        int i = 0;
                        List<EntityObject> eolTemp = new List<EntityObject>();
                        foreach (var item in dataResult.ESB.DATA.DATAINFOS.House_DATAINFO)
                        {
                            // The first character of DESC4 is dropped, so "X123" becomes "123",
                            // and a one-character DESC4 becomes "".
                            extrCode = string.IsNullOrEmpty(item.DESC4)?"":item.DESC4.Substring(1);
                            eoLocal = localFactory.FindFirst("ExternalCode={0}", extrCode);
                            // An unmatched parent code is collected for the log, but the room is
                            // still staged with BuildID 0 and OrganizationID 0, leaving SyncCheck
                            // to try the lookup again.
                            if (eoLocal == null)
                            {
                                existMaster += extrCode + ",";
                            }
                            EntityObject eoHouse = houseFactory.CreateObject();

                            eoHouse.SetProperty("PreparerID", this.Context.UserID);
                            eoHouse.SetProperty("PreparerDate", DateTime.Now);
                            eoHouse.SetProperty("Name", item.DESC1);
                            eoHouse.SetProperty("Number", item.DESC6);
                            bool Forbidden = false;
                            if (!string.IsNullOrEmpty(item.DESC7))
                            {
                                // Forbidden is true only when DESC7, trimmed, is "0"; an empty or
                                // null DESC7 leaves it false.
                                Forbidden = item.DESC7.ToUpper().Trim() == "0";
                            }
                            eoHouse.SetProperty("MasterCode", item.CODE);
                            eoHouse.SetProperty("MasterParentCode", extrCode);
                            eoHouse.SetProperty("BuildID", eoLocal == null ? 0 : eoLocal.PrimaryKeyValue);
                            eoHouse.SetProperty("OrganizationID", eoLocal == null ? 0 : eoLocal.GetProperty("OrganizationID"));
                            eoHouse.SetProperty("Forbidden", Forbidden);
                            // The window stored on each row is what TransData reads back on its
                            // next run through the latest EndDate.
                            eoHouse.SetProperty("BeginDate", begin);
                            eoHouse.SetProperty("EndDate", end);
                            // Keeps the raw entry JSON on the staging row.
                            eoHouse.SetProperty("ReturnData",Newtonsoft.Json.JsonConvert.SerializeObject(item));
                            // HttpUtil.GetStatus turns VERSION and Forbidden into a Status code;
                            // only codes 1 and 2 lead to a sync below.
                            eoHouse.SetProperty("Status", HttpUtil.GetStatus(item.VERSION, Forbidden));
                            //整数
                            eoHouse.SetProperty("FloorNumber", HttpUtil.GetFloorNumber(item.DESC21));
                            // An empty DESC14 is stored as area "0".
                            eoHouse.SetProperty("BuildArea", string.IsNullOrEmpty(item.DESC14)?"0":item.DESC14);

                            // Rows with any other Status are only staged and never reach
                            // SyncCheck.
                            if (Convert.ToInt32(eoHouse.GetProperty("Status")) == 1 || Convert.ToInt32(eoHouse.GetProperty("Status")) == 2)
                            {
                                eolTemp.Add(eoHouse);
                            }

                            // The counter includes entries that were not queued for sync, so a
                            // group of 50 entries can sync fewer than 50 rows.
                            i++;
                            // Every 50 entries, the rows for sync are applied and everything is
                            // saved. Entries left over after the last full batch are synced below.
                            if (i >= 50)
                            {
                                errorCheck +=SyncCheck(eolTemp);
                                eolTemp.Clear();

                                // The staging rows and SyncCheck's edits are saved together, then
                                // the context is cleared before the next group.
                                this.Context.SaveChanges();
                                this.Context.Clear();
                                i = 0;
                            }
                        }
                        if (eolTemp.Count > 0)
                        {
                            errorCheck += SyncCheck(eolTemp);
                        }

                        // Parent codes are logged comma-terminated, once per page.
                        if (!string.IsNullOrEmpty(existMaster))
                        {
                            LogHelper.Write("MasterData_Log", "house", "楼宇扩展编码:"+existMaster+"未找到对应关联关系，请联系管理员");
                        }
                        if (!string.IsNullOrEmpty(errorCheck))
                        {
                            LogHelper.Write("MasterData_Log", "house", errorCheck);

                         }
                    }
                    else
                    {
                        LogHelper.Write("MasterData_Log", "house", "获取数据失败："+dataResult.ESB.DESC);
                    }
                }
                else
                {
                    LogHelper.Write("MasterData_Log", "house", "获取数据失败：" + dataResult.ESB.DESC);
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the message is logged and placed in ESB.DESC so
                // TransData can report it.
                string msg = "获取数据失败：" + ex.Message + ex.StackTrace;
                LogHelper.Write("MasterData_Log", "house", msg);
                // When the request or parse fails, there is no reply yet to carry the message.
                if (dataResult == null) dataResult = new MasterDataModel.ESBRequest();
                if (dataResult.ESB == null) dataResult.ESB = new MasterDataModel.DATARequest();
                dataResult.ESB.DESC = msg;
            }

            return dataResult;
        }
        /// <summary>
        /// 处理校验
        /// </summary>
        public string CheckData(List<int> ids)
        {
            // For each staging row ID, copies the room onto the 244 row whose ExternalCode equals
            // MasterCode, creating one when none exists, and links a new 419 check row through
            // CheckID. It saves every 50 rows and at the end, and returns a message listing the
            // synced names, or the exception text instead of throwing. A parent building that
            // cannot be found makes it return at once, so rows after the last group save are not
            // saved by this call.
            string b = string.Empty;
            try
            {
                EntityObjectFactory houseFactory = EntityObjectFactory.GetInstance(this.Context, 2275652);
                EntityObjectFactory hofactory = EntityObjectFactory.GetInstance(this.Context, 244);
                EntityObjectFactory localFactory = EntityObjectFactory.GetInstance(this.Context, 240);

                int i = 0;
                foreach (int id in ids)
                {
                    EntityObject eoHouse = houseFactory.FindObject(id);
                    EntityObject eoho = hofactory.FindFirst("ExternalCode={0}", eoHouse.GetProperty("MasterCode").ToString());
                    if (eoho == null)
                    {
                        eoho = hofactory.CreateObject();
                    }
                    int BuildId = (int)eoHouse.GetProperty("BuildID");
                    // A staging row with BuildID 0 had no parent at staging time, so the lookup by
                    // MasterParentCode is repeated here.
                    if (BuildId == 0)
                    {
                        EntityObject eo = localFactory.FindFirst("ExternalCode={0}", eoHouse.GetProperty("MasterParentCode"));
                        if (eo == null)
                        {
                            return string.Format("未找到扩展编码为{0}的楼宇信息", eoHouse.GetProperty("MasterParentCode").ToString());
                        }
                        BuildId = (int)eo.PrimaryKeyValue;
                    }

                    // Names are collected comma-separated, and the trailing comma is trimmed in
                    // the return message.
                    b += eoHouse.GetProperty("Name").ToString() + ",";
                    eoho.SetProperty("OrganizationID", eoHouse.GetProperty("OrganizationID"));
                    eoho.SetProperty("BuildID", BuildId);
                    eoho.SetProperty("SimpleHouseNumber", eoHouse.GetProperty("Name").ToString());
                    eoho.SetProperty("Number", eoHouse.GetProperty("Number").ToString());
                    eoho.SetProperty("ExternalCode", eoHouse.GetProperty("MasterCode").ToString());
                    eoho.SetProperty("FloorNumber", eoHouse.GetProperty("FloorNumber"));
                    eoho.SetProperty("Forbidden", eoHouse.GetProperty("Forbidden"));
                    eoho.SetProperty("BuildArea", eoHouse.GetProperty("BuildArea"));

                    // Each synced room gets its own check row, stamped with the current user and
                    // time.
                    EntityObject eocheck = EntityObjectFactory.GetInstance(this.Context, 419).CreateObject();
                    eocheck.SetProperty("sysUserID", this.Context.UserID);
                    eocheck.SetProperty("CheckDate", DateTime.Now);
                    eocheck.SetProperty("isCheck", true);


                    eoHouse.SetProperty("CheckID", eocheck.PrimaryKeyValue);

                    i++;
                    if (i >= 50)
                    {
                        this.Context.SaveChanges();
                        this.Context.Clear();
                        i = 0;
                    }
                }

                // Saves the rows left after the last full group of 50.
                if (i > 0)
                {
                    this.Context.SaveChanges();
                }
                return "记录["+b.TrimEnd(',')+"]完成同步成功";
            }
            catch (Exception ex)
            {
                return ex.Message + ex.StackTrace;
            }
        }

       
        /// <summary>
        /// 处理校验
        /// </summary>
        public string  SyncCheck(List<EntityObject> eolTemp)
        {
            // Applies each queued staging row to entity 244 without saving; GetData saves
            // afterwards. It returns one comma-terminated string that mixes the names of synced
            // rooms with failure messages, such as "name1,name2,", and GetData logs that whole
            // string.
            string ss = string.Empty;
            EntityObjectFactory houseFactory = EntityObjectFactory.GetInstance(this.Context, 2275652);
            EntityObjectFactory hofactory = EntityObjectFactory.GetInstance(this.Context, 244);
            EntityObjectFactory localFactory = EntityObjectFactory.GetInstance(this.Context, 240);

          
            foreach (EntityObject eoHouse in eolTemp)
            {
                EntityObject eoho = hofactory.FindFirst("ExternalCode={0}", eoHouse.GetProperty("MasterCode").ToString());
                // BuildID 0 means the parent building was not found when the row was staged, so it
                // is looked up again by MasterParentCode.
                int BuildId = (int)eoHouse.GetProperty("BuildID");
                if (BuildId == 0)
                {
                    EntityObject eo = localFactory.FindFirst("ExternalCode={0}", eoHouse.GetProperty("MasterParentCode"));
                    if (eo == null)
                    {
                        // A failure is added to the message and the room is skipped, so the rest of
                        // the batch is still synced. The caller adds this message to its error log.
                        ss += string.Format("未找到扩展编码为{0}的楼宇信息", eoHouse.GetProperty("MasterParentCode").ToString()) + ",";
                        continue;
                    }
                    BuildId = (int)eo.PrimaryKeyValue;
                }
                // Status 1 always creates a new 244 row and ignores any row found by ExternalCode,
                // whereas Status 2 updates the row that was found.
                if (Convert.ToInt16(eoHouse.GetProperty("Status")) == 1)
                {
                    //新增
                    eoho = hofactory.CreateObject();
                }
                // Reached for a Status 2 row with no existing 244 row: the room is reported and
                // skipped.
                if (eoho == null)
                {
                    ss += string.Format("未找到扩展编码为{0}的房间信息", eoHouse.GetProperty("MasterCode").ToString()) + ",";
                    continue;
                }
               
                // The room name is added before the fields are copied, so every room that gets
                // this far is listed in the returned string.
                ss += eoHouse.GetProperty("Name").ToString() + ",";
                eoho.SetProperty("OrganizationID", eoHouse.GetProperty("OrganizationID"));
                eoho.SetProperty("BuildID", BuildId);
                eoho.SetProperty("SimpleHouseNumber", eoHouse.GetProperty("Name").ToString());
                eoho.SetProperty("Number", eoHouse.GetProperty("Number").ToString());
                eoho.SetProperty("ExternalCode", eoHouse.GetProperty("MasterCode").ToString());
                eoho.SetProperty("FloorNumber", eoHouse.GetProperty("FloorNumber"));
                eoho.SetProperty("Forbidden", eoHouse.GetProperty("Forbidden"));
                eoho.SetProperty("BuildArea", eoHouse.GetProperty("BuildArea"));


                // Links the staging row to a new check row through CheckID, as CheckData does.
                EntityObject eocheck = EntityObjectFactory.GetInstance(this.Context, 419).CreateObject();
                eocheck.SetProperty("sysUserID", this.Context.UserID);
                eocheck.SetProperty("CheckDate", DateTime.Now);
                eocheck.SetProperty("isCheck", true);
                eoHouse.SetProperty("CheckID", eocheck.PrimaryKeyValue);
                               
            }
           
            return ss;
        }

    }
}
