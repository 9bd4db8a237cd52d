using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.InvoiceZT
{
    /// <summary>
    /// One blue (positive) e-invoice request as JnlDataTimer builds it from a receipt: the request
    /// serial number (FPQQLSH), the invoice kind, the buyer, the total with tax (JSHJ), the remark,
    /// the issuing organisation's code and the lines.
    /// </summary>
    public class ZTInvoice
    {
        public string FPQQLSH { get; set; }
        public string FPLX { get; set; }
        public string GMF_NSRSBH { get; set; }
        public string GMF_MC { get; set; }
        public string GMF_DZDH { get; set; }
        public string GMF_YHZH { get; set; }
        public double JSHJ { get; set; }
        public string BZ { get; set; }
        public string ORGCODE { get; set; }
        public List<ZTInvoiceItem> InvoiceItems { get; set; }
    }

    /// <summary>An invoice line: item name, quantity and amount with tax.</summary>
    public class ZTInvoiceItem
    {
        public string XMMC { get; set; }
        public int XMSL { get; set; }
        public double XMJSHJ { get; set; }
    }

    /// <summary>Whom the platform tells of the invoice (by SMS and e-mail), for the request flowId (the invoice's FPQQLSH).</summary>
    public class UserData
    {
        public string tel { get; set; }
        public string title { get; set; }
        public string flowId { get; set; }
        public string content { get; set; }
        public string email { get; set; }
    }

    /// <summary>
    /// The e-invoice platform's client: issues blue invoices through its JSON interface. Its
    /// settings come from ZTInvoiceConfig.xml beside the binaries (integrate/webservice/parameters,
    /// as the plug-in's other interface files): Url, AppID, AppSecret, and DefaultOrgCode,
    /// IsAutoAudit and KpItemNameField, which JnlDataTimer reads.
    /// </summary>
    public class ZTElecInvoice
    {
        static Dictionary<string, string> config;
        static readonly object configLock = new object();

        readonly bool isAutoAudit;

        /// <summary>A client that asks the platform to audit the invoices it issues at once (true) or to hold them for audit.</summary>
        public ZTElecInvoice(bool isAutoAudit)
        {
            this.isAutoAudit = isAutoAudit;
        }

        /// <summary>The issuing organisation's code for every invoice; empty when each receipt's organisation gives it.</summary>
        public static string DefaultOrgCode { get { return Setting("DefaultOrgCode"); } }

        /// <summary>"1" when invoices are audited as they are issued, "0" when they wait for audit.</summary>
        public static string IsAutoAudit { get { return Setting("IsAutoAudit"); } }

        /// <summary>The toll item's column that holds the name an invoice line takes.</summary>
        public static string KpItemNameField { get { return Setting("KpItemNameField"); } }

        /// <summary>
        /// Sends the invoices, and whom to tell of each, to the platform's blue-invoice interface.
        /// True when the platform issued them (code "0000"); otherwise errMsg holds its code and
        /// message, or the failure of the call.
        /// </summary>
        public bool GenerateBlueInvoice(List<ZTInvoice> invoices, List<UserData> users, out string errMsg)
        {
            errMsg = "";
            try
            {
                string data = JsonConvert.SerializeObject(new { autoAudit = isAutoAudit ? "1" : "0", invoices = invoices, users = users });
                string body = JsonConvert.SerializeObject(new { appId = Setting("AppID"), sign = Config.MD5(Setting("AppID") + data + Setting("AppSecret")).ToLower(), data = data });
                ZTLogHelper.Write("ZTInvoiceLog", "blueInvoice:" + data);
                string reply = Post(Setting("Url").TrimEnd('/') + "/invoice/blue", body);
                ZTLogHelper.Write("ZTInvoiceLog", "reply:" + reply);
                BaseResult result = JsonConvert.DeserializeObject<BaseResult>(reply);
                if (result != null && result.code == "0000")
                    return true;
                errMsg = result == null ? reply : string.Format("[{0}]{1}", result.code, result.msg);
                return false;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        static string Post(string url, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = 60000;
            byte[] data = Encoding.UTF8.GetBytes(body);
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // The platform answers a refused request with an error status and its JSON reply.
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>A setting of ZTInvoiceConfig.xml, read once for the process; "" when absent.</summary>
        static string Setting(string key)
        {
            lock (configLock)
            {
                if (config == null)
                {
                    var read = new Dictionary<string, string>();
                    string file = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "ZTInvoiceConfig.xml";
                    if (File.Exists(file))
                    {
                        XmlDocument doc = new XmlDocument { XmlResolver = null };
                        doc.Load(file);
                        XmlNode service = doc.SelectSingleNode("integrate/webservice");
                        if (service != null && service.Attributes["enabled"] != null && Convert.ToBoolean(service.Attributes["enabled"].Value))
                            foreach (XmlNode node in service.SelectNodes("parameters/add"))
                                if (node.Attributes["key"] != null && !read.ContainsKey(node.Attributes["key"].Value))
                                    read[node.Attributes["key"].Value] = node.Attributes["value"] == null ? "" : node.Attributes["value"].Value;
                    }
                    config = read;
                }
                return config.TryGetValue(key, out string value) ? value : "";
            }
        }
    }
}
