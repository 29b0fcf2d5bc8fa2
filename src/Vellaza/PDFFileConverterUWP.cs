/*
 * Renders PDF documents through the Windows.Data.Pdf API for a converter derived from
 * PDFFileConverterWin7. Open loads a file by path and OpenAktDoc loads the bytes that the image
 * manager stores. Both retry with a password after a password error. Each keeps its result in the
 * shared PdfDoc10 field, which nPages, GetPDFPageSize, PageToBitmapAsync and StorePages read, so a
 * load must succeed before those calls. FirstPageJPG also replaces PdfDoc10 when it loads its byte
 * array, and StorePages renders each page, passes the image bytes to the image manager, may start
 * OCR and refreshes the viewers.
 */
using CysaTia;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;

namespace Vellaza
{
    public class PDFFileConverterUWP : PDFFileConverterWin7
    {
        /// <summary>
        /// Holds the document from the most recent successful load by Open, OpenAktDoc or
        /// FirstPageJPG; it stays null until then, and each new load replaces it.
        /// </summary>
        protected PdfDocument PdfDoc10;

        /// <summary>
        /// These are the HResult values the loaders take as a request for a password; Open compares
        /// only the first, while OpenAktDoc compares both against the innermost exception.
        /// </summary>
        private const Int32 WrongPassword = -2147023573; // HRESULT 0x8007052B
        private const Int32 WrongPassword2 = -2146233088; // HRESULT 0x80131500

        /// <summary>
        /// Returns 0 before any document is loaded, so loops bounded by it, such as the one in
        /// StorePages, then do nothing.
        /// </summary>
        public override uint nPages()
        {
            if (PdfDoc10 == null)
                return 0;

            return PdfDoc10.PageCount;
        }

        public override async Task<bool> Open(string sFilename)
        {
            Windows.Storage.StorageFile pdfStoreFile = null;
            try
            {
                // Three kinds of failure when resolving the path each show a German message to the
                // user and return false; other exceptions from this call are not caught here.
                pdfStoreFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(sFilename);
            }
            catch (UnauthorizedAccessException ex)
            {
                LibFunctions.Tracer.LogException("FileConverterUWP Open UnauthorizedAccessException", ex);
                bool? hr = await AlertHandler.ShowError(AlertHandler.enQuelle.App, $"Der Zugriff auf die Datei\n\n{sFilename}\n\nwurde verweigert.", "",
                "", "");
                return false;
            }
            catch (FileNotFoundException ex)
            {
                LibFunctions.Tracer.LogException("FileConverterUWP Open FileNotFoundException", ex);
                bool? hr = await AlertHandler.ShowError(AlertHandler.enQuelle.App, $"Ein Element kann unter dem angegebenen Pfad\n\n{sFilename}\n\nnicht gefunden werden.", "",
                  "", "");
                return false;
            }
            catch (PathTooLongException ex)
            {
                LibFunctions.Tracer.LogException("FileConverterUWP Open PathTooLongException", ex);
                bool? hr = await AlertHandler.ShowError(AlertHandler.enQuelle.App, $"Bei dem angegebenen Pfad\n\n{sFilename}\n\nwurde die maximal zulässige Länge von 260 überschritten.", "",
                "", "");
                return false;
            }

            bool bTryToLoad;
            Exception exceptionErg = null;

            // Resets the password state, so each Open first tries to load without a password;
            // GetPassword is called only after a password error.
            sPassword = "";
            bFirstTryPassword = true;

            // The loop normally runs once. After a password error, if GetPassword returns true, it
            // loads again, and the next pass uses the password overload once sPassword is not
            // empty. If GetPassword returns false, Open returns false without a message.
            do
            {
                bTryToLoad = false;
                try
                {
                    if (string.IsNullOrEmpty(sPassword))
                    {
                        PdfDoc10 = await PdfDocument.LoadFromFileAsync(pdfStoreFile);
                    }
                    else
                    {
                        PdfDoc10 = await PdfDocument.LoadFromFileAsync(pdfStoreFile, sPassword);
                    }
                }
                catch (Exception ex)
                {
                    if (ex.HResult == WrongPassword)
                    {
                        if (!GetPassword(sFilename))
                            return false;

                        bTryToLoad = true;
                    }
                    else
                    {
                        // Any other load error leaves the loop at once; it is kept and then shown
                        // and logged after the loop.
                        exceptionErg = ex;
                        break;
                    }
                }
            } while (bTryToLoad);

            if (exceptionErg != null)
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, $"{sFilename}\n\n{exceptionErg?.Message}", "",
                      "", "");

                // The caller receives whatever the tracer's LogException returns for this failure.
                return LibFunctions.Tracer.LogException($"PDFFileConverter PDF {sFilename} LoadFromFileAsync ", exceptionErg);
            }

            // A document that loads but has no pages counts as a failure and returns the tracer's
            // Error result.
            if (PdfDoc10 == null || PdfDoc10.PageCount == 0)
            {
                return LibFunctions.Tracer.Error($"PDFFileConverter PDF {sFilename} hat keine Seiten");
            }

            return true;
        }

        /// <summary>
        /// Loads the PDF bytes into PdfDoc10, replacing any open document, and returns page 0 as
        /// JPEG bytes; it returns null when the bytes do not load or the document has no pages.
        /// </summary>
        public override async Task<byte[]> FirstPageJPG(byte[] dataPDF)
        {
            MemoryStream memStreamIn = new MemoryStream(dataPDF);

            try
            {
                PdfDoc10 = await PdfDocument.LoadFromStreamAsync(memStreamIn.AsRandomAccessStream());
            }
            catch (Exception)
            {
                return null;
            }

            if (PdfDoc10.PageCount == 0)
            {
                LibFunctions.Tracer.Error($"PDFFileConverter Stored hat keine Seiten");
                return null;
            }

            using (PdfPage pdfPage = PdfDoc10.GetPage(0))
            {
                using (var memStream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                {
                    var pageJpgHelle = new PdfPageRenderOptions();

                    // Scales the page size by 120/72, so a page of 612 by 792 becomes 1020 by 1320
                    // before GetValidStampSize adjusts it.
                    pageJpgHelle.DestinationHeight = (uint)(pdfPage.Size.Height * 120 / 72);
                    pageJpgHelle.DestinationWidth = (uint)(pdfPage.Size.Width * 120 / 72);

                    var newSize = GetValidStampSize((int)pageJpgHelle.DestinationWidth, (int)pageJpgHelle.DestinationHeight);
                    pageJpgHelle.DestinationWidth = (uint)newSize.Width;
                    pageJpgHelle.DestinationHeight = (uint)newSize.Height;

                    // The page is rendered into memStream in the renderer's default format and
                    // then decoded into a SoftwareBitmap, which is re-encoded as JPEG.
                    await pdfPage.RenderToStreamAsync(memStream, pageJpgHelle);

                    using (var readStream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                    {
                        // Decode an image
                        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(memStream);
                        var softbitmap = await decoder.GetSoftwareBitmapAsync();

                        BitmapImage img = new BitmapImage();
                        img.BeginInit();
                        img.StreamSource = memStream.AsStream();
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.EndInit();

                        // Encode JPEG image
                        var jpgEncoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, readStream);
                        jpgEncoder.SetSoftwareBitmap(softbitmap);
                        try
                        {
                            await jpgEncoder.FlushAsync();
                        }
                        catch
                        {

                        }

                        // The buffer is sized to the whole encoded JPEG, and the stream is moved
                        // back to position 0 so that the read returns the JPEG from its first
                        // byte.
                        var retBuffer = new byte[readStream.Size];
                        readStream.Seek(0);
                        await readStream.ReadAsync(retBuffer.AsBuffer(), (uint)readStream.Size, Windows.Storage.Streams.InputStreamOptions.None);
                        return retBuffer;
                    }
                }
            }
        }

        /// <summary>
        /// On entry, bUserAbort says whether the user may be asked for a password; on exit, it is
        /// true only when the password prompt was cancelled.
        /// </summary>
        public override bool OpenAktDoc(ref bool bUserAbort)
        {
            var bAbortUserRequest = bUserAbort;
            bUserAbort = false;

            var dataFile = new byte[0];
            // The source is the current document as the image manager writes it into dataFile; if
            // that fails, the tracer's Error result is returned.
            if (!App.imageManager.StoreToMemory(ref dataFile))
                return LibFunctions.Tracer.Error($"PDFFileConverter Open Stored failed");

            var memStreamIn = new MemoryStream(dataFile);

            bool bTryToLoad;

            sPassword = "";
            bFirstTryPassword = true;

            do
            {
                bTryToLoad = false;
                try
                {
                    if (string.IsNullOrEmpty(sPassword))
                    {
                        // This blocks on the asynchronous load with .Result, so this method is
                        // synchronous. Load errors arrive wrapped in an AggregateException; the
                        // checks below read the HResult of its inner exception.
                        PdfDoc10 = PdfDocument.LoadFromStreamAsync(memStreamIn.AsRandomAccessStream()).AsTask().Result;
                    }
                    else
                    {
                        PdfDoc10 = PdfDocument.LoadFromStreamAsync(memStreamIn.AsRandomAccessStream(), sPassword).AsTask().Result;
                    }
                }
                
                catch (Exception ex)
                {
                    var hResult = ex.GetBaseException().HResult;
                    if (hResult == WrongPassword || hResult == WrongPassword2)
                    {
                        // Without permission to prompt, a protected document returns false with
                        // bUserAbort still false, which lets the caller tell this case apart from
                        // a cancelled prompt.
                        if (!bAbortUserRequest)
                            return false;

                        // GetPassword receives an empty name here, whereas Open passes the file
                        // path.
                        if (!GetPassword(""))
                        {
                            bUserAbort = true;
                            return false;
                        }

                        bTryToLoad = true;
                    }
                    else
                    {
                        return LibFunctions.Tracer.LogException($"PDFFileConverter Patagames PDF LoadFromFileAsync ", ex);
                    }
                }
            } while (bTryToLoad);

            // A loaded document without pages fails with the tracer's Error result.
            if (PdfDoc10.PageCount == 0)
            {
                return LibFunctions.Tracer.Error($"PDFFileConverter Stored hat keine Seiten");
            }

            return true;
        }

        /// <summary>
        /// Renders one zero-based page synchronously into a frozen WPF BitmapImage; PdfDoc10 must
        /// already be loaded.
        /// </summary>
        public override BitmapSource PageToBitmapAsync(uint nPage)
        {
            // Create Page image

            BitmapImage img = new BitmapImage();

            using (PdfPage pdfPage = PdfDoc10.GetPage(nPage))
            {
                using (var memStream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                {
                    var pageJpgHelle = new PdfPageRenderOptions();

                    // At the 200/72 scale, a page of 612 by 792 becomes 1700 by 2200 before
                    // GetValidPageSize adjusts it.
                    pageJpgHelle.DestinationHeight = (uint)(pdfPage.Size.Height * 200/ 72);
                    pageJpgHelle.DestinationWidth = (uint)(pdfPage.Size.Width * 200/ 72);

                    var newSize = GetValidPageSize((int)pageJpgHelle.DestinationWidth, (int)pageJpgHelle.DestinationHeight);
                    pageJpgHelle.DestinationWidth = (uint) newSize.Width;
                    pageJpgHelle.DestinationHeight = (uint)newSize.Height;

#pragma warning disable VSTHRD002 // Vermeiden Sie "problematische synchrone Waits", fehlende Sinnhaftigkeit wenn man hier nur mir einem Awaiter arbeitet
                    // The wait blocks until the whole rendered page is in memStream, which
                    // BitmapImage then reads.
                    pdfPage.RenderToStreamAsync(memStream, pageJpgHelle).AsTask().Wait();
#pragma warning restore VSTHRD002

                    img.BeginInit();
                    // With OnLoad, EndInit reads the whole stream, so the image stays valid after
                    // memStream is disposed at the end of the using block.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = memStream.AsStream();
                    img.EndInit();

                    // A frozen image can be used from threads other than the one that created it.
                    if (img.CanFreeze)
                    {
                        img.Freeze();
                    }
                }
            }

            return img;
        }

        /// <summary>
        /// Page sizes are truncated to int. Both outputs stay 0 when no document is open or GetPage
        /// throws, and the method then returns false or the tracer's LogException result.
        /// </summary>
        public override bool GetPDFPageSize(uint page, out int width, out int height)
        {
            width = 0;
            height = 0;

            if (PdfDoc10 == null)
                return false;

            try
            {
                using (PdfPage pdfPage = PdfDoc10.GetPage(page))
                {
                    width = (int)pdfPage.Size.Width;
                    height = (int)pdfPage.Size.Height;
                }
            }
            catch (Exception ex)
            {
                return LibFunctions.Tracer.LogException("FileConverterUWP GetPDFPageSize Page: " + page, ex);
            }
            return true;
        }

        /// <summary>
        /// Renders each page of PdfDoc10 in order and writes it to the image manager as page nPage
        /// + 1; storeMode chooses the size limit, the write flags and whether the viewer or OCR
        /// take part.
        /// </summary>
        public override async Task<bool> StorePages(PDFFileConverter.enPDFStoreMode storeMode)
        {
            bool isReadingOcr = false;

            byte[] imgMemStreamBytesArray;

            // nPages() is read again on each pass and returns 0 when no document is loaded; the
            // loop then stores nothing and only the final steps run.
            for (UInt32 nPage = 0; nPage < nPages(); nPage++)
            {
                using (PdfPage pdfPage = PdfDoc10.GetPage(nPage))
                {
                    using (var memStream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                    {
                        var pageJpgHelle = new PdfPageRenderOptions();

                        pageJpgHelle.DestinationHeight = (uint)(pdfPage.Size.Height * 200 / 72);
                        pageJpgHelle.DestinationWidth = (uint)(pdfPage.Size.Width * 200 / 72);

                        // StampsOnly limits the size with GetValidStampSize and every other mode
                        // with GetValidPageSize; both start from the 200/72 scale.
                        var newSize = (storeMode == PDFFileConverter.enPDFStoreMode.StampsOnly ? GetValidStampSize((int)pageJpgHelle.DestinationWidth, (int)pageJpgHelle.DestinationHeight) : GetValidPageSize((int)pageJpgHelle.DestinationWidth, (int)pageJpgHelle.DestinationHeight));
                        pageJpgHelle.DestinationWidth = (uint)newSize.Width;
                        pageJpgHelle.DestinationHeight = (uint)newSize.Height;

                        await pdfPage.RenderToStreamAsync(memStream, pageJpgHelle);

                        // The reader starts at position 0 of memStream, so the full encoded page
                        // is copied wherever rendering left the stream position.
                        using (var dataReader = new Windows.Storage.Streams.DataReader(memStream.GetInputStreamAt(0)))
                        {
                            imgMemStreamBytesArray = new byte[memStream.Size];
                            await dataReader.LoadAsync((uint)memStream.Size);
                            dataReader.ReadBytes(imgMemStreamBytesArray);
                        }

                        // In AlsBildAnAktPos mode the viewer's image list for this page is rebuilt at the
                        // rendered width.
                        if (storeMode == PDFFileConverter.enPDFStoreMode.AlsBildAnAktPos)
                        {
                            // aktive Seite muss neu erzeugt werden
                            App.DocViewer.LoadImageListFromSoftwareBitmap(nPage, (int)newSize.Width);
                        }

                        // WritePageMode turns storeMode into bit flags; bit 0x08 below chooses the
                        // text page and bit 0x10 requests OCR.
                        int nWritePageMode = WritePageMode(storeMode);
                        App.imageManager.WritePageStamp(imgMemStreamBytesArray, nPage + 1, nWritePageMode);
                        // With bit 0x08 set, the text belongs to the image manager's current page;
                        // otherwise it belongs to this page's 1-based number, so page index 2
                        // gives 3.
                        uint uiNpagetext = ((nWritePageMode & 0x08) != 0 ? App.imageManager.nAktPage() : (nPage + 1));
                        LibFunctions.Tracer.Info($"UWP PDF StorePages storeMode:{nWritePageMode.ToString("X")}, nWritePageMode:{nWritePageMode}, nTextPage:{uiNpagetext}");

                        // For OCR, the rendered memStream is decoded again into a SoftwareBitmap
                        // and passed to the recognizer.
                        if ((nWritePageMode & 0x10) != 0)
                        {
                            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(memStream);
                            var softbitmap = await decoder.GetSoftwareBitmapAsync();

                            // nur wenn hier gewartet wird, werden auch die vorhandenen Stempel ausgelesen
                            while (isReadingOcr)
                                await Task.Delay(100);

                            // kein await , kostet Zeit, und läuft im Hintergrund
                            var ocrTask = Task.Run(async () =>
                            {
                                // The shared isReadingOcr flag is set inside the task and cleared
                                // in finally even when recognition throws; before starting the
                                // next page's task, the loop above checks it every 100 ms.
                                isReadingOcr = true;
                                try
                                {
                                    var OCRReaderWindowsLoc = new OCRReaderWindows();
                                    await OCRReaderWindowsLoc.Recognize(softbitmap, uiNpagetext);
                                }
                                finally
                                {
                                    isReadingOcr = false;
                                }
                            });
                        }

                        // ShowScanstapel runs on a thread-pool thread and is awaited, so the next
                        // page starts only after that call returns for uiNpagetext.
                        await Task.Run(() =>
                        {
                            // in eine neue Seite speichen erfordert alle Seiten neu darzustellen
                            App.ListViewer.ShowScanstapel(true, uiNpagetext);
                        });
                    }
                }
            }

            // EditStoredPDF ends with one RestoreTexteDocFile call after every page has been
            // written.
            if (storeMode == PDFFileConverter.enPDFStoreMode.EditStoredPDF)
            {
                // das eigentliche Zusammenfügen aller Seiten
                App.imageManager.RestoreTexteDocFile();
            }

            // aktuelle Seite wieder in Oberfläche stellen
            App.DocViewer.SetPageNumber(App.DocViewer.currentPageIndex);
            // Every path that does not throw returns true; errors from rendering or writing reach
            // the caller as exceptions.
            return true;
        }
    }
}
