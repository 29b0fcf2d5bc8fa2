/*
 * A reusable MaterialDesign dialog that shows a title, a message, up to three buttons and an
 * optional link, and reports the button pressed as true, false or null. The constructor fills the
 * texts and decides which parts are visible. ShowPopup opens the dialog on the UI thread, first
 * waiting for the main window and for any open outer popup, and then polls the shared closed flag
 * until it is set. Each button handler sets result and calls ClosePopup, which ends the dialog
 * session, raises Finished and sets closed. Typing a fixed key sequence also cancels the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Input;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using System.Windows.Automation;
using static System.Net.Mime.MediaTypeNames;
using Vellaza;
using System.Windows.Automation.Provider;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using static LibFunctions.CloudProvider;
using System.Windows.Documents;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for Popup.xaml
    /// </summary>
    public partial class Popup : UserControl
    {
        /// <summary>
        /// Stored by the opened handler in ShowPopup and ended by ClosePopup; it stays null if the
        /// dialog never opened.
        /// </summary>
        private DialogSession dialogSession = null;
        /// <summary>
        /// Value returned by ShowPopup: true for OK, false for No or a failed show, and null for
        /// Cancel.
        /// </summary>
        public bool? result = null;
        /// <summary>
        /// ShowPopup keeps polling until this is true. ClosePopup sets it, and so does the catch
        /// block in ShowPopup.
        /// </summary>
        public bool closed = false;


        #region Variablen
        /// <summary>
        /// Set just before the support sequence triggers a cancel, so a caller can tell it apart
        /// from an ordinary cancel that also returns null.
        /// </summary>
        public bool bSupportSequenzTyped = false;
        private string sSupportSequenzTyped = "";
        private string sSupportSequenz = "NumPad1NumPad7NumPad9NumPad2NumPad1NumPad1";
        #endregion

        #region Ereignisse
        public event EventHandler Finished;

        /// <summary>
        /// Each key's name from Key.ToString() is appended to a buffer that is compared in full
        /// against the stored sequence. A wrong key is never removed from the buffer, so after a
        /// mistype no match is possible until Escape clears it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if(e.Key == Key.Escape)
                sSupportSequenzTyped= "";
            else
                sSupportSequenzTyped += e.Key.ToString();
            if (sSupportSequenz.Equals(sSupportSequenzTyped))
            {
                bSupportSequenzTyped = true;
                // Null sender and args are acceptable here because the cancel handler ignores
                // both.
                btnCancel_Click(null, null);
            }
        }

        protected virtual void OnFinished()
        {
            // Finished is raised with null event args.
            if (Finished != null)
                Finished(this, null);
        }
        #endregion

        object lockObject = new object();

        /// <summary>
        /// Blank title, message or OK text collapses that part. The No and Cancel buttons are only
        /// made visible here, when noButton is non-blank or cancelable is set.
        /// </summary>
        public Popup(string title, string message, string okButton = "Ok", string noButton="", bool cancelable = false, string hyperlink="", string hyperlinkDisplayText="")
        {
            InitializeComponent();
            bSupportSequenzTyped=false;
            sSupportSequenzTyped = "";

            result = null;
            closed = false;


            tbTitle.Text = title;
            tbMessage.Text = message;
            btnOK.Content = okButton;
            btnNo.Content = noButton;

            if (string.IsNullOrWhiteSpace(title))
                tbTitle.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(message))
                svMessage.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(okButton))
                btnOK.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrWhiteSpace(noButton))
                btnNo.Visibility = Visibility.Visible;
            if (cancelable)
                btnCancel.Visibility = Visibility.Visible;

            if(!string.IsNullOrWhiteSpace(hyperlink))
            {
                Hyperlink h = new Hyperlink();
                // The Uri constructor throws for a relative or malformed string, so hyperlink must
                // be an absolute address.
                h.NavigateUri = new Uri(hyperlink);
                h.Inlines.Add(hyperlinkDisplayText);
                h.Click += (a, b) => { ShellExecuter.ShowBrowser(h.NavigateUri.AbsoluteUri); };

                TextBlock tb = new TextBlock();
                tb.Margin = new Thickness(16, 0, 16, 16);
                tb.Inlines.Add(h);

                // The link block goes in at child index 2 of PopupGrid and is docked to the top,
                // so its position depends on the children already declared there.
                PopupGrid.Children.Insert(2, tb);
                DockPanel.SetDock(tb, Dock.Top);
            }

        }

        /// <summary>
        /// Result is set before ClosePopup so that the ShowPopup loop sees it when closed turns
        /// true.
        /// </summary>
        public virtual async void btnOK_Click(object sender, RoutedEventArgs e)
        {
            result = true;
            closed = await ClosePopup();
        }

        public virtual async void btnNo_Click(object sender, RoutedEventArgs e)
        {
            result = false;
            closed = await ClosePopup();
        }

        public virtual async void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            result = null;
            closed = await ClosePopup();
        }

        /// <summary>
        /// Hidden, unlike Collapsed, keeps the button's space in the layout.
        /// </summary>
        public void OKButtonVisibility(bool show)
        {
            btnOK.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }


        public void NoButtonText(string sText) 
        {
            btnNo.Content= sText;
        }


        public virtual async Task<bool?> ShowPopup(string host = "MainWindowOuterPopup")
        {
            // Awaiting BeginInvoke finishes once the async lambda reaches its first await, not
            // when the dialog closes. The closed loop below is what actually waits for the user.
            await this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(async () =>
            {
                try
                {
                    //Für den Fall, dass das Mainwindow noch nicht fertig geladen ist, warten wir maximal 100 Sekunden
                    int timeOutStartup = 10 * 100;
                    // 10 * 100 = 1000 rounds of 100 ms, so at most 100 seconds of waiting.
                    while (App.MainWindow == null && timeOutStartup-->0)
                        await Task.Delay(100);

                    //Das Hauptfenster ist vorhanden aber noch nicht sichtbar. Wir warten ebenfalls maximal 100 Sekunden
                    timeOutStartup = 10 * 100;
                    if (App.MainWindow != null)
                        while(!App.MainWindow.IsVisible && timeOutStartup-- > 0)
                            await Task.Delay(100);

                    if (App.MainWindow == null)
                    {
                        MessageBox.Show(tbMessage.Text, tbTitle.Text);
                        result= false;
                    }

                    //Zur Sicherheit? Warten, bis das andere Popup geschlossen ist
                    int timeout = 60;
                    // At most 60 rounds of 100 ms, which is 6 seconds. After that, the outer
                    // dialog is forced shut so this one can open.
                    while (App.MainWindow.OuterPopupDialog.IsOpen && timeout-- > 0)
                        await Task.Delay(100);

                    //Wenn nach 6 Sekunden das Popup immer noch geöffnet ist ...
                    if (App.MainWindow.OuterPopupDialog.IsOpen)
                        App.MainWindow.OuterPopupDialog.IsOpen = false;



                    // The opened callback captures the session that ClosePopup needs.
                    await DialogHost.Show(this, host, new DialogOpenedEventHandler((object sender, DialogOpenedEventArgs args) => dialogSession = args.Session));
                }
                catch (Exception ex)
                {
                    // The catch sets closed, so the polling loop ends and ShowPopup returns false
                    // instead of waiting forever.
                    LibFunctions.Tracer.LogException(nameof(ShowPopup), ex);
                    result = false;
                    closed = true;
                }
            }));

            // Polls every 50 ms. This is the only point where ShowPopup waits for the dialog to be
            // answered.
            while (!closed)
            {
                await Task.Delay(50);
            }

            return result;
        }

        /// <summary>
        /// A non-null argument overrides result, while null keeps whatever the button handler set.
        /// It always returns true.
        /// </summary>
        public virtual async Task<bool> ClosePopup(bool? result = null)
        {
            if (result.HasValue)
                this.result = result;
            
            // Invoke with an async lambda returns its Task, so this await runs until the 300 ms
            // delay, Finished and the closed assignment have all finished on the UI thread.
            await this.Dispatcher.Invoke(async () =>
            {
                try
                {
                    // Closing only runs when a session exists and has not ended, so calling this
                    // twice, or before the dialog opened, does nothing here.
                    if (dialogSession != null && !dialogSession.IsEnded)
                        dialogSession.Close(false);
                    await Task.Delay(300);
                    OnFinished();
                }
                catch (Exception ex)
                {
                    LibFunctions.Tracer.LogException(nameof(ClosePopup), ex);
                }
                // Set outside the try block, so a failure while closing still releases ShowPopup.
                closed = true;
            });
            return true;
        }
    }
}
