// Reads the gd node of the plug-in's LoginConfig.xml (LoginConfigs/LoginConfig[@Type='gd']), so
// that the sign-in and account-directory stand-ins serve the app and system the plug-in is set up
// for.
using System.Collections.Generic;
using System.Xml;

namespace ServiceStandIns
{
    public static class LoginSettings
    {
        /// <summary>The gd node's elements by name.</summary>
        public static Dictionary<string, string> Read(string file)
        {
            var settings = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(file);
            XmlNode gd = doc.SelectSingleNode("//LoginConfig[@Type='gd']");
            if (gd != null)
                foreach (XmlNode node in gd.ChildNodes)
                    if (node is XmlElement) settings[node.Name] = node.InnerText;
            return settings;
        }
    }
}
