/*
 * Turns queued requests into electronic invoice requests, one invoice per queued bill.
 * PlayFunction is the timer entry point. It reads pending records of entity 2274080, and for each
 * one GetBillData loads the bill's uninvoiced detail lines. A JSON round trip maps those lines
 * into InvoiceData rows, which become one ZTInvoice with one item per ItemNumber and one UserData
 * notification. The small helpers build the serial, the remark, the buyer address text and the
 * item names. The result of GenerateBlueInvoice, or a bill with nothing left to invoice, decides
 * whether the record is marked isCalled, and a static flag keeps runs from overlapping.
 */
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.ExtendPort.Data.InvoiceZT;
using Jallevex.Framework;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.Configuration;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// Timer service that works through the invoice queue. objContext is kept across runs and sbMsg
    /// is rebuilt for each record. isRunning is static, so it is shared by every instance in the
    /// process.
    /// </summary>
    public class JnlDataTimer : ITimerService
    {
        /// <summary>
        /// 定时器每次处理一条一本帐
        /// </summary> 
        private int _actsetID;

        /// <summary>
        /// Created on the first run from the first account set ID and not replaced afterwards, so
        /// later runs keep this context even if actsetList starts with another ID. GetBillData and
        /// every SaveChanges call depend on it, so it must exist before they run.
        /// </summary>
        private ObjectContext objContext;
        /// <summary>
        /// Diagnostic text for the record being handled. It is recreated for each queue record and
        /// collects the BillID and later the SMS content. Both catch blocks put it in the log so
        /// that a failure can be traced to its bill.
        /// </summary>
        private StringBuilder sbMsg;

        /// <summary>
        /// Re-entrancy guard. While a run is in progress, further PlayFunction calls return at
        /// once. The finally block clears it after a normal run and after an exception.
        /// </summary>
        private static bool isRunning = false;

        /// <summary>
        /// One row of the GetBillData result. Property names match the SQL column aliases, so the
        /// JSON round trip in PlayFunction can fill them. Newtonsoft matches names without regard
        /// to case, which is how the totalCount alias reaches TotalCount. The nullable numbers and
        /// dates take the NULLs that left joins and aggregates can produce.
        /// </summary>
        public class InvoiceData
        {
            /// <summary>
            /// JnlEntityID
            /// </summary>
            public int EntityID { get; set; }
            /// <summary>
            /// JnlID
            /// </summary>
            public int ID { get; set; }
            /// <summary>
            /// CustomerID
            /// </summary>
            public int CustomerID { get; set; }
            /// <summary>
            /// CustomerName
            /// </summary>
            public string CustomerName { get; set; }
            /// <summary>
            /// Amount
            /// </summary>
            public double? Amount { get; set; }
            /// <summary>
            /// TaxBankName
            /// </summary>
            public string TaxBankName { get; set; }
            /// <summary>
            /// TaxBank
            /// </summary>
            public string TaxBank { get; set; }
            /// <summary>
            /// Address
            /// </summary>
            public string Address { get; set; }
            /// <summary>
            /// TaxPhone
            /// </summary>
            public string TaxPhone { get; set; }
            /// <summary>
            /// Mobile
            /// </summary>
            public string Mobile { get; set; }
            /// <summary>
            /// Email
            /// </summary>
            public string Email { get; set; }
            /// <summary>
            /// TaxNumber
            /// </summary>
            public string TaxNumber { get; set; }
            /// <summary>
            /// ItemNumber
            /// </summary>
            public string ItemNumber { get; set; }
            /// <summary>
            /// ItemName
            /// </summary>
            public string ItemName { get; set; }
            /// <summary>
            /// BeginDate
            /// </summary>
            public DateTime? BeginDate { get; set; }
            /// <summary>
            /// EndDate
            /// </summary>
            public DateTime? EndDate { get; set; }
            /// <summary>
            /// HouseID
            /// </summary>
            public int HouseID { get; set; }
            /// <summary>
            /// HouseNumber
            /// </summary>
            public string HouseNumber { get; set; }
            /// <summary>
            /// CalcStartDate
            /// </summary>
            public DateTime? CalcStartDate { get; set; }
            /// <summary>
            /// CalcEndDate
            /// </summary>
            public DateTime? CalcEndDate { get; set; }
            /// <summary>
            /// LastReadCount
            /// </summary>
            public double? LastReadCount { get; set; }
            /// <summary>
            /// CurrentReadCount
            /// </summary>
            public double? CurrentReadCount { get; set; }
            /// <summary>
            /// TotalCount
            /// </summary>
            public double? TotalCount { get; set; }
            /// <summary>
            /// Description
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// The customer's TaxType column. It is the third sort key of the query, so it helps
            /// decide which row comes first and supplies the header fields.
            /// </summary>
            public string TaxType { get; set; }

            /// <summary>
            /// Bill number of the cash receipt or advance receipt. Every row of one bill carries
            /// the same value, and the first row's value becomes the base of the FPQQLSH serial and
            /// of the SMS title.
            /// </summary>
            public string BillNO { get; set; }

            /// <summary>
            /// Computed in SQL. It is the house's own address; when that is blank, it is the
            /// organisation address followed by the building name and house number, and the
            /// organisation name replaces the address when that is blank too.
            /// </summary>
            public string HouseAddress { get; set; }

            /// <summary>
            /// The customer's organisation ID, taken from jzCustomer through a left join, so it
            /// follows the customer and not the house.
            /// </summary>
            public int OrganizationID { get; set; }
            /// <summary>
            /// The organisation Number. The first row's value becomes ORGCODE only when
            /// ZTElecInvoice.DefaultOrgCode is null or empty.
            /// </summary>
            public string OrgCode { get; set; }

            /// <summary>
            /// A constant per source table: 607 for jzCashJnlGeneralTollItem, 608 for
            /// jzCashJnlMeterTollItem, 610 for jzCashJnlTempTollItem and 922 for jzPrjJnlTollItem
            /// lines.
            /// </summary>
            public int DetailEntityID { get; set; }
            /// <summary>
            /// ID of the detail row in the table named by DetailEntityID; the two values together
            /// identify the source line of each row.
            /// </summary>
            public int DetailID { get; set; }
        }
        #region 分线统一发票

        /// <summary>
        /// 返回第一条记录
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private string GetFirst(List<string> list)
        {
            // A null list gives null. An empty list would throw on the index, but every call in
            // PlayFunction passes a list projected from a bill's non-empty rows or from a
            // non-empty item group.
            if (list == null) { return null; }
            // The element itself may be null, for example a customer column from an unmatched left
            // join, so a non-null list does not promise a non-null result.
            return list[0];
        }

        /// <summary>
        /// Joins the bill number and the GetFlag value with an underscore: BillNO B01 with flag 3
        /// gives B01_3. PlayFunction uses this as FPQQLSH, as the SMS flowId and inside the SMS
        /// content, so a cash receipt and an advance receipt with the same bill number still get
        /// different serials.
        /// </summary>
        private string GetFPQQLSH(string bollno, int etype)
        {
            // string.Format turns a null bill number into an empty string, which gives just _1 or
            // _3.
            return string.Format("{0}_{1}", bollno, etype);
        }

        /// <summary>
        /// Maps the queue record's EntityID to the flag used by GetFPQQLSH and MobileContent.
        /// </summary>
        private int GetFlag(int entityType)
        {
            switch (entityType) 
            {
                // 424 is the cash receipt entity in PlayFunction's queue filter, and it maps to
                // flag 1.
                case 424:
                        return 1;
                case 746:
                    //预收 
                    return 3;
            }
            // Any other entity gives 0, and MobileContent then adds no label before the serial.
            return 0;
        }
        #endregion

        #region 获取发票数据

        /// <summary>
        /// 现金收款单发票数据
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="entityIDEnum"></param>
        /// <returns></returns>
        private DataTable GetBillData(int billId, int entityIDEnum)
        {
            // Returns every uninvoiced, non-zero detail line of one bill as one row, with
            // customer, item, period and house columns, sorted so that PlayFunction can take its
            // header fields from the first row.
            NativeQueryCommand cmd = new NativeQueryCommand();
            // Only 424 and 746 set CommandText here, and PlayFunction's queue filter only ever
            // passes those two EntityIDs.
            switch (entityIDEnum)
            { 
                // Cash receipt: three UNION ALL branches over its general, meter and temporary
                // toll lines. The column lists match so that the union lines up.
                case 424:
                    // billId is an int, so {0} takes a plain number. Each branch drops the bill
                    // once InvoiceNumber holds anything but spaces, and it drops zero-amount
                    // lines. Amount is the line amount minus LateFee, and CustomerName prefers a
                    // non-blank Fwldw over the customer's TAXName. Because a.ID is in every GROUP
                    // BY, each detail line stays its own row. Only the meter branch carries real
                    // readings; the others return 0. The ORDER BY fixes which row comes first.
                    cmd.CommandText = string.Format(@"   SELECT  * FROM    ( SELECT    424 AS EntityID ,
                                                                            b.[ID] ,
                                                                            b.CustomerID ,
                                                                            ISNULL(CASE LTRIM(RTRIM(b.Fwldw))  WHEN '' THEN NULL ELSE b.Fwldw end, cu.TAXName) AS CustomerName ,
                                                                            SUM(a.Amount - a.LateFee) AS Amount ,
                                                                            cu.TaxBankName ,
                                                                            cu.RegBankAccount AS TaxBank ,
                                                                            cu.RegAddress AS Address ,
                                                                            cu.TaxPhone AS TaxPhone ,
                                                                            cu.TaxNumber ,
                                                                            cu.Mobile ,
                                                                            cu.Email ,
                                                                            d.Number ItemNumber ,
                                                                            d.Name AS ItemName ,
                                                                            MIN(c.ShouldTollDate) AS BeginDate ,
                                                                            MAX(c.ShouldTollDate) AS EndDate ,
                                                                            c.HouseID ,
                                                                            h.Number AS HouseNumber ,
                
                                                                            c.CalcStartDate ,
                                                                            c.CalcEndDate ,
                                                                            0 AS LastReadCount ,
                                                                            0 AS CurrentReadCount ,
                                                                            0 AS totalCount ,
                                                                            b.Description ,
                                                                            cu.TaxType AS TaxType ,
                                                                           
                                                                            b.BillNO ,
                                                                            CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                 THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                           THEN org.Name
                                                                                           ELSE org.Address
                                                                                      END + bu.Name + h.Number
                                                                                 ELSE h.Address
                                                                            END AS HouseAddress ,
                                                                            cu.OrganizationID ,
                                                                            org.Number OrgCode,
                                                                            607 AS DetailEntityID ,
                                                                            a.ID AS DetailID
                                                                  FROM      jzCashJnlGeneralTollItem a --现金收款单常规费用
                                                                            INNER JOIN jzCashJnl b ON a.CashJnlID = b.[ID]
                                                                            INNER JOIN jzGeneralToll c ON a.GeneralTollID = c.[ID]
                                                                            LEFT JOIN jzhouse h ON c.HouseID = h.ID
                                                                            INNER JOIN jzTollItem d ON d.[ID] = c.[TollItemID]
                                                                            LEFT JOIN jzCustomer cu ON cu.[ID] = b.[CustomerID]
                                                                            LEFT JOIN jzOrganization org ON cu.OrganizationID = org.ID
                                                                            LEFT JOIN jzBuild bu ON h.BuildID = bu.ID
                                                                            LEFT JOIN jzCommunity cm ON bu.CommunityID = cm.ID
                                                                  WHERE     LEN(RTRIM(LTRIM(ISNULL(b.InvoiceNumber,''))))=0
                                                                            AND a.Amount <> 0 AND  a.CashJnlID IN ({0}) 
                                                                  GROUP BY  b.[ID] ,
                                                                            b.CustomerID ,
                                                                            d.[Name] ,
                                                                            d.Number ,
                                                                            c.HouseID ,
                                                                            h.Number ,
                                                                            c.ID ,
                                                                            cu.TAXName ,
                                                                            b.Fwldw,
                                                                            cu.TaxBankName ,
                                                                            cu.RegBankAccount ,
                                                                            cu.CustomerTypeID ,
                                                                            c.CalcStartDate ,
                                                                            c.CalcEndDate ,
                                                                            cu.TaxNumber ,
                                                                            cu.Mobile ,
                                                                            cu.Email ,
                                                                            cu.RegAddress ,
                                                                            cu.TaxPhone ,
                                                                            cu.TaxType ,
                                                                            cm.Name ,
                                                                            b.Description ,
                                                                            b.BillNO ,
                                                                            CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                 THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                           THEN org.Name
                                                                                           ELSE org.Address
                                                                                      END + bu.Name + h.Number
                                                                                 ELSE h.Address
                                                                            END ,
                                                                            cu.OrganizationID ,
                                                                            org.Number,
                                                                            a.ID 
                                                                  UNION ALL
                                                                  SELECT    424 AS EntityID ,
                                                                            b.[ID] ,
                                                                            b.CustomerID ,
                                                                            ISNULL(CASE LTRIM(RTRIM(b.Fwldw))  WHEN '' THEN NULL ELSE b.Fwldw end, cu.TAXName) AS CustomerName ,
                                                                            SUM(a.Amount - a.LateFee) AS Amount ,
                                                                            cu.TaxBankName ,
                                                                            cu.RegBankAccount AS TaxBank ,
                                                                            cu.RegAddress AS Address ,
                                                                            cu.TaxPhone AS TaxPhone ,
                                                                            cu.TaxNumber ,
                                                                            cu.Mobile ,
                                                                            cu.Email ,
                                                                            d.Number ItemNumber ,
                                                                            d.Name AS ItemName ,
                                                                            MIN(c.ShouldTollDate) AS BeginDate ,
                                                                            MAX(c.ShouldTollDate) AS EndDate ,
                                                                            c.HouseID ,
                                                                            h.Number AS HouseNumber ,
                
                                                                            c.CalcStartDate ,
                                                                            c.CalcEndDate ,
                                                                            c.LastReadCount ,
                                                                            c.CurrentReadCount ,
                                                                            c.TotalCount ,
                                                                            b.Description,
                                                                            cu.TaxType AS TaxType ,
                                                                           
                                                                            b.BillNO ,
                                                                            CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                 THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                           THEN org.Name
                                                                                           ELSE org.Address
                                                                                      END + bu.Name + h.Number
                                                                                 ELSE h.Address
                                                                            END AS HouseAddress ,
                                                                            cu.OrganizationID ,
                                                                            org.Number OrgCode,
                                                                            608 AS DetailEntityID ,
                                                                            a.ID AS DetailID
                                                                  FROM      jzCashJnlMeterTollItem a --现金收款单抄表费用
                                                                            INNER JOIN jzCashJnl b ON a.CashJnlID = b.[ID]
                                                                            INNER JOIN jzMeterToll c ON a.MeterTollID = c.[ID]
                                                                            LEFT JOIN jzhouse h ON c.HouseID = h.ID
                                                                            INNER JOIN jzTollItem d ON d.[ID] = c.[TollItemID]
                                                                            LEFT JOIN jzCustomer cu ON cu.[ID] = b.[CustomerID]
                                                                            LEFT JOIN jzOrganization org ON cu.OrganizationID = org.ID
                                                                            LEFT JOIN jzBuild bu ON h.BuildID = bu.ID
                                                                            LEFT JOIN jzCommunity cm ON bu.CommunityID = cm.ID
                                                                  WHERE     LEN(RTRIM(LTRIM(ISNULL(b.InvoiceNumber,''))))=0
                                                                            AND a.Amount <> 0  AND  a.CashJnlID IN ({0})
                                                                  GROUP BY  b.[ID] ,
                                                                            b.CustomerID ,
                                                                            d.Number ,
                                                                            d.Name,
                                                                            c.HouseID ,
                                                                            h.Number ,
                                                                            c.ID ,
                                                                            cu.TAXName ,
                                                                            b.Fwldw,
                                                                            cu.TaxBankName ,
                                                                            cu.RegBankAccount ,
                                                                            cu.CustomerTypeID ,
                                                                            c.CalcStartDate ,
                                                                            c.CalcEndDate ,
                                                                            cu.Mobile ,
                                                                            cu.Email ,
                                                                            cu.TaxNumber ,
                                                                            cu.RegAddress ,
                                                                            cu.TaxPhone ,
                                                                            cu.TaxType ,
                                                                            cm.Name ,
                                                                            b.Description ,
                                                                            b.BillNO ,
                                                                            CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                 THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                           THEN org.Name
                                                                                           ELSE org.Address
                                                                                      END + bu.Name + h.Number
                                                                                 ELSE h.Address
                                                                            END ,
                                                                            cu.OrganizationID ,
                                                                            org.Number,
                                                                            c.LastReadCount ,
                                                                            c.CurrentReadCount ,
                                                                            c.TotalCount ,
                                                                            a.ID 
                                                                  UNION ALL
                                                                  SELECT    424 AS EntityID ,
                                                                            b.[ID] ,
                                                                            b.CustomerID ,
                                                                            ISNULL(CASE LTRIM(RTRIM(b.Fwldw))  WHEN '' THEN NULL ELSE b.Fwldw end, cu.TAXName) AS CustomerName ,
                                                                            SUM(a.Amount - a.LateFee) AS Amount ,
                                                                            cu.TaxBankName ,
                                                                            cu.RegBankAccount AS TaxBank ,
                                                                            cu.RegAddress AS Address ,
                                                                            cu.TaxPhone AS TaxPhone ,
                                                                            cu.TaxNumber ,
                                                                            cu.Mobile ,
                                                                            cu.Email ,
                                                                           d.Number ItemNumber ,
                                                                            d.Name AS ItemName ,
                                                                            MIN(c.ShouldTollDate) AS BeginDate ,
                                                                            MAX(c.ShouldTollDate) AS EndDate ,
                                                                            c.HouseID ,
                                                                            h.Number AS HouseNumber ,
                
                                                                            c.CalcStartDate ,
                                                                            c.CalcEndDate ,
                                                                            0 AS LastReadCount ,
                                                                            0 AS CurrentReadCount ,
                                                                            0 AS totalCount ,
                                                                            b.Description ,
                                                                            cu.TaxType ,
                                                                            b.BillNO ,
                                                                            CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                 THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                           THEN org.Name
                                                                                           ELSE org.Address
                                                                                      END + bu.Name + h.Number
                                                                                 ELSE h.Address
                                                                            END AS HouseAddress ,
                                                                            cu.OrganizationID ,
                                                                            org.Number OrgCode,
                                                                            610 AS DetailEntityID ,
                                                                            a.ID AS DetailID
                                                                  FROM      jzCashJnlTempTollItem a --现金收款单临时费用
                                                                            INNER JOIN jzCashJnl b ON a.CashJnlID = b.[ID]
                                                                            INNER JOIN jzTempToll c ON a.TempTollID = c.[ID]
                                                                            LEFT JOIN jzhouse h ON c.HouseID = h.ID
                                                                            INNER JOIN jzTollItem d ON d.[ID] = c.[TollItemID]
                                                                            LEFT JOIN jzCustomer cu ON cu.[ID] = b.[CustomerID]
                                                                            LEFT JOIN jzOrganization org ON cu.OrganizationID = org.ID
                                                                            LEFT JOIN jzBuild bu ON h.BuildID = bu.ID
                                                                            LEFT JOIN jzCommunity cm ON bu.CommunityID = cm.ID
                                                                  WHERE     LEN(RTRIM(LTRIM(ISNULL(b.InvoiceNumber,''))))=0
                                                                            AND a.Amount <> 0 AND a.CashJnlID IN ({0})
                                                                  GROUP BY  b.[ID] ,
                                                                            b.CustomerID ,
                                                                            d.Number ,
                                                                            d.Name,
                                                                            c.HouseID ,
                                                                            h.Number ,
                                                                            c.ID ,
                                                                            cu.TAXName ,
                                                                            b.Fwldw,
                                                                            cu.TaxBankName ,
                                                                            cu.RegBankAccount ,
                                                                            cu.CustomerTypeID ,
                                                                            c.CalcStartDate ,
                                                                            c.CalcEndDate ,
                                                                            cu.TaxNumber ,
                                                                            cu.Mobile ,
                                                                            cu.Email ,
                                                                            cu.RegAddress ,
                                                                            cu.TaxPhone ,
                                                                            cu.TaxType ,
                                                                            cm.Name ,
                                                                            b.Description ,
                                                                            b.BillNO ,
                                                                            CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                 THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                           THEN org.Name
                                                                                           ELSE org.Address
                                                                                      END + bu.Name + h.Number
                                                                                 ELSE h.Address
                                                                            END ,
                                                                            cu.OrganizationID ,
                                                                            org.Number,
                                                                            a.ID 
                                                                ) t
                                                        ORDER BY CustomerName ,
                                                                CustomerID ,
                                                                TaxType ,
                                                                ItemName ,
                                                                [ID] ,
                                                                CalcStartDate", billId);
                    break;
                // Advance receipt: one query over the jzPrjJnlTollItem lines of the jzPreJnl bill.
                case 746://预收
                    // Rows are left out when the bill already has an invoice number, when a
                    // jzPreOutRecord row refers to the bill, when the line amount is zero, or when
                    // IsAfterAmount is not 1. Amount is the plain line amount. BeginDate and
                    // EndDate both take the bill's Date, while CalcStartDate and CalcEndDate take
                    // the bill's own BeginDate and EndDate, which PlayFunction uses for the remark
                    // period.
                    cmd.CommandText = string.Format(@"   SELECT  *  FROM    ( SELECT    746 AS EntityID ,
                                                                                        b.[ID] ,
                                                                                        b.CustomerID ,
                                                                                        ISNULL(CASE LTRIM(RTRIM(b.Fwldw))  WHEN '' THEN NULL ELSE b.Fwldw end, cu.TAXName) AS CustomerName ,
                                                                                        SUM(a.Amount) AS Amount ,
                                                                                        cu.TaxBankName,
                                                                                        cu.RegBankAccount AS TaxBank ,
                                                                                        cu.RegAddress AS Address ,
                                                                                        cu.TaxPhone AS TaxPhone ,
                                                                                        cu.TaxNumber ,
                                                                                        cu.Mobile ,
                                                                                        cu.Email ,
                                                                                        d.Number ItemNumber ,
                                                                                        d.Name ItemName ,                           
                                                                                        b.Date AS BeginDate ,
                                                                                        b.Date AS EndDate ,
                                                                                        b.HouseID ,
                                                                                        h.Number AS HouseNumber ,
                                                                                        b.BeginDate AS CalcStartDate ,
                                                                                        b.EndDate AS CalcEndDate ,
                                                                                        0 AS LastReadCount ,
                                                                                        0 AS CurrentReadCount ,
                                                                                        0 AS totalCount ,
                                                                                        b.Description ,                                                                                                                                                                 
                                                                                        cu.TaxType ,
                                                                                        b.BillNO ,
                                                                                        CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                             THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                                       THEN org.Name
                                                                                                       ELSE org.Address
                                                                                                  END + bu.Name + h.Number
                                                                                             ELSE h.Address
                                                                                        END AS HouseAddress ,
                                                                                        cu.OrganizationID ,
                                                  org.Number OrgCode,
                                                                                        922 AS DetailEntityID ,
                                                                                        a.ID AS DetailID
                                                                              FROM      jzPrjJnlTollItem a
                                                                                        INNER JOIN jzPreJnl b ON a.PreJnlID = b.[ID]
                                                                                        INNER JOIN jzTollItem d ON d.[ID] = a.[TollItemID]
                                                                                        LEFT JOIN jzCustomer cu ON cu.[ID] = b.[CustomerID]
                                                                                        LEFT JOIN jzOrganization org ON cu.OrganizationID = org.ID
                                                                                        LEFT JOIN jzhouse h ON b.HouseID = h.ID
                                                                                        LEFT JOIN jzBuild bu ON h.BuildID = bu.ID
                                                                                        LEFT JOIN jzCommunity cm ON bu.CommunityID = cm.ID
                                                                                        LEFT JOIN jzPreOutRecord sv ON b.ID = sv.PreJnlID
                                                                              WHERE     LEN(RTRIM(LTRIM(ISNULL(b.InvoiceNumber,''))))=0
                                                                                        AND sv.ID IS NULL
                                                                                        AND a.Amount <> 0
                                                                                        AND IsAfterAmount = 1  
                                                AND a.PreJnlID IN ({0})
                                                                              GROUP BY  b.[ID] ,
                                                                                        b.CustomerID ,
                                                                                        d.Number ,
                                                                                        d.Name ,
                                                                                        b.HouseID ,
                                                                                        h.Number ,
                                                                                        cu.TAXName ,
                                                                                        b.Fwldw,
                                                                                        cu.TaxBankName ,
                                                                                        cu.RegBankAccount ,
                                                                                        cu.CustomerTypeID ,
                                                                                        b.EndDate ,
                                                                                        b.BeginDate ,
                                                                                        b.Date ,
                                                                                        cu.TaxNumber ,
                                                                                        cu.RegAddress ,
                                                                                        cu.TaxPhone ,
                                                                                        cu.Mobile ,
                                                                                        cu.Email ,
                                                                                        cu.TaxType ,
                                                                                        cm.Name ,
                                                                                        b.Description ,
                                                                                        CASE WHEN RTRIM(LTRIM(h.Address)) = ''
                                                                                             THEN CASE WHEN RTRIM(LTRIM(org.Address)) = ''
                                                                                                       THEN org.Name
                                                                                                       ELSE org.Address
                                                                                                  END + bu.Name + h.Number
                                                                                             ELSE h.Address
                                                                                        END ,
                                                                                        cu.OrganizationID ,
                                                  org.Number,
                                                                                        a.ID ,
                                                b.BillNO 
                                                                            ) t
                                                                    ORDER BY CustomerName ,
                                                                            CustomerID ,
                                                                            TaxType ,
                                                                            ItemName ,
                                                                            [ID] ,
                                                                            CalcStartDate", billId);
                    break;
            }
            // The query runs on objContext's connection string, so the context must be set first;
            // PlayFunction creates it before it calls this method.
            SqlNativeQuery snq = new SqlNativeQuery();
            // The SQL text passes through BaseFunc.GetViewSql with the current context, and the
            // rewritten text is what runs.
            cmd.CommandText = BaseFunc.GetViewSql(objContext, cmd.CommandText);
            // An empty table means there is nothing left to invoice for this bill, and
            // PlayFunction then closes the queue record.
            return snq.GetDataTable(objContext.ConnectionString, cmd);
        }

        /// <summary>
        /// 合计备注 * 
        /// </summary>
        /// <param name="houseNumber"></param>
        /// <param name="desc"></param>
        /// <param name="mindate"></param>
        /// <param name="maxdate"></param>
        /// <returns></returns>
        private string GetRemark(string houseNumber, string desc, DateTime? mindate, DateTime? maxdate)
        {
            // Builds the BZ remark from house numbers, description and period, with a space after
            // each of the first two parts. For example, houses 101 102, description Q1 and a
            // period over two different days give 101 102 Q1 followed by start-end in yyyy-MM-dd.
            StringBuilder str = new StringBuilder();
            if (!string.IsNullOrEmpty(houseNumber))
            {
                str.AppendFormat("{0} ",houseNumber);
            }
            if (!string.IsNullOrEmpty(desc))
            {
                str.AppendFormat("{0} ", desc);
            }
            if (mindate != null)
            {
                // The start date alone is written when start and end are equal.
                str.AppendFormat("{0}", mindate.Value.ToString("yyyy-MM-dd"));
            }
            // The end part is added only when it differs from the start, and the comparison
            // includes the time of day. If mindate is null but maxdate is not, the text gets a
            // hyphen with no start date before it.
            if ((maxdate != null) && (mindate != maxdate))
            {
                str.AppendFormat("-{0}", maxdate.Value.ToString("yyyy-MM-dd"));
            }

            // Every part null or empty gives an empty string.
            return str.ToString();
        }

        /// <summary>
        /// 返回短信通知内容
        /// </summary>
        /// <param name="tag">1：现金收款，3：预收单</param>
        /// <param name="lsNo">流水号</param>
        /// <returns></returns>
        private string MobileContent(int tag, string lsNo)
        {
            // The label stays empty for any tag other than 1 or 3.
            string msg = "";
            // Tag 1 comes from GetFlag for entity 424 and tag 3 from 746.
            if (tag == 1)
            {
                msg = "现金收款单";
            }
            else if (tag == 3)
            {
                msg = "预收单";
            }
            // The result is the label, 流水号, the serial and 电子发票. PlayFunction passes the full
            // serial with its flag suffix, so tag 3 with B01_3 gives the advance receipt label
            // followed by B01_3.
            return string.Format("{0}流水号{1}电子发票", msg, lsNo);

        }

        private string AddressAndTel(string address, string tel)
        {
            // Joins address and phone with one space. When only the address is present it keeps a
            // trailing space; when only the phone is present it comes alone. With both missing the
            // result is an empty string, which PlayFunction passes through ExtendString.NoEmpty
            // for GMF_DZDH.
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(address))
            {
                sb.AppendFormat("{0} ", address);
            }
            if (!string.IsNullOrEmpty(tel))
            {
                sb.AppendFormat("{0}", tel);
            }

            return sb.ToString();
        }
        #endregion

        #region “项目+项目类型”名称
        /// <summary>
        /// 获取“项目+项目类型”名称，项目类型编码在配置文件中
        /// </summary>
        /// <param name="Eof"></param>
        /// <param name="Number"></param>
        /// <param name="ItemName"></param>
        /// <returns></returns>
        private string GetKpItemName(EntityObjectFactory Eof, string Number, string  ItemName)
        {
            // Finds the first record of the Eof entity whose Number equals the item number.
            // Without a match, the ItemName passed in from the bill is returned unchanged.
            EntityObject eoTemp = Eof.FindFirst("Number={0}", Number);
            // The property to read is the one named by ZTElecInvoice.KpItemNameField, so the item
            // text on the invoice depends on that setting and not on this code.
            string field = InvoiceZT.ZTElecInvoice.KpItemNameField;
            if (eoTemp != null)
            {
                // A match replaces the bill's item name with the text of that property.
                ItemName =  eoTemp.GetProperty(field).ToString();
            }
            return ItemName;
        }

        #endregion
        #region 定时执行发票生成  
        /// <summary>
        /// 定时执行发票生成
        /// </summary>
        /// <param name="actsetList"></param>
        public void PlayFunction(System.Collections.Generic.List<int> actsetList)
        {
            // A run still in progress makes this call do nothing, so the queue is never worked by
            // two runs at once.
            if (isRunning)
            {
                return;
            }
            try
            {
                // Set inside the try so that the finally block resets it even when logging or
                // loading fails.
                isRunning = true;
                ZTLogHelper.Write("ZTTimerLog", string.Format("PlayFunction开始"));
                // Only the first account set in the list is handled. An empty list ends the run
                // without any work.
                if (actsetList.Count > 0)
                {
                    // Kept in the field so that the context creation below can use it.
                    _actsetID = actsetList[0];
                    // The context is built once and then reused on every later run.
                    if (objContext == null)
                    {
                        objContext = BaseFunc.ObjContext(_actsetID.ToString());
                    }
                    

                    // Factory for entity 409 that GetKpItemName uses to look up item names by
                    // Number. It is created once per run and shared by all records.
                    EntityObjectFactory Eof = EntityObjectFactory.GetInstance(objContext, 409);
                    // Selects queue records not yet handled: isCalled false, DataEID -1, CmdType
                    // 2, and EntityID 424 or 746. Setting isCalled to true is the only way a
                    // record leaves this selection.
                    AndQualifier andqual = new AndQualifier(
                      new ColumnQualifier("isCalled", CompareRelation.Equal, false),
                      new ColumnQualifier("DataEID", CompareRelation.Equal, -1),
                      new ColumnQualifier("CmdType", CompareRelation.Equal, 2),//特定指令   
                      new OrQualifier(
                        new ColumnQualifier("EntityID", CompareRelation.Equal, 424),//现金收款单
                        new ColumnQualifier("EntityID", CompareRelation.Equal, 746)//预收
                      )
                    );
                    // Each returned record names one bill through BillID and that bill's type
                    // through EntityID.
                    EntityObjectList eoList = EntityObjectFactory.GetInstance(objContext, 2274080 /*jzOutTransJe*/).Find(andqual);
                    
                    List<InvoiceZT.ZTInvoice> ztList = null;
                    
                    foreach (EntityObject eo in eoList)
                    {
                        try
                        {
                        // A fresh list and message for each record keep one bill's data out of the
                        // next, and ztList always holds a single invoice.
                        ztList = new List<InvoiceZT.ZTInvoice>();
                        sbMsg = new StringBuilder();

                        // BillID is cast straight to int. A missing or non-int value throws into
                        // the per-record catch, and the record stays queued.
                        int recId = (int)eo.GetProperty("BillID");
                        // Flag 1 or 3, which becomes the serial suffix and chooses the SMS label.
                        int ztflag = GetFlag((int)eo.GetProperty("EntityID"));
                        sbMsg.AppendFormat("BillID:{0}", recId);
                        DataTable dtData = GetBillData(recId, (int)eo.GetProperty("EntityID"));

                        // No rows means the bill is gone, already has an invoice number, or has
                        // only zero amounts; an advance receipt also gives no rows once it has an
                        // out record. The record is marked called with a note so it is not picked
                        // up again.
                        if (dtData == null || dtData.Rows.Count == 0)
                        { 
                            ZTLogHelper.Write("ZTTimerLog", string.Format("GetBillData无记录或发票号已存在({0})", recId));
                            eo.SetProperty("Description", string.Format("数据被删除或发票号已存在({0}-{1})", recId, DateTime.Now.ToString("yyyy-MM-dd:HH:mm:ss")));
                            eo.SetProperty("isCalled", true);
                            objContext.SaveChanges();
                            continue; //单据已经生成则退出处理
                        }
                        // Serializing the DataTable gives a JSON array of row objects keyed by
                        // column name, and deserializing fills InvoiceData by matching names.
                        // DBNull values arrive as null.
                        var invoiceData = JsonConvert.DeserializeObject<List<InvoiceData>>(JsonConvert.SerializeObject(dtData));
                        
                        
                        // The first row's BillNO. All rows belong to the one bill queried, so any
                        // row would give the same value.
                        string lsNo = GetFirst(invoiceData.Select(a => a.BillNO).ToList());
                        
                        
                        // Rows are grouped by item number, and each group becomes one invoice
                        // line. For example, three rows with item A and one with item B give two
                        // lines with XMSL 3 and 1.
                        var tt = invoiceData.GroupBy(a => a.ItemNumber);
                        // Copied into a dictionary keyed by ItemNumber. Each list keeps the
                        // query's row order, so its first ItemName follows the sort.
                        Dictionary<string, List<InvoiceData>> itemsGroup = new Dictionary<string, List<InvoiceData>>();
                        foreach (var item in tt)
                        {
                            itemsGroup.Add(item.Key,item.ToList());
                        }
                        // A DefaultOrgCode that is set always wins. Only when it is null or empty
                        // is the first row's OrgCode used.
                        string orgCode = string.IsNullOrEmpty(InvoiceZT.ZTElecInvoice.DefaultOrgCode) ? 
                            GetFirst(invoiceData.Select(a => a.OrgCode).ToList())
                            : InvoiceZT.ZTElecInvoice.DefaultOrgCode;
                        // Without an org code the record is skipped but not marked, so it stays
                        // queued and is tried again on the next run.
                        if (orgCode == null)
                        {
                            ZTLogHelper.Write("ZTTimerLog", string.Format("OrgNumber未登记({0}-{1})", recId, DateTime.Now.ToString("yyyy-MM-dd:HH:mm:ss")));
                            continue;
                        }
                        // The serial shared by the invoice, the SMS flowId and the SMS content.
                        string lsNoAndFlag = GetFPQQLSH(lsNo, ztflag);
                        // Earliest CalcStartDate and latest CalcEndDate over all rows. Min and Max
                        // on nullable dates skip nulls and return null only when every value is
                        // null.
                        DateTime? minDate = invoiceData.Select(a => a.CalcStartDate).Min();
                        DateTime? maxDate = invoiceData.Select(a => a.CalcEndDate).Max();
                        // XMMC is the looked-up name for the item number, falling back to the
                        // group's first ItemName. XMSL is the number of rows in the group. XMJSHJ
                        // is their summed Amount rounded to two decimals away from zero, so 4.5
                        // and 5.625 sum to 10.125 and give 10.13. Sum on nullable doubles skips
                        // nulls and never returns null, so .Value is safe here.
                        List<InvoiceZT.ZTInvoiceItem> items = new List<InvoiceZT.ZTInvoiceItem>();
                        foreach(var g in itemsGroup)
                        {
                            items.Add(new InvoiceZT.ZTInvoiceItem()
                            {
                                XMMC = GetKpItemName(Eof,ExtendString.NoEmpty(g.Key),
                                 GetFirst(g.Value.Select(a=>a.ItemName).ToList())),
                                 XMSL = g.Value.Count,
                                 XMJSHJ = Math.Round(g.Value.Sum(a => a.Amount).Value, 2, MidpointRounding.AwayFromZero)
                            });
                        }
                        // One invoice per bill, with header fields from the first row in query
                        // order. GMF_YHZH joins the first TaxBankName and the first row's TaxBank
                        // with a space, and GMF_DZDH is address plus phone. JSHJ is the rounded
                        // total of all rows, so it can differ by rounding from the sum of the
                        // rounded item totals. BZ lists the distinct house numbers, the first
                        // row's Description and the minDate-maxDate period.
                        ztList.Add(new InvoiceZT.ZTInvoice()
                        {
                            FPQQLSH = lsNoAndFlag, //票据编码流水号
                            FPLX = "1", //发票种类类型
                            GMF_NSRSBH = ExtendString.NoEmpty(GetFirst(invoiceData.Select(a => a.TaxNumber).ToList())),
                            GMF_MC = ExtendString.NoEmpty(GetFirst(invoiceData.Select(a => a.CustomerName).ToList())),
                            GMF_DZDH = ExtendString.NoEmpty(AddressAndTel(ExtendString.NoEmpty(GetFirst(invoiceData.Select(a => a.Address).ToList())),
                                                    GetFirst(invoiceData.Select(a => a.TaxPhone).ToList()))),
                            GMF_YHZH = ExtendString.NoEmpty(GetFirst(invoiceData.Select(a => a.TaxBankName).ToList()))
                                        + " " + invoiceData[0].TaxBank,
                            JSHJ = Math.Round(invoiceData.Sum(a => a.Amount).Value ,2,MidpointRounding.AwayFromZero), //价税合计
                            BZ = GetRemark(ExtendString.NoEmpty(string.Join(" ", invoiceData.Select(a => a.HouseNumber).Distinct().ToArray())),
                                    invoiceData[0].Description, minDate, maxDate),
                            ORGCODE = orgCode, //管理部门编码
                            InvoiceItems = items
                        });
                        // The SMS content uses the full serial with its flag suffix, and it is
                        // also appended to sbMsg so that a later log entry shows it.
                        string mobileContent = MobileContent(ztflag, lsNoAndFlag);
                        sbMsg.AppendFormat("Content:{0}", mobileContent);
                        // One UserData goes with the invoice. Its title uses the plain bill
                        // number, and its flowId equals FPQQLSH so the notification matches the
                        // invoice.
                        List<InvoiceZT.UserData> lu = new List<InvoiceZT.UserData>(){
                            new InvoiceZT.UserData(){
                                // Phone and email come from the first row's customer columns,
                                // passed through ExtendString.NoEmpty like the other header text.
                                tel=ExtendString.NoEmpty(GetFirst(invoiceData.Select(a => a.Mobile).ToList())),
                                title = string.Format("{0}电子发票",lsNo),//短信标题
                                flowId= lsNoAndFlag, //票据编码流水号
                                content = mobileContent,//短信内容
                                email = ExtendString.NoEmpty(GetFirst(invoiceData.Select(a => a.Email).ToList()))//邮箱
                            }
                        };
                        // IsAutoAudit goes through Convert.ToInt32 and then Convert.ToBoolean, so
                        // 0 gives false and any other integer gives true. A value that does not
                        // convert throws into the per-record catch.
                        var ev = new InvoiceZT.ZTElecInvoice(Convert.ToBoolean(
                            Convert.ToInt32(InvoiceZT.ZTElecInvoice.IsAutoAudit)));
                        string errMsg;
                        // Only a true result closes the record; otherwise errMsg carries the
                        // reason into the description.
                        if (ev.GenerateBlueInvoice(ztList, lu,out errMsg))
                        {                            
                            // With isCalled true, the record no longer matches the queue filter on
                            // later runs.
                            eo.SetProperty("isCalled", true);
                            // The description records OK and the time of handling.
                            eo.SetProperty("Description", string.Format("OK_{0}", DateTime.Now.ToString("yyyy-MM-dd:HH:mm:ss")));
                            // Saving after each record keeps earlier records marked even if a
                            // later record fails in the same run.
                            objContext.SaveChanges();
                        }
                        else
                        {
                            // On failure the description holds the SMS content, the error and the
                            // time, but isCalled stays false. The bill is therefore tried again on
                            // every later run until it succeeds.
                            string msg = string.Format("中天发票生成失败{0}:{1}-{2}",mobileContent,errMsg, DateTime.Now.ToString("yyyy-MM-dd:HH:mm:ss"));
                            eo.SetProperty("Description", msg);
                            objContext.SaveChanges();
                            ZTLogHelper.Write("ZTTimerLog",msg);
                        }
                        }
                        catch (Exception ex)
                        {
                            // An exception for one record is logged with sbMsg and the loop goes
                            // on to the next. Nothing is saved for the failed record, so it stays
                            // queued.
                            ZTLogHelper.Write("ZTTimerLog", string.Format("中天发票异常{0}:{1}", sbMsg, ex));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The inner try guards the log call itself. sbMsg is still null when the
                    // failure comes before the first record, and ToString would then throw.
                    ZTLogHelper.Write("ZTTimerLog", string.Format("中天发票异常{0}:{1}", sbMsg.ToString(), ex));
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Reset on every exit from the try, so the next timer tick can start a run. The
                // early return above never sets the flag, so it needs no reset.
                isRunning = false;
            }
        }
        #endregion
    }
}
