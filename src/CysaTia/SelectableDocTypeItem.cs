/*
 * Holds a titled entry with an Id and a Selected flag. Only Selected raises PropertyChanged, and
 * only when its value really changes, so bound views update on actual toggles. ChartEntry is a
 * plain label and value pair.
 */
using System.ComponentModel;

namespace CysaTia
{
    public class SelectableDocTypeItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Title { get; set; }

        public int Id { get; set; }

        private bool SelectedValue;
        public bool Selected 
        { 
            get { return this.SelectedValue; } 
            set
            {
                // Setting the value it already has raises no event.
                if (this.SelectedValue != value)
                {
                    this.SelectedValue = value;
                    this.OnPropertyChanged("Selected");
                }
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class ChartEntry
    {
        public string Label { get; set; }
        public double Value { get; set; }
    }
}
