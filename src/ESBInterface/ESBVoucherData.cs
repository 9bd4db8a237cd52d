using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.ESBInterface
{
    /// <summary>The vouchers sent to the ESB in one request (its JSON body).</summary>
    public class ESBVoucherData
    {
        /// <summary>
        /// With no name attributes, a serializer takes these member names as the JSON keys as
        /// written, so renaming a property changes the body the ESB receives.
        /// </summary>
        public List<ESBVoucher> data { get; set; }
    }

    public class ESBVoucher
    {
        public string voucherNumber { get; set; }
        public string companyNumber { get; set; }
        public string bookedDate { get; set; }
        public string voucherType { get; set; }
        public string creator { get; set; }
        public List<ESBEntry> entries { get; set; }
    }

    public class ESBEntry
    {
        /// <summary>"1" debit, "-1" credit.</summary>
        public string entryDC { get; set; }
        /// <summary>
        /// Amounts are strings, so the caller who fills them sets their number format; the
        /// serializer passes the text through unchanged.
        /// </summary>
        public string debitAmount { get; set; }
        public string creditAmount { get; set; }
        public string currencyNumber { get; set; }
        public string voucherAbstract { get; set; }
        public string accountNumber { get; set; }
        public List<ESBAssgrp> assgrp { get; set; }
    }

    /// <summary>An assistant item of an entry.</summary>
    public class ESBAssgrp
    {
        public string asstActType { get; set; }
        public string asstActNumber { get; set; }
        public string asstActName { get; set; }
    }
}
