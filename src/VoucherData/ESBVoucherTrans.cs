/*
 * Sends accounting vouchers built from business bills to an ESB web service, records what was
 * sent, and can undo that record. The dictionary-based public TransToESB turns a template and bill
 * IDs into VoucherBill objects through VoucherData. The private TransToESB then converts each bill
 * with GetESBVoucher, posts it, and hands the outcome to SaveVoucher. SaveVoucher writes header,
 * bill-map, entry and help-item rows and flags the bills as transferred with raw SQL.
 * CancelVoucher and DelVoucher reverse this by clearing the bill flags and deleting each header
 * with its child rows. The shared result dictionary carries Status, LogInfo and Exception back to
 * callers.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Common.Voucher;
using Jallevex.ExtendPort.Data.ESBInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jallevex.ExtendPort.Data.ShareCenter;
using Jallevex.Runtime.BusiLogic;


namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// ESB凭证接口
    /// </summary>
    public class ESBVoucherTrans : RuntimeBusiLogic, IAutoVoucherExport
    {

        /// <summary>
        /// Holds the outcome returned to callers. The four-argument dictionary TransToESB and
        /// CancelVoucher replace it with a new dictionary on entry, and the private TransToESB
        /// writes into it, so that method needs it created first. Because it is an instance field,
        /// concurrent calls on one instance share it.
        /// </summary>
        protected Dictionary<string, object> result;


        /// <summary>
        /// Passes a null bill map, so which bills are used rests on VoucherData.GetVoucherData. The
        /// three-argument call binds to the dictionary overload, which turns checking on.
        /// </summary>
        public Dictionary<string, object> TransVoucher(int TemplateID, int OrgID)
        {
            return TransToESB(TemplateID, OrgID, null);
        }

        /// <summary>
        /// 传送凭证
        /// </summary>
        public Dictionary<string, object> TransToESB(int TemplateID, int OrgID, System.Collections.ArrayList arrBills, EntityObject eo)
        {



            //查询当前模板绑定的单据类型
            EntityObject en = EntityObjectFactory.GetInstance(this.Context, 2274488).FindObject(TemplateID);
            // Reads the template (entity type 2274488) and the bill entity type bound to its
            // VoucherBizTypeID. Every ID in arrBills is filed under that single entity type.
            int iEntityID = Convert.ToInt32(en.GetRelatedObject("VoucherBizTypeID").GetProperty("EntityID"));
            EntityObject eoPort = en.GetRelatedObject("VoucherPortSetID");

            Dictionary<int, List<int>> lstBils = new Dictionary<int, List<int>>();
            List<int> lstBill = new List<int>();
            // arrBills must not be null and must hold boxed ints, since foreach unboxes each
            // element to int. Example: arrBills [11, 12] with entity type 500 gives the map {500:
            // [11, 12]}.
            foreach (int id in arrBills)
            {
                lstBill.Add(id);
            }
            lstBils[iEntityID] = lstBill;


            BaseFunc.WriteLog("VoucherBegin");
            // Checking is on only when no EntityObject is passed; any non-null eo turns it off.
            return TransToESB(TemplateID, OrgID, lstBils, eo == null ? true : false);
        }


        /// <summary>
        /// Shorthand for the four-argument overload with checking on.
        /// </summary>
        public Dictionary<string, object> TransToESB(int TemplateID, int OrgID, Dictionary<int, List<int>> lstBils)
        {
            return TransToESB(TemplateID, OrgID, lstBils, true);
        }
        /// <summary>
        /// 传送凭证
        /// </summary>
        public Dictionary<string, object> TransToESB(int TemplateID, int OrgID, Dictionary<int, List<int>> lstBils, bool isNeedCheck)
        {


            // Starts a fresh result so nothing from an earlier call on this instance carries into
            // this one.
            result = new Dictionary<string, object>();

            // VoucherData is created by type name from the assembly, and its check flag is set
            // before GetVoucherData runs so that call sees it.
            VoucherData vData = (VoucherData)CreateInstance("Jallevex.ExtendPort.Data.dll", "Jallevex.ExtendPort.Data.VoucherData.VoucherData");
            vData.IsNeedCheck = isNeedCheck;
            List<VoucherBill> lstVoucherBills = vData.GetVoucherData(TemplateID, OrgID, lstBils);

            BaseFunc.WriteLog("VoucherData");
            // A null or empty list skips sending and saving entirely and reports Failed with one
            // message keyed "0". Otherwise the private overload fills result.
            if (lstVoucherBills != null && lstVoucherBills.Count > 0)
            {
                TransToESB(lstVoucherBills, TemplateID);
            }
            else
            {
                List<KeyValuePair<string, string>> lsMsg = new List<KeyValuePair<string, string>>();
                result["Status"] = "Failed";
                lsMsg.Add(new KeyValuePair<string, string>("0", "未找到凭证数据!"));
                result["Exception"] = lsMsg;
            }
            return result;
        }

        /// <summary>
        /// 获取错误结果
        /// </summary>
        private string GetErrorResult(int Ret)
        {
            // Maps the service return codes 10000 to 10006 to fixed messages. Any other code,
            // including 0, falls to the generic message.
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
        /// 归档删除
        /// </summary>
        private void DelVoucher(List<easVoucher> lsVouchers)
        {
            // Collects one UPDATE per bill entity type into a single batch, so the flags are reset
            // in one call after all headers are processed.
            StringBuilder builder = new StringBuilder();
            EntityObjectFactory exFac = EntityObjectFactory.GetInstance(Context, 2274356);
            // Only vouchers whose Abstract is exactly "IsDelete" are undone. RefInfo is matched
            // against the header's GroupFlag, which SaveVoucher fills from the bill's RefNo. Only
            // the first matching header (entity type 2274356) is taken.
            foreach (easVoucher v in lsVouchers.Where(v => v.Abstract == "IsDelete"))
            {
                EntityObject eoExVouchDefine = exFac.FindFirst(" GroupFlag={0}", v.RefInfo);
                if (eoExVouchDefine != null)
                {
                    EntityObjectList eolExDes = eoExVouchDefine.GetChildEntityObjects(2274357);
                    if (eolExDes != null && eolExDes.Count > 0)
                    {
                        // Groups the BillIDs of the child map rows (entity type 2274357) by
                        // EntityID. The list stored in the table is the same object later rows
                        // append to. Example: rows (5,1), (5,2) and (7,3) give 5→[1,2] and 7→[3].
                        Hashtable ht = new Hashtable();
                        List<int> lstIds = new List<int>();
                        foreach (EntityObject eoExDes in eolExDes)
                        {
                            if (ht.ContainsKey((int)eoExDes.GetProperty("EntityID")))
                            {
                                lstIds = ht[(int)eoExDes.GetProperty("EntityID")] as List<int>;
                                lstIds.Add((int)eoExDes.GetProperty("BillID"));
                            }
                            else
                            {
                                lstIds = new List<int>();
                                lstIds.Add((int)eoExDes.GetProperty("BillID"));
                                ht[(int)eoExDes.GetProperty("EntityID")] = lstIds;
                            }
                        }
                        foreach (DictionaryEntry dict in ht)
                        {
                            lstIds = dict.Value as List<int>;
                            string ids = string.Join(",", lstIds.ToArray());
                            // Each group becomes an UPDATE on that entity's table, setting its
                            // transfer column to 0 for the listed IDs, e.g. WHERE ID in(1,2).
                            builder.AppendFormat(" UPDATE {0} SET {1}=0 WHERE ID in({2}) ", BaseFunc.GetTableName(Context, Convert.ToInt32(dict.Key)), BaseFunc.GetTransCol(Convert.ToInt32(dict.Key)), ids.ToString());
                        }
                    }
                    // Children are removed before the header, and a header with no child rows is
                    // still deleted.
                    eoExVouchDefine.DeleteChildEntityObjects();
                    eoExVouchDefine.Delete();
                }
            }
            // The batch runs through its own query object on the connection string before
            // SaveChanges commits the deletions. The flag reset is therefore a separate step from
            // the entity save.
            if (builder.Length > 0)
            {
                NativeQueryCommand command = new NativeQueryCommand();
                command.CommandText = builder.ToString();
                BaseFunc.WriteLog("撤回凭证SQL:" + builder.ToString());
                new SqlNativeQuery().ExecuteNonQuery(Context.ConnectionString, command);
            }
            // SaveChanges runs even when no voucher matched.
            Context.SaveChanges();
        }

        /// <summary>
        /// Undoes exported vouchers by header ID. For each header found, it clears the transfer
        /// flag on every mapped bill through the entity layer, records one message per bill, and
        /// deletes the header with its map rows. IDs with no header are skipped without a message.
        /// A single SaveChanges at the end commits all flag changes and deletions together. Status
        /// is always OK, LogInfo lists the headers undone, and Exception carries the per-bill
        /// messages.
        /// </summary>
        public Dictionary<string, object> CancelVoucher(List<int> lsVoucher)
        {
            List<KeyValuePair<string, string>> lsMsg = new List<KeyValuePair<string, string>>();
            StringBuilder builder = new StringBuilder();
            result = new Dictionary<string, object>();
            EntityObjectFactory eF = EntityObjectFactory.GetInstance(Context, 2274356);
            foreach (int v in lsVoucher)
            {
                EntityObject exVoucherDefine = eF.FindObject(v);
                if (exVoucherDefine != null)
                {
                    builder.AppendLine(string.Format("撤回凭证{0}-{1}。", exVoucherDefine.GetProperty("VoucherName"), exVoucherDefine.GetProperty("VoucherNum")));
                    EntityObjectList eolExDes = exVoucherDefine.GetChildEntityObjects(2274357);
                    foreach (EntityObject eoExdes in eolExDes)
                    {

                        int iEntityID = (int)eoExdes.GetProperty("EntityID");
                        int iBillID = (int)eoExdes.GetProperty("BillID");
                        EntityObject eoBill = EntityObjectFactory.GetInstance(Context, iEntityID).FindObject(iBillID);
                        // Bills that no longer exist are passed over silently. The message key is
                        // EntityID_BillID, e.g. 500_11.
                        if (eoBill != null)
                        {
                            eoBill.SetProperty(BaseFunc.GetTransCol(iEntityID), false);
                            lsMsg.Add(new KeyValuePair<string, string>(string.Format("{0}_{1}", iEntityID, iBillID), string.Format("撤销成功:单据号:{0}", eoBill.ToString())));
                        }
                    }
                    exVoucherDefine.DeleteChildEntityObjects();
                    exVoucherDefine.Delete();
                }
            }
            Context.SaveChanges();
            result["Status"] = "OK";
            result["LogInfo"] = builder.ToString();
            result["Exception"] = lsMsg;
            return result;
        }

        /// <summary>
        /// 获得撤回的凭证
        /// </summary>
        private List<easVoucher> GetCancelTransData(List<int> lsTransIds)
        {
            List<easVoucher> lsVoucher = new List<easVoucher>();
            // The IDs are joined straight into the IN list; the list must be non-empty for the
            // statement to be well formed.
            string sql = string.Format("SELECT * FROM jzExVoucher WHERE ID IN ({0})", string.Join(",", lsTransIds));
            DataTable dt = BaseFunc.GetData(Context, sql);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    easVoucher v = new easVoucher();
                    v.OrgCode = Convert.ToString(row["OrgCode"]);
                    v.Year = Convert.ToString(row["Year"]);
                    // Month is taken from the Date column and written without padding, e.g. a date
                    // in March gives "3".
                    v.Month = Convert.ToDateTime(row["Date"]).Month.ToString();
                    v.VoucherNo = Convert.ToString(row["VoucherNum"]);
                    // RefInfo carries GroupFlag, the key DelVoucher looks headers up by. Abstract
                    // is left unset here.
                    v.RefInfo = Convert.ToString(row["GroupFlag"]);
                    v.OrgID = Convert.ToInt32(row["OrganizationID"]).ToString();
                    lsVoucher.Add(v);
                }
            }
            return lsVoucher;
        }


        /// <summary>
        /// 凭证传送
        /// </summary>
        private void TransToESB(List<VoucherBill> vouchers, int TemplateID)
        {
            // Sends each VoucherBill, then saves the outcome and fills result. Any exception
            // escaping the loop is logged with its stack trace and rethrown as a new Exception
            // carrying only the message.
            try
            {
                EntityObject en = EntityObjectFactory.GetInstance(Context, 2274488).FindObject(TemplateID);
                int iEntityID = Convert.ToInt32(en.GetRelatedObject("VoucherBizTypeID").GetProperty("EntityID"));
                EntityObject eoPort = en.GetRelatedObject("VoucherPortSetID");
                // Without a port set on the template, nothing is sent or saved and every voucher
                // counts as failed. Exception holds a string here rather than the message list
                // used elsewhere.
                if (eoPort == null)
                {
                    BaseFunc.WriteLog(string.Format("凭证传送失败:{0}", "凭证接口未设置"));
                    result["Status"] = "Failed";
                    result["LogInfo"] = string.Format("预计生成凭证数:{0}，成功:{1},失败：{2},凭证接口未设置", vouchers.Count, 0, vouchers.Count);
                    result["Exception"] = string.Format("凭证传送失败:{0}", "凭证接口未设置");
                    return;
                }

                //记录日至文件
                List<KeyValuePair<string, string>> lsMsg = new List<KeyValuePair<string, string>>();
                //加载HLB网络配置 
                CommonFun.LoadDravarelConfig();
                // VoucherNum starts at 1 and GetESBVoucher advances it through ref, so the n-th
                // bill in the list is numbered n.
                int VoucherNum = 1;
                int tempCount = 0;
                BaseFunc.WriteLog("凭证数据:" + JsonConvert.SerializeObject(vouchers));

                foreach (VoucherBill bill in vouchers)
                {
                    //构造凭证数据
                    ESBVoucherData vData = GetESBVoucher(bill, en, eoPort, ref VoucherNum);
                    // A failure of one voucher is logged and recorded under its RefNo but does not
                    // stop the rest.
                    try
                    {
                        BaseFunc.WriteLog("凭证报文:" + JsonConvert.SerializeObject(vData));
                        string exVchID = "";
                        string retString = "";
                        if (!CommonFun.CallESBVoucher(ref retString, ref exVchID, string.Format("http://{0}/ESBWS/services/RequestInPort?wsdl", ((EntityObject)eoPort).GetProperty("URL").ToString()), vData))
                        {
                            BaseFunc.WriteLog(string.Format("凭证传送失败:{0}", retString));
                            lsMsg.Add(new KeyValuePair<string, string>(bill.RefNo, retString));
                            bill.VoucherKey = "";
                        }
                        else
                        {
                            // tempCount counts only successful sends and drives Status and the
                            // counts in LogInfo.
                            tempCount++;
                            bill.VoucherKey = retString;
                            bill.ExVchID = exVchID;
                        }
                        BaseFunc.WriteLog("传送结果:" + JsonConvert.SerializeObject(retString));
                    }
                    catch (Exception ex)
                    {
                        // An exception leaves VoucherKey untouched, and SaveVoucher decides on
                        // whatever value it holds.
                        BaseFunc.WriteLog("传送结果:" + ex.Message);
                        lsMsg.Add(new KeyValuePair<string, string>(bill.RefNo, ex.Message));
                    }
                }

                //保存凭证
                SaveVoucher(vouchers, TemplateID, lsMsg);

                // Status is OK if at least one voucher went through. Example: 5 vouchers with 3
                // sent give counts 5, 3 and 2 in LogInfo.
                result["Status"] = tempCount > 0 ? "OK" : "Failed";
                result["LogInfo"] = string.Format("预计生成凭证数:{0}，成功:{1},失败：{2}", vouchers.Count, tempCount, vouchers.Count - tempCount);
                result["Exception"] = lsMsg;
            }
            catch (Exception ex)
            {
                BaseFunc.WriteLog(string.Format("凭证传送失败:{0},{1}", ex.Message, ex.StackTrace));
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// 保存凭证
        /// </summary>
        private void SaveVoucher(List<VoucherBill> lsVouchers, int TemplateID, List<KeyValuePair<string, string>> lsMsg)
        {
            // Writes local records for sent vouchers and marks their bills as transferred.
            // Failures are logged and rethrown with throw, keeping the original exception.
            try
            {
                ObjectContext ctx = Context;
                if (lsVouchers != null && lsVouchers.Count > 0)
                {
                    StringBuilder builder = new StringBuilder();
                    List<EntityObject> lsExV = new List<EntityObject>();
                    EntityObjectFactory eoFactDefine = EntityObjectFactory.GetInstance(ctx, 2274356);
                    EntityObjectFactory eoBillMap = EntityObjectFactory.GetInstance(ctx, 2274357);
                    EntityObjectFactory eoFactEntry = EntityObjectFactory.GetInstance(ctx, 2274433);
                    EntityObjectFactory eoFactHelpItem = EntityObjectFactory.GetInstance(ctx, 2274513);
                    int n = 0;
                    foreach (VoucherBill v in lsVouchers)
                    {
                        // Only bills with a non-empty VoucherKey, that is those the ESB accepted,
                        // get a header (entity type 2274356). The key is stored as VoucherNum and
                        // RefNo as GroupFlag, which DelVoucher later matches.
                        if (v.VoucherKey != null && !v.VoucherKey.Equals(""))
                        {
                            EntityObject eoExVoucherDefine = null;
                            eoExVoucherDefine = eoFactDefine.CreateObject();
                            eoExVoucherDefine.SetProperty("OrganizationID", v.OrgID);
                            eoExVoucherDefine.SetProperty("OrgCode", v.CompanyNum);
                            eoExVoucherDefine.SetProperty("Year", v.Year);
                            eoExVoucherDefine.SetProperty("Period", v.Period);
                            eoExVoucherDefine.SetProperty("Date", v.Date);
                            eoExVoucherDefine.SetProperty("VoucherName", v.VoucherType);
                            eoExVoucherDefine.SetProperty("VoucherNum", string.IsNullOrEmpty(v.VoucherKey) ? "" : v.VoucherKey);
                            eoExVoucherDefine.SetProperty("GroupFlag", v.RefNo);
                            eoExVoucherDefine.SetProperty("SysUserID", Context.UserID);
                            eoExVoucherDefine.SetProperty("TransDate", DateTime.Now);
                            eoExVoucherDefine.SetProperty("VoucherType", 1);
                            eoExVoucherDefine.SetProperty("VoucherTemplateID", TemplateID);
                            eoExVoucherDefine.SetProperty("ExVchID", v.ExVchID);

                            // Headers are kept so their keys can be logged after SaveChanges.
                            lsExV.Add(eoExVoucherDefine);

                            // One map row (entity type 2274357) per bill ties it to the header
                            // through the header's PrimaryKeyValue, read right after CreateObject.
                            // CancelVoucher and DelVoucher walk these rows to clear the flags.
                            if (v.lsBills != null && v.lsBills.Count > 0)
                            {
                                foreach (KeyValuePair<int, List<int>> pair in v.lsBills)
                                {
                                    List<int> lstPKs = pair.Value as List<int>;
                                    if (lstPKs != null)
                                    {
                                        foreach (int billPK in lstPKs)
                                        {
                                            EntityObject eoBill = eoBillMap.CreateObject();
                                            eoBill.SetProperty("ExVoucherID", eoExVoucherDefine.PrimaryKeyValue);
                                            eoBill.SetProperty("EntityID", pair.Key);
                                            eoBill.SetProperty("BillID", billPK);
                                            if (!string.IsNullOrEmpty(v.VoucherKey))
                                            {
                                                // The UPDATE sets the entity's transfer column to 1
                                                // for the whole PK list and is appended once for
                                                // each PK in it. A list of 3 IDs therefore adds the
                                                // same statement three times, each giving the same
                                                // result.
                                                string ids = string.Join(",", lstPKs);
                                                builder.AppendFormat(" UPDATE {0} SET {1}=1 WHERE ID in({2}) ", BaseFunc.GetTableName(Context, Convert.ToInt32(pair.Key)), BaseFunc.GetTransCol(Convert.ToInt32(pair.Key)), ids.ToString());
                                            }
                                        }
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(v.VoucherKey) && eoExVoucherDefine.EntityMap.GetDataEntityCol("Description") != null)
                            {
                                eoExVoucherDefine.SetProperty("Description", lsMsg[n].Value.Length > 1000 ? lsMsg[n].Value.Substring(0, 1000) : lsMsg[n].Value);
                                n++;
                            }

                            // Each entry becomes a body row (entity type 2274433). DC 0 puts
                            // Amount in DebitAmount, any DC above 0 puts it in CreditAmount, and
                            // the other side is 0.
                            if (v.Entrys != null && v.Entrys.Count > 0)
                            {
                                foreach (VoucherEntry entry in v.Entrys)
                                {
                                    EntityObject exVoucherBody = eoFactEntry.CreateObject();
                                    exVoucherBody.SetProperty("ExVoucherID", eoExVoucherDefine.PrimaryKeyValue);
                                    exVoucherBody.SetProperty("EntryDesc", entry.Abstract);
                                    exVoucherBody.SetProperty("Account", entry.Account);
                                    exVoucherBody.SetProperty("DC", entry.DC);
                                    exVoucherBody.SetProperty("Currency", entry.Currency);
                                    exVoucherBody.SetProperty("ExchangeRate", entry.ExchangeRate);
                                    exVoucherBody.SetProperty("AmountFor", entry.AmountFor);
                                    exVoucherBody.SetProperty("Unit", "");
                                    exVoucherBody.SetProperty("DebitAmount", entry.DC == 0 ? entry.Amount : 0);
                                    exVoucherBody.SetProperty("CreditAmount", entry.DC > 0 ? entry.Amount : 0);
                                    if (entry.HelpItems != null && entry.HelpItems.Count > 0)
                                    {
                                        // Item columns on the entry row come from the first help
                                        // item only, and hold at most its first 3 items, though
                                        // help-item rows allow up to 4.
                                        if (entry.HelpItems[0].VoucherItems != null && entry.HelpItems[0].VoucherItems.Count > 0)
                                        {
                                            // The entry row names these columns ItemType1 to
                                            // ItemType3, while help-item rows and the branch
                                            // without help items use ItemClass.
                                            for (int y = 1; y <= entry.HelpItems[0].VoucherItems.Count && y <= 3; y++)
                                            {
                                                exVoucherBody.SetProperty("ItemType" + y.ToString(), entry.HelpItems[0].VoucherItems[y - 1].ClassName);
                                                exVoucherBody.SetProperty("ItemNumber" + y.ToString(), entry.HelpItems[0].VoucherItems[y - 1].ItemNumber);
                                                exVoucherBody.SetProperty("ItemName" + y.ToString(), entry.HelpItems[0].VoucherItems[y - 1].ItemName);
                                            }
                                            // Help-item rows (entity type 2274513) are written
                                            // only inside this branch, so they exist only when the
                                            // first help item has items. Each row links to the
                                            // body row by its PrimaryKeyValue and takes up to 4
                                            // items.
                                            foreach (var d in entry.HelpItems)
                                            {
                                                EntityObject helpItem = eoFactHelpItem.CreateObject();
                                                helpItem.SetProperty("ExVoucherBodyID", exVoucherBody.PrimaryKeyValue);
                                                helpItem.SetProperty("Amount", d.Amount);
                                                helpItem.SetProperty("Date", d.Date);
                                                if (d.VoucherItems != null && d.VoucherItems.Count > 0)
                                                {
                                                    for (int y = 1; y <= d.VoucherItems.Count; y++)
                                                    {
                                                        if (y > 4) break;
                                                        helpItem.SetProperty("ItemClass" + y.ToString(), d.VoucherItems[y - 1].ClassName);
                                                        helpItem.SetProperty("ItemNumber" + y.ToString(), d.VoucherItems[y - 1].ItemNumber);
                                                        helpItem.SetProperty("ItemName" + y.ToString(), d.VoucherItems[y - 1].ItemName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (entry.VoucherItems != null && entry.VoucherItems.Count > 0)
                                    {
                                        // Entries without help items store up to 4 items directly
                                        // on the body row in the ItemClass, ItemNumber and
                                        // ItemName columns; a fifth and any later items are
                                        // dropped.
                                        for (int y = 1; y <= entry.VoucherItems.Count; y++)
                                        {
                                            if (y > 4) break;
                                            exVoucherBody.SetProperty("ItemClass" + y.ToString(), entry.VoucherItems[y - 1].ClassName);
                                            exVoucherBody.SetProperty("ItemNumber" + y.ToString(), entry.VoucherItems[y - 1].ItemNumber);
                                            exVoucherBody.SetProperty("ItemName" + y.ToString(), entry.VoucherItems[y - 1].ItemName);
                                        }
                                    }
                                }
                            }

                        }
                    }

                    //更新是否传输
                    if (builder.Length > 0)
                    {
                        // All bill flag UPDATEs run as one batch through the base class query
                        // proxy before SaveChanges writes the new rows.
                        NativeQueryCommand command = new NativeQueryCommand();
                        command.CommandText = builder.ToString();
                        base.NativeQueryProxy.ExecuteNonQuery(command);
                    }
                    // SaveNoCheck is turned on before the save that commits headers, map rows,
                    // body rows and help items.
                    ctx.SaveNoCheck = true;
                    ctx.SaveChanges();

                    BaseFunc.WriteLog("voucher saved");
                    // Logged after SaveChanges, so the primary keys shown are those after the
                    // save.
                    foreach (EntityObject t in lsExV)
                    {
                        BaseFunc.WriteLog(string.Format("voucher {0} {1}", t.PrimaryKeyValue, t.GetProperty("VoucherNum")));
                    }
                }
            }
            catch (Exception ex)
            {
                BaseFunc.WriteLog("凭证保存失败:" + ex.Message);
                throw;
            }

        }


        /// <summary>
        /// Turns a JSON reply into a VoucherResult. The property names code, msg and vocherNumber
        /// are matched ignoring case, and the reply counts as success only when code is exactly
        /// "S". Example: {"Code":"S","msg":"ok","vocherNumber":"V1"} gives isOk true and ESBNum V1,
        /// while a code of "s" or "E" gives isOk false and an empty ESBNum. Blank or whitespace
        /// input returns isOk false without parsing; input that is not a JSON object makes
        /// JObject.Parse throw.
        /// </summary>
        private VoucherResult GetVoucherInfoByMsg(string strMsg)
        {
            VoucherResult result = new VoucherResult();
            if (strMsg.ToString().Trim() == "")
            {
                result.isOk = false;
                result.Message = "未返回结果";
                result.ESBNum = "";
            }
            else
            {
                string Code = "";
                string msg = "";
                string vocherNumber = "";

                JObject json = JObject.Parse(strMsg);

                // If two property names differ only in case, the later one wins.
                foreach (JToken token in json.Children())
                {
                    JProperty prop = token as JProperty;
                    if ("Code".ToLower().Equals(prop.Name.ToLower()))
                    { Code = prop.Value.ToString(); }

                    if ("msg".ToLower().Equals(prop.Name.ToLower()))
                    { msg = prop.Value.ToString(); }

                    if ("vocherNumber".ToLower().Equals(prop.Name.ToLower()))
                    { vocherNumber = prop.Value.ToString(); }
                }
                if ("S".Equals(Code))
                {
                    result.isOk = true;
                    result.Message = msg;
                    result.ESBNum = vocherNumber;
                }
                else
                {
                    result.isOk = false;
                    result.Message = msg;
                    result.ESBNum = "";
                }
            }
            return result;
        }

        /// <summary>
        /// Parsed reply: isOk marks success, Message comes from msg, and ESBNum comes from
        /// vocherNumber, empty unless successful.
        /// </summary>
        private class VoucherResult
        {
            public bool isOk { get; set; }
            public string Message { get; set; }
            public string ESBNum { get; set; }
        }

        /// <summary>
        /// Through reflection, sets every public property whose type name contains "string" to an
        /// empty string. String fields that GetESBVoucher does not assign then hold "" rather than
        /// null.
        /// </summary>
        private void SetDefault(object w)
        {
            Type type = w.GetType();
            foreach (System.Reflection.PropertyInfo p in type.GetProperties())
            {
                if (p.PropertyType.ToString().ToLower().IndexOf("string") >= 0)
                {
                    type.InvokeMember(p.Name,
                                      System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                                      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.SetProperty,
                                      null, w, new object[] { "" });
                }
            }
        }

        /// <summary>
        /// 返回ESB的凭证数据格式
        /// </summary>
        private ESBVoucherData GetESBVoucher(VoucherBill vbill, EntityObject eoTemplate, EntityObject eoPort, ref int VoucherNum)
        {
            // Builds the request for one bill: an ESBVoucherData whose data list holds a single
            // ESBVoucher with one ESBEntry per VoucherEntry. It then advances VoucherNum by one.
            List<ESBVoucher> vouchers = new List<ESBVoucher>();
            ESBVoucherData res = new ESBVoucherData();
            res.data = vouchers;

            List<ESBEntry> lsEntry = new List<ESBEntry>();

            //原则上的保存格式
            ESBVoucher eVouch = new ESBVoucher();
            //初始化字符串
            SetDefault(eVouch);

            // Example: voucher type PZ with VoucherNum 3 gives PZ_3. The number counts bills
            // within one send, starting at the caller's value of 1.
            eVouch.voucherNumber = vbill.VoucherType + "_" +  VoucherNum;//凭证类型+单据顺序号
            eVouch.companyNumber = vbill.CompanyNum;
            // The date is sent as year-month-day hour:minute:second in 24-hour form.
            eVouch.bookedDate = vbill.Date.ToString("yyyy-MM-dd HH:mm:ss");
            eVouch.voucherType = vbill.VoucherType;
            eVouch.creator = vbill.Creater;
            eVouch.entries = new List<ESBEntry>();
            vouchers.Add(eVouch);

            foreach (VoucherEntry entry in vbill.Entrys)
            {
                ESBEntry eEntry = new ESBEntry();
                // DC 0 is debit and maps to entryDC 1; any other DC maps to -1. Credit is filled
                // only for DC 1, so a DC of 2 would send -1 with both amounts 0.
                eEntry.entryDC = entry.DC == 0 ? "1" : "-1";
                // Amounts are rounded to 2 places with halves away from zero, e.g. 12.125 becomes
                // 12.13; the other side is sent as 0.
                eEntry.debitAmount = (entry.DC == 0 ? Math.Round(Convert.ToDouble(entry.Amount), 2, MidpointRounding.AwayFromZero) : 0).ToString();
                eEntry.creditAmount = (entry.DC == 1 ? Math.Round(Convert.ToDouble(entry.Amount), 2, MidpointRounding.AwayFromZero) : 0).ToString();
                eEntry.currencyNumber = entry.Currency;
                eEntry.voucherAbstract = entry.Abstract;
                eEntry.accountNumber = entry.Account;

                eVouch.entries.Add(eEntry);

                // Auxiliary items come from the entry's own VoucherItems, not its HelpItems. An
                // entry without them gets an empty assgrp list rather than null.
                if (entry.VoucherItems != null && entry.VoucherItems.Count > 0)
                {
                    List<ESBAssgrp> lsAssItem = new List<ESBAssgrp>();
                    foreach (VoucherItem item in entry.VoucherItems)
                    {
                        ESBAssgrp eAssItem = new ESBAssgrp();
                        eAssItem.asstActType = item.ClassName;
                        eAssItem.asstActNumber = item.ItemNumber;
                        eAssItem.asstActName = item.ItemName;
                        lsAssItem.Add(eAssItem);
                    }

                    eEntry.assgrp = lsAssItem;
                }
                else
                {
                    eEntry.assgrp = new List<ESBAssgrp>();
                }
            }
            // Advanced once per voucher, after all its entries are built.
            VoucherNum++;
            return res;
        }

    }
}
