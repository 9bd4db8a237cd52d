/*
 * Turns bill data into accounting voucher messages of type easVoucher. A SQL query works out the
 * leftover output tax on settled prepayments. Header and entry builders map DataRows to voucher
 * fields, and rule objects from the entity layer choose each entry's account, summary text and
 * ledger dimensions. GetVoucherExportData builds one balanced voucher per row: debit the full
 * amount, credit the net amount, credit the tax. GetTollEntry instead merges rows into shared
 * entries through a caller-owned Hashtable keyed by entry content. Both paths ask
 * GetColIDByEntityID which row column holds a given entity's key, so rows must carry those ID
 * columns.
 */
using Jallevex.Runtime.BusiLogic;
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Framework;
using Jallevex.Core;
using System.Data;
using Newtonsoft.Json;
using Jallevex.Common;
using Jallevex.BusinessObject.BllService;
using Jallevex.DAL;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Collections;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 中台调账转凭证
    /// </summary>
    public partial class VoucherTrans : RuntimeBusiLogic
    {


        #region 收款原类型凭证处理
        #region 收款单数据获取    
        /// <summary>
        /// 预收单
        /// </summary>
        /// <returns></returns>
        private DataTable GetPreJnlCancelTaxAdjust(List<int> lstJnl, int OrgID)
        {
            // For each prepayment and toll item, this takes the tax booked on receipt, subtracts
            // tax on amounts since consumed (general, meter and temporary tolls) and tax refunded,
            // and returns the negated remainder as a row with bill type 746. Amounts with
            // isAfterAmount=0 use a flat 6% inclusive rate under toll item 0; others use the
            // stored item tax or the item's highest TaxRate. Example: 1060 received gives 60.00
            // tax, 530 consumed gives 30.00, no refund, so TaxAmount is -30.00. Rows netting to
            // zero are dropped.
            string sql = string.Format(
            @"
select  746 as BillType,1 as isTaxAdjust,year(b.IncomeDate) as Year,Month(b.IncomeDate) as Month

,P.PreparerID,P.EditorID, 
	                P.ExchangeRate,P.CurrencyID ,
	                P.CheckID
,P.[Description],p.CustomerID 
,E.Name AS PreparerName,	                
	                ISNULL(ct.CustomerTypeID,0) AS CustomerTypeID,
0 as HOuseID,'' AS HouseNumber,p.BillNO+'_TaxAdjust' as BillNo,
	                ISNULL(Ct.Number,'') AS CustomerNumber,ISNULL(Ct.Name,'') AS CustomerName,
	                ISNULL(D.Number,'') AS TollItemNumber,ISNULL(D.Name,'') AS TollItemName,
	                ISNULL(F.ID,0) AS OrgID,ISNULL(F.Number,'') AS OrgNumber,ISNULL(F.Name,'') AS OrgName,
	                      ISNULL(I.Number,'') AS CurrencyNumber,ISNULL(I.Name,'') AS CurrencyName,
	               0 AS BuildID,'' AS BuildNumber,'' AS BuildName,
	                0 AS CommunityID,'' AS CommunityNumber,'' AS CommunityName,
	                '' AS CostCenter,'' AS CostCenterName,
	                P.SettleAccountID,ISNULL(N.Name,'') AS SettleAccountName,
	                P.SettleTypeID,ISNULL(L.Name,'') AS SettleTypeName,
	                P.InvoiceNumber,P.TransNo
    ,case when ct.CustomerTypeID in (2,4) then 1 else 0 end as isCompany,
  ' ' AS UnitName,' ' AS UnitNumber,0 as Price,b.IncomeDate as Date,
 a.PreJnlID,p.ID,a.TollItemID,0-(a.TaxAmount-isnull(b.Taxamount,0)-isNull(c.TaxAmount,0)) as  TaxAmount

from
(
select PreJnlID,TollItemID,Sum(taxAmount) as TaxAmount from (
select b.TaxAmount,a.ID as PreJnlID,b.TollItemID from jzPreJnl  a left join jzPrjJnlTollItem b on a.ID=b.PreJnlID where a.isAfterAmount=1 and a.Settled=1 {0}  {4} {5}
union all
select ROUND(a.Amount * 0.06 / 1.06,2) as TaxAmount,a.ID as PreJnlID,0 as TollItemID  from jzPreJnl  a where a.isAfterAmount=0 and a.Settled=1 {0}
) t group by preJnlID,TollItemID

)
a left join 
(
select PreJnlID,TollItemID,Sum(TaxAmount) as TaxAmount,Max(IncomeDate) as IncomeDate from (
   select a.PreJnlID,case when b.IsAfterAmount=0 then 0 else t.TollItemID end as TollItemID
,CASE WHEN b.IsAfterAmount=0  THEN ROUND(a.amount * 0.06 / 1.06,2) else 
        ROUND(a.amount * isNull(c.TaxRate,0) / (1+isNull(c.TaxRate,0)),2) 
end AS TaxAmount ,IncomeDate

from jzPreJnlGeneralTollItem a left join jzPreJnl b on a.PreJnlID=b.ID left join jzGeneralToll t on a.GeneralTollID=t.ID 
   left join (select Max(TaxRate)/100.00 as  TaxRate,TollItemID,PreJnlID from jzPrjJnlTollItem group by PreJnlID,TollItemID) c on a.PreJnlID=c.PreJnlID and t.TollItemID=c.TollItemID
    where 1=1 {1}    {2} {3}

union all
   select a.PreJnlID,case when b.IsAfterAmount=0 then 0 else t.TollItemID end as TollItemID,CASE WHEN b.IsAfterAmount=0  THEN ROUND(a.amount * 0.06 / 1.06,2) else 
        ROUND(a.amount * isNull(c.TaxRate,0) / (1+isNull(c.TaxRate,0)),2) 
end AS TaxAmount,IncomeDate from jzPreJnlMeterTollItem a left join jzPreJnl b on a.PreJnlID=b.ID left join jzMeterToll t on a.MeterTollID=t.ID 
   left join (select Max(TaxRate)/100.00 as  TaxRate,TollItemID,PreJnlID from jzPrjJnlTollItem group by PreJnlID,TollItemID) c on a.PreJnlID=c.PreJnlID and t.TollItemID=c.TollItemID
 where 1=1 {1}  {2} {3}


union all

   select a.PreJnlID,case when b.IsAfterAmount=0 then 0 else t.TollItemID end as TollItemID
	                ,CASE WHEN b.IsAfterAmount=0  THEN ROUND(a.amount * 0.06 / 1.06,2) else 
        ROUND(a.amount * isNull(c.TaxRate,0) / (1+isNull(c.TaxRate,0)),2) 
end AS TaxAmount,IncomeDate from jzPreJnlTempTollItem a left join jzPreJnl b on a.PreJnlID=b.ID left join jzTempToll t on a.TempTollID=t.ID 
   left join (select Max(TaxRate)/100.00 as  TaxRate,TollItemID,PreJnlID from jzPrjJnlTollItem group by PreJnlID,TollItemID) c on a.PreJnlID=c.PreJnlID and t.TollItemID=c.TollItemID
 where 1=1 {1}  {2} {3}


)t Group by PreJnlID,TollItemID

) b on a.PreJnlID=b.PreJnlID and a.TollItemID=b.TollItemID
left join 
(

select a.PreJnlID,isNull(d.TollItemID,0) as TollItemID
,Sum(case when b.isAfterAmount=0 then Round(isNull(c.Amount,a.Amount)*0.06/1.06,2)  else  ISNULL(c.TaxAmount,a.TaxAmount) end) AS TaxAmount
  from
jzRefundmentDetail a left join jzPreJnl b on b.ID=a.PreJnlID
 left join jzRefundmentTollItemDetail c on a.ID=c.RefundmentDetailID 
 left join jzPrjJnlTollItem d on d.id=c.PrjJnlTollItemID
where 1=1 {1}    {6} {7}
group by a.PreJnlID,isNull(d.TollItemID,0) 

) c on a.PreJnlID=c.PreJnlID and a.TollItemID=c.TollItemID


left join jzPreJnl p on a.PreJnlID=p.ID
left join jzCustomer ct on p.CustomerID=ct.ID
left join jzSysuser e on p.PreparerID=e.ID
left join jzTollitem d on a.TollItemID=d.ID
left join jzOrganization f on ct.OrganizationID=f.ID
      LEFT JOIN jzSettleType AS L ON P.SettleTypeID=L.ID
                LEFT JOIN jzSettleAccount AS N ON P.SettleAccountID=N.ID
  LEFT JOIN jzCurrency AS I ON P.CurrencyID=I.ID
where a.TaxAmount-isnull(b.Taxamount,0)-isNull(c.TaxAmount,0)<>0 --and b.Taxamount <>0
 
 

 
",

string.Format(" and a.ID in ({0})", string.Join(",", lstJnl.ToArray())),
string.Format(" and b.ID in ({0})", string.Join(",", lstJnl.ToArray())),
Common.GetCollectionPaymentFilter(Context, OrgID).Replace("A.TollItemID", "t.TollItemID"),
Common.GetNotTransItemFilter(Context, OrgID).Replace("A.TollItemID", "t.TollItemID"),
Common.GetCollectionPaymentFilter(Context, OrgID).Replace("A.TollItemID", "b.TollItemID"),
Common.GetNotTransItemFilter(Context, OrgID).Replace("A.TollItemID", "b.TollItemID"),
Common.GetCollectionPaymentFilter(Context, OrgID).Replace("A.TollItemID", "d.TollItemID"),
Common.GetNotTransItemFilter(Context, OrgID).Replace("A.TollItemID", "d.TollItemID")

            );


            // The query text embeds lstJnl directly in IN lists, so at least one ID is required.
            // Each filter fragment's A.TollItemID is rewritten to the alias (t, b or d) of the
            // subquery it is placed in.
            return Common.GetData(Context, sql);
        }
        #endregion
        /// <summary>
        /// 获取凭证头部
        /// </summary>
        /// <param name="row">主要的dataRow</param>
        /// <returns></returns>
        private easVoucher GetVoucherBill(DataRow row, string orgCode, string voucherType, Dictionary<int, string> user, string DefUser = "")
        {
            // Only the header is filled here; callers add the entries. SourceSystem and the three
            // flags are fixed strings.
            easVoucher voucherBill = new easVoucher();
            voucherBill.SourceSystem = "SCC_JZ";
            voucherBill.IsSubmit = "0";
            voucherBill.IsCancel = "0";
            voucherBill.IsCashFlow = "0";
            voucherBill.OrgCode = orgCode;
            // Date and BizDate both come from the row's Date; a DBNull there makes
            // Convert.ToDateTime throw.
            voucherBill.Date = Convert.ToDateTime(row["Date"]).ToString("yyyy-MM-dd");
            voucherBill.BizDate = Convert.ToDateTime(row["Date"]).ToString("yyyy-MM-dd");
            voucherBill.Year = Convert.ToString(row["Year"]);
            voucherBill.Month = Convert.ToString(row["Month"]);
            voucherBill.VoucherType = voucherType;
            voucherBill.ImgFileCode = "";
            voucherBill.Accessories = "";
            // RefInfo pairs bill type and bill number, e.g. 746 and P001_TaxAdjust give
            // 746_P001_TaxAdjust; GetVoucherExportData uses GroupID in place of BillNo.
            voucherBill.RefInfo = Convert.ToString(row["BillType"])+"_"+ Convert.ToString(row["BillNo"]);
            voucherBill.Abstract = Convert.ToString(row["Description"]);

            // All three roles come from the current context user, not from the row's PreparerID,
            // EditorID or CheckID; a null map or an unmapped user leaves them empty.
            voucherBill.Preparer = user!=null && user.ContainsKey(Context.UserID) ? user[Context.UserID] : "";
            voucherBill.Poster = user != null && user.ContainsKey(Context.UserID) ? user[Context.UserID] : "";
            voucherBill.Checker = user != null && user.ContainsKey(Context.UserID) ? user[Context.UserID] : "";


            // Only Preparer gets a fallback: DefUser when given, else the literal defaultuser.
            // Poster and Checker may stay empty.
            if (voucherBill.Preparer==null||voucherBill.Preparer=="")
            {
                if (DefUser==null||DefUser=="")
                {
                    voucherBill.Preparer = "defaultuser";
                }
                else
                {
                    voucherBill.Preparer = DefUser;
                }
            }

           
            voucherBill.OrgID = Convert.ToString(row["OrgID"]);
            // SourceID reads a GroupID column, so rows passed here need that column besides the
            // ones read above.
            voucherBill.SourceID = Convert.ToString(row["GroupID"]);
            voucherBill.SourceEntityID = Convert.ToString(row["BillType"]);
            voucherBill.BillNo = Convert.ToString(row["BillNo"]);


            return voucherBill;
        }


        /// <summary>
        /// 科目维度字段
        /// </summary>
        /// <param name="htset">参数缓存</param>
        /// <param name="dr">对应行数据</param>
        /// <param name="eoitem">科目维度对象</param>
        /// <returns>科目维度编码集合</returns>
        private DictionaryEntry GetTollItems(Hashtable htset, DataRow dr, EntityObject eoitem)
        {
            // Key starts empty and gains one ItemType_ItemNumber_ segment per resolved dimension;
            // a null rule gives an empty key and an empty list.
            DictionaryEntry result = new DictionaryEntry();
            result.Key = ""; List<easSubItem> lstSubItem = new List<easSubItem>();
            if (eoitem != null)
            {
                EntityObjectList items = eoitem.GetChildEntityObjects(2274221);
                // Sorting by ID fixes the segment order, so the same dimension set always yields
                // the same key, which GetTollEntry uses to merge entries. Example: Customer/C01
                // then Dept/D02 give Customer_C01_Dept_D02_.
                items.Sort("ID", SortDirection.ASC);
                foreach (EntityObject eold in items)
                {
                    // A dimension that cannot be resolved comes back null and is left out of both
                    // the key and the list.
                    easSubItem subitem = GetItemNumber(eold, dr);
                    if (subitem != null)
                    {
                        lstSubItem.Add(subitem);
                        result.Key += subitem.ItemType + "_" + subitem.ItemNumber + "_";
                    }
                }
            }

            result.Value = lstSubItem;
            return result;
        }

        public easSubItem GetItemNumber(EntityObject eod, DataRow dr)
        {
            // ItemEntity 0 marks a fixed dimension whose number and name are stored on the rule;
            // any other value is an entity type whose record is located through the row.
            if (Convert.ToInt32(eod.GetProperty("ItemEntity")) == 0)
            {
                //固定值
                return new easSubItem()
                {
                    ItemType = (string)Convert.ToString(eod.GetProperty("ItemClassName")),
                    ItemNumber = (string)Convert.ToString(eod.GetProperty("ItemNumber")),
                    ItemName = (String)Convert.ToString(eod.GetProperty("ItemName"))
                };

            }
            else
            {
                //取单据字段
                EntityObject eonew = Jallevex.Core.EntityObjectFactory.GetInstance(Context, Convert.ToInt32(eod.GetProperty("ItemEntity"))).FindObject(Convert.ToInt32(dr[GetColIDByEntityID(Convert.ToInt32(eod.GetProperty("ItemEntity")))]));
                // The record ID comes from the row column named by GetColIDByEntityID. The rule's
                // ItemNumber and ItemName hold property names to read from that record, not
                // values. No match returns null, which GetTollItems skips.
                if (eonew != null)
                {
                    return new easSubItem()
                    {
                        ItemType = (string)Convert.ToString(eod.GetProperty("ItemClassName")),
                        ItemNumber = Convert.ToString(eonew.GetProperty(Convert.ToString(eod.GetProperty("ItemNumber")))),
                        ItemName = Convert.ToString(eonew.GetProperty(Convert.ToString(eod.GetProperty("ItemName"))))
                    };
                }
                else
                {
                    return null;
                }
            }
        }

        private void GetTollEntry(easVoucher voucher, Hashtable htEntrys, DataRow dr, Hashtable htset, int EntryType, string ActKey, int TollItemID, string ItemKey, string ExpKey, int FDC, decimal Amount, bool NotHasSum=false, bool isCancelConfirm = false)
        {

            string abstractinfo = ""; string account = ""; string itemkeys = "";
            // A row isCompany of 0 maps to the string True and anything else to False; this string
            // is the suffix of every rule key looked up below.
            string isCompany = dr["isCompany"].ToString() == "0" ? "True" : "False";

            // With NotHasSum the suffix is empty, so rules registered without the company split
            // are the ones matched.
            if (NotHasSum)
            {
                isCompany = "";
            }


            #region 获取科目维度
            List<easSubItem> lstSubItem = new List<easSubItem>();
            // Rule keys join a prefix, the toll item ID and the suffix, e.g. prefix X, item 12 and
            // True give X12True. A missing key leaves the dimensions empty.
            if (htset.ContainsKey(string.Format("{0}{1}{2}", ItemKey, TollItemID, isCompany)))
            {
                DictionaryEntry de = GetTollItems(htset, dr, htset[string.Format("{0}{1}{2}", ItemKey, TollItemID, isCompany)] as EntityObject);
                itemkeys = de.Key.ToString();
                lstSubItem = de.Value as List<easSubItem>;
            }
            #endregion

            #region 获取摘要
            int billtype = 0;
            if (htset.ContainsKey(string.Format("{0}{1}{2}", ExpKey, TollItemID, isCompany)))
            {
                EntityObject eoabstractrule = htset[string.Format("{0}{1}{2}", ExpKey, TollItemID, isCompany)] as EntityObject;
                if (eoabstractrule != null)
                {
                    // The bill type is remapped before the summary template lookup, so derived
                    // bills reuse the template of the bill they stem from.
                    billtype = Convert.ToInt32(dr["BillType"]);

                    // Offset and hedge bills normally use the prepayment template; with
                    // isCancelConfirm they use the matching manual-collection template instead.
                    if (billtype == (int)BillTypeEnum.收冲预收单 || billtype == (int)BillTypeEnum.缴费冲销预收款单 || billtype == (int)BillTypeEnum.对冲单)
                    {
                        //取预收的
                        if (!isCancelConfirm)
                        {
                            billtype = (int)BillTypeEnum.预收款单;
                        }
                        else
                        {
                            if (billtype == (int)BillTypeEnum.收冲预收单) //租售手工收
                            {
                                billtype = (int)BillTypeEnum.租售手工收;
                            }
                            if (billtype == (int)BillTypeEnum.缴费冲销预收款单) //商业物业手工收
                            {
                                billtype = (int)BillTypeEnum.商业物业手工收;
                            }
                            if (billtype == (int)BillTypeEnum.对冲单)
                            {
                                billtype = (int)BillTypeEnum.其它应收手工收;
                            }
                        }
                    }
                    else if (billtype == (int)BillTypeEnum.单据调整 || billtype == (int)BillTypeEnum.追补补收)
                    {
                        billtype = (int)BillTypeEnum.租售手工收;
                    }
                    else if (billtype == (int)BillTypeEnum.缴费调整 || billtype == (int)BillTypeEnum.缴费追补补收)
                    {
                        billtype = (int)BillTypeEnum.商业物业手工收;
                    }
                    else if (billtype == (int)BillTypeEnum.其它应收调整 || billtype == (int)BillTypeEnum.其它应收追补补收)
                    {
                        billtype = (int)BillTypeEnum.其它应收手工收;
                    }


                    // The template is the child of the summary rule whose BillType equals the
                    // remapped type; without one the summary stays empty.
                    EntityObject eobilltype = eoabstractrule.GetChildEntityObjects((int)EntityEnum.easabstractRulebilltype).FindFirst("BillType={0}", new object[] { billtype });
                    if (eobilltype != null)
                    {
                        string model = Convert.ToString(eobilltype.GetProperty("Model"));

                        abstractinfo = GetAbStractInfo(dr, model);


                    }
                }
            }
            #endregion

            #region 获取科目
            // A positive EntityID means the account number is read from the row's related record,
            // using the property named in EntityCol. Otherwise the rule's own Number is the
            // account.
            if (htset.ContainsKey(string.Format("{0}{1}{2}", ActKey, TollItemID, isCompany)))
            {
                EntityObject eoaccoutrule = htset[string.Format("{0}{1}{2}", ActKey, TollItemID, isCompany)] as EntityObject;
                if (eoaccoutrule != null)
                {

                    int EntityID = Convert.ToInt32(eoaccoutrule.GetProperty("EntityID"));

                    if (EntityID > 0)
                    {
                        EntityObject eoacc = Jallevex.Core.EntityObjectFactory.GetInstance(Context, EntityID).FindObject(Convert.ToInt32(dr[GetColIDByEntityID(EntityID)]));
                        account = Convert.ToString(eoacc.GetProperty(Convert.ToString(eoaccoutrule.GetProperty("EntityCol"))));
                    }
                    else
                    {
                        account = Convert.ToString(eoaccoutrule.GetProperty("Number"));
                    }

                }
            }
            #endregion

            #region 获取借贷方方向

            // DC here only records the sign of Amount: 1 for zero or positive, 0 for negative. It
            // feeds the merge key, so positive and negative amounts never merge. The entry's own
            // DC is set from FDC below.
            int DC = 1;
            if (Amount < 0)
            {
                DC = 0;
            }

            #endregion

            #region 汇总分录
            easVoucherEntry ventry = null;


            // Entries merge only when type, summary, account, dimension key, side and sign all
            // match. Example: two rows of 100 and 50 with FDC 0 and equal keys give one entry with
            // AmountFor and DebitAmount 150.
            string keys = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", EntryType, abstractinfo, account, itemkeys, FDC, 0, DC);
            // htEntrys holds the same object that is already in voucher.Details, so adding to it
            // here updates the voucher. The subledger keeps the first row's BillNo and date.
            if (htEntrys.ContainsKey(keys))
            {
                ventry = htEntrys[keys] as easVoucherEntry;
                ventry.AmountFor = (Convert.ToDecimal(ventry.AmountFor) + Amount).ToString();
                ventry.SubLedgers[0].Amount = (Convert.ToDecimal(ventry.SubLedgers[0].Amount) + Amount).ToString();

                // FDC 0 is the debit side and any other value the credit side; only that side's
                // amount grows.
                if (FDC == 0) //借方取借方字段,贷方取贷方字段
                {
                    ventry.DebitAmount = (Convert.ToDecimal(ventry.DebitAmount) + Amount).ToString();
                }
                else
                {
                    ventry.CreditAmount = (Convert.ToDecimal(ventry.CreditAmount) + Amount).ToString();
                }

            }
            else
            {
                ventry = new easVoucherEntry();
                ventry.ExchangeRate = dr["ExchangeRate"].ToString();
                ventry.Unit = dr["UnitName"].ToString();
                ventry.Price = dr["Price"].ToString();
                ventry.Qty = "";
                ventry.Currency = dr["CurrencyNumber"].ToString();
                ventry.Account = account;
                ventry.EntryAbstract = abstractinfo;
                ventry.AmountFor = Amount.ToString();


                #region 构造行对象


                // FDC decides side and DC: 0 gives debit with DC 1, anything else gives credit
                // with DC -1. Amount is stored with its sign.
                if (FDC == 0)
                {
                    ventry.DebitAmount = Amount.ToString(); //借方取借方字段,贷方取贷方字段
                    ventry.DC = "1";
                    ventry.CreditAmount = "0";
                }
                else
                {
                    ventry.CreditAmount = Amount.ToString();
                    ventry.DC = "-1";
                    ventry.DebitAmount = "0";
                }


                // A single subledger carries the dimensions; rows merged later add only to its
                // Amount.
                easSubLedger subLedger = new easSubLedger();
                subLedger.BillNo = dr["BillNo"].ToString();
                subLedger.BizDate = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
                subLedger.SettleNumber = "";
                subLedger.SettleType = "";
                subLedger.SubType = "0";
                subLedger.Amount = Amount.ToString();
                subLedger.Items = lstSubItem;
                ventry.SubLedgers.Add(subLedger);

                // Registering the entry under its key lets later calls sharing this htEntrys find
                // it and grow it.
                htEntrys[keys] = ventry;

                voucher.Details.Add(ventry);
                #endregion

            }

            #endregion









        }

        #region 获取会计凭证报文
        /// <summary>
        /// Builds one voucher per row with a debit entry, a credit entry and an optional tax entry;
        /// an empty or null table gives an empty list.
        /// </summary>
        private List<easVoucher> GetVoucherExportData(DataTable dtExportData, EntityObject eoschme, EntityObject objItem, string voucherType, string orgCode)
        {
            List<easVoucher> lstVoucher = new List<easVoucher>();
            // User names are looked up in the map that userConfig stores under this scheme's
            // primary key.
            Dictionary<int, string> user = userConfig[(int)eoschme.PrimaryKeyValue];

            if (dtExportData != null && dtExportData.Rows.Count > 0)
            {

                #region 获取主要结构


                foreach (DataRow dr in dtExportData.Rows)
                {
                    easVoucher voucherBill = new easVoucher();
                    voucherBill.SourceSystem = "SCC_JZ";
                    voucherBill.IsSubmit = "0";
                    voucherBill.IsCancel = "0";
                    voucherBill.IsCashFlow = "0";
                    voucherBill.OrgCode = orgCode;
                    voucherBill.Date = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
                    voucherBill.BizDate = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
                    voucherBill.Year = Convert.ToString(dr["Year"]);
                    voucherBill.Month = Convert.ToString(dr["Month"]);
                    voucherBill.VoucherType = voucherType;
                    voucherBill.ImgFileCode = "";
                    voucherBill.Accessories = "";
                    // RefInfo here is BillType_GroupID, so all vouchers of one group share it.
                    voucherBill.RefInfo = Convert.ToString(dr["BillType"]) + "_" + Convert.ToString(dr["GroupID"]);
                    voucherBill.Abstract = Convert.ToString(dr["Description"]);

                    // Unlike GetVoucherBill, the three roles come from the row's own PreparerID,
                    // EditorID and CheckID; only Preparer falls back to defaultuser.
                    voucherBill.Preparer = (user!=null && user.ContainsKey(Convert.ToInt32(dr["PreparerID"]))) ? user[Convert.ToInt32(dr["PreparerID"])] : "";
                    voucherBill.Poster = (user != null && user.ContainsKey(Convert.ToInt32(dr["EditorID"]))) ? user[Convert.ToInt32(dr["EditorID"])] : "";
                    voucherBill.Checker = (user != null && user.ContainsKey(Convert.ToInt32(dr["CheckID"]))) ? user[Convert.ToInt32(dr["CheckID"])] : "";
                    if (voucherBill.Preparer == null || voucherBill.Preparer == "")
                    {
                        voucherBill.Preparer = "defaultuser";
                    }

                    voucherBill.OrgID = Convert.ToString(dr["OrgID"]);
                    voucherBill.SourceID = Convert.ToString(dr["GroupID"]);
                    voucherBill.SourceEntityID = Convert.ToString(dr["BillType"]);
                    voucherBill.BillNo = Convert.ToString(dr["BillNo"]);

                    // VoucherNo is the 1-based position in this call's result list, so numbering
                    // restarts with each call.
                    voucherBill.VoucherNo = (lstVoucher.Count+1).ToString();

                    #endregion
                    #region 分录1:借方 应收，其它业务收入，预收
                    // The debit entry carries the full row Amount. With isTax the lines balance as
                    // Amount = net + tax, e.g. Amount 106 and TaxAmount 6 give debit 106, credit
                    // 100 and tax 6. Without isTax, debit and credit are both 106.
                    easVoucherEntry sendentry = GetVoucherEntry(Convert.ToInt32(objItem.GetProperty("DebitSubject")), Convert.ToInt32(objItem.GetProperty("DebitAbstractID")), Convert.ToInt32(objItem.GetProperty("DebitAccItemID")), dr);
                    sendentry.AmountFor = Convert.ToString(dr["Amount"]);
                    sendentry.DC = "1";//借方为1
                    sendentry.DebitAmount = sendentry.AmountFor; //借方取借方字段,贷方取贷方字段
                    sendentry.CreditAmount = "0";

                    #endregion

                    #region 分录2:贷方  销项税额，金额 通过每个objitem的贷方科目金额字段获取
                    easVoucherEntry recventry = GetVoucherEntry(Convert.ToInt32(objItem.GetProperty("CreditAcc")), Convert.ToInt32(objItem.GetProperty("CreditAbstractID")), Convert.ToInt32(objItem.GetProperty("CreditAccItemID")), dr);
                    // A DBNull Amount or TaxAmount counts as 0 in the credit amount.
                    if ((bool)eoschme.GetProperty("isTax"))
                    {
                        recventry.AmountFor =  (Convert.ToDecimal(BaseFunc.isNull(dr["Amount"], 0)) - Convert.ToDecimal(BaseFunc.isNull(dr["TaxAmount"],0))).ToString();
                    }
                    else
                    {
                        recventry.AmountFor = Convert.ToDecimal(BaseFunc.isNull(dr["Amount"], 0)).ToString();
                    }

                    
                    
                    recventry.DC = "-1";//贷方为-1
                    recventry.CreditAmount = recventry.AmountFor; //借方取借方字段,贷方取贷方字段
                    recventry.SubLedgers[0].Amount = recventry.AmountFor;
                    recventry.DebitAmount = "0";

                    #endregion
                    #region 分录3：销项税额
                    // The tax entry is built and added only when the scheme's isTax flag is set,
                    // so each voucher has two or three entries.
                    easVoucherEntry taxentry = null;

                    if ((bool)eoschme.GetProperty("isTax"))
                    {
                        taxentry = GetVoucherEntry(Convert.ToInt32(objItem.GetProperty("TaxSubject")), Convert.ToInt32(objItem.GetProperty("TaxAbstractID")), Convert.ToInt32(objItem.GetProperty("TaxAccItemID")), dr);
                        taxentry.AmountFor = Convert.ToString(dr["TaxAmount"]);
                        taxentry.DC = "-1";//贷方为-1
                        taxentry.CreditAmount = taxentry.AmountFor; //借方取借方字段,贷方取贷方字段
                        taxentry.SubLedgers[0].Amount = taxentry.AmountFor;
                        taxentry.DebitAmount = "0";
                    }
                    #endregion
                    voucherBill.Details.Add(sendentry);
                    voucherBill.Details.Add(recventry);
                    if ((bool)eoschme.GetProperty("isTax"))
                    {
                        voucherBill.Details.Add(taxentry);
                    }
                    lstVoucher.Add(voucherBill);
                }
            }

            return lstVoucher;
        }

        /// <summary>
        /// Builds an entry with account, summary and dimensions but no side or amount; the caller
        /// sets DC, AmountFor and the debit or credit field.
        /// </summary>
        private easVoucherEntry GetVoucherEntry(int subjectId,int abstractId,int accItemId,DataRow row)
        {
            easVoucherEntry ventry = new easVoucherEntry();
            ventry.ExchangeRate = row["ExchangeRate"].ToString();
            ventry.Unit = row["UnitName"].ToString();
            ventry.Price = row["Price"].ToString();
            ventry.Qty = "";
            ventry.Currency = row["CurrencyNumber"].ToString();

            easSubLedger subLedger = new easSubLedger();
            subLedger.BillNo = row["BillNo"].ToString();
            subLedger.BizDate = Convert.ToDateTime(row["Date"]).ToString("yyyy-MM-dd");
            subLedger.SettleNumber = "";
            subLedger.SettleType = row["SettleTypeName"].ToString();
            subLedger.SubType = "0";
            // The subledger amount starts as the full row Amount. Callers set it to the entry
            // amount on credit and tax lines, whose AmountFor is smaller.
            subLedger.Amount = row["Amount"].ToString();
            
            string account = "";
            // The subject is found by ID in easaccSubject and resolved as in GetTollEntry: a
            // positive EntityID reads the EntityCol property of the row's related record,
            // otherwise the subject's Number is used.
            EntityObject eosubject = Jallevex.Core.EntityObjectFactory.GetInstance(Context, (int)EntityEnum.easaccSubject).FindObject(subjectId);
            int EntityID = Convert.ToInt32(eosubject.GetProperty("EntityID"));
            if (EntityID > 0)
            {
                EntityObject eoacc = Jallevex.Core.EntityObjectFactory.GetInstance(Context, EntityID).FindObject(Convert.ToInt32(row[GetColIDByEntityID(EntityID)]));
                account = Convert.ToString(eoacc.GetProperty(Convert.ToString(eosubject.GetProperty("EntityCol"))));
            }
            else
            {
                account = Convert.ToString(eosubject.GetProperty("Number"));
            }




            string abstractInfo = "";
            EntityObject eoabstractrule = Jallevex.Core.EntityObjectFactory.GetInstance(Context, (int)EntityEnum.easabstractRulebilltype).FindFirst(" EASAbstractRuleID={0} AND BillType={1}", new object[] { abstractId, row["BillType"] });
            // For offset and hedge bills, the first lookup's result is replaced by the prepayment
            // template; there is no isCancelConfirm variant here.
            if (Convert.ToInt32(row["BillType"]) == (int)BillTypeEnum.收冲预收单 || Convert.ToInt32(row["BillType"]) == (int)BillTypeEnum.缴费冲销预收款单 || Convert.ToInt32(row["BillType"]) == (int)BillTypeEnum.对冲单)
            {
                eoabstractrule = Jallevex.Core.EntityObjectFactory.GetInstance(Context,(int)EntityEnum.easabstractRulebilltype).FindFirst(" EASAbstractRuleID={0} AND BillType={1}", new object[] { abstractId, (int)BillTypeEnum.预收款单 });
            }

            if (eoabstractrule!=null)
            {
                string model = Convert.ToString(eoabstractrule.GetProperty("Model"));
                abstractInfo = GetAbStractInfo(row, model);
            }

            #region 获取科目维度
            // Unlike GetItemNumber and GetTollItems, every detail of the dimension rule is
            // resolved through the row, with no fixed-value branch and no sort. Unmatched records
            // are left out.
            EntityObjectList lstdims = Jallevex.Core.EntityObjectFactory.GetInstance(Context, (int)EntityEnum.easaccItemRuleDetail).Find(" EASAccItemRuleID={0}", new object[] { accItemId });
            if (lstdims!=null && lstdims.Count>0)
            {
                foreach (EntityObject elemdim in  lstdims)
                {
                    EntityObject eoDim = Jallevex.Core.EntityObjectFactory.GetInstance(Context, Convert.ToInt32(elemdim.GetProperty("ItemEntity"))).FindObject(Convert.ToInt32(row[GetColIDByEntityID(Convert.ToInt32(elemdim.GetProperty("ItemEntity")))]));
                    if (eoDim!=null)
                    {
                        subLedger.Items.Add(new easSubItem()
                        {
                            ItemType = (string)Convert.ToString(elemdim.GetProperty("ItemClassName")),
                            ItemNumber = Convert.ToString(eoDim.GetProperty(Convert.ToString(elemdim.GetProperty("ItemNumber")))),
                            ItemName = Convert.ToString(eoDim.GetProperty(Convert.ToString(elemdim.GetProperty("ItemName"))))
                        });
                    }
                }
            }

            #endregion


            ventry.EntryAbstract = abstractInfo;
            ventry.Account = account;
            ventry.SubLedgers.Add(subLedger);

            return ventry;
        }
        #endregion


        #endregion




        #region 通用方法

        /// <summary>
        /// Maps an entity type to the row column holding that entity's ID, e.g. eascustomer reads
        /// CustomerID. DataRow name lookup falls back to case-insensitive matching, so the bill
        /// query's HOuseID column answers to HouseID.
        /// </summary>
        private string GetColIDByEntityID(int entityId)
        {
            string id = "ID";

            switch (entityId)
            {
                case (int)EntityEnum.organization:
                    id = "OrgID";
                    break;
                case (int)EntityEnum.eascustomer:
                    id = "CustomerID";
                    break;
                case (int)EntityEnum.community:
                    id = "CommunityID";
                    break;
                case (int)EntityEnum.build:
                    id = "BuildID";
                    break;
                case (int)EntityEnum.eashouse:
                    id = "HouseID";
                    break;
                case (int)EntityEnum.supplier:
                    id = "ID";
                    break;
                case (int)EntityEnum.settletype:
                    id = "SettleTypeID";
                    break;
                case (int)EntityEnum.settleaccount:
                    id = "SettleAccountID";
                    break;
                case (int)EntityEnum.eastollItem:
                    id = "TollItemID";
                    break;
                case (int)EntityEnum.easforegiftitem:
                    id = "ForegiftItemID";
                    break;
                // Supplier and any unlisted type read the row's ID column.
                default:
                    id = "ID"; //默认本对象
                    break;
            }


            return id;
        }
        #endregion




    }
}
