/*
 * Registers a new customer from a first name, last name and optional e-mail entered on a WPF page,
 * then creates a licence order for that customer through a UserConnectService client. The
 * constructor stores the two hosting objects that are later used to leave the page, and it focuses
 * the first-name box. On finish, the input is checked on the UI thread and the service calls run
 * inside Task.Run. Their results come back through captured locals (rc, rcCreateOrder,
 * RegisterTiming), which are read only after the await completes. Cancel returns the setup host to
 * its default content, while a successful finish either closes the popup or navigates to the setup
 * home screen.
 */
using Vellaza;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CysaTia
{
    public partial class UserRegistration : Page
    {
        /// <summary>
        /// Setup host that gets its default content back on cancel and has its Background cleared
        /// after success; it may be null, and each use checks for that.
        /// </summary>
        private PopupSetup _popupSetup;
        /// <summary>
        /// Optional popup host; when it is set, a successful registration closes it instead of
        /// navigating.
        /// </summary>
        private Popup _popup;

        public UserRegistration(PopupSetup popupSetup, Popup popup)
        {
            Vellaza.AppCenterManager.TrackEvent("Opened_UserRegistrationPage");
            InitializeComponent();
            _popupSetup = popupSetup;
            _popup = popup;
            tbVorname.Focus();
            // Activating the main window can throw; the exception is only logged, so the page
            // still opens.
            try
            {
                Application.Current.MainWindow.Activate();
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("UserRegistration MainWindow Activate", ex);
            }
        }

        private async void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("UserRegistrationPage", "Cancel click");
            // With no setup host there is nothing to return to, so the click only logs an error.
            if (_popupSetup != null)
                _popupSetup.SetDefaultContent();
            else
                LibFunctions.Tracer.Error("UserRegistrationPage _popupSetup is null");
        }

        private async void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled first so that a second click cannot start a parallel registration;
                // every failure path below enables it again.
                btnFinish.IsEnabled = false;
                AppCenterManager.TrackEvent("UserRegistrationPage", "Finish click");

                string email = tbEmail.Text?.Trim();

                // The e-mail is optional: a blank field skips validation and the trimmed text is
                // passed on as the address.
                if (!String.IsNullOrWhiteSpace(email))
                {
                    bool validEmail = RegexUtilities.IsValidEmail(email);

                    if (!validEmail)
                    {
                        tbEmail.Select(0, email.Length);
                        tbEmail.Focus();
                        await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bitte geben Sie eine gültige E-Mail Adresse ein oder lassen das Feld leer.");
                        btnFinish.IsEnabled = true;
                        return;
                    }
                }

                ButtonProgressAssist.SetIsIndeterminate(btnFinish, true);
                ButtonProgressAssist.SetIsIndicatorVisible(btnFinish, true);

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                Dictionary<string, string> RegisterTiming = new Dictionary<string, string>();

                // The wait cursor stays until Task.Run has returned, on both success and failure.
                Mouse.OverrideCursor = Cursors.Wait;
                CysaTia.UserConnectService.Customer customer = new CysaTia.UserConnectService.Customer();

                customer.FirstName = tbVorname.Text.Trim();
                customer.LastName = tbNachname.Text.Trim();
                customer.EmailAddress = email;
                customer.CountryId = 1;

                Version myVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                int nVersion = myVersion.Minor * 10000 + myVersion.Build * 100 + myVersion.Revision;
                customer.ExternalCustomerId = nVersion.ToString();

                // Written inside the background task and read only after the await, so the write
                // always happens before the read.
                UserConnectService.rcCustomerLizenz rcCreateOrder = null;
                bool rc = false;
                // The token lookup and the service calls run off the UI thread. The lambda signals
                // failure only by leaving rc false, after it has shown its own alert.
                await Task.Run(async () =>
                {
                    try
                    {
                        int nToken = App.databaseManager.GetToken(customer.FirstName, customer.LastName, customer.EmailAddress);
                        UserConnectService.UserConnectService connectService = new UserConnectService.UserConnectService();
                        // Timings are milliseconds counted from the stopwatch start, so Connect
                        // and CreateCustomer are cumulative until the restart before the order
                        // call.
                        RegisterTiming.Add("Connect", stopwatch.ElapsedMilliseconds.ToString());
                        // In der DB anlegen

                        UserConnectService.rcCreateCustomer rcCreate = connectService.CreateCustomer(nToken, customer);
                        // A customer id of zero means the service did not create the customer.
                        if (rcCreate.CustomerId == 0)
                        {
                            await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Benutzer Registrierung konnte nicht durchgeführt werden. Bitte wenden Sie sich an den Support.");
                            LibFunctions.Tracer.Error($"CreateCustomer {nToken} 1:{customer.FirstName} 2:{customer.LastName} 3:{customer.EmailAddress} failed");
                            // Goes through EnableFinishButton because this code runs on a pool
                            // thread and cannot touch the button directly.
                            EnableFinishButton();
                            return;
                        }
                        RegisterTiming.Add("CreateCustomer", stopwatch.ElapsedMilliseconds.ToString());
                        if (rcCreate.Seriennummer > 0)
                        {
                            // Schrottinstallation
                            AppCenterManager.TrackEvent("Lizenz", "ReinstallExisting");
                            // The returned session id must verify before an order is placed; if it
                            // fails, registration stops here with no further message.
                            if (!await Lizenz.VerifyRegistrationCode(rcCreate.SessionId))
                            {
                                EnableFinishButton();
                                return;
                            }
                        }

                        // The restart makes the CreateCustomerOrder timing measure only that call.
                        stopwatch.Restart();
                        // Anmeldung
                        rcCreateOrder = connectService.CreateCustomerOrder(rcCreate.SessionId, rcCreate.CustomerId, rcCreate.Seriennummer, 11);
                        // A serial number of zero in the order result is treated as a failed
                        // licence registration.
                        if (rcCreateOrder.Seriennummer == 0)
                        {
                            await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Lizenz Registrierung konnte nicht durchgeführt werden. Bitte wenden Sie sich an den Support.");
                            LibFunctions.Tracer.Error($"CreateCustomerOrder {rcCreate.SessionId} {rcCreate.CustomerId} failed");
                            EnableFinishButton();
                            return;
                        }
                        RegisterTiming.Add("CreateCustomerOrder", stopwatch.ElapsedMilliseconds.ToString());
                        rc = true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the service chain, such as a missing internet
                        // connection, ends up here and leaves rc false.
                        LibFunctions.Tracer.LogException("UserRegistration", ex);
                        await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Registrierung konnte nicht durchgeführt werden. Zur Registrierung ist eine Internetverbindung erforderlich.");
                        EnableFinishButton();
                        return;
                    }
                });

                ButtonProgressAssist.SetIsIndicatorVisible(btnFinish, false);
                Mouse.OverrideCursor = null;

                // rc is false on every failure path inside the task, and each of those paths has
                // already shown its alert.
                if (!rc)
                {
                    btnFinish.IsEnabled = true;
                    return;
                }

                if (_popupSetup != null)
                    _popupSetup.Background = null;
                // Sends the collected step timings with the success event.
                AppCenterManager.TrackEvent("Registrierung", RegisterTiming);

                if (_popup != null)
                {
                    // With a popup host the popup is closed; otherwise the page navigates to the
                    // home screen, passing along the order result.
                    await _popup.ClosePopup(true);
                }
                else
                    NavigationService.Navigate(new SetupHomeScreen(rcCreateOrder, _popupSetup));
            }
            catch (Exception ex)
            {
                // Catches exceptions from the UI-thread part of the handler, such as the version
                // lookup or the navigation.
                LibFunctions.Tracer.LogException("Userregistration btnFinish_Click", ex);
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "Userregistration btnFinish_Click exception");
            }
        }

        /// <summary>
        /// Callable from any thread: Dispatcher.Invoke runs the change on the UI thread and blocks
        /// the caller until it is done.
        /// </summary>
        private void EnableFinishButton()
        {
            Application.Current.Dispatcher.Invoke(() => { btnFinish.IsEnabled = true; });
        }
    }
}
