// The start's part for the outside servers: one listener on 127.0.0.1 with the stand-in of each
// outside system the plug-in calls, set up with what the plug-in's config files say of them (and,
// for a system that serves records, with what the data file's "outside" section says it holds).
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
            host.Add("servicedesk", new ServiceDeskService());
            host.Add("yzy", YzyWorkflowService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YZYCallConfig.xml")));
            host.Add("mdm", MasterDataEsbService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasterDataConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("mdm")));
            host.Add("galterex", GalterexService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GALTEREXBasicConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("galterex")));
            host.Add("bpm", new BpmService());
            host.Add("sige", SigeMasterDataService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravarelConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("sige")));
            host.Add("nccust", new NcCustomerService());
            host.Add("oa", OaService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransLeaseContractConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("oa")));
            host.Add("teltetor", ScanStandardService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TELTETORConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("teltetor")));
            return host;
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
