/*
 * Background cloud worker. DoWork runs an async loop: it uploads cached files, pushes the database
 * after any upload, runs a timed or requested sync from the cloud, loads background data, then
 * waits before the next round. Files live in two cache folders under the app path. *.DAT files in
 * the upload cache are pushed as documents and *.DEL files are deleted in the cloud. *.DAT and
 * *.REO files in the queue cache are pushed as queue entries or reorganizations.
 * App.databaseManager.doNowSync is shared state: StartSync and the delay countdown set SyncStart,
 * which cuts upload loops short and forces DoSync. sAktStatus and sLastError carry status and
 * error text.
 */
using CysaTia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace LibFunctions
{
    public class WorkerCloud : WorkerBase
    {
        /// <summary>
        /// With the parameterless constructor this and the queue path stay null. The upload methods
        /// then catch the exception from Directory.GetFiles and return false.
        /// </summary>
        protected string sCachePath;
        private string sQueueCachePath;
        private DateTime lastUploadTime;
        /// <summary>
        /// Time of the last successful sync. A timed sync is due once the time since then reaches
        /// the configured interval in seconds.
        /// </summary>
        private DateTime lastSyncTime;
        /// <summary>
        /// Number of files processed since the last successful database push. A non-zero count
        /// makes DoWork push the database.
        /// </summary>
        private int countFilesUploaded;
        /// <summary>
        /// Interval last applied through SyncTimeIntervall, in seconds. DoWork seeds it from the
        /// device configuration.
        /// </summary>
        private uint nAktSyncTimeIntervall;

        /// <summary>
        /// Written only: 0 once StartSync succeeds, and 100 after DoSync has run a sync.
        /// </summary>
        private int ManuelSyncState = 100;
        public string sAktStatus = "";

        public WorkerCloud()
        {
            Tracer.Info("WorkerCloud Constructor");
        }

        /// <summary>
        /// Fails with an error when there is no network. Otherwise it sets SyncStart, which DoWork
        /// picks up: the upload loops and the wait loop end, and DoSync runs whatever the sync mode
        /// and interval.
        /// </summary>
        public bool StartSync()
        {
            if (!App.databaseManager.isNetworkConnected())
            {
                return WriteError("StartSync", "Zurzeit ist keine keine Internetverbindung vorhanden");
            }

            ManuelSyncState = 0;
            App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncStart;
            return true;
        }

        /// <summary>
        /// An unchanged value returns at once, so repeated calls do not keep postponing the sync.
        /// Example: switching to 600 at time t sets lastSyncTime to t+600 s. With the configured
        /// interval also 600, the next timed sync falls due at t+1200 s.
        /// </summary>
        public void SyncTimeIntervall(uint nSyncTimeIntervall)
        {
            if (nAktSyncTimeIntervall == nSyncTimeIntervall)
                return;

            TimeSpan nDiff = new TimeSpan(0, 0, (int)nSyncTimeIntervall);
            DateTime lastSyncTimeAlt = lastSyncTime;
            lastSyncTime = DateTime.Now + nDiff;
            Tracer.Info(String.Format("SyncTimeIntervall SyncTimeIntervall {0}->{1} {2}->{3}", nAktSyncTimeIntervall, nSyncTimeIntervall, lastSyncTimeAlt, lastSyncTime));
            nAktSyncTimeIntervall = nSyncTimeIntervall;
        }

        protected void WriteInfo(String sFunction, String sInfo = "")
        {
            Tracer.Info(String.Format("WorkerCloud {0} {1}", sFunction, sInfo));
        }

        protected void WriteWarning(String sFunction, String sInfo = "")
        {
            Tracer.Warning(String.Format("WorkerCloud {0} {1}", sFunction, sInfo));
        }

        /// <summary>
        /// Records the message as sLastError and logs it. It returns false so a caller can return
        /// its result directly.
        /// </summary>
        protected bool WriteError(String sFunction, String sInfo = "")
        {
            sLastError = sInfo;
            Tracer.Error(String.Format("WorkerCloud {0} {1}", sFunction, sInfo));
            return false;
        }

        /// <summary>
        /// Cache folders sit under the app path. Taking the last sync time from the caller lets
        /// timed syncs continue from a time kept elsewhere.
        /// </summary>
        public WorkerCloud(string sAppPath, DateTime LastSyncTime)
        {
            sCachePath = sAppPath + "/cloudUploadCache/";
            sQueueCachePath = sAppPath + "/queueCloudUploadCache/";
            lastUploadTime = DateTime.Now;
            lastSyncTime = LastSyncTime;
            countFilesUploaded = 0;
        }

        /// <summary>
        /// Pulls the database when a sync was requested, or when three conditions all hold: the
        /// network rule allows it, the mode is time-based, and the interval has elapsed. The
        /// network rule is met when uploads are not limited to WLAN or the network is connected. A
        /// requested sync skips all three checks. On failure it sets an error state and waits 10 s.
        /// On success it clears the error, stamps the time and sets SyncReady. It always returns
        /// true.
        /// </summary>
        protected async Task<bool> DoSync()
        {
            TimeSpan ts = DateTime.Now - lastSyncTime;

            if (App.databaseManager.doNowSync == DatabaseManager.enSyncState.SyncStart
                || ((!App.databaseManager.deviceConfig.bUploadNurBeiWLAN || App.databaseManager.isNetworkConnected())
                    && (App.databaseManager.deviceConfig.SyncMode == DeviceConfig.enSyncMode.Zeit || App.databaseManager.deviceConfig.SyncMode == DeviceConfig.enSyncMode.PushZeit)
                    && ts.TotalSeconds >= App.databaseManager.deviceConfig.SyncTimeIntervall))
            {
                // SyncActive also replaces SyncStart, so the request is not picked up a second
                // time while the pull runs.
                App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncActive;
                if (!await App.databaseManager.PullDBFromCloud(false, CloudProvider.ProviderTypes.NoCloud))
                {
                    if (App.databaseManager.GetLastErrorId() == DatabaseManager.enError.NewDBFormat)
                    {
                        sAktStatus = sLastError = string.Format("Die Vellaza Version muss aktualisiert werden um die Cloud Daten lesen zu können"); 
                        App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncError; 
                    }
                    else
                    {
                        sAktStatus = "Die Datenbank kann nicht aus der Cloud geladen werden";

                        // For a missing internet connection, the REST client's own message is
                        // used. Every other error takes the manager's last cloud error.
                        if (App.databaseManager.cloudRESTClient.LastErrorId == eAREST.enError.NoInternetConnect)
                        {
                            sLastError = App.databaseManager.cloudRESTClient.LastError;
                        }
                        else
                        {
                            sLastError = App.databaseManager.GetLastCloudError();
                        }

                        // Every error id except Umgezogen ends in SyncErrorNoAuth, including
                        // errors that have nothing to do with authorization.
                        switch (App.databaseManager.cloudRESTClient.LastErrorId)
                        {
                            case eAREST.enError.Unauthorized:
                                App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncErrorNoAuth;
                                break;
                            case eAREST.enError.Umgezogen:
                                App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncErrorUmgezogen;
                                sAktStatus = App.databaseManager.GetLastCloudError();
                                break;
                            default:
                                App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncErrorNoAuth;
                                break;
                        }

                    }

                    // After a failed pull the worker loop is held for 10 s before it continues.
                    await Task.Delay(10000);
                }
                else
                {
                    sLastError = "";
                    lastSyncTime = DateTime.Now;
                    App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncReady;
                }

                ManuelSyncState = 100;
            }

            return true;
        }

        /// <summary>
        /// Counts the *.DAT files at the top level of the upload cache, and returns 0 when the
        /// folder cannot be read. Errors are logged under the name DoUpload.
        /// </summary>
        public int CountToUpload()
        {
            string[] files;

            try
            {
                files = Directory.GetFiles(sCachePath, "*.DAT", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                WriteError("DoUpload", ex.Message);
                return 0;
            }

            return files.Length;
        }


        /// <summary>
        /// The file list is taken once at the start. Before each document the queue is drained, so
        /// queue entries always go first. A sync request, stop or pause returns true at once and
        /// leaves the remaining files for a later round. A file that is skipped by the WLAN rule,
        /// or whose push fails, stays on disk and is tried again in the next round.
        /// </summary>
        public async Task<bool> DoUpload()
        {
            string[] files;

            try
            {
                files = Directory.GetFiles(sCachePath, "*.DAT", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                WriteError("DoUpload", ex.Message);
                return false;
            }

            for (int nIndex = 0; nIndex < files.Length; nIndex++)
            {
                await DoUploadQueue();

                if (App.databaseManager.doNowSync == DatabaseManager.enSyncState.SyncStart || shouldAbortAkt())
                    return true;

                if (!App.databaseManager.deviceConfig.bUploadNurBeiWLAN || App.databaseManager.isNetworkConnected())
                {
                    sAktStatus = string.Format("{0} Dokumente werden in die Cloud geladen", files.Length);
                    string sFilePath = files[nIndex];
                    if (await App.databaseManager.PushFileToCloud(sFilePath, false))
                    {
                        countFilesUploaded++;
                        // The local file is deleted only after a successful push. It is counted so
                        // DoWork pushes the database afterwards.
                        File.Delete(sFilePath);
                        sLastError = "";
                        sAktStatus = "";
                    }
                    else
                    {
                        sLastError = string.Format("Dokumente können nicht in die Cloud geladen werden. {0} ", App.databaseManager.GetLastCloudError());
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same pattern as DoUpload, but for *.DEL files, which are deleted in the cloud. An error
        /// id of NoDataFound counts as done: it is logged as a warning and the local file is
        /// removed.
        /// </summary>
        public async Task<bool> DoUploadDelete()
        {
            string[] files;

            try
            {
                files = Directory.GetFiles(sCachePath, "*.DEL", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                WriteError("DoUpload", ex.Message);
                return false;
            }

            for (int nIndex = 0; nIndex < files.Length; nIndex++)
            {
                await DoUploadQueue();

                if (App.databaseManager.doNowSync == DatabaseManager.enSyncState.SyncStart || shouldAbortAkt())
                    return true;

                if (!App.databaseManager.deviceConfig.bUploadNurBeiWLAN || App.databaseManager.isNetworkConnected())
                {
                    sAktStatus = string.Format("{0} Dokumente werden in der Cloud gelöscht", files.Length);
                    string sFilePath = files[nIndex];
                    if (await App.databaseManager.DeleteFileInCloud(sFilePath) || App.databaseManager.cloudRESTClient.LastErrorId == eAREST.enError.NoDataFound)
                    {
                        if (App.databaseManager.cloudRESTClient.LastErrorId == eAREST.enError.NoDataFound)
                        {
                            WriteWarning(string.Format("Dokumente können nicht in die Cloud gelöscht werden. {0} ", App.databaseManager.GetLastCloudError()));
                        }

                        countFilesUploaded++;
                        File.Delete(sFilePath);
                        sLastError = "";
                        sAktStatus = "";
                    }
                    else
                    {
                        sLastError = string.Format("Dokumente können nicht in die Cloud gelöscht werden. {0} ", App.databaseManager.GetLastCloudError());
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Pushes the queue *.DAT files with the queue flag set, then hands one *.REO file to
        /// DoUploadQueueReorg and returns that method's result. A sync request or an abort returns
        /// early, which also skips the reorganization step. It is called before every regular file
        /// and during the delay countdown.
        /// </summary>
        public async Task<bool> DoUploadQueue()
        {
            string[] files;

            try
            {
                files = Directory.GetFiles(sQueueCachePath, "*.DAT", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                WriteError("DoUploadQueue", ex.Message);
                return false;
            }

            for (int nIndex = 0; nIndex < files.Length; nIndex++)
            {
                if (App.databaseManager.doNowSync == DatabaseManager.enSyncState.SyncStart || shouldAbortAkt())
                    return true;

                if (!App.databaseManager.deviceConfig.bUploadNurBeiWLAN || App.databaseManager.isNetworkConnected())
                {
                    sAktStatus = string.Format("{0} Queue Dokumente werden in die Cloud geladen", files.Length);
                    string sFilePath = files[nIndex];
                    if (await App.databaseManager.PushFileToCloud(sFilePath, true))
                    {
                        countFilesUploaded++;
                        File.Delete(sFilePath);
                        sLastError = "";
                        sAktStatus = "";
                    }
                    else
                    {
                        sLastError = string.Format("Queue Dokumente können nicht in die Cloud geladen werden. {0} ", App.databaseManager.GetLastCloudError());
                        sLastError = App.databaseManager.GetLastCloudError();
                    }
                }
            }

            //Einmalig die Reorg Datei dazu
            return await DoUploadQueueReorg();
        }

        /// <summary>
        /// Handles only the first *.REO file per call. Any others wait for later calls, one per
        /// call.
        /// </summary>
        public async Task<bool> DoUploadQueueReorg()
        {
            string[] files;

            try
            {
                files = Directory.GetFiles(sQueueCachePath, "*.REO", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                WriteError("DoUploadQueueReorg", ex.Message);
                return false;
            }

            int nIndex = 0;
            if (files.Length > 0)
            {
                if (App.databaseManager.doNowSync == DatabaseManager.enSyncState.SyncStart || shouldAbortAkt())
                    return true;

                if (!App.databaseManager.deviceConfig.bUploadNurBeiWLAN || App.databaseManager.isNetworkConnected())
                {
                    string sFilePath = files[nIndex++];
                    sAktStatus = string.Format("{0} Queue Dokumente in der Cloud aktualisiert", files.Length);
                    if (await App.databaseManager.ReorgCloudQueueData(sFilePath))
                    {
                        countFilesUploaded++;
                        File.Delete(sFilePath);
                        sLastError = "";
                        sAktStatus = "";
                    }
                    else
                    {
                        sLastError = App.databaseManager.GetLastCloudError();
                        sLastError = string.Format("Dokumente können nicht in die Cloud geladen werden. {0} ", App.databaseManager.GetLastCloudError());
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The method is async void, so callers cannot await it or catch its exceptions. A second
        /// call while a loop is running still sets shouldRunning and the interval, then returns. At
        /// start-up the registry value CheckStartup (default 1) is read. When m_nToLoad is 0 and
        /// that value is non-zero, a full CheckStartup repair run is made. Otherwise only the cloud
        /// connection is opened.
        /// </summary>
        public async void DoWork()
        {
            _shouldState = ThreadShouldState.shouldRunning;
            nAktSyncTimeIntervall = App.databaseManager.deviceConfig.SyncTimeIntervall;
            if (_isRunning)
            {
                Tracer.Error("FATAL ERROR WorkerCloud läuft bereits");
                return;
            }

            StatusData sd = App.databaseManager.GetStatusData(0u);
            WindowsRegistry wr = new WindowsRegistry();
            bool bSilentStart = true;
            bool bRes = false;
            if (wr.Open())
            {
                bSilentStart = wr.DWValue("CheckStartup", 1) != 0;
            }

            if (sd.m_nToLoad == 0 && bSilentStart)
            {
                sAktStatus = "Cloud Daten werden überprüft ...";
                Tracer.Info("WorkerCloud Start DoWork CheckStartup");
                try
                {
                    bRes = await App.databaseManager.CheckStartup(App.databaseManager.GetAppPath() + "/CheckDataAuto.txt", 0, DatabaseManager.RepairMode.Full);
                    Tracer.Info("WorkerCloud CheckStartup rc: " + bRes);
                }
                catch (Exception ex)
                {
                    Tracer.LogException("WorkerCloud DoWork CheckStartup", ex);
                }
            }
            else
            {
                bRes = await App.databaseManager.OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud);
            }
            // An unauthorized start-up is recorded in doNowSync, but the loop still starts.
            if (!bRes && App.databaseManager.cloudRESTClient != null && App.databaseManager.cloudRESTClient.LastErrorId == eAREST.enError.Unauthorized)
            {
                App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncErrorNoAuth;
                sAktStatus = "Nicht authentifiziert.";
            }

            Tracer.Info("WorkerCloud Start DoWork");
            _isRunning = true;
            while (_shouldState != ThreadShouldState.shouldStop)
            {
                // nExceptionPos records the last step reached, so the logged error shows where it
                // failed; an exception in DoUpload is logged as Pos:2. Any exception ends the
                // worker and clears _isRunning.
                int nExceptionPos = 0;
                try
                {
                    nExceptionPos = 1;
                    await DoUploadQueue();

                    nExceptionPos = 2;
                    await DoUpload();

                    nExceptionPos = 3;
                    await DoUploadDelete();

                    nExceptionPos = 4;
                    // The counter is reset only after a successful push, so a failed push is tried
                    // again in the next round.
                    if (countFilesUploaded > 0)
                    {
                        if (App.databaseManager.doNowSync != DatabaseManager.enSyncState.SyncStart)
                        {
                            sAktStatus = "Datenbanken werden in die Cloud geladen";
                            nExceptionPos = 5;
                            if (await App.databaseManager.PushDBToCloud(false, false))
                            {
                                nExceptionPos = 6;
                                countFilesUploaded = 0;
                                sLastError = "";
                                sAktStatus = "warten";
                            }
                            else
                            {
                                sAktStatus = sLastError = App.databaseManager.GetLastCloudError();
                            }

                            nExceptionPos = 7;
                        }
                    }

                    // Syncing needs a REST client. It then runs in every mode except manual-only,
                    // or in any mode when a sync was requested.
                    if (App.databaseManager.cloudRESTClient != null)
                    {
                        if (App.databaseManager.deviceConfig.SyncMode != DeviceConfig.enSyncMode.nurManuell || App.databaseManager.doNowSync == DatabaseManager.enSyncState.SyncStart)
                        {
                            await DoSync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteError(string.Format("DoWork Exception Pos:{0} {1}\n{2}", nExceptionPos, ex.Message, ex.StackTrace), "");
                    _isRunning = false;
                    return;
                }

                if (_shouldState == ThreadShouldState.shouldStop)
                {
                    _isRunning = false;
                    Tracer.Info("WorkerCloud stopped");
                    return;
                }

                sAktStatus = "Dokumente werden aus der Cloud geladen";
                int nLoadedData = await App.databaseManager.LoadBackgroudData();
                int nLoadStat = nLoadedData;
                if (nLoadStat == 0)
                {
                    if (App.databaseManager.GetLastCloudErrorId() != eAREST.enError.NoError)
                    {
                        sAktStatus = "Dokumente können nicht aus der Cloud geladen werden.";
                        sLastError = App.databaseManager.GetLastCloudError();
                    }
                    else
                    {
                        sAktStatus = "warten";
                    }
                }
                else
                {
                    if (App.databaseManager.GetLastCloudErrorId() != eAREST.enError.NoError)
                    {
                        sAktStatus = "Fehler Cloud";
                        sLastError = App.databaseManager.GetLastCloudError();
                    }
                    else
                    {
                        sAktStatus = "warten";
                    }
                }

                // The wait runs 10 ticks of 100 ms after data was loaded, or 50 ticks when nothing
                // was loaded, and ends early on SyncStart. Under SyncDelayed, the first tick sets
                // a countdown of 20. Each later tick drains the queue and counts down, and at 0
                // SyncStart is set. That takes 21 ticks, so the countdown can only finish within a
                // 50-tick wait.
                int nDelay = -1;
                for (int i = 0; i < (nLoadStat > 0 ? 10 : 50) && App.databaseManager.doNowSync != DatabaseManager.enSyncState.SyncStart; i++)
                {
                    if (App.databaseManager.doNowSync == DatabaseManager.enSyncState.SyncDelayed)
                    {
                        if (nDelay == -1)
                            nDelay = 20;
                        else
                        {
                            await DoUploadQueue();
                            nDelay--;
                            if (nDelay <= 0)
                            {
                                App.databaseManager.doNowSync = DatabaseManager.enSyncState.SyncStart;
                            }
                        }
                    }

                    if (_shouldState == ThreadShouldState.shouldStop)
                    {
                        _isRunning = false;
                        Tracer.Info("WorkerCloud stopped");
                        return;
                    }

                    Thread.Sleep(100);
                }

                // A pause is taken only here, at the end of a round. Mid-round, shouldAbortAkt has
                // already cut the uploads short. Continue or RequestStop releases the pause; after
                // RequestStop the while condition ends the loop.
                if (_shouldState == ThreadShouldState.shouldPause)
                {
                    Tracer.Info("WorkerCloud shouldPause");
                    while (_shouldState == ThreadShouldState.shouldPause)
                        Thread.Sleep(100);

                    Tracer.Info("WorkerCloud shouldPause Exit " + _shouldState.ToString());
                }
            }

            // Reached when the loop condition sees a stop, for example one requested while paused.
            _isRunning = false;
            Tracer.Info("WorkerCloud stopped");
        }
    }
}
