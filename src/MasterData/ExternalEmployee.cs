/*
 * Queues employee sync tasks and pushes employee data to an external HTTP service, recording each
 * outcome on the task rows. CallExternalCmd only creates a pending task row (entity 2275438, Statu
 * 0) for one employee, and only when that entity's definition exists and system profile 748 is
 * "1". ReSendEmployeeData loads task rows by ID, collects their related employees and hands both
 * lists to PushEmployeeData. PushEmployeeData builds one EmployeeDataInfo per employee with a
 * usable code, posts them in an EmployeeTransRequest, and writes Statu, FailMsg, TransCount,
 * RequestStr, ResponseStr and BatchCode back to the matching task rows. Task rows are matched to
 * employees by EmployeeID and response entries to employees by CODE, and all of these edits are
 * persisted by one SaveChanges at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.Runtime.BusiLogic;
using Jallevex.MetaData;
using Jallevex.Core.Qualifiers;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.MasterData
{
    /// <summary>
    /// Business logic that also serves as an IExternalCmd handler, working through the Context it
    /// inherits from RuntimeBusiLogic for lookups, new objects and saves.
    /// </summary>
    public class ExternalEmployee: RuntimeBusiLogic,Jallevex.Runtime.BusiLogic.IExternalCmd
    {
        /// <summary>
        /// Returns "" on every path; the push itself happens later in PushEmployeeData, and this
        /// method only creates the pending task row that ReSendEmployeeData can later select by ID.
        /// </summary>
        public string CallExternalCmd(EntityObject eo, EntityObject eor, int CmdType,string WebUrl)
        {
            if (eo == null)
            {
                return "";
            }
            List<EntityObject> eolist = new List<EntityObject>();
            eolist.Add(eo);

            DataEntityFactory defactory = new DataEntityFactory(this.Context);
            // Both this definition lookup and the profile flag must pass before a task row is
            // created; if either fails, nothing is written and "" is returned.
            DataEntity dataentitySyncEmployee = defactory.FindObject(2275438);
            bool openMasterDataInterface = false;
            // A missing profile value leaves the flag false, and only the exact text "1" turns it
            // on.
            if (SystemProfile.GetSystemProfileValueByID(this.Context, 748) != null)
            {
                openMasterDataInterface = SystemProfile.GetSystemProfileValueByID(this.Context, 748).ToString() == "1";
            }
            if (dataentitySyncEmployee != null && openMasterDataInterface)
            {
                //插入任务表
                EntityObject eotask = EntityObjectFactory.GetInstance(this.Context, 2275438).CreateObject();
                // The task row refers to the employee by primary key, which ReSendEmployeeData
                // resolves back with GetRelatedObject("EmployeeID") and PushEmployeeData matches
                // with "EmployeeID={0}".
                eotask.SetProperty("EmployeeID", eo.PrimaryKeyValue);
                eotask.SetProperty("RequestDate", DateTime.Now);
                eotask.SetProperty("Statu", 0);
                eotask.SetProperty("OrganizationID", eo.GetProperty("OrganizationID"));
                // Persists the new task row with Statu 0 before returning.
                this.Context.SaveChanges();
                return "";

            }
            return "";
        }

        /// <summary>
        /// ids is a comma-separated list of task IDs, for example "12,15". Each token is passed as
        /// a string to the IN qualifier, and a task whose EmployeeID resolves to null is left out
        /// of the list it pushes.
        /// </summary>
        public string ReSendEmployeeData(string ids)
        {
            EntityObjectFactory factorytask = EntityObjectFactory.GetInstance(this.Context, 2275438);
            // Each token stays a string in the object array, so "12,15" becomes two values for the
            // ID filter; IDs with no task row simply yield nothing.
            object[] taskids = ids.Split(',');
            InValuesQualifier qffeeds = new InValuesQualifier("ID", taskids);
            EntityObjectList eolsTask = factorytask.Find(qffeeds);
            EntityObjectList eoEployees = new EntityObjectList();
            foreach (EntityObject eo in eolsTask)
            {
                EntityObject eoRelatedEmployee = eo.GetRelatedObject("EmployeeID");
                if (eoRelatedEmployee != null)
                {
                    eoEployees.Add(eoRelatedEmployee);
                }
               
            }
            // The full task list goes along, including tasks whose employee could not be resolved;
            // those rows are only touched if the service rejects the whole batch.
            return PushEmployeeData(eoEployees, eolsTask);
        }

        /// <summary>
        /// Turns the employees into request entries, posts them once as a single batch, and updates
        /// the task rows in eols from both the local code check and the service's reply; returns
        /// the joined per-employee error text or the batch-level DESC, or "" when nothing was sent.
        /// </summary>
        private string PushEmployeeData(EntityObjectList eoEployees,EntityObjectList eols)
        {
            // With no employees, nothing is saved and the task rows keep their current state.
            if (eoEployees == null || eoEployees.Count == 0)
            {
                return "";
            }
            List<EmployeeDataInfo> listEmployees = new List<EmployeeDataInfo>();
            foreach (EntityObject eoEmployee in eoEployees)
            {
                // ExtendCode wins when non-empty; Fjtrsda is used only when ExtendCode is empty
                // and Fjtrsda is neither empty nor "0". For example, ExtendCode null and Fjtrsda
                // "12345678" give "12345678", while Fjtrsda "0" leaves the code empty.
                string extendCode = string.Empty;
                if (eoEmployee.GetProperty("ExtendCode") != null && !string.IsNullOrEmpty(eoEmployee.GetProperty("ExtendCode").ToString()))
                {
                    extendCode = eoEmployee.GetProperty("ExtendCode").ToString();
                }
                else if (eoEmployee.GetProperty("Fjtrsda") != null && !string.IsNullOrEmpty(eoEmployee.GetProperty("Fjtrsda").ToString()) && eoEmployee.GetProperty("Fjtrsda").ToString()!="0")
                {
                    extendCode = eoEmployee.GetProperty("Fjtrsda").ToString();
                }

                // Only codes of exactly eight characters are sent; "1234567" or an empty code
                // marks the employee's task as failed (Statu 2, TransCount + 1) and skips the
                // employee. These marks are saved later, at the early return below or the final
                // save.
                if (extendCode == string.Empty || extendCode.Length!=8)
                {
                    EntityObject eotask = eols.FindFirst("EmployeeID={0}", eoEmployee.PrimaryKeyValue);
                    if (eotask != null)
                    {
                        eotask.SetProperty("FailMsg", "人事档案PS编号未维护");
                        eotask.SetProperty("Statu", 2);
                        eotask.SetProperty("TransCount", Convert.ToInt32(eotask.GetProperty("TransCount")) + 1);

                    }
                    continue;
                }

                EmployeeDataInfo dbd = new EmployeeDataInfo();
                // A GUID with its hyphens removed, so 32 hex characters per entry.
                dbd.UUID= Guid.NewGuid().ToString().Replace("-","");
                dbd.CODE = extendCode;
                // DESC54 carries the local primary key and DESC55 the employee Number.
                dbd.DESC54 = eoEmployee.PrimaryKeyValue.ToString();
                dbd.DESC55 = eoEmployee.GetProperty("Number").ToString();
                // Each date is formatted yyyy-MM-dd and sent as "" when that text contains "1799".
                // A null property converts to DateTime.MinValue and is sent as "0001-01-01", since
                // that text does not contain "1799".
                dbd.DESC57 = Convert.ToDateTime(eoEmployee.GetProperty("HireDate")).ToString("yyyy-MM-dd").Contains("1799") ? "" : Convert.ToDateTime(eoEmployee.GetProperty("HireDate")).ToString("yyyy-MM-dd");
                dbd.DESC58 = Convert.ToDateTime(eoEmployee.GetProperty("SabbaticDate")).ToString("yyyy-MM-dd").Contains("1799") ? "" : Convert.ToDateTime(eoEmployee.GetProperty("SabbaticDate")).ToString("yyyy-MM-dd");
                dbd.DESC59 = Convert.ToDateTime(eoEmployee.GetProperty("FetalEmployeeDate")).ToString("yyyy-MM-dd").Contains("1799") ? "" : Convert.ToDateTime(eoEmployee.GetProperty("FetalEmployeeDate")).ToString("yyyy-MM-dd");
                dbd.DESC60 = Convert.ToDateTime(eoEmployee.GetProperty("RetireDate")).ToString("yyyy-MM-dd").Contains("1799") ? "" :Convert.ToDateTime(eoEmployee.GetProperty("RetireDate")).ToString("yyyy-MM-dd");
                // DimissionDate is sent as the day after the stored date, but the "1799" test is
                // made on the stored date itself.
                dbd.DESC61 = Convert.ToDateTime(eoEmployee.GetProperty("DimissionDate")).ToString("yyyy-MM-dd").Contains("1799") ? "" : Convert.ToDateTime(eoEmployee.GetProperty("DimissionDate")).AddDays(1).ToString("yyyy-MM-dd");
                // These plain properties are sent as "" when they are null.
                dbd.DESC62 = Convert.ToString(eoEmployee.GetProperty("WorkTime"));
                dbd.DESC63 = Convert.ToString(eoEmployee.GetProperty("WorkDepartMent"));
                // Each related lookup sends the related object's Name, or "" when there is no
                // related object; EmployeeTypeID and EmpolyeeTypeID are separate relations filling
                // DESC64 and DESC68.
                dbd.DESC64 = eoEmployee.GetRelatedObject("EmployeeTypeID") != null ? eoEmployee.GetRelatedObject("EmployeeTypeID").GetProperty("Name").ToString() : "";
                dbd.DESC65 = eoEmployee.GetRelatedObject("CompanyEmployeeLevelID") != null ? eoEmployee.GetRelatedObject("CompanyEmployeeLevelID").GetProperty("Name").ToString() : "";
                dbd.DESC66 = Convert.ToString(eoEmployee.GetProperty("Gangwei"));
                dbd.DESC67 = eoEmployee.GetRelatedObject("PostTypeID") != null ? eoEmployee.GetRelatedObject("PostTypeID").GetProperty("Name").ToString() : "";
                dbd.DESC68 = eoEmployee.GetRelatedObject("EmpolyeeTypeID") != null ? eoEmployee.GetRelatedObject("EmpolyeeTypeID").GetProperty("Name").ToString() : "";
                // DESC56 is the city name of the employee's organization, or "" when either the
                // organization or its city is missing.
                if (eoEmployee.GetRelatedObject("OrganizationID") != null)
                {
                    EntityObject org = eoEmployee.GetRelatedObject("OrganizationID");
                    dbd.DESC56 = org.GetRelatedObject("CityID") != null ? org.GetRelatedObject("CityID").GetProperty("Name").ToString() : "";
                   
                }
                else
                {
                    dbd.DESC56 = "";
                }
                listEmployees.Add(dbd);

                // Stores the exact JSON of this entry on the task row, even if the HTTP call later
                // fails.
                EntityObject eotaskItem = eols.FindFirst("EmployeeID={0}",eoEmployee.PrimaryKeyValue);
                if(eotaskItem!=null)
                {
                    eotaskItem.SetProperty("RequestStr", JsonConvert.SerializeObject(dbd));
                }
            }

            // Reached when every employee failed the code check: the failure marks are saved and
            // no request is made.
            if (listEmployees == null||listEmployees.Count==0)
            {
                this.Context.SaveChanges();
                return "";
            }

            // The request nests as ESB.DATA.DATAINFOS.DATAINFO, and PUUID is a fresh batch GUID
            // that later becomes BatchCode on every matched task row.
            var transData = new EmployeeTransRequest();
            transData.ESB = new TempEmployeeTransData();
            transData.ESB.DATA = new EmployeeTransDataInfos();
            transData.ESB.DATA.DATAINFOS = new EmployeeDataInfos();
            transData.ESB.DATA.DATAINFOS.DATAINFO = listEmployees;
            transData.ESB.DATA.DATAINFOS.PUUID = Guid.NewGuid().ToString().Replace("-","");
            // If the configuration cannot be loaded, the exception is thrown before any save, so
            // the code-check failure marks set above are not persisted by this call.
            Common.LoadConfig();
            //配置文件里设置基础数据
            if (Common.config == null)
            {
                throw new Exception("没有找到数据同步参数配置文件MasterDataConfig.xml");
            }

            string url = string.Empty;
            // zyurl, when configured, is used as the whole URL; otherwise the path is appended to
            // baseUrl with no separator added.
            if (Common.config.ContainsKey("zyurl"))
            {
                url = Common.config["zyurl"];
            }
            else
            {
                url = Common.config["baseUrl"] + "receive/rybase_jznew";
            }
            
            
            // Posts the serialized request with the configured usercode and password and parses
            // the reply into EmployeeTransResponse.
            var dataResult = JsonConvert.DeserializeObject<EmployeeTransResponse>
                             (HttpUtil.InvokeHttpService(url, Common.config["usercode"],
                                Common.config["password"], JsonConvert.SerializeObject(transData), "post"));

            string errorMsg = string.Empty;
            // Batch-level success is a RESULT of "S" in either case; any other value sends every
            // task row down the failure branch.
            if (dataResult.ESB.RESULT.ToUpper() == "S")
            {
                // A successful reply with no entries leaves errorMsg empty and leaves the rows
                // sent for sync without any update from the reply.
                if (dataResult.ESB.DATA != null &&
                    dataResult.ESB.DATA.DATAINFOS != null &&
                    dataResult.ESB.DATA.DATAINFOS.DATAINFO != null &&
                    dataResult.ESB.DATA.DATAINFOS.DATAINFO.Count > 0)
                {
                    foreach (var item in dataResult.ESB.DATA.DATAINFOS.DATAINFO)
                    {
                        string s = "ExtendCode={0}";
                        // Response entries are matched back to staff by ExtendCode first, then by
                        // Fjtrsda for a record whose code came from there.
                        EntityObject eoemployee = eoEployees.FindFirst(s, item.CODE);
                        // An entry whose CODE matches neither field still adds to errorMsg on
                        // failure, but no task row changes.
                        if (eoemployee == null)
                        {
                            eoemployee = eoEployees.FindFirst("Fjtrsda={0}", item.CODE);
                        }

                        EntityObject eotaskItem=null;
                        if (eoemployee != null)
                        {
                            
                            // BatchCode, TransDate and ResponseStr are recorded whether the entry
                            // succeeded or failed.
                            eotaskItem = eols.FindFirst("EmployeeID={0}", eoemployee.PrimaryKeyValue);
                            if (eotaskItem != null)
                            {
                                eotaskItem.SetProperty("BatchCode", transData.ESB.DATA.DATAINFOS.PUUID);
                                eotaskItem.SetProperty("TransDate", DateTime.Now);
                                eotaskItem.SetProperty("ResponseStr", JsonConvert.SerializeObject(item));
                            }
                        }
                       
                        // Any SYNSTATUS other than "0", including null, counts as a failure;
                        // messages are joined with a full-width semicolon, and the trailing one is
                        // trimmed after the loop, so two failures give "A；B".
                        if (item.SYNSTATUS != "0")
                        {
                            errorMsg += string.Format("职员【{0}】推送失败，错误信息：{1}；", item.CODE, item.SYNRESULT);
                            if (eotaskItem != null)
                            {
                                eotaskItem.SetProperty("Statu", 2);
                                eotaskItem.SetProperty("FailMsg", item.SYNRESULT);
                                eotaskItem.SetProperty("TransCount", Convert.ToInt32(eotaskItem.GetProperty("TransCount")) + 1);

                            }
                           
                        }
                        else
                        {
                            // Success sets Statu 1 and leaves TransCount unchanged.
                            if (eotaskItem != null)
                            {
                                eotaskItem.SetProperty("Statu", 1);
                            }
                        }
                        
                    }

                    errorMsg = errorMsg.TrimEnd('；');
                }
            }
            else
            {
                // Every task row in eols is marked failed with the batch DESC, so a row already
                // failed by the code check has its TransCount raised a second time in the same
                // call.
                errorMsg = dataResult.ESB.DESC;
                foreach (EntityObject eotaskItem in eols)
                {
                    eotaskItem.SetProperty("Statu", 2);
                    eotaskItem.SetProperty("FailMsg", dataResult.ESB.DESC);
                    eotaskItem.SetProperty("TransCount", Convert.ToInt32(eotaskItem.GetProperty("TransCount")) + 1);

                }
            }
            // One save covers the code-check marks, RequestStr values and the reply results.
            this.Context.SaveChanges();
            return errorMsg; 
        }
    }

    /// <summary>
    /// Outgoing envelope; Newtonsoft serializes the property names unchanged as JSON keys, giving
    /// ESB.DATA.DATAINFOS.
    /// </summary>
    public class EmployeeTransRequest
    {
        public TempEmployeeTransData ESB { get; set; }
    }
    public class TempEmployeeTransData
    {
        public EmployeeTransDataInfos DATA { get; set; }
    }
    public class EmployeeTransDataInfos
    {
        /// <summary>
        /// 数据信息列表
        /// </summary>
        public EmployeeDataInfos DATAINFOS { get; set; }
    }
    public class EmployeeDataInfos
    {
        public List<EmployeeDataInfo> DATAINFO { get; set; }

        public string PUUID { get; set; }
    }
    /// <summary>
    /// One outgoing employee entry; CODE is the eight-character code and UUID a per-entry GUID,
    /// while DESC54 to DESC68 carry the values filled in PushEmployeeData.
    /// </summary>
    public class EmployeeDataInfo
    {
        /// <summary>
        /// 员工编码
        /// </summary>
        public string CODE { get; set; }

        public string DESC54 { get; set; }

        public string DESC55 { get; set; }

        public string DESC56 { get; set; }

        public string DESC57 { get; set; }

        public string DESC58 { get; set; }

        public string DESC59 { get; set; }

        public string DESC60 { get; set; }

        public string DESC61 { get; set; }

        public string DESC62 { get; set; }

        public string DESC63 { get; set; }

        public string DESC64 { get; set; }

        public string DESC65 { get; set; }

        public string DESC66 { get; set; }

        public string DESC67 { get; set; }

        public string DESC68 { get; set; }
        /// <summary>
        /// 唯一编码
        /// </summary>
        public string UUID { get; set; }
    }

    /// <summary>
    /// Reply envelope: RESULT "S" means the batch was accepted and DESC is the batch failure text;
    /// per-entry SYNSTATUS "0" means success, with SYNRESULT giving the failure text.
    /// </summary>
    public class EmployeeTransResponse
    {
        public TempEmployeeTransResult ESB { get; set; }
    }

    public class TempEmployeeTransResult
    {
        public string RESULT { get; set; }
        public string DESC { get; set; }
        public EmployeeTransDataRspInfos DATA { get; set; }
    }
    public class EmployeeTransDataRspInfos
    {
        public EmployeeDataRspInfos DATAINFOS { get; set; }
       
    }
    public class EmployeeDataRspInfos
    {
        public List<EmployeeDataResult> DATAINFO { get; set; }

        public string PUUID { get; set; }
    }
    public class EmployeeDataResult
    {
        /// <summary>
        /// 员工编码
        /// </summary>
        public string CODE { get; set; }
        /// <summary>
        /// 唯一编码
        /// </summary>
        public string UUID { get; set; }

        public string SYNSTATUS { get; set; }

        public string SYNRESULT { get; set; }
    }
}
