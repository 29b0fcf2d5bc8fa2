/*
 * Builds the expenses chart page: it sums document amounts per day or per calendar month over a
 * chosen date range, limited to chosen document types. The date range is chosen by index in a
 * picker. Its index drives both GetDateStart and GetDateEnd and is kept in the registry. Each time
 * the page becomes visible, LoadDocTypes fills the type picker and GenerateData then queries the
 * database through GetDocuments, aggregates the amounts into chartData and binds them to the
 * column series. GenerateData also sets countDays, countMonths and useMonthMode, which
 * SetChartWidth then reads to size the chart. SetChartWidth also widens the middle dock panel
 * while the page is shown, and hiding the page restores the panel widths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Vellaza;
using LibFunctions;
using MaterialDesignThemes.Wpf;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Xceed.Wpf.AvalonDock.Layout;


namespace CysaTia
{
    public partial class AusgabenPage : UserControl
    {
        /// <summary>
        /// Points bound to the column series. GenerateData replaces this list on each run and does
        /// not modify it afterwards.
        /// </summary>
        public List<ChartEntry> chartData;
        /// <summary>
        /// Document types whose amounts are counted. The aggregation query in GenerateData filters
        /// by these Ids. dokTypPicker_DropDownClosed clears this same list and refills it in place.
        /// </summary>
        private List<SelectableDocTypeItem> selectedDocTypes;
        private bool initialized = false;
        /// <summary>
        /// Pixel width reserved per bar. SetChartWidth multiplies it by the day or month count.
        /// </summary>
        private double minBarWidth = 60;
        /// <summary>
        /// Running total of all counted amounts in the current range. SetSumLabelText shows it in
        /// the label.
        /// </summary>
        private double sum = 0;
        /// <summary>
        /// Written by GenerateData and read by SetChartWidth, so SetChartWidth must run after they
        /// are computed.
        /// </summary>
        int countDays = 0;
        int countMonths = 0;
        private bool firstTime;

        /// <summary>
        /// True when the range spans more than two months, so bars are per month instead of per
        /// day.
        /// </summary>
        private bool useMonthMode;

        public AusgabenPage()
        {
            // Only registers the instance. The XAML controls are not created until Initialize
            // runs, so no control may be touched before that.
            App.AusgabenPage = this;
        }

        public void Initialize()
        {
            // The guard makes InitializeComponent and the event subscriptions happen once, even if
            // Initialize is called again.
            if (!initialized)
            {
                InitializeComponent();
                chartData = new List<ChartEntry>();
                SetupDateRangePicker();
                selectedDocTypes = App.GetDokTypenAusgaben();
                if ( selectedDocTypes.Count == 0 ) {
                    // Wenn Einstellungen leer sind, here mal „Rechnung“ als Standard im 
                    // Dropdown vorauswählen.
                    AppCenterManager.TrackEvent("AusgabenPage", "Add Rechnung preselected");
                    // Marks the type as selected and also persists it, so later reads of the saved
                    // types return it.
                    SelectableDocTypeItem item = new SelectableDocTypeItem { Selected = true, Id = 5 };
                    selectedDocTypes.Add(item);
                    App.WriteDokTypenAusgaben(new List<SelectableDocTypeItem> { item });
                }
                // Subscribed after the controls exist, because both handlers read or resize them.
                IsVisibleChanged += VisibleChanged;
                this.SizeChanged += sizeChanged;
            }
            initialized = true; // run only once, we will not substitute a tab during lifetime
        }

        private void SetupDateRangePicker()
        {
            // The order of these entries matters: the picker index is the case number used in
            // GetDateStart and GetDateEnd (0 = current month … 6 = last 30 days).
            var DateRangeItems = new List<string>() {
                "Aktueller Monat",
                "Letzter Monat",
                "Aktuelles Quartal",
                "Letztes Quartal",
                "Aktuelles Jahr",
                "Letztes Jahr",
                "Letzte 30 Tage"
            };
            dateRangePicker.ItemsSource = DateRangeItems;

            // If the registry cannot be opened or holds no value, the index stays -1, and
            // GenerateData then shows the empty view instead of loading data.
            int selectedIndex = -1;
            WindowsRegistry winReg = new WindowsRegistry();
            if (winReg.Open()) {
                selectedIndex = winReg.DWValue("AusgabenPageDateRangePickerSelectedIndex", selectedIndex);
            }
            dateRangePicker.SelectedIndex = selectedIndex;
        }

        private void SetSumLabelText()
        {
            sumLabel.Text = "Gesamt: " + sum.ToString("N2");
        }

        private void ClearChart()
        {
            sum = 0;
            SetSumLabelText();
            // Clearing the data context removes the bars without replacing chartData.
            ColumnSeries.DataContext = null;
        }

        void sizeChanged(object sender, SizeChangedEventArgs args)
        {
            // Only real width changes recompute the chart width; height-only changes are ignored.
            if ( args.NewSize == args.PreviousSize ) {
                return;
            }
            if ( args.WidthChanged == false ) {
                return;
            }
            SetChartWidth();


        }

        async void VisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // When the page is hidden, the side panels get back the widths that SetChartWidth had
            // taken away.
            if ( IsVisible == false ) {
                // left tab width auf 0.75, mitte auf 1.4, rechts auf 0.85 setzen, damit bei Ausgaben nur der
                // von mir innerhalb des Tabs selbst über eine ScrollView realisierte Scrollbar Anwendung findet
                App.MainWindow.xPanelLeft.DockWidth = new GridLength(0.75, GridUnitType.Star);
                App.MainWindow.xPanelMiddle.DockWidth = new GridLength(1.4, GridUnitType.Star);
                App.MainWindow.xPanelRight.DockWidth = new GridLength(0.85, GridUnitType.Star);
                return;
            }
            AppCenterManager.TrackEvent("Opened_AusgabenPage");
            WindowsRegistry winReg = new WindowsRegistry();
            if ( winReg.Open() ) {
                // check first time
                firstTime = (winReg.DWValue("AusgabenPageNotFirstTime", 0) == 0);
                if ( firstTime) {
                    winReg.SetValue("AusgabenPageNotFirstTime", 1);
                }
            }
            // The picker is refilled on every show, so type names and saved selections are current
            // before the data is generated.
            await LoadDocTypes();
            AppCenterManager.TrackEvent("AusgabenPage", "Opened not firstTime");
            await GenerateData();
        }

        private void ShowEmpyContent(bool show = true)
        {
            // Chart and empty notice are shown one at a time. Showing the empty notice also resets
            // the displayed total to 0.
            chartScrollViewer.Visibility = show == true ? Visibility.Hidden : Visibility.Visible;
            emptyStack.Visibility = show == true ? Visibility.Visible : Visibility.Hidden;
            if ( show) {
                sum = 0;
                SetSumLabelText();
            } 
        }

        /// <summary>
        /// Reads the type list and the saved selection off the UI thread. It then assigns the
        /// picker's source back on the UI thread after the await. On an exception the list may be
        /// partly filled and is still assigned. Always returns true.
        /// </summary>
        private async Task<bool> LoadDocTypes()
        {
            List<SelectableDocTypeItem> itemsSource = new List<SelectableDocTypeItem>();
            await Task.Run(async () =>
            {
                try
                {
                    List<SelectableDocTypeItem> preselectedItems = App.GetDokTypenAusgaben();
                    // Entries are sorted by their Text, so the picker lists them alphabetically.
                    foreach (DokTypModel dtm in from item in await App.DocType.getDokTypList() orderby item.Text select item)
                    {
                        itemsSource.Add(new SelectableDocTypeItem { Title = dtm.Text, Id = dtm.Id });
                    }
                    foreach (var preselectedItem in preselectedItems)
                    {
                        // Saved Ids with no matching type are ignored, so stale selections simply
                        // do not appear.
                        var existingItem = itemsSource.Find(x => x.Id == preselectedItem.Id);
                        if (existingItem != null)
                        {
                            existingItem.Selected = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.LogException("AusgabenPage LoadDocTypes", ex);
                }
            });
            dokTypPicker.ItemsSource = itemsSource;
            return true;
        }



        /// <summary>
        /// Collapses the side panels to give the middle panel all the star width. The chart is then
        /// sized for one bar per day or month.
        /// </summary>
        private void SetChartWidth() {
            // left tab auf 0, mitte auf 3, rechts auf 0 setzen
            App.MainWindow.xPanelLeft.DockWidth = new GridLength(0, GridUnitType.Star);
            App.MainWindow.xPanelMiddle.DockWidth = new GridLength(3, GridUnitType.Star); ;
            App.MainWindow.xPanelRight.DockWidth = new GridLength(0, GridUnitType.Star);


            double contentWidth = useMonthMode ? minBarWidth * countMonths : minBarWidth * countDays;
            var margin = contentGrid.Margin.Left + contentGrid.Margin.Right;

            // Example: 31 days × 60 = 1860 px. If the middle tab panel is wider, the panel's width
            // is used instead, so the chart never becomes narrower than the panel. The content
            // grid's horizontal margin is subtracted either way.
            chart.Width = (contentWidth < App.MainWindow.tabPanelMiddle.ActualWidth ? App.MainWindow.tabPanelMiddle.ActualWidth : contentWidth) - margin;
        }

        /// <summary>
        /// Returns true when no range is selected or the chart was drawn. It returns false when no
        /// documents exist or every counted amount is zero. On an exception it returns the result
        /// of the error dialog. The wait cursor is cleared on each of these exits.
        /// </summary>
        private async Task<bool> GenerateData(bool testData = false)
        {
            try
            {
                if (dateRangePicker.SelectedIndex == -1)
                {
                    ShowEmpyContent(true);
                    return true;
                }
                Mouse.OverrideCursor = Cursors.Wait;
                sum = 0;
                var startDate = GetDateStart();
                var endDate = GetDateEnd();
                // The start is a midnight, while the end usually keeps the current time, so the
                // partial day rounds down and +1 counts the current day. Example: start on the 1st
                // at 00:00 and now on the 15th at 10:00 gives 14 days + 1 = 15.
                countDays = (endDate - startDate).Days + 1;
                // Example: current quarter on 20 March gives GetTotalMonths(1 Jan, 20 Mar) = 2, so
                // countMonths is 3 and month mode is used. Last month gives 0 + 1 = 1, so day mode
                // is used.
                countMonths = GetTotalMonths(startDate, endDate) + 1;
                useMonthMode = countMonths > 2;

                // Sized before the data is loaded, because it depends only on the counts just
                // computed.
                SetChartWidth();
                List<DocInfo> docs = null;
                if (testData)
                {
                    docs = new List<DocInfo>();
                    for (int i = 0; i < 500; i++)
                    {
                        // Generates 500 days back from today, one document per day, with amounts
                        // rising by 1.5.
                        docs.Add(new DocInfo() { Betrag = i * 1.5, Date = DateTime.Now.Date - TimeSpan.FromDays(i), DocType = 5 });
                    }
                }
                    
                else
                {
                    docs = await GetDocuments(startDate, endDate);
                }
                // No documents at all in the range leads straight to the empty view.
                if (docs.Count == 0)
                {
                    AppCenterManager.TrackEvent("AusgabenPage", "No Docs in timespan: " + countDays.ToString());
                    ShowEmpyContent();
                    Mouse.OverrideCursor = null;
                    return false;
                }

                // Jedes Datum kann nur einmal in einer Liste vorkommen: 
                // Aggregieren: Addiere für alle Rechnungen am gleichen Datum die Beträge (Zwischensumme)
                var query = from item in docs
                            where selectedDocTypes.FindAll(y => y.Id == item.DocType).Count > 0
                            group item by item.Date into g
                            select new { Date = g.Key, sumBetrag = g.Sum(x => x.Betrag) };



                chartData = new List<ChartEntry>();
                // Iteration starts at the start's midnight. Only documents whose Date equals that
                // midnight value exactly match a day.
                var lastDate = startDate.Date;


                double sumMonth = 0;
                int daysInMonth = DateTime.DaysInMonth(lastDate.Year, lastDate.Month);

                for (int counterDays = 0; counterDays < countDays; counterDays++)
                {
                    // The deferred query is evaluated here, once for each day, over the full
                    // document list.
                    var item = query.FirstOrDefault(x => x.Date == lastDate);

                    if (useMonthMode)
                    {
                        if (item != null)
                        {
                            sumMonth += item.sumBetrag;

                            sum += item.sumBetrag;
                        }
                        // At each month's last day, the accumulated month total becomes one bar
                        // labelled with the abbreviated month name. The month total then restarts.
                        if (lastDate.Day == daysInMonth)
                        {
                            chartData.Add(new ChartEntry()
                            {
                                Value = sumMonth,
                                Label = lastDate.ToString("MMM", System.Globalization.CultureInfo.CurrentCulture)
                            });
                            sumMonth = 0;
                        }
                        else if (counterDays == countDays - 1)
                        {
                            // A range that ends mid-month still gets a bar for the partial last
                            // month. Example: current year on 10 March gives bars for Jan, Feb and
                            // a Mar bar covering 1–10 March.
                            if (lastDate.Day != daysInMonth)
                            {
                                chartData.Add(new ChartEntry()
                                {
                                    Value = sumMonth,
                                    Label = lastDate.ToString("MMM", System.Globalization.CultureInfo.CurrentCulture)
                                });
                            }
                        }
                    }
                    else
                    {
                        // Day mode emits one bar for every day, with 0 for days without documents,
                        // so the bars stay evenly spaced.
                        double val = 0;
                        if (item != null)
                            val = item.sumBetrag;
                        sum += val;
                        chartData.Add(new ChartEntry()
                        {
                            Value = val,
                            Label = lastDate.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture)
                        });
                    }
                    lastDate = lastDate.AddDays(1);
                    // Recomputed after each step, so the month-end test above follows month
                    // changes and leap years.
                    daysInMonth = DateTime.DaysInMonth(lastDate.Year, lastDate.Month);
                }


                // every day has no betrag
                if (sum == 0)
                {
                    AppCenterManager.TrackEvent("AusgabenPage", "No Docs in timespan:" + countDays.ToString() + " have Betrag");
                    ShowEmpyContent();
                    Mouse.OverrideCursor = null;
                    return false;
                }

                // Binding happens only after chartData is complete.
                ColumnSeries.DataContext = chartData;


                SetSumLabelText();
                ShowEmpyContent(false);
            }
            catch (Exception ex)
            {
                Tracer.LogException("AusgabenPage GenerateData", ex);
                Mouse.OverrideCursor = null;
                return await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Beim Laden der Seite ist ein Fehler aufgetreten.", "AusgabenPage GenerateData", "", "");
            }

            AppCenterManager.TrackEvent("AusgabenPage", "Docs in timespan:" + countDays.ToString() + " have Betrag");
            Mouse.OverrideCursor = null;
            return true;
        }

        DateTime GetDateStart()
        {
            // Ranges other than the last 30 days start at midnight of their first day. For the
            // last 30 days the current time of day is kept. An index outside 0–6 returns now.
            DateTime now = DateTime.Now;
            switch (dateRangePicker.SelectedIndex)
            {
                case 0: // Aktueller Monat
                    now = new DateTime(now.Year, now.Month, 1); // Beginn des aktuellen Monat
                    break;
                case 1: // Letzter Monat
                    {
                        int year = now.Year;
                        // In January, month 0 wraps to December of the previous year.
                        int month = now.Month - 1;
                        if (month == 0)
                        {
                            month = 12;
                            year--;
                        }
                        now = new DateTime(year, month, 1); // Beginn des letzten Monats
                    }
                    break;
                case 2: // Aktuelles Quartal
                    // Mapping: 1:1.1  2:1.1  3:1.1   4:1.4   5:1.4  6:1.4   7:1.7   8:1.7   9:1.7    10:1.10  11:1.10 12:1.10
                    if (now.Month < 4)
                    {
                        now = new DateTime(now.Year, 1, 1);   // 1.1.dieses jahr
                    }
                    else if (now.Month < 7)
                    {
                        now = new DateTime(now.Year, 4, 1);   // 1.4.dieses jahr
                    }
                    else if (now.Month < 10)
                    {
                        now = new DateTime(now.Year, 7, 1);   // 1.7.dieses jahr
                    }
                    else
                    {
                        now = new DateTime(now.Year, 10, 1);   // 1.10.dieses jahr
                    }
                    break;
                case 3: // Letztes Quartal
                        // Mapping: 1:10  2:10  3:10  4:1.1  5:1.1  6:1.1  7:1.4  8:1.4  9:1.4  10:1.7  11:1.7  12:1.7
                    if (now.Month < 4)
                    {
                        now = new DateTime(now.Year - 1, 10, 1);   // 1.10.letztes jahr
                    }
                    else if (now.Month < 7)
                    {
                        now = new DateTime(now.Year, 1, 1);   // 1.1. dieses jahr
                    }
                    else if (now.Month < 10)
                    {
                        now = new DateTime(now.Year, 4, 1);   // 1.4. dieses jahr
                    }
                    else
                    {
                        now = new DateTime(now.Year, 7, 1);   // 1.7. dieses jahr
                    }
                    break;
                case 4: // Aktuelles Jahr
                    now = new DateTime(now.Year, 1, 1); // Erster Tag des aktuellen Jahres
                    break;
                case 5: // Letztes Jahr
                    now = new DateTime(now.Year - 1, 1, 1); // Erster Tag des letztes Jahres
                    break;
                case 6: // Letzte 30 Tage
                    now = now - TimeSpan.FromDays(30);
                    break;
            }
            AppCenterManager.TrackEvent("AusgabenPage", "TimeSpan Value:" + dateRangePicker.SelectedIndex.ToString());
            return now;
        }

        /// <summary>
        /// Ranges that are still running end at the current moment. Closed ranges end on the last
        /// day of their final month, at midnight.
        /// </summary>
        DateTime GetDateEnd()
        {
            DateTime now = DateTime.Now;
            switch (dateRangePicker.SelectedIndex)
            {
                case 1: // Letzter Monat
                    {
                        int year = now.Year;
                        int month = now.Month - 1;
                        if (month == 0)
                        {
                            month = 12;
                            year--;
                        }
                        now = new DateTime(year, month, DateTime.DaysInMonth(year, month)); // Ende des letztes Monats
                    }
                    break;
                case 3: // Letztes Quartal
                    if (now.Month < 4)
                    {
                        // Queried in January to March, the previous quarter is October to December
                        // of the previous year.
                        now = new DateTime(now.Year - 1, 12, DateTime.DaysInMonth(now.Year - 1, 12));   // 31.12.letztes jahr
                    }
                    else if (now.Month < 7)
                    {
                        now = new DateTime(now.Year, 3, DateTime.DaysInMonth(now.Year, 3));   // 31.3. dieses jahr
                    }
                    else if (now.Month < 10)
                    {
                        now = new DateTime(now.Year, 6, DateTime.DaysInMonth(now.Year, 6));   // 30.6. dieses jahr
                    }
                    else
                    {
                        now = new DateTime(now.Year, 9, DateTime.DaysInMonth(now.Year, 9));  // 30.9. dieses jahr
                    }
                    break;

                case 5: // Letztes Jahr
                    now = new DateTime(now.Year - 1, 12, DateTime.DaysInMonth(now.Year - 1, 12)); // Letzter Tag des letztes Jahres
                    break;
                case 0: // Aktueller Monat (now)
                case 2: // Aktuelles Quartal (now)
                case 4: // Aktuelles Jahr (now)
                case 6: // Letzte 30 Tage
                    break;
            }
            return now;
        }

        /// <summary>
        /// Counts how many whole calendar-month steps fit between the two dates, ignoring time and
        /// argument order. Example: 1 Jan to 20 Mar reaches 1 Feb and 1 Mar, but 1 Apr is too far,
        /// so the result is 2. For the last 30 days it is at most 1, so that range always uses day
        /// mode.
        /// </summary>
        private int GetTotalMonths(DateTime dt1, DateTime dt2)
        {
            DateTime earlierDate = dt1 > dt2 ? dt2.Date : dt1.Date;
            DateTime laterDate = dt1 > dt2 ? dt1.Date : dt2.Date;
            int counter = 1;
            while (earlierDate.AddMonths(counter) <= laterDate)
            {
                // Do nothing            
                counter++;
            }
            return counter - 1;
        }


        /// <summary>
        /// Runs the database search on a background thread and copies only date, amount and type of
        /// each hit. On an exception the error is logged with the last step reached, and whatever
        /// was collected so far is returned.
        /// </summary>
        private async Task<List<DocInfo>> GetDocuments(DateTime startdate, DateTime endDate)
        {
            int exceptionPos = 0;
            List<DocInfo> tempList = new List<DocInfo>();
            await Task.Run(() =>
            {
                try
                {
                    // benutze hier nicht die SearchFunktion, weil der OCRVolltext 100kb groß für 1000 dokumente wird...
                    App.databaseManager.Search( // suche ohne DependentBy hier
                        DateTime.MinValue,
                        DateTime.MinValue,
                        0,
                        startdate,
                        endDate,
                        0,
                        DatabaseManager.BETRAG_EMPTY,
                        DatabaseManager.BETRAG_EMPTY,
                        null,
                        "",
                        "",
                        "");
                    exceptionPos = 1;
                    DocInfo info;
                    bool eof = true;
                    do
                    {
                        info = App.databaseManager.FetchNext();
                        exceptionPos = 2;

                        // An AccessKey of uint.MaxValue marks the end of the results. The loop
                        // continues while eof stays true.
                        if (info.AccessKey == uint.MaxValue)
                        {
                            eof = false;
                        }
                        else
                        {
                            exceptionPos = 3;
                            if (App.DocType == null)
                            {
                                Tracer.Error("AusgabenPage GetDocuments App.DocType == null");
                            }
                            exceptionPos = 4;
                            tempList.Add(new DocInfo() { Date = info.Date, Betrag = info.Betrag, DocType = info.DocType });
                            exceptionPos = 5;
                        }
                    } while ( eof );
                    App.databaseManager.CloseSearch();
                }
                catch ( Exception ex)
                {
                    Tracer.LogException("AusgabenPage GetDocuments exceptionpos:"+exceptionPos.ToString(), ex);
                }
            });
            return tempList;
        }

        private async void dateRangePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AppCenterManager.TrackEvent("AusgabenPage", "DateRangeItem_Clicked");
            WindowsRegistry winReg = new WindowsRegistry();
            if (winReg.Open())
            {
                // The index is saved on every change, including the initial one, so
                // SetupDateRangePicker restores it next time.
                winReg.SetValue("AusgabenPageDateRangePickerSelectedIndex", this.dateRangePicker.SelectedIndex);
            }
            if (e.RemovedItems.Count == 0)
            { // workaround einmaligen Aufruf dieses Events diese Events verhindern
              // beim Programmstart durch periodische Ausgaben
              // Die Komponente scheint eine erste Initialisierung zu machen, bei der
              // das SelectionChanged Ereignis aufgerufen wird, obwohl es beim Anklicken
              // der Komponente nicht ausgelöst wird. Folgende Hilfskonstruktion
              // soll verhindern, dass die periodische Ausgabe beim Startup von vellaza
              // stattfindet anstatt wie gewünscht nach Anklicken des Ausgabenpanels
              // Als Kriterium wird herangezogen, dass e.RemovedItems == 0 ist, weil die
              // Initialisierung des Containers dieses Ereignis über einen Neuaufbau des
              // Containers vermutlich geschieht.
            }
            else {
                await GenerateData();
            }
        }

        /// <summary>
        /// Rebuilds the selection from the picker's items marked Selected, persists it in the
        /// background and then redraws. If nothing is selected, an error is shown after the redraw.
        /// Exceptions, including a failed cast of an item, are logged only.
        /// </summary>
        private async void dokTypPicker_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                AppCenterManager.TrackEvent("AusgabenPage", "SelectDokTypItem_Clicked");
                if (this.selectedDocTypes == null)
                {
                    Tracer.Error("AusgabenPage dokTypPicker_DropDownClosed selectedDocTypes == null");
                    return;
                }

                this.selectedDocTypes.Clear();
                foreach (var item in this.dokTypPicker.ItemsSource)
                {
                    if (item == null)
                    {
                        Tracer.Error("AusgabenPage dokTypPicker_DropDownClosed item == null");
                    }
                    else if (((SelectableDocTypeItem)item).Selected)
                    {
                        this.selectedDocTypes.Add((SelectableDocTypeItem)item);
                    }
                }
                await Task.Run(() =>
                {
                    App.WriteDokTypenAusgaben(this.selectedDocTypes);
                });
                Mouse.OverrideCursor = null;

                await GenerateData();
                // With no selected types the aggregation query matches nothing, so the empty view
                // is shown before this message.
                if (this.selectedDocTypes.Count == 0)
                {

                    // Hinweis: es wird kein Messagebox angezeigt und mit True bzw. False geantwortet, wenn
                    // er Fehler in diesem Fall bereits angezeigt wurde.

                    await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Es muss mindestens ein Dokumententyp ausgewählt werden, um Ausgaben ermitteln zu können.", "", "", "");
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("AusgabenPage dokTypPicker_DropDownClosed", ex);
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("AusgabenPage", "Refresh clicked");
            // Reruns the full query with the current range and types, so new or changed documents
            // appear.
            await GenerateData();
        }
    }
}
