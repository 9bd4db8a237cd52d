/*
 * Base for external-call handlers. WorkFlowRunCall and WorkFlowSendMessageCall are empty virtual
 * hooks that subclasses override. WorkFlowSaveCall writes one log row per call attempt, and
 * GetWfExtendData parses the workflow's delimited extend data.
 */
using System;
using System.Collections.Generic;
using Jallevex.Core;
using Jallevex.MetaData;
using Jallevex.Common;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    public class WorkFlowCalllBase : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic, IWorkFlowCall
    {
        /// <summary>
        /// Field separator for extendData strings: the vertical-tab control character.
        /// </summary>
        public const char VSplitChar = '\x000B';
        public virtual void WorkFlowRunCall(ObjectContext objContext, int ConfigID, string url, EntityObject eoInstance, string qalifiedId, string curqalifiedId, string extendData, int UserID, int EntityID, int BillID, WorkFlowRunType runType)
        {
        }

        /// <summary>
        /// Writes one row into entity 2275488 through a clone of objContext and saves that clone.
        /// Any failure is caught, so logging never raises an error back into the call being logged.
        /// </summary>
        public void WorkFlowSaveCall(ObjectContext objContext, int ConfigID, int UserID, EntityObject eoInstance, string qalifiedId, string curqalifiedId, string Parms, string Response, string Message, bool isSuccess, string Billno)
        {
            try
            {
                ObjectContext objContextSave = objContext.Clone();
                EntityObject wfSaveResult = EntityObjectFactory.GetInstance(objContextSave, 2275488).CreateObject();
                // Without a workflow instance, as with command-triggered calls, both workflow id
                // columns are set to 0.
                wfSaveResult.SetProperty("wfWorkflowID", eoInstance == null ? 0 : eoInstance.GetProperty("wfWorkflowID"));
                wfSaveResult.SetProperty("wfWorkflowInstanceID", eoInstance == null ? 0 : eoInstance.PrimaryKeyValue);
                wfSaveResult.SetProperty("QualifiedId", qalifiedId);
                wfSaveResult.SetProperty("Date", DateTime.Now);
                wfSaveResult.SetProperty("RequestData", Parms);
                wfSaveResult.SetProperty("ResponseData", Response);
                wfSaveResult.SetProperty("Content", Message);
                wfSaveResult.SetProperty("SysUserID", UserID);
                wfSaveResult.SetProperty("WorkflowCallConfigID", ConfigID);
                wfSaveResult.SetProperty("isSuccess", isSuccess);
                wfSaveResult.SetProperty("curQualifiedId", curqalifiedId);
                wfSaveResult.SetProperty("BillNO", Billno);
                objContextSave.SaveChanges();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Expects at least five separator-delimited parts, of which the first five must be
        /// integers; fewer parts or a non-numeric value throws. A sixth part becomes ActionID
        /// (empty if absent), and a non-empty seventh part is parsed as WorkflowID (0 otherwise).
        /// For example, 3, 1, 506, 42, 0 and 110 joined by the separator give ActionID "110" and
        /// WorkflowID 0.
        /// </summary>
        protected WorkFlowExtendData GetWfExtendData(string ExtendData)
        {
            WorkFlowExtendData retVal = default(WorkFlowExtendData);

            string[] Properties = ExtendData.Split(VSplitChar);

            retVal.UIMainID = Convert.ToInt32(Properties[0]);
            retVal.ActivityType = Convert.ToInt32(Properties[1]);
            retVal.EntityID = Convert.ToInt32(Properties[2]);
            retVal.ObjectID = Convert.ToInt32(Properties[3]);
            retVal.ApproveControl = Convert.ToInt32(Properties[4]);
            if (Properties.Length > 5)
                retVal.ActionID = Properties[5];
            else
                retVal.ActionID = "";
            if (Properties.Length > 6 && !string.IsNullOrEmpty(Properties[6]))
            {
                retVal.WorkflowID = Int32.Parse(Properties[6]);
            }
            else
            {
                retVal.WorkflowID = 0;
            }
            return retVal;
        }

        public virtual void WorkFlowSendMessageCall(ObjectContext objContext, int ConfigID, string url, EntityObject eoInstance, string qalifiedId, string Content, int UserID, List<int> lstUser)
        {
        }
    }
}
