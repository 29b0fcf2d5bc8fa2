namespace CysaTia.UserConnectService
{
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics;

	[GeneratedCode("System.Web.Services", "4.8.4084.0")]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class GetAktReleasesCompletedEventArgs : AsyncCompletedEventArgs
	{
		private object[] results;

		internal GetAktReleasesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}

		public Releases Result
		{
			get
			{
				RaiseExceptionIfNecessary();
				return (Releases)results[0];
			}
		}
	}

	[GeneratedCode("System.Web.Services", "4.8.4084.0")]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class GetDocTemplateCompletedEventArgs : AsyncCompletedEventArgs
	{
		private object[] results;

		internal GetDocTemplateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}

		public DocTemplateShort Result
		{
			get
			{
				RaiseExceptionIfNecessary();
				return (DocTemplateShort)results[0];
			}
		}
	}

	[GeneratedCode("System.Web.Services", "4.8.4084.0")]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class GetGamificationDataCompletedEventArgs : AsyncCompletedEventArgs
	{
		private object[] results;

		internal GetGamificationDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}

		public rcGamificationData Result
		{
			get
			{
				RaiseExceptionIfNecessary();
				return (rcGamificationData)results[0];
			}
		}
	}

	[GeneratedCode("System.Web.Services", "4.8.4084.0")]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class GetDynContentCompletedEventArgs : AsyncCompletedEventArgs
	{
		private object[] results;

		internal GetDynContentCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}

		public DynContentItem[] Result
		{
			get
			{
				RaiseExceptionIfNecessary();
				return (DynContentItem[])results[0];
			}
		}
	}
}
