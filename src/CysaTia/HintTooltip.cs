/*
 * Shows a one-time hint in a popup, either beside a control or at a given point, with an optional
 * hyperlink and a close button. ShowOnDemand sets the text for the mode, waits briefly for the
 * control to become visible, and then constructs the tooltip on the UI thread. The constructor
 * checks a per-mode value stored through App, so each mode's hint is shown only until it has been
 * shown once. The popup closes on its close button, on a mouse press inside it, on a change in the
 * control's visibility, or, because StaysOpen is false, on a press outside it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace CysaTia
{
    public class HintTooltip
    {
        public enum enMode
        {
            HintEditSavedDokButton,
            HintEditReadOnlyPDF,
            HintTextRectIndexinfo
        }

        /// <summary>
        /// Static and shared by all instances: the constructor reads whatever the latest
        /// ShowOnDemand call stored.
        /// </summary>
        private static string text;
        private System.Windows.Controls.Primitives.Popup myPopup;
        private Control _control;
        private Button closeButton;

        public HintTooltip(Control control, enMode Mode, Point MousePos, string hyperlinkText, string hyperlinkURL)
        {
            try
            {
                _control = control;
                // ShouldShowHint runs before the popup exists. When it returns false, nothing is
                // created and the instance is simply dropped.
                if (!ShouldShowHint(Mode.ToString()))
                {
                    return;
                }
                myPopup = new System.Windows.Controls.Primitives.Popup();
                // An X of -1 means no position was given, so the popup is placed to the right of
                // the control. Otherwise the point becomes the popup's offsets and no
                // PlacementTarget is set.
                if (MousePos.X == -1)
                {
                    myPopup.PlacementTarget = control;
                }
                else
                {
                    myPopup.VerticalOffset = MousePos.Y;
                    myPopup.HorizontalOffset = MousePos.X;
                }
                myPopup.Placement = PlacementMode.Right;
                myPopup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade;
                myPopup.AllowsTransparency = true;

                TextBlock textBlock = new TextBlock();
                textBlock.Text = text;
                if(hyperlinkText != null)
                {
                    // Whenever hyperlinkText is given, hyperlinkURL has to be an absolute URI.
                    // Otherwise the Uri constructor throws, the catch logs the exception, and no
                    // popup opens.
                    Hyperlink h = new Hyperlink()
                    {
                        NavigateUri = new Uri(hyperlinkURL),
                        Foreground = UIStyles.AccentColor,
                        FontWeight = FontWeights.Bold,
                    };
                    // The leading blank line puts the link text below the hint text inside the
                    // same TextBlock.
                    h.Inlines.Add("\n\n" + hyperlinkText);
                    h.RequestNavigate += Open_Hyperlink;
                    textBlock.Inlines.Add(h);
                }
                textBlock.Foreground = Brushes.White;
                textBlock.FontSize = 15;
                textBlock.TextWrapping = TextWrapping.Wrap;

                MaterialDesignThemes.Wpf.PackIcon buttonIcon = new MaterialDesignThemes.Wpf.PackIcon() { Kind = MaterialDesignThemes.Wpf.PackIconKind.Close };
                buttonIcon.Foreground = UIStyles.AccentColor;
                closeButton = new Button();
                closeButton.Background = Brushes.Transparent;
                closeButton.BorderThickness = new Thickness(0);
                closeButton.Padding = new Thickness(16, 0, 0, 0);
                closeButton.Content = buttonIcon;
                closeButton.Click += CloseClick;

                StackPanel panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Children.Add(textBlock);
                panel.Children.Add(closeButton);

                Border border = new Border();
                border.Padding = new Thickness(8);
                border.Margin = new Thickness(8);
                border.CornerRadius = new CornerRadius(2);
                border.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#757575");
                border.Child = panel;
                myPopup.Child = border;

                myPopup.IsOpen = true;
                // Set after opening. With false, a mouse press outside the popup also closes it.
                myPopup.StaysOpen = false;
                // Each of the three close paths detaches only its own handler before closing the
                // popup.
                _control.IsVisibleChanged += IsVisibleChanged;
                myPopup.MouseDown += MouseDown;
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("HintAdorner ShowOnDemand", ex);
            }
        }

        private void Open_Hyperlink(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the URL with its registered handler.
            Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
        }

        private void CloseClick(object sender, RoutedEventArgs args)
        {
            closeButton.Click -= CloseClick;
            myPopup.IsOpen = false;
        }

        private void MouseDown(object sender, MouseButtonEventArgs args)
        {
            myPopup.MouseDown -= MouseDown;
            myPopup.IsOpen = false;
        }

        private void IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            _control.IsVisibleChanged -= IsVisibleChanged;
            myPopup.IsOpen = false;
        }

        /// <summary>
        /// The hyperlink arguments default to null, which leaves the link out.
        /// </summary>
        static public async void ShowOnDemand(Control control, enMode Mode, Point MousePos, string hyperlinkText = null, string hyperlinkURL = null)
        {
            switch (Mode)
            {
                case enMode.HintEditReadOnlyPDF:
                    text = "Um eine GoBD (Grundsätze ordnungsgemäßer Buchführung und Dokumentation) konforme Archivierung zu gewährleisten,\n" +
                        "ist bei PDF Dateien der Editier-Modus initial deaktiviert.\nDieser kann hier aktiviert werden.";
                    break;
                case enMode.HintEditSavedDokButton:
                    text = "Hier kann der Editier-Modus für gespeicherte Dokumente gestartet werden.\n" +
                        "Damit können sowohl die Informationen zum Dokument,\nals auch die Seiten bearbeitet werden.";
                    break;
                case enMode.HintTextRectIndexinfo:
                    text =  "Vellaza erkennt Textbausteine automatisch.\n" +
                        "Diese können Sie nutzen, um die Indexinformationen automatisch zu füllen, anstatt sie manuell zu tippen.";
                    // This mode ignores the passed position and uses the current mouse position
                    // in screen coordinates.
                    Window mainWindow = Application.Current.MainWindow;
                    // PointToScreen yields device pixels, and TransformFromDevice converts them
                    // back to device-independent units. For example, (300,150) at 150 % scaling
                    // becomes (200,100).
                    MousePos = mainWindow.PointToScreen(Mouse.GetPosition(mainWindow));
                    PresentationSource source = PresentationSource.FromVisual(mainWindow);
                    // Without a presentation source, the device-pixel point is used unchanged.
                    if (source != null && source.CompositionTarget != null)
                        MousePos = source.CompositionTarget.TransformFromDevice.Transform(MousePos);
                    break;
            }
            // At most 29 waits of 100 ms, since waitCount is pre-decremented from 30. The tooltip
            // is built even if the control never became visible.
            int waitCount = 30;
            while(!control.IsVisible && --waitCount > 0)
                await Task.Delay(100);
            Application.Current.Dispatcher.Invoke(() =>
            {
                new HintTooltip(control, Mode, MousePos, hyperlinkText, hyperlinkURL);
            });
        }

        private static bool ShouldShowHint(string val)
        {
            // A stored value of 0 means this mode's hint has not been shown yet. The value is set
            // to 1 straight away, so any later request for the mode is skipped.
            if (App.GetRegistryDWValue(val) == 0)
            {
                App.SetRegistryDWValue( val, 1);
                return true;
            }
            return false;
        }
    }
}
