/*
 * Declares an empty type with no members, fields or behaviour.
 */
namespace Jallevex.ExtendPort.Data.ShareCenter

{
    public class easTrans
    {
    }
}
