/*
 * Pulls changed organisation units and projects from two paged ESB interfaces for one
 * modification-time window. Every returned item is stored as a staging record, and those whose
 * Status is 2 are written into the unit and project tables. TransData drives a run: it derives the
 * window from the staging record with the latest EndDate, then fetches the org pages and the
 * project pages, saving and clearing the shared Context between pages. GetOrgData and
 * GetProjectData each turn one page into staging records and pass status-2 batches to SyncCheck,
 * which changes entities but never saves, so callers must save afterwards. CheckData applies the
 * same mapping to staging records chosen by id and saves itself.
 */
using System;
using System.Collections.Generic;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Framework;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.BaseSystem.Data;
using Newtonsoft.Json;
using System.Web;

namespace Jallevex.ExtendPort.Data.MasterData
{
    /// <summary>
    /// 组织机构同步
    /// </summary>
    public class OrgTempData : RuntimeBusiLogic
    {
        /// <summary>
        /// 获取数据并返回状态及描述
        /// </summary>
        /// <returns></returns>
        public string TransData()
        {
            //获取当前任务node_id为2275508的数据,如果遥控扫描间隔时间内有多个数据，取最新的
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 2275508);
            // Only the one staging record with the newest EndDate is wanted: sorting descending
            // with FetchLimit 1 picks it, and rec stays null when the table is empty.
            FetchSpecification fetch = new FetchSpecification(factory.EntityMap);
            fetch.FetchLimit = 1;
            fetch.AddSortProperty("EndDate", SortDirection.DESC);
            EntityObjectList pRec = factory.Find(fetch);
            EntityObject rec = null;
            if (pRec != null && pRec.Count > 0)
            {
                rec = pRec[0];
            }
            // The window is derived from that record, which may be null here. The same begin and
            // end strings are sent for every page of both interfaces and written into each staging
            // row, so all pages of one run share one window.
            string begin = HttpUtil.GetBeginDate(rec);
            string end = HttpUtil.GetEndDate(begin);

            // Inside GetOrgData, page 1 is already turned into staging records and unit changes;
            // nothing of it is written until the SaveChanges just below.
            MasterDataModel.ESBRequest esbRequest = GetOrgData(1, begin, end);//调取方法解析«主数据管理平台组织机构接口
            // RESULT is compared case-insensitively with S, and a missing ESB or RESULT counts as
            // failure and goes to the else branch.
            if (esbRequest.ESB != null && esbRequest.ESB.RESULT != null && esbRequest.ESB.RESULT.ToUpper() == "S")
            {
                //先保存组织机构
                this.Context.SaveChanges();
                // Totals start at 0, and int.TryParse also leaves 0 when TOTALPAGES or TOTALNUMBER
                // is not a number. A bad page count therefore skips the extra pages, and a bad
                // total reports 0 records.
                int totalPage = 0;
                int totalPageProject = 0;
                int sumOrg = 0;
                int sumProject = 0;
                // One error text collects failures from both the org and the project loops. If
                // anything lands here, the run ends with the failure message even though the pages
                // that succeeded were saved.
                string pageError = string.Empty;
                // A response without DATA or SPLITPAGE is treated as having no data and handled in
                // the else branch further down.
                if (esbRequest.ESB.DATA != null && esbRequest.ESB.DATA.SPLITPAGE != null)
                {

                    int.TryParse(esbRequest.ESB.DATA.SPLITPAGE.TOTALPAGES, out totalPage);
                    int.TryParse(esbRequest.ESB.DATA.SPLITPAGE.TOTALNUMBER, out sumOrg);
                    if (totalPage > 1)
                    {
                        // Page 1 was already fetched and processed above, so the loop starts at 2.
                        // A failed page is rolled back and reported, and the page count is never
                        // re-read.
                        for (int i = 2; i <= totalPage; i++)
                        {
                            MasterDataModel.ESBRequest pageResult = GetOrgData(i, begin, end);
                            if (pageResult.ESB == null || pageResult.ESB.RESULT == null || pageResult.ESB.RESULT.ToUpper() != "S")
                            {
                                this.Context.RejectChanges();
                                // Each entry pairs the page number with the interface's DESC, e.g.
                                // a failure on page 3 appends 第3页:desc; and a missing ESB leaves
                                // the description empty.
                                pageError += string.Format("第{0}页:{1};", i, pageResult.ESB == null ? "" : pageResult.ESB.DESC);
                                continue;
                            }
                            //再次保存组织机构
                            this.Context.SaveChanges();
                            // Clearing after each saved page keeps the Context from holding every
                            // page's entities at once.
                            this.Context.Clear();
                        }
                    }

                    // Writes anything still pending before the project fetch starts, so org and
                    // project work do not end up in one unsaved batch.
                    this.Context.SaveChanges();
                    this.Context.Clear();

                    // No save follows this call, so the page-1 project changes stay pending until
                    // the next successful project page or the save after the loop.
                    MasterDataModel.ESBRequest esbRequests = GetProjectData(1, begin, end);//调取方法解析«主数据管理平台项目信息接口
                    // Unlike the org call, a failed project page 1 is not added to pageError. The
                    // run only skips the project loop and goes on to the summary, leaving
                    // sumProject at 0.
                    if (esbRequests.ESB != null && esbRequests.ESB.RESULT != null && esbRequests.ESB.RESULT.ToUpper() == "S" && esbRequests.ESB.DATA != null && esbRequests.ESB.DATA.SPLITPAGE != null)
                    {
                        int.TryParse(esbRequests.ESB.DATA.SPLITPAGE.TOTALPAGES, out totalPageProject);
                        int.TryParse(esbRequests.ESB.DATA.SPLITPAGE.TOTALNUMBER, out sumProject);
                        if (totalPageProject > 1)
                        {
                            for (int i = 2; i <= totalPageProject; i++)
                            {
                                MasterDataModel.ESBRequest pageResult = GetProjectData(i, begin, end);
                                if (pageResult.ESB == null || pageResult.ESB.RESULT == null || pageResult.ESB.RESULT.ToUpper() != "S")
                                {
                                    this.Context.RejectChanges();
                                    pageError += string.Format("第{0}页:{1};", i, pageResult.ESB == null ? "" : pageResult.ESB.DESC);
                                    continue;
                                }
                                this.Context.SaveChanges();
                                this.Context.Clear();
                            }
                        }
                    }

                    // Final save for the project pages; when the project loop did not run, this is
                    // what writes the page-1 project changes.
                    this.Context.SaveChanges();
                    this.Context.Clear();
                    // Any page error, org or project, replaces the summary with the failure text
                    // and skips the log entry.
                    if (!string.IsNullOrEmpty(pageError))
                        return string.Format("获取数据失败:{0}", pageError);
                    // The reported cut-off is end when end is already in the past, otherwise the
                    // current time, and the hint that more data can be fetched is added only in
                    // the past case. sumOrg and sumProject are the interface's TOTALNUMBER values,
                    // not counts of stored records.
                    string ret = string.Format("成功查询到{0}条数据；其中人事组织{1}条，项目信息{2}条，查询截止时间为{3}{4}", sumOrg + sumProject, sumOrg, sumProject, Convert.ToDateTime(end) < DateTime.Now ? end : DateTime.Now.ToString("yyy-MM-dd HH:mm:ss"), Convert.ToDateTime(end) < DateTime.Now ? ",查询截止时间小于当前时间，可继续获取数据" : "");
                    LogHelper.Write("MasterData_Log", "org", ret);

                    return ret;
                }
                else
                {
                    // With no paging data, the latest staging record's EndDate is moved to end,
                    // but only when end is not in the future. The next run's newest-EndDate lookup
                    // then sees the advanced value; with no staging record at all, nothing is
                    // written.
                    if (rec != null && Convert.ToDateTime(end) <= DateTime.Now)
                    {
                        rec.SetProperty("EndDate", end);
                        this.Context.SaveChanges();
                        this.Context.Clear();
                    }
                    return string.Format("成功查询到0条数据");
                }
            }
            else
            {
                // When GetOrgData caught an exception, DESC holds the message and stack trace it
                // stored, and that text is returned here.
                return string.Format("获取数据失败:{0}", esbRequest.ESB.DESC);
            }
        }

        /// <summary>
        /// 读取调取ESB组织机构接口的数据转成信息集
        /// </summary>
        public MasterDataModel.ESBRequest GetOrgData(int currentPage, string begin, string end)
        {
            // Starts as an empty response so the catch block has an object to put the error into
            // if the call fails before deserialization.
            MasterDataModel.ESBRequest resultData = new MasterDataModel.ESBRequest();
            //获取调整人事组织的数据保存到本地数据
            EntityObjectFactory factoryOrgAdj = EntityObjectFactory.GetInstance(this.Context, 2275508);
            MasterDataModel.ESBRequest para = new MasterDataModel.ESBRequest();
            para.ESB = new MasterDataModel.DATARequest();
            para.ESB.DATA = new MasterDataModel.DATAINFOSRequest();
            List<MasterDataModel.LASTMODIFYRECORDTIMERequest> enetitylist1 = new List<MasterDataModel.LASTMODIFYRECORDTIMERequest>();
            // The filter is the two window strings joined by a tilde, e.g. begin A and end B
            // become A~B, and PUUID carries end again.
            enetitylist1.Add(new MasterDataModel.LASTMODIFYRECORDTIMERequest { LASTMODIFYRECORDTIME = string.Format("{0}~{1}", begin, end) });
            para.ESB.DATA.DATAINFOS = new MasterDataModel.DATAINFORequest();
            para.ESB.DATA.DATAINFOS.DATAINFO = enetitylist1;
            para.ESB.DATA.DATAINFOS.PUUID = end;  //查询截止时间
            para.ESB.DATA.SPLITPAGE = new MasterDataModel.SPLITPAGERequest();
            // The page size comes from Common.pageSize, and CURRENTPAGE is the 1-based page number
            // TransData passes in.
            para.ESB.DATA.SPLITPAGE.COUNTPERPAGE = Common.pageSize;
            para.ESB.DATA.SPLITPAGE.CURRENTPAGE = currentPage.ToString();
            try
            {
                // The text replacement renames keys. DATAINFOS first becomes Org_DATAINFOS and the
                // second Replace turns it back, while a bare DATAINFO ends as Org_DATAINFO, so the
                // item list binds to Org_DATAINFO and the container keeps DATAINFOS. It is a plain
                // replacement over the whole body.
                resultData = JsonConvert.DeserializeObject<MasterDataModel.ESBRequest>(HttpUtil.Invoke("org", JsonConvert.SerializeObject(para)).Replace("DATAINFO", "Org_DATAINFO").Replace("Org_DATAINFOS", "DATAINFOS"));
                if (resultData.ESB != null && resultData.ESB.RESULT.ToUpper() == "S")
                {

                    // temp counts every item on the page, not only the status-2 ones, so a flush
                    // happens after each 50 items whatever their status.
                    int temp = 0;//保存所有组织机构变量
                    string pan = string.Empty;//保存组织机构变量
                    if (resultData.ESB.DATA != null && resultData.ESB.DATA.DATAINFOS.Org_DATAINFO != null)
                    {
                        List<EntityObject> eolTemp = new List<EntityObject>();
                        foreach (MasterDataModel.OrgDto item in resultData.ESB.DATA.DATAINFOS.Org_DATAINFO)
                        {
                            //验证扩展字段master_code与人事组织表的编码相等的数据，并取出来，进行修改操作
                            //在查出所有组织机构以及项目信息之后验证通过。
                            #region
                            EntityObject eo = factoryOrgAdj.CreateObject();
                            eo.SetProperty("PreparerID", this.Context.UserID);
                            eo.SetProperty("PreparerDate", Toolkit.GetServerTime(this.Context));
                            // Name and Number both take DESC1.
                            eo.SetProperty("Name", item.DESC1);
                            eo.SetProperty("Number", item.DESC1);
                            // Forbidden is true only when DESC13, trimmed and upper-cased, equals
                            // I, e.g. " i " gives true and A gives false; an empty or missing
                            // DESC13 leaves it false.
                            bool forbidden = false;
                            if (!string.IsNullOrEmpty(item.DESC13))
                            {
                                forbidden = item.DESC13.ToUpper().Trim() == "I" ? true : false;
                            }
                            eo.SetProperty("MasterCode", item.CODE);
                            eo.SetProperty("MasterParentCode", item.PARENTCODE);
                            eo.SetProperty("Forbidden", forbidden);
                            // BeginDate and EndDate hold the run's window, so every staging row
                            // from one run carries the same EndDate.
                            eo.SetProperty("BeginDate", begin);
                            eo.SetProperty("EndDate", end);
                            // ReturnData keeps the whole item as JSON alongside the mapped fields.
                            eo.SetProperty("ReturnData", JsonConvert.SerializeObject(item));
                            eo.SetProperty("Description", item.DESC8);
                            eo.SetProperty("OrgType", item.DESC14);//人事组织接口返回的字段里面包含类别名称取出来直接放到表中
                            // Status is computed by HttpUtil.GetStatus from VERSION and the
                            // forbidden flag, and it alone decides whether the record reaches
                            // SyncCheck.
                            eo.SetProperty("Status", HttpUtil.GetStatus(item.VERSION, forbidden));
                            eo.SetProperty("FullPath", string.IsNullOrEmpty(item.DESC21) ? "" : item.DESC21);
                            // Only status-2 records join the batch; any other item stays a staging
                            // row only, which CheckData can still process by id.
                            if ((int)eo.GetProperty("Status") == 2)
                            {
                                eolTemp.Add(eo);
                            }
                            //修改状态：新增1 ,修改2，删除3 根据状态判断，Version为1表示新增数据
                            temp++;
                            //保存记录以免内存溢出
                            if (temp >= 50)
                            {
                                // SyncCheck edits units for the batch and returns their names and
                                // any refusals, which accumulate in pan for one log entry per
                                // page.
                                pan += SyncCheck(eolTemp);
                                //保存数据
                                eolTemp.Clear();
                                // This save writes both the staging rows and SyncCheck's unit
                                // edits, and Clear then drops them from the Context before the
                                // next 50 items.
                                this.Context.SaveChanges();
                                this.Context.Clear();
                                temp = 0;
                            }
                            #endregion
                        }
                        // The last partial batch is synced but not saved here; TransData's
                        // SaveChanges after this call writes it.
                        if (eolTemp.Count > 0)
                        {
                            pan += SyncCheck(eolTemp);
                        }
                    }
                    // A log entry is written only when SyncCheck produced text.
                    if (!string.IsNullOrEmpty(pan))
                    {
                        LogHelper.Write("MasterData_Log", "org", pan);
                    }
                }
                else
                {
                    // A non-S result is logged and returned as it came, leaving TransData to
                    // decide what follows.
                    LogHelper.Write("MasterData_Log", "org", "获取数据失败：" + resultData.ESB.DESC);
                }
            }
            catch (Exception er)
            {
                // The catch logs the message and stack trace, then makes sure resultData and its
                // ESB exist so callers can read DESC. If the failure came before deserialization,
                // resultData is still the empty object from the top, with no RESULT set here, so
                // callers treat the page as failed.
                string ex = "获取数据失败：" + er.Message + er.StackTrace;
                LogHelper.Write("MasterData_Log", "org", ex);
                if (resultData == null)
                    resultData = new MasterDataModel.ESBRequest();
                if (resultData.ESB == null)
                    resultData.ESB = new MasterDataModel.DATARequest();
                resultData.ESB.DESC = ex;
            }

            return resultData;
        }

        /// <summary>
        /// 读取调取ESB项目接口的数据转成信息集
        /// </summary>
        public MasterDataModel.ESBRequest GetProjectData(int currentPage, string begin, string end)
        {
            // Builds the same request as GetOrgData: the A~B window filter, PUUID set to end, the
            // page size and the page number.
            MasterDataModel.ESBRequest para = new MasterDataModel.ESBRequest();
            para.ESB = new MasterDataModel.DATARequest();
            para.ESB.DATA = new MasterDataModel.DATAINFOSRequest();
            List<MasterDataModel.LASTMODIFYRECORDTIMERequest> enetitylist1 = new List<MasterDataModel.LASTMODIFYRECORDTIMERequest>();
            enetitylist1.Add(new MasterDataModel.LASTMODIFYRECORDTIMERequest { LASTMODIFYRECORDTIME = string.Format("{0}~{1}", begin, end) });
            para.ESB.DATA.DATAINFOS = new MasterDataModel.DATAINFORequest();
            para.ESB.DATA.DATAINFOS.DATAINFO = enetitylist1;
            para.ESB.DATA.DATAINFOS.PUUID = end;  //查询截止时间
            para.ESB.DATA.SPLITPAGE = new MasterDataModel.SPLITPAGERequest();
            para.ESB.DATA.SPLITPAGE.COUNTPERPAGE = Common.pageSize;
            para.ESB.DATA.SPLITPAGE.CURRENTPAGE = currentPage.ToString();

            MasterDataModel.ESBRequest esbRequest = new MasterDataModel.ESBRequest();
            //获取调整人事组织的数据保存到本地数据
            EntityObjectFactory factoryOrgAdj = EntityObjectFactory.GetInstance(this.Context, 2275508);
            try
            {
            // Uses the same key trick as GetOrgData, but with OrgProject_DATAINFO, so the item
            // list binds to the project list property.
            esbRequest = JsonConvert.DeserializeObject<MasterDataModel.ESBRequest>(HttpUtil.Invoke("project", JsonConvert.SerializeObject(para)).Replace("DATAINFO", "OrgProject_DATAINFO").Replace("OrgProject_DATAINFOS", "DATAINFOS"));
            // A missing ESB or RESULT throws here and is handled by the catch block below.
            if (esbRequest.ESB.RESULT.ToUpper() == "S")
            {
                int temp = 0;//保存所有项目机构变量
                if (esbRequest.ESB.DATA != null && esbRequest.ESB.DATA.DATAINFOS.OrgProject_DATAINFO != null)
                {
                    string pan = string.Empty;//保存项目机构变量
                    List<EntityObject> eolTemp = new List<EntityObject>();
                    foreach (MasterDataModel.OrgProjectDto item in esbRequest.ESB.DATA.DATAINFOS.OrgProject_DATAINFO)
                    {
                        //验证扩展字段master_code与人事组织表的编码相等的数据，并取出来，进行修改操作
                        //在查出所有组织机构以及项目信息之后验证通过。
                        #region
                        EntityObject eo = factoryOrgAdj.CreateObject();
                        eo.SetProperty("PreparerID", this.Context.UserID);
                        eo.SetProperty("PreparerDate", Toolkit.GetServerTime(this.Context));
                        // Name and Number take DESC3, and the parent code is read from DESC14
                        // rather than a PARENTCODE field.
                        eo.SetProperty("Name", item.DESC3);
                        eo.SetProperty("Number", item.DESC3);
                        bool forbidden = false;
                        if (!string.IsNullOrEmpty(item.DESC31))
                        {
                            // Forbidden is true only when DESC31, trimmed, equals 0, e.g. "0 "
                            // gives true and 1 gives false; an empty value leaves it false.
                            forbidden = item.DESC31.ToUpper().Trim() == "0" ? true : false;
                        }
                        eo.SetProperty("MasterCode", item.CODE);
                        eo.SetProperty("MasterParentCode", item.DESC14);
                        eo.SetProperty("Forbidden", forbidden);
                        eo.SetProperty("BeginDate", begin);
                        eo.SetProperty("EndDate", end);
                        eo.SetProperty("ReturnData", JsonConvert.SerializeObject(item));
                        // A fixed OrgType of project routes the record through the project branch
                        // in SyncCheck and maps to type number 04.
                        eo.SetProperty("OrgType", "project");//项目财务接口返回的只有项目数据，类别为项目类型
                        eo.SetProperty("Status", HttpUtil.GetStatus(item.VERSION, forbidden));
                        eo.SetProperty("FullPath", string.IsNullOrEmpty(item.DESC29) ? "" : item.DESC29);
                        // As with units, only status-2 records go to SyncCheck.
                        if ((int)eo.GetProperty("Status") == 2)
                        {
                            eolTemp.Add(eo);
                        }
                        temp++;
                        // Flushes every 50 items, counted over all items, as in GetOrgData.
                        if (temp >= 50)
                        {
                            pan += SyncCheck(eolTemp);
                            //保存数据
                            eolTemp.Clear();
                            this.Context.SaveChanges();
                            this.Context.Clear();
                            temp = 0;
                        }
                        #endregion
                    }
                    // The last partial batch is synced without a save; TransData's following
                    // SaveChanges writes it.
                    if (eolTemp.Count > 0)
                    {
                        pan += SyncCheck(eolTemp);
                    }
                    if (!string.IsNullOrEmpty(pan))
                    {
                        // Project messages are logged under the same org category as unit
                        // messages.
                        LogHelper.Write("MasterData_Log", "org", pan);
                    }
                    //修改状态：新增1 ,修改2，删除3 根据状态判断，Version为1表示新增数据
                }
            }
            else
            {
                LogHelper.Write("MasterData_Log", "org", "获取项目信息数据失败：" + esbRequest.ESB.DESC);
            }
            }
            catch (Exception er)
            {
                // As in GetOrgData, the response object and its ESB are ensured so TransData can
                // read DESC after a failure.
                string ex = "获取项目信息数据失败：" + er.Message + er.StackTrace;
                LogHelper.Write("MasterData_Log", "org", ex);
                if (esbRequest == null)
                    esbRequest = new MasterDataModel.ESBRequest();
                if (esbRequest.ESB == null)
                    esbRequest.ESB = new MasterDataModel.DATARequest();
                esbRequest.ESB.DESC = ex;
            }
            return esbRequest;
        }

        /// <summary>
        /// 根据信息集的Id取数据，转换成组织机构并审核
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="pID"></param>
        public string CheckData(List<int> ids, int pID = 0)
        {
            // pan collects the names of processed records for the success message.
            string pan = string.Empty;
            try
            {
                EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 392);
                EntityObjectFactory factoryType = EntityObjectFactory.GetInstance(this.Context, 193);
                EntityObjectFactory factoryProject = EntityObjectFactory.GetInstance(this.Context, 207);
                string oType = string.Empty;
                string number = string.Empty;
                int temp = 0;
                foreach (int id in ids)
                {
                    // Each id must name an existing staging record; a null from FindObject makes
                    // the next line throw, which the catch returns as text.
                    EntityObjectFactory faOrgAdj = EntityObjectFactory.GetInstance(this.Context, 2275508);
                    EntityObject processCheck = faOrgAdj.FindObject(id);
                    // Units are matched by ExternalCode equal to the staging MasterCode. Unlike
                    // SyncCheck, a missing unit is created here whatever the Status.
                    EntityObject item = factory.FindFirst("ExternalCode={0}", processCheck.GetProperty("MasterCode").ToString());//如果master_code 存在则修改对应数据或者新增
                    int status = (int)processCheck.GetProperty("Status");//1表示新增数据
                    if (item == null)
                    {
                        item = factory.CreateObject();
                        item.SetProperty("Number", processCheck.GetProperty("Number").ToString());
                    }
                    if (item == null)
                    {
                        return string.Format("未找到扩展编码为{0}的组织机构信息", processCheck.GetProperty("MasterCode").ToString());
                    }
                    pan += processCheck.GetProperty("Name").ToString() + ",";
                    item.SetProperty("Name", processCheck.GetProperty("Name").ToString());
                    item.SetProperty("Description", processCheck.GetProperty("Description").ToString());
                    item.SetProperty("Forbidden", processCheck.GetProperty("Forbidden"));
                    item.SetProperty("ExternalCode", processCheck.GetProperty("MasterCode"));
                    // oType and number are reset for each record so no value from the previous id
                    // carries over.
                    oType = string.Empty;
                    number = string.Empty;
                    oType = processCheck.GetProperty("OrgType").ToString();
                    number = GetOrgTypeNumber(oType);
                    // Project records also get a project row, found or created by the same
                    // MasterCode and tied to the unit through OrganizationID; unlike SyncCheck,
                    // Forbidden is not copied to it.
                    if (oType == "project")
                    {
                        //处理项目数据
                        EntityObject pro = factoryProject.FindFirst("ExternalCode={0}", processCheck.GetProperty("MasterCode").ToString());//如果master_code 存在则修改对应数据或者新增
                        
                        if (pro == null)
                        {
                            pro = factoryProject.CreateObject();
                            if (pro == null)
                            {
                                return string.Format("未找到扩展编码为{0}的管理区信息", processCheck.GetProperty("MasterCode").ToString());
                            }
                        }
                        pro.SetProperty("Name", processCheck.GetProperty("Name").ToString());
                        pro.SetProperty("Number", processCheck.GetProperty("Number").ToString());
                        pro.SetProperty("OrganizationID", item.PrimaryKeyValue);
                        pro.SetProperty("ExternalCode", processCheck.GetProperty("MasterCode"));
                    }
                    // A missing type ends the whole call with an error. Changes since the last
                    // batch save stay unsaved in the Context, because the final SaveChanges is
                    // skipped.
                    EntityObject otype = factoryType.FindFirst("Number={0}", number);
                    if (otype != null)
                    {
                        item.SetProperty("OrganiseTypeID", otype.PrimaryKeyValue);
                    }
                    else
                    {
                        return string.Format("未找到组织机构类别代码为：{0}的数据，请维护相关组织机构类别信息", number);
                    }
                    // Level defaults to 1. A parent found by ExternalCode equal to
                    // MasterParentCode supplies ParentID and its Level plus 1, e.g. a parent at
                    // level 2 makes this unit level 3.
                    int level = 1;//人事组织级别为1
                    if (!string.IsNullOrEmpty(processCheck.GetProperty("MasterParentCode").ToString()))
                    {
                        EntityObject parent = factory.FindFirst("ExternalCode={0}", processCheck.GetProperty("MasterParentCode"));
                        if (parent != null)//如果parend_master_code 存在则在人事组织表存在的数据则新建的数据父节点取人事组织表的结合ID
                        {
                            item.SetProperty("ParentID", parent.PrimaryKeyValue);
                            level = (int)parent.GetProperty("Level") + 1;
                        }
                    }
                    // A non-zero pID overrides ParentID for every id in the list, but Level still
                    // comes from the master-parent lookup, so a unit placed under pID may keep
                    // level 1.
                    if (pID != 0)//如果父节点不为0，则设置对应的id
                    {
                        item.SetProperty("ParentID", pID);
                    }
                    item.SetProperty("Level", level);
                    // A check record is created and its key stored in the staging row's CheckID,
                    // linking the staging record to this approval.
                    EntityObject check = EntityObjectFactory.GetInstance(this.Context, 419).CreateObject();
                    check.SetProperty("sysUserID", this.Context.UserID);
                    check.SetProperty("CheckDate", DateTime.Now);
                    check.SetProperty("isCheck", true);
                    processCheck.SetProperty("CheckID", check.PrimaryKeyValue);
                    // Saves every 50 ids; the remainder is saved after the loop.
                    temp++;
                    if (temp >= 50)
                    {
                        this.Context.SaveChanges();
                        this.Context.Clear();
                        temp = 0;
                    }
                }
                if (temp > 0)
                    this.Context.SaveChanges();
                return "记录[" + pan.TrimEnd(',') + "]完成同步成功";
            }
            catch (Exception ex)
            {
                // Errors come back as text rather than being thrown, so callers have to inspect
                // the returned string.
                return ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// 同步写入组织机构
        /// </summary>
        /// <param name="eolTemp"></param>
        /// <returns></returns>
        public string SyncCheck(List<EntityObject> eolTemp)
        {
            // Works only on entities in the Context and never saves, so every batch is written by
            // the caller's next SaveChanges.
            string pan = string.Empty;
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 392);
            EntityObjectFactory factoryType = EntityObjectFactory.GetInstance(this.Context, 193);
            EntityObjectFactory factoryProject = EntityObjectFactory.GetInstance(this.Context, 207);
            foreach (EntityObject item in eolTemp)
            {
                // Refusals are appended to pan with a trailing comma and the record is skipped, so
                // one bad record does not stop the batch.
                EntityObject eoOrg = factory.FindFirst("ExternalCode={0}", item.GetProperty("MasterCode").ToString());//如果master_code 存在则修改对应数据或者新增
                int status = (int)item.GetProperty("Status");//1表示新增数据
                // A missing unit is allowed only for Status 1. GetOrgData and GetProjectData pass
                // only status-2 records, so for them a missing unit is always reported rather than
                // created.
                if (eoOrg == null && status != 1)
                {
                    pan += string.Format("未找到扩展编码为{0}的组织机构信息", item.GetProperty("MasterCode").ToString()) + ",";
                    continue;
                }
                string oType = item.GetProperty("OrgType").ToString();
                string number = GetOrgTypeNumber(oType);
                // The type number is resolved before anything is changed, so a record with an
                // unknown type leaves no edits.
                EntityObject otype = factoryType.FindFirst("Number={0}", number);
                if (otype == null)
                {
                    pan += string.Format("未找到组织机构类别代码为：{0}的数据，请维护相关组织机构类别信息", number) + ",";
                    continue;
                }
                EntityObject pro = null;
                // For projects, the project row must also exist unless Status is 1. Checking it
                // before any change keeps a refused project from half-updating its unit.
                if (oType == "project")
                {
                    //处理项目数据
                    pro = factoryProject.FindFirst("ExternalCode={0}", item.GetProperty("MasterCode").ToString());//如果master_code 存在则修改对应数据或者新增
                    if (pro == null && status != 1)
                    {
                        pan += string.Format("未找到扩展编码为{0}的管理区信息", item.GetProperty("MasterCode").ToString()) + ",";
                        continue;
                    }
                }
                // A new unit is created only once its checks pass, so a refused record leaves no blank row.
                if (eoOrg == null)
                {
                    eoOrg = factory.CreateObject();
                    eoOrg.SetProperty("Number", item.GetProperty("Number").ToString());
                }
                eoOrg.SetProperty("OrganiseTypeID", otype.PrimaryKeyValue);
                pan += item.GetProperty("Name").ToString() + ",";
                eoOrg.SetProperty("Name", item.GetProperty("Name").ToString());
                eoOrg.SetProperty("Description", item.GetProperty("Description").ToString());
                eoOrg.SetProperty("Forbidden", item.GetProperty("Forbidden"));
                eoOrg.SetProperty("ExternalCode", item.GetProperty("MasterCode"));
                if (oType == "project")
                {
                    if (pro == null)
                    {
                        pro = factoryProject.CreateObject();
                    }
                    // The project row copies the staging name, number, code and Forbidden flag and
                    // points at the unit through OrganizationID.
                    pro.SetProperty("Name", item.GetProperty("Name").ToString());
                    pro.SetProperty("Number", item.GetProperty("Number").ToString());
                    pro.SetProperty("OrganizationID", eoOrg.PrimaryKeyValue);
                    pro.SetProperty("ExternalCode", item.GetProperty("MasterCode"));
                    pro.SetProperty("Forbidden", item.GetProperty("Forbidden"));
                }
                // Without a matching parent, ParentID is left as it was on an existing unit while
                // Level is reset to 1.
                int level = 1;//人事组织级别为1
                if (!string.IsNullOrEmpty(item.GetProperty("MasterParentCode").ToString()))
                {
                    EntityObject parent = factory.FindFirst("ExternalCode={0}", item.GetProperty("MasterParentCode"));
                    if (parent != null)//如果parend_master_code 存在则在人事组织表存在的数据则新建的数据父节点取人事组织表的结合ID
                    {
                        eoOrg.SetProperty("ParentID", parent.PrimaryKeyValue);
                        level = (int)parent.GetProperty("Level") + 1;
                    }
                }
                eoOrg.SetProperty("Level", level);  
                EntityObject check = EntityObjectFactory.GetInstance(this.Context, 419).CreateObject();
                check.SetProperty("sysUserID", this.Context.UserID);
                check.SetProperty("CheckDate", DateTime.Now);
                check.SetProperty("isCheck", true);
                // The check record's key goes into the staging row's CheckID, marking that record
                // as synced.
                item.SetProperty("CheckID", check.PrimaryKeyValue);
            }
            // Names and refusals each end in a comma, e.g. two synced units A and B give "A,B,".
            return pan;
        }

        /// <summary>
        /// 组织机构类别OA跟接口里面的类别转换
        /// </summary>
        /// <returns></returns>
        public string GetOrgTypeNumber(string temp)
        {
            // Matching is exact and case-sensitive: C gives 08, D gives 11, O or P gives 10, G
            // gives 09 and project gives 04. Any other value, including null, returns an empty
            // code.
            string code = string.Empty;
            if (temp == "C")//包含子类OA中的类型编号
            { 
                code = "08";
            }else if (temp == "D")
            {
                code =  "11";
            }else if (temp == "O" || temp == "P")
            {
                code =  "10";
            }else if(temp == "G")
            {
                code = "09";
            }else if (temp == "project")
            {
                code = "04";
            }
            return code;
        }
    }
}
