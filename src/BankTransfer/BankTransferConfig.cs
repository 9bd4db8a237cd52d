using System;
using System.Collections.Generic;
using Jallevex.Core;
using Jallevex.Common.Enum;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.BankTransfer
{
    /// <summary>
    /// 在线账户对账配置
    /// </summary>
    public class BankTransferConfig
    {
        /// <summary>
        /// 主键
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// 系统接口ID
        /// </summary>
        public string SysID { get; set; }
        /// <summary>
        /// 地址
        /// </summary>
        public string WebUrl { get; set; }
        /// <summary>
        /// 秘钥
        /// </summary>
        public string CryKey { get; set; }
        /// <summary>
        /// 抓取间隔
        /// </summary>
        public DateTime QueryTime { get; set; }
        /// <summary>
        /// 是否匹配付方账户
        /// </summary>
        public bool isAccount { get; set; }
        /// <summary>
        /// 是否匹配付方户名
        /// </summary>
        public bool isName { get; set; }
        /// <summary>
        /// 金额差异是否忽略
        /// </summary>
        public bool isAmount { get; set; }
        /// <summary>
        /// 是否从一到多
        /// </summary>
        public bool isSingle { get; set; }
        /// <summary>
        /// 未结算付方式
        /// </summary>
        public string NotSettleTypeID { get; set; }
        /// <summary>
        /// 已结算付方式
        /// </summary>
        public string AlrSettleTypeID { get; set; }
        /// <summary>
        /// 账户类型集合
        /// </summary>
        public List<BankTransferMode> LstTransMode { get; set; }
        /// <summary>
        /// 账户下载开始日期
        /// </summary>
        public Dictionary<string,int> DicSettleAccount { get; set; }
        /// <summary>
        /// 静态容器
        /// </summary>
        public static Dictionary<string, BankTransferConfig> Configs = new Dictionary<string, BankTransferConfig>();
        /// <summary>
        /// 获取配置
        /// </summary>
        public static BankTransferConfig GetConfig(ObjectContext objContext, int ConfigID)
        {
            // Configs are cached per account set for the process lifetime with no expiry, so edits
            // to the stored settings are not seen until restart. The shared dictionary is not locked.
            string key = objContext.DatabaseGUID + "_" + ConfigID;
            if (Configs.ContainsKey(key))
            {
                return Configs[key];
            }
            var factory = EntityObjectFactory.GetInstance(objContext, (int)EntityClassType.BankTransferConfig);
            factory.BatchFetchMode = BatchFetchMode.OnFirstRetrieve | BatchFetchMode.Query;
            EntityObject obj = null;
            // ConfigID 0 means "the row flagged isDefault", and the result is cached under ID 0,
            // not under its real ID.
            if (ConfigID == 0)
            {
                obj = factory.FindFirst("isDefault={0}", true);
            }
            else
            {
                obj = factory.FindObject(ConfigID);
            }
            if (obj == null)
            {
                return null;
            }
            BankTransferConfig ob = new BankTransferConfig();
            // Each ToString call throws if the stored property is null, so every one of these
            // columns must have a value.
            ob.CryKey = obj.GetProperty("CryKey").ToString();
            ob.QueryTime = Convert.ToDateTime(obj.GetProperty("QueryTime"));
            ob.ID = (int)obj.PrimaryKeyValue;
            ob.SysID = obj.GetProperty("SysID").ToString();
            ob.WebUrl = obj.GetProperty("WebUrl").ToString();
            ob.isAccount = Convert.ToBoolean(obj.GetProperty("isPayAccount"));
            ob.isName = Convert.ToBoolean(obj.GetProperty("isPayName"));
            ob.isAmount = Convert.ToBoolean(obj.GetProperty("isAmount"));
            ob.isSingle = Convert.ToBoolean(obj.GetProperty("isSingle"));
            ob.LstTransMode = new List<BankTransferMode>();
            ob.NotSettleTypeID = obj.GetProperty("NotSettleTypeID").ToString();
            ob.AlrSettleTypeID = obj.GetProperty("AlrSettleTypeID").ToString();
            // The child modes are copied into the list once, then served from the cache on every
            // later call.
            var data = obj.GetChildEntityObjects((int)EntityClassType.BankTransferMode);
            foreach (EntityObject mobj in data)
            {
                BankTransferMode markgin = new BankTransferMode();
                markgin.SettleTypeID = (int)mobj.GetProperty("SettleTypeID");
                markgin.transactionMode = mobj.GetProperty("SettleTypeCode").ToString();
                markgin.TransModeName = mobj.GetProperty("SettleTypeName").ToString();
                ob.LstTransMode.Add(markgin);
            }
            // A missing config returns null before this point and is never cached, so it is looked
            // up again on every call.
            Configs[key] = ob;
            return ob;
        }
    }
    /// <summary>
    /// 接口账户类型
    /// </summary>
    public class BankTransferMode
    {
        //交易类型
        public string transactionMode { get; set; }
        //付方式ID
        public int SettleTypeID { get; set; }
        //交易类型名称
        public string TransModeName { get; set; }
    }
}
