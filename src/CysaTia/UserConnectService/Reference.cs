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
}
