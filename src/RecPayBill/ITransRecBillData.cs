using System.Collections.Generic;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// An export plug-in of receipt and payment work orders (the export type's ServerClassName):
    /// the platform's client sends the chosen bills of a scheme with TransRecPayTransData, and
    /// RecPayBillTimer hands it each mapped work order (RetryTransData) and then runs its own
    /// automatic transfer (AutoTransVoucherData).
    /// </summary>
    public interface ITransRecBillData
    {
        /// <summary>Sends the bills of the scheme for the organisation; returns one line per bill, or why nothing was sent.</summary>
        string TransRecPayTransData(int SchemeID, int OrgID, List<int> LstBills);

        /// <summary>Sends one work order again; returns the receiver's message.</summary>
        string RetryTransData(ObjectContext Context, RecPayBill bill);

        /// <summary>Sends the approved bills not yet transferred of the schemes of automatic export.</summary>
        void AutoTransVoucherData(ObjectContext objContext);
    }

    /// <summary>
    /// The same for the export plug-ins that take the bills' numbers with their IDs (the bills of
    /// a work order are found by number across the entities it merges).
    /// </summary>
    public interface ITransDRAVARELRecBillData
    {
        string TransRecPayTransData(int SchemeID, int OrgID, List<int> LstBills, List<string> LstBillNos);

        string RetryTransData(ObjectContext Context, RecPayBill bill);

        void AutoTransVoucherData(ObjectContext objContext);
    }
}
