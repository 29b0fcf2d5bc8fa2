namespace CysaTia.UserConnectService {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enUserType {
        
        /// <remarks/>
        Management,
        
        /// <remarks/>
        Entwickler,
        
        /// <remarks/>
        Supporter,
        
        /// <remarks/>
        Enduser,
        
        /// <remarks/>
        System,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enUserStatus {
        
        /// <remarks/>
        Registered,
        
        /// <remarks/>
        Assigned,
        
        /// <remarks/>
        Disabled,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enVisibilty {
        
        /// <remarks/>
        intern,
        
        /// <remarks/>
        ProjektGroup,
        
        /// <remarks/>
        BetaUser,
        
        /// <remarks/>
        Public,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enStoreProvider {
        
        /// <remarks/>
        Google,
        
        /// <remarks/>
        Apple,
        
        /// <remarks/>
        Desktop,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enReleaseTyp {
        
        /// <remarks/>
        Intern,
        
        /// <remarks/>
        Beta,
        
        /// <remarks/>
        Public,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enReleaseState {
        
        /// <remarks/>
        Created,
        
        /// <remarks/>
        Planned,
        
        /// <remarks/>
        Build,
        
        /// <remarks/>
        Test,
        
        /// <remarks/>
        Pubished,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enPlattform {
        
        /// <remarks/>
        Android,
        
        /// <remarks/>
        iOS,
        
        /// <remarks/>
        WindowsDesktop,
        
        /// <remarks/>
        alle,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enLizenzTyp {
        
        /// <remarks/>
        enUndefined,
        
        /// <remarks/>
        enBeta,
        
        /// <remarks/>
        enTestzeitraum,
        
        /// <remarks/>
        enKostenlos,
        
        /// <remarks/>
        enEinmalkauf,
        
        /// <remarks/>
        Abo,
        
        /// <remarks/>
        AboGekuendigt,
        
        /// <remarks/>
        AboHandyTestZeitraum,
        
        /// <remarks/>
        AboHandy,
        
        /// <remarks/>
        AboHandyTernminiert,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enRcCheckUserRabatt {
        
        /// <remarks/>
        OK,
        
        /// <remarks/>
        NotFound,
        
        /// <remarks/>
        NoEMail,
        
        /// <remarks/>
        NoInstall,
        
        /// <remarks/>
        RabattUsed,
        
        /// <remarks/>
        RabattNotUsable,
        
        /// <remarks/>
        RabattInvalid,
        
        /// <remarks/>
        UnknownRabatt,
        
        /// <remarks/>
        AccessErrorPartnerSystem,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enRabattAktionTyp {
        
        /// <remarks/>
        KeinRabatt,
        
        /// <remarks/>
        AllgemeineAktion,
        
        /// <remarks/>
        Partner_VermieterVerein,
        
        /// <remarks/>
        Partner_HG_Bad_Salzig,
        
        /// <remarks/>
        Melvovan_Vorteilswelt,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enType {
        
        /// <remarks/>
        BetaTest,
        
        /// <remarks/>
        Teilen,
        
        /// <remarks/>
        Influencer,
        
        /// <remarks/>
        Newsletter,
        
        /// <remarks/>
        Blog,
        
        /// <remarks/>
        Podcast,
        
        /// <remarks/>
        eigenerYoutube,
        
        /// <remarks/>
        Anzeige,
        
        /// <remarks/>
        KundenMails,
        
        /// <remarks/>
        TeamFresh,
        
        /// <remarks/>
        Mitarbeiter,
        
        /// <remarks/>
        VellazaWebSite,
        
        /// <remarks/>
        GoogleWerbung,
        
        /// <remarks/>
        externenYoutube,
        
        /// <remarks/>
        Partner,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enMarketingChanel {
        
        /// <remarks/>
        GoogleAds,
        
        /// <remarks/>
        Facebook,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum GamificationAccountTyp {
        
        /// <remarks/>
        Anonym,
        
        /// <remarks/>
        Avator,
        
        /// <remarks/>
        KlarName,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum enDynContentItemType {
        
        /// <remarks/>
        InfoPopup,
        
        /// <remarks/>
        Browser,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Customer {
        
        private string firstNameField;
        
        private string lastNameField;
        
        private string emailAddressField;
        
        private int countryIdField;
        
        private string externalCustomerIdField;
        
        /// <remarks/>
        public string FirstName {
            get { return this.firstNameField; }
            set { this.firstNameField = value; }
        }
        
        /// <remarks/>
        public string LastName {
            get { return this.lastNameField; }
            set { this.lastNameField = value; }
        }
        
        /// <remarks/>
        public string EmailAddress {
            get { return this.emailAddressField; }
            set { this.emailAddressField = value; }
        }
        
        /// <remarks/>
        public int CountryId {
            get { return this.countryIdField; }
            set { this.countryIdField = value; }
        }
        
        /// <remarks/>
        public string ExternalCustomerId {
            get { return this.externalCustomerIdField; }
            set { this.externalCustomerIdField = value; }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class rcCreateCustomer {
        
        private int sessionIdField;
        
        private int customerIdField;
        
        private int seriennummerField;
        
        /// <remarks/>
        public int SessionId {
            get { return this.sessionIdField; }
            set { this.sessionIdField = value; }
        }
        
        /// <remarks/>
        public int CustomerId {
            get { return this.customerIdField; }
            set { this.customerIdField = value; }
        }
        
        /// <remarks/>
        public int Seriennummer {
            get { return this.seriennummerField; }
            set { this.seriennummerField = value; }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(rcCustomerLizenzQuery))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class rcCustomerLizenz {
        
        private int customerIdField;
        
        private int seriennummerField;
        
        private int lizenzTypField;
        
        private System.DateTime lizenzAblaufField;
        
        private int lizenzOptionField;
        
        /// <remarks/>
        public int CustomerId {
            get { return this.customerIdField; }
            set { this.customerIdField = value; }
        }
        
        /// <remarks/>
        public int Seriennummer {
            get { return this.seriennummerField; }
            set { this.seriennummerField = value; }
        }
        
        /// <remarks/>
        public int LizenzTyp {
            get { return this.lizenzTypField; }
            set { this.lizenzTypField = value; }
        }
        
        /// <remarks/>
        public System.DateTime LizenzAblauf {
            get { return this.lizenzAblaufField; }
            set { this.lizenzAblaufField = value; }
        }
        
        /// <remarks/>
        public int LizenzOption {
            get { return this.lizenzOptionField; }
            set { this.lizenzOptionField = value; }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class rcCustomerLizenzQuery : rcCustomerLizenz {
        
        private int toDoField;
        
        private string toDoDetailsField;
        
        /// <remarks/>
        public int toDo {
            get { return this.toDoField; }
            set { this.toDoField = value; }
        }
        
        /// <remarks/>
        public string ToDoDetails {
            get { return this.toDoDetailsField; }
            set { this.toDoDetailsField = value; }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Releases {
        
        private int nMinVersionField;
        
        private int nAktVersionField;
        
        private int nBetaVersionField;
        
        /// <remarks/>
        public int nMinVersion {
            get { return this.nMinVersionField; }
            set { this.nMinVersionField = value; }
        }
        
        /// <remarks/>
        public int nAktVersion {
            get { return this.nAktVersionField; }
            set { this.nAktVersionField = value; }
        }
        
        /// <remarks/>
        public int nBetaVersion {
            get { return this.nBetaVersionField; }
            set { this.nBetaVersionField = value; }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class DocTemplateShort {
        
        private int idField;
        
        private string nameField;
        
        /// <remarks/>
        public int Id {
            get { return this.idField; }
            set { this.idField = value; }
        }
        
        /// <remarks/>
        public string Name {
            get { return this.nameField; }
            set { this.nameField = value; }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class rcGamificationData {
        
        private GamificationAccountTyp accountTypField;
        
        private string nameField;
        
        private uint nPagesField;
        
        private uint nDocumentsField;
        
        /// <remarks/>
        public GamificationAccountTyp AccountTyp {
            get { return this.accountTypField; }
            set { this.accountTypField = value; }
        }
        
        /// <remarks/>
        public string Name {
            get { return this.nameField; }
            set { this.nameField = value; }
        }
        
        /// <remarks/>
        public uint nPages {
            get { return this.nPagesField; }
            set { this.nPagesField = value; }
        }
        
        /// <remarks/>
        public uint nDocuments {
            get { return this.nDocumentsField; }
            set { this.nDocumentsField = value; }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class DynContentItem {
        
        private int idField;
        
        private enDynContentItemType typeField;
        
        private int prioField;
        
        private int triggerField;
        
        private int countField;
        
        private int tageField;
        
        private string uRLField;
        
        private string textField;
        
        private System.DateTime gueltigAbField;
        
        private System.DateTime gueltigBisField;
        
        /// <remarks/>
        public int Id {
            get { return this.idField; }
            set { this.idField = value; }
        }
        
        /// <remarks/>
        public enDynContentItemType Type {
            get { return this.typeField; }
            set { this.typeField = value; }
        }
        
        /// <remarks/>
        public int Prio {
            get { return this.prioField; }
            set { this.prioField = value; }
        }
        
        /// <remarks/>
        public int Trigger {
            get { return this.triggerField; }
            set { this.triggerField = value; }
        }
        
        /// <remarks/>
        public int Count {
            get { return this.countField; }
            set { this.countField = value; }
        }
        
        /// <remarks/>
        public int Tage {
            get { return this.tageField; }
            set { this.tageField = value; }
        }
        
        /// <remarks/>
        public string URL {
            get { return this.uRLField; }
            set { this.uRLField = value; }
        }
        
        /// <remarks/>
        public string Text {
            get { return this.textField; }
            set { this.textField = value; }
        }
        
        /// <remarks/>
        public System.DateTime GueltigAb {
            get { return this.gueltigAbField; }
            set { this.gueltigAbField = value; }
        }
        
        /// <remarks/>
        public System.DateTime GueltigBis {
            get { return this.gueltigBisField; }
            set { this.gueltigBisField = value; }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="UserConnectService.UserConnectServiceSoap")]
    public interface UserConnectServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAktReleases", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Releases GetAktReleases(int nTyp);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AddAnonymActionEntry", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void AddAnonymActionEntry(int nCustomerId, int nTyp, int nAction, string sText1, string sText2, string sText3);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CreateCustomer", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        rcCreateCustomer CreateCustomer(int nToken, Customer oCustomer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CreateCustomerOrder", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        rcCustomerLizenz CreateCustomerOrder(int nSessionId, int nCustomerId, int nSeriennummer, int nLizenzTyp);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCustomerLizenzV2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        rcCustomerLizenzQuery GetCustomerLizenzV2(int nToken, int nCustomerId, int nSeriennummer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RegisterGamificationAccount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool RegisterGamificationAccount(string sIdent, GamificationAccountTyp accountTyp, string sName, uint nPages, uint nDocuments);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AddGamificationCount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool AddGamificationCount(string sIdent, uint nIncPages, uint nIncDocuments, uint nPages, uint nDocuments);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetGamificationData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        rcGamificationData GetGamificationData(string sIdent);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDynContent", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DynContentItem[] GetDynContent(int nToken, int nCondition, int nLastId, System.DateTime dtLastUpdate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetInstalledEx", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool SetInstalledEx(string sAdvertisingID, int nFlags);
    }
    
    /// <summary>
    /// Client of the UserConnectService (SOAP 1.1). Its address is the registry value
    /// UserConnectServiceUrl under HKEY_CURRENT_USER\SOFTWARE\PRINOFEN\Vellaza; without it the
    /// constructor throws InvalidOperationException, as a failed call throws its exception.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    public partial class UserConnectService : System.ServiceModel.ClientBase<UserConnectServiceSoap>, UserConnectServiceSoap {
        
        public const string UrlRegistryValue = "UserConnectServiceUrl";
        
        public UserConnectService() : 
                this(UserConnectService.GetDefaultEndpointAddress()) {
        }
        
        private UserConnectService(System.ServiceModel.EndpointAddress remoteAddress) : 
                base(UserConnectService.GetDefaultBinding(remoteAddress), remoteAddress) {
        }
        
        public Releases GetAktReleases(int nTyp) {
            return base.Channel.GetAktReleases(nTyp);
        }
        
        public void AddAnonymActionEntry(int nCustomerId, int nTyp, int nAction, string sText1, string sText2, string sText3) {
            base.Channel.AddAnonymActionEntry(nCustomerId, nTyp, nAction, sText1, sText2, sText3);
        }
        
        public rcCreateCustomer CreateCustomer(int nToken, Customer oCustomer) {
            return base.Channel.CreateCustomer(nToken, oCustomer);
        }
        
        public rcCustomerLizenz CreateCustomerOrder(int nSessionId, int nCustomerId, int nSeriennummer, int nLizenzTyp) {
            return base.Channel.CreateCustomerOrder(nSessionId, nCustomerId, nSeriennummer, nLizenzTyp);
        }
        
        public rcCustomerLizenzQuery GetCustomerLizenzV2(int nToken, int nCustomerId, int nSeriennummer) {
            return base.Channel.GetCustomerLizenzV2(nToken, nCustomerId, nSeriennummer);
        }
        
        public bool RegisterGamificationAccount(string sIdent, GamificationAccountTyp accountTyp, string sName, uint nPages, uint nDocuments) {
            return base.Channel.RegisterGamificationAccount(sIdent, accountTyp, sName, nPages, nDocuments);
        }
        
        public bool AddGamificationCount(string sIdent, uint nIncPages, uint nIncDocuments, uint nPages, uint nDocuments) {
            return base.Channel.AddGamificationCount(sIdent, nIncPages, nIncDocuments, nPages, nDocuments);
        }
        
        public rcGamificationData GetGamificationData(string sIdent) {
            return base.Channel.GetGamificationData(sIdent);
        }
        
        public DynContentItem[] GetDynContent(int nToken, int nCondition, int nLastId, System.DateTime dtLastUpdate) {
            return base.Channel.GetDynContent(nToken, nCondition, nLastId, dtLastUpdate);
        }
        
        public bool SetInstalledEx(string sAdvertisingID, int nFlags) {
            return base.Channel.SetInstalledEx(sAdvertisingID, nFlags);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            global::CysaTia.WindowsRegistry registry = new global::CysaTia.WindowsRegistry();
            string sUrl = registry.Open() ? registry.sValue(UrlRegistryValue) : "";
            if (string.IsNullOrWhiteSpace(sUrl)) {
                throw new System.InvalidOperationException("UserConnectService: keine Adresse eingestellt (Registry " + UrlRegistryValue + ")");
            }
            return new System.ServiceModel.EndpointAddress(sUrl.Trim());
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding(System.ServiceModel.EndpointAddress remoteAddress) {
            System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding(remoteAddress.Uri.Scheme == System.Uri.UriSchemeHttps ? System.ServiceModel.BasicHttpSecurityMode.Transport : System.ServiceModel.BasicHttpSecurityMode.None);
            result.MaxBufferSize = int.MaxValue;
            result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            result.MaxReceivedMessageSize = int.MaxValue;
            result.AllowCookies = true;
            return result;
        }
    }
}
