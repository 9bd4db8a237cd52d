/*
 * Helpers that send lease contracts to a remote form service over HTTP. Settings such as the base
 * URL, REST credentials, template codes, titles and form defaults come from an XML file and are
 * cached in static fields. Each property getter calls LoadConfigData when its own field is null or
 * empty, and that one call refills every field whose node is present. getToken posts the
 * credentials and returns a token id; getOAUserId passes it as a header through InvokeHttpService,
 * and UploadFiles puts it in the upload query string. ToXmlBillContent fills the xmlBillContent
 * template from a TempContractContent and configured defaults, and UploadFiles reads stored
 * attachment bytes and sends them as one multipart POST.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Framework;
using Newtonsoft.Json;


namespace Jallevex.ExtendPort.Data.Lease
{
    /// <summary>
    /// Has only static members, so every caller in the process shares one set of cached settings.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Built once, when the type is first used, from the parent of the application base
        /// directory, with a hard-coded backslash separator; LoadConfigData reads only this path.
        /// </summary>
        private static string XMLFileName = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName.ToString()
            + "\\TransLeaseContractConfig.xml";

        /// <summary>
        /// These fields stay null until LoadConfigData finds their node. If a node is missing,
        /// every read of the matching property opens and parses the file again.
        /// </summary>
        private static string _api_url;
        private static string _rest_user;
        private static string _rest_pwd;

        /// <summary>
        /// Base address that is put in front of the token, member and upload paths below; it is
        /// loaded from the baseurl node.
        /// </summary>
        public static string ApiUrl
        {
            get
            {
                // Shared lazy pattern: an empty cache triggers a full reload rather than a read of
                // one node, so the first access to any setting also fills all the other settings
                // present in the file.
                if (string.IsNullOrEmpty(_api_url))
                {
                    LoadConfigData();
                }
                return _api_url;
            }
        }

        /// <summary>
        /// Login name that getToken sends; it is loaded from the rest_user node.
        /// </summary>
        public static string restUser
        {
            get
            {
                if (string.IsNullOrEmpty(_rest_user))
                {
                    LoadConfigData();
                }
                return _rest_user;
            }
        }

        /// <summary>
        /// Password that getToken sends, loaded from the rest_pwd node; InvokeHttpService masks the
        /// token request body in its log.
        /// </summary>
        public static string restPwd
        {
            get
            {
                if (string.IsNullOrEmpty(_rest_pwd))
                {
                    LoadConfigData();
                }
                return _rest_pwd;
            }
        }

        /// <summary>
        /// Loaded from the newcode, changecode, continuecode and stopcode nodes respectively;
        /// ToXmlBillContent does not use them.
        /// </summary>
        private static string _templatecode_new;
        private static string _templatecode_change;
        private static string _templatecode_continue;
        private static string _templatecode_stop;

        public static string NewTemplateCode
        {
            get
            {
                if (string.IsNullOrEmpty(_templatecode_new))
                {
                    LoadConfigData();
                }
                return _templatecode_new;
            }
        }

        public static string ChangeTemplateCode
        {
            get
            {
                if (string.IsNullOrEmpty(_templatecode_change))
                {
                    LoadConfigData();
                }
                return _templatecode_change;
            }
        }

        public static string ContinueTemplateCode
        {
            get
            {
                if (string.IsNullOrEmpty(_templatecode_continue))
                {
                    LoadConfigData();
                }
                return _templatecode_continue;
            }
        }

        public static string StopTemplateCode
        {
            get
            {
                if (string.IsNullOrEmpty(_templatecode_stop))
                {
                    LoadConfigData();
                }
                return _templatecode_stop;
            }
        }

        /// <summary>
        /// Loaded from the newtitle, changetitle, continuetitle and stoptitle nodes respectively.
        /// </summary>
        private static string _title_new;
        private static string _title_change;
        private static string _title_continue;
        private static string _title_stop;

        public static string NewTitle
        {
            get
            {
                if (string.IsNullOrEmpty(_title_new))
                {
                    LoadConfigData();
                }

                return _title_new;
            }
        }

        public static string ChangeTitle
        {
            get
            {
                if (string.IsNullOrEmpty(_title_change))
                {
                    LoadConfigData();
                }

                return _title_change;
            }
        }

        public static string ContinueTitle
        {
            get
            {
                if (string.IsNullOrEmpty(_title_continue))
                {
                    LoadConfigData();
                }

                return _title_continue;
            }
        }

        public static string StopTitle
        {
            get
            {
                if (string.IsNullOrEmpty(_title_stop))
                {
                    LoadConfigData();
                }

                return _title_stop;
            }
        }

        /// <summary>
        /// Loaded from the department node; ToXmlBillContent inserts it as placeholder {7} in the
        /// bill.
        /// </summary>
        private static string _department;

        public static string Department
        {
            get
            {
                if (string.IsNullOrEmpty(_department))
                {
                    LoadConfigData();
                }
                return _department;
            }
        }

        /// <summary>
        /// Form export template for string.Format with placeholders {0} to {12}; ToXmlBillContent
        /// removes its line breaks before filling it. Placeholder {5} takes the rows of the
        /// contract-party sub-form, and the second sub-form always carries one fixed row. Any
        /// literal brace added to this text would have to be doubled, or string.Format throws.
        /// </summary>
        public static string xmlBillContent = @"<formExport version='2.0'>
    <summary id='' name=''/>
    <definitions/>
    <values>
        <column name='合同审批单业务类型'>
            <value><![CDATA[{6}]]></value>
        </column>
        <column name='申请人'>
            <value><![CDATA[{0}]]></value>
        </column>
        <column name='申请部门'>
            <value><![CDATA[{7}]]></value>
        </column>
        <column name='申请日期'>
            <value><![CDATA[{1}]]></value>
        </column>
        <column name='合同名称'>
            <value><![CDATA[房屋租赁合同]]></value>
        </column>
        <column name='合同编号'>
            <value></value>
        </column>
        <column name='外部合同编号'>
            <value><![CDATA[{2}]]></value>
        </column>
        <column name='合同内容概要'>
            <value><![CDATA[{3}]]></value>
        </column>
        <column name='附件'>
            <value><![CDATA[{4}]]></value>
        </column>
        <column name='合同谈判情况'>
            <value><![CDATA[无]]></value>
        </column>
        <column name='是否经过招投标'>
            <value><![CDATA[{8}]]></value>
        </column>
        <column name='是否附中标通知书'>
            <value><![CDATA[{9}]]></value>
        </column>
        <column name='中标金额'>
            <value><![CDATA[0.00]]></value>
        </column>
        <column name='招标方式'>
            <value>{10}</value>
        </column>
        <column name='合同谈判人'>
            <value></value>
        </column>
        <column name='部门负责人'>
            <value></value>
        </column>
        <column name='部门主管领导'>
            <value></value>
        </column>
        <column name='总经理意见'>
            <value></value>
        </column>
        <column name='董事长意见'>
            <value></value>
        </column>
        <column name='顺序号'>
            <value></value>
        </column>
        <column name='相关部门会签'>
            <value></value>
        </column>
        <column name='财务金融部分管领导'>
            <value></value>
        </column>
        <column name='合同管理员'>
            <value></value>
        </column>
        <column name='法律顾问-停用'>
            <value></value>
        </column>
        <column name='合同管理部分管领导'>
            <value></value>
        </column>
        <column name='财务副总-停用'>
            <value></value>
        </column>
        <column name='合同关联'>
            <value></value>
        </column>
        <column name='律师意见'>
            <value></value>
        </column>
        <column name='资金流向'>
            <value><![CDATA[{10}]]></value>
        </column>
        <column name='预算情况'>
            <value></value>
        </column>
        <column name='关联系统文件'>
            <value></value>
        </column>
        <column name='立项依据-附件'>
            <value></value>
        </column>
        <column name='立项依据'>
            <value><![CDATA[无]]></value>
        </column>
        <column name='招标模式'>
            <value><![CDATA[{11}]]></value>
        </column>
        <column name='谈判人'>
            <value></value>
        </column>
        <column name='隐藏-财务金融部负责人'>
            <value></value>
        </column>
        <column name='停用-合同执行人'>
            <value></value>
        </column>
        <column name='谈判人意见'>
            <value></value>
        </column>
        <column name='停用-项目类型'>
            <value></value>
        </column>
        <column name='项目类型1'>
            <value><![CDATA[{12}]]></value>
        </column>
        <column name='项目类型2'>
            <value></value>
        </column>
        <column name='合同编号后缀'>
            <value></value>
        </column>
        <column name='附件-关联系统文件'>
            <value></value>
        </column>
        <column name='合同编号重复'>
            <value></value>
        </column>
    </values>
    <subForms>
        <subForm>
            <definitions>
                <column id='field0025' type='4' name='合同各方-序号' length='20'/>
                <column id='field0026' type='0' name='合同各方' length='255'/>
                <column id='field0027' type='0' name='单位名称' length='255'/>
            </definitions>
            <values>
                {5}
            </values>
        </subForm>
        <subForm>
            <definitions>
                <column id='field0028' type='0' name='项目' length='255'/>
                <column id='field0029' type='0' name='科目' length='255'/>
                <column id='field0030' type='4' name='分摊比例' length='20'/>
                <column id='field0031' type='4' name='分摊额度' length='20'/>
            </definitions>
            <values>
                <row>
                    <column name='项目'>
                        <value><![CDATA[无]]></value>
                    </column>
                    <column name='科目'>
                        <value><![CDATA[无]]></value>
                    </column>
                    <column name='分摊比例'>
                        <value></value>
                    </column>
                    <column name='分摊额度'>
                        <value></value>
                    </column>
                </row>
            </values>
        </subForm>
    </subForms>
</formExport>";

        /// <summary>
        /// Asks the service for a session token, which callers pass as the token argument of
        /// getOAUserId and UploadFiles.
        /// </summary>
        public static string getToken()
        {
            // Both credentials come through their lazy getters, so this serialization is often
            // what first loads the config file.
            string data = JsonConvert.SerializeObject(new
                                {
                                    loginName = restUser,
                                    password = restPwd
                                });

            // A failure here is logged by InvokeHttpService and then thrown again to the caller,
            // because getToken catches nothing.
            string responseData = InvokeHttpService(ApiUrl + "/seeyon/rest/token", data, "", "post");

            // Only the id property is read. It comes back null if the body lacks one, and a body
            // that isn't JSON makes the deserializer throw.
            return JsonConvert.DeserializeObject<TempTokenRsp>(responseData).id;
        }

        /// <summary>
        /// Looks up a member id by login name and returns string.Empty when the body can't be read
        /// as JSON. HTTP errors still propagate, because they happen before the try.
        /// </summary>
        public static string getOAUserId(string loginName, string token)
        {
            // The login name is concatenated into the query without encoding. The empty data
            // argument means InvokeHttpService appends nothing more to the URL.
            string responseData = InvokeHttpService(ApiUrl + "/seeyon/rest/orgMember?loginName=" + loginName, "", token, "get");

            if (responseData == null)
            {
                return string.Empty;
            }

            // Reuses TempTokenRsp only to pull out an id field from the member response.
            try
            {
                return JsonConvert.DeserializeObject<TempTokenRsp>(responseData).id;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Loaded from the bill_add, bill_change, bill_continue and bill_stop nodes.
        /// </summary>
        private static string _bill_add;
        private static string _bill_change;
        private static string _bill_continue;
        private static string _bill_stop;


        public static string BillAdd
        {
            get
            {
                if (string.IsNullOrEmpty(_bill_add))
                {
                    LoadConfigData();
                }
                return _bill_add;
            }
        }

        public static string BillChange
        {
            get
            {
                if (string.IsNullOrEmpty(_bill_change))
                {
                    LoadConfigData();
                }
                return _bill_change;
            }
        }

        public static string BillContinue
        {
            get
            {
                if (string.IsNullOrEmpty(_bill_continue))
                {
                    LoadConfigData();
                }
                return _bill_continue;
            }
        }

        public static string BillStop
        {
            get
            {
                if (string.IsNullOrEmpty(_bill_stop))
                {
                    LoadConfigData();
                }
                return _bill_stop;
            }
        }

        /// <summary>
        /// Loaded from contract_type, bid_type, money_flow, need_bid and need_bidnofication. In
        /// ToXmlBillContent they fill placeholders {12}, {11}, {10}, {8} and {9} respectively.
        /// </summary>
        private static string _contract_type;
        private static string _bid_type;
        private static string _money_flow;
        private static string _need_bid;
        private static string _bid_notification;

        public static string ContractType
        {
            get
            {
                if (string.IsNullOrEmpty(_contract_type))
                {
                    LoadConfigData();
                }
                return _contract_type;
            }
        }


        public static string BidType
        {
            get
            {
                if (string.IsNullOrEmpty(_bid_type))
                {
                    LoadConfigData();
                }
                return _bid_type;
            }
        }

        public static string MoneyFlow
        {
            get
            {
                if (string.IsNullOrEmpty(_money_flow))
                {
                    LoadConfigData();
                }
                return _money_flow;
            }
        }

        public static string NeedBid
        {
            get
            {
                if (string.IsNullOrEmpty(_need_bid))
                {
                    LoadConfigData();
                }
                return _need_bid;
            }
        }

        public static string NeedBidNotification
        {
            get
            {
                if (string.IsNullOrEmpty(_bid_notification))
                {
                    LoadConfigData();
                }
                return _bid_notification;
            }
        }

        /// <summary>
        /// Sends one JSON request and returns the raw response body. The verb is matched
        /// case-insensitively against "get", and any other value is sent with a request body. A
        /// non-empty token goes into a "token" header.
        /// </summary>
        public static string InvokeHttpService(string url, string data, string token = "", string type = "post")
        {
            try
            {
                // Token requests carry the password, so their request and response bodies are
                // logged as asterisks; every other call logs both in full.
                bool isTokenRequest = url != null && url.EndsWith("/seeyon/rest/token");
                BaseFunc.WriteLog("TransContract", "接口请求地址：" + url + "，请求报文：" + (isTokenRequest ? "******" : data));
                // For GET the data is treated as a query suffix and appended to the URL unchanged,
                // so callers must include any "?" or "&" themselves.
                if (type.ToLower() == "get" && !string.IsNullOrEmpty(data))
                {
                    url = url + data;
                }

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                // Compared with string.Empty, so the default "" adds no header. getToken relies on
                // this, because it has no token yet.
                if (token != string.Empty)
                {
                    request.Headers.Add("token", token);
                }

                string responseData = string.Empty;
                // The verb is uppercased for the request line; "post" becomes "POST".
                request.Method = type.ToUpper();
                request.ContentType = "application/json";

                if (type.ToLower() != "get")
                {
                    // ContentLength is the UTF-8 byte count, not the character count: a body
                    // holding one CJK character is 3 bytes, not 1.
                    byte[] bs = Encoding.GetEncoding("UTF-8").GetBytes(data);
                    request.ContentLength = bs.Length;
                    Stream resStream = request.GetRequestStream();
                    resStream.Write(bs, 0, bs.Length);
                    resStream.Close();
                }

                // HttpWebRequest throws WebException on error status codes, so a 4xx or 5xx reply
                // goes to the catch below and is never returned as a body.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader respStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                responseData = respStream.ReadToEnd();
                respStream.Close();
                response.Close();
                BaseFunc.WriteLog("TransContract", "接口返回结果：" + (isTokenRequest ? "******" : responseData));

                return responseData;
            }
            catch (Exception ex)
            {
                // The full exception is logged here and then thrown again, so callers see the same
                // failure.
                BaseFunc.WriteLog("TransContract", "接口请求报错：" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Fills xmlBillContent from one contract record. First it builds the party rows for
        /// placeholder {5}, then it adds the configured defaults through the lazy getters.
        /// </summary>
        public static string ToXmlBillContent(TempContractContent billData)
        {
            // One row of the party sub-form: {0} is the running number, {1} the party label and
            // {2} the company name.
            string itemContent = @"<row><column name='合同各方-序号'><value><![CDATA[{0}]]></value></column><column name='合同各方'><value><![CDATA[{1}]]></value></column><column name='单位名称'><value><![CDATA[{2}]]></value></column></row>";

            // Numbers only the parties that are present. If only Customer1 and Customer3 are set,
            // the rows are 1 for the first label and 2 for the third label, with no gap.
            int index = 1;

            string itemStr = string.Empty;
            if (!string.IsNullOrEmpty(billData.Customer1))
            {
                itemStr = itemStr + string.Format(itemContent, index, "甲方", billData.Customer1);
                index = index + 1;
            }

            // The label is fixed by which field holds the name, not by the running number, so
            // Customer2 always gets the second label.
            if (!string.IsNullOrEmpty(billData.Customer2))
            {
                itemStr = itemStr + string.Format(itemContent, index, "乙方", billData.Customer2);
                index = index + 1;
            }

            if (!string.IsNullOrEmpty(billData.Customer3))
            {
                itemStr = itemStr + string.Format(itemContent, index, "丙方", billData.Customer3);
                index = index + 1;
            }

            // Last party, so the counter is not advanced.
            if (!string.IsNullOrEmpty(billData.Customer4))
            {
                itemStr = itemStr + string.Format(itemContent, index, "丁方", billData.Customer4);
            }

            // Line breaks are removed from the template before formatting, so the output is one
            // line. Argument order fixes the placeholders: {0} person id, {1} apply date, {2}
            // contract number, {3} summary, {4} attachment id, {5} party rows, {6} business type,
            // and {7} to {12} the configured defaults.
            return string.Format(xmlBillContent.Replace("\n", "").Replace("\r", "")
                    , billData.personId
                    , billData.applyDate
                    , billData.contractno
                    , billData.contractContent
                    , billData.attchId
                    , itemStr
                    , billData.busiType
                    , Department
                    , NeedBid
                    , NeedBidNotification
                    , MoneyFlow
                    , BidType
                    , ContractType
                );
        }

        /// <summary>
        /// Reads every stored file for the given attachment ids and uploads them as one multipart
        /// POST on behalf of userNum, returning the raw response text. It returns string.Empty when
        /// there is nothing to send or the upload fails. errMsg is set only for failures during the
        /// HTTP exchange.
        /// </summary>
        public static string UploadFiles(ObjectContext objCtx, int[] attchIds, string userNum, string token, ref string errMsg)
        {
            // No ids means no database lookup and no request; errMsg is left untouched.
            if (attchIds == null || attchIds.Length == 0)
            {
                return string.Empty;
            }
            List<FileWrapper> files = new List<FileWrapper>();
            // Two entity factories are opened once and reused in the loops. Rows from the first
            // describe each attachment entry, and rows from the second hold that entry's binary
            // chunks, linked through AccessoriesEntryID.
            EntityObjectFactory objFact = EntityObjectFactory.GetInstance(objCtx, 593);
            EntityObjectFactory objFactory = EntityObjectFactory.GetInstance(objCtx, 597);
            // The lookups below sit outside the try, so a database error, a null property or an
            // unparsable flag propagates to the caller instead of filling errMsg.
            BaseFunc.WriteLog("TransContract", "上传附件，附件ID:" + JsonConvert.SerializeObject(attchIds));
            foreach (int id in attchIds)
            {
                // A zero id is skipped rather than looked up.
                if (id == 0)
                {
                    continue;
                }
                FetchSpecification fs = new FetchSpecification();
                fs.EntityMap = objFact.EntityMap;
                // Sorting by RecordNum fixes the order of the entries, and that order becomes the
                // order of the multipart parts (file0, file1 and so on).
                fs.AddSortProperty("RecordNum", SortDirection.ASC);
                fs.Qualifier = new ColumnQualifier("AccessoriesID", new EqualsPredicate(id));
                EntityObjectList entitys = objFact.Find(fs);

                if (entitys == null)
                {
                    continue;
                }
                foreach (EntityObject entry in entitys)
                {
                    FileWrapper file = new FileWrapper();
                    file.file_name = entry.GetProperty("FileName").ToString();
                    file.file_type = entry.GetProperty("FileType").ToString();

                    FetchSpecification fs1 = new FetchSpecification();
                    fs1.EntityMap = objFactory.EntityMap;
                    // Chunks are sorted by id because they are concatenated in that order; any
                    // other order would corrupt the rebuilt file.
                    fs1.AddSortProperty("id", SortDirection.ASC);
                    fs1.Qualifier = new ColumnQualifier("AccessoriesEntryID", new EqualsPredicate(entry.PrimaryKeyValue));
                    EntityObjectList binarys = objFactory.Find(fs1);

                    if (binarys == null)
                    {
                        continue;
                    }

                    List<byte> bfiles = new List<byte>();
                    foreach (EntityObject entryfile in binarys)
                    {
                        byte[] entryFileBytes = (byte[])entryfile.GetProperty("BinaryData");
                        // The flag is parsed from its string form, so only "True" or "False" (in
                        // any case) are accepted; any other value throws.
                        bool isNotCompress = bool.Parse(entryfile.GetProperty("isNotCompress").ToString());
                        object obj = entryfile.GetProperty("BinaryData");

                        // Decompression is done per chunk before joining, so each stored chunk
                        // must be a complete compressed unit by itself.
                        if (!isNotCompress)
                        {
                            entryFileBytes = Jallevex.Common.ZIP.DeCompress((byte[])obj);

                        }
                        // Each chunk's bytes are appended in turn; a file stored as two chunks of
                        // 10 and 6 bytes becomes one 16-byte array.
                        foreach (byte bb in entryFileBytes)
                        {
                            bfiles.Add(bb);
                        }
                    }

                    file.file_content = bfiles.ToArray();
                    files.Add(file);
                }
            }

            // This catches the case where every id was zero or matched nothing; no request is made
            // then.
            if (files == null || files.Count == 0)
            {
                return string.Empty;
            }

            HttpWebRequest request = null;
            try
            {
                request = (HttpWebRequest)HttpWebRequest.Create(string.Format("{0}/seeyon/uploadService.do?method=processUploadService&senderLoginName={1}&token={2}",
                                                    ApiUrl,
                                                    userNum,
                                                    token
                                                    ));
                request.Method = "POST";
                // The timeout is in milliseconds, so 900000 allows 15 minutes for a large upload.
                request.Timeout = 900000;
                request.KeepAlive = true;
                request.UserAgent = "Mozilla / 5.0(Windows NT 6.1; WOW64) AppleWebKit / 537.36(KHTML, like Gecko) Chrome / 31.0.1650.57 Safari / 537.36";

                // The boundary uses the current tick count in hex, so it changes with each call
                // and is unlikely to appear inside file bytes.
                string boundary = "--------------------------" + DateTime.Now.Ticks.ToString("x");
                request.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);

                // Each part starts with "--boundary" and CRLF, and the body ends with CRLF,
                // "--boundary--" and CRLF, as multipart/form-data requires.
                byte[] boundarybytes = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                byte[] endbytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                byte[] fgbytes = Encoding.UTF8.GetBytes("\r\n");
                MemoryStream dataStream = new MemoryStream();

                string template = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

                // The counter names the form fields file0, file1 and so on, and also decides
                // whether a separator is needed.
                int count = 0;
                foreach (FileWrapper file in files)
                {
                    // The header's content type comes from GetMineType on the stored file type,
                    // and the file name is inserted unescaped.
                    string header = string.Format(template, "file" + count.ToString(), file.file_name, GetMineType(file.file_type));
                    byte[] headerbytes = Encoding.UTF8.GetBytes(header);

                    // Parts after the first begin with a CRLF, so the file bytes of one part are
                    // followed by CRLF before the next boundary. For two files the body is
                    // boundary, header, bytes, CRLF, boundary, header, bytes, closing boundary.
                    if (count > 0)
                    {
                        dataStream.Write(fgbytes, 0, fgbytes.Length);
                    }
                    dataStream.Write(boundarybytes, 0, boundarybytes.Length);
                    dataStream.Write(headerbytes, 0, headerbytes.Length);
                    dataStream.Write(file.file_content, 0, file.file_content.Length);

                    count++;
                }
                dataStream.Write(endbytes, 0, endbytes.Length);

                Stream myRequestStream = request.GetRequestStream();
                if (dataStream != null)
                {
                    // The whole body is built in memory first and then copied in one write. Its
                    // length is known only after every part has been added.
                    dataStream.Position = 0;

                    byte[] tempBuffer = new byte[dataStream.Length];
                    dataStream.Read(tempBuffer, 0, tempBuffer.Length);
                    dataStream.Close();
                    myRequestStream.Write(tempBuffer, 0, tempBuffer.Length);
                    myRequestStream.Close();
                }

                // The response body is returned as-is; this method does not parse it.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (Stream myResponseStream = response.GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("UTF-8")))
                    {
                        string prja = streamReader.ReadToEnd();
                        BaseFunc.WriteLog("TransContract", "上传附件返回信息:" + prja);
                        response.Close();

                        return prja;
                    }
                }
            }
            catch (Exception e)
            {
                // Only failures from the request itself get here; the message is stored for the
                // caller and the method falls through to return string.Empty.
                errMsg = e.Message;
                BaseFunc.WriteLog("TransContract", "上传文件出错，错误信息：" + e.ToString());
            }
            finally
            {
                // Runs after the successful return as well, so the request is aborted once its
                // response has been read.
                if (request != null)
                {
                    request.Abort();
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Maps a file type to the Content-Type used in the multipart part headers. The match
        /// ignores case, so "PDF" gives application/pdf, and types not listed, such as "jpeg" or
        /// "txt", fall back to application/octet-stream.
        /// </summary>
        public static string GetMineType(string fileType)
        {
            switch (fileType.ToLower())
            {
                case "doc":
                    return "application/msword";
                case "docx":
                    return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

                case "pdf":
                    return "application/pdf";

                case "xlsx":
                    return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                case "xls":
                    return "application/vnd.ms-excel";
                case "zip":
                    return "application/zip";
                case "rar":
                    return "application/x-rar";
                case "ppt":
                    return "application/vnd.ms-powerpoint";
                case "pptx":
                    return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                case "png":
                    return "image/png";
                case "jpg":
                    return "image/jpeg";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Splits a '|'-separated id list into longs. "12|34" gives [12, 34], but "12||34", an
        /// empty string or a trailing '|' gives null, because an empty piece fails conversion and
        /// discards the whole result.
        /// </summary>
        public static long[] strToArray(string fileids)
        {

            string[] ss_str = fileids.Split('|');
            List<long> ss_int = new List<long>();
            try
            {
                foreach (string s in ss_str)
                {
                    ss_int.Add(Convert.ToInt64(s));
                }
                return ss_int.ToArray();

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads every known node under the Config root into its static field and trims the text.
        /// Nodes that are absent leave their field unchanged. A missing file, or a file that fails
        /// to load, changes nothing and raises nothing, because the catch is empty; the getters
        /// then return null.
        /// </summary>
        private static void LoadConfigData()
        {
            try
            {
                // If the file is absent, nothing is set, so the next access to any property tries
                // again.
                if (File.Exists(XMLFileName))
                {
                    XmlDocument xmlData = new XmlDocument();
                    xmlData.Load(XMLFileName);

                    // Each path is relative to the document, so the root element must be named
                    // Config; other nesting finds nothing.
                    XmlNode xmlNode = xmlData.SelectSingleNode("Config/baseurl");
                    if (xmlNode != null)
                    {
                        _api_url = xmlNode.InnerText.Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/newcode");
                    if (xmlNode != null)
                    {
                        _templatecode_new = xmlNode.InnerText.ToString().Trim();
                    }


                    xmlNode = xmlData.SelectSingleNode("Config/newtitle");
                    if (xmlNode != null)
                    {
                        _title_new = xmlNode.InnerText.ToString().Trim();
                    }


                    xmlNode = xmlData.SelectSingleNode("Config/changecode");
                    if (xmlNode != null)
                    {
                        _templatecode_change = xmlNode.InnerText.ToString().Trim();
                    }


                    xmlNode = xmlData.SelectSingleNode("Config/changetitle");
                    if (xmlNode != null)
                    {
                        _title_change = xmlNode.InnerText.ToString().Trim();
                    }


                    xmlNode = xmlData.SelectSingleNode("Config/continuecode");
                    if (xmlNode != null)
                    {
                        _templatecode_continue = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/continuetitle");
                    if (xmlNode != null)
                    {
                        _title_continue = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/stopcode");
                    if (xmlNode != null)
                    {
                        _templatecode_stop = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/stoptitle");
                    if (xmlNode != null)
                    {
                        _title_stop = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/rest_user");
                    if (xmlNode != null)
                    {
                        _rest_user = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/rest_pwd");
                    if (xmlNode != null)
                    {
                        _rest_pwd = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/department");
                    if (xmlNode != null)
                    {
                        _department = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/bill_add");
                    if (xmlNode != null)
                    {
                        _bill_add = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/bill_change");
                    if (xmlNode != null)
                    {
                        _bill_change = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/bill_continue");
                    if (xmlNode != null)
                    {
                        _bill_continue = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/bill_stop");
                    if (xmlNode != null)
                    {
                        _bill_stop = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/contract_type");
                    if (xmlNode != null)
                    {
                        _contract_type = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/bid_type");
                    if (xmlNode != null)
                    {
                        _bid_type = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/money_flow");
                    if (xmlNode != null)
                    {
                        _money_flow = xmlNode.InnerText.ToString().Trim();
                    }

                    xmlNode = xmlData.SelectSingleNode("Config/need_bid");
                    if (xmlNode != null)
                    {
                        _need_bid = xmlNode.InnerText.ToString().Trim();
                    }

                    // The node name is matched exactly as written here, so the config file must
                    // use this spelling.
                    xmlNode = xmlData.SelectSingleNode("Config/need_bidnofication");
                    if (xmlNode != null)
                    {
                        _bid_notification = xmlNode.InnerText.ToString().Trim();
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Carries only the id property, which is read from both the token response and the member
    /// lookup response.
    /// </summary>
    public class TempTokenRsp
    {
        public string id { get; set; }
    }

    /// <summary>
    /// One attachment built by UploadFiles: the stored name and type, plus the joined and
    /// decompressed bytes of all its chunks.
    /// </summary>
    public class FileWrapper
    {
        public string file_name { get; set; }
        public string file_type { get; set; }
        public byte[] file_content { get; set; }
    }
}
