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
}
