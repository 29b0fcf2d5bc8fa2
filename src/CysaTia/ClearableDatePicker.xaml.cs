// Written from its callers (the type was missing): a date picker with a clear button. The search
// page reads and writes Date; null means no date chosen.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CysaTia
{
    /// <summary>
    /// Datumsauswahl mit Lösch-Button
    /// </summary>
    public partial class ClearableDatePicker : UserControl
    {
        public ClearableDatePicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// gewähltes Datum, null wenn keins gewählt ist
        /// </summary>
        public DateTime? Date
        {
            get { return dp.SelectedDate; }
            set { dp.SelectedDate = value; }
        }

        private void clearButton_Click(object sender, RoutedEventArgs e)
        {
            dp.SelectedDate = null;
        }

        private void dp_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // The clear button shows only while a date is chosen.
            clearButton.Visibility = dp.SelectedDate != null ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
