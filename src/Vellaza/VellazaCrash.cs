/*
 * Defines an exception that can carry a stack trace given as text, plus a
 * ResourceReferenceProperty string that survives binary serialization.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Crashes;
using Microsoft.Toolkit.Wpf.UI.Controls;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using static System.Reflection.Assembly;

/*
 * In diesem File sind alle Anpassungenen in Zusammenhang mit der Behandlung des CysaTia-Crashes
 */
namespace Vellaza
{
	[Serializable]
	public class VellazaCrash : Exception
	{
		public string ResourceReferenceProperty { get; set; }

		private string sTrace = "";

		public VellazaCrash()
		{
			sTrace = "";
		}

		public VellazaCrash(string message)
			: base(message)
		{
			sTrace = "";
		}

		public VellazaCrash(string message, string Trace)
			: base(message)
		{
			sTrace = Trace;
		}// ctor

		/// <summary>
		/// A supplied trace wins; without one the runtime trace is used, and an exception never
		/// thrown gives an empty string instead of null.
		/// </summary>
		public override string StackTrace => string.IsNullOrEmpty(sTrace) ? (base.StackTrace ?? "") : sTrace;

		/// <summary>
		/// Leaves sTrace empty, so StackTrace falls back to the runtime trace.
		/// </summary>
		public VellazaCrash(string message, Exception inner)
			: base(message, inner)
		{ }
		/// <summary>
		/// Deserialization constructor; reads the value that GetObjectData stored under the same
		/// key.
		/// </summary>
		protected VellazaCrash(
		  SerializationInfo info,
		  StreamingContext context) : base(info, context)
		{
			ResourceReferenceProperty = info.GetString("ResourceReferenceProperty");
		}
		[System.Security.Permissions.SecurityPermission(
		  System.Security.Permissions.SecurityAction.Demand,
		  SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			// The key must match the one read in the deserialization constructor.
			info.AddValue("ResourceReferenceProperty", ResourceReferenceProperty);
			base.GetObjectData(info, context);
		}
	}// class VellazaCrash
}
