namespace Jallevex.ExtendPort.Data.BankTransfer
{
    /// <summary>
    /// CompareStatus of a bank statement line (jzBankTransferList): not matched (0), matched to
    /// receivables by AutoTransfer or ManualTransfer (1, which the code writes as a literal),
    /// posted to receipts by TransferToJnl (2), and posted then reversed on the platform's side (3),
    /// which CancelRedFlush takes back to not matched.
    /// </summary>
    public enum BankTransferStatus
    {
        未对账 = 0,
        销账完成 = 2,
        丰盈销账反红 = 3,
    }

    /// <summary>
    /// Where the bank statement lines come from, as system profile 783 names it: the unsettled
    /// bank link (1, downloaded by DownLoadTransferListForBrinotix, whose lines carry the
    /// AutoCheck flag), the frozen source that downloads nothing (3), and the unified posting link
    /// (6, DownLoadTransferListForRaltaTo). Any other value downloads through DownLoadTransferList.
    /// </summary>
    public enum BankTransferDataSource
    {
        未结算 = 1,
        冻结 = 3,
        统一销账 = 6,
    }
}
