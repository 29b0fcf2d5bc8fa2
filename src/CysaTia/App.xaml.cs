/*
 * Runs the application's start and lifetime. The constructor lets only one instance run and
 * detects the Windows build. OnStartup then creates the database, image and text managers and
 * reads the installation registry key. From there it runs Setup, asks what to do about a missing
 * data directory, or reads the device config and either shows a lock screen or calls initApp.
 * initApp opens the database and starts the OCR, mail and cloud workers, whose objects sit in
 * static fields that ShutdownLib later stops in a fixed order. The static page, window and manager
 * properties are the state the rest of the program shares, and the helpers persist document type
 * ids, compare versions with the server's releases, and mail trace files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CysaTia.UserConnectService;

namespace CysaTia
{
    public partial class App : Application
    {
        /// <summary>
        /// Each worker object runs its DoWork on the thread kept in the matching field. Workers are
        /// stopped through the object; the thread is kept only so ShutdownLib can mark a
        /// still-running thread as background.
        /// </summary>
        public static Thread workerThreadMail = null;
        public static LibFunctions.WorkerMail workerMail = null;
        public static Thread workerThreadOCR = null;
        public static LibFunctions.WorkerOCR workerOCR = null;
        /// <summary>
        /// Not assigned in this class. ShutdownLib only reads it, to mark a cloud thread that is
        /// still alive as background.
        /// </summary>
        public static Thread workerThread = null;
        public static LibFunctions.WorkerCloud workerCloud = null;

        /// <summary>
        /// Created when the type is initialized, so Setup can call CreateDefaultTemplate on it
        /// without any earlier start step.
        /// </summary>
        public static Scanner scanner = new Scanner();

        public static System.Windows.Media.SolidColorBrush MainColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 76, 175, 80));
        public static int AnimationDuration = 200;
        public static bool avoidRatingPopup = false;
        public static bool BlockImageLoadFolderImport = false;
        
        /// <summary>
        /// Starts out marked invalid until other code fills in detected index data.
        /// </summary>
        public static DetectedIndexInfos detectedIndexInfos = new DetectedIndexInfos() { IsValid = false };

        /// <summary>
        /// Set only in the constructor's single-instance path. It stays false when the registry
        /// read or the number parse fails.
        /// </summary>
        public static bool IsWin10;

        public App()
        {
            // Reset before anything else. shutdownApp sets it to true on the UI thread.
            AppClosed = false;

            // Registered first, so failures in the rest of the constructor and in OnStartup are
            // logged through LogUnhandledException.
            SetupExceptionHandling();

            // The list of processes with this executable's name includes the current one, so a
            // length above 1 means another copy is running. For example, a second launch sees 2
            // processes and closes itself.
            var procs = System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            if (procs.Length > 1)
            {
                // shutdownApp asks the dispatcher to shut down, and the next line hands focus to
                // the window of the first process found with the same name.
                shutdownApp();
                SetForegroundWindow(procs[0].MainWindowHandle);
            }
            else
            {

                // Measures the time from construction until the end of OnStartup. That value is
                // sent through AppCenterManager.SendStartup. The field initializer has already
                // created the stopwatch before this body runs.
                stopwatch.Start();

                // Overrides the default Language of every FrameworkElement with the current
                // culture's tag. WPF bindings then format dates and numbers in the user's locale
                // instead of the built-in en-US.
                System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

                IsWin10 = false;
                try
                {
                    // Builds at or above 10240 count as Windows 10 or later: "19045" gives true
                    // and "9600" gives false. A missing value gives string.Empty, which makes
                    // double.Parse throw. A missing key gives null, which makes ToString throw.
                    // Both cases land in the catch and leave IsWin10 false.
                    if (double.Parse(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", string.Empty).ToString()) >= 10240)
                    {
                        IsWin10 = true;
                    }
                }
                catch (Exception ex)
                {
                    LibFunctions.Tracer.LogException("ReadWinVersion", ex);
                }
            }
        }

        /// <summary>
        /// Assigned in OnStartup. initApp, ShutdownLib and the file helpers dereference these
        /// without further checks, except where a null test is shown.
        /// </summary>
        public static LibFunctions.DatabaseManager databaseManager { get; set; }
        public static LibFunctions.ImageManager imageManager { get; set; }
        public static LibFunctions.TextManager textManager { get; set; }
        public static ListViewer ListViewer { get; set; }
        public static DocViewer DocViewer { get; set; }
        public static AddressPage AddressPage { get; set; }
        public static SearchPage SearchPage { get; set; }
        public static StatusPage StatusPage { get; set; }
        public static LizenzPage LizenzPage { get; set; }
        public static TagsPage TagsPage { get; set; }
        public static SettingsPage SettingsPage { get; set; }
        public static Indexinfos Indexinfos { get; set; }
        public static Vellaza.DocType DocType { get; set; }
        public static InfoDialog InfoDialog { get; set; }
        public static DokTypePage DokTypePage { get; set; }
        public static AusgabenPage AusgabenPage { get; set; }
        public static MainWindow MainWindow { get; set; }

        /// <summary>
        /// Opened in OnStartup. The GetRegistry and SetRegistry wrappers below test it for null, so
        /// they return defaults or do nothing if they are called before that.
        /// </summary>
        private static WindowsRegistry Registry;
        public static Countries Countries { get; set; }

        public static bool AppClosed;
        /// <summary>
        /// Only set and cleared in this class, through SetNeedsLoadDocs and UnSetNeedsLoadDocs.
        /// </summary>
        public static bool needToReloadTrefferListen = false;
        
        /// returns the output DocTypes
        public static List<SelectableDocTypeItem> GetDokTypenAusgaben()
        {
            List<SelectableDocTypeItem> retVal = new List<SelectableDocTypeItem>();
            try
            {
                // The file sits in the app path and holds ids separated by ';'. A missing file
                // gives an empty list. RemoveEmptyEntries drops the empty piece after the trailing
                // ';' that WriteDokTypenAusgaben writes, so "3;7;" yields ids 3 and 7, both marked
                // Selected. A non-numeric entry makes int.Parse throw, and the items parsed before
                // it are still returned, because retVal is returned after the catch.
                string outFile = databaseManager.GetAppPath() + "/DokTypenAusgaben.txt";
                if (!File.Exists(outFile))
                {
                    return retVal;
                }

                string[] docTypIds = File.ReadAllText(outFile).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string val in docTypIds)
                {
                    retVal.Add(new SelectableDocTypeItem() { Selected = true, Id = int.Parse(val) });
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("App GetDokTypenAusgaben", ex);
            }
            return retVal;
        }

        /// write the output DocTypes
        public static void WriteDokTypenAusgaben(List<SelectableDocTypeItem> selectedDokTypes)
        {
            try
            {
                // Only the Id of each passed item is stored; its Selected flag is not. Ids 3 and 7
                // are written as "3;7;", and an empty list writes an empty file. StreamWriter with
                // a path replaces any earlier content.
                string outFile = databaseManager.GetAppPath() + "/DokTypenAusgaben.txt";
                StringBuilder sb = new StringBuilder();
                foreach (SelectableDocTypeItem docType in selectedDokTypes)
                {
                    sb.Append(docType.Id.ToString() + ";");
                }
                using (StreamWriter writer = new StreamWriter(outFile))
                {
                    writer.Write(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("App WriteDokTypenAusgaben", ex);
            }
        }

        /// <summary>
        /// Stop order: the image manager first, then the cloud worker with a 20 ms wait, then OCR
        /// and mail. A cloud worker that is still not stopped gets a further 300 ms wait. Threads
        /// still alive are made background threads last, so they do not keep the process running
        /// (Thread.Abort is not supported on this runtime).
        /// </summary>
        public static void ShutdownLib()
        {
            if (imageManager != null)
            {
                imageManager.Shutdown();
            }
            // The cloud field is not cleared here. The second check below still needs it to see
            // whether the 20 ms stop was enough.
            if (workerCloud != null)
            {
                workerCloud.Stop(20);
            }
            if (workerOCR != null)
            {
                workerOCR.Stop(20);
                // OCR and mail are cleared right after their stop call, so a later initApp creates
                // fresh workers because its null checks pass.
                workerOCR = null;
            }
            if (workerMail != null)
            {
                workerMail.Stop(20);
                workerMail = null;
            }
            // By the time this check runs, the cloud worker has also had the time the OCR and mail
            // stops took. The extra 300 ms is spent only when it still does not report Stopped.
            if (workerCloud != null)
            {
                if (workerCloud.RunningState() != LibFunctions.WorkerBase.ThreadRunningState.Stopped)
                {
                    workerCloud.Stop(300);
                }
            }
            workerCloud = null;

            // The comparison with true is false both for a null field and for a finished thread,
            // so neither case needs a separate check.
            if (workerThread?.IsAlive == true) workerThread.IsBackground = true;
            if (workerThreadOCR?.IsAlive == true) workerThreadOCR.IsBackground = true;
        }

        public static void shutdownApp()
        {
            // Dispatcher.Invoke runs the block on the UI thread and waits for it. That lets
            // callers such as the CheckForUpdate task, which runs on the thread pool, use this
            // method. The crash file is removed on every close that goes through here.
            Current.Dispatcher.Invoke(() =>
            {
                AppClosed = true;
                Vellaza.AppCenterManager.RemoveCrashFile();
                Current.Shutdown();
            });
        }

        /// <summary>
        /// Started in the constructor, read and stopped at the end of OnStartup.
        /// </summary>
        protected System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Overridden as async void, so WPF does not wait for the awaited dialogs. The return
        /// statements after shutdownApp keep the remaining start steps, including the startup
        /// timing, from running.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The three managers are created before any registry or database step, because every
            // later branch, Setup included, uses databaseManager.
            databaseManager = new LibFunctions.DatabaseManager(new DatabaseMapper("ComputerName"));
            imageManager = new LibFunctions.ImageManager(new OpenCVMapper());
            textManager = new LibFunctions.TextManager();

            UIStyles.Init();

            // Logs OS description, runtime description and whether the process runs with the
            // Administrator role, to support diagnostics.
            LibFunctions.Tracer.Info(System.Runtime.InteropServices.RuntimeInformation.OSDescription + " " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription + " IsAdmin:" + IsAdministrator().ToString());

            Registry = new WindowsRegistry();
            // Without the installation key nothing else can be configured, so the app shows a
            // support error and quits.
            if (!Registry.Open())
            {
                await Vellaza.AlertHandler.ShowErrorSupport(Vellaza.AlertHandler.enQuelle.App, "Die Konfigurationsdaten der Installation sind nicht mehr vorhanden.", "Read Registry failed");
                shutdownApp();
                return;
            }
            else
            {
                // An empty BaseDir means no data path has been set up yet, so Setup runs. Setup is
                // not awaited here, and OnStartup goes on to send the startup time while the setup
                // popup is open.
                string sDataPath = Registry.sValue("BaseDir");
                if (sDataPath.Equals(""))
                {
                    LibFunctions.Tracer.Info("sAppPath in Registry leer start Setup");
                    Setup();
                }
                else
                {
                    // The data path must be set before CheckCrash. Its false result is handled
                    // here as a missing data directory: the user either starts Setup again or
                    // quits.
                    databaseManager.SetDBPath(sDataPath);
                    if (!Vellaza.AppCenterManager.CheckCrash())
                    {
                        string sText = "Das Vellaza Datenverzeichnis ist nicht mehr vorhanden.\n\nFalls Sie das Verzeichnis gelöscht haben, um Vellaza neu zu installieren, bestätigen Sie dies bitte.\n\nFalls Sie das Verzeichnis nicht gelöscht haben, wenden Sie sich bitte an den Support.\n\nVellaza neu installieren?";
                        LibFunctions.Tracer.Error(sText);
                        if (MessageBox.Show(sText, "Vellaza Fehler", MessageBoxButton.YesNo, MessageBoxImage.Error,
                                MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes)
                        {
                            LibFunctions.Tracer.Error("Vellaza Verzeichnis nicht mehr vorhanden. Neuinstallation gewählt");
                            // Setup logs this text only after its popup has returned a value.
                            Setup("***********  Vellaza Datenverzeichnis nicht mehr vorhanden. Neuinstallation durch User! **************");
                        }
                        else
                        {
                            LibFunctions.Tracer.Error("Vellaza Verzeichnis nicht mehr vorhanden. Beenden gewählt");
                            shutdownApp();
                            return;
                        }
                    }
                    else
                    {

                        // The device config must load before PasswordStore can be read. A failure
                        // ends the app after the error dialog.
                        if (!(databaseManager.ReadDeviceConfig(false)))
                        {
                            await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.Database, "Datenbank kann nicht geöffnet werden.", "App.databaseManager.ReadDeviceConfig(false) failed");
                            shutdownApp();
                            return;
                        }
                        else
                        {
                            Vellaza.AppCenterManager.Startup();
                            // A PasswordStore of 0 shows the lock screen popup. Any other value
                            // opens the database at once with an empty password through initApp,
                            // which is not awaited.
                            if (databaseManager.deviceConfig.PasswordStore == 0)
                            {
                                new LockScreen(false).ShowPopup("MainWindowInnerPopup");
                            }
                            else
                            {
                                initApp("");
                            }
                        }
                    }
                }
            }

            // The time is sent from the thread pool so the UI thread does not wait for the network
            // call.
            Task.Run(() => Vellaza.AppCenterManager.SendStartup(stopwatch.ElapsedMilliseconds));
            stopwatch.Stop();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Window activation and deactivation are tracked as resume and sleep events.
            Vellaza.AppCenterManager.TrackEvent("OnResume");
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            Vellaza.AppCenterManager.TrackEvent("OnSleep");
        }

        /// <summary>
        /// Native call used by the constructor to bring an already running instance to the front.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public static async Task<bool> CheckIfUpdate()
        {
            // Does nothing when the manager or its device config is missing. That case falls
            // through to the final return true.
            if (databaseManager != null)
            {
                if (databaseManager.deviceConfig != null)
                {
                    if (databaseManager.deviceConfig.bUpdate)
                    {
                        LibFunctions.Tracer.Info("Update " + databaseManager.deviceConfig.oldVersion.ToString());
                        // DoUpdate runs only when the device config flags a pending update.
                        // oldVersion is logged for tracing.
                        if (await databaseManager.DoUpdate() == false)
                        {
                            LibFunctions.Tracer.Error("App.databaseManager.DoUpdate() FAILED Update " + databaseManager.deviceConfig.oldVersion);
                            return false;
                        }
                        else
                        {
                            // The flag is cleared on the in-memory config only after DoUpdate
                            // succeeded, so a failed update leaves it set.
                            databaseManager.deviceConfig.bUpdate = false;

                            System.Reflection.AssemblyName assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
                            System.Version currentVersion = assemblyName.Version;
                            int nAktVersion = currentVersion.Minor * 10000 + currentVersion.Build * 100 + currentVersion.Revision;
                            string cType = Lizenz.GetLizenzTyp().ToString();
                            // The release-notes page gets that version number and the license type
                            // as query values.
                            string src = string.Format("https://www.vellaza.example/releasenotes?Version={0}&Lizenztyp={1}", nAktVersion, cType);

                            var exWebBrowser = new ExtendedBrowser() { Source = new Uri(src) };
                            // Links away from the release notes are kept out of the tab. Any URI
                            // without "releasenotes" in its lowercased text is cancelled and,
                            // unless it is about:blank, opened in the system browser. A null URI
                            // is let through.
                            exWebBrowser.NavigationStarting += (s, e) =>
                            {
                                if (e.Uri == null)
                                {
                                    return;
                                }

                                if (!e.Uri.ToString().ToLower().Contains("releasenotes"))
                                {
                                    e.Cancel = true;
                                    if (!string.Equals(e.Uri.ToString(), "about:blank", StringComparison.OrdinalIgnoreCase))
                                    {
                                        ShellExecuter.ShowBrowser(e.Uri.ToString());
                                    }
                                }
                            };
                            // Requires MainWindow to exist. The browser is added as a new middle
                            // tab and selected, so the notes are shown at once.
                            MainWindow.tabPanelMiddle.Items.Add(exWebBrowser);
                            MainWindow.tabPanelMiddle.SelectedItem = exWebBrowser;
                        }
                    }
                }
            }

            // Reached both when there is no pending update and after a successful one; the start
            // goes on. A failed DoUpdate is the only path that returns false.
            return true;
        }

        private void SetupExceptionHandling()
        {
            // Four hooks cover exceptions from any thread, the application dispatcher, unobserved
            // tasks and this dispatcher. They only log and do not set Handled or SetObserved, so
            // the default handling goes on afterwards.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

            DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
            };

            Dispatcher.UnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Dispatcher.UnhandledException");
            };
        }

        private void LogUnhandledException(Exception ex, string source)
        {
            // For an AggregateException, the message, stack, first inner exception and source are
            // also logged as Info, before the common LogException entry.
            if(ex is AggregateException agEx)
            {
                LibFunctions.Tracer.Info($"LogUnhandledException Message: {agEx.Message}, StackTrace: {agEx.StackTrace}, inner exception: {agEx.InnerException}, source: {agEx.Source}");
            }
            LibFunctions.Tracer.LogException("Unhandled exception " + source, ex);
        }

        public static async Task<bool> initApp(string pw)
        {
            // OpenDB reports through the ref arguments: the error text, whether the app must
            // close, whether the full-text store needs a rebuild, and a reason code used by the
            // switch below.
            string error = "";
            bool closeApp = false;
            bool needsVolltextRebuild = false;
            LibFunctions.DatabaseManager.OpenDBError openDBError = LibFunctions.DatabaseManager.OpenDBError.NoError;
            if (!databaseManager.OpenDB(ref error, pw, false, ref closeApp, ref needsVolltextRebuild, ref openDBError))
            {
                // Polls every 100 ms, without a time limit, until the main window exists and is
                // visible, before any error dialog is shown.
                while (MainWindow == null)
                {
                    await Task.Delay(100);
                }
                while (!MainWindow.IsVisible)
                {
                    await Task.Delay(100);
                }

                // When closeApp is false, only an error is shown and false is returned, and the
                // app stays open.
                if (!closeApp)
                {
                    await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.Database, error);
                }
                else
                {
                    LibFunctions.Tracer.Error(error);
                    switch (openDBError)
                    {
                        // A license error is only logged above, with no dialog.
                        case LibFunctions.DatabaseManager.OpenDBError.LizenzError:
                            {
                                break;
                            }
                        case LibFunctions.DatabaseManager.OpenDBError.KeystoreLost:
                            {
                                // Question returns 1 when the second button label is chosen, as
                                // every use in this class shows. Here 1 reopens the lock screen in
                                // retry mode, and anything else mails the trace and then quits.
                                var answer = await Vellaza.AlertHandler.Question(error, "An Support wenden", "Passwort eingeben");
                                if (answer == 1)
                                {
                                    new LockScreen(true).ShowPopup("MainWindowInnerPopup");
                                }
                                else
                                {
                                    SendTraceViaMail(true);
                                }
                                break;
                            }
                        case LibFunctions.DatabaseManager.OpenDBError.VersionTooOld:
                            {
                                // Choosing the update button runs a visible update check with
                                // killAfter. That check ends in shutdownApp on every path, whether
                                // the update starts or not.
                                Vellaza.AppCenterManager.TrackEvent("VersionTooOld Show Update Info");
                                var answer = await Vellaza.AlertHandler.Question("Die aktuelle Version ist veraltet und wird nicht mehr unterstützt.\n\nBitte laden Sie das neueste Update.", "Beenden", "Update laden");
                                if (answer == 1)
                                {
                                    CheckForUpdate(false, true);
                                }
                                else
                                {
                                    shutdownApp();
                                }
                                break;
                            }
                        case LibFunctions.DatabaseManager.OpenDBError.GeneralError:
                            {
                                // General and unknown errors are handled the same way: the second
                                // button quits, and the first mails the trace and then quits
                                // through killAfter.
                                var answer = await Vellaza.AlertHandler.Question(error, "An Support wenden", "Beenden");
                                if (answer == 1)
                                {
                                    shutdownApp();
                                }
                                else
                                {
                                    SendTraceViaMail(true);
                                }
                                break;
                            }
                        case LibFunctions.DatabaseManager.OpenDBError.LizenzRefreshed:
                            {
                                // Each cancel quits and returns false. After the purchase page and
                                // a second confirmation, initApp calls itself with the same
                                // password. Another LizenzRefreshed result repeats both dialogs.
                                var answer = await Vellaza.AlertHandler.Question(error, "Abbrechen", "Ok");
                                if (answer != 1)
                                {
                                    Vellaza.AppCenterManager.TrackEvent("Lizenz", "ToDoCanceled");
                                    shutdownApp();
                                    return false;
                                }
                                Vellaza.AppCenterManager.TrackEvent("Lizenz", "ToDoContinue");

                                Lizenz.OpenPurchaseDesktopPage();
                                var answer2 = await Vellaza.AlertHandler.Question("Klicken Sie auf \"Lizenz aktualisieren\", nachdem Sie den Kauf erfolgreich abgeschlossen haben.", "Abbrechen", "Lizenz aktualisieren", false, "", "", true);
                                if (answer2 != 1)
                                {
                                    Vellaza.AppCenterManager.TrackEvent("Lizenz", "CanceledRefreshLizenz");
                                    shutdownApp();
                                    return false;
                                }
                                Vellaza.AppCenterManager.TrackEvent("Lizenz", "RefreshLizenz");
                                return await initApp(pw);                                
                            }
                        default:
                            {
                                var answer = await Vellaza.AlertHandler.Question(error, "An Support wenden", "Beenden");
                                if (answer == 1)
                                {
                                    shutdownApp();
                                }
                                else
                                {
                                    SendTraceViaMail(true);
                                }
                                break;
                            }
                    }
                }
               
                // Returned for every failed open except the LizenzRefreshed path, which returns
                // its own result.
                return false;
            }                
            // The full-text database is rebuilt and awaited before any worker starts.
            if(needsVolltextRebuild)
            {
                LibFunctions.Tracer.Error("OpenDB Volltextdatenbank muss wiederhergestellt werden");
                await App.databaseManager.BuildVolltextDB(null, false);
            }
            
            // The null check keeps an OCR worker from an earlier call from being started a second
            // time. This thread is a foreground thread, and ShutdownLib marks it as background if
            // it is still alive at exit.
            if (workerOCR == null)
            {
                workerOCR = new LibFunctions.WorkerOCR(databaseManager.GetDataPath());
                workerThreadOCR = new Thread(new ThreadStart(workerOCR.DoWork));
                workerThreadOCR.Start();
            }
            // The mail import runs when a mail account with its server is stored.
            if (databaseManager.ReadMailConfigData(out LibFunctions.MailConfigData mailConfigData) && !string.IsNullOrEmpty(mailConfigData.UrlMailserver) && !string.IsNullOrEmpty(mailConfigData.Postfach))
            {
                StartWorkerMail(mailConfigData);
            }
            // A configured cloud syncs from the start. The null check keeps the worker that a cloud
            // install in setup already started.
            if (workerCloud == null && databaseManager.AktCloudProvider.Type != LibFunctions.CloudProvider.ProviderTypes.NoCloud)
            {
                databaseManager.startWorkerThreadCloud(true);
            }
            // The image manager must be started before scanned pages are loaded. A negative count
            // means unfinished pages were deleted. The error dialog is not awaited, so start-up
            // goes on.
            imageManager.Startup();
            if (imageManager.LoadScannedPages() < 0)
            {
                Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.Database, "Aufgrund von inkonsistenten Daten wurden die Seiten, die sich noch in der Bearbeitung befunden haben, gelöscht.");
            }

            // A separate registry instance supplies the trace settings. The defaults are level 99
            // and size 2 when a value is missing.
            WindowsRegistry settings = new WindowsRegistry();
            settings.Open();
            int nTraceLevel = settings.DWValue("TraceLevel", 99);
            databaseManager.SetTraceLevel(nTraceLevel);
            int nTraceSize = settings.DWValue("TraceFileSize", 2);
            databaseManager.SetTraceFileSize(nTraceSize);

            // The document types, countries and settings are loaded only after the database is
            // open.
            DocType = new Vellaza.DocType();

            Countries = new Countries();

            Vellaza.SettingsManager.Load();
            // A silent check. The StartupCheckUpdate registry value decides inside CheckForUpdate
            // whether it contacts the server at all.
            CheckForUpdate(true);
            return true;
        }

        public static bool IsAdministrator()
        {
            // Stays false when the identity or role query throws, so a failure reads as "not an
            // administrator".
            bool isAdmin = false;
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("App IsAdministrator", ex);
            }
            return isAdmin;
        }

        /// <summary>
        /// A running worker (after a new login: the earlier account) is stopped first, so the new
        /// account is used at once. A background thread, so a blocked IMAP read (also in a worker
        /// that did not stop in time) does not keep the process running after closing.
        /// </summary>
        public static void StartWorkerMail(LibFunctions.MailConfigData mailConfigData)
        {
            workerMail?.Stop(20);
            workerMail = new LibFunctions.WorkerMail(mailConfigData);
            workerThreadMail = new Thread(new ThreadStart(workerMail.DoWork)) { IsBackground = true };
            workerThreadMail.Start();
        }

        public static void SetNeedsLoadDocs()
        {
            needToReloadTrefferListen = true;
        }

        public static void UnSetNeedsLoadDocs()
        {
            needToReloadTrefferListen = false;
        }

        public static void SendTraceViaMail(bool killAfter = false, bool addHistory = false, bool addDB = false, string checkData = "")
        {
            // The whole sequence runs on the UI thread, which can be reached from any thread. The
            // wait cursor shows while the mail client is prepared and is reset at the end.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                Vellaza.AppCenterManager.TrackEvent("SendTraceViaMail");
                CysaTia.Classes.MAPIMail eMail = new CysaTia.Classes.MAPIMail();
                // The trace file is always attached. The history export, the checkData path and
                // the database file are added only when requested.
                List<string> attachments = new List<string> { App.databaseManager.GetDataPath() + "/Trace.txt" };

                if (addHistory)
                {
                    attachments.Add(AddHistoryAttachment());
                }
                if(!string.IsNullOrEmpty(checkData))
                {
                    attachments.Add(checkData);
                }
                if(addDB)
                {
                    attachments.Add(App.databaseManager.GetDataPath() + "/database/MainDB.dat");
                }

                eMail.Send("Vellaza Trace", "", "", "Support@Vellaza.example", attachments);

                if (killAfter)
                {
                    // When called from the UI thread, shutdownApp's Invoke runs inline, so the
                    // shutdown is requested before the cursor is reset.
                    shutdownApp();
                }

                System.Windows.Input.Mouse.OverrideCursor = null;
            });
        }

        public static string AddHistoryAttachment()
        {
            string fileTemp = "";
            try
            {
                // An empty string is returned when there is no database manager or the history
                // cannot be opened.
                if (App.databaseManager == null)
                {
                    return fileTemp;
                }
                // The export always goes to History.txt in the user's temp folder, and an earlier
                // export is deleted first.
                fileTemp = Path.GetTempPath() + "History.txt";
                if (App.databaseManager.OpenHistory() == false)
                {
                    return "";
                }

                if (File.Exists(fileTemp))
                {
                    File.Delete(fileTemp);
                }

                using (StreamWriter writer = new StreamWriter(fileTemp))
                {
                    for (; ;)
                    {
                        try
                        {
                            LibFunctions.HistoryRow row = App.databaseManager.FetchNextHistoryRow();

                            // A row whose creation time is DateTime.MinValue marks the end of the
                            // history.
                            if (row.m_AnlageDateTime == DateTime.MinValue)
                            {
                                break;
                            }
                            // One tab-separated line per row, with seven columns: Sequenz,
                            // creation time, device, object type, change type, access key and
                            // data.
                            writer.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", row.m_Sequenz, row.m_AnlageDateTime.ToString(), row.m_sDevice, row.m_ObjectType, row.m_ChangeType, row.m_AccessKey, row.m_sData));
                        }
                        catch (Exception ex)
                        {
                            // A failing row is logged and the loop goes on with the next fetch.
                            LibFunctions.Tracer.LogException("HilfePage AddHistoryAttachment in while Schleife", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("AddHistoryAttachment", ex);
            }
            return fileTemp;
        }

        public static void CheckForUpdate(bool invisible = false, bool killAfter = false, bool beta = false)
        {
            // A visible check is counted as manual and shows a progress dialog. An invisible check
            // first asks the registry whether start-up checks are enabled.
            if (!invisible)
            {
                Vellaza.AppCenterManager.TrackEvent("CheckUpdate", "Manual");
                MainWindow.ShowProgressDialog("Suche nach Updates ...");
            }
            else
            {
                try
                {
                    if (Vellaza.SettingsManager.registry == null)
                    {
                        if (killAfter)
                        {
                            shutdownApp();
                        }
                        return;
                    }

                    // The value defaults to 1 (check) when it is missing. 0 or -1 disables the
                    // check. With killAfter set, every path out of this method ends in
                    // shutdownApp, including the early returns.
                    int bRc = Vellaza.SettingsManager.registry.DWValue("StartupCheckUpdate", 1);
                    if (bRc == -1 || bRc == 0)
                    {
                        if (killAfter)
                        {
                            shutdownApp();
                        }
                        return;
                    }
                }
                catch (Exception)
                {
                    if (killAfter)
                    {
                        shutdownApp();
                    }
                    return;
                }

            }

            // The web service call and the following dialogs run on a thread-pool task, so the
            // caller returns at once.
            Task.Run(async () => {
                try
                {
                    UserConnectService.UserConnectService service = new UserConnectService.UserConnectService();
                    Releases releases = service.GetAktReleases(1);

                    System.Reflection.AssemblyName assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
                    System.Version currentVersion = assemblyName.Version;
                    // Builds a number from Major, Minor and Build: 3.4.12 gives 3*10000 + 4*100 +
                    // 12 = 30412. It is compared with nMinVersion, nAktVersion and nBetaVersion
                    // from the server.
                    int nVersion = currentVersion.Major * 10000 + currentVersion.Minor * 100 + currentVersion.Build;

                    if (!invisible)
                    {
                        await MainWindow.HideProgressdialog();
                    }

                    // Below the server's minimum the update is forced: the first button quits, and
                    // the second starts the installer.
                    if (nVersion < releases.nMinVersion)
                    {
                        Vellaza.AppCenterManager.TrackEvent("CheckUpdate", string.Format("Zwangsupdate verfügbar alt:{0} neu:{1}", nVersion, releases.nMinVersion));

                        var answer = await Vellaza.AlertHandler.Question("Auf Grund von wichtigen technischen Änderungen muss Ihre aktuelle Version durch ein Update ersetzt werden.", "Beenden", "Update installieren", false, "https://www.vellaza.example/releasenotes", "Versionshinweise", false);
                        // An answer of 0 is the first button, here the quit choice.
                        if (answer == 0)
                        {
                            Vellaza.AppCenterManager.TrackEvent("CheckUpdate", string.Format("Zwangsupdate abgebrochen alt:{0} neu:{1}", nVersion, releases.nMinVersion));
                            shutdownApp();
                        }
                        else
                        {
                            Vellaza.AppCenterManager.TrackEvent("CheckUpdate", string.Format("Zwangsupdate gestartet alt:{0} neu:{1}", nVersion, releases.nMinVersion));
                            // The installer is expected next to the running executable and is
                            // started through the shell. The app shuts down afterwards even if the
                            // start failed and the error was shown.
                            string startupPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                            var startInfo = new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = startupPath + "\\VellazaSetup.exe",
                                UseShellExecute = true
                            };
                            try
                            {
                                System.Diagnostics.Process.Start(startInfo);
                            }
                            catch (Exception ex)
                            {
                                await Vellaza.AlertHandler.ShowErrorSupport(Vellaza.AlertHandler.enQuelle.App, "Das Update kann nicht gestartet werden.", string.Format("Das Zwangsupdate kann nicht gestartet werden. AktVersion:{0}, File:{1} {2}", nVersion, startInfo.FileName, ex.Message));
                            }
                            shutdownApp();
                        }
                    }
                    else if (releases.nAktVersion > nVersion || (beta && releases.nBetaVersion > nVersion))
                    {
                        // Offered when the server's current version is newer, or when beta is
                        // requested and the beta version is newer. For example, 30412 against
                        // nAktVersion 30500 offers an update. The event logs nAktVersion even when
                        // only the beta version is newer.
                        Vellaza.AppCenterManager.TrackEvent("CheckUpdate", string.Format("Update verfügbar alt:{0} neu:{1}", nVersion, releases.nAktVersion));

                        var answer = await Vellaza.AlertHandler.Question("Es ist ein Update verfügbar. Möchten Sie es jetzt installieren?\n\nVellaza wird dann beendet.", "Abbrechen", "Update installieren", false, "https://www.vellaza.example/releasenotes", "Versionshinweise", false);
                        // Declining a regular update keeps the app running unless killAfter was
                        // requested.
                        if (answer == 0)
                        {
                            Vellaza.AppCenterManager.TrackEvent("CheckUpdate", string.Format("Update abgebrochen alt:{0} neu:{1}", nVersion, releases.nAktVersion));

                            if (killAfter)
                            {
                                shutdownApp();
                            }
                        }
                        else
                        {
                            Vellaza.AppCenterManager.TrackEvent("CheckUpdate", string.Format("Update gestartet alt:{0} neu:{1}", nVersion, releases.nAktVersion));
                            string startupPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                            var startInfo = new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = startupPath + "\\VellazaSetup.exe",
                                UseShellExecute = true
                            };
                            try
                            {
                                System.Diagnostics.Process.Start(startInfo);
                            }
                            catch (Exception ex)
                            {
                                await Vellaza.AlertHandler.ShowErrorSupport(Vellaza.AlertHandler.enQuelle.App, "Das Update kann nicht gestartet werden.", string.Format("Das Update kann nicht gestartet werden. AktVersion:{0}, File:{1} {2}", nVersion, startInfo.FileName, ex.Message));
                            }
                            shutdownApp();
                        }
                    }
                    else
                    {
                        // The "up to date" message appears only for a manual check; a silent
                        // start-up check stays quiet.
                        Vellaza.AppCenterManager.TrackEvent("CheckUpdate", "Kein Update verfügbar " + nVersion);
                        if (!invisible)
                        {
                            await Vellaza.AlertHandler.ShowInfo("Vellaza ist auf dem aktuellsten Stand.", true);
                        }
                        if (killAfter)
                        {
                            shutdownApp();
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as a service error or missing release data, quits when
                    // killAfter is set. Otherwise only a manual check closes its progress dialog
                    // and shows an error.
                    if (killAfter)
                    {
                        shutdownApp();
                    }
                    else
                    {
                        if (!invisible)
                        {
                            await App.MainWindow.HideProgressdialog();
                            await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.Database, "Bei der Suche nach Updates ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.");
                        }
                    }
                }
            });
        }

        public static async Task<bool> Setup(string sOnError = "")
        {
            bool? rc = null;

            PopupSetup popupSetup = new PopupSetup();
            // Dispatcher.Invoke with an async lambda returns that lambda's Task. Awaiting it makes
            // sure rc is set before it is read below.
            await Current.Dispatcher.Invoke(async () =>
            {
                rc = await popupSetup.ShowPopup("MainWindowInnerPopup");
            });
            // A popup that returns no value ends Setup with false, and nothing below runs.
            if (!rc.HasValue)
            {
                return false;
            }

            // After a completed setup, the document types and settings are loaded. The crash check
            // and the setup event run, and a default scan template is created.
            DocType = new Vellaza.DocType();

            Vellaza.SettingsManager.Load();
            Vellaza.AppCenterManager.CheckCrash();
            Vellaza.AppCenterManager.SendSetup();
            scanner.CreateDefaultTemplate();

            if (!string.IsNullOrEmpty(sOnError))
            {
                // The message passed in by OnStartup is logged only after a completed setup.
                LibFunctions.Tracer.Error(sOnError);
            }

            return rc.Value;
        }

        public static string GetRegistryString(string key)
        {
            // Returns "" before the registry has been opened in OnStartup.
            if (Registry == null)
            {
                return "";
            }
            return Registry.sValue(key);
        }

        public static int GetRegistryDWValue(string key)
        {
            // Returns -1 before the registry is opened. Once it is open, a missing value gives the
            // default 0, so -1 and 0 can be told apart.
            if(Registry == null)
            {
                return -1;
            }
            return Registry.DWValue(key, 0);
        }

        public static void SetRegistryString(string key, string value)
        {
            // Writes are silently skipped until the registry has been opened.
            if (Registry == null)
            {
                return;
            }
            Registry.SetValue(key, value);
        }

        public static void SetRegistryDWValue(string key, int value)
        {
            // Like SetRegistryString, this does nothing before OnStartup has opened the registry.
            if (Registry == null)
            {
                return;
            }
            Registry.SetValue(key, value);
        }

    }
}
