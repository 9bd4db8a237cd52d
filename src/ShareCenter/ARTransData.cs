/*
 * Collects pending receipts for an organisation, turns each result row into one or two outgoing
 * receipt requests, sends them through easCommonFun.SetCollectTheBill and records the outcome. The
 * first TransARBill overload checks that the port is enabled and calls GetARTransData, which loads
 * the config and runs the SQL from ARCommon. GetARRecBill then splits the rows by the settle types
 * configured for each target type. GetRecBillByJnl fills one ReceBill per row through
 * GetEasRecBill and adds a separate charge bill when the receipt has poundage. The list overload
 * of TransARBill sends the bills in order, stores a ReceiptRecord for each success, marks source
 * rows as transferred in batches, and reverses groups in which any send failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using System.Collections;
using System.Data;
using Jallevex.Core.Qualifiers;
using Jallevex.Framework;
using Jallevex.Common.Enum;
using Newtonsoft.Json.Linq;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// A/R 共享中心工单数据
    /// </summary>
    class ARTransData : RuntimeBusiLogic
    {
        /// <summary>
        /// 传送收款单
        /// </summary>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public string TransARBill(int OrgID, int EntityID, ArrayList arrBills)
        {
            // When the port is switched off, a message is returned before any data is read.
            if (!BaseFunc.isShareCenterPort(this.Context, OrgID))
            {
                return "没有启用共享中心工单接口";
            }
            try
            {
                string strMessage = "";
                bool AllowPort = true;
                // AllowPort is false only when the organisation is set not to transfer receipts;
                // that message is returned without logging. A null result from missing config
                // reaches the empty-result branch below, where strMessage is replaced by the
                // generic no-data text.
                List<ReceBill> receBills = GetARTransData(OrgID, EntityID, arrBills, ref strMessage,out AllowPort);
                if (!AllowPort)
                {
                    return strMessage;
                }
                if (receBills == null || receBills.Count == 0)
                {
                    strMessage = "没有有效的待传送工单信息";
                    Common.WriteLog(this.Context, OrgID, (int)OffPort.WorkFlow, strMessage);
                    return strMessage;
                }
                // isUpdateTrans is true here, so the source rows of each sent bill get their
                // isTrans flag set.
                strMessage = TransARBill(OrgID,receBills,true);
                return strMessage;
            }
            catch (Exception e)
            {
                // Exceptions raised while loading or building bills come back as the message text
                // instead of propagating. This includes an amount with more than two decimals
                // rejected in GetEasRecBill. In that case nothing has been sent yet.
                return e.Message;
            }
        }

        /// <summary>
        /// 获取需传送的工单数据
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public List<ReceBill> GetARTransData(int OrgID,int EntityID, ArrayList arrBills, ref string strMessage,out bool AllowPort)
        {
            AllowPort = true;
            ShareCenterConfig config = Common.GetTransSet(this.Context, OrgID);
            List<ReceBill> listBills = new List<ReceBill>();
            if (config == null)
            {
                strMessage = string.Format("组织机构没有进行共享中心配置");
                return null;
            }
            // A missing entry means the transfer is allowed; only an explicit false blocks it.
            if (config.htRecTrans.ContainsKey(OrgID) && !(bool)config.htRecTrans[OrgID])
            {
                strMessage = "组织机构配置为不传送收款工单";
                AllowPort = false;
                return null;
            }
            string strSql = ARCommon.GetARTransSql(this.Context, OrgID, config, EntityID, arrBills);
            DataTable dt = Common.GetData(this.Context, strSql);
            // listBills is filled in place, so an empty DataTable returns an empty list rather
            // than null.
            GetARRecBill(listBills, config, OrgID, dt);
            return listBills;
        }

        public void GetARRecBill(List<ReceBill> listBills, ShareCenterConfig config, int OrgID, DataTable dt)
        {
            // lstPoundage is shared across all settle-type groups in this call. A receipt whose
            // poundage repeats on several detail rows therefore gets only one charge bill.
            ArrayList  lstPoundage = new ArrayList();
            // htEasSettle maps each target type key to an ArrayList of settle type IDs. Bills are
            // appended in Hashtable enumeration order, which has no defined sequence.
            foreach (DictionaryEntry de in config.htEasSettle)
            {
                ArrayList arrType = de.Value as ArrayList;
                listBills.AddRange(GetRecBillByJnl(dt, OrgID, arrType, config, de.Key.ToString(), lstPoundage));
            }
        }

        protected List<ReceBill> GetRecBillByJnl(DataTable dt, int OrgID, ArrayList arrType, ShareCenterConfig config, string EasType,ArrayList lstPoundage)
        {
            List<ReceBill> listBills = new List<ReceBill>();
            StringBuilder strTemp = new StringBuilder();
            // Builds a filter such as "SettleTypeID=3 or SettleTypeID=5". An empty arrType leaves
            // the filter empty, and DataTable.Select with an empty filter returns every row.
            foreach (string strID in arrType)
            {
                if (strTemp.Length > 0)
                {
                    strTemp.AppendFormat(" or ");//这里只能用or ，用in，当有2个结算方式在一套账的时候会成为笛卡尔积，导致数据成倍显示
                }
                strTemp.AppendFormat("SettleTypeID={0}", strID);
            }
            ReceBill bill = new ReceBill();
            BillLotParms clsBillLot = new BillLotParms();
            clsBillLot.Organization = OrgID;
            DataRow[] lstRows = dt.Select(strTemp.ToString());
            #region 生成收款单
            foreach (DataRow dr in lstRows)
            {
                //添加明细
                bill = new ReceBill();
                // Every bill built from a row carries exactly one detail. The pre-receipt branch
                // selects '' for DetailEntityID and DetailID, so those values rely on the isEmpty
                // fallback of 0.
                bill.details = new List<RecBillDetail>();
                bill.details.Add(new RecBillDetail(Convert.ToInt32(dr["EntityID"]), 
                    Convert.ToInt32(dr["ID"]),
                    Convert.ToInt32(BaseFunc.isEmpty(dr["DetailEntityID"],0)),
                    Convert.ToInt32(BaseFunc.isEmpty(dr["DetailID"],0))
                    ));
                bill.easRecBill = new easRecBill();
                // ARCommon's SQL has no LotNo column, so with that query the else branch applies.
                // For example, a row with EntityID 5 and BillNo R001 gets GroupID "5_R001". All
                // detail rows of one receipt share that group, so one failed send stops the
                // receipt's remaining rows.
                if (dr.Table.Columns.Contains("LotNo"))
                {
                    bill.GroupID = dr["LotNo"].ToString();
                    bill.priEntityID = 2274393;
                }
                else
                {
                    bill.GroupID = dr["EntityID"].ToString() + "_" + dr["BillNo"].ToString();
                    bill.priEntityID = Convert.ToInt32(dr["EntityID"]);
                }
                // A single clsBillLot instance is reused for every row. Its fields are overwritten
                // here, so they describe the current row only during the GetEasRecBill call.
                clsBillLot.EntityID = Convert.ToInt32(BaseFunc.isEmpty(dr["EntityID"], 0));
                clsBillLot.SettleType = Convert.ToInt32(BaseFunc.isEmpty(dr["SettleTypeID"], 0));
                clsBillLot.PosMacID = Convert.ToInt32(BaseFunc.isEmpty(dr["PosMac"], 0));
                clsBillLot.SettleAccount = Convert.ToInt32(BaseFunc.isEmpty(dr["SettleAccountID"], 0));
                clsBillLot.TransNo = BaseFunc.isEmpty(dr["TransNo"], "").ToString();
                clsBillLot.Enabled = false;
                GetEasRecBill(this.Context, bill.easRecBill, OrgID, dr, config, EasType,clsBillLot);
                listBills.Add(bill);
                #region 手续费成一条单
                // The charge bill is built after GetEasRecBill, so it copies the main bill's final
                // values, including the preparer and lot number. It has no details, so
                // SaveARRecBill writes no detail rows and queues no isTrans update for it.
                if (Convert.ToDecimal(dr["Poundage"]) > decimal.Zero
                    && !lstPoundage.Contains(dr["EntityID"].ToString()+"_"+ dr["BillNo"].ToString()))
                {
                    ReceBill bill2 = new ReceBill();
                    bill2.easRecBill = new easRecBill();
                    if (dr.Table.Columns.Contains("LotNo"))
                    {
                        bill2.GroupID = dr["LotNo"].ToString();
                        bill2.priEntityID = 2274393;
                    }
                    else
                    {
                        bill2.GroupID = dr["EntityID"].ToString() + "_" + dr["BillNo"].ToString();
                        bill2.priEntityID = Convert.ToInt32(dr["EntityID"]);
                    }
                    GetEasARRecBillCharge(this.Context.Clone(), bill.easRecBill, dr, bill2.easRecBill, Convert.ToDecimal(dr["Poundage"]));
                    listBills.Add(bill2);
                    // The key is recorded only after the charge bill is added. Later rows of the
                    // same receipt then skip it.
                    lstPoundage.Add(dr["EntityID"].ToString() + "_" + dr["BillNo"].ToString());
                }
                #endregion
                #endregion
            }
            return listBills;
        }

        public void GetEasRecBill(ObjectContext objContext, easRecBill bill, int OrgID, DataRow dr, ShareCenterConfig config, string EasType,BillLotParms clsBillLot)
        {
            // Every dr[...] read below expects the column aliases produced by ARCommon. A missing
            // alias makes the DataRow indexer throw.
            bill.OpType = "10";
            bill.SourceSystem = "SSC_JZ";
            // OrgCode comes from the project mapping for the organisation. RecItem uses the mapped
            // base-data value and falls back to OrgCode when that value is empty.
            bill.OrgCode = BaseFunc.isNull(config.htProject[OrgID], "").ToString();
            bill.RecItem = BaseFunc.isEmpty(dr["RecItem"], bill.OrgCode).ToString();
            // SourceNo identifies the sent bill in later steps: SaveARRecBill replaces a
            // ReceiptRecord with the same SourceNo, and the reversal looks records up by it.
            bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.RecBill, Convert.ToInt32(dr["EntityID"]),
                dr["BillNo"].ToString(), dr["DetailBill"].ToString(),false);
            bill.Date = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd");
            bill.RecDate = Convert.ToDateTime(dr["ReceDate"]).ToString("yyyy-MM-dd");
            bill.RecBankAccount = BaseFunc.isNull(dr["SettleAccount"],"").ToString();
            bill.RecBank = BaseFunc.isNull(dr["BankName"], "").ToString();
            bill.Currency = BaseFunc.isNull(dr["Currency"],"").ToString();
            bill.Amount = dr["Amount"].ToString();
            // Rejects amounts with more than two decimals. For example, 100.005 rounds to 100.01,
            // which differs from the original, so it throws. The exception aborts building the
            // whole batch before anything is sent.
            if (Math.Round(Convert.ToDecimal(bill.Amount), 2) != Convert.ToDecimal(bill.Amount))
            {
                throw new Exception("收款单的金额小数位数不能大于2");
            }
            // Both SQL branches emit TaxAmount; other sources without that column send "0".
            if (dr.Table.Columns.Contains("TaxAmount"))
            {
                bill.TaxAmount = dr["TaxAmount"].ToString();
            }
            else
            {
                bill.TaxAmount = "0";
            }
            bill.Charge = "0";
            // Every SettleTypeID that reaches this point needs an entry in htSettleType. A missing
            // entry yields null, and ToString throws.
            bill.RecType = config.htSettleType[Convert.ToInt32(dr["SettleTypeID"])].ToString();
            bill.Abstract = dr["Description"].ToString();
            // Payer and CustomerName prefer the mapped base-data customer name and fall back to
            // the related-organisation name from the join.
            bill.Payer = BaseFunc.isEmpty(dr["CustName"], dr["Customer"]).ToString();
            bill.BuildItem = "";
            bill.IsInternalCustomer = BaseFunc.isNull(dr["CustType"],"").ToString();
            bill.CustomerNumber = BaseFunc.isNull(dr["CustNum"],"").ToString();
            bill.CustomerName = BaseFunc.isEmpty(dr["CustName"], dr["Customer"]).ToString();
            bill.RecProperty = Common.GetRecProperty(dr);
            bill.TollItem = GetTollItem(dr);
            // TollDate is the month number from Month(a.date), for example "3".
            bill.TollDate = BaseFunc.isNull(dr["Period"], "").ToString();
            // Preparer falls back to the current user's mapping. Later, an empty result is
            // replaced by config.DefUser and then by "user".
            bill.Preparer = BaseFunc.isNull(config.htUser[Convert.ToInt32(dr["PreParerID"])],
                BaseFunc.isNull(config.htUser[this.Context.UserID], "").ToString()).ToString();
            // Both SQL branches include SEntityID. Pre-receipt rows select 0 there, so GetTaxRate
            // returns "0" for them, and the TaxRate column from the SQL is not used.
            if (dr.Table.Columns.Contains("SEntityID"))
            {
                bill.TaxRate = GetTaxRate(dr);
            }
            if (bill.Preparer == "" && config.DefUser != "")
            {
                //这里有坑需要注意，EAS传送的时候如果有人名对应的不到就会报错，所以要塞一个默认人用来传送
                bill.Preparer = config.DefUser;
            }
            //银企互通是用的是备注传递回写
            if (Convert.ToInt32(dr["EntityID"]) == (int)Jallevex.ExtendPort.Data.EntityID.PreRec && dr.Table.Columns.Contains("AccountNumber"))
            {
                // Only pre-receipts get a Memo, built as "/" followed by the mapped account
                // number, or just "/" when there is none.
                bill.Memo = "/" + BaseFunc.isNull(dr["AccountNumber"], "").ToString();
            }
            // This runs after the DefUser step, so "user" is used only when both the mapping and
            // DefUser are empty.
            if (bill.Preparer == "")//如果为空添加user账号
            {
                bill.Preparer = "user";
            }
            // HouseNumber is the organisation name, or the bill number when the name is empty.
            bill.HouseNumber = BaseFunc.isEmpty(dr["Organization"], dr["BillNo"]).ToString();
            bill.PosMacNo = BaseFunc.isNull(dr["PosMacID"], "").ToString();
            bill.TransNo = BaseFunc.isNull(dr["TransNo"], "").ToString();
            // Without a LotNo column, the lot number is OrgID and TransNo joined by an underscore.
            // For example, organisation 12 with TransNo T9 gives "12_T9". When the entity has no
            // TransNo column, TransNo holds the description.
            if (dr.Table.Columns.Contains("LotNo"))
            {
                bill.LotNo = dr["LotNo"].ToString();
            }
            else
            {
                bill.LotNo = OrgID.ToString() + "_" + bill.TransNo;
            }

            //获取匹配公排批次号
            Common.getMatchRecLotNo(objContext,bill, clsBillLot);
        }

        /// <summary>
        /// The two receipt types get fixed labels. The TollItem column is read only for other
        /// entity IDs, which ARCommon's SQL does not produce.
        /// </summary>
        private string GetTollItem(DataRow dr)
        {
            if (Convert.ToInt32(dr["EntityID"]) == (int)Jallevex.ExtendPort.Data.EntityID.PreRec)
            {
                return "合同预收款";
            }
            if (Convert.ToInt32(dr["EntityID"]) == (int)Jallevex.ExtendPort.Data.EntityID.ContractRec)
            {
                return "合同应收款";
            }
            return dr["TollItem"].ToString();
        }
        /// <summary>
        /// Loads the source record named by SEntityID and RefID and turns its percentage TaxRate
        /// into a fraction rounded to two places. For example, 13 gives "0.13", and 6.5 gives
        /// 0.065, which decimal banker's rounding makes "0.06". The result stays "0" when the
        /// record, the column or a positive rate is missing. Every result is logged.
        /// </summary>
        private string GetTaxRate(DataRow dr)
        {
            string strTaxRate = "0";
            if (dr.Table.Columns.Contains("SEntityID") 
                && dr.Table.Columns.Contains("RefID")
                && Convert.ToInt32(dr["SEntityID"])>0)
            {
                EntityObject eoSource = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(dr["SEntityID"])).FindFirst("ID={0}",dr["RefID"]);
                if (eoSource != null && eoSource.EntityMap.GetDataEntityCol("TaxRate")!=null 
                    && eoSource.GetProperty("TaxRate") !=null
                    && eoSource.GetProperty("TaxRate").ToString()!=""
                    && Convert.ToDecimal(eoSource.GetProperty("TaxRate").ToString())>decimal.Zero)
                {
                    strTaxRate = System.Math.Round(Convert.ToDecimal(eoSource.GetProperty("TaxRate").ToString()) / 100, 2).ToString();
                }
            }
            BaseFunc.WriteLog("税率：" + Convert.ToString(strTaxRate));
            return strTaxRate.ToString();
        }

        /// <summary>
        /// Builds the charge bill from the already completed main bill. Amount is "0" and Charge is
        /// the negated poundage, so 5.00 becomes "-5.00". The "_Poundage" suffix keeps its SourceNo
        /// distinct from the main bill's, so SaveARRecBill does not replace the main bill's record.
        /// </summary>
        public static void GetEasARRecBillCharge(ObjectContext objContent,easRecBill sourcebill, DataRow dr, easRecBill bill,decimal Poudage)
        {
            bill.OpType = "10";
            bill.SourceNo = String.Format("{0}_{1}", sourcebill.SourceNo, "Poundage");
            bill.SourceSystem = "SSC_JZ";
            bill.OrgCode = sourcebill.OrgCode;
            bill.Date = sourcebill.Date;
            bill.RecDate = sourcebill.RecDate;
            bill.RecItem = sourcebill.RecItem;
            bill.RecBankAccount = sourcebill.RecBankAccount;
            bill.RecBank = sourcebill.RecBank;
            bill.Currency = sourcebill.Currency;
            bill.Amount = "0";
            bill.Charge = (-1 * Poudage).ToString();
            bill.RecType = sourcebill.RecType;
            bill.Abstract = sourcebill.Abstract;
            bill.Payer = BaseFunc.isEmpty(dr["CustName"], dr["Customer"]).ToString();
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
        }

        #region 同应收
        /// <summary>
        /// 开始传送工单
        /// </summary>
        public string TransARBill(int OrgID, List<ReceBill> arBills,bool isUpdateTrans)
        {
            string strMessage = ""; 
            #region 传送单据
            StringBuilder strBuilder = new StringBuilder();    //总描述
            StringBuilder strBuilderTrans = new StringBuilder();    //更新数据
            // num counts successful sends since the last flush, and the flush is triggered by this
            // count.
            int num =0;
            // lstLotNo holds groups that had a failure. htLotNo maps each group to the SourceNos
            // already sent successfully, which are the ones to reverse if the group fails later.
            List<string> lstLotNo = new List<string>();
            Hashtable htLotNo = new Hashtable();
            string strTempSCBillNo = "";
            try
            {
            foreach (ReceBill bill in arBills)
            {
                // Once any bill in a group fails, later bills in that group are skipped and
                // logged. Bills sent earlier in the list are handled by the reversal step below,
                // so list order decides which bills are sent and which are skipped.
                if (!lstLotNo.Contains(bill.GroupID))
                {
                    if (TransARRecBill(bill, ref strMessage, out strTempSCBillNo))
                    {
                        SaveARRecBill(this.Context, OrgID, bill, strTempSCBillNo, ref strBuilderTrans);
                        num++;
                        // Flushes after 51 successes, since the test is num > 50. It saves the
                        // queued ReceiptRecords and, when isUpdateTrans is set, runs the
                        // accumulated isTrans updates.
                        if (num > 50)
                        {
                            this.Context.SaveChanges();
                            if (isUpdateTrans)
                            {
                                Common.ExecData(Context, strBuilderTrans.ToString());
                                strBuilderTrans.Clear();
                            }
                            num = 0;
                        }
                        if (htLotNo.ContainsKey(bill.GroupID))
                        {
                            ArrayList arrData = htLotNo[bill.GroupID] as ArrayList;
                            arrData.Add(bill.easRecBill.SourceNo);
                            htLotNo[bill.GroupID] = arrData;
                        }
                        else
                        {
                            htLotNo[bill.GroupID] = new ArrayList() { bill.easRecBill.SourceNo };
                        }
                        strBuilder.AppendLine(String.Format("工单传送成功:[{0}]", bill.easRecBill.SourceNo));
                        Common.WriteLog(this.Context, OrgID, (int)OffPort.WorkFlow, String.Format("工单传送成功:[{0}]", bill.easRecBill.SourceNo));
                    }
                    else
                    {
                        Common.WriteLog(this.Context, OrgID, (int)OffPort.WorkFlow, String.Format("工单[{0}]传送异常(组别号{2}):{1}", bill.easRecBill.SourceNo, strMessage,bill.GroupID));
                        strBuilder.AppendLine(String.Format("工单[{0}]传送异常(组别号{2}):{1}", bill.easRecBill.SourceNo, strMessage, bill.GroupID));
                        // strMessage now holds the status text returned by TransARRecBill.
                        lstLotNo.Add(bill.GroupID);
                    }
                }
                else
                {
                    Common.WriteLog(this.Context, OrgID, (int)OffPort.WorkFlow, String.Format("组别号[{0}已失败，取消单[{1}]传送", bill.GroupID,  bill.easRecBill.SourceNo));
                    strBuilder.AppendLine(String.Format("组别号[{0}已失败，取消单[{1}]传送", bill.GroupID, bill.easRecBill.SourceNo));
                }

            }
            }
            catch (Exception e)
            {
                // An exception ends the loop. Successes up to that point are still saved by the
                // final flush, but bills after the failing one are not sent.
                Common.WriteLog(this.Context, OrgID, (int)OffPort.WorkFlow, e.Message);
                strBuilder.AppendLine(e.Message);
            }
            // Final flush for the remainder. The isTrans updates run only when isUpdateTrans is
            // true, so with false the source rows stay untransferred.
            if (num > 0)
            {
                this.Context.SaveChanges();
                if (strBuilderTrans.Length > 0)
                {
                    if (isUpdateTrans)
                    {
                        Common.ExecData(Context, strBuilderTrans.ToString());
                    }
                }

            }
            #endregion
            //返回组别号的处理
            if (lstLotNo != null && lstLotNo.Count > 0)
            {
                UnDoBillTransData data = new UnDoBillTransData();
                data.Context = Context;
                foreach (string strLotNo in lstLotNo)
                {
                    if (htLotNo != null && htLotNo.ContainsKey(strLotNo))
                    {
                        strBuilder.AppendLine(String.Format("撤销批次号工单:{0}", strLotNo));
                        Common.WriteLog(this.Context, OrgID, (int)OffPort.WorkFlow, String.Format("撤销批次号工单:{0}", strLotNo));
                        ArrayList arrData = htLotNo[strLotNo] as ArrayList;
                        InValuesQualifier iQ = new InValuesQualifier("SourceNo", arrData);
                        EntityObjectFactory eof = EntityObjectFactory.GetInstance(this.Context,
                            (int)Jallevex.ExtendPort.Data.EntityID.ReceiptRecord);
                        eof.BatchFetchMode = BatchFetchMode.Normal;
                        EntityObjectList eoList = eof.Find(iQ);
                        if (eoList != null && eoList.Count > 0)
                        {
                            arrData = new ArrayList();
                            foreach (EntityObject eo in eoList)
                            {
                                arrData.Add(eo.PrimaryKeyValue);
                            }
                            data.TransRecUnDoBill(arrData);
                        }

                    } 

                }
            }
            return strBuilder.ToString();
        }
        protected void SaveARRecBill(ObjectContext Context, int OrgID, ReceBill recBill, string SCBillNo, ref StringBuilder sb)
        {
            // An existing record with the same SourceNo is logged and deleted before a new one is
            // created, so each SourceNo is kept at most once. Nothing is persisted here; the
            // caller's SaveChanges does that.
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(Context, (int)Jallevex.ExtendPort.Data.EntityID.ReceiptRecord);
            EntityObject eoRec = eof.FindFirst("SourceNo={0}", recBill.easRecBill.SourceNo);
            if (eoRec != null)
            {
                Common.WriteDelBillLog(eoRec);
                eoRec.Delete();
            }
            EntityObject eoRecord = eof.CreateObject();
            eoRecord.SetProperty("OrganizationID", OrgID);
            eoRecord.SetProperty("Amount", Convert.ToDecimal(recBill.easRecBill.Amount));
            eoRecord.SetProperty("Charge", Convert.ToDecimal(recBill.easRecBill.Charge));
            eoRecord.SetProperty("SourceNo", recBill.easRecBill.SourceNo);
            eoRecord.SetProperty("OrgCode", recBill.easRecBill.OrgCode);
            eoRecord.SetProperty("RecBankAccount", recBill.easRecBill.RecBankAccount);
            eoRecord.SetProperty("RecBank", recBill.easRecBill.RecBank);
            eoRecord.SetProperty("Currency", recBill.easRecBill.Currency);
            eoRecord.SetProperty("RecType", recBill.easRecBill.RecType);
            eoRecord.SetProperty("Abstract", recBill.easRecBill.Abstract);
            eoRecord.SetProperty("CustomerType", recBill.easRecBill.IsInternalCustomer);
            eoRecord.SetProperty("CustomerNumber", recBill.easRecBill.CustomerNumber);
            eoRecord.SetProperty("CustomerName", recBill.easRecBill.CustomerName);
            eoRecord.SetProperty("RecProperty", recBill.easRecBill.RecProperty);
            eoRecord.SetProperty("HouseNumber", recBill.easRecBill.HouseNumber);
            eoRecord.SetProperty("TollDate", recBill.easRecBill.TollDate);
            eoRecord.SetProperty("easLotNo", recBill.easRecBill.LotNo);
            eoRecord.SetProperty("TransNo", recBill.easRecBill.TransNo);
            eoRecord.SetProperty("LotNo", recBill.GroupID);
            // TransDate, SCBillNo and PriEntityID are set only when the entity maps those columns.
            if (eoRecord.EntityMap.GetDataEntityCol("TransDate") != null)
            {
                eoRecord.SetProperty("TransDate", Toolkit.GetServerTime(Context));
            }
            if (eoRecord.EntityMap.GetDataEntityCol("SCBillNo") != null)
            {
                eoRecord.SetProperty("SCBillNo", SCBillNo);
            }
            if (eoRecord.EntityMap.GetDataEntityCol("PriEntityID") != null)
            {
                eoRecord.SetProperty("PriEntityID", recBill.priEntityID);
            }
            EntityObjectFactory eofd = EntityObjectFactory.GetInstance(Context, (int)Jallevex.ExtendPort.Data.EntityID.ReceiptRecordDetail);
            if (recBill.details != null)
            {
                foreach (RecBillDetail recDetail in recBill.details)
                {
                    List<int> lstBillID = new List<int>();//自动勾兑时1张收款单可能有两行明细来源于同一张源单，需要防重
                    foreach (BillDetailItem item in recDetail.LstBillID)
                    {
                        EntityObject eoRecDetail = eofd.CreateObject();
                        eoRecDetail.SetProperty("EntityID", recDetail.EntityID);
                        eoRecDetail.SetProperty("BillID", item.BillID);
                        eoRecDetail.SetProperty("zsReceBillID", eoRecord.PrimaryKeyValue);
                        eoRecDetail.SetProperty("ForegiftSettleID", item.ForegiftSettleID);
                        eoRecDetail.SetProperty("DetailEntityID", item.DetailEntityID);
                        eoRecDetail.SetProperty("DetailID", item.DetailBillID);
                        if (!lstBillID.Contains(item.BillID))//手续费场景下的是，一张托收面额表，有收款又有手续费
                        {
                            lstBillID.Add(item.BillID);
                            // The update text is only collected in sb and is executed later by the
                            // caller. Each distinct BillID gets one isTrans update on its own
                            // table.
                            sb.AppendLine(String.Format(" update {0} set isTrans=1 where id={1}", Common.GetTableName(recDetail.EntityID), item.BillID));
                            #region A/R应收月分表支持
                            int EntityID = 0;//项目表EntityID
                            int mod = 0;//取模
                            // For split tables, the same row is also flagged in the _PrevYear
                            // table and in the table suffixed with mod. For example, mod 3 targets
                            // the table name followed by "_3".
                            if (Jallevex.BaseSystem.BaseInfo.BaseFunc.IsSplitTable(Context, recDetail.EntityID, ref EntityID, ref mod))
                            {
                                sb.AppendLine(String.Format("update {0} set IsTrans=1 where ID={1}"
                                    , Common.GetTableName(recDetail.EntityID) + "_PrevYear"
                                    , item.BillID));
                                sb.AppendLine(String.Format("update {0} set IsTrans=1 where ID={1}"
                                    , Common.GetTableName(recDetail.EntityID) + "_" + mod.ToString()
                                    , item.BillID));

                            }
                            #endregion
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 调用webservice传送工单
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        protected bool TransARRecBill(ReceBill bill, ref string strMessage,out string SCBillNo)
        {
            SCBillNo = "";
            // A status of "ok" in any letter case counts as success, and data is returned as the
            // share-center bill number. Any other status is passed back as the message. Exceptions
            // from the call propagate to the caller's catch.
            easResult soft = easCommonFun.SetCollectTheBill(bill.easRecBill);
            if(string.Equals(soft.status,"ok", StringComparison.OrdinalIgnoreCase))
            {
                SCBillNo = soft.data;
                return true;
            }
            else
            {
                strMessage = soft.status;
                return false;

            }
        }
        #endregion
    }
}
