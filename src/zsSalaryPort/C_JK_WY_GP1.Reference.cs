namespace Jallevex.ExtendPort.Data.zsSalaryPort {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="C_JK_WY_GP1_Binding", Namespace="http://xmlns.oracle.com/Enterprise/HCM/services/C_JK_WY_GP1.1")]
    public class C_JK_WY_GP1 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback wyGP1OperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public C_JK_WY_GP1() {
            this.Url = global::Jallevex.ExtendPort.Data.Properties.Settings.Default.Jallevex_ExtendPort_Data_zsSalaryPort_C_JK_WY_GP1;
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
        public event wyGP1CompletedEventHandler wyGP1Completed;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("wyGP1.v1", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("C_JK_WY1_RSP", Namespace="http://xmlns.oracle.com/Enterprise/Tools/schemas/C_JK_WY1_RSP.V1")]
        public responseData wyGP1([System.Xml.Serialization.XmlElementAttribute(Namespace="http://xmlns.oracle.com/Enterprise/Tools/schemas/C_JK_WY1_REQ.V1")] requestData C_JK_WY1_REQ) {
            object[] results = this.Invoke("wyGP1", new object[] {
                        C_JK_WY1_REQ});
            return ((responseData)(results[0]));
        }
        
        /// <remarks/>
        public void wyGP1Async(requestData C_JK_WY1_REQ) {
            this.wyGP1Async(C_JK_WY1_REQ, null);
        }
        
        /// <remarks/>
        public void wyGP1Async(requestData C_JK_WY1_REQ, object userState) {
            if ((this.wyGP1OperationCompleted == null)) {
                this.wyGP1OperationCompleted = new System.Threading.SendOrPostCallback(this.OnwyGP1OperationCompleted);
            }
            this.InvokeAsync("wyGP1", new object[] {
                        C_JK_WY1_REQ}, this.wyGP1OperationCompleted, userState);
        }
        
        private void OnwyGP1OperationCompleted(object arg) {
            if ((this.wyGP1Completed != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.wyGP1Completed(this, new wyGP1CompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://xmlns.oracle.com/Enterprise/Tools/schemas/C_JK_WY1_REQ.V1")]
    public class requestData {
        
        private string json_stringField;
        
        /// <remarks/>
        public string json_string {
            get {
                return this.json_stringField;
            }
            set {
                this.json_stringField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://xmlns.oracle.com/Enterprise/Tools/schemas/C_JK_WY1_RSP.V1")]
    public class responseData {
        
        private string json_stringField;
        
        /// <remarks/>
        public string json_string {
            get {
                return this.json_stringField;
            }
            set {
                this.json_stringField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class wyGP1CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal wyGP1CompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public responseData Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((responseData)(this.results[0]));
            }
        }
    }
}
