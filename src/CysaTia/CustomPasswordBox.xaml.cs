/*
 * Shows a password in a PasswordBox and, while the pointer rests on an image, swaps it for a plain
 * TextBox with the same text, copying each password change into Text and tBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für CustomPasswordBox.xaml.  
    /// </summary>
    public partial class CustomPasswordBox : UserControl
    {
        public string Text
        {
            get { return _Text; }
            set
            {
                _Text = value;
            }
        }

        string _Text = "";

        /// <summary>
        /// Konstruktor
        /// </summary>
        public CustomPasswordBox()
        {
            InitializeComponent();
            tBox.DataContext = this;
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            pwBox.Visibility = Visibility.Collapsed;
            tBox.Visibility = Visibility.Visible;
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            pwBox.Visibility = Visibility.Visible;
            tBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Copying runs only from pwBox; setting Text from outside leaves pwBox and tBox unchanged.
        /// </summary>
        private void PwBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Text = pwBox.Password;
            tBox.Text = Text;
        }
    }
}
