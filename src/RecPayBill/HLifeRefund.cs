/*
 * Pushes the refund lines of a prepayment refund bill to the same external platform and returns an
 * empty string on success, or when nothing is sent, and a failure message otherwise.
 * CallExternalCmd acts only for command type 2, when HLifeAccount.xml exists and the entity is
 * type 544. It builds one Hashtable per child record of type 552, gets a token through
 * RestfulLogout and posts the array through RestfulLogin to the refundBatch endpoint. Both helpers
 * return code "0" JSON on any exception.
 */
using Jallevex.Core;
using Jallevex.Framework;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    public class HLifeRefund : RuntimeBusiLogic, IExternalCmd
    {
        public string CallExternalCmd(EntityObject eo, EntityObject eor, int CmdType, string WebUrl)
        {
            string result = "";
            log.Write(string.Format("推送退款单到合生活上......{0}", eo));
            if (eo == null)
            {
                return result;
            }
            try
            {
                if (CmdType == 2)
                {

                    string File = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "HLifeAccount.xml";
                    if (System.IO.File.Exists(File))
                    {
                        // Entities other than 544 are skipped silently, and the empty result is
                        // returned.
                        if (eo.EntityMap.EntityID == 544)//预收款退款单
                        {

                            // With no child records the list stays empty and an empty JSON array
                            // "[]" is still posted.
                            EntityObjectList LQLList = eo.GetChildEntityObjects(552);//取列表

                            //退款记录list
                            List<Hashtable> refundlists = new List<Hashtable>();
                            foreach (EntityObject LQLInfo in LQLList)
                            {
                                //组织 退款信息
                                Hashtable refundlist = new Hashtable();
                                // The pay serial is the related PreJnlID bill's BillNO, sent as
                                // stored.
                                refundlist.Add("jallevexPaySn", LQLInfo.GetRelatedObject("PreJnlID").GetProperty("BillNO"));
                                refundlist.Add("payBackAmount", Convert.ToDouble(LQLInfo.GetProperty("Amount")));
                                // The refund time is the local clock at push time, not a date
                                // stored on the bill.
                                refundlist.Add("payBackTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                refundlists.Add(refundlist);
                            }


                            string json = JsonConvert.SerializeObject(refundlists);

                            var jsonParm = json;

                            log.Write(string.Format("发送数据：{0}", jsonParm));


                            XElement root = XDocument.Load(File).Root;
                            XElement client_id = root.Element("clientID");
                            XElement client_secret = root.Element("secret");
                            XElement webUrl = root.Element("webUrl");
                            XElement webLoginUrl = root.Element("webLoginUrl");




                            // Same client-credentials token request as the receipt push; if it
                            // fails, the access_token lookup yields null and the POST still goes
                            // out with an empty token.
                            Hashtable resultJO = JsonConvert.DeserializeObject<Hashtable>(RestfulLogout(webLoginUrl.Value + "/oauth/token?grant_type=client_credentials&client_id=" + client_id.Value + "&client_secret=" + client_secret.Value));

                            string result1 = RestfulLogin(webUrl.Value + "/invoke/jallevexPropertyFees/refundBatch?access_token=" + resultJO["access_token"], jsonParm);


                            // The platform's reply is logged, and a code-"0" reply is returned
                            // as a failure.
                            log.Write(string.Format("接口返回：{0}", result1));
                            Hashtable replyJO = JsonConvert.DeserializeObject<Hashtable>(result1);
                            if (replyJO == null || Convert.ToString(replyJO["code"]) == "0")
                            {
                                result = string.Format("推送退款单到合生活上失败:{0}", result1);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                result = string.Format("推送退款单到合生活上失败:{0}", ex.Message);
                log.Write(string.Format("[{0}]推送退款单到合生活上失败:{1}", eo, ex.Message));
            }

            return result;
        }

        /// <summary>
        /// POSTs the UTF-8 JSON with ContentLength set to its byte count and returns the response
        /// body; any failure, including a non-success HTTP status, comes back as code "0" JSON.
        /// </summary>
        private static string RestfulLogin(string url, string jsonParam)
        {
            try
            {

                var webrequest = WebRequest.Create(url) as HttpWebRequest;


                webrequest.Method = "post";
                webrequest.ContentType = "application/json";


                string postData = jsonParam;
                var byteArray = Encoding.UTF8.GetBytes(postData.ToString());

                webrequest.ContentLength = byteArray.Length;
                using (var stream = webrequest.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                }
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
        /// GETs the URL and returns the response text; it is used here only for the token request,
        /// and failures come back as code "0" JSON.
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

    }
}
