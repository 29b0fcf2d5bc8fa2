/*
 * Wraps calls to databaseMapper and cloudRESTClient for document types, tags, documents, the
 * inbound queue, addresses, history, notifications, dynamic content and gamification. Many writes
 * take _DBLock with a tag naming the operation and a 20000 timeout. If the lock is not obtained
 * they return a failure value without calling the mapper; otherwise they release the lock before
 * returning. Search, AdressSearch and OpenHistory leave their lock held after they return: rows
 * are read with FetchNext, AdressFetchNext or FetchNextHistoryRow, and the lock is released by
 * CloseSearch or by the end row of the history. Document writes pair a mapper row with
 * App.imageManager building and storing the file, and queue and background loads fetch files
 * through cloudRESTClient after OpenCloudConnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using Vellaza;
using CysaTia;
using UserConnectService = CysaTia.UserConnectService;

#nullable enable

namespace LibFunctions
{
    public partial class DatabaseManager
    {
        #region tools

        /// <summary>
        /// Runs the mapper update under the UpdateDokTyp lock and returns false without touching
        /// the database if the lock is not obtained. The lock is released before
        /// App.SetNeedsLoadDocs, which is called whatever the mapper returned.
        /// </summary>
        public bool UpdateDokuType(int DokuTypeId, string sDokuType)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.UpdateDokTyp, 20000))
                return false;
            bool rc = databaseMapper.UpdateDokuTyp(DokuTypeId, sDokuType);
            _DBLock.UnLock(DBLock.LockedBy.UpdateDokTyp);
            App.SetNeedsLoadDocs();
            return rc;
        }

        /// <summary>
        /// Same lock pattern as UpdateDokuType, but App.SetNeedsLoadDocs is not called afterwards.
        /// </summary>
        public bool RemoveDokuType(int DokuTypeId)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.RemoveDokTyp, 20000))
                return false;
            bool rc = databaseMapper.RemoveDokuTyp(DokuTypeId);
            _DBLock.UnLock(DBLock.LockedBy.RemoveDokTyp);
            return rc;
        }

        #endregion tools

        #region Doc/Tagtools

        /// <summary>
        /// Returns 0 if the lock is not obtained; otherwise returns the int the mapper gives back
        /// for the tag.
        /// </summary>
        public int AddTag(string Tag)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.AddTag, 20000))
                return 0;
            int rc = databaseMapper.AddTag(Tag);
            _DBLock.UnLock(DBLock.LockedBy.AddTag);
            return rc;
        }

        /// <summary>
        /// Unlocked lookup by id; the mapper fills Dokumente through the ref parameter alongside
        /// the returned tag text.
        /// </summary>
        public string GetTag(int TagId, ref UInt32 Dokumente)
        {
            return databaseMapper.GetTag(TagId, ref Dokumente);
        }

        /// <summary>
        /// Unlocked lookup by text, returning the mapper's int for that tag.
        /// </summary>
        public int GetTag(string sTag)
        {
            return databaseMapper.GetTag(sTag);
        }

        public bool UpdateTag(int TagId, string Tag)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.UpdateTag, 20000))
                return false;
            bool rc = databaseMapper.UpdateTag(TagId, Tag);
            _DBLock.UnLock(DBLock.LockedBy.UpdateTag);
            App.SetNeedsLoadDocs();
            return rc;
        }

        public bool RemoveTag(int TagId)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.RemoveTag, 20000))
                return false;
            bool rc = databaseMapper.RemoveTag(TagId);
            _DBLock.UnLock(DBLock.LockedBy.RemoveTag);
            return rc;
        }

        /// <summary>
        /// Inserts a row with a caller-supplied page count, filing date and device, and builds no
        /// document file. The mapper takes nPages before bBezahlt, so the argument order differs
        /// from this signature. Returns -1 if the lock is not obtained, otherwise the mapper's
        /// UInt32 result cast to int.
        /// </summary>
        public int AddDBRow(UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant, string Bezeichnung,
            string Tags, byte bBezahlt, UInt16 nPages, DateTime Ablage, UInt32 UserDevice)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.AddRow, 20000))
                return -1;

            UInt32 rc = databaseMapper.AddDBRow(AccessKeyPartner, Date, DocType, Betrag, bSteuerRelevant,
                    Bezeichnung, Tags, nPages, bBezahlt, Ablage, UserDevice);
            _DBLock.UnLock(DBLock.LockedBy.AddRow);
            return (int)rc;
        }

        /// <summary>
        /// Unlocked pass-through; ReorgCloudQueueData uses it to name the target file in the
        /// documents folder.
        /// </summary>
        public string GetDocFilename(UInt32 AccessKey)
        {
            return databaseMapper.GetDocFilename(AccessKey);
        }

        /// <summary>
        /// Creates a document from the pages held by App.imageManager. The page count comes from
        /// the image manager, and the mapper inserts the row and hands the new key back through
        /// AccessKey. Only then is the file built and stored in Neuanlage mode under that key. An
        /// AccessKey of 0 means the insert failed: the lock is released and no file is built.
        /// </summary>
        public bool AddRow(UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant, string Bezeichnung,
                string Tags, ref UInt32 AccessKey, byte bBezahlt)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.AddRow, 20000))
                return false;

            // Read once and reused for the row, the telemetry event and the gamification counter.
            var nPages = (UInt16)App.imageManager.nPages();

            AppCenterManager.TrackEvent("NewDocumentPageCount", nPages);

            AccessKey = databaseMapper.AddRow(AccessKeyPartner, Date, DocType, Betrag, bSteuerRelevant, Bezeichnung, Tags,
             nPages, bBezahlt);

            if (AccessKey == 0)
            {
                _DBLock.UnLock(DBLock.LockedBy.AddRow);
                return false;
            }

            //0.1.18.3
            bool rc = App.imageManager.BuildDokumentAndStore(AccessKey, false, ImageManager.DocUpdateMode.Neuanlage);

            // Released whether or not the build succeeded; the row keeps its key and rc carries
            // the build result.
            _DBLock.UnLock(DBLock.LockedBy.AddRow);
            App.SetNeedsLoadDocs();
            // Adds this document's pages and one document to the gamification counters. The
            // returned task is not awaited, so AddRow returns without waiting for it.
            if (bGamificationActive())
            {
                AddGamificationCount(nPages, 1);
            }

            return rc;
        }

        /// <summary>
        /// Writes the edited fields for an existing key, then rebuilds and stores the file in
        /// UpdateOhneDB mode. isEditingPages is cleared before the page count is read from the
        /// image manager.
        /// </summary>
        public bool UpdateRow(UInt32 AccessKey, UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant, string Bezeichnung,
                string Tags, byte bBezahlt)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.UpdateRow, 20000))
                return false;

            //0.1.18.3
            // kein Neuanlage->UpdateRow nach Save
            bool bNewDocument = App.imageManager.IsAktDocChanged();

            bNewDocument = true;

            App.imageManager.isEditingPages = false;

            var nPages = (UInt16)App.imageManager.nPages();

            AppCenterManager.TrackEvent("UpdateDocumentPageCount", nPages);

            bool rc = databaseMapper.UpdateRow(bNewDocument, AccessKey, AccessKeyPartner, Date, DocType, Betrag,
                    bSteuerRelevant, Bezeichnung, Tags, nPages, bBezahlt);
            // If the mapper fails, no file is built and the lock is released before returning.
            if (rc == false)
            {
                _DBLock.UnLock(DBLock.LockedBy.UpdateRow);
                return false;
            }

            if (bNewDocument == false)
            {
                _DBLock.UnLock(DBLock.LockedBy.UpdateRow);
                return true;
            }

            //0.1.18.3
            rc = App.imageManager.BuildDokumentAndStore(AccessKey, false, ImageManager.DocUpdateMode.UpdateOhneDB);

            // Released after the build, whatever the build returned.
            _DBLock.UnLock(DBLock.LockedBy.UpdateRow);

            App.SetNeedsLoadDocs();

            if (bGamificationActive())
            {
                AddGamificationCount(nPages, 1);
            }

            return rc;
        }

        /// <summary>
        /// Rebuilds and stores the file in Update mode without taking _DBLock and without writing
        /// any row fields.
        /// </summary>
        public bool UpdateDocument(UInt32 AccessKey)
        {
            App.imageManager.isEditingPages = false;

            //0.1.18.3
            var rc = App.imageManager.BuildDokumentAndStore(AccessKey, false, ImageManager.DocUpdateMode.Update);

            return rc;
        }

        /// <summary>
        /// Calls App.SetNeedsLoadDocs even when the mapper reports failure.
        /// </summary>
        public bool DeleteDocument(UInt32 AccessKey)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.DeleteDocument, 20000))
                return false;

            bool rc = databaseMapper.DeleteDocument(AccessKey);

            _DBLock.UnLock(DBLock.LockedBy.DeleteDocument);
            App.SetNeedsLoadDocs();
            return rc;
        }

        /// <summary>
        /// Files a document taken from the inbound queue. Like AddRow, it inserts the row and
        /// receives the new key. The build then runs in AblageQueueDoc mode and also receives
        /// AccessKeyQueue. Unlike AddRow, it calls neither App.SetNeedsLoadDocs nor the
        /// gamification counter.
        /// </summary>
        public bool AddRowFromQueue(UInt32 AccessKeyQueue, UInt32 AccessKeyPartner, DateTime Date, UInt16 DocType, double Betrag, byte bSteuerRelevant,
           string Bezeichnung, string Tags, ref UInt32 AccessKey, byte bGezahlt)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.AddRowFromQueue, 20000))
                return false;

            var nPages = (UInt16)App.imageManager.nPages();

            AppCenterManager.TrackEvent("NewQueueDocumentPageCount", nPages);

            // The page count is read from the image manager again here instead of reusing nPages.
            AccessKey = databaseMapper.AddRow(AccessKeyPartner, Date, DocType, Betrag, bSteuerRelevant, Bezeichnung, Tags,
                (UInt16)App.imageManager.nPages(), bGezahlt);
            if (AccessKey == 0)
            {
                _DBLock.UnLock(DBLock.LockedBy.AddRowFromQueue);
                return false;
            }

            //0.1.18.3
            bool rc = App.imageManager.BuildDokumentAndStore(AccessKey, false, ImageManager.DocUpdateMode.AblageQueueDoc, AccessKeyQueue);

            // Cleared after the build and before the lock is released.
            App.imageManager.isEditingPages = false;

            _DBLock.UnLock(DBLock.LockedBy.AddRowFromQueue);
            return rc;
        }

        /// <summary>
        /// Takes the Search lock and leaves it held on success. Rows are then read with FetchNext,
        /// and CloseSearch releases the lock. If the lock is not obtained, it returns 0 without
        /// searching.
        /// </summary>
        public int SearchBezeichnung(string Bezeichnung)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.Search, 20000))
                return 0;

            return databaseMapper.SearchBezeichnung(Bezeichnung);
        }

        /// <summary>
        /// Returns the next row of the open search from the mapper and neither takes nor releases a
        /// lock.
        /// </summary>
        public DocInfo? FetchNext()
        {
            return databaseMapper.FetchNext();
        }

        /// <summary>
        /// Starten der Suche
        /// </summary>
        public int Search(DateTime AblageDatumVon, DateTime AblageDatumBis, UInt32 AccessKeyPartner,
            DateTime DateVon, DateTime DateBis, UInt16 DocType, double BetragVon,
            double BetragBis, SearchFlags searchFlags = null, string sBezeichnung = "", string Tags = "", string Volltext = "")
        {
            // As in SearchBezeichnung, the Search lock stays taken after this returns; CloseSearch
            // must follow to release it.
            if (!_DBLock.Lock(DBLock.LockedBy.Search, 20000))
                return 0;

            return databaseMapper.Search(AblageDatumVon, AblageDatumBis, AccessKeyPartner, DateVon, DateBis, DocType, BetragVon,
                BetragBis, searchFlags, sBezeichnung, Tags, Volltext);
        }

        public void CloseSearch()
        {
            // Unlocks only when IsLockedBy reports Search as the holder, so calling CloseSearch
            // with no search open does nothing.
            if (_DBLock.IsLockedBy(DBLock.LockedBy.Search))
            {
                _DBLock.UnLock(DBLock.LockedBy.Search);
            }
        }

        /// <summary>
        /// Returns an empty string for the Unix epoch and for DateTime.MinValue. DateTime equality
        /// compares ticks only, so a local-kind value at that epoch instant matches too. Any other
        /// value gives the short date and short time of the current culture, joined by a space.
        /// </summary>
        public string sDateTime(DateTime dt)
        {
            DateTime dtMinValue = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (dt == dtMinValue)
                return "";

            if (dt == DateTime.MinValue)
                return "";

            return dt.ToShortDateString() + " " + dt.ToShortTimeString();
        }

        #endregion Doc/Tagtools

        #region InQueue

        /// <summary>
        /// Unlocked pass-through: the mapper fills row for the given index, and its UInt32 result
        /// is returned unchanged.
        /// </summary>
        public UInt32 inQueueGet(UInt32 index, ref ReturnInQueueRow row)
        {
            return databaseMapper.inQueueGet(index, ref row);
        }

        /// <summary>
        /// Opens a queued job as the current document. The mapper supplies the job's file name, the
        /// file is downloaded from the cloud queue folder and loaded into App.imageManager under
        /// AccessKey. A non-PDF file then goes through page editing, page analysis and an OCR wait.
        /// A PDF is read with LoadVellazaPDF, and the result is handed to App.Indexinfos.
        /// </summary>
        public async Task<bool> inQueueOpen(UInt32 AccessKey)
        {
            Tracer.Info("inQueueOpen AccessKey:" + AccessKey.ToString());

            string sFilename = databaseMapper.inQueueOpen(AccessKey);
            if (string.IsNullOrEmpty(sFilename))
            {
                Tracer.Error("inQueueOpen failed AccessKey:" + AccessKey.ToString());
                return false;
            }
            // Connects with the NoCloud provider type before cloudRESTClient is used.
            if (await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud) == false)
            {
                return false;
            }

            // Für den Fall das Queue-Job noch nicht in Azure gespeichert ist
            byte[]? data = await cloudRESTClient.downloadFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Queue, sFilename);
            // Retries only while the error is NoDataFound, one second apart. The check runs with
            // nTries at 3, 2, 1 and 0 and gives up at -1, so after the first attempt up to four
            // more downloads are made, five in all.
            var nTries = 3;
            while (data == null)
            {
                if (nTries-- < 0
                    || cloudRESTClient.LastErrorId != eAREST.enError.NoDataFound)
                {
                    return false;
                }
                await Task.Delay(1000);
                Tracer.Info("Load Queue Dokument try one more time");
                data = await cloudRESTClient.downloadFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Queue, sFilename);
            }

            if (!App.imageManager.LoadMemoryDocument(AccessKey, data))
                return false;

            // For images, the method returns only after App.Indexinfos.WaitForOCR completes.
            if (App.imageManager.AktDocFormat() != ImageManager.DocFormat.PDF)
            {
                if (App.imageManager.StartEditAktDoc(true) == false)
                    return Tracer.Error("inQueueOpen StartEditAktDoc failed");

                StartAnalyzePagesInCache();

                await App.Indexinfos.WaitForOCR();
            }
            else
            {
                // A PDF that LoadVellazaPDF cannot read is only logged; inQueueOpen still returns
                // true.
                if (App.databaseManager.LoadVellazaPDF(data, out DocInfo? info, out AdressInfo? adress, out AdressInfo? sender))
                {
                    App.Indexinfos.LoadVellazaPDFDocInfo(info, adress, sender);
                }
                else
                {
                    Tracer.Error("DatabaseManager inQueueOpen LoadVellazaPDF returned false");
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a local job file whose first four bytes are a UInt32 key in BinaryReader's
        /// little-endian order. It then acts on the cloud queue entry named after the file's base
        /// name plus ".DAT", so a path ending in "12.tmp" targets "12.DAT". A key of 0 deletes that
        /// entry; any other key moves it into the documents folder under the file name the mapper
        /// holds for the key.
        /// </summary>
        public async Task<Boolean> ReorgCloudQueueData(string filePath)
        {
            if (await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud) == false)
            {
                return false;
            }

            try
            {
                using (FileStream fs = new(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (var r = new BinaryReader(fs))
                    {
                        UInt32 AccessKey = r.ReadUInt32();
                        string filename = Path.GetFileNameWithoutExtension(filePath) + ".DAT";
                        if (0 == AccessKey)
                        {
                            // Der Job soll gelöscht werden, 
                            // ist bereits im Azure an Delete Querded worden
                            return await cloudRESTClient.deleteFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Queue, filename);
                        }
                        else
                        {
                            // Der Job soll in Dokumente verschoben werden
                            var docfilename = databaseMapper.GetDocFilename(AccessKey);
                            return await cloudRESTClient.moveFile(eAREST.KnownFiles.ByFilename, eAREST.KnownFiles.ByFilename,
                                eAREST.Folders.Queue, eAREST.Folders.Documents, filename, docfilename);
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // IOException also covers a file shorter than four bytes, because
                // EndOfStreamException derives from it.
                return Tracer.Error(String.Format("ReorgCloudQueueData Open File {0} failed. {1}", filePath, ex.Message));
            }
        }

        /// <summary>
        /// Downloads at most one pending document per call. The mapper names the next file and its
        /// key, the bytes are fetched from the cloud documents folder and handed to
        /// App.imageManager, and OnUpdateData is raised for that key. Returns 1 after a document is
        /// loaded, 0 on any failure and -1 when the mapper has nothing to load.
        /// </summary>
        public async Task<int> LoadBackgroudData()
        {
            UInt32 AccessKey = 0;

            var sFileToLoad = databaseMapper.GetNextDocToLoad(ref AccessKey);
            databaseMapper.GetNextDocToUpLoad();       // obsolete
            // An empty name from the mapper means nothing is waiting, which gives -1.
            if (sFileToLoad.Length > 0)
            {
                if (await OpenCloudConnect(CloudProvider.ProviderTypes.NoCloud) == false)
                {
                    return 0;
                }

                byte[]? data = await cloudRESTClient.downloadFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, sFileToLoad);
                if (data == null)
                {
                    return 0;
                }

                if (App.imageManager.BackgroudDocLoaded(data, AccessKey, sFileToLoad, ImageManager.enBackgroundDocLoadedMode.DownloadCloudNormal) == false)
                    return 0;

                OnUpdateData(new UpdateDataEventArgs(AccessKey));

                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Removes the queue entry under the InQueueRemove lock. Only a successful removal cancels
        /// the current edit; a failed one leaves App.imageManager untouched.
        /// </summary>
        public bool inQueueRemove(UInt32 AccessKey)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.InQueueRemove, 20000))
                return false;

            Tracer.Info("inQueueRemove AccessKey:" + AccessKey.ToString());

            if (databaseMapper.inQueueRemove(AccessKey) == false)
            {
                _DBLock.UnLock(DBLock.LockedBy.InQueueRemove);
                Tracer.Error("inQueueRemove failed AccessKey:" + AccessKey.ToString());
                return false;
            }

            // Cancelled while the lock is still held.
            App.imageManager.CancelEditAktDoc();
            _DBLock.UnLock(DBLock.LockedBy.InQueueRemove);
            return true;
        }

        /// <summary>
        /// Unlocked pass-through to the mapper.
        /// </summary>
        public bool InQueueSetRetry(uint AccessKey, DateTime RetryDateTime)
        {
            return databaseMapper.InQueueSetRetry(AccessKey, RetryDateTime);
        }

        #endregion InQueue

        #region Address

        /// <summary>
        /// Unpacks adressInfo and inserts it under the AdressAddRow lock, narrowing Type to ushort
        /// for the mapper. Returns 0 if the lock is not obtained.
        /// </summary>
        public UInt32 AdressAddRow(AdressInfo adressInfo)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.AdressAddRow, 20000))
                return 0;

            UInt32 rc = databaseMapper.AdressAddRow((ushort)adressInfo.Type, adressInfo.Name1, adressInfo.Name2, adressInfo.Name3, adressInfo.Land,
                    adressInfo.PLZ, adressInfo.Ort, adressInfo.Strasse, adressInfo.EMail, adressInfo.Telefon, adressInfo.KundenNr,
                    adressInfo.Bankverbindung, adressInfo.Website);
            _DBLock.UnLock(DBLock.LockedBy.AdressAddRow);

            return rc;
        }

        /// <summary>
        /// Field-by-field form of the overload above, with the same lock tag and the same 0 on lock
        /// timeout.
        /// </summary>
        public UInt32 AdressAddRow(UInt16 Type, string sName1, string sName2, string sName3, string sLand, string sPLZ, string sOrt, string sStrasse,
            string sEmail, string sTelefon, string sKundenNr, string sBankverbindung, string sWebsite)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.AdressAddRow, 20000))
                return 0;

            UInt32 rc = databaseMapper.AdressAddRow(Type, sName1, sName2, sName3, sLand, sPLZ, sOrt, sStrasse,
                    sEmail, sTelefon, sKundenNr, sBankverbindung, sWebsite);
            _DBLock.UnLock(DBLock.LockedBy.AdressAddRow);

            return rc;
        }

        /// <summary>
        /// Calls App.SetNeedsLoadDocs after the update, whatever the update returned.
        /// </summary>
        public bool AddressUpdate(UInt32 AccessKey, UInt16 Type, string sName1, string sName2, string sName3, string sLand, string sPLZ, string sOrt, string sStrasse,
            string sEmail, string sTelefon, string sKundenNr, string sBankverbindung, string sWebsite)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.AdressUpdateRow, 20000))
                return false;

            bool rc = databaseMapper.AdressUpdate(AccessKey, Type, sName1, sName2, sName3, sLand, sPLZ, sOrt, sStrasse,
                sEmail, sTelefon, sKundenNr, sBankverbindung, sWebsite);
            _DBLock.UnLock(DBLock.LockedBy.AdressUpdateRow);
            App.SetNeedsLoadDocs();

            return rc;
        }

        public int AdressAutofill(string sBezeichung)
        {
            return databaseMapper.AdressAutofill(sBezeichung);
        }

        public AdressInfo? AdressGet(UInt32 AccessKey)
        {
            return databaseMapper.AdressGet(AccessKey);
        }

        /// <summary>
        /// Deletes without taking _DBLock, unlike the add and update calls.
        /// </summary>
        public bool AdressDelete(UInt32 AccessKey)
        {
            return databaseMapper.AdressDelete(AccessKey);
        }

        /// <summary>
        /// Uses the same Search lock tag as Search, so the lock stays held after return. Results
        /// come from AdressFetchNext, and CloseSearch releases the lock. Returns 0 if the lock is
        /// not obtained.
        /// </summary>
        public int AdressSearch(DateTime AnlageDatumVon, DateTime AnlageDatumBis, UInt16 Type, string sName, string sLand,
            string sPLZ, string sOrt, string sStrasse, string sEmail, string sTelefon, string sKundenNr, string sBankverbindung,
            string sWebsite)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.Search, 20000))
                return 0;

            int rc = databaseMapper.AdressSearch(AnlageDatumVon, AnlageDatumBis, Type, sName, sLand, sPLZ,
                    sOrt, sStrasse, sEmail, sTelefon, sKundenNr, sBankverbindung, sWebsite);
            return rc;
        }

        public AdressInfo? AdressFetchNext()
        {
            return databaseMapper.AdressFetchNext();
        }

        public AdressInfoAutoFill? AdressFetchNextAutoFill()
        {
            return databaseMapper.AdressFetchNextAutoFill();
        }

        #endregion Address

        #region SendFunctions
        public bool isNetworkConnected()
        {
            return databaseMapper.isNetworkConnected();
        }

        public string GetNextDocToLoad(ref UInt32 AccessKey)
        {
            return databaseMapper.GetNextDocToLoad(ref AccessKey);
        }

        /// <summary>
        /// If the lock is not obtained, returns a newly constructed StatusData instead of the
        /// mapper's data.
        /// </summary>
        public StatusData GetStatusData(UInt32 Mode)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.GetStatusData, 20000))
                return new StatusData();

            var rc = databaseMapper.GetStatusData(Mode);
            _DBLock.UnLock(DBLock.LockedBy.GetStatusData);
            return rc;
        }

        public string GetSendSignature()
        {
            return databaseMapper.GetSendSignature();
        }

        public string GetSubject(UInt32 AccessKey)
        {
            return databaseMapper.GetSubject(AccessKey);
        }

        public bool SetSendSignature(string Signature)
        {
            return databaseMapper.SetSendSignature(Signature);
        }


        public string GetCloudConfigData(CloudProvider.ProviderTypes provider)
        {
            return databaseMapper.GetCloudConfigData(provider);
        }

        public bool SetCloudConfigData(CloudProvider.ProviderTypes provider, string sData)
        {
            return databaseMapper.SetCloudConfigData(provider, sData);
        }

        public void KnallBumm(UInt32 Type)
        {
            databaseMapper.KnallBumm(Type);
        }

        /// <summary>
        /// DoUpdate
        /// </summary>
        public async Task<bool> DoUpdate()
        {
            // Each step runs when the stored old version is below its threshold, so the steps add
            // up. An oldVersion of 140 skips the 137 step but runs the 142 and 153 steps; 160 runs
            // none of them. The registry step at the end runs on every call.
            if (deviceConfig.oldVersion < 137)
            {
                // SyncMode is raised by one and deviceConfig is written out immediately.
                deviceConfig.SyncMode += 1;
                WriteDeviceConfig();
            }

            if (deviceConfig.oldVersion < 142)
            {
                // Switches on empty page detection in the active capture template and stores the
                // template through the image manager.
                var ct = App.scanner.AktCaptureTemplate();
                ct.m_EmptyPageDetection = 1;
                App.imageManager.UpdateCaptureTemplate(ct);
            }

            //0.1.16.9
            if (deviceConfig.oldVersion < 153)
            {
                Tracer.Info("DatabaseManager DoUpdate 153 Refresh Lizenz");

                Lizenz.RefreshLizenz();
            }

            // 0.1.5
            // Lang ist es her: Es gab fuer AllIn die Lizenzen Central, Desktop, Smartphone,... diese wurden
            // zu AllIn und All3E zusammen gefuehrt. Bisher wurde in 
            // Registry der Pfad VellazaCentral\Lizenz genutzt. Hier folgt der Update an auf den neuen Pfad.
            WriteLizenzToRegistryOnDemand();

            // Always returns true; no step's result is checked.
            return true;
        }

        /// <summary>
        /// Holds the ReadHistroy lock for the whole dump and releases it on both the failure and
        /// the success path.
        /// </summary>
        public bool DumpHistoryToFile(string filePath)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.ReadHistroy, 20000))
                return false;

            if (!databaseMapper.DumpHistoryToFile(filePath))
            {
                _DBLock.UnLock(DBLock.LockedBy.ReadHistroy);
                return false;
            }

            _DBLock.UnLock(DBLock.LockedBy.ReadHistroy);
            return true;
        }

        /// <summary>
        /// On success, the ReadHistroy lock stays held, and FetchNextHistoryRow releases it when it
        /// returns the end row. A mapper result of 0 or less counts as failure and frees the lock
        /// here.
        /// </summary>
        public bool OpenHistory()
        {
            if (!_DBLock.Lock(DBLock.LockedBy.ReadHistroy, 20000))
                return false;
            if (databaseMapper.OpenHistory() <= 0)
            {
                _DBLock.UnLock(DBLock.LockedBy.ReadHistroy);
                return false;
            }
            return true;
        }

        public HistoryRow FetchNextHistoryRow()
        {
            var row = databaseMapper.FetchNextHistoryRow();
            // A row whose m_AnlageDateTime is DateTime.MinValue marks the end of the history and
            // releases the lock taken by OpenHistory.
            if (row.m_AnlageDateTime == DateTime.MinValue)
                _DBLock.UnLock(DBLock.LockedBy.ReadHistroy);
            return row;
        }


        public DateTime DateTimeFromLib(UInt32 dateSec)
        {
            return databaseMapper.DateTimeFromLib(dateSec);
        }

        #endregion SendFunctions

        /// <summary>
        /// Shows a popup with a password box and waits for the answer by polling pop.result every
        /// 100 ms. Returns (false, "") on cancel and (true, trimmed text) on OK. The caption pairs
        /// for OK and cancel are OK/Abbrechen for a second device, OK/Neuinstallation in setup, and
        /// Wiederherstellen/Weiter otherwise.
        /// </summary>
        async Task<Tuple<bool, string?>> showPWPopup(string msg, bool isInSetup, bool zweitGeraet)
        {
            string? sDBPassword = "";
            PopupWindow popupWindow = new();

            Popup pop = new Popup("Info", msg, "Ok", "Abbrechen");

            CustomPasswordBox password = new CustomPasswordBox();
            password.Margin = new Thickness(16);
            // Inserted at child index 2 of PopupGrid, which therefore needs at least two children
            // already, or Insert throws.
            pop.PopupGrid.Children.Insert(2, password);
            System.Windows.Controls.DockPanel.SetDock(password, System.Windows.Controls.Dock.Top);
            System.Windows.Input.FocusManager.SetFocusedElement(pop, password);

            // zweitGeraet is checked first, so it wins over isInSetup when both are set.
            if (zweitGeraet)
                pop.btnCancel.Content = "Abbrechen";
            else
            if (isInSetup)
                pop.btnCancel.Content = "Neuinstallation";
            else
                pop.btnCancel.Content = "Weiter";

            if (isInSetup || zweitGeraet)
                pop.btnOK.Content = "OK";
            else
                pop.btnOK.Content = "Wiederherstellen";

            // Finished only closes the window; the wait below detects completion through
            // pop.result.
            pop.Finished += (a, b) => popupWindow.ClosePopup();

            popupWindow.ShowPopup(pop, true);

            while (pop.result == null)
                await Task.Delay(100);

            // pop.result is non-null at this point, and a false value is treated as cancel.
            if (!(bool)pop.result)
                return Tuple.Create(false, sDBPassword);

            sDBPassword = password.Text;
            return Tuple.Create(true, sDBPassword?.Trim());
        }

        #region Credential

        public bool SetCredential(string sUsername, string sPassword)
        {
            return databaseMapper.SetCredential(sUsername, sPassword);
        }

        public string GetCredential(string sUsername)
        {
            return databaseMapper.GetCredential(sUsername);
        }

        #endregion Credential

        //0.1.22.0
        public UInt32 WriteNotification(UInt32 AccessKey, string Title, string Message, DateTime dateTimeUTC)
        {
            return databaseMapper.WriteNotification(AccessKey, Title, Message, dateTimeUTC);
        }

        public bool GetNotification(UInt32 AccessKey, ref string Title, ref string Message, ref DateTime dateTimeUTC)
        {
            return databaseMapper.GetNotification(AccessKey, ref Title, ref Message, ref dateTimeUTC);
        }

        public bool FetchNotification(ref UInt32 nIndex, ref string Title, ref string Message, ref DateTime dateTimeUTC)
        {
            return databaseMapper.FetchNotification(ref nIndex, ref Title, ref Message, ref dateTimeUTC);
        }

        public bool DeleteNotification(UInt32 AccessKey)
        {
            return databaseMapper.DeleteNotification(AccessKey);
        }

        /// <summary>
        /// Reads the anonymous ident, then counts documents and pages on a worker thread and
        /// registers the account with those totals. Only after the service reports success is the
        /// licence option for the account type set: Anonym 8, Avator 16, KlarName 24, and any other
        /// type leaves 0. Exceptions, including those from the worker task, are logged and give
        /// false.
        /// </summary>
        public async Task<bool> RegisterGamificationAccount(UserConnectService.GamificationAccountTyp gamificationAccountTyp, string sName)
        {
            bool rc = false;
            try
            {
                String AnonymousIdent = databaseMapper.GetAnonymousIdent();
                Tracer.Info("RegisterGamificationAccount " + AnonymousIdent);
                UserConnectService.UserConnectService service = new UserConnectService.UserConnectService();

                UInt32 nDocuments = 0;
                UInt32 nPages = 0;
                await Task.Run(() =>
                {
                    databaseMapper.GetDocsPages(ref nDocuments, ref nPages);
                    rc = service.RegisterGamificationAccount(AnonymousIdent, gamificationAccountTyp, sName, nPages, nDocuments);
                    return;
                });

                UInt32 nOptionGamification = 0;
                switch (gamificationAccountTyp)
                {
                    case UserConnectService.GamificationAccountTyp.Anonym:
                        nOptionGamification = 8;
                        break;

                    case UserConnectService.GamificationAccountTyp.Avator:
                        nOptionGamification = 16;
                        break;

                    case UserConnectService.GamificationAccountTyp.KlarName:
                        nOptionGamification = 24;
                        break;
                }
                // A failed registration leaves the licence option unchanged.
                if (rc == true)
                {
                    rc = SetLizenzOption(nOptionGamification, true);
                }
            }
            catch (Exception e)
            {
                rc = false;
                Tracer.LogException("RegisterGamificationAccount", e);
            }

            return rc;
        }

        /// <summary>
        /// Sends the increments together with the current totals from GetDocsPages, all on a worker
        /// thread. The result is the service's answer, or false after a logged exception. AddRow
        /// and UpdateRow pass their page count and one document.
        /// </summary>
        public async Task<bool> AddGamificationCount(UInt32 nIncPages, UInt32 nIncDocuments)
        {
            bool rc = false;
            try
            {
                await Task.Run(() =>
                {
                    string AnonymousIdent = databaseMapper.GetAnonymousIdent();
                    UserConnectService.UserConnectService service = new UserConnectService.UserConnectService();

                    UInt32 nDocuments = 0;
                    UInt32 nPages = 0;
                    databaseMapper.GetDocsPages(ref nDocuments, ref nPages);

                    rc = service.AddGamificationCount(AnonymousIdent, nIncPages, nIncDocuments, nPages, nDocuments);
                    return;
                });
            }
            catch (Exception e)
            {
                rc = false;
                Tracer.LogException("AddGamificationCount", e);
            }

            return rc;
        }

        /// <summary>
        /// Returns null when the service call throws; the exception is only logged.
        /// </summary>
        public async Task<UserConnectService.rcGamificationData> GamificationData()
        {
            UserConnectService.rcGamificationData rc = null;

            try
            {
                await Task.Run(() =>
                {
                    string AnonymousIdent = databaseMapper.GetAnonymousIdent();
                    UserConnectService.UserConnectService service = new UserConnectService.UserConnectService();

                    rc = service.GetGamificationData(AnonymousIdent);
                    return;
                });
            }
            catch (Exception e)
            {
                Tracer.LogException("GamificationData", e);
            }

            return rc;
        }

        /// <summary>
        /// Returns an empty string if reading the ident throws.
        /// </summary>
        public String GamificationIdent()
        {
            try
            {
                return databaseMapper.GetAnonymousIdent();
            }
            catch (Exception e)
            {
                Tracer.LogException("GamificationIdent", e);
            }

            return "";
        }

        /// <summary>
        /// Turns the mapper's three out values into a return value plus two out parameters.
        /// </summary>
        public DocInfo AnalyzeDoc(UInt32 AccessKey, out AdressInfo adressInfo, out AnalyzerAditionalInfo analyzerAditionalInfo)
        {
            databaseMapper.AnalyzeDoc(AccessKey, out DocInfo docInfo, out adressInfo, out analyzerAditionalInfo);
            return docInfo;
        }

        public async Task<bool> CheckInternetConnectivity()
        {
            return await databaseMapper.CheckInternetConnectivity();
        }

        /// <summary>
        /// Used by inQueueOpen for queued PDF files.
        /// </summary>
        public bool LoadVellazaPDF(byte[] data, out DocInfo? docInfo, out AdressInfo? adressInfo, out AdressInfo? sender)
        {
            return databaseMapper.LoadVellazaPDF(data, out docInfo, out adressInfo, out sender);
        }

        public bool WriteMailConfigData(MailConfigData mailConfigData)
        {
            return databaseMapper.WriteMailConfigData(mailConfigData);
        }

        public bool ReadMailConfigData(out MailConfigData mailConfigData)
        {
            return databaseMapper.ReadMailConfigData(out mailConfigData);
        }

        #region DynContent

        /// <summary>
        /// Fetches dynamic content items from the service, upserts each one into the local store
        /// and then saves once. The condition mask is 0x04, plus 0x10 when bDesktopVersionAvailible
        /// is true, giving 0x14. The network call runs before the UpdateDynContent lock is taken,
        /// so the lock covers only the writes.
        /// </summary>
        public async Task<bool> LoadDynContentItems()
        {
            bool rc = false;
            try
            {
                int nToken = GetToken("", "", "");

                UserConnectService.UserConnectService service = new UserConnectService.UserConnectService();
                await Task.Run(() =>
                {
                    int nCondition = 0x04;
                    if (bDesktopVersionAvailible())
                        nCondition += 0x10;

                    UserConnectService.DynContentItem[] items = service.GetDynContent(nToken, nCondition, 0, DateTime.MinValue);
                    // If the lock is not obtained, the fetched items are dropped and false is
                    // returned.
                    if (!_DBLock.Lock(DBLock.LockedBy.UpdateDynContent, 20000))
                    {
                        rc = false;
                        return;
                    }

                    foreach (var item in items)
                    {
                        databaseMapper.DynContentUpdateOrInsert(item);
                    }
                    // Saved once, after every item has been upserted.
                    databaseMapper.DynContentSave();
                    _DBLock.UnLock(DBLock.LockedBy.UpdateDynContent);
                    rc = true;
                    return;
                });
            }
            catch (Exception e)
            {
                rc = false;
                _DBLock.UnLock(DBLock.LockedBy.UpdateDynContent);
                Tracer.LogException("RegisterGamificationAccount", e);
            }

            return rc;
        }

        /// <summary>
        /// Passes ID and RetryIn to the mapper under the DynContentShown lock; returns false if the
        /// lock is not obtained.
        /// </summary>
        public bool DynContentShown(UInt32 ID, UInt32 RetryIn)
        {
            if (!_DBLock.Lock(DBLock.LockedBy.DynContentShown, 20000))
                return false;

            bool bRc = databaseMapper.DynContentShown(ID, RetryIn);

            _DBLock.UnLock(DBLock.LockedBy.DynContentShown);

            return bRc;
        }

        public UInt32 GetDynContent(UInt32 enTrigger, out String URL, out String Text,
            out UserConnectService.enDynContentItemType itemType)
        {
            // The out values are set before the lock attempt, so a lock timeout returns 0 with
            // empty strings and InfoPopup as the item type.
            URL = "";
            Text = "";
            itemType = UserConnectService.enDynContentItemType.InfoPopup;

            if (!_DBLock.Lock(DBLock.LockedBy.GetDynContent, 20000))
                return 0;

            UInt32 nSchriftID = databaseMapper.GetDynContent(enTrigger, out URL, out Text, out itemType);

            _DBLock.UnLock(DBLock.LockedBy.GetDynContent);

            return nSchriftID;
        }

        #endregion DynContent

        #region Encryption
        public bool EncryptString(uint provider, String s, out String EncryptString)
        {
            return databaseMapper.EncryptString(provider, s, out EncryptString);
        }

        #endregion Encryption

        public String? GetFullAccessKey(UInt32 AccessKey)
        {
            return databaseMapper.GetFullAccessKey(AccessKey);
        }

        public DocInfo GetRow(UInt32 AccessKey)
        {
            return databaseMapper.GetRow(AccessKey);
        }

        public DocInfo GetRowFullAccessKey(String sFullAccessKey)
        {
            return databaseMapper.GetRowFullAccessKey(sFullAccessKey);
        }

        /// <summary>
        /// When BelegLeserActive is false, no analysis starts and true is returned, so callers see
        /// success either way.
        /// </summary>
        public bool StartAnalyzePage(UInt32 nPage)
        {
            if (deviceConfig.BelegLeserActive == false)
                return true;

            return databaseMapper.StartAnalyzePage(nPage);
        }
    }
}
