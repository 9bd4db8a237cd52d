/*
 * Reads the token URL, app ID and app secret from YZYCallConfig.xml in the application base
 * directory. InitConfig reports true only when all three values end up non-empty.
 */
using System;
using System.Xml;

namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    /// <summary>
    /// 工作流调用服务配置
    /// </summary>
    public class YZYCallConfig
    {
        //获取token接口地址
        public string TokenUrl
        {
            get;
            set;
        }
        //appid
        public string AppID
        {
            get;
            set;
        }
        //appsecret
        public string AppSecret
        {
            get;
            set;
        }

        public bool InitConfig()
        {
            string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "YZYCallConfig.xml";
            XmlDocument xdom = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external resources, such as DTDs or
            // entities that the file refers to.
            xdom.XmlResolver = null;
            try
            {
                // A missing or malformed file throws here, and the catch below turns that into
                // false.
                xdom.Load(path);

                if (xdom != null)
                {
                    // The settings are read only when the document's root element is named
                    // "config".
                    XmlNode xnode = xdom.SelectSingleNode("config");

                    if (xnode != null)
                    {
                        // Child element names are compared case-sensitively, and any name not
                        // listed below is ignored. If a name appears twice, the later value wins.
                        foreach (XmlNode subnode in xnode.ChildNodes)
                        {
                            string subName = subnode.Name;
                            string subValue = subnode.InnerText;

                            if (!string.IsNullOrWhiteSpace(subName))
                            {
                                if (subName == "tokenurl")
                                {
                                    this.TokenUrl = subValue;
                                    continue;
                                }
                                if (subName == "appid")
                                {
                                    this.AppID = subValue;
                                    continue;
                                }
                                if (subName == "appsecret")
                                {
                                    this.AppSecret = subValue;
                                    continue;
                                }
                            }
                        }
                    }
                }
                // The properties are not cleared before loading. A value kept from an earlier call
                // can therefore count toward this check.
                if (!string.IsNullOrEmpty(this.TokenUrl) && !string.IsNullOrEmpty(this.AppID) && !string.IsNullOrEmpty(this.AppSecret))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
