/*
 * Shows a mail login form in a DialogHost, prefilled from stored mail settings, and lets the
 * caller of Login await the outcome. Login opens the dialog and keeps its session for ClosePopup,
 * then polls the closed flag every 50 ms. It returns mailConfigData: the newly saved settings
 * after a login, null after cancel, or the settings read at construction if showing the dialog
 * failed. The login button validates provider, address and password, saves the settings and starts
 * the mail worker, then closes. If saving fails, the dialog stays open.
 */
using LibFunctions;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Vellaza;
using MaterialDesignThemes.Wpf;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für PopupEmailLogin.xaml
    /// </summary>
    public partial class PopupEmailLogin : UserControl
    {
        #region Eigenschaften

        /// <summary>
        /// Set by the DialogHost opened callback; ClosePopup uses it to close the dialog.
        /// </summary>
        DialogSession dialogSession = null;
        public bool? result = null;
        /// <summary>
        /// Login's wait loop ends only when this is true. It is set by ClosePopup or by a failure
        /// to show the dialog.
        /// </summary>
        public bool closed = false;
        private MailConfigData mailConfigData;
        public event EventHandler Finished;
        /// <summary>
        /// IMAP servers of the providers in cbEmailProvider, in the order of MailConfigData.MailSystem.
        /// </summary>
        private static readonly string[] MailServer = { "outlook.office365.com", "imap.gmail.com", "imap.gmx.net" };

        #endregion

        public PopupEmailLogin()
        {
            InitializeComponent();

            cbEmailProvider.ItemsSource = new string[] { "Outlook", "Gmail", "GMX" };
            if (App.databaseManager.ReadMailConfigData(out mailConfigData))
            {
                tbEmail.Text = mailConfigData.Postfach;
                tbPasswort.Password = mailConfigData.Password;
                // The stored enum value is used as the combo box index, so the provider names must
                // stay in enum order.
                cbEmailProvider.SelectedIndex = (int)mailConfigData.mailSystem;
                cbDeleteAfterImport.IsChecked = mailConfigData.bDelete;
            }

        }

        public async Task<MailConfigData> Login(string host = "MainWindowInnerPopup")
        {
            try
            {
                // Any inner popup that is already open is closed before this dialog is shown on
                // the host.
                if (App.MainWindow.InnerpopupDialog.IsOpen)
                {
                    App.MainWindow.InnerpopupDialog.IsOpen = false;
                }
                await DialogHost.Show(this, host, (sender, eventargs) =>
                {
                    this.dialogSession = eventargs.Session;
                });
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("MailConfigData ShowPopup", ex);
                result = false;
                closed = true;
            }

            // Login returns only once closed is set, whether or not the awaited Show call has
            // already finished.
            while (!closed)
            {
                await Task.Delay(50);
            }

            return mailConfigData;
        }
        public async Task<bool> ClosePopup(bool? result = null)
        {
            try
            {
                // Closes the dialog only if a session exists and has not already ended.
                if (dialogSession != null && !dialogSession.IsEnded)
                {
                    dialogSession.Close(false);
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("ClosePopup", ex);
            }

            // Set even if closing threw, so Login's wait loop always ends.
            this.closed = true;
            return true;
        }

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (cbEmailProvider.SelectedIndex == -1)
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bitte wählen Sie einen E-Mail Provider aus.", "", "", "");
                cbEmailProvider.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(tbEmail.Text))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bitte geben Sie eine gültige E-Mail Adresse ein.", "", "", "");
                tbEmail.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(tbPasswort.Password))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bitte geben Sie ein gültiges Passwort ein.", "", "", "");
                tbPasswort.Focus();
                return;
            }

            // A stored server is kept while the provider stays the same; otherwise the provider's
            // server is stored.
            MailConfigData.MailSystem mailSystem = (MailConfigData.MailSystem)cbEmailProvider.SelectedIndex;
            // For example, Gmail stored with its own server and Gmail still selected keeps that
            // server, while switching to GMX stores "imap.gmx.net".
            string sServer = (mailConfigData != null && mailConfigData.mailSystem == mailSystem && !string.IsNullOrEmpty(mailConfigData.UrlMailserver)) ? mailConfigData.UrlMailserver : MailServer[cbEmailProvider.SelectedIndex];
            mailConfigData = new MailConfigData { Postfach = tbEmail.Text, Password = tbPasswort.Password, bDelete = cbDeleteAfterImport.IsChecked.Value, mailSystem = mailSystem, UrlMailserver = sServer };
            Mouse.OverrideCursor = Cursors.Wait;
            // At this point mailConfigData already holds the new, unsaved values. On failure the
            // cursor is reset, an error is shown and the dialog stays open.
            if (!App.databaseManager.WriteMailConfigData(mailConfigData))
            {
                Mouse.OverrideCursor = null;
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Beim Anmelden ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "PopupEmailLogin btnLogin_Click WriteMailConfigData returned false", "", "");
                return;
            }

            // The mail worker is started only after the settings have been written successfully.
            App.StartWorkerMail(mailConfigData);
            Mouse.OverrideCursor = null;
            await ClosePopup();
        }

        private async void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the data makes Login return null, which tells its caller the login was
            // cancelled.
            this.mailConfigData = null;
            await ClosePopup();
        }   
    }
}
