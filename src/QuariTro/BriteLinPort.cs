/*
 * Reads water and electricity meter values and tops up prepaid balances for houses through a
 * remote HTTP service reached via the shared CommonWeb.PowerWebClient, then stores the results in
 * entities. A single-house read runs ReadValueAndSave, then ReadValueByPort, then SaveQueryResult;
 * a list of houses loops the same port call and commits in groups, while a site-wide batch makes
 * one request and matches its result list to SQL rows by room tag. A top-up can query the current
 * balance first, commits a log row, sends RoomReCharge, then records the outcome with
 * SaveLogStatus. Port calls return a Hashtable whose "status" is 1 on success or 0 on failure,
 * with "msg" holding text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Jallevex.Core;
using Jallevex.BusinessObject;
using System.Linq;
using System.Text.RegularExpressions;
using Jallevex.DAL;
using Jallevex.RemoteObject;
using Jallevex.Common;
using Newtonsoft.Json;
using System.Web;

namespace Jallevex.ExtendPort.Data.QuariTro
{
    /// <summary>
    /// Uses Context for entity factories, the server clock, raw SQL and SaveChanges. No fields hold
    /// per-call state, but the web client is a shared static on CommonWeb that each entry point
    /// creates when it is null.
    /// </summary>
    class BriteLinPort : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// Chooses both the request URL and the set of entity columns written. ReadValueByPort
        /// sends any value other than elec to the water URL, while RoomReCharge rejects any value
        /// outside the two members.
        /// </summary>
        public enum ReChargeType
        {
            water = 0,
            elec = 1
            
        }

        /// <summary>
        /// url地址--水电充值地址替换
        /// </summary>
        string url_elecRecharge = "/api/ztwyPower/recharge";
        /// <summary>
        /// Relative paths passed to PowerWebClient.Post: a single-room read and a recharge for each
        /// meter type, a whole-site batch read for each type, and the electricity supply-state
        /// query.
        /// </summary>
        string url_elecRead = "/api/ztwyPower/readResidueValue";
        string url_waterRead = "/api/ztwyPower/readWaterValue";
        string url_waterRecharge = "/api/ztwyPower/waterRecharge";
        string url_waterReadBatch = "/api/ztwyPower/readAllWaterValue";
        string url_elecReadBatch = "/api/ztwyPower/readAllResidueValue";
        string url_elecQueryState = "/api/ztwyPower/GetGdState";

        #region ——电表读数

        /// <summary>
        /// Returns a multi-line text report with one line per room, not a Hashtable.
        /// </summary>
        public string ReadElecValue(ArrayList aryHouseID)
        {
            return ReadValueBatch(ReChargeType.elec, aryHouseID);
        }

        /// <summary>
        /// An empty room tag makes ReadValueAndSave resolve the tag from the house, and true
        /// commits a successful reading straight away.
        /// </summary>
        public Hashtable ReadElecValue(int houseID)
        {
            return ReadElecValue(houseID, "", true);
        }

        /// <summary>
        /// Either key may be missing: an empty roomTag is looked up from houseID, and a houseID of
        /// zero or less is looked up from roomTag.
        /// </summary>
        public Hashtable ReadElecValue(int houseID, string roomTag, bool isSave)
        {
            return ReadValueAndSave(ReChargeType.elec, houseID, roomTag, isSave);
        }

        #endregion

        #region ——水表读数

        /// <summary>
        /// The water counterpart of the list read; it produces the same text report.
        /// </summary>
        public string ReadWaterValue(ArrayList aryHouseID)
        {
            return ReadValueBatch(ReChargeType.water, aryHouseID);
        }

        /// <summary>
        /// Resolves the room tag from the house and commits a successful reading.
        /// </summary>
        public Hashtable ReadWaterValue(int houseID)
        {
            return ReadWaterValue(houseID, "", true);
        }

        /// <summary>
        /// Takes the same inputs as the electricity overload and follows the same lookup rules.
        /// </summary>
        public Hashtable ReadWaterValue(int houseID, string roomTag, bool isSave)
        {
            return ReadValueAndSave(ReChargeType.water, houseID, roomTag, isSave);
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// Reads each room of the given houses one by one through the port. It saves successful
        /// readings without committing and commits them in groups, and it collects a report line
        /// for every room, whether it passed or failed.
        /// </summary>
        private string ReadValueBatch(ReChargeType type, ArrayList aryHouseID)
        {
            StringBuilder strOutputMsg = new StringBuilder();
            // An empty or null list ends the call with a single message and sends no requests.
            EntityObjectList eolHouseRooms = CommonWeb.getHouseRoomTagEntityList(Context, aryHouseID);
            if (eolHouseRooms == null || eolHouseRooms.Count == 0)
            {
                return "没有有效的房间信息,请确认房间未禁用且设置了关联标识";
            }

            Hashtable htReadValue;
            string strRoomTag = string.Empty;
            int tempcommit = 0;
            foreach (EntityObject eoRoom in eolHouseRooms)
            {
                // FitmentDescription holds the room tag sent to the remote service. The site-wide
                // batch SQL filters on the same column.
                strRoomTag = eoRoom.GetProperty("FitmentDescription").ToString();
                if (string.IsNullOrEmpty(strRoomTag))
                {
                    strOutputMsg.AppendLine(string.Format("房间[{0}]没有设置关联识别号", eoRoom.ToString()));
                    continue;
                }
                htReadValue = ReadValueByPort(type, strRoomTag);
                if (htReadValue != null)
                {
                    if (htReadValue.ContainsKey("status") && Convert.ToInt32(htReadValue["status"]) == 1)
                    {
                        // Passing false keeps SaveQueryResult from committing, so changes pile up
                        // in Context until the group commit below.
                        SaveQueryResult(type, Convert.ToInt32(eoRoom.PrimaryKeyValue), htReadValue, false);
                        strOutputMsg.AppendLine(string.Format("房间[{0}]表读数获取成功,读数[{1}],读取时间[{2}]",
                            eoRoom.ToString(),
                            htReadValue["readvalue"],
                            htReadValue["readtime"]));
                        tempcommit++;
                        // The counter passes 100 only on the 101st success, so commits happen
                        // every 101 rooms. For 250 successful rooms, commits occur after the 101st
                        // and the 202nd, and the remaining 48 are committed after the loop.
                        if (tempcommit > 100)
                        {
                            tempcommit = 0;
                            this.Context.SaveChanges();
                        }
                    }
                    else
                    {
                        // A status other than 1 reports the message that ReadValueByPort built,
                        // including remote error text.
                        strOutputMsg.AppendLine(string.Format("房间[{0}]获取表读数失败:{1}", eoRoom.ToString(), htReadValue["msg"]));
                    }
                }
                else
                {
                    strOutputMsg.AppendLine(string.Format("房间[{0}]获取表读数失败", eoRoom.ToString()));
                }
            }
            // Commits whatever is left from the last partial group. When no room succeeded,
            // nothing is committed.
            if (tempcommit > 0)
            {
                this.Context.SaveChanges();
            }
            return strOutputMsg.ToString();
        }

        /// <summary>
        /// Resolves both keys, reads through the port and, when asked, saves and commits a
        /// successful reading. It returns the port's table, so callers see readvalue, accountvalue
        /// and the other keys directly.
        /// </summary>
        private Hashtable ReadValueAndSave(ReChargeType type, int houseID, string roomTag, bool isSave)
        {
            // The tag is resolved before the house so a missing house can then be found from a
            // given tag. If both are missing, neither lookup can succeed.
            if (string.IsNullOrEmpty(roomTag)) roomTag = CommonWeb.getRoomTagByHouseID(this.Context, houseID);
            if(houseID<=0)  houseID = CommonWeb.getHouseIDByRoomtag(this.Context, roomTag);

            Hashtable htRst = new Hashtable();
            // This failure result carries only status and msg, with no reading keys.
            if (houseID <= 0 || string.IsNullOrEmpty(roomTag))
            {
                htRst["status"] = 0;
                htRst["msg"] = "房间不存在或映射关系不存在";
            }
            else
            {
                htRst = ReadValueByPort(type, roomTag);
                // Saving needs both isSave and status 1, so a failed read never overwrites stored
                // values.
                if (isSave && htRst != null && htRst.ContainsKey("status") && Convert.ToInt32(htRst["status"]) == 1)
                {
                    SaveQueryResult(type, houseID, htRst, true);
                }
            }
            return htRst;
        }
        /// <summary>
        /// 电费水费余额保存
        /// </summary>
        /// <param name="type"></param>
        /// <param name="houseID"></param>
        /// <param name="htQueryRst"></param>
        /// <param name="IsContentSave"></param>
        private void SaveQueryResult(ReChargeType type, int houseID, Hashtable htQueryRst, bool IsContentSave)
        {
            // Finds or creates the single row for this house in the entity that carries the
            // house's stored water and electricity values, then copies whichever result keys are
            // present. Keys missing from the result leave their stored columns unchanged.
            EntityObjectFactory eoFactoryConsume = EntityObjectFactory.GetInstance(Context, 2274824);
            eoFactoryConsume.IsGetNoDataAccess = true;
            EntityObject eoHous = eoFactoryConsume.FindFirst("HouseID={0}", houseID);
            if (eoHous == null)
            {
                eoHous = eoFactoryConsume.CreateObject();
                eoHous.SetProperty("HouseID", houseID);
            }
            // CustomerID is written only when the mapped entity has that column. A house with no
            // customer gets 0.
            if (eoFactoryConsume.EntityMap.GetDataEntityCol("CustomerID") != null)
            {
                EntityObject eoCustomer = CommonWeb.getCustomerByHouseID(Context, houseID);
                if (eoCustomer != null)
                {
                    eoHous.SetProperty("CustomerID", eoCustomer.PrimaryKeyValue);
                }
                else
                {
                    eoHous.SetProperty("CustomerID", 0);
                }
            }
            // Water results fill the Water* columns. Electricity results also carry the on/off
            // state, which has no water equivalent.
            if (type == ReChargeType.water)
            {
                if (htQueryRst.ContainsKey("readvalue")) eoHous.SetProperty("WaterValue", htQueryRst["readvalue"]);
                if (htQueryRst.ContainsKey("accountvalue")) eoHous.SetProperty("WaterAccount", htQueryRst["accountvalue"]);
                if (htQueryRst.ContainsKey("readtime")) eoHous.SetProperty("WaterLastQuery", htQueryRst["readtime"]);
                if (htQueryRst.ContainsKey("unitprice")) eoHous.SetProperty("WaterUnitPrice", htQueryRst["unitprice"]);
            }
            else if (type == ReChargeType.elec)
            {
                if (htQueryRst.ContainsKey("readvalue")) eoHous.SetProperty("ElecValue", htQueryRst["readvalue"]);
                if (htQueryRst.ContainsKey("accountvalue")) eoHous.SetProperty("ElecAccount", htQueryRst["accountvalue"]);
                if (htQueryRst.ContainsKey("onoffstate")) eoHous.SetProperty("OnOffState", htQueryRst["onoffstate"]);
                if (htQueryRst.ContainsKey("readtime")) eoHous.SetProperty("ElecLastQuery", htQueryRst["readtime"]);
                if (htQueryRst.ContainsKey("unitprice")) eoHous.SetProperty("ElecUnitPrice", htQueryRst["unitprice"]);
            }

            // When false, the caller owns the commit, as in ReadValueBatch's grouped saves.
            if (IsContentSave) Context.SaveChanges();
        }

        /// <summary>
        /// 获取表读数
        /// 获取失败时，返回信息
        /// </summary>
        /// <param name="type"></param>
        /// <param name="roomTag"></param>
        /// <returns></returns>
        private Hashtable ReadValueByPort(ReChargeType type, string roomTag)
        {
            // Status starts at 0, so every path that does not reach a successful parse reports
            // failure.
            Hashtable htReturn = new Hashtable();
            string strErrMsg = "";
            htReturn["status"] = 0;
            if (string.IsNullOrEmpty(roomTag))
            {
                strErrMsg = "房间映射编码为空";
            }
            else
            {
                // The client is shared through CommonWeb and created on first use. Its Token is
                // read into each request at the moment the request is built.
                if (CommonWeb.PowerWebClient == null)
                {
                    CommonWeb.PowerWebClient = new webService();
                }

                //获取读取表读数的Request请求参数
                RequestReadValueEW JsonReadValue = new RequestReadValueEW();
                JsonReadValue.roomTag = roomTag;
                JsonReadValue.mtoken = CommonWeb.PowerWebClient.Token;
                // Water is the default, and only elec switches to the electricity URL.
                string url = url_waterRead;
                if (type == ReChargeType.elec) url = url_elecRead;//切换地址

                // Post returns false on a transport failure, and the text then comes from
                // getErrInfo. On true, the body is fetched separately.
                if (CommonWeb.PowerWebClient.Post(url, JsonReadValue.ToString()))
                {
                    //处理查询余额后的返回                
                    string strContent = CommonWeb.PowerWebClient.getResContent();
                    // An empty body leaves status 0 and an empty msg.
                    if (!string.IsNullOrEmpty(strContent))
                    {
                        //请求解析返回
                        ResponseReadResidueValue rra = JsonConvert.DeserializeObject<ResponseReadResidueValue>(HttpUtility.UrlDecode(strContent));
                        if (rra != null)
                        {
                            //判断成功、失败返回
                            if (rra.errCode == 0 && rra.result != null)
                            {
                                htReturn["status"] = 1;
                                if (type == ReChargeType.elec)
                                {
                                    // For electricity, the reading is residueValue. Each field
                                    // goes through BaseFunc.isEmpty with a default of 0, "" or the
                                    // current time before conversion.
                                    htReturn["readvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(rra.result.residueValue,0));
                                    htReturn["onoffstate"] = BaseFunc.isEmpty(rra.result.onOffState,"").ToString();
                                    // A positive accountValue from the server is used as given.
                                    // Otherwise the balance is residue × unit price rounded to 2
                                    // places away from zero: for example, 20.25 × 0.5 = 10.125,
                                    // which becomes 10.13.
                                    if (Convert.ToDecimal(BaseFunc.isEmpty(rra.result.accountValue, 0)) > 0)
                                    {
                                        htReturn["accountvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(rra.result.accountValue, 0));
                                    }
                                    else
                                    {
                                        htReturn["accountvalue"] = Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(rra.result.residueValue, 0))
                                            * Convert.ToDecimal(BaseFunc.isEmpty(rra.result.unitPrice, 0)), 2, MidpointRounding.AwayFromZero);
                                    }
                                }
                                else
                                {
                                    // Water takes readValue and accountValue exactly as returned,
                                    // with no derived balance.
                                    htReturn["readvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(rra.result.readValue, 0));
                                    htReturn["accountvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(rra.result.accountValue, 0));
                                }
                                htReturn["unitprice"] = Convert.ToDecimal(BaseFunc.isEmpty(rra.result.unitPrice, 0));
                                // A missing read time is replaced with the local current time, so
                                // saved rows always get a timestamp.
                                htReturn["readtime"] = Convert.ToDateTime(BaseFunc.isEmpty(rra.result.readTime, DateTime.Now));
                                htReturn["roomtag"] = BaseFunc.isEmpty(rra.result.roomTag, "").ToString();
                                // On success, msg is the server's errMsg, which may be empty.
                                strErrMsg = BaseFunc.isEmpty(rra.errMsg,"").ToString();
                            }
                            else
                            {
                                // {3} is the meter type character, and {1} is the numeric error
                                // code shown in brackets before the server text.
                                strErrMsg = string.Format("获取{3}表读数失败:房间[{0}],描述:[{1}]{2}", roomTag, rra.errCode, BaseFunc.isEmpty(rra.errMsg,"").ToString(),
                                    type == ReChargeType.elec ? "电" : "水");
                                string strErrDesc= BaseFunc.isEmpty(rra.errMsg,"").ToString();
                                // An error text containing "TOKEN" triggers getTokenByPort so that
                                // later requests can use a new token. This call still returns
                                // failure and is not retried.
                                if (!string.IsNullOrEmpty(strErrDesc) 
                                    && strErrDesc.Contains("TOKEN"))
                                {
                                    CommonWeb.PowerWebClient.getTokenByPort();//自动获取一次新token
                                }
                            }
                        }
                        else
                        {
                            // A body that deserializes to null is echoed back in the message.
                            strErrMsg = string.Format("请求返回解析失败:{0}", strContent);
                        }
                    }

                }
                else
                {
                    strErrMsg = string.Format("请求{2}表读数失败:房间[{0}],描述:{1}", roomTag, CommonWeb.PowerWebClient.getErrInfo(),type == ReChargeType.elec ? "电" : "水");
                }
            }
            // msg is set on every path, so callers can always read it.
            htReturn["msg"] = strErrMsg;

            return htReturn;
        }

        #endregion

        #region ——余额水电充值
        /// <summary>
        /// 电余额充值
        /// </summary>
        /// <param name="houseID"></param>
        /// <param name="customerID"></param>
        /// <param name="moneyValue"></param>
        /// <param name="orderNo"></param>
        /// <param name="TransNo"></param>
        /// <returns></returns>
        public Hashtable RoomReChargeElec(int houseID, int customerID, decimal moneyValue, string orderNo, string TransNo)
        {
            // Passes an empty room tag so that it is resolved from the house.
            return RoomReChargeAndSave(ReChargeType.elec, houseID, customerID, "",moneyValue,orderNo, TransNo);
        }

        /// <summary>
        /// 水余额充值
        /// </summary>
        /// <param name="houseID"></param>
        /// <param name="customerID"></param>
        /// <param name="moneyValue"></param>
        /// <param name="orderNo"></param>
        /// <param name="TransNo"></param>
        /// <returns></returns>
        public Hashtable RoomReChargeWater(int houseID, int customerID, decimal moneyValue, string orderNo, string TransNo)
        {
            // Passes an empty room tag so that it is resolved from the house.
            return RoomReChargeAndSave(ReChargeType.water, houseID, customerID, "", moneyValue, orderNo, TransNo);
        }

        /// <summary>
        /// Resolves the room tag, house and customer in that order, since each lookup may depend on
        /// the one before. It optionally records the balance before the top-up, logs the attempt,
        /// sends the top-up and then stores the outcome on the log row. The return value is
        /// RoomReCharge's table, or a stored-result table for an order that was already topped up.
        /// </summary>
        public Hashtable RoomReChargeAndSave(ReChargeType type, int houseID, int customerID,string roomTag, decimal moneyValue, string orderNo, string TransNo)
        {
            if (CommonWeb.PowerWebClient == null)
            {
                CommonWeb.PowerWebClient = new webService();
            }
            if (string.IsNullOrEmpty(roomTag)) roomTag = CommonWeb.getRoomTagByHouseID(this.Context, houseID);
            if (houseID <= 0) houseID = CommonWeb.getHouseIDByRoomtag(this.Context, roomTag);
            // A customer is looked up from the house only when none was passed. The key is cast to
            // int, so it must hold an int.
            if (customerID <= 0)
            {
                EntityObject eoCustomer = CommonWeb.getCustomerByHouseID(this.Context, houseID);
                if (eoCustomer != null)
                {
                    customerID = (int)eoCustomer.PrimaryKeyValue;
                }
            }

            Hashtable htReturn = new Hashtable();
            // All three identifiers are required. Missing ones fail the call before any log row or
            // request is made.
            if (houseID <= 0 || string.IsNullOrEmpty(roomTag) || customerID <= 0)
            {
                htReturn["status"] = 0;
                htReturn["msg"] = "客户、房间不存在或映射关系不存在";
            }
            else
            {
                #region ——充值前余额查询
                Hashtable htCur = null;
                // IsRechargeReturnValue controls both the balance query before the top-up and the
                // after-values computed later. When it is false, htCur stays null, so the log gets
                // no Before fields and no After fields.
                if (CommonWeb.PowerWebClient.IsRechargeReturnValue) //充值前查询耗时，大批量充值，不需要查询，使用直接充值
                {
                    htCur = QueryRoomCurValue(type, roomTag);
                }
                // These stay at 0 when no query ran. When the query ran but failed, value and
                // account are 0 and unitprice is absent, so priceBefor stays 0.
                decimal valuebefor = 0; decimal accountbefore = 0;decimal priceBefor = 0;
                if (htCur != null)
                {
                    if (htCur.ContainsKey("value")) valuebefor = Convert.ToDecimal(htCur["value"]);
                    if (htCur.ContainsKey("account")) accountbefore = Convert.ToDecimal(htCur["account"]);
                    if (htCur.ContainsKey("unitprice")) priceBefor = Convert.ToDecimal(htCur["unitprice"]);
                }

                #endregion
                #region ——充值操作
                // The log row is written and committed before the remote top-up is sent, so a
                // record exists even if the call fails. It is looked up by OrderNo plus TransNo,
                // so repeating the same order and transaction overwrites one row instead of adding
                // a second. A repeat of one that was already topped up is answered from its row and
                // not sent again.
                EntityObject eoLog = SaveReChargeLog(type, houseID, customerID, moneyValue, orderNo, TransNo, htCur);
                // The returned msg is the errDesc stored from the earlier successful attempt.
                if (Convert.ToBoolean(BaseFunc.isNull(eoLog.GetProperty("IsRecharge"), false)))
                {
                    htReturn["status"] = 1;
                    htReturn["msg"] = eoLog.GetProperty("errDesc");
                    return htReturn;
                }
                htReturn = RoomReCharge(type, roomTag, moneyValue, TransNo);
                // From here on, htCur holds the computed after-values. It stays empty unless the
                // top-up succeeded and IsRechargeReturnValue is set, and in that case
                // SaveLogStatus writes no After fields.
                htCur = new Hashtable();
                if (htReturn != null && htReturn.ContainsKey("status")
                    && Convert.ToInt32(htReturn["status"]) == 1
                    && CommonWeb.PowerWebClient.IsRechargeReturnValue)
                {
                    if (type == ReChargeType.elec)
                    {
                        // The electricity reading after the top-up is the new balance divided by
                        // the unit price: with a balance of 30, a top-up of 50 and a price of 0.8,
                        // it is 80 / 0.8 = 100.00. Without a price, the old reading is kept.
                        if (priceBefor > 0)
                        {
                            //计算充值后的余额
                            try
                            {
                                htCur["value"] = Math.Round((accountbefore + moneyValue) / priceBefor, 2, MidpointRounding.AwayFromZero);
                            }
                            catch
                            {
                                // If the division or rounding throws, the reading before the
                                // top-up is kept.
                                htCur["value"] = valuebefor;
                            }
                        }
                        else
                        {
                            htCur["value"] = valuebefor;
                        }
                    }
                    else
                    {
                        // The water reading is not derived from money, so it keeps the value from
                        // before the top-up.
                        htCur["value"] = valuebefor;
                    }
                    // The balance simply adds the amount: 30 + 50 = 80.
                    htCur["account"] = accountbefore + moneyValue;
                    htCur["unitprice"] = priceBefor;
                }

                // Runs on both success and failure. A failed row keeps IsRecharge false, so the
                // same order and transaction can be sent again.
                SaveLogStatus(eoLog, htReturn, htCur);
                #endregion
            }
            return htReturn;
        }

        /// <summary>
        /// Sends one top-up request and returns status 1 only when the server answers with errCode
        /// 0. Unlike the reads, it does not require a result object.
        /// </summary>
        private Hashtable RoomReCharge(ReChargeType type, string roomTag, decimal moneyValue, string TransNo)
        {
            Hashtable htReturn = new Hashtable();
            string strErrMsg = "";
            htReturn["status"] = 0;
            // Both checks return before the client is touched, so invalid input never reaches the
            // network. For example, an amount of 0 returns the "must be greater than zero"
            // message.
            if (string.IsNullOrEmpty(roomTag))
            {
                htReturn["msg"] = "房间映射关系为空";
                return htReturn;
            }
            if (moneyValue <= 0)
            {
                htReturn["msg"] = "充值金额需大于零";
                return htReturn;
            }

            if (CommonWeb.PowerWebClient == null)
            {
                CommonWeb.PowerWebClient = new webService();
            }
            RequestRecharge JsonRecharge = new RequestRecharge();
            JsonRecharge.roomTag = roomTag;
            JsonRecharge.mtoken = CommonWeb.PowerWebClient.Token;
            // decimal.ToString uses the current culture and keeps the scale, so 50.00m is sent as
            // "50.00".
            JsonRecharge.czje = moneyValue.ToString();
            // The transaction number travels with the request, so the server receives the same
            // identifier that keys the log row.
            JsonRecharge.strTrace = TransNo;
            string url = string.Empty;
            if (type == ReChargeType.water)
            {
                url = url_waterRecharge;
            }
            else if (type == ReChargeType.elec)
            {
                url = url_elecRecharge;
            }

            // The URL is empty only for a type value outside water and elec.
            if (string.IsNullOrEmpty(url))
            {
                strErrMsg = string.Format("请求充值类型错误:房间[{0}],类型:{1}", roomTag, type.ToString());
            }
            else if (CommonWeb.PowerWebClient.Post(url, JsonRecharge.ToString())) //JsonRecharge.ToString(),此时注意将参数转为Json格式，否则参数匹配不上
            {
                //充值成功,返回充值成功
                string strContent = CommonWeb.PowerWebClient.getResContent();
                // An empty body leaves status 0 with an empty msg, and this is recorded as a
                // failed attempt.
                if (!string.IsNullOrEmpty(strContent))
                {
                    ResponseRecharge rr = JsonConvert.DeserializeObject<ResponseRecharge>(HttpUtility.UrlDecode(strContent));
                    if (rr != null)
                    {
                        if (rr.errCode == 0)
                        {
                            htReturn["status"] = 1;
                            strErrMsg = BaseFunc.isEmpty(rr.errMsg,"").ToString();
                        }
                        else
                        {
                            strErrMsg = string.Format("充值失败:房间[{0}],描述:[{1}]{2}", roomTag, rr.errCode, BaseFunc.isEmpty(rr.errMsg, "").ToString());
                            string strErrDesc = BaseFunc.isEmpty(rr.errMsg, "").ToString();
                            // As in the read path, an error mentioning "TOKEN" refreshes the token
                            // for later calls without retrying this top-up.
                            if (!string.IsNullOrEmpty(strErrDesc)
                                && strErrDesc.Contains("TOKEN"))
                            {
                                CommonWeb.PowerWebClient.getTokenByPort();//自动获取一次新token
                            }
                        }
                    }
                    else
                    {
                        strErrMsg = string.Format("请求返回解析失败:{0}", strContent);
                    }
                    
                }
            }
            else
            {
                strErrMsg = string.Format("充值失败:房间[{0}],描述:{1}", roomTag, CommonWeb.PowerWebClient.getErrInfo());

            }
            htReturn["msg"] = strErrMsg;

            return htReturn;
        }

        /// <summary>
        /// Wraps the bool overload into the shape RoomReChargeAndSave expects. value and account
        /// default to 0m, and unitprice is present only after a successful query.
        /// </summary>
        private Hashtable QueryRoomCurValue(ReChargeType type, string roomTag)
        {
            Hashtable htQueryAdd = new Hashtable();
            Hashtable htReturn = new Hashtable();
            htReturn["value"] = 0m;
            htReturn["account"] = 0m;
            // htQueryAdd is filled in place by the overload, and it is read only when the overload
            // reports success.
            if (QueryRoomCurValue(type, roomTag, htQueryAdd))
            {
                if (htQueryAdd != null)
                {
                    if (htQueryAdd.ContainsKey("readvalue")) htReturn["value"] = Convert.ToDecimal(htQueryAdd["readvalue"]);
                    if (htQueryAdd.ContainsKey("accountvalue")) htReturn["account"] = Convert.ToDecimal(htQueryAdd["accountvalue"]);
                    if (htQueryAdd.ContainsKey("unitprice")) htReturn["unitprice"] = Convert.ToDecimal(htQueryAdd["unitprice"]);
                }
            }
            return htReturn;
        }

        /// <summary>
        /// 水电余额查询
        /// 为了节约连接次数，保存余额信息
        /// </summary>
        /// <param name="type"></param>
        /// <param name="roomTag"></param>
        /// <param name="htQueryAdd"></param>
        /// <returns></returns>
        private bool QueryRoomCurValue(ReChargeType type, string roomTag, Hashtable htQueryAdd)
        {
            // The caller must pass a non-null table to receive the values, because a table created
            // here is local and dropped on return.
            bool bSuccess = false;
            if (htQueryAdd == null)
            {
                htQueryAdd = new Hashtable();
            }
            // Any exception, including one from a conversion, is swallowed and reported as false.
            try
            {
                //处理查询余额后的返回                
                Hashtable htQueryRst = ReadValueByPort(type, roomTag);
                if (htQueryRst != null && htQueryRst.ContainsKey("status")
                    && Convert.ToInt32(htQueryRst["status"]) == 1)
                {
                    // Copies the port result with normalized types, converting numbers to decimal,
                    // the time to DateTime and the text values to string.
                    if (htQueryRst.ContainsKey("readvalue")) htQueryAdd["readvalue"] = Convert.ToDecimal(htQueryRst["readvalue"]);
                    if (htQueryRst.ContainsKey("accountvalue")) htQueryAdd["accountvalue"] = Convert.ToDecimal(htQueryRst["accountvalue"]);
                    if (htQueryRst.ContainsKey("readtime")) htQueryAdd["readtime"] = Convert.ToDateTime(htQueryRst["readtime"]);
                    if (htQueryRst.ContainsKey("roomtag")) htQueryAdd["roomtag"] = htQueryRst["roomtag"].ToString();
                    if (htQueryRst.ContainsKey("onoffstate")) htQueryAdd["onoffstate"] = htQueryRst["onoffstate"].ToString();
                    if (htQueryRst.ContainsKey("unitprice")) htQueryAdd["unitprice"] = Convert.ToDecimal(htQueryRst["unitprice"]);

                    bSuccess = true;
                }
            }
            catch (Exception)
            {

            }
            return bSuccess;
        }


        #region 充值余额变化操作处理

        /// <summary>
        /// Finds the log row by OrderNo and TransNo or creates it. A row already marked IsRecharge
        /// is returned untouched. Any other row has its details overwritten and is committed
        /// immediately.
        /// </summary>
        private EntityObject SaveReChargeLog(ReChargeType type, int houseID, int customerID, decimal moneyValue, string orderNo,string TransNo, Hashtable htCur)
        {
            EntityObjectFactory eoFactoryConsume = EntityObjectFactory.GetInstance(Context, 2274825);
            eoFactoryConsume.IsGetNoDataAccess = true;
            EntityObject eoLog = eoFactoryConsume.FindFirst("OrderNo={0} and TransNo={1}", orderNo, TransNo);
            if (eoLog == null)
            {
                eoLog = eoFactoryConsume.CreateObject();
                eoLog.SetProperty("OrderNo", orderNo);
                eoLog.SetProperty("TransNo", TransNo);
            }
            else if (Convert.ToBoolean(BaseFunc.isNull(eoLog.GetProperty("IsRecharge"), false)))
            {
                return eoLog;
            }
            eoLog.SetProperty("HouseID", houseID);
            eoLog.SetProperty("CustomerID", customerID);
            // Maps the local enum to the stored PowerLogType value. Any value that is not elec is
            // logged as water.
            eoLog.SetProperty("ReChargeType", type==ReChargeType.elec?(int)PowerLogType.Elec:(int)PowerLogType.water);
            eoLog.SetProperty("Amount", moneyValue);

            // Both times come from the server clock. SaveLogStatus later replaces ReChargeTime
            // with the time the outcome is known.
            eoLog.SetProperty("TransTime", Toolkit.GetServerTime(Context));
            eoLog.SetProperty("ReChargeTime", Toolkit.GetServerTime(Context));
            // Before fields are written only when a balance query ran, so a direct top-up leaves
            // them unset.
            if (htCur != null)
            {
                if (htCur.ContainsKey("value")) eoLog.SetProperty("BeforeValue", Convert.ToDecimal(htCur["value"]));
                if (htCur.ContainsKey("account")) eoLog.SetProperty("BeforeAccount", Convert.ToDecimal(htCur["account"]));
                if (htCur.ContainsKey("unitprice")) eoLog.SetProperty("UnitPrice", Convert.ToDecimal(htCur["unitprice"]));
            }
            Context.SaveChanges();
            return eoLog;
        }

        /// <summary>
        /// Stores the outcome of the attempt on the log row and commits it. A missing row, a
        /// missing result or a result without status makes it return without saving.
        /// </summary>
        private void SaveLogStatus(EntityObject eoLog, Hashtable htRst, Hashtable htCur)
        {
            if (eoLog == null || htRst == null || !htRst.ContainsKey("status"))
            {
                return;
            }
            // IsRecharge becomes true only for status 1, which is what SaveReChargeLog and
            // RoomReChargeAndSave check to block a repeated top-up.
            eoLog.SetProperty("IsRecharge", Convert.ToInt32(htRst["status"]) == 1);
            eoLog.SetProperty("ReChargeTime", Toolkit.GetServerTime(Context));
            string strMsg = BaseFunc.isEmpty(htRst["msg"],"").ToString();
            // The message is cut to 256 characters, so a 300-character error keeps only its first
            // 256.
            if (strMsg.Length > 256) strMsg = strMsg.Substring(0,256);
            eoLog.SetProperty("errDesc", strMsg);

            if (htCur != null)
            {
                if (htCur.ContainsKey("value")) eoLog.SetProperty("AfterValue", Convert.ToDecimal(htCur["value"]));
                if (htCur.ContainsKey("account")) eoLog.SetProperty("AfterAccount", Convert.ToDecimal(htCur["account"]));
                // When htCur carries a unit price, it overwrites the UnitPrice set from the query
                // before the top-up.
                if (htCur.ContainsKey("unitprice")) eoLog.SetProperty("UnitPrice", Convert.ToDecimal(htCur["unitprice"]));
            }
            Context.SaveChanges();
        }
        #endregion

        /// <summary>
        /// 查询售电状态
        /// 园区月结后，表供电可被禁用，后续充值来时，需先将表启用后，才可充值
        /// </summary>
        /// <param name="houseID"></param>
        /// <returns></returns>
        public Hashtable QueryElecCurState(int houseID)
        {
            // Looks up the room tag from the house and asks the service for the supply state. It
            // returns status 1 and the "state" value on success.
            Hashtable htReturn = new Hashtable();
            string strErrMsg = "";
            string roomTag = "";
            htReturn["status"] = 0;
            // roomTag starts empty, so it is always resolved from houseID here.
            if (string.IsNullOrEmpty(roomTag))
            {
                roomTag = CommonWeb.getRoomTagByHouseID(this.Context, houseID);
            }
            if (houseID <= 0 || string.IsNullOrEmpty(roomTag))
            {
                htReturn["msg"] = "房间不存在或映射关系不存在";
                return htReturn;
            }

            if (CommonWeb.PowerWebClient == null)
            {
                CommonWeb.PowerWebClient = new webService();
            }
            RequestQueryElecState JsonQuery = new RequestQueryElecState();
            JsonQuery.roomTag = roomTag;
            JsonQuery.mtoken = CommonWeb.PowerWebClient.Token;
            if (CommonWeb.PowerWebClient.Post(url_elecQueryState, JsonQuery.ToString())) //JsonRecharge.ToString(),此时注意将参数转为Json格式，否则参数匹配不上
            {
                string strContent = CommonWeb.PowerWebClient.getResContent();
                if (!string.IsNullOrEmpty(strContent))
                {
                    ResponseElecState rr = JsonConvert.DeserializeObject<ResponseElecState>(HttpUtility.UrlDecode(strContent));
                    if (rr != null)
                    {
                        // Success depends only on errCode 0. Unlike the read and recharge paths, a
                        // failure here does not refresh the token.
                        if (rr.errCode == 0)
                        {
                            htReturn["status"] = 1;
                            htReturn["state"] = rr.result.dbstate;
                            strErrMsg = BaseFunc.isEmpty(rr.errMsg,"").ToString();
                        }
                        else
                        {
                            strErrMsg = string.Format("售电查询失败:房间[{0}],描述:[{1}]{2}", roomTag, rr.errCode, BaseFunc.isEmpty(rr.errMsg, "").ToString());
                        }
                    }
                    else
                    {
                        strErrMsg = string.Format("请求返回解析失败:{0}", strContent);
                    }
                }
            }
            else
            {
                strErrMsg = string.Format("售电查询失败:房间[{0}],描述:{1}", roomTag, CommonWeb.PowerWebClient.getErrInfo());
            }
            htReturn["msg"] = strErrMsg;

            return htReturn;
        }

        #endregion

        /// <summary>
        /// 获取房间号
        /// </summary>
        /// <param name="eol"></param>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        private string getHouseNumber(EntityObjectList eol, int HouseID)
        {
            // Returns the display text of the house whose ID matches in the given list, or "" when
            // the list is null, the ID is zero or less, or no house matches.
            if (eol == null || HouseID <= 0)
            {
                return "";
            }
            EntityObject eoHouse = eol.FindFirst("ID={0}", HouseID);
            if (eoHouse != null)
            {
                return eoHouse.ToString();
            }
            return "";
        }

        /// <summary>
        /// ElecJson请求数据初始化
        /// </summary>
        public Hashtable ReadValueByelecALL(string strOrg)
        {
            // strOrg is an optional organization filter passed through unchanged.
            Hashtable htReturn = new Hashtable();
            return ReadValueByPortALL(ReChargeType.elec, strOrg);
        }

        /// <summary>
        /// WaterJson请求数据初始化
        /// </summary>
        public Hashtable ReadValueBywaterALL(string strOrg)
        {
            // strOrg is an optional organization filter passed through unchanged.
            Hashtable htReturn = new Hashtable();
            return ReadValueByPortALL(ReChargeType.water, strOrg);
        }

        /// <summary>
        /// 电费、水费批量查询
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private Hashtable ReadValueByPortALL(ReChargeType type, string strOrg)  // 批量查询
        {
            // Makes one request for every room's reading for today, loads the stored values of all
            // houses that have a room tag, and saves the readings that are new. The returned
            // Hashtable carries status, msg and the values of the last room that was saved.
            Hashtable htReturn = new Hashtable();
            string strErrMsg = "";
            htReturn["status"] = 0;
            if (CommonWeb.PowerWebClient == null)
            {
                CommonWeb.PowerWebClient = new webService();
            }

            //获取读取表读数的Request请求参数
            RequestReadValueBatchEW JsonReadValue = new RequestReadValueBatchEW();
            // Only the date part is sent, with the time at midnight.
            JsonReadValue.date = DateTime.Now.Date;
            JsonReadValue.mtoken = CommonWeb.PowerWebClient.Token;
            string url = url_waterReadBatch;
            // The query left-joins houses that have a non-blank room tag to their stored values,
            // so a house with no saved row still appears, with null value columns.
            string sql = string.Format("SELECT A.ID,B.WaterValue,B.WaterUnitPrice,B.WaterLastQuery,A.FitmentDescription FROM dbo.jzhouse A\r\n" +
                                       "LEFT JOIN jzPowerHouseWaterElec b\r\n" +
                                       "ON A.ID=B.HouseID\r\n" +
                                       "WHERE RTRIM(A.FitmentDescription)!=''");
            if (type == ReChargeType.elec)
            {
                url = url_elecReadBatch;//切换地址
                sql = string.Format("SELECT A.ID,B.ElecValue,B.ElecUnitPrice,B.ElecLastQuery,A.FitmentDescription FROM dbo.jzhouse A\r\n" +
                                       "LEFT JOIN jzPowerHouseWaterElec b\r\n" +
                                       "ON A.ID=B.HouseID\r\n" +
                                       "WHERE RTRIM(A.FitmentDescription)!=''");
            }
            if (!string.IsNullOrEmpty(strOrg))
            {
                // Only a parenthesized list of integers is accepted, such as "(3, 17,42)".
                // Anything else, such as "3,17" or "(a)", adds "AND 1=0", which selects no houses
                // and so sends no request.
                if (Regex.IsMatch(strOrg, @"^\s*\(\s*\d+(\s*,\s*\d+)*\s*\)\s*$"))
                {
                    sql = sql + string.Format("AND A.OrganizationID IN {0}", strOrg);
                }
                else
                {
                    sql = sql + " AND 1=0";
                }
            }
            NativeQueryCommand cmd = new NativeQueryCommand();           
            cmd.CommandText = sql;
            DataTable tempDataTable = Context.DataStore.GetDataTable(Context.ConnectionString, cmd);
            // With no matching houses, the call returns status 0 and an empty msg without
            // contacting the service.
            if (tempDataTable.Rows.Count == 0)
            {
                htReturn["status"] = 0;
                htReturn["msg"] = strErrMsg;
                return htReturn;
            }
            // A failed Post sets no message, so the result is status 0 with an empty msg.
            if (CommonWeb.PowerWebClient.Post(url, JsonReadValue.ToString()))
            {
                //处理查询余额后的返回                
                string strContent = CommonWeb.PowerWebClient.getResContent();
                if (!string.IsNullOrEmpty(strContent))
                {
                    //请求解析返回
                    ResponseReadResidueBatchValue rra = JsonConvert.DeserializeObject<ResponseReadResidueBatchValue>(HttpUtility.UrlDecode(strContent));
                    List<ResultValueBatch> strResult=new List<ResultValueBatch>();
                    if (rra != null)
                    {
                        //判断成功、失败返回
                        if (rra.errCode == 0 && rra.result != null)
                        {
                            // Status is 1 once the response parses with a result list, even if no
                            // room matches or nothing is newer.
                            htReturn["status"] = 1;
                            strResult = rra.result;
                          
                                if (type == ReChargeType.elec)
                                {
                                    
                                    // Every house row is compared with every result, so 500 houses
                                    // and 500 results give 250,000 comparisons. Tags must match
                                    // exactly, without the trimming the SQL filter applies.
                                    for (int j = 0; j < tempDataTable.Rows.Count; j++)
                                    {
                                        foreach (var strRsult in strResult)
                                        {
                                if (strRsult.roomTag == tempDataTable.Rows[j]["FitmentDescription"].ToString())
                                {
                                    // A room with no stored query time is always saved. Otherwise
                                    // a result is saved only when its read time is later than the
                                    // stored one: with 08:00 stored, a 09:30 reading is saved and
                                    // a 07:00 reading is skipped.
                                    if (string.IsNullOrEmpty(tempDataTable.Rows[j]["ElecLastQuery"].ToString()))
                                    {
                                        // Here the balance is always residue × unit price, rounded
                                        // to 2 places away from zero. The server's accountValue is
                                        // not consulted, unlike in the single-room read.
                                        htReturn["readvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.residueValue, 0));
                                        htReturn["readtime"] = Convert.ToDateTime(BaseFunc.isEmpty(strRsult.readTime, DateTime.Now));
                                        htReturn["unitprice"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.unitPrice, 0));
                                        htReturn["accountvalue"] = Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(strRsult.residueValue, 0))
                                                                              *
                                                                              Convert.ToDecimal(BaseFunc.isEmpty(strRsult.unitPrice,
                                                                                                                 0)), 2,
                                                                              MidpointRounding.AwayFromZero);
                                        // Passing true commits each matched room on its own.
                                        // htReturn is reused, so every key is set again before
                                        // each save.
                                        SaveQueryBatchResult(ReChargeType.elec, Convert.ToInt32(tempDataTable.Rows[j]["ID"].ToString()), htReturn, true);
                                    }
                                    else if (!string.IsNullOrEmpty(strRsult.readTime)
                                             &&
                                             Convert.ToDateTime(strRsult.readTime) >
                                             Convert.ToDateTime(tempDataTable.Rows[j]["ElecLastQuery"].ToString()))
                                    {
                                        htReturn["readvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.residueValue, 0));
                                        htReturn["readtime"] = Convert.ToDateTime(strRsult.readTime);
                                        htReturn["unitprice"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.unitPrice, 0));
                                        htReturn["accountvalue"] = Math.Round(Convert.ToDecimal(BaseFunc.isEmpty(strRsult.residueValue, 0))
                                                                              *
                                                                              Convert.ToDecimal(BaseFunc.isEmpty(strRsult.unitPrice,
                                                                                                                 0)), 2,
                                                                              MidpointRounding.AwayFromZero);
                                        SaveQueryBatchResult(ReChargeType.elec, Convert.ToInt32(tempDataTable.Rows[j]["ID"].ToString()), htReturn, true);
                                    }
                                    
                                }
                                                }
                                }
                                }
                                else
                                {
                                    for (int k = 0; k < tempDataTable.Rows.Count; k++)
                                    {
                                        foreach (var strRsult in strResult)
                                        {
                                            if (strRsult.roomTag == tempDataTable.Rows[k]["FitmentDescription"].ToString())
                                            {
                                                // The same newer-only rule applies to water. No unit
                                                // price is set, so WaterUnitPrice keeps its stored
                                                // value.
                                                if (string.IsNullOrEmpty(tempDataTable.Rows[k]["WaterLastQuery"].ToString()))
                                                {
                                                    htReturn["readvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.readValue, 0));
                                                    htReturn["readtime"] = Convert.ToDateTime(BaseFunc.isEmpty(strRsult.readTime, DateTime.Now));
                                                    htReturn["accountvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.accountValue, 0));
                                                    SaveQueryBatchResult(ReChargeType.water, Convert.ToInt32(tempDataTable.Rows[k]["ID"].ToString()), htReturn, true);
                                                }
                                                else if (!string.IsNullOrEmpty(strRsult.readTime)
                                                         &&
                                                         Convert.ToDateTime(strRsult.readTime) >
                                                         Convert.ToDateTime(tempDataTable.Rows[k]["WaterLastQuery"].ToString()))
                                                {
                                                    htReturn["readvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.readValue, 0));
                                                    htReturn["readtime"] = Convert.ToDateTime(strRsult.readTime);
                                                    htReturn["accountvalue"] = Convert.ToDecimal(BaseFunc.isEmpty(strRsult.accountValue, 0));
                                                    SaveQueryBatchResult(ReChargeType.water, Convert.ToInt32(tempDataTable.Rows[k]["ID"].ToString()), htReturn, true);
                                                }
                                                
                                            }
                                        }
                                    }
                                    
                                }
                        }
                        else
                        {
                            // A server error leaves msg empty. A "TOKEN" message only refreshes
                            // the token for later calls.
                            string strErrDesc = BaseFunc.isEmpty(rra.errMsg, "").ToString();
                            if (!string.IsNullOrEmpty(strErrDesc)
                                && strErrDesc.Contains("TOKEN"))
                            {
                                CommonWeb.PowerWebClient.getTokenByPort();//自动获取一次新token
                            }
                        }
                    }
                    else
                    {
                        strErrMsg = string.Format("请求返回解析失败:{0}", strContent);
                    }
                }

            }
            // msg stays empty on most paths and is set only when the response fails to parse.
            htReturn["msg"] = strErrMsg;

            return htReturn;
        }

        /// <summary>
        /// 电费余额保存批量
        /// </summary>
        /// <param name="type"></param>
        /// <param name="houseID"></param>
        /// <param name="htQueryRst"></param>
        /// <param name="IsContentSave"></param>
        private void SaveQueryBatchResult(ReChargeType type, int houseID, Hashtable htQueryRst, bool IsContentSave)
        {
            // Follows the same per-house upsert and column mapping as SaveQueryResult. The
            // site-wide batch always calls it with true, so each saved room is committed on its
            // own.
            EntityObjectFactory eoFactoryConsume = EntityObjectFactory.GetInstance(Context, 2274824);
            eoFactoryConsume.IsGetNoDataAccess = true;
            EntityObject eoHous = eoFactoryConsume.FindFirst("HouseID={0}", houseID);
            if (eoHous == null)
            {
                eoHous = eoFactoryConsume.CreateObject();
                eoHous.SetProperty("HouseID", houseID);
            }
            if (eoFactoryConsume.EntityMap.GetDataEntityCol("CustomerID") != null)
            {
                EntityObject eoCustomer = CommonWeb.getCustomerByHouseID(Context, houseID);
                if (eoCustomer != null)
                {
                    eoHous.SetProperty("CustomerID", eoCustomer.PrimaryKeyValue);
                }
                else
                {
                    eoHous.SetProperty("CustomerID", 0);
                }
            }
            if (type == ReChargeType.water)
            {
                if (htQueryRst.ContainsKey("readvalue")) eoHous.SetProperty("WaterValue", htQueryRst["readvalue"]);
                if (htQueryRst.ContainsKey("accountvalue")) eoHous.SetProperty("WaterAccount", htQueryRst["accountvalue"]);
                if (htQueryRst.ContainsKey("readtime")) eoHous.SetProperty("WaterLastQuery", htQueryRst["readtime"]);
                if (htQueryRst.ContainsKey("unitprice")) eoHous.SetProperty("WaterUnitPrice", htQueryRst["unitprice"]);
            }
            else if (type == ReChargeType.elec)
            {
                if (htQueryRst.ContainsKey("readvalue")) eoHous.SetProperty("ElecValue", htQueryRst["readvalue"]);
                if (htQueryRst.ContainsKey("accountvalue")) eoHous.SetProperty("ElecAccount", htQueryRst["accountvalue"]);
                if (htQueryRst.ContainsKey("onoffstate")) eoHous.SetProperty("OnOffState", htQueryRst["onoffstate"]);
                if (htQueryRst.ContainsKey("readtime")) eoHous.SetProperty("ElecLastQuery", htQueryRst["readtime"]);
                if (htQueryRst.ContainsKey("unitprice")) eoHous.SetProperty("ElecUnitPrice", htQueryRst["unitprice"]);
            }

            if (IsContentSave) Context.SaveChanges();
        }
    }
}
