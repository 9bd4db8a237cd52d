/*
 * Uploads invoice PDFs for a comma-separated list of ids on background threads. TransPDFService
 * splits the list into chunks of up to 20, starts one thread running TransPDF per chunk, and
 * returns an empty string without waiting. For each id, TransPDF loads the invoice record of
 * entity 2273973 and builds a barcode from configuration and tax fields. It then downloads the PDF
 * to a temporary file and posts it as signed multipart form data to the configured image URL. Each
 * id ends with either an attachment record of entity 2275314 or a queue record of entity 2275324.
 * All threads share this instance and its _dict field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common.Log;
using Jallevex.Core;
using Newtonsoft.Json;
using System.Xml;
using System.Security.Cryptography;
using System.Threading;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// Uploads invoice PDFs in the background; each failure is written to the retry queue worked
    /// off by NORMEDORHelper.
    /// </summary>
    public class NORMEDORHelperauto : RuntimeBusiLogic
    {
        /// <summary>
        /// Parsed web-service parameters; every worker thread reassigns this before each id and
        /// then reads ImageCodePrefix and CMGImageUrl from it.
        /// </summary>
        private Dictionary<string, string> _dict;
        /// <summary>
        /// 传送PDF实现
        /// </summary>
        public string TransPDFService(string ids)
        {
            LogHelper.Write("VALNONEXlog", string.Format("发票ID2：{0}", ids));
            List<string> arrIds = new List<string>();

            // An empty input still splits into one empty id, so at least one thread is started.
            arrIds = ids.Split(new char[] { ',' }).ToList();
            EntityObjectFactory.GetInstance(Context, 2273973);

            #region 多线程处理数据
            if (arrIds.Count > 0)
            {
                // Worked numbers: 45 ids give count 2 and three threads of 20, 20 and 5; 40 ids
                // also give three threads, the last with an empty list that does nothing; 19 ids
                // give count 0 and take the single-thread branch.
                var count = arrIds.Count / 20;  // 开启多线程数
                if (count > 0)
                {
                    for (int j = 0; j < count + 1; j++)
                    {// 每20条开启一个线程
                        List<string> smslist = arrIds.Skip(j * 20).Take(20).ToList();
                        Thread smsThread = new Thread(new ParameterizedThreadStart(TransPDF));
                        smsThread.Start(smslist);
                    }
                }
                else
                {
                    Thread smsThread = new Thread(new ParameterizedThreadStart(TransPDF));
                    smsThread.Start(arrIds);
                }
            }           
            #endregion
            // Returns before any thread finishes, so outcomes are visible only in the log and the
            // stored records.
            return "";                
        }

        /// <summary>
        /// Takes object because ParameterizedThreadStart passes a single object argument; the
        /// argument must be a List&lt;string&gt; of ids.
        /// </summary>
        public void TransPDF(object id)
        {
            var smsData = id as List<string>;
            foreach (string item in smsData)
            {
                // Each id gets a freshly cloned context, and that id's loads and saves go through
                // it.
                ObjectContext newContext = this.Context.Clone();
            _dict = InitWebServiceConfig();
            var pdfobj = EntityObjectFactory.GetInstance(newContext, 2273973).FindObject(item);

                // barcode1 and requestUrl1 take the values as soon as they are built, so the catch
                // can put them in the retry record; if the failure comes earlier they stay empty.
                var barcode1 = "";
                var requestUrl1 = "";
                if (pdfobj != null)
                {
                    // Read before the try so the catch can store it; Convert.ToString turns a null
                    // property into an empty string.
                    string downUrl = Convert.ToString(pdfobj.GetProperty("DownLoadUrl"));
                    try
                    {
                        var str = System.IO.Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;
                        if (str.ToLower().EndsWith("bin"))
                        {
                            str = System.IO.Directory.GetParent(str).FullName;
                        }
                        var path = str + "\\CMHKPDFDownLoad";
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        //log
                        var barcode = _dict["ImageCodePrefix"] + "-" + pdfobj.GetProperty("TaxNumber").ToString() + "-" + pdfobj.GetProperty("TaxNo").ToString();
                        barcode1 = barcode;

                        // Uploads go to CMGImageUrl with /attach appended, which is also the URL
                        // stored for a retry.
                        string requestUrl = _dict["CMGImageUrl"] + "/attach";
                        requestUrl1 = requestUrl;
                        var str1 = new StringBuilder();
                        str1.AppendLine("上传附件地址:" + downUrl);
                        str1.AppendLine("电子会计档案:" + barcode);
                        str1.AppendLine("请求地址:" + requestUrl);

                        LogHelper.Write("VALNONEXlog", str1.ToString());
                        //下载pdf
                        WebRequest request = WebRequest.Create(downUrl);
                        request.Method = "GET";
                        byte[] data;
                        var pdfName = Guid.NewGuid().ToString().Replace("-", "") + ".pdf";

                        var pdfPath = Path.Combine(path, pdfName);
                        using (WebResponse response = request.GetResponse())
                        {
                            // The buffer is ContentLength bytes long, or 4096 bytes when the
                            // server sends no length (-1).
                            int length = (int)response.ContentLength;
                            System.IO.Stream stream = (response as HttpWebResponse).GetResponseStream();
                            System.IO.MemoryStream ms = new System.IO.MemoryStream();
                            byte[] bufer = new byte[length > 0 ? length : 4096];
                            int i;
                            while ((i = stream.Read(bufer, 0, bufer.Length)) > 0)
                            {
                                ms.Write(bufer, 0, i);
                            }
                            data = ms.ToArray();
                            ms.Close();
                            System.IO.MemoryStream ms1 = new System.IO.MemoryStream(data);
                            FileStream fs = new FileStream(pdfPath, FileMode.OpenOrCreate);
                            ms1.WriteTo(fs);
                            ms1.Close();
                            fs.Close();
                        }

                        #region 请求参数
                        var req = (WebRequest.Create(requestUrl) as HttpWebRequest);
                        req.AllowAutoRedirect = true;
                        var timestamp = getTimeStamp();
                        req.Method = "POST";
                        req.Timeout = 30000;
                        var boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
                        req.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
                        req.Headers.Add("timestamp", timestamp.ToString());
                        req.Headers.Add("authorization", Sign(timestamp));
                        byte[] boundaryBytes = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                        byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                        string dataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                        string content = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

                        MemoryStream postStream = new MemoryStream();
                        //加入开始
                        postStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                        //根据服务文档的要求，要塞这么一个参数
                        pdfName = barcode + ".pdf";
                        byte[] contentBytes = Encoding.UTF8.GetBytes(string.Format(content, "multipartFile", pdfName));
                        postStream.Write(contentBytes, 0, contentBytes.Length);
                        //把文件内容写进去


                        using (FileStream fileinfo = new FileStream(pdfPath, FileMode.Open, FileAccess.Read))
                        {
                            byte[] buffer = new byte[1024];
                            int bytesRead = 0;
                            while ((bytesRead = fileinfo.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                postStream.Write(buffer, 0, bytesRead);
                            }
                        }
                        // The temporary file is deleted once its bytes are in the request body, so
                        // a retry record carries DownLoadUrl rather than a local path.
                        File.Delete(pdfPath);
                        //其它的参数内容也放入
                        byte[] barcodeByte = Encoding.UTF8.GetBytes(string.Format(dataTemplate, "barcode", barcode));
                        postStream.Write(barcodeByte, 0, barcodeByte.Length);
                        // transformStatus is always Y for these uploads, and the queued Content
                        // repeats it so a retry sends the same value.
                        byte[] powerByte = Encoding.UTF8.GetBytes(string.Format(dataTemplate, "transformStatus", "Y"));
                        postStream.Write(powerByte, 0, powerByte.Length);

                        //加入结尾
                        postStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                        req.ContentLength = postStream.Length;
                        #endregion

                        #region 像WebService那样，贴图或Form图(参考自网上代码)
                        // With Expect100Continue off, the body is sent without waiting for a 100
                        // Continue reply; ContentLength was set before the stream is opened.
                        req.ServicePoint.Expect100Continue = false;
                        Stream st = req.GetRequestStream();

                        postStream.Position = 0;
                        byte[] postBuffer = new byte[postStream.Length];
                        postStream.Read(postBuffer, 0, postBuffer.Length);
                        postStream.Close();
                        st.Write(postBuffer, 0, postBuffer.Length);
                        st.Close();
                        #endregion

                        HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                        string resultDesc;
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding("utf-8")))
                        {
                            resultDesc = sr.ReadToEnd();
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像返回结果：{0}", resultDesc, barcode));
                        }
                        resp.Close();
                        req.Abort();
                        // Same single-attachment reply shape as for a delete or single upload;
                        // code Y means the file was stored.
                        var result = JsonConvert.DeserializeObject<YXResult>(resultDesc);

                        if (result.code == "Y")
                        {
                            var factory = EntityObjectFactory.GetInstance(newContext, 2275314);
                            var yinxinObj = factory.CreateObject();
                            // VATInvoiceID gets the id string from the input list, while BillID
                            // gets the invoice's primary key value.
                            yinxinObj.SetProperty("VATInvoiceID", item);
                            yinxinObj.SetProperty("YXURL", result.body.url);
                            yinxinObj.SetProperty("YXResult", true);
                            yinxinObj.SetProperty("YXAttachID", result.body.attachid);

                            yinxinObj.SetProperty("EntityID", pdfobj.GetProperty("EntityID"));
                            yinxinObj.SetProperty("BillID", pdfobj.PrimaryKeyValue);
                            newContext.SaveChanges();
                        }
                        else
                        {
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像异常：{0}", result.message, barcode));
                            // A rejected upload is queued as a POST to the same URL carrying the
                            // barcode, which NORMEDORHelper rebuilds into a multipart upload.
                            var factory1 = EntityObjectFactory.GetInstance(newContext, 2275324);
                            Content pc = new Content
                            {
                                barcode = barcode,
                                transformStatus = "Y"
                            };
                            var createObj = factory1.CreateObject();
                            createObj.SetProperty("RequestUrl", requestUrl);
                            createObj.SetProperty("RequestMethod", "POST");
                            createObj.SetProperty("DownLoadUrl", downUrl);
                            createObj.SetProperty("RequestCotent", JsonConvert.SerializeObject(pc));
                            createObj.SetProperty("EntityID", pdfobj.GetProperty("EntityID"));
                            createObj.SetProperty("BillID", pdfobj.PrimaryKeyValue);
                            createObj.SetProperty("VATInvoiceID", item);
                            createObj.SetProperty("TransDate", DateTime.Now);
                            newContext.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像异常：{0}", ex.ToString(), barcode1));
                        // A new clone is taken, so the retry record is not saved through the
                        // context that was in use when the failure happened.
                        newContext = this.Context.Clone();
                        var factory1 = EntityObjectFactory.GetInstance(newContext, 2275324);
                        Content pc = new Content
                        {
                            barcode = barcode1,
                            transformStatus = "Y"
                        };
                        var SmsSendObj = factory1.CreateObject();
                        SmsSendObj.SetProperty("RequestUrl", requestUrl1);
                        SmsSendObj.SetProperty("RequestMethod", "POST");
                        SmsSendObj.SetProperty("DownLoadUrl", downUrl);
                        SmsSendObj.SetProperty("RequestCotent", JsonConvert.SerializeObject(pc));
                        // pdfobj is non-null here, because this catch sits inside the null check.
                        SmsSendObj.SetProperty("EntityID", pdfobj.GetProperty("EntityID"));
                        SmsSendObj.SetProperty("BillID", pdfobj.PrimaryKeyValue);
                        SmsSendObj.SetProperty("VATInvoiceID", item);
                        SmsSendObj.SetProperty("TransDate", DateTime.Now);
                        // If saving the retry record fails, the error is only logged and the loop
                        // moves to the next id, so this id is neither uploaded nor queued.
                        try
                        {
                            newContext.SaveChanges();
                        }
                        catch (Exception saveEx)
                        {
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像异常：{0}", saveEx.ToString(), barcode1));
                        }
                    }

                }
            }
        }

        #region 获取接口配置信息
        /// <summary>
        /// 获取接口配置信息
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> InitWebServiceConfig()
        {
            string appBaseStr = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // The file is re-read on every call. A missing element, a disabled service or any
            // exception returns null. Blank keys are skipped, and the first of duplicate keys
            // wins.
            var configPath = appBaseStr + "easwebserviceconfig.xml";
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(configPath);
                if (doc != null)
                {
                    XmlNode xn = doc.SelectSingleNode("integrate");
                    if (xn != null)
                    {
                        XmlNode childNode = xn.SelectSingleNode("webservice");
                        if (childNode != null && childNode.Attributes["enabled"] != null &&
                            Convert.ToBoolean(childNode.Attributes["enabled"].Value))
                        {
                            XmlNode paramNode = childNode.SelectSingleNode("parameters");
                            if (paramNode != null)
                            {
                                var returnDict = new Dictionary<string, string>();
                                foreach (XmlNode iteamNode in paramNode)
                                {
                                    string key = (iteamNode.Attributes["key"] != null)
                                        ? Convert.ToString(iteamNode.Attributes["key"].Value)
                                        : string.Empty;
                                    string value = (iteamNode.Attributes["value"] != null)
                                        ? Convert.ToString(iteamNode.Attributes["value"].Value)
                                        : string.Empty;
                                    if (!string.IsNullOrWhiteSpace(key))
                                    {
                                        if (returnDict.ContainsKey(key) == false)
                                            returnDict.Add(key, value);
                                    }
                                }
                                return returnDict;
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region HMAcSHA1安全算法

        private string Sign(long timestamp)
        {
            var webConfig = this.InitWebServiceConfig();
            // A config lacking ak or sk throws KeyNotFoundException here, and a null config throws
            // NullReferenceException; inside TransPDF both reach the catch, which queues the id.
            if (webConfig["ak"] == null || webConfig["sk"] == null)
            {
                return string.Empty;
            }

            string access_key = webConfig["ak"].ToString();

            string secret_key = webConfig["sk"].ToString();
            var str = new StringBuilder();
            str.Append(string.Format("\ntimestamp:{0}", timestamp));
            var key = Encoding.UTF8.GetBytes(secret_key);
            var hmac = new HMACSHA1(key);
            // The signature is the Base64 HMAC-SHA1 of a newline plus timestamp:<ms>, keyed with
            // the UTF-8 bytes of sk; the header value is ak, a colon, then that signature.
            string sign1 = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(str.ToString())));
            return (string.Format("{0}:{1}", access_key, sign1));
        }

        private long getTimeStamp()
        {
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime endTime = DateTime.Now;
            // Milliseconds from a 1970-01-01 start on the local clock: ticks are 100 ns, so 10000
            // ticks make one millisecond.
            return (endTime.Ticks - startTime.Ticks) / 10000;
        }
        #endregion
    }
}
