/*
 * Shows a password prompt built on the base popup with the "Passwort" title and Ok/Abbrechen
 * buttons. The constructor inserts a password box into the popup grid at child position 2 and
 * docks it to the top. ShowPopup focuses the box and opens the popup in its own PopupWindow, which
 * OnFinished closes once the base popup reports it is done.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace CysaTia
{
    public class PasswordPopup : Popup
    {
        #region Eigenschaften

        private PopupWindow pw;
        private CustomPasswordBox pwBox;

        #endregion

        public PasswordPopup(string message) : base("Passwort", message, "Ok", "Abbrechen", false, "", "")
        {
            pwBox = new CustomPasswordBox();
            pwBox.Margin = new Thickness(16);
            this.PopupGrid.Children.Insert(2, pwBox);
            DockPanel.SetDock(pwBox, Dock.Top);

            pw = new PopupWindow();
        }

        #region Funktionen

        public string GetPassword()
        {
            // Returns the entered text trimmed, or null when the box's Text is null.
            return pwBox.Text?.Trim();
        }

        public void ShowPopup()
        {
            FocusManager.SetFocusedElement(this, pwBox);
            pw.ShowPopup(this);
        }

        #endregion

        #region Events 

        protected override void OnFinished()
        {
            base.OnFinished();
            pw.ClosePopup();
        }

        #endregion
    }
}
