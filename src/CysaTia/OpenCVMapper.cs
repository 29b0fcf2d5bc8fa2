using LibFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace CysaTia
{
    /// <summary>
    /// The image and page engine behind LibFunctions.ImageManager (IOpenCVMapper), written with WPF
    /// imaging and the file system; it stands in for the program's missing native OpenCV mapper.
    /// The current document lives as files in &lt;data&gt;/aktDokuPages: OrgImage_n.jpg (the page
    /// images, names from DatabaseManager.GetLocalFilePath), OCRPage_n.txt (the OCR words, read by
    /// the native library's analyser and full text), Stamp_n.jpg (page thumbnails), Source_n.jpg
    /// (a page before its first edit), for a PDF document Document.pdf with PdfImage_n.jpg and
    /// PdfStamp_n.jpg rendered by the PDF converters, and AktDoc.txt (key, format, pages). A scan
    /// stack (pages not yet stored, AccessKey 0) is parked in &lt;data&gt;/scannedPages while
    /// another document is loaded and taken back by StartAufnahme/LoadScannedPages.
    /// Document edge detection (CalcCliping, LoadAndCalcCliping) is a plain stand-in returning the
    /// page's own corners. Called from the UI thread and from workers (WorkerOCR, WorkerCloud, the
    /// scheduler); every document change runs under lockDoc, and bitmaps handed out are frozen.
    /// </summary>
    public partial class OpenCVMapper : IOpenCVMapper
    {
        private static readonly string[] PageFileNames = { "OrgImage_{0}.jpg", "Stamp_{0}.jpg", "Source_{0}.jpg", "PdfImage_{0}.jpg", "PdfStamp_{0}.jpg", "OCRPage_{0}.txt" };
        private const string StateFile = "AktDoc.txt";
        private const string PdfFile = "Document.pdf";

        private readonly object lockDoc = new object();

        private uint aktAccessKey = 0;
        private ImageManager.DocFormat aktFormat = ImageManager.DocFormat.Image;
        private uint aktPages = 0;
        private uint aktPage = 0;
        private bool bChanged = false;
        private bool bEditing = false;
        private bool bStateLoaded = false;
        /// <summary>
        /// Counts document switches; OCR words opened for one document are not written into the next.
        /// </summary>
        private int docGeneration = 0;
        /// <summary>
        /// Colour mode last applied per page, index = page - 1.
        /// </summary>
        private List<ColorMode> pageColor = new List<ColorMode>();

        private static DatabaseManager Db => App.databaseManager;
        private static string DataDir(string sFolder) => Path.Combine(Db.GetDataPath(), sFolder);
        private static string WorkDir => DataDir("aktDokuPages");
        private static string ScanDir => DataDir("scannedPages");
        private static string TempDir(string sSub) => Path.Combine(Db.LibTempDir(), sSub);
        private static string WorkFile(string sPattern, uint nPage) => Path.Combine(WorkDir, string.Format(sPattern, nPage));
        private static string PageFile(uint nPage) => Db.GetLocalFilePath(false, nPage);

        public string Version()
        {
            return "CysaTia OpenCVMapper (WPF imaging) " + typeof(OpenCVMapper).Assembly.GetName().Version;
        }

        public bool Startup()
        {
            try
            {
                foreach (string sDir in new[] { "aktDokuPages", "scannedPages", "docStamps", "dokumentes", "cloudUploadCache", "queueCloudUploadCache" })
                {
                    Directory.CreateDirectory(DataDir(sDir));
                }
                Directory.CreateDirectory(Db.LibTempDir());
                lock (lockDoc)
                {
                    LoadState();
                }
                StartScheduler();
                ocrStatus = ImageManager.enOCRStatus.Waiting;
                return true;
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper Startup", ex);
            }
        }

        public bool Shutdown()
        {
            lock (lockDoc)
            {
                SaveState();
            }
            StopScheduler();
            return true;
        }

        #region state of the current document

        private void LoadState()
        {
            bStateLoaded = true;
            aktAccessKey = 0; aktFormat = ImageManager.DocFormat.Image; aktPages = 0; aktPage = 0; bChanged = false;
            string sFile = Path.Combine(WorkDir, StateFile);
            if (File.Exists(sFile))
            {
                var values = File.ReadAllLines(sFile).Select(l => l.Split('=')).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
                uint.TryParse(values.GetValueOrDefault("AccessKey"), out aktAccessKey);
                Enum.TryParse(values.GetValueOrDefault("Format"), out aktFormat);
                uint.TryParse(values.GetValueOrDefault("Pages"), out aktPages);
                uint.TryParse(values.GetValueOrDefault("AktPage"), out aktPage);
                bChanged = values.GetValueOrDefault("Changed") == "1";
            }
            if (aktPage > aktPages || (aktPage == 0 && aktPages > 0))
            {
                aktPage = aktPages > 0 ? 1u : 0u;
            }
            pageColor.Clear();
        }

        private void SaveState()
        {
            if (!bStateLoaded)
            {
                return;
            }
            Directory.CreateDirectory(WorkDir);
            File.WriteAllText(Path.Combine(WorkDir, StateFile), string.Format("AccessKey={0}\nFormat={1}\nPages={2}\nAktPage={3}\nChanged={4}\n",
                aktAccessKey, aktFormat, aktPages, aktPage, bChanged ? 1 : 0));
        }

        /// <summary>
        /// Loads the persisted state on the first call made before Startup (e.g. after a first-run setup).
        /// </summary>
        private void EnsureState()
        {
            if (!bStateLoaded)
            {
                Directory.CreateDirectory(WorkDir);
                LoadState();
            }
        }

        /// <summary>
        /// Empties the working folder and starts an empty image document under AccessKey.
        /// </summary>
        private void NewDocument(uint AccessKey, bool bClearFiles = true)
        {
            if (bClearFiles)
            {
                ClearDir(WorkDir);
                docGeneration++;
            }
            aktAccessKey = AccessKey;
            aktFormat = ImageManager.DocFormat.Image;
            aktPages = 0;
            aktPage = 0;
            bChanged = false;
            bEditing = false;
            pageColor.Clear();
            FreePageBitmap();
            ResetColorEdit();
            SaveState();
        }

        private static void ClearDir(string sDir)
        {
            if (!Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
                return;
            }
            foreach (string sFile in Directory.GetFiles(sDir))
            {
                File.Delete(sFile);
            }
        }

        private static void MoveFiles(string sSrcDir, string sDestDir)
        {
            Directory.CreateDirectory(sDestDir);
            if (!Directory.Exists(sSrcDir))
            {
                return;
            }
            foreach (string sFile in Directory.GetFiles(sSrcDir))
            {
                string sDest = Path.Combine(sDestDir, Path.GetFileName(sFile));
                File.Delete(sDest);
                File.Move(sFile, sDest);
            }
        }

        /// <summary>
        /// Before another document is loaded, a scan stack with pages is moved to scannedPages so
        /// the user finds it again with the next capture; a stored document is simply dropped.
        /// </summary>
        private void ParkScanStack()
        {
            if (aktAccessKey == 0 && aktPages > 0)
            {
                SaveState();
                ClearDir(ScanDir);
                MoveFiles(WorkDir, ScanDir);
                Tracer.Info("OpenCVMapper Scanstapel geparkt Seiten:" + aktPages);
            }
        }

        /// <summary>
        /// Makes the scan stack the current document: a parked scan stack comes back, and page
        /// images a scanner wrote to scannedPages are appended.
        /// </summary>
        private void TakeScanStack()
        {
            EnsureState();
            if (aktAccessKey != 0)
            {
                NewDocument(0);
            }
            if (File.Exists(Path.Combine(ScanDir, StateFile)) && aktPages == 0)
            {
                ClearDir(WorkDir);
                MoveFiles(ScanDir, WorkDir);
                LoadState();
                docGeneration++;
            }
            AppendScannedPages();
            SaveState();
        }

        /// <summary>
        /// Page images a scanner wrote to scannedPages (OrgImage_n.jpg) are appended to the scan stack in their order.
        /// </summary>
        private void AppendScannedPages()
        {
            if (aktAccessKey == 0 && aktFormat == ImageManager.DocFormat.Image && Directory.Exists(ScanDir) && !File.Exists(Path.Combine(ScanDir, StateFile)))
            {
                var scanned = Directory.GetFiles(ScanDir, "OrgImage_*.jpg")
                    .Select(f => new { f, n = uint.TryParse(Path.GetFileNameWithoutExtension(f).Substring(9), out uint k) ? k : 0 })
                    .OrderBy(x => x.n);
                foreach (var page in scanned)
                {
                    aktPages++;
                    File.Delete(PageFile(aktPages));
                    File.Move(page.f, PageFile(aktPages));
                    aktPage = aktPages;
                    bChanged = true;
                }
            }
        }

        public bool StartAufnahme(bool isEditingPages)
        {
            lock (lockDoc)
            {
                bCancelCliping = false;
                previewFrame = null;
                if (!isEditingPages)
                {
                    TakeScanStack();
                }
                return true;
            }
        }

        public int LoadScannedPages()
        {
            try
            {
                lock (lockDoc)
                {
                    TakeScanStack();
                    return (int)aktPages;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("OpenCVMapper LoadScannedPages", ex);
                return -1;
            }
        }

        public void FreeAllPages()
        {
            lock (lockDoc)
            {
                EnsureState();
                NewDocument(0);
                ClearDir(TempDir("PdfPages"));
            }
        }

        public void Free()
        {
            lock (lockDoc)
            {
                FreePageBitmap();
                ResetColorEdit();
                previewFrame = null;
            }
        }

        public UInt32 AktDocAccessKey()
        {
            lock (lockDoc)
            {
                EnsureState();
                return aktAccessKey;
            }
        }

        public ImageManager.DocFormat AktDocFormat()
        {
            lock (lockDoc)
            {
                EnsureState();
                return aktFormat;
            }
        }

        public UInt32 nPages()
        {
            lock (lockDoc)
            {
                EnsureState();
                return aktPages;
            }
        }

        public UInt32 nAktPage()
        {
            lock (lockDoc)
            {
                EnsureState();
                return aktPage;
            }
        }

        public bool IsAktDocChanged()
        {
            lock (lockDoc)
            {
                return bChanged;
            }
        }

        #endregion

        #region pages

        public bool GoToPage(UInt32 nPage, bool ignoreSamePage)
        {
            lock (lockDoc)
            {
                EnsureState();
                if (nPage < 1 || nPage > aktPages)
                {
                    return false;
                }
                // A request for the page already shown is only acted on with ignoreSamePage, which
                // drops the cached bitmap and the page stamp so both are built again.
                if (nPage == aktPage && !ignoreSamePage)
                {
                    return true;
                }
                if (nPage == aktPage)
                {
                    File.Delete(WorkFile("Stamp_{0}.jpg", nPage));
                }
                aktPage = nPage;
                FreePageBitmap();
                ResetColorEdit();
                SaveState();
                return true;
            }
        }

        private static void RenamePageFiles(uint nFrom, uint nTo)
        {
            foreach (string sPattern in PageFileNames)
            {
                string sSrc = WorkFile(sPattern, nFrom);
                string sDest = WorkFile(sPattern, nTo);
                File.Delete(sDest);
                if (File.Exists(sSrc))
                {
                    File.Move(sSrc, sDest);
                }
            }
        }

        private ColorMode PageColor(uint nPage)
        {
            while (pageColor.Count < nPage)
            {
                pageColor.Add(new ColorMode { m_ColorMode = 3, m_Contrast = 100, m_Brightness = 100 });
            }
            return pageColor[(int)nPage - 1];
        }

        private void RemovePageInternal(uint nPage)
        {
            if (aktFormat == ImageManager.DocFormat.PDF)
            {
                ChangePdf(doc => doc.Pages.RemoveAt((int)nPage - 1));
            }
            foreach (string sPattern in PageFileNames)
            {
                File.Delete(WorkFile(sPattern, nPage));
            }
            for (uint n = nPage + 1; n <= aktPages; n++)
            {
                RenamePageFiles(n, n - 1);
            }
            if (pageColor.Count >= nPage)
            {
                pageColor.RemoveAt((int)nPage - 1);
            }
            aktPages--;
            if (aktPage > nPage)
            {
                aktPage--;
            }
            else if (aktPage > aktPages)
            {
                aktPage = aktPages;
            }
            if (aktPages == 0)
            {
                aktPage = 0;
                aktFormat = ImageManager.DocFormat.Image;
                File.Delete(Path.Combine(WorkDir, PdfFile));
            }
            bChanged = true;
            FreePageBitmap();
            ResetColorEdit();
        }

        public bool RemovePage(UInt32 nPage)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    if (nPage < 1 || nPage > aktPages)
                    {
                        return false;
                    }
                    RemovePageInternal(nPage);
                    SaveState();
                    return true;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper RemovePage " + nPage, ex);
            }
        }

        public bool MovePage(UInt32 nSrcPage, UInt32 nDestPage)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    if (nSrcPage < 1 || nSrcPage > aktPages || nDestPage < 1 || nDestPage > aktPages)
                    {
                        return false;
                    }
                    if (nSrcPage == nDestPage)
                    {
                        return true;
                    }
                    if (aktFormat == ImageManager.DocFormat.PDF)
                    {
                        ChangePdf(doc => doc.Pages.MovePage((int)nSrcPage - 1, (int)nDestPage - 1));
                    }
                    // Page 0 is free and holds the moving page while the others shift by one.
                    RenamePageFiles(nSrcPage, 0);
                    if (nSrcPage < nDestPage)
                    {
                        for (uint n = nSrcPage + 1; n <= nDestPage; n++)
                        {
                            RenamePageFiles(n, n - 1);
                        }
                    }
                    else
                    {
                        for (uint n = nSrcPage - 1; n >= nDestPage; n--)
                        {
                            RenamePageFiles(n, n + 1);
                        }
                    }
                    RenamePageFiles(0, nDestPage);
                    PageColor(aktPages);
                    ColorMode color = pageColor[(int)nSrcPage - 1];
                    pageColor.RemoveAt((int)nSrcPage - 1);
                    pageColor.Insert((int)nDestPage - 1, color);
                    if (aktPage == nSrcPage)
                    {
                        aktPage = nDestPage;
                    }
                    else if (nSrcPage < aktPage && aktPage <= nDestPage)
                    {
                        aktPage--;
                    }
                    else if (nDestPage <= aktPage && aktPage < nSrcPage)
                    {
                        aktPage++;
                    }
                    bChanged = true;
                    FreePageBitmap();
                    SaveState();
                    return true;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException(string.Format("OpenCVMapper MovePage {0}->{1}", nSrcPage, nDestPage), ex);
            }
        }

        /// <summary>
        /// Adds a JPEG as an image page after the last page (or at nInsertAt) and makes it the
        /// current page; a PDF document cannot take image pages.
        /// </summary>
        private uint AddPageJpeg(byte[] jpeg, uint nInsertAt = 0)
        {
            EnsureState();
            if (aktPages == 0)
            {
                aktFormat = ImageManager.DocFormat.Image;
            }
            if (aktFormat != ImageManager.DocFormat.Image)
            {
                Tracer.Error("OpenCVMapper Bildseiten können nicht an ein PDF-Dokument angefügt werden");
                return 0;
            }
            uint nPage = nInsertAt < 1 || nInsertAt > aktPages ? aktPages + 1 : nInsertAt;
            for (uint n = aktPages; n >= nPage && n > 0; n--)
            {
                RenamePageFiles(n, n + 1);
            }
            if (pageColor.Count >= nPage)
            {
                pageColor.Insert((int)nPage - 1, new ColorMode { m_ColorMode = 3, m_Contrast = 100, m_Brightness = 100 });
            }
            File.WriteAllBytes(PageFile(nPage), jpeg);
            aktPages++;
            aktPage = nPage;
            bChanged = true;
            previewFrame = null;
            FreePageBitmap();
            ResetColorEdit();
            SaveState();
            return nPage;
        }

        public bool LoadOrgJPEG(byte[] data, int size, int width, int height, bool bSwappedDimensions)
        {
            try
            {
                byte[] jpeg = size > 0 && size < data.Length ? data.Take(size).ToArray() : data;
                // A camera may deliver the frame unrotated; when the caller states swapped
                // dimensions and the image still has the other orientation, it is turned upright.
                BitmapSource image = DecodeImage(jpeg, 0);
                if (bSwappedDimensions && image.PixelWidth != image.PixelHeight && image.PixelWidth == height && image.PixelHeight == width)
                {
                    jpeg = EncodeJpeg(RotateImage(image, 1));
                }
                lock (lockDoc)
                {
                    return AddPageJpeg(jpeg) > 0;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper LoadOrgJPEG", ex);
            }
        }

        public bool LoadOrgJPEGFileStream(Stream File, int maxSize)
        {
            try
            {
                var decoder = BitmapDecoder.Create(File, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                byte[] jpeg = EncodeJpeg(ScaleToMax(decoder.Frames[0], maxSize));
                lock (lockDoc)
                {
                    return AddPageJpeg(jpeg) > 0;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper LoadOrgJPEGFileStream", ex);
            }
        }

        /// <summary>
        /// Each frame of the file (a multi-page TIFF has several) becomes one page, scaled down to
        /// at most 2500 pixels, and is queued for OCR. Returns the number of pages added.
        /// </summary>
        private int LoadOrgFile(string sFilename)
        {
            int nAdded = 0;
            using (var stream = new MemoryStream(System.IO.File.ReadAllBytes(sFilename)))
            {
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    if (bAbortJob)
                    {
                        break;
                    }
                    byte[] jpeg = EncodeJpeg(ScaleToMax(frame, 2500));
                    uint nPage;
                    lock (lockDoc)
                    {
                        nPage = AddPageJpeg(jpeg);
                    }
                    if (nPage == 0)
                    {
                        break;
                    }
                    App.imageManager.OCRQueueAddpage(nPage);
                    nAdded++;
                }
            }
            return nAdded;
        }

        public bool LoadDocFile(string sFilename, ImageManager.DocFormat docFormat, UInt32 nPages)
        {
            try
            {
                if (docFormat == ImageManager.DocFormat.Image)
                {
                    lock (lockDoc)
                    {
                        EnsureState();
                        ParkScanStack();
                        NewDocument(0);
                    }
                    return LoadOrgFile(sFilename) > 0;
                }
                if (docFormat != ImageManager.DocFormat.PDF)
                {
                    return Tracer.Error("OpenCVMapper LoadDocFile Format wird nicht unterstützt: " + docFormat);
                }
                byte[] data = System.IO.File.ReadAllBytes(sFilename);
                lock (lockDoc)
                {
                    EnsureState();
                    // An empty scan stack keeps its files: the PDF converter has just written the
                    // OCR words of this PDF's pages.
                    ParkScanStack();
                    if (aktAccessKey != 0 || aktPages > 0)
                    {
                        NewDocument(0);
                    }
                    else
                    {
                        NewDocument(0, false);
                    }
                    System.IO.File.WriteAllBytes(Path.Combine(WorkDir, PdfFile), data);
                    aktFormat = ImageManager.DocFormat.PDF;
                    aktPages = (uint)PdfPageCount(data, (int)nPages);
                    aktPage = aktPages > 0 ? 1u : 0u;
                    bChanged = true;
                    // Pages the converter rendered before the PDF was loaded are adopted.
                    MoveFiles(TempDir("PdfPages"), WorkDir);
                    SaveState();
                    return aktPages > 0;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper LoadDocFile " + sFilename, ex);
            }
        }

        /// <summary>
        /// Takes a page image from the PDF converters. nPage is 1-based; WriteOrgMode bits: 1 page
        /// stamp, 2 text of the page (the words come through the OCR path), 4 page nPage becomes an
        /// editable image page (the PDF document turns into an image document), 8 insert as image
        /// page after the current page, 16 keep the rendered page (for OCR and viewing).
        /// </summary>
        public bool WritePageStamp(byte[] data, UInt32 nPage, int WriteOrgMode)
        {
            try
            {
                lock (lockDoc)
                {
                    EnsureState();
                    if ((WriteOrgMode & 8) != 0)
                    {
                        return AddPageJpeg(EncodeJpeg(DecodeImage(data, 0)), aktPage + 1) > 0;
                    }
                    if ((WriteOrgMode & 4) != 0)
                    {
                        if (aktFormat == ImageManager.DocFormat.PDF)
                        {
                            foreach (string sFile in Directory.GetFiles(WorkDir).Where(f => Path.GetFileName(f) == PdfFile || Path.GetFileName(f).StartsWith("Pdf")))
                            {
                                System.IO.File.Delete(sFile);
                            }
                            aktFormat = ImageManager.DocFormat.Image;
                        }
                        System.IO.File.WriteAllBytes(PageFile(nPage), EncodeJpeg(DecodeImage(data, 0)));
                        System.IO.File.Delete(WorkFile("Stamp_{0}.jpg", nPage));
                        aktPages = Math.Max(aktPages, nPage);
                        aktPage = Math.Max(aktPage, 1);
                        bChanged = true;
                        FreePageBitmap();
                        SaveState();
                        return true;
                    }
                    // Renders of a PDF that is not yet the current document wait in the temp folder
                    // until LoadDocFile adopts them.
                    string sDir = aktFormat == ImageManager.DocFormat.PDF && aktPages > 0 ? WorkDir : TempDir("PdfPages");
                    Directory.CreateDirectory(sDir);
                    if ((WriteOrgMode & 16) != 0)
                    {
                        System.IO.File.WriteAllBytes(Path.Combine(sDir, string.Format("PdfImage_{0}.jpg", nPage)), EncodeJpeg(DecodeImage(data, 0)));
                    }
                    if ((WriteOrgMode & 1) != 0)
                    {
                        System.IO.File.WriteAllBytes(Path.Combine(sDir, string.Format("PdfStamp_{0}.jpg", nPage)), EncodeJpeg(DecodeImage(data, StampSize)));
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException(string.Format("OpenCVMapper WritePageStamp Page:{0} Mode:{1}", nPage, WriteOrgMode), ex);
            }
        }

        /// <summary>
        /// Ends turning a PDF into editable pages (WritePageStamp mode 4): the image pages are the
        /// document now, and the page texts stay with them.
        /// </summary>
        public bool RestoreTexteDocFile()
        {
            lock (lockDoc)
            {
                EnsureState();
                bool rc = aktFormat == ImageManager.DocFormat.Image && aktPages > 0;
                for (uint nPage = 1; rc && nPage <= aktPages; nPage++)
                {
                    rc = System.IO.File.Exists(PageFile(nPage));
                }
                return rc || Tracer.Error("OpenCVMapper RestoreTexteDocFile Seiten fehlen");
            }
        }

        /// <summary>
        /// Editing works on the current document; its files are kept so CancelEditAktDoc can bring
        /// them back.
        /// </summary>
        public bool StartEditAktDoc(bool bQueueDoc)
        {
            lock (lockDoc)
            {
                EnsureState();
                if (aktPages == 0)
                {
                    return false;
                }
                SaveState();
                ClearDir(TempDir("EditBackup"));
                foreach (string sFile in Directory.GetFiles(WorkDir))
                {
                    System.IO.File.Copy(sFile, Path.Combine(TempDir("EditBackup"), Path.GetFileName(sFile)), true);
                }
                bEditing = true;
                return true;
            }
        }

        public bool CancelEditAktDoc()
        {
            lock (lockDoc)
            {
                EnsureState();
                if (!bEditing)
                {
                    return true;
                }
                ClearDir(WorkDir);
                MoveFiles(TempDir("EditBackup"), WorkDir);
                LoadState();
                bEditing = false;
                docGeneration++;
                FreePageBitmap();
                ResetColorEdit();
                return true;
            }
        }

        #endregion
    }
}
