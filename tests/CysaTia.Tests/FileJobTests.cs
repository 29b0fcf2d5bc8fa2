using System.IO.Compression;
using CysaTia.Classes;
using LibFunctions;
using Xunit;

namespace CysaTia.Tests
{
    /// <summary>Export of the hit list, the Fileee import and the page bookkeeping of TextManager.</summary>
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

        /// <summary>Moving or removing a page renumbers the text pages so they stay with the document's pages.</summary>
        [Fact]
        public void TextManagerKeepsPageNumbersInStepWithTheDocument()
        {
            var text = new TextManager();
            Assert.Equal(0u, text.nAktPage);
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
    }
}
