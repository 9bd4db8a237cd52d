// The start's part for the outside servers: one listener on 127.0.0.1 with the stand-in of each
// outside system the plug-in calls, set up with what the plug-in's config files say of them (and,
// for a system that serves records, with what the data file's "outside" section says it holds).
using System;
using System.IO;
using ServiceStandIns;

namespace JallevexHost
{
    public static class OutsideSystems
    {
        /// <summary>Starts the listener on 127.0.0.1:port with every outside system's stand-in on its route.</summary>
        public static ServiceHost Start(int port)
        {
            var host = new ServiceHost(port);
            host.Add("eas", new EasShareCenterService(EasSetting("AESKey"), EasSetting("UserName"), EasSetting("Password")).Load(Jallevex.Host.HostData.OutsideData("eas")));
            host.Add("image", new ImageService(EasSetting("ak"), EasSetting("sk")).Load(Jallevex.Host.HostData.OutsideData("image")));
            host.Add("einvoice", new InvoicePdfService());
            host.Add("park", new ParkingService());
            host.Add("ncc", NccService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NCCUFConfig.xml")));
            host.Add("easgl", new EasLedgerService().Load(Jallevex.Host.HostData.OutsideData("easgl")));
            host.Add("esb", new EsbVoucherService());
            host.Add("yy", new YYVoucherService());
            host.Add("nc", new NcVoucherService());
            host.Add("nfs", new FinancePlatformService());
            host.Add("ncbill", new NcBillService(NcUser, NcPassword));
            host.Add("arap", new ArApExchangeService());
            host.Add("hlife", HLifeService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HLifeAccount.xml")));
            host.Add("scan", ScanAttachmentService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScanConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("scan")));
            host.Add("eseal", new ESealService(ESealApp).Load(Jallevex.Host.HostData.OutsideData("eseal")));
            host.Add("bank", new BankStatementService().Load(Jallevex.Host.HostData.OutsideData("bank")));
            host.Add("kft", new PayPlatformService().Load(Jallevex.Host.HostData.OutsideData("kft")));
            host.Add("mall", new MallService().Load(Jallevex.Host.HostData.OutsideData("mall")));
            host.Add("gdrc", new GdrcGatewayService().Load(Jallevex.Host.HostData.OutsideData("gdrc")));
            host.Add("settle", new SettlementFileService().Load(Jallevex.Host.HostData.OutsideData("settle")));
            host.Add("paybill", new PayBillService().Load(Jallevex.Host.HostData.OutsideData("paybill")));
            Ftp = FtpService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BankFileFtpConfig.xml"), host).Load(Jallevex.Host.HostData.OutsideData("ftp"));
            host.Add("servicedesk", new ServiceDeskService());
            host.Add("yzy", YzyWorkflowService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YZYCallConfig.xml")));
            host.Add("mdm", MasterDataEsbService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasterDataConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("mdm")));
            host.Add("galterex", GalterexService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GALTEREXBasicConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("galterex")));
            host.Add("bpm", new BpmService());
            host.Add("sige", SigeMasterDataService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravarelConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("sige")));
            host.Add("nccust", new NcCustomerService());
            host.Add("oa", OaService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransLeaseContractConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("oa")));
            host.Add("teltetor", ScanStandardService.FromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TELTETORConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("teltetor")));
            host.Add("britelin", BriteLinService.FromConfig(Config("gdBriteLinConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("britelin")));
            host.Add("tyc", TycPowerService.FromConfig(Config("TYCPowerConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("tyc")));
            host.Add("gdeas", GdShareEasService.FromConfig(Config("gdShareWebServiceConfig.xml")));
            host.Add("zt", ZtInvoiceService.FromConfig(Config("ZTInvoiceConfig.xml")));
            host.Add("sso", GdSignInService.FromConfig(Config("LoginConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("sso")));
            host.Add("account", GdAccountService.FromConfig(Config("LoginConfig.xml")).Load(Jallevex.Host.HostData.OutsideData("account")));
            host.Add("salary", new SalaryService());
            host.Add("tqmeter", new TqMeterService().Load(Jallevex.Host.HostData.OutsideData("tqmeter")));
            return host;
        }

        /// <summary>The user and password NC's runAction service takes (the work-order export type's Username and Password).</summary>
        public const string NcUser = "jzuser";
        public const string NcPassword = "Nc#2024";

        /// <summary>The app the e-seal service serves: the app of the approval's e-seal setting.</summary>
        public const string ESealApp = "JZAPP01";

        /// <summary>The statement FTP server (BankFileFtpConfig.xml), which records its file commands among the host's requests; its files are the data file's outside section "ftp".</summary>
        public static FtpService Ftp { get; private set; }


        /// <summary>The plug-in's config file of that name beside the binaries.</summary>
        public static string Config(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        /// <summary>A parameter of easwebserviceconfig.xml, the EAS share centre's settings.</summary>
        public static string EasSetting(string key)
        {
            IntegrateSettings.Read(Config("easwebserviceconfig.xml")).TryGetValue(key, out string value);
            return value;
        }
    }
}
