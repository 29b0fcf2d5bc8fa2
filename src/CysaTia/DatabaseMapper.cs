/*
 * Bridges LibFunctions.IDatabaseMapper to a native document-database library through P/Invoke.
 * Public methods turn strings into null-terminated UTF-8 buffers, calendar dates into yyyymmdd
 * integers, timestamps into Unix seconds and amounts into hundredths, then decode what the library
 * returns. Many calls return one concatenated text buffer plus a row struct with per-field
 * lengths, which is sliced in a fixed order by a running position. The constructor registers five
 * callbacks that report errors to telemetry and deliver analyzer, autofill and OCR work into
 * App.databaseManager and App.detectedIndexInfos. Path and user fields set here, in ReadDBInfo,
 * CreateDB and OpenDB are passed on to later native calls.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static LibFunctions.DeviceConfig;
using static LibFunctions.HistoryRow;
using static LibFunctions.SearchFlags;
using _ReturnAdressRow = LibFunctions.DatabaseManager._ReturnAdressRow;

namespace CysaTia
{
    /// <summary>
    /// Instances carry mutable path and user state, so methods that depend on AppPath or
    /// StoragePath give results that depend on which of SetDBPath, ReadDBInfo or CreateDB ran last.
    /// </summary>
    class DatabaseMapper : LibFunctions.IDatabaseMapper
    {
        /// <summary>
        /// Root folder for application data, at first an application subfolder of the roaming
        /// ApplicationData folder. It is the Path argument of libCreateDB, libOpenDB, libReadDBInfo
        /// and libIsNewInstalled, the folder of Trace.txt in OpenTrace and the config path in
        /// ReadDeviceConfig; SetDBPath replaces it.
        /// </summary>
        protected string AppPath;
        /// <summary>
        /// Folder under the user's Personal (Documents) folder, passed as PublicPath to libCreateDB
        /// and libOpenDB and returned by the public-path getter.
        /// </summary>
        protected string PublicPath;
        /// <summary>
        /// Data folder handed to the library as sDataPath. It starts equal to AppPath; ReadDBInfo
        /// and CreateDB reset it to AppPath unless ExtStoragePath is non-empty and external storage
        /// is configured, in which case ReadDBInfo switches it to ExtStoragePath. DBPath returns it
        /// only when deviceConfig.bAppDataSD is set.
        /// </summary>
        protected string StoragePath;
        /// <summary>
        /// External storage location, where an empty string means none. No method of this class
        /// assigns it, so as long as it stays empty IsSDAvailable returns false and ReadDBInfo and
        /// CreateDB set StoragePath to AppPath.
        /// </summary>
        protected string ExtStoragePath = "";
        /// <summary>
        /// Temporary folder, always AppPath plus \Temp; SetDBPath recomputes it so it moves
        /// together with AppPath.
        /// </summary>
        protected string sTempDir;

        /// <summary>
        /// Machine name used as the Device argument for libCreateDB and libOpenDB, and as
        /// getDevice's fallback when the library reports no device name.
        /// </summary>
        private string Device;
        /// <summary>
        /// Current user name: the Windows account name at first, then the user passed to CreateDB,
        /// and after a successful OpenDB the user name the library reports.
        /// </summary>
        public string User;

        /// <summary>
        /// Delegates handed to native code are kept in fields so they stay reachable for the
        /// mapper's lifetime; a delegate referenced only from native code could be
        /// garbage-collected while the library still calls it.
        /// </summary>
        private CallbackAppCenterEvent fnSentEventToAppCenter;
        private CallbackSentToAppCenter fnSentToAppCenter;

        /// <summary>
        /// Throttling state for SentToAppCenter: the last reported error as type, class name and
        /// message, how many identical repeats were suppressed since it was sent, and the UTC time
        /// of that send. MinValue makes the first elapsed-time check exceed any window.
        /// </summary>
        private uint SentToAppCenter_LastTyp = 0;
        private string SentToAppCenter_LastClassName = "";
        private string SentToAppCenter_LastErrMsg = "";
        private uint SentToAppCenter_CountSend = 0;
        private DateTime SentToAppCenter_LastSend = DateTime.MinValue;

        /// <summary>
        /// Callback delegates for analyzer results, autofill results and OCR requests, held in
        /// fields for the same lifetime reason as the telemetry delegates.
        /// </summary>
        private CallbackDataAnalyzerReady fnDataAnalyzerReady;
        private CallbackSearchAutoFillReady fnSearchAutoFillReady;
        private CallbackReadOCRAusschnitt fnReadOCRAusschnitt;

        /// <summary>
        /// Scratch results written by DataAnalyzerReady under AnalyzerLockObject: the parsed
        /// document fields and the extra analyzer strings, the latter also published to
        /// App.detectedIndexInfos.
        /// </summary>
        private LibFunctions.DocInfo AnalyzerDocInfo;
        private LibFunctions.AnalyzerAditionalInfo AnalyzerAnalyzeData;


        #region Externe Funktionen

        /// <summary>
        /// Every entry in this region binds the same native library. Parameters typed IntPtr for
        /// text expect buffers built by NativeUtf8FromString, and IntPtr results are
        /// null-terminated text that callers decode with StringFromNativeUtf8 or, in a few places,
        /// Marshal.PtrToStringAnsi; only string-typed parameters go through the ANSI marshaller.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        private static extern void libSetAppCenterEventCallback(CallbackAppCenterEvent fn);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        private static extern void libSetCallback(CallbackSentToAppCenter fn);

        /// <summary>
        /// sAppName is a UTF-8 buffer while TraceFile is marshalled as an ANSI string; OpenTrace
        /// supplies both.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libOpenTrace(Int32 TraceLevel, string TraceFile, IntPtr sAppName, UInt32 nVersion);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libResetTraceFile();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libSetTraceLevel(Int32 TraceLevel);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libSetTraceFileSize(Int32 TraceFileSize);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libSetTraceFile(string TraceFile);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libWriteTrace(Int32 nTraceLevel, IntPtr TraceMsg); // IN:  Anzeiegn der Meldung im Debugger

        /// <summary>
        /// Returns the last error text and writes its numeric code to nLastError. OpenDB compares
        /// that code with 11, 12, 16 and 21, which match CryptoError, PasswordNotValid,
        /// VolltextDBNoData and NewDBFormat in enError.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libDBGetLastError(out UInt32 nLastError);

        /// <summary>
        /// Fills a flat _DeviceConfig in which booleans are bytes; ReadDeviceConfig and
        /// WriteDeviceConfig translate between it and LibFunctions.DeviceConfig.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libReadDeviceConfig(string Path, out _DeviceConfig deviceConfig);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libWriteDeviceConfig(ref _DeviceConfig deviceConfig);

        /// <summary>
        /// SizeParamIndex = 1 tells the marshaller that the array length is in the second
        /// parameter, size. The returned value is an enMergeState that CloseMergeDB takes back
        /// together with a commit flag.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libMergeDB([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 1)] byte[] data, UInt32 size, IntPtr sFileId, IntPtr sFileRevision, UInt32 tLastUpdateCloud);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libCloseMergeDB(UInt32 MergeState, bool Commit);

        /// <summary>
        /// The database image comes in as a byte array sized by the second parameter; counts,
        /// state, usage and a Unix-second timestamp come back through out parameters that
        /// ReadDBInfo converts.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libReadDBInfo([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 1)] byte[] data, UInt32 size, IntPtr sPassword, UInt32 nRestore, out UInt32 pnState, out UInt32 pnRows, out UInt32 pTimeStamp, out UInt32 pnCountUser, out UInt32 pnCountDevices, out UInt32 pnNutzung, out UInt32 pnDBState, string Path, string sDataPath, IntPtr Device, IntPtr User, byte PasswordStoreMode);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libReadDBStatistik(out UInt32 DBRows, out UInt32 DBDeleteRows, out UInt32 DokuTypes, out UInt32 Tags, out UInt32 Adressen, out UInt32 Woerter);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libSetDBIsSync();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libCreatePassword();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libValidPasswordSpecChar();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libCheckAktPassword(IntPtr sPassword);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libCheckPasswordStrength(IntPtr sPassword);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libChangePassword(IntPtr sPassword, IntPtr sNewPassword);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libCreateKeyFile(string sPath, IntPtr sPassword);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libOpenKeyFile(string sPath, IntPtr sPassword, out bool rc);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGenHash(IntPtr sPassword, out bool rc);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libCreateDB(string Path, string sDataPath, IntPtr Device, IntPtr User, IntPtr PasswordHash, byte PasswordStoreMode, string PublicPath);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libLockDB(bool bLock);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libIsNewInstalled(string Path, string sDataPath);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libOpenDB(string Path, string sDataPath, IntPtr Device, IntPtr User, IntPtr PasswordHash, bool bFallBack, string PublicPath);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libCreateLocalKeyStorage(IntPtr User, IntPtr PasswordHash);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libSetCloudUpload(IntPtr sFileId, IntPtr sFileRevision, UInt32 tLastUpdateCloud, UInt32 prodvider);

        /// <summary>
        /// Returns the cloud file id and revision as one text, with nLenFileId giving where the id
        /// ends; GetPushPara splits it.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetCloudUpload(out Int32 nLenFileId, out UInt32 ptLastUpdateCloud, out UInt32 pProdvider, out UInt32 pSequenzUpdateCloud);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libGetLizenzOption();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libSetLizenzOption(UInt32 LizenzOption, bool bAdd);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libGetLizenzOptionTry(UInt32 enLizenzOption, bool checkOnly);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libRegisterLizenz(UInt32 CustomerId, UInt32 Seriennummer, UInt32 LizenzTyp, UInt32 LizenzAblauf, UInt32 LizenzOption);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libGetLizenz(out UInt32 CustomerId, out UInt32 Seriennummer, out UInt32 LizenzTyp, out UInt32 LizenzAblauf, out UInt32 LizenzOption);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libGetToken(IntPtr s1, IntPtr s2, IntPtr s3);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libGetLizenzStatus(out UInt32 Status, out UInt32 ZumDate);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetLizenzSignatur(UInt32 nAction);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetLizenzRequestData(UInt32 Datum, UInt32 Produkt, UInt32 Status);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libAddDokuTyp(IntPtr sDokuTyp);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetDokuTyp(Int32 nDokuTyp, ref UInt32 nCount);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libUpdateDokuTyp(Int32 nDokuTyp, IntPtr sDokuTyp);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libRemoveDokuTyp(Int32 nDokuTyp);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libAddTag(IntPtr Tag);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libGetTagByName(IntPtr Tag);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetTag(Int32 nTag, ref UInt32 nCount);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libUpdateTag(Int32 nTag, IntPtr Tag);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libRemoveTag(Int32 nTag);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libAddRow(UInt32 AccessKeyPartner, UInt32 Date, UInt16 DocType, Int64 Betrag, byte bSteuerRelevant, IntPtr Bezeichnung, IntPtr Tags, UInt16 nRows, byte bBezahlt);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libUpdateRow(bool bDocChanged, UInt32 AccessKey, UInt32 AccessKeyPartner, UInt32 Date, UInt16 DocType, Int64 Betrag, byte bSteuerRelevant, IntPtr Bezeichnung, IntPtr Tags, UInt16 nRows, byte bBezahlt);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libDeleteRow(UInt32 AccessKey);

        /// <summary>
        /// Fills the row struct and returns the row's concatenated texts; ReadFetchNext treats an
        /// AccessKey of UInt32.MaxValue as no row.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libFetchNext(out _ReturnDataRow returnDataRow);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libSearchBezeichnung(IntPtr Bezeichnung);

        /// <summary>
        /// Date pairs come in two forms: filing dates as Unix seconds and document dates as
        /// yyyymmdd values; amounts are hundredths, and Flags and SearchValidFlags come from
        /// LibFunctions.SearchFlags.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libSearch(UInt32 AblageDatumVon, UInt32 AblageDatumBis, UInt32 AccessKeyPartner, UInt32 DateVon, UInt32 DateBis, UInt16 DocType, Int64 BetragVon, Int64 BetragBis, UInt32 Flags, UInt32 SearchValidFlags, IntPtr sBezeichnung, IntPtr Tags, IntPtr Volltext);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libInQueueAdd();

        /// <summary>
        /// Returns user and device name as one text split by row.nLenUser; inQueueGet does the
        /// split.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libInQueueGet(UInt32 index, out _ReturnInQueueRow row);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libInQueueOpen(UInt32 AccessKey);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libInQueueRemove(UInt32 AccessKey);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libInQueueSetRetry(UInt32 AccessKey, UInt32 RetryDateTime);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libAdressAddRow(UInt16 Type, IntPtr sName1, IntPtr sName2, IntPtr sName3, IntPtr sLand, IntPtr sPLZ, IntPtr sOrt, IntPtr sStrasse, IntPtr sEmail, IntPtr sTelefon, IntPtr sKundenNr, IntPtr sBankverbindung, IntPtr sWebsite);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libAdressUpdate(UInt32 AccessKey, UInt16 Type, IntPtr sName1, IntPtr sName2, IntPtr sName3, IntPtr sLand, IntPtr sPLZ, IntPtr sOrt, IntPtr sStrasse, IntPtr sEmail, IntPtr sTelefon, IntPtr sKundenNr, IntPtr sBankverbindung, IntPtr sWebsite);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libAdressGet(UInt32 AccessKey, out _ReturnAdressRow pAdressRow);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libAdressDelete(UInt32 AccessKey);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libAdressAutofill(IntPtr sBezeichung);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libAdressSearch(UInt32 AnlageDatumVon, UInt32 AnlageDatumBis, ushort Type, IntPtr sName, IntPtr sLand, IntPtr sPLZ, IntPtr sOrt, IntPtr sStrasse, IntPtr sEmail, IntPtr sTelefon, IntPtr sKundenNr, IntPtr sBankverbindung, IntPtr sWebsite);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libAdressFetchNext(out _ReturnAdressRow pAdressRow);

        /// <summary>
        /// Autofill rows carry only a name length; the city is the rest of the text.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libAdressFetchNextAutoFill(out _ReturnAdressAutoFillRow pAdressRow);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 libFulltextSearch(IntPtr sText);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetNextDocToLoad(out UInt32 AccessKey);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libNextDocToUpLoad();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetDocFilename(UInt32 AccessKey);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetUser();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libGetStatus(out _StatusData pStatusData, UInt32 Mode);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libWriteShareSignature(IntPtr sData);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetSubject(UInt32 AccessKey);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libReadShareSignature();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libWriteCloudConfig(UInt32 nProvider, IntPtr sData);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libReadCloudConfig(UInt32 nProvider);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libFulltextCreateNewDB();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libFulltextAddAktDocument(UInt32 AccessKey, bool bSaveDB, out UInt32 nTexte);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libKnallBumm(UInt32 Typ);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libDumpHistoryToFile(string sFilename);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libOpenHistory();

        /// <summary>
        /// Fills the history struct and returns its texts; FetchNextHistoryRow treats a zero
        /// m_AnlageDateTime as the end.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libHistoryFetchNext(out _ReturnHistoryRow pHistoryRow);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libSetCredential(IntPtr sUsername, IntPtr sPassword);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetCredential(IntPtr sUsername);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libAddDBRow(UInt32 AccessKeyPartner, UInt32 Date, UInt16 DocType, Int64 Betrag, byte bSteuerRelevant, IntPtr Bezeichnung, IntPtr Tags, UInt16 nRows, byte bBezahlt, UInt32 AblageDate, UInt32 UserDevice);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern UInt32 libWriteNotification(UInt32 AccessKey, IntPtr Title, IntPtr Message, UInt32 dateTimeUTC);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetNotification(UInt32 AccessKey, out _ReturnNotificationRow pRow);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libDeleteNotification(UInt32 AccessKey);

        /// <summary>
        /// nIndex is passed by reference, so the library can update it between calls.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libFetchNotification(ref UInt32 nIndex, out _ReturnNotificationRow pRow);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetAnonymousIdent();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern void libGetDocsPages(ref UInt32 nDoc, ref UInt32 nPages);

        /// <summary>
        /// Analysis results arrive as three structs plus one text that holds address fields,
        /// document fields and analyzer strings in that order.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libAnalyzeDoc(UInt32 AccessKey, out _ReturnDataRow returnDataRow, out _ReturnAdressRow pAdressRow, out _ReturnAnalyzeData pAnalyzeData);

        /// <summary>
        /// Unlike libMergeDB and libReadDBInfo, the size parameter here is Int32; callers pass the
        /// array length directly.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libLoadVellazaPDF([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 1)] byte[] data, Int32 size, out _ReturnDataRow returnDataRow, out _ReturnAdressRow pAdressRow, out _ReturnAdressRow pSender);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libWriteConfigData2(UInt32 nMailProvider, UInt32 nFlags, IntPtr sMailServer, IntPtr sEMail, IntPtr Password, IntPtr sFolder);

        /// <summary>
        /// Returns mail server, e-mail, password and folder concatenated, with their lengths in the
        /// four nLen outputs.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libReadConfigData2(out UInt32 nMailProvider, out UInt32 nFlags, out Int32 nLenMailServer, out Int32 nLenEMail, out Int32 nLenPassword, out Int32 nLenFolder);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libDynContentUpdateOrInsert(UInt32 ID, UInt16 Type, UInt16 Prio, UInt16 Trigger, UInt16 nCount, UInt16 nTage, IntPtr sURL, IntPtr sText, UInt32 GueltigAb, UInt32 GueltigBis);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libDynContentSave();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libDynContentShown(UInt32 ID, UInt32 RetryIn);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetDynContent(UInt32 enTrigger, out _ReturnDynContentItem item);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libEncryptString(UInt32 enTrigger, IntPtr s);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetFullAccessKey(UInt32 nAccessKey);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetRow(UInt32 AccessKey, out _ReturnDataRow returnDataRow);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetRowFullAccessKey(IntPtr FullAccessKey, out _ReturnDataRow returnDataRow);

        /// <summary>
        /// The three callback setters carry no CharSet because they take only delegates.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll")]
        private static extern void libSetCallbackDataAnalyzerReady(CallbackDataAnalyzerReady fn);
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libStartAnalyzePages(UInt32 nPage);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libStopAnalyzePages();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libCheckIBAN(string iban);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libSearchAutoFill(IntPtr sBezeichung, UInt32 Flags);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libSearchAutoFillAbort();

        [DllImport("TestSharedLibrary.Win32.dll")]
        private static extern void libSetCallbackSearchAutoFillReady(CallbackSearchAutoFillReady fn);

        [DllImport("TestSharedLibrary.Win32.dll")]
        private static extern void libSetCallbackReadOCRAusschnitt(CallbackReadOCRAusschnitt fn);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libGetDeviceName();

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libReadVellazaPDFInfo(string sFilename, out _ReturnDataRow returnDataRow, UInt32 mode);

        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern bool libHistoryProviderCommit();

        /// <summary>
        /// Windows WinINet function that reports whether the machine has an Internet connection;
        /// isNetworkConnected discards the out flags.
        /// </summary>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);
        #endregion

        #region Hilfsklassen
        struct _Lizenz
        {
            public UInt32 Seriennummer;
            public UInt32 CustomerId;
            public UInt32 LizenzTyp;
            public UInt32 LizenzAblauf;
        }

        /// <summary>
        /// Native error codes. Implicit numbering runs from NoError = 0 to CreatePublicFolderNew =
        /// 18, so the explicit 19 to 21 continue without a gap; OpenDB tests the raw values 11, 12,
        /// 16 and 21 rather than these names.
        /// </summary>
        enum enError
        {
            NoError = 0,
            FileIo,                     // Fehler im FileIO
            TechnicalOnly,              // Funktion bisher noch nicht implementiert
            BufferOverflow,             // Pufferüberlauf
            DataNotFound,               // gesuchter Datensatz nicht gefunden
            DataDuplicate,              // doppelter Datensatz
            NullPointer,                // NullPointer  
            DataNotValid,               // Datensatz nicht gültig
            ParameterError,             // Fehler in den Parametern (im Code nicht in der Liste Fehlertexte)
            NoChanges,					// Keine Änderung
            NoMoreMemory,               // Kein Speicher mehr verfügbar
            CryptoError,                // Crypt kaputt?
            PasswordNotValid,           // Das eingegebene Passwort ist ungültig. Bitte versuchen Sie es erneut.
            ErrorLogin,
            DeviceNotFound,				// Kommunikation zum Gerät nicht möglich
            NoDeviceFound,				// Kommunikation zum Gerät nicht möglich
            VolltextDBNoData,			// Keine Daten für neuen Volltextindex
            PathNotFound,				// Verzeichnis für automatische Sicherung wurde nicht gefunden und neu angelegt
            CreatePublicFolderNew,		// Als öffentliches Verzeichnis wurde Vellaza im Ordner Downloads angelegt
            RepairAction = 19,			// Datenbank wird repariert
            UserAbort = 20,				// Aktion wurde vom Anwender abgebrochen
            NewDBFormat = 21,			// Die Datenbank hat ein neues Format eine weitere Nutzung der Datenbank kann verfücht werden. Updaten!
        }

        /// <summary>
        /// Signatures of the callbacks the library invokes; they must match the native
        /// function-pointer types, and DataAnalyzerReady receives the three row structs by value.
        /// </summary>
        delegate void CallbackSearchAutoFillReady(IntPtr pTexte);
        delegate void CallbackDataAnalyzerReady(IntPtr pTexte, _ReturnDataRow row, _ReturnAdressRow pAdressRow, _ReturnAnalyzeData pAnalyzeData);
        delegate bool CallbackReadOCRAusschnitt(IntPtr sFilename);
        delegate void CallbackSentToAppCenter(UInt32 Typ, string className, string sErrMsg);
        delegate void CallbackAppCenterEvent(string sEvent, UInt32 Value);

        /// <summary>
        /// Forwards a native event to telemetry: a value of 0 sends the event name alone, and any
        /// other value is sent along with it.
        /// </summary>
        private void SentEventToAppCenter(string sEvent, UInt32 nValue)
        {
            if (nValue != 0)
            {
                Vellaza.AppCenterManager.TrackEvent(sEvent, nValue);
            }
            else
            {
                Vellaza.AppCenterManager.TrackEvent(sEvent);
            }
        }
        /// <summary>
        /// Reports native errors to telemetry on a thread-pool task, so the native caller returns
        /// at once. Repeats of the last error are counted and dropped for 600 seconds, with a
        /// LIB_MANY summary on every 1000th repeat. A new error, or the same one after the window,
        /// first sends a summary if more than 10 repeats piled up, then becomes the new last error.
        /// Example: one error 15 times in two minutes is sent once and 14 repeats are suppressed; a
        /// different error then sends a summary with Anz:14 followed by its own report.
        /// </summary>
        private void SentToAppCenter(UInt32 Typ, string className, string sErrMsg)
        {
            Task.Run(() =>
            {
                try
                {
                    if (Typ == SentToAppCenter_LastTyp && className == SentToAppCenter_LastClassName && sErrMsg == SentToAppCenter_LastErrMsg)
                    {
                        SentToAppCenter_CountSend++;
                        if(SentToAppCenter_CountSend % 1000  == 0)
                            Vellaza.AppCenterManager.TrackException(new ExternalException($"LIB_MANY: Anz:{SentToAppCenter_CountSend} in {(DateTime.UtcNow - SentToAppCenter_LastSend).TotalSeconds} sec, {Typ} {className}: {sErrMsg}"));
                        if ((DateTime.UtcNow - SentToAppCenter_LastSend).TotalSeconds < 600)
                        { //Nicht öfter als Alle 10 minuten senden
                            return;
                        }
                    }
                    // Reached for a new error or for a repeat past the window; the counter still
                    // holds repeats of the previous error here, so the summary describes that one
                    // before the fields are overwritten.
                    if (SentToAppCenter_CountSend > 10)
                    {
                        Vellaza.AppCenterManager.TrackException(new ExternalException($"LIB_MANY: Last:{SentToAppCenter_LastSend} Anz:{SentToAppCenter_CountSend} in {(DateTime.UtcNow - SentToAppCenter_LastSend).TotalSeconds} sec, {SentToAppCenter_LastTyp} {SentToAppCenter_LastClassName}: {SentToAppCenter_LastErrMsg}"));
                    }

                    SentToAppCenter_LastTyp = Typ;
                    SentToAppCenter_LastClassName = className;
                    SentToAppCenter_LastErrMsg = sErrMsg;
                    // Resetting to 0 and stamping the time restarts both the 600-second window and
                    // the 1000-repeat count for the error just sent.
                    SentToAppCenter_CountSend = 0;
                    SentToAppCenter_LastSend = DateTime.UtcNow;
                    Vellaza.AppCenterManager.TrackException(new ExternalException($"LIB: {Typ} {className}: {sErrMsg}"));
                }
                catch (Exception ex)
                {
                    // Failures inside the task are logged rather than thrown, since nothing awaits
                    // the task.
                    LibFunctions.Tracer.LogException("DatabaseMapper SentToAppCenter", ex);
                }
            });
        }

        /// <summary>
        /// Serializes DataAnalyzerReady so two analyzer callbacks cannot interleave their writes to
        /// App.detectedIndexInfos and the scratch fields.
        /// </summary>
        private object AnalyzerLockObject = new object();
        #endregion
        #region Config

        /// <summary>
        /// Sets default paths from the user's ApplicationData and Personal folders, with
        /// StoragePath starting equal to AppPath, and takes device and user from the environment.
        /// It then registers every callback with the native library, so the callbacks are in place
        /// before any other method of this instance runs.
        /// </summary>
        public DatabaseMapper(string sDevice)
        {
            StoragePath = AppPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Vellaza";
            PublicPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Vellaza";
            Device = Environment.MachineName;
            User = Environment.UserName;
            sTempDir = AppPath + "\\Temp";

            // Assigning to the field before passing it on keeps referenced the same delegate
            // object that the library receives.
            fnSentToAppCenter = SentToAppCenter;
            libSetCallback(fnSentToAppCenter);

            fnSentEventToAppCenter = SentEventToAppCenter;
            libSetAppCenterEventCallback(fnSentEventToAppCenter);

            fnDataAnalyzerReady = DataAnalyzerReady;
            libSetCallbackDataAnalyzerReady(fnDataAnalyzerReady);

            fnSearchAutoFillReady = SearchAutoFillReady;
            libSetCallbackSearchAutoFillReady(fnSearchAutoFillReady);

            fnReadOCRAusschnitt = ReadOCRAusschnitt;
            libSetCallbackReadOCRAusschnitt(fnReadOCRAusschnitt);
        }

        public string getUserAccount()
        {
            return User;
        }
        /// <summary>
        /// Prefers the device name stored by the library and falls back to Environment.MachineName
        /// when the library returns a null pointer or an empty string; both fallbacks are traced as
        /// errors.
        /// </summary>
        public string getDevice()
        {
            IntPtr deviceName = libGetDeviceName();

            if (deviceName == IntPtr.Zero)
            {
                LibFunctions.Tracer.Error("getDevice (pText == IntPtr.Zero");
                return Device;
            }
            string libDevice = StringFromNativeUtf8(deviceName);
            if (string.IsNullOrEmpty(libDevice))
            {
                LibFunctions.Tracer.Error("getDevice libDevice IsNullOrEmpty");
                return Device;
            }
            return libDevice;
        }

        /// <summary>
        /// Inserts a row with an explicit filing time and user-device value: Date becomes a
        /// yyyymmdd integer, AblageDate Unix seconds and Betrag hundredths, so 19.99 becomes 1999.
        /// Any exception is logged and 0 is returned, so callers see 0 as failure.
        /// </summary>
        public UInt32 AddDBRow(UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant, string Bezeichnung, string Tags, UInt16 nRows, byte bBezahlt, DateTime AblageDate, UInt32 UserDevice)
        {
            try
            {   
                return libAddDBRow(AccessKeyPartner, DateToLib(Date), DocType, BetragToLib(Betrag), bSteuerRelevant, NativeUtf8FromString(Bezeichnung), NativeUtf8FromString(Tags), nRows, bBezahlt, DateTimeToLib(AblageDate), UserDevice);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("AddDBRow", ex);
            }
            return 0;
        }


        #endregion

        #region Logging
        /// <summary>
        /// Writes to the native trace at the error level with a DatabaseMapper prefix, so messages
        /// from this class can be told apart in the trace file.
        /// </summary>
        public void WriteError(string Msg)
        {
            libWriteTrace(LibFunctions.DatabaseManager.enTrace.Error, NativeUtf8FromString("DatabaseMapper " + Msg));
        }
        #endregion

        /// <summary>
        /// Description receives connection flags that are discarded; only the boolean result is
        /// returned.
        /// </summary>
        public bool isNetworkConnected()
        {
            int Description = 0;
            return InternetGetConnectedState(out Description, 0);
        }

        /// <summary>
        /// Converts megabytes to bytes before passing them on: 5 becomes 5 * 1024 * 1024 =
        /// 5,242,880. The product is an Int32, so inputs up to 2047 fit.
        /// </summary>
        public void SetTraceFileSize(int TraceFileSize)
        {
            libSetTraceFileSize(TraceFileSize * 1024 * 1024);
        }

        public void SetTraceLevel(int nTraceLevel)
        {
            libSetTraceLevel(nTraceLevel);
        }
        public void ResetTrace()
        {
            libResetTraceFile();
        }

        public void WriteTrace(int nTraceLevel, string TraceMsg)
        {
            libWriteTrace(nTraceLevel, NativeUtf8FromString(TraceMsg));
        }

        /// <summary>
        /// Places Trace.txt directly in AppPath, so calling SetDBPath first moves the trace file as
        /// well; the application name is sent as a UTF-8 buffer.
        /// </summary>
        public void OpenTrace(int TraceLevel, UInt32 nVersion)
        {
            string TraceFile;

            TraceFile = AppPath;
            TraceFile += "/Trace.txt";
            libOpenTrace(TraceLevel, TraceFile, NativeUtf8FromString("Vellaza"), nVersion);
        }

        public string AppDataPath()
        {
            return AppPath;
        }

        public string LibTempDir()
        {
            return sTempDir;
        }

        public string PublicPathVellaza()
        {
            return PublicPath;
        }

        /// <summary>
        /// Chooses the database folder from the shared device configuration: AppPath while
        /// bAppDataSD is false, StoragePath otherwise. GetPushPara appends the database file name
        /// to it.
        /// </summary>
        public string DBPath()
        {
            if (App.databaseManager.deviceConfig.bAppDataSD == false)
            {
                return AppPath;
            }
            return StoragePath;
        }

        /// <summary>
        /// Moves AppPath and the temp folder but leaves StoragePath as it is; ReadDBInfo or
        /// CreateDB re-derive StoragePath later. Always returns true.
        /// </summary>
        public bool SetDBPath(string sAppPath)
        {
            AppPath = sAppPath;
            sTempDir = AppPath + "\\Temp";

            return true;
        }

        /// <summary>
        /// Collects what a cloud push needs; path is the main database file under DBPath. The
        /// library returns file id and revision as one text, and nLenFileId marks the split,
        /// clamped to the text length so Substring cannot throw. Example: text abc123rev9 with
        /// nLenFileId 6 gives FileId abc123 and Rev rev9; with nLenFileId 20 the whole text becomes
        /// FileId and Rev is empty. On a null pointer both are empty and LastUpdate keeps the
        /// caller's value. Always returns true.
        /// </summary>
        public bool GetPushPara(ref string path, ref string FileId, ref string Rev, ref DateTime LastUpdate, ref LibFunctions.CloudProvider.ProviderTypes provider, ref UInt32 nNewSequenzes)
        {
            path = DBPath()+"/database/MainDB.dat";

            int nLenFileId;
            uint ptLastUpdateCloud;
            uint Provider;
            IntPtr pFileId = libGetCloudUpload(out nLenFileId, out ptLastUpdateCloud, out Provider, out nNewSequenzes);
            if (pFileId == IntPtr.Zero)
            {
                FileId = "";
                Rev = "";
            }
            else
            {
                string sReturnData = StringFromNativeUtf8(pFileId);
                if(nLenFileId > sReturnData.Length)
                {
                    nLenFileId = sReturnData.Length;
                }
                FileId = sReturnData.Substring(0, nLenFileId);
                Rev = sReturnData.Substring(nLenFileId);
                LastUpdate = DateTimeFromLib(ptLastUpdateCloud);
            }
            // Provider is cast to the enum whether or not a file id was returned.
            provider = (LibFunctions.CloudProvider.ProviderTypes)Provider;
            LibFunctions.Tracer.Info($"GetCloudUpload FileId:{FileId}, Rev:{Rev}, LastUpdate:{LastUpdate}, provider:{provider}, nNewSequenzes:{nNewSequenzes}");
            return true;
        }

        /// <summary>
        /// Stores cloud id, revision, time as Unix seconds and provider number, the inverse of what
        /// GetPushPara reads.
        /// </summary>
        public bool UpdatePushPara(string FileId, string FileRevision, DateTime LastUpdate, LibFunctions.CloudProvider.ProviderTypes provider)
        {
            return libSetCloudUpload(NativeUtf8FromString(FileId), NativeUtf8FromString(FileRevision), DateTimeToLib(LastUpdate), (uint)provider);
        }
        public bool SetDBIsSync()
        {
            return libSetDBIsSync();
        }

        /// <summary>
        /// Passes the downloaded database bytes with their length; a null array throws at
        /// data.Length before the native call. The returned state is what CloseMergeDB takes back.
        /// </summary>
        public LibFunctions.DatabaseManager.enMergeState MergeDB(byte[] data, string FileId, string FileRevision, DateTime LastUpdate)
        {
            return (LibFunctions.DatabaseManager.enMergeState)libMergeDB(data, (UInt32)data.Length, NativeUtf8FromString(FileId), NativeUtf8FromString(FileRevision), DateTimeToLib(LastUpdate));
        }

        public bool CloseMergeDB(LibFunctions.DatabaseManager.enMergeState mergeState, bool rc)
        {
            return libCloseMergeDB((UInt32)mergeState, rc);
        }

        /// <summary>
        /// Chooses StoragePath first. The two conditions are complements, so exactly one branch
        /// runs: the external path only when it is non-empty and bAppDataSD is true, otherwise
        /// AppPath. The library then reads the given database bytes; the timestamp is converted
        /// from Unix seconds, where 0 gives MinValue, and usage and state numbers are cast to their
        /// enums. The device name comes from getDevice, so the library's stored name wins over the
        /// machine name.
        /// </summary>
        public bool ReadDBInfo(byte[] data, string sPassword, UInt32 nRestore, out UInt32 pnState, out UInt32 pnRows, out DateTime TimeStamp, out UInt32 nCountUser, out UInt32 nCountDevices, out LibFunctions.DatabaseManager.enNutzung Nutzung, out LibFunctions.DatabaseManager.enDBState DBState, string sUser, bool bAppDataSD, byte PasswordStore)
        {
            if (ExtStoragePath.Length == 0 || !bAppDataSD)
            {
                StoragePath = AppPath;
            }
            if (ExtStoragePath.Length > 0 & bAppDataSD)
            {
                StoragePath = ExtStoragePath;
            }


            UInt32 libTimeStamp;
            UInt32 libNutzung = 0;
            UInt32 libDBState = 0;
            bool rc = libReadDBInfo(data, (UInt32)data.Length, NativeUtf8FromString(sPassword), nRestore, out pnState, out pnRows, out libTimeStamp, out nCountUser, out nCountDevices, out libNutzung, out libDBState, AppPath, StoragePath, NativeUtf8FromString(getDevice()), NativeUtf8FromString(sUser), PasswordStore);
            TimeStamp = DateTimeFromLib(libTimeStamp);
            Nutzung = (LibFunctions.DatabaseManager.enNutzung)libNutzung;
            DBState = (LibFunctions.DatabaseManager.enDBState)libDBState;
            return rc;
        }

        public bool ReadDBStatistik(out uint DBRows, out uint DBDeletedRows, out uint DokuTypes, out uint Tags, out uint Adressen, out uint Woerter)
        {
            return libReadDBStatistik(out DBRows, out DBDeletedRows, out DokuTypes, out Tags, out Adressen, out Woerter);
        }


        /// <summary>
        /// Reads the stored device settings from AppPath, or with an empty path during initial
        /// setup. On failure deviceConfig is left untouched and false is returned. Byte flags
        /// become true for any nonzero value, and a nonzero AppVersion sets bUpdate and is kept as
        /// oldVersion.
        /// </summary>
        public bool ReadDeviceConfig(ref LibFunctions.DeviceConfig deviceConfig, bool initInSetup)
        {
            _DeviceConfig remoteDeviceConfig;

            if (initInSetup)
            {
                if (libReadDeviceConfig("", out remoteDeviceConfig) == false)
                {
                    return false; //Fehler -.----_
                }
            }
            else
            {
                if (libReadDeviceConfig(AppPath, out remoteDeviceConfig) == false)
                {
                    return false; //Fehler -.----_
                }
            }
            deviceConfig.bAppDataSD = remoteDeviceConfig.bAppDataSD != 0;
            deviceConfig.DokumenteLocalApp = remoteDeviceConfig.DokumenteLocalApp;
            deviceConfig.DokumenteLocalPublic = remoteDeviceConfig.DokumenteLocalPublic;
            deviceConfig.StartMode = remoteDeviceConfig.StartMode;
            deviceConfig.SyncMode = (LibFunctions.DeviceConfig.enSyncMode)remoteDeviceConfig.SyncMode;
            deviceConfig.SyncTimeIntervall = remoteDeviceConfig.SyncTimeIntervall;
            deviceConfig.bUploadNurBeiWLAN = remoteDeviceConfig.bUploadNurBeiWLAN != 0;
            deviceConfig.bOCRAktiv = remoteDeviceConfig.bOCRAktiv != 0;
            deviceConfig.BlitzMode = remoteDeviceConfig.BlitzMode;
            deviceConfig.bAutomatischAusloesen = remoteDeviceConfig.bAutomatischAusloesen != 0;
            deviceConfig.JPG_Quality = remoteDeviceConfig.JPG_Quality;
            deviceConfig.StampHeight = remoteDeviceConfig.StampHeight;
            deviceConfig.StampWidth = remoteDeviceConfig.StampWidth;
            deviceConfig.MaxResultSet = remoteDeviceConfig.MaxResultSet;
            deviceConfig.CameraAPI = remoteDeviceConfig.CameraAPI;
            deviceConfig.EinfuegenModus = remoteDeviceConfig.EinfuegenModus;
            deviceConfig.MaxLetzeDokumente = remoteDeviceConfig.MaxLetzeDokumente;
            deviceConfig.bDesktopVersionAvailible = remoteDeviceConfig.bDesktopVersionAvailible != 0;
            deviceConfig.Analytics = remoteDeviceConfig.Analytics;
            deviceConfig.PasswordStore = remoteDeviceConfig.PasswordStore;
            deviceConfig.LockTimeout = remoteDeviceConfig.LockTimeout;
            deviceConfig.bUpdate = remoteDeviceConfig.AppVersion != 0;
            deviceConfig.oldVersion = remoteDeviceConfig.AppVersion;
            deviceConfig.LockMode = remoteDeviceConfig.LockMode;
            deviceConfig.PDFFormatTeilen = remoteDeviceConfig.PDFFormatTeilen;
            deviceConfig.PDFFormatStorePublic = remoteDeviceConfig.PDFFormatStorePublic;
            deviceConfig.ExchangeFormat = remoteDeviceConfig.ExchangeFormat;
            deviceConfig.BelegLeser = remoteDeviceConfig.BelegLeser;

            return true;
        }

        public bool StorageAvailible(ref Int64 MBFree)
        {
            return true;
        }

        /// <summary>
        /// Asks the library for a generated password, copies it into a managed string and releases
        /// the native buffer with Marshal.FreeHGlobal; an empty string means the library returned
        /// nothing.
        /// </summary>
        public string CreatePassword()
        {
            IntPtr zw = libCreatePassword();
            if (zw == IntPtr.Zero)
            {
                LibFunctions.Tracer.Error("CreatePassword failed");
                return "";
            }
            string sPassword = StringFromNativeUtf8(zw);
            Marshal.FreeHGlobal(zw);
            return sPassword;
        }
        /// <summary>
        /// Same pattern as CreatePassword: copy the native text, free the buffer, and return an
        /// empty string for a null pointer.
        /// </summary>
        public string ValidPasswordSpecChar()
        {
            IntPtr zw = libValidPasswordSpecChar();
            if (zw == IntPtr.Zero)
            {
                LibFunctions.Tracer.Error("libValidPasswordSpecChar failed");
                return "";
            }
            string sPassword = StringFromNativeUtf8(zw);
            Marshal.FreeHGlobal(zw);
            return sPassword;
        }

        public bool CreateKeyFile(string sPath, string sPassword)
        {
            return libCreateKeyFile(sPath, NativeUtf8FromString(sPassword));
        }


        /// <summary>
        /// Opens a key file with the password. The returned text is stored as the password hash
        /// whenever the pointer is non-null, and the library's success flag rc is returned; a null
        /// pointer yields false without storing anything.
        /// </summary>
        public bool OpenKeyFile(string sPath, string sPassword)
        {
            bool rc = false;
            IntPtr zw = libOpenKeyFile(sPath, NativeUtf8FromString(sPassword), out rc);
            if (zw == IntPtr.Zero)
            {
                LibFunctions.Tracer.Error("OpenKeyFile failed");
                return false;
            }
            StorePasswordHash(StringFromNativeUtf8(zw));
            Marshal.FreeHGlobal(zw);
            return rc;
        }
        /// <summary>
        /// When a password is given and LockMode is nonzero, creates the local key storage first
        /// and aborts with Tracer.Error's result if that fails. It then derives a hash, and only if
        /// the library flags success is the hash stored. The result is rc, replaced by
        /// StorePasswordHash's result when storing happens; the native buffer is freed either way.
        /// </summary>
        public bool SetPassword(string sPassword)
        {
            bool rc = false;
            if (!string.IsNullOrEmpty(sPassword) && App.databaseManager.deviceConfig.LockMode != 0)
            {
                if (!libCreateLocalKeyStorage(NativeUtf8FromString(User), NativeUtf8FromString(sPassword)))
                    return LibFunctions.Tracer.Error("CreateLocalKeyStorage failed");
            }

            IntPtr zw = libGenHash(NativeUtf8FromString(sPassword), out rc);
            if (zw == IntPtr.Zero)
            {
                return LibFunctions.Tracer.Error("SetPassword failed");
            }
            if (rc)
            {
                rc = StorePasswordHash(StringFromNativeUtf8(zw));
            }
            Marshal.FreeHGlobal(zw);
            return rc;
        }
        /// <summary>
        /// Hash storage goes through App.databaseManager's credential calls under a fixed user
        /// name. GetPasswordHash reads the same entry, which OpenDB uses when the password is
        /// stored or LockMode is set.
        /// </summary>
        protected bool StorePasswordHash(string sHash)
        {
            App.databaseManager.SetCredential("Vellaza", sHash);
            return true;
        }
        protected string GetPasswordHash()
        {
            return App.databaseManager.GetCredential("Vellaza");
        }
        
        protected bool RemovePasswordHash()
        {
            return true;
        }

        /// <summary>
        /// Switches whether the password is remembered. Only stored settings 0 and 1 can be
        /// switched; a value such as 2 is rejected with a message. The given password must pass
        /// libCheckAktPassword. The hash is then stored or removed, and only if that succeeds is
        /// PasswordStore set to 1 or 0 and the device configuration written, so a failed step
        /// leaves the setting unchanged. Error receives user-facing text.
        /// </summary>
        public bool ChangePasswordStorage(string sPassword, bool bStorePassword, ref string Error)
        {
            if (App.databaseManager.deviceConfig.PasswordStore < 0 || App.databaseManager.deviceConfig.PasswordStore > 1)
            {
                Error = "Die Konfiguration ist ungültig. Änderung nicht möglich";
                LibFunctions.Tracer.Error($"ChangePasswordStorage kann nicht geändert werden. AktPasswordStore: {App.databaseManager.deviceConfig.PasswordStore} nicht änderbar");
                return false;
            }

            if (!libCheckAktPassword(NativeUtf8FromString(sPassword)))
            {
                Error = "Das eingegebene Passwort ist ungültig. Bitte versuchen Sie es erneut.";
                LibFunctions.Tracer.Error("ChangePasswordStorage libCheckAktPassword failed");
                return false;
            }

            bool rc = true;

            if (bStorePassword)
            {
                rc = SetPassword(sPassword);
            }
            else
            {
                rc = RemovePasswordHash();
            }
            if(rc)
            { 
                App.databaseManager.deviceConfig.PasswordStore = (byte)(bStorePassword ? 1 : 0);
                rc = WriteDeviceConfig(ref App.databaseManager.deviceConfig);
            }
            
            return rc;
        }
        public bool ChangePassword(string sPassword, string sNewPassword)
        {
            return libChangePassword(NativeUtf8FromString(sPassword), NativeUtf8FromString(sNewPassword));
        }

        public int CheckPasswordStrength(string password)
        {
            return libCheckPasswordStrength(NativeUtf8FromString(password));
        }

        public bool CheckPassword(string password)
        {
            return libCheckAktPassword(NativeUtf8FromString(password));
        }

        public bool IsSDAvailable()
        {
            return ExtStoragePath.Length > 0;
        }

        /// <summary>
        /// Creates a new database for user, with sPassword as the hash argument. StoragePath
        /// becomes AppPath when no external path exists or bAppDataSD is false; otherwise it keeps
        /// its current value. The licence options read before creation are added back afterwards,
        /// and Analytics is restored before the configuration is written, so both survive creation.
        /// Returns false at once if the library fails.
        /// </summary>
        public bool CreateDB(ref LibFunctions.DeviceConfig deviceConfig, string user, string sPassword)
        {
            User = user;
            if (ExtStoragePath.Length == 0 || deviceConfig.bAppDataSD == false)
            {
                StoragePath = AppPath;
            }
            byte Analytics = deviceConfig.Analytics;
            UInt32 Lizenz = App.databaseManager.GetLizenzOption();
            if (!libCreateDB(AppPath, StoragePath, NativeUtf8FromString(Device), NativeUtf8FromString(User), NativeUtf8FromString(sPassword), deviceConfig.PasswordStore, PublicPath))
            {
                return false;
            }
            App.databaseManager.SetLizenzOption(Lizenz, true);
            deviceConfig.Analytics = Analytics;
            return WriteDeviceConfig(ref deviceConfig);
        }

        public bool LockDB(bool bLock)
        {
            return libLockDB(bLock);
        }

        public bool IsNewInstalled()
        {
            return libIsNewInstalled(AppPath, StoragePath);
        }

        /// <summary>
        /// Opens the database and checks the licence. The stored hash is sent when PasswordStore is
        /// 1 or LockMode is nonzero, unless bFallBack asks for the typed password. On a native
        /// failure the error code picks the outcome; after a successful open, or after code 16, the
        /// licence status is read and the user name is taken from the library. Any exception sets
        /// bCloseApp and returns false.
        /// </summary>
        public bool OpenDB(LibFunctions.DeviceConfig deviceConfig, ref string Error, string sPassword, bool bFallBack, ref bool bCloseApp, ref bool bVolltextNoData, ref LibFunctions.DatabaseManager.OpenDBError openDBError)
        {

            bCloseApp = false;
            openDBError = LibFunctions.DatabaseManager.OpenDBError.NoError;
            try
            {
                if (libOpenDB(AppPath, StoragePath, NativeUtf8FromString(Device), NativeUtf8FromString(User), NativeUtf8FromString((deviceConfig.PasswordStore == 1 || deviceConfig.LockMode != 0) && !bFallBack ? GetPasswordHash() : sPassword), bFallBack, PublicPath) == false)
                {
                    libDBGetLastError(out UInt32 lastError);

                    // Only with no stored password can codes 11 and 12 be a typing error;
                    // bCloseApp stays false so the caller can ask again. With PasswordStore 1 the
                    // same codes fall through to the KeystoreLost branch.
                    if (deviceConfig.PasswordStore == 0)
                    {
                        if (lastError == 11 || lastError == 12) //Cryptoerror, falsches Passwort
                        {
                            Error = "Anmelden nicht möglich.\n\nBitte Passwort überprüfen.";
                            return false;
                        }
                    }

                    // The database did open, only the full-text index is empty. bVolltextNoData tells
                    // the caller to rebuild the index; the licence check below still runs.
                    if (lastError == 16)
                    {
                        bVolltextNoData = true;
                        Error = "Volltext Datenbank muss neu aufgebaut werden";
                    }
                    else
                    {
                        // Every remaining code is fatal: bCloseApp is set before the checks, which
                        // pick a message in priority order: version too old (21), stored password
                        // not found, external storage missing, and otherwise an unreadable
                        // database.
                        bCloseApp = true;

                        if (lastError == 21)
                        {
                            openDBError = LibFunctions.DatabaseManager.OpenDBError.VersionTooOld;
                            Error = "Die aktuelle Version ist veraltet und wird nicht mehr unterstützt. Bitte laden Sie das neueste Update.";
                            return false;
                        }
                        if (deviceConfig.PasswordStore == 1)
                        {
                            openDBError = LibFunctions.DatabaseManager.OpenDBError.KeystoreLost;
                            Error = "Passwort konnte nicht ermittelt werden. Bitte geben Sie es manuell ein.";
                            return false;
                        }
                        if (deviceConfig.bAppDataSD && ExtStoragePath.Length == 0)
                        {
                            Error = "SD Karte nicht verfügbar. Bitte setzen Sie die SD Karte wieder ein.\n\nDie App wird jetzt beendet.";
                            return false;
                        }
                        //Sonst ist die DB kaputt.
                        Error = "Die Datenbank kann nicht geöffnet werden.\n\nDie App wird jetzt beendet.";
                        return false;
                    }
                }

                UInt32 Status = 0;
                UInt32 ZumDate = 0;

                // If the licence status cannot be read, the result and all outputs come from
                // Lizenz.CheckRefreshLizenz, which assigns Error, bCloseApp and openDBError
                // through its out parameters.
                if (libGetLizenzStatus(out Status, out ZumDate) == false)
                {
                    return Lizenz.CheckRefreshLizenz(Status, ZumDate, out Error, out bCloseApp, out openDBError);
                }
                DateTime expDate = DateTimeFromLib(ZumDate);
                LibFunctions.Tracer.Info($"Lizenz ist gültig Status:{Status} Ablauf:{expDate.ToString()}");

                // A null user pointer returns false with bCloseApp still false; otherwise User is
                // replaced by the library's user name.
                IntPtr zw = libGetUser();

                if (zw == IntPtr.Zero)
                {
                    LibFunctions.Tracer.Error("User kann nicht ermittelt werden.");
                    return false;
                }
                User = StringFromNativeUtf8(zw);
            }
            catch (Exception ex)
            {
                bCloseApp = true;
                Error = "Beim Öffnen der Datenbank ist ein Fehler aufgetreten.";
                LibFunctions.Tracer.Error("OpenDB failed. Error:" + ex.Message);
                return false;
            }
            return true;
        }


        public string GetLastError(ref UInt32 nLastError)
        {
            return StringFromNativeUtf8(libDBGetLastError(out nLastError));
        }

        /// <summary>
        /// Returns the message text only; the numeric code is read and discarded.
        /// </summary>
        public string GetLastErrorId()
        {
            UInt32 error = 0;
            return StringFromNativeUtf8(libDBGetLastError(out error));
        }
        /// <summary>
        /// Writes the device configuration only when the mode actually changes; an unchanged mode
        /// returns true without touching storage.
        /// </summary>
        public bool setEinfuegenModus(byte modus)
        {
            if (App.databaseManager.deviceConfig.EinfuegenModus != modus)
            {
                App.databaseManager.deviceConfig.EinfuegenModus = modus;
                return App.databaseManager.WriteDeviceConfig();
            }
            return true;
        }
        /// <summary>
        /// Builds the flat native struct from the managed settings. Booleans are written as 255 or
        /// 0, and ReadDeviceConfig treats any nonzero byte as true, so they round-trip. AppVersion
        /// is always sent as 0, while ReadDeviceConfig derives bUpdate from a nonzero AppVersion.
        /// </summary>
        public bool WriteDeviceConfig(ref LibFunctions.DeviceConfig deviceConfig)
        {
            _DeviceConfig remoteDeviceConfig = new _DeviceConfig
            {
                bAppDataSD = deviceConfig.bAppDataSD ? (byte)255 : (byte)0,

                DokumenteLocalApp = deviceConfig.DokumenteLocalApp,

                DokumenteLocalPublic = deviceConfig.DokumenteLocalPublic,

                StartMode = deviceConfig.StartMode,

                SyncMode = (UInt16)deviceConfig.SyncMode,

                SyncTimeIntervall = deviceConfig.SyncTimeIntervall,

                bUploadNurBeiWLAN = (byte)(deviceConfig.bUploadNurBeiWLAN ? 255 : 0),

                bOCRAktiv = (byte)(deviceConfig.bOCRAktiv ? 255 : 0),

                BlitzMode = deviceConfig.BlitzMode,

                bAutomatischAusloesen = (byte)(deviceConfig.bAutomatischAusloesen ? 255 : 0),

                JPG_Quality = deviceConfig.JPG_Quality,

                StampHeight = deviceConfig.StampHeight,

                StampWidth = deviceConfig.StampWidth,

                MaxResultSet = deviceConfig.MaxResultSet,

                CameraAPI = deviceConfig.CameraAPI,

                EinfuegenModus = deviceConfig.EinfuegenModus,

                MaxLetzeDokumente = deviceConfig.MaxLetzeDokumente,

                bDesktopVersionAvailible = (byte)(deviceConfig.bDesktopVersionAvailible ? 255 : 0),

                Analytics = deviceConfig.Analytics,

                PasswordStore = deviceConfig.PasswordStore,

                LockTimeout = deviceConfig.LockTimeout,

                AppVersion = 0,

                LockMode = deviceConfig.LockMode,

                PDFFormatTeilen = deviceConfig.PDFFormatTeilen,

                PDFFormatStorePublic = deviceConfig.PDFFormatStorePublic,

                ExchangeFormat = deviceConfig.ExchangeFormat,

                BelegLeser = deviceConfig.BelegLeser,
            };
            return libWriteDeviceConfig(ref remoteDeviceConfig);
        }

        /// <summary>
        /// LizenzAblauf arrives as Unix seconds; 0 becomes DateTime.MinValue through
        /// DateTimeFromLib.
        /// </summary>
        public bool GetLizenz(ref UInt32 CustomerId, ref UInt32 Seriennummer, ref UInt32 LizenzTyp, ref System.DateTime LizenzAblauf, ref UInt32 LizenzOption)
        {
            UInt32 ZumDate = 0;
            bool rc = libGetLizenz(out CustomerId, out Seriennummer, out LizenzTyp, out ZumDate, out LizenzOption);
            LizenzAblauf = DateTimeFromLib(ZumDate);
            return rc;
        }

        public UInt32 GetLizenzOption()
        {
            return libGetLizenzOption();
        }

        public bool SetLizenzOption(UInt32 LizenzOption, bool bAdd)
        {
            return libSetLizenzOption(LizenzOption, bAdd);
        }

        public int GetLizenzOptionTry(uint enLizenzOption, bool checkOnly)
        {
            return libGetLizenzOptionTry(enLizenzOption, checkOnly);
        }
        /// <summary>
        /// Builds a semicolon-separated record with a leading 1, serial number, customer id,
        /// licence type and the expiry as a short date in the current culture. The record is
        /// encrypted with provider 2 and stored in the registry value Lizenz. An encryption failure
        /// is traced and returns false; exceptions return LogException's result.
        /// </summary>
        public bool WriteLizenzToRegistry(uint CustomerId, uint Seriennummer, uint LizenzTyp, DateTime LizenzAblauf)
        {
            try
            {
                WindowsRegistry wr = new WindowsRegistry();
                wr.Open();

                string writeData = $"{1};{Seriennummer};{CustomerId};{LizenzTyp};{LizenzAblauf.ToShortDateString()}";
                string sEncrypted = "";
                if (EncryptString(2, writeData, out sEncrypted))
                {
                    wr.SetValue("Lizenz", sEncrypted);
                    return true;
                }
                WriteError("WriteLizenzToRegistry failed");
                return false;
            }
            catch (Exception ex)
            {
                return LibFunctions.Tracer.LogException("DatabaseMapper WriteLizenzToRegistry", ex);
            }
        }

        /// <summary>
        /// The registry copy is written only after the library accepts the licence, and its result
        /// is ignored: the method returns true whenever libRegisterLizenz succeeds.
        /// </summary>
        public bool RegisterLizenz(UInt32 CustomerId, UInt32 Seriennummer, UInt32 LizenzTyp, System.DateTime LizenzAblauf, UInt32 LizenzOption)
        {
            if (libRegisterLizenz(CustomerId, Seriennummer, LizenzTyp, DateTimeToLib(LizenzAblauf), LizenzOption))
            {
                WriteLizenzToRegistry(CustomerId, Seriennummer, LizenzTyp, LizenzAblauf);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The native unsigned result is cast to int, so values above Int32.MaxValue come out
        /// negative.
        /// </summary>
        public int GetToken(string s1, string s2, string s3)
        {
            return (int)libGetToken(NativeUtf8FromString(s1), NativeUtf8FromString(s2), NativeUtf8FromString(s3));
        }

        /// <summary>
        /// Status and date are returned raw; unlike GetLizenz, ZumDate stays in Unix seconds.
        /// </summary>
        public bool GetLizenzStatus(ref uint Status, ref uint ZumDate)
        {
            return libGetLizenzStatus(out Status, out ZumDate);
        }

        /// <summary>
        /// Returns null, not an empty string, when the library gives no text; GetLizenzRequestData,
        /// GetDokuTyp and the index-based GetTag behave the same way.
        /// </summary>
        public string GetLizenzSignatur(uint nAction)
        {
            IntPtr zw = libGetLizenzSignatur(nAction);
            if (zw == IntPtr.Zero)
            {
                return null;
            }
            return StringFromNativeUtf8(zw);
        }

        public string GetLizenzRequestData(DateTime StartDatum, UInt32 Produkt, UInt32 nStatus)
        {
            IntPtr zw = libGetLizenzRequestData(DateTimeToLib(StartDatum), Produkt, nStatus);
            if (zw == IntPtr.Zero)
            {
                return null;
            }
            return StringFromNativeUtf8(zw);
        }
        public int AddDokuTyp(string sDokuTyp)
        {
            return libAddDokuTyp(NativeUtf8FromString(sDokuTyp));
        }

        /// <summary>
        /// nCount is passed by reference to the library together with the index.
        /// </summary>
        public string GetDokuTyp(int nDokuTypIdx, ref UInt32 nCount)
        {
            IntPtr zw = libGetDokuTyp(nDokuTypIdx, ref nCount);
            if (zw == IntPtr.Zero)
            {
                return null;
            }
            return StringFromNativeUtf8(zw);
        }
        public bool UpdateDokuTyp(int nDokuTypIdx, string sDokuTyp)
        {
            return libUpdateDokuTyp(nDokuTypIdx, NativeUtf8FromString(sDokuTyp));
        }

        public bool RemoveDokuTyp(int nDokuTypIdx)
        {
            return libRemoveDokuTyp(nDokuTypIdx);
        }

        public int AddTag(string Tag)
        {
            return libAddTag(NativeUtf8FromString(Tag));

        }
        public string GetTag(int TagIdx, ref uint nCount)
        {
            IntPtr zw = libGetTag(TagIdx, ref nCount);
            if (zw == IntPtr.Zero)
            {
                return null;
            }
            return StringFromNativeUtf8(zw);
        }

        /// <summary>
        /// Looks a tag up by its text and returns the library's index for it.
        /// </summary>
        public int GetTag(string sTag)
        {
            return libGetTagByName(NativeUtf8FromString(sTag));
        }

        public bool UpdateTag(int TagIdx, string sText)
        {
            return libUpdateTag(TagIdx, NativeUtf8FromString(sText));
        }

        public bool RemoveTag(int TagIdx)
        {
            return libRemoveTag(TagIdx);
        }

        /// <summary>
        /// Adds a document row with Date as yyyymmdd and Betrag as hundredths; the library's new
        /// access key is returned as is.
        /// </summary>
        public UInt32 AddRow(UInt32 AccessKeyPartner, System.DateTime Date, ushort DocType, double Betrag, byte bSteuerRelevant, string Bezeichnung, string Tags, ushort nRows, byte bBezahlt)
        {
            return libAddRow(AccessKeyPartner, DateToLib(Date), DocType, BetragToLib(Betrag), bSteuerRelevant, NativeUtf8FromString(Bezeichnung), NativeUtf8FromString(Tags), nRows, bBezahlt);
        }

        /// <summary>
        /// Same conversions as AddRow, applied to the row identified by AccessKey.
        /// </summary>
        public bool UpdateRow(bool bDocChanged, UInt32 AccessKey, UInt32 AccessKeyPartner, System.DateTime Date, ushort DocType, double Betrag, byte bSteuerRelevant, string Bezeichnung, string Tags, ushort nRows, byte bBezahlt)
        {
            return libUpdateRow(bDocChanged, AccessKey, AccessKeyPartner, DateToLib(Date), DocType, BetragToLib(Betrag), bSteuerRelevant, NativeUtf8FromString(Bezeichnung), NativeUtf8FromString(Tags), nRows, bBezahlt);
        }

        public bool DeleteDocument(UInt32 AccessKey)
        {
            return libDeleteRow(AccessKey);
        }


        public UInt32 AddToQueue()
        {
            return libInQueueAdd();
        }

        public int SearchBezeichnung(string Bezeichnung)
        {
            return libSearchBezeichnung(NativeUtf8FromString(Bezeichnung));
        }

        // binding helpers

        public static IntPtr NativeUtf8FromString(string managedString)
        {
            // Copies a managed string into an unmanaged, null-terminated UTF-8 buffer from
            // Marshal.AllocHGlobal. Null and empty both give a one-byte buffer holding only the
            // terminator. This method does not release the buffer.
            if (string.IsNullOrEmpty(managedString))
                managedString = "";

            byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(managedString);
            // Growing the array by one leaves a zero byte at the end as terminator; a string with
            // one two-byte UTF-8 character therefore yields a three-byte buffer.
            System.Array.Resize(ref utf8Bytes, utf8Bytes.Length + 1);
            utf8Bytes[utf8Bytes.Length - 1] = 0;

            IntPtr utf8Buffer = Marshal.AllocHGlobal(utf8Bytes.Length);
            Marshal.Copy(utf8Bytes, 0, utf8Buffer, utf8Bytes.Length);
            return utf8Buffer;
        }

        /// <summary>
        /// Decodes like StringFromNativeUtf8 but first traces every byte in decimal and hex, for
        /// inspecting what the library returned.
        /// </summary>
        public static string StringFromNativeUtf8Dump(IntPtr nativeUtf8)
        {
            if (nativeUtf8 == IntPtr.Zero)
                return "";
            int len = 0;
            LibFunctions.Tracer.Info("StringFromNativeUtf8 Bytes");
            byte b;
            while ((b = System.Runtime.InteropServices.Marshal.ReadByte(nativeUtf8, len)) != 0)
            {
                len++;
                LibFunctions.Tracer.Info($"\t{b}\t{b.ToString("X")}");
            }
            byte[] buffer = new byte[len];
            System.Runtime.InteropServices.Marshal.Copy(nativeUtf8, buffer, 0, buffer.Length);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        // Assumes that nativeUtf8 is a null-terminated string.
        public static string StringFromNativeUtf8(IntPtr nativeUtf8)
        {
            if (nativeUtf8 == IntPtr.Zero)
                return "";
            // Counts bytes up to the first zero, copies exactly that many and decodes them as
            // UTF-8: bytes 0x48 0x69 0x00 give length 2 and the text Hi. A null pointer gives an
            // empty string. The row lengths used elsewhere index into the decoded string, so they
            // act as .NET character counts.
            int len = 0;
            while (System.Runtime.InteropServices.Marshal.ReadByte(nativeUtf8, len) != 0)
            {
                len++;
            }

            byte[] buffer = new byte[len];
            System.Runtime.InteropServices.Marshal.Copy(nativeUtf8, buffer, 0, buffer.Length);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        // Assumes that nativeUtf8 is a null-terminated string.
        public static string StringFromNative(IntPtr nativeUtf8)
        {
            if (nativeUtf8 == IntPtr.Zero)
                return "";
            
            // Decodes with the system ANSI code page instead of UTF-8; ReadOCRAusschnitt uses it
            // for the file name the library passes.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(nativeUtf8);
        }

        /// <summary>
        /// Reads the next row; when the library reports no row, the returned DocInfo has AccessKey
        /// UInt32.MaxValue. Exceptions are logged and an empty DocInfo is returned.
        /// </summary>
        public LibFunctions.DocInfo FetchNext()
        {
            try
            {
                _ReturnDataRow returnDataRow = new _ReturnDataRow();
                IntPtr pTexte = libFetchNext(out returnDataRow);
                return ReadFetchNext(returnDataRow, pTexte);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("FetchNext failed ", ex);
            }
            return new LibFunctions.DocInfo();
        }

        /// <summary>
        /// Turns a row struct plus concatenated text into a DocInfo. A sentinel key or a null text
        /// returns with only AccessKey set. Otherwise the text is freed after decoding and cut in
        /// the order partner name, partner city, description, tags: text NameCityTitle with lengths
        /// 4, 4, 5, 0 gives Name, City, Title and empty tags. Flags &amp; 1 marks tax-relevant and
        /// Flags &amp; 2 paid, so Flags 3 sets both. Exceptions leave a partly filled result.
        /// </summary>
        protected LibFunctions.DocInfo ReadFetchNext(_ReturnDataRow Row, IntPtr pTexte)
        {
            LibFunctions.DocInfo docInfo = new LibFunctions.DocInfo();
            try
            {
                docInfo.AccessKey = Row.AccessKey;
                if (docInfo.AccessKey == UInt32.MaxValue)
                { 
                    return docInfo;
                }
                if (pTexte == IntPtr.Zero)
                {
                    return docInfo;
                }
                string sTexte = DatabaseMapper.StringFromNativeUtf8(pTexte);
                Marshal.FreeHGlobal(pTexte);

                docInfo.Date = DateFromLib(Row.Date);
                int nAktPos = 0;
                docInfo.AccessKeyPartner = Row.AccessKeyPartner;
                docInfo.PartnerName = sTexte.Substring(nAktPos, (int)Row.nLenPartnerName); nAktPos = nAktPos + (int)Row.nLenPartnerName;
                docInfo.PartnerOrt = sTexte.Substring(nAktPos, (int)Row.nLenPartnerOrt); nAktPos = nAktPos + (int)Row.nLenPartnerOrt;
                docInfo.Bezeichnung = sTexte.Substring(nAktPos, (int)Row.nLenBez); nAktPos = nAktPos + (int)Row.nLenBez;
                docInfo.Tags = sTexte.Substring(nAktPos, (int)Row.nLenTags); nAktPos = nAktPos + (int)Row.nLenTags;
                docInfo.Betrag = BetragFromLib(Row.Betrag);
                docInfo.bSteuerRelevant = (Row.Flags & 1) > 0;
                docInfo.bBezahlt = (Row.Flags & 2) > 0;
                docInfo.DocType = Row.DocType;
                docInfo.AblageDateTime = DateTimeFromLib(Row.AblageDateTime);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("ReadFetchNext failed ", ex);
            }
            return docInfo;
        }

        /// <summary>
        /// Packs a calendar date as year * 10000 + month * 100 + day, whose decimal digits read
        /// yyyymmdd; the time part is dropped and DateTime.MinValue maps to 0.
        /// </summary>
        UInt32 DateToLib(DateTime date)
        {
            if (date == DateTime.MinValue)
                return 0;
            return (UInt32)(date.Day + date.Month * 100 + date.Year * 10000);
        }
        /// <summary>
        /// Unpacks the yyyymmdd form: date / 10000 is the year, date % 10000 / 100 the month and
        /// date % 100 the day. 0 maps to MinValue, and a value the DateTime constructor rejects,
        /// such as one with month part 13, is logged and also yields MinValue.
        /// </summary>
        DateTime DateFromLib(UInt32 date)
        {
            if (date == 0)
                return DateTime.MinValue;
            try
            {
                return new DateTime((int)(date / 10000), (int)(date % 10000 / 100), (int)(date % 100));
            }
            catch(Exception ex)
            { 
                LibFunctions.Tracer.LogException("DatabaseMapper DateFromLib Date: " + date.ToString() , ex);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Converts to seconds since the Unix epoch in UTC, truncating fractions; a local time is
        /// converted to UTC first, and MinValue maps to 0. Example: one hour past the epoch in UTC
        /// gives 3600.
        /// </summary>
        UInt32 DateTimeToLib(DateTime date)
        {
            if (date == DateTime.MinValue)
                return 0;
            DateTime time0 = new DateTime(1970, 1, 1);
            return (UInt32)(date.ToUniversalTime() - time0).TotalSeconds;
        }

        /// <summary>
        /// Search lower bound: the start of the given calendar day in seconds since the epoch,
        /// without any time-zone conversion.
        /// </summary>
        UInt32 DateToLibDateTimeVon(DateTime date)
        {
            if (date == DateTime.MinValue)
                return 0;
            DateTime time0 = new DateTime(1970, 1, 1);
            return (UInt32)(new DateTime(date.Year, date.Month, date.Day) - time0).TotalSeconds;
        }
        /// <summary>
        /// Search upper bound: 23:59:59 of the same day, 86,399 seconds after the lower bound, so a
        /// single day used as both bounds covers the whole day.
        /// </summary>
        UInt32 DateToLibDateTimeBis(DateTime date)
        {
            if (date == DateTime.MinValue)
                return 0;
            DateTime time0 = new DateTime(1970, 1, 1);
            return (UInt32)(new DateTime(date.Year, date.Month, date.Day, 23, 59, 59) - time0).TotalSeconds;
        }

        /// <summary>
        /// The Unix epoch as a UTC DateTime, the base for DateTimeFromLib.
        /// </summary>
        public static DateTime LibDBNull()
        {
            return new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
        }
        /// <summary>
        /// Inverse of DateTimeToLib: 0 gives MinValue; otherwise the seconds are added to the UTC
        /// epoch and the result is converted to local time. Example: 3600 gives one hour past the
        /// epoch in UTC, expressed in local time.
        /// </summary>
        public DateTime DateTimeFromLib(UInt32 dateSec)
        {
            DateTime time0 = LibDBNull();
            if (dateSec == 0)
                return DateTime.MinValue;
            TimeSpan ts = new TimeSpan(0, 0, (int)dateSec);
            time0 = time0 + ts;
            return time0.ToLocalTime();
        }

        /// <summary>
        /// Stores amounts as whole hundredths. Convert.ToInt64 rounds to the nearest integer, with
        /// ties to even, so a binary floating-point product just below a whole number, such as
        /// 1998.9999999999998, still becomes 1999 rather than being truncated.
        /// </summary>
        Int64 BetragToLib(double dBetrag)
        {
            return System.Convert.ToInt64(dBetrag * 100);
        }
        /// <summary>
        /// Divides hundredths back into a double: 1999 becomes 19.99.
        /// </summary>
        double BetragFromLib(Int64 iBetrag)
        {
            return System.Convert.ToDouble(iBetrag) / 100;
        }

        #region Search

        /// <summary>
        /// Starts a search. Filing dates become whole-day Unix-second bounds without time-zone
        /// conversion, document dates become yyyymmdd values and amounts hundredths, and a null
        /// searchFlags sends 0 for both flag words. Null or empty texts become empty buffers.
        /// </summary>
        public Int32 Search(DateTime AblageDatumVon, DateTime AblageDatumBis, UInt32 AccessKeyPartner, DateTime DateVon, DateTime DateBis, UInt16 DocType, double BetragVon, double BetragBis, LibFunctions.SearchFlags searchFlags, string sBezeichnung, string Tags, string Volltext)
        {
            return libSearch(DateToLibDateTimeVon(AblageDatumVon), DateToLibDateTimeBis(AblageDatumBis), AccessKeyPartner, DateToLib(DateVon), DateToLib(DateBis), DocType, BetragToLib(BetragVon), BetragToLib(BetragBis), (searchFlags == null ? 0 : searchFlags.Flags), (searchFlags == null ? 0 : searchFlags.SearchValid), NativeUtf8FromString(sBezeichnung), NativeUtf8FromString(Tags), NativeUtf8FromString(Volltext));
        }
        #endregion
        #region InQueue
        /// <summary>
        /// Reads one queue entry by index. The library's text holds the user name, then the device
        /// name. nLenUser is clamped to the text length before splitting, so abc with nLenUser 5
        /// gives user abc and an empty device. A null text leaves both names empty, but the key and
        /// the three times are still copied from the struct. Returns the entry's AccessKey.
        /// </summary>
        public UInt32 inQueueGet(UInt32 index, ref LibFunctions.ReturnInQueueRow row)
        {
            _ReturnInQueueRow returnInQueueRow = new _ReturnInQueueRow();

            IntPtr zw = libInQueueGet(index, out returnInQueueRow);
            if (zw == IntPtr.Zero)
            {
                row.UserName = "";
                row.DeviceName = "";
            }
            else
            {
                string sTexte = DatabaseMapper.StringFromNativeUtf8(zw);
                if (returnInQueueRow.nLenUser > sTexte.Length)
                {
                    returnInQueueRow.nLenUser = sTexte.Length;
                }
                row.UserName = sTexte.Substring(0, returnInQueueRow.nLenUser);
                row.DeviceName = sTexte.Substring(returnInQueueRow.nLenUser);
            }
            row.AccessKey = returnInQueueRow.AccessKey;
            row.AblageDateTime = DateTimeFromLib(returnInQueueRow.AblageDateTime);
            row.OpenDateTime = DateTimeFromLib(returnInQueueRow.OpenDateTime);
            row.RetryDateTime = DateTimeFromLib(returnInQueueRow.RetryDateTime);
            return row.AccessKey;
        }

        /// <summary>
        /// Returns the library's text for the entry, or an empty string for a null pointer.
        /// </summary>
        public string inQueueOpen(UInt32 AccessKey)
        {
            return StringFromNativeUtf8(libInQueueOpen(AccessKey));
        }

        public bool inQueueRemove(UInt32 AccessKey)
        {
            return libInQueueRemove(AccessKey);
        }

        /// <summary>
        /// RetryDateTime is stored as Unix seconds; MinValue sends 0.
        /// </summary>
        public bool InQueueSetRetry(UInt32 AccessKey, DateTime RetryDateTime)
        {
            return libInQueueSetRetry(AccessKey, DateTimeToLib(RetryDateTime));
        }
        #endregion
        #region Address

        /// <summary>
        /// Each text field becomes its own UTF-8 buffer; null fields are sent as empty strings.
        /// </summary>
        public UInt32 AdressAddRow(UInt16 Type, string sName1, string sName2, string sName3, string sLand, string sPLZ, string sOrt, string sStrasse, string sEmail, string sTelefon, string sKundenNr, string sBankverbindung, string sWebsite)
        {
            return libAdressAddRow(Type, NativeUtf8FromString(sName1), NativeUtf8FromString(sName2), NativeUtf8FromString(sName3), NativeUtf8FromString(sLand), NativeUtf8FromString(sPLZ), NativeUtf8FromString(sOrt), NativeUtf8FromString(sStrasse), NativeUtf8FromString(sEmail), NativeUtf8FromString(sTelefon), NativeUtf8FromString(sKundenNr), NativeUtf8FromString(sBankverbindung), NativeUtf8FromString(sWebsite));
        }
        public bool AdressUpdate(UInt32 AccessKey, UInt16 Type, string sName1, string sName2, string sName3, string sLand, string sPLZ, string sOrt, string sStrasse, string sEmail, string sTelefon, string sKundenNr, string sBankverbindung, string sWebsite)
        {
            return libAdressUpdate(AccessKey, Type, NativeUtf8FromString(sName1), NativeUtf8FromString(sName2), NativeUtf8FromString(sName3), NativeUtf8FromString(sLand), NativeUtf8FromString(sPLZ), NativeUtf8FromString(sOrt), NativeUtf8FromString(sStrasse), NativeUtf8FromString(sEmail), NativeUtf8FromString(sTelefon), NativeUtf8FromString(sKundenNr), NativeUtf8FromString(sBankverbindung), NativeUtf8FromString(sWebsite));
        }

        public int AdressAutofill(string sBezeichung)
        {
            return libAdressAutofill(NativeUtf8FromString(sBezeichung));
        }

        /// <summary>
        /// Fetches one address by key; for the sentinel key UInt32.MaxValue the result is null, as
        /// decided by ReadAdressData.
        /// </summary>
        public LibFunctions.AdressInfo AdressGet(UInt32 AccessKey)
        {
            _ReturnAdressRow AdressRow = new _ReturnAdressRow();

            IntPtr pTexte = libAdressGet(AccessKey, out AdressRow);
            return ReadAdressData(AdressRow, pTexte);
        }

        public bool AdressDelete(UInt32 AccessKey)
        {
            return libAdressDelete(AccessKey);
        }
        /// <summary>
        /// Normalizes the creation-date range. A date later than the start of 1900 is cut to
        /// midnight of its day for the lower bound and to 23:59:59 for the upper bound; earlier
        /// values, including MinValue, become MinValue and are sent as 0. Unlike Search, these
        /// bounds pass through DateTimeToLib and are therefore converted to UTC.
        /// </summary>
        public int AdressSearch(DateTime AnlageDatumVon, DateTime AnlageDatumBis, UInt16 Type, string sName, string sLand, string sPLZ, string sOrt, string sStrasse, string sEmail, string sTelefon, string sKundenNr, string sBankverbindung, string sWebsite)
        {
            DateTime Vdt;
            if (AnlageDatumVon > new System.DateTime(1900, 1, 1))
            {
                Vdt = new System.DateTime(AnlageDatumVon.Year, AnlageDatumVon.Month, AnlageDatumVon.Day);
            }
            else
            {
                Vdt = System.DateTime.MinValue;
            }

            DateTime Bdt;
            if (AnlageDatumBis > new System.DateTime(1900, 1, 1))
            {
                Bdt = new System.DateTime(AnlageDatumBis.Year, AnlageDatumBis.Month, AnlageDatumBis.Day);
                Bdt = Bdt + new System.TimeSpan(23, 59, 59);
            }
            else
            {
                Bdt = System.DateTime.MinValue;
            }

            return libAdressSearch(DateTimeToLib(Vdt), DateTimeToLib(Bdt), Type, NativeUtf8FromString(sName), NativeUtf8FromString(sLand), NativeUtf8FromString(sPLZ), NativeUtf8FromString(sOrt), NativeUtf8FromString(sStrasse), NativeUtf8FromString(sEmail), NativeUtf8FromString(sTelefon), NativeUtf8FromString(sKundenNr), NativeUtf8FromString(sBankverbindung), NativeUtf8FromString(sWebsite));
        }

        /// <summary>
        /// Returns the next address the library yields, or null once it reports the sentinel key,
        /// so callers can loop until null.
        /// </summary>
        public LibFunctions.AdressInfo AdressFetchNext()
        {
            _ReturnAdressRow AdressRow = new _ReturnAdressRow();

            IntPtr pTexte = libAdressFetchNext(out AdressRow);
            return ReadAdressData(AdressRow, pTexte);
        }

        /// <summary>
        /// Decodes an address row. For the sentinel key the text is freed and null is returned; a
        /// null text is logged and an empty AdressInfo is returned. IsEmpty is cleared when the
        /// text has any non-whitespace character. Fields are cut in order from Name1 through
        /// Bankverbindung, and Website takes whatever remains, so this path does not use the row's
        /// own website length. Any exception returns the partly filled object.
        /// </summary>
        protected LibFunctions.AdressInfo ReadAdressData(_ReturnAdressRow Row, IntPtr pTexte)
        {
            LibFunctions.AdressInfo adressInfo = new LibFunctions.AdressInfo();
            try
            {

                adressInfo.AccessKey = Row.AccessKey;
                if (adressInfo.AccessKey == UInt32.MaxValue)
                {
                    if (pTexte != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pTexte);
                    }
                    return null;
                }
                if (pTexte == IntPtr.Zero)
                {
                    WriteError("pTexte == IntPtr.Zero");
                    return adressInfo;
                }
                string sTemp = DatabaseMapper.StringFromNativeUtf8(pTexte);

                if (!string.IsNullOrWhiteSpace(sTemp))
                {
                    adressInfo.IsEmpty = false;
                }

                adressInfo.Type = Row.Type;
                adressInfo.AnlageDateTime = DateTimeFromLib(Row.AnlageDateTime);
                int nAktPos = 0;
                adressInfo.Name1 = sTemp.Substring(nAktPos, (int)Row.nLenName1); nAktPos = nAktPos + (int)Row.nLenName1;
                adressInfo.Name2 = sTemp.Substring(nAktPos, (int)Row.nLenName2); nAktPos = nAktPos + (int)Row.nLenName2;
                adressInfo.Name3 = sTemp.Substring(nAktPos, (int)Row.nLenName3); nAktPos = nAktPos + (int)Row.nLenName3;
                adressInfo.Land = sTemp.Substring(nAktPos, (int)Row.nLenLand); nAktPos = nAktPos + (int)Row.nLenLand;
                adressInfo.PLZ = sTemp.Substring(nAktPos, (int)Row.nLenPLZ); nAktPos = nAktPos + (int)Row.nLenPLZ;
                adressInfo.Ort = sTemp.Substring(nAktPos, (int)Row.nLenOrt); nAktPos = nAktPos + (int)Row.nLenOrt;
                adressInfo.Strasse = sTemp.Substring(nAktPos, (int)Row.nLenStrasse); nAktPos = nAktPos + (int)Row.nLenStrasse;
                adressInfo.EMail = sTemp.Substring(nAktPos, (int)Row.nLenEmail); nAktPos = nAktPos + (int)Row.nLenEmail;
                adressInfo.Telefon = sTemp.Substring(nAktPos, (int)Row.nLenTelefon); nAktPos = nAktPos + (int)Row.nLenTelefon;
                adressInfo.KundenNr = sTemp.Substring(nAktPos, (int)Row.nLenKundenNr); nAktPos = nAktPos + (int)Row.nLenKundenNr;
                adressInfo.Bankverbindung = sTemp.Substring(nAktPos, (int)Row.nLenBankverbindung); nAktPos = nAktPos + (int)Row.nLenBankverbindung;
                adressInfo.Website = sTemp.Substring(nAktPos);
            }
            catch (Exception ex)
            { 
                LibFunctions.Tracer.LogException("ReadAdressData failed", ex);
                return adressInfo;
            }
            return adressInfo;
        }

        /// <summary>
        /// Unlike AdressFetchNext, the sentinel key yields an object rather than null, so callers
        /// must test AccessKey for UInt32.MaxValue. The text is name, then city, split at nLenName.
        /// An empty text gives empty fields and an error trace, and a length beyond the text throws
        /// and is logged with both lengths.
        /// </summary>
        public LibFunctions.AdressInfoAutoFill AdressFetchNextAutoFill()
        {

            _ReturnAdressAutoFillRow row = new _ReturnAdressAutoFillRow();

            IntPtr ptr = libAdressFetchNextAutoFill(out row);
            LibFunctions.AdressInfoAutoFill adressInfo = new LibFunctions.AdressInfoAutoFill();
            adressInfo.AccessKey = row.AccessKey;
            if (adressInfo.AccessKey == UInt32.MaxValue)
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
                return adressInfo;
            }
            if (ptr == IntPtr.Zero)
            {
                WriteError("pTexte == IntPtr.Zero");
                return adressInfo;
            }

            string sTemp = "";
            try
            {
                sTemp = DatabaseMapper.StringFromNativeUtf8(ptr);
                Marshal.FreeHGlobal(ptr);
                if (string.IsNullOrEmpty(sTemp))
                {
                    adressInfo.Name = "";
                    adressInfo.Ort = "";
                    LibFunctions.Tracer.Error("AdressFetchNextAutoFill unerwartete leere Adresse");
                }
                else
                {
                    int nAktPos = 0;
                    adressInfo.Name = sTemp.Substring(nAktPos, (int)row.nLenName);
                    nAktPos += row.nLenName;
                    adressInfo.Ort = sTemp.Substring(nAktPos);
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException($"AdressFetchNextAutoFill nLenName:{row.nLenName}, Len:{sTemp.Length}", ex); 
            }
            return adressInfo;
        }


        #endregion

        /// <summary>
        /// These getters return an empty string when the library returns a null pointer, since
        /// StringFromNativeUtf8 maps null to empty.
        /// </summary>
        public string GetNextDocToUpLoad()
        {
            return StringFromNativeUtf8(libNextDocToUpLoad());
        }
        public string GetNextDocToLoad(ref UInt32 AccessKey)
        {
            return StringFromNativeUtf8(libGetNextDocToLoad(out AccessKey));
        }

        public string GetDocFilename(UInt32 AccessKey)
        {
            return StringFromNativeUtf8(libGetDocFilename(AccessKey));
        }

        /// <summary>
        /// Copies the status counters and converts the three Unix-second times; if libGetStatus
        /// fails, a default StatusData is returned.
        /// </summary>
        public LibFunctions.StatusData GetStatusData(UInt32 Mode)
        {
            _StatusData statusData = new _StatusData();
            LibFunctions.StatusData StatusData = new LibFunctions.StatusData();
            if (libGetStatus(out statusData, Mode))
            {
                StatusData.m_tLastSync = DateTimeFromLib(statusData.m_tLastSync);
                StatusData.m_tLastSyncUpdate = DateTimeFromLib(statusData.m_tLastSyncUpdate);
                StatusData.m_nkBImage = statusData.m_nkBImage;
                StatusData.m_nkBStamps = statusData.m_nkBStamps;
                StatusData.m_nkBVolltexteDB = statusData.m_nkBVolltexteDB;
                StatusData.m_nkBDB = statusData.m_nkBDB;
                StatusData.m_tLastStore = DateTimeFromLib(statusData.m_tLastStore);
                StatusData.m_nDocs = statusData.m_nDocs;
                StatusData.m_nDocsLocal = statusData.m_nDocsLocal;
                StatusData.m_nStamps = statusData.m_nStamps;
                StatusData.m_nToLoad = statusData.m_nToLoad;
                StatusData.m_nToUpload = statusData.m_nToUpload;


            }
            return StatusData;
        }

        public string GetSubject(UInt32 AccessKey)
        {
            return StringFromNativeUtf8(libGetSubject(AccessKey));
        }

        public string GetSendSignature()
        {
            return StringFromNativeUtf8(libReadShareSignature());
        }

        public bool SetSendSignature(string Signature)
        {
            return libWriteShareSignature(NativeUtf8FromString(Signature));
        }

        /// <summary>
        /// Cloud settings are kept as one text per provider number.
        /// </summary>
        public string GetCloudConfigData(LibFunctions.CloudProvider.ProviderTypes provider)
        {
            return StringFromNativeUtf8(libReadCloudConfig((uint)provider));
        }

        public bool SetCloudConfigData(LibFunctions.CloudProvider.ProviderTypes provider, string sData)
        {
            return libWriteCloudConfig((uint)provider, NativeUtf8FromString(sData));
        }

        #region Volltext

        public bool VolltextCreateNewDB()
        {
            return libFulltextCreateNewDB();
        }

        /// <summary>
        /// nTexte receives the count the library reports for the document; bSaveDB is passed
        /// through unchanged.
        /// </summary>
        public bool VolltextAddAktDocument(UInt32 AccessKey, bool bSaveDB, ref UInt32 nTexte)
        {
            return libFulltextAddAktDocument(AccessKey, bSaveDB, out nTexte);
        }
        #endregion



        public void KnallBumm(UInt32 Type)
        {
            libKnallBumm(Type);
        }

        public bool DumpHistoryToFile(string filePath)
        {
            return libDumpHistoryToFile(filePath);
        }

        public uint OpenHistory()
        {
            return libOpenHistory();
        }

        /// <summary>
        /// Reads one history row. A zero creation time marks the end and returns a row with only
        /// AccessKey set and MinValue as its time. Otherwise the text is cut into user and device
        /// by their lengths, and the rest becomes the data text. Exceptions are logged and the
        /// partly filled row is returned.
        /// </summary>
        public LibFunctions.HistoryRow FetchNextHistoryRow()
        {
            LibFunctions.HistoryRow HistoryRow = new LibFunctions.HistoryRow();

            try
            {
                _ReturnHistoryRow row = new _ReturnHistoryRow();

                string sStrings = DatabaseMapper.StringFromNativeUtf8(libHistoryFetchNext(out row));
                HistoryRow.m_AccessKey = row.m_AccessKey;
                if (row.m_AnlageDateTime == 0)
                {
                    HistoryRow.m_AnlageDateTime = DateTime.MinValue;
                    return HistoryRow;
                }
                HistoryRow.m_Sequenz = row.m_Sequenz;
                HistoryRow.m_AnlageDateTime = DateTimeFromLib(row.m_AnlageDateTime);
                HistoryRow.m_ChangeType = (LibFunctions.HistoryRow.ChangeType)row.m_changeType;
                HistoryRow.m_ObjectType = (LibFunctions.HistoryRow.ObjectType)row.m_objectType;
                int nAktPos = 0;
                HistoryRow.m_sUser = sStrings.Substring(nAktPos, (int)row.m_nLenUser); nAktPos = nAktPos + (int)row.m_nLenUser;
                HistoryRow.m_sDevice = sStrings.Substring(nAktPos, (int)row.m_nLenDevice); nAktPos = nAktPos + (int)row.m_nLenDevice;
                HistoryRow.m_sData = sStrings.Substring(nAktPos);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("FetchNextHistoryRow failed ", ex);
            }
            return HistoryRow;
        }

        public bool SetCredential(string sUsername, string sPassword)
        {
            return libSetCredential(NativeUtf8FromString(sUsername), NativeUtf8FromString(sPassword));
        }

        /// <summary>
        /// Unlike most readers here, the credential is decoded as ANSI rather than UTF-8; a null
        /// pointer gives an empty string.
        /// </summary>
        public string GetCredential(string sUsername)
        {
            IntPtr zw = libGetCredential(NativeUtf8FromString(sUsername));
            if (zw == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringAnsi(zw);
        }

        #region Notification

        public UInt32 WriteNotification(UInt32 AccessKey, string Title, string Message, DateTime dateTimeUTC)
        {
            return libWriteNotification(AccessKey, NativeUtf8FromString(Title), NativeUtf8FromString(Message), DateTimeToLib(dateTimeUTC));
        }

        /// <summary>
        /// Reads one notification. The sentinel key returns false and leaves the ref arguments
        /// unchanged. Otherwise the time comes from Unix seconds, the first m_nLenTitle characters
        /// are the title and the rest is the message.
        /// </summary>
        public bool GetNotification(UInt32 AccessKey, ref string Title, ref string Message, ref DateTime dateTimeUTC)
        {
            _ReturnNotificationRow Row = new _ReturnNotificationRow();

            string sTexte = DatabaseMapper.StringFromNativeUtf8(libGetNotification(AccessKey, out Row));
            if (Row.m_AccessKey == UInt32.MaxValue)
                return false;
            dateTimeUTC = DateTimeFromLib(Row.m_DateTime);
            int nAktPos = 0;
            Title = sTexte.Substring(nAktPos, (int)Row.m_nLenTitle); nAktPos = nAktPos + Row.m_nLenTitle;
            Message = sTexte.Substring(nAktPos);
            return true;
        }

        /// <summary>
        /// Same decoding as GetNotification, for the entry at nIndex. nIndex goes by reference so
        /// the library can update it between calls, and false marks the sentinel.
        /// </summary>
        public bool FetchNotification(ref UInt32 nIndex, ref string Title, ref string Message, ref DateTime dateTimeUTC)
        {
            _ReturnNotificationRow Row = new _ReturnNotificationRow();

            string sTexte = DatabaseMapper.StringFromNativeUtf8(libFetchNotification(ref nIndex, out Row));
            if (Row.m_AccessKey == uint.MaxValue)
                return false;
            dateTimeUTC = DateTimeFromLib(Row.m_DateTime);
            int nAktPos = 0;
            Title = sTexte.Substring(nAktPos, (int)Row.m_nLenTitle); nAktPos = nAktPos + Row.m_nLenTitle;
            Message = sTexte.Substring(nAktPos);
            return true;
        }

        public bool DeleteNotification(UInt32 AccessKey)
        {
            return libDeleteNotification(AccessKey);
        }

        #endregion
        #region Analyzer

        /// <summary>
        /// Cached after the first non-empty answer; an empty result is not cached, so the library
        /// is asked again on the next call.
        /// </summary>
        string sAnonymousIdent = "";
        public string GetAnonymousIdent()
        {
            if(string.IsNullOrEmpty(sAnonymousIdent))
                sAnonymousIdent = StringFromNativeUtf8(libGetAnonymousIdent());
            return sAnonymousIdent;
        }

        public void GetDocsPages(ref uint nDocs, ref uint nPages)
        {
            libGetDocsPages(ref nDocs, ref nPages);
        }

        /// <summary>
        /// Runs analysis for one document synchronously. Statistics go to telemetry with the first
        /// flag true, whereas DataAnalyzerReady sends false. A null text returns false with empty
        /// results. Otherwise one running position reads address fields, then document fields, then
        /// sRechnNr, sVerwendungsZweck, sEmpfaenger and sTemplateDetails, so the order of these
        /// reads must match the library's layout.
        /// </summary>
        public bool AnalyzeDoc(UInt32 AccessKey, out LibFunctions.DocInfo docInfo, out LibFunctions.AdressInfo adressInfo, out LibFunctions.AnalyzerAditionalInfo analyzerAditionalInfo)
        {
            docInfo = new LibFunctions.DocInfo();
            _ReturnDataRow returnDataRow = new _ReturnDataRow();
            _ReturnAdressRow AdressRow = new _ReturnAdressRow();
            _ReturnAnalyzeData AnalyzeData = new _ReturnAnalyzeData();

            IntPtr pTexte = libAnalyzeDoc(AccessKey, out returnDataRow, out AdressRow, out AnalyzeData);
            analyzerAditionalInfo = new LibFunctions.AnalyzerAditionalInfo();

            Vellaza.AppCenterManager.SendAnalyze(true, AnalyzeData.nPage, AnalyzeData.nPages, AnalyzeData.nAdressDetails, AnalyzeData.nRechnNrDetails, AnalyzeData.nDatumDetails, AnalyzeData.nBetragDetails, AnalyzeData.nTemplateDetails, AnalyzeData.nStatus);

            if (pTexte == IntPtr.Zero)
            {
                adressInfo = new LibFunctions.AdressInfo();
                return false;
            }
            string sTexte = DatabaseMapper.StringFromNativeUtf8(pTexte);


            int nAktPos = 0;

            ReadAdressInfo(sTexte, AdressRow, ref nAktPos, out adressInfo);
            ReadDocData(sTexte, returnDataRow, ref nAktPos, out docInfo);

            analyzerAditionalInfo.sRechnNr = sTexte.Substring(nAktPos, (int)AnalyzeData.nLenRechnNr); nAktPos = nAktPos + AnalyzeData.nLenRechnNr;
            analyzerAditionalInfo.sVerwendungsZweck = sTexte.Substring(nAktPos, (int)AnalyzeData.nLenVerwendungsZweck); nAktPos = nAktPos + AnalyzeData.nLenVerwendungsZweck;
            analyzerAditionalInfo.sEmpfaenger = sTexte.Substring(nAktPos, (int)AnalyzeData.nLenEmpfaenger); nAktPos = nAktPos + AnalyzeData.nLenEmpfaenger;
            analyzerAditionalInfo.sTemplateDetails = sTexte.Substring(nAktPos, (int)AnalyzeData.nLenTemplateDetails); nAktPos = nAktPos + AnalyzeData.nLenTemplateDetails;
            return true;
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns an already completed task
        /// holding isNetworkConnected's result.
        /// </summary>
        public async Task<bool> CheckInternetConnectivity()
        {
            return isNetworkConnected();
        }
        /// <summary>
        /// Shared parser for document fields inside a larger text. It reads partner name, partner
        /// city, description and tags from nAktPos and leaves nAktPos after them for the next
        /// reader. It neither checks the sentinel key nor frees the text, and exceptions reach the
        /// caller.
        /// </summary>
        protected bool ReadDocData(string sTexte, _ReturnDataRow Row, ref int nAktPos, out LibFunctions.DocInfo docInfo)
        {
            docInfo = new LibFunctions.DocInfo();
            docInfo.AccessKey = Row.AccessKey;
            docInfo.Date = DateFromLib(Row.Date);
            docInfo.AccessKeyPartner = Row.AccessKeyPartner;
            docInfo.PartnerName = sTexte.Substring(nAktPos, (int)Row.nLenPartnerName); nAktPos = nAktPos + (int)Row.nLenPartnerName;
            docInfo.PartnerOrt = sTexte.Substring(nAktPos, (int)Row.nLenPartnerOrt); nAktPos = nAktPos + (int)Row.nLenPartnerOrt;
            docInfo.Bezeichnung = sTexte.Substring(nAktPos, (int)Row.nLenBez); nAktPos = nAktPos + (int)Row.nLenBez;
            docInfo.Tags = sTexte.Substring(nAktPos, (int)Row.nLenTags); nAktPos = nAktPos + (int)Row.nLenTags;
            docInfo.Betrag = BetragFromLib(Row.Betrag);
            docInfo.bSteuerRelevant = (Row.Flags & 1) > 0;
            docInfo.bBezahlt = (Row.Flags & 2) > 0;
            docInfo.DocType = Row.DocType;
            docInfo.AblageDateTime = DateTimeFromLib(Row.AblageDateTime);
            return true;
        }
        /// <summary>
        /// Reads twelve address fields from nAktPos, including WebSite by its own length, and
        /// advances nAktPos past them. IsEmpty is true exactly when all lengths are zero, since
        /// nAktPos then ends where it began.
        /// </summary>
        protected bool ReadAdressInfo(string sTexte, _ReturnAdressRow Row, ref int nAktPos, out LibFunctions.AdressInfo adressInfo)
        {
            adressInfo = new LibFunctions.AdressInfo();
            int begin = nAktPos;
            adressInfo.AccessKey = Row.AccessKey;
            adressInfo.Type = Row.Type;
            adressInfo.AnlageDateTime = DateTimeFromLib(Row.AnlageDateTime);
            adressInfo.Name1 = sTexte.Substring(nAktPos, (int)Row.nLenName1); nAktPos = nAktPos + Row.nLenName1;
            adressInfo.Name2 = sTexte.Substring(nAktPos, (int)Row.nLenName2); nAktPos = nAktPos + Row.nLenName2;
            adressInfo.Name3 = sTexte.Substring(nAktPos, (int)Row.nLenName3); nAktPos = nAktPos + Row.nLenName3;
            adressInfo.Land = sTexte.Substring(nAktPos, (int)Row.nLenLand); nAktPos = nAktPos + Row.nLenLand;
            adressInfo.PLZ = sTexte.Substring(nAktPos, (int)Row.nLenPLZ); nAktPos = nAktPos + Row.nLenPLZ;
            adressInfo.Ort = sTexte.Substring(nAktPos, (int)Row.nLenOrt); nAktPos = nAktPos + Row.nLenOrt;
            adressInfo.Strasse = sTexte.Substring(nAktPos, (int)Row.nLenStrasse); nAktPos = nAktPos + Row.nLenStrasse;
            adressInfo.EMail = sTexte.Substring(nAktPos, (int)Row.nLenEmail); nAktPos = nAktPos + Row.nLenEmail;
            adressInfo.Telefon = sTexte.Substring(nAktPos, (int)Row.nLenTelefon); nAktPos = nAktPos + Row.nLenTelefon;
            adressInfo.KundenNr = sTexte.Substring(nAktPos, (int)Row.nLenKundenNr); nAktPos = nAktPos + Row.nLenKundenNr;
            adressInfo.Bankverbindung = sTexte.Substring(nAktPos, (int)Row.nLenBankverbindung); nAktPos = nAktPos + Row.nLenBankverbindung;
            adressInfo.Website = sTexte.Substring(nAktPos, (int)Row.nLenWebSite); nAktPos = nAktPos + Row.nLenWebSite;
            adressInfo.IsEmpty = begin == nAktPos;
            return true;
        }
        /// <summary>
        /// Loads a PDF from bytes. The text holds the address, then the sender, then the document
        /// fields; an address whose row has IsEmpty set occupies no text, so it is skipped without
        /// moving the position. A null text returns false with empty outputs.
        /// </summary>
        public bool LoadVellazaPDF(byte[] data, out LibFunctions.DocInfo docInfo, out LibFunctions.AdressInfo adressInfo, out LibFunctions.AdressInfo sender)
        {
            docInfo = new LibFunctions.DocInfo();
            _ReturnDataRow returnDataRow = new _ReturnDataRow();
            _ReturnAdressRow AdressRow = new _ReturnAdressRow();
            _ReturnAdressRow SenderRow = new _ReturnAdressRow();

            IntPtr pTexte = libLoadVellazaPDF(data, data.Length, out returnDataRow, out AdressRow, out SenderRow);
            if (pTexte == IntPtr.Zero)
            {
                adressInfo = new LibFunctions.AdressInfo();
                sender = new LibFunctions.AdressInfo();
                return false;
            }
            string sTexte = DatabaseMapper.StringFromNativeUtf8(pTexte);

            int nAktPos = 0;
            if (AdressRow.IsEmpty == false)
            {
                ReadAdressInfo(sTexte, AdressRow, ref nAktPos, out adressInfo);
            }
            else
            {
                adressInfo = new LibFunctions.AdressInfo();
            }
            if (SenderRow.IsEmpty == false)
            {
                ReadAdressInfo(sTexte, SenderRow, ref nAktPos, out sender);
            }
            else
            {
                sender = new LibFunctions.AdressInfo();
            }
            ReadDocData(sTexte, returnDataRow, ref nAktPos, out docInfo);

            return true;
        }

        /// <summary>
        /// Reads mail settings. The text holds server, e-mail, password and folder in that order,
        /// split by the four lengths, and any nonzero flags value sets bDelete. A null pointer
        /// returns false with a default object.
        /// </summary>
        public bool ReadMailConfigData(out LibFunctions.MailConfigData mailConfigData)
        {
            mailConfigData = new LibFunctions.MailConfigData();

            UInt32 nMailProvider = 0;
            UInt32 nFlags = 0;
            Int32 nLenMailServer, nLenEMail, nLenPassword, nLenFolder;
            IntPtr pData = libReadConfigData2(out nMailProvider, out nFlags, out nLenMailServer, out nLenEMail, out nLenPassword, out nLenFolder);

            if (pData == IntPtr.Zero)
            {
                return false;
            }

            string sData = DatabaseMapper.StringFromNativeUtf8(pData);
            int nAktPos = 0;
            mailConfigData.mailSystem = (LibFunctions.MailConfigData.MailSystem)nMailProvider;
            mailConfigData.UrlMailserver = sData.Substring(nAktPos, nLenMailServer); nAktPos = nAktPos + nLenMailServer;
            mailConfigData.Postfach = sData.Substring(nAktPos, nLenEMail); nAktPos = nAktPos + nLenEMail;
            mailConfigData.Password = sData.Substring(nAktPos, nLenPassword); nAktPos = nAktPos + nLenPassword;
            mailConfigData.Folder = sData.Substring(nAktPos, nLenFolder);
            mailConfigData.bDelete = nFlags != 0;

            return true;
        }

        /// <summary>
        /// Writes the same four texts as separate UTF-8 buffers, with bDelete sent as 1 or 0 in the
        /// flags.
        /// </summary>
        public bool WriteMailConfigData(LibFunctions.MailConfigData mailConfigData)
        {
            return libWriteConfigData2((UInt32)mailConfigData.mailSystem, mailConfigData.bDelete ? 1U : 0U, DatabaseMapper.NativeUtf8FromString(mailConfigData.UrlMailserver), DatabaseMapper.NativeUtf8FromString(mailConfigData.Postfach), DatabaseMapper.NativeUtf8FromString(mailConfigData.Password), DatabaseMapper.NativeUtf8FromString(mailConfigData.Folder));
        }


        /// <summary>
        /// Numeric properties are narrowed to the library's integer widths, and validity dates are
        /// sent as Unix seconds.
        /// </summary>
        public bool DynContentUpdateOrInsert(UserConnectService.DynContentItem dynContentItem)
        {
            return libDynContentUpdateOrInsert((UInt32)dynContentItem.Id, (UInt16)dynContentItem.Type, (UInt16)dynContentItem.Prio, (UInt16)dynContentItem.Trigger, (UInt16)dynContentItem.Count, (UInt16)dynContentItem.Tage, DatabaseMapper.NativeUtf8FromString(dynContentItem.URL), DatabaseMapper.NativeUtf8FromString(dynContentItem.Text), DateTimeToLib(dynContentItem.GueltigAb), DateTimeToLib(dynContentItem.GueltigBis));
        }

        public bool DynContentSave()
        {
            return libDynContentSave();
        }

        public bool DynContentShown(UInt32 ID, UInt32 RetryIn)
        {
            return libDynContentShown(ID, RetryIn);
        }
        /// <summary>
        /// Returns the ID of the content for a trigger, or 0 when there is none. The outputs start
        /// as empty texts with the Browser type and stay so for a null or blank text. The text is
        /// read as ANSI; the first nLenURL characters are the URL and the rest is the text.
        /// </summary>
        public UInt32 GetDynContent(UInt32 enTrigger, out string URL, out string Text, out UserConnectService.enDynContentItemType itemType)
        {
            _ReturnDynContentItem DynContentItem = new _ReturnDynContentItem();

            IntPtr pTexte = libGetDynContent(enTrigger, out DynContentItem);
            URL = "";
            Text = "";
            itemType = UserConnectService.enDynContentItemType.Browser;
            if (pTexte == IntPtr.Zero)
            {
                return 0;
            }

            string sTexte = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pTexte);
            if (string.IsNullOrWhiteSpace(sTexte))
                return 0;
            int nAktPos = 0;
            URL = sTexte.Substring(nAktPos, (int)DynContentItem.nLenURL); nAktPos = nAktPos + DynContentItem.nLenURL;
            Text = sTexte.Substring(nAktPos);
            itemType = (UserConnectService.enDynContentItemType)DynContentItem.Type;
            return DynContentItem.ID;
        }

        /// <summary>
        /// Encrypts s with the given provider number and returns the ANSI-decoded result; it
        /// returns false with an empty output when the library returns null. WriteLizenzToRegistry
        /// and GetInstalledData both use provider 2.
        /// </summary>
        public bool EncryptString(UInt32 provider, string s, out string EncryptString)
        {
            EncryptString = "";
            IntPtr zw = libEncryptString(provider, NativeUtf8FromString(s));
            if (zw == IntPtr.Zero)
            {
                return false;
            }
            EncryptString = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(zw);
            return true;
        }

        /// <summary>
        /// Returns an empty string for a null pointer, otherwise the ANSI text.
        /// </summary>
        public string GetFullAccessKey(uint AccessKey)
        {
            IntPtr zw = libGetFullAccessKey(AccessKey);
            if (zw == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringAnsi(zw);
        }

        /// <summary>
        /// Looks up one row by key and decodes it with ReadFetchNext, so a sentinel key or a null
        /// text leaves only AccessKey set.
        /// </summary>
        public LibFunctions.DocInfo GetRow(UInt32 AccessKey)
        {
            try
            {
                _ReturnDataRow returnDataRow = new _ReturnDataRow();
                IntPtr pTexte = libGetRow(AccessKey, out returnDataRow);
                return ReadFetchNext(returnDataRow, pTexte);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("GetRow failed ", ex);
            }
            return new LibFunctions.DocInfo();
        }

        /// <summary>
        /// Same as GetRow, but addressed by the full key text, which is sent as UTF-8.
        /// </summary>
        public LibFunctions.DocInfo GetRowFullAccessKey(string sFullAccessKey)
        {
            try
            {
                _ReturnDataRow returnDataRow = new _ReturnDataRow();
                IntPtr pTexte = libGetRowFullAccessKey(NativeUtf8FromString(sFullAccessKey), out returnDataRow);
                return ReadFetchNext(returnDataRow, pTexte);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("GetRowFullAccessKey failed ", ex);
            }
            return new LibFunctions.DocInfo();
        }

        public bool StartAnalyzePage(uint nPage)
        {
            return libStartAnalyzePages(nPage);
        }

        public bool AbortAnalyzePages()
        {
            return libStopAnalyzePages();
        }


        public bool CheckIban(string iban)
        {
            return libCheckIBAN(iban);
        }


        /// <summary>
        /// Sends the search text as UTF-8 with the caller's flags.
        /// </summary>
        public bool SearchAutofill(string sBezeichung, UInt32 Flags)
        {
            return libSearchAutoFill(DatabaseMapper.NativeUtf8FromString(sBezeichung), Flags);
        }

        public bool SearchAutofillAbort()
        {
            return libSearchAutoFillAbort();
        }

        /// <summary>
        /// Callback from the library with autofill text; a null pointer is passed on as an empty
        /// string. Exceptions are caught and logged so none propagate back into the native caller.
        /// </summary>
        void SearchAutoFillReady(IntPtr pTexte)
        {
            try
            {
                if (pTexte == IntPtr.Zero)
                {
                    App.databaseManager.OnSearchAutoFillReady("");
                    return;
                }
                App.databaseManager.OnSearchAutoFillReady(StringFromNativeUtf8(pTexte));
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("SearchAutoFillReady", ex);
            }
        }

        /// <summary>
        /// Callback asking for OCR of a file. The ANSI file name has its forward slashes turned
        /// into backslashes, and the recognizer's task is waited on through Result, so the native
        /// caller waits for recognition. Any exception, including one wrapped by Result, is logged
        /// and false is returned.
        /// </summary>
        bool ReadOCRAusschnitt(IntPtr sFilename)
        {
            try
            {
                string sString = StringFromNative(sFilename);
                sString = sString.Replace('/', '\\');
                return new Vellaza.OCRReaderWindows().RecognizeAusschnitt(sString).Result;
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("ReadOCRAusschnitt", ex);
            }
            return false;
        }

        /// <summary>
        /// Callback with analyzer results, processed under AnalyzerLockObject. A null text only
        /// updates status: missing info objects are created, status bits 1 and 2 set IsComplete and
        /// NoMoreData, the page numbers are copied and the manager is notified. Otherwise the
        /// address, document and four extra strings are read in layout order and copied into
        /// App.detectedIndexInfos. Example: nStatus 11 = 1 + 2 + 8 sets complete, no more data and
        /// address changed.
        /// </summary>
        void DataAnalyzerReady(IntPtr pTexte, _ReturnDataRow returnDataRow, _ReturnAdressRow AdressRow, _ReturnAnalyzeData _AnalyzeData)
        {
            try
            {
                lock(AnalyzerLockObject)
                { 
                    Vellaza.AppCenterManager.SendAnalyze(false, _AnalyzeData.nPage, _AnalyzeData.nPages, _AnalyzeData.nAdressDetails, _AnalyzeData.nRechnNrDetails, _AnalyzeData.nDatumDetails, _AnalyzeData.nBetragDetails, _AnalyzeData.nTemplateDetails, _AnalyzeData.nStatus);

                    if (pTexte == IntPtr.Zero)
                    {
                        if (App.detectedIndexInfos.ReadAdressInfo == null)
                        {
                            App.detectedIndexInfos.ReadAdressInfo = new LibFunctions.AdressInfo();
                        }
                        if (App.detectedIndexInfos.AnalyzerAditionalInfo == null)
                        {
                            // The chained assignment puts the new object into both the shared info
                            // and the AnalyzerAnalyzeData field.
                            App.detectedIndexInfos.AnalyzerAditionalInfo = AnalyzerAnalyzeData = new LibFunctions.AnalyzerAditionalInfo();
                        }
                        App.detectedIndexInfos.IsComplete = (_AnalyzeData.nStatus & 1) != 0; //ANALYZER_COMPLETE
                        App.detectedIndexInfos.NoMoreData = (_AnalyzeData.nStatus & 2) != 0; //ANALYZER_NO_MORE_DATA
                        App.detectedIndexInfos.CurrentPage = _AnalyzeData.nPage;
                        App.detectedIndexInfos.CountPagesAnalyzed = _AnalyzeData.nPages;
                        App.databaseManager.OnDataAnalyzerReady();
                        return;
                    }
                    string sTexte = DatabaseMapper.StringFromNativeUtf8(pTexte);
                    int nAktPos = 0;
                    AnalyzerAnalyzeData = new LibFunctions.AnalyzerAditionalInfo();

                    // The address is parsed straight into App.detectedIndexInfos.ReadAdressInfo,
                    // which is why Partner and AccessKeyPartner below read from it.
                    ReadAdressInfo(sTexte, AdressRow, ref nAktPos, out App.detectedIndexInfos.ReadAdressInfo);
                    ReadDocData(sTexte, returnDataRow, ref nAktPos, out AnalyzerDocInfo);

                    AnalyzerAnalyzeData.sRechnNr = sTexte.Substring(nAktPos, (int)_AnalyzeData.nLenRechnNr); nAktPos = nAktPos + _AnalyzeData.nLenRechnNr;
                    AnalyzerAnalyzeData.sVerwendungsZweck = sTexte.Substring(nAktPos, (int)_AnalyzeData.nLenVerwendungsZweck); nAktPos = nAktPos + _AnalyzeData.nLenVerwendungsZweck;
                    AnalyzerAnalyzeData.sEmpfaenger = sTexte.Substring(nAktPos, (int)_AnalyzeData.nLenEmpfaenger); nAktPos = nAktPos + _AnalyzeData.nLenEmpfaenger;
                    App.detectedIndexInfos.AnalyzerAditionalInfo = AnalyzerAnalyzeData;

                    // sTemplateDetails is set on both the extra info and App.detectedIndexInfos in
                    // one chained assignment.
                    App.detectedIndexInfos.sTemplateDetails = AnalyzerAnalyzeData.sTemplateDetails = sTexte.Substring(nAktPos, (int)_AnalyzeData.nLenTemplateDetails); nAktPos = nAktPos + _AnalyzeData.nLenTemplateDetails;

                    App.detectedIndexInfos.Betrag = AnalyzerDocInfo.sBetrag;
                    App.detectedIndexInfos.Bez = AnalyzerDocInfo.Bezeichnung;
                    App.detectedIndexInfos.Tags = AnalyzerDocInfo.Tags;
                    App.detectedIndexInfos.DokDat = AnalyzerDocInfo.Date;
                    App.detectedIndexInfos.DokTyp = App.DocType.getDocType(AnalyzerDocInfo.DocType);
                    App.detectedIndexInfos.DokTypID = AnalyzerDocInfo.DocType;
                    App.detectedIndexInfos.Partner = App.detectedIndexInfos.ReadAdressInfo.Name1;
                    App.detectedIndexInfos.AccessKeyPartner = App.detectedIndexInfos.ReadAdressInfo.AccessKey;
                    App.detectedIndexInfos.bSteuerRelevant = AnalyzerDocInfo.bSteuerRelevant;

                    // AdressCleared is reset for each new result, while AdressChanged follows
                    // status bit 8.
                    App.detectedIndexInfos.IsValid = true;
                    App.detectedIndexInfos.AdressChanged = (_AnalyzeData.nStatus & 8) != 0; //ANALYZER_EDIT_ADRESS
                    App.detectedIndexInfos.IsComplete = (_AnalyzeData.nStatus & 1) != 0; //ANALYZER_COMPLETE
                    App.detectedIndexInfos.NoMoreData = (_AnalyzeData.nStatus & 2) != 0; //ANALYZER_NO_MORE_DATA
                    App.detectedIndexInfos.AdressCleared = false;
                    App.detectedIndexInfos.CurrentPage = _AnalyzeData.nPage;
                    App.detectedIndexInfos.CountPagesAnalyzed = _AnalyzeData.nPages;
                    
                    // The notification comes last, after every field is written, so the handler
                    // sees a complete result.
                    App.databaseManager.OnDataAnalyzerReady();
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("DataAnalyzerReady", ex);
            }
        }

        /// <summary>
        /// Builds a JSON record of fixed install attributes, with the click time four days before
        /// now and the conversion time now, both as Unix seconds. It closes the record and encrypts
        /// it with provider 2; an encryption failure is traced and returns an empty string.
        /// </summary>
        public string GetInstalledData()
        {
            Int64 dt = 1234567890123456789;
            dt *= 10000;

            LibFunctions.JsonFormater _JsonFormater = new LibFunctions.JsonFormater();

            _JsonFormater.AddInt("Plattform", 3);               //INT
            _JsonFormater.AddInt("Attribution", 123);           //INT
            _JsonFormater.AddInt64("AddGroupID", -6101065172474983726L);            //BigInt STRING
            _JsonFormater.AddInt64("CampaingID", dt);            //BigInt STRING
            _JsonFormater.AddInt64("CreativeSetID", 0);         //BigInt STRING
            _JsonFormater.AddInt("ClickDate", (int)DateTimeToLib(DateTime.Now.AddDays(-4)));     //INT
            _JsonFormater.AddInt("ConversionDate", (int)DateTimeToLib(DateTime.Now));    //INT
            _JsonFormater.AddInt("PurchaseDate", 0);            //INT
            _JsonFormater.Add("ConversionType", "keineAhnung");       //STRING
            _JsonFormater.Add("CountryRegion", "DE");          //STRING
            _JsonFormater.Add("Keyword", "Vellaza");                //STRING
            _JsonFormater.Add("KeywordID", "keins");           //STRING
            _JsonFormater.Add("KeywordMatchType", "exact");    //STRING
            _JsonFormater.Add("AppVersion", "2");              //STRING
            string sData = _JsonFormater.Close();
            string EncryptString;
            if (!App.databaseManager.EncryptString(2, sData, out EncryptString))
            {
                LibFunctions.Tracer.Error("SendInstalled Encrypt failed");
                return "";
            }
            return EncryptString;
        }

        /// <summary>
        /// Reads document info from a PDF file. A null text returns a DocInfo carrying only the
        /// struct's AccessKey; otherwise decoding follows ReadFetchNext. mode defaults to 0 and is
        /// passed on unchanged.
        /// </summary>
        public LibFunctions.DocInfo ReadVellazaPDFInfo(string sFilename, UInt32 mode = 0)
        {
            try
            {
                _ReturnDataRow returnDataRow = new _ReturnDataRow();
                IntPtr pTexte = libReadVellazaPDFInfo(sFilename, out returnDataRow, mode);
                if(pTexte == IntPtr.Zero)
                {
                    return new LibFunctions.DocInfo { AccessKey = returnDataRow.AccessKey };
                }
                return ReadFetchNext(returnDataRow, pTexte);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("ReadVellazaPDFInfo failed ", ex);
            }
            return new LibFunctions.DocInfo();
        }

        #endregion
    }
}
