// The meter module's entity-ID constants (Meter/MeterCommon.cs). Each value is the literal ID that
// the code in src itself uses for the same entity; members marked "no literal in src" are free
// numbers (2279950..2279999, which no literal in src uses).
namespace Jallevex.ExtendPort.Data
{
    public static class EntityList
    {
        public const int CG_BillCheck = 419;            // approval record (sysUserID, CheckDate, isCheck): MasterData/HouseTempData.cs:267
        public const int CG_CashJournal = 424;          // jzCashJnl, cash receipt: GDEAS/gsShareTypes.cs:772
        public const int CG_CashJournalLine = 608;      // jzCashJnlMeterTollItem (CashJnlID, MeterTollID): JnlDataTimer.cs (608 AS DetailEntityID), ShareCenter/Common.RecTransSql.cs:91
        public const int CG_Payment = 2272928;          // payment record (PayNo, TransNo): AccountCheck/PayRefundKFT.cs:279
        public const int R_Customer = 228;              // jzCustomer: ExternalDataExtraction.cs:161
        public const int TOLL_METERTOLL = 602;          // jzMeterToll, meter toll: NC/NCFunc (Jallevex_MeterToll), BankTransferCompareData.cs:676
        public const int TOLL_TOLLITEM = 409;           // jzTollItem, toll item (Number, Name): JnlDataTimer.cs:687
        public const int Meter_Data = 2279950;          // meter readings (HouseMeterID, UseValue, Balance, GetTime): no literal in src
        public const int R_HouseMeter = 2279951;        // a house's meter (HouseID, MeterTypeID, MeterAddress, MeterNo): no literal in src
        public const int R_HouseMeterReCharge = 2279952; // meter top-ups and refunds (HouseMeterID, ReChargeMoney, OperationType): no literal in src
    }
}
