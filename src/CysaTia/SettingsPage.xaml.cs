// Written from its callers (the type was missing): the page in the tab "Einstellungen". It offers
// the settings the program reads and nothing else lets a user set: the cloud connection
// (PopupCloud), the scanner (registry "aktScanner", ScannerSettings), the mail import account
// (PopupEmailLogin), OCR on/off (deviceConfig.bOCRAktiv), the five SettingsDialogData values
// (SettingsManager), the update check at start and the trace level and size (registry values read by
// App.CheckForUpdate and App.initApp). Every change is stored at once and used from then on.
using LibFunctions;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Vellaza;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        bool initialized = false;

        /// <summary>
        /// Set while the page fills its controls, so the change handlers store only what the user
        /// picks.
        /// </summary>
        bool loading = false;

        Dictionary<ComboBox, SettingsDialogData.enTyp> dictSettings;

        /// <summary>
        /// InitializeComponent is not called here but in Initialize, as on the other pages, because
        /// the page is created with the main window, before the database is open.
        /// </summary>
        public SettingsPage()
        {
            App.SettingsPage = this;
        }

        /// <summary>
        /// Builds the page on the first call; every call reloads the stored values.
        /// </summary>
        public void Initialize()
        {
            if (!initialized)
            {
                InitializeComponent();

                dictSettings = new Dictionary<ComboBox, SettingsDialogData.enTyp>()
                {
                    { cbSettingsImagesInCache, SettingsDialogData.enTyp.SettingsImagesInCache },
                    { cbSettingsPDFImportScannedPagesNotEmpty, SettingsDialogData.enTyp.SettingsPDFImportScannedPagesNotEmpty },
                    { cbSettingsPDFImportPDFinScannedPages, SettingsDialogData.enTyp.SettingsPDFImportPDFinScannedPages },
                    { cbSettingsPDFImportPDFinScannedPagesScannen, SettingsDialogData.enTyp.SettingsPDFImportPDFinScannedPagesScannen },
                    { cbSettingsEditReadOnlyPDF, SettingsDialogData.enTyp.SettingsEditReadOnlyPDF }
                };
                // The values are those MainWindow acts on: for pages in the cache -1 cancel, 0
                // discard them, 1 store them first, 2 add to them; for read-only PDFs -1 refuses.
                foreach (KeyValuePair<ComboBox, SettingsDialogData.enTyp> setting in dictSettings)
                {
                    if (setting.Value == SettingsDialogData.enTyp.SettingsEditReadOnlyPDF)
                    {
                        setting.Key.Items.Add(new ComboBoxItem() { Text = "Erlauben", Value = 1 });
                        setting.Key.Items.Add(new ComboBoxItem() { Text = "Nicht erlauben", Value = -1 });
                    }
                    else
                    {
                        setting.Key.Items.Add(new ComboBoxItem() { Text = "Zu den Seiten im Zwischenspeicher hinzufügen", Value = 2 });
                        setting.Key.Items.Add(new ComboBoxItem() { Text = "Seiten im Zwischenspeicher zuerst ablegen", Value = 1 });
                        setting.Key.Items.Add(new ComboBoxItem() { Text = "Seiten im Zwischenspeicher verwerfen", Value = 0 });
                        setting.Key.Items.Add(new ComboBoxItem() { Text = "Abbrechen", Value = -1 });
                    }
                }

                // Trace entries are written up to the level: 3 errors, 4 warnings, 5 information.
                cbTraceLevel.Items.Add(new ComboBoxItem() { Text = "Nur Fehler", Value = LibFunctions.DatabaseManager.enTrace.Error });
                cbTraceLevel.Items.Add(new ComboBoxItem() { Text = "Fehler und Warnungen", Value = LibFunctions.DatabaseManager.enTrace.Warning });
                cbTraceLevel.Items.Add(new ComboBoxItem() { Text = "Fehler, Warnungen und Informationen", Value = LibFunctions.DatabaseManager.enTrace.Info });
                cbTraceLevel.Items.Add(new ComboBoxItem() { Text = "Alles", Value = 99 });
                foreach (int nSize in new int[] { 1, 2, 5, 10, 20, 50 })
                {
                    cbTraceFileSize.Items.Add(new ComboBoxItem() { Text = nSize + " MB", Value = nSize });
                }

                initialized = true;
            }
            LoadValues();
            LoadCloudInfo();
        }

        private void LoadValues()
        {
            loading = true;
            try
            {
                foreach (KeyValuePair<ComboBox, SettingsDialogData.enTyp> setting in dictSettings)
                {
                    ComboBoxItem.SelectValue(setting.Key, SettingsManager.GetIntValue(setting.Value));
                }

                cbOCR.IsChecked = App.databaseManager.deviceConfig.bOCRAktiv;

                // The defaults are those of the readers: update check on, level 99, 2 MB.
                WindowsRegistry registry = GetRegistry();
                int nCheckUpdate = registry != null ? registry.DWValue("StartupCheckUpdate", 1) : 1;
                cbStartupCheckUpdate.IsChecked = nCheckUpdate != 0 && nCheckUpdate != -1;
                int nTraceLevel = registry != null ? registry.DWValue("TraceLevel", 99) : 99;
                SelectOrAddValue(cbTraceLevel, nTraceLevel, "Stufe " + nTraceLevel);
                int nTraceSize = registry != null ? registry.DWValue("TraceFileSize", 2) : 2;
                SelectOrAddValue(cbTraceFileSize, nTraceSize, nTraceSize + " MB");

                LoadMailAccount();
            }
            finally
            {
                loading = false;
            }
            LoadScanner();
        }

        /// <summary>
        /// A stored value the list does not offer is added, so the box shows what is in use.
        /// </summary>
        private void SelectOrAddValue(ComboBox cb, int nValue, string sText)
        {
            if (!ComboBoxItem.SelectValue(cb, nValue))
            {
                cb.Items.Add(new ComboBoxItem() { Text = sText, Value = nValue });
                ComboBoxItem.SelectValue(cb, nValue);
            }
        }

        /// <summary>
        /// The program's registry key, as SettingsManager holds it after Load.
        /// </summary>
        private WindowsRegistry GetRegistry()
        {
            if (SettingsManager.registry == null)
            {
                SettingsManager.Load();
            }
            return SettingsManager.registry;
        }

        private bool StoreRegistryValue(string sKey, int nValue)
        {
            WindowsRegistry registry = GetRegistry();
            if (registry == null || !registry.SetValue(sKey, nValue))
            {
                AlertHandler.ShowError(AlertHandler.enQuelle.App, "Die Einstellung konnte nicht gespeichert werden.", "SettingsPage StoreRegistryValue " + sKey);
                return false;
            }
            return true;
        }

        #region Cloud

        /// <summary>
        /// Shows the connected cloud and the last synchronisation; the main window calls it after a
        /// manual sync while the page is shown.
        /// </summary>
        public void LoadCloudInfo()
        {
            if (!initialized)
                return;

            LibFunctions.CloudProvider provider = App.databaseManager.AktCloudProvider;
            if (provider == null || provider.Type == LibFunctions.CloudProvider.ProviderTypes.NoCloud)
            {
                tbCloudProvider.Text = "Keine Cloud verbunden.";
                tbLastSync.Text = "";
                return;
            }
            tbCloudProvider.Text = "Verbunden mit " + provider.Name();
            StatusData status = App.databaseManager.GetStatusData(0);
            // Year 1970 marks a status without any completed sync.
            tbLastSync.Text = status.m_tLastSync.Year != 1970 ? "Letzte Synchronisierung " + status.m_tLastSync.ToString("g") : "Noch nicht synchronisiert.";
        }

        private async void btnCloud_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SettingPage", "Cloud");
            PopupCloud popupCloud = new PopupCloud(false, LibFunctions.DatabaseManager.enInstallMode.InSetting);
            await popupCloud.ShowPopup("MainWindowInnerPopup");
            LoadCloudInfo();
        }

        #endregion

        #region Scanner

        /// <summary>
        /// "Automatisch" stores no scanner: a scan then uses the device that opens and optimises
        /// the template for it (Scanner.ScanStapel).
        /// </summary>
        private async void LoadScanner()
        {
            int nDevices = await App.scanner.AnzScannerDevices();
            loading = true;
            cbScanner.Items.Clear();
            cbScanner.Items.Add("Automatisch");
            for (int i = 0; i < nDevices; i++)
            {
                cbScanner.Items.Add(App.scanner.ScannerDeviceName(i));
            }
            string sAktScanner = App.scanner.GetAktScanner();
            if (string.IsNullOrEmpty(sAktScanner))
            {
                cbScanner.SelectedIndex = 0;
            }
            else
            {
                if (!cbScanner.Items.Contains(sAktScanner))
                {
                    cbScanner.Items.Add(sAktScanner);
                }
                cbScanner.SelectedItem = sAktScanner;
            }
            loading = false;
        }

        private void cbScanner_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (loading || cbScanner.SelectedIndex < 0)
                return;
            AppCenterManager.TrackEvent("SettingPage", "Scanner");
            App.scanner.SetAktScanner(cbScanner.SelectedIndex == 0 ? "" : cbScanner.SelectedItem as string);
        }

        private async void btnScannerSettings_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SettingPage", "ScannerSettings");
            ScannerSettings scannerSettings = new ScannerSettings();
            Mouse.OverrideCursor = Cursors.Wait;
            bool rc = await scannerSettings.loadValues();
            Mouse.OverrideCursor = null;
            if (!rc)
            {
                // A failed open has already told the user; other failures have not.
                if (App.scanner.GetState() != Scanner.enScannerState.Error)
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Die Einstellungen des Scanners können nicht gelesen werden. Bitte prüfen Sie, ob der Scanner angeschlossen und eingeschaltet ist.", "SettingsPage ScannerSettings loadValues failed");
                }
                return;
            }
            scannerSettings.Show();
        }

        #endregion

        #region E-Mail-Import

        private void LoadMailAccount()
        {
            MailConfigData mailConfigData;
            if (App.databaseManager.ReadMailConfigData(out mailConfigData) && mailConfigData != null && !string.IsNullOrEmpty(mailConfigData.Postfach))
            {
                tbMailAccount.Text = "Konto: " + mailConfigData.Postfach;
            }
            else
            {
                tbMailAccount.Text = "Kein E-Mail-Konto eingerichtet.";
            }
        }

        private async void btnMailAccount_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SettingPage", "MailAccount");
            PopupEmailLogin popupEmailLogin = new PopupEmailLogin();
            await popupEmailLogin.Login();
            LoadMailAccount();
        }

        #endregion

        #region Einstellungen

        private void cbOCR_Click(object sender, RoutedEventArgs e)
        {
            App.databaseManager.deviceConfig.bOCRAktiv = cbOCR.IsChecked == true;
            AppCenterManager.TrackEvent("SettingPage", "OCR " + App.databaseManager.deviceConfig.bOCRAktiv);
            if (!App.databaseManager.WriteDeviceConfig())
            {
                AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Einstellung konnte nicht gespeichert werden.", "SettingsPage WriteDeviceConfig failed " + App.databaseManager.GetLastError());
            }
        }

        private void cbSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (loading || cb == null || cb.SelectedItem == null)
                return;
            // SettingsManager keeps each value under the name of its enTyp.
            SettingsDialogData.enTyp typ = dictSettings[cb];
            AppCenterManager.TrackEvent("SettingPage", typ.ToString());
            StoreRegistryValue(typ.ToString(), ComboBoxItem.SelectedValue(cb));
        }

        private void cbStartupCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            StoreRegistryValue("StartupCheckUpdate", cbStartupCheckUpdate.IsChecked == true ? 1 : 0);
        }

        private void cbTraceLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (loading || cbTraceLevel.SelectedItem == null)
                return;
            int nTraceLevel = ComboBoxItem.SelectedValue(cbTraceLevel);
            if (StoreRegistryValue("TraceLevel", nTraceLevel))
            {
                App.databaseManager.SetTraceLevel(nTraceLevel);
            }
        }

        private void cbTraceFileSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (loading || cbTraceFileSize.SelectedItem == null)
                return;
            int nTraceSize = ComboBoxItem.SelectedValue(cbTraceFileSize);
            if (StoreRegistryValue("TraceFileSize", nTraceSize))
            {
                App.databaseManager.SetTraceFileSize(nTraceSize);
            }
        }

        #endregion
    }
}
