// Written from its callers (the type was missing): the setup step "Verschlüsselung" of
// SetupHomeScreen. It holds the password (pw) that SetupHelper creates and opens the database with,
// and sets deviceConfig.PasswordStore: 5 no password, 1 password stored on this device, 0 password
// asked for at every start (lock screen).
using System.Windows;
using System.Windows.Controls;
using Vellaza;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für EncryptionPage.xaml
    /// </summary>
    public partial class EncryptionPage : Page
    {
        private PasswordStrengthBar strengthBar;

        /// <summary>
        /// The chosen password; empty without encryption.
        /// </summary>
        public string pw { get; private set; } = "";

        public EncryptionPage()
        {
            AppCenterManager.TrackEvent("Opened_EncryptionPage");
            InitializeComponent();

            // The library rates a password 0 to 4; the bar shows it in its bands of 20.
            strengthBar = new PasswordStrengthBar();
            StrengthPanel.Children.Add(strengthBar);
            pwBox1.pwBox.PasswordChanged += (a, b) =>
            {
                strengthBar.Value = App.databaseManager.CheckPasswordStrength(pwBox1.pwBox.Password.Trim()) * 25;
            };
        }

        /// <summary>
        /// Both boxes empty means no encryption. The password is trimmed, as the lock screen trims
        /// what is typed there. A stored password is kept as hash in the credential store now, so
        /// the database can be opened with it when the setup finishes and at every later start.
        /// </summary>
        private async void btnApply_Click(object sender, RoutedEventArgs e)
        {
            string sPassword = pwBox1.pwBox.Password.Trim();
            if (string.IsNullOrEmpty(sPassword) && string.IsNullOrEmpty(pwBox2.pwBox.Password.Trim()))
            {
                btnNoEncryption_Click(sender, e);
                return;
            }
            if (sPassword != pwBox2.pwBox.Password.Trim())
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Encryption, "Die beiden Passwörter stimmen nicht überein.");
                return;
            }

            bool bStore = cbStorePassword.IsChecked == true;
            if (bStore && !App.databaseManager.SetPassword(sPassword))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Encryption, "Das Passwort konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.", "EncryptionPage SetPassword failed");
                return;
            }

            pw = sPassword;
            App.databaseManager.deviceConfig.PasswordStore = (byte)(bStore ? 1 : 0);
            AppCenterManager.TrackEvent("EncryptionPage", bStore ? "Password stored" : "Password not stored");
            NavigationService.GoBack();
        }

        private void btnNoEncryption_Click(object sender, RoutedEventArgs e)
        {
            pw = "";
            pwBox1.pwBox.Password = "";
            pwBox2.pwBox.Password = "";
            App.databaseManager.deviceConfig.PasswordStore = 5;
            AppCenterManager.TrackEvent("EncryptionPage", "No encryption");
            NavigationService.GoBack();
        }
    }
}
