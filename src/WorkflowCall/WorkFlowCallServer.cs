/*
 * Dispatches a workflow event to every external-call handler configured for the workflow. It loads
 * the workflow instance and finds that workflow's config rows in entity 2275487, falling back to
 * the rows of its ProcessDefID when there are none. For each row it creates the handler by
 * assembly and class name and calls WorkFlowRunCall with the row's URL and key.
 */
using System;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.MetaData;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    public class WorkFlowCallServer : RuntimeBusiLogic
    {
        public void RunWorkFlowCall(int WorkFlowInstance, int EntityID, int BillID, string QalifiedID, string ExtendData, WorkFlowRunType workFlowRunType)
        {
            try
            {
                EntityObject eoWfInstance = EntityObjectFactory.GetInstance(Context, 763).FindObject((WorkFlowInstance));
                if (eoWfInstance == null)
                {
                    return;
                }
                DataEntity wfDE = new DataEntityFactory(Context).FindObject(2275487);
                if (wfDE != null)
                {
                    EntityObjectList eol = EntityObjectFactory.GetInstance(Context, wfDE.EntityID).Find("wfWorkflowID={0}", eoWfInstance.GetProperty("wfWorkflowID"));
                    // The fallback runs only when the workflow itself has no rows and its
                    // ProcessDefID is positive; otherwise eol stays empty and no handler is
                    // called.
                    if (eol.Count == 0) //如果未找到流程对应的配置，则查找流程定义的配置
                    {
                        if ((int)eoWfInstance.GetRelatedObject("wfWorkflowID").GetProperty("ProcessDefID") > 0)
                        {
                            eol = EntityObjectFactory.GetInstance(Context, wfDE.EntityID).Find("wfWorkflowID={0}", eoWfInstance.GetRelatedObject("wfWorkflowID").GetProperty("ProcessDefID"));
                        }
                    }
                    foreach (EntityObject eo in eol)
                    {
                        try
                        {
                            // CreateInstance with assembly and type names returns an ObjectHandle,
                            // and Unwrap gives the object; a class that does not implement
                            // IWorkFlowCall fails the cast. Each row has its own try, so one
                            // failing handler does not stop the rest, and QalifiedID fills both
                            // qualified-id parameters.
                            IWorkFlowCall wfc = (IWorkFlowCall)Activator.CreateInstance(eo.GetProperty("DLLName").ToString(), eo.GetProperty("ClassName").ToString()).Unwrap();
                            wfc.WorkFlowRunCall(((ObjectContext)Context), (int)eo.PrimaryKeyValue, eo.GetProperty("callUrl").ToString(), eoWfInstance, QalifiedID, QalifiedID, ExtendData, this.Context.UserID, EntityID, BillID, workFlowRunType);
                        }
                        catch (System.Exception ex)
                        {
                        }
                    }
                }
            }
            catch
            {

            }
        }
    }
}
