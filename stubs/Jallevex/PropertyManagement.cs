// Stand-in for the host's property-management module (Jallevex.PropertyManageMent.Data.dll), which
// the plug-in reaches through CreateInstance: each call is kept in the statements and answered from
// the store's query entries.
using System;
using Jallevex.Core;
using Jallevex.Host;

namespace Jallevex.PropertyManageMent.Data.Toll
{
    public class ForegiftSettleServer
    {
        public ObjectContext Context { get; set; }

        /// <summary>The toll item's tax rate in the organisation, as a whole percentage; 0 when the store gives none.</summary>
        public decimal GetTollTaxRate(int organizationID, int tollItemID)
        {
            QueryAnswer answer = HostData.Answer("ForegiftSettleServer.GetTollTaxRate " + organizationID + "," + tollItemID);
            if (answer == null || answer.Rows.Count == 0) return 0m;
            foreach (object value in answer.Rows[0].Values) return Convert.ToDecimal(value);
            return 0m;
        }
    }
}
