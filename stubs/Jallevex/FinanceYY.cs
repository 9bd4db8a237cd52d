// Stand-in for the host's finance-export module (Jallevex.ExportFinance.Data.dll), the voucher
// export of its finance schemes (YY.YYEASVoucherData), which the plug-in reaches through the
// platform's remote call: each call is kept in the statements and answered from the store's
// query entries.
using System.Collections;
using System.Linq;
using Jallevex.Host;

namespace Jallevex.ExportFinance.Data.YY
{
    public class YYEASVoucherData
    {
        /// <summary>
        /// Exports the bills of a finance scheme (entity ID to the list of its bill IDs) as vouchers;
        /// the reply is the first row of the store's answer (its Message the outcome), empty when
        /// the store gives none. The statement reads "YYEASVoucherData.TransVoucher SCHEME
        /// ENTITY:ID,ID ...", the entities in order.
        /// </summary>
        public Hashtable TransVoucher(int schemeID, Hashtable bills)
        {
            string text = "YYEASVoucherData.TransVoucher " + schemeID + " " + string.Join(" ", bills.Keys.Cast<object>()
                .OrderBy(k => k.ToString()).Select(k => k + ":" + string.Join(",", ((IEnumerable)bills[k]).Cast<object>())));
            QueryAnswer answer = HostData.Answer(text);
            Hashtable reply = new Hashtable();
            if (answer != null && answer.Rows.Count > 0)
                foreach (var cell in answer.Rows[0]) reply[cell.Key] = cell.Value;
            return reply;
        }
    }
}
