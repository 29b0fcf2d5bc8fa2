/*
 * Collects document search criteria from the page's controls, checks the amount and date ranges,
 * and passes them to App.databaseManager.Search before telling App.ListViewer to fill the results.
 * The constructor only registers the page on App.SearchPage. Initialize must run before the
 * controls are used, because it builds the XAML components and wires the event handlers. Other
 * pages write values back through setTags, UpdateTag, SetDokTyp and setAdress. The select handlers
 * put a picker page into the shared tabAdressOrTags tab.
 */
using Vellaza;
using LibFunctions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CysaTia
{
    public partial class SearchPage : UserControl
    {
        /// <summary>
        /// Marks an empty amount field. Search_Click compares against it with a 0.001 tolerance and
        /// passes it on to the search unchanged when a field is blank.
        /// </summary>
        private const double NOVALUE = LibFunctions.DatabaseManager.BETRAG_EMPTY;

        SearchData _SearchData;
        /// <summary>
        /// Set at the end of Initialize so later calls skip both InitializeComponent and a second
        /// wiring of the handlers.
        /// </summary>
        public bool initialized = false;
        public SearchPage()
        {
            // InitializeComponent is not called here, so the named controls exist only after
            // Initialize has run.
            App.SearchPage = this;
        }
        public void Initialize()
        {
            if(!initialized)
            {
                _SearchData = new SearchData();

                InitializeComponent();

                // Each Checked handler sets its partner to the negation, so ticking one box
                // unticks the other. Unticking raises no Checked event, so both boxes of a pair
                // can be clear, which Search_Click reads as no filter.
                CheckboxSteuerJa.Checked += (a, b) => { CheckboxSteuerNein.IsChecked = !CheckboxSteuerJa.IsChecked; };
                CheckboxSteuerNein.Checked += (a, b) => { CheckboxSteuerJa.IsChecked = !CheckboxSteuerNein.IsChecked; };
                CheckboxBezahltJa.Checked += (a, b) => { CheckboxBezahltNein.IsChecked = !CheckboxBezahltJa.IsChecked; };
                CheckboxBezahltNein.Checked += (a, b) => { CheckboxBezahltJa.IsChecked = !CheckboxBezahltNein.IsChecked; };

                // The text box inside each of these controls is switched to wrapping, so long
                // search text breaks onto new lines.
                tbBezeichnung.tb.TextWrapping = TextWrapping.Wrap;
                tbVolltext.tb.TextWrapping = TextWrapping.Wrap;
                SearchAdresseTB.tb.TextWrapping = TextWrapping.Wrap;

                tbDokumententyp.Focusable = true;
                tbDokumententyp.ContentTyp = AutoCompleteTextBox.enContentTyp.DokuTyp;

                tbBetragBis.ValidateBetrag = true;
                tbBetragVon.ValidateBetrag = true;

                SearchTagsBox.EnableWrapAnimation();
                            
                // The tag box's request is routed to SearchSelectTags with null arguments, which
                // that method does not read.
                SearchTagsBox.OnSelectTags += delegate ()
                                    {
                                      SearchSelectTags(null, null);
                                    };

                // Each time svSearch's visibility changes while the page itself is visible,
                // svSearch's opacity fades from 0 to 1 over App.AnimationDuration milliseconds.
                svSearch.IsVisibleChanged += (a, b) =>
                {
                    if (IsVisible == true)
                    {
                        DoubleAnimation animation = new DoubleAnimation(0, 1, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
                        svSearch?.BeginAnimation(SearchPage.OpacityProperty, animation);
                    }
                };
                svSearch.Visibility = Visibility.Visible;

                initialized = true;
            }
        }
        /// <summary>
        /// Initializes the tags page, places it in the shared right-hand tab and selects that panel
        /// by index 1.
        /// </summary>
        private void SearchSelectTags(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SearchPage", "Select tags");
            App.TagsPage.Initialize();
            App.MainWindow.tabAdressOrTags.Content = App.TagsPage;
            App.MainWindow.tabPanelRight.SelectedIndex = 1;
        }
        /// <summary>
        /// Returns false only for a blank tag. It also returns true when the tag was already
        /// present and nothing was added.
        /// </summary>
        public bool setTags(string tag, bool bAppend = false)
        {
            if (String.IsNullOrWhiteSpace(tag)) { return false; }
            if (SearchTagsBox.CheckIfTagAlreadyAdded(tag) == false)
            {
                SearchTagsBox.AddTag(tag, bAppend);
            }
            return true;
        }
        /// <summary>
        /// A blank replacement is rejected before SearchTagsBox is asked. Otherwise its result is
        /// returned as is.
        /// </summary>
        public bool UpdateTag(string oldTag, string tag)
        {
            if (String.IsNullOrWhiteSpace(tag)) { return false; }
            return SearchTagsBox.UpdateTag(oldTag, tag);
        }
        public void SetDokTyp(DokTypModel DokTyp)
        {
            tbDokumententyp.SetValue((uint)DokTyp.Id, DokTyp.Text, AutoCompleteTextBox.SetFocusMode.FocusSet);
        }
        private void SearchSelectAdress(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SearchPage", "Select adress");
            App.AddressPage.Initialize();
            App.MainWindow.tabAdressOrTags.Content = App.AddressPage;
            // Unlike SearchSelectTags, this selects the tab by item rather than by index.
            App.MainWindow.tabPanelRight.SelectedItem = App.MainWindow.tabAdressOrTags;
        }
        private void SearchSelectDokTyp(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SearchPage", "Select dok typ");
            App.DokTypePage.Initialize();
            App.MainWindow.tabAdressOrTags.Content = App.DokTypePage;
            App.MainWindow.tabPanelRight.SelectedItem = App.MainWindow.tabAdressOrTags;
        }
        public void setAdress(AdressInfo adressInfo)
        {
            if (adressInfo == null) { return; }
            // The display text joins the three name parts with single spaces, so empty parts leave
            // extra spaces. AccessKey becomes the Value that Search_Click later reads as
            // AccessKeyPartner.
            SearchAdresseTB.SetValue(adressInfo.AccessKey, adressInfo.Name1 + " " + adressInfo.Name2 + " " + adressInfo.Name3, AutoCompleteTextBox.SetFocusMode.FocusSet);
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("SearchPage", "Search");
            double BetragVon = 0;
            double BetragBis = 0;

            // A new SearchData is built for every search, so no criteria carry over from the
            // previous one.
            _SearchData = new SearchData();

            // Filtering on tax relevance is turned on when either box is ticked. Because the
            // paired handlers keep at most one box ticked, at most one of the next two assignments
            // runs.
            _SearchData.searchFlags.SearchSteuerRelevant = CheckboxSteuerJa.IsChecked.Value || CheckboxSteuerNein.IsChecked.Value;
            if(CheckboxSteuerJa.IsChecked.Value == true) { _SearchData.searchFlags.IsSteuerRelevant = true; }
            if (CheckboxSteuerNein.IsChecked.Value == true) { _SearchData.searchFlags.IsSteuerRelevant = false; }
            _SearchData.searchFlags.SearchBezahlt = CheckboxBezahltJa.IsChecked.Value || CheckboxBezahltNein.IsChecked.Value;
            if (CheckboxBezahltJa.IsChecked.Value == true) { _SearchData.searchFlags.IsBezahlt = true; }
            if (CheckboxBezahltNein.IsChecked.Value == true) { _SearchData.searchFlags.IsBezahlt = false; }


            // Blank fields become NOVALUE, while filled fields stay 0 so that the checks below
            // parse them. Example: Von "100" and Bis "" give BetragVon 100 and BetragBis NOVALUE.
            if (String.IsNullOrWhiteSpace(tbBetragVon.Text)) { BetragVon = NOVALUE; }
            if (String.IsNullOrWhiteSpace(tbBetragBis.Text)) { BetragBis = NOVALUE; }

            // Text that does not parse as a double shows an error and ends the search before
            // anything reaches the database.
            if (!(Math.Abs(BetragVon - NOVALUE) < 0.001))
            {
                if (!double.TryParse(tbBetragVon.Text, out BetragVon))
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Als Betrag sind nur Ziffern zulässig.", "", "", "");
                    return;
                }
            }
            if (!(Math.Abs(BetragBis - NOVALUE) < 0.001))
            {
                if (!double.TryParse(tbBetragBis.Text, out BetragBis))
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Als Betrag sind nur Ziffern zulässig.", "", "", "");
                    return;
                }
            }
            // The order check is skipped when Bis is blank. Example: Von 100 and Bis 50 give an
            // error, while Von 100 with Bis blank passes.
            if ((BetragVon > BetragBis) && BetragBis!=NOVALUE)
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "\"Betrag von\" kann nicht größer sein als \"Betrag bis\". ", "", "", "");
                return;
            }
            // Ablage dates are compared only when both are set and Bis is not DateTime.MinValue.
            if(dpAblageVon.Date!=null && dpAblageBis.Date!=null && dpAblageBis.Date!=DateTime.MinValue)
            {
                if (dpAblageVon.Date > dpAblageBis.Date)
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "\"Ablagedatum von\" kann nicht später sein als \"Ablagedatum bis\". ", "", "", "");
                    return;
                }
            }

            if (dpDokDatVon.Date != null && dpDokDatBis != null && dpDokDatBis.Date != DateTime.MinValue)
            {
                if (dpDokDatVon.Date > dpDokDatBis.Date)
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "\"Dokumentendatum von\" kann nicht später sein als \"Dokumentendatum bis\". ", "", "", "");
                    return;
                }
            }

            // Each null picker becomes DateTime.MinValue, the same value the checks above treat as
            // an unset end date.
            if (dpAblageVon.Date == null)
                _SearchData.AblageDatumVon = DateTime.MinValue;
            else
                _SearchData.AblageDatumVon = (DateTime)dpAblageVon.Date;

            if (dpAblageBis.Date == null)
                _SearchData.AblageDatumBis = DateTime.MinValue;
            else
                _SearchData.AblageDatumBis = (DateTime)dpAblageBis.Date;

            if (dpDokDatVon.Date == null)
                _SearchData.DateVon = DateTime.MinValue;
            else
                _SearchData.DateVon = (DateTime)dpDokDatVon.Date;

            if (dpDokDatBis.Date == null)
                _SearchData.DateBis = DateTime.MinValue;
            else
                _SearchData.DateBis = (DateTime)dpDokDatBis.Date;

            _SearchData.Tags = SearchTagsBox.GetTags();
            _SearchData.Bezeichnung = tbBezeichnung.Text;
            _SearchData.Volltext = tbVolltext.Text;
            // The document type is looked up from the box's current text through
            // App.DocType.getDocTypeIndex and narrowed to ushort.
            _SearchData.DocType = (ushort)App.DocType.getDocTypeIndex(tbDokumententyp.Text);
            _SearchData.AccessKeyPartner = SearchAdresseTB.Value;

                                                                                   
            // The right panel switches to the list viewer before the search runs.
            App.MainWindow.tabPanelRight.SelectedItem = App.MainWindow.tabListViewer;


            // The amounts are passed as the locals, not through SearchData, so NOVALUE reaches the
            // search directly. The call is not awaited, and FillResult runs once it returns.
            App.databaseManager.Search(_SearchData.AblageDatumVon, _SearchData.AblageDatumBis, _SearchData.AccessKeyPartner, _SearchData.DateVon,
                                       _SearchData.DateBis, _SearchData.DocType, BetragVon, BetragBis, _SearchData.searchFlags, _SearchData.Bezeichnung, _SearchData.Tags, _SearchData.Volltext);
            App.ListViewer.FillResult();
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            ClearAll();
        }
        /// <summary>
        /// Resets every criterion. Setting all four boxes to false raises no Checked events, so
        /// both pairs end up fully clear.
        /// </summary>
        private void ClearAll()
        {
            AppCenterManager.TrackEvent("SearchPage", "Clear all");

            tbBezeichnung.Text      = "";
            tbVolltext.Text         = "";

            SearchAdresseTB.Clear(false);
            SearchTagsBox.Clear();
            tbDokumententyp.Clear(false);

            dpAblageBis.Date = null;
            dpAblageVon.Date = null;
            dpDokDatBis.Date = null;
            dpDokDatVon.Date = null;
            tbBetragBis.Text = "";
            tbBetragVon.Text = "";
            CheckboxSteuerJa.IsChecked = false;
            CheckboxSteuerNein.IsChecked = false;
            CheckboxBezahltJa.IsChecked = false;
            CheckboxBezahltNein.IsChecked = false;
        }
    }
    /// <summary>
    /// Holds the criteria of one search. The constructor creates searchFlags so that Search_Click
    /// can set flags without a null check.
    /// </summary>
    public class SearchData
    {
        public SearchData()
        {
            searchFlags = new SearchFlags();
        }
        public DateTime AblageDatumVon {get; set;}
        public DateTime AblageDatumBis { get; set; }
        public uint AccessKeyPartner { get; set; }
        public DateTime DateVon { get; set; }
        public DateTime DateBis { get; set; }
        public ushort DocType { get; set; }
        public string BetragVon { get; set; }
        public string BetragBis { get; set; }
        public byte bSteuerRelevant { get; set; }
        public string Bezeichnung { get; set; }
        public string Tags { get; set; }
        public string Volltext { get; set; }
        public SearchFlags searchFlags { get; set; }
        public void Clear()
        {
        }
    }
}
