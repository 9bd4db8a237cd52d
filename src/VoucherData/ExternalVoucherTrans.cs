using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Jallevex.Core;
using Jallevex.Common.Voucher;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Voucher transfer to external finance systems.
    /// </summary>
    public class ExternalVoucherTrans : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// Appends to str the statements that mark the bills of a withdrawn voucher as not
        /// transferred again: htB maps each bill entity ID to the list of its bill IDs.
        /// </summary>
        public static void GetUpdateTrans(ObjectContext objContext, Hashtable htB, ref StringBuilder str)
        {
            foreach (DictionaryEntry entry in htB)
            {
                str.Append(BaseFunc.GetTollItemUpdateTransStr((List<int>)entry.Value, objContext, (int)entry.Key, false));
            }
        }

        /// <summary>
        /// Builds the vouchers of a template for an organisation (from the given bills by entity,
        /// or, with none, from the bills the template's handler finds) as NC import documents, one
        /// ufinterface XML per voucher. Status is "OK" when a voucher was built; LogInfo gives the
        /// count; Exception holds what failed (or that there was nothing); Data holds each
        /// document as file name (the voucher's reference) and XML, which the NC timer saves.
        /// </summary>
        public Dictionary<string, object> TransVoucher(int TemplateID, int OrgID, Dictionary<int, List<int>> lsBills)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            List<KeyValuePair<string, string>> exceptions = new List<KeyValuePair<string, string>>();
            List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
            try
            {
                VoucherData trans = (VoucherData)base.CreateInstance("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.VoucherData.VoucherData");
                List<VoucherBill> vouchers = trans.GetVoucherData(TemplateID, OrgID, lsBills);
                if (vouchers != null)
                {
                    foreach (VoucherBill voucher in vouchers)
                    {
                        string fileName = voucher.RefNo + ".xml";
                        files.Add(new KeyValuePair<string, string>(fileName, GetNCVoucherXml(voucher, fileName)));
                    }
                }
                if (files.Count == 0)
                {
                    exceptions.Add(new KeyValuePair<string, string>("0", "未找到凭证数据!"));
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(new KeyValuePair<string, string>("0", ex.Message));
            }
            result["Status"] = files.Count > 0 ? "OK" : "Failed";
            result["LogInfo"] = string.Format("生成凭证数:{0}", files.Count);
            result["Exception"] = exceptions;
            result["Data"] = files;
            return result;
        }

        /// <summary>
        /// The voucher as NC's ufinterface import document: the head (type, period, book, date,
        /// preparer) and one detail per entry, debit for DC 0 and credit otherwise, with the
        /// entry's assistant items as checks.
        /// </summary>
        private static string GetNCVoucherXml(VoucherBill voucher, string fileName)
        {
            string book = string.IsNullOrEmpty(voucher.AccountNumber) ? voucher.CompanyNum : voucher.AccountNumber;
            XElement details = new XElement("details");
            int index = 1;
            foreach (VoucherEntry entry in voucher.Entrys)
            {
                bool debit = entry.DC == 0;
                XElement ass = new XElement("ass");
                foreach (VoucherItem item in entry.VoucherItems ?? new List<VoucherItem>())
                {
                    ass.Add(new XElement("item", new XElement("pk_Checktype", item.ClassName), new XElement("pk_Checkvalue", item.ItemNumber)));
                }
                details.Add(new XElement("item",
                    new XElement("detailindex", index++),
                    new XElement("accsubjcode", entry.Account),
                    new XElement("explanation", entry.Abstract),
                    new XElement("verifydate", voucher.Date.ToString("yyyy-MM-dd")),
                    new XElement("excrate2", Amount(entry.ExchangeRate)),
                    new XElement("debitamount", Amount(debit ? entry.AmountFor : 0)),
                    new XElement("localdebitamount", Amount(debit ? entry.Amount : 0)),
                    new XElement("creditamount", Amount(debit ? 0 : entry.AmountFor)),
                    new XElement("localcreditamount", Amount(debit ? 0 : entry.Amount)),
                    new XElement("pk_currtype", entry.Currency),
                    new XElement("pk_accasoa", entry.Account),
                    ass));
            }
            XElement doc = new XElement("ufinterface",
                new XAttribute("account", book ?? ""), new XAttribute("billtype", "vouchergl"), new XAttribute("filename", fileName),
                new XAttribute("isexchange", "Y"), new XAttribute("orgcode", voucher.CompanyNum ?? ""), new XAttribute("replace", "Y"),
                new XAttribute("roottag", "voucher"),
                new XElement("voucher", new XAttribute("id", voucher.RefNo),
                    new XElement("voucher_head",
                        new XElement("pk_vouchertype", voucher.VoucherType),
                        new XElement("year", voucher.Year),
                        new XElement("period", (voucher.Period % 100).ToString("00")),
                        new XElement("pk_system", "GL"),
                        new XElement("voucherkind", 0),
                        new XElement("pk_accountingbook", book),
                        new XElement("discardflag", "N"),
                        new XElement("attachment", voucher.ListBills.Count),
                        new XElement("prepareddate", voucher.Date.ToString("yyyy-MM-dd")),
                        new XElement("pk_prepared", voucher.Creater),
                        new XElement("signflag", "N"),
                        new XElement("pk_org", voucher.CompanyNum),
                        details)));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + doc.ToString();
        }

        private static string Amount(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
