/*
 * Builds SQL text that selects checked, unexported charge adjustment lines for one organisation
 * and date range. It also runs raw SQL against the object context, turns an export rule record
 * into a flag object, and resolves entity ids to table names. MeterTollAdjustToSql and
 * TempTollAdjustToSql return the same column list and filters, and differ only in the detail
 * table, the charge table and the entity id used to find earlier transfers. The static
 * dictionaries live for the whole process and are shared by every instance, so values put there by
 * one call are seen by all later calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jallevex.Core;
using Jallevex.RemoteObject;
using Jallevex.Runtime.BusiLogic;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.DAL;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class VoucherTrans : RuntimeBusiLogic
    {

        /// <summary>
        /// Static and internal, so one two-level map from int to int to string is shared by every
        /// instance and by other code in the assembly for the life of the process.
        /// </summary>
        internal static  Dictionary<int, Dictionary<int, string>> userConfig = new Dictionary<int, Dictionary<int, string>>();
        /// <summary>
        /// Filled by GetTableName, which adds an entity id the first time its record is found;
        /// entries are never removed, so a cached name stays until the process restarts even if the
        /// record later changes.
        /// </summary>
        private static Dictionary<int, string> EntityTableName = new Dictionary<int, string>();
        /// <summary>
        /// Public and mutable: any caller may add or replace the EntityObject stored under an int
        /// key, and every instance sees the change at once.
        /// </summary>
        public static Dictionary<int, EntityObject> dicScheme = new Dictionary<int, EntityObject>();
        /// <summary>
        /// Starts at -1 and, being static, holds one value for all instances.
        /// </summary>
        static int _TollConfirm = -1;

        /// <summary>
        /// Fills six placeholders in order: {0} is an ID filter built only when billId is not null
        /// (for IDs 5 and 7 it reads AND p.ID IN (5,7)), {1} is OrgID, {2} and {3} are the range
        /// ends, and {4} and {5} come from Common for this context and organisation. The tx
        /// subquery takes, per bill, the latest transfer date under entity 602 with a nonempty
        /// voucher number on or after dtBegin. A line passes only if its check date is later than
        /// that, or later than 1799-1-2 when there is none, so a bill checked again after its last
        /// transfer is offered again.
        /// </summary>
        string MeterTollAdjustToSql(List<int> billId, int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // Both adjust kinds are reported under the same bill type, and rows with p.Item below
            // 2 have amount and tax negated. Only detail rows with a nonzero adjustment, an
            // unexported header, a CheckID above zero and an exported underlying meter charge
            // qualify. The date range is half-open: dtBegin is included and dtEnd is excluded,
            // both formatted as yyyy-MM-dd.
            return string.Format(@"
                SELECT 2271133 AS BillType,p.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                A.ExchangeRate,A.CurrencyID,X.IsTrans,
	                P.BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(p.Date) AS [Year],MONTH(p.Date) AS [Month],
	                MONTH(p.Date) AS Period,p.Date AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                case when p.Item<2 then  -1* X.AdjustAmount else x.AdjustAmount end   AS Amount,X.[Description],
	                A.CustomerID,A.TaxRate
,case when p.Item<2 then  -1* X.TaxAmount else x.TaxAmount end  as TaxAmount

,E.Name AS PreparerName,
	                ISNULL(B.Number,0) AS HouseNumber,ISNULL(B.[Address],'') AS HouseAddress,
	                ISNULL(C.CustomerTypeID,0) AS CustomerTypeID,ISNULL(CT.Name,'') AS CustomerTypeName,
	                ISNULL(C.Number,'') AS CustomerNumber,ISNULL(C.Name,'') AS CustomerName,
	                ISNULL(D.Number,'') AS TollItemNumber,ISNULL(D.Name,'') AS TollItemName,
	                ISNULL(F.ID,0) AS OrgID,ISNULL(F.Number,'') AS OrgNumber,ISNULL(F.Name,'') AS OrgName,
	                ISNULL(G.ID,0)AS BuildID,ISNULL(G.Number,'') AS BuildNumber,ISNULL(G.Name,'') AS BuildName,
	                ISNULL(H.ID,0) AS CommunityID,ISNULL(H.Number,'') AS CommunityNumber,ISNULL(H.Name,'') AS CommunityName,
	                ISNULL(I.Number,'') AS CurrencyNumber,ISNULL(I.Name,'') AS CurrencyName,
	                ISNULL(K.Name,'') AS UnitName,ISNULL(K.Number,'') AS UnitNumber,
	                '' AS CostCenter,'' AS CostCenterName,
	                0 AS SettleAccountID,'' AS SettleAccountName,0 AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo 
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
                FROM jzMeterTollAdjustDetail AS X
                left JOIN jzTollAmountAdjust AS P ON X.TollAmountAdjustID=P.ID
                left JOIN jzMeterToll AS A ON X.MeterTollID=A.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
                left join jzCheck as CK on p.CheckID=ck.ID
    left join (select BillID,max(TransDate) as TransDate from  jzExTransBillls a  left join jzExVoucher b on a.ExVoucherID=b.ID
               where EntityID=602 and b.VoucherNum<>'' and TransDate>='{2}' group by BillID ) tx on a.ID=tx.BillID

                WHERE X.AdjustAmount<>0 AND p.IsTrans=0  {0} and p.CheckID>0  and c.OrganizationID={1} and a.isTrans=1  

 and p.Date>='{2}' and p.Date<'{3}' {4} {5}   and ck.CheckDate>isNull(tx.TransDate,'1799-1-2')
            ",
                                                      (billId != null ?
                                                          string.Format("AND p.ID IN ({0})  ", string.Join(",", billId))
                                                          :
                                                          ""),
                                                          OrgID,
                                                      dtBegin.ToString("yyyy-MM-dd"),
                                                      dtEnd.ToString("yyyy-MM-dd"),
                                                      Common.GetCollectionPaymentFilter(Context, OrgID),
                                                      Common.GetNotTransItemFilter(Context, OrgID)
                                                                );
        }

        /// <summary>
        /// This mirrors MeterTollAdjustToSql over temporary charges and looks up prior transfers
        /// under entity 604, so the two queries must be changed together.
        /// </summary>
        string TempTollAdjustToSql(List<int> billId,int OrgID, DateTime dtBegin, DateTime dtEnd)
        {
            // Uses the same six placeholders in the same order as MeterTollAdjustToSql, and
            // dtBegin fills both the date filter and the transfer subquery, so transfers made
            // before the range are ignored when comparing check dates. Detail rows join the
            // temporary charge table through TempTollID instead of MeterTollID. Although the joins
            // to P and A are left joins, the WHERE tests on p and a still drop detail rows that
            // have no header or no charge.
            return string.Format(@"
                SELECT 2271133 AS BillType,p.ID,A.TollItemID,P.PreparerID,P.EditorID, 
	                A.ExchangeRate,A.CurrencyID,X.IsTrans,
	                P.BillNo,P.CheckID,A.HouseID,A.ShouldTollDate,
	                YEAR(p.Date) AS [Year],MONTH(p.Date) AS [Month],
	                MONTH(p.Date) AS Period,p.Date AS [Date],
	                A.CalcStartDate,A.CalcEndDate,A.Price,A.Discount,
	                 case when p.Item<2 then  -1* X.AdjustAmount else x.AdjustAmount end   AS Amount,X.[Description],
	                A.CustomerID,A.TaxRate
,case when p.Item<2 then  -1* X.TaxAmount else x.TaxAmount end  as TaxAmount
,E.Name AS PreparerName,
	                ISNULL(B.Number,0) AS HouseNumber,ISNULL(B.[Address],'') AS HouseAddress,
	                ISNULL(C.CustomerTypeID,0) AS CustomerTypeID,ISNULL(CT.Name,'') AS CustomerTypeName,
	                ISNULL(C.Number,'') AS CustomerNumber,ISNULL(C.Name,'') AS CustomerName,
	                ISNULL(D.Number,'') AS TollItemNumber,ISNULL(D.Name,'') AS TollItemName,
	                ISNULL(F.ID,0) AS OrgID,ISNULL(F.Number,'') AS OrgNumber,ISNULL(F.Name,'') AS OrgName,
	                ISNULL(G.ID,0)AS BuildID,ISNULL(G.Number,'') AS BuildNumber,ISNULL(G.Name,'') AS BuildName,
	                ISNULL(H.ID,0) AS CommunityID,ISNULL(H.Number,'') AS CommunityNumber,ISNULL(H.Name,'') AS CommunityName,
	                ISNULL(I.Number,'') AS CurrencyNumber,ISNULL(I.Name,'') AS CurrencyName,
	                ISNULL(K.Name,'') AS UnitName,ISNULL(K.Number,'') AS UnitNumber,
	                '' AS CostCenter,'' AS CostCenterName,
	                0 AS SettleAccountID,'' AS SettleAccountName,0 AS SettleTypeID,'' AS SettleTypeName,
	                '' AS InvoiceNumber,'' AS TransNo 
    ,case when ct.ID in (2,4) then 1 else 0 end as isCompany
                FROM jzTempTollAdjustDetail AS X
                left JOIN jzTollAmountAdjust AS P ON X.TollAmountAdjustID=P.ID
                left JOIN jzTempToll AS A ON X.TempTollID=A.ID
                LEFT JOIN jzHouse AS B ON A.HouseID=B.ID
                LEFT JOIN jzCustomer AS C ON A.CustomerID=C.ID
                LEFT JOIN jzCustomerType AS CT ON C.CustomerTypeID=CT.ID
                LEFT JOIN jzTollItem AS D ON A.TollItemID=D.ID
                LEFT JOIN jzSysUser E on A.PreparerID=E.ID
                LEFT JOIN jzOrganization AS F ON C.OrganizationID=F.ID
                LEFT JOIN jzBuild AS G ON B.BuildID=G.ID
                LEFT JOIN jzCommunity AS H ON G.CommunityID=H.ID
                LEFT JOIN jzCurrency AS I ON A.CurrencyID=I.ID
                LEFT JOIN jzTollItemStandard AS J ON A.TollItemStandardID=J.ID
                LEFT JOIN jzUnit AS K ON J.UnitID=K.ID
                Left Join jzCheck ck on p.CheckID=ck.id
  left join (select BillID,max(TransDate) as TransDate from  jzExTransBillls a  left join jzExVoucher b on a.ExVoucherID=b.ID
               where EntityID=604 and b.VoucherNum<>'' and TransDate>='{2}' group by BillID ) tx on a.ID=tx.BillID

               WHERE X.AdjustAmount<>0 AND p.IsTrans=0  {0} and p.CheckID>0  and c.OrganizationID={1} and a.isTrans=1  
 and p.Date>='{2}' and p.Date<'{3}' {4} {5}   and ck.CheckDate>isNull(tx.TransDate,'1799-1-2')
            ",
                                                          (billId != null ?
                                                              string.Format("AND p.ID IN ({0})  ", string.Join(",", billId))
                                                              :
                                                              ""),
                                                          OrgID,
                                                          dtBegin.ToString("yyyy-MM-dd"),
                                                          dtEnd.ToString("yyyy-MM-dd"),
                                                          Common.GetCollectionPaymentFilter(Context, OrgID),
                                                          Common.GetNotTransItemFilter(Context, OrgID)
                                                                    );
        }

        /// <summary>
        /// This runs raw SQL text with no parameters; the caller builds and owns the whole
        /// statement.
        /// </summary>
        static DataTable GetData(ObjectContext objContext, string strSql)
        {

            NativeQueryCommand queryCommand = new NativeQueryCommand();
            queryCommand.CommandText = strSql;
            // Any failure from the data store is not caught here and reaches the caller; the table
            // it returns is passed back unchanged.
            DataTable dt = objContext.GetDataTableFromDataStore(queryCommand);
            return dt;

        }

        /// <summary>
        /// This returns null when no rule object is given. Every flag is cast straight to bool, so
        /// a missing or null property throws instead of defaulting to false. The property name
        /// isSettleType is read in lower camel case as written.
        /// </summary>
        public static VoucherExportRule GetExportRule(EntityObject eoRule)
        {
            // Built before the null check; when eoRule is null this object is discarded and null
            // is returned, so callers must test the result before reading any flag.
            VoucherExportRule exportRule = new VoucherExportRule();
            if (eoRule != null)
            {
                // Each flag is read on its own; nothing here stops IsDay and IsMonth from both
                // being true or both being false.
                exportRule.IsDay = (bool)eoRule.GetProperty("IsDay");
                exportRule.IsMonth = (bool)eoRule.GetProperty("IsMonth");
                exportRule.IsSettleAccount = (bool)eoRule.GetProperty("IsSettleAccount");
                exportRule.IsOrg = (bool)eoRule.GetProperty("IsOrg");
                exportRule.IsCommunity = (bool)eoRule.GetProperty("IsCommunity");
                exportRule.IsBuild = (bool)eoRule.GetProperty("IsBuild");
                exportRule.IsHouse = (bool)eoRule.GetProperty("IsHouse");
                exportRule.IsCustomer = (bool)eoRule.GetProperty("IsCustomer");
                exportRule.IsBankTranNum = (bool)eoRule.GetProperty("IsBankTranNum");
                exportRule.IsBill = (bool)eoRule.GetProperty("IsBill");
                exportRule.IsSettleType = (bool)eoRule.GetProperty("isSettleType");
            }
            else
            {
                return null;
            }
            return exportRule;
        }







        /// <summary>
        /// Table names are cached per entity id in a static dictionary shared by all instances and
        /// never expired. A lookup that finds nothing returns an empty string and is not cached, so
        /// it is tried again on the next call.
        /// </summary>
        private static string GetTableName(ObjectContext objContext, int entityId)
        {
            // A hit returns without touching the data store, even when the cached name is empty:
            // Convert.ToString turns a null TableName into an empty string, and that empty value
            // stays cached, unlike a record that is not found at all.
            if (EntityTableName != null && EntityTableName.ContainsKey(entityId))
            {
                return EntityTableName[entityId];
            }
            // A null result means there is no record for entityId, and control falls through to
            // the uncached empty return below.
            EntityObject eoTable = EntityObjectFactory.GetInstance(objContext, 10).FindObject(entityId);
            if (eoTable != null)
            {
                // Dictionary.Add throws if two threads cache the same id at once, because the
                // check and the add are not atomic.
                EntityTableName.Add(entityId, Convert.ToString(eoTable.GetProperty("TableName")));
                // Reads and converts TableName a second time instead of reusing the value just
                // cached; both conversions give the same string for the same record.
                return Convert.ToString(eoTable.GetProperty("TableName"));
            }
            return string.Empty;
        }
    }
    /// <summary>
    /// This groups the timing settings used to decide when vouchers are exported.
    /// </summary>
    public struct VoucherExportTime
    {
        /// <summary>
        /// As a struct, assigning or passing it copies all five values, so changing a copy leaves
        /// the original unchanged; a default instance holds zeros and DateTime.MinValue.
        /// </summary>
        public int DayOrMonth { get; set; }
        public int ExportMtd { get; set; }
        public int DayOption { get; set; }
        public int ExportDay { get; set; }
        public DateTime ExportTime { get; set; }
    }

    /// <summary>
    /// 引出规则
    /// </summary>
    public class VoucherExportRule
    {
        /// <summary>
        /// All flags default to false; GetExportRule sets all eleven from the rule record, so an
        /// object built elsewhere keeps false for any flag it does not set.
        /// </summary>
        public bool IsDay { get; set; }
        public bool IsMonth { get; set; }
        public bool IsSettleAccount { get; set; }
        public bool IsBill { get; set; }
        public bool IsBankTranNum { get; set; }
        public bool IsOrg { get; set; }
        public bool IsCommunity { get; set; }
        public bool IsBuild { get; set; }
        public bool IsHouse { get; set; }
        public bool IsCustomer { get; set; }
        public bool IsSettleType { get; set; }
    }
}
