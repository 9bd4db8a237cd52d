/*
 * Plain data classes, holding no logic, for a general-ledger voucher in two shapes. Model is a
 * voucher to be sent: header fields plus an FEntity array of lines, with each linked record
 * reduced to an object holding one FNumber code. VoucherQuryStr wraps a query reply: its Result
 * carries a ResponseStatus flag and a Result1 voucher with expanded linked records and a
 * GL_VOUCHERENTRY array. Every member is an auto-property, so anything not set stays at its type
 * default: null for strings, arrays and classes, 0 for numbers, false for bools and
 * default(DateTime). Only Fsourcebillkey, FACCOUNTID and FCURRENCYID appear in both shapes, so
 * turning a reply into a Model means copying field by field.
 */
using System;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Voucher to be sent. FYEAR and FPERIOD are plain ints set apart from FDate, so nothing here
    /// keeps them consistent with the date. FBUSDATE is a string while FDate is a DateTime, so the
    /// business date carries whatever text format the caller writes.
    /// </summary>
    public class Model
    {
        public int FVOUCHERID { get; set; }

        /// <summary>
        /// Linked records in this shape (account book, voucher group, source bill) are objects
        /// holding only an FNumber code. Leaving such a property null gives no object at all, which
        /// differs from an object whose FNumber is null.
        /// </summary>
        public Faccountbookid FAccountBookID { get; set; }

        public DateTime FDate { get; set; }

        public string FBUSDATE { get; set; }

        public int FYEAR { get; set; }

        public int FPERIOD { get; set; }

        public FVOUCHERGROUPID FVOUCHERGROUPID { get; set; }

        public string FVOUCHERGROUPNO { get; set; }

        public int FATTACHMENTS { get; set; }

        /// <summary>
        /// A string here, while the reply's ISADJUSTVOUCHER is a bool, so copying between the two
        /// needs a conversion.
        /// </summary>
        public string FISADJUSTVOUCHER { get; set; }

        public Fsourcebillkey FSourceBillKey { get; set; }

        public string FIMPORTVERSION { get; set; }

        public string FDocumentStatus { get; set; }

        /// <summary>
        /// Null until assigned. Each element is one voucher line.
        /// </summary>
        public Fentity[] FEntity { get; set; }
    }

    public class Faccountbookid
    {
        public string FNumber { get; set; }
    }

    /// <summary>
    /// Differs from VOUCHERGROUPID only by the leading F. This one holds just FNumber for sending;
    /// VOUCHERGROUPID is the expanded Accounttable-shaped record that appears in replies.
    /// </summary>
    public class FVOUCHERGROUPID
    {
        public string FNumber { get; set; }
    }

    public class Fsourcebillkey
    {
        public string FNumber { get; set; }
    }

    /// <summary>
    /// One voucher line to be sent. FDEBIT, FCREDIT, FAMOUNTFOR and FEXCHANGERATE are decimal, but
    /// FPrice and FQty are int, so a fractional price or quantity such as 2.5 can't be held here,
    /// although the reply's Price and Qty are float.
    /// </summary>
    public class Fentity
    {
        public int FEntryID { get; set; }

        public string FEXPLANATION { get; set; }

        public FACCOUNTID FACCOUNTID { get; set; }

        public Fdetailid FDetailID { get; set; }

        public FCURRENCYID FCURRENCYID { get; set; }

        public FEXCHANGERATETYPE FEXCHANGERATETYPE { get; set; }

        public decimal FEXCHANGERATE { get; set; }

        public Funitid FUnitId { get; set; }

        public int FPrice { get; set; }

        public int FQty { get; set; }

        public decimal FAMOUNTFOR { get; set; }

        public decimal FDEBIT { get; set; }

        public decimal FCREDIT { get; set; }

        public Fsettletypeid FSettleTypeID { get; set; }

        public string FSETTLENO { get; set; }

        public string FBUSNO { get; set; }

        /// <summary>
        /// Stays 0 when the caller does not set it, since it is a non-nullable int.
        /// </summary>
        public int FEXPORTENTRYID { get; set; }
    }

    public class FACCOUNTID
    {
        public string FNumber { get; set; }
    }

    /// <summary>
    /// Groups fourteen sub-records, FLEX4 through FLEX16 plus F100002, each its own single-FNumber
    /// class. The classes share no base type, so code that walks them must name each property in
    /// turn.
    /// </summary>
    public class Fdetailid
    {
        public FDETAILID__FFLEX10 FDETAILID__FFLEX10 { get; set; }

        public FDETAILID__FFLEX9 FDETAILID__FFLEX9 { get; set; }

        public FDETAILID__FFLEX4 FDETAILID__FFLEX4 { get; set; }

        public FDETAILID__FFLEX11 FDETAILID__FFLEX11 { get; set; }

        public FDETAILID__FFLEX5 FDETAILID__FFLEX5 { get; set; }

        public FDETAILID__FFLEX12 FDETAILID__FFLEX12 { get; set; }

        public FDETAILID__FFLEX6 FDETAILID__FFLEX6 { get; set; }

        public FDETAILID__FFLEX13 FDETAILID__FFLEX13 { get; set; }

        public FDETAILID__FFLEX7 FDETAILID__FFLEX7 { get; set; }

        public FDETAILID__FFLEX14 FDETAILID__FFLEX14 { get; set; }

        public FDETAILID__FFLEX8 FDETAILID__FFLEX8 { get; set; }

        public FDETAILID__FFLEX15 FDETAILID__FFLEX15 { get; set; }

        public FDETAILID__FFLEX16 FDETAILID__FFLEX16 { get; set; }

        public FDETAILID__FF100002 FDETAILID__FF100002 { get; set; }
    }

    public class FDETAILID__FFLEX10
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX9
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX4
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX11
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX5
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX12
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX6
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX13
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX7
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX14
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX8
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX15
    {
        public string FNumber { get; set; }
    }

    public class FDETAILID__FFLEX16
    {
        public string FNumber { get; set; }
    }

    /// <summary>
    /// Same single-FNumber shape as the FLEX classes above it, kept as a separate type.
    /// </summary>
    public class FDETAILID__FF100002
    {
        public string FNumber { get; set; }
    }

    public class FCURRENCYID
    {
        public string FNumber { get; set; }
    }

    public class FEXCHANGERATETYPE
    {
        public string FNumber { get; set; }
    }

    /// <summary>
    /// Spelled FNUMBER, unlike the FNumber of every other reference class in this shape, so code
    /// reading the unit code must use this exact name.
    /// </summary>
    public class Funitid
    {
        public string FNUMBER { get; set; }
    }

    public class Fsettletypeid
    {
        public string FNumber { get; set; }
    }

    /// <summary>
    /// Root of a query reply. Result.ResponseStatus.IsSuccess is the flag to test, and
    /// Result.result is the voucher. Either level is null when absent, so check each one before
    /// reading further down.
    /// </summary>
    public class VoucherQuryStr
    {
        public Result Result { get; set; }
    }

    public class Result
    {
        public Responsestatus ResponseStatus { get; set; }

        /// <summary>
        /// Lower-case property of type Result1 inside the class Result, so the voucher is reached
        /// as reply.Result.result.
        /// </summary>
        public Result1 result { get; set; }
    }

    public class Responsestatus
    {
        /// <summary>
        /// Defaults to false, so a reply without a status reads as failure.
        /// </summary>
        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// Saved voucher as returned. Most linked records come as a pair: an int key ending in _Id and
    /// a member holding the expanded record. An unset _Id stays 0. Several of those members are
    /// typed object, so their content has no fixed shape here and must be inspected at run time.
    /// </summary>
    public class Result1
    {
        public int Id { get; set; }

        public string BillNo { get; set; }

        public int AccountBookID_Id { get; set; }

        public Accountbookid AccountBookID { get; set; }

        public DateTime Date { get; set; }

        public bool ISFOREIGNCUR { get; set; }

        public int VOUCHERGROUPID_Id { get; set; }

        public VOUCHERGROUPID VOUCHERGROUPID { get; set; }

        public int ATTACHMENTS { get; set; }

        public int YEAR { get; set; }

        public int PERIOD { get; set; }

        /// <summary>
        /// The totals are float, unlike the decimal amounts in Fentity. A float keeps about seven
        /// significant digits, so 12345.67 is close but 1234567.89 comes back as 1234567.875.
        /// </summary>
        public float DEBITTOTAL { get; set; }

        public float FCREDITTOTAL { get; set; }

        public string Invalid { get; set; }

        public int CHECKERID_Id { get; set; }

        public object CHECKERID { get; set; }

        public int POSTERID_Id { get; set; }

        public object POSTERID { get; set; }

        public int CASHIERID_Id { get; set; }

        public object CASHIERID { get; set; }

        public object AuditDate { get; set; }

        public string DocumentStatus { get; set; }

        public int FCreatorId_Id { get; set; }

        public Fcreatorid FCreatorId { get; set; }

        public DateTime FCreateDate { get; set; }

        public string FOperateType { get; set; }

        public bool ISADJUSTVOUCHER { get; set; }

        public bool CashierRecheck { get; set; }

        public bool CancleRecheck { get; set; }

        /// <summary>
        /// This key, like FSourceBillKey_Id below, is a string, while the other _Id keys of the
        /// voucher are ints.
        /// </summary>
        public string FSystemID_Id { get; set; }

        public Fsystemid FSystemID { get; set; }

        public string FSourceBillKey_Id { get; set; }

        /// <summary>
        /// The same Fsourcebillkey class used by Model, so only an FNumber is kept from whatever
        /// the reply holds here.
        /// </summary>
        public Fsourcebillkey FSourceBillKey { get; set; }

        public int FBASECURRENCYID_Id { get; set; }

        public FBASECURRENCYID FBASECURRENCYID { get; set; }

        public int ACCBOOKORGID_Id { get; set; }

        public ACCBOOKORGID ACCBOOKORGID { get; set; }

        public bool ISCASHFLOW { get; set; }

        public int IsSplit { get; set; }

        public string VOUCHERGROUPNO { get; set; }

        public bool IsQty { get; set; }

        public int FModifierId_Id { get; set; }

        public Fmodifierid FModifierId { get; set; }

        public DateTime FModifyDate { get; set; }

        public object FAmountDisplay { get; set; }

        public int F_GL_PrintTimes { get; set; }

        public string ADJPRD { get; set; }

        public string IMPORTVERSION { get; set; }

        public string DepositIn { get; set; }

        public string DepositOut { get; set; }

        /// <summary>
        /// A DateTime here, while Model's FBUSDATE is a string, so copying needs formatting.
        /// </summary>
        public DateTime BUSDATE { get; set; }

        public object FPostDate { get; set; }

        public bool FISREDWRITEOFF { get; set; }

        /// <summary>
        /// Null when the reply has no lines. Each element is one saved line.
        /// </summary>
        public GL_VOUCHERENTRY[] GL_VOUCHERENTRY { get; set; }
    }

    /// <summary>
    /// Expanded account book. Its Name is Name6[] and its MultiLanguageText is
    /// Multilanguagetext6[], while Accounttable uses Name1 and Multilanguagetext1. Its CURRENTYEAR
    /// and CURRENTPERIOD are separate from the voucher's own YEAR and PERIOD.
    /// </summary>
    public class Accountbookid
    {
        public int Id { get; set; }

        public int msterID { get; set; }

        public string ForbidStatus { get; set; }

        public Multilanguagetext6[] MultiLanguageText { get; set; }

        public Name6[] Name { get; set; }

        public string Number { get; set; }

        public int Currency_Id { get; set; }

        public Currency Currency { get; set; }

        public int AccountTable_Id { get; set; }

        public Accounttable AccountTable { get; set; }

        public int DefualtRateType_Id { get; set; }

        public Defualtratetype DefualtRateType { get; set; }

        public string BookType { get; set; }

        public int AcctSystemID_Id { get; set; }

        public Acctsystemid AcctSystemID { get; set; }

        public int DefaultvoucherType_Id { get; set; }

        public Defaultvouchertype DefaultvoucherType { get; set; }

        public int CURRENTPERIOD { get; set; }

        public int CURRENTYEAR { get; set; }

        public int AccountOrgID_Id { get; set; }

        public Accountorgid AccountOrgID { get; set; }
    }

    /// <summary>
    /// Key/value pairs repeated in identical shape as Name, Name1 to Name18, NAME16 and Fullname.
    /// Being unrelated types, an array of one can't be assigned to a property typed with another.
    /// </summary>
    public class Name
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Accounttable
    {
        public int Id { get; set; }

        public int msterID { get; set; }

        public string Number { get; set; }

        public Multilanguagetext1[] MultiLanguageText { get; set; }

        public Name1[] Name { get; set; }
    }

    public class Name1
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name2
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name3
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name4
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name5
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name6
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name7
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name8
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name9
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name10
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name11
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name12
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// One saved line. Amounts, Qty and Price are float, with the precision limit noted on the
    /// voucher totals. FACCOUNTID and FCURRENCYID are the same classes Fentity uses, so only their
    /// FNumber is kept from a reply.
    /// </summary>
    public class GL_VOUCHERENTRY
    {
        public int Id { get; set; }

        public int Seq { get; set; }

        public string FEXPLANATION { get; set; }

        public int FACCOUNTID_Id { get; set; }

        public FACCOUNTID FACCOUNTID { get; set; }

        public int DetailID_Id { get; set; }

        public Detailid DetailID { get; set; }

        public int FCURRENCYID_Id { get; set; }

        public FCURRENCYID FCURRENCYID { get; set; }

        public int EXCHANGERATETYPE_Id { get; set; }

        public EXCHANGERATETYPE EXCHANGERATETYPE { get; set; }

        public float EXCHANGERATE { get; set; }

        public float AMOUNTFOR { get; set; }

        public float DEBIT { get; set; }

        public float FCREDIT { get; set; }

        /// <summary>
        /// Held as a string, with no check here on which values it may take.
        /// </summary>
        public string DC { get; set; }

        public int SettleTypeID_Id { get; set; }

        /// <summary>
        /// Typed object, like UnitId below, so its shape is only known at run time, and the paired
        /// _Id stays 0 when absent.
        /// </summary>
        public object SettleTypeID { get; set; }

        public float FAmount { get; set; }

        public string FSETTLENO { get; set; }

        public bool FCASHFLOWITEM { get; set; }

        public bool FISMULTICOLLECT { get; set; }

        public float Qty { get; set; }

        public float Price { get; set; }

        public int UnitId_Id { get; set; }

        public object UnitId { get; set; }

        public float AcctUnitQty { get; set; }

        public float BaseUnitQty { get; set; }

        public int OldEntryId { get; set; }

        public int EXPORTENTRYID { get; set; }

        public string BUSNO { get; set; }

        public object DETAILIDCOMBINATION { get; set; }

        public int FBaseExplanation_Id { get; set; }

        public object FBaseExplanation { get; set; }
    }

    public class Name13
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name14
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Fullname
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Expanded dimension record of a reply line. It pairs an int FlexN_Id with the record for
    /// FLEX4 to FLEX16 and F100002. Only FLEX14 and FLEX15 are typed, as Accounttable subclasses;
    /// the rest are object. Spelling changes from Flex11 to FLEX12, so names must be matched
    /// exactly.
    /// </summary>
    public class Detailid
    {
        public int Id { get; set; }

        public string OPCODE { get; set; }

        public int Flex4_Id { get; set; }

        public object Flex4 { get; set; }

        public int Flex5_Id { get; set; }

        public object Flex5 { get; set; }

        public int Flex6_Id { get; set; }

        public object Flex6 { get; set; }

        public int Flex7_Id { get; set; }

        public object Flex7 { get; set; }

        public int Flex8_Id { get; set; }

        public object Flex8 { get; set; }

        public int Flex9_Id { get; set; }

        public object Flex9 { get; set; }

        public int Flex10_Id { get; set; }

        public object Flex10 { get; set; }

        public int Flex11_Id { get; set; }

        public object Flex11 { get; set; }

        public int FLEX12_Id { get; set; }

        public object FLEX12 { get; set; }

        public int FLEX13_Id { get; set; }

        public object FLEX13 { get; set; }

        public int FLEX14_Id { get; set; }

        public FLEX14 FLEX14 { get; set; }

        public int FLEX15_Id { get; set; }

        public FLEX15 FLEX15 { get; set; }

        public int FLEX16_Id { get; set; }

        public object FLEX16 { get; set; }

        public int F100002_Id { get; set; }

        public object F100002 { get; set; }
    }

    public class Name15
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Per-locale text row holding PkId, LocaleId and NAME. Multilanguagetext1 and
    /// Multilanguagetext6 derive from it without adding members.
    /// </summary>
    public class Multilanguagetext16
    {
        public int PkId { get; set; }

        public int LocaleId { get; set; }

        public string NAME { get; set; }
    }

    public class NAME16
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name17
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    public class Name18
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Per-locale text rows of the account book and the account table: the same shape as
    /// Multilanguagetext16.
    /// </summary>
    public class Multilanguagetext1 : Multilanguagetext16
    {
    }

    public class Multilanguagetext6 : Multilanguagetext16
    {
    }

    /// <summary>
    /// Expanded records of a saved voucher (the member beside each "_Id" key): a base-data record
    /// of the same shape as Accounttable (Id, msterID, Number, MultiLanguageText, Name).
    /// </summary>
    public class VOUCHERGROUPID : Accounttable
    {
    }

    /// <summary>
    /// The creator, system, base currency, org and modifier records reuse Accounttable's five
    /// members. As subclasses, each can be passed wherever an Accounttable is expected.
    /// </summary>
    public class Fcreatorid : Accounttable
    {
    }

    public class Fsystemid : Accounttable
    {
    }

    public class FBASECURRENCYID : Accounttable
    {
    }

    public class ACCBOOKORGID : Accounttable
    {
    }

    public class Fmodifierid : Accounttable
    {
    }

    /// <summary>
    /// Sub-records of the expanded account book, with the same Accounttable shape as the
    /// voucher-level records above.
    /// </summary>
    public class Currency : Accounttable
    {
    }

    public class Defualtratetype : Accounttable
    {
    }

    public class Acctsystemid : Accounttable
    {
    }

    public class Defaultvouchertype : Accounttable
    {
    }

    public class Accountorgid : Accounttable
    {
    }

    /// <summary>
    /// Reply-side counterpart of FEXCHANGERATETYPE. It carries Number through Accounttable instead
    /// of FNumber, so copying it into a Model means reading Number.
    /// </summary>
    public class EXCHANGERATETYPE : Accounttable
    {
    }

    /// <summary>
    /// FLEX14 and FLEX15 are the only Detailid dimensions with a typed record; the other dimensions
    /// stay object.
    /// </summary>
    public class FLEX14 : Accounttable
    {
    }

    public class FLEX15 : Accounttable
    {
    }
}
