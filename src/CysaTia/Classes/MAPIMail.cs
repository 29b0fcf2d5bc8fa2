namespace CysaTia.Classes
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using LibFunctions;

	/// <summary>
	/// Öffnet eine neue Mail im Standard-Mailprogramm über Windows Simple MAPI (MAPISendMailW):
	/// der Benutzer sieht die Mail mit Empfänger, Text und Anlagen und sendet sie selbst. Ohne
	/// MAPI-fähiges Mailprogramm (Windows-10-Mail, kein Mailprogramm) oder wenn MAPI scheitert,
	/// wird eine mailto-Adresse geöffnet (MailUtility.SendNoMapi); die Pfade der Anlagen stehen
	/// dann im Text. Muss auf dem UI-Thread laufen.
	/// </summary>
	public class MAPIMail
	{
		#region Simple MAPI
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private class MapiMessageW
		{
			public uint ulReserved;
			public string lpszSubject;
			public string lpszNoteText;
			public string lpszMessageType;
			public string lpszDateReceived;
			public string lpszConversationID;
			public uint flFlags;
			public IntPtr lpOriginator;
			public uint nRecipCount;
			public IntPtr lpRecips;
			public uint nFileCount;
			public IntPtr lpFiles;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct MapiRecipDescW
		{
			public uint ulReserved;
			public uint ulRecipClass;
			public string lpszName;
			public string lpszAddress;
			public uint ulEIDSize;
			public IntPtr lpEntryID;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct MapiFileDescW
		{
			public uint ulReserved;
			public uint flFlags;
			public uint nPosition;
			public string lpszPathName;
			public string lpszFileName;
			public IntPtr lpFileType;
		}

		[DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
		private static extern uint MAPISendMailW(IntPtr lhSession, IntPtr ulUIParam, MapiMessageW lpMessage, uint flFlags, uint ulReserved);

		private const uint MAPI_LOGON_UI = 0x00000001;
		private const uint MAPI_DIALOG = 0x00000008;
		private const uint MAPI_TO = 1;
		private const uint SUCCESS_SUCCESS = 0;
		private const uint MAPI_USER_ABORT = 1;
		#endregion

		/// <summary>
		/// Mail ohne Empfänger mit einer Anlage.
		/// </summary>
		public bool Send(string Subject, string Body, string AttachmentPath)
		{
			return Send(Subject, Body, "", "", new List<string> { AttachmentPath });
		}

		/// <summary>
		/// Returns true when the mail was handed to the user's mail program, false when the user
		/// cancelled it or nothing could be opened.
		/// </summary>
		public bool Send(string Subject, string Body, string ToName, string ToAddress, List<string> Attachments)
		{
			// Missing attachments (e.g. an empty history export) are left out instead of failing the mail.
			List<string> files = new List<string>();
			foreach (string sFile in Attachments ?? new List<string>())
			{
				if (!string.IsNullOrEmpty(sFile) && File.Exists(sFile))
					files.Add(sFile);
				else
					Tracer.Warning("MAPIMail Anlage fehlt: " + sFile);
			}

			// Also stores the client type in DefaultMail.mailClientTyp, which callers read afterwards.
			DefaultMail.MailClientTyp mailClient = DefaultMail.getDefaultMailClient();
			if (mailClient != DefaultMail.MailClientTyp.Windows10 && mailClient != DefaultMail.MailClientTyp.NoMailClient)
			{
				uint rc = SendMapi(Subject, Body, ToName, ToAddress, files);
				if (rc == SUCCESS_SUCCESS)
					return true;
				if (rc == MAPI_USER_ABORT)
				{
					Tracer.Info("MAPIMail Send abgebrochen");
					return false;
				}
				Tracer.Error($"MAPIMail MAPISendMail failed rc:{rc} MailClient:{mailClient}");
			}
			return SendNoMapi(Subject, Body, ToAddress, files);
		}

		private uint SendMapi(string Subject, string Body, string ToName, string ToAddress, List<string> files)
		{
			MapiMessageW message = new MapiMessageW();
			message.lpszSubject = Subject ?? "";
			message.lpszNoteText = Body ?? "";
			int sizeRecip = Marshal.SizeOf(typeof(MapiRecipDescW));
			int sizeFile = Marshal.SizeOf(typeof(MapiFileDescW));
			try
			{
				if (!string.IsNullOrEmpty(ToAddress))
				{
					MapiRecipDescW recip = new MapiRecipDescW();
					recip.ulRecipClass = MAPI_TO;
					recip.lpszName = string.IsNullOrEmpty(ToName) ? ToAddress : ToName;
					recip.lpszAddress = "SMTP:" + ToAddress;
					message.lpRecips = Marshal.AllocHGlobal(sizeRecip);
					Marshal.StructureToPtr(recip, message.lpRecips, false);
					message.nRecipCount = 1;
				}
				if (files.Count > 0)
				{
					message.lpFiles = Marshal.AllocHGlobal(sizeFile * files.Count);
					for (int i = 0; i < files.Count; i++)
					{
						MapiFileDescW file = new MapiFileDescW();
						// 0xFFFFFFFF: the client places the attachment itself.
						file.nPosition = 0xFFFFFFFF;
						file.lpszPathName = Path.GetFullPath(files[i]);
						file.lpszFileName = Path.GetFileName(files[i]);
						Marshal.StructureToPtr(file, message.lpFiles + i * sizeFile, false);
						message.nFileCount++;
					}
				}
				return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
			}
			catch (Exception ex)
			{
				Tracer.LogException("MAPIMail SendMapi", ex);
				return uint.MaxValue;
			}
			finally
			{
				if (message.lpRecips != IntPtr.Zero)
				{
					Marshal.DestroyStructure(message.lpRecips, typeof(MapiRecipDescW));
					Marshal.FreeHGlobal(message.lpRecips);
				}
				if (message.lpFiles != IntPtr.Zero)
				{
					for (int i = 0; i < message.nFileCount; i++)
						Marshal.DestroyStructure(message.lpFiles + i * sizeFile, typeof(MapiFileDescW));
					Marshal.FreeHGlobal(message.lpFiles);
				}
			}
		}

		/// <summary>
		/// mailto: ohne Anlagen direkt, sonst MailUtility.SendNoMapi mit den Pfaden im Text.
		/// </summary>
		private bool SendNoMapi(string Subject, string Body, string ToAddress, List<string> files)
		{
			if (files.Count > 0)
				return MailUtility.SendNoMapi(ToAddress, Subject ?? "", Body ?? "", string.Join("\n", files));
			string UrlString = string.Format("mailto:?to={0}&subject={1}&body={2}", ToAddress, MailUtility.StringToUrlString(Subject ?? ""), MailUtility.StringToUrlString(Body ?? ""));
			try
			{
				Process.Start(new ProcessStartInfo(UrlString) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				return Tracer.LogException($"MAPIMail SendNoMapi {UrlString}", ex);
			}
			return true;
		}
	}
}
