using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>The log the voucher builders write their errors to: logs/VoucherLog.log through the host's log helper.</summary>
    public class VoucherLog
    {
        public void Write(string text)
        {
            LogHelper.Write("VoucherLog", text);
        }
    }
}
