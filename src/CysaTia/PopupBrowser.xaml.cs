/*
 * A modal window that hosts an embedded browser for signing in to a cloud provider or setting up a
 * cloud connection. The constructor checks browser compatibility and sizes the window. For
 * OneDrive and iCloud it turns off persistent cookies and uses the older browser control; other
 * providers get the WebView-compatible control. The Loaded handler runs either the sign-in or the
 * full install through the database manager, sets DialogResult and closes. OnClosed cancels the
 * install unless the rc field records success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using System.Windows.Navigation;
using System.Windows.Automation;
using static System.Net.Mime.MediaTypeNames;
using Vellaza;
using System.Windows.Automation.Provider;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using LibFunctions;
using static LibFunctions.CloudProvider;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using static LibFunctions.DatabaseManager;
using System.Windows.Interop;
using System.Collections.Generic;
using static CysaTia.App;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for PopupBrowser.xaml
    /// </summary>
    public partial class PopupBrowser : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Result of InstallCloudConnect: 1 is treated as success, -1 as an error, and 0 as nothing
        /// done. OnClosed reads it.
        /// </summary>
        int rc = 0;
        /// <summary>
        /// Set on the first OnClosed call. It stops DialogResult from being set on a window that
        /// has already closed, and stops the close logic from running twice.
        /// </summary>
        bool closed = false;

        #region Session cookies
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        private const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;
        private const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;

        /// <summary>
        /// Copies the int option value into unmanaged memory and passes it to WinINet with a null
        /// handle, which applies it to the whole process. The memory is freed right after the call.
        /// </summary>
        public static void SuppressCookiePersistence()
        {
            IntPtr optionPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            Marshal.StructureToPtr(INTERNET_SUPPRESS_COOKIE_PERSIST, optionPtr, true);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SUPPRESS_BEHAVIOR,
                              optionPtr, sizeof(int));
            Marshal.FreeCoTaskMem(optionPtr);
        }
        #endregion


        public PopupBrowser(ProviderTypes provider, bool isInSetup, NavigationService navigationService, CloudProvider cloudProvider, PopupCloud popupCloud, enInstallMode InstallMode, SetupHomeScreen setupHomeScreen = null, bool signInOnly=false)
        {
            WindowsRegistry registry = new WindowsRegistry();
            // If the check fails, the window closes before InitializeComponent runs and the
            // constructor returns at once.
            if (!registry.SetBrowserVersion())
            {
                AlertHandler.ShowErrorSupport(AlertHandler.enQuelle.Cloud, "Ihr Web-Browser ist nicht kompatibel. Die Cloudeinrichtung kann nicht gestartet werden.");
                this.Close();
                return;
            }
            InitializeComponent();
            var h = new WindowInteropHelper(App.MainWindow);
            var screen = Screen.FromHandle(h.Handle);

            // Height is capped at 800 pixels. Example: a 720-pixel working area gives 720, and a
            // 1040-pixel one gives 800.
            this.Height = screen.WorkingArea.Height < 800 ? screen.WorkingArea.Height : 800;

            MarvinsBrowser Browser = null;
            if (provider == CloudProvider.ProviderTypes.OneDrive ||
                provider == CloudProvider.ProviderTypes.OneDrive2021 ||
                provider == CloudProvider.ProviderTypes.OneDriveBusiness ||
                provider==ProviderTypes.iCloud) //Bei OneDrive muss Einschalten des Session-Cookies gespeichert werden
            {
                SuppressCookiePersistence();
                Browser = new MarvinsOldBrowser();
            }
            else
                Browser = new MarvinsWebViewCompatible();

            AddChild(Browser);  
            // The whole sign-in or install flow runs once the window has loaded, so the browser
            // control is already in the window.
            this.Loaded += async (a, b) =>
            {
                if (signInOnly)
                {
                    bool signInResult = true;
                    // With no REST client yet, a connection is opened first. Install only runs if
                    // that succeeded.
                    if (App.databaseManager.cloudRESTClient == null) //Verbindung überprüfen und evtl. erstmalig aufbauen
                    {
                        signInResult = await App.databaseManager.OpenCloudConnect(ProviderTypes.NoCloud);
                    }
                    if(signInResult)
                        signInResult = await App.databaseManager.cloudRESTClient.Install(Browser, null);
                    // Setting DialogResult on a window that has already closed would throw, so the
                    // closed flag guards it.
                    if (!closed)
                        this.DialogResult = signInResult;
                    this.Close();
                }
                else
                {
                    // The install is given the browser, the setup flag, the navigation service and
                    // the install mode.
                    rc = await App.databaseManager.InstallCloudConnect(provider, Browser, isInSetup, navigationService, InstallMode);

                    if (!closed)
                        this.DialogResult = rc != 0;
                    this.Close();

                    // Success and error both close the calling cloud popup with true, but only
                    // outside setup and only when a popup was passed.
                    if (rc == 1) //Success
                    {
                        if(!isInSetup && popupCloud != null)
                            await popupCloud.ClosePopup(true);
                    }
                    else if (rc == -1) //Fehler
                    {
                        if (!isInSetup && popupCloud != null)
                            await popupCloud.ClosePopup(true);
                    }
                    // Telemetry is sent for any non-zero result, with the provider name and rc as
                    // properties.
                    if(rc!=0)
                    {
                        //AppCenter
                        Dictionary<string, string> properties = new Dictionary<string, string>();
                        properties.Add("New Provider",provider.ToString());
                        properties.Add("Mode",rc.ToString());
                        AppCenterManager.TrackEvent("InstallCloudConnect",properties);
                    }
                }
            };
            // The main window is set as owner so the modal window belongs to it.
            this.Owner = App.MainWindow;
        }


        public bool? ShowPopup()
        {
            bool? dialogresult;
            try
            {
                // ShowDialog blocks until the window closes. Reading Value throws on a null
                // result, and that case is caught and returns false, as any other failure does.
                dialogresult = base.ShowDialog();
                dialogresult = dialogresult.Value;
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException(nameof(PopupBrowser)+" "+nameof(Show), ex);
                dialogresult = false;
            }
            return dialogresult;
        }

        /// <summary>
        /// Only the first call runs the base handler. Anything other than success (rc 1) cancels
        /// the pending cloud install.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (closed)
                return;
            else
            {
                
                base.OnClosed(e);
                closed = true;
                if(rc!=1)
                    App.databaseManager.CancelInstallCloudConnect();
            }
        }
    }
}
