using System.Text;
using LibFunctions;
using Xunit;

namespace CysaTia.Tests
{
    /// <summary>
    /// The mail import's IMAP client and the WebDAV cloud client against the local servers that
    /// .ci/servers.sh starts on 127.0.0.1 (their addresses come in VELLAZA_TEST_*).
    /// </summary>
    public class ServerTests
    {
        static string Env(string name) =>
            Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: .ci/run starts the test servers");

        /// <summary>A new folder for a WebDAV client's config file (the program's data folder).</summary>
        static string ConfigDir() => Directory.CreateDirectory(Path.Combine(Archive.Root, "webdav-" + Guid.NewGuid().ToString("N"))).FullName;

        static MailClient Imap(string password)
        {
            string[] server = Env("VELLAZA_TEST_IMAP").Split(':');
            return new MailClient(MailClient.MODE.IMAP, server[0], int.Parse(server[1]), Env("VELLAZA_TEST_IMAP_USER"), password);
        }

        /// <summary>Puts a mail with a text part and a PDF attachment into the test user's inbox.</summary>
        static void Deliver(byte[] pdf, string fileName)
        {
            string mail = string.Join("\r\n",
                "From: Scanner <scan@mail.example>", "To: archiv@mail.example", "Subject: Scan", "Date: Mon, 4 Mar 2024 10:00:00 +0100",
                "MIME-Version: 1.0", "Content-Type: multipart/mixed; boundary=\"grenze\"", "",
                "--grenze", "Content-Type: text/plain; charset=utf-8", "", "Ihr Scan.", "",
                "--grenze", $"Content-Type: application/pdf; name=\"{fileName}\"", "Content-Transfer-Encoding: base64",
                $"Content-Disposition: attachment; filename=\"{fileName}\"", "",
                Convert.ToBase64String(pdf, Base64FormattingOptions.InsertLineBreaks), "--grenze--", "");
            string file = Path.Combine(Env("VELLAZA_TEST_MAILDIR"), "new", $"{DateTime.UtcNow.Ticks}.test.vellaza");
            File.WriteAllText(file, mail);
        }

        /// <summary>The steps WorkerMail takes for each mail: header, structure, each PDF attachment, delete.</summary>
        [Fact]
        public void MailClientFetchesThePdfAttachmentAndDeletesTheMail()
        {
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");
            Deliver(pdf, "Rechnung-2024-03.pdf");

            var mail = Imap(Env("VELLAZA_TEST_IMAP_PASSWORD"));
            Assert.True(mail.Connect(), mail.LastError);
            Assert.True(mail.OpenFolder(null), mail.LastError);
            Assert.True(mail.FetchNext(MailClient.FetchDataType.Header), mail.LastError);
            Assert.True(mail.FetchStruct());
            Assert.True(mail.FetchNextPDF());
            Assert.Equal("Rechnung-2024-03.pdf", mail.AttachmentFilename());
            Assert.Equal(pdf, mail.GetPDFData());
            Assert.False(mail.FetchNextPDF());
            Assert.True(mail.DeteteMail(), mail.LastError);
            Assert.False(mail.FetchNext(MailClient.FetchDataType.Header));
            Assert.True(mail.Logout());
            Assert.False(mail.Logout());

            var again = Imap(Env("VELLAZA_TEST_IMAP_PASSWORD"));
            Assert.True(again.Connect() && again.OpenFolder(null), again.LastError);
            Assert.False(again.FetchNext(MailClient.FetchDataType.Header));
            again.Logout();
        }

        /// <summary>
        /// A folder named in the mail account is found in the LIST reply (read to its end before
        /// SELECT); a fetch of the UID alone ends it with ')'.
        /// </summary>
        [Fact]
        public void MailClientOpensTheNamedFolderAndFetchesTheUidAlone()
        {
            Deliver(Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n"), "Scan.pdf");
            var mail = Imap(Env("VELLAZA_TEST_IMAP_PASSWORD"));
            Assert.True(mail.Connect(), mail.LastError);
            Assert.True(mail.OpenFolder("INBOX"), mail.LastError);
            Assert.True(mail.FetchNext(MailClient.FetchDataType.UID), mail.LastError);
            Assert.True(mail.DeteteMail(), mail.LastError);
            Assert.True(mail.Logout());
        }

        /// <summary>POP3 replies carry no tag: the login and the mail list are taken as the server sends them.</summary>
        [Fact]
        public void MailClientLogsInOverPop3AndListsTheMails()
        {
            string[] server = Env("VELLAZA_TEST_POP3").Split(':');
            var mail = new MailClient(MailClient.MODE.POP3, server[0], int.Parse(server[1]), Env("VELLAZA_TEST_IMAP_USER"), Env("VELLAZA_TEST_IMAP_PASSWORD"));
            Assert.True(mail.Connect(), mail.LastError);
            Assert.True(mail.OpenFolder(null), mail.LastError);
            Assert.True(mail.Logout(), mail.LastError);
        }

        /// <summary>A tagged NO reply is turned into its IMAP response code (here [AUTHENTICATIONFAILED]).</summary>
        [Fact]
        public void MailClientRefusesAWrongPasswordWithItsErrorCode()
        {
            var mail = Imap("falsch");
            Assert.False(mail.Connect());
            Assert.Equal((int)MailClient.ErrorCode.IMAPErrorCodes.AUTHENTICATIONFAILED, mail.LastErrorCode);
            Assert.Contains("NO [AUTHENTICATIONFAILED]", mail.LastError);
        }

        /// <summary>
        /// The WebDavLoginPage path (InstallLogin, then the folders of a first device) and the file
        /// calls the cloud worker makes; the login is kept in the provider's config file.
        /// </summary>
        [Fact]
        public async Task WebDavClientLogsInAndUploadsListsDownloadsMovesAndDeletes()
        {
            string url = Env("VELLAZA_TEST_WEBDAV"), user = Env("VELLAZA_TEST_WEBDAV_USER"), password = Env("VELLAZA_TEST_WEBDAV_PASSWORD");
            string config = ConfigDir();
            eAREST dav = eAREST.Create(CloudProvider.ProviderTypes.UnknownWebDAV);
            Assert.False(dav.readConfig(config, true));
            Assert.True(await dav.InstallLogin(user, password, url + "/", false, null, false), dav.LastError);
            Assert.True(await dav.createFolders(), dav.LastError);
            Assert.True(await dav.checkFolders());

            byte[] data = Encoding.UTF8.GetBytes("Seite 1 – Rechnung");
            const string name = "Rechnung März 2024.pdf";
            Assert.True(await dav.uploadFile(data, eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, name), dav.LastError);
            var listed = (await dav.FilesInFolder(eAREST.Folders.Documents)).Single(f => f.Filename == name);
            Assert.Equal(data.Length, listed.FileSize);
            Assert.Equal(data, await dav.downloadFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, name));

            Assert.True(await dav.moveFile(eAREST.KnownFiles.ByFilename, eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, eAREST.Folders.Queue, name, "Q0000002A.DAT"));
            Assert.Null(await dav.downloadFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Documents, name));
            Assert.Equal(eAREST.enError.NoDataFound, dav.LastErrorId);
            Assert.True(await dav.deleteFile(eAREST.KnownFiles.ByFilename, eAREST.Folders.Queue, "Q0000002A.DAT"));
            Assert.DoesNotContain(await dav.FilesInFolder(eAREST.Folders.Queue), f => f.Filename == "Q0000002A.DAT");

            eAREST stored = eAREST.Create(CloudProvider.ProviderTypes.UnknownWebDAV);
            Assert.True(stored.readConfig(config));
            Assert.Equal(url, stored.sBaseUrl());
            Assert.True(await stored.CheckCloudConnect());
        }

        [Fact]
        public async Task WebDavLoginWithAWrongPasswordIsUnauthorizedAndNotStored()
        {
            string config = ConfigDir();
            eAREST dav = eAREST.Create(CloudProvider.ProviderTypes.UnknownWebDAV);
            dav.readConfig(config, true);
            Assert.False(await dav.InstallLogin(Env("VELLAZA_TEST_WEBDAV_USER"), "falsch", Env("VELLAZA_TEST_WEBDAV"), false, null, false));
            Assert.Equal(eAREST.enError.Unauthorized, dav.LastErrorId);
            Assert.Empty(Directory.GetFiles(config));
        }

        /// <summary>
        /// The cloud lock file, read and written as CloudLock does: it is replaced only while it still
        /// has the revision (ETag) the device read, and the device that wrote it can release it,
        /// although the release (DeleteLockFile) passes the revision read before its own write.
        /// </summary>
        [Fact]
        public async Task WebDavLockFileIsWrittenOnlyOverTheRevisionRead()
        {
            string config = ConfigDir();
            eAREST dav = eAREST.Create(CloudProvider.ProviderTypes.UnknownWebDAV);
            dav.readConfig(config, true);
            Assert.True(await dav.InstallLogin(Env("VELLAZA_TEST_WEBDAV_USER"), Env("VELLAZA_TEST_WEBDAV_PASSWORD"), Env("VELLAZA_TEST_WEBDAV"), false, null, false));
            Assert.True(await dav.createFolders());
            eAREST other = eAREST.Create(CloudProvider.ProviderTypes.UnknownWebDAV);
            Assert.True(other.readConfig(config));

            Assert.Equal(eAREST.CloudLockReturn.NoError, await dav.WriteLockFile("1;Gerät A", "", true));
            // Apache gives a weak ETag during the second after a change, and WriteLockFile sends
            // no condition with a weak one; the revision is read once it is strong.
            await Task.Delay(1100);
            Assert.NotNull(await other.ReadLockFile(false));
            Assert.NotNull(await dav.ReadLockFile(false));
            string revision = dav.AktFileInfo.FileRevision;
            Assert.StartsWith("\"", revision);
            Assert.Equal(eAREST.CloudLockReturn.NoError, await dav.WriteLockFile("2;Gerät A", revision));
            Assert.Equal(eAREST.CloudLockReturn.VersionError, await other.WriteLockFile("3;Gerät B", revision));
            Assert.Equal(eAREST.enError.ETagWrong, other.LastErrorId);
            // The release as DeleteLockFile writes it, with the revision CloudLock read before its own write.
            await dav.WriteLockFile("1;Gerät A", revision);
            Assert.Equal("1;Gerät A", Encoding.UTF8.GetString(await dav.downloadFile(eAREST.KnownFiles.LockFile)));
        }
    }
}
