/*
 * Wraps a toggle button with a title and an optional pin button, and exposes the toggle's state,
 * hit-testing and focus settings to code. The pinned flag lives in a field. Its icon is redrawn
 * whenever the flag is changed through the IsPinned setter or the pin button.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for switchbox.xaml
    /// </summary>
    public partial class SwitchBox : UserControl
    {
        private bool _bPinned = false;
        /// <summary>
        /// Reads Nullable.Value, so it throws if the toggle's IsChecked is null.
        /// </summary>
        public bool IsChecked => ToggleButton.IsChecked.Value;

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(SwitchBox));

        public string Title
        {
            get => GetValue(TitleProperty) as string;
            set => SetValue(TitleProperty, value);
        }

        public SwitchBox()
        {
            InitializeComponent();
            // Making the control its own DataContext lets the XAML bind directly to Title and
            // other members of this instance.
            DataContext = this;
        }

        public void SetIsHitTestVisible(bool enable)
        {
            ToggleButton.IsHitTestVisible = enable;
            IsHitTestVisible = enable;
        }

        public void SetFocusable(bool focusable)
        {
            ToggleButton.Focusable = focusable;
            Focusable = focusable;
        }

        /// <summary>
        /// manuell anckecken, die Switch-Box
        /// wenn z.B. von Hand die Suche geleert wird damit auch
        /// die Switch Box der jeweilgen Seite unchekct wird
        /// </summary>
        public void SetChecked(bool bChecked)
        {
            ToggleButton.IsChecked = bChecked; 
        }

        /// <summary>
        /// gibt an, ob die SwitchBox angepinnt ist.
        /// Aktualisiert den Status am Button.
        /// </summary>
        public bool IsPinned
        {
            get
            {
                return _bPinned;
            }
            set
            {
                _bPinned = value;
                SetPinnedIcon();
            }
        }

        public void EnablePinMode(bool enable)
        {
            // Only shows or hides the pin button; the pinned state stays as it is.
            pinButton.Visibility = enable ? Visibility.Visible : Visibility.Collapsed; 
        }
       
        private void SetPinnedIcon()
        {
            // Expects the pin button's content to be a PackIcon; any other content makes pinImage
            // null, and the next assignment throws.
            PackIcon pinImage = pinButton.Content as PackIcon;

            if (_bPinned)
            {
                pinImage.Kind = PackIconKind.Pin;
                pinImage.Foreground = UIStyles.AccentColor;
            }
            else
            {
                pinImage.Kind = PackIconKind.PinOutline;
                pinImage.Foreground = System.Windows.Media.Brushes.Gray;
            }
        }

        private void pinButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b))
                return;

            // Toggles the field directly and redraws the icon, with the same effect as assigning
            // IsPinned.
            _bPinned = !_bPinned;
            SetPinnedIcon();
        }

        private void Border_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Flips the toggle on any mouse-up where this handler is attached; a null state stays
            // null, because negating a null bool? yields null.
            ToggleButton.IsChecked = !ToggleButton.IsChecked;
        }
    }
}
