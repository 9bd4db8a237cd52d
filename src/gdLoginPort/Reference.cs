/*
 * SOAP client for a service that exchanges account records through four operations.
 * updateRequestLogAccountModel sends one accountModel and a string,
 * updateRequestLogAccountModelList sends an array and a string, queryAccountModel sends a
 * requestAccountInfoModel, and commitRequestAccount sends one accountModel. Each operation has a
 * blocking call, two async overloads and a private completion handler that raises the operation's
 * own event. The endpoint comes from application settings, and the constructor, Url and
 * UseDefaultCredentials share one flag that decides when default credentials are switched off.
 * accountModel is the XML shape of one account: a flat set of string elements plus a repeated
 * attrs list.
 */
namespace Jallevex.ExtendPort.Data.gdLoginPort {
    
    
    /// <summary>
    /// XmlInclude registers requestAccountModel, the base type of accountModel, with the serializer
    /// that this proxy builds.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="pullSoapAccountServiceSoapBinding", Namespace="http://impl.service.soap.ws.esc.para.com/")]
    [global::System.Xml.Serialization.XmlIncludeAttribute(typeof(requestAccountModel))]
    public class pullSoapAccountService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Each operation has its own callback field, built on that operation's first async call
        /// and reused for later calls.
        /// </summary>
        private System.Threading.SendOrPostCallback updateRequestLogAccountModelOperationCompleted;
        
        private System.Threading.SendOrPostCallback queryAccountModelOperationCompleted;
        
        private System.Threading.SendOrPostCallback updateRequestLogAccountModelListOperationCompleted;
        
        private System.Threading.SendOrPostCallback commitRequestAccountOperationCompleted;
        
        /// <summary>
        /// While false, the current default-credentials setting came from the constructor, and the
        /// Url setter may clear it.
        /// </summary>
        private bool useDefaultCredentialsSetExplicitly;
        
        public pullSoapAccountService() {
            // Assigned through the hiding Url setter, so its credential check runs here too.
            this.Url = global::Jallevex.ExtendPort.Data.Properties.Settings.Default.Jallevex_ExtendPort_Data_gdLoginPort_pullSoapAccountService;
            // Example: localhost on port 8080 is local, so default credentials are turned on; any
            // other host, or a port below 1024, is not.
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                // Must come after the line above, which set the flag to true through the
                // UseDefaultCredentials setter.
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                // For a remote endpoint, the base default is kept and the choice is locked so
                // later Url changes leave it alone.
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                // Credentials are cleared only when the old URL is local, the choice was
                // automatic, and the new URL is not local. The checks short-circuit, so the new
                // value is parsed only when the first two hold.
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <summary>
        /// Any explicit assignment sets the flag, so the Url setter no longer overrides the caller.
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
        /// Each of the four events is raised only by its own operation's completion handler; with
        /// no subscriber, the async result is dropped.
        /// </summary>
        public event updateRequestLogAccountModelCompletedEventHandler updateRequestLogAccountModelCompleted;
        
        public event queryAccountModelCompletedEventHandler queryAccountModelCompleted;
        
        public event updateRequestLogAccountModelListCompletedEventHandler updateRequestLogAccountModelListCompleted;
        
        public event commitRequestAccountCompletedEventHandler commitRequestAccountCompleted;
        
        /// <summary>
        /// Wrapped document/literal with an empty SOAP action; the request and response use a
        /// namespace different from the binding namespace declared on the class.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://service.soap.ws.esc.para.com/", ResponseNamespace="http://service.soap.ws.esc.para.com/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("return", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public responseModel updateRequestLogAccountModel([global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)] accountModel arg0, [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)] string arg1) {
            // arg0 is written as an unqualified arg0 element holding the accountModel's
            // properties, followed by arg1 as a plain string element.
            object[] results = this.Invoke("updateRequestLogAccountModel", new object[] {
                        arg0,
                        arg1});
            // results[0] is cast to responseModel; a null return value passes through the cast as
            // null.
            return ((responseModel)(results[0]));
        }
        
        public void updateRequestLogAccountModelAsync(accountModel arg0, string arg1) {
            // Null userState; the three-argument overload lets a call be cancelled or matched
            // through e.UserState.
            this.updateRequestLogAccountModelAsync(arg0, arg1, null);
        }
        
        public void updateRequestLogAccountModelAsync(accountModel arg0, string arg1, object userState) {
            // Lazily built once per proxy instance and reused for every later call of this
            // operation.
            if ((this.updateRequestLogAccountModelOperationCompleted == null)) {
                this.updateRequestLogAccountModelOperationCompleted = new System.Threading.SendOrPostCallback(this.OnupdateRequestLogAccountModelOperationCompleted);
            }
            this.InvokeAsync("updateRequestLogAccountModel", new object[] {
                        arg0,
                        arg1}, this.updateRequestLogAccountModelOperationCompleted, userState);
        }
        
        /// <summary>
        /// Only a subscribed event receives the outcome; the base class's InvokeCompletedEventArgs
        /// is handed on in typed form.
        /// </summary>
        private void OnupdateRequestLogAccountModelOperationCompleted(object arg) {
            if ((this.updateRequestLogAccountModelCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.updateRequestLogAccountModelCompleted(this, new updateRequestLogAccountModelCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Same wrapped, unqualified layout, but the single argument is a requestAccountInfoModel
        /// and the reply is a pullQueryAccountModel.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://service.soap.ws.esc.para.com/", ResponseNamespace="http://service.soap.ws.esc.para.com/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("return", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public pullQueryAccountModel queryAccountModel([global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)] requestAccountInfoModel arg0) {
            object[] results = this.Invoke("queryAccountModel", new object[] {
                        arg0});
            // A null return value passes through the cast as null, so check it before reading its
            // members.
            return ((pullQueryAccountModel)(results[0]));
        }
        
        public void queryAccountModelAsync(requestAccountInfoModel arg0) {
            this.queryAccountModelAsync(arg0, null);
        }
        
        /// <summary>
        /// With a userState, the call can be matched in queryAccountModelCompleted through
        /// e.UserState and cancelled with CancelAsync.
        /// </summary>
        public void queryAccountModelAsync(requestAccountInfoModel arg0, object userState) {
            if ((this.queryAccountModelOperationCompleted == null)) {
                this.queryAccountModelOperationCompleted = new System.Threading.SendOrPostCallback(this.OnqueryAccountModelOperationCompleted);
            }
            this.InvokeAsync("queryAccountModel", new object[] {
                        arg0}, this.queryAccountModelOperationCompleted, userState);
        }
        
        private void OnqueryAccountModelOperationCompleted(object arg) {
            if ((this.queryAccountModelCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.queryAccountModelCompleted(this, new queryAccountModelCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// The array parameter has an explicit element name, so each accountModel becomes its own
        /// repeated arg0 element with no container element. For example, two models produce two
        /// sibling arg0 elements followed by one arg1.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://service.soap.ws.esc.para.com/", ResponseNamespace="http://service.soap.ws.esc.para.com/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("return", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public responseModel updateRequestLogAccountModelList([global::System.Xml.Serialization.XmlElementAttribute("arg0", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)] accountModel[] arg0, [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)] string arg1) {
            // A null or empty arg0 array writes no arg0 elements, so both reach the service as the
            // same request.
            object[] results = this.Invoke("updateRequestLogAccountModelList", new object[] {
                        arg0,
                        arg1});
            return ((responseModel)(results[0]));
        }
        
        public void updateRequestLogAccountModelListAsync(accountModel[] arg0, string arg1) {
            this.updateRequestLogAccountModelListAsync(arg0, arg1, null);
        }
        
        /// <summary>
        /// Shares nothing with the single-model operation except the proxy itself; its callback and
        /// event are separate.
        /// </summary>
        public void updateRequestLogAccountModelListAsync(accountModel[] arg0, string arg1, object userState) {
            if ((this.updateRequestLogAccountModelListOperationCompleted == null)) {
                this.updateRequestLogAccountModelListOperationCompleted = new System.Threading.SendOrPostCallback(this.OnupdateRequestLogAccountModelListOperationCompleted);
            }
            this.InvokeAsync("updateRequestLogAccountModelList", new object[] {
                        arg0,
                        arg1}, this.updateRequestLogAccountModelListOperationCompleted, userState);
        }
        
        private void OnupdateRequestLogAccountModelListOperationCompleted(object arg) {
            if ((this.updateRequestLogAccountModelListCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.updateRequestLogAccountModelListCompleted(this, new updateRequestLogAccountModelListCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Takes only an accountModel and no second string, unlike the two update operations.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://service.soap.ws.esc.para.com/", ResponseNamespace="http://service.soap.ws.esc.para.com/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: global::System.Xml.Serialization.XmlElementAttribute("return", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public responseModel commitRequestAccount([global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)] accountModel arg0) {
            // Blocks until the reply arrives; SOAP faults and transport errors surface as
            // exceptions from Invoke.
            object[] results = this.Invoke("commitRequestAccount", new object[] {
                        arg0});
            return ((responseModel)(results[0]));
        }
        
        public void commitRequestAccountAsync(accountModel arg0) {
            this.commitRequestAccountAsync(arg0, null);
        }
        
        /// <summary>
        /// The completion arrives through commitRequestAccountCompleted; the callback field is
        /// built on the first call and reused.
        /// </summary>
        public void commitRequestAccountAsync(accountModel arg0, object userState) {
            if ((this.commitRequestAccountOperationCompleted == null)) {
                this.commitRequestAccountOperationCompleted = new System.Threading.SendOrPostCallback(this.OncommitRequestAccountOperationCompleted);
            }
            this.InvokeAsync("commitRequestAccount", new object[] {
                        arg0}, this.commitRequestAccountOperationCompleted, userState);
        }
        
        private void OncommitRequestAccountOperationCompleted(object arg) {
            if ((this.commitRequestAccountCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.commitRequestAccountCompleted(this, new commitRequestAccountCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Makes the base cancellation public; pass the userState given to the matching Async call.
        /// </summary>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            // A relative or malformed URL makes the Uri constructor throw, which propagates to the
            // caller of Url or the constructor.
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <summary>
    /// XML shape of one account, written in the service namespace after the members inherited from
    /// requestAccountModel. Each property maps to an unqualified element with the same name as the
    /// property, except attrs, which names its element explicitly.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.soap.ws.esc.para.com/")]
    public class accountModel : requestAccountModel {
        
        /// <summary>
        /// Backing fields are plain storage; the properties add no checks, and a null string leaves
        /// that element out of the XML.
        /// </summary>
        private string accountPwdField;
        
        private string appAccountStatusField;
        
        /// <summary>
        /// Sent as a repeated attrs element, one element per entry.
        /// </summary>
        private userExt[] attrsField;
        
        /// <summary>
        /// Dates travel as raw strings; nothing here checks or converts their format, so the caller
        /// supplies text in the form the service expects.
        /// </summary>
        private string birthdateField;
        
        private string cmpnySeniorityDtField;
        
        private string deptIdField;
        
        private string deptNameField;
        
        private string emailAddrField;
        
        private string immutableIdField;
        
        private string nameField;
        
        /// <summary>
        /// The element name comes from the property name because the attribute gives none, so
        /// renaming operaionAct changes the element the service receives.
        /// </summary>
        private string operaionActField;
        
        private string orgPathNameField;
        
        private string personImgUrlField;
        
        private string phoneField;
        
        private string phone1Field;
        
        private string positionNameField;
        
        private string positionNbrField;
        
        /// <summary>
        /// Plain string element that the update operations send inside arg0.
        /// </summary>
        private string requestLogIdField;
        
        /// <summary>
        /// A single string element; nothing here splits or validates it.
        /// </summary>
        private string roleIdsField;
        
        private string sexField;
        
        private string shortNumField;
        
        private string cJobLvCodeField;
        
        /// <summary>
        /// Unqualified form means the child element has no namespace, even though the type itself
        /// is in the service namespace.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string accountPwd {
            get {
                return this.accountPwdField;
            }
            set {
                this.accountPwdField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string appAccountStatus {
            get {
                return this.appAccountStatusField;
            }
            set {
                this.appAccountStatusField = value;
            }
        }
        
        /// <summary>
        /// IsNullable applies to each entry: a null entry becomes a nil attrs element, while a null
        /// array writes no attrs elements.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute("attrs", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true)]
        public userExt[] attrs {
            get {
                return this.attrsField;
            }
            set {
                this.attrsField = value;
            }
        }
        
        /// <summary>
        /// Like every other string member, the value is sent exactly as set, and null leaves the
        /// element out.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string birthdate {
            get {
                return this.birthdateField;
            }
            set {
                this.birthdateField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string cmpnySeniorityDt {
            get {
                return this.cmpnySeniorityDtField;
            }
            set {
                this.cmpnySeniorityDtField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string deptId {
            get {
                return this.deptIdField;
            }
            set {
                this.deptIdField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string deptName {
            get {
                return this.deptNameField;
            }
            set {
                this.deptNameField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string emailAddr {
            get {
                return this.emailAddrField;
            }
            set {
                this.emailAddrField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string immutableId {
            get {
                return this.immutableIdField;
            }
            set {
                this.immutableIdField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string operaionAct {
            get {
                return this.operaionActField;
            }
            set {
                this.operaionActField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string orgPathName {
            get {
                return this.orgPathNameField;
            }
            set {
                this.orgPathNameField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string personImgUrl {
            get {
                return this.personImgUrlField;
            }
            set {
                this.personImgUrlField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string phone {
            get {
                return this.phoneField;
            }
            set {
                this.phoneField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string phone1 {
            get {
                return this.phone1Field;
            }
            set {
                this.phone1Field = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string positionName {
            get {
                return this.positionNameField;
            }
            set {
                this.positionNameField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string positionNbr {
            get {
                return this.positionNbrField;
            }
            set {
                this.positionNbrField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string requestLogId {
            get {
                return this.requestLogIdField;
            }
            set {
                this.requestLogIdField = value;
            }
        }
        
        /// <summary>
        /// Renaming the property would change the element name, because its XmlElement attribute
        /// does not set one.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string roleIds {
            get {
                return this.roleIdsField;
            }
            set {
                this.roleIdsField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string sex {
            get {
                return this.sexField;
            }
            set {
                this.sexField = value;
            }
        }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string shortNum {
            get {
                return this.shortNumField;
            }
            set {
                this.shortNumField = value;
            }
        }
        
        /// <summary>
        /// Declared last, so it is normally written after shortNum; XmlSerializer follows member
        /// order, and moving the property moves the element.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string cJobLvCode {
            get {
                return this.cJobLvCodeField;
            }
            set {
                this.cJobLvCodeField = value;
            }
        }
    }
}

#pragma warning restore 1591
