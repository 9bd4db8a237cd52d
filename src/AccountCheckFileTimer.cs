/*
 * Imports bank statement files and a payment interface's daily bill into transaction records, and
 * checks each transaction number and amount against receipt and refund bills. PlayFunction builds
 * objContext from the first id it is given. It then pulls spreadsheet files from FTP
 * (FTPAccounctCheck, then CheckAndUploadFile) and fetches yesterday's bill as CSV text
 * (GetYestodayPayBillData, GetPayBillData, UploadPayBillData). Both import paths store the source
 * file as an attachment and create one file record plus transaction records for each row, matched
 * through GetBillInfo. They save once per file. BillData caches bills per entity type and is reset
 * before each file, while the static PortConfig holds the interface settings once loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.BusinessObject;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common;
using System.Data;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data
{
    public class AccountCheckFileTimer : RuntimeBusiLogic, ITimerService
    {
        /// <summary>
        /// Lists, dates and downloads the bank files; the column names used to read those files
        /// come from FtpHelper._config.
        /// </summary>
        FtpHelper ftp = new FtpHelper("BankFileConfig");
        /// <summary>
        /// Set by PlayFunction; every factory, SaveChanges and RejectChanges in this class goes
        /// through it, so all records created for one file share one unit of work.
        /// </summary>
        private ObjectContext objContext;        

        /// <summary>
        /// Static, so it is loaded once by GetPayBillData or GetPortConfig and then shared by every
        /// instance; holds Url, key, bill_type, service, mch_id and the optional transNo_field and
        /// amount_field keys.
        /// </summary>
        private static Dictionary<string, string> PortConfig = null;
        /// <summary>
        /// Cache from bill entity id to the bills whose TransNo is in the current file. The list
        /// form of GetBillInfo reads it with no null check, so it must be created first, and each
        /// file resets it so cached lookups never cover another file's numbers.
        /// </summary>
        Dictionary<int, object> BillData = null;


        /// <summary>
        /// 播放对账函数
        /// </summary>
        /// <param name="actsetList"></param>
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                // Only the first id is used; on an empty list objContext keeps its earlier value,
                // and if that is still null nothing runs.
                if (actsetList.Count > 0)
                {
                    int accessObject = actsetList[0];
                    objContext = BaseFunc.ObjContext(accessObject.ToString());
                }
                if (objContext != null)
                {
                    // Bank files are imported before the platform bill. An exception that escapes
                    // FTPAccounctCheck's per-file handling, such as from listing the FTP files,
                    // reaches the catch below and skips the platform bill for this run.
                    FTPAccounctCheck();
                    GetYestodayPayBillData();
                }
            }
            catch (Exception e)
            {
                AccountCheckLog.Write(e.Message);
            }
        }

        /// <summary>
        /// 从FTP服务器获取对账文档
        /// </summary>
        private void FTPAccounctCheck()
        {
            BillData = new Dictionary<int, object>();

            AccountCheckLog.Write(string.Format("开始获取网银FTP对账文件"));

            List<string> fileList = ftp.GetFile();
            StringBuilder message = new StringBuilder();

            // Stepping back by today's day number reaches the last day of the previous month, and
            // the next step goes back to day 1 of that month. For example, on day 15 the first
            // step lands on day 30 of the previous month, AddDays(-30 + 1) lands on day 1, and the
            // constructor drops the time of day. Files modified before that moment are skipped.
            DateTime fromDate = System.DateTime.Now.AddDays(-System.DateTime.Now.Day);
            fromDate = fromDate.AddDays(-fromDate.Day + 1);
            fromDate = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);

            int i = 0;
            // Factory for file records (entity 2274457); a file whose name already has a record is
            // not imported again.
            EntityObjectFactory bandaccount = EntityObjectFactory.GetInstance(objContext, 2274457);

            // Local download folder, created on first use, one directory above the application
            // base directory.
            string path = Directory.GetParent(Directory.GetParent(System.AppDomain.CurrentDomain.BaseDirectory).ToString()).FullName + "\\AccountCheck";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach (string fileName in fileList)
            {
                string message1 = "";

                DateTime filedate = ftp.GetFileModifyDateTime(fileName);

                if (filedate < fromDate) continue;
                if (bandaccount.FindFirst("FileName={0}", fileName) != null) continue;

                try
                {
                    AccountCheckLog.Write(string.Format("开始导入文件[{0}]", fileName));
                    // The file is saved under its own name in path; when the download reports
                    // failure, message1 is logged without a timestamp and the file is not
                    // imported.
                    bool isTrue = ftp.Download(path, "", fileName, out message1);
                    if (isTrue)
                    {
                        CheckAndUploadFile(path + "\\" + fileName, filedate);
                    }
                    else
                    {
                        AccountCheckLog.Write(message1, false);
                    }
                    AccountCheckLog.Write(string.Format("文件[{0}]导入结束", fileName));
                    // Counts every file that got this far without an exception, including ones
                    // whose download returned false.
                    i++;
                }
                catch (Exception ex)
                {
                    // One file's failure is logged, its unsaved records are dropped, and the loop
                    // goes on with the next file.
                    AccountCheckLog.Write(string.Format("文件[{0}]导入失败:{1}", fileName, ex.Message));
                    objContext.RejectChanges();
                }
            }
            AccountCheckLog.Write(string.Format("本次成功导入文件数：{0}", i));
        }

        /// <summary>
        /// 保存附件信息；导入对账信息
        /// </summary>
        /// <param name="fullFileName"></param>
        /// <param name="filedate"></param>
        private void CheckAndUploadFile(string fullFileName, DateTime filedate)
        {
            try
            {
                FileInfo fi = new FileInfo(fullFileName);
                // A missing local file is skipped without an error or any records.
                if (fi.Exists)
                {
                    String fileName = System.IO.Path.GetFileName(fullFileName);
                    EntityObjectFactory bandaccount= EntityObjectFactory.GetInstance(objContext, 2274457);
                        // Size in whole kilobytes, truncated and raised to at least 1 at the
                        // FileSize line; a 500-byte file gives 0 here and is stored as 1.
                        Int32 fileLen = Convert.ToInt32(fi.Length / 1024);
                        Accessories Acc = null;
                        AccessoriesEntryFactory aef = new AccessoriesEntryFactory(objContext);
                        AccessoriesContentFactory acf = new AccessoriesContentFactory(objContext);

                        // The attachment is one Accessories object with one entry and one content
                        // row holding the compressed bytes of the file.
                        Acc = new AccessoriesFactory(objContext).CreateObject();
                        AccessoriesEntry entry = (AccessoriesEntry)aef.CreateObject();
                        entry.AccessoriesObject = Acc;
                        entry.FileName = System.IO.Path.GetFileName(fullFileName);
                        entry.RecordNum = 1;
                        // Extension is the text after the last dot, so "a.xls" gives "xls"; a name
                        // with no dot, or whose only dot is its first character, gives an empty
                        // type.
                        Int32 iPos = entry.FileName.LastIndexOf(".");
                        if (iPos > 0)
                            entry.FileType = entry.FileName.Substring(iPos + 1);
                        else
                            entry.FileType = "";
                        entry.SysUserID = objContext.UserID;
                        entry.UpdateTime = System.DateTime.Now;
                        // OriginalPath keeps the trailing backslash, so "...\AccountCheck\a.xls"
                        // becomes "...\AccountCheck\".
                        iPos = fullFileName.LastIndexOf("\\");
                        entry.OriginalPath = fullFileName.ToString().Substring(0, iPos + 1);
                        entry.FileSize = fileLen < 1 ? 1 : fileLen;
                        AccessoriesContent content = (AccessoriesContent)acf.CreateObject();
                        content.AccessoriesEntryObject = entry;
                        content.BinaryData = NoUIFileOperate.GetCompressFileStream(fullFileName);

                        // The file record points to the attachment, and each transaction record
                        // points back to this file record; both keys are read before SaveChanges.
                        EntityObject bobj = bandaccount.CreateObject();
                        bobj.SetProperty("FileName", entry.FileName);
                        bobj.SetProperty("FileDate", filedate);
                        bobj.SetProperty("TransTime", System.DateTime.Now);
                        bobj.SetProperty("AccessoriesID", Acc.PrimaryKeyValue);

                        // Only the first table of the workbook is read.
                        DataSet ds = GetDataSetFromFile(fullFileName);
                        EntityObjectFactory Trans=EntityObjectFactory.GetInstance(objContext, 2274458);
                        // Transaction numbers from column 0 of every row form the IN list for the
                        // duplicate check and for the bill lookups.
                        ArrayList TransNoArr = GetTransNo(ds, 0);
                        BillData = new Dictionary<int, object>();
                        FetchSpecification fs = new FetchSpecification(Trans.EntityMap);
                        fs.Qualifier = new InValuesQualifier("TransNo", TransNoArr);
                        // One query fetches existing records for all of this file's transaction
                        // numbers, so each row's duplicate check is an in-memory search.
                        EntityObjectList list = aef.Find(fs);
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            String transNo =dr[FtpHelper._config.TransNoField].ToString();
                            // A non-numeric amount throws here and aborts the whole file through
                            // the catch below.
                            Decimal transAmount = Convert.ToDecimal(dr[FtpHelper._config.AmountField]);
                            // A transaction number that already has a record is logged and
                            // skipped, so re-imports across files add nothing.
                            if (list.FindFirst("TransNo={0}", transNo) != null)
                            {                               
                                AccountCheckLog.Write(string.Format("交易号[{0}]已导入，不能重复导入!", transNo), false);                                
                                continue;
                            }
                            String message = "";
                            // Returns every bill of the seven types carrying this number and sets
                            // message to the check result.
                            EntityObjectList entityList = GetBillInfo(TransNoArr, transNo, transAmount, ref message);
                            if (entityList!=null && entityList.Count > 0)
                            {                              
                                string msgBill = "";
                                // One transaction record is made per matched bill, each with the
                                // same number and the full row amount; two matching bills give two
                                // records that each carry, say, 100.
                                foreach (EntityObject obj in entityList)
                                {
                                    var EntityID = obj.EntityMap.EntityID;
                                    var RefID = obj.PrimaryKeyValue;
                                    EntityObject transObj = Trans.CreateObject();
                                    transObj.SetProperty("BandAccountCheckFileID", bobj.PrimaryKeyValue);
                                    transObj.SetProperty("TransNo", transNo);
                                    transObj.SetProperty("TransAmount", transAmount);
                                    if (message != "")
                                        transObj.SetProperty("Description", message);
                                    transObj.SetProperty("EntityID", EntityID);
                                    transObj.SetProperty("RefID",RefID);
                                    // Builds the log suffix as "type label:BillNO;" for each
                                    // matched bill.
                                    msgBill += string.Format("{0}:{1};", GetBillType(EntityID), obj.GetProperty("BillNO"));
                                }                                
                                AccountCheckLog.Write(string.Format("交易号[{0}]导入成功，对应{1}", transNo, msgBill), false);
                            }
                            else
                            {
                                //保存交易流水号
                                EntityObject transObj = Trans.CreateObject();
                                transObj.SetProperty("BandAccountCheckFileID", bobj.PrimaryKeyValue);
                                transObj.SetProperty("TransNo", transNo);
                                transObj.SetProperty("TransAmount", transAmount);
                                if (message != "")
                                    transObj.SetProperty("Description", message);
                                AccountCheckLog.Write(message, false);
                            }
                        }
                        // Saves all records for this file together; if any earlier step throws,
                        // nothing from this file is saved here.
                        objContext.SaveChanges();
                }
            }               
            catch (Exception ex)
            {
                // Rethrown with a prefix; FTPAccounctCheck logs it and rejects the file's unsaved
                // changes.
                throw new Exception("保存交易号出错:" + ex.Message);
            }
        }

        /// <summary>
        /// 当前未创建生成的单据，重新跑对账单时刷新为创建过的单据
        /// </summary>
        private void UpdRefIDtoTransNo()
        {
            try
            {
                EntityObjectFactory eommap = EntityObjectFactory.GetInstance(objContext, 2274458);
                // Takes transaction records whose EntityID is 0 and runs each through the
                // single-result lookup again.
                EntityObjectList eoList = eommap.Find("EntityID={0}", 0);
                foreach (EntityObject eo in eoList)
                {
                    String message = "";
                    // Only the first bill found in the fixed type order is linked, and Description
                    // is overwritten with the new check result.
                    EntityObject obj = GetBillInfo(eo.GetProperty("TransNo").ToString(), Convert.ToDecimal(eo.GetProperty("TransAmount")), ref message);
                    if (obj != null)
                    {
                        eo.SetProperty("EntityID", obj.EntityMap.EntityID);
                        eo.SetProperty("RefID", obj.PrimaryKeyValue);
                        eo.SetProperty("Description", message);
                    }
                }
                objContext.SaveChanges();
            }
            catch (Exception e)
            {
                AccountCheckLog.Write("重新匹配交易号出错:" + e.Message);
            }
        }

        private DataSet GetDataSetFromFile(String fileName)
        {
            DataSet ds = null;
            try
            {
                ds = NoUIFileOperate.ExcelToDS(fileName);
            }
            catch (Exception e)
            {
                // Excel read errors get a prefix here and are wrapped again by CheckAndUploadFile.
                throw new Exception("读取Excel文件出错:" + e.Message);
            }
            return ds;
        }

        /// <summary>
        /// 核对交易是否有误
        /// </summary>
        /// <param name="strTransNo"></param>
        /// <param name="transAmount"></param>
        /// <returns></returns>
        private EntityObject GetBillInfo(String strTransNo, Decimal transAmount, ref String strMessage)
        {
            // Search order of bill entity types; the first type with a matching TransNo wins and
            // later types are not queried.
            ArrayList arrEntityID = new ArrayList();
            arrEntityID.Add(424);
            arrEntityID.Add(425);
            arrEntityID.Add(746);
            arrEntityID.Add(993);
            arrEntityID.Add(544);
            arrEntityID.Add(468);
            arrEntityID.Add(965);

            EntityObject entity = null;
            foreach (int eid in arrEntityID)
            {
                EntityObjectFactory eommap = EntityObjectFactory.GetInstance(objContext, eid);
                entity = eommap.FindFirst("TransNo={0}", strTransNo);
                if (entity != null)
                    break;
            }

            if (entity == null)
            {
                strMessage = string.Format("交易流水号[{0}]在系统中不存在", strTransNo);
            }
            else
            {
                String propName = "Amount";
                // Amount property differs by type: AmountReceived for 468, RefundAmount for 965,
                // Amount for the rest.
                if (entity.EntityMap.EntityID == 468)
                    propName = "AmountReceived";
                else if (entity.EntityMap.EntityID == 965)
                    propName = "RefundAmount";

                // Decimal comparison ignores scale, so 100.00 and 100 count as equal.
                if (Convert.ToDecimal(entity.GetProperty(propName)) != transAmount)
                {
                    strMessage = string.Format("交易金额与对应的系统单据金额不一致!");
                }
                else
                {
                    strMessage = "核对无误!";
                }
            }
            return entity;
        }

        private string GetBillType(object EntityID)
        {
            // Maps the seven bill entity ids to their display labels for log text; any other id
            // gives an empty string.
            switch (Convert.ToInt32(EntityID))
            {
                case 424: return "现金收款单";
                case 425: return "银行托收单";
                case 746: return "预收单";
                case 544: return "退款单";
                case 993: return "其他收款单";
                case 468: return "保证金单";
                case 965:return "保证金退款单";
                default: return "";
            }
        }


        /// <summary>
        /// 获取网银的对账文档(如果是威富通的服务需要进行处理返回用csv文件字符串)
        /// </summary>
        public Hashtable GetPayBillData(String billdate)
        {
            // Result contract: "isOK" is a bool, and "Data" holds the bill text when true or the
            // error text when false.
            Hashtable ht = new Hashtable();
            AccountCheckLog.Write(string.Format("开始获取威富通接口配置"));
            try
            {
                //PortConfig 取得接口对账接口传递参数数据
                string message = "";
                // 初始化对账设置
                if (PortConfig == null)
                {
                    // If loading fails, PortConfig stays null and the next call tries again.
                    PortConfig = PayBillHelper.InitPortConfig(ref message);
                }
                if (PortConfig != null)
                {
                    // Keys are read directly, so a missing one throws and is reported through the
                    // catch below as isOK false.
                    PayBillHelper pbh = new PayBillHelper(PortConfig["Url"]);
                    pbh.key = PortConfig["key"];
                    pbh.bill_date = billdate;
                    pbh.bill_type = PortConfig["bill_type"];
                    pbh.service = PortConfig["service"];
                    pbh.mch_id = PortConfig["mch_id"];
                    // A fresh 32-character hex value for each request.
                    pbh.nonce_str = Guid.NewGuid().ToString().Replace("-", string.Empty);
                    AccountCheckLog.Write(string.Format("开始获取对账数据[service:{0},mch_id:{1},bill_type:{2},bill_date:{3}]", new String[] { pbh.service, pbh.mch_id, pbh.bill_type, billdate }));
                    // The interface's raw response text is passed on unchanged as Data.
                    String posParam = pbh.GetAccountRec();
                    AccountCheckLog.Write(string.Format("获取对账数据结束"));
                    ht["isOK"] = true;
                    ht["Data"] = posParam;
                }
                else
                {
                    ht["isOK"] = false;
                    ht["Data"] = string.Format("获取威富通接口配置失败:{0}", message);
                    AccountCheckLog.Write(string.Format("获取威富通接口配置失败:{0}", message));
                }
            }
            catch (Exception e)
            {
                ht["isOK"] = false; ;
                ht["Data"] = string.Format("威富通对账出错:{0}", e.Message);
                AccountCheckLog.Write(string.Format("威富通对账出错:{0}", e.Message));
            }
            return ht;
        }  

        /// <summary>
        /// 获取昨天威富通对账文件
        /// </summary>
        private void GetYestodayPayBillData()
        {
            try
            {
                // Yesterday by the local clock, formatted as yyyyMMdd for both the bill date and
                // the saved file name.
                DateTime dt = System.DateTime.Now.AddDays(-1);
                AccountCheckLog.Write(string.Format("开始获取威富通[{0}]的对账文件", dt.ToString("yyyyMMdd")));

                //PortConfig 取得接口对账接口传递参数数据
                Hashtable htPayMes = GetPayBillData(dt.ToString("yyyyMMdd"));
                string payMes = "";
                // When isOK is false, payMes stays empty and nothing more runs; GetPayBillData has
                // already logged the reason.
                if (Convert.ToBoolean(htPayMes["isOK"]))
                {
                    payMes = htPayMes["Data"].ToString();
                }

                if (payMes != "")
                {
                    string fileName = string.Format("{0}.csv", dt.ToString("yyyyMMdd"));
                    string fullFilePath = AccountCheckLog.GetPayBillPath("PayBillLog", fileName);
                    // The raw text is saved first, replacing any earlier file for the same day,
                    // because UploadPayBillData only imports when this file exists.
                    SaveDataToCsv(fullFilePath, payMes);

                    //开始解析对账数据
                    string[] rows = payMes.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    // A response of a single line is treated as an error reply and read as JSON
                    // below.
                    if (rows.Length > 1)
                    {
                        DataTable csvDataTable = new DataTable();
                        if (rows.Length > 0)
                        {
                            // The last two split rows are never read; with 6 rows, indexes 0 to 3
                            // are read, row 0 becoming the headers and rows 1 to 3 data.
                            for (int i = 0; i < rows.Length - 2; i++)
                            {
                                // Data cells are split on comma plus backtick while the header row
                                // is split on a plain comma, so a data row "p,`q" gives "p" and
                                // "q".
                                string[] fild = new string[] { ",`" };
                                if (i == 0)
                                {
                                    fild = new string[] { "," };
                                }
                                string[] col = rows[i].Split(fild, StringSplitOptions.None);
                                if (i == 0)
                                {
                                    //创建列标题
                                    csvDataTable.Columns.AddRange(GetColumns(col));
                                }
                                else
                                {
                                    //填充行
                                    csvDataTable.Rows.Add(col);
                                }
                            }
                        }
                        StringBuilder sbMessage = new StringBuilder();
                        if (csvDataTable.Rows.Count > 0)
                        {
                            DataSet ds = new DataSet();
                            ds.Tables.Add(csvDataTable.Copy());

                            // Fresh cache so bill lookups cover only this bill's transaction
                            // numbers.
                            BillData = new Dictionary<int, object>();
                            UploadPayBillData(fullFilePath, dt, ds, ref sbMessage);
                        }
                        // Results gathered during the import are written as one log entry.
                        if (sbMessage.Length > 0)
                        {
                            AccountCheckLog.Write(string.Format("验证结果:\n\r{0}", sbMessage));
                        }

                    }
                    else //异常情况输出返回信息
                    {
                        // Text that is not valid JSON throws here and is logged by the catch
                        // below.
                        Result rs = JsonConvert.DeserializeObject<Result>(payMes);
                        if (rs != null)
                        {
                            AccountCheckLog.Write(string.Format("获取威富通对账文件失败:{0}", rs.message));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AccountCheckLog.Write(string.Format("获取威富通对账文件出错:{0}", e.Message));
            }
        }

        /// <summary>
        /// 保存附件信息；导入对账信息
        /// </summary> 
        private void UploadPayBillData(string fullFileName, DateTime filedate, DataSet ds, ref StringBuilder sbMessage)
        {
            FileInfo fi = new FileInfo(fullFileName);
            if (fi.Exists)
            {
                String fileName = System.IO.Path.GetFileName(fullFileName);
                EntityObjectFactory bandaccount = EntityObjectFactory.GetInstance(objContext, 2274457);
                // One file record per day's file name, so a second run for the same bill date only
                // reports that the file was already imported.
                if (bandaccount.FindFirst("FileName={0}", fileName) == null)
                {
                    Int32 fileLen = Convert.ToInt32(fi.Length / 1024);
                    Accessories Acc = null;
                    AccessoriesEntryFactory aef = new AccessoriesEntryFactory(objContext);
                    AccessoriesContentFactory acf = new AccessoriesContentFactory(objContext);

                    Acc = new AccessoriesFactory(objContext).CreateObject();
                    AccessoriesEntry entry = (AccessoriesEntry)aef.CreateObject();
                    entry.AccessoriesObject = Acc;
                    entry.FileName = System.IO.Path.GetFileName(fullFileName);
                    entry.RecordNum = 1;
                    Int32 iPos = entry.FileName.LastIndexOf(".");
                    if (iPos > 0)
                        entry.FileType = entry.FileName.Substring(iPos + 1);
                    else
                        entry.FileType = "";
                    entry.SysUserID = objContext.UserID;
                    entry.UpdateTime = System.DateTime.Now;
                    iPos = fullFileName.LastIndexOf("\\");
                    entry.OriginalPath = fullFileName.ToString().Substring(0, iPos + 1);
                    entry.FileSize = fileLen < 1 ? 1 : fileLen;
                    AccessoriesContent content = (AccessoriesContent)acf.CreateObject();
                    content.AccessoriesEntryObject = entry;
                    content.BinaryData = NoUIFileOperate.GetCompressFileStream(fullFileName);

                    EntityObject bobj = bandaccount.CreateObject();
                    bobj.SetProperty("FileName", entry.FileName);
                    bobj.SetProperty("FileDate", filedate);
                    bobj.SetProperty("TransTime", System.DateTime.Now);
                    bobj.SetProperty("AccessoriesID", Acc.PrimaryKeyValue);

                    //记交易流水号字段
                    string accTransNo = "平台订单号";
                    //对账金额字段
                    string amountField = "结算金额";
                    // PortConfig is non-null here because this path runs only after GetPayBillData
                    // returned isOK true; the config can rename the number and amount columns.
                    if (PortConfig.ContainsKey("transNo_field"))
                    {
                        accTransNo = PortConfig["transNo_field"];
                    }
                    if (PortConfig.ContainsKey("amount_field"))
                    {
                        amountField = PortConfig["amount_field"];
                    }

                    EntityObjectFactory Trans = EntityObjectFactory.GetInstance(objContext, 2274458);
                    ArrayList TransNoArr = GetTransNo(ds, accTransNo);
                    FetchSpecification fs = new FetchSpecification(Trans.EntityMap);
                    fs.Qualifier = new InValuesQualifier("TransNo", TransNoArr);
                    EntityObjectList list = aef.Find(fs);

                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // Numbers that already have a transaction record are reported and skipped.
                        if (list.FindFirst("TransNo={0}", dr[accTransNo]) != null)
                        {                            
                            sbMessage.AppendLine(string.Format("交易号[{0}]已导入，不能重复导入!", dr[accTransNo]));                            
                            continue;
                        }
                        String message = "";
                        // The amount cell is converted only for checking; the records below store
                        // the raw cell value.
                        EntityObjectList entityList = GetBillInfo(TransNoArr, dr[accTransNo].ToString(), Convert.ToDecimal(dr[amountField]), ref message);
                        if (entityList!=null && entityList.Count > 0)
                        {
                            string msgBill = "";
                            foreach (EntityObject obj in entityList)
                            {
                                var EntityID = obj.EntityMap.EntityID;
                                var RefID = obj.PrimaryKeyValue;

                                EntityObject transObj = Trans.CreateObject();
                                transObj.SetProperty("BandAccountCheckFileID", bobj.PrimaryKeyValue);
                                transObj.SetProperty("TransNo", dr[accTransNo]);
                                transObj.SetProperty("TransAmount", dr[amountField]);
                                if (message != "")
                                    transObj.SetProperty("Description", message);
                                transObj.SetProperty("EntityID", EntityID);
                                transObj.SetProperty("RefID", RefID);
                                msgBill += string.Format("{0}:{1};", GetBillType(EntityID), obj.GetProperty("BillNO"));
                            }
                            sbMessage.AppendLine(string.Format("交易号[{0}]导入成功，对应{1}", dr[accTransNo], msgBill));
                        }
                        else
                        {
                            EntityObject transObj = Trans.CreateObject();
                            transObj.SetProperty("BandAccountCheckFileID", bobj.PrimaryKeyValue);
                            transObj.SetProperty("TransNo", dr[accTransNo]);
                            transObj.SetProperty("TransAmount", dr[amountField]);
                            if (message != "")
                                transObj.SetProperty("Description", message);
                            sbMessage.AppendLine(message);
                        }
                    }
                    // One save per bill file.
                    objContext.SaveChanges();
                    return;
                }
                else
                {
                    sbMessage.AppendLine(string.Format("文件[{0}]已导入过，不能重复导入!", fileName));
                }
            }
        }

        private DataColumn[] GetColumns(string[] cols)
        {
            List<DataColumn> cls = new List<DataColumn>();
            foreach (string str in cols)
            {
                // Strips "?" from header names, so "?abc" becomes "abc" and lookups by column name
                // can match.
                cls.Add(new DataColumn(str.Replace("?", "")));
            }
            return cls.ToArray();
        }

        /// <summary>
        /// 依次自动从本地读取交易平台接口对账的配置 config ->BankAccountRecBillToWin
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetPortConfig()
        {
            string message = "";
            if (PortConfig == null)
            {
                //// 初始化对账设置
                PortConfig = PayBillHelper.InitPortConfig(ref message);
            }            
            // A load message is added to the shared dictionary itself, so later users of
            // PortConfig see the "Message" key too; when loading failed, only that message is
            // returned.
            if (message != "")
            {
                if (PortConfig == null) return new Dictionary<string, string> { { "Message", message } };
                PortConfig.Add("Message", message);
            }            
            return PortConfig;
        }

        /// <summary>
        /// 保存文件到csv
        /// </summary>
        /// <param name="strDataFile"></param>
        /// <param name="strData"></param>
        private void SaveDataToCsv(string strDataFile, string strData)
        {
            try
            {
                // Deleting first makes the append-mode writer start an empty file; WriteLine adds
                // one trailing line break.
                if (File.Exists(strDataFile))
                {
                    File.Delete(strDataFile); // 先删除
                }
                StreamWriter writer = new StreamWriter(strDataFile, true, Encoding.Default);
                writer.WriteLine(strData);
                writer.Flush();
                writer.Close();    
            }
            catch (Exception e)
            {
                // Write errors are rethrown with a prefix and logged by GetYestodayPayBillData.
                throw new Exception(string.Format("保存对账文件出错:{0}", e.Message));
            }       
        }

        private ArrayList GetTransNo(DataSet ds, Object oField)
        {
            // An Int32 selects a column by index, and any other value is used as a column name.
            if (oField is Int32) return GetTransNo(ds.Tables[0], Convert.ToInt32(oField));
            return GetTransNo(ds.Tables[0], oField.ToString());           
        }

        private ArrayList GetTransNo(DataTable dt, int colIndex)
        {
            ArrayList arr = new ArrayList();
            foreach (DataRow dr in dt.Rows)
            {
                // Formatting with "{0}" turns a null or DBNull cell into an empty string.
                arr.Add(string.Format("{0}", dr[colIndex]));
            }
            return arr;
        }

        private ArrayList GetTransNo(DataTable dt, string colName)
        {
            ArrayList arr = new ArrayList();
            foreach (DataRow dr in dt.Rows)
            {
                arr.Add(string.Format("{0}", dr[colName]));
            }
            return arr;
        }

        /// <summary>
        /// 核对交易是否有误
        /// </summary>
        /// <param name="arrTransNo"></param>
        /// <param name="strTransNo"></param>
        /// <param name="transAmount"></param>
        /// <returns></returns>
        private EntityObjectList GetBillInfo(ArrayList arrTransNo,String strTransNo, Decimal transAmount,ref String strMessage)
        {
            EntityObjectList retList = new EntityObjectList();
            // A blank number returns an empty list with its own message and runs no queries.
            if (strTransNo.Trim() == "")
            {
                strMessage = "交易号为空!";
                return retList;
            }

            ArrayList arrEntityID = new ArrayList();
            arrEntityID.Add(424);
            arrEntityID.Add(425);
            arrEntityID.Add(746);
            arrEntityID.Add(993);
            arrEntityID.Add(544);
            arrEntityID.Add(468);
            arrEntityID.Add(965);

            foreach (int eid in arrEntityID)
            {
                EntityObjectList objList = new EntityObjectList();
                // Each type is queried once per file with that file's whole number list; later
                // rows reuse the cached result.
                if (BillData.ContainsKey(eid))
                {
                    objList = BillData[eid] as EntityObjectList;
                }
                else
                {
                    EntityObjectFactory eommap = EntityObjectFactory.GetInstance(objContext, eid);
                    eommap.IsGetNoDataAccess = true;
                    eommap.BatchFetchMode = Common.Enum.BatchFetchMode.JustContains;
                    FetchSpecification fs = new FetchSpecification(eommap.EntityMap);
                    fs.Qualifier = new InValuesQualifier("TransNo", arrTransNo);
                    objList = eommap.Find(fs);
                    BillData.Add(eid, objList);
                }
                // Keeps only the cached bills carrying this row's number.
                foreach (EntityObject entity in objList.Find("TransNo={0}", strTransNo))
                {
                    retList.Add(entity);
                }
            }

            if (retList == null || retList.Count == 0)
            {
                strMessage = string.Format("交易流水号[{0}]在系统中不存在", strTransNo);
            }
            else
            {
                // Amounts are summed across all matching bills of every type; bills of 60 and 40
                // against a transaction of 100 pass the check.
                Decimal totalAmount = 0;
                foreach (EntityObject entity in retList)
                {
                    String propName = "Amount";
                    if (entity.EntityMap.EntityID == 468)
                        propName = "AmountReceived";
                    else if (entity.EntityMap.EntityID == 965)
                        propName = "RefundAmount";

                    totalAmount += Convert.ToDecimal(entity.GetProperty(propName));
                }

                if (totalAmount != transAmount)
                {
                    strMessage = string.Format("交易金额与对应的系统单据金额不一致!");
                }
                else
                {
                    strMessage = "核对无误!";
                }
            }
            return retList;
        }                
    }
}
