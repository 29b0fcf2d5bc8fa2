/*
 * Declares two interfaces and two plain structs. IDatabaseMapper covers database, licence, queue,
 * address, notification and dynamic content calls, and IOpenCVMapper covers loading, editing, OCR
 * and exporting document images. Neither interface has any code, so all behaviour and any call
 * order live in the implementations. What this file does fix is the shape of each call: whether a
 * result comes back by return value, ref or out, and which types pass from one member to another.
 * IDatabaseMapper reuses DynContentItem and enDynContentItemType from CysaTia.UserConnectService,
 * so items from that service client can be passed on without mapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;


namespace LibFunctions
{
    public partial struct HistoryRow
	{
		/// <summary>
		/// m_AnlageDateTime is a DateTime struct field, so in a default HistoryRow it is
		/// DateTime.MinValue, never null.
		/// </summary>
		public DateTime m_AnlageDateTime;

		/// <summary>
		/// Members take implicit values 0 to 8 in the listed order, from DokuFile 0 to Lizenz 8.
		/// Inserting a member in the middle shifts every later value, which matters wherever the
		/// number is stored or exchanged.
		/// </summary>
		public enum ObjectType{ DokuFile, IndexData, Adressstamm, Queue, Tags, DokuTyp, User, Device, Lizenz };

		public ObjectType m_ObjectType;
		
		/// <summary>
		/// Add is 0, Update 1 and Remove 2, so a default HistoryRow reads as an Add of a DokuFile.
		/// </summary>
		public enum ChangeType { Add, Update, Remove };

		public ChangeType m_ChangeType;

		/// <summary>
		/// m_Sequenz and m_AccessKey are unsigned 32-bit values with a range of 0 to 4294967295.
		/// </summary>
		public UInt32 m_Sequenz;
		public UInt32 m_AccessKey;
		/// <summary>
		/// The three string fields are null in a default-constructed row, so readers must handle
		/// null as well as empty.
		/// </summary>
		public string m_sUser;		
		public string m_sDevice;		
		public string m_sData; 
	};

	/// <summary>
	/// Results come back three ways: by return value, through ref parameters the caller must
	/// initialise first, and through out parameters that C# requires the implementation to assign
	/// before any normal return.
	/// </summary>
	public interface IDatabaseMapper
	{		
		void					SetTraceLevel(int TraceLevel);
		void					SetTraceFileSize(int TraceFileSize);
		void					OpenTrace(int TraceLevel, uint nVersion);
		void					WriteTrace(int TraceLevel, string sTrace);
		void					ResetTrace();

		string					AppDataPath();
		string					LibTempDir();
		string					PublicPathVellaza();
		string					DBPath();

		bool					SetDBPath(string sAppPath);
		/// <summary>
		/// StorageAvailible reports free space through a ref Int64, so the caller must pass an
		/// initialised variable even though the value is written back.
		/// </summary>
		bool					StorageAvailible(ref Int64 MBFree);

		string					CreatePassword();
		string					ValidPasswordSpecChar();
		int						CheckPasswordStrength(string password);
		bool					ChangePasswordStorage(string sPassword, bool bStorePassword, ref string Error);
		bool					CheckPassword(string sPassword);
		bool					SetPassword(string sPassword);

		bool					CreateKeyFile(string sPath, string sPassword);
		bool					OpenKeyFile(string sPath, string sPassword);

		bool					CreateDB(ref DeviceConfig deviceConfig, string user, string sPassword);
		bool					LockDB(bool bLock);

		bool					IsNewInstalled();

		/// <summary>
		/// OpenDB returns a bool and passes its details back through ref: an error text, the flags
		/// bCloseApp and bVolltextNoData, and a DatabaseManager.OpenDBError. The caller must
		/// initialise all of these before the call.
		/// </summary>
		bool                    OpenDB(DeviceConfig deviceConfig, ref string sError, string Password, bool bFallBack, ref bool bCloseApp, ref bool bVolltextNoData, ref DatabaseManager.OpenDBError openDBError);

        bool					SetDBIsSync();
		/// <summary>
		/// MergeDB returns a DatabaseManager.enMergeState, which is the type CloseMergeDB takes as
		/// its first argument, so one's result can be passed straight to the other together with a
		/// bool.
		/// </summary>
		DatabaseManager.enMergeState					MergeDB(byte[] data, string FileId, string Rev, DateTime LastUpdate);
		bool					CloseMergeDB(DatabaseManager.enMergeState mergeState, bool rc);
		/// <summary>
		/// ReadDBInfo has nine out parameters. Each one is assigned on every normal return, so
		/// callers get defined values even when the result is false.
		/// </summary>
		bool					ReadDBInfo(byte[] data, string sPassword, UInt32 nRestore, out UInt32 pnState, out UInt32 pnRows, 
											out DateTime pTimeStamp, out UInt32 nCountUser, out UInt32 nCountDevices, out DatabaseManager.enNutzung Nutzung, 
											out DatabaseManager.enDBState DBState, string sUser, bool bAppDataSD, byte PasswordStore);
		bool					ReadDBStatistik(out UInt32 DBRows, out UInt32 DBDeletedRows, out UInt32 DokuTypes, out UInt32 Tags, out UInt32 Adressen, out UInt32 Woerter);

		string					GetLastError(ref UInt32 ErrorId);

		bool					WriteDeviceConfig(ref DeviceConfig deviceConfig);
		bool					ReadDeviceConfig(ref DeviceConfig deviceConfig, bool initInSetup);

		bool					GetPushPara(ref string path, ref string FileId, ref string Rev, ref DateTime LastUpdate, ref CloudProvider.ProviderTypes prodider, ref UInt32 pnNewSequenzes);
		bool					UpdatePushPara(string FileId, string Rev, DateTime LastUpdate, CloudProvider.ProviderTypes provider);

		/// <summary>
		/// GetLizenz uses UInt32 for CustomerId, Seriennummer, LizenzTyp and LizenzOption, while
		/// the service's rcCustomerLizenz holds them as int. Moving values between the two needs
		/// explicit casts, and a negative int has no UInt32 form.
		/// </summary>
		bool					GetLizenz(ref UInt32 CustomerId, ref UInt32 Seriennummer, ref UInt32 LizenzTyp, ref DateTime nLizenzAblauf, ref UInt32 LizenzOption);
		bool					GetLizenzStatus(ref UInt32 nStatus, ref UInt32 nZumDate);
		UInt32					GetLizenzOption();
		bool					SetLizenzOption(UInt32 LizenzOption, bool bAdd);
		int                     GetLizenzOptionTry(UInt32 enLizenzOption, bool checkOnly);
		string					GetLizenzSignatur(UInt32 nAction);
		string					GetLizenzRequestData(DateTime StartDatum, UInt32 Produkt, UInt32 nStatus);

		/// <summary>
		/// RegisterLizenz takes the same five values that GetLizenz hands back, in the same order.
		/// WriteLizenzToRegistry takes the first four.
		/// </summary>
		bool					RegisterLizenz(UInt32 CustomerId, UInt32 Seriennummer, UInt32 LizenzTyp, DateTime LizenzAblauf, UInt32 LizenzOption);
		bool					WriteLizenzToRegistry(UInt32 CustomerId, UInt32 Seriennummer, UInt32 LizenzTyp, DateTime LizenzAblauf);

		int						GetToken(String s1, String s2, String s3);
		Int32					AddDokuTyp(String sDokuType);
		String					GetDokuTyp(Int32 DokuTypeId, ref UInt32 Dokumente);		
		bool					UpdateDokuTyp(Int32 DokuTypeId, string sDokuType);
        bool                    RemoveDokuTyp(Int32 DokuTypeId);

		Int32					AddTag(String Tag);
        /// <summary>
        /// The two GetTag overloads are told apart by argument type. GetTag(5, ref n) takes an id
        /// and returns a string with a count in n, while GetTag("x") takes a string and returns an
        /// Int32.
        /// </summary>
        String                  GetTag(Int32 TagId, ref UInt32 Dokumente);
        Int32                   GetTag(String sTag);
        bool					UpdateTag(Int32 TagId, string Tag);
        bool                    RemoveTag(Int32 TagId);
		
		/// <summary>
		/// AddRow returns a UInt32, the type that UpdateRow, DeleteDocument and GetRow take as
		/// AccessKey. AddDBRow takes the same fields plus Ablage and UserDevice.
		/// </summary>
		UInt32					AddRow(UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant, String Bezeichnung, String Tags, UInt16 nRows, byte bGezahlt);
		bool					UpdateRow(bool bDocChanged, UInt32 AccessKey, UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant, String Bezeichnung, String Tags, UInt16 nRows, byte bGezahlt);
		
		bool					DeleteDocument(UInt32 AccessKey);

		int						SearchBezeichnung(String Bezeichnung);
		/// <summary>
		/// FetchNext, AdressFetchNext and FetchNextHistoryRow take no arguments, so whatever
		/// position they read from is held inside the implementation, not by the caller.
		/// </summary>
		DocInfo					FetchNext();

		Int32					Search(DateTime AblageDatumVon, DateTime AblageDatumBis, UInt32 AccessKeyPartner, DateTime DateVon, DateTime DateBis, UInt16 DocType, 
											double BetragVin, double BetragBis, SearchFlags searchFlags, String sBezeichnung, String Tags, String Volltext);

		UInt32					AddToQueue();
		UInt32					inQueueGet (UInt32 index, ref ReturnInQueueRow row);
		string					inQueueOpen(UInt32 AccessKey);
		bool					inQueueRemove (UInt32 AccessKey); 
		bool					InQueueSetRetry( UInt32 AccessKey, DateTime RetryDateTime);

		UInt32					AdressAddRow(UInt16 Type, String sName1, String sName2, String sName3, String sLand,
													String sPLZ, String sOrt, String sStrasse, String sEmail, String sTelefon, String sKundenNr, String sBankverbindung, String sWebsite);
		bool					AdressUpdate(UInt32 AccessKey, UInt16 Type, String sName1, String sName2, String sName3, String sLand, 
													String sPLZ, String sOrt, String sStrasse, String sEmail, String sTelefon, String sKundenNr, String sBankverbindung, String sWebsite);
		Int32					AdressAutofill(String sBezeichung);

		AdressInfo				AdressGet(UInt32 AccessKey);
		bool					AdressDelete(UInt32 AccessKey);
		Int32					AdressSearch(DateTime AnlageDatumVon, DateTime AnlageDatumBis, UInt16 Type, 
												String sName, String sLand, String sPLZ, String sOrt, String sStrasse, String sEmail, String sTelefon, String sKundenNr, String sBankverbindung, String sWebsite);
		AdressInfo				AdressFetchNext();
		AdressInfoAutoFill		AdressFetchNextAutoFill();

		bool					isNetworkConnected ();
		String					getUserAccount ();
		String					getDevice ();

		UInt32					AddDBRow(UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant, 
											String Bezeichnung, String Tags, UInt16 nRows, byte bGezahlt, DateTime Ablage, UInt32 UserDevice);

		bool					setEinfuegenModus( byte modus );
		String					GetNextDocToLoad(ref UInt32 AccessKey);
		String					GetNextDocToUpLoad();
		String					GetDocFilename(UInt32 AccessKey);
		StatusData				GetStatusData(UInt32 Mode);
		String					GetSendSignature();
		String					GetSubject(UInt32 AccessKey);
		bool					SetSendSignature(String Signature);

		String					GetCloudConfigData(CloudProvider.ProviderTypes provider);
		bool					SetCloudConfigData(CloudProvider.ProviderTypes provider, String sData);			

		bool					IsSDAvailable ();

		bool					VolltextCreateNewDB();
		bool					VolltextAddAktDocument(UInt32 AccessKey, bool bSaveDB, ref UInt32 nTexte);

		void					KnallBumm(UInt32 Type);

		bool					DumpHistoryToFile(String sPath);
		UInt32					OpenHistory();
		HistoryRow				FetchNextHistoryRow();

		/// <summary>
		/// dateSec is a UInt32 and so spans 0 to 4294967295; counted in seconds, that is about 136
		/// years.
		/// </summary>
		DateTime				DateTimeFromLib(UInt32 dateSec);

		bool					SetCredential(String sUsername, String sPassword);
		String					GetCredential(String sUsername);

		UInt32					WriteNotification(UInt32 AccessKey, String Title, String Message, DateTime dateTimeUTC);
		bool					GetNotification(UInt32 AccessKey, ref String Title, ref String Message, ref DateTime dateTimeUTC);
		bool					DeleteNotification(UInt32 AccessKey);
		/// <summary>
		/// Unlike the parameterless fetch methods, FetchNotification takes its position as ref
		/// nIndex, so the caller holds the index and the implementation may change it.
		/// </summary>
		bool					FetchNotification(ref UInt32 nIndex, ref String Title, ref String Message, ref DateTime dateTimeUTC);

		String					GetAnonymousIdent();

		void					GetDocsPages(ref UInt32 nDocs, ref UInt32 nPages);

		/// <summary>
		/// CheckInternetConnectivity is the only member of this interface that returns a Task, so
		/// callers must await it or read its Result. isNetworkConnected, by contrast, answers with
		/// a plain bool.
		/// </summary>
		Task<bool>				CheckInternetConnectivity();

		bool					LoadVellazaPDF(byte[] data, out DocInfo docInfo, out AdressInfo adressInfo, out AdressInfo sender);

		bool					WriteMailConfigData(MailConfigData mailConfigData);
		bool					ReadMailConfigData(out MailConfigData mailConfigData);

		/// <summary>
		/// DynContentUpdateOrInsert takes CysaTia.UserConnectService.DynContentItem as it is, so
		/// each element of the array returned by UserConnectService.GetDynContent can be passed in
		/// one at a time.
		/// </summary>
		bool					DynContentUpdateOrInsert(CysaTia.UserConnectService.DynContentItem dynContentItem);
		bool					DynContentSave();
		/// <summary>
		/// DynContentItem.Id is an int while DynContentShown takes a UInt32 ID, so an Id needs an
		/// explicit cast before it is passed.
		/// </summary>
		bool					DynContentShown(UInt32 ID, UInt32 RetryIn);
		/// <summary>
		/// GetDynContent returns a UInt32 and hands back URL, Text and the item type through out
		/// parameters. The item type is the service's enDynContentItemType, where InfoPopup is 0
		/// and Browser is 1.
		/// </summary>
		UInt32					GetDynContent(UInt32 enTrigger, out String URL, out String Text, out CysaTia.UserConnectService.enDynContentItemType itemType);

		bool					EncryptString(UInt32 provider, string s, out string EncryptString);

        // rows
        string GetFullAccessKey(uint AccessKey);

        /// <summary>
        /// GetRowFullAccessKey takes a String, the type GetFullAccessKey returns for a UInt32 key,
        /// so one's result can be passed to the other.
        /// </summary>
        DocInfo					GetRow(UInt32 AccessKey);
		DocInfo					GetRowFullAccessKey(String sFullAccessKey);

		bool					StartAnalyzePage(UInt32 nPage);
		bool					AbortAnalyzePages();

		bool					AnalyzeDoc(UInt32 AccessKey, out DocInfo docInfo, out AdressInfo adressInfo, 
			out AnalyzerAditionalInfo analyzerAditionalInfo);

		bool					CheckIban(string iban);

		bool					SearchAutofill(string sBezeichung, UInt32 Flags);
		bool					SearchAutofillAbort();

		string					GetInstalledData();

		DocInfo					ReadVellazaPDFInfo(String sFilename, UInt32 mode);
    }

	/// <summary>
	/// The first four fields are UInt16 (0 to 65535) and the last four are Byte (0 to 255), so
	/// m_nLen can never exceed 255. Being a struct, it is copied whole on every assignment.
	/// </summary>
	public				struct _OCRWord 
	{
		public UInt16			m_Baseline;
		public UInt16			m_Left;
		public UInt16			m_Right;
		public UInt16			m_nOffset;
		public Byte				m_nLen;
		public Byte				m_Genauigkeit;
		public Byte				m_FontSize;
		public Byte				m_Flags;
    }
	
	/// <summary>
	/// Many members take no document argument, such as nPages, nAktPage, Rotate and FreeAllPages.
	/// Their results therefore depend on state held inside the implementation.
	/// </summary>
	public interface IOpenCVMapper
	{
		string				Version();
		bool LoadYuv420888(byte[] data, int height, int width);
		/// <summary>
		/// LoadOrgJPEG takes width before height, while LoadYuv420888 and LoadAndCalcCliping take
		/// height before width, so arguments must be ordered per method.
		/// </summary>
		bool LoadOrgJPEG(byte[] data, int size, int width, int height, bool bSwappedDimensions);
		bool LoadOrgJPEGFileStream( Stream File, int maxSize);
		bool				LoadDocFile(string sFilename, ImageManager.DocFormat docFormat, UInt32 nPages);
		bool				RestoreTexteDocFile();

        bool WritePageStamp(byte[] data, UInt32 nPage, int WriteOrgMode);

        String				StoreFileLocalDocument(UInt32 AccessKey);
		UInt32				ExistsFileLocalDocument(UInt32 AccessKey);
		UInt32				RestoreFileLocalDocument(String sFilename, byte[] data);
		bool				LoadFileLocalDocument(UInt32 AccessKey);
		bool				LoadMemoryDocument(UInt32 AccessKey, byte[] data);
		/// <summary>
		/// StoreToMemory takes its array by ref, so the implementation may replace it with a new
		/// array of any length. LoadFromMemory takes its array by value and cannot replace it.
		/// </summary>
		bool				StoreToMemory( ref byte[] data);
		bool				LoadFromMemory( byte[] data);
		void				Free();

		bool				LoadOrg();
		bool				StoreAktToOrgCut();

		bool				StartAufnahme(bool isEditingPages);
		/// <summary>
		/// CalcCliping returns four System.Drawing.Point values with integer coordinates by ref.
		/// Cut takes four points of the same type by value, so they can be passed on unchanged.
		/// </summary>
		bool				CalcCliping(ref Point p1, ref Point p2, ref Point p3, ref Point p4);
		/// <summary>
		/// LoadAndCalcCliping takes the image as a raw IntPtr rather than a managed array, so
		/// nothing in the call keeps that memory alive or fixed. The caller must keep it valid for
		/// the whole call.
		/// </summary>
		bool LoadAndCalcCliping(IntPtr data, int height, int width, ref Point p1, ref Point p2, ref Point p3,
			ref Point p4);
		bool TestMemoryManagement(byte[] data, IntPtr data2, uint Size);
		void				CancelCalcCliping();
		bool				Rotate(Int16 direction);
		bool				ConvertAktImage(int mode);
		bool				GetColorModeAktPage(ref ColorMode colorMode);
		bool				LoadAktPageColorMode(ColorMode colorMode);
		bool				CancelColorEdit();
		/// <summary>
		/// Contrast and Brightness are UInt16, so only 0 to 65535 can be passed and no negative
		/// value fits.
		/// </summary>
		bool				ChangeContBrightPara(UInt16 Contrast, UInt16 Brightness);
		bool				Cut(Point p1, Point p2, Point p3, Point p4);

		void				FreePageBitmap();
		void				CancelReadPageOCR();

		bool				PageSize(UInt32 nPage, out Int32 OrgWidth, out Int32 OrgHeight, out Int32 DPIx);
		/// <summary>
		/// AktImagePage hands back a WPF BitmapSource through out, and the freeze argument is
		/// passed to the implementation. In WPF, only a frozen BitmapSource can be used from
		/// threads other than the one that created it.
		/// </summary>
		bool				AktImagePage(Int32 nMargin, Int32 maxWidth, out Int32 nOrgWidth, out Int32 nOrgHeigth, Int32 nDecodeHeight, bool freeze, out BitmapSource image);
		BitmapSource		GetStamp(bool bPage, UInt32 AccessKey, bool bRetry);

		bool				Startup();
		bool				Shutdown();

		bool				BackgroundSchedulerLoadPages();
		/// <summary>
		/// LoadOrgFileAsync returns void rather than a Task, so a caller cannot await it or get a
		/// result from it through this signature.
		/// </summary>
		void				LoadOrgFileAsync ( string sFilename );
        bool                BackgroundSchedulerWaitToFinishedJob(Int32 Timeout);
		void				BackgroundSchedulerAbortJob();

		bool				FulltextOpenPage(UInt32 AccessKey, UInt16 Cols, UInt16 Rows);
		bool				FulltextAddWord(string sText, UInt16 Left, UInt16 Top, UInt16 Right, UInt16 Bottom);
		bool				FulltextWriteOCRFile(UInt32 nPage);

		/// <summary>
		/// LoadPageTextData receives a List&lt;OCRWord&gt; by ref, so the implementation may fill
		/// the caller's list or replace it. xdFaktor and ydFaktor are separate doubles, one per
		/// axis.
		/// </summary>
		bool				LoadPageTextData(uint nPage, ref List<OCRWord> listWord, double xdFaktor, double ydFaktor);
		UInt32				RemoveEmptyPages();

		UInt32 AktDocAccessKey();
		ImageManager.DocFormat AktDocFormat();
		UInt32 nPages();
		UInt32 nAktPage();
		bool GoToPage(UInt32 nPage, bool ignoreSamePage);
		bool RemovePage(UInt32 nPage);
		bool MovePage(UInt32 nSrcPage, UInt32 nDestPage);
		bool StartEditAktDoc(bool bQueueDoc);
		bool CancelEditAktDoc();
		bool IsAktDocChanged();
		bool BuildDokumentAndStore(UInt32 AccessKey, bool bToQueue, ImageManager.DocUpdateMode bUpdate, UInt32 AccessKeyQueue);
		void				FreeAllPages();
		int					LoadScannedPages();
		ImageManager.enOCRStatus				OCRReaderStatus();
		/// <summary>
		/// Most members take page numbers as UInt32 or uint, but GetTextDocument and GetText take
		/// int. A page index moved between them needs a cast, and a UInt32 above 2147483647 does
		/// not fit the int parameters.
		/// </summary>
		bool				ReadPageOCR(uint nPage);
		string				GetTextDocument(int nPage);
		string				GetText(int nPage);

        bool BackgroudDocLoaded(Byte[] data, UInt32 AccessKey, String sFilename, ImageManager.enBackgroundDocLoadedMode mode);

        string WritePDF(UInt32 AccessKey, string sPath, bool bOverWrite, string sFilename, UInt32 nFormat);
		/// <summary>
		/// WritePDF returns a single string, while WriteJPGs returns a List&lt;String&gt;.
		/// </summary>
		List<String> WriteJPGs(UInt32 AccessKey, string sPath, string sFilename, bool bOverWrite);
		void ClearFileExport( bool bEmptyTempDir);
		bool EmptyTempDir();

		String				WriteTextFile(UInt32 AccessKey, int nPage, string sFilepath);

        /// <summary>
        /// GetCaptureTemplate fills a caller-supplied CaptureTemplate through ref, while
        /// UpdateCaptureTemplate and InsertCaptureTemplate take one by value.
        /// </summary>
        bool GetCaptureTemplate(UInt32 Id, ref CaptureTemplate captureTemplate);
        bool UpdateCaptureTemplate(CaptureTemplate captureTemplate);
        bool InsertCaptureTemplate(CaptureTemplate captureTemplate);
	}
}
