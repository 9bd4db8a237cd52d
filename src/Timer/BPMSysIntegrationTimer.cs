/*
 * Monthly job that reads the previous month's checked warehouse bill lines and pushes them to a
 * web service as per-subject inbound and outbound totals, then records what was sent. The timer
 * entry point, PlayFunction, checks the main config and today's export marker in IsMeetCondition.
 * ToSendData then runs GetOrgAndWareHouse, GetToSendData, AssembleSendData and SendData in that
 * order, and SendData calls CreatHistory for each group the service accepts. AssembleSendData also
 * serves ManualPus, which takes a caller-supplied query, so both paths share the same grouping,
 * duplicate check and history writing. Progress and errors go to two daily text files through
 * WriteLog and WriteErrLog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Jallevex.Common;
using Jallevex.Common.Enum;
using Jallevex.Core;
using System.Collections;
using Jallevex.ExtendPort.Data.BPMWebService;
using System.IO;

namespace Jallevex.ExtendPort.Data.Timer
{
    /// <summary>
    /// Acts as a timer service through TimerBase and ITimerService. It shares GetObjContext,
    /// Context and _htLockTimer with the base, and the push tables read by the duplicate check are
    /// the ones CreatHistory fills.
    /// </summary>
    public class BPMSysIntegrationTimer : TimerBase, ITimerService
    {
        //BPM泛微系统集成———出入库单推送
        public void PlayFunction(List<int> actsetList)
        {
            // Runs one push attempt per account set in actsetList. An account set is skipped if
            // its context cannot be obtained or IsMeetCondition rejects it. Once a push is
            // attempted, a marker row dated today is always written, whether sending succeeded,
            // failed or threw. That marker is what stops later ticks on the same day from pushing
            // again.
            WriteLog("成功进入PlayFunction方法，参数个数：" + actsetList.Count);
            // _htLockTimer is static, so runs of this method are serialized across every instance
            // of the class, not only within this object.
            lock (_htLockTimer)
            {
                foreach(int actset in actsetList)
                {
                    WriteLog("actsetID:" + actset);
                    ObjectContext obj = GetObjContext(actset.ToString());
                    if (obj != null)
                    {
                        WriteLog("获取objectContext OK");
                    }
                    // IsMeetCondition is evaluated only when obj is non-null, because of the
                    // short-circuit &&.
                    if (obj != null && IsMeetCondition(obj))
                    {
                        WriteLog("满足推送条件:");
                        string result = string.Empty;
                        // An exception from gathering or sending is caught here, and its message
                        // becomes the logged result. This keeps the loop running so the remaining
                        // account sets are still processed.
                        try
                        {
                            result = ToSendData(obj);
                        }
                        catch (Exception ex)
                        {
                            result = ex.Message;
                        }

                        // The factory for 2274733 is the same one IsMeetCondition searches by
                        // PushDate. The row created here is what that check later finds.
                        EntityObjectFactory exportMessageFactory = EntityObjectFactory.GetInstance(obj, 2274733);
                        EntityObject exportMessage = exportMessageFactory.CreateObject();
                        // The marker stores only the day ("yyyy-MM-dd"), which matches the string
                        // IsMeetCondition compares against. A second tick on the same day
                        // therefore sees it and returns false.
                        exportMessage.SetProperty("PushDate", DateTime.Now.ToString("yyyy-MM-dd"));
                        exportMessage.SetProperty("Log", result);

                        // This save persists the marker row. History rows are saved separately
                        // inside CreatHistory.
                        obj.SaveChanges();

                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when three things hold. A main config row (IsMainConfig true) exists,
        /// no marker row carries today's date, and the config's Interval equals today's day of the
        /// month. For example, with Interval 15 the push runs on the 15th. The first run that day
        /// writes the marker, so later runs that day get false. An Interval that cannot be
        /// converted to an int also gives false.
        /// </summary>
        private bool IsMeetCondition(ObjectContext obj)
        {
            EntityObjectFactory configFactory = EntityObjectFactory.GetInstance(obj, 2274686);
            EntityObjectFactory exportMessageFactory = EntityObjectFactory.GetInstance(obj, 2274733);
            // Both queries use the entity factories' FindFirst with a positional {0} placeholder
            // and an argument array. Only the first matching row matters.
            EntityObject config =  configFactory.FindFirst("IsMainConfig={0}", new object[]{true});
            EntityObject exportMessage = exportMessageFactory.FindFirst("PushDate={0}", new object[] { DateTime.Now.ToString("yyyy-MM-dd") });

            // Interval must be non-null before conversion. A missing config, an existing marker
            // for today or a null Interval all fall through to false.
            if(config!=null && exportMessage==null&&config.GetProperty("Interval")!=null)
            {
                 try
                 {
                     // Day is in the range 1 to 31, so an Interval outside that range never
                     // matches.
                     if(Convert.ToInt32(config.GetProperty("Interval"))==DateTime.Now.Day)
                     {
                         return true;
                     }
                     return false;
                 }
                 catch(Exception)
                 {
                     return false;
                 }
            }

           return false;
        }

        /// <summary>
        /// Builds the grouped payload for all active organizations and sends it as an automatic
        /// push (isAutoPush true). It returns the combined per-group result text from SendData,
        /// which PlayFunction stores in the marker's Log.
        /// </summary>
        public string ToSendData(ObjectContext obj)
        {
            List<LiXiangMain> lstToSendData = new List<LiXiangMain>();
            
            //获取仓库期间
            GetToSendData(obj,ref lstToSendData);
            WriteLog("拼装出来的要推送数量：" + lstToSendData.Count);
            // This is called even when lstToSendData is empty. SendData then returns an empty
            // string if the config and URL are present, or the configuration error text if they
            // are not.
            string result= SendData(obj, lstToSendData, true);
            WriteLog(result);
            return result;
        }

        /// <summary>
        /// Fills lstData with one query per organization, covering that organization's warehouses
        /// for the month before its current period. lstBillNO is created once here and passed to
        /// every AssembleSendData call. Bills already found in push history are therefore looked up
        /// only once across all organizations.
        /// </summary>
        private void GetToSendData(ObjectContext obj, ref List<LiXiangMain> lstData)
        {
            Dictionary<int, ArrayList> dicData = GetOrgAndWareHouse(obj);
            WriteLog("需要处理的组织机构个数：" + dicData.Keys.Count);
            // With no organizations returned, lstData stays empty and nothing is queried.
            if (dicData.Keys.Count > 0)
            {
                List<BillInfo> lstBillNO = new List<BillInfo>();
                EntityObjectFactory efac = EntityObjectFactory.GetInstance(obj, 648);
                // The factory for 648 is set to merge mode but is not read further in this method.
                efac.BatchFetchMode = BatchFetchMode.Merge;
                NativeQueryCommand cmd = new NativeQueryCommand();
                foreach (var v in dicData)
                {
                    // The current period is resolved per organization key, so different
                    // organizations can cover different months.
                    DateTime currPd = BaseFunc.GetCurPeriod(obj, v.Key, false);
                    
                    //取上个月期间日期
                    DateTime startDate = new DateTime(currPd.Year, currPd.Month, 1).AddMonths(-1);
                    DateTime endDate = startDate.AddMonths(1).AddDays(-1);
                    string wareHouseStr = "";
                    // Joins the warehouse IDs into a comma list for the SQL IN clause. For
                    // example, IDs 4, 7 and 9 become "4,7,9". The list is never empty, because
                    // GetOrgAndWareHouse adds at least one ID per key.
                    foreach (int wid in v.Value)
                    {
                        if (wareHouseStr != "")
                        {
                            wareHouseStr += ",";
                        }
                        wareHouseStr += wid.ToString();
                    }

                    WriteLog("组织机构ID：" + v.Key + "  仓库ID:" + wareHouseStr + "  期间："+startDate.ToString("yyyy-MM-dd hh:mm:ss")+" 到 " + endDate.ToString("yyyy-MM-dd hh:mm:ss"));
                    
                    
                    //成本调整单(InOutType:1)或者是 其他单据或自定义（InOutTypeID>100) 其他出库单（InOutTypeID=0 And InOrOutID=2) 账面暂估出库（11） 其他入库单(InOutTypeID=0 And InOrOutID=1) 账面红字入库（10)
                    // 采购入库单（InOutType=2）        //领用单（InOutType=4）
                    string sql = string.Format(@"select O.ID AS OrgID,O.Name as OrgName,B.WareHouseID,M.BPMCode as Zhutibianhao,W.Name as WareHouseName,W.Number as WareHouseCode,R.Name as Supplier,R.TaxNO ,B.BillNO ,B.Date,B.InOrOutID,I.Name as InOrOut,IT.Name as InOrOutType,A.BatchNO,D.Name as MaterialName,D.Number as MaterialCode,
A.MaterialClassID,C.Name as MaterialClass,MC.SubjectCode as MatClass_Kemubianhao,A.MaterialUseTypeID,E.Name as MaterialUseType,MU.SubjectCode as MatUse_Kemubianhao,A.TaxRate ,A.TaxAmount ,A.NoTaxAmount ,A.Tax ,A.CurQty,A.Price,A.Amount  from jzWHBillDetail A 

left join (
select a.ID,a.BillNO,a.InOrOutID,a.InOutTypeID,a.WareHouseID,a.CheckID,a.[Date],a.MatUseTypeID,a.RelatedOrgID,a.Amount,a.MatID from jzWareHouseBill a inner join (select jzDepartMent.ID from jzDepartMent  union all select 0) as dp on a.DepartMentID=dp.ID where InOutTypeID=1  --成本调整单
union
Select a.ID,a.BillNO,a.InOrOutID,a.InOutTypeID,a.WareHouseID,a.CheckID,a.[Date],a.MatUseTypeID,a.RelatedOrgID,a.Amount,a.MatID from jzWareHouseBill a inner join (select jzDepartMent.ID from jzDepartMent  union all select 0) as dp on a.DepartMentID=dp.ID  
     left join jzInOutType b on a.InOutTypeID=b.ID and b.IsOut=1 and b.ID<>208 and b.ID<>212 and b.ID<>213  where b.ID>100 or b.id=11 or (a.InOutTypeID=0 and a.InOrOutID=2) --其他出库单
union
 Select a.ID,a.BillNO,a.InOrOutID,a.InOutTypeID,a.WareHouseID,a.CheckID,a.[Date],a.MatUseTypeID,a.RelatedOrgID,a.Amount,a.MatID from jzWareHouseBill a 
      inner join (select jzDepartMent.ID from jzDepartMent  union all select 0) as dp on a.DepartMentID=dp.ID 
      left join jzInOutType b on a.InOutTypeID=b.ID and b.IsOut=0 and b.ID<>204  and b.ID<>212 and b.ID<>213 where b.ID>100 or b.id=10 or (a.InOutTypeID=0 and a.InOrOutID=1)  --其他入库单
union
Select a.ID,a.BillNO,a.InOrOutID,a.InOutTypeID,a.WareHouseID,a.CheckID,a.[Date],a.MatUseTypeID,a.RelatedOrgID,a.Amount,a.MatID from jzWareHouseBill a inner join (select jzDepartMent.ID from jzDepartMent  union all select 0) as dp on a.DepartMentID=dp.ID 
inner join jzInOutType b on a.InOutTypeID=b.ID And b.ID=2    --采购入库单
union 
   Select a.ID,a.BillNO,a.InOrOutID,a.InOutTypeID,a.WareHouseID,a.CheckID,a.[Date],a.MatUseTypeID,a.RelatedOrgID,a.Amount,a.MatID from jzWareHouseBill a inner join (select jzDepartMent.ID from jzDepartMent  union all select 0) as dp on a.DepartMentID=dp.ID
   inner join jzInOutType b on a.InOutTypeID=b.ID And b.ID=4           --领料单           
) as B on A.WareHouseBillID=B.ID

left join jzWareHouse W on B.WareHouseID=W.ID
left join jzRelatedOrg R on B.RelatedOrgID=R.ID
left join jzInOrOut I ON B.InOrOutID=I.ID
left join jzInOutType IT ON B.InOutTypeID=IT.ID
left join jzMaterialClass C on A.MaterialClassID=C.ID
left join jzMaterial D ON A.MaterialID=D.ID
left join jzMaterialUseType E ON A.MaterialUseTypeID=E.ID
LEFT JOIN jzOrganization O on W.OrganizationID=O.ID 
left join (
select jzWHMapping.* from jzWHMapping  left join jzBPMMapingConfig  ON jzWHMapping.BPMMapingConfigID=jzBPMMapingConfig.ID where jzBPMMapingConfig.IsMainConfig=1
)  M on M.WareHouseID=B.WareHouseID
left join (
select jzMatClassMapping.* from jzMatClassMapping  left join jzBPMMapingConfig  ON jzMatClassMapping.BPMMapingConfigID=jzBPMMapingConfig.ID where jzBPMMapingConfig.IsMainConfig=1
) MC on MC.MaterialClassID=A.MaterialClassID
left join (
select jzMatUsedTypeMapping.* from jzMatUsedTypeMapping  left join jzBPMMapingConfig  ON jzMatUsedTypeMapping.BPMMapingConfigID=jzBPMMapingConfig.ID where jzBPMMapingConfig.IsMainConfig=1
) MU on MU.MaterialUseTypeID=A.MaterialUseTypeID
where O.Forbidden=0 and B.CheckID>0 and B.InOrOutID IN (1,2)  AND B.WareHouseID IN({0}) and W.Forbidden=0 and W.OrganizationID={1} and B.Date>='{2}' and B.Date<'{3}'  ",wareHouseStr,v.Key,startDate.ToString("yyyy-MM-dd") + " 00:00:00",endDate.ToString("yyyy-MM-dd") + " 23:59:59");
                    // {0} is the warehouse list and {1} the organization ID. {2} and {3} are the
                    // start date at 00:00:00 and the end date at 23:59:59. The query keeps only
                    // checked bills (CheckID>0) with InOrOutID 1 or 2, in non-forbidden warehouses
                    // and organizations. Mapping columns come only from rows linked to the main
                    // config, and AssembleSendData reads these column aliases by name.
                    cmd.CommandText = sql;
                    DataTable souceTable = obj.DataStore.GetDataTable(obj.ConnectionString, cmd);
                    // An organization with no matching lines adds nothing, and the loop moves on.
                    if (souceTable != null && souceTable.Rows.Count > 0)
                    {
                        WriteLog("取到的出入库明细行数："+souceTable.Rows.Count);
                        AssembleSendData(obj,souceTable, ref lstData,ref lstBillNO);
                        WriteLog("lstData对象数量："+lstData.Count);
                    }
                }
            }
        }
            
       

        /// <summary>
        /// Groups warehouses by organization. It uses only warehouses that have balance rows and
        /// belong to a non-forbidden organization with an 'SCM' current-period row. The result maps
        /// organization ID to an ArrayList of boxed int warehouse IDs. The query is DISTINCT on
        /// warehouse, name and organization, so each warehouse normally appears once under its
        /// organization.
        /// </summary>
        private Dictionary<int, ArrayList> GetOrgAndWareHouse(ObjectContext obj)
        {
            Dictionary<int, ArrayList> dataSource = new Dictionary<int, ArrayList>();
            NativeQueryCommand cmd = new NativeQueryCommand();
            string strSql = @"select distinct WareHouseID,b.Name,b.OrganizationID from jzWHBalance a  
      left join jzWareHouse b on a.WareHouseID=b.ID
      INNER join jzCurrentPeriod c on b.OrganizationID=c.OrganizationID
      INNER JOIN jzOrganization d on b.OrganizationID=d.ID
      where c.SysTemName='SCM' and d.Forbidden=0";
            cmd.CommandText = strSql;
            DataTable dt = obj.DataStore.GetDataTable(obj.ConnectionString, cmd);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    int wareHouseID = Convert.ToInt32(dr["WareHouseID"]);
                    int orgID = Convert.ToInt32(dr["OrganizationID"]);
                    // The first warehouse seen for an organization creates its list, and later
                    // warehouses are appended to that list. The dictionary is returned empty when
                    // the query yields no rows.
                    if (!dataSource.Keys.Contains(orgID))
                    {
                        dataSource.Add(orgID, new ArrayList()
                        {
                            wareHouseID
                        });
                    }
                    else
                    {
                        dataSource[orgID].Add(wareHouseID);
                    }
                }
            }
            return dataSource;
        }

        //手动推送数据

        public string ManualPus(string sql)
        {
            // Pushes data from a caller-supplied query through the same grouping and sending path
            // as the timer. The query must return every column AssembleSendData reads by name,
            // such as Zhutibianhao, TaxNO, InOrOutID, MaterialClassID, NoTaxAmount, TaxAmount,
            // OrgID and the mapping subject codes. The push is marked as manual, and no daily
            // marker row is written, so the timer's once-a-day check is not affected.
            string result = string.Empty;
          
            if (!string.IsNullOrEmpty(sql))
            {
                NativeQueryCommand cmd = new NativeQueryCommand();
                cmd.CommandText = sql;
                // This method uses the instance's Context rather than an account-set lookup, and
                // returns a message when no context is available.
                ObjectContext obj = this.Context;
                if(obj==null)
                {
                    return "未能获取当前上下文对象";
                }
                DataTable souceTable = obj.DataStore.GetDataTable(obj.ConnectionString, cmd);
                if (souceTable != null && souceTable.Rows.Count > 0)
                {
                    List<LiXiangMain> lst = new List<LiXiangMain>();
                    List<BillInfo> lstBillNO = new List<BillInfo>();

                    AssembleSendData(obj,souceTable, ref lst, ref lstBillNO);
                    // An empty string is returned when sql is empty, the query yields no rows, or
                    // no groups were built. In those cases SendData is never called.
                    if (lst.Count > 0)
                    {
                        result = SendData(obj, lst, false);
                    }
                }
            }
            return result;
        }

        //拼装发送数据
        private void AssembleSendData( ObjectContext obj,DataTable souceDate, ref List<LiXiangMain> lst,ref List<BillInfo> lstBillNO)
        {
            // Folds each source row into lst, grouped by subject number (Zhutibianhao), taxpayer
            // number (TaxNO) and InOrOutID. Each group gets a summary list keyed by subject code,
            // plus one WHBillDetail per row. A bill found in push history marks its whole group as
            // IsPushed, and SendData skips such groups. lstBillNO caches bills already found in
            // history so repeat rows skip the query. Any row exception is logged with its row
            // counter and rethrown.
            if (souceDate!=null&&souceDate.Rows.Count > 0)
            {
                NativeQueryCommand cmd = new NativeQueryCommand();
                string str = DateTime.Now.ToString("yyyy-MM-dd");
                // The counter starts at 1 and is incremented before each row, so the first data
                // row is reported as 2 in the error log.
                int rowNo = 1;
                try
                {
                    foreach (DataRow dr in souceDate.Rows)
                    {
                        rowNo++;
                        string zhuTiBianHao = dr["Zhutibianhao"] == null ? "" : dr["Zhutibianhao"].ToString().Trim();
                        string nsrsbh = dr["TaxNO"] == null ? "" : dr["TaxNO"].ToString().Trim();
                        // InOrOutID 1 and 2 are the only values the timer query allows. Type 1
                        // rows carry tax figures, and type 2 rows use Amount alone.
                        int leixing = Convert.ToInt32(dr["InOrOutID"]);
                        int MaterialClassID = Convert.ToInt32(dr["MaterialClassID"]);
                        decimal bhsje = Convert.ToDecimal(dr["NoTaxAmount"]);
                        decimal hsje = Convert.ToDecimal(dr["TaxAmount"]);
                        decimal shuiLv = Convert.ToDecimal(dr["TaxRate"]);
                        decimal sj = Convert.ToDecimal(dr["Tax"]);
                        // Two subject codes are read. The material-class code is used to group
                        // type 1 rows, and the material-use-type code is used to group all other
                        // rows.
                        string keMuBianHao = dr["MatClass_Kemubianhao"] == null ? "" : dr["MatClass_Kemubianhao"].ToString();
                        string KeMuBianHao2 = dr["MatUse_Kemubianhao"] == null ? "" : dr["MatUse_Kemubianhao"].ToString();
                        decimal price = Convert.ToDecimal(dr["Price"]);
                        decimal amount = Convert.ToDecimal(dr["Amount"]);
                        decimal curQty = Convert.ToDecimal(dr["CurQty"]);
                        string BillNO = dr["BillNO"] == null ? "" : dr["BillNO"].ToString().Trim();
                        string MaterialClass = dr["MaterialClass"] == null?"":dr["MaterialClass"].ToString().Trim();
                        int wareHouseID = Convert.ToInt32(dr["WareHouseID"]);
                        string wareHouse = dr["WareHouseName"] == null ? "" : dr["WareHouseName"].ToString().Trim();

                        BillInfo bill = new BillInfo();
                        bill.BillNO = BillNO;
                        bill.TaxNO = nsrsbh;
                        bill.WareHouseID = wareHouseID;
                        bool isPushedBill = false;
                        bool isReallyPushed = false;
                        // The history query runs only for a bill not yet cached. A bill is cached
                        // only when history contains it, so a bill absent from history is queried
                        // again on each of its rows. A cached bill gives isPushedBill true but
                        // isReallyPushed false.
                        if (!lstBillNO.Exists(p => p.TaxNO == nsrsbh && p.BillNO == BillNO && p.WareHouseID == wareHouseID))
                        {
                            // The query is matched on BillNO, WareHouseID and TaxNO. Single quotes
                            // in the bill and tax numbers are doubled for the SQL string literal.
                            cmd.CommandText = string.Format("SELECT top 1 a.BillNO FROM jzBPMDataExportDetail a left join  jzBPMDataExportList b on a.BPMDataExportListID=b.ID where a.BillNO='{0}' AND b.WareHouseID={1} and b.TaxNO='{2}'", bill.BillNO.Replace("'", "''"), bill.WareHouseID, bill.TaxNO.Replace("'", "''"));

                            DataTable dt = obj.DataStore.GetDataTable(obj.ConnectionString, cmd);
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                isPushedBill = true;
                                isReallyPushed = true;
                                lstBillNO.Add(bill);
                            }

                        }
                        else
                        {
                            isPushedBill = true;

                        }

                        bool flag = false;
                        // Finds the existing group with the same subject number, tax number and
                        // type. At most one group matches, because new groups are added only when
                        // none matches.
                        foreach (LiXiangMain v in lst)
                        {
                            if (v.zhuTiBianHao == zhuTiBianHao &&
                                v.nsrsbh == nsrsbh &&
                                v.InOrOutID == leixing)
                            {

                                // For an existing group, the "already pushed" note is added only
                                // on the row that first found the bill in history. Later rows of a
                                // cached bill are not added again, though the group stays marked.
                                if (isPushedBill && isReallyPushed)
                                {
                                    v.IsPushed = true;
                                    v.ErrMsg = v.ErrMsg + " 仓库：" + wareHouse + " 单据号为：" + BillNO + " 的数据已经推送过！" + System.Environment.NewLine;
                                }
                                
                                // Inbound rows (1) are merged by tax rate and class subject code,
                                // and all three amounts are summed. For example, two rows at rate
                                // 13 with the same code, carrying tax-inclusive 113 and 226, give
                                // one summary line with hsje 339.
                                if (leixing == 1)
                                {
                             
                                    bool isData = false;
                                    foreach (LiXiangDetailList v2 in v.detailList)
                                    {
                                        if (v2.shuiLv == shuiLv && v2.keMuBianHao == keMuBianHao)
                                        {
                                            v2.hsje += hsje;
                                            v2.bhsje += bhsje;
                                            v2.sj += sj;
                                            isData = true;
                                            break;
                                        }
                                    }
                                    if (!isData)
                                    {
                                        LiXiangDetailList list = new LiXiangDetailList();
                                        list.bhsje = bhsje;
                                        list.hsje = hsje;
                                        list.keMuBianHao = keMuBianHao;
                                        list.MaterialClass = dr["MaterialClass"] == null ? "" : dr["MaterialClass"].ToString();
                                        list.shuiLv = shuiLv;
                                        list.sj = sj;
                                        v.detailList.Add(list);
                                    }
                                }
                                else
                                {
                                    bool isData = false;
                                    // For other types, rows are merged by use-type subject code
                                    // alone, and only Amount is summed into bhsje. For example,
                                    // Amount values 50 and 70 give bhsje 120, while the
                                    // tax-inclusive amount, tax rate and tax stay 0.
                                    foreach (LiXiangDetailList v2 in v.detailList)
                                    {
                                        if (v2.keMuBianHao == KeMuBianHao2)
                                        {
                                            v2.bhsje += amount;
                                            isData = true;
                                            break;
                                        }
                                    }
                                    if (!isData)
                                    {
                                        LiXiangDetailList list = new LiXiangDetailList();
                                        list.bhsje = amount;
                                        list.hsje = 0;
                                        list.shuiLv = 0;
                                        list.sj = 0;
                                        list.MaterialClass = dr["MaterialClass"] == null ? "" : dr["MaterialClass"].ToString();
                                        list.keMuBianHao = KeMuBianHao2;
                                        v.detailList.Add(list);
                                    }
                                }
                                // Every row, merged or not, also keeps its own line-level detail.
                                // CreatHistory writes this detail to the history detail table.
                                WHBillDetail detailItem = new WHBillDetail();
                                detailItem.InOrOutID = leixing;
                                detailItem.Amount = amount;
                                detailItem.BillNO = BillNO;
                                detailItem.MaterialClass = MaterialClass;
                                detailItem.MaterialClassID = MaterialClassID;
                                detailItem.MaterialCode = dr["MaterialCode"] == null ? "" : dr["MaterialCode"].ToString().Trim();
                                detailItem.MaterialName = dr["MaterialName"] == null ? "" : dr["MaterialName"].ToString().Trim();
                                detailItem.MaterialUseType = dr["MaterialUseType"] == null ? "" : dr["MaterialUseType"].ToString().Trim();
                                detailItem.MaterialUseTypeID = Convert.ToInt32(dr["MaterialUseTypeID"]);
                                detailItem.NoTaxAmount = bhsje;
                                detailItem.Price = price;
                                detailItem.Qty = curQty;
                                detailItem.Tax = sj;
                                detailItem.TaxAmount = hsje;
                                detailItem.TaxRate = shuiLv;
                                v.lstBillDetail.Add(detailItem);
                                // Setting flag and breaking here means the row has been placed.
                                // The new-group branch below then runs only when no group matched.
                                flag = true;
                                break;
                            }
                        }
                        // A new group takes its header fields from the first row that creates it.
                        // The three date fields are set to today's "yyyy-MM-dd" string.
                        if (!flag)
                        {
                            LiXiangMain item = new LiXiangMain();
                            item.nsrsbh = nsrsbh;
                            item.zhuTiBianHao =zhuTiBianHao;
                            item.Supplier = dr["Supplier"] == null ? "" : dr["Supplier"].ToString();
                            item.WareHouseName = wareHouse;
                            item.WareHouseCode = dr["WareHouseCode"] == null ? "" : dr["WareHouseCode"].ToString();
                            item.shouYiKaiShi = str;
                            item.shouYiJieShu = str;
                            item.liXiangShiJian = str;
                            item.WareHouseID = wareHouseID;
                            item.OrgID = Convert.ToInt32(dr["OrgID"]);
                            item.InOrOutID = leixing;
                            item.InOrOut = dr["InOrOut"].ToString();
                            item.OrgName = dr["OrgName"].ToString();
                            
                           
                            // For a new group the note is added whenever the bill counts as
                            // pushed, which includes a bill that was only found in the cache.
                            if (isPushedBill)
                            {
                                item.IsPushed = true;
                                item.ErrMsg = item.ErrMsg + " 仓库：" + wareHouse + " 单据号为：" + BillNO + " 的数据已经推送过！" + System.Environment.NewLine;
                            }

                            LiXiangDetailList list = new LiXiangDetailList();
                            // Type 1 maps to payload type "0", which SendData labels inbound. Type
                            // 2 maps to "1". Any other InOrOutID leaves leixing unset and the
                            // summary line at its default values.
                            if (leixing == 1)
                            {
                                item.leixing = "0";
                                list.bhsje = bhsje;
                                list.hsje = hsje;
                                list.keMuBianHao = keMuBianHao;
                                list.shuiLv = shuiLv;
                                list.sj = sj;
                            }
                            else if (leixing == 2)
                            {
                                item.leixing = "1";
                                list.bhsje = amount;
                                list.hsje = decimal.Zero;
                                list.keMuBianHao = KeMuBianHao2;
                                list.shuiLv = decimal.Zero;
                                list.sj = decimal.Zero;
                            }
                            list.MaterialClass = MaterialClass;
                            item.detailList.Add(list);

                            WHBillDetail detailItem = new WHBillDetail();
                            detailItem.InOrOutID = leixing;
                            detailItem.Amount = amount;
                            detailItem.BillNO = BillNO;
                            detailItem.MaterialClass = MaterialClass;
                            detailItem.MaterialClassID = MaterialClassID;
                            detailItem.MaterialCode = dr["MaterialCode"] == null ? "" : dr["MaterialCode"].ToString();
                            detailItem.MaterialName = dr["MaterialName"] == null ? "" : dr["MaterialName"].ToString();
                            detailItem.MaterialUseType = dr["MaterialUseType"] == null ? "" : dr["MaterialUseType"].ToString();
                            detailItem.MaterialUseTypeID = Convert.ToInt32(dr["MaterialUseTypeID"]);
                            detailItem.NoTaxAmount = bhsje;
                            detailItem.Price = price;
                            detailItem.Qty = curQty;
                            detailItem.Tax = sj;
                            detailItem.TaxAmount = hsje;
                            detailItem.TaxRate = shuiLv;
                            item.lstBillDetail.Add(detailItem);
                            // The group is added only after its first summary line and detail
                            // exist, so every group in lst has at least one of each.
                            lst.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("处理第"+rowNo+"行出异常："+ex.Message);
                    throw;
                }

            }

            
        }

        /// <summary>
        /// Sends each group in lstSendData to the service. The endpoint, source and target systems
        /// and credentials are all read from the main config row. Without that row, or with an
        /// empty Url, the method returns an error text before sending anything. Each group's
        /// outcome is appended to the returned text. isAutoPush only changes the manual/automatic
        /// label in messages and history.
        /// </summary>
        private string SendData(ObjectContext obj,List<LiXiangMain> lstSendData,bool isAutoPush)
        {
            string result = string.Empty;
            // These three factories are created once and passed to CreatHistory for every
            // successful group. Header, tax-summary and bill-detail rows then come from the same
            // factories.
            EntityObjectFactory HistoryFac = EntityObjectFactory.GetInstance(obj, 2274710);
            EntityObjectFactory HistoryDetailFac = EntityObjectFactory.GetInstance(obj, 2274711);
            EntityObjectFactory HistoryDetailFacChild = EntityObjectFactory.GetInstance(obj, 2274720);

           

            // The config is looked up with 1 here and with true in IsMeetCondition. Both refer to
            // the same IsMainConfig flag.
            EntityObject config = EntityObjectFactory.GetInstance(obj, 2274686).FindFirst("IsMainConfig={0}", new object[] { 1 });
            InAndOutDataServiceService interDate = new InAndOutDataServiceService();
            if (config != null)
            {
                interDate.Url = config.GetProperty("Url") == null?"": config.GetProperty("Url").ToString() ;
            }
            else
            {
                result = "未配置接映射关系!";
                this.WriteErrLog(result);
                return result;
            }

            string SourceSystem = config.GetProperty("SourceSystem") == null ? "" : config.GetProperty("SourceSystem").ToString();
            string TargetSystem = config.GetProperty("TargetSystem") == null ? "" : config.GetProperty("TargetSystem").ToString();
            string UserName = config.GetProperty("UserName") == null ? "" : config.GetProperty("UserName").ToString();
            string Password = config.GetProperty("Password") == null ? "" : config.GetProperty("Password").ToString();


            // An empty Url ends the method before any group is processed, so no history is
            // written.
            if (string.IsNullOrEmpty(interDate.Url))
            {
                result = "未配置接口地址，无法推送数据!";
                this.WriteErrLog(result);
                return result;
            }

            
            foreach (LiXiangMain m in lstSendData)
            {
                // A group flagged as already pushed is not sent at all. Its accumulated notes go
                // to the error log and to the result, even if some of its bills were never pushed.
                if (m.IsPushed)
                {
                    WriteErrLog("仓库："+m.WareHouseName+" 供应商："+m.Supplier+"  数据推送失败！");
                    this.WriteErrLog(m.ErrMsg);
                    result += m.ErrMsg+System.Environment.NewLine;
                }
                else
                {
                    try
                    {
                        List<inAndOutDataDetail> lstDetail = new List<inAndOutDataDetail>();
                        // Each summary line becomes one service detail carrying the group's
                        // subject number. Amounts and rate are sent as decimal ToString() text.
                        foreach (var p in m.detailList)
                        {
                            inAndOutDataDetail d = new inAndOutDataDetail();
                            d.zhuTiBianHao = m.zhuTiBianHao;
                            d.keMuBianHao = p.keMuBianHao;
                            d.shuiLv = p.shuiLv.ToString();
                            d.hanShuiJinE = p.hsje.ToString();
                            d.buHanShuiJinE = p.bhsje.ToString();
                            d.shuiJin = p.sj.ToString();
                            lstDetail.Add(d);
                        }
                        string dataType = "出库";
                        if (m.leixing == "0")
                        {
                            dataType = "入库";
                        }
                        // The service receives the group header, the config's source and target
                        // systems and credentials, and the detail array. The call is made once per
                        // group.
                        inAndOutDataResult models = interDate.Set_InAndOutData(m.zhuTiBianHao, m.liXiangShiJian, m.shouYiKaiShi, m.shouYiJieShu, m.nsrsbh, m.leixing, SourceSystem, TargetSystem, UserName, Password, lstDetail.ToArray());
                        // Only state "00" counts as success, and only then is history written. Any
                        // other state records the response desc and message in the result and
                        // error log.
                        if (models.resultResponseBean.state == "00")
                        {

                            //保存推送历史
                            CreatHistory(obj, HistoryFac, HistoryDetailFac, HistoryDetailFacChild, m, isAutoPush);
                            result +="仓库："+m.WareHouseName+"  供应商："+m.Supplier+"   " +dataType+ "的数据推送成功！"+System.Environment.NewLine;
                        }
                        else
                        {
                            string strType = "手动";
                            if (isAutoPush)
                            {
                                strType = "自动";
                            }
                            string strErrMessage = "仓库：" + m.WareHouseName + "  供应商：" + m.Supplier + "   "+dataType+"的数据" + strType + "推送失败！"+System.Environment.NewLine;
                            WriteErrLog(strErrMessage);
                            WriteErrLog(models.resultResponseBean.desc + "  " + models.resultResponseBean.message + System.Environment.NewLine);
                            result += strErrMessage + models.resultResponseBean.desc + "  " + models.resultResponseBean.message + System.Environment.NewLine + System.Environment.NewLine;
                           
                        }
                    }
                    catch (Exception ex)
                    {
                        result += "数据推送出错：" + ex.Message+System.Environment.NewLine;
                        WriteErrLog("数据推送出错：" + ex.Message + System.Environment.NewLine);
                    }

                }
            }
            return result;
        }


        /// <summary>
        /// Writes one history header for a successfully pushed group, plus two kinds of child rows.
        /// One child row is written per tax-summary line and one per bill line, each linked through
        /// BPMDataExportListID to the header's primary key. The header's WareHouseID and TaxNO, and
        /// the detail rows' BillNO, use the same column names that the duplicate query in
        /// AssembleSendData reads. A single SaveChanges at the end persists the whole group. A null
        /// m writes nothing.
        /// </summary>
        private void CreatHistory(ObjectContext obj, EntityObjectFactory BPMDataExportFat, EntityObjectFactory BPMDataExportDetailFat, EntityObjectFactory BPMExportChildDetailFat, LiXiangMain m, bool isAutoPush)
        {
            if (m != null)
            {
                string strType = "手动";
                EntityObject model = BPMDataExportFat.CreateObject();
                model.SetProperty("OrganizationID", m.OrgID);
                model.SetProperty("WareHouseName", m.WareHouseName);
                model.SetProperty("WareHouseCode", m.WareHouseCode);
                model.SetProperty("Supplier", m.Supplier);
                model.SetProperty("TaxNO", m.nsrsbh);
                model.SetProperty("Model", m.InOrOut);
                // Push time is stored with seconds in 24-hour form, while the daily marker keeps
                // only the date.
                model.SetProperty("PushTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                model.SetProperty("Zhutibianhao", m.zhuTiBianHao);
                if (isAutoPush)
                {
                    strType = "自动";
                }
                model.SetProperty("PushType", strType);
                model.SetProperty("WareHouseID", m.WareHouseID);
                foreach (var pp in m.detailList)
                {
                    EntityObject model2 = BPMExportChildDetailFat.CreateObject();
                    // Child rows take model.PrimaryKeyValue from the header created above before
                    // any save. The link therefore depends on that key being available straight
                    // after CreateObject.
                    model2.SetProperty("BPMDataExportListID", model.PrimaryKeyValue);
                    model2.SetProperty("Kemubianhao", pp.keMuBianHao);
                    model2.SetProperty("MaterialClassName", pp.MaterialClass);
                    model2.SetProperty("Tax", pp.sj);
                    model2.SetProperty("TaxAmount", pp.hsje);
                    model2.SetProperty("NoTaxAmount", pp.bhsje);
                    model2.SetProperty("TaxRate", pp.shuiLv);
                }
                foreach (var pp in m.lstBillDetail)
                {
                    EntityObject model2 = BPMDataExportDetailFat.CreateObject();
                    model2.SetProperty("BPMDataExportListID", model.PrimaryKeyValue);
                    model2.SetProperty("BillNO", pp.BillNO);
                    model2.SetProperty("MaterialCode", pp.MaterialCode);
                    model2.SetProperty("Qty", pp.Qty);
                    model2.SetProperty("Price", pp.Price);
                    model2.SetProperty("Amount", pp.Amount);
                    model2.SetProperty("MaterialUseTypeID", pp.MaterialUseTypeID);
                    model2.SetProperty("MaterialClassID", pp.MaterialClassID);
                    model2.SetProperty("TaxRate", pp.TaxRate);
                    model2.SetProperty("TaxAmount", pp.TaxAmount);
                    model2.SetProperty("NoTaxAmount", pp.NoTaxAmount);
                    model2.SetProperty("Tax", pp.Tax);
                    model2.SetProperty("InOrOutID", pp.InOrOutID);
                }
                obj.SaveChanges();
            }
        }

        /// <summary>
        ///  写日志到文件中
        /// </summary>
        /// <param name="strMessage"></param>
        private void WriteLog(string strMessage)
        {
            // Writes to a daily progress file only when a file named BPM.log exists in the BPMLog
            // folder, so progress logging is switched on by creating that file. The folder sits
            // beside the application base directory, one level higher when the base ends in "bin",
            // and is created if missing. Any I/O error is swallowed so logging never interrupts a
            // push.
            lock (htablelock)
            {
                try
                {
                    // Year, month and day are inserted without zero padding, so a single-digit
                    // month or day takes one character in the name.
                    string temStr = string.Format("BPMDataPushLog{0}{1}{2}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);
                    DirectoryInfo dir = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory);
                    string path = dir.FullName;
                    if (path.ToLower().EndsWith("bin"))
                    { path = Directory.GetParent(path).FullName; }
                    path = path + "\\BPMLog";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    if (File.Exists(path + "\\BPM.log"))
                    {
                        path = path + "\\" + temStr;
                        using (StreamWriter sr = new StreamWriter(path, true, Encoding.Default))
                        {
                            sr.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString(), strMessage));
                            sr.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Always appends to the daily error file in the same BPMLog folder, creating the folder
        /// when needed. Unlike WriteLog, it does not depend on BPM.log existing. Failures are
        /// ignored.
        /// </summary>
        private void WriteErrLog(string strMessage)
        {
            lock (htablelock1)
            {
                try
                {
                    string temStr = string.Format("BPMDPushErrLog{0}{1}{2}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);
                    DirectoryInfo dir = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory);
                    string path = dir.FullName;
                    if (path.ToLower().EndsWith("bin"))
                    { path = Directory.GetParent(path).FullName; }
                    path = path + "\\BPMLog";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    path = path + "\\" + temStr;
                    using (StreamWriter sr = new StreamWriter(path, true, Encoding.Default))
                    {
                        sr.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString(), strMessage));
                        sr.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Per-instance objects used only as lock monitors. One serializes progress-log writes and
        /// the other error-log writes within an instance.
        /// </summary>
        private Hashtable htablelock = new Hashtable();
        private Hashtable htablelock1 = new Hashtable();

        /// <summary>
        /// Static lock shared by all instances, held for the whole of PlayFunction.
        /// </summary>
        private static Hashtable _htLockTimer = new Hashtable();

    }
}
