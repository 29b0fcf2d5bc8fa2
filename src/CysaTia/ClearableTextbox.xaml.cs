// Written from its callers (the type was missing): a text box with a clear button. Callers reach the
// inner TextBox through tb, read and write Text, mark amount fields with ValidateBetrag and use the
// pin button through EnablePinMode/IsPinned.
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace CysaTia
{
    /// <summary>
    /// Textfeld mit Lösch-Button (und optional Pin-Button)
    /// </summary>
    public partial class ClearableTextbox : UserControl
    {
        private bool _bPinned = false;

        public ClearableTextbox()
        {
            InitializeComponent();
            // The inner grid, not the control, is bound to this control, so tb's {Binding Text}
            // gets the BindingExpression that Validation.MarkInvalid needs, and a DataContext set
            // on the control from outside stays untouched.
            root.DataContext = this;
        }

        /// <summary>
        /// Text des inneren Textfelds
        /// </summary>
        public string Text
        {
            get { return tb.Text; }
            set { tb.Text = value; }
        }

        /// <summary>
        /// Das Feld nimmt einen Betrag auf: Text, der keine Zahl ist, wird als ungültig markiert.
        /// </summary>
        public bool ValidateBetrag { get; set; }

        public void SetFocusable(bool focusable)
        {
            this.Focusable = focusable;
            tb.Focusable = focusable;
            tb.IsReadOnly = !focusable;
            UpdateClearButton();
        }

        /// <summary>
        /// gibt an, ob das Feld angepinnt ist. Aktualisiert den Status am Button.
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
            if (enable)
            {
                pinButton.Visibility = Visibility.Visible;
                // Room for both buttons on the right of the text.
                tb.Padding = new Thickness(0, 0, 48, 0);
            }
            else
            {
                pinButton.Visibility = Visibility.Collapsed;
                tb.Padding = new Thickness(0, 0, 24, 0);
            }
        }

        private void SetPinnedIcon()
        {
            PackIcon icon = pinButton.Content as PackIcon;
            if (_bPinned)
            {
                icon.Kind = PackIconKind.Pin;
                icon.Foreground = UIStyles.AccentColor;
            }
            else
            {
                icon.Kind = PackIconKind.PinOutline;
                icon.Foreground = Brushes.Gray;
            }
        }

        private void pinButton_Click(object sender, RoutedEventArgs e)
        {
            IsPinned = !_bPinned;
        }

        private void clearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing goes through the inner TextBox, so the callers' TextChanged handlers run.
            tb.Text = "";
            tb.Focus();
        }

        /// <summary>
        /// The clear button shows only while there is something to clear and the field can be
        /// edited; a blank (as set in the floating mode of the tags box) hides it.
        /// </summary>
        private void UpdateClearButton()
        {
            clearButton.Visibility = !string.IsNullOrWhiteSpace(tb.Text) && !tb.IsReadOnly ? Visibility.Visible : Visibility.Hidden;
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateClearButton();

            if (ValidateBetrag)
            {
                // The search parses the amount with double.TryParse, so the same test marks it
                // here; an empty field means "no amount" and is valid.
                SetError(!string.IsNullOrWhiteSpace(tb.Text) && !double.TryParse(tb.Text, out _));
            }
        }

        private void SetError(bool hasError)
        {
            BindingExpression be = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
            if (be == null)
                return;
            if (hasError)
            {
                ValidationError error = new ValidationError(new ExceptionValidationRule(), be);
                error.ErrorContent = "Kein gültiger Betrag.";
                Validation.MarkInvalid(be, error);
            }
            else
            {
                Validation.ClearInvalid(be);
            }
        }
    }
}
