/*
 * Pushes customer data from this system to an external master-data service over HTTP. It also
 * keeps a local table that maps each local record to the service's customer ID. CallExternalCmd is
 * the entry point. It picks a branch by source entity (282, 292 or 228) and command type, fills a
 * SigeCustomer through SetCustomerInfor, posts it to updateCustHouseInfo, and records the returned
 * ID through OperateMasterMapping. In several paths it then calls UpdateMainCustomer, which posts
 * a SigeMainCustomer built by SetCustomer to updateCustomer. GetMasterId reads the mapping table,
 * so whether a call creates, updates or deletes depends on what earlier calls stored there.
 * SyncCustomer loops CallExternalCmd over customer IDs and sets the isSyncRelation flag that the
 * SYNC command reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Runtime.BusiLogic;
using System.Collections;
using Jallevex.BusinessObject;

using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Remoting.Activation;
using System.Data.SqlClient;
using System.Security.Cryptography;


using Jallevex.ExportFinance.Data;
using System.Net.Cache;
using System.Reflection;
using System.Collections.Concurrent;
using static Jallevex.Core.EntityObject;
using System.Linq.Expressions;
using System.Web.Services.Description;
using System.Web.UI.WebControls;
using static Jallevex.ExtendPort.Data.CommonFun;

using System.ComponentModel.DataAnnotations;





namespace Jallevex.ExtendPort.Data.DrariZa
{
    /// <summary>
    /// 外部接口客户业务逻辑
    /// </summary>
    public class ExternalCustomer : RuntimeBusiLogic, IExternalCmd
    {
        //同步客户时是否只同步房客关系
        public bool isSyncRelation = false;
        /// <summary>
        /// Returns an empty string when nothing had to be sent or the push succeeded, and a message
        /// otherwise. Every exception inside is caught at the end, logged and returned as text, so
        /// callers get a string rather than a throw. WebUrl holds two parts separated by '|'. The
        /// first is the address prefix that endpoint names such as updateCustHouseInfo are appended
        /// to. The second is the baseCode placed in each payload. The eot argument is not read.
        /// Unlisted entities and command types fall through to the final empty return.
        /// </summary>
        public string CallExternalCmd(EntityObject eo, EntityObject eot, int CmdType, string WebUrl)
        {
            try
            {
                // A WebUrl without '|' returns success at once, without loading configuration or
                // reading eo. For example, SyncCustomer would then count every customer as synced
                // although nothing was sent.
                if (!WebUrl.Contains("|")) return "";
                CommonFun.LoadDravarelConfig();
                // Only elements 0 and 1 are read: 'prefix|code|extra' ignores the third part,
                // while 'prefix|' yields an empty baseCode.
                string[] urlInfor = WebUrl.Split('|');

                if (eo.EntityMap.EntityID == 282) //入伙登记
                {
                    // leaseLine holds the record referenced by OwnerID. Its ID is what the mapping
                    // lookup below uses under entity 228. It is also the object whose fields
                    // SetCustomerInfor copies and whose mapping row is written after a successful
                    // push.
                    var leaseLine = eo.GetRelatedObject("OwnerID");
                    var custype = leaseLine.GetRelatedObject("CustomerTypeID"); //客户类型

                    SigeCustomer customer = new SigeCustomer();
                    customer.baseCode = urlInfor[1];

                    var custId = GetMasterId(this.Context, 228, int.Parse(eo.GetProperty("OwnerID").ToString()));
                    // portType follows the mapping state. CmdType 4 always sends 3. Otherwise an
                    // owner with no mapping row (empty custId) sends 1, and one with a stored
                    // MasterID sends 2. The same value later tells OperateMasterMapping whether to
                    // add a mapping row (1), delete it (3), or leave rows alone (2).
                    customer.portType = CmdType == 4 ? 3 : (string.IsNullOrEmpty(custId) ? 1 : 2);
                    // Only CmdTypes 1, 4 and 5 assign custStatus here. Any other command type
                    // leaves it at SigeCustomer's initial value, unless the next-join check below
                    // sets 1003.
                    if (CmdType == 5 || CmdType == 1) //1安装 5编辑
                    {
                        customer.custStatus = "1000";

                    }
                    if (CmdType == 4)//4删除
                    {
                        if (string.IsNullOrEmpty(custId))
                        {
                            //客户未同步，不需要调用删除
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "入伙登记校验信息：" + ($"客户未同步，未调用删除接口"));
                            return "";
                        }
                        else
                        {

                            customer.custStatus = "1004";
                        }
                    }


                    // custId may still be empty here when the owner is unmapped, which goes
                    // together with portType 1 and lets the service assign the ID.
                    customer.custId = custId;



                    // SetCustomerInfor fills organId and the contact fields from the owner record
                    // and returns the same object. custType is assigned separately, since
                    // SetCustomerInfor does not set it.
                    customer = SetCustomerInfor(customer, leaseLine);

                    customer.custType = 1000;//1000业主 2000租客 3家庭成员

                    // An organId of 0 is treated as an organization without a master-data mapping.
                    // It stops the push before any HTTP call is made.
                    if (customer.organId == 0)
                    {
                        return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
                    }
                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(eo.GetProperty("HouseID").ToString()));

                    // When the house has no master ID, the house itself is pushed first through
                    // ExternalHouse with its edit command. The lookup is then repeated so the
                    // customer-house link carries the remote house ID. A non-empty message from
                    // that house push ends this sync with the house error.
                    if (customer.houseId == 0)
                    {
                        //调用更新房屋
                        var house = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context,
                            244).FindObject(int.Parse(eo.GetProperty("HouseID").ToString()));
                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house, null,
                            (int)ExternalCmdType.EDIT, WebUrl);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            return "同步房间时异常,原因：" + msg;
                        }

                        // Nothing re-checks this second lookup, so if it still yields 0 the
                        // request below goes out with houseId 0.
                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(eo.GetProperty("HouseID").ToString()));

                    }

                    // JoinDate is unboxed straight to DateTime, so a null value throws and comes
                    // back as the catch block's message.
                    customer.inDate = ((DateTime)eo.GetProperty("JoinDate")).ToString("yyyy-MM-dd");
                    // A positive NextJoinRecordID means another join record follows this one. The
                    // status becomes 1003 and outDate is taken from that next record's JoinDate.
                    // This overrides the status chosen above, including the 1004 of a delete,
                    // while portType stays as set.
                    if (int.Parse(eo.GetProperty("NextJoinRecordID").ToString()) > 0)
                    {
                        var outInfor = eo.GetRelatedObject("NextJoinRecordID");

                        customer.custStatus = "1003";
                        customer.outDate = ((DateTime)outInfor.GetProperty("JoinDate")).ToString("yyyy-MM-dd");

                    }

                    // The payload is logged before the call and the raw response after it, so the
                    // log holds both sides of each exchange.
                    var parms = CommonFun.BuilParams(customer);
                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "同步客户入伙信息：" + parms);
                    var res = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + res);
                    // An empty response and a non-zero code both return a message before the
                    // mapping is touched, so a failed push leaves the local mapping table as it
                    // was.
                    if (string.IsNullOrEmpty(res))
                    {
                        return "同步操作主数据系统异常，主数据系统无返回，请联系管理员";
                    }

                    // DeserializeObject throws on a response that is not valid JSON, and that
                    // failure also ends in the catch block.
                    var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(res);
                    if (sigeCustomerReturn.code != "0")
                    {
                        return "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                    }

                    // Only a create (portType 1) takes the ID the service returns. Updates and
                    // deletes keep the stored custId. A create whose response carries no custId
                    // keeps the empty value, which OperateMasterMapping then ignores.
                    if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                    {
                        custId = sigeCustomerReturn.custId;
                    }

                    // For portType 1 this stores the new owner mapping, and for portType 3 it
                    // removes the row holding custId. For portType 2 it changes no row but still
                    // saves the context.
                    OperateMasterMapping(this.Context, leaseLine, custId, customer.portType);
                    if (customer.portType == 1)
                    {
                        // A newly created owner also gets its full customer record pushed to
                        // updateCustomer. The message UpdateMainCustomer returns is discarded, so
                        // a failure in that second push does not change this method's result.
                        UpdateMainCustomer(leaseLine, urlInfor[0], urlInfor[1], custId, false);
                    }


                }
                else if (eo.EntityMap.EntityID == 292) //客户迁入迁出
                {
                    // Entity 292 works on the record behind CustomerID, both for the mapping
                    // lookup under entity 228 and as the source of the customer fields.
                    var custInfor = eo.GetRelatedObject("CustomerID");
                    var custype = custInfor.GetRelatedObject("CustomerTypeID"); //客户类型
                    var custId = GetMasterId(this.Context, 228, int.Parse(eo.GetProperty("CustomerID").ToString()));

                    SigeCustomer customer = new SigeCustomer();
                    // custId is copied into the payload only when mapped. Otherwise the payload's
                    // custId stays at its initial value.
                    if (!string.IsNullOrEmpty(custId))
                    {
                        customer.custId = custId;
                    }

                    customer = SetCustomerInfor(customer, custInfor);
                    // A record without MoveInTypeID is sent with the owner type.
                    customer.custType = eo.GetRelatedObject("MoveInTypeID") != null && eo.GetRelatedObject("MoveInTypeID").GetProperty("Name").ToString() == "租户" ? 2000 : 1000;//1000业主 2000租客 3家庭成员

                    if (customer.organId == 0)
                    {
                        return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
                    }
                    customer.baseCode = urlInfor[1];

                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(eo.GetProperty("HouseID").ToString()));

                    if (customer.houseId == 0)
                    {
                        var house = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context,
                            244).FindObject(int.Parse(eo.GetProperty("HouseID").ToString()));
                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house, null,
                            (int)ExternalCmdType.EDIT, WebUrl);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            return "同步房间时异常,原因：" + msg;
                        }
                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(eo.GetProperty("HouseID").ToString()));
                    }

                    // The casts require CustomerMigrateTypeID to hold an int. Values other than 1
                    // and 2 leave portType and custStatus unassigned, and the request below is
                    // still sent.
                    if ((int)eo.GetProperty("CustomerMigrateTypeID") == 1) //迁入
                    {
                        if (eo.GetRelatedObject("MoveInTypeID") != null)
                        {

                            // Creating a move-in record sends nothing and reports success. Only
                            // edits (5) and deletes (4) reach the service in this branch.
                            if (CmdType == 1)
                            {
                                return "";
                            }
                            else if (CmdType == 5)
                            {
                                customer.portType = string.IsNullOrEmpty(custId) ? 1 : 2;
                                customer.custStatus = "1000";
                                // inDate here comes from the record's Date field, whereas entity
                                // 282 uses JoinDate.
                                customer.inDate = ((DateTime)eo.GetProperty("Date")).ToString("yyyy-MM-dd");
                            }
                            else if (CmdType == 4)
                            {
                                customer.portType = 3;
                                customer.custStatus = "1004";
                            }
                        }
                        else
                        {
                            // This branch is reached only when MoveInTypeID is null.
                            if (CmdType == 1)
                            {
                                return "";
                            }
                            else if (CmdType == 5)
                            {
                                // Without a move-in type, an edit always sends portType 2, even
                                // when custId is empty. The branch above sends 1 for an unmapped
                                // customer. The mapping step after the call then receives 2 and
                                // adds no row.
                                customer.portType = 2;
                                customer.custStatus = "1000";
                                customer.inDate = ((DateTime)eo.GetProperty("Date")).ToString("yyyy-MM-dd");
                            }
                            else if (CmdType == 4)
                            {
                                customer.portType = 3;
                                customer.custStatus = "1004";
                            }
                        }
                    }
                    else if ((int)eo.GetProperty("CustomerMigrateTypeID") == 2) //迁出
                    {
                        // Migrate out is sent on create (1) and edit (5) with status 1003 and
                        // both dates.
                        if (CmdType == 1 || CmdType == 5)
                        {
                            customer.portType = string.IsNullOrEmpty(custId) ? 1 : 2;
                            customer.custStatus = "1003";
                            customer.inDate = ((DateTime)eo.GetProperty("Date")).ToString("yyyy-MM-dd");
                            // MoveOutDate is unboxed like Date, so an empty move-out date throws
                            // and is returned through the catch block.
                            customer.outDate = ((DateTime)eo.GetProperty("MoveOutDate")).ToString("yyyy-MM-dd");
                        }
                        else if (CmdType == 4)
                        {
                            customer.portType = 3;
                            customer.custStatus = "1004";
                        }
                    }

                    // From here the 292 branch follows the same post, response check, mapping and
                    // follow-up sequence as the 282 branch, keyed on the CustomerID record.
                    var parms = CommonFun.BuilParams(customer);
                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "同步客户迁入迁出信息：" + parms);
                    var res = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + res);
                    if (string.IsNullOrEmpty(res))
                    {
                        return "同步操作主数据系统异常，主数据系统无返回，请联系管理员";
                    }

                    var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(res);
                    if (sigeCustomerReturn.code != "0")
                    {
                        return "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                    }

                    if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                    {
                        custId = sigeCustomerReturn.custId;
                    }
                    OperateMasterMapping(this.Context, custInfor, custId, customer.portType);

                    if (customer.portType == 1)
                    {
                        UpdateMainCustomer(custInfor, urlInfor[0], urlInfor[1], custId, false);
                    }


                }
                else if (eo.EntityMap.EntityID == 228)
                {
                    // For customer records, the switch below picks the work by CmdType. Every
                    // listed case returns, so only unlisted command types reach the final empty
                    // return.
                    SigeCustomer customer = new SigeCustomer();

                    string custId = string.Empty;

                    customer.baseCode = urlInfor[1];
                    switch (CmdType)
                    {
                        case (int)ExternalCmdType.ADD:
                            {

                            // An ADD for a customer that already has a master ID becomes a plain
                            // updateCustomer push with no updateCustHouseInfo call. Passing null
                            // makes SetCustomer look the ID up again from the mapping table.
                            custId = GetMasterId(this.Context, eo);
                            if (!string.IsNullOrEmpty(custId))
                            {
                                //客户已同步
                                return UpdateMainCustomer(eo, urlInfor[0], urlInfor[1], null, false);
                            }

                            // New customers go out with portType 1 and status 1000 and no custId.
                            // The ID is read from the response further down.
                            customer.portType = 1;
                            customer.custStatus = "1000";

                            customer = SetCustomerInfor(customer, eo);
                            if (customer.organId == 0)
                            {
                                return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
                            }
                            var parms = CommonFun.BuilParams(customer);
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "同步客户信息：" + parms);
                            var res = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + res);
                            if (string.IsNullOrEmpty(res))
                            {
                                return "同步操作主数据系统异常，主数据系统无返回，请联系管理员";
                            }

                            var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(res);
                            if (sigeCustomerReturn.code != "0")
                            {
                                return "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                            }

                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                            {
                                custId = sigeCustomerReturn.custId;
                            }

                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                            // The updateCustomer result is discarded, so ADD reports success once
                            // the first push and the mapping step have succeeded, unlike EDIT,
                            // which returns it.
                            UpdateMainCustomer(eo, urlInfor[0], urlInfor[1], custId, false);

                            return "";
                            }

                        case (int)ExternalCmdType.DELETE:
                            // DELETE reaches the service only for a mapped customer. It sends
                            // updateCustomer with isDelete true, which SetCustomer turns into
                            // custState 2. No OperateMasterMapping call follows, so the local
                            // mapping row stays in place.
                            custId = GetMasterId(this.Context, eo);

                            if (string.IsNullOrEmpty(custId))
                            {
                                return "";
                            }
                            else
                            {

                                return UpdateMainCustomer(eo, urlInfor[0], urlInfor[1], null, true);
                            }

                        case (int)ExternalCmdType.EDIT:

                            // Edit sends portType 1 for a customer without a master ID, and
                            // portType 2 with its custId for a customer that has one.
                            custId = GetMasterId(this.Context, eo);
                            customer.portType = string.IsNullOrEmpty(custId) ? 1 : 2;
                            if (!string.IsNullOrEmpty(custId))
                            {
                                customer.custId = custId;
                            }
                            customer.custStatus = "1000";

                            // EDIT sends status 1000 even for a forbidden customer. The forbidden
                            // state travels only through updateCustomer's custState.
                            customer = SetCustomerInfor(customer, eo);
                            if (customer.organId == 0)
                            {
                                return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
                            }
                            var parms2 = CommonFun.BuilParams(customer);
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "同步客户信息：" + parms2);
                            var res2 = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms2);
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + res2);
                            if (string.IsNullOrEmpty(res2))
                            {
                                return "同步操作主数据系统异常，主数据系统无返回，请联系管理员";
                            }

                            var sigeCustomerReturn2 = JsonConvert.DeserializeObject<SigeCustomerReturn>(res2);
                            if (sigeCustomerReturn2.code != "0")
                            {
                                return "同步操作主数据系统失败：" + sigeCustomerReturn2.message;
                            }

                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn2.custId))
                            {
                                custId = sigeCustomerReturn2.custId;
                            }

                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                            // EDIT returns whatever updateCustomer reports, so an error from that
                            // second push reaches the caller.
                            return UpdateMainCustomer(eo, urlInfor[0], urlInfor[1], custId, false);

                        case (int)ExternalCmdType.SYNC:
                            // SYNC is the per-customer step of the bulk run. isSyncRelation, set
                            // by SyncCustomer on this instance, decides whether the customer
                            // record itself is pushed before its house links.
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "开始批量操作同步客户房间信息------------" + (isSyncRelation ? "只同步房间客户关系" : ""));
                            custId = GetMasterId(this.Context, eo);
                            if (string.IsNullOrEmpty(custId))
                            {
                                //未创建，获取创建数据
                                customer.portType = 1;


                            }
                            else
                            {
                                customer.portType = 2;
                                customer.custId = custId;
                            }
                            MyCustReturn myreturn = new MyCustReturn();
                            // When the customer record is pushed, failures are kept in
                            // myreturn.Message rather than returned, so the code below can still
                            // decide by custId whether house links can be sent. On success the
                            // updateCustomer message is appended to Message.
                            if (!isSyncRelation)//非只同步关系时同步客户信息
                            {
                                customer = SetCustomerInfor(customer, eo);
                                if (customer.organId == 0)
                                {
                                    return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
                                }
                                customer.custStatus = "1000";
                                var parms3 = CommonFun.BuilParams(customer);
                                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户信息-updateCustHouseInfo：" + parms3);
                                var res3 = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms3);
                                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + res3);
                                if (string.IsNullOrEmpty(res3))
                                {
                                    myreturn.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";
                                }
                                else
                                {
                                    var sigeCustomerReturn3 = JsonConvert.DeserializeObject<SigeCustomerReturn>(res3);
                                    if (sigeCustomerReturn3.code != "0")
                                    {
                                        myreturn.Message = "同步操作主数据系统失败：" + sigeCustomerReturn3.message;
                                    }
                                    else
                                    {
                                        if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn3.custId))
                                        {
                                            custId = sigeCustomerReturn3.custId;
                                        }

                                        OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                        //更新客户信息-旧主数据
                                        myreturn.Message += UpdateMainCustomer(eo, urlInfor[0], urlInfor[1], custId, false);
                                    }
                                }
                            }


                            // House links need a master customer ID. Without one, the method
                            // returns the stored push error if there is one, otherwise a fixed
                            // message. With isSyncRelation true, nothing above writes Message, so
                            // an unmapped customer gets the fixed message, provided Message starts
                            // empty.
                            if (string.IsNullOrEmpty(custId))
                            {

                                if (string.IsNullOrEmpty(myreturn.Message))
                                {
                                    return "客户未同步，同步房屋关系失败";

                                }
                                else
                                {
                                    return myreturn.Message;
                                }
                            }
                            else
                            {
                                // From here every request is a portType 2 update for this custId.
                                // One SigeCustomer object is reused across all three loops, and
                                // each iteration overwrites houseId, refills the customer fields
                                // and sets custType.
                                customer.custId = custId;
                                customer.portType = 2;
                                //客户房屋数据
                                myreturn.HouseReturn = new List<MyHouseReturn>();

                                // The three loops read entity 796 rows whose OwnerID, ResidentID
                                // or LesseeID column, in that order, equals this customer's
                                // primary key. Each sends one updateCustHouseInfo request per row.
                                // Owner and resident rows go out with custType 1000, lessee rows
                                // with 2000.
                                var leaseLine = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 796); //租赁情况-客户
                                var findSpec = new FetchSpecification(leaseLine.EntityMap);
                                findSpec.Qualifier = new AndQualifier
                                (
                                    new ColumnQualifier("OwnerID", new EqualsPredicate(eo.PrimaryKeyValue))
                                );


                                // Because the three queries are separate, a customer named in more
                                // than one of these columns of the same row is sent once per
                                // match. Each result lands in HouseReturn under the house number
                                // and a role label.
                                foreach (var lease in leaseLine.Find(findSpec))
                                {
                                    MyHouseReturn houseInfo = new MyHouseReturn();

                                    var house = lease.GetRelatedObject("HouseID");
                                    houseInfo.HouseNumber = house.GetProperty("Number").ToString() + " 类型：业主";
                                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));

                                    // As in the single-record branches, an unmapped house is
                                    // pushed through ExternalHouse first, and its ID is looked up
                                    // again before the link is sent.
                                    if (customer.houseId == 0)
                                    {
                                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house,
                                            null, (int)ExternalCmdType.EDIT, WebUrl);
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            houseInfo.Message = "同步房间时异常,原因：" + msg;
                                            // A failed house push records that entry's message and
                                            // moves on to the next owner house.
                                            myreturn.HouseReturn.Add(houseInfo);
                                            continue;
                                        }
                                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));
                                    }

                                    //房屋已同步
                                    customer.custStatus = "1000";

                                    customer = SetCustomerInfor(customer, eo);
                                    customer.custType = 1000;

                                    var parms = CommonFun.BuilParams(customer);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户房间信息：" + parms);
                                    var resStr = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + resStr);
                                    // Per-row failures are written to houseInfo.Message and the
                                    // loop moves on, so one failing house does not stop the
                                    // remaining rows.
                                    if (string.IsNullOrEmpty(resStr))
                                    {
                                        houseInfo.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";

                                    }
                                    else
                                    {
                                        var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(resStr);
                                        if (sigeCustomerReturn.code != "0")
                                        {
                                            houseInfo.Message = "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                                        }
                                        else
                                        {
                                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                                            {
                                                custId = sigeCustomerReturn.custId;
                                            }

                                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                        }
                                    }

                                    myreturn.HouseReturn.Add(houseInfo);
                                }
                                //住户
                                var resident = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 796); //住户
                                var residentSpec = new FetchSpecification(resident.EntityMap);
                                residentSpec.Qualifier = new AndQualifier
                                (
                                    new ColumnQualifier("ResidentID", new EqualsPredicate(eo.PrimaryKeyValue))
                                );
                                // Resident rows are handled like owner rows, including custType
                                // 1000. Only the query column and the label differ.
                                foreach (var lease in resident.Find(residentSpec))
                                {
                                    MyHouseReturn houseInfo = new MyHouseReturn();

                                    var house = lease.GetRelatedObject("HouseID");
                                    houseInfo.HouseNumber = house.GetProperty("Number").ToString() + " 类型：住户";
                                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));

                                    if (customer.houseId == 0)
                                    {
                                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house,
                                            null, (int)ExternalCmdType.EDIT, WebUrl);
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            houseInfo.Message = "同步房间时异常,原因：" + msg;
                                            myreturn.HouseReturn.Add(houseInfo);
                                            continue;
                                        }
                                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));
                                    }

                                    //房屋已同步
                                    customer.custStatus = "1000";

                                    customer = SetCustomerInfor(customer, eo);
                                    customer.custType = 1000;

                                    var parms = CommonFun.BuilParams(customer);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户房间信息：" + parms);
                                    var resStr = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + resStr);
                                    if (string.IsNullOrEmpty(resStr))
                                    {
                                        houseInfo.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";

                                    }
                                    else
                                    {
                                        var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(resStr);
                                        if (sigeCustomerReturn.code != "0")
                                        {
                                            houseInfo.Message = "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                                        }
                                        else
                                        {
                                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                                            {
                                                custId = sigeCustomerReturn.custId;
                                            }

                                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                        }
                                    }

                                    myreturn.HouseReturn.Add(houseInfo);
                                }


                                //租户
                                var lesse = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 796); //租户
                                var lessSpec = new FetchSpecification(lesse.EntityMap);
                                lessSpec.Qualifier = new AndQualifier
                                (
                                    new ColumnQualifier("LesseeID", new EqualsPredicate(eo.PrimaryKeyValue))
                                );
                                // Lessee rows differ from the other two loops only in the query
                                // column, the label and custType 2000.
                                foreach (var lease in lesse.Find(lessSpec))
                                {
                                    MyHouseReturn houseInfo = new MyHouseReturn();

                                    var house = lease.GetRelatedObject("HouseID");
                                    houseInfo.HouseNumber = house.GetProperty("Number").ToString() + " 类型：租户";
                                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));

                                    if (customer.houseId == 0)
                                    {
                                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house,
                                            null, (int)ExternalCmdType.EDIT, WebUrl);
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            houseInfo.Message = "同步房间时异常,原因：" + msg;
                                            myreturn.HouseReturn.Add(houseInfo);
                                            continue;
                                        }
                                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));
                                    }

                                    //房屋已同步
                                    customer.custStatus = "1000";

                                    customer = SetCustomerInfor(customer, eo);
                                    customer.custType = 2000;

                                    var parms = CommonFun.BuilParams(customer);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户房间信息：" + parms);
                                    var resStr = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + resStr);
                                    if (string.IsNullOrEmpty(resStr))
                                    {
                                        houseInfo.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";

                                    }
                                    else
                                    {
                                        var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(resStr);
                                        if (sigeCustomerReturn.code != "0")
                                        {
                                            houseInfo.Message = "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                                        }
                                        else
                                        {
                                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                                            {
                                                custId = sigeCustomerReturn.custId;
                                            }

                                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                        }
                                    }

                                    myreturn.HouseReturn.Add(houseInfo);
                                }
                                // The summary log is the only place per-house results appear. The
                                // caller receives just myreturn.Message, so a SYNC where the
                                // customer push succeeded but every house failed still returns no
                                // text.
                                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户房间信息---汇总：" + JsonConvert.SerializeObject(myreturn));
                                return myreturn.Message;
                            }
                        // FORBIDDEN sends only updateCustomer. SetCustomer derives custState from
                        // the record's Forbidden flag: 0 for a forbidden customer, 1 otherwise.
                        case (int)ExternalCmdType.FORBIDDEN:
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "开始禁用操作------------------");
                            return UpdateMainCustomer(eo, urlInfor[0], urlInfor[1], null, false);


                        // ENABLE repeats the SYNC sequence without the isSyncRelation check. The
                        // customer record is always pushed, then its owner, resident and lessee
                        // house links.
                        case (int)ExternalCmdType.ENABLE:
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "开始启用操作------------------");
                            MyCustReturn myreturn1 = new MyCustReturn();
                            custId = GetMasterId(this.Context, eo);
                            if (string.IsNullOrEmpty(custId))
                            {
                                //未创建，获取创建数据
                                customer.portType = 1;
                            }
                            else
                            {
                                customer.portType = 2;
                                customer.custId = custId;
                            }
                            customer.custStatus = "1000";
                            customer = SetCustomerInfor(customer, eo);
                            if (customer.organId == 0)
                            {
                                return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
                            }
                            var parms4 = CommonFun.BuilParams(customer);
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "启用操作同步客户信息：" + parms4);
                            var res4 = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms4);
                            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + res4);
                            if (string.IsNullOrEmpty(res4))
                            {
                                myreturn1.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";
                            }
                            else
                            {
                                var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(res4);
                                if (sigeCustomerReturn.code != "0")
                                {
                                    myreturn1.Message = "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                                }
                                else
                                {
                                    if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                                    {
                                        custId = sigeCustomerReturn.custId;
                                    }

                                    OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                    myreturn1.Message += UpdateMainCustomer(eo, urlInfor[0], urlInfor[1], custId, false);;
                                }
                            }
                            // When no master ID exists after the push, ENABLE returns myreturn1
                            // serialized as JSON rather than a plain message. That text is never
                            // empty, so SyncCustomer counts it as a failure and quotes the JSON as
                            // the reason.
                            if (string.IsNullOrEmpty(custId))
                            {

                                return Newtonsoft.Json.JsonConvert.SerializeObject(myreturn1);
                            }
                            else
                            {
                                customer.custId = custId;
                                //客户房屋数据
                                myreturn1.HouseReturn = new List<MyHouseReturn>();

                                var leaseLine = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 796); //租赁情况-客户
                                var findSpec = new FetchSpecification(leaseLine.EntityMap);
                                findSpec.Qualifier = new AndQualifier
                                (
                                    new ColumnQualifier("OwnerID", new EqualsPredicate(eo.PrimaryKeyValue))
                                );


                                foreach (var lease in leaseLine.Find(findSpec))
                                {
                                    MyHouseReturn houseInfo = new MyHouseReturn();

                                    var house = lease.GetRelatedObject("HouseID");
                                    houseInfo.HouseNumber = house.GetProperty("Number").ToString() + " 类型：业主";
                                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));

                                    if (customer.houseId == 0)
                                    {
                                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house,
                                            null, (int)ExternalCmdType.EDIT, WebUrl);
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            houseInfo.Message = "同步房间时异常,原因：" + msg;
                                            myreturn1.HouseReturn.Add(houseInfo);
                                            continue;
                                        }
                                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));
                                    }

                                    //房屋已同步
                                    customer.custStatus = "1000";

                                    customer = SetCustomerInfor(customer, eo);
                                    customer.custType = 1000;
                                    var parms = CommonFun.BuilParams(customer);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户房间信息：" + parms);
                                    var resStr = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + resStr);
                                    if (string.IsNullOrEmpty(resStr))
                                    {
                                        houseInfo.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";

                                    }
                                    else
                                    {
                                        var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(resStr);
                                        if (sigeCustomerReturn.code != "0")
                                        {
                                            houseInfo.Message = "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                                        }
                                        else
                                        {
                                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                                            {
                                                custId = sigeCustomerReturn.custId;
                                            }

                                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                        }
                                    }

                                    myreturn1.HouseReturn.Add(houseInfo);
                                }
                                //住户
                                var resident = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 796); //住户
                                var residentSpec = new FetchSpecification(resident.EntityMap);
                                residentSpec.Qualifier = new AndQualifier
                                (
                                    new ColumnQualifier("ResidentID", new EqualsPredicate(eo.PrimaryKeyValue))
                                );
                                foreach (var lease in resident.Find(residentSpec))
                                {
                                    MyHouseReturn houseInfo = new MyHouseReturn();

                                    var house = lease.GetRelatedObject("HouseID");
                                    houseInfo.HouseNumber = house.GetProperty("Number").ToString() + " 类型：住户";
                                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));

                                    if (customer.houseId == 0)
                                    {
                                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house,
                                            null, (int)ExternalCmdType.EDIT, WebUrl);
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            houseInfo.Message = "同步房间时异常,原因：" + msg;
                                            myreturn1.HouseReturn.Add(houseInfo);
                                            continue;
                                        }
                                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));
                                    }

                                    //房屋已同步
                                    customer.custStatus = "1000";

                                    customer = SetCustomerInfor(customer, eo);
                                    customer.custType = 1000;
                                    var parms = CommonFun.BuilParams(customer);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户房间信息：" + parms);
                                    var resStr = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + resStr);
                                    if (string.IsNullOrEmpty(resStr))
                                    {
                                        houseInfo.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";

                                    }
                                    else
                                    {
                                        var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(resStr);
                                        if (sigeCustomerReturn.code != "0")
                                        {
                                            houseInfo.Message = "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                                        }
                                        else
                                        {
                                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                                            {
                                                custId = sigeCustomerReturn.custId;
                                            }

                                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                        }
                                    }

                                    myreturn1.HouseReturn.Add(houseInfo);
                                }


                                //租户
                                var lesse = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 796); //租户
                                var lessSpec = new FetchSpecification(lesse.EntityMap);
                                lessSpec.Qualifier = new AndQualifier
                                (
                                    new ColumnQualifier("LesseeID", new EqualsPredicate(eo.PrimaryKeyValue))
                                );
                                foreach (var lease in lesse.Find(lessSpec))
                                {
                                    MyHouseReturn houseInfo = new MyHouseReturn();

                                    var house = lease.GetRelatedObject("HouseID");
                                    houseInfo.HouseNumber = house.GetProperty("Number").ToString() + " 类型：租户";
                                    customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));

                                    if (customer.houseId == 0)
                                    {
                                        string msg = (new ExternalHouse() { Context = this.Context }).CallExternalCmd(house,
                                            null, (int)ExternalCmdType.EDIT, WebUrl);
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            houseInfo.Message = "同步房间时异常,原因：" + msg;
                                            myreturn1.HouseReturn.Add(houseInfo);
                                            continue;
                                        }
                                        customer.houseId = CommonFun.GetMasterId(this.Context, 244, int.Parse(lease.GetProperty("HouseID").ToString()));
                                    }

                                    //房屋已同步
                                    customer.custStatus = "1000";

                                    customer = SetCustomerInfor(customer, eo);
                                    customer.custType = 2000;
                                    var parms = CommonFun.BuilParams(customer);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "批量操作同步客户房间信息：" + parms);
                                    var resStr = CommonFun.HttpPost(urlInfor[0] + "updateCustHouseInfo", parms);
                                    BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + resStr);
                                    if (string.IsNullOrEmpty(resStr))
                                    {
                                        houseInfo.Message = "同步操作主数据系统异常，主数据系统无返回，请联系管理员";

                                    }
                                    else
                                    {
                                        var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(resStr);
                                        if (sigeCustomerReturn.code != "0")
                                        {
                                            houseInfo.Message = "同步操作主数据系统失败：" + sigeCustomerReturn.message;
                                        }
                                        else
                                        {
                                            if (customer.portType == 1 && !string.IsNullOrEmpty(sigeCustomerReturn.custId))
                                            {
                                                custId = sigeCustomerReturn.custId;
                                            }

                                            OperateMasterMapping(this.Context, eo, custId, customer.portType);
                                        }
                                    }

                                    myreturn1.HouseReturn.Add(houseInfo);
                                }
                                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "启用操作同步客户房间信息---汇总：" + JsonConvert.SerializeObject(myreturn1));
                                // Enable returns the customer-level message; house push failures
                                // are only in the summary log.
                                return myreturn1.Message;
                            }

                    }

                }

                // Reached by unlisted entities and by the 282 and 292 branches after a successful
                // push. Those branches therefore report success even when their trailing
                // updateCustomer call failed.
                return "";

            }
            catch (Exception ex)
            {
                // Any exception above, such as a failed int.Parse, a null related object, a bad
                // unboxing cast or malformed JSON, is reported through this message instead of
                // propagating.
                BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "CmdType:" + CmdType + "异常信息：" + ex.Message);
                return "同步操作主数据系统异常：" + ex.Message;
            }
        }

        /// <summary>
        /// 批量操作同步客户信息
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="CmdType"></param>
        /// <param name="WebUrl"></param>
        public string SyncCustomer(ArrayList ids, int CmdType, string WebUrl,bool IsSyncRelation)
        {
            string msg = string.Empty;
            int rowNo = 0;
            // The flag is stored on the instance, so it also applies to later CallExternalCmd
            // calls on this object until SyncCustomer runs again.
            isSyncRelation = IsSyncRelation;
            // foreach casts each ArrayList element to int, so a non-int element throws here,
            // outside any catch. Each id is loaded as an entity 228 record and passed on with a
            // null eot.
            foreach (int id in ids)
            {
                var customerObject = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context,
                    228).FindObject(id);

                string msg1 = CallExternalCmd(customerObject, null, CmdType, WebUrl);
                if (!string.IsNullOrEmpty(msg1))
                {
                    // A non-empty result from CallExternalCmd counts as a failure, and the entry
                    // quotes the customer's Number and Name with the returned text.
                    msg += string.Format("客户编号:{0}，客户名称:{1},同步失败，原因：{2}",
                        customerObject.GetProperty("Number").ToString(),
                        customerObject.GetProperty("Name").ToString(),
                        msg1);
                }
                else
                {
                    rowNo++;
                }
            }
            // Failure entries are joined with no separator, and the success count is appended
            // after a semicolon. For three ids with one failure the result is that entry followed
            // by ';2'. An empty list gives ';0'.
            msg += string.Format(";{0}", rowNo);
            return msg;
        }

        #region 方法
        /// <summary>
        /// 更新主数据客户信息：目前接口无删除接口info3有删除标示
        /// </summary>
        /// <returns></returns>
        public string UpdateMainCustomer(EntityObject eo, string url, string baseCode, string custid, bool isDelete)
        {
            // SetCustomer builds the payload. A null custid makes it fetch the stored master ID,
            // and isDelete forces custState 2.
            SigeMainCustomer customer = SetCustomer(eo, baseCode, custid, isDelete);
            if (string.IsNullOrEmpty(customer.communityId))
            {
                return "同步至主数据失败，项目ID和主数据项目ID映射数据未维护";
            }
            var parms = CommonFun.BuilParams(customer);
            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "同步客户信息-updateCustomer：" + parms);
            // This push goes to the updateCustomer endpoint. Only code '0' counts as success. Any
            // other code or an empty response is returned with an updateCustomer prefix in the
            // message.
            var resStr = CommonFun.HttpPost(url + "updateCustomer", parms);
            BaseFunc.WriteLog("CustomerDRAVARELSyncSigeLog", "调用主数据接口返回：" + resStr);
            if (string.IsNullOrEmpty(resStr))
            {
                return "updateCustomer同步操作主数据系统异常，主数据系统无返回，请联系管理员";
            }
            var sigeCustomerReturn = JsonConvert.DeserializeObject<SigeCustomerReturn>(resStr);
            if (sigeCustomerReturn.code != "0")
            {
                return "updateCustomer同步操作主数据系统失败：" + sigeCustomerReturn.message;
            }

            return "";

        }


        /// <summary>
        /// 赋值客户-入伙记录
        /// </summary>
        /// <returns></returns>
        public SigeCustomer SetCustomerInfor(SigeCustomer customer, EntityObject eo)
        {
            // organId is the master ID of the record's OrganizationID under entity 392. A record
            // without an organization throws here on PrimaryKeyValue, and CallExternalCmd reports
            // that as an exception message.
            customer.organId = CommonFun.GetMasterId(this.Context, 392,
                    (int)eo.GetRelatedObject("OrganizationID").PrimaryKeyValue); //组织机构需要同步至主数据

            customer.name = eo.GetProperty("Name").ToString(); //客户名称
            // Phone values are cut to their first 11 characters: a 15-character '138001380001234'
            // becomes '13800138000', and shorter values pass unchanged. tel2 is read from phone
            // and tel1 from Mobile.
            customer.tel2 = eo.GetProperty("phone").ToString().Length > 11
                ? eo.GetProperty("phone").ToString().Substring(0, 11)
                : eo.GetProperty("phone").ToString(); //手机
            customer.tel1 = eo.GetProperty("Mobile").ToString().Length > 11
                ? eo.GetProperty("Mobile").ToString().Substring(0, 11)
                : eo.GetProperty("Mobile").ToString();
            // SexID 1 becomes 2, and every other value, including 0, becomes 1. The cast requires
            // SexID to hold an int.
            customer.sex = (int)eo.GetProperty("SexID") == 1 ? 2 : 1;
            customer.cardNbr = eo.GetProperty("PersonID").ToString();
            customer.address = eo.GetProperty("Address").ToString();
            var custType = eo.GetRelatedObject("CustomerTypeID");
            if (custType != null)
            {
                // The customer type's Number decides custClass. '001' and '003' give 1, and '002'
                // and '004' to '006' give 2. Any other number or a missing type gives 1.
                // SetCustomer applies the same table to custPubType.
                switch (custType.GetProperty("Number").ToString())
                {
                    case "001":
                    case "003":
                        customer.custClass = 1;
                        break;
                    case "002":
                    case "004":
                    case "005":
                    case "006":
                        customer.custClass = 2;
                        break;
                    default:
                        customer.custClass = 1;
                        break;

                }
            }
            else
            {
                customer.custClass = 1;
            }
            //个人业主=个人
            //其他类型的业主类型=团体
            //默认是个人
            customer.birthday = ((DateTime)eo.GetProperty("Birthday")).ToString("yyyy-MM-dd");
            customer.email = eo.GetProperty("email").ToString();
            customer.custDesc = eo.GetProperty("Description").ToString();
            customer.workTel = eo.GetProperty("LinkerPhone").ToString().Length > 11
                ? eo.GetProperty("LinkerPhone").ToString().Substring(0, 11)
                : eo.GetProperty("LinkerPhone").ToString();
            // custLevel is always sent as 1 here, while SetCustomer sends the record's
            // CustomerLevelID.
            customer.custLevel = 1;

            // Returns the instance it was given, so each `customer = SetCustomerInfor(customer,
            // ...)` at the call sites rebinds to the object already modified.
            return customer;
        }
        /// <summary>
        /// 更新主数据用实体
        /// </summary>
        /// <returns></returns>
        public SigeMainCustomer SetCustomer(EntityObject eo, string baseCode, string custId, bool isDelete)
        {
            // Builds the updateCustomer payload. The userId comes from the loaded configuration,
            // so CommonFun.LoadDravarelConfig must have run first, as it does at the start of
            // CallExternalCmd.
            SigeMainCustomer customer = new SigeMainCustomer();
            customer.userId = CommonFun.config.UCuserID;
            customer.baseCode = baseCode;

            customer.address = eo.GetProperty("Address").ToString();
            customer.birthday = ((DateTime)eo.GetProperty("Birthday")).ToString("yyyy-MM-dd"); //生日
            customer.certiNbr = eo.GetProperty("PersonID").ToString();//证件号
            customer.certiType = eo.GetProperty("CertificateTypeID").ToString();//证件类型
            customer.communityId = CommonFun.GetMasterId(this.Context, 392,
                    (int)eo.GetRelatedObject("OrganizationID").PrimaryKeyValue).ToString();//组织机构需要同步至主数据
            customer.companyAddress = ""; //办公地址
            customer.companyLegal = eo.GetProperty("Faren").ToString();//法人
            customer.companyName = eo.GetProperty("WorkPlace").ToString();//公司名称
            customer.companyType = ""; //公司性质

            customer.contactName = eo.GetProperty("CommunicatePerson").ToString();//联系人姓名
            customer.contactPhone = eo.GetProperty("LinkerPhone").ToString().Length > 11
                ? eo.GetProperty("LinkerPhone").ToString().Substring(0, 11)
                : eo.GetProperty("LinkerPhone").ToString(); //联系人电话
            // crtTime keeps the time of day from KeyinDate, while birthday is sent as a date only.
            customer.crtTime = ((DateTime)eo.GetProperty("KeyinDate")).ToString("yyyy-MM-dd HH:mm:ss");
            customer.custCode = eo.GetProperty("Number").ToString(); //编码
            customer.custDesc = eo.GetProperty("Description").ToString();
            // An empty or null custId makes this read the ID from the mapping table, which yields
            // an empty custId for an unmapped record.
            customer.custId = string.IsNullOrEmpty(custId) ? this.GetMasterId(this.Context, eo) : custId;//ID
            customer.custLevel = eo.GetProperty("CustomerLevelID").ToString();
            customer.custName = eo.GetProperty("Name").ToString();
            customer.custPhone = eo.GetProperty("Mobile").ToString().Length > 11
                ? eo.GetProperty("Mobile").ToString().Substring(0, 11)
                : eo.GetProperty("Mobile").ToString(); //手机

            var custType = eo.GetRelatedObject("CustomerTypeID");
            if (custType != null)
            {
                switch (custType.GetProperty("Number").ToString())
                {
                    case "001":
                    case "003":
                        customer.custPubType = "1";
                        break;
                    case "002":
                    case "004":
                    case "005":
                    case "006":
                        customer.custPubType = "2";
                        break;
                    default:
                        customer.custPubType = "1";
                        break;

                }
            }
            else
            {
                customer.custPubType = "1";
            }


            //个人业主=个人
            //其他类型的业主类型=团体

            customer.custSource = "";
            //禁用客户=禁用
            customer.custState = isDelete ? "2" : ((bool)eo.GetProperty("Forbidden") ? "0" : "1");

            // custWorkPhone carries the full LinkerPhone value, while contactPhone above is cut to
            // 11 characters.
            customer.custWorkPhone = eo.GetProperty("LinkerPhone").ToString(); //办公电话
            customer.email = eo.GetProperty("Email").ToString();
            // eUserId carries this system's own primary key alongside the master custId.
            customer.eUserId = eo.PrimaryKeyValue.ToString(); //系统ID
            customer.homePhone = eo.GetProperty("Phone").ToString().Length > 11
                ? eo.GetProperty("Phone").ToString().Substring(0, 11)
                : eo.GetProperty("Phone").ToString(); //家庭电话
            customer.householdsAddr = eo.GetProperty("ResidenceAddress").ToString(); //户籍地
            customer.maritalStatus = eo.GetProperty("MarryStateID").ToString(); //婚姻状态
            customer.modTime = "";
            customer.nativePlace = eo.GetProperty("HomeTown").ToString(); //籍贯
            customer.postCd = eo.GetProperty("PostCode").ToString(); //邮编
            // Same SexID rule as SetCustomerInfor, but sent as a string.
            customer.sex = (int)eo.GetProperty("SexID") == 1 ? "2" : "1"; //1男2女
            return customer;
        }


        /// <summary>
        /// 获取主数据主键
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="eo"></param>
        /// <returns>返回主数据主键 空：没找到对应数据</returns>
        public string GetMasterId(Jallevex.Core.ObjectContext Context, EntityObject eo)
        {
            if (eo != null)
            {
                // Convert.ToInt32 accepts any numeric primary key type, while a key outside the
                // int range throws.
                return GetMasterId(Context, eo.EntityMap.EntityID, System.Convert.ToInt32(eo.PrimaryKeyValue));
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 获取主数据主键
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="entityId"></param>
        /// <param name="billId"></param>
        /// <returns>返回主数据主键 空：没找到对应数据</returns>
        public string GetMasterId(Jallevex.Core.ObjectContext Context, int entityId, int billId)
        {
            // Reads the first row of entity 2274171 with matching entityid and billid. A row whose
            // MasterID is 0 is treated like no row, so both give an empty string.
            var dravarelMap = Jallevex.Core.EntityObjectFactory.GetInstance(Context,
                        2274171).FindFirst("entityid={0} and billid={1}",
                        new object[] { entityId, billId });
            if (dravarelMap != null)
            {
                if ((int)dravarelMap.GetProperty("MasterID") != 0)
                {
                    return dravarelMap.GetProperty("MasterID").ToString();
                }
                return "";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 新增删除主数据映射数据-客户
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="eo"></param>
        /// <param name="custId"></param> 
        /// <param name="opType">1新增 3删除</param>
        /// <returns></returns>
        public void OperateMasterMapping(Jallevex.Core.ObjectContext Context, EntityObject eo, string custId, int opType)
        {
            //需判断之前是否已经同步
            var custm = GetMasterId(Context, eo);
            // A create whose custId equals the stored ID changes nothing and skips the save. This
            // also covers an empty custId for an unmapped record: both sides are empty, so no row
            // is created with an unparsable ID.
            if (opType == 1 && custm == custId)
            {
                return;
            }

            var dravarelMap = Jallevex.Core.EntityObjectFactory.GetInstance(Context,
                        2274171);


            if (opType == 1)
            {
                // The new row is persisted only by the SaveChanges call below. int.Parse throws on
                // a non-numeric custId, which stops the method before that save.
                var addMap = dravarelMap.CreateObject();
                addMap.SetProperty("EntityID", eo.EntityMap.EntityID);
                addMap.SetProperty("BillID", eo.PrimaryKeyValue);
                addMap.SetProperty("UpdateTime", DateTime.Now);
                addMap.SetProperty("MasterID", int.Parse(custId));
            }
            if (opType == 3)
            {
                // Only a row whose MasterID equals custId is removed. A missing row is not treated
                // as an error.
                var delMap = dravarelMap.FindFirst("EntityID={0} and BillID={1} and MasterID={2}",
                    new object[] { eo.EntityMap.EntityID, eo.PrimaryKeyValue, int.Parse(custId) });
                if (delMap != null)
                {
                    delMap.Delete();
                }
            }

            // SaveChanges runs for every opType that gets here, including 2, which adds and
            // removes no mapping row.
            Context.SaveChanges();
        }
        #endregion
    }
}
