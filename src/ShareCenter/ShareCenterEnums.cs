namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>Kind of interface a transfer-stack row (entity 2275324) belongs to.</summary>
    public enum PortType
    {
        ReceiveBill = 1
    }

    /// <summary>State of a transfer-stack row.</summary>
    /// <summary>Share-centre log type of the receivables sent to the workflow (beside ShareCenterConfig.ShareLogTypeEnum).</summary>
    public enum OffPort
    {
        WorkFlow = 6
    }

    public static class BusiConstant
    {
        /// <summary>The image channels that ImageData.getImageServiceChannelType gives.</summary>
        public static class ImageServiceChannelType
        {
            public const int NewImage = 2;
        }

        /// <summary>A bill's TransStatus after a send, as the other transfers set it (0 sent, 9 failed).</summary>
        public enum TransStatus
        {
            Success = 0,
            Failure = 9
        }
    }

    public enum StackStatus
    {
        NotGenerateOrder = 0
    }

    /// <summary>
    /// Entity IDs of the platform's base data that the transfer settings map to EAS codes
    /// (the key of a base-data entry in ShareCenterConfig.htbasedata): the literal IDs the code
    /// uses for the same tables (ARCommon's 988 jzRelatedOrg, 2273688, 703, 2270128 jzSettleAccount,
    /// 946 jzCurrency; 2270614 jzProjectCostType), else numbers no literal uses.
    /// </summary>
    public static class Const
    {
        public const int _jzOrganization = 392;
        public const int _jzPrePay = 2270147;
        public const int _jzSuppler = 2279002;
        public const int _jzRelatedOrg = 988;
        public const int _jzSupplierType = 2273688;
        public const int _jzBank = 703;
        public const int _jzSettleAccount = 2270128;
        public const int _jzCurrency = 946;
        public const int _jzProjectCostType = 2270614;
        public const int _jzCollPayPara = 2279008;
        public const int _jzTollItemUnTransFer = 2279009;
        public const int _jzYssgjcssz = 2279010;
        public const int _jzYssgjcss = 2279011;
    }

    /// <summary>Entity IDs of the EAS standard base data that an EAS code is read from.</summary>
    public enum EStandardType
    {
        BuildItem = 2279101,
        ReceiveUnit = 2279102,
        PayUnit = 2279103,
        ContractArchives = 2279104,
        ContractType = 2279105,
        CostOrganization = 2279106,
        BudgetSubject = 2279107,
        BankAccount = 2279108,
        ShareCenterUnit = 2279109,
        Currency = 2279110,
        FeiItem = 2279111,
        CashFlowItem = 2279112
    }

    /// <summary>The base-data items of a transfer set (BaseInfoID), each giving one column of the bill query.</summary>
    public enum EBaseDataConfigType
    {
        BuildItemCode = 1,
        ReceiveUnitCode = 2,
        ReceiveUnitName = 3,
        ReceiveUnitType = 4,
        FeiItemCode = 5,
        SettleAccount = 6,
        BankName = 7,
        Currency = 8,
        PayAccountCode = 9,
        PayBankAccount = 10,
        PayBankName = 11,
        ReceiveRecItemCode = 25,
        CostOrgCode = 28
    }

    /// <summary>Bill entities that the share-centre queries handle on their own.</summary>
    public enum TEntityID
    {
        HKServiceFeeInfo = 2279201,
        SZReceiveOrder = 2279202
    }

    /// <summary>
    /// Bill types of the voucher source rows (their BillType column, the entity the row comes
    /// from): receivables and receipts go to the receivable voucher, prepayment offsets
    /// (jzPreJnl*TollItem) to the prepayment voucher, adjustments to the difference voucher,
    /// reissued prepayment invoices to the patch-up voucher and toll conversions to the
    /// conversion voucher.
    /// </summary>
    public enum VocherBillIDEnum
    {
        kkd = 601,
        kkdtk = 602,
        yk = 604,
        yq = 607,
        tk = 608,
        wyjnl = 610,
        wydkd = 611,
        cxwyzfrz = 612,
        qtsfjnd = 614,
        wyyj = 747,
        wymqjnl = 748,
        wysyf = 750,
        czya = 2271133,
        ZSTS = 2275112,
        wyys = 2275050
    }

    /// <summary>Whether a voucher row is booked on the company (isCompany 1) or on the organisation (0).</summary>
    public enum IsOrgDetailRuleIDEnum
    {
        N = 0,
        Y = 1
    }

    /// <summary>Child entity of a voucher export set that maps system users to EAS users.</summary>
    public enum easShareTransExporeUserOtherIDEnum
    {
        sysuser = 2274365
    }

    /// <summary>Child entity of a voucher export set that lists its organisations.</summary>
    public enum EasTransImportEntityIDEnum
    {
        org = 2274552
    }
}
