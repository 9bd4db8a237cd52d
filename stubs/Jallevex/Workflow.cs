// Stand-in for the host platform's workflow contract (Jallevex.Common): how a workflow step ran,
// the step's extend data, and the interface of a configured workflow call that the plug-in
// implements (the platform's workflow engine reaches it through WorkFlowCallServer).
using System.Collections.Generic;
using Jallevex.Core;

namespace Jallevex.Common
{
    /// <summary>How the workflow step that triggers a call ran.</summary>
    public enum WorkFlowRunType
    {
        Active,
        Approve,
        Query,
        RejectProcess,
        UnPass,
        Aborted
    }

    /// <summary>A workflow step's extend data, as the engine passes it (fields split by char 11).</summary>
    public struct WorkFlowExtendData
    {
        public int UIMainID;
        public int ActivityType;
        public int EntityID;
        public int ObjectID;
        public int ApproveControl;
        public string ActionID;
        public int WorkflowID;
    }

    /// <summary>A call the platform makes on a workflow step, configured per workflow (DLLName, ClassName, callUrl).</summary>
    public interface IWorkFlowCall
    {
        void WorkFlowRunCall(ObjectContext objContext, int ConfigID, string url, EntityObject eoInstance, string qalifiedId, string curqalifiedId, string extendData, int UserID, int EntityID, int BillID, WorkFlowRunType runType);

        void WorkFlowSendMessageCall(ObjectContext objContext, int ConfigID, string url, EntityObject eoInstance, string qalifiedId, string Content, int UserID, List<int> lstUser);
    }
}
