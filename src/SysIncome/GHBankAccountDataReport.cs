/*
 * Downloads a bank's daily liquidation file for each configured merchant and stores its records.
 * For every company and day, DownLoad builds sorted parameters with getParms, signs them with
 * UserMd5 using a key decrypted from the company's stored sign value, serialises them with
 * getJsonParms and sends them through HttpPost. Fixed-width reply lines become entity objects,
 * with an extra pay record for rows whose pay-way code is weix or zfba. Each day's objects are
 * saved before the next day is fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.Runtime;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Framework;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using System.Globalization;
using System.IO;
using Jallevex.Common.Base;
using System.Security.Cryptography;

namespace Jallevex.ExtendPort.Data.SysIncome
{
    public class GHBankAccountDataReport : RuntimeBusiLogic
    {
        /// <summary>
        /// Returns a completion message, or the exception message on failure, so callers always get
        /// a string. Both bounds are inclusive and compared with their time of day; a beginDate
        /// after EndDate sends no request.
        /// </summary>
        public string DownLoad(DateTime beginDate, DateTime EndDate)
        {
            try
            {
                // Only company records with isDefault 1 and the matching PortType are used; each
                // supplies its own merchant number, URL and key.
                foreach (EntityObject eoCompany in EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2274101)).Find(" isDefault={0} and PortType='ZYJHPay' ", 1))
                {
                    for (DateTime i = beginDate; i <= EndDate; i = i.AddDays(1))
                    {
                        string merchantNo = eoCompany.GetProperty("CustomerNumber").ToString();
                        string url = eoCompany.GetProperty("WebUrl").ToString();
                        // The path is appended directly, so WebUrl must already end with a
                        // separator.
                        url = url + "findLiquidateFile";
                        // The sorted keys fix the order of both the signed text and the JSON body:
                        // merchantNo, then sign once added, then tranDate.
                        SortedDictionary<String, String> sortDic = new SortedDictionary<string, string>();
                        sortDic.Add("merchantNo", merchantNo);
                        sortDic.Add("tranDate", i.ToString("yyyyMMdd"));

                        string parmStr = getParms(sortDic, true);
                        //数据解密
                        string privateKey = RSACryp.Decrypt(Convert.FromBase64String(eoCompany.GetProperty("sign").ToString()), false);
                        // For merchant M the hashed text is
                        // merchantNo=M&tranDate=yyyyMMdd&merKey=key; sign is added only after
                        // hashing, so it is never part of its own input.
                        string md5ToSignStr = parmStr + "&merKey=" + privateKey; //md5加密原文
                        string signStr = UserMd5(md5ToSignStr);
                        sortDic.Add("sign", signStr);
                        string parm = getJsonParms(sortDic);
                        string returnstr = HttpPost(url, parm);
                        BaseFunc.WriteLog("商户号:"+merchantNo+",银行接口返回值：" + returnstr);
                        // Split on \n only; any trailing \r stays on the line, and fields are cut
                        // by position and trimmed.
                        string[] returns = returnstr.Split(new string[] { "\n" }, StringSplitOptions.None);

                        DataTable returndt = new DataTable();
                        EntityObjectFactory _finfactroy = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2275362));
                        EntityObjectFactory eofPay = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2274819));
                        EntityObjectList objList = new EntityObjectList();
                        int liIndex = -1;
                        bool blPay = false;
                        foreach (string rs in returns)
                        {
                            liIndex++;
                            if (liIndex < 2 || returns.Length <= 2 || !returns[1].Contains("---------------"))
                                continue;
                            // The next dashed line after the records ends them.
                            if (rs.Contains("---------------") && liIndex > 1)
                                break;
                            // Rows already stored with the same MerchantOrderNo, CanKaoNo and
                            // BankOrderNo are skipped, so a day can be downloaded again without
                            // duplicates.
                            if (_finfactroy.FindFirst("MerchantOrderNo={0} and CanKaoNo={1} and BankOrderNo={2} ", rs.Substring(15, 32).Trim(), rs.Substring(197, 12).Trim(), rs.Substring(119, 32).Trim()) != null)
                                continue;
                            EntityObject eoFinItem = _finfactroy.CreateObject();
                            // Fields are cut at fixed offsets, e.g. MerchantOrderNo covers
                            // characters 15–46, and the last field ends at 237. A shorter record
                            // line makes Substring throw, and the catch then ends the whole run.
                            eoFinItem.SetProperty("MerchantNo", rs.Substring(0, 15).Trim());
                            eoFinItem.SetProperty("MerchantOrderNo", rs.Substring(15, 32).Trim());
                            eoFinItem.SetProperty("TerminalNo",rs.Substring(47, 8).Trim());
                            eoFinItem.SetProperty("TradeDate", rs.Substring(55, 8).Trim());
                            eoFinItem.SetProperty("TradeTime", rs.Substring(63, 6).Trim());
                            eoFinItem.SetProperty("Amount", rs.Substring(69, 14).Trim());
                            eoFinItem.SetProperty("Fee", rs.Substring(83, 14).Trim());
                            eoFinItem.SetProperty("SettleAmount", rs.Substring(97, 14).Trim());
                            eoFinItem.SetProperty("TradeCode", rs.Substring(111, 4).Trim());
                            eoFinItem.SetProperty("PayWay", rs.Substring(115, 4).Trim());
                            eoFinItem.SetProperty("BankOrderNo", rs.Substring(119, 32).Trim());
                            eoFinItem.SetProperty("TradeNo", rs.Substring(151, 30).Trim());
                            eoFinItem.SetProperty("AuthCode", rs.Substring(181, 6).Trim());
                            eoFinItem.SetProperty("FenQi", rs.Substring(187, 4).Trim());
                            eoFinItem.SetProperty("BatchNo", rs.Substring(191, 6).Trim());
                            eoFinItem.SetProperty("CanKaoNo", rs.Substring(197, 12).Trim());
                            eoFinItem.SetProperty("TradeCardNo", rs.Substring(209, 28).Trim());
                            objList.Add(eoFinItem);

                            // Pay-way codes weix and zfba, compared in lower case, also get a pay
                            // record copying order number, amount and fee, tagged with
                            // CheckListType KFT.
                            if (rs.Substring(115, 4).Trim().ToLower() == "weix" || rs.Substring(115, 4).Trim().ToLower() == "zfba")
                            {
                                EntityObject eoWx = eofPay.CreateObject();
                                eoWx.SetProperty("CustomerNumber", eoFinItem.GetProperty("MerchantNo"));
                                eoWx.SetProperty("OrderNo", eoFinItem.GetProperty("MerchantOrderNo"));
                                eoWx.SetProperty("TransNo", eoFinItem.GetProperty("MerchantOrderNo"));
                                eoWx.SetProperty("TransAmount", eoFinItem.GetProperty("Amount"));
                                // OrganizationID is set only when a company record has the row's
                                // merchant number as CustomerNumber.
                                EntityObject eoWxCust = EntityObjectFactory.GetInstance(this.Context, Convert.ToInt32(2274101)).FindFirst("CustomerNumber={0}", eoFinItem.GetProperty("MerchantNo"));
                                if (eoWxCust != null)
                                    eoWx.SetProperty("OrganizationID", eoWxCust.GetRelatedObject("SettleAccountID").GetProperty("OrganizationID"));
                                eoWx.SetProperty("EntityID", 424);
                                eoWx.SetProperty("RefID", 0);
                                // TradeDate (8 digits) plus TradeTime (6 digits) form a
                                // 14-character yyyyMMddHHmmss string; a value that does not parse
                                // throws and stops the run.
                                eoWx.SetProperty("TransTime", DateTime.ParseExact(eoFinItem.GetProperty("TradeDate").ToString() + eoFinItem.GetProperty("TradeTime").ToString(), "yyyyMMddHHmmss", CultureInfo.CurrentCulture));
                                eoWx.SetProperty("Poundage", eoFinItem.GetProperty("Fee"));
                                eoWx.SetProperty("DownLoadDate", DateTime.Now);
                                eoWx.SetProperty("CheckListType", "KFT");
                                objList.Add(eoWx);
                                blPay = true;
                            }


                        }
                        // Saving once per merchant and day keeps days finished before an exception
                        // stored, while the failing day's objects are not saved by this method.
                        if (objList.Count > 0)
                        {
                            this.Context.SaveChanges();
                        }
                    }

                }
                return "下载完成！已下载过的数据将自动过滤！";
            }
            catch (Exception exc)
            {
                BaseFunc.WriteLog("GHBankAccountDataReport", "异常信息：" + exc.Message);
                return exc.Message;
            }
        }
        /// <summary>
        /// Builds a flat JSON object by string joining in key order, e.g.
        /// {"merchantNo":"M","sign":"S","tranDate":"D"}; an empty dictionary gives {}. Values are
        /// inserted unescaped, so they must contain no quotes or backslashes.
        /// </summary>
        private string getJsonParms(SortedDictionary<string, string> sortDic)
        {
            string parmStr = "";
            parmStr += "{";
            foreach (KeyValuePair<string, string> kvp in sortDic)
            {
                parmStr += "\"" + kvp.Key + "\"" + ":" + "\"" + kvp.Value + "\"" + ",";
            }
            parmStr = parmStr.TrimEnd(',');
            parmStr += "}";
            return parmStr;
        }

        /// <summary>
        /// Joins pairs as key=value in key order and trims the trailing &amp;. With filterEmpty,
        /// null or empty values are dropped: a=1, b="", c=3 gives a=1&amp;c=3, otherwise
        /// a=1&amp;b=&amp;c=3.
        /// </summary>
        private string getParms(SortedDictionary<string, string> sortDic, bool filterEmpty = false)
        {
            string parmStr = "";
            foreach (KeyValuePair<string, string> kvp in sortDic)
            {
                if (filterEmpty)
                {
                    if (!string.IsNullOrEmpty(kvp.Value))
                    {
                        parmStr += kvp.Key + "=" + kvp.Value + "&";
                    }
                }
                else
                {
                    parmStr += kvp.Key + "=" + kvp.Value + "&";
                }
            }
            parmStr = parmStr.TrimEnd('&');

            return parmStr;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with MD5 and returns the 16-byte digest as 32 upper-case hex
        /// characters.
        /// </summary>
        private string UserMd5(string str)
        {
            string cl = str;
            string pwd = "";
            MD5 md5 = MD5.Create();
            byte[] s = md5.ComputeHash(Encoding.UTF8.GetBytes(cl));
            for (int i = 0; i < s.Length; i++)
            {
                pwd = pwd + s[i].ToString("X2");
            }
            return pwd;
        }

        /// <summary>
        /// Posts parms as a UTF-8 JSON body with a 60 000 ms timeout and returns the reply decoded
        /// as UTF-8. ContentLength is the byte count, which differs from the character count for
        /// non-ASCII text. A non-success status makes GetResponse throw WebException, which reaches
        /// DownLoad's catch.
        /// </summary>
        public string HttpPost(string url, string parms)
        {
            string retString = "";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = 60000;
            request.ContentType = "application/json";
            byte[] data = Encoding.UTF8.GetBytes(parms);
            request.ContentLength = data.Length;

            using (Stream myStream = request.GetRequestStream())
            {
                myStream.Write(data, 0, data.Length);
                myStream.Close();
            }
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                retString = reader.ReadToEnd();
            }
            return retString;
        }
    }
}
