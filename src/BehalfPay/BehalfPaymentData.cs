/*
 * Validates behalf-payment bills at save, uncheck and delete time. Each override runs the base
 * validation first and adds its own rules only when that passes. Saving enforces the bank payment
 * note where the share-center port applies and blocks bills already transferred. For non-prepaid
 * bills without a positive PayType, saving also calls CheckAmount. CheckAmount totals, per
 * configured collection toll item, the checked income since a start date and what other bills
 * already paid out or moved to income, then rejects detail lines that would exceed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Jallevex.Core;
using System.Web;
using Jallevex.Runtime.BusiLogic;
using Jallevex.ExtendPort.Data.ShareCenter;
using Jallevex.Common;
using Jallevex.Framework;
namespace Jallevex.ExtendPort.Data.BehalfPay
{
    /// <summary>
    /// Failures are reported by returning false with the reason written into the ref message
    /// string.
    /// </summary>
    public class BehalfPaymentData : RuntimeBusiLogic
    {

        public override bool SaveValidate(EntityObject eo, ref string strMessage)
        {
            bool res = base.SaveValidate(eo, ref strMessage);

            if (res)
            {

                #region 检查银行付款备注
                // The note rules apply only when the share-center check passes and the entity map
                // actually has a BankDescription column, so entities without that column skip them
                // entirely.
                if (BaseFunc.isShareCenterPort(Context, 0) && eo.EntityMap.GetDataEntityCol("BankDescription") != null)
                {
                    if (string.IsNullOrEmpty(eo.GetProperty("BankDescription").ToString()))
                    {
                        strMessage = "必须录入银行付款备注";
                        return false;
                    }
                    // The limit counts string characters: a 15-character note passes, a
                    // 16-character one is rejected.
                    if (eo.GetProperty("BankDescription").ToString().Length > 15)
                    {
                        strMessage = "银行付款备注不允许超过15个字";
                        return false;
                    }
                }
                #endregion

                #region 检查单据是否已经传送工单
                if (Convert.ToBoolean(BaseFunc.isNull(eo.GetProperty("isTrans"), false)))
                {
                    strMessage = @"单据已传送工单,不能修改";
                    return false;
                }
                #endregion
                // A missing PayType column or a PayType of zero or less selects the balance check;
                // a positive PayType skips it.
                if (eo.EntityMap.GetDataEntityCol("PayType") == null || Convert.ToInt32(BaseFunc.isNull(eo.GetProperty("PayType"), 0)) <= 0)//只有从增值收款页面保存则这个属性为空
                {
                    //保存时:若单据为预付冲减非预付,检查代收的房间是否已存在交易单据,存在单据则不能保存当前单据
                    if (!Convert.ToBoolean(BaseFunc.isNull(eo.GetProperty("isPrePay"), false)))
                    {
                        // The organization of the bill being saved decides which toll items and
                        // start date CheckAmount uses.
                        if (!CheckAmount(eo, Convert.ToInt32(eo.GetProperty("OrganizationID")), ref strMessage)) return false;
                    }
                }
            }
            return res;
        }

        protected override bool CheckValidate(EntityObject eo, bool IsCheck, ref string strMessage)
        {
            bool res = base.CheckValidate(eo, IsCheck, ref strMessage);
            if (res)
            {
                // Only the uncheck path adds rules here; checking relies on the base validation
                // alone.
                if (!IsCheck)
                {

                    // A CheckID of zero means the bill was never checked, so there is nothing to
                    // reverse.
                    if (Convert.ToInt32(eo.GetProperty("CheckID")) == 0)
                    {
                        strMessage = String.Format("该单据没有审核，不能反审核");
                        return false;
                    }
                    // Either transfer flag being set is enough to refuse unchecking.
                    if (Convert.ToBoolean(eo.GetProperty("isTrans")) || Convert.ToBoolean(eo.GetProperty("isTrans2")))
                    {
                        strMessage = String.Format("该单据已传送,不能反审核");
                        return false;
                    }

                }
            }
            return res;
        }
        protected override bool DeleteValidate(EntityObject eo, ref string strMessage)
        {
            bool res = base.DeleteValidate(eo, ref strMessage);
            // The image call runs only after the base delete validation succeeded.
            if (res && eo != null)
            {

                // Any exception from the dynamically loaded call is swallowed, so it can never
                // change the returned validation result.
                try
                {
                    CreateInstance("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.ShareCenter.ImageData").Invoke("FobidImageUpload", new object[] { eo.EntityMap.EntityID, eo.GetProperty("BillNo").ToString() }); ;
                }
                catch
                {
                }



            }
            return res;
        }

        /// <summary>
        /// 检查对应代收房间是否已生成金额或关联了交易单据
        /// </summary>
        /// <param name="strMesssage"></param>
        /// <returns></returns>
        protected bool CheckAmount(EntityObject eo, int OrgID, ref string strMesssage)
        {
            //获取配置配置,代收的款项项目
            List<int> itemids = ShareCenter.Common.GetCollectionPaymentTollItems(Context, OrgID);
            // With no configured toll items the whole check is skipped and the method returns
            // true.
            if (itemids.Count > 0)
            {
                //获取对应账套期初后第一张审核的预付单据
                DateTime begindate = ShareCenter.Common.GetCollectionPaymentDate(Context, OrgID);
                // FindFirst takes the first checked bill of the organization that the lookup
                // returns; its date replaces the configured start date.
                EntityObject prepayeo = EntityObjectFactory.GetInstance(Context, (int)EntityID.BehalfPayment).FindFirst("OrganizationID={0} and CheckID>0", OrgID);
                if (prepayeo != null)
                {
                    // The start moves to the day after that bill, e.g. a bill dated the 10th makes
                    // income count from the 11th onward.
                    begindate = Convert.ToDateTime(prepayeo.GetProperty("Date")).AddDays(1);
                }
                // The query returns one row per configured item. Amount is checked cash, bank and
                // prepaid journal income for houses in the organization from the start date on,
                // plus other cash journals and the balance detail rows keyed by the found bill's
                // primary key (0 when none). PayAmount and IncomeAmount sum every other bill of
                // the organization, excluding this one by its primary key. Format slots are: item
                // list, organization, this bill's key, start date, and the found bill's key.
                NativeQueryCommand command = new NativeQueryCommand();
                //以预付的款项(jzTollItem)左关联取预付冲减或非预付的金额
                //以预付的款项(jzTollItem)左关联取交费金额 
                string sql = String.Format(@"

Declare @OrgID int
Declare @BeginDate DateTime
select @OrgID={1}
select @BeginDate='{3}'

SELECT ID INTO #tempItem FROM jzTollItem WHERE ID IN ({0})

SELECT a.ID,ISNULL(t.Amount,0) AS Amount,ISNULL(v.PayAmount,0) AS PayAmount,ISNULL(v.IncomeAmount,0) AS IncomeAmount FROM jzTollItem a
LEFT JOIN 
(
     SELECT TollItemID,SUM(Amount) AS Amount
     FROM (
     SELECT  b.TollItemID,a.Amount FROM jzCashJnlGeneralTollItem a LEFT JOIN jzGeneralToll b ON a.GeneralTollID =b.ID LEFT JOIN jzhouse h ON b.HouseID=h.ID  LEFT JOIN #tempItem i ON b.TollItemID=i.ID LEFT JOIN jzCashJnl t ON a.CashJnlID=t.ID WHERE h.OrganizationID=@OrgID and i.ID>0 AND a.IncomeDate>=@BeginDate AND t.checkID>0
     UNION ALL
     SELECT  b.TollItemID,a.Amount FROM jzCashJnlMeterTollItem a LEFT JOIN jzMeterToll b ON a.meterTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i ON b.TollItemID=i.ID LEFT JOIN jzCashJnl t ON a.CashJnlID=t.ID WHERE h.OrganizationID=@OrgID AND i.ID>0 AND a.IncomeDate>=@BeginDate AND t.checkID>0
       UNION ALL
     SELECT  b.TollItemID,a.Amount FROM jzCashJnlTempTollItem a LEFT JOIN jzTempToll b ON a.TempTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i ON b.TollItemID=i.ID LEFT JOIN jzCashJnl t ON a.CashJnlID=t.ID  WHERE h.OrganizationID=@OrgID AND i.ID>0 AND a.IncomeDate>=@BeginDate AND t.checkID>0
     UNION ALL
       SELECT  b.TollItemID,a.Amount FROM jzBankJnlGeneralTollItem a LEFT JOIN jzGeneralToll b ON a.GeneralTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i  ON b.TollItemID=i.ID  LEFT JOIN jzBankJnl t ON a.BankJnlID=t.id WHERE h.OrganizationID=@OrgID and i.ID>0 AND a.IncomeDate>=@BeginDate AND t.Amount<>0 AND t.checkID>0
     UNION ALL
     SELECT  b.TollItemID,a.Amount FROM jzBankJnlMeterTollItem a LEFT JOIN jzMeterToll b ON a.meterTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i ON b.TollItemID=i.ID LEFT JOIN jzBankJnl t ON a.BankJnlID=t.id WHERE h.OrganizationID=@OrgID and i.ID>0 AND a.IncomeDate>=@BeginDate AND t.Amount<>0 AND t.checkID>0
       UNION ALL
     SELECT  b.TollItemID,a.Amount FROM jzBankJnlTempTollItem a LEFT JOIN jzTempToll b ON a.TempTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i ON b.TollItemID=i.ID  LEFT JOIN jzBankJnl t ON a.BankJnlID=t.id WHERE h.OrganizationID=@OrgID and i.ID>0 AND a.IncomeDate>=@BeginDate AND t.Amount<>0 AND t.checkID>0
     UNION ALL
   SELECT  b.TollItemID,a.Amount FROM jzPreJnlGeneralTollItem a LEFT JOIN jzGeneralToll b ON a.GeneralTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i ON b.TollItemID=i.ID  LEFT JOIN jzPreJnl t ON a.PreJnlID=t.id WHERE h.OrganizationID=@OrgID and i.ID>0 AND a.IncomeDate>=@BeginDate AND t.checkID>0
     UNION ALL
     SELECT  b.TollItemID,a.Amount FROM jzPreJnlMeterTollItem a LEFT JOIN jzMeterToll b ON a.meterTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i ON b.TollItemID=i.ID LEFT JOIN jzPreJnl t ON a.PreJnlID=t.id WHERE h.OrganizationID=@OrgID and i.ID>0 AND a.IncomeDate>=@BeginDate AND t.checkID>0
       UNION ALL
     SELECT  b.TollItemID,a.Amount FROM jzPreJnlTempTollItem a LEFT JOIN jzTempToll b ON a.TempTollID =b.ID  LEFT JOIN jzhouse h ON b.HouseID=h.ID LEFT JOIN #tempItem i ON b.TollItemID=i.ID LEFT JOIN jzPreJnl t ON a.PreJnlID=t.id WHERE h.OrganizationID=@OrgID and i.ID>0 AND a.IncomeDate>=@BeginDate AND t.checkID>0
       Union all
     Select  a.TollItemID,a.Amount From jzOtherCashJnl a left join jzTollItem i on a.TollItemID=i.id WHERE a.OrganizationID=@OrgID and i.ID>0 AND a.Date>=@BeginDate AND a.checkID>0

    union all
        select  a.TollItemID,a.BalanceAmount as Amount from jzBehalfPaymentBalDetail a left join jzBehalfPaymentBal b on a.BehalfPaymentBalID=b.ID where b.ID={4}


     ) t GROUP BY t.TollItemID
)
t ON a.ID=t.TollItemID
LEFT JOIN (
SELECT b.TollItemID,SUM(b.CurPayAmount) AS PayAmount,SUM(b.CurIncomeAmount) AS IncomeAmount 
FROM jzBehalfPayment a LEFT JOIN jzBehalfPayDetail b ON a.id=b.BehalfPaymentID 
WHERE a.OrganizationID=@OrgID AND a.ID<>{2}
GROUP BY b.TollItemID


) v ON a.ID=v.TollItemID
LEFT JOIN #tempItem i ON a.ID=i.ID
WHERE i.ID>0


DROP TABLE #tempItem
", String.Join(",", itemids.Select(i => i.ToString()).ToArray()), OrgID, eo.PrimaryKeyValue, begindate.ToString("yyyy-MM-dd"), prepayeo?.PrimaryKeyValue ?? 0);
                // The built SQL is passed through GetViewSql before execution, and the temporary
                // item table is dropped at the end of the same batch.
                command.CommandText = BaseFunc.GetViewSql(Context, sql);
                DataTable dt = Context.GetDataTableFromDataStore(command);

                // Only detail lines of this bill are tested, one at a time; the first failing line
                // stops the check.
                foreach (EntityObject eod in eo.GetChildEntityObjects((int)EntityID.BehalfPaymentDetail))
                {
                    // Lines whose current pay and income amounts are both zero or negative are not
                    // checked.
                    if (Convert.ToDecimal(BaseFunc.isNull(eod.GetProperty("CurPayAmount"), 0)) > 0 || Convert.ToDecimal(BaseFunc.isNull(eod.GetProperty("CurIncomeAmount"), 0)) > 0)
                    {
                        // Rows are matched by comparing the item ID as text; an item missing from
                        // the result leaves dr null and the line passes.
                        DataRow dr = dt.AsEnumerable().FirstOrDefault(i => i["ID"].ToString() == eod.GetProperty("TollitemID").ToString());
                        // Example: income 1000, others paid 600 and moved 100, this line pays 250
                        // and moves 100, totaling 1050, which is more than 1000 and fails. With
                        // 200 and 100 the total equals 1000 and passes.
                        if (dr != null && Convert.ToDecimal(BaseFunc.isNull(dr["Amount"], 0)) < Convert.ToDecimal(BaseFunc.isNull(dr["PayAmount"], 0)) + Convert.ToDecimal(BaseFunc.isNull(dr["IncomeAmount"], 0)) + Convert.ToDecimal(BaseFunc.isNull(eod.GetProperty("CurPayAmount"), 0)) + Convert.ToDecimal(BaseFunc.isNull(eod.GetProperty("CurIncomeAmount"), 0)))
                        {
                            // The message names the offending toll item through its related
                            // object's string form.
                            strMesssage = String.Format("{0}的代付金额与转收入金额不能大于余额", eod.GetRelatedObject("TollItemID").ToString());
                            return false;
                        }
                    }
                }

            }
            // Reaching here means no line exceeded its item's income.
            return true;
        }

    }
}
