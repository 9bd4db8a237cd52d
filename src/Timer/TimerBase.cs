using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.Timer
{
    /// <summary>
    /// Base of a timer that the platform's client can also call by hand: as a business-logic class
    /// it carries the caller's Context, and GetObjContext opens an account set's context for the
    /// scheduled run.
    /// </summary>
    public class TimerBase : RuntimeBusiLogic
    {
        /// <summary>The account set's context as its administrator (BaseFunc.ObjContext); null when there is no such account set.</summary>
        public ObjectContext GetObjContext(string actsetID)
        {
            return BaseFunc.ObjContext(actsetID);
        }
    }
}
