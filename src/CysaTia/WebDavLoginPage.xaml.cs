/*
 * A login page for a WebDAV-style cloud connection, used either inside a navigation flow or alone
 * in a cloud popup (signInOnly). The constructor takes the shared REST client from
 * App.databaseManager, or in sign-in-only mode creates one for the current provider. The outcome
 * lives in bOK: null while pending, true after a successful InstallLogin, false on cancel.
 * login(pd) hands over the progress dialog and polls until bOK is set. In sign-in-only mode a
 * success or cancel closes the popup instead.
 */
using Vellaza;
using LibFunctions;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for WebDavLoginPage.xaml
    /// </summary>
    public partial class WebDavLoginPage : Page
    {
        /// <summary>
        /// A failed login leaves this null, so the user can retry while login() keeps waiting.
        /// </summary>
        bool? bOK = null;
        /// <summary>
        /// Set by login() or, in sign-in-only mode, by the constructor; while it is null the login
        /// button only logs an error.
        /// </summary>
        ProgressDialog _pd;
        bool _signInOnly;
        PopupCloud _popupCloud;

        /// <summary>
        /// Performs the login; it stays null when the constructor returns early.
        /// </summary>
        LibFunctions.eAREST cloudRESTClient;

        /// <summary>
        /// Create the webdavLogin or signInOnly page
        /// Set the title show and hide the url textfield
        /// 
        /// </summary>
        /// <param name="provider">Title of the Page, like WebDAV, ownCloud, NextCloud</param>
        /// <param name="showUrl">True, if the url textfiled is available (-> WebDAV), false if pre config values -> ownCloud, or NextCloud)</param>
        /// <param name="signInOnly">True, if create only the sign in page (in settings), else the page is used to connect WebDAV without EDV system</param>
        public WebDavLoginPage(string provider, bool showUrl, bool signInOnly, PopupCloud popupCloud = null)
        {
            InitializeComponent();
            bOK = null;
            _signInOnly = signInOnly;
            _popupCloud = popupCloud;
            WebDAVTitle.Text = provider;

            loginButton.DataContext = this;

            cloudRESTClient = App.databaseManager.cloudRESTClient;

            // Without a shared client, only sign-in-only mode creates its own. The early returns
            // skip the hints, the URL field setup, focus handling and dialog creation, and leave
            // cloudRESTClient null.
            if (cloudRESTClient == null)
            {
                if (_signInOnly == false)
                {
                    Tracer.Error("WebDavLoginPage cloudRESTClient == null !_signInOnly");
                    return;
                }
                cloudRESTClient = LibFunctions.eAREST.Create(App.databaseManager.AktCloudProvider.Type);
                if (cloudRESTClient == null)
                {
                    Tracer.Error($"WebDavLoginPage eAREST.Create failed {App.databaseManager.AktCloudProvider.Type}");
                    return;
                }
                cloudRESTClient.readConfig(App.databaseManager.GetAppPath(), false);
            }
            // At most one provider-specific hint becomes visible, for three known provider types;
            // all others show none.
            if (cloudRESTClient.ProviderType == CloudProvider.ProviderTypes.MagentaCloud)
            {
                MagentaHint.Visibility = Visibility.Visible;
            }
            else if (cloudRESTClient.ProviderType == CloudProvider.ProviderTypes.StratoHiDrive)
            {
                StratoHint.Visibility = Visibility.Visible;
            }
            else if (cloudRESTClient.ProviderType == CloudProvider.ProviderTypes.ionosHiDrive)
            {
                IonosHint.Visibility = Visibility.Visible;
            }
            // When showUrl is false both URL controls collapse, and btnLogin_Click then skips the
            // URL check because it tests visibility.
            tbUrlTitle.Visibility = showUrl ? Visibility.Visible : Visibility.Collapsed;
            tbUrl.Visibility = showUrl ? Visibility.Visible : Visibility.Collapsed;

            // Fokus für eine sichtbare TextBox setzen, wenn die Seite geladen wird
            this.Loaded += (a,b) =>
            {
                // Verzögert ausführen, um sicherzustellen, dass das UI bereit ist
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new Action(() =>
                    {
                        // The URL box gets focus when visible, otherwise the user name box does.
                        if (tbUrl != null && tbUrl.Visibility == Visibility.Visible)
                        {
                            tbUrl.Focus();
                        }
                        else if (tbBenutzer != null)
                        {
                            tbBenutzer.Focus();
                        }
                    }));
            };

            if (_signInOnly)
            {
                // In sign-in-only mode the page owns its progress dialog and pre-fills the URL
                // with the client's base URL.
                _pd = new ProgressDialog("",0);
                tbUrl.Text = cloudRESTClient?.sBaseUrl();
            }
        }

        /// <summary>
        /// Checks for empty values before trimming, so leading or trailing spaces in the password
        /// are removed before login.
        /// </summary>
        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            string sUser = tbBenutzer.Text;
            string sPasswd = tbPassword.Text;
            string sUrl = tbUrl.Text;
            if (string.IsNullOrWhiteSpace(sUser))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Bitte geben Sie einen Benutzernamen ein.", "User empty");
                return;
            }
            if (string.IsNullOrWhiteSpace(sPasswd))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Bitte geben Sie ein Passwort ein.", "Password empty");
                return;
            }
            if (tbUrl.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(sUrl))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Bitte geben Sie eine Url ein.", "Url empty");
                return;
            }

            sUser = sUser.Trim();
            sPasswd = sPasswd.Trim();
            sUrl = sUrl.Trim();

            if (_pd == null)
            {
                Tracer.Error("WebDavLoginPage _pd == null");
                return;
            }
            _pd.updateText("Verbinde ...");
            _pd.Show();
            // The last argument is true only outside sign-in-only mode. On failure, later error
            // checks override earlier ones, the default message appends the client's LastError,
            // and bOK stays null.
            if (await cloudRESTClient.InstallLogin(sUser, sPasswd, sUrl, false, _pd, _signInOnly == false) == false)
            {
                string sEMsg = "Unerwarteter Fehler\nTechnische Details:\n" + cloudRESTClient.LastError;
                if (cloudRESTClient.LastErrorId == eAREST.enError.Unauthorized)
                {
                    sEMsg = "Benutzer oder Passwort ungültig.";
                }
                if (cloudRESTClient.LastErrorId == eAREST.enError.NoInternetConnect)
                {
                    sEMsg = "Es kann zurzeit keine Verbindung zur Cloud aufgebaut werden. Überprüfen Sie Ihre Internetverbindung.";
                }
                if (cloudRESTClient.LastErrorId == eAREST.enError.ZertifikatUngueltig)
                {
                    sEMsg = "Das Zertikikat des Servers ist ungültig oder nicht in der Liste vertrauenswürdigen Zertifikate enthalten.";
                }
                await AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, sEMsg);
                return;
            }
            // Set before the popup closes, so a waiting login() returns true.
            bOK = true;
            if (_signInOnly)
            {
                await _popupCloud.ClosePopup(bOK);
            }
            return;
        }

        /// <summary>
        /// Going back in navigation takes precedence; the popup closes only when there is no back
        /// entry and the page is in sign-in-only mode.
        /// </summary>
        private async void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            bOK = false;
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            else if (_signInOnly)
            {
                await _popupCloud.ClosePopup(bOK);
            }
        }

        /// <summary>
        /// Replaces the progress dialog, then polls every 50 ms; it returns only after a button
        /// sets bOK, and true means success.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> login(ProgressDialog pd)
        {
            _pd = pd;
            while (bOK == null)
            {
                await System.Threading.Tasks.Task.Delay(50);
            }
            return bOK == true;
        }
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler and marks the event handled so the
            // page does not navigate itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter or Return runs the same validation and login as the button; the handler
            // ignores its null sender and arguments.
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                btnLogin_Click(null, null);
            }
        }
    }
}
