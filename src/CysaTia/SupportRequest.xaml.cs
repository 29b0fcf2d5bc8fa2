/*
 * Window that collects diagnostic files for a support request and hands them to MAPIMail as a mail
 * to support. The send handler can first run a cloud consistency check. It then copies the chosen
 * files to the temp folder and records each one in AttachmentFiles and in the newline-separated
 * Files text, which is shown as a fallback. Closing deletes those temp attachments and, if the
 * constructor asked for it, shuts the application down. ReadDocinfo parses one semicolon-separated
 * document description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CysaTia.Classes;
using Microsoft.AppCenter;

namespace CysaTia
{
    // <summary>
    // Interaction logic for supportRequest.xaml
    // </summary>
    public partial class SupportRequest
    {
        bool killAfter = false;

        // <summary>
        // Constructor
        // </summary>
        public SupportRequest(bool KillAfter = false)
        {
            InitializeComponent();
            killAfter = KillAfter;
            Closing += SupportRequest_Closing;
        }

        string Files = "";

        private async void CloudKonsistenz()
        {
        }

        private void CopyToTemp(string FilePath, bool CheckExists = false)
        {
            // With CheckExists set, a missing source is skipped silently. Without it, the copy is
            // attempted anyway and a failure is only logged.
            if(CheckExists&&System.IO.File.Exists(FilePath)==false)
            {
                return;
            }

            // The copy keeps only the file name, so sources with the same name from different
            // folders overwrite each other in the temp folder.
            string FileName = System.IO.Path.GetFileName(FilePath);
            string TempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), FileName);
            try { System.IO.File.Copy(FilePath, TempFile, true); }
            catch(Exception ex)
            {
                LibFunctions.Tracer.LogException("CopyToTemp ", ex);
            }
            // The temp path is recorded even when the copy failed, so it still appears in the
            // attachment list and in the status text.
            AttachmentFiles.Add(TempFile);
            if(string.IsNullOrEmpty(Files)==false)
            { Files+="\n"; }
            Files+=TempFile;
        }

        /// <summary>
        /// Stays null until the first send, which is why Closing tests it before cleanup.
        /// </summary>
        List<string> AttachmentFiles;

        private async void SupportRequest_Closing(object sender, CancelEventArgs e)
        {
            //delete Temp files
            string TempPath = System.IO.Path.GetTempPath();
            // GetTempPath ends with a backslash while GetDirectoryName does not, so the trailing
            // separator is removed before the two are compared.
            TempPath=TempPath.TrimEnd('\\');
            if(AttachmentFiles!=null)
            {
                foreach(string Atfile in AttachmentFiles)
                {
                    // Only files lying directly in the temp folder are deleted; a history
                    // attachment stored elsewhere is left in place.
                    if(System.IO.Path.GetDirectoryName(Atfile).Equals(TempPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { System.IO.File.Delete(Atfile); }
                        catch(Exception ex)
                        {
                            LibFunctions.Tracer.LogException("SupportRequest_Closing Delete Tempfile "+Atfile, ex);
                        }
                    }
                }
            }
            if(killAfter)
            {
                App.shutdownApp();
            }

        }

        private async void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void AnfrageSenden_Click(object sender, RoutedEventArgs e)
        {
            // The send button is never shown again, so each window sends at most one request.
            btnAnfrageSenden.Visibility=Visibility.Hidden;
            AttachmentFiles = new List<string>();
            Files = "";

            bool bHistorie = (CheckboxHistory.IsChecked.HasValue ? CheckboxHistory.IsChecked.Value : false);
            string CloudCheckFile = "";

            bool bCloud = (CheckboxCloud.IsChecked.HasValue ? CheckboxCloud.IsChecked.Value : false);
            if(bCloud)
            {
                CloudCheckFile = System.IO.Path.Combine(App.databaseManager.GetAppPath(), "CheckData.TXT");
                LibFunctions.Tracer.Info("Cloud Konsistenz"+CloudCheckFile);

                Mouse.OverrideCursor=Cursors.Wait;
                try
                {
                    // With an active cloud provider, the cloud worker is paused and the thread
                    // waits two seconds before the check. The worker is resumed below even if the
                    // check throws, because the exception is only logged.
                    if(App.databaseManager.AktCloudProvider.Type!=LibFunctions.CloudProvider.ProviderTypes.NoCloud)
                    {
                        App.databaseManager.PauseWorkerCloud();
                        System.Threading.Thread.Sleep(2000);
                    }
                    // CheckStartup gets CloudCheckFile and RepairMode.no and runs on a thread-pool
                    // thread, keeping the window responsive. The file is attached later only if it
                    // exists.
                    await Task.Run(async () =>
                    {
                        await App.databaseManager.CheckStartup(CloudCheckFile, 2, LibFunctions.DatabaseManager.RepairMode.no);
                    });
                }
                catch(Exception ex)
                {
                    LibFunctions.Tracer.LogException("AnfrageSenden_Click Cloud Konsistenz", ex);
                }
                if(App.databaseManager.AktCloudProvider.Type!=LibFunctions.CloudProvider.ProviderTypes.NoCloud)
                {
                    App.databaseManager.ContinueWorkerCloud();
                }
                Mouse.OverrideCursor=null;
            }
            bool bDatabase = (CheckboxDatenbank.IsChecked.HasValue ? CheckboxDatenbank.IsChecked.Value : false);

            string HistoryFile = "";

            Mouse.OverrideCursor=Cursors.Wait;
            Vellaza.AppCenterManager.TrackEvent("SendTraceViaMail");

            MAPIMail mApi = new MAPIMail();

            // Attachments are gathered in this order: history, cloud check file, database and its
            // backup, then the trace. Only the backup and the check file are checked for existence
            // first.
            if(bHistorie)
            {
                HistoryFile = App.AddHistoryAttachment();
                if(string.IsNullOrEmpty(HistoryFile)==false)
                {
                    if(string.IsNullOrEmpty(Files)==false)
                    { Files+="\n"; }
                    Files+=HistoryFile;
                    AttachmentFiles.Add(HistoryFile);
                }
            }
            if(bCloud)
            {
                CopyToTemp(CloudCheckFile, true);
            }
            if(bDatabase)
            {
                CopyToTemp(App.databaseManager.GetDataPath()+"/database/MainDB.dat");
                CopyToTemp(App.databaseManager.GetDataPath()+"/database/MainDB.dat.bak", true);
            }
            CopyToTemp(App.databaseManager.GetDataPath()+"/Trace.txt");
            mApi.Send("Vellaza Trace", "", "", "support@helpdesk.example", AttachmentFiles);
            // Lists every collected path so the user can attach the files by hand if no mail
            // window appeared.
            lbStatus.Text=@"Sollte keine Mail geöffnet worden sein, senden Sie bitte die folgenden Dateien per Mail an support@helpdesk.example"+"\n\n"+Files;
            Mouse.OverrideCursor=null;
            btnAnfrageClose.Visibility=Visibility.Visible;

        }

        /// <summary>
        /// Strips token from the start of line when token is non-empty. Then value gets the text up
        /// to endtoken and line keeps the text after it. Example: "Version:3; Datum:x; DocType:5"
        /// with token "Version:" and endtoken "; Datum:" gives value "3" and line "x; DocType:5".
        /// Returns false with value empty if either token is missing.
        /// </summary>
        bool StartWithRemove(ref string line, string token, string endtoken, out string value)
        {
            value="";
            if(token.Length>0)
            {
                if(line.StartsWith(token)==false)
                {
                    return false;
                }
                line=line.Substring(token.Length);
            }
            int nPos = line.IndexOf(endtoken);
            if(nPos<0)
            {
                return false;
            }
            value=line.Substring(0, nPos);
            line=line.Substring(endtoken.Length+nPos);
            return true;
        }

        /// <summary>
        /// Reads the fields in a fixed order, each one ending where the next label begins, and
        /// returns null as soon as a label is missing. Version and date are read and discarded. A
        /// non-zero integer before "; Betrag:" sets bSteuerRelevant. The value before "; Pages:" is
        /// in hundredths, so 1250 becomes 12.5. The rest of the line becomes nPages, and numbers
        /// that fail to parse stay zero.
        /// </summary>
        LibFunctions.DocInfo ReadDocinfo(string line, out ushort nPages)
        {
            nPages=0;
            LibFunctions.DocInfo docinfo = new LibFunctions.DocInfo();
            string value = "";
            if(StartWithRemove(ref line, "Version:", "; Datum:", out value)==false)
            {
                return null;
            }
            string date = "";
            if(StartWithRemove(ref line, "", "; DocType:", out date)==false)
            {
                return null;
            }
            string DoctypeStr = "";
            if(StartWithRemove(ref line, "", "; Bezeichnung:", out DoctypeStr)==false)
            {
                return null;
            }
            int.TryParse(DoctypeStr, out docinfo.DocType);
            if(StartWithRemove(ref line, "", "; Partner:", out docinfo.Bezeichnung)==false)
            {
                return null;
            }
            string PartnerStr = "";
            if(StartWithRemove(ref line, "", "; Tags:", out PartnerStr)==false)
            {
                return null;
            }
            uint.TryParse(PartnerStr, out docinfo.AccessKeyPartner);

            if(StartWithRemove(ref line, "", "; Steuer:", out docinfo.Tags)==false)
            {
                return null;
            }
            string BetragStr = "";
            if(StartWithRemove(ref line, "", "; Betrag:", out BetragStr)==false)
            {
                return null;
            }
            int nSteuer = 0;
            int.TryParse(BetragStr, out nSteuer);
            if(nSteuer!=0)
            {
                docinfo.bSteuerRelevant=true;
            }
            string PagesStr = "";
            if(StartWithRemove(ref line, "", "; Pages:", out PagesStr)==false)
            {
                return null;
            }
            double.TryParse(PagesStr, out docinfo.Betrag);
            docinfo.Betrag=docinfo.Betrag/100;

            ushort.TryParse(line, out nPages);

            return (docinfo);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the window's thread, so the handler also works when
        /// the event is raised from a worker thread.
        /// </summary>
        private void UpdateProgress(object sender, string message)
        {
            // Ensure we update the UI on the main thread
            this.Dispatcher.Invoke(() =>
            {
                lbStatus.Text=message;  // Update the textbox with the new progress message
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App.databaseManager.UpdateSupportRepairProgress+=UpdateProgress;

        }

        /// <summary>
        /// Unsubscribing keeps the database manager from holding this window and updating it after
        /// it is unloaded.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            App.databaseManager.UpdateSupportRepairProgress-=UpdateProgress;
        }
    }
}
