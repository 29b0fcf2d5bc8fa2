using MaterialDesignThemes.Wpf;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace LibFunctions
{
    /// <summary>
    /// Info für Datenbank
    /// AccessKey INT,
    /// AccessKeyPartner INT,
    /// AblageDateTime INTEGER,
    /// Date INTEGER,
    /// DocType INTEGER,
    /// Betrag REAL,
    /// bSteuerRelevant INTEGER,
    /// bZahlung INTEGER,
    /// Bezeichnung TEXT,
    /// Tags TEXT,
    /// PartnerName1 TEXT,
    /// PartnerOrt TEXT,
    /// NumImages INTEGER,
    /// MetaInfo TEXT 
    /// </summary>



    /// <summary>Structure für Ergebnis Dokument Info </summary>
    public class DocInfo : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Key vom Beleg</summary>
        public uint AccessKey;

        /// <summary>Key von Partner</summary>
        public uint AccessKeyPartner;

        /// <summary>Ablage Date - Time</summary>
        public DateTime AblageDateTime;

        /// <summary>Dokument  Date - Time</summary>
        public DateTime Date;

        /// <summary>Type </summary>
        public int DocType;

        /// <summary>BRUTTO Betrag des Beleges</summary>
        public double Betrag;

        /// <summary>Steuer relevant ....</summary>
        public bool bSteuerRelevant;

        /// <summary>Beleg bezahlt ....</summary>
        public bool bBezahlt;

        /// <summary>Belegsbezeichnung</summary>
        public string Bezeichnung;

        /// <summary>Getaggte Begriffe</summary>
        public string Tags;

        ///<summary>Partner-Name</summary>
        public string PartnerName;

        ///<summary>Partner-Ort</summary>
        public string PartnerOrt;

        /// <summary>
        /// Markierung des ausgewählten Items für Smallviews ....
        /// </summary>
        public bool ShowSelectedBackground;

        #region Constructors 
        /// <summary>
        /// Konstruktor leeres Dokumenteninfo Objekt
        /// </summary>
        public DocInfo()
        {
        }

        /// <summary>
        /// Konstruktor Dokumenteninfo mit Inhalt des Dokumenteninfo Objekt
        /// </summary>
        /// <param name="o">Objekt</param>
        public DocInfo(DocInfo o)
        {
            // Copies field by field; strings are shared, which is harmless because they are
            // immutable.
            AccessKey = o.AccessKey;
            AccessKeyPartner = o.AccessKeyPartner;
            AblageDateTime = o.AblageDateTime;
            Date = o.Date;
            DocType = o.DocType;
            Betrag = o.Betrag;
            bSteuerRelevant = o.bSteuerRelevant;
            bBezahlt = o.bBezahlt;
            Bezeichnung = o.Bezeichnung;
            Tags = o.Tags;
            PartnerName = o.PartnerName;
            PartnerOrt = o.PartnerOrt;
            // The selection highlight is not copied, so a copy always starts unselected.
            ShowSelectedBackground = false;
        }

        #endregion

        /// <summary>
        /// PropertyChanged for Observable Collection 
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires only for bShowSelectedBackground; the other members change without notifying the
        /// UI.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Accesskey Dezimal für SortSet Class 
        /// </summary>
        public int sAccesskey => (int)AccessKey;

        /// <summary>
        /// Accesskey Hex für SortSet Class 
        /// </summary>
        public string sAccesskeyHex => AccessKey.ToString("X");


        /// <summary>
        /// Bezeichnung für SortSet Class 
        /// </summary>
        public string sBezeichnung => Bezeichnung;

        /// <summary>
        /// Name des Dokumenttyps
        /// </summary>
        public string DokTypName
        {
            get
            {
                // Returns an empty string until the document type table is loaded, instead of
                // throwing.
                if (CysaTia.App.DocType != null)
                    return CysaTia.App.DocType.getDocType(DocType);
                else return "";
            }
        }

        /// <summary>
        /// AblageDatum
        /// </summary>
        public string AblageDateString => CysaTia.App.databaseManager.sDateTime(AblageDateTime);

        /// <summary>
        /// Dokumenten Datum
        /// </summary>
        public string DokDateString => Date.ToShortDateString();

        /// <summary>
        /// Steuerrelevant
        /// </summary>
        public string Steur
        {
            get
            {
                if (!bSteuerRelevant)
                    return "Nein";
                else
                    return "Ja";
            }
        }

        /// <summary>
        /// Bezahlt
        /// </summary>
        public string Bezahlt
        {
            get
            {
                if (!bBezahlt)
                    return "Nein";
                else
                    return "Ja";
            }
        }

        /// <summary>
        /// Betrag als String
        /// </summary>
        public string sBetrag
        {
            get
            {
                // Zero is shown as empty, so an amount of exactly 0 and an unset amount look the
                // same.
                if (Betrag != 0)
                    return Betrag.ToString("F2");
                else
                    return "";
            }

            set
            {
                // Empty or whitespace input clears the amount to 0, which displays as empty.
                if(string.IsNullOrWhiteSpace(value))
                {
                    Betrag = 0; 
                    return; 
                }

                // Unparsable text sets Betrag to 0, because TryParse writes 0 on failure. Parsing
                // uses the current culture.
                double.TryParse(value, out Betrag); 
            }
        }

        /// <summary>
        /// Partner für SortSet Class 
        /// </summary>
        public string Partner => PartnerName;

        /// <summary>
        /// Tags als String für Darstellung 
        /// </summary>
        public string sTags => Tags;

        /// <summary>
        /// Show Background Color on Select
        /// Default Darstellung
        /// </summary>
        public bool bShowSelectedBackground { get => ShowSelectedBackground;
            // No event is raised when the value is unchanged, which avoids needless UI refreshes.
            set
            {
                if(value != ShowSelectedBackground)
                {
                    ShowSelectedBackground = value; 
                    NotifyPropertyChanged("bShowSelectedBackground");
                }
            }
        }

        // Tricks fpr DataGrid and XAML Binding of different Variables

        ///<summary>Ablage Date - Time as obj for Sort</summary>
        public DateTime AblageDateTimeSort => AblageDateTime;

        ///<summary>Dokument  Date - Time as obj for Sort</summary>
        public DateTime DokDateSort => Date; 
    }

    /// <summary>
    /// Structure für AutoFill-Before-Enter
    /// </summary>
    public class AdressInfoAutoFill
    {
        /// <summary>Partner accesskey </summary>
        public uint AccessKey;

        /// <summary>Name 1 des Ergebnis</summary>
        public string Name;

        /// <summary>Ort des Ergenis</summary>
        public string Ort;
    }

    /// <summary>
    /// Structur für Adress Ergenis
    /// </summary>
    public class AdressInfo
    {


        /// <summary>Accesskey in der Datenbank zur eindeutigen Zuordnung</summary>
        public uint AccessKey { get; set; }

        /// <summary>Datum an dem der Datensatz in die Datenbank eigestellt wurde</summary>
        public DateTime AnlageDateTime { get; set; }

        /// <summary>Type Partner - Eigener</summary>
        public int Type { get; set; }

        /// <summary>Partner Name 1</summary>
        public string Name1 { get; set; }

        /// <summary>Partner Name 2</summary>
        public string Name2 { get; set; }

        /// <summary>Partner Name 3</summary>
        public string Name3 { get; set; }

        /// <summary>Land</summary>
        public string Land { get; set; }

        /// <summary>PLZ</summary>
        public string PLZ { get; set; }

        /// <summary>Stadt/Gemeinde</summary>
        public string Ort { get; set; }

        /// <summary>Straße und Hausnummer</summary>
        public string Strasse { get; set; }

        /// <summary>E-Mail</summary>
        public string EMail { get; set; }

        /// <summary>Telefonnummer</summary>
        public string Telefon { get; set; }

        /// <summary>Kundennummer</summary>
        public string KundenNr { get; set; }

        /// <summary>Bankverbindung</summary>
        public string Bankverbindung { get; set; }
        /// <summary>Website</summary>
        public string Website { get; set; }

        /// <summary>Partner ist neu (noch nicht in der Datenbank)</summary>
        public bool IsNew => AccessKey == uint.MaxValue;

        /// <summary>
        /// Partner ist der eigene Partner -> Chunk 0000 
        /// </summary>
        public bool IsOwnAdress => AccessKey == 0;

        /// <summary>
        /// Adresse ist leer
        /// </summary>
        public bool IsEmpty { get; set; }

        /// <summary>
        /// Konstuktor
        /// </summary>
        public AdressInfo()
        {
            // uint.MaxValue marks a partner not yet in the database (IsNew); 0 is reserved for the
            // own address.
            AccessKey = uint.MaxValue;
            IsEmpty = true;
        }
        #region Constructors 
        /// <summary>Konstruktor AdressInfo mit Inhalt des AdressInfo Objekt</summary>
        /// <param name="a">AdressInfo Objekto to be copied to this object</param>
        public AdressInfo(AdressInfo a) : this()
        {
            // A null source keeps the defaults of the empty constructor, so the copy is IsNew and
            // IsEmpty rather than IsOwnAdress.
            if (a == null)
                return;

            // The key is copied, so the copy refers to the same database row and keeps its IsNew
            // and IsOwnAdress state.
            AccessKey = a.AccessKey;
            AnlageDateTime = a.AnlageDateTime;
            Type = a.Type;
            Name1 = a.Name1;
            Name2 = a.Name2;
            Name3 = a.Name3;
            Land = a.Land;
            PLZ = a.PLZ;
            Ort = a.Ort;
            Strasse = a.Strasse;
            EMail = a.EMail;
            Telefon = a.Telefon;
            KundenNr = a.KundenNr;
            Bankverbindung = a.Bankverbindung;
            Website = a.Website;
            // IsEmpty is copied as stored, not worked out from the copied fields.
            IsEmpty = a.IsEmpty;
        }
        #endregion Constructors 
    }
}
