/*
 * Reads connection settings for an external view of telephone calls and pulls rows from it.
 * GetNoAccptTelsConfig returns the settings as a Hashtable with a Success flag. GetNoAccptTels
 * with an out table reloads the settings, queries the configured view through SQL Server or
 * Oracle, and reports failure through its returned string; the parameterless overload turns that
 * string into a DictionaryEntry. ExecuteDataTable separately runs a parameterised SQL Server query
 * into a table.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Framework;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.BusinessObject;
using Jallevex.Common;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
namespace Jallevex.ExtendPort.Data
{
    public class ExtendTelViewPort : RuntimeBusiLogic
    {
        /// <summary>
        /// 获取未达坐席电话视图清单
        /// </summary>
        /// <returns></returns>
        public Hashtable GetNoAccptTelsConfig()
        {
            Hashtable htResult = new Hashtable();
            try
            {
                // The settings are reloaded on each call, so BaseFunc.telconfig reflects the
                // latest load.
                BaseFunc.LoadVTelConfig();
                if (BaseFunc.telconfig == null)
                {
                    htResult["Success"] = 0;
                    htResult["Message"] = (string.Format("获取未达坐席电话清单错误：服务端未配置"));
                }
                else
                {
                    htResult["Success"] = 1;
                    htResult["Type"] = BaseFunc.telconfig.Type;
                    htResult["IP"] = BaseFunc.telconfig.IP;
                    htResult["Port"] = BaseFunc.telconfig.Port;
                    htResult["User"] =BaseFunc.telconfig.User;
                    htResult["Password"] = BaseFunc.telconfig.Password;
                    htResult["DBServerName"] = BaseFunc.telconfig.DBServerName;
                    htResult["ViewName"] = BaseFunc.telconfig.ViewName;
                    htResult["SyncTime"] = BaseFunc.telconfig.SyncTime;
                }

             
            }
            catch (Exception ex)
            {
                htResult["Success"] = 0;
                htResult["Message"] = ex.Message;
            }
            return htResult;
        }

        /// <summary>
        /// 获取未达坐席电话视图清单
        /// </summary>
        /// <returns></returns>
        public string GetNoAccptTels(out DataTable DT_tel)
        {
            // The out table is assigned first so the caller receives an empty, non-null table when
            // the configuration is missing.
            DT_tel = new DataTable();
            
            StringBuilder strReturn = new StringBuilder();
            BaseFunc.LoadVTelConfig();
            if (BaseFunc.telconfig == null)
            {
                return (string.Format("获取未达坐席电话清单错误：服务端未配置"));
            }

            try
            {
                string ConnectinString = BaseFunc.GetVTelConnectionString();
                // Only three columns are read, and the view name from the settings is placed
                // directly into the SQL text.
                string strSql = string.Format("Select callstarttime,callendtime,callingnumber from {0}", BaseFunc.telconfig.ViewName);
                // Type "0" selects SQL Server; any other value, including null, goes to Oracle.
                if (BaseFunc.telconfig.Type == "0")
                {
                    using (SqlConnection VTelConnection = new SqlConnection(ConnectinString))
                    {
                        SqlDataAdapter sda = new SqlDataAdapter(strSql, VTelConnection);
                        DataSet ds = new DataSet();
                        // The adapter opens and closes the connection itself; the first result
                        // table then replaces the empty out table.
                        sda.Fill(ds);
                        if (ds != null && ds.Tables.Count > 0)
                        {
                            DT_tel = ds.Tables[0];
                        }
                    } 
                }
                else
                {
                    using (OracleConnection conn = new OracleConnection(ConnectinString))
                    {
                        // Here the connection is opened explicitly and rows are filled straight
                        // into the out table.
                        conn.Open();
                        OracleDataAdapter dt = new OracleDataAdapter(strSql, conn);
                        dt.Fill(DT_tel);
                    }
                }
               
                
                // An empty string is the success signal that the parameterless overload tests.
                return "";
            }
            catch (Exception ex)
            {
                // The error text carries both the exception message and its stack trace.
                return (string.Format("获取未达坐席电话清单错误：" + ex.Message + ex.StackTrace));
            }
       
        }

        /// <summary>
        /// 获取未达坐席电话视图清单
        /// </summary>
        /// <returns></returns>
        public DictionaryEntry GetNoAccptTels()
        {
            DictionaryEntry htResult = new DictionaryEntry();
           
            DataTable DT_tel = null;
           // An empty result gives Key true with the table as Value; any other text gives Key
           // false with that text as Value.
           string  strResult = GetNoAccptTels(out DT_tel);

           if(String.IsNullOrEmpty(strResult))
           {
               htResult.Key = true;
               htResult.Value = DT_tel;
               return htResult;
           }

           htResult.Key = false;
           htResult.Value = strResult;

            return htResult;
        }

        public DataTable ExecuteDataTable(string conStr, string sql, params SqlParameter[] param)
        {
            DataTable ret = new DataTable();
            using (SqlConnection conn = new SqlConnection(conStr))
            {
                using (SqlDataAdapter sda = new SqlDataAdapter(sql, conn))
                {
                    // A null param array skips parameter binding; the adapter opens and closes the
                    // connection during Fill.
                    if (param != null)
                    {
                        sda.SelectCommand.Parameters.AddRange(param);
                    }
                    sda.Fill(ret);
                }
            }
            return ret;
        }


    }
}
