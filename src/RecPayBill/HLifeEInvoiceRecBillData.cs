/*
 * Builds a payment record from a receipt entity, collects its fee lines and pushes them as JSON to
 * an external platform over HTTP, returning an empty string on success and a message on failure.
 * CallExternalCmd is the entry point and hands command type 2 to TransInvoice, which does nothing
 * unless HLifeAccount.xml exists in the application base folder. TransInvoice fills one
 * PropertyFees header and a list of PropertyFeesItemList lines, wraps them in a HLifeReceiveBill,
 * fetches a token with RestfulLogout (a GET) and posts the JSON with RestfulLogin (a POST). Both
 * HTTP helpers turn any exception into a JSON reply with code "0", so network errors reach
 * TransInvoice as failure replies rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using System.Collections;
using System.Security.Cryptography;
using System.Net;
using System.Web.Services;
using Jallevex.Common;
using Jallevex.Framework;
using Jallevex.BusinessObject;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;
using System.Xml.Linq;
using System.IO;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    //收款单
    public class HLifeEInvoiceRecBillData : RuntimeBusiLogic, IExternalCmd
    {
        /// <summary>
        /// The caller reads the outcome from the returned text. An empty string means the push
        /// succeeded or nothing was done, and a null entity or any command type other than 2
        /// returns empty at once. Any other text is a failure message.
        /// </summary>
        public string CallExternalCmd(EntityObject eo, EntityObject eor, int CmdType, string WebUrl)
        {
            string result = "";
            log.Write(string.Format("推送收款单到合生活上......{0}", eo));
            if (eo == null)
            {
                return result;
            }
            try
            {
                // Only command type 2 triggers a push; every other value falls through and returns
                // the empty result.
                if (CmdType == 2)
                {
                    result = TransInvoice(eo);
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception message is kept here, while TransInvoice's own catch reports
                // the full exception text.
                result = string.Format("推送收款单到合生活上失败:{0}", ex.Message);
                log.Write(string.Format("[{0}]推送收款单到合生活上失败:{1}", eo, ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string when the settings file is missing or the platform accepts the
        /// push; otherwise it returns a message naming the entity with the reply or exception text.
        /// Every step that reads entity data, the settings file or the replies runs inside one try
        /// block, so a missing related object or property ends the push with that message.
        /// </summary>
        private string TransInvoice(EntityObject eo)
        {
            // The settings path is built by plain concatenation onto ApplicationBase, and the
            // settings are read from it only after all payload building is done.
            string File = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "HLifeAccount.xml";
            if (System.IO.File.Exists(File))
            {
                try
                {
                    log.Write(string.Format("[{0}]审核时开始执行收款单推送到合生活", eo));
                    HLifeReceiveBill HLifebill = new HLifeReceiveBill();
                    PropertyFees pfees = new PropertyFees();

                    // The entity's primary key goes into jallevexCommunityId as is, so it must
                    // convert to a 32-bit int or the push fails.
                    pfees.jallevexCommunityId = Convert.ToInt32(eo.PrimaryKeyValue);
                    // The pay serial is the bill number with a prefix for the entity type. For
                    // example, BillNo "R001" on entity 424 gives "C_R001". For entity types other
                    // than 424 and 746 this field stays null.
                    if (eo.EntityMap.EntityID == 424)//收款单
                    {
                        pfees.jallevexPaySn = "C_" + eo.GetProperty("BillNo").ToString();
                    }
                    if (eo.EntityMap.EntityID == 746)//预收款单
                    {
                        pfees.jallevexPaySn = "P_" + eo.GetProperty("BillNo").ToString();
                    }

                    pfees.jallevexCustomerId = eo.GetProperty("CustomerID").ToString();

                    // Entity 468 takes its pay amount from AmountReceived, and every other entity
                    // type, including 424 and 746, takes it from Amount.
                    if (eo.EntityMap.EntityID == 468)//预收款单
                    {
                        pfees.payAmount = eo.GetProperty("AmountReceived").ToString();
                    }
                    else
                    {
                        pfees.payAmount = eo.GetProperty("Amount").ToString();
                    }

                    // Every date sent in the payload uses this 24-hour "yyyy-MM-dd HH:mm:ss" text
                    // format.
                    pfees.payTime = Convert.ToDateTime(eo.GetProperty("ReceDate")).ToString("yyyy-MM-dd HH:mm:ss");

                    // The related customer's Mobile is sent as both the owner and the payer
                    // number; a bill without a customer throws here and ends in the failure
                    // message.
                    EntityObject customer = eo.GetRelatedObject("CustomerID");
                    pfees.ownerMobile = customer.GetProperty("Mobile").ToString();
                    pfees.payerMobile = customer.GetProperty("Mobile").ToString();
                    // The status field is always sent as the fixed text "00".
                    pfees.jallevexStatus = "00";

                    HLifebill.propertyFeesItemList = new List<PropertyFeesItemList>();

                    // Collects each line's billNo followed by a comma across all branches; the
                    // trailing comma is trimmed just before it is stored on the header.
                    string BillNos = string.Empty;

                    // Stays 0 if no line sets it; in the toll branches each line overwrites it, so
                    // the header carries the HouseID of the last line processed.
                    int roomid = 0;

                    #region 收款单
                    if (eo.EntityMap.EntityID == 424)//收款单
                    {
                        // Detail rows of entity 607 that point at this receipt through CashJnlID;
                        // each one references a general toll through GeneralTollID, and its lines
                        // carry the "G_" prefix.
                        EntityObjectList jnlDetails = EntityObjectFactory.GetInstance(this.Context, 607).Find("CashJnlID={0}", new object[] { eo.PrimaryKeyValue });

                        foreach (EntityObject obj in jnlDetails)
                        {
                            PropertyFeesItemList pfeeslist = new PropertyFeesItemList();
                            EntityObject tolllist = obj.GetRelatedObject("GeneralTollID");
                            BillNos = BillNos + "G_" + tolllist.GetProperty("BillNo").ToString() + ",";
                            pfeeslist.billNo = "G_" + tolllist.GetProperty("BillNo").ToString();
                            // All three toll kinds in this region send billType "1"; only the
                            // prepayment branch sends "3".
                            pfeeslist.billType = "1";//1物业费，2车位费，3预收款
                            // amount and baseAmount both hold the amount paid by this detail row,
                            // not the toll's full amount.
                            pfeeslist.amount = obj.GetProperty("Amount").ToString();
                            pfeeslist.baseAmount = obj.GetProperty("Amount").ToString();
                            pfeeslist.tollDate = Convert.ToDateTime(tolllist.GetProperty("ShouldTollDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.startDate = Convert.ToDateTime(tolllist.GetProperty("CalcStartDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.endDate = Convert.ToDateTime(tolllist.GetProperty("CalcEndDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.lateFee = Convert.ToDecimal(tolllist.GetProperty("LateFee")).ToString();
                            pfeeslist.houseId = Convert.ToInt32(tolllist.GetProperty("HouseID"));

                            roomid = Convert.ToInt32(tolllist.GetProperty("HouseID"));

                            // The house, then its building, then its community are followed to get
                            // the names; any missing link throws and the whole push fails.
                            EntityObject house = tolllist.GetRelatedObject("HouseID");
                            pfeeslist.houseName = house.GetProperty("Number").ToString();

                            EntityObject build = house.GetRelatedObject("BuildID");
                            EntityObject community = build.GetRelatedObject("CommunityID");
                            pfeeslist.community = community.GetProperty("Name").ToString();


                            pfeeslist.tollItemId = tolllist.GetProperty("TollItemID").ToString();

                            EntityObject tobj = tolllist.GetRelatedObject("TollItemID");
                            pfeeslist.tollItem = tobj.GetProperty("Name").ToString();
                            pfeeslist.isEnd = 0;
                            // Detail rows of the same type that pay this toll from other receipts;
                            // their amounts are summed to find what was already paid elsewhere.
                            EntityObjectList jnl = EntityObjectFactory.GetInstance(this.Context, 607).Find("GeneralTollID={0} and CashJnlID!={1}", new object[] { tolllist.PrimaryKeyValue, eo.PrimaryKeyValue });

                            decimal hasamt = 0;
                            foreach (EntityObject detail in jnl)
                            {
                                hasamt += Convert.ToDecimal(detail.GetProperty("Amount"));
                            }

                            // Outstanding amount = toll Amount + LateFee − Discount − this row's
                            // payment − payments from other receipts. For example, 500 + 20 − 10 −
                            // 300 − 100 gives "110".
                            pfeeslist.arrear = (Convert.ToDecimal(tolllist.GetProperty("Amount")) + Convert.ToDecimal(tolllist.GetProperty("LateFee")) - Convert.ToDecimal(tolllist.GetProperty("Discount")) - Convert.ToDecimal(obj.GetProperty("Amount")) - hasamt).ToString();
                            HLifebill.propertyFeesItemList.Add(pfeeslist);
                        }

                        // Detail rows of entity 608 linked by CashJnlID; each references a meter
                        // toll through MeterTollID and is mapped field for field like the general
                        // tolls, with the "M_" prefix.
                        EntityObjectList jnlMDetails = EntityObjectFactory.GetInstance(this.Context, 608).Find("CashJnlID={0}", new object[] { eo.PrimaryKeyValue });

                        foreach (EntityObject obj in jnlMDetails)
                        {
                            PropertyFeesItemList pfeeslist = new PropertyFeesItemList();
                            EntityObject tolllist = obj.GetRelatedObject("MeterTollID");

                            BillNos = BillNos + "M_" + tolllist.GetProperty("BillNo").ToString() + ",";


                            pfeeslist.billNo = "M_" + tolllist.GetProperty("BillNo").ToString();
                            pfeeslist.billType = "1";//1物业费，2车位费，3预收款
                            pfeeslist.amount = obj.GetProperty("Amount").ToString();
                            pfeeslist.baseAmount = obj.GetProperty("Amount").ToString();
                            pfeeslist.tollDate = Convert.ToDateTime(tolllist.GetProperty("ShouldTollDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.startDate = Convert.ToDateTime(tolllist.GetProperty("CalcStartDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.endDate = Convert.ToDateTime(tolllist.GetProperty("CalcEndDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.lateFee = Convert.ToDecimal(tolllist.GetProperty("LateFee")).ToString();
                            pfeeslist.houseId = Convert.ToInt32(tolllist.GetProperty("HouseID"));

                            roomid = Convert.ToInt32(tolllist.GetProperty("HouseID"));


                            EntityObject house = tolllist.GetRelatedObject("HouseID");
                            pfeeslist.houseName = house.GetProperty("Number").ToString();

                            EntityObject build = house.GetRelatedObject("BuildID");
                            EntityObject community = build.GetRelatedObject("CommunityID");
                            pfeeslist.community = community.GetProperty("Name").ToString();


                            pfeeslist.tollItemId = tolllist.GetProperty("TollItemID").ToString();

                            EntityObject tobj = tolllist.GetRelatedObject("TollItemID");
                            pfeeslist.tollItem = tobj.GetProperty("Name").ToString();
                            pfeeslist.isEnd = 0;
                            // Other receipts' entity 608 rows for the same meter toll, used for
                            // the same outstanding-amount formula as the general tolls.
                            EntityObjectList jnl = EntityObjectFactory.GetInstance(this.Context, 608).Find("MeterTollID={0} and CashJnlID!={1}", new object[] { tolllist.PrimaryKeyValue, eo.PrimaryKeyValue });

                            decimal hasamt = 0;
                            foreach (EntityObject detail in jnl)
                            {
                                hasamt += Convert.ToDecimal(detail.GetProperty("Amount"));
                            }

                            pfeeslist.arrear = (Convert.ToDecimal(tolllist.GetProperty("Amount")) + Convert.ToDecimal(tolllist.GetProperty("LateFee")) - Convert.ToDecimal(tolllist.GetProperty("Discount")) - Convert.ToDecimal(obj.GetProperty("Amount")) - hasamt).ToString();
                            HLifebill.propertyFeesItemList.Add(pfeeslist);

                        }

                        // Detail rows of entity 610 linked by CashJnlID; each references a
                        // temporary toll through TempTollID and is mapped the same way, with the
                        // "T_" prefix.
                        EntityObjectList jnlTDetails = EntityObjectFactory.GetInstance(this.Context, 610).Find("CashJnlID={0}", new object[] { eo.PrimaryKeyValue });

                        foreach (EntityObject obj in jnlTDetails)
                        {
                            PropertyFeesItemList pfeeslist = new PropertyFeesItemList();
                            EntityObject tolllist = obj.GetRelatedObject("TempTollID");
                            BillNos = BillNos + "T_" + tolllist.GetProperty("BillNo").ToString() + ",";

                            pfeeslist.billNo = "T_" + tolllist.GetProperty("BillNo").ToString();
                            pfeeslist.billType = "1";//1物业费，2车位费，3预收款
                            pfeeslist.amount = obj.GetProperty("Amount").ToString();
                            pfeeslist.baseAmount = obj.GetProperty("Amount").ToString();
                            pfeeslist.tollDate = Convert.ToDateTime(tolllist.GetProperty("ShouldTollDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.startDate = Convert.ToDateTime(tolllist.GetProperty("CalcStartDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.endDate = Convert.ToDateTime(tolllist.GetProperty("CalcEndDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.lateFee = Convert.ToDecimal(tolllist.GetProperty("LateFee")).ToString();
                            pfeeslist.houseId = Convert.ToInt32(tolllist.GetProperty("HouseID"));

                            roomid = Convert.ToInt32(tolllist.GetProperty("HouseID"));

                            EntityObject house = tolllist.GetRelatedObject("HouseID");
                            pfeeslist.houseName = house.GetProperty("Number").ToString();

                            EntityObject build = house.GetRelatedObject("BuildID");
                            EntityObject community = build.GetRelatedObject("CommunityID");
                            pfeeslist.community = community.GetProperty("Name").ToString();

                            pfeeslist.tollItemId = tolllist.GetProperty("TollItemID").ToString();

                            EntityObject tobj = tolllist.GetRelatedObject("TollItemID");
                            pfeeslist.tollItem = tobj.GetProperty("Name").ToString();
                            pfeeslist.isEnd = 0;
                            // Other receipts' entity 610 rows for the same temporary toll, summed
                            // for the outstanding amount.
                            EntityObjectList jnl = EntityObjectFactory.GetInstance(this.Context, 610).Find("TempTollID={0} and CashJnlID!={1}", new object[] { tolllist.PrimaryKeyValue, eo.PrimaryKeyValue });

                            decimal hasamt = 0;
                            foreach (EntityObject detail in jnl)
                            {
                                hasamt += Convert.ToDecimal(detail.GetProperty("Amount"));
                            }

                            pfeeslist.arrear = (Convert.ToDecimal(tolllist.GetProperty("Amount")) + Convert.ToDecimal(tolllist.GetProperty("LateFee")) - Convert.ToDecimal(tolllist.GetProperty("Discount")) - Convert.ToDecimal(obj.GetProperty("Amount")) - hasamt).ToString();
                            HLifebill.propertyFeesItemList.Add(pfeeslist);

                        }
                    }
                    #endregion

                    #region 预收款单
                    if (eo.EntityMap.EntityID == 746)//预收款单
                    {

                        // For a prepayment bill the room comes from the bill's own HouseID, not
                        // from its lines.
                        roomid = Convert.ToInt32(eo.GetProperty("HouseID"));

                        // Lines of entity 922 linked by PreJnlID. Their billNo is "PreJnl"
                        // followed by the line's ID with no underscore, for example "PreJnl15".
                        EntityObjectList jnlPreTollDetails = EntityObjectFactory.GetInstance(this.Context, 922).Find("PreJnlID={0}", new object[] { eo.PrimaryKeyValue });

                        foreach (EntityObject obj in jnlPreTollDetails)
                        {
                            PropertyFeesItemList pfeeslist = new PropertyFeesItemList();
                            BillNos = BillNos + "PreJnl" + obj.GetProperty("ID").ToString() + ",";

                            pfeeslist.billNo = "PreJnl" + obj.GetProperty("ID").ToString();
                            pfeeslist.billType = "3";//1物业费，2车位费，3预收款
                            pfeeslist.amount = obj.GetProperty("Amount").ToString();
                            pfeeslist.baseAmount = obj.GetProperty("Amount").ToString();
                            // The receive, begin and end dates come from the bill header, so every
                            // line of one prepayment carries the same dates.
                            pfeeslist.tollDate = Convert.ToDateTime(eo.GetProperty("ReceDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.startDate = Convert.ToDateTime(eo.GetProperty("BeginDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            pfeeslist.endDate = Convert.ToDateTime(eo.GetProperty("EndDate")).ToString("yyyy-MM-dd HH:mm:ss");
                            // Prepayment lines carry no late fee and no outstanding amount, so
                            // both are sent as "0".
                            pfeeslist.lateFee = "0";
                            pfeeslist.houseId = Convert.ToInt32(eo.GetProperty("HouseID"));

                            EntityObject house = eo.GetRelatedObject("HouseID");
                            // Unlike the toll branches, a missing house is allowed here, and the
                            // house and community names are sent as empty strings.
                            if (house != null)
                            {
                                pfeeslist.houseName = house.GetProperty("Number").ToString();

                                EntityObject build = house.GetRelatedObject("BuildID");
                                EntityObject community = build.GetRelatedObject("CommunityID");
                                pfeeslist.community = community.GetProperty("Name").ToString();
                            }
                            else
                            {
                                pfeeslist.houseName = "";
                                pfeeslist.community = "";
                            }


                            pfeeslist.tollItemId = obj.GetProperty("TollItemID").ToString();

                            EntityObject tobj = obj.GetRelatedObject("TollItemID");
                            pfeeslist.tollItem = tobj.GetProperty("Name").ToString();
                            pfeeslist.isEnd = 0;

                            pfeeslist.arrear = "0";
                            HLifebill.propertyFeesItemList.Add(pfeeslist);
                        }
                    }

                    #endregion





                    // Removes only the trailing comma, so "G_A1,M_B2," becomes "G_A1,M_B2". A bill
                    // with no lines sends an empty string.
                    pfees.billNos = BillNos.TrimEnd(',');
                    pfees.roomId = roomid;

                    //推送合生活收款信息
                    EntityObject payType = null;
                    // Entity 468 reads its settlement type from ReceiveSettleTypeID, and every
                    // other type reads it from SettleTypeID. A null settlement type throws on the
                    // name checks below.
                    if (eo.EntityMap.EntityID == 468)//预收款单
                    {
                        payType = eo.GetRelatedObject("ReceiveSettleTypeID");//结算方式
                    }
                    else
                    {
                        payType = eo.GetRelatedObject("SettleTypeID");//结算方式
                    }



                    // Order matters because these are substring matches. Names with the "pos"
                    // prefix are checked before the plain "支付宝" and "微信" branches.
                    if (payType.GetProperty("Name").ToString().Contains("pos微信"))
                    {
                        pfees.paymentId = 13;//pos微信
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("pos支付宝"))
                    {
                        pfees.paymentId = 14;//pos支付宝
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("支付宝"))
                    {
                        // A plain "支付宝" name reaches this branch only after both "pos" names have
                        // been ruled out.
                        pfees.paymentId = 12;//支付宝
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("微信"))
                    {
                        pfees.paymentId = 10;//微信
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("优惠券"))
                    {
                        pfees.paymentId = 11;//优惠券
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("pos银行卡"))
                    {
                        pfees.paymentId = 15;//pos银行卡 
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("pos现金"))
                    {
                        pfees.paymentId = 16;//pos现金
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("建行分期"))
                    {
                        pfees.paymentId = 17;//建行分期
                    }
                    else if (payType.GetProperty("Name").ToString().Contains("现金"))
                    {
                        pfees.paymentId = 18;//现金 
                    }
                    else
                    {
                        // Any settlement name that matches none of the checks is also sent as
                        // payment id 18.
                        pfees.paymentId = 18;
                    }

                    HLifebill.propertyFees = pfees;
                    var jsonParm = "";

                    // The endpoint takes a batch, so the single bill is wrapped in a one-element
                    // list and serializes as a JSON array.
                    List<HLifeReceiveBill> refundpool = new List<HLifeReceiveBill>();
                    refundpool.Add(HLifebill);
                    string json = JsonConvert.SerializeObject(refundpool);

                    jsonParm = json;

                    log.Write(string.Format("发送数据：{0}", jsonParm));


                    // The settings are read on every push. If any of the four elements is absent,
                    // its use below throws and the push ends in the failure message.
                    XElement root = XDocument.Load(File).Root;
                    XElement client_id = root.Element("clientID");
                    XElement client_secret = root.Element("secret");
                    XElement webUrl = root.Element("webUrl");
                    XElement webLoginUrl = root.Element("webLoginUrl");




                    // The token comes from a client-credentials GET. If that call fails, its code
                    // "0" reply has no access_token, so the Hashtable lookup yields null and the
                    // POST is still sent with an empty token.
                    Hashtable result = JsonConvert.DeserializeObject<Hashtable>(RestfulLogout(webLoginUrl.Value + "/oauth/token?grant_type=client_credentials&client_id=" + client_id.Value + "&client_secret=" + client_secret.Value));

                    // The response is logged, and a code-"0" reply is returned to the caller as a
                    // failure.
                    string result1 = RestfulLogin(webUrl.Value + "/invoke/jallevexPropertyFees/batch?access_token=" + result["access_token"], jsonParm);


                    log.Write(string.Format("接口返回：{0}", result1));
                    Hashtable replyJO = JsonConvert.DeserializeObject<Hashtable>(result1);
                    // An empty reply deserializes to null and counts as a failure; any reply whose
                    // code is not "0", including one with no code, falls through to the empty
                    // success result.
                    if (replyJO == null || Convert.ToString(replyJO["code"]) == "0")
                    {
                        return string.Format("[{0}]发票数据推送失败：{1} ", eo, result1);
                    }



                }
                catch (Exception ex)
                {
                    // Unlike the outer catch in CallExternalCmd, this logs and returns the full
                    // exception text, stack trace included.
                    log.Write(string.Format("[{0}]发票数据推送失败：{1} ", eo, ex.ToString()));
                    return string.Format("[{0}]发票数据推送失败：{1} ", eo, ex.ToString());
                }
            }
            // Reached when the settings file is missing or the platform accepted the push.
            return "";
        }

        /// <summary>
        /// POSTs the JSON text and returns the response body as a string; any failure comes back as
        /// a JSON string with code "0" and the exception text as message.
        /// </summary>
        private static string RestfulLogin(string url, string jsonParam)
        {
            try
            {

                var webrequest = WebRequest.Create(url) as HttpWebRequest;


                webrequest.Method = "post";
                webrequest.ContentType = "application/json";


                string postData = jsonParam;
                // ContentLength must be the UTF-8 byte count rather than the character count,
                // because each Chinese character takes three bytes.
                var byteArray = Encoding.UTF8.GetBytes(postData.ToString());

                webrequest.ContentLength = byteArray.Length;
                using (var stream = webrequest.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                }
                //接收响应
                var result = string.Empty;
                // HttpWebRequest throws WebException on non-success HTTP statuses, so those
                // replies also end up as code "0" text from the catch below.
                using (var response = webrequest.GetResponse() as HttpWebResponse)
                {
                    result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }

                return result;
            }
            catch (Exception ex)
            {
                return "{\"code\": \"0\",\"message\": \"" + ex.ToString() + "\"}";
            }
        }

        /// <summary>
        /// Sends a GET with no body and returns the response text, with the same code "0" JSON on
        /// any exception; TransInvoice uses it only to get the access token.
        /// </summary>
        private static string RestfulLogout(string url)
        {
            try
            {

                var webrequest = WebRequest.Create(url) as HttpWebRequest;


                webrequest.Method = "get";
                webrequest.ContentType = "application/json";

                //接收响应
                var result = string.Empty;
                using (var response = webrequest.GetResponse() as HttpWebResponse)
                {
                    result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }

                return result;
            }
            catch (Exception ex)
            {
                return "{\"code\": \"0\",\"message\": \"" + ex.ToString() + "\"}";
            }
        }


        /// <summary>
        /// Returns system profile 560 as an int, or 0 when the profile has no value; a non-numeric
        /// value throws from Convert.ToInt32.
        /// </summary>
        public int InvoiceBillType(ObjectContext objContext, int OrgID = 0)
        {
            object profilevalue = SystemProfile.GetSystemProfileValueByID(objContext, 560);
            if (profilevalue != null)
            {
                return Convert.ToInt32(profilevalue);
            }
            return 0;
        }
    }


    /// <summary>
    /// Top-level payload object. Newtonsoft uses the property names as they stand, so these
    /// lower-case names are the JSON keys the platform receives.
    /// </summary>
    public class HLifeReceiveBill
    {

        public List<PropertyFeesItemList> propertyFeesItemList
        {
            get;
            set;
        }
        public PropertyFees propertyFees
        {
            get;
            set;
        }

    }

    /// <summary>
    /// One fee line of the payload. Money values are sent as strings, and houseId is a nullable int
    /// that serializes as null when unset.
    /// </summary>
    public class PropertyFeesItemList
    {

        public string billNo
        {
            get;
            set;
        }

        public string houseName
        {
            get;
            set;
        }

        public int? houseId
        {
            get;
            set;
        }
        public string community
        {
            get;
            set;
        }

        public string tollItem
        {
            get;
            set;
        }
        public string tollItemId
        {
            get;
            set;
        }
        public string tollDate
        {
            get;
            set;
        }

        public string startDate
        {
            get;
            set;
        }
        public string endDate
        {
            get;
            set;
        }

        public string amount
        {
            get;
            set;
        }
        public string baseAmount
        {
            get;
            set;
        }
        public string lateFee
        {
            get;
            set;
        }
        public string arrear
        {
            get;
            set;
        }
        public int isEnd
        {
            get;
            set;
        }

        public string billType
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Payment header of the payload. paymentId holds the numeric code chosen from the settlement
    /// type name, and billNos holds the comma-joined line bill numbers.
    /// </summary>
    public class PropertyFees
    {

        public string payerMobile
        {
            get;
            set;
        }
        public string ownerMobile
        {
            get;
            set;
        }

        public string jallevexCustomerId
        {
            get;
            set;
        }
        public string payTime
        {
            get;
            set;
        }
        public string payAmount
        {
            get;
            set;
        }

        public string jallevexStatus
        {
            get;
            set;
        }
        public int jallevexCommunityId
        {
            get;
            set;
        }
        public string jallevexPaySn
        {
            get;
            set;
        }
        public string billNos
        {
            get;
            set;
        }
        public int roomId
        {
            get;
            set;
        }
        public int paymentId
        {
            get;
            set;
        }

    }
}
