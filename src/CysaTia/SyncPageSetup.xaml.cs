/*
 * Lists the supported cloud providers with icons. When one is picked, it runs either a browser
 * popup (for non-WebDAV providers) or the database manager's cloud install, and records the
 * outcome as a tracked event. On success it runs the shared setup completion and closes the owning
 * setup popup, while the cancel button only resets that popup's content. The dictionary built in
 * the constructor maps displayed names back to provider types, so selection relies on each name
 * being unique.
 */
using LibFunctions;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für SyncPageSetup.xaml
    /// </summary>
    public partial class SyncPageSetup : Page
    {
        /// <summary>
        /// Maps each provider's display name to its type; list items carry only the name, so the
        /// selection handler looks the type up here.
        /// </summary>
        Dictionary<string, CloudProvider.ProviderTypes> dictCloudProvider;
        /// <summary>
        /// Replaced with a new instance on every selection.
        /// </summary>
        CloudProvider cloudprovider;
        PopupSetup _popupSetup;

        public SyncPageSetup(PopupSetup popupSetup)
        {
            Vellaza.AppCenterManager.TrackEvent("Opened_SyncPageSetup");
            InitializeComponent();
            _popupSetup = popupSetup;

            dictCloudProvider = new Dictionary<string, CloudProvider.ProviderTypes>();

            // Alle Cloudanbieter durchlaufen die unterstützt werden
            foreach (CloudProvider cloudprovider in CloudProvider.GetCloudProvider())
            {
                // Add throws if two providers return the same name, which would abort building the
                // page.
                dictCloudProvider.Add(cloudprovider.Name(), cloudprovider.Type);
            }

            foreach (string strName in dictCloudProvider.Keys)
            {
                dictCloudProvider.TryGetValue(strName, out CloudProvider.ProviderTypes type);
                // The icon path comes from the enum name, so a type printing as X loads
                // "/Vellaza;component/Images/X.png".
                string strSource = "/Vellaza;component/Images/" + type.ToString() + ".png";

                ListViewCloudAnbieter.Items.Add(new CloudItem { Text = strName, Source = strSource });
            }
        }

        /// <summary>
        /// Selektierter Cloudanbieter gewählt wird
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ListViewCloudAnbieter_Selected(object sender, RoutedEventArgs e)
        {
            if (!(sender is ListView listView)) { return; }
            // -1 means nothing is selected, which is also the state the reset below leaves behind.
            if (listView.SelectedIndex == -1) { return; }

            CloudProvider.ProviderTypes provider = dictCloudProvider[((CloudItem)listView.Items[listView.SelectedIndex]).Text];
            // Clearing the selection lets the same provider be chosen again later.
            listView.SelectedIndex = -1; // Auswahl zurücksetzen

            Vellaza.AppCenterManager.TrackEvent("SyncPageSetup", "Selected:" + provider.ToString());

            // Cloud-Provider
            cloudprovider = new CloudProvider(provider);

            // Provider ist nicht WebDAV, sondern Cloud-Anbieter
            if (!cloudprovider.IsWebDAV()) 
            {
                // Popup starten
                PopupBrowser popupBrowser = new PopupBrowser(provider, true, NavigationService, cloudprovider, null, LibFunctions.DatabaseManager.enInstallMode.ZweitgeraetNeu, null, false);
                // A null result runs neither branch, so nothing is tracked or finished.
                bool? Result = popupBrowser.ShowPopup();
                if (Result.HasValue && Result == true)
                {
                    // übernehmen
                    FinishCloudInstall(provider);
                }
                else if (Result.HasValue && Result == false)
                {
                    CancelCloudInstall(provider);
                }
            }

            // Installation starten
            else if (await App.databaseManager.InstallCloudConnect(provider, null, true, NavigationService, LibFunctions.DatabaseManager.enInstallMode.ZweitgeraetNeu, "", "", "") == 0)
            {
                // A return value of 0 from InstallCloudConnect counts as failure; any other value
                // counts as success.
                CancelCloudInstall(provider);

                // Installation nicht erfolgreich
                return;
            }
            else
            {
                // übernehmen
                FinishCloudInstall(provider);
            }
        }


        /// <summary>
        /// Cloudsynchronisation wurde vom User abgebrochen
        /// </summary>
        /// <param name="provider"></param>
        private void CancelCloudInstall(CloudProvider.ProviderTypes provider)
        {
            // Only records the event; no page or popup state changes.
            Vellaza.AppCenterManager.TrackEvent("SyncPageSetup", "Canceled:" + provider.ToString());
        }


        /// <summary>
        /// Einrichtung des Clouds wurde abgeschlossen
        /// </summary>
        /// <param name="provider"></param>
        private async void FinishCloudInstall(CloudProvider.ProviderTypes provider)
        {
            // Being async void, callers continue without waiting, and the setup popup closes only
            // if FinishSetup reports true.
            Vellaza.AppCenterManager.TrackEvent("SyncPageSetup", "Connected to:" + provider.ToString());

            // Synchronisation der Datenbank durchführen
            if (await SetupHelper.FinishSetup("", null))
            {
                // Setup kann geschlossen werden
                _popupSetup.CloseSetup();
            }

        }


        /// <summary>
        /// Einrichtung des Cloud Anbieters wird abgebrochen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Unlike a finished install, this keeps the setup popup open and swaps its content
            // back.
            Vellaza.AppCenterManager.TrackEvent("SyncPageSetup", "Cancel click");
            // Content von PopupSetup muss entsprechend geändert werden 
            _popupSetup.SetDefaultContent();
        }
    }
}
