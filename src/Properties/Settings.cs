// The plug-in's settings: the addresses of its web-reference proxies. Each default points at the
// stand-in on 127.0.0.1; a host's config file (applicationSettings) may set another.
using System.Configuration;

namespace Jallevex.ExtendPort.Data.Properties
{
    /// <summary>
    /// Each property reads its value from the application settings section through
    /// ApplicationSettingsBase, which uses the property's DefaultSettingValue when the
    /// configuration gives none.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that threads reading the settings at the same
        /// time go through a synchronized wrapper; it is built once by the static initializer.
        /// </summary>
        static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every caller gets this same shared instance, so values are loaded once and then read
        /// from it.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Application scope makes this setting read-only at run time (there is no setter), and the
        /// WebServiceUrl marker tags the value as a service address.
        /// </summary>
        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1:18080/park/JallevexWebController")]
        public string Jallevex_ExtendPort_Data_parkService_JallevexWebControllerService
        {
            // The indexer key must match the property name exactly, since ApplicationSettingsBase
            // looks the property up by that name; a mismatch throws
            // SettingsPropertyNotFoundException instead of returning the default.
            get { return (string)this["Jallevex_ExtendPort_Data_parkService_JallevexWebControllerService"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1:18080/yy/JallevexYYVoucher.asmx")]
        public string Jallevex_ExtendPort_Data_YYVoucher_JallevexYYVoucher
        {
            get { return (string)this["Jallevex_ExtendPort_Data_YYVoucher_JallevexYYVoucher"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1:18080/nc/services/INCVoucherService")]
        public string Jallevex_ExtendPort_Data_NCService_INCVoucherService
        {
            get { return (string)this["Jallevex_ExtendPort_Data_NCService_INCVoucherService"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1:18080/bank/services/hqBisAccDtlQryWebService.hqBisAccDtlQryWebServiceHttpSoap11Endpoint/")]
        public string Jallevex_ExtendPort_Data_hqBisAccDtlQryWebService_hqBisAccDtlQryWebService
        {
            get { return (string)this["Jallevex_ExtendPort_Data_hqBisAccDtlQryWebService_hqBisAccDtlQryWebService"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1:18080/bpm/InAndOutDataService")]
        public string Jallevex_ExtendPort_Data_BPMWebService_InAndOutDataServiceService
        {
            get { return (string)this["Jallevex_ExtendPort_Data_BPMWebService_InAndOutDataServiceService"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1:18080/account/services/pullSoapAccountService")]
        public string Jallevex_ExtendPort_Data_gdLoginPort_pullSoapAccountService
        {
            get { return (string)this["Jallevex_ExtendPort_Data_gdLoginPort_pullSoapAccountService"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://127.0.0.1:18080/salary/PSIGW/C_JK_WY_GP1")]
        public string Jallevex_ExtendPort_Data_zsSalaryPort_C_JK_WY_GP1
        {
            get { return (string)this["Jallevex_ExtendPort_Data_zsSalaryPort_C_JK_WY_GP1"]; }
        }
    }
}
