/*
 * Exposes PDF loading, page rendering, first-page JPEG extraction and page storing, mostly by
 * forwarding each call to one PDFFileConverterWin7 instance created in the constructor. LoadPages
 * and StorePages also drive the application's document viewer and page stamp list around those
 * calls.
 */
using CysaTia;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Vellaza
{
    public class PDFFileConverter
    {
        PDFFileConverterWin7 PDFFileConverter0;
        public PDFFileConverter()
        {
            PDFFileConverter0 = new PDFFileConverterWin7();
        }
        public uint nPages()
        {
            return PDFFileConverter0.nPages();
        }
        public async Task<bool> Open(string sFilename)
        {
            return await PDFFileConverter0.Open(sFilename);
        }
        public bool OpenAktDoc(ref bool bUserAbort)
        {
            return PDFFileConverter0.OpenAktDoc( ref bUserAbort);
        }
        public bool CloseAktDoc()
        {
            return PDFFileConverter0.CloseAktDoc();
        }

        /// <summary>
        /// Loads every page of the open document into the document viewer, passing 0 as the second
        /// argument. With zero pages nothing loads, and the result is true in every case.
        /// </summary>
        public bool LoadPages()
        {
            for (uint page = 0; page < PDFFileConverter0.nPages(); page++)
            {
                App.DocViewer.LoadImageListFromSoftwareBitmap(page, 0);
            }
            return true;
        }
        public bool FirstPageJPG(byte[] dataPDF, out byte[] dataJPG, out int sizeJPG)
        {
            // Blocks the calling thread until the JPEG task finishes.
            dataJPG = PDFFileConverter0.FirstPageJPG(dataPDF).Result;
            if (dataJPG == null)
            {
                // A null JPEG result is reported as size 0, yet the method still returns true, so
                // callers must check sizeJPG.
                sizeJPG = 0;
            }
            else
            {
                sizeJPG = dataJPG.Length;
            }
            return true;
        }
        public BitmapSource PageToBitmapAsync(uint page)
        {
            return PDFFileConverter0.PageToBitmapAsync(page);
        }

        public bool GetPDFPageSize(uint page, out int width, out int height)
        {
            return PDFFileConverter0.GetPDFPageSize(page, out  width, out  height);
        }

        public enum enPDFStoreMode
        {
            StampsOCR
          , StampsOnly, AlsBildAnAktPos, NurOrgCutToEdit, EditStoredPDF
        }

        /// <summary>
        /// Wraps the store in StartFill and StopFill on the page stamp list, then calls
        /// SetSelectionBackground(1, false) on it.
        /// </summary>
        public virtual async Task<bool> StorePages(enPDFStoreMode storeMode)
        {
            LibFunctions.Tracer.Info(string.Format("PDFFileConverter StorePages storeMode:{0} nAktPage:{1}"
                , storeMode, App.imageManager.nAktPage()));
            App.ListViewer.stampListPages.StartFill();
            bool bResult = await PDFFileConverter0.StorePages(storeMode);
            App.ListViewer.stampListPages.StopFill();
            App.ListViewer.stampListPages.SetSelectionBackground(1, false);
            return bResult;
        }
        public uint OCRPagesLeftToRead { get { return PDFFileConverter0.OCRPagesLeftToRead; } }
        public string sPassword { get { return PDFFileConverter0.sPassword; } }
    }
}
