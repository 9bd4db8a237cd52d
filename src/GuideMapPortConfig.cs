/*
 * Reads the key/value parameters of the GuidConvertPort section in GuideMapConfig.xml and keeps
 * them in a static dictionary shared by all instances. The public GetPortConfig calls the private
 * overload only while the cache is null and otherwise returns the cached dictionary. The private
 * overload parses the XML. It returns the parameters, or null when the section is missing or off,
 * or a dictionary holding only a Message entry when loading fails.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Web.Services;

using System.Security.Cryptography;
using System.Xml;
using System.Net.Mail;
using System.Net.Sockets;
using System.Management;

using System.Data.SqlClient;

using Jallevex.Framework;
using Jallevex.Common.Log;
using Jallevex.MetaData;
using Jallevex.Core;
using Jallevex.BusinessObject;

using Jallevex.Runtime.BusiLogic;
using System.Transactions;

using System.Runtime.Serialization.Formatters.Binary;

using Jallevex.ExportFinance.Data;


namespace Jallevex.ExtendPort.Data
{
    class GuideMapPortConfig:RuntimeBusiLogic
    {
        /// <summary>
        /// Shared by every instance in the process. Once it holds a dictionary, the file is not
        /// read again.
        /// </summary>
        private static Dictionary<string, string> PortConfig;

        /// <summary>
        /// 获取唯一实例对象
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetPortConfig()
        {
            string msg = "";
            if (PortConfig == null)
                PortConfig = GetPortConfig(ref msg);

            if (msg != "")
                PortConfig.Add("Message", msg);

            // Returns null when the section is missing or not enabled. Because null is what gets
            // stored, the next call reads the file again.
            return PortConfig;
        }
        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <param name="strMessage">返回信息</param>
        /// <returns></returns>
        private Dictionary<string, string> GetPortConfig(ref string strMessage)
        {
            // Only the ApplicationBase folder is searched for this file.
            string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "GuideMapConfig.xml";

            BaseFunc.WriteLog(path);

            XmlDocument xmlDoc = new XmlDocument();
            // Stops the loader from resolving external entities or DTDs.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(path);
                if (xmlDoc != null)
                {
                    XmlNode bodyXmlNode = xmlDoc.SelectSingleNode("Config");

                    if (bodyXmlNode != null)
                    {
                        XmlNode portNode = bodyXmlNode.SelectSingleNode("GuidConvertPort");
                        // The section is used only when its enabled attribute exists and converts
                        // to true. A value Convert.ToBoolean cannot read throws and comes back as
                        // a Message entry.
                        if (portNode != null && portNode.Attributes["enabled"] != null && Convert.ToBoolean(portNode.Attributes["enabled"].Value))
                        {
                            XmlNode node = portNode.SelectSingleNode("parameters");
                            if (node != null)
                            {
                                Dictionary<string, string> Config = new Dictionary<string, string>();

                                // Every child node of parameters is read through its key and value
                                // attributes.
                                foreach (XmlNode nd in node)
                                {
                                    string key = nd.Attributes["key"] != null ? Convert.ToString(nd.Attributes["key"].Value) : string.Empty;

                                    string value = nd.Attributes["value"] != null ? Convert.ToString(nd.Attributes["value"].Value) : string.Empty;

                                    // Blank keys are skipped, and for a repeated key the first
                                    // value is kept. A missing value attribute gives an empty
                                    // string.
                                    if (!string.IsNullOrWhiteSpace(key) && !Config.ContainsKey(key))
                                    {
                                        Config.Add(key, value);
                                    }
                                }

                                return Config;
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // On any failure the result holds only a Message key. Since it is not null, the
                // public method caches it.
                return new Dictionary<string, string> { { "Message", ex.Message } };
            }
        }
    }
}
