/*
 * Lets the user pick a cloud provider and connect to it, both during setup and later from a cloud
 * popup. The constructor fills the list from CloudProvider.GetCloudProvider. When a provider is
 * passed in, the Loaded handler skips the list and starts the sign-in itself. Both routes end in
 * OpenCloudANmeldung, which handles WebDAV providers inline through the database manager and all
 * others through a PopupBrowser window. Afterwards isInSetup decides whether to navigate on or to
 * close the PopupCloud, if one was given.
 */
using Vellaza;
using LibFunctions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace CysaTia
{

    /// <summary>
    /// One list row. Text is the provider's display name and is also the key used to look the type
    /// up again on selection; Source is the icon path.
    /// </summary>
    public class CloudItem
    {
        public string Text { get; set; }
        public string Source { get; set; }
    }

    public partial class SyncPage : Page
    {
        private NavigationService _NavigationService;
        PopupCloud _popupCloud;
        Dictionary<string, LibFunctions.CloudProvider.ProviderTypes> dictCloudProvider;
        LibFunctions.CloudProvider cloudprovider;
        /// <summary>
        /// True when opened from the setup home screen; decides whether success navigates on or
        /// closes the popup.
        /// </summary>
        bool _isInSetup;
        SetupHomeScreen _setupHomeScreen;
        LibFunctions.DatabaseManager.enInstallMode _InstallMode;
        /// <summary>
        /// Provider to connect without showing the choice; NoCloud means the user picks from the
        /// list. It is reset to NoCloud when a WebDAV sign-in is cancelled.
        /// </summary>
        LibFunctions.CloudProvider.ProviderTypes _Provider;

        public SyncPage(bool isInSetup, LibFunctions.DatabaseManager.enInstallMode InstallMode, NavigationService NavigationService, SetupHomeScreen setupHomeScreen = null, PopupCloud popupCloud = null, LibFunctions.CloudProvider.ProviderTypes Provider = LibFunctions.CloudProvider.ProviderTypes.NoCloud)
        {
            AppCenterManager.TrackEvent("Opened_SyncPage");
            Tracer.Info($"SyncPage provider:{Provider}, isInSetup:{isInSetup}, InstallMode:{InstallMode}");


            InitializeComponent();
            _isInSetup = isInSetup;
            _popupCloud = popupCloud;
            _setupHomeScreen = setupHomeScreen;
            _InstallMode = InstallMode;
            _NavigationService = NavigationService;
            _Provider = Provider;

            // BrowseBack is a static WPF command, so clearing its gestures stops keyboard
            // shortcuts from navigating back anywhere in the application, not only on this page.
            NavigationCommands.BrowseBack.InputGestures.Clear();
            this.Loaded += async (a, b) =>
            {
                // With a preset provider, the loop polls every 100 ms until the page is visible,
                // then queues the sign-in on the dispatcher at Render priority.
                if (_Provider != LibFunctions.CloudProvider.ProviderTypes.NoCloud)
                {
                    while (!this.IsVisible)
                    {
                        await Task.Delay(100);
                    }
                    Tracer.Info("SyncPage Auswahl überspringen");
                    // Awaiting BeginInvoke waits only until the async lambda reaches its first
                    // await, not until the sign-in finishes.
                    await this.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(async () =>
                    {
                        await (OpenCloudANmeldung(_Provider, InstallMode));
                        if (_popupCloud != null)
                        {
                            // In nurUmhaengen mode the popup is closed once OpenCloudANmeldung has
                            // returned.
                            if (InstallMode == LibFunctions.DatabaseManager.enInstallMode.nurUmhaengen)
                            {
                                _popupCloud.ClosePopup();
                            }
                        }
                    }));
                }
            };

            //------ Cloud-Connect
            dictCloudProvider = new Dictionary<string, LibFunctions.CloudProvider.ProviderTypes>();
            foreach (LibFunctions.CloudProvider cloud in LibFunctions.CloudProvider.GetCloudProvider())
            {
                dictCloudProvider.Add(cloud.Name(), cloud.Type);
            }

            foreach (string key in dictCloudProvider.Keys)
            {
                // TryGetValue on keys taken from the same dictionary always succeeds; here it only
                // unpacks the value.
                if (dictCloudProvider.TryGetValue(key, out LibFunctions.CloudProvider.ProviderTypes val))
                {
                    // The icon file is named after the enum value, e.g. OneDrive gives
                    // /Vellaza;component/Images/OneDrive.png.
                    string img = @"/Vellaza;component/Images/" + val.ToString() + ".png";
                    this.ListViewCloudAnbieter.Items.Add(new CloudItem() { Text = key, Source = img });
                }
            }
        }


        private async void ListViewCloudAnbieter_Selected(object sender, RoutedEventArgs e)
        {
            ListView WO = sender as ListView;
            if (WO == null) return;
            if (WO.SelectedIndex == -1) return;
            // The row's Text is the key into dictCloudProvider, so it must match a provider's
            // Name() exactly.
            CloudItem ISettingPoint = (WO.Items[WO.SelectedIndex] as CloudItem);
            CloudProvider.ProviderTypes provider = dictCloudProvider[ISettingPoint.Text];
            // The selection is cleared before any await so the same row can be picked again later.
            WO.SelectedIndex = -1;

            AppCenterManager.TrackEvent("SyncPage", "Selected:" + provider.ToString());
            // Choosing OneDrive while connected through OneDrive2021 counts as the same provider,
            // just like an exact type match.
            bool bIsSameOdOld = ((App.databaseManager.AktCloudProvider.Type == LibFunctions.CloudProvider.ProviderTypes.OneDrive2021) &&
                (provider == LibFunctions.CloudProvider.ProviderTypes.OneDrive));
             
            if (App.databaseManager.AktCloudProvider.Type == provider || bIsSameOdOld)
            {
                //Zeige Fehlermeldung
                string text =
                    "Sie sind bereits mit " + (App.databaseManager.cloudRESTClient?.sProvider) + " verbunden.\n\n" +
                    "Ein Umzug Ihrer Daten ist nur zu einem anderen Cloud-Anbieter möglich.\n\n" +
                    "Wenn Sie stattdessen nur manuell synchronisieren möchten, klicken Sie unter dem Menüpunkt \"Mehr\" " +
                    "auf die letzte Synchronisierungszeit.";

                await (AlertHandler.ShowError(AlertHandler.enQuelle.App, text));

                AppCenterManager.TrackEvent("SyncPage", "Same provider selected");
                return;
            }
            await (OpenCloudANmeldung(provider, _InstallMode));
        }

        /// <summary>
        /// WebDAV providers connect through InstallCloudConnect and its int result; all others open
        /// a modal PopupBrowser. The result is always true, so callers cannot tell success from
        /// cancel.
        /// </summary>
        private async Task<bool> OpenCloudANmeldung(CloudProvider.ProviderTypes provider, LibFunctions.DatabaseManager.enInstallMode InstallMode)
        {
            cloudprovider = new CloudProvider(provider);
            if (cloudprovider.IsWebDAV())
            {
                int rc = await (App.databaseManager.InstallCloudConnect(provider, null, _isInSetup, _NavigationService, InstallMode));
                // An rc of 1 means connected: in setup the page goes on to DataPage, otherwise the
                // popup closes. An rc of -1 means restored, and the popup closes only outside
                // setup. An rc of 0 means cancelled: the preset provider is cleared and the page
                // steps back. Any other value only reaches the analytics event below.
                if (rc == 1)
                {
                    AppCenterManager.TrackEvent("SyncPage", "Connected to:" + provider.ToString());
                    if (_isInSetup)
                    {
                        _NavigationService.Navigate(new DataPage(_popupCloud));

                    }
                    else
                    {
                        if (_popupCloud != null)
                        {
                            await (_popupCloud.ClosePopup(true));
                        }
                    }
                }
                else if (rc == -1)
                {
                    AppCenterManager.TrackEvent("SyncPage", "Restored from:" + provider.ToString());
                    if (!_isInSetup)
                    {
                        if (_popupCloud != null)
                        {
                            await (_popupCloud.ClosePopup(true));
                        }
                    }

                }
                else if (rc == 0)
                {
                    AppCenterManager.TrackEvent("SyncPage", "Canceled:" + provider.ToString());
                    // Clearing _Provider keeps the Loaded handler from starting the sign-in again
                    // if the page loads once more.
                    _Provider = CloudProvider.ProviderTypes.NoCloud;
                    if (_NavigationService.CanGoBack)
                    {
                        _NavigationService.GoBack();
                    }
                }
                // Sent for every rc value, including ones not handled above.
                Dictionary<string, string> d = new Dictionary<string, string>();
                d.Add("New Provider", provider.ToString());
                d.Add("Mode", rc.ToString());
                AppCenterManager.TrackEvent("InstallCloudConnect", d);
            }
            else
            {
                PopupBrowser popup = new PopupBrowser(provider, _isInSetup, _NavigationService, cloudprovider, _popupCloud, InstallMode, _setupHomeScreen);
                // A null result sends no event; true and false are tracked as connected and
                // cancelled.
                bool? result = popup.ShowPopup();
                if (result.HasValue)
                {
                    if (result.Value)
                    {
                        AppCenterManager.TrackEvent("SyncPage", "Connected to:" + provider.ToString());
                    }
                    else
                    {
                        AppCenterManager.TrackEvent("SyncPage", "Canceled:" + provider.ToString());
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Steps back when history allows; outside setup it also closes the popup, if one was
        /// given.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SyncPage", "Cancel click");
            if (_NavigationService.CanGoBack)
                _NavigationService.GoBack();
            if (!_isInSetup)
            {
                if (_popupCloud != null)
                    _popupCloud.ClosePopup();
            }
        }
    }
}
