/*
 * Shows a popup dialog in its own window sized to the main window. ShowPopup makes App.MainWindow
 * the owner, gives the window's dialog host an identifier taken from this window's hash code and
 * passes it to the Popup, then shows the window modally or not. While shown, losing focus
 * reactivates the window, so it stays in front until ClosePopup detaches that handler, closes the
 * window and gives focus back to the main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für PopupWindow.xaml
    /// </summary>
    public partial class PopupWindow : Window
    {
        public PopupWindow()
        {
            try
            {
                InitializeComponent();
                // These checks only write to the trace; the window is still built when the main
                // window is missing or closed.
                if (App.MainWindow == null)
                {
                    LibFunctions.Tracer.Error("PopupWindow App.MainWindow == null");
                    return;
                }
                if (App.MainWindow.IsClosed)
                {
                    LibFunctions.Tracer.Error("PopupWindow App.MainWindow IsClosed");
                    return;
                }
            }
            catch(Exception ex)
            {
                LibFunctions.Tracer.LogException("PopupWindow Konstruktor", ex);
            }
        }

        void WindowLostFocus(object sender, EventArgs args)
        {
            this.Activate();
        }

        public void ShowPopup(Popup p, bool blocking = true, string identifier = "")
        {
            try
            {
                //bei 2 screens kann Owner funktionieren - ist dann nur eins von beiden !
                try
                {
                    // If the owner cannot be set or read, the error is logged and the window keeps
                    // its default size.
                    this.Owner = App.MainWindow;
                    this.Width = Owner.ActualWidth;
                    this.Height = Owner.ActualHeight;
                }
                catch (Exception ex)
                {
                    LibFunctions.Tracer.LogException("PopupWindow ShowPopup setting Owner failed", ex);
                }

                // Each time the window is deactivated it calls Activate on itself again, which
                // keeps it in front.
                this.Deactivated += WindowLostFocus;
                System.Windows.Input.Mouse.OverrideCursor = null;
                // Whatever identifier the caller passes is replaced, so each window's dialog host
                // gets its own name, taken from this window's hash code.
                identifier = GetHashCode().ToString();
                PopupWindowDialogHost.Identifier = identifier;
                p.ShowPopup((string)PopupWindowDialogHost.Identifier);

                if (blocking)
                {
                    // ShowDialog returns only after the window closes; Show returns at once.
                    ShowDialog();
                }
                else
                {
                    Show();
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("PopupWindow ShowPopup", ex);
            }
        }

        public void ClosePopup()
        {
            // The handler is removed first, so the deactivation caused by Close does not call
            // Activate on the closing window.
            this.Deactivated -= WindowLostFocus;
            this.Close();

            App.MainWindow?.Focus();
        }
    }
}
