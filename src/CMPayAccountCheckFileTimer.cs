/*
 * Runs as a timer job that pulls reconciliation CSV files from FTP, stores each new file as an
 * attachment plus a bank account check file record, and writes check details that link each
 * transaction number to matching receipt or refund bills. PlayFunction drives the run. It sets the
 * shared objContext from the first account set, then retries earlier unmatched details through
 * UpdRefIDtoTransNo, then downloads and imports each recent file not yet imported through
 * CheckAndUploadFile. Both paths rely on GetBillInfo to find bills and compare amounts. A failing
 * file causes objContext to be rebuilt before the next file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common;
using Jallevex.Common.Enum;
using Jallevex.Framework;
using System.Data.SqlClient;
using Jallevex.DAL;
using Jallevex.BaseSystem.BaseInfo;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// PlayFunction is the ITimerService entry point; every private method reads objContext and so
    /// must run after PlayFunction has set it.
    /// </summary>
    class CMPayAccountCheckFileTimer : RuntimeBusiLogic, ITimerService
    {
        #region 属性
        /// <summary>
        /// FTP helper built from the "CMPayFileConfig" key; used to list files, read their modify
        /// times and download them.
        /// </summary>
        FtpHelper ftp = new FtpHelper("CMPayFileConfig");
        /// <summary>
        /// Context that every factory here is built from; set per run in PlayFunction and rebuilt
        /// after a failed file.
        /// </summary>
        ObjectContext objContext;
        string actSetKey;

        static Dictionary<string, string> PortConfig;

        /// <summary>
        /// Entity IDs passed to EntityObjectFactory.GetInstance; the seven bill IDs from
        /// CashOfficeEntityID down are the types GetBillInfo searches and GetBillType labels.
        /// </summary>
        private const int BankAccountCheckFileEntityID = 2274457;//银行对账文件
        private const int BankAccountCheckDetailEntityID = 2274458;//银行对账明细
        private const int CashOfficeEntityID = 424;//现金收款单
        private const int BankOfficeEntityID = 425;//银行收款单
        private const int PreIncomeOfficeEntityID = 746;//预收款单
        private const int OtherIncomeOfficeEntityID = 993;//其他收款单
        private const int RefundOfficeEntityID = 544;//退款单
        private const int MarginCollectEntityID = 468;//保证金收款单
        private const int MarginRefundEntityID = 965;//保证金退款单
        #endregion

        #region ITimerService 成员

        /// <summary>
        /// Only the first account set in the list is used. With an empty list objContext keeps its
        /// value from an earlier run, and the run stops only if it is still null. Exceptions
        /// outside the per-file try are logged, not thrown.
        /// </summary>
        public void PlayFunction(List<int> actsetList)
        {
            try
            {
                if (actsetList.Count > 0)
                {
                    int vActSetID = actsetList[0];
                    actSetKey = vActSetID.ToString();
                    objContext = BaseFunc.ObjContext(actSetKey);
                }
                if (objContext == null)
                    return;

                // Runs before any download, so details left unmatched by earlier runs can match
                // bills entered since then.
                UpdRefIDtoTransNo();
                List<String> lstFile = ftp.GetFile();

                // Cutoff is midnight on day 1 of the previous month: on day 15, subtracting 15
                // days lands on the previous month's last day, say day 30; subtracting 29 more
                // gives its day 1, and the third step drops the time.
                DateTime oldModifyDate=DateTime.Now.AddDays(-DateTime.Now.Day);
                oldModifyDate = oldModifyDate.AddDays(-oldModifyDate.Day + 1);
                oldModifyDate = new DateTime(oldModifyDate.Year, oldModifyDate.Month, oldModifyDate.Day);

                // Counts files handled without an exception, including those whose download
                // returned false.
                int i = 0;
                //开始正常导入
                EntityObjectFactory objBandAccountCheckFactory = EntityObjectFactory.GetInstance(objContext, BankAccountCheckFileEntityID);
                //获取应用程序根目录的上一级目录
                string localPath = Directory.GetParent(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).ToString()).FullName + "\\AccountCheck";
                //如果文件夹不存在则自动创建
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }
                foreach (string fileName in lstFile)
                {
                    String strMsg = "";
                    DateTime fileModel = ftp.GetFileModifyDateTime(fileName);
                    if (fileModel < oldModifyDate) continue;

                    //判断文件是否已导入
                    EntityObject objFile = objBandAccountCheckFactory.FindFirst("FileName={0}", fileName);
                    // A file record with the same FileName means an earlier import, so the name is
                    // the duplicate key across runs.
                    if (objFile != null)
                        continue;
                    try
                    {
                        AccountCheckLog.Write(string.Format("开始导入文件[{0}]", fileName), true);
                        // The download lands in localPath under the file's own name, which is the
                        // path then passed to CheckAndUploadFile.
                        if (ftp.Download(localPath, "", fileName, out strMsg))
                        {
                            CheckAndUploadFile(localPath + "\\" + fileName, fileModel);
                        }
                        else
                        {
                            AccountCheckLog.Write(strMsg, false);
                        }
                        AccountCheckLog.Write(string.Format("文件[{0}]导入结束", fileName), true);
                        i++;
                    }
                    catch (Exception ex)
                    {
                        AccountCheckLog.Write(string.Format("文件[{0}]导入失败:{1}", fileName, ex.Message), true);
                        // Start from a fresh context so that unsaved records of this file are dropped.
                        objContext = BaseFunc.ObjContext(actSetKey);
                        // The factory is bound to a context, so it must be rebuilt along with
                        // objContext.
                        objBandAccountCheckFactory = EntityObjectFactory.GetInstance(objContext, BankAccountCheckFileEntityID);
                    }
                }
                AccountCheckLog.Write(string.Format("本次成功导入文件数：{0}", i), true);
            }
            catch (Exception ex)
            {
                AccountCheckLog.Write(ex.Message, true);
            }
        }

        #endregion


        #region 私有方法
        /// <summary>
        /// 将文件解析、保存成附件数据
        /// 单据、银行对账单关联
        /// </summary>
        /// <param name="fullFileName"></param>
        private void CheckAndUploadFile(string fullFileName, DateTime filedate)
        {
            // Builds the attachment, file record and detail rows in objContext and saves them in
            // one SaveChanges call at the end. Any exception is rethrown with a prefixed message,
            // which PlayFunction catches to reset the context. If the local file does not exist,
            // nothing is created.
            try
            {
                FileInfo fi = new FileInfo(fullFileName);
                if (fi.Exists)
                {
                    EntityObjectFactory objBandAccountCheckFactory = EntityObjectFactory.GetInstance(objContext, BankAccountCheckFileEntityID);
                    //获取文件大小

                    int m = (Convert.ToInt32(fi.Length / 1024));

                    // This object's key is stored below as AccessoriesID, tying the file record to
                    // the stored content.
                    Accessories accessoriesObject = new AccessoriesFactory(this.objContext).CreateObject();

                    AccessoriesEntryFactory accessoriesEntryFactory = new AccessoriesEntryFactory(this.objContext);

                    AccessoriesContentFactory accessoriesContentFactory = new AccessoriesContentFactory(this.objContext);
                    //创建数据
                    AccessoriesEntry accessoriesEntryObject = accessoriesEntryFactory.CreateObject();

                    accessoriesEntryObject.AccessoriesObject =
                      accessoriesObject;

                    accessoriesEntryObject.FileName = Path.GetFileName(fullFileName);
                    //因为1个附件对应一个是数据库的记录
                    accessoriesEntryObject.RecordNum = 1;
                    //得到文件类型
                    int i = accessoriesEntryObject.FileName.LastIndexOf(".");
                    // Only a dot after the first character counts: "a.b.csv" gives "csv", while
                    // ".csv" or a name without a dot gives an empty type.
                    if (i > 0)
                    {
                        accessoriesEntryObject.FileType = accessoriesEntryObject.FileName.Substring(i + 1);
                    }
                    else
                    {
                        accessoriesEntryObject.FileType = "";
                    }

                    accessoriesEntryObject.SysUserID = objContext.UserID;
                    accessoriesEntryObject.UpdateTime = DateTime.Now;
                    i = fullFileName.LastIndexOf("\\");
                    // Keeps the directory part with its trailing backslash; with no backslash, i
                    // is -1 and Substring(0, 0) gives an empty string.
                    accessoriesEntryObject.OriginalPath = fullFileName.ToString().Substring(0, i + 1);
                    // m is whole kilobytes, truncated: 1,500 bytes gives 1, 300 bytes gives 0 and
                    // is stored as 1.
                    accessoriesEntryObject.FileSize = (m < 1 ? 1 : m);//如果小于1K,算1K

                    AccessoriesContent accessoriesContent = accessoriesContentFactory.CreateObject();

                    accessoriesContent.AccessoriesEntryObject =
                       accessoriesEntryObject;
                    //读取文件
                    accessoriesContent.BinaryData = NoUIFileOperate.GetCompressFileStream(fullFileName);
                    // FileDate is the FTP modify time and TransTime the import time; the record's
                    // key becomes BandAccountCheckFileID on each detail.
                    EntityObject objData = objBandAccountCheckFactory.CreateObject();
                    objData.SetProperty("FileName", accessoriesEntryObject.FileName);
                    objData.SetProperty("FileDate", filedate);
                    objData.SetProperty("TransTime", DateTime.Now);
                    objData.SetProperty("AccessoriesID", accessoriesObject.PrimaryKeyValue);


                    // If the file cannot be found, lstData stays null, the loop below is skipped
                    // and the file record is saved with no details.
                    CMPayFtpCSV objTXTEntryInfo = new CMPayFtpCSV(fullFileName);

                    //相关数据分录
                    List<CMPayFtpDetail> lstDetail = objTXTEntryInfo.lstData;

                    EntityObjectFactory objEntryFactory = EntityObjectFactory.GetInstance(objContext, BankAccountCheckDetailEntityID);
                    //将文件的每行数据导入到分录中
                    if (lstDetail != null && lstDetail.Count > 0)
                    {
                        foreach (CMPayFtpDetail itemLine in lstDetail)
                        {
                            // A transaction number already present in any detail is logged and
                            // skipped, so rows repeated across files are imported once.
                            if (objEntryFactory.FindFirst("TransNo={0}", itemLine.PayOrderNo) != null)
                            {
                                AccountCheckLog.Write(string.Format("交易号[{0}]已导入，不能重复导入!", itemLine.PayOrderNo), false);
                            }
                            else
                            {
                                string sReason = "";
                                EntityObjectList objDetailList = GetBillInfo(itemLine.PayOrderNo, itemLine.OrderAmount, ref sReason);
                                // One detail per matching bill, each carrying the same TransNo and
                                // the full file amount, so a number found on both a cash and a
                                // bank receipt yields two rows.
                                if (objDetailList != null && objDetailList.Count > 0)
                                {
                                    string strBillInfo = "";
                                    foreach (EntityObject itemPosCode in objDetailList)
                                    {
                                        EntityObject objDetail = objEntryFactory.CreateObject();
                                        //将一行数据里面的属性值对应赋值过去
                                        objDetail.SetProperty("BandAccountCheckFileID", objData.PrimaryKeyValue);
                                        objDetail.SetProperty("TransNo", itemLine.PayOrderNo);
                                        objDetail.SetProperty("TransAmount", itemLine.OrderAmount);
                                        if (sReason != "")
                                            objDetail.SetProperty("Description", sReason);
                                        objDetail.SetProperty("EntityID", itemPosCode.EntityMap.EntityID);
                                        objDetail.SetProperty("RefID", itemPosCode.PrimaryKeyValue);
                                        strBillInfo += string.Format("{0}:{1};", GetBillType(itemPosCode.EntityMap.EntityID), itemPosCode.GetProperty("BillNO"));
                                    }
                                    AccountCheckLog.Write(string.Format("交易号[{0}]导入成功，对应{1}", itemLine.PayOrderNo, strBillInfo), false);
                                }
                                else
                                {
                                    // No bill matched: a single detail is created without EntityID
                                    // or RefID, which UpdRefIDtoTransNo later retries by looking
                                    // for EntityID 0.
                                    EntityObject objDetail = objEntryFactory.CreateObject();
                                    //将一行数据里面的属性值对应赋值过去
                                    objDetail.SetProperty("BandAccountCheckFileID", objData.PrimaryKeyValue);
                                    objDetail.SetProperty("TransNo", itemLine.PayOrderNo);
                                    objDetail.SetProperty("TransAmount", itemLine.OrderAmount);
                                    if (sReason != "")
                                        objDetail.SetProperty("Description", sReason);
                                    AccountCheckLog.Write(sReason, false);
                                }
                            }
                        }
                    }
                    objContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("保存交易号出错:" + ex.Message);
            }
        }

        /// <summary>
        /// 重新匹配未关联的交易号
        /// </summary>
        private void UpdRefIDtoTransNo()
        {
            // Errors are logged and not thrown, so a failed rematch does not stop the FTP import
            // that follows in PlayFunction.
            try
            {
                EntityObjectFactory objEntryFactory = EntityObjectFactory.GetInstance(objContext, BankAccountCheckDetailEntityID);
                EntityObjectList objDetailList = objEntryFactory.Find("EntityID={0}", 0);
                foreach (EntityObject itemDetail in objDetailList)
                {
                    string strbillInfo = "";
                    EntityObjectList objOriDetailList = GetBillInfo(itemDetail.GetProperty("TransNo").ToString(), Convert.ToDecimal(itemDetail.GetProperty("TransAmount")), ref strbillInfo);
                    if (objOriDetailList != null && objOriDetailList.Count > 0)
                    {
                        // The first matching bill is written onto the existing detail; each
                        // further bill gets a new detail copying file ID, TransNo and amount,
                        // giving the same one-row-per-bill layout as CheckAndUploadFile.
                        bool isFirst = true;
                        foreach (EntityObject itemPosCode in objOriDetailList)
                        {
                            EntityObject objDetail = itemDetail;
                            if (!isFirst)
                            {
                                objDetail = objEntryFactory.CreateObject();
                                //将一行数据里面的属性值对应赋值过去
                                objDetail.SetProperty("BandAccountCheckFileID", itemDetail.GetProperty("BandAccountCheckFileID"));
                                objDetail.SetProperty("TransNo", itemDetail.GetProperty("TransNo"));
                                objDetail.SetProperty("TransAmount", itemDetail.GetProperty("TransAmount"));
                            }
                            isFirst = false;
                            objDetail.SetProperty("EntityID", itemPosCode.EntityMap.EntityID);
                            objDetail.SetProperty("RefID", itemPosCode.PrimaryKeyValue);
                            // Overwrites the earlier not-found message with the new verdict on
                            // every row.
                            objDetail.SetProperty("Description", strbillInfo);
                        }
                    }
                }
                objContext.SaveChanges();
            }
            catch (Exception ex)
            {
                AccountCheckLog.Write("重新匹配交易号出错:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Searches the seven bill entity types for the transaction number, keeping at most one
        /// bill per type because FindFirst is used. strMessage is always assigned: not found when
        /// nothing matches, otherwise matched or mismatched by whether the summed amounts equal
        /// transAmount exactly. The returned list is never null.
        /// </summary>
        private EntityObjectList GetBillInfo(string strTransNo, decimal transAmount, ref string strMessage)
        {
            ArrayList lstTable = new ArrayList();
            lstTable.Add(CashOfficeEntityID);//现金收款单
            lstTable.Add(BankOfficeEntityID);//银行收款单
            lstTable.Add(PreIncomeOfficeEntityID);//预收款单
            lstTable.Add(OtherIncomeOfficeEntityID);//其他收款单
            lstTable.Add(RefundOfficeEntityID);//退款单
            lstTable.Add(MarginCollectEntityID);//保证金收款单
            lstTable.Add(MarginRefundEntityID);//保证金退款单
            EntityObjectList Details = new EntityObjectList();
            foreach (int Entity in lstTable)
            {
                EntityObjectFactory objEntryFactory = EntityObjectFactory.GetInstance(objContext, Entity);
                objEntryFactory.IsGetNoDataAccess = true;
                objEntryFactory.BatchFetchMode = BatchFetchMode.Association;
                EntityObject objDetail = objEntryFactory.FindFirst("TransNo={0}", strTransNo);
                if (objDetail != null)
                {
                    Details.Add(objDetail);
                }
            }

            if (Details == null || Details.Count == 0)
            {
                strMessage = string.Format("交易流水号[{0}]在系统中不存在", strTransNo);
            }
            else
            {
                decimal dCollect = 0;
                foreach (EntityObject Detail in Details)
                {
                    // Margin collection and margin refund bills keep their amount under other
                    // field names; all other types use Amount.
                    string fieldName = "Amount";
                    if (Detail.EntityMap.EntityID == MarginCollectEntityID)
                        fieldName = "AmountReceived";
                    else if (Detail.EntityMap.EntityID == MarginRefundEntityID)
                        fieldName = "RefundAmount";

                    // Amounts are added whatever the type, refunds included: a cash receipt of 60
                    // and a bank receipt of 40 sum to 100, matching a file amount of 100 but not
                    // 99.99.
                    dCollect = dCollect + Convert.ToDecimal(Detail.GetProperty(fieldName));
                }
                if (dCollect != transAmount)
                {
                    strMessage = string.Format("交易金额与对应的系统单据金额不一致!");
                }
                else
                {
                    strMessage = "核对无误!";
                }
            }
            return Details;
        }

        /// <summary>
        /// Display label for a bill entity ID, used in the import log; any other ID gives an empty
        /// string.
        /// </summary>
        private string GetBillType(object EntityID)
        {
            switch (Convert.ToInt32(EntityID))
            {
                case (CashOfficeEntityID):
                    return "现金收款单";
                case (BankOfficeEntityID):
                    return "银行托收单";
                case (PreIncomeOfficeEntityID):
                    return "预收单";
                case (RefundOfficeEntityID):
                    return "退款单";
                case (OtherIncomeOfficeEntityID):
                    return "其他收款单";
                case (MarginCollectEntityID):
                    return "保证金单";
                case (MarginRefundEntityID):
                    return "保证金退款单";                                    
            }
            return "";
        }
        #endregion
    }
}
