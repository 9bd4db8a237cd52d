// Stand-in for the host's GD share-EAS module (Jallevex.Common.GDEAS) that the plug-in's GDEAS
// bill transfers use: the upload scheme's settings and the kinds of bill pushed to the share EAS
// and numbered (its timestamp conversions, CommonFunc, are in BankTransfer.cs); and the base-data
// module's split-table check (Jallevex.BaseSystem.Data.BaseFunc).
using System;
using Jallevex.Core;

namespace Jallevex.Common.GDEAS
{
    /// <summary>The settings of an upload scheme (entity 2274636, the row in eoSheme).</summary>
    public class ShareEasConfigBase
    {
        public ObjectContext _objContext;
        public EntityObject eoSheme;

        public int SchemeID { get { return (int)eoSheme.PrimaryKeyValue; } }
        /// <summary>The scheme's organisation.</summary>
        public int SchecmOrgID { get { return Convert.ToInt32(eoSheme.GetProperty("OrganizationID") ?? 0); } }
        /// <summary>Whether receipts are sent in two parts, the tolls and the late fee.</summary>
        public bool isTransSplit { get { return Convert.ToBoolean(eoSheme.GetProperty("isTransSplit") ?? false); } }
        /// <summary>The receipt type of a late-fee part.</summary>
        public string RecBillTypeLateFee { get { return Convert.ToString(eoSheme.GetProperty("RecBillTypeLateFee")); } }
    }

    public static class gdShareBillType
    {
        /// <summary>
        /// A bill pushed to the share EAS: the interface it goes to (AR, Pay, Rec) and the number
        /// rule it takes (PortType of entity 2274740).
        /// </summary>
        public enum gdSharePushBillType
        {
            gdShareBillTypeAR = 1,
            gdShareBillTypePay = 2,
            gdShareBillTypeRec = 3,
            RecBill = 4,
            YS = 5,
            付款申请单同步 = 6
        }
    }
}

namespace Jallevex.BaseSystem.Data
{
    public static class BaseFunc
    {
        /// <summary>Whether the entity's table is split by year, with its split type and year; the stand-in's tables are whole.</summary>
        public static bool IsSplitTable(ObjectContext context, int entityID, ref int splitType, ref int yearOrMonth)
        {
            return false;
        }
    }
}
