/*
 * Sets up the shared environment the data tests run in: the host store, which is loaded from JSON,
 * and the outside systems the plug-in calls, which are hosted as services on one listener started
 * once per test process. Load puts inline JSON into the store. LoadData loads a file, then clears
 * or reloads the named services so each test starts without earlier requests. Every service
 * property calls Start first, so reading one before any load still starts the host. All state is
 * static, which is why the collection above turns off parallel runs. Actset and SqlServerAt add
 * SQL Server listeners for tests that need a database.
 */
using System;
using System.Linq;
using System.Reflection;
using Jallevex.Host;
using JallevexHost;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The host store is process-wide, so the tests that use it run one at a time.</summary>
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection
    {
    }

    /// <summary>
    /// Every service and database listener lives in a static field, so it stays up for the whole
    /// process and each test sees the state the last LoadData left.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// The platform runs the plug-in with an application base that ends in a separator, which
        /// the plug-in's config paths (ApplicationBase + file name) rely on; the test runner's
        /// domain has none, so it gets one here.
        /// </summary>
        static Host()
        {
            // The domain's setup is reached by reflection through a non-public property, and its
            // ApplicationBase is then rewritten for the running domain.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            // Trailing slashes or backslashes are trimmed before one separator is added, so a base
            // such as bin/ or bin ends as bin plus the platform's separator, never with two.
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>Loads the data into the host store and returns the platform the start uses.</summary>
        public static Platform Load(string json)
        {
            // Inline JSON uses single quotes, which are swapped for double quotes before parsing,
            // so values cannot hold a single quote.
            HostData.LoadJson(json.Replace('\'', '"'));
            return new Platform();
        }

        /// <summary>Every statement sent so far, each on one line.</summary>
        public static string Statements()
        {
            return string.Join("\n", HostData.Statements.Select(s => s.ToString()));
        }

        /// <summary>
        /// sqlServer is started by Actset and the services below by Start. None of them is ever
        /// stopped, and each backs a property further down.
        /// </summary>
        static SqlServerStandIn.TdsServer sqlServer;
        /// <summary>
        /// The listener every other service is registered on; once it is non-null, Start treats the
        /// start as done.
        /// </summary>
        static ServiceStandIns.ServiceHost services;
        static ServiceStandIns.EasShareCenterService eas;
        static ServiceStandIns.ImageService image;
        static ServiceStandIns.ParkingService park;
        static ServiceStandIns.NccService ncc;
        static ServiceStandIns.EasLedgerService easGl;
        static ServiceStandIns.EsbVoucherService esb;
        static ServiceStandIns.YYVoucherService yy;
        static ServiceStandIns.NcVoucherService nc;
        static ServiceStandIns.FinancePlatformService nfs;
        static ServiceStandIns.NcBillService ncBill;
        static ServiceStandIns.ArApExchangeService arap;
        static ServiceStandIns.HLifeService hlife;
        static ServiceStandIns.ScanAttachmentService scan;
        static ServiceStandIns.ESealService eseal;
        static ServiceStandIns.BankStatementService bank;
        static ServiceStandIns.PayPlatformService kft;
        static ServiceStandIns.MallService mall;
        static ServiceStandIns.GdrcGatewayService gdrc;
        static ServiceStandIns.SettlementFileService settle;
        static ServiceStandIns.PayBillService payBill;
        static ServiceStandIns.FtpService ftp;
        static ServiceStandIns.ServiceDeskService serviceDesk;
        static ServiceStandIns.YzyWorkflowService yzy;
        static ServiceStandIns.MasterDataEsbService mdm;
        static ServiceStandIns.GalterexService galterex;
        static ServiceStandIns.BpmService bpm;
        static ServiceStandIns.SigeMasterDataService sige;
        static ServiceStandIns.NcCustomerService ncCustomer;
        static ServiceStandIns.OaService oa;
        static ServiceStandIns.ScanStandardService scanStandard;
        static ServiceStandIns.BriteLinService briteLin;
        static ServiceStandIns.TycPowerService tyc;
        static ServiceStandIns.GdShareEasService gdEas;
        static ServiceStandIns.ZtInvoiceService zt;
        static ServiceStandIns.GdSignInService signIn;
        static ServiceStandIns.GdAccountService accounts;
        static ServiceStandIns.SalaryService salary;
        static ServiceStandIns.TqMeterService tqMeter;

        /// <summary>
        /// Loads the start's sample data (stubs/Host/data/sample.json) and returns the platform; the
        /// outside systems start again without what earlier tests sent them.
        /// </summary>
        public static Platform LoadSample()
        {
            return LoadData("sample.json");
        }

        /// <summary>Loads a data file of stubs/Host/data and returns the platform, with the outside systems emptied.</summary>
        public static Platform LoadData(string fileName)
        {
            // The file name is joined to the output directory, so data files must be copied there.
            HostData.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));
            // Start does nothing after the first test; from here on the services are reset in
            // place rather than built anew.
            Start();
            // Services whose contents a data file can give are reloaded from the store's outside
            // section of that name; the others are only cleared.
            eas.Load(HostData.OutsideData("eas"));
            image.Load(HostData.OutsideData("image"));
            park.Refunds.Clear();
            ncc.Documents.Clear();
            ncc.Providers.Clear();
            easGl.Load(HostData.OutsideData("easgl"));
            esb.Vouchers.Clear(); esb.Calls.Clear();
            yy.Numbers.Clear(); yy.Calls.Clear();
            nc.Vouchers.Clear();
            nfs.Receipts.Clear(); nfs.Payments.Clear();
            ncBill.Bills.Clear();
            arap.Bills.Clear();
            hlife.Receipts.Clear(); hlife.Refunds.Clear();
            scan.Load(HostData.OutsideData("scan"));
            eseal.Load(HostData.OutsideData("eseal"));
            bank.Load(HostData.OutsideData("bank"));
            kft.Load(HostData.OutsideData("kft"));
            mall.Load(HostData.OutsideData("mall"));
            gdrc.Load(HostData.OutsideData("gdrc"));
            settle.Load(HostData.OutsideData("settle"));
            payBill.Load(HostData.OutsideData("paybill"));
            ftp.Load(HostData.OutsideData("ftp"));
            serviceDesk.Tickets.Clear(); serviceDesk.Calls.Clear();
            yzy.Tickets.Clear(); yzy.Calls.Clear();
            mdm.Load(HostData.OutsideData("mdm"));
            galterex.Load(HostData.OutsideData("galterex"));
            bpm.Taken.Clear(); bpm.Calls.Clear();
            sige.Load(HostData.OutsideData("sige"));
            ncCustomer.Customers.Clear(); ncCustomer.Calls.Clear();
            oa.Load(HostData.OutsideData("oa"));
            // The section key is teltetor, the name the service is registered under, not the
            // field's name.
            scanStandard.Load(HostData.OutsideData("teltetor"));
            briteLin.Load(HostData.OutsideData("britelin"));
            tyc.Load(HostData.OutsideData("tyc"));
            // The GD share EAS service has its own Reset, which the GdEas tests rely on for Bills
            // to start empty.
            gdEas.Reset();
            zt.Invoices.Clear(); zt.Notices.Clear();
            signIn.Load(HostData.OutsideData("sso"));
            accounts.Load(HostData.OutsideData("account"));
            salary.Entries.Clear();
            tqMeter.Load(HostData.OutsideData("tqmeter"));
            // Taken under the same lock the Requests property uses, since requests can be logged
            // while the clear runs.
            lock (services.Requests) services.Requests.Clear();
            return new Platform();
        }

        /// <summary>
        /// The outside systems' stand-ins, started once for the test process on the port that
        /// easwebserviceconfig.xml points the plug-in at, as the start does.
        /// </summary>
        static void Start()
        {
            // Returns at once after the first start. Because services is set first, a constructor
            // that throws below leaves later calls returning without building the rest.
            if (services != null) return;
            // Every service shares the port of the EAS Url setting and is registered under its own
            // name.
            services = new ServiceStandIns.ServiceHost(new Uri(OutsideSystems.EasSetting("Url")).Port);
            // The EAS service gets its key and credentials from the same settings object the
            // plug-in reads.
            eas = new ServiceStandIns.EasShareCenterService(OutsideSystems.EasSetting("AESKey"), OutsideSystems.EasSetting("UserName"), OutsideSystems.EasSetting("Password"));
            services.Add("eas", eas);
            services.Add("image", image = new ServiceStandIns.ImageService(OutsideSystems.EasSetting("ak"), OutsideSystems.EasSetting("sk")));
            // This service is held by no field, so LoadData neither clears nor reloads it.
            services.Add("einvoice", new ServiceStandIns.InvoicePdfService());
            services.Add("park", park = new ServiceStandIns.ParkingService());
            // Services built FromConfig read one of the plug-in's config files from the output
            // directory.
            services.Add("ncc", ncc = ServiceStandIns.NccService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NCCUFConfig.xml")));
            services.Add("easgl", easGl = new ServiceStandIns.EasLedgerService());
            services.Add("esb", esb = new ServiceStandIns.EsbVoucherService());
            services.Add("yy", yy = new ServiceStandIns.YYVoucherService());
            services.Add("nc", nc = new ServiceStandIns.NcVoucherService());
            services.Add("nfs", nfs = new ServiceStandIns.FinancePlatformService());
            services.Add("ncbill", ncBill = new ServiceStandIns.NcBillService(OutsideSystems.NcUser, OutsideSystems.NcPassword));
            services.Add("arap", arap = new ServiceStandIns.ArApExchangeService());
            services.Add("hlife", hlife = ServiceStandIns.HLifeService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HLifeAccount.xml")));
            services.Add("scan", scan = ServiceStandIns.ScanAttachmentService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScanConfig.xml")));
            services.Add("eseal", eseal = new ServiceStandIns.ESealService(OutsideSystems.ESealApp));
            services.Add("bank", bank = new ServiceStandIns.BankStatementService());
            services.Add("kft", kft = new ServiceStandIns.PayPlatformService());
            services.Add("mall", mall = new ServiceStandIns.MallService());
            services.Add("gdrc", gdrc = new ServiceStandIns.GdrcGatewayService());
            services.Add("settle", settle = new ServiceStandIns.SettlementFileService());
            services.Add("paybill", payBill = new ServiceStandIns.PayBillService());
            // The FTP service is not added under a name but is handed the host; LoadData still
            // reloads it through its field.
            ftp = ServiceStandIns.FtpService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BankFileFtpConfig.xml"), services);
            services.Add("servicedesk", serviceDesk = new ServiceStandIns.ServiceDeskService());
            services.Add("yzy", yzy = ServiceStandIns.YzyWorkflowService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YZYCallConfig.xml")));
            services.Add("mdm", mdm = ServiceStandIns.MasterDataEsbService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasterDataConfig.xml")));
            services.Add("galterex", galterex = ServiceStandIns.GalterexService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GALTEREXBasicConfig.xml")));
            services.Add("bpm", bpm = new ServiceStandIns.BpmService());
            services.Add("sige", sige = ServiceStandIns.SigeMasterDataService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravarelConfig.xml")));
            services.Add("nccust", ncCustomer = new ServiceStandIns.NcCustomerService());
            services.Add("oa", oa = ServiceStandIns.OaService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransLeaseContractConfig.xml")));
            services.Add("teltetor", scanStandard = ServiceStandIns.ScanStandardService.FromConfig(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TELTETORConfig.xml")));
            // From here on the config paths come from OutsideSystems.Config rather than the output
            // directory.
            services.Add("britelin", briteLin = ServiceStandIns.BriteLinService.FromConfig(OutsideSystems.Config("gdBriteLinConfig.xml")));
            services.Add("tyc", tyc = ServiceStandIns.TycPowerService.FromConfig(OutsideSystems.Config("TYCPowerConfig.xml")));
            services.Add("gdeas", gdEas = ServiceStandIns.GdShareEasService.FromConfig(OutsideSystems.Config("gdShareWebServiceConfig.xml")));
            services.Add("zt", zt = ServiceStandIns.ZtInvoiceService.FromConfig(OutsideSystems.Config("ZTInvoiceConfig.xml")));
            services.Add("sso", signIn = ServiceStandIns.GdSignInService.FromConfig(OutsideSystems.Config("LoginConfig.xml")));
            // Sign-in and account services both read LoginConfig.xml.
            services.Add("account", accounts = ServiceStandIns.GdAccountService.FromConfig(OutsideSystems.Config("LoginConfig.xml")));
            services.Add("salary", salary = new ServiceStandIns.SalaryService());
            services.Add("tqmeter", tqMeter = new ServiceStandIns.TqMeterService());
        }

        /// <summary>
        /// Each of these properties starts the host first, so a test may read a service before
        /// calling LoadData.
        /// </summary>
        public static ServiceStandIns.EasShareCenterService Eas { get { Start(); return eas; } }

        /// <summary>The bills the EAS share centre holds that the data file did not give it: those the run sent.</summary>
        public static System.Collections.Generic.List<ServiceStandIns.EasRecord> EasBillsSent()
        {
            // Source numbers of the bills the file's eas section gave. With no section or no bills
            // list this is empty, and every held bill counts as sent.
            var given = (HostData.OutsideData("eas")?["bills"] ?? new Newtonsoft.Json.Linq.JArray()).Select(b => (string)b["sourceNo"]).ToList();
            // Bills are told apart by SourceNo only, so a sent bill that reuses a given number is
            // left out.
            return Eas.Bills.Where(b => !given.Contains(b.SourceNo)).ToList();
        }
        public static ServiceStandIns.ImageService Image { get { Start(); return image; } }
        public static ServiceStandIns.ParkingService Park { get { Start(); return park; } }
        public static ServiceStandIns.NccService Ncc { get { Start(); return ncc; } }
        public static ServiceStandIns.EasLedgerService EasGl { get { Start(); return easGl; } }
        public static ServiceStandIns.EsbVoucherService Esb { get { Start(); return esb; } }
        public static ServiceStandIns.YYVoucherService YY { get { Start(); return yy; } }
        public static ServiceStandIns.NcVoucherService Nc { get { Start(); return nc; } }
        public static ServiceStandIns.FinancePlatformService Nfs { get { Start(); return nfs; } }
        public static ServiceStandIns.NcBillService NcBill { get { Start(); return ncBill; } }
        public static ServiceStandIns.ArApExchangeService ArAp { get { Start(); return arap; } }
        public static ServiceStandIns.HLifeService HLife { get { Start(); return hlife; } }
        public static ServiceStandIns.ScanAttachmentService Scan { get { Start(); return scan; } }
        public static ServiceStandIns.ESealService ESeal { get { Start(); return eseal; } }
        public static ServiceStandIns.BankStatementService Bank { get { Start(); return bank; } }
        public static ServiceStandIns.PayPlatformService Kft { get { Start(); return kft; } }
        public static ServiceStandIns.MallService Mall { get { Start(); return mall; } }
        public static ServiceStandIns.GdrcGatewayService Gdrc { get { Start(); return gdrc; } }
        public static ServiceStandIns.SettlementFileService Settle { get { Start(); return settle; } }
        public static ServiceStandIns.PayBillService PayBill { get { Start(); return payBill; } }
        public static ServiceStandIns.FtpService Ftp { get { Start(); return ftp; } }
        /// <summary>Every request the outside systems got since the data was loaded.</summary>
        public static System.Collections.Generic.List<ServiceStandIns.ServiceRequest> Requests { get { Start(); lock (services.Requests) return services.Requests.ToList(); } }
        public static ServiceStandIns.ServiceDeskService ServiceDesk { get { Start(); return serviceDesk; } }
        public static ServiceStandIns.YzyWorkflowService Yzy { get { Start(); return yzy; } }
        public static ServiceStandIns.MasterDataEsbService Mdm { get { Start(); return mdm; } }
        public static ServiceStandIns.GalterexService Galterex { get { Start(); return galterex; } }
        public static ServiceStandIns.BpmService Bpm { get { Start(); return bpm; } }
        public static ServiceStandIns.SigeMasterDataService Sige { get { Start(); return sige; } }
        public static ServiceStandIns.NcCustomerService NcCustomer { get { Start(); return ncCustomer; } }
        public static ServiceStandIns.OaService Oa { get { Start(); return oa; } }
        public static ServiceStandIns.ScanStandardService ScanStandard { get { Start(); return scanStandard; } }
        public static ServiceStandIns.BriteLinService BriteLin { get { Start(); return briteLin; } }
        public static ServiceStandIns.TycPowerService Tyc { get { Start(); return tyc; } }
        public static ServiceStandIns.GdShareEasService GdEas { get { Start(); return gdEas; } }
        public static ServiceStandIns.ZtInvoiceService Zt { get { Start(); return zt; } }
        public static ServiceStandIns.GdSignInService SignIn { get { Start(); return signIn; } }
        public static ServiceStandIns.GdAccountService Accounts { get { Start(); return accounts; } }
        public static ServiceStandIns.SalaryService Salary { get { Start(); return salary; } }
        public static ServiceStandIns.TqMeterService TqMeter { get { Start(); return tqMeter; } }

        /// <summary>
        /// One SQL Server listener per port, kept for the process; entries are never removed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, SqlServerStandIn.TdsServer> databases = new System.Collections.Generic.Dictionary<int, SqlServerStandIn.TdsServer>();

        /// <summary>
        /// A SQL Server stand-in on the fixed port that a config file of the plug-in names (the voucher
        /// database, the call centre's view), started once for the test process and shared by the tests
        /// that need it, as the start runs one on its setting's port.
        /// </summary>
        public static void SqlServerAt(int port)
        {
            // Only the first call for a port starts a listener; later calls with that port do
            // nothing.
            if (!databases.ContainsKey(port)) databases[port] = new SqlServerStandIn.TdsServer(port);
        }

        /// <summary>Gives the loaded data the account set of Actset, for a timer's context (BaseFunc.ObjContext).</summary>
        public static void UseActset()
        {
            // Cleared first so the store holds only this one account set.
            HostData.Actsets.Clear();
            // The quote swap comes before parsing, and each object becomes a row through the
            // store's own conversion.
            HostData.Actsets.AddRange(Newtonsoft.Json.Linq.JArray.Parse(Actset().Replace('\'', '"')).Cast<Newtonsoft.Json.Linq.JObject>().Select(HostData.ToRow));
        }

        /// <summary>
        /// The account set 1 on the SQL Server stand-in, which this test process starts once: the
        /// plug-in caches the account-set list for the process, so every test gives the same one.
        /// </summary>
        public static string Actset()
        {
            // Started with port 0 on first use; the port actually listened on is read back from
            // Port.
            if (sqlServer == null) sqlServer = new SqlServerStandIn.TdsServer(0);
            // Server, user name and password are encrypted with the plug-in's EncryptTripleDes, in
            // the form the account-set row holds them; the server is given as host,port.
            var des = new Jallevex.Common.Base.EncryptTripleDes();
            // Braces are doubled because the text goes through string.Format; callers such as
            // UseActset swap the single quotes.
            return string.Format("[ {{ 'ID': 1, 'ActsetDBName': 'demo', 'LoginType': 1, 'DBServerName': '{0}', 'LoginUserName': '{1}', 'LoginPwd': '{2}' }} ]",
                des.Encrypt("127.0.0.1," + sqlServer.Port), des.Encrypt("sa"), des.Encrypt("StandIn#1"));
        }
    }
}
