/*
 * Checks the documents listed in the database against the files in the local "dokumentes" folder
 * and in the cloud Documents folder. It counts missing local files, missing cloud files, missing
 * stamps and cloud size mismatches, and can repair them: it downloads from the cloud, uploads to
 * the cloud, or recreates stamps, and writes a report into a CheckerLog. The cloud-access methods
 * read the last error of the shared cloudRESTClient, show re-login popups when that error calls
 * for it, start the cloud worker thread and run the provider-specific login. CheckStartup and the
 * cloud methods share cloudRESTClient and AktCloudProvider. CheckStartup also raises
 * deviceConfig.MaxResultSet while its search is open and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Patagames.Pdf.Net;
using System.Windows.Documents;
using System.Management;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Globalization;
using System.Linq;
using Vellaza;
using CysaTia;
using System.Xml.Linq;
using System.Timers;
using System.Web;
using System.Xml.Schema;
using MaterialDesignThemes.Wpf;
using Microsoft.Toolkit.Wpf.UI.Controls;
using Patagames.Pdf.Enums;
using System.Windows.Threading;
using System.Drawing.Imaging;
using System.Drawing;
using System.Security.Policy;
using System.Windows.Navigation;

namespace LibFunctions
{
    public partial class DatabaseManager 
    {
        #region CHECK
        /// <summary>
        /// sPath selects where the log goes: it is written to that file only when non-empty, and an
        /// empty path is passed to CheckerLog as true. nLevel 0 checks only; above 0 it also sorts
        /// and lists local and cloud files; above 1 it also logs every row and every unexpected
        /// local file. RepairMode.no only reports; any other mode restores missing local files and
        /// stamps; Full also uploads missing cloud files. The method returns false when the cloud
        /// listing is null, Tracer.Error's result when the connect aborts or times out, and true
        /// otherwise, including after a caught exception.
        /// </summary>
        public async Task<Boolean> CheckStartup(string sPath = "", int nLevel = 0, RepairMode repairMode = RepairMode.no)
        {
            // Progress marker that is logged with any caught exception to locate the failing step.
            // Inside the row loop it is offset by 100 per row, so step 13 of the third row reads
            // 313.
            int nExceptionPos = 0;
            // Nonzero only while MaxResultSet is raised, and then holds the old limit. Both the
            // normal path and the catch block restore the limit when this is nonzero.
            UInt16 nSaveMaxResult = 0;
            // Counters come in pairs of "missing" and "restored"; any pair that differs at the end
            // marks the check as failed.
            int nMissingLocalFiles = 0;
            int nMissingCloudFiles = 0;
            int nMissingLocalFilesRestored = 0;
            int nMissingCloudFilesUploaded = 0;
            int nMissingStamp = 0;
            int nMissingStampRestored = 0;
            int nCloudFileSizeError = 0;

            // All findings go to this log; it is written to sPath only at the very end, after the
            // try block.
            CheckerLog Log = new CheckerLog(String.IsNullOrEmpty(sPath));

            Log.Info($"{ DateTime.Now } Start Mode:{ repairMode } Device:{ getDevice() }");
            try
            {
                // Set only after a successful connect check; it gates every cloud comparison,
                // download and upload below.
                bool bCloudConnected = false;
                List<eAREST.FileListItem> CloudFiles;
                // Cloud lesen

                if (AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
                {
                    UpdateSupportRepairProgress?.Invoke(this, "Cloud Daten lesen");
                    nExceptionPos = 1;
                    bool bStartupOK = false;
                    int nMaxRetries = 10;
                    // Each pass tries to connect only if uploads are not restricted to WLAN, or
                    // the network is connected, or no sync start is pending. Every failed pass
                    // sleeps 2 s on the current thread. Starting from 10, the counter allows 11
                    // attempts and 10 sleeps, about 20 s, before the timeout return.
                    do
                    {
                        if (!CysaTia.App.databaseManager.deviceConfig.bUploadNurBeiWLAN ||
                            CysaTia.App.databaseManager.isNetworkConnected() ||
                            CysaTia.App.databaseManager.doNowSync != enSyncState.SyncStart)
                        {
                            // OpenCloudConnect may still leave the client null, so the null check
                            // before the connect test is still needed.
                            if (cloudRESTClient == null)
                                await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud);
                            nExceptionPos = 2;
                            if (cloudRESTClient != null)
                            {
                                bStartupOK = await cloudRESTClient.CheckCloudConnect();
                                // An Unauthorized result ends the whole check at once, without
                                // further retries.
                                if (!bStartupOK && cloudRESTClient.LastErrorId == eAREST.enError.Unauthorized)
                                    return Tracer.Error($"CheckStartup Abort Connect {AktCloudProvider.Type} LastError:{cloudRESTClient.LastErrorId} {cloudRESTClient.LastError}");
                            }
                        }
                        if (!bStartupOK)
                        {
                            if (nMaxRetries <= 0)
                            {
                                if (cloudRESTClient == null)
                                    return Tracer.Error($"CheckStartup Timeout Connect {AktCloudProvider.Type} cloudRESTClient == NULL");
                                else
                                    return Tracer.Error($"CheckStartup Timeout Connect {AktCloudProvider.Type} LastError:{cloudRESTClient.LastErrorId} {cloudRESTClient.LastError}");
                            }
                            nMaxRetries--;
                            Thread.Sleep(2000);
                        }
                    } while (!bStartupOK);

                    nExceptionPos = 3;
                    bCloudConnected = true;
                    // From here on the cloud is treated as reachable, even if the connection is
                    // later lost while rows are processed.
                    CloudFiles = await cloudRESTClient.FilesInFolder(eAREST.Folders.Documents);
                    nExceptionPos = 4;

                    // Returning here skips writing the log to sPath.
                    if (CloudFiles == null)
                        return false;

                }
                else
                {
                    // With no cloud provider an empty list lets the sort and lookup code below run
                    // unchanged.
                    CloudFiles = new List<eAREST.FileListItem>();
                }

                // Insertion sort by the hex number before the first '_' in each name. For example
                // "1A_..." (26) goes before "20_..." (32). Equal keys keep their listing order,
                // because a file is inserted only before a strictly greater key. A prefix that is
                // not hex throws, which ends the check through the catch block.
                List<eAREST.FileListItem> CloudFilesSort = new List<eAREST.FileListItem>();
                foreach (eAREST.FileListItem a in CloudFiles)
                {
                    if (!a.Filename.Equals("DontDelete.XAT", StringComparison.CurrentCultureIgnoreCase))
                    {
                        bool bInserted = false;
                        int nAktAccesseKeyFile = 0;
                        var filenameparts = a.Filename.Split('_');
                        if (filenameparts.Length != 0)
                        {
                            nAktAccesseKeyFile = int.Parse(filenameparts[0], System.Globalization.NumberStyles.HexNumber);
                        }
                        for (int nIndex = 0; (nIndex < CloudFilesSort.Count) && !bInserted; nIndex++)
                        {
                            var filenameparts2 = CloudFilesSort[nIndex].Filename.Split('_');
                            if (filenameparts2.Length >= 1)
                            {
                                if (int.Parse(filenameparts2[0], System.Globalization.NumberStyles.HexNumber) > nAktAccesseKeyFile)
                                {
                                    CloudFilesSort.Insert(nIndex, a);
                                    bInserted = true;
                                }
                            }
                        }
                        if (!bInserted)
                        {
                            CloudFilesSort.Add(a);
                        }
                    }
                }
                // Counts cloud documents without DontDelete.XAT. Successful uploads increase it,
                // and it is compared with nRows before unexpected cloud files are listed.
                int nCloudFiles = CloudFilesSort.Count;

                // lokale Ordner lesen
                string documentesPath = System.IO.Path.Combine(GetDataPath(), "dokumentes");

                DirectoryInfo hdDirectoryInWhichToSearch = new DirectoryInfo(documentesPath);
                IEnumerable<System.IO.FileInfo> fileList1 = hdDirectoryInWhichToSearch.EnumerateFiles();
                // Counts every local file, including DontDelete.XAT, and grows with each local
                // file restored from the cloud.
                int nLocalFiles = fileList1.Count();

                // Stays empty when nLevel is 0. Local lookups by name then find nothing,
                // fileInfoAktLocal stays null, and the cloud size comparison is skipped.
                var localFilesSort = new List<System.IO.FileInfo>();


                // Same hex-key insertion sort as for the cloud list, done only when listing is
                // requested.
                if (nLevel > 0)
                {
                    foreach (System.IO.FileInfo a in fileList1)
                    {
                        if (!a.Name.Equals("DontDelete.XAT", StringComparison.CurrentCultureIgnoreCase))
                        {
                            bool bInserted = false;
                            int nAktAccesseKeyFile = 0;
                            var filenameparts = a.Name.Split('_');
                            if (filenameparts.Length != 0)
                            {
                                nAktAccesseKeyFile = int.Parse(filenameparts[0], System.Globalization.NumberStyles.HexNumber);
                            }
                            for (int nIndex = 0; (nIndex < localFilesSort.Count) && !bInserted; nIndex++)
                            {
                                var filenameparts2 = localFilesSort[nIndex].Name.Split('_');
                                if (filenameparts2.Length >= 1)
                                {
                                    if (int.Parse(filenameparts2[0], System.Globalization.NumberStyles.HexNumber) > nAktAccesseKeyFile)
                                    {
                                        localFilesSort.Insert(nIndex, a);
                                        bInserted = true;
                                    }
                                }
                            }
                            if (!bInserted)
                            {
                                localFilesSort.Add(a);
                            }
                        }
                    }

                    Log.Info("**** lokale Dateien ****");
                    foreach (System.IO.FileInfo aFile in localFilesSort)
                    {
                        Log.Info($"{aFile.Name}\t{ aFile.LastWriteTime }\t{ aFile.CreationTime }\t{ aFile.Length }");
                    }

                    if (AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
                    {
                        Log.Info("**** Cloud Dateien ****");
                        foreach (eAREST.FileListItem a in CloudFilesSort)
                        {
                            Log.Info($"{a.Filename}\t{ a.LastAccess }\t{ a.FileSize }\t");
                        }
                    }

                    Log.Info("**** Prüfung Datenbank ****");
                }


                // Prüfung Datenbank

                nExceptionPos = 10;
                // If the database holds more documents than MaxResultSet allows, the limit is
                // raised to the count plus 100 and saved before searching. For example, 1200
                // documents with a limit of 1000 give a limit of 1300.
                StatusData a0 = CysaTia.App.databaseManager.GetStatusData(0);
                nSaveMaxResult = CysaTia.App.databaseManager.deviceConfig.MaxResultSet;
                if (a0.m_nDocs > nSaveMaxResult)
                {
                    CysaTia.App.databaseManager.deviceConfig.MaxResultSet = (UInt16)(a0.m_nDocs + 100);
                    CysaTia.App.databaseManager.WriteDeviceConfig();
                }
                else
                {
                    // Zero means the limit was not raised and nothing needs restoring.
                    nSaveMaxResult = 0;
                }
                // Minimum dates, zero amounts and empty strings are passed as filters; the
                // returned row count feeds the progress text and the final summary.
                int nRows = Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, 0, BETRAG_EMPTY, BETRAG_EMPTY, null, "", "", "");

                nExceptionPos = 11;

                // When true, every document is expected to have a local copy; otherwise only its
                // stamp is required locally.
                bool bLocalMust = CysaTia.App.databaseManager.deviceConfig.DokumenteLocalApp > 0;

                Tracer.Info($"CheckStartup Rows:  { nRows }");

                int countFetch = 0;

                bool bNext = true;
                var aFilesErwartet = new List<string>();
                int nExceptionLoop = 0;

                // zuerst sammeln, da WLAN wegfallen kann

                List<DocInfo> docInfos = new List<DocInfo>();
                // FetchNext signals the end of the result set with AccessKey uint.MaxValue. All
                // rows are read before any cloud I/O, and the search is closed and the limit
                // restored before the slow loop starts.
                do
                {
                    DocInfo aRow = FetchNext();
                    if (aRow.AccessKey == uint.MaxValue)
                    {
                        bNext = false;
                    }
                    else
                    {
                        docInfos.Add(aRow);
                    }
                } while (bNext);
                CloseSearch();
                if (nSaveMaxResult > 0)
                {
                    CysaTia.App.databaseManager.deviceConfig.MaxResultSet = nSaveMaxResult;
                    CysaTia.App.databaseManager.WriteDeviceConfig();
                    nSaveMaxResult = 0;
                }

                foreach (DocInfo Row in docInfos)
                {
                    // Offsets the exception marker per row so a logged position shows which row
                    // failed.
                    nExceptionLoop += 100;
                    nExceptionPos = 12 + nExceptionLoop;
                    UpdateSupportRepairProgress?.Invoke(this, $"Datei {countFetch + 1} von {nRows} wird überprüft");

                    if (nLevel > 1)
                    {
                        Log.Info(Row.AccessKey, $">>> {Row.AblageDateTimeSort} {Row.Bezeichnung}");
                    }

                    nExceptionPos = 13 + nExceptionLoop;
                    countFetch++;

                    // Bit flags for the document: local copy present, stamp present, and a pending
                    // entry in the upload cache.
                    uint StatusFileLocal = CysaTia.App.imageManager.ExistsFileLocalDocument((uint)Row.AccessKey);

                    string sFilename = databaseMapper.GetDocFilename(Row.AccessKey);

                    nExceptionPos = 14 + nExceptionLoop;

                    aFilesErwartet.Add(sFilename);

                    System.IO.FileInfo fileInfoAktLocal = null;
                    // Becomes true only when the cloud download repaired this row; the stamp
                    // section below then skips creating the stamp a second time.
                    bool bStartupOK = false;

                    // Logs a row once as failed when a required local copy is missing or when the
                    // stamp is missing, before any repair is tried.
                    if (((StatusFileLocal & (UInt32)StatusFile.local) == 0 & bLocalMust) || ((StatusFileLocal & (UInt32)StatusFile.stamp) == 0))
                        Log.Error($"{sFilename} failed. StatusFileLocal:{StatusFileLocal.ToString("X2")}");

                    // A missing local file matters only if a local copy is required or the stamp
                    // is missing too; otherwise the absence is expected.
                    if ((StatusFileLocal & (UInt32)StatusFile.local) == 0)
                    {
                        if (bLocalMust || ((StatusFileLocal & (UInt32)StatusFile.stamp) == 0))
                        {

                            // Only rows that must have a local copy are counted as missing local
                            // files, and only those are counted as restored local files.
                            if (bLocalMust)
                                nMissingLocalFiles++;

                            // Repair by download needs both a connected cloud and a repair mode.
                            // The load mode restores the full document when a local copy is
                            // required, and only the stamp otherwise.
                            if (bCloudConnected && repairMode != RepairMode.no)
                            {
                                UpdateSupportRepairProgress?.Invoke(this, $"Datei {countFetch + 1} von {nRows} wird aus der cloud geladen");
                                // Cloud Datei holen
                                byte[] data = await cloudRESTClient.downloadFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, sFilename);
                                nExceptionPos = 15 + nExceptionLoop;
                                if (data == null)
                                    Log.Error($"Rückrettung Cloud {sFilename} failed. data==null");
                                else
                                {
                                    nExceptionPos = 10 + nExceptionLoop;
                                    if (CysaTia.App.imageManager.BackgroudDocLoaded(data, Row.AccessKey, sFilename, (bLocalMust ? ImageManager.enBackgroundDocLoadedMode.RepairDownload : ImageManager.enBackgroundDocLoadedMode.RepairStampOnly)))
                                    {
                                        string sRepairMsg;
                                        // If the stamp was missing, the download also restored it,
                                        // so the stamp restore is counted here and not again in
                                        // the stamp section.
                                        if ((StatusFileLocal & (UInt32)StatusFile.stamp) == 0)
                                        {
                                            sRepairMsg = bLocalMust ? "lokale Datei und Stamp aus Cloud geladen" : "Stamp aus Cloud geladen";
                                            nMissingStampRestored++;
                                        }
                                        else
                                        {
                                            sRepairMsg = "lokale Datei aus Cloud geladen";
                                        }
                                        Log.Warning(Row.AccessKey, sRepairMsg);
                                        // Only required local copies count as restored local
                                        // files, keeping this counter in step with
                                        // nMissingLocalFiles.
                                        if (bLocalMust)
                                        {
                                            nMissingLocalFilesRestored++;
                                            nLocalFiles++;
                                        }
                                        bStartupOK = true;
                                    }
                                    else
                                    {
                                        Log.Error(Row.AccessKey, sFilename, $"lokale Datei aus Cloud geladen. BackgroudDocLoaded failed");
                                    }
                                }
                            }
                            else
                            {
                                string sErrorMsg;
                                if ((StatusFileLocal & (UInt32)StatusFile.stamp) == 0)
                                {
                                    sErrorMsg = bLocalMust ? "lokale Datei und Stamp fehlt" : "Stamp fehlt";
                                }
                                else
                                {
                                    sErrorMsg = "lokale Datei fehlt";
                                }
                                Log.Error(Row.AccessKey, sFilename, sErrorMsg);
                            }
                        }
                        else
                            Log.Info(Row.AccessKey, "lokale Datei wie erwarte nicht vorhanden");
                    }
                    else
                    {
                        // The local file is matched by exact, case-sensitive name. Removing it
                        // leaves only unexpected files in the list for the report at nLevel above
                        // 1.
                        fileInfoAktLocal = localFilesSort.FirstOrDefault(x => x.Name == sFilename);
                        if (fileInfoAktLocal != null)
                        {
                            localFilesSort.Remove(fileInfoAktLocal);
                        }

                        if (bLocalMust)
                            Log.Info(Row.AccessKey, "lokale Datei OK " + sFilename);
                        else
                            Log.Warning(Row.AccessKey, "lokale Datei erhalten obwohl lokal deaktiviert");
                    }
                    // The upload flag means the file is still waiting in the upload cache.
                    if ((StatusFileLocal & (UInt32)StatusFile.upload) == (UInt32)StatusFile.upload)
                    {
                        Log.Info(Row.AccessKey, "Datei in cloudUploadCache " + sFilename);
                    }

                    if (bCloudConnected)
                    {
                        nExceptionPos = 15;

                        // The cloud match ignores case. Each matched entry is removed further
                        // down, so whatever remains afterwards counts as an unexpected cloud file.
                        eAREST.FileListItem aFileAktCloud = CloudFilesSort.Find(i => i.Filename.Equals(sFilename, StringComparison.OrdinalIgnoreCase));
                        if (aFileAktCloud == null)
                        {
                            nExceptionPos = 16;
                            // A file still waiting for upload is not counted as missing in the
                            // cloud and gets only a warning.
                            if ((StatusFileLocal & (UInt32)StatusFile.upload) == 0)
                            {

                                nMissingCloudFiles++;

                                if (repairMode == RepairMode.Full)
                                {
                                    // Full repair can upload only from an existing local copy,
                                    // which is read whole into memory first.
                                    if ((StatusFileLocal & (UInt32)StatusFile.local) == (UInt32)StatusFile.local)
                                    {
                                        // in Cloud holen
                                        UpdateSupportRepairProgress?.Invoke(this, $"Datei {countFetch + 1} von {nRows} wird in die cloud geladen");
                                        byte[] data = System.IO.File.ReadAllBytes(System.IO.Path.Combine(documentesPath, sFilename));
                                        if (await cloudRESTClient.uploadFile(data, eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, sFilename))
                                        {
                                            // A successful upload raises the cloud file count used
                                            // in the summaries.
                                            nCloudFiles++;
                                            nMissingCloudFilesUploaded++;
                                            Tracer.Info(sFilename + " in die Cloud hochgeladen");
                                            Log.Warning(Row.AccessKey, "Cloud Datei war nicht hochgeladen. Erfolgreich hochgeladen");
                                        }
                                        else
                                        {
                                            Tracer.Info(sFilename + " Cloud Upload failed");
                                            Log.Error(Row.AccessKey, sFilename, $"Cloud Datei fehlt. Copy to cloud failed");
                                        }
                                    }
                                    else
                                    {
                                        Log.Error(Row.AccessKey, sFilename, $"Cloud Datei fehlt");
                                    }
                                }
                                else
                                {
                                    Log.Error(Row.AccessKey, sFilename, $"Cloud Datei fehlt");
                                }
                            }
                            else
                            {
                                Log.Warning(Row.AccessKey, $"Cloud Datei noch nicht hochgeladen");
                            }
                        }
                        else
                        {
                            // Sizes are compared only when the local FileInfo was found (nLevel
                            // above 0) and the provider is not iCloud. A mismatch is counted as a
                            // problem but not repaired.
                            if (fileInfoAktLocal != null && aFileAktCloud.FileSize != fileInfoAktLocal.Length && AktCloudProvider.Type != CloudProvider.ProviderTypes.iCloud)
                            {
                                nCloudFileSizeError++;
                                Log.Error(Row.AccessKey, sFilename, $"Datei in Cloud unterschiedliche Größe. LokaleDatei:{fileInfoAktLocal.Length}, Cloud:{aFileAktCloud.FileSize}");
                            }
                            else
                            {
                                Log.Info(Row.AccessKey, "Datei in CLOUD vorhanden " + sFilename);
                            }
                            CloudFilesSort.Remove(aFileAktCloud);
                        }
                        nExceptionPos = 27;
                    }

                    // Every missing stamp is counted. When the cloud download did not already
                    // restore it and a repair mode is set, the stamp is rebuilt from the local
                    // data, with no bytes passed.
                    if ((StatusFileLocal & (UInt32)StatusFile.stamp) == 0)
                    {
                        nMissingStamp++;

                        if (bStartupOK == false)
                        {
                            if (repairMode != RepairMode.no)
                            {
                                if (CysaTia.App.imageManager.BackgroudDocLoaded(null, Row.AccessKey, sFilename, ImageManager.enBackgroundDocLoadedMode.RepairStampOnly))
                                {
                                    nMissingStampRestored++;
                                    Log.Warning(Row.AccessKey, "Stamp erzeugt");
                                }
                            }
                            else
                            {
                                Log.Error(Row.AccessKey, sFilename, $"Stamp fehlt");
                            }
                        }
                    }

                    // Cleared so no FileInfo carries over into the next row's size check.
                    fileInfoAktLocal = null;
                }

                nExceptionPos = 90;

                // Explains leftover local files. The name without extension is split at '_': part
                // 0 is the hex key, part 1 the device and part 3 the version. For example,
                // "1A_DEV_x_3" gives key 26, device DEV and version 3, which are then compared
                // with the database filename for the same key.
                if (nLevel > 1)
                {
                    if (localFilesSort.Count > 0)
                        Log.Info("**** nicht erwartetet lokale Dateien ****");
                    foreach (System.IO.FileInfo aFile in localFilesSort)
                    {
                        string sNameOhneExt = System.IO.Path.GetFileNameWithoutExtension(aFile.Name);
                        string sFullAccessKey = "";
                        var fileparts = sNameOhneExt.Split('_');
                        string sDeviceFile = "";
                        int nVersionFile = -1;
                        string sDeviceDB = "";
                        int nVersionDB = -1;
                        // The DB version stays -1 unless a matching row and a usable DB filename
                        // were found, so the row's fields are read only for files whose key exists
                        // in the database.
                        DocInfo aDocInfo = new DocInfo();
                        if (fileparts.Length > 3)
                        {
                            sDeviceFile = fileparts[1];
                            int.TryParse(fileparts[3], out nVersionFile);
                            int nAktAccesseKeyFile = int.Parse(fileparts[0], System.Globalization.NumberStyles.HexNumber);
                            aDocInfo = docInfos.FirstOrDefault(x => x.AccessKey == nAktAccesseKeyFile);
                            if (aDocInfo != null)
                            {
                                string sFilenameDB = databaseMapper.GetDocFilename(aDocInfo.AccessKey);
                                sFullAccessKey = databaseMapper.GetFullAccessKey(aDocInfo.AccessKey);
                                sFilenameDB = System.IO.Path.GetFileNameWithoutExtension(sFilenameDB);
                                if (!String.IsNullOrEmpty(sFilenameDB))
                                {
                                    fileparts = sFilenameDB.Split('_');
                                    if (fileparts.Length > 3)
                                    {
                                        sDeviceDB = fileparts[1];
                                        int.TryParse(fileparts[3], out nVersionDB);
                                    }
                                }
                            }
                        }

                        // A lower file version gives "alte Version"; the same version from another
                        // device gives "anderes Device"; anything else stays "not valid".
                        string sStatus = "not valid";
                        if (nVersionFile < nVersionDB)
                            sStatus = "alte Version";
                        if (nVersionFile == nVersionDB && !sDeviceFile.Equals(sDeviceDB))
                            sStatus = "anderes Device";

                        if (nVersionDB != -1)
                            Log.Info($"{aFile.Name}\t{ aFile.LastWriteTime }\t{ aFile.CreationTime }\t{ aFile.Length }\t{ sStatus }\tDBOwner:{ sDeviceDB }\tDBVersion:{ nVersionDB }\t{ aDocInfo.AblageDateTime }\t{ sFullAccessKey }");
                        else
                            Log.Info($"{aFile.Name}\t{ aFile.LastWriteTime }\t{ aFile.CreationTime }\t{ aFile.Length }\tNicht in DB");
                    }
                }
                nExceptionPos = 1001;
                // Unexpected cloud files are listed only when the database row count and the cloud
                // file count differ.
                if (nRows != nCloudFiles)
                {
                    nExceptionPos = 1002;
                    if (CloudFilesSort.Count > 0)
                        Log.Info("**** nicht erwartetet Cloud Dateien ****");
                    foreach (eAREST.FileListItem aFile in CloudFilesSort)
                    {
                        nExceptionPos = 1003;
                        Log.Info($"{aFile.Filename} {aFile.LastAccess.ToString()} Size:{aFile.FileSize} nicht erwartete Datei gefunden");
                    }
                    nExceptionPos = 1004;
                    nExceptionPos = 1005;
                }

                // A summary of repairs is written only for categories where a repair was
                // attempted; sProtText keeps only the last one.
                string sProtText = "";
                if ((nMissingLocalFiles > 0) && (repairMode != RepairMode.no))
                {
                    if (nMissingLocalFiles != nMissingLocalFilesRestored)
                    {
                        sProtText = $"{nMissingLocalFiles} fehlende lokale Dateien, {nMissingLocalFilesRestored} aus der Cloud kopiert, {nMissingLocalFiles - nMissingLocalFilesRestored} konnten nicht kopiert werden";
                        Log.Error(sProtText);
                    }
                    else
                    {
                        sProtText = $"{nMissingLocalFiles} fehlende lokale Dateien, {nMissingLocalFilesRestored} aus der Cloud kopiert";
                        Log.Info(sProtText);
                    }
                }
                if ((nMissingCloudFiles > 0) && (repairMode == RepairMode.Full))
                {
                    if (nMissingCloudFiles != nMissingCloudFilesUploaded)
                    {
                        sProtText = $"{nMissingCloudFiles} fehlende Cloud Dateien, {nMissingCloudFilesUploaded} in die Cloud hochgeladen, {nMissingCloudFiles - nMissingCloudFilesUploaded} konnten nicht hochgeladen werden";
                        Log.Error(sProtText);
                    }
                    else
                    {
                        sProtText = $"{nMissingCloudFiles} fehlende Cloud Dateien, {nMissingCloudFilesUploaded} in die Cloud hochgeladen";
                        Log.Info(sProtText);
                    }
                }
                if ((nMissingStamp > 0) && (repairMode != RepairMode.no))
                {
                    if (nMissingStamp != nMissingStampRestored)
                    {
                        sProtText = $"{nMissingStamp} fehlende Stamps, {nMissingStampRestored} erzeugt, {nMissingStamp - nMissingStampRestored} konnten nicht erzeugt werden";
                        Log.Error(sProtText);
                    }
                    else
                    {
                        sProtText = $"{nMissingStamp} fehlende Stamps, {nMissingStampRestored} erzeugt";
                        Log.Info(sProtText);
                    }
                }

                // A problem is any missing count not matched by its restored count, or any size
                // mismatch. In RepairMode.no the restored counters stay 0, so any missing item is
                // a problem.
                bool bProblem = false;

                if ((nMissingLocalFiles != nMissingLocalFilesRestored) || (nMissingCloudFiles != nMissingCloudFilesUploaded) || (nMissingStamp != nMissingStampRestored))
                {
                    bProblem = true;
                    if (repairMode == RepairMode.no)
                    {
                        if (nMissingLocalFiles > 0)
                            Log.Info($"{nMissingLocalFiles} fehlende lokale Dateien");
                        if (nMissingStamp > 0)
                            Log.Info($"{nMissingStamp} fehlende Stamps");
                    }
                    // Missing cloud files are listed here unless Full mode already reported them
                    // above.
                    if ((repairMode != RepairMode.Full) && (nMissingCloudFiles > 0))
                        Log.Info($"{nMissingCloudFiles } fehlende Cloud Dateien");
                }

                if (nCloudFileSizeError > 0)
                {
                    bProblem = true;
                    Log.Info($"{nCloudFileSizeError } Cloud Dateien mit falscher Größe");
                }

                // Without problems the protocol is still sent when something was missing or
                // mismatched and then repaired.
                if (!bProblem)
                {
                    sProtText = $"{ DateTime.Now } Check fehlerfrei Rows:{nRows}, LocalFiles:{ nLocalFiles }, CloudType:{ AktCloudProvider.Type }, CloudFiles:{ nCloudFiles }, MissingStamp:{ nMissingStamp }";
                    Log.Info(sProtText);
                    Tracer.Info(sProtText);
                    if (nMissingLocalFiles > 0 || nMissingCloudFiles > 0 || nCloudFileSizeError > 0)
                        Log.SendProtRecover(nLevel < 2);
                }
                else
                {
                    // A failed check always logs, traces and sends the protocol.
                    sProtText = $"{ DateTime.Now } Check failed Rows:{ nRows }, LocalFiles:{ nLocalFiles }, CloudType:{ AktCloudProvider.Type }, CloudFiles:{ nCloudFiles }, MissingStamp:{ nMissingStamp }";
                    Log.Error(sProtText);
                    Tracer.Error(sProtText);
                    Log.SendProtRecover(nLevel < 2);

                }
                UpdateSupportRepairProgress?.Invoke(this, $"Überprüfung {(bProblem==true?"mit Fehlern":"erfolgreich")} beendet");
            }
            catch (Exception ex)
            {
                Tracer.LogException("CheckStartup Exceptiopos:" + nExceptionPos, ex);
                if (nSaveMaxResult > 0)
                {
                    CysaTia.App.databaseManager.deviceConfig.MaxResultSet = nSaveMaxResult;
                    CysaTia.App.databaseManager.WriteDeviceConfig();
                    nSaveMaxResult = 0;
                }
                CloseSearch();
            }

            if (!String.IsNullOrEmpty(sPath))
                Log.WriteToFile(sPath);

            return true;
        }

        #endregion 

        #region cloudaccess

        /// <summary>
        /// Returns a user-facing message: no client connected, not authenticated, or the client's
        /// own last error text.
        /// </summary>
        public string GetLastCloudError()
        {
            if (cloudRESTClient == null)
                return "Kein Cloud-Dienst verbunden.";
            if (CysaTia.App.databaseManager.GetLastCloudErrorId() == eAREST.enError.Unauthorized)
                return "Nicht authentifiziert.";
            else
                return cloudRESTClient.LastError;
        }

        /// <summary>
        /// Reports NoCloudClient when no client exists, so callers never dereference a null client.
        /// </summary>
        public eAREST.enError GetLastCloudErrorId()
        {
            if (cloudRESTClient == null)
                return eAREST.enError.NoCloudClient;
            return cloudRESTClient.LastErrorId;
        }

        public void CancelInstallCloudConnect()
        {
            if (cloudRESTClient != null)
                cloudRESTClient.CancelInstall();
        }

        /// <summary>
        /// Pauses the cloud worker, waits one second and shows the reconnect browser popup, then
        /// resumes the worker. It returns true only when the popup returns true. It contains no
        /// await, so it runs synchronously on the caller's thread.
        /// </summary>
        public async Task<bool> CheckCloudAccessSupport()
        {
            bool? bRc = null;
            PauseWorkerCloud();
            Thread.Sleep(1000);


            PopupBrowser aPopup = new PopupBrowser(AktCloudProvider.Type, false, null, AktCloudProvider, null, enInstallMode.NeuVerbinden, null, true);
            bRc = aPopup.ShowPopup();

            ContinueWorkerCloud();
            return (bRc != null && (bool)bRc);
        }

        /// <summary>
        /// Returns true at once unless the last error is Unauthorized, Umgezogen (moved), or an
        /// unreachable server on an unknown WebDAV provider. A null client makes every comparison
        /// false, so it also returns true.
        /// </summary>
        public async Task<bool> CheckCloudAccess(enCheckCloudAccessMode from = enCheckCloudAccessMode.fromManualSync)
        {
            if (!((cloudRESTClient?.LastErrorId == eAREST.enError.Unauthorized) ||
                  (cloudRESTClient?.LastErrorId == eAREST.enError.Umgezogen) ||
                  ((cloudRESTClient?.LastErrorId == eAREST.enError.ServerNichtErreichbar) && AktCloudProvider.IsUnknownWebDAV())))
                return true;

            bool? bRc;



            // For moved cloud data the user is told and then re-attached to the new provider with
            // nurUmhaengen; the popup result decides the return value.
            if (cloudRESTClient?.LastErrorId == eAREST.enError.Umgezogen)
            {
                Vellaza.AppCenterManager.TrackEvent("CheckCloudAccess Umgezogen");
                await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, $"Ihre Cloud-Daten wurden {cloudRESTClient.LastError}. \nBitte melden Sie sich an der neuen Cloud an.", "CheckCloudAccess Umgezogen");
                PopupCloud aPopup2 = new PopupCloud(false, enInstallMode.nurUmhaengen, cloudLock.NewProvider());
                bRc = await aPopup2.ShowPopup("MainWindowInnerPopup");
                return (bRc != null && (bool)bRc);
            }

            // WebDAV users are told their credentials changed; others are told their access is
            // invalid.
            string sMessage = AktCloudProvider.IsWebDAV() ? "Ihre Cloud-Zugangsdaten haben sich geändert. Bitte melden Sie sich mit den neuen Zugangsdaten an" : "Ihre Cloud-Zugangsdaten sind ungültig. Bitte melden Sie sich erneut an";
            // The caller mode decides only the message suffix and the tracked event name.
            switch (from)
            {
                case enCheckCloudAccessMode.fromManualSync:
                    Vellaza.AppCenterManager.TrackEvent("CheckCloudAccess fromManualSync Unauthorized");
                    await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, $"{sMessage}, um Ihre Daten mit der Cloud synchronisieren zu können.", "CheckCloudAccess fromManualSync Unauthorized");
                    break;

                case enCheckCloudAccessMode.fromLoadDoc:
                    Vellaza.AppCenterManager.TrackEvent("CheckCloudAccess from loadDocument Unauthorized");
                    await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, $"{sMessage}, um das Dokument zu öffnen.", "CheckCloudAccess from loadDocument Unauthorized");
                    break;

                default:
                    Vellaza.AppCenterManager.TrackEvent("CheckCloudAccess from settings Unauthorized");
                    await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, $"{sMessage}", "CheckCloudAccess from settings Unauthorized");
                    break;
            }

            // WebDAV credentials are entered in a login popup; the loop polls every 100 ms until a
            // result exists. A false result is stored as a user abort, so later error checks see
            // the cancellation.
            if (AktCloudProvider.IsWebDAV())
            {
                PopupCloud aPopup = new PopupCloud(false, enInstallMode.NeuVerbinden, AktCloudProvider.Type);
                bRc = await aPopup.ShowPopupWebDavLogin("MainWindowInnerPopup");
                while (bRc == null)
                {
                    await Task.Delay(100);
                }
                if (!(bool)bRc)
                    cloudRESTClient.SetLastError(eAREST.enError.UserAbbruchRegistrierung, "", "CheckCloudAccess");
            }
            else
            {
                // Other providers log in through the browser popup. Any result other than true
                // returns false, and only a failure that is not a user abort is traced.
                PopupBrowser aPopupBrowser = new PopupBrowser(AktCloudProvider.Type, false, null, AktCloudProvider, null, enInstallMode.NeuVerbinden, null, true);
                bRc = aPopupBrowser.ShowPopup();
                if (bRc != true)
                {
                    if (cloudRESTClient.LastErrorId != eAREST.enError.UserAbbruchRegistrierung)
                        Tracer.Error("InstallCloudConnect cloudRESTClient.Install failed");
                    return false;
                }
            }
            return (bool)bRc;
        }
        #endregion

        #region Cloud-Loginfenster

        /// <summary>
        /// Without an existing worker it creates one only when bCreate is set, and otherwise does
        /// nothing. Each call starts a new thread on DoWork and replaces the stored thread
        /// reference.
        /// </summary>
        public void startWorkerThreadCloud(bool bCreate = false)
        {
            if (App.workerCloud == null)
            {
                if (!bCreate)
                    return;
                App.workerCloud = new WorkerCloud(GetDataPath(), DateTime.Now);
            }

            App.workerThread = new Thread(App.workerCloud.DoWork);
            App.workerThread.Start();

        }

        /// <summary>
        /// Hides the progress dialog first. For WebDAV it navigates to the login page, closes the
        /// hosting PopupBrowser if the browser sits in one, and waits for the login. Other
        /// providers run the client's Install with the browser.
        /// </summary>
        private async Task<bool> StartCloudLogin(CloudProvider.ProviderTypes provider, ProgressDialog pd, NavigationService navigationService, MarvinsBrowser browser)
        {
            if (pd != null) await pd.Hide();
            bool bRc = false;

            var cloudProvider = new CloudProvider(provider);
            if (cloudProvider.IsWebDAV())
            {
                var loginPage = new WebDavLoginPage(cloudProvider.Name(), cloudProvider.IsUnknownWebDAV(), false);
                navigationService.Navigate(loginPage);
                if (browser != null)
                {
                    PopupBrowser aPopupBrowser = browser.Parent as PopupBrowser;
                    if (aPopupBrowser != null)
                    {
                        aPopupBrowser.Close();
                    }
                }

                bRc = await loginPage.login(pd);
                // A failed WebDAV login is recorded as a user abort on the shared client.
                if (!bRc)
                {
                    cloudRESTClient.SetLastError(eAREST.enError.UserAbbruchRegistrierung, "", "StartCloudLogin");
                }
            }
            else
            {
                bRc = await cloudRESTClient.Install(browser, pd, true);
                if (!bRc)
                {
                    pd?.Hide();
                    // A user abort is expected and is not traced as an error.
                    if (cloudRESTClient.LastErrorId != eAREST.enError.UserAbbruchRegistrierung)
                        Tracer.Error("InstallCloudConnect cloudRESTClient.Install failed");
                }
            }
            return bRc;
        }



        #endregion
    }
}
