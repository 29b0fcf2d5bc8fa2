/*
 * Shows the document types from App.DocType in a list view grouped by a first-letter converter on
 * Text, filtered by the text box and sortable by name or document count. Initialize has to run
 * once before anything else, because it creates the XAML parts and wires the handlers. Each time
 * the page becomes visible, the list is reloaded. The sort handlers and the add, edit and delete
 * paths all rebuild ItemsSource from dokTypList through ReloadItemssource or directly, then call
 * Group. A new source object gets a new default view, so Group must reapply grouping and filtering
 * each time. Picking a type hands it to the Indexinfos or Search page, or runs a document search,
 * depending on the left tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;
using LibFunctions;
using System.Windows.Threading;
using static CysaTia.AutoCompleteTextBox;
using Vellaza;
using static Vellaza.AlertHandler;
using static CysaTia.PopupAddElement;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für DokTypePage.xaml
    /// </summary>
    public partial class DokTypePage : UserControl
    {
        /// <summary>
        /// Backing store for the page. ItemsSource is set to an ordered LINQ projection of it, so
        /// changes to this list appear only after the source is set again.
        /// </summary>
        private List<DokTypModel> dokTypList;
        /// <summary>
        /// Set at the end of Initialize so that InitializeComponent and the handler wiring happen a
        /// single time.
        /// </summary>
        public bool initialized = false;

        private PropertyGroupDescription groupDescription;
        private CollectionView view;

        private SnackbarMessageQueue snackbarMessageQueue;

        /// <summary>
        /// A true direction flag means the next header click sorts descending. IsSortedBez and
        /// isSortedCount record which ordering ReloadItemssource must reproduce.
        /// </summary>
        private bool sortBezDescending = true;
        private bool sortCountDocsDescending = true;
        private bool IsSortedBez = false;
        private bool isSortedCount = false;

        /// <summary>
        /// Only registers the instance in App.DokTypePage. The named XAML elements do not exist
        /// until Initialize calls InitializeComponent.
        /// </summary>
        public DokTypePage()
        {
            App.DokTypePage = this;
        }

        public void Initialize()
        {
            if (!initialized)
            {
                InitializeComponent();
                snackbarMessageQueue = new SnackbarMessageQueue(TimeSpan.FromMilliseconds(2000));
                snackbar.MessageQueue = snackbarMessageQueue;

                groupDescription = new PropertyGroupDescription("Text", new FirstLetterConverter());

                dokTypList = new List<DokTypModel>();

                // Showing the page clears the filter, resets the sort flags and reloads in name
                // order. The direction toggles are not reset, so the next header click continues
                // the earlier alternation. Hiding the page clears the selection, which makes
                // DokTypSelected return early.
                this.IsVisibleChanged += (s, e) =>
                {
                    if (this.IsVisible)
                    {
                        txtFilter.Text = "";

                        IsSortedBez = false;
                        isSortedCount = false;

                        GetDokTypen();
                    }
                    else
                    { 
                        DisableBackButton(); 
                        
                        lvDokTypen.SelectedIndex = -1; 
                    }
                };

                // The condition tests the page's visibility, not the list's. The fade from 0 to 1
                // over App.AnimationDuration ms therefore starts on both the hide and the show
                // done in GetDokTypen.
                lvDokTypen.IsVisibleChanged += (s, e) =>
                {
                    if (this.IsVisible)
                    {
                        DoubleAnimation animation = new DoubleAnimation(0, 1, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
                        lvDokTypen?.BeginAnimation(OpacityProperty, animation);
                    }
                };

                Loaded += (s, e) =>
                {
                    // Assumes the list view's first visual child is its ScrollViewer. Setting
                    // CanContentScroll to false switches to pixel scrolling instead of per-item
                    // scrolling.
                    var sv = (System.Windows.Controls.ScrollViewer)VisualTreeHelper.GetChild(this.lvDokTypen, 0);
                    var spr = (ScrollContentPresenter)sv.Template.FindName("PART_ScrollContentPresenter", sv);
                    spr.CanContentScroll = false;
                };

                lvDokTypen.Visibility = Visibility.Visible;

                txtFilter.tb.TextChanged += txtFilter_TextChanged;

                initialized = true;
            }
        }

        /// <summary>
        /// Callers assign a new ItemsSource first, so each fresh default view receives the group
        /// description once, along with the filter.
        /// </summary>
        private void Group()
        {
            view = (CollectionView)CollectionViewSource.GetDefaultView(lvDokTypen.ItemsSource);

            view.GroupDescriptions.Add(groupDescription);

            view.Filter = UserFilter;
        }

        public void showSnackbar(string text, string action = "OK")
        {
            // The message stays for the queue's 2000 ms. Its action button deactivates the
            // snackbar.
            snackbarMessageQueue.Enqueue(text, 
                action,
                () =>
                {
                    snackbar.IsActive = false;
                });
        }

        //Spalten werden an Listview angepasst
        private void Listview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Splits the remaining width evenly between the two columns. For example, an
            // ActualWidth of 500 with a 17 px scrollbar leaves 463, and each column gets
            // Math.Ceiling(231.5) = 232. A zero or negative width, as before layout, leaves the
            // columns unchanged.
            double width = lvDokTypen.ActualWidth - 20 - SystemParameters.VerticalScrollBarWidth;

            if (width > 0)
            {
                ((GridView)lvDokTypen.View).Columns[0].Width = Math.Ceiling(width / 2); //Dokumententyp
                ((GridView)lvDokTypen.View).Columns[1].Width = Math.Ceiling(width / 2); //Anzahl
            }
        }

        private bool UserFilter(object item)
        {
            // An empty filter keeps every item. Otherwise the match is a case-insensitive
            // substring test on Text, so "rech" matches "Rechnung".
            if (String.IsNullOrEmpty(txtFilter.Text))
            {
                return true;
            }
            else
            {
                return ((item as DokTypModel).Text.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh re-runs UserFilter against the current view. Grouping stays in place because
            // the source is unchanged.
            CollectionViewSource.GetDefaultView(lvDokTypen.ItemsSource).Refresh();
        }

        /// <summary>
        /// Alternates between name orders, starting with descending. IsSortedBez becomes false
        /// after an ascending click, but ReloadItemssource then falls back to ascending by Text, so
        /// the order is kept.
        /// </summary>
        private void sortDokTypBez(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("DokumententypenPage", "Sort Bezeichnung");

            if (sortBezDescending)
            {
                lvDokTypen.ItemsSource = dokTypList.OrderByDescending(x => x.Text);
                sortBezDescending = false;
                IsSortedBez = true;
            }
            else
            {
                lvDokTypen.ItemsSource = dokTypList.OrderBy(x => x.Text);
                sortBezDescending = true;
                IsSortedBez = false;
            }

            Group();

            isSortedCount = false;
        }

        /// <summary>
        /// The count sort starts descending and then alternates, and it clears the name flag so
        /// reloads keep the count order.
        /// </summary>
        private void sortDokTypCountDocs(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("DokumententypenPage", "Sort Count Docs");

            if (sortCountDocsDescending)
            {
                // countDocs is a string parsed as uint for each comparison, so "10" sorts above
                // "9" numerically. A non-numeric or negative value makes uint.Parse throw.
                lvDokTypen.ItemsSource = dokTypList.OrderByDescending(x => uint.Parse(x.countDocs));
                sortCountDocsDescending = false;
            }
            else
            {
                lvDokTypen.ItemsSource = dokTypList.OrderBy(x => uint.Parse(x.countDocs));
                sortCountDocsDescending = true;
            }

            Group();

            IsSortedBez = false;
            isSortedCount = true;
        }

        /// <summary>
        /// Reads the model from the DataContext of the clicked element rather than from
        /// SelectedItem. Each return path resets the wait cursor.
        /// </summary>
        private void DokTypSelected(object sender, MouseButtonEventArgs e)
        {
            if (lvDokTypen.SelectedIndex == -1) 
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            DokTypModel selectedDokTyp = (e.OriginalSource as FrameworkElement).DataContext as DokTypModel;

            if (selectedDokTyp == null)
            {
                Mouse.OverrideCursor = null;
                return;
            }

            // The left tab decides the target: Indexinfos and Search receive the type, and
            // otherwise the right panel switches to the list viewer and a search runs.
            if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos) //Mode Indexinfos
            {
                AppCenterManager.TrackEvent("DokumententypenPage", "DokTyp selected indexinfos");

                App.Indexinfos.SetDokTyp(selectedDokTyp, AutoCompleteTextBox.SetFocusMode.FocusSetNext);
                Mouse.OverrideCursor = null;
                return;
            }

            if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabSearch) //Mode Suche
            {
                AppCenterManager.TrackEvent("DokumententypenPage", "DokTyp selected search");

                App.SearchPage.SetDokTyp(selectedDokTyp);
                Mouse.OverrideCursor = null;
                return;
            }

            //Mode Dokumentliste
            AppCenterManager.TrackEvent("DokumententypenPage", "Searched via DokTyp");

            App.MainWindow.tabPanelRight.SelectedItem = App.MainWindow.tabListViewer;
            // Only the document type index, looked up by name and cast to ushort, narrows this
            // search. The date and amount arguments get DateTime.MinValue, 0 and BETRAG_EMPTY.
            App.databaseManager.Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, (ushort)App.DocType.getDocTypeIndex(selectedDokTyp.Text), DatabaseManager.BETRAG_EMPTY, DatabaseManager.BETRAG_EMPTY);
            App.ListViewer.FillResult();

            Mouse.OverrideCursor = null;
        }

        private async void EditDokTyp(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("DokumententypenPage", "Edit DokTyp");

            //Edit dialog with old name
            DokTypModel dokTyp = null;

            if (lvDokTypen.SelectedIndex > -1)
            {
                dokTyp = lvDokTypen.SelectedItem as DokTypModel;
            }

            if (dokTyp == null)
            {
                return;
            }

            // The type with App.DocType.DefaultID cannot be edited or deleted.
            if (dokTyp.Id == App.DocType.DefaultID)
            {
                await ShowError(enQuelle.App, "Dieser Dokumententyp kann nicht editiert werden, da er als Standard-Dokumententyp vorgesehen ist.", "", "", "");
                return;
            }

            // Opens the popup on the selected model. After confirmation, the popup's model goes to
            // the page of the active left tab.
            PopupAddElement _popup = new PopupAddElement(enMode.DokTyp,null, dokTyp);

            if (await _popup.ShowPopup("dokTypPopup"))
            {
                if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
                {
                    App.Indexinfos.SetDokTyp(_popup._dokTypModel, AutoCompleteTextBox.SetFocusMode.FocusSetNext);
                }
                else if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabSearch)
                {
                    App.SearchPage.SetDokTyp(_popup._dokTypModel);
                }

                ReplaceEditedDokTypInList();
            
                showSnackbar("Dokumententyp erfolgreich geändert.");
            }
        }

        private async void DeleteDokTyp(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("DokumententypenPage", "Delete DokTyp");
            DokTypModel dokTyp = null;

            if (lvDokTypen.SelectedIndex > -1)
            {
                dokTyp = lvDokTypen.SelectedItem as DokTypModel;
            }

            if (dokTyp == null)
            {
                return;
            }

            if (dokTyp.Id == App.DocType.DefaultID)
            {
                await ShowError(enQuelle.App, "Dieser Dokumententyp kann nicht gelöscht werden, da er als Standard-Dokumententyp vorgesehen ist.", "", "", "");
                return;
            }

            // On failure the list is left untouched. A ConnectedData error means documents still
            // reference the type; any other error shows a retry message with the ID and the last
            // database error.
            if (!App.databaseManager.RemoveDokuType(dokTyp.Id))
            {
                if (App.databaseManager.GetLastErrorId() == DatabaseManager.enError.ConnectedData)
                {
                    await ShowError(enQuelle.App, "Es gibt noch Dokumente die mit diesem Dokumententyp verknüpft sind.\n\nUm diesen Dokumententypen löschen zu können, müssen die Verknüpfungen erst aufgehoben werden.", "", "", "");
                }
                else
                {
                    await ShowError(enQuelle.App, "Beim Löschen des Dokumententyps ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", $"DokTypPage RemoveDokuType returned false ID:{dokTyp.Id}, LastDBError:{App.databaseManager?.GetLastError()}", "", "");
                }
                return;
            }

            if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
            {
                // After a deletion, the active tab's field is reset with an empty model whose Id
                // is 0.
                App.Indexinfos.SetDokTyp(new DokTypModel() {Id = 0, Text= "" }, AutoCompleteTextBox.SetFocusMode.FocusSet);
            }
            else if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabSearch)
            {
                App.SearchPage.SetDokTyp(new DokTypModel() { Id = 0, Text = "" });
            }

            RemoveDokTypFromList(dokTyp);

            showSnackbar("Dokumententyp erfolgreich gelöscht.", "OK");
        }

        private void AddNewDokTypToList(DokTypModel newDokTyp)
        {
            dokTypList.Add(newDokTyp);
            ReloadItemssource();
            Group();
        }

        /// <summary>
        /// DokTypModel does not override Equals, so Contains and Remove match by reference. This
        /// works because the selected item is an instance from dokTypList.
        /// </summary>
        private void RemoveDokTypFromList(DokTypModel dokTyp)
        {
            if (dokTypList.Contains(dokTyp))
            {
                dokTypList.Remove(dokTyp);
            }
            ReloadItemssource();
            Group();
        }

        /// <summary>
        /// Adds no entry to dokTypList. It only re-sorts and regroups it, so the edited values
        /// appear through the existing model instances.
        /// </summary>
        private void ReplaceEditedDokTypInList()
        {
            ReloadItemssource();
            Group();
        }

        /// <summary>
        /// The direction flags were already flipped by the last click, so a false value means the
        /// last sort was descending. For example, one name click leaves sortBezDescending false and
        /// IsSortedBez true, and the reload uses OrderByDescending on Text.
        /// </summary>
        private void ReloadItemssource()
        {
            if (IsSortedBez)
            {
                if (!sortBezDescending)
                {
                    lvDokTypen.ItemsSource = dokTypList.OrderByDescending(x => x.Text);
                }
                else
                {
                    lvDokTypen.ItemsSource = dokTypList.OrderBy(x => x.Text);
                }
            }
            else if (isSortedCount)
            {
                if (!sortCountDocsDescending)
                {
                    lvDokTypen.ItemsSource = dokTypList.OrderByDescending(x => uint.Parse(x.countDocs));
                }
                else
                {
                    lvDokTypen.ItemsSource = dokTypList.OrderBy(x => uint.Parse(x.countDocs));
                }
            }
            else
            {
                lvDokTypen.ItemsSource = dokTypList.OrderBy(x => x.Text);
            }
        }

        private async void AddDokTyp(object sender, RoutedEventArgs e)
        {
            // Button entry point, which opens the dialog with an empty name.
            await AddDokTyp("");
        }

        /// <summary>
        /// Prefills the popup with sDokuTyp. Returns true when the popup is confirmed, after which
        /// the popup's model is appended to the list. The Indexinfos page receives the model after
        /// a 300 ms delay.
        /// </summary>
        public async Task<bool> AddDokTyp(string sDokuTyp)
        {
            AppCenterManager.TrackEvent("DokumententypenPage", "Add DokTyp");

            PopupAddElement _popup = new PopupAddElement(enMode.DokTyp,null, null);
            _popup._dokTypModel.Text = sDokuTyp;

            if (await _popup.ShowPopup("dokTypPopup"))
            {
                if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
                {
                    await Task.Delay(300);
                    App.Indexinfos.SetDokTyp(_popup._dokTypModel, AutoCompleteTextBox.SetFocusMode.FocusSetNext);
                }

                AddNewDokTypToList(_popup._dokTypModel);

                showSnackbar("Dokumententyp erfolgreich gespeichert.", "OK");

                return true;
            }

            return false;
        }


        /// <summary>
        /// Adds the trimmed name without a dialog, so " Rechnung " becomes "Rechnung". addDocType
        /// returns a positive ID for a new type, a negative value for a duplicate, and zero when
        /// the database call fails; the result of ShowError is returned in that last case.
        /// </summary>
        public async Task<bool> AddDokTypNoDialog(string dokTyp)
        {
            AppCenterManager.TrackEvent("DokumententypenPage", "Add DokTyp no dialog");

            dokTyp=dokTyp.Trim();
            int id = App.DocType.addDocType(dokTyp);

            if (id > 0)
            {
                // countDocs starts as "0" so the count sort can parse the new entry.
                DokTypModel dt = new DokTypModel() { Id = id, Text = dokTyp, countDocs = "0" }; 

                AddNewDokTypToList(dt);

                showSnackbar("Dokumententyp erfolgreich gespeichert.", "OK");

                if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos) //sets inputfocus to next element
                {
                    App.Indexinfos.SetDokTyp(dt, AutoCompleteTextBox.SetFocusMode.FocusSetNext);
                }
            }
            else if (id < 0)
            {
                showSnackbar("Dokumententyp bereits vorhanden.", "OK");
                return false;
            }
            else
            {
                return await ShowError(enQuelle.Database, App.databaseManager.GetLastError(), "", "", "");
            }

            return true;
        }

        /// <summary>
        /// Hides the list while loading, sets a name-ordered source, groups it, and shows the list
        /// again, which starts the fade. If App.DocType is null, the list stays hidden and
        /// dokTypList keeps its old contents.
        /// </summary>
        private async void GetDokTypen()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Awaiting the DispatcherOperation waits until the hide has run at Render priority.
            await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => { lvDokTypen.Visibility = Visibility.Hidden; }));

            if (App.DocType != null)
            {
                dokTypList = await App.DocType.getDokTypList();
                lvDokTypen.ItemsSource = dokTypList.OrderBy(x => x.Text);
                Group();
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => { lvDokTypen.Visibility = Visibility.Visible; }));
            }
            Mouse.OverrideCursor = null;
        }

        public void EnableBackButton()
        {
            btnBack.Visibility = Visibility.Visible;
        }

        private void DisableBackButton()
        {
            btnBack.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switches the main window to the list viewer. The button is shown again only through
        /// EnableBackButton.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            App.MainWindow.SetMode(MainWindow.enMode.enListViewer);

            DisableBackButton();
        }

        private void TextSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks Return as handled in the search box.
            if (e.Key == Key.Return) e.Handled = true;
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+F does not move focus to the
            // filter.
            if (e.Key == Key.F && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                txtFilter.tb.Focus();
            }
        }
    }

    /// <summary>
    /// Row model for the list. Only Text raises PropertyChanged, and only when the value actually
    /// changes; Checked, Id and countDocs do not notify.
    /// </summary>
    public class DokTypModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        string _Text;
        public string Text { 
            get => _Text;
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
}
