namespace CysaTia.Classes
{
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Mail;
	using System.Reflection;
	using System.Text;
	using LibFunctions;

	/// <summary>
	/// MailUtility
	/// </summary>
	public static class MailUtility
	{
		public static void SaveEML(this MailMessage message, string filename, bool addUnsentHeader = true)
		{
			using (var file = File.Open(filename, FileMode.Create))
			{
				if (addUnsentHeader)
				{
					// The writer is not disposed, so the file stream stays open for the mail
					// writer.
					var writer = new BinaryWriter(file);
					// This header makes mail programs open the file as an unsent draft.
					writer.Write(Encoding.UTF8.GetBytes("X-Unsent: 1" + System.Environment.NewLine));
				}

				// Get reference to hidden constructor of MailWriter
				var mailWriterContructor = typeof(SmtpClient).Assembly.GetType("System.Net.Mail.MailWriter")
						.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Stream), typeof(bool) }, null);

				// Uses internal framework members by reflection, so it depends on the exact .NET
				// implementation (here .NET 10: MailWriter(Stream, bool encodeDefault) and the
				// generic SendAsync<TIOAdapter>, run synchronously with SyncReadWriteAdapter).
				var mailWriter = mailWriterContructor.Invoke(new object[] { file, true });
				var sendMethod = typeof(MailMessage).GetMethod("SendAsync", BindingFlags.Instance | BindingFlags.NonPublic)
						.MakeGenericMethod(typeof(SmtpClient).Assembly.GetType("System.Net.SyncReadWriteAdapter"));
				// The two true arguments (sendEnvelope, allowUnicode) follow the writer, as before.
				((System.Threading.Tasks.Task)sendMethod.Invoke(message, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { mailWriter, true, true, System.Threading.CancellationToken.None }, null)).GetAwaiter().GetResult();

				// Finally get reference to internal Close method and call it to close the MailWriter
				var closeMethod = mailWriter.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic);
				closeMethod.Invoke(mailWriter, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { }, null);
			}
		}

		/// <summary>
		/// Erstellt eine ungesendete EML-Datei mit der Anlage und öffnet sie im Standard-Mailprogramm.
		/// </summary>
		public static bool SendNoMapiEML(string To, string Subject, string Body, string PathName)
		{
			using var message = new MailMessage();

			if (!string.IsNullOrEmpty(To))
			{
				// The recipient is set as To.
				message.To.Add(new MailAddress(To));
			}
			message.Subject = Subject;
			message.IsBodyHtml = true;
			message.Body = Body;
			message.Attachments.Add(new Attachment(PathName));

			// Always the same file name, so each call overwrites the previous draft.
			var fileName = Path.GetTempPath() + "/VellazaMail.eml";
			message.SaveEML(fileName, true);
			
			// Opens the file with the program associated with .eml.
			Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });

			return true;
		}

		/// <summary>
		/// String in einen URL String konvertieren. 
		/// </summary>
		public static string StringToUrlString(string s)
		{
			// Spaces are swapped for "§" first, so they come out as "%20" instead of "+"; a real
			// "§" in the text becomes "%20" as well.
			return WebUtility.UrlEncode(s.Replace(" ", "§")).Replace("%C2%A7", "%20");
		}

		/// <summary>
		/// Öffnet eine mailto-Adresse; der Pfad der Anlage wird im Text genannt.
		/// </summary>
		public static bool SendNoMapi(string To, string Subject, string Body, string PathName)
		{
			string Msg =
					"*********************************************\n" +
					"Ihr aktuelles Mailsystem kann keine Anlagen einfügen.\n" +
					"Fügen Sie bitte die folgende Datei als Anlage ein.\n" +
					$"{PathName}\n" +
					"*********************************************\n" +
					$"{Body}";

			string FormatStr = "mailto:?to={0}&subject={1}&body={2}";

			// To is inserted without encoding.
			var UrlString = string.Format(FormatStr, To, StringToUrlString(Subject), StringToUrlString(Msg));

			try
			{
				Process.Start(new ProcessStartInfo(UrlString) { UseShellExecute = true });
			}
			catch (System.Exception Ex)
			{
				// The result of the logging call is returned as the outcome.
				return Tracer.LogException($"SendNoMapi {UrlString}", Ex);
			}

			return true;
		}
	}
}
