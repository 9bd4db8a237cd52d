using System.Collections;
using System.Collections.Generic;
using System.Text;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Voucher transfer to external finance systems.
    /// </summary>
    public class ExternalVoucherTrans
    {
        /// <summary>
        /// Appends to str the statements that mark the bills of a withdrawn voucher as not
        /// transferred again: htB maps each bill entity ID to the list of its bill IDs.
        /// </summary>
        public static void GetUpdateTrans(ObjectContext objContext, Hashtable htB, ref StringBuilder str)
        {
            foreach (DictionaryEntry entry in htB)
            {
                str.Append(BaseFunc.GetTollItemUpdateTransStr((List<int>)entry.Value, objContext, (int)entry.Key, false));
            }
        }
    }
}
