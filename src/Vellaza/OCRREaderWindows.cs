/*
 * Runs Windows OCR on an image file or an already-decoded bitmap and passes each recognized word,
 * with its pixel bounding box, to the application's shared image and text managers. The path
 * overloads resolve a StorageFile and hand it to the StorageFile overloads. Those decode the file
 * to a SoftwareBitmap, reject images larger than the engine's maximum dimension, run recognition
 * and send out the words. Every recognition path first calls Open, which creates one engine per
 * instance on first use and keeps it. Full-page recognition opens a page in both managers, adds
 * the words and writes the OCR file under a lock shared by all instances, while the excerpt
 * variant only adds words to the image manager.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;

namespace Vellaza
{
    public class OCRReaderWindows
    {
        /// <summary>
        /// Stays null until Open succeeds, then is reused for every later recognition on this
        /// instance.
        /// </summary>
        private Windows.Media.Ocr.OcrEngine ocrEngine;

        /// <summary>
        /// Returns true at once if an engine already exists. Otherwise it tries to create one from
        /// the user's profile languages, which yields null when no engine can be made; in that case
        /// it reports through Tracer.Error and returns that call's result. A failed attempt is
        /// tried again on the next call.
        /// </summary>
        public bool Open()
        {
            if(this.ocrEngine != null) return true;
            this.ocrEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if(this.ocrEngine != null) return true;
            return LibFunctions.Tracer.Error("OCR Engine kann nicht geöffnet weerden");
        }

        /// <summary>
        /// Resolves the path to a StorageFile and hands it to the StorageFile overload. Any
        /// exception, whether from the path lookup or from decoding or recognition inside the
        /// overload, is logged with the file name and becomes false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> Recognize(string sFilename, uint nPage)
        {
            try
            {
                Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(sFilename);
                if(file == null) return false;
                return (await this.Recognize(file, nPage));
            }
            catch(Exception E)
            {
                LibFunctions.Tracer.LogException("OCRReaderWindows Recognize " + sFilename, E);
            }
            return false;
        }

        /// <summary>
        /// Path wrapper for the excerpt variant, with the same lookup, exception logging and false
        /// result as the page wrapper above.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RecognizeAusschnitt(string sFilename)
        {
            try
            {
                Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(sFilename);
                if (file == null) return false;
                return (await this.RecognizeAusschnitt(file));
            }
            catch (Exception E)
            {
                LibFunctions.Tracer.LogException("OCRReaderWindows RecognizeAusschnitt " + sFilename, E);
            }
            return false;
        }

        /// <summary>
        /// Static, so one lock serializes page writes across all instances. The open-page, add-word
        /// and write-file steps for one page cannot interleave with another page's steps on the
        /// shared managers.
        /// </summary>
        private static object WriteOCRLock = new object();

        public async System.Threading.Tasks.Task<bool> Recognize(Windows.Storage.StorageFile file, uint nPage)
        {
            if (!this.Open())
            {
                return LibFunctions.Tracer.Error("OCR Engine kann nicht geöffnet werden");
            }

            Windows.Graphics.Imaging.SoftwareBitmap softwareBitmap;
            // The stream is disposed as soon as decoding is done; the decoded bitmap is kept and
            // used after that.
            using (Windows.Storage.Streams.IRandomAccessStream stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
            {
                // Create the decoder from the stream
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);

                // Get the SoftwareBitmap representation of the file in BGRA8 format
                softwareBitmap = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            }
            // Casting to long compares the int pixel size with the unsigned engine limit without
            // sign trouble. Passing this check also keeps the sizes within the limit before the
            // ushort casts in FulltextOpenPage.
            if (softwareBitmap.PixelWidth > (long)Windows.Media.Ocr.OcrEngine.MaxImageDimension
                || softwareBitmap.PixelHeight > (long)Windows.Media.Ocr.OcrEngine.MaxImageDimension)
            {
                return LibFunctions.Tracer.Error(string.Format("Image zu groß StorageFile PixelWidth:{0} MaxImageDimension:{1},  PixelHeight:{2}, MaxImageDimension:{3}", softwareBitmap.PixelWidth, Windows.Media.Ocr.OcrEngine.MaxImageDimension, softwareBitmap.PixelHeight, Windows.Media.Ocr.OcrEngine.MaxImageDimension));
            }

            // Run recognition on the image
            Windows.Media.Ocr.OcrResult ocrResult = await this.ocrEngine.RecognizeAsync(softwareBitmap);
            // Recognition is awaited before the lock because C# does not allow await inside a lock
            // body, so only the synchronous writes to the managers are guarded.
            lock (WriteOCRLock)
            {
                // A page must be opened in both managers before any word is added, and the OCR
                // file is written only after all words are in.
                CysaTia.App.imageManager.FulltextOpenPage(nPage, (ushort)softwareBitmap.PixelWidth, (ushort)softwareBitmap.PixelHeight);
                CysaTia.App.textManager.OpenNewPage(nPage);

                foreach (Windows.Media.Ocr.OcrLine ocrLine in ocrResult.Lines)
                {
                    var lineBounds = Windows.Foundation.Rect.Empty;
                    foreach (Windows.Media.Ocr.OcrWord ocrWord in ocrLine.Words)
                    {
                        lineBounds.Union(ocrWord.BoundingRect);
                    }
                    var lineheight = lineBounds.Height; // wichtig in Version mit Zeilen
                    var lineWidth = lineBounds.Width;
                    foreach (Windows.Media.Ocr.OcrWord ocrWord in ocrLine.Words)
                    {
                        // The double coordinates are truncated by the ushort cast, so a word at
                        // Left 12.7, Right 58.2 is stored as 12 and 58. Each word goes to both
                        // managers with the same box.
                        CysaTia.App.textManager.AddWord(ocrWord.Text, (ushort)ocrWord.BoundingRect.Left, (ushort)ocrWord.BoundingRect.Top, (ushort)ocrWord.BoundingRect.Right, (ushort)ocrWord.BoundingRect.Bottom);
                        CysaTia.App.imageManager.FulltextAddWord(ocrWord.Text, (ushort)ocrWord.BoundingRect.Left, (ushort)ocrWord.BoundingRect.Top, 
                            (ushort)ocrWord.BoundingRect.Right, (ushort)ocrWord.BoundingRect.Bottom);
                    }
                }
                // Written once per page after every word is added. An image with no recognized
                // lines still opens the page and writes the file.
                CysaTia.App.imageManager.FulltextWriteOCRFile(nPage);
            }
            return true;
        }

        /// <summary>
        /// Does the same decode, size check and recognition as the page overload. It then only
        /// calls FulltextAddWord on imageManager. It does not open a page, does not touch
        /// textManager, does not write the OCR file and does not take WriteOCRLock.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RecognizeAusschnitt(Windows.Storage.StorageFile file)
        {
            if (!this.Open())
            {
                return LibFunctions.Tracer.Error("OCR Engine kann nicht geöffnet werden");
            }

            Windows.Graphics.Imaging.SoftwareBitmap softwareBitmap;
            using (Windows.Storage.Streams.IRandomAccessStream stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
            {
                // Create the decoder from the stream
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);

                // Get the SoftwareBitmap representation of the file in BGRA8 format
                softwareBitmap = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            }
            if (softwareBitmap.PixelWidth > (long)Windows.Media.Ocr.OcrEngine.MaxImageDimension
                || softwareBitmap.PixelHeight > (long)Windows.Media.Ocr.OcrEngine.MaxImageDimension)
            {
                return LibFunctions.Tracer.Error(string.Format("Image zu groß StorageFile PixelWidth:{0} MaxImageDimension:{1},  PixelHeight:{2}, MaxImageDimension:{3}", softwareBitmap.PixelWidth, Windows.Media.Ocr.OcrEngine.MaxImageDimension, softwareBitmap.PixelHeight, Windows.Media.Ocr.OcrEngine.MaxImageDimension));
            }

            // Run recognition on the image
            Windows.Media.Ocr.OcrResult ocrResult = await this.ocrEngine.RecognizeAsync(softwareBitmap);
            foreach (Windows.Media.Ocr.OcrLine ocrLine in ocrResult.Lines)
            {
                var lineBounds = Windows.Foundation.Rect.Empty;
                foreach (Windows.Media.Ocr.OcrWord ocrWord in ocrLine.Words)
                {
                    lineBounds.Union(ocrWord.BoundingRect);
                }
                var lineheight = lineBounds.Height; // wichtig in Version mit Zeilen
                var lineWidth = lineBounds.Width;
                foreach (Windows.Media.Ocr.OcrWord ocrWord in ocrLine.Words)
                {
                    CysaTia.App.imageManager.FulltextAddWord(ocrWord.Text, (ushort)ocrWord.BoundingRect.Left, (ushort)ocrWord.BoundingRect.Top, (ushort)ocrWord.BoundingRect.Right, (ushort)ocrWord.BoundingRect.Bottom);
                }
            }
            return true;
        }

        /// <summary>
        /// Works like the StorageFile page overload but starts from a bitmap the caller has already
        /// decoded. After writing the OCR file it may also start page analysis.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> Recognize(Windows.Graphics.Imaging.SoftwareBitmap bitmap, uint nPage)
        {
            if (!this.Open())
            {
                return LibFunctions.Tracer.Error("OCR Engine kann nicht geöffnet weerden");
            }
            if(bitmap.PixelWidth > (long)Windows.Media.Ocr.OcrEngine.MaxImageDimension 
                || bitmap.PixelHeight > (long)Windows.Media.Ocr.OcrEngine.MaxImageDimension)
            {
                return LibFunctions.Tracer.Error(string.Format("Image zu groß SoftwareBitmap PixelWidth:{0} MaxImageDimension:{1},  PixelHeight:{2}, MaxImageDimension:{3}", bitmap.PixelWidth, Windows.Media.Ocr.OcrEngine.MaxImageDimension, bitmap.PixelHeight, Windows.Media.Ocr.OcrEngine.MaxImageDimension));
            }
            // Run recognition on the image
            Windows.Media.Ocr.OcrResult ocrResult = await this.ocrEngine.RecognizeAsync(bitmap);
            lock (WriteOCRLock)
            {
                CysaTia.App.imageManager.FulltextOpenPage(nPage, (ushort)bitmap.PixelWidth, (ushort)bitmap.PixelHeight);
                CysaTia.App.textManager.OpenNewPage(nPage);

                foreach (Windows.Media.Ocr.OcrLine ocrLine in ocrResult.Lines)
                {
                    var lineBounds = Windows.Foundation.Rect.Empty;
                    foreach (Windows.Media.Ocr.OcrWord ocrWord in ocrLine.Words)
                    {
                        lineBounds.Union(ocrWord.BoundingRect);
                    }
                    var lineheight = lineBounds.Height; // wichtig in Version mit Zeilen
                    var lineWidth = lineBounds.Width;
                    foreach (Windows.Media.Ocr.OcrWord ocrWord in ocrLine.Words)
                    {
                        CysaTia.App.textManager.AddWord(ocrWord.Text, (ushort)ocrWord.BoundingRect.Left, (ushort)ocrWord.BoundingRect.Top, (ushort)ocrWord.BoundingRect.Right, (ushort)ocrWord.BoundingRect.Bottom);
                        CysaTia.App.imageManager.FulltextAddWord(ocrWord.Text, (ushort)ocrWord.BoundingRect.Left, (ushort)ocrWord.BoundingRect.Top, (ushort)ocrWord.BoundingRect.Right, (ushort)ocrWord.BoundingRect.Bottom);
                    }
                }
                CysaTia.App.imageManager.FulltextWriteOCRFile(nPage);
                // Because of short-circuiting, StartAnalyzePage is not called at all while
                // imageManager is editing pages. A false result from it is only logged, and the
                // method still returns true.
                if (!CysaTia.App.imageManager.isEditingPages && !CysaTia.App.databaseManager.StartAnalyzePage(nPage))
                {
                    LibFunctions.Tracer.Error("StartAnalyzePage returned false in OCRReaderWindows Page:" + nPage);
                }
            }
            return true;
        }

    }
}
