/*
 * Works off a queue of stored image-platform requests: every record of entity 2275324 with
 * IsTrans=0 is replayed, and its outcome is written back to it. Records are handled by the first
 * test they pass. A URL containing uploadAttachBatchSort posts the stored JSON unchanged.
 * RequestMethod DELETE removes the matching attachment record. Any other record is a single-file
 * multipart upload of a PDF fetched from DownLoadUrl. Every request carries a millisecond
 * timestamp header and an authorization header from Sign, which re-reads the ak and sk keys
 * through InitWebServiceConfig on each call. Successful uploads add attachment records of entity
 * 2275314, while rejections leave IsTrans unchanged and store the reason in RequestResult.
 */
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class NORMEDORHelper : RuntimeBusiLogic
    {
        /// <summary>
        /// 传送PDF实现
        /// </summary>
        public void TransStackPDF()
        {
            // Loads all records still marked IsTrans=0 in one query and sends them one at a time,
            // in the order the query returns them.
            var objColl = EntityObjectFactory.GetInstance(this.Context, 2275324).Find("IsTrans=0");
            foreach (EntityObject item in objColl)
            {
                var requestMethod = item.GetProperty("RequestMethod").ToString();
                var requestUrl = item.GetProperty("RequestUrl").ToString();

                // The URL is tested before RequestMethod, so a batch-upload URL takes this branch
                // whatever method is stored.
                if (requestUrl.Contains("uploadAttachBatchSort"))
                {
                    var requestJsonStr = item.GetProperty("RequestCotent").ToString();
                    // Parsed only for its barcode, which labels the log lines; the body sent below
                    // is the stored JSON text itself.
                    var request = JsonConvert.DeserializeObject<UploadRequest>(requestJsonStr);

                    try
                    {
                        var req = (WebRequest.Create(requestUrl) as HttpWebRequest)!;
                        req.AllowAutoRedirect = true;
                        var timestamp = getTimeStamp();
                        req.Method = "POST";
                        req.Timeout = 30000;
                        req.ContentType = "application/json";
                        // Sign must receive the same timestamp value as this header, because the
                        // signature is computed over that value.
                        req.Headers.Add("timestamp", timestamp.ToString());
                        req.Headers.Add("authorization", Sign(timestamp));
                        
                        #region 添加Post 参数
                        // The stored JSON is sent byte for byte as UTF-8, and ContentLength has to
                        // be set before GetRequestStream is called.
                        var reqCotent = item.GetProperty("RequestCotent").ToString();
                        byte[] data = Encoding.GetEncoding("UTF-8").GetBytes(reqCotent);
                        req.ContentLength = data.Length;
                        Stream reqStream = req.GetRequestStream();
                        reqStream.Write(data, 0, data.Length);
                        reqStream.Close();
                        #endregion

                        // GetResponse throws WebException for error HTTP statuses, so such replies
                        // reach the catch rather than the code test.
                        HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                        string resultDesc;
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding("utf-8")))
                        {
                            resultDesc = sr.ReadToEnd();
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案传送PDF影像返回结果：{0}", resultDesc));
                        }
                        resp.Close();

                        // A batch reply carries a list of attachments in body, unlike the single
                        // object that YXResult expects.
                        var yxresult = JsonConvert.DeserializeObject<YXresultTwo>(resultDesc);

                        if (yxresult.code == "Y")
                        {
                            var factory = EntityObjectFactory.GetInstance(this.Context, 2275314);
                            // One attachment record is created per returned entry, each pointing
                            // at the same invoice, entity and bill; an empty list creates none,
                            // yet the queue record is still marked sent.
                            foreach (var bode in yxresult.body)
                            {
                                var yinxinObj = factory.CreateObject();
                                yinxinObj.SetProperty("VATInvoiceID", item.GetProperty("VATInvoiceID"));
                                yinxinObj.SetProperty("YXURL", bode.url);
                                yinxinObj.SetProperty("YXResult", true);
                                yinxinObj.SetProperty("YXAttachID", bode.attachid);
                                yinxinObj.SetProperty("EntityID", item.GetProperty("EntityID"));
                                yinxinObj.SetProperty("BillID", item.GetProperty("BillID"));
                            }
                            item.SetProperty("IsTrans", true);
                            item.SetProperty("TransDate", DateTime.Now);
                            // Called once after the loop, so the new attachment records and the
                            // IsTrans change go out in the same save.
                            this.Context.SaveChanges();
                        }
                        else
                        {
                            // For any code other than Y, IsTrans is left as it was and only the
                            // time and the platform message are written, so the record stays
                            // pending.
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像异常：{0}", yxresult.message, request.barcode));
                            item.SetProperty("TransDate", DateTime.Now);
                            item.SetProperty("RequestResult", yxresult.message);
                            this.Context.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Network, HTTP-status and parse errors all land here, and the full
                        // exception text becomes RequestResult.
                        LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像异常：{0}", ex.ToString(), request.barcode));
                        item.SetProperty("TransDate", DateTime.Now);
                        item.SetProperty("RequestResult", ex.ToString());
                        this.Context.SaveChanges();
                    }
                }
                else if (requestMethod == "DELETE")
                {
                    try
                    {

                        // A delete sends no body but carries the same timestamp and authorization
                        // headers as an upload.
                        var timestamp = getTimeStamp();
                        var req = (WebRequest.Create(requestUrl) as HttpWebRequest);
                        req.Method = "DELETE";
                        req.Timeout = 30000;
                        req.Headers.Add("timestamp", timestamp.ToString());
                        req.Headers.Add("authorization", Sign(timestamp));
                        
                        HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                        string resultDesc;
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding("utf-8")))
                        {
                            resultDesc = sr.ReadToEnd();
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案删除影像返回结果：{0}", resultDesc));
                        }
                        resp.Close();
                        // A delete reply uses the single-object shape; only code and message are
                        // read from it.
                        var result = JsonConvert.DeserializeObject<YXResult>(resultDesc);
                        if (result.code == "Y")
                        {
                            item.SetProperty("IsTrans", true);
                            item.SetProperty("TransDate", DateTime.Now);
                            // The attachment id is the last path segment: a URL ending in
                            // /attach/A1 gives A1, while one ending in a slash gives an empty
                            // string and matches nothing.
                            var urlInfo = requestUrl.Split('/');
                            if (urlInfo.Length > 0)
                            {
                                var attachId = urlInfo[urlInfo.Length - 1];
                                // Only the first attachment record carrying that id is removed.
                                var transInfo = EntityObjectFactory.GetInstance(this.Context, 2275314).FindFirst("YXAttachID={0}", attachId);
                                if (transInfo != null)
                                {
                                    transInfo.Delete();
                                    this.Context.SaveChanges();
                                }

                            }
                        }
                        else
                        {
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案删除影像异常：{0}", result.message));
                            item.SetProperty("TransDate", DateTime.Now);
                            item.SetProperty("RequestResult", result.message);
                            this.Context.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Write("VALNONEXlog", string.Format("电子会计档案删除影像异常：{0}", ex.ToString()));
                        item.SetProperty("TransDate", DateTime.Now);
                        item.SetProperty("RequestResult", ex.ToString());
                        this.Context.SaveChanges();
                    }
                }
                else
                {
                    // Any other record is a single-file upload; SavePDFUrl caches the local copy,
                    // so a later retry does not download the file again.
                    var oriPDFUrl = item.GetProperty("SavePDFUrl").ToString();
                    var request = JsonConvert.DeserializeObject<Content>(item.GetProperty("RequestCotent").ToString());

                    // Download only when no local copy has been recorded yet.
                    if (string.IsNullOrEmpty(oriPDFUrl))
                    {
                        var downUrl = item.GetProperty("DownLoadUrl").ToString();
                        // The CMHKPDFDownLoad folder sits under the parent of the application base
                        // directory, or one level higher when that folder ends in bin, so files
                        // stay outside the bin folder.
                        var str = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;
                        if (str.ToLower().EndsWith("bin"))
                        {
                            str = Directory.GetParent(str).FullName;
                        }
                        var path = str + "\\CMHKPDFDownLoad";
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        try
                        {
                            //下载pdf
                            WebRequest request2 = WebRequest.Create(downUrl);
                            request2.Method = "GET";
                            byte[] data;
                            // A GUID with hyphens removed (32 hex digits) names the file, so
                            // repeated downloads do not overwrite each other.
                            var pdfName = Guid.NewGuid().ToString().Replace("-", "") + ".pdf";

                            var pdfPath = Path.Combine(path, pdfName);
                            using (WebResponse response = request2.GetResponse())
                            {
                                // ContentLength is -1 when the server sends no length, and the
                                // buffer then falls back to 4096 bytes; a known length such as
                                // 200000 sizes the buffer to the whole file, while the loop still
                                // reads until Read returns 0.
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

                                item.SetProperty("SavePDFUrl", pdfPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案下载影像异常：{0}", ex.ToString()));
                        }
                    }
                    // Re-read after the download attempt: a failed download leaves the path empty,
                    // so the upload is skipped and neither TransDate nor RequestResult is written
                    // for this record.
                    oriPDFUrl = item.GetProperty("SavePDFUrl").ToString();
                    if (!string.IsNullOrEmpty(oriPDFUrl))
                    {
                        try
                        {
                            //pdf信息
                            var pdfName = Path.GetFileName(oriPDFUrl);
                            #region 请求参数
                            var req = (WebRequest.Create(requestUrl) as HttpWebRequest);
                            req.AllowAutoRedirect = true;
                            var timestamp = getTimeStamp();
                            req.KeepAlive = true;
                            req.Method = "POST";
                            req.Timeout = 30000;
                            // The boundary is 15 hyphens plus the current tick count in hex, and
                            // the delimiter lines in the body add two more hyphens in front.
                            var boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
                            req.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
                            req.Headers.Add("timestamp", timestamp.ToString());
                            req.Headers.Add("authorization", Sign(timestamp));
                            byte[] boundaryBytes = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                            byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                            // Each text field opens with CRLF and a boundary line, which also
                            // closes the part before it, so the file bytes need no trailing CRLF
                            // of their own.
                            string dataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                            string content = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

                            MemoryStream postStream = new MemoryStream();
                            postStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                            //根据服务文档的要求，要塞这么一个参数
                            pdfName = request.barcode + ".pdf";
                            // The file part is named multipartFile, and its filename is the
                            // barcode plus .pdf rather than the local GUID name; barcode B1 is
                            // sent as B1.pdf.
                            byte[] contentBytes = Encoding.UTF8.GetBytes(string.Format(content, "multipartFile", pdfName));
                            postStream.Write(contentBytes, 0, contentBytes.Length);
                            // The whole body is assembled in memory first, so its exact length is
                            // known for ContentLength.
                            using (var fileinfo = new FileStream(oriPDFUrl, FileMode.Open, FileAccess.Read))
                            {
                                byte[] buffer = new byte[1024];
                                int bytesRead = 0;
                                while ((bytesRead = fileinfo.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    postStream.Write(buffer, 0, bytesRead);
                                }
                            }

                            byte[] barcodeByte = Encoding.UTF8.GetBytes(string.Format(dataTemplate, "barcode", request.barcode));
                            postStream.Write(barcodeByte, 0, barcodeByte.Length);
                            // transformStatus is copied unchanged from the stored JSON.
                            byte[] transformStatusByte = Encoding.UTF8.GetBytes(string.Format(dataTemplate, "transformStatus", request.transformStatus));
                            postStream.Write(transformStatusByte, 0, transformStatusByte.Length);

                            //加入结尾
                            postStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                            req.ContentLength = postStream.Length;



                            // With Expect100Continue off, the body is sent without first waiting
                            // for a 100 Continue reply.
                            req.ServicePoint.Expect100Continue = false;
                            System.IO.Stream st = req.GetRequestStream();

                            // Rewind before copying; otherwise Read would start at the end of the
                            // stream and copy nothing.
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
                                LogHelper.Write("VALNONEXlog", string.Format("电子会计档案传送影像返回结果：{0}", resultDesc));
                            }
                            resp.Close();
                            var result = JsonConvert.DeserializeObject<YXResult>(resultDesc);

                            if (result.code == "Y")
                            {
                                // The new attachment record links the queue record's invoice,
                                // entity and bill to the URL and attachment id the platform
                                // returned.
                                var factory = EntityObjectFactory.GetInstance(this.Context, 2275314);
                                var yinxinObj = factory.CreateObject();

                                yinxinObj.SetProperty("VATInvoiceID", item.GetProperty("VATInvoiceID"));
                                yinxinObj.SetProperty("YXURL", result.body.url);
                                yinxinObj.SetProperty("YXResult", true);
                                yinxinObj.SetProperty("YXAttachID", result.body.attachid);

                                yinxinObj.SetProperty("EntityID", item.GetProperty("EntityID"));
                                yinxinObj.SetProperty("BillID", item.GetProperty("BillID"));
                                 
                                item.SetProperty("IsTrans", true);
                                item.SetProperty("TransDate", DateTime.Now);
                                this.Context.SaveChanges();
                            }
                            else
                            {
                                // A rejected upload keeps the local file and SavePDFUrl, so the
                                // next pass uploads the same copy without downloading it again.
                                LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像异常：{0}", result.message, request.barcode));
                                item.SetProperty("TransDate", DateTime.Now);
                                item.SetProperty("RequestResult", result.message);
                                this.Context.SaveChanges();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案{1}传送影像异常：{0}", ex.ToString(), request.barcode));
                            item.SetProperty("TransDate", DateTime.Now);
                            item.SetProperty("RequestResult", ex.ToString());
                            this.Context.SaveChanges();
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
            // easwebserviceconfig.xml is read from the application base folder on every call, and
            // nothing is cached.
            string appBaseStr = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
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
                        // Parameters are returned only when webservice has an enabled attribute
                        // that Convert.ToBoolean reads as true (true or True); a value such as 1
                        // throws, is caught and yields null.
                        if (childNode != null && childNode.Attributes["enabled"] != null &&
                            Convert.ToBoolean(childNode.Attributes["enabled"].Value))
                        {
                            XmlNode paramNode = childNode.SelectSingleNode("parameters");
                            if (paramNode != null)
                            {
                                var returnDict = new Dictionary<string, string>();
                                foreach (XmlNode iteamNode in paramNode)
                                {
                                    // A missing key or value attribute becomes an empty string,
                                    // entries with blank keys are dropped, and for a repeated key
                                    // the first entry wins.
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
                // A missing element, a disabled service or any exception all end in null, with no
                // reason given to the caller.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region HMAcSHA1安全算法

        /// <summary>
        /// Builds the header as ak:signature, where the signature is the Base64 HMAC-SHA1 of a
        /// newline followed by timestamp:&lt;value&gt;, keyed with the UTF-8 bytes of sk. For
        /// timestamp 1000 the signed text is a newline plus timestamp:1000, and the 20-byte digest
        /// encodes to 28 Base64 characters.
        /// </summary>
        private string Sign(long timestamp)
        {
            var webConfig = this.InitWebServiceConfig();
            // A config without an ak key yields an empty authorization header instead of a
            // signature.
            if (!webConfig.ContainsKey("ak") || webConfig["ak"] == null || webConfig["sk"] == null)
            {
                return string.Empty;
            }
 
            string access_key = webConfig["ak"].ToString();
            string secret_key = webConfig["sk"].ToString();
            var str = new StringBuilder();
            str.Append(string.Format("\ntimestamp:{0}", timestamp));
            var key = Encoding.UTF8.GetBytes(secret_key);
            var hmac = new HMACSHA1(key);
            string sign1 = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(str.ToString())));
            return (string.Format("{0}:{1}", access_key, sign1));
        }

        /// <summary>
        /// A tick is 100 ns, so dividing the tick difference by 10000 gives milliseconds: one
        /// second is 10000000 ticks, or 1000. DateTime.Now is local time, so the count runs on the
        /// local clock from a 1970-01-01 start.
        /// </summary>
        private long getTimeStamp()
        {
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime endTime = DateTime.Now;
            return (endTime.Ticks - startTime.Ticks) / 10000;
        }

        #endregion
    }

    /// <summary>
    /// 影像平台传入Json结构，第二步
    /// </summary>
    public class Content
    {
        /// <summary>
        /// 附件名
        /// </summary>
        public string barcode { set; get; }
        /// <summary>
        /// 是否影像转换为PDF
        /// </summary>
        public string transformStatus { set; get; }
    }



    /// <summary>
    /// Reply to a single upload or a delete: code Y means success, and message is what gets logged
    /// and stored when code is anything else.
    /// </summary>
    public class YXResult
    {
        public string code { get; set; }

        public YXResultBode body { get; set; }

        public string message { get; set; }
    }

    /// <summary>
    /// Reply to a batch upload, shaped like YXResult except that body holds one entry per uploaded
    /// attachment.
    /// </summary>
    public class YXresultTwo
    {
        public string code { get; set; }

        public List<YXResultBode> body { get; set; }

        public string message { get; set; }
    }

    /// <summary>
    /// One returned attachment: its platform id, later matched on delete, and its URL.
    /// </summary>
    public class YXResultBode
    {

        public string attachid { get; set; }

        public string url { get; set; }
    }

    /// <summary>
    /// Shape of the stored batch-upload JSON, of which only barcode is read here; the attachment
    /// list binds to the JSON key attchments, spelled as the property is.
    /// </summary>
    public class UploadRequest
    {
        public string barcode { get; set; }

        public attachments attchments { get; set; }
    }
    public class attachments
    {
        /// <summary>
        /// combine keeps the value N when the JSON leaves it out.
        /// </summary>
        public string combine { get; set; } = "N";
        public string downloadUrl { get; set; }

        public string transformStatus { get; set; }

        public string sort { get; set; }
    }
}
