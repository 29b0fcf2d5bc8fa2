/*
 * Reads a comma-separated export into FileeeData records, marks which records have a matching file
 * inside a zip archive, and writes a log of titles that have none. OpenCSV, OpenZip and
 * WriteProtokoll share the _aFileeeData list and use fixed file names in the working folder, so
 * they must run in that order: OpenZip sets FileExists only on records already loaded, and
 * WriteProtokoll reports from those flags.
 */
namespace CysaTia.Classes
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// FileeeData
	/// </summary>
	public class FileeeData
	{
		public string Titel { get; set; }

		public DateTime Ausstellungsdatum { get; set; }

		public DateTime Hochladedatum { get; set; }

		public string Dokumententyp { get; set; }

		public string Absender { get; set; }

		public string Empfaenger { get; set; }

		public int Seiten { get; set; }

		public string Kundennummer { get; set; }

		public string Betrag { get; set; }

		public string Waehrung { get; set; }

		public string Rechnungsnummer { get; set; }

		public bool? Bezahlt { get; set; }

		public string Konto { get; set; }

		public bool FileExists { get; set; }
	}

	/// <summary>
	/// FileeeImporter
	/// </summary>
	public class FileeeImporter
	{
		string _sWorkingFolder;

		/// <summary>
		/// Filled only by OpenCSV and never cleared, so a second OpenCSV call appends every record
		/// again.
		/// </summary>
		List<FileeeData> _aFileeeData = new List<FileeeData>();

		public FileeeImporter(string WorkingFolder)
		{
			_sWorkingFolder = WorkingFolder;
		}

		public DateTime GetDate(string Value)
		{
			DateTime dRes;

			// Empty or unparseable text yields DateTime.MinValue instead of throwing; parsing
			// follows the current culture.
			if (!DateTime.TryParse(Value, out dRes))
			{
				dRes = DateTime.MinValue;
			}
			return dRes;
		}

		public int GetInt(string Value)
		{
			int nRes = 0;

			// TryParse leaves nRes at 0 on failure, so "abc" or an empty field gives 0 pages.
			int.TryParse(Value, out nRes);

			return nRes;
		}

		public bool? GetBool(string Value)
		{
			// An empty field maps to null (unknown); non-empty text other than "true" or "false"
			// (case-insensitive) gives false.
			if (string.IsNullOrEmpty(Value))
			{
				return null;
			}
			bool bRes = false;

			bool.TryParse(Value, out bRes);

			return bRes;
		}

		public bool OpenCSV()
		{
			string CSVFileName = $@"{_sWorkingFolder}\fileee-export.csv";

			if (!File.Exists(CSVFileName))
			{
				LibFunctions.Tracer.Error($"Die Datei {CSVFileName} existiert nicht!");

				return false;
			}

			using (StreamReader sr = new StreamReader(CSVFileName, Encoding.UTF8))
			{
				bool bIsFirstCol = true;

				while (sr.Peek() > 0)
				{
					// The first line is the header row and is read and discarded.
					if (bIsFirstCol)
					{
						sr.ReadLine();

						bIsFirstCol = false;
					}
					else
					{
						var sLine = sr.ReadLine();

						// A record continues on the next line while a quoted field is still open.
						while (sLine != null && sLine.Count(c => c == '\"') % 2 != 0 && !sr.EndOfStream)
						{
							sLine += "\n" + sr.ReadLine();
						}

						string[] cols;

						// Splits only on commas followed by an even number of quotes up to the end
						// of the line, i.e. commas outside quoted fields: a,"b,c",d gives a, "b,c"
						// and d.
						Regex rx = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");

						if (!string.IsNullOrEmpty(sLine))
						{
							cols = rx.Split(sLine);

							for (int i = 0; i < cols.Length; i++)
							{
								// Strips the surrounding quotes, so "b,c" becomes b,c; leading
								// spaces are also removed.
								cols[i] = cols[i].TrimStart(' ', '\"');
								cols[i] = cols[i].TrimEnd('\"');
							}

							FileeeData fileee = new FileeeData();
							fileee.Titel              = cols[0];
							fileee.Ausstellungsdatum  = GetDate(cols[1]); 
							fileee.Hochladedatum      = GetDate(cols[2]);
							fileee.Dokumententyp      = cols[3];
							fileee.Absender           = cols[4];
							fileee.Empfaenger         = cols[5];
							fileee.Seiten             = GetInt(cols[6]);
							fileee.Kundennummer       = cols[7];
							fileee.Betrag             = cols[8];
							fileee.Waehrung           = cols[9];
							fileee.Rechnungsnummer    = cols[10];
							fileee.Bezahlt            = GetBool(cols[11]);
							fileee.Konto              = cols[12];

							_aFileeeData.Add(fileee);
						}
					}
				}

				return true;
			}
		}

		string ReplaceInvalidChars(string Filename)
		{
			// Each invalid file name character becomes "_", e.g. A/B gives A_B, so titles can be
			// compared with entry names in the archive.
			return string.Join("_", Filename.Split(Path.GetInvalidFileNameChars()));
		}

		public bool OpenZip()
		{
			string ZipFileName = $@"{_sWorkingFolder}\fileee-export.zip";

			if (!File.Exists(ZipFileName))
			{
				LibFunctions.Tracer.Error($"Die Datei {ZipFileName} existiert nicht!");

				return false;
			}
			
			using (ZipArchive archive = ZipFile.OpenRead(ZipFileName))
			{
				foreach (var Entry in _aFileeeData)
				{
					// Compares the entry name without folder and extension to the sanitized title,
					// exactly and case-sensitively.
					Entry.FileExists = archive.Entries.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.FullName) == ReplaceInvalidChars(Entry.Titel)) != null;
				}
			}

			return true;
		}

		public void WriteProtokoll()
		{
			string LogFileName = $@"{_sWorkingFolder}\fileee-export.log";

			// Overwrites any earlier log; only titles without a matching file are written.
			using (StreamWriter Log = new StreamWriter(LogFileName, false))
			{
				foreach (var Entry in _aFileeeData)
				{
					if (!Entry.FileExists)
					{
						Log.WriteLine($@"Keine Datei für den Titel ""{Entry.Titel}"" vorhanden!");
					}
				}
			}
		}
    }
}
