using System.Collections;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// An organisation's transfer settings for the EAS share centre, as Common.GetTransSet reads them
    /// from the organisation's transfer-set row (entity 2274407) and its child tables.
    /// </summary>
    public class ShareCenterConfig
    {
        /// <summary>Settle type ID to the EAS settle type code.</summary>
        public Hashtable htSettleType;
        /// <summary>Settle type ID to its summary rule (ExportRule, null when the row names none).</summary>
        public Hashtable htSettleTypeTotal;
        /// <summary>"EAS settle type_export rule ID" to the list of settle type IDs that share both.</summary>
        public Hashtable htEasSettle;
        /// <summary>Project ID to the EAS project code.</summary>
        public Hashtable htProject;
        /// <summary>Project ID to whether its receipts are sent.</summary>
        public Hashtable htRecTrans;
        /// <summary>Project ID to whether its payments are sent.</summary>
        public Hashtable htPayTrans;
        /// <summary>Tax rate text to the refund tax fee type code.</summary>
        public Hashtable htRefundTaxFee;
        /// <summary>Base-data ID to a DictionaryEntry of (entity ID, entity column).</summary>
        public Hashtable htbasedata;
        /// <summary>System user ID to the EAS user.</summary>
        public Hashtable htUser;
        /// <summary>Business type to the EAS pay type.</summary>
        public Hashtable htBizPayType;
        /// <summary>Business type to the EAS business type number.</summary>
        public Hashtable htBizTypeNumber;
        /// <summary>The fee item of the set, when the set has the column.</summary>
        public string FeeItem;
        /// <summary>The EAS user that bills are sent as when the bill's user has none; empty when the set has no such column.</summary>
        public string DefUser;
        /// <summary>The pending fee type of the set, when the set has the column.</summary>
        public string PendingFeeType;

        /// <summary>Log types of the share-centre log (jzzsShareCenterLog.Type) beside the literal ones: 1 vouchers, 2 receipts, 3 payments, 4 payables.</summary>
        public enum ShareLogTypeEnum
        {
            /// <summary>Fixed-asset cards sent on line.</summary>
            SLTOnLine = 5
        }
    }
}
