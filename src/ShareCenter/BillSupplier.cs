/*
 * Bridges supplier and bank-account data to external finance services. querySupplier grades a
 * lookup by name and organization code with a numeric Status. queryAddSupplier turns that Status
 * into an existing code, a rejection message or a call to addSupplier, which builds its request
 * through getEasSupplier. The posting methods serialize a flat Hashtable to XML or JSON, post it
 * to the configured URL and return a DictionaryEntry whose Key is 1 or 0 and whose Value is a
 * message. That configuration is loaded lazily from an XML file beside the site root and cached in
 * a static field shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Web;
using Jallevex.Core;
using System.Xml;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Data;
using Newtonsoft.Json.Linq;


namespace Jallevex.ExtendPort.Data.ShareCenter
{
    class BillSupplier : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        static string SupplierLog = "SupplierLog";

        /// <summary>
        /// 供应商查询，返回的HashTable包含状态、供应商编码、编码、信息
        /// </summary>
        /// <param name="supplierName"></param>
        /// <returns></returns>
        public Hashtable querySupplier(string supplierName, string MechanismCode)
        {
            // Status and Msg are set on every path, and Code only when Status is 1. Status 0 means
            // no match or a reply that is not ok, 1 an exact match, 2 a match on the name or the
            // code alone, and 3 empty data or an exception.
            Hashtable retValue = new Hashtable();

            try
            {
                BaseFunc.WriteLog(SupplierLog, "供应商验证：" + supplierName + ":" + MechanismCode);
                // A null result makes the status access throw, which the catch turns into Status
                // 3.
                easQuerySuppierResult result = easCommonFun.GetSupplier(supplierName, MechanismCode);
                retValue["Status"] = 0;
                // ToLower makes the check case-insensitive, so OK or Ok also count as success.
                if (result.status.ToLower() == "ok")
                {
                    List<easSupplier> suppliers = result.data;
                    if (suppliers != null && suppliers.Count > 0)
                    {
                        StringBuilder sbr = new StringBuilder();
                        foreach (easSupplier item in suppliers)
                        {
                            // Both name and code must match, ignoring case. The first such item
                            // returns at once, even if earlier items had set Status 2.
                            if (String.Equals(item.SupplierName, supplierName, StringComparison.OrdinalIgnoreCase)
                                && String.Equals(item.MechanismCode, MechanismCode, StringComparison.OrdinalIgnoreCase))
                            {
                                retValue["Status"] = 1;
                                retValue["Code"] = item.SupplierCode;
                                retValue["Msg"] = string.Format("供应商编码:{0}", item.SupplierCode);
                                return retValue;
                            }
                            else
                            {
                                // A partial match sets Status 2 but the loop goes on, so a later
                                // exact match still returns 1 and a later partial match overwrites
                                // Msg. An item that matches neither field leaves Status as it was.
                                if (String.Equals(item.SupplierName, supplierName, StringComparison.OrdinalIgnoreCase))
                                {
                                    retValue["Status"] = 2;
                                    retValue["Msg"] = string.Format("找到匹配的供应商名称，但组织机构代码[{0}]不同,请联系共享中心核实数据.", item.MechanismCode);
                                    BaseFunc.WriteLog(SupplierLog, string.Format("供应商验证：{0}-{1},返回:{2}", supplierName, MechanismCode, Newtonsoft.Json.JsonConvert.SerializeObject(result)));
                                }
                                else if (String.Equals(item.MechanismCode, MechanismCode, StringComparison.OrdinalIgnoreCase))
                                {
                                    retValue["Status"] = 2;
                                    retValue["Msg"] = string.Format("未找到匹配组织机构代码的供应商信息(返回供应商[{0}]),请联系共享中心核实数据.", item.SupplierName);
                                    BaseFunc.WriteLog(SupplierLog, string.Format("供应商验证：{0}-{1},返回:{2}", supplierName, MechanismCode, Newtonsoft.Json.JsonConvert.SerializeObject(result)));
                                }
                            }
                            sbr.AppendLine(string.Format("供应商编码[{0}],名称[{1}],机构代码[{2}]", item.SupplierCode, item.SupplierName, item.MechanismCode));
                        }
                        // Status is still 0 only when no item matched either field. The message
                        // then says a new supplier will be added, which queryAddSupplier does.
                        if (Convert.ToInt32(retValue["Status"]) == 0)
                        {
                            retValue["Msg"] = string.Format("未找到匹配的供应商信息,将新增供应商.");
                        }

                    }
                    else
                    {
                        // An ok reply with null or empty data is Status 3, which queryAddSupplier
                        // reports as a rejection instead of adding.
                        retValue["Status"] = 3;
                        retValue["Msg"] = string.Format("解析返回供应商信息失败:{0}", result.status);
                    }
                }
                else
                {
                    // A reply that is not ok keeps Status 0, so queryAddSupplier goes on to add
                    // the supplier just as if none were found.
                    retValue["Status"] = 0;
                    retValue["Msg"] = string.Format("获取供应商信息失败:{0}", result.status);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null result, becomes Status 3 carrying the
                // exception message.
                BaseFunc.WriteLog(SupplierLog, "供应商验证失败：" + ex.Message);
                retValue["Status"] = 3;
                retValue["Msg"] = string.Format("查询失败:{0}", ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// 新增供应商，返回成功，以及生成的供应商编码(3级)
        /// </summary>
        /// <param name="htSupplier"></param>
        /// <param name="strCode"></param>
        /// <returns></returns>
        public string addSupplier(Hashtable htSupplier, ref string strCode)
        {
            // Only the keys mapped in getEasSupplier reach the service; the other fields are fixed
            // or empty.
            easSupplier supplier = getEasSupplier(htSupplier);
            BaseFunc.WriteLog(SupplierLog, "新增供应商：" + supplier.SupplierName);
            easResult result = easCommonFun.SetSupplier(supplier);
            BaseFunc.WriteLog(SupplierLog, "新增供应商结果：" + result.ToString());
            // On ok, result.data holds the new supplier code written to strCode, and the empty
            // return means success. Otherwise strCode keeps its value and the status text is
            // returned as the error.
            if (String.Equals(result.status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                strCode = result.data;
                return "";
            }
            else
            {
                return result.status;
            }
        }

        /// <summary>
        /// 供应商检查，有的话返回允许，没有的话先新增，再返回
        /// </summary>
        /// <param name="htSupplier"></param>
        /// <returns></returns>
        public string queryAddSupplier(Hashtable htSupplier)
        {
            // Key carries the error text, so an empty string means the supplier exists or was just
            // added. The code in Value is dropped.
            return queryAddSupplier(htSupplier, false).Key.ToString();
        }

        /// <summary>
        /// 供应商检查，有的话返回允许，没有的话先新增，再返回
        /// </summary>
        /// <param name="htSupplier"></param>
        /// <param name="isGetNumber"></param>
        /// <returns></returns>
        public DictionaryEntry queryAddSupplier(Hashtable htSupplier, bool isGetNumber)
        {
            DictionaryEntry de = new DictionaryEntry();
            string retValue = "";
            // A missing key reads as empty and then fails the required-field check below.
            string supplierName = htSupplier.ContainsKey("SupplierName") ? htSupplier["SupplierName"].ToString() : "";
            string MechanismCode = htSupplier.ContainsKey("MechanismCode") ? htSupplier["MechanismCode"].ToString() : "";

            // Both fields are required because querySupplier matches on the pair. Failing here
            // returns the message with an empty code and calls no service.
            if (String.IsNullOrEmpty(supplierName) || String.IsNullOrEmpty(MechanismCode))
            {
                retValue = "供应商名称和机构代码不允许为空";
                de.Key = retValue;
                de.Value = "";
                return de ;
            }

            string supplierCode = "";

            Hashtable htSuppResult = querySupplier(supplierName, MechanismCode);

            // Status 0 (no match, or a reply that is not ok) creates the supplier. addSupplier
            // fills supplierCode and returns an empty string on success.
            if (Convert.ToInt32(htSuppResult["Status"]) == 0)
            {
                //新增后返回的代码
                retValue = addSupplier(htSupplier, ref supplierCode);
            }
            else if (Convert.ToInt32(htSuppResult["Status"]) > 1)
            {
                // Status 2 or 3 returns querySupplier's message with an empty code, so a partial
                // match is reported and nothing is added.
                retValue = htSuppResult["Msg"].ToString();
            }
            else
            {
                // Status 1 leaves Key empty and puts the existing code in Value. For example, an
                // exact match with code S01 gives Key "" and Value S01.
                if (htSuppResult.ContainsKey("Code"))
                {
                    supplierCode = htSuppResult["Code"].ToString();
                }
            }
            de.Key = retValue;
            de.Value = supplierCode;
            return de;


        }

        /// <summary>
        /// 根据Hashtable 返回 easSupplier
        /// </summary>
        /// <param name="htSupplier"></param>
        /// <returns></returns>
        private easSupplier getEasSupplier(Hashtable htSupplier)
        {
            // Only SupplierCode, SupplierName, MechanismCode, RegisterNumber and Address come from
            // the table, each empty when absent. Class and OrgCode are fixed, and every other
            // field is sent empty.
            easSupplier supplier = new easSupplier() {
                SupplierCode = htSupplier.ContainsKey("SupplierCode") ? htSupplier["SupplierCode"].ToString() : "",
                SupplierName = htSupplier.ContainsKey("SupplierName") ? htSupplier["SupplierName"].ToString() : "",
                MechanismCode = htSupplier.ContainsKey("MechanismCode") ? htSupplier["MechanismCode"].ToString() : "",
                CHName = "",
                ENName ="",
                ZJM ="",
                RegisterNumber = htSupplier.ContainsKey("RegisterNumber") ? htSupplier["RegisterNumber"].ToString() : "",
                BusinessLicense = "",
                License = "",
                GSPAuthenication = "",
                TaxNumber ="",
                LegalRepresentative ="",
                BarCode ="",
                Address = htSupplier.ContainsKey("Address") ? htSupplier["Address"].ToString() : "" ,
                Class = "03",
                IndustryCode = "",
                TaxCode ="",
                CountryCode ="",
                ProvinceCode = "",
                CityCode ="",
                AreaCode ="",
                InternOrgCode = "",
                OrgCode = "0009XTA"
            };

            return supplier;
        }

        /// <summary>
        /// Posts supplier XML to the configured URL and maps the reply's successful attribute to
        /// Key 1, with Value from the content element, or to Key 0, with Value from
        /// resultdescription. Any exception inside the try ends as Key 0 with the exception
        /// message; this covers a key missing from ht, a request error or a reply that cannot be
        /// parsed.
        /// </summary>
        public DictionaryEntry TranSupplierData(Hashtable ht)
        {
            DictionaryEntry de = new DictionaryEntry();
            // Reading RCBConfig may load the file. A missing file leaves it null and returns this
            // fixed message. A file without a DBConfig node throws from the getter, which sits
            // outside the try below.
            if (RCBConfig == null)
            {
                de.Key = 0;
                de.Value = "配置文件错误";
                return de;
            }
            try
            {
                string url = "";
                // The account goes into the query string here and, through GetSupplierXml, into
                // the XML root as well.
                if (RCBConfig.WebUrl != "")
                {
                    url = RCBConfig.WebUrl + "?account=" + RCBConfig.account + "&groupcode=Poly";
                }

                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                // The timeout is in milliseconds, so 300000 allows five minutes.
                req.Timeout = 300000;
                req.Method = "Post";
                req.ContentType = "text/xml;charset=utf-8";

                string strXML = GetSupplierXml(ht, RCBConfig.account);

                byte[] bData = Encoding.UTF8.GetBytes(strXML);

                // ContentLength must be the UTF-8 byte count, not the string length. A name of two
                // Chinese characters, for example, adds six bytes.
                req.ContentLength = bData.Length;
                Stream stream = req.GetRequestStream();
                stream.Write(bData, 0, bData.Length);
                // The request stream is closed before GetResponse so that the body is complete
                // when the response is read.
                stream.Close();

                stream = req.GetResponse().GetResponseStream();
                using (StreamReader srResponse = new StreamReader(stream))
                {
                    string result = srResponse.ReadToEnd();
                    // Type 1 reads the root's successful attribute, and ToUpper lets y pass as
                    // well as Y.
                    if (GetXmlValue(result, "", 1).ToUpper() == "Y")
                    {
                        // If several content elements exist, the last one wins; if there is none,
                        // Value is an empty string.
                        string msg = GetXmlValue(result, "content", 2);
                        de.Key = 1;
                        de.Value = msg;

                    }
                    else
                    {
                        string msg = GetXmlValue(result, "resultdescription", 2);
                        de.Key = 0;
                        de.Value = msg;
                    }
                    // Request and reply are logged only when a reply was read. A failure logs just
                    // the exception message.
                    Jallevex.Common.Log.LogHelper.Write("ncclog", "调用NCC请求报文：" + strXML + "。返回结果:" + result);
                }
                stream.Close();
            }
            catch (System.Exception ex)
            {
                de.Key = 0;
                de.Value = ex.Message;
                Jallevex.Common.Log.LogHelper.Write("ncclog", "调用NCC失败:" + ex.Message);
            }
            return de;
        }

        /// <summary>
        /// Same flow as TranSupplierData but with bank-account XML, and both outcomes take Value
        /// from resultdescription.
        /// </summary>
        public DictionaryEntry TranBankAccbasData(Hashtable ht)
        {
            DictionaryEntry de = new DictionaryEntry();
            if (RCBConfig == null)
            {
                de.Key = 0;
                de.Value = "配置文件错误";
                return de;
            }
            try
            {
                string url = "";
                if (RCBConfig.WebUrl != "")
                {
                    url = RCBConfig.WebUrl + "?account=" + RCBConfig.account + "&groupcode=Poly";
                }

                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                req.Timeout = 300000;
                req.Method = "Post";
                req.ContentType = "text/xml;charset=utf-8";

                string strXML = GetBankAccbasXml(ht, RCBConfig.account);

                byte[] bData = Encoding.UTF8.GetBytes(strXML);

                req.ContentLength = bData.Length;
                Stream stream = req.GetRequestStream();
                stream.Write(bData, 0, bData.Length);
                stream.Close();

                stream = req.GetResponse().GetResponseStream();
                using (StreamReader srResponse = new StreamReader(stream))
                {
                    string result = srResponse.ReadToEnd();
                    if (GetXmlValue(result, "", 1).ToUpper() == "Y")
                    {
                        string msg = GetXmlValue(result, "resultdescription", 2);
                        de.Key = 1;
                        de.Value = msg;

                    }
                    else
                    {
                        string msg = GetXmlValue(result, "resultdescription", 2);
                        de.Key = 0;
                        de.Value = msg;
                    }
                    Jallevex.Common.Log.LogHelper.Write("ncclog", "调用NCC请求报文：" + strXML + "。返回结果:" + result);
                }
                stream.Close();
            }
            catch (System.Exception ex)
            {
                de.Key = 0;
                de.Value = ex.Message;
                Jallevex.Common.Log.LogHelper.Write("ncclog", "调用NCC失败:" + ex.Message);
            }
            return de;
        }

        /// <summary>
        /// 新增供应商同步（新版）
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
         public DictionaryEntry NewTranSupplierDate(Hashtable ht)
        {
            // JSON variant: it posts through Config.Post instead of HttpWebRequest and reads
            // errcode and message from a JSON reply.
            DictionaryEntry de = new DictionaryEntry();
            if (RCBConfig == null)
            {
                de.Key = 0;
                de.Value = "配置文件错误";
                return de;
            }
            try
            {
                string url = "";
                if (RCBConfig.WebUrl != "")
                {
                    // TrimEnd avoids a double slash: a WebUrl ending in base/ becomes
                    // base/ProviderSynchronizationToErp.
                    url = RCBConfig.WebUrl.TrimEnd('/') + "/ProviderSynchronizationToErp";
                }
                string strjson = GetSupplierJson(ht);
                Config.WriteLog(string.Format("新增供应商同步发送报文：{0}", strjson));
                string result = Config.Post(url, strjson);
                // JObject.Parse throws when the reply is not a JSON object (a top-level array
                // included), and the catch turns that into Key 0.
                JObject o = JObject.Parse(result);

                // Only the exact lowercase errcode success counts. A missing errcode or message
                // property makes ToString throw, which ends as Key 0.
                if ((o["errcode"]).ToString() == "success")
                {
                    de.Key = 1;
                }
                else
                {
                    de.Key = 0;
                }
                de.Value = (o["message"]).ToString();
                // The reply is logged only after both fields were read, so a failed parse logs
                // only the exception message.
                Config.WriteLog(string.Format("新增供应商同步返回报文：{0}", result));
            }
            catch (System.Exception ex)
            {
                de.Key = 0;
                de.Value = ex.Message;
                Config.WriteLog("调用NewTranSupplierDate(Hashtable ht)失败:" + ex.Message);
            }
            return de;
        }
        /// <summary>
        /// 供应商实体转json
        /// </summary>
        /// <param name="ht">供应商信息</param>
        /// <returns>json</returns>
        public string GetSupplierJson(Hashtable ht)
        {
            // The Hashtable indexer returns null for absent keys. The ?. operator therefore turns
            // each missing field into a null property instead of an exception, unlike in the XML
            // builders.
            RootNcc rootNcc = new RootNcc();
            rootNcc.code = ht["Number"]?.ToString();//供应商编码
            rootNcc.name = ht["providerName"]?.ToString();//供应商名称
            rootNcc.taxpayerid = ht["taxpayerIdentificationNumber"]?.ToString();//纳税人识别号
            //供应商基本分类
            rootNcc.pk_supplierclass = ht["basicCategory"]?.ToString();
            rootNcc.shortname = ht["providerShortName"]?.ToString();//供应商简称
            rootNcc.supprop = ht["providerTypeNameList"]?.ToString();//供应商类型
            rootNcc.pk_suptaxes = ht["taxpayerQualification"]?.ToString();//纳税人资质
            rootNcc.legalbody = ht["Corporation"]?.ToString();//法人
            rootNcc.registerfund = ht["registerFund"]?.ToString();//注册资金
            rootNcc.pk_currtype = ht["Bz"]?.ToString();//币种
            rootNcc.corpaddress = ht["registerAddress"]?.ToString();//注册地址
            rootNcc.country = ht["workAddress"]?.ToString();//办公地址
            rootNcc.province = ht["Province"]?.ToString();//办公省份
            rootNcc.city = ht["City"]?.ToString();//办公城市
            rootNcc.tel1 = ht["Phone"]?.ToString();//办公电话
            rootNcc.fax1 = ht["Fax"]?.ToString();//传真
            rootNcc.zipcode = ht["postalCode"]?.ToString();//邮编
            rootNcc.buslicensenum = ht["licenceCode"]?.ToString();//营业执照
            rootNcc.nationaltaxcode = ht["nationalTaxCode"]?.ToString();//国税号码
            rootNcc.organizationcode = ht["organizationCode"]?.ToString();//组织机构代码
            rootNcc.enablestate = 2;//是否启用 0-未启用 1-待启用 2-已启用 默认2

            // Exactly one bank item is built from the flat bank keys, so one call carries at most
            // one account.
            List<PProviderNccBankItem> pProvider2Bank = new List<PProviderNccBankItem>();
            PProviderNccBankItem pPBItem = new PProviderNccBankItem();
            pPBItem.accname = ht["bankName"]?.ToString();//账户名
            pPBItem.pk_bankdoc = ht["bankAddress"]?.ToString();//开户银行
            pPBItem.accunm = ht["bankAccount"]?.ToString();//银行账户(账号)
            pPBItem.combinenum = ht["lhNumber"]?.ToString();//联行号
            pPBItem.pk_currtype = ht["Currency"]?.ToString();//账户币种
            pPBItem.accountproperty = ht["accountType"]?.ToString();//账户类型 1-境内账户 2-境外账户
            pPBItem.accstate = 0;//账户状态 0-正常 1-停开 2-注销
            pPBItem.enablestate = 2;//默认启用
            pProvider2Bank.Add(pPBItem);
            rootNcc.pProvider2Bank = pProvider2Bank;

            // The brackets wrap the object into a one-element JSON array, shaped like
            // [{"code":...}].
            return "["+JsonConvert.SerializeObject(rootNcc)+"]";
        }
        /// <summary>
        /// 后4位省略 供应商数据转化 -2019年4月更新 作废
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public string GetSupplierXml(Hashtable ht, string account)
        {
            // Every key read below must be present with a non-null value, because ToString is
            // called directly. A missing key throws NullReferenceException, which TranSupplierData
            // reports as Key 0.
            StringBuilder sXML = new StringBuilder();

            sXML.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

            // The replace attribute comes from ht here, while the bank builder fixes it to Y. The
            // sender value is fixed in both builders.
            sXML.Append("<ufinterface account = \"" + XmlEscape(account) + "\" billtype = \"supplier\" filename = \"\" groupcode = \"\" isexchange = \"Y\" replace =  \"" + XmlEscape(ht["replace"].ToString()) + "\" roottag = \"\" sender = \"004\">");

            sXML.Append("<bill id = \"" + XmlEscape(ht["id"].ToString()) + "\">");
            sXML.Append("<billhead>");
            //集团
            sXML.Append("<pk_group>" + XmlEscape(ht["pk_group"].ToString()) + "</pk_group>");
            sXML.Append("<pk_org>" + XmlEscape(ht["pk_org"].ToString()) + "</pk_org>");
            //供应商编码
            sXML.Append("<code>" + XmlEscape(ht["code"].ToString()) + "</code>");
            //供应商名称
            sXML.Append("<name>" + XmlEscape(ht["name"].ToString()) + "</name>");
            //纳税人识别号
            sXML.Append("<taxpayerid>" + XmlEscape(ht["taxpayerid"].ToString()) + "</taxpayerid>");
            //供应商类型 主，次，JIT,其他
            sXML.Append("<supprop>" + XmlEscape(ht["supprop"].ToString()) + "</supprop>");
            //供应商分类 属呼
            sXML.Append("<pk_supplierclass>" + XmlEscape(ht["pk_supplierclass"].ToString()) + "</pk_supplierclass>");
            //是否客户
            sXML.Append("<iscustomer>" + XmlEscape(ht["iscustomer"].ToString()) + "</iscustomer>");
            sXML.Append("<isfreecust>" + XmlEscape(ht["isfreecust"].ToString()) + "</isfreecust>");

            //国籍 管理基础， 国籍档案
            sXML.Append("<pk_country>" + XmlEscape(ht["pk_country"].ToString()) + "</pk_country>");
            //时区
            sXML.Append("<pk_timezone>" + XmlEscape(ht["pk_timezone"].ToString()) + "</pk_timezone>");
            //格式类型
            sXML.Append("<pk_format>" + XmlEscape(ht["pk_format"].ToString()) + "</pk_format>");
            //冻结标志
            sXML.Append("<frozenflag>" + XmlEscape(ht["frozenflag"].ToString()) + "</frozenflag>");
            //启用状态，是否启用
            sXML.Append("<enablestate>" + XmlEscape(ht["enablestate"].ToString()) + "</enablestate>");
            sXML.Append("</billhead>");
            sXML.Append("</bill>");

            sXML.Append("</ufinterface>");
            return sXML.ToString();
        }
        /// <summary>
        /// 后4位省略 银行信息数据转化-2019年4月更新 作废
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public string GetBankAccbasXml(Hashtable ht, string account)
        {
            StringBuilder sXML = new StringBuilder();

            sXML.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

            // Unlike the supplier XML, replace is always Y here.
            sXML.Append("<ufinterface account = \"" + XmlEscape(account) + "\" billtype = \"bankaccbas\" filename = \"\" groupcode = \"\" isexchange = \"Y\" replace = \"Y\" roottag = \"\" sender = \"004\">");

            sXML.Append("<bill id=\"" + XmlEscape(ht["id"].ToString()) + "\">");//任意ID值，保持和子表一致
            sXML.Append("<billhead>");
            sXML.Append("<accclass>" + XmlEscape(ht["accclass"].ToString()) + "</accclass>");//账号分类
            sXML.Append("<pk_org>" + XmlEscape(ht["pk_org"].ToString()) + "</pk_org>");
            sXML.Append("<pk_group>" + XmlEscape(ht["pk_group"].ToString()) + "</pk_group>");
            sXML.Append("<accnum>" + XmlEscape(ht["accnum"].ToString()) + "</accnum>");//银行账号
            sXML.Append("<accname>" + XmlEscape(ht["accname"].ToString()) + "</accname>");//账户名称
            sXML.Append("<code>" + XmlEscape(ht["code"].ToString()) + "</code>");//账户编码
            sXML.Append("<name>" + XmlEscape(ht["name"].ToString()) + "</name>");//账户名称
            sXML.Append("<pk_bankdoc>" + XmlEscape(ht["pk_bankdoc"].ToString()) + "</pk_bankdoc>");//开户银行
            sXML.Append("<pk_banktype>" + XmlEscape(ht["pk_banktype"].ToString()) + "</pk_banktype>");//银行类别（1-开户行类别 2-收款行类别 3-付款行类别 4-总行类别）
            sXML.Append("<accopendate>" + XmlEscape(ht["accopendate"].ToString()) + "</accopendate>");//开户日期
            sXML.Append("<issigned>" + XmlEscape(ht["issigned"].ToString()) + "</issigned>");//签约标志
            sXML.Append("<financeorg>" + XmlEscape(ht["financeorg"].ToString()) + "</financeorg>");//金融机构组织
            sXML.Append("<controlorg>" + XmlEscape(ht["controlorg"].ToString()) + "</controlorg>");//业务控制主体（账号的数据权限控制组织）
            sXML.Append("<accattribute>" + XmlEscape(ht["accattribute"].ToString()) + "</accattribute>");//账户属性（0-单位银行账户 1-个人银行账户）
            sXML.Append("<customernumber>" + XmlEscape(ht["customernumber"].ToString()) + "</customernumber>");//商户
            sXML.Append("<accountproperty>" + XmlEscape(ht["accountproperty"].ToString()) + "</accountproperty>");//账户特征（1-境内账户 2-境外账户 3-电子账户 4-保理户）
            sXML.Append("<netqueryflag>" + XmlEscape(ht["netqueryflag"].ToString()) + "</netqueryflag>");//取网银流水
            sXML.Append("<enablestate>" + XmlEscape(ht["enablestate"].ToString()) + "</enablestate>");//启用状态 (0-未启用 1-待启用 2-正式启用)

            // The single sub-account item reuses the head's code and name keys, so head and
            // sub-account carry the same values.
            sXML.Append("<bankaccsub>");
            sXML.Append("<item>");
            sXML.Append("<pk_currtype>" + XmlEscape(ht["pk_currtype"].ToString()) + "</pk_currtype>");//币种
            sXML.Append("<code>" + XmlEscape(ht["code"].ToString()) + "</code>");//子账户编码
            sXML.Append("<name>" + XmlEscape(ht["name"].ToString()) + "</name>");//子账户名称
            sXML.Append("<acctype>" + XmlEscape(ht["acctype"].ToString()) + "</acctype>");//余额类型 (1-活期 2-定期 3-通知存款 4-透支户 5-保证金户 6-通支户）
            sXML.Append("<overdrafttype>" + XmlEscape(ht["overdrafttype"].ToString()) + "</overdrafttype>");//账户身份 （0-零余额户 1-业务户 2-管理户）
            sXML.Append("</item>");
            sXML.Append("</bankaccsub>");
            sXML.Append("</billhead>");
            sXML.Append("</bill>");
            sXML.Append("</ufinterface>");
            return sXML.ToString();
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, double quote and apostrophe with
        /// entities, so A&amp;B becomes A&amp;amp;B. A null value gives null.
        /// </summary>
        private static string XmlEscape(string value)
        {
            return System.Security.SecurityElement.Escape(value);
        }

        
        /// <summary>
        /// 解析XML，获取节点值，type=1取successful属性，其他取节点的值
        /// </summary>
        /// <param name="xmlStr"></param>
        /// <param name="nodeName"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string GetXmlValue(string xmlStr, string nodeName, int type)
        {
            //<?xml version="1.0" encoding="UTF-8"?><ufinterface roottag="convert" replace="Y" isexchange="Y" filename=""><successful>Y</successful><content>u8_9</content></ufinterface>
            //<?xml version="1.0" encoding="UTF-8"?><ufinterface roottag="convert" replace="Y" isexchange="Y" filename="" successful="Y"/>

            string strMsg = "";

            try
            {
                //创建XmlDocument对象
                XmlDocument xDoc = new XmlDocument();
                // With no resolver set, external DTDs or entities referenced by the reply are not
                // fetched.
                xDoc.XmlResolver = null;
                //加载XML文件
                xDoc.LoadXml(xmlStr);

                //XML文档对象
                XmlElement root = xDoc.DocumentElement;

                // For type 1, nodeName is ignored.
                if (type == 1)
                {
                    // If the root has no successful attribute, the indexer yields null and .Value
                    // throws. The catch then rethrows this as a plain Exception.
                    strMsg = root.Attributes["successful"].Value;
                }
                else
                {
                    // GetElementsByTagName searches all descendants. The loop keeps the last
                    // match's text, and no match leaves an empty string.
                    foreach (XmlNode node in root.GetElementsByTagName(nodeName))
                    {
                        strMsg = ((XmlElement)node).InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                // The rethrow keeps only the message and drops the original type and stack trace;
                // callers catch it as a general Exception.
                throw new Exception(ex.Message);
            }
            return strMsg;
        }

        #region 获取配置信息
        /// <summary>
        /// 数据库配置文档
        /// </summary>
        public static DBConfig vouconfig = null;
        /// <summary>
        /// 配置文件对象
        /// </summary>
        static Config _RCBConfig = null;

        /// <summary>
        /// 获取配置文档的实例对象。
        /// </summary>
        public Config RCBConfig
        {
            get
            {
                // Lazy load: while the result stays null (the file is missing), each access tries
                // loading again.
                if (_RCBConfig == null)
                {
                    LoadConfig();
                }
                return _RCBConfig;
            }
        }

        /// <summary>
        /// 工具方法，从配置文档中加载接口的配置信息。
        /// </summary>
        static void LoadConfig()
        {
            // The repeated null check lets LoadConfig be called directly without replacing a
            // config that is already loaded.
            if (_RCBConfig == null)
            {
                try
                {
                    // The \bin part (any case) is removed, so the file is looked for in the site
                    // root, not in bin.
                    string fileName = System.IO.Path.Combine(
                        System.Text.RegularExpressions.Regex.Replace(System.IO.Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName, @"\\bin", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                        "NCCUFConfig.xml");
                    // The resolved path is logged even when the file turns out to be missing.
                    Jallevex.Common.Log.LogHelper.Write("配置文件：" + fileName);

                    // A missing file raises nothing here: the field stays null and callers see
                    // RCBConfig as null.
                    if (System.IO.File.Exists(fileName))
                    {
                        XmlDocument docXMl = new XmlDocument();
                        docXMl.Load(fileName);

                        // //DBConfig selects the first DBConfig element at any depth in the
                        // document.
                        XmlNode configNode = docXMl.SelectSingleNode(string.Format(@"//DBConfig"));

                        if (configNode != null)
                        {
                            _RCBConfig = new Config();
                            // A missing WebUrl or account child leaves that property null instead
                            // of throwing.
                            _RCBConfig.WebUrl = configNode.SelectSingleNode("WebUrl")?.InnerText;
                            _RCBConfig.account = configNode.SelectSingleNode("account")?.InnerText;
                        }
                        else
                        {
                            // A file without a DBConfig node throws, and the catch wraps the error
                            // in an JallevexException for the caller.
                            throw new JallevexException("请确认配置文件DBConfig节点");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Resetting to null makes the next access retry the load instead of keeping a
                    // half-read config.
                    _RCBConfig = null;
                    throw new JallevexException(ex.Message);
                }
            }
        }
        #endregion

    }
}
