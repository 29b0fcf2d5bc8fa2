using System.IO.Compression;
using CysaTia.Classes;
using LibFunctions;
using Xunit;

namespace CysaTia.Tests
{
    /// <summary>
    /// Export of the hit list, the Fileee import, the page bookkeeping of TextManager and the cloud
    /// clients' reading of server replies.
    /// </summary>
    public class FileJobTests
    {
        /// <summary>Without Excel the list goes to %TEMP%\name.CSV in code page 1252: every value quoted and closed by ';', rows by CR LF.</summary>
        [Fact]
        public void ListExporterWritesTheHitListAsCsv()
        {
            string name = "Trefferliste-" + Guid.NewGuid().ToString("N");
            var exporter = new Vellaza.ListExporter();
            Assert.True(exporter.Open(name));
            exporter.AddColValue("Datum");
            exporter.AddColValue("Bezeichnung");
            exporter.NewRow();
            exporter.AddColValue("05.03.2024");
            exporter.AddColValue("Rechnung Müller");
            exporter.NewRow();
            exporter.Close();

            string file = Path.Combine(Path.GetTempPath(), name + ".CSV");
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Assert.Equal("\"Datum\";\"Bezeichnung\";\r\n\"05.03.2024\";\"Rechnung Müller\";\r\n", File.ReadAllText(file, System.Text.Encoding.GetEncoding(1252)));
            File.Delete(file);
        }

        /// <summary>
        /// The Fileee export (fileee-export.csv and .zip in the working folder, named with Windows
        /// separators as the importer builds them) is checked title by title; titles without a file
        /// in the zip are written to fileee-export.log.
        /// </summary>
        [Fact]
        public void FileeeImportLogsTitlesWithoutFile()
        {
            string folder = Path.Combine(Archive.Root, "fileee-" + Guid.NewGuid().ToString("N"));
            File.WriteAllLines(folder + "\\fileee-export.csv", new[]
            {
                "Titel,Ausstellungsdatum,Hochladedatum,Dokumententyp,Absender,Empfänger,Seiten,Kundennummer,Betrag,Währung,Rechnungsnummer,Bezahlt,Konto",
                "\"Rechnung Strom, Januar\",2024-01-10,2024-01-12,Rechnung,Stadtwerke,Erika,2,K-1,\"19,99\",EUR,R-7,true,DE89",
                "Kfz/Versicherung,2024-02-20,2024-02-21,Vertrag,Versicherung,Erika,1,,250,EUR,,,",
            });
            using (var zip = ZipFile.Open(folder + "\\fileee-export.zip", ZipArchiveMode.Create))
                zip.CreateEntry("Rechnung Strom, Januar.pdf");

            var importer = new FileeeImporter(folder);
            Assert.True(importer.OpenCSV());
            Assert.True(importer.OpenZip());
            importer.WriteProtokoll();
            Assert.Equal(new[] { "Keine Datei für den Titel \"Kfz/Versicherung\" vorhanden!" }, File.ReadAllLines(folder + "\\fileee-export.log"));
        }

        /// <summary>A quoted field may hold a line break, so one record spans two lines of the file.</summary>
        [Fact]
        public void FileeeImportReadsARecordWithAQuotedLineBreak()
        {
            string folder = Path.Combine(Archive.Root, "fileee-" + Guid.NewGuid().ToString("N"));
            File.WriteAllLines(folder + "\\fileee-export.csv", new[]
            {
                "Titel,Ausstellungsdatum,Hochladedatum,Dokumententyp,Absender,Empfänger,Seiten,Kundennummer,Betrag,Währung,Rechnungsnummer,Bezahlt,Konto",
                "Rechnung Strom,2024-01-10,2024-01-12,Rechnung,\"Stadtwerke",
                "Kundenservice\",Erika,2,K-1,\"19,99\",EUR,R-7,true,DE89",
                "Kfz/Versicherung,2024-02-20,2024-02-21,Vertrag,Versicherung,Erika,1,,250,EUR,,,",
            });
            using (var zip = ZipFile.Open(folder + "\\fileee-export.zip", ZipArchiveMode.Create))
                zip.CreateEntry("Rechnung Strom.pdf");

            var importer = new FileeeImporter(folder);
            Assert.True(importer.OpenCSV());
            Assert.True(importer.OpenZip());
            importer.WriteProtokoll();
            Assert.Equal(new[] { "Keine Datei für den Titel \"Kfz/Versicherung\" vorhanden!" }, File.ReadAllLines(folder + "\\fileee-export.log"));
        }

        /// <summary>Moving or removing a page renumbers the text pages so they stay with the document's pages.</summary>
        [Fact]
        public void TextManagerKeepsPageNumbersInStepWithTheDocument()
        {
            var text = new TextManager();
            Assert.Equal(0u, text.nAktPage);
            Assert.False(text.AddRightWord(false, true));
            text.OpenNewPage(1);
            text.AddWord("Rechnung", 10, 10, 90, 30);
            text.OpenNewPage(2);
            Assert.Equal(2u, text.nAktPage);
            text.MovePage(2, 1);
            Assert.Equal(1u, text.nAktPage);
            text.MovePage(1, 3);
            Assert.Equal(3u, text.nAktPage);
            text.RemovePage(1);
            Assert.Equal(0u, text.nAktPage);
        }

        /// <summary>
        /// Moving a page back shifts the page at the destination up; a page opened while other
        /// pages are cached but not this one is still opened.
        /// </summary>
        [Fact]
        public void TextManagerMovesThePageAtTheDestinationAndOpensAnUncachedPage()
        {
            var text = new TextManager();
            text.OpenNewPage(1);
            text.MovePage(2, 1);
            Assert.Equal(2u, text.nAktPage);
            text.CachedBitmap(2, 1000, 500, 1000, 500);
            text.CachedBitmap(3, 1000, 500, 1000, 500);
            text.OpenNewPage(1);
            Assert.Equal(1u, text.nAktPage);
        }

        /// <summary>The cloud clients' JSON reader: tab indentation, a string ending in an escaped backslash, an array ending in a bare value.</summary>
        [Theory]
        [InlineData("{\n\t\"name\": \"Rechnung.pdf\",\n\t\"id\": \"7\"\n}", "name", "Rechnung.pdf")]
        [InlineData("{\"path\": \"C:\\\\dir\\\\\", \"id\": \"7\"}", "path", "C:\\\\dir\\\\")]
        [InlineData("{\"parts\": [1, 2], \"id\": \"7\"}", "id", "7")]
        public void JsonBaseReadsValuesAfterTabsEscapesAndArrays(string json, string key, string value)
        {
            var reader = new JsonBase();
            Assert.True(reader.Read(json));
            Assert.Equal(value, reader.root.GetValueString(key));
            Assert.Equal("7", reader.root.GetValueString("id"));
        }

        /// <summary>A provider's config file that ends before the last item its reader takes (here Google's id_token) reads that item as empty.</summary>
        [Fact]
        public void CloudConfigWithAnItemMissingAtTheEndIsRead()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Archive.Root, "config-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(folder, "eARESTGoogle.DAT"), "I1:D0:S1:aS1:bS1:c");
            Assert.True(eAREST.Create(CloudProvider.ProviderTypes.Google).readConfig(folder));
        }

        /// <summary>A Dropbox folder listing keeps its files when it also holds a subfolder (no size, no date).</summary>
        [Fact]
        public void DropboxListingWithASubfolderKeepsTheFiles()
        {
            string page = "{\"entries\":[{\".tag\":\"file\",\"name\":\"0001_Rechnung.DAT\",\"id\":\"id:a\",\"server_modified\":\"2024-03-04T10:00:00Z\",\"size\":1234},"
                + "{\".tag\":\"folder\",\"name\":\"Alt\",\"id\":\"id:b\"}],\"cursor\":\"c1\",\"has_more\":false}";
            var list = eAREST.Create(CloudProvider.ProviderTypes.Dropbox).FilesInFolderReturn(page);
            Assert.NotNull(list);
            Assert.Contains(list, f => f.Filename == "0001_Rechnung.DAT" && f.FileSize == 1234);
        }
    }
}
