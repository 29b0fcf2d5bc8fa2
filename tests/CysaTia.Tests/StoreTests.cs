/*
 * Exercises the storage side of DatabaseManager: the inbox queue, the change history,
 * notifications, device, cloud, mail and credential settings, the archive password and the
 * licence. Each test starts from the DatabaseManager that Archive.Create returns. It then drives
 * the calls in the order the code needs, writing before reading and searching before CloseSearch.
 * Some calls go through dm.databaseMapper, where the DatabaseManager method would reach App. Most
 * values are round-tripped, and the read-back result must equal what was written.
 */
using LibFunctions;
using Xunit;

namespace CysaTia.Tests
{
    /// <summary>
    /// Inbox queue, history, notifications, configuration, password and licence. Where the
    /// DatabaseManager method also reaches App (WPF) the mapper it hands on to is called.
    /// </summary>
    public class StoreTests
    {
        /// <summary>
        /// Two jobs are queued, then one is opened, one gets a retry time, and the first is
        /// removed, checking the rows after each step.
        /// </summary>
        [Fact]
        public void InboxQueueListsOpensRetriesAndRemovesJobs()
        {
            var dm = Archive.Create();
            uint first = dm.databaseMapper.AddToQueue(), second = dm.databaseMapper.AddToQueue();
            // Reads the row at a queue position into a fresh struct; a position past the end
            // leaves AccessKey at 0, as the next assertion shows.
            ReturnInQueueRow Get(uint index) { var r = new ReturnInQueueRow(); dm.inQueueGet(index, ref r); return r; }
            // Finds a job by key among the first two positions, so the test does not rely on queue
            // order; Single also proves each key appears exactly once.
            ReturnInQueueRow Job(uint key) => new[] { Get(0), Get(1) }.Single(r => r.AccessKey == key);
            Assert.Equal(0u, Get(2).AccessKey);
            var row = Job(first);
            // A new job carries the current account and machine name, and OpenDateTime stays at
            // MinValue until the job is opened.
            Assert.Equal((dm.getUserAccount(), Environment.MachineName, DateTime.MinValue), (row.UserName, row.DeviceName, row.OpenDateTime));
            // The window allows five minutes back and one ahead, so small clock differences do not
            // fail the test.
            Assert.InRange(row.AblageDateTime, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));

            // Opening returns a file name of Q, eight uppercase hex digits and .DAT, and also
            // stamps the job's open time.
            Assert.Matches("^Q[0-9A-F]{8}\\.DAT$", dm.databaseMapper.inQueueOpen(first));
            Assert.NotEqual(DateTime.MinValue, Job(first).OpenDateTime);
            // The retry time has whole seconds, so it can come back unchanged.
            var retry = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Local);
            Assert.True(dm.InQueueSetRetry(second, retry));
            Assert.Equal(retry, Job(second).RetryDateTime);

            Assert.True(dm.databaseMapper.inQueueRemove(first));
            // A second removal of the same key is refused, because the key no longer exists.
            Assert.False(dm.databaseMapper.inQueueRemove(first));
            // After the removal the remaining job moves up to position 0, and position 1 reads as
            // empty.
            Assert.Equal((second, 0u), (Get(0).AccessKey, Get(1).AccessKey));
        }

        /// <summary>Reading the history to its end marker also frees the DB lock OpenHistory took.</summary>
        [Fact]
        public void HistoryRecordsChangesWithUserAndDevice()
        {
            var dm = Archive.Create();
            int tag = dm.AddTag("Büro");
            Assert.True(dm.OpenHistory());
            var rows = new List<HistoryRow>();
            // A row with MinValue AnlageDateTime is the end marker; the loop must reach it so the
            // lock is released.
            for (var r = dm.FetchNextHistoryRow(); r.m_AnlageDateTime != DateTime.MinValue; r = dm.FetchNextHistoryRow())
                rows.Add(r);
            var added = rows.Single(r => r.m_ObjectType == HistoryRow.ObjectType.Tags);
            Assert.Equal((HistoryRow.ChangeType.Add, (uint)tag, "Büro"), (added.m_ChangeType, added.m_AccessKey, added.m_sData));
            Assert.Equal((dm.getUserAccount(), Environment.MachineName), (added.m_sUser, added.m_sDevice));
            // The rows arrive in ascending sequence order: the list equals a sorted copy of
            // itself, and ties are allowed.
            Assert.True(rows.Select(r => r.m_Sequenz).SequenceEqual(rows.Select(r => r.m_Sequenz).OrderBy(s => s)));

            // This tag is added after the history was read, so finding it in the dump shows the
            // dump reads the current history.
            Assert.True(dm.AddTag("Archiv") > 0);
            string dump = Path.Combine(Archive.Root, "history.txt");
            Assert.True(dm.DumpHistoryToFile(dump));
            Assert.Contains("Archiv", File.ReadAllText(dump));
        }

        [Fact]
        public void NotificationsAreWrittenReadListedAndDeleted()
        {
            var dm = Archive.Create();
            // The non-ASCII title and message check that text round-trips unchanged.
            var when = new DateTime(2024, 6, 1, 12, 30, 0, DateTimeKind.Local);
            uint a = dm.WriteNotification(0, "Neue Lizenz ✓", "Ihr Abo läuft bis 2025.", when);
            // An empty message is accepted.
            uint b = dm.WriteNotification(0, "Sync", "", when.AddDays(1));
            string title = "", message = "";
            DateTime t = DateTime.MinValue;
            Assert.True(dm.GetNotification(a, ref title, ref message, ref t));
            Assert.Equal(("Neue Lizenz ✓", "Ihr Abo läuft bis 2025.", when), (title, message, t));

            // index is a cursor that FetchNotification advances; the call returns false past the
            // last entry, and entries come back in write order.
            uint index = 0;
            var titles = new List<string>();
            while (dm.FetchNotification(ref index, ref title, ref message, ref t))
                titles.Add(title);
            Assert.Equal(new[] { "Neue Lizenz ✓", "Sync" }, titles);

            // Deleting one notification leaves the other readable.
            Assert.True(dm.DeleteNotification(a));
            Assert.False(dm.GetNotification(a, ref title, ref message, ref t));
            Assert.True(dm.GetNotification(b, ref title, ref message, ref t));
        }

        /// <summary>
        /// The device configuration (OCR on in a new one) is kept in the data folder; its MaxResultSet caps every hit
        /// list. The status counts the documents; without a sync its last sync lies in 1970.
        /// </summary>
        [Fact]
        public void DeviceConfigurationIsKeptAndCapsTheHitList()
        {
            var dm = Archive.Create();
            // A new configuration has OCR switched on.
            Assert.True(dm.deviceConfig.bOCRAktiv);
            dm.deviceConfig.MaxResultSet = 2;
            dm.deviceConfig.SyncTimeIntervall = 90;
            dm.deviceConfig.bUploadNurBeiWLAN = true;
            dm.deviceConfig.SyncMode = DeviceConfig.enSyncMode.PushZeit;
            // Write, replace with a blank DeviceConfig, then read back; the four values must
            // survive the round trip.
            Assert.True(dm.databaseMapper.WriteDeviceConfig(ref dm.deviceConfig));
            dm.deviceConfig = new DeviceConfig();
            Assert.True(dm.ReadDeviceConfig(false));
            Assert.Equal((2, 90u, true, DeviceConfig.enSyncMode.PushZeit), (dm.deviceConfig.MaxResultSet, dm.deviceConfig.SyncTimeIntervall, dm.deviceConfig.bUploadNurBeiWLAN, dm.deviceConfig.SyncMode));

            // Three rows are added while MaxResultSet is 2.
            for (int i = 0; i < 3; i++)
                dm.databaseMapper.AddRow(0, DateTime.Today, 1, i, 0, "Beleg " + i, "", 1, 0);
            // MinValue dates, zeros and BETRAG_EMPTY leave every filter open, so all three rows
            // match, but the count is capped at 2.
            Assert.Equal(2, dm.Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, 0, DatabaseManager.BETRAG_EMPTY, DatabaseManager.BETRAG_EMPTY));
            // Closes the search that Search opened.
            dm.CloseSearch();
            StatusData status = dm.GetStatusData(2);
            Assert.Equal((3u, 1970), (status.m_nDocs, status.m_tLastSync.Year)); // 1970: not synced yet (StatusPage, SettingsPage)
        }

        [Fact]
        public void CloudMailAndCredentialSettingsAreKept()
        {
            var dm = Archive.Create();
            // Cloud settings are kept per provider type; a provider never set reads back as an
            // empty string.
            Assert.True(dm.SetCloudConfigData(CloudProvider.ProviderTypes.UnknownWebDAV, "https://dav.example/remote.php;nutzer"));
            Assert.Equal("https://dav.example/remote.php;nutzer", dm.GetCloudConfigData(CloudProvider.ProviderTypes.UnknownWebDAV));
            Assert.Equal("", dm.GetCloudConfigData(CloudProvider.ProviderTypes.Dropbox));

            // The password with a non-ASCII letter and the folder containing a slash check that
            // these values round-trip unchanged.
            var mail = new MailConfigData { mailSystem = MailConfigData.MailSystem.GmxMail, UrlMailserver = "imap.example:993", Postfach = "scan@mail.example", Password = "pässwort", Folder = "Eingang/Scan", bDelete = true };
            Assert.True(dm.WriteMailConfigData(mail));
            Assert.True(dm.ReadMailConfigData(out MailConfigData read));
            Assert.Equal((mail.mailSystem, mail.UrlMailserver, mail.Postfach, mail.Password, mail.Folder, true), (read.mailSystem, read.UrlMailserver, read.Postfach, read.Password, read.Folder, read.bDelete));

            // A credential is stored under a name and read back by that same name.
            Assert.True(dm.SetCredential("Vellaza", "3F2A9C"));
            Assert.Equal("3F2A9C", dm.GetCredential("Vellaza"));
        }

        /// <summary>
        /// A wrong password is refused without closing the app; the right one opens the archive once
        /// its licence reads as valid (DatabaseManager.OpenDB starts with this mapper call).
        /// </summary>
        [Fact]
        public void ArchiveOpensWithTheRightPasswordOnly()
        {
            var dm = Archive.Create();
            Assert.True(dm.CheckPassword(Archive.Password));
            Assert.False(dm.CheckPassword("geheim-42"));
            // A licence valid for thirty days is registered before OpenDB, because opening also
            // checks it.
            Assert.True(dm.RegisterLizenz(4711, 1234, 5, DateTime.Now.AddDays(30), 0));

            string error = "";
            // close and openError start at the opposite of the expected results, so the assertions
            // show that OpenDB set them.
            bool close = true, noFullText = false;
            var openError = DatabaseManager.OpenDBError.GeneralError;
            Assert.False(dm.databaseMapper.OpenDB(dm.deviceConfig, ref error, "geheim-42", false, ref close, ref noFullText, ref openError));
            // A wrong password gives this message and leaves close false; openError reports
            // NoError, and the last error id records the refusal.
            Assert.Equal(("Anmelden nicht möglich.\n\nBitte Passwort überprüfen.", false, DatabaseManager.OpenDBError.NoError), (error, close, openError));
            Assert.Equal(DatabaseManager.enError.PasswordNotValid, dm.GetLastErrorId());

            error = "";
            // With the right password error stays empty and noFullText false; adding a tag
            // afterwards shows the archive is usable.
            Assert.True(dm.databaseMapper.OpenDB(dm.deviceConfig, ref error, Archive.Password, false, ref close, ref noFullText, ref openError));
            Assert.Equal(("", false, false), (error, close, noFullText));
            Assert.True(dm.AddTag("Nach dem Öffnen") > 0);
        }

        /// <summary>
        /// An archive whose full-text index file was deleted (error 16) is refused without a licence
        /// and opens with one: the open marks the index for rebuilding and then checks the licence as
        /// any other. (Without a licence Lizenz.CheckRefreshLizenz decides; it reaches App (WPF), which
        /// cannot load here, and OpenDB refuses through its exception handler.)
        /// </summary>
        [Fact]
        public void ArchiveWithoutFullTextIndexStillNeedsALicence()
        {
            var dm = Archive.Create();
            // A row is stored first, so the archive is not empty when its index goes missing.
            Assert.NotEqual(0u, dm.databaseMapper.AddRow(0, new DateTime(2024, 3, 5), 0, DatabaseManager.BETRAG_EMPTY, 0, "Vertrag", "", 1, 0));
            File.Delete(Path.Combine(Archive.DataDir, "database", "FulltextDB.dat"));

            string error = "";
            // close starts false, so the true that follows comes from the refused open.
            bool close = false, noFullText = false;
            var openError = DatabaseManager.OpenDBError.NoError;
            Assert.False(dm.databaseMapper.OpenDB(dm.deviceConfig, ref error, Archive.Password, false, ref close, ref noFullText, ref openError));
            // The refusal still reports that the full-text index is missing and that the app
            // should close.
            Assert.Equal((true, true), (close, noFullText));

            Assert.True(dm.RegisterLizenz(4711, 1234, 5, DateTime.Now.AddDays(30), 0));
            // The index file is deleted again, so the second open meets the same missing index.
            File.Delete(Path.Combine(Archive.DataDir, "database", "FulltextDB.dat"));
            // Reset so the true seen next comes from this call.
            noFullText = false;
            Assert.True(dm.databaseMapper.OpenDB(dm.deviceConfig, ref error, Archive.Password, false, ref close, ref noFullText, ref openError));
            // With a licence the open succeeds, reports the rebuild message in error and does not
            // ask to close.
            Assert.Equal(("Volltext Datenbank muss neu aufgebaut werden", false, true), (error, close, noFullText));
        }

        /// <summary>
        /// Nothing grants a licence: a new archive has none, the desktop option cannot be set and no
        /// token is issued. A licence reads back only as this test registered it, and not past its expiry.
        /// </summary>
        [Fact]
        public void LicenceStaysRefusedUntilRegisteredAndEndsAtItsExpiry()
        {
            var dm = Archive.Create();
            // status and until start at 99, so reading 0 shows the call wrote them.
            uint status = 99, until = 99, customer = 0, serial = 0, typ = 0, option = 0;
            DateTime ablauf = DateTime.MinValue;
            Assert.False(dm.GetLizenzStatus(ref status, ref until));
            Assert.Equal(0u, status);
            Assert.False(dm.GetLizenz(ref customer, ref serial, ref typ, ref ablauf, ref option));
            // Without a licence the option cannot be set, the desktop version is unavailable and
            // no token is issued.
            Assert.False(dm.SetLizenzOption(4, true));
            Assert.False(dm.bDesktopVersionAvailible());
            Assert.Equal(0, dm.GetToken("4711", "1234", "5"));

            DateTime end = DateTime.Now.AddDays(30);
            // Drops sub-second ticks, so the expiry read back can compare equal to end.
            end = end.AddTicks(-(end.Ticks % TimeSpan.TicksPerSecond));
            Assert.True(dm.RegisterLizenz(4711, 1234, 5, end, 4));
            Assert.True(dm.GetLizenzStatus(ref status, ref until));
            // The status reports the licence type, here 5, and until converts back to the
            // registered expiry.
            Assert.Equal((5u, end), (status, dm.DateTimeFromLib(until)));
            Assert.True(dm.GetLizenz(ref customer, ref serial, ref typ, ref ablauf, ref option));
            Assert.Equal((4711u, 1234u, 5u, end, 4u), (customer, serial, typ, ablauf, option));
            // Registering with option 4 makes the desktop version available; setting that option
            // alone was refused earlier.
            Assert.True(dm.bDesktopVersionAvailible());

            // Registering again with an expiry in the past replaces the licence.
            Assert.True(dm.RegisterLizenz(4711, 1234, 5, DateTime.Now.AddDays(-1), 0));
            Assert.False(dm.GetLizenzStatus(ref status, ref until));
            // An expired licence reads as refused, with status 9.
            Assert.Equal(9u, status);
        }
    }
}
