// The data contracts, completion delegates and event arguments of the account directory's web
// reference (pullSoapAccountService), in the shape wsdl.exe gives them: each member is an
// unqualified element of the same name in the service's namespace.
namespace Jallevex.ExtendPort.Data.gdLoginPort {
    
    
    /// <summary>
    /// The account as the directory names it: operator ID (the user's number in the platform) and
    /// employee ID. accountModel carries the rest.
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlIncludeAttribute(typeof(accountModel))]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.soap.ws.esc.para.com/")]
    public class requestAccountModel {
        
        /// <summary>
        /// With IsNullable left false, XmlSerializer leaves the element out of the request when the
        /// value is null, so an unset ID is absent rather than sent empty.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string emplId { get; set; }
        
        /// <summary>
        /// Same rule as emplId: a null value means no oprId element at all.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string oprId { get; set; }
    }
    
    /// <summary>The query for accounts to pull: the system's app code and key, a page, and the last sync time or one account (uid).</summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.soap.ws.esc.para.com/")]
    public class requestAccountInfoModel {
        
        /// <summary>
        /// All five fields are strings on the wire, so the caller formats pageNum and syncTime
        /// itself; any left null are sent as absent elements.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string appcode { get; set; }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string key { get; set; }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string pageNum { get; set; }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string syncTime { get; set; }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string uid { get; set; }
    }
    
    /// <summary>The reply to a query: RetCode "0" with the accounts in retList, or another code with RetMsg.</summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.soap.ws.esc.para.com/")]
    public class pullQueryAccountModel {
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string RetCode { get; set; }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string RetMsg { get; set; }
        
        /// <summary>
        /// Bound to repeated retList elements directly under the reply, with no wrapping list
        /// element. IsNullable lets a nil entry come back as a null slot, so loops over the array
        /// should skip nulls. A reply with no accounts may leave the array null.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute("retList", Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true)]
        public accountModel[] retList { get; set; }
    }
    
    /// <summary>The reply to an update or commit: RetCode "0" when taken, else RetMsg says why.</summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.soap.ws.esc.para.com/")]
    public class responseModel {
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string RetCode { get; set; }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string RetMsg { get; set; }
    }
    
    /// <summary>An extra attribute of an account, by name.</summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.soap.ws.esc.para.com/")]
    public class userExt {
        
        /// <summary>
        /// One name/value pair; several userExt entries can describe one account, and nothing here
        /// keeps the names unique.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string name { get; set; }
        
        [global::System.Xml.Serialization.XmlElementAttribute(Form=global::System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string value { get; set; }
    }
    
    /// <summary>
    /// Signature a handler must have to receive the completion of updateRequestLogAccountModel; the
    /// outcome, error or cancellation arrives in e.
    /// </summary>
    public delegate void updateRequestLogAccountModelCompletedEventHandler(object sender, updateRequestLogAccountModelCompletedEventArgs e);
    
    /// <summary>
    /// Same pattern for queryAccountModel, whose e.Result is the pullQueryAccountModel reply.
    /// </summary>
    public delegate void queryAccountModelCompletedEventHandler(object sender, queryAccountModelCompletedEventArgs e);
    
    public delegate void updateRequestLogAccountModelListCompletedEventHandler(object sender, updateRequestLogAccountModelListCompletedEventArgs e);
    
    /// <summary>
    /// Same pattern for commitRequestAccount, whose e.Result is a responseModel.
    /// </summary>
    public delegate void commitRequestAccountCompletedEventHandler(object sender, commitRequestAccountCompletedEventArgs e);
    
    /// <summary>
    /// Carries the outcome of an asynchronous updateRequestLogAccountModel call. The base class
    /// holds Error, Cancelled and UserState, and results holds the returned values.
    /// </summary>
    public class updateRequestLogAccountModelCompletedEventArgs : global::System.ComponentModel.AsyncCompletedEventArgs {
        
        /// <summary>
        /// The call's return values in order; only index 0, the responseModel, is read.
        /// </summary>
        private object[] results;
        
        /// <summary>
        /// Internal, so only code in this assembly builds it. userState is the token given when the
        /// call was started, letting one handler tell overlapping calls apart.
        /// </summary>
        internal updateRequestLogAccountModelCompletedEventArgs(object[] results, global::System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public responseModel Result {
            get {
                // RaiseExceptionIfNecessary throws TargetInvocationException wrapping Error when
                // the call failed, and InvalidOperationException when it was cancelled, so check
                // e.Error and e.Cancelled before reading Result.
                this.RaiseExceptionIfNecessary();
                // The cast throws InvalidCastException if results[0] is not a responseModel; a
                // null entry passes through as null.
                return ((responseModel)(this.results[0]));
            }
        }
    }
    
    public class queryAccountModelCompletedEventArgs : global::System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal queryAccountModelCompletedEventArgs(object[] results, global::System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public pullQueryAccountModel Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Same guard as above. A reply that arrives without error can still carry a
                // failing RetCode, so that code must be checked before using retList.
                return ((pullQueryAccountModel)(this.results[0]));
            }
        }
    }
    
    public class updateRequestLogAccountModelListCompletedEventArgs : global::System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal updateRequestLogAccountModelListCompletedEventArgs(object[] results, global::System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <summary>
        /// Same shape as the single-model update; the reply to the list call is also a
        /// responseModel.
        /// </summary>
        public responseModel Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((responseModel)(this.results[0]));
            }
        }
    }
    
    public class commitRequestAccountCompletedEventArgs : global::System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal commitRequestAccountCompletedEventArgs(object[] results, global::System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <summary>
        /// Same guard. A commit that completes without an exception still reports acceptance or
        /// refusal only through RetCode.
        /// </summary>
        public responseModel Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((responseModel)(this.results[0]));
            }
        }
    }
}
