// The plug-in's entity-ID constants. Each value is the literal ID that the code in src itself uses for the same entity; members marked "no literal in src" are free numbers (2279501..2279599, which no literal in src uses).
namespace Jallevex.ExtendPort.Data
{
    public static class EntityID
    {
        // Receipt journals and their toll lines
        public const int CashJnl = 424;               // jzCashJnl, cash receipt: GDEAS/gsShareTypes.cs:772, ShareCenter/Common.cs:823 (case 424: "jzCashJnl")
        public const int _CashJnl = 424;              // same entity as CashJnl (jzCashJnl); BankTransferCompareData.cs:2761 tests EntityID == 424 on the same journal
        public const int BankJnl = 425;               // jzBankJnl, bank receipt: GDEAS/gsShareTypes.cs:774, ShareCenter/Common.cs:825
        public const int _BankJnl = 425;              // same entity as BankJnl (jzBankJnl); BankTransferCompareData.cs:2776 tests EntityID == 425
        public const int PreJnl = 746;                // jzPreJnl, advance receipt: GDEAS/gsShareTypes.cs:778, ShareCenter/Common.cs:829
        public const int _PreJnl = 746;               // same entity as PreJnl (jzPreJnl); BankTransferCompareData.cs:2791 tests EntityID == 746
        public const int _PreJnlItem = 922;           // jzPrjJnlTollItem (PreJnlID, TollItemID): ShareCenter/Common.RecTransSql.cs:331, RecPayBill/HLifeEInvoiceRecBillData.cs:285
        public const int _GeneralJnltoll = 607;       // jzCashJnlGeneralTollItem: ShareCenter/Common.RecTransSql.cs:89, HLifeEInvoiceRecBillData.cs:124 (CashJnlID, GeneralTollID)
        public const int _MeterJnltoll = 608;         // jzCashJnlMeterTollItem: ShareCenter/Common.RecTransSql.cs:91, HLifeEInvoiceRecBillData.cs:179
        public const int _TempJnltoll = 610;          // jzCashJnlTempTollItem: ShareCenter/Common.RecTransSql.cs:93, HLifeEInvoiceRecBillData.cs:230
        public const int _GeneralBankJnltoll = 611;   // jzBankJnlGeneralTollItem: ShareCenter/Common.RecTransSql.cs:131, Common.PayTransSql.cs:108
        public const int _MeterBankJnltoll = 612;     // jzBankJnlMeterTollItem: ShareCenter/Common.RecTransSql.cs:133, Common.PayTransSql.cs:109
        public const int _TempBankJnltoll = 614;      // jzBankJnlTempTollItem: ShareCenter/Common.RecTransSql.cs:135, Common.PayTransSql.cs:110
        public const int _GeneralPreJnltoll = 747;    // jzPreJnlGeneralTollItem: ShareCenter/VoucherTrans.Data.cs:222, VoucherTrans.LateFeeSql.cs:290
        public const int _MeterPreJnltoll = 748;      // jzPreJnlMeterTollItem: ShareCenter/VoucherTrans.Data.cs:231
        public const int _TempPreJnltoll = 750;       // jzPreJnlTempTollItem: ShareCenter/VoucherTrans.Data.cs:240

        // Receivables (tolls)
        public const int _GeneralToll = 601;          // jzGeneralToll: BankTransferCompareData.cs:664 (601 AS EntityID), :2756 (case 601)
        public const int _MeterToll = 602;            // jzMeterToll: BankTransferCompareData.cs:676, :2807
        public const int _TempToll = 604;             // jzTempToll: BankTransferCompareData.cs:688, :2858

        // Deposits
        public const int _Foregift = 468;             // jzForegift: BankTransferCompareData.cs:709 (468 AS EntityID), GDEAS/gsShareTypes.cs:780
        public const int _ForgiftDetail = 963;        // jzForgiftDetail: ShareCenter/Common.RecTransSql.cs:407, Common.RecTransSqlAll.cs:454
        public const int ForgiftSettle = 2274393;     // jzForegiftSettle: ShareCenter/UnDoBillTransData.cs:47 (ForegiftSettleEntityID), TransRENLELIORecBillData.cs:1082
        public const int _SubTollJnl = 2279508;       // entity with SourcePreJnlID (BankTransferCompareData.cs:1421): no literal in src

        // A/R (contract receipts, advance receipts, receivable list)
        public const int ContractRec = 2270132;       // jzReceive: ShareCenter/Common.cs:847, GDEAS/gsShareTypes.cs:792
        public const int _ARRec = 2270132;            // same entity as ContractRec (jzReceive with ReceiveID/ArListID details): ShareCenter/Common.cs:847
        public const int _ARRecTake = 2270136;        // jzReceiveDetail (ReceiveID, ARListID): ShareCenter/ARCommon.cs:57
        public const int PreRec = 2270131;            // jzPreReceive: ShareCenter/Common.cs:849, GDEAS/gsShareTypes.cs:794
        public const int _ARList = 2279501;           // jzARList: no literal in src

        // Share-centre receipt records
        public const int ReceiptRecord = 2274446;     // jzzsReceBill (SourceNo, easLotNo...): ShareCenter/RecBillTransData.cs:524, Common.cs:419
        public const int ReceiptRecordDetail = 2274447; // jzzsReceBillMap (zsReceBillID, EntityID, BillID): ShareCenter/RecBillTransData.cs:583

        // Proxy payment
        public const int BehalfPayment = 2275176;     // jzBehalfPayment: ShareCenter/Common.cs:851, Common.PayTransSql.cs:224
        public const int BehalfPaymentDetail = 2279509; // jzBehalfPayDetail (CurPayAmount, CurIncomeAmount): no literal in src

        // Bank statement matching
        public const int _BankTransferList = 2279502;      // jzBankTransferList: no literal in src
        public const int _BankTransferTollList = 2279503;  // jzBankTransferTollList: no literal in src
        public const int _BankTransferForegift = 2279504;  // jzBankTransferForegift: no literal in src
        public const int _BankTransferPreJnl = 2279505;    // bank-list advance-receipt lines (PreJnlID): no literal in src
        public const int _BankTransferTakerList = 2279506; // bank-list A/R lines (BillID, RecBillID): no literal in src
        public const int _BankTransferField = 2279507;     // optional bank-transfer extra entity: no literal in src

        // Receipt/payment work orders
        public const int RecPayBillScheme = 2275332;  // scheme (RecPayBillTypeID, EntityID): RecPayBill/TransRENLELIORecBillData.cs:691, :999
        public const int RecPayBillSchemeOrg = 2275381; // scheme organisations (RecPayBillSchemeID, OrganizationID): TransRENLELIORecBillData.cs:1027
        public const int RecPayBillType = 2275326;    // work-order type: RecPayBill/TransRENLELIORecBillData.cs:857
        public const int SendMoneyBillLog = 2275352;  // send log (BillNo, SendConetent, ResCentent, FailMsg): TransRENLELIORecBillData.cs:124

        // Workflow
        public const int Message = 697;               // workflow message (Type, IsDealed, SourceID): RecPayBill/TransRENLELIORecBillData.cs:1256
        public const int MessageFlow = 770;           // workflow activity rows (BillID, EntityID, OrderID): TransRENLELIORecBillData.cs:1237, WorkflowCall/STWorkFlowCall.cs:318

        // Base data
        public const int _Customer = 228;             // jzCustomer: ExternalDataExtraction.cs:161
        public const int _Organization = 392;         // jzOrganization: ShareCenter/Common.cs:168, ShareCenter/ARCommon.cs:168
        public const int _SettlementAccount = 2270128; // jzSettleAccount: VoucherData/SysCheckVoucher.cs:207, Meter/MeterCommon.cs:1228
        public const int _PeriodAction = 729;         // period (OrganizationID, SystemName, IsStart): BaseFunc.cs:652
        public const int _Check = 419;                // approval record (sysUserID, CheckDate, isCheck): MasterData/HouseTempData.cs:267
    }
}
