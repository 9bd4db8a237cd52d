/*
 * Returns server-side settings as Hashtables: statement-file FTP storage for two sources, one
 * payment connector, and a web address. Each getter follows the same pattern. If the matching
 * static holder on BaseFunc is null, it loads it once, and it reports failure if the holder is
 * still null. Otherwise it copies selected fields into the result and sets Success to 1. The
 * holders live on BaseFunc, so a successful load is reused by later calls in the process, and a
 * failed load is tried again on the next call. Exceptions are not thrown to the caller; they
 * become Success 0 with the exception text.
 */
using System;
using System.Collections;

using System.Web;
using System.Web.Services;

using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Sockets;
using System.Management;

using System.Data.SqlClient;

using Jallevex.Framework;
using Jallevex.Common.Log;
using Jallevex.MetaData;
using Jallevex.Core;
using Jallevex.BusinessObject;

using Jallevex.Runtime.BusiLogic;
using System.Transactions;

using System.Runtime.Serialization.Formatters.Binary;

using Jallevex.ExportFinance.Data;
/// <summary>
/// 对账文件路径服务类
/// </summary>
/// <returns></returns>
namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 对账文件配置 WebService类
    /// </summary>
    internal class AccountCheckFtpPort : RuntimeBusiLogic
    {

        /// <summary>
        /// Ftp存储交易上传文件对账配置
        /// </summary>
        /// <returns></returns>
        public Hashtable GetBankFileConfig()
        {
            // All four getters use this result shape: Success is 1 or 0, and Message appears only
            // when Success is 0.
            Hashtable ht = new Hashtable();
            try
            {
                if (BaseFunc.bankFileconfig == null)
                {
                    // Loads only while the cache is null, so once a value is stored this method
                    // never reads the configuration again.
                    BaseFunc.bankFileconfig = BaseFunc.LoadFtpConfig("BankFileConfig");
                }
                // Checked again after loading, to cover the loader leaving the holder null.
                if (BaseFunc.bankFileconfig == null)
                {
                    ht["Success"] = 0;
                    ht["Message"] = string.Format("获取对账文件错误：服务端未配置");
                    return ht;
                }
                ht["Success"] = 1;
                ht["FtpServerIP"] = BaseFunc.bankFileconfig.FtpServerIP;
                ht["Port"] = BaseFunc.bankFileconfig.Port;
                ht["FtpUserName"] = BaseFunc.bankFileconfig.FtpUserName;
                ht["FtpPassWord"] = BaseFunc.bankFileconfig.FtpPassWord;
                ht["Dir"] = BaseFunc.bankFileconfig.Dir;
                // Only this getter returns the column-name entries. They tell the caller which
                // fields of the statement file hold the transaction number, amount, check date and
                // merchant number.
                ht["TransNoField"] = BaseFunc.bankFileconfig.TransNoField;
                ht["AmountField"] = BaseFunc.bankFileconfig.AmountField;
                ht["CheckDateField"] = BaseFunc.bankFileconfig.CheckDateField;
                ht["MerNoField"] = BaseFunc.bankFileconfig.MerNoField;
            }
            catch (Exception ex)
            {
                ht["Success"] = 0;
                // Any exception, including one thrown by the loader, is reported in the result
                // instead of being thrown.
                ht["Message"] = ex.Message;
            }
            return ht;
        }

        /// <summary>
        /// Ftp存储中移对账文件配置
        /// </summary>
        /// <returns></returns>
        public Hashtable GetCMPayFileConfig()
        {
            Hashtable ht = new Hashtable();
            try
            {
                if (BaseFunc.CMPayFileconfig == null)
                {
                    // Uses its own cache field and section name, so this configuration is loaded
                    // and cached apart from the bank file configuration.
                    BaseFunc.CMPayFileconfig = BaseFunc.LoadFtpConfig("CMPayFileConfig");
                }
                if (BaseFunc.CMPayFileconfig == null)
                {
                    ht["Success"] = 0;
                    ht["Message"] = string.Format("获取对账文件错误：服务端未配置");
                    return ht;
                }
                ht["Success"] = 1;
                ht["FtpServerIP"] = BaseFunc.CMPayFileconfig.FtpServerIP;
                ht["Port"] = BaseFunc.CMPayFileconfig.Port;
                ht["FtpUserName"] = BaseFunc.CMPayFileconfig.FtpUserName;
                ht["FtpPassWord"] = BaseFunc.CMPayFileconfig.FtpPassWord;
                // Unlike the bank file result, this one carries connection settings only and no
                // field-name entries.
                ht["Dir"] = BaseFunc.CMPayFileconfig.Dir;
            }
            catch (Exception ex)
            {
                ht["Success"] = 0;
                ht["Message"] = ex.Message;
            }
            return ht;
        }

        /// <summary>
        /// Ftp存储快付通对账文件配置
        /// </summary>
        /// <returns></returns>
        public Hashtable GetKFTPayFileConfig()
        {
            Hashtable ht = new Hashtable();
            try
            {
                if (BaseFunc.KFTPayFileconfig == null)
                {
                    // Loaded by a different loader than the two FTP configurations. Only its URL
                    // and merchant id are returned, under the keys Url and mch_id.
                    BaseFunc.KFTPayFileconfig = BaseFunc.GetPayKFTPortConfig("KFTPayConfig");
                }
                if (BaseFunc.KFTPayFileconfig == null)
                {
                    ht["Success"] = 0;
                    ht["Message"] = string.Format("获取对账文件错误：服务端未配置");
                    return ht;
                }
                ht["Success"] = 1;
                ht["Url"] = BaseFunc.KFTPayFileconfig.URL;
                ht["mch_id"] = BaseFunc.KFTPayFileconfig.MerchantId;
            }
            catch (Exception ex)
            {
                ht["Success"] = 0;
                ht["Message"] = ex.Message;
            }
            return ht;
        }

        /// <summary>
        /// WebUrl配置
        /// </summary>
        /// <returns></returns>
        public Hashtable GetWebUrlConfig()
        {
            Hashtable ht = new Hashtable();
            try
            {
                // No null guard comes first: LoadWebUrlConfig is called on every request, and the
                // cache field is tested only after it returns.
                BaseFunc.LoadWebUrlConfig();
                if (BaseFunc.WebUrlconfig == null)
                {
                    ht["Success"] = 0;
                    ht["Message"] = string.Format("获取Web地址错误：服务端未配置");
                    return ht;
                }
                ht["Success"] = 1;
                // ManageUrl is the only value copied out of the web URL configuration.
                ht["ManageUrl"] = BaseFunc.WebUrlconfig.ManageUrl;
            }
            catch (Exception ex)
            {
                ht["Success"] = 0;
                ht["Message"] = ex.Message;
            }
            return ht;
        }
    }
}
