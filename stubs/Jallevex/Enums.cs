// Stand-in for the host platform's enums and entity-ID constants that the plug-in names. Values
// come from the literal entity IDs the plug-in uses for the same entity elsewhere (392
// organisation, 228 customer, 207 community, 240 building, 244 house); the others are numbers
// no literal of the plug-in uses.
namespace Jallevex.Common.Enum
{
    /// <summary>How a factory fetches related rows; the stand-in reads rows from memory and ignores it.</summary>
    public enum BatchFetchMode
    {
        All,
        Customiz,
        DefFirst,
        DisableBatchFetch,
        OneToMany,
        Tree,
        nFetchChildEntities,
        DataList,
        Normal,
        None,
        Eager,
        OneToN,
        NToOne,
        Include,
        ItemDetailSchemeLoad,
        OneToManyCascadeOneToMany,
        Property,
        NormalFetch,
        IndividualFetch,
        ChildViewParent,
        OnFirstRetrieve,
        Query,
        Association,
        JustContains
    }

    public enum PATEntityConstant
    {
        OrganizationFO = 392,
        VolumnConfig = 2274362,
        VolumnConfigFO = 2274552,
        VoucherUserConfig = 2274365,
        GeneralTollClaimFO = 2279404,
        MeterTollClaimFO = 2279405,
        TempTollClaimFO = 2279406
    }

    public static class EnumDataEntity
    {
        public static class ExportRule
        {
            public static class ExportScehmsExt
            {
                public static class ExportScehmsExtFilter { public const int ExportScehmsExtFilterOBJECTTYPE_PID = 2279411; }
                public static class ExportScehmsExtLateFee { public const int ExportScehmsExtLateFeeOBJECTTYPE_PID = 2279412; }
                public static class ExportScehmsExKaoPu { public const int ExportScehmsExKaoPuOBJECTTYPE_PID = 2279413; }
            }
        }

        public static class BaseBill
        {
            public static class EnumBillTollConfirmRule { public const int ReceivableAccountsCollectedMode = 2; }
        }
    }
}

namespace Jallevex.BusinessObject.BllService
{
    public enum EntityEnum
    {
        organization = 392,
        eascustomer = 228,
        community = 207,
        build = 240,
        eashouse = 244,
        supplier = 2279421,
        settletype = 2279422,
        settleaccount = 2279423,
        eastollItem = 2279424,
        easforegiftitem = 2279425,
        easabstractRulebilltype = 2279426,
        easaccSubject = 2279427,
        easaccItemRuleDetail = 2279428
    }

    /// <summary>The platform's receivable bill types.</summary>
    public enum BillTypeEnum
    {
        预收款单 = 1,
        收冲预收单 = 2,
        缴费冲销预收款单 = 3,
        对冲单 = 4,
        单据调整 = 5,
        缴费调整 = 6,
        追补补收 = 7,
        缴费追补补收 = 8,
        其它应收调整 = 9,
        其它应收追补补收 = 10,
        其它应收手工收 = 11,
        商业物业手工收 = 12,
        租售手工收 = 13
    }
}

namespace Jallevex.Framework.ShareCenter
{
    /// <summary>Base-data items of a share-centre transfer set (BaseInfoID).</summary>
    public enum BaseInfoEnum
    {
        Build = 1,
        Community = 2,
        House = 3,
        CustomTypes = 4,
        Currency = 8,
        PayAccount = 9,
        PayBankAccount = 10,
        PayBankName = 11,
        FeeType = 16,
        CostOrgCode = 28,
        PreFeeType = 40,
        PendingFeeType = 41,
        RefundFeeType = 42,
        confFeeType = 43,
        confpbFeeType = 44
    }

    /// <summary>Base-data items of a share-centre receivable (the codes ARCommon asks the transfer set for).</summary>
    public enum PortBaseData
    {
        CustomerNumberSCT = 6,
        CustomerNameSCT = 7,
        CurrencySCT = 8,
        InnerExternalSCT = 18,
        SettleAccountSCT = 19,
        BankNameSCT = 20,
        RecItemSCT = 21
    }

    /// <summary>Transfer state of a share-centre receipt.</summary>
    public enum TransStateEnum
    {
        NotGeneratedOrder = 0
    }
}
