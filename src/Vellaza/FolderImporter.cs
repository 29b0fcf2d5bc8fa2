/*
 * Walks a folder tree depth-first, either only counting files and folders or loading each file
 * with a supported type into the document viewer and storing it through the database manager. Both
 * Import overloads drive the recursive ImportOneFolder, which shares its state with them through
 * instance fields: the counters, the current folder and file, the tag settings and the bCountOnly
 * switch. The counting overload should run first, because the import overload keeps nSumFiles and
 * nSumFolder from it and UpdateStatus needs them for its "x of y" progress text. Stored files and
 * files of unsupported type are written as rows to a protocol list that is open only during the
 * import pass.
 */
namespace Vellaza
{
    using CysaTia;
    using LibFunctions;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    using Point = System.Windows.Point;
    using Size = System.Drawing.Size;

    public class FolderImporter
    {
        /// <summary>
        /// Chooses how folder names become tags: NoTags adds none, FilefolderOnly adds only the
        /// name of the file's own folder, and Tree adds the names of every folder from the base
        /// folder down to the file's folder.
        /// </summary>
        public enum enTagMode
        {
            NoTags = 0,
            FilefolderOnly = 1,
            Tree = 2,
        }

        private bool GenerateRectTestData = false;
        private StringBuilder csvRectTestData = null;

        /// <summary>
        /// True during the counting pass, where ImportOneFolder only walks the tree and counts,
        /// with no loading, tagging, protocol rows or database writes.
        /// </summary>
        private bool bCountOnly = true;
        private string sAktFolderPath = "";
        private string sAktFile = "";
        private string sRestartFile;

        private ushort nDocType;
        private string sPartnerName;
        private uint nPartner;
        private string sBaseTag;
        private bool bSplitTags;
        private byte steuerrelevant;
        /// <summary>
        /// Base tags split at ';', and folder names equal to one of them are not added again; an
        /// empty base tag yields one empty entry.
        /// </summary>
        private List<string> listDocTags = new List<string>();

        private enTagMode TagMode;
        private string sAktTag;

        private IProgress<Tuple<int, string>> _Progress;
        private CancellationToken cancellationToken;

        /// <summary>
        /// Totals from the counting pass; the import pass keeps them, and nAktFile and nErrors are
        /// reset for each pass.
        /// </summary>
        public int nSumFiles;
        public int nAktFile;
        public int nErrors;

        /// <summary>
        /// Number of files stored in the database during the last import pass.
        /// </summary>
        int _AbgelegteFiles = 0;
        public int InvalidFiles { get { return _InvalidFiles; } }
        /// <summary>
        /// Files whose extension is not in the image manager's type list; both passes count them.
        /// </summary>
        int _InvalidFiles = 0;

        public int AbgelegteFiles { get { return _AbgelegteFiles; } }
        private int nSumFolder;
        private int nAktFolder;
        /// <summary>
        /// Length of the base path, cut from the front of the folder path in progress texts so that
        /// only the relative part is shown.
        /// </summary>
        private int nBaseFolderLen;
        /// <summary>
        /// Protocol of the import pass, with one row per stored or rejected file.
        /// </summary>
        private ListExporter _listExporter = new ListExporter();
        /// <summary>
        /// When set, each loaded file waits on this event until the user confirms the index fields;
        /// when null, files are stored with the preset values.
        /// </summary>
        private AutoResetEvent autoReset;
        private Button saveButton;

        public void ShowProt()
        {
            _listExporter.Show();
        }

        public void DeleteProt()
        {
            _listExporter.Delete();
        }

        /// <summary>
        /// Counting pass: resets every counter, walks the whole tree with bCountOnly set, and then
        /// copies the reached folder and file counts into nSumFolder and nSumFiles. Cancellation
        /// surfaces as an OperationCanceledException thrown from UpdateStatus.
        /// </summary>
        public async Task<bool> Import(IProgress<Tuple<int, string>> progress, CancellationToken Token, string sBasePath)
        {

            nBaseFolderLen = sBasePath.Length;
            cancellationToken = Token;
            this._Progress = progress;

            nSumFolder = 0;
            nSumFiles = 0;
            nAktFile = 0;
            nAktFolder = 0;
            nErrors = 0;
            _InvalidFiles = 0;
            _AbgelegteFiles = 0;

            bCountOnly = true;
            sAktFolderPath = "";

            return await Task.Run(async () =>
            {

                // The async lambda is unwrapped by Task.Run, so the totals below are copied only
                // after the whole tree has been walked.
                var ret = await ImportOneFolder(sBasePath, "");

                nSumFolder = nAktFolder;
                nSumFiles = nAktFile;


                return ret;
            }, Token);
        }

        /// <summary>
        /// Import pass: opens the protocol, stores the preset index values and the tag mode in
        /// fields, and runs the recursive import on a worker thread. It returns false when the
        /// protocol can't be opened, when a folder can't be read, or when an entry can't be stored.
        /// </summary>
        public async Task<bool> Import(IProgress<Tuple<int, string>> progress, CancellationToken Token, string sBasePath,
            ushort DocType, uint Partner, string PartnerName,
            enTagMode tagMode, string sTag, byte Steuerrelevant, AutoResetEvent autoReset, Button saveButton)
        {
            Tracer.Info($"FolderImport Path:{sBasePath}, DocType:{DocType}, Partner:{Partner} {PartnerName}, tagMode:{tagMode}, Tag:{sTag}, Steuerrelevant:{Steuerrelevant}");
            // Protkoll erstellen:

            if (!_listExporter.Open("VellazaOrdnerImport"))
            {
                // Without a protocol no file is imported; the method returns whatever the error
                // dialog yields.
                return await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Die Protokolldatei kann nicht geöffnet werden" + "\n\r" + _listExporter.LastError, "", "", "");
            }

            // Header row; the "abgelegt" rows below fill these columns in the same order.
            _listExporter.AddColValue("Status");
            _listExporter.AddColValue("Ordner");
            _listExporter.AddColValue("Datei");
            _listExporter.AddColValue("Bezeichnung");
            _listExporter.AddColValue("Adresse");
            _listExporter.AddColValue("Dokumententyp");
            _listExporter.AddColValue("Datum");
            _listExporter.AddColValue("Schlagwörter");
            _listExporter.AddColValue("Betrag");
            _listExporter.AddColValue("Steuerrelevant");
            _listExporter.AddColValue("Bezahlt");

            _listExporter.NewRow();



            nBaseFolderLen = sBasePath.Length;
            cancellationToken = Token;
            this._Progress = progress;


            sAktFolderPath = "";

            steuerrelevant = Steuerrelevant;
            nDocType = DocType;
            nPartner = Partner;
            sPartnerName = PartnerName;
            TagMode = tagMode;
            // Tags of the files in the top folder start from sTag.
            sBaseTag = sAktTag = sTag;

            listDocTags = new List<string>(sBaseTag.Split(';'));


            nAktFolder = 0;
            nAktFile = 0;
            nErrors = 0;
            _InvalidFiles = 0;
            _AbgelegteFiles = 0;
            bCountOnly = false;
            this.autoReset = autoReset;
            this.saveButton = saveButton;

            // Releases pages still held by the image manager before the first file is loaded.
            App.imageManager.FreeAllPages();

            bool ret;
            try
            {
                ret = await Task.Run(() =>
                {
                    return ImportOneFolder(sBasePath, sBaseTag);
                }, Token);
            }
            finally
            {
                // Closes the protocol even when cancellation or an exception ends the import.
                _listExporter.Close();
            }

            if (ret)
            {
                // Files reached minus errors, for example 12 files with 2 errors gives 10.
                string sError = string.Format("{0} Dateien aus {1} Ordner erfolgreich eingelesen.", nAktFile - nErrors, nAktFolder);

                if (nErrors != 0)
                    sError += string.Format("{0} Dateien nicht eingelesen", nErrors);

                Tracer.Info(sError);
                this._Progress.Report(new Tuple<int, string>(nAktFile, sError));
            }

            if (GenerateRectTestData)
            {
                File.WriteAllText(@"C:\Temp\Original.csv", csvRectTestData.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Reports progress and is also the cancellation point of both passes, since it throws when
        /// the token is cancelled. A zero nSumFiles means no counting pass has set totals, so the
        /// counting text is shown; otherwise the current file is shown against the totals.
        /// </summary>
        protected void UpdateStatus()
        {
            cancellationToken.ThrowIfCancellationRequested();

            string sProgress;

            if (nSumFiles == 0)
            {
                // Substring keeps only the part below the base path: for base "D:\Scans" (8
                // characters), the folder "D:\Scans\Briefe" shows as "\Briefe", and the base
                // folder itself as an empty string.
                sProgress = string.Format("Anzahl der Dateien ermitteln\n\t{0} Dateien \n\t{1} Ordner" + "\n{2}", nAktFile, nAktFolder, sAktFolderPath.Substring(nBaseFolderLen));
            }
            else
            {
                sProgress = string.Format("Datei {0} einlesen\n\t{1} von {2} Dateien\n\t{3} von {4} Ordner" + "\n{5}", sAktFile, nAktFile, nSumFiles, nAktFolder, nSumFolder, sAktFolderPath.Substring(nBaseFolderLen));
            }

            _Progress.Report(new Tuple<int, string>(nAktFile, sProgress));
        }

        /// <summary>
        /// Handles the files of one folder and then calls itself for each subfolder, so files come
        /// before subfolders in a depth-first order. sTags holds the tags inherited from the
        /// parent; which tags are passed on depends on TagMode.
        /// </summary>
        protected async Task<bool> ImportOneFolder(string sFolderPath, string sTags)
        {
            List<string> dirs;
            uint nSelectedPartner;
            int nSelectedDocType;
            byte SelectedSteuerrelevant;
            string sSelectedTags;

            // aktuelles Verzeichnis bearbeiten
            // bearbeiten heist hier:
            //      Grob - Zaehlen Anzahl Dateien
            //      normal - einlesen und ablegen

            string sFoldername = System.IO.Path.GetFileNameWithoutExtension(sFolderPath);
            sAktFolderPath = sFolderPath;
            nAktFolder++;

            string sTagsAktDir = sTags;
            bool bTagAdded = false;

            List<string> sTagList;
            if (bSplitTags)
            {
                sTagList = new List<string>(sFoldername.Split(' '));
            }
            else
            {
                sTagList = new List<string>();
                sTagList.Add(sFoldername);
            }

            // The i-- after Remove checks the entry that moved into the freed index. For base tags
            // "A;B" and folder name "B", the list ends up empty and the folder adds no tag.
            for (int i = 0; i < sTagList.Count; i++)
            {
                var sTag = sTagList[i];
                if (listDocTags.Contains(sTag))
                {
                    sTagList.Remove(sTag);
                    i--;
                }
            }

            // In Tree mode the folder's names are appended to the inherited tags at once, so both
            // the files of this folder and its subfolders get them.
            if (!bCountOnly && TagMode == enTagMode.Tree)
            {
                foreach (var sTag in sTagList)
                {
                    App.databaseManager.AddTag(sTag);

                    if (sTagsAktDir.Length > 0)
                    {
                        sTagsAktDir += ";";
                    }
                    sTagsAktDir += sTag;
                }
                bTagAdded = true;
            }

            string[] Files;
            try
            {
                // Only the top level is listed; subfolders are reached by the recursion at the
                // end.
                Files = Directory.GetFiles(sFolderPath, "*.*", SearchOption.TopDirectoryOnly).ToArray();
            }
            catch (Exception e)
            {
                Tracer.Error(string.Format("Read Dir {0} Error:{1}", sFolderPath, e.Message));
                // A folder whose files can't be listed ends this call with the dialog's result,
                // and its subfolders are not visited.
                return await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Ordnerimport Dateien können nicht ermittelt werden", "", "", "");
            }

            bool bOk = true;

            double betrag = 0;
            byte SelectedBezahlt = 0;

            foreach (string FilenamePath in Files)
            {
                // Invoke runs synchronously on the UI thread, so the wait cursor is set and the
                // viewer is cleared before the file is handled.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    App.DocViewer?.Clear();
                }), System.Windows.Threading.DispatcherPriority.Render);

                string sFileName = System.IO.Path.GetFileNameWithoutExtension(FilenamePath);
                sAktFile = System.IO.Path.GetFileName(FilenamePath);

                // Thumbs.db is neither counted, nor flagged as invalid, nor imported.
                bool bSkipFile = (String.Compare(sAktFile, "Thumbs.db", StringComparison.OrdinalIgnoreCase) == 0);

                sSelectedTags = sTagsAktDir;

                Tracer.Info(String.Format("**** File:{0}, FilenamePath:{1}", nAktFile, FilenamePath));
                // The extension without its dot, in upper case, for example "scan.pdf" gives
                // "PDF"; a name without an extension gives an empty type.
                string Type = System.IO.Path.GetExtension(FilenamePath);
                if (Type.Length > 1)
                {
                    Type = Type.Substring(1).ToUpper();
                }

                bool bInvalidFileType = false;
                if (!bSkipFile && !LibFunctions.ImageManager.FileType.Contains(Type))
                {
                    bInvalidFileType = true;
                    _InvalidFiles++;

                    if (!bCountOnly)
                    {
                        _listExporter.AddColValue("ungültiges Dateiformat");
                        _listExporter.AddColValue(sFolderPath);
                        _listExporter.AddColValue(sAktFile);
                        _listExporter.NewRow();
                    }
                }

                // Called for every file, including skipped ones, so cancellation is checked for
                // each file.
                UpdateStatus();

                bOk = true;

                // Only the import pass loads files; each file starts from the preset values and
                // the folder's tags.
                if (!bCountOnly && !bSkipFile && !bInvalidFileType)
                {
                    sSelectedTags = sTagsAktDir;
                    SelectedSteuerrelevant = steuerrelevant;
                    nSelectedDocType = nDocType;
                    nSelectedPartner = nPartner;
                    string sSelectedPartnerName = sPartnerName;

                    FileInfo fileInfo = new FileInfo(FilenamePath);

                    // In FilefolderOnly mode the folder's tags are added once, on the first file
                    // that is imported, so a folder without a loadable file creates no tag; later
                    // files pick them up through sTagsAktDir.
                    if (!bCountOnly && TagMode == enTagMode.FilefolderOnly && !bTagAdded)
                    {
                        foreach (var sTag in sTagList)
                        {
                            App.databaseManager.AddTag(sTag);
                            sTagsAktDir += ";" + sTag;
                        }
                        bTagAdded = true;
                        sSelectedTags = sTagsAktDir;
                    }

                    bool bPDF = Type != null ? string.Equals(Type, "PDF", StringComparison.OrdinalIgnoreCase) : false;
                    // Invoke returns the Task of the async lambda, and awaiting it makes the mode
                    // switch finish before the file is imported.
                    await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await App.DocViewer.SetMode(bPDF ? DocViewer.enMode.enPDFDoc : DocViewer.enMode.enScanDoc);
                    }, System.Windows.Threading.DispatcherPriority.Render);

                    if (bPDF)
                    {
                        // A stream id above zero marks a successful PDF import; any other value
                        // counts as a load failure.
                        var streamId = await App.DocViewer.ImportPDF(FilenamePath, PDFFileConverter.enPDFStoreMode.StampsOCR);
                        if (streamId > 0)
                        {
                            bOk = App.imageManager.LoadDocFile(FilenamePath, LibFunctions.ImageManager.DocFormat.PDF, streamId);
                        }
                        else
                        {
                            bOk = false;
                        }
                    }
                    else
                    {
                        await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await App.DocViewer.SetMode(DocViewer.enMode.enScanDoc);
                        }, System.Windows.Threading.DispatcherPriority.Render);

                        App.imageManager.LoadOrgFileAsync(FilenamePath);
                        // LoadOrgFileAsync only starts the job, and success is taken from waiting
                        // for the background scheduler with the limit 10000.
                        bOk = await App.imageManager.BackgroundSchedulerWaitToFinishedJob(10000);
                    }

                    // Defaults for the index fields are the file's creation time and its name
                    // without extension.
                    DateTime datum = fileInfo.CreationTime;
                    string sBezeichnung = sFileName;

                    if (bOk)
                    {
                        // Interactive mode: the fields are filled and the save button is enabled
                        // on the UI thread, then the worker blocks until the event is set, and
                        // finally the possibly edited values are read back.
                        if (autoReset != null)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                App.Indexinfos.SetFolderImportManualFieldsVisible();
                                App.Indexinfos.IndexBezeichnungTB.Text = sBezeichnung;
                                App.Indexinfos.IndexDokDatDP.Date = datum;
                                App.Indexinfos.IndexAdresseTB.SetValue(nSelectedPartner, sPartnerName, AutoCompleteTextBox.SetFocusMode.FocusNotSet);
                                App.Indexinfos.IndexDokTypTB.SetValue((uint)nSelectedDocType, App.DocType.getDocType(nSelectedDocType), AutoCompleteTextBox.SetFocusMode.FocusNotSet);
                                App.Indexinfos.IndexSteuerBox.SetChecked(SelectedSteuerrelevant == 1 ? true : false);
                                App.Indexinfos.setAllTags(sSelectedTags, true, false);

                                saveButton.IsEnabled = true;
                                App.DocViewer.EnableToolbar();
                                System.Windows.Input.Mouse.OverrideCursor = null;
                                if (GenerateRectTestData)
                                {
                                    LoadTestRect();
                                }
                            });

                            // This blocks the worker thread, not the UI thread, since the import
                            // runs inside Task.Run.
                            autoReset.WaitOne(); // wait for user to continue;

                            if (GenerateRectTestData)
                            {
                                if (csvRectTestData == null)
                                {
                                    csvRectTestData = new StringBuilder();
                                    csvRectTestData.AppendLine("Datei;X1;Y1;X2;Y2;X3;Y3;X4;Y4");
                                }

                                Point[] testRectAdornerPoints = App.DocViewer.GetTestRectAdornerPoints();

                                csvRectTestData.AppendLine($"{sBezeichnung}.jpg;{testRectAdornerPoints[0].X};{testRectAdornerPoints[0].Y};{testRectAdornerPoints[1].X};{testRectAdornerPoints[1].Y};{testRectAdornerPoints[2].X};{testRectAdornerPoints[2].Y};{testRectAdornerPoints[3].X};{testRectAdornerPoints[3].Y};");
                            }

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

                                sBezeichnung = App.Indexinfos.IndexBezeichnungTB.Text;
                                nSelectedDocType = App.DocType.getDocTypeIndex(App.Indexinfos.IndexDokTypTB.Text);
                                nSelectedPartner = App.Indexinfos.IndexAdresseTB.Value;
                                sSelectedPartnerName = App.Indexinfos.IndexAdresseTB.Text;
                                // IsChecked is a nullable bool; true gives 1, and false or null
                                // give 0.
                                SelectedSteuerrelevant = Convert.ToByte(App.Indexinfos.IndexSteuerBox.IsChecked); 
                                SelectedBezahlt = Convert.ToByte(App.Indexinfos.IndexBezahltBox.IsChecked);
                                sSelectedTags = App.Indexinfos.getTags();
                                // An empty date picker falls back to the current time.
                                datum = App.Indexinfos.IndexDokDatDP.Date.HasValue ? (DateTime)App.Indexinfos.IndexDokDatDP.Date : DateTime.Now;

                                betrag = 0;
                                if (!string.IsNullOrWhiteSpace(App.Indexinfos.IndexBetragTB.Text))
                                {
                                    // Text that doesn't parse in the current culture leaves betrag
                                    // at 0.
                                    double.TryParse(App.Indexinfos.IndexBetragTB.Text, out betrag);    
                                }


                                // Clears the fields so the next file starts from its own defaults.
                                App.Indexinfos.ResetFields();
                                App.MainWindow.tabPanelRight.SelectedIndex = 0;
                            }, System.Windows.Threading.DispatcherPriority.Render);

                        }

                        // A cancellation requested while the user was editing ends this folder's
                        // import before the entry is stored.
                        if (cancellationToken.IsCancellationRequested == true)
                        {
                            return false;
                        }

                        uint streamId = 0;
                        // Stores the entry with the chosen index values; streamId is passed in as
                        // 0.
                        bOk = App.databaseManager.AddRow(
                            nSelectedPartner,
                            datum,
                            (ushort)nSelectedDocType,
                            betrag,
                            SelectedSteuerrelevant,
                            sBezeichnung,
                            sSelectedTags,
                            ref streamId,
                            SelectedBezahlt);

                        if (!bOk)
                        {
                            string sError = App.databaseManager.GetLastError();
                            nErrors++;
                            _listExporter.AddColValue(sError);
                            _listExporter.AddColValue(sFolderPath);
                            _listExporter.AddColValue(sAktFile);
                            Tracer.Error(sError);
                            // A storage error stops this folder's import and returns the dialog's
                            // result.
                            return await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Ordnerimport Fehler bei der Ablage", "", "", "");
                        }
                        else
                        {

                            _listExporter.AddColValue("abgelegt");
                            _listExporter.AddColValue(sFolderPath);
                            _listExporter.AddColValue(sAktFile);
                            _listExporter.AddColValue(sBezeichnung);
                            _listExporter.AddColValue(sSelectedPartnerName);
                            _listExporter.AddColValue(App.DocType.getDocType(nSelectedDocType));
                            _listExporter.AddColValue(datum.ToShortDateString());
                            _listExporter.AddColValue(sSelectedTags);
                            _listExporter.AddColValue(betrag.ToString("F2"));
                            _listExporter.AddColValue(SelectedSteuerrelevant == 1 ? "ja" : "nein");
                            _listExporter.AddColValue(SelectedBezahlt == 1 ? "ja" : "nein");


                            _listExporter.NewRow();

                            _AbgelegteFiles++;
                            // Pages are released after each stored file, so the next file loads
                            // into an empty image manager.
                            App.imageManager.FreeAllPages();
                        }
                    }
                    else
                    {
                        // A file that could not be loaded is counted as an error, gets no protocol
                        // row, and the import goes on with the next file.
                        nErrors++;
                    }

                    // Runs for every file that was attempted, whether it loaded or not.
                    App.ListViewer.ClearStampListPages();

                    GC.Collect();
                }

                // Files of unsupported type are counted too, so nAktFile matches the total of the
                // counting pass.
                if (!bSkipFile)
                {
                    nAktFile++;
                }

                if (!string.IsNullOrEmpty(sRestartFile))
                {
                    StreamWriter streamWriter = File.CreateText(sRestartFile);
                    streamWriter.Write(nAktFile.ToString());
                    streamWriter.Close();
                }
            }

            // Alle Ordner bearbeiten
            try
            {
                // Subfolders are read only after all files of this folder are done.
                dirs = new List<string>(Directory.EnumerateDirectories(sFolderPath));
            }
            catch (Exception e)
            {
                Tracer.Error(string.Format("EnumerateDirectories {0} Error:{1}", sFolderPath, e.Message));
                return await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Directory kann nicht gelesen werden " + e.Message, "", "", "");
            }

            foreach (string sPath in dirs)
            {
                // In Tree mode a subfolder inherits this folder's extended tags; in the other
                // modes it gets the tags this folder received.
                bOk = await ImportOneFolder(sPath, TagMode == enTagMode.Tree ? sTagsAktDir : sTags);
            }

            return true;
        }

        /// <summary>
        /// Polls every 100 ms until the image view has a height, then calculates the clipping shape
        /// from the image manager, scales it with the current picture factors and hands it to the
        /// viewer's test rectangle.
        /// </summary>
        private async void LoadTestRect()
        {
            while (App.DocViewer.imgViewEdit.ActualHeight == 0)
            {
                await Task.Delay(100);
            }
            App.imageManager.CalcCliping();
            LibFunctions.CutRaute raute = App.imageManager.raute;
            App.imageManager.aufnahmeAktPara.SetSizes(new Size(416, 312), Size.Empty, Size.Empty);
            App.imageManager.aufnahmeAktPara.SetStillSize((int)App.DocViewer.GetCurrentImageSize().Height, (int)App.DocViewer.GetCurrentImageSize().Width);
            raute.Convert(App.imageManager.aufnahmeAktPara.xFaktorImage, App.imageManager.aufnahmeAktPara.yFaktorImage);
            App.DocViewer.InitTestRectAdorner(raute);
        }
    }
}
