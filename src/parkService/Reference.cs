/*
 * Client for the single RPC-style SOAP operation parkCardRefund, which sends one string and
 * returns a jallevexRespBean holding billNo, message and status. Construction, Url and
 * UseDefaultCredentials share a flag: a localhost endpoint on port 1024 or above gets default
 * credentials until the URL moves to a non-local address. Async calls run from parkCardRefundAsync
 * through OnparkCardRefundOperationCompleted into parkCardRefundCompletedEventArgs, whose Result
 * rethrows failures before returning the bean.
 */
namespace Jallevex.ExtendPort.Data.parkService {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="JallevexWebControllerPortBinding", Namespace="http://jallevex.api.parking.example/")]
    public class JallevexWebControllerService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Built on the first async call and reused for later calls on this instance.
        /// </summary>
        private System.Threading.SendOrPostCallback parkCardRefundOperationCompleted;
        
        /// <summary>
        /// While false, the credential choice came from the constructor and can still be undone by
        /// the Url setter.
        /// </summary>
        private bool useDefaultCredentialsSetExplicitly;
        
        public JallevexWebControllerService() {
            this.Url = global::Jallevex.ExtendPort.Data.Properties.Settings.Default.Jallevex_ExtendPort_Data_parkService_JallevexWebControllerService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                // Runs after the setter above has set the flag to true, so the order matters.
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
                // Short-circuits, so the new value is parsed only if the old URL is local and the
                // choice is still automatic.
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
                // Any explicit assignment sets the flag, so the Url setter no longer overrides the
                // caller.
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event parkCardRefundCompletedEventHandler parkCardRefundCompleted;
        
        /// <summary>
        /// RPC style with literal use and an empty SOAP action; the request wrapper is named after
        /// the operation, and req is sent as a child element with that name.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapRpcMethodAttribute("", RequestNamespace="http://jallevex.api.parking.example/", ResponseNamespace="http://jallevex.api.parking.example/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("return")]
        public jallevexRespBean parkCardRefund(string req) {
            // Blocks until the reply arrives; faults and transport errors are thrown from Invoke.
            object[] results = this.Invoke("parkCardRefund", new object[] {
                        req});
            // The reply is deserialized into a jallevexRespBean, which holds status, billNo and
            // message.
            return ((jallevexRespBean)(results[0]));
        }
        
        public void parkCardRefundAsync(string req) {
            this.parkCardRefundAsync(req, null);
        }
        
        public void parkCardRefundAsync(string req, object userState) {
            // Lazily created and reused by later async calls.
            if ((this.parkCardRefundOperationCompleted == null)) {
                this.parkCardRefundOperationCompleted = new System.Threading.SendOrPostCallback(this.OnparkCardRefundOperationCompleted);
            }
            this.InvokeAsync("parkCardRefund", new object[] {
                        req}, this.parkCardRefundOperationCompleted, userState);
        }
        
        private void OnparkCardRefundOperationCompleted(object arg) {
            // With no subscriber, the completed result is dropped.
            if ((this.parkCardRefundCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.parkCardRefundCompleted(this, new parkCardRefundCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            // Exposes the base cancellation publicly; pass the userState given to
            // parkCardRefundAsync.
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            // A relative or malformed URL makes the Uri constructor throw.
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <summary>
    /// Reply body of parkCardRefund, read from unqualified child elements in the service namespace.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://jallevex.api.parking.example/")]
    public class jallevexRespBean {
        
        private string billNoField;
        
        private string messageField;
        
        /// <summary>
        /// A value type: if the reply has no status element, the field keeps its default of 0.
        /// </summary>
        private int statusField;
        
        /// <summary>
        /// Plain string; nothing here parses or checks it.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string billNo {
            get {
                return this.billNoField;
            }
            set {
                this.billNoField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
        
        /// <summary>
        /// An int element, so non-numeric text in the reply makes deserialization fail.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
    }
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class parkCardRefundCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal parkCardRefundCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            // results[0] holds the deserialized reply bean.
            this.results = results;
        }
        
        public jallevexRespBean Result {
            get {
                // Throws if the call failed or was cancelled, before results[0] is read.
                this.RaiseExceptionIfNecessary();
                return ((jallevexRespBean)(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
namespace Jallevex.ExtendPort.Data.parkService {
    
    /// <summary>
    /// Handler signature for parkCardRefundCompleted; sender is the proxy that started the call.
    /// </summary>
    public delegate void parkCardRefundCompletedEventHandler(object sender, parkCardRefundCompletedEventArgs e);
}
