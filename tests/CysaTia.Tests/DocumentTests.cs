/*
 * Tests documents, each on a new archive. Rows are written, changed and deleted on
 * dm.databaseMapper and read back only through DatabaseManager.Search. Hits then calls FetchNext
 * until an entry keyed UInt32.MaxValue and closes the search. Titles runs one Search with the
 * given filters and returns the sorted titles, so assertions do not depend on hit order. Quick
 * search puts its own callback on the mapper's native hook and waits for each answer on a blocking
 * queue. The full-text test writes an OCR word file where VolltextAddAktDocument reads it.
 */
using LibFunctions;
using Xunit;

namespace CysaTia.Tests
{
    /// <summary>
    /// Documents: stored, found, changed and deleted; full text. DatabaseManager.AddRow, UpdateRow and
    /// DeleteDocument also build the page files through App.imageManager (WPF), so rows are written
    /// through the mapper they hand on to; searching goes through DatabaseManager.
    /// </summary>
    public class DocumentTests
    {
        /// <summary>
        /// This amount leaves an amount bound open, as None (MinValue) does for a date bound.
        /// </summary>
        const double NoAmount = DatabaseManager.BETRAG_EMPTY;
        static readonly DateTime None = DateTime.MinValue;

        /// <summary>Runs a search as the search page does and reads the hits up to the end marker.</summary>
        static List<DocInfo> Hits(DatabaseManager dm, int nFound)
        {
            var hits = new List<DocInfo>();
            // FetchNext does not return null at the end; the end marker is an entry with AccessKey
            // UInt32.MaxValue.
            for (DocInfo d = dm.FetchNext(); d.AccessKey != uint.MaxValue; d = dm.FetchNext())
                hits.Add(d);
            // The search is closed before the count is compared, so a failing assertion does not
            // leave it open for the next test.
            dm.CloseSearch();
            // The number Search returned must equal the number of entries fetched.
            Assert.Equal(nFound, hits.Count);
            return hits;
        }

        static string[] Titles(DatabaseManager dm, DateTime ablageVon, DateTime ablageBis, uint partner, DateTime von, DateTime bis, ushort docType,
            double betragVon, double betragBis, SearchFlags flags = null, string bez = "", string tags = "", string volltext = "")
        {
            int n = dm.Search(ablageVon, ablageBis, partner, von, bis, docType, betragVon, betragBis, flags, bez, tags, volltext);
            // Sorting by title gives a fixed order to compare against.
            return Hits(dm, n).Select(d => d.Bezeichnung).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void StoredDocumentIsFoundChangedAndDeleted()
        {
            var dm = Archive.Create();
            uint partner = dm.AdressAddRow(0, "Müller & Söhne", "", "", "DE", "50667", "Köln", "Domstraße 1", "", "", "", "", "");
            // The title with an emoji and umlauts, and two tags joined by ';', test text round
            // trips. The fifth argument 1 reads back as bSteuerRelevant true and the last argument
            // 0 as bBezahlt false.
            uint key = dm.databaseMapper.AddRow(partner, new DateTime(2024, 3, 5), 3, 1234.56, 1, "Rechnung 🚀 Größe", "Steuer;Büro", 2, 0);
            Assert.NotEqual(0u, key);

            var d = Hits(dm, dm.Search(None, None, 0, None, None, 0, NoAmount, NoAmount)).Single();
            // The partner's name and town come with the hit, taken from the linked address.
            Assert.Equal((key, partner, "Müller & Söhne", "Köln"), (d.AccessKey, d.AccessKeyPartner, d.PartnerName, d.PartnerOrt));
            Assert.Equal(("Rechnung 🚀 Größe", "Steuer;Büro", 1234.56, 3), (d.Bezeichnung, d.Tags, d.Betrag, d.DocType));
            Assert.Equal((new DateTime(2024, 3, 5), true, false), (d.Date, d.bSteuerRelevant, d.bBezahlt));
            // AblageDateTime is the moment of storing, so it is checked against a window around
            // now.
            Assert.InRange(d.AblageDateTime, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));

            // Passing partner 0 and empty tags clears them: the hit then has an empty PartnerName
            // and empty Tags, while the flags swap to false and true.
            Assert.True(dm.databaseMapper.UpdateRow(true, key, 0, new DateTime(2023, 12, 31), 5, 7.5, 0, "Vertrag", "", 2, 1));
            d = Hits(dm, dm.Search(None, None, 0, None, None, 0, NoAmount, NoAmount)).Single();
            Assert.Equal((key, 0u, "", "Vertrag", ""), (d.AccessKey, d.AccessKeyPartner, d.PartnerName, d.Bezeichnung, d.Tags));
            Assert.Equal((new DateTime(2023, 12, 31), 7.5, 5, false, true), (d.Date, d.Betrag, d.DocType, d.bSteuerRelevant, d.bBezahlt));

            Assert.True(dm.databaseMapper.DeleteDocument(key));
            Hits(dm, dm.Search(None, None, 0, None, None, 0, NoAmount, NoAmount));
        }

        /// <summary>Every filter of the search page, with its bounds: both ends of a range belong to it.</summary>
        [Fact]
        public void SearchFindsByEachFilterOfTheSearchPage()
        {
            var dm = Archive.Create();
            uint partner = dm.AdressAddRow(0, "Stadtwerke", "", "", "DE", "", "", "", "", "", "", "", "");
            var map = dm.databaseMapper;
            map.AddRow(partner, new DateTime(2024, 1, 10), 1, 19.99, 1, "Stromrechnung Januar", "Energie", 1, 0);
            map.AddRow(0, new DateTime(2024, 2, 20), 2, 250, 0, "Versicherung KFZ", "Auto;Energie", 1, 1);
            map.AddRow(0, new DateTime(2024, 3, 31), 1, 0.29, 1, "Parkschein", "", 1, 1);
            string[] all = { "Parkschein", "Stromrechnung Januar", "Versicherung KFZ" };
            DateTime today = DateTime.Today;

            // All three rows were stored today. Today to today finds each, while a range starting
            // tomorrow or ending yesterday finds none.
            Assert.Equal(all, Titles(dm, today, today, 0, None, None, 0, NoAmount, NoAmount));
            Assert.Empty(Titles(dm, today.AddDays(1), None, 0, None, None, 0, NoAmount, NoAmount));
            Assert.Empty(Titles(dm, None, today.AddDays(-1), 0, None, None, 0, NoAmount, NoAmount));
            Assert.Equal(new[] { "Stromrechnung Januar" }, Titles(dm, None, None, partner, None, None, 0, NoAmount, NoAmount));
            // Document-date bounds include the boundary day: from 20 Feb keeps 20 Feb and 31 Mar,
            // and up to 20 Feb keeps 10 Jan and 20 Feb.
            Assert.Equal(new[] { "Parkschein", "Versicherung KFZ" }, Titles(dm, None, None, 0, new DateTime(2024, 2, 20), None, 0, NoAmount, NoAmount));
            Assert.Equal(new[] { "Stromrechnung Januar", "Versicherung KFZ" }, Titles(dm, None, None, 0, None, new DateTime(2024, 2, 20), 0, NoAmount, NoAmount));
            Assert.Equal(new[] { "Parkschein", "Stromrechnung Januar" }, Titles(dm, None, None, 0, None, None, 1, NoAmount, NoAmount));
            // Amount bounds are inclusive: from 19.99 keeps 19.99 and 250, up to 19.99 keeps 0.29
            // and 19.99, and 0.29 to 0.29 keeps only the equal amount.
            Assert.Equal(new[] { "Stromrechnung Januar", "Versicherung KFZ" }, Titles(dm, None, None, 0, None, None, 0, 19.99, NoAmount));
            Assert.Equal(new[] { "Parkschein", "Stromrechnung Januar" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, 19.99));
            Assert.Equal(new[] { "Parkschein" }, Titles(dm, None, None, 0, None, None, 0, 0.29, 0.29));
            // Each flag filter pairs a Search switch with the wanted Is value; rows stored with a
            // 1 in that argument count as set.
            var steuer = new SearchFlags { SearchSteuerRelevant = true, IsSteuerRelevant = true };
            Assert.Equal(new[] { "Parkschein", "Stromrechnung Januar" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, steuer));
            var offen = new SearchFlags { SearchBezahlt = true, IsBezahlt = false };
            Assert.Equal(new[] { "Stromrechnung Januar" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, offen));
            // Title search ignores case and matches inside a word: "RECHNUNG" finds "Stromrechnung
            // Januar".
            Assert.Equal(new[] { "Stromrechnung Januar" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, null, "RECHNUNG"));
            Assert.Equal(new[] { "Stromrechnung Januar", "Versicherung KFZ" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, null, "", "Energie"));
            // Several tags joined by ';' must all be present, so only the row carrying both Auto
            // and Energie is found.
            Assert.Equal(new[] { "Versicherung KFZ" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, null, "", "Auto;Energie"));
            // Full text finds "kfz" in a title, although no page words were indexed for these
            // rows.
            Assert.Equal(new[] { "Versicherung KFZ" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, null, "", "", "kfz"));
        }

        /// <summary>
        /// Quick search (MainWindow.SearchBar_TextChanged, SearchBar_ItemSelected): the suggestions arrive as
        /// "N;text" lines with the prefix of their kind, as AutoComplete.FillData reads them; a chosen suggestion
        /// (flags 0) searches the field its prefix names. The library's answer is taken where
        /// DatabaseMapper.SearchAutoFillReady takes it (it hands it on to App, WPF).
        /// </summary>
        [Fact]
        public void QuickSearchSuggestsByKindAndFindsTheChosenSuggestion()
        {
            var dm = Archive.Create();
            // The library answers through a callback on another thread. Each answer is converted
            // and queued, and Answer waits up to ten seconds for the next one, throwing if none
            // arrives.
            var ready = new System.Collections.Concurrent.BlockingCollection<string>();
            Action<IntPtr> onReady = p => ready.Add(Archive.Lib<string>("StringFromNativeUtf8", p));
            string Answer() => ready.Take(new CancellationTokenSource(10000).Token);
            var mapperType = dm.databaseMapper.GetType();
            // The delegate must have the mapper's nested delegate type for the native setter to
            // accept it; the test's lambda then stands in for the mapper's own handler.
            var callback = Delegate.CreateDelegate(mapperType.GetNestedType("CallbackSearchAutoFillReady", System.Reflection.BindingFlags.NonPublic), onReady.Target, onReady.Method);
            mapperType.GetMethod("libSetCallbackSearchAutoFillReady", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { callback });
            uint partner = dm.AdressAddRow(0, "Bergmann GmbH", "", "", "DE", "69117", "Heidelberg", "", "", "", "", "", "");
            dm.AddTag("Bergtour");
            dm.AddDokuType("Bergsport");
            dm.databaseMapper.AddRow(partner, new DateTime(2024, 6, 1), 5, 80, 0, "Rechnung Bergmann", "Bergtour", 1, 0);
            dm.databaseMapper.AddRow(0, new DateTime(2024, 6, 2), 8, 0, 0, "Heidelberg Ausflug", "", 1, 0);

            // Mode 1 asks for suggestions for the typed text.
            Assert.True(dm.SearchAutofill("berg", 1));
            // Every line starts with "0;". Titles, tags, addresses and towns carry a label, the
            // document type "Bergsport" has none, and the last two are bare lowercase words. All
            // eight contain "berg" when case is ignored.
            Assert.Equal(new[] { "0;Bezeichnung: Heidelberg Ausflug", "0;Bezeichnung: Rechnung Bergmann", "0;Schlagwort: Bergtour", "0;Bergsport",
                "0;Adresse: Bergmann GmbH", "0;Ort: Heidelberg", "0;bergmann", "0;bergtour" }, Answer().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            string Chosen(string suggestion)
            {
                // Mode 0 searches by a chosen suggestion. Its answer is awaited and dropped so the
                // queue stays in step, then exactly one hit is read through FetchNext.
                Assert.True(dm.SearchAutofill(suggestion, 0));
                Answer();
                return Hits(dm, 1).Single().Bezeichnung;
            }
            // "Ort: Heidelberg" finds the row whose partner is in Heidelberg, not "Heidelberg
            // Ausflug", whose title holds the word: the prefix limits the search to its field.
            Assert.Equal("Rechnung Bergmann", Chosen("Ort: Heidelberg"));
            Assert.Equal("Rechnung Bergmann", Chosen("Adresse: Bergmann GmbH"));
            Assert.Equal("Rechnung Bergmann", Chosen("Schlagwort: Bergtour"));
            Assert.Equal("Heidelberg Ausflug", Chosen("Bezeichnung: Heidelberg Ausflug"));
            // Keeps the delegate reachable until here, so the garbage collector cannot collect it
            // while native code may still call it.
            GC.KeepAlive(callback);
        }

        /// <summary>
        /// The OCR words of the current document's pages (aktDokuPages/OCRPage_n.txt, one word a line
        /// "Left\tTop\tRight\tBottom\tText", as OpenCVMapper.FulltextWriteOCRFile writes them) go into
        /// the full-text index and are found by the search page's full-text field, all words required.
        /// </summary>
        [Fact]
        public void FullTextFindsTheWordsOfTheStoredPages()
        {
            var dm = Archive.Create();
            uint key = dm.databaseMapper.AddRow(0, new DateTime(2024, 5, 2), 4, 0, 0, "Auszug Mai", "", 1, 0);
            // The word file must lie in aktDokuPages under the data folder, named OCRPage_1.txt
            // for page 1.
            string pages = Path.Combine(Archive.DataDir, "aktDokuPages");
            Directory.CreateDirectory(pages);
            File.WriteAllLines(Path.Combine(pages, "OCRPage_1.txt"), new[] { "10\t10\t90\t30\tKontoauszug", "100\t10\t190\t30\tSparkasse", "10\t40\t90\t60\tÜberweisung" });
            uint nWords = 0;
            // nWords is filled by ref with the number of words indexed: three lines give 3.
            Assert.True(dm.databaseMapper.VolltextAddAktDocument(key, true, ref nWords));
            Assert.Equal(3u, nWords);

            // Full-text words match regardless of case, umlauts included: "überweisung" finds
            // "Überweisung".
            Assert.Equal(new[] { "Auszug Mai" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, null, "", "", "überweisung"));
            // Every word of the query must be present: "Sparkasse Kontoauszug" matches, while
            // "Sparkasse Girokonto" fails on the missing second word.
            Assert.Equal(new[] { "Auszug Mai" }, Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, null, "", "", "Sparkasse Kontoauszug"));
            Assert.Empty(Titles(dm, None, None, 0, None, None, 0, NoAmount, NoAmount, null, "", "", "Sparkasse Girokonto"));
            File.Delete(Path.Combine(pages, "OCRPage_1.txt"));
        }
    }
}
