/*
 * Reads the meter API's URL, user, password and API ID from an XML file and caches them in static
 * fields. Each property getter calls GetTYCPowerConfig when its own field is null or empty, and
 * one call fills every field the file provides, so later reads of the other properties skip the
 * file.
 */
using System;
using Jallevex.Common.Log;
using System.Xml;

namespace Jallevex.ExtendPort.Data.TYCPower
{
    public class TYCPowerConfig
    {
        /// <summary>
        /// These fields are a process-wide cache that only GetTYCPowerConfig writes and nothing
        /// clears.
        /// </summary>
        static string _url;
        static string _user;
        static string _pass;
        static string _apiID;
        /// <summary>
        /// 接口Url
        /// </summary>
        public static string Url
        {
            get
            {
                // A setting left blank or absent in the file stays empty, so every read of this
                // property reloads the whole file.
                if (string.IsNullOrEmpty(_url))
                {
                    GetTYCPowerConfig();
                }
                return _url;
            }
        }
        /// <summary>
        /// 用户名
        /// </summary>
        public static string User
        {
            get
            {
                if (string.IsNullOrEmpty(_user))
                {
                    GetTYCPowerConfig();
                }
                return _user;
            }
        }
        /// <summary>
        /// 密码
        /// </summary>
        public static string Pass
        {
            get
            {
                if (string.IsNullOrEmpty(_pass))
                {
                    GetTYCPowerConfig();
                }
                return _pass;
            }
        }
        /// <summary>
        /// ApiId
        /// </summary>
        public static string ApiID
        {
            get
            {
                if (string.IsNullOrEmpty(_apiID))
                {
                    GetTYCPowerConfig();
                }
                return _apiID;
            }
        }

        /// <summary>
        /// 读取配置信息
        /// </summary>
        public static void GetTYCPowerConfig()
        {
            // Prefers bin/TYCPowerConfig.xml under the base directory and falls back to the base
            // directory itself; if that file is also absent, Load throws and the exception reaches
            // whoever read the property.
            var fileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"bin//TYCPowerConfig.xml");
            if (!System.IO.File.Exists(fileName))
            {
                fileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"TYCPowerConfig.xml");
            }
            LogHelper.Write("TYCLog", "fileName:" + fileName);
            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, Load does not fetch external DTDs or entities that the file
            // references.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileName);
            // These paths need a root element named Config; a missing child node leaves the cached
            // field unchanged.
            XmlNode xn = xmlDoc.SelectSingleNode("Config/Url");
            if (xn != null)
            {
                _url = xn.InnerText;
            }
            xn = xmlDoc.SelectSingleNode("Config/User");
            if (xn != null)
            {
                _user = xn.InnerText;
            }
            xn = xmlDoc.SelectSingleNode("Config/Pass");
            if (xn != null)
            {
                _pass = xn.InnerText;
            }
            xn = xmlDoc.SelectSingleNode("Config/ApiID");
            if (xn != null)
            {
                _apiID = xn.InnerText;
            }
        }
    }
}
