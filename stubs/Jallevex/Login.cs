// Stand-in for the host platform's sign-in hook (Jallevex.Runtime.BusiLogic.ILoginCheck): the
// platform asks a plug-in to check a user's name and password against an outside sign-in service.
namespace Jallevex.Runtime.BusiLogic
{
    /// <summary>Called by the platform at sign-in; 0 lets the user in, a negative code names the refusal.</summary>
    public interface ILoginCheck
    {
        int CheckUser(string username, string password);
    }
}

namespace Jallevex.Common.Enum
{
    /// <summary>Kinds of entry in the platform's operation log.</summary>
    public enum OperationLog
    {
        SyncBalancePlatform = 1
    }
}
