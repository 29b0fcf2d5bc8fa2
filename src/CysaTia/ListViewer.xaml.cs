using Vellaza;
using LibFunctions;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CysaTia
{
    /// <summary>
    /// Dokumentenliste im rechten Bereich: letzte Dokumente, Trefferliste einer Suche, Eingang
    /// (Queue) und die Seiten des aktuellen Dokuments bzw. des Scanstapels (stampListPages).
    /// </summary>
    public partial class ListViewer : UserControl
    {
        /// <summary>
        /// Was die Liste gerade zeigt. enScanstapel gilt, solange der Scanstapel statt der Liste
        /// angezeigt wird; die Liste selbst behält dabei ihren Inhalt (_ListMode).
        /// </summary>
        public enum enMode
        {
            enEmpty = 0,
            enLetzteDokumente = 1,
            enTrefferliste = 2,
            enEingang = 3,
            enScanstapel = 4
        }

        private const int StampListPagesIdent = 1;

        protected enMode _Mode = enMode.enEmpty;
        protected enMode _ListMode = enMode.enEmpty;
        public bool initialized = false;

        /// <summary>Index der zuletzt gewählten Zeile in lvData, -1 wenn keine gewählt ist.</summary>
        public int currentSelectedIndex = -1;

        /// <summary>Seitenvorschau des aktuellen Dokuments bzw. des Scanstapels.</summary>
        public StampListe stampListPages;

        private GridView docView;
        private GridView queueView;

        // verhindert, dass ein Setzen der Auswahl aus dem Code das Dokument erneut lädt
        private bool blockSelectionChanged = false;

        /// <summary>
        /// Registers this instance globally; the controls are built by Initialize.
        /// </summary>
        public ListViewer()
        {
            App.ListViewer = this;
        }

        /// <summary>
        /// Builds the controls on the first call; later calls change nothing.
        /// </summary>
        public void Initialize()
        {
            if (!initialized)
            {
                InitializeComponent();
                docView = (GridView)lvData.View;
                queueView = (GridView)FindResource("QueueView");
                stampListPages = new StampListe(StampListPagesIdent);
                pagesHost.Content = stampListPages;

                // Spaltenbreiten aus dem letzten Save
                WindowsRegistry registry = new WindowsRegistry();
                if (registry.Open())
                {
                    string[] widths = registry.sValue("ListViewerSpalten").Split(';');
                    for (int i = 0; i < widths.Length && i < docView.Columns.Count; i++)
                    {
                        if (double.TryParse(widths[i], out double width) && width > 0)
                            docView.Columns[i].Width = width;
                    }
                }
                initialized = true;
            }
        }

        public enMode GetMode()
        {
            return _Mode;
        }

        public int ItemCount => lvData.Items.Count;

        //------------------------------------------------------------------------------------------
        /// <summary>
        /// Shows the last nAnzahl stored documents, newest first (the order of the search).
        /// </summary>
        public async Task ShowLast(int nAnzahl)
        {
            App.databaseManager.Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, 0,
                LibFunctions.DatabaseManager.BETRAG_EMPTY, LibFunctions.DatabaseManager.BETRAG_EMPTY);
            FillList(await FetchRows(nAnzahl), enMode.enLetzteDokumente, docView);
        }

        /// <summary>
        /// Shows the rows of the search that the caller has just started.
        /// </summary>
        public async Task FillResult()
        {
            FillList(await FetchRows(int.MaxValue), enMode.enTrefferliste, docView);
        }

        /// <summary>
        /// Reads up to nMax rows of the open result set and closes the search; FetchNext marks
        /// the end with AccessKey uint.MaxValue.
        /// </summary>
        private async Task<ObservableCollection<DocInfo>> FetchRows(int nMax)
        {
            ObservableCollection<DocInfo> rows = new ObservableCollection<DocInfo>();
            await Task.Run(() =>
            {
                while (rows.Count < nMax)
                {
                    DocInfo row = App.databaseManager.FetchNext();
                    if (row == null || row.AccessKey == uint.MaxValue)
                        break;
                    rows.Add(row);
                }
                App.databaseManager.CloseSearch();
            });
            return rows;
        }

        /// <summary>
        /// Shows the inbox rows; returns false when the inbox is empty.
        /// </summary>
        public bool ShowQueue()
        {
            ObservableCollection<ReturnInQueueRow> rows = new ObservableCollection<ReturnInQueueRow>();
            ReturnInQueueRow row = new ReturnInQueueRow();
            // inQueueGet liefert hinter dem letzten Eintrag AccessKey 0
            for (uint i = 0; App.databaseManager.inQueueGet(i, ref row) != 0; i++)
            {
                rows.Add(row);
                row = new ReturnInQueueRow();
            }
            FillList(rows, enMode.enEingang, queueView);
            return rows.Count > 0;
        }

        private void FillList(IEnumerable rows, enMode mode, GridView view)
        {
            blockSelectionChanged = true;
            lvData.View = view;
            lvData.ItemsSource = rows;
            blockSelectionChanged = false;
            currentSelectedIndex = -1;
            _ListMode = _Mode = mode;
            SeitenTabButton.Visibility = Visibility.Collapsed;
            ShowPages(false);
        }

        public void Empty()
        {
            FillList(null, enMode.enEmpty, docView);
            stampListPages.Clear();
            ShowSelectionToolbar(false);
        }

        /// <summary>
        /// Shows the list again (e.g. after editing was cancelled).
        /// </summary>
        public void ShowTrefferliste()
        {
            _Mode = _ListMode;
            ShowPages(false);
        }

        /// <summary>
        /// Selects the row at index, which opens its document.
        /// </summary>
        public void SelectItem(int index)
        {
            lvData.SelectedIndex = index;
        }

        private async void lvData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (blockSelectionChanged || lvData.SelectedIndex == -1)
                return;

            currentSelectedIndex = lvData.SelectedIndex;
            if (_ListMode == enMode.enEingang)
            {
                AppCenterManager.TrackEvent("ListViewer", "Open queue document");
                if (await App.MainWindow.ShowQueueDokument(lvData.SelectedItem as ReturnInQueueRow))
                {
                    SeitenTabButton.Visibility = Visibility.Visible;
                    AddStampListPagesOnDemand();
                }
            }
            else
            {
                App.MainWindow.ShowDokument(lvData.SelectedItem as DocInfo, true);
            }
        }

        //------------------------------------------------------------------------------------------
        private void ShowPages(bool show)
        {
            lvData.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            btExport.Visibility = lvData.Visibility;
            pagesHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the pages of the current document; the scan stack is already in the list.
        /// </summary>
        private void ShowSeiten()
        {
            ShowPages(true);
            if (_Mode == enMode.enScanstapel)
                return;

            if (_ListMode != enMode.enEingang)
                AllowDragDrop(false);
            _ = stampListPages.ShowDocument(_ListMode == enMode.enEingang ? StampListe.enMode.enQueuePages : StampListe.enMode.enSeitenvorschau);
        }

        /// <summary>
        /// A new document is loaded: its page stamps are loaded now if the pages are shown,
        /// otherwise when the pages button is clicked.
        /// </summary>
        public void AddStampListPagesOnDemand()
        {
            stampListPages.Clear();
            if (pagesHost.Visibility == Visibility.Visible)
                ShowSeiten();
        }

        /// <summary>
        /// After a stored document has been loaded: marks its row in the list (without loading it
        /// again) and brings the pages up to date.
        /// </summary>
        public void SetSelectedTabListeOnDemand()
        {
            _Mode = _ListMode;
            uint accessKey = App.MainWindow.CurrentDocInfo?.AccessKey ?? uint.MaxValue;
            int index = lvData.Items.Cast<object>().ToList().FindIndex(x => (x as DocInfo)?.AccessKey == accessKey);
            blockSelectionChanged = true;
            lvData.SelectedIndex = index;
            blockSelectionChanged = false;
            currentSelectedIndex = index;
            AddStampListPagesOnDemand();
        }

        /// <summary>
        /// Shows the pages of the scan stack. bAppend adds the pages from nPage on; it is also
        /// called from scanner and PDF threads.
        /// </summary>
        public void ShowScanstapel(bool bAppend, uint nPage = 0)
        {
            Dispatcher.Invoke(() =>
            {
                if (!bAppend)
                {
                    _Mode = enMode.enScanstapel;
                    stampListPages.Clear();
                    AllowDragDrop(true);
                    SeitenTabButton.Visibility = Visibility.Visible;
                    ShowPages(true);
                }
                _ = stampListPages.ShowDocument(StampListe.enMode.enScanPages, bAppend, nPage);
            });
        }

        /// <summary>
        /// Reloads all pages of the scan stack (e.g. after empty pages were removed).
        /// </summary>
        public void RefreshScanstapel()
        {
            stampListPages.Clear();
            _ = stampListPages.ShowDocument(StampListe.enMode.enScanPages);
        }

        public void ClearStampListPages()
        {
            Dispatcher.Invoke(() => stampListPages.Clear());
        }

        /// <summary>
        /// Pages may be moved by drag and drop and checked for deleting.
        /// </summary>
        public void AllowDragDrop(bool allow)
        {
            stampListPages.Thumbnails.AllowDrop = allow;
            stampListPages.EnableDeleteFunctionality(allow);
        }

        public void ShowSelectionToolbar(bool show)
        {
            SelectionToolbar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Stores the column widths of the document list.
        /// </summary>
        public void Save()
        {
            if (!initialized)
                return;

            WindowsRegistry registry = new WindowsRegistry();
            if (registry.Open())
                registry.SetValue("ListViewerSpalten", string.Join(";", docView.Columns.Select(x => ((int)x.ActualWidth).ToString())));
        }

        //------------------------------------------------------------------------------------------
        private void ListeTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPages(false);
        }

        private void SeitenTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowSeiten();
        }

        private async void DeleteSelectedPages_Click(object sender, RoutedEventArgs e)
        {
            await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.DeleteSelectedPages);
        }

        private void ClearPageSelection_Click(object sender, RoutedEventArgs e)
        {
            stampListPages.DisableAllCheckboxes();
        }

        /// <summary>
        /// Exports the shown rows with the shown columns (Excel if installed, otherwise CSV).
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("ListViewer", "Export");
            GridView view = (GridView)lvData.View;
            ListExporter exporter = new ListExporter();
            if (!exporter.Open("Liste"))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Die Liste kann nicht exportiert werden.", "ListViewer Export Open failed: " + exporter.LastError);
                return;
            }
            foreach (GridViewColumn column in view.Columns)
                exporter.AddColValue(column.Header.ToString());
            foreach (object row in lvData.Items)
            {
                exporter.NewRow();
                foreach (GridViewColumn column in view.Columns)
                    exporter.AddColValue(row.GetType().GetProperty(((Binding)column.DisplayMemberBinding).Path.Path)?.GetValue(row)?.ToString() ?? "");
            }
            exporter.Close();
            exporter.Show();
        }
    }
}
