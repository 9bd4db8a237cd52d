/*
 * Builds voucher entries for several kinds of journals: other-charge journals, deposit receipts,
 * deposit refunds, refund journals, prepayments and prepayment refunds. All of them are collected
 * in a dictionary whose key joins entry type, explanation, account, auxiliary items, currency
 * number, settle type and settle account, so records that agree on all of these merge into one
 * entry and their amounts add up. The top-level methods walk child records and call a detail
 * method per record. The detail method calls the per-side builders, which read settings from htset
 * by composed keys, resolve auxiliary items through GetItems or GetJnlItems, and create entries
 * with GetNewVoucherEntry only when the key is new. The dictionary is mutated in place and
 * returned, and callers must keep using the returned reference, because it is replaced by a fresh
 * one when isSummary is false.
 */
using System;
using System.Collections.Generic;
using Jallevex.RemoteObject;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.Framework;
using System.Collections;
using Newtonsoft.Json.Linq;
using System.Web;

namespace Jallevex.ExtendPort.Data.NC
{
    public static partial class NCFunc
    {
        /// <summary>
        /// Adds one side of an other-charge journal to dvs, using the journal itself as the amount
        /// source, so the whole journal's Amount goes to a single entry. Settings are looked up as
        /// ItemKey or ActKey followed by TollItemID; for example ItemKey "X" and TollItemID 5 give
        /// "X5". No detail or customer object is passed to the item lookup.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetOtherJnlEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            Hashtable htset, NCEntryType EntryType, string ActKey, int TollItemID, string ItemKey)
        {
            string Exp = "";
            string Account = "";
            string items = "";
            List<NCVoucherItem> list = new List<NCVoucherItem>();
            // When no item setting exists, items stays "" and list stays empty, so the entry
            // carries no auxiliary items and its key has an empty items segment.
            if (htset.ContainsKey(string.Format("{0}{1}", ItemKey, TollItemID)))
            {
                var m = GetJnlItems(htset, eoJnl, null, Convert.ToInt32(htset[string.Format("{0}{1}", ItemKey, TollItemID)]),
                    eoJnl.GetRelatedObject("HouseID"), null);
                items = m.Key.ToString();
                list = m.Value as List<NCVoucherItem>;
            }
            // The explanation setting is keyed by entry type number and the journal's entity ID.
            // This lets debit and credit lines of the same journal kind carry different
            // explanation templates.
            if (htset.ContainsKey(string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)))
            {
                Exp = GetColValue(eoJnl, htset[string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)].ToString(),
                    null, eoJnl.EntityMap.EntityID, null, null);
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ActKey, TollItemID)))
            {
                Account = htset[string.Format("{0}{1}", ActKey, TollItemID)].ToString();
            }
            NCVoucherEntry ve = null;
            // Example key: explanation "Rent", account "1122", items "Dept_01_", currency "RMB",
            // settle type 2 and settle account 9 give "t_Rent_1122_Dept_01__RMB_2_9", where t is
            // the entry type's integer. The doubled underscore comes from the trailing "_" that
            // the item builders append.
            string vekey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, Exp, Account, items,
                        eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number"), eoJnl.GetProperty("SettleTypeID"),
                        eoJnl.GetProperty("SettleAccountID"));
            // Reusing an existing entry is what merges journals in summary mode: amounts below are
            // added to the shared entry rather than replacing it.
            if (dvs.ContainsKey(vekey))
            {
                ve = dvs[vekey];
            }
            else
            {
                // A journal without a related settle account gets an empty bank account.
                // ExchangeRate is unboxed directly, so it must be stored as decimal or the cast
                // throws.
                ve = GetNewVoucherEntry(Exp, Convert.ToDateTime(eoJnl.GetProperty("Date")), (decimal)eoJnl.GetProperty("ExchangeRate"),
                    eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), eoJnl.GetRelatedObject("SettleAccountID") != null ?
                    eoJnl.GetRelatedObject("SettleAccountID").GetProperty("BankAccount").ToString() : "", htset,
                    (int)eoJnl.GetProperty("SettleTypeID"), Account, list);
                dvs.Add(vekey, ve);
            }
            // Only Debit and Credit change amounts here; any other entry type still creates and
            // stores an entry with zero amounts. DC is reassigned on every call, but since the key
            // includes the entry type, it stays consistent for a given entry.
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    ve.DC = 0;
                    ve.Debitamount += (decimal)eoJnl.GetProperty("Amount");
                    break;
                case NCEntryType.Credit:
                    ve.DC = 1;
                    ve.Creditamount += (decimal)eoJnl.GetProperty("Amount");;
                    break;
            }
            return dvs;
        }

        /// <summary>
        /// Adds one side of a deposit receipt. Amount and explanation come from the detail record
        /// eoDetail, while date, currency, rate and settle data come from the journal. Each detail
        /// adds its Amount to the entry matching its key.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetForegiftEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            EntityObject eoDetail, Hashtable htset, NCEntryType EntryType, string ActKey, int TollItemID, string ItemKey)
        {
            string Exp = "";
            string Account = "";
            string items = "";
            List<NCVoucherItem> list = new List<NCVoucherItem>();
            if (htset.ContainsKey(string.Format("{0}{1}", ItemKey, TollItemID)))
            {
                // Unlike the other-charge case, both the detail and the journal's customer are
                // passed, so auxiliary values resolved from customer data become available.
                var m = GetJnlItems(htset, eoJnl, eoDetail, Convert.ToInt32(htset[string.Format("{0}{1}", ItemKey, TollItemID)]),
                    eoJnl.GetRelatedObject("HouseID"), eoJnl.GetRelatedObject("CustomerID"));
                items = m.Key.ToString();
                list = m.Value as List<NCVoucherItem>;
            }
            if (htset.ContainsKey(string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)))
            {
                Exp = GetColValue(eoJnl, htset[string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)].ToString(),
                    eoDetail, eoJnl.EntityMap.EntityID, null, null);
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ActKey, TollItemID)))
            {
                Account = htset[string.Format("{0}{1}", ActKey, TollItemID)].ToString();
            }
            NCVoucherEntry ve = null;
            string vekey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, Exp, Account, items,
                        eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number"), eoJnl.GetProperty("ReceiveSettleTypeID"),
                        eoJnl.GetProperty("SettleAccountID"));
            if (dvs.ContainsKey(vekey))
            {
                ve = dvs[vekey];
            }
            else
            {
                // The voucher date is the journal's ReceivedDate, not Date.
                ve = GetNewVoucherEntry(Exp, Convert.ToDateTime(eoJnl.GetProperty("ReceivedDate")), (decimal)eoJnl.GetProperty("ExchangeRate"),
                    eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), eoJnl.GetRelatedObject("SettleAccountID") != null ?
                    eoJnl.GetRelatedObject("SettleAccountID").GetProperty("BankAccount").ToString() : "", htset,
                    (int)eoJnl.GetProperty("ReceiveSettleTypeID"), Account, list);
                dvs.Add(vekey, ve);
            }
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    ve.DC = 0;
                    ve.Debitamount += (decimal)eoDetail.GetProperty("Amount");
                    break;
                case NCEntryType.Credit:
                    ve.DC = 1;
                    ve.Creditamount += (decimal)eoDetail.GetProperty("Amount"); ;
                    break;
            }
            return dvs;
        }


        /// <summary>
        /// Adds one side of a deposit refund. Here eoJnl is a child record, so house, customer,
        /// currency and exchange rate are read from its ParentEntityObject. Date, settle type and
        /// settle account come from eoJnl itself, and the amount is the detail's RefundAmount.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetForegiftRfdEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            EntityObject eoDetail, Hashtable htset, NCEntryType EntryType, string ActKey, int TollItemID, string ItemKey)
        {
            string Exp = "";
            string Account = "";
            string items = "";
            List<NCVoucherItem> list = new List<NCVoucherItem>();
            if (htset.ContainsKey(string.Format("{0}{1}", ItemKey, TollItemID)))
            {
                var m = GetJnlItems(htset, eoJnl, eoDetail, Convert.ToInt32(htset[string.Format("{0}{1}", ItemKey, TollItemID)]),
                    eoJnl.ParentEntityObject.GetRelatedObject("HouseID"), eoJnl.ParentEntityObject.GetRelatedObject("CustomerID"));
                items = m.Key.ToString();
                list = m.Value as List<NCVoucherItem>;
            }
            if (htset.ContainsKey(string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)))
            {
                Exp = GetColValue(eoJnl, htset[string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)].ToString(),
                    eoDetail, eoJnl.EntityMap.EntityID, null, null);
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ActKey, TollItemID)))
            {
                Account = htset[string.Format("{0}{1}", ActKey, TollItemID)].ToString();
            }
            NCVoucherEntry ve = null;
            // The currency segment comes from the parent, so refunds under parents with different
            // currencies never merge.
            string vekey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, Exp, Account, items,
                        eoJnl.ParentEntityObject.GetRelatedObject("CurrencyID").GetProperty("Number"), eoJnl.GetProperty("SettleTypeID"),
                        eoJnl.GetProperty("SettleAccountID"));
            if (dvs.ContainsKey(vekey))
            {
                ve = dvs[vekey];
            }
            else
            {
                ve = GetNewVoucherEntry(Exp, Convert.ToDateTime(eoJnl.GetProperty("RefundDate")), (decimal)eoJnl.ParentEntityObject.GetProperty("ExchangeRate"),
                    eoJnl.ParentEntityObject.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), eoJnl.GetRelatedObject("SettleAccountID") != null ?
                    eoJnl.GetRelatedObject("SettleAccountID").GetProperty("BankAccount").ToString() : "", htset,
                    (int)eoJnl.GetProperty("SettleTypeID"), Account, list);
                dvs.Add(vekey, ve);
            }
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    ve.DC = 0;
                    ve.Debitamount += (decimal)eoDetail.GetProperty("RefundAmount");
                    break;
                case NCEntryType.Credit:
                    ve.DC = 1;
                    ve.Creditamount += (decimal)eoDetail.GetProperty("RefundAmount"); ;
                    break;
            }
            return dvs;
        }


        /// <summary>
        /// Collects refund-journal entries from three child lists: general, meter and temporary
        /// charges. Each list's toll record is reached through a different related property. The
        /// child map IDs depend on whether the journal's entity ID is 424, so one method serves two
        /// journal maps.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetReFundJnlVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            Hashtable htset, bool isSummary, bool isTax, bool isLateFee)
        {
            // Without summary mode, the passed dictionary is discarded and this journal gets its
            // own dictionary.
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            foreach (EntityObject eojt in eoJnl.GetChildEntityObjects(eoJnl.EntityMap.EntityID == 424 ? 607 : 611))
            {
                EntityObject eoToll = eojt.GetRelatedObject("GeneralTollID");
                dvs = GetReFundJnlVoucherEntryDetail(dvs, eoJnl, htset, eojt, eoToll, isTax, isLateFee);
            }
            foreach (EntityObject eojt in eoJnl.GetChildEntityObjects(eoJnl.EntityMap.EntityID == 424 ? 608 : 612))
            {
                EntityObject eoToll = eojt.GetRelatedObject("MeterTollID");
                dvs = GetReFundJnlVoucherEntryDetail(dvs, eoJnl, htset, eojt, eoToll, isTax, isLateFee);
            }
            foreach (EntityObject eojt in eoJnl.GetChildEntityObjects(eoJnl.EntityMap.EntityID == 424 ? 610 : 614))
            {
                EntityObject eoToll = eojt.GetRelatedObject("TempTollID");
                dvs = GetReFundJnlVoucherEntryDetail(dvs, eoJnl, htset, eojt, eoToll, isTax, isLateFee);
            }
            return dvs;
        }

        /// <summary>
        /// Emits the debit and credit lines for one refund child, then optional tax and late-fee
        /// lines. Note the differing sources: the tax condition reads TaxAmount from the toll
        /// record, while the late-fee condition reads LateFee from the child.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetReFundJnlVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
    Hashtable htset, EntityObject eoChild, EntityObject eoToll, bool isTax, bool isLateFee)
        {
            dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Debit, "RefundSubject", (int)eoToll.GetProperty("TollItemID"),
              isLateFee, isTax, "CashRdDebitItemID");
            dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Credit, "RefundAccSubject", (int)eoToll.GetProperty("TollItemID"),
               isLateFee, isTax, "CashRdCreditItemID");
            // A tax line is added only when tax handling is on and the toll's TaxAmount is
            // non-zero.
            if (isTax && (decimal)eoToll.GetProperty("TaxAmount") != Decimal.Zero)
            {
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Tax, "TaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "TaxItemID");
            }
            // Late-fee debit and credit are emitted as a pair, so the two sides always appear
            // together.
            if (isLateFee && (decimal)eoChild.GetProperty("LateFee") != Decimal.Zero)
            {
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeDebit, "LateFeeSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeItemID");
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeCredit, "LateFeeAccSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeCreditItemID");
                // The late-fee tax line needs both flags and a non-zero toll TaxAmount, so it
                // cannot appear without the late-fee pair.
                if (isTax && (decimal)eoToll.GetProperty("TaxAmount") != Decimal.Zero)
                {
                    dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeTax, "LateFeeTaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeTaxItemID");
                }
            }
            return dvs;
        }


        /// <summary>
        /// Collects prepayment entries from the journal's child list 922, one detail call per
        /// child.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetPreJnlVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            Hashtable htset, bool isSummary, bool isTax, bool isLateFee)
        {
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            foreach (EntityObject eojt in eoJnl.GetChildEntityObjects(922))
            {
                dvs = GetPreJnlVoucherEntryDetail(dvs, eoJnl, htset, eojt, isTax, isLateFee);
            }
            return dvs;
        }



        /// <summary>
        /// Walks child list 552 and, under each child, list 994, calling the detail method per
        /// grandchild. A child without grandchildren contributes no entries.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetPreRefundVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            Hashtable htset, bool isSummary, bool isTax, bool isLateFee)
        {
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            foreach (EntityObject eojt in eoJnl.GetChildEntityObjects(552))
            {
                foreach (EntityObject eordItem in eojt.GetChildEntityObjects(994))
                {
                    dvs = GetPreRefundVoucherEntryDetail(dvs, eoJnl, htset, eojt, eordItem, isTax, isLateFee);
                }
            }
            return dvs;
        }

        /// <summary>
        /// The toll item ID comes from the grandchild's related PrjJnlTollItemID record, not from
        /// the child.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetPreRefundVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
    Hashtable htset, EntityObject eoChild, EntityObject eordItem, bool isTax, bool isLateFee)
        {
            dvs = GetPreRefundEntry(dvs, eoJnl, eoChild, eordItem, htset, NCEntryType.Debit, "PreRefundSubject", (int)eordItem.GetRelatedObject("PrjJnlTollItemID").GetProperty("TollItemID"),
              isLateFee, isTax, "RefundDebitItemID");
            dvs = GetPreRefundEntry(dvs, eoJnl, eoChild, eordItem, htset, NCEntryType.Credit, "PreRefundAccSubject", (int)eordItem.GetRelatedObject("PrjJnlTollItemID").GetProperty("TollItemID"),
               isLateFee, isTax, "RefundCreditItemID");
            // Tax needs the caller's isTax, the journal's own isTax flag, and a non-zero TaxAmount
            // on the child. The tax amount actually added is read from the grandchild.
            if (isTax && (bool)eoJnl.GetProperty("isTax") && (decimal)eoChild.GetProperty("TaxAmount") != Decimal.Zero)
            {
                dvs = GetPreRefundEntry(dvs, eoJnl, eoChild, eordItem, htset, NCEntryType.Tax, "TaxAmountSubject", (int)eordItem.GetRelatedObject("PrjJnlTollItemID").GetProperty("TollItemID"), isLateFee, isTax, "TaxItemID");
            }
            return dvs;
        }



        /// <summary>
        /// Builds auxiliary items for the prepayment-refund path. It returns a DictionaryEntry
        /// whose Key joins each item as type_value_ and whose Value is the item list. For example,
        /// items Dept/D01 and Proj/P9 give "Dept_D01_Proj_P9_". An itemID not found in the list
        /// yields "" and an empty list.
        /// </summary>
        static DictionaryEntry GetItems(Hashtable htset, EntityObject eoJnl, EntityObject eoCjstomer, EntityObject eoHouse, int itemID)
        {
            DictionaryEntry de = new DictionaryEntry();
            de.Key = "";
            List<NCVoucherItem> list = new List<NCVoucherItem>();
            // htset must hold an EntityObjectList under "AccountItem"; otherwise the as-cast gives
            // null and FindFirst throws.
            EntityObject eoac = (htset["AccountItem"] as EntityObjectList).FindFirst("ID={0}", itemID);
            if (eoac != null)
            {
                foreach (EntityObject eo in eoac.GetChildEntityObjects(2274221))
                {
                    NCVoucherItem ncvs = new NCVoucherItem();
                    ncvs.Pk_Checktype = eo.GetProperty("ItemClassName").ToString();
                    // A positive ItemEntity means the value is resolved through GetItemNumber
                    // against the journal, house or customer. Otherwise ItemNumber is used
                    // literally as the value.
                    if ((int)eo.GetProperty("ItemEntity") > 0)
                    {
                        ncvs.Pk_Checkvalue = GetItemNumber((int)eo.GetProperty("ItemEntity"), eo.GetProperty("ItemNumber").ToString(), eoJnl,
                            eoHouse, eoCjstomer);
                    }
                    else
                    {
                        ncvs.Pk_Checkvalue = eo.GetProperty("ItemNumber").ToString();
                    }
                    // Items are joined in child order, so the same items in a different order form
                    // a different key and will not merge.
                    de.Key += ncvs.Pk_Checktype + "_" + ncvs.Pk_Checkvalue + "_";
                    list.Add(ncvs);
                }
            }
            de.Value = list;
            return de;
        }

        /// <summary>
        /// Creates a zero-amount entry that later calls accumulate into. The detail index is always
        /// 1 and the date is formatted as yyyy-MM-dd.
        /// </summary>
        private static NCVoucherEntry GetNewVoucherEntry(string Exp, DateTime Date, decimal exchangerate, string currency, string BankAccount,
            Hashtable htset, int SettleTypeID, string Account, List<NCVoucherItem> items)
        {
            NCVoucherEntry ve = new NCVoucherEntry();
            ve.Detailindex = 1;
            ve.Explanation = Exp;
            ve.Verifydate = Date.ToString("yyyy-MM-dd");
            ve.Price = 0.00M;
            ve.Excrate2 = exchangerate;
            ve.Debitamount = 0;
            ve.Debitquantity = 0;
            ve.Localcreditamount = 0;
            ve.Groupdebitamount = 0;
            ve.Creditamount = 0;
            ve.Creditquantity = 0;
            ve.Localcreditamount = 0;
            ve.Localdebitamount = 0;
            // A currency number of "rmb" in any letter case is mapped to the ISO code "CNY"; any
            // other number passes through unchanged.
            ve.Pk_currtype = currency.ToLower() == "rmb" ? "CNY" : currency;
            ve.Bankaccount = BankAccount;
            // The check style comes from setting "SettleType" plus the ID; for example ID 3 reads
            // "SettleType3". A missing setting falls back to the default "".
            ve.Checkstyle = GetSetByKey(htset, string.Format("SettleType{0}", SettleTypeID), "").ToString();
            ve.Pk_accasoa = Account;
            ve.Items = items;
            return ve;
        }

        /// <summary>
        /// Adds one side of a prepayment refund for one grandchild item eoItem. Its settings may be
        /// keyed per settle type, and that settle type comes from the item's PrjJnlTollItemID
        /// record.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetPreRefundEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, EntityObject eoDetail, EntityObject eoItem, Hashtable htset,
            NCEntryType EntryType, string ActKey, int TollItemID, bool isLateFee, bool isTax, string ItemKey)
        {
            string Exp = "";
            string Account = "";
            string items = "";
            List<NCVoucherItem> list = new List<NCVoucherItem>();
            // Item lookup tries the settle-type-specific key first; for example ItemKey
            // "RefundDebitItemID", toll 12 and settle type 3 give "RefundDebitItemID12_3".
            if (htset.ContainsKey(string.Format("{0}{1}_{2}", ItemKey, TollItemID, (int)eoItem.GetRelatedObject("PrjJnlTollItemID").GetProperty("SettleTypeID"))))
            {
                var m = GetItems(htset, eoJnl, eoJnl.GetRelatedObject("CustomerID"), eoDetail.GetRelatedObject("PreJnlID").GetRelatedObject("HouseID"),
                    Convert.ToInt32(htset[string.Format("{0}{1}_{2}", ItemKey, TollItemID, (int)eoItem.GetRelatedObject("PrjJnlTollItemID").GetProperty("SettleTypeID"))]));
                items = m.Key.ToString();
                list = m.Value as List<NCVoucherItem>;
            }
            // If the plain key such as "RefundDebitItemID12" exists, it overrides the specific
            // one, because it runs second.
            if (htset.ContainsKey(string.Format("{0}{1}", ItemKey, TollItemID)))
            {
                var m = GetItems(htset, eoJnl, eoJnl.GetRelatedObject("CustomerID"), eoDetail.GetRelatedObject("PreJnlID").GetRelatedObject("HouseID"),
                    Convert.ToInt32(htset[string.Format("{0}{1}", ItemKey, TollItemID)]));
                items = m.Key.ToString();
                list = m.Value as List<NCVoucherItem>;
            }
            if (htset.ContainsKey(string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)))
            {
                Exp = GetColValue(eoJnl, htset[string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)].ToString(),
                    eoDetail, eoDetail.EntityMap.EntityID, null, null);
            }
            // The account resolves in order: key with the item's settle type, then key with suffix
            // _0, then the plain key. With toll 12 and settle type 3, "PreRefundSubject12" wins
            // whenever present; otherwise "PreRefundSubject12_3" wins, and "PreRefundSubject12_0"
            // is used only when neither exists.
            if (htset.ContainsKey(string.Format("{0}{1}_{2}", ActKey, TollItemID, (int)eoItem.GetRelatedObject("PrjJnlTollItemID").GetProperty("SettleTypeID"))))
            {
                Account = htset[string.Format("{0}{1}_{2}", ActKey, TollItemID, (int)eoItem.GetRelatedObject("PrjJnlTollItemID").GetProperty("SettleTypeID"))].ToString();
            }
            else if (htset.ContainsKey(string.Format("{0}{1}_{2}", ActKey, TollItemID, (int)0)))
            {
                Account = htset[string.Format("{0}{1}_{2}", ActKey, TollItemID, (int)0)].ToString();
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ActKey, TollItemID)))
            {
                Account = htset[string.Format("{0}{1}", ActKey, TollItemID)].ToString();
            }
            NCVoucherEntry ve = null;
            string vekey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, Exp, Account, items,
                        eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number"), eoJnl.GetProperty("SettleTypeID"),
                        eoJnl.GetProperty("SettleAccountID"));
            if (dvs.ContainsKey(vekey))
            {
                ve = dvs[vekey];
            }
            else
            {
                // Date is unboxed directly as DateTime here, unlike the other builders, which use
                // Convert.ToDateTime.
                ve = GetNewVoucherEntry(Exp, (DateTime)eoJnl.GetProperty("Date"), (decimal)eoJnl.GetProperty("ExchangeRate"),
                    eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), eoJnl.GetRelatedObject("SettleAccountID") != null ?
                    eoJnl.GetRelatedObject("SettleAccountID").GetProperty("BankAccount").ToString() : "", htset,
                    (int)eoJnl.GetProperty("settleTypeID"), Account, list);
                dvs.Add(vekey, ve);
            }
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    ve.DC = 0;
                    // When the journal's isTax is false, the item's TaxAmount is subtracted; when
                    // it is true, the full Amount is used. For example, Amount 106 and TaxAmount 6
                    // add 100 in the first case and 106 in the second.
                    ve.Debitamount += (decimal)eoItem.GetProperty("Amount") - ((bool)eoJnl.GetProperty("isTax") ? Decimal.Zero : (decimal)eoItem.GetProperty("TaxAmount"));
                    break;
                case NCEntryType.Credit:
                    ve.DC = 1;
                    ve.Creditamount += (decimal)eoItem.GetProperty("Amount") - ((bool)eoJnl.GetProperty("isTax") ? Decimal.Zero : (decimal)eoItem.GetProperty("TaxAmount")); ;
                    break;
                // The tax line is posted on the credit side with the item's TaxAmount.
                case NCEntryType.Tax:
                    ve.DC = 1;
                    ve.Creditamount += (decimal)eoItem.GetProperty("TaxAmount"); ;
                    break;
            }
            return dvs;
        }

        /// <summary>
        /// Emits prepayment debit and credit lines for one child. A tax line is added only when tax
        /// handling is on, the child's TaxAmount is non-zero, and the journal's isPreTax flag is
        /// set.
        /// </summary>
        static Dictionary<string, NCVoucherEntry> GetPreJnlVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl,
            Hashtable htset, EntityObject eoChild, bool isTax, bool isLateFee)
        {
            dvs = GetPreJnlEntry(dvs, eoJnl, eoChild, htset, NCEntryType.Debit, "PreSubject", (int)eoChild.GetProperty("TollItemID"),
              isLateFee, isTax, "PreJnlDebitItemID");
            dvs = GetPreJnlEntry(dvs, eoJnl, eoChild, htset, NCEntryType.Credit, "PreAccSubject", (int)eoChild.GetProperty("TollItemID"),
               isLateFee, isTax, "PreJnlCreditItemID");
            if (isTax && (decimal)eoChild.GetProperty("TaxAmount") != Decimal.Zero && (bool)eoJnl.GetProperty("isPreTax"))
            {
                dvs = GetPreJnlEntry(dvs, eoJnl, eoChild, htset, NCEntryType.Tax, "TaxAmountSubject",
                    (int)eoChild.GetProperty("TollItemID"), isLateFee, isTax, "TaxItemID");
            }
            return dvs;
        }
        /// <summary>
        /// Same item building as GetItems, with house and customer swapped in the parameter list.
        /// Callers must pass them in this order so that GetItemNumber receives house and customer
        /// correctly.
        /// </summary>
        static DictionaryEntry GetJnlItems(Hashtable htset, EntityObject eoJnl, EntityObject eoDetail, int itemID,
    EntityObject eoHouse, EntityObject eoCustomer)
        {
            DictionaryEntry de = new DictionaryEntry();
            de.Key = "";
            List<NCVoucherItem> list = new List<NCVoucherItem>();
            EntityObject eoac = (htset["AccountItem"] as EntityObjectList).FindFirst("ID={0}", itemID);
            if (eoac != null)
            {
                foreach (EntityObject eo in eoac.GetChildEntityObjects(2274221))
                {
                    NCVoucherItem ncvs = new NCVoucherItem();
                    ncvs.Pk_Checktype = eo.GetProperty("ItemClassName").ToString();
                    if ((int)eo.GetProperty("ItemEntity") > 0)
                    {
                        ncvs.Pk_Checkvalue = GetItemNumber((int)eo.GetProperty("ItemEntity"), eo.GetProperty("ItemNumber").ToString(), eoJnl,
                            eoHouse, eoCustomer);
                    }
                    else
                    {
                        ncvs.Pk_Checkvalue = eo.GetProperty("ItemNumber").ToString();
                    }
                    de.Key += ncvs.Pk_Checktype + "_" + ncvs.Pk_Checkvalue + "_";
                    list.Add(ncvs);
                }
            }
            de.Value = list;
            return de;
        }
    }
}
