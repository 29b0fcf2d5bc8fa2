/*
 * Drives the first-run setup page. The page lets the user open encryption settings, start a cloud
 * connection or pick an install folder, and its finish button runs two SetupHelper steps in order.
 * CreateOrResetAll prepares the folder and creates or resets the database with the password typed
 * on the shared EncryptionPage. FinishSetup then makes sure a license is registered, completes the
 * cloud part, initialises the app and records the folder in the registry. Both helpers read the
 * static SetupHelper.installPath, which the folder picker overwrites, and both catch exceptions,
 * log them and report them through AlertHandler.
 */
using Vellaza;
using CysaTia.UserConnectService;
using LibFunctions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CysaTia
{
    /// <summary>
    /// Static, so the page's button handler and folder picker share one installPath; the wait
    /// cursor it sets is application-wide as well.
    /// </summary>
    public static class SetupHelper
    {
      /// <summary>
      /// The roaming AppData folder plus \Vellaza, or the folder chosen in SetupHomeScreen.Speicherort_Click.
      /// </summary>
      internal static string installPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Vellaza";

      /// <summary>
      /// Returns true only after the database manager has taken the path and created or reset the
      /// database. On a blank path, a failed create or an exception, it returns whatever
      /// AlertHandler's error dialog yields.
      /// </summary>
      public async static System.Threading.Tasks.Task<bool> CreateOrResetAll(string pw)
        {
            try
            {
                // Only a null, empty or whitespace path is rejected here; a path that cannot be
                // created fails in CreateDirectory and lands in the catch.
                if (string.IsNullOrWhiteSpace(installPath))
                    return await (AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Es muss ein Installations-Pfad ausgewählt werden."));

                // The finally block clears this cursor on every exit, including the early returns
                // below.
                Mouse.OverrideCursor = Cursors.Wait;

                if (!System.IO.Directory.Exists(installPath)) { System.IO.Directory.CreateDirectory(installPath); }

                // The path is handed over before the create call, so that call runs only after the
                // manager has the chosen folder.
                App.databaseManager.SetDBPath(installPath);

                Tracer.Info($"CreateOrResetAll in Setup");

                // Uses the manager's current user account together with the password from the
                // encryption page.
                if (!App.databaseManager.CreateOrResetAll(App.databaseManager.getUserAccount(), pw))
                {
                    Mouse.OverrideCursor = null;
                    return await (AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Beim Erstellen der Datenbank ist ein Fehler aufgetreten."));
                }


                return true;

            }
            catch (Exception e)
            {
                Tracer.LogException("SetupHelper CreateOrResetAll", e);
                Mouse.OverrideCursor = null;
                return await(AlertHandler.ShowError(AlertHandler.enQuelle.App, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "SetupHelper CreateOrResetAll Exception"));
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// btnFinish_Click calls this only after CreateOrResetAll returned true. Each step stops
        /// the chain on failure, so a later step never runs after an earlier one failed.
        /// </summary>
        public async static System.Threading.Tasks.Task<bool> FinishSetup(string pw, rcCustomerLizenz rcCreateOrder)
        {
            try
            {
                uint lStatus = 0;
                uint LizenzOption = 0;

                // GetLizenzStatus fills both values by reference, but only its bool result is
                // used. On false, a license must be obtained and registered before going on.
                if (!(App.databaseManager.GetLizenzStatus(ref lStatus, ref LizenzOption)))
                {
                    // A null order means none was prepared earlier, so a new customer license is
                    // generated; if that also yields null, the method returns false with no dialog
                    // of its own.
                    if (rcCreateOrder == null)
                    {
                        rcCreateOrder = await(Lizenz.GenerateNewCustomerLizenz());
                        if (rcCreateOrder == null) return false;
                    }

                    // Each numeric field is cast to uint for the database call, and the expiry is
                    // passed as is.
                    if (!App.databaseManager.RegisterLizenz((uint)rcCreateOrder.CustomerId, (uint)rcCreateOrder.Seriennummer, (uint)rcCreateOrder.LizenzTyp, rcCreateOrder.LizenzAblauf, (uint)rcCreateOrder.LizenzOption))
                    {
                        Mouse.OverrideCursor = null;
                        Tracer.Error($"RegisterLizenz {rcCreateOrder.CustomerId} {rcCreateOrder.Seriennummer} failed");
                        return await (AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Lizenz Registrierung konnte nicht durchgeführt werden. Bitte wenden Sie sich an den Support"));
                    }
                }


                // Runs only once a license exists, and before App.initApp receives the password.
                if (!await (App.databaseManager.FinishCloudSetupInSetup()))
                {
                    Mouse.OverrideCursor = null;
                    return await (AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Beim Erstellen der Datenbank ist ein Fehler aufgetreten"));
                }

                if (!await (App.initApp(pw)))
                {
                    Mouse.OverrideCursor = null;
                    return await (AlertHandler.ShowErrorSupport(AlertHandler.enQuelle.App, "Das Setup kann nicht fertig gestellt werden."));
                }

                // These three checks only send analytics events: 5 is reported as not encrypted, 1
                // as encrypted, and 0 as encrypted with the password lock. Any other value sends
                // nothing.
                if (App.databaseManager.deviceConfig.PasswordStore == 5)
                {
                    AppCenterManager.TrackEvent("Is NOT using Encryption");
                }

                if (App.databaseManager.deviceConfig.PasswordStore == 1)
                {
                    AppCenterManager.TrackEvent("Is using Encryption");
                }
                if (App.databaseManager.deviceConfig.PasswordStore == 0)
                {
                    AppCenterManager.TrackEvent("Is using Encryption");
                    AppCenterManager.TrackEvent("Password Lock Activated");
                }

                // If the registry cannot be opened, the support dialog's result is returned after
                // all earlier steps have already run, and BaseDir is not written.
                WindowsRegistry registry = new WindowsRegistry();
                if (!(registry.Open()))
                {
                    return await (AlertHandler.ShowErrorSupport(AlertHandler.enQuelle.App, "Die Daten können nicht in die Registry geschrieben werden."));
                }

                registry.SetValue("BaseDir", installPath);

                Tracer.Info("Finish SetUp " + installPath);
                return true;

            }
            catch (Exception e)
            {
                Tracer.LogException("SetupHelper FinishSetup", e);
                Mouse.OverrideCursor = null;
                return await (AlertHandler.ShowError(AlertHandler.enQuelle.App, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "SetupHelper FinishSetup Exception"));
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

        }

    }

    public partial class SetupHomeScreen : Page
    {
        PopupSetup _popupSetup;
        /// <summary>
        /// Maps each provider's display name to its type; Add throws if two providers report the
        /// same name.
        /// </summary>
        Dictionary<string, LibFunctions.CloudProvider.ProviderTypes> dictCloudProvider;
        /// <summary>
        /// One EncryptionPage instance serves both navigation and btnFinish_Click, so the password
        /// entered there is the one setup uses.
        /// </summary>
        EncryptionPage encryptionPage;
        /// <summary>
        /// License order handed in by the caller and passed unchanged to FinishSetup; may be null.
        /// </summary>
        private rcCustomerLizenz _rcCreateOrder;
        string installPath;


        public SetupHomeScreen(rcCustomerLizenz rcCreateOrder, PopupSetup popupSetup)
        {
            AppCenterManager.TrackEvent("Opened_SetupHomeScreenPage");
            InitializeComponent();

            // The default AppData folder is created up front so it exists before any setup step
            // runs.
            installPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Vellaza";
            if (!System.IO.Directory.Exists(installPath)) { System.IO.Directory.CreateDirectory(installPath); }
            _rcCreateOrder = rcCreateOrder;
            _popupSetup = popupSetup;

            //------ Encryption
            encryptionPage = new EncryptionPage();
            // Re-checks the password store each time the page's visibility changes, e.g. on
            // returning from the encryption page. Any value other than 5 switches the subtitle,
            // and nothing here switches it back.
            this.IsVisibleChanged += (a, b) =>
            {
                if (App.databaseManager == null) return;
                if (App.databaseManager.deviceConfig.PasswordStore != 5)
                {
                    EncryptionSubTitle.Text = "Verschlüsselung aktiviert.";
                }
            };

            //------ Cloud-Connect
            dictCloudProvider = new Dictionary<string, LibFunctions.CloudProvider.ProviderTypes>();
            foreach (LibFunctions.CloudProvider cloud in LibFunctions.CloudProvider.GetCloudProvider())
            {
                dictCloudProvider.Add(cloud.Name(), cloud.Type);
            }

        }
        /// <summary>
        /// Both helpers run in sequence with the same password. The setup popup closes only when
        /// both return true; otherwise the page stays open for another try.
        /// </summary>
        public async void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SetupHomeScreenPage", "Finish click");
            if (await (SetupHelper.CreateOrResetAll(encryptionPage.pw)))
            {
                if (await (SetupHelper.FinishSetup(encryptionPage.pw, _rcCreateOrder)))
                {
                    _popupSetup.CloseSetup();
                }
            }
        }
        private async void ListView_Selected(object sender, RoutedEventArgs e)
        {
            ListView WO = sender as ListView;
            if (WO == null) return;
            // -1 means nothing is selected, which is also the state this handler leaves behind at
            // its end.
            if (WO.SelectedIndex == -1) return;
            switch (WO.SelectedIndex)
            {
                case 0:
                    AppCenterManager.TrackEvent("SetupHomeScreenPage", "Encrpytion opened");
                    this.NavigationService.Navigate(encryptionPage);

                    break;
                case 1:
                    AppCenterManager.TrackEvent("SetupHomeScreenPage", "Cloud opened");
                    LibFunctions.DatabaseManager.enInstallMode InstallMode = LibFunctions.DatabaseManager.enInstallMode.NeuVerbinden;
                    // An answer of 1 switches to the second-device mode and tells the user to sign
                    // in to the same cloud; any other answer keeps NeuVerbinden.
                    if (await AlertHandler.Question("Nutzen Sie bereits Vellaza, z.B. auf Ihrem Smartphone und möchten diese Installation damit verbinden, sodass die Daten sychronisiert werden?") == 1)
                    {
                        InstallMode = LibFunctions.DatabaseManager.enInstallMode.ZweitgeraetNeu;
                        await (AlertHandler.ShowInfo("Zum Verbinden und Synchronisieren der Daten müssen Sie sich bei der gleichen Cloud anmelden."));
                    }
                    // Passing this page and its NavigationService lets SyncPage and its browser
                    // popup navigate onward and refer back to setup.
                    this.NavigationService.Navigate(new SyncPage(true, InstallMode, this.NavigationService, this));
                    break;
            }
            // Clearing the selection lets the same entry be chosen again later.
            WO.SelectedIndex = -1;
        }

        private void Speicherort_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Wählen Sie den Installations-Pfad aus.";

            // Only an OK result changes the static path; cancelling keeps the previous folder. The
            // folder is not created here, because CreateOrResetAll creates it when missing.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SetupHelper.installPath = dialog.SelectedPath;
            }
        }
    }
}
