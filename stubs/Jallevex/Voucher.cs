// Stand-in for the host platform's voucher model (Jallevex.Common.Voucher), which the plug-in's
// voucher builders fill and the platform's export plug-ins send: a voucher with its entries, each
// entry with its assistant items and the bill lines it sums.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jallevex.Common.Voucher
{
    public class VoucherBill
    {
        public int OrgID { get; set; }
        public int EntityID { get; set; }
        public DateTime Date { get; set; }
        public int Year { get; set; }
        public int Period { get; set; }
        public string CompanyNum { get; set; }
        public string AccountNumber { get; set; }
        public string VoucherType { get; set; }
        public string Creater { get; set; }
        public string Checker { get; set; }
        public string Poster { get; set; }
        /// <summary>The number the ledger gave the voucher; empty until it took it.</summary>
        public string VoucherKey { get; set; }
        /// <summary>The ledger's own ID of the voucher, where it gives one.</summary>
        public string ExVchID { get; set; }
        /// <summary>The voucher's reference, by which the bills it came from are found again.</summary>
        public string RefNo { get; set; }
        public string HeaderAbstract { get; set; }
        public string Consult { get; set; }
        public string ConsultCode1 { get; set; }
        public string ConsultCode2 { get; set; }
        /// <summary>Whether the entries carry their bill lines (HelpItems).</summary>
        public bool IsHelpItem { get; set; }
        public List<VoucherEntry> Entrys { get; set; } = new List<VoucherEntry>();
        /// <summary>The entries by the key the builder groups them on.</summary>
        public Hashtable HtEntry { get; set; } = new Hashtable();
        /// <summary>The IDs of the bills the voucher came from.</summary>
        public List<int> ListBills { get; set; } = new List<int>();
        /// <summary>The same bills by their entity.</summary>
        public Dictionary<int, List<int>> lsBills { get; set; } = new Dictionary<int, List<int>>();
    }

    public class VoucherEntry
    {
        public string Abstract { get; set; }
        public string Account { get; set; }
        public string AccountCode { get; set; }
        /// <summary>0 debit, 1 credit, as the plug-in balances and exports its entries.</summary>
        public int DC { get; set; }
        /// <summary>The amount in the book currency.</summary>
        public decimal Amount { get; set; }
        /// <summary>The amount in the entry's currency.</summary>
        public decimal AmountFor { get; set; }
        public string Currency { get; set; }
        public decimal ExchangeRate { get; set; }
        public decimal TaxRate { get; set; }
        public string BasePayDate { get; set; }
        public string BusinessScope { get; set; }
        public string CostCenter { get; set; }
        public string Customer { get; set; }
        public string DutyDept { get; set; }
        public string OrgName { get; set; }
        public List<VoucherItem> VoucherItems { get; set; } = new List<VoucherItem>();
        public List<VoucherHelpItem> HelpItems { get; set; } = new List<VoucherHelpItem>();
        /// <summary>The bill lines by the key the builder groups them on.</summary>
        public Hashtable HtHelpitem { get; set; } = new Hashtable();
    }

    /// <summary>An export plug-in: sends the vouchers a template builds for an organisation, and withdraws sent ones.</summary>
    public interface IAutoVoucherExport
    {
        Dictionary<string, object> TransVoucher(int TemplateID, int OrgID);
        Dictionary<string, object> CancelVoucher(List<int> lsVoucher);
    }

    /// <summary>A bill line under an entry.</summary>
    public class VoucherHelpItem
    {
        public string Abstract { get; set; }
        public string BillNo { get; set; }
        public decimal Amount { get; set; }
        public DateTime Date { get; set; }
        public List<VoucherItem> VoucherItems { get; set; } = new List<VoucherItem>();
    }

    /// <summary>An assistant item (customer, department, ...) of an entry or bill line.</summary>
    public class VoucherItem
    {
        public string ClassName { get; set; }
        public string ItemNumber { get; set; }
        public string ItemName { get; set; }
    }
}

namespace Jallevex.Common.Enum
{
    /// <summary>
    /// The business types of a voucher template (VoucherBizTypeID), in the order the plug-in's
    /// handler table lists them; warehouse moves are 14, as the move builder's check has it.
    /// </summary>
    public enum VoucherBizType
    {
        Fee_Cancel = 1, Travel_Cancel, Extraction, Fee_Apply, Borrow, PurchaseIn, WareHouseCollar, ProductIn, SaleOut,
        OtherInMaterial, OtherOutMaterial, Loss, CostAdjust, Move, ConCost, PurchaseAP, ConCheck, ContractAP, ConCheck_Sale,
        ConCheckAP, BeHalfPay, PurchaseSettle, ReceiveBill, Curr, PaymentBill, PrePayBill, PreReBill, RefundPrePayBill,
        RefundPreReBill, RefundMulPreReBill, RecToll_Cancel, APContractCycle, ARContractCycle, Saturate, Toll, ReceiveToll,
        Toll_Cancel, ReceiveVoucher, PreRefundBill, ReceiveVoucherBill, Toll_Adjust, PreInvoice, PaymentBill_Cancel
    }
}

namespace Jallevex.Common
{
    /// <summary>Export types of a voucher template (VoucherExportTypeID) that the plug-in names.</summary>
    public enum VoucherExportType
    {
        PortRecive = 2279620
    }

    /// <summary>The same export types, by the system they export to.</summary>
    public enum VoucherExportTypeEnum
    {
        NC = 2279637
    }

    /// <summary>
    /// Entity IDs of the platform's related base data: the IDs the plug-in's other voucher
    /// handlers write as literals for the same tables (jzRelatedOrg 988, jzProjectCostType 2270614,
    /// jzDepartment 996, jzEmployee 223, jzSettleType 422, jzInvoiceType 2270090).
    /// </summary>
    public static class EntityRelationship
    {
        public enum EntityTypes
        {
            Organization = 392,
            RelatedOrg = 988,
            ProjectCostType = 2270614,
            Department = 996,
            Employee = 223,
            SettleType = 422,
            InvoiceType = 2270090
        }
    }
}

namespace Jallevex.BusinessObject
{
    /// <summary>The same base-data entity IDs as EntityRelationship.EntityTypes.</summary>
    public enum BusiEntity
    {
        Organization = 392,
        RelatedOrg = 988,
        Department = 996,
        Employee = 223,
        SettleType = 422
    }

    /// <summary>Entity IDs by table; those the plug-in also writes as literals take its values (392, 228, 207, 240, 244, 409, 451, 238, 468 deposits, 965 their refunds, 601/602/604), and a template's item-rule details are the item details 2274480 that the builders read.</summary>
    public static class EntityDef
    {
        public const int jzOrganization = 392;
        public const int jzCustomer = 228;
        public const int jzCommunity = 207;
        public const int jzBuild = 240;
        public const int jzHouse = 244;
        public const int jzBillingGeneralToll = 601;
        public const int jzBillingMeterToll = 602;
        public const int jzBillingTempToll = 604;
        public const int jzTollItem = 409;
        public const int jzForegiftItem = 451;
        public const int jzUnChargedGeneralToll = 2279625;
        public const int jzUnChargedMeterToll = 2279626;
        public const int jzUnChargedTempToll = 2279627;
        public const int jzBailRec = 468;
        public const int jzBailTransfer = 965;
        public const int jzOwnerProperty = 238;
        public const int jzVoucherTemplateJzVoucherRuleBodyMap = 2279631;
        public const int jzVoucherTemplateConditionItemJzVoucherItemMap = 2274480;
    }
}

namespace Jallevex.MetaData
{
    /// <summary>Entity IDs of bills the voucher builders filter on: those their queries give as EntityID (2271133, 965).</summary>
    public static class BillEntityEnum
    {
        public const int TollAmountAdjust = 2271133;
        public const int ForgiftRefundBill = 965;
    }

    /// <summary>Entity IDs of the voucher setup entities; a template's organisation codes are the entity 2274564 the builders read.</summary>
    public static class DataEntityEnum
    {
        public const int VoucherTemplate = 2274488;
        public const int VoucherCompanyCode = 2274564;
    }
}
