/*
 * Builds one jurisdiction's charge and receipt report base data for a year and period by running a
 * fixed sequence of SQL statements on the context's connection. The table-creation statements for
 * the year run uncaught, so an error there ends the call. Each data-filling statement is first
 * passed through BaseFunc.GetViewSql, and its error is caught and recorded, so later steps still
 * run. An extra pair of off-book table creations and fills runs only when
 * BaseFunc.isShareCenterPort accepts the OrgID.
 */
using System;
using System.Text;
using Jallevex.Runtime.BusiLogic;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.DAL;

namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 计算计费收款的报表基础数据
    /// </summary>
    [ForbidTransactionAttribute]
    public partial class CalcTollBaseRptData : RuntimeBusiLogic
    {

        /// <summary>
        /// 计算计费收款的报表基础数据
        /// </summary>
        /// <param name= "OrgID" >辖区</param>
        /// <param name="Year" >年度</param>
        /// <param name="Period" >期间</param>
        /// <returns>计费收款的报表基础数据数据</returns>
        public string CalcTollBaseRpt(int OrgID, int Year, int Period)
        {
            // Gathers one line per failed fill step, naming the org, year, period and exception
            // message; its text is the method's result.
            StringBuilder sErr = new StringBuilder();
            NativeQueryCommand cmd = new NativeQueryCommand();
            NativeQuery sqlQuery = new SqlNativeQuery();
            // The charge and receipt table creations for Year run before any fill statement and
            // are not inside a try.
            cmd.CommandText = GetCreateTaleSql(Year);
            sqlQuery.ExecuteNonQuery(this.Context.ConnectionString,cmd);

            cmd = new NativeQueryCommand();
            cmd.CommandText = GetCreateRecTableSql(Year);
            sqlQuery.ExecuteNonQuery(this.Context.ConnectionString,cmd);

            cmd = new NativeQueryCommand();
            string sql = GetSql(OrgID, Year, Period);
            sql = BaseFunc.GetViewSql(this.Context, sql);
            cmd.CommandText = sql;
            try
            {
                // A failure here is logged and execution moves on to the receipt fill.
                sqlQuery.ExecuteNonQuery(this.Context.ConnectionString, cmd);
            }
            catch (Exception err)
            {
                sErr.AppendLine(string.Format("计算{0}的{1}年{2}月费用数据错误:{3}", OrgID, Year, Period, err.Message));
            }

            cmd = new NativeQueryCommand();
            sql = GetRecSql(OrgID, Year, Period);
            sql = BaseFunc.GetViewSql(this.Context, sql);
            cmd.CommandText = sql;
            try
            {
                sqlQuery.ExecuteNonQuery(this.Context.ConnectionString, cmd);
            }
            catch (Exception err)
            {
                sErr.AppendLine(string.Format("计算{0}的{1}年{2}月收款数据错误:{3}", OrgID, Year, Period, err.Message));
            }
            
            //自贸贸易区账外处理
            if (BaseFunc.isShareCenterPort(this.Context, OrgID))
            {
                // Reuses the command object left from the receipt step and only replaces its text,
                // unlike the other steps.
                cmd.CommandText = GetCreateNoTransTaleSql(Year);
                sqlQuery.ExecuteNonQuery(this.Context.ConnectionString, cmd);

                cmd = new NativeQueryCommand();
                cmd.CommandText = GetCreateNoTransRecTableSql(Year);
                sqlQuery.ExecuteNonQuery(this.Context.ConnectionString, cmd);

                cmd = new NativeQueryCommand();
                sql = GetNoTransSql(OrgID, Year, Period);
                sql = BaseFunc.GetViewSql(this.Context, sql);
                cmd.CommandText = sql;
                try
                {
                    // Off-book charge fill failures are recorded under their own message.
                    sqlQuery.ExecuteNonQuery(this.Context.ConnectionString, cmd);
                }
                catch (Exception err)
                {
                    sErr.AppendLine(string.Format("计算{0}的{1}年{2}月账外费用数据错误:{3}", OrgID, Year, Period, err.Message));
                }
                cmd = new NativeQueryCommand();
                sql = GetNOTransRecSql(OrgID, Year, Period);
                sql = BaseFunc.GetViewSql(this.Context, sql);
                cmd.CommandText = sql;
                try
                {
                    sqlQuery.ExecuteNonQuery(this.Context.ConnectionString, cmd);
                }
                catch (Exception err)
                {
                    sErr.AppendLine(string.Format("计算{0}的{1}年{2}月收款数据错误:{3}", OrgID, Year, Period, err.Message));
                }
            }
            // Empty when every caught step succeeded; for example, if both off-book fills fail,
            // the result holds two lines.
            return sErr.ToString();
        }
    }
}
