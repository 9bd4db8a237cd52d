namespace Jallevex.ExtendPort.Data.AccountCheck
{
    /// <summary>
    /// Where a payment-platform refund was asked for: the payment core (the default), a payment
    /// claim (payment log 2274100), a ticket (2272928) or a refund request (2272842). Its number is
    /// what a refunded record keeps in RefundSource.
    /// </summary>
    public enum RefundSourceType
    {
        core = 0,
        claim = 1,
        ticket = 2,
        refundReq = 3,
    }
}
