/*
 * Validates a customer record whenever an external command is called. It returns the validation
 * message, and an empty string means the record passed. Every command type runs the same check;
 * the remote record, the command type and the URL are ignored. For some tax settings the check
 * first requires a tax number. It then looks up the customer type, and for two type keys it
 * requires a list of fields to be non-empty, naming only the first blank one.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Web.Services;

using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Sockets;
using System.Management;

using System.Data.SqlClient;

using Jallevex.Common.Log;
using Jallevex.MetaData;
using Jallevex.Core;
using Jallevex.BusinessObject;

using Jallevex.Runtime.BusiLogic;
using System.Transactions;

using System.Runtime.Serialization.Formatters.Binary;


/// <summary>
/// 外部服务
/// </summary>
/// <returns></returns>
namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// 外部客户档案 WebService类
    /// </summary>
    public class ExternalCustomerData : RuntimeBusiLogic, IExternalCmd
    {
        #region "变量"
        /// <summary>
        /// 个人列表
        /// </summary>
        private List<string> personList;
        /// <summary>
        /// 单位列表
        /// </summary>
        private List<string> unitList;

        #endregion

        #region "外部服务和方法 是 10-11 都视为正常执行 10未明确 11明确 -1 执行错误 -2未允许 -3执行错误"

        /// <summary>
        /// 调用接口
        /// </summary>
        /// <param name="eo">当前单据</param>
        /// <param name="eor">远程单据当前客户端</param>
        /// <param name="CmdType">操作枚举，暂定1列表 2 新增 3 修改 4 删除</param>
        /// <param name="WebUrl">内部服务</param>
        /// <returns>是否执行成功</returns>
        public string CallExternalCmd(EntityObject eo, EntityObject eor, int CmdType, string WebUrl)
        {
            // The message string is the whole result, so callers get no other signal of success or
            // failure.
            return this.CheckData(eo);
        }
        #endregion

        #region "私有方法"
        /// <summary>
        /// 加载必填列
        /// </summary>
        private void LoadRequireCol()
        {
            // Both lists are rebuilt on every check, so they are always set before they are read.
            // Person records need two fields and unit records five.
            personList = new List<string>
                {
                    "Mobile",
                    "PersonID"
                };
            unitList = new List<string>
                {
                    "Mobile",
                    "LicenseNum",
                    "Faren",
                    "HeadAddress",
                    "PostCode"
                };
        }
        /// <summary>
        /// 验证数据
        /// </summary>
        /// <param name="eo">当前对象</param>
        /// <returns>验证消息，为空表示成功</returns>
        private string CheckData(EntityObject eo)
        {
            string msg = string.Empty;
            if (eo != null)
            {
                // Unboxed with an int cast, so a missing or non-int property throws here instead
                // of counting as blank.
                int taxpayertypeid = (int)eo.GetProperty("TaxPayerTypeID");
                // A tax number is needed only when TaxType is Tax and the taxpayer type is not
                // General. A blank number then ends the check at once with this single message.
                if ((int)eo.GetProperty("TaxType") == (int)TaxType.Tax && taxpayertypeid != (int)TaxpayerType.General)
                {
                    string number = eo.GetProperty("TaxNumber").ToString();
                    if (number == null || number.Trim() == "")
                    {
                        msg += " 纳税人识别号不能为空 ";
                        return msg;
                    }
                }

                //客户类别客户划分为：个人业主、单位业主、个人租户、单位租户
                EntityObject eoCustomerType = EntityObjectFactory.GetInstance(this.Context, (int)BizObjectEntity.CustomerType).FindObject((int)eo.GetProperty("CustomerTypeID"));
                if (eoCustomerType != null)
                {
                    // Type key 3 is checked against the person list and key 4 against the unit
                    // list; any other key passes with no field checks.
                    LoadRequireCol();
                    //个人 联系人,联系电话,无联系人，身份证号
                    if ((int)eoCustomerType.PrimaryKeyValue == 3)
                    {
                        if (personList.Count > 0)
                        {
                            foreach (string key in personList)
                            {
                                // Each value is converted to a string and trimmed, so
                                // whitespace-only values count as blank.
                                if (eo.GetProperty(key.Trim()).ToString().Trim() == "")
                                {
                                    // The message uses the display name from the entity map, not
                                    // the property key.
                                    string colName = (eo.EntityMap.GetDataEntityCol(key) as MetaData_EntityBase).Name;
                                    msg += string.Format(" {0}不能为空 ", colName);
                                    // Stops at the first blank field, so only one field is named
                                    // even when several are empty.
                                    break;
                                }
                            }
                        }
                    }
                    else
                        if ((int)eoCustomerType.PrimaryKeyValue == 4)
                        {
                            if (unitList.Count > 0)
                            {
                                foreach (string key in unitList)
                                {
                                    if (eo.GetProperty(key.Trim()).ToString().Trim() == "")
                                    {
                                        string colName = (eo.EntityMap.GetDataEntityCol(key) as MetaData_EntityBase).Name;
                                        msg += string.Format(" {0}不能为空 ", colName);
                                        break;
                                    }
                                }
                            }
                        }
                }
            }
            // Stays empty when eo is null, when every required field has a value, or when the type
            // has no field list.
            return msg;
        }
        #endregion
    }
}
