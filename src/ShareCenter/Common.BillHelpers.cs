/*
 * Shared helpers for the share-center bill transfer read the approval history of an entity's bills
 * by raw SQL, format decimals, test whether an entity maps a column, write a log line for a
 * deleted transfer bill, and look up toll-item tax rates for an organization. Static tables serve
 * as process-wide caches. _htAdvanceCol keeps the per-entity column check. htTollTaxRate keeps tax
 * rates keyed by database GUID, organization and toll item, and is reloaded once
 * LastGetTollTaxRate is over four minutes old. Among these methods, only isExistAdvanceCol calls
 * another of them, isExistEntityCol.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Net.Mail;
using Jallevex.Core;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
        //获取审批记录
        public static List<ApproveRecord> getApproveRecord(ObjectContext objContent, int EntityID, ArrayList arrbills)
        {
            // An empty sWhere means no bill filter, so a null or empty arrbills returns the
            // records of every bill of EntityID.
            string sWhere = "";
            if (arrbills != null && arrbills.Count > 0)
            {
                List<string> lstBillIDs = new List<string>();
                foreach (object objBillID in arrbills)
                {
                    long lBillID;
                    // Only entries whose text parses as a long go into the IN list, so each ID is
                    // written back as plain digits; null and non-numeric entries are dropped.
                    if (objBillID != null && long.TryParse(objBillID.ToString(), out lBillID))
                    {
                        lstBillIDs.Add(lBillID.ToString());
                    }
                }
                // If bills were given but none parsed, " and 1=0" makes both halves of the query
                // return nothing rather than every bill. Example: arrbills {12, "x", 34} gives "
                // and b.BillID in (12,34)".
                sWhere = lstBillIDs.Count > 0 ? string.Format(" and b.BillID in ({0})", string.Join(",", lstBillIDs.ToArray())) : " and 1=0";

            }
            List<ApproveRecord> lstData = new List<ApproveRecord>();
            // The derived table t unions two kinds of rows: one "submit" row per workflow, taken
            // from its activity instance with the lowest OrderID and dated by BeginTime, and one
            // row per approval opinion, labelled with the approval action name. Both halves get
            // the same entity and bill filter. The approver name comes from the system user, else
            // from the employee linked to that user, and rows are sorted by date.
            string sSql = string.Format(@"select isnull(c.Name,d.name) as CheckBy,t.Point,t.AproveOpinion,t.AproveDate,t.Approve
                    from (select distinct ab.SysUserID,b.QualifiedId as Point,'发起' as AproveOpinion,BeginTime as AproveDate,'提交' as Approve
                          from jzwfAcitvityInstance b inner join jzwfworkflowinstance ab on b.WorkflowInstanceID=ab.id 
	                            left join jzwfApproveOpinion as t3 on b.ID=t3.wfAcitvityInstanceID  
                                inner join (select WorkflowInstanceID,min(OrderID) as orderID from jzwfAcitvityInstance group by WorkflowInstanceID) as c on c.WorkflowInstanceID=b.WorkflowInstanceID and b.orderid=c.orderid
                                where b.EntityID={0} {1}
                            union all
                            select b.SysUserID,e.QualifiedId as Point,b.AproveOpinion,b.AproveDate,f.name as Approve
                            from jzwfApproveOpinion b
                                 inner join jzwfAcitvityInstance e on e.id=b.wfAcitvityInstanceID
                                 inner join jzwfActivityApprove f on b.wfActivityApproveID=f.id
                            where b.EntityID={0} {1})t
                        left join jzSysUser c on t.SysUserID=c.ID
                        left join jzEmployee d on d.SysUserID=c.ID order by t.AproveDate", EntityID, sWhere);
            DataTable dt = GetData(objContent, sSql);
            // A null or empty table yields an empty list, never null.
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    ApproveRecord TmpObj = new ApproveRecord();
                    TmpObj.Approver = BaseFunc.isNull(row["CheckBy"], "").ToString();
                    TmpObj.ApproveTitle = BaseFunc.isNull(row["Point"], "").ToString();
                    TmpObj.ApproveOpinion = BaseFunc.isNull(row["AproveOpinion"], "").ToString();
                    TmpObj.ApproveResult = BaseFunc.isNull(row["Approve"], "").ToString();
                    // Only the date part is kept.
                    TmpObj.RecTime = Convert.ToDateTime(row["AproveDate"]).ToString("yyyy-MM-dd");
                    lstData.Add(TmpObj);
                }
            }
            return lstData;
        }

        private static Dictionary<int, ShareCenterConfig> dicCongfig = new Dictionary<int, ShareCenterConfig>();

        private static Dictionary<int, List<int>> dicUnTransTollItem = new Dictionary<int, List<int>>();

        /// <summary>
        /// Drops trailing zeros and keeps up to eight decimals, e.g. 12.5000 gives "12.5" and 3.00
        /// gives "3".
        /// </summary>
        public static string getDecimalString(object objData)
        {
            return Convert.ToDecimal(BaseFunc.isEmpty(objData, 0)).ToString("0.########");
        }

        public static string RecStackLog = "RecStackLog";

        public enum TransState
        {
            Transing = 1,
            TransSuccess = 2,
            TransFailure = 3
        }

        private static Hashtable htCollectionDate = new Hashtable();
        private static Hashtable htCollectionPayment = new Hashtable();

        private static Hashtable _htAdvanceCol = new Hashtable();
        private static Hashtable htTollTaxRate = new Hashtable();
        /// <summary>
        /// Starting five minutes in the past puts the first GetTollTaxRate call past its
        /// four-minute age check, so that call queries the database.
        /// </summary>
        private static DateTime LastGetTollTaxRate = DateTime.Now.AddMinutes(-5);
        /// <summary>
        /// The first answer per EntityID is kept for the life of the process, with no expiry and no
        /// database in the key.
        /// </summary>
        public static bool isExistAdvanceCol(ObjectContext objContent, int EntityID)
        {
            if (!_htAdvanceCol.ContainsKey(EntityID))
            {
                _htAdvanceCol[EntityID] = isExistEntityCol(objContent, EntityID, "IsAdvance");
            }
            return (bool)_htAdvanceCol[EntityID];
        }

        public static bool isExistEntityCol(ObjectContext objContent, int EntityID, string colName)
        {
            // False both when the entity has no factory and when the column is not mapped.
            EntityObjectFactory objFactory = EntityObjectFactory.GetInstance(objContent, EntityID);
            if (objFactory == null)
            {
                return false;
            }
            if (objFactory.EntityMap.GetDataEntityCol(colName) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one log line for a deleted transfer bill and passes it to BaseFunc.WriteLog; the
        /// empty catch means a bad property value or logging failure never reaches the caller.
        /// </summary>
        public static void WriteDelBillLog(EntityObject eo)
        {
            try
            {
                if (eo == null) { return; }
                StringBuilder strLog = new StringBuilder();
                // Each listed entity ID adds a header with SourceNo and its linked source bills,
                // written as EntityID-BillID (with detail IDs for one entity) plus any positive
                // ForegiftSettleID. Other entity IDs get only the common fields below.
                switch (eo.EntityMap.EntityID)
                {
                    case 2274486:
                        strLog.Append(string.Format("删除重复应付工单[{0}]:", eo.GetProperty("SourceNo")));
                        EntityObjectList lst4396 = (EntityObjectList)eo.GetChildEntityObjects(2274487);
                        if (lst4396 != null && lst4396.Count > 0)
                        {
                            strLog.Append("关联单(");
                            foreach (EntityObject TmpObject in lst4396)
                            {
                                strLog.Append(string.Format("{0}-{1};", TmpObject.GetProperty("EntityID"), TmpObject.GetProperty("BillID")));
                            }
                            strLog.Append(");");
                        }

                        break;
                    case 2274454:
                        strLog.Append(string.Format("删除重复付款工单[{0}]:", eo.GetProperty("SourceNo")));
                        strLog.Append(string.Format("关联单({0}-{1}", eo.GetProperty("EntityID"), eo.GetProperty("BillID")));
                        if (Convert.ToInt32(eo.GetProperty("ForegiftSettleID")) > 0)
                        {
                            strLog.Append(string.Format("-保证金结算单{0}", eo.GetProperty("ForegiftSettleID")));
                        }
                        strLog.Append(");");
                        if (eo.EntityMap.GetDataEntityCol("TransStatus") != null)
                        {
                            strLog.Append(string.Format("传送状态[{0}];",eo.GetProperty("TransStatus")));
                        }
                        break;
                    case 2274493:
                        strLog.Append(string.Format("删除重复预付款工单[{0}]:", eo.GetProperty("SourceNo")));
                        strLog.Append(string.Format("关联单({0}-{1});", eo.GetProperty("EntityID"), eo.GetProperty("BillID")));

                        break;
                    case 2274446:
                        strLog.Append(string.Format("删除重复收款工单[{0}]:", eo.GetProperty("SourceNo")));
                        EntityObjectList lst4389 = (EntityObjectList)eo.GetChildEntityObjects(2274447);
                        if (lst4389 != null && lst4389.Count > 0)
                        {
                            strLog.Append("关联单(");
                            foreach (EntityObject eoTemp in lst4389)
                            {
                                strLog.Append(string.Format("{0}-{1}-{2}-{3}", eoTemp.GetProperty("EntityID"), eoTemp.GetProperty("BillID"), eoTemp.GetProperty("DetailEntityID"), eoTemp.GetProperty("DetailID")));
                                if (Convert.ToInt32(eoTemp.GetProperty("ForegiftSettleID")) > 0)
                                {
                                    strLog.Append(string.Format("-保证金结算单{0}", eoTemp.GetProperty("ForegiftSettleID")));
                                }
                                strLog.Append(";");
                            }
                            strLog.Append(");");
                        }
                        break;
                }
                // Each common field is written only when the entity maps that column, so
                // GetProperty is never asked for an absent column.
                if (eo.EntityMap.GetDataEntityCol("SCBillNo") != null)
                {
                    strLog.Append(string.Format("共享中心单号[{0}];", eo.GetProperty("SCBillNo")));
                }
                if (eo.EntityMap.GetDataEntityCol("TransDate") != null)
                {
                    strLog.Append(string.Format("传送时间[{0}];", Convert.ToDateTime(eo.GetProperty("TransDate")).ToString("yyyy-MM-dd HH:mm:ss")));
                }
                if (eo.EntityMap.GetDataEntityCol("Amount") != null)
                {
                    strLog.Append(string.Format("金额[{0}];", eo.GetProperty("Amount")));
                }
                if (eo.EntityMap.GetDataEntityCol("StatusID") != null)
                {
                    strLog.Append(string.Format("回写状态[{0}];", eo.GetProperty("StatusID")));
                }

                if (eo.EntityMap.GetDataEntityCol("CallBackTime") != null)
                {
                    strLog.Append(string.Format("回调时间[{0}];", Convert.ToDateTime(eo.GetProperty("CallBackTime")).ToString("yyyy-MM-dd HH:mm:ss")));
                }
                BaseFunc.WriteLog(strLog.ToString());
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Rates live in htTollTaxRate under the key databaseGUID_OrgID_TollItemID.
        /// </summary>
        public static decimal GetTollTaxRate(ObjectContext objContext, int OrgID, int TollItemID)
        {
            System.TimeSpan ts = DateTime.Now - LastGetTollTaxRate;
            // Reloads when the key is missing or when the last load, of any key, is over four
            // minutes old; the timestamp is shared by all organizations, so one reload resets the
            // timer for every one.
            if (!htTollTaxRate.ContainsKey(string.Format(objContext.DatabaseGUID+"_{0}_{1}", OrgID, TollItemID)) || ts.TotalMinutes > 4)
            {
                NativeQueryCommand cmm = new NativeQueryCommand();
                // For each toll item the inner query takes the highest Type among the ancestors'
                // rates (their parentLevel) and the organization's own rate (fixed Type 9999), so
                // the organization's own rate outranks ancestors below 9999; the outer join
                // fetches that row's TaxRate and isPreTax.
                cmm.CommandText = string.Format(@"
select t.*,t1.TaxRate,t1.isPreTax  from
(
select Max(Type) as Type ,TollItemID from (
select parentLevel as Type,TollItemID,TaxRate,isPreTax from jzTollTaxRate a left join jzOrganization_hiberarchy b on a.OrganizationID=b.ParentID
where childID={0} --and TaxRate>0
union all select 9999 as Type,TollItemID,TaxRate,isPreTax from jzTollTaxRate where OrganizationID={0} --and TaxRate>0
) t group by TollItemID 
) t 
left join 
(
 select parentLevel as Type,TollItemID,TaxRate,isPreTax from jzTollTaxRate a left join jzOrganization_hiberarchy b on a.OrganizationID=b.ParentID
where childID={0}  --and TaxRate>0
union all select 9999 as Type,TollItemID,TaxRate,isPreTax from jzTollTaxRate where OrganizationID={0} --and TaxRate>0
) t1 on t.Type=t1.Type and t.TollItemID=t1.TollItemID

 ", OrgID);
                DataTable dt = objContext.GetDataTableFromDataStore(cmm);
                decimal defaultTaxRate=0;int iMax=0;
                foreach (DataRow dr in dt.Rows)
                {
                    // Every toll item returned is cached, not only the one asked for; a null
                    // TaxRate is stored as 0.
                    htTollTaxRate[string.Format(objContext.DatabaseGUID + "_{0}_{1}", OrgID, dr["TollItemID"])] = Convert.ToDecimal( BaseFunc.isNull(dr["TaxRate"], 0));
                    // The row with the strictly largest Type becomes the default; ties keep the
                    // first row, and if every Type is 0 or null the default stays 0.
                    if (iMax < Convert.ToInt32( BaseFunc.isNull(dr["Type"], 0) ))
                    {
                        iMax = Convert.ToInt32(BaseFunc.isNull(dr["Type"], 0));
                        defaultTaxRate = Convert.ToDecimal(BaseFunc.isNull(dr["TaxRate"], 0));
                    }
                }
                // The default is cached under toll item 0. Example: rows of Type 2 rate 0.06 and
                // Type 9999 rate 0.13 give a default of 0.13.
                htTollTaxRate[string.Format(objContext.DatabaseGUID + "_{0}_{1}", OrgID, 0)] = defaultTaxRate;

                LastGetTollTaxRate = DateTime.Now;
            }
            // A toll item with no rate is cached as 0, so repeated calls for it skip the query
            // until the timer expires.
            if (!htTollTaxRate.ContainsKey(string.Format(objContext.DatabaseGUID + "_{0}_{1}", OrgID, TollItemID)))
            {
                htTollTaxRate[string.Format(objContext.DatabaseGUID + "_{0}_{1}", OrgID, TollItemID)] = 0;
            }
            return Convert.ToDecimal(htTollTaxRate[string.Format(objContext.DatabaseGUID + "_{0}_{1}", OrgID, TollItemID)]);
        }
    }
}
