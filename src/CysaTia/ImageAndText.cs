using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace CysaTia
{
    /// <summary>
    /// represents a page or a doc in a stamp list
    /// </summary>
    class ImageAndText : INotifyPropertyChanged
    {
        #region members

        /// <summary>
        /// Raw backing fields are public, so assigning them directly skips the equality check and
        /// raises no PropertyChanged; only the matching properties refresh the bound view.
        /// </summary>
        public BitmapSource SourceValue;
        public bool ShowSelectedBackgroundValue;
        public bool CheckedValue;
        public Visibility IsCheckboxVisibleValue;

        /// <summary>
        /// Owning list, used only by DoCheck to re-evaluate the checkboxes of every item after a
        /// click.
        /// </summary>
        protected StampListe _liste;
        /// <summary>
        /// Null for a page item and set for a document item; every metadata getter below returns 0
        /// or "" when it is null.
        /// </summary>
        public LibFunctions.DocInfo _docInfo;
        /// <summary>
        /// Page index for a page item; the document constructor sets it to 0, so 0 also marks an
        /// item that has no page.
        /// </summary>
        public uint _nAktPage;
        private uint _nPages;
        private bool _bSelected;

        #endregion

        #region properties

        /// <summary>
        /// Returns 0 for a page item, so callers cannot tell a page from a document whose key is 0
        /// by this value alone.
        /// </summary>
        public uint AccessKey
        {
            get
            {
                if (_docInfo == null)
                    return 0;
                else
                    return _docInfo.AccessKey;
            }            
        }

        public string Bezeichnung
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    return _docInfo.Bezeichnung;
            }
        }

        public string DokTypName
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    return _docInfo.DokTypName;
            }
        }

        public string AblageDateString
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    return _docInfo.AblageDateString;
            }
        }

        public string DokDateString
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    return _docInfo.DokDateString;
            }
        }

        public string Partner
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    return _docInfo.Partner;
            }
        }

        public string sBetrag
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    return _docInfo.sBetrag;
            }
        }

        public string sTags
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    return _docInfo.sTags;
            }
        }

        /// <summary>
        /// Only the exact string "Ja" yields "steuerrelevant"; any other value, including null or a
        /// different case, shows as empty text.
        /// </summary>
        public string sSteuer
        {
            get
            {
                if (_docInfo == null)
                    return "";
                else
                    if (_docInfo.Steur == "Ja")
                        return "steuerrelevant";
                    else 
                        return "";
            }
        }

        public BitmapSource Source
        {
            set
            {
                // Reference comparison: the same bitmap instance raises nothing, while a new
                // instance with identical pixels still raises PropertyChanged.
                if (value != SourceValue)
                {
                    SourceValue = value;
                    // CallerMemberName fills in "Source", which must match the name used in the
                    // XAML binding for the thumbnail to redraw.
                    NotifyPropertyChanged();
                }

            }
            get
            {
                return SourceValue;
            }

        }

        public bool ShowSelectedBackground
        {
            set
            {
                if (value != ShowSelectedBackgroundValue)
                {
                    ShowSelectedBackgroundValue = value;
                    NotifyPropertyChanged();
                }

            }
            get
            {
                return ShowSelectedBackgroundValue;
            }

        }

        public bool Checked
        {
            set
            {
                if (value != CheckedValue)
                {
                    CheckedValue = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return CheckedValue;
            }
        }

        public Visibility IsCheckboxVisible
        {
            set
            {
                if (value != IsCheckboxVisibleValue)
                {
                    IsCheckboxVisibleValue = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return IsCheckboxVisibleValue;
            }
        }
        #endregion


        /// <summary>
        /// WICHTIG: dieses Event wird benoetigt um sicher zu stellen dass bei Veränderung des imagesource property
        /// das ViewModel des StampLists informiert wird. Erst dann wird in der GUI das Bildchen angezeigt.
        /// Ohne diesen Event wird zwar der getter des imagesource property mehrmals aufgerufen
        /// aber die Anzeige bleibt weiß!
        /// Damit das ViewModel diesen Event bearbeitet, muss im XAML-Code des Binding das Attribut
        /// Mode=OneWay enthalten sein == Source={Binding Source, Mode=OneWay
        /// </summary>        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// bearbeitet den Fall, wenn sich ein ImageAndText-Property geändert hat
        /// Der PropertyChanged-Event wird gefeuert und somit das ViewModel aktualisiert.
        /// Nun wird die GUI aktualisiert
        /// </summary>
        /// <param name="propertyName">welches Property soll behandelt werden</param>        
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {            
            // PropertyChanged is null until a binding subscribes, so setters called from the
            // constructor raise nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// liefert, ob das Item selektiert wurde oder nicht
        /// </summary>
        /// <returns>Status der Selektierung</returns>
        public bool IsSelected()
        {
            return _bSelected;
        }

        /// <summary>
        /// Konstruktor des ImageAndText-Objekts für eine Seite
        /// </summary>
        /// <param name="liste">Liste, zu der das Item gehört</param>
        /// <param name="source">Bild auf das ImageAndText zeigt</param>
        /// <param name="nAktPage">aktuelle Seite</param>
        /// <param name="nPages">Anzahl der Seiten</param>
        /// <param name="bSelected">ob das Item selektiert ist</param>
        public ImageAndText(StampListe liste, BitmapSource source, uint nAktPage, uint nPages, bool bSelected)
        {            
            _liste = liste;              
            // Set through the property, before any binding has subscribed, so no change
            // notification fires here.
            Source = source;
            // Checkboxes start hidden; the owning list decides when to show them.
            IsCheckboxVisible = Visibility.Collapsed;
            _nAktPage = nAktPage;
            _nPages = nPages;
            _docInfo = null;            
            _bSelected = bSelected;
            // The command is created per item and closes over this instance, so each checkbox
            // reports its own item to the list.
            CheckedCommand = new RelayCommand(
                    () => this.DoCheck()
                );
        }

        public ImageAndText(StampListe liste, BitmapSource source, LibFunctions.DocInfo docInfo, bool bSelected)
        {            
            _liste = liste;
            // Page count and page index are zero for a document item; nothing in this class reads
            // _nPages afterwards.
            _nAktPage = 0;
            _nPages = 0;
            Source = source;
            IsCheckboxVisible = Visibility.Collapsed;
            _docInfo = docInfo;
            _bSelected = bSelected;
            CheckedCommand = new RelayCommand(
                    () => this.DoCheck()
                );
        }

        /// <summary>
        /// Command wird ausgeführt, wenn die Checkbox angeklickt wird.
        /// </summary>
        public ICommand CheckedCommand { get; set; }

        /// <summary>
        /// gibt an, dass sich die Checkboxen geändert haben müssen. Ruft die Methode EnableAllCheckboxes auf.
        /// </summary>
        private void DoCheck()
        {
            // Any single click makes the whole list re-check its checkboxes, not just this item's
            // state.
            _liste.EnableAllCheckboxes();
        }
    }
}
