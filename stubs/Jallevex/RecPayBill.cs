// Stand-in for the host platform's parts that the receipt and payment work orders, the e-seal
// approval and the agency payments reach: the business-logic classes' own log, the work-order
// entity as the message module names it (Jallevex.SMSWECHAT), the attachment factory
// (Jallevex.BusinessObject) and the workflow runtime (Jallevex.WorkflowRuntime.dll), whose
// move-back is kept in the statements and answered from the store's query entries.
using System;
using System.Collections;
using Jallevex.Core;
using Jallevex.Host;

namespace Jallevex.Runtime.BusiLogic
{
    /// <summary>The log a business-logic class writes to: logs/&lt;name&gt;.log under the base directory.</summary>
    public class BusiLogicLog
    {
        readonly string name;
        public BusiLogicLog(string name) { this.name = name; }

        public void Write(string text)
        {
            Jallevex.Common.Log.LogHelper.Write(name, text);
        }
    }
}

namespace Jallevex.SMSWECHAT
{
    public static class EntityID
    {
        /// <summary>
        /// The work orders sent to the finance systems (收付款工单): the rows the HQ transfer updates by
        /// the work order's ID with State and TransStatus, as its sibling transfers update entity 2275327.
        /// </summary>
        public const int Message = 2275327;
    }
}

namespace Jallevex.Workflow.Runtime
{
    /// <summary>The platform's workflow runtime (Jallevex.WorkflowRuntime.dll), reached through the remote call.</summary>
    public class WorkflowInstance
    {
        public ObjectContext Context { get; set; }

        /// <summary>
        /// Moves the bill's workflow instance from one node back to another, dealing the waiting
        /// message. The statement reads "WorkflowInstance.MoveInstanceBack INSTANCE FROM>TO
        /// ENTITY/BILL MESSAGE"; the reply is the first row of the store's answer (IsOk 1 when the
        /// instance moved), IsOk 0 when the store gives none.
        /// </summary>
        public Hashtable MoveInstanceBack(Guid instanceID, string fromQualifiedID, string toQualifiedID, int entityID, int billID, int messageID)
        {
            QueryAnswer answer = HostData.Answer("WorkflowInstance.MoveInstanceBack " + instanceID + " " + fromQualifiedID + ">" + toQualifiedID + " " + entityID + "/" + billID + " " + messageID);
            var reply = new Hashtable { { "IsOk", 0 } };
            if (answer != null && answer.Rows.Count > 0)
                foreach (var cell in answer.Rows[0]) reply[cell.Key] = cell.Value;
            return reply;
        }
    }
}
