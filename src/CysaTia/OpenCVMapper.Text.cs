using LibFunctions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CysaTia
{
    /// <summary>
    /// OCR and page text of the OpenCVMapper, and its background scheduler. A page is read by the
    /// project's Vellaza.OCRReaderWindows, which hands its words to TextManager and back here
    /// (FulltextOpenPage, FulltextAddWord, FulltextWriteOCRFile). The words of a page are kept as
    /// aktDokuPages/OCRPage_n.txt, one word a line "Left\tTop\tRight\tBottom\tText", the file the
    /// native library's analyser and full text read.
    /// </summary>
    public partial class OpenCVMapper
    {
        private volatile ImageManager.enOCRStatus ocrStatus = ImageManager.enOCRStatus.NotStartet;
        private volatile bool bCancelOCR = false;
        private Vellaza.OCRReaderWindows ocrReader;

        private readonly object lockText = new object();
        private uint ocrWordsPage = 0;
        private int ocrWordsGeneration = -1;
        private readonly List<string> ocrWords = new List<string>();

        #region OCR

        public bool ReadPageOCR(uint nPage)
        {
            string sImage;
            lock (lockDoc)
            {
                EnsureState();
                // A scanner reports its pages for OCR; they are taken into the scan stack here.
                AppendScannedPages();
                SaveState();
                string sFile = PageImageFile(nPage);
                if (sFile == null)
                {
                    return Tracer.Error("OpenCVMapper ReadPageOCR kein Bild für Seite " + nPage);
                }
                // The page is read from a copy, so it may be moved or removed meanwhile.
                Directory.CreateDirectory(TempDir("OCR"));
                sImage = Path.GetFullPath(Path.Combine(TempDir("OCR"), "OCRPage.jpg"));
                File.Copy(sFile, sImage, true);
            }
            bCancelOCR = false;
            if (ocrReader == null)
            {
                ocrReader = new Vellaza.OCRReaderWindows();
            }
            if (!ocrReader.Open())
            {
                ocrStatus = ImageManager.enOCRStatus.NotInstalled;
                return false;
            }
            ocrStatus = ImageManager.enOCRStatus.Reading;
            bool rc = ocrReader.Recognize(sImage, nPage).GetAwaiter().GetResult();
            bool bCancelled = bCancelOCR;
            bCancelOCR = false;
            ocrStatus = rc || bCancelled ? ImageManager.enOCRStatus.Waiting : ImageManager.enOCRStatus.Failed;
            return rc && !bCancelled;
        }

        /// <summary>
        /// A running recognition cannot be stopped; its words are not written.
        /// </summary>
        public void CancelReadPageOCR()
        {
            if (ocrStatus == ImageManager.enOCRStatus.Reading)
            {
                bCancelOCR = true;
                ocrStatus = ImageManager.enOCRStatus.WaitForCancel;
            }
        }

        public ImageManager.enOCRStatus OCRReaderStatus()
        {
            return ocrStatus;
        }

        /// <summary>
        /// Starts the word list of page AccessKey (the page number) of the current document; Cols
        /// and Rows are the size of the recognised image.
        /// </summary>
        public bool FulltextOpenPage(UInt32 AccessKey, UInt16 Cols, UInt16 Rows)
        {
            lock (lockText)
            {
                ocrWordsPage = AccessKey;
                ocrWordsGeneration = docGeneration;
                ocrWords.Clear();
                return true;
            }
        }

        public bool FulltextAddWord(string sText, UInt16 Left, UInt16 Top, UInt16 Right, UInt16 Bottom)
        {
            if (string.IsNullOrWhiteSpace(sText))
            {
                return false;
            }
            lock (lockText)
            {
                ocrWords.Add(string.Format("{0}\t{1}\t{2}\t{3}\t{4}", Left, Top, Right, Bottom, sText.Replace('\t', ' ').Replace('\n', ' ')));
                return true;
            }
        }

        public bool FulltextWriteOCRFile(UInt32 nPage)
        {
            lock (lockDoc)
            {
                lock (lockText)
                {
                    // Words of a cancelled recognition or of a document no longer loaded are dropped.
                    if (bCancelOCR || ocrWordsGeneration != docGeneration || ocrWordsPage != nPage)
                    {
                        ocrWords.Clear();
                        return false;
                    }
                    Directory.CreateDirectory(WorkDir);
                    File.WriteAllLines(WorkFile("OCRPage_{0}.txt", nPage), ocrWords, new UTF8Encoding(false));
                    ocrWords.Clear();
                    return true;
                }
            }
        }

        #endregion

        #region page text

        private static IEnumerable<string[]> ReadWords(uint nPage)
        {
            string sFile = WorkFile("OCRPage_{0}.txt", nPage);
            if (!File.Exists(sFile))
            {
                return null;
            }
            return File.ReadAllLines(sFile, Encoding.UTF8).Select(l => l.Split('\t', 5)).Where(a => a.Length == 5).ToList();
        }

        public bool LoadPageTextData(uint nPage, ref List<OCRWord> listWord, double xdFaktor, double ydFaktor)
        {
            try
            {
                IEnumerable<string[]> words;
                lock (lockDoc)
                {
                    words = ReadWords(nPage);
                }
                if (words == null)
                {
                    return false;
                }
                if (listWord == null)
                {
                    listWord = new List<OCRWord>();
                }
                listWord.Clear();
                foreach (string[] w in words)
                {
                    ushort top = ushort.Parse(w[1]), bottom = ushort.Parse(w[3]);
                    var raw = new _OCRWord
                    {
                        m_Left = ushort.Parse(w[0]),
                        m_Right = ushort.Parse(w[2]),
                        m_Baseline = bottom,
                        m_FontSize = (byte)Math.Min(255, Math.Max(0, bottom - top)),
                        m_nLen = (byte)Math.Min(255, w[4].Length)
                    };
                    listWord.Add(new OCRWord(raw, xdFaktor, ydFaktor) { sText = w[4] });
                }
                return true;
            }
            catch (Exception ex)
            {
                return Tracer.LogException("OpenCVMapper LoadPageTextData " + nPage, ex);
            }
        }

        /// <summary>
        /// The text of page nPage (-1 all pages) of the current document. Words come line by line
        /// from left to right, so a word further left than the one before starts a new line.
        /// </summary>
        public string GetText(int nPage)
        {
            lock (lockDoc)
            {
                EnsureState();
                var text = new StringBuilder();
                uint nFirst = nPage < 0 ? 1 : (uint)nPage, nLast = nPage < 0 ? aktPages : (uint)nPage;
                for (uint n = nFirst; n <= nLast && n > 0; n++)
                {
                    IEnumerable<string[]> words = ReadWords(n);
                    if (words == null)
                    {
                        continue;
                    }
                    if (text.Length > 0)
                    {
                        text.Append(Environment.NewLine).Append(Environment.NewLine);
                    }
                    int lastLeft = -1;
                    foreach (string[] w in words)
                    {
                        int left = int.Parse(w[0]);
                        if (lastLeft >= 0)
                        {
                            text.Append(left < lastLeft ? Environment.NewLine : " ");
                        }
                        text.Append(w[4]);
                        lastLeft = left;
                    }
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// The current document is the one shown, a scan stack or a stored document; its text is
        /// that of its pages.
        /// </summary>
        public string GetTextDocument(int nPage)
        {
            return GetText(nPage);
        }

        #endregion

        #region background scheduler

        private BlockingCollection<Func<bool>> jobs;
        private Thread schedulerThread;
        private readonly object lockJobs = new object();
        private readonly ManualResetEventSlim jobsDone = new ManualResetEventSlim(true);
        private int nJobsOpen = 0;
        private bool bJobsOk = true;
        private volatile bool bAbortJob = false;

        private void StartScheduler()
        {
            lock (lockJobs)
            {
                if (schedulerThread != null)
                {
                    return;
                }
                jobs = new BlockingCollection<Func<bool>>();
                schedulerThread = new Thread(() =>
                {
                    foreach (Func<bool> job in jobs.GetConsumingEnumerable())
                    {
                        bool ok = false;
                        try
                        {
                            ok = bAbortJob || job();
                        }
                        catch (Exception ex)
                        {
                            Tracer.LogException("OpenCVMapper Scheduler Job", ex);
                        }
                        lock (lockJobs)
                        {
                            bJobsOk &= ok;
                            if (--nJobsOpen == 0)
                            {
                                bAbortJob = false;
                                jobsDone.Set();
                            }
                        }
                    }
                })
                { IsBackground = true, Name = "OpenCVMapper Scheduler" };
                schedulerThread.Start();
            }
        }

        private void StopScheduler()
        {
            lock (lockJobs)
            {
                jobs?.CompleteAdding();
            }
            schedulerThread?.Join(5000);
            lock (lockJobs)
            {
                schedulerThread = null;
            }
        }

        private void AddJob(Func<bool> job)
        {
            StartScheduler();
            lock (lockJobs)
            {
                // A batch of jobs reports whether all of them succeeded.
                if (nJobsOpen == 0)
                {
                    bJobsOk = true;
                }
                nJobsOpen++;
                jobsDone.Reset();
                jobs.Add(job);
            }
        }

        /// <summary>
        /// Loads the file's pages in the background (see LoadOrgFile).
        /// </summary>
        public void LoadOrgFileAsync(string sFilename)
        {
            AddJob(() =>
            {
                Tracer.Info("OpenCVMapper LoadOrgFile " + sFilename);
                return LoadOrgFile(sFilename) > 0;
            });
        }

        /// <summary>
        /// Builds the missing page stamps of the current document in the background.
        /// </summary>
        public bool BackgroundSchedulerLoadPages()
        {
            AddJob(() =>
            {
                for (uint nPage = 1; !bAbortJob; nPage++)
                {
                    lock (lockDoc)
                    {
                        if (nPage > aktPages)
                        {
                            return true;
                        }
                        PageStamp(nPage);
                    }
                }
                return true;
            });
            return true;
        }

        /// <summary>
        /// Waits until the jobs given so far are done; true when they finished in time and succeeded.
        /// </summary>
        public bool BackgroundSchedulerWaitToFinishedJob(Int32 Timeout)
        {
            if (!jobsDone.Wait(Timeout))
            {
                return false;
            }
            lock (lockJobs)
            {
                return bJobsOk;
            }
        }

        /// <summary>
        /// Skips the waiting jobs and stops a running file load after its current page.
        /// </summary>
        public void BackgroundSchedulerAbortJob()
        {
            lock (lockJobs)
            {
                if (nJobsOpen > 0)
                {
                    bAbortJob = true;
                }
            }
        }

        #endregion
    }
}
