using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vellaza
{
	using CysaTia;
	using LibFunctions;

	public class DocType
	{
		private List<DokTypModel> DocTypeList;

		/// <summary>
		/// Category id used for new documents.
		/// </summary>
		const int _DefaultID = 8;

		private object lockObject = new object();

		/// <summary>
		/// Looks up the cached list under the lock, since getDokTypList may refill it on another
		/// thread.
		/// </summary>
		private DokTypModel FindDocType(Predicate<DokTypModel> match)
		{
			lock (lockObject)
			{
				return DocTypeList.Find(match);
			}
		}

		/// <summary>
		/// standard constructor
		/// Lädt einmalig die vorhandenen Doktypen aus der DB in die Liste DocTypeList
		/// </summary>
		public DocType()
		{
			DocTypeList = new List<DokTypModel>();
			LoadDocType();
		}

		/// <summary>
		/// Liefert den standard Doktyp fuer neue Dokumente.
		/// </summary>
		public int DefaultID
		{
			get
			{
				return _DefaultID;
			}
		}
		public string DefaultText
		{
			get
			{
				return getDocType(_DefaultID);
			}
		}

		/// <summary>
		/// Laed alle unterstuetzten Dokumenttypen aus der Datenbank in eine Liste.
		/// </summary>
		/// <returns>TRUE, wenn die Daten geladen wurden.</returns>
		private bool LoadDocType()
		{
			lock (lockObject)
			{
				// DatenLaden////////
				int docTypeId = 1;
				uint nCount = 0;
				string sDTyp = "";
				DocTypeList.Clear();

				// Waits up to 20000 ms for the search lock. On timeout the list has already been
				// cleared and stays empty.
				if (!App.databaseManager._DBLock.Lock(DatabaseManager.DBLock.LockedBy.Search, 20000))
				{
					return false;
				}

				do
				{
					sDTyp =
						App.databaseManager.GetDokuType(
							docTypeId,
							ref nCount
						);
					if ((sDTyp != null) &&
						(sDTyp.Length > 0)
					)
					{
						DocTypeList.Add(
								new DokTypModel
								{
									Text = sDTyp,
									Id = docTypeId,
									countDocs = nCount.ToString()
								}
						);
					}

					docTypeId++;
				} while (nCount != uint.MaxValue);
				// Releases the search that was opened by the lock above.
				App.databaseManager.CloseSearch();
				return true;
			}
		}

		/// <summary>
		/// Ändert den Doktyp-String innerhalb einer Datenbank.
		/// Danach wird der Text auch in der geladenen Liste geändert.
		/// </summary>
		/// <param name="nDocTypId">Doktyp Nummer, die geaendert werden soll.</param>
		/// <param name="newText">Neuer Doktyp Text.</param>
		/// <returns>TRUE, wenn der Text innerhalb der Datenbank geändert werden konnte.</returns>
		public bool updateDocType(int nDocTypId, string newText)
		{
			if (!App.databaseManager.UpdateDokuType(nDocTypId, newText))
			{
				return false;
			}
			// The database is changed first and the cached list only after that succeeds.
			var dTypUpd = FindDocType(x => x.Id == nDocTypId);
			if (dTypUpd != null)
			{
				dTypUpd.Text = newText;
			}

			return true;
		}

		/// <summary>
		/// Fuegt einen neuen Doktyp String in die Datenbank ein.
		/// </summary>
		/// <param name="newText">Doktyp Text, der hinzugefügt werden soll.</param>
		/// <returns>Nummer des neuen Doktyps, 0 bei leerem Text.</returns>
		public int addDocType(string newText)
		{
			if (string.IsNullOrWhiteSpace(newText))
			{
				return 0;
			}

			// The new category is not added to DocTypeList. getDocType reloads it when the id
			// exceeds the list count.
			var newId = App.databaseManager.AddDokuType(newText);

			return newId;
		}

		/// <summary>
		/// Gibt den Doktyp Text anhand der Doktyp Nummer zurueck.
		/// </summary>
		/// <param name="nDocTypId">Doktyp Nummer des Doktyps, dessen Doktyp Text geliefert werden soll.</param>
		/// <returns>Doktyp Text oder "unknown Doctyp".</returns>
		public string getDocType(int nDocTypId)
		{
			// An id greater than the number of loaded entries is treated as possibly new and
			// triggers a reload from the database.
			if (nDocTypId > DocTypeList.Count)
			{
				LoadDocType();
			}

			var dTyp = FindDocType(x => x.Id == nDocTypId);
			if (dTyp == null)
			{
				return "unknown Doctyp " + nDocTypId.ToString();
			}
			return dTyp.Text;
		}

		public int getDocTypeCount()
		{
			return DocTypeList.Count();
		}

		/// <summary>
		/// Returns the category Id, not its list position. Blank input gives 0 and an unknown name
		/// gives -1.
		/// </summary>
		public int getDocTypeIndex(string dokType)
		{
			if (string.IsNullOrWhiteSpace(dokType))
			{
				return 0;
			}

			var index = FindDocType(x => x.Text == dokType);
			if (index == null)
			{
				return -1;
			}
			return index.Id;
		}

		/// <summary>
		/// Gibt die Liste aller in DB vorhandenen DokTypen zurück.
		/// Ruft vorher noch die Funktion LoadDocType() auf, bevor zurückgegeben wird.
		/// </summary>
		/// <returns>DokTypList</returns>
		public async Task<List<DokTypModel>> getDokTypList()
		{
			await Task.Run(() =>
			{
				LoadDocType();
			});

			// Returns the shared cached list, not a copy.
			return DocTypeList;
		}

		public List<DokTypModel> getDokTypList(string sStart)
		{
			lock (lockObject)
			{
				// Case-insensitive prefix match. FindAll returns a new list.
				return DocTypeList.FindAll(x => x.Text
					.StartsWith(sStart, StringComparison.OrdinalIgnoreCase));
			}
		}
	}
}
