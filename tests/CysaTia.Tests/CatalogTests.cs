/*
 * Tests the tag, document type and address catalogs, each on a new archive from Archive.Create.
 * Tag and document type lists are read by probing ids upward through List until the library
 * reports a count of UInt32.MaxValue. Renames and address changes go to dm.databaseMapper;
 * additions, lookups, searches and deletions go to the DatabaseManager. Each catalog test stores a
 * document that uses one entry. It then checks that deleting that entry is refused with
 * ConnectedData while an unused entry can be deleted, reading the reason from GetLastErrorId right
 * after the failing call.
 */
using LibFunctions;
using Xunit;

namespace CysaTia.Tests
{
    /// <summary>
    /// Tags, document types and addresses. Renames and the address change go through the mapper:
    /// DatabaseManager.UpdateTag, UpdateDokuType and AddressUpdate also flag the views through
    /// App.SetNeedsLoadDocs (WPF).
    /// </summary>
    public class CatalogTests
    {
        /// <summary>Reads a list the way the tag and document type pages do: ids from 1 until the count is UInt32.MaxValue.</summary>
        static Dictionary<int, (string Name, uint Docs)> List(Func<int, (string, uint)> get)
        {
            var list = new Dictionary<int, (string, uint)>();
            // Probing starts at id 1; id 0 is never asked for.
            for (int id = 1; ; id++)
            {
                var (name, count) = get(id);
                // Only the count ends the loop. An id whose name comes back null or empty is
                // skipped and probing goes on, so the keys of the result may have gaps.
                if (count == uint.MaxValue)
                    return list;
                if (!string.IsNullOrEmpty(name))
                    list[id] = (name, count);
            }
        }

        /// <summary>
        /// Each probe gets a new counter by ref, which GetTag fills with the number of documents
        /// carrying the tag; one stored row makes it 1.
        /// </summary>
        static Dictionary<int, (string Name, uint Docs)> Tags(DatabaseManager dm) =>
            List(id => { uint n = 0; string s = dm.GetTag(id, ref n); return (s, n); });

        /// <summary>
        /// Same probe for document types, with GetDokuType filling the document count.
        /// </summary>
        static Dictionary<int, (string Name, uint Docs)> DocTypes(DatabaseManager dm) =>
            List(id => { uint n = 0; string s = dm.GetDokuType(id, ref n); return (s, n); });

        [Fact]
        public void TagIsAddedRenamedAndDeletedOnlyWhenNoDocumentUsesIt()
        {
            var dm = Archive.Create();
            int steuer = dm.AddTag("Steuer 2024");
            // A second tag with non-ASCII letters; no document uses it, so it can be removed at
            // the end.
            int frei = dm.AddTag("Größe");
            Assert.True(steuer > 0 && frei > 0 && steuer != frei);
            // A name that differs only in case is refused: AddTag returns the negated id of the
            // existing tag, here -steuer, and sets DataDuplicate.
            Assert.Equal(-steuer, dm.AddTag("steuer 2024"));
            Assert.Equal(DatabaseManager.enError.DataDuplicate, dm.GetLastErrorId());
            // The row's tag text names the first tag, which raises its count to 1 and later blocks
            // its removal.
            dm.databaseMapper.AddRow(0, DateTime.Today, 1, 10, 0, "Beleg", "Steuer 2024", 1, 0);

            Assert.Equal(("Steuer 2024", 1u), Tags(dm)[steuer]);
            Assert.True(dm.databaseMapper.UpdateTag(steuer, "Steuer 2025"));
            Assert.Equal(steuer, dm.GetTag("Steuer 2025"));
            // With every filter empty (MinValue dates, 0 ids, BETRAG_EMPTY amounts) the search
            // finds the single row, whose Tags text already shows the new name.
            int n = dm.Search(DateTime.MinValue, DateTime.MinValue, 0, DateTime.MinValue, DateTime.MinValue, 0, DatabaseManager.BETRAG_EMPTY, DatabaseManager.BETRAG_EMPTY);
            Assert.Equal((1, "Steuer 2025"), (n, dm.FetchNext().Tags));
            dm.CloseSearch();

            // The tag still in use cannot be removed. After the unused one goes, only steuer
            // remains, so a new archive holds no tags of its own.
            Assert.False(dm.RemoveTag(steuer));
            Assert.Equal(DatabaseManager.enError.ConnectedData, dm.GetLastErrorId());
            Assert.True(dm.RemoveTag(frei));
            Assert.Equal(new[] { steuer }, Tags(dm).Keys);
        }

        [Fact]
        public void DocumentTypeIsAddedRenamedAndDeletedOnlyWhenNoDocumentUsesIt()
        {
            var dm = Archive.Create();
            // Unlike tags, a new archive already holds document types, so the count is taken first
            // and the later check depends only on the change.
            Assert.Equal(("Rechnung", "Sonstiges"), (DocTypes(dm)[5].Name, DocTypes(dm)[8].Name)); // AusgabenPage's default, DocType.DefaultID
            int before = DocTypes(dm).Count;
            int kfz = dm.AddDokuType("KFZ-Unterlagen");
            int arzt = dm.AddDokuType("Arztbrief");
            // AddRow takes the type id as a ushort, so the int returned by AddDokuType is
            // narrowed.
            dm.databaseMapper.AddRow(0, DateTime.Today, (ushort)kfz, 0, 0, "TÜV-Bericht", "", 1, 0);

            Assert.Equal(("KFZ-Unterlagen", 1u), DocTypes(dm)[kfz]);
            // A rename keeps the id and the document count.
            Assert.True(dm.databaseMapper.UpdateDokuTyp(kfz, "Fahrzeug"));
            Assert.Equal(("Fahrzeug", 1u), DocTypes(dm)[kfz]);
            // Renaming to a name that matches another type except for case fails with
            // DataDuplicate, as adding does.
            Assert.False(dm.databaseMapper.UpdateDokuTyp(arzt, "fahrzeug"));
            Assert.Equal(DatabaseManager.enError.DataDuplicate, dm.GetLastErrorId());

            Assert.False(dm.RemoveDokuType(kfz));
            Assert.Equal(DatabaseManager.enError.ConnectedData, dm.GetLastErrorId());
            Assert.True(dm.RemoveDokuType(arzt));
            // Of the two added types only kfz remains: before + 1.
            Assert.Equal(before + 1, DocTypes(dm).Count);
            Assert.False(DocTypes(dm).ContainsKey(arzt));
        }

        [Fact]
        public void AddressIsAddedChangedFoundFilledInAndDeleted()
        {
            var dm = Archive.Create();
            uint key = dm.AdressAddRow(0, "Bäckerei Groß", "Inh. Jürgen Weiß", "", "DE", "80331", "München", "Marienplatz 1",
                "info@baeckerei.example", "089 123", "K-42", "DE89370400440532013000", "https://baeckerei.example");
            uint other = dm.AdressAddRow(0, "Stadtwerke", "", "", "DE", "10115", "Berlin", "", "", "", "", "", "");
            // Keys are nonzero and distinct; key 0 is the own address.
            Assert.True(key > 0 && other > 0 && key != other);

            AdressInfo a = dm.AdressGet(key);
            Assert.Equal(("Bäckerei Groß", "Inh. Jürgen Weiß", "", "DE", "80331", "München", "Marienplatz 1"), (a.Name1, a.Name2, a.Name3, a.Land, a.PLZ, a.Ort, a.Strasse));
            Assert.Equal(("info@baeckerei.example", "089 123", "K-42", "DE89370400440532013000", "https://baeckerei.example", false),
                (a.EMail, a.Telefon, a.KundenNr, a.Bankverbindung, a.Website, a.IsEmpty));

            // AdressUpdate replaces every field: Name2 and Website, passed empty, read back empty
            // afterwards.
            Assert.True(dm.databaseMapper.AdressUpdate(key, 0, "Bäckerei Groß", "", "", "DE", "80333", "München", "Odeonsplatz 2", "", "", "", "", ""));
            Assert.Equal(("80333", "Odeonsplatz 2", "", ""), (dm.AdressGet(key).PLZ, dm.AdressGet(key).Strasse, dm.AdressGet(key).Name2, dm.AdressGet(key).Website));

            // Text filters ignore case and match part of a field: "groß" finds "Bäckerei Groß" and
            // "münchen" finds "München".
            Assert.Equal(1, dm.AdressSearch(DateTime.MinValue, DateTime.MinValue, 0, "groß", "", "", "münchen", "", "", "", "", "", ""));
            Assert.Equal(key, dm.AdressFetchNext().AccessKey);
            // The address list ends with null, while the document list ends with an entry keyed
            // UInt32.MaxValue.
            Assert.Null(dm.AdressFetchNext());
            dm.CloseSearch();
            // Both addresses were stored today, so today to today holds both. A lower bound of
            // tomorrow with an open upper bound holds none.
            Assert.Equal(2, dm.AdressSearch(DateTime.Today, DateTime.Today, 0, "", "DE", "", "", "", "", "", "", "", ""));
            dm.CloseSearch();
            Assert.Equal(0, dm.AdressSearch(DateTime.Today.AddDays(1), DateTime.MinValue, 0, "", "", "", "", "", "", "", "", "", ""));
            dm.CloseSearch();

            Assert.Equal(1, dm.AdressAutofill("bäck"));
            AdressInfoAutoFill f = dm.AdressFetchNextAutoFill();
            Assert.Equal((key, "Bäckerei Groß", "München"), (f.AccessKey, f.Name, f.Ort));
            // Autofill ends with an entry whose AccessKey is UInt32.MaxValue, not with null.
            Assert.Equal(uint.MaxValue, dm.AdressFetchNextAutoFill().AccessKey);

            // The row's first argument links it to the other address, which blocks deleting that
            // address.
            dm.databaseMapper.AddRow(other, DateTime.Today, 1, 0, 0, "Abschlag", "", 1, 0);
            Assert.False(dm.AdressDelete(other));
            Assert.Equal(DatabaseManager.enError.ConnectedData, dm.GetLastErrorId());
            Assert.True(dm.AdressDelete(key));
            // A deleted address reads as null, whereas key 0 reads as an empty entry.
            Assert.Null(dm.AdressGet(key));
        }

        /// <summary>The own address has the key 0; it reads as empty until it is first saved.</summary>
        [Fact]
        public void OwnAddressIsEmptyUntilSaved()
        {
            var dm = Archive.Create();
            AdressInfo own = dm.AdressGet(0);
            Assert.True(own.IsOwnAdress && own.IsEmpty);
            Assert.True(dm.databaseMapper.AdressUpdate(0, 0, "Erika Mustermann", "", "", "DE", "50667", "Köln", "Hohe Str. 5", "", "", "", "", ""));
            own = dm.AdressGet(0);
            Assert.Equal((0u, false, "Erika Mustermann", "Köln"), (own.AccessKey, own.IsEmpty, own.Name1, own.Ort));
            // The own address is left out of autofill: even after it is saved, the start of its
            // own name finds nothing.
            Assert.Equal(0, dm.AdressAutofill("Erika"));
        }

        [Theory]
        [InlineData("DE89370400440532013000", true)]
        [InlineData("DE89 3704 0044 0532 0130 00", true)]
        [InlineData("DE89370400440532013001", false)]
        [InlineData("DE8937040044053201300", false)]
        public void IbanIsCheckedByCountryLengthAndChecksum(string iban, bool valid)
        {
            // The second case is the first with spaces every four characters, the third changes
            // only the last digit, and the fourth drops one digit. Spaces are therefore ignored,
            // while a wrong check digit or a wrong length fails.
            Assert.Equal(valid, Archive.Create().CheckIban(iban));
        }
    }
}
