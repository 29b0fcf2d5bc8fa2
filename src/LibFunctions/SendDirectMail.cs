/*
 * Sends one plain mail through SMTP with TLS. Open stores the server and the sender, Account the
 * credentials, OpenMail clears the error and creates the attachment list, and Body and
 * AddAttachment fill in the content. Send then builds the MailMessage and delivers it, so OpenMail
 * has to come before AddAttachment and Send.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace LibFunctions
{
    public class SendDirectMail
    {
        /// <summary>
        /// Set only when Send fails and cleared by OpenMail.
        /// </summary>
        protected string LastError;

        protected string _Body;
        protected string _From;
        protected string _URL;
        protected string _User;
        protected string _Password;
        /// <summary>
        /// Created by OpenMail. Before that it is null, and AddAttachment or Send cannot use it.
        /// </summary>
        List<string> attachments;

        public string GetLastError()
        {
            return LastError;
        }
        /// <summary>
        /// Only stores the values; nothing connects here, so it always returns true.
        /// </summary>
        public bool Open(string sURL, string sFrom)
        {
            _URL = sURL;
            _From = sFrom;

            return true;

        }

        /// <summary>
        /// Write-only, and OpenMail does not reset it, so the text carries over to the next mail.
        /// </summary>
        public string Body
        {
            set { _Body = value; }
        }

        public bool Account(string sUser, string sPassword)
        {
            _User = sUser;
            _Password = sPassword;
            return true;
        }

        /// <summary>
        /// Starts a new mail: empty error and no attachments.
        /// </summary>
        public bool OpenMail()
        {
            LastError = "";
            attachments = new List<string>();
            return true;
        }

        public bool AddAttachment(string sAttachmentPath)
        {
            // Stores only the path. The file is first read when Send builds the attachment.
            attachments.Add(sAttachmentPath);

            return true;
        }

        /// <summary>
        /// Sends to the one address Empfaenger. Any exception while building or sending yields
        /// false with the text in LastError.
        /// </summary>
        public bool Send(string Empfaenger, string sSubject)
        {

            try
            {
                using MailMessage mail = new System.Net.Mail.MailMessage();

                mail.Subject = sSubject;
                // A null or empty body is sent as an empty string.
                if (!string.IsNullOrEmpty(_Body))
                {
                    mail.Body = _Body;
                }
                else
                {
                    mail.Body = "";
                }



                // An invalid sender or recipient address throws here and ends in the catch below.
                mail.From = new System.Net.Mail.MailAddress(_From);
                mail.To.Add(new System.Net.Mail.MailAddress(Empfaenger));

                foreach (string sFile in attachments)
                {
                    System.Net.Mail.Attachment attachment;
                    // A missing or unreadable file throws here and ends in the catch below.
                    attachment = new System.Net.Mail.Attachment(sFile);
                    mail.Attachments.Add(attachment);
                }

                using SmtpClient smtp = new System.Net.Mail.SmtpClient(_URL);
                smtp.UseDefaultCredentials = false;
                // Sends the stored user and password instead of the process's default credentials.
                smtp.Credentials = new NetworkCredential(_User, _Password);
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                // EnableSsl makes SmtpClient switch to TLS with STARTTLS. No port is set, so
                // SmtpClient uses its default port.
                smtp.EnableSsl = true;
                smtp.Send(mail);

                return true;
            }

            catch (Exception ex)
            {
                // ex.ToString() keeps the exception type and stack trace in the message.
                LastError = "SendDirectMail Send failed: " + ex.ToString();
            }

            return false;

        }
    }


}
