/*
 * Pushes fixed-asset card data, built from checked purchase AP bills, to an external service and
 * records each successful push locally. GetFaCurCardTransData reads the shared-center config and
 * runs the SQL from GetFaCurCardTransSQL. GetFaCurCardBills and GetFaCurCardBill then group the
 * rows into one FaCurCardBill per purchase AP ID. The list overload of TransFaCurCardBill sends
 * each bill through the single-bill overload. For each success, SaveFaCurCardBill replaces the
 * local transfer record and queues SQL that flags the source bill as transferred. Entity changes
 * and queued SQL are committed together in batches, with Context.SaveChanges run before the queued
 * SQL each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using System.Data;
using System.Reflection;
using System.Web;
using System.Collections;
using Jallevex.Common;
using System.Xml.Serialization;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// 传送数据管理类
    /// </summary>
    public class FaCurCardTransData : RuntimeBusiLogic
    {
        /// <summary>
        /// Log name passed to BaseFunc.WriteLog for the source number and the raw service result of
        /// each push.
        /// </summary>
        private static string FaCurCardLog = "FaCurCardLog";

        /// <summary>
        /// The first two IDs name the local transfer record and its detail lines. PurchaseAPEntity
        /// is both the EntityID column emitted by the query and the key used to resolve the
        /// purchase AP table name.
        /// </summary>
        private const int FaCurCardBillEntity = 2274522;
        private const int FaCurCardBillDetailEntity = 2274523;
        private const int PurchaseAPEntity = 2274425;

        /// <summary>
        /// Keys looked up in config.htbasedata; each one yields one extra select column in
        /// GetFaCurCardBaseDataSelect.
        /// </summary>
        private const int BDTypeDepartment = 21;
        private const int BDTypeEmployee = 22;
        private const int BDTypeCurrency = 8;
        private const int BDTypeMeasureUnit = 15;
        private const int BDTypeMaterialGroup = 17;

        /// <summary>
        /// Possible values of the DictionaryEntry.Key found in config.htbasedata; each maps to the
        /// table alias whose column supplies the base-data code.
        /// </summary>
        private const int BDOrganization = 392;
        private const int BDDepartment = 228;
        private const int BDWHDepartment = 996;
        private const int BDEmployee = 223;
        private const int BDMaterialGroup = 645;
        private const int BDMaterial = 642;
        private const int BDCurrency = 946;
        private const int BDMeasureUnit = 987;

        /// <summary>
        /// 传送固定资产单据
        /// </summary>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="arrBills">单据ID</param>
        /// <returns></returns>
        public string TransFaCurCardBill(int OrgID, ArrayList arrBills)
        {
            string strMessage = "";
            List<FaCurCardBill> lstFaCurCardBill = GetFaCurCardTransData(OrgID, arrBills, ref strMessage);
            // The config-missing message set by GetFaCurCardTransData is replaced here, so an
            // absent config and an empty query result return the same text to the caller.
            if (lstFaCurCardBill == null || lstFaCurCardBill.Count == 0)
            {
                strMessage = "没有获取到可以传送的固定资产数据";
                Common.WriteLog(this.Context, OrgID, (int)ShareCenterConfig.ShareLogTypeEnum.SLTOnLine, strMessage);
                return strMessage;
            }
            return TransFaCurCardBill(OrgID, lstFaCurCardBill);
        }

        /// <summary>
        /// 传送固定资产数据
        /// </summary>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="CardBill">固定资产数据</param>
        /// <returns></returns>
        public string TransFaCurCardBill(int OrgID, List<FaCurCardBill> CardBill)
        {
            string strMessage = "";
            StringBuilder sb = new StringBuilder();
            StringBuilder sbsql = new StringBuilder();
            // Counts successful bills whose entity changes and queued SQL are not yet committed.
            int j = 0;
            try
            {
                foreach (FaCurCardBill bill in CardBill)
                {
                    // strMessage is shared across iterations and is only rewritten on failure, so
                    // it holds the status of the bill that just failed when read in the else
                    // branch.
                    if (TransFaCurCardBill(bill, ref strMessage))
                    {
                        //插入到传送记录中
                        SaveFaCurCardBill(OrgID, bill, ref sbsql);
                        j++;
                        // A flush happens after 51 successes (j > 50) and the counter then
                        // restarts; e.g. 120 successes commit as 51, 51, then 18 in the final
                        // block below.
                        if (j > 50)
                        {
                            // Entity changes are saved first, then the flag updates run, so
                            // transfer records and IsTransFaCard flags are committed in the same
                            // batch step.
                            Context.SaveChanges();
                            Common.ExecData(this.Context, sbsql.ToString());
                            sbsql.Clear();
                            j = 0;
                        }
                        sb.AppendLine(string.Format("固定资产传送成功:[{0}]", bill.easfacurcardbill.SourceNo));
                        Common.WriteLog(this.Context, OrgID, (int)ShareCenterConfig.ShareLogTypeEnum.SLTOnLine, string.Format("固定资产传送成功:[{0}]", bill.easfacurcardbill.SourceNo));
                    }
                    else
                    {
                        sb.AppendLine(string.Format("固定资产[{0}]传送异常:{1}", bill.easfacurcardbill.SourceNo, strMessage));
                        Common.WriteLog(this.Context, OrgID, (int)ShareCenterConfig.ShareLogTypeEnum.SLTOnLine, string.Format("固定资产[{0}]传送异常:{1}", bill.easfacurcardbill.SourceNo, strMessage));
                    }
                }
                // Commits the last partial batch. j is zero when nothing succeeded or the loop
                // ended right after a flush.
                if (j > 0)
                {
                    Context.SaveChanges();
                    if (sbsql.Length > 0)
                    {
                        Common.ExecData(Context, sbsql.ToString());
                    }
                }
            }
            catch (Exception e) {
                // Any exception leaves the loop, so bills after the one that raised it are not
                // attempted.
                Common.WriteLog(this.Context, OrgID, (int)ShareCenterConfig.ShareLogTypeEnum.SLTOnLine, string.Format("固定资产[{0}]传送异常:{1}", CardBill[0].easfacurcardbill.SourceNo, e.Message));
                sb.AppendLine("传送发生异常："+ e.Message);
                // Bills already transferred in the current batch are still saved and flagged.
                if (sbsql.Length > 0)
                {
                    try
                    {
                        Context.SaveChanges();
                        Common.ExecData(Context, sbsql.ToString());
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog(this.Context, OrgID, (int)ShareCenterConfig.ShareLogTypeEnum.SLTOnLine, string.Format("固定资产[{0}]传送异常:{1}", CardBill[0].easfacurcardbill.SourceNo, ex.Message));
                        sb.AppendLine("传送发生异常："+ ex.Message);
                    }
                }
            }
            // Returns one line per processed bill plus any exception lines; callers receive text,
            // not a success flag.
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the local transfer record for the bill's SourceNo and appends flag SQL to sb.
        /// Nothing is written until the caller runs Context.SaveChanges and executes sb. It reads
        /// details[0], which GetFaCurCardBills always fills with one entry.
        /// </summary>
        protected void SaveFaCurCardBill(int OrgID, FaCurCardBill cardbill, ref StringBuilder sb)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(Context, FaCurCardBillEntity);
            // GetFaCurCardBill reuses an existing SourceNo on a retransfer, so this lookup finds
            // the older record, which is logged and deleted; only one record per SourceNo remains.
            EntityObject obj = factory.FindFirst("SourceNo={0}", cardbill.easfacurcardbill.SourceNo);
            if (obj != null)
            {
                Common.WriteDelBillLog(obj);
                obj.Delete();
            }
            EntityObject NewObj = factory.CreateObject();
            NewObj.SetProperty("OrganizationID", OrgID);
            NewObj.SetProperty("SourceNo", cardbill.easfacurcardbill.SourceNo);
            NewObj.SetProperty("OrgCode", cardbill.easfacurcardbill.OrgCode);
            NewObj.SetProperty("Employee", cardbill.easfacurcardbill.Reimbursement);
            NewObj.SetProperty("Date", Convert.ToDateTime(cardbill.easfacurcardbill.RequestDate));
            NewObj.SetProperty("DeptName", cardbill.easfacurcardbill.DeptName);
            NewObj.SetProperty("Telephone", cardbill.easfacurcardbill.Telephone);
            NewObj.SetProperty("ImageCode", cardbill.easfacurcardbill.ImageCode);
            NewObj.SetProperty("Remark", cardbill.easfacurcardbill.Remark);
            NewObj.SetProperty("TransDate", Toolkit.GetServerTime(Context));
            // The same details[0].EntityID value is used as the purchase AP row ID in the update
            // statements below.
            NewObj.SetProperty("PurchaseAPID", cardbill.details[0].EntityID);
            //update
            sb.AppendLine(string.Format(" update {0} set IsTransFaCard=1 where id={1}", Common.GetTableName(PurchaseAPEntity), cardbill.details[0].EntityID));
            int PartFlag = 0, PrevField = 0;

            // When the purchase AP entity is split across tables, the flag is also set in the
            // _PrevYear table and in the table suffixed with PrevField, so the row is marked
            // wherever it is stored.
            if (BaseFunc.IsSplitTable(Context, PurchaseAPEntity, ref PartFlag, ref PrevField))
            {
                sb.AppendLine(string.Format("update {0} set IsTransFaCard=1 where ID={1}", Common.GetTableName(PurchaseAPEntity) + "_PrevYear", cardbill.details[0].EntityID));
                sb.AppendLine(string.Format("update {0} set IsTransFaCard=1 where ID={1}", Common.GetTableName(PurchaseAPEntity) + "_" + PrevField, cardbill.details[0].EntityID));
            }


            EntityObjectFactory detailfactory = EntityObjectFactory.GetInstance(Context, FaCurCardBillDetailEntity);
            // Creates one detail record per purchase AP detail ID collected for this bill, each
            // linked to the new header through its primary key.
            foreach (int billid in cardbill.details[0].LstBillID) {
                EntityObject newdetailObj = detailfactory.CreateObject();
                newdetailObj.SetProperty("zsFaCurCardBillID", NewObj.PrimaryKeyValue);
                newdetailObj.SetProperty("PurchaseAPDetailID", billid);
            }
        }
        /// <summary>
        /// Sends one bill and treats only a status of "ok", compared case-insensitively, as
        /// success. Any other status becomes the error message.
        /// </summary>
        protected bool TransFaCurCardBill(FaCurCardBill bill, ref string strMessage)
        {
            BaseFunc.WriteLog(FaCurCardLog, bill.easfacurcardbill.SourceNo);
            easResult result = easCommonFun.SetFaCurCardBill(bill.easfacurcardbill);
            BaseFunc.WriteLog(FaCurCardLog, result.ToString());
            if (string.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            else
            {
                strMessage = result.status;
                return false;
            }
        }


        /// <summary>
        /// 获取固定资产传送数据
        /// </summary>
        /// <param name="OrgID">组织机构ID</param>
        /// <param name="arrBills">需要传送的单据ID</param>
        /// <param name="strMessage">消息</param>
        /// <returns></returns>
        public List<FaCurCardBill> GetFaCurCardTransData(int OrgID, ArrayList arrBills, ref string strMessage)
        {
            //获取传送设置
            ShareCenterConfig config = Common.GetTransSet(this.Context, OrgID);
            List<FaCurCardBill> lstCardBill = new List<FaCurCardBill>();
            // Returning null here makes the caller report its generic no-data message.
            if (config == null)
            {
                strMessage = string.Format("组织机构没有进行共享中心配置");
                return null;
            }
            // Rows come back ordered by EntityID then ID, with one row per purchase AP detail
            // line.
            DataTable dt = Common.GetData(this.Context, GetFaCurCardTransSQL(OrgID, config, arrBills));

            GetFaCurCardBills(lstCardBill, config, dt, OrgID);
            return lstCardBill;
        }

        /// <summary>
        /// 固定资产传送SQL
        /// </summary>
        /// <param name="OrgID"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public string GetFaCurCardTransSQL(int OrgID, ShareCenterConfig config, ArrayList arrbills)
        {
            StringBuilder sb = new StringBuilder();
            string filter = "";

            // Explicit IDs override the period filter; e.g. IDs 5 and 9 give " and a.ID in (5,9)"
            // with no organization condition. Each ID is converted to Int64, so a non-numeric
            // entry throws here.
            if (arrbills != null && arrbills.Count > 0)
            {
                filter = string.Format(" and a.ID in ({0})", string.Join(",", arrbills.ToArray().Select(o => Convert.ToInt64(o))));
            }
            else
            {
                // Without IDs, the window runs from the current period's begin date up to, but not
                // including, the same day one month later, limited to this organization.
                DateTime beginDate = Common.GetCurPeriodBeginDate(this.Context,OrgID);
                filter = string.Format(" and a.Date>='{0}' and a.Date<'{1}' and a.OrganizationID={2}",
                       beginDate.ToString("yyyy-MM-dd"), beginDate.AddMonths(1).ToString("yyyy-MM-dd"), OrgID);

            }
            sb.AppendLine(string.Format("select * from ("));
            // Keeps only checked bills (CheckID>0) not yet flagged IsTransFaCard and whose
            // material has MatNature=1. NoTaxAmountRMB multiplies the untaxed amount by the
            // exchange rate, treating a null or non-positive rate as 1 and a null amount as 0. For
            // example, rate 6.5 with 100 gives 650, and rate 0 with 100 gives 100. The {2} slot
            // receives the comma-led base-data columns.
            sb.AppendLine(string.Format(@"SELECT {0} as EntityID,a.BillNo, a.ID,b.ID as PurchaseAPDetailID,b.WHBillDetailID as DetailID, c.MaterialID, j.Number AS empNumber, k.Name AS departmentName, a.Date, a.OrganizationID, j.Phone AS Tel, e.Name AS FaSort, d.Name AS FaName, 
                      b.Description AS FaDescription, c.CurQty, f.Name AS unitName, '仓库' AS stgPlace, d.Model, a.CurrencyID,b.InvoiceAmount, b.TaxAmount, b.NoTaxAmount,c.RefID as POID, i.BillNO as POBillNo, 
                      i.Date AS FaDate, l.Name AS manageDept,case when isnull(a.ExchangeRate,1.0)<=0 then 1.0 else isnull(a.ExchangeRate,1.0) end * isnull(b.NoTaxAmount,0) as NoTaxAmountRMB
            {2}
            FROM      jzPurchaseAP AS a LEFT JOIN jzPurchaseAPDetail AS b ON b.PurchaseAPID = a.ID
                      Left JOIN jzWHBillDetail AS c ON b.WHBillDetailID = c.ID  
                      left join jzWarehouseBill w on c.WareHouseBillID=w.id
                      Left JOIN jzCurrency AS g ON a.CurrencyID = g.ID 
                      LEFT JOIN jzMeasureUnit AS f on c.MeasureUnitID =f.id
                      LEFT JOIN jzMaterial AS d ON c.MaterialID = d.ID 
                      LEFT JOIN jzMaterialGroup AS e ON d.MaterialGroupID = e.ID 
                      LEFT JOIN jzPODetail AS h ON c.EntityID = 2270088 AND c.RefID = h.ID 
                      LEFT JOIN jzPurchaseOrder AS i ON i.ID = h.PurchaseOrderID 
                      LEFT JOIN jzEmployee AS j ON a.EmployeeID = j.ID 
                      LEFT JOIN jzDepartMent AS k ON w.DepartMentID = k.ID 
                      LEFT JOIN jzOrganization AS l ON k.OrganizationID = l.ID
                where a.CheckID>0 and a.IsTransFaCard=0 and d.MatNature=1 {1}  
          ",
                    PurchaseAPEntity, filter, GetFaCurCardBaseDataSelect(config)));

            // Wrapping the query as derived table t lets the outer ORDER BY sort on the inner
            // column aliases.
            sb.AppendLine(@") t order by EntityID,ID");
            return sb.ToString();
        }

        /// <summary>
        /// Builds, in fixed order, the Department, EmpCode, Currency, Unit and FaSortName columns.
        /// Each starts with a comma so the text can follow the last column of the select list.
        /// </summary>
        private string GetFaCurCardBaseDataSelect(ShareCenterConfig config)
        {
            Hashtable ht = config.htbasedata;
            StringBuilder sb = new StringBuilder();
            ArrayList alist = new ArrayList();
            alist.Add(BDTypeDepartment);
            alist.Add(BDTypeEmployee);
            alist.Add(BDTypeCurrency);
            alist.Add(BDTypeMeasureUnit);
            alist.Add(BDTypeMaterialGroup);

            foreach (int bdfield in alist)
            {
                // A default DictionaryEntry has a null Key, so a type missing from htbasedata
                // yields an empty string literal column instead of failing.
                DictionaryEntry de = new DictionaryEntry();

                if (ht.ContainsKey(bdfield))
                {
                    de = (DictionaryEntry)ht[bdfield];
                }

                switch (Convert.ToInt32(bdfield))
                {
                    case BDTypeDepartment:
                        sb.AppendFormat(",{0} as Department", de.Key != null ? GetFaCurCardBaseDataSelect(de, 0) : "''");
                        break;
                    case BDTypeEmployee:
                        sb.AppendFormat(",{0} as EmpCode", de.Key != null ? GetFaCurCardBaseDataSelect(de,0) : "''");
                        break;
                    case BDTypeCurrency:
                        sb.AppendFormat(",{0} as Currency", de.Key != null ? GetFaCurCardBaseDataSelect(de, 0) : "''");
                        break;
                    case BDTypeMeasureUnit:
                        sb.AppendFormat(",{0} as Unit", de.Key != null ? GetFaCurCardBaseDataSelect(de, 0) : "''");
                        break;
                    case BDTypeMaterialGroup:
                        sb.AppendFormat(",{0} as FaSortName", de.Key != null ? GetFaCurCardBaseDataSelect(de, 0) : "''");
                        break;



                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Maps the configured base-data entity (de.Key) to the query alias for its table and uses
        /// de.Value as the column name; e.g. key BDEmployee with value Number gives "j.Number".
        /// Both department keys map to k, the department of the warehouse bill. Unknown keys yield
        /// an empty string literal.
        /// </summary>
        private string GetFaCurCardBaseDataSelect(DictionaryEntry de, int type = 0)
        {
            switch (Convert.ToInt32(de.Key)) {

                case BDOrganization:
                    return string.Format("l.{0} ", de.Value);
                case BDDepartment:
                case BDWHDepartment:
                    return string.Format("k.{0}", de.Value);
                case BDEmployee:
                    return string.Format("j.{0}", de.Value);
                case BDMaterialGroup:
                    return string.Format("e.{0}", de.Value);
                case BDMaterial:
                    return string.Format("d.{0}", de.Value);
                case BDCurrency:
                    return string.Format("g.{0}", de.Value);
                case BDMeasureUnit:
                    return string.Format("f.{0}", de.Value);
                default: return "'' ";

            }
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="lstCardBill"></param>
        /// <param name="config"></param>
        /// <param name="dt"></param>
        public void GetFaCurCardBills(List<FaCurCardBill> lstCardBill, ShareCenterConfig config, DataTable dt,int OrgID)
        {
            // Tracks IDs already grouped, so each purchase AP ID is processed once, at its first
            // row.
            List<int> lstID = new List<int>();
            foreach (DataRow dr in dt.Rows)
            {
                if (!lstID.Contains(Convert.ToInt32(dr["ID"])))
                {
                    lstID.Add(Convert.ToInt32(dr["ID"]));
                    FaCurCardBill facardbill = new FaCurCardBill();
                    facardbill.easfacurcardbill = new easFaCurCardBill();

                    // All rows of that purchase AP become its detail lines, while the first row dr
                    // supplies the header values.
                    DataRow[] rows = dt.Select(string.Format("ID={0}", Convert.ToInt32(dr["ID"])));
                    GetFaCurCardBill(facardbill.easfacurcardbill, config, OrgID, dr, rows);

                    //获取明细.
                    BillDetail billdetail = null;
                    // The first row creates the BillDetail with the bill ID and its detail ID;
                    // later rows only add their detail IDs. Each card bill therefore carries
                    // exactly one BillDetail.
                    foreach (DataRow dr1 in rows)
                    {
                        if (billdetail == null)
                        {
                            billdetail = new BillDetail(Convert.ToInt32(dr1["ID"]), Convert.ToInt32(dr1["PurchaseAPDetailID"]));

                        }
                        else
                        {
                            billdetail.AddBills(Convert.ToInt32(dr1["PurchaseAPDetailID"]));
                        }
                    }
                    facardbill.details = new List<BillDetail>();
                    facardbill.details.Add(billdetail);
                    lstCardBill.Add(facardbill);

                }
            }
        }

        /// <summary>
        /// Returns the SourceNo of an earlier transfer record for this purchase AP bill, or an
        /// empty string when none exists.
        /// </summary>
        private string GetLastBillNo(int BillID) {
            EntityObjectFactory detailfactory = EntityObjectFactory.GetInstance(Context, FaCurCardBillEntity);
            EntityObject obj = detailfactory.FindFirst("PurchaseAPID={0}", BillID);
            if (obj == null) return "";
            return obj.GetProperty("SourceNo").ToString();
        }
        /// <summary>
        /// Fills the outgoing header and one detail per row. String fields fall back to "" when the
        /// column is null.
        /// </summary>
        private void GetFaCurCardBill(easFaCurCardBill bill, ShareCenterConfig config, int OrgID, DataRow dr, DataRow[] rows)
        {
            // Fixed operation type and source-system tags sent with every bill.
            bill.OperType = "10";
            bill.SourceSystem = "SSC_JZ";
            // OrgCode comes from config.htProject keyed by OrgID, and is empty when there is no
            // entry.
            bill.OrgCode = BaseFunc.isNull(config.htProject[OrgID], "").ToString();
            string ImageCode = string.Format("JALLEVEX{0}_{1}", dr["EntityID"], dr["BillNo"]);
            // When the image service channel type is 2, the code from ImageData.getNewImageNo
            // replaces the default built from EntityID and BillNo.
            if (ImageData.getImageServiceChannelType(Context, OrgID) == 2)//图片服务中心
            {
                ImageCode = ImageData.getNewImageNo(Context, OrgID, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(), Convert.ToInt32(BaseFunc.isNull(dr["ID"], 0)));
            }
            // Reusing a previous SourceNo keeps a retransfer under the same number, which
            // SaveFaCurCardBill uses to replace the old record. Otherwise a new number is
            // generated from the header row's DetailID.
            string sourceNoTemp = GetLastBillNo(Convert.ToInt32(dr["ID"]));

            if(string.IsNullOrEmpty(sourceNoTemp))
                bill.SourceNo = TransBillXML.getBillLotNo(TransBillXML.easPortType.FaCardBill, Convert.ToInt32(dr["EntityID"]), dr["BillNo"].ToString(), dr["DetailID"].ToString(), false);
            else
                bill.SourceNo = sourceNoTemp;

            
            // The configured EmpCode column wins when not empty; otherwise the employee number is
            // used.
            bill.Reimbursement = BaseFunc.isEmpty(dr["EmpCode"], BaseFunc.isNull(dr["empNumber"], "").ToString()).ToString(); //报账人
            bill.RequestDate = Convert.ToDateTime(dr["Date"]).ToString("yyyy-MM-dd"); //申请日期
            bill.DeptName = BaseFunc.isNull(dr["Department"], "").ToString();//申请人部门
            bill.Telephone = BaseFunc.isNull(dr["Tel"], "").ToString();//电话
            bill.ImageCode = ImageCode;//影像编码

            bill.Remark = "";//备注
            //添加明细
            List<easFaCurCardBillDetial> details = new List<easFaCurCardBillDetial>();
            foreach (DataRow dr1 in rows)
            {
                easFaCurCardBillDetial detial = new easFaCurCardBillDetial();

                // A fixed fallback category code is sent when FaSortName is empty.
                detial.FixAssetTypeCode = BaseFunc.isEmpty(dr1["FaSortName"],"152701").ToString();//固定资产类别编码
                detial.FixAssetName = BaseFunc.isNull(dr1["FaName"], "").ToString();//固定资产名称
                detial.Remark = BaseFunc.isNull(dr1["FaDescription"], "").ToString();
                detial.Quantity = BaseFunc.isNull(dr1["CurQty"], "").ToString();//数量
                detial.UnitCode = BaseFunc.isNull(dr1["Unit"], "").ToString();//计量单位
                // Uses the purchase order date when present, otherwise the purchase AP bill date.
                detial.HappendDate = Convert.ToDateTime(BaseFunc.isNull(dr1["FaDate"], dr1["Date"])).ToString("yyyy-MM-dd");//发生日期
                detial.WareHouseName = BaseFunc.isNull(dr1["stgPlace"], "").ToString();//存放地点
                detial.Model = BaseFunc.isNull(dr1["Model"], "").ToString();//规格型号
                // Read from the header row dr, so every detail line carries the header's
                // department.
                detial.ManageDeptName = BaseFunc.isNull(dr["Department"], "").ToString();//归口管理部门
                // Amount holds the untaxed amount in the bill currency, while NoTaxAmount holds
                // the converted value from NoTaxAmountRMB.
                detial.Amount = BaseFunc.isNull(dr1["NoTaxAmount"], "").ToString();//金额
                detial.NoTaxAmount = BaseFunc.isNull(dr1["NoTaxAmountRMB"], "").ToString();//金额
                detial.Currency = BaseFunc.isNull(dr1["Currency"], "").ToString();//币别
                details.Add(detial);
            }
            bill.Details = details.ToArray();
        }
    }
}
