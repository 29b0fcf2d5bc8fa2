/*
 * Runs the first-start setup dialog as a popup. The constructor restyles the inherited title,
 * message and OK button, adds a logo, a navigation frame and three choice buttons, reads the
 * device config and makes sure the application-data folder exists. Each choice either hosts a
 * setup page in the frame, or, for an existing desktop license, looks the customer up by e-mail
 * through a web service before navigating on. Hosted pages receive this popup instance, and the
 * public methods switch between the welcome content and a hosted page or finish setup. Every frame
 * navigation runs through MainFrame_OnNavigating, which slides the incoming page in.
 */
using Vellaza;
using LibFunctions;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace CysaTia
{
    /// <summary>
    /// Popup Control für Setup
    /// </summary>
    public class PopupSetup : Popup
    {
        /// <summary>
        /// Logo shown above the welcome text. HideDefaultContent collapses it while a page fills
        /// the frame, and SetDefaultContent shows it again.
        /// </summary>
        private Image iLogo;
        /// <summary>
        /// Hosts the setup pages. Its Navigating event is what triggers the slide-in animation.
        /// </summary>
        private Frame frame;

        /// <summary>
        /// The base popup gets the welcome title and message. The OK button is collapsed further
        /// down, so only the three choice buttons lead onward.
        /// </summary>
        public PopupSetup()
            : base("Willkommen", "Vielen Dank, dass Sie sich für Vellaza entschieden haben!", "Start", "", false, "", "")
        {
            InitializeComponent();
            AppCenterManager.TrackEvent("Opened_SetupStartPage");
            AutomationProperties.SetAutomationId(this, "PopupSetup");
            PopupGrid.Width = 500;
            PopupGrid.MaxHeight = 650;
            tbTitle.FontSize = 35;
            tbTitle.Margin = new Thickness(0, 16, 0, 16);
            tbTitle.HorizontalAlignment = HorizontalAlignment.Center;
            tbTitle.Foreground = Brushes.White;
            tbTitle.FontWeight = FontWeights.Bold;
            tbMessage.HorizontalAlignment = HorizontalAlignment.Center;
            tbMessage.TextAlignment = TextAlignment.Center;
            tbMessage.Foreground = Brushes.White;
            tbMessage.FontSize = 17;
            // Not being the default button means Enter does not trigger the hidden OK button.
            btnOK.Visibility = Visibility.Collapsed;
            btnOK.IsDefault = false;
            Background = App.MainColor;

            iLogo = new Image();
            RenderOptions.SetBitmapScalingMode(iLogo, BitmapScalingMode.HighQuality);
            iLogo.Width = 200;
            iLogo.Height = 200;
            iLogo.VerticalAlignment = VerticalAlignment.Top;
            iLogo.Margin = new Thickness(16, 24, 16, 0);
            iLogo.Stretch = Stretch.Uniform;
            iLogo.Source = new BitmapImage(new Uri("/Vellaza;component/Images/Vellaza_white_200.png", UriKind.Relative));
            // Index 0 places the logo ahead of every child the base grid already has.
            this.PopupGrid.Children.Insert(0, iLogo);
            DockPanel.SetDock(iLogo, Dock.Top);

            frame = new Frame();
            frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frame.Navigating += MainFrame_OnNavigating;
            // Insert at index 2 needs the grid to hold at least two children after the logo was
            // added, otherwise it throws. The frame ends up right after the logo and the first
            // base child.
            this.PopupGrid.Children.Insert(2, frame);

            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.Auto);

            // The three choice buttons share identical styling and differ only in text and click
            // handler.
            Button newClient = new Button()
            {
                Content = "Ich bin neu hier",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(16),
                Background = Brushes.White,
                Foreground = FindResource("MaterialDesignBody") as Brush,
                Height = 48,
                BorderThickness = new Thickness(0),
            };
            MaterialDesignThemes.Wpf.ShadowAssist.SetShadowDepth(newClient, MaterialDesignThemes.Wpf.ShadowDepth.Depth2);
            newClient.Click += NewUserClicked;

            Button hasDesktopAbo = new Button()
            {
                Content = "Ich habe bereits ein Desktop Abo/Lizenz",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(16),
                Background = Brushes.White,
                Foreground = FindResource("MaterialDesignBody") as Brush,
                Height = 48,
                BorderThickness = new Thickness(0),
            };
            MaterialDesignThemes.Wpf.ShadowAssist.SetShadowDepth(hasDesktopAbo, MaterialDesignThemes.Wpf.ShadowDepth.Depth2);
            hasDesktopAbo.Click += HasDesktopAboClicked;

            Button hasAppAbo = new Button()
            {
                Content = "Ich habe bereits ein mobile Abo (Android/iOS)",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(16),
                Background = Brushes.White,
                Foreground = FindResource("MaterialDesignBody") as Brush,
                Height = 48,
                BorderThickness = new Thickness(0),
            };
            MaterialDesignThemes.Wpf.ShadowAssist.SetShadowDepth(hasAppAbo, MaterialDesignThemes.Wpf.ShadowDepth.Depth2);
            hasAppAbo.Click += HasAppAboClicked;

            // Each insert at index 4 pushes the previously inserted button back. The final child
            // order is mobile, desktop, new user, and reordering these calls changes how they
            // dock.
            PopupGrid.Children.Insert(4, newClient);
            DockPanel.SetDock(newClient, Dock.Bottom);
            PopupGrid.Children.Insert(4, hasDesktopAbo);
            DockPanel.SetDock(hasDesktopAbo, Dock.Bottom);
            PopupGrid.Children.Insert(4, hasAppAbo);
            DockPanel.SetDock(hasAppAbo, Dock.Bottom);

            Loaded += (a, b) =>
            {
                try
                {
                    //skalierung löschen
                    var matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
                    var dpiTransform = new ScaleTransform(1.0 / matrix.M11, 1.0 / matrix.M22);
                    if (dpiTransform.CanFreeze)
                    {
                        // Freezing makes the transform read-only before it is assigned.
                        dpiTransform.Freeze();
                    }
                    LayoutTransform = dpiTransform;
                    App.Current.MainWindow?.Activate();
                }
                catch (Exception ex)
                {
                    Tracer.LogException("PopupSetup Loaded Event", ex);
                }
            };
            IsVisibleChanged += (a, b) =>
            {
                // Only becoming visible reactivates the main window; hiding the popup does
                // nothing.
                if (IsVisible)
                {
                    try
                    {
                        App.Current.MainWindow?.Activate();
                    }
                    catch (Exception ex)
                    {
                        Tracer.LogException("PopupSetup IsVisibleChanged", ex);
                    }
                }
            };
            // The config is read first, so the two assignments below overwrite the loaded values
            // instead of being replaced by the read.
            App.databaseManager.ReadDeviceConfig(true);
            App.databaseManager.deviceConfig.PasswordStore = 5;
            App.databaseManager.deviceConfig.Analytics = 15;

            // On first run, ApplicationData\Vellaza may not exist yet, so it is created here.
            string sTempFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Vellaza";
            if (!System.IO.Directory.Exists(sTempFolder))
            {
                System.IO.Directory.CreateDirectory(sTempFolder);
            }
        }

        /// <summary>
        /// A new user gets the registration page placed directly as frame content, after the
        /// welcome elements are hidden.
        /// </summary>
        private void NewUserClicked(object sender, EventArgs args)
        {
            AppCenterManager.TrackEvent("SetupStartPage", "NewUserClicked");
            HideDefaultContent();
            UserRegistration sunRegistration = new UserRegistration(this, null);
            frame.Content = sunRegistration;
        }

        private async void HasAppAboClicked(object sender, EventArgs args)
        {
            AppCenterManager.TrackEvent("SetupStartPage", "HasAppAboClicked");
            // Only an answer of 1 proceeds. Any other result is tracked as a cancellation and
            // leaves the welcome screen unchanged.
            int answer = await AlertHandler.Question(
                $"Um das Abo zu aktivieren, müssen Sie dieses Gerät mit der gleichen Cloud verbinden, die Sie auf dem mobilen Gerät verwenden.\n\n" +
                $"Sollten Sie auf dem mobilen Gerät noch keine Cloud verbunden haben, müssen Sie dies zunächst gemäß der nachfolgenden Anleitung tun:\n",
                "Abbrechen",
                "Fortfahren",false,"https://support.example/hc/de/articles/5103128781842","https://support.example/hc/de/articles/5103128781842");
            if (answer==1)
            {
                HideDefaultContent();
                // The background is cleared so the hosted page's own background shows.
                Background = null;
                SyncPageSetup sunRegistration = new SyncPageSetup(this);
                frame.NavigationService.Navigate(sunRegistration);
            }
            else
            {
                AppCenterManager.TrackEvent("SetupStartPage", "AppAboCanceled");
            }
        }

        /// <summary>
        /// The flow runs from e-mail prompt to customer creation, then to the license check and
        /// order creation, and finally to the home screen. Every failure returns early, and the
        /// finally block clears the wait cursor on all of these paths.
        /// </summary>
        private async void HasDesktopAboClicked(object sender, EventArgs args)
        {
            try
            {
                AppCenterManager.TrackEvent("SetupStartPage", "HasDesktopAboClicked");
                var emailInput = AlertHandler.GetTextInput("E-Mail zum Abo",
                "Um Ihr Abo wiederherzustellen, geben Sie bitte die E-Mail Adresse ein, mit der Sie das Abo gekauft haben." +
                "\n\n" +
                "Die E-Mail Adresse finden Sie auch immer auf der Rechnung, die Sie nach dem Kauf erhalten haben.", "E-Mail Adresse");

                // A null result is handled as the dialog being cancelled. Text that is blank or
                // only whitespace gets an error message, and each case is tracked separately.
                if (emailInput == null)
                {
                    AppCenterManager.TrackEvent("SetupStartPage", "CanceledEmailInput");
                    return;
                }
                if (string.IsNullOrWhiteSpace(emailInput))
                {
                    AppCenterManager.TrackEvent("SetupStartPage", "EmptyEmailInput");
                    await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bitte geben Sie eine gültige E-Mail Adresse ein.", "SetupStartPage HasDesktopAboClicked empty email");
                    return;
                }

                // The wait cursor covers the service calls that follow. Each failure branch also
                // clears it before showing its dialog.
                Mouse.OverrideCursor = Cursors.Wait;

                UserConnectService.Customer customer = new UserConnectService.Customer();
                customer.FirstName = "";
                customer.LastName = "";
                customer.EmailAddress = emailInput.Trim();
                customer.CountryId = 1;
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                int versionInt = version.Minor * 10000 + version.Build * 100 + version.Revision;
                customer.ExternalCustomerId = versionInt.ToString();

                int sessionId = App.databaseManager.GetToken("", "", customer.EmailAddress);

                UserConnectService.UserConnectService service = new UserConnectService.UserConnectService();
                UserConnectService.rcCreateCustomer rcCreate = service.CreateCustomer(sessionId, customer);

                // A CustomerId of 0 signals that customer creation failed. The support question
                // only sends the trace when its answer is 1.
                if (rcCreate.CustomerId == 0)
                {
                    Mouse.OverrideCursor = null;
                    Tracer.Error(string.Format("PopupSetup CreateCustomer {0} 1:{1} 2:{2} 3:{3} failed", sessionId, customer.FirstName, customer.LastName, customer.EmailAddress));
                    if (await AlertHandler.Question("Die Benutzer Registrierung konnte nicht durchgeführt werden. Bitte wenden Sie sich an den Support.", "Abbrechen", "Support") == 1)
                    {
                        App.SendTraceViaMail();
                    }
                    return;
                }

                // A serial number above zero means a license exists for this e-mail. Zero or less
                // falls through to the "no license" message.
                if (rcCreate.Seriennummer > 0)
                {
                    AppCenterManager.TrackEvent("SetupStartPage", "HasLicenceForEmail");
                    // Verification and the order call use the session id returned by
                    // CreateCustomer, not the one from GetToken. A failed verification returns
                    // without any message, after tracking the event.
                    if (!await Lizenz.VerifyRegistrationCode(rcCreate.SessionId))
                    {
                        AppCenterManager.TrackEvent("SetupStartPage", "LicenceVerificationFailed");
                        return;
                    }

                    int iSeriennummer = rcCreate.Seriennummer;
                    UserConnectService.rcCustomerLizenz rcCustomerLizenz = service.CreateCustomerOrder(rcCreate.SessionId, rcCreate.CustomerId, iSeriennummer, 11);
                    // A returned serial number of 0 signals that the order failed.
                    if (rcCustomerLizenz.Seriennummer == 0)
                    {
                        Tracer.Error(string.Format("PopupSetup CreateCustomerOrder {0} {1} failed", rcCreate.SessionId, rcCreate.CustomerId));
                        if (await AlertHandler.Question("Die Lizenz Registrierung konnte nicht durchgeführt werden. Bitte wenden Sie sich an den Support.", "Abbrechen", "Support") == 1)
                        {
                            App.SendTraceViaMail();
                        }
                        return;
                    }

                    HideDefaultContent();
                    Background = null;
                    // The license result and this popup are handed to the home screen page.
                    SetupHomeScreen shs = new SetupHomeScreen(rcCustomerLizenz, this);
                    frame.NavigationService.Navigate(shs);
                }
                else
                {
                    AppCenterManager.TrackEvent("SetupStartPage", "NoLicenceForEmail");
                    Mouse.OverrideCursor = null;
                    await AlertHandler.ShowError(AlertHandler.enQuelle.App, $"Zur E-Mail Adresse \"{emailInput}\" gibt es noch kein Abo/Lizenz. Bitte überprüfen Sie die eingegebene E-Mail Adresse und versuchen es erneut.");
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the input dialog through to navigation, ends here with a
                // generic error message.
                Tracer.LogException("PopupSetup HasDesktopAboClicked", ex);
                await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Es ist ein Fehler aufgetreten, bitte versuchen Sie es erneut.", "PopupSetup HasDesktopAboClicked Exception");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        public void SetDefaultContent()
        {
            // This restores the background and welcome elements and empties the frame. btnCancel,
            // which HideDefaultContent collapses, is not made visible again here.
            Background = App.MainColor;
            frame.Content = null;
            iLogo.Visibility = Visibility.Visible;
            tbTitle.Visibility = Visibility.Visible;
            tbMessage.Visibility = Visibility.Visible;
        }
        public void HideDefaultContent()
        {
            iLogo.Visibility = Visibility.Collapsed;
            tbTitle.Visibility = Visibility.Collapsed;
            tbMessage.Visibility = Visibility.Collapsed;
            btnCancel.Visibility = Visibility.Collapsed;
        }

        public async override Task<bool?> ShowPopup(string host = "MainWindowInnerPopup")
        {
            try
            {
                AppCenterManager.TrackEvent("SetupStartPage", "Show Popup");
                // This polls every 100 ms until the main window exists, with no upper limit.
                while (App.MainWindow == null)
                {
                    await Task.Delay(100);
                }

                System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(App.MainWindow);

                // The screen is taken from the main window's handle, so the height fits the
                // monitor that window is on.
                System.Windows.Forms.Screen activeScreen = System.Windows.Forms.Screen.FromHandle(helper.Handle);

                //Inhalt überfüllt
                PopupGrid.Height = (activeScreen.WorkingArea.Height * 0.9 < 650) ? activeScreen.WorkingArea.Height * 0.9 : 650;

                WindowUtilities.ActivateWindow(App.MainWindow);
                return await base.ShowPopup(host);
            }
            catch (Exception ex)
            {
                // On failure, the value returned by the exception logger becomes the popup result.
                return Tracer.LogException("PopupSetup ShowPopup", ex);
            }
        }

        public async void CloseSetup()
        {
            try
            {
                AppCenterManager.TrackEvent("Setup_Finish");
                // This calls the base OK handler directly and bypasses this class's override,
                // which only hides content. After that, a main-window function runs, there is a
                // 300 ms pause, and then the getting-started page opens.
                base.btnOK_Click(null, null);
                await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.LetzeDokumente, false, true);
                await Task.Delay(300);
                ShowErsteSchritte();
            }
            catch (Exception ex)
            {
                Tracer.LogException("PopupSetup CloseSetup", ex);
            }
        }

        public static void ShowErsteSchritte()
        {
            // Each call adds a new browser tab to the middle tab panel and selects it.
            ExtendedBrowser browser = new ExtendedBrowser() { Source = new Uri("https://support.example/hc/de/articles/360009887159-Erste-Schritte") };
            App.MainWindow.tabPanelMiddle.Items.Add(browser);
            App.MainWindow.tabPanelMiddle.SelectedItem = browser;
        }

        public override void btnOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // In this popup, OK only hides the welcome elements. CloseSetup reaches the base OK
            // behaviour through base.
            HideDefaultContent();
        }

        public static void MainFrame_OnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // The margin animation lasts 0.4 s and decelerates over its last 70%.
            System.Windows.Media.Animation.ThicknessAnimation animation = new System.Windows.Media.Animation.ThicknessAnimation();
            animation.Duration = TimeSpan.FromSeconds(0.4);
            animation.DecelerationRatio = 0.7;
            animation.To = new Thickness(0, 0, 0, 0);
            if (e.NavigationMode == NavigationMode.New)
            {
                // A new page starts with a 500 left margin, which matches the popup width set in
                // the constructor, so it slides in from the right.
                animation.From = new Thickness(500, 0, 0, 0);
            }
            else if (e.NavigationMode == NavigationMode.Back)
            {
                // Going back starts from a 500 right margin, so the page slides in from the left.
                // Other navigation modes leave From unset and animate from the current margin.
                animation.From = new Thickness(0, 0, 500, 0);
            }

            // Animate the frame if the navigating Page is valid
            (e.Content as Page)?.BeginAnimation(Page.MarginProperty, animation);
        }
    }
}
