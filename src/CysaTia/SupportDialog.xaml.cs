/*
 * Shows a support dialog that runs consistency checks, repairs and cloud checks on the document
 * database and collects the resulting log files for the support team. The constructor chooses
 * between cloud download mode and support mode, and support mode redirects BasePath to a support
 * subfolder. Each check handler follows the same order: pause the cloud worker if a cloud is set,
 * run App.databaseManager.CheckStartup on a thread-pool task, resume the worker, and report the
 * log file. ShowFinischButtons then copies Trace.txt and History.txt beside that log and opens a
 * mail. The restore path reads a list of unexpected files, looks up each one in iPhoneHistory.txt,
 * and adds missing index rows.
 */
using Vellaza;
using LibFunctions;
using static LibFunctions.DatabaseManager;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für SupportDialog.xaml
    /// </summary>
    public partial class SupportDialog : Window
    {
        /// <summary>
        /// Output folder for copied traces, CheckData.TXT and IndexData.csv; it starts as the
        /// application path and GoToVellazaSupportFolder replaces it in support mode.
        /// </summary>
        private string BasePath = App.databaseManager.GetAppPath();
        private eARESTiCloud eARESTiCloud;
        /// <summary>
        /// Set once from the constructor argument and chooses which of the two constructor branches
        /// runs.
        /// </summary>
        protected bool iCloudDownload = false;
        private CheckerLog checkerLog;
        private bool bModusFull;

        /// <summary>
        /// The optional flag selects download mode; without it the dialog shows the check buttons
        /// and prepares the support output folder.
        /// </summary>
        public SupportDialog(bool _iCloudDownload = false)
        {
            iCloudDownload = _iCloudDownload;

            InitializeComponent();
            // Closing is subscribed in code rather than XAML, so removing this line detaches
            // SupportDialog_Closing.
            this.Closing += SupportDialog_Closing;

            // In download mode BasePath stays the application path and the ToVellazaSupport
            // folder is not created, so the output files land directly beside the database.
            if (iCloudDownload)
            {
                LoginCloud();
            }
            else
            {
                if (bModusFull)
                {
                    btnCloud_Deaktivieren.Visibility = Visibility.Visible;
                    btnSynMissing.Visibility = Visibility.Visible;
                    btnSynMissingUpload.Visibility = Visibility.Visible;
                }
                // These two buttons are shown in every support-mode dialog; the three above them
                // only appear when bModusFull is true.
                btnKonsistenzCheck.Visibility = Visibility.Visible;
                btnCheckCloudAccess.Visibility = Visibility.Visible;

                GoToVellazaSupportFolder();
            }
        }

        private async void SupportDialog_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// öffnet den Unterordner ToVellazaSupport im Ordner der SQL-Datenbank
        /// </summary>
        private void GoToVellazaSupportFolder()
        {
            // Rebuilt from GetAppPath rather than from the current BasePath, so calling this twice
            // still yields a single ToVellazaSupport level.
            BasePath = Path.Combine(App.databaseManager.GetAppPath(), "ToVellazaSupport");

            if (!Directory.Exists(BasePath))
            {
                try
                {
                    // A creation failure is only logged; BasePath still points at the missing
                    // folder, and later copies into it fail inside their own try blocks.
                    Directory.CreateDirectory(BasePath);
                }
                catch (Exception ex)
                {
                    Tracer.LogException("GoToVellazaSupportFolder " + BasePath, ex);
                }
            }
        }

        private void LoginCloud()
        {

        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            LoginCloud();
        }

        /// <summary>
        /// Computed on each access from the current application path, so it follows any change
        /// GetAppPath reports.
        /// </summary>
        private string PDFFolder { get { return Path.Combine(App.databaseManager.GetAppPath(), "iCloud_PDF"); } }

        private async void LoadiCloud(string url)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        }

        private void ShowFinischButtons(bool bHistory = true, string LogFile = "")
        {
            // sInfo keeps only the current status text plus the mail hint; the file list added to
            // lbStatus below is not part of the message box shown later.
            string sInfo = string.Format("{0}\n\nNach dem Bestätigen dieser Meldung öffnet sich eine Mail zum Versenden des Ergebnisses an den Vellaza Support. \n" +
                "Sollte auf dem Rechner kein Mailsystem zum automatischen Versand vorhanden sein, senden Sie das Ergebnis bitte per Mail an support@helpdesk.example.", lbStatus.Text);
            lbStatus.Text = sInfo;

            // Builds the extra file names for the status text, e.g. bHistory true with LogFile
            // "...\\CheckData.TXT" gives ", History.txt, CheckData.TXT".
            string sHistory = bHistory ? ", History.txt" : "";
            if (!string.IsNullOrEmpty(LogFile))
            {
                sHistory += ", " + Path.GetFileName(LogFile);
            }

            lbStatus.Text += string.Format("\n\nSenden Sie bitte die Dateien Trace.txt {0} \n" +
                "aus dem Verzeichnis {1} an support@helpdesk.example.\n\n" +
                "Sie können den Ordner über den Button <Ausgabeordner öffnen> öffnen.", sHistory, BasePath);

            // Blocks the UI thread for half a second before the copies start.
            System.Threading.Thread.Sleep(500);

            try
            {
                if (bHistory)
                {
                    // History.txt is copied only when App.AddHistoryAttachment returns a non-empty
                    // path; both copies overwrite earlier copies in BasePath.
                    string sHistoryFile = App.AddHistoryAttachment();
                    if (!string.IsNullOrEmpty(sHistoryFile))
                    {
                        File.Copy(sHistoryFile, Path.Combine(BasePath, "History.txt"), true);
                    }
                }
                // Trace.txt is always copied from the application path, so BasePath holds a
                // current copy even when the history step is skipped.
                File.Copy(Path.Combine(App.databaseManager.GetAppPath(), "Trace.txt"), Path.Combine(BasePath, "Trace.txt"), true);
            }
            catch (Exception ex)
            {
                // A failed copy is reported with the exception text, and the method still goes on
                // to show the info, reveal the buttons and send mail.
                AlertHandler.ShowInfo("Senden Sie bitte dem Vellaza Support einen Schreenshort der Meldung.\nSupport Copy Traces failed\n" + ex.Message);
            }

            AlertHandler.ShowInfo(sInfo);

            btnOpenOutFolder.Visibility = Visibility.Visible;
            btnClose.Visibility = Visibility.Visible;

            // The log file name is passed through so the mail can attach the same file the status
            // text lists.
            App.SendTraceViaMail(false, bHistory, false, LogFile);

            // Resets the wait cursor that the calling check handler set.
            Mouse.OverrideCursor = null;
        }

        private async void Textbox_Click(object sender, RoutedEventArgs e)
        {
            new eARESTiCloud();

            LoadiCloud(textbox.Text);
        }

        /// <summary>
        /// Converts every file in sPath\\iCloud\\dokumentes into a PDF in sPath\\iCloud_PDF and
        /// returns how many writes produced a file name. Each file goes through the image manager
        /// under the same key 1, so the next load takes the place of the previous document.
        /// </summary>
        private async Task<int> GenPDFs(string sPath, TextBlock textblock)
        {
            bool bStatus = true;
            int Count = 0;
            textblock.Text = "PDF Dateien erstellen";

            string sDataFolder = Path.Combine(sPath, "iCloud\\dokumentes");
            string sOutPath = Path.Combine(sPath, "iCloud_PDF");

            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // the output folder.
            Directory.CreateDirectory(sOutPath);
            uint AccessKey = 1;
            checkerLog.Info("PDF Dateien erstellen");

            foreach (string file in Directory.GetFiles(sDataFolder))
            {
                try
                {
                    string sFilenameOut = Path.GetFileNameWithoutExtension(file);
                    // Keeps the source base name, e.g. "doc17.DAT" becomes "doc17.PDF".
                    sFilenameOut = sFilenameOut + ".PDF";
                    byte[] data = File.ReadAllBytes(file);

                    if (!App.imageManager.LoadMemoryDocument((uint)AccessKey, data))
                    {
                        // bStatus takes whatever Tracer.Error returns; if it ends as false the
                        // method returns -1 instead of the count.
                        bStatus = Tracer.Error("GenPDFs LoadMemoryDocument");
                        checkerLog.Error("GenPDFs LoadMemoryDocument failed");
                        continue;
                    }

                    string name = App.imageManager.WritePDF(0, sOutPath, true, sFilenameOut);
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Only a non-empty name from WritePDF counts as a produced PDF; the name
                        // is logged either way.
                        Count++;
                    }
                    checkerLog.Info(name);
                }
                catch (Exception ex)
                {
                    // An exception for one file is logged to both logs, and the loop goes on with
                    // the next file.
                    checkerLog.Error(string.Format("GenPDFs {0} Exception {1}", file, ex.Message));
                    Tracer.LogException("GenPDFs " + file, ex);
                }
            }
            return bStatus ? Count : -1;
        }

        private async void Konsistenz_Click(object sender, RoutedEventArgs e)
        {
            // The check log is written into BasePath, so ShowFinischButtons finds it beside the
            // copied traces.
            string FileName = Path.Combine(BasePath, "CheckData.TXT");
            string sResult = "Die Überprüfung der Daten wurde abgeschlossen.";

            Tracer.Info("Konsistenz_Click " + FileName);

            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // The cloud worker is paused before the check so it does not work on the database
                // while CheckStartup runs. The two-second sleep runs on the UI thread.
                if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
                {
                    App.databaseManager.PauseWorkerCloud();
                    System.Threading.Thread.Sleep(2000);
                }

                // CheckStartup runs on a thread-pool thread, so progress reaches the dialog only
                // through UpdateProgress and its Dispatcher call.
                await Task.Run(async () =>
                {
                    await App.databaseManager.CheckStartup(FileName, 2);
                });
            }
            catch (Exception ex)
            {
                Tracer.LogException("Konsistenz_Click " + FileName, ex);
                sResult = "Die Überprüfung der Daten ist fehlgeschlagen: " + ex.Message;
            }

            // This sits outside the try, so the worker resumes after a failed check as well as
            // after a successful one.
            if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
            {
                App.databaseManager.ContinueWorkerCloud();
            }

            Mouse.OverrideCursor = null;
            lbStatus.Text = sResult;

            // Always passes true, so History.txt is collected along with Trace.txt and
            // CheckData.TXT.
            ShowFinischButtons(true, FileName);
        }

        private async Task<bool> ExportCSV()
        {
            // Opens a search with minimum dates, zeros and empty strings; FetchNext below then
            // reads its rows one at a time.
            App.databaseManager.Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, 0, DatabaseManager.BETRAG_EMPTY, DatabaseManager.BETRAG_EMPTY, null, "", "", "");
            bool bFound = true;
            // Twelve semicolon-separated column names; each data row below writes the same twelve
            // values in this order.
            string content = "Dateiname;AccessKey;AblageDatum;Datum;Bezeichnung;DokumentenTyp;Betrag;PartnerName;PartnerOrt;SteuerRelevant;Bezahlt;Tags\r\n";
            do
            {
                DocInfo row = App.databaseManager.FetchNext();
                // An AccessKey of uint.MaxValue marks the end of the result set and ends the
                // do-while loop.
                if (row.AccessKey == uint.MaxValue)
                {
                    bFound = false;
                }
                else
                {
                    string sFilename = App.databaseManager.databaseMapper.GetDocFilename(row.AccessKey);
                    // Maps the stored name to the exported PDF name, e.g. "ABC.DAT" becomes
                    // "ABC.PDF.pdf".
                    sFilename = sFilename.Replace(".DAT", ".PDF.pdf");

                    // Every value is wrapped in double quotes and followed by a semicolon, so each
                    // row also ends with a trailing ";".
                    content += string.Format("\"{0}\";\"{1}\";\"{2}\";\"{3}\";\"{4}\";\"{5}\";\"{6}\";\"{7}\";\"{8}\";\"{9}\";\"{10}\";\"{11}\";\r\n",
                        sFilename,
                        row.AccessKey,
                        row.AblageDateTime.ToString(),
                        row.Date.ToShortDateString(),
                        row.Bezeichnung,
                        App.DocType.getDocType(row.DocType),
                        row.Betrag,
                        row.PartnerName,
                        row.PartnerOrt,
                        row.bSteuerRelevant ? "JA" : "NEIN",
                        row.bBezahlt ? "JA" : "NEIN",
                        row.Tags);
                }
            } while (bFound);

            // The search is closed only after the sentinel row has been read.
            App.databaseManager.CloseSearch();

            // The whole CSV is kept in memory and written in one call, replacing any earlier
            // IndexData.csv in BasePath.
            File.WriteAllText(Path.Combine(BasePath, "IndexData.csv"), content);
            return false;
        }

        private async Task<bool> GenCloudPDFs()
        {
            bool rc = true;
            // Uses its own local CheckerLog, not the checkerLog field that GenPDFs writes to.
            CheckerLog checkerLog = new CheckerLog(false);
            checkerLog.Start("Vellaza Daten aus der Cloud laden");

            if (App.databaseManager.AktCloudProvider.Type == CloudProvider.ProviderTypes.NoCloud)
            {
                checkerLog.Start("keine Cloud ausgewählt");
                rc = false;
            }

            // Returns before the cloud worker is paused, so this is the only path that skips
            // ContinueWorkerCloud.
            if (rc && App.databaseManager.cloudRESTClient == null)
            {
                checkerLog.Start("keine Cloud verbunden");
                return false;
            }

            if (rc)
            {
                App.databaseManager.PauseWorkerCloud();

                checkerLog.Start("Vellaza Daten aus der Cloud laden");
                await Task.Run(async () =>
                {
                    // rc is overwritten from inside the task; the await on Task.Run makes sure the
                    // new value is set before it is returned.
                    rc = await App.databaseManager.cloudRESTClient.CloudFilesToPDF(@"E:\Temp\genPDFs", checkerLog);
                });
            }


            // Also runs when rc became false because no cloud is selected, even though the worker
            // was not paused on that path.
            App.databaseManager.ContinueWorkerCloud();
            return rc;
        }

        private async void CheckCloudAccess_Click(object sender, RoutedEventArgs e)
        {
            // Only the two OneDrive provider types pass; every other provider gets a message that
            // names the current cloud.
            if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.OneDrive && App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.OneDrive2021)
            {
                await AlertHandler.ShowInfo("Test nur für OneDrive möglich. Ihre Cloud: " + App.databaseManager.AktCloudProvider.Name());
                return;
            }

            // The cloud access check runs only when the connectivity check returns true.
            bool bRepair = await App.databaseManager.CheckInternetConnectivity();
            if (bRepair)
            {
                bRepair = await App.databaseManager.CheckCloudAccessSupport();
            }

            if (!bRepair)
            {
                // On a failed check the trace is mailed right away and only the close button is
                // revealed.
                App.SendTraceViaMail();
                btnClose.Visibility = Visibility.Visible;
            }
            else
            {
                // Konsistenz...
                Konsistenz_Click(sender, e);
            }
        }

        private async void Cloud_Deaktivieren_Click(object sender, RoutedEventArgs e)
        {
            // Goes on only when Question returns 1; any other answer leaves the cloud setting
            // unchanged.
            if (await AlertHandler.Question("Sind Sie sich sicher, dass Sie die Cloud deaktivieren möchten?", "Nein", "Ja") != 1)
            {
                return;
            }

            // Success and failure both only produce a message; the dialog's buttons stay as they
            // are.
            if (App.databaseManager.bDisableCloud())
            {
                AlertHandler.ShowInfo("Cloud deaktiviert");
            }
            else
            {
                AlertHandler.ShowInfo("Cloud deaktivieren failed");
            }
        }

        private void OpenPDFFolder_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed so that a folder path opens in the shell instead of being
            // started as a program.
            Process.Start(new ProcessStartInfo(PDFFolder) { UseShellExecute = true });
        }

        private void OpenOutFolder_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(BasePath) { UseShellExecute = true });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void LoadHistory_Click(object sender, RoutedEventArgs e)
        {
            // Same confirmation pattern as the cloud deactivation: only a return value of 1 starts
            // the restore.
            if (await AlertHandler.Question("Sind Sie sich sicher, dass Sie die Historydaten laden möchten?", "Nein", "Ja") != 1)
            {
                return;
            }
            ReadNichtErwarteteDateien();
        }

        /// <summary>
        /// Takes the text in front of endtoken and cuts both from line, after first requiring and
        /// removing token when it is not empty. E.g. line "Version:3; Datum:X" with token
        /// "Version:" and endtoken "; Datum:" gives value "3" and leaves line as "X". endtoken must
        /// occur in line, or the Substring call throws ArgumentOutOfRangeException.
        /// </summary>
        bool StartWithRemove(ref string line, string token, string endtoken, out string value)
        {
            value = "";
            //check start
            if (token.Length > 0)
            {
                if (!line.StartsWith(token))
                {
                    // Returns false only when a non-empty start token is missing; an empty token
                    // always gets past this check.
                    return false;
                }
                //remove start
                line = line.Substring(token.Length);
            }
            //line find endtoken
            int iEnd = line.IndexOf(endtoken);

            //take value
            value = line.Substring(0, iEnd);

            //remove endtoken
            line = line.Substring(endtoken.Length + iEnd);


            return true;
        }

        /// <summary>
        /// Read DocumentInformation from iPhoneHistory.Txt
        /// </summary>
        DocInfo ReadDocinfo(string line, out ushort nPages)
        {
            // Each StartWithRemove call returns the text up to the next label, which is the value
            // of the label before it. So the text before "; Bezeichnung:" is the DocType value,
            // and the text after "Pages:" is what remains in line at the end.
            nPages = 0;
            DocInfo docInfo = new DocInfo();

            string sOut = "";
            // The line must start with "Version:", and a missing label anywhere makes the method
            // return null.
            if(!StartWithRemove(ref line, "Version:", "; Datum:", out sOut))
            {
                return null;
            }

            string sDocType = "";
            if (!StartWithRemove(ref line, "", "; DocType:", out sDocType))
            {
                return null;
            }

            string sBezeichnung = "";
            if (!StartWithRemove(ref line, "", "; Bezeichnung:", out sBezeichnung))
            {
                return null;
            }
            // A value that does not parse leaves DocType at 0, because TryParse writes 0 on
            // failure; the other numeric fields below behave the same way.
            int.TryParse(sBezeichnung, out docInfo.DocType);

            if(!StartWithRemove(ref line, "", "; Partner:", out docInfo.Bezeichnung))
            {
                return null;
            }

            string sTags = "";
            if (!StartWithRemove(ref line, "", "; Tags:", out sTags))
            {
                return null;
            }
            uint.TryParse(sTags, out docInfo.AccessKeyPartner);

            if (!StartWithRemove(ref line, "", "; Steuer:", out docInfo.Tags))
            {
                return null;
            }

            string sBetrag = "";
            if (!StartWithRemove(ref line, "", "; Betrag:", out sBetrag))
            {
                return null;
            }
            int iSteuer = 0;
            int.TryParse(sBetrag, out iSteuer);
            // Any non-zero tax value marks the document as tax relevant, e.g. "1" or "2", while
            // "0" or text that is not a number leaves it false.
            if(iSteuer != 0)
            {
                docInfo.bSteuerRelevant = true;
            }

            string sPages = "";
            if (!StartWithRemove(ref line, "", "; Pages:", out sPages))
            {
                return null;
            }

            double.TryParse(sPages, out docInfo.Betrag);
            // The amount is stored in hundredths, so "1999" becomes 19.99.
            docInfo.Betrag = docInfo.Betrag / 100;

            // Everything left after the "Pages:" label is parsed as the page count; a value that
            // does not parse gives 0.
            ushort.TryParse(line, out nPages);
            return docInfo;
        }

        /// <summary>
        /// Read History-File 
        /// </summary>
        private DocInfo ReadHistoryFile(string sDocFilename, uint AccessKey, int Version, bool bAdd, CheckerLog Log)
        {
            // Looks through iPhoneHistory.txt for IndexData entries of AccessKey, checks version
            // numbers on later updates, and with bAdd rebuilds the first Add entry into a new
            // database row and document file. The file is read again on every call.
            DocInfo docInfo = new DocInfo();
            StringReader reader = new StringReader(File.ReadAllText(Path.Combine(App.databaseManager.GetAppPath(), "Repair\\iPhoneHistory.txt"), Encoding.UTF8));
            string line = reader.ReadLine();
            // Update entries on or before this cutoff are not checked for their version.
            DateTime dtUmstellung = new DateTime(2022, 12, 14); //DS-Version Einführung 0003
            int iPrevDSVersion = 0;

            // Reading stops at the end of the text and also at the first empty line, so entries
            // after an empty line are never seen.
            while (!string.IsNullOrEmpty(line))
            {
                string[] Details = line.Split('\t');
                // Expected tab-separated layout: [1] timestamp, [3] "IndexData", [4] "Update" or
                // "Add", [5] access key, [6] details; shorter lines are skipped.
                if (Details.Length > 6 && Details[3].Equals("IndexData"))
                {
                    uint nAccesskey = 0;
                    uint.TryParse(Details[5], out nAccesskey);
                    if (nAccesskey == AccessKey)
                    {
                        DateTime dt = new DateTime();
                        DateTime.TryParse(Details[1], out dt);

                        // Each matching entry overwrites the dates, so if no Add is used the last
                        // matching entry's timestamp is returned.
                        docInfo.AblageDateTime = dt;
                        docInfo.Date = dt.Date;

                        if (Details[4].Equals("Update"))
                        {
                            if (dt > dtUmstellung)
                            {
                                string sVersion = Details[6];

                                if (!sVersion.StartsWith("Version:"))
                                {
                                    Log.Error(string.Format("Version ungültig: {0}", sVersion));
                                }

                                // Reads the new version after "->" up to the first ";" or to the
                                // end, e.g. "Version:2->3; ..." gives "3".
                                int iStart = sVersion.IndexOf("->");
                                iStart += 2;

                                int iEnd = sVersion.IndexOf(";");
                                string sVal = "";
                                if (iEnd == -1)
                                {
                                    sVal = sVersion.Substring(iStart);
                                }
                                else
                                {
                                    sVal = sVersion.Substring(iStart, iEnd - iStart);
                                }
                                int.TryParse(sVal, out iPrevDSVersion);

                                Log.Info("UPDATE: " + line);

                                // A version mismatch is only logged, and the scan goes on.
                                if (iPrevDSVersion != Version)
                                {
                                    Log.Error(string.Format("{0} Version {1} ungültig. Erwartet:{2} ", sDocFilename, iPrevDSVersion, Version));
                                }
                            }
                            else
                            {
                                //uralte updates nicht beachten
                            }
                        }
                        else if (Details[4].Equals("Add"))
                        {
                            if (bAdd)
                            {
                                string[] DocDetails = Details[6].Split(':');

                                Log.Info("ADD: " + line);
                                ushort iPages = 0;
                                // The details field is parsed by ReadDocinfo, and the key and
                                // timestamp from this entry are put on the result.
                                docInfo = ReadDocinfo(Details[6], out iPages);
                                docInfo.AccessKey = nAccesskey;
                                docInfo.AblageDateTime = dt;
                                docInfo.Date = dt.Date;

                                // The page count from the details is passed to AddDBRow; a result
                                // of 0 is logged as a failure.
                                int iDocKey = App.databaseManager.AddDBRow(docInfo.AccessKeyPartner, docInfo.Date, (ushort)docInfo.DocType, docInfo.Betrag, docInfo.bSteuerRelevant ? (byte)1 : (byte)0,
                                    docInfo.Bezeichnung, docInfo.Tags, 0, iPages, docInfo.AblageDateTime, 0);
                                if (iDocKey == 0)
                                {
                                    Log.Error(string.Format("AddDBRow failed"));
                                }

                                string sDocFilename2 = App.databaseManager.GetDocFilename((uint)iDocKey);
                                if (string.IsNullOrEmpty(sDocFilename2))
                                {
                                    Log.Error(string.Format("GetDocFilename failed Filename:{0}->{1}", sDocFilename, sDocFilename2));
                                }
                                else
                                {
                                    string sDocFile = Path.Combine(App.databaseManager.GetAppPath() + "\\dokumentes", sDocFilename);
                                    string sDocFile2 = Path.Combine(App.databaseManager.GetAppPath() + "\\dokumentes", sDocFilename2);
                                    // Copies the document under the file name of the new row;
                                    // File.Copy without overwrite throws if that target already
                                    // exists.
                                    File.Copy(sDocFile, sDocFile2);
                                    Log.Info(string.Format("Filename:{0}->{1}", sDocFilename, sDocFilename2));
                                }

                                // Returns at the first Add entry used, so later lines for the same
                                // key are not read.
                                return docInfo;
                            }
                        }
                        else
                        {
                            Log.Info("unknown Type: " + line);
                        }
                    }
                }
                line = reader.ReadLine();
            }

            return docInfo;
        }
        /// <summary>
        /// Restores index rows for the files listed in NichtErwarteteDateien.txt and writes the
        /// steps to RestoreData.TXT in the application path. Any exception ends the whole run,
        /// still writes the log, and returns false.
        /// </summary>
        private bool ReadNichtErwarteteDateien()
        {
            string FileName = Path.Combine(App.databaseManager.GetAppPath(), "Repair\\NichtErwarteteDateien.txt");
            string LogFile = Path.Combine(App.databaseManager.GetAppPath(), "RestoreData.TXT");
            CheckerLog Log = new CheckerLog(string.IsNullOrEmpty(LogFile));

            try
            {
                StringReader reader = new StringReader(File.ReadAllText(FileName, Encoding.Default));
                string line = reader.ReadLine();
                while (!string.IsNullOrEmpty(line))
                {
                    //Datei	e55eab602507cf7a8edf295d77b509083006423d_4_A12E3A824F557B7A_6393EB2409801_2_3,HxBtxE_R
                    string[] Details = line.Split('\t');
                    // Lines with four or fewer tab-separated fields are skipped; only the first
                    // field, the file name, is used.
                    if (Details.Length > 3)
                    {
                        //A12E3A824F557B7A_6393EB2409801_2_3,HxBtxE_R
                        string sFilenameWithoutExtension = Path.GetFileNameWithoutExtension(Details[0]);
                        string[] names = sFilenameWithoutExtension.Split('_');
                        int Pages = -1;

                        DocInfo rowData = new DocInfo();
                        // The name without extension must have at least four "_" parts, e.g.
                        // "1A2B_x_y_4.DAT" gives access key 0x1A2B = 6699 and history version 4.
                        if (names.Length > 3)
                        {
                            string sFileVersion = names[1];
                            int.TryParse(names[3], out Pages);

                            //check if AccessKey
                            uint nAccesskey = uint.Parse(names[0], System.Globalization.NumberStyles.HexNumber);

                            // uint.Parse and int.Parse throw on a part that is not a number, which
                            // ends the whole loop through the catch below.
                            DocInfo docInfo = App.databaseManager.GetRow(nAccesskey);

                            //additional info if addrow necessary of file
                            int HistoryVersion = int.Parse(names[3]);

                            // An AccessKey of 0 from GetRow means the database has no row for this
                            // key, so ReadHistoryFile is allowed to add one.
                            if (docInfo.AccessKey == 0)
                            {
                                Log.Info("ADDROW:" + sFilenameWithoutExtension);
                            }

                            rowData = ReadHistoryFile(Details[0], nAccesskey, HistoryVersion, docInfo.AccessKey == 0, Log);

                            // Neither the database nor the history supplied a row, so a
                            // placeholder row is added with a marker description and a page count
                            // of 1.
                            if (rowData.AccessKey == 0 && docInfo.AccessKey == 0)
                            {
                                Log.Info("NO_INDEX:" + sFilenameWithoutExtension);
                                // No history entry set a timestamp, so the row gets the current
                                // time and the default document type.
                                if (rowData.AblageDateTime == DateTime.MinValue)
                                {
                                    rowData.AblageDateTime = DateTime.Now;
                                    rowData.Date = rowData.AblageDateTime.Date;

                                    rowData.DocType = (ushort)App.DocType.DefaultID;
                                }

                                int iDocKey = App.databaseManager.AddDBRow(rowData.AccessKeyPartner, rowData.Date, (ushort)rowData.DocType, rowData.Betrag, rowData.bSteuerRelevant ? (byte)1 : (byte)0,
                    "**** NICHT GEFUNDEN ****", rowData.Tags, 0, 1, rowData.AblageDateTime, 0);
                                if (iDocKey == 0)
                                {
                                    Log.Error(string.Format("AddDBRow failed"));
                                }

                                string sDocFilename2 = App.databaseManager.GetDocFilename((uint)iDocKey);
                                if (string.IsNullOrEmpty(sDocFilename2))
                                {
                                    Log.Error(string.Format("GetDocFilename failed Filename:{0}->{1}", Details[0], sDocFilename2));
                                }
                                else
                                {
                                    string sDocFile = Path.Combine(App.databaseManager.GetAppPath() + "\\dokumentes", Details[0]);
                                    string sDocFile2 = Path.Combine(App.databaseManager.GetAppPath() + "\\dokumentes", sDocFilename2);
                                    // The listed file is copied under the placeholder row's file
                                    // name; this throws if the target exists, which ends the run.
                                    File.Copy(sDocFile, sDocFile2);
                                    Log.Info(string.Format("Filename:{0}->{1}", Details[0], sDocFilename2));
                                }
                            }
                        }
                    }

                    line = reader.ReadLine();
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("ReadNichtErwarteteDateien", ex);
                Log.WriteToFile(LogFile);
                AlertHandler.ShowInfo("Restore failed: " + LogFile);
                return false;
            }

            // The log is written on both paths so RestoreData.TXT always shows how far the run
            // got.
            Log.WriteToFile(LogFile);
            AlertHandler.ShowInfo("Restore: " + LogFile);
            return true;
        }


        private async void SynMissing_Click(object sender, RoutedEventArgs e)
        {
            // The repair log goes to the application path, not BasePath, so ShowFinischButtons is
            // not called and the file is only named in the message.
            string FileName = Path.Combine(App.databaseManager.GetAppPath(), "CheckRepairData.TXT");
            string sResult = "Logfile: " + FileName;

            if (await AlertHandler.Question("Sind Sie sich sicher, dass Sie automatische Reparaturen durchführen möchten?", "Nein", "Ja") != 1)
            {
                return;
            }

            Tracer.Info("Konsistenz_Click " + FileName);

            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
                {
                    App.databaseManager.PauseWorkerCloud();
                    System.Threading.Thread.Sleep(2000);
                }

                await Task.Run(async () =>
                {
                    // NoCloudUpload mode; the pause-and-resume pattern around it matches
                    // Konsistenz_Click.
                    await App.databaseManager.CheckStartup(FileName, 2, RepairMode.NoCloudUpload);
                });
            }
            catch (Exception ex)
            {
                Tracer.LogException("SynMissing_Click " + FileName, ex);
                sResult = "Die Reparatur ist fehlgeschlagen: " + ex.Message;
            }

            if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
            {
                App.databaseManager.ContinueWorkerCloud();
            }

            Mouse.OverrideCursor = null;
            AlertHandler.ShowInfo(sResult);
        }

        /// <summary>
        /// Same flow as SynMissing_Click but uses RepairMode.Full and its own log file,
        /// CheckRepairFullData.TXT.
        /// </summary>
        private async void SynMissingUpload_Click(object sender, RoutedEventArgs e)
        {
            string FileName = Path.Combine(App.databaseManager.GetAppPath(), "CheckRepairFullData.TXT");
            string sResult = "Logfile: " + FileName;

            if (await AlertHandler.Question("Sind Sie sich sicher, dass Sie automatische Reparaturen durchführen möchten?", "Nein", "Ja") != 1)
            {
                return;
            }

            Tracer.Info("Konsistenz_Click " + FileName);

            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
                {
                    App.databaseManager.PauseWorkerCloud();
                    System.Threading.Thread.Sleep(2000);
                }

                await Task.Run(async () =>
                {
                    await App.databaseManager.CheckStartup(FileName, 2, RepairMode.Full);
                });
            }
            catch (Exception ex)
            {
                Tracer.LogException("SynMissingUpload_Click " + FileName, ex);
                sResult = "Die Reparatur ist fehlgeschlagen: " + ex.Message;
            }

            if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
            {
                App.databaseManager.ContinueWorkerCloud();
            }

            Mouse.OverrideCursor = null;
            AlertHandler.ShowInfo(sResult);
        }

        private void UpdateProgress(object sender, string message)
        {
            // The event can be raised from the thread-pool thread running CheckStartup, so the
            // text is set through the dispatcher. Invoke blocks the caller until the UI thread has
            // done it.
            this.Dispatcher.Invoke(() =>
            {
                lbStatus.Text = message;
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on load and removed on unload, so the database manager does not call into
            // a window that is already closed.
            App.databaseManager.UpdateSupportRepairProgress += UpdateProgress;

        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            App.databaseManager.UpdateSupportRepairProgress -= UpdateProgress;

        }
    }
}
