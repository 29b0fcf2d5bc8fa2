/*
 * Main shell window: it hosts three docked tab panels (left, middle, right), a toolbar and a
 * search box, and routes toolbar, menu and internal requests through DoVellazaFunction, which
 * switches those panels and puts the viewer, index, list and page objects held on App into the
 * matching mode. Files reach the common import path StoreFileList from the open dialog, window
 * drops and clipboard paste. Virtual file streams and bitmaps are first written to a temporary
 * folder and then stored one at a time on a background task, which waits until each document has
 * been filed. Cloud sync is polled by updateSyncState, and search replies arrive through
 * SearchAutoFillReady, which reads SearchHandler.SearchMode to decide what a reply means. Shared
 * state includes CurrentDocInfo, currentFileName, the right panel's _ViewMode and the static DPI
 * values. On close the window saves its dock layout and its placement.
 */
#nullable enable
using Vellaza;
using CysaTia.Classes;
using CysaTia.Properties;
using CysaTia.UserConnectService;
using IsoNames;
using LibFunctions;
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.Toolkit.Core.Utilities;
using static CysaTia.Properties.Settings;
using static LibFunctions.ImageManager;


namespace CysaTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Set in OnClosed after the base close has run, so other code can check whether this
        /// window is already gone.
        /// </summary>
        public bool IsClosed = false;
        /// <summary>
        /// Becomes true in OnSourceInitialized. MainWindow_Closing polls it, so layout and
        /// placement are saved only once the window handle exists or once its wait has run out.
        /// </summary>
        bool IsSourceInitialized;


        /// <summary>
        /// Upper-case extensions with their leading dot. GetDateiTyp upper-cases the incoming
        /// extension before the lookup, so ".jpg" and ".JPG" both match. PDF is not in this list;
        /// GetDateiTyp checks it separately.
        /// </summary>
        public static readonly string[] ImageFileExt = { ".BMP", ".DIB", ".JPEG", ".JPG", ".JPE", ".JP2", ".PNG", ".WEBP", ".PBM", ".PGM", ".PPM", ".SR", ".RAS", ".TIFF", ".TIF" };
        /// <summary>
        /// Last function that DoVellazaFunction completed. Only the end of that method writes it,
        /// so branches that return early leave the previous value in place.
        /// </summary>
        protected VellazaFunction activeFunction = VellazaFunction.Startup;
        /// <summary>
        /// Backing field of ViewMode. Its default is enEmpty, which is also the first mode the
        /// constructor asks for, so SetMode skips that first request.
        /// </summary>
        protected enMode _ViewMode;
        /// <summary>
        /// Created in the constructor with a display time of 2000 ms per message and attached to
        /// the snackbar. showSnackbar enqueues into it.
        /// </summary>
        private MaterialDesignThemes.Wpf.SnackbarMessageQueue? snackbarMessageQueue;
        /// <summary>
        /// The stored document that is shown or was last shown. ShowDokument keeps it when called
        /// with null. Empty, LetzeDokumente, Scannen and the drag-and-drop functions reset it to
        /// null.
        /// </summary>
        public LibFunctions.DocInfo? CurrentDocInfo;
        /// <summary>
        /// Created once in the constructor with an empty text and a 0, then reused by
        /// ShowProgressDialog, UpdateProgressdialog and HideProgressdialog.
        /// </summary>
        private Vellaza.ProgressDialog? progressDialog;
        /// <summary>
        /// Threshold for updateSyncState: polling ends once the reported last sync time is later
        /// than this value. Callers set it to now minus one second right before they request a
        /// sync.
        /// </summary>
        private DateTime lastSyncDateTime;
        /// <summary>
        /// Latest status record fetched by updateSyncState. Its m_tLastSync is used both for the
        /// wait condition and for the menu header.
        /// </summary>
        private StatusData? status;
        private MenuItem? unitTestItem;
        private MenuItem? unitTest2Item;
        private MenuItem? dumpHistoryItem;
        /// <summary>
        /// Reentrancy guard for updateSyncState. A call made while another call is still polling
        /// returns false at once.
        /// </summary>
        private bool syncIsRunning = false;
        /// <summary>
        /// Counts clicks on the version entry of the Mehr menu. The tenth click opens the support
        /// dialog; closing the menu resets the count to 0.
        /// </summary>
        private int countBetaClick = 0;
        private int countForBetaUpdate = 10;

        /// <summary>
        /// File name, without extension, of the first dropped file. It is set just before
        /// DragDropNew or DragDropNewPDF, which pass it to the index page and then clear it. Holds
        /// "" when no name applies.
        /// </summary>
        private string? currentFileName;

        /// <summary>
        /// Ensures that SearchBar_TextChanged subscribes to SearchAutoFillReady only once, on the
        /// first text change.
        /// </summary>
        private bool SearchAutoFillReadyCallbackSet;
        /// <summary>
        /// Holds the state of the current search. DoVellazaFunction cancels it on each call, and
        /// SearchAutoFillReady reads its SearchMode to decide what to do with a reply.
        /// </summary>
        private SearchHandler SearchHandler;

        /// <summary>
        /// Managed mirrors of the shell's file-group structures, laid out sequentially so that
        /// Marshal can build them from raw bytes. They are classes so that
        /// Marshal.PtrToStructure(IntPtr, Type) can create an instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public sealed class POINTL
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public sealed class SIZEL
        {
            public int cx;
            public int cy;
        }

        /// <summary>
        /// Group header as the marshaled layout describes it: a 32-bit item count followed by the
        /// descriptor records. DoWindow_Drop reads the count as 4 bytes and then each record
        /// separately.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class FILEGROUPDESCRIPTORW
        {
            public uint cItems;
            public FILEDESCRIPTORW[] fgd;
        }

        /// <summary>
        /// One record per virtual file. DoWindow_Drop takes the record size from Marshal.SizeOf and
        /// uses only cFileName from the contents.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class FILEDESCRIPTORW
        {
            public uint dwFlags;
            public Guid clsid;
            public SIZEL sizel;
            public POINTL pointl;
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            /// <summary>
            /// A fixed inline buffer of 260 UTF-16 characters, which gives every record the same
            /// size regardless of the length of the name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
        }

        /// <summary>
        /// Static with a count of 1, so only one autofill reply is processed at a time, even though
        /// each reply is queued on the dispatcher separately. It is released in the finally block
        /// of SearchAutoFillReady.
        /// </summary>
        private static SemaphoreSlim SearchLock = new SemaphoreSlim(1);

        /// <summary>
        /// Requests that DoVellazaFunction understands. Each member has its own case there.
        /// </summary>
        public enum VellazaFunction
        {
            LetzeDokumente,
            Eingang,
            Scannen,
            Import,
            Suchen,
            Schlagwoerter,
            Dokumententypen,
            Adressen,
            Einstellungen,
            Mehr,
            Startup,
            Empty,
            Default,
            StartEditAktDoc,
            CancelEditAktDoc,
            DragDropNew,
            DragDropAdd,
            DeleteSelectedPages,
            StatusPage,
            DragDropNewPDF,
            StartEditReadOnlyDoc,
            StartEditPDF,
            AddPageScan,
            FolderImport,
            Lizenz,
            Ausgaben
        }

        /// <summary>
        /// Content shown in the right panel. SetMode maps each value to a tab and, for address,
        /// tags and document types, to the page placed in the shared host tab.
        /// </summary>
        public enum enMode
        {
            enEmpty = 0,
            enListViewer = 1,
            enAdresse = 2,
            enTags = 3,
            enDokTyp = 4,
            enDefault = 5
        }

        /// <summary>
        /// If the application is already shutting down, the constructor returns before
        /// InitializeComponent, so none of the controls exist. Otherwise it registers itself as
        /// App.MainWindow before building helpers, because SetMode and later code reach the
        /// controls through App.MainWindow.
        /// </summary>
        public MainWindow()
        {
            if (App.AppClosed) return;

            InitializeComponent();
            App.MainWindow = this;

            SearchHandler = new();
            this.Closing += new CancelEventHandler(MainWindow_Closing);
            snackbarMessageQueue = new MaterialDesignThemes.Wpf.SnackbarMessageQueue(TimeSpan.FromMilliseconds(2000));
            snackbar.MessageQueue = snackbarMessageQueue;

            // _ViewMode still has its default enEmpty here, so this call returns at once. The next
            // two lines set the empty tab selection directly.
            SetMode(MainWindow.enMode.enEmpty);
            // Clicks on any item in the Mehr menu bubble up to MehrMenu_Click, which reads the
            // clicked item's Tag to choose the action.
            MehrMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(this.MehrMenu_Click));
            tabPanelRight.SelectedIndex = -1;
            tabPanelMiddle.SelectedIndex = -1;
            // The dialog is built here but stays hidden until ShowProgressDialog shows it.
            progressDialog = new("", 0);

            StackPanelWindows.SizeChanged += (a, b) => { StackPanelWindows.UpdateLayout(); };

            // Startup runs after Loaded, when the list and tab controls exist. Its task is not
            // awaited, so the DPI values below are read while the list may still be loading.
            Loaded += (a, b) =>
            {
                DoVellazaFunction(VellazaFunction.Startup);

                // Example: a monitor at 144 pixels per inch gives a scale of 1.5, because 144 / 96
                // = 1.5.
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                DPIX = dpi.PixelsPerInchX;
                DPIY = dpi.PixelsPerInchY;
                DPIXScale = dpi.DpiScaleX;
                DPIYScale = dpi.DpiScaleY;

            };
        }

        /// <summary>
        /// Shared DPI values for other code: pixels per inch and the scale relative to 96 dpi. They
        /// stay 0 until the window has loaded, and OnDpiChanged keeps them current after that.
        /// </summary>
        public static double DPIX = 0;
        public static double DPIY = 0;
        public static double DPIXScale = 0;
        public static double DPIYScale = 0;
        /// <summary>
        /// Updates the static DPI values when the window moves to a monitor with a different DPI,
        /// so code that reads them later sees the new scale.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            DPIX = newDpi.PixelsPerInchX;
            DPIY = newDpi.PixelsPerInchY;
            DPIXScale = newDpi.DpiScaleX;
            DPIYScale = newDpi.DpiScaleY;
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
        }
        /// <summary>
        /// Zeigt den ProgressDialog an
        /// </summary>
        /// <param name="text">Der Ladetext der im Fenster ausgegeben wird</param>
        public void ShowProgressDialog(string text)
        {
            // Runs through Dispatcher.Invoke so worker threads can call it. The caller blocks
            // until the dialog is visible and its text is set. Nothing happens if no dialog was
            // created.
            Dispatcher.Invoke(() =>
            {
                if (progressDialog != null)
                {
                    progressDialog.Show();
                    progressDialog.updateText(text);
                }
            });

        }

        /// <summary>
        /// Aktualisiert das Ladetext im ProgressDialog
        /// </summary>
        /// <param name="text">Der Text der im Fenster ausgegeben wird</param>
        public void UpdateProgressdialog(string text)
        {
            // Marshals to the UI thread like ShowProgressDialog. It only replaces the text and
            // does not show a hidden dialog.
            Dispatcher.Invoke(() =>
            {
                if (progressDialog != null)
                {
                    progressDialog.updateText(text);
                }
            });
        }

        /// <summary>
        /// Versteckt den ProgressDialog
        /// </summary>
        public async Task<bool> HideProgressdialog(int secondsTillHide = 1, bool waitAfter = true)
        {
            // The async lambda runs on the UI thread and Invoke returns its task, which is
            // awaited, so the caller resumes only after the delay, the hide and the optional
            // pause. Example: the defaults wait 1000 ms, hide, then wait 300 ms more;
            // secondsTillHide 0 hides at once. The result is always true.
            await Dispatcher.Invoke(async () =>
            {
                await Task.Delay(secondsTillHide * 1000);
                if (progressDialog != null)
                    progressDialog.Hide();
                if (waitAfter)
                    await Task.Delay(300);
            });
            return true;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // The star widths divide the space 0.75 : 1.4 : 0.85. Out of a total of 3.0 that is 25
            // %, about 47 % and about 28 % for the left, middle and right panels.
            xPanelLeft.DockWidth = new GridLength(0.75, GridUnitType.Star);
            xPanelMiddle.DockWidth = new GridLength(1.4, GridUnitType.Star);
            xPanelRight.DockWidth = new GridLength(0.85, GridUnitType.Star);
            // The layout saved on close replaces these defaults; the first start keeps them as the default layout.
            DockPlacement.LoadSettings(dockMain);
        }

        /// <summary>
        /// Async void Closing handler. The wait loop gives up after 100 rounds of 100 ms, about 10
        /// seconds. The handler then saves the list and, after a 300 ms pause, the dock layout, the
        /// window placement and the settings. Next it calls AppCenterManager.RemoveCrashFile and
        /// writes the device configuration. App.ShutdownLib comes last, after the steps that still
        /// use App.databaseManager.
        /// </summary>
        private async void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            AppCenterManager.TrackEvent("MainWindow", "Close App");
            //quick check if hopefully rendered already, otherwise wait (e.g. close app after update so fast that window is not rendered yet)
            var timeout = 100;
            while (!this.IsSourceInitialized && timeout-- > 0) await Task.Delay(100);

            if (App.ListViewer != null) App.ListViewer.Save();
            System.Threading.Thread.Sleep(300);
            if (dockMain != null)
                DockPlacement.SaveSettings(dockMain);

            if (CysaTia.Properties.Settings.Default != null)
            {
                CysaTia.Properties.Settings.Default.MainWindowPlacement = WindowPlacement.GetPlacement(this);
                CysaTia.Properties.Settings.Default.Save();
            }
            AppCenterManager.RemoveCrashFile();
            if (App.databaseManager != null)
                App.databaseManager.WriteDeviceConfig();

            App.ShutdownLib();
        }

        /// <summary>
        /// Returns the dock manager to the layout handled by DockPlacement.ResetSettings. The
        /// layout then gets saved again on close.
        /// </summary>
        public void ResetLayout()
        {
            DockPlacement.ResetSettings(this.dockMain);
        }

        /// <summary>
        /// The saved placement is applied first, and then the handle is marked as ready for
        /// MainWindow_Closing. If App.CheckIfUpdate returns false, the user sees an error and the
        /// app shuts down. Exceptions are only logged, and the window stays open.
        /// </summary>
        protected override async void OnSourceInitialized(EventArgs e)
        {
            try
            {
                base.OnSourceInitialized(e);
                WindowPlacement.SetPlacement(this, CysaTia.Properties.Settings.Default.MainWindowPlacement);

                IsSourceInitialized = true;
                // Datenbank auf neue Version erweitern
                if (!await App.CheckIfUpdate())
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Das Update wurde nicht erfolgreich abgeschlossen. Starten Sie Vellaza erneut.");
                    App.shutdownApp();
                    return;
                }

            }
            catch (Exception ex)
            {
                Tracer.LogException("MainWindow OnSourceInitialized", ex);
            }
        }

        /// <summary>
        /// Gets the View mode status.
        /// </summary>
        public enMode ViewMode
        {
            get { return _ViewMode; }
        }


        /// <summary>
        /// Switches the right panel. A request for the current mode does nothing, so each page is
        /// initialized only when the mode actually changes. Address, tag and document-type pages
        /// share the host tab tabAdressOrTags at index 1 and get a back button. The list modes use
        /// index 0, and enDefault also empties the list. The new mode is stored after the switch.
        /// </summary>
        public void SetMode(enMode mode)
        {

            if (_ViewMode == mode) return;
            switch (mode)
            {
                case enMode.enEmpty:
                    App.MainWindow!.tabPanelRight.SelectedItem = null;
                    break;
                case enMode.enAdresse:
                    App.AddressPage.Initialize();
                    App.AddressPage.EnableBackButton();
                    App.AddressPage.SelectTab(0);
                    App.MainWindow.tabAdressOrTags.Content = App.AddressPage;
                    App.MainWindow.tabPanelRight.SelectedIndex = 1;
                    break;
                case enMode.enTags:
                    App.TagsPage.Initialize();
                    App.TagsPage.EnableBackButton();
                    App.MainWindow.tabAdressOrTags.Content = App.TagsPage;
                    App.MainWindow.tabPanelRight.SelectedIndex = 1;
                    break;
                case enMode.enDokTyp:
                    App.DokTypePage.Initialize();
                    App.DokTypePage.EnableBackButton();
                    App.MainWindow.tabAdressOrTags.Content = App.DokTypePage;
                    App.MainWindow.tabPanelRight.SelectedIndex = 1;
                    break;
                case enMode.enListViewer:
                    App.MainWindow!.tabPanelRight.SelectedIndex = 0;
                    break;
                case enMode.enDefault:
                    App.ListViewer.Empty();
                    App.MainWindow.tabPanelRight.SelectedIndex = 0;
                    break;
            }
            _ViewMode = mode;
        }

        /// <summary>
        /// Deselects every tab of the right panel but leaves _ViewMode unchanged, so a later
        /// SetMode with the same mode still returns early without reselecting a tab.
        /// </summary>
        public void HidePanelRight()
        {
            App.MainWindow!.tabPanelRight.SelectedIndex = -1;
        }

        /// <summary>
        /// Loads the index fields in scan mode with the item's access key, or 0 for a null item,
        /// and switches the viewer to scan mode. A null item loads key 0 without awaiting and
        /// reports success. Otherwise the result of the awaited load is returned. The wait cursor
        /// is cleared on every path.
        /// </summary>
        public async Task<bool> ShowQueueDokument(ReturnInQueueRow? Item)
        {
            AppCenterManager.TrackEvent("MainWindow", "ShowQueueDokument");
            Mouse.OverrideCursor = Cursors.Wait;
            App.Indexinfos!.loadIndexInfosScan(Item?.AccessKey ?? 0, "");
            App.DocViewer!.SetMode(DocViewer.enMode.enScanDoc);

            if (Item == null)
            {
                App.DocViewer.loadDocument(0);
                Mouse.OverrideCursor = null;
                return true;
            }

            if (await App.DocViewer!.loadDocument(Item.AccessKey, true, true))
            {
                Mouse.OverrideCursor = null;
                return true;
            }


            Mouse.OverrideCursor = null;
            return false;
        }

        /// <summary>
        /// Shows a stored document. The viewer's mode change is awaited with Wait() on the calling
        /// thread before anything else. A null Item reuses CurrentDocInfo, which is how
        /// CancelEditAktDoc reopens the last document; if both are null, the viewer loads key 0.
        /// Index data is loaded without waiting for the document load, and the method returns true
        /// in both cases.
        /// </summary>
        public bool ShowDokument(LibFunctions.DocInfo? Item, bool animate)
        {
            AppCenterManager.TrackEvent("MainWindow", "ShowDokument");
            Mouse.OverrideCursor = Cursors.Wait;
            App.DocViewer.SetMode(DocViewer.enMode.enShowStoredDoc).Wait();
            if (Item != null) CurrentDocInfo = Item;

            if (CurrentDocInfo == null)
            {
                App.DocViewer!.loadDocument(0, animate);
                Mouse.OverrideCursor = null;
                return true;
            }

            tabPanelMiddle.SelectedItem = tabDocViewer;
            // ContinueWith runs off the UI thread, so the list updates and the cursor reset are
            // sent back through Dispatcher.InvokeAsync. t.Result does not block here because the
            // task has already finished. If loading fails, the window falls back to the recent
            // documents.
            App.DocViewer!.loadDocument(CurrentDocInfo.AccessKey, animate).ContinueWith(new System.Action<Task<bool>>((t) =>
            {
                Dispatcher.InvokeAsync(() =>
                {
                    if (t.Result)
                    {
                        App.ListViewer.SeitenTabButton.Visibility = Visibility.Visible;
                        App.ListViewer?.SetSelectedTabListeOnDemand();
                    }
                    else
                    {
                        DoVellazaFunction(VellazaFunction.LetzeDokumente);
                    }
                    Mouse.OverrideCursor = null;
                });

            }));

            App.Indexinfos!.loadIndexinfosSavedDok(CurrentDocInfo);

            return true;
        }

        /// <summary>
        /// Gives every button in the toolbar the unselected style. Items that are not buttons are
        /// skipped.
        /// </summary>
        public void ClearButtonStyles()
        {
            foreach (var item in StackPanelWindows.Items)
            {
                if (item is Button btn)
                    btn.Style = UIStyles.MainToolbarButtonStyle(false);
            }
        }

        /// <summary>
        /// Central dispatcher for the window's functions. Each call first cancels a running search.
        /// Example: Suchen initializes the search page, runs Empty to clear the panels, then
        /// selects the search tab. Nested Empty calls are not awaited, but that branch has no
        /// await, so it finishes before the caller goes on; its activeFunction write is then
        /// overwritten by the outer function. Returns false when a scan or a viewer mode change
        /// fails, and true otherwise.
        /// </summary>
        public async Task<bool> DoVellazaFunction(VellazaFunction function, bool clearButtonStyles = false, bool toolbarClick = true)
        {
            Tracer.Info(string.Format("+++ DoVellazaFunction {0} Indexinfos:{1}, Docviewer:{2}, MainWindows:{3}, ListViewer:{4}", function, App.Indexinfos?.Mode, App.DocViewer?.GetMode(), _ViewMode, App.ListViewer?.GetMode()));
            SearchHandler.CancelSearch();

            switch (function)
            {
                case VellazaFunction.Empty:
                    {
                        if (clearButtonStyles)
                            ClearButtonStyles();
                        tabPanelLeft.SelectedIndex = -1;
                        tabPanelRight.SelectedIndex = -1;
                        tabPanelMiddle.SelectedIndex = -1;
                        App.DocViewer?.SetMode(DocViewer.enMode.enEmpty);
                        SetMode(enMode.enEmpty);
                        CurrentDocInfo = null;
                        break;
                    }

                // Like Empty, but it keeps the viewer and CurrentDocInfo and enables the toolbar
                // again.
                case VellazaFunction.Default:
                    {
                        if (clearButtonStyles)
                            ClearButtonStyles();
                        tabPanelLeft.SelectedIndex = -1;
                        tabPanelRight.SelectedIndex = -1;
                        tabPanelMiddle.SelectedIndex = -1;
                        EnableMainToolbar(true);
                        SetMode(enMode.enEmpty);
                        break;
                    }


                // Same list setup as LetzeDokumente with the recent-documents button highlighted,
                // but it neither enables the toolbar nor clears CurrentDocInfo or the viewer.
                // ShowLast is called with 50.
                case VellazaFunction.Startup:
                    {
                        LetzteDokTab.Style = UIStyles.MainToolbarButtonStyle(true);
                        tabPanelLeft.SelectedIndex = -1;
                        tabPanelRight.SelectedItem = tabListViewer;
                        tabPanelMiddle.SelectedIndex = -1;
                        App.ListViewer.Initialize();
                        await App.ListViewer.ShowLast(50);
                        break;
                    }
                case VellazaFunction.LetzeDokumente:
                    {
                        AppCenterManager.TrackEvent("Opened_InboxPage");
                        CurrentDocInfo = null;
                        EnableMainToolbar(true);
                        if (clearButtonStyles)
                            ClearButtonStyles();
                        LetzteDokTab.Style = UIStyles.MainToolbarButtonStyle(true);
                        tabPanelLeft.SelectedIndex = -1;
                        tabPanelRight.SelectedItem = tabListViewer;
                        tabPanelMiddle.SelectedIndex = -1;
                        App.DocViewer.SetMode(DocViewer.enMode.enEmpty);
                        App.ListViewer.Initialize();
                        await App.ListViewer.ShowLast(50);

                        break;
                    }
                // Without a cloud, the user gets an explanation and the panels stay empty. With a
                // cloud, it asks for a sync and waits for updateSyncState behind a progress
                // dialog. A failed sync is reported, but the existing queue is still shown. The
                // toolbar stays disabled while queue entries are shown and is enabled again only
                // when ShowQueue returns false.
                case VellazaFunction.Eingang:
                    {
                        AppCenterManager.TrackEvent("Opened_EingangPage");
                        DoVellazaFunction(VellazaFunction.Empty);
                        if (App.databaseManager!.AktCloudProvider.Type == LibFunctions.CloudProvider.ProviderTypes.NoCloud)
                        {
                            await AlertHandler.ShowInfo("Über die Funktion \"Eingang\" können Sie Dokumente abrufen, die Sie mit der Vellaza App auf einem mobilen Gerät mit der entsprechenden Funktion \"Windows Eingang scannen\" gescannt haben. Dabei wird das Eingeben der Indexinformationen übersprungen, um die Effizienz zu steigern. Die Dokumente können dann hier zu einem späteren Zeitpunkt weiter verarbeitet werden.\n\nHierzu müssen die beiden Geräte mit der gleichen Cloud verbunden sein. Dieser PC ist jedoch aktuell mit keiner Cloud verbunden.\n\nVerbinden Sie also diesen PC und mindestens ein mobiles Gerät mit der gleichen Cloud, um die Funktion \"Eingang\" zu nutzen.\n\nEine Cloud können Sie über die Einstellungen einrichten.", true);
                            DoVellazaFunction(VellazaFunction.Empty);
                            if (clearButtonStyles)
                                ClearButtonStyles();


                        }
                        else
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            EnableMainToolbar(false);
                            // Subtracting one second means a sync recorded within the second
                            // before this request also counts as newer than the threshold.
                            lastSyncDateTime = DateTime.Now;
                            lastSyncDateTime = lastSyncDateTime - TimeSpan.FromSeconds(1);
                            App.databaseManager.doNowSync = LibFunctions.DatabaseManager.enSyncState.SyncStart;
                            Vellaza.ProgressDialog pd = new Vellaza.ProgressDialog("Lade Eingangsdokumente ...", 0);
                            pd.Show();
                            var rc = await updateSyncState(false);
                            await pd.Hide();
                            if (!rc)
                            {
                                await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Der Eingang konnte nicht aktualisiert werden.\n\n" + App.workerCloud.sAktStatus);
                            }
                            if (!App.ListViewer.ShowQueue())
                            {
                                EnableMainToolbar(true);
                            }
                            else
                            {
                                App.DocViewer.SetMode(DocViewer.enMode.enScanDoc);
                                tabPanelMiddle.SelectedIndex = 0;
                            }
                            App.ListViewer.AddStampListPagesOnDemand();
                            App.MainWindow!.tabPanelRight.SelectedIndex = 0;
                            Mouse.OverrideCursor = null;
                        }
                        break;
                    }

                // ScanningStartup first decides what happens to cached pages; when it returns
                // false, no scan runs and true is reported. Unless a document is being edited, the
                // index, viewer and page stack are reset for a new document. Editing stays
                // disabled while ScanStapel runs. If scanning fails, the toolbar comes back and
                // the recent documents are shown.
                case VellazaFunction.Scannen:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "Scannen");
                        App.imageManager.StartAufnahme();
                        if (!await ScanningStartup())
                        {
                            return true;
                        }
                        if (App.DocViewer.GetMode() != DocViewer.enMode.enEditDoc)
                        {
                            CurrentDocInfo = null;
                            App.Indexinfos.Initialize();
                            App.Indexinfos!.loadIndexInfosScan(0, "");
                            App.DocViewer.Initialize();
                            App.DocViewer.SetMode(DocViewer.enMode.enScanDoc);
                            tabPanelMiddle.SelectedIndex = 0;
                            App.MainWindow!.tabPanelRight.SelectedIndex = 0;
                            App.ListViewer.ShowScanstapel(false);
                        }
                        Mouse.OverrideCursor = null;
                        App.Indexinfos.DisableEditingPossibilities();
                        if (await App.scanner.ScanStapel() == false)
                        {
                            EnableMainToolbar(true);
                            DoVellazaFunction(VellazaFunction.LetzeDokumente);
                            App.Indexinfos.EnableEditingPossibilities();
                            return false;
                        }
                        // Empty-page detection runs only after WaitForOCR has returned.
                        await App.Indexinfos.WaitForOCR();
                        // Only when the active capture template has m_EmptyPageDetection set to 1.
                        // A result of 0 from RemoveEmptyPages is logged as an error, and a result
                        // of 2 moves to page 1 and refreshes the stack; other values change
                        // nothing here.
                        if (App.scanner.AktCaptureTemplate().m_EmptyPageDetection == 1)
                        {
                            var rc = App.imageManager.RemoveEmptyPages();
                            if (rc == 0)
                            {
                                Tracer.Error("Scan Error RemoveEmptyPages");
                            }

                            if (rc == 2)
                            {
                                App.imageManager.GoToPage(1);
                                App.ListViewer.RefreshScanstapel();
                            }
                        }
                        App.Indexinfos.EnableEditingPossibilities();
                        break;
                    }
                // Adds scanned pages to the open document, without the ScanningStartup check and
                // without the reset. After empty-page removal it stays on the current page instead
                // of jumping to page 1.
                case VellazaFunction.AddPageScan:
                    {
                        App.Indexinfos.DisableEditingPossibilities();
                        if (await App.scanner.ScanStapel() == false)
                        {
                            App.Indexinfos.EnableEditingPossibilities();
                            return false;
                        }
                        await App.Indexinfos.WaitForOCR();
                        if (App.scanner.AktCaptureTemplate().m_EmptyPageDetection == 1)
                        {
                            var rc = App.imageManager.RemoveEmptyPages();
                            if (rc == 2)
                            {
                                App.imageManager.GoToPage(App.imageManager.nAktPage());
                                App.ListViewer.RefreshScanstapel();
                            }
                        }
                        App.Indexinfos.EnableEditingPossibilities();
                        break;
                    }

                // With toolbarClick false, a caller can open the file dialog without restarting
                // StartAufnahme. FileOpen starts StoreFileList without awaiting it, so this branch
                // returns before the import finishes.
                case VellazaFunction.Import:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "Import");
                        if (toolbarClick)
                            App.imageManager.StartAufnahme();
                        FileOpen();
                        break;
                    }

                // Like Suchen, Dokumententypen and Adressen, it initializes its page and runs
                // Empty, then selects its left tab. The selection has to come after Empty, because
                // Empty clears the left panel.
                case VellazaFunction.Schlagwoerter:
                    {
                        AppCenterManager.TrackEvent("Opened_TagsPage");
                        App.TagsPage.Initialize();
                        DoVellazaFunction(VellazaFunction.Empty);
                        tabPanelLeft.SelectedItem = tabTags;
                        break;
                    }

                case VellazaFunction.Suchen:
                    {
                        AppCenterManager.TrackEvent("Opened_SuchePage");
                        App.SearchPage.Initialize();
                        DoVellazaFunction(VellazaFunction.Empty);
                        tabPanelLeft.SelectedItem = tabSearch;
                        break;
                    }

                case VellazaFunction.Dokumententypen:
                    {
                        AppCenterManager.TrackEvent("Opened_DokumententypenPage");
                        App.DokTypePage.Initialize();
                        DoVellazaFunction(VellazaFunction.Empty);
                        tabPanelLeft.SelectedItem = tabDokTyp;
                        break;
                    }

                // Opens the address page in the left panel on its first tab with the bottom
                // toolbar. SetMode(enAdresse) instead shows it in the right panel with a back
                // button.
                case VellazaFunction.Adressen:
                    {
                        AppCenterManager.TrackEvent("Opened_PartnerstammPage");
                        App.AddressPage.Initialize();
                        DoVellazaFunction(VellazaFunction.Empty);
                        App.AddressPage.SelectTab(0);
                        tabPanelLeft.SelectedItem = tabAddress;
                        App.AddressPage.ShowBottomToolbar(true);
                        break;
                    }

                case VellazaFunction.Einstellungen:
                    {
                        AppCenterManager.TrackEvent("Opened_SettingPage");
                        DoVellazaFunction(VellazaFunction.Empty);
                        App.SettingsPage.Initialize();
                        tabPanelLeft.SelectedItem = tabSettings;
                        break;
                    }

                // Builds the Mehr menu when it is opened. The version header falls back to "0"
                // when the assembly has no version. The sync entry appears only with a cloud.
                // updateSyncState is not awaited, so the menu opens at once and the header updates
                // later.
                case VellazaFunction.Mehr:
                    {
                        VersionInfo.Header = "Vellaza Version " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0");
                        if (App.databaseManager!.AktCloudProvider.Type != LibFunctions.CloudProvider.ProviderTypes.NoCloud)
                        {
                            SyncMenuItem.Visibility = Visibility.Visible;
                            updateSyncState();
                        }
                        else
                            SyncMenuItem.Visibility = Visibility.Collapsed;


                        MehrTab.ContextMenu.IsOpen = true;
                        break;
                    }

                // Switches a stored document to editing: the right panel shows the list, and the
                // page stack is shown with drag and drop enabled. The index fields are reloaded
                // for updating only after the viewer has accepted edit mode.
                case VellazaFunction.StartEditAktDoc:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "StartEditAktDoc");
                        Mouse.OverrideCursor = Cursors.Wait;

                        App.MainWindow.SetMode(enMode.enListViewer);
                        App.ListViewer.ShowScanstapel(false);
                        App.ListViewer.AllowDragDrop(true);

                        if (!await App.DocViewer.SetMode(DocViewer.enMode.enEditDoc))
                        {
                            Mouse.OverrideCursor = null;
                            return false;
                        }

                        await Task.Delay(100);

                        App.Indexinfos!.loadIndexInfosUpdate();


                        Mouse.OverrideCursor = null;
                        break;
                    }

                // Leaves editing and shows the stored document again. This relies on
                // CurrentDocInfo still holding the edited document; if it is null, ShowDokument
                // loads key 0.
                case VellazaFunction.CancelEditAktDoc:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "CancelEditAktDoc");
                        Mouse.OverrideCursor = Cursors.Wait;
                        App.ListViewer.AllowDragDrop(false);
                        App.DocViewer!.SetMode(DocViewer.enMode.enShowStoredDoc);
                        App.ListViewer!.ShowTrefferliste();
                        ShowDokument(CurrentDocInfo, false);
                        tabPanelRight.SelectedItem = tabListViewer;
                        Mouse.OverrideCursor = null;
                        break;
                    }
                // Makes a read-only scanned document editable. The toolbar state is saved first,
                // so a refused mode change can restore it. On success, the toolbar stays disabled
                // and the edit button is hidden.
                case VellazaFunction.StartEditReadOnlyDoc:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "StartEditReadOnlyDoc");
                        bool toolbarWasEnabled = StackPanelWindows.IsEnabled;
                        EnableMainToolbar(false);

                        Mouse.OverrideCursor = Cursors.Wait;

                        if (!await App.DocViewer.SetMode(DocViewer.enMode.enEditScannedReadOnlyDoc))
                        {
                            EnableMainToolbar(toolbarWasEnabled);
                            Mouse.OverrideCursor = null;
                            return false;
                        }

                        App.Indexinfos.ShowEditButton(false);
                        App.ListViewer.AllowDragDrop(true);

                        Mouse.OverrideCursor = null;
                        break;
                    }
                // If SettingsEditReadOnlyPDF returns -1, this stops with false before anything
                // changes. StoreFileList checks the same setting in the same way.
                case VellazaFunction.StartEditPDF:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "StartEditPDF");
                        if (Vellaza.SettingsManager.GetIntValue(Vellaza.SettingsDialogData.enTyp.SettingsEditReadOnlyPDF) == -1)
                        {
                            return false;
                        }
                        Mouse.OverrideCursor = Cursors.Wait;
                        App.ListViewer.ShowScanstapel(false);
                        if (!await App.DocViewer.SetMode(DocViewer.enMode.enEditStoredPDF))
                        {
                            Mouse.OverrideCursor = null;
                            return false;
                        }
                        App.ListViewer.AllowDragDrop(true);
                        App.Indexinfos.loadIndexInfosUpdate();
                        Mouse.OverrideCursor = null;
                        break;
                    }



                // currentFileName is passed to the index fields before ClearCurrentFileName runs,
                // so the next drop does not inherit the name. All three panels then show index,
                // viewer and page stack.
                case VellazaFunction.DragDropNew:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "DragDropNew");
                        CurrentDocInfo = null;
                        App.Indexinfos.loadIndexInfosScan(0, currentFileName);

                        ClearCurrentFileName();
                        App.DocViewer!.SetMode(DocViewer.enMode.enScanDoc);
                        App.MainWindow!.tabPanelLeft.SelectedItem = tabIndexinfos;
                        App.MainWindow!.tabPanelMiddle.SelectedItem = tabDocViewer;
                        App.MainWindow!.tabPanelRight.SelectedItem = tabListViewer;
                        App.ListViewer.ShowScanstapel(false);
                        break;
                    }
                // Same panel setup as DragDropNew after StartAufnahme, but the index fields are
                // not loaded and no file name is passed.
                case VellazaFunction.FolderImport:
                    {
                        AppCenterManager.TrackEvent("Opened_FolderImportPage");
                        App.imageManager.StartAufnahme();
                        CurrentDocInfo = null;

                        App.DocViewer!.SetMode(DocViewer.enMode.enScanDoc);
                        App.MainWindow!.tabPanelLeft.SelectedItem = tabIndexinfos;
                        App.MainWindow!.tabPanelMiddle.SelectedItem = tabDocViewer;
                        App.MainWindow!.tabPanelRight.SelectedItem = tabListViewer;
                        App.ListViewer.ShowScanstapel(false);
                        break;
                    }
                // Like DragDropNew, but the viewer opens in read-only scan mode with the edit
                // button shown and drag and drop turned off; StartEditReadOnlyDoc reverses these
                // settings later.
                case VellazaFunction.DragDropNewPDF:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "DragDropNewPDF");
                        CurrentDocInfo = null;
                        App.Indexinfos.loadIndexInfosScan(0, currentFileName);
                        ClearCurrentFileName();
                        App.Indexinfos.ShowEditButton(true);
                        App.DocViewer.SetMode(DocViewer.enMode.enScanReadOnlyDoc);
                        App.MainWindow!.tabPanelLeft.SelectedItem = tabIndexinfos;
                        App.MainWindow!.tabPanelMiddle.SelectedItem = tabDocViewer;
                        App.MainWindow!.tabPanelRight.SelectedItem = tabListViewer;
                        App.ListViewer.ShowScanstapel(false);
                        App.ListViewer.AllowDragDrop(false);
                        break;
                    }
                // The edit mode depends on the cached document's format: PDF goes to
                // enEditStoredPDF, everything else to enEditDoc. The index fields are reloaded for
                // updating only when imageManager.isEditingPages is set.
                case VellazaFunction.DragDropAdd:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "DragDropAdd");
                        Mouse.OverrideCursor = Cursors.Wait;
                        App.ListViewer.ShowScanstapel(false);
                        App.Indexinfos.Initialize();
                        App.MainWindow!.tabPanelLeft.SelectedItem = tabIndexinfos;
                        App.MainWindow!.tabPanelMiddle.SelectedItem = tabDocViewer;
                        App.MainWindow!.tabPanelRight.SelectedItem = tabListViewer;

                        if (!await App.DocViewer.SetMode(App.imageManager!.AktDocFormat() == ImageManager.DocFormat.PDF ? DocViewer.enMode.enEditStoredPDF : DocViewer.enMode.enEditDoc))
                        {
                            Mouse.OverrideCursor = null;
                            return false;
                        }
                        if (App.imageManager.isEditingPages)
                        {
                            App.Indexinfos.loadIndexInfosUpdate();
                        }
                        Mouse.OverrideCursor = null;
                        break;
                    }
                // The viewer reloads its edit image right after deletion, so it does not keep
                // showing a page that was removed.
                case VellazaFunction.DeleteSelectedPages:
                    {
                        AppCenterManager.TrackEvent("MainWindow", "DeleteSelectedPages");

                        App.ListViewer.stampListPages.DeleteSelectedPages();

                        App.DocViewer.LoadEditImage(false);
                        break;
                    }
                // Like Lizenz, it clears the panels through Empty first and then initializes its
                // page and selects its left tab.
                case VellazaFunction.StatusPage:
                    {
                        AppCenterManager.TrackEvent("Opened_StatusPage");
                        DoVellazaFunction(VellazaFunction.Empty);
                        App.StatusPage.Initialize();
                        App.MainWindow.tabPanelLeft.SelectedItem = tabStatus;
                        break;
                    }
                case VellazaFunction.Lizenz:
                    {
                        AppCenterManager.TrackEvent("Opened_LizenzPage");
                        DoVellazaFunction(VellazaFunction.Empty);
                        App.LizenzPage.Initialize();
                        App.MainWindow.tabPanelLeft.SelectedItem = tabLizenz;
                        break;
                    }
                // Opens in the middle panel rather than the left. Empty clears the middle panel
                // first, so the Ausgaben tab must be selected after it.
                case VellazaFunction.Ausgaben:
                    {
                        DoVellazaFunction(VellazaFunction.Empty);
                        App.AusgabenPage.Initialize();
                        App.MainWindow.tabPanelMiddle.SelectedItem = tabAusgaben;
                        break;
                    }


            }
            // Reached only by branches that did not return early.
            activeFunction = function;
            return true;

        }

        /// <summary>
        /// Enables or disables the toolbar and the search box together. SearchBar may not be set
        /// yet, so it is looked up by name in the visual tree and kept in the field. Exceptions are
        /// only logged.
        /// </summary>
        public void EnableMainToolbar(bool enable)
        {
            try
            {
                StackPanelWindows.IsEnabled = enable;
                if (SearchBar == null)
                {
                    SearchBar = VisualTreeHelperEx.FindDescendantByName(this, "SearchBar") as AutoComplete;
                }
                if (SearchBar != null)
                {
                    SearchBar.IsEnabled = enable;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("MainWindow EnableMainToolbar", ex);
            }
        }

        /// <summary>
        /// Spins the sync icon at 1.5 times its size, one turn per 600 ms, until the token is
        /// canceled. The token is checked every 100 ms. Starting the animation again with BeginTime
        /// null removes it, which stops the spin. Callers do not wait for this async void method.
        /// </summary>
        private async void RotateSyncFab(CancellationToken cancellation)
        {
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(600));
            var rotate = new RotateTransform();
            var scale = new ScaleTransform();
            scale.ScaleX = scale.ScaleY = 1.5;
            var group = new TransformGroup();
            group.Children.Add(rotate);
            group.Children.Add(scale);
            SyncMenuItemImage.RenderTransform = group;
            SyncMenuItemImage.RenderTransformOrigin = new Point(0.5, 0.5);
            anim.RepeatBehavior = RepeatBehavior.Forever;
            rotate.BeginAnimation(RotateTransform.AngleProperty, anim);

            while (!cancellation.IsCancellationRequested)
            {
                await Task.Delay(100);
            }
            anim.BeginTime = null;
            rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        /// <summary>
        /// Polls on a pool thread every 3 s while the last sync is not later than lastSyncDateTime
        /// and the state is still SyncActive or SyncStart. SyncError puts the worker status in the
        /// header and returns false. On an auth error or SyncErrorUmgezogen, cloud access is
        /// checked, and if that succeeds the method restarts itself with SyncStart. Without a cloud
        /// it returns true.
        /// </summary>
        private async Task<bool> updateSyncState(bool clickedFromMehrMenu = false)
        {
            if (syncIsRunning) return false;
            int exceptionPos = 0;
            try
            {
                syncIsRunning = true;
                if (App.databaseManager.AktCloudProvider.Type != LibFunctions.CloudProvider.ProviderTypes.NoCloud)
                {
                    // An error left over from an earlier run becomes SyncErrorWait, so it is not
                    // reported again as this run's result.
                    if (App.databaseManager.doNowSync == LibFunctions.DatabaseManager.enSyncState.SyncError) App.databaseManager.doNowSync = LibFunctions.DatabaseManager.enSyncState.SyncErrorWait;

                    CancellationTokenSource cancelRotateSource = new();
                    var cancelRotate = cancelRotateSource.Token;
                    RotateSyncFab(cancelRotate);
                    await Task.Run(async () =>
                    {
                        do
                        {
                            exceptionPos = 1;
                            status = App.databaseManager.GetStatusData(0);
                            // Example: with a threshold of 10:00:04 and a last sync at 10:00:03,
                            // the loop sleeps 3 s and polls again as long as the state stays
                            // Active or Start. A last sync at 10:00:06 ends the loop at once.
                            if (status.m_tLastSync <= lastSyncDateTime)
                                await Task.Delay(3000);
                        } while ((status.m_tLastSync <= lastSyncDateTime) && (App.databaseManager.doNowSync == LibFunctions.DatabaseManager.enSyncState.SyncActive || App.databaseManager.doNowSync == LibFunctions.DatabaseManager.enSyncState.SyncStart));

                        exceptionPos = 2;
                        status = App.databaseManager.GetStatusData(0);
                    });
                    exceptionPos = 3;

                    cancelRotateSource.Cancel();
                    if (App.databaseManager.doNowSync == LibFunctions.DatabaseManager.enSyncState.SyncError)
                    {
                        exceptionPos = 4;
                        SyncMenuItem.Header = App.workerCloud.sAktStatus;
                        syncIsRunning = false;
                        return false;
                    }
                    exceptionPos = 5;
                    if (App.databaseManager.doNowSync == LibFunctions.DatabaseManager.enSyncState.SyncErrorNoAuth || App.databaseManager.doNowSync == LibFunctions.DatabaseManager.enSyncState.SyncErrorUmgezogen)
                    {
                        if (App.databaseManager.doNowSync == LibFunctions.DatabaseManager.enSyncState.SyncErrorUmgezogen)
                            SyncMenuItem.Header = "Cloud " + App.workerCloud.sAktStatus;
                        else
                            SyncMenuItem.Header = "Cloud-Zugangsdaten ungültig.";
                        // The guard is released before CheckCloudAccess so that the recursive call
                        // below can pass it.
                        syncIsRunning = false;
                        exceptionPos = 6;
                        if (!await App.databaseManager.CheckCloudAccess(DatabaseManager.enCheckCloudAccessMode.fromManualSync))
                        {
                            return false;
                        }
                        exceptionPos = 7;
                        App.databaseManager.doNowSync = LibFunctions.DatabaseManager.enSyncState.SyncStart;
                        return await updateSyncState(clickedFromMehrMenu);
                    }
                    exceptionPos = 8;
                    // A last-sync year of 1970 is shown as "not yet synchronized". Otherwise a
                    // sync on 5 March at 14:07 reads "Letzte Synchronisierung 5.3. 14:07", with
                    // the time in the culture's short format.
                    if (status.m_tLastSync.Year != 1970)
                        SyncMenuItem.Header = "Letzte Synchronisierung " + status.m_tLastSync.Day.ToString() + "." + status.m_tLastSync.Month.ToString() + ". " + status.m_tLastSync.ToShortTimeString();
                    else
                        SyncMenuItem.Header = "Noch nicht synchronisiert.";
                    syncIsRunning = false;
                    // Only a manual sync from the menu refreshes the recent-documents list or the
                    // cloud info on the settings page, and only while that tab is selected.
                    if (clickedFromMehrMenu)
                    {
                        exceptionPos = 9;
                        if (tabPanelRight.SelectedItem == tabListViewer)
                        {
                            DoVellazaFunction(VellazaFunction.LetzeDokumente);
                        }
                        if (tabPanelLeft.SelectedItem == tabSettings)
                        {
                            App.SettingsPage.LoadCloudInfo();
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                syncIsRunning = false;
                // The value returned by Tracer.LogException becomes the result. exceptionPos tells
                // the log which step failed.
                return Tracer.LogException("MainWindow updateSyncState exceptionpos:" + exceptionPos.ToString(), ex);
            }
            syncIsRunning = false;
            return true;
        }

        /// <summary>
        /// Dispatches Mehr menu clicks by the clicked item's Tag string; unknown tags do nothing.
        /// Some entries close the menu themselves, others leave it open. Because the method is
        /// async void, awaited dialogs finish after the click event has returned.
        /// </summary>
        private async void MehrMenu_Click(object sender, RoutedEventArgs e)
        {
            var source = e.Source as MenuItem;
            if (source == null)
                return;
            var commands = source.Tag as string;

            switch (commands)
            {
                case "FolderImport":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "FolderImport");
                        App.Indexinfos.LoadIndexinfosFolderImport();
                        MehrTab.ContextMenu.IsOpen = false;
                        break;
                    }
                case "FileeeImport":
                    {
                        // Checks a Fileee export (fileee-export.csv and .zip in one folder) and lists
                        // the titles without a file in fileee-export.log there.
                        AppCenterManager.TrackEvent("MehrPage", "FileeeImport");
                        MehrTab.ContextMenu.IsOpen = false;
                        // The importer is created only if the folder dialog returns OK. The log is
                        // written only when both the CSV and the zip opened, and any exception
                        // counts as failure.
                        System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog() { Description = "Wählen Sie den Ordner mit fileee-export.csv und fileee-export.zip aus." };
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                            break;
                        CysaTia.Classes.FileeeImporter fileeeImporter = new CysaTia.Classes.FileeeImporter(dialog.SelectedPath);
                        bool bFileeeOk = false;
                        try
                        {
                            bFileeeOk = fileeeImporter.OpenCSV() && fileeeImporter.OpenZip();
                            if (bFileeeOk)
                                fileeeImporter.WriteProtokoll();
                        }
                        catch (Exception ex)
                        {
                            Tracer.LogException("MainWindow MehrMenu_Click FileeeImport", ex);
                        }
                        if (bFileeeOk)
                            await AlertHandler.ShowInfo($"Der Fileee-Export ist geprüft. Titel ohne Datei stehen in {dialog.SelectedPath}\\fileee-export.log.", true);
                        else
                            await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Der Fileee-Export konnte nicht gelesen werden. Der Ordner muss fileee-export.csv und fileee-export.zip enthalten.", "FileeeImport failed " + dialog.SelectedPath);
                        break;
                    }
                case "Klimaschutz":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Klimaschutz");
                        ShowKlimaSchutz();
                        MehrTab.ContextMenu.IsOpen = false;
                        break;
                    }
                case "Ausgaben":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Ausgaben");
                        await DoVellazaFunction(VellazaFunction.Ausgaben);
                        MehrTab.ContextMenu.IsOpen = false;
                        break;
                    }
                // Help, Wishes and the entries below that open fixed pages in the default browser
                // through ShellExecuter.ShowBrowser. They leave the menu open.
                case "Help":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Help");
                        ShellExecuter.ShowBrowser("https://www.vellaza.example/Helpcenter/Vellaza-for-Windows");
                        break;
                    }
                case "Wishes":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Wishes");
                        ShellExecuter.ShowBrowser("https://support.vellaza.example/hc/de/community/topics/360000593579-W%C3%BCnsche-Ideen-Windows-Desktop");
                        break;
                    }
                case "Recommend":
                    {
                        {
                            // Records an anonymous action on a pool thread without waiting for it,
                            // and only logs failures. It then closes the menu, waits 300 ms and
                            // resets the cursor before handing a prepared subject and text to
                            // MAPIMail.Send without attachments.
                            Mouse.OverrideCursor = Cursors.Wait;
                            AppCenterManager.TrackEvent("MehrPage", "Recommend");
                            Task.Run(() =>
                            {
                                try
                                {
                                    UserConnectService.UserConnectService userConnectService = new UserConnectService.UserConnectService();
                                    userConnectService.AddAnonymActionEntry(0, 1, 301, "", "", "");
                                }
                                catch (Exception ex)
                                {
                                    Tracer.LogException("MainWindows MehrMenu_Click Recommend AddAnonymActionEntry", ex);
                                }
                            });

                            MehrTab.ContextMenu.IsOpen = false;
                            await Task.Delay(300);
                            Mouse.OverrideCursor = null;

                            MAPIMail MAPIMail = new MAPIMail();
                            MAPIMail.Send("Du bist immer auf der Suche nach deinen Dokumenten?", "Ich organisiere meine Dokumente jetzt digital mit Vellaza. Probiere es doch auch mal aus:\nhttps://www.vellaza.example/CysaTia?src=300", "", "", new List<string>());
                            break;
                        }
                    }
                case "Facebook":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Facebook");
                        ShellExecuter.ShowBrowser("https://www.facebook.com/Vellaza/");
                        break;
                    }
                case "Datenschutz":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Datenschutz");
                        ShellExecuter.ShowBrowser("https://www.vellaza.example/Datenschutz");
                        break;
                    }
                case "Einfuehrung":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Einfuehrung");
                        ShellExecuter.ShowBrowser("https://www.vellaza.example/Helpcenter/Vellaza-for-Windows/Erste-Schritte/Erste-Schritte");
                        break;
                    }
                case "Lizenz":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Lizenz");
                        DoVellazaFunction(VellazaFunction.Lizenz);
                        break;
                    }
                case "Status":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Status");
                        DoVellazaFunction(VellazaFunction.StatusPage);
                        break;
                    }
                // Closes the menu and waits 300 ms so the menu is gone before the modal support
                // request dialog opens.
                case "SendTrace":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "SendTrace");
                        MehrTab.ContextMenu.IsOpen = false;
                        await Task.Delay(300);

                        SupportRequest SupportDialog = new SupportRequest(false);
                        SupportDialog.ShowDialog();
                        break;
                    }
                case "CheckUpdate":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "CheckUpdate");
                        App.CheckForUpdate(false, false);
                        break;
                    }
                // Writes each history row to the trace as tab-separated fields. A row whose
                // m_AnlageDateTime equals DateTime.MinValue ends the loop. Nothing is logged when
                // OpenHistory fails.
                case "Dump History":
                    {
                        if (App.databaseManager.OpenHistory())
                        {
                            for (; ; )
                            {
                                var hist = App.databaseManager.FetchNextHistoryRow();
                                if (hist.m_AnlageDateTime == DateTime.MinValue)
                                    break;
                                Tracer.Info(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", hist.m_Sequenz, hist.m_AnlageDateTime.ToString(), hist.m_sDevice, hist.m_ObjectType, hist.m_ChangeType, hist.m_AccessKey, hist.m_sData));
                            }
                        }
                        break;
                    }
                // Shows a busy header, sets the threshold one second back and requests SyncStart.
                // It then waits for updateSyncState with the menu flag set, so the visible list or
                // settings page is refreshed.
                case "Sync":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "Sync");
                        Tracer.Info("Manual Sync");
                        SyncMenuItem.Header = "Wird synchronisiert ...";
                        lastSyncDateTime = DateTime.Now;
                        lastSyncDateTime = lastSyncDateTime - TimeSpan.FromSeconds(1);
                        App.databaseManager.doNowSync = LibFunctions.DatabaseManager.enSyncState.SyncStart;
                        await updateSyncState(true);
                        break;
                    }

                case "Paste Clipboard":
                    {
                        // DoClipboardPaste is not awaited, so the menu handler returns while the
                        // paste continues.
                        DoClipboardPaste();
                        break;
                    }

                case "VersionInfo":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "VersionInfo");
                        // Ten clicks within one opening of the menu open the support dialog.
                        // MehrMenu_Closed resets the counter, and it is reset again after the
                        // dialog closes.
                        countBetaClick++;
                        if (countBetaClick == 10)
                        {
                            SupportDialog SupportDialog = new SupportDialog(false);
                            SupportDialog.ShowDialog();
                            countBetaClick = 0;

                        }
                        break;
                    }
                case "LoadEmails":
                    {
                        // EmailFetcher.FetchEmailAttachments runs synchronously on the UI thread.
                        EmailFetcher fetcher = new EmailFetcher();
                        fetcher.FetchEmailAttachments();
                        break;
                    }
                case "ReleaseNotes":
                    {
                        AppCenterManager.TrackEvent("MehrPage", "ReleaseNotes");
                        ShellExecuter.ShowBrowser("https://www.vellaza.example/releasenotes");
                        break;
                    }
            }
        }

        /// <summary>
        /// Opens a web page in a new browser tab of the middle panel, with the URL-encoded
        /// gamification ident in the query. Each call adds another tab and deselects the left and
        /// right panels.
        /// </summary>
        private void ShowKlimaSchutz()
        {
            var sGamificationIdent = App.databaseManager.GamificationIdent();

            ExtendedBrowser browser = new()
            {
                Source = new Uri("https://www.vellaza.example/AppPages/Baeume?ID=" + System.Net.WebUtility.UrlEncode(sGamificationIdent))
            };
            browser.NavigationCompleted += async (sender, e) =>
            {
                // When a navigation reaches an address containing OpCode=Register, the account is
                // registered unless the database already marks it active, in which case an error
                // is logged. In both cases the browser then moves on to the registered view.
                if (e.Uri != null && e.Uri.ToString().Contains("OpCode=Register"))
                {
                    //Endpunkt wird aufgerufen, also Server schon geantwortet hat, deshalb ist Gamification aktiv, egal wie der Registrierungsvorgang ausging.
                    //Das wird in DB gehalten und später wieder ausgewertet.
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    Vellaza.AppCenterManager.TrackEvent("Gamification", "registered");
                    if (!App.databaseManager.bGamificationActive())
                    {
                        Tracer.Info("Gamification registrieren " + e.Uri.AbsoluteUri);
                        await App.databaseManager.RegisterGamificationAccount(CysaTia.UserConnectService.GamificationAccountTyp.Anonym, "");
                    }
                    else
                        Tracer.Error("Gamification " + sGamificationIdent + " ist bereits registriert. " + e.Uri.AbsoluteUri);
                    browser.Navigate(new Uri("https://www.vellaza.example/AppPages/Baeume?OpCode=LoadRegistered&ID=" + System.Net.WebUtility.UrlEncode(sGamificationIdent)));
                    Mouse.OverrideCursor = null;
                }
            };

            tabPanelLeft.SelectedIndex = -1;
            tabPanelRight.SelectedIndex = -1;
            tabPanelMiddle.Items.Add(browser);
            tabPanelMiddle.SelectedItem = browser;
        }

        public void showSnackbar(string text, string action = "OK")
        {
            // Messages queue behind each other and each shows for the queue's 2000 ms. The action
            // button turns the snackbar off.
            snackbarMessageQueue.Enqueue(text, action, () => snackbar.IsActive = false);
        }

        public void showConstantSnackbar(string text)
        {
            // Bypasses the queue: the message stays until hideConstantSnackbar turns the snackbar
            // off.
            MaterialDesignThemes.Wpf.SnackbarMessage message = new();
            message.Content = text;
            snackbar.Message = message;
            snackbar.IsActive = true;
        }

        public void hideConstantSnackbar()
        {
            snackbar.IsActive = false;
        }

        private void StackPanelWindows_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on anything other than a button are ignored. All buttons are reset before the
            // clicked one is highlighted.
            var btn = e.Source as Button;
            if (btn == null)
                return;
            ClearButtonStyles();
            btn.Style = UIStyles.MainToolbarButtonStyle(true);
            var id = StackPanelWindows.Items.IndexOf(btn);
            // The cast maps the button's position in the toolbar onto VellazaFunction, so the
            // toolbar button order must stay in step with the enum order from LetzeDokumente
            // through Mehr; inserting, removing or reordering a button or an enum member before
            // Mehr sends clicks to the wrong function.
            DoVellazaFunction((VellazaFunction)id);
        }

        protected override void OnDragOver(System.Windows.DragEventArgs e)
        {
            // Allows copy by default. File drops whose first path is in the library temp directory
            // are refused; the comparison ignores case and covers only the first file.
            e.Effects = DragDropEffects.Copy;

            // No Drag inside
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                var fullpath = System.IO.Path.GetDirectoryName(files[0]);
                if (fullpath.Equals(App.databaseManager.LibTempDir(), StringComparison.OrdinalIgnoreCase))
                    e.Effects = DragDropEffects.None;

            }
        }

        private void Window_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Forwards to DoWindow_Drop without awaiting its task.
            DoWindow_Drop(sender, e);
        }

        /// <summary>
        /// Called through Task.Run, so the blocking WaitOne below holds a pool thread instead of
        /// the UI. The cloud worker is paused until every file is done. For each file,
        /// StoreFileList runs on the UI thread, then the thread waits for DocStored. After that it
        /// deletes the file, frees the pages and clears the viewer. Example: with two files, the
        /// second is offered only after the first one is filed.
        /// </summary>
        protected async Task<bool> StoreClipboardFiles(List<string> listFiles, AutoResetEvent DocStored)
        {
            App.databaseManager.PauseWorkerCloud();
            foreach (var fileName in listFiles)
            {
                string[] droppedFiles = new string[1];
                droppedFiles[0] = fileName;
                // Invoke returns once StoreFileList reaches its first await. The wait for the
                // document to be filed is DocStored below, not this call.
                Application.Current.Dispatcher.Invoke(async () => await StoreFileList(droppedFiles));
                Tracer.Info("Warte auf Indexeingabe und Ablage");
                DocStored.WaitOne();
                Tracer.Info("Fertig abgelegt");
                var info = new FileInfo(fileName);
                try
                {
                    // Deleting the file can fail without stopping the loop; the failure is only
                    // logged.
                    info.Delete();
                }
                catch (Exception ex)
                {
                    Tracer.LogException("StoreClipboardFiles delete failed", ex);
                }
                App.imageManager.FreeAllPages();
                Tracer.Info("Vor Clear");
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    App.DocViewer?.Clear(true);
                });
            }
            App.databaseManager.ContinueWorkerCloud();
            return true;
        }

        /// <summary>
        /// A file list goes to StoreFileList, and the clipboard is cleared afterwards. An image is
        /// saved as Clipboard.bmp in the emptied temp folder and stored through StoreClipboardFiles
        /// on a pool thread with the event from Indexinfos.EnableEvent; CloseEvent releases that
        /// event afterwards. Returns false when the clipboard holds neither or the image cannot be
        /// saved.
        /// </summary>
        protected async Task<bool> DoClipboardPaste()
        {
            AppCenterManager.TrackEvent("MainWindow", "DoClipboardPaste");
            Tracer.Info("Start DoClipboardPaste");
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Clipboard.GetFileDropList();
                string[] droppedFiles = new string[files.Count];
                files.CopyTo(droppedFiles, 0);
                bool rc = await StoreFileList(droppedFiles);
                Clipboard.Clear();
                return rc;

            }
            else if (Clipboard.ContainsImage())
            {
                var listFiles = new List<string>();
                try
                {
                    // The shared temp folder is emptied on each paste or drop. Every file in it is
                    // deleted, not only earlier clipboard images.
                    var sPath = System.IO.Path.GetTempPath() + "VellazaImportTempDir";
                    if (Directory.Exists(sPath))
                    {
                        var files = System.IO.Directory.GetFiles(sPath);
                        foreach (var file in files)
                        {
                            var info = new FileInfo(file);
                            info.Delete();
                        }
                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(sPath);
                    }
                    sPath += "\\Clipboard.bmp";

                    var image = Clipboard.GetImage();

                    using (var fileStream = new FileStream(sPath, FileMode.Create))
                    {
                        var bitmapEncoder = new BmpBitmapEncoder();

                        var bitmapFrame = BitmapFrame.Create(image);

                        bitmapEncoder.Frames.Add(BitmapFrame.Create(image));
                        bitmapEncoder.Save(fileStream);
                        listFiles.Add(sPath);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException("Drop FileGroupDescriptor failed", ex);
                    AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bei der Ablage ist ein unerwarteter Fehler aufgetreten.");
                    return false;
                }
                Clipboard.Clear();
                App.Indexinfos!.EnableEvent(out var DocStored, out var cancelRotateSource);
                await Task.Run(async () =>
                {
                    await StoreClipboardFiles(listFiles, DocStored);
                });
                App.Indexinfos!.CloseEvent(DocStored);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks three formats in order: file paths, virtual files delivered as streams with
        /// FileGroupDescriptorW, and plain bitmaps. Paths from the library temp directory are
        /// refused with false. Virtual files and bitmaps are first written to the temp folder and
        /// then stored one at a time. Paths go to StoreFileList at the end. Data in none of these
        /// formats returns true and does nothing.
        /// </summary>
        protected async Task<bool> DoWindow_Drop(object sender, System.Windows.DragEventArgs e)
        {
            AppCenterManager.TrackEvent("MainWindow", "Window_Drop");
            Tracer.Info("Start Window_Drop");
            string[] droppedFiles = null;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                droppedFiles = e.Data.GetData(DataFormats.FileDrop, true) as string[];

                var fullpath = System.IO.Path.GetDirectoryName(droppedFiles[0]);
                if (fullpath.Equals(App.databaseManager.LibTempDir(), StringComparison.OrdinalIgnoreCase))
                {
                    AppCenterManager.TrackEvent("MainWindow", "Window_Drop intern");
                    Tracer.Info("Start Window_Drop intern " + fullpath);

                    return false;
                }
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptorW"))
            {
                var listFiles = new List<string>();
                var sNotValidFiles = "";
                try
                {
                    // Each record takes Marshal.SizeOf(FILEDESCRIPTORW) bytes. The stream starts
                    // with a 4-byte count, and the records after it are read one at a time into
                    // the same buffer.
                    int size = Marshal.SizeOf(typeof(FILEDESCRIPTORW));
                    var stream = (Stream)e.Data.GetData("FileGroupDescriptorW");

                    droppedFiles = new string[1];

                    byte[] fileGroupDescriptor = new byte[size];
                    stream.Read(fileGroupDescriptor, 0, 4);

                    int fileCount = BitConverter.ToInt32(fileGroupDescriptor, 0);
                    int offset = 4;
                    string sPath = null;

                    IntPtr fileDescriptorPointer = IntPtr.Zero;
                    // One unmanaged block of record size is reused for every record and freed in
                    // the finally block.
                    fileDescriptorPointer = Marshal.AllocHGlobal(size);
                    try
                    {
                        for (int fileIndex = 0; fileIndex < fileCount; fileIndex++)
                        {
                            stream.Read(fileGroupDescriptor, 0, size);

                            Marshal.Copy(fileGroupDescriptor, 0, fileDescriptorPointer, fileGroupDescriptor.Length);

                            FILEDESCRIPTORW fileDescriptor = (FILEDESCRIPTORW)Marshal.PtrToStructure(fileDescriptorPointer, typeof(FILEDESCRIPTORW));
                            // The extension without its dot, in upper case, is looked up in
                            // ImageManager.FileType, so "scan.Jpg" gives "JPG". Names that are not
                            // found are collected for a message shown after the accepted files are
                            // stored.
                            var t = System.IO.Path.GetExtension(fileDescriptor.cFileName).Substring(1).ToUpper();
                            if (ImageManager.FileType.Contains(t))
                            {
                                // The temp folder is prepared only for the first accepted file, so
                                // one drop empties it once.
                                if (string.IsNullOrEmpty(sPath))
                                {

                                    sPath = System.IO.Path.GetTempPath() + "VellazaImportTempDir";
                                    if (Directory.Exists(sPath))
                                    {
                                        var files = System.IO.Directory.GetFiles(sPath);
                                        foreach (var file in files)
                                        {
                                            var info = new FileInfo(file);
                                            info.Delete();
                                        }
                                    }
                                    else
                                    {
                                        System.IO.Directory.CreateDirectory(sPath);
                                    }
                                    sPath += "\\";

                                }

                                string sDescriptorFileName = System.IO.Path.GetFileName(fileDescriptor.cFileName.ToString());
                                string fullname = sPath + sDescriptorFileName;
                                int cn = 0;
                                // Numbers repeated names: if "a.jpg" is already listed, the next
                                // one becomes "a(1).jpg". If that is taken too, the loop rebuilds
                                // from the original name and tries "a(2).jpg".
                                while (listFiles.Contains(fullname))
                                {
                                    fullname = sPath + sDescriptorFileName;
                                    cn++;
                                    string fn = string.Format("{0}({1}){2}", System.IO.Path.GetFileNameWithoutExtension(fullname), cn, System.IO.Path.GetExtension(fullname));
                                    fullname = sPath + fn;
                                }

                                // Requests the content of file number fileIndex as an IStream. The
                                // format id is not known in advance, so it comes from the first of
                                // up to 17 enumerated formats whose medium is TYMED_ISTREAM.
                                FORMATETC fmtetc = new FORMATETC();
                                fmtetc.cfFormat = 0;
                                fmtetc.dwAspect = DVASPECT.DVASPECT_CONTENT;
                                fmtetc.lindex = fileIndex;
                                fmtetc.tymed = TYMED.TYMED_ISTREAM;
                                STGMEDIUM stgmed = new STGMEDIUM();

                                System.Runtime.InteropServices.ComTypes.IDataObject ido = e.Data as System.Runtime.InteropServices.ComTypes.IDataObject;

                                IEnumFORMATETC enumFormat = ido.EnumFormatEtc(DATADIR.DATADIR_GET);
                                var receivedFORMATETC = new FORMATETC[17];
                                var pceltFetch = new int[17];
                                enumFormat.Next(17, receivedFORMATETC, pceltFetch);
                                for (int i = 0; i < 17 && fmtetc.cfFormat == 0; i++)
                                {
                                    if (receivedFORMATETC[i].tymed == fmtetc.tymed)
                                        fmtetc.cfFormat = receivedFORMATETC[i].cfFormat;
                                }

                                ido.QueryGetData(ref fmtetc);
                                ido.GetData(ref fmtetc, out stgmed);

                                // Any other medium ends the whole drop with the result of
                                // Tracer.Error, and files already written are not stored.
                                if (stgmed.tymed != TYMED.TYMED_ISTREAM)
                                    return Tracer.Error("kein Stream");

                                MemoryStream contentStream;
                                System.Runtime.InteropServices.ComTypes.IStream iStream = null;
                                try
                                {
                                    // The runtime wrapper holds its own reference, so the raw
                                    // pointer from the medium is released right away. The wrapper
                                    // itself is released in finally.
                                    iStream = (System.Runtime.InteropServices.ComTypes.IStream)(Marshal.GetObjectForIUnknown(stgmed.unionmember));
                                    Marshal.Release(stgmed.unionmember);

                                    System.Runtime.InteropServices.ComTypes.STATSTG stats = new System.Runtime.InteropServices.ComTypes.STATSTG();

                                    iStream.Stat(out stats, 0);

                                    // Stat gives the stream size, and the whole content is read in
                                    // one call into a buffer of that size, so the size has to fit
                                    // in an int.
                                    var bytes = new byte[(int)stats.cbSize];
                                    iStream.Read(bytes, bytes.Length, System.IntPtr.Zero);

                                    contentStream = new MemoryStream(bytes);
                                }
                                finally
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(iStream);
                                }

                                int sl;
                                byte[] buf;
                                sl = (int)contentStream.Length;
                                buf = new byte[sl];
                                contentStream.Position = 0;
                                contentStream.Read(buf, 0, (int)contentStream.Length);

                                FileStream fs;
                                fs = new FileStream(fullname, FileMode.Create);
                                fs.Write(buf, 0, buf.Length);
                                fs.Close();


                                listFiles.Add(fullname);
                            }
                            else
                            {
                                // Skipped names are gathered on separate indented lines for the
                                // message after storing.
                                sNotValidFiles += "\n\t" + fileDescriptor.cFileName.ToString();
                            }
                            offset += size;
                        }
                    }
                    finally
                    {
                        stream.Close();
                        Marshal.FreeHGlobal(fileDescriptorPointer);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException("Drop FileGroupDescriptor failed", ex);
                    AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bei der Ablage ist ein unerwarteter Fehler aufgetreten.");
                    return false;
                }

                // Stores the accepted files one at a time on a pool thread. The refused names are
                // shown after all accepted files are filed, and then the window switches to the
                // recent documents.
                App.Indexinfos!.EnableEvent(out var DocStored, out var cancelRotateSource);
                await Task.Run(async () =>
                {
                    await StoreClipboardFiles(listFiles, DocStored);
                });
                App.Indexinfos!.CloseEvent(DocStored);
                if (!string.IsNullOrEmpty(sNotValidFiles))
                {
                    AlertHandler.ShowError(AlertHandler.enQuelle.App, "Die folgenden Dateien können nicht in Vellaza abgelegt werden:\r\n" + sNotValidFiles);
                }
                DoVellazaFunction(VellazaFunction.LetzeDokumente);
                return true;
            }
            else if (e.Data.GetFormats().Contains("Bitmap", StringComparer.CurrentCultureIgnoreCase))
            {
                // Plain bitmap data follows the same path as a pasted clipboard image: it is saved
                // as Clipboard.bmp in the emptied temp folder and stored through
                // StoreClipboardFiles.
                var listFiles = new List<string>();
                try
                {
                    var sPath = System.IO.Path.GetTempPath() + "VellazaImportTempDir";
                    if (Directory.Exists(sPath))
                    {
                        var files = System.IO.Directory.GetFiles(sPath);
                        foreach (var file in files)
                        {
                            var info = new FileInfo(file);
                            info.Delete();
                        }
                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(sPath);
                    }
                    sPath += "\\Clipboard.bmp";


                    var image = (System.Windows.Interop.InteropBitmap)e.Data.GetData(DataFormats.Bitmap);

                    using (var fileStream = new FileStream(sPath, FileMode.Create))
                    {
                        var bitmapEncoder = new BmpBitmapEncoder();

                        var bitmapFrame = BitmapFrame.Create(image);

                        bitmapEncoder.Frames.Add(BitmapFrame.Create(image));
                        bitmapEncoder.Save(fileStream);
                        listFiles.Add(sPath);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException("Drop FileGroupDescriptor failed", ex);
                    AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bei der Ablage ist ein unerwarteter Fehler aufgetreten.");
                    return false;
                }

                App.Indexinfos!.EnableEvent(out var DocStored, out var cancelRotateSource);
                await Task.Run(async () =>
                {
                    await StoreClipboardFiles(listFiles, DocStored);
                });
                App.Indexinfos!.CloseEvent(DocStored);

                return true;
            }
            // Reached only from the file-path branch or when the data has none of the three
            // formats; in the second case droppedFiles is null and nothing is imported.
            if ((droppedFiles == null) || (droppedFiles.Any() == false))
                return true;
            return await StoreFileList(droppedFiles);

        }

        /// <summary>
        /// Stores the name for the next DragDropNew or DragDropNewPDF. For example,
        /// "scans\invoice.pdf" gives "invoice". A null path or an error leaves "".
        /// </summary>
        private void SetCurrentFileNameFromPath(string path)
        {
            try
            {
                currentFileName = System.IO.Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrEmpty(currentFileName)) currentFileName = "";
            }
            catch (Exception ex)
            {
                Tracer.LogException("SetCurrentFileNameFromPath Path: " + path, ex);
                currentFileName = "";
            }
        }

        private void ClearCurrentFileName()
        {
            currentFileName = "";
        }

        /// <summary>
        /// Main import path. AllowDrop is off while it runs and is turned back on at each exit, so
        /// a second drop cannot start in the middle of an import. It returns false only when the
        /// PDF import throws.
        /// </summary>
        private async Task<bool> StoreFileList(string[] droppedFiles)
        {
            AllowDrop = false;
            Tracer.Info(string.Format("StoreFileList Indexinfos:{0}, Docviewer:{1}, MainWindows:{2}", App.Indexinfos?.Mode, App.DocViewer?.GetMode(), _ViewMode));
            AppCenterManager.TrackEvent("StoreFileList");
            // FilterImportFiles shows its own messages. An empty result ends the import here with
            // true.
            var filesToImport = FilterImportFiles(droppedFiles);
            if (filesToImport.Files.Count == 0)
            {
                Tracer.Error("Exit StoreFileList no valid files");
                Mouse.OverrideCursor = null;
                AllowDrop = true;
                return true;
            }
            AppCenterManager.TrackEvent("StoreFileList", filesToImport.isPDF ? "PDF" : "Image");

            // A stored document in the viewer has its editing canceled and is cleared, so the
            // import starts on a new document.
            if (App.DocViewer.IsShowingStoredDoc)
            {
                App.imageManager.CancelEditAktDoc();
                CurrentDocInfo = null;
                App.DocViewer.Clear(true);
            }
            Mouse.OverrideCursor = Cursors.Wait;
            if (App.DocViewer?.GetMode() == DocViewer.enMode.enEmpty)
            {
                App.imageManager.StartAufnahme();
                Tracer.Info(string.Format("Scanstapel gelesen Seiten {0}, AktDocFormat:{1}", App.imageManager.nPages(), App.imageManager.AktDocFormat()));
            }
            var WantsToEditPDF = false;
            // Cached pages with an empty viewer: a setting chosen by cached PDF, dropped PDF or
            // images decides. -1 reopens the selected list entry and stops. 0 discards the cache
            // and continues. 1 opens the cached pages as their own document and stops without
            // importing the dropped files. 2 opens them and adds the dropped files. Other values
            // keep the cache and continue.
            if (App.DocViewer.GetMode() == DocViewer.enMode.enEmpty && App.imageManager.nPages() > 0)
            {
                var ScanData = -2;
                if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                {
                    ScanData = Vellaza.SettingsManager.GetIntValue(Vellaza.SettingsDialogData.enTyp.SettingsPDFImportPDFinScannedPages);
                }
                else if (filesToImport.isPDF)
                {
                    ScanData = Vellaza.SettingsManager.GetIntValue(Vellaza.SettingsDialogData.enTyp.SettingsPDFImportScannedPagesNotEmpty);
                }
                else
                {
                    ScanData = Vellaza.SettingsManager.GetIntValue(Vellaza.SettingsDialogData.enTyp.SettingsImagesInCache);
                }
                Mouse.OverrideCursor = Cursors.Wait;
                switch (ScanData)
                {
                    case -1: //Überspielen Abbruch
                        AppCenterManager.TrackEvent("Import", "CancelCache");
                        if (App.ListViewer != null && App.ListViewer.lvData != null && App.ListViewer.currentSelectedIndex != -1 && App.ListViewer.lvData.Items.Count > App.ListViewer.currentSelectedIndex)
                        {
                            ShowDokument(App.ListViewer.lvData.Items[App.ListViewer.currentSelectedIndex] as DocInfo, true);
                        }
                        Mouse.OverrideCursor = null;
                        AllowDrop = true;
                        return true;
                    case 0: //Überspielen Neustart
                        AppCenterManager.TrackEvent("Import", "DeleteCache");
                        App.imageManager.FreeAllPages();
                        break;
                    case 1: //Dokument speichern und öffnen
                        if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                        {
                            AppCenterManager.TrackEvent("Import", "FinishCachePDF");
                            await DoVellazaFunction(VellazaFunction.DragDropNewPDF);
                            await App.DocViewer.LoadScannedPDF(true);
                        }
                        else
                        {
                            AppCenterManager.TrackEvent("Import", "FinishCache");
                            await DoVellazaFunction(VellazaFunction.DragDropNew);
                        }
                        App.databaseManager.StartAnalyzePagesInCache();
                        await App.Indexinfos!.WaitForOCR();
                        Mouse.OverrideCursor = null;
                        AllowDrop = true;
                        return true;
                    case 2: //Hinzufügen
                        if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                        {
                            AppCenterManager.TrackEvent("Import", "AddCachePDF");
                            await DoVellazaFunction(VellazaFunction.DragDropNew);
                            await DoVellazaFunction(VellazaFunction.StartEditReadOnlyDoc);
                        }
                        else
                        {
                            AppCenterManager.TrackEvent("Import", "AddCache");
                            await DoVellazaFunction(VellazaFunction.DragDropNew);
                        }
                        App.databaseManager.StartAnalyzePagesInCache();
                        await App.Indexinfos!.WaitForOCR();
                        WantsToEditPDF = true;
                        break;
                }
            }
            // && binds tighter than ||. The condition reads: not already adding, and one of
            // read-only scan, stored PDF, stored document with a dropped PDF, or cached pages with
            // a dropped PDF.
            if (!WantsToEditPDF && (App.DocViewer.GetMode() == DocViewer.enMode.enScanReadOnlyDoc || App.DocViewer.GetMode() == DocViewer.enMode.enShowStoredDocPDF
                || App.DocViewer.GetMode() == DocViewer.enMode.enShowStoredDoc && filesToImport.isPDF
                || (App.imageManager.nPages() > 0 && filesToImport.isPDF)))
            {
                if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF || filesToImport.isPDF)
                {
                    // Unless a read-only scan is already being edited, SettingsEditReadOnlyPDF is
                    // asked, and -1 stops the import with true. Otherwise pages are added as
                    // images, and a read-only scan is first made editable.
                    if (App.DocViewer.GetMode() != DocViewer.enMode.enEditScannedReadOnlyDoc)
                    {
                        if (Vellaza.SettingsManager.GetIntValue(Vellaza.SettingsDialogData.enTyp.SettingsEditReadOnlyPDF) == -1)
                        {
                            AllowDrop = true;
                            return true;
                        }

                        WantsToEditPDF = true;
                        if (App.DocViewer.GetMode() == DocViewer.enMode.enScanReadOnlyDoc)
                            await DoVellazaFunction(VellazaFunction.StartEditReadOnlyDoc);

                    }
                }
            }
            Mouse.OverrideCursor = Cursors.Wait;
            Tracer.Info("StoreFileList Start Loop " + droppedFiles.Length.ToString());
            int nFile = 0;
            if (filesToImport.isPDF)
            {
                Tracer.Info(string.Format("StoreFileList import new PDF, Seiten Zwischenspeicher:{0}, App.DocViewer NULL? {1}, DocViewer Mode:{2}", App.imageManager.nPages(), App.DocViewer == null, App.DocViewer?.GetMode()));
                // With nothing open and no cached pages, the PDF becomes a new read-only document
                // named after the file. Otherwise it is added to a stored or edited document, or
                // opened as a new one when the viewer is empty.
                if (App.DocViewer?.GetMode() == DocViewer.enMode.enEmpty && App.imageManager.nPages() == 0)
                {
                    //Dragdrop auf Leerbereich
                    SetCurrentFileNameFromPath(filesToImport.Files.FirstOrDefault());
                    await DoVellazaFunction(VellazaFunction.DragDropNewPDF);
                }
                else
                {
                    //PDF ist bereits im Scanstapel geladen oder in der Bearbeitung
                    if (App.DocViewer.IsShowingStoredDoc ||
                        App.DocViewer?.GetMode() == DocViewer.enMode.enEditDoc ||
                        App.DocViewer?.GetMode() == DocViewer.enMode.enEditStoredPDF)
                    {
                        await DoVellazaFunction(VellazaFunction.DragDropAdd);
                    }
                    if (App.DocViewer?.GetMode() == DocViewer.enMode.enEmpty)
                    {
                        await DoVellazaFunction(VellazaFunction.DragDropNew);
                    }
                }
                Tracer.Info("StoreFileList " + filesToImport.Files[0]);
                try
                {
                    Tracer.Info("StoreFileList PDFFile.Open");
                    // In the editing cases, the PDF pages are inserted as images at the current
                    // position (AlsBildAnAktPos). Otherwise only stamps and OCR are produced
                    // (StampsOCR), and the file is then registered as the PDF document with the
                    // returned page count.
                    var pages = await App.DocViewer!.ImportPDF(filesToImport.Files[0], WantsToEditPDF || App.DocViewer.GetMode() == DocViewer.enMode.enEditScannedReadOnlyDoc || App.DocViewer.GetMode() == DocViewer.enMode.enEditStoredPDF ? PDFFileConverter.enPDFStoreMode.AlsBildAnAktPos : PDFFileConverter.enPDFStoreMode.StampsOCR);
                    if (pages > 0 && !WantsToEditPDF && App.DocViewer.GetMode() != DocViewer.enMode.enEditScannedReadOnlyDoc && App.DocViewer.GetMode() != DocViewer.enMode.enEditStoredPDF)
                    {
                        App.imageManager!.LoadDocFile(filesToImport.Files[0], ImageManager.DocFormat.PDF, pages);
                        // The converter asked for the page stamps before the PDF was loaded.
                        App.ListViewer.RefreshScanstapel();
                    }
                    Mouse.OverrideCursor = null;
                    // On Windows 10, the OCR of an imported PDF is awaited through a separate wait
                    // method.
                    if (App.IsWin10)
                        await App.Indexinfos.WaitForOCRFromWin10PDF();
                    else
                        await App.Indexinfos.WaitForOCR();
                    Tracer.Info("StoreFileList LoadDocFile");

                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    Tracer.LogException("StoreFileList App.DocViewer.ImportPDF", ex);
                    // The drop flag is restored through the dispatcher before false is returned.
                    Dispatcher.Invoke(() =>
                    {
                        AllowDrop = true;
                    });
                    return false;
                }
            }
            else
            {

                // For images: an empty viewer starts a new document named after the first file.
                // Otherwise the images are added to the open document, unless the index page is
                // already in scan or queue mode, in which case it is left as it is.
                if (App.DocViewer?.GetMode() == DocViewer.enMode.enEmpty)
                {
                    //Dragdrop auf Leerbereich
                    SetCurrentFileNameFromPath(filesToImport.Files.FirstOrDefault());
                    await DoVellazaFunction(VellazaFunction.DragDropNew);
                }
                else
                if (App.Indexinfos.Mode != Indexinfos.enIndexMode.Scan && App.Indexinfos.Mode != Indexinfos.enIndexMode.Queue)
                {
                    await DoVellazaFunction(VellazaFunction.DragDropAdd);
                }
                await Task.Run(() =>
                {
                    foreach (var fileName in filesToImport.Files)
                    {
                        Tracer.Info(String.Format("StoreFileList Image {0} von {1} {2}", ++nFile, filesToImport.Files.Count, fileName));
                        App.imageManager.LoadOrgFileAsync(fileName);
                    }
                });
                // Viewer and page stack were shown before the pages were loaded; once the load
                // jobs are done the first page and the pages are shown.
                await App.imageManager.BackgroundSchedulerWaitToFinishedJob(30000);
                App.imageManager.GoToPage(1);
                App.DocViewer!.LoadEditImage(false);
                App.ListViewer.RefreshScanstapel();
                await App.Indexinfos.WaitForOCR();
            }
            Mouse.OverrideCursor = null;
            Tracer.Info(string.Format("StoreFileList Ende Loop  Indexinfos:{0}, Docviewer:{1}, MainWindows:{2}", App.Indexinfos?.Mode, App.DocViewer?.GetMode(), _ViewMode));

            Tracer.Info("Exit StoreFileList");
            AllowDrop = true;
            return true;
        }

        /// <summary>
        /// Works like the cache check in StoreFileList, but it uses LoadScannedPages and
        /// scan-specific settings. It returns false when no scan should run: -1 reopens the
        /// selected list entry, and 1 opens the cached pages as their own document. 0 discards the
        /// cache. 2 keeps it and moves to its last page so the scan appends after it. Both 0 and 2
        /// return true.
        /// </summary>
        private async Task<bool> ScanningStartup()
        {

            Tracer.Info(string.Format("ScanningStartup Indexinfos:{0}, Docviewer:{1}, MainWindows:{2}", App.Indexinfos?.Mode, App.DocViewer?.GetMode(), _ViewMode));
            if (App.DocViewer.IsShowingStoredDoc)
            {
                App.imageManager.CancelEditAktDoc();
                CurrentDocInfo = null;
                App.DocViewer.Clear(true);
            }

            Mouse.OverrideCursor = Cursors.Wait;

            if (App.DocViewer?.GetMode() == DocViewer.enMode.enEmpty)
            {
                App.imageManager.LoadScannedPages();
                Tracer.Info(string.Format("Scanstapel gelesen Seiten {0}, AktDocFormat:{1}", App.imageManager.nPages(), App.imageManager.AktDocFormat()));
            }

            if (App.DocViewer.GetMode() == DocViewer.enMode.enEmpty && App.imageManager.nPages() > 0)
            {
                var ScanData = -2;
                if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                {
                    ScanData = Vellaza.SettingsManager.GetIntValue(Vellaza.SettingsDialogData.enTyp.SettingsPDFImportPDFinScannedPagesScannen);

                }
                else
                {
                    ScanData = Vellaza.SettingsManager.GetIntValue(Vellaza.SettingsDialogData.enTyp.SettingsImagesInCache);
                }
                Mouse.OverrideCursor = Cursors.Wait;
                switch (ScanData)
                {
                    case -1: //Überspielen Abbruch
                        AppCenterManager.TrackEvent("Scan", "CancelCache");
                        if (App.ListViewer != null && App.ListViewer.lvData != null && App.ListViewer.currentSelectedIndex != -1 && App.ListViewer.lvData.Items.Count > App.ListViewer.currentSelectedIndex)
                        {
                            ShowDokument(App.ListViewer.lvData.Items[App.ListViewer.currentSelectedIndex] as DocInfo, true);
                        }
                        Mouse.OverrideCursor = null;
                        return false;
                    case 0: //Überspielen Neustart
                        AppCenterManager.TrackEvent("Scan", "DeleteCache");
                        App.imageManager.FreeAllPages();
                        break;
                    case 1: //Dokument speichern und öffnen
                        if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                        {
                            AppCenterManager.TrackEvent("Scan", "FinishCachePDF");
                            await DoVellazaFunction(VellazaFunction.DragDropNewPDF);
                            await App.DocViewer.LoadScannedPDF(true);
                        }
                        else
                        {
                            AppCenterManager.TrackEvent("Scan", "FinishCache");
                            await DoVellazaFunction(VellazaFunction.DragDropNew);
                        }
                        App.databaseManager.StartAnalyzePagesInCache();
                        await App.Indexinfos!.WaitForOCR();
                        Mouse.OverrideCursor = null;
                        return false;
                    case 2: //Hinzufügen
                        if (App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF)
                        {
                            AppCenterManager.TrackEvent("Scan", "AddCachePDF");
                            await DoVellazaFunction(VellazaFunction.DragDropNew);
                            await DoVellazaFunction(VellazaFunction.StartEditReadOnlyDoc);
                        }
                        else
                        {
                            AppCenterManager.TrackEvent("Scan", "AddCache");
                            await DoVellazaFunction(VellazaFunction.DragDropNew);
                        }
                        App.DocViewer.GotoPage(App.imageManager.nPages());

                        App.databaseManager.StartAnalyzePagesInCache();
                        await App.Indexinfos!.WaitForOCR();
                        break;
                }
            }


            return true;
        }



        /// <summary>
        /// Takes an extension with its dot and ignores case. For example, ".jpg" gives Image,
        /// ".Pdf" gives PDF, and ".docx" or "" gives ungültig.
        /// </summary>
        public DateiTyp GetDateiTyp(string sExtension)
        {
            if (ImageFileExt.Contains(sExtension.ToUpper()))
            {
                return DateiTyp.Image;
            }
            else if (sExtension.ToUpper() == ".PDF")
            {
                return DateiTyp.PDF;
            }
            return DateiTyp.ungültig;
        }

        private void MehrMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Resets the version click counter, so the ten clicks have to happen within one
            // opening of the menu.
            countBetaClick = 0;
        }


        public enum DateiTyp
        {
            Image = 0,
            ImageMehrseitig = 1,
            PDF = 2,
            ungültig = 3
        }



        /// <summary>
        /// Sorts paths by extension and reports invalid ones in one message, tracking each distinct
        /// bad extension once. Then it allows only one kind of import. Mixed images and PDFs give a
        /// message and only the images. Several PDFs give a message and only the first. A single
        /// PDF comes back with isPDF set. Example: a.pdf, b.pdf, c.png gives a message and [c.png].
        /// </summary>
        private FileList FilterImportFiles(string[] importedFiles)
        {
            var pdf = new List<string>();
            var img = new List<string>();
            var imgM = new List<string>();
            var notValid = new List<string>();
            var notValidExt = new List<string>();

            foreach (var file in importedFiles)
            {
                var sExtension = System.IO.Path.GetExtension(file);
                switch (GetDateiTyp(sExtension))
                {

                    case DateiTyp.Image:
                        img.Add(file);
                        break;

                    case DateiTyp.ImageMehrseitig:
                        imgM.Add(file);
                        break;

                    case DateiTyp.PDF:
                        pdf.Add(file);
                        break;

                    case DateiTyp.ungültig:
                        notValid.Add(file);
                        if (!notValidExt.Contains(sExtension))
                            notValidExt.Add(sExtension);
                        break;
                    default:
                        notValid.Add(file);
                        break;
                }
            }
            if (notValid.Count > 0)
            {
                foreach (var e in notValidExt)
                {
                    AppCenterManager.TrackEvent("Import invalid file", e);
                }
                var sb = new StringBuilder("Folgende Dateien können nicht importiert werden, da es sich nicht um gültige Bild- oder PDF-Formate handelt:\n\n");
                foreach (var el in notValid)
                {
                    sb.Append(el + "\n");
                }
                AlertHandler.ShowError(AlertHandler.enQuelle.App, sb.ToString());
            }
            bool hasScannedPdf = pdf.Count > 0;
            bool hasMoreThanOneScannedPdf = pdf.Count > 1;
            bool hasImg = img.Count > 0;
            if (hasScannedPdf)
            {
                if (hasImg)
                {
                    AlertHandler.ShowError(AlertHandler.enQuelle.App, "PDF-Dokumente müssen getrennt von Bildern importiert werden.\n\nWenn Sie mehrere Dokumente auf einmal importieren möchten, empfehlen wir Ihnen den ", "", "https://www.vellaza.example/Helpcenter/Vellaza-for-Windows/Import-Export-Funktion/Ordner-Import", "automatischen Ordner-Import.");
                    return new FileList(img);
                }
                if (hasMoreThanOneScannedPdf)
                {
                    AlertHandler.ShowError(AlertHandler.enQuelle.App, "PDF-Dokumente müssen einzeln importiert werden.\n\nWenn Sie mehrere Dokumente auf einmal importieren möchten, empfehlen wir Ihnen den ", "", "https://www.vellaza.example/Helpcenter/Vellaza-for-Windows/Import-Export-Funktion/Ordner-Import", "automatischen Ordner-Import.");
                    return new FileList(new List<string> { pdf[0] }, true);
                }
                return new FileList(pdf, true);
            }
            return new FileList(img);
        }

        /// <summary>
        /// Result of FilterImportFiles: the accepted paths and whether they are a PDF import. The
        /// parameterless constructor leaves Files null.
        /// </summary>
        private class FileList
        {
            public List<string> Files;
            public bool isPDF;
            public FileList(List<string> files, bool bPDF = false)
            {
                Files = files;
                this.isPDF = bPDF;
            }
            public FileList()
            {
                this.isPDF = false;
            }
        }

        /// <summary>
        /// The first call subscribes to autofill replies and caches the search box. A query shorter
        /// than 3 characters after trimming cancels the search and clears the box. For example,
        /// "ab" only clears, while "" also switches to the recent documents. Longer queries request
        /// autofill suggestions.
        /// </summary>
        private async void SearchBar_TextChanged(object sender, AutoComplete.AutoCompleteTextChangedEventArgs e)
        {
            try
            {

                if (!SearchAutoFillReadyCallbackSet)
                {
                    SearchAutoFillReadyCallbackSet = true;
                    App.databaseManager.SearchAutoFillReady += SearchAutoFillReady;
                }
                if (SearchBar == null)
                {
                    SearchBar = sender as AutoComplete;
                }

                var query = e.Text?.Trim();
                if (string.IsNullOrWhiteSpace(query) || query.Length < 3)
                {
                    SearchHandler.CancelSearch();
                    SearchBar.Clear();
                    if (string.IsNullOrWhiteSpace(query) || query.Length == 0) //clear has been done, goto list
                        await DoVellazaFunction(VellazaFunction.LetzeDokumente);
                    return;
                }
                SearchHandler.SearchMode = SearchHandler.enSearchMode.enAutofill;
                // The second argument is 1 here and 0 when a suggestion is chosen. The reply is
                // handled according to SearchHandler.SearchMode.
                App.databaseManager.SearchAutofill(query, 1);
            }
            catch (Exception ex)
            {
                Tracer.LogException("MainWindow SearchBar_TextChanged", ex);
            }
        }

        /// <summary>
        /// The database manager raises this when a reply is ready, so the work is queued on the
        /// dispatcher, and SearchLock lets one reply run at a time. Canceled mode discards the
        /// reply. Search mode fills the result list, clears the panels and shows the list. Autofill
        /// mode splits the reply at newlines into suggestions, or clears the box when the reply is
        /// empty. The lock is released in finally, even on early returns.
        /// </summary>
        private void SearchAutoFillReady(object? sender, string args)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await SearchLock.WaitAsync();
                    if (SearchHandler?.SearchMode == SearchHandler.enSearchMode.enCanceled)
                    {
                        AppCenterManager.TrackEvent("Search", "CancelAutoFill");
                        SearchHandler.SearchMode = SearchHandler.enSearchMode.enWait;
                        return;
                    }

                    if (SearchHandler?.SearchMode == SearchHandler.enSearchMode.enSearch)
                    {
                        AppCenterManager.TrackEvent("Search", "SearchAutoFill");
                        await App.ListViewer.FillResult();
                        await DoVellazaFunction(VellazaFunction.Empty, true);
                        tabPanelRight.SelectedItem = tabListViewer;
                        AppCenterManager.TrackEvent("SearchAutoFillResultCount", App.ListViewer.ItemCount);
                        SearchHandler.SearchMode = SearchHandler.enSearchMode.enWait;
                        return;
                    }

                    if (SearchHandler?.SearchMode == SearchHandler.enSearchMode.enAutofill)
                    {
                        if (string.IsNullOrWhiteSpace(args))
                        {
                            AppCenterManager.TrackEvent("Search", "ClearAutoFill");
                            SearchBar?.Clear();
                            return;
                        }
                        AppCenterManager.TrackEvent("Search", "FillAutoFill");
                        var rows = args.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        AppCenterManager.TrackEvent("SearchAutoFillCount", rows.Length);
                        SearchBar?.FillData(rows, true);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException("MainWindow SearchAutoFillReady", ex);
                }
                finally
                {
                    SearchLock?.Release();
                }
            });

        }

        private void SearchBar_ItemSelected(object sender, AutoComplete.AutoCompleteItemSelectedEventArgs e)
        {
            // Choosing a suggestion switches to full search mode. The reply arrives in
            // SearchAutoFillReady, which fills the result list.
            try
            {
                AppCenterManager.TrackEvent("Search", "SelectAutoFill");
                SearchHandler.SearchMode = SearchHandler.enSearchMode.enSearch;
                App.databaseManager.SearchAutofill(e.Text, 0);
            }
            catch (Exception ex)
            {
                Tracer.LogException("MainWindow SearchBar_ItemSelected", ex);
            }

        }

        private void Mouse_Up(object sender, MouseButtonEventArgs args)
        {
            try
            {
                // Any handled mouse-up lets the search box close its dropdown if the click was
                // outside it.
                SearchBar?.HideOnClickOutside();
            }
            catch (Exception ex)
            {
                Tracer.LogException("MainWindow Mouse_Up", ex);
            }
        }

        private System.Windows.Forms.DialogResult FileOpen()
        {
            // Several files can be chosen at once. On OK, StoreFileList starts but is not awaited,
            // and the dialog result is returned right away. A cancel is tracked.
            System.Windows.Forms.OpenFileDialog fileDialog = new();
            fileDialog.Multiselect = true;
            fileDialog.ReadOnlyChecked = true;
            fileDialog.Filter = "Alle Dateien|*.*|Bilddateien|*.png;*.jpg;*.bmp;*.Tif|PDF|*.pdf";

            System.Windows.Forms.DialogResult result = fileDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                StoreFileList(fileDialog.FileNames);
                return result;
            }
            AppCenterManager.TrackEvent("MainWindow", "CancelImport");
            return result;
        }
        /// <summary>
        /// Try's to focus the given element (scans status of the control, sleeps until status is visible,focusable and enabled)
        /// </summary>
        /// <param name="control">The element that should be focused</param>
        public void KeyboardFocusElement(System.Windows.Controls.Control control)
        {
            if (control == null)
                return;

            try
            {
                // Queued with BeginInvoke, so it runs after pending dispatcher work. The three
                // conditions are awaited in turn, each checked every 100 ms, and then keyboard
                // focus is set. A control that never meets a condition keeps the loop polling.
                control.Dispatcher.BeginInvoke(new Action(async () => //wait until the object w/ element is drawn and focusable
                {
                    try
                    {
                        while (!control.IsVisible)
                            await Task.Delay(100);
                        while (!control.Focusable)
                            await Task.Delay(100);
                        while (!control.IsEnabled)
                            await Task.Delay(100);

                        Keyboard.Focus(control);
                    }
                    catch (Exception ex2)
                    {
                        Tracer.LogException("MainWindow FocusElement inner action", ex2);
                    }
                }), null);
            }
            catch (Exception ex)
            {
                Tracer.LogException("MainWindow FocusElement", ex);
            }
        }
    }
}
#nullable restore
