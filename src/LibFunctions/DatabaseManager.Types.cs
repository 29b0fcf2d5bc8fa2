/*
 * Holds the types that DatabaseManager uses for consistency checks, database locking and cloud
 * synchronisation, along with a few methods that mostly pass work on to databaseMapper or the
 * cloud REST client. CheckerLog gathers the lines, error and warning counts and missing file names
 * of one check run, and reports them to the trace and AppCenterManager at the end. DBLock is an
 * in-process owner flag that callers take before database work and clear afterwards. CloudLock
 * reads and writes a semicolon-separated lock file in the cloud: ReadLock fills its fields, and
 * Lock, Release, NewProvider and sCloudMovedTo work on what the last read stored.
 */
using CysaTia.UserConnectService;
using LibFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.Drawing.Imaging;
using Vellaza;
using CysaTia;

namespace LibFunctions
{
  public partial class DatabaseManager
    {
        /// <summary>
        /// Line separator that CheckerLog adds after each log line and that CloudLock uses in its
        /// trace output for lock-file mismatches.
        /// </summary>
        public static string NewLine = "\n";
        private static readonly string ScannedPagesFolder = "scannedPages";
        private static readonly string AktDokuPagesFolder = "aktDokuPages";

        /// <summary>
        /// Gathers the output of one check or recovery run in memory, counts errors and warnings,
        /// and remembers the files reported through Error(uint, ...) so that recovery code can look
        /// them up later.
        /// </summary>
        public class CheckerLog
        {
            private string _sTitle;
            private bool _bRestart;
            private string sLog;
            private int nErrors;
            private int nWarnings;
            private bool bWriteToTrace = true;
            /// <summary>
            /// Filled only by Error(uint, string, string) and emptied only by FileRecovered; Start
            /// leaves it untouched, so names carry over between runs on the same instance.
            /// </summary>
            private List<String> aMissingDocFiles = new List<String>();

            /// <summary>
            /// With writeToTrace false, lines still go into sLog but only error lines reach the
            /// tracer, through the Tracer.Error branch in Error(string).
            /// </summary>
            public CheckerLog(bool writeToTrace=true)
            {
                sLog = "";
                nErrors = 0;
                nWarnings = 0;
                _sTitle = "";
                _bRestart = false;
                bWriteToTrace = writeToTrace;
            }
            /// <summary>
            /// Every public logging method goes through here, so sLog always holds the complete
            /// text that SendProt, SendProtRecover and WriteToFile send on or save.
            /// </summary>
            protected void Write(string sMsg)
            {
                if (bWriteToTrace)
                {
                    Tracer.Info(sMsg);
                }
                sLog += sMsg + DatabaseManager.NewLine;
            }

            public void SetRestart()
            {
                _bRestart = true;
            }

            /// <summary>
            /// Resets the counters, the title and the restart flag for a new run, but keeps sLog
            /// and aMissingDocFiles, so several runs on one instance add up in the same log.
            /// </summary>
            public void Start(string sTitle)
            {
                nErrors = 0;
                nWarnings = 0;
                _sTitle = sTitle;
                _bRestart = false;
                Write("*** START " + _sTitle);
            }
            /// <summary>
            /// Besides logging, records sFilename so that NeedToRecover and FileRecovered can track
            /// it; a duplicate filename is stored again as a second entry.
            /// </summary>
            public void Error(uint AccessKey, string sFilename, String sMsg)
            {
                aMissingDocFiles.Add(sFilename);
                Write(String.Format("**** CHECK ERROR AccessKey {0} {1} {2}", AccessKey, sFilename, sMsg));
                nErrors++;
            }
            public void Warning(string sMsg)
            {
                Write("WARNING " + sMsg);
                nWarnings++;
            }
            public void Warning(uint AccessKey, string sMsg)
            {
                Write(String.Format("WARNING AccessKey {0} {1}", AccessKey, sMsg));
                nWarnings++;
            }

            public void Info(uint AccessKey, string sMsg)
            {
                Write(String.Format("AccessKey {0} {1}", AccessKey, sMsg));
            }

            public void Info(string sMsg)
            {
                Write(sMsg);
            }
            public void InfoOK(string sInfo)
            {
                Write(String.Format("OK \t{0}", sInfo));
            }
            /// <summary>
            /// Without the trace branch below, an error would reach the tracer only when
            /// bWriteToTrace is set; with it, each error line is traced exactly once, either
            /// through Write or through Tracer.Error.
            /// </summary>
            public void Error(string sMsg)
            {
                string msg = String.Format("ERROR \t{0}", sMsg);

                Write(msg);
                if (!bWriteToTrace)
                {
                    Tracer.Error(msg);
                }
                nErrors++;
            }

            /// <summary>
            /// Works like a one-shot flag: it returns true only if errors were counted, and it
            /// clears the error count, so a second call returns false until Error is called again.
            /// </summary>
            public bool bNeedRecover()
            {
                if (nErrors == 0)
                    return false;
                nErrors = 0;
                return true;
            }
            
            public int CountErrors()
            {
                return nErrors;
            }

            /// <summary>
            /// Matches without regard to case, so "A.pdf" finds a stored "a.pdf".
            /// </summary>
            public bool NeedToRecover(String sFilename)
            {
                
                return aMissingDocFiles.Find(s => s.Equals(sFilename, StringComparison.OrdinalIgnoreCase)) != null;
            }

            /// <summary>
            /// List.Remove compares with ordinal, case-sensitive string equality and removes only
            /// the first matching entry, so the name must be spelled exactly as it was passed to
            /// Error.
            /// </summary>
            public bool FileRecovered(String sFilename)
            {
                return aMissingDocFiles.Remove(sFilename);
            }

            /// <summary>
            /// Adds summary lines to the log, builds a one-line state from the title, sends the
            /// whole log to AppCenterManager as an exception in every case, and returns true only
            /// when no errors were counted. Example: title "Check" with 2 warnings and 0 errors
            /// gives the state "Check erfolgreich beendet", and the log gains a warnings line and a
            /// success line.
            /// </summary>
            public bool SendProt()
            {
                string state = _sTitle + " erfolgreich beendet";
                if (nWarnings != 0)
                {
                    // The warnings line is written before the error or success line, so both can
                    // show up in one protocol.
                    Info(String.Format("{0} mit {1} Warnings beendet", _sTitle, nWarnings));

                }
                if (nErrors != 0)
                {
                    state = _sTitle + " fehlerhaft beendet";
                    Info(String.Format("{0} mit {1} Fehlern beendet", _sTitle, nErrors));
                }
                else
                    Info(_sTitle + " erfolgreich beendet");

                // The suffix appears only after SetRestart was called following the last Start,
                // because Start clears the flag.
                if (_bRestart)
                    state += " Restarted";

                Tracer.Info(sLog);
                
                // The full log travels as the exception detail, so the message given to
                // AppCenterManager is the short state.
                AppCenterManager.TrackException(new VellazaException(state, sLog));

                Tracer.Info(state);

                return nErrors == 0;
            }

            /// <summary>
            /// Overwrites any existing file at sFilePath with the complete log gathered so far.
            /// </summary>
            public void WriteToFile(string sFilePath)
            {
                string logFile = sFilePath;
                File.WriteAllText(logFile, sLog);
            }

            /// <summary>
            /// Picks the state in a fixed order: if files are still missing, the run counts as
            /// failed no matter how many errors there were; otherwise it counts as failed only if
            /// errors were counted. Example: 3 errors and 1 missing file give "nicht alle Dokumente
            /// zurückgerettet".
            /// </summary>
            public void SendProtRecover(bool SendToAppcenter = true)
            {
                string state = "Rückrettung erfolgreich";

                if (aMissingDocFiles.Count > 0)
                {
                    Info(String.Format("{0} Fehler. {1} Dokumente nicht zurück gerettet", nErrors, aMissingDocFiles.Count));

                    state = "Rückrettung fehlerhaft, nicht alle Dokumente zurückgerettet";
                }
                else if (nErrors > 0)
                {
                    Info(String.Format("{0} Fehler, alle Dokumente zurückgerettet", nErrors, aMissingDocFiles.Count));
                    state = "Rückrettung fehlerhaft, alle Dokumente zurückgerettet";
                }
                
                VellazaException e = new VellazaException(String.Format("CheckStartup: {0}", state),
                    sLog);
                Tracer.Info(String.Format("CheckStartup: {0}", state));
                Tracer.Info(sLog);
                // The trace output above is written in every case; only the upload to
                // AppCenterManager depends on the flag.
                if (SendToAppcenter)
                {
                    AppCenterManager.TrackException(e);
                }

            }
        }

        /// <summary>
        /// Values run from 0 in the order given, so inserting a member in the middle changes the
        /// numbers of all members after it.
        /// </summary>
        public enum OpenDBError : int
        {
            NoError = 0,            //keine Fehler
            VolltextNoData,         //VolltextDB fehlt
            KeystoreLost,           //Pw-Vergessen
            VersionTooOld,          //Version zu alt
            BetaExpired,            //BetaVersion abgelaufen 
            TestversionExpired,     //Testlizenz abgelaufen
            AboExpired,             //Abo abgelaufen
            LizenzError,            //Fehler bei der Lizenzabfrage
            GeneralError,
            LizenzRefreshed
        };


        /// <summary>
        /// Returns true when the document reader is switched off, so callers see "nothing to abort"
        /// as success.
        /// </summary>
        public bool AbortAnalyzePages()
        {
            if (!deviceConfig.BelegLeserActive)
            {
                return true;
            }
            return databaseMapper.AbortAnalyzePages();
        }

        /// <summary>
        /// Queues analysis for each cached page, numbered from 1 up to and including nPages. An
        /// exception on any page is logged, and the pages after it are not started.
        /// </summary>
        public void StartAnalyzePagesInCache()
        {
            try
            {

                if (!deviceConfig.BelegLeserActive)
                {
                   return;
                }

                var nPages = CysaTia.App.imageManager.nPages();
                for (uint i = 1; i <= nPages; i++)
                {
                    StartAnalyzePage(i);
                }

            } catch (Exception ex)
            {
                Tracer.LogException("DatabaseManager StartAnalyzePagesInCache", ex);
            }
        }

        public async Task<bool> SendInstalled()
        {
            var service = new CysaTia.UserConnectService.UserConnectService();
            databaseMapper.GetInstalledData();
            return false;
        }

        public bool CheckIban(string iban)
        {
            return databaseMapper.CheckIban(iban);
        }

        public bool SearchAutofill(string sBezeichung, UInt32 Flags)
        {
            return databaseMapper.SearchAutofill(sBezeichung, Flags);
        }

        public bool SearchAutofillAbort()
        {
            return databaseMapper.SearchAutofillAbort();
        }

        public enum RepairMode : int
        {
            no = 0,
            Full,
            NoCloudUpload
        }

        public DocInfo ReadVellazaPDFInfo(String sFilename, UInt32 mode = 0)
        {
            return databaseMapper.ReadVellazaPDFInfo(sFilename, mode);
        }

        /// <summary>
        /// Empties the Documents, Queue and Database folders of the given cloud in that order and
        /// stops at the first failure, so the folders after a failing one are left as they are. The
        /// dialog is shown at the start but is not closed here.
        /// </summary>
        public async Task<bool> EmptyCloud(Vellaza.ProgressDialog pd, eAREST RESTClient, String sHeaderFormat, bool ShowOutput )
        {
            
            pd?.Show();

            if (RESTClient == null)
            {
                return Tracer.Error("EmptyCloud RESTClient == null");
            }
            int nSchritt = 1;
            Tracer.Info(String.Format("EmptyCloud {0}", RESTClient.sCloudIdent()));
            // sHeaderFormat goes to String.Format with the step number, so a caller-supplied "{0}"
            // placeholder shows step 1, 2 or 3 for the three folders.
            sHeaderFormat += "alte Dateien in neuer Cloud löschen";
            
            
            if (ShowOutput)
            {
                   pd?.updateText(String.Format(sHeaderFormat, nSchritt++));
            }

            if (!await RESTClient.EmptyFolder(eAREST.Folders.Documents))
            {
                return Tracer.Error("EmptyCloud Documents failed");
            }
            if (ShowOutput)
            {
                   pd?.updateText(String.Format(sHeaderFormat, nSchritt++));
            }

            if (!await RESTClient.EmptyFolder(eAREST.Folders.Queue))
            {
                return Tracer.Error("EmptyCloud Queue failed");
            }
            if (ShowOutput)
            {
                    pd?.updateText(String.Format(sHeaderFormat, nSchritt++));
                    
            }

            // Only the Database folder is emptied with the extra flag set.
            if (!await RESTClient.EmptyFolder(eAREST.Folders.Database, true))
            {
                return Tracer.Error("EmptyCloud Database failed");
            }

            return true;
        }

        /// <summary>
        /// Cooperative lock inside the process: the owner is stored as a LockedBy value guarded by
        /// lockObject, and a request succeeds when the lock is free or already held by the same
        /// LockedBy value.
        /// </summary>
        public class DBLock
        {
            Object lockObject = new Object();
            /// <summary>
            /// Set each time Lock succeeds and not cleared by UnLock, so after unlocking it still
            /// shows when the last lock was taken.
            /// </summary>
            public DateTime timeStampLockSet;

            public enum LockedBy : int
            {
                NotLocked = 0,
                PullDBFromCloud, 
                AddRow, 
                UpdateRow, 
                ReadHistroy,
                GetStatusData,
                AdressAddRow, 
                AdressUpdateRow,
                AddTag,
                UpdateTag,
                AddDokTyp,
                UpdateDokTyp,
                AddRowFromQueue,
                InQueueRemove,
                DeleteDocument,
                AddToQueue,
                Search,
                Fetch,
                PushDBToCloud,
                RemoveTag, 
                RemoveDokTyp,
                UpdateDynContent,
                GetDynContent,
                DynContentShown,
                RegisterLizenz,
                SetLizenzValid,
            }
            protected LockedBy lockedBy = LockedBy.NotLocked;

            /// <summary>
            /// Reads the owner under lockObject and traces the comparison on every call.
            /// </summary>
            public bool IsLockedBy(LockedBy By)
            {
                lock (lockObject)
                {
                    Tracer.Info(String.Format("DBLock IsLockedBy {0} {1}=={2}", lockedBy, By, lockedBy == By));
                    return (lockedBy == By);
                }
            }

            /// <summary>
            /// Polls every 100 ms. Attempts are nTimeout / 100 + 1, because the do-while checks
            /// before decrementing; with the default 20000 ms that is 201 attempts, about 20.1 s,
            /// before it returns false. A timeout below 100 gives a single attempt.
            /// </summary>
            public bool Lock(LockedBy By, int nTimeout = 20000)
            {
                DateTime start = DateTime.Now;

                Tracer.Info("DBLock Try lock " + By.ToString());
                int nRetries = nTimeout / 100;
                // Taken before the loop without holding lockObject, so the trace shows the owner
                // at the time of the first attempt.
                LockedBy oldLock = lockedBy;

                do
                {
                    lock (lockObject)
                    {
                        if (lockedBy == LockedBy.NotLocked || lockedBy == By)
                        {
                            TimeSpan ts = DateTime.Now - start;
                            // nRetries falls below its start value only after at least one failed
                            // attempt, so the wait event is sent only when the caller really had
                            // to wait.
                            if (nRetries < nTimeout / 100)
                            {
                                AppCenterManager.TrackEvent("DBLock wait for " + lockedBy.ToString(), ts.TotalSeconds);
                            }

                            Tracer.Info(String.Format("DBLock locked {0} wait for {1} {2}, Delay:{3}, nRetries:{4}", By,
                                oldLock, timeStampLockSet, ts.Milliseconds, nRetries));
                            timeStampLockSet = DateTime.Now;
                            lockedBy = By;
                            return true;
                        }
                    }
                    // The sleep runs outside the lock statement, so other threads can call UnLock
                    // while this one waits.
                    System.Threading.Thread.Sleep(100);
                }
                while (nRetries-- > 0);

                Tracer.Error(String.Format("DBLock Lock:{0} Timeout:{1} LockedBy:{2}", By, nTimeout, lockedBy));
                return false;
            }

            /// <summary>
            /// Clears the owner even when By does not match the current owner; the mismatch is only
            /// logged as an error.
            /// </summary>
            public void UnLock(LockedBy By)
            {
                lock (lockObject)
                {
                    if (lockedBy != By)
                    {
                        Tracer.Error(String.Format("DBLock UnLock {0} no valid Lock {1}", By, lockedBy));
                    }
                    else
                        Tracer.Info(String.Format("DBLock UnLock {0}", By));
                    lockedBy = LockedBy.NotLocked;
                }
                Tracer.Info("UnLocked " + By.ToString());
            }
        }

        public enum enSyncState : int  
        {
            noSync,
            SyncStart,
            SyncActive,
            SyncError,
            SyncReady,
            SyncErrorWait,
            SyncDelayed,
            SyncErrorNoAuth,
            SyncErrorUmgezogen
        }

        /// <summary>
        /// Models the shared lock file in the cloud. The file content is "mode;UTC
        /// timestamp;device;user;additional info", and fields past index 4 exist only when the
        /// additional info contains semicolons itself. ReadLock fills the public fields from the
        /// file, and the other members read those fields.
        /// </summary>
        public class CloudLock
        {
            /// <summary>
            /// The numbers are fixed because Lock writes (int)Mode into the file and ReadLock casts
            /// the number it reads back to this type; changing a number changes how existing lock
            /// files are read.
            /// </summary>
            public enum CloudLockMode : int
            {
                Unkonwn = 0, 
                NoLock = 1,
                MoveCloudRunning = 2,
                CloudMoved = 3,
                CloudMovedAndDeleted = 4,
                Error = 5,
                PushDB = 6,  //from Device where DB was touched (Save/Réset
                PullDB = 7
           };
            public CloudLockMode LockMode;
            public DateTime Timestamp;
            public string sDevice;
            public string sUser;

            public string sFilenameLockCloudFile;
            protected string sData;
            /// <summary>
            /// The last file content split at ';'. It is set only when ReadLock gets data, so
            /// NewProvider and sCloudMovedTo need an earlier successful read of an existing file.
            /// </summary>
            protected string[] aData;

            /// <summary>
            /// File revision from the last ReadLock, empty when no file was found; Lock passes it
            /// to WriteLockFile and Release passes it to DeleteLockFile.
            /// </summary>
            public string sReadVersion;

            public enum enError : int
            {
                NoError = 0,
                NoRestClient,
                DataNotValid,
                RestClientError
            }
            public enError LastErrorId;
            public String LastError;

            public CloudLock()
            {
                eAREST tmpRestClient;  // nur wegen KnownFileName
                tmpRestClient = new eARESTOneDrive();

                // The name comes from a OneDrive client whatever cloud provider is actually in
                // use.
                sFilenameLockCloudFile = tmpRestClient.KnownFileName(eAREST.KnownFiles.LockFile);
            }

            public string LocalTimestamp()
            {
                return Timestamp.ToLocalTime().ToString();
            }

            /// <summary>
            /// Stores the error id and text for the caller and returns whatever Tracer.Error
            /// returns.
            /// </summary>
            protected Boolean SetError(enError Error, string sError)
            {
                LastErrorId = Error;
                LastError = String.Format("CloudLock Error {0} {1}", Error, sError);
                return Tracer.Error(LastError);
            }

            /// <summary>
            /// Used by ReadLock when a field fails parsing; the message includes the whole raw line
            /// held in the field sData.
            /// </summary>
            protected Boolean SetDataError(string sPara, string sValue)
            {
                LastErrorId = enError.DataNotValid;
                LastError = String.Format(String.Format("CloudLock DataError {0}:{1} {2}",sPara, sValue, sData));
                return Tracer.Error(LastError);
            }

            /// <summary>
            /// Tries to take the cloud lock for Mode: it reads the current file, decides whether an
            /// existing lock may be replaced, writes the new content and checks it by reading it
            /// back. The loop starts over when another writer got in between. On success it stores
            /// Mode in LockMode; it gives up after about 100 one-second waits on a foreign lock.
            /// </summary>
            public async Task<bool> Lock(CloudLockMode Mode, eAREST RESTClient = null, string sAddintionInfo = "")
            {
                Tracer.Info(String.Format("CloudLock Lock {0} -> {1}", LockMode, Mode));

                // A PullDB after this instance's own PushDB lock needs no new write, so it counts
                // as success without any cloud access.
                if (LockMode == CloudLockMode.PushDB && Mode == CloudLockMode.PullDB)
                {  // gleiche Bereichs daten schon da ...
                    Tracer.Info(String.Format("CloudLock Lock {0} -> {1} keine neuer Upload", LockMode, Mode));

                    return true;  // nix mehr ...
                }



                if (RESTClient == null)
                {
                    RESTClient = App.databaseManager.cloudRESTClient;
                }
                if (RESTClient == null)
                {
                    return SetError(enError.NoRestClient, "Write");
                }

                
                // Counts the one-second waits on a foreign lock; the post-decrement allows 100
                // waits, and the 101st blocked read returns false.
                int bRetries = 100;
                 Boolean bReleased = false;
                bool bNewLockedFromOther = false;
                // This local hides the field sData, so the field keeps the text read by ReadLock
                // while this variable holds the text being written.
                String sData;

                while (true)
                {
                    sReadVersion = "";
                    bNewLockedFromOther = false;
                    bReleased = false;

                    // Reads with AutoUnlock false; on every path that finds a lock, UnlockLockFile
                    // is called before any waiting or writing.
                    if (!await ReadLock(false, RESTClient))
                    {
                        Tracer.Error("CloudLock Lock ReadLock failed");
                        await RESTClient.UnlockLockFile();
                        LockMode = CloudLockMode.Error;
                        return false;
                    }
                    if (LockMode != CloudLockMode.NoLock)
                    {  // we can or need to overwrite this lock?
                        await RESTClient.UnlockLockFile();

                        // A cloud marked as moved and deleted is never locked again.
                        if (LockMode == CloudLockMode.CloudMovedAndDeleted)
                        {
                            return Tracer.Error("CloudLock Try to Lock CloudMovedAndDeleted");
                        }

                        bool bDeviceEqual = sDevice.Equals(App.databaseManager.getDevice(), StringComparison.OrdinalIgnoreCase);
                        bool bUserEqual = sUser.Equals(App.databaseManager.getUserAccount(), StringComparison.OrdinalIgnoreCase);

                        // A lock left by the same device and user is always released. The handover
                        // MoveCloudRunning -> CloudMoved and CloudMoved -> CloudMovedAndDeleted is
                        // the expected case; any other case is still released but logged, as an
                        // error unless it is the same mode and not a PushDB older than 30 seconds.
                        if (bDeviceEqual && bUserEqual)
                        {  // from this device and user, only some checks
                            if (LockMode == CloudLockMode.MoveCloudRunning && Mode == CloudLockMode.CloudMoved ||
                            LockMode == CloudLockMode.CloudMoved && Mode == CloudLockMode.CloudMovedAndDeleted)
                            {
                                bReleased = true;
                            }
                            else
                            {
                                if (LockMode == Mode)
                                {
                                    TimeSpan td2 = DateTime.UtcNow - Timestamp;
                                    if (LockMode == CloudLockMode.PushDB && td2.TotalSeconds > 30)
                                    {
                                        Tracer.Error("CloudLock Blocked OwnLock Releases. Equal Mode" + Mode.ToString());
                                    }
                                    else
                                    {
                                        Tracer.Info("CloudLock Locked by PushDB & Merge. dt:" + td2.TotalSeconds.ToString());
                                    }
                                }
                                else
                                {

                                    Tracer.Error(String.Format("CloudLock Blocked OwnLock Releases. Old:{0} New:{1}", LockMode, Mode));
                                }
                                bReleased = true;
                            }

                        }

                        // A lock from another device or user is taken over once it is older than
                        // 180 minutes, measured from the UTC timestamp in the file.
                        TimeSpan td = DateTime.UtcNow - Timestamp;
                        if (!bReleased && td.TotalMinutes > 180)
                        {
                            Tracer.Error(String.Format("CloudLock Blocked Releases by Timeout {0}. DeviceEqual:{1}, UserEqual{2}, Old:{3} New:{4}", td.TotalMinutes, bDeviceEqual, bUserEqual,  LockMode, Mode));
                            bReleased = true;
                        }

                        if (!bReleased)
                        {
                            if (bRetries-- <= 0)
                            {
                                Dictionary <string, string> args = new Dictionary<string, string>();
                                args.Add("CloudLock not bReleased LockDauer", td.TotalMinutes.ToString());
                                args.Add("CloudLock not bReleased OldLock", LockMode.ToString());
                                args.Add("CloudLock not bReleased NewLock", Mode.ToString());
                                AppCenterManager.TrackEvent("CloudLock blocked", args);
                                
                                return false;
                            }
                            else
                            {
                                // Thread.Sleep blocks the calling thread for the full second even
                                // though the method is async.
                                System.Threading.Thread.Sleep(1000);
                                continue;
                            }
                        }
                    }
                    if (LockMode == CloudLockMode.NoLock || bReleased)
                    {
                        Dictionary<string, string> args = new Dictionary<string, string>();
                        if (LockMode != CloudLockMode.NoLock)
                        {
                            TimeSpan td = DateTime.UtcNow - Timestamp;
                            args.Add("CloudLock LockDauer", td.TotalMinutes.ToString());
                        }
                        args.Add("CloudLock OldLock", LockMode.ToString());
                        args.Add("CloudLock NewLock", Mode.ToString());
                        AppCenterManager.TrackEvent("CloudLock locked", args);

                        // Builds the new file content with the UTC time in "u" format, which
                        // ReadLock later parses back.
                        sData = string.Format("{0};{1};{2};{3};{4}", (int)Mode,
                     DateTime.UtcNow.ToString("u"),
                     App.databaseManager.getDevice(), App.databaseManager.getUserAccount(), sAddintionInfo);

                        // Passing the revision from the read lets the client report a VersionError
                        // when the file changed after it was read; the loop then reads again and
                        // decides anew.
                        var res = await RESTClient.WriteLockFile(sData, sReadVersion);

                        if (res == eAREST.CloudLockReturn.TechnicalError)
                        {
                            return Tracer.Error(String.Format("CloudLock Write failed"));
                        }
                        else if (res == eAREST.CloudLockReturn.VersionError)
                        {
                            bNewLockedFromOther = true;
                        }

                        // Reads the file back and compares it with what was written; different
                        // content means another writer overwrote it, and the loop starts over. The
                        // read-back is not done for iCloud.
                        if (!bNewLockedFromOther && RESTClient.ProviderType != CloudProvider.ProviderTypes.iCloud)
                        {  // some verification seems not possible/necessary
                            Byte[] data = await RESTClient.downloadFile(eAREST.KnownFiles.LockFile, eAREST.Folders.Documents, "");
                            if (data == null)
                            {
                                LockMode = CloudLockMode.Error;
                                return SetError(enError.RestClientError, "Reload Lockfile download File failed. " + RESTClient.LastErrorId);
                            }
                            String sRead = System.Text.Encoding.UTF8.GetString(data);

                            if (sRead != sData)
                            {
                                bNewLockedFromOther = true;
                                Tracer.Info(String.Format("Reload Lockfile Data not vailid.{0}\t{1}{0}\t{2}", NewLine, sData, sRead));
                            }
                        }

                        if (!bNewLockedFromOther)
                        {
                            break;
                        }
                    }
                }
                Tracer.Info(String.Format("CloudLock Locked OldLock:{0}, New:{1} {2}", LockMode, Mode, sData));
                LockMode = Mode;
                return true;
            }

            /// <summary>
            /// Deletes the lock file using the revision from the last read and sets LockMode to
            /// NoLock only when the delete succeeds. Mode is only traced.
            /// </summary>
            public async Task<bool> Release(CloudLockMode Mode, eAREST RESTClient = null)
            {
                if (RESTClient == null)
                {
                    RESTClient = App.databaseManager.cloudRESTClient;
                }
                if (RESTClient == null)
                {
                    return SetError(enError.NoRestClient, "Release");
                }
                if  (!await RESTClient.DeleteLockFile(sReadVersion))
                {
                    return SetError(enError.RestClientError, "Release deleteFile. " + RESTClient.LastErrorId);
                }
                Tracer.Info(String.Format("CloudLock Released LockMode:{0}, Mode:{1}", LockMode, Mode));
                LockMode = CloudLockMode.NoLock;
                return true;
            }

            /// <summary>
            /// Reads the file with the default AutoUnlock and returns an empty string when the read
            /// fails; otherwise the text comes from sCloudMovedTo.
            /// </summary>
            public async Task<string> IsCloudMovedTo()
            {
                if (!await ReadLock())
                {
                    return "";
                }

                return sCloudMovedTo();
            }
            /// <summary>
            /// Only the moved states carry a provider. It needs at least six fields and parses
            /// field 4 as the numeric provider value; a value that does not parse is recorded as
            /// DataNotValid and NoCloud is returned.
            /// </summary>
            public CloudProvider.ProviderTypes NewProvider()
            {
                if (LockMode != CloudLockMode.CloudMoved && LockMode != CloudLockMode.CloudMovedAndDeleted)
                {
                    return CloudProvider.ProviderTypes.NoCloud;
                }
                if (aData.Length >= 6)
                {
                    int nValue = 0;
                    if (!int.TryParse(aData[4], out nValue))
                    {
                        SetError(enError.DataNotValid,"NewProvider ungültig: " + aData[4]);
                        return CloudProvider.ProviderTypes.NoCloud;
                    }
                    else
                    {
                        return (CloudProvider.ProviderTypes)nValue;
                    }
                }
                return CloudProvider.ProviderTypes.NoCloud;
            }

            /// <summary>
            /// Both sides are UTC, because ReadLock converts the timestamp.
            /// </summary>
            public double SeitSec()
            {
                return (DateTime.UtcNow - Timestamp).TotalSeconds;
            }
            /// <summary>
            /// Compares only the device, ignoring case, and not the user; sDevice must be set by an
            /// earlier read of an existing file.
            /// </summary>
            public Boolean isLockFromAktDevice()
            {
                return sDevice.Equals(App.databaseManager.getDevice(), StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Builds a German status text for MoveCloudRunning and for the two moved states, and
            /// returns an empty string for any other mode.
            /// </summary>
            public string sCloudMovedTo()
            {
                if (LockMode == CloudLockMode.MoveCloudRunning)
                {
                    // aData[9] is read, so at least ten fields are needed for the detailed
                    // message.
                    if (aData.Length > 9)
                    {
                        return String.Format("Am {0} wurde auf dem Gerät {1} das Verschieben der Daten in die Cloud {2}:{3} gestartet.", LocalTimestamp(), sDevice, aData[5], aData[9]);
                    }
                    else
                    {
                        return String.Format("Am {0} wurde auf dem Gerät {1} das Verschieben der Daten in eine neue Cloud gestartet", LocalTimestamp(), sDevice);
                    }
                }
                else if (LockMode == CloudLockMode.CloudMoved || LockMode == CloudLockMode.CloudMovedAndDeleted)
                {
                    // Uses the same index check as the running case: fields 5 and 9 are put in
                    // only when the file has more than nine fields.
                    if (aData.Length > 9)
                    {
                        return String.Format("am {0} in die Cloud {1}:{2} verschoben",
                            LocalTimestamp(), aData[5], aData[9]);
                    }
                    else
                    {
                        return String.Format("am {0} in einen neue Cloud verschoben",
                            LocalTimestamp());
                    }
                }
                else
                { 
                    return "";
                }
            }

            /// <summary>
            /// Reads and parses the lock file into the fields. A missing file, reported by the
            /// client as NoDataFound, counts as success with LockMode NoLock. When the file exists,
            /// at least four fields are needed and fields 0 to 3 must hold a number, a date, a
            /// non-empty device and a non-empty user. Parsing stops at the first bad field, and the
            /// fields before it stay as already set.
            /// </summary>
            public async Task<bool> ReadLock(bool AutoUnlock = true, eAREST RESTClient = null)
            {
                sReadVersion = "";
                LastErrorId = enError.NoError;
                LastError = "";

                if (RESTClient == null)
                {
                    RESTClient = App.databaseManager.cloudRESTClient;
                }
                if (RESTClient == null)
                {
                    return SetError(enError.NoRestClient, "Read");
                }

                Byte[] data = await RESTClient.ReadLockFile(AutoUnlock);

                if (data == null)
                {
                    if (RESTClient.LastErrorId == eAREST.enError.NoDataFound)
                    {
                        LockMode = CloudLockMode.NoLock;
                        return true;
                    }
                    return SetError(enError.RestClientError, "Read downloadFile. " + RESTClient.LastErrorId);
                }
                sReadVersion = RESTClient.AktFileInfo.FileRevision;

                // nPos records the field being parsed, so the catch message shows how far parsing
                // got before the exception.
                int nPos = 0;
                try
                {
                    sData = System.Text.Encoding.UTF8.GetString(data);
                    aData = sData.Split(';');

                    if (aData.Length < 4)
                    {
                        return SetError(enError.DataNotValid,String.Format("CloudLock Read failed. {0} Werte {1}", aData.Length, sData));
                    }
                    nPos = 1;
                    int nMode = 0;
                    if (!int.TryParse(aData[0], out nMode))
                    {
                        return SetDataError("Mode", aData[0]);
                    }
                    LockMode = (CloudLockMode)nMode;

                    nPos = 2;
                    // The "u" text ends in Z, so DateTime.TryParse gives a local time, which the
                    // next line turns back into UTC.
                    if (!DateTime.TryParse(aData[1], out Timestamp))
                    {
                        return SetDataError("Timestamp", aData[1]);    
                    }
                    Timestamp = Timestamp.ToUniversalTime();
                    sDevice = aData[2];

                    nPos = 3;
                    if (String.IsNullOrEmpty(sDevice))
                    {
                        return SetDataError("Device", sDevice);
                    }
                    sUser = aData[3];

                    nPos = 4;
                    if (String.IsNullOrEmpty(sUser))
                    {
                        return SetDataError("User", sUser);
                    }
                    Tracer.Info(String.Format("CloudLock ReadLock: {0}, {1}, {2}, {3}"
                      , LockMode, Timestamp, sDevice, sUser));
                }
                catch (Exception ex)
                {
                    return Tracer.Error(String.Format("ReadLock Pos:{0} sLine:{1} {2}", nPos, sData, ex.Message));
                }
                
                return true;
            }
        }

        public enum enNutzung : int
        {
            UnknownNutzung = 0,
            EinzelNutzung = 1,
            MultiGeraete = 2,
            EinzelgeraetMultiUser = 3
        }

        public enum enDBState : int
        {
            UnknownDBState = 0,
            AndereDB = 1,
            AeltereDB = 2, 
            NeuereDB = 3,
            DBLeer = 4,
            LokaleDBLeer = 5,
            SerienNummerAbweichend = 6,
            BeideDBLeer = 7,
            ZielCloudEmptry = 8,
        }

        public enum enCheckCloudAccessMode : int
        {
            fromManualSync = 0,
            fromLoadDoc = 1,
            fromSetting = 2,
        }

        /// <summary>
        /// Carries the results of a cloud install preparation back to the caller in public fields;
        /// the string fields start as empty strings.
        /// </summary>
        public class rcPrepareCloudInstall
        {
           public enum enState : int
            {
                GoOn = 0,
                Abort,
                MoveAgain,
                NoDataOnDest,
                DataOnDestDelete,
                Error,
                RetryOneDrive
            };
            public enState State;
            public CloudProvider.ProviderTypes NewProvider;
            public enInstallMode InstallMode;
            public String sDBPassword = "";
            public bool bIsLocked;
            public byte[] data;
            public String sFileId = "";
            public String sFileRevision = "";
            public System.DateTime LastUpdate;
        }

        /// <summary>
        /// The numbers come from the order of the members, starting at 0, and the trailing comment
        /// ties them to a native header, so the order must stay as it is.
        /// </summary>
        public enum enError: int  // see lfErrors.h
        {
            NoError = 0,
            FileIo,
            TechnicalOnly,
            BufferOverflow,
            DataNotFound,
            DataDuplicate,
            NullPointer,
            DataNotValid,
            ParameterError,
            NoChanges,
            NoMoreMemory, 
            CryptoError,
            PasswordNotValid,
            ErrorLogin,
            DeviceNotFound,
            NoDeviceFound,
            VolltextDBNoData,
            PathNotFound,

            // LizenzBuch
            CreatePublicFolderNew,
            RepairAction,   //Reparatur erforderlich
            UserAbort,      //Abbruch durch User (z.B. falsches DB
            NewDBFormat,    //neues DBFormat erfordert Update der App

            //Messaging
            WarningToAppcenter,
            ConnectedData
        };

        private enum enOneDriveState : int
        {
            None = 0,
            NewInstall,
            Year2020,
            Year2021,
            Unsure
        };

        public enum enInstallMode : int
        {
            NeuVerbinden = 0,
            ZweitgeraetNeu,
            Verscheiben,
            nurUmhaengen,
            AbbruchAmVerschieben,
            UserAbbruch,
            Restore,
            InSetting,
            /// <summary>
            /// Existing comment: when no mode is given, outside the setup this becomes InSetting.
            /// </summary>
            Unknown                     // Modus nicht vorgegeben: ausserhalb des Setups wird daraus InSetting
        };
        public enum enMergeState : int
        {
            Error = 0,                  //Merge fehlerhaft!
            NoChanges,                  //keine neuen Daten vom Server
            LokaleDBueberschrieben, 
            gemerged,
        }
    }
}
