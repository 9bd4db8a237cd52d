/*
 * Pulls building master data from a remote service in paged requests that cover one time window,
 * stores each returned record as a temporary building row, and turns new or edited rows into
 * building definitions with a check report. TransData takes the window from the newest temporary
 * row's EndDate through HttpUtil, then calls GetData for page 1 and for every later page. It
 * commits the shared Context after each good page and rolls back after a failed one. GetData
 * stages rows and hands eligible ones to SyncCheck every 50 records and once at the end. CheckData
 * promotes rows picked by id and stops at the first problem.
 */
using Jallevex.BusinessObject;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Runtime.BusiLogic;
using MasterDataModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Jallevex.Common;
using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.MasterData
{
    /// <summary>
    /// Every method works on the inherited this.Context as one unit of work, so a SaveChanges,
    /// RejectChanges or Clear in one method also acts on rows staged by another.
    /// </summary>
    public class BuildTempData : RuntimeBusiLogic
    {
        /// <summary>
        /// 数据转换
        /// </summary>
        /// <returns></returns>
        public String TransData()
        {
            // Any exception is rethrown as a plain Exception whose message joins the original
            // message and stack trace, so callers cannot catch by exception type.
            try
            {
                EntityObjectFactory eofTemp = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.HBuildTempData_HE);
                FetchSpecification fs = new FetchSpecification(eofTemp.EntityMap);
                // FetchLimit 1 with a descending EndDate sort returns only the temporary row whose
                // EndDate is latest, which marks where the last sync stopped.
                fs.FetchLimit = 1;
                fs.AddSortProperty("EndDate", SortDirection.DESCENDING);
                EntityObjectList lstResult = eofTemp.Find(fs);
                EntityObject eo = null;
                if (lstResult != null && lstResult.Count > 0)
                {
                    eo = lstResult[0];
                }
                // When no temporary row exists, eo is null and the window starts at the current
                // time. For example, a last EndDate of 08:00 with the clock at 23:00 gives 08:00
                // to 20:00, and with the clock at 15:00 it gives 08:00 to 15:00.
                string begin = HttpUtil.GetBeginDate(eo);
                string end = HttpUtil.GetEndDate(begin);
                // GetData both fetches page 1 and stages its rows in Context, so the result check
                // below decides whether those staged rows are kept.
                ESBRequest eolResult = this.GetData(1, begin, end);
                // Success means RESULT equals "S" in any letter case; any other outcome takes the
                // failure branch and returns the service's DESC.
                if (eolResult.ESB != null && eolResult.ESB.RESULT != null && eolResult.ESB.RESULT.ToUpper() == "S")
                {
                    // Rows staged by page 1 are committed before further pages are fetched, so a
                    // later page failure cannot roll them back.
                    this.Context.SaveChanges();
                    //同步分页数据
                    int totalPage = 0;
                    if (eolResult.ESB.DATA != null && eolResult.ESB.DATA.SPLITPAGE != null)
                    {
                        // TOTALPAGES arrives as a string; text that does not parse leaves
                        // totalPage at 0, so only page 1 is processed.
                        int.TryParse(eolResult.ESB.DATA.SPLITPAGE.TOTALPAGES, out totalPage);
                        if (totalPage > 1)
                        {
                            string pageError = string.Empty;
                            // Pages 2 to totalPage are fetched in order. A failed page rolls back
                            // only the changes still pending, because GetData has already saved
                            // each full 50-record batch. Its message is collected and the loop
                            // goes on. With totalPage 4 and page 3 failing, pages 1, 2 and 4 are
                            // saved and the result names page 3.
                            for (int i = 2; i <= totalPage; i++)
                            {
                                ESBRequest pageResult = GetData(i, begin, end);
                                if (pageResult.ESB == null || pageResult.ESB.RESULT == null || pageResult.ESB.RESULT.ToUpper() != "S")
                                {
                                    this.Context.RejectChanges();
                                    pageError += string.Format("第{0}页:{1};", i, pageResult.ESB == null ? "" : pageResult.ESB.DESC);
                                    continue;
                                }
                                this.Context.SaveChanges();
                            }
                            // Any failed page returns a failure text even though the other pages
                            // were saved, and the success log entry is skipped.
                            if (!string.IsNullOrEmpty(pageError))
                                return string.Format("获取数据失败:{0}", pageError);
                        }
                        // Reports TOTALNUMBER and the cut-off time. When end is earlier than now,
                        // the window was capped at 12 hours and more data remains, so a hint to
                        // fetch again is appended. Otherwise the current time is shown as the
                        // cut-off.
                        string msg = string.Format("成功查询到{0}条数据，查询截止时间为{1}{2}", eolResult.ESB.DATA.SPLITPAGE.TOTALNUMBER
                            , Convert.ToDateTime(end) < DateTime.Now ? end : DateTime.Now.ToString("yyy-MM-dd HH:mm:ss")
                            , Convert.ToDateTime(end) < DateTime.Now ? ",查询截止时间小于当前时间，可继续获取数据" : "");
                        LogHelper.Write("MasterData_Log", "build", msg);
                        return msg;
                    }
                    else
                    {
                        // With no paging block, the result counts as zero records. The newest
                        // temporary row's EndDate moves forward to end, so the next run starts
                        // after this empty window instead of asking for it again. This needs an
                        // existing row and an end that is not in the future.
                        if (eo != null && Convert.ToDateTime(end) <= DateTime.Now)
                        {
                            eo.SetProperty("EndDate", end);
                            this.Context.SaveChanges();
                        }
                        return string.Format("成功查询到{0}条数据", 0);
                    }
                }
                else
                    return string.Format("获取数据失败:{0}", eolResult.ESB.DESC);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + ex.StackTrace);
            }
        }
        /// <summary>
        /// Sends one page request for the window to HttpUtil.Invoke("build"), stages a temporary
        /// row per returned record, and promotes eligible rows through SyncCheck. Failures inside
        /// the try are returned as RESULT "E" with the message in DESC instead of being thrown.
        /// </summary>
        public ESBRequest GetData(int currentPage, string begin, string end)
        {
            ESBRequest requestResult = new ESBRequest();
            EntityObjectFactory eofProj = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.OrganizationDefine_HE);
            EntityObjectFactory eofBuild = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.HBuildTempData_HE);

            ESBRequest requestModel = new ESBRequest();
            requestModel.ESB = new DATARequest();
            requestModel.ESB.DATA = new DATAINFOSRequest();
            List<LASTMODIFYRECORDTIMERequest> listModifytime = new List<LASTMODIFYRECORDTIMERequest>();
            // The window travels as one "begin~end" string in LASTMODIFYRECORDTIME, and PUUID
            // carries end.
            listModifytime.Add(new LASTMODIFYRECORDTIMERequest { LASTMODIFYRECORDTIME = string.Format("{0}~{1}", begin, end) });
            requestModel.ESB.DATA.DATAINFOS = new DATAINFORequest();
            requestModel.ESB.DATA.DATAINFOS.DATAINFO = listModifytime;
            requestModel.ESB.DATA.DATAINFOS.PUUID = end;
            requestModel.ESB.DATA.SPLITPAGE = new SPLITPAGERequest();
            // Page size comes from Common.pageSize, and the 1-based page number is sent as text.
            requestModel.ESB.DATA.SPLITPAGE.COUNTPERPAGE = Common.pageSize;
            requestModel.ESB.DATA.SPLITPAGE.CURRENTPAGE = currentPage.ToString();

            try
            {
                // Every "DATAINFO" in the response becomes "Build_DATAINFO". That also turns
                // "DATAINFOS" into "Build_DATAINFOS", which the second Replace restores. So
                // {"DATAINFOS":{"DATAINFO":[...]}} deserializes as DATAINFOS.Build_DATAINFO. When
                // Invoke returns error text instead of JSON, deserialization fails into the catch.
                requestResult = JsonConvert.DeserializeObject<ESBRequest>(HttpUtil.Invoke("build", JsonConvert.SerializeObject(requestModel)).Replace("DATAINFO", "Build_DATAINFO").Replace("Build_DATAINFOS", "DATAINFOS"));
                // count holds the records staged since the last batch flush.
                int count = 0;
                if (requestResult.ESB != null && requestResult.ESB.RESULT.ToUpper() == "S")
                {
                    if (requestResult.ESB.DATA != null && requestResult.ESB.DATA.DATAINFOS.Build_DATAINFO != null)
                    {
                        string syncMsg = string.Empty;
                        string msg = string.Empty;//记录未找到管理区的信息
                        List<EntityObject> eolInfo = new List<EntityObject>();
                        foreach (var build in requestResult.ESB.DATA.DATAINFOS.Build_DATAINFO)
                        {
                            // The organization is matched by DESC5. Unmatched codes are only
                            // gathered for one log line; the record is still stored, with
                            // OrganizationID 0.
                            EntityObject eoProjTemp = eofProj.FindFirst("ExternalCode={0}", build.DESC5);
                            if (eoProjTemp == null)
                            {
                                msg += build.DESC5 + ",";
                            }
                            EntityObject eo = eofBuild.CreateObject();
                            eo.SetProperty("PreparerID", this.Context.UserID);
                            eo.SetProperty("PreparerDate", DateTime.Now);
                            eo.SetProperty("Number", build.DESC1);
                            eo.SetProperty("Name", build.DESC2);
                            // An empty area is stored as "0" so the later decimal parse has a
                            // value.
                            eo.SetProperty("BuildArea", string.IsNullOrEmpty(build.DESC6) ? "0" : build.DESC6);
                            bool forbidden = false;
                            if (!string.IsNullOrEmpty(build.DESC7))
                            {
                                // Only a DESC7 of "0" after trimming marks the record forbidden;
                                // an empty or any other value leaves it enabled.
                                forbidden = build.DESC7.ToUpper().Trim() == "0" ? true : false;
                            }

                            // The first character of CODE is dropped to form MasterCode. An empty
                            // CODE makes Substring throw, which turns the whole page into RESULT
                            // "E".
                            eo.SetProperty("MasterCode", build.CODE.Substring(1));
                            eo.SetProperty("MasterParentCode", build.DESC5);
                            eo.SetProperty("Forbidden", forbidden);
                            eo.SetProperty("BeginDate", begin);
                            eo.SetProperty("EndDate", end);
                            // The full source record is kept as JSON next to the mapped fields.
                            eo.SetProperty("ReturnData", JsonConvert.SerializeObject(build));
                            eo.SetProperty("OrganizationID", eoProjTemp == null ? 0 : (int)eoProjTemp.PrimaryKeyValue);
                            // A forbidden record becomes commit_del whatever its VERSION. Only
                            // commit_new and commit_edit rows are queued for SyncCheck, so deleted
                            // records stay as temporary rows only.
                            eo.SetProperty("Status", HttpUtil.GetStatus(build.VERSION, forbidden));
                            if ((int)eo.GetProperty("Status") == (int)Enumerations.Enum_CommitStatus.commit_new
                                || (int)eo.GetProperty("Status") == (int)Enumerations.Enum_CommitStatus.commit_edit)
                            {
                                eolInfo.Add(eo);
                            }
                            count += 1;
                            // Every 50 records, the batch is promoted first so the new buildings
                            // and CheckID links go into the same SaveChanges. Clear then drops
                            // tracked objects to keep the Context small.
                            if (count >= 50)
                            {
                                syncMsg += this.SyncCheck(eolInfo);
                                eolInfo.Clear();
                                this.Context.SaveChanges();
                                this.Context.Clear();
                                count = 0;
                            }
                        }
                        // The remaining batch is promoted but not saved here. The caller's
                        // SaveChanges commits it, or its RejectChanges discards it.
                        if (eolInfo.Count > 0)
                        {
                            syncMsg += this.SyncCheck(eolInfo);
                        }
                        if (!string.IsNullOrEmpty(msg))
                        {
                            LogHelper.Write("MasterData_Log", "build", "组织机构扩展编码:" + msg.TrimEnd(',') + "未找到对应关联关系，请联系管理员");
                        }
                        if (!string.IsNullOrEmpty(syncMsg))
                        {
                            LogHelper.Write("MasterData_Log", "build", "syncMsg:" + syncMsg);
                        }
                    }
                    else
                    {
                        LogHelper.Write("MasterData_Log", "build", "获取数据失败：" + requestResult.ESB.DESC);
                    }
                }
                else
                {
                    LogHelper.Write("MasterData_Log", "build", "获取数据失败：" + requestResult.ESB.DESC);
                }
            }
            catch (Exception ex)
            {
                string msg = "获取数据失败：" + ex.Message + ex.StackTrace;
                LogHelper.Write("MasterData_Log", "build", msg);
                // The returned object always ends up with an ESB whose RESULT is "E", so the
                // caller's success check fails and DESC carries the error.
                if (requestResult == null)
                    requestResult = new ESBRequest();
                if (requestResult.ESB == null)
                    requestResult.ESB = new DATARequest();
                requestResult.ESB.RESULT = "E";
                requestResult.ESB.DESC = msg;
            }

            return requestResult;
        }

        /// <summary>
        /// 审核时同步数据
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public String CheckData(List<int> ids)
        {
            // Promotes the temporary rows with the given ids into building definitions during
            // review. It returns at the first already-checked row or missing community or
            // organization. No rollback happens on those returns, and batches already saved stay
            // saved.
            string Msg = "";
            try
            {
                EntityObjectFactory eofBuild = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.HBuildDefine_HE);
                EntityObjectFactory eofProj = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.CommunityInformationDefine_HE);
                EntityObjectFactory eofOrg = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.OrganizationDefine_HE);
                string strMsg = string.Empty;
                decimal buildArea = 0;
                int count = 0;
                foreach (int id in ids)
                {
                    EntityObject eo = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.HBuildTempData_HE).FindObject(id);
                    // A positive CheckID means the row was already promoted, either here or by
                    // SyncCheck, so reviewing it twice is refused.
                    if ((int)eo.GetProperty("CheckID") > 0)
                    {
                        return "记录[" + eo.GetProperty("Name").ToString() + "]审核失败：该记录已经被审核";
                    }
                    strMsg += eo.GetProperty("Name").ToString() + ",";
                    // The building is matched by ExternalCode equal to the row's MasterCode; when
                    // none exists, a new building is created.
                    EntityObject eoNew = eofBuild.FindFirst("ExternalCode={0}", eo.GetProperty("MasterCode").ToString());
                    if (eoNew == null)
                        eoNew = eofBuild.CreateObject();
                    EntityObject eoProj = eofProj.FindFirst("ExternalCode={0}", eo.GetProperty("MasterParentCode"));
                    if (eoProj != null)
                    {
                        eoNew.SetProperty("CommunityID", eoProj.PrimaryKeyValue);
                    }
                    else
                    {
                        return string.Format("未找到扩展编码为{0}的管理区信息", eo.GetProperty("MasterParentCode").ToString());
                    }
                    Msg += eo.GetProperty("Name").ToString() + ",";
                    eoNew.SetProperty("Name", eo.GetProperty("Name").ToString());
                    eoNew.SetProperty("Number", eo.GetProperty("Number").ToString());
                    eoNew.SetProperty("Description", eo.GetProperty("Description").ToString());
                    eoNew.SetProperty("Forbidden", eo.GetProperty("Forbidden"));
                    eoNew.SetProperty("ExternalCode", eo.GetProperty("MasterCode"));
                    // OrganizationID 0 means no match was found at fetch time, so the lookup by
                    // MasterParentCode is tried again now.
                    int orgID = (int)eo.GetProperty("OrganizationID");
                    if (orgID == 0)
                    {
                        EntityObject eoOrg = eofOrg.FindFirst("ExternalCode={0}", eo.GetProperty("MasterParentCode"));
                        if (eoOrg == null)
                        {
                            return string.Format("未找到扩展编码为{0}的组织机构信息", eo.GetProperty("MasterParentCode").ToString());
                        }
                        orgID = (int)eoOrg.PrimaryKeyValue;
                    }
                    eoNew.SetProperty("OrganizationID", orgID);
                    if (!string.IsNullOrEmpty(eo.GetProperty("BuildArea").ToString()))
                    {
                        buildArea = 0;
                        // TryParse leaves buildArea at 0 when the text is not a number, so a bad
                        // area is stored as 0.
                        decimal.TryParse(eo.GetProperty("BuildArea").ToString(), out buildArea);
                        eoNew.SetProperty("BuildArea", buildArea);
                    }
                    EntityObject eoCheckReport = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.BasSysPortsCheckReport_HE).CreateObject();
                    eoCheckReport.SetProperty("sysUserID", this.Context.UserID);
                    eoCheckReport.SetProperty("CheckDate", DateTime.Now);
                    eoCheckReport.SetProperty("isCheck", true);
                    // The row is linked to the report through the key the new report object holds
                    // right after CreateObject, which also marks the row as reviewed for the check
                    // above.
                    eo.SetProperty("CheckID", eoCheckReport.PrimaryKeyValue);
                    count += 1;
                    // Saves and clears every 50 rows, the same batching as GetData.
                    if (count >= 50)
                    {
                        this.Context.SaveChanges();
                        this.Context.Clear();
                        count = 0;
                    }
                }
                if (count > 0)
                {
                    this.Context.SaveChanges();
                }
                return "记录[" + Msg.TrimEnd(',') + "]完成同步成功";
            }
            catch (Exception ex)
            {
                // Any exception discards unsaved changes and is returned as message text plus
                // stack trace instead of being thrown.
                this.Context.RejectChanges();
                return ex.Message + ex.StackTrace;
            }
        }

        /// <summary>
        /// 定时任务生成档案
        /// </summary>
        /// <param name="eolTemp"></param>
        /// <returns></returns>
        public string SyncCheck(List<EntityObject> eolTemp)
        {
            // Promotes staged rows for the scheduled sync and never saves; the caller commits.
            // Unlike CheckData, a row that fails a check is skipped and its reason is added to the
            // returned text, separated by commas.
            string Msg = "";
            EntityObjectFactory eofBuild = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.HBuildDefine_HE);
            EntityObjectFactory eofProj = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.CommunityInformationDefine_HE);
            EntityObjectFactory eofOrg = EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.OrganizationDefine_HE);
            foreach (EntityObject eo in eolTemp)
            {
                EntityObject eoNew = eofBuild.FindFirst("ExternalCode={0}", eo.GetProperty("MasterCode").ToString());
                bool isNew = (int)eo.GetProperty("Status") == (int)Enumerations.Enum_CommitStatus.commit_new;
                // An edit whose building does not exist yet is reported, not created. Only
                // commit_new rows may create a building.
                if (eoNew == null && !isNew)
                {
                    Msg += string.Format("未找到扩展编码为{0}的楼宇信息", eo.GetProperty("MasterCode").ToString()) + ",";
                    continue;
                }
                EntityObject eoProj = eofProj.FindFirst("ExternalCode={0}", eo.GetProperty("MasterParentCode"));
                if (eoProj == null)
                {
                    Msg += string.Format("未找到扩展编码为{0}的管理区信息", eo.GetProperty("MasterParentCode").ToString()) + ",";
                    continue;
                }
                // As in CheckData, OrganizationID 0 falls back to the organization matched by
                // MasterParentCode.
                int orgID = (int)eo.GetProperty("OrganizationID");
                if (orgID == 0)
                {
                    EntityObject eoOrg = eofOrg.FindFirst("ExternalCode={0}", eo.GetProperty("MasterParentCode"));
                    if (eoOrg == null)
                    {
                        Msg += string.Format("未找到扩展编码为{0}的组织机构信息", eo.GetProperty("MasterParentCode").ToString()) + ",";
                        continue;
                    }
                    orgID = (int)eoOrg.PrimaryKeyValue;
                }
                // A new building is created only once its checks pass, so a refused record leaves no blank row.
                if (isNew)
                    eoNew = eofBuild.CreateObject();
                eoNew.SetProperty("CommunityID", eoProj.PrimaryKeyValue);

                eoNew.SetProperty("Name", eo.GetProperty("Name").ToString());
                eoNew.SetProperty("Number", eo.GetProperty("Number").ToString());
                eoNew.SetProperty("Description", eo.GetProperty("Description").ToString());
                eoNew.SetProperty("Forbidden", eo.GetProperty("Forbidden"));
                eoNew.SetProperty("ExternalCode", eo.GetProperty("MasterCode"));
                eoNew.SetProperty("OrganizationID", orgID);
                if (!string.IsNullOrEmpty(eo.GetProperty("BuildArea").ToString()))
                {
                    decimal buildArea;
                    buildArea = 0;
                    decimal.TryParse(eo.GetProperty("BuildArea").ToString(), out buildArea);
                    eoNew.SetProperty("BuildArea", buildArea);
                }

                EntityObject eoCheckReport = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, (int)Enumerations.Enum_EntityID.BasSysPortsCheckReport_HE).CreateObject();
                eoCheckReport.SetProperty("sysUserID", this.Context.UserID);
                eoCheckReport.SetProperty("CheckDate", DateTime.Now);
                eoCheckReport.SetProperty("isCheck", true);
                // Setting CheckID marks the row as promoted, so CheckData later refuses to promote
                // it again.
                eo.SetProperty("CheckID", eoCheckReport.PrimaryKeyValue);
            }
            return Msg;
        }
    }
}
