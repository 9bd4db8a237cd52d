/*
 * Builds one voucher row per untransferred jzSaturateAdjustData record of the organization for the
 * month before the current PMS period. Each row is paired with a reversal of the positive
 * adjustment recorded one month earlier. Amounts are split into tax and net at a fixed 6 percent.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using Jallevex.BusinessObject;
using Jallevex.Core;
using Jallevex.Common;
using System.Collections.Generic;
using System.Globalization;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    public class SaturateVoucher : VoucherBase
    {
        public SaturateVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }
        public SaturateVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        { }

        protected override string GetSql()
        {
            var sb_Sql = new StringBuilder();
            // When the PMS period begins on the first of month M, Pyear/Pmonth give M-1 and
            // Ppreyear/Ppremonth give M-2. The Date column is the last day of M-1, so a March
            // period reads February data and reverses January.
            var dt = BaseFunc.GetCurPeriodBeginDate(objContext, OrgID, "PMS");
            int Pyear = dt.AddDays(-1).Year;
            int Pmonth = dt.AddDays(-1).Month;
            int Ppreyear = dt.AddMonths(-2).Year;
            int Ppremonth = dt.AddMonths(-2).Month;
            // Amounts of zero or less become 0. PreadjustAmount is the negated earlier amount when
            // that amount was positive, and 0 otherwise. A value of 106 splits into 6.00 tax and
            // 100.00 net.
            sb_Sql.AppendLine(string.Format(
@"select a.Year,a.Period,  a.Year*100+a.Period as YearPeriod,  '{4}' as Date,o.Name as OrgName
,a.OrganizationID
,case when a.SaturateAdjustAmount<=0 then 0 else a.SaturateAdjustAmount end  as adjustAmount
,isnull(t.PreadjustAmount,0) as PreadjustAmount

,round((case when a.SaturateAdjustAmount<=0 then 0 else a.SaturateAdjustAmount end)*0.06/1.06,2)  as adjustTaxAmount
,round((isnull(t.PreadjustAmount,0))*0.06/1.06,2) as PreadjustTaxAmount
,case when a.SaturateAdjustAmount<=0 then 0 else a.SaturateAdjustAmount end -round((case when a.SaturateAdjustAmount<=0 then 0 else a.SaturateAdjustAmount end)*0.06/1.06,2)  as adjustVAmount
,isnull(t.PreadjustAmount,0)-round((isnull(t.PreadjustAmount,0))*0.06/1.06,2) as PreadjustVAmount


,a.ID as BillID {2} {3}
from jzSaturateAdjustData a 
left join jzOrganization o on a.OrganizationID=o.ID
left join (
select 
OrganizationID ,-SaturateAdjustAmount as PreadjustAmount from jzSaturateAdjustData where OrganizationID={0} and Year={7} and Period={8}
   and SaturateAdjustAmount>0

) t on a.OrganizationID=t.OrganizationID
where 1=1 and a.OrganizationID={0} and a.Year={5} and a.Period={6} and a.isTrans=0 {1} 

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), dt.AddDays(-1).ToString("yyyy-MM-dd"), Pyear, Pmonth, Ppreyear, Ppremonth));



            return sb_Sql.ToString();
        }

        /// <summary>
        /// The ID list comes from arrBills, else from lsBills under EntityID, else it is empty. The
        /// year and period conditions still apply either way.
        /// </summary>
        protected string GetFilter()
        {
            string strFilter = "";
            if (arrBills != null && arrBills.Count > 0)
            {
                strFilter = string.Format(" and a.ID in ({0})", JoinBillIDs(arrBills));
            }
            else
                if (lsBills != null && lsBills.Count > 0)
            {
                strFilter = string.Format(" and a.ID in ({0})", string.Join(",", lsBills[EntityID].ToArray()));
            }

            return strFilter;
        }

        /// <summary>
        /// Converting to Int64 keeps the IN list numeric, and a non-numeric element throws.
        /// </summary>
        private static string JoinBillIDs(ArrayList bills)
        {
            var ids = new List<string>();
            foreach (object bill in bills)
            {
                ids.Add(Convert.ToInt64(bill, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(",", ids.ToArray());
        }

        /// <summary>
        /// Only key 392 is mapped, to o, OrganizationID and jzOrganization.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            this.EntityHeader = new Dictionary<int, string>();
            this.EntityHeader.Add(392, "o");

            this.EntityCol = new Dictionary<int, string>();
            this.EntityCol.Add(392, "OrganizationID");

            this.EntityTable = new Dictionary<int, string>();
            this.EntityTable.Add(392, "jzOrganization");
        }


        /// <summary>
        /// Year and Period print as stored numbers.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            return eoEntry.GetProperty("VoucherAbstract").ToString().Replace("[组织机构]", BaseFunc.isNull(dr["OrgName"], "").ToString())
                .Replace("[年度]", BaseFunc.isNull(dr["Year"], "").ToString()).Replace("[期间]", BaseFunc.isNull(dr["Period"], "").ToString());
        }
    }
}
