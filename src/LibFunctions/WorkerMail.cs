/*
 * Pulls PDF attachments out of mails in an IMAP folder, writes each to the temp directory, loads
 * it through App.imageManager and queues it with App.databaseManager, then deletes the mail or
 * marks it read. WorkerMail repeats this in a loop until told to stop, reconnecting after any
 * exception and pausing about 15 seconds between passes. EmailFetcher does a single pass with the
 * account read from the database. Per mail both call FetchNext, FetchStruct, then FetchNextPDF,
 * GetPDFData and AttachmentFilename in that order. Both keep a step counter that the exception log
 * reports, so a failure can be placed between fetching, saving, loading and queueing.
 */
using CysaTia;
using System;
using System.IO;
using System.Threading;

namespace LibFunctions
{

    public class MailConfigData
    {
        public enum MailSystem { Outlook, GMail, GmxMail };
        public MailSystem mailSystem { get; set; }
        public string UrlMailserver { get; set; }
        public string Postfach { get; set; }
        public string Password { get; set; }
        public string Folder { get; set; }
        /// <summary>
        /// When true a processed mail is deleted from the server, otherwise it is only marked as
        /// read.
        /// </summary>
        public bool bDelete { get; set; }

    }

  
    /// <summary>
    /// DoWork blocks the calling thread until the inherited _shouldState becomes shouldStop.
    /// </summary>
    public class WorkerMail : WorkerBase {
    
        MailConfigData _MailConfigData;
        public WorkerMail(MailConfigData mailConfigData)
        {
            _MailConfigData = mailConfigData;  
            Tracer.Info("WorkerMail Constructor");
        }
        

        /// <summary>
        /// The inherited _isRunning flag guards against a second run: a call while one is active
        /// only logs an error and returns.
        /// </summary>
        public void DoWork()
        {
            if (_isRunning) {
                Tracer.Error( "FATAL ERROR WorkerMail läuft bereits");
                return;
            }
            Tracer.Info("WorkerMail DoWork");
            // The server comes from the stored configuration as "host" or "host:port" (IMAP over
            // TLS, port 993 by default).
            string[] aServer = _MailConfigData.UrlMailserver.Split(':');
            MailClient mailClient = new MailClient(MailClient.MODE.IMAP, aServer[0], aServer.Length > 1 && int.TryParse(aServer[1], out int nPort) ? nPort : 993,
           _MailConfigData.Postfach, _MailConfigData.Password);
            _isRunning = true ;
            // Starts true so the first pass connects; it stays false while the connection works
            // and is set true again after an exception so the next pass reconnects.
            bool bConnect = true ;
            while(_shouldState != WorkerBase.ThreadShouldState.shouldStop)
            {
                bool ok = true ;//verbindung ok ? 
                int step = 0;
                try
                {
                    if(bConnect) {
                        ok = mailClient.Connect();
                    }
                    if (ok)
                    {
                        bConnect = false ;
                        // The folder is opened again on every pass, even when the connection is
                        // kept.
                        ok = mailClient.OpenFolder(_MailConfigData.Folder);
                    }
                    // The stop request is checked between mails, so a stop ends the loop once the
                    // current mail is finished.
                    while (ok && _shouldState != WorkerBase.ThreadShouldState.shouldStop && mailClient.FetchNext(MailClient.FetchDataType.Header))
                    {
                        step = 1;
                        // Numbers the attachments of one mail from 1, so two attachments with the
                        // same name get different files, e.g. 1_invoice.pdf and 2_invoice.pdf.
                        int cntPdfFiles = 1;
                        mailClient.FetchStruct();

                        step = 2;
                        while (mailClient.FetchNextPDF())
                        {
                            step = 10;
                            byte[] attachment = mailClient.GetPDFData();

                            step = 11;
                            // Path.GetFileName drops any directory part in the attachment name, so
                            // the file lands in the temp directory; with temp path C:\Temp\, count
                            // 2 and name a.pdf the result is C:\Temp\2_a.pdf.
                            String filename = string.Format("{0}{1}_{2}", Path.GetTempPath(), cntPdfFiles, Path.GetFileName(mailClient.AttachmentFilename()));


                            File.WriteAllBytes(filename, attachment);

                            step = 12;
                            App.imageManager.LoadDocFile(filename, ImageManager.DocFormat.PDF, 1);

                            step = 13;
                            App.databaseManager.AddToQueue();

                            step = 14;
                            cntPdfFiles++;

                        }
                        step = 20;
                        // Only after all its PDFs were loaded and queued is the mail deleted or, if
                        // the configuration keeps mails, marked as read; an exception before this
                        // leaves it unread in the folder, so it is fetched again later.
                        if (_MailConfigData.bDelete)
                            mailClient.DeteteMail();
                        else
                            mailClient.MarkSeen();
                        step = 21;
                    }
                }
                catch (Exception e)
                {
                    // After any exception the session is logged out and bConnect set, so the next
                    // pass starts with a fresh connection.
                    mailClient.Logout();
                    bConnect = true;
                    Tracer.LogException(
                        string.Format("FetchEmailAttachments Exception at:{0}", step), e);
                }
           
                // Waits up to 150 × 100 ms = 15 s before the next pass, checking the stop request
                // every 100 ms so a stop takes effect within about 0.1 s.
                for ( int i =0; i < 150  && _shouldState != WorkerBase.ThreadShouldState.shouldStop; i++)
                {
                    Thread.Sleep(100);
                }
            }
     
            // Clearing _isRunning at the end lets DoWork be called again later.
            mailClient.Logout();
            bConnect = true;
            _isRunning = false;
            Tracer.Info("WorkerMail DoWork Exit");

        }

    }
    /// <summary>
    /// Runs one fetch pass per call, with no loop, stop check or reconnect.
    /// </summary>
    public class EmailFetcher
    {

        public EmailFetcher() {
           
        }
        public void FetchEmailAttachments()
        {
            // Server ("host" or "host:port"), mailbox, password, folder and bDelete come from the
            // stored mail account, as for WorkerMail; without one there is nothing to fetch.
            if (!App.databaseManager.ReadMailConfigData(out MailConfigData mailConfigData) || string.IsNullOrEmpty(mailConfigData.UrlMailserver))
            {
                Tracer.Error("FetchEmailAttachments kein E-Mail Konto gespeichert");
                return;
            }
            string[] aServer = mailConfigData.UrlMailserver.Split(':');
            MailClient mailClient = new MailClient(MailClient.MODE.IMAP, aServer[0], aServer.Length > 1 && int.TryParse(aServer[1], out int nPort) ? nPort : 993,
           mailConfigData.Postfach, mailConfigData.Password);
          // A failed connect or folder open skips fetching and prints the client's last error code
          // and message to the console rather than to the trace.
          bool ok = mailClient.Connect();
            if (ok)
            {
                ok = mailClient.OpenFolder(mailConfigData.Folder);
            }

            if (ok)
            {
                int step =0;
                try
                {
                    // An exception here ends the whole pass: the current mail is neither deleted
                    // nor marked, and later mails wait for a future call.
                    while (mailClient.FetchNext(MailClient.FetchDataType.Header))
                    {
                        step=1;
                        int cntPdfFiles = 1;
                        mailClient.FetchStruct();

                        step=2;
                        while (mailClient.FetchNextPDF())
                        {
                            step=10;
                            byte[] attachment = mailClient.GetPDFData();

                            step=11;
                            String filename = string.Format("{0}{1}_{2}", Path.GetTempPath(),cntPdfFiles, Path.GetFileName(mailClient.AttachmentFilename()) );


                            File.WriteAllBytes(filename, attachment);

                            step=12;
                            App.imageManager.LoadDocFile(filename, ImageManager.DocFormat.PDF, 1);

                            step=13;
                            App.databaseManager.AddToQueue();

                            step=14;
                            cntPdfFiles++;

                        }
                        step=20;
                        if (mailConfigData.bDelete)
                            mailClient.DeteteMail();
                        else
                            mailClient.MarkSeen();
                        step=21;
                    }
                }
                catch(Exception e )
                {
                    Tracer.LogException(
                        string.Format("FetchEmailAttachments Exception at:{0}", step), e);
                }
            }
            else
            {
                System.Console.WriteLine(string.Format("ErrorCode: {0} Message: {1}",
                    mailClient.LastErrorCode, mailClient.LastError));
            }

        }



    }
}
