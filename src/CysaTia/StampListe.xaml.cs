/*
 * Shows a scrollable, selectable list of stamp images, either one stamp per document as a result
 * list or one stamp per page of the current document as a page preview. UpdateData picks a mode
 * and decides whether the existing items can be kept. Otherwise it starts a BackgroundWorker whose
 * DoWork handler walks the documents or pages and hands each new ImageAndText to
 * worker_ProgressChanged, which places it into the Images collection bound to the Thumbnails list.
 * A shared lock makes a newer worker wait until an older one has seen the cancel flag and stopped,
 * and the sender check drops late reports from a replaced worker. Selection, hover zoom, delete
 * checkboxes, drag reordering and the wrap panel's animation all work on the same Images
 * collection, where page n sits at index n-1.
 */
using Vellaza;
using LibFunctions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit.Core.Utilities;

namespace CysaTia
{
    // Interaction logic for StampListe.xaml
    public partial class StampListe : UserControl
    {
        /// <summary>
        /// Display modes. enCard and enTumbnails load one stamp per document of listTreffer, and
        /// enSeitenvorschau, enQueuePages and enScanPages load one stamp per page of the current
        /// document. enEmpty and enInQueue get no loader in UpdateData and differ only in how
        /// SelectionChanged reacts.
        /// </summary>
        public enum enMode
        {
            enEmpty = 0,
            enCard = 1,
            enTumbnails = 2,
            enInQueue = 3,
            enSeitenvorschau = 4,
            enScanPages = 5,
            enQueuePages = 6,
        }

        /// <summary>
        /// Mode of the current contents. UpdateData writes it before starting a worker, and the
        /// workers, worker_ProgressChanged, SelectionChanged and the hover animations branch on it.
        /// </summary>
        protected enMode _ViewMode;
        /// <summary>
        /// Documents shown in enCard and enTumbnails. ShowTreffer sets it and worker_DoTrefferliste
        /// reads it, and UpdateData compares its count with Images.Count to decide on a reload.
        /// </summary>
        private ObservableCollection<DocInfo> listTreffer;
        /// <summary>
        /// Reorders thumbnails by dragging; its ProcessDrop handler moves the page in the image
        /// manager as well.
        /// </summary>
        private ListViewDragDropManager<ImageAndText> dragMgr;
        /// <summary>
        /// Bound as ItemsSource of Thumbnails. In page modes page n is at index n-1, and
        /// worker_ProgressChanged can leave null entries as gaps, which is why the loops below
        /// check items for null.
        /// </summary>
        private ObservableCollection<ImageAndText> Images = new ObservableCollection<ImageAndText>();
        /// <summary>
        /// Number of the last page handed out by worker_DoSeitenvorschau. The next page worker
        /// starts at nFetched + 1, so appending continues where the previous run stopped, and 0
        /// means start at page 1.
        /// </summary>
        private uint nFetched = 0;
        /// <summary>
        /// Access key of the document whose page stamps were loaded last. It is 0 for scan pages
        /// and after Clear, and it is written to the trace.
        /// </summary>
        private uint nAccessKeyStampLoaded = 0;

        /// <summary>
        /// Identity of this instance; IsEqual compares only this value, and the fill traces include
        /// it.
        /// </summary>
        private int _nIdent;

        private bool IsListFilling = false;               // verhindert, dass SelectionChanged waehrend des Aufbaus ausgefuehrt wird

        private bool blockSelectionChanged = false;         // verhindert Laden der Seiten bei gehighlighteten Stempeln aber nichtgeladenen Seiten

        /// <summary>
        /// Panel found inside Thumbnails by GetAnimatedWrapPanel. Its bAnimate flag switches the
        /// rearrange animation, and its completion event scrolls the highlighted item into view.
        /// </summary>
        private AnimatedWrapPanel WrapPanelStamps = null;
        

        public StampListe(int nIdent)
        {
            Tracer.Info("StampListe Constructor " + nIdent);
            InitializeComponent();

            nFetched = 0;
            // The drag manager is bound to the Thumbnails list view that InitializeComponent
            // creates, so it has to come after that call.
            dragMgr = new ListViewDragDropManager<ImageAndText>(Thumbnails);

            // Drop indices are 0-based list positions and pages are 1-based: OldIndex 0 and
            // NewIndex 2 move page 1 to page 3, and the viewer is then set to page 3. Animation is
            // switched on without the initial 300 ms delay before the viewer's page is updated.
            dragMgr.ProcessDrop += async (s, e) =>
            {
                App.imageManager.MovePage((uint)e.OldIndex + 1, (uint)e.NewIndex + 1);
                await EnableWrapAnimation(true, false);
                App.DocViewer.SetPageNumber((uint)e.NewIndex + 1);
                App.DocViewer.SetCurrentPageIndex((uint)e.NewIndex + 1);
            };

            // The wrap panel exists only after the item panel template has been applied, so it is
            // looked up on Loaded when nothing has found it yet.
            Loaded += (a, b) =>
            {
                if (WrapPanelStamps == null)
                {
                    GetAnimatedWrapPanel();
                }
            };

            Thumbnails.AllowDrop = false;

            nAccessKeyStampLoaded = 0;

            _nIdent = nIdent;
        }

        // ===========================================================================================
        private async void RearrangeAnimationCompleted(object sender, EventArgs args)
        {
            // Raised by the wrap panel after it has rearranged its items; it scrolls to the first
            // highlighted stamp. Errors are only logged because this runs as an event handler.
            try
            {
                ImageAndText firstSelected = Images?.FirstOrDefault(x => x.ShowSelectedBackground);
                if (firstSelected != null)
                {
                    Thumbnails?.ScrollIntoView(firstSelected);
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException(nameof(RearrangeAnimationCompleted), ex);
            }
        }

        //------------------------------------------------------------------------------------------------
        public void DeleteItemFromList(DocInfo item)
        {
            // Removes the document from the result source and removes the stamp whose _docInfo
            // equals it from Images. Either removal is skipped when nothing matches.
            if (listTreffer?.Contains(item) ?? false)
            {
                listTreffer.Remove(item);
            }

            if (Images == null)
            {
                return;
            }

            ImageAndText toDelete = Images.FirstOrDefault(x => x._docInfo == item);
            if (toDelete != null)
            {
                Images.Remove(toDelete);
            }
        }

        //------------------------------------------------------------------------------------------------
        public void StartFill()
        {
            Tracer.Info("StartFill nIdent:" + _nIdent);
            // While IsListFilling is true, SelectionChanged, SetSelectionBackground and
            // EnableWrapAnimation return at once, so a caller filling the list has to pair this
            // call with StopFill.
            IsListFilling = true;
        }

        //------------------------------------------------------------------------------------------------
        public void StopFill()
        {
            Tracer.Info("StopFill nIdent:" + _nIdent);
            IsListFilling = false;
        }

        //------------------------------------------------------------------------------------------------
        private void GetAnimatedWrapPanel()
        {
            // Replacing ItemsPanel creates a new panel instance, so the handler is first detached
            // from the old panel. Otherwise it would stay attached to the old panel, and repeated
            // calls on the same panel would attach it twice.
            if (WrapPanelStamps != null)
            {
                WrapPanelStamps.OnRearrangeAnimationCompleted -= RearrangeAnimationCompleted;
            }
            // The lookup can return null, and then no handler is attached.
            WrapPanelStamps = DocViewer.FindVisualChild<AnimatedWrapPanel>(Thumbnails);
            if (WrapPanelStamps != null)
            {
                WrapPanelStamps.OnRearrangeAnimationCompleted += RearrangeAnimationCompleted;
            }
        }

        //------------------------------------------------------------------------------------------------
        public bool IsEqual(StampListe other)
        {
            // Two lists are equal when they were created with the same nIdent, whatever their
            // contents.
            return _nIdent == other._nIdent;
        }

        //------------------------------------------------------------------------------------------
        public void ScrollToTop()
        {
            if (Thumbnails == null)
            {
                return;
            }

            // The ScrollViewer is part of the ListView template, so it is found by walking the
            // visual tree. If none is there, nothing happens.
            ScrollViewer scrollViewer = VisualTreeHelperEx.FindDescendantByType<ScrollViewer>(Thumbnails);
            scrollViewer?.ScrollToTop();
        }

        //------------------------------------------------------------------------------------------
        public async Task<bool> ShowTreffer(ObservableCollection<DocInfo> treffer, enMode mode)
        {
            // The source is stored before UpdateData runs, so the count check there and
            // worker_DoTrefferliste both see the new documents.
            listTreffer = treffer;

            return await UpdateData(mode);
        }

        //------------------------------------------------------------------------------------------
        public async Task<bool> ShowDocument(enMode mode, bool bAppend = false, uint nPage = 0)
        {
            // bAppend keeps the existing items and continues after nFetched. nPage is used only by
            // enScanPages, to restart loading at that page.
            return await UpdateData(mode, bAppend, nPage);
        }

        //------------------------------------------------------------------------------------------
        public void EnableDeleteFunctionality(bool enable)
        {
            // Controls only whether hovering can show the delete checkboxes; see MouseEnterItem.
            deleteEnabled = enable;
        }

        //------------------------------------------------------------------------------------------
        public void RemovePage(int pageIndex)
        {
            try
            {
                // pageIndex is 1-based. An index outside 1..Images.Count throws, is logged, and
                // leaves the list as it was.
                Images.RemoveAt(pageIndex - 1);
            }
            catch (Exception ex)
            {
                Tracer.LogException($"StampListe RemovePage Index:{pageIndex} PageCount:{Images.Count}", ex);
            }
        }

        private bool deleteEnabled = false;

        //------------------------------------------------------------------------------------------
        public void Clear()
        {
            // Clear does not stop the worker. It sets the cancel flag, which the DoWork loops
            // check before each item and which makes worker_ProgressChanged drop pending reports.
            if ((worker != null) && worker.IsBusy)
            {
                bCancelBackgroundWorker = true;
            }

            Images.Clear();

            nFetched = 0;
            nAccessKeyStampLoaded = 0;
            // Only the page-mode flag is reset; initialCardsLoaded and initialSavedStampsLoaded
            // keep their values. With Images now empty, the count check in UpdateData still forces
            // a reload when listTreffer has items.
            initialStampsLoaded = false;
        }

        /// <summary>
        /// remove selection of selected items
        /// </summary>
        public void ClearSelection()
        {
            // Runs on a pool thread and clears only the highlight flag of each non-null item; the
            // list's SelectedItem is left as it is.
            Task.Run(() =>
            {
                try
                {
                    for (int i = 0; i < Images.Count; i++)
                    {
                        ImageAndText img = Images[i];
                        if (img != null)
                        {
                            img.ShowSelectedBackground = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException($"{nameof(StampListe)} {nameof(ClearSelection)}", ex);
                }
            });
        }

        //------------------------------------------------------------------------------------------
        public void ReloadPage(uint page)
        {
            try
            {
                // page is 1-based. The image manager is moved to the page first, then the stamp at
                // index page-1 gets a fresh image. A page outside the list, or a null gap at that
                // index, throws and is only logged.
                App.imageManager.GoToPage(page, true);
                Images.ElementAt((int)page - 1).Source = App.imageManager.GetPageStamp(page, true);
            }
            catch (Exception ex)
            {
                Tracer.LogException("StampListe ReloadPage Number: " + page, ex);
            }
        }

        /// <summary>
        /// Set to stop a running DoWork loop. The worker that sees it clears it again before it
        /// leaves the lock, so the next worker waiting on lockObject starts with it false. While it
        /// is set, worker_ProgressChanged ignores all reports.
        /// </summary>
        private bool bCancelBackgroundWorker = false;

        /// <summary>
        /// Set through SetKeepFirstPageLoaded; it makes the page worker flag page 1 instead of the
        /// current page.
        /// </summary>
        private bool keepFirstPageLoaded = false;
        /// <summary>
        /// Set through SetKeepSpecificPageLoaded; when it is not 0 it takes precedence over
        /// keepFirstPageLoaded.
        /// </summary>
        private uint keepSpecificPageLoaded = 0;

        /// <summary>
        /// Both DoWork handlers hold this lock for their whole loop, so only one worker at a time
        /// fills Images, and a new worker waits until the old one has stopped.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Worker of the latest load. worker_ProgressChanged ignores reports from any other sender,
        /// so replacing this field cuts an older worker off from the list.
        /// </summary>
        private BackgroundWorker worker = null;

        private bool initialStampsLoaded = false;           // stamps in the photo and the pdf view
        private bool initialCardsLoaded = false;            // result viewer
        private bool initialSavedStampsLoaded = false;      // saved stamps viewer


        /// <summary>
        /// Makes the next UpdateData for any mode rebuild the items instead of only re-applying the
        /// template and the selection.
        /// </summary>
        private void ResetLoadedValues()
        {
            initialStampsLoaded = false;
            initialCardsLoaded = false;
            initialSavedStampsLoaded = false;
        }

        //------------------------------------------------------------------------------------------
        private async Task<bool> UpdateData(enMode mode, bool bAppend = false, uint nPage = 0)
        {
            try
            {
                Tracer.Info($"{nameof(StampListe)} InitOnDemand mode:{_ViewMode}->{mode}, bAppend:{bAppend}, nPage:{nPage}");

                // A global reload request overrides the other rules. All flags are reset and
                // loading goes ahead even while a worker is busy; that worker gets the cancel flag
                // further down.
                if (App.needToReloadTrefferListen)
                {
                    App.UnSetNeedsLoadDocs();
                    ResetLoadedValues();
                }
                else
                {
                    // Without a reload request, a running load is left alone and the call returns
                    // without changing the mode or the items.
                    if ((worker != null) && worker.IsBusy)
                    {
                        return true;
                    }

                    // force reload if data has been changed
                    if (listTreffer != null && (listTreffer.Count != Images.Count))
                    {
                        // For example, 12 documents in listTreffer but 10 stamps in Images reset
                        // all flags, so the check below cannot skip loading.
                        ResetLoadedValues();
                    }
                }

                // With bAppend both the skip check and the clearing are bypassed. The existing
                // items and nFetched stay, and the worker adds the remaining pages.
                if (bAppend == false)
                {
                    // Each mode skips the reload only when its own flag is set; all page modes
                    // share initialStampsLoaded. Skipping only re-applies the template, panel,
                    // selection and view mode to the existing items.
                    if (((mode == enMode.enCard) && initialCardsLoaded) || 
                        ((mode == enMode.enTumbnails) && initialSavedStampsLoaded) || 
                        ((mode != enMode.enCard) && (mode != enMode.enTumbnails) && initialStampsLoaded))
                    {
                        // nichts neu laden, da evtl der alte worker noch nicht fertig ist und falsche Darstellungen auftreten!
                        Tracer.Info($"Seitenvorschau AccessKey:{nAccessKeyStampLoaded} Mode:{mode} nur neu geöffnet, nichts tun");
                        
                        // indicate new view mode
                        if (Thumbnails != null && mode != _ViewMode)
                        {
                            // Template and panel are swapped only on a mode change. Cards use
                            // StampLikeAppTemplate in a plain WrapPanel, all other modes use
                            // StampAppTemplate in an AnimatedWrapPanel, and the new panel needs
                            // its animation switched on again.
                            Thumbnails.ItemTemplate = mode == enMode.enCard ?  UIStyles.StampLikeAppTemplate : UIStyles.StampAppTemplate;
                            Thumbnails.ItemsPanel = mode == enMode.enCard ? new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))) : new ItemsPanelTemplate(new FrameworkElementFactory(typeof(AnimatedWrapPanel)));
                            if (mode != enMode.enCard)
                            {
                                // reenable animation for image view
                               await EnableWrapAnimation(true);
                            }
                        }

                        _ViewMode = mode;

                        if (Images != null)
                        {
                            // Page modes highlight the viewer's current 1-based page. The other
                            // modes select the current document's stamp through GoToPage, which
                            // sets the list selection without navigating.
                            if (_ViewMode == enMode.enSeitenvorschau ||
                                _ViewMode == enMode.enQueuePages ||
                                _ViewMode == enMode.enScanPages)
                            {
                                SetSelectionBackground((int)App.DocViewer.currentPageIndex, _ViewMode == enMode.enQueuePages);
                            }
                            else
                            {
                                // Markieren des selektierten Items
                                DocInfo selectItem = App.MainWindow.CurrentDocInfo;
                                if (selectItem != null)
                                {
                                    // FindIndex yields -1 when the current document has no stamp.
                                    // Setting SelectedIndex to -1 removes the selection, and
                                    // SelectionChanged ignores that index.
                                    GoToPage(Images.ToList().FindIndex(x => x.AccessKey == selectItem.AccessKey));
                                }
                                else
                                {
                                    ClearSelection();
                                }
                            }
                        }
                        return true;
                    }

                    // Wichtig: alle WorkerThreads, die noch auf Abbruch warten werden ohne Ergebnis gelöscht
                    Images.Clear();

                    // Loading restarts from page 1. The old worker's reports cannot reach Images,
                    // because that worker is replaced below and worker_ProgressChanged checks the
                    // sender.
                    nFetched = 0;
                }

                _ViewMode = mode;

                if ((worker != null) && worker.IsBusy)
                {
                    // A busy worker only gets here through the reload request above. It stops at
                    // its next item, and the new worker waits on lockObject until then.
                    bCancelBackgroundWorker = true;
                }

                // Each load gets a fresh worker with its own handlers, so no handler of the
                // earlier worker runs for this load.
                worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;

                Thumbnails.ItemsSource = Images;

                if (!bAppend)
                {
                    // Animation is off during a full reload so that inserting the stamps does not
                    // animate each one. The report that reaches 100 percent switches it on again.
                    await EnableWrapAnimation(false);
                }

                // The mode picks the template and the DoWork handler. enEmpty and enInQueue attach
                // no handler, so their worker ends without any report and adds no items.
                switch (_ViewMode)
                {
                    case enMode.enCard:
                        Thumbnails.ItemTemplate = UIStyles.StampLikeAppTemplate;
                        worker.DoWork += worker_DoTrefferliste;
                        break;
                    case enMode.enTumbnails:
                        Thumbnails.ItemTemplate = UIStyles.StampAppTemplate;
                        worker.DoWork += worker_DoTrefferliste;
                        break;
                    case enMode.enSeitenvorschau:
                        Thumbnails.ItemTemplate = UIStyles.StampAppTemplate;
                        // The page preview first has the image manager schedule its page loading.
                        // For a PDF the converter is created on first use, and if the current
                        // document opens, its stamps are stored and awaited before the worker
                        // starts requesting them.
                        App.imageManager.BackgroundSchedulerLoadPages();

                        if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                        {
                            if (App.DocViewer.PDFFileConverter == null)
                            {
                                App.DocViewer.PDFFileConverter = new PDFFileConverter();
                            }

                            bool bPreviewFlag = false;
                            if (App.DocViewer.PDFFileConverter.OpenAktDoc(ref bPreviewFlag))
                            {
                                await App.DocViewer.PDFFileConverter.StorePages(PDFFileConverter.enPDFStoreMode.StampsOnly);
                            }
                        }
                        // Recorded so that the skip path can trace which document's stamps are
                        // shown.
                        nAccessKeyStampLoaded = App.imageManager.AktDocAccessKey();
                        worker.DoWork += worker_DoSeitenvorschau;
                        break;
                    case enMode.enQueuePages:
                        Thumbnails.ItemTemplate = UIStyles.StampAppTemplate;
                        nAccessKeyStampLoaded = App.imageManager.AktDocAccessKey();

                        if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                        {
                            if (App.DocViewer.PDFFileConverter == null)
                            {
                                App.DocViewer.PDFFileConverter = new PDFFileConverter();
                            }

                            bool bQueueFlag = false;
                            if (App.DocViewer.PDFFileConverter.OpenAktDoc(ref bQueueFlag))
                            {
                                await App.DocViewer.PDFFileConverter.StorePages(PDFFileConverter.enPDFStoreMode.StampsOnly);
                            }
                        }

                        worker.DoWork += worker_DoSeitenvorschau;
                        break;
                    case enMode.enScanPages:
                        Thumbnails.ItemTemplate = UIStyles.StampAppTemplate;
                        // Restarts loading at nPage when that page is already loaded. With 10
                        // fetched pages and nPage 4, nFetched becomes 3, the worker reports pages
                        // 4 to 10 again, and worker_ProgressChanged overwrites their slots. An
                        // nPage of 0 or beyond nFetched keeps appending after the last page.
                        if ((nPage > 0) && (nPage <= nFetched))
                            nFetched = nPage - 1;
                        nAccessKeyStampLoaded = 0;
                        worker.DoWork += worker_DoSeitenvorschau;
                        break;
                }
                // BackgroundWorker raises ProgressChanged through the synchronization context that
                // is current at RunWorkerAsync, so Images is changed there and not on the worker's
                // pool thread.
                worker.ProgressChanged += worker_ProgressChanged;
                worker.RunWorkerAsync();

                Tracer.Info($"Exit {nameof(StampListe)} InitOnDemand mode:{mode}, bAppend:{bAppend}");
            }
            catch (Exception ex)
            {
                Tracer.LogException($"{nameof(StampListe)} {nameof(UpdateData)} Mode:{mode} bAppend:{bAppend} nPage:{nPage}", ex);
            }

            // The result is true on every path, including after a logged exception, so it does not
            // signal success.
            return true;
        }

        //------------------------------------------------------------------------------------------------
        private void worker_DoSeitenvorschau(object sender, DoWorkEventArgs e)
        {
            // The lock makes a new page worker wait until the previous worker has left its loop.
            lock (lockObject)
            {
                uint nPages = App.imageManager.nPages();
                // With no pages and no current document item, the placeholder image is shown and
                // no stamp is loaded. Scan mode skips this check and goes straight to the loop.
                if ((nPages == 0) && (App.Indexinfos.GetCurrentDocItem() == null) && (_ViewMode != enMode.enScanPages))
                {
                    // DoWork runs on a pool thread, so the placeholder's visibility is changed
                    // through the dispatcher.
                    this.Dispatcher.Invoke(() =>
                    {
                        noDocSelectedImage.Visibility = Visibility.Visible;
                    });
                    return;
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        noDocSelectedImage.Visibility = Visibility.Collapsed;
                    });
                }

                // Choice of the flagged page: keepSpecificPageLoaded 5 flags page 5; otherwise
                // keepFirstPageLoaded flags page 1; otherwise the image manager's current page is
                // flagged.
                uint keepPageLoaded = 1;
                if (keepSpecificPageLoaded != 0)
                {
                    keepPageLoaded = keepSpecificPageLoaded;
                }
                else if (!keepFirstPageLoaded)
                {
                    keepPageLoaded = App.imageManager.nAktPage();
                }

                Tracer.Info($"Start worker_DoSeitenvorschau Page {nFetched + 1} von {nPages} bCancelBackgroundWorker:{bCancelBackgroundWorker}");
                // The percentage is i*100/nPages with integer division. For 3 pages the reports
                // carry 33, 66 and 100, and only the last page reaches 100, which
                // worker_ProgressChanged uses to finish the load. If nFetched already equals
                // nPages, the loop does not run and no report is sent.
                for (uint i = nFetched + 1; (i <= nPages) && !bCancelBackgroundWorker; i++)
                {
                    Tracer.Info($"worker_DoSeitenvorschau Page {i} von {nPages}");
                    // nFetched is updated before the report, so a later append resumes after this
                    // page.
                    nFetched = i;
                    (sender as BackgroundWorker).ReportProgress((int)(i * 100 / nPages), new ImageAndText(this, App.imageManager.GetPageStamp(i, true), i, nPages, i == keepPageLoaded));
                }

                Tracer.Info($"Exit worker_DoSeitenvorschau {nameof(nFetched)}:{nFetched} {nameof(nPages)}:{nPages}, {nameof(bCancelBackgroundWorker)}:{bCancelBackgroundWorker}");
                // The flag is cleared inside the lock, so a worker waiting for the lock starts
                // without a pending cancel.
                bCancelBackgroundWorker = false;
            }
            e.Result = 0;
        }

        //------------------------------------------------------------------------------------------------
        private async void worker_DoTrefferliste(object sender, DoWorkEventArgs e)
        {
            // Card mode uses a plain WrapPanel and the saved-stamp view an AnimatedWrapPanel,
            // which is looked up again because replacing ItemsPanel creates a new panel. This goes
            // through the dispatcher because DoWork runs on a pool thread.
            if (_ViewMode == enMode.enCard)
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (Thumbnails != null)
                        Thumbnails.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
                    else
                    {
                         Tracer.Error("StampListe worker_DoTrefferliste Thumbnails == null _ViewMode == enMode.enCard");
                    }
                });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (Thumbnails != null)
                        Thumbnails.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(AnimatedWrapPanel)));
                    else
                    {
                        Tracer.Error("StampListe worker_DoTrefferliste Thumbnails == null");
                    }

                    GetAnimatedWrapPanel();
                });
            }

            // Stays 0 when no document is current, and then only a document with access key 0
            // would be flagged.
            uint currentAccessKey = 0;
            if (App.MainWindow.CurrentDocInfo != null)
            {
                currentAccessKey = App.MainWindow.CurrentDocInfo.AccessKey;
            }

            lock (lockObject)
            {
                // Each document is handled in its own try, so one failing stamp is logged and the
                // loop goes on; null entries are skipped without a report. The percentage is
                // (i+1)*100/Count, so 4 documents give 25, 50, 75 and 100.
                for (int i = 0; i < listTreffer.Count && !bCancelBackgroundWorker; i++)
                {
                    try
                    {
                        DocInfo item = listTreffer[i];
                        if (item == null)
                        {
                            Tracer.Error($"{nameof(StampListe)} worker_DoTrefferliste item == null index:{i}, count:{listTreffer?.Count}");
                            continue;
                        }

                        uint accessKey = item.AccessKey;

                        (sender as BackgroundWorker).ReportProgress(((i + 1) * 100) / listTreffer.Count, new ImageAndText(this, App.imageManager.GetDocStamp(accessKey), item, item.AccessKey == currentAccessKey));
                    }
                    catch (Exception ex)
                    {
                        Tracer.LogException($"{nameof(StampListe)} worker_DoTrefferliste index:{i}, count:{listTreffer?.Count}", ex);
                    }
                }
                // As in the page worker, the flag is cleared before the lock is released.
                bCancelBackgroundWorker = false;
            }

            Tracer.Info("Exit worker_DoTrefferliste " + listTreffer.Count);
            e.Result = 0;
        }

        //------------------------------------------------------------------------------------------------
        private async void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reports are dropped while a cancel is pending and when they come from a worker that a
            // newer load has replaced, so they are never written into the list that the new load
            // is filling.
            if (bCancelBackgroundWorker || sender != worker)
                return;

            if (e.UserState != null)
            {
                ImageAndText iat = (ImageAndText)e.UserState;

                // Page stamps carry their 1-based page number and go to index page-1. Stamps with
                // page number 0 are appended in the order they arrive.
                if (iat._nAktPage > 0)
                {
                    // A page beyond the end pads the missing earlier slots with null. With 2 items
                    // and page 5 arriving, nulls go to indexes 2 and 3, then page 5 is inserted at
                    // index 4.
                    if (iat._nAktPage > Images.Count)
                    {
                        // Hier luecken im IMage-Array auffuellen

                        while (iat._nAktPage - 1 > Images.Count)
                        {
                            Images.Insert(Images.Count, null);
                        }

                        Images.Insert((int)iat._nAktPage - 1, iat);
                    }
                    else
                    {
                        try
                        {
                            // An already present slot, for example after a scan-page restart, is
                            // replaced in place; a failure is only logged.
                            Images[(int)iat._nAktPage - 1] = iat;
                        }
                        catch (Exception ex)
                        {
                            Tracer.LogException($"{nameof(StampListe)} {nameof(worker_ProgressChanged)}", ex);
                        }
                    }
                }
                else
                {
                    Images.Add(iat);
                }

                // Selektieren des zuerst geladenen Items, falls es das gewue. ist, das selektiert ist
                if (iat.IsSelected())
                {
                    // Preview and queue pages are highlighted once, at 100 percent, from the
                    // viewer's current page. Scan pages select the flagged item in the list, which
                    // runs SelectionChanged and its navigation, and the result-list modes only
                    // highlight it.
                    if (_ViewMode != enMode.enSeitenvorschau && _ViewMode != enMode.enQueuePages)
                    {
                        if (_ViewMode == enMode.enScanPages)
                        {
                            Thumbnails.SelectedItem = iat;
                        }
                        else
                        {
                            SetSelectionBackground(Images.IndexOf(iat) + 1);
                        }
                    }
                }

                // The last report finishes the load. Animation is switched on again, page modes
                // highlight the current page, and the mode's loaded flag is set so the next
                // UpdateData for that mode can skip reloading.
                if (e.ProgressPercentage == 100)
                {
                    await EnableWrapAnimation(true);

                    if (_ViewMode == enMode.enSeitenvorschau || _ViewMode == enMode.enQueuePages || _ViewMode == enMode.enScanPages)
                    {
                        // selektieren des zuletzt selektierten Items, weil es nicht als erstes kommen muss beim asynchronen Laden
                        SetSelectionBackground((int)App.DocViewer.currentPageIndex, _ViewMode == enMode.enQueuePages);
                    }

                    if (_ViewMode == enMode.enCard)
                        initialCardsLoaded = true;
                    else if (_ViewMode == enMode.enTumbnails)
                        initialSavedStampsLoaded = true;
                    else
                        initialStampsLoaded = true;
                }
            }

            // Runs for every accepted report, including one without user state.
            App.DocViewer.RefreshPageNumber();
        }

        //------------------------------------------------------------------------------------------------
        public void SetKeepFirstPageLoaded(bool keep)
        {
            keepFirstPageLoaded = keep;
        }

        //------------------------------------------------------------------------------------------------
        public void SetKeepSpecificPageLoaded(uint page)
        {
            // 0 hands the choice back to keepFirstPageLoaded or the current page. The value is
            // read when the next page worker starts.
            keepSpecificPageLoaded = page;
        }

        //------------------------------------------------------------------------------------------------
        public void GoToPage(int index)
        {
            if (Thumbnails == null)
            {
                return;
            }

            // blockSelectionChanged makes SelectionChanged only update the highlight, so a
            // selection set in code does not navigate. WPF raises SelectionChanged while
            // SelectedIndex is being set, so the flag can be reset right after.
            blockSelectionChanged = true;
            Thumbnails.SelectedIndex = index;
            blockSelectionChanged = false;
        }

        //------------------------------------------------------------------------------------------------
        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Tracer.Info($"{nameof(StampListe)} {nameof(SelectionChanged)} " +
                $"_ViewMode:{_ViewMode}, " +
                $"IsListFilling:{IsListFilling}");

            // The index is -1 when the selection is removed, for example through GoToPage(-1).
            if ((Thumbnails.SelectedIndex == -1) || IsListFilling)
            {
                return;
            }

            if (blockSelectionChanged)
            {
                SetSelectionBackground(Thumbnails.SelectedIndex + 1, _ViewMode == enMode.enSeitenvorschau || _ViewMode == enMode.enScanPages || _ViewMode == enMode.enQueuePages);     // Treffer angepasst auf Backverhalten der ListViews
                return;
            }
            else
            {
                // A user selection navigates: result-list modes pass the index to the list viewer,
                // queue mode opens the added row as a ReturnInQueueRow, page modes move the viewer
                // to the 1-based page, and enEmpty shows no document.
                switch (_ViewMode)
                {
                    case enMode.enCard:
                    case enMode.enTumbnails:
                        App.ListViewer.SelectItem(Thumbnails.SelectedIndex);
                        break;

                    case enMode.enInQueue:
                        App.MainWindow.ShowQueueDokument(e.AddedItems[0] as ReturnInQueueRow);
                        break;

                    case enMode.enSeitenvorschau:
                    case enMode.enScanPages:
                    case enMode.enQueuePages:
                        if (Thumbnails.SelectedIndex >= 0)
                        {
                            App.DocViewer.GotoPage((uint)(Thumbnails.SelectedIndex + 1), true);
                        }
                        break;

                    default:
                        App.MainWindow.ShowDokument(null, true);
                        break;
                }
            }

            // Backgroundcolor des Items setzen
            SetSelectionBackground(Thumbnails.SelectedIndex + 1, _ViewMode == enMode.enSeitenvorschau || _ViewMode == enMode.enScanPages || _ViewMode == enMode.enQueuePages);     // Treffer angepasst auf Backverhalten der ListViews

        }

        //------------------------------------------------------------------------------------------------
        private void MouseEnterItem(object sender, MouseEventArgs e)
        {
            // Null gaps and other content are ignored.
            ImageAndText image = (sender as ListViewItem)?.Content as ImageAndText;
            if (image == null)
            {
                return;
            }

            // Delete checkboxes appear on hover only in an edit mode, with no OCR running, outside
            // read-only scan documents, and after EnableDeleteFunctionality(true).
            if ((App.Indexinfos.Mode != Indexinfos.EditType.None) && (App.Indexinfos.ocrIsRunning == false) && App.DocViewer.GetMode() != DocViewer.enMode.enScanReadOnlyDoc && deleteEnabled)
            {
                image.IsCheckboxVisible = Visibility.Visible;
            }

            AnimateItemSize(sender as ListViewItem, true);
        }

        //------------------------------------------------------------------------------------------------
        private void MouseLeaveItem(object sender, MouseEventArgs e)
        {
            if (!((sender as ListViewItem)?.Content is ImageAndText image))
            {
                return;
            }

            // Leaving re-evaluates all checkboxes: they stay visible if any item is checked, and
            // otherwise the one shown on hover is hidden again.
            EnableAllCheckboxes();

            // change image size first
            ListViewItem listViewItem = sender as ListViewItem;
            if (listViewItem == null)
            {
                return;
            }

            // The zoom shrinks back and the offset from MouseMoveItem is reset to 0.
            AnimateItemSize(listViewItem, false);
            AnimateItemPos(listViewItem, null, true);
        }

        //------------------------------------------------------------------------------------------------
        private void MouseMoveItem(object sender, MouseEventArgs e)
        {
            if (!((sender as ListViewItem)?.Content is ImageAndText image))
            {
                return;
            }

            AnimateItemPos(sender as ListViewItem, e, false);
        }

        //----------------------------------------------------------------------------------------
        private void AnimateItemSize(ListViewItem item, bool increase)
        {
            try
            {
                // Card items are not zoomed.
                if (item == null || _ViewMode == enMode.enCard)
                {
                    return;
                }

                ContentPresenter visualChild = DocViewer.FindVisualChild<ContentPresenter>(item);

                if (visualChild == null)
                {
                    return;
                }

                // The item template has to name a ScaleTransform ImageScaleTransform. Without one
                // nothing happens, and an element of another type throws and is logged.
                ScaleTransform scaleTransform = (ScaleTransform)visualChild.ContentTemplate.FindName("ImageScaleTransform", visualChild);

                if (scaleTransform == null)
                {
                    return;
                }

                // Hovered stamps grow to 2.5 times their size and shrink back to 1. The animation
                // starts from the current ScaleX, so leaving midway shrinks from wherever the
                // growth had got to.
                double endValue = increase ? 2.5 : 1.0;

                DoubleAnimation daAnimation = new DoubleAnimation(scaleTransform.ScaleX, endValue, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));

                CircleEase easingFunction = new CircleEase();
                easingFunction.EasingMode = EasingMode.EaseOut;
                daAnimation.EasingFunction = easingFunction;

                // One animation drives both axes, so the stamp keeps its proportions.
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, daAnimation);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, daAnimation);
            }
            catch (Exception ex)
            {
                Tracer.LogException($"{nameof(StampListe)} {nameof(AnimateItemSize)}", ex);
            }
        }

        //----------------------------------------------------------------------------------------
        private void AnimateItemPos(ListViewItem item, MouseEventArgs e, bool leave)
        {
            try
            {
                if (item == null || _ViewMode == enMode.enCard)
                {
                    return;
                }

                ContentPresenter visualChild = DocViewer.FindVisualChild<ContentPresenter>(item);

                if (visualChild == null)
                {
                    return;
                }

                // Needs a TranslateTransform named ImageTranslateTransform in the item template;
                // without one nothing moves.
                TranslateTransform translateTransform = (TranslateTransform)visualChild.ContentTemplate.FindName("ImageTranslateTransform", visualChild);

                if (translateTransform == null)
                {
                    return;
                }

                if (leave)
                {
                    translateTransform.X = 0;
                    translateTransform.Y = 0;
                }
                else
                {
                    {
                        // image position
                        double x = e.GetPosition(item).X;
                        if (x >= 0 && x <= item.ActualWidth)
                        {
                            // The image is shifted opposite to the pointer by twice its distance
                            // from the centre. On a 100-wide item, x 20 gives X 60, the centre
                            // gives 0 and the right edge gives -100.
                            translateTransform.X = (item.ActualWidth / 2 - x) * 2;
                        }
                        else
                        {
                            // A pointer outside the item is treated as leaving it, which also
                            // resets both offsets.
                            MouseLeaveItem(item, e);
                        }

                        double y = e.GetPosition(item).Y;
                        if (y >= 0 && y <= item.ActualHeight)
                        {
                            translateTransform.Y = (item.ActualHeight / 2 - y) * 2;
                        }
                        else
                        {
                            MouseLeaveItem(item, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException($"{nameof(StampListe)} {nameof(AnimateItemPos)}", ex);
            }
        }

        //------------------------------------------------------------------------------------------------
        public void EnableAllCheckboxes()
        {
            // Outside edit mode the checkboxes are left as they are.
            if (App.Indexinfos.Mode == Indexinfos.EditType.None)
            {
                return;
            }

            bool bCheckboxEnable = false;
            foreach (ImageAndText i in Images)
            {
                if (i != null && i.Checked)
                {
                    bCheckboxEnable = true;
                    break;
                }
            }

            // One checked item keeps all checkboxes and the selection toolbar visible; with none
            // checked, all are hidden along with the toolbar.
            if (bCheckboxEnable)
            {
                foreach (ImageAndText i in Images)
                {
                    if (i != null)
                    {
                        i.IsCheckboxVisible = Visibility.Visible;
                    }
                }

                App.ListViewer.ShowSelectionToolbar(true);
            }
            else
            {
                foreach (ImageAndText i in Images)
                {
                    if (i != null)
                    {
                        i.IsCheckboxVisible = Visibility.Collapsed;
                    }
                }

                App.ListViewer.ShowSelectionToolbar(false);
            }
        }

        //------------------------------------------------------------------------------------------------
        public void DisableAllCheckboxes()
        {
            // Unchecks each stamp as well as hiding it, so a later EnableAllCheckboxes finds
            // nothing checked and keeps them hidden.
            foreach (ImageAndText i in Images)
            {
                if (i != null)
                {
                    i.Checked = false;
                    i.IsCheckboxVisible = Visibility.Collapsed;
                }
            }

            App.ListViewer.ShowSelectionToolbar(false);
        }

        //------------------------------------------------------------------------------------------------
        public async void DeleteSelectedPages()
        {
            string sMessage = "";
            // A single-page document keeps its page; instead, the user gets an info message whose
            // wording depends on the viewer mode.
            if (App.imageManager.nPages() == 1)
            {
                if (App.DocViewer.GetMode() == DocViewer.enMode.enEditStoredPDF || App.DocViewer.GetMode() == DocViewer.enMode.enEditDoc)
                    sMessage = "Das Dokument besteht nur aus einer Seite. Wenn Sie es löschen möchten, benutzen Sie bitte die Option \"Dokument löschen\".";
                else
                    sMessage = "Das Dokument besteht nur aus einer Seite. Wenn Sie den Vorgang abbrechen möchten, benutzen Sie bitte die Option \"Abbrechen\" auf der linken Seite.";

                await AlertHandler.ShowInfo(sMessage, true);
                return;
            }

            // A lazy query over Images: each Count() runs it again against the current items.
            IEnumerable<ImageAndText> selectedItems = Images?.Where(x => (x != null && x.Checked));

            if (selectedItems == null)
            {
                Tracer.Error($"{nameof(StampListe)} {nameof(DeleteSelectedPages)} {nameof(selectedItems)} == null");
                return;
            }
            
            // Selecting every page is refused with a message, in the same way as a single-page
            // document.
            if (selectedItems.Count() == Images.Count)
            {
                if (App.DocViewer.GetMode() == DocViewer.enMode.enEditStoredPDF || App.DocViewer.GetMode() == DocViewer.enMode.enEditDoc)
                    sMessage = "Sie haben alle Seiten des Dokumentes ausgewählt. Wenn Sie das gesamte Dokument löschen möchten, benutzen Sie bitte die Option \"Dokument löschen\".";
                else
                    sMessage = "Sie haben alle Seiten des Dokumentes ausgewählt. Wenn Sie den aktuellen Vorgang abbrechen möchten, benutzen Sie bitte stattdessen die Option \"Abbrechen\" auf der linken Seite.";

                await AlertHandler.ShowInfo(sMessage, true);
                return;
            }

            // Records a tracking event with the number of pages to delete.
            AppCenterManager.TrackEvent("Stampliste delete pages", selectedItems.Count());

            Mouse.OverrideCursor = Cursors.Wait;

            // Animation is switched on, without the delay, before the items are removed.
            await EnableWrapAnimation(true, false);

            // Walking backwards keeps page numbers right. With pages 2 and 4 of 5 checked, page 4
            // is removed first, then page 2; going forwards, removing page 2 would make the old
            // page 4 into page 3 while i+1 still said 4.
            for (int i = Images.Count - 1; i >= 0; i--)
            {
                try
                {
                    ImageAndText image = Images[i];
                    if (image != null && image.Checked)
                    {
                        // dieses Bild selektieren und löschen
                        uint pagenumber = (uint)i + 1;

                        App.imageManager.RemovePage(pagenumber);

                        Images.Remove(image);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException($"{nameof(StampListe)} {nameof(DeleteSelectedPages)} index:{i}, count:{Images?.Count}", ex);
                }
            }
            // Once all removals are done, the viewer sets its page a single time.
            App.DocViewer.SetPageAfterDeletion();

            Mouse.OverrideCursor = null;
        }

        //------------------------------------------------------------------------------------------------
        /// <summary>
        /// Markiert das Trefferlisten-Item als gewählt, falls es das gewählte ist, und hebt die Markierung aller anderen auf
        /// </summary>
        public void SetSelectionBackground(int index, bool pages = false)
        {
            // index is 1-based; 0 marks nothing, and nothing is marked during a fill.
            if (IsListFilling || index == 0)
            {
                return;
            }

            // The flags are changed on a pool thread, and ScrollIntoView posts the scroll back to
            // the dispatcher.
            Task.Run(() =>
            {
                try
                {
                    for (int i = 0; i < Images.Count; i++)
                    {
                        ImageAndText img = Images[i];
                        if (img != null)
                        {
                            img.ShowSelectedBackground = false;
                        }
                    }

                    // All highlights are cleared first, so this call leaves only the chosen item
                    // highlighted. An index past the end, or one on a null gap, leaves none.
                    if (Images.Count > index - 1 && Images[index - 1] != null)
                    {
                        Images[index - 1].ShowSelectedBackground = true;

                        // scrollToPreview
                        ScrollIntoView(Images[index - 1]);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException($"{nameof(StampListe)} {nameof(SetSelectionBackground)}", ex);
                }
            });
        }

        //------------------------------------------------------------------------------------------------
        private void ScrollIntoView(ImageAndText item)
        {
            // Posted at ApplicationIdle, so the scroll runs after pending layout and input work,
            // by which time a newly added item has its container.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    if (Thumbnails != null)
                    {
                        Thumbnails.ScrollIntoView(item);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException($"{nameof(StampListe)} {nameof(ScrollIntoView)}", ex);
                }
            }));
        }

        // ---------------------------------------------------------
        private async Task<bool> EnableWrapAnimation(bool enable, bool wait = true)
        {
            // During a fill the panel is left untouched and the call returns at once.
            if (IsListFilling)
            {
                return true;
            }

            bool loaded = false;
            // Enabling waits 300 ms before switching and disabling waits 300 ms after it, so an
            // awaiting caller continues only after that pause.
            if (enable && wait)
            {
                await Task.Delay(300);
            }

            // The panel has to be touched on the UI thread: directly when the call is already
            // there, otherwise through a synchronous Invoke. In both cases the panel is looked up
            // again, because ItemsPanel may have been replaced.
            if (Dispatcher.CheckAccess())
            {
                GetAnimatedWrapPanel();

                if (WrapPanelStamps != null)
                {
                    WrapPanelStamps.bAnimate = enable;
                }

                loaded = true;
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        GetAnimatedWrapPanel();

                        if (WrapPanelStamps != null)
                        {
                            WrapPanelStamps.bAnimate = enable;
                        }

                        loaded = true;
                    }
                    catch (Exception ex)
                    {
                        Tracer.LogException($"{nameof(StampListe)} {nameof(EnableWrapAnimation)} Inner Dispatcher", ex);
                    }
                });
            }
            if (enable == false)
            {
                await Task.Delay(300);
            }

            // Polls in 50 ms steps until the panel step has run and set loaded.
            while (loaded == false)
            {
                await Task.Delay(50);
            }
            return true;
        }
        
        private void Thumbnails_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key press is marked handled before the list sees it, so the keyboard cannot
            // move the selection and start SelectionChanged navigation.
            e.Handled = true;
        }
    }
}
