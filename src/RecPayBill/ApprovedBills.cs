using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>The bills that an automatic transfer of a work-order scheme picks up.</summary>
    internal static class ApprovedBills
    {
        /// <summary>
        /// The IDs of the scheme entity's approved bills (CheckID above 0) not yet transferred
        /// whose date (its Date column, else ReceivedDate) lies in [begin, end), in the scheme's
        /// organisations (2275381) when it names any, and that keep takes when given, at most max
        /// of them, in ID order.
        /// </summary>
        public static List<int> Find(ObjectContext context, EntityObject scheme, DateTime begin, DateTime end, int max, Func<EntityObject, bool> keep = null)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(context, Convert.ToInt32(scheme.GetProperty("EntityID")));
            string dateColumn = factory.EntityMap.GetDataEntityCol("Date") != null ? "Date" : "ReceivedDate";
            EntityObjectList bills = factory.Find("CheckID>{0} and isTrans={1} and " + dateColumn + ">={2} and " + dateColumn + "<{3}", 0, 0, begin, end);
            List<int> orgs = EntityObjectFactory.GetInstance(context, EntityID.RecPayBillSchemeOrg).Find(" RecPayBillSchemeID={0} ", scheme.PrimaryKeyValue)
                .Select(org => Convert.ToInt32(org.GetProperty("OrganizationID"))).ToList();
            return bills.Where(eo => (orgs.Count == 0 || orgs.Contains(Convert.ToInt32(eo.GetProperty("OrganizationID")))) && (keep == null || keep(eo)))
                .Select(eo => (int)eo.PrimaryKeyValue).OrderBy(id => id).Take(max).ToList();
        }
    }
}
