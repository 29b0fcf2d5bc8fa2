/*
 * Dialog with one text input and "Ok"/"Abbrechen" buttons from the base Popup. It is shown and
 * closed through its own PopupWindow, and GetInput returns what the user typed.
 */
using System.Windows;
using System.Windows.Controls;


namespace CysaTia
{
    public class TextInputPopup : Popup
    {
        PopupWindow pw;
        ClearableTextbox tb;

        /// <summary>
        /// Inserts the text box at index 2 of PopupGrid, docked to the top. The hint is set only
        /// when placeholder has non-blank text.
        /// </summary>
        public TextInputPopup(string title, string message, string placeholder = "")
            : base(title, message, "Ok", "Abbrechen", false)
        {
            tb = new ClearableTextbox();
            tb.Name = "tbInput";
            this.SetValue(System.Windows.Automation.AutomationProperties.AutomationIdProperty, "TextInputPopupDialog");
            if (!string.IsNullOrWhiteSpace(placeholder))
            {
                MaterialDesignThemes.Wpf.HintAssist.SetHint(tb, placeholder);
            }
            tb.Margin = new Thickness(16);
            PopupGrid.Children.Insert(2, tb);
            DockPanel.SetDock(tb, Dock.Top);

            pw = new PopupWindow();
        }

        public string GetInput()
        {
            return tb.Text;
        }

        public void ShowPopup()
        {
            // Sets focus on the inner TextBox before showing, so typing can start at once.
            System.Windows.Input.FocusManager.SetFocusedElement(this, tb.tb);
            pw.ShowPopup(this);
        }

        /// <summary>
        /// Closes the hosting window after the base class has finished its own handling.
        /// </summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            pw.ClosePopup();
        }
    }
}
