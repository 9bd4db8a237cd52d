/*
 * Scans organizations on a timer and adds blacklist records for toll entries of houses that have
 * owed for enough months. PlayFunction builds the shared objContext from the first account ID.
 * Holding a lock on htLock, it walks entity 392 records matching Forbidden false and isDetail 1
 * and calls BlackToll when the profile value with ID 810 is positive. BlackToll runs one SQL batch
 * and creates one entity 2275526 object per returned row, saving in batches of 50.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Jallevex.Common;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data
{
    public class TollBlackTimer : ITimerService
    {
        private ObjectContext objContext;

        Hashtable htLock = new Hashtable();

        #region ITimerService 成员

        public void PlayFunction(List<int> actsetList)
        {
            // With an empty list objContext is not reassigned, so it keeps the value from an
            // earlier run, or null on the first.
            if (actsetList.Count > 0)
            {
                int AccountID = actsetList[0];
                objContext = BaseFunc.ObjContext(AccountID.ToString());
            }
            // The lock is on this instance's table, so it only serialises runs made through the
            // same TollBlackTimer object.
            lock (htLock)
            {
                EntityObjectList list = EntityObjectFactory.GetInstance(objContext, 392).Find("Forbidden={0} and isDetail=1", false);
                foreach (EntityObject eo in list)
                {
                    // The value read with ID 810 is passed as BlackToll's month threshold, and the
                    // value read with ID 809 as its item-number filter.
                    object TollNumber = Jallevex.BusinessObject.SystemProfile.GetSystemProfileValueByID(objContext, 810, Convert.ToInt32(eo.PrimaryKeyValue));
                    object TollMonths = Jallevex.BusinessObject.SystemProfile.GetSystemProfileValueByID(objContext, 809, Convert.ToInt32(eo.PrimaryKeyValue));
                    if (TollNumber != null && Convert.ToInt32(TollNumber) > 0)
                    {
                        try
                        {
                            // Any exception, including a null 809 value failing at ToString, is
                            // discarded and the loop continues with the next organization.
                            BlackToll(Convert.ToInt32(eo.PrimaryKeyValue), Convert.ToInt32(TollNumber), TollMonths.ToString());
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                return;
            }
        }

        private void BlackToll(int OrgID, int TollMonths, string TollNumber)
        {
            string strTollNumber = "";
            // The cycle is one month from the current PMS period start, with an exclusive end
            // bound.
            DateTime dtCycleStart = BaseFunc.GetCurPeriodBeginDate(objContext, OrgID, "PMS");
            DateTime dtCycleEnd = dtCycleStart.AddMonths(1);

            if (TollNumber != null && TollNumber.ToString().Trim() != "")
            {
                // A comma at position 0 is not treated as a list. Only the whole string is
                // trimmed, so "A1, B2" becomes 'A1' and ' B2'; single quotes are doubled before
                // quoting.
                if (TollNumber.ToString().IndexOf(",") > 0)
                {
                    strTollNumber = string.Format(" and i.Number in ('{0}')", TollNumber.ToString().Trim().Replace("'", "''").Replace(",", "','"));
                }
                else
                {
                    strTollNumber = string.Format(" and i.Number = '{0}'", TollNumber.ToString().Trim().Replace("'", "''"));
                }
            }
            // The first query counts, per house, the distinct Year*100+Month values across
            // general, meter and temporary tolls into #tempTollMonths. Months before the
            // organization's latest PMS period count only when unreceived, the latest period's
            // month counts regardless, and non-cancelled blacklisted rows are excluded. The second
            // query returns toll IDs tagged 601, 602 or 604 that fall in the cycle, reach the
            // threshold, have no blacklist row and have isTrans 0.
            string strSql = string.Format(@"


select houseid, count(distinct(YearMonth)) as TollMonths 
into #tempTollMonths
from(
select Year(ShouldTollDate) * 100 + Month(ShouldTollDate) as YearMonth, HOuseID
    from jzGeneralToll a left  join jzTollItem i on a.TollItemID = i.id
left join jzHouse h on a.HouseID = h.ID
left join jzTollBlackList t on a.ID=t.GeneralTollID
left  join (select OrganizationID, Max(Year * 100 + Period) as YearPeriod from jzCurrentPeriod  where SystemName='PMS' Group By OrganizationID) w on h.OrganizationID = w.OrganizationID

where  TollGetTypeID < 3 and h.OrganizationID ={0} and isNull(t.isCancel,0)=0
            {1}
            and (Year(ShouldTollDate)*100 + Month(ShouldTollDate) < w.YearPeriod and a.Received = 0  or  Year(ShouldTollDate)*100 + Month(ShouldTollDate) = w.YearPeriod)
union
select Year(ShouldTollDate) * 100 + Month(ShouldTollDate) as YearMonth,HOuseID
        from  jzMeterToll a left join jzTollItem i on a.TollItemID = i.id
left join jzHouse h on a.HouseID = h.ID
left join jzTollBlackList t on a.ID=t.MeterTollID
left join(select OrganizationID, Max(Year*100 + Period) as YearPeriod from jzCurrentPeriod  where SystemName='PMS' Group By OrganizationID ) w on h.OrganizationID = w.OrganizationID

where  h.OrganizationID ={0}
            {1}
             and (Year(ShouldTollDate)*100 + Month(ShouldTollDate) < w.YearPeriod and a.Received = 0  or  Year(ShouldTollDate)*100 + Month(ShouldTollDate) = w.YearPeriod)
    and isNull(t.isCancel,0)=0
union
select Year(ShouldTollDate) * 100 + Month(ShouldTollDate) as YearMonth,HOuseID
        from  jzTempToll a left join jzTollItem i on a.TollItemID = i.id
left join jzHouse h on a.HouseID = h.ID
left join(select OrganizationID, Max(Year*100 + Period) as YearPeriod from jzCurrentPeriod where SystemName='PMS' Group By OrganizationID ) w on h.OrganizationID = w.OrganizationID
left join jzTollBlackList t on a.ID=t.TempTollID
where  h.OrganizationID ={0}
            {1}
                and (Year(ShouldTollDate)*100 + Month(ShouldTollDate) < w.YearPeriod and a.Received = 0  or  Year(ShouldTollDate)*100 + Month(ShouldTollDate) = w.YearPeriod)
and isNull(t.isCancel,0)=0
) t group by HouseID



  select 601 as EntityID, a.ID  from jzGeneralToll a  left join  #tempTollMonths b on a.HouseID =b.HOuseID
left join jzhouse h on a.HouseID=h.ID
left join jzTollItem i on a.TollItemID=i.ID
left join jzTollBlackList t on a.ID=t.GeneralTollID
 where TollGetTypeID < 3 and h.OrganizationID={0} and  a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}'
    and b.TollMonths>={4}  {1} and t.ID is null and a.isTrans=0
union 
  select 602 as EntityID, a.ID  from jzMeterToll a  left join  #tempTollMonths b on a.HouseID =b.HOuseID
left join jzhouse h on a.HouseID=h.ID
left join jzTollItem i on a.TollItemID=i.ID
left join jzTollBlackList t on a.ID=t.MeterTollID
 where  h.OrganizationID={0} and  a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}'
    and b.TollMonths>={4}  {1} and t.ID is null and a.isTrans=0

union 
  select 604 as EntityID, a.ID  from jzTempToll a  left join  #tempTollMonths b on a.HouseID =b.HOuseID
left join jzhouse h on a.HouseID=h.ID
left join jzTollItem i on a.TollItemID=i.ID
left join jzTollBlackList t on a.ID=t.TempTollID
 where  h.OrganizationID={0} and  a.ShouldTollDate>='{2}' and a.ShouldTollDate<'{3}'
    and b.TollMonths>={4}  {1} and t.ID is null and a.isTrans=0

drop table #tempTollMonths

", OrgID, strTollNumber, dtCycleStart.ToString("yyyy-MM-dd"), dtCycleEnd.ToString("yyyy-MM-dd"), TollMonths);

            DataTable dt = BaseFunc.GetData(objContext, strSql);
            if (dt != null && dt.Rows.Count > 0)
            {
                EntityObjectFactory eof = EntityObjectFactory.GetInstance(objContext, 2275526);
                int index = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    EntityObject eo = eof.CreateObject();
                    // The cast needs EntityID returned as an Int32; any tag other than 601 or 602
                    // is stored as a temporary toll link.
                    if ((int)dr["EntityID"] == 601)
                    {
                        eo.SetProperty("GeneralTollID", dr["ID"]);
                    }
                    else if ((int)dr["EntityID"] == 602)
                    {
                        eo.SetProperty("MeterTollID", dr["ID"]);
                    }
                    else
                    {
                        eo.SetProperty("TempTollID", dr["ID"]);
                    }
                    eo.SetProperty("SysUserID", objContext.UserID);
                    eo.SetProperty("Date", DateTime.Now);
                    index++;
                    // Changes are saved every 50 new objects and once more after the loop, so 120
                    // rows save after the 50th and 100th objects and then for the last 20.
                    if (index >= 50)
                    {
                        objContext.SaveChanges();
                        index = 0;
                    }
                }
                objContext.SaveChanges();
            }

            return;
        }

        #endregion
    }
}
