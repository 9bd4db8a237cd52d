// The start's part for the outside servers: one listener on 127.0.0.1 with the stand-in of each
// outside system the plug-in calls, set up with what the plug-in's config files say of them.
using System;
using System.IO;
using System.Xml;
using ServiceStandIns;

namespace JallevexHost
{
    public static class OutsideSystems
    {
        /// <summary>Starts the listener on 127.0.0.1:port with every outside system's stand-in on its route.</summary>
        public static ServiceHost Start(int port)
        {
            var host = new ServiceHost(port);
            host.Add("eas", new EasShareCenterService(EasSetting("AESKey"), EasSetting("UserName"), EasSetting("Password")));
            host.Add("image", new ImageService(EasSetting("ak"), EasSetting("sk")));
            host.Add("einvoice", new InvoicePdfService());
            host.Add("park", new ParkingService());
            host.Add("ncc", NccService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NCCUFConfig.xml")));
            host.Add("easgl", new EasLedgerService());
            host.Add("esb", new EsbVoucherService());
            host.Add("yy", new YYVoucherService());
            host.Add("nc", new NcVoucherService());
            host.Add("britelin", BriteLinService.FromConfig(Config("gdBriteLinConfig.xml")));
            host.Add("tyc", TycPowerService.FromConfig(Config("TYCPowerConfig.xml")));
            host.Add("gdeas", GdShareEasService.FromConfig(Config("gdShareWebServiceConfig.xml")));
            host.Add("zt", ZtInvoiceService.FromConfig(Config("ZTInvoiceConfig.xml")));
            host.Add("sso", GdSignInService.FromConfig(Config("LoginConfig.xml")));
            host.Add("account", GdAccountService.FromConfig(Config("LoginConfig.xml")));
            host.Add("salary", new SalaryService());
            host.Add("tqmeter", new TqMeterService());
            return host;
        }

        /// <summary>The plug-in's config file of that name beside the binaries.</summary>
        public static string Config(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        /// <summary>A parameter of easwebserviceconfig.xml, the EAS share centre's settings.</summary>
        public static string EasSetting(string key)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "easwebserviceconfig.xml"));
            var node = doc.SelectSingleNode("integrate/webservice/parameters/add[@key='" + key + "']");
            return node == null ? null : node.Attributes["value"].Value;
        }
    }
}
