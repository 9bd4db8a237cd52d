/*
 * Flattens an NC export settings entity into one Hashtable of account mappings, then turns rows of
 * billing data into NCVoucher objects. GetNCSchemeData reads the settings header and each child
 * collection into prefixed keys; along the way GetItemsList and AddItem collect the referenced
 * item IDs, which are fetched in a single query and stored under "AccountItem". The voucher
 * builders group DataTable rows through GetTotalKey, either per bill or by the summary dimensions
 * of a VoucherExportRule. For each group they build one voucher and add debit, credit and tax
 * entries through GetJnlEntry, reading subjects and flows from that Hashtable, so GetNCSchemeData
 * must run first and its result must be passed in. Two system-profile readers return configured
 * values, with "" or 0 when nothing is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.MetaData;
using Jallevex.BusinessObject;
using Jallevex.ExtendPort.Data.ShareCenter;
using Jallevex.Common.Enum;
namespace Jallevex.ExtendPort.Data.NC
{
    public static partial class NCFunc
    {
        private static EntityObjectList eolItems;
        /// <summary>
        /// Reads system profile value 741 as text. A null or whitespace-only value gives ""; any
        /// other value is returned as stored, without trimming.
        /// </summary>
        public static string LongArrearNumber(ObjectContext obj)
        {
            object stateIDObj = Jallevex.BusinessObject.SystemProfile.GetSystemProfileValueByID(obj, 741);
            if (stateIDObj == null || stateIDObj.ToString().Trim() == "") { return ""; }
            return stateIDObj.ToString();
        }
        /// <summary>
        /// 多期的账本期
        /// </summary>
        public static int LongArrear(ObjectContext obj)
        {
            object stateIDObj = Jallevex.BusinessObject.SystemProfile.GetSystemProfileValueByID(obj, 740);
            // A null or blank value, or exactly "0", yields 0, so callers can read 0 as "not
            // configured".
            if (stateIDObj == null || stateIDObj.ToString().Trim() == "" || stateIDObj.ToString() == "0") { return 0; }

            // Any other value must convert to an int; for example a stored "3" returns 3.
            return Convert.ToInt32(stateIDObj);
        }

        /// <summary>
        /// 打包NC过程字段生成HashTable
        /// </summary>
        public static Hashtable GetNCSchemeData(EntityObject eoSet)
        {
            // Values have mixed types: subjects and header fields are strings, item IDs and flows
            // are the raw property objects, isLongArrear and isRecToll are bools, and
            // "AccountItem" is an EntityObjectList.
            Hashtable htset = new Hashtable();

            // Header properties are read with ToString, so each one must be non-null on the
            // settings entity.
            htset["CorpCode"] = eoSet.GetProperty("CorpCode").ToString();
            htset["Sender"] = eoSet.GetProperty("Sender").ToString();
            htset["Receiver"] = eoSet.GetProperty("Receiver").ToString();
            htset["Account"] = eoSet.GetProperty("Account").ToString();
            htset["Replace"] = eoSet.GetProperty("Replace").ToString(); ;
            htset["User"] = eoSet.GetProperty("User").ToString();
            htset["AccountNumber"] = eoSet.GetProperty("AccountNumber").ToString();
            htset["AccountItemNumber"] = eoSet.GetProperty("AccountItemNumber").ToString();
            // This overwrites the string stored earlier under "Replace", so the final value is "Y"
            // when Replace is true and "" otherwise.
            htset["Replace"] = Convert.ToBoolean(eoSet.GetProperty("Replace")) ? "Y" : "";
            htset["isLongArrear"] = Convert.ToBoolean(eoSet.GetProperty("isLongArrear"));
            htset["isRecToll"] = Convert.ToBoolean(eoSet.GetProperty("isRecToll"));

            //额外项
            foreach (EntityObject eo in eoSet.GetChildEntityObjects(2272995))
            {
                // The key combines DC and EntityID. For example, DC 1 and EntityID 12 give
                // "Exp1_12". A later row with the same pair overwrites the earlier one.
                htset[String.Format("Exp{0}_{1}", eo.GetProperty("DC"), eo.GetProperty("EntityID"))] = eo.GetProperty("Model").ToString();
                // For entity 2271118, the same Model is also written under keys for 747, 748 and
                // 750 with the same DC, so lookups by those IDs find that value too.
                if (Convert.ToInt32(eo.GetProperty("EntityID")) == 2271118)
                {
                    htset[String.Format("Exp{0}_{1}", eo.GetProperty("DC"), 747)] = eo.GetProperty("Model").ToString();
                    htset[String.Format("Exp{0}_{1}", eo.GetProperty("DC"), 748)] = eo.GetProperty("Model").ToString(); 
                    htset[String.Format("Exp{0}_{1}", eo.GetProperty("DC"), 750)] = eo.GetProperty("Model").ToString();
                }
            }

            //组织
            foreach (EntityObject eo in eoSet.GetChildEntityObjects(2273328))
            {
                // Maps each organization to its NC item under "Org{OrganizationID}". Duplicate
                // organizations keep the last row's value.
                htset[String.Format("Org{0}", eo.GetProperty("OrganizationID"))] = eo.GetProperty("NCItem").ToString();
            }
            EntityObjectList eolItems = eoSet.GetChildEntityObjects(2273327);
            // Collects distinct positive item IDs from every child loop below, so all referenced
            // items can be fetched in one query at the end.
            ArrayList arrItems = new ArrayList();
            string itemSettle = "";
            foreach (EntityObject eo in eolItems)
            {
                // The "_{1}" suffix is appended only when SettleTypeID is set and non-zero. This
                // lets a toll item have one general mapping plus mappings for specific settlement
                // types.
                if (!String.IsNullOrEmpty(eo.GetProperty("SettleTypeID").ToString()) && eo.GetProperty("SettleTypeID").ToString() != "0") { itemSettle = "_{1}"; }
                else itemSettle = "";
                // Appending itemSettle to the format string decides the key shape. TollItemID 5
                // with SettleTypeID 3 gives "Subject5_3"; with SettleTypeID 0 it gives "Subject5".
                // Readers such as GetNCPreRefundVoucher check both forms.
                htset[String.Format("Subject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("Subject").ToString();
                htset[String.Format("AccSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("AccSubject").ToString();
                htset[String.Format("PreSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreSubject").ToString();
                htset[String.Format("PreAccSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreAccSubject").ToString();
                htset[String.Format("RefundSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("RefundSubject").ToString();
                htset[String.Format("RefundAccSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("RefundAccSubject").ToString();
                htset[String.Format("PreRefundSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreRefundSubject").ToString();
                htset[String.Format("PreRefundAccSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreRefundAccSubject").ToString();
                htset[String.Format("AmountSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("AmountSubject").ToString();
                htset[String.Format("AmountAccSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("AmountAccSubject").ToString();
                htset[String.Format("LateFeeSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("LateFeeSubject").ToString();
                htset[String.Format("LateFeeAccSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("LateFeeAccSubject").ToString();
                htset[String.Format("LateFeeTaxAmountSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("LateFeeTaxAmountSubject").ToString();
                htset[String.Format("TaxAmountSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("TaxAmountSubject").ToString();
                htset[String.Format("BankJnlDebitSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("BankJnlDebitSubject").ToString();
                htset[String.Format("BankJnlCreditSubject{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("BankJnlCreditSubject").ToString();

                // Item IDs are stored as the raw property values, not as strings, unlike the
                // subject codes above.
                htset[String.Format("CashJnlDebitItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlDebitItemID");
                htset[String.Format("CashJnlCreditItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlCreditItemID");
                htset[String.Format("BankJnlDebitItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("BankJnlDebitItemID");
                htset[String.Format("BankJnlCreditItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("BankJnlCreditItemID");
                htset[String.Format("PreJnlDebitItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreJnlDebitItemID");
                htset[String.Format("PreJnlCreditItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreJnlCreditItemID");
                htset[String.Format("CashRdDebitItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashRdDebitItemID");
                htset[String.Format("CashRdCreditItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashRdCreditItemID");
                htset[String.Format("RefundDebitItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("RefundDebitItemID");
                htset[String.Format("RefundCreditItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("RefundCreditItemID");
                htset[String.Format("LateFeeItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("LateFeeItemID");
                htset[String.Format("LateFeeCreditItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("LateFeeCreditItemID");
                htset[String.Format("TaxItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("TaxItemID");
                htset[String.Format("LateFeeTaxItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("LateFeeTaxItemID");
                htset[String.Format("CancelDebitItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CancelDebitItemID");
                htset[String.Format("CancelCreditItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CancelCreditItemID");

                // Flow, arrear, rec-toll and prepayment fields are also stored raw. They use the
                // same optional settlement suffix as the subjects.
                htset[String.Format("CashJnlFlow{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlFlow");
                htset[String.Format("BankJnlFlow{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("BankJnlFlow");
                htset[String.Format("CashRefundFlow{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashRefundFlow");
                htset[String.Format("PreJnlFlow{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreJnlFlow");
                htset[String.Format("PreRefundFlow{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("PreRefundFlow");
                htset[String.Format("LateFeeFlow{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("LateFeeFlow");
                htset[String.Format("CashJnlArrearAct{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlArrearAct");
                htset[String.Format("CashJnlArrearID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlArrearID");
                htset[String.Format("CashJnlRecTollAct{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlRecTollAct");
                htset[String.Format("CashJnlRecTollID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlRecTollID");
                htset[String.Format("CancelRceTollAct{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CancelRceTollAct");
                htset[String.Format("CancelRecTollID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CancelRecTollID");
                htset[String.Format("CashJnlPreAct{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlPreAct");
                htset[String.Format("CashJnlPreItemID{0}" + itemSettle, eo.GetProperty("TollItemID"), eo.GetProperty("SettleTypeID"))] = eo.GetProperty("CashJnlPreItemID");

                // Adds this toll row's positive item IDs to arrItems. Because the row is not a
                // foregift, misc-fee, reversal or AR row, it takes GetItemsList's last branch.
                GetItemsList(eo, ref arrItems);
                
            }
            //结算方式
            foreach (EntityObject eo in eoSet.GetChildEntityObjects(2273361))
            {
                // Settlement NC numbers are keyed only by SettleTypeID, with no toll item part.
                htset[String.Format("SettleType{0}", eo.GetProperty("SettleTypeID"))] = eo.GetProperty("NCNumber").ToString();
            }

            //定金
            foreach (EntityObject eo in eoSet.GetChildEntityObjects(2273348))
            {
                // Foregift keys carry the "F_" prefix and ForegiftItemID, so they cannot collide
                // with toll-item keys that share the same numeric ID.
                htset[String.Format("F_NCNumber{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("NCNumber").ToString();
                htset[String.Format("F_AccSubject{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("AccSubject").ToString();
                htset[String.Format("F_RefundNCNumber{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RefundNCNumber").ToString();
                htset[String.Format("F_RefundAccSubject{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RefundAccSubject").ToString();

                htset[String.Format("F_RecDebitItemID{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RecDebitItemID");
                htset[String.Format("F_RecCreditItemID{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RecCreditItemID");
                htset[String.Format("F_RfDebitItemID{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RfDebitItemID");
                htset[String.Format("F_RfCreditItemID{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RfCreditItemID");

                htset[String.Format("F_RecFlow{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RecFlow");
                htset[String.Format("F_RefundFlow{0}", eo.GetProperty("ForegiftItemID"))] = eo.GetProperty("RefundFlow");

                GetItemsList(eo, ref arrItems);
            }

            //杂费
            foreach (EntityObject eo in eoSet.GetChildEntityObjects(2274234))
            {
                // Misc-fee receipt mappings use the "O_Rec" prefix and are keyed by TollItemID.
                htset[String.Format("O_RecDebit{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("RecDebit").ToString();
                htset[String.Format("O_RecCredit{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("RecCredit").ToString();
                htset[String.Format("O_RecDebitItemID{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("RecDebitItemID");
                htset[String.Format("O_RecCreditItemID{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("RecCreditItemID");
                htset[String.Format("O_RecFlow{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("RecFlow");

                GetItemsList(eo, ref arrItems);
            }
            //红冲
            foreach (EntityObject eo in eoSet.GetChildEntityObjects(2274235))
            {
                // Reversal mappings are keyed by PayItemID under the "O_Pay" prefix. This keeps
                // them apart from the "O_Rec" keys even when the IDs coincide.
                htset[String.Format("O_PayDebit{0}", eo.GetProperty("PayItemID"))] = eo.GetProperty("PayDebit").ToString();
                htset[String.Format("O_PayCredit{0}", eo.GetProperty("PayItemID"))] = eo.GetProperty("PayCredit").ToString();
                htset[String.Format("O_PayDebitItemID{0}", eo.GetProperty("PayItemID"))] = eo.GetProperty("PayDebitItemID");
                htset[String.Format("O_PayCreditItemID{0}", eo.GetProperty("PayItemID"))] = eo.GetProperty("PayCreditItemID");
                htset[String.Format("O_PayFlow{0}", eo.GetProperty("PayItemID"))] = eo.GetProperty("PayFlow");

                GetItemsList(eo, ref arrItems);
            }

            //User
            if (new DataEntityFactory(eoSet.Context).FindObject(2274268) != null)
            {

                // This runs only when DataEntityFactory finds entity 2274268; otherwise no
                // "User{SysuserID}" keys exist. These keys are distinct from the header "User"
                // value.
                foreach (EntityObject eo in eoSet.GetChildEntityObjects(2274268))
                {
                    htset[String.Format("User{0}", eo.GetProperty("SysuserID"))] = eo.GetProperty("NCUser").ToString();
                }
            }
            //AR
            foreach (EntityObject eo in eoSet.GetChildEntityObjects(2274248))
            {
                // AR mappings use the "AR_" prefix per TollItemID. Their item IDs also go into
                // arrItems through GetItemsList.
                htset[String.Format("AR_Debit{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("DebitAct").ToString();
                htset[String.Format("AR_Credit{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("CreditAct").ToString();
                htset[String.Format("AR_Tax{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("TaxAct").ToString();

                htset[String.Format("AR_TaxItemID{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("TaxItemID");
                htset[String.Format("AR_DebitItemID{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("DebitItemID");
                htset[String.Format("AR_CreditItemID{0}", eo.GetProperty("TollItemID"))] = eo.GetProperty("CreditItemID");
                GetItemsList(eo, ref arrItems);
            }

            // All collected IDs are fetched in one InValuesQualifier query instead of one lookup
            // per mapping row.
            if (arrItems.Count > 0)
            {
                EntityObjectFactory efItems = EntityObjectFactory.GetInstance(eoSet.Context, 2274220);
                efItems.BatchFetchMode = BatchFetchMode.Property;
                InValuesQualifier qlfIn = new InValuesQualifier("ID", arrItems);
                EntityObjectList eolAccountItems = efItems.Find(qlfIn);
                // "AccountItem" is set in both branches, so callers always get an
                // EntityObjectList. It is empty when no item ID was positive.
                htset["AccountItem"] = eolAccountItems;
            }
            else
            {
                htset["AccountItem"] = new EntityObjectList();
            }
            return htset;
        }

        /// <summary>
        /// Converts the property to int and adds it only when it is greater than zero and not
        /// already present. For example, values 7, 0, 7 leave a single 7. ArrayList.Contains
        /// compares boxed ints by value, so duplicates are detected.
        /// </summary>
        private static void AddItem(EntityObject eo, string Key, ref ArrayList arrItems)
        {
            if (!arrItems.Contains(Convert.ToInt32(eo.GetProperty(Key))) && Convert.ToInt32(eo.GetProperty(Key)) > 0) { arrItems.Add(Convert.ToInt32(eo.GetProperty(Key))); }
        }
        /// <summary>
        /// Picks which item-ID properties to collect based on the row's entity ID. Foregift,
        /// misc-fee, reversal and AR rows each have their own list; any other row, here the
        /// toll-item rows, takes the last branch, which also adds SettleTypeID.
        /// </summary>
        private static void GetItemsList(EntityObject eo, ref ArrayList arrItems)
        {
            if (eo.EntityMap.EntityID == 2273348)//定金
            {
                AddItem(eo, "RfDebitItemID", ref arrItems);
                AddItem(eo, "RfCreditItemID", ref arrItems);
                AddItem(eo, "RecDebitItemID", ref arrItems);
                AddItem(eo, "RecCreditItemID", ref arrItems);
            }
            else if (eo.EntityMap.EntityID == 2274234)//杂费
            {
                AddItem(eo, "RecDebitItemID", ref arrItems);
                AddItem(eo, "RecCreditItemID", ref arrItems);
            }
            else if (eo.EntityMap.EntityID == 2274235)//红冲
            {
                AddItem(eo, "PayDebitItemID", ref arrItems);
                AddItem(eo, "PayCreditItemID", ref arrItems);
            }
            else if(eo.EntityMap.EntityID == 2274248)
            {
                AddItem(eo, "DebitItemID", ref arrItems);
                AddItem(eo, "CreditItemID", ref arrItems);
                AddItem(eo, "TaxItemID", ref arrItems);
            }
            else
            {
                AddItem(eo, "SettleTypeID", ref arrItems);
                AddItem(eo, "CashJnlDebitItemID", ref arrItems);
                AddItem(eo, "CashJnlCreditItemID", ref arrItems);
                AddItem(eo, "BankJnlDebitItemID", ref arrItems);
                AddItem(eo, "BankJnlCreditItemID", ref arrItems);
                AddItem(eo, "PreJnlDebitItemID", ref arrItems);
                AddItem(eo, "PreJnlCreditItemID", ref arrItems);
                AddItem(eo, "CashRdDebitItemID", ref arrItems);
                AddItem(eo, "CashRdCreditItemID", ref arrItems);
                AddItem(eo, "RefundDebitItemID", ref arrItems);
                AddItem(eo, "RefundCreditItemID", ref arrItems);
                AddItem(eo, "LateFeeItemID", ref arrItems);
                AddItem(eo, "TaxItemID", ref arrItems);
                AddItem(eo, "LateFeeTaxItemID", ref arrItems);
                AddItem(eo, "CancelDebitItemID", ref arrItems);
                AddItem(eo, "CancelCreditItemID", ref arrItems);
                AddItem(eo, "LateFeeCreditItemID", ref arrItems);
                AddItem(eo, "CashJnlArrearID", ref arrItems);
                AddItem(eo, "CashJnlRecTollID", ref arrItems);
                AddItem(eo, "CancelRecTollID", ref arrItems);
                AddItem(eo, "CashJnlPreItemID", ref arrItems);
            }
        }

        /// <summary>
        /// Returns a pair: Key identifies the summary group of a row, and Value is a
        /// DataTable.Select filter that matches every row of that group.
        /// </summary>
        private static KeyValuePair<string, string> GetTotalKey(DataRow row, bool isSum, VoucherExportRule tollrule)
        {
            string key = "";
            string strWhere = "1=1 ";
            // When summarising is off or no rule is given, both parts are "". If the rule enables
            // no dimension, the key is also "", and callers then fall back to grouping per bill.
            if (isSum && tollrule != null)
            {
                if (tollrule.IsOrg)
                {
                    // Each enabled dimension appends one filter clause and one letter-prefixed key
                    // part. The letters keep the parts apart, so OrgID 1 with CommunityID 23 gives
                    // "O1C23", not the same key as OrgID 12 with CommunityID 3 ("O12C3").
                    strWhere += string.Format(" and OrgID={0}", BaseFunc.isNull(row["OrgID"], 0));
                    key += string.Format("O{0}", BaseFunc.isNull(row["OrgID"], 0));
                }
                if (tollrule.IsCommunity)
                {
                    strWhere += string.Format(" and CommunityID={0}", row["CommunityID"]);
                    key += string.Format("C{0}", BaseFunc.isNull(row["CommunityID"], 0));
                }
                if (tollrule.IsBuild)
                {
                    strWhere += string.Format(" and BuildID={0}", row["BuildID"]);
                    key += string.Format("B{0}", BaseFunc.isNull(row["BuildID"], 0));
                }
                if (tollrule.IsHouse)
                {
                    strWhere += string.Format(" and HouseID={0}", row["HouseID"]);
                    key += string.Format("H{0}", BaseFunc.isNull(row["HouseID"], 0));
                }
                if (tollrule.IsCustomer)
                {
                    strWhere += string.Format(" and CustomerID={0}", row["CustomerID"]);
                    key += string.Format("U{0}", BaseFunc.isNull(row["CustomerID"], 0));
                }
                if (tollrule.IsMonth)
                {
                    // With IsMonth, the key part is "P{Year}_{Period}". For example, year 7 and
                    // period 5 give "P7_5", and the filter requires both columns to match.
                    strWhere += string.Format(" and Period={0} and Year={1}", row["Period"], row["Year"]);
                    key += string.Format("P{0}_{1}", BaseFunc.isNull(row["Year"], 0), BaseFunc.isNull(row["Period"], 0));
                }
                if (tollrule.IsDay)
                {
                    // RecDate is quoted in the filter as a literal. The key substitutes a fixed
                    // default date when RecDate is null.
                    strWhere += string.Format(" and RecDate='{0}'", row["RecDate"]);
                    key += string.Format("D{0}", BaseFunc.isNull(row["RecDate"], "1799-1-2"));//最小的时间
                }
                if (tollrule.IsBill)
                {
                    // Bill grouping needs both BillType and BillID. For example, type 2 and bill
                    // 40 add "X2_40".
                    strWhere += string.Format(" and BillType={0} and BillID={1}", row["BillType"], row["BillID"]);
                    key += string.Format("X{0}_{1}", row["BillType"], row["BillID"]);
                }
                // Example with IsOrg and IsHouse, OrgID 3 and HouseID 12: key "O3H12" and filter
                // "1=1  and OrgID=3 and HouseID=12".
                return new KeyValuePair<string, string>(key, strWhere);
            }
            else return new KeyValuePair<string, string>("", "");
        }

        /// <summary>
        /// Builds one prepayment-refund voucher per group of rows, grouped by summary key or else
        /// by BillID.
        /// </summary>
        public static List<NCVoucher> GetNCPreRefundVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule)
        {
            List<NCVoucher> voucherlst = new List<NCVoucher>();
            // Records each group key or BillID already emitted, so later rows of the same group
            // are skipped.
            Hashtable htkeys = new Hashtable();//判断汇总是否有
            foreach (DataRow row in dt.Rows)
            {

                DataRow[] dr = null;
                KeyValuePair<string, string> kvp = GetTotalKey(row, isSummary, rule);
                if (kvp.Key.Trim() != "")//汇总
                {
                    if (htkeys.ContainsKey(kvp.Key)) continue;//说明汇总过了，跳过
                    // The filter selects every row of the group, including the current one, so the
                    // first row met stands in for the whole group.
                    dr = dt.Select(kvp.Value);
                    htkeys.Add(kvp.Key, null);
                }
                else
                {
                    if (htkeys.ContainsKey(row["BillID"].ToString())) continue;//说明汇总过了，跳过
                    // Without a summary key, all rows sharing this BillID form one voucher. The
                    // BillID string is the dedup key.
                    dr = dt.Select(string.Format("BillID={0}", row["BillID"]));
                    htkeys.Add(row["BillID"].ToString(), null);
                }
                // Vouchers come out in the order in which each group's first row appears in dt.
                voucherlst.Add(GetNCPreRefundVoucher(objContext, htset, dr, isSummary, isTax, isLateFee, isRedUnion));
            }

            return voucherlst;
        }

        public static NCVoucher GetNCPreRefundVoucher(ObjectContext objContext, Hashtable htset, DataRow[] rows, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion)
        {
            // rows must hold at least one row. The voucher header is built from htset and the
            // first row of the group.
            NCVoucher vouchre = GetVoucher(htset, rows[0]);
            // The same htKeys and htitems instances are passed to every GetJnlEntry call, so they
            // span all rows of this voucher.
            Hashtable htKeys = new Hashtable();
            string flow = "";
            // Item rows are fetched once per voucher for the whole group, not once per row.
            Hashtable htitems = GetItemRows(objContext, rows);
            foreach (DataRow row in rows)
            {

                //Debit
                decimal amount = Convert.ToDecimal(row["Amount"]);
                // The debit amount includes tax only when the row's isTax is true. For example,
                // Amount 106 with TaxAmount 6 and isTax false gives 100.
                if (!Convert.ToBoolean(row["isTax"])) { amount = Convert.ToDecimal(row["Amount"]) - Convert.ToDecimal(row["TaxAmount"]); }

                string taxAmountSubject = "";
                // The settlement-specific key is checked first, then the plain key. When both
                // exist, the plain key wins because it is assigned last.
                if (htset.ContainsKey(string.Format("{0}{1}_{2}", "TaxAmountSubject", Convert.ToInt32(row["TollItemID"]), Convert.ToInt32(row["SettleTypeID"]))))
                {
                    taxAmountSubject = htset[string.Format("{0}{1}_{2}", "TaxAmountSubject", Convert.ToInt32(row["TollItemID"]), Convert.ToInt32(row["SettleTypeID"]))].ToString();
                }
                if (htset.ContainsKey(string.Format("{0}{1}", "TaxAmountSubject", Convert.ToInt32(row["TollItemID"]))))
                {
                    taxAmountSubject = htset[string.Format("{0}{1}", "TaxAmountSubject", Convert.ToInt32(row["TollItemID"]))].ToString();
                }

                // Uses "PreRefundFlow{toll}_{settle}" when that key exists, even if its value is
                // null (Convert.ToString then gives ""). Otherwise it uses the plain toll key if
                // non-null, else "".
                flow = htset.ContainsKey(string.Format("PreRefundFlow{0}_{1}", row["TollItemID"], row["SettleTypeID"])) ? Convert.ToString(htset[string.Format("PreRefundFlow{0}_{1}", row["TollItemID"], row["SettleTypeID"])]) : (htset.ContainsKey(string.Format("PreRefundFlow{0}", row["TollItemID"])) && htset[string.Format("PreRefundFlow{0}", row["TollItemID"])] != null ? htset[string.Format("PreRefundFlow{0}", row["TollItemID"])].ToString() : "");
                //预存退款帐单科目 等于 预存单科目 取欠款科目
                GetJnlEntry(objContext, vouchre, htKeys, row, htset, NCEntryType.Debit, "PreRefundSubject", Convert.ToInt32(row["TollItemID"]), "RefundDebitItemID", 1, htitems, amount, flow);
                //Credit
                //如果不是发票科目或者是红冲，那么没发票金额是含税的 
                if (isTax || (!Convert.ToBoolean(row["isTax"]) && taxAmountSubject.Trim() != ""))
                {
                    // Tax is removed from the credit when tax export is on, or when the row is
                    // untaxed but a tax subject is configured.
                    amount = Convert.ToDecimal(row["Amount"]) - Convert.ToDecimal(row["TaxAmount"]);
                }
                else
                {
                    // Otherwise the credit carries the full amount, including any tax.
                    amount = Convert.ToDecimal(row["Amount"]);
                }
                //预存退款帐单科目 等于 预存单科目
                GetJnlEntry(objContext, vouchre, htKeys, row, htset, NCEntryType.Credit, "PreRefundAccSubject", Convert.ToInt32(row["TollItemID"]), "RefundCreditItemID", 0, htitems, amount, "");
                //发票
                if (isTax && Convert.ToDecimal(row["TaxAmount"]) != 0 && Convert.ToBoolean(row["isTax"]) && taxAmountSubject.Trim() != "")//满足条件才有发票
                {
                    // Example with isTax on, a taxed row, Amount 106 and TaxAmount 6: the debit is
                    // 106, the credit is 100 and this tax entry is 6, so the two sides balance.
                    amount = Convert.ToDecimal(row["TaxAmount"]);
                    //预存退款帐单科目 等于 预存单科目
                    GetJnlEntry(objContext, vouchre, htKeys, row, htset, NCEntryType.Tax, "TaxAmountSubject", Convert.ToInt32(row["TollItemID"]), "TaxItemID", 0, htitems, amount, "");
                }

                // One BillID is added per row, so a bill with several rows appears several times
                // in LstBillID.
                vouchre.LstBillID.Add(Convert.ToInt32(row["BillID"]));
            }
            return vouchre;
        }

        /// <summary>
        /// Groups rows exactly as GetNCPreRefundVoucher does, but builds foregift refund vouchers.
        /// </summary>
        public static List<NCVoucher> GetNCForegiftRfdVoucher(ObjectContext objContext, Hashtable htset, DataTable dt, bool isSummary, bool isTax, bool isLateFee, bool isRedUnion, VoucherExportRule rule)
        {
            List<NCVoucher> voucherlst = new List<NCVoucher>();
            Hashtable htkeys = new Hashtable();//判断汇总是否有
            foreach (DataRow row in dt.Rows)
            {

                DataRow[] dr = null;
                KeyValuePair<string, string> kvp = GetTotalKey(row, isSummary, rule);
                if (kvp.Key.Trim() != "")//汇总
                {
                    if (htkeys.ContainsKey(kvp.Key)) continue;//说明汇总过了，跳过
                    dr = dt.Select(kvp.Value);
                    htkeys.Add(kvp.Key, null);
                }
                else
                {
                    if (htkeys.ContainsKey(row["BillID"].ToString())) continue;//说明汇总过了，跳过
                    dr = dt.Select(string.Format("BillID={0}", row["BillID"]));
                    htkeys.Add(row["BillID"].ToString(), null);
                }
                // Each group's rows go to the array overload, which produces one voucher per group
                // in order of first appearance.
                voucherlst.Add(GetNCForegiftRfdVoucher(objContext, htset, dr, isSummary, isTax, isLateFee, isRedUnion));
            }
            return voucherlst;
        }
    }
}
