/*
 * MailClient reads mail over POP3 or IMAP on a TLS stream. Connect opens the TCP link with up to
 * five tries, checks the server greeting and logs in. OpenFolder then lists the messages and sets
 * a counter, and each FetchNext takes the entry at the top of that counter, counts it down and
 * records the message UID that FetchStruct, FetchAttachment, MarkSeen and DeteteMail reuse.
 * FetchStruct parses the IMAP body structure into an attachment list, which FetchNextPDF,
 * GetPDFData and AttachmentFilename walk. Every command goes through WriteCommand, which checks
 * only the first reply line; the shared sLastLine and bEOS fields let callers read the rest with
 * ReadResponceLine up to the tagged completion line. Failures return false and leave a message in
 * LastError and a code in LastErrorCode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Security;
using System.IO;
using System.Net.Sockets;

namespace LibFunctions
{
    /// <summary>
    /// One instance holds one connection together with its reply-reading state (sLastLine, bEOS,
    /// the current tag). Each command therefore expects the previous reply to have been read to its
    /// end, so calls on an instance run one after another.
    /// </summary>
    public class MailClient
    {
        /// <summary>
        /// Alle Mailhere Fehlercodes sind <= 100000 
        /// Sonst sind es Anwendungsfehlercodes
        /// </summary>
        public class ErrorCode
        {
            /// <summary>
            /// LastErrorCode holds either one of these constants or a raw POP3ErrorCodes or
            /// IMAPErrorCodes value. The two enums share small numbers (AUTH and REFERRAL are both
            /// 1), so the mode is needed to read such a code.
            /// </summary>
            public const int BAD_COMMAND = 1000;
            public const int USERNAME_NOT_VALID = 2000;
            public const int PASSWORD_NOT_VALID = 3000;
            public const int NO_EMAILS_FOUND = 4000;
            public const int FAILED_TO_OPEN_EMAIL = 5000;
            public const int LOGIN_FAILED = 6000;
            public const int UNKNOWN_ERROR = 7000;
            /// <summary>
            /// Set by Connect when every TCP try fails, and by IsConnectValid for a greeting that
            /// is not OK.
            /// </summary>
            public const int TCP_CONNECT_ERROR = 8000;

            /// <summary>
            /// ALLE POP3-Fehlertypen sind Serverfehler
            /// </summary>
            public enum POP3ErrorCodes
            {
                //system errors
                SYS = 0
              , AUTH = 1
              , AUTH_RESP_CODE = 2
            }

            /// <summary>
            /// ALLE IMAP-Fehlertypen sind Serverfehler
            /// </summary>
            public enum IMAPErrorCodes
            {
                // IMAP Error codes
                NEWNAME = 0
                , REFERRAL = 1
                , ALERT = 2
                , BADCHARSET = 3
                , PARSE = 4
                , PERMANENTFLAGS = 5
                , READ_ONLY = 6
                , READ_WRITE = 7
                , TRYCREATE = 8
                , UIDNEXT = 9
                , UIDVALIDITY = 10
                , UNSEEN = 11
                , UNKNOWN_CTE = 12
                , UIDNOTSTICKY = 13
                , APPENDUID = 14
                , COPYUID = 15
                , URLMECH = 16
                , TOOBIG = 17
                , BADURL = 18
                , HIGHESTMODSEQ = 19
                , NOMODSEQ = 20
                , MODIFIED = 21
                , COMPRESSIONACTIVE = 22
                , CLOSED = 23
                , NOTSAVED = 24
                , BADCOMPARATOR = 25
                , ANNOTATE = 26
                , ANNOTATIONS = 27
                , TEMPFAIL = 28
                , MAXCONVERTMESSAGES = 29
                , MAXCONVERTPARTS = 30
                , NOUPDATE = 31
                , METADATA = 32
                , NOTIFICATIONOVERFLOW = 33
                , BADEVENT = 34
                , UNDEFINED_FILTER = 35
                , UNAVAILABLE = 36
                , AUTHENTICATIONFAILED = 37
                , AUTHORIZATIONFAILED = 38
                , EXPIRED = 39
                , PRIVACYREQUIRED = 40
                , CONTACTADMIN = 41
                , NOPERM = 42
                , INUSE = 43
                , EXPUNGEISSUED = 44
                , CORRUPTION = 45
                , SERVERBUG = 46
                , CLIENTBUG = 47
                , CANNOT = 48
                , LIMIT = 49
                , OVERQUOTA = 50
                , ALREADYEXISTS = 51
                , NONEXISTENT = 52
            }

        }

        /// <summary>
        /// One body part found by ReadContextElement in an IMAP body structure.
        /// </summary>
        public class MailAttachement
        {
            /// <summary>
            /// Value of the first parameter pair in the part's parameter list, for example a.pdf
            /// for ("NAME" "a.pdf") but UTF-8 for ("CHARSET" "UTF-8"). Null when no list follows
            /// the subtype.
            /// </summary>
            public string Filename;
            /// <summary>
            /// Subtype with its quotes trimmed, for example PDF for "APPLICATION" "PDF".
            /// FetchNextPDF compares it without regard to case.
            /// </summary>
            public string Type;
            /// <summary>
            /// Part number built from the position in the structure, such as 1 or 2.
            /// FetchAttachment sends it as the section in BODY.PEEK[...].
            /// </summary>
            public string ContextIndex;
        }

        /// <summary>
        /// Chooses the item list that FetchNext asks for. Only the IMAP branch reads it.
        /// </summary>
        public enum FetchDataType
        {
            Header = 0,
            BodyStruct = 1,
            Body = 2,
            UID = 3
        }

        /// <summary>
        /// Decides whether commands carry a tag and how WriteCommand and ReadResponceLine judge
        /// replies.
        /// </summary>
        public enum MODE
        {
            POP3 = 0,
            IMAP = 1
        }

        /// <summary>
        /// Values stored through the enError overload of SetLastError. In this class only Timeout,
        /// UngueltigeDaten and NoDataFound are set. Their numbers overlap the IMAP enum values.
        /// </summary>
        public enum enError
        {
            NoError = 0,
            NoCloudClient = 1,
            NoInternetConnect = 2,
            CloudNewInstalled = 3,
            ServerNichtErreichbar = 4,
            UngueltigeDaten = 5,
            NoDataFound = 6,
            DataDuplicate = 7,
            UserAbbruchRegistrierung = 8,
            UnknownException = 9,
            UnknownReturn = 10,
            NoSpace = 11,
            Unauthorized = 12,
            Timeout = 13
        }

        #region Protected and Private Members

        /// <summary>
        /// Only sizes the first _Buffer. WriteCommand replaces _Buffer with the encoded command, so
        /// later lengths follow the command text.
        /// </summary>
        private const int BUFFER_SIZE = 1024;

        private string _Server;
        private int _Port;
        private string _User;
        private string _Password;
        /// <summary>
        /// Created in Connect over _SslStream and closed and nulled in Logout. Every reply line,
        /// including the greeting, is read through it, while commands are written to _SslStream
        /// directly.
        /// </summary>
        private StreamReader _StreamReader;
        private SslStream _SslStream;
        /// <summary>
        /// ASCII encoding: characters outside ASCII in a command, for example in a password, are
        /// sent as '?'.
        /// </summary>
        private System.Text.ASCIIEncoding _Encoding;
        private MODE _MODE;
        byte[] _Buffer = new Byte[BUFFER_SIZE];
        private string _LastError;
        private int _LastErrorCode;
        /// <summary>
        /// Counter behind the IMAP tags. MakeSequence raises it for every command, POP3 commands
        /// included.
        /// </summary>
        private int _LastSequenceNr;
        private StringBuilder mailContent = new StringBuilder();

        /// <summary>
        /// Raw POP3 LIST lines of the form "number size", appended by OpenFolder. The POP3 fetches
        /// use the first field.
        /// </summary>
        private List<string> _aMails;
        /// <summary>
        /// Anzahl der Mails
        /// </summary>
        private int _MailsCount;

        /// <summary>
        /// Letzte gelesene Zeile
        /// </summary>
        private string sLastLine;
        /// <summary>
        /// Secquenz der letzten gesendeten Zeile
        /// </summary>
        private string sAktSequence;
        /// <summary>
        /// UID of the message taken by the last FetchNext, or "0" while none was found. DeteteMail,
        /// MarkSeen, FetchStruct and FetchAttachment put it into their UID commands.
        /// </summary>
        protected string sAktUID;
        /// <summary>
        /// Body-structure text starting right after "BODY " in the reply, with the following reply
        /// lines joined on without separators.
        /// </summary>
        private string sContentStruct;                                           // Placeholder to read Attachment list from server
        private List<MailAttachement> listMailAttachements = new List<MailAttachement>();
        /// <summary>
        /// Cursor into sContentStruct shared by the recursive ReadContextElement calls; each call
        /// leaves it where the caller continues.
        /// </summary>
        private int AktOffset;                                                   // Placeholder to current char in ContentStruct
        private int AktMailUID;
        /// <summary>
        /// -1 means before the first part; FetchNextPDF moves it on before searching.
        /// </summary>
        private int AktAttachmentIndex = -1;
        /// <summary>
        /// Set by ReadResponceLine on the tagged OK, NO or BAD line and cleared by WriteCommand.
        /// Every read loop stops on it.
        /// </summary>
        private bool bEOS;                                                       // End of Stream Marik for Reply Reader
        /// <summary>
        /// FetchAttachment clears it while base64 data is read so those lines skip the trace, and
        /// sets it again afterwards.
        /// </summary>
        private bool bEnableTrace = true;                                        // Für Debug Log but no tracking of certin command lines
        /// <summary>
        /// UIDs from the last UID SEARCH. FetchNext indexes it with _MailsCount-1, so messages are
        /// taken from the last UID to the first.
        /// </summary>
        private string[] ResultSet;
        #endregion

        /// <summary>
        /// Returns the last error
        /// </summary>
        public string LastError
        {
            get
            {
                // Successful calls never clear this, so it is only meaningful right after a call
                // returned false.
                return this._LastError;
            }
        }

        /// <summary>
        /// Returns the last error Code
        /// </summary>
        public int LastErrorCode
        {
            get
            {
                // Also kept after success, and the string-only SetLastError overload leaves it at
                // the code of an earlier failure.
                return this._LastErrorCode;
            }
        }

        /// <summary>
        /// Constructor mit MODE, URL, Port, Username and Password
        /// </summary>
        /// <param name="Mode"></param>
        /// <param name="sServer"></param>
        /// <param name="nPort"></param>
        /// <param name="sUser"></param>
        /// <param name="sPassword"></param>
        public MailClient(MODE Mode, string sServer, int nPort, string sUser, string sPassword)
        {
            // The mode is fixed for the life of the object; nothing changes it later.
            this._MODE = Mode;
            this._Server = sServer;
            this._Port = nPort;
            this._User = sUser;
            this._Password = sPassword;
            // MakeSequence increments before formatting, so the first tag is A1.
            this._LastSequenceNr = 0;
            // Zero keeps FetchNext returning false until OpenFolder has filled the counter.
            this._MailsCount = 0;
            this._Encoding = new ASCIIEncoding();
            _aMails = new List<string>();
        }

        #region Private Methoden

        /// <summary>
        /// Setzt _LastError und liefert false;
        /// </summary>
        /// <param name="sError"></param>
        /// <returns></returns>
        private bool SetLastError(int ErrorCode, string Format, params object[] args)
        {
            // All overloads return false, so a failure path can end in a single return statement.
            // string.Format fills the placeholders in Format from args.
            this._LastError = string.Format(Format, args);
            this._LastErrorCode = ErrorCode;
            return false;
        }

        /// <summary>
        /// Same as above for enError values, cast to int so they share _LastErrorCode with the
        /// other codes.
        /// </summary>
        private bool SetLastError(enError ErrorCode, string Format, params object[] args)
        {
            this._LastError = string.Format(Format, args);
            this._LastErrorCode = (int)ErrorCode;
            return false;
        }

        /// <summary>
        /// Sets only the message. _LastErrorCode keeps whatever code an earlier failure left.
        /// </summary>
        private bool SetLastError(string Format, params object[] args)
        {
            this._LastError = string.Format(Format, args);
            return false;
        }

        /// <summary>
        /// Sends the command in the buffer to the mail server.
        /// </summary>
        /// <param name="buffer">The buffer to send.</param>
        /// <returns>bool</returns>
        private bool WriteCommand(string Format, params object[] args)
        {
            // Cleared first so the callers' read loops wait for this command's completion line,
            // not for one from the previous command.
            bEOS = false;                                    // Tracking Variable ResponceReader
            sLastLine = "";                                 // Tracking Variable ResponceReader
            // Each call takes a new tag, even in POP3 mode where the tag is not sent.
            sAktSequence = MakeSequence();
            string sCommand = string.Format(Format, args);
            // First word of the command, for example LOGIN for "LOGIN user pw" and UID for "UID
            // FETCH 790 BODY". It picks the fallback error code below and decides whether the
            // trace line is masked.
            string sNOP = sCommand.Split(' ')[0];                                // Command without Parameters for Error handling

            string sCommandLine = sCommand + "\r\n";
            if (this._MODE == MODE.IMAP)
            {
                // IMAP lines carry the tag in front, for example "A7 SELECT INBOX" followed by
                // CRLF.
                sCommandLine = sAktSequence + " " + sCommandLine;
            }
            this._Buffer = this._Encoding.GetBytes(sCommandLine);
            // PASS and LOGIN are traced as "PASS ***" or "LOGIN ***", keeping the password out of
            // the trace.
            string sTraceLine = (sNOP == "PASS" || sNOP == "LOGIN") ? sNOP + " ***\r\n" : sCommandLine;
            Tracer.Info("<< " + sTraceLine);
            this._SslStream.Write(this._Buffer, 0, this._Buffer.Length);
            // Reads only the first reply line. IMAP callers read the rest themselves until bEOS. A
            // tagged NO or BAD (bEOS set) goes on to the error codes below.
            if (!ReadResponceLine() && !bEOS) return false;

            // Only the first reply line is judged here. It was read by ReadResponceLine and is in
            // sLastLine.
            switch (this._MODE)
            {
                case MODE.POP3:
                    // In POP3, any first line that does not start with +OK counts as a failure.
                    if (!sLastLine.StartsWith("+OK"))
                    {
                        // Looks for a bracketed response code. Underscores become hyphens, so
                        // AUTH_RESP_CODE matches [AUTH-RESP-CODE]. The stored code is the enum
                        // value 0 to 2.
                        foreach (var v in Enum.GetValues(typeof(ErrorCode.POP3ErrorCodes)))
                        {
                            if (sLastLine.Contains(string.Format("[{0}]", v.ToString().Replace("_", "-"))))
                                return SetLastError((int)v,sLastLine);
                        }

                        // With no bracketed code, the command name selects the error code. Other
                        // commands store only the message.
                        switch (sNOP)
                        {
                            case "USER":
                                return SetLastError(ErrorCode.USERNAME_NOT_VALID, sLastLine);

                            case "PASS":
                                return SetLastError(ErrorCode.PASSWORD_NOT_VALID, sLastLine);

                            case "LIST":
                                return SetLastError(ErrorCode.NO_EMAILS_FOUND, sLastLine);
                            case "RETR":
                                return SetLastError(ErrorCode.FAILED_TO_OPEN_EMAIL, sLastLine);
                            default:
                                return SetLastError(sLastLine);
                        }
                    }
                    // +OK means success.
                    break;

                case MODE.IMAP:
                    // A tagged OK passes. An untagged first line such as "* 18 FETCH (...)"
                    // matches neither NO nor BAD below, so it also reaches the true result.
                    if (!sLastLine.StartsWith(string.Format("{0} OK", sAktSequence)))
                    {
                        // A tagged NO first checks the reply for an IMAP response code.
                        if (sLastLine.StartsWith(string.Format("{0} NO", sAktSequence)))
                        {
                            foreach (var v in Enum.GetValues(typeof(ErrorCode.IMAPErrorCodes)))
                            {
                                // For example "A3 NO [AUTHENTICATIONFAILED] ..." stores code 37.
                                // The first enum value found in the line wins.
                                if (sLastLine.Contains(string.Format("[{0}]", v.ToString().Replace("_", "-"))))
                                    return SetLastError((int)v, sLastLine);
                            }

                            // With no response code, the command name selects the code, as in the
                            // POP3 branch.
                            switch (sNOP)
                            {
                                case "LOGIN":
                                    return SetLastError(ErrorCode.LOGIN_FAILED, sLastLine);
                                case "SELECT":
                                    return SetLastError(ErrorCode.NO_EMAILS_FOUND, sLastLine);
                                case "FETCH":
                                    return SetLastError(ErrorCode.FAILED_TO_OPEN_EMAIL, sLastLine);
                                default:
                                    return SetLastError(sLastLine);
                            }
                        }
                        else if (sLastLine.StartsWith(string.Format("{0} BAD", sAktSequence)))
                        {
                            // BAD stores BAD_COMMAND regardless of the command.
                            return SetLastError(ErrorCode.BAD_COMMAND, sLastLine);
                        }

                    }
                    break;
            }

            // True can also mean that only an untagged line has been read so far; the IMAP callers
            // then keep reading until bEOS.
            return true;
        }

        /// <summary>
        /// Determines wheter the mail server connect is valid or not.
        /// Server needs to return value starting with "+OK" when connect was
        /// established otherwise there are connection problems
        /// </summary>
        /// <returns>bool</returns>
        private bool IsConnectValid()
        {
            // Reads the server greeting, which must come before any command.
            string sStatus = this._StreamReader.ReadLine();

            // "+OK" is the POP3 greeting and "* OK" the IMAP one. Either is accepted in both
            // modes.
            if (sStatus.StartsWith("+OK") || sStatus.StartsWith("* OK"))
            {
                return true;
            }

            return SetLastError(ErrorCode.TCP_CONNECT_ERROR, sStatus);
        }

        /// <summary>
        /// Automatically increment the sequence number prior to sending a command so
        /// that it doesn't have to be done manually.
        /// </summary>
        /// <returns></returns>

        private string MakeSequence()
        {
            // For example, the first command after Connect is tagged A1 and the next A2.
            this._LastSequenceNr++;
            return string.Format("A{0}", this._LastSequenceNr);
        }

        #endregion

        #region Public Methoden

        /// <summary>
        /// Establish TCP connection with remote mail server and authenticate
        /// the user credentials to check whether they are valid or not.
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            //Connect the TCP client with specified server and port number
            TcpClient TCPClient = new TcpClient();

            // Receive buffer of about 50 MB on the socket.
            TCPClient.ReceiveBufferSize = 50000000;

            bool bConnect = false;
            // Five tries with a 5-second sleep after every failed one, the last included, so a
            // server that cannot be reached costs about 25 seconds.
            int nWiederholung = 5;
            do
            {
                try
                {
                    TCPClient.Connect(_Server, _Port);
                    bConnect = true;
                }
                catch (SocketException ex)
                {
                    // Each failed try overwrites the message, so LastError shows the last try's
                    // exception.
                    SetLastError(ErrorCode.TCP_CONNECT_ERROR, "Error: {0} {1}", ex.ErrorCode, ex.Message);
                }
                catch (Exception ex)
                {
                    SetLastError(ErrorCode.UNKNOWN_ERROR, "Error: {0}", ex.Message);
                }

                if (!bConnect)
                {
                    nWiederholung--;
                    System.Threading.Thread.Sleep(5000);
                }

            } while (bConnect == false && nWiederholung>0);

            if (!bConnect)
                return false;

            // The session runs over TLS from the first byte, so the port must be one where the
            // server expects TLS at once.
            this._SslStream = new SslStream(TCPClient.GetStream());
            // The server name given to the constructor is checked against the certificate. A
            // failed handshake throws, and no catch surrounds this call.
            this._SslStream.AuthenticateAsClient(this._Server);
            // The reader shares the TLS stream with the writes in WriteCommand.
            this._StreamReader = new StreamReader(this._SslStream);

            if (TCPClient.Connected)
            {
                if (!this.IsConnectValid())
                    return false;

                switch (this._MODE)
                {
                    case MODE.POP3:
                        // USER and then PASS, each judged by the +OK check in WriteCommand.
                        if (!this.WriteCommand("USER {0}", this._User))
                            return false;
                        if (!this.WriteCommand("PASS {0}", this._Password))
                            return false;
                        break;

                    case MODE.IMAP:

                        // WriteCommand has read only the first reply line; the loop below reads
                        // untagged lines until the tagged completion.
                        if (!this.WriteCommand("LOGIN {0} {1}", this._User, this._Password))
                            return false;
                        while (!bEOS)
                        {
                            // A tagged NO or BAD, or an empty or timed-out line, ends Connect with
                            // false.
                            if (!ReadResponceLine()) return false;
                        }
                        break;
                }
                return true;
            }

            // Reached only when the socket reports itself as not connected after the TLS setup.
            return SetLastError(ErrorCode.TCP_CONNECT_ERROR,"Die TCP-Verbindung ist nicht gültig.");
        }

        /// <summary>
        /// Sets \Deleted on the message from the last FetchNext. No EXPUNGE is sent here, and the
        /// UNDELETED term in the OpenFolder search leaves such messages out.
        /// </summary>
        public bool DeteteMail()
        {
            if (!this.WriteCommand("UID STORE {0} +FLAGS \\Deleted", sAktUID))
                return false;
            // Drains the untagged FETCH reply up to the tagged completion, so the next command
            // reads its own reply.
            while (!bEOS)
            {
                // A NO or BAD completion returns false here.
                if (!ReadResponceLine()) return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the \Seen flag on the UID from the last FetchNext, so OpenFolder no longer finds it.
        /// </summary>
        public bool MarkSeen()
        {
            // The reply is drained to its completion line, as in DeteteMail.
            if (!this.WriteCommand("UID STORE {0} +FLAGS \\Seen", sAktUID))
                return false;
            while (!bEOS)
            {
                if (!ReadResponceLine()) return false;
            }
            return true;
        }

        /// <summary>
        /// Logs the user out of the system and shut down. Don't forget
        /// to call this method before terminating the program.
        /// </summary>
        /// <returns></returns>
        public bool Logout()
        {
            // The command is sent through WriteCommand, so its reply is checked like any other.
            try
            {
                // POP3 ends the session with QUIT.
                if (!this.WriteCommand(this._MODE == MODE.POP3 ? "QUIT" : "LOGOUT"))
                    return false;
            }
            catch (Exception ex)
            {
                // A dead connection (never connected, already logged out or broken) counts as a
                // failed LOGOUT.
                return SetLastError(ErrorCode.UNKNOWN_ERROR, "Error: {0}", ex.Message);
            }

            // Reached only after an accepted reply. A rejected LOGOUT or QUIT returns false above
            // with both streams still open.
            this._StreamReader.Close();
            this._StreamReader = null;
            this._SslStream.Close();
            this._SslStream = null;
            return true;
        }

        /// <summary>
        /// Fetches the next email from the mail server and processes
        /// it for display on the screen.
        /// </summary>
        /// <returns></returns>
        public bool FetchNext(FetchDataType fetchDataType)
        {
            // Reset first, so a return without a match leaves "0" instead of the previous
            // message's UID.
            sAktUID = "0";
            // Set email counter to the number of available emails
            if (this._MailsCount <= 0) return false;

            // In both loops below the first line read is not added to mailContent.
            bool bFirst = true;
            // Each fetch starts with an empty builder, so mailContent holds only this message.
            mailContent = new StringBuilder();

            switch (this._MODE)
            {
                case MODE.POP3:// Problem Nr und MailCount?
                    // Uses the first field of the last remaining LIST line, for example 3 from "3
                    // 1204", so POP3 messages are also read from the last entry down.
                    int nPOP3MailNr = Convert.ToInt32(_aMails[_MailsCount - 1].Split(' ')[0]);

                    if (nPOP3MailNr != -1)
                    {
                        if (!this.WriteCommand("RETR {0}", nPOP3MailNr))
                            return false;
                        // Reads up to the lone "." that ends a POP3 multi-line reply. The line in
                        // front of the loop is the one skipped by bFirst.
                        string sLine = this._StreamReader.ReadLine();

                        while (sLine != ".")
                        {
                            if (!bFirst)
                            {
                                mailContent.AppendLine(sLine);
                            }
                            sLine = this._StreamReader.ReadLine();
                            bFirst = false;
                        }
                    }
                    break;
                case MODE.IMAP:

                    // With ResultSet "5 9 12" and a count of 3, the first call fetches UID 12,
                    // then 9, then 5.
                    string sUidCommand = string.Format("UID FETCH {0} ", ResultSet[_MailsCount-1]);
                    switch (fetchDataType)
                    {
                        case FetchDataType.Header:
                            // BODY.PEEK returns the selected header fields without setting \Seen.
                            sUidCommand += "(UID FLAGS BODY.PEEK[HEADER.FIELDS (DATE FROM SUBJECT TO Message-ID)])";
                            break;
                        case FetchDataType.BodyStruct:
                            // The body structure together with the server's arrival date.
                            sUidCommand += "(INTERNALDATE BODYSTRUCTURE)";
                            break;
                        case FetchDataType.Body:
                            // The whole message as RFC822 text.
                            sUidCommand += "RFC822";
                            break;
                        case FetchDataType.UID:
                            // Returns only the UID, enough to fill sAktUID.
                            sUidCommand += "UID";
                            break;
                    }

                    //////////////////////////////////////////////////////////////////////
                    // Sending FetchCommand
                    //////////////////////////////////////////////////////////////////////


                    if (!this.WriteCommand(sUidCommand))
                    {
                        // LastError was already set by WriteCommand.
                        return false;
                    }

                    //////////////////////////////////////////////////////////////////////
                    // Find UID in Response (Hack because PDFTools Reply Suffix
                    // {251913}
                    // 18  Seq
                    // 790 UID
                    // 835 Rfc822.size
                    ///////////////////////////////////////////////////////////////////////

                    int nPos = sLastLine.IndexOf("UID ");
                    // The UID item must be in the first reply line. UID FETCH replies carry it, so
                    // every data type yields one here.
                    if (nPos < 0)
                        return SetLastError(enError.UngueltigeDaten, "UID nicht gefunden");
                    // Moves past the four characters of "UID ".
                    nPos += 4;
                    int nPos2 = sLastLine.IndexOfAny(new[] { ' ', ')' }, nPos);
                    if (nPos2 < 0)
                        return SetLastError(enError.UngueltigeDaten, "UID Ende nicht gefunden");
                    // Taken from the first reply line. For "* 18 FETCH (UID 790 RFC822.SIZE 835
                    // ...", nPos points after "UID " and nPos2 at the next blank, giving "790".
                    // The UID ends at a blank, or at ')' when it is the last item ("(UID 790)").
                    sAktUID = sLastLine.Substring(nPos, nPos2 - nPos);


                    // The untagged first line is skipped through bFirst; the tagged completion
                    // line ends the loop without being added.
                    while (!bEOS)
                    {
                        if (!bFirst)
                        {
                            mailContent.AppendLine(sLastLine);
                        }
                        bFirst = false;

                        // The result is not checked. Message lines come back as false but stay in
                        // sLastLine, and only bEOS ends the loop.
                        ReadResponceLine();
                    }

                    break;
            }

            // Decrement email counter
            this._MailsCount--;
            // The counter goes down only after a successful fetch, so a failed fetch leaves the
            // same entry for the next call.
            return true;
        }

        /// <summary>
        /// Fetches one body part of the message from the last FetchNext into mailContent.
        /// GetPDFData decodes it from there.
        /// </summary>
        public bool FetchAttachment(string sPart)
        {
            bool bFirst = true;
            mailContent = new StringBuilder();

            switch (this._MODE)
            {
                case MODE.POP3:// Problem Nr und MailCount?
                    // POP3 has no part fetch; sPart is not used and the whole message is read, as
                    // in FetchNext.
                    int nPOP3MailNr = Convert.ToInt32(_aMails[_MailsCount - 1].Split(' ')[0]);

                    if (nPOP3MailNr != -1)
                    {
                        if (!this.WriteCommand("RETR {0}", nPOP3MailNr))
                            return false;
                        string sLine = this._StreamReader.ReadLine();

                        while (sLine != ".")
                        {
                            if (!bFirst)
                            {
                                mailContent.AppendLine(sLine);
                            }
                            sLine = this._StreamReader.ReadLine();
                            bFirst = false;
                        }
                    }
                    break;
                case MODE.IMAP:

                    // For example sPart "2" and UID 790 give "UID FETCH 790 (BODY.PEEK[2])". PEEK
                    // leaves \Seen unset.
                    string sUidCommand =
                        string.Format("UID FETCH {0} (BODY.PEEK[{1}])", sAktUID, sPart);
                    if (!this.WriteCommand(sUidCommand))
                    {
                        return false;
                    }
                    // Once set, no later line is added, so only the lines in front of it form the
                    // data.
                    bool bHeader = false;
                    // The base64 lines would otherwise all go to the trace.
                    bEnableTrace = false;
                    while (!bEOS)
                    {
                        // The result is not checked. Data lines are kept in sLastLine, and the
                        // loop ends only on bEOS.
                        ReadResponceLine();
                        // The tagged completion line is not data.
                        if (!bEOS)
                        {
                            // A line starting with a blank is taken as the end of the data, and
                            // tracing comes back on.
                            if (sLastLine.StartsWith(" "))
                            {
                                bEnableTrace = true;
                                bHeader = true;
                            }
                            if (!bHeader)
                            {
                                // The FETCH reply closes with ')' right after the literal, often on
                                // its last base64 line; it is not part of the data.
                                mailContent.AppendLine(sLastLine.TrimEnd(')'));
                            }
                            // CR and LF are trimmed in this order before the padding check.
                            sLastLine = sLastLine.TrimEnd('\r');
                            sLastLine = sLastLine.TrimEnd('\n');
                            sLastLine = sLastLine.TrimEnd('\r');
                            // A line ending in "==" is taken as the last base64 line. It has
                            // already been added above, and all following lines are left out.
                            if (sLastLine.EndsWith("=="))
                            {
                                bEnableTrace = true;
                                bHeader = true;
                            }
                        }
                    }
                    // Tracing is switched back on however the loop ended.
                    bEnableTrace = true;
                    break;
            }
            // True once the FETCH command was accepted. Whether data came back shows only in
            // mailContent.
            return true;
        }

        public bool FetchNextPDF()
        {
            // Moves on before searching: from -1 the search starts at 0, and after a hit at i the
            // next call starts at i+1.
            AktAttachmentIndex++;
            for (int i = AktAttachmentIndex; i < listMailAttachements.Count; i++)
            {
                // Only the subtype is compared, so "APPLICATION" "PDF" matches.
                if (listMailAttachements[i].Type.Equals("PDF", StringComparison.OrdinalIgnoreCase))
                {
                    AktAttachmentIndex = i;
                    return true;
                }
            }
            // When nothing matches, the index stays one past its old value. GetPDFData and
            // AttachmentFilename then return null once it is beyond the list.
            return false;
        }

        public byte[] GetPDFData()
        {
            // Null when FetchNextPDF has not found a part.
            if (AktAttachmentIndex < 0 || AktAttachmentIndex >= listMailAttachements.Count)
                return null;

            // Fetches the part named by ContextIndex into mailContent. The result is not checked.
            FetchAttachment(listMailAttachements[AktAttachmentIndex].ContextIndex);
            // Convert.FromBase64String skips the CR/LF between the joined lines. It throws
            // FormatException when the text is not valid base64.
            return Convert.FromBase64String(mailContent.ToString());
        }

        public string AttachmentFilename()
        {
            // Same bounds check as GetPDFData.
            if (AktAttachmentIndex < 0 || AktAttachmentIndex >= listMailAttachements.Count)
                return null;

            // May be null when the part had no parameter list.
            return listMailAttachements[AktAttachmentIndex].Filename;
        }

        /// <summary>
        /// Reads the body structure of the message from the last FetchNext and rebuilds the
        /// attachment list from it.
        /// </summary>
        public bool FetchStruct()
        {
            // Clears the previous structure so nothing from the last message is parsed again.
            sContentStruct = "";
            listMailAttachements.Clear();
            mailContent.Clear();
            // In IMAP, ReadContextStruct sets the index back to -1. In POP3 it stays 0 while the
            // list is empty.
            AktAttachmentIndex = 0;
            bool bFirst = true;

            switch (this._MODE)
            {
                case MODE.POP3:
                    // POP3 has no body structure; the whole message goes into mailContent and no
                    // attachment list is built.
                    int nPOP3MailNr = Convert.ToInt32(_aMails[_MailsCount - 1].Split(' ')[0]);

                    if (nPOP3MailNr != -1)
                    {
                        if (!this.WriteCommand("RETR {0}", nPOP3MailNr))
                            return false;
                        string sLine = this._StreamReader.ReadLine();

                        while (sLine != ".")
                        {
                            if (!bFirst)
                            {
                                mailContent.AppendLine(sLine);
                            }
                            sLine = this._StreamReader.ReadLine();
                            bFirst = false;
                        }
                    }
                    break;
                case MODE.IMAP:

                    // BODY without brackets asks for the body structure in its non-extensible
                    // form, for example "UID FETCH 790 BODY".
                    string sUidCommand = string.Format("UID FETCH {0} BODY", sAktUID);
                    if (!this.WriteCommand(sUidCommand))
                    {
                        return false;
                    }

                    // The structure is expected on the first reply line, as in "* 18 FETCH (UID
                    // 790 BODY ((...".
                    int nPos = sLastLine.IndexOf("BODY");
                    if (nPos < 0)
                        return false;

                    // +5 skips "BODY ", so a multipart structure starts with "((".
                    sContentStruct = sLastLine.Substring(nPos + 5);
                    // Later lines are appended without a separator, up to the tagged line.
                    while (!bEOS)
                    {
                        ReadResponceLine();
                        if (!bEOS)
                        {
                            sContentStruct += sLastLine;
                        }
                    }
                    // The count it returns is not used. A structure that does not start with "(("
                    // leaves the list empty.
                    ReadContextStruct();
                    break;
            }
            return true;
        }


        protected void TraceAttachements()
        {
            // One tab-separated trace line per part: index, subtype and name.
            foreach (MailAttachement ma in listMailAttachements)
            {
                Tracer.Info(string.Format("{0}\t{1}\t{2}\t", ma.ContextIndex, ma.Type, ma.Filename));
            }
        }

        protected int ReadContextStruct()
        {
            // Resets the cursor and the list so every call parses sContentStruct from its start.
            AktAttachmentIndex = -1;
            listMailAttachements = new List<MailAttachement>();
            AktOffset = 0;

            string sParentIndex = "";

            // Only a multipart structure is parsed. A single part such as ("TEXT" "PLAIN" ...) has
            // no second '(' and gives -1.
            if (sContentStruct[AktOffset] != '(')
                return -1;

            // The cursor is left on the second '(', which ReadContextElement steps past.
            AktOffset++;

            if (sContentStruct[AktOffset] != '(')
                return -1;

            // The empty parent index gives the top-level parts the numbers 1, 2, and so on.
            ReadContextElement(sParentIndex);

            TraceAttachements();

            // Number of parts found; zero when parsing stopped before the first part.
            return listMailAttachements.Count;
        }

        /// <summary>
        /// Parses the parts of one multipart level, starting with AktOffset on the '(' in front of
        /// the first part. For each leaf it records subtype, first parameter value and part number.
        /// It returns true at the end of the list, and false when an expected blank, quote or ')'
        /// is missing.
        /// </summary>
        private bool ReadContextElement(string sParentIndex)
        {
            string sElementIndex = sParentIndex;
            int nEnd = 0;

            // Nested levels get a dotted prefix, such as "1." in front of their own numbers.
            if (sElementIndex.Length > 0) sElementIndex += ".";

            // Steps past the '(' so the cursor is on the first token of the part.
            AktOffset++;
            // i is the number of the part at this level, starting at 1.
            int i = 1;
            while (true)
            {

                // A '(' where a part's first token should be opens a nested multipart, numbered
                // with the current i as its prefix.
                if (sContentStruct[AktOffset] == '(')
                {

                    ReadContextElement(sElementIndex + i.ToString());
                    // After the nested level, the next ')' closes that nested multipart.
                    nEnd = sContentStruct.IndexOf(')', AktOffset);

                    if (nEnd < 0)
                        return false;

                    AktOffset = nEnd + 1;

                    if (sContentStruct[AktOffset] != '(')
                    {
                        // Without a following sibling, only the top level reports success.
                        return sElementIndex.Length == 0;  // Level 0 geschlossen Kontext beendet
                    }
                    else
                    {
                        AktOffset++;
                        i++;
                    }
                }

                // Steps over the media type, for example "APPLICATION", to the subtype.
                nEnd = sContentStruct.IndexOf(' ', AktOffset);

                if (nEnd < 0)
                    return false;

                AktOffset = nEnd + 1;
                // The blank after the subtype ends it. Type then holds "\"PDF\"" before the quotes
                // are trimmed.
                nEnd = sContentStruct.IndexOf(' ', AktOffset);

                if (nEnd < 0)
                    return false;

                MailAttachement ma = new MailAttachement();
                ma.ContextIndex = sElementIndex + i.ToString();
                ma.Type = sContentStruct.Substring(AktOffset, nEnd - AktOffset);
                ma.Type = ma.Type.Trim('"');
                AktOffset = nEnd + 1;

                // A '(' right after the subtype starts the parameter list.
                if (sContentStruct[AktOffset] == '(')
                {
                    nEnd = sContentStruct.IndexOf(' ', AktOffset);

                    if (nEnd < 0)
                        return false;

                    // +2 steps over the blank and the opening quote of the first value.
                    AktOffset = nEnd + 2;
                    nEnd = sContentStruct.IndexOf('"', AktOffset);

                    if (nEnd < 0)
                        return false;

                    // The text up to the next quote, for example a.pdf in ("NAME" "a.pdf").
                    ma.Filename = sContentStruct.Substring(AktOffset, nEnd - AktOffset);
                }

                // The first ')' closes the parameter list and the next one the part. This assumes
                // no other parentheses in between.
                nEnd = sContentStruct.IndexOf(')', AktOffset);

                if (nEnd < 0)
                    return false;

                AktOffset = nEnd + 1;
                nEnd = sContentStruct.IndexOf(')', AktOffset);

                if (nEnd < 0)
                    return false;

                AktOffset = nEnd + 1;
                // The part is listed only after both closing parentheses were found.
                listMailAttachements.Add(ma);
                i++;


                // Anything other than '(' after a part, such as the blank before the multipart
                // subtype, ends this level.
                if (sContentStruct[AktOffset] != '(')
                {
                    return true;
                }

                // Steps past the next part's '(' and loops for it.
                AktOffset++;
            }
        }

        /// <summary>
        /// Reads one reply line into sLastLine and sets bEOS on the tagged completion. True means
        /// untagged, POP3 or tagged OK; false means timeout, an empty line, a foreign line, or a
        /// tagged NO or BAD.
        /// </summary>
        protected bool ReadResponceLine(int nTimeout = 10)
        {
            sLastLine = "";
            // Waits in 100 ms steps while Peek returns 0. With the default of 10 the limit is hit
            // on the eleventh sleep, after about 1.1 seconds.
            while (_StreamReader.Peek() == 0)
            {
                System.Threading.Thread.Sleep(100);
                if ((nTimeout = nTimeout - 1) < 0)
                {
                    return SetLastError(enError.Timeout, "ReadResponceLine Timeout");
                }
            }

            // ReadLine blocks until a whole line has arrived and gives null at the end of the
            // stream.
            sLastLine = _StreamReader.ReadLine();

            if (bEnableTrace && !string.IsNullOrEmpty(sLastLine))
                Tracer.Info(">>" + sLastLine);

            // Null and empty lines both fail. Inside message data this also reports false, while
            // the callers' loops keep going on bEOS.
            if (string.IsNullOrEmpty(sLastLine))
            {
                return SetLastError(enError.UngueltigeDaten, "ResponceLine is null");
            }
            // POP3 replies carry no tag; WriteCommand checks them for "+OK".
            if (sLastLine.StartsWith("*") || this._MODE == MODE.POP3)
                return true;
            // Any IMAP line with neither "*" nor the current tag, such as literal data, returns
            // false but stays in sLastLine.
            if (!sLastLine.StartsWith(sAktSequence))
            {
                return SetLastError(enError.UngueltigeDaten, "ReadResponceLine Ungültige Sequenz");
            }
            // For tag A4, "A4 OK FETCH completed" gives the trailer "OK FETCH completed".
            string sTrailer = sLastLine.Substring(sAktSequence.Length + 1);    // +1 Blank

            if (sTrailer.StartsWith("OK"))
            {
                // Abschluss OK
                bEOS = true;
                // The tagged OK ends the reply.
                return true;
            }

            if (sTrailer.StartsWith("NO"))
            {
                // Abschluss mit Fehler NO
                bEOS = true;
                // NO also ends the reply. WriteCommand still maps it to an error code when it is
                // the first line.
                return false;
            }
            if (sTrailer.StartsWith("BAD"))
            {
                // Abschluss mit Fehler BAD
                bEOS = true;
                // BAD ends the reply in the same way.
                return false;
            }

            // A tagged line with another status passes without ending the reply.
            return true;
        }


        /// <summary>
        /// Retrieves all messages from server for specified folder.
        /// If not folder specified InBox used.
        /// </summary>
        public bool OpenFolder(string sFolder)
        {
            // Cleared so a search without results does not leave the UIDs of an earlier folder.
            ResultSet = null;

            switch (this._MODE)
            {
                case MODE.POP3:

                    //////////////////////////////////////////////////////////////////////
                    // Retrieve POP3 Mails in List aMails
                    //////////////////////////////////////////////////////////////////////
                    {
                        // LIST without an argument returns one "number size" line per message,
                        // after the +OK line that WriteCommand has read.
                        if (!this.WriteCommand("LIST"))
                            return false;

                        string line = this._StreamReader.ReadLine();

                        while (line != ".")
                        {
                            this._aMails.Add(line);
                            line = this._StreamReader.ReadLine();
                        }

                        // The counter counts every line in _aMails, and FetchNext takes them from
                        // the end.
                        this._MailsCount = this._aMails.Count;
                    }
                    break;
                case MODE.IMAP:

                    ////////////////////////////////////////////////////////////////
                    // Select  Folder INBOX
                    ////////////////////////////////////////////////////////////////

                    string command;
                    // A named folder is looked up first so SELECT receives the server's own
                    // spelling of the name.
                    if (!string.IsNullOrEmpty(sFolder))
                    {
                        // Lists all folders. Only when that is rejected, a LIST with reference
                        // INBOX and the given name is tried.
                        if (!this.WriteCommand("LIST \"\" \"*\""))
                        {
                            if (!this.WriteCommand("LIST \"INBOX\" \"{0}\"", sFolder))
                                return false;
                        }

                        string str = "";
                        string sfolderResponce = sLastLine;
                        // Matched by substring, so a name contained in another folder's name also
                        // matches. The LIST reply is read to its end, so SELECT reads its own reply;
                        // the last matching line wins.
                        if (sLastLine.Contains(sFolder))
                        {
                            // The first line read by WriteCommand may itself be a LIST entry, so
                            // it is checked too.
                            str = sLastLine;
                        }
                        while (!bEOS)
                        {
                            if (!ReadResponceLine()) return false;
                            sfolderResponce += "\r\n" + sLastLine;
                            if (sLastLine.Contains(sFolder))
                            {
                                str = sLastLine;
                            }
                        }
                        // No LIST line contained the name.
                        if(string.IsNullOrEmpty(str))
                            return SetLastError(enError.NoDataFound, "Der Ordner {0} ist nicht vorhanden!",sFolder);


                        string sFolderName = "";
                        // Quoted name at the end, as in * LIST (\HasNoChildren) "/" "Reports":
                        // nVon skips the closing quote, nBis finds the opening one, and the
                        // substring keeps both quotes, which SELECT accepts as a quoted string.
                        if (str.EndsWith("\""))
                        {
                            int nVon = str.Length - 2;
                            int nBis = str.LastIndexOf("\"", nVon);
                            sFolderName = str.Substring(nBis);
                        }
                        else
                        {
                            // Unquoted name, as in * LIST () "/" Reports: the text after the last
                            // quote, trimmed, gives Reports.
                            int nPos = str.LastIndexOf("\"");
                            sFolderName = str.Substring(nPos+1).Trim();
                        }
                        command = string.Format("SELECT {0}", sFolderName);
                        if (!this.WriteCommand(command))
                            return false;
                    }
                    else
                    {
                        // Without a folder name, INBOX is selected.
                        command = "SELECT INBOX";
                        if (!this.WriteCommand(command))
                            return false;
                    }

                    // Drains the SELECT reply so the search below reads its own lines.
                    while (!bEOS)
                    {
                        // Logs the current value of _MailsCount on the EXISTS line; the number in
                        // that line is not parsed.
                        if (sLastLine.EndsWith("EXISTS"))
                            Tracer.Info($"{_MailsCount} Mail in Folder");
                        if (!ReadResponceLine()) return false;
                    }

                    // Only unread messages after a fixed date that are not flagged as deleted are
                    // searched. Header and attachment fetches use BODY.PEEK, so a message becomes
                    // read only through MarkSeen.
                    if (!this.WriteCommand("UID SEARCH UNSEEN UNDELETED SINCE 12-Feb-2020"))
                        return false;
                    while (!bEOS)
                    {
                        // "* SEARCH 5 9 12" gives "5 9 12" after the first 9 characters, so three
                        // UIDs. A bare "* SEARCH" of length 8 is skipped and ResultSet stays null.
                        if(sLastLine.IndexOf("* SEARCH") == 0 && sLastLine.Length >9)
                        {
                            ResultSet = sLastLine.Substring(9).Split(' ');
                            // The counter FetchNext uses to index ResultSet from the end.
                            _MailsCount = ResultSet.Length;
                        }
                        if (!ReadResponceLine()) return false;
                    }
                    // The tagged completion of the search ended the loop above.
                    break;
            }
            return true;
        }

        #endregion
    }
}
