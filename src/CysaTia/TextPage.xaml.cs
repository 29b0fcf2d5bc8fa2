/*
 * Shows the text recognized for the current scan or document, and lets the user mail it or save it
 * as a text file. LoadText waits until the OCR run in Indexinfos ends, then reads the text and
 * shows either the text box or a placeholder image with a message. Send and save both have
 * ImageManager write the text into the temp folder first, then hand that file to the mail client
 * or copy it to the place the user picks. Each async handler catches its own exceptions and clears
 * the wait cursor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Vellaza;
using CysaTia.Classes;
using LibFunctions;
using System.IO;
using System.Threading.Tasks;
using Size = System.Windows.Size;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using Path = System.Windows.Shapes.Path;


namespace CysaTia
{
    /// <summary>
    /// Interaction logic for TextPage.xaml
    /// </summary>
    public partial class TextPage : UserControl
    {
        public TextPage()
        {
            InitializeComponent();

            // Fades the text box from opacity 0 to 1 each time the page becomes visible, and
            // records a usage event.
            IsVisibleChanged += delegate (object sender, DependencyPropertyChangedEventArgs e)
            {
                if (IsVisible)
                {
                    AppCenterManager.TrackEvent("TextPage opened");
                    DoubleAnimation animDoubleLeft = new DoubleAnimation(0.0, 1.0, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
                    OCRText?.BeginAnimation(Grid.OpacityProperty, animDoubleLeft);
                }

            };
        }

        /// <summary>
        /// async void, so every failure is caught here, logged and shown. The wait cursor is
        /// cleared on every exit path.
        /// </summary>
        public async void LoadText(bool scan)
        {
            try
            {
                // Polls every 500 ms while OCR runs, keeping the placeholder message visible until
                // it ends.
                while (App.Indexinfos.ocrIsRunning)
                {
                    tbNoText.Text = "Text wird erkannt ...";
                    OCRText.Visibility = Visibility.Hidden;
                    noTextImage.Visibility = Visibility.Visible;
                    await Task.Delay(500);
                }

                Mouse.OverrideCursor = Cursors.Wait;
                await this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    OCRText.Visibility = Visibility.Hidden;
                }));

                string text = "";
                // scan picks GetText and otherwise GetTextDocument, both with -1 as the argument.
                if (scan)
                {
                    text = App.imageManager.GetText(-1);
                }
                else
                {
                    text = App.imageManager.GetTextDocument(-1);
                }

                // Blank text gets one of two messages, depending on whether OCR is switched on in
                // the device configuration.
                if (string.IsNullOrWhiteSpace(text))
                {
                    if (!App.databaseManager.deviceConfig.bOCRAktiv)
                    {
                        tbNoText.Text = "Texterkennung deaktiviert.\n\nKann in den Einstellungen wieder aktiviert werden.";
                    }
                    else
                    {
                        tbNoText.Text = "Kein Text erkannt.";
                    }
                    OCRText.Visibility = Visibility.Hidden;
                    noTextImage.Visibility = Visibility.Visible;
                    Mouse.OverrideCursor = null;
                    return;
                }

                await this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    OCRText.Text = text;
                    OCRText.Visibility = Visibility.Visible;
                    noTextImage.Visibility = Visibility.Hidden;
                }));
            }
            catch (Exception ex)
            {
                Tracer.LogException("TextPage LoadText", ex);
                Mouse.OverrideCursor = null;
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Beim Laden des Textes ist ein Fehler aufgetreten.");
            }
            Mouse.OverrideCursor = null;
        }

        public void SetKeyboardFocus()
        {
            App.MainWindow.KeyboardFocusElement(OCRText);
        }

        /// <summary>
        /// Writes the text to a temporary file, then passes that file to the default mail client
        /// through MAPIMail. The subject is taken from GetSubject(0), and the body is blank lines
        /// followed by the send signature.
        /// </summary>
        async void SendOCRText(object sender, RoutedEventArgs e)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(OCRText.Text))
                {
                    AlertHandler.ShowInfo("Das Dokument beinhaltet keinen Text.",true);
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;
                AppCenterManager.TrackEvent("SendOCRText");

                string filename = App.imageManager.WriteTextFile(0, -1, System.IO.Path.GetTempPath());
                string subject = App.databaseManager?.GetSubject(0);
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    MAPIMail Mail = new MAPIMail();
                    string body = "\n\r\n\r\n" + App.databaseManager.GetSendSignature();
                    bool ret = Mail.Send(subject, body, filename);

                    // Uses its own try so that a failed delete is only logged and does not show an
                    // error after the mail step.
                    try
                    {
                        // The temporary file is deleted after a failed send or with a MAPI or
                        // unknown mail client. For other client types it stays on disk.
                        if (!ret || (DefaultMail.mailClientTyp == DefaultMail.MailClientTyp.MAPI) || DefaultMail.mailClientTyp == DefaultMail.MailClientTyp.unknown)
                        {
                            if (!string.IsNullOrWhiteSpace(filename))
                            {
                                File.Delete(filename);  // PDF-File
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.LogException("DocViewer Send_Click File.Delete MailClient: " + DefaultMail.mailClientTyp.ToString(), ex);
                    }

                }
                else
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "App.imageManager.WriteTextFile(0, -1) filename empty");
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("IndexInfos SendOCRText", ex);
                await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.");
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Writes the text to a temporary file, then copies it into the file chosen in the save
        /// dialog, which suggests the document subject as its name. The temporary file is deleted
        /// after the dialog whether the user saved or cancelled.
        /// </summary>
        async void SaveOCRText(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(OCRText.Text))
                {
                    AlertHandler.ShowInfo("Das Dokument beinhaltet keinen Text.",true);
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;
                AppCenterManager.TrackEvent("SaveOCRText");

                string filename = App.imageManager.WriteTextFile(0, -1, System.IO.Path.GetTempPath());
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
                    sfd.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
                    sfd.Title = "Text exportieren";
                    sfd.FileName = App.databaseManager.GetSubject(0);
                    // ShowDialog returns a nullable bool; only true starts the copy.
                    if (sfd.ShowDialog().Value)
                    {
                        using (var destinationStream = sfd.OpenFile())
                        {
                            using (FileStream file = File.Open(filename, FileMode.Open))
                            {
                                file.CopyTo(destinationStream);
                                file.Close();
                            }

                            destinationStream.Flush();
                            destinationStream.Close();
                        }
                        App.MainWindow.showSnackbar("Text erfolgreich exportiert.", "OK");
                    }
                    if (!string.IsNullOrWhiteSpace(filename))
                    {
                        File.Delete(filename);
                    }
                }
                else
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "App.imageManager.WriteTextFile(0, -1) filename empty");
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("IndexInfos SaveOCRText", ex);
                await AlertHandler.ShowError(AlertHandler.enQuelle.DocViewer, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.");
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Page Down and Page Up jump to the end or start when Control alone is held, and scroll
        /// one page otherwise. The arrow keys scroll one line. Each of these keys is marked handled
        /// so it goes no further.
        /// </summary>
        private void OCRText_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Next: // Page Down
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OCRText.ScrollToEnd();
                        e.Handled = true;
                    } 
                    else
                    {
                        OCRText.PageDown();
                        e.Handled = true;
                    }
                    break;

                case Key.Prior: // Page Up
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OCRText.ScrollToHome();
                        e.Handled = true;
                    }
                    else
                    {
                        OCRText.PageUp();
                        e.Handled = true;
                    }
                    break;

                case Key.Down: // Down Arrow Key
                    OCRText.LineDown();
                    e.Handled = true;
                    break;

                case Key.Up: // Up Arrow Key
                    OCRText.LineUp();
                    e.Handled = true;
                    break;

                default:
                    break;
            }
        }
    }
}
