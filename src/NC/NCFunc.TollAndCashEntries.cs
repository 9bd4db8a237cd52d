/*
 * Turns fee bills, bank and cash journals and cancellation records into accounting voucher
 * entries, each keyed so that lines with the same entry type, explanation, subject, auxiliary-item
 * signature, currency and settlement data merge into one NCVoucherEntry whose amounts add up. The
 * Hashtable htset carries the settings: subjects, auxiliary item IDs and explanation templates
 * under string keys built from a prefix and the fee item ID, sometimes with the settle type. It
 * also holds the "AccountItem" list. The auxiliary item builders turn an account item's detail
 * rows into NCVoucherItem lists plus a signature string used in the merge key. With isSummary
 * true, the caller's dictionary keeps growing across records; with false, each record starts a
 * fresh one.
 */
using System;
using System.Data;
using System.Collections;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.RemoteObject;
using Jallevex.ExportFinance.Data.Entity;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace Jallevex.ExtendPort.Data.NC
{
    public static partial class NCFunc
    {
        #region 购汇

        /// <summary>
        /// Resolves the auxiliary items, explanation and subject for one journal detail line, then
        /// finds or creates the matching entry in dvs and adds this line's amount to the side
        /// chosen by EntryType. The dictionary is changed in place and also returned.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetPreJnlEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, EntityObject eoDetail, Hashtable htset,
            NCEntryType EntryType, string ActKey, int TollItemID, bool isLateFee, bool isTax, string ItemKey)
        {
            string Explanation = "";
            string Subject = "";
            string IteamNumber = "";
            List<NCVoucherItem> iteamNumbers = new List<NCVoucherItem>();
            // The settle-type-specific item key is tried first, for example ItemKey "X",
            // TollItemID 5 and SettleTypeID 2 give "X5_2". The plain key "X5" is checked
            // afterwards and, when present, overwrites the result.
            if (htset.ContainsKey(string.Format("{0}{1}_{2}", ItemKey, TollItemID, (int)eoDetail.GetProperty("SettleTypeID"))))
            {
                DictionaryEntry de = GetJnlItems(htset, eoJnl, eoDetail, Convert.ToInt32(htset[string.Format("{0}{1}_{2}", ItemKey, TollItemID, (int)eoDetail.GetProperty("SettleTypeID"))]),
                    eoJnl.GetRelatedObject("HouseID"), eoJnl.GetRelatedObject("CustomerID"));
                IteamNumber = de.Key.ToString();
                iteamNumbers = de.Value as List<NCVoucherItem>;
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ItemKey, TollItemID)))
            {
                DictionaryEntry de = GetJnlItems(htset, eoJnl, eoDetail, Convert.ToInt32(htset[string.Format("{0}{1}", ItemKey, TollItemID)]), eoJnl.GetRelatedObject("HouseID"), eoJnl.GetRelatedObject("CustomerID"));
                IteamNumber = de.Key.ToString();
                iteamNumbers = de.Value as List<NCVoucherItem>;
            }
            // The explanation template is chosen per entry type and per journal entity type;
            // without a configured template the explanation stays empty.
            if (htset.ContainsKey(string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)))
            {
                Explanation = GetColValue(eoJnl, htset[string.Format("Exp{0}_{1}", (int)EntryType, eoJnl.EntityMap.EntityID)].ToString(), eoDetail, eoDetail.EntityMap.EntityID, null, null);
            }
            // The subject lookup falls back from the exact settle type to settle type 0, for
            // example "S5_2" and then "S5_0". A plain "S5" entry checked next takes precedence
            // over both.
            if (htset.ContainsKey(string.Format("{0}{1}_{2}", ActKey, TollItemID, (int)eoDetail.GetProperty("SettleTypeID"))))
            {
                Subject = htset[string.Format("{0}{1}_{2}", ActKey, TollItemID, (int)eoDetail.GetProperty("SettleTypeID"))].ToString();
            }
            else if (htset.ContainsKey(string.Format("{0}{1}_{2}", ActKey, TollItemID, 0)))
            {
                Subject = htset[string.Format("{0}{1}_{2}", ActKey, TollItemID, 0)].ToString();
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ActKey, TollItemID)))
            {
                Subject = htset[string.Format("{0}{1}", ActKey, TollItemID)].ToString();
            }
            NCVoucherEntry nce = null;
            // This key is the merge rule: two detail lines produce one voucher entry only when all
            // seven parts match. With isSummary this can span several journals, so details with
            // the same subject and currency but a different settle account stay separate.
            string key = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, Explanation, Subject, IteamNumber,
                eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number"),
                eoJnl.GetProperty("SettleTypeID"), eoJnl.GetProperty("SettleAccountID"));
            if (dvs.ContainsKey(key))
            {
                nce = dvs[key];
            }
            else
            {
                // A new entry takes its date, exchange rate and currency from the journal that
                // first produced the key. Later merged lines only add amounts. A journal without a
                // settle account passes an empty bank account.
                nce = GetNewVoucherEntry(Explanation, Convert.ToDateTime(eoJnl.GetProperty("Date")), (decimal)eoJnl.GetProperty("ExchangeRate"),
                    eoJnl.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), eoJnl.GetRelatedObject("SettleAccountID") != null ? eoJnl.GetRelatedObject("SettleAccountID").GetProperty("BankAccount").ToString() : "",
                    htset,
                    (int)eoJnl.GetProperty("SettleTypeID"),
                    Subject, iteamNumbers);
                dvs.Add(key, nce);
            }
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    nce.DC = 0;
                    nce.Debitamount += (decimal)eoDetail.GetProperty("Amount");
                    break;
                case NCEntryType.Credit:
                    nce.DC = 1;
                    // The credit is reduced by the tax only when tax is requested and the journal
                    // is pre-tax, because in that case no separate tax line carries it. Example:
                    // Amount 106 and TaxAmount 6 with isTax and isPreTax give 100; otherwise the
                    // full 106 is added.
                    nce.Creditamount += (decimal)eoDetail.GetProperty("Amount") - (isTax && (bool)eoJnl.GetProperty("isPreTax") ? (decimal)eoDetail.GetProperty("TaxAmount") : 0);
                    break;
                case NCEntryType.Tax:
                    nce.DC = 1;
                    // The tax entry credits only the stored TaxAmount of the detail line.
                    nce.Creditamount += (decimal)eoDetail.GetProperty("TaxAmount");
                    break;

            }
            return dvs;
        }

        #endregion
        #region 出纳—银行

        /// <summary>
        /// Builds entries for a bank journal by walking its general, meter and temporary fee child
        /// lines. Each kind reaches its fee record through a different reference column before
        /// sharing the same detail routine.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetBankJnlVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, Hashtable htset, bool isSummary, bool isTax, bool isLateFee)
        {
            // Without summarising, each journal gets its own dictionary, so entries from earlier
            // journals are not mixed in.
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }

            foreach (EntityObject eod in eoJnl.GetChildEntityObjects((int)EntityEnum.BankJnGeneralTollItemEntity))
            {
                EntityObject eoToll = eod.GetRelatedObject("GeneralTollID");
                dvs = GetBankJnlVoucherEntryDetail(dvs, eoJnl, htset, eod, eoToll, isTax, isLateFee);
            }
            foreach (EntityObject eod in eoJnl.GetChildEntityObjects((int)EntityEnum.BankJnMeterTollItemEntity))
            {
                EntityObject eoToll = eod.GetRelatedObject("MeterTollID");
                dvs = GetBankJnlVoucherEntryDetail(dvs, eoJnl, htset, eod, eoToll, isTax, isLateFee);
            }

            foreach (EntityObject eod in eoJnl.GetChildEntityObjects((int)EntityEnum.BankJnTempTollItemEntity))
            {
                EntityObject eoToll = eod.GetRelatedObject("TempTollID");
                dvs = GetBankJnlVoucherEntryDetail(dvs, eoJnl, htset, eod, eoToll, isTax, isLateFee);
            }
            return dvs;
        }

        #endregion

        #region 冲销

        /// <summary>
        /// Picks the fee record a cancellation points at, based on which of the three cancellation
        /// entity types the record is, then builds its entries. Both dictionary handling and
        /// amounts are left to the detail routine.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetCancelVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, Hashtable htset, bool isSummary, bool isTax, bool isLateFee)
        {
            EntityObject eoToll = null;
            switch (eoJnl.EntityMap.EntityID)
            {
                case (int)EntityEnum.CancelGeneralTollItemEntity:
                    eoToll = eoJnl.GetRelatedObject("GeneralTollID");
                    break;
                case (int)EntityEnum.CancelMeterTollItemEntity:
                    eoToll = eoJnl.GetRelatedObject("MeterTollID");
                    break;
                case (int)EntityEnum.CancelTempTollItemEntity:
                    eoToll = eoJnl.GetRelatedObject("TempTollID");
                    break;
            }

            dvs = GetCancelVoucherEntryDetail(dvs, eoJnl, htset, eoToll, isTax, isLateFee);
            return dvs;
        }

        /// <summary>
        /// Always adds a debit and a credit entry for the cancelled fee. A tax entry is added only
        /// when tax is on, the record is not pre-tax and the fee has tax. Late-fee debit and credit
        /// entries are added only when late fees are on and the cancellation itself carries a
        /// nonzero LateFee. The late-fee tax entry follows the same tax condition as the main tax
        /// entry.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetCancelVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, Hashtable htset, EntityObject eoToll, bool isTax, bool isLateFee)
        {

            dvs = GetCancelEntry(dvs, eoJnl, eoToll, htset, NCEntryType.Debit, "AmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "CancelDebitItemID");
            dvs = GetCancelEntry(dvs, eoJnl, eoToll, htset, NCEntryType.Credit, "AmountAccSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "CancelCreditItemID");
            // Pre-tax records skip the separate tax line here, unlike the bank and cash paths,
            // which test only isTax and the fee's TaxAmount.
            if (isTax && !(bool)eoJnl.GetProperty("isPreTax") && (decimal)eoToll.GetProperty("TaxAmount") != 0)
            {
                dvs = GetCancelEntry(dvs, eoJnl, eoToll, htset, NCEntryType.Tax, "TaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "TaxItemID");
            }
            if (isLateFee && (decimal)eoJnl.GetProperty("LateFee") != 0)
            {
                dvs = GetCancelEntry(dvs, eoJnl, eoToll, htset, NCEntryType.LateFeeDebit, "LateFeeSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeItemID");
                dvs = GetCancelEntry(dvs, eoJnl, eoToll, htset, NCEntryType.LateFeeCredit, "LateFeeAccSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeCreditItemID");
                if (isTax && !(bool)eoJnl.GetProperty("isPreTax") && (decimal)eoToll.GetProperty("TaxAmount") != 0)
                {
                    dvs = GetCancelEntry(dvs, eoJnl, eoToll, htset, NCEntryType.LateFeeTax, "LateFeeTaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeTaxItemID");
                }
            }
            return dvs;
        }
        #endregion

        #region 账单/发票
        /// <summary>
        /// Builds receivable entries for one fee bill: debit and credit always, plus a tax entry
        /// when isTax is set and the bill's TaxAmount is nonzero. The bill settings use the "AR_"
        /// prefixed subject keys.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetTollVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoToll, Hashtable htset, bool isSummary, bool isTax)
        {
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }
            dvs = GetTollEntry(dvs, eoToll, htset, NCEntryType.Debit, "AR_Debit", (int)eoToll.GetProperty("TollItemID"), isTax, "DebitItemID");
            dvs = GetTollEntry(dvs, eoToll, htset, NCEntryType.Credit, "AR_Credit", (int)eoToll.GetProperty("TollItemID"), isTax, "CreditItemID");
            if (isTax && (decimal)eoToll.GetProperty("TaxAmount") != 0)
            {
                dvs = GetTollEntry(dvs, eoToll, htset, NCEntryType.Tax, "AR_Tax", (int)eoToll.GetProperty("TollItemID"), isTax, "TaxItemID");
            }

            return dvs;
        }


        /// <summary>
        /// Bill counterpart of the journal entry builder. The item key gets an "AR_" prefix, so
        /// ItemKey "DebitItemID" with TollItemID 7 looks up "AR_DebitItemID7". Only the plain
        /// subject key is used, with no settle-type variants.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetTollEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoToll, Hashtable htset,
          NCEntryType EntryType, string ActKey, int TollItemID, bool isTax, string ItemKey)
        {
            string Explanation = "";
            string Subject = "";
            string IteamNumber = "";
            List<NCVoucherItem> iteamNumbers = new List<NCVoucherItem>();
            if (htset.ContainsKey(string.Format("AR_{0}{1}", ItemKey, TollItemID)))
            {
                DictionaryEntry de = GetTollItems(htset, eoToll,
                    Convert.ToInt32(htset[string.Format("AR_{0}{1}", ItemKey, TollItemID)]));
                IteamNumber = de.Key.ToString();
                iteamNumbers = de.Value as List<NCVoucherItem>;
            }
            if (htset.ContainsKey(string.Format("Exp{0}_{1}", (int)EntryType, eoToll.EntityMap.EntityID)))
            {
                Explanation = GetColValue(eoToll, htset[string.Format("Exp{0}_{1}", (int)EntryType, eoToll.EntityMap.EntityID)].ToString(), eoToll, eoToll.EntityMap.EntityID, null, null);
            }
            if (htset.ContainsKey(string.Format("{0}{1}", ActKey, TollItemID)))
            {
                Subject = htset[string.Format("{0}{1}", ActKey, TollItemID)].ToString();
            }
            NCVoucherEntry nce = null;
            // Bills carry no settlement, so settle type and account are fixed at 0 in the merge
            // key, and bills merge by type, explanation, subject, item signature and currency
            // alone.
            string key = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", (int)EntryType, Explanation, Subject, IteamNumber,
                eoToll.GetRelatedObject("CurrencyID").GetProperty("Number"),
                0, 0);
            if (dvs.ContainsKey(key))
            {
                nce = dvs[key];
            }
            else
            {
                // The voucher date comes from the bill's ShouldTollDate, and the bank account is
                // always empty.
                nce = GetNewVoucherEntry(Explanation, Convert.ToDateTime(eoToll.GetProperty("ShouldTollDate")), (decimal)eoToll.GetProperty("ExchangeRate"),
                    eoToll.GetRelatedObject("CurrencyID").GetProperty("Number").ToString(), "",
                    htset,
                    0,
                    Subject, iteamNumbers);
                dvs.Add(key, nce);
            }
            switch (EntryType)
            {
                case NCEntryType.Debit:
                    nce.DC = 0;
                    nce.Debitamount += (decimal)eoToll.GetProperty("Amount");
                    break;
                case NCEntryType.Credit:
                    nce.DC = 1;
                    // Credit and tax amounts come from Amount and TaxRate through GetCreditAmount
                    // and GetTaxAmount. The bill's stored TaxAmount field is only used to decide
                    // whether a tax line exists.
                    nce.Creditamount += GetCreditAmount((decimal)eoToll.GetProperty("Amount"), 0, (decimal)eoToll.GetProperty("TaxRate"), false, isTax);
                    break;
                case NCEntryType.Tax:
                    nce.DC = 1;
                    nce.Creditamount += GetTaxAmount((decimal)eoToll.GetProperty("Amount"), 0, (decimal)eoToll.GetProperty("TaxRate"), false);
                    break;
            }
            return dvs;
        }



        #endregion
        #region 出纳—现金

        /// <summary>
        /// Cash-journal counterpart of the bank routine: the same three child kinds and the same
        /// fresh-or-accumulated dictionary rule, feeding the cash detail routine.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetCashJnlVoucherEntry(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, Hashtable htset, bool isSummary, bool isTax, bool isLateFee)
        {
            if (!isSummary)
            {
                dvs = new Dictionary<string, NCVoucherEntry>();
            }

            foreach (EntityObject eod in eoJnl.GetChildEntityObjects((int)EntityEnum.CashJnGeneralTollItemEntity))
            {
                EntityObject eoToll = eod.GetRelatedObject("GeneralTollID");
                dvs = GetCashJnlVoucherEntryDetail(dvs, eoJnl, htset, eod, eoToll, isTax, isLateFee);
            }
            foreach (EntityObject eod in eoJnl.GetChildEntityObjects((int)EntityEnum.CashJnMeterTollItemEntity))
            {
                EntityObject eoToll = eod.GetRelatedObject("MeterTollID");
                dvs = GetCashJnlVoucherEntryDetail(dvs, eoJnl, htset, eod, eoToll, isTax, isLateFee);
            }

            foreach (EntityObject eod in eoJnl.GetChildEntityObjects((int)EntityEnum.CashJnTempTollItemEntity))
            {
                EntityObject eoToll = eod.GetRelatedObject("TempTollID");
                dvs = GetCashJnlVoucherEntryDetail(dvs, eoJnl, htset, eod, eoToll, isTax, isLateFee);
            }
            return dvs;
        }

        /// <summary>
        /// Emits the entries for one cash journal line using the generic "Subject"/"AccSubject"
        /// subject prefixes and the CashJnl item keys. Tax is tested on the linked fee's TaxAmount,
        /// while the late fee is read from the journal child line itself.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetCashJnlVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, Hashtable htset, EntityObject eoChild, EntityObject eoToll, bool isTax, bool isLateFee)
        {
            dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Debit, "Subject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "CashJnlDebitItemID");
            dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Credit, "AccSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "CashJnlCreditItemID");
            if (isTax && (decimal)eoToll.GetProperty("TaxAmount") != 0)
            {
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Tax, "TaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "TaxItemID");
            }
            if (isLateFee && (decimal)eoChild.GetProperty("LateFee") != 0)
            {
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeDebit, "LateFeeSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeItemID");
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeCredit, "LateFeeAccSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeCreditItemID");
                if (isTax && (decimal)eoToll.GetProperty("TaxAmount") != 0)
                {
                    dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeTax, "LateFeeTaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeTaxItemID");
                }
            }
            return dvs;
        }



        #endregion

        #region 银行出纳
        /// <summary>
        /// Same entry set as the cash path, but with the BankJnl-specific subject and item keys.
        /// The tax and late-fee tests match the cash path exactly.
        /// </summary>
        private static Dictionary<string, NCVoucherEntry> GetBankJnlVoucherEntryDetail(Dictionary<string, NCVoucherEntry> dvs, EntityObject eoJnl, Hashtable htset, EntityObject eoChild, EntityObject eoToll, bool isTax, bool isLateFee)
        {
            dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Debit, "BankJnlDebitSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "BankJnlDebitItemID");
            dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Credit, "BankJnlCreditSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "BankJnlCreditItemID");
            if (isTax && (decimal)eoToll.GetProperty("TaxAmount") != 0)
            {
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.Tax, "TaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "TaxItemID");
            }
            if (isLateFee && (decimal)eoChild.GetProperty("LateFee") != 0)
            {
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeDebit, "LateFeeSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeItemID");
                dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeCredit, "LateFeeAccSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeCreditItemID");
                if (isTax && (decimal)eoToll.GetProperty("TaxAmount") != 0)
                {
                    dvs = GetJnlEntry(dvs, eoJnl, eoChild, eoToll, htset, NCEntryType.LateFeeTax, "LateFeeTaxAmountSubject", (int)eoToll.GetProperty("TollItemID"), isLateFee, isTax, "LateFeeTaxItemID");
                }
            }
            return dvs;
        }
        #endregion


        #region 科目编码生成



        /// <summary>
        /// Builds the auxiliary item list for an account item from a DataRow source. Details are
        /// sorted by ID so the signature string is stable. Each detail adds "type_value_", so two
        /// details (A,1) and (B,2) give "A_1_B_2_". An unknown itemID yields an empty key and an
        /// empty list.
        /// </summary>
        private static DictionaryEntry GetTollItems(Hashtable htset, DataRow dr, Hashtable htItem, int itemID)
        {
            DictionaryEntry de = new DictionaryEntry();
            de.Key = "";
            List<NCVoucherItem> iteamNumbers = new List<NCVoucherItem>();
            EntityObject eoAcc = (htset["AccountItem"] as EntityObjectList).FindFirst("ID={0}", itemID);
            if (eoAcc != null)
            {
                EntityObjectList eotis = eoAcc.GetChildEntityObjects((int)EntityEnum.AccountItemDetailEntity);

                eotis.Sort("ID", SortDirection.Ascending);
                foreach (EntityObject eodi in eotis)
                {
                    NCVoucherItem nci = GetItemNumber(eodi, htItem, dr);
                    iteamNumbers.Add(nci);
                    de.Key += nci.Pk_Checktype + "_" + nci.Pk_Checkvalue + "_";
                }
            }
            de.Value = iteamNumbers;
            return de;
        }

        /// <summary>
        /// Resolves one auxiliary item from a row. An ItemEntity of 0 means ItemNumber is already
        /// the value. Any other matched type selects a row column such as OrgID or HouseID, finds
        /// that entity in the cached list, and reads the property whose name is stored in
        /// ItemNumber.
        /// </summary>
        private static NCVoucherItem GetItemNumber(EntityObject eod, Hashtable htItem, DataRow dr)
        {
            NCVoucherItem nci = new NCVoucherItem();
            nci.Pk_Checktype = eod.GetProperty("ItemClassName").ToString();
            if ((int)eod.GetProperty("ItemEntity") == 0)
            {
                nci.Pk_Checkvalue = eod.GetProperty("ItemNumber").ToString();
            }
            else
            {
                EntityObject eoD = null;
                try
                {
                    switch ((int)eod.GetProperty("ItemEntity"))
                    {
                        case (int)EntityEnum.OwnerOrganizationEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.OwnerOrganizationEntity).FindFirst("ID={0}", dr["OrgID"]);
                            break;
                        case (int)EntityEnum.HouseEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.HouseEntity).FindFirst("ID={0}", dr["HouseID"]);
                            break;
                        case (int)EntityEnum.CommunityEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.CommunityEntity).FindFirst("ID={0}", dr["CommunityID"]);
                            break;
                        case (int)EntityEnum.BuildEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.BuildEntity).FindFirst("ID={0}", dr["BuildID"]);
                            break;
                        case (int)EntityEnum.CustomerEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.CustomerEntity).FindFirst("ID={0}", dr["CustomerID"]);
                            break;
                        case (int)EntityEnum.SettleAccountEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.SettleAccountEntity).FindFirst("ID={0}", dr["SettleAccountID"]);
                            break;
                        case (int)EntityEnum.SettleTypeEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.SettleTypeEntity).FindFirst("ID={0}", dr["SettleTypeID"]);
                            break;
                        case (int)EntityEnum.GeneralTollItemEntity:
                            // Both fee-item entity types read the same TollItemID column; only the
                            // list they search differs.
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.GeneralTollItemEntity).FindFirst("ID={0}", dr["TollItemID"]);
                            break;
                        case (int)EntityEnum.MeterTollItemEntity:
                            eoD = GetItemList(eod.Context, htItem, (int)EntityEnum.MeterTollItemEntity).FindFirst("ID={0}", dr["TollItemID"]);
                            break;

                    }
                    // When no entity matches, the entity type is not in the switch, or a lookup
                    // throws, Pk_Checkvalue is simply not assigned and the item keeps only its
                    // type.
                    if (eoD != null)
                    {
                        nci.Pk_Checkvalue = eoD.GetProperty(eod.GetProperty("ItemNumber").ToString()).ToString();
                    }
                }
                catch { }
            }
            return nci;
        }
        /// <summary>
        /// Caches one entity list per entity ID in htItem under "ItemList{id}", so each type is
        /// queried at most once per htItem. On a miss it loads every entity whose ID is in the
        /// ArrayList stored under "Items{id}", which the caller must have filled beforehand.
        /// </summary>
        private static EntityObjectList GetItemList(ObjectContext objContext, Hashtable htItem, int EntityID)
        {
            if (htItem.ContainsKey(string.Format("ItemList{0}", EntityID)))
            {
                return htItem[string.Format("ItemList{0}", EntityID)] as EntityObjectList;
            }
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(objContext, EntityID);
            ArrayList al = htItem[string.Format("Items{0}", EntityID)] as ArrayList;
            InValuesQualifier iqf = new InValuesQualifier("ID", al);
            EntityObjectList eol = eof.Find(iqf);
            htItem[string.Format("ItemList{0}", EntityID)] = eol;
            return eol;
        }

        /// <summary>
        /// Fee-record version of the auxiliary item builder. Values come from the fee itself and
        /// its related house and customer through the string-returning resolver. Only a positive
        /// ItemEntity triggers a lookup; zero or negative uses ItemNumber literally. Details are
        /// sorted by ID, as in the row version.
        /// </summary>
        private static DictionaryEntry GetTollItems(Hashtable htset, EntityObject eoToll, int itemID)
        {
            DictionaryEntry de = new DictionaryEntry();
            de.Key = "";
            List<NCVoucherItem> iteamNumbers = new List<NCVoucherItem>();
            EntityObject eoAcc = (htset["AccountItem"] as EntityObjectList).FindFirst("ID={0}", itemID);
            if (eoAcc != null)
            {
                EntityObjectList eots = eoAcc.GetChildEntityObjects((int)EntityEnum.AccountItemDetailEntity);
                eots.Sort("ID", SortDirection.Ascending);
                foreach (EntityObject eodi in eots)
                {
                    NCVoucherItem nci = new NCVoucherItem();
                    nci.Pk_Checktype = eodi.GetProperty("ItemClassName").ToString();
                    if ((int)eodi.GetProperty("ItemEntity") > 0)
                    {
                        nci.Pk_Checkvalue = GetItemNumber((int)eodi.GetProperty("ItemEntity"), eodi.GetProperty("ItemNumber").ToString(), eoToll, eoToll.GetRelatedObject("HouseID"), eoToll.GetRelatedObject("CustomerID"));
                    }
                    else
                    {
                        nci.Pk_Checkvalue = eodi.GetProperty("ItemNumber").ToString();
                    }
                    iteamNumbers.Add(nci);
                    de.Key += nci.Pk_Checktype + "_" + nci.Pk_Checkvalue + "_";
                }
            }
            de.Value = iteamNumbers;
            return de;
        }

        /// <summary>
        /// Journal version of the auxiliary item builder. The house comes from the fee record,
        /// while the customer and the settlement lookups come from the journal. Details are not
        /// sorted, so the signature follows the order the child list returns.
        /// </summary>
        private static DictionaryEntry GetJnlItems(Hashtable htset, EntityObject eoJnl, EntityObject eoDetail, EntityObject eoToll, int itemID)
        {
            DictionaryEntry de = new DictionaryEntry();
            de.Key = "";
            List<NCVoucherItem> iteamNumbers = new List<NCVoucherItem>();
            EntityObject eoAcc = (htset["AccountItem"] as EntityObjectList).FindFirst("ID={0}", itemID);
            if (eoAcc != null)
            {
                EntityObjectList eots = eoAcc.GetChildEntityObjects((int)EntityEnum.AccountItemDetailEntity);
                foreach (EntityObject eodi in eots)
                {
                    NCVoucherItem nci = new NCVoucherItem();
                    nci.Pk_Checktype = eodi.GetProperty("ItemClassName").ToString();
                    if ((int)eodi.GetProperty("ItemEntity") > 0)
                    {
                        nci.Pk_Checkvalue = GetItemNumber((int)eodi.GetProperty("ItemEntity"), eodi.GetProperty("ItemNumber").ToString(), eoJnl, eoToll.GetRelatedObject("HouseID"), eoJnl.GetRelatedObject("CustomerID"));
                    }
                    else
                    {
                        nci.Pk_Checkvalue = eodi.GetProperty("ItemNumber").ToString();
                    }
                    iteamNumbers.Add(nci);
                    de.Key += nci.Pk_Checktype + "_" + nci.Pk_Checkvalue + "_";
                }
            }
            de.Value = iteamNumbers;
            return de;
        }


        /// <summary>
        /// Maps an auxiliary entity type to a value by walking from the given records and reading
        /// the property named by ItemNumber. Missing links and unlisted types give an empty string.
        /// </summary>
        private static string GetItemNumber(int ItemEntity, string ItemNumber, EntityObject eoJnl, EntityObject eoHouse, EntityObject eoCustomer)
        {
            try
            {
                switch (ItemEntity)
                {
                    // The organisation is taken from the customer first, then the house, then the
                    // journal's own OrganizationID column, but only if its entity map defines that
                    // column.
                    case (int)EntityEnum.OwnerOrganizationEntity:
                        if (eoCustomer != null)
                        {
                            return eoCustomer.GetRelatedObject("OrganizationID").GetProperty(ItemNumber).ToString();
                        }
                        else if (eoHouse != null)
                        {
                            return eoHouse.GetRelatedObject("OrganizationID").GetProperty(ItemNumber).ToString();
                        }
                        else if (eoJnl.EntityMap.GetDataEntityCol("OrganizationID") != null)
                        {
                            return eoJnl.GetRelatedObject("OrganizationID").GetProperty(ItemNumber).ToString();
                        }
                        else
                        {
                            return "";
                        }
                    case (int)EntityEnum.HouseEntity:
                        if (eoHouse == null)
                        {
                            return "";
                        }
                        return eoHouse.GetProperty(ItemNumber).ToString();
                    case (int)EntityEnum.BuildEntity:
                        if (eoHouse == null)
                        {
                            return "";
                        }
                        return eoHouse.GetRelatedObject("BuildID").GetProperty(ItemNumber).ToString();
                    case (int)EntityEnum.CommunityEntity:
                        if (eoHouse == null)
                        {
                            return "";
                        }
                        // The community is reached in two steps, house to building to community,
                        // so it depends on both links being present; a break in the chain lands in
                        // the catch and yields an empty string.
                        return eoHouse.GetRelatedObject("BuildID").GetRelatedObject("CommunityID").GetProperty(ItemNumber).ToString();
                    case (int)EntityEnum.SettleTypeEntity:
                        return eoJnl.GetRelatedObject("SettleTypeID").GetProperty(ItemNumber).ToString();
                    case (int)EntityEnum.SettleAccountEntity:
                        // A journal without a settle account yields an empty value rather than an
                        // error.
                        return eoJnl.GetRelatedObject("SettleAccountID") != null ? eoJnl.GetRelatedObject("SettleAccountID").GetProperty(ItemNumber).ToString() : "";
                    case (int)EntityEnum.HouseUseTypeDetailEntity:
                        if (eoHouse == null)
                        {
                            return "";
                        }
                        return eoHouse.GetRelatedObject("HouseUseTypeDetailID") != null ? eoHouse.GetRelatedObject("HouseUseTypeDetailID").GetProperty(ItemNumber).ToString() : "";
                    default:
                        return "";
                }
            }
            catch
            {
                // Every failure, such as a missing related object or an unknown property name,
                // collapses to an empty string. Callers therefore cannot tell a failed lookup from
                // an empty value.
                return "";
            }
        }

        #endregion

    }
}
