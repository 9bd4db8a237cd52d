/*
 * Copies new bank records from an Oracle view into a local entity, run as a timer service.
 * PlayFunction binds the object context from the first account-set ID and, under a lock, calls
 * HandleBankSyncView. HandleBankSyncView gets rows from GetBankList and creates a local object for
 * each row whose PK_BANKDOC is not yet a Number in the local entity. GetBankList reads the newest
 * local UpdDate to choose its lower bound and builds its Oracle connection from RCBConfig, which
 * LoadConfig fills from an XML file and caches in a static field. Per-row results are collected
 * and written to the log as one entry.
 */
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Framework;
using Jallevex.Runtime.BusiLogic;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Data;
using Jallevex.DAL;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using Oracle.ManagedDataAccess.Client;
using Jallevex.Common.Log;
using System.Xml;
using Jallevex.Common.Base;
using Jallevex.BusinessObject;
using System.IO;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    public class DalreTorBankSyncViewTimer : RuntimeBusiLogic, ITimerService
    {

        /// <summary>
        /// Serves only as the lock object, so overlapping calls on the same instance run
        /// HandleBankSyncView one at a time.
        /// </summary>
        Hashtable htlock = new Hashtable();
        /// <summary>
        /// Set by PlayFunction and read by the other instance methods here; it keeps its earlier
        /// value when a later call passes an empty list.
        /// </summary>
        protected ObjectContext objContext;
        /// <summary>
        /// Only the first account-set ID in the list is used; with an empty list the context from
        /// an earlier call, if any, is reused, and with none nothing is synchronised, though both
        /// log lines are still written.
        /// </summary>
        public void PlayFunction(List<int> actsetList)
        {
            if (actsetList.Count > 0)
            {
                int actSetID = actsetList[0];
                objContext = BaseFunc.ObjContext(actSetID.ToString());
            }
            LogHelper.Write("Bank Sync View Query start");
            if (objContext != null)
            {
                lock (htlock)
                {
                    HandleBankSyncView();
                }
            }
            LogHelper.Write("Bank Sync View Query End");
        }

        protected void HandleBankSyncView()
        {
            DataTable dt = null;
            StringBuilder rel = new StringBuilder();
            string errMsg = GetBankList(out dt);
            if (string.IsNullOrEmpty(errMsg))
            {
                if (dt.Rows.Count > 0)
                {
                    // Counts objects created since the last save; SaveChanges runs once it passes
                    // 50, that is after the 51st, 102nd and so on new object, and once more after
                    // the loop for the remainder.
                    int countIndex = 0;
                    ArrayList kh = new ArrayList();
                    foreach (DataRow rows in dt.Rows)
                    {
                        kh.Add(rows["PK_BANKDOC"]);
                    }

                    // All local objects whose Number is among the fetched PK_BANKDOC values are
                    // loaded in one query, so the per-row existence check below runs against this
                    // list instead of the database.
                    EntityObjectFactory envFactory = EntityObjectFactory.GetInstance(objContext, 2273951);
                    Qualifier qualifier = new InValuesQualifier("Number", kh);
                    envFactory.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.BatchFetchMultiForeignKey;
                    EntityObjectList eolist = envFactory.Find(qualifier);
                    string strV = JsonConvert.SerializeObject(dt);

                    // Logs the row count and the whole fetched table serialised as JSON.
                    LogHelper.Write("示例银行：" + dt.Rows.Count + " 结果：" + strV);
                    foreach (DataRow rows in dt.Rows)
                    {
                        string artID = rows["PK_BANKDOC"] == null ? "" : rows["PK_BANKDOC"].ToString();
                        if (eolist.FindFirst("Number={0}", artID) == null)
                        {
                            try
                            {
                                EntityObject eo = envFactory.CreateObject();
                                // Number takes the source pk_bankdoc, the value matched above,
                                // while PK_BankDoc below takes the source docid.
                                eo.SetProperty("Number", rows["pk_bankdoc"] == null ? "" : rows["pk_bankdoc"].ToString());
                                eo.SetProperty("Name", rows["bankdoc_name"] == null ? "" : rows["bankdoc_name"].ToString());
                                eo.SetProperty("Forbidden", 0);
                                eo.SetProperty("timestamp", BaseFunc.GetTimeStamp());
                                eo.SetProperty("BankID", 0);

                                // UpdDate takes the source creation time, the same column
                                // GetBankList filters on, with the current time as text as the
                                // fallback.
                                eo.SetProperty("UpdDate", rows["bankdoc_creationtime"] == null ? DateTime.Now.ToString() : rows["bankdoc_creationtime"].ToString());
                                eo.SetProperty("PK_BankDoc", rows["docid"] == null ? "" : rows["docid"].ToString());
                                eo.SetProperty("PK_BankType", rows["banktype_code"] == null ? "" : rows["banktype_code"].ToString());
                                countIndex = countIndex + 1;
                                if (countIndex > 50)
                                {
                                    objContext.SaveChanges();
                                    countIndex = 0;
                                }
                                rel.AppendLine(string.Format("同步银行[{0}]账号[{1}]成功", rows["bankdoc_name"].ToString(), rows["pk_bankdoc"].ToString()));
                            }
                            catch (Exception ex)
                            {
                                // A failure on one row is recorded with its message and stack
                                // trace, and the loop goes on to the next row.
                                rel.AppendLine(string.Format("同步银行[{0}]账号[{1}]失败，原因：{2}", rows["bankdoc_name"].ToString(), rows["pk_bankdoc"].ToString(), ex.Message + ex.StackTrace));
                            }
                        }
                    }
                }
                else
                {
                    // Only a message is recorded here; the SaveChanges below still runs.
                    rel.AppendLine(string.Format("获取银行账号列表数据为0", ""));
                }
            }
            else
            {
                LogHelper.Write(errMsg);
            }
            // Saves whatever is still pending, including objects left from the last partial batch;
            // it also runs when the fetch returned an error.
            objContext.SaveChanges();
            LogHelper.Write("示例银行同步结果：" + rel.ToString());
        }


        /// <summary>
        /// 获取银行账户
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public string GetBankList(out DataTable dt)
        {
            // dt is always assigned first, so callers get an empty table rather than null on the
            // early return.
            dt = new DataTable();
            // RCBConfig is null when the configuration file is absent; the message is then
            // returned and nothing is queried.
            if (RCBConfig == null)
            {
                LogHelper.Write("获取银行账号列表失败：服务端未配置");
                return string.Format("获取银行账号列表失败：服务端未配置", "");
            }
            try
            {
                // Fixed lower bound; the newest local UpdDate replaces it only when that value is
                // not earlier than it.
                string lastUpdateTime = "2021-03-01";
                //查询最新的银行更新日期
                string sql2 = "select top 1 UpdDate from jzBankNameAndNumber order by UpdDate desc";
                DataTable banktable = BaseFunc.GetData(objContext, sql2);
                if (banktable.Rows.Count > 0)
                {
                    // Example: if the newest local UpdDate is later than the fixed bound, it is
                    // formatted as yyyy-MM-dd HH:mm:ss and becomes the bound, so the query resumes
                    // after that time.
                    DateTime localLatest = Convert.ToDateTime(banktable.Rows[0]["UpdDate"]);
                    if (localLatest >= Convert.ToDateTime(lastUpdateTime))
                    {
                        lastUpdateTime = localLatest.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                string OracleConnStr = GetOracleConnectionString(RCBConfig);
                // Only rows created strictly after lastUpdateTime are selected, ordered by
                // bankdoc_creationtime, and the result is capped at 1000 rows. Any rows beyond that wait for
                // later runs.
                string OracleSql = "select * from( Select docid,pk_bankdoc,bankdoc_name,bankdoc_combinenum,bankdoc_TS,bankdoc_creationtime,banktype_name,banktype_code from blncc.bankdoc_view where 1=1 and bankdoc_creationtime>:lastUpdateTime order by bankdoc_creationtime, pk_bankdoc ) where rownum<=1000 order by rownum asc";
                LogHelper.Write("查询SQL：" + OracleSql);
                using (OracleConnection conn = new OracleConnection(OracleConnStr))
                {
                    conn.Open();
                    OracleCommand cmd = new OracleCommand(OracleSql, conn);
                    // The bound is passed as a bind parameter holding that text, not concatenated
                    // into the SQL.
                    cmd.Parameters.Add(new OracleParameter("lastUpdateTime", lastUpdateTime));
                    OracleDataAdapter ora = new OracleDataAdapter(cmd);
                    ora.Fill(dt);
                }

                // An empty string means success; HandleBankSyncView treats any non-empty return as
                // an error message.
                return "";
            }
            catch (Exception ex)
            {
                // Connection, query and conversion errors all end here and come back as the
                // returned message, with dt holding whatever was filled before the failure.
                LogHelper.Write("获取银行账号列表错误：" + ex.Message + ex.StackTrace);
                return string.Format("获取银行账号列表错误：" + ex.Message + ex.StackTrace, "");
            }
        }

        /// <summary>
        /// Assembles an Oracle connect descriptor with host, port and service name, followed by
        /// user ID and password, taken from the config fields as they are; a null field becomes
        /// empty text in the concatenation.
        /// </summary>
        public static string GetOracleConnectionString(OracleConfig RCBConfig)
        {
            StringBuilder strb = new StringBuilder("");
            strb.Append("Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)");
            strb.Append("(HOST=" + RCBConfig.oracleLink + ")(PORT=" + RCBConfig.oraclePort + ")))");
            strb.Append("(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + RCBConfig.oracleDBServerName + ")))");
            strb.Append(";User ID=" + RCBConfig.oracleUser + ";Password=" + RCBConfig.oraclePassword);
            return strb.ToString();
        }
        /// <summary>
        /// Shared by all instances; once set, it is not reloaded for the life of the process.
        /// </summary>
        private static OracleConfig _RCBConfig;
        public OracleConfig RCBConfig
        {
            get
            {
                // While the config is null, every read calls LoadConfig again, so a file added
                // later is picked up on a later run.
                if (_RCBConfig == null) LoadConfig();
                return _RCBConfig;
            }
        }
        #region 票据接口配置信息

        /// <summary>
        /// 票据接口配置信息
        /// </summary>
        public static void LoadConfig()
        {
            if (_RCBConfig == null)
            {
                // Any failure, including a missing DBConfig node, resets the cache to null and is
                // rethrown as a JallevexException carrying only the message, so that exception
                // reaches whoever read RCBConfig.
                try
                {
                    // The config file is NCCUFConfig.xml in the parent of the base directory, with
                    // "\bin" (any case) removed. If the file is missing, the config stays null
                    // without any error.
                    string file = Path.Combine(System.Text.RegularExpressions.Regex.Replace(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName, @"\\bin", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase), "NCCUFConfig.xml");
                    LogHelper.Write("配置文件：" + file);
                    if (File.Exists(file))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(file);
                        // Only the first DBConfig node anywhere in the document is read; a missing
                        // child node leaves its field null through the ?. operator.
                        XmlNode xNodec = doc.SelectSingleNode("//DBConfig");
                        if (xNodec != null)
                        {
                            _RCBConfig = new OracleConfig
                            {
                                oracleLink = xNodec.SelectSingleNode("oracleLink")?.InnerText,
                                oracleUser = xNodec.SelectSingleNode("oracleAccount")?.InnerText,
                                oraclePassword = xNodec.SelectSingleNode("oraclePassword")?.InnerText,
                                oraclePort = xNodec.SelectSingleNode("oraclePort")?.InnerText,
                                oracleDBServerName = xNodec.SelectSingleNode("oracleDBServerName")?.InnerText
                            };
                        }
                        else { throw new JallevexException("请确认配置文件DBConfig节点"); }
                    }
                }
                catch (Exception ex) { _RCBConfig = null; throw new JallevexException(ex.Message); }
            }
        }
        #endregion
    }
}
