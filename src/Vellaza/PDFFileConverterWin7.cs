/*
 * Opens PDF documents with the PDF library and turns their pages into images: a JPEG thumbnail of
 * the first page, frozen WPF bitmaps for display, and per-page JPEGs that StorePages hands to the
 * image manager as stamps and, depending on mode and platform, to OCR. When loading throws an
 * exception whose HResult matches WrongPassword, the load loops ask for a password on the UI
 * thread and try again. Open or OpenAktDoc must fill the shared PdfDoc field before nPages,
 * PageToBitmapAsync, GetPDFPageSize or StorePages can do anything useful, and CloseAktDoc releases
 * it. Password state is shared between the load loops and GetPassword through sPassword and
 * bFirstTryPassword. StorePages writes stamps on thread-pool tasks serialized by lockStamp, and on
 * Windows 10 it chains OCR tasks through wait handles so they run one after another.
 */
using CysaTia;
using MahApps.Metro.Controls;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.Exceptions;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;

namespace Vellaza
{

    public class PDFFileConverterWin7
    {
        /// <summary>
        /// An exception thrown by a load call with this HResult is the only case that leads to a
        /// password prompt; any other exception ends the load.
        /// </summary>
        private const int WrongPassword = unchecked((int)0x80131500);
        /// <summary>
        /// Upper bound, in pixels, on the longer side of a result from GetValidPageSize.
        /// </summary>
        private const int maxPageSize = 4000;
        /// <summary>
        /// Upper bound, in pixels, on the longer side of a stamp or thumbnail.
        /// </summary>
        private const int maxStampSize = 500;
        /// <summary>
        /// The currently open document, shared by every page method; it is null when nothing is
        /// loaded.
        /// </summary>
        protected PdfDocument PdfDoc;
        /// <summary>
        /// Number of OCR pages still pending from the last StorePages call; the OCR tasks count it
        /// down after StorePages itself has returned.
        /// </summary>
        public uint OCRPagesLeftToRead = 0;
        /// <summary>
        /// Password used by the next load attempt; an empty value means the load is tried without a
        /// password.
        /// </summary>
        protected internal string sPassword;
        /// <summary>
        /// Chooses between the first-prompt message and the wrong-password message in
        /// GetPassword(string).
        /// </summary>
        protected bool bFirstTryPassword;
        /// <summary>
        /// Render resolution for FirstPageJPG; PDF page sizes are in points (72 per inch), so size
        /// in pixels = points * DPI / 72.
        /// </summary>
        private int DPI = 300;
        /// <summary>
        /// Serializes the stamp tasks that StorePages queues, and guards its StampsLeftToLoad
        /// counter.
        /// </summary>
        private object lockStamp = new object();
        /// <summary>
        /// Set while RetryPageToBitmap is running, so a render that fails again during the retry
        /// returns null instead of retrying a second time.
        /// </summary>
        private bool bRetryingPage = false;
        public PDFFileConverterWin7()
        {
            // The library is initialized once per process; later instances skip this step.
            if (!PdfCommon.IsInitialize)
            {
                // Initialize the library
                PdfCommon.Initialize("YOUR_PDFIUM_LICENSE_KEY", null, null);
            }

        }
        /// <summary>
        /// Returns 0 when no document is open, so loops over pages do nothing before a load.
        /// </summary>
        public virtual uint nPages()
        {
            if (PdfDoc == null)
                return 0;
            return (uint)PdfDoc.Pages.Count;
        }

        /// <summary>
        /// Has no await, so it runs synchronously on the caller's thread. It loads into the shared
        /// PdfDoc field, which replaces any document already open there, and sets the field back to
        /// null after a successful render.
        /// </summary>
        public virtual async Task<byte[]> FirstPageJPG(byte[] dataPDF)
        {
            try
            {
                PdfDoc = PdfDocument.Load(dataPDF, null, null);
                if (PdfDoc == null)
                {
                    LibFunctions.Tracer.Error("PDFFileConverter FirstPageJPG PdfDoc == null");
                    return null;
                }
                else
                {
                    if (PdfDoc.Pages.Count == 0)
                    {
                        LibFunctions.Tracer.Error("PDFFileConverter FirstPageJPG hat keine Seiten");
                        return null;
                    }
                }

                byte[] res;
                using (var page = PdfDoc.Pages[0])
                {
                    // Example: a 612 x 792 point page at 300 DPI gives 2550 x 3300 pixels.
                    // GetValidStampSize then scales that to 386 x 500.
                    int width = (int)(page.Width * DPI / 72d);
                    int height = (int)(page.Height * DPI / 72d);
                    Size newSize = GetValidStampSize(width, height);
                    width = (int)newSize.Width;
                    height = (int)newSize.Height;
                    using (PdfBitmap pdf = new PdfBitmap(width, height, false))
                    {
                        // The bitmap is filled white first, so areas the page does not paint come
                        // out white in the JPEG.
                        pdf.FillRect(0, 0, width, height, FS_COLOR.White);
                        page.Render(pdf, 0, 0, width, height, PageRotate.Normal, RenderFlags.FPDF_ANNOT);

                        using (var stream = new MemoryStream())
                        {
                            pdf.Image.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            stream.Position = 0;
                            // ToArray copies only the written bytes, so the result is exactly the
                            // JPEG data.
                            res = stream.ToArray();
                        }
                    }
                }

                PdfDoc.Dispose();
                PdfDoc = null;
                return res;
            }
            catch (Exception e)
            {
                LibFunctions.Tracer.LogException("PDFFileConverter FirstPageJPG", e);
                return null; ;
            }
        }
        /// <summary>
        /// Loops until a load succeeds, fails for a reason other than the password, or the user
        /// cancels the prompt. Each wrong password causes another prompt and another load.
        /// </summary>
        public virtual async Task<bool> Open(string sFilename)
        {
            var bReTry = false;
            // The password state is reset here, so each call starts without a password and shows
            // the first-try message.
            sPassword = "";
            bFirstTryPassword = true;
            do
            {
                bReTry = false;
                try
                {
                    if (string.IsNullOrEmpty(sPassword))
                        PdfDoc = PdfDocument.Load(sFilename, null, null);
                    else
                        PdfDoc = PdfDocument.Load(sFilename, null, sPassword);
                }
                catch (Exception e)
                {
                    if (e.HResult == WrongPassword)
                    {
                        // GetPassword stores the entered text in sPassword, and the next pass of
                        // the loop loads with it.
                        if (!GetPassword(sFilename))
                            return false;
                        bReTry = true;
                    }
                    else
                        return LibFunctions.Tracer.LogException($"PDFFileConverter Patagames PDF {sFilename} LoadFromFileAsync ", e);
                }
            }
            while (bReTry);
            // On these failures the result of the tracer call is returned as the result of Open.
            if (PdfDoc == null)
                return LibFunctions.Tracer.Error($"PDFFileConverter Patagames PDF {sFilename} hat keine Seiten");
            if (PdfDoc.Pages == null)
                return LibFunctions.Tracer.Error($"PDFFileConverter Patagames PDF {sFilename} hat keine Seiten");
            if (PdfDoc.Pages.Count == 0)
                return LibFunctions.Tracer.Error($"PDFFileConverter Patagames PDF {sFilename} hat keine Seiten");
            return true;
        }

        /// <summary>
        /// Fills sPassword from a popup shown on the UI thread. Dispatcher.Invoke blocks the
        /// calling thread until the delegate has finished. Returns false only when the popup
        /// reports a negative result.
        /// </summary>
        public bool GetPassword(string sFilename)
        {
            var bAbort = false;
            // Clearing sPassword first means a cancelled prompt leaves no old password behind for
            // the next load.
            sPassword = "";
            AppCenterManager.TrackEvent("App", bFirstTryPassword ? "GetPDFPassword" : "GetPDFPasswordFirstWrong");

            Application.Current.Dispatcher.Invoke((Action)delegate
            {
                string sMsg;

                if (bFirstTryPassword)
                {
                    if (string.IsNullOrEmpty(sFilename))
                        sMsg = $"Das Dokument ist eine mit einem Passwort geschützte PDF Datei.\n\nBitte geben Sie zum Öffnen das Passwort ein.";
                    else
                        sMsg = $"Die folgende PDF-Datei ist mit einen Passwort geschützt.\n\n{sFilename}\n\nBitte geben Sie zum Öffnen das Passwort ein.";
                }
                else
                    sMsg = $"Das eingegebene Paswort ist falsch.\n\n{sFilename}\n\nBitte versuchen Sie es erneut.";
                // From here on, prompts in this load loop say the password was wrong.
                bFirstTryPassword = false;

                var PWPopup = new PasswordPopup(sMsg);
                PWPopup.ShowPopup();

                // The result is read as soon as ShowPopup returns, and a null result would throw
                // when .Value is read.
                if (PWPopup.result.Value)
                    sPassword = PWPopup.GetPassword();
                else
                {
                    LibFunctions.Tracer.Info($"PDFFileConverter PDF {sFilename} mit Kennwort. Userabbruch");
                    bAbort = true;
                }
            }, System.Windows.Threading.DispatcherPriority.Render);
            return !bAbort;
        }

        /// <summary>
        /// This overload keeps no state: the caller says whether this is the first try and receives
        /// the password through outPassword. The message never includes a file name.
        /// </summary>
        public bool GetPassword(bool bFirstTry, out string outPassword)
        {
            var bAbort = false;
            string Password = "";
            AppCenterManager.TrackEvent("App", bFirstTry ? "GetPDFPassword" : "GetPDFPasswordFirstWrong");

            Application.Current.Dispatcher.Invoke((Action)delegate
            {
                string sMsg;

                if (bFirstTry)
                    sMsg = $"Das Dokument ist eine mit einem Passwort geschützte PDF Datei.\n\nBitte geben Sie zum Öffnen das Passwort ein.";
                else 
                    sMsg = $"Das eingegebene Paswort ist falsch.\n\nBitte versuchen Sie es erneut.";
                

                var PWPopup = new PasswordPopup(sMsg);
                PWPopup.ShowPopup();

                if (PWPopup.result.Value)
                    Password = PWPopup.GetPassword();
                else
                {
                    LibFunctions.Tracer.Info($"PDFFileConverter PDF mit Kennwort. Userabbruch");
                    bAbort = true;
                }
            }, System.Windows.Threading.DispatcherPriority.Render);

            outPassword = Password; 
            return !bAbort;
        }

        /// <summary>
        /// On input, bUserAbort tells whether a password prompt is allowed. On output, it is true
        /// only when the user cancelled that prompt. If a password is needed but a prompt is not
        /// allowed, the method returns false and bUserAbort stays false.
        /// </summary>
        public virtual bool OpenAktDoc(ref bool bUserAbort)
        {
            var bUserAbortAllowed = bUserAbort;
            bUserAbort = false;

            byte[] res = new byte[0];
            // The current document comes from the image manager as a byte array, not from a file,
            // and that array is the source of the stream.
            if (!App.imageManager.StoreToMemory(ref res))
            {
                return LibFunctions.Tracer.Error($"PDFFileConverter Open Stored failed");
            }

            MemoryStream memory = new MemoryStream(res);

            var bReTry = false;
            sPassword = "";
            bFirstTryPassword = true;
            do
            {
                bReTry = false;
                try
                {
                    // The same MemoryStream is passed to every load attempt in this loop.
                    if (string.IsNullOrEmpty(sPassword))
                        PdfDoc = PdfDocument.Load(memory, null, null, true);
                    else
                        PdfDoc = PdfDocument.Load(memory, null, sPassword, true);
                }
                catch (Exception e)
                {
                    if (e.HResult == WrongPassword)
                    {
                        if (!bUserAbortAllowed)
                            return false;
                        // An empty file name makes GetPassword(string) show the generic
                        // protected-document text on the first prompt.
                        if (!GetPassword(""))
                        {
                            bUserAbort = true;
                            return false;
                        }
                        bReTry = true;
                    }
                    else
                        return LibFunctions.Tracer.LogException($"PDFFileConverter Patagames PDF LoadFromFileAsync ", e);
                }
            }
            while (bReTry);
            // Unlike Open, the document and its Pages collection are not checked for null here
            // before Count is read.
            if (PdfDoc.Pages.Count == 0)
                return LibFunctions.Tracer.Error($"PDFFileConverter Stored hat keine Seiten");
            return true;
        }

        public bool CloseAktDoc()
        {
            // Does nothing harmful when no document is open, and returns true in every case.
            PdfDoc?.Dispose();
            PdfDoc = null;
            return true;
        }

        /// <summary>
        /// Despite the name, rendering runs synchronously on the UI dispatcher, and the caller
        /// waits for it. The page is rendered at the size from ImportHelper.ScaleSizeToImportSize.
        /// Returns null when no document is open or when rendering fails.
        /// </summary>
        public virtual BitmapSource PageToBitmapAsync(uint nPage)
        {
            if (PdfDoc == null)
                return null;

            BitmapSource image = null;
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            using (var pdfPage = PdfDoc.Pages[(int)nPage])
                            {
                                Size newSize = ImportHelper.ScaleSizeToImportSize((int)pdfPage.Width, (int)pdfPage.Height);
                                int width = (int)newSize.Width;
                                int height = (int)newSize.Height;
                                using (PdfBitmap pdf = new PdfBitmap(width, height, false))
                                {
                                    pdf.FillRect(0, 0, width, height, FS_COLOR.White);
                                    pdfPage.Render(pdf, 0, 0, width, height, PageRotate.Normal, RenderFlags.FPDF_ANNOT);

                                    // Bgr32 uses 4 bytes per pixel, so width * height * 4 is the
                                    // buffer size given to Create; the row stride is taken from
                                    // the rendered bitmap.
                                    image = BitmapSource.Create(
                                               width, height, 96, 96,
                                               System.Windows.Media.PixelFormats.Bgr32, null,
                                               pdf.Buffer, width * height * 4, pdf.Stride);
                                    // A frozen bitmap can be used from threads other than the one
                                    // that created it.
                                    if (image.CanFreeze)
                                        image.Freeze();
                                    return image;
                                }
                            }
                        }
                        catch (PdfiumException e)
                        {
                            LibFunctions.Tracer.LogException("FileConverter PageToBitmapAsync PdfiumException", e);
                            GC.Collect();
                            // After a Pdfium or out-of-memory error, the page is retried once
                            // after a GC. If the retry fails too, null is returned.
                            return image = RetryPageToBitmap(nPage);
                        }
                        catch (OutOfMemoryException e)
                        {
                            LibFunctions.Tracer.LogException("FileConverter PageToBitmapAsync OutOfMemoryException", e);
                            GC.Collect();
                            return image = RetryPageToBitmap(nPage);
                        }
                    });
                return image;
            }
            catch (Exception e)
            {
                LibFunctions.Tracer.LogException("FileConverter PageToBitmapAsync Page: " + nPage.ToString(), e);
            }
            return null;
        }

        /// <summary>
        /// Calls PageToBitmapAsync again with bRetryingPage set, so if that nested call also fails,
        /// its catch gets null from here instead of starting a third attempt. The finally block
        /// clears the flag even when the nested call throws.
        /// </summary>
        private BitmapSource RetryPageToBitmap(uint nPage)
        {
            if (bRetryingPage)
                return null;
            bRetryingPage = true;
            try
            {
                return PageToBitmapAsync(nPage);
            }
            finally
            {
                bRetryingPage = false;
            }
        }

        /// <summary>
        /// Maps a store mode to a bit set that is passed to WritePageStamp. StorePages reads two of
        /// its bits itself: 16 enables OCR after saving, and 8 makes the OCR text target the image
        /// manager's current page. A mode not listed in the switch gives 0. Example: StampsOCR
        /// gives 1 + 16 = 17 on Windows 10 and 19 (0x13) otherwise.
        /// </summary>
        protected int WritePageMode(PDFFileConverter.enPDFStoreMode storeMode)
        {
            int nWritePageMode = 0;
            switch (storeMode)
            {
                case PDFFileConverter.enPDFStoreMode.StampsOCR:
                    nWritePageMode = 1 + 16; // Small Stamp + JPG NoOCR
                    if (!App.IsWin10)
                        nWritePageMode += 2; // + OCR
                    break;
                case PDFFileConverter.enPDFStoreMode.StampsOnly:
                    nWritePageMode = 1; // Small Stamp
                    break;
                case PDFFileConverter.enPDFStoreMode.AlsBildAnAktPos:
                    nWritePageMode = 1 + 2 + 4 + 8 + 16; // Bild Textdoc TempNewFile in Edit Cut
                    break;
                case PDFFileConverter.enPDFStoreMode.NurOrgCutToEdit:
                    nWritePageMode = 4; // TempNewFile in Edit Cut
                    if (App.IsWin10)
                        nWritePageMode += 2; // + OCR;
                    break;
                case PDFFileConverter.enPDFStoreMode.EditStoredPDF:
                    nWritePageMode = 1 + 2 + 4; // Bild Textdoc TempNewFile
                    break;
            }
            return nWritePageMode;
        }

        /// <summary>
        /// Reports the import size that PageToBitmapAsync and StorePages render at, not the page
        /// size in points. Returns false with both sizes at 0 when no document is open; on an
        /// exception it returns the tracer's result.
        /// </summary>
        public virtual bool GetPDFPageSize(uint page, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (PdfDoc == null)
                return false;
            try
            {
                using (var pdfPage = PdfDoc.Pages[(int)page])
                {
                    Size newSize = ImportHelper.ScaleSizeToImportSize((int)pdfPage.Width, (int)pdfPage.Height);
                    width = (int)newSize.Width;
                    height = (int)newSize.Height;
                }
            }
            catch (Exception e)
            {
                return LibFunctions.Tracer.LogException("FileConverter GetPDFPageSize Page: " + page.ToString(), e);
            }
            return true;
        }
        /// <summary>
        /// For each page, renders a JPEG and queues a stamp task; on Windows 10 with OCR enabled it
        /// also queues an OCR task for the page. It returns after every stamp has been counted
        /// down, but it does not wait for OCR, which is tracked only through OCRPagesLeftToRead.
        /// </summary>
        public virtual async Task<bool> StorePages(PDFFileConverter.enPDFStoreMode storeMode)
        {
            // Counts down once per page, inside the stamp task or when the page fails. The method's
            // final wait depends on this value reaching zero.
            var StampsLeftToLoad = nPages(); // alle Seiten laden
            var nWritePageMode = WritePageMode(storeMode);
            // OCR runs only when the mode sets bit 16 and the device configuration turns OCR on.
            var needRunOCR = (nWritePageMode & 16) != 0 && App.databaseManager.deviceConfig.bOCRAktiv; // Nach Speichern am Server OCR starten
            OCRPagesLeftToRead = needRunOCR ? nPages() : 0;

            // One AutoReset handle per page. Only the first one starts signaled, so the first OCR
            // task may start at once and each later task waits for the one before it to set its
            // handle.
            List<EventWaitHandle> listStartedTreadWait = new List<EventWaitHandle>();
            for (uint nPageToSignal = 0; nPageToSignal < nPages(); nPageToSignal++)
                listStartedTreadWait.Add(new EventWaitHandle(nPageToSignal == 0 ? true : false, EventResetMode.AutoReset));
            int nPageToRead = 0;
            for (uint i = 0; i < nPages(); i++)
            {
                try
                {
                    int width = 0;
                    int height = 0;
                    MemoryStream memory = null;
                    double scale = 1;
                    uint nAktPage = i;
                    byte[] data = null;
                    {
                        using (var pdfPage = PdfDoc.Pages[(int)i])
                        {
                            Size newSize = ImportHelper.ScaleSizeToImportSize((int)pdfPage.Width, (int)pdfPage.Height);
                            // Example: a page 612 points wide rendered 2550 pixels wide, with DPIX
                            // 96, gives 2550 / 612 * 72 / 96 = 3.125, so width1 below is 816.
                            scale = newSize.Width / pdfPage.Width * 72 / MainWindow.DPIX; // 72 PS Punkte Breite Seite

                            // Only StampsOnly shrinks the render to stamp size; every other mode
                            // renders at full import size.
                            Size sizeStamp = storeMode == PDFFileConverter.enPDFStoreMode.StampsOnly ? GetValidStampSize((int)newSize.Width, (int)newSize.Height) : newSize;
                            width = (int)sizeStamp.Width;
                            height = (int)sizeStamp.Height;
                            using (PdfBitmap pdf = new PdfBitmap(width, height, false))
                            {
                                pdf.FillRect(0, 0, width, height, FS_COLOR.White);
                                pdfPage.Render(pdf, 0, 0, width, height, PageRotate.Normal, RenderFlags.FPDF_ANNOT);

                                memory = new MemoryStream();
                                pdf.Image.Save(memory, ImageFormat.Jpeg);
                                memory.Position = 0;
                                // GetBuffer returns the stream's internal array, which can be
                                // longer than the JPEG itself, and it stays usable after the
                                // stream is disposed.
                                data = memory.GetBuffer();
                            }
                        }
                    }

                    double width1 = width / scale;
                    double height1 = height / scale;

                    if (storeMode == PDFFileConverter.enPDFStoreMode.AlsBildAnAktPos) // Zum Scanbild wandeln
                    {
                        App.DocViewer.LoadImageListFromSoftwareBitmap(i, width);
                    }

                    // On Windows 10 this caching step is skipped here; the bitmap is handled by
                    // the OCR path instead.
                    if (!App.IsWin10) // In Win10 wird in ReadOCR OCR geladen weils sonst Probleme gibt.
                        App.textManager.CachedBitmap(i + 1, width, width1, height, height1);

                    // Stamp und OCR machen auf anderen Threads, mit Lock zum einzelnen Seiten machen
                    var nTextPage = (nWritePageMode & 8) != 0 ? (uint)App.imageManager.nAktPage() : i + 1; // wenn der Text vom Monitorbiuld geschrieben wird, dann gleiche Seite, wenn er später gemacht wird, die getchte PDFSeite
                    LibFunctions.Tracer.Info($"PDF StorePages storeMode:{nWritePageMode.ToString("X")}, nWritePageMode:{nWritePageMode}, nTextPage:{nTextPage}");
                    // The task is not awaited. nAktPage and data are per-iteration copies, so each
                    // task sees its own page even after the loop has moved on.
                    _ = Task.Run(() =>
                    {
                        lock (lockStamp)
                        {
                            App.imageManager.WritePageStamp(data, nAktPage + 1, nWritePageMode);
                            App.ListViewer.ShowScanstapel(true, nAktPage + 1);
                            data = null;
                            if (needRunOCR && !App.IsWin10)
                                App.imageManager.OCRQueueAddpage(nTextPage);
                            StampsLeftToLoad--;
                        }
                    });

                    if (needRunOCR && App.IsWin10)
                    {
                        _ = Task.Run(async () =>
                        {
                            // Tickets start at 1, so ticket n waits on handle n - 1. Tickets
                            // follow the order in which the tasks start running, not the loop
                            // index.
                            int nPageToRead2 = Interlocked.Increment(ref nPageToRead); // wird zurückgesetzt auf 0 bei StorePages
                            try
                            {
                                listStartedTreadWait[nPageToRead2 - 1].WaitOne(); // to preserve ordering, otherwise task could be randomly evaluated and would mess up order of pages

                                // memory is still at position 0 from the render step, so the
                                // decoder reads the whole JPEG.
                                var stream = memory.AsRandomAccessStream();
                                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                                var software = await decoder.GetSoftwareBitmapAsync();
                                OCRReaderWindows OCRReader = new OCRReaderWindows();
                                await OCRReader.Recognize(software, nTextPage);
                                // Ticket n sets the handle at index n, which releases ticket n+1.
                                // The last ticket has no successor. If Recognize throws, the catch
                                // below sets the handle instead.
                                if (nPageToRead2 < listStartedTreadWait.Count)
                                {
                                    LibFunctions.Tracer.Info($"StorePages Signal {nPageToRead2 + 1}, nTextPage:{nTextPage}");
                                    listStartedTreadWait[nPageToRead2].Set(); // signal: page after me can start
                                }
                                software?.Dispose();
                                software = null;
                                memory?.Dispose();
                                memory = null;
                                // Decremented only after Recognize has finished, so a value of
                                // zero means every queued OCR page is done or has failed.
                                OCRPagesLeftToRead--; // keine Lock nötig, weil sind eh nur 1-4
                                software = null;
                            }
                            catch (Exception e)
                            {
                                LibFunctions.Tracer.LogException("StorePages ReadOCR", e);
                                if (nPageToRead2 < listStartedTreadWait.Count)
                                    listStartedTreadWait[nPageToRead2].Set(); // signal: page after me can start
                                OCRPagesLeftToRead--;
                            }
                        });

                    }
                    else
                    {
                        // Without an OCR task nothing else reads this stream; the stamp task holds
                        // only the byte array.
                        memory?.Dispose(); // Speicher freigeben die den Monitor nicht laden
                        memory = null;
                    }
                }
                catch (Exception e)
                {
                    // A page that throws before its stamp task is queued is still counted down, so
                    // the wait loop at the end can finish.
                    LibFunctions.Tracer.LogException("PDFFileConverter7 StorePages", e);
                    lock (lockStamp)
                        StampsLeftToLoad--;
                    if (needRunOCR && App.IsWin10)
                        Interlocked.Decrement(ref OCRPagesLeftToRead); // this page's OCR task was never started
                }
            }
            // Runs after all stamp tasks are queued, possibly while some are still running.
            if (storeMode == PDFFileConverter.enPDFStoreMode.EditStoredPDF)
                App.imageManager.RestoreTexteDocFile(); // TextDoc bei Edit übernehmen
            App.DocViewer.SetPageNumber(App.DocViewer.currentPageIndex);
            // StampsLeftToLoad is decremented only inside lockStamp. The method returns only after
            // every queued stamp task has run. If a page throws before its task is queued, the
            // catch in the loop counts it down instead.
            while (StampsLeftToLoad > 0) // Das Laden Stamp + OCR ist auf einem Thread was die grafische Oberfläche aktuell hält
                await Task.Delay(50);


            return true;
        }
        /// <summary>
        /// Widths below 1000 are doubled together with the height and returned with no upper check;
        /// for example 800 x 1200 becomes 1600 x 2400. Otherwise the longer side is capped at
        /// maxPageSize and the ratio kept: 3000 x 5000 becomes 2400 x 4000.
        /// </summary>
        public Size GetValidPageSize(int width, int height)
        {
            if (width < 1000)
            {
                LibFunctions.Tracer.Info($"PDFFileConverter  GetValidPageSize width too small, double it OldWidth:{width}");
                width *= 2;
                height *= 2;
                return new Size(width, height);
            }

            if (height >= width && height > maxPageSize)
            {
                LibFunctions.Tracer.Info($"PDFFileConverter  GetValidPageSize height too big OldHeight:{height}, NewHeight:{maxPageSize}");
                var ratio = (double)width / (double)height;
                height = maxPageSize;
                width = (int)(height * ratio);
            }
            else if (width > height && width > maxPageSize)
            {
                LibFunctions.Tracer.Info($"PDFFileConverter  GetValidPageSize width too big OldWidth:{width}, NewWidth:{maxPageSize}");
                var ratio = (double)height / (double)width;
                width = maxPageSize;
                height = (int)(width * ratio);
            }

            return new Size(width, height);
        }
        /// <summary>
        /// Caps the longer side at maxStampSize and keeps the aspect ratio, rounding the shorter
        /// side down. A square counts as the height case, so 600 x 600 becomes 500 x 500. Sizes
        /// already within the limit are returned unchanged, and small sizes are never enlarged.
        /// </summary>
        public Size GetValidStampSize(int width, int height)
        {
            if (height >= width && height > maxStampSize)
            {
                var ratio = (double)width / (double)height;
                height = maxStampSize;
                width = (int)(height * ratio);
            }
            else if (width > height && width > maxStampSize)
            {
                var ratio = (double)height / (double)width;
                width = maxStampSize;
                height = (int)(width * ratio);
            }

            return new Size(width, height);
        }
    }
}
