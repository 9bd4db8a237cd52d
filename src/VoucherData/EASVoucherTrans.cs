/*
 * Exports generated accounting vouchers to a remote ledger web service, records them locally, and
 * can later delete or check them remotely. The public TransToEAS overloads all reach the
 * dictionary-and-flag overload. That overload gets VoucherBill objects from a VoucherData instance
 * and hands them to the private list overload. The list overload logs in, turns each bill into
 * request rows with GetEASVoucher, imports them, reads the reply with GetVoucherInfoByMsg and
 * stores the results through SaveVoucher. CancelVoucher and CheckVoucher read local voucher rows,
 * log in, call the service once per voucher, then write back through DelVoucher or
 * SaveCheckVoucher. Login must run first, because it fills the session id and cookie fields that
 * every later proxy copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.Common.Voucher;
using Jallevex.RemoteObject;
using System.Data;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Holds one login session per instance. Login stores the session id and cookies in the fields
    /// below, and every ledger proxy built afterwards copies them, so each service call made by an
    /// instance goes out under the most recent successful login.
    /// </summary>
    public class EASVoucherTrans :RuntimeBusiLogic, IAutoVoucherExport
    {
        /// <summary>
        /// Result of the generate path only. The dictionary-and-flag overload replaces it with a
        /// new dictionary on every call, and the private list overload fills its Status, LogInfo
        /// and Exception keys. CancelVoucher and CheckVoucher build and return their own local
        /// dictionaries instead.
        /// </summary>
        protected Dictionary<string, object> result;
        /// <summary>
        /// Stays empty until Login succeeds. Each proxy copies it into its custom SOAP header, so a
        /// call made before a successful login sends an empty session id.
        /// </summary>
        private string SessionID = "";
        /// <summary>
        /// The same container is handed to the login proxy and to every ledger proxy, so cookies
        /// set by the login reply travel with the later import, delete and check calls.
        /// </summary>
        private System.Net.CookieContainer cookieContainer = new System.Net.CookieContainer();
        /// <summary>
        /// Holds the login reply. It is overwritten by each Login call and set to null when the
        /// login call throws.
        /// </summary>
        Jallevex.ExportFinance.Data.EASLogin.WSContext wsContext;
        /// <summary>
        /// Passes a null entity object, which the four-argument overload turns into isNeedCheck =
        /// true.
        /// </summary>
        public Dictionary<string, object> TransToEAS(int TemplateID, int OrgID, ArrayList arrBills)
        {
            return TransToEAS(TemplateID, OrgID, arrBills, null);
        }


        /// <summary>
        /// The call below resolves to the dictionary-and-flag overload, because true only fits a
        /// bool parameter. The bill map handed on to GetVoucherData is therefore null, and checking
        /// is on.
        /// </summary>
        public Dictionary<string, object> TransVoucher(int TemplateID, int OrgID )
        {
            return TransToEAS(TemplateID, OrgID, null, true);
        }

        /// <summary>
        /// Wraps a flat bill list into the map shape the main overload expects. The key is the
        /// entity ID of the template's business type.
        /// </summary>
        public Dictionary<string, object> TransToEAS(int TemplateID, int OrgID, ArrayList arrBills, EntityObject eo)
        {
            // Loads the voucher template by ID. Its VoucherBizTypeID relation supplies the entity
            // ID that keys the bill map.
            EntityObject eoTemplate = EntityObjectFactory.GetInstance(this.Context, 2274488).FindObject(TemplateID);
            int BizTypeID = Convert.ToInt32(eoTemplate.GetRelatedObject("VoucherBizTypeID").GetProperty("EntityID"));
            EntityObject eoTempPort = eoTemplate.GetRelatedObject("VoucherPortSetID");

            // Every bill goes under a single key. For example, a template whose business type has
            // EntityID 12, with bills 5 and 7, gives the map {12: [5, 7]}.
            Dictionary<int, List<int>> lstBills = new Dictionary<int, List<int>>();
            List<int> lstTmpBills = new List<int>();
            // Each element is unboxed to int, so the list must hold only boxed ints. A null list
            // throws here before anything is sent.
            foreach (int id in arrBills)
            {
                lstTmpBills.Add(id);
            }
            lstBills[BizTypeID] = lstTmpBills;
            BaseFunc.WriteLog ("VoucherBegin");
            // Checking is on only when no entity object was supplied: a null eo gives true, and
            // any non-null eo gives false.
            return TransToEAS(TemplateID, OrgID, lstBills, eo != null ? false : true);
        }

        public Dictionary<string, object> TransToEAS(int TemplateID, int OrgID, Dictionary<int, List<int>> lstBils)
        {
            return TransToEAS(TemplateID, OrgID, lstBils, true);
        }

       

        /// <summary>
        /// Resets the shared result, then builds bills through VoucherData. If at least one bill
        /// comes back, the private overload sends them and fills the result. Otherwise the result
        /// is Failed, with one exception under key "0".
        /// </summary>
        public Dictionary<string, object> TransToEAS(int TemplateID, int OrgID, Dictionary<int, List<int>> lstBils, bool  isNeedCheck)
        {
            result = new Dictionary<string, object>();
            // The instance is created through the base class by assembly and type name, not with
            // new. The cast throws if the created object is not a VoucherData.
            VoucherData trans = (VoucherData)base.CreateInstance("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.VoucherData.VoucherData");
            // The flag is assigned before GetVoucherData is called, so that call sees the chosen
            // value.
            trans.IsNeedCheck = isNeedCheck;
            List<VoucherBill> vouchers = trans.GetVoucherData(TemplateID, OrgID, lstBils);
            BaseFunc.WriteLog("VoucherData");
            if (vouchers != null && vouchers.Count > 0)
            {

                 // This overload returns nothing. It writes into the result field, which is the
                 // same dictionary returned below.
                 TransToEAS( vouchers, TemplateID);
            }
            else 
            {
                // Exceptions are key/message pairs. Key "0" marks errors that belong to no single
                // voucher, while per-voucher errors are keyed by that voucher's reference text.
                List<KeyValuePair<string, string>> exceptions = new List<KeyValuePair<string, string>>();
                result["Status"] = "Failed";
                exceptions.Add(new KeyValuePair<string, string>("0", "未找到凭证数据!"));
                result["Exception"] = exceptions;
            }
            return result;
        }

        #region 删除凭证

        /// <summary>
        /// Takes local voucher record IDs. It rejects empty input and loads the rows. It refuses
        /// the whole request if any voucher lies outside its organization's current period. It then
        /// logs in with the settings of the first ID's template, deletes each voucher remotely, and
        /// removes local records only for the vouchers actually deleted. Status is OK when at least
        /// one delete succeeded.
        /// </summary>
        public Dictionary<string, object> CancelVoucher(List<int> lsVoucher)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            List<KeyValuePair<string, string>> exceptions = new List<KeyValuePair<string, string>>();
            // Empty input returns Failed at once, without a database query or a login.
            if (lsVoucher.Count == 0)
            {
                result["Status"] = "Failed";
                exceptions.Add(new KeyValuePair<string, string>("0", "要删除的凭证为空"));
                result["Exception"] = exceptions;
                return result;
            }
            int iNum = 0;
            // IDs with no matching row are simply absent, so tDatas can be shorter than lsVoucher.
            // LogInfo still counts from lsVoucher.Count: with 3 IDs, 2 found and 2 deleted, it
            // reports 2 successes and 1 failure.
            List<ShareCenter.easVoucher> tDatas = GetCancelTransData(lsVoucher);
            if (tDatas.Count == 0)
            {
                result["Status"] = "Failed";
                // The list is stored before the message is added. It is the same list object, so
                // the message still appears in the returned result.
                result["Exception"] = exceptions;
                exceptions.Add(new KeyValuePair<string, string>("0", "要删除的凭证为空"));
                return result;
            }

            // Stops at the first voucher whose year or month differs from its organization's
            // current period start, looked up with the "PMS" key. No remote call has happened yet,
            // so nothing is deleted in that case. Month text has no leading zero on both sides of
            // the comparison.
            foreach (ShareCenter.easVoucher voucher in tDatas)
            {
                DateTime dateCurPeriod = new DateTime();
                dateCurPeriod = BaseFunc.GetCurPeriodBeginDate(Context, Convert.ToInt32(voucher.OrgID), "PMS");
                if (dateCurPeriod.Year.ToString() != voucher.Year || dateCurPeriod.Month.ToString() != voucher.Month.ToString())
                {
                    result["Status"] = "Failed";
                    result["Exception"] = exceptions;
                    exceptions.Add(new KeyValuePair<string, string>("0", "凭证不在当期，不能撤回"));
                    return result;
                }
            }
            // The template and port settings come from the first ID only. Every voucher in the
            // request is deleted through that one server.
            EntityObject eoVouc = EntityObjectFactory.GetInstance(Context, 2274356).FindObject(lsVoucher[0]);
            EntityObject eoTemplate = EntityObjectFactory.GetInstance(this.Context, 2274488).FindObject(eoVouc.GetProperty("VoucherTemplateID"));
            int BizTypeID = Convert.ToInt32(eoTemplate.GetRelatedObject("VoucherBizTypeID").GetProperty("EntityID"));
            EntityObject eoTempPort = eoTemplate.GetRelatedObject("VoucherPortSetID");
            string strMsg = "";
            // Login fills SessionID and the cookie container that DelteEasVoucher reads. On
            // failure strMsg carries the reason, and no voucher is touched.
            if (!Login(eoTempPort.GetProperty("URL").ToString(), eoTempPort.GetProperty("User").ToString(), eoTempPort.GetProperty("Pwd").ToString(), eoTempPort.GetProperty("SlName").ToString(), eoTempPort.GetProperty("DCName").ToString(), "L2", (int)eoTempPort.GetProperty("DBType"), "BaseDB", ref strMsg))
            {
                result["Status"] = "Failed";
                exceptions.Add(new KeyValuePair<string, string>("0", "登录失败" + strMsg));
                result["Exception"] = exceptions;
                return result;
            }
            foreach (ShareCenter.easVoucher voucher in tDatas)
            {
                // A return of 0 means deleted. Abstract is reused as a marker, and DelVoucher
                // later selects only rows carrying "IsDelete".
                int iRet = DelteEasVoucher(voucher, eoTempPort);
                if (iRet == 0)
                {
                    iNum++;
                    voucher.Abstract = "IsDelete";
                }
                else
                {
                    voucher.VoucherNo = "";
                    // The message is the voucher number text, a colon, the numeric code and
                    // GetErrorResult's text for that code. For example, code 10003 produces
                    // ":10003" followed by that code's message.
                    exceptions.Add(new KeyValuePair<string, string>(voucher.RefInfo, voucher.VoucherNo + ":" + iRet.ToString() + GetErrorResult(iRet)));
                }
            }
            // Reports the expected count, the successes, and the failures, which are computed as
            // input count minus successes.
            result["LogInfo"] = string.Format("预计删除凭证数:{0}，成功:{1},失败：{2}", lsVoucher.Count, iNum, lsVoucher.Count - iNum);
            result["Exception"] = exceptions;
            if (iNum > 0)
            {
                result["Status"] = "OK";
                // Local cleanup runs only when something was deleted remotely, and then only for
                // the vouchers marked IsDelete.
                DelVoucher(tDatas);
            }
            else
            {
                result["Status"] = "Failed";
            }
            return result;
        }

        /// <summary>
        /// Maps the delete service's numeric codes 10000 to 10006 to fixed messages. Every other
        /// value falls to the default text.
        /// </summary>
        private string GetErrorResult(int Ret)
        {

            switch (Ret)
            {
                case 10000:
                    return "公司编码不能为空";
                case 10001:
                    return "未找到公司编码";
                case 10002:
                    return "期间输入格式不正确";
                case 10003:
                    return "凭证号不能为空";
                case 10004:
                    return "参考消息不能为空";
                case 10005:
                    return "未找到此凭证或凭证已被删除";
                case 10006:
                    return "凭证删除失败";
                default:
                    return "其他错误";
            }
        }

        /// <summary>
        /// For each voucher marked Checked, finds the local record whose GroupFlag equals the
        /// reference text and writes the number returned by the check into VoucherNum. FindFirst
        /// updates only one record per reference. One SaveChanges at the end commits all of them.
        /// </summary>
        private void SaveCheckVoucher(List<ShareCenter.easVoucher> lsVouchers)
        {
            StringBuilder strSql = new StringBuilder();
            EntityObjectFactory voucherFac = EntityObjectFactory.GetInstance(this.Context, 2274356);
            
            foreach (ShareCenter.easVoucher v in lsVouchers.Where(v=>v.Abstract=="Checked"))
            {
                EntityObject eoVoucher = voucherFac.FindFirst(" GroupFlag={0}", v.RefInfo);
                if (eoVoucher != null)
                {
                    eoVoucher.SetProperty("VoucherNum", v.VoucherNo);
                }
            }
            this.Context.SaveChanges();
        }
        /// <summary>
        /// Builds one SQL batch for every voucher marked IsDelete. The batch first resets the
        /// transfer column on the linked source rows of each entity type, then deletes the link
        /// rows, items, bodies and the header. The reset joins through jzExTransBillls, so it must
        /// come before those link rows are deleted. Items are removed through their body join
        /// before the bodies go.
        /// </summary>
        private void DelVoucher(List<ShareCenter.easVoucher> lsVouchers)
        {
            StringBuilder strSql = new StringBuilder();
            EntityObjectFactory voucherFac = EntityObjectFactory.GetInstance(this.Context, 2274356);
            
            foreach (ShareCenter.easVoucher v in lsVouchers.Where (v=>v.Abstract=="IsDelete"))
            {
                EntityObject eoVoucher = voucherFac.FindFirst(" GroupFlag={0}", v.RefInfo);
                if (eoVoucher != null)
                {
                    // Lists each distinct source entity type linked to this voucher. One reset
                    // statement is written per type.
                    var dtEntity =  BaseFunc.GetData(Context, string.Format("select EntityID from jzExTransBillls where EXVoucherID={0} group by EntityID", eoVoucher.PrimaryKeyValue));
                    foreach (DataRow dr in dtEntity.Rows)
                    {
                        int iEntityID = Convert.ToInt32(dr["EntityID"]);
                        // The table name comes from GetTableName and the column from GetTransCol
                        // for that entity. The a.ID>0 filter drops link rows whose left join found
                        // no source row.
                        strSql.AppendLine(string.Format(@" update a set {1}=0  from jzExTransBillls t  left join {0}  a on t.EntityID={2} and t.BillID=a.ID 
                            where t.EXVoucherID={3} and a.ID>0",BaseFunc.GetTableName(Context,iEntityID),BaseFunc.GetTransCol(iEntityID),iEntityID,eoVoucher.PrimaryKeyValue));
                    }
                    strSql.AppendLine(string.Format(@"delete from jzExTransBillls where EXVoucherID={0}
                    delete a from jzjzExVoucherItem a left join jzExVoucherBody b on a.ExVoucherBodyID=b.ID where b.EXVoucherID={0}
                    delete from jzExVoucherBody where ExVoucherID={0}
                    delete from jzExVoucher where ID={0}


", eoVoucher.PrimaryKeyValue));
                }
            }
            
            // When no voucher matched, no batch is sent.
            if (strSql.Length > 0)
            {
                Jallevex.DAL.NativeQuery nExec = new Jallevex.DAL.SqlNativeQuery();
                NativeQueryCommand command = new NativeQueryCommand();
                command.CommandText = strSql.ToString();
                nExec.ExecuteNonQuery(Context.ConnectionString, command);
            }
        }

        #endregion 删除凭证

        #region 校验凭证
        /// <summary>
        /// Follows the same shape as CancelVoucher but without the period check. Each voucher is
        /// checked remotely by organization, year, month, reference text and debit total. A reply
        /// without the error markers is taken as the ledger's voucher number and saved locally.
        /// </summary>
        public Dictionary<string, object> CheckVoucher(List<int> lsVoucher)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            List<KeyValuePair<string, string>> exceptions = new List<KeyValuePair<string, string>>();
            if (lsVoucher.Count == 0)
            {
                result["Status"] = "Failed";
                exceptions.Add(new KeyValuePair<string, string>("0", "要校验的凭证为空"));
                result["Exception"] = exceptions;
                return result;
            }
            int iNum = 0;
            List<ShareCenter.easVoucher> tDatas = GetCheckVoucherData(lsVoucher);
            if (tDatas.Count == 0)
            {
                result["Status"] = "Failed";
                result["Exception"] = exceptions;
                exceptions.Add(new KeyValuePair<string, string>("0", "要校验的凭证为空"));
                return result;
            }

           
            EntityObject eo = EntityObjectFactory.GetInstance(this.Context, 2274356).FindObject(lsVoucher[0]);
            EntityObject eoVoucT = EntityObjectFactory.GetInstance(this.Context, 2274488).FindObject(eo.GetProperty("VoucherTemplateID"));
            int BizTypeID = Convert.ToInt32(eoVoucT.GetRelatedObject("VoucherBizTypeID").GetProperty("EntityID"));
            EntityObject eoPort = eoVoucT.GetRelatedObject("VoucherPortSetID");
            string strMsg = "";
            if (!Login(eoPort.GetProperty("URL").ToString(), eoPort.GetProperty("User").ToString(), eoPort.GetProperty("Pwd").ToString(), eoPort.GetProperty("SlName").ToString(), eoPort.GetProperty("DCName").ToString(), "L2", (int)eoPort.GetProperty("DBType"), "BaseDB", ref strMsg))
            {
                result["Status"] = "Failed";
                exceptions.Add(new KeyValuePair<string, string>("0", "登录失败" + strMsg));
                result["Exception"] = exceptions;
                return result;
            }
            foreach (ShareCenter.easVoucher voucher in tDatas)
            {
                string strRet = CheckEasVoucher(voucher, eoPort);
                // A reply containing "#0001", "#0002" or "#1001" anywhere counts as a failure. Any
                // other reply, including an empty one, counts as success and is stored verbatim as
                // the voucher number.
                if (strRet.IndexOf("#0001") >= 0 || strRet.IndexOf("#0002") >= 0 || strRet.IndexOf("#1001") >= 0)
                {
                    voucher.VoucherNo = "";
                    exceptions.Add(new KeyValuePair<string, string>(voucher.RefInfo, voucher.VoucherNo + ":" + strRet.ToString() ));
                }
                else
                {
                    voucher.VoucherNo = strRet;
                    iNum++;
                    voucher.Abstract = "Checked";
                }
            }
            result["LogInfo"] = string.Format("预计检验凭证数:{0}，成功:{1},失败：{2}", lsVoucher.Count, iNum, lsVoucher.Count - iNum);
            result["Exception"] = exceptions;
            if (iNum > 0)
            {
                result["Status"] = "OK";
                // Only vouchers marked Checked are written back.
                SaveCheckVoucher(tDatas);
            }
            else
            {
                result["Status"] = "Failed";
            }
            return result;
        }
        #endregion 校验凭证

        #region 从公共程序获取数据
        /// <summary>
        /// Returns one row per voucher, with the debit amounts of its body rows summed. The total
        /// is carried as text in BillNo, and CheckEasVoucher parses it back to a double.
        /// </summary>
        private List<ShareCenter.easVoucher> GetCheckVoucherData(List<int> lsTransIds)
        {
            List<ShareCenter.easVoucher> lsTransData = new List<ShareCenter.easVoucher>();
            // The IDs are joined into an IN list. Both callers return on an empty list before
            // reaching this query, so the list is never empty here.
            string strSql = string.Format(@"SELECT a.OrganizationID,a.OrgCode,a.Year,a.Period,a.VoucherNum,a.GroupFlag,Sum(b.DebitAmount) as Amount FROM jzExVoucher a
          left join jzExVoucherBody b on a.id=b.ExVoucherID  
        
                 WHERE a.ID IN ({0}) group by a.OrganizationID, a.OrgCode,a.Year,a.Period,a.VoucherNum,a.GroupFlag  ",
                string.Join(",", lsTransIds.ToArray()));

            DataTable data = BaseFunc.GetData(Context, strSql);
            if (data != null && data.Rows.Count > 0)
            {
                foreach (DataRow dr in data.Rows)
                {
                    ShareCenter.easVoucher  info = new ShareCenter.easVoucher();
                    info.OrgID = dr["OrganizationID"].ToString ();
                    info.OrgCode = Convert.ToString(dr["OrgCode"]);
                    info.Year = Convert.ToString(dr["Year"]);
                    // Derives the month by removing the year text from Period and parsing the
                    // rest, which drops any leading zero: a month part "07" becomes "7". Replace
                    // removes every occurrence of the year text, not just a leading one.
                    info.Month =Convert.ToInt32( Convert.ToString(dr["Period"]).Replace(info.Year, "")).ToString();
                    info.VoucherNo = Convert.ToString(dr["VoucherNum"]);
                    info.RefInfo = Convert.ToString(dr["GroupFlag"]);
                    // BillNo holds the summed debit amount, not a bill number.
                    info.BillNo = Convert.ToString(dr["Amount"]);
                    
                    
                    lsTransData.Add(info);
                }
            }
            return lsTransData;

        }

        /// <summary>
        /// Loads full voucher rows for deletion. Unlike the check query, the month here comes from
        /// the Date column, not from Period.
        /// </summary>
        private List<ShareCenter.easVoucher> GetCancelTransData(List<int> lsTransIds)
        {
            List<ShareCenter.easVoucher> lsTransData = new List<ShareCenter.easVoucher>();
            string strSql = string.Format("SELECT * FROM jzExVoucher WHERE ID IN ({0})",
                string.Join(",", lsTransIds.ToArray()));

            DataTable data = BaseFunc.GetData(Context, strSql);
            if (data != null && data.Rows.Count > 0)
            {
                foreach (DataRow dr in data.Rows)
                {
                    ShareCenter.easVoucher info = new ShareCenter.easVoucher();
                    info.OrgCode = Convert.ToString(dr["OrgCode"]);
                    info.Year = Convert.ToString(dr["Year"]);
                    // Month text has no leading zero. DelteEasVoucher pads it, and CancelVoucher
                    // compares it against the current period's month.
                    info.Month = Convert.ToDateTime(dr["Date"]).Month.ToString();
                    info.VoucherNo = Convert.ToString(dr["VoucherNum"]);
                    info.RefInfo = Convert.ToString(dr["GroupFlag"]);
                    info.OrgID = Convert.ToInt32(dr["OrganizationID"]).ToString();
                    lsTransData.Add(info);
                }
            }
            return lsTransData;

        }
        #endregion 从公共程序获取数据
        #region EAS接口


        /// <summary>
        /// Builds a ledger proxy bound to the current session and asks it to delete one voucher.
        /// The period is sent as year, a dot and a two-digit month: month "3" becomes "03". The
        /// service's numeric result is returned unchanged.
        /// </summary>
        private int DelteEasVoucher(ShareCenter.easVoucher voucher, EntityObject eoPort)
        {
            Jallevex.ExportFinance.Data.EASPort.WSGLWebServiceFacadeSrvProxyService wsPort = new Jallevex.ExportFinance.Data.EASPort.WSGLWebServiceFacadeSrvProxyService();
            wsPort.Url = string.Format("http://{0}/ormrpc/services/WSGLWebServiceFacade", eoPort.GetProperty("URL").ToString());
            if (eoPort.GetProperty("URL").ToString().ToLower().EndsWith("services") && eoPort.GetProperty("URL").ToString().ToLower().StartsWith("http"))
            {
                wsPort.Url = string.Format("{0}/WSGLWebServiceFacade", eoPort.GetProperty("URL").ToString());
            }
            wsPort.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
            // These ServicePointManager settings are process-wide. They affect every HTTP
            // connection in the process, not just this proxy. The body is sent without waiting for
            // a 100-Continue reply.
            System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            System.Net.ServicePointManager.Expect100Continue = false;
            // Reusing the shared cookies and session id ties this call to the last successful
            // Login.
            wsPort.CookieContainer = cookieContainer;
            wsPort.custSoapHeader = new EASService.Model.CustomSoapHeader();
            wsPort.custSoapHeader.SessionId = SessionID;
            BaseFunc.WriteLog(string.Format("删除凭证请求， 公司：{0} 期间：{1}.{2} 凭证号:{3} 参考信息:{4}", voucher.OrgCode, voucher.Year, voucher.Month.PadLeft(2, '0'), voucher.VoucherNo, voucher.RefInfo));
               
            return wsPort.deleteVoucher(voucher.OrgCode, string.Format("{0}.{1}", voucher.Year, voucher.Month.PadLeft(2, '0')), voucher.VoucherNo, voucher.RefInfo);
        }

        /// <summary>
        /// Asks the service to check one voucher and returns its reply text. Year and month are
        /// parsed to ints and the amount text to a double, so non-numeric text throws here. No
        /// Timeout is set, unlike the import proxy.
        /// </summary>
        private string CheckEasVoucher(ShareCenter.easVoucher voucher, EntityObject eoPort)
        {
            Jallevex.ExportFinance.Data.EASPort.WSGLWebServiceFacadeSrvProxyService wsPort = new Jallevex.ExportFinance.Data.EASPort.WSGLWebServiceFacadeSrvProxyService();
            wsPort.Url = string.Format("http://{0}/ormrpc/services/WSGLWebServiceFacade", eoPort.GetProperty("URL").ToString());
            if (eoPort.GetProperty("URL").ToString().ToLower().EndsWith("services") && eoPort.GetProperty("URL").ToString().ToLower().StartsWith("http"))
            {
                wsPort.Url = string.Format("{0}/WSGLWebServiceFacade", eoPort.GetProperty("URL").ToString());
            }
            System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            System.Net.ServicePointManager.Expect100Continue = false;
            wsPort.CookieContainer = cookieContainer;
            wsPort.custSoapHeader = new EASService.Model.CustomSoapHeader();
            wsPort.custSoapHeader.SessionId = SessionID;
            BaseFunc.WriteLog(string.Format("检验凭证请求， 公司：{0} 年度：{1}期间：{2}  参考信息:{3} 金额:{4}", voucher.OrgCode, voucher.Year, voucher.Month, voucher.RefInfo, voucher.BillNo));
            return wsPort.checkVoucher(voucher.OrgCode, Convert.ToInt32(voucher.Year), Convert.ToInt32(voucher.Month), voucher.RefInfo, Convert.ToDouble(voucher.BillNo));
        }
        #endregion EAS接口
        #region 生成EAS凭证
        /// <summary>
        /// Logs in once and builds one proxy for all bills. For each bill it builds request rows,
        /// imports them and parses the first reply string. A bill that fails is recorded and the
        /// loop moves on. Afterwards the bills are stored locally and the result is filled. Any
        /// exception outside the per-bill try is logged with its stack trace and rethrown as a new
        /// exception carrying only the message.
        /// </summary>
        private void TransToEAS(List<VoucherBill> vouchers, int TemplateID)
        {
            try
            {
                
                EntityObject eoTemplate = EntityObjectFactory.GetInstance(this.Context, 2274488).FindObject(TemplateID);
                int BizTypeID = Convert.ToInt32(eoTemplate.GetRelatedObject("VoucherBizTypeID").GetProperty("EntityID"));
                EntityObject eoPort = eoTemplate.GetRelatedObject("VoucherPortSetID");

                string strMsg = "";
                List<KeyValuePair<string, string>> exceptions = new List<KeyValuePair<string, string>>();

               

                if (!Login(eoPort.GetProperty("URL").ToString(), eoPort.GetProperty("User").ToString(), eoPort.GetProperty("Pwd").ToString(), eoPort.GetProperty("SlName").ToString(), eoPort.GetProperty("DCName").ToString(), "L2", (int)eoPort.GetProperty("DBType"), "BaseDB", ref strMsg))
                {
                    // A failed login leaves the result as Failed and returns without sending or
                    // saving anything.
                    result["Status"] = "Failed";
                    exceptions.Add(new KeyValuePair<string, string>("0", "登录失败" + strMsg));
                    result["Exception"] = exceptions;
                    return;
                }
                Jallevex.ExportFinance.Data.EASPort.WSGLWebServiceFacadeSrvProxyService wsPort = new Jallevex.ExportFinance.Data.EASPort.WSGLWebServiceFacadeSrvProxyService();
                wsPort.Url = string.Format("http://{0}/ormrpc/services/WSGLWebServiceFacade", eoPort.GetProperty("URL").ToString());
                if (eoPort.GetProperty("URL").ToString().ToLower().EndsWith("services") && eoPort.GetProperty("URL").ToString().ToLower().StartsWith("http"))
                {
                    wsPort.Url = string.Format("{0}/WSGLWebServiceFacade", eoPort.GetProperty("URL").ToString());
                }
                // 10 × 60 × 1000 = 600000 ms, that is, ten minutes per call.
                wsPort.Timeout = 10 * 60 * 1000;
                wsPort.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                System.Net.ServicePointManager.Expect100Continue = false;
                wsPort.custSoapHeader = new EASService.Model.CustomSoapHeader();
                wsPort.custSoapHeader.SessionId = SessionID;
                wsPort.CookieContainer = cookieContainer;
                // i is the running voucher number. GetEASVoucher increments it once per bill, so
                // the bills of one call are numbered 1, 2, 3 and so on, and numbering restarts at
                // 1 on every call.
                int i = 1;
                int iNum = 0;
                BaseFunc.WriteLog("凭证数据:" + JsonConvert.SerializeObject( vouchers));
                foreach (VoucherBill vbill in vouchers)
                {
                    Jallevex.ExportFinance.Data.EASPort.WSWSVoucher[] vouchsAll = GetEASVoucher(vbill, eoTemplate, eoPort, ref i);
                    try
                    {
                        BaseFunc.WriteLog("凭证报文:" + JsonConvert.SerializeObject(vouchsAll));

                        // All rows of one bill go in a single import call. Only the first string
                        // of the reply is examined.
                        string[] strRet = wsPort.importVoucher(vouchsAll, 0, 3, 0);
                        BaseFunc.WriteLog("传送结果:" + Newtonsoft.Json.JsonConvert.SerializeObject(strRet));
                        string strResult = "";
                        // An empty reply array leaves strResult empty, which GetVoucherInfoByMsg
                        // reports as not ok.
                        if (strRet.Length > 0)
                        {
                            strResult = strRet[0];
                        }
                        VoucherResult vRet = GetVoucherInfoByMsg(strResult);
                        if (vRet.isOk)
                        {
                            iNum++;
                            // A non-empty VoucherKey is what makes SaveVoucher create local
                            // records for this bill.
                            vbill.VoucherKey = vRet.EASNum;
                        }
                        else
                        {
                            // The serialized request rows are appended to the message, so the
                            // exception entry shows exactly what was sent.
                            exceptions.Add(new KeyValuePair<string, string>(vbill.RefNo, vRet.Message + ":" + JsonConvert.SerializeObject(vouchsAll)));
                            // Cleared so that SaveVoucher skips this bill.
                            vbill.VoucherKey = "";
                        }
                    }
                    catch (Exception wsex)
                    {
                        // Unlike the failure branch above, VoucherKey is not cleared here.
                        // SaveVoucher's choice for this bill therefore depends on the value it
                        // already held.
                        BaseFunc.WriteLog("传送结果:" + wsex.Message);
                        exceptions.Add(new KeyValuePair<string, string>(vbill.RefNo, wsex.Message + ":" + JsonConvert.SerializeObject(vouchsAll)));
                    }
                   
                }
                // Runs even when nothing was imported. With no non-empty keys it creates no
                // records.
                SaveVoucher(vouchers, TemplateID, exceptions);
                // OK needs only one success. For example, 5 bills with 3 imported gives OK and
                // LogInfo counts of 5, 3 and 2.
                result["Status"] = iNum > 0 ? "OK" : "Failed";
                result["LogInfo"] = string.Format("预计生成凭证数:{0}，成功:{1},失败：{2}", vouchers.Count, iNum, vouchers.Count - iNum);
                result["Exception"] = exceptions;
            }
            catch (Exception ex)
            {
                BaseFunc.WriteLog(string.Format("凭证传送失败:{0},{1}", ex.Message, ex.StackTrace));
                // The new exception keeps only the message. The stack trace survives only in the
                // log line above.
                throw new Exception(ex.Message);
            }
        }

        #region 保存凭证

        /// <summary>
        /// Creates the local voucher header, entry and link records for each bill with a ledger
        /// number, then sets IsTrans=1 on the source documents. Exceptions are logged and
        /// rethrown, so a failed save is reported as the export's failure, not as its success.
        /// </summary>
        private void SaveVoucher(List<VoucherBill> lsVouchers, int TemplateID, List<KeyValuePair<string, string>> lsMsg)
        {
            try
            {
                ObjectContext context = this.Context;
                if (lsVouchers != null && lsVouchers.Count > 0)
                {

                    StringBuilder strSql = new StringBuilder();
                    List<EntityObject> lsReEos = new List<EntityObject>();
                    // Each factory creates one kind of record. voucherFac makes headers. itemFac
                    // makes entry rows, which take ExVoucherID and the entry fields. transBFac
                    // makes per-help-item rows, which take ExVoucherBodyID. bodyFac makes bill
                    // link rows, which take ExVoucherID, EntityID and BillID.
                    EntityObjectFactory voucherFac = EntityObjectFactory.GetInstance(context, 2274356);
                    EntityObjectFactory bodyFac = EntityObjectFactory.GetInstance(context, 2274357);
                    EntityObjectFactory itemFac = EntityObjectFactory.GetInstance(context, 2274433);
                    EntityObjectFactory transBFac = EntityObjectFactory.GetInstance(context, 2274513);
                    int iNum = 0;
                    foreach (VoucherBill vbill in lsVouchers)
                    {
                        // Only bills the ledger accepted, shown by a non-empty key, are recorded.
                        if (vbill.VoucherKey != null && vbill.VoucherKey != "")
                        {
                            List<int> lsTrans = new List<int>();
                            EntityObject voucher = null;
                            // The header is created here, and its child records take
                            // voucher.PrimaryKeyValue right after creation, before any save.
                            voucher = voucherFac.CreateObject();
                            voucher.SetProperty("OrganizationID", vbill.OrgID);
                            voucher.SetProperty("OrgCode", vbill.CompanyNum);
                            voucher.SetProperty("Year", vbill.Year);
                            voucher.SetProperty("Period", vbill.Period);
                            voucher.SetProperty("Date", vbill.Date);
                            voucher.SetProperty("VoucherName", vbill.VoucherType);
                            voucher.SetProperty("VoucherNum", string.IsNullOrEmpty(vbill.VoucherKey) ? "" : vbill.VoucherKey);
                            voucher.SetProperty("GroupFlag", vbill.RefNo);
                            voucher.SetProperty("SysUserID", Context.UserID);
                            voucher.SetProperty("TransDate", DateTime.Now);
                            voucher.SetProperty("VoucherType", 1);
                            voucher.SetProperty("VoucherTemplateID", TemplateID);
                            lsReEos.Add(voucher);


                            if (string.IsNullOrEmpty(vbill.VoucherKey) && voucher.EntityMap.GetDataEntityCol("Description") != null)
                            {
                                voucher.SetProperty("Description", lsMsg[iNum].Value.Length > 1000 ? lsMsg[iNum].Value.Substring(0, 1000) : lsMsg[iNum].Value);
                                iNum++;
                            }
                            if (vbill.Entrys != null && vbill.Entrys.Count > 0)
                            {
                                foreach (VoucherEntry vchEntry in vbill.Entrys)
                                {
                                    EntityObject body = itemFac.CreateObject();
                                    body.SetProperty("ExVoucherID", voucher.PrimaryKeyValue);
                                    body.SetProperty("EntryDesc", vchEntry.Abstract);
                                    body.SetProperty("Account", vchEntry.Account);
                                    body.SetProperty("DC", vchEntry.DC);
                                    body.SetProperty("Currency", vchEntry.Currency);
                                    body.SetProperty("ExchangeRate", vchEntry.ExchangeRate);
                                    body.SetProperty("AmountFor", vchEntry.AmountFor);
                                    
                                    body.SetProperty("Unit", "");
                                    // DC 0 fills the debit and any positive DC fills the credit.
                                    // For example, DC 1 with amount 50 gives debit 0 and credit
                                    // 50. A negative DC fills neither.
                                    body.SetProperty("DebitAmount", vchEntry.DC == 0 ? vchEntry.Amount : 0);
                                    body.SetProperty("CreditAmount", vchEntry.DC > 0 ? vchEntry.Amount : 0);
                                    if (vchEntry.HelpItems != null && vchEntry.HelpItems.Count > 0)
                                    {
                                        if (vchEntry.HelpItems[0].VoucherItems != null && vchEntry.HelpItems[0].VoucherItems.Count > 0)
                                        {
                                            // Item columns on the entry record are filled from the
                                            // first help item only, and hold at most its first 3
                                            // items. Per-help-item link rows are created for every
                                            // help item.
                                            {
                                                // Copies up to the first three items of the first
                                                // help item into ItemType1..3, ItemNumber1..3 and
                                                // ItemName1..3. For example, five items fill only
                                                // slots 1 to 3.
                                                for (int i = 1; i <= vchEntry.HelpItems[0].VoucherItems.Count && i <= 3; i++)
                                                {
                                                    body.SetProperty("ItemType" + i.ToString(), vchEntry.HelpItems[0].VoucherItems[i - 1].ClassName);
                                                    body.SetProperty("ItemNumber" + i.ToString(), vchEntry.HelpItems[0].VoucherItems[i - 1].ItemNumber);
                                                    body.SetProperty("ItemName" + i.ToString(), vchEntry.HelpItems[0].VoucherItems[i - 1].ItemName);
                                                }
                                                // Each help item gets its own row, linked to the
                                                // entry through body.PrimaryKeyValue and holding its
                                                // amount, date and up to four items.
                                                foreach (VoucherHelpItem vHp in vchEntry.HelpItems)
                                                {
                                                    EntityObject transBody = transBFac.CreateObject();
                                                    transBody.SetProperty("ExVoucherBodyID", body.PrimaryKeyValue);
                                                    transBody.SetProperty("Amount", vHp.Amount);
                                                    transBody.SetProperty("Date", vHp.Date);
                                                    if (vHp.VoucherItems != null && vHp.VoucherItems.Count > 0)
                                                    {
                                                        for (int i = 1; i <= vHp.VoucherItems.Count; i++)
                                                        {
                                                            // Stops after the fourth item, because only
                                                            // ItemClass1..4 and the matching number and name
                                                            // columns are written.
                                                            if (i > 4)
                                                            {
                                                                break;
                                                            }
                                                            transBody.SetProperty("ItemClass" + i.ToString(), vHp.VoucherItems[i - 1].ClassName);
                                                            transBody.SetProperty("ItemNumber" + i.ToString(), vHp.VoucherItems[i - 1].ItemNumber);
                                                            transBody.SetProperty("ItemName" + i.ToString(), vHp.VoucherItems[i - 1].ItemName);
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                    else if (vchEntry.VoucherItems != null && vchEntry.VoucherItems.Count > 0)
                                    {
                                        // Without help items, the entry's own first four items go
                                        // into ItemClass, ItemNumber and ItemName columns. This
                                        // prefix differs from the ItemType prefix used in the
                                        // help-item branch.
                                        for (int i = 1; i <= vchEntry.VoucherItems.Count; i++)
                                        {
                                            if (i > 4)
                                            {
                                                break;
                                            }
                                            body.SetProperty("ItemClass" + i.ToString(), vchEntry.VoucherItems[i - 1].ClassName);
                                            body.SetProperty("ItemNumber" + i.ToString(), vchEntry.VoucherItems[i - 1].ItemNumber);
                                            body.SetProperty("ItemName" + i.ToString(), vchEntry.VoucherItems[i - 1].ItemName);
                                        }
                                    }
                                }
                            }
                            // Adds one link row per source bill and marks the source rows
                            // IsTrans=1. The update SQL is sent in chunks of 50 IDs per entity
                            // type.
                            if (vbill.lsBills != null && vbill.lsBills.Count > 0)
                            {
                                foreach (KeyValuePair<int, List<int>> ids in vbill.lsBills)
                                { int n = 0;
                                    foreach (int id in ids.Value)
                                    {
                                        lsTrans.Add(id);
                                        EntityObject eoTrans = bodyFac.CreateObject();
                                        eoTrans.SetProperty("ExVoucherID", voucher.PrimaryKeyValue);
                                        eoTrans.SetProperty("EntityID", ids.Key);
                                        eoTrans.SetProperty("BillID", id);
                                        n++;
                                        // At 50 IDs, the chunk is written. For example, 120 IDs
                                        // for one type give two chunks of 50 here and a final 20
                                        // in the block below.
                                        if (n >= 50)
                                        {
                                            string sIds = string.Join(",", lsTrans.ToArray ());
                                            strSql.AppendLine(string.Format("update {0} set IsTrans=1 where id in ({1});",BaseFunc.GetTableName(Context,ids.Key), sIds));
                                            int iYearID=0;
                                            int iYear=0;
                                            // For split tables, the same IDs are also marked in
                                            // the _PrevYear table and in the table suffixed with
                                            // the year that IsSplitTable returns.
                                            if ( BaseFunc.IsSplitTable(Context,ids.Key,ref iYearID,ref iYear))
                                            {
                                                strSql.AppendLine(string.Format("update {0} set IsTrans=1 where ID in ({1})", BaseFunc.GetTableName(Context, ids.Key)+"_PrevYear", sIds));
                                                strSql.AppendLine(string.Format("update {0} set IsTrans=1 where ID in ({1})", BaseFunc.GetTableName(Context, ids.Key) + "_" + iYear.ToString(), sIds));
                                            }
                                            // Pending records are saved without checks before the
                                            // raw update runs, so the records created so far are
                                            // committed at each chunk.
                                            Context.SaveNoCheck = true;
                                            Context.SaveChanges();

                                            n = 0;
                                            Jallevex.DAL.NativeQuery nExec = new Jallevex.DAL.SqlNativeQuery();
                                            Jallevex.Core.NativeQueryCommand command = new Jallevex.Core.NativeQueryCommand();
                                            command.CommandText = strSql.ToString();
                                            nExec.ExecuteNonQuery(this.Context.ConnectionString, command);
                                            lsTrans.Clear();
                                            strSql.Clear();
                                            

                                        }
                                    }
                                    // Writes the remaining IDs for this entity type after the
                                    // loop. No SaveChanges happens here, so the records it created
                                    // are committed by the final save.
                                    if (lsTrans.Count > 0)
                                    {
                                        string sIds = string.Join(",", lsTrans.ToArray());
                                        strSql = new StringBuilder();
                                        strSql.AppendLine(string.Format("update {0} set IsTrans=1 where id in ({1});",BaseFunc.GetTableName(Context,ids.Key), sIds));
                                        int iYearID = 0;
                                        int iYear = 0;
                                        if (BaseFunc.IsSplitTable(Context, ids.Key, ref iYearID, ref iYear))
                                        {
                                            strSql.AppendLine(string.Format("update {0} set IsTrans=1 where ID in ({1})", BaseFunc.GetTableName(Context, ids.Key) + "_PrevYear", sIds));
                                            strSql.AppendLine(string.Format("update {0} set IsTrans=1 where ID in ({1})", BaseFunc.GetTableName(Context, ids.Key) + "_" + iYear.ToString(), sIds));
                                        }
                                        Jallevex.DAL.NativeQuery nExec = new Jallevex.DAL.SqlNativeQuery();
                                        Jallevex.Core.NativeQueryCommand command = new Jallevex.Core.NativeQueryCommand();
                                        command.CommandText = strSql.ToString();
                                        nExec.ExecuteNonQuery(this.Context.ConnectionString, command);
                                        lsTrans.Clear();
                                        strSql.Clear();
                                    }
                                }
                            }

                        }
                    }
                    if (strSql.Length > 0)
                    {
                        NativeQueryCommand command = new NativeQueryCommand();
                        command.CommandText = strSql.ToString();
                        base.NativeQueryProxy.ExecuteNonQuery(command);
                    }
                    // The final save commits every record created since the last chunk, again
                    // without checks.
                    context.SaveNoCheck = true;
                    context.SaveChanges();
                    BaseFunc.WriteLog("voucher saved");
                    // Logs each created header's key and ledger number after the save.
                    foreach (EntityObject eo in lsReEos)
                    {
                        BaseFunc.WriteLog(string.Format("voucher {0} {1}", eo.PrimaryKeyValue, eo.GetProperty("VoucherNum")));
                    }
                }
            }
            catch (Exception ex)
            {
                BaseFunc.WriteLog("凭证保存失败:" + ex.Message);
                throw;
            }
        }
        #endregion 保存凭证
        #region 获取凭证信息
        /// <summary>
        /// Collapses each "||" to "|" and splits on "|". Success needs the first field to be "0000"
        /// and exactly six fields. For example, "0000|a|b|c|done|V-12" gives ok, Message "done" and
        /// EASNum "V-12". A reply with fewer than five fields makes vals[4] throw, and the per-bill
        /// catch in TransToEAS records that as the bill's error.
        /// </summary>
        private VoucherResult GetVoucherInfoByMsg(string strMsg)
        {
            VoucherResult result = new VoucherResult();
            if (strMsg.ToString().Trim() == "")
            {
                result.isOk = false;
                result.Message = "未返回结果";
                result.EASNum = "";
            }
            else
            {
                // The replacement is not repeated, so "|||" becomes "||" and still yields an empty
                // field. A single "||" loses its empty field and shifts later fields left.
                strMsg = strMsg.Replace("||", "|");
                string[] vals = strMsg.Split('|');
                if (vals[0].ToString() == "0000" && vals.Length == 6)
                {
                    result.isOk = true;
                    result.Message = vals[4];
                    result.EASNum = vals[5];
                }
                else
                {
                    result.isOk = false;
                    result.Message = vals[4];
                    result.EASNum = "";
                }
            }
            return result;

        }
        #endregion 获取凭证结果

        #region 登录帐套
        /// <summary>
        /// Calls the login service at the URL setting with EASLogin appended, using the same
        /// host:port or full-services rule as the ledger proxies. On success it stores the session
        /// id for all later calls and returns true. A null reply, a null session id or any
        /// exception gives false, with the reason in strMessage.
        /// </summary>
        public bool Login(string Url, string UserName, string Pwd, string slnName, string strDcName, string lng, int dbType, string auth, ref string strMessage)
        {
            try
            {
                Jallevex.ExportFinance.Data.EASLogin.EASLoginProxyService wsLogin = new Jallevex.ExportFinance.Data.EASLogin.EASLoginProxyService();
                wsLogin.Timeout = 10 * 60 * 1000;
                wsLogin.Url = string.Format("http://{0}/ormrpc/services/EASLogin", Url);
                wsLogin.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                System.Net.ServicePointManager.Expect100Continue = false;
                wsLogin.CookieContainer = cookieContainer;
                // This runs after the default URL is set, so a full URL ending in services
                // overrides it.
                if (Url.ToLower().EndsWith("services") && Url.ToLower().StartsWith("http"))
                {
                    wsLogin.Url = string.Format("{0}/EASLogin", Url);
                }



                // The user, password, solution, data-centre name, language, database type and auth
                // values are passed through unchanged.
                wsContext = wsLogin.login(UserName, Pwd, slnName, strDcName, lng, dbType, auth);
                if (wsContext == null || wsContext.sessionId == null)
                {
                    strMessage = "登录EAS Web服务失败";
                    return false;
                }
                // Every ledger proxy built after this point copies this id into its SOAP header.
                SessionID = wsContext.sessionId;
                return true;


            }
            catch (Exception ex)
            {
                wsContext = null;
                strMessage = ex.Message + ":" + ex.StackTrace;
                return false;

            }
        }

        #endregion 登录帐套
        #region 设置为空字符串
        /// <summary>
        /// Every public property whose type name contains "string", ignoring case, is set to an
        /// empty string through reflection. Text members that the request builder does not assign
        /// later are therefore "" rather than null.
        /// </summary>
        private void SetDefault(object w)
        {
            Type wType = w.GetType();
            foreach (System.Reflection.PropertyInfo pinfo in wType.GetProperties())
            {
                if (pinfo.PropertyType.ToString().ToLower().IndexOf("string") >= 0)
                {
                    wType.InvokeMember(pinfo.Name, System.Reflection.BindingFlags.Instance
                   | System.Reflection.BindingFlags.Public
                   | System.Reflection.BindingFlags.NonPublic
                   | System.Reflection.BindingFlags.SetField
                   | System.Reflection.BindingFlags.SetProperty, null, w, new object[] { "" });
                }

            }
        
        }
        #endregion 设置为空字符
        #region 组装凭证
        /// <summary>
        /// Flattens one bill into request rows. An entry with help items gives one row per help
        /// item, all sharing the entry's entrySeq, with asstSeq counting 1, 2 and so on. An entry
        /// without help items gives one row. Every row carries the same voucherNumber. For example,
        /// entry A with two help items and entry B with none, at VoucherNum 1, give rows (seq 1,
        /// asst 1), (seq 1, asst 2) and (seq 2), all numbered "1".
        /// </summary>
        private Jallevex.ExportFinance.Data.EASPort.WSWSVoucher[] GetEASVoucher(VoucherBill vbill, EntityObject eoTemplate, EntityObject eoPort, ref int VoucherNum)
        {
            List<Jallevex.ExportFinance.Data.EASPort.WSWSVoucher> voucherEntries = new List<Jallevex.ExportFinance.Data.EASPort.WSWSVoucher>();
            int iEntryNum = 1;
            foreach (VoucherEntry entry in vbill.Entrys)
            {
                if (entry.HelpItems != null && entry.HelpItems.Count > 0)
                {
                    int iItemSeq = 1;
                    foreach (VoucherHelpItem item in entry.HelpItems)
                    {
                        Jallevex.ExportFinance.Data.EASPort.WSWSVoucher easVo = new Jallevex.ExportFinance.Data.EASPort.WSWSVoucher();
                        SetDefault(easVo);
                        // The company number comes from the template, not from the bill.
                        easVo.companyNumber = eoTemplate.GetProperty("CompanyNum").ToString();
                        easVo.bookedDate = vbill.Date.ToString("yyyy-MM-dd");
                        easVo.bizDate = easVo.bookedDate;
                        // The period year and month come from the bill's date, as do the booked
                        // and business dates.
                        easVo.periodYear = Convert.ToInt32(vbill.Date.Year);
                        easVo.periodNumber = Convert.ToInt32(vbill.Date.Month);
                        easVo.voucherType = vbill.VoucherType;
                        easVo.attaches = 0;
                        easVo.description = "";
                        easVo.voucherNumber = VoucherNum.ToString();
                        easVo.entrySeq = iEntryNum; 
                        easVo.voucherAbstract = entry.Abstract;
                        easVo.accountNumber = entry.Account;
                        easVo.currencyNumber = entry.Currency;
                        easVo.localRate = 1.0;
                        // In this branch DC 0 maps to entryDC 1 and any other value maps to -1.
                        easVo.entryDC = entry.DC == 0 ? 1 : -1;
                        // Amounts are rounded to two places with midpoint values rounded away from
                        // zero: 10.125 becomes 10.13, where banker's rounding would give 10.12.
                        easVo.originalAmount = Math.Round(Convert.ToDouble(item.Amount), 2, MidpointRounding.AwayFromZero);
                        // This replaces the empty description set above, so every row carries the
                        // bill's reference.
                        easVo.description = vbill.RefNo;
                        easVo.qty = 0.0;
                        easVo.measurement = "";
                        easVo.price = 0.0;
                        easVo.debitAmount = entry.DC == 0 ? Math.Round(Convert.ToDouble(item.Amount), 2, MidpointRounding.AwayFromZero) : 0;
                        // Credit is filled only when DC is exactly 1, so a DC other than 0 or 1
                        // produces a row with both amounts 0.
                        easVo.creditAmount = entry.DC == 1 ? Math.Round(Convert.ToDouble(item.Amount), 2, MidpointRounding.AwayFromZero) : 0;
                        easVo.creator = vbill.Creater;
                        // asstSeq advances per help item, while iEntryNum advances once after all
                        // of an entry's help items.
                        easVo.asstSeq = iItemSeq++;
                        easVo.bizNumber = item.BillNo;
                        if (item.VoucherItems != null && item.VoucherItems.Count > 0)
                        {
                            // Up to four items fill the numbered assist slots in order. Slots
                            // beyond the item count keep the empty strings set by SetDefault.
                            easVo.asstActType1 = item.VoucherItems[0].ClassName;
                            easVo.asstActNumber1 = item.VoucherItems[0].ItemNumber;
                            easVo.asstActName1 = item.VoucherItems[0].ItemName;
                            if (item.VoucherItems.Count > 1)
                            {
                                easVo.asstActType2 = item.VoucherItems[1].ClassName;
                                easVo.asstActNumber2 = item.VoucherItems[1].ItemNumber;
                                easVo.asstActName2 = item.VoucherItems[1].ItemName;
                            }
                            if (item.VoucherItems.Count > 2)
                            {
                                easVo.asstActType3 = item.VoucherItems[2].ClassName;
                                easVo.asstActNumber3 = item.VoucherItems[2].ItemNumber;
                                easVo.asstActName3 = item.VoucherItems[2].ItemName;
                            }
                            if (item.VoucherItems.Count > 3)
                            {
                                easVo.asstActType4 = item.VoucherItems[3].ClassName;
                                easVo.asstActNumber4 = item.VoucherItems[3].ItemNumber;
                                easVo.asstActName4 = item.VoucherItems[3].ItemName;
                            }
                        }
                        easVo.itemFlag = 0;
                        voucherEntries.Add(easVo);
                        
                    }
                    iEntryNum++;
                }
                else
                {
                    // Rows in this branch leave asstSeq at its default value. entrySeq takes the
                    // current number and then advances it.
                    Jallevex.ExportFinance.Data.EASPort.WSWSVoucher easVo = new Jallevex.ExportFinance.Data.EASPort.WSWSVoucher();
                    SetDefault(easVo);
                
                    easVo.companyNumber = eoTemplate.GetProperty("CompanyNum").ToString();
                    easVo.bookedDate = vbill .Date.ToString("yyyy-MM-dd");
                    easVo.bizDate = easVo.bookedDate;
                    easVo.periodYear = vbill.Date.Year;
                    easVo.periodNumber = vbill.Date.Month;
                    easVo.voucherType = vbill.VoucherType;
                    easVo.attaches = 0;
                    easVo.description = "";
                    easVo.voucherNumber = VoucherNum.ToString();
                    easVo.entrySeq = iEntryNum++;
                    easVo.voucherAbstract = entry.Abstract;
                    easVo.accountNumber = entry.Account;
                    easVo.currencyNumber = entry.Currency;
                    easVo.localRate = 1.0;
                    // In this branch DC 0 (debit) maps to entryDC 1 and anything else to 0. Debit and
                    // credit below are chosen from entryDC, not from entry.DC.
                    easVo.entryDC = entry.DC == 0 ? 1 : 0;
                    easVo.originalAmount = Math.Round(Convert.ToDouble(entry.Amount), 2, MidpointRounding.AwayFromZero);
                    easVo.description = vbill.RefNo;
                    easVo.qty = 0.0;
                    easVo.measurement = "";
                    easVo.price = 0.0;
                    // For example, DC 0 with amount 10.125 gives entryDC 1, debit 10.13 and credit
                    // 0, while DC 1 or 2 gives entryDC 0 and the amount as credit.
                    easVo.debitAmount = easVo.entryDC == 1 ? Math.Round(Convert.ToDouble(entry.Amount), 2, MidpointRounding.AwayFromZero) : 0;
                    easVo.creditAmount = easVo.entryDC == 0 ? Math.Round(Convert.ToDouble(entry.Amount), 2, MidpointRounding.AwayFromZero) : 0;
                    easVo.creator = vbill.Creater;
                    // The entry's own items fill up to four assist slots, the same way as the
                    // help-item branch.
                    if (entry.VoucherItems != null && entry.VoucherItems.Count > 0)
                    {
                        easVo.asstActType1 = entry.VoucherItems[0].ClassName;
                        easVo.asstActNumber1 = entry.VoucherItems[0].ItemNumber;
                        easVo.asstActName1 = entry.VoucherItems[0].ItemName;
                        if (entry.VoucherItems.Count > 1)
                        {
                            easVo.asstActType2 = entry.VoucherItems[1].ClassName;
                            easVo.asstActNumber2 = entry.VoucherItems[1].ItemNumber;
                            easVo.asstActName2 = entry.VoucherItems[1].ItemName;
                        }
                        if (entry.VoucherItems.Count > 2)
                        {
                            easVo.asstActType3 = entry.VoucherItems[2].ClassName;
                            easVo.asstActNumber3 = entry.VoucherItems[2].ItemNumber;
                            easVo.asstActName3 = entry.VoucherItems[2].ItemName;
                        }
                        if (entry.VoucherItems.Count > 3)
                        {
                            easVo.asstActType4 = entry.VoucherItems[3].ClassName;
                            easVo.asstActNumber4 = entry.VoucherItems[3].ItemNumber;
                            easVo.asstActName4 = entry.VoucherItems[3].ItemName;
                        }
                    }
                    easVo.itemFlag = 0;
                    voucherEntries.Add(easVo);
                }
            }




            // Advances once per bill, after all its rows are built, so the caller's next bill gets
            // the next voucher number.
            VoucherNum = VoucherNum+1;
            return voucherEntries.ToArray();

        }



        #endregion 组装凭证
        #endregion 生成EAS凭证
        #region 凭证结果

        /// <summary>
        /// Parsed import reply. isOk marks success, Message holds the reply's fifth field or a
        /// fixed no-reply text, and EASNum holds the ledger's voucher number, left empty on
        /// failure.
        /// </summary>
        private class VoucherResult
        {

            public bool isOk
            {
                get;
                set;
            }
            public string Message
            {
                get;
                set;
            }
            public string EASNum
            {
                get;
                set;
            }
        }
        #endregion 凭证结果
    }
}
