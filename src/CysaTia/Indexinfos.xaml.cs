using Vellaza;
using LibFunctions;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CysaTia
{
    /// <summary>
    /// The index form in the left tab "Indexinformationen": type, date, address, title, amount,
    /// tax and paid flags and tags of the document in the viewer. A scanned, imported or inbox
    /// document is stored with "Ablegen" (AddRow / AddRowFromQueue), a stored document is changed
    /// after "Bearbeiten" and saved with UpdateRow. It also runs the folder import.
    /// </summary>
    public partial class Indexinfos : UserControl
    {
        /// <summary>
        /// What the form is doing. None shows a stored document read-only (or nothing). Search and
        /// sucheln are the modes the tag boxes take for the search page.
        /// </summary>
        public enum enIndexMode
        {
            None,
            Scan,
            Queue,
            Edit,
            FolderImport,
            Search,
            sucheln
        }

        /// <summary>
        /// StampListe compares Mode with EditType.None: nothing can be edited.
        /// </summary>
        public static class EditType
        {
            public const enIndexMode None = enIndexMode.None;
        }

        public enIndexMode Mode { get; private set; }

        /// <summary>
        /// True while WaitForOCR or WaitForOCRFromWin10PDF waits for the text recognition.
        /// </summary>
        public bool ocrIsRunning { get; private set; }

        public bool initialized = false;

        private DocInfo currentDocInfo;
        private uint accessKeyQueue;
        private AutoResetEvent docStoredEvent;
        private CancellationTokenSource cancelRotateSource;
        private CancellationTokenSource folderImportCancel;
        private AutoResetEvent folderImportWait;
        private bool folderImportRunning;

        public Indexinfos()
        {
            InitializeComponent();
            App.Indexinfos = this;
        }

        /// <summary>
        /// Sets up the fields once; later calls do nothing.
        /// </summary>
        public void Initialize()
        {
            if (initialized)
                return;

            IndexDokTypTB.ContentTyp = AutoCompleteTextBox.enContentTyp.DokuTyp;
            IndexAdresseTB.ContentTyp = AutoCompleteTextBox.enContentTyp.Adresse;
            IndexBezeichnungTB.ContentTyp = AutoCompleteTextBox.enContentTyp.BezSuggestion;
            IndexBetragTB.ValidateBetrag = true;
            IndexTagsBox.EnableWrapAnimation();

            // Entering a field shows its selection page in the right panel; a pick there comes
            // back through SetDokTyp, setAdress or setTags.
            IndexDokTypTB.GotFocus += (a, b) => ShowSelectionPage(MainWindow.enMode.enDokTyp);
            IndexAdresseTB.GotFocus += (a, b) => ShowSelectionPage(MainWindow.enMode.enAdresse);
            IndexTagsBox.OnSelectTags += () => ShowSelectionPage(MainWindow.enMode.enTags);

            App.databaseManager.DataAnalyzerReady += DatabaseManager_DataAnalyzerReady;

            initialized = true;
        }

        #region Laden

        /// <summary>
        /// A new document from scanner, import or drop (AccessKeyQueue 0) or from the inbox
        /// (AccessKeyQueue of the queue entry). sBezeichnung is the proposed title, e.g. the file
        /// name.
        /// </summary>
        public void loadIndexInfosScan(uint AccessKeyQueue, string sBezeichnung)
        {
            Initialize();
            ResetFields();
            currentDocInfo = null;
            accessKeyQueue = AccessKeyQueue;
            SetMode(AccessKeyQueue != 0 ? enIndexMode.Queue : enIndexMode.Scan);

            if (!string.IsNullOrWhiteSpace(sBezeichnung))
                IndexBezeichnungTB.Text = sBezeichnung;

            App.MainWindow.tabPanelLeft.SelectedItem = App.MainWindow.tabIndexinfos;
        }

        /// <summary>
        /// Shows the index data of a stored document read-only, with "Bearbeiten".
        /// </summary>
        public void loadIndexinfosSavedDok(DocInfo docInfo)
        {
            Initialize();
            ResetFields();
            currentDocInfo = docInfo;
            FillFromDocInfo(docInfo, false);
            SetMode(enIndexMode.None);

            if (App.MainWindow.tabPanelLeft.SelectedIndex == -1)
                App.MainWindow.tabPanelLeft.SelectedItem = App.MainWindow.tabIndexinfos;
        }

        /// <summary>
        /// The shown stored document is being edited: its index data become editable and are
        /// saved with UpdateRow.
        /// </summary>
        public void loadIndexInfosUpdate()
        {
            Initialize();
            if (App.MainWindow.CurrentDocInfo != null)
                currentDocInfo = App.MainWindow.CurrentDocInfo;
            ResetFields();
            FillFromDocInfo(currentDocInfo, true);
            SetMode(enIndexMode.Edit);

            App.MainWindow.tabPanelLeft.SelectedItem = App.MainWindow.tabIndexinfos;
        }

        /// <summary>
        /// An inbox PDF brings its index data and addresses with it. An address that is not yet
        /// in the database is put into the address form and saved when the document is stored.
        /// </summary>
        public void LoadVellazaPDFDocInfo(DocInfo info, AdressInfo adress, AdressInfo sender)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Initialize();
                if (info != null)
                {
                    if (!string.IsNullOrWhiteSpace(info.Bezeichnung))
                        IndexBezeichnungTB.Text = info.Bezeichnung;
                    if (info.Date.Year > 1970)
                        IndexDokDatDP.Date = info.Date;
                    if (info.DocType > 0)
                        IndexDokTypTB.SetValue((uint)info.DocType, info.DokTypName, AutoCompleteTextBox.SetFocusMode.FocusNotSet);
                    IndexBetragTB.Text = info.sBetrag;
                    IndexSteuerBox.SetChecked(info.bSteuerRelevant);
                    IndexBezahltBox.SetChecked(info.bBezahlt);
                    setAllTags(info.Tags, true, false);
                }

                var partner = (adress != null && !adress.IsEmpty) ? adress : sender;
                if (partner != null && !partner.IsEmpty)
                    SetPartner(partner);
            });
        }

        private void FillFromDocInfo(DocInfo docInfo, bool editable)
        {
            if (docInfo == null)
                return;

            IndexDokTypTB.SetValue((uint)docInfo.DocType, docInfo.DokTypName, AutoCompleteTextBox.SetFocusMode.FocusNotSet);
            IndexAdresseTB.SetValue(docInfo.AccessKeyPartner, docInfo.PartnerName, AutoCompleteTextBox.SetFocusMode.FocusNotSet);
            IndexBezeichnungTB.Text = docInfo.Bezeichnung;
            IndexDokDatDP.Date = docInfo.Date;
            IndexBetragTB.Text = docInfo.sBetrag;
            IndexSteuerBox.SetChecked(docInfo.bSteuerRelevant);
            IndexBezahltBox.SetChecked(docInfo.bBezahlt);
            setAllTags(docInfo.Tags, editable, false);
        }

        /// <summary>
        /// Empties all fields and forgets what the analyser found for the previous document.
        /// </summary>
        public void ResetFields()
        {
            App.detectedIndexInfos = new DetectedIndexInfos() { IsValid = false };

            IndexDokTypTB.Clear(true);
            IndexAdresseTB.Clear(true);
            IndexBezeichnungTB.Clear(true);
            IndexDokDatDP.Date = null;
            IndexBetragTB.Text = "";
            IndexSteuerBox.SetChecked(false);
            IndexBezahltBox.SetChecked(false);
            IndexTagsBox.Clear();
        }

        /// <summary>
        /// Fields and buttons follow the mode: only None is read-only.
        /// </summary>
        private void SetMode(enIndexMode mode)
        {
            Mode = mode;
            bool editable = mode != enIndexMode.None;

            FieldsPanel.IsEnabled = editable;
            FolderImportPanel.Visibility = mode == enIndexMode.FolderImport ? Visibility.Visible : Visibility.Collapsed;
            SetManualFieldsVisibility(mode == enIndexMode.FolderImport ? Visibility.Collapsed : Visibility.Visible);

            btEditPDF.Visibility = Visibility.Collapsed;
            btBearbeiten.Visibility = (mode == enIndexMode.None && currentDocInfo != null) ? Visibility.Visible : Visibility.Collapsed;
            btAblegen.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            btAblegen.IsEnabled = true;
            btAblegen.Content = mode == enIndexMode.Edit ? "Speichern" : mode == enIndexMode.FolderImport ? "Ordner wählen und importieren" : "Ablegen";
            btCancel.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            btCancel.Content = (mode == enIndexMode.Scan || mode == enIndexMode.Queue) ? "Verwerfen" : "Abbrechen";
        }

        private void SetManualFieldsVisibility(Visibility visibility)
        {
            BezeichnungPanel.Visibility = visibility;
            DatumPanel.Visibility = visibility;
            BetragPanel.Visibility = visibility;
            IndexBezahltBox.Visibility = visibility;
        }

        public DocInfo GetCurrentDocItem()
        {
            return currentDocInfo;
        }

        #endregion

        #region Auswahl aus den Seiten rechts

        private void ShowSelectionPage(MainWindow.enMode mode)
        {
            if (Mode == enIndexMode.None)
                return;

            App.MainWindow.SetMode(mode);
            App.MainWindow.tabPanelRight.SelectedItem = App.MainWindow.tabAdressOrTags;
        }

        public void SetDokTyp(DokTypModel DokTyp, AutoCompleteTextBox.SetFocusMode FocusMode)
        {
            if (Mode == enIndexMode.None || DokTyp == null)
                return;

            IndexDokTypTB.SetValue((uint)DokTyp.Id, DokTyp.Text, FocusMode);
        }

        public void setAdress(AdressInfo adressInfo)
        {
            if (Mode == enIndexMode.None || adressInfo == null)
                return;

            SetPartner(adressInfo);
        }

        /// <summary>
        /// Shows the address as the autocomplete list does ("Name, Ort"). A new address (not yet
        /// in the database) goes into the address form and is saved when the document is stored.
        /// </summary>
        private void SetPartner(AdressInfo adressInfo)
        {
            string text = adressInfo.Name1;
            if (!string.IsNullOrEmpty(adressInfo.Ort))
                text += ", " + adressInfo.Ort;

            IndexAdresseTB.SetValue(adressInfo.AccessKey, text, AutoCompleteTextBox.SetFocusMode.FocusNotSet);

            if (adressInfo.IsNew)
                App.AddressPage.SetAdressInfo(adressInfo);
        }

        public bool setTags(string tag)
        {
            if (Mode == enIndexMode.None || string.IsNullOrWhiteSpace(tag))
                return false;

            if (IndexTagsBox.CheckIfTagAlreadyAdded(tag) == false)
                IndexTagsBox.AddTag(tag, true);
            return true;
        }

        public void setAllTags(string Tags, bool deletable, bool pinnedTags)
        {
            IndexTagsBox.AddMultipleTags(Tags, deletable, pinnedTags);
        }

        public string getTags()
        {
            return IndexTagsBox.GetTags();
        }

        public bool UpdateTag(string oldTag, string tag)
        {
            return IndexTagsBox.UpdateTag(oldTag, tag);
        }

        #endregion

        #region Analyse und OCR

        /// <summary>
        /// Comes from the analyser's thread; the fields belong to the UI thread.
        /// </summary>
        private void DatabaseManager_DataAnalyzerReady(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(FillFromAnalyzer));
        }

        /// <summary>
        /// The analyser's findings fill only the fields that are still empty, so nothing the user
        /// entered is overwritten.
        /// </summary>
        private void FillFromAnalyzer()
        {
            var detected = App.detectedIndexInfos;
            if (detected == null || !detected.IsValid)
                return;
            if (Mode != enIndexMode.Scan && Mode != enIndexMode.Queue && Mode != enIndexMode.FolderImport)
                return;

            if (string.IsNullOrWhiteSpace(IndexBezeichnungTB.Text) && !string.IsNullOrWhiteSpace(detected.Bez))
                IndexBezeichnungTB.Text = detected.Bez;
            if (IndexDokDatDP.Date == null && detected.DokDat.Year > 1970)
                IndexDokDatDP.Date = detected.DokDat;
            if (string.IsNullOrWhiteSpace(IndexBetragTB.Text) && !string.IsNullOrWhiteSpace(detected.Betrag))
                IndexBetragTB.Text = detected.Betrag;
            if (string.IsNullOrWhiteSpace(IndexDokTypTB.Text) && detected.DokTypID > 0)
            {
                // The tax flag belongs to the detected type, so it is only taken with it.
                IndexDokTypTB.SetValue((uint)detected.DokTypID, detected.DokTyp, AutoCompleteTextBox.SetFocusMode.FocusNotSet);
                IndexSteuerBox.SetChecked(detected.bSteuerRelevant);
            }
            if (string.IsNullOrWhiteSpace(IndexAdresseTB.Text) && detected.ReadAdressInfo != null && !string.IsNullOrWhiteSpace(detected.ReadAdressInfo.Name1))
                SetPartner(detected.ReadAdressInfo);
            if (string.IsNullOrWhiteSpace(getTags()) && !string.IsNullOrWhiteSpace(detected.Tags))
                setAllTags(detected.Tags, true, false);
        }

        /// <summary>
        /// Waits until the pages being loaded in the background are in the document and the OCR
        /// queue is read, then takes what the analyser found.
        /// </summary>
        public async Task<bool> WaitForOCR()
        {
            SetOcrRunning(true);

            bool rc = await App.imageManager.BackgroundSchedulerWaitToFinishedJob(30000);
            while (App.imageManager.OCRReaderStatus() == ImageManager.enOCRStatus.Reading)
            {
                await Task.Delay(200);
            }

            SetOcrRunning(false);
            return rc;
        }

        /// <summary>
        /// On Windows 10 the PDF converter reads the text of its pages itself, outside the OCR
        /// queue, so the analyser is started here once all pages are read.
        /// </summary>
        public async Task<bool> WaitForOCRFromWin10PDF()
        {
            SetOcrRunning(true);

            while (App.DocViewer.PDFFileConverter != null && App.DocViewer.PDFFileConverter.OCRPagesLeftToRead > 0)
            {
                await Task.Delay(200);
            }
            App.databaseManager.StartAnalyzePagesInCache();

            return await WaitForOCR();
        }

        /// <summary>
        /// The waits can also be reached from a worker thread (inbox documents), so the form is
        /// changed through its dispatcher.
        /// </summary>
        private void SetOcrRunning(bool running)
        {
            ocrIsRunning = running;
            Dispatcher.Invoke(() =>
            {
                OcrInfoText.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
                if (!running)
                    FillFromAnalyzer();
            });
        }

        #endregion

        #region Bearbeitungsmoeglichkeiten

        /// <summary>
        /// While the scanner runs, the form and the main toolbar are locked.
        /// </summary>
        public void DisableEditingPossibilities()
        {
            IndexGrid.IsEnabled = false;
            App.MainWindow.EnableMainToolbar(false);
        }

        public void EnableEditingPossibilities()
        {
            IndexGrid.IsEnabled = true;
            App.MainWindow.EnableMainToolbar(true);
        }

        /// <summary>
        /// "PDF bearbeiten" for an imported PDF that is shown read-only.
        /// </summary>
        public void ShowEditButton(bool show)
        {
            btEditPDF.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void EditPDF_Click(object sender, RoutedEventArgs e)
        {
            await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.StartEditReadOnlyDoc);
        }

        private async void Bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            AppCenterManager.TrackEvent("Indexinfos", "Bearbeiten");
            await App.MainWindow.DoVellazaFunction(App.imageManager.AktDocFormat() == ImageManager.DocFormat.PDF ? MainWindow.VellazaFunction.StartEditPDF : MainWindow.VellazaFunction.StartEditAktDoc);
        }

        #endregion

        #region Ablegen

        private async void Ablegen_Click(object sender, RoutedEventArgs e)
        {
            if (Mode == enIndexMode.FolderImport)
            {
                // The importer enables the button again for the next file.
                btAblegen.IsEnabled = false;
                if (folderImportRunning)
                    folderImportWait?.Set();
                else
                    await FolderImportStart();
                return;
            }
            await Store();
        }

        /// <summary>
        /// Stores the document in the viewer with the entered index data: a new one with AddRow
        /// (AddRowFromQueue for an inbox document), an edited one with UpdateRow; both build and
        /// store the document file with BuildDokumentAndStore.
        /// </summary>
        private async Task<bool> Store()
        {
            if (App.imageManager.nPages() == 0)
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Es sind keine Seiten zum Ablegen vorhanden.");
                return false;
            }

            int nDocType = App.DocType.getDocTypeIndex(IndexDokTypTB.Text);
            if (nDocType < 0)
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Ungültiger Dokumententyp.");
                return false;
            }

            double betrag = 0;
            if (!string.IsNullOrWhiteSpace(IndexBetragTB.Text) && !double.TryParse(IndexBetragTB.Text, out betrag))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Als Betrag sind nur Ziffern zulässig.", "", "", "");
                return false;
            }

            uint nPartner = IndexAdresseTB.Value;
            if (IndexAdresseTB.IsNewAdress)
            {
                int nNewPartner = await App.AddressPage.SaveNewAdressOnDemand();
                if (nNewPartner <= 0)
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die neue Adresse konnte nicht gespeichert werden.");
                    return false;
                }
                nPartner = (uint)nNewPartner;
            }

            DateTime datum = IndexDokDatDP.Date.HasValue ? (DateTime)IndexDokDatDP.Date : DateTime.Now;
            byte steuerrelevant = Convert.ToByte(IndexSteuerBox.IsChecked);
            byte bezahlt = Convert.ToByte(IndexBezahltBox.IsChecked);
            string sBezeichnung = IndexBezeichnungTB.Text;
            string sTags = getTags();
            var mode = Mode;

            Mouse.OverrideCursor = Cursors.Wait;
            IndexGrid.IsEnabled = false;
            // The words of a page still being read are written before the document is built.
            await WaitForOCR();
            uint accessKey = 0;
            // Off the UI thread: storing can wait on a message box (BuildDokumentAndStore).
            bool rc = await Task.Run(() =>
            {
                switch (mode)
                {
                    case enIndexMode.Edit:
                        return App.databaseManager.UpdateRow(currentDocInfo.AccessKey, nPartner, datum, (ushort)nDocType, betrag, steuerrelevant, sBezeichnung, sTags, bezahlt);
                    case enIndexMode.Queue:
                        return App.databaseManager.AddRowFromQueue(accessKeyQueue, nPartner, datum, (ushort)nDocType, betrag, steuerrelevant, sBezeichnung, sTags, ref accessKey, bezahlt);
                    default:
                        return App.databaseManager.AddRow(nPartner, datum, (ushort)nDocType, betrag, steuerrelevant, sBezeichnung, sTags, ref accessKey, bezahlt);
                }
            });
            IndexGrid.IsEnabled = true;
            Mouse.OverrideCursor = null;

            if (!rc)
            {
                string sError = App.databaseManager.GetLastError();
                Tracer.Error("Indexinfos Store failed Mode:" + mode + " " + sError);
                await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Bei der Ablage ist ein Fehler aufgetreten.", sError, "", "");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(sBezeichnung))
                SuggestionsHelper.WriteBezSuggestionsAsync(sBezeichnung);

            if (mode == enIndexMode.Edit)
            {
                AppCenterManager.TrackEvent("Indexinfos", "Gespeichert");
                currentDocInfo.AccessKeyPartner = nPartner;
                currentDocInfo.PartnerName = IndexAdresseTB.Text;
                currentDocInfo.Date = datum;
                currentDocInfo.DocType = nDocType;
                currentDocInfo.Betrag = betrag;
                currentDocInfo.bSteuerRelevant = steuerrelevant == 1;
                currentDocInfo.bBezahlt = bezahlt == 1;
                currentDocInfo.Bezeichnung = sBezeichnung;
                currentDocInfo.Tags = sTags;
                App.MainWindow.showSnackbar("Änderungen gespeichert.", "OK");
                // Back to showing the stored document, which loads it and its data again.
                await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.CancelEditAktDoc);
                return true;
            }

            AppCenterManager.TrackEvent("Indexinfos", mode == enIndexMode.Queue ? "Abgelegt Eingang" : "Abgelegt");
            App.MainWindow.showSnackbar("Dokument erfolgreich abgelegt.", "OK");
            await CloseDocument(mode);
            return true;
        }

        /// <summary>
        /// After storing or discarding: pages are freed and the recent documents (or the rest of
        /// the inbox) are shown. A waiting drop of several files goes on with its next file.
        /// </summary>
        private async Task CloseDocument(enIndexMode mode)
        {
            App.imageManager.FreeAllPages();
            ResetFields();
            currentDocInfo = null;
            SetMode(enIndexMode.None);

            if (mode == enIndexMode.Queue && App.ListViewer.ShowQueue())
                App.DocViewer.Clear();
            else
                await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.LetzeDokumente);

            docStoredEvent?.Set();
        }

        private async void Cancel_Click(object sender, RoutedEventArgs e)
        {
            switch (Mode)
            {
                case enIndexMode.Edit:
                    AppCenterManager.TrackEvent("Indexinfos", "Bearbeiten abgebrochen");
                    // The viewer cancels the page editing when it goes back to the stored document.
                    await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.CancelEditAktDoc);
                    break;

                case enIndexMode.FolderImport:
                    if (folderImportRunning)
                    {
                        folderImportCancel?.Cancel();
                        folderImportWait?.Set();
                    }
                    else
                    {
                        SetMode(enIndexMode.None);
                        await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.LetzeDokumente);
                    }
                    break;

                default:
                    if (await AlertHandler.Question("Möchten Sie das Dokument verwerfen?", "Nein", "Verwerfen") != 1)
                        return;
                    AppCenterManager.TrackEvent("Indexinfos", "Verworfen");
                    App.imageManager.CancelAndClearOCRQueue();
                    App.databaseManager.AbortAnalyzePages();
                    await CloseDocument(Mode);
                    break;
            }
        }

        #endregion

        #region Mehrere Dateien nacheinander ablegen

        /// <summary>
        /// For a drop of several files: DocStored is signalled each time a document is stored (or
        /// discarded). cancelRotateSource stops the busy sign, as CloseEvent does.
        /// </summary>
        public void EnableEvent(out AutoResetEvent DocStored, out CancellationTokenSource cancelRotateSource)
        {
            DocStored = docStoredEvent = new AutoResetEvent(false);
            cancelRotateSource = this.cancelRotateSource = new CancellationTokenSource();
            RotateBatchIcon(cancelRotateSource.Token);
        }

        public void CloseEvent(AutoResetEvent DocStored)
        {
            cancelRotateSource?.Cancel();
            if (docStoredEvent == DocStored)
                docStoredEvent = null;
            DocStored?.Dispose();
        }

        private async void RotateBatchIcon(CancellationToken cancellation)
        {
            var rotate = new RotateTransform();
            BatchIcon.RenderTransform = rotate;
            BatchIcon.RenderTransformOrigin = new Point(0.5, 0.5);
            BatchIcon.Visibility = Visibility.Visible;
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(1200)) { RepeatBehavior = RepeatBehavior.Forever });

            while (!cancellation.IsCancellationRequested)
            {
                await Task.Delay(100);
            }
            rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            BatchIcon.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Ordnerimport

        /// <summary>
        /// "Ordner-Import": type, address, tax flag and tags entered now are the defaults for every
        /// file; the button then asks for the folder and starts the import.
        /// </summary>
        public async void LoadIndexinfosFolderImport()
        {
            Initialize();
            await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.FolderImport);
            ResetFields();
            currentDocInfo = null;
            FolderImportStatus.Text = "";
            SetMode(enIndexMode.FolderImport);
        }

        /// <summary>
        /// The importer calls this before each file it wants confirmed: the fields of the single
        /// document are shown and the button stores it.
        /// </summary>
        public void SetFolderImportManualFieldsVisible()
        {
            SetManualFieldsVisibility(Visibility.Visible);
            btAblegen.Content = "Ablegen";
        }

        private async Task FolderImportStart()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                btAblegen.IsEnabled = true;
                return;
            }

            var importer = new FolderImporter();
            folderImportCancel = new CancellationTokenSource();
            folderImportWait = FolderImportManualBox.IsChecked ? new AutoResetEvent(false) : null;
            folderImportRunning = true;
            FolderImportPanel.IsEnabled = false;
            var progress = new Progress<Tuple<int, string>>(p => FolderImportStatus.Text = p.Item2);

            bool rc = false;
            try
            {
                // First pass counts the files for the progress, the second one imports and writes
                // the log, which is shown when it has run through.
                if (await importer.Import(progress, folderImportCancel.Token, dialog.SelectedPath))
                {
                    rc = await importer.Import(progress, folderImportCancel.Token, dialog.SelectedPath,
                        (ushort)Math.Max(0, App.DocType.getDocTypeIndex(IndexDokTypTB.Text)), IndexAdresseTB.IsNewAdress ? 0 : IndexAdresseTB.Value, IndexAdresseTB.Text,
                        (FolderImporter.enTagMode)FolderImportTagMode.SelectedIndex, getTags(), Convert.ToByte(IndexSteuerBox.IsChecked),
                        folderImportWait, btAblegen);
                    importer.ShowProt();
                }
            }
            catch (OperationCanceledException)
            {
                Tracer.Info("FolderImport abgebrochen");
            }
            Mouse.OverrideCursor = null;
            folderImportRunning = false;
            FolderImportPanel.IsEnabled = true;
            folderImportWait?.Dispose();
            folderImportWait = null;

            if (!rc)
                await AlertHandler.ShowInfo("Der Ordner-Import wurde nicht vollständig ausgeführt. " + FolderImportStatus.Text, true);

            ResetFields();
            SetMode(enIndexMode.None);
            await App.MainWindow.DoVellazaFunction(MainWindow.VellazaFunction.LetzeDokumente);
        }

        #endregion
    }
}
