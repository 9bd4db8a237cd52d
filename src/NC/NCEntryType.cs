namespace Jallevex.ExtendPort.Data.NC
{
    /// <summary>
    /// The kind of a voucher line. Its number is the DC of the scheme's explanation settings
    /// (htset "Exp{DC}_{EntityID}"), and Debit 0 / Credit 1 are the entry's DC.
    /// </summary>
    public enum NCEntryType
    {
        Debit,
        Credit,
        Tax,
        LateFeeDebit,
        LateFeeCredit,
        LateFeeTax
    }
}
