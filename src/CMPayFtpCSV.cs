/*
 * Parses a reconciliation CSV into header values and a list of CMPayFtpDetail rows, one per
 * transaction line. The path constructor runs ReadCSVFile at once. The second to fourth lines of
 * the file hold header values, and every line after the fifteenth is a detail row. Each field is
 * read by column position through getString, getAmount and getDateTime, which return an empty
 * string, zero or a fallback date instead of throwing. getTransAmount reshapes the parsed rows
 * into a TransNo/Amount table.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// lstData is null until ReadCSVFile finds the file, and stays null after the parameterless
    /// constructor.
    /// </summary>
    class CMPayFtpCSV
    {
        /// <summary>
        /// Detail rows in file order; replaced by a new list on each ReadCSVFile call that finds
        /// its file.
        /// </summary>
        public List<CMPayFtpDetail> lstData;
        //从上往下记录
        public CMPayFtpCSV(string excelFile)
        {
            ReadCSVFile(excelFile);
        }
        public CMPayFtpCSV()
        { }
        #region 获取数据
        /// <summary>
        /// mhtName, mhtAccount and CheckDate come from the second column of the file's second,
        /// third and fourth lines respectively.
        /// </summary>
        public string mhtName { get; set; }
        public string mhtAccount { get; set; }
        public DateTime CheckDate { get; set; }
        /// <summary>
        /// One row per detail, from PayOrderNo and OrderAmount; with no data the table is returned
        /// empty but with both columns defined. AcceptChanges leaves rows in the Unchanged state.
        /// </summary>
        public DataTable getTransAmount()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("TransNo", typeof(string));
            dt.Columns.Add("Amount", typeof(decimal));
            dt.AcceptChanges();

            if (lstData == null || lstData.Count == 0)
                return dt;

            foreach (CMPayFtpDetail item in lstData)
            {
                dt.Rows.Add(new object[] { item.PayOrderNo, item.OrderAmount });
            }
            dt.AcceptChanges();
            return dt;
        }
        #endregion
        /// <summary>
        /// 从CSV文件加载数据
        /// </summary>
        /// <param name="csvFile"></param>
        public void ReadCSVFile(string csvFile)
        {
            // A null, empty or missing path leaves lstData and the header properties untouched.
            if (string.IsNullOrEmpty(csvFile) || !File.Exists(csvFile))
                return;

            // Encoding.Default is the platform's default encoding, so non-ASCII text reads
            // correctly only if the file uses it.
            Encoding encoding = Encoding.Default;
            FileStream fs = new FileStream(csvFile, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fs, encoding);
            string strLine = "";
            string[] aryLine = null;
            int lineNo = 0;
            lstData = new List<CMPayFtpDetail>();
            // lineNo counts from 1; the first line and the fifth to fifteenth lines are read but
            // ignored.
            while ((strLine = sr.ReadLine()) != null)
            {
                lineNo++;
                //前2行是商户号
                if (lineNo == 2)
                {
                    aryLine = strLine.Split(',');
                    mhtName = getString(aryLine, 1);
                }
                else if (lineNo == 3)
                {
                    aryLine = strLine.Split(',');
                    mhtAccount = getString(aryLine, 1);

                }
                else if (lineNo == 4)
                {
                    aryLine = strLine.Split(',');
                    CheckDate = getDateTime(aryLine, 1);
                }
                else if (lineNo > 15)
                {
                    // Splitting is on plain commas with no quote handling, so fields map to
                    // columns strictly by position and quotes are stripped per field afterwards.
                    // Short rows still produce a detail, with missing columns empty, zero or the
                    // fallback date.
                    aryLine = strLine.Split(',');
                    CMPayFtpDetail objDetail = new CMPayFtpDetail();
                    objDetail.TransDate = getDateTime(aryLine, 0);
                    objDetail.mhtOrderNo = getString(aryLine, 1);
                    objDetail.PayOrderNo = getString(aryLine, 2);
                    objDetail.TransRefNo = getString(aryLine, 3);
                    objDetail.OrderType = getString(aryLine, 4);
                    objDetail.PayMode = getString(aryLine, 5);
                    objDetail.mhtSubMchId = getString(aryLine, 6);
                    objDetail.mhtSubMchName = getString(aryLine, 7);
                    objDetail.mhtTerminalId = getString(aryLine, 8);
                    objDetail.APPID = getString(aryLine, 9);
                    objDetail.APPName = getString(aryLine, 10);
                    objDetail.Terminal = getString(aryLine, 11);
                    objDetail.Channel = getString(aryLine, 12);
                    objDetail.transStatus = getString(aryLine, 13);
                    objDetail.OrderName = getString(aryLine, 14);
                    objDetail.RecAccount = getString(aryLine, 15);
                    objDetail.RecAccountName = getString(aryLine, 16);
                    objDetail.OrderAmount = getAmount(aryLine, 17);
                    objDetail.Poundage = getAmount(aryLine, 18);
                    objDetail.SettleAmount = getAmount(aryLine, 19);
                    objDetail.AgentPoundage = getAmount(aryLine, 20);
                    objDetail.AgentShareProfit = getAmount(aryLine, 21);
                    objDetail.SourceNo = getString(aryLine, 22);
                    objDetail.Description = getString(aryLine, 23);
                    lstData.Add(objDetail);
                }
            }
            sr.Close();
            fs.Close();
        }
        /// <summary>
        /// Strips square brackets and double quotes, then tries DateTime.TryParse with the current
        /// culture; on failure a 14-character value is read as yyyyMMddHHmmss and an 8-character
        /// one as yyyyMMdd. A missing column, or a 14- or 8-character value that still fails,
        /// returns the fallback date set first. An unparseable value of any other length returns
        /// DateTime.MinValue, because TryParse assigns that to dtRetValue on failure.
        /// </summary>
        private DateTime getDateTime(string[] aryLine, int iNo)
        {
            DateTime dtRetValue = new DateTime(1799, 1, 1);
            if (aryLine == null || aryLine.Length == 0 || iNo < 0 || aryLine.Length < (iNo + 1))
                return dtRetValue;

            string strTmp = aryLine[iNo].Trim(new char[] { '[', ']' }).Replace("\"", "");
            if (!DateTime.TryParse(strTmp, out dtRetValue))
            {
                try
                {
                    if (strTmp.Length == 14)
                        dtRetValue = DateTime.ParseExact(strTmp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    else if (strTmp.Length == 8)
                        dtRetValue = DateTime.ParseExact(strTmp, "yyyyMMdd", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    dtRetValue = new DateTime(1799, 1, 1);
                }
            }
            return dtRetValue;
        }
        /// <summary>
        /// Removes double quotes only, leaving brackets and spaces in place, unlike the date and
        /// amount readers; a missing column gives an empty string.
        /// </summary>
        private string getString(string[] aryLine, int iNo)
        {
            if (aryLine == null || aryLine.Length == 0 || iNo < 0 || aryLine.Length < (iNo + 1))
                return "";
            return aryLine[iNo].ToString().Replace("\"", "");
        }
        /// <summary>
        /// Strips brackets and quotes and parses with the current culture, so "[12.50]" gives
        /// 12.50; a missing column or an unparseable value gives 0, since TryParse sets the out
        /// value to zero on failure.
        /// </summary>
        private decimal getAmount(string[] aryLine, int iNo)
        {
            decimal iRetValue = 0;
            if (aryLine == null || aryLine.Length == 0 || iNo < 0 || aryLine.Length < (iNo + 1))
                return iRetValue;

            decimal.TryParse(aryLine[iNo].Trim(new char[] { '[', ']' }).Replace("\"", ""), out iRetValue);
            return iRetValue;
        }
    }

    /// <summary>
    ///(中)2.2.2明细格式如下：
    /// </summary>
    class CMPayFtpDetail
    {
        /// <summary>
        /// 交易时间
        /// 2015/01/03 16:57:36
        /// </summary>
        public DateTime TransDate  {get;set;}
        /// <summary>
        /// 商户订单号
        /// CM2015011600000000
        /// </summary>
        public string mhtOrderNo {get;set;}
        /// <summary>
        /// 交易流水号
        /// 20150116180819196IOJO
        /// </summary>
        public string PayOrderNo {get;set;}
        /// <summary>
        /// 渠道交易流水号
        /// 
        /// </summary>
        public string TransRefNo {get;set;}
        /// <summary>
        /// 订单类型
        /// C2B支付宝
        /// </summary>
        public string OrderType {get;set;}
        /// <summary>
        /// 付款方式
        /// 交易渠道代码，参考渠道代码
        /// </summary>
        public string PayMode {get;set;}
        /// <summary>
        /// 子商户代码
        /// 
        /// </summary>
        public string mhtSubMchId {get;set;}
        /// <summary>
        /// 子商户名称
        /// 
        /// </summary>
        public string mhtSubMchName {get;set;}
        /// <summary>
        /// Filled from the ninth column, index 8, of a detail row.
        /// </summary>
        public string mhtTerminalId {get;set;}
        /// <summary>
        /// APP ID
        /// 暂无，可以为空
        /// </summary>
        public string APPID {get;set;}
        /// <summary>
        /// APP名称
        /// 暂无，可以为空
        /// </summary>
        public string APPName {get;set;}
        /// <summary>
        /// 终端号
        /// 暂无，可以为空
        /// </summary>
        public string Terminal {get;set;}
        /// <summary>
        /// 渠道来源
        /// 暂无，可以为空
        /// </summary>
        public string Channel {get;set;}
        /// <summary>
        /// 交易状态
        /// 0- 请求处理中
        /// 1- 处理失败
        /// 2- 处理成功
        /// </summary>
        public string transStatus {get;set;}

        /// <summary>
        /// 交易内容
        /// </summary>
        public string OrderName {get;set;}
        /// <summary>
        /// 收款方账户
        /// </summary>
        public string RecAccount {get;set;}
        /// <summary>
        /// 收款方户名
        /// </summary>
        public string RecAccountName {get;set;}
        /// <summary>
        /// 订单总金额
        /// </summary>
        public decimal OrderAmount {get;set;}
        /// <summary>
        /// 实收手续费
        /// </summary>
        public decimal Poundage {get;set;}
        /// <summary>
        /// 实际结算金额
        /// </summary>
        public decimal SettleAmount {get;set;}
        /// <summary>
        /// 商户手续费
        /// </summary>
        public decimal AgentPoundage {get;set;}
        /// <summary>
        /// 分润费
        /// </summary>
        public decimal AgentShareProfit {get;set;}
        /// <summary>
        /// 源订单号
        /// </summary>
        public string SourceNo { get; set; }
        /// <summary>
        /// 供特殊情况时使用，如下跳状态时，填写核查失败的原因
        /// </summary>
        public string Description { get; set; }
    }
}
