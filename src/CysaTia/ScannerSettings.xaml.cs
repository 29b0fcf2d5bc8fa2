/*
 * Edits the active scanner's capture template. loadValues opens a scanner, fills the source, DPI
 * and paper-format lists and copies the template into the controls. Show then hosts this control
 * in a popup and, once it closes, writes the controls back through btOk_Click. captureTemplate is
 * the state the two share, so if loading never sets it, nothing is saved.
 */
using System.Windows.Controls;
using LibFunctions;
using Vellaza;
using System.Threading.Tasks;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for ScannerSettings.xaml
    /// </summary>
    public partial class ScannerSettings : UserControl
    {
        protected string _sLastError;
        protected CaptureTemplate captureTemplate;

        public ScannerSettings()
        {
            InitializeComponent();
            _sLastError = "";
        }

        public async Task<bool> loadValues()
        {
            int Anz = await App.scanner.AnzScannerDevices();
            string SName = "";
            // The loop leaves SName holding the last device's name. With no devices it stays empty
            // and is still passed to Open.
            for (int i = 0; i < Anz; i++)
            {
                SName = App.scanner.ScannerDeviceName(i);
            }

            if (!await App.scanner.Open(SName))
            {
                return false;
            }

            // Each failing step returns false before captureTemplate is set.
            if (!App.scanner.GetListe(Scanner.ListenType.Quelle, cbQuelle))
            {
                return false;
            }
            if (!App.scanner.GetListeDPI(cbDPI))
            {
                return false;
            }
            if (!App.scanner.GetListe(Scanner.ListenType.Papierformat, cbPapierformat))
            {
                return false;
            }
            captureTemplate = App.scanner.AktCaptureTemplate();
            if (captureTemplate != null)
            {
                ComboBoxItem.SelectValue(cbQuelle, captureTemplate.m_Quelle);
                ComboBoxItem.SelectValue(cbDPI, captureTemplate.m_AufloesungDPI);
                ComboBoxItem.SelectValue(cbPapierformat, (int)captureTemplate.Papierformat);
                // The template stores brightness and contrast at ten times the slider scale.
                // Integer division means a stored 255 loads as 25.
                slHelligkeit.Value = (captureTemplate.m_Helligkeit / 10);
                slKontrast.Value = (captureTemplate.m_Kontrast / 10);
                // The colour codes are 3 for colour, 1 for greyscale and 2 for black and white,
                // matching the save path.
                rbFarbe.IsChecked = captureTemplate.m_ColorMode == 3;
                rbGraustufen.IsChecked = captureTemplate.m_ColorMode == 1;
                rbSchwarzweiss.IsChecked = captureTemplate.m_ColorMode == 2;
            }
            return true;
        }

        public async void Show()
        {
            Popup popup = new Popup("Scanner-Einstellungen", "", "Ok", "", false, "", "");
            popup.PopupGrid.Children.Add(this);
            await popup.ShowPopup("MainWindowOuterPopup");

            // The popup result is not checked, so the values are written back however the popup
            // was closed.
            btOk_Click(null, null);
        }

        private void btCancel_Click(object sender, System.EventArgs e)
        {
        }

        private void btOk_Click(object sender, System.EventArgs e)
        {
            if (captureTemplate == null)
            {
                return;
            }
            captureTemplate.m_Quelle = (ushort)ComboBoxItem.SelectedValue(cbQuelle);
            captureTemplate.m_AufloesungDPI = (ushort)ComboBoxItem.SelectedValue(cbDPI);
            captureTemplate.Papierformat = (CaptureTemplate.enPapierformat)ComboBoxItem.SelectedValue(cbPapierformat);
            // Slider values are scaled back by 10, so 25.4 becomes 254.
            captureTemplate.m_Helligkeit = (short)(slHelligkeit.Value * 10);
            captureTemplate.m_Kontrast = (short)(slKontrast.Value * 10);
            // These checks run in order, so if several were checked the last one would win.
            if (rbFarbe.IsChecked.Value == true)
            {
                captureTemplate.m_ColorMode = 3;
            }
            if (rbGraustufen.IsChecked.Value == true)
            {
                captureTemplate.m_ColorMode = 1;
            }
            if (rbSchwarzweiss.IsChecked.Value == true)
            {
                captureTemplate.m_ColorMode = 2;
            }
            // On a failed save the in-memory template keeps the new values, and only an error is
            // shown.
            if (!App.imageManager.UpdateCaptureTemplate(captureTemplate))
            {
                AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Beim Speichern der Einstellungen ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.");
                return;
            }
        }
    }
}
