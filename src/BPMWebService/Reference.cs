namespace Jallevex.ExtendPort.Data.BPMWebService {
    using System.Xml.Serialization;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System;
    using System.ComponentModel;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(interfaceResponseData))]
    [System.Web.Services.WebServiceBindingAttribute(Name="InAndOutDataServiceServiceSoapBinding", Namespace="http://service.inandoutdata.webservice.draratix.com/")]
    public class InAndOutDataServiceService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        private System.Threading.SendOrPostCallback Set_InAndOutDataOperationCompleted;

        private bool useDefaultCredentialsSetExplicitly;

        public InAndOutDataServiceService() {
            this.Url = global::Jallevex.ExtendPort.Data.Properties.Settings.Default.Jallevex_ExtendPort_Data_BPMWebService_InAndOutDataServiceService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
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
        
        public event Set_InAndOutDataCompletedEventHandler Set_InAndOutDataCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://service.inandoutdata.webservice.draratix.com/", ResponseNamespace="http://service.inandoutdata.webservice.draratix.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public inAndOutDataResult Set_InAndOutData([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string yusuanzhutibianhao, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string lixiangshijian, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string kaishishijian, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string jieshushijian, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string nsrsbh, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string leixing, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string sourcesystem, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string targetsystem, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string username, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string password, [System.Xml.Serialization.XmlElementAttribute("inAndOutDataDetail", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] inAndOutDataDetail[] inAndOutDataDetail) {
            object[] results = this.Invoke("Set_InAndOutData", new object[] {
                        yusuanzhutibianhao,
                        lixiangshijian,
                        kaishishijian,
                        jieshushijian,
                        nsrsbh,
                        leixing,
                        sourcesystem,
                        targetsystem,
                        username,
                        password,
                        inAndOutDataDetail});
            return ((inAndOutDataResult)(results[0]));
        }
        
        public void Set_InAndOutDataAsync(string yusuanzhutibianhao, string lixiangshijian, string kaishishijian, string jieshushijian, string nsrsbh, string leixing, string sourcesystem, string targetsystem, string username, string password, inAndOutDataDetail[] inAndOutDataDetail) {
            this.Set_InAndOutDataAsync(yusuanzhutibianhao, lixiangshijian, kaishishijian, jieshushijian, nsrsbh, leixing, sourcesystem, targetsystem, username, password, inAndOutDataDetail, null);
        }
        
        public void Set_InAndOutDataAsync(string yusuanzhutibianhao, string lixiangshijian, string kaishishijian, string jieshushijian, string nsrsbh, string leixing, string sourcesystem, string targetsystem, string username, string password, inAndOutDataDetail[] inAndOutDataDetail, object userState) {
            if ((this.Set_InAndOutDataOperationCompleted == null)) {
                this.Set_InAndOutDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSet_InAndOutDataOperationCompleted);
            }
            this.InvokeAsync("Set_InAndOutData", new object[] {
                        yusuanzhutibianhao,
                        lixiangshijian,
                        kaishishijian,
                        jieshushijian,
                        nsrsbh,
                        leixing,
                        sourcesystem,
                        targetsystem,
                        username,
                        password,
                        inAndOutDataDetail}, this.Set_InAndOutDataOperationCompleted, userState);
        }
        
        private void OnSet_InAndOutDataOperationCompleted(object arg) {
            if ((this.Set_InAndOutDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.Set_InAndOutDataCompleted(this, new Set_InAndOutDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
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
    
}
namespace Jallevex.ExtendPort.Data.BPMWebService {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.inandoutdata.webservice.draratix.com/")]
    public class inAndOutDataDetail {
        
        private string buHanShuiJinEField;
        
        private string hanShuiJinEField;
        
        private string keMuBianHaoField;
        
        private string shuiJinField;
        
        private string shuiLvField;
        
        private string zhuTiBianHaoField;
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string buHanShuiJinE {
            get {
                return this.buHanShuiJinEField;
            }
            set {
                this.buHanShuiJinEField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string hanShuiJinE {
            get {
                return this.hanShuiJinEField;
            }
            set {
                this.hanShuiJinEField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string keMuBianHao {
            get {
                return this.keMuBianHaoField;
            }
            set {
                this.keMuBianHaoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string shuiJin {
            get {
                return this.shuiJinField;
            }
            set {
                this.shuiJinField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string shuiLv {
            get {
                return this.shuiLvField;
            }
            set {
                this.shuiLvField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string zhuTiBianHao {
            get {
                return this.zhuTiBianHaoField;
            }
            set {
                this.zhuTiBianHaoField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.inandoutdata.webservice.draratix.com/")]
    public class resultResponseBean {
        
        private string descField;
        
        private string messageField;
        
        private string stateField;
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string desc {
            get {
                return this.descField;
            }
            set {
                this.descField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string state {
            get {
                return this.stateField;
            }
            set {
                this.stateField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.inandoutdata.webservice.draratix.com/")]
    public class pageResponseBean {
        
        private string countField;
        
        private string currentpageField;
        
        private string pagesizeField;
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string count {
            get {
                return this.countField;
            }
            set {
                this.countField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string currentpage {
            get {
                return this.currentpageField;
            }
            set {
                this.currentpageField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string pagesize {
            get {
                return this.pagesizeField;
            }
            set {
                this.pagesizeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.inandoutdata.webservice.draratix.com/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(inAndOutDataResult))]
    public class interfaceResponseData {
        
        private pageResponseBean pageResponseBeanField;
        
        private resultResponseBean resultResponseBeanField;
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public pageResponseBean pageResponseBean {
            get {
                return this.pageResponseBeanField;
            }
            set {
                this.pageResponseBeanField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public resultResponseBean resultResponseBean {
            get {
                return this.resultResponseBeanField;
            }
            set {
                this.resultResponseBeanField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://service.inandoutdata.webservice.draratix.com/")]
    public class inAndOutDataResult : interfaceResponseData {
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Set_InAndOutDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal Set_InAndOutDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public inAndOutDataResult Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((inAndOutDataResult)(this.results[0]));
            }
        }
    }
}
