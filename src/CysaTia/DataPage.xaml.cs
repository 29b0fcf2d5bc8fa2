// Written from its caller (the type was missing): the setup step that SyncPage navigates to once a
// cloud is connected during setup. It tells where the data will be kept and leads back to the
// setup, whose "Fertig" creates the database and pushes it to the cloud (SetupHelper.FinishSetup).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Vellaza;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für DataPage.xaml
    /// </summary>
    public partial class DataPage : Page
    {
        PopupCloud _popupCloud;

        /// <summary>
        /// popupCloud is the popup hosting the pages, or null when they run in the setup's frame.
        /// </summary>
        public DataPage(PopupCloud popupCloud)
        {
            AppCenterManager.TrackEvent("Opened_DataPage");
            InitializeComponent();
            _popupCloud = popupCloud;

            tbInfo.Text = $"Vellaza ist mit {App.databaseManager.AktCloudProvider.Name()} verbunden.\n\n" +
                "Ihre Dokumente werden auf diesem Gerät gespeichert und nach Abschluss der Einrichtung mit der Cloud synchronisiert.";
        }

        /// <summary>
        /// In the setup's frame this goes back through the cloud pages to the setup home screen.
        /// </summary>
        private async void btnWeiter_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("DataPage", "Weiter click");
            if (_popupCloud != null)
            {
                await _popupCloud.ClosePopup(true);
                return;
            }

            NavigationService navigationService = NavigationService;
            NavigatedEventHandler backToSetup = null;
            backToSetup = (a, b) =>
            {
                if (!(b.Content is SetupHomeScreen) && navigationService.CanGoBack)
                {
                    Dispatcher.BeginInvoke(new System.Action(() => navigationService.GoBack()));
                }
                else
                {
                    navigationService.Navigated -= backToSetup;
                }
            };
            navigationService.Navigated += backToSetup;
            navigationService.GoBack();
        }
    }
}
