/*
 * Client for the single SOAP operation queryBisAccDtl, which sends one string named qryJson and
 * returns one string, either blocking or through the queryBisAccDtlCompleted event. The
 * constructor reads the endpoint from application settings. The constructor, Url and
 * UseDefaultCredentials share a flag that decides whether moving off a localhost endpoint clears
 * default credentials. Async calls run from queryBisAccDtlAsync through
 * OnqueryBisAccDtlOperationCompleted into queryBisAccDtlCompletedEventArgs, whose Result rethrows
 * any failure.
 */
namespace Jallevex.ExtendPort.Data.hqBisAccDtlQryWebService {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="hqBisAccDtlQryWebServiceSoap11Binding", Namespace="http://server.webservice.hq.erp.hibernate.byttersoft.com")]
    public class hqBisAccDtlQryWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Built on the first async call and reused afterwards.
        /// </summary>
        private System.Threading.SendOrPostCallback queryBisAccDtlOperationCompleted;
        
        /// <summary>
        /// While false, default credentials were chosen by the constructor, and the Url setter may
        /// clear them.
        /// </summary>
        private bool useDefaultCredentialsSetExplicitly;
        
        public hqBisAccDtlQryWebService() {
            this.Url = global::Jallevex.ExtendPort.Data.Properties.Settings.Default.Jallevex_ExtendPort_Data_hqBisAccDtlQryWebService_hqBisAccDtlQryWebService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                // This setter call sets the flag to true, so the next line must follow it to mark
                // the choice as automatic.
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                // Clears default credentials only when moving from a local URL to a non-local one
                // while the choice is still automatic. Example: localhost:8080 to a remote host
                // clears them.
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event queryBisAccDtlCompletedEventHandler queryBisAccDtlCompleted;
        
        /// <summary>
        /// Neither the parameter nor the return element sets Form, so they are not forced to
        /// unqualified as the other proxies' elements are; qryJson is sent as text without being
        /// parsed.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:queryBisAccDtl", RequestNamespace="http://server.webservice.hq.erp.hibernate.byttersoft.com", ResponseNamespace="http://server.webservice.hq.erp.hibernate.byttersoft.com", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("return", IsNullable=true)]
        public string queryBisAccDtl([global::System.Xml.Serialization.XmlElementAttribute(IsNullable=true)] string qryJson) {
            object[] results = this.Invoke("queryBisAccDtl", new object[] {
                        qryJson});
            // The return element is nillable, so a nil reply yields null.
            return ((string)(results[0]));
        }
        
        public void queryBisAccDtlAsync(string qryJson) {
            // Null userState; use the two-argument overload to cancel the call or to identify it
            // in the event.
            this.queryBisAccDtlAsync(qryJson, null);
        }
        
        public void queryBisAccDtlAsync(string qryJson, object userState) {
            if ((this.queryBisAccDtlOperationCompleted == null)) {
                this.queryBisAccDtlOperationCompleted = new System.Threading.SendOrPostCallback(this.OnqueryBisAccDtlOperationCompleted);
            }
            this.InvokeAsync("queryBisAccDtl", new object[] {
                        qryJson}, this.queryBisAccDtlOperationCompleted, userState);
        }
        
        private void OnqueryBisAccDtlOperationCompleted(object arg) {
            // With no subscriber, the completed result is dropped.
            if ((this.queryBisAccDtlCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.queryBisAccDtlCompleted(this, new queryBisAccDtlCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Exposes the base cancellation publicly for a given userState.
        /// </summary>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            // A relative or malformed URL throws from the Uri constructor.
            System.Uri wsUri = new System.Uri(url);
            // Port 1024 or above is required, so localhost on the default HTTP port 80 is not
            // treated as local.
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class queryBisAccDtlCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal queryBisAccDtlCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public string Result {
            get {
                // Throws if the call failed or was cancelled, before results[0] is read.
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
namespace Jallevex.ExtendPort.Data.hqBisAccDtlQryWebService {
    
    /// <summary>
    /// Handler signature for queryBisAccDtlCompleted; sender is the proxy instance.
    /// </summary>
    public delegate void queryBisAccDtlCompletedEventHandler(object sender, queryBisAccDtlCompletedEventArgs e);
}
