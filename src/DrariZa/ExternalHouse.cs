using System;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.DrariZa
{
    /// <summary>
    /// 外部接口房屋业务逻辑: pushes a house (entity 244) to the master-data platform's
    /// updateHouseInfo, as ExternalCustomer pushes customers, and keeps the master house ID in the
    /// mapping table (entity 2274171). ExternalCustomer calls it before a customer's house link when
    /// the house has no master ID yet.
    /// </summary>
    public class ExternalHouse : RuntimeBusiLogic, IExternalCmd
    {
        /// <summary>
        /// WebUrl is "baseUrl|baseCode" as for ExternalCustomer; without the separator nothing is
        /// sent. A house without a master ID is created (portType 1), one with it updated (2), and
        /// DELETE removes it (3; nothing to do when it was never sent). Returns "" on success,
        /// otherwise the reason.
        /// </summary>
        public string CallExternalCmd(EntityObject eo, EntityObject eot, int CmdType, string WebUrl)
        {
            try
            {
                if (eo == null || eo.EntityMap.EntityID != 244 || WebUrl == null || !WebUrl.Contains("|")) return "";
                CommonFun.LoadDravarelConfig();
                string[] urlInfor = WebUrl.Split('|');

                int houseId = CommonFun.GetMasterId(this.Context, 244, (int)eo.PrimaryKeyValue);
                bool delete = CmdType == (int)ExternalCmdType.DELETE;
                if (delete && houseId == 0)
                {
                    return "";
                }

                SigeHouse house = new SigeHouse();
                house.baseCode = urlInfor[1];
                house.portType = delete ? 3 : (houseId == 0 ? 1 : 2);
                house.houseId = houseId;
                house.organId = CommonFun.GetMasterId(this.Context, 392, Convert.ToInt32(eo.GetProperty("OrganizationID")));
                if (house.organId == 0)
                {
                    return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
                }
                house.houseCode = Convert.ToString(eo.GetProperty("Number"));
                house.houseName = Convert.ToString(eo.GetProperty("SimpleHouseNumber"));
                EntityObject build = eo.GetRelatedObject("BuildID");
                house.buildName = build == null ? "" : Convert.ToString(build.GetProperty("Name"));
                house.floor = Convert.ToInt32(eo.GetProperty("FloorNumber") ?? 0);
                house.area = Convert.ToDecimal(eo.GetProperty("BuildArea") ?? 0m);
                house.houseStatus = Convert.ToBoolean(eo.GetProperty("Forbidden") ?? false) ? "0" : "1";

                var parms = CommonFun.BuilParams(house);
                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "同步房屋信息：" + parms);
                var res = CommonFun.HttpPost(urlInfor[0] + "updateHouseInfo", parms);
                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + res);
                if (string.IsNullOrEmpty(res))
                {
                    return "同步操作主数据系统异常，主数据系统无返回，请联系管理员";
                }
                var ret = JsonConvert.DeserializeObject<SigeHouseReturn>(res);
                if (ret.code != "0")
                {
                    return "同步操作主数据系统失败：" + ret.message;
                }

                EntityObjectFactory mapFactory = EntityObjectFactory.GetInstance(this.Context, 2274171);
                if (house.portType == 1)
                {
                    EntityObject map = mapFactory.CreateObject();
                    map.SetProperty("EntityID", 244);
                    map.SetProperty("BillID", eo.PrimaryKeyValue);
                    map.SetProperty("UpdateTime", DateTime.Now);
                    map.SetProperty("MasterID", int.Parse(ret.houseId));
                }
                else if (house.portType == 3)
                {
                    EntityObject map = mapFactory.FindFirst("EntityID={0} and BillID={1} and MasterID={2}", 244, eo.PrimaryKeyValue, houseId);
                    if (map != null) map.Delete();
                }
                this.Context.SaveChanges();
                return "";
            }
            catch (Exception ex)
            {
                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "房屋CmdType:" + CmdType + "异常信息：" + ex.Message);
                return "同步房屋至主数据系统异常：" + ex.Message;
            }
        }
    }

    /// <summary>A house for the master-data platform's updateHouseInfo.</summary>
    public class SigeHouse
    {
        /// <summary>小区编码</summary>
        public string baseCode { get; set; }
        /// <summary>1 新增 2 修改 3 删除</summary>
        public int portType { get; set; }
        /// <summary>主数据房屋ID (0 for a new house)</summary>
        public long houseId { get; set; }
        /// <summary>主数据项目ID</summary>
        public long organId { get; set; }
        public string houseCode { get; set; }
        public string houseName { get; set; }
        public string buildName { get; set; }
        public int floor { get; set; }
        public decimal area { get; set; }
        /// <summary>1 在用 0 禁用</summary>
        public string houseStatus { get; set; }
    }

    /// <summary>The answer to updateHouseInfo: code "0" and the master house ID, or the reason.</summary>
    internal class SigeHouseReturn
    {
        public string code { get; set; }
        public string message { get; set; }
        public string houseId { get; set; }
    }
}
