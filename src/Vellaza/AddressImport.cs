/*
 * Imports addresses from a semicolon-separated file: Import reads it whole in code page 1252,
 * checks a fixed 12-column header, then adds each row through CysaTia.App.databaseManager, reads
 * the stored address back and compares every field. Each row is also copied to a file named after
 * the input plus ".out.csv", prefixed by the code the database returned. Import and CheckValue
 * share nZeile and Fields, so CheckValue must run only after Fields holds the current, trimmed
 * row. The first error stops the import with a message and a false result.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LibFunctions;

namespace Vellaza
{
	internal class AddressImport
	{
		/// <summary>
		/// Expected header columns; their order is also the field order passed to AdressAddRow and
		/// checked by CheckValue.
		/// </summary>
		private string[] aHeader = { "Name1", "Name2", "Name3", "Land", "PLZ", "Ort", "Strasse", "EMail", "Telefon", "KundenNr", "Bankverbindung", "Website" };
		private int nZeile;
		private string[] Fields;

		/// <summary>
		/// Compares one imported field, picked by its position in aHeader, with the value stored in
		/// the database, exactly and case-sensitively; on a mismatch it reports the row, the column
		/// name and both values.
		/// </summary>
		private bool CheckValue(int nIndex, string sValue)
		{
			if (!((string)Fields[nIndex]).Equals(sValue))
			{
				AlertHandler.ShowError(AlertHandler.enQuelle.App, string.Format("Zeile {0}, der abgelete Wert für {1} ist falsch. {2} in der Eingabedatei, {3} in Vellaza.\n\rDer Import wird abgebrochen.\n\r{4} Adressen importiert.", nZeile, aHeader[nIndex], Fields[nIndex], sValue, nZeile - 1));
				return false;
			}
			return true;
		}// CheckValue()

		public async Task<bool> Import(string sFileName)
		{
			string sLine = "";
			try
			{
				// An Excel CSV is in the Windows ANSI code page (1252); a UTF-8 file with its mark reads as UTF-8.
				System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
				sLine = File.ReadAllText(sFileName, System.Text.Encoding.GetEncoding(1252));
			}
			catch (Exception ex)
			{
				await AlertHandler.ShowError(AlertHandler.enQuelle.App, string.Format("Die Eingabedatei {0} kann nicht geöffnet werden.\n\r{1}", sFileName, ex.Message));
				return false;
			}

			StringReader oReader = new StringReader(sLine);
			{
				sLine = oReader.ReadLine();
				if (string.IsNullOrEmpty(sLine))
				{
					return false;
				}

				nZeile = 1;

				// Splits on a semicolon only when an even number of quotes follows it, that is
				// outside quotes; a;"b;c";d yields a, "b;c" and d, with the quotes kept.
				Regex pattern = new Regex(@";(?=(?:[^""]*""[^""]*"")*(?![^""]*""))");

				Fields = new string[12];

				Fields = pattern.Split(sLine);
				// The header must have at least 12 columns in exactly this order, compared
				// ignoring case; a header with fewer columns is reported as wrong.
				for (int i = 0; i < 12; i++)
				{
					if (i >= Fields.Length || !aHeader[i].Equals(Fields[i], StringComparison.OrdinalIgnoreCase))
					{
						await AlertHandler.ShowError(AlertHandler.enQuelle.App, string.Format("Der Aufbau der Eingabedatei ist falsch. {0} als {1} Spalte erwartet, {2} erhalten", aHeader[i], i + 1, i < Fields.Length ? Fields[i] : ""));
						return false;
					}
				}

				using StreamWriter writer = new StreamWriter(sFileName + ".out.csv", false, System.Text.Encoding.UTF8);
				writer.Write("AccessKeyPartner;");
				writer.WriteLine(sLine);
				uint uiCode;
				uiCode = 0;

				sLine = oReader.ReadLine();
				// An empty line or the end of the text ends the import.
				while (!string.IsNullOrEmpty(sLine))
				{
					// nZeile counts records with the header as 1, so nZeile - 2 rows were added
					// before the current one.
					nZeile++;
					// A row continues on the next line while a quoted field is still open.
					while (sLine.Split('"').Length % 2 == 0 && oReader.Peek() >= 0)
						sLine += "\n" + oReader.ReadLine();

					Fields = pattern.Split(sLine);
					if (Fields.Length < 12)
					{
						await AlertHandler.ShowError(AlertHandler.enQuelle.App, string.Format("Zeile {0}, {1} Spalten erhalten, 12 erwartet.\n\rDer Import wird abgebrochen.\n\r{2} Adressen importiert.", nZeile, Fields.Length, nZeile - 2));
						return false;
					}

					for (int i = 0; i < 12; i++)
					{
						Fields[i] = Fields[i].Trim();
					}
					uiCode = CysaTia.App.databaseManager.AdressAddRow(0, Fields[0], Fields[1], Fields[2], Fields[3], Fields[4], Fields[5], Fields[6], Fields[7], Fields[8], Fields[9], Fields[10], Fields[11]);

					writer.Write(uiCode.ToString() + ";");
					writer.WriteLine(sLine);
					writer.Flush();

					// A code of zero means the row was not added; that row has already been
					// written to the output file with code 0.
					if (uiCode <= 0)
					{
						AlertHandler.ShowError(AlertHandler.enQuelle.App, string.Format("Zeile {0}, die Adresse konnte nicht angelegt werden. {1}.\n\rDer Import wird abgebrochen.\n\r{2} Adressen importiert.", nZeile, CysaTia.App.databaseManager.GetLastError(), nZeile - 2));
						return false;
					}

					AdressInfo oInfo = CysaTia.App.databaseManager.AdressGet(uiCode);
					int nIndex = 0;
					if (!CheckValue(nIndex++, oInfo.Name1)) return false;
					if (!CheckValue(nIndex++, oInfo.Name2)) return false;
					if (!CheckValue(nIndex++, oInfo.Name3)) return false;
					if (!CheckValue(nIndex++, oInfo.Land)) return false;
					if (!CheckValue(nIndex++, oInfo.PLZ)) return false;
					if (!CheckValue(nIndex++, oInfo.Ort)) return false;
					if (!CheckValue(nIndex++, oInfo.Strasse)) return false;
					if (!CheckValue(nIndex++, oInfo.EMail)) return false;
					if (!CheckValue(nIndex++, oInfo.Telefon)) return false;
					if (!CheckValue(nIndex++, oInfo.KundenNr)) return false;
					if (!CheckValue(nIndex++, oInfo.Bankverbindung)) return false;
					if (!CheckValue(nIndex++, oInfo.Website)) return false;

					sLine = oReader.ReadLine();
				}
				writer.Close();
			}
			await AlertHandler.ShowInfo(string.Format("{0} Adressen erfolgreich importiert", nZeile - 1));
			return true;
		}// Import()

	}// class AddressImport
}
