/*
 * Plain classes that shape one posting document: ZXVoucherData holds a BUSINESS, which holds one
 * HEAD and a list of LINE items. Every member is an auto-property with no logic or defaults, so
 * strings and references stay null until assigned. Values are carried as text, except four HEAD
 * members typed object.
 */
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.VoucherData
{
   /// <summary>
   /// Root object. Its BUSINESS property has the same name as its type, which C# resolves from
   /// context.
   /// </summary>
   public class ZXVoucherData
    {
       public BUSINESS BUSINESS { get; set; }
    }
   /// <summary>
   /// Pairs the single header with its lines. LINE is not created here, so code that adds lines
   /// must assign a list first.
   /// </summary>
   public class BUSINESS
   {
       public HEAD HEAD { get; set; }
       public List<LINE> LINE { get; set; }
   }

   /// <summary>
   /// Header fields are nearly all strings, so the caller must format any years, periods or dates
   /// into text beforehand.
   /// </summary>
   public class HEAD {
       public string SRC_SYSTEM { get; set; }
       public string DEST_SYSTEM { get; set; }
       public string ZSYSKEY { get; set; }
       public string COMPANY_CODE { get; set; }
       public string RYEAR { get; set; }
       public string PERIOD_DATE { get; set; }
       public string DOCUMENT_DATE { get; set; }
       public string POSTING_DATE { get; set; }
       public string DOCUMENT_TYPE { get; set; }
       
       /// <summary>
       /// These four members are typed object, so they accept a number, a string or a nested value.
       /// Whatever is assigned is exposed unchanged.
       /// </summary>
       public object CURRENCY { get; set; }
       public object RATE { get; set; }
       public object XBLNR { get; set; }
       public object SUMMARY { get; set; }

       public string REFERENCE { get; set; }
       public string CREATER { get; set; }
       public string PI_ID { get; set; }
   
   }

   /// <summary>
   /// One document line. ZSYSKEY and RYEAR also exist on HEAD and are set separately on each;
   /// nothing here copies them across.
   /// </summary>
   public class LINE {
       public string ZSYSKEY { get; set; }
       public string LINE_IDZ { get; set; }
       public string COMPANY { get; set; }
       public string RYEAR { get; set; }
       public string CR_DE { get; set; }
       public string VENDOR_ID { get; set; }
       public string ACCOUNT { get; set; }
       /// <summary>
       /// Amounts are strings, so whoever fills them decides rounding and number format.
       /// </summary>
       public string AMOUNT { get; set; }
       public string AMOUNTLC { get; set; }
       public string SUMMARY { get; set; }
       public string PROFITCENTER { get; set; }
       public string TAX_CODE { get; set; }
       public string COSTCENTER { get; set; }
       public string NETDT { get; set; }
       public string BASEDATE { get; set; }
       public string PAYMENTTERMS_ID { get; set; }
       public string ZBD1T { get; set; }
       public string CASHFLOW_ID { get; set; }
       public string FINANCIAL_INSTITUTION_ID { get; set; }
       public string TAX_RATE_ID { get; set; }
       public string TAXES_TYPE_ID { get; set; }
       public string INCOMING_ID { get; set; }
       public string INTERNAL_ACCOUNT_ID { get; set; }
       public string APAR_TYPE_ID { get; set; }
       public string VAT_DETAILS_ID { get; set; }
       public string CONTRACT { get; set; }
       public string ACCEPTANCE_BILL { get; set; }
       public string CUSTOMER_ID { get; set; }
       public string ASSIGNMENT { get; set; }
       public string ORDER_ID { get; set; }
       public string PLANT { get; set; }
       public string MATNR { get; set; }
       public string TNUM2F { get; set; }
       public string NUMTYPE { get; set; }
       public string REF_KEY_1 { get; set; }
       public string REF_KEY_2 { get; set; }
       public string REF_KEY_3 { get; set; }
       public string DEFERRED_INCOME_TAX_ID { get; set; }
       public string ACCRUAL_METHOD_ID { get; set; }
       public string EXP_ID { get; set; }
       public string BOOTH_TYPE { get; set; }
       public string TRANSPORT_ID { get; set; }
       public string LICENSE_PLATE_NUMBER_ID { get; set; }
       public string PAYMENT_METHOD_ID { get; set; }
       public string CHANGE_TYPE_ID { get; set; }
       public string FUNC_AREA { get; set; }
       public string ORDERID { get; set; }
       public string VALUE_DATE { get; set; }
       public string ASSET_NO { get; set; }
       public string SUB_NUMBER { get; set; }
       /// <summary>
       /// ZZ20 through ZZ30 are eleven consecutive string members with no further typing or
       /// validation.
       /// </summary>
       public string ZZ20 { get; set; }
       public string ZZ21 { get; set; }
       public string ZZ22 { get; set; }
       public string ZZ23 { get; set; }
       public string ZZ24 { get; set; }
       public string ZZ25 { get; set; }
       public string ZZ26 { get; set; }
       public string ZZ27 { get; set; }
       public string ZZ28 { get; set; }
       public string ZZ29 { get; set; }
       public string ZZ30 { get; set; }
   }



}
