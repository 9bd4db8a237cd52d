using Jallevex.Common.Log;

namespace Jallevex.ExtendPort.Data.InvoiceZT
{
    /// <summary>
    /// Log of the invoice (ZT) jobs: writes the text to the named log through the platform's log helper.
    /// </summary>
    public static class ZTLogHelper
    {
        public static void Write(string logName, string text)
        {
            LogHelper.Write(logName, text);
        }
    }
}
