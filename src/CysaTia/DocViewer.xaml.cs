using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using LibFunctions;
using Vellaza;

namespace CysaTia
{
    /// <summary>
    /// Shows the current document: image pages (scan stack, stored or edited document) from the
    /// image manager in imgViewEdit, PDFs in the PDFViewer, and on demand the recognised text in
    /// the TextPage. The mode tells which of these is shown and whether the pages are edited.
    /// Page numbers are 1-based, 0 means no page.
    /// </summary>
    public partial class DocViewer : UserControl
    {
        public enum enMode
        {
            enEmpty,
            enScanDoc,
            enScanReadOnlyDoc,
            enShowStoredDoc,
            enShowStoredDocPDF,
            enEditDoc,
            enEditStoredPDF,
            enEditScannedReadOnlyDoc,
            enPDFDoc
        }

        private const int maxImageWidth = 2000;

        private enMode _Mode = enMode.enEmpty;
        private RauteAdorner testRectAdorner;
        private ScaleTransform testRectTransform;

        /// <summary>
        /// Converter of the PDF being imported or edited; the page list (StampListe) uses it too.
        /// </summary>
        public PDFFileConverter PDFFileConverter { get; set; }

        public uint currentPageIndex { get; private set; }

        public bool IsShowingStoredDoc
        {
            get { return _Mode == enMode.enShowStoredDoc || _Mode == enMode.enShowStoredDocPDF; }
        }

        private bool IsPDFMode
        {
            get { return _Mode == enMode.enShowStoredDocPDF || _Mode == enMode.enScanReadOnlyDoc || _Mode == enMode.enPDFDoc; }
        }

        public DocViewer()
        {
            InitializeComponent();
            App.DocViewer = this;
            UpdateView();
        }

        public enMode GetMode()
        {
            return _Mode;
        }

        public void Initialize()
        {
            Clear();
            SetZoomFitValue(true);
            ZoomFit_Click(this, null);
        }

        /// <summary>
        /// Switches the mode. The edit modes start editing the current document first (a PDF is
        /// converted into editable pages) and return false when that fails; leaving editing for
        /// the stored document cancels it.
        /// </summary>
        public async Task<bool> SetMode(enMode mode)
        {
            Tracer.Info(string.Format("DocViewer SetMode {0} -> {1}", _Mode, mode));
            bool bEditing = _Mode == enMode.enEditDoc || _Mode == enMode.enEditStoredPDF || _Mode == enMode.enEditScannedReadOnlyDoc;
            switch (mode)
            {
                case enMode.enEmpty:
                    Clear(true);
                    return true;
                case enMode.enEditDoc:
                    if (!bEditing && !App.imageManager.StartEditAktDoc())
                    {
                        await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Das Dokument kann nicht bearbeitet werden.", "StartEditAktDoc failed");
                        return false;
                    }
                    break;
                case enMode.enEditStoredPDF:
                    if (!bEditing && !await ConvertAktPDF(PDFFileConverter.enPDFStoreMode.EditStoredPDF, true))
                        return false;
                    break;
                case enMode.enEditScannedReadOnlyDoc:
                    if (!bEditing && !await ConvertAktPDF(PDFFileConverter.enPDFStoreMode.NurOrgCutToEdit, false))
                        return false;
                    break;
                case enMode.enShowStoredDoc:
                    if (bEditing && App.imageManager.isEditingPages)
                        App.imageManager.CancelEditAktDoc();
                    break;
            }
            _Mode = mode;
            UpdateView();
            if (mode == enMode.enScanDoc || mode == enMode.enEditDoc || mode == enMode.enEditStoredPDF || mode == enMode.enEditScannedReadOnlyDoc)
                LoadEditImage(false);
            return true;
        }

        /// <summary>
        /// Empties the view; with bResetMode the viewer also goes back to enEmpty.
        /// </summary>
        public void Clear(bool bResetMode = false)
        {
            RemoveTestRectAdorner();
            imgViewEdit.Source = null;
            pdfViewer.CloseDocument();
            currentPageIndex = 0;
            tbPageNumber.Text = "";
            TextButton.IsChecked = false;
            DocViewerToolbar.IsEnabled = false;
            if (bResetMode)
                _Mode = enMode.enEmpty;
            UpdateView();
        }

        /// <summary>
        /// Loads a stored document (or with bQueue an inbox document) and shows it: a PDF in the
        /// PDF viewer, otherwise its current page. AccessKey 0 shows nothing.
        /// </summary>
        public async Task<bool> loadDocument(uint AccessKey, bool animate = false, bool bQueue = false)
        {
            Clear();
            if (AccessKey == 0)
                return true;

            if (bQueue)
            {
                if (!await App.databaseManager.inQueueOpen(AccessKey))
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Das Dokument aus dem Eingang konnte nicht geladen werden.", "inQueueOpen failed AccessKey:" + AccessKey);
                    return false;
                }
            }
            else
            {
                var rc = await App.imageManager.LoadFileLocalDocument(AccessKey);
                if (rc != ImageManager.rcLoad.OK)
                {
                    string sMsg;
                    switch (rc)
                    {
                        case ImageManager.rcLoad.NoInternetConnect:
                            sMsg = "Das Dokument konnte nicht geladen werden, da keine Internetverbindung besteht.";
                            break;
                        case ImageManager.rcLoad.NoCloudConnect:
                            sMsg = "Das Dokument konnte nicht geladen werden, da keine Verbindung zur Cloud besteht.";
                            break;
                        case ImageManager.rcLoad.CloudNotExists:
                            sMsg = "Das Dokument ist in der Cloud nicht vorhanden.";
                            break;
                        default:
                            sMsg = "Das Dokument konnte nicht geladen werden.";
                            break;
                    }
                    await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, sMsg, "LoadFileLocalDocument " + rc + " AccessKey:" + AccessKey);
                    return false;
                }
            }

            if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
            {
                _Mode = bQueue ? enMode.enScanReadOnlyDoc : enMode.enShowStoredDocPDF;
                UpdateView();
                return ShowAktDocPDF(true);
            }
            LoadEditImage(animate);
            return true;
        }

        /// <summary>
        /// Shows the PDF in the scan stack (imported, not yet stored) in the PDF viewer.
        /// bAskPassword allows asking for the password of a protected PDF.
        /// </summary>
        public Task<bool> LoadScannedPDF(bool bAskPassword)
        {
            return Task.FromResult(ShowAktDocPDF(bAskPassword));
        }

        /// <summary>
        /// Opens a PDF file and stores its pages the way storeMode says (stamps and OCR for a
        /// read-only import, editable pages at the current position when editing). Returns the
        /// page count of the PDF, 0 when it could not be opened. In a read-only PDF mode the file
        /// is shown in the PDF viewer, otherwise the current page.
        /// </summary>
        public async Task<uint> ImportPDF(string sFilename, PDFFileConverter.enPDFStoreMode storeMode)
        {
            if (PDFFileConverter == null)
                PDFFileConverter = new PDFFileConverter();
            if (!await PDFFileConverter.Open(sFilename))
                return 0;
            uint nPDFPages = PDFFileConverter.nPages();
            await PDFFileConverter.StorePages(storeMode);
            string sPassword = PDFFileConverter.sPassword;
            PDFFileConverter.CloseAktDoc();

            Dispatcher.Invoke(() =>
            {
                if (IsPDFMode)
                    ShowPDF(() => pdfViewer.LoadDocument(sFilename, string.IsNullOrEmpty(sPassword) ? null : sPassword));
                else
                    LoadEditImage(false);
            });
            return nPDFPages;
        }

        /// <summary>
        /// Shows page nPage (0-based) of the PDF being converted, rendered by PDFFileConverter,
        /// while its pages are written into the image manager.
        /// </summary>
        public void LoadImageListFromSoftwareBitmap(uint nPage, int width)
        {
            Tracer.Info(string.Format("DocViewer LoadImageListFromSoftwareBitmap Page:{0} Width:{1}", nPage, width));
            BitmapSource bm = PDFFileConverter?.PageToBitmapAsync(nPage);
            if (bm == null)
                return;
            Dispatcher.Invoke(() =>
            {
                imgViewEdit.Source = bm;
                tbPageNumber.Text = string.Format("Seite {0} von {1}", nPage + 1, PDFFileConverter.nPages());
            });
        }

        /// <summary>
        /// Shows the current page of the image manager in imgViewEdit.
        /// </summary>
        public void LoadEditImage(bool bAnimate)
        {
            BitmapSource bm = null;
            if (App.imageManager.nPages() > 0)
                App.imageManager.AktImagePage(0, maxImageWidth, out bm);
            imgViewEdit.Source = bm;
            currentPageIndex = bm == null ? 0 : App.imageManager.nAktPage();
            SetPageNumber(currentPageIndex);
            if (bm != null)
                DocViewerToolbar.IsEnabled = true;
            if (bAnimate)
                imgViewEdit.BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromMilliseconds(App.AnimationDuration))));
        }

        /// <summary>
        /// Goes to page nPage (1-based). bFromStampList: the page list chose the page itself, so
        /// its selection is not set again.
        /// </summary>
        public void GotoPage(uint nPage, bool bFromStampList = false)
        {
            if (nPage == 0 || nPage > PageCount())
                return;
            currentPageIndex = nPage;
            if (IsPDFMode)
            {
                pdfViewer.ScrollToPage((int)nPage - 1);
                SetPageNumber(nPage);
            }
            else
            {
                RemoveTestRectAdorner();
                App.imageManager.GoToPage(nPage);
                LoadEditImage(false);
            }
            if (!bFromStampList)
                App.ListViewer?.stampListPages?.GoToPage((int)nPage - 1);
        }

        public void SetCurrentPageIndex(uint nPage)
        {
            currentPageIndex = nPage;
        }

        public void SetPageNumber(uint nPage)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetPageNumber(nPage));
                return;
            }
            uint nCount = PageCount();
            tbPageNumber.Text = (nPage > 0 && nCount > 0) ? string.Format("Seite {0} von {1}", nPage, nCount) : "";
        }

        public void RefreshPageNumber()
        {
            SetPageNumber(currentPageIndex);
        }

        /// <summary>
        /// After pages were deleted the current page, or the last one if it is gone, is shown.
        /// </summary>
        public void SetPageAfterDeletion()
        {
            uint nCount = App.imageManager.nPages();
            GotoPage(Math.Min(Math.Max(currentPageIndex, 1), nCount));
        }

        public Size GetCurrentImageSize()
        {
            BitmapSource bm = imgViewEdit.Source as BitmapSource;
            return bm == null ? new Size(0, 0) : new Size(bm.PixelWidth, bm.PixelHeight);
        }

        /// <summary>
        /// Sets the fit button without changing the zoom (the PDF viewer reports its own zoom).
        /// </summary>
        public void SetZoomFitValue(bool fit)
        {
            ZoomFitButton.IsChecked = fit;
        }

        public void FocusTextSearch()
        {
            App.MainWindow.KeyboardFocusElement(tbSearch);
        }

        /// <summary>
        /// Enables the toolbar once the document is ready; a page that was loaded in the background
        /// (folder import) is shown now.
        /// </summary>
        public void EnableToolbar()
        {
            DocViewerToolbar.IsEnabled = true;
            if (!IsPDFMode && imgViewEdit.Source == null && App.imageManager.nPages() > 0)
                LoadEditImage(false);
        }

        /// <summary>
        /// Shows the four corners of raute (pixels of the current image) over the page; they can
        /// be moved with the mouse and read back by GetTestRectAdornerPoints.
        /// </summary>
        public void InitTestRectAdorner(CutRaute raute)
        {
            RemoveTestRectAdorner();
            BitmapSource bm = imgViewEdit.Source as BitmapSource;
            if (bm == null || bm.PixelWidth == 0 || bm.PixelHeight == 0)
                return;
            testRectTransform = new ScaleTransform(imgViewEdit.ActualWidth / bm.PixelWidth, imgViewEdit.ActualHeight / bm.PixelHeight);
            testRectAdorner = new RauteAdorner(imgViewEdit);
            testRectAdorner.SetPosImage(raute.ap[0].X, raute.ap[0].Y, raute.ap[1].X, raute.ap[1].Y,
                                        raute.ap[2].X, raute.ap[2].Y, raute.ap[3].X, raute.ap[3].Y, testRectTransform);
            AdornerLayer.GetAdornerLayer(imgViewEdit)?.Add(testRectAdorner);
        }

        public Point[] GetTestRectAdornerPoints()
        {
            return testRectAdorner?.GetPoints() ?? new Point[4];
        }

        public static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is T found)
                    return found;
                T childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }

        private uint PageCount()
        {
            if (IsPDFMode)
                return pdfViewer.Document == null ? 0 : (uint)pdfViewer.Document.Pages.Count;
            return App.imageManager.nPages();
        }

        /// <summary>
        /// The page on screen; in the PDF viewer the user may have scrolled to another page.
        /// </summary>
        private uint ShownPage()
        {
            return IsPDFMode && pdfViewer.Document != null ? (uint)(pdfViewer.CurrentIndex + 1) : currentPageIndex;
        }

        private void UpdateView()
        {
            bool bText = TextButton.IsChecked == true;
            textPage.Visibility = bText ? Visibility.Visible : Visibility.Collapsed;
            pdfViewer.Visibility = !bText && IsPDFMode ? Visibility.Visible : Visibility.Collapsed;
            imgScroll.Visibility = !bText && !IsPDFMode ? Visibility.Visible : Visibility.Collapsed;
            bool bEditMode = _Mode == enMode.enScanDoc || _Mode == enMode.enEditDoc || _Mode == enMode.enEditStoredPDF || _Mode == enMode.enEditScannedReadOnlyDoc;
            foreach (UIElement element in new UIElement[] { AddPageScanButton, ColorModeMenu, CutAutoButton, CutButton, LoadOrgButton })
                element.Visibility = bEditMode ? Visibility.Visible : Visibility.Collapsed;
            RotateButton.Visibility = bEditMode || IsPDFMode ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the current document of the image manager (a PDF) in the PDF viewer, with the
        /// password the converter asked for if it is protected.
        /// </summary>
        private bool ShowAktDocPDF(bool bAskPassword)
        {
            if (PDFFileConverter == null)
                PDFFileConverter = new PDFFileConverter();
            bool bUserAbort = bAskPassword;
            if (!PDFFileConverter.OpenAktDoc(ref bUserAbort))
                return false;
            string sPassword = PDFFileConverter.sPassword;
            PDFFileConverter.CloseAktDoc();
            byte[] data = new byte[0];
            if (!App.imageManager.StoreToMemory(ref data))
                return false;
            return ShowPDF(() => pdfViewer.LoadDocument(data, string.IsNullOrEmpty(sPassword) ? null : sPassword));
        }

        private bool ShowPDF(Action load)
        {
            try
            {
                load();
            }
            catch (Exception ex)
            {
                return Tracer.LogException("DocViewer ShowPDF", ex);
            }
            UpdateView();
            pdfViewer.ZoomFit(ZoomFitButton.IsChecked == true);
            pdfViewer.ResetRotation();
            currentPageIndex = 1;
            SetPageNumber(currentPageIndex);
            DocViewerToolbar.IsEnabled = true;
            return true;
        }

        /// <summary>
        /// Converts the current PDF of the image manager into editable pages; bStartEdit starts
        /// editing the stored document first.
        /// </summary>
        private async Task<bool> ConvertAktPDF(PDFFileConverter.enPDFStoreMode storeMode, bool bStartEdit)
        {
            if (PDFFileConverter == null)
                PDFFileConverter = new PDFFileConverter();
            bool bUserAbort = true;
            if (!PDFFileConverter.OpenAktDoc(ref bUserAbort))
            {
                if (!bUserAbort)
                    await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Das PDF-Dokument kann nicht bearbeitet werden.", "OpenAktDoc failed");
                return false;
            }
            if (bStartEdit && !App.imageManager.StartEditAktDoc())
            {
                PDFFileConverter.CloseAktDoc();
                await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Das PDF-Dokument kann nicht bearbeitet werden.", "StartEditAktDoc failed");
                return false;
            }
            pdfViewer.CloseDocument();
            await PDFFileConverter.StorePages(storeMode);
            PDFFileConverter.CloseAktDoc();
            return true;
        }

        private void RemoveTestRectAdorner()
        {
            if (testRectAdorner != null)
                AdornerLayer.GetAdornerLayer(imgViewEdit)?.Remove(testRectAdorner);
            testRectAdorner = null;
            CutButton.IsChecked = false;
        }

        /// <summary>
        /// After a page edit the page and its thumbnail are shown anew; a failed edit is reported.
        /// </summary>
        private void ShowEditedPage(bool rc)
        {
            RemoveTestRectAdorner();
            if (!rc)
                App.MainWindow.showSnackbar("Die Seite konnte nicht bearbeitet werden.", "OK");
            else
                App.ListViewer?.stampListPages?.ReloadPage(currentPageIndex);
            LoadEditImage(false);
        }

        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            GotoPage(ShownPage() - 1);
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            GotoPage(ShownPage() + 1);
        }

        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            bool fit = ZoomFitButton.IsChecked == true;
            pdfViewer.ZoomFit(fit);
            imgScroll.VerticalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        }

        private void TextButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateView();
            if (TextButton.IsChecked == true)
                textPage.LoadText(!IsShowingStoredDoc);
        }

        private async void AddPageScan_Click(object sender, RoutedEventArgs e)
        {
            await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.AddPageScan);
        }

        /// <summary>
        /// Turns the page a quarter to the right; in the PDF viewer all pages are turned on screen.
        /// </summary>
        private void Rotate_Click(object sender, RoutedEventArgs e)
        {
            if (IsPDFMode)
                pdfViewer.Rotate();
            else
                ShowEditedPage(App.imageManager.Rotate(1));
        }

        /// <summary>
        /// Shows the page in the chosen colour mode (Tag: 0 colour automatic, 1 grey, 2 black and
        /// white, 3 colour) with its contrast and brightness, until it is taken or dropped.
        /// </summary>
        private void ColorMode_Click(object sender, RoutedEventArgs e)
        {
            ColorMode colorMode = null;
            if (!App.imageManager.GetColorModeAktPage(ref colorMode))
                return;
            colorMode.m_ColorMode = short.Parse((string)((MenuItem)sender).Tag);
            App.imageManager.LoadAktPageColorMode(colorMode);
            LoadEditImage(false);
        }

        /// <summary>
        /// Writes the page in the colour mode of the preview.
        /// </summary>
        private void ConvertColor_Click(object sender, RoutedEventArgs e)
        {
            ColorMode colorMode = null;
            ShowEditedPage(App.imageManager.GetColorModeAktPage(ref colorMode) && App.imageManager.ConvertAktImage(colorMode.m_ColorMode));
        }

        private void CancelColor_Click(object sender, RoutedEventArgs e)
        {
            App.imageManager.CancelColorEdit();
            LoadEditImage(false);
        }

        /// <summary>
        /// The outline found on the page (CalcCliping) is given to the optimiser as the only
        /// preview outline (StatusAufnahme), so that CutAuto cuts the page to it.
        /// </summary>
        private void CutAuto_Click(object sender, RoutedEventArgs e)
        {
            App.imageManager.clearRaute();
            App.imageManager.CalcCliping();
            App.imageManager.StatusAufnahme();
            ShowEditedPage(App.imageManager.CutAuto(false, false));
        }

        /// <summary>
        /// First click: shows the corners of raute (the outline found on the page, mapped onto the
        /// shown image by RautePointStill) to be moved with the mouse. Second click: cuts the page
        /// to the moved corners, mapped back to page pixels by PointToManualCut.
        /// </summary>
        private void Cut_Click(object sender, RoutedEventArgs e)
        {
            Size size = GetCurrentImageSize();
            App.imageManager.aufnahmeAktPara.SetAktWindowSize((int)size.Width, (int)size.Height);
            if (testRectAdorner == null)
            {
                App.imageManager.CalcCliping();
                CutRaute shown = new CutRaute();
                for (int i = 0; i < 4; i++)
                    shown.ap[i] = App.imageManager.RautePointStill(i);
                InitTestRectAdorner(shown);
                CutButton.IsChecked = testRectAdorner != null;
                return;
            }
            Point[] points = GetTestRectAdornerPoints();
            CutRaute raute = App.imageManager.raute;
            for (int i = 0; i < 4; i++)
                raute.ap[i] = App.imageManager.PointToManualCut(new System.Drawing.Point((int)points[i].X, (int)points[i].Y));
            ShowEditedPage(App.imageManager.Cut(raute.ap[0], raute.ap[1], raute.ap[2], raute.ap[3]));
        }

        /// <summary>
        /// Takes back every edit of the page (cut, rotation, colour).
        /// </summary>
        private void LoadOrg_Click(object sender, RoutedEventArgs e)
        {
            ShowEditedPage(App.imageManager.LoadOrg());
        }

        /// <summary>
        /// Enter goes to the next page (after the current one, wrapping round) whose recognised
        /// text contains the search text.
        /// </summary>
        private void Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(tbSearch.Text))
                return;
            e.Handled = true;
            uint nCount = PageCount();
            uint nStart = ShownPage();
            for (uint i = 1; i <= nCount; i++)
            {
                uint nPage = (nStart + i - 1) % nCount + 1;
                string sText = IsShowingStoredDoc ? App.imageManager.GetTextDocument((int)nPage) : App.imageManager.GetText((int)nPage);
                if (sText != null && sText.IndexOf(tbSearch.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    GotoPage(nPage);
                    return;
                }
            }
            App.MainWindow.showSnackbar("Der Text wurde nicht gefunden.", "OK");
        }

        private void imgViewEdit_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            testRectAdorner?.Capture(e.GetPosition(imgViewEdit));
        }

        private void imgViewEdit_MouseMove(object sender, MouseEventArgs e)
        {
            if (testRectAdorner == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Point p = e.GetPosition(imgViewEdit);
            testRectAdorner.Move(p, testRectTransform.Inverse.Transform(p));
            testRectAdorner.InvalidateVisual();
        }
    }
}
