namespace LibFunctions
{
    /// <summary>
    /// Config/Einstellungen des Desktop Viewer
    /// </summary>
    public partial class DeviceConfig
    {
        /// <summary>
        /// Auswahl WLAN Sync Cloud
        /// </summary>
        public enum enSyncMode
        {
            /// <summary>
            /// The no cloud
            /// </summary>
            NoCloud,
            /// <summary>
            /// The nur manuell
            /// </summary>
            nurManuell,
            /// <summary>
            /// The push zeit
            /// </summary>
            PushZeit,
            /// <summary>
            /// The zeit
            /// </summary>
            Zeit
        }

        /// <summary>
        /// Bild in App speichern / SD-Card
        /// </summary>
        public bool bAppDataSD;

        /// <summary>
        /// Lokal speichern ?
        /// </summary>
        public ushort DokumenteLocalApp;

        /// <summary>
        /// Speicherort "App" oder Öffentlicher Speichert
        /// </summary>
        public ushort DokumenteLocalPublic;


        /// <summary>
        /// StartSeite 0 = Eigene-Guthaben 1= Mein-Guthaben
        /// </summary>
        public ushort StartMode;


        /// <summary>
        /// automatischer Sync W-Lan aktiv
        /// </summary>
        public enSyncMode SyncMode;

        /// <summary>
        /// Zeit, nach der ein Sync.  durchgeführt wird (ab der letzten Aktivität)
        /// Angabe in Sekunden
        /// </summary>
        public uint SyncTimeIntervall;


        /// <summary>
        /// nur bei vorhandenem WLAN Uploaden 
        /// </summary>
        public bool bUploadNurBeiWLAN;


        /// <summary>
        /// OCR aktiv
        /// </summary>
        public bool bOCRAktiv;


        /// <summary>
        /// Blitz OFF / Auto / On
        /// </summary>
        public ushort BlitzMode;


        /// <summary>
        /// automatisches Auslösen 
        /// </summary>
        public bool bAutomatischAusloesen;


        /// <summary>
        /// Kompresionsfaktor für die gespeicherten JPGs
        /// 10 - 100% 
        /// </summary>
        public ushort JPG_Quality;

        /// <summary>
        /// Standard StampWidth in mm for Creation in App
        /// </summary>
        public ushort StampWidth;

        /// <summary>
        /// Standard StampHeight in mm for Creation in App
        /// </summary>
        public ushort StampHeight;

        /// <summary>
        /// Maximale Treffer  für die Suche ....
        /// </summary>
        public ushort MaxResultSet;

        /// <summary>
        /// Wann und wie google einfügen ....
        ///0 - Satz USt einfügen aber nicht bei Normal Scan
        ///1- Sats und Initialisieren ...
        ///2- Disable
        /// </summary>
        public byte EinfuegenModus;

        /// <summary>
        /// Camera Interface !!!
        ///0 - Play Services (ehemalige Vision)
        ///1 - ML-KIT
        ///2  - Auto 
        /// </summary>
        public byte CameraAPI;

        /// <summary>
        /// Maximale Anzahl Dokument für LetzteDokumente Darstellung
        /// </summary>
        public ushort MaxLetzeDokumente;

        /// <summary>
        /// Desktop Version verfügbar ....
        /// </summary>
        public bool bDesktopVersionAvailible;

        /// <summary>
        /// Ist App Trace zentral in der cloud aktiviert, wenn ja für 
        /// gewisse Zeit !? 
        /// </summary>
        public byte Analytics;

        /// <summary>
        /// Passwort nach X Stunden wieder Prüfen
        /// 0 immer, Timeout in Minuten: 15,30,60, davon ausgehend, dass beim Scan
        /// akiviert wird
        /// </summary>
        public byte PasswordStore;

        /// <summary>
        /// Sperren per App, mit Fingerprint oder PIN wiederherstellen
        /// x Sekunden
        /// 0 = deactiv
        /// </summary>
        public ushort LockTimeout;

        /// <summary>
        /// Tablle in der App ändert sich
        /// </summary>
        public bool bUpdate;

        /// <summary>
        /// Register für Updateinfo old version 
        /// </summary>
        public int oldVersion;


        /// <summary>
        /// Sperren per App, mit Fingerprint oder PIN wiederherstellen
        /// enLockMode
        /// </summary>
        public byte LockMode;

        /// <summary>
        /// Freigabe PDF Format per Content Provider
        /// </summary>
        public uint PDFFormatTeilen;

        /// <summary>
        /// Ablage PDF in Public Speicher ist aktiv
        /// </summary>
        public uint PDFFormatStorePublic;

        /// <summary>
        /// Format für Docs beim UHLG
        /// </summary>
        public uint ExchangeFormat;

        /// <summary>
        /// Flags für den Belegleser.
        /// Bit 0 -> BelgLeDesk enabled ja/nein
        /// Bit 1 -> BelgLeDesk save addresses ja/nein
        /// </summary>
        public int BelegLeser;

        /// <summary>
        /// Bit 0 stores the receipt reader enabled flag and bit 1 the save addresses flag; other
        /// bits of BelegLeser are kept as they are.
        /// </summary>
        private static int MaskBelegLeserActive = 0x0001;
        private static int MaskBelegLeserSaveAddress = 0x0002;

        /// <summary>
        /// Default Belegleser aktiv, Default Adressen speichern
        /// </summary>
        public DeviceConfig()
        {
            bAppDataSD = false;
            // 300 seconds, measured from the last activity.
            SyncTimeIntervall = 300;
            DokumenteLocalApp = 1;
            EinfuegenModus = 1;
            // The source does not define the unit; Analytics has no documented scale here.
            Analytics = 15;
            PDFFormatTeilen = 0;
            PDFFormatStorePublic = 0;
            ExchangeFormat = 0;
            // -1 sets every bit, so both the enabled flag and the save addresses flag default to
            // true.
            BelegLeser = -1;
        }

        /// <summary>
        /// Belegleser aktiviert
        /// </summary>
        public bool BelegLeserActive
        {
            get
            {
                // Any other set bits do not affect this result.
                return (BelegLeser & MaskBelegLeserActive) != 0;
            }

            set
            {
                // Clears the bit and then adds it back; '+' acts like '|' here only because the
                // bit was just cleared. Example: BelegLeser -1 with value false gives -2.
                BelegLeser = (BelegLeser & ~MaskBelegLeserActive) + (value ? MaskBelegLeserActive : 0);
            }
        }

        /// <summary>
        /// Belegleser, Adressen speichern bzw. vol. automatisch aktivieren
        /// </summary>
        public bool BelegLeserSaveAddress
        {
            get
            {
                return (BelegLeser & MaskBelegLeserSaveAddress) != 0;
            }

            set
            {
                // Same clear-then-add pattern for bit 1; -1 with value false gives -3.
                BelegLeser = (BelegLeser & ~MaskBelegLeserSaveAddress) + (value ? MaskBelegLeserSaveAddress : 0);
            }
        }
    }

}
