/*
 * Imports bank statement lines into jzBankTransferList records from three kinds of bank interface.
 * It matches those records to open bills, either automatically or from a hand-picked list. It then
 * writes them off by creating cash receipts, pre-receipts, deposit documents and receivable
 * receipts, and it can undo the matching or the write-off. A record starts at CompareStatus 0 and
 * gets 1 once link rows to bills exist. Those link rows are four child kinds (toll list,
 * pre-journal, foregift and taker list), and they drive both document creation and rollback. Most
 * methods queue changes on the shared this.Context, save once at the end and return a message text
 * built along the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.Common;
using System.Data;
using Jallevex.Common.Enum;
using Jallevex.Core.Qualifiers;
using Newtonsoft.Json;

using System.Net;
using System.IO;
using System.Dynamic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Jallevex.Runtime.BusiLogic;
using Jallevex.DAL;
using Jallevex.Common.Log;
using System.Xml;
using System.Xml.Serialization;
using Jallevex.MetaData;

namespace Jallevex.ExtendPort.Data.BankTransfer
{
    /// <summary>
    /// All entity work goes through the inherited this.Context. Objects created or deleted by one
    /// helper are therefore persisted by whichever caller's SaveChanges runs next. A RejectChanges
    /// in a caller discards them all together.
    /// </summary>
    public class BankTransferCompareData :RuntimeBusiLogic
    {
        /// <summary>
        /// Appended to config.WebUrl to form the JSON query endpoint used only by
        /// DownLoadTransferList.
        /// </summary>
        private const string QueryApi = "/api/bank/query";
        /// <summary>
        /// 是否下载预收和保证金的银行流水账单
        /// </summary>
        bool AddForegift = false;
        /// <summary>
        /// Set by CreateForegiftJnl when a deposit document that should be written off is already
        /// checked or transferred. TransferToJnl clears it before each bank record. While it is
        /// true, that record is not moved to the written-off status.
        /// </summary>
        private bool foregiftWriteOffFailed = false;
        /// <summary>
        /// Leaves AddForegift true only when system profile 945 reads "1" and the
        /// BankTransferForegift entity map has a ForgiftDetailID column. Every other path sets it
        /// false. AutoTransfer, ManualTransfer, CallBackTransfer and CreateForegiftJnl call this
        /// first, because their per-detail deposit branches read and write that column.
        /// </summary>
        private void initAddForegift()
        {
            object obj = SystemProfile.GetSystemProfileValueByID(this.Context, 945);
            if (obj != null && obj.ToString() == "1")
            {
                // The column check matters because the detail-level deposit SQL and write-off code
                // would fail on a schema without ForgiftDetailID, even when the profile switch is
                // on.
                EntityObjectFactory eoFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferForegift);

                if (eoFactory.EntityMap.Columns.Contains("ForgiftDetailID"))
                {
                    AddForegift = true;
                    return;
                }
                AddForegift = false;
                return;
            }
            AddForegift = false;
        }

        /// <summary>
        /// 下载银行流水账单
        /// </summary>
        /// <returns></returns>
        public string DownLoadTransferList(string Account, DateTime dt)
        {
            // Configuration 0 supplies the URL, key, system ID and transaction-mode list. Without
            // a configuration, or with no modes, no request is sent and only a message comes back.
            BankTransferConfig config = BankTransferConfig.GetConfig(this.Context, 0);


            if (config == null)
            {
                return string.Format("未进行银行账单对账配置");
            }

            // The mode list serves two purposes. It builds the transactionMode filter sent to the
            // service, and it maps each returned line to a SettleTypeID.
            if (config.LstTransMode.Count==0)
            {
                return string.Format("银行账单对账未配置对账结算方式");
            }

            // The endpoint is the configured base URL plus QueryApi, so WebUrl must not already
            // end with that path.
            string Api = config.WebUrl + QueryApi;

            //初始化下载流水账

            StringBuilder sbMessage = new StringBuilder();

            EntityObjectFactory BankTransferListFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList);

            // startDate and endDate both come from dt, so each call asks for a single day. dt is
            // also stored as the Date of every created record and used in the duplicate check.
            BankTransferRequest request = new BankTransferRequest();
            request.bankAccount = Account;
            request.organizationCode = "";
            request.secret = config.CryKey;
            request.endDate = dt.ToString("yyyyMMdd");
            // A fresh nonce per request, built from a GUID without hyphens.
            request.nonceStr = GetNonceStr();
            request.startDate = dt.ToString("yyyyMMdd");
            request.sysId = config.SysID;
            // The comma-joined distinct transactionMode values of the configured modes.
            request.transactionMode = GetTransMode(config);

            try
            {

                // The request's ToString output is posted as application/json. Transport or HTTP
                // errors throw out of Post and are turned into a failure message by the catch
                // below.
                string strJson = Post(Api, request.ToString(), "");

                BaseFunc.WriteLog("BankTransfer", strJson);

                // A null or empty body is reported as a failed download for that account and day,
                // and nothing is stored.
                if (BaseFunc.isNull(strJson, "").ToString().Length == 0)
                {
                    sbMessage.AppendLine(String.Format("下载{1}银行账号{0}的账单失败：返回空值", Account, dt.ToString("yyyy-MM-dd")));
                    return sbMessage.ToString();
                }

                // If deserialization yields null, neither branch below runs and the method returns
                // an empty message.
                BankTransferResult result = JsonConvert.DeserializeObject<BankTransferResult>(strJson);

                if (result != null)
                {
                    // Only code 0 is treated as success. Any other code reports result.message
                    // together with the API URL.
                    if (result.code == 0)
                    {
                        // A success with no data object, or a count of 0, returns a "no records"
                        // message without touching the database.
                        if (result.data == null || result.data.count == 0)
                        {
                            sbMessage.AppendLine(String.Format("下载{2}银行账号{0}的账单：{1}", Account, "没有记录", dt.ToString("yyyy-MM-dd")));
                            return sbMessage.ToString();
                        }

                        BaseFunc.WriteLog("BankTransfer", JsonConvert.SerializeObject(result));

                        // Counts lines skipped because a record with the same account, day and
                        // flow number already exists.
                        int intHad = 0;
                        foreach (BankTransferDetail bankTransferDetail in result.data.detail)
                        {
                            // Looks up the configured mode whose TransModeName equals the line's
                            // transaction_mode, trimmed, with null treated as empty. When nothing
                            // matches, SettleTypeID is stored as 0.
                            BankTransferMode transMode = config.LstTransMode.Find(i => { return i.TransModeName== BaseFunc.isNull(bankTransferDetail.transaction_mode,"").ToString().Trim(); });
                            BaseFunc.WriteLog("BankTransfer", JsonConvert.SerializeObject(config.LstTransMode));

                            // The duplicate key is the Account argument, dt and flow_no, not the
                            // bank_account returned in the line. Downloading the same day again
                            // therefore skips lines already imported under that account argument.
                            if (BankTransferListFactory.FindFirst("SettleBankAccount={0} and Date={1} and TransNo={2}", Account, dt, bankTransferDetail.flow_no) != null)
                            {
                                intHad++;
                                sbMessage.AppendLine(String.Format("结算账号{0}的{1}的银行账单{2}已存在", Account, dt.ToString("yyyy年MM月dd日"), bankTransferDetail.flow_no));
                                continue;
                            }

                            // The record is created through the factory and persisted by the
                            // single SaveChanges after the loop. A conversion error in any line
                            // reaches the catch before that save, so that response stores nothing
                            // through this call.
                            EntityObject eoTrans = BankTransferListFactory.CreateObject();

                            eoTrans.SetProperty("Date", dt);
                            eoTrans.SetProperty("SettleBankAccount", bankTransferDetail.bank_account);
                            eoTrans.SetProperty("SettleAccountName", bankTransferDetail.bank_name);
                            eoTrans.SetProperty("TransNo", bankTransferDetail.flow_no);
                            eoTrans.SetProperty("Abstract", bankTransferDetail.Abstract);
                            // Convert.ToDecimal and Convert.ToDateTime throw on text they cannot
                            // parse, which ends the loop through the catch below.
                            eoTrans.SetProperty("Amount", Convert.ToDecimal(bankTransferDetail.amount));
                            eoTrans.SetProperty("TransTime", Convert.ToDateTime(bankTransferDetail.transaction_at));
                            eoTrans.SetProperty("CustomerName", bankTransferDetail.unit_name);
                            eoTrans.SetProperty("TransType", bankTransferDetail.transaction_mode);
                            eoTrans.SetProperty("SettleTypeID", transMode == null ? 0 : transMode.SettleTypeID);
                            eoTrans.SetProperty("PayBankName", bankTransferDetail.extend_str1);
                            eoTrans.SetProperty("PayBankAccount", bankTransferDetail.extend_str2);
                            eoTrans.SetProperty("ExternalID", bankTransferDetail.id);
                            // CompareStatus 0 marks the record as unmatched. AutoTransfer's
                            // #tempPay and ManualTransfer only pick up records in that state.
                            eoTrans.SetProperty("CompareStatus", 0);
                        }

                        // One save for all lines of the day, after duplicates have been skipped.
                        this.Context.SaveChanges();

                        // Reports the service's count, not the number created. Example: count 5
                        // with intHad 2 gives "5" in the message plus a note that 2 already
                        // existed, so three new records were stored.
                        sbMessage.AppendLine(String.Format("下载{2}银行账号{0}的账单成功,共{1}条{3}", Account, result.data.count, dt.ToString("yyyy-MM-dd"), intHad > 0 ? string.Format(",其中系统已存在{0}条", intHad) : ""));
                    }
                    else
                    {
                        // The API URL is included so a failing endpoint can be identified from the
                        // message alone.
                        sbMessage.AppendLine(String.Format("下载{2}银行账号{0}的账单失败：{1} {3}", Account, result.message, dt.ToString("yyyy-MM-dd"), Api));
                    }

                }
            }
            catch (Exception e)
            {
                // Exceptions from the HTTP call, JSON parsing or field conversion all end here.
                // The exception text and URL are returned instead of being rethrown.
                sbMessage.AppendLine(String.Format("下载{2}银行账号{0}的账单失败：{1} {3}", Account, e.Message, dt.ToString("yyyy-MM-dd"), Api));
            }

            return sbMessage.ToString();
        }

        /// <summary>
        /// Pulls statement lines for Account between begintime and endtime from a SOAP service.
        /// Each line is stored as a jzBankTransferList record plus, when the BankTransferField
        /// entity exists, a row of extra fields. Each record is saved as soon as it is created, and
        /// its key is collected, so the catch block can delete everything this call had already
        /// stored.
        /// </summary>
        public string DownLoadTransferListForBrinotix(string Account, string begintime, string endtime, string SettlementAccountID, string Organization, bool IsFindBankAccount)
        {
            BankTransferConfig config = BankTransferConfig.GetConfig(this.Context, 0);

            if (config == null)
            {
                return string.Format("未进行银行账单对账配置");
            }

            EntityObjectFactory eoBankListFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList);
            EntityObjectFactory eoBankTranFactory = null;

            // The extra-field entity is optional. eoBankTranFactory stays null when its data
            // entity is not defined, and then only list records are written.
            DataEntity de = new DataEntityFactory(this.Context).FindObject(EntityID._BankTransferField);
            if (de != null)
            {
                eoBankTranFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferField);
            }
            StringBuilder sbMessage = new StringBuilder();

            // Keys of rows saved in this call. They exist only to undo a partial import in the
            // catch block.
            List<string> lstBankIDs = new List<string>();
            List<string> lstTranIDs = new List<string>();

            try
            {
                ERPIsReceived erp = new ERPIsReceived();
                erp.BANK_ACC = Account;
                erp.START_DATE = begintime;
                erp.END_DATE = endtime;
                // Looked up even when IsFindBankAccount is false, because its NCNumber,
                // ExtendNumber and ID feed the stored rows. A miss then gives empty mappings and
                // SettleAccountID "0".
                EntityObject settlementAccount = EntityObjectFactory.GetInstance(this.Context, EntityID._SettlementAccount).FindFirst("BankAccount={0}", Account);
                // With IsFindBankAccount set, the account must exist and have IsBankAccount true,
                // or the call stops before contacting the service.
                if (IsFindBankAccount)
                {
                    if (settlementAccount == null || !Convert.ToBoolean(settlementAccount.GetProperty("IsBankAccount")))
                    {
                        sbMessage.AppendLine(string.Format("下载银行账单失败：结算银行账号{0}不是银行账户", Account));
                        BaseFunc.WriteLog(string.Format("下载银行账单失败：结算银行账号{0}不是银行账户", Account));
                        return sbMessage.ToString();
                    }
                }

                // The request is sent as a JSON string argument of the SOAP call, not as a SOAP
                // structure.
                var Request = JsonConvert.SerializeObject(erp);
                BaseFunc.WriteLog("示例银行转账接口日志", "发送数据:" + Request);

                hqBisAccDtlQryWebService.hqBisAccDtlQryWebService web = new hqBisAccDtlQryWebService.hqBisAccDtlQryWebService();
                // The endpoint is config.WebUrl with a fixed service suffix. The timeout is in
                // milliseconds, so 1000 * 600 allows 600 seconds for large date ranges.
                web.Url = config.WebUrl + ".hqBisAccDtlQryWebServiceHttpSoap11Endpoint/";
                web.Timeout = 1000 * 600;
                string lstString = web.queryBisAccDtl(Request);
                BaseFunc.WriteLog("示例银行转账接口日志", "接收数据:" + lstString);
                // An empty reply is reported with the current time and nothing is stored.
                if (string.IsNullOrEmpty(lstString))
                {
                    sbMessage.AppendLine(string.Format("下载银行账单失败：返回字符串为空值，时间：{0}", DateTime.Now.ToString()));
                    BaseFunc.WriteLog("示例银行转账接口日志", sbMessage.ToString());
                    return sbMessage.ToString();
                }
                // The reply is URL-decoded before JSON parsing, so the service's text must be
                // URL-encoded JSON whose BFS_PAYBACK list holds the lines.
                CMBSPushDataToERPList cmbsList = JsonConvert.DeserializeObject<CMBSPushDataToERPList>(System.Web.HttpUtility.UrlDecode(lstString));
                if (cmbsList != null)
                {
                    // Despite its use elsewhere for duplicates, here intHad counts the records
                    // actually created and is reported as the success count.
                    int intHad = 0;

                    string NCNumber = settlementAccount == null ? "" : Convert.ToString(settlementAccount.GetProperty("NCNumber"));
                    string ExtendNumber = settlementAccount == null ? "" : Convert.ToString(settlementAccount.GetProperty("ExtendNumber"));
                    Hashtable ncOrg = new Hashtable();

                    // When NCNumber or ExtendNumber contains a hyphen, it adds one ncOrg entry.
                    // The key is the part before the first hyphen, lower-cased and trimmed, and
                    // the value is the part between the first and second hyphen. Example: " AB-12
                    // " gives "ab" mapped to "12", and "AB-12-3" also gives "12". When both
                    // strings produce the same key, ExtendNumber's value overwrites NCNumber's.
                    if (!string.IsNullOrEmpty(NCNumber) && NCNumber.IndexOf("-") > -1)
                    {
                        ncOrg[NCNumber.Split('-')[0].ToLower().Trim()] = NCNumber.Split('-')[1].Trim();
                    }
                    if (!string.IsNullOrEmpty(ExtendNumber) && ExtendNumber.IndexOf("-") > -1)
                    {
                        ncOrg[ExtendNumber.Split('-')[0].ToLower().Trim()] = ExtendNumber.Split('-')[1].Trim();
                    }

                    foreach (CMBSPushDataToERP cmbs in cmbsList.BFS_PAYBACK)
                    {
                        DateTime transtime = new DateTime();
                        // On a parse failure TryParseExact leaves transtime at DateTime's default
                        // value instead of throwing. That default is then both stored and used in
                        // the duplicate check below.
                        DateTime.TryParseExact(cmbs.TRANS_TIME, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out transtime);

                        // Duplicates are keyed by the line's own BANK_ACC, the parsed transaction
                        // time and SERIAL_ID. They are listed in the message and not counted.
                        if (eoBankListFactory.FindFirst("SettleBankAccount={0} and TransTime={1} and TransNo={2}", cmbs.BANK_ACC, transtime, cmbs.SERIAL_ID) != null)
                        {
                            sbMessage.AppendLine(String.Format("结算账号{0}的{1}的银行账单{2}已存在", cmbs.BANK_ACC, transtime.ToString("yyyy年MM月dd日"), cmbs.SERIAL_ID));
                            continue;
                        }
                        intHad++;

                        EntityObject eoTrans = eoBankListFactory.CreateObject();
                        eoTrans.SetProperty("TransNO", cmbs.SERIAL_ID);
                        eoTrans.SetProperty("Date", transtime);//交易时间
                        eoTrans.SetProperty("SettleBankAccount", cmbs.BANK_ACC);//银行账号
                        eoTrans.SetProperty("SettleAccountName", cmbs.ACC_NAME);//银行账号名称
                        eoTrans.SetProperty("PayBankAccount", cmbs.OPP_ACC_NO);//对方账号
                        eoTrans.SetProperty("CustomerName", cmbs.OPP_ACC_NAME);//对方账号名称
                        eoTrans.SetProperty("PayBankName", cmbs.OPP_ACC_BANK);//对方开户行名称
                        // An empty AMT is stored as 0. Any other text must parse as a decimal, or
                        // the whole call falls into the rollback catch.
                        eoTrans.SetProperty("Amount", Convert.ToDecimal((cmbs.AMT == "" ? "0" : cmbs.AMT)));//交易金额
                        eoTrans.SetProperty("CompareStatus", 0);
                        eoTrans.SetProperty("TransTime", transtime);//交易时间
                        // Every downloaded record starts with the configured unsettled
                        // SettleTypeID. TransferToJnl may switch it later according to the
                        // AutoCheck flag on the extra-field row.
                        eoTrans.SetProperty("SettleTypeID", config.NotSettleTypeID);
                        eoTrans.SetProperty("SettleAccountID", settlementAccount == null ? "0" : Convert.ToString(settlementAccount.GetProperty("ID")));

                        // Saved before the key is read. The stored PrimaryKeyValue then serves
                        // both as the field row's BankTransferListID and as the rollback entry in
                        // lstBankIDs.
                        Context.SaveChanges();

                        lstBankIDs.Add(eoTrans.PrimaryKeyValue.ToString());

                        if (eoBankTranFactory != null)
                        {
                            EntityObject eoTranFactory = eoBankTranFactory.CreateObject();
                            eoTranFactory.SetProperty("BankTransferListID", eoTrans.PrimaryKeyValue.ToString());
                            eoTranFactory.SetProperty("Field1", cmbs.BANK_NAME);//交易银行名称
                            eoTranFactory.SetProperty("Field2", cmbs.CD_SIGN);//借贷方向
                            eoTranFactory.SetProperty("Field3", cmbs.F_LY);//业务类型描述
                            eoTranFactory.SetProperty("Field4", Convert.ToDecimal((cmbs.BAL == "" ? "0" : cmbs.BAL)));//余额
                            eoTranFactory.SetProperty("Field5", cmbs.BIF_CODE);//交易流水唯一标识
                            // Field6 gets the ncOrg value whose key equals the line's CUR,
                            // lower-cased and trimmed. When no key matches, Field6 gets CUR
                            // unchanged.
                            if (ncOrg.ContainsKey(cmbs.CUR.ToLower().Trim()))
                            {
                                eoTranFactory.SetProperty("Field6", ncOrg[cmbs.CUR.ToLower().Trim()]);
                            }
                            else
                            {
                                eoTranFactory.SetProperty("Field6", cmbs.CUR);
                            }
                            eoTranFactory.SetProperty("Field7", cmbs.ABS);//摘要
                            eoTranFactory.SetProperty("Field8", cmbs.POSTSCRIPT);//附言
                            eoTranFactory.SetProperty("Field9", cmbs.USES);//备注
                            // AutoCheck starts false. In the unsettled data-source mode,
                            // TransferToJnl keeps the unsettled settle type while this flag stays
                            // false.
                            eoTranFactory.SetProperty("AutoCheck", false);
                            eoTranFactory.SetProperty("Field10", cmbs.EXT1);
                            eoTranFactory.SetProperty("Field11", cmbs.EXT2);
                            eoTranFactory.SetProperty("Field12", cmbs.EXT3);
                            eoTranFactory.SetProperty("Field13", cmbs.EXT4);
                            eoTranFactory.SetProperty("Field14", cmbs.EXT5);
                            eoTranFactory.SetProperty("Field15", cmbs.EXT6);
                            eoTranFactory.SetProperty("Field16", cmbs.EXT7);
                            eoTranFactory.SetProperty("Field17", cmbs.EXT8);
                            eoTranFactory.SetProperty("Field18", cmbs.EXT9);
                            eoTranFactory.SetProperty("Field19", cmbs.EXT10);
                            eoTranFactory.SetProperty("Field20", cmbs.EXT11);
                            eoTranFactory.SetProperty("Field21", cmbs.EXT12);
                            eoTranFactory.SetProperty("Field22", cmbs.EXT13);
                            eoTranFactory.SetProperty("Field23", cmbs.EXT14);
                            eoTranFactory.SetProperty("Field24", cmbs.EXT15);

                            lstTranIDs.Add(eoTranFactory.PrimaryKeyValue.ToString());
                        }

                        // A second save persists the extra-field row, so each imported line costs
                        // two saves.
                        Context.SaveChanges();

                        sbMessage.AppendLine(string.Format("银行流水：{0}，本方账号：{1}，对方账号：{2}", cmbs.SERIAL_ID, cmbs.BANK_ACC, cmbs.OPP_ACC_NO));
                    }
                    // The count covers only newly created records. Duplicates appear only as their
                    // own "already exists" lines above.
                    sbMessage.AppendLine(String.Format("下载银行账单成功,共{0}条。时间{1}", intHad, DateTime.Now.ToString()));
                }
                else
                {
                    sbMessage.AppendLine(String.Format("下载银行账单失败：返回类为空值，时间：{0}", DateTime.Now.ToString()));
                }

            }
            catch (Exception ex)
            {
                // Factories are fetched again, and every list and field row saved earlier in this
                // call is looked up by its stored ID and deleted. The deletions are saved, so a
                // failure midway leaves no partial download behind. The exception text is then
                // returned.
                eoBankListFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList);
                if (de != null)
                {
                    eoBankTranFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferField);
                }

                EntityObject eo = null;
                foreach (string ID in lstBankIDs)
                {
                    eo = eoBankListFactory.FindFirst("id={0}", ID);
                    if (eo != null)
                        eo.Delete();
                }

                if (eoBankTranFactory != null)
                {
                    foreach (string ID in lstTranIDs)
                    {
                        eo = eoBankTranFactory.FindFirst("id={0}", ID);
                        if (eo != null)
                            eo.Delete();
                    }
                }
                this.Context.SaveChanges();
                sbMessage.AppendLine(string.Format("下载银行账单失败：{0}，时间：{1}", ex.Message, DateTime.Now.ToString()));
            }
            // The full message, including per-line entries and any failure, is written to the log
            // before it is returned.
            BaseFunc.WriteLog("示例银行转账接口日志", sbMessage.ToString());
            return sbMessage.ToString();
        }


        /// <summary>
        /// Queries account details from an XML-over-HTTP interface. It builds a trade/head/body
        /// message, posts it form-encoded as message=..., and turns each returned
        /// trade/record/entity node into an unmatched jzBankTransferList record.
        /// SettlementAccountNumber selects the settlement account by Number, which supplies the
        /// stored account name and ID.
        /// </summary>
        public string DownLoadTransferListForRaltaTo(string SettlementAccountNumber,string Account,string begintime, string endtime)
        {
            StringBuilder sbMessage = new StringBuilder();
            BankTransferConfig config = BankTransferConfig.GetConfig(this.Context, 0);


            if (config == null)
            {
                return string.Format("未进行银行账单对账配置");
            }

            try
            {
                string UrlApi = "";

                // The configured WebUrl is used as the full endpoint here, with no path appended.
                UrlApi = config.WebUrl;

                trade tradeMm = new trade();
                head headMm = new head();
                body bodyMm = new body();
                tradeMm.head = headMm;
                tradeMm.body = bodyMm;
                // A GUID without hyphens, lower-cased, gives a 32-character hex identifier for
                // this request.
                headMm.uuid = Guid.NewGuid().ToString().Replace("-", "").ToLower();
                headMm.code = "QryAccDtl";
                // CryKey and SysID fill the organisation and system codes. Fixed default strings
                // are used when either is null.
                headMm.organCode = config.CryKey == null ? "ORGAN_CODE_PLACEHOLDER" : config.CryKey;
                headMm.sysCode = config.SysID == null ? "SYS_CODE_PLACEHOLDER" : config.SysID;
                headMm.sendTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                bodyMm.accountCode = Account;
                // begintime and endtime are passed through as given, so their format must already
                // be what the service expects.
                bodyMm.beginDate = begintime;
                bodyMm.endDate = endtime;
                bodyMm.nextFlag = "1";
                // XmlSerializer output without namespaces or line breaks. See ObjToXml.
                string Request = ObjToXml(tradeMm);
                // The XML is placed after "message=" as it is, so the body is the raw serialized
                // text behind a form field name.
                string PostData = string.Format("message={0}", Request);
                
                BaseFunc.WriteLog("请求报文：" + Request);

                // Sent as application/x-www-form-urlencoded with charset=utf-8 appended by
                // PostByContentType.
                string lstString = PostByContentType(UrlApi, PostData, "", "application/x-www-form-urlencoded");

                BaseFunc.WriteLog("返回报文：" + lstString);

                #region 解析后赋值
                XmlDocument xd = new XmlDocument();
                // A reply that is not well-formed XML throws here and is reported by the catch
                // with the full exception text.
                xd.LoadXml(lstString);


                XmlNodeList xnlist = xd.SelectNodes("trade/record/entity");
                if (xnlist == null)
                {
                    sbMessage.AppendLine("未查询到银行账单数据");
                    return sbMessage.ToString();
                }

                EntityObjectList lstList = new EntityObjectList();
                EntityObjectFactory eoListFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList);

                // May be null. The stored account name then becomes empty and SettleAccountID
                // becomes 0.
                EntityObject SettlementAccount = EntityObjectFactory.GetInstance(this.Context, EntityID._SettlementAccount).FindFirst("Number={0}", SettlementAccountNumber);

                foreach (XmlNode xnSite in xnlist)
                {
                    // SelectSingleNode returns null for a missing child element, so every one of
                    // these reads requires the element to be present. A missing one throws and
                    // ends the whole import through the catch, before anything is saved.
                    string tradeUUID = xnSite.SelectSingleNode("tradeUUID").InnerText;

                    // Only the trade UUID is checked against existing TransNO values, so the same
                    // UUID is never stored twice whatever its account or date.
                    if (eoListFactory.FindFirst("TransNO={0}", tradeUUID) != null)
                    {
                        continue;
                    }

                    string tradeDate = xnSite.SelectSingleNode("tradeDate").InnerText;
                    string tradeTime = xnSite.SelectSingleNode("tradeTime").InnerText;
                    string tradeType = xnSite.SelectSingleNode("tradeType").InnerText;
                    string tradeMoney = xnSite.SelectSingleNode("tradeMoney").InnerText;
                    string otherCode = xnSite.SelectSingleNode("otherCode").InnerText;
                    string otherName = xnSite.SelectSingleNode("otherName").InnerText;
                    string otherBank = xnSite.SelectSingleNode("otherBank").InnerText;
                    string tradeUsage = xnSite.SelectSingleNode("tradeUsage").InnerText;
                    string tradePost = xnSite.SelectSingleNode("tradePost").InnerText;
                    string tradeAbs = xnSite.SelectSingleNode("tradeAbs").InnerText;
                    string tradeMemo = xnSite.SelectSingleNode("tradeMemo").InnerText;

                    // Lines whose tradePost equals, after trimming, any configured
                    // transaction-mode name are skipped. Here the mode list acts as an exclusion
                    // list rather than a mapping.
                    if (config.LstTransMode.Find(t => t.TransModeName.Trim() == tradePost.Trim()) != null)
                        continue;


                    EntityObject eoNew = eoListFactory.CreateObject();
                    eoNew.SetProperty("TransNO", tradeUUID);//流水号，唯一
                    // Date and TransTime receive the service's text values directly, so conversion
                    // depends on how the entity properties accept strings.
                    eoNew.SetProperty("Date", tradeDate);//交易日期
                    eoNew.SetProperty("SettleBankAccount", Account);//结算账户开户银行账号
                    eoNew.SetProperty("SettleAccountName", SettlementAccount == null ? "" : SettlementAccount.GetProperty("Name").ToString());//结算账户开户行
                    eoNew.SetProperty("PayBankAccount", otherCode);//开户行账户
                    eoNew.SetProperty("CustomerName", otherName);//客户账户对应的客户名称
                    eoNew.SetProperty("PayBankName", otherBank);//其他账户的开户行
                    // tradeMoney must parse as a decimal, otherwise the catch ends the import with
                    // nothing saved.
                    eoNew.SetProperty("Amount", Convert.ToDecimal(tradeMoney));//交易金额
                    eoNew.SetProperty("CompareStatus", 0);
                    eoNew.SetProperty("TransTime", tradeTime);//交易时间
                    eoNew.SetProperty("Abstract", tradeAbs);
                    // tradeType "0" is stored as the income text 收入 and any other value as the
                    // expense text 支出.
                    eoNew.SetProperty("TransType", tradeType == "0" ? "收入" : "支出");
                    eoNew.SetProperty("SettleTypeID", config.NotSettleTypeID);
                    eoNew.SetProperty("SettleAccountID", SettlementAccount == null ? 0 : SettlementAccount.PrimaryKeyValue);
                    // The new objects already belong to the context through CreateObject. lstList
                    // only provides the count, both for deciding whether to save and for the
                    // message.
                    lstList.Add(eoNew);
                }

                if (lstList.Count > 0)
                {
                    this.Context.SaveChanges();
                }
                // The count excludes skipped duplicates and lines filtered out by transaction
                // mode.
                sbMessage.AppendLine(String.Format("下载银行账号{0}的账单成功,共{1}条", Account, lstList.Count));
                #endregion
            }
            catch (Exception de)
            {
                sbMessage.AppendLine("下载出现异常，错误信息：" + de.ToString());
            }
            return sbMessage.ToString();
        }

        /// <summary>
        /// Serializes myObject with XmlSerializer to UTF-8 without indentation. The empty namespace
        /// mapping keeps the xsi and xsd declarations off the root element. The stream is then read
        /// back line by line and the lines joined, so the result has no line breaks. A null input
        /// returns an empty string.
        /// </summary>
        public string ObjToXml<T>(T myObject)
        {
            if (myObject != null)
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                MemoryStream Stream = new MemoryStream();
                XmlTextWriter XmlWriter = new XmlTextWriter(Stream, Encoding.UTF8);
                XmlWriter.Formatting = System.Xml.Formatting.None;
                // 序列化对象  
                xmlSerializer.Serialize(XmlWriter, myObject, ns);
                // Rewinds the stream, which the writer left at its end, so the reader starts at
                // the first byte.
                Stream.Position = 0;

                StringBuilder xmlMsg = new StringBuilder();
                using (StreamReader sr = new StreamReader(Stream, System.Text.Encoding.UTF8))
                {
                    string temp;
                    while ((temp = sr.ReadLine()) != null)
                    {
                        xmlMsg.Append(temp);
                    }
                    sr.Close();
                }
                XmlWriter.Close();
                return xmlMsg.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// 获取模式
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private string GetTransMode(BankTransferConfig config)
        {
            StringBuilder sbMode = new StringBuilder();
            List<string> strMode = new List<string>();

            foreach (BankTransferMode Mode in config.LstTransMode)
            {
                // strMode records values already written, so repeated modes are sent only once.
                if (!strMode.Contains(Mode.transactionMode))
                {
                    if (sbMode.Length > 0)
                    {
                        sbMode.Append(",");
                    }
                    strMode.Add(Mode.transactionMode);
                    sbMode.Append(Mode.transactionMode);
                }
            }

            return sbMode.ToString();
        }

        /// <summary>
        /// A GUID without hyphens is 32 hex characters, so the result is 32 characters long. The
        /// Substring branch would apply only to a longer string.
        /// </summary>
        private string GetNonceStr()
        {
            string NonceStr = Guid.NewGuid().ToString().Replace("-", "");
            if (NonceStr.Length > 32)
            {
                return NonceStr.Substring(0, 32);
            }
            return NonceStr;
        }

        /// <summary>
        /// Posts param as UTF-8 to Url and returns the response body read as UTF-8. When
        /// contentType is empty, application/json is used. The request and response are written to
        /// the BankTransfer log, and HTTP errors surface as exceptions from GetResponse.
        /// </summary>
        private string PostByContentType(string Url, string param, String signStr,string contentType="")
        {

            string result = "";
            LogHelper.Write("BankTransfer", $"请求参数 Url→{Url}，Parm→{param}");
            Util.SetCertificatePolicy();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);

            byte[] bytes = Encoding.UTF8.GetBytes(param);

            request.Method = "POST";
            // Whatever type is chosen, ";charset=utf-8" is appended, matching the UTF-8 bytes
            // written below.
            if (contentType == "")
            {
                request.ContentType = "application/json;charset=" + System.Text.Encoding.UTF8.WebName;
            }
            else
            {
                request.ContentType = contentType + ";charset=" + System.Text.Encoding.UTF8.WebName;
            }
            // ContentLength must be the byte count, not the character count. Example: two Chinese
            // characters are six UTF-8 bytes.
            request.ContentLength = bytes.Length;

            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();
            }

            // GetResponse throws a WebException for error status codes, so callers only receive
            // bodies from successful responses.
            using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
            {
                Stream myResponseStream = resp.GetResponseStream();
                if (myResponseStream == null)
                {
                    result = "";
                }

                using (StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.UTF8))
                {
                    result = myStreamReader.ReadToEnd();
                }
            }

            LogHelper.Write("BankTransfer", $"返回结果:{result}");
            return result;
        }
        /// <summary>
        /// Same request and response handling as PostByContentType, but always JSON and without the
        /// certificate-policy call. Only the URL is logged before sending, not the body, which
        /// holds the request secret here.
        /// </summary>
        private string Post(string Url, string param, String signStr)
        {

            string result = "";
            LogHelper.Write("BankTransfer", $"请求参数 Url→{Url}");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);

            byte[] bytes = Encoding.UTF8.GetBytes(param);

            request.Method = "POST";
            request.ContentType = "application/json;charset=" + System.Text.Encoding.UTF8.WebName;
            request.ContentLength = bytes.Length;

            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();
            }

            using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
            {
                Stream myResponseStream = resp.GetResponseStream();
                if (myResponseStream == null)
                {
                    result = "";
                }

                using (StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.UTF8))
                {
                    result = myStreamReader.ReadToEnd();
                }
            }

            LogHelper.Write("BankTransfer", $"返回结果:{result}");
            return result;
        }

        /*************************************************************************************/
        #region 自动销账

        public string AutoTransfer(String SettleAccount, DateTime dtFrom, DateTime dtTo)
        {
            // Runs automatic matching with configuration 0.
            return AutoTransfer(0, SettleAccount, dtFrom, dtTo);
        }

        /// <summary>
        /// Matches unmatched bank records of SettleAccount dated dtFrom through dtTo to open bills
        /// of customers whose registered bank account equals the payer account. Everything runs as
        /// one SQL batch over temp tables. With config.isAmount the batch itself inserts link rows
        /// and marks records matched. Otherwise the candidate rows come back, and C# spreads each
        /// payment over bills in due-date order before running a second batch. The returned text
        /// lists the matched records.
        /// </summary>
        public string AutoTransfer(int ConfigID, String SettleAccount, DateTime dtFrom, DateTime dtTo)
        {
            // Refreshes AddForegift, which decides whether the deposit-detail union, its
            // prior-amount subtraction and its inserts are added to the SQL.
            initAddForegift();

            BankTransferConfig config = BankTransferConfig.GetConfig(this.Context, ConfigID);


            if (config == null)
            {
                return string.Format("未进行银行账单对账配置");
            }

            NativeQueryCommand command = new NativeQueryCommand();

            // The account is embedded in SQL text, so single quotes are doubled. A null account
            // becomes an empty string.
            string strSettleAccount = (SettleAccount ?? "").Replace("'", "''");

            StringBuilder sb = new StringBuilder();

            StringBuilder strTempTableSql = new StringBuilder();

            // #TempOrg holds the organisations that own this settlement account together with
            // every child organisation from the hierarchy table. Only customers of those
            // organisations can be matched.
            strTempTableSql.AppendFormat(@"
select distinct OrgID into #TempOrg from (
select isNull(h.ChildID,a.ID) as OrgID from jzOrganization  a left join jzOrganization_hiberarchy h on a.ID=h.ParentID
left join jzSettleAccount c on a.ID=c.OrganizationID
where c.BankAccount='{0}'
) t 
", strSettleAccount);

            // #tempPay holds this account's unmatched records (CompareStatus 0) with Date from
            // dtFrom up to, but not including, the day after dtTo, so the whole last day is
            // covered. The payer's name is taken from CustomerName.
            strTempTableSql.AppendFormat(@"
SELECT a.ID AS ListID,a.PayBankAccount,a.CustomerName as  PayBankName,a.Amount
INTO #tempPay
 FROM dbo.jzBankTransferList  a  
 WHERE a.SettleBankAccount='{0}' AND a.Date>='{1}' And a.Date<'{2}' AND a.CompareStatus=0"
, strSettleAccount, dtFrom.ToString("yyyy-MM-dd"), dtTo.AddDays(1).ToString("yyyy-MM-dd"));

            // #tempToll holds candidate bills from three toll tables, tagged 601, 602 and 604. A
            // bill qualifies when its customer's bank account equals the payer account and it is
            // not received, not stopped, checked (CheckId above 0) and in #TempOrg. Its Amount is
            // what is still open, ActualAmount minus ReceivedAmount. With config.isName, the
            // customer's bank account name must also equal the payer name.
            strTempTableSql.AppendFormat(@"
 SELECT t.*   into #tempToll
  FROM (
 SELECT p.ListID,601 AS EntityID,a.CustomerID,a.ID AS TollID,b.BankAccount,b.BankAccountName,p.Amount AS RecAmount,P.PayBankName,a.TollItemID,c.OrganizationID,a.HouseID,a.BillNo,a.CheckID
 ,a.ActualAmount-a.ReceivedAmount AS Amount,a.ShouldTollDate,i.Number as TollItemNumber,0 as TollDetailId
  FROM jzGeneralToll a LEFT JOIN dbo.jzCustomer c ON a.CustomerID=c.ID
                                   LEFT JOIN dbo.jzCustomerBankAccount b ON c.id=b.CustomerID
                                   Left join jzTollitem i on a.TollItemID=i.ID
                                   LEFT JOIN #tempPay p ON b.BankAccount=p.PayBankAccount  {0}
                                   LEFT JOIN #TempOrg v ON c.OrganizationID=v.OrgID
                                   WHERE p.ListID>0  
							   AND a.Received=0 
							   AND a.IsStopFee=0  and v.OrgID>0  and a.CheckId>0
                                   
UNION all
 SELECT p.ListID,602 AS EntityID,a.CustomerID,a.ID AS TollID,b.BankAccount,b.BankAccountName,p.Amount AS RecAmount,P.PayBankName,a.TollItemID,c.OrganizationID,a.HouseID,a.BillNo,a.CheckID
 ,a.ActualAmount-a.ReceivedAmount AS Amount,a.ShouldTollDate,i.Number as TollItemNumber,0 as TollDetailId
  FROM jzMeterToll a LEFT JOIN dbo.jzCustomer c ON a.CustomerID=c.ID
                                   LEFT JOIN dbo.jzCustomerBankAccount b ON c.id=b.CustomerID
                                   Left join jzTollitem i on a.TollItemID=i.ID
                                   LEFT JOIN #tempPay p ON b.BankAccount=p.PayBankAccount  {0}
                                     LEFT JOIN #TempOrg v ON c.OrganizationID=v.OrgID
                                   WHERE p.ListID>0  AND a.Received=0 AND a.IsStopFee=0 AND v.OrgID>0  and a.CheckId>0
                                   
          UNION  ALL
                                   
                                   
 SELECT p.ListID,604 AS EntityID,a.CustomerID,a.ID AS TollID,b.BankAccount,b.BankAccountName,p.Amount AS RecAmount,P.PayBankName,a.TollItemID,c.OrganizationID,a.HouseID,a.BillNo,a.CheckID
 ,a.ActualAmount-a.ReceivedAmount AS Amount,a.ShouldTollDate,i.Number as TollItemNumber,0 as TollDetailId
  FROM jzTempToll a LEFT JOIN dbo.jzCustomer c ON a.CustomerID=c.ID
                                   LEFT JOIN dbo.jzCustomerBankAccount b ON c.id=b.CustomerID
                                   Left join jzTollitem i on a.TollItemID=i.ID
                                   LEFT JOIN #tempPay p ON b.BankAccount=p.PayBankAccount  {0}
                                      LEFT JOIN #TempOrg v ON c.OrganizationID=v.OrgID
                                   WHERE p.ListID>0  AND a.Received=0 AND a.IsStopFee=0  AND v.OrgID>0  and a.CheckId>0


"
, config.isName ? " AND b.BankAccountName=p.PayBankName" : ""
, config.isSingle ? " AND t.CustomerNum=1" : ""
, config.isAmount ? " and  t.Amount=a.Amount" : " and t.Amount>=a.Amount and t.Amount>0");


            // Deposit details join the union under tag 468 when AddForegift is set. Their open
            // amount is AmountShould minus Amount per detail, and only deposits with CheckId 0 and
            // not blanked out qualify. TollDetailId carries the detail ID, and ShouldTollDate is
            // empty.
            if (AddForegift)
            {
                strTempTableSql.AppendFormat(@" UNION  ALL
                                   
                                   
 SELECT p.ListID,468 AS EntityID,a.CustomerID,a.ID AS TollID,b.BankAccount,b.BankAccountName,p.Amount AS RecAmount,
 P.PayBankName,d.ForegiftItemID as TollItemID,
c.OrganizationID,a.HouseID,a.BillNo,a.CheckID
 ,d.AmountShould-d.Amount AS Amount,'' ShouldTollDate,i.Number as TollItemNumber,d.Id as TollDetailId
  FROM jzForegift a LEFT JOIN dbo.jzCustomer c ON a.CustomerID=c.ID
                                   LEFT JOIN dbo.jzCustomerBankAccount b ON c.id=b.CustomerID
                                  
                                   LEFT JOIN #tempPay p ON b.BankAccount=p.PayBankAccount  {0}
                                    inner join jzForgiftDetail d on a.Id=d.ForegiftId 
                                    Left join jzForegiftItem i on d.ForegiftItemId=i.ID
                                    LEFT JOIN #TempOrg v ON c.OrganizationID=v.OrgID
                                   WHERE p.ListID>0 AND a.BlankOut=0  AND v.OrgID>0  and a.CheckId=0

                                    ", config.isName ? " AND b.BankAccountName=p.PayBankName" : ""
                        , config.isSingle ? " AND t.CustomerNum=1" : ""
                        , config.isAmount ? " and  t.Amount=a.Amount" : " and t.Amount>=a.Amount and t.Amount>0");
            }

            // Closes the union and orders the rows by organisation, due date and item number.
            strTempTableSql.Append(" ) t order by t.OrganizationID, t.ShouldTollDate, t.TollItemNumber ");

            // Reduces each bill's open amount by what earlier bank records, still at status 0 or
            // 1, have already allocated to it through toll link rows. Example: a bill open at 300
            // with 100 linked from a matched but not yet written-off record keeps 200.
            strTempTableSql.AppendFormat(@"
            --将之前的金额也算上
  update a set a.Amount=a.Amount-L.HadRec from
#tempToll a left join 
  (
  select sum(k.RecAmount) as HadRec,t.TollID,t.EntityID from (select distinct EntityID,TollID from #tempToll) t 
  inner join jzBankTransferTollList k 
  on (t.EntityID=601 and k.GeneralTollID=t.TollID) or (t.EntityID=602 and k.MeterTollID=t.TollID) or (t.EntityID=604 and k.TempTollID=t.TollID)
  inner join jzBankTransferList b on b.Id=k.BankTransferListID and (CompareStatus=0 or CompareStatus=1)
  group by t.TollID,t.EntityID) as L on a.TollID=L.TollID and a.EntityID=L.EntityID where L.TollID>0
");

            if (AddForegift)
            {
                // The deposit equivalent subtracts amounts already linked per deposit detail
                // through foregift link rows whose bank record is still at status 0 or 1.
                strTempTableSql.AppendFormat(@"
            --将之前的金额也算上   保证金
  update #tempToll set #tempToll.Amount=#tempToll.Amount-L.HadRec from
  (
  select sum(k.Amount) as HadRec,t.TollID,t.TollDetailId from (select distinct TollID,TollDetailId from #tempToll where EntityID=468) t 
  inner join jzBankTransferForegift k 
  on k.ForegiftID=t.TollID and k.ForgiftDetailID>0 and k.ForgiftDetailID=t.TollDetailId
  inner join jzBankTransferList b on b.Id=k.BankTransferListID and (CompareStatus=0 or CompareStatus=1)
  group by t.TollID,t.TollDetailId) as L where #tempToll.TollID=L.TollID and #tempToll.TollDetailId=L.TollDetailId and #tempToll.TollDetailId>0
");
            }

            // Drops rows with nothing left to collect. #tempList then keeps the bank records whose
            // candidates, grouped by record and account, pass the configured tests. isSingle
            // requires exactly one distinct customer. isAmount requires the open total to equal
            // the payment. Without isAmount, the open total must be at least the payment and
            // positive. Example: a payment of 300 against bills of 100 and 200 passes either way,
            // while one of 250 passes only without isAmount.
            strTempTableSql.AppendFormat(@"
--金额为0的毫无意义
  delete #tempToll where #tempToll.Amount<=0        
  

  SELECT t.ListID INTO #tempList FROM (
  SELECT ListID,BankAccount,SUM(Amount) AS Amount,COUNT(DISTINCT CustomerID) AS CustomerNum FROM #tempToll 
  GROUP BY ListID,BankAccount
  ) t LEFT JOIN #tempPay a ON t.ListID=a.ListID AND t.BankAccount=a.PayBankAccount
  WHERE 1=1  {1} {2}



", config.isName ? " AND b.BankAccountName=p.PayBankName" : ""
, config.isSingle ? " AND t.CustomerNum=1" : ""
, config.isAmount ? " and  t.Amount=a.Amount" : " and t.Amount>=a.Amount and t.Amount>0");

            // Exact-amount mode: every candidate of a matched record is linked in full, with
            // Amount and RecAmount both equal to its open amount. No C# allocation is needed.
            if (config.isAmount)
            {
                strTempTableSql.Append(@"
              
  INSERT INTO dbo.jzBankTransferTollList
          ( BankTransferListID ,
            CustomerID ,
            GeneralTollID ,
            MeterTollID ,
            TempTollID ,
            Amount ,
            RecAmount ,
            [Description] ,
            CashJnlID,
            TollItemID,
            OrganizationID,
            HouseID
            
          )
  SELECT a.ListID,CustomerID
  ,(CASE when  EntityID= 601  THEN tollID ELSE 0 END ) AS GeneralTollID
  ,(CASE WHEN  EntityID= 602  THEN tollID ELSE 0 END ) AS MeterTollID
  ,(CASE WHEN  EntityID= 604  THEN tollID ELSE 0 END ) AS TempTollID
  ,Amount,Amount,'',0,a.TollItemID,a.OrganizationID,a.HouseID
   FROM #tempToll a LEFT JOIN #tempList b ON a.ListID=b.ListID
   WHERE b.ListID>0 and EntityId<>468");

                // Deposit candidates (tag 468) go to foregift link rows with today's date and
                // their detail ID, instead of toll link rows.
                if (AddForegift)
                {
                    strTempTableSql.AppendFormat(@"  INSERT INTO [dbo].[jzBankTransferForegift]
           ([BankTransferListID]
           ,[CustomerID]
           ,[HouseID]
           ,[ForegiftItemID]
           ,[Amount]
           ,[Date]
           ,[ForegiftID]
           ,[ForgiftDetailID]
           )
    SELECT a.ListID,CustomerID,a.HouseID,a.TollItemID,
   Amount,CONVERT(varchar(10), GETDATE(), 120),a.TollID,a.TollDetailId
   FROM #tempToll a LEFT JOIN #tempList b ON a.ListID=b.ListID
   WHERE b.ListID>0 and EntityId=468 ");
                }

                // Marks the matched records as status 1 under this configuration ID. It selects
                // them for the message and drops the four temp tables in the same batch, so
                // nothing lingers on the connection.
                strTempTableSql.AppendFormat(@"UPDATE a   SET CompareStatus=1,BankTransferConfigID={0}  FROM  jzBankTransferList a LEFT JOIN #tempList b ON a.id=b.ListID
  WHERE b.ListID>0


select a.PayBankAccount,a.PayBankName,a.Amount  FROM  jzBankTransferList a LEFT JOIN #tempList b ON a.id=b.ListID
  WHERE b.ListID>0

 DROP TABLE #tempList
 Drop Table #tempToll
 DROP TABLE #TempOrg
 DROP TABLE #tempPay
", config.ID);


                command.CommandText = strTempTableSql.ToString();

                // The whole batch runs in one call, so any SQL error propagates out of
                // AutoTransfer without a message.
                DataTable dt = this.Context.GetDataTableFromDataStore(command);

                if (dt != null && dt.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("自动对账成功{0}条:", dt.Rows.Count));
                    foreach (DataRow row in dt.Rows)
                    {
                        sb.AppendLine(string.Format("账号：{0} 户名：{1} 金额{2} 对账成功", row["PayBankAccount"], row["PayBankName"], Convert.ToDecimal(row["Amount"]).ToString("f2")));
                    }
                }
                else
                {
                    sb.AppendLine(string.Format("没有自动对账成功记录"));
                }

                return sb.ToString();
            }

            // Allocation mode: the same temp tables are built, but only the candidate rows of
            // matched records are returned, for C# to decide how much each bill receives.
            strTempTableSql.AppendFormat(@"

select a.* from #tempToll a left join #tempList b on a.ListID=b.ListID
where b.ListID>0

 DROP TABLE #tempList
 Drop Table #tempToll
 DROP TABLE #TempOrg
 DROP TABLE #tempPay
");


            command.CommandText = strTempTableSql.ToString();
            DataTable dtTemp = this.Context.GetDataTableFromDataStore(command);

            if (dtTemp != null && dtTemp.Rows.Count > 0)
            {
                // One group per bank record. Each group's rows are allocated against that record's
                // payment.
                var result = from r in dtTemp.AsEnumerable()
                             group r by r["ListID"] into groups
                             select groups;

                StringBuilder sbSqlTollInsert = new StringBuilder();
                StringBuilder sbCompleteSql = new StringBuilder();
                StringBuilder sbForegiftInsert = new StringBuilder();

                // This count is written before the generated SQL runs, so a later execution
                // failure appears after it in the same message.
                sb.AppendLine(string.Format("自动对账成功{0}条:", result.ToList().Count));

                // Amount already given to each bill by earlier groups in this run, keyed by tag,
                // bill ID and detail ID. It keeps two payments from covering the same open amount
                // twice.
                Dictionary<string, decimal> dicHad = new Dictionary<string, decimal>();

                foreach (var group in result)
                {

                    int listID = 0;
                    decimal Amount = 0;

                    // Each group gets its own INSERT...SELECT header. The header is cleared again
                    // below when no toll rows follow it, so no incomplete statement reaches the
                    // batch.
                    sbSqlTollInsert.AppendFormat(@" INSERT INTO dbo.jzBankTransferTollList
          ( BankTransferListID ,
            CustomerID ,
            GeneralTollID ,
            MeterTollID ,
            TempTollID ,
            Amount ,
            RecAmount ,
            [Description] ,
            CashJnlID,
            TollItemID,
            OrganizationID,
            HouseID
          )");
                    sbSqlTollInsert.AppendFormat(@"
select t.* from (
");


                    if (AddForegift)
                    {
                        sbForegiftInsert.AppendFormat(@" INSERT INTO dbo.jzBankTransferForegift
          ( BankTransferListID ,
            CustomerID ,
            HouseID ,
            ForegiftItemID ,
            Amount ,
            Date ,
            ForegiftID,
            ForgiftDetailID
          )");
                        sbForegiftInsert.AppendFormat(@"
select t.* from (
");
                    }

                    int intTollNum = 0;
                    int ForegiftNum = 0;
                    // Bills are paid oldest due date first.
                    foreach (DataRow row in group.OrderBy(t => t["ShouldTollDate"]))
                    {
                        // The first row supplies the record ID and the payment, taken from
                        // RecAmount, which is the bank record's amount.
                        if (listID == 0)
                        {
                            listID = Convert.ToInt32(row["ListID"]);
                            Amount = Convert.ToDecimal(row["RecAmount"]);
                        }

                        // Once the payment is used up, the remaining bills of this group receive
                        // nothing.
                        if (Amount <= 0)
                        {
                            break;
                        }

                        int entityID = Convert.ToInt32(row["EntityID"]);
                        int TollID = Convert.ToInt32(row["TollID"]);
                        decimal OldTollAmount = Convert.ToDecimal(row["Amount"]);
                        decimal HadTakeAmount = 0;
                        // Key example: general toll 57 without a detail gives "601_57_0".
                        string tollIDKey = string.Format("{0}_{1}_{2}", entityID, TollID, row["TollDetailId"]);
                        if (dicHad.ContainsKey(tollIDKey))
                        {
                            // A bill already fully covered by earlier groups is skipped without
                            // reducing the payment.
                            HadTakeAmount = dicHad[tollIDKey];
                            if (HadTakeAmount >= OldTollAmount)
                                continue;
                        }
                        else
                        {
                            dicHad.Add(tollIDKey, 0);
                        }


                        // Example: a payment of 250 against bills open at 100 and 200 gives the
                        // first 100, leaving 150. The second then gets RecAmount 150 against
                        // Amount 200, and the payment is exhausted.
                        decimal NowTollItemAmount = OldTollAmount - HadTakeAmount;
                        decimal RecAmount = Amount > NowTollItemAmount ? NowTollItemAmount : Amount;

                        if (Amount > NowTollItemAmount)
                        {
                            Amount = Amount - NowTollItemAmount;
                        }
                        else
                        {
                            Amount = 0;
                        }


                        // Records the share taken, so a later record reaching the same bill starts
                        // from the remainder.
                        dicHad[tollIDKey] = HadTakeAmount + RecAmount;

                        // Non-deposit rows go to the toll-link insert, with the bill ID placed in
                        // the column for its tag. Deposit rows are inserted only when AddForegift
                        // is set.
                        if (entityID != (int)EntityID._Foregift)
                        {
                            if (intTollNum > 0)
                            {
                                sbSqlTollInsert.AppendLine(@" union all ");
                            }


                            intTollNum++;

                            // Values are formatted straight into the SQL text. Amount keeps the
                            // bill's open amount and RecAmount the allocated share.
                            sbSqlTollInsert.AppendFormat(@"

select {0} as ListID,{1} as CustomerID,{2} as GeneralTollID,{3} as MeterTollID,{4} as tempTollID,{5} as Amount,{6} as RecAmount,
' ' as Description,0 as CashJnlID,{7} as TollItemID,{8} as OrganizationID,{9} as HouseID
",
                     listID, row["CustomerID"],
                     entityID == 601 ? TollID : 0,
                     entityID == 602 ? TollID : 0,
                     entityID == 604 ? TollID : 0,
                     OldTollAmount,
                     RecAmount,
                     row["TollItemID"],
                     row["OrganizationID"],
                     row["HouseID"]);



                        }
                        else if (AddForegift)
                        {
                            if (ForegiftNum > 0)
                            {
                                sbForegiftInsert.AppendLine(@" union all ");
                            }


                            ForegiftNum++;

                            // Deposit links carry today's date and both the deposit ID and detail
                            // ID that CreateForegiftJnl later writes off.
                            sbForegiftInsert.AppendFormat(@"

select {0} as BankTransferListID,{1} as CustomerID,{2} as HouseID,{3} as ForegiftItemID,{4} as Amount,'{5}' as Date,{6} as ForegiftID,
{7} as ForgiftDetailID
",
                     listID, row["CustomerID"],
                     row["HouseID"],
                     row["TollItemID"],
                     RecAmount,
                     DateTime.Now.ToString("yyyy-MM-dd"),
                     row["TollId"],
                     row["TollDetailId"]);
                        }

                    }

                    // Without toll rows the header alone would be invalid SQL, so it is cleared.
                    // Otherwise the derived table is closed.
                    if (intTollNum == 0)
                    {
                        sbSqlTollInsert.Clear();
                    }
                    else
                    {
                        sbSqlTollInsert.AppendFormat(@") t");
                    }

                    if (ForegiftNum == 0)
                    {
                        sbForegiftInsert.Clear();
                    }
                    else
                    {
                        sbForegiftInsert.AppendFormat(@") t");
                    }

                    sbCompleteSql.Append(sbSqlTollInsert.ToString());
                    sbCompleteSql.Append(sbForegiftInsert.ToString());

                    sbSqlTollInsert.Clear();
                    sbForegiftInsert.Clear();

                    // Every group, whatever was allocated, ends with an update that marks its
                    // record matched under this configuration.
                    sbCompleteSql.AppendFormat(@"
update jzBankTransferList  SET CompareStatus=1,BankTransferConfigID={1} where ID={0}", listID, config.ID);
                 
                }

                try
                {
                    NativeQueryCommand Sqlcommand = new NativeQueryCommand();

                    Sqlcommand.CommandText = sbCompleteSql.ToString();

                    // Runs on a separate connection from the context's connection string, as one
                    // batch. A failure appends an error message instead of throwing.
                    new SqlNativeQuery().ExecuteNonQuery(this.Context.ConnectionString, Sqlcommand);

                }
                catch (Exception e)
                {
                    sb.Append(string.Format("自动对账失败：{0}", e.Message));
                }
            }
            else
            {
                sb.AppendLine(string.Format("没有自动对账成功记录"));
            }

            return sb.ToString();
        }


        #endregion

        /// <summary>
        /// Links bank record ListID to the bills chosen by hand and marks it matched. Each
        /// Hashtable row supplies EntityID, CustomerID, BillID, TollAmount, Amount, TollItemID,
        /// OrganizationID and HouseID, plus TollDetailID for deposits. Returns an empty string on
        /// success, otherwise a message.
        /// </summary>
        public string ManualTransfer(int ListID, List<Hashtable> lt)
        {
            string strMessage = "";
            initAddForegift();
            EntityObjectFactory eoListItemFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferTollList);
            EntityObjectFactory eoListItemByForegiftFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferForegift);

            EntityObject eoList = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList).FindObject(ListID);
            if (Convert.ToInt32(eoList.GetProperty("CompareStatus")) == 0) //未对账状态下才能手工对账
            {
                foreach (Hashtable row in lt)
                {
                    int TollEntityID = Convert.ToInt32(row["EntityID"]);

                    // Rows tagged 601, 602 or 604 become toll link rows. BillID goes into exactly
                    // one of GeneralTollID, MeterTollID or TempTollID, chosen by comparing the tag
                    // with EntityID._GeneralToll, _MeterToll and _TempToll, and the others get 0.
                    // TollAmount is stored as Amount and the paid Amount as RecAmount, the pair
                    // CreateJnlCheck and CancelToll read later.
                    if (TollEntityID == 601 || TollEntityID == 602 || TollEntityID == 604)
                    {
                        EntityObject eoListItem = eoListItemFactory.CreateObject();
                        eoListItem.SetProperty("BankTransferListID", ListID);
                        eoListItem.SetProperty("CustomerID", Convert.ToInt32(row["CustomerID"]));
                        eoListItem.SetProperty("GeneralTollID", TollEntityID == (int)EntityID._GeneralToll ? Convert.ToInt32(row["BillID"]) : 0);
                        eoListItem.SetProperty("MeterTollID", TollEntityID == (int)EntityID._MeterToll ? Convert.ToInt32(row["BillID"]) : 0);
                        eoListItem.SetProperty("TempTollID", TollEntityID == (int)EntityID._TempToll ? Convert.ToInt32(row["BillID"]) : 0);
                        eoListItem.SetProperty("Amount", Convert.ToDecimal(BaseFunc.isNull(row["TollAmount"], 0)));
                        eoListItem.SetProperty("RecAmount", Convert.ToDecimal(BaseFunc.isNull(row["Amount"], 0)));
                        eoListItem.SetProperty("TollItemID", Convert.ToInt32(row["TollItemID"]));
                        eoListItem.SetProperty("OrganizationID", Convert.ToInt32(row["OrganizationID"]));
                        eoListItem.SetProperty("HouseID", Convert.ToInt32(row["HouseID"]));
                    }
                    else if (AddForegift && TollEntityID == (int)EntityID._Foregift && row["TollDetailID"]!=null && Convert.ToInt32(row["TollDetailID"])>0)
                    {
                        EntityObject eoListItem = eoListItemByForegiftFactory.CreateObject();
                        eoListItem.SetProperty("BankTransferListID", ListID);
                        eoListItem.SetProperty("CustomerID", Convert.ToInt32(row["CustomerID"]));
                        eoListItem.SetProperty("HouseID", Convert.ToInt32(row["HouseID"]));
                        eoListItem.SetProperty("ForegiftItemID", Convert.ToInt32(row["TollItemID"]));
                        eoListItem.SetProperty("Amount", Convert.ToDecimal(BaseFunc.isNull(row["Amount"], 0)));
                        eoListItem.SetProperty("Date", DateTime.Now.ToString("yyyy-MM-dd"));
                        eoListItem.SetProperty("ForegiftID", Convert.ToInt32(row["BillID"]));
                        eoListItem.SetProperty("ForgiftDetailID", Convert.ToInt32(row["TollDetailID"]));
                    }

                    else if (TollEntityID == 2270135)
                    {
                        EntityObject eoPreJnl = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferTakerList).CreateObject();
                        eoPreJnl.SetProperty("BankTransferListID", ListID);
                        eoPreJnl.SetProperty("BillID", Convert.ToInt32(row["BillID"]));
                        eoPreJnl.SetProperty("TollAmount", Convert.ToDecimal(BaseFunc.isNull(row["TollAmount"], 0)));
                        eoPreJnl.SetProperty("Amount", Convert.ToDecimal(BaseFunc.isNull(row["Amount"], 0)));
                    }
                }
                // Stores configuration ID 0 where AutoTransfer stores config.ID. Status 1 makes
                // the record eligible for TransferToJnl.
                eoList.SetProperty("BankTransferConfigID", 0);
                eoList.SetProperty("CompareStatus", 1);
                // On failure all pending context changes are rejected, not just this record's, and
                // a generic failure text is returned.
                try
                {
                    this.Context.SaveChanges();
                }
                catch
                {
                    this.Context.RejectChanges();
                    strMessage = "手工对账失败";
                }
            }
            else
            {
                strMessage = "此数据已经对账，不允许重复对账";
            }
            return strMessage;
        }

        #region 销账
        /// <summary>
        /// Reads system profile 783 as the data-source mode that selects TransferToJnl's branch.
        /// Any read or conversion failure is logged and gives 0.
        /// </summary>
        private int LoadDataSource()
        {
            try
            {
                return Convert.ToInt32(SystemProfile.GetSystemProfileValueByID(Context, 783));
            }
            catch
            {
                BaseFunc.WriteLog("获取系统参数-共享平台类型 出错 " + DateTime.Now);
                return 0;
            }
        }

        /// <summary>
        /// Writes off the bank records whose IDs are in arrList. Each record must be at status 1
        /// and have at least one link row. Depending on the data-source mode it sets SettleTypeID,
        /// then creates cash receipts, pre-receipts, deposits and receivable receipts from the
        /// links. Everything is saved once at the end, and a save failure rejects all changes.
        /// </summary>
        public string TransferToJnl(ArrayList arrList)
        {
            bool bSave = true;
            int DataSource = 0;
            DataSource = LoadDataSource();



            BankTransferConfig config = BankTransferConfig.GetConfig(this.Context, 0);
            EntityObjectFactory eolist = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList);

            // The extra-field factory is optional and stays null when that entity is not defined.
            EntityObjectFactory eoAddForegiftFac = new DataEntityFactory(this.Context).FindObject(EntityID._BankTransferField) == null ? null : EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferField);

            eolist.BatchFetchMode = BatchFetchMode.ChildViewParent;
            InValuesQualifier qualifier = new InValuesQualifier("ID", arrList);
            EntityObjectList eoList = eolist.Find(qualifier);
            StringBuilder sb = new StringBuilder();
            // Maps each taker link row to the receivable receipt created for it. Filled by
            // CreateReceive and resolved after the first save.
            Dictionary<EntityObject, EntityObject> dicTollRec = new Dictionary<EntityObject, EntityObject>();
            foreach (EntityObject eo in eoList)
            {
                // Both flags are reset per record, so one record's failed check does not block the
                // next.
                bSave = true;
                foregiftWriteOffFailed = false;

                // Status 0 records have no matching yet, so they are skipped with a message.
                if (Convert.ToInt32(eo.GetProperty("CompareStatus")) == 0)
                {
                    sb.AppendFormat("账单记录{0},付款方{1},金额{2} 未完成对账，不能销账", eo.GetProperty("TransNo"), eo.GetProperty("CustomerName"), Convert.ToDecimal(eo.GetProperty("Amount")).ToString("f2"));
                    continue;
                }

                // Status 2 records are reported as already written off and skipped.
                if (Convert.ToInt32(eo.GetProperty("CompareStatus")) == 2)
                {
                    sb.AppendFormat("账单记录{0},付款方{1},金额{2} 已完成销账，不能重复销账", eo.GetProperty("TransNo"), eo.GetProperty("CustomerName"), Convert.ToDecimal(eo.GetProperty("Amount")).ToString("f2"));
                    continue;
                }

                // A record with no link rows of any of the four kinds is not written off, and its
                // status stays unchanged.
                if (!TransferBeforeCheck(eo))
                {
                    sb.AppendLine(string.Format("账单记录{0},付款方{1},金额{2}： 未在数据库查找到对账数据，请重新销账", eo.GetProperty("TransNo"), eo.GetProperty("CustomerName"), eo.GetProperty("Amount")));
                }
                else
                {

                    // The four branches differ only in the settle-type rule applied before the
                    // same four document builders run.
                    switch (DataSource)
                    {
                        case (int)BankTransferDataSource.冻结:
                            sb.Append(CreateJnl(eo, ref bSave));
                            sb.Append(CreatePreJnl(eo));
                            sb.Append(CreateForegift(eo));
                            sb.Append(CreateReceive(eo, ref dicTollRec));
                            break;

                        case (int)BankTransferDataSource.未结算:
                            // The unsettled mode needs both the unsettled and the settled settle
                            // types configured. Otherwise the method returns at once without
                            // saving.
                            if (config.NotSettleTypeID.Trim() == "" || config.NotSettleTypeID.Trim() == "0" || config.AlrSettleTypeID.Trim() == "" || config.AlrSettleTypeID.Trim() == "0")
                            {
                                return "未配置结算方式";
                            }



                            // The settled type applies only when the record's extra-field row
                            // exists and has AutoCheck true. In every other case the unsettled
                            // type is used.
                            if (eoAddForegiftFac != null)
                            {
                                EntityObject settleEO = eoAddForegiftFac.FindFirst("BankTransferListID={0}", eo.PrimaryKeyValue.ToString());
                                if (settleEO != null)
                                {
                                    if (Convert.ToBoolean(settleEO.GetProperty("AutoCheck")))
                                    {
                                        eo.SetProperty("SettleTypeID", config.AlrSettleTypeID);
                                    }
                                    else
                                    {
                                        eo.SetProperty("SettleTypeID", config.NotSettleTypeID);
                                    }
                                }
                                else
                                {
                                    eo.SetProperty("SettleTypeID", config.NotSettleTypeID);
                                }
                            }
                            else
                            {
                                eo.SetProperty("SettleTypeID", config.NotSettleTypeID);
                            }

                            sb.Append(CreateJnl(eo, ref bSave));
                            sb.Append(CreatePreJnl(eo));
                            sb.Append(CreateForegift(eo));
                            sb.Append(CreateReceive(eo, ref dicTollRec));
                            break;
                        // The unified mode needs only the unsettled type and always applies it.
                        case (int)BankTransferDataSource.统一销账:
                            if (config.NotSettleTypeID.Trim() == "" || config.NotSettleTypeID.Trim() == "0")
                            {
                                return "未配置结算方式";
                            }
                            eo.SetProperty("SettleTypeID", config.NotSettleTypeID);
                            sb.Append(CreateJnl(eo, ref bSave));
                            sb.Append(CreatePreJnl(eo));
                            sb.Append(CreateForegift(eo));
                            sb.Append(CreateReceive(eo, ref dicTollRec));
                            break;
                        default:
                            sb.Append(CreateJnl(eo, ref bSave));
                            sb.Append(CreatePreJnl(eo));
                            sb.Append(CreateForegift(eo));
                            sb.Append(CreateReceive(eo, ref dicTollRec));
                            break;
                    }

                    // Only when the amount check in CreateJnl passed and no deposit write-off was
                    // refused does the record move to the written-off status.
                    if (bSave && !foregiftWriteOffFailed)
                    {
                        eo.SetProperty("CompareStatus", (int)BankTransferStatus.销账完成);
                    }
                }
            }

            try
            {
                // The first save stores the new receipts, so the receipt keys are the stored
                // values when they are copied into RecBillID below.
                this.Context.SaveChanges();

                if (dicTollRec.Count > 0)
                {
                    // Each taker link row gets the ID of the receivable receipt built from it,
                    // which CallBackTransfer and CancelRedFlush later use to find and delete the
                    // receipt.
                    foreach (var key in dicTollRec)
                    {
                        EntityObject eoJnlItem = key.Key;
                        EntityObject eoRecBill = key.Value;
                        eoJnlItem.SetProperty("RecBillID", eoRecBill.PrimaryKeyValue);
                    }
                    this.Context.SaveChanges();
                }
            }
            catch (Exception e)
            {

                // Any save failure discards every pending change from this call, including
                // documents for records that succeeded, and only the error text is returned.
                this.Context.RejectChanges();
                BaseFunc.WriteLog("流水销账", string.Format("销账失败:{0}", e.Message));
                return string.Format("销账失败:" + e.Message);
            }


            return sb.ToString();
        }


        /// <summary>
        /// True when the record has at least one child of any of the four link kinds. A record
        /// marked matched but without links fails.
        /// </summary>
        private bool TransferBeforeCheck(EntityObject eo)
        {
            if (eo.GetChildEntityObjects(EntityID._BankTransferTollList).Count != 0
                || eo.GetChildEntityObjects(EntityID._BankTransferPreJnl).Count != 0
                || eo.GetChildEntityObjects(EntityID._BankTransferForegift).Count != 0
                || eo.GetChildEntityObjects(EntityID._BankTransferTakerList).Count != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the record's taker link rows into receivable receipts. The linked receivable rows
        /// are loaded by BillID and grouped by RelatedOrgID and OrganizationID, and one receipt is
        /// built per group. The link rows are gathered in a parallel list under the same key, so
        /// each receipt sees its own links.
        /// </summary>
        protected string CreateReceive(EntityObject eoList, ref Dictionary<EntityObject, EntityObject> dicTollRec)
        {
            StringBuilder sb = new StringBuilder();

            EntityObjectList eoTakeList = eoList.GetChildEntityObjects(EntityID._BankTransferTakerList);

            if (eoTakeList.Count > 0)
            {
                EntityObjectFactory eofToll = EntityObjectFactory.GetInstance(this.Context, EntityID._ARList);
                ArrayList arrList = new ArrayList();

                foreach (EntityObject eoTaker in eoTakeList)
                {
                    arrList.Add(eoTaker.GetProperty("BillID"));
                }

                InValuesQualifier qualifier = new InValuesQualifier("ID", arrList);

                EntityObjectList eoTollList = eofToll.Find(qualifier);

                Dictionary<string, EntityObjectList> dicTolls = new Dictionary<string, EntityObjectList>();
                Dictionary<string, EntityObjectList> dicTollItems = new Dictionary<string, EntityObjectList>();
                foreach (EntityObject eoToll in eoTollList)
                {
                    // Example key: related organisation 3 and organisation 8 give "3_8". Bills
                    // with both values equal share one receipt.
                    string key = string.Format("{0}_{1}", eoToll.GetProperty("RelatedOrgID"), eoToll.GetProperty("OrganizationID"));

                    if (dicTolls.ContainsKey(key))
                    {
                        dicTolls[key].Add(eoToll);
                        // The link row found first for this BillID is kept beside the bill, which
                        // the receipt builder needs for the amount.
                        dicTollItems[key].Add(eoTakeList.FindFirst("BillID={0}", eoToll.PrimaryKeyValue));
                    }
                    else
                    {
                        EntityObjectList lstToll = new EntityObjectList();

                        lstToll.Add(eoToll);

                        dicTolls.Add(key, lstToll);

                        EntityObjectList lstTollItem = new EntityObjectList();

                        lstTollItem.Add(eoTakeList.FindFirst("BillID={0}", eoToll.PrimaryKeyValue));

                        dicTollItems.Add(key, lstTollItem);
                    }
                }

                foreach (KeyValuePair<string, EntityObjectList> toll in dicTolls)
                {
                    // The overload builds the receipt and registers its link rows in dicTollRec.
                    sb.AppendLine(CreateReceive(eoList, toll, dicTollItems[toll.Key], ref dicTollRec));
                }
            }


            return sb.ToString();

        }

        /// <summary>
        /// Undoes the matching of records whose status is 丰盈销账反红. It deletes their link rows and
        /// the pre-receipts, deposits and receivable receipts built from them, then sets each
        /// record back to 未对账. A generated document that is checked, transferred or invoiced stops
        /// the whole call with a message before anything is saved.
        /// </summary>
        public string CancelRedFlush(ArrayList arrList)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbResult = new StringBuilder();

            EntityObjectFactory eoFactoryList = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList);
            eoFactoryList.BatchFetchMode = BatchFetchMode.ChildViewParent;

            InValuesQualifier qualifier = new InValuesQualifier("ID", arrList);

            EntityObjectList eoList = eoFactoryList.Find(qualifier);

            foreach (EntityObject eo in eoList)
            {
                // Records in any other status are left untouched.
                if (Convert.ToInt32(eo.GetProperty("CompareStatus")) != (int)BankTransferStatus.丰盈销账反红)
                {
                    continue;
                }
                #region 删除款单项
                // Toll link rows are deleted without touching any cash receipt.
                EntityObjectList eoItems = eo.GetChildEntityObjects(EntityID._BankTransferTollList);
                foreach (EntityObject eoItem in eoItems)
                {
                    eoItem.Delete();
                }
                #endregion

                #region 预收单

                ArrayList arrPreJnls = new ArrayList();
                EntityObjectList eoPreJnlList = eo.GetChildEntityObjects(EntityID._BankTransferPreJnl);
                foreach (EntityObject eoPreJnl in eoPreJnlList)
                {
                    // Collects distinct PreJnlIDs whose pre-receipt still exists, so each document
                    // is checked and deleted once.
                    if (eoPreJnl.GetRelatedObject("PreJnlID") != null && !arrPreJnls.Contains(eoPreJnl.GetProperty("PreJnlID")))
                    {
                        arrPreJnls.Add(eoPreJnl.GetProperty("PreJnlID"));
                    }
                }

                if (arrPreJnls.Count > 0)
                {
                    EntityObjectFactory eoPreJnlFac = EntityObjectFactory.GetInstance(this.Context, EntityID._PreJnl);
                    eoPreJnlFac.BatchFetchMode = BatchFetchMode.ChildViewParent;
                    InValuesQualifier preJnlQualifier = new InValuesQualifier("ID", arrPreJnls);
                    EntityObjectList eoDbPreJnlList = eoPreJnlFac.Find(preJnlQualifier);


                    EntityObjectFactory eoSubTollJnlFac = EntityObjectFactory.GetInstance(this.Context, EntityID._SubTollJnl);
          
                    foreach (EntityObject eoDbPreJnl in eoDbPreJnlList)
                    {
                        // The checked-or-transferred test applies only when no sub journal refers
                        // to this pre-receipt through SourcePreJnlID.
                        if (eoSubTollJnlFac.FindFirst("SourcePreJnlID={0}", eoDbPreJnl.PrimaryKeyValue.ToString()) == null)
                        {
                            if (Convert.ToInt32(eoDbPreJnl.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbPreJnl.GetProperty("isTrans")))
                            {
                                return string.Format("对账产生的预收单{0}已审核或传送,不能撤回销账", eoDbPreJnl.ToString());
                            }
                        }
                        // An invoiced pre-receipt always blocks the rollback.
                        if (eoDbPreJnl.GetProperty("InvoiceNumber").ToString() != "")
                        {
                            return string.Format("对账产生的预收单{0}已开票,不能撤回销账", eoDbPreJnl.ToString());
                        }
                        sb.AppendLine(string.Format("对账产生的预收单{0}删除成功", eoDbPreJnl.ToString()));
                        eoDbPreJnl.Delete();
                    }

                    // Link rows are unlinked and deleted only after every pre-receipt passed the
                    // checks.
                    foreach (EntityObject eoPreJnl in eoPreJnlList)
                    {
                        eoPreJnl.SetProperty("PreJnlID", 0);
                        eoPreJnl.Delete();
                    }
                }
                #endregion

                #region 如果有保证金单，则也要删除
                ArrayList arrForegift = new ArrayList();
                EntityObjectList eoForegiftList = eo.GetChildEntityObjects(EntityID._BankTransferForegift);
                // Deposit documents are collected the same way as pre-receipts and deleted whole.
                foreach (EntityObject eoForegift in eoForegiftList)
                {
                    if (eoForegift.GetRelatedObject("ForegiftID") != null && !arrForegift.Contains(eoForegift.GetProperty("ForegiftID")))
                    {
                        arrForegift.Add(eoForegift.GetProperty("ForegiftID"));
                    }
                }

                if (arrForegift.Count > 0)
                {
                    EntityObjectFactory eoForegiftFac = EntityObjectFactory.GetInstance(this.Context, EntityID._Foregift);
                    InValuesQualifier foregiftQualifier = new InValuesQualifier("ID", arrForegift);
                    EntityObjectList eoDbForegiftList = eoForegiftFac.Find(foregiftQualifier);
                    foreach (EntityObject eoDbForegift in eoDbForegiftList)
                    {
                        if (Convert.ToInt32(eoDbForegift.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbForegift.GetProperty("isTrans")))
                        {
                            return string.Format("对账产生的保证金单{0}已审核或传送,不能撤回销账", eoDbForegift.ToString());
                        }

                        sb.AppendFormat(String.Format("对账产生的保证金单{0}删除成功。", eoDbForegift.ToString()));
                        eoDbForegift.Delete();
                    }

                    foreach (EntityObject eoForegift in eoForegiftList)
                    {
                        eoForegift.SetProperty("ForegiftID", 0);
                        eoForegift.Delete();
                    }
                }
                #endregion


                #region 收款单
                ArrayList arrRecBills = new ArrayList();

                EntityObjectList arList = eo.GetChildEntityObjects(EntityID._BankTransferTakerList);

                foreach (EntityObject eoTake in arList)
                {
                    // Only positive RecBillIDs point to a receipt that TransferToJnl created.
                    if (Convert.ToInt32(eoTake.GetProperty("RecBillID")) > 0 && !arrRecBills.Contains(eoTake.GetProperty("RecBillID")))
                    {
                        arrRecBills.Add(eoTake.GetProperty("RecBillID"));
                    }
                }


                if (arrRecBills.Count > 0)
                {
                    EntityObjectFactory reBill = EntityObjectFactory.GetInstance(this.Context, EntityID._ARRec);
                    reBill.BatchFetchMode = BatchFetchMode.ChildViewParent;
                    InValuesQualifier receBillQualifier = new InValuesQualifier("ID", arrRecBills);
                    EntityObjectList eoDbRecBillList = reBill.Find(receBillQualifier);
                    foreach (EntityObject eoDbRecBill in eoDbRecBillList)
                    {
                        if (Convert.ToInt32(eoDbRecBill.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbRecBill.GetProperty("isTrans")))
                        {
                            return string.Format("对账产生的收款单{0}已审核或传送,不能撤回销账", eoDbRecBill.ToString());
                        }
                        // Gives the amounts back to the receivable rows before the receipt is
                        // deleted, reversing what CreateReceive applied.
                        CallBackReceive(eoDbRecBill);

                        sb.AppendFormat(String.Format("对账产生的收款单{0}删除成功。", eoDbRecBill.ToString()));
                        eoDbRecBill.Delete();
                    }

                    // The link rows are removed only when at least one receipt was found for this
                    // record.
                    foreach (EntityObject eoRecBill in arList)
                    {
                        eoRecBill.SetProperty("RecBillID", 0);
                        eoRecBill.Delete();
                    }
                }
                #endregion
                // The record returns to the unmatched state, so it can be matched again.
                eo.SetProperty("CompareStatus", (int)BankTransferStatus.未对账);
                    sbResult.AppendLine(string.Format("账单记录{0},付款方{1},金额{2} 撤回成功:", eo.GetProperty("TransNo"), eo.GetProperty("CustomerName"), Convert.ToDecimal(eo.GetProperty("Amount")).ToString("f2")));
                    sbResult.AppendFormat(sb.ToString());
            }

           
            try
            {
                this.Context.SaveChanges();
            }
            catch (Exception e)
            {
                this.Context.RejectChanges();
                return string.Format("撤回对账失败：" + e.Message);
            }


            return sbResult.ToString();
        }

        /// <summary>
        /// Reverses matching or write-off per record. Status 1 records lose their link rows. Status
        /// 2 records also lose the documents generated from them, through CallBackTransfer. Status
        /// 0 records are reported and skipped. Changes are saved once at the end.
        /// </summary>
        public string CancelTransfer(ArrayList arrList)
        {
            int DataSource = 0;

            DataSource = LoadDataSource();
            BankTransferConfig config = BankTransferConfig.GetConfig(this.Context, 0);
            EntityObjectFactory eolist = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferList);

            eolist.BatchFetchMode = BatchFetchMode.ChildViewParent;
            InValuesQualifier qualifier = new InValuesQualifier("ID", arrList);
            EntityObjectList eoList = eolist.Find(qualifier);
            StringBuilder sbResult = new StringBuilder();
            Dictionary<EntityObject, EntityObject> dicTollRec = new Dictionary<EntityObject, EntityObject>();
            string strMessage = "";
            foreach (EntityObject eo in eoList)
            {
                if (Convert.ToInt32(eo.GetProperty("CompareStatus")) == 0)
                {
                    sbResult.AppendFormat("账单记录{0},付款方{1},金额{2} 未完成对账，不能撤回对账", eo.GetProperty("TransNo"), eo.GetProperty("CustomerName"), Convert.ToDecimal(eo.GetProperty("Amount")).ToString("f2"));
                    continue;
                }

                // A refused rollback rejects all pending changes, including those of earlier
                // records in this call, and returns only the reason.
                if (Convert.ToInt32(eo.GetProperty("CompareStatus")) == 2)
                {
                    if(!CallBackTransfer(eo,ref strMessage))
                    {
                        this.Context.RejectChanges();
                        return strMessage;
                    }
                    sbResult.AppendFormat("账单记录{0},付款方{1},金额{2} 撤回成功:", eo.GetProperty("TransNo"), eo.GetProperty("CustomerName"), Convert.ToDecimal(eo.GetProperty("Amount")).ToString("f2"));
                    sbResult.AppendLine(strMessage);
                    continue;
                }
                // Matched but not written off: only the link rows exist, so deleting them is
                // enough.
                if (Convert.ToInt32(eo.GetProperty("CompareStatus")) == 1)
                {
                    DeleteBankTransfer(eo);
                    sbResult.AppendFormat("账单记录{0},付款方{1},金额{2} 撤回成功", eo.GetProperty("TransNo"), eo.GetProperty("CustomerName"), Convert.ToDecimal(eo.GetProperty("Amount")).ToString("f2"));
                    continue;
                }

            }
            try
            {
                this.Context.SaveChanges();
            }
            catch (Exception e)
            {
                this.Context.RejectChanges();
                return string.Format("撤回对账失败：" + e.Message);
            }
            return sbResult.ToString();
        }


        /// <summary>
        /// Removes the documents that TransferToJnl generated for eoList and reverses their effect
        /// on bills and deposits. It also deletes the link rows and sets the record back to 未对账. It
        /// returns false with a reason in strMessage as soon as a document is checked, transferred
        /// or invoiced. The caller must then reject changes, because deletions queued before the
        /// stop are still pending.
        /// </summary>
        protected bool CallBackTransfer(EntityObject eoList,ref string strMessage)
        {

            StringBuilder sb = new StringBuilder();

            // AddForegift decides whether deposit links carrying a detail ID are reversed in place
            // instead of being deleted as whole deposits.
            initAddForegift();
            #region 删除现收单

            ArrayList arrJnls = new ArrayList();
            EntityObjectList eoTollList = eoList.GetChildEntityObjects(EntityID._BankTransferTollList);
            foreach (EntityObject eoToll in eoTollList)
            {
                // Collects distinct CashJnlIDs that still point to an existing cash receipt.
                if (eoToll.GetRelatedObject("CashJnlID") != null && !arrJnls.Contains(eoToll.GetProperty("CashJnlID")))
                {
                    arrJnls.Add(eoToll.GetProperty("CashJnlID"));
                }
            }

            if (arrJnls.Count > 0)
            {
                EntityObjectFactory eoCashJnlFac = EntityObjectFactory.GetInstance(this.Context, EntityID._CashJnl);
                // Lines of entity 2271474 referring to a cash receipt count as invoicing, just
                // like a filled InvoiceNumber.
                EntityObjectFactory eoSubTollJnlFac = EntityObjectFactory.GetInstance(this.Context, 2271474);
                InValuesQualifier eoCashJnlQualifier = new InValuesQualifier("ID", arrJnls);
                EntityObjectList eoDbCashJnlList = eoCashJnlFac.Find(eoCashJnlQualifier);
                InValuesQualifier eoSubTollJnlQualifier = new InValuesQualifier("CashJnlID", arrJnls);
                EntityObjectList eoDbSubTollList = eoSubTollJnlFac.Find(eoSubTollJnlQualifier);
                foreach (EntityObject eoDbCashJnl in eoDbCashJnlList)
                {
                    if (Convert.ToInt32(eoDbCashJnl.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbCashJnl.GetProperty("isTrans")))
                    {
                        sb.AppendLine(string.Format("对账产生的现金收款单{0}已审核或传送,不能撤回销账", eoDbCashJnl.ToString()));
                        strMessage = sb.ToString();
                        return false;
                    }

                    if (eoDbCashJnl.GetProperty("InvoiceNumber").ToString() != "" || eoDbSubTollList.FindFirst("CashJnlID={0}", eoDbCashJnl.PrimaryKeyValue) != null)
                    {
                        sb.AppendLine(string.Format("对账产生的现金收款单{0}已开票,不能撤回销账", eoDbCashJnl.ToString()));
                        strMessage = sb.ToString();
                        return false;
                    }

                    // Gives each paid amount back to its bill before the receipt is deleted, so
                    // the bills become open again.
                    CallBackCashJnl(eoDbCashJnl);

                    sb.AppendLine(string.Format("对账产生的现金收款单{0}删除成功", eoDbCashJnl.ToString()));
                    eoDbCashJnl.Delete();
                }
            }

            // All toll link rows are unlinked and deleted, even when no cash receipt was found.
            foreach (EntityObject eoToll in eoTollList)
            {
                eoToll.SetProperty("CashJnlID", 0);
                eoToll.Delete();
            }
            #endregion

            #region 预收单

            ArrayList arrPreJnls = new ArrayList();
            EntityObjectList eoPreJnlList = eoList.GetChildEntityObjects(EntityID._BankTransferPreJnl);
            foreach (EntityObject eoPreJnl in eoPreJnlList)
            {
                if (eoPreJnl.GetRelatedObject("PreJnlID") != null && !arrPreJnls.Contains(eoPreJnl.GetProperty("PreJnlID")))
                {
                    arrPreJnls.Add(eoPreJnl.GetProperty("PreJnlID"));
                }
            }

            if (arrPreJnls.Count > 0)
            {
                EntityObjectFactory eoPreJnlFac = EntityObjectFactory.GetInstance(this.Context, EntityID._PreJnl);
                eoPreJnlFac.BatchFetchMode = BatchFetchMode.ChildViewParent;
                InValuesQualifier preJnlQualifier = new InValuesQualifier("ID", arrPreJnls);
                EntityObjectList eoDbPreJnlList = eoPreJnlFac.Find(preJnlQualifier);


                // Lines of entity 2271476 referring to a pre-receipt count as invoicing for the
                // pre-receipt check below.
                EntityObjectFactory eoSubTollJnlFac = EntityObjectFactory.GetInstance(this.Context, 2271476);
                InValuesQualifier eoSubTollJnlQualifier = new InValuesQualifier("PreJnlID", arrPreJnls);
                EntityObjectList eoDbSubTollList = eoSubTollJnlFac.Find(eoSubTollJnlQualifier);


                foreach (EntityObject eoDbPreJnl in eoDbPreJnlList)
                {
                    if (Convert.ToInt32(eoDbPreJnl.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbPreJnl.GetProperty("isTrans")))
                    {
                        sb.AppendLine(string.Format("对账产生的预收单{0}已审核或传送,不能撤回销账", eoDbPreJnl.ToString()));
                        strMessage = sb.ToString();
                        return false;
                    }

                    if (eoDbPreJnl.GetProperty("InvoiceNumber").ToString() != "" || eoDbSubTollList.FindFirst("PreJnlID={0}", eoDbPreJnl.PrimaryKeyValue) != null)
                    {
                        sb.AppendLine(string.Format("对账产生的预收单{0}已开票,不能撤回销账", eoDbPreJnl.ToString()));
                        strMessage = sb.ToString();
                        return false;
                    }

                    sb.AppendLine(string.Format("对账产生的预收单{0}删除成功", eoDbPreJnl.ToString()));
                    eoDbPreJnl.Delete();
                }

                foreach (EntityObject eoPreJnl in eoPreJnlList)
                {
                    eoPreJnl.SetProperty("PreJnlID", 0);
                    eoPreJnl.Delete();
                }
            }
            #endregion

            #region 如果有保证金单，则也要删除
            ArrayList arrForegift = new ArrayList();
            EntityObjectList eoForegiftList = eoList.GetChildEntityObjects(EntityID._BankTransferForegift);
            Dictionary<EntityObject, Dictionary<EntityObject, int>> dicForegifts = new Dictionary<EntityObject, Dictionary<EntityObject, int>>();
            // Sorts deposit links into two groups. With AddForegift and a positive
            // ForgiftDetailID, the link wrote off an existing deposit and is grouped under that
            // deposit object for in-place reversal. Otherwise the deposit was created by the
            // write-off and its ID is queued for deletion.
            foreach (EntityObject eoForegift in eoForegiftList)
            {
                EntityObject eoFor = eoForegift.GetRelatedObject("ForegiftID");
                if (eoFor != null)
                {
                    int forgiftID = (int)eoForegift.GetProperty("ForegiftID");

                    if (AddForegift && (int)eoForegift.GetProperty("ForgiftDetailID") > 0)
                    {
                        if (!dicForegifts.ContainsKey(eoFor))
                        {
                            dicForegifts.Add(eoFor, new Dictionary<EntityObject, int>());

                        }
                        dicForegifts[eoFor].Add(eoForegift, (int)eoForegift.GetProperty("ForgiftDetailID"));
                    }
                    else if (!arrForegift.Contains(forgiftID))
                    {
                        arrForegift.Add(eoForegift.GetProperty("ForegiftID"));
                    }
                }
            }

            // Deposits created by the write-off are deleted whole after the check.
            if (arrForegift.Count > 0)
            {
                EntityObjectFactory eoForegiftFac = EntityObjectFactory.GetInstance(this.Context, EntityID._Foregift);
                InValuesQualifier foregiftQualifier = new InValuesQualifier("ID", arrForegift);
                EntityObjectList eoDbForegiftList = eoForegiftFac.Find(foregiftQualifier);
                foreach (EntityObject eoDbForegift in eoDbForegiftList)
                {
                    if (Convert.ToInt32(eoDbForegift.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbForegift.GetProperty("isTrans")))
                    {
                        sb.AppendLine(string.Format("对账产生的保证金单{0}已审核或传送,不能撤回销账", eoDbForegift.ToString()));
                        strMessage = sb.ToString();
                        return false;
                    }

                    sb.AppendLine(string.Format("对账产生的保证金单{0}删除成功", eoDbForegift.ToString()));
                    eoDbForegift.Delete();
                }

                foreach (EntityObject eoForegift in eoForegiftList)
                {
                    eoForegift.SetProperty("ForegiftID", 0);
                    eoForegift.Delete();
                }
            }


            // Deposits that were only written off are kept. Their detail amounts and received
            // total are reduced by what the links added.
            if (dicForegifts.Count > 0)
            {
                EntityObjectFactory eoDbForegiftDetailFac = EntityObjectFactory.GetInstance(this.Context, EntityID._ForgiftDetail);
                foreach (var foregift in dicForegifts)
                {
                    EntityObject eoDbForegift = foregift.Key;
                    Dictionary<EntityObject, int> lstForegiftDetails = foregift.Value;

                    if (Convert.ToInt32(eoDbForegift.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbForegift.GetProperty("isTrans")))
                    {
                        sb.AppendLine(string.Format("对账产生的保证金单{0}已审核或传送,不能撤回销账", eoDbForegift.ToString()));
                        strMessage = sb.ToString();
                        return false;
                    }

                    sb.AppendLine(string.Format("对账产生的保证金单{0}撤销成功", eoDbForegift.ToString()));
                    ArrayList arr = new ArrayList();
                    foreach (var lstForegiftDetail in foregift.Value)
                    {
                        arr.Add(lstForegiftDetail.Value);
                    }

                    InValuesQualifier qualifier = new InValuesQualifier("ID", arr);

                    EntityObjectList eoForegiftDetailList = eoDbForegiftDetailFac.Find(qualifier);

                    decimal Amount = 0;

                    foreach (var lstForegiftDetail in lstForegiftDetails)
                    {
                        EntityObject eoForgiftDetailKey = lstForegiftDetail.Key;
                        EntityObject eoForgiftDetailValue = eoForegiftDetailList.FindFirst("ID={0}", lstForegiftDetail.Value);
                        Amount += (decimal)eoForgiftDetailKey.GetProperty("Amount");
                        // Example: a link of 50 against a detail holding 80 leaves the detail at
                        // 30 and lowers the deposit's AmountReceived by 50.
                        eoForgiftDetailValue.SetProperty("Amount", (decimal)eoForgiftDetailValue.GetProperty("Amount") - (decimal)eoForgiftDetailKey.GetProperty("Amount"));
                    }
                    eoDbForegift.SetProperty("AmountReceived", (decimal)eoDbForegift.GetProperty("AmountReceived") - Amount);

                }
                // The deposit link rows are deleted only after all deposits passed the check.
                foreach (var foregift in dicForegifts)
                {

                    foreach (var lstForegiftDetail in foregift.Value)
                    {
                        lstForegiftDetail.Key.Delete();
                    }
                }

            }
            #endregion


            #region 收款单
            // Receivable receipts are found through the RecBillID stamped on the taker link rows
            // after the write-off save.
            ArrayList arrRecBills = new ArrayList();

            EntityObjectList arList = eoList.GetChildEntityObjects(EntityID._BankTransferTakerList);

            foreach (EntityObject eoTake in arList)
            {
                if (Convert.ToInt32(eoTake.GetProperty("RecBillID")) > 0 && !arrRecBills.Contains(eoTake.GetProperty("RecBillID")))
                {
                    arrRecBills.Add(eoTake.GetProperty("RecBillID"));
                }
            }


            if (arrRecBills.Count > 0)
            {
                EntityObjectFactory reBill = EntityObjectFactory.GetInstance(this.Context, EntityID._ARRec);
                reBill.BatchFetchMode = BatchFetchMode.ChildViewParent;
                InValuesQualifier receBillQualifier = new InValuesQualifier("ID", arrRecBills);
                EntityObjectList eoDbRecBillList = reBill.Find(receBillQualifier);
                foreach (EntityObject eoDbRecBill in eoDbRecBillList)
                {
                    if (Convert.ToInt32(eoDbRecBill.GetProperty("CheckID")) > 0 || Convert.ToBoolean(eoDbRecBill.GetProperty("isTrans")))
                    {
                        sb.AppendLine(string.Format("对账产生的收款单{0}已审核或传送,不能撤回销账", eoDbRecBill.ToString()));
                        strMessage = sb.ToString();
                        return false;
                    }
                    CallBackReceive(eoDbRecBill);

                    sb.AppendLine(string.Format("对账产生的收款单{0}删除成功", eoDbRecBill.ToString()));
                    eoDbRecBill.Delete();
                }

                foreach (EntityObject eoRecBill in arList)
                {
                    eoRecBill.SetProperty("RecBillID", 0);
                    eoRecBill.Delete();
                }
            }
            #endregion

            // After all documents are gone, the record is unmatched again.
            eoList.SetProperty("CompareStatus", (int)BankTransferStatus.未对账);

            strMessage = sb.ToString();
            return true;
        }

        /// <summary>
        /// Reverses a cash receipt's effect on bills through each of its three line kinds (general,
        /// meter and temporary). Each kind is handled by SubtractRecievedAmount with its bill
        /// field.
        /// </summary>
        protected void CallBackCashJnl(EntityObject eoCashJnl)
        {
            SubtractRecievedAmount(eoCashJnl, (int)EntityID._GeneralJnltoll, "GeneralTollID");
            SubtractRecievedAmount(eoCashJnl, (int)EntityID._MeterJnltoll, "MeterTollID");
            SubtractRecievedAmount(eoCashJnl, (int)EntityID._TempJnltoll, "TempTollID");
        }

        /// <summary>
        /// Reverses CreateReceive for one receipt: each take line's Amount goes back into its
        /// receivable row's Balance and out of ReceivedAmount. Example: a row with Balance 0 and
        /// ReceivedAmount 200 and a take line of 200 returns to Balance 200 and ReceivedAmount 0.
        /// </summary>
        protected void CallBackReceive(EntityObject eoReceive)
        {
            EntityObjectList lstReceiveTakes = eoReceive.GetChildEntityObjects(EntityID._ARRecTake);
            foreach (EntityObject eo in lstReceiveTakes)
            {
                EntityObject eoToll = eo.GetRelatedObject("ARListID");
                eoToll.SetProperty("Balance", (decimal)eoToll.GetProperty("Balance") + (decimal)eo.GetProperty("Amount"));
                eoToll.SetProperty("ReceivedAmount", (decimal)eoToll.GetProperty("ReceivedAmount") - (decimal)eo.GetProperty("Amount"));
            }
        }

        /// <summary>
        /// For each line of the given child kind, it lowers the linked bill's ReceivedAmount by the
        /// line's Amount. It also clears Received and resets ReceivedDate to the framework's
        /// default date, which reopens the bill. Lines whose bill cannot be found are skipped.
        /// </summary>
        private void SubtractRecievedAmount(EntityObject recBill, int childEntityID, string toolFieldName)
        {
            EntityObjectList eolCashJnlTolls = recBill.GetChildEntityObjects(childEntityID);
            foreach (EntityObject eoCashJnlToll in eolCashJnlTolls)
            {
                EntityObject eoToll = eoCashJnlToll.GetRelatedObject(toolFieldName);

                if (eoToll != null)
                {
                    decimal amount = (decimal)eoToll.GetProperty("ReceivedAmount") - (decimal)eoCashJnlToll.GetProperty("Amount");

                    // ActualAmount minus amount exceeds ActualAmount exactly when amount is
                    // negative, so the result is floored at 0. Example: received 100 minus a line
                    // of 120 gives 0, not -20.
                    if ((decimal)eoToll.GetProperty("ActualAmount") - amount > (decimal)eoToll.GetProperty("ActualAmount"))
                    {
                        amount = 0;
                    }

                    eoToll.SetProperty("ReceivedAmount", amount);
                    eoToll.SetProperty("Received", false);
                    eoToll.SetProperty("ReceivedDate", Toolkit.GetDateTimeDefaultValue());
                }
            }
        }

        /// <summary>
        /// Deletes the four kinds of link rows and sets the record back to 未对账. No generated
        /// documents are touched, which fits records that were matched but not yet written off.
        /// </summary>
        protected void DeleteBankTransfer(EntityObject eoList)
        {
            foreach (EntityObject eoItem in eoList.GetChildEntityObjects(EntityID._BankTransferTollList))
            {
                eoItem.Delete();
            }

            foreach (EntityObject eoPreJnlItem in eoList.GetChildEntityObjects(EntityID._BankTransferPreJnl))
            {
                eoPreJnlItem.Delete();
            }

            foreach (EntityObject eoAddFactory in eoList.GetChildEntityObjects(EntityID._BankTransferForegift))
            {
                eoAddFactory.Delete();
            }

            foreach (EntityObject eoTakerFactory in eoList.GetChildEntityObjects(EntityID._BankTransferTakerList))
            {
                eoTakerFactory.Delete();
            }


            eoList.SetProperty("CompareStatus", (int)BankTransferStatus.未对账);
        }
        
        /// <summary>
        /// Returns the first day of the period recorded for the organisation and system. It prefers
        /// the row with IsStart false and falls back once to the IsStart true row. When neither
        /// exists, it returns the framework's default date.
        /// </summary>
        public static DateTime GetCurPeriod(ObjectContext objContext, int OrganizationID, bool IsStart, string SystemName)
        {
            EntityObject eo = EntityObjectFactory.GetInstance(objContext, EntityID._PeriodAction).FindFirst("OrganizationID={0} and SystemName = {1} and IsStart={2}", OrganizationID, SystemName, IsStart);
            if (eo == null && !IsStart)
                return GetCurPeriod(objContext, OrganizationID, true, SystemName);
            if (eo == null && IsStart)
                return Toolkit.GetDateTimeDefaultValue();
            // Period is used as the month, so the stored value must lie between 1 and 12.
            return new DateTime((int)eo.GetProperty("Year"), (int)eo.GetProperty("Period"), 1);
        }

        /// <summary>
        /// 收费端重载
        /// </summary>
        /// <param name="eoList"></param>
        /// <param name="toll"></param>
        /// <param name="eolitems"></param>
        /// <param name="dicTollRec"></param>
        /// <returns></returns>
        public string CreateReceive(EntityObject eoList, KeyValuePair<string, EntityObjectList> toll, EntityObjectList eolitems, ref Dictionary<EntityObject, EntityObject> dicTollRec)
        {
            // Builds one receivable receipt for a group of receivable rows with a shared
            // organisation pair. Each row gets a take line for the amount from its taker link, and
            // its Balance and ReceivedAmount are adjusted. Every link row is mapped to the new
            // receipt in dicTollRec. It always returns an empty string.
            EntityObjectFactory eoReceiveFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._ARRec);
            EntityObjectFactory eoReceiveTakeFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._ARRecTake);

            EntityObject eo = eoReceiveFactory.CreateObject();

            eo.SetProperty("OrganizationID", toll.Value[0].GetProperty("OrganizationID"));
            eo.SetProperty("RelatedOrgID", toll.Value[0].GetProperty("RelatedOrgID"));

            // The receipt date is the later of the current AR period start and the bank record
            // date. CloseAccountCheck then receives that date by reference and may change it.
            DateTime PeriodDate = GetCurPeriod(this.Context, (int)toll.Value[0].GetProperty("OrganizationID"), false, "AR");

            if (PeriodDate < (DateTime)eoList.GetProperty("Date"))
            {
                PeriodDate = (DateTime)eoList.GetProperty("Date");
            }
            BaseFunc.CloseAccountCheck(this.Context, (int)toll.Value[0].GetProperty("OrganizationID"), ref PeriodDate, 1);

            eo.SetProperty("Date", PeriodDate);
            eo.SetProperty("CurrencyID", Currency.GetStandardCurrencyID(this.Context));
            eo.SetProperty("SettleTypeID", eoList.GetProperty("SettleTypeID"));
            eo.SetProperty("SettleAccountID", GetSettleAccount((int)toll.Value[0].GetProperty("OrganizationID"), eoList.GetProperty("SettleBankAccount").ToString()));
            eo.SetProperty("ExchangeRate", 1m);
            eo.SetProperty("TransNo", eoList.GetProperty("TransNo"));
            eo.SetProperty("PreparerID", this.Context.UserID);
            eo.SetProperty("PreparerDate", Toolkit.ServerCurrentTime());
            // The bill number is taken for the receipt date's year and month, after the period
            // adjustment.
            eo.SetProperty("BillNo", GetAutoBillNo(this.Context, eoReceiveFactory.EntityMap.EntityID, PeriodDate.Year, PeriodDate.Month));
            decimal RecAmount = 0;

            foreach (EntityObject cust in toll.Value)
            {
                // Each receivable row must have a matching taker link in eolitems, since its
                // Amount is read without a null check.
                EntityObject eoTake = eolitems.FindFirst("BillID={0}", cust.PrimaryKeyValue);
                EntityObject eoRecTake = eoReceiveTakeFactory.CreateObject();

                eoRecTake.SetProperty("ReceiveID", eo.PrimaryKeyValue);
                eoRecTake.SetProperty("ArListID", cust.PrimaryKeyValue);
                eoRecTake.SetProperty("Amount", eoTake.GetProperty("Amount"));
                cust.SetProperty("Balance", (decimal)cust.GetProperty("Balance") - (decimal)eoTake.GetProperty("Amount"));
                cust.SetProperty("ReceivedAmount", (decimal)cust.GetProperty("ReceivedAmount") + (decimal)eoTake.GetProperty("Amount"));

                RecAmount += (decimal)eoTake.GetProperty("Amount");

                // Dictionary.Add rejects a second entry for the same link row. Each taker link may
                // therefore feed only one receipt in a TransferToJnl call.
                dicTollRec.Add(eoTake, eo);
            }

            eo.SetProperty("Amount", RecAmount);

            return "";
        }

        /// <summary>
        /// Groups the record's pre-journal link rows into pre-receipts and builds one per group.
        /// </summary>
        protected string CreatePreJnl(EntityObject eoList)
        {
            StringBuilder sb = new StringBuilder();

            EntityObjectList eoItemList = eoList.GetChildEntityObjects(EntityID._BankTransferPreJnl);

            if (eoItemList.Count > 0)
            {

                Dictionary<string, EntityObjectList> dicTolls = new Dictionary<string, EntityObjectList>();

                foreach (EntityObject eoToll in eoItemList)
                {
                    // Link rows with a toll item share a receipt per customer and house. Rows
                    // without one get a key that includes their own ID, so each becomes its own
                    // pre-receipt. Example: customer 5, house 9, items 3 and 4 share "5_9_1". An
                    // item-less row with ID 77 gets "5_9_0_77".
                    string key = string.Format("{0}_{1}_{2}", eoToll.GetProperty("CustomerID"), eoToll.GetProperty("HouseID"), Convert.ToInt32(eoToll.GetProperty("TollItemID")) == 0 ? "0_" + eoToll.PrimaryKeyValue : "1");

                    if (dicTolls.ContainsKey(key))
                    {
                        dicTolls[key].Add(eoToll);
                    }
                    else
                    {
                        EntityObjectList lstToll = new EntityObjectList();

                        lstToll.Add(eoToll);

                        dicTolls.Add(key, lstToll);
                    }
                }

                foreach (KeyValuePair<string, EntityObjectList> toll in dicTolls)
                {
                    sb.AppendLine(CreatePreJnl(eoList, toll));
                }
            }
            return sb.ToString();


        }


        /// <summary>
        /// Creates one pre-receipt from a group of link rows and stamps its ID back onto each row
        /// as PreJnlID, which CallBackTransfer and CancelRedFlush use to find it. The customer,
        /// house and dates come from the first row.
        /// </summary>
        protected string CreatePreJnl(EntityObject eoList, KeyValuePair<string, EntityObjectList> toll)
        {
            EntityObject eoTempCustomerFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._Customer).FindObject(Convert.ToInt32(toll.Value[0].GetProperty("CustomerID")));

            // The date is the later of the PMS period start for the customer's organisation and
            // the bank record date. CloseAccountCheck may then adjust it by reference.
            DateTime curDate = BaseFunc.GetCurPeriodBeginDate(this.Context, (int)eoTempCustomerFactory.GetProperty("OrganizationID"), "PMS");

            if (curDate < (DateTime)eoList.GetProperty("Date"))
            {
                curDate = (DateTime)eoList.GetProperty("Date");
            }

            EntityObjectFactory eoPreJnlFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._PreJnl);

            EntityObject subTollJnlFactory = eoPreJnlFactory.CreateObject();

            subTollJnlFactory.SetProperty("CustomerID", eoTempCustomerFactory.PrimaryKeyValue);
            subTollJnlFactory.SetProperty("SettleTypeID", eoList.GetProperty("SettleTypeID"));
            subTollJnlFactory.SetProperty("SettleAccountID", GetSettleAccount((int)eoTempCustomerFactory.GetProperty("OrganizationID"), eoList.GetProperty("SettleBankAccount").ToString()));
            subTollJnlFactory.SetProperty("Description", "由银行账单对账自动产生");

            BaseFunc.CloseAccountCheck(this.Context, (int)eoTempCustomerFactory.GetProperty("OrganizationID"), ref curDate, 0);

            subTollJnlFactory.SetProperty("Date", curDate);
            // ReceDate keeps the bank record date even when Date was moved by the period checks.
            subTollJnlFactory.SetProperty("ReceDate", eoList.GetProperty("Date"));

            subTollJnlFactory.SetProperty("CurrencyID", Currency.GetStandardCurrencyID(this.Context));
            subTollJnlFactory.SetProperty("ExchangeRate", 1m);
            subTollJnlFactory.SetProperty("BillNo", GetAutoBillNo(this.Context, (int)EntityID._PreJnl, curDate.Year, curDate.Month));
            subTollJnlFactory.SetProperty("HouseID", toll.Value[0].GetProperty("HouseID"));
            subTollJnlFactory.SetProperty("IsAfterAmount", true);
            subTollJnlFactory.SetProperty("BlankOut", false);

            subTollJnlFactory.SetProperty("PreparerID", this.Context.UserID);
            subTollJnlFactory.SetProperty("PreparerDate", DateTime.Now);

            subTollJnlFactory.SetProperty("TransNo", eoList.GetProperty("TransNo"));

            decimal TollAmount = 0;

            // A row without a toll item gives an unitemised pre-receipt: IsAfterAmount is false
            // and only the first row's amount, dates and tax are used. The loop breaks after one
            // row, which the grouping key guarantees is the only one.
            if (Convert.ToInt32(toll.Value[0].GetProperty("TollItemID")) == 0)
            {
                subTollJnlFactory.SetProperty("IsAfterAmount", false);

                foreach (EntityObject da in toll.Value)
                {
                    TollAmount = (decimal)da.GetProperty("Amount");
                    da.SetProperty("PreJnlID", subTollJnlFactory.PrimaryKeyValue);
                    
                    subTollJnlFactory.SetProperty("BeginDate", da.GetProperty("BeginDate"));
                    subTollJnlFactory.SetProperty("EndDate", da.GetProperty("EndDate"));
                    subTollJnlFactory.SetProperty("TaxRate", da.GetProperty("TaxRate"));
                    // Tax is the included tax on the row's amount at its rate, rounded to two
                    // places.
                    subTollJnlFactory.SetProperty("TaxAmount", GetTollTaxAmount((decimal)da.GetProperty("Amount"), (decimal)da.GetProperty("TaxRate"), 2));
                    subTollJnlFactory.SetProperty("isPreTax", true);

                    break;
                }
            }
            else
            {
                // Itemised rows each become a pre-receipt item. The item's amount fields all equal
                // the row's Amount, and the amounts are summed into the header.
                EntityObjectFactory eoPreJnlItemFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._PreJnlItem);

                foreach (EntityObject da in toll.Value)
                {
                    subTollJnlFactory.SetProperty("IsAfterAmount", true);
                    EntityObject eoDetailFactory = eoPreJnlItemFactory.CreateObject();
                    eoDetailFactory.SetProperty("PreJnlId", subTollJnlFactory.PrimaryKeyValue);
                    eoDetailFactory.SetProperty("ActualAmount", da.GetProperty("Amount"));
                    eoDetailFactory.SetProperty("TollItemID", da.GetProperty("TollItemID"));
                    eoDetailFactory.SetProperty("Amount", da.GetProperty("Amount"));
                    eoDetailFactory.SetProperty("ReceAmount", da.GetProperty("Amount"));
                    TollAmount += (decimal)da.GetProperty("Amount");

                    subTollJnlFactory.SetProperty("BeginDate", da.GetProperty("BeginDate"));
                    subTollJnlFactory.SetProperty("EndDate", da.GetProperty("EndDate"));
                    // Called after the item's Amount is set, because the item tax is computed from
                    // that amount.
                    SetPreJnlTaxValue(this.Context, eoDetailFactory, da);
                    da.SetProperty("PreJnlID", subTollJnlFactory.PrimaryKeyValue);
                }
            }

            // The header total sets Amount, ActualAmount and CyAmount alike. Tax totals are then
            // rolled up from the items when the receipt is itemised.
            subTollJnlFactory.SetProperty("Amount", TollAmount);
            subTollJnlFactory.SetProperty("ActualAmount", TollAmount);
            subTollJnlFactory.SetProperty("CyAmount", TollAmount);
            SetPreJnlSumTaxValue(this.Context, subTollJnlFactory);

            return string.Format("账单记录{0},付款方{1},金额{2} 生成预收单：{3}", eoList.GetProperty("TransNo"), eoList.GetProperty("CustomerName"), eoList.GetProperty("Amount"), subTollJnlFactory.ToString());
        }

        /// <summary>
        /// Only for itemised pre-receipts (isAfterAmount true) does it copy the highest item tax
        /// rate and the sum of item taxes to the header, and set isPreTax if any item has it.
        /// Example: items at 6% with tax 1.20 and at 13% with tax 2.30 give rate 13 and tax 3.50.
        /// </summary>
        public static void SetPreJnlSumTaxValue(ObjectContext Context, EntityObject eoPreJnl)
        {
            if ((bool)eoPreJnl.GetProperty("isAfterAmount"))
            {
                #region
                decimal TaxRate = 0;
                decimal TaxAmount = 0;

                bool isPreTax = false;

                foreach (EntityObject eoItem in eoPreJnl.GetChildEntityObjects(EntityID._PreJnlItem))
                {
                    if ((decimal)eoItem.GetProperty("TaxRate") > TaxRate)
                    {
                        TaxRate = (decimal)eoItem.GetProperty("TaxRate");
                    }

                    TaxAmount += (decimal)eoItem.GetProperty("TaxAmount");

                    if ((bool)eoItem.GetProperty("isPreTax"))
                    {
                        isPreTax = true;
                    }
                }

                eoPreJnl.SetProperty("TaxAmount", TaxAmount);
                eoPreJnl.SetProperty("TaxRate", TaxRate);
                eoPreJnl.SetProperty("isPreTax", isPreTax);
                #endregion
            }
        }

        /// <summary>
        /// Copies the source row's TaxRate to the item and computes TaxAmount from the item's own
        /// Amount at that rate, rounded to two places. The item's Amount must be set before the
        /// call.
        /// </summary>
        public static void SetPreJnlTaxValue(ObjectContext Context, EntityObject eoPreJnl, EntityObject eot)
        {
            #region
            eoPreJnl.SetProperty("TaxRate", eot.GetProperty("TaxRate"));

            eoPreJnl.SetProperty("TaxAmount",
                                 GetTollTaxAmount((decimal)eoPreJnl.GetProperty("Amount"),
                                                   (decimal)eoPreJnl.GetProperty("TaxRate"),
                                                   2));
            eoPreJnl.SetProperty("isPreTax", true);
            #endregion
        }

        /// <summary>
        /// Groups the record's foregift link rows by customer and house and builds deposit
        /// documents or deposit write-offs for each group.
        /// </summary>
        public string CreateForegift(EntityObject eoList)
        {
            StringBuilder sb = new StringBuilder();

            EntityObjectList eoItemList = eoList.GetChildEntityObjects(EntityID._BankTransferForegift);

            if (eoItemList.Count > 0)
            {
                Dictionary<string, EntityObjectList> dicTolls = new Dictionary<string, EntityObjectList>();

                foreach (EntityObject eoToll in eoItemList)
                {
                    string key = string.Format("{0}_{1}", eoToll.GetProperty("CustomerID"), eoToll.GetProperty("HouseID"));

                    if (dicTolls.ContainsKey(key))
                    {
                        dicTolls[key].Add(eoToll);
                    }
                    else
                    {
                        EntityObjectList lstToll = new EntityObjectList();

                        lstToll.Add(eoToll);

                        dicTolls.Add(key, lstToll);
                    }
                }

                foreach (KeyValuePair<string, EntityObjectList> toll in dicTolls)
                {
                    sb.AppendLine(CreateForegiftJnl(eoList, toll));
                }
            }
            return sb.ToString();

        }



        /// <summary>
        /// Handles one customer-and-house group of deposit links. Links without a detail ID, or
        /// every link when detail write-off is off, become one new deposit document with a detail
        /// per link. Links with a detail ID add their amounts onto existing deposit details and
        /// totals instead. A checked or transferred deposit stops the write-off and sets
        /// foregiftWriteOffFailed.
        /// </summary>
        protected string CreateForegiftJnl(EntityObject eoList, KeyValuePair<string, EntityObjectList> toll)
        {
            StringBuilder sb = new StringBuilder();

            initAddForegift();

            KeyValuePair<string, EntityObjectList> newForgiftItem;
            // Starts empty, so the write-off section is skipped unless the split below fills it.
            KeyValuePair<string, EntityObjectList> forgiftItem = new KeyValuePair<string, EntityObjectList>(toll.Key, new EntityObjectList());

            // The split happens only when AddForegift is on and at least one link carries a detail
            // ID. Otherwise the whole group is treated as new deposits.
            if(AddForegift && toll.Value.FindFirst("ForgiftDetailID!=0")!=null)
            {
                newForgiftItem = new KeyValuePair<string, EntityObjectList>(toll.Key, toll.Value.Find("ForgiftDetailID=0"));
                forgiftItem = new KeyValuePair<string, EntityObjectList>(toll.Key, toll.Value.Find("ForgiftDetailID!=0"));
            }
            else
            {
                newForgiftItem = toll;
            }

            EntityObjectFactory eoFacotryForgift = EntityObjectFactory.GetInstance(this.Context, EntityID._Foregift);
            EntityObjectFactory eoFactoryDetailGift = EntityObjectFactory.GetInstance(this.Context, EntityID._ForgiftDetail);
            // Customer, house and dates come from the first link. The date follows the same
            // period-start and CloseAccountCheck rule as the pre-receipts.
            if (newForgiftItem.Value != null && newForgiftItem.Value.Count != 0)
            {
                EntityObject eoTempCustomerFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._Customer).FindObject(Convert.ToInt32(newForgiftItem.Value[0].GetProperty("CustomerID")));

                DateTime curDate = BaseFunc.GetCurPeriodBeginDate(this.Context, (int)eoTempCustomerFactory.GetProperty("OrganizationID"), "PMS");

                if (curDate < (DateTime)eoList.GetProperty("Date"))
                {
                    curDate = (DateTime)eoList.GetProperty("Date");
                }

                EntityObject eoForegifts = eoFacotryForgift.CreateObject();

                eoForegifts.SetProperty("CustomerID", eoTempCustomerFactory.PrimaryKeyValue);
                eoForegifts.SetProperty("ReceiveSettleTypeID", eoList.GetProperty("SettleTypeID"));

                eoForegifts.SetProperty("SettleAccountID", GetSettleAccount((int)eoTempCustomerFactory.GetProperty("OrganizationID"), eoList.GetProperty("SettleBankAccount").ToString()));
                eoForegifts.SetProperty("Description", "由银行账单对账自动产生");

                BaseFunc.CloseAccountCheck(this.Context, (int)eoTempCustomerFactory.GetProperty("OrganizationID"), ref curDate, 0);

                eoForegifts.SetProperty("ReceivedDate", curDate);
                eoForegifts.SetProperty("ReceDate", eoList.GetProperty("Date"));

                eoForegifts.SetProperty("CurrencyID", Currency.GetStandardCurrencyID(this.Context));
                eoForegifts.SetProperty("ExchangeRate", 1m);
                eoForegifts.SetProperty("TransNo", eoList.GetProperty("TransNo"));
                eoForegifts.SetProperty("BillNo", GetAutoBillNo(this.Context, eoFacotryForgift.EntityMap.EntityID, curDate.Year, curDate.Month));
                eoForegifts.SetProperty("HouseID", newForgiftItem.Value[0].GetProperty("HouseID"));
                eoForegifts.SetProperty("BlankOut", false);

                eoForegifts.SetProperty("PreparerID", this.Context.UserID);
                eoForegifts.SetProperty("PreparerDate", DateTime.Now);

                decimal TollAmount = 0;
                foreach (EntityObject da in newForgiftItem.Value)
                {
                    EntityObject eoForgiftDetail = eoFactoryDetailGift.CreateObject();

                    eoForgiftDetail.SetProperty("ForegiftID", eoForegifts.PrimaryKeyValue);
                    
                    eoForgiftDetail.SetProperty("AmountShould", da.GetProperty("Amount"));

                    eoForgiftDetail.SetProperty("ForegiftItemID", da.GetProperty("ForegiftItemID"));                   

                    eoForgiftDetail.SetProperty("Amount", da.GetProperty("Amount"));

                    TollAmount += (decimal)da.GetProperty("Amount");
                    // Stamping the new deposit ID on the link lets the rollback find and delete
                    // the deposit.
                    da.SetProperty("ForegiftID", eoForegifts.PrimaryKeyValue);
                }

                // A new deposit counts as fully received, so AmountShould and AmountReceived both
                // equal the sum of its links.
                eoForegifts.SetProperty("AmountShould", TollAmount);
                eoForegifts.SetProperty("AmountReceived", TollAmount);

                sb.Append(string.Format("账单记录{0},付款方{1},金额{2} 生成保证金单：{3}", eoList.GetProperty("TransNo"), eoList.GetProperty("PayCustomerName"), eoList.GetProperty("Amount"), eoForegifts.ToString()));
            }

            if (forgiftItem.Value != null && forgiftItem.Value.Count != 0)
            {
                #region 销账

                // Links are grouped by the deposit they write off, and their detail IDs are
                // collected so all details load in one query.
                Dictionary<int, List<EntityObject>> dicTakeForegiftDetail = new Dictionary<int, List<EntityObject>>();
                ArrayList lstDetailID = new ArrayList();

                foreach (EntityObject da in forgiftItem.Value)
                {
                    int foregiftId = (int)da.GetProperty("ForegiftID");

                    if (!dicTakeForegiftDetail.ContainsKey(foregiftId))
                    {
                        dicTakeForegiftDetail.Add(foregiftId, new List<EntityObject>());
                    }
                    dicTakeForegiftDetail[foregiftId].Add(da);

                    lstDetailID.Add(da.GetProperty("ForgiftDetailID"));
                }

                InValuesQualifier qualifier = new InValuesQualifier("Id", lstDetailID);

                EntityObjectList eolDetails = EntityObjectFactory.GetInstance(this.Context, EntityID._ForgiftDetail).Find(qualifier);

                foreach (KeyValuePair<int, List<EntityObject>> forgift in dicTakeForegiftDetail)
                {
                    int foregiftId = forgift.Key;
                    EntityObject eoForgift = eoFacotryForgift.FindObject(forgift.Key);

                    // Stops at the first checked or transferred deposit. Later deposits in this
                    // group are not written off, and the flag keeps the record from being marked
                    // written off.
                    if(Convert.ToInt32(eoForgift.GetProperty("CheckId"))>0 || Convert.ToBoolean(eoForgift.GetProperty("isTrans")))
                    {
                        sb.Append(string.Format("账单记录{0},付款方{1},金额{2} 保证金单：{3}已审核或传送，销账失败 ", eoList.GetProperty("TransNo"), eoList.GetProperty("PayCustomerName"), eoList.GetProperty("Amount"),eoForgift.ToString()));
                        foregiftWriteOffFailed = true;
                        break;
                    }

                    decimal Amount = 0;

                    foreach (EntityObject da in dicTakeForegiftDetail[foregiftId])
                    {
                        Amount += (decimal)da.GetProperty("Amount");

                        EntityObject eoForgiftDetail = eolDetails.FindFirst("Id={0}", da.GetProperty("ForgiftDetailID"));

                        // Example: a detail holding 30 and a link of 50 give a detail Amount of
                        // 80. The deposit's AmountReceived rises by the total of its links.
                        eoForgiftDetail.SetProperty("Amount",(decimal)da.GetProperty("Amount")+(decimal)eoForgiftDetail.GetProperty("Amount"));
                    }
                    sb.Append(string.Format("账单记录{0},付款方{1},金额{2} 保证金单：{3}", eoList.GetProperty("TransNo"), eoList.GetProperty("PayCustomerName"), Amount, eoForgift.ToString()));

                    eoForgift.SetProperty("AmountReceived",Amount+(decimal)eoForgift.GetProperty("AmountReceived"));
                }

                #endregion
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds cash receipts from the record's toll link rows, one per customer, after checking
        /// that no bill would be overpaid. A failed check sets bSave false and returns a message
        /// without creating anything.
        /// </summary>
        protected string CreateJnl(EntityObject eoList, ref bool bSave)
        {
            StringBuilder sb = new StringBuilder();

            EntityObjectList eoItemList = eoList.GetChildEntityObjects(EntityID._BankTransferTollList);
            BaseFunc.WriteLog("流水销账", $"流水号：{eoList.GetProperty("TransNo")}，数量1：{eoItemList.Count}");
            // When the relationship yields no rows, the link rows are queried directly by
            // BankTransferListID. Both counts are logged.
            if(eoItemList.Count==0)
            {
                EntityObjectFactory eoFac = EntityObjectFactory.GetInstance(this.Context, EntityID._BankTransferTollList);
                eoItemList = eoFac.Find("BankTransferListID={0}", eoList.PrimaryKeyValue.ToString());
                BaseFunc.WriteLog("流水销账", $"流水号：{eoList.GetProperty("TransNo")}，数量2：{eoItemList.Count}");
            }

            if (eoItemList.Count > 0)
            {
                // Compares each link's RecAmount with its bill's current open amount before any
                // receipt is built.
                if (!CreateJnlCheck(eoItemList))
                {
                    bSave = false;
                    return string.Format("流水号：{0},对账金额有误，请重新对账", eoList.GetProperty("TransNo").ToString());
                }
                //根据客户进行分类
                Dictionary<int, EntityObjectList> dicListItem = new Dictionary<int, EntityObjectList>();
                // Links are grouped by CustomerID, because each cash receipt belongs to one
                // customer.
                foreach (EntityObject eo in eoItemList)
                {
                    int customerID = Convert.ToInt32(eo.GetProperty("CustomerID"));
                    if (dicListItem.ContainsKey(customerID))
                    {
                        dicListItem[customerID].Add(eo);
                    }
                    else
                    {
                        EntityObjectList lst = new EntityObjectList();
                        lst.Add(eo);
                        dicListItem.Add(customerID, lst);
                    }
                }
                //根据客户创单
                foreach (KeyValuePair<int, EntityObjectList> toll in dicListItem)
                {
                    BaseFunc.WriteLog("流水销账", $"流水号：{eoList.GetProperty("TransNo")}，费用单数量：{toll.Value.Count}");
                    sb.AppendLine(CancelToll(eoList, toll));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads ActualAmount and ReceivedAmount for every linked bill in one UNION ALL query,
        /// alongside the link's RecAmount. It returns false when any bill has less open than the
        /// link wants to apply. Example: actual 500, received 400 and RecAmount 150 fail, since
        /// only 100 is open.
        /// </summary>
        private bool CreateJnlCheck(EntityObjectList eol)
        {
            StringBuilder sb = new StringBuilder();
            foreach (EntityObject eo in eol)
            {
                if (sb.Length != 0)
                {
                    sb.AppendLine(" union all ");
                }
                if (Convert.ToInt32(eo.GetProperty("GeneralTollID")) != 0)
                {
                    sb.AppendLine(string.Format(" select ActualAmount, ReceivedAmount, 601 as [table], {1} as RecAmount from jzGeneralToll where ID = '{0}' " , eo.GetProperty("GeneralTollID").ToString(), Convert.ToDecimal(eo.GetProperty("RecAmount"))));
                }
                else if (Convert.ToInt32(eo.GetProperty("MeterTollID")) != 0)
                {
                    sb.AppendLine(string.Format(" select ActualAmount, ReceivedAmount, 602 as [table], {1} as RecAmount from jzMeterToll where ID = '{0}' " , eo.GetProperty("MeterTollID").ToString(), Convert.ToDecimal(eo.GetProperty("RecAmount"))));
                }
                else if (Convert.ToInt32(eo.GetProperty("TempTollID")) != 0)
                {
                    sb.AppendLine(string.Format(" select ActualAmount, ReceivedAmount, 604 as [table], {1} as RecAmount from jzTempToll where ID = '{0}' " , eo.GetProperty("TempTollID").ToString(), Convert.ToDecimal(eo.GetProperty("RecAmount"))));
                }
            }
            NativeQueryCommand command = new NativeQueryCommand();
            command.CommandText = sb.ToString();
            DataTable dt = this.Context.GetDataTableFromDataStore(command);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    if (Convert.ToDecimal(row["ActualAmount"]) - Convert.ToDecimal(row["ReceivedAmount"]) < Convert.ToDecimal(row["RecAmount"]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the next bill number for the entity and period through BillWithAutoNO. It uses a
        /// separate ObjectContext on the same connection string with the global cache forbidden,
        /// not this.Context.
        /// </summary>
        private string GetAutoBillNo(ObjectContext context, int EntityID, int Year, int Period)
        {
            int nextNo = 1;
            bool bCheck = false;

            return BillWithAutoNO.GetCurrentBillNo(
                new ObjectContext(new SqlDataStore()) { ConnectionString = context.ConnectionString, ForbidGlobalCache = true },
                EntityID,
                Year,
                Period,
                ref nextNo,
                out bCheck
            );


        }

        /// <summary>
        /// Same as the other overload, but it passes 271 and the organisation ID, so numbering can
        /// follow the organisation.
        /// </summary>
        private string GetAutoBillNo(ObjectContext context, int EntityID, int Year, int Period, int OrgId)
        {
            int nextNo = 1;
            bool bCheck = false;

            return BillWithAutoNO.GetCurrentBillNo(
                new ObjectContext(new SqlDataStore()) { ConnectionString = context.ConnectionString, ForbidGlobalCache = true },
                EntityID,
                Year,
                Period,
                271,
                ref nextNo,
                out bCheck,
                "",
                OrgId
            );


        }

        /// <summary>
        /// Finds the non-forbidden settlement account whose BankAccount equals SettleAccount and
        /// whose organisation is 0, OrgID itself or any ancestor reached through ParentID. Results
        /// are sorted by ascending OrganizationID, so the lowest organisation ID wins, not the
        /// nearest ancestor. Returns 0 when none is found.
        /// </summary>
        protected int GetSettleAccount(int OrgID, string SettleAccount)
        {
            EntityObjectList eolItems = null;
            //找该单位和上级单位的开户行信息找结算账号对应的开户行
            EntityObjectFactory sfSettleAccount = EntityObjectFactory.GetInstance(this.Context, EntityID._SettlementAccount);
            EntityObjectFactory eoOrganizationFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._Organization);
            eoOrganizationFactory.IsGetNoDataAccess = true;

            EntityObject eoTempSetupOrganizationFactory = eoOrganizationFactory.FindObject(OrgID);
            sfSettleAccount.IsGetNoDataAccess = true;
            FetchSpecification fp = new FetchSpecification(sfSettleAccount.EntityMap);
            ArrayList array = new ArrayList();
            // Organisation 0 is always included, so accounts stored at that level qualify for
            // every organisation.
            array.Add(0);
            array.Add(eoTempSetupOrganizationFactory.PrimaryKeyValue);
            while (eoTempSetupOrganizationFactory.GetRelatedObject("ParentID") != null)
            {
                eoTempSetupOrganizationFactory = eoTempSetupOrganizationFactory.GetRelatedObject("ParentID");
                array.Add(eoTempSetupOrganizationFactory.PrimaryKeyValue);
            }

            fp.Qualifier = new AndQualifier(
               new InValuesQualifier("OrganizationID", array),
               new ColumnQualifier("Forbidden", new EqualsPredicate(false)),
               new ColumnQualifier("BankAccount", CompareRelation.EQ, SettleAccount));
            fp.AddSortProperty("OrganizationID", SortDirection.ASC);
            eolItems = sfSettleAccount.Find(fp);
            if (eolItems.Count > 0)
            {
                return
                    Convert.ToInt32(eolItems[0].PrimaryKeyValue);
            }
            return 0;
        }

        /// <summary>
        /// Maps the customer's TaxType to an invoice type: 0 gives 0, 1 gives 2, 2 gives 3, and
        /// anything else gives 0.
        /// </summary>
        public static int GetInvoiceType(EntityObject eoCustomer)
        {
            switch ((int)eoCustomer.GetProperty("TaxType"))
            {
                case 0:
                    return 0;//普通发票
                case 1:
                    return 2;//专用发票
                case 2:
                    return 3;//电子普通发票
                default:
                    return 0;
            }
        }


        /// <summary>
        /// Collects invoice numbers, invoice serials and biller names of invoices already issued
        /// for these bills. The three values are appended as comma-separated lists to the strings
        /// passed by reference. The customer and entity come from the last bill, so the caller must
        /// pass bills of one customer and one kind, as CancelToll does.
        /// </summary>
        public void GetPreInvoice(EntityObjectList eolToll, ref string strTaxNumber, ref string strTaxNo, ref string strTaxOr)
        {
            if (eolToll.Count == 0) return;
            string strListEntityID = "";
            int entityID = 0;
            EntityObject eoCustomer = null;

            // The bill IDs are joined into a comma list for the IN clause.
            foreach (EntityObject eo in eolToll)
            {
                entityID = eo.EntityMap.EntityID;
                eoCustomer = eo.GetRelatedObject("CustomerID");
                if (strListEntityID.Length > 0) strListEntityID += ",";
                strListEntityID = strListEntityID + eo.PrimaryKeyValue;
            }

            //开票类型：0-普通发票 1-收据发票 2-专用发票 3-电子普通发票 4-电子普票专票
            int TaxType = GetInvoiceType(eoCustomer);

            NativeQueryCommand command = new NativeQueryCommand();
            // Only invoice notes of the customer's invoice type that are not amount-only, not
            // bank-out and linked to these bills as toll entries count.
            command.CommandText =
            string.Format(@"select distinct c.Number,c.InvoiceNum,e.Name as Biller from jzInvoiceBillList a left join jzInvoiceBillDetail b on a.ID=b.InvoiceBillListID
left join jzInvoiceNote c on a.InvoiceNoteID=c.ID
left join jzEmployee e on c.Biller=e.ID
where c.isAmount=0 and c.IsBankOut=0 and c.InvoiceType={0} and a.isNotToll=0 and a.CustomerID={1} and b.EntityID={2} and b.RefID in ({3})",
            TaxType, eoCustomer.PrimaryKeyValue, (int)entityID, strListEntityID);
            DataTable dt = new SqlNativeQuery().GetDataTable(Context.ConnectionString, command);
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // A number is appended only when it does not already occur as text in
                    // strTaxNo. Serials are appended only when non-empty.
                    if (strTaxNo.IndexOf(dr["Number"].ToString()) < 0)
                    {
                        if (strTaxNo != "") strTaxNo = strTaxNo + ",";
                        if (strTaxOr != "") strTaxOr = strTaxOr + ",";
                        strTaxNo = strTaxNo + dr["Number"].ToString();
                        strTaxOr = strTaxOr + dr["Biller"].ToString();
                        if (dr["InvoiceNum"].ToString() != "")
                        {
                            if (strTaxNumber != "") strTaxNumber = strTaxNumber + ",";
                            strTaxNumber = strTaxNumber + dr["InvoiceNum"].ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates one cash receipt for one customer's toll links from a bank record. It adds a
        /// line per link with its RecAmount, applies each amount to its bill through CancelTollItem
        /// and computes line taxes. It stamps the receipt ID on each link for later rollback and
        /// fills in invoice data of earlier invoices.
        /// </summary>
        protected string CancelToll(EntityObject eoList, KeyValuePair<int, EntityObjectList> toll)
        {

            EntityObject eoTempCustomerFactory = EntityObjectFactory.GetInstance(this.Context, EntityID._Customer).FindObject(Convert.ToInt32(toll.Key));

            // The receipt date is the later of the PMS period start and the bank record date, then
            // adjusted by CloseAccountCheck.
            DateTime curDate = BaseFunc.GetCurPeriodBeginDate(this.Context, (int)eoTempCustomerFactory.GetProperty("OrganizationID"), "PMS");

            if (curDate < (DateTime)eoList.GetProperty("Date"))
            {
                curDate = (DateTime)eoList.GetProperty("Date");
            }

            EntityObjectFactory eoFactoryCashJnl = EntityObjectFactory.GetInstance(this.Context, EntityID._CashJnl);

            EntityObject eoForCashJnl = eoFactoryCashJnl.CreateObject();

            eoForCashJnl.SetProperty("PreparerID", this.Context.UserID);
            eoForCashJnl.SetProperty("PreparerDate", DateTime.Now);
            BaseFunc.WriteLog("流水销账", $"流水号：{eoList.GetProperty("TransNo")}，现金收款单单号：{eoForCashJnl.GetProperty("BillNo")}");

            eoForCashJnl.SetProperty("CustomerID", toll.Key);
            // System profile 912 set to "1" switches to organisation-based numbering with the
            // customer's organisation. Both variants number by today's year and month, not by the
            // receipt date.
            if (SystemProfile.GetSystemProfileValueByID(this.Context, 912) != null && SystemProfile.GetSystemProfileValueByID(this.Context, 912).ToString() == "1")
            {
                EntityObject eoTemp = EntityObjectFactory.GetInstance(this.Context, EntityID._Customer).FindObject(Convert.ToInt32(toll.Key));
                eoForCashJnl.SetProperty("BillNo", GetAutoBillNo(this.Context, eoFactoryCashJnl.EntityMap.EntityID,
            DateTime.Today.Year, DateTime.Today.Month, Convert.ToInt32(eoTemp.GetProperty("OrganizationID"))));
            }
            else
            {
                eoForCashJnl.SetProperty("BillNo", GetAutoBillNo(this.Context, eoFactoryCashJnl.EntityMap.EntityID,
            DateTime.Today.Year, DateTime.Today.Month));
            }

            eoForCashJnl.SetProperty("SettleTypeID", eoList.GetProperty("SettleTypeID"));
            eoForCashJnl.SetProperty("SettleAccountID", GetSettleAccount((int)eoTempCustomerFactory.GetProperty("OrganizationID"), eoList.GetProperty("SettleBankAccount").ToString()));

            BaseFunc.CloseAccountCheck(this.Context, (int)eoTempCustomerFactory.GetProperty("OrganizationID"), ref curDate,0);
            eoForCashJnl.SetProperty("Date", curDate);
            eoForCashJnl.SetProperty("ReceDate",eoList.GetProperty("Date"));
            eoForCashJnl.SetProperty("Description", "由银行账单对账自动生成");
            eoForCashJnl.SetProperty("TransNo", eoList.GetProperty("TransNo"));
            decimal Amount = 0;

            eoForCashJnl.SetProperty("CurrencyID", Currency.GetStandardCurrencyID(this.Context));
            eoForCashJnl.SetProperty("ExchangeRate", 1);
            string strTaxNo = "";
            string strTaxNumber = "";
            string strTaxOr = "";
            EntityObjectList eolTollListGeneral = new EntityObjectList();
            EntityObjectList eolTollListMeter = new EntityObjectList();
            EntityObjectList eolTollListTemp = new EntityObjectList();
            // A link row normally carries one non-zero bill ID. Each kind produces a line of its
            // matching journal-line entity.
            foreach (EntityObject eo in toll.Value)
            {
                if (Convert.ToInt32(eo.GetProperty("GeneralTollID")) > 0)
                {
                    EntityObject eoItem = EntityObjectFactory.GetInstance(this.Context, EntityID._GeneralJnltoll).CreateObject();

                    eoItem.SetProperty("CashJnlID", eoForCashJnl.PrimaryKeyValue);

                    eoItem.SetProperty("Amount", eo.GetProperty("RecAmount"));
                    eoItem.SetProperty("IncomeDate", curDate);
                    eoItem.SetProperty("GeneralTollID", Convert.ToInt32(eo.GetProperty("GeneralTollID")));

                    eoItem.SetProperty("LateFee", 0m);
                    // Marks the bill paid or partly paid and may set the line's LateFee, which
                    // SetTollTaxAmount then uses to split the tax.
                    CancelTollItem(eo.GetRelatedObject("GeneralTollID"), (decimal)eo.GetProperty("RecAmount"), curDate, eoItem, eoForCashJnl);
                    SetTollTaxAmount(eoItem.Context, eoItem);
                    Amount += (decimal)eo.GetProperty("RecAmount");
                    // The stamped CashjnlID is how CallBackTransfer later finds this receipt.
                    eo.SetProperty("CashjnlID", eoForCashJnl.PrimaryKeyValue);

                    eolTollListGeneral.Add(eo.GetRelatedObject("GeneralTollID"));
                }
                if (Convert.ToInt32(eo.GetProperty("MeterTollID")) > 0)
                {
                    EntityObject eoItem = EntityObjectFactory.GetInstance(this.Context, EntityID._MeterJnltoll).CreateObject();

                    eoItem.SetProperty("CashJnlID", eoForCashJnl.PrimaryKeyValue);

                    eoItem.SetProperty("Amount", eo.GetProperty("RecAmount"));
                    eoItem.SetProperty("IncomeDate", curDate);
                    eoItem.SetProperty("MeterTollID", Convert.ToInt32(eo.GetProperty("MeterTollID")));

                    eoItem.SetProperty("LateFee", 0m);
                    CancelTollItem(eo.GetRelatedObject("MeterTollID"), (decimal)eo.GetProperty("RecAmount"), curDate, eoItem, eoForCashJnl);
                    eo.SetProperty("CashjnlID", eoForCashJnl.PrimaryKeyValue);
                    SetTollTaxAmount(eoItem.Context, eoItem);
                    Amount += (decimal)eo.GetProperty("RecAmount");

                    eolTollListMeter.Add(eo.GetRelatedObject("MeterTollID"));
                }

                if (Convert.ToInt32(eo.GetProperty("TempTollID")) > 0)
                {
                    EntityObject eoItem = EntityObjectFactory.GetInstance(this.Context, EntityID._TempJnltoll).CreateObject();

                    eoItem.SetProperty("CashJnlID", eoForCashJnl.PrimaryKeyValue);

                    eoItem.SetProperty("Amount", eo.GetProperty("RecAmount"));
                    eoItem.SetProperty("IncomeDate", curDate);
                    eoItem.SetProperty("TempTollID", Convert.ToInt32(eo.GetProperty("TempTollID")));
                    eoItem.SetProperty("LateFee", 0m);
                    CancelTollItem(eo.GetRelatedObject("TempTollID"), (decimal)eo.GetProperty("RecAmount"), curDate, eoItem, eoForCashJnl);
                    Amount += (decimal)eo.GetProperty("RecAmount");

                    SetTollTaxAmount(eoItem.Context, eoItem);

                    eo.SetProperty("CashjnlID", eoForCashJnl.PrimaryKeyValue);
                    eolTollListTemp.Add(eo.GetRelatedObject("TempTollID"));
                }
            }

            // Invoices are looked up per bill kind, because GetPreInvoice uses a single entity ID
            // per call.
            if (eolTollListGeneral.Count > 0)
            {
                GetPreInvoice(eolTollListGeneral, ref strTaxNumber, ref strTaxNo, ref strTaxOr);
            }

            if (eolTollListMeter.Count > 0)
            {
                GetPreInvoice(eolTollListMeter, ref strTaxNumber, ref strTaxNo, ref strTaxOr);
            }

            if (eolTollListTemp.Count > 0)
            {
                GetPreInvoice(eolTollListTemp, ref strTaxNumber, ref strTaxNo, ref strTaxOr);
            }
            // Header TaxAmount becomes the sum of all line taxes of the three kinds.
            SetJnlSumTaxValue(this.Context, eoForCashJnl, false);

            eoForCashJnl.SetProperty("Amount", Amount);
            eoForCashJnl.SetProperty("Poundage", 0);
            eoForCashJnl.SetProperty("TaxNo", strTaxNo);
            eoForCashJnl.SetProperty("InvoiceNum", strTaxNumber);
            eoForCashJnl.SetProperty("TaxOr", strTaxOr);
            BaseFunc.WriteLog("流水销账", $"流水号：{eoList.GetProperty("TransNo")}，生成现金收款单成功：{String.Format("账单记录{0},付款方{1},金额{2} 生成现金收款单：{3}", eoList.GetProperty("TransNo"), eoList.GetProperty("CustomerName"), eoList.GetProperty("Amount"), eoForCashJnl.ToString())}");
            return String.Format("账单记录{0},付款方{1},金额{2} 生成现金收款单：{3}", eoList.GetProperty("TransNo"), eoList.GetProperty("CustomerName"), eoList.GetProperty("Amount"), eoForCashJnl.ToString());
        }

        /// <summary>
        /// Creates a check record for the current user and time, marked as checked, and stores its
        /// key in the CheckKey property of eo.
        /// </summary>
        internal static void Check(ObjectContext objContext, EntityObject eo, String CheckKey)
        {
            EntityObjectFactory eofCheck = EntityObjectFactory.GetInstance(objContext, EntityID._Check);
            EntityObject eoCheck = eofCheck.CreateObject();
            eoCheck.SetProperty("sysUserID", objContext.UserID);
            eoCheck.SetProperty("CheckDate", DateTime.Now);
            eoCheck.SetProperty("isCheck", true);
            eo.SetProperty(CheckKey, eoCheck.PrimaryKeyValue);
        }

        /// <summary>
        /// Applies Amount to one bill. It pays the bill in full when Amount covers the open
        /// balance, otherwise it raises ReceivedAmount. It also sets the line's LateFee to the part
        /// of the payment that goes beyond principal (Amount minus Discount) and has not already
        /// been taken as late fee on other journals. The line's LateFee is capped at the line
        /// amount.
        /// </summary>
        protected void CancelTollItem(EntityObject toll, decimal Amount, DateTime receDate, EntityObject item, EntityObject eoJnl)
        {
            bool b = false;
            // Open balance: ActualAmount minus ReceivedAmount, with a null received amount treated
            // as 0.
            decimal recAmount = Convert.ToDecimal(toll.GetProperty("ActualAmount")) - Convert.ToDecimal(BaseFunc.isNull(toll.GetProperty("ReceivedAmount"), 0));
            if (Amount < recAmount)
            {
                recAmount = Amount;
            }
            else
            {
                b = true;
            }
            // Full payment sets Received, the receive date and ReceivedAmount equal to
            // ActualAmount.
            if (b)
            {
                toll.SetProperty("Received", true);
                toll.SetProperty("ReceivedDate", receDate);
                toll.SetProperty("ReceivedAmount", toll.GetProperty("ActualAmount"));
                if ((bool)toll.GetProperty("TakeLateFee"))
                {
                    // A line covering the whole ActualAmount takes the bill's full LateFee. A
                    // partial final payment takes only the late fee still uncollected.
                    if ((decimal)item.GetProperty("Amount") == (decimal)toll.GetProperty("ActualAmount"))
                    {
                        item.SetProperty("LateFee", (decimal)toll.GetProperty("LateFee"));
                    }
                    else
                    {
                        decimal ReceivedAmount;
                        decimal ReceivedLateFee;
                        // Example: ActualAmount 110, Amount 100, Discount 0 and LateFee 10. A
                        // first payment of 60 is partial and covers principal only. A second
                        // payment of 50 pays in full, and its LateFee is 110 - 100 - 0 = 10.
                        GetReceived(toll, eoJnl, out ReceivedAmount, out ReceivedLateFee);
                        item.SetProperty("LateFee", (decimal)toll.GetProperty("ReceivedAmount") - ((decimal)toll.GetProperty("Amount") - (decimal)toll.GetProperty("Discount")) - ReceivedLateFee);
                        if (Convert.ToDecimal(item.GetProperty("LateFee")) > Convert.ToDecimal(item.GetProperty("Amount")))
                        {
                            item.SetProperty("LateFee", Convert.ToDecimal(item.GetProperty("Amount")));
                        }
                    }
                }
            }
            else
            {
                // Partial payment only raises ReceivedAmount. The late fee applies once the total
                // received passes the principal.
                toll.SetProperty("ReceivedAmount", (decimal)toll.GetProperty("ReceivedAmount") + recAmount);
                decimal ReceivedAmount;
                decimal ReceivedLateFee;
                GetReceived(toll, eoJnl, out ReceivedAmount, out ReceivedLateFee);
                // Example: principal 100, LateFee 10, earlier received 95 and a payment of 10.
                // Received becomes 105, so this line's LateFee is 5, less any late fee already
                // recorded elsewhere.
                if ((bool)toll.GetProperty("TakeLateFee") && Convert.ToDecimal(toll.GetProperty("LateFee")) > 0 && (decimal)toll.GetProperty("ReceivedAmount") > (decimal)toll.GetProperty("Amount") - (decimal)toll.GetProperty("Discount"))
                {
                    item.SetProperty("LateFee", (decimal)toll.GetProperty("ReceivedAmount") - ((decimal)toll.GetProperty("Amount") - (decimal)toll.GetProperty("Discount")) - ReceivedLateFee);
                    if (Convert.ToDecimal(item.GetProperty("LateFee")) > Convert.ToDecimal(item.GetProperty("Amount")))
                    {
                        item.SetProperty("LateFee", Convert.ToDecimal(item.GetProperty("Amount")));
                    }
                }
            }
        }

        /// <summary>
        /// Sums Amount and LateFee over every cash, bank and pre-receipt line that refers to the
        /// bill. A line belonging to eoJnl is left out when eoJnl's entity ID is 424, 425 or 746
        /// for the respective line kind. Other bill kinds leave both results at 0.
        /// </summary>
        public static void GetReceived(EntityObject toll, EntityObject eoJnl, out decimal receivedAmount, out decimal receivedLateFee)
        {
            receivedAmount = 0;
            receivedLateFee = 0;
            switch (toll.EntityMap.EntityID)
            {
                case 601:
                    #region 总表费用
                    {
                        EntityObjectFactory eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._GeneralJnltoll);
                        EntityObjectList arrLists;
                        // Only the cash-line query excludes eoJnl when its entity is 424. The bank
                        // and pre-receipt queries below use 425 and 746 the same way.
                        if (eoJnl.EntityMap.EntityID == 424)
                        {
                            arrLists = eoTollFactory.Find("GeneralTollID = {0} and CashJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("GeneralTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject a in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(a.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(a.GetProperty("LateFee"), 0m);
                        }

                        eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._GeneralBankJnltoll);
                        if (eoJnl.EntityMap.EntityID == 425)
                        {
                            arrLists = eoTollFactory.Find("GeneralTollID = {0} and BankJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("GeneralTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject b in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(b.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(b.GetProperty("LateFee"), 0m);

                        }
                        eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._GeneralPreJnltoll);
                        if (eoJnl.EntityMap.EntityID == 746)
                        {
                            arrLists = eoTollFactory.Find("GeneralTollID = {0} and PreJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("GeneralTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject c in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(c.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(c.GetProperty("LateFee"), 0m);
                        }
                    }
                    break;
                    #endregion
                case 602:
                    #region 分表费用
                    {
                        EntityObjectFactory eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._MeterJnltoll);
                        EntityObjectList arrLists;
                        if (eoJnl.EntityMap.EntityID == 424)
                        {
                            arrLists = eoTollFactory.Find("MeterTollID = {0} and CashJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("MeterTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject d in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(d.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(d.GetProperty("LateFee"), 0m);
                        }

                        eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._MeterBankJnltoll);
                        if (eoJnl.EntityMap.EntityID == 425)
                        {
                            arrLists = eoTollFactory.Find("MeterTollID = {0} and BankJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("MeterTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject e in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(e.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(e.GetProperty("LateFee"), 0m);

                        }
                        eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._MeterPreJnltoll);
                        if (eoJnl.EntityMap.EntityID == 746)
                        {
                            arrLists = eoTollFactory.Find("MeterTollID = {0} and PreJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("MeterTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject f in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(f.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(f.GetProperty("LateFee"), 0m);
                        }
                    }
                    break;
                    #endregion
                case 604:
                    #region 临时费用
                    {
                        EntityObjectFactory eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._TempJnltoll);
                        EntityObjectList arrLists;
                        if (eoJnl.EntityMap.EntityID == 424)
                        {
                            arrLists = eoTollFactory.Find("TempTollID = {0} and CashJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("TempTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject g in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(g.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(g.GetProperty("LateFee"), 0m);

                        }
                        eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._TempBankJnltoll);
                        if (eoJnl.EntityMap.EntityID == 425)
                        {
                            arrLists = eoTollFactory.Find("TempTollID = {0} and BankJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("TempTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject h in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(h.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(h.GetProperty("LateFee"), 0m);

                        }
                        eoTollFactory = EntityObjectFactory.GetInstance(eoJnl.Context, (int)EntityID._TempPreJnltoll);
                        if (eoJnl.EntityMap.EntityID == 746)
                        {
                            arrLists = eoTollFactory.Find("TempTollID = {0} and PreJnlID != {1}", new object[2] { toll.PrimaryKeyValue, eoJnl.PrimaryKeyValue });
                        }
                        else
                        {
                            arrLists = eoTollFactory.Find("TempTollID = {0}", new object[1] { toll.PrimaryKeyValue });
                        }
                        foreach (EntityObject j in arrLists)
                        {
                            receivedAmount = receivedAmount + (decimal)BaseFunc.isNull(j.GetProperty("Amount"), 0m);
                            receivedLateFee = receivedLateFee + (decimal)BaseFunc.isNull(j.GetProperty("LateFee"), 0m);

                        }
                    }
                    break;
                    #endregion
                // Entity 603 and any unknown bill kind return zeros.
                case 603:
                default:
                    break;
            }
        }
        /// <summary>
        /// Totals the TaxAmount of a journal's line kinds onto its header. Cash receipts and bank
        /// receipts write TaxAmount, and pre-receipts write SettledTaxAmount. Other entities are
        /// left unchanged.
        /// </summary>
        public static void SetJnlSumTaxValue(ObjectContext Context, EntityObject eoJnl, bool isModify)
        {
            decimal TAmount = 0;
            if (eoJnl.EntityMap.EntityID == (int)EntityID._CashJnl)
            {
                #region 现金收款单
                TAmount += GetDetailTax(eoJnl, (int)EntityID._GeneralJnltoll, isModify);
                TAmount += GetDetailTax(eoJnl, (int)EntityID._MeterJnltoll, isModify);
                TAmount += GetDetailTax(eoJnl, (int)EntityID._TempJnltoll, isModify);
                eoJnl.SetProperty("TaxAmount", TAmount);
                #endregion
            }

            if (eoJnl.EntityMap.EntityID == (int)EntityID._BankJnl)
            {
                #region 银行汇款单
                TAmount += GetDetailTax(eoJnl, (int)EntityID._GeneralBankJnltoll, isModify);
                TAmount += GetDetailTax(eoJnl, (int)EntityID._MeterBankJnltoll, isModify);
                TAmount += GetDetailTax(eoJnl, (int)EntityID._TempBankJnltoll, isModify);
                eoJnl.SetProperty("TaxAmount", TAmount);
                #endregion
            }

            if (eoJnl.EntityMap.EntityID == (int)EntityID._PreJnl)
            {
                #region 预收单
                TAmount += GetDetailTax(eoJnl, (int)EntityID._GeneralPreJnltoll, isModify);
                TAmount += GetDetailTax(eoJnl, (int)EntityID._MeterPreJnltoll, isModify);
                TAmount += GetDetailTax(eoJnl, (int)EntityID._TempPreJnltoll, isModify);
                eoJnl.SetProperty("SettledTaxAmount", TAmount);
                #endregion
            }
        }

        /// <summary>
        /// Sums TaxAmount over the journal's children of one kind, treating null as 0. With
        /// isModify true, only children whose integer key is zero or negative count.
        /// </summary>
        private static decimal GetDetailTax(EntityObject eoJnl, int EntityID, bool isModify)
        {
            decimal TaxAmount = 0;

            foreach (EntityObject eot in eoJnl.GetChildEntityObjects(EntityID))
            {
                if (!isModify || (int)eot.PrimaryKeyValue <= 0)
                {
                    TaxAmount += Convert.ToDecimal(BaseFunc.isNull(eot.GetProperty("TaxAmount"), 0));
                }
            }

            return TaxAmount;
        }

        /// <summary>
        /// Returns the tax contained in a tax-inclusive amount: amount × rate/100 ÷ (100 +
        /// rate)/100, rounded to two places away from zero. Example: 113 at 13 gives 113 × 0.13 /
        /// 1.13 = 13.00.
        /// </summary>
        public static decimal GetTollTaxAmount(decimal amount, decimal TaxRate, int digist)
        {
            return Math.Round(amount * (TaxRate / 100) / ((100 + TaxRate) / 100), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Sets TaxAmount on a bill, a journal line or a pre-receipt item. When a late-fee tax rate
        /// is configured (profile 530 for the customer's organisation) and a late fee is present,
        /// the late fee is taxed at that rate and the rest at the bill's rate. Journal lines read
        /// the rate from their bill and skip silently when the bill is missing.
        /// </summary>
        public static void SetTollTaxAmount(ObjectContext Context, EntityObject eoToll)
        {
            decimal LateFeeTaxRate = 0;
            object objSP = null;
            switch (eoToll.EntityMap.EntityID)//根据费用分类计算税额
            {
                case (int)EntityID._GeneralToll:
                case (int)EntityID._MeterToll:
                case (int)EntityID._TempToll:
                    #region general toll
                    // The profile value is read per customer organisation. Unparseable text leaves
                    // the late-fee rate at 0, which disables the split.
                    objSP = SystemProfile.GetSystemProfileValueByID(Context, 530, (int)eoToll.GetRelatedObject("CustomerID").GetProperty("OrganizationID"));
                    if (objSP != null && objSP.ToString() != "")
                    {
                        try { LateFeeTaxRate = Convert.ToDecimal(objSP); }
                        catch { }
                    }

                    // Bills split only when TakeLateFee is also set. Example: ActualAmount 113
                    // including LateFee 10.6, at rates 13 and 6, gives 11.78 + 0.60 = 12.38.
                    if (LateFeeTaxRate > 0 && (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m) > 0 && (bool)eoToll.GetProperty("TakeLateFee"))
                    {
                        eoToll.SetProperty("TaxAmount",
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("ActualAmount"), 0m) - (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m),
                                                             (decimal)BaseFunc.isNull(eoToll.GetProperty("TaxRate"), 0m), 2) +
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m), LateFeeTaxRate, 2));
                        return;
                    }
                    else
                    {
                        eoToll.SetProperty("TaxAmount",
                                        GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("ActualAmount"), 0m),
                                                        (decimal)BaseFunc.isNull(eoToll.GetProperty("TaxRate"), 0m), 2));
                        return;
                    }
                #endregion
                // Journal lines are taxed on their own Amount and LateFee, using the TaxRate of
                // the bill found through the view.
                case (int)EntityID._GeneralJnltoll:
                case (int)EntityID._GeneralBankJnltoll:
                case (int)EntityID._GeneralPreJnltoll:
                    EntityObjectFactory eoTempFactory1 = EntityObjectFactory.GetInstance(Context, (int)EntityID._GeneralToll);
                    eoTempFactory1.IsGetView = true;
                    EntityObject eoTemp1 = eoTempFactory1.FindObject(eoToll.GetProperty("GeneralTollID"));
                    if (eoTemp1 == null)
                    {
                        return;
                    }
                    #region general toll
                    objSP = SystemProfile.GetSystemProfileValueByID(Context, 530, (int)(eoTemp1.GetRelatedObject("CustomerID").GetProperty("OrganizationID")));
                    if (objSP != null && objSP.ToString() != "")
                    {
                        try { LateFeeTaxRate = Convert.ToDecimal(objSP); }
                        catch { }
                    }
                    // Unlike bills, lines split without checking TakeLateFee. A positive LateFee
                    // on the line is enough.
                    if (LateFeeTaxRate > 0 && (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m) > 0)
                    {
                        eoToll.SetProperty("TaxAmount",
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("Amount"), 0m) - (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m),
                                                             (decimal)BaseFunc.isNull(eoTemp1.GetProperty("TaxRate"), 0m), 2) +
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m), LateFeeTaxRate, 2));
                        return;
                    }
                    else
                    {
                        eoToll.SetProperty("TaxAmount",
                                        GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("Amount"), 0m),
                                                        (decimal)BaseFunc.isNull(eoTemp1.GetProperty("TaxRate"), 0m), 2));
                        return;
                    }
                #endregion
                case (int)EntityID._MeterJnltoll:
                case (int)EntityID._MeterBankJnltoll:
                case (int)EntityID._MeterPreJnltoll:
                    EntityObjectFactory eoTempFactory2 = EntityObjectFactory.GetInstance(Context, (int)EntityID._MeterToll);
                    eoTempFactory2.IsGetView = true;
                    EntityObject eoTemp2 = eoTempFactory2.FindObject(eoToll.GetProperty("MeterTollID"));
                    if (eoTemp2 == null)
                    {
                        return;
                    }
                    #region general toll
                    objSP = SystemProfile.GetSystemProfileValueByID(Context, 530, (int)(eoTemp2.GetRelatedObject("CustomerID").GetProperty("OrganizationID")));
                    if (objSP != null && objSP.ToString() != "")
                    {
                        try { LateFeeTaxRate = Convert.ToDecimal(objSP); }
                        catch { }
                    }
                    if (LateFeeTaxRate > 0 && (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m) > 0)
                    {
                        eoToll.SetProperty("TaxAmount",
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("Amount"), 0m) - (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m),
                                                             (decimal)BaseFunc.isNull(eoTemp2.GetProperty("TaxRate"), 0m), 2) +
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m), LateFeeTaxRate, 2));
                        return;
                    }
                    else
                    {
                        eoToll.SetProperty("TaxAmount",
                                        GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("Amount"), 0m),
                                                        (decimal)BaseFunc.isNull(eoTemp2.GetProperty("TaxRate"), 0m), 2));
                        return;
                    }
                #endregion
                case (int)EntityID._TempJnltoll:
                case (int)EntityID._TempBankJnltoll:
                case (int)EntityID._TempPreJnltoll:
                    EntityObjectFactory eoTempFactory3 = EntityObjectFactory.GetInstance(Context, (int)EntityID._TempToll);
                    eoTempFactory3.IsGetView = true;
                    EntityObject eoTemp3 = eoTempFactory3.FindObject(eoToll.GetProperty("TempTollID"));
                    if (eoTemp3 == null)
                    {
                        return;
                    }
                    #region general toll
                    objSP = SystemProfile.GetSystemProfileValueByID(Context, 530, (int)(eoTemp3.GetRelatedObject("CustomerID").GetProperty("OrganizationID")));
                    if (objSP != null && objSP.ToString() != "")
                    {
                        try { LateFeeTaxRate = Convert.ToDecimal(objSP); }
                        catch { }
                    }
                    if (LateFeeTaxRate > 0 && (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m) > 0)
                    {
                        eoToll.SetProperty("TaxAmount",
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("Amount"), 0m) - (decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m),
                                                             (decimal)BaseFunc.isNull(eoTemp3.GetProperty("TaxRate"), 0m), 2) +
                                             GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("LateFee"), 0m), LateFeeTaxRate, 2));
                        return;
                    }
                    else
                    {
                        eoToll.SetProperty("TaxAmount",
                                        GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("Amount"), 0m),
                                                        (decimal)BaseFunc.isNull(eoTemp3.GetProperty("TaxRate"), 0m), 2));
                        return;
                    }
                #endregion
                // Pre-receipt items use their own Amount and TaxRate, with no late-fee split.
                case (int)EntityID._PreJnlItem:
                    eoToll.SetProperty("TaxAmount", GetTollTaxAmount((decimal)BaseFunc.isNull(eoToll.GetProperty("Amount"), 0m), (decimal)BaseFunc.isNull(eoToll.GetProperty("TaxRate"), 0m), 2));
                    break;
                // Any other entity is left unchanged.
                default:
                    return;
            }
        }



        #endregion
    }
}
