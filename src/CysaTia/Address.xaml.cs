/*
 * Shows the address records from App.databaseManager as a list grouped by the first letter of
 * Name1 and filtered by free text, with a second tab that hosts the adressDetails control for
 * viewing, adding and editing one address. The constructor only registers the page on App, so
 * Initialize must run before the named controls exist; most public entry points call it first.
 * Showing the page resets the filter and reloads the list, and the list fading in sets the scroll
 * mode. Loading, sorting and deleting each assign a new sorted list to ItemsSource and then call
 * Group to reattach grouping and the filter. Picking an address hands it to the indexing page or
 * the search page, or runs a document search for it, depending on the selected left tab.
 */
using Vellaza;
using LibFunctions;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für AdressPage.xaml
    /// </summary>
    public partial class AddressPage : UserControl
    {
        #region Constructor
        /// <summary>
        /// Does not call InitializeComponent, so lvAdress, adressDetails and the other named
        /// controls stay null until Initialize runs.
        /// </summary>
        public AddressPage()
        {
            App.AddressPage = this;
        }
        #endregion

        #region private variables
        /// <summary>
        /// Master list of loaded addresses; ItemsSource always gets a sorted copy holding the same
        /// object references, so Remove on this list still finds an item taken from the ListView.
        /// It stays null until Initialize, which LoadPartner and SelectAdress check for.
        /// </summary>
        public List<AdressInfo> _ListAdressInfo;
        /// <summary>
        /// Guards Initialize so InitializeComponent and the event subscriptions run once only.
        /// </summary>
        public bool initialized;
        /// <summary>
        /// Created once in Initialize and added to each new default view by Group.
        /// </summary>
        private PropertyGroupDescription groupDescription;
        private CollectionView view;
        /// <summary>
        /// Created on the first ShowSnackbar call; cleared each time the page becomes visible.
        /// </summary>
        SnackbarMessageQueue snackbarMessageQueue;
        /// <summary>
        /// Set after the scroll presenter has been changed, so SetScrollMode does its work once
        /// only.
        /// </summary>
        bool ScrollModeSet;
        private void TRACER(string sTrace)
        {
        }
        #endregion

        #region public methods
        // Sorts the table ascending or descending
        private bool sortAdressNameDescending = true;
        /// <summary>
        /// True means the next click sorts descending; each sort handler flips its flag afterwards,
        /// and LoadPartner does not reset either flag.
        /// </summary>
        private bool sortAdressAnschriftDescending = true;

        #region UI
        /// <summary>
        /// Splits the usable width equally between the two columns. Example: ActualWidth 600 and a
        /// 17 px scroll bar give 600 - 20 - 17 = 563, so each column gets Math.Ceiling(281.5) =
        /// 282.
        /// </summary>
        private void Listview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var width = lvAdress.ActualWidth - 20 - SystemParameters.VerticalScrollBarWidth;

            // Skips zero or negative widths, which occur when the list is very narrow or not yet
            // laid out.
            if (width > 0)
            {
                (lvAdress.View as GridView).Columns[0].Width = Math.Ceiling(width / 2);
                (lvAdress.View as GridView).Columns[1].Width = Math.Ceiling(width / 2);
            }
        }
        #endregion

        /// <summary>
        /// Lazy setup that SelectAdress, SetAdressInfo, SaveNewAdressOnDemand, AddOwnAddress and
        /// AddAddress call before touching controls; later calls return at once.
        /// </summary>
        public void Initialize()
        {
            if (initialized == false)
            {
                InitializeComponent();

                _ListAdressInfo = new List<AdressInfo>();
                groupDescription = new PropertyGroupDescription("Name1", new FirstLetterConverter());

                // The filter control exposes its inner TextBox as tb; typing there reruns
                // UserFilter through txtFilter_TextChanged.
                txtFilter.tb.TextChanged += new TextChangedEventHandler(txtFilter_TextChanged);

                // On show, the snackbar is cleared, the filter is reset and the list is reloaded.
                // LoadPartner is started without being awaited, so the handler returns before
                // loading finishes. On hide, the back button is hidden and the selection is
                // cleared, so AddressSelected sees SelectedIndex -1.
                IsVisibleChanged += (a, b) =>
                {
                    if(IsVisible == true)
                    {
                        snackbarMessageQueue?.Clear();

                        // Clearing the text also raises TextChanged, which refreshes the current
                        // view.
                        txtFilter.Text = "";
                        LoadPartner();
                    }
                    else
                    {
                        DisableBackButton();
                        lvAdress.SelectedIndex = -1;
                    }
                };
                
                // Fires whenever the list's visibility changes, for example when LoadPartner hides
                // the list and then shows it again. The condition reads the page's IsVisible, so
                // the fade-in and scroll setup run only while the page is shown.
                lvAdress.IsVisibleChanged += (a, b) =>
                {
                    if (IsVisible == true)
                    {
                        AnimateVisible();
                        SetScrollMode();
                    }
                };

                initialized = true;
            }            
        }

        /// <summary>
        /// Sets CanContentScroll to false on the ListView's scroll presenter, which makes it scroll
        /// by pixels instead of by whole items. If the template has not produced visual children
        /// yet, the method returns without setting the flag, and it tries again the next time the
        /// list becomes visible.
        /// </summary>
        private void SetScrollMode()
        {
            try
            {
                if (ScrollModeSet == true)
                    return;
                if (VisualTreeHelper.GetChildrenCount(lvAdress) == 0)
                    return;

                // Expects the first visual child of the ListView to be its ScrollViewer; a failed
                // cast or a missing template part is caught below and logged.
                ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(lvAdress, 0);
                ScrollContentPresenter contentPresenter = (ScrollContentPresenter)scrollViewer.Template.FindName("PART_ScrollContentPresenter", scrollViewer);

                contentPresenter.CanContentScroll = false;
                ScrollModeSet = true;
            }
            catch (Exception ex)
            {
                Tracer.LogException("Address SetScrollMode", ex);
            }            
        }

        private void AnimateVisible()
        {
            // Fades the list from fully transparent to opaque over App.AnimationDuration
            // milliseconds.
            DoubleAnimation animationVisible = new DoubleAnimation(0, 1, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));

            lvAdress?.BeginAnimation(OpacityProperty, animationVisible);
        }

        public void ClearAdressDetailsAndGoToList()
        {
            // Before Initialize, adressDetails has not been created, so there is nothing to clear.
            if (initialized == false)
                return;

            adressDetails.clear(true);
            SelectTab(0);
        }

        public async void SelectCurrentDocInfoAdress(uint AccessKey)
        {
            // Because of the pre-decrement the loop runs at most 99 times, so it waits about 99 ×
            // 50 ms ≈ 5 s for the page to become visible, which also starts the reload in the
            // visibility handler.
            int timeout = 100;
            while (IsVisible == false && --timeout > 0)
            {
                await Task.Delay(50);
            }

            if (lvAdress == null)
                return;
            if (_ListAdressInfo == null)
                return;
            // An empty list ends the call unless the key is uint.MaxValue, which is still passed
            // on so the details can open in AddNew mode.
            if (_ListAdressInfo.Count == 0 && AccessKey != uint.MaxValue)
                return;


            lvAdress.SelectedItem = _ListAdressInfo.FirstOrDefault(x => x.AccessKey == AccessKey);
            // Opens AddNew mode only when nothing matched and the key is uint.MaxValue. In every
            // other case it opens Edit mode with the selected item, which can be null.
            ShowAdressDetails(lvAdress.SelectedItem == null && AccessKey == uint.MaxValue ? true : false);
        }

        public void SelectAdress(uint AccessKey)
        {
            // Selects the matching item and forwards it to the details control without switching
            // tabs; SelectedItem becomes null when no key matches.
            Initialize();

            if (_ListAdressInfo == null)
            {
                Tracer.Error("AdressPage SelectAdress _ListAdressInfo == null");
                return;
            }

            lvAdress.SelectedItem = _ListAdressInfo.FirstOrDefault(x => x.AccessKey == AccessKey);
            SetAdressInfo(lvAdress.SelectedItem as AdressInfo);
        }

        public void SetSelectedListItem(uint AccessKey)
        {
            if (lvAdress == null || _ListAdressInfo == null)
                return;

            // Does not call Initialize and only changes the selection; a key with no match clears
            // it.
            lvAdress.SelectedItem = _ListAdressInfo.Find(x => x.AccessKey == AccessKey);
        }

        /// <summary>
        /// Each new ItemsSource list gets its own default view, so the grouping and the filter must
        /// be attached again after every assignment, or the list would show ungrouped and
        /// unfiltered.
        /// </summary>
        private void Group()
        {
            view = (CollectionView)CollectionViewSource.GetDefaultView(lvAdress.ItemsSource);
            view.GroupDescriptions.Add(groupDescription);

            view.Filter = new Predicate<object>(UserFilter);
        }

        /// <summary>
        /// Case-insensitive substring match over Name1, Name2, Name3, Strasse, PLZ and Ort; an
        /// empty filter shows every item. Example: the filter "berl" keeps an item whose Ort is
        /// "Berlin".
        /// </summary>
        private bool UserFilter(object item)
        {
            if (string.IsNullOrEmpty(txtFilter.Text))
                return true;

            AdressInfo info = item as AdressInfo;

            if ((info.Name1.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                 || (info.Name2.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                 || (info.Name3.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                 || (info.Strasse.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                 || (info.PLZ.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                 || (info.Ort.IndexOf(txtFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0))
                return true;
            else
                return false;
        }
        
        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh runs UserFilter again for every item in the current view.
            CollectionViewSource.GetDefaultView(lvAdress.ItemsSource).Refresh();
        }

        /// <summary>
        /// Returns false before Initialize has run. Otherwise it shows a wait cursor, hides the
        /// list at Render priority, and runs AdressSearch with empty criteria. It then fetches
        /// records until AdressFetchNext returns null and calls CloseSearch. Finally it binds the
        /// list sorted by Name1, regroups, and shows either the list or the empty image.
        /// </summary>
        public async Task<bool> LoadPartner()
        {
            if (_ListAdressInfo == null)
                return false;

            Mouse.OverrideCursor = Cursors.Wait;

            await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(delegate ()
            {
                lvAdress.Visibility = Visibility.Hidden;
            }));
           
            AdressInfo adressInfo = null;

            _ListAdressInfo.Clear();

            App.databaseManager.AdressSearch(DateTime.MinValue, DateTime.MinValue, (UInt16)0,
                "", "",
                "", "",
                "", "",
                "", "", "", "");

            while ((adressInfo = App.databaseManager.AdressFetchNext()) != null)
            {
                // Records with AccessKey 0 are left out; AddOwnAddress loads key 0 as the own
                // address.
                if (adressInfo.AccessKey > 0)
                    _ListAdressInfo.Add(new AdressInfo(adressInfo));
            }


            App.databaseManager.CloseSearch();


            // Each reload sorts ascending by Name1, whatever the sort flags say.
            lvAdress.ItemsSource = _ListAdressInfo.OrderBy(x => x.Name1).ToList();
            
            Group();

            await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(delegate ()
            {
                // Items.Count counts the items left after the filter, which is empty here because
                // it was reset on show.
                if (lvAdress.Items.Count == 0)
                {
                    ShowNoAdress(true);
                }
                else
                {
                    ShowNoAdress(false);
                    lvAdress.Visibility = Visibility.Visible;            
                }
            }));
            
            
            Mouse.OverrideCursor = null;

            return true;
        }

        /// <summary>
        /// The Name flag starts at true, so the first click sorts descending by Name1 and the next
        /// click sorts ascending.
        /// </summary>
        private void sortAdressName(object sender, RoutedEventArgs e)
        {

            Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Sort Name");

            if (sortAdressNameDescending)
            {
                lvAdress.ItemsSource = _ListAdressInfo.OrderByDescending(x => x.Name1).ToList();
            }
            else
            {
                lvAdress.ItemsSource = _ListAdressInfo.OrderBy(x => x.Name1).ToList();
            }

            sortAdressNameDescending = !sortAdressNameDescending;

            Group();
        }

        /// <summary>
        /// Sorts by Ort only; street and postal code do not affect the order.
        /// </summary>
        private void sortAdressAnschrift(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Sort Anschrift");

            if (sortAdressAnschriftDescending)
            {
                lvAdress.ItemsSource = _ListAdressInfo.OrderByDescending(x => x.Ort).ToList();
            }
            else
            {
                lvAdress.ItemsSource = _ListAdressInfo.OrderBy(x => x.Ort).ToList();
            }

            sortAdressAnschriftDescending = !sortAdressAnschriftDescending;

            Group();
        }

        private void ShowNoAdress(bool show)
        {
            if (show == true)
            {
                lvAdress.Visibility = Visibility.Collapsed;
                NoAdressImage.Visibility = Visibility.Visible;
            }
            else
            {
                lvAdress.Visibility = Visibility.Visible;
                NoAdressImage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Ignores the case where nothing is selected, which occurs after the hide handler clears
        /// the selection. If the left panel shows the indexing or search tab, the address is passed
        /// to that page and the method stops. Otherwise, in Edit mode, a copy is loaded into the
        /// details. Unless the indexing mode is Scan, the method also switches the right panel to
        /// the list viewer and searches the documents for this address.
        /// </summary>
        private void AddressSelected(object sender, RoutedEventArgs e)
        {
            if (lvAdress.SelectedIndex == -1)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
        
            AdressInfo info = lvAdress.SelectedItem as AdressInfo;

            if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
            {
                Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Adress selected Indexinfos");
                App.Indexinfos.setAdress(info);
                Mouse.OverrideCursor = null;
                return;
            }
            else if (App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabSearch)
            {
                Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Adress selected search");
                App.SearchPage.setAdress(info);
                Mouse.OverrideCursor = null;
                return;
            }

            if (App.Indexinfos.Mode == Indexinfos.enIndexMode.Edit)
            {
                // A copy is passed, so edits in the details do not change the list item directly.
                adressDetails.loadPage(new AdressInfo(info));
            }

            if (App.Indexinfos.Mode != Indexinfos.enIndexMode.Scan)
            {
                Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Searched via Adress");
                App.MainWindow.tabPanelRight.SelectedItem = App.MainWindow.tabListViewer;

                // Only the address AccessKey narrows the search; the dates use DateTime.MinValue,
                // the amounts use BETRAG_EMPTY, and the strings are empty.
                App.databaseManager.Search(DateTime.MinValue, DateTime.MinValue,
                                           info.AccessKey,
                                           DateTime.MinValue, DateTime.MinValue,
                                           0, DatabaseManager.BETRAG_EMPTY, DatabaseManager.BETRAG_EMPTY,
                                           null, "",
                                           "", ""
                                          );
                App.ListViewer.FillResult();
            }

            Mouse.OverrideCursor = null;
        }
        #endregion

        #region AdressDetails

        /// <summary>
        /// 0 shows the list and 1 shows the details; any other value hides both and marks both tab
        /// buttons as inactive.
        /// </summary>
        public void SelectTab(int nIndex)
        {
            AdressGrid.Visibility = nIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            adressDetails.Visibility = nIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            AdressButton.Style = UIStyles.TabStyle(nIndex == 0 ? true : false);
            AdressDetailsButton.Style = UIStyles.TabStyle(nIndex == 1 ? true : false);
        }

        public void SetAdressInfo(AdressInfo adressInfo)
        {
            Initialize();

            if (adressDetails == null)
            {
                Tracer.Error("Address SetAdressInfo adressDetails == null");
                return;
            }
            adressDetails.SetAdressInfo(adressInfo);
        }

        public async Task<int> SaveNewAdressOnDemand()
        {
            Initialize();
            // Runs Initialize first so the details control exists, then returns the details
            // control's own result.
            return await adressDetails.SaveNewAdressOnDemand();
        }

        public UInt32 GetCurrentAdressAccessKey()
        {
            // Returns 0 while the details control has not been created.
            if (adressDetails == null)
                return 0;

            return adressDetails.CurrentAdressAccessKey;
        }

        private void AdressDetailsClick(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Adress Details");
            ShowAdressDetails();
        }

        /// <summary>
        /// Loads the current selection, which may be null, in AddNew or Edit mode and then switches
        /// to the details tab.
        /// </summary>
        private void ShowAdressDetails(bool addNew = false)
        {
            adressDetails.Mode = addNew ?  AdressDetails.enAdressMode.AddNew : AdressDetails.enAdressMode.Edit;
            adressDetails.loadPage(lvAdress.SelectedItem as AdressInfo);
            SelectTab(1);
        }

        private void AdressClick(object sender, RoutedEventArgs e)
        {
            SelectTab(0);
        }

        /// <summary>
        /// Clears the list selection and loads the record with key 0 as the own address. A blank
        /// Name1 means it has not been filled in, so AddOwn mode is used and the bottom toolbar is
        /// hidden; otherwise EditOwn mode is used.
        /// </summary>
        private async void AddOwnAddress(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Clicked own adress");

            Initialize();

            lvAdress.SelectedItem = null;

            if (adressDetails == null)
            {
                Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "AddOwnAddress adressDetails == null").Wait();
                return;
            }

            AdressInfo ownAdress = App.databaseManager.AdressGet(0);

            if (ownAdress == null)
            {
                await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.Database, "Beim Laden der Seite ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "Adress AddOwnAddress ownAdress == null " + App.databaseManager.GetLastError());
                return;
            }

            adressDetails.Mode = string.IsNullOrWhiteSpace(ownAdress.Name1) == true ? AdressDetails.enAdressMode.AddOwn : AdressDetails.enAdressMode.EditOwn;
            adressDetails.loadPage(ownAdress);

            if (adressDetails.Mode == AdressDetails.enAdressMode.AddOwn)
                ShowBottomToolbar(false);

            SelectTab(1);
        }
        
        private void AddAddress(object sender, RoutedEventArgs e)
        {
            // Starts a new, empty AdressInfo through the public AddAddress overload.
            AddAddress(new AdressInfo());
        }

        /// <summary>
        /// Imports addresses from a CSV file (columns as AddressImport expects) and reloads the list.
        /// </summary>
        private async void ImportAddresses_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog() { Filter = "CSV-Dateien (*.csv)|*.csv" };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog both end the
            // import.
            if (dialog.ShowDialog() != true)
                return;
            Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Import adresses");
            await new AddressImport().Import(dialog.FileName);
            // Reloads from the database so the imported records appear in the list.
            await LoadPartner();
        }

        /// <summary>
        /// Public entry point that can be called while another mode is active; it switches the main
        /// window to address mode first. ExceptionPos records how far the method got and is added
        /// to the logged message. The save button animation is queued at ApplicationIdle so it runs
        /// after the details page has been loaded and laid out. Exceptions thrown inside that
        /// queued action run later and are not caught by this try.
        /// </summary>
        public async void AddAddress(AdressInfo adressInfo)
        {
            int ExceptionPos = 0;
            try
            {
                Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Add adress");
 
                Initialize();

                if (App.MainWindow.tabPanelLeft.SelectedItem != App.MainWindow.tabAddress)
                {
                    App.MainWindow.SetMode(MainWindow.enMode.enAdresse);
                }

                if (adressDetails == null)
                {
                    Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "AddAddress adressDetails == null").Wait();
                    return;
                }
                ExceptionPos = 1;
                adressDetails.Mode = AdressDetails.enAdressMode.AddNew;
                ExceptionPos = 2;
                adressDetails.loadPage(adressInfo);
                ExceptionPos = 3;
                ShowBottomToolbar(false);
                ExceptionPos = 4;
                SelectTab(1);

                ExceptionPos = 5;
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () => {
                    ExceptionPos = 6;
                    ExceptionPos = 7;
                    AnimateSaveButton();
                }));
            }
            catch (Exception ex)
            {
                Tracer.LogException("Address AddAddress " + ExceptionPos.ToString(), ex);
            }

        }

        /// <summary>
        /// Plays a one-time hint. When the registry value ShowSaveAdressHint reads 1, it is set to
        /// 0, so later calls return early. The animation takes opacity to 0 and back in 0.2 s each
        /// way; RepeatBehavior(4) with AutoReverse gives four blinks of about 0.4 s each.
        /// </summary>
        private void AnimateSaveButton()
        {
            WindowsRegistry registry = new WindowsRegistry();
            
            if (registry.Open() == false)
                return;

            if (registry.DWValue("ShowSaveAdressHint", 1) == 1)
            {
                registry.SetValue("ShowSaveAdressHint", 0);
            }
            else
            {
                return;
            }

            DoubleAnimation animation = new DoubleAnimation
            {
                To = 0,
                RepeatBehavior = new RepeatBehavior(4),
                Duration = TimeSpan.FromSeconds(.2),
                AutoReverse = true
            };

            if(adressDetails != null && adressDetails.SaveAdressButton != null)
                adressDetails.SaveAdressButton.BeginAnimation(OpacityProperty, animation);
        }

        public void ShowSnackbar(string text, string action = "OK")
        {
            if (snackbarAdress == null)
                return;

            if (snackbarMessageQueue == null)
            {
                // Created once with a 2000 ms message duration and attached to the snackbar
                // control.
                snackbarMessageQueue = new SnackbarMessageQueue(TimeSpan.FromMilliseconds(2000));
                snackbarAdress.MessageQueue = snackbarMessageQueue;
            }

            // The action button callback closes the snackbar.
            snackbarMessageQueue.Enqueue(text, action, () => { snackbarAdress.IsActive = false; });
        }

        /// <summary>
        /// Does nothing unless the address tab is selected on the left. The work is queued at
        /// Render priority, and the try only covers the queueing, not the animation that runs
        /// later.
        /// </summary>
        public void ShowBottomToolbar(bool visible)
        {
            try
            {
                if (App.MainWindow.tabPanelLeft.SelectedItem != App.MainWindow.tabAddress)
                    return;

                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(async delegate
                {
                    if (visible == true)
                    {
                        // This is necessary for the scan mode 
                        int timeout = 60;
                        // Waits at most 59 × 50 ms ≈ 3 s for the page to become visible before
                        // animating.
                        while (IsVisible == false && --timeout > 0)
                        {
                            await Task.Delay(50);
                        }

                        // Skips the animation when the toolbar is already 32 px high, so repeated
                        // calls do not restart it from 0.
                        if (AdressBottomToolbar.ActualHeight != 32)
                        {
                            DoubleAnimation animationDoubleReason = new DoubleAnimation(0, 32, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
                            CircleEase circleEase = new CircleEase();
                            circleEase.EasingMode = EasingMode.EaseOut;
                            animationDoubleReason.EasingFunction = circleEase;

                            this.AdressBottomToolbar?.BeginAnimation(Card.HeightProperty, animationDoubleReason);
                        }
                    }
                    else
                    {
                        if (AdressBottomToolbar?.ActualHeight != 0)
                        {
                            // Collapses the toolbar from 32 to 0 with the same ease-out curve that
                            // the show branch uses.
                            DoubleAnimation animationDoubleReason = new DoubleAnimation(32, 0, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
                            CircleEase circleEase = new CircleEase();
                            circleEase.EasingMode = EasingMode.EaseOut;
                            animationDoubleReason.EasingFunction = circleEase;

                            this.AdressBottomToolbar?.BeginAnimation(Card.HeightProperty, animationDoubleReason);
                        }

                    }
                }));
            }
            catch (Exception ex)
            {
                Tracer.LogException("Indexinfos ShowBottomToolbar", ex);
            }
        }

        /// <summary>
        /// Opens the selected item's copy in Edit mode from the context menu and hides the bottom
        /// toolbar.
        /// </summary>
        private void EditAddressFromContext(object sender, RoutedEventArgs e)
        {
            Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "Edit adress from context");

            adressDetails.Mode = AdressDetails.enAdressMode.Edit;
            
            AdressInfo info = lvAdress.SelectedItem as AdressInfo;
            adressDetails.loadPage(new AdressInfo(info));

            SelectTab(1);

            ShowBottomToolbar(false);
        }

        /// <summary>
        /// Deletes the selected address in the database. A failure whose error id is ConnectedData
        /// means documents still refer to the address and gets its own message; other failures show
        /// a generic error that logs the key and the last database error.
        /// </summary>
        private async void DeleteAddress_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AdressInfo info = lvAdress.SelectedItem as AdressInfo;

                if (info == null)
                {
                    await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App, "Beim Löschen der Adresse ist ein Fehler aufgetreten.\n\nVersuchen Sie es erneut.", "Delete address AdressInfo null");
                    return;
                }

                if (App.databaseManager.AdressDelete(info.AccessKey) == false)
                {
                    if (App.databaseManager.GetLastErrorId() == DatabaseManager.enError.ConnectedData)
                    {
                        await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App, "Es gibt noch Dokumente die mit dieser Adresse verknüpft sind.\n\nUm die Adresse löschen zu können, müssen die Verknüpfungen erst aufgehoben werden.");
                    }
                    else
                    {
                        await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App, "Beim Löschen der Adresse ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", string.Format("AdressDetails AdressDelete returned false ID:{0}, LastDBError:{1}", info.AccessKey, App.databaseManager?.GetLastError()));
                    }
                    return;
                }

                Vellaza.AppCenterManager.TrackEvent("PartnerstammPage", "AddressDeleted");

                _ListAdressInfo.Remove(info);
                // Rebuilds the sorted source after removal; Group sets the filter again, so the
                // current filter text still applies.
                lvAdress.ItemsSource = _ListAdressInfo.OrderBy(x => x.Name1).ToList();

                Group();
            }
            catch (Exception ex)
            {
                Tracer.LogException("Address DeleteAddress_Click", ex);
                await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App, "Es ist ein Fehler aufgetreten.\n\nBitte versuchen Sie es erneut.");
            }
        }

        /// <summary>
        /// Public so other pages can offer a way back to this page; the button is hidden again when
        /// the page is hidden or when it is clicked.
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
            // Switches the main window back to the list viewer and hides the button.
            App.MainWindow.SetMode(MainWindow.enMode.enListViewer);
            DisableBackButton();
        }

        private void TextSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks Return as handled so the search box does not react to it further.
            if (e.Key == Key.Return)
                e.Handled = true;
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Checks the modifiers for equality, so Ctrl+F focuses the filter but Ctrl+Shift+F
            // does not.
            if ((e.Key == Key.F) && (e.KeyboardDevice.Modifiers == ModifierKeys.Control))
            {
                txtFilter.tb.Focus();
            }
        }

        private void OpenDetails(object sender, MouseButtonEventArgs e)
        {
            // Takes the address from the DataContext of the element under the mouse; clicks
            // outside a row give null and are ignored.
            AdressInfo adress = (e.OriginalSource as FrameworkElement).DataContext as AdressInfo;
            // Acts only while the details control is in Edit mode, and loads the list item itself,
            // not a copy as EditAddressFromContext does.
            if (adressDetails.Mode == AdressDetails.enAdressMode.Edit && adress != null)
            {
                adressDetails.loadPage(adress);
                SelectTab(1);
            }
        }

        #endregion
    }
}
