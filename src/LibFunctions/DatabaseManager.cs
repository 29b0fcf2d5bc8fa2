/*
 * Acts as a facade between the app and its IDatabaseMapper. Most members pass path, trace,
 * password, key-file and configuration calls straight to the mapper. The other methods combine
 * mapper calls with the cloud REST clients. OpenDB opens the database and sets AktCloudProvider
 * from the stored push parameters. BuildVolltextDB rebuilds the full-text index by searching every
 * document, loading each one locally and adding it. MoveCloudData copies three cloud folders to
 * cloudRESTClient, marks and empties the old cloud through CloudLock, and repairMovedata relocates
 * the local data tree folder by folder so that an interrupted move can be resumed.
 */
using Vellaza;
using CysaTia.UserConnectService;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;

namespace LibFunctions
{
    /// <summary>
    /// DatabaseManager
    /// Verwaltung von DB : Öffnen DB beim starten App, wenn nicht vorhanden CreateDB
    /// Verwaltun Cloudanbieter
    /// 
    /// </summary>

    public partial class DatabaseManager
    {
        public event EventHandler<string> UpdateSupportRepairProgress;

        public event EventHandler updateData;

        /// <summary>
        /// Notifies any updateData subscribers with the given args, then calls SetNeedsLoadDocs.
        /// The app's document list is therefore flagged for reloading even when nobody is
        /// subscribed.
        /// </summary>
        public virtual void OnUpdateData(EventArgs e)
        {
            updateData?.Invoke(this, e);
            CysaTia.App.SetNeedsLoadDocs();
        }

        public event EventHandler DataAnalyzerReady;

        public void OnDataAnalyzerReady()
        {
            // The null-conditional invoke makes this a no-op when there are no subscribers;
            // subscribers receive null event args.
            DataAnalyzerReady?.Invoke(this, null);
        }

        public event EventHandler<string> SearchAutoFillReady;

        public void OnSearchAutoFillReady(string text)
        {
            // The autofill text itself is the event argument handed to SearchAutoFillReady
            // subscribers.
            SearchAutoFillReady?.Invoke(this, text);
        }
        
        /// <summary>
        /// Does the actual database, path, trace and password work, and nearly every method here
        /// forwards to it. The constructor sets it, so it is usable from the first call on.
        /// </summary>
        public IDatabaseMapper databaseMapper;
        /// <summary>
        /// Client for the currently configured cloud. It can be null: BuildVolltextDB calls
        /// OpenCloudConnect when it is, and checks it again afterwards, and MoveCloudData stops
        /// with an error trace if it is null.
        /// </summary>
        public eAREST cloudRESTClient;
        /// <summary>
        /// Device settings. ReadDeviceConfig, WriteDeviceConfig and CreateOrResetAll pass this
        /// field to the mapper by ref, so the mapper may replace the instance.
        /// </summary>
        public DeviceConfig deviceConfig;

        public enSyncState doNowSync;
        /// <summary>
        /// Starts as NoCloud and is replaced in OpenDB. While it is NoCloud, BuildVolltextDB skips
        /// all cloud checks and CloudProviderInfo returns a fixed text without connecting.
        /// </summary>
        public CloudProvider AktCloudProvider = new CloudProvider(CloudProvider.ProviderTypes.NoCloud);
        /// <summary>
        /// BuildVolltextDB passes this value to Search for both amount arguments when it searches
        /// for all documents.
        /// </summary>
        public const double BETRAG_EMPTY = -92233720368547760.0;

        private eAREST saveCloudRESTClient;
        private enOneDriveState oneDriveState;
        private int countOneDriveTries;

        public string getUserAccount()
        {
            return databaseMapper.getUserAccount();
        }

        public string getDevice()
        {
            return databaseMapper.getDevice();
        }

        public string GetLocalFilePath(bool bScan, uint pagenumber)
        {
            // The page image path is built with backslashes, unlike the forward-slash helpers
            // below. Example: DBPath "D:\data", bScan true and pagenumber 3 give "D:\data\" +
            // ScannedPagesFolder + "\OrgImage_3.jpg"; with bScan false, AktDokuPagesFolder is used
            // instead.
            return string.Format("{0}\\{1}\\OrgImage_{2}.jpg", databaseMapper.DBPath(), bScan ? ScannedPagesFolder : AktDokuPagesFolder, pagenumber);
        }

        public string GetDataPath()
        {
            return (databaseMapper.DBPath());
        }

        public string GetAppPath()
        {
            return (databaseMapper.AppDataPath());
        }

        public string LibTempDir()
        {
            return databaseMapper.LibTempDir();
        }

        public string PublicPathVellaza()
        {
            return databaseMapper.PublicPathVellaza();
        }

        public string TraceFileName()
        {
            return databaseMapper.AppDataPath() + "/Trace.txt";
        }
        public string DBFileName()
        {
            // Both database files live in the "database" subfolder of DBPath. For example, DBPath
            // "X" gives "X/database/MainDB.dat" here and "X/database/FulltextDB.dat" in
            // FullTextDBFileName.
            return databaseMapper.DBPath() + "/database/MainDB.dat";
        }

        public bool SetDBPath(string sAppPath)
        {
            // If the mapper rejects the path, this returns false and the trace is left as it was.
            // Otherwise the trace is reopened so that it follows the new location.
            if (!databaseMapper.SetDBPath(sAppPath))
                return false;
            databaseMapper.OpenTrace(999, 101); // Neuen Pfad setzen
            return true;
        }

        public string FullTextDBFileName()
        {
            return databaseMapper.DBPath() + "/database/FulltextDB.dat";
        }

        private CloudLock cloudLock = new CloudLock();
        public DBLock _DBLock = new DBLock();

        public DatabaseManager(IDatabaseMapper Mapper)
        {
            // A fresh DeviceConfig is created here. It is filled later by the mapper calls that
            // take it by ref, such as ReadDeviceConfig or CreateDB.
            deviceConfig = new DeviceConfig();
            databaseMapper = Mapper;
            uint iTraceVersion = 0;
            Version AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            iTraceVersion = (uint)(AssemblyVersion.Minor * 10000 + AssemblyVersion.Build * 100 + AssemblyVersion.Revision);
            databaseMapper.OpenTrace(999, iTraceVersion);
            doNowSync = enSyncState.noSync;
        }



        public void WriteTrace(int TraceLevel, string sTrace)
        {
            databaseMapper.WriteTrace(TraceLevel, sTrace);
        }
        /// <summary>Trace levels for WriteTrace (DatabaseMapper.WriteError writes Error).</summary>
        public static class enTrace
        {
            public const int Error = 3, Warning = 4, Info = 5, Performance = 6;
        }
        public void SetTraceLevel(int TraceLevel)
        {
            databaseMapper.SetTraceLevel(TraceLevel);
        }
        public void SetTraceFileSize(int TraceFileSize)
        {
            databaseMapper.SetTraceFileSize(TraceFileSize);
        }

        public void ResetTrace()
        {
            databaseMapper.ResetTrace();
        }
        public bool StorageAvailible(ref long MBFree)
        {
            // The mapper fills MBFree through the ref parameter; the return value is the mapper's
            // availability result.
            return databaseMapper.StorageAvailible(ref MBFree);
        }

        public string CreatePassword()
        {
            return databaseMapper.CreatePassword();
        }

        public string ValidPasswordSpecChar()
        {
            return databaseMapper.ValidPasswordSpecChar();
        }

        // Password muss vor Aufruf ok sein
        public bool ChangePasswordStorage(string sPassword, bool bStorePassword, ref string Error)
        {
            return databaseMapper.ChangePasswordStorage(sPassword, bStorePassword, ref Error);
        }

        public int CheckPasswordStrength(string sPassword)
        {
            return databaseMapper.CheckPasswordStrength(sPassword);
        }

        public bool CheckPassword(string sPassword)
        {
            return databaseMapper.CheckPassword(sPassword);
        }

        public bool isSDAvailable()
        {
            return databaseMapper.IsSDAvailable();
        }

        public bool SetPassword(string sPassword)
        {
            return databaseMapper.SetPassword(sPassword);
        }

        public bool CreateKeyFile(string sPath, string sPassword)
        {
            return databaseMapper.CreateKeyFile(sPath, sPassword);
        }

        public bool OpenKeyFile(string sPath, string sPassword)
        {
            return databaseMapper.OpenKeyFile(sPath, sPassword);
        }

        public bool IsNewInstalled()
        {
            return databaseMapper.IsNewInstalled();
        }

        public bool OpenDB(ref string sError, string Password, bool bFallBack, ref bool bCloseApp, ref bool bVolltextNoData, ref OpenDBError openDBError)
        {
            // If opening fails, the method returns false at once. AktCloudProvider keeps its
            // previous value, and the ref outputs carry whatever the mapper set.
            if (!databaseMapper.OpenDB(deviceConfig, ref sError, Password, bFallBack, ref bCloseApp, ref bVolltextNoData, ref openDBError))
                return false;

            // Cloudanbieterinfo lesen
            string sUserAccount = "", sDevice = "", sDeviceInfo = "";
            DateTime dtLastWorkspaceChange = DateTime.MinValue;
            CloudProvider.ProviderTypes ServiceProvider = CloudProvider.ProviderTypes.NoCloud;
            uint sLicenceOptions = 0;
            // Reads the stored push parameters; of these, only the provider type is used here. If
            // they cannot be read, OpenDB returns false even though the database itself is already
            // open.
            if (!databaseMapper.GetPushPara(ref sUserAccount, ref sDevice, ref sDeviceInfo, ref dtLastWorkspaceChange, ref ServiceProvider, ref sLicenceOptions))
                return false;
            AktCloudProvider = new CloudProvider(ServiceProvider);

            // A configured cloud provider with the sync mode set to "NoCloud" (no synchronisation) is
            // inconsistent, so the mode is forced to PushZeit and saved.
            if (deviceConfig.SyncMode == DeviceConfig.enSyncMode.NoCloud && ServiceProvider != CloudProvider.ProviderTypes.NoCloud)
            {
                Tracer.Error(string.Format("CloudConfig Error deviceConfig.SyncMode:{0} Cloud Provider:{1}. Auf PushZeit gesetzt", deviceConfig.SyncMode, ServiceProvider));
                deviceConfig.SyncMode = DeviceConfig.enSyncMode.PushZeit;
                // Saves through the app-wide DatabaseManager instance. Its WriteDeviceConfig also
                // passes the sync interval to the cloud worker when one exists.
                CysaTia.App.databaseManager.WriteDeviceConfig();
            }
            Tracer.Info("aktueller Cloud Provider : " + AktCloudProvider?.Name());
            return true;
        }

        /// <summary>
        /// Calls SetInstalledEx with an empty ID and zero flags and returns that call's result. A
        /// protocol-error WebException that has a response reads the body and leaves rc false.
        /// Name-resolution and other web errors return false at once. Any other exception is only
        /// logged, and rc stays false because the assignment never happened.
        /// </summary>
        public async Task<bool> SendAdvertisingID()
        {
            string AdvertisingID = string.Empty;
            int bCodFlags = 0;

            CysaTia.UserConnectService.UserConnectService fs = new CysaTia.UserConnectService.UserConnectService();
            bool rc = false;

            try
            {
                rc = fs.SetInstalledEx(AdvertisingID, bCodFlags);
            }
            catch (System.Net.WebException e)
            {
                var response = e.Response as System.Net.HttpWebResponse;
                if (e.Status == System.Net.WebExceptionStatus.ProtocolError && response != null)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        Tracer.Error("WebExceptionStatus");
                        await reader.ReadToEndAsync();
                        rc = false;
                    }
                }
                else if (e.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                {
                    Tracer.Error("NameResolutionFailure");
                    return false;
                }
                else
                {
                    Tracer.Error("unknown Exception");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("SupportService SetInstalledEx", ex);
            }

            return rc;
        }

        public bool CreateOrResetAll(string user, string sPassword)
        {
            // deviceConfig is passed by ref so the mapper can fill or replace it while it creates
            // the database for the given user and password.
            return (databaseMapper.CreateDB(ref deviceConfig, user, sPassword));
        }

        public string GetLastError()
        {
            uint iErrorID = 0;
            // Only the message text is returned here; the numeric ID that the mapper writes is
            // discarded.
            return databaseMapper.GetLastError(ref iErrorID);
        }

        public enError GetLastErrorId()
        {
            uint iErrorID = 0;
            // Only the ID is used. If the mapper leaves it untouched, the initial 0 is what gets
            // converted to enError.
            databaseMapper.GetLastError(ref iErrorID);

            return (enError)iErrorID;
        }

        public bool setEinfuegenModus(byte modus)
        {
            return (databaseMapper.setEinfuegenModus(modus));
        }

        public bool ReadDBStatistik(out uint DBRows, out uint DBDeletedRows, out uint DokuTypes, out uint Tags, out uint Adressen, out uint Woerter)
        {
            return (databaseMapper.ReadDBStatistik(out DBRows, out DBDeletedRows, out DokuTypes, out Tags, out Adressen, out Woerter));
        }

        public bool WriteDeviceConfig()
        {
            // The cloud worker gets the sync interval before the config is persisted. The worker
            // is only updated when it exists, but the config is written in every case.
            if (CysaTia.App.workerCloud != null)
            {
                CysaTia.App.workerCloud.SyncTimeIntervall(deviceConfig.SyncTimeIntervall);
            }
            return databaseMapper.WriteDeviceConfig(ref deviceConfig);
        }

        public bool bDesktopVersionAvailible()
        {
            // Tests bit value 4 of the licence options. Example: options 12 (binary 1100) give 12
            // & 4 = 4, so the desktop version counts as available.
            return ((GetLizenzOption() & 0b_100) > 0);
        }

        public bool bGamificationActive()
        {
            // True when either bit value 8 or 16 is set. Example: options 12 give 12 & 24 = 8,
            // which is greater than 0, so gamification counts as active.
            return ((GetLizenzOption() & 0b_11000) > 0);
        }

        public bool ReadDeviceConfig(bool initInSetup)
        {
            return databaseMapper.ReadDeviceConfig(ref deviceConfig, initInSetup);
        }

        public async Task<string> CloudProviderInfo()
        {
            // Each failure path returns a fixed German message instead of throwing, so callers
            // always get displayable text.
            if (AktCloudProvider.Type == CloudProvider.ProviderTypes.NoCloud)
                return ("keine Cloudanbieter konfiguriert");
            if (!await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud))
                return ("keine Verbindung");

            // When the cloud reports that it has moved, its LastError text is returned and no user
            // info is read.
            if (cloudRESTClient.LastErrorId == eAREST.enError.Umgezogen)
                return (cloudRESTClient.LastError);

            string sProvider = cloudRESTClient.sProvider;
            string sAnbieterInfo = await cloudRESTClient.userinfoLesen();
            // The result is the provider name, a colon and the user info text that the cloud
            // client returns.
            return (sProvider + ": " + sAnbieterInfo);
        }

        /// <summary>
        /// Rebuilds the full-text database from scratch. It creates an empty index, checks the
        /// cloud connection when a provider is configured, then runs an unrestricted search and
        /// adds each document that loads locally. With bShowStatus false, no dialog or question is
        /// shown: failures go to the trace, and the WLAN check ends the rebuild at once.
        /// </summary>
        public async Task<bool> BuildVolltextDB(Vellaza.ProgressDialog pd, bool bShowStatus)
        {
            string msg = "", sLog = "";
            if (bShowStatus)
            {
                msg = "Starte Aufbau der Volltextdatenbank ...";
                sLog = "Start Neuaufbau Volltextdatenbank" + NewLine;
                pd.Show();
                pd?.updateText(msg);
            }
            // This result becomes the return value unless a loaded document is added later. rc is
            // reassigned on every add call, so the last add call decides the outcome.
            bool rc = databaseMapper.VolltextCreateNewDB();
            if (AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
            {
                // When upload is set to WLAN only and no network is connected, the user may
                // continue anyway. Answering with the first button returns false before anything
                // is fetched.
                if (CysaTia.App.databaseManager.deviceConfig.bUploadNurBeiWLAN && CysaTia.App.databaseManager.isNetworkConnected() == false)
                {
                    if (bShowStatus)
                    {
                        pd?.Hide();
                        if (await AlertHandler.Question("Sie haben eingestellt, dass Sie nur bei aktiver WLAN-Verbindung synchronisieren möchten. Aktuell sind Sie jedoch nicht mit einem WLAN verbunden.\n\nMöchten Sie trotzdem die Dokumente der vorherigen Cloud synchronisieren?\n\nFalls nicht, wird die Umstellung abgebrochen.", "Nein", "Ja") == (int)eQuestion.Quest1)
                            return false;
                    }
                    else
                        return false;
                }
                bool bStartupOK = false;
                if (cloudRESTClient == null)
                    await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud);

                if (cloudRESTClient != null)
                    bStartupOK = await cloudRESTClient.CheckCloudConnect();

                // The method stops when the cloud client is still null after OpenCloudConnect, or
                // when CheckCloudConnect fails. In that case the search never starts, and the
                // empty index created above is left in place.
                if (!bStartupOK)
                {
                    sLog += "BuildVolltextDB CheckCloudConnect() failed bStartupOK false" + NewLine;
                    if (bShowStatus)
                    {
                        pd?.Hide();
                        await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Zur vorherigen Cloud kann keine Verbindung hergestellt werden, um den Datenbestand zu synchronisieren. Die Umstellung wird daher abgebrochen.", "CopyCloudData cloudRESTClient.CheckCloudConnect() failed bStartupOK false");
                    }
                    else
                        Tracer.Error(sLog);
                    return false;
                }
            }

            int countFetch = 0;
            bool bMoreData = true;
            UInt16 defaultResultSet = 0;
            defaultResultSet = deviceConfig.MaxResultSet;
            // MaxResultSet is raised to 50000 for the search and saved, and the old value is kept
            // for restoring afterwards. If it was already 50000 or more, defaultResultSet is set
            // to 0, which means nothing needs restoring.
            if (defaultResultSet < 50000)
            {
                deviceConfig.MaxResultSet = 50000;
                WriteDeviceConfig();
            }
            else
                defaultResultSet = 0;

            // Minimum dates, zero ids, empty flags and empty texts are passed so the search is not
            // narrowed. nRows is used only for progress text and for the last-document flag.
            int nRows = Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, 0, BETRAG_EMPTY, BETRAG_EMPTY, new SearchFlags(), string.Empty, string.Empty, string.Empty);
            Tracer.Info(string.Format("Neuaufbau Volltextdatenbank search found:{0}", nRows));
            do
            {
                DocInfo Row = FetchNext();
                Tracer.Info(string.Format("Neuaufbau Volltextdatenbank Fetch {0} .AccessKey:{1}", countFetch + 1, Row.AccessKey));
                // FetchNext marks the end of the result set with an AccessKey of uint.MaxValue,
                // and this ends the loop.
                if (Row.AccessKey == uint.MaxValue)
                    bMoreData = false; // nichts mehr zu fetchen
                else
                {
                    countFetch++;
                    // Example with nRows 3: the first two fetches (countFetch 1 and 2) report
                    // progress. The third fetch has countFetch 3, which is not below 3, so it
                    // reports nothing.
                    if (countFetch < nRows)
                    {
                        msg = "Volltextdatenbank wird aufgebaut. Dokument " + (countFetch + 1).ToString() + " von " + nRows.ToString() + " wird verarbeitet ...";
                        if (bShowStatus)
                            pd?.updateText(msg);
                        else
                            Tracer.Info(msg);
                    }
                    ImageManager.rcLoad rcLoad = ImageManager.rcLoad.OK;
                    // The local load runs on the thread pool; the result is captured in rcLoad and
                    // examined after the await.
                    await Task.Run(async () =>
                    {
                        rcLoad = await CysaTia.App.imageManager.LoadFileLocalDocument(Row.AccessKey);
                    });

                    if (rcLoad == ImageManager.rcLoad.OK)
                    {
                        UInt32 iAnzahlSuchText = 0;
                        // The second argument is true only for the document where countFetch has
                        // reached nRows. With nRows 3, that is the third document, which the
                        // mapper gets as the final one.
                        rc = databaseMapper.VolltextAddAktDocument(Row.AccessKey, countFetch >= nRows, ref iAnzahlSuchText);
                        if (rc)
                        {
                            sLog += string.Format("AccessKey: {0} VolltextAddAktDocument {1} Texte{2}", Row.AccessKey, iAnzahlSuchText, NewLine);
                        }
                        else
                        {
                            sLog += string.Format("AccessKey: {0} VolltextAddAktDocument failed{1}", Row.AccessKey, NewLine);
                        }
                    }
                    else
                    {
                        sLog += string.Format("AccessKey: {0} konnte nicht geladen werden{1}", Row.AccessKey, NewLine);
                        if (bShowStatus)
                            await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Das Dokument konnte nicht geladen werden.", "BuildVolltextDB LoadFileLocalDocument failed");
                        else
                            Tracer.Error(sLog);
                    }
                }

            } while (bMoreData);
            // The search is closed before MaxResultSet is restored, so the raised limit applies
            // for the whole fetch loop.
            CloseSearch();
            if (defaultResultSet != 0)
            {
                deviceConfig.MaxResultSet = defaultResultSet;
                WriteDeviceConfig();
                defaultResultSet = 0;
            }
            Tracer.Info(string.Format("Neuaufbau Volltextdatenbank Finisched countFetch:{0} rc:{1}", countFetch, rc));

            Tracer.Info(rc ? "INFO: Volltextdatenbank erfolgreich aufgebaut" : "FEHLER: Volltextdatenbank konnte nicht neu aufgebaut werden", msg);

            // Hides the dialog on the success path. When bShowStatus was false and the dialog was
            // never shown, this still runs if pd is not null.
            pd?.Hide();
            return rc;
        }

        public async Task<string> IsCloudMovedTo()
        {
            return (await cloudLock.IsCloudMovedTo());
        }

        protected async Task<bool> EmptyCloud(eAREST RESTClient, ProgressDialog pd, string sHeaderFormat, bool ShowOutput = true)
        {
            // sHeaderFormat must contain a {0} placeholder. It is filled with 1 for the delete
            // step and with 2 for the re-create step, matching the "step n of 9" text in
            // MoveCloudData.
            string sHeader = string.Format(sHeaderFormat, 1);
            pd?.updateText(sHeader + "\n\rDatenbestand/Cloud wird gelöscht ...");
            bool rc = await RESTClient.DeleteStorage();
            if (!rc)
            {
                Tracer.Error(string.Format("EmptyCloud DeleteStorage return NOK {0}", RESTClient.LastErrorId));
                if (ShowOutput)
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Es ist ein Fehler aufgetreten. Die Umstellung wird daher abgebrochen und die vorherige Cloud wiederhergestellt.", "");
                return false;
            }
            sHeader = string.Format(sHeaderFormat, 2);
            pd?.updateText(sHeader + "\n\rDatenbestand/Cloud wird neu erstellt ...");
            // The storage is re-created with the client's own user name, given as both the first
            // and the third argument, and with its email. A successful return still counts as
            // failure if LastErrorId is not NoError.
            rc = await RESTClient.InitStorage(RESTClient.userName, RESTClient.ClientEmail, RESTClient.userName, "");
            if (!rc || RESTClient.LastErrorId != eAREST.enError.NoError)
            {
                Tracer.Error(RESTClient.LastError);
                if (ShowOutput)
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Es ist ein Fehler aufgetreten. Die Umstellung wird daher abgebrochen und die vorherige Cloud wiederhergestellt.", "");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves all cloud data from oldRESTClient to cloudRESTClient in up to nine displayed
        /// steps. Steps 1 and 2 empty and re-create the new cloud, steps 4 to 6 copy Documents,
        /// Queue and Database, and steps 7 to 9 delete the old files. A CloudLock entry is written
        /// on the old cloud after the copy and again after the delete.
        /// </summary>
        protected async Task<bool> MoveCloudData(eAREST oldRESTClient, ProgressDialog pd)
        {
            pd?.Show();
            string sHeader = "";
            if (oldRESTClient == null)
                return (Tracer.Error("DatabaseManager MoveCloudData oldRESTClient == null"));
            if (string.IsNullOrEmpty(oldRESTClient.userName))
                await oldRESTClient.userinfoLesen();

            if (cloudRESTClient == null)
                return (Tracer.Error("DatabaseManager MoveCloudData cloudRESTClient == null"));
            if (string.IsNullOrEmpty(cloudRESTClient.userName))
                await cloudRESTClient.userinfoLesen();

            sHeader = string.Format("Clouddaten von {0} nach {1} verschieben\n\r", oldRESTClient.sCloudIdent(), cloudRESTClient.sCloudIdent());
            Tracer.Info("Start MoveCloudData");
            pd?.updateText(sHeader);

            if (CysaTia.App.databaseManager.deviceConfig.bUploadNurBeiWLAN && CysaTia.App.databaseManager.isNetworkConnected() == false)
            {
                if (await AlertHandler.Question("Sie haben eingestellt, dass Sie nur bei aktiver WLAN-Verbindung synchronisieren möchten. Aktuell sind Sie jedoch nicht mit einem WLAN verbunden.\n\nMöchten Sie trotzdem die Dokumente der vorherigen Cloud synchronisieren?\n\nFalls nicht, wird die Umstellung abgebrochen.", "Abbrechen", "Weiter") == (int)eQuestion.Quest1)
                    return false;
            }

            bool bStartupOK = false;
            // Only the new client's connection is checked here. The old client is first used when
            // its folders are listed.
            if (cloudRESTClient != null)
                bStartupOK = await cloudRESTClient.CheckCloudConnect();

            sHeader = string.Format("Clouddaten von {0} nach {1} verschieben\n\r", oldRESTClient.sCloudIdent(), cloudRESTClient.sCloudIdent());
            pd?.updateText(sHeader);
            if (!bStartupOK)
            {
                Tracer.Error("MoveCloudData cloudRESTClient.CheckCloudConnect() failed bStartupOK false");
                return (await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Zur vorherigen Cloud kann keine Verbindung hergestellt werden, um den Datenbestand zu verschieben. Die Umstellung wird daher abgebrochen."));
            }

            CheckerLog Log = new CheckerLog(true);

            bool rc = true;
            // The header combines the cloud identities with the step counter, for example
            // "...Schritt 4 von 9" while Documents are copied.
            string sHeaderFormat = sHeader + "Schritt {0} von 9\n\r";
            if (!await EmptyCloud(cloudRESTClient, pd, sHeaderFormat))
            {
                Tracer.Error("MoveCloudData EmptyCloud failed");
                rc = await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Es ist ein Fehler aufgetreten. Die Umstellung wird daher abgebrochen und die vorherige Cloud wiederhergestellt.", "");
            }

            // nSchritt starts at 3 and is increased before each folder. The copy loop therefore
            // shows steps 4, 5 and 6, and the delete loop shows steps 7, 8 and 9.
            int nDokumente = 0, nQueueDokumente = 0, nDBFiles = 0, nSchritt = 3;
            for (int i = 0; i < 3 && rc == true; i++)
            {
                nSchritt++;
                eAREST.Folders folder = eAREST.Folders.Documents;
                switch (i)
                {
                    case 1: folder = eAREST.Folders.Queue; break;
                    case 2: folder = eAREST.Folders.Database; break;
                }
                // Both clouds are listed for every folder. The new cloud's list is used to skip
                // files that already exist there, so a repeated run does not upload them again.
                List<eAREST.FileListItem> OldCloudFiles = await oldRESTClient.FilesInFolder(folder);
                List<eAREST.FileListItem> CloudFiles = await cloudRESTClient.FilesInFolder(folder);
                // If either listing is null, the method returns the error dialog result at once.
                // The cloud lock and the delete phase are then skipped.
                if (OldCloudFiles == null || CloudFiles == null)
                {
                    if (OldCloudFiles == null)
                        Tracer.Error("MoveCloudData OldCloudFiles NULL");
                    else
                        Tracer.Error("MoveCloudData CloudFiles NULL");
                    return (await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Es ist ein Fehler aufgetreten. Die Umstellung wird daher abgebrochen und die vorherige Cloud wiederhergestellt.", ""));
                }

                int count = 0, countMax = OldCloudFiles.Count;
                foreach (eAREST.FileListItem FileItem in OldCloudFiles)
                {
                    pd.updateText(string.Format("{0}Schritt {1} von 9\n\rDatei {2} von {3} wird verschoben ...", sHeader, nSchritt, ++count, countMax));
                    // The lock file is never copied. A file is also skipped when the new cloud
                    // already has a file of the same name, compared case-insensitively.
                    if (!FileItem.Filename.Equals(cloudLock.sFilenameLockCloudFile, StringComparison.OrdinalIgnoreCase) && !CloudFiles.Exists(f => f.Filename.Equals(FileItem.Filename, StringComparison.OrdinalIgnoreCase)))
                    {
                        byte[] data = null;
                        await Task.Run(async () => { data = await oldRESTClient.downloadFile(eAREST.KnownFiles.ByFilename, folder, FileItem.Filename); });
                        // A failed download or upload sets rc from the error dialog and leaves the
                        // file loop. The outer loop then runs again only if rc is still true.
                        if (data == null)
                        {
                            Tracer.Error("MoveCloudData oldRESTClient.downloadFile failed data == null");
                            rc = await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Es ist ein Fehler aufgetreten. Die Umstellung wird daher abgebrochen und die vorherige Cloud wiederhergestellt.", "");
                            break;
                        }
                        else
                        {
                            bool rcUpload = false;
                            await Task.Run(async () => { rcUpload = await cloudRESTClient.uploadFile(data, eAREST.KnownFiles.ByFilename, folder, FileItem.Filename); });
                            if (!rcUpload)
                            {
                                Tracer.Error("MoveCloudData cloudRESTClient.uploadFile failed");
                                rc = await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Es ist ein Fehler aufgetreten. Die Umstellung wird daher abgebrochen und die vorherige Cloud wiederhergestellt.", "");
                                break;
                            }
                        }
                    }
                    // Each listed old file is counted, including skipped ones, because the count
                    // sits outside the copy condition. A file whose copy failed is not counted,
                    // because break leaves before this point.
                    switch (i)
                    {
                        case 0: nDokumente++; break;
                        case 1: nQueueDokumente++; break;
                        case 2: nDBFiles++; break;
                    }
                }
            }

            if (rc != false)
            {
                // The move record is semicolon-separated: provider type number, provider name,
                // document count, queue count, database file count and user name. For example
                // "3;Name;120;4;2;user".
                string sCloudMoved = string.Format("{0};{1};{2};{3};{4};{5}", (int)cloudRESTClient.ProviderType, cloudRESTClient.sProvider, nDokumente, nQueueDokumente, nDBFiles, cloudRESTClient.userName);
                // Marks the old cloud as moved before anything is deleted there. If this lock
                // fails, rc turns false and the delete loop does not run.
                rc = await cloudLock.Lock(CloudLock.CloudLockMode.CloudMoved, oldRESTClient, sCloudMoved);
            }

            bool DeleteRc = true;
            for (int i = 0; i < 3 && rc == true; i++)
            {
                nSchritt++;
                eAREST.Folders folder = eAREST.Folders.Documents;
                switch (i)
                {
                    case 0: folder = eAREST.Folders.Documents; break;
                    case 1: folder = eAREST.Folders.Queue; break;
                    case 2: folder = eAREST.Folders.Database; break;
                }
                List<eAREST.FileListItem> OldCloudFiles = await oldRESTClient.FilesInFolder(folder);
                if (OldCloudFiles == null)
                {
                    // A folder that cannot be listed marks the delete phase as failed, and the
                    // remaining folders are still processed.
                    DeleteRc = Tracer.Error("MoveCloudData Delete OldCloudFiles NULL");
                    continue;
                }

                int count = 0, countMax = OldCloudFiles.Count;
                foreach (eAREST.FileListItem FileItem in OldCloudFiles)
                {
                    pd.updateText(string.Format("{0}Schritt {1} von 9\n\ralte Datei {2} von {3} wird in {4} gelöscht", sHeader, nSchritt, ++count, countMax, oldRESTClient.sCloudIdent()));
                    // The lock file is kept on the old cloud so the move record written above
                    // stays readable. A failed delete only marks DeleteRc, and the loop goes on.
                    if (!FileItem.Filename.Equals(cloudLock.sFilenameLockCloudFile, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!await oldRESTClient.deleteFile(eAREST.KnownFiles.ByFilename, folder, FileItem.Filename))
                            DeleteRc = Tracer.Error("MoveCloudData oldRESTClient.deleteFile failed. " + oldRESTClient.LastError);
                    }
                }
            }

            if (rc != false && DeleteRc != false)
            {
                string sCloudMoved = string.Format("{0};{1};{2};{3};{4};{5}", (int)cloudRESTClient.ProviderType, cloudRESTClient.sProvider, nDokumente, nQueueDokumente, nDBFiles, cloudRESTClient.userName);
                // The second lock, with CloudMovedAndDeleted, is written only when both the copy
                // and every delete succeeded. Otherwise the CloudMoved entry is the last one left.
                rc = await cloudLock.Lock(CloudLock.CloudLockMode.CloudMovedAndDeleted, oldRESTClient, sCloudMoved);
            }

            await pd.Hide();
            if (!rc)
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Es ist ein Fehler aufgetreten. Die Umstellung wird daher abgebrochen und die vorherige Cloud wiederhergestellt.", "");
            }
            Tracer.Info(string.Format("Ende MoveCloudData rc: {0} {1} -> {2}", rc.ToString(), oldRESTClient.sCloudIdent(), cloudRESTClient.sCloudIdent()));
            return rc;
        }

        /// <summary>
        /// Moves every top-level file of srcDir into destDir. A file that already exists in destDir
        /// is replaced, and the old copy is kept with a ".Rep" suffix. Failures are logged per
        /// file, and the method still continues and returns true.
        /// </summary>
        public bool repairMoveFilesDir(string srcDir, string destDir, CheckerLog Log)
        {
            Log.Info(string.Format("repairMoveFilesDir File {0} -> {1}", srcDir, destDir));

            int iCopied = 0;
            string[] fileNames = Directory.GetFiles(srcDir);
            foreach (string sFilenameSrc in fileNames)
            {
                string destFile = "";
                try
                {
                    string sFilename = Path.GetFileName(sFilenameSrc);
                    destFile = Path.Combine(destDir, sFilename);
                    Log.Info(string.Format("repairMoveFilesDir File {0} -> {1}", sFilenameSrc, destFile));
                    if (File.Exists(destFile))
                    {
                        Log.Warning(string.Format("Move File Replaced {0} -> {1}", sFilenameSrc, destFile));
                        // File.Replace puts the source's content at destFile, removes the source
                        // and keeps the previous destFile content as the ".Rep" backup.
                        File.Replace(sFilenameSrc, destFile, destFile + ".Rep");
                    }
                    else
                    {
                        File.Move(sFilenameSrc, destFile);
                    }
                    iCopied++;
                }
                catch (System.Exception e)
                {
                    Tracer.LogException("repairMoveFilesDir MoveFiles failed " + sFilenameSrc, e);
                    Log.Error(string.Format("repairMoveFilesDir File {0} -> {1} Exception {2}", sFilenameSrc, destFile, e.Message));
                }
            }
            if (iCopied > 0)
                Log.Info(string.Format("repairMoveFilesDir {0} File verschoben {1} -> {2} ", iCopied, srcDir, destDir));
            else
                Log.Info(string.Format("repairMoveFilesDir keine Files vorhanden {0} -> {1} ", srcDir, destDir));
            try
            {
                // Directory.Delete without recursion only removes an empty folder. If any file
                // could not be moved, the folder stays, and the exception is logged.
                Directory.Delete(srcDir); // dirEMail wenn leer
                Log.Info("repairMovedata Verzeichnis gelöscht " + srcDir);
            }
            catch (System.Exception e)
            {
                Tracer.LogException("repairMovedata DeleteDir failed " + srcDir, e);
                Log.Error(string.Format("repairMoveFilesDir DeleteDir {0} Exception {1}", srcDir, e.Message));
            }
            return true;
        }

        /// <summary>
        /// Moves the local data tree from srcDir to destDir. Top-level files go first, then the
        /// fixed folder list in order. A run that stopped halfway can be repeated: existing targets
        /// are merged, and folders that are already gone are accepted when they exist at the
        /// target.
        /// </summary>
        public bool repairMovedata(string srcDir, string destDir)
        {
            string[] Dirs = { "Temp", "aktDokuPages", "cloudUploadCache", "database", "docStamps", "dokumentes", "queueCloudUploadCache", "scannedPages", "texte" };

            // "texte" is the last folder moved, so its presence at the target means an earlier run
            // finished. The method then returns at once.
            if (Directory.Exists(Path.Combine(destDir, Dirs[Dirs.Length - 1])))
                return true; // wenn letztes Verzeichnis nachgezogen, ist alles erledigt

            CheckerLog Log = new CheckerLog(true);
            Log.Start("repairMovedata");

            if (!Directory.Exists(destDir))
            {
                try
                {
                    Log.Info("Create BaseDir " + destDir);
                    Directory.CreateDirectory(destDir);
                }
                catch (System.Exception e)
                {
                    Tracer.LogException("repairMovedata CreateDir failed " + destDir, e);
                    // If the base folder cannot be created, the method returns false before any
                    // file or folder is moved.
                    return false;
                }
            }

            string[] fileNames = Directory.GetFiles(srcDir);
            foreach (string sFilenameSrc in fileNames)
            {
                string destFile = "";
                try
                {
                    string sFilename = Path.GetFileName(sFilenameSrc);
                    destFile = Path.Combine(destDir, sFilename);
                    Log.Info(string.Format("Move File {0} -> {1}", sFilenameSrc, destFile));
                    if (File.Exists(destFile))
                    {
                        Log.Warning(string.Format("Move File Replaced {0} -> {1}", sFilenameSrc, destFile));
                        File.Replace(sFilenameSrc, destFile, destFile + ".Rep");
                        Log.SetRestart();
                    }
                    else
                    {
                        File.Move(sFilenameSrc, destFile);
                    }
                    // Once Trace.txt has been moved, the mapper's path is switched to destDir and
                    // the trace is reopened, so later trace output goes to the new location.
                    if (String.Equals(sFilename, "Trace.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        databaseMapper.SetDBPath(destDir);
                        databaseMapper.OpenTrace(999, 0); // Trace nachziehen
                    }
                }
                catch (System.Exception e)
                {
                    Tracer.LogException("repairMovedata MoveFiles failed " + sFilenameSrc, e);
                    Log.Error(string.Format("Move File {0} -> {1} Exception {2}", sFilenameSrc, destFile, e.Message));
                }
            }

            foreach (string sDir in Dirs)
            {
                // If any error was logged, the method returns before moving "texte". The
                // completion marker is then missing, and the next call runs the repair again.
                if (Log.CountErrors() != 0 && sDir == Dirs[Dirs.Length - 1])
                    return Log.SendProt();
                string destDirPath = ""; string srcDirPath = "";
                try
                {
                    destDirPath = Path.Combine(destDir, sDir);
                    srcDirPath = Path.Combine(srcDir, sDir);
                    Log.Info(string.Format("Move Folder {0} -> {1}", srcDirPath, destDirPath));
                    if (Directory.Exists(srcDirPath))
                    {
                        // The target folder already exists, which points to an earlier interrupted
                        // run. The files are merged one by one, and the log is flagged for
                        // restart.
                        if (Directory.Exists(destDirPath))
                        {
                            Log.SetRestart();
                            Log.Info(string.Format("Move Folder {0} teilweise kopiert", srcDirPath));
                            repairMoveFilesDir(srcDirPath, destDirPath, Log);
                        }
                        else
                            Directory.Move(srcDirPath, destDirPath);
                    }
                    else
                    {
                        if (Directory.Exists(destDirPath))
                            Log.Info(string.Format("Move Folder {0} bereits kopiert", srcDirPath));
                        else
                            Log.Error(string.Format("Move Folder Quelle {0} und Ziel {1} nicht vorhanden", srcDirPath, destDirPath));
                    }
                }
                catch (System.Exception e)
                {
                    Tracer.LogException("repairMovedata MoveFolder failed " + srcDirPath, e);
                    Log.Error(string.Format("Move Folder {0} -> {1} Exception {2}", srcDirPath, destDirPath, e.Message));
                }
            }
            // The result is whatever Log.SendProt returns for the collected log, which is the same
            // call the early return above uses.
            return Log.SendProt();
        }
    }

}
