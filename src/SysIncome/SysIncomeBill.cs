/*
 * Refuses changes to source documents whose system-income summary has already been checked.
 * CallExternalCmd chooses a branch by the document's entity ID and finds the link record in
 * factory 2275296 whose column for that document type holds the document's primary key. It then
 * loads the summary in factory 2275293 through the link's sysincomemainid. A summary with checkid
 * above 0 yields a message naming its billno; otherwise the result is an empty string.
 */
using System;
using Jallevex.Core;
using Jallevex.Runtime;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.SysIncome
{
    /// <summary>
    /// 系统收入单据，应收单，免租期，保证金退款，预收单，租赁协议，保证金退款
    /// </summary>
    public class SysIncomeBill : RuntimeBusiLogic, IExternalCmd
    {
        /// <summary>
        /// Seven entity IDs are handled, differing only in the link column searched: cashjnlid,
        /// prejnlid, foregiftid, TollConverterID, ForgiftRefundID, CashJnlCalidID and RefundmentID.
        /// Any other entity type, a missing link or a missing summary returns "". FindFirst means
        /// only the first matching link is checked.
        /// </summary>
        public string CallExternalCmd(EntityObject eo, EntityObject eot, int CmdType, string WebUrl)
        {
            try
            {

                // The branch depends on the object's EntityMap, that is, on the document type
                // rather than on any property value.
                if (eo.EntityMap.EntityID == Convert.ToInt32(424))
                {
                    EntityObject CashJnlCalid = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275296)).FindFirst(" cashjnlid={0} ", eo.PrimaryKeyValue);
                    if (CashJnlCalid != null)
                    {
                        EntityObject SysIncomeMain = EntityObjectFactory.GetInstance(this.Context, 2275293).FindFirst(" id={0} ", CashJnlCalid.GetProperty("sysincomemainid"));
                        // Convert.ToInt32 turns a null checkid into 0, so an unset value counts as
                        // unchecked; checkid 15 blocks, 0 allows.
                        if (SysIncomeMain != null && Convert.ToInt32(SysIncomeMain.GetProperty("checkid")) > 0)
                        {
                            // The message says the linked summary [billno] is already checked and
                            // changes are not allowed.
                            return "该单据关联的系统收入汇总表[" + SysIncomeMain.GetProperty("billno") + "]已审核，不允许进行修改操作！";
                        }

                    }
                }
                else if (eo.EntityMap.EntityID == Convert.ToInt32(746))
                {
                    EntityObject PreJnlCalid = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275296)).FindFirst(" prejnlid={0} ", eo.PrimaryKeyValue);
                    if (PreJnlCalid != null)
                    {
                        EntityObject SysIncomeMain = EntityObjectFactory.GetInstance(this.Context, 2275293).FindFirst(" id={0} ", PreJnlCalid.GetProperty("sysincomemainid"));
                        if (SysIncomeMain != null && Convert.ToInt32(SysIncomeMain.GetProperty("checkid")) > 0)
                        {
                            return "该单据关联的系统收入汇总表[" + SysIncomeMain.GetProperty("billno") + "]已审核，不允许进行修改操作！";
                        }

                    }
                }
                else if (eo.EntityMap.EntityID == Convert.ToInt32(468))
                {
                    EntityObject ForegiftCalid = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275296)).FindFirst(" foregiftid={0} ", eo.PrimaryKeyValue);
                    if (ForegiftCalid != null)
                    {
                        EntityObject SysIncomeMain = EntityObjectFactory.GetInstance(this.Context, 2275293).FindFirst(" id={0} ", ForegiftCalid.GetProperty("sysincomemainid"));
                        if (SysIncomeMain != null && Convert.ToInt32(SysIncomeMain.GetProperty("checkid")) > 0)
                        {
                            return "该单据关联的系统收入汇总表[" + SysIncomeMain.GetProperty("billno") + "]已审核，不允许进行修改操作！";
                        }
                    }
                }
                else if (eo.EntityMap.EntityID == Convert.ToInt32(2275050))
                {
                    EntityObject Tollconvert = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275296)).FindFirst(" TollConverterID={0} ", eo.PrimaryKeyValue);
                    if (Tollconvert != null)
                    {
                        EntityObject SysIncomeMain = EntityObjectFactory.GetInstance(this.Context, 2275293).FindFirst(" id={0} ", Tollconvert.GetProperty("sysincomemainid"));
                        if (SysIncomeMain != null && Convert.ToInt32(SysIncomeMain.GetProperty("checkid")) > 0)
                        {
                            return "该单据关联的系统收入汇总表[" + SysIncomeMain.GetProperty("billno") + "]已审核，不允许进行修改操作！";
                        }
                    }
                }
                else if (eo.EntityMap.EntityID == Convert.ToInt32(965))
                {
                    EntityObject ForegiftRefund = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275296)).FindFirst(" ForgiftRefundID={0} ", eo.PrimaryKeyValue);
                    if (ForegiftRefund != null)
                    {
                        EntityObject SysIncomeMain = EntityObjectFactory.GetInstance(this.Context, 2275293).FindFirst(" id={0} ", ForegiftRefund.GetProperty("sysincomemainid"));
                        if (SysIncomeMain != null && Convert.ToInt32(SysIncomeMain.GetProperty("checkid")) > 0)
                        {
                            return "该单据关联的系统收入汇总表[" + SysIncomeMain.GetProperty("billno") + "]已审核，不允许进行修改操作！";
                        }
                    }
                }
                else if (eo.EntityMap.EntityID == Convert.ToInt32(2274909))
                {
                    // This branch matches CashJnlCalidID, a different column from the cashjnlid
                    // searched for entity 424.
                    EntityObject FinanceCalid = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275296)).FindFirst(" CashJnlCalidID={0} ", eo.PrimaryKeyValue);
                    if (FinanceCalid != null)
                    {
                        EntityObject SysIncomeMain = EntityObjectFactory.GetInstance(this.Context, 2275293).FindFirst(" id={0} ", FinanceCalid.GetProperty("sysincomemainid"));
                        if (SysIncomeMain != null && Convert.ToInt32(SysIncomeMain.GetProperty("checkid")) > 0)
                        {
                            return "该单据关联的系统收入汇总表[" + SysIncomeMain.GetProperty("billno") + "]已审核，不允许进行修改操作！";
                        }

                    }
                }
                else if (eo.EntityMap.EntityID == Convert.ToInt32(544))
                {
                    EntityObject FinanceCalid = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275296)).FindFirst(" RefundmentID={0} ", eo.PrimaryKeyValue);
                    if (FinanceCalid != null)
                    {
                        EntityObject SysIncomeMain = EntityObjectFactory.GetInstance(this.Context, 2275293).FindFirst(" id={0} ", FinanceCalid.GetProperty("sysincomemainid"));
                        if (SysIncomeMain != null && Convert.ToInt32(SysIncomeMain.GetProperty("checkid")) > 0)
                        {
                            return "该单据关联的系统收入汇总表[" + SysIncomeMain.GetProperty("billno") + "]已审核，不允许进行修改操作！";
                        }

                    }
                }

                // An empty string is the only result that lets the change proceed.
                return "";
            }
            catch (System.Exception exc)
            {
                // Failures are logged with CmdType and returned as a non-empty message prefixed as
                // a sync error, so lookup errors come back as a result string, not an exception.
                BaseFunc.WriteLog("SysIncomeBill", "CmdType:" + CmdType.ToString() + "异常信息：" + exc.Message);
                return "同步操作主数据系统异常：" + exc.Message;
            }
        }

    }
}
