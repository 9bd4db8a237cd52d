/*
 * Builds accounting vouchers for an organization's bills, queues or sends them, and reports the
 * outcome through one result dictionary shared by all calls on the instance. The entry points
 * first resolve the org's default voucher scheme, which is cached per org in dicScheme. They then
 * reject an org or scheme id of 0, build vouchers through a Get...VoucherData helper and drop
 * vouchers whose bill number already has a row in jzShareCenterStack. The remaining vouchers go to
 * the three-argument TransVoucher overload. SetVoucherTransStack writes the queue rows and voucher
 * records in one SaveChanges and rolls back on failure. TransVoucherByStack and
 * CancelTransVoucher(easVoucher) call easCommonFun and sort failures into retryable and not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Data;
using Jallevex.Core;
using Jallevex.Common.Enum;
using System.Collections;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class VoucherTrans : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic 
    {
        /// <summary>
        /// Created in the constructor with Status "Failed" and a null LogInfo and Exception. Every
        /// public Trans method returns this same instance, so its values carry over between calls
        /// on one object. Each early exit replaces "Exception" with that call's own message list.
        /// </summary>
        internal Dictionary<string, object> result;
        private int Record { get; set; }
        private int Success { get; set; }
        private List<KeyValuePair<string, string>> lsErrorMsg = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Its entries are added to the Exception list when no vouchers are left to send, in
        /// TransAdjustTaxVoucher, TransTollVoucher and TransVoucher.
        /// </summary>
        private List<KeyValuePair<string, string>> lsVoucherCheckMsg = new List<KeyValuePair<string, string>>();
        public VoucherTrans()
        {
            result = new Dictionary<string, object>();
            result.Add("Status", "Failed");
            result.Add("LogInfo", null);
            result.Add("Exception", null);
        }
        /// <summary>
        /// 凭证数据生成
        /// </summary>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public Dictionary<string, object> TransVoucher(int OrgID)
        {
            List<KeyValuePair<string, string>> exMsg = new List<KeyValuePair<string, string>>();
            EntityObject schemeEntity=null;
            // The cache is checked first. On a miss, only a non-null scheme is cached, so an org
            // with no default scheme is queried again on every call.
            if (dicScheme.ContainsKey(OrgID))
            {
                schemeEntity = dicScheme[OrgID];
            }
            else
            {
                schemeEntity = GetSchemeByOrg(OrgID);
                if(schemeEntity!=null)
                    dicScheme.Add(OrgID,schemeEntity);
            }
            // Without a scheme, the error is set and the shared result is returned without
            // building any voucher data.
            if (schemeEntity == null)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "该组织机构没有配置默认的凭证模板。"));
                result["Exception"] = exMsg;
                return result;
            }
            // Three fixed keys, each with a null list, are passed to the overload together with
            // the scheme's primary key. The (int) cast unboxes, so it throws InvalidCastException
            // unless PrimaryKeyValue holds a boxed int.
            Dictionary<int, List<int>> lsBillIDs = new Dictionary<int, List<int>>();
            lsBillIDs.Add(601, null);
            lsBillIDs.Add(602, null);
            lsBillIDs.Add(604,null);
            return TransVoucher(lsBillIDs, (int)schemeEntity.PrimaryKeyValue, OrgID);
        }

        /// <summary>
        /// 取消凭证传输作废凭证
        /// </summary>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public Dictionary<string, object> TransCancelVoucher(int OrgID)
        {
            List<KeyValuePair<string, string>> exMsg = new List<KeyValuePair<string, string>>();
            EntityObject schemeEntity = null;
            if (dicScheme.ContainsKey(OrgID))
            {
                schemeEntity = dicScheme[OrgID];
            }
            else
            {
                schemeEntity = GetSchemeByOrg(OrgID);
                if (schemeEntity != null)
                    dicScheme.Add(OrgID, schemeEntity);
            }
            if (schemeEntity == null)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "该组织机构没有配置默认的凭证模板。"));
                result["Exception"] = exMsg;
                return result;
            }
            Dictionary<int, List<int>> lsBillIDs = new Dictionary<int, List<int>>();
            lsBillIDs = new Dictionary<int, List<int>>();
            // This follows the same scheme lookup as TransVoucher(int), but passes the single key
            // 746 instead of the three fixed keys.
            lsBillIDs.Add(746, null);
            return TransVoucher(lsBillIDs, (int)schemeEntity.PrimaryKeyValue, OrgID);
        }

        protected EntityObject GetSchemeByOrg(int OrgID)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 2274552L);
            factory.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.Customiz;
            // Finds the first row of entity 2274552 whose linked scheme is not Forbidden, is
            // IsDefault, and belongs to OrgID. The scheme returned is that row's parent entity,
            // not the row itself.
            EntityObject eoSchemeOrg = factory.FindFirst("zsVoucherSchemsObject.Forbidden ={0} AND zsVoucherSchemsObject.IsDefault ={1} and OrganizationID={2}", new object[] { false, true, OrgID });
            if (eoSchemeOrg!=null)
                return eoSchemeOrg.ParentEntityObject;
            return null;
        }
        public Dictionary<string, object> TransAdjustTaxVoucher(List<int> lsBillIDs = null, int iScId = 0, int OrgID = 0)
        {
            List<KeyValuePair<string, string>> exMsg = new List<KeyValuePair<string, string>>();
            List<easVoucher> voucherData = new List<easVoucher>();
            // Both checks compare against the parameter defaults of 0, so a caller that omits
            // OrgID or iScId stops here before any query runs.
            if (OrgID == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "没有指定组织机构。"));
                result["Exception"] = exMsg;
                return result;
            }
            if (iScId == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "没有指定凭证方案。"));
                result["Exception"] = exMsg;
                return result;
            }
            try
            {
                Dictionary<string, Dictionary<int, List<int>>> dicRelKey = new Dictionary<string, Dictionary<int, List<int>>>();
                string strMsg = "";
                // strMsg and dicRelKey are filled by reference. dicRelKey maps a voucher's
                // SourceID to its entity/bill id lists and goes on to the send step with the
                // vouchers.
                voucherData = GetPreJnlTaxAdjustVoucher(lsBillIDs, iScId, OrgID, ref strMsg, ref dicRelKey);//生成凭证数据。
                if (voucherData == null || voucherData.Count == 0)
                {
                    exMsg.Add(new KeyValuePair<string, string>("Exception", strMsg));
                    result["Exception"] = exMsg;
                    // exMsg is already stored in result by reference, so lines added after the
                    // assignment still show up in result["Exception"].
                    if (lsVoucherCheckMsg.Count > 0)
                        exMsg.AddRange(lsVoucherCheckMsg);
                    Common.WriteLog(this.Context, OrgID, 1, strMsg);
                    return result;
                }
                // The caller sees no status from this call directly. It only gets the shared
                // result after the three-argument overload has run.
                TransVoucher(voucherData, dicRelKey, true);
            }
            catch (Exception e)
            {
                // The exception message and stack trace are joined into one entry, and result is
                // returned with whatever else earlier steps put there.
                exMsg.Add(new KeyValuePair<string, string>("Exception", "导出凭证异常：" + e.Message + e.StackTrace));
                result["Exception"] = exMsg;
                return result;
            }
            return result;
        }
        public Dictionary<string, object> TransLateFeeVoucher(Dictionary<int, List<int>> lsBillIDs = null, int iScId = 0, int OrgID = 0)
        {
            List<KeyValuePair<string, string>> exMsg = new List<KeyValuePair<string, string>>();
            List<easVoucher> voucherData = new List<easVoucher>();
            if (OrgID == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "没有指定组织机构。"));
                result["Exception"] = exMsg;
                return result;
            }
            if (iScId == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "没有指定凭证方案。"));
                result["Exception"] = exMsg;
                return result;
            }
            try
            {
                Dictionary<string, Dictionary<int, List<int>>> dicRelKey = new Dictionary<string, Dictionary<int, List<int>>>();
                string strMsg = "";
                // Unlike the other Trans methods, this path neither checks the stack for vouchers
                // already queued nor adds lsVoucherCheckMsg to the error list.
                voucherData = GetLateFeeVoucherData(lsBillIDs, iScId, OrgID, ref strMsg, ref dicRelKey);
                if (voucherData == null || voucherData.Count == 0)
                {
                    exMsg.Add(new KeyValuePair<string, string>("Exception", strMsg));
                    result["Exception"] = exMsg;
                    Common.WriteLog(this.Context, OrgID, 1, strMsg);
                    return result;
                }
                TransVoucher(voucherData, dicRelKey, true);
            }
            catch (Exception e)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "导出凭证异常：" + e.Message + e.StackTrace));
                result["Exception"] = exMsg;
                return result;
            }
            return result;
        }
        public Dictionary<string, object> TransTollVoucher(Dictionary<int, List<int>> lsBillIDs = null, int iScId = 0, int OrgID = 0)
        {
            List<KeyValuePair<string, string>> exMsg = new List<KeyValuePair<string, string>>();
            List<easVoucher> voucherData = new List<easVoucher>();
            if (OrgID == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "没有指定组织机构。"));
                result["Exception"] = exMsg;
                return result;
            }
            if (iScId == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "没有指定凭证方案。"));
                result["Exception"] = exMsg;
                return result;
            }
            try
            {
                Dictionary<string, Dictionary<int, List<int>>> dicRelKey = new Dictionary<string, Dictionary<int, List<int>>>();
                string strMsg = "";
                voucherData = GetTollVoucherData(lsBillIDs, iScId, OrgID, ref strMsg, ref dicRelKey);
                if ((voucherData != null || voucherData.Count > 0))
                {
                    // Vouchers whose bill number already has an open stack row are collected, with
                    // their messages appended to strMsg, and then removed. When only some are
                    // removed, the rest are still sent while result["Exception"] already lists the
                    // skipped ones.
                    List<easVoucher> lsNotTrans = CheckVoucherBillisTrans(voucherData, ref strMsg);
                    if (lsNotTrans.Count > 0)
                    {
                        exMsg.Add(new KeyValuePair<string, string>("Exception", strMsg));
                        result["Exception"] = exMsg;
                    }
                    foreach(easVoucher item in lsNotTrans)
                        voucherData.Remove(item);
                    
                }
                // Reached when the helper returned nothing or every voucher was removed as already
                // queued; the accumulated messages are logged and returned.
                if (voucherData == null || voucherData.Count == 0)
                {
                    exMsg.Add(new KeyValuePair<string, string>("Exception", strMsg));
                    if (lsVoucherCheckMsg.Count > 0)
                        exMsg.AddRange(lsVoucherCheckMsg);
                    result["Exception"] = exMsg;
                    Common.WriteLog(this.Context, OrgID, 1, strMsg);
                    return result;
                }
                TransVoucher(voucherData, dicRelKey, true);
            }
            catch (Exception e)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "导出凭证异常：" + e.Message + e.StackTrace));
                result["Exception"] = exMsg;
                return result;
            }
            return result;
        }
        /// <summary>
        /// This is the general path that TransVoucher(int) and TransCancelVoucher use:
        /// GetVoucherData builds the vouchers, then they are checked against the stack and sent as
        /// in TransTollVoucher.
        /// </summary>
        public Dictionary<string, object> TransVoucher(Dictionary<int, List<int>> lsBillIDs = null, int iScId = 0, int OrgID = 0)
        {
            List<KeyValuePair<string, string>> exMsg = new List<KeyValuePair<string, string>>();
            List<easVoucher> voucherData =  new List<easVoucher>();
            if (OrgID == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception","没有指定组织机构。"));
                result["Exception"] = exMsg;
                return result;
            }
            if (iScId == 0)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "没有指定凭证方案。"));
                result["Exception"] = exMsg;
                return result;
            }
            try
            {
                Dictionary<string, Dictionary<int, List<int>>> dicRelKey = new Dictionary<string, Dictionary<int, List<int>>>();
                string strMsg = "";
                voucherData = GetVoucherData(lsBillIDs, iScId, OrgID, ref strMsg, ref dicRelKey);
                if ((voucherData != null || voucherData.Count > 0))
                {
                    // Removal runs after the check returns, so voucherData is never changed while
                    // CheckVoucherBillisTrans is still looping over it.
                    List<easVoucher> lsNotTrans = CheckVoucherBillisTrans(voucherData, ref strMsg);
                    if (lsNotTrans.Count > 0)
                    {
                        exMsg.Add(new KeyValuePair<string, string>("Exception", strMsg));
                        result["Exception"] = exMsg;
                    }
                    foreach (easVoucher item in lsNotTrans)
                        voucherData.Remove(item);

                }
                if (voucherData == null || voucherData.Count == 0)
                {
                    exMsg.Add(new KeyValuePair<string, string>("Exception", strMsg));
                    if (lsVoucherCheckMsg.Count > 0)
                        exMsg.AddRange(lsVoucherCheckMsg);
                    result["Exception"] = exMsg;
                    Common.WriteLog(this.Context, OrgID, 1, strMsg);
                    return result;
                }
             
                TransVoucher(voucherData, dicRelKey, true);                
            }
            catch (Exception e)
            {
                exMsg.Add(new KeyValuePair<string, string>("Exception", "导出凭证异常：" + e.Message + e.StackTrace));
                result["Exception"] = exMsg;
                return result;
            }
            return result;
        }
        /// <summary>
        /// Doubles each single quote so a bill number can sit inside a '...' literal, both in SQL
        /// text and in a DataTable.Select filter. For example O'Neil becomes O''Neil, and null
        /// becomes an empty string.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// Returns the vouchers whose BillNo has a jzShareCenterStack row with PortType 1 and a
        /// Status other than 1 or 5, and appends one message per hit to strMessage. An empty input
        /// runs no query and returns an empty list.
        /// </summary>
        protected List<easVoucher> CheckVoucherBillisTrans(List<easVoucher> bills, ref string strMessage)
        {
            List<easVoucher> ret = new List<easVoucher>();
            StringBuilder sbMsg = new StringBuilder();
            List<easVoucher> tmp = new List<easVoucher>();
            StringBuilder sb = new StringBuilder();         
            int idx = 0;
            foreach (easVoucher item in bills)
            {
                // The separator goes only between SELECTs, so each batch forms one valid UNION
                // query.
                if (sb.Length > 0)
                    sb.AppendLine(" union ");
                tmp.Add(item);
                // Each SELECT returns the constant '1' as SCBillNo, so any matching row is enough
                // to flag the voucher.
                sb.AppendLine(string.Format(" select BillNo as SourceNo,'1' as SCBillNo from jzShareCenterStack where billNo='{0}' and (not (Status=1 or Status=5))  and PortType={1}",
                                             EscapeSqlValue(item.BillNo), 1));
                idx++;
                // idx reaches 101 before this fires, so a full batch holds 101 SELECTs. For
                // example, 250 vouchers run as batches of 101, 101 and 48, the last one through
                // the block after the loop.
                if (idx > 100)
                {
                    DataTable dt = BaseFunc.GetData(this.Context, sb.ToString());
                    foreach (easVoucher curr in tmp)
                    {
                        // The batch result is matched back to each voucher by bill number, and
                        // only the first matching row is examined.
                        DataRow[] rows = dt.Select(string.Format("SourceNo='{0}'", EscapeSqlValue(curr.BillNo)));
                        if ((rows.Length > 0) && (BaseFunc.isNull(rows[0]["SCBillNo"], "").ToString() != ""))
                        {
                            ret.Add(curr);
                            sbMsg.AppendLine(string.Format("源单号{0}的凭证已传送共享队列，不能重复传送", curr.BillNo));
                            BaseFunc.WriteLog("stack", string.Format("源单号{0}的单据已传送共享队列，不能重复传送", curr.BillNo));
                        }
                    }
                    // All three are reset so the next batch starts a fresh UNION holding only its
                    // own vouchers.
                    tmp.Clear();
                    sb.Clear();
                    idx = 0;
                }
            }
            // Flushes the remaining partial batch; this block is skipped when the voucher count
            // was an exact multiple of 101.
            if (tmp.Count > 0)
            {
                DataTable dt = BaseFunc.GetData(this.Context, sb.ToString());
                foreach (easVoucher curr in tmp)
                {
                    DataRow[] rows = dt.Select(string.Format("SourceNo='{0}'", EscapeSqlValue(curr.BillNo)));
                    if ((rows.Length > 0) && (BaseFunc.isNull(rows[0]["SCBillNo"], "").ToString() != ""))
                    {
                        ret.Add(curr);
                        sbMsg.AppendLine(string.Format("源单号{0}的单据已传送共享队列，不能重复传送", curr.BillNo));
                        BaseFunc.WriteLog("stack", string.Format("源单号{0}的单据已传送共享队列，不能重复传送", curr.BillNo));

                    }
                }
                tmp.Clear();
                sb.Clear();
                idx = 0;
            }
            // The messages are appended, not assigned, so any text the caller already had in
            // strMessage is kept ahead of them.
            strMessage = strMessage + sbMsg.ToString();
            return ret;
        }
        /// <summary>
        /// 取消传输
        /// </summary>
        /// <param name="lsTransIds"></param>
        /// <returns></returns>
        public Dictionary<string, object> CancelTransVoucher(List<int> lsTransIds)
        {
            // Loads the vouchers for the given ids and hands them to the list overload. The shared
            // result is returned, not anything from this call.
            List<easVoucher> lsData = GetCancelTransData(lsTransIds);
            CancelTransVoucher(lsData);
            return result;
        }
        /// <summary>
        /// 生成凭证数据
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public string GenVoucherData(List<int> items)
        {
            easVoucher voucher = null;
            // The ids are joined straight into the IN list, so items must hold at least one id. A
            // null list throws at ToArray before the try block.
            string sql = string.Format(@"  SELECT a.ID,a.GroupKey,a.PortType,a.PortContent,a.TransTime,a.BillNo,a.OrganizationID,a.ExtContent,ResContent,SCNumber FROM
jzShareCenterSuccessList a WHERE id IN({0})   and a.PortType={1}", string.Join(",", items.ToArray()), 1);
            Dictionary<string, Dictionary<int, List<int>>> dicRefKey = new Dictionary<string, Dictionary<int, List<int>>>();
            DataTable dt = BaseFunc.GetData(this.Context, sql);
            StringBuilder sbMsg = new StringBuilder();
            EntityObjectFactory successFactory = EntityObjectFactory.GetInstance(this.Context, 2274356L);
            try
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Rows without a share-center number are reported and skipped, since that
                    // number becomes the voucher's VoucherNo.
                    if (row["SCNumber"].ToString() == "")
                    {
                        sbMsg.AppendLine(string.Format("{0}没有共享单号，不能生成凭证数据", row["BillNo"]));
                        continue;
                    }
                    // PortContent holds a serialized easVoucher, and ExtContent holds the
                    // SourceID-to-id map. This is the same JSON shape SetVoucherTransStack writes
                    // into its stack rows.
                    voucher = JsonConvert.DeserializeObject<easVoucher>(row["PortContent"].ToString());
                    dicRefKey = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<int, List<int>>>>(row["ExtContent"].ToString());
                    // Entity 2274356 is the voucher record SaveVoucher creates with GroupFlag set
                    // to RefInfo, so a voucher whose RefInfo is already recorded is not generated
                    // again.
                    if (successFactory.FindFirst("GroupFlag={0}", new object[] { voucher.RefInfo }) == null)
                    {
                        voucher.VoucherNo = row["SCNumber"].ToString();
                        SaveVoucherStackTrans(voucher,  dicRefKey);
                        sbMsg.AppendLine(string.Format("{0}成功生成凭证数据", row["BillNo"]));
                    }
                    else
                    {
                        sbMsg.AppendLine(string.Format("{0}已存在，不能重复生成凭证数据", row["BillNo"]));
                    }
                }
                // All records created in the loop are saved together. On any exception, every
                // pending change is rejected and only the exception message is returned, so the
                // per-row messages are lost.
                Context.SaveChanges();
                return sbMsg.ToString();
            }catch(Exception ex)
            {
                Context.RejectChanges();
                return ex.Message;
            }
        }
        /// <summary>
        /// 实际的呼叫EAS生成凭证，处理EAS传送返回值，返回“成功”或“失败”
        /// </summary>
        /// <param name="voucher"></param>
        /// <param name="dicRefKey"></param>
        public Hashtable TransVoucherByStack(easVoucher voucher,   Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            Hashtable Ret = new Hashtable();

            // There are three outcomes: status "ok" is a success, a status reporting an import
            // that already happened is also treated as success, and anything else is a failure.
            easResult res = easCommonFun.SetVoucher(voucher);
            if (res.status == "ok")
            {
                Ret["Status"] = true;
                Ret["NeedReTrans"] = false;
                voucher.VoucherNo = res.data;
                Ret["ResContent"] = JsonConvert.SerializeObject(res);
                Ret["VoucherNo"] = res.data;
                Ret["Msg"] = "成功";
                
            }
            else if (res.status.IndexOf("异常码：3100") >= 0 && res.status.IndexOf("系统已经引入过") >= 0) //如果检查该凭证已经传送过，并成功。算成功。
            {
                string strVoucherNo = "EAS-Empty";
                try
                {
                    // The voucher number is the text after the marker. If the marker is missing,
                    // IndexOf returns -1 and Substring throws ArgumentOutOfRangeException, which
                    // the empty catch swallows, leaving "EAS-Empty".
                    strVoucherNo = res.status.Substring(res.status.IndexOf("EAS凭证号：")).Replace("EAS凭证号：", "");
                }
                catch { };
                Ret["Status"] = true;
                Ret["NeedReTrans"] = false;  
                voucher.VoucherNo = strVoucherNo;
                Ret["ResContent"] = JsonConvert.SerializeObject(res);
                Ret["VoucherNo"] = strVoucherNo;
                Ret["Msg"] = "成功";
                Common.WriteLog(this.Context, Convert.ToInt32(voucher.OrgID), 1,string.Format( "{0}重传送凭证成功，",voucher.BillNo,voucher.VoucherNo));
            }
            else
            {
                // VoucherNo is cleared on failure so the caller cannot mistake the voucher for one
                // that was accepted.
                voucher.VoucherNo = "";
                Ret["Status"] = false;
                Ret["ResContent"] = JsonConvert.SerializeObject(res);
                // NeedReTrans is true only when the status text contains one of these two phrases;
                // every other failure is treated as final.
                if (res.status.IndexOf("登录接口失败") >= 0 || res.status.IndexOf("接口调用异常") >= 0)
                {
                    Ret["NeedReTrans"] = true;
                }
                else
                    Ret["NeedReTrans"] = false;
                Ret["Msg"] = string.Format("凭证{0}传输失败:{1}", voucher.RefInfo, (voucher.BillNo + ":" + res.status));
                Common.WriteLog(this.Context, Convert.ToInt32(voucher.OrgID), 1, string.Format("凭证{0}传输失败:{1}", voucher.RefInfo, (voucher.BillNo + ":" + res.status)));
            }
            return Ret;
        }
        /// <summary>
        /// Creates a voucher header in entity 2274356, one entry row per detail in entity 2274433,
        /// and source-bill link rows in entity 2274357, all joined by ExVoucherID. It does not call
        /// SaveChanges itself, so saving is left to the caller.
        /// </summary>
        public EntityObject SaveVoucher(easVoucher voucher, Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            EntityObject voucherEntry = null;
            try
            {
                voucherEntry = EntityObjectFactory.GetInstance(this.Context, 2274356L).CreateObject();
                voucherEntry.SetProperty("OrganizationID", voucher.OrgID);
                voucherEntry.SetProperty("OrgCode", voucher.OrgCode);
                voucherEntry.SetProperty("Year", voucher.Year);
                voucherEntry.SetProperty("Period", voucher.Month);
                voucherEntry.SetProperty("Date", voucher.Date);
                voucherEntry.SetProperty("VoucherName", voucher.VoucherType);
                // A null or empty voucher number is stored as an empty string.
                voucherEntry.SetProperty("VoucherNum", (string.IsNullOrEmpty(voucher.VoucherNo)==true)?"":voucher.VoucherNo);
                voucherEntry.SetProperty("GroupFlag", voucher.RefInfo);
                voucherEntry.SetProperty("SysUserID", Context.UserID);
                voucherEntry.SetProperty("TransDate", DateTime.Now);
                // VoucherBizType is set to 1 only for late-fee vouchers and is left unset on all
                // others.
                if (voucher.isLateFeeVoucher)
                {
                    voucherEntry.SetProperty("VoucherBizType", 1);
                }
            }
            catch (Exception e)
            {
                throw;
            }
            if(voucher.Details.Count>0)
            {
                try
                {
                    foreach (easVoucherEntry item in voucher.Details)
                    {
                        EntityObject voucherEntryEntry = EntityObjectFactory.GetInstance(this.Context, 2274433L).CreateObject();
                        voucherEntryEntry.SetProperty("ExVoucherID", voucherEntry.PrimaryKeyValue);
                        voucherEntryEntry.SetProperty("EntryDesc", item.EntryAbstract);
                        voucherEntryEntry.SetProperty("Account", item.Account);
                        voucherEntryEntry.SetProperty("DC", item.DC);
                        voucherEntryEntry.SetProperty("Currency", item.Currency);
                        voucherEntryEntry.SetProperty("ExchangeRate", item.ExchangeRate);
                        voucherEntryEntry.SetProperty("AmountFor", item.AmountFor);
                        voucherEntryEntry.SetProperty("Unit", item.Unit);
                        voucherEntryEntry.SetProperty("DebitAmount", item.DebitAmount);
                        voucherEntryEntry.SetProperty("CreditAmount", item.CreditAmount);
                        // Items are copied only from the first sub-ledger, and only when it has 1
                        // to 3 of them, into numbered fields. For example, 2 items fill
                        // ItemType1/ItemNumber1/ItemName1 and ItemType2/ItemNumber2/ItemName2; a
                        // first sub-ledger with 4 or more items copies none.
                        if (item.SubLedgers.Count > 0 && item.SubLedgers[0].Items.Count > 0 &&item.SubLedgers[0].Items.Count < 4)
                        {
                            for (int index = 1; index <= item.SubLedgers[0].Items.Count; index++)
                            {
                                voucherEntryEntry.SetProperty("ItemType"+index , item.SubLedgers[0].Items[index-1].ItemType );
                                voucherEntryEntry.SetProperty("ItemNumber"+index , item.SubLedgers[0].Items[index-1].ItemNumber );
                                voucherEntryEntry.SetProperty("ItemName"+index , item.SubLedgers[0].Items[index-1].ItemName );
                            }
                        }                            
                    }

                }
                catch (Exception e)
                {
                    throw;
                }
            }
            if (!string.IsNullOrEmpty(voucher.SourceID))//凭证数据的源单
            {
                char[] mark = { ',' };
                string[] strTmp = voucher.SourceID.Split(mark);
                // When the map has an entry for this SourceID, each entity key becomes EntityID on
                // one link row per bill id in its list.
                if (dicRefKey.ContainsKey(voucher.SourceID))
                {
                    foreach (KeyValuePair<int, List<int>> item in dicRefKey[voucher.SourceID])
                    {
                        foreach (int currItem in item.Value)
                        {
                            // Any exception while creating a link row is swallowed, so that link
                            // is silently skipped while the voucher itself is still returned.
                            try
                            {
                                EntityObject srceBill = EntityObjectFactory.GetInstance(this.Context, 2274357L).CreateObject();
                                srceBill.SetProperty("ExVoucherID", voucherEntry.PrimaryKeyValue);
                                srceBill.SetProperty("EntityID", item.Key);
                                srceBill.SetProperty("BillID", currItem);
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                }
                else
                {
                    // Without a map entry, SourceID is read as comma-separated "entity_bill"
                    // pairs. For example "12_34,12_35" gives two links with EntityID "12" and
                    // BillID "34" and "35"; a part without an underscore fails at index 1 and is
                    // skipped by the empty catch.
                    foreach (string id in strTmp)
                    {
                        try
                        {
                            char[] split = { '_' };
                            string[] EntityIdBillId = id.ToString().Split(split);
                            EntityObject srceBill = EntityObjectFactory.GetInstance(this.Context, 2274357L).CreateObject();
                            srceBill.SetProperty("ExVoucherID", voucherEntry.PrimaryKeyValue);
                            srceBill.SetProperty("EntityID", EntityIdBillId[0]);
                            srceBill.SetProperty("BillID", EntityIdBillId[1]);
                        }
                        catch (Exception e)
                        {
                        }
                    }             
                    
                }
            }         
            return voucherEntry;
        }
        /// <summary>
        /// 取消凭证传输，呼叫EAS删除凭证，处理EAS返回值
        /// </summary>
        /// <param name="voucher"></param>
        public Hashtable CancelTransVoucher(easVoucher voucher)
        {
            Hashtable Ret = new Hashtable();

            easResult res = easCommonFun.DelVoucher(voucher);
            if (res.status == "ok")
            {
                Ret["Status"] = true;
                Ret["NeedReTrans"] = false;
                voucher.Abstract = "IsDelete";
                Ret["Msg"] ="";
                Common.WriteLog(this.Context, Convert.ToInt32(voucher.OrgID), 1, "删除凭证成功："+voucher.VoucherNo);
                return Ret;
            }
            else
            {
                voucher.VoucherNo ="";
                Ret["Status"] = false;
                // The same two phrases as in TransVoucherByStack decide whether the deletion is
                // worth retrying.
                if (res.status.IndexOf("登录接口失败") >= 0 || res.status.IndexOf("接口调用异常") >= 0)
                {
                    Ret["NeedReTrans"] = true;
                }
                else
                    Ret["NeedReTrans"] = false;
                Ret["Msg"] = (voucher.VoucherNo + ":" + res.status);
            }
            Common.WriteLog(this.Context, Convert.ToInt32(voucher.OrgID), 1, "删除凭证失败：" + voucher.VoucherNo + ":" + res.status);
            return Ret;
        }
       
      
        /// <summary>
        /// Queues each voucher as a new row in entity 2275196 with PortType 1 and Status 0, and
        /// creates its voucher record through SaveVoucherStackTrans, linking the two by
        /// ExVoucherID. Everything is saved in one SaveChanges, and true means that save succeeded.
        /// </summary>
        protected bool SetVoucherTransStack(int OrgID,List<easVoucher> LstVoucher, Dictionary<string, Dictionary<int, List<int>>> dicRefKey, ref List<KeyValuePair<string, string>> lsMsg)
        {
            List<string> lsBillNos = new List<string>();
            try
            {
                EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 2275196L);
                Dictionary<string, EntityObject> dic = new Dictionary<string, EntityObject>();
                foreach (easVoucher voucher in LstVoucher)
                {
                    Dictionary<string, Dictionary<int, List<int>>> dicTmp = new Dictionary<string, Dictionary<int, List<int>>>();
                    // The stored ExtContent carries only this voucher's own SourceID entry. A null
                    // SourceID makes ContainsKey throw ArgumentNullException, which ends in the
                    // rollback path.
                    if (dicRefKey.ContainsKey(voucher.SourceID))
                        dicTmp.Add(voucher.SourceID, dicRefKey[voucher.SourceID]);

                    lsBillNos.Add(voucher.BillNo);
                    EntityObject stackEntity = factory.CreateObject();
                    stackEntity.SetProperty("GroupKey", voucher.BillNo);
                    stackEntity.SetProperty("PortType", 1);
                    stackEntity.SetProperty("PortContent", JsonConvert.SerializeObject(voucher));
                    stackEntity.SetProperty("Status", 0);
                    stackEntity.SetProperty("Date", System.DateTime.Now);
                    stackEntity.SetProperty("BillDate", System.Convert.ToDateTime(voucher.Date));
                    stackEntity.SetProperty("BillNo", voucher.BillNo);
                    stackEntity.SetProperty("OrganizationID", OrgID);
                    stackEntity.SetProperty("ExtContent",JsonConvert.SerializeObject(dicTmp));
                    // The per-voucher message is added before the save. If the save later fails,
                    // lsMsg keeps these entries and the failure message is added after them.
                    lsMsg.Add(new KeyValuePair<string, string>(voucher.RefInfo, string.Format("凭证{0}已传送处理", voucher.BillNo)));
                    EntityObject exVoucher = SaveVoucherStackTrans(voucher, dicTmp);
                    stackEntity.SetProperty("ExVoucherID", exVoucher.PrimaryKeyValue);
                    // dic is keyed by BillNo, so two vouchers with the same bill number throw
                    // ArgumentException, and the whole batch rolls back.
                    dic.Add(voucher.BillNo, exVoucher);
                }
                // SetTrans runs with 1 before the save so its changes are saved in the same
                // SaveChanges call. The catch block calls it with 0 after RejectChanges.
                SetTrans( LstVoucher, dicRefKey, 1);
                Context.SaveChanges();
                foreach (KeyValuePair<string, EntityObject> item in dic)
                {
                    BaseFunc.WriteLog("stack",string.Format("{0}-{1}", item.Key, item.Value.PrimaryKeyValue));
                }
                 BaseFunc.WriteLog("stack", string.Format("凭证压栈处理成功{0}",JsonConvert.SerializeObject( lsBillNos)));
                return true;
            }
            catch (Exception ex)
            {
                // Rejecting pending changes discards every stack row and voucher record created in
                // the loop, so a failed batch leaves nothing half-saved.
                Context.RejectChanges();
                SetTrans(LstVoucher, dicRefKey, 0);
                BaseFunc.WriteLog("stack",string.Format("凭证压栈处理失败{0} {1}", ex.Message,JsonConvert.SerializeObject(lsBillNos)));
                lsMsg.Add(new KeyValuePair<string,string>("",string.Format("凭证压栈处理失败{0}", ex.Message)));
                return false;
            }
        }
    }
}
