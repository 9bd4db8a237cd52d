// Stand-in for the host platform's entity-ID constants that the plug-in's NC voucher export names:
// the bill entities (Jallevex.Core.Entities), the tenancy and deposit entities (EnumEntity; also the
// houses, customers, residents and BriteLin note entities that QuariTro names) and the export
// module's entities (Jallevex.ExportFinance.Data.Entity.EntityEnum). Values come from the literal
// entity IDs the plug-in uses for the same entity elsewhere (601 general toll, 424 cash receipt, 607
// cash receipt general toll line, 963 deposit line, 2274221 account item detail, 796 house residents,
// 2274828 note log, ...); the others are numbers no literal of the plug-in uses.
namespace Jallevex.Core
{
    /// <summary>Entity IDs of the platform's receipt, payment and toll bills.</summary>
    public static class Entities
    {
        public const int Jallevex_GeneralToll = 601;
        public const int Jallevex_MeterToll = 602;
        public const int Jallevex_TempToll = 604;
        public const int Jallevex_CashJnl = 424;
        public const int Jallevex_BankJnl = 425;
        public const int Jallevex_Foregift = 468;
        public const int Jallevex_Refundment = 544;
        public const int Jallevex_PreJnl = 746;
        public const int Jallevex_PreJnlGeneralTollItem = 747;
        public const int Jallevex_PreJnlMeterTollItem = 748;
        public const int Jallevex_PreJnlTempTollItem = 750;
        public const int Jallevex_ForgiftRefund = 965;
        public const int Jallevex_OtherCashJnl = 993;
        public const int Jallevex_OtherPay = 2270163;
        public const int jzPreJnlOffset = 2271118;
    }

    /// <summary>Entity IDs of the platform's tenancy and deposit bills and their lines.</summary>
    public enum EnumEntity
    {
        ForgiftSettingDetail = 963,
        TenancyPay = 2279700,
        TenancyReceipt = 2279701,
        TollItemModify = 2279702,
        TenancyTollDetail = 2279703,
        TenancyPayDetail = 2279704,
        TenancyFfReverseDetail = 2279705,
        RefundWay = 2279706,
        Customer = 228,
        House = 244,
        HouseInhibit = 796,
        PowerNoteLog = 2274828,
        PowerNoteRoom = 2279953
    }
}

namespace Jallevex.ExportFinance.Data.Entity
{
    /// <summary>Entity IDs the finance export module works on: bill lines, base data and account items.</summary>
    public enum EntityEnum
    {
        CommunityEntity = 207,
        CustomerEntity = 228,
        BuildEntity = 240,
        HouseEntity = 244,
        OwnerOrganizationEntity = 392,
        CashJnGeneralTollItemEntity = 607,
        CashJnMeterTollItemEntity = 608,
        CashJnTempTollItemEntity = 610,
        BankJnGeneralTollItemEntity = 611,
        BankJnMeterTollItemEntity = 612,
        BankJnTempTollItemEntity = 614,
        CancelGeneralTollItemEntity = 747,
        CancelMeterTollItemEntity = 748,
        CancelTempTollItemEntity = 750,
        AccountItemDetailEntity = 2274221,
        SettleAccountEntity = 2279707,
        SettleTypeEntity = 2279708,
        GeneralTollItemEntity = 2279709,
        MeterTollItemEntity = 2279710,
        HouseUseTypeDetailEntity = 2279711
    }
}
