/*
 * Keeps two semicolon-separated suggestion files in the app path. Each file stores entries oldest
 * first, and both are returned newest first. The description list is cached in lastSuggestions
 * after its first non-empty load, and each description write updates the cache and the file
 * together under one lock. The share ID list has no cache and is read again from its file on each
 * call. Both writers skip a value already present; at the cap (50 descriptions, 20 share IDs) they
 * rewrite the whole file without its oldest entry, otherwise they append.
 */
using CysaTia;
using LibFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Vellaza
{
	/// <summary>
	/// handles things like a bez-autosuggest list on ocr screen and the shareid autosuggest list for share processing
	/// loads list at the first service call, returns last list on the following calls
	/// writes complete list every time
	/// </summary>
	public static class SuggestionsHelper
	{
		public static List<string> lastSuggestions = new List<string>();
		private static object lockObject = new object();
		static SemaphoreSlim SemaphoreSlim = new SemaphoreSlim(1);

		public static List<string> GetBezSuggestions()
		{
			lock (lockObject)
			{
				try
				{
					// Only an empty cache triggers a file read, so later calls return the same
					// list instance without touching the file.
					if (lastSuggestions.Count > 0) return lastSuggestions;



					if (!File.Exists(App.databaseManager.GetAppPath() + "/BezAutoSuggestions.txt"))
						return lastSuggestions;

					var lstStr =
						File
							.ReadAllText(
								App.databaseManager.GetAppPath() + "/BezAutoSuggestions.txt")
							.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

					// The file holds entries oldest first; reversing puts the newest at index 0.
					lastSuggestions = lstStr.Reverse().ToList();
				}
				catch (Exception ex)
				{
					Tracer.LogException("App GetBezSuggestions", ex);
				}

				return lastSuggestions;
			}
		}

		public static async Task<List<string>> GetBezSuggestionsAsync()
		{
			// The semaphore lets one async load run at a time; the returned value is the shared
			// lastSuggestions list itself.
			await SemaphoreSlim.WaitAsync();
			await Task.Run(() =>
			{
				try
				{
					GetBezSuggestions();
				}
				catch (Exception ex)
				{
					Tracer.LogException("App GetBezSuggestionsAsync", ex);
				}
			});

			SemaphoreSlim.Release();

			return lastSuggestions;
		}

		public static void WriteBezSuggestions(string newBez)
		{
			lock (lockObject)
			{
				try
				{
					newBez = newBez.Trim();

					// Reversed view of the newest-first cache, so it runs in file order, oldest
					// first.
					var lstStr = Enumerable.Reverse(lastSuggestions);

					if (lstStr.Contains(newBez))
					{
						AppCenterManager.TrackEvent("BezSuggestions", "Add already contains");
						return;
					}
					var count = lstStr.Count();

					if (count >= 50) // kick oldest item
					{
						AppCenterManager.TrackEvent("BezSuggestions", "Replace >= 50");
						List<string> listNew = new List<string>();

						var stringOut = new StringBuilder();
						// Starting at 1 skips the oldest entry. For example, with 50 entries the
						// file gets 49 old ones plus newBez, and listNew gets cache items 0 to 48
						// with newBez put in front.
						for (int i = 1; i < count; i++)
						{
							stringOut.Append(lstStr.ElementAt(i) + ";"); // Im File so wie es kommt ohne .reverse()!
							listNew.Add(lastSuggestions[i - 1]);
						}

						stringOut.Append(newBez + ";");
						listNew.Insert(0, newBez);

						using (StreamWriter writer = new StreamWriter(App.databaseManager.GetAppPath() + "/BezAutoSuggestions.txt", false))
						{
							writer.Write(stringOut.ToString());
						}

						lastSuggestions.Clear();
						lastSuggestions.AddRange(listNew);
					}
					else
					{
						AppCenterManager.TrackEvent("BezSuggestions", "Add new suggestion");
						using (StreamWriter writer = new StreamWriter(App.databaseManager.GetAppPath() + "/BezAutoSuggestions.txt", true))
						{
							// The leading separator gives an empty entry when the file is new, and
							// the RemoveEmptyEntries split drops it on reading.
							writer.Write(";" + newBez);
						}
						lastSuggestions.Insert(0, newBez);
					}
				}
				catch (Exception ex)
				{
					Tracer.LogException("App WriteBezSuggestions", ex);
				}
			}
		}

		public static async Task<bool> WriteBezSuggestionsAsync(string newBez)
		{
			await Task.Run(() =>
			{
				WriteBezSuggestions(newBez);
			});
			return true;
		}


		public static List<string> GetShareIDSuggestions()
		{
			List<string> lstSugg = new List<string>();

			try
			{
				var filePath = App.databaseManager.GetAppPath() + "/ShareIDSuggestions.txt";

				if (!File.Exists(filePath))
					return lstSugg;

				var lstStr =
					File.ReadAllText(filePath).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

				lstSugg = lstStr.Reverse().ToList();
			}
			catch (Exception ex)
			{
				Tracer.LogException("App GetShareIDSuggestions", ex);
			}

			return lstSugg;
		}

		public static void WriteShareIDSuggestions(string newBez)
		{
			try
			{
				var lstSugg = GetShareIDSuggestions();

				// Unlike the description writer, this compares the value without trimming it.
				if (lstSugg.Contains(newBez))
				{
					AppCenterManager.TrackEvent("ShareIDSuggestions", "Add already contains");
					return;
				}
				var filePath = App.databaseManager.GetAppPath() + "/ShareIDSuggestions.txt";
				if (lstSugg.Count >= 20) // kick oldest item
				{
					AppCenterManager.TrackEvent("ShareIDSuggestions", "Replace >= 20");

					var stringOut = new StringBuilder();
					// lstSugg is newest first, so index Count-1-i walks from the second oldest to
					// the newest. This drops the oldest entry and keeps file order.
					for (int i = 1; i < lstSugg.Count; i++)
					{
						stringOut.Append(lstSugg[lstSugg.Count - 1 - i] + ";");
					}

					stringOut.Append(newBez + ";");
					using (StreamWriter writer = new StreamWriter(filePath, false))
					{
						writer.Write(stringOut.ToString());
					}
				}
				else
				{
					AppCenterManager.TrackEvent("ShareIDSuggestions", "Add new suggestion");
					using (StreamWriter writer = new StreamWriter(filePath, true))
					{
						writer.Write(";" + newBez);
					}
				}
			}
			catch (Exception ex)
			{
				Tracer.LogException("App ShareIDSuggestions", ex);
			}
		}
	}
}
