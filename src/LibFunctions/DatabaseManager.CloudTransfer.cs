/*
 * Keeps a local database file in step with a copy in cloud storage through cloudRESTClient, moves
 * single files to and from the cloud, and forwards license and document-type calls to
 * databaseMapper. A push reads the stored push parameters and compares them with the cloud file
 * info. It then returns early, hands over to PullDBFromCloud when the cloud revision differs, or
 * backs up the cloud copy and uploads the local file. A pull downloads the cloud database, merges
 * it with databaseMapper.MergeDB, applies the file renames listed in MergeMoveDataFiles.dat
 * locally and in the cloud, and pushes the merged result; RollBackMergeFiles applies those renames
 * in the reverse direction. Shared state includes _DBLock, cloudLock, cloudRESTClient.AktFileInfo
 * and the cloud worker, which PullDBFromCloud pauses and resumes on each return path.
 */
using Vellaza;
using CysaTia;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace LibFunctions {

    public partial class DatabaseManager {

        /// <summary>
        /// PUSH_DB_TO_CLOUD
        /// </summary>
        /// <param name="bInitial"></param>
        /// <param name="IsLocked">DokumentListe.xaml.cs zeigt DB Lock an und deshalb darf PushDBToCloud keinen Lock setzen. PushDBToCloud arbeitet ohne Dalog im Hintergrund</param>
        /// <returns></returns>
        protected async Task<bool> _PushDBToCloud(bool bInitial, bool IsLocked) {
            // rc first holds the fileInfo result and is later replaced by the upload result, so it
            // only reports success after a completed upload.
            bool rc = false;
            try {
                Tracer.Info("  PUSH_DB_TO_CLOUD");
                // GetPushPara
                string FilePath = "";
                string FileId = "";
                string FileRev = "";
                DateTime LastUpdate = DateTime.MinValue;
                CloudProvider.ProviderTypes provider = CloudProvider.ProviderTypes.NoCloud;
                // pullProvider stays NoCloud unless the provider changed. With NoCloud,
                // PullDBFromCloud reads the stored push parameters itself; otherwise it receives
                // the new provider and skips that read.
                CloudProvider.ProviderTypes pullProvider = CloudProvider.ProviderTypes.NoCloud;
                uint nNewSequenzes = 0;
                // GetPushPara fills all six ref values, including the count of local changes since
                // the last push; if it fails, nothing is sent.
                if (!databaseMapper.GetPushPara(ref FilePath, ref FileId, ref FileRev, ref LastUpdate, ref provider, ref nNewSequenzes)) {
                    return false;
                }
                // Ist der Provider noch aktuell ?
                Byte[] data;
                // If the connected client uses a different provider from the stored one, this push
                // targets the client's provider. The stored provider only changes when
                // UpdatePushPara later runs with the new value.
                if (cloudRESTClient != null && cloudRESTClient.ProviderType != provider) {
                    Tracer.Info(string.Format("PushDBToCloud Provider gewechselt {0} -> {1}", provider, cloudRESTClient.ProviderType));
                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    properties.Add("Old provider", provider.ToString());
                    properties.Add("New provider", cloudRESTClient.ProviderType.ToString());
                    AppCenterManager.TrackEvent("PushDBToCloud Provider gewechselt", properties);
                    provider = cloudRESTClient.ProviderType;
                    pullProvider = provider;
                }
                Tracer.Info("PushDBToCloud GetPushPara");
                if (!await OpenCloudConnect(provider)) {
                    return false;
                }
                Tracer.Info("PushDBToCloud OpenCloudConnect");
                // fileInfo
                rc = await cloudRESTClient.fileInfo(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents, "", !bInitial && (!string.IsNullOrEmpty(FileId) || !string.IsNullOrEmpty(FileRev)));
                Tracer.Info("PushDBToCloud fileInfo");
                // Nothing is uploaded when the cloud id and revision equal the stored ones and
                // there are no new local sequences. If the revision matches but nNewSequenzes is
                // 3, control falls through to the upload.
                if (rc && cloudRESTClient.AktFileInfo.FileId == FileId && cloudRESTClient.AktFileInfo.FileRevision == FileRev && nNewSequenzes == 0) {
                    Tracer.Info("PushDBToCloud DB in Cloud ist aktuell");
                    return true;
                } else if (rc) {
                    // A differing id or revision means the cloud copy was replaced since the last
                    // push. Control goes to PullDBFromCloud, which merges and decides whether a
                    // push follows.
                    if (cloudRESTClient.AktFileInfo.FileId != FileId || cloudRESTClient.AktFileInfo.FileRevision != FileRev) {
                        Tracer.Info("PushDBToCloud DB in Cloud ist geändert. DB muss gemerged werden");
                        return await PullDBFromCloud(IsLocked, pullProvider);
                    }
                }
                // This is also reached when fileInfo failed. A non-empty FileId in AktFileInfo is
                // what decides that a cloud copy exists and must be kept as BackupDB before the
                // upload replaces AktDB.
                if (cloudRESTClient.AktFileInfo.FileId != null && cloudRESTClient.AktFileInfo.FileId.Length > 0) {
                    // Backup
                    rc = await cloudRESTClient.deleteFile(eAREST.KnownFiles.BackupDB, eAREST.Folders.Documents);
                    Tracer.Info("PushDBToCloud deleteFile");
                    rc = await cloudRESTClient.moveFile(eAREST.KnownFiles.AktDB, eAREST.KnownFiles.BackupDB, eAREST.Folders.Documents, eAREST.Folders.Documents);
                    // moveFile
                    Tracer.Info("PushDBToCloud moveFile");
                    if (rc) {
                        // bei Backup muss Cloud versioniert sein
                    } else {
                        // After a failed move, a second fileInfo checks whether AktDB is still
                        // present. If it is, the push stops so the old copy is not overwritten
                        // without a backup. If it is gone, the upload continues.
                        if (await cloudRESTClient.fileInfo(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents, "", true)) {
                            Tracer.Error("PushDBToCloud DB Sicherung kopieren failed. Alte DB ist noch vorhanden -> Abbruch");
                            return false;
                        } else {
                            Tracer.Error("PushDBToCloud DB Sicherung kopieren failed. Alte DB ist nicht mehr vorhanden. Weiter mit hochladen.");
                        }
                    }
                }
                // uploadFile
                try {
                    // LockDB für den Zugriff auf die DB in der Versionsspalte, weil sich davon der Export Dateiname ableitet.
                    // Local.ExportDB ist der einzige Zugriff von aussen, der aktuell keinen DB Lock verwendet.
                    if (!databaseMapper.LockDB(true)) {
                        Tracer.Error("PushDBToCloud LockDB failed.");
                        return false;
                    }
                    // The whole file is read into one buffer with a single Read call of Length
                    // bytes. Convert.ToInt32 limits the length to int.MaxValue; a longer file
                    // throws OverflowException, which only the outer catch handles.
                    using (FileStream ExportDBStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read)) {
                        using (BinaryReader br = new BinaryReader(ExportDBStream)) {
                            data = new Byte[ExportDBStream.Length];
                            br.Read(data, 0, Convert.ToInt32(ExportDBStream.Length));
                        }
                    }
                    // The database lock covers only the file read and is released before the
                    // network upload.
                    databaseMapper.LockDB(false);
                } catch (IOException exp) {
                    // The read failed, so the lock is released here as well before returning
                    // false.
                    databaseMapper.LockDB(false);
                    Tracer.Error("PushDBToCloud Open DBFile failed. " + exp.Message);
                    return false;
                }
                // The upload result becomes the return value, and the stored push parameters are
                // updated from AktFileInfo only when the upload succeeded.
                rc = await cloudRESTClient.uploadFile(data, eAREST.KnownFiles.AktDB, eAREST.Folders.Documents);
                if (!rc || !databaseMapper.UpdatePushPara(cloudRESTClient.AktFileInfo.FileId, cloudRESTClient.AktFileInfo.FileRevision, cloudRESTClient.AktFileInfo.LastUpdate, provider)) {
                    return false;
                }
                Tracer.Info("  PUSH_DB_TO_CLOUD EXIT");
            } catch (Exception exp) {
                return Tracer.LogException("DatabaseManager _PUSH_DB_TO_CLOUD", exp);
            }
            // Getting here requires a successful upload and UpdatePushPara, so rc is true.
            return rc;
        }
        /// <summary>
        /// Clears the stored push parameters, sets the provider and sync mode to NoCloud, and saves
        /// the device config. The push parameters are read first only to log them and to detect an
        /// already disabled state.
        /// </summary>
        public bool bDisableCloud() {
            string FileId = "";
            string FileRev = "";
            string FilePath = "";
            CloudProvider.ProviderTypes provider = CloudProvider.ProviderTypes.NoCloud;
            uint nNewSequenzes = 0;
            DateTime LastUpdate;
            LastUpdate = new DateTime();
            if (!databaseMapper.GetPushPara(ref FilePath, ref FileId, ref FileRev, ref LastUpdate, ref provider, ref nNewSequenzes)) {
                Tracer.Error("GetPushPara bDisableCloud failed");
                return false;
            }
            Tracer.Info(string.Format("DisableCloud Provider:{0}, FilePath:{1}, FileId:{2}, FileRev:{3},  LastUpdate:{4}", provider, FilePath, FileId, FileRev, LastUpdate));
            // Both the device sync mode and the stored provider must already be NoCloud to skip
            // the reset; if either is still set, the full reset below runs.
            if (CysaTia.App.databaseManager.deviceConfig.SyncMode == DeviceConfig.enSyncMode.NoCloud && provider == CloudProvider.ProviderTypes.NoCloud) {
                Tracer.Info(string.Format("DisableCloud war bereits deaktiviert"));
                return true;
            }

            // The push parameters are cleared before the device config changes. If
            // WriteDeviceConfig fails afterwards, the cleared parameters stay cleared and the
            // method returns false.
            if (!databaseMapper.UpdatePushPara("", "", DateTime.MinValue, CloudProvider.ProviderTypes.NoCloud)) {
                Tracer.Error("UpdatePushPara bDisableCloud failed");
                return false;
            }
            // The provider object and SyncMode are set on the application-wide
            // CysaTia.App.databaseManager instance, and WriteDeviceConfig on that instance
            // persists SyncMode.
            CysaTia.App.databaseManager.AktCloudProvider = new CloudProvider(CloudProvider.ProviderTypes.NoCloud);

            CysaTia.App.databaseManager.deviceConfig.SyncMode = DeviceConfig.enSyncMode.NoCloud;
            return CysaTia.App.databaseManager.WriteDeviceConfig();
        }
        /// <summary>
        /// Es wird die aktuelle Cloud DB geladen und die Optionen und Lizenzen werden nur für das SDK zurückgeliefert.
        /// Lizenzen und Optionen so belassen.
        /// Wird von SourceCode\Source\Tests\UiTest\LocalDatabaseUitests.cs:RestoreDBWithCloudDBWithMerge verwendet
        /// </summary>
        /// <param name="sPassword">HashKey für DB Verschlüsselung wird bei GetLizenzOption zurückgeliefert</param>
        /// <returns></returns>
        public async Task<bool> RestoreDBUnitTestOnly(string sPassword) {
            // Wird von SourceCode\Source\Tests\UiTest\LocalDatabaseUitests.cs:RestoreDBWithCloudDBWithMerge verwendet
            Tracer.Info("  UITEST RestoreDBUnitTestOnly");
            // GetPushPara
            string FilePath = "";
            string FileId = "";
            string FileRev = "";
            DateTime LastUpdate = DateTime.MinValue;
            CloudProvider.ProviderTypes provider = CloudProvider.ProviderTypes.NoCloud;
            uint nNewSequenzes = 0;
            // The values read here are not used later; GetPushPara only acts as a gate before the
            // download.
            if (!databaseMapper.GetPushPara(ref FilePath, ref FileId, ref FileRev, ref LastUpdate, ref provider, ref nNewSequenzes)) { return false; }
            // Cloud DB holen
            byte[] cloudDB = await cloudRESTClient.downloadFile(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents);
            if (cloudDB == null) { return false; }
            if (!await cloudRESTClient.fileInfo(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents, "", true)) { return false; }
            UInt32 nReadingVersion, nCloudVersion;
            DateTime cloudLastUpdate; UInt32 cloudDBSequenz; UInt32 Seriennummer;
            DatabaseManager.enNutzung cloudNutzung;
            DatabaseManager.enDBState cloudDBState;
            // A ReadDBInfo failure is only logged. The method still goes on to store the cloud
            // file info, and none of the out values are used afterwards.
            if (!databaseMapper.ReadDBInfo(cloudDB, sPassword, 1, out nReadingVersion, out nCloudVersion, out cloudLastUpdate, out cloudDBSequenz, out Seriennummer, out cloudNutzung, out cloudDBState,
                CysaTia.App.databaseManager.getUserAccount(), CysaTia.App.databaseManager.deviceConfig.bAppDataSD, CysaTia.App.databaseManager.deviceConfig.PasswordStore)) {
                Tracer.Info("  UITEST RestoreDBUnitTestOnly failed");
            }
            // Storing the cloud id and revision as push parameters makes a later PullDBFromCloud
            // see the cloud copy as unchanged, unless local changes are counted.
            if (!databaseMapper.UpdatePushPara(cloudRESTClient.AktFileInfo.FileId, cloudRESTClient.AktFileInfo.FileRevision, cloudRESTClient.AktFileInfo.LastUpdate, cloudRESTClient.ProviderType)) { return false; }
            return true;
        }
        /// <summary>
        /// Both worker calls do nothing while CysaTia.App.workerCloud is null; PullDBFromCloud
        /// pairs them around its work.
        /// </summary>
        public void PauseWorkerCloud() { if (CysaTia.App.workerCloud != null) { CysaTia.App.workerCloud.RequestPause(); } }
        public void ContinueWorkerCloud() { if (CysaTia.App.workerCloud != null) { CysaTia.App.workerCloud.Continue(); } }
        /// <summary>
        /// Undoes the renames recorded in MergeMoveDataFiles.dat. Each record is split on ';' and
        /// the file named in field 4 is renamed back to the name in field 3. For example,
        /// "1;x;y;a.png;b.png" renames queueCloudUploadCache/b.png to a.png and the cloud Queue
        /// file b.png to a.png.
        /// </summary>
        protected async Task<bool> RollBackMergeFiles() {
            bool rc = true;
            string sMergeLogFile = databaseMapper.DBPath() + @"/MergeMoveDataFiles.dat";
            // No log file means no merge renames are pending, which counts as success.
            if (!File.Exists(sMergeLogFile)) { return true; }
            using (StreamReader InFile = new StreamReader(sMergeLogFile)) {
                string sRecord;
                while ((sRecord = InFile.ReadLine()) != null) {
                    string[] aParameter = sRecord.Split(new Char[] { ';' });
                    // A record needs at least five fields and a numeric first field. Otherwise
                    // int.Parse or the array index throws out of this method. The value 1 selects
                    // the queue cache and Queue folder, any other value the documents branch.
                    if (int.Parse(aParameter[0]) == 1) {
                        // ByRevision
                        string sFileImCache = GetDataPath() + @"/queueCloudUploadCache/" + aParameter[4];
                        string sFileImCacheNew = GetDataPath() + @"/queueCloudUploadCache/" + aParameter[3];
                        bool bImQueueUploadCache = false;
                        if (File.Exists(sFileImCache)) {
                            try {
                                File.Move(sFileImCache, sFileImCacheNew);
                                bImQueueUploadCache = true;
                            } catch (Exception e) {
                                Tracer.LogException(String.Format("RollBackMergeFiles  {0}->{1} failed", sFileImCache, sFileImCacheNew), e);
                                rc = false;
                            }
                        }
                        // A failed cloud move only changes rc when no local cache file was renamed
                        // for this record.
                        if (!await cloudRESTClient.moveFile(eAREST.KnownFiles.ByFilename, eAREST.KnownFiles.ByFilename, eAREST.Folders.Queue, eAREST.Folders.Queue, aParameter[4], aParameter[3])) {
                            if (!bImQueueUploadCache) {
                                rc = Tracer.Error(String.Format("RollBackMergeFiles Cloud {0}->{1} failed", aParameter[4], aParameter[3]));
                            }
                        }
                    } else {
                        // ByFilename
                        string sFileImDokumente = GetDataPath() + @"/dokumentes/" + aParameter[4];
                        string sFileImDokumenteNew = GetDataPath() + @"/dokumentes/" + aParameter[3];
                        if (File.Exists(sFileImDokumente)) {
                            try {
                                File.Move(sFileImDokumente, sFileImDokumenteNew);
                            } catch (Exception e) {
                                Tracer.LogException(String.Format("RollBackMergeFiles {0}->{1} failed", sFileImDokumente, sFileImDokumenteNew), e);
                                rc = false;
                            }
                        }
                        // Stamp images are keyed by fields 2 and 1 rather than the file names, and
                        // are also moved from the field 2 name back to the field 1 name.
                        string sPngImDokumente = GetDataPath() + String.Format(@"/docStamps/StampImage_{0}.dat", aParameter[2]);
                        string sPngImDokumenteNew = GetDataPath() + String.Format(@"/docStamps/StampImage_{0}.dat", aParameter[1]);
                        if (File.Exists(sPngImDokumente)) {
                            try {
                                File.Move(sPngImDokumente, sPngImDokumenteNew);
                            } catch (Exception e) {
                                Tracer.LogException(String.Format("RollBackMergeFiles DocStamp {0}->{1} failed", sPngImDokumente, sPngImDokumenteNew), e);
                                rc = false;
                            }
                        }
                        string sFileImCache = GetDataPath() + @"/cloudUploadCache/" + aParameter[4];
                        string sFileImCacheNew = GetDataPath() + @"/cloudUploadCache/" + aParameter[3];
                        bool bImQueueUploadCache = false;
                        if (File.Exists(sFileImCache)) {
                            try {
                                File.Move(sFileImCache, sFileImCacheNew);
                                bImQueueUploadCache = true;
                            } catch (Exception e) {
                                Tracer.LogException(String.Format("RollBackMergeFiles  {0}->{1} failed", sFileImCache, sFileImCacheNew), e);
                                rc = false;
                            }
                        }
                        if (!await cloudRESTClient.moveFile(eAREST.KnownFiles.ByFilename, eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, eAREST.Folders.Documents, aParameter[4], aParameter[3])) {
                            if (!bImQueueUploadCache) {
                                rc = Tracer.Error(String.Format("RollBackMergeFiles Cloud {0}->{1} failed", aParameter[4], aParameter[3]));
                            }
                        }
                    }
                }
            }
            // The log is deleted only when every record was rolled back without error. Otherwise
            // it stays in place and is processed again by the next call.
            if (rc) {
                File.Delete(sMergeLogFile);
                return true;
            } else {
                return false;
            }

        }

        /// <summary>
        /// Passing a provider skips GetPushPara. FileId, FileRev and nNewSequenzes then stay empty
        /// or zero, so the cloud file is normally treated as changed and downloaded and merged.
        /// </summary>
        public async Task<bool> PullDBFromCloud(bool IsLocked, CloudProvider.ProviderTypes provider = CloudProvider.ProviderTypes.NoCloud) {
            string FilePath = "";
            string FileId = "";
            string FileRev = "";
            DateTime LastUpdate = DateTime.MinValue;
            uint nNewSequenzes = 0;
            if (provider == CloudProvider.ProviderTypes.NoCloud) {
                if (!databaseMapper.GetPushPara(ref FilePath, ref FileId, ref FileRev, ref LastUpdate, ref provider, ref nNewSequenzes)) {
                    return false;
                }
                // Even after reading the stored parameters, a NoCloud provider means no cloud
                // target is configured.
                if (provider == CloudProvider.ProviderTypes.NoCloud) {
                    Tracer.Error("kein Cloudprovider konfiguriert");
                    return false;
                }
            }
            if (!await OpenCloudConnect(provider)) {
                return false;
            }

            bool bNeedToUnlock = false;
            // The lock is taken only when neither a pull nor a push already holds it, since a
            // caller such as the push path may own it. bNeedToUnlock records ownership so only the
            // acquirer releases it.
            if (!_DBLock.IsLockedBy(DBLock.LockedBy.PullDBFromCloud) && !_DBLock.IsLockedBy(DBLock.LockedBy.PushDBToCloud)) {
                // Ist der DBLock schon von der Funktion gesetzt worden, die den PullDBFromCloud aufruft ?
                if (!_DBLock.Lock(DBLock.LockedBy.PullDBFromCloud, 20000)) { ContinueWorkerCloud(); return false; }
                bNeedToUnlock = true;
            }
            // The worker stays paused from here until each exit path calls ContinueWorkerCloud.
            PauseWorkerCloud();

            // The last argument is true only when a stored FileId exists.
            bool rc = await cloudRESTClient.fileInfo(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents, "", !string.IsNullOrEmpty(FileId));
            if (!rc) {
                // Failure handling branches on LastErrorId. Unauthorized and NoInternetConnect
                // stop at once, NoDataFound checks whether the database must be uploaded, and any
                // other error is reported.
                if (cloudRESTClient.LastErrorId == eAREST.enError.Unauthorized) {
                    Tracer.Error("PullDBFromCloud Kein Zugriff Abbruch");
                    if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                    ContinueWorkerCloud();
                    return false;
                } else if (cloudRESTClient.LastErrorId == eAREST.enError.NoInternetConnect) {
                    if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                    ContinueWorkerCloud();
                    return cloudRESTClient.SetLastError(eAREST.enError.NoInternetConnect, "keine Internet Verbindung", "PullDBFromCloud", "", false);
                } else if (cloudRESTClient.LastErrorId == eAREST.enError.NoDataFound) {
                    // Die DB ist auf keinem Gerät gefunden worden.
                    // Das kann ein Kommunikationsproblem der CloudDatei mit der Datenbank am Server sein.
                    // Es kann aber auch sein, dass die Datenbank auf allen Geräten gelöscht wurde und durch Cloud LockMode überprüft wird, ob die Datenbank verloren gehen konnte.
                    string sDetails = "GetPushPara failed";
                    uint nNewSequenzes1 = 0;
                    if (databaseMapper.GetPushPara(ref FilePath, ref FileId, ref FileRev, ref LastUpdate, ref provider, ref nNewSequenzes1)) {
                        sDetails = String.Format("GetPushPara {0} {1} {2} FileId:{3}, FileRev:{4}", LastUpdate.ToString(), nNewSequenzes1, provider, FileId, FileRev);
                    }

                    // Prüfen ist DB lokal verloren gegangen ODER noch gar nicht initial hochgeladen worden.
                    // Falls ja muss die DB mit dem PushDBToCloud hochgeladen werden.
                    if (cloudLock.LockMode == CloudLock.CloudLockMode.Unkonwn) { rc = await cloudLock.ReadLock(true, null); }
                    // A moved cloud stops the pull. LastError gets the target from sCloudMovedTo,
                    // and only CloudMovedAndDeleted also sets LastErrorId to Umgezogen.
                    if (cloudLock.LockMode == CloudLock.CloudLockMode.CloudMovedAndDeleted || cloudLock.LockMode == CloudLock.CloudLockMode.CloudMoved
                    || cloudLock.LockMode == CloudLock.CloudLockMode.MoveCloudRunning) {
                        if (cloudLock.LockMode == CloudLock.CloudLockMode.CloudMovedAndDeleted) {
                            cloudRESTClient.LastErrorId = eAREST.enError.Umgezogen;
                        }
                        if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                        cloudRESTClient.LastError = cloudLock.sCloudMovedTo();
                        ContinueWorkerCloud();
                        Tracer.Info(String.Format("PullDBFromCloud cloudLock.LockMode: {0} {1}", cloudLock.LockMode, cloudRESTClient.LastError));
                        return false;
                    } else if (cloudLock.LockMode == CloudLock.CloudLockMode.NoLock
                    || cloudLock.isLockFromAktDevice() || cloudLock.SeitSec() > 1800 && (cloudLock.LockMode == CloudLock.CloudLockMode.PushDB || cloudLock.LockMode == CloudLock.CloudLockMode.PullDB)) {
                        // DB ist verloren gegangen und dieses Gerät ist das einzige Gerät, dass die DB noch hat.
                        // Bei Locks von anderen Geräte wird einfach weitergearbeitet. Dann wird im Fall des PullDB Fehlers synchronisiert.
                        Tracer.Error("PullDBFromCloud DB ist verloren gegangen. Start Push", sDetails);
                        // Reached when there is no lock, the lock is from this device, or a PushDB
                        // or PullDB lock is older than 1800 by SeitSec. && binds tighter than ||,
                        // so the age test only applies to those two modes. The push runs while the
                        // pull lock is still held.
                        bool rc2 = await PushDBToCloud(true, IsLocked);
                        if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                        ContinueWorkerCloud();
                        if (rc2) {
                            Tracer.Info("PullDBFromCloud DB war verloren gegangen. Jetzt OK", sDetails);
                            return true;
                        } else {
                            return Tracer.Error("PullDBFromCloud DB war verloren gegangen. PushDBToCloud failed");
                        }
                    } else if (string.IsNullOrEmpty(FileId) || LastUpdate == CysaTia.DatabaseMapper.LibDBNull()) {
                        // Ist die DB vielleicht nur nicht hochgeladen worden und jemand anderer hochlädt
                        Tracer.Info("PullDBFromCloud DB ist nicht hochgeladen. Start Push", sDetails);
                        // An empty stored FileId or a LastUpdate equal to LibDBNull means this
                        // device has no recorded upload, so an initial push is attempted.
                        bool rc2 = await PushDBToCloud(true, IsLocked);
                        if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                        ContinueWorkerCloud();
                        if (rc2) {
                            Tracer.Info("PullDBFromCloud DB war nicht hochgeladen. Jetzt OK", sDetails);
                            return true;
                        } else {
                            return Tracer.Error("PullDBFromCloud DB war nicht hochgeladen. PushDBToCloud failed");
                        }
                    } else {
                        // If none of the upload cases apply, the missing cloud file is reported as
                        // NoDataFound.
                        if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                        ContinueWorkerCloud();
                        return cloudRESTClient.SetLastError(eAREST.enError.NoDataFound, "Datenbank nicht gefunden", "PullDBFromCloud", sDetails, false);
                    }
                } else {
                    if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                    ContinueWorkerCloud();
                    return Tracer.Error("PullDBFromCloud " + cloudRESTClient.LastErrorId);
                }
            }
            // The cloud copy matches the stored id and revision. Local changes are then pushed;
            // otherwise the database is marked synchronized and nothing is downloaded.
            if (rc && cloudRESTClient.AktFileInfo.FileId == FileId && cloudRESTClient.AktFileInfo.FileRevision == FileRev) {
                if (nNewSequenzes > 0) {
                    Tracer.Info(String.Format("PullDBFromCloud hat unveränderte DB gefunden cloudRev{0} FileRev:{1}. Lokale DB hat {2} Änderungen. -> PushDBToCloud", cloudRESTClient.AktFileInfo.FileRevision, FileRev, nNewSequenzes));
                    bool rc2 = await PushDBToCloud(false, IsLocked);
                    if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                    ContinueWorkerCloud();
                    if (rc2) {
                        return true;
                    } else {
                        return Tracer.Error(String.Format("PullDBFromCloud hat unveränderte DB gefunden. Lokale DB hat {0} Änderungen. PushDBToCloud failed", nNewSequenzes));
                    }
                } else {
                    // SetDBIsSync runs before the lock is released, so the sync flag is set while
                    // the pull still owns the lock.
                    databaseMapper.SetDBIsSync();
                    if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
                    ContinueWorkerCloud();
                    // Kurze Logmeldung für die Recherche eines Abgleichproblems auf dem Androidtablet
                    Tracer.Info(String.Format("PullDBFromCloud DB ist synchron FileId:{0}, CloudFileId:{1}, FileRev:{2}, CloudFileRev:{3}, CloudLastUpdate:{4}",
                        FileId, cloudRESTClient.AktFileInfo.FileId, FileRev, cloudRESTClient.AktFileInfo.FileRevision, cloudRESTClient.AktFileInfo.LastUpdate));
                    return true;
                }
            }
            Tracer.Info("  PULL_DB_FROM_CLOUD");
            // Kurze Logmeldung für die Recherche eines Abgleichproblems auf dem Androidtablet
            string cloudFileId = cloudRESTClient.AktFileInfo.FileId;
            string cloudFileRevision = cloudRESTClient.AktFileInfo.FileRevision;
            DateTime cloudLastUpdate = cloudRESTClient.AktFileInfo.LastUpdate;
            Tracer.Info(String.Format("PullDBFromCloud FileId:{0}, CloudFileId:{1}, FileRev:{2}, CloudFileRev:{3}, CloudLastUpdate:{4}",
                FileId, cloudFileId, FileRev, cloudFileRevision, cloudLastUpdate));
            // downloadFile
            bool bNeedToUnlockCloud = false;
            // The cloud lock is taken only when none is set and is held just for the download. If
            // another lock mode is active, the download runs without taking one.
            if (cloudLock.LockMode == CloudLock.CloudLockMode.NoLock) {
                if (!await cloudLock.Lock(CloudLock.CloudLockMode.PullDB, null, "")) { if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); } ContinueWorkerCloud(); return Tracer.Error("PullDBFromCloud cloudLock failed"); }
                bNeedToUnlockCloud = true;
            }
            Byte[] cloudDB = await cloudRESTClient.downloadFile(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents);
            if (bNeedToUnlockCloud) { await cloudLock.Release(CloudLock.CloudLockMode.PullDB, null); }
            // A null download skips the merge, but the unlock, worker resume and OnUpdateData at
            // the end still run.
            if (cloudDB == null) { rc = false; }
            if (rc) {
                // PullDBFromCloud
                DatabaseManager.enMergeState mergeState = databaseMapper.MergeDB(cloudDB, cloudFileId, cloudFileRevision, cloudLastUpdate);
                // On a merge error, CloseMergeDB receives false and the file renames are undone.
                // rc is now false, so neither later branch runs.
                if (mergeState == DatabaseManager.enMergeState.Error) {
                    rc = false;
                    if (!databaseMapper.CloseMergeDB(mergeState, rc)) { Tracer.Error(String.Format("PullDBFromCloud CloseMergeDB failed mergeState:{0}, rc:{1}", mergeState, rc)); }
                    await RollBackMergeFiles();
                    Tracer.Error("MergeDB failed", String.Format("FileId:{0}, CloudFileId:{1}, FileRev:{2}, CloudFileRev:{3}, CloudLastUpdate:{4}",
                        FileId, cloudFileId, FileRev, cloudFileRevision, cloudLastUpdate));
                }
                // A merge that moved data files replays the logged renames forward, from the field
                // 3 name to the field 4 name. This is the reverse of RollBackMergeFiles, and local
                // and cloud names change together.
                if (mergeState == DatabaseManager.enMergeState.gemerged) {
                    // Mit dem Merge haben sich Dateien verändert, die nun hochgeladen werden müssen
                    string sMergeLogFile = databaseMapper.DBPath() + @"/MergeMoveDataFiles.dat";
                    using (StreamReader InFile = new StreamReader(sMergeLogFile)) {
                        string sRecord;
                        // The loop stops at the first failed record, leaving later records
                        // unapplied for RollBackMergeFiles to handle.
                        while ((sRecord = InFile.ReadLine()) != null && rc) {
                            string[] aParameter = sRecord.Split(new Char[] { ';' });
                            if (int.Parse(aParameter[0]) == 1) {
                                // ByRevision
                                string sFileImCache = GetDataPath() + @"/queueCloudUploadCache/" + aParameter[3];
                                string sFileImCacheNew = GetDataPath() + @"/queueCloudUploadCache/" + aParameter[4];
                                bool bImQueueUploadCache = false;
                                if (File.Exists(sFileImCache)) {
                                    try {
                                        File.Move(sFileImCache, sFileImCacheNew);
                                        bImQueueUploadCache = true;
                                    } catch (Exception e) {
                                        Tracer.LogException(String.Format("Merge queueCloudUploadCache {0}->{1} failed", sFileImCache, sFileImCacheNew), e);
                                        rc = false;
                                    }
                                }
                                // As in the rollback, a failed cloud move only counts as an error
                                // when the local queue cache file was not renamed.
                                if (!await cloudRESTClient.moveFile(eAREST.KnownFiles.ByFilename, eAREST.KnownFiles.ByFilename, eAREST.Folders.Queue, eAREST.Folders.Queue, aParameter[3], aParameter[4])) {
                                    if (!bImQueueUploadCache) {
                                        rc = Tracer.Error(String.Format("Merge Queue Cloud {0}->{1} failed. bImQueueUploadCache:{2}", aParameter[3], aParameter[4],bImQueueUploadCache));
                                    }
                                }
                            } else {
                                // ByFilename
                                string sFileImCache = GetDataPath() + @"/cloudUploadCache/" + aParameter[3];
                                string sFileImCacheNew = GetDataPath() + @"/cloudUploadCache/" + aParameter[4];
                                bool bImQueueUploadCache = false;
                                if (File.Exists(sFileImCache)) {
                                    try {
                                        File.Move(sFileImCache, sFileImCacheNew);
                                        bImQueueUploadCache = true;
                                    } catch (Exception e) {
                                        Tracer.LogException(String.Format("Merge cloudUploadCache {0}->{1} failed", sFileImCache, sFileImCacheNew), e);
                                        rc = false;
                                    }
                                }
                                if (!await cloudRESTClient.moveFile(eAREST.KnownFiles.ByFilename, eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, eAREST.Folders.Documents, aParameter[3], aParameter[4])) {
                                    if (!bImQueueUploadCache) {
                                        rc = Tracer.Error(String.Format("Merge Cloud {0}->{1} failed. bImUploadCache:{2}", aParameter[3], aParameter[4], bImQueueUploadCache));
                                    }
                                }
                            }
                        }
                    }
                    // CloseMergeDB receives the outcome of the renames. Its own failure also turns
                    // the whole pull into a failure.
                    if (!databaseMapper.CloseMergeDB(mergeState, rc)) {
                        Tracer.Error(String.Format("PullDBFromCloud CloseMergeDB failed mergeState:{0}, rc:{1}", mergeState, rc));
                        rc = false;
                    }
                    // On failure the renames are undone and the log stays until the rollback
                    // succeeds. On success the log is deleted and the merged database is pushed as
                    // a non-initial push.
                    if (!rc) {
                        await RollBackMergeFiles();
                    } else {
                        File.Delete(sMergeLogFile);
                        if (!await PushDBToCloud(false, IsLocked)) { rc = false; }
                    }
                } else if (rc) {
                    Tracer.Info("PullDBFromCloud MergeDB SetLastUpdateCloud");
                    if (!databaseMapper.UpdatePushPara(cloudFileId, cloudFileRevision, cloudLastUpdate, provider)) { rc = false; }
                }
            }
            // The final cleanup runs for every outcome after the download. OnUpdateData is raised
            // even when rc is false.
            if (bNeedToUnlock) { _DBLock.UnLock(DBLock.LockedBy.PullDBFromCloud); }
            ContinueWorkerCloud();
            OnUpdateData(new UpdateDataEventArgs());
            Tracer.Info("  PULL_DB_FROM_CLOUD EXIT rc:" + rc.ToString());
            return rc;
        }
        /// <summary>
        /// Uploads one local file under its own file name, to the Queue folder when ToQueue is set
        /// and otherwise to Documents.
        /// </summary>
        public async Task<bool> PushFileToCloud(string filePath, bool ToQueue) {
            // filePath .../queueCloudUploadCache/0085bf838b1f0d7a1ebe3b05005222b62eb08ec2914ddaf3b6abd5ad8d381951.png
            // upload from BLAU device
            if (!await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud)) {
                return false;
            }

            // Only the file name is kept, so the cloud name equals the local name without its
            // directory.
            string filename = Path.GetFileName(filePath);
            Byte[] data;
            try {
                using (FileStream FileStream1 = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
                    using (BinaryReader br = new BinaryReader(FileStream1)) {
                        data = new Byte[FileStream1.Length];
                        // As in the database push, the file is read into one buffer in a single
                        // Read call; only IOException is turned into a false result.
                        br.Read(data, 0, Convert.ToInt32(FileStream1.Length));
                    }
                };
            } catch (IOException exp) {
                return Tracer.Error(String.Format("PushFileToCloud Open File {0} failed. {1}", filePath, exp.Message));
            }
            return await cloudRESTClient.uploadFile(data, eAREST.KnownFiles.ByFilename, ToQueue ? eAREST.Folders.Queue : eAREST.Folders.Documents, filename);
        }
        public async Task<bool> DeleteFileInCloud(string filePath) {
            // filePath Plus Document filename ... .dokutPlugin
            // delete from BLAU device
            if (!await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud)) {
                return false;
            }
            // The local file does not hold the document; its text content is used as the cloud
            // file name to delete in Documents.
            try {
                // DEL
                string filename = File.ReadAllText(filePath);
                return await cloudRESTClient.deleteFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, filename);
            } catch (IOException exp) {
                return Tracer.Error(String.Format("DeleteFileInCloud File {0} failed. {1}", filePath, exp.Message));
            }
        }
        /// <summary>
        /// Es wird ein Document in GetMemoryDocument verwendet und muss per REST von Cloud geholt werden
        /// </summary>
        /// <param name="AccessKey">wie anderswo FileId</param>
        /// <returns></returns>
        public async Task<bool> PullFileFromCloud(UInt32 AccessKey) {
            //  Document fileId ist cloud IndexDocument to download
            string sFilename = databaseMapper.GetDocFilename(AccessKey);
            if (!await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud)) { Tracer.Error("PullFileFromCloud OpenCloudConnect()"); return false; }
            Byte[] data = await cloudRESTClient.downloadFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, sFilename);
            if (data == null) { Tracer.Error("PullFileFromCloud cloudRESTClient.downloadFile data == null"); return false; }
            if (!CysaTia.App.imageManager.LoadMemoryDocument(AccessKey, data)) { Tracer.Error("PullFileFromCloud LoadMemoryDocument"); return false; };
            return true;
        }

        #region Lizenz
        /// <summary>
        /// The license members forward to databaseMapper with the same arguments; of these, only
        /// RegisterLizenz takes _DBLock.
        /// </summary>
        public bool GetLizenz(ref UInt32 CustomerId, ref UInt32 Seriennummer, ref UInt32 LizenzTyp, ref DateTime nLizenzAblauf/*19781231235959*/, ref UInt32 LizenzOption) {
            return databaseMapper.GetLizenz(ref CustomerId, ref Seriennummer, ref LizenzTyp, ref nLizenzAblauf, ref LizenzOption);
        }

        public bool GetLizenzStatus(ref UInt32 nStatus, ref UInt32 nZumDate) {
            return databaseMapper.GetLizenzStatus(ref nStatus, ref nZumDate);
        }

        public UInt32 GetLizenzOption() {
            return databaseMapper.GetLizenzOption();
        }

        public bool SetLizenzOption(UInt32 LizenzOption, bool bAdd) {
            return databaseMapper.SetLizenzOption(LizenzOption, bAdd);
        }
        /// <summary>
        /// DM_LIZENZ_OPTION "Esigna,TryBlau,TryBlauEnd,TryExport,TryConvert"
        /// </summary>
        /// <param name="enLizenzOption"></param>
        /// <param name="checkOnly"></param>
        /// <returns></returns>
        public int GetLizenzOptionTry(uint enLizenzOption, bool checkOnly) {
            return databaseMapper.GetLizenzOptionTry(enLizenzOption, checkOnly);
        }
        public string GetLizenzSignatur(UInt32 nAction) {
            return databaseMapper.GetLizenzSignatur(nAction);
        }

        public string GetLizenzRequestData(DateTime StartDatum, UInt32 Produkt, UInt32 nStatus) {
            return databaseMapper.GetLizenzRequestData(StartDatum, Produkt, nStatus);
        }
        /// <summary>
        /// Reads the license through CysaTia.App.databaseManager and writes customer id, serial
        /// number, type and expiry to the registry. The license option that was read is not passed
        /// on.
        /// </summary>
        public bool WriteLizenzToRegistryOnDemand() {
            UInt32 CustomerId = 0, Seriennummer = 0;
            UInt32 LizenzTyp = 0, LizenzOption = 0;
            DateTime LizenzAblauf = DateTime.MinValue;
            if (!CysaTia.App.databaseManager.GetLizenz(ref CustomerId, ref Seriennummer, ref LizenzTyp, ref LizenzAblauf, ref LizenzOption)) {
                return Tracer.Error("RefreshLizenz libGetLizenz returned false");
            }
            return databaseMapper.WriteLizenzToRegistry(CustomerId, Seriennummer, LizenzTyp, LizenzAblauf);
        }

        public bool RegisterLizenz(UInt32 CustomerId, UInt32 Seriennummer, UInt32 LizenzTyp, DateTime LizenzAblauf, UInt32 LizenzOption) {
            // Registration runs under the RegisterLizenz lock with timeout 20000. If the lock
            // cannot be taken, false is returned without calling the mapper.
            if (!_DBLock.Lock(DBLock.LockedBy.RegisterLizenz, 20000)) { return false; }
            bool rc = databaseMapper.RegisterLizenz(CustomerId, Seriennummer, LizenzTyp, LizenzAblauf, LizenzOption);
            _DBLock.UnLock(DBLock.LockedBy.RegisterLizenz);
            return rc;
        }

        #endregion

        public int GetToken(string s1 = "", string s2 = "", string s3 = "") {
            return databaseMapper.GetToken(s1, s2, s3);
        }

        public int AddDokuType(String sDokuType) {
            // 0 is returned when the AddDokTyp lock cannot be taken, the same value the caller
            // sees if AddDokuTyp itself returns 0.
            if (!_DBLock.Lock(DBLock.LockedBy.AddDokTyp, 20000)) { return 0; }
            int rc = databaseMapper.AddDokuTyp(sDokuType);
            _DBLock.UnLock(DBLock.LockedBy.AddDokTyp);
            return rc;
        }
        /// <summary>
        /// Unlike AddDokuType, the read takes no lock.
        /// </summary>
        public string GetDokuType(int DokuTypeId, ref uint Dokumente) {
            return databaseMapper.GetDokuTyp(DokuTypeId, ref Dokumente);
        }
    }
}
