namespace Jallevex.ExtendPort.Data.YYVoucher {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="JallevexYYVoucherSoap", Namespace="http://tempuri.org/")]
    public class JallevexYYVoucher : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetVoucherNumberOperationCompleted;
        
        private System.Threading.SendOrPostCallback VoucherExistsOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public JallevexYYVoucher() {
            this.Url = Jallevex.ExtendPort.Data.Properties.Settings.Default.Jallevex_ExtendPort_Data_YYVoucher_JallevexYYVoucher;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event GetVoucherNumberCompletedEventHandler GetVoucherNumberCompleted;
        
        /// <remarks/>
        public event VoucherExistsCompletedEventHandler VoucherExistsCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetVoucherNumber", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetVoucherNumber(string exportGuid) {
            object[] results = this.Invoke("GetVoucherNumber", new object[] {
                        exportGuid});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetVoucherNumberAsync(string exportGuid) {
            this.GetVoucherNumberAsync(exportGuid, null);
        }
        
        /// <remarks/>
        public void GetVoucherNumberAsync(string exportGuid, object userState) {
            if ((this.GetVoucherNumberOperationCompleted == null)) {
                this.GetVoucherNumberOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetVoucherNumberOperationCompleted);
            }
            this.InvokeAsync("GetVoucherNumber", new object[] {
                        exportGuid}, this.GetVoucherNumberOperationCompleted, userState);
        }
        
        private void OnGetVoucherNumberOperationCompleted(object arg) {
            if ((this.GetVoucherNumberCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetVoucherNumberCompleted(this, new GetVoucherNumberCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/VoucherExists", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool VoucherExists(string voucherNum, string exportGuid) {
            object[] results = this.Invoke("VoucherExists", new object[] {
                        voucherNum,
                        exportGuid});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void VoucherExistsAsync(string voucherNum, string exportGuid) {
            this.VoucherExistsAsync(voucherNum, exportGuid, null);
        }
        
        /// <remarks/>
        public void VoucherExistsAsync(string voucherNum, string exportGuid, object userState) {
            if ((this.VoucherExistsOperationCompleted == null)) {
                this.VoucherExistsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnVoucherExistsOperationCompleted);
            }
            this.InvokeAsync("VoucherExists", new object[] {
                        voucherNum,
                        exportGuid}, this.VoucherExistsOperationCompleted, userState);
        }
        
        private void OnVoucherExistsOperationCompleted(object arg) {
            if ((this.VoucherExistsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.VoucherExistsCompleted(this, new VoucherExistsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetVoucherNumberCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetVoucherNumberCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class VoucherExistsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal VoucherExistsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
}
namespace Jallevex.ExtendPort.Data.YYVoucher {
    
    public delegate void GetVoucherNumberCompletedEventHandler(object sender, GetVoucherNumberCompletedEventArgs e);
    
    public delegate void VoucherExistsCompletedEventHandler(object sender, VoucherExistsCompletedEventArgs e);
}
