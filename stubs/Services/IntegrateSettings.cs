// Reads the plug-in's interface files of the form integrate/webservice/parameters/add key/value
// (gdBriteLinConfig.xml, gdShareWebServiceConfig.xml, ZTInvoiceConfig.xml), so that a stand-in
// serves the account the plug-in is set up for.
using System.Collections.Generic;
using System.Xml;

namespace ServiceStandIns
{
    public static class IntegrateSettings
    {
        /// <summary>The parameters of the file, first value of a key winning; empty when the file has none.</summary>
        public static Dictionary<string, string> Read(string file)
        {
            var settings = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(file);
            foreach (XmlNode node in doc.SelectNodes("integrate/webservice/parameters/add"))
            {
                string key = node.Attributes["key"] == null ? "" : node.Attributes["key"].Value;
                if (key != "" && !settings.ContainsKey(key)) settings[key] = node.Attributes["value"] == null ? "" : node.Attributes["value"].Value;
            }
            return settings;
        }
    }
}
