namespace VELTARA.MSS {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlType(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public enum MessagingModeType {
        
        synch,
        
        asynchClientServer,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlType(Namespace="http://ae.mobile-id.vn/TS102204/ext/v1.0.0")]
    public enum ReceiptMessagingModeType {
        
        synch,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    public delegate void MSS_ReceiptCompletedEventHandler(object sender, MSS_ReceiptCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    public delegate void MSS_RegistrationCompletedEventHandler(object sender, MSS_RegistrationCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    public delegate void MSS_ProfileQueryCompletedEventHandler(object sender, MSS_ProfileQueryCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    public delegate void MSS_SignatureCompletedEventHandler(object sender, MSS_SignatureCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    public delegate void MSS_StatusQueryCompletedEventHandler(object sender, MSS_StatusQueryCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="MSS_SignatureBinding", Namespace="http://uri.etsi.org/TS102204/etsi204-kiuru.wsdl")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MessageAbstractType))]
    public partial class MSS_SignatureBinding : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public MSS_SignatureBinding() {
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("#MSS_Signature", RequestElementName="MSS_Signature", RequestNamespace="http://uri.etsi.org/TS102204/etsi204-kiuru.wsdl", ResponseElementName="MSS_SignatureResponse", ResponseNamespace="http://uri.etsi.org/TS102204/etsi204-kiuru.wsdl", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("MSS_SignatureResp", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public MSS_SignatureRespType MSS_Signature([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] MSS_SignatureReqType MSS_SignatureReq) {
            object[] results = this.Invoke("MSS_Signature", new object[] {
                        MSS_SignatureReq});
            return ((MSS_SignatureRespType)(results[0]));
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="MSS_RegistrationBinding", Namespace="http://ae.mobile-id.vn/TS102204/ext/v1.0.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MessageAbstractType))]
    public partial class MSS_RegistrationBinding : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public MSS_RegistrationBinding() {
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("#MSS_Registration", RequestElementName="MSS_Registration", RequestNamespace="http://ae.mobile-id.vn/TS102204/ext/v1.0.0", ResponseElementName="MSS_RegistrationResponse", ResponseNamespace="http://ae.mobile-id.vn/TS102204/ext/v1.0.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("MSS_RegistrationResp", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public MSS_RegistrationRespType MSS_Registration([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] MSS_RegistrationReqType MSS_RegistrationReq) {
            object[] results = this.Invoke("MSS_Registration", new object[] {
                        MSS_RegistrationReq});
            return ((MSS_RegistrationRespType)(results[0]));
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MSS_SignatureReqType))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MSS_SignatureRespType))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MSS_RegistrationReqType))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MSS_RegistrationRespType))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public abstract partial class MessageAbstractType {
        
        private MessageAbstractTypeAP_Info aP_InfoField;
        
        private MessageAbstractTypeMSSP_Info mSSP_InfoField;
        
        private string majorVersionField;
        
        private string minorVersionField;
        
        public MessageAbstractTypeAP_Info AP_Info {
            get {
                return this.aP_InfoField;
            }
            set {
                this.aP_InfoField = value;
            }
        }
        
        public MessageAbstractTypeMSSP_Info MSSP_Info {
            get {
                return this.mSSP_InfoField;
            }
            set {
                this.mSSP_InfoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string MajorVersion {
            get {
                return this.majorVersionField;
            }
            set {
                this.majorVersionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string MinorVersion {
            get {
                return this.minorVersionField;
            }
            set {
                this.minorVersionField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class MessageAbstractTypeAP_Info {
        
        private string aP_IDField;
        
        private string aP_TransIDField;
        
        private string aP_PWDField;
        
        private System.DateTime instantField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string AP_ID {
            get {
                return this.aP_IDField;
            }
            set {
                this.aP_IDField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="NCName")]
        public string AP_TransID {
            get {
                return this.aP_TransIDField;
            }
            set {
                this.aP_TransIDField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute]
        public string AP_PWD {
            get {
                return this.aP_PWDField;
            }
            set {
                this.aP_PWDField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute]
        public System.DateTime Instant {
            get {
                return this.instantField;
            }
            set {
                this.instantField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class MessageAbstractTypeMSSP_Info {
        
        private MeshMemberType mSSP_IDField;
        
        public MeshMemberType MSSP_ID {
            get {
                return this.mSSP_IDField;
            }
            set {
                this.mSSP_IDField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class MeshMemberType {
        
        private string uRIField;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string URI {
            get {
                return this.uRIField;
            }
            set {
                this.uRIField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class MobileUserType {
        
        private string mSISDNField;
        
        public string MSISDN {
            get {
                return this.mSISDNField;
            }
            set {
                this.mSISDNField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class DataType {
        
        private string mimeTypeField;
        
        private string encodingField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute]
        public string MimeType {
            get {
                return this.mimeTypeField;
            }
            set {
                this.mimeTypeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute]
        public string Encoding {
            get {
                return this.encodingField;
            }
            set {
                this.encodingField = value;
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class mssURIType {
        
        private string mssURIField;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string mssURI {
            get {
                return this.mssURIField;
            }
            set {
                this.mssURIField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class AdditionalServiceType {
        
        private mssURIType descriptionField;
        
        public mssURIType Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class MSS_SignatureReqType : MessageAbstractType {
        
        private MobileUserType mobileUserField;
        
        private DataType dataToBeSignedField;
        
        private DataType dataToBeDisplayedField;
        
        private mssURIType signatureProfileField;
        
        private AdditionalServiceType[] additionalServicesField;
        
        private mssURIType mSS_FormatField;
        
        private string timeOutField;
        
        private MessagingModeType messagingModeField;
        
        public MobileUserType MobileUser {
            get {
                return this.mobileUserField;
            }
            set {
                this.mobileUserField = value;
            }
        }
        
        public DataType DataToBeSigned {
            get {
                return this.dataToBeSignedField;
            }
            set {
                this.dataToBeSignedField = value;
            }
        }
        
        public DataType DataToBeDisplayed {
            get {
                return this.dataToBeDisplayedField;
            }
            set {
                this.dataToBeDisplayedField = value;
            }
        }
        
        public mssURIType SignatureProfile {
            get {
                return this.signatureProfileField;
            }
            set {
                this.signatureProfileField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Service", IsNullable=false)]
        public AdditionalServiceType[] AdditionalServices {
            get {
                return this.additionalServicesField;
            }
            set {
                this.additionalServicesField = value;
            }
        }
        
        public mssURIType MSS_Format {
            get {
                return this.mSS_FormatField;
            }
            set {
                this.mSS_FormatField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="positiveInteger")]
        public string TimeOut {
            get {
                return this.timeOutField;
            }
            set {
                this.timeOutField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute]
        public MessagingModeType MessagingMode {
            get {
                return this.messagingModeField;
            }
            set {
                this.messagingModeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class MSS_SignatureRespType : MessageAbstractType {
        
        private SignatureType mSS_SignatureField;
        
        private StatusType statusField;
        
        public SignatureType MSS_Signature {
            get {
                return this.mSS_SignatureField;
            }
            set {
                this.mSS_SignatureField = value;
            }
        }
        
        public StatusType Status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class SignatureType {
        
        private byte[] itemField;
        
        [System.Xml.Serialization.XmlElementAttribute("Base64Signature", DataType="base64Binary")]
        public byte[] Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class StatusType {
        
        private StatusCodeType statusCodeField;
        
        public StatusCodeType StatusCode {
            get {
                return this.statusCodeField;
            }
            set {
                this.statusCodeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/TS102204/v1.1.2#")]
    public partial class StatusCodeType {
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ae.mobile-id.vn/TS102204/ext/v1.0.0")]
    public partial class MSS_RegistrationReqType : MessageAbstractType {
        
        private MobileUserType mobileUserField;
        
        public MobileUserType MobileUser {
            get {
                return this.mobileUserField;
            }
            set {
                this.mobileUserField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ae.mobile-id.vn/TS102204/ext/v1.0.0")]
    public partial class MSS_RegistrationRespType : MessageAbstractType {
        
        private StatusType statusField;
        
        private CertificateResponseType[] certificateResponseField;
        
        public StatusType Status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("CertificateResponse")]
        public CertificateResponseType[] CertificateResponse {
            get {
                return this.certificateResponseField;
            }
            set {
                this.certificateResponseField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ae.mobile-id.vn/TS102204/ext/v1.0.0")]
    public partial class CertificateResponseType {
        
        private byte[] x509CertificateField;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] X509Certificate {
            get {
                return this.x509CertificateField;
            }
            set {
                this.x509CertificateField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class MSS_ReceiptCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal MSS_ReceiptCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class MSS_RegistrationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal MSS_RegistrationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public MSS_RegistrationRespType Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((MSS_RegistrationRespType)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class MSS_ProfileQueryCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal MSS_ProfileQueryCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class MSS_SignatureCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal MSS_SignatureCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public MSS_SignatureRespType Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((MSS_SignatureRespType)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class MSS_StatusQueryCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal MSS_StatusQueryCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
}
