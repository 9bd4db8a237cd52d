/*
 * Turns a DataTable of receipt rows into receipt bills, each a ReceBill holding an easRecBill
 * header and RecBillDetail entries. GetRecBillByTotal keeps the rows whose settle type is listed
 * and groups them by columns chosen from the ExportRule flags and the columns present. For each
 * group it fills the header from the first row through GetEasRecBill, sums amounts over the group
 * and sets the tax fields. When the group carries poundage it adds a second, charge-only bill
 * built by GetEasRecBillCharge. GetEasRecBill reuses an earlier SourceNo found by GetLastBillNoRec
 * and takes its lot number from getMatchRecLotNo, which either finds or creates a stored lot
 * record or keeps lot numbers in the static htLotNo table. The caller's lstPoundage list is
 * changed in place, so each poundage key counts once across groups and across calls that share the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Jallevex.Core;
using Jallevex.DAL;
using System.Collections;
using System.Web;
using System.Web.SessionState;
using Jallevex.BusinessObject;
using Jallevex.RemoteObject;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
        //合并成总表
        internal static List<ReceBill> GetRecBillByTotal(ObjectContext objContext, int OrgID, DataTable dt, ExportRule tollrule, ShareCenterConfig config, string EasType, ArrayList arrType,ArrayList lstPoundage)
        {
            
            // Returns null, not an empty list, when no row matches arrType. Otherwise it returns
            // at least one bill per group, with a charge bill after any bill whose group brought
            // in new poundage. lstPoundage is updated in place.
            List<ReceBill> lstModel = new List<ReceBill>();
            var query = dt.AsEnumerable();
            List<string> lsGroupName = new List<string>();
            // Group columns are added in a fixed order and only when the column exists, and for
            // most of them only when the matching rule flag is also set. OrganizationID and
            // direction join the key whenever they exist. Every listed column must also exist for
            // the key lookup in the grouping query to succeed.
            if (dt.Columns.Contains("OrganizationID"))//如果有项目则按项目分组
            {
                lsGroupName.Add("OrganizationID");
            }
            if (dt.Columns.Contains("direction"))//如果有项目则按项目分组
            {
                lsGroupName.Add("direction");
            }
            if (tollrule.IsCommunity && dt.Columns.Contains("CommunityID"))//如果有项目则按项目分组
            {
                lsGroupName.Add("CommunityID");
            }
            if (tollrule.IsBuild && dt.Columns.Contains("BuildID"))//如果有地块则按地块分组
            {
                lsGroupName.Add("BuildID");
            }
            if (tollrule.IsHouse && dt.Columns.Contains("HouseID"))//如果有房屋则按地块分组
            {
                lsGroupName.Add("HouseID");
            }
            if (tollrule.IsCustomer && dt.Columns.Contains("CustomerID"))//如果有客户则按地块,客户分组
            {
                lsGroupName.Add("CustomerID");
            }
            // Year and Period are added together and only when both columns exist, so a table with
            // only one of them is not split by month at all.
            if (tollrule.IsMonth && dt.Columns.Contains("Year") && dt.Columns.Contains("Period"))//根据规则存在年度及月度则按年度，月度分组
            {
                lsGroupName.Add("Year");
                lsGroupName.Add("Period");
            }
            if (tollrule.IsDay && dt.Columns.Contains("Date"))//都收款时间收款
            {
                lsGroupName.Add("Date");
            }
            if (tollrule.IsSettleType && dt.Columns.Contains("SettleTypeID"))//如果按结算方式
            {
                lsGroupName.Add("SettleTypeID");
            }
            if (tollrule.IsSettleAccount && dt.Columns.Contains("SettleAccountID"))//如果按结算方式
            {
                lsGroupName.Add("SettleAccountID");
            }
            if (tollrule.IsBankTranNum && dt.Columns.Contains("TransNo"))//如果存在银行流水则按银行流水分组
            {
                lsGroupName.Add("TransNo");
            }
            // Adding EntityID with ID makes each source document its own group, so one bill is
            // produced per document. Without this flag, rows from several documents can merge into
            // one bill.
            if (tollrule.IsBill && dt.Columns.Contains("ID"))//有业务单则按单分组，其他按时下面的循环生成多个业务单
            {
                lsGroupName.Add("EntityID");
                lsGroupName.Add("ID");
            }
            if (dt.Columns.Contains("TollItemID"))//有收费项目按单分组
            {
                lsGroupName.Add("TollItemID");
            }
            if (dt.Columns.Contains("isPending"))//暂收按单分组
            {
                lsGroupName.Add("isPending");
            }
            if (dt.Columns.Contains("isInvoice"))
            {
                lsGroupName.Add("isInvoice");
            }
            StringBuilder sb = new StringBuilder();
            // The names are concatenated with no separator; this string is used only for the log
            // line.
            lsGroupName.ForEach(c => { sb.Append(c); });
            BaseFunc.WriteLog("分组："+sb.ToString());
            // ArrayList.Contains compares with Equals, so arrType must hold strings. An int entry
            // 5 never matches the text "5" read from SettleTypeID.
            var query2 = query.Where(r => arrType.Contains(r["SettleTypeID"].ToString()));
            // Count() runs the filter once here, and the grouping query below runs it again. The
            // log line is written only when the table had rows that were all filtered out, not
            // when it was empty.
            if (query2.Count() == 0)
            {
                if (dt.Rows.Count>0)
                {
                    sb = new StringBuilder();
                    // Builds a list such as "1,2," with a trailing comma, for the log only.
                    foreach (string sTypeID in arrType)
                    {
                        sb.AppendFormat("{0},", sTypeID);
                    }
                    BaseFunc.WriteLog(string.Format("结算方式{0}无数据传送", sb.ToString()));
                }
                return null;
            }
            // Rows are copied into a fresh table before grouping. The key is each group column's
            // text joined with a separator, so values split across columns stay distinct.
            var query3 = from r in query2.AsEnumerable().CopyToDataTable().AsEnumerable()
                          group r by string.Join("\u0001", lsGroupName.Select(c => r[c].ToString()))
                          into g
                          select g;
            BaseFunc.WriteLog("RecTimeLog", " group");
            foreach (var g in query3)
            {
                // Ordering uses the text key "EntityID_ID_DetailEntityID_DetailID", so it is a
                // string sort. For example "746_10_0_0" sorts before "746_9_0_0" because '1' <
                // '9'. firstrow is the first row in this order and supplies every header field and
                // tax decision for the whole group.
                var rows = g.OrderBy(t => string.Format("{0}_{1}_{2}_{3}", t["EntityID"], t["ID"], t["DetailEntityID"], t["DetailID"]));
                BaseFunc.WriteLog("RecTimeLog", " grouprows");
                DataRow firstrow = rows.First();
                // clsBillLot carries the keys that getMatchRecLotNo uses to find or create a lot
                // record. Its Organization is the OrgID parameter, not the row's OrganizationID.
                BillLotParms clsBillLot = new BillLotParms();
                clsBillLot.Organization = OrgID;
                // TollOrgID uses the row's own organization when that column exists. It is used
                // only to look up collection-payment toll items.
                int TollOrgID=OrgID;
                if (dt.Columns.Contains("OrganizationID"))
                {
                    TollOrgID = Convert.ToInt32(BaseFunc.isNull(firstrow["OrganizationID"], 0));
                }
                List<int> lsCollectionPaymentTollItems = GetCollectionPaymentTollItems(objContext, TollOrgID);
                
                ReceBill bill = new ReceBill();
                bill.details = new List<RecBillDetail>();
                bill.easRecBill = new easRecBill();
                // With a LotNo column, every bill of that lot shares the lot number as GroupID
                // plus a fixed priEntityID. Otherwise GroupID is "EntityID_BillNo", for example
                // "746_R001", and priEntityID is the row's EntityID.
                if (dt.Columns.Contains("LotNo"))
                {
                    bill.GroupID = BaseFunc.isNull(firstrow["LotNo"], "").ToString();
                    bill.priEntityID = 2274393;
                }
                else
                {
                    bill.GroupID = BaseFunc.isNull(firstrow["EntityID"], 0).ToString() + "_" + BaseFunc.isNull(firstrow["BillNo"], "").ToString();
                    bill.priEntityID = Convert.ToInt32(BaseFunc.isNull(firstrow["EntityID"], 0));
                }
                clsBillLot.EntityID = Convert.ToInt32(BaseFunc.isEmpty(firstrow["EntityID"], 0));
                clsBillLot.SettleType = Convert.ToInt32(BaseFunc.isEmpty(firstrow["SettleTypeID"], 0));
                // The POS key is read from the PosMac column here, while GetEasRecBill fills
                // PosMacNo from PosMacID.
                clsBillLot.PosMacID = Convert.ToInt32(BaseFunc.isEmpty(firstrow["PosMac"], 0));
                clsBillLot.SettleAccount = Convert.ToInt32(BaseFunc.isEmpty(firstrow["SettleAccountID"], 0));
                clsBillLot.TransNo = BaseFunc.isEmpty(firstrow["TransNo"], "").ToString();
                clsBillLot.Enabled = true;
                

                BaseFunc.WriteLog("RecTimeLog", " getbill");
                // The last argument is true when the first row's "EntityID_BillNo" key is not yet
                // in lstPoundage. It has to be computed before the row loop below, which adds that
                // key.
                GetEasRecBill(objContext, bill.easRecBill, OrgID, firstrow, config, EasType, !lstPoundage.Contains(BaseFunc.isNull(firstrow["EntityID"], 0).ToString() + "_" + BaseFunc.isNull(firstrow["BillNo"], "").ToString()), clsBillLot);
                BaseFunc.WriteLog("RecTimeLog", " getbillend");
                Decimal amount = 0.0M;
                Decimal poundage = 0.0M;
                Decimal taxAmount = 0.0M;
                // The whole bill is flagged as a collection when the first row's toll item is in
                // the collection-payment list for TollOrgID.
                if (dt.Columns.Contains("TollItemID") && lsCollectionPaymentTollItems.Contains(Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0))))
                {
                    bill.easRecBill.isCollection = "1";
                }
                // If the ForegiftSettleID column is present, the details record ForegiftSettleID
                // and the tax rate and amount are worked out per entity in the first branch below.
                bool isTwoTax = dt.Columns.Contains("ForegiftSettleID");
                if (dt.Columns.Contains("InvoiceNumber"))
                {
                    bill.easRecBill.InvoiceNumber = BaseFunc.isNull(firstrow["InvoiceNumber"], "").ToString();
                }
                foreach (var r in rows)
                {
                    // htBillDetail keeps one RecBillDetail per EntityID within this bill. Later
                    // rows of the same entity are appended through AddBills unless their ID,
                    // DetailEntityID and DetailID triple is already held.
                    if (bill.htBillDetail.ContainsKey(Convert.ToInt32(r["EntityID"])))
                    {
                        RecBillDetail clsRecDetail = bill.htBillDetail[Convert.ToInt32(r["EntityID"])] as RecBillDetail;
                        if (!clsRecDetail.Contains(Convert.ToInt32(BaseFunc.isNull(r["ID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailEntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailID"], 0))))
                        {
                            if (isTwoTax)
                            {
                                clsRecDetail.AddBills(Convert.ToInt32(BaseFunc.isNull(r["ID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailEntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["ForegiftSettleID"], 0)));
                            }
                            else
                            {
                                clsRecDetail.AddBills(Convert.ToInt32(BaseFunc.isNull(r["ID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailEntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailID"], 0)));
                            }
                        }
                    }
                    else
                    {
                        RecBillDetail clsRecDetail;
                        if (isTwoTax)
                        {
                            clsRecDetail = new RecBillDetail(Convert.ToInt32(BaseFunc.isNull(r["EntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["ID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailEntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["ForegiftSettleID"], 0)));
                        }
                        else
                        {
                            clsRecDetail = new RecBillDetail(Convert.ToInt32(BaseFunc.isNull(r["EntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["ID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailEntityID"], 0)), Convert.ToInt32(BaseFunc.isNull(r["DetailID"], 0)));
                        }

                        // A new detail is stored in both the lookup table and the ordered details
                        // list. Later rows of the same entity find it through the table.
                        bill.htBillDetail[Convert.ToInt32(BaseFunc.isNull(r["EntityID"], 0))] = clsRecDetail;
                        bill.details.Add(clsRecDetail);
                    }
                    // Amount and TaxAmount are summed over every row of the group, including rows
                    // whose detail triple was already held.
                    amount += Convert.ToDecimal(BaseFunc.isEmpty(r["Amount"], 0.0M));
                    taxAmount += Convert.ToDecimal(BaseFunc.isEmpty(r["TaxAmount"], 0.0M));
                    // Poundage counts once per "EntityID_BillNo" key across all groups and across
                    // calls that share lstPoundage. For example, two rows of bill "746_R001" with
                    // Poundage 2 each add 2 only once, to whichever group reaches it first. A
                    // DBNull Poundage makes Convert.ToDecimal throw.
                    if (!lstPoundage.Contains(BaseFunc.isNull(r["EntityID"], 0).ToString() + "_" + BaseFunc.isNull(r["BillNo"], "").ToString()))
                    {
                        lstPoundage.Add(BaseFunc.isNull(r["EntityID"], 0).ToString() + "_" + BaseFunc.isNull(r["BillNo"], "").ToString());
                        poundage += Convert.ToDecimal( r["Poundage"] );
                    }
                    
                }
                // The group total replaces the first row's Amount written by GetEasRecBill, using
                // decimal's default formatting. For example 100.5 + 20 gives "120.5".
                bill.easRecBill.Amount = amount.ToString();
                if (isTwoTax)
                {
                    // The cast unboxes directly, so this needs the EntityID column to be typed
                    // Int32. Any other numeric type raises InvalidCastException.
                    if (((int)firstrow["EntityID"]) == 746)
                    {
                        if (dt.Columns.Contains("isAfterAmount") && Convert.ToBoolean(BaseFunc.isNull(firstrow["isAfterAmount"], 0)))
                        {
                            bill.easRecBill.TaxRate = "0.06";
                            // Tax is taken out of a tax-inclusive total at 6%, rounded half away
                            // from zero. For example 106.00 gives 6.00, and 100 gives 5.660377…
                            // which rounds to 5.66.
                            bill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(bill.easRecBill.Amount) * 0.06M / 1.06M, 2, MidpointRounding.AwayFromZero).ToString();
                        }
                        else if (dt.Columns.Contains("TollItemID") && Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0)) > 0)
                        {
                            if (dt.Columns.Contains("TaxRate"))
                            {
                                // The TaxRate column holds a percentage, so 6 becomes "0.06". Here
                                // TaxAmount is the group total.
                                bill.easRecBill.TaxRate = Math.Round(Convert.ToDecimal(BaseFunc.isNull(firstrow["TaxRate"], 0)) / 100.00M, 2).ToString();
                                bill.easRecBill.TaxAmount = taxAmount.ToString();
                            }
                            else
                            {
                                // The looked-up rate is a percentage, divided by 100 and rounded
                                // with Math.Round's default to-even rule. For example 9 becomes
                                // 0.09, and 218 × 0.09 / 1.09 gives a tax amount of 18.00.
                                Decimal taxRate = Math.Round(GetTollTaxRate( objContext,OrgID, Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0))) / 100, 2);
                                bill.easRecBill.TaxRate = taxRate.ToString();
                                bill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(bill.easRecBill.Amount) * taxRate / (1 +taxRate), 2, MidpointRounding.AwayFromZero).ToString();
                            }
                        }
                        else
                        {
                            bill.easRecBill.TaxRate = "0.06";
                            bill.easRecBill.TaxAmount = Math.Round( Convert.ToDecimal(bill.easRecBill.Amount) * 0.06M / 1.06M,2,MidpointRounding.AwayFromZero).ToString();
                        }
                    }
                    else if (((int)firstrow["EntityID"]) == 424)
                    {
                        // For this entity, the toll item's configured rate is used whenever the
                        // toll item is positive, whether or not a TaxRate column exists.
                        if (dt.Columns.Contains("TollItemID") && Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0)) > 0)
                        {
                            Decimal taxRate = Math.Round(GetTollTaxRate(objContext, OrgID, Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0))) / 100, 2);
                            bill.easRecBill.TaxRate = taxRate.ToString();
                            bill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(bill.easRecBill.Amount) * taxRate / (1 + taxRate), 2, MidpointRounding.AwayFromZero).ToString();
                        }
                        else
                        {
                            bill.easRecBill.TaxRate = "0.06";
                            bill.easRecBill.TaxAmount = Math.Round(Convert.ToDecimal(bill.easRecBill.Amount) * 0.06M / 1.06M, 2, MidpointRounding.AwayFromZero).ToString();
                        }
                    }
                    else
                    {
                        // Other entities in this branch get rate "0.00", but TaxAmount is left as
                        // GetEasRecBill set it from the first row, not the group sum.
                        bill.easRecBill.TaxRate = "0.00";
                    }
                }
                else
                {
                    // Outside the two-tax case, only the rate depends on the entity and columns;
                    // TaxAmount is always the summed group tax, set after this block.
                    if (clsBillLot.EntityID == 746)
                    {
                        if (dt.Columns.Contains("isAfterAmount") && Convert.ToBoolean(BaseFunc.isNull(firstrow["isAfterAmount"], 0)))
                        {
                            // With isAfterAmount true, the rate comes straight from the row's
                            // TaxRate column, so that column must exist here.
                            bill.easRecBill.TaxRate = Math.Round( Convert.ToDecimal(BaseFunc.isNull(firstrow["TaxRate"], 0)) /100,2).ToString();
                        }
                        else if (!dt.Columns.Contains("isAfterAmount") && dt.Columns.Contains("TollItemID") && Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0)) > 0)
                        {
                            bill.easRecBill.TaxRate = Math.Round(GetTollTaxRate(objContext, OrgID, Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0))) / 100, 2).ToString();
                        }
                        else
                        {
                            bill.easRecBill.TaxRate = "0.06";
                        }
                    }
                    else
                    {
                        // For other entities a TaxRate column takes precedence. The toll item
                        // lookup is used only without that column, and "0.00" when neither source
                        // is available.
                        if (!dt.Columns.Contains("TaxRate") && dt.Columns.Contains("TollItemID") && Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0)) > 0)
                        {
                            bill.easRecBill.TaxRate = Math.Round(GetTollTaxRate( objContext,OrgID, Convert.ToInt32(BaseFunc.isNull(firstrow["TollItemID"], 0))) / 100, 2).ToString();
                        }
                        else if (!dt.Columns.Contains("TaxRate"))
                        {
                            bill.easRecBill.TaxRate = "0.00";
                        }
                        else
                        {
                            bill.easRecBill.TaxRate = Math.Round(Convert.ToDecimal(BaseFunc.isNull(firstrow["TaxRate"], 0)) / 100, 2).ToString();
                        }
                    }
                    
                    bill.easRecBill.TaxAmount = taxAmount.ToString();
                }
                
                // The main bill never carries the charge. Poundage goes into the separate bill
                // below as a negative Charge.
                bill.easRecBill.Charge = "0";
                
                lstModel.Add(bill);

                // The charge bill takes the same GroupID and priEntityID as the main bill so the
                // two stay grouped. No details list is assigned to it here.
                if (poundage != 0.00M)
                {
                    ReceBill billcharge = new ReceBill();
                    billcharge.easRecBill = new easRecBill();
                    if (dt.Columns.Contains("LotNo"))
                    {
                        billcharge.GroupID = BaseFunc.isNull(firstrow["LotNo"], "").ToString();
                        billcharge.priEntityID = 2274393;
                    }
                    else
                    {
                        billcharge.GroupID = BaseFunc.isNull(firstrow["EntityID"], 0).ToString() + "_" + BaseFunc.isNull(firstrow["BillNo"], "").ToString();
                        billcharge.priEntityID = Convert.ToInt32(BaseFunc.isNull(firstrow["EntityID"], 0));
                    }
                    BaseFunc.WriteLog("RecTimeLog", " getbillcharge");
                    // bill.easRecBill must already be complete, because the charge bill copies
                    // most of its header from it.
                    GetEasRecBillCharge(objContext.Clone() ,bill.easRecBill, firstrow,billcharge.easRecBill, poundage);
                    lstModel.Add(billcharge);
                    BaseFunc.WriteLog("RecTimeLog", " getbillchargeend");
                }
            }
           
            return lstModel;
        }
        /// <summary>
        /// Copies the main receipt's header into a charge-only bill. Amount is "0", Charge is the
        /// negated poundage (for example 3.50 becomes "-3.50"), and SourceNo gets the suffix
        /// "_Poundage" so it differs from the main bill's. Payer comes from the row, BuildItem is
        /// blanked, and TaxRate, TaxAmount and Memo are not copied.
        /// </summary>
        public static  void GetEasRecBillCharge(ObjectContext objContent,easRecBill sourcebill,DataRow dr, easRecBill bill, Decimal Poudage)
        {
            bill.OpType = "10";
            bill.SourceNo = string.Format("{0}_{1}", sourcebill.SourceNo, "Poundage"); 
            bill.SourceSystem = "SSC_JZ";
            bill.OrgCode = sourcebill.OrgCode;
            bill.Date = sourcebill.Date;
            bill.RecItem = sourcebill.RecItem;
            bill.RecDate = sourcebill.RecDate;
            bill.RecBankAccount = sourcebill.RecBankAccount;
            bill.RecBank = sourcebill.RecBank;
            bill.Currency = sourcebill.Currency;
            bill.Amount = "0";
            bill.Charge = ((-1) * Poudage).ToString();
            bill.RecType = sourcebill.RecType;
            bill.Abstract = sourcebill.Abstract;
            bill.Payer = BaseFunc.isEmpty(dr["CustName"], dr["Customer"]).ToString(); //Customer不需要添加前缀，CustName包含了前缀
            bill.BuildItem = "";
            bill.IsInternalCustomer = sourcebill.IsInternalCustomer;
            bill.CustomerNumber = sourcebill.CustomerNumber;
            bill.CustomerName = sourcebill.CustomerName;
            bill.RecProperty = sourcebill.RecProperty;
            bill.TollItem = "手续费";
            bill.TollDate = sourcebill.TollDate;
            bill.Preparer = sourcebill.Preparer;
            bill.HouseNumber = sourcebill.HouseNumber;
            bill.LotNo = sourcebill.LotNo;
            bill.PosMacNo = sourcebill.PosMacNo;
            bill.TransNo = sourcebill.TransNo;
            bill.isCollection = sourcebill.isCollection;
        }

        /// <summary>
        /// Looks up the record for the given bill and detail keys in entity 2274447 and returns the
        /// SourceNo of its related zsReceBillID receipt. It returns "" when there is no record or
        /// no related receipt, and GetEasRecBill then generates a new number.
        /// </summary>
        private static string GetLastBillNoRec(ObjectContext objContext,int EntityID, int BillID, int DetailEntityID, int DetailBillID)
        {
            EntityObjectFactory pde =
             EntityObjectFactory.GetInstance(objContext, 2274447);
            EntityObject objectPDE = pde.FindFirst("EntityID={0} and BillID={1} and DetailEntityID={2} and DetailID={3}",
                new object[] { EntityID, BillID, DetailEntityID, DetailBillID });
            if (objectPDE == null)
            {
                return "";
            }
            else
            {
                if (objectPDE.GetRelatedObject("zsReceBillID") != null)
                {
                    return objectPDE.GetRelatedObject("zsReceBillID").GetProperty("SourceNo").ToString();
                }
                return "";
            }
        }
        /// <summary>
        /// Fills one receipt header from a single row. SourceNo comes first, then the copied
        /// fields. LotNo comes last because getMatchRecLotNo needs TransNo and the keys in
        /// clsBillLot. Amount and TaxAmount written here are later replaced by group totals in
        /// GetRecBillByTotal, except in the tax cases that leave TaxAmount as it is.
        /// </summary>
        public static void GetEasRecBill(ObjectContext objContext, easRecBill bill, int OrgID, DataRow dr, ShareCenterConfig config, string EasType, bool isHasPoundage,BillLotParms clsBillLot)
        {
            bill.OpType = "10";
            bill.SourceSystem = "SSC_JZ";
            // OrgCode is looked up from config.htProject by the OrgID parameter, not by the row's
            // organization.
            bill.OrgCode = BaseFunc.isNull(config.htProject[OrgID], "").ToString();
            // Empty DetailEntityID and DetailID are read as "0", so rows without detail keys are
            // looked up with 0.
            string LastLotNo = GetLastBillNoRec(objContext, Convert.ToInt32(dr["EntityID"]), Convert.ToInt32(dr["ID"]), Convert.ToInt32(BaseFunc.isEmpty(dr["DetailEntityID"], "0")), Convert.ToInt32(BaseFunc.isEmpty(dr["DetailID"], "0")));
            // A SourceNo found for these keys is reused as it is. Otherwise a new one is made,
            // with the last argument set to true only for lot-numbered tables.
            if (string.IsNullOrEmpty(LastLotNo))
            {
                if (dr.Table.Columns.Contains("LotNo"))
                {
                    bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.RecBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(),
                                                   dr["DetailBill"].ToString(), true);
                }
                else
                {
                    // For this entity the generated number gets the DetailID and direction
                    // appended, for example "<number>_15_0" when direction is empty. So each
                    // detail and direction gets its own SourceNo, and the direction column must
                    // exist.
                    if (clsBillLot.EntityID == 2275050)
                    {
                        bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.RecBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(),
                                                                      dr["DetailBill"].ToString(), false) + "_" + dr["DetailID"].ToString() + "_" + BaseFunc.isEmpty(dr["direction"], "0");
                    }
                    else
                    { 
                       bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.RecBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(),
                                                                   dr["DetailBill"].ToString(), false);
                    }
                }
            }
            else
            {
                bill.SourceNo = LastLotNo;
            }

            // RecItem falls back to OrgCode when the row has none.
            bill.RecItem = BaseFunc.isEmpty(dr["RecItem"], bill.OrgCode).ToString();
            // Both dates are written as yyyy-MM-dd. A DBNull in Date or ReceDate makes
            // Convert.ToDateTime throw.
            bill.Date = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
            bill.RecDate = Convert.ToDateTime(dr["ReceDate"]).ToString("yyyy-MM-dd");

            bill.RecBankAccount = BaseFunc.isNull(dr["SettleAccount"], "").ToString();
            bill.RecBank = BaseFunc.isNull(dr["BankName"], "").ToString();
            bill.Currency = BaseFunc.isNull(dr["Currency"], "").ToString();
            bill.Amount = dr["Amount"].ToString();
            // Rejects amounts with more than two decimals. For example 12.345 rounds to 12.34,
            // which differs, so it throws; 12.30 passes. Only this first row is checked, not the
            // other rows of the group.
            if (Math.Round(Convert.ToDecimal(bill.Amount),2) != Convert.ToDecimal(bill.Amount))
            {
                throw new Exception("收款单的金额小数位数不能大于2");
            }
            bill.TaxAmount = BaseFunc.isNull(dr["TaxAmount"], "").ToString();
            bill.Charge = "0";
            // The row's SettleTypeID must have an entry in config.htSettleType.
            bill.RecType = config.htSettleType[Convert.ToInt32(dr["SettleTypeID"])].ToString();
            bill.Abstract = dr["Description"].ToString();
            // Memo is set only for these two entities when an AccountNumber column exists;
            // otherwise it is left untouched.
            if (Convert.ToInt32(dr["EntityID"]) == 746 || Convert.ToInt32(dr["EntityID"]) == 2275050)
            {
                if (dr.Table.Columns.Contains("AccountNumber"))
                {
                    bill.Memo = "/"+BaseFunc.isNull(dr["AccountNumber"],"").ToString();
                }
            }
            bill.Payer = BaseFunc.isEmpty(dr["CustName"], dr["Customer"]).ToString(); //Customer不需要添加前缀，CustName包含了前缀
            bill.BuildItem = BaseFunc.isNull(dr["BuildItem"], "").ToString();
            bill.IsInternalCustomer = BaseFunc.isNull(dr["CustType"], "").ToString();
            bill.CustomerNumber = BaseFunc.isNull(dr["CustNum"], "").ToString();
            bill.CustomerName = BaseFunc.isEmpty(dr["CustName"], dr["Customer"]).ToString();
            bill.RecProperty = GetRecProperty( dr);
            // An empty or null TollItem is replaced by a fixed default label.
            bill.TollItem =BaseFunc.isNull(dr["TollItem"], "").ToString()==""? "物业预收收费":dr["TollItem"].ToString();
            bill.TollDate = BaseFunc.isNull(dr["Period"], "").ToString();
            // The preparer is looked up in this order: the row's preparer, then the current user.
            // If the lookup gives an empty string, DefUser and then "user" are used instead.
            bill.Preparer = BaseFunc.isNull(config.htUser[Convert.ToInt32(dr["PreParerID"])], BaseFunc.isNull(config.htUser[objContext.UserID],"").ToString()).ToString();
            if (bill.Preparer == "" && config.DefUser != "")
            {
                bill.Preparer = config.DefUser;
            }
            if (bill.Preparer == "")
            {
                bill.Preparer = "user";
            }
            bill.HouseNumber = BaseFunc.isEmpty(dr["HouseNumber"], dr["HouseID"]).ToString();
            bill.PosMacNo = BaseFunc.isNull(dr["PosMacID"], "").ToString();
            bill.TransNo = BaseFunc.isNull(dr["TransNo"], "").ToString();
            // A lot-numbered table keeps the row's LotNo and marks clsBillLot disabled;
            // getMatchRecLotNo is not called in that case.
            if (dr.Table.Columns.Contains("LotNo"))
            {
                bill.LotNo = dr["LotNo"].ToString();
                clsBillLot.Enabled = false;
            }
            else
            {
                // Otherwise a provisional key "OrgID_TransNo" is built, for example "12_" when
                // TransNo is empty. getMatchRecLotNo then replaces it, and in its cache mode this
                // key is the htLotNo key.
                bill.LotNo = OrgID.ToString() + "_" + bill.TransNo;
                getMatchRecLotNo(objContext, bill, clsBillLot);
            }
        }

        /// <summary>
        /// Assigns bill.LotNo in one of two ways. When clsBillLot.Enabled is set, it finds or
        /// creates a stored lot record for today's server date and the lot keys. Otherwise it uses
        /// the static htLotNo cache, keyed by the provisional LotNo.
        /// </summary>
        public static void getMatchRecLotNo(ObjectContext objContext, easRecBill bill, BillLotParms clsBillLot)
        {
            string newlotno = "";
            if (clsBillLot.Enabled)
            {
                EntityObjectFactory factory = EntityObjectFactory.GetInstance(objContext, 2274548);
                factory.IsGetNoDataAccess = true;
                EntityObject matchlot;
                // For this entity, settle type and POS are forced to 0 both in the query and in
                // clsBillLot. A record created below therefore carries the same zero keys and is
                // found by later queries.
                if (clsBillLot.EntityID == 425)
                {
                    matchlot = factory.FindFirst("BillDate={0} and OrganizationID={1} and SettleTypeID={2} and PosMacID={3} and SettleAccountID={4} and TransNo={5}",
                        new object[] { Toolkit.GetServerTime(objContext).Date, clsBillLot.Organization, 0,  0, clsBillLot.SettleAccount, clsBillLot.TransNo });
                    clsBillLot.SettleType = 0;
                    clsBillLot.PosMacID = 0;
                }
                else if (clsBillLot.EntityID == 2275050)
                {
                    // For this entity, the settle account and TransNo are matched as 0 and "". The
                    // create step mirrors this, so one lot covers every account and transaction of
                    // a settle type and POS on a given day.
                    matchlot = factory.FindFirst("BillDate={0} and OrganizationID={1} and SettleTypeID={2} and PosMacID={3} and SettleAccountID={4} and TransNo={5}",
                        new object[] { Toolkit.GetServerTime(objContext).Date, clsBillLot.Organization, clsBillLot.SettleType, clsBillLot.PosMacID, 0, "" });
                }
                else
                {
                    matchlot = factory.FindFirst("BillDate={0} and OrganizationID={1} and SettleTypeID={2} and PosMacID={3} and SettleAccountID={4} and TransNo={5}",
                        new object[] { Toolkit.GetServerTime(objContext).Date, clsBillLot.Organization, clsBillLot.SettleType, clsBillLot.PosMacID, clsBillLot.SettleAccount, clsBillLot.TransNo });
                }
                if (matchlot != null)
                {
                    newlotno = matchlot.GetProperty("LotNo").ToString();
                }
                else
                {
                    // With no match, a new lot number is generated and saved as a record at once,
                    // so later bills with the same keys that day reuse it.
                    newlotno = TransBillXML.getBillLotNo(objContext, TransBillXML.easPortType.RecLotNo, "");
                    matchlot = factory.CreateObject();
                    matchlot.SetProperty("BillDate", Toolkit.GetServerTime(objContext).Date);
                    matchlot.SetProperty("OrganizationID", clsBillLot.Organization);
                    matchlot.SetProperty("SettleTypeID", clsBillLot.SettleType);
                    matchlot.SetProperty("PosMacID", clsBillLot.PosMacID);
                    matchlot.SetProperty("SettleAccountID", clsBillLot.EntityID == 2275050 ? 0 : clsBillLot.SettleAccount);
                    matchlot.SetProperty("TransNo", clsBillLot.EntityID == 2275050 ? "" : clsBillLot.TransNo);
                    matchlot.SetProperty("LotNo", newlotno);
                    objContext.SaveChanges();
                }
            }
            else
            {
                // htLotNo is created on first use and then shared by all calls.
                if (htLotNo == null)
                {
                    htLotNo = new Hashtable();
                }
                // create being true means the cached number is kept. That happens only when the
                // cached number contains today's local date as yyyyMMdd text; otherwise, or with
                // no cache entry, a new number is generated and cached under the provisional key.
                bool create = false;
                if (htLotNo.ContainsKey(bill.LotNo))
                {
                    newlotno = htLotNo[bill.LotNo].ToString();
                    if (newlotno.IndexOf(DateTime.Now.Date.ToString("yyyyMMdd"))>=0)
                    {
                        create = true;
                    }
                }
                if (!create)
                {
                    newlotno = TransBillXML.getBillLotNo(objContext, TransBillXML.easPortType.RecLotNo, "");
                    htLotNo[bill.LotNo] = newlotno;
                }
            }
            // bill.LotNo is always overwritten here, with the matched, created or cached number.
            bill.LotNo = newlotno;
        }

        /// <summary>
        /// Maps the row's entity, and isPending for two entities, to a receipt property label,
        /// checked in order. Entities 746 and 2275050 need an isPending column, and any unlisted
        /// entity gets the same label as 993.
        /// </summary>
        public static string GetRecProperty(DataRow dr)
        {
            if (Convert.ToInt32(dr["EntityID"]) == 746 &&
                                        Convert.ToBoolean(dr["isPending"]))
            {
                return "暂收";
            }
            if (Convert.ToInt32(dr["EntityID"]) == 746)
            {
                return "预收";
            }
            if (Convert.ToInt32(dr["EntityID"]) == 2270131)
            {
                return "预收";
            }
            if (Convert.ToInt32(dr["EntityID"]) == 2275050)
            {
                if (Convert.ToBoolean(dr["isPending"]))
                {
                    return "暂收";
                }
                return "预收";
            }
            if (Convert.ToInt32(dr["EntityID"]) == 965)
            {
                return "保证金";
            }
            if (Convert.ToInt32(dr["EntityID"]) == 468)
            {
                return "保证金";
            }
            if (Convert.ToInt32(dr["EntityID"]) == 993)
            {
                return "应收";
            }

            return "应收";
        }

        /// <summary>
        /// Sets each payment bill field listed here to an empty string, so none of them is left
        /// null.
        /// </summary>
        public static void InitPayBill(easPaymentBill bill)
        {

            bill.OpType = "";
            bill.SourceNo = "";
            bill.Amount = "";
            bill.OrgCode = "";
            bill.Currency = "";
            bill.PlanPayDate = "";

            bill.Date = "";
            bill.PayType = "";
            bill.BusinessType = "";

            bill.SettleType = "";
            bill.SettleNo = "";
            bill.PayAccount = "";

            bill.PayBankAccount = "";
            bill.ReceiverType = "";
            bill.Receiver = "";

            bill.SuppierOrgCode = "";
            bill.ToAccount = "";
            bill.RecBank = "";

            bill.RecBankAccount = "";
            bill.RecCountry = "";
            bill.RecProvince = "";

            bill.RecCity = "";
            bill.Department = "";
            bill.Employee = "";

            bill.Submitter = "";
            bill.Accessories = "";
            bill.RecPayClass = "";

            bill.Project = "";
            bill.ProjectManager = "";
            bill.Abstract = "";

            bill.BankDescription = "";
            bill.isAdvance = "";
            bill.SettleChargeType = "";

            bill.ExpectDate = "";
            bill.AgentPayCompany = "";
            bill.BizType = "";

            bill.AccountSuppier = "";
            bill.AccountSuppierOrgCode = "";
            bill.ContractNo = "";

            bill.ContractName = "";
            bill.ProjectName = "";
            bill.Suppier = "";

            bill.ProjectNo = "";
            bill.Cusomter = "";
            bill.HouseNo = "";

            bill.FilesNo = "";
        }
    }
}
