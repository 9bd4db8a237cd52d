/*
 * Calls the remote SOAP operation disGHVoucherData, which takes three strings and returns one
 * string, either as a blocking call or through an event. The proxy reads its endpoint from
 * application settings when it is built. The constructor, Url and UseDefaultCredentials share the
 * useDefaultCredentialsSetExplicitly flag, which decides whether moving off a localhost endpoint
 * turns default credentials off. An async call starts in disGHVoucherDataAsync, returns through
 * OndisGHVoucherDataOperationCompleted, and reaches subscribers as
 * disGHVoucherDataCompletedEventArgs, whose Result rethrows any failure.
 */
namespace Jallevex.ExtendPort.Data.NCService {
    
    
    /// <summary>
    /// Invoke and InvokeAsync from SoapHttpClientProtocol do the HTTP and XML work; the methods
    /// here name the operation and pack its arguments in order.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="INCVoucherServiceSOAP11Binding", Namespace="http://yghc.web.uapbd.itf.nc/INCVoucherService")]
    public class INCVoucherService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Completion callback built on the first disGHVoucherDataAsync call and reused by every
        /// later one on this instance; it stays null until then.
        /// </summary>
        private System.Threading.SendOrPostCallback disGHVoucherDataOperationCompleted;
        
        /// <summary>
        /// While false, the default-credentials setting was chosen automatically by the
        /// constructor, and the Url setter may switch it off when the endpoint leaves localhost.
        /// </summary>
        private bool useDefaultCredentialsSetExplicitly;
        
        public INCVoucherService() {
            // Goes through this class's own Url setter rather than base.Url, so the credential
            // rule in that setter also applies here.
            this.Url = global::Jallevex.ExtendPort.Data.Properties.Settings.Default.Jallevex_ExtendPort_Data_NCService_INCVoucherService;
            // Example: an endpoint on host localhost with port 8080 counts as local and gets
            // default credentials; a remote host, or localhost on port 80, takes the else branch.
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                // Must follow the line above, because the UseDefaultCredentials setter has just
                // set the flag to true; clearing it marks the choice as automatic so the Url
                // setter can later undo it.
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <summary>
        /// Hides the base Url so that every assignment made through this type first decides whether
        /// to drop default credentials.
        /// </summary>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                // All three conditions must hold. The current URL is local, the credentials were
                // chosen by the constructor, and the new URL is not local. Example: localhost:8080
                // to a remote host on port 80 clears them, while localhost to localhost keeps
                // them.
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <summary>
        /// Any explicit assignment, true or false, marks the choice as the caller's, and from then
        /// on the Url setter leaves it alone.
        /// </summary>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <summary>
        /// Raised when an async call completes; if no handler is attached, that call's result is
        /// discarded.
        /// </summary>
        public event disGHVoucherDataCompletedEventHandler disGHVoucherDataCompleted;
        
        /// <summary>
        /// Document/literal wrapped call with SOAP action urn:disGHVoucherData. The parameters
        /// travel as unqualified elements named string, string1 and string2, so renaming a
        /// parameter changes the XML sent.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:disGHVoucherData", RequestNamespace="http://yghc.web.uapbd.itf.nc/INCVoucherService", ResponseNamespace="http://yghc.web.uapbd.itf.nc/INCVoucherService", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("return", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true)]
        public string disGHVoucherData([global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true)] string @string, [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true)] string string1, [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true)] string string2) {
            // Blocks until the reply arrives and throws on a SOAP fault or transport error;
            // results holds the return value at index 0.
            object[] results = this.Invoke("disGHVoucherData", new object[] {
                        @string,
                        string1,
                        string2});
            // The return element is nillable, so a nil reply comes back as null rather than
            // throwing.
            return ((string)(results[0]));
        }
        
        public void disGHVoucherDataAsync(string @string, string string1, string string2) {
            // Passes null as userState; use the four-argument overload to tag a call for
            // CancelAsync or to tell completions apart.
            this.disGHVoucherDataAsync(@string, string1, string2, null);
        }
        
        public void disGHVoucherDataAsync(string @string, string string1, string string2, object userState) {
            if ((this.disGHVoucherDataOperationCompleted == null)) {
                this.disGHVoucherDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OndisGHVoucherDataOperationCompleted);
            }
            this.InvokeAsync("disGHVoucherData", new object[] {
                        @string,
                        string1,
                        string2}, this.disGHVoucherDataOperationCompleted, userState);
        }
        
        private void OndisGHVoucherDataOperationCompleted(object arg) {
            // The InvokeCompletedEventArgs supplied by the base class are handed on unchanged in
            // the typed event args.
            if ((this.disGHVoucherDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.disGHVoucherDataCompleted(this, new disGHVoucherDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            // Makes the base cancellation public; pass the same userState object that was given to
            // disGHVoucherDataAsync.
            base.CancelAsync(userState);
        }
        
        /// <summary>
        /// Returns true for an absolute URL whose host is localhost, in any letter case, and whose
        /// port is 1024 or above; null or empty input returns false without parsing.
        /// </summary>
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            // A relative or malformed string makes the Uri constructor throw, and the exception
            // reaches the constructor or the Url setter that called this method.
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <summary>
    /// Typed result of an async call; Result unwraps the single string return value.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class disGHVoucherDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal disGHVoucherDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public string Result {
            get {
                // Throws first if the call failed or was cancelled, so results[0] is read only
                // after success. When Error is set, reading Result rethrows that error wrapped in
                // a TargetInvocationException.
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
namespace Jallevex.ExtendPort.Data.NCService {
    
    /// <summary>
    /// Signature for disGHVoucherDataCompleted handlers; sender is the proxy that started the call.
    /// </summary>
    public delegate void disGHVoucherDataCompletedEventHandler(object sender, disGHVoucherDataCompletedEventArgs e);
}
