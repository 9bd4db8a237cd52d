/*
 * Finds the voucher number recorded for an export guid and checks whether a given voucher exists.
 * Each call chooses one of two paths. If WebSqlAsml.xml is found in the application folder, the
 * call goes to a web service proxy whose address comes from BaseFunc.LoadWebSqlAsml, and the
 * request and reply are logged. Otherwise the view named in BaseFunc.vouconfig is queried
 * directly, over SQL Server or Oracle depending on vouconfig.Type. GetVoucherConfig returns that
 * same vouconfig as a Hashtable after BaseFunc.LoadDBConfig runs. Both lookups log any exception
 * to the EAS log and throw a new Exception that carries only the original message.
 */
using System;
using System.Collections;
using System.Linq;

using System.Web;
using System.Web.Services;

using System.Security.Cryptography;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Management;

using System.Data;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using Jallevex.Framework;
using Jallevex.Common.Log;
using Jallevex.MetaData;
using Jallevex.Core;
using Jallevex.BusinessObject;

using Jallevex.Runtime.BusiLogic;
using System.Transactions;

using System.Runtime.Serialization.Formatters.Binary;

using Jallevex.ExportFinance.Data;
using Jallevex.ExtendPort.Data.YYVoucher;

/// <summary>
/// EAS凭证信息服务类
/// </summary>
/// <returns></returns>
namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// EAS凭证信息 WebService类
    /// </summary>
    public class EASVoucherInfoPort : RuntimeBusiLogic
    {
        /// <summary>
        /// Returns the database settings the direct path relies on. Success is 0 with a message
        /// when vouconfig is still null after loading.
        /// </summary>
        public Hashtable GetVoucherConfig()
        {
            Hashtable ht = new Hashtable();
            try
            {
                // Called on every request, with no cache check here; whether it reloads is decided
                // inside BaseFunc.
                BaseFunc.LoadDBConfig();
                if (BaseFunc.vouconfig == null)
                {         
                    ht["Success"] = 0;
                    ht["Message"] = string.Format("获取凭证信息出错：服务端未配置");
                    return ht;
                }
                ht["Success"] = 1;
                ht["Type"] = BaseFunc.vouconfig.Type;
                ht["IP"] = BaseFunc.vouconfig.IP;
                ht["Port"] = BaseFunc.vouconfig.Port;
                ht["User"] = BaseFunc.vouconfig.User;
                ht["Password"] = BaseFunc.vouconfig.Password;
                ht["DBServerName"] = BaseFunc.vouconfig.DBServerName;
                ht["ViewName"] = BaseFunc.vouconfig.ViewName;
            }
            catch (Exception ex)
            {
                ht["Success"] = 0;
                ht["Message"] = ex.Message;
            }
            return ht;
        }

        /// <summary>
        /// Static, so callers need no instance. Its direct path uses only BaseFunc settings and no
        /// Context.
        /// </summary>
        public static string GetVoucherNumber(string exportGuid)
            {
              
            try
            {
            // Whether this file exists decides web mode. The ApplicationBase path is tried only
            // when the BaseDirectory path has no such file.
            string path = AppDomain.CurrentDomain.BaseDirectory + "WebSqlAsml.xml";

            if (!System.IO.File.Exists(path))
            {
                path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "WebSqlAsml.xml";
            }
            if (System.IO.File.Exists(path))
            {

                // The braces are passed as format arguments because literal braces in the format
                // string would be read as placeholders.
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("Jallevex.ExtendPort.Data.EASVoucherInfoPort.GetVoucherNumber请求报文{1} \"exportGuid\":\"{0}\" {2}\n",
                    exportGuid,"{","}"));

                JallevexYYVoucher jallevexEASVoucher = new JallevexYYVoucher();
                string strWebSqlAsml = Jallevex.ExtendPort.Data.BaseFunc.LoadWebSqlAsml();
                jallevexEASVoucher.Url = strWebSqlAsml;
                // Sets how long the proxy waits before giving up on the remote lookup.
                jallevexEASVoucher.Timeout = 600000;
                string result = string.Empty;

                // A failure of the remote call is swallowed and result stays empty. In web mode
                // that empty string is logged and returned instead of an exception.
                try
                {
                    result = jallevexEASVoucher.GetVoucherNumber(exportGuid);
                }
                catch
                { }
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("Jallevex.ExtendPort.Data.EASVoucherInfoPort.GetVoucherNumber接收报文{1} \"GetVoucherNumber\":\"{0}\" {2}\n", result,"{","}"));
                return result;
            }
            else
            {

                #region "非web模式处理"
                string voucherNum = "";
                DataTable dt = new DataTable();

                string dbconnectionstring = Jallevex.ExtendPort.Data.BaseFunc.GetDBConnectionString();

                // When the voucher interface is disabled, the direct path returns an empty string
                // at once, without querying and without the not-found exception below.
                if (Jallevex.ExtendPort.Data.BaseFunc.vouconfig.Enable == false) return "";
                // Type "0" means SQL Server with @ parameters; any other value means Oracle with :
                // parameters. Example: view V with Type "0" gives "Select * from V where
                // 参考信息=@ExportGuid".
                string paramPrefix = Jallevex.ExtendPort.Data.BaseFunc.vouconfig.Type == "0" ? "@" : ":";
                string strsql = string.Format("Select * from {0} where 参考信息={1}ExportGuid", Jallevex.ExtendPort.Data.BaseFunc.vouconfig.ViewName, paramPrefix);

                if (Jallevex.ExtendPort.Data.BaseFunc.vouconfig.Type == "0")
                {

                    using (SqlConnection conn = new SqlConnection(dbconnectionstring))
                    {

                        // SqlDataAdapter.Fill opens and closes a closed connection by itself,
                        // which is why only the Oracle branch calls Open.
                        SqlDataAdapter da = new SqlDataAdapter(strsql, conn);
                        // A null guid is bound as an empty string, not as a database NULL.
                        da.SelectCommand.Parameters.AddWithValue("@ExportGuid", exportGuid ?? string.Empty);
                        da.Fill(dt);
                    }
                }
                else
                {

                    using (OracleConnection conn = new OracleConnection(dbconnectionstring))
                    {
                        conn.Open();
                        OracleDataAdapter da = new OracleDataAdapter(strsql, conn);
                        // The Oracle parameter name carries no prefix, while the SQL text refers
                        // to it as :ExportGuid.
                        da.SelectCommand.Parameters.Add(new OracleParameter("ExportGuid", exportGuid ?? string.Empty));
                        da.Fill(dt);
                    }
                }

                // If several rows match, only the first row's voucher number is used.
                if (dt.Rows.Count > 0)
                {

                    voucherNum = dt.Rows[0]["凭证号"].ToString().Trim();

                }

                // Both no matching row and a blank voucher number end here, with the guid in the
                // message. The outer catch then logs it and wraps it again.
                if (voucherNum == "")
                {
                    throw new Exception(string.Format("未获取到凭证号![{0}]", exportGuid));
                }
                return voucherNum;
                #endregion
            }
                
            }
            catch (Exception ex)
            {

                // Only ex.Message is logged and rethrown, so the caller does not receive the
                // original exception object or its stack.
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("来自Jeez.ExtendPort.Data.EASVoucherInfoPort.GetVoucherNumber的异常：{0}\n", ex.Message));
                throw new Exception(string.Format("来自Jeez.ExtendPort.Data.EASVoucherInfoPort.GetVoucherNumber的异常：{0}\n", ex.Message));
                
            }
        
        }

        /// <summary>
        /// Returns true when the voucher counts as present. In web mode the remote service decides.
        /// In direct mode it is also true when no export record uses the guid or the interface is
        /// disabled. It is false only when the view has no row matching both the guid and the
        /// voucher number.
        /// </summary>
        public bool VoucherExists(string voucherNum, string exportGuid)
        {
            
            try
            {
            string path = AppDomain.CurrentDomain.BaseDirectory + "WebSqlAsml.xml";

            if (!System.IO.File.Exists(path))
            {
                path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "WebSqlAsml.xml";
            }
            if (System.IO.File.Exists(path))
            {
                JallevexYYVoucher jallevexEASVoucher = new JallevexYYVoucher();
                string strWebSqlAsml = Jallevex.ExtendPort.Data.BaseFunc.LoadWebSqlAsml();
                jallevexEASVoucher.Url = strWebSqlAsml;
                jallevexEASVoucher.Timeout = 600000;
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("Jallevex.ExtendPort.Data.EASVoucherInfoPort.VoucherExistsr请求报文{2} \"voucherNum\":\"{0}\",\"exportGuid\":\"{1}\" {3}\n",
                                               voucherNum,exportGuid, "{","}"));
                // Unlike in GetVoucherNumber, a failure of this remote call is not swallowed. It
                // reaches the outer catch and is rethrown.
                bool result = jallevexEASVoucher.VoucherExists(voucherNum,exportGuid);
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("Jallevex.ExtendPort.Data.EASVoucherInfoPort.VoucherExistsr接收报文{1} \"VoucherExists\":{0} {2}\n", result,"{","}"));
                return result;
            }
            else
            {

                #region "非web模式处理"
                //如果该参考编号未对应单据，表示原本不存在单据，为单据过账触发			
                if (EntityObjectFactory.GetInstance(this.Context, (int)BizObjectEntity.RecPayBillExport).Find("ExportGuid={0}", exportGuid).Count == 0)
                {
                    // No export record has this guid, so the check passes without opening the
                    // voucher database.
                    return true;
                }

                DataTable dt = new DataTable();

                string dbconnectionstring = Jallevex.ExtendPort.Data.BaseFunc.GetDBConnectionString();

                // A disabled voucher interface also makes the check pass.
                if (Jallevex.ExtendPort.Data.BaseFunc.vouconfig.Enable == false) return true;
                string paramPrefix = Jallevex.ExtendPort.Data.BaseFunc.vouconfig.Type == "0" ? "@" : ":";
                // Both conditions share one prefix. For example, with a Type other than "0" the
                // text ends with 参考信息=:ExportGuid and 凭证号=:VoucherNum.
                string strsql = string.Format("Select * from {0} where 参考信息={1}ExportGuid and 凭证号={1}VoucherNum", Jallevex.ExtendPort.Data.BaseFunc.vouconfig.ViewName, paramPrefix);

                if (Jallevex.ExtendPort.Data.BaseFunc.vouconfig.Type == "0")
                {
                    using (SqlConnection conn = new SqlConnection(dbconnectionstring))
                    {
                        SqlDataAdapter da = new SqlDataAdapter(strsql, conn);
                        da.SelectCommand.Parameters.AddWithValue("@ExportGuid", exportGuid ?? string.Empty);
                        da.SelectCommand.Parameters.AddWithValue("@VoucherNum", voucherNum ?? string.Empty);
                        da.Fill(dt);
                    }
                }
                else
                {
                    using (OracleConnection conn = new OracleConnection(dbconnectionstring))
                    {
                        conn.Open();
                        OracleDataAdapter da = new OracleDataAdapter(strsql, conn);
                        da.SelectCommand.Parameters.Add(new OracleParameter("ExportGuid", exportGuid ?? string.Empty));
                        // Each parameter is added under its own name, matching the two
                        // placeholders in strsql.
                        da.SelectCommand.Parameters.Add(new OracleParameter("VoucherNum", voucherNum ?? string.Empty));
                        da.Fill(dt);
                    }
                }

                // Any matching row is enough; no column of it is read.
                if (dt.Rows.Count > 0)
                {
                    return true;
                }

                return false;
                #endregion
            }
            }
            catch (Exception ex)
            {
               
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("来自Jeez.ExtendPort.Data.EASVoucherInfoPort.VoucherExists的异常：{0}\n", ex.Message));
                throw new Exception(string.Format("来自Jeez.ExtendPort.Data.EASVoucherInfoPort.VoucherExistsr的异常：{0}\n", ex.Message));
                
            }

        
        }

     

    }
}
