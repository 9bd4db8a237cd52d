// Stand-in for the image system the share centre scans and views bill images in: its old SOAP
// interface ImageServicesInterface (document/literal, namespace http://tempuri.org/) and its new
// JSON interface (POST {base}/scan, /view, /delete, /scanStatus, /forbidUpload, replying
// {"code","message","body"}; DELETE {base}/attach/{attachid}), and its archive uploads (a signed
// multipart POST {base}/attach of one PDF, and POST .../uploadAttachBatchSort of download
// addresses). It keeps the images by image number, the attachments by attachid, and every call;
// the images and attachments it holds at the start come from the data file ("outside" section
// "image": images with imageNo, status, forbidden and files; attachments with attachid and file).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>The images held under one image number.</summary>
    public class ImageRecord
    {
        public string ImageNo { get; set; }
        /// <summary>SCAN after a scan, STORED after a hand-over of attachments, then RESCAN or SUPPLEMENT.</summary>
        public string Status { get; set; }
        /// <summary>Set by forbidUpload: no more scans or status changes.</summary>
        public bool Forbidden { get; set; }
        /// <summary>Download addresses of the attachments handed over by EAMCheckDataAndStorage.</summary>
        public List<string> Files { get; } = new List<string>();
    }

    /// <summary>One call: the operation, the image number it named, the request as received and the reply.</summary>
    public class ImageCall
    {
        public string Operation { get; set; }
        public string ImageNo { get; set; }
        public string Request { get; set; }
        /// <summary>Y or N for the JSON routes; the returned value (or the fault text) for SOAP.</summary>
        public string Code { get; set; }
        public string Reply { get; set; }
    }

    public class ImageService : IOutsideSystem
    {
        public const string Ns = "http://tempuri.org/";

        static readonly string[] ScanStatuses = { "RESCAN", "SUPPLEMENT" };

        readonly object gate = new object();
        readonly string accessKey, secretKey;
        int lastAttach;

        /// <summary>With a key pair, an archive upload must be signed with it (headers timestamp and authorization).</summary>
        public ImageService(string accessKey = null, string secretKey = null)
        {
            this.accessKey = accessKey;
            this.secretKey = secretKey;
        }

        public string Name { get { return "image"; } }

        public Dictionary<string, ImageRecord> Images { get; } = new Dictionary<string, ImageRecord>();
        /// <summary>Attachments by attachid (file name as value): what DELETE {base}/attach/{attachid} removes.</summary>
        public Dictionary<string, string> Attachments { get; } = new Dictionary<string, string>();
        public List<ImageCall> Calls { get; } = new List<ImageCall>();

        /// <summary>Holds the images and attachments of the data file's part for it (null: none), and forgets its calls.</summary>
        public ImageService Load(JToken data)
        {
            lock (gate)
            {
                Images.Clear(); Attachments.Clear(); Calls.Clear();
                lastAttach = 0;
                foreach (JObject i in (data?["images"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    ImageRecord image = Image(Text(i, "imageNo"), Text(i, "status"));
                    image.Forbidden = (bool?)i["forbidden"] ?? false;
                    image.Files.AddRange((i["files"] as JArray ?? new JArray()).Select(f => (string)f));
                }
                foreach (JObject a in (data?["attachments"] as JArray ?? new JArray()).OfType<JObject>())
                    Attachments[Text(a, "attachid")] = Text(a, "file");
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            // Addresses handed out (view, scan page) are on the base address the request came to.
            string host = request.Headers == null ? null : request.Headers["Host"];
            string baseUrl = "http://" + (string.IsNullOrEmpty(host) ? "127.0.0.1" : host) + "/" + Name;
            SoapCall call = SoapCall.Parse(request.Body);
            lock (gate)
            {
                if (call != null)
                    AnswerSoap(request, call, baseUrl);
                else
                    AnswerJson(request, baseUrl);
            }
        }

        #region old interface (SOAP)

        void AnswerSoap(ServiceRequest request, SoapCall call, string baseUrl)
        {
            ImageCall record = new ImageCall { Operation = call.Method, Request = request.Body };
            Calls.Add(record);
            if (call.Namespace != Ns)
            {
                SoapFault(request, record, "Client", "Unknown namespace '" + call.Namespace + "'");
                return;
            }
            string value;
            switch (call.Method)
            {
                case "GetScanHomeUrl":
                    {
                        string user = call.Part("user"), system = call.Part("systemName");
                        if (string.IsNullOrEmpty(user)) { SoapFault(request, record, "Client", "user is required"); return; }
                        value = baseUrl + "/scanhome?user=" + Uri.EscapeDataString(user)
                            + "&system=" + Uri.EscapeDataString(system ?? "")
                            + "&pos=" + Uri.EscapeDataString(call.Part("imagePos") ?? "")
                            + "&lang=" + Uri.EscapeDataString(call.Part("language") ?? "")
                            + "&showAnnotation=" + Flag(call, "allowShowAnnotation")
                            + "&hideMask=" + Flag(call, "allowHideMask")
                            + "&editAnnotationMask=" + Flag(call, "allowEditAnnotationMask");
                        break;
                    }
                case "GetViewUrl":
                    // An image number holding nothing has no viewer: "".
                    record.ImageNo = call.Part("imageNo") ?? "";
                    value = Images.ContainsKey(record.ImageNo) ? ViewUrl(baseUrl, record.ImageNo) : "";
                    break;
                case "DestroyBillImage":
                    record.ImageNo = call.Part("imageNo") ?? "";
                    value = Images.Remove(record.ImageNo) ? "1" : "0";
                    break;
                case "EAMCheckDataAndStorage":
                    {
                        JObject o;
                        try { o = JObject.Parse(call.Part("data") ?? ""); }
                        catch (JsonException ex) { SoapFault(request, record, "Client", "data is not JSON: " + ex.Message); return; }
                        record.ImageNo = Text(o, "ImageNo");
                        if (record.ImageNo == "") { SoapFault(request, record, "Client", "ImageNo is required"); return; }
                        ImageRecord image = Image(record.ImageNo, "STORED");
                        JArray files = o["Files"] as JArray ?? new JArray();
                        foreach (JObject file in files.OfType<JObject>())
                        {
                            string url = Text(file, "Url");
                            if (url != "" && !image.Files.Contains(url)) image.Files.Add(url);
                        }
                        // The number of attachments now held under the image number.
                        value = image.Files.Count.ToString();
                        break;
                    }
                default:
                    SoapFault(request, record, "Client", "No such operation '" + call.Method + "'");
                    return;
            }
            record.Code = value;
            record.Reply = value;
            request.Reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<" + call.Method + "Response xmlns=\"" + Ns + "\"><" + call.Method + "Result>" + SecurityElement.Escape(value)
                + "</" + call.Method + "Result></" + call.Method + "Response></soap:Body></soap:Envelope>";
        }

        static void SoapFault(ServiceRequest request, ImageCall record, string code, string text)
        {
            record.Code = text;
            record.Reply = text;
            request.Status = 500;
            request.Reply = Soap.Fault(code, text);
        }

        static string Flag(SoapCall call, string name)
        {
            bool value;
            return bool.TryParse(call.Part(name), out value) && value ? "true" : "false";
        }

        #endregion

        #region new interface (JSON)

        void AnswerJson(ServiceRequest request, string baseUrl)
        {
            string path = request.Path.TrimEnd('/');
            string operation = path.Substring(path.LastIndexOf('/') + 1);
            request.ReplyContentType = "application/json; charset=utf-8";

            if (request.HttpMethod == "DELETE" && path.Contains("/attach/"))
            {
                ImageCall deleting = new ImageCall { Operation = "deleteAttach", ImageNo = operation, Request = request.Path };
                Calls.Add(deleting);
                Reply(request, deleting, Attachments.Remove(operation)
                    ? Result("Y", "附件" + operation + "已删除", new JObject { ["attachid"] = operation })
                    : Result("N", "附件" + operation + "不存在", null));
                return;
            }

            if (request.HttpMethod == "POST" && (operation == "attach" || operation == "uploadAttachBatchSort"))
            {
                ImageCall uploading = new ImageCall { Operation = operation, Request = request.Body };
                Calls.Add(uploading);
                Reply(request, uploading, operation == "attach" ? Attach(request, baseUrl) : AttachBatch(request, baseUrl));
                return;
            }

            string[] operations = { "scan", "view", "delete", "scanStatus", "forbidUpload" };
            if (!operations.Contains(operation))
            {
                request.Status = 404;
                request.ReplyContentType = "text/plain; charset=utf-8";
                request.Reply = "no image operation at " + request.Path;
                return;
            }
            ImageCall record = new ImageCall { Operation = operation, Request = request.Body };
            Calls.Add(record);
            if (request.HttpMethod != "POST")
            {
                Reply(request, record, Result("N", operation + "只接受POST请求", null));
                return;
            }
            JObject o;
            try { o = JObject.Parse(request.Body ?? ""); }
            catch (JsonException ex) { Reply(request, record, Result("N", "请求不是合法的JSON：" + ex.Message, null)); return; }
            record.ImageNo = Text(o, "barcode");
            if (record.ImageNo == "") { Reply(request, record, Result("N", "缺少影像编号barcode", null)); return; }

            string no = record.ImageNo;
            ImageRecord image;
            Images.TryGetValue(no, out image);
            JObject result;
            switch (operation)
            {
                case "scan":
                    // A number closed to uploads answers Y with body false: the scan may not go ahead.
                    if (image != null && image.Forbidden)
                        result = Result("Y", "影像编号" + no + "已禁止上传", false);
                    else
                    {
                        Image(no, "SCAN");
                        result = Result("Y", "影像编号" + no + "可以扫描", true);
                    }
                    break;
                case "view":
                    result = image == null ? Unknown(no) : Result("Y", "ok", ViewUrl(baseUrl, no));
                    break;
                case "delete":
                    if (image == null)
                        result = Unknown(no);
                    else
                    {
                        Images.Remove(no);
                        result = Result("Y", "影像编号" + no + "已废弃", no);
                    }
                    break;
                case "scanStatus":
                    {
                        string status = Text(o, "status").ToUpperInvariant();
                        if (!ScanStatuses.Contains(status))
                            result = Result("N", "不支持的扫描状态：" + Text(o, "status"), null);
                        else if (image == null)
                            result = Unknown(no);
                        else if (image.Forbidden)
                            result = Result("N", "影像编号" + no + "已禁止上传", null);
                        else
                        {
                            image.Status = status;
                            result = Result("Y", "影像编号" + no + "扫描状态为" + status, status);
                        }
                        break;
                    }
                default: // forbidUpload
                    if (image == null)
                        result = Unknown(no);
                    else
                    {
                        image.Forbidden = true;
                        result = Result("Y", "影像编号" + no + "已禁止上传", no);
                    }
                    break;
            }
            Reply(request, record, result);
        }

        /// <summary>One PDF in the part multipartFile, filed under the part barcode; the reply's body names the new attachment.</summary>
        JObject Attach(ServiceRequest request, string baseUrl)
        {
            string refused = Unsigned(request);
            if (refused != null) return Result("N", refused, null);
            Match boundary = Regex.Match(request.ContentType ?? "", "boundary=(.+)$");
            if (!boundary.Success) return Result("N", "请求不是multipart/form-data", null);
            var parts = new Dictionary<string, string>();
            foreach (string part in request.Body.Split(new[] { "--" + boundary.Groups[1].Value.Trim() }, StringSplitOptions.None))
            {
                Match head = Regex.Match(part, "name=\"([^\"]+)\"[^\r\n]*\r\n(?:[^\r\n]+\r\n)*\r\n");
                if (head.Success) parts[head.Groups[1].Value] = part.Substring(head.Index + head.Length).TrimEnd('\r', '\n');
            }
            string barcode, file;
            if (!parts.TryGetValue("barcode", out barcode) || barcode.Trim() == "") return Result("N", "缺少档案编号barcode", null);
            if (!parts.TryGetValue("multipartFile", out file) || !file.StartsWith("%PDF")) return Result("N", "档案" + barcode + "的附件不是PDF", null);
            return Result("Y", "ok", NewAttachment(barcode.Trim(), baseUrl));
        }

        /// <summary>Download addresses filed under a barcode (UploadRequest); the body lists one attachment for each.</summary>
        JObject AttachBatch(ServiceRequest request, string baseUrl)
        {
            string refused = Unsigned(request);
            if (refused != null) return Result("N", refused, null);
            JObject o;
            try { o = JObject.Parse(request.Body ?? ""); }
            catch (JsonException ex) { return Result("N", "请求不是合法的JSON：" + ex.Message, null); }
            string barcode = Text(o, "barcode");
            string download = o["attchments"] is JObject a ? Text(a, "downloadUrl") : "";
            if (barcode == "" || download == "") return Result("N", "缺少档案编号或下载地址", null);
            return Result("Y", "ok", download.Split(',').Select(u => NewAttachment(barcode, baseUrl)).ToList());
        }

        JObject NewAttachment(string barcode, string baseUrl)
        {
            string id;
            do id = "A" + (++lastAttach); while (Attachments.ContainsKey(id));
            Attachments[id] = barcode + ".pdf";
            Image(barcode, "STORED").Files.Add(id);
            return new JObject { ["attachid"] = id, ["url"] = baseUrl + "/attach/" + id };
        }

        /// <summary>Null when the request carries the key pair's signature of its timestamp (or no key pair is set), else why not.</summary>
        string Unsigned(ServiceRequest request)
        {
            if (accessKey == null) return null;
            string timestamp = request.Headers["timestamp"], authorization = request.Headers["authorization"];
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey)))
            {
                string expected = accessKey + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("\ntimestamp:" + timestamp)));
                return timestamp != null && authorization == expected ? null : "签名无效";
            }
        }

        static void Reply(ServiceRequest request, ImageCall record, JObject result)
        {
            record.Code = (string)result["code"];
            record.Reply = result.ToString(Formatting.None);
            request.Reply = record.Reply;
        }

        static JObject Result(string code, string message, object body)
        {
            return new JObject { ["code"] = code, ["message"] = message, ["body"] = body == null ? JValue.CreateNull() : JToken.FromObject(body) };
        }

        static JObject Unknown(string imageNo)
        {
            return Result("N", "影像编号" + imageNo + "不存在", null);
        }

        #endregion

        ImageRecord Image(string imageNo, string status)
        {
            ImageRecord image;
            if (!Images.TryGetValue(imageNo, out image))
            {
                image = new ImageRecord { ImageNo = imageNo, Status = status };
                Images.Add(imageNo, image);
            }
            return image;
        }

        static string ViewUrl(string baseUrl, string imageNo)
        {
            return baseUrl + "/view/" + Uri.EscapeDataString(imageNo);
        }

        static string Text(JObject o, string name)
        {
            JToken t = o[name];
            return t == null || t.Type == JTokenType.Null ? "" : ((string)t ?? "").Trim();
        }
    }
}
