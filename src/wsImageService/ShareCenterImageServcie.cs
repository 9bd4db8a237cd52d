using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Jallevex.ExtendPort.Data.ShareCenter;

namespace Jallevex.ExtendPort.Data.wsImageService
{
    /// <summary>
    /// Client of the image system's new interface (the CMGImageUrl parameter of
    /// easwebserviceconfig.xml): each operation posts JSON to the base address plus its own path
    /// and reads the reply {"code":"Y"|"N","message":...,"body":...}. Attachments are deleted with
    /// DELETE on {base}/attach/{attachid}, the same request NORMEDORHelper retries from the
    /// transfer stack. A call that gets no reply, or a reply that is not that JSON, gives code "N"
    /// with the reason in message.
    /// </summary>
    public static class ShareCenterImageServcie
    {
        /// <summary>Opens a scan for the image number in json (a ScanRequest); body true when the scan may go ahead.</summary>
        public static NewImageServiceResult Scan(string url, string json)
        {
            return Post(url, "/scan", json);
        }

        /// <summary>Address of the viewer for imageNo, in body.</summary>
        public static NewImageServiceResult View(string url, string userCode, string imageNo)
        {
            return Post(url, "/view", JsonConvert.SerializeObject(new { barcode = imageNo, userCode = userCode }));
        }

        /// <summary>Discards the images held under imageNo.</summary>
        public static NewImageServiceResult Delete(string url, string userCode, string imageNo)
        {
            return Post(url, "/delete", JsonConvert.SerializeObject(new { barcode = imageNo, userCode = userCode }));
        }

        /// <summary>Sets the scan status of an image number (json is a ScanStatusRequest: RESCAN or SUPPLEMENT).</summary>
        public static NewImageServiceResult UpdateScanStatus(string url, string json)
        {
            return Post(url, "/scanStatus", json);
        }

        /// <summary>Closes imageNo to further uploads.</summary>
        public static NewImageServiceResult FobidImageUpload(string url, string imageNo)
        {
            return Post(url, "/forbidUpload", JsonConvert.SerializeObject(new ScanRequest<string>(imageNo)));
        }

        /// <summary>Deletes the attachment at url + path (path is "/{attachid}").</summary>
        public static NewImageServiceResult DeletePdfFiles(string url, string path)
        {
            string address = url + path;
            string reply;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
                request.Method = "DELETE";
                request.Timeout = 30000;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    reply = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                return new NewImageServiceResult { code = "N", message = string.Format("影像服务请求失败：{0}，地址{1}", ex.Message, address) };
            }
            return Read(address, reply);
        }

        static NewImageServiceResult Post(string url, string path, string json)
        {
            string address = url.TrimEnd('/') + path;
            // HttpInvoke logs a failed request and gives "", which Read turns into code "N".
            return Read(address, HttpPostUtil.HttpInvoke(address, "POST", json));
        }

        static NewImageServiceResult Read(string address, string reply)
        {
            if (string.IsNullOrWhiteSpace(reply))
                return new NewImageServiceResult { code = "N", message = "影像服务无响应，地址" + address };
            try
            {
                NewImageServiceResult result = JsonConvert.DeserializeObject<NewImageServiceResult>(reply);
                if (result != null && !string.IsNullOrEmpty(result.code))
                    return result;
            }
            catch (JsonException)
            {
            }
            return new NewImageServiceResult { code = "N", message = string.Format("影像服务返回无法识别：{0}，地址{1}", reply, address) };
        }
    }

    /// <summary>Reply of the image system's new interface: code "Y" on success, else message says why.</summary>
    public class NewImageServiceResult
    {
        public string code { get; set; }

        public string message { get; set; }

        /// <summary>A flag (scan), an address (view), or nothing.</summary>
        public object body { get; set; }
    }

    /// <summary>Request naming one image number.</summary>
    public class ScanRequest<T>
    {
        public ScanRequest(T barcode)
        {
            this.barcode = barcode;
        }

        public T barcode { get; set; }
    }

    /// <summary>Request setting the scan status (RESCAN, SUPPLEMENT) of one image number.</summary>
    public class ScanStatusRequest<T1, T2>
    {
        public ScanStatusRequest(T1 barcode, T2 status)
        {
            this.barcode = barcode;
            this.status = status;
        }

        public T1 barcode { get; set; }

        public T2 status { get; set; }
    }
}
