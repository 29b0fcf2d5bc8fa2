/*
 * Holds the Text, HighlightText and HelperText of one autocomplete entry. Each setter raises
 * PropertyChanged for its property, but only when the value actually changes, so bound views
 * update without redundant notifications.
 */
using System;

namespace CysaTia
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    class AutoCompleteItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling setter, so each property passes no
        /// name of its own.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string _Text;

        public string Text
        {
            get { return _Text; }
            set
            {
                // Assigning the current value again raises no event.
                if (_Text != value)
                {
                    _Text = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _HighlightText;

        public string HighlightText
        {
            get { return _HighlightText; }
            set
            {
                if (_HighlightText != value)
                {
                    _HighlightText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _HelperText;

        public string HelperText
        {
            get { return _HelperText; }
            set
            {
                if (_HelperText != value)
                {
                    _HelperText = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
