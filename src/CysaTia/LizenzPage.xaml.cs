/*
 * Shows the stored licence data for the current installation and lets the user buy or refresh a
 * licence. The constructor registers the instance in App.LizenzPage, and Initialize must then be
 * called to build the XAML tree and hook Loaded. The Loaded handler reads the licence through
 * App.databaseManager, fills the text blocks and fades the scroll viewer in. A successful refresh,
 * run on a worker thread, repeats the same read. Right-clicks on the serial number are counted in
 * a field that lives as long as the page.
 */
using Vellaza;
using LibFunctions;
using MaterialDesignThemes.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CysaTia
{
    public partial class LizenzPage : UserControl
    {
        /// <summary>
        /// Guards Initialize so that InitializeComponent runs and the Loaded handler is attached
        /// only once per instance.
        /// </summary>
        bool initialized = false;
        /// <summary>
        /// Counts right-button releases on the serial number and is reset to 0 when it reaches 10.
        /// </summary>
        int counterNotloesung;

        public LizenzPage()
        {
            App.LizenzPage = this;

            counterNotloesung = 0;
        }

        /// <summary>
        /// Can be called repeatedly: later calls do nothing and return true.
        /// </summary>
        public bool Initialize()
        {
            if (!initialized)
            {
                InitializeComponent();

                // Loaded can fire each time the control enters the visual tree, so the data is
                // re-read and the fade replayed on every load, not just the first.
                Loaded += (a, b) =>
                {
                    GetLizenzData();

                    DoubleAnimation opa = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(App.AnimationDuration)));
                    svLizenz?.BeginAnimation(UserControl.OpacityProperty, opa);
                };

                initialized = true;
            }

            return initialized;
        }

        async void GetLizenzData()
        {
            try
            {
                // The values start at zero and DateTime.MinValue, and those are what appear if
                // GetLizenz leaves them unchanged; instanzNummer is read but not displayed.
                uint kundenNummer = 0, instanzNummer = 0, seriennummer = 0, lizenzTypNummer = 0;
                DateTime lizenzEnde = DateTime.MinValue;

                App.databaseManager.GetLizenz(ref kundenNummer, ref seriennummer, ref lizenzTypNummer, ref lizenzEnde, ref instanzNummer);

                tbSeriennummer.Text = seriennummer.ToString();
                tbKundenNummer.Text = kundenNummer.ToString();
                tbLizenzAblauf.Text = lizenzEnde.ToLongDateString();

                string[] arrlizenzTyp = new string[] {
                    "Undefiniert",
                    "Beta-Version",
                    "Testversion",
                    "Kostenlose Version",
                    "Einmal-Zahlung",
                    "Vellaza Windows",
                    "Abo gekündigt",
                    "Vellaza Premium Testperiode",
                    "Vellaza Premium",
                    "Abo ausgelaufen",
                    "Kunde umgezogen",
                    "Vellaza Premium"
                };

                // The number indexes the table directly, so 8 shows "Vellaza Premium". A value
                // above 11 throws IndexOutOfRangeException, which the catch below logs and reports
                // as a load error.
                tbLizenzTyp.Text = arrlizenzTyp[lizenzTypNummer];

                Brush rcBrush;

                // Only types 1 and 2 show the buy button. For them the refresh button is drawn
                // white with accent-coloured text; for every other type the two colours are
                // swapped.
                if (lizenzTypNummer == 1 || lizenzTypNummer == 2) // Beta, Testversion
                {
                    BuyLizenzButton.Visibility = Visibility.Visible;

                    RefreshLizenzButton.Background = RefreshLizenzButton.BorderBrush = rcBrush = Brushes.White;
                    RefreshLizenzButton.Foreground = UIStyles.AccentColor;
                }
                else
                {
                    BuyLizenzButton.Visibility = Visibility.Collapsed;

                    RefreshLizenzButton.Background = RefreshLizenzButton.BorderBrush = rcBrush = UIStyles.AccentColor;
                    RefreshLizenzButton.Foreground = Brushes.White;
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("LizenzPage GetLizenzData", ex);
                await AlertHandler.ShowError(AlertHandler.enQuelle.Lizenz, "Beim Laden Ihrer Lizenzdaten ist ein Fehler aufgetreten.\n\nVersuchen Sie es erneut.", "", "", "");
            }
        }

        private void BuyLizenzButton_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("LizenzPage", "Lizenz erwerben");
            Lizenz.OpenPurchaseDesktopPage();
        }

        private async void RefreshLizenzButton_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("LizenzPage", "Lizenz aktualisieren");

            RefreshLizenzButton.Content = "Überprüfe auf aktualisierte Lizenz ...";
            ButtonProgressAssist.SetIsIndicatorVisible(RefreshLizenzButton, true);

            bool rcRefresh = false;

            // RefreshLizenz runs on a pool thread so the UI stays responsive. The await resumes on
            // the UI thread, where the button can be updated again.
            await Task.Run(() =>
            {
                rcRefresh = Lizenz.RefreshLizenz();
            });

            RefreshLizenzButton.Content = "Lizenzen aktualisieren";
            ButtonProgressAssist.SetIsIndicatorVisible(RefreshLizenzButton, false);

            // On failure the user is asked what to do, and the trace is sent by mail when Question
            // returns 1. On success the page reloads its data.
            if (!rcRefresh)
            {
                if (await AlertHandler.Question("Beim Aktualisieren der Lizenz ist ein Fehler aufgetreten.", "Abbrechen", "An Support wenden") == 1)
                    App.SendTraceViaMail(false, false, false, "");
            } 
            else
                GetLizenzData();
        }

        private void tbSeriennummer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            counterNotloesung++;

            // The tenth release shows the info message and restarts the count, so every further
            // ten releases show it again.
            if (counterNotloesung == 10)
            {
                counterNotloesung = 0;
                AlertHandler.ShowInfo("Notlösung aktiviert", true);
            }
        }
    }
}
