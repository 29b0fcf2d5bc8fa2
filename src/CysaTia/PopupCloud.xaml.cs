/*
 * A cloud-setup dialog built on Popup. A navigation frame inserted into the popup grid hosts the
 * setup pages. The base is given blank title, message and OK text, so those parts collapse, and
 * "Abbrechen" is the No button, which closes with false. Both show methods cap the dialog height
 * at 90 percent of the screen's working area, at most 650 pixels, before delegating to
 * Popup.ShowPopup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using static System.Net.Mime.MediaTypeNames;
using Path = System.IO.Path;
using Vellaza;
using static System.Resources.ResXFileRef;
using System.Windows.Navigation;
using MahApps.Metro.Controls;
using static LibFunctions.DatabaseManager;
using LibFunctions;
using static LibFunctions.CloudProvider;
using MaterialDesignThemes.Wpf;
using System.Windows.Forms;
using static CysaTia.PopupSetup;
using System.Windows.Automation;
using System.Windows.Interop;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for PopupCloud.xaml
    /// </summary>
    public class PopupCloud : Popup
    {
        /// <summary>
        /// Public so the pages can navigate within it. The setup navigation handler is attached to
        /// its Navigating event.
        /// </summary>
        public Frame frame;
        private ProviderTypes provider;

        public PopupCloud(bool isInSetup, enInstallMode InstallMode, ProviderTypes Provider = ProviderTypes.NoCloud) : base("","","", "Abbrechen")
        {
            InitializeComponent();
            AutomationProperties.SetAutomationId(this, "PopupCloud");
            PopupGrid.Width = 500;
            PopupGrid.MaxHeight = 650;
            provider = Provider;

            frame = new Frame();
            frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frame.Navigating += PopupSetup.MainFrame_OnNavigating;
            // The first page gets the frame's navigation service and this popup, so it can
            // navigate and close the dialog itself.
            frame.Content = new SyncPage(isInSetup, InstallMode, frame.NavigationService,null, this, Provider);
            // Inserted at child index 2 of PopupGrid, the same slot Popup uses for its link block.
            PopupGrid.Children.Insert(2, frame);
        }

        public async Task<bool?> ShowPopupWebDavLogin(string host = "MainWindowInnerPopup")
        {
            CloudProvider cloudProvider = new CloudProvider(provider);
            frame.Content = new WebDavLoginPage(cloudProvider.Name(),cloudProvider.IsUnknownWebDAV(),true, this);

            var h = new WindowInteropHelper(App.MainWindow);
            var screen = Screen.FromHandle(h.Handle);
            // Example: a 700-pixel working area gives 630 pixels, and anything from about 723
            // pixels up gives 650.
            PopupGrid.Height= screen.WorkingArea.Height*0.9<650?screen.WorkingArea.Height*0.9:650; //Das Fenster darf höchstens 90% des  Arbeitsbereiches des Bildschirms einnehmen

            App.MainWindow.Activate();

            // The base result is ignored; this method always returns true once the dialog has
            // closed.
            await base.ShowPopup(host);
            return true;
        }

        public override async Task<bool?> ShowPopup(string host = "MainWindowInnerPopup")
        {
            //Das Fenster darf höchstens 90% des Arbeitsbereiches des Bildschirms einnehmen
            var h = new WindowInteropHelper(App.MainWindow);
            var screen = Screen.FromHandle(h.Handle);
            PopupGrid.Height = screen.WorkingArea.Height * 0.9 < 650 ? screen.WorkingArea.Height * 0.9 : 650;

            return await base.ShowPopup(host);
        }

        /// <summary>
        /// These overrides only forward to Popup, so OK sets true and Cancel sets null.
        /// </summary>
        public override void btnOK_Click(object sender, RoutedEventArgs e)
        {
            base.btnOK_Click(sender, e);
        }
        public override void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            base.btnCancel_Click(sender, e);
        }
    }
}
