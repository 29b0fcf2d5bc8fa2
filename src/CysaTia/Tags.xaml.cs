/*
 * Shows the database's tags in a grouped, filterable and sortable list, and passes tag clicks,
 * edits, additions and deletions on to the rest of the app. The constructor only registers the
 * instance in App.TagsPage. Initialize must run once before any control is touched. Each time the
 * page becomes visible, LoadTags refills listTags, which is the unsorted master list. Every later
 * sort or delete binds a fresh sorted copy as ItemsSource and calls Group to reapply grouping and
 * UserFilter to that copy's default view. Typing in the filter box only refreshes that view, so
 * filtering never goes back to the database.
 */
using Vellaza;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for Tags.xaml
    /// </summary>
    
    public partial class TagsPage : UserControl
    {
        /// <summary>
        /// Does not call InitializeComponent, so lvTags, txtFilter and the other named controls
        /// stay null until Initialize runs.
        /// </summary>
        public TagsPage()
        {
            App.TagsPage = this;
        }

        /// <summary>
        /// Master list in database order; the list view is always bound to a sorted copy of it,
        /// never to this collection itself.
        /// </summary>
        public ObservableCollection<TagModel> listTags;
        public bool initialized = false;

        System.Windows.Data.PropertyGroupDescription groupDescription;
        System.Windows.Data.CollectionView view;


        /// <summary>
        /// Guarded by initialized, so repeated calls build the component and attach the handlers
        /// only once.
        /// </summary>
        public void Initialize()
        {
            if (!initialized)
            {
                InitializeComponent();

                // Groups entries by the value FirstLetterConverter returns for each tag's Text;
                // Group adds this to every new view.
                groupDescription = new System.Windows.Data.PropertyGroupDescription("Text", new FirstLetterConverter());
                listTags = new ObservableCollection<TagModel>();

                // On show, the filter is cleared before the reload so the new view starts
                // unfiltered. On hide, the selection is cleared so the same tag can be clicked
                // again later.
                IsVisibleChanged += delegate (object sender, DependencyPropertyChangedEventArgs e)
                {
                    if (IsVisible)
                    {
                        txtFilter.Text = "";
                        LoadTags();
                    }
                    else
                    {
                        DisableBackButton();
                        lvTags.SelectedIndex = -1;
                    }
                };

                // Fades the list from opacity 0 to 1 over App.AnimationDuration milliseconds; the
                // check reads the page's IsVisible.
                lvTags.IsVisibleChanged += delegate (object sender, DependencyPropertyChangedEventArgs e)
                {
                    if (IsVisible)
                    {
                        DoubleAnimation animDoubleLeft = new DoubleAnimation(0.0, 1.0, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
                        lvTags?.BeginAnimation(Grid.OpacityProperty, animDoubleLeft);
                    }
                };

                // Runs on Loaded because the list's template and inner ScrollViewer exist only
                // from then on. Setting CanContentScroll to false makes the list scroll by pixels
                // instead of by whole items.
                this.Loaded += delegate (object sender, RoutedEventArgs e)
                {
                    ScrollViewer scroll = (ScrollViewer)VisualTreeHelper.GetChild(lvTags, 0);
                    ScrollContentPresenter Presenter = (ScrollContentPresenter)scroll.Template.FindName("PART_ScrollContentPresenter", scroll);
                    Presenter.CanContentScroll = false;
                };

                // Hooks the inner TextBox of the filter control, since that is where text changes
                // are raised.
                txtFilter.tb.TextChanged += txtFilter_TextChanged;

                lvTags.Visibility = System.Windows.Visibility.Visible;
                initialized = true;
            }
        }

        /// <summary>
        /// Each assignment of ItemsSource produces a new default view with no groups or filter, so
        /// this must run after every rebinding. Otherwise grouping and the filter box stop working.
        /// </summary>
        void Group()
        {
            view = (CollectionView)CollectionViewSource.GetDefaultView(lvTags.ItemsSource);
            view.GroupDescriptions.Add(groupDescription);
            view.Filter = UserFilter;
        }

        /// <summary>
        /// Hidden, rather than Collapsed, keeps the layout space of the hidden element.
        /// </summary>
        void ShowNoTags(bool show)
        {
            if (show)
            {
                lvTags.Visibility = System.Windows.Visibility.Hidden;
                NoTagsImage.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                lvTags.Visibility = System.Windows.Visibility.Visible;
                NoTagsImage.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Returns false without loading if the database lock cannot be taken; otherwise it
        /// rebuilds the list and returns true. The Render-priority dispatches let the collapse and
        /// the final show reach the screen around the blocking database loop.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> LoadTags()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                lvTags.Visibility = Visibility.Collapsed;
            }));

            listTags.Clear();

            int i = 1;
            uint count = 0;
            string tag = "";

            // The search lock is requested with the value 20000; on failure the list is made
            // visible again and the wait cursor removed, leaving the previous items shown.
            if (!App.databaseManager._DBLock.Lock(LibFunctions.DatabaseManager.DBLock.LockedBy.Search, 20000))
            {
                lvTags.Visibility = Visibility.Visible;
                Mouse.OverrideCursor = null;
                return false;
            }
            
            

            // Ids are queried from 1 upward, and GetTag reports the document count through count.
            // An id with a null or empty tag is skipped, but i still advances. For example, ids 1
            // and 2 give tags with counts 3 and 0, then id 3 sets count to UInt32.MaxValue and the
            // loop ends after that call.
            do
            {
                tag = App.databaseManager.GetTag(i, ref count);
                if (tag != null && tag.Length > 0)
                    listTags.Add(new TagModel { Text = tag, Id = i, countDocs = count.ToString() });
                i++;
            } while (count != UInt32.MaxValue);

            App.databaseManager.CloseSearch();

            // ToList makes a sorted snapshot, so later sorts can reorder without changing
            // listTags.
            lvTags.ItemsSource = listTags.OrderBy(x => x.Text).ToList();

            Group();

            await this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                // Items.Count is read after Group, so it counts entries that pass the current
                // filter.
                if (lvTags.Items.Count == 0)
                {
                    ShowNoTags(true);
                }
                else
                {
                    ShowNoTags(false);
                    lvTags.Visibility = Visibility.Visible;
                }
            }));

            Mouse.OverrideCursor = null;
            return true;
        }

        /// <summary>
        /// True means the next click on that column sorts descending. Both start true, matching the
        /// ascending order LoadTags binds.
        /// </summary>
        bool sortBezDescending = true;
        bool sortCountDocsDescending = true;

        private void Listview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var gridView = lvTags.View as GridView;
            // Removes 20 units plus the system scrollbar width, then splits the rest between the
            // two columns. For example, 437 wide with a 17-unit scrollbar leaves 400, so each
            // column gets 200. A width of 401 gives Math.Ceiling(200.5) = 201 each. Nothing
            // changes while the list is too narrow to leave a positive width.
            var workingWidth = lvTags.ActualWidth - 20 - SystemParameters.VerticalScrollBarWidth;
            if (workingWidth > 0)
            {
                gridView.Columns[0].Width = Math.Ceiling(workingWidth / 2);
                gridView.Columns[1].Width = Math.Ceiling(workingWidth / 2);
            }
        }

        /// <summary>
        /// View filter: an empty box shows everything; otherwise keeps tags whose Text contains the
        /// box text, ignoring case, so "rech" matches "Rechnung".
        /// </summary>
        private bool UserFilter(object item)
        {
            if (String.IsNullOrEmpty(txtFilter.Text))
            {
                return true;
            }
            else
            {
                var index = (item as TagModel).Text.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase);
                return index >= 0;
            }

        }

        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (lvTags == null)
            {
                LibFunctions.Tracer.Error("Tags txtFilter_TextChanged lvTags == null");
                return;
            }

            var defaultView = System.Windows.Data.CollectionViewSource.GetDefaultView(lvTags.ItemsSource);
            if (defaultView == null)
            {
                LibFunctions.Tracer.Error("Tags txtFilter_TextChanged defaultView == null");
                return;
            }
            // Refresh re-runs UserFilter over the current view.
            defaultView.Refresh();
        }

        int tLastClick = 0;
        /// <summary>
        /// Clicks within 500 ms of the previous one are ignored. tLastClick is updated even for
        /// ignored clicks, so a rapid series stays ignored: clicks at 1000, 1300 and 1900 ms act on
        /// the first and third only. The tag is taken from the clicked element's DataContext. The
        /// active left tab decides whether the tag goes to Indexinfos, to the search page, or into
        /// a tag-only search shown in the list viewer.
        /// </summary>
        private void TagSelected(object sender, MouseButtonEventArgs e)
        {
            if (lvTags.SelectedIndex == -1)
                return;

            int tThisClick = e.Timestamp; // e.Timestamp == Int32 time
            int tDiff = tThisClick - tLastClick;
            tLastClick = tThisClick;
            if (tDiff < 500) 
            {
                return; // ignored, too soon !
            }

            var clicked = (e.OriginalSource as FrameworkElement).DataContext as TagModel;
            if (clicked == null)
                return;

            if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
            {
                Vellaza.AppCenterManager.TrackEvent("TagsPage", "Tag selected indexinfos");
                App.Indexinfos.setTags(clicked.Text);
            }
            else if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabSearch)
            {
                Vellaza.AppCenterManager.TrackEvent("TagsPage", "Tag selected search");
                App.SearchPage.setTags(clicked.Text);
            }
            else
            {
                Vellaza.AppCenterManager.TrackEvent("TagsPage", "Searched via tag");
                App.MainWindow.tabPanelRight.SelectedItem = App.MainWindow.tabListViewer;
                // Every criterion except the tag is passed as empty (MinValue dates, zeros,
                // BETRAG_EMPTY, null and ""). FillResult then shows the result in the list viewer
                // tab selected just before.
                App.databaseManager.Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, 0, LibFunctions.DatabaseManager.BETRAG_EMPTY, LibFunctions.DatabaseManager.BETRAG_EMPTY, null, "", clicked.Text, "");
                App.ListViewer.FillResult();
            }
        }

        private void sortTagsBez(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("TagsPage", "Sort bez");
            if (sortBezDescending)
            {
                // The toggle stays per column, so switching columns does not reset the other
                // column's next direction.
                lvTags.ItemsSource = listTags.OrderByDescending(x => x.Text).ToList();
                sortBezDescending = false;
            }
            else
            {
                lvTags.ItemsSource = listTags.OrderBy(x => x.Text).ToList();
                sortBezDescending = true;
            }

            Group();
        }

        private void sortTagsCountDocs(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("TagsPage", "Sort count docs");
            if (sortCountDocsDescending)
            {
                // countDocs is stored as a string, so it is parsed to sort numerically; string
                // order would put "10" before "9".
                lvTags.ItemsSource = listTags.OrderByDescending(x => UInt32.Parse(x.countDocs)).ToList();
                sortCountDocsDescending = false;
            }
            else
            {
                lvTags.ItemsSource = listTags.OrderBy(x => UInt32.Parse(x.countDocs)).ToList();
                sortCountDocsDescending = true;
            }

            Group();
        }

        /// <summary>
        /// The old name is saved before the popup opens because the popup gets the selected
        /// TagModel and may change its Text. After a successful edit the list is reloaded, and the
        /// rename is passed to whichever of Indexinfos or the search page is shown on the left.
        /// </summary>
        private async void EditTag(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("TagsPage", "Edit tag");
            TagModel tag = null;
            if (lvTags.SelectedIndex > -1)
            {
                tag = lvTags.SelectedItem as TagModel;
            }
            if (tag == null)
                return;
            string oldTag = tag.Text;
            PopupAddElement popup = new PopupAddElement(PopupAddElement.enMode.Tag, tag);
            bool dialogResult = await popup.ShowPopup("tagPopup");
            if (dialogResult)
            {
                await LoadTags();

                if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
                {
                    App.Indexinfos.UpdateTag(oldTag, popup._tagModel.Text);
                }
                else if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabSearch)
                {
                    App.SearchPage.UpdateTag(oldTag, popup._tagModel.Text);
                }
            }
        }

        /// <summary>
        /// After a successful add the list is reloaded. The new tag is assigned directly only when
        /// the Indexinfos tab is active.
        /// </summary>
        private async void AddTag(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("TagsPage", "Add tag");
            PopupAddElement popup = new PopupAddElement(PopupAddElement.enMode.Tag);
            bool dialogResult = await popup.ShowPopup("tagPopup");
            if (dialogResult)
            {
                await LoadTags();
                if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
                {
                    App.Indexinfos.setTags(popup._tagModel.Text);
                }
            }
        }

        /// <summary>
        /// Called from elsewhere to show the back button; hiding the page collapses it again.
        /// </summary>
        public void EnableBackButton()
        {
            btnBack.Visibility = Visibility.Visible;
        }

        private void DisableBackButton()
        {
            btnBack.Visibility = Visibility.Collapsed;
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            App.MainWindow.SetMode(MainWindow.enMode.enListViewer);
            DisableBackButton();
        }

        /// <summary>
        /// Deletes the selected tag by Id. When RemoveTag fails, the last database error picks the
        /// message: ConnectedData means documents still use the tag, and anything else shows a
        /// generic message plus a diagnostic detail with the Id and database error. On success the
        /// tag is dropped from listTags without a reload, and the list is rebound ascending by Text
        /// whatever column sort was active.
        /// </summary>
        private async void DeleteTag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Vellaza.AppCenterManager.TrackEvent("TagsPage", "Delete Tag");

                TagModel tag = null;
                if (lvTags.SelectedIndex > -1)
                {
                    tag = lvTags.SelectedItem as TagModel;
                }
                if (tag == null)
                    return;

                if (!App.databaseManager.RemoveTag(tag.Id))
                {
                    if (App.databaseManager.GetLastErrorId() ==  LibFunctions.DatabaseManager.enError.ConnectedData)
                    {
                        await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Es gibt noch Dokumente die mit diesem Schlagwort verknüpft sind.\n\nUm dieses Schlagwort löschen zu können, müssen die Verknüpfungen erst aufgehoben werden.");
                    }
                    else
                    {
                        await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Beim Löschen des Schlagworts ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "TagsPage RemoveTag returned false ID:" + tag.Id+", LastDBError:"+ App.databaseManager?.GetLastError());
                    }

                    return;
                }
                listTags.Remove(tag);
                lvTags.ItemsSource = listTags.OrderBy(x => x.Text).ToList();
                Group();
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("Tags DeleteTag_Click", ex);
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Es ist ein Fehler aufgetreten.\n\nBitte versuchen Sie es erneut.");
            }

        }

        // Bei Eingabe einer Enter kein DING
        private void TextSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking Enter handled stops it from being processed further by the page.
            if (e.Key == Key.Enter)
                e.Handled = true;
        }
        /// <summary>
        /// Modifiers must equal Control exactly, so Ctrl+Shift+F does not move focus to the filter.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F)
            {
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    txtFilter.tb.Focus();
                }
            }
        }
    }
}
