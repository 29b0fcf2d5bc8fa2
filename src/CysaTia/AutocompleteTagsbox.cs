/*
 * Data objects for tags shown in bound UI. TagModel raises PropertyChanged only when Text actually
 * changes, and its other properties never notify. GroupedTagModel is an observable collection of
 * tags with long and short names for a group.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CysaTia
{
    public class TagModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                if (_Text != value)
                {
                    _Text = value;
                    OnPropertyChanged("Text");
                }
            }
        }
        public bool Checked { get; set; }
        public int Id { get; set; }
        public string countDocs { get; set; }
    }

    public class GroupedTagModel : ObservableCollection<TagModel>
    {
        public string LongName { get; set; }
        public string ShortName { get; set; }
    }
}
