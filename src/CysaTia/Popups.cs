/*
 * Defines two popups built on the shared Popup base, each adding its controls in code to PopupGrid
 * after InitializeComponent. LizenzPopup inserts a sign-in form with user, password, address and
 * product fields as one docked stack panel. LockScreen asks for the password and hands it to
 * App.initApp to start the app. When asked to remember the password, it switches the device
 * configuration's password storage around that call. After a successful login it closes itself and
 * opens the recent documents function of the main window.
 */
using Vellaza;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CysaTia
{
    public class LizenzPopup : Popup
    {
        /// <summary>
        /// The base arguments give the title and the OK and cancel captions; the message is empty.
        /// </summary>
        public LizenzPopup()
            : base("Anmeldung", "", "Anmelden", "Abbrechen")
        {
            InitializeComponent();

            StackPanel sp = new StackPanel()
            {
                Children = {
                    new TextBlock()
                    {
                        Text = "Benutzername",
                        Margin = new Thickness(0, 32, 0, 0)
                    },
                    new TextBox()
                    {
                        Margin = new Thickness(0, 0, 0, 16)
                    },
                    new TextBlock()
                    {
                        Text = "Passwort"
                    },
                    new TextBox()
                    {
                        Margin = new Thickness(0, 0, 0, 16)
                    },
                    new TextBlock()
                    {
                        Text = "Adresse"
                    },
                    new TextBox()
                    {
                        Margin = new Thickness(0, 0, 0, 16)
                    },
                    new TextBlock()
                    {
                        Text = "Produkt"
                    },
                    new ComboBox()
                    {
                        Margin = new Thickness(0, 0, 0, 16),
                        Items =
                        {
                            "Jährlich",
                            "Monatlich"
                        }
                    }
                }
            };

            // Index 2 places the form after the first two children the base popup already holds;
            // Insert throws if PopupGrid has fewer than two.
            PopupGrid.Children.Insert(2, sp);
            DockPanel.SetDock(sp, Dock.Top);
        }

        /// <summary>
        /// Waits for the base popup to finish but returns true whatever result it gave.
        /// </summary>
        public override async Task<bool?> ShowPopup(string host = "MainWindowInnerPopup")
        {
            await base.ShowPopup(host);

            return true;
        }

        public override void btnOK_Click(object sender, RoutedEventArgs e)
        {
            base.btnOK_Click(sender, e);
        }

        public override void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            base.btnCancel_Click(sender, e);
        }
    }

    public class LockScreen : Popup
    {
        /// <summary>
        /// Set once in the constructor; it decides whether LoginButton_Click rewrites the password
        /// storage setting.
        /// </summary>
        bool savePassword;

        /// <summary>
        /// Trimmed text of the custom password box; the null-conditional makes it null when Text is
        /// null, which IsNullOrWhiteSpace treats as empty.
        /// </summary>
        string Password { get => pwBox.Text?.Trim(); }
        
        CustomPasswordBox pwBox;

        public LockScreen(bool savePassword)
            : base("", "", "", "")
        {
            AppCenterManager.TrackEvent("Opened_LockscreenPage");
            this.savePassword = savePassword;

            InitializeComponent();
            PopupGrid.Width = 500;
            PopupGrid.Height = 700;

            Background = App.MainColor;

            //Logo
            Image logo = new Image()
            {
                Width = 350,
                Stretch = Stretch.Uniform,
                Source = new BitmapImage(new Uri("/Vellaza;component/Images/VellazaLogoBig.png", UriKind.Relative))
            };
            // Logo, label, password box and button are inserted at indices 1 to 4 in this order.
            // Each index assumes the earlier insert has already happened, so reordering these
            // steps changes the layout.
            PopupGrid.Children.Insert(1, logo); DockPanel.SetDock(logo, Dock.Top);

            // Labels
            TextBlock passwordLabel = new TextBlock()
            {
                Margin = new Thickness(16, 16, 16, 0),
                Foreground = Brushes.White,
                Text = "Passwort"
            };
            PopupGrid.Children.Insert(2, passwordLabel); DockPanel.SetDock(passwordLabel, Dock.Top);


            // Textboxen
            pwBox = new CustomPasswordBox() { Margin = new Thickness(16, 0, 16, 0) };
            // Both inner controls get the same style, white border and white text so that they
            // stand out on the main-coloured background.
            pwBox.pwBox.Style = UIStyles.PasswordBoxConstantBorder;
            pwBox.pwBox.BorderBrush = Brushes.White;
            pwBox.pwBox.Foreground = Brushes.White;

            pwBox.tBox.Style = UIStyles.TextBoxConstantBorder;
            pwBox.tBox.BorderBrush = Brushes.White;
            pwBox.tBox.Foreground = Brushes.White;

            PopupGrid.Children.Insert(3, pwBox); DockPanel.SetDock(pwBox, Dock.Top);

            Button loginButton = new Button()
            {
                Margin = new Thickness(16, 32, 16, 16),
                Foreground = Brushes.White,
                Background = UIStyles.AccentColor,
                Content = "Anmelden"
            };

            // The button and the Return key both lead to the same login routine.
            loginButton.Click += (a, b) => { LoginButton_Click(); };
            PopupGrid.Children.Insert(4, loginButton); DockPanel.SetDock(loginButton, Dock.Top);

            // This handler fires on both showing and hiding, so the focus call also runs when the
            // popup disappears.
            IsVisibleChanged += (a, b) =>
            {
                this.pwBox.pwBox.Focus();
            };
            KeyDown += (s, e) => { if (e.Key == Key.Return) LoginButton_Click(); };
        }
        public override Task<bool?> ShowPopup(string host = "MainWindowInnerPopup")
        {
            return base.ShowPopup(host);
        }

        private async void LoginButton_Click()
        {
            // Logs only the length, not the password text.
            LibFunctions.Tracer.Info($"LockScreen Login Clicked Password Length: {Password?.Length}");

            if (string.IsNullOrWhiteSpace(Password))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Encryption, "Bitte geben Sie Ihr Passswort ein.", "", "", "");
                return;
            }

            // The wait cursor stays for the whole login and is cleared on each exit path after
            // this point.
            Mouse.OverrideCursor = Cursors.Wait;

            // Storage is set to 0 and saved before initApp. If initApp fails, the method returns
            // with the setting left at 0.
            if (savePassword)
            {
                App.databaseManager.deviceConfig.PasswordStore = 0;
                App.databaseManager.WriteDeviceConfig();
            }

            if (!await App.initApp(Password))
            {
                Mouse.OverrideCursor = null;
                return;
            }
            
            // After a successful start the setting becomes 1 and ChangePasswordStorage stores the
            // password. A failure there is only reported; the login still completes.
            if (savePassword)
            {
                string rcErrorText = "";

                App.databaseManager.deviceConfig.PasswordStore = 1;
                App.databaseManager.WriteDeviceConfig();

                if (!App.databaseManager.ChangePasswordStorage(Password, true, ref rcErrorText))
                {
                    Mouse.OverrideCursor = null;
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Encryption, "Beim Speichern des Passworts ist ein Fehler aufgetreten.", "", "", "");
                }
            }

            AppCenterManager.TrackEvent("LockScreen logged in");
            
            ClosePopup();
            Mouse.OverrideCursor = null;

            // Opens the recent documents function once the lock screen has been closed and the
            // cursor restored.
            App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.LetzeDokumente, false, true);
        }
    }
}
