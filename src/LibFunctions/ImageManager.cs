/*
 * Wraps an image and document engine reached through the IOpenCVMapper given to the constructor;
 * most methods pass their arguments to it unchanged, and this class adds the state around those
 * calls. Detected crop corners live in raute, which the mapper fills by reference and CutAuto
 * smooths through cutRauteOptimizer before cutting. aufnahmeAktPara holds the scale factors that
 * move those corners between engine, still-image and edit-screen coordinates. Pages loaded from
 * JPEG data are queued in PageToReadOCR, which ReadOCR drains one page at a time while
 * CancelAndClearOCRQueue may empty it from another thread. LoadFileLocalDocument falls back from
 * local storage to the cloud and retries after connectivity and access checks.
 */
using CysaTia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace LibFunctions
{
    public class ImageManager
    {
        public enum DocFormat
        {
            Image = 0,
            PDF = 1,
            TXT = 2
        };

        /// <summary>
        /// Extensions are upper case and carry no leading dot, so a file's extension has to be
        /// normalised in the same way before it is compared against this list.
        /// </summary>
        public static readonly string[] FileType = new string[] { "PDF", "TIF", "TIFF", "JPG", "JP2", "JPEG", "BMP", "PNG", "DIB", "PPM", "PGM", "PBM" };

        /// <summary>
        /// Result codes of LoadFileLocalDocument, which can return every value here except
        /// cloudMoved.
        /// </summary>
        public enum rcLoad
        {
            OK = 0,
            LocalOnlyFailed = 1,
            NoCloudConnect = 2,
            CloudNotExists = 3,
            CloudUnknownError = 4,
            cloudMoved = 5,
            NoInternetConnect = 6
        };

        /// <summary>
        /// Passed unchanged to the mapper by BackgroudDocLoaded, where DownloadCloudNormal is the
        /// default.
        /// </summary>
        public enum enBackgroundDocLoadedMode
        {
            DownloadCloudNormal = 0,
            RepairDownload = 1,
            RepairStampOnly = 2
        };

        public ImageManagerConfigPara ConfigPara = new ImageManagerConfigPara();

        /// <summary>
        /// Scale factors, still size and capture status for the current page. AktImagePage
        /// refreshes the sizes, StartAufnahme and StatusAufnahme set the status, and every
        /// coordinate conversion below reads the factors from here.
        /// </summary>
        public AufnahmeAktPara aufnahmeAktPara = new AufnahmeAktPara();

        /// <summary>
        /// Four corner points in ap[0] to ap[3]. LoadAndCalcCliping and CalcCliping have the mapper
        /// write them by reference, and CutAuto replaces the whole object with the optimiser's
        /// result.
        /// </summary>
        public CutRaute raute = new CutRaute();
        /// <summary>
        /// Collects one raute per StatusAufnahme call. StartAufnahme and clearRaute reset it.
        /// </summary>
        protected CutRauteOptimizer cutRauteOptimizer = new CutRauteOptimizer();

        /// <summary>
        /// Set while ReadOCR is working on a page and reset once the queue is empty. It is written
        /// outside LockOCRQueue.
        /// </summary>
        protected bool bOCRIsRunning = false;
        /// <summary>
        /// FIFO of page numbers waiting for OCR. The front entry stays in the list until its read
        /// has finished, so Count includes the page currently being read. ReadOCR treats a queued 0
        /// as an empty queue: its loop stops and the entry is not removed.
        /// </summary>
        public List<uint> PageToReadOCR = new List<uint>();

        /// <summary>
        /// Mirrors the result of StartEditAktDoc and is cleared by CancelEditAktDoc. StartAufnahme
        /// passes it to the mapper, and while it is true ReadOCR skips StartAnalyzePage.
        /// </summary>
        public bool isEditingPages = false;
        public IOpenCVMapper openCVMapper;

        /// <summary>
        /// Held for a whole ReadOCR run, so only one thread drains the queue at a time.
        /// LockOCRQueue guards the list and the clear counter and is held only briefly, so adding
        /// and clearing pages is not blocked during a long OCR read.
        /// </summary>
        private object LockOCREngine = new object();
        private object LockOCRQueue = new object();
        /// <summary>
        /// Counts CancelAndClearOCRQueue calls; guarded by LockOCRQueue.
        /// </summary>
        private int nOCRQueueClearCount = 0;

        /// <summary>
        /// Makes GetTextDocument and GetText wait for each other, so only one text query reaches
        /// the mapper at a time.
        /// </summary>
        private object LoadTextObject = new object();

        /// <summary>
        /// Every forwarding method depends on this mapper. A null argument is stored without a
        /// check, and the first call made through it then throws.
        /// </summary>
        public ImageManager(IOpenCVMapper Mapper)
        {
            openCVMapper = Mapper;
        }


        public string Version()
        {
            return openCVMapper.Version();
        }


        /// <summary>
        /// Loads a raw frame and has the mapper write the four detected corners into raute.ap by
        /// reference. Unlike CalcCliping, this method does not clear raute first.
        /// </summary>
        public bool LoadAndCalcCliping(IntPtr data, int width, int height)
        {
            return openCVMapper.LoadAndCalcCliping(data, width, height,
                                            ref raute.ap[0],
                                            ref raute.ap[1],
                                            ref raute.ap[2],
                                            ref raute.ap[3]);
        }

        public bool CalcCliping()
        {
            // Clears the previous corners before the mapper writes the new ones into raute.ap by
            // reference.
            raute.Clear();
            return openCVMapper.CalcCliping(
                ref raute.ap[0],
                ref raute.ap[1],
                ref raute.ap[2],
                ref raute.ap[3]);
        }

        public bool TestMemoryManagement(byte[] data, IntPtr data2, uint Size)
        {
            return openCVMapper.TestMemoryManagement(data, data2, Size);
        }

        public void CancelCalcCliping()
        {
            openCVMapper.CancelCalcCliping();
        }

        public bool LoadYuv420888(byte[] data, int width, int height)
        {
            return openCVMapper.LoadYuv420888(data, width, height);
        }

        public bool LoadDocFile(string sFilename, DocFormat docFormat, uint nPages)
        {
            return openCVMapper.LoadDocFile(sFilename, docFormat, nPages);
        }

        public bool RestoreTexteDocFile()
        {
            return openCVMapper.RestoreTexteDocFile();
        }

        public bool WritePageStamp(byte[] data, uint nPage, int WriteOrgMode)
        {
            return openCVMapper.WritePageStamp(data, nPage, WriteOrgMode);
        }

        /// <summary>
        /// After a successful load, the page the mapper now reports as current is queued for OCR.
        /// OCRQueueAddpage only queues it when OCR is enabled in the device configuration.
        /// </summary>
        public bool LoadOrgJPEG(byte[] data, int size, int width, int height, bool bSwappedDimensions)
        {
            var rc = openCVMapper.LoadOrgJPEG(data, size, width, height, bSwappedDimensions);
            if (rc)
            {
                OCRQueueAddpage(openCVMapper.nAktPage());
            }

            return rc;
        }

        public bool LoadOrgJPEGFileStream(Stream File, int maxSize = 2500)
        {
            var rc = openCVMapper.LoadOrgJPEGFileStream(File, maxSize);
            if (rc)
            {
                OCRQueueAddpage(openCVMapper.nAktPage());
            }

            return rc;
        }

        public string StoreFileLocalDocument(uint AccessKey)
        {
            return openCVMapper.StoreFileLocalDocument(AccessKey);
        }

        public async Task<rcLoad> LoadFileLocalDocument(uint AccessKey)
        {
            // Records the last step reached so that the exception log shows where the load failed.
            // Any exception makes the method return LocalOnlyFailed.
            int ErrorPos = 0;
            try
            {

                if (openCVMapper.LoadFileLocalDocument(AccessKey))
                {
                    return rcLoad.OK;
                }
                // The local copy is missing or unreadable. In the no-cloud mode the local copy is
                // the only source, so nothing else is tried.
                ErrorPos = 1;

                //im nur lokal Modus kommen wir hier nicht weiter
                if (App.databaseManager.AktCloudProvider.Type == CloudProvider.ProviderTypes.NoCloud)
                {
                    return rcLoad.LocalOnlyFailed;
                }

                // First cloud attempt, made before any connectivity or login check.
                ErrorPos = 2;

                //File aus Cloud holen
                if (await App.databaseManager.PullFileFromCloud(AccessKey))
                {
                    return rcLoad.OK;
                }


                ErrorPos = 3;
                // A NoDataFound error from the first pull means the file is absent from the cloud,
                // so the method reports this without checking the connection.
                if (App.databaseManager.cloudRESTClient.LastErrorId == eAREST.enError.NoDataFound)
                {
                    return rcLoad.CloudNotExists;
                }

                // Only a failure other than NoDataFound gets here. Internet reachability is
                // checked first, then cloud access, and each failure has its own code.
                if (!await App.databaseManager.CheckInternetConnectivity())
                {
                    return rcLoad.NoInternetConnect;
                }

                ErrorPos = 4;
                if (!await App.databaseManager.CheckCloudAccess(DatabaseManager.enCheckCloudAccessMode.fromLoadDoc))
                {
                    return rcLoad.NoCloudConnect;
                }

                // Access has just been confirmed, so the file is pulled a second time.
                ErrorPos = 5;


                //nach erfolgreichem Cloud Login noch Mal File aus Cloud holen
                if (await App.databaseManager.PullFileFromCloud(AccessKey))
                {
                    return rcLoad.OK;
                }

                ErrorPos = 6;
                if (App.databaseManager.cloudRESTClient.LastErrorId == eAREST.enError.NoDataFound)
                {
                    return rcLoad.CloudNotExists;
                }
            }
            catch (Exception e)
            {
                Tracer.LogException("ImageManager LoadFileLocalDocument ErrorPos: " + ErrorPos, e);
                return rcLoad.LocalOnlyFailed;
            }

            // Reached only when the second pull fails with an error other than NoDataFound.
            return rcLoad.CloudUnknownError;

        }

        public uint ExistsFileLocalDocument(uint AccessKey)
        {
            return openCVMapper.ExistsFileLocalDocument(AccessKey);
        }

        public uint RestoreFileLocalDocument(string sFilename, byte[] data)
        {
            return openCVMapper.RestoreFileLocalDocument(sFilename, data);
        }

        public bool LoadMemoryDocument(uint AccessKey, byte[] data)
        {
            // An empty array is rejected before it reaches the mapper. A null array throws
            // NullReferenceException at data.Length.
            if (data.Length == 0)
            {
                Tracer.Error("imageManager.LoadMemoryDocument failed. data.Length == 0");
                return false;
            }
            return openCVMapper.LoadMemoryDocument(AccessKey, data);
        }

        /// <summary>
        /// The mapper may replace data through the reference. Success also requires that the
        /// resulting array is not empty.
        /// </summary>
        public bool StoreToMemory(ref byte[] data)
        {
            if (!openCVMapper.StoreToMemory(ref data))
            {
                return false;
            }
            if (data.Length == 0)
            {
                Tracer.Error("imageManager.StoreToMemory failed. data.Length == 0");
                return false;
            }
            return true;
        }

        public bool LoadFromMemory(byte[] data)
        {
            if (data.Length == 0)
            {
                Tracer.Error("imageManager.LoadFromMemory failed. data.Length == 0");
                return false;
            }
            return openCVMapper.LoadFromMemory(data);
        }

        public void Free()
        {
            openCVMapper.Free();
        }

        public bool LoadOrg()
        {
            return openCVMapper.LoadOrg();
        }

        public bool Rotate(short direction)
        {
            return openCVMapper.Rotate(direction);
        }

        public bool ConvertAktImage(int mode)
        {
            return openCVMapper.ConvertAktImage(mode);
        }

        public bool GetColorModeAktPage(ref ColorMode colorMode)
        {
            return openCVMapper.GetColorModeAktPage(ref colorMode);
        }

        public bool LoadAktPageColorMode(ColorMode colorMode)
        {
            return openCVMapper.LoadAktPageColorMode(colorMode);
        }

        public bool CancelColorEdit()
        {
            return openCVMapper.CancelColorEdit();
        }

        /// <summary>
        /// Scales engine coordinates to still-image coordinates, truncating toward zero. For
        /// example, X 101 with xFaktorImage 0.5 gives 50.5, which becomes 50.
        /// </summary>
        protected Point openCVToStill(Point p)
        {
            Point n = p;
            n.X = (int)(n.X * aufnahmeAktPara.xFaktorImage);
            n.Y = (int)(n.Y * aufnahmeAktPara.yFaktorImage);
            return n;
        }

        public bool Cut(Point p1, Point p2, Point p3, Point p4)
        {
            return openCVMapper.Cut(p1, p2, p3, p4);
        }

        public bool CutAuto(bool cutGallery, bool pdf)
        {
            // raute is replaced by the optimised corners before cutting, so later calls to
            // RautePointPreview and RautePointStill return the optimised points.
            raute = cutRauteOptimizer.GetOptimalRect(raute, aufnahmeAktPara.xFaktorImage, aufnahmeAktPara.yFaktorImage, aufnahmeAktPara.mStillSize, cutGallery, pdf);

            return openCVMapper.Cut(raute.ap[0],
                                    raute.ap[1],
                                    raute.ap[2],
                                    raute.ap[3]);
        }

        /// <summary>
        /// Returns true only if all four corners of smallImage, after scaling to still coordinates,
        /// lie within 10% of the still width and height of the matching bigImage corner. For
        /// example, with a still width of 2000, an X difference of 250 gives 0.125, which is more
        /// than 0.1, so the result is false.
        /// </summary>
        private bool bigImageIsBetter(Point[] smallImage, Point[] bigImage)
        {
            for (int i = 0; i < 4; i++)
            {
                Point p = openCVToStill(smallImage[i]);

                if ((double)Math.Abs(p.X - bigImage[i].X) / App.imageManager.aufnahmeAktPara.mStillSize.Width > 0.1)
                {
                    return false;
                }
                if ((double)Math.Abs(p.Y - bigImage[i].Y) / App.imageManager.aufnahmeAktPara.mStillSize.Height > 0.1)
                {
                    return false;
                }
            }

            return true;
        }

        public void FreePageBitmap()
        {
            openCVMapper.FreePageBitmap();
        }

        public bool PageSize(uint nPage, out int OrgWidth, out int OrgHeight, out int DPIx)
        {
            return openCVMapper.PageSize(nPage, out OrgWidth, out OrgHeight, out DPIx);
        }

        /// <summary>
        /// On OutOfMemoryException it logs, forces a garbage collection and retries once; a second
        /// failure propagates to the caller. When a bitmap is produced, its pixel size and the
        /// width and height reported by the mapper are stored so that later coordinate conversions
        /// match this page.
        /// </summary>
        public bool AktImagePage(int nMargin, int maxWidth, out BitmapSource bm, int nDecodeHeight = 2000, bool freeze = true)
        {
            int width = 0;
            int height = 0;
            try
            {
                openCVMapper.AktImagePage(nMargin, maxWidth, out width, out height, nDecodeHeight, freeze, out bm);
            }
            catch (OutOfMemoryException e)
            {
                Tracer.LogException("ImageManager AktImagePage OutOfMemoryException", e);

                GC.Collect();
                openCVMapper.AktImagePage(nMargin, maxWidth, out width, out height, nDecodeHeight, freeze, out bm);
            }
            if (bm != null)
            {
                aufnahmeAktPara.SetStillSizeAktImage(bm.PixelWidth,
                                                     bm.PixelHeight,
                                                     width, height);
            }

            return bm != null;
        }

        /// <summary>
        /// A true first flag makes the mapper treat the number as a page; GetDocStamp passes false
        /// so that it is read as a document access key.
        /// </summary>
        public BitmapSource GetPageStamp(uint nPage, bool bRetry = false)
        {
            return openCVMapper.GetStamp(true, nPage, bRetry);
        }

        public BitmapSource GetDocStamp(uint AccessKey)
        {
            return openCVMapper.GetStamp(false, AccessKey, false);
        }

        public AufnahmeAktPara.AufnahmeStatus StatusAufnahme()
        {
            // Feeds the current corners into the optimiser, stores the status it derives in
            // aufnahmeAktPara and returns the result of SetStatus.
            AufnahmeAktPara.AufnahmeStatus aufnahmeStatus = cutRauteOptimizer.AddRaute(raute);
            return aufnahmeAktPara.SetStatus(aufnahmeStatus);
        }

        public bool StartAufnahme()
        {
            // Resets the optimiser and sets the status to ungueltig before the capture starts, so
            // corners from an earlier capture cannot affect the new one.
            cutRauteOptimizer.Clear();

            aufnahmeAktPara.SetStatus(AufnahmeAktPara.AufnahmeStatus.ungueltig);
            return openCVMapper.StartAufnahme(isEditingPages);
        }

        public void clearRaute()
        {
            cutRauteOptimizer.Clear();
        }

        public Point RautePointPreview(int nIdx)
        {
            // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return new Point(Convert.ToInt32(raute.ap[nIdx].X * aufnahmeAktPara.xFaktor),
                             Convert.ToInt32(raute.ap[nIdx].Y * aufnahmeAktPara.yFaktor));
        }

        public Point RautePointStill(int nIdx)
        {
            Point p = Point.Empty;

            try
            {
                // This first value is only logged; the point that is returned is the one computed
                // next.
                p = new Point(Convert.ToInt32(raute.ap[nIdx].X * aufnahmeAktPara.xFaktorImage * aufnahmeAktPara.xFaktorStill),
                                 Convert.ToInt32(raute.ap[nIdx].Y * aufnahmeAktPara.yFaktorImage * aufnahmeAktPara.yFaktorStill));
                Tracer.Info(string.Format("RautePointStill {0},{1} + {2},{3}", p.X, p.Y, aufnahmeAktPara.ScreenPaddingWidth, aufnahmeAktPara.ScreenPaddingHeight));

                // Edit-screen position is the padding plus the corner times the edit scale. For
                // example, padding 40, X 300 and xScaleForEdit 0.5 give 40 + 150 = 190.
                p = new Point(aufnahmeAktPara.ScreenPaddingWidth + Convert.ToInt32(raute.ap[nIdx].X * aufnahmeAktPara.xScaleForEdit),
                              aufnahmeAktPara.ScreenPaddingHeight + Convert.ToInt32(raute.ap[nIdx].Y * aufnahmeAktPara.yScaleForEdit));
                Tracer.Info(string.Format("RautePointStill neu {0},{1} + {2},{3}", p.X, p.Y, aufnahmeAktPara.ScreenPaddingWidth, aufnahmeAktPara.ScreenPaddingHeight));
            }
            catch (Exception e)
            {
                Tracer.LogException("ImageManger RautePointStill", e);
                // Any exception returns Point.Empty, which callers cannot tell apart from a real
                // corner at (0,0).
                p = Point.Empty;
            }

            return p;
        }

        public Point PointToManualCut(Point p)
        {
            // This value is only logged; the point that is returned is computed on the next
            // statement.
            Point result = new Point(Convert.ToInt32(p.X * 1f / (aufnahmeAktPara.xFaktorImage * aufnahmeAktPara.xFaktorStill)),
                           Convert.ToInt32(p.Y * 1f / (aufnahmeAktPara.yFaktorImage * (aufnahmeAktPara.yFaktorStill))));
            Tracer.Info(string.Format("RautePointStill {0},{1} - {2},{3}", result.X, result.Y, aufnahmeAktPara.ScreenPaddingWidth, aufnahmeAktPara.ScreenPaddingHeight));
            // Reverses the mapping returned by RautePointStill: subtract the padding, then divide
            // by the edit scale. For example, 190 with padding 40 and scale 0.5 gives (190 - 40) /
            // 0.5 = 300.
            return new Point(Convert.ToInt32((p.X - aufnahmeAktPara.ScreenPaddingWidth) / aufnahmeAktPara.xScaleForEdit),
                             Convert.ToInt32((p.Y - aufnahmeAktPara.ScreenPaddingHeight) / aufnahmeAktPara.yScaleForEdit));
        }

        public uint AktDocAccessKey()
        {
            return openCVMapper.AktDocAccessKey();
        }

        public DocFormat AktDocFormat()
        {
            return openCVMapper.AktDocFormat();
        }

        public uint nPages()
        {
            return openCVMapper.nPages();
        }

        public uint nAktPage()
        {
            return openCVMapper.nAktPage();
        }

        public bool GoToPage(uint nPage, bool ignoreSamePage = false)
        {
            return openCVMapper.GoToPage(nPage, ignoreSamePage);
        }

        /// <summary>
        /// The text manager is updated only after the mapper succeeds, and its result becomes the
        /// return value. MovePage works the same way.
        /// </summary>
        public bool RemovePage(uint nPage)
        {
            if (!openCVMapper.RemovePage(nPage))
            {
                return false;
            }
            var rc = App.textManager.RemovePage(nPage);

            return rc;
        }

        public bool MovePage(uint nSrcPage, uint nDestPage)
        {
            if (!openCVMapper.MovePage(nSrcPage, nDestPage))
            {
                return false;
            }
            var rc = App.textManager.MovePage(nSrcPage, nDestPage);

            return rc;
        }

        public bool StartEditAktDoc(bool bQueue = false)
        {
            // Clears the corners and takes the editing flag from the mapper's result, so a failed
            // start leaves isEditingPages false.
            raute.Clear();
            isEditingPages = openCVMapper.StartEditAktDoc(bQueue);

            return isEditingPages;
        }

        public bool CancelEditAktDoc()
        {
            isEditingPages = false;
            return openCVMapper.CancelEditAktDoc();
        }

        public bool IsAktDocChanged()
        {
            return openCVMapper.IsAktDocChanged();
        }

        public enum DocUpdateMode
        {
            Neuanlage = 0,
            Update = 1,
            UpdateOhneDB = 2,
            AblageQueueDoc = 3
        };

        /// <summary>
        /// If the mapper fails and the database reports CreatePublicFolderNew, the user is told
        /// that the folder for public PDF documents was missing and has been recreated. Then the
        /// call counts as a success. The dialog is awaited with Wait, so this method blocks until
        /// the dialog task completes.
        /// </summary>
        public bool BuildDokumentAndStore(uint AccessKey, bool bToQueue = false, DocUpdateMode UpdateMode = DocUpdateMode.Neuanlage, uint AccessKeyQueue = 0)
        {
            var rc = openCVMapper.BuildDokumentAndStore(AccessKey, bToQueue, UpdateMode, AccessKeyQueue);

            if (!rc && App.databaseManager.GetLastErrorId() == DatabaseManager.enError.CreatePublicFolderNew)
            {
                Vellaza.AlertHandler.ShowInfo("Der Ordner zum Speichern der öffentlichen PDF-Dokumente konnte nicht gefunden werden. Er wurde daher neu erstellt.", true).Wait();
                rc = true;
                return rc;
            }
            return rc;
        }

        public void FreeAllPages()
        {
            // Cancels any running OCR read in the mapper before releasing the pages. PageToReadOCR
            // itself is left unchanged.
            openCVMapper.CancelReadPageOCR();
            openCVMapper.FreeAllPages();
        }

        public int LoadScannedPages()
        {
            return openCVMapper.LoadScannedPages();
        }

        public enum enOCRStatus
        {
            NotStartet = 0,
            NotInstalled = 1,
            Reading = 2,
            Waiting = 3,
            Failed = 4,
            WaitForCancel = 5
        }

        public enOCRStatus OCRReaderStatus()
        {
            enOCRStatus ocrStatus = openCVMapper.OCRReaderStatus();

            // Between two queued pages the engine reports Waiting, so a non-empty queue turns that
            // into Reading.
            if (PageToReadOCR.Count > 0 && ocrStatus == enOCRStatus.Waiting)
            {
                return enOCRStatus.Reading;
            }
            else
            {
                return ocrStatus;
            }
        }

        public int OCRReaderPagesToRead()
        {
            return PageToReadOCR.Count;
        }

        /// <summary>
        /// Queues only when OCR is enabled in the device configuration, but returns true either
        /// way. The same page can be queued more than once.
        /// </summary>
        public bool OCRQueueAddpage(uint nPage)
        {
            if (App.databaseManager.deviceConfig.bOCRAktiv)
            {
                lock (LockOCRQueue)
                {
                    Tracer.Info("OCRQueueAddpage Addpage:" + nPage);
                    PageToReadOCR.Add(nPage);
                }
            }

            return true;
        }

        public bool CancelAndClearOCRQueue()
        {
            lock (LockOCRQueue)
            {
                PageToReadOCR.Clear();
                // Raising the counter tells a ReadOCR run already in progress not to remove the
                // front entry when its current page finishes. For example, while page 3 of [3,4]
                // is being read, a clear followed by adding page 7 gives [7]. ReadOCR saved
                // counter 0 but now sees 1, so page 7 stays queued.
                nOCRQueueClearCount++;
                openCVMapper.CancelReadPageOCR();
            }
            return true;
        }


        public bool FulltextOpenPage(uint nPage, ushort Cols, ushort Rows)
        {
            return openCVMapper.FulltextOpenPage(nPage, Cols, Rows);
        }

        public bool FulltextAddWord(string sText, ushort Left, ushort Top, ushort Right, ushort Bottom)
        {
            return openCVMapper.FulltextAddWord(sText, Left, Top, Right, Bottom);
        }

        public bool FulltextWriteOCRFile(uint nPage)
        {
            return openCVMapper.FulltextWriteOCRFile(nPage);
        }

        /// <summary>
        /// Repeatedly peeks at the front page, reads it outside the queue lock and then removes it,
        /// until the queue is empty. It returns the result of the last read, or true if there was
        /// nothing to read.
        /// </summary>
        public bool ReadOCR()
        {
            lock (LockOCREngine)
            {
                uint nPageToRead = 0;
                int nCount = 0;
                int nClearCount = 0;
                bool rc = true;

                do
                {
                    lock (LockOCRQueue)
                    {
                        //sind noch seiten in der Queue ?
                        if (PageToReadOCR.Count > 0)
                        {
                            nPageToRead = PageToReadOCR[0];
                        }
                        else
                        {
                            nPageToRead = 0;
                        }
                        nCount = PageToReadOCR.Count;
                        nClearCount = nOCRQueueClearCount;
                    }
                    //eine Seite gefunden die erkannt werden muss
                    if (nPageToRead > 0)
                    {
                        bOCRIsRunning = true;

                        Tracer.Info(string.Format("ReadPageOCR Count: {0} start ReadPage:{1}", nCount, nPageToRead));
                        rc = openCVMapper.ReadPageOCR(nPageToRead);

                        Tracer.Info("ReadPageOCR Count: " + nCount + " rc: " + rc);
                        // Page analysis starts whether the OCR read succeeded or not, and only
                        // outside page editing. A failure is logged and does not stop the loop.
                        if (!isEditingPages && !App.databaseManager.StartAnalyzePage(nPageToRead))
                        {
                            Tracer.Error("StartAnalyzePage returned false nPageToRead: " + nPageToRead);
                        }

                        lock (LockOCRQueue)
                        {
                            //aus der Queue entfernen
                            if (PageToReadOCR.Count > 0 && nClearCount == nOCRQueueClearCount)
                            {
                                PageToReadOCR.RemoveAt(0);
                            }
                            Tracer.Info("ReadPageOCR nach Remove Count: " + PageToReadOCR.Count);
                        }
                    }
                }
                while (nPageToRead > 0);
                bOCRIsRunning = false;
                return rc;
            }
        }

        public string GetTextDocument(int nPage)
        {
            lock (LoadTextObject)
            {
                return openCVMapper.GetTextDocument(nPage);
            }
        }

        public string GetText(int nPage)
        {
            lock (LoadTextObject)
            {
                return openCVMapper.GetText(nPage);
            }
        }

        public bool BackgroudDocLoaded(byte[] data, uint AccessKey, string sFilename, enBackgroundDocLoadedMode mode = enBackgroundDocLoadedMode.DownloadCloudNormal)
        {
            return openCVMapper.BackgroudDocLoaded(data, AccessKey, sFilename, mode);
        }

        public string WritePDF(uint AccessKey, string sPath, bool bOverWrite, string sFilename = "", uint nFormat = 0)
        {
            if (nFormat < 0)
            {
                Tracer.Error("ImageManager WritePDF nFormat < 0");
            }

            return openCVMapper.WritePDF(AccessKey, sPath, bOverWrite, sFilename, nFormat);
        }

        public List<string> WriteJPGs(uint AccessKey, string sPath, string sFilename, bool bOverWrite)
        {
            return openCVMapper.WriteJPGs(AccessKey, sPath, sFilename, bOverWrite);
        }

        public bool EmptyTempDir()
        {
            return openCVMapper.EmptyTempDir();
        }

        public void ClearFileExport(bool bEmptyTempDir)
        {
            openCVMapper.ClearFileExport(bEmptyTempDir);
        }

        public string WriteTextFile(uint AccessKey, int nPage, string sFilepath)
        {
            return openCVMapper.WriteTextFile(AccessKey, nPage, sFilepath);
        }

        public bool GetCaptureTemplate(uint Id, ref CaptureTemplate captureTemplate)
        {
            return openCVMapper.GetCaptureTemplate(Id, ref captureTemplate);
        }

        public bool UpdateCaptureTemplate(CaptureTemplate captureTemplate)
        {
            return openCVMapper.UpdateCaptureTemplate(captureTemplate);
        }

        public bool InsertCaptureTemplate(CaptureTemplate captureTemplate)
        {
            return openCVMapper.InsertCaptureTemplate(captureTemplate);
        }

        public bool Startup()
        {
            return openCVMapper.Startup();
        }

        public bool Shutdown()
        {
            return openCVMapper.Shutdown();
        }

        public bool BackgroundSchedulerLoadPages()
        {
            return openCVMapper.BackgroundSchedulerLoadPages();
        }

        public void LoadOrgFileAsync(string sFilename)
        {
            openCVMapper.LoadOrgFileAsync(sFilename);
        }

        /// <summary>
        /// The blocking wait runs on the thread pool, so the caller can await it without blocking
        /// its own thread. Timeout is passed to the mapper unchanged.
        /// </summary>
        public async Task<bool> BackgroundSchedulerWaitToFinishedJob(int Timeout)
        {
            bool rc = false;
            await Task.Run(() => rc = openCVMapper.BackgroundSchedulerWaitToFinishedJob(Timeout));
            return rc;
        }

        public void BackgroundSchedulerAbortJob()
        {
            openCVMapper.BackgroundSchedulerAbortJob();
        }

        public bool LoadPageTextData(uint nPage, ref List<OCRWord> listWord, double xdFaktor, double ydFaktor)
        {
            return openCVMapper.LoadPageTextData(nPage, ref listWord, xdFaktor, ydFaktor);
        }

        public uint RemoveEmptyPages()
        {
            return openCVMapper.RemoveEmptyPages();
        }
    }
}
