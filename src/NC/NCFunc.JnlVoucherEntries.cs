/*
 * Builds a voucher header from a journal entity and a settings hashtable, and collects debit and
 * credit lines into a dictionary for foregift, foregift-refund, other-receipt and other-pay
 * journals. Each Get...VoucherEntry method starts a new dictionary, or with isSummary true adds to
 * the caller's one so several journals can be merged. It then passes each child row, or the
 * journal itself, to a Detail method, which adds one debit and one credit line through the
 * Get...Entry helpers. GetVoucher fills the header from settings values, and uses GetVoucherID and
 * GetYearPeriod to pick the id and accounting period by entity type.
 */
using System;
using System.Collections.Generic;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Common;
using System.Collections;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.Runtime.BusiLogic;
using System.Reflection;
using System.Timers;
using Jallevex.ExtendPort.Data;

namespace Jallevex.ExtendPort.Data.NC
{
    public static partial class NCFunc
    {
        /// <summary>
        /// htset must hold AccountItemNumber, CorpCode, AccountNumber, Account, Receiver, Sender,
        /// Replace, and User or a per-user User key. A missing key makes the Hashtable indexer
        /// return null, so the ToString call throws NullReferenceException.
        /// </summary>
        private static NCVoucher GetVoucher(System.Collections.Hashtable htset, EntityObject eoJnl)
        {
            NCVoucher vc = new NCVoucher();
            vc.Pk_voucher = GetVoucherID(eoJnl);
            vc.Pk_vouchertype = "01";
            // Year and Period are left unset for entity types that GetYearPeriod does not list.
            GetYearPeriod(vc, eoJnl);
            vc.Pk_system = "GL";
            vc.Voucherkind = 0;
            vc.Pk_accountingbook = htset["AccountItemNumber"].ToString();
            vc.Reserve2 = "N";
            vc.Attachment = 0;
            // The prepared date is the run date, not the journal's date, in yyyy-MM-dd form.
            vc.Prepareddate = DateTime.Today.ToString("yyyy-MM-dd");
            // The per-user key wins over the shared one, e.g. user id 7 is looked up as "User7"
            // and only falls back to "User" when that key is absent.
            if (htset.ContainsKey(string.Format("User{0}", eoJnl.Context.UserID)))
            {
                vc.Pk_prepared = htset[string.Format("User{0}", eoJnl.Context.UserID)].ToString();
            }
            else 
            {
                vc.Pk_prepared = htset["User"].ToString(); 
            }
            vc.Pk_org = htset["CorpCode"].ToString();
            vc.Pk_group = htset["AccountNumber"].ToString();
            vc.Title.Account = htset["Account"].ToString();
            vc.Title.Groupcode = htset["AccountNumber"].ToString();
            vc.Title.Orgcode = htset["CorpCode"].ToString();
            vc.Title.Receiver = htset["Receiver"].ToString();
            vc.Title.Sender = htset["Sender"].ToString();
            vc.Title.Replace = htset["Replace"].ToString();
            vc.Title.Billtype = "vouchergl"; //凭证类型
            // The business unit code reuses the Account setting already copied into the title.
            vc.Title.Businessunitcode = vc.Title.Account;
            return vc;
        }    

        private static string GetVoucherID(EntityObject eoJnl)
        {
            // For these detail entity types the id joins the parent's string form and the row's
            // own key, so rows under one parent get distinct ids, e.g. parent "P" and key 12 give
            // "P_12".
            if (eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyTollDetail 
                || eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyPayDetail
                || eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyFfReverseDetail
                )
            {
                return eoJnl.ParentEntityObject.ToString() + "_" + eoJnl.PrimaryKeyValue.ToString();
            }
            else
            {
                return eoJnl.ToString();
            }           
        }
        private static void GetYearPeriod(NCVoucher vc, EntityObject eoJnl)
        {
            if (eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyPay
                || eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyReceipt
                || eoJnl.EntityMap.EntityID == (int)EnumEntity.TollItemModify
                )
            {
                // Period is the month number without a leading zero, e.g. a March date gives "3".
                // A null Date converts to DateTime.MinValue, giving year "1" and period "1".
                vc.Year = Convert.ToDateTime(eoJnl.GetProperty("Date")).Year.ToString();
                vc.Period = Convert.ToDateTime(eoJnl.GetProperty("Date")).Month.ToString();
            }
            else if (eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyTollDetail
                || eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyPayDetail 
                || eoJnl.EntityMap.EntityID == (int)EnumEntity.TenancyFfReverseDetail
                )
            {
                // Detail entity types take year and period from IncomeDate instead of Date.
                vc.Year = Convert.ToDateTime(eoJnl.GetProperty("IncomeDate")).Year.ToString();
                vc.Period = Convert.ToDateTime(eoJnl.GetProperty("IncomeDate")).Month.ToString();
            }
        }
        private static Dictionary<string, NCVoucherEntry> GetForegiftRfdVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,System.Collections.Hashtable htset,bool isSummary)
        {
            // Without summary mode the passed dictionary is dropped, so the result holds only this
            // journal's lines.
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            // One debit and one credit line are added for each RefundWay child. With no children
            // the dictionary comes back unchanged.
            foreach (EntityObject eo in eoJnl.GetChildEntityObjects((int)EnumEntity.RefundWay))
            {
                dvs = GetForegiftRfdVoucherEntryDetail(dvs, eoJnl, htset, eo);
            }
            return dvs;
        }
        private static Dictionary<string, NCVoucherEntry> GetForegiftRfdVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, System.Collections.Hashtable htset, EntityObject eoChild)
        {
            // The item id is read through the related ForgiftDetailID row rather than from the
            // child itself. The unboxing cast throws if the property is null or not an int.
            dvs = GetForegiftRfdEntry(dvs, eoJnl, eoChild, htset, NCEntryType.Debit, "F_RefundNCNumber", (int)eoChild.GetRelatedObject("ForgiftDetailID").GetProperty("ForegiftItemID"), "F_RfDebitItemID");
            dvs = GetForegiftRfdEntry(dvs, eoJnl, eoChild, htset, NCEntryType.Credit, "F_RefundAccSubject", (int)eoChild.GetRelatedObject("ForgiftDetailID").GetProperty("ForegiftItemID"), "F_RfCreditItemID");
            return dvs;
       }
        private static Dictionary<string, NCVoucherEntry> GetForegiftVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, System.Collections.Hashtable htset, bool isSummary)
        {
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            // One debit and one credit line are added for each ForgiftSettingDetail child.
            foreach (EntityObject eo in eoJnl.GetChildEntityObjects((int)EnumEntity.ForgiftSettingDetail))
            {
                dvs = GetForegiftVoucherEntryDetail(dvs, eoJnl, htset, eo);
            }
            return dvs;
        }
        private static Dictionary<string, NCVoucherEntry> GetOtherJnlVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, System.Collections.Hashtable htset, bool isSummary)
        {
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            // Other-receipt journals have no child loop, so the journal itself supplies both
            // lines.
            dvs = GetOtherVoucherEntryDetail(dvs, eoJnl, htset);
            return dvs;
        }
        private static Dictionary<string, NCVoucherEntry> GetOtherVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, System.Collections.Hashtable htset)
        {
            // Both lines use the same TollItemID. The setting key names choose which account and
            // item setting each side uses.
            dvs = GetOtherJnlEntry(dvs, eoJnl, htset, NCEntryType.Debit, "O_RecDebit", (int)eoJnl.GetProperty("TollItemID"), "O_RecDebitItemID");
            dvs = GetOtherJnlEntry(dvs, eoJnl, htset, NCEntryType.Credit, "O_RecCredit", (int)eoJnl.GetProperty("TollItemID"), "O_RecCreditItemID");
            return dvs;
        }
        private static Dictionary<string, NCVoucherEntry> GetOtherPayVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, System.Collections.Hashtable htset, bool isSummary)
        {
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            dvs = GetOtherPayVoucherEntryDetail(dvs, eoJnl, htset);
            return dvs;
        }
        private static Dictionary<string, NCVoucherEntry> GetOtherPayVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, System.Collections.Hashtable htset)
        {
            // As for receipts, both sides share PayItemID and differ only in their setting key
            // names.
            dvs = GetOtherPayEntry(dvs, eoJnl, htset, NCEntryType.Debit, "O_PayDebit", (int)eoJnl.GetProperty("PayItemID"), "O_PayDebitItemID");
            dvs = GetOtherPayEntry(dvs, eoJnl, htset, NCEntryType.Credit, "O_PayCredit", (int)eoJnl.GetProperty("PayItemID"), "O_PayCreditItemID");
            return dvs;
        }

        private static Dictionary<string, NCVoucherEntry> GetForegiftVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, System.Collections.Hashtable htset, EntityObject eoChild)
        {
            // Unlike the refund path, ForegiftItemID is read directly from the
            // ForgiftSettingDetail child.
            dvs = GetForegiftEntry(dvs, eoJnl, eoChild, htset, NCEntryType.Debit, "F_NCNumber", (int)eoChild.GetProperty("ForegiftItemID"), "F_RecDebitItemID");
            dvs = GetForegiftEntry(dvs, eoJnl, eoChild, htset, NCEntryType.Credit, "F_AccSubject", (int)eoChild.GetProperty("ForegiftItemID"), "F_RecCreditItemID");
            return dvs;
        }
    }
}
