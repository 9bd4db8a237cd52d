// Stand-in for the host's system-profile constants (Jallevex.BusinessObject.Globals) that the
// plug-in's meter top-ups read. The profile ID is a number no literal of the plug-in uses.
namespace Jallevex.BusinessObject
{
    public static class Globals
    {
        public enum SystemProfileConstants
        {
            /// <summary>"1": a payment's transaction number is not copied onto its cash receipt.</summary>
            Tolls_PaymentTransNoAutoFill = 2279954
        }
    }
}
